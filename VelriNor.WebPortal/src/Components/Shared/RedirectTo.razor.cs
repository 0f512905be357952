namespace VelriNor.WebPortal.Components.Shared;

using Microsoft.AspNetCore.Components;

/// <summary>
/// A component that immediately redirects to a URL with a full page load.
/// </summary>
public class RedirectTo : ComponentBase
{
    /// <summary>Where to send the visitor. Defaults to the console home.</summary>
    [Parameter, EditorRequired] public string Url { get; set; } = "/";

    [Inject] private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// The redirect runs before the first render. forceLoad makes the browser fetch the URL from
    /// the server instead of routing client-side.
    /// </summary>
    protected override void OnInitialized() => Navigation.NavigateTo(Url, forceLoad: true);
}
