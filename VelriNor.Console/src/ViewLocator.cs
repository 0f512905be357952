using Avalonia.Controls;
using Avalonia.Controls.Templates;
using VelriNor.Console.ViewModels;
using VelriNor.Console.ViewModels.Chat;
using VelriNor.Console.Views.Controls;

namespace VelriNor.Console;

/// <summary>
/// Finds the view for a view model by name: <c>…ViewModels.Pages.XViewModel</c> → <c>…Views.Pages.XView</c>;
/// the chat page's view sits among the pages. A view not built yet shows its name instead.
/// </summary>
public sealed class ViewLocator : IDataTemplate
{
    private const string ViewModelsNamespace = "VelriNor.Console.ViewModels.";

    public static Type? ViewTypeFor(Type viewModelType)
    {
        if (viewModelType == typeof(ChatPageViewModel))
            return ViewType("Pages.ChatPageView");
        var name = viewModelType.FullName!;
        if (!name.StartsWith(ViewModelsNamespace, StringComparison.Ordinal) || !name.EndsWith("ViewModel", StringComparison.Ordinal))
            return null;
        var relative = name[ViewModelsNamespace.Length..^"ViewModel".Length];
        return ViewType(relative == "Shell.Shell" ? "Shell.MainShellView" : relative + "View");
    }

    private static Type? ViewType(string relative) => typeof(StatusDot).Assembly.GetType("VelriNor.Console.Views." + relative);

    public Control? Build(object? param)
    {
        if (param is null)
            return null;
        if (ViewTypeFor(param.GetType()) is { } viewType)
            return (Control)Activator.CreateInstance(viewType)!;
        return new TextBlock { Text = param.GetType().Name + ": this page is not built yet.", Margin = new(24) };
    }

    /// <summary>Every page (a placeholder when its view is not built) and any other view model that has a view.</summary>
    public bool Match(object? data) => data is PageViewModel || (data is not null && ViewTypeFor(data.GetType()) is not null);
}
