/*
 * Contract to load and save the console's ConsoleSettings object.
 */
namespace VelriNor.Console.Services;

public interface IConsoleSettingsStore
{
    ConsoleSettings Load();
    void Save(ConsoleSettings settings);
}
