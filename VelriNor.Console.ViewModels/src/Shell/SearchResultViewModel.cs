using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelriNor.Console.ViewModels.Shell;

/// <summary>One computer found by the header search.</summary>
public partial class SearchResultViewModel : ObservableObject
{
    /// <summary>
    /// Command opens this computer. The search builds it to call SelectResult.
    /// </summary>
    public SearchResultViewModel(string computerId, string name, string status, string category, ICommand command)
    {
        ComputerId = computerId;
        Name = name;
        Status = status;
        Category = category;
        Command = command;
    }

    public string ComputerId { get; }
    public string Name { get; }
    public string Status { get; }
    public string Category { get; }
    public ICommand Command { get; }

    /// <summary>
    /// SearchViewModel sets this when the highlight moves.
    /// </summary>
    [ObservableProperty] private bool _isHighlighted;
}
