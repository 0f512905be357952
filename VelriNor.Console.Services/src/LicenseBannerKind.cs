/*
 * Levels of license banner the console can show, from None up to Danger.
 */
namespace VelriNor.Console.Services;

public enum LicenseBannerKind
{
    None,
    Trial,
    Warning,
    Danger
}
