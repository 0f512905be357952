using VelriNor.WebPortal.Auth;
using VelriNor.WebPortal.Components.Shared;
using VelriNor.WebPortal.Services;
using Microsoft.AspNetCore.Components;

namespace VelriNor.WebPortal.Components.Pages;

/// <summary>
/// The landing for a nav entry that isn't built yet (<c>/remote-sessions</c>). Driven off
/// <see cref="PortalNavigation" />, so the heading and icon follow the entry for the current route.
/// </summary>
[Route("/remote-sessions")]
public partial class ComingSoon : ComponentBase
{
    [Inject] PortalUser User { get; set; } = null!;
    [Inject] NavigationManager Navigation { get; set; } = null!;

    /// <summary>The trailing segment, when the route declared one — these placeholder routes take none.</summary>
    [Parameter] public string? Id { get; set; }

    NavItem? _item;

    /// <summary>
    /// With no matching nav entry, the title falls back to "VelriNor".
    /// </summary>
    string Title => _item?.Label ?? "VelriNor";

    /// <summary>
    /// Recomputed on every parameter set, so the heading and icon follow the current route's nav
    /// entry.
    /// </summary>
    protected override void OnParametersSet() => _item = PortalNavigation.Find(Navigation.ToBaseRelativePath(Navigation.Uri));
}
