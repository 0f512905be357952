using VelriNor.WebPortal.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VelriNor.WebPortal.Components.Pages;

/// <summary>
/// The upgrade page. The page is just chrome around the shared
/// <see cref="UpgradeExplainer"/>.
/// </summary>
[Route("/upgrade")]
public class Upgrade : ComponentBase
{
    // When the gate names the feature the customer was blocked on, it is
    // passed on to the explainer.
    [SupplyParameterFromQuery(Name = "feature")]
    public string? Feature { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers stay fixed literals so render diffing can match frames between renders.
        builder.OpenComponent<UpgradeExplainer>(0);
        // The string "Feature" must match the explainer's parameter name, since renaming it there
        // is not caught at compile time; absent query passes null.
        builder.AddComponentParameter(1, "Feature", Feature);
        builder.CloseComponent();
    }
}
