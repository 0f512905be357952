namespace VelriNor.WebPortal.Components.Shared;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

/// <summary>
/// A small labelled status indicator. The label is carried by the element (aria-label), never by
/// colour alone.
/// </summary>
public class StatusDot : ComponentBase
{
    /// <summary>One of: Online, Offline, Warning, Degraded, Critical, Error (case-insensitive); anything else shows as neutral.</summary>
    [Parameter] public string? Status { get; set; }

    /// <summary>
    /// Null becomes empty, and the value is trimmed and lower-cased so " Online " still matches.
    /// Empty or unknown values fall through to neutral.
    /// </summary>
    private string Normalized => (Status ?? string.Empty).Trim().ToLowerInvariant();

    private string CssClass => Normalized switch
    {
        "online" => "online",
        "offline" => "offline",
        "warning" or "degraded" => "warning",
        "critical" or "error" => "danger",
        _ => "neutral",
    };

    /// <summary>
    /// The caller's own text is used, not the normalized form. An unrecognised status is still
    /// announced by name, even though it is styled neutral.
    /// </summary>
    private string Label => string.IsNullOrWhiteSpace(Status) ? "Unknown" : Status!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "status-dot " + CssClass);
        builder.AddAttribute(2, "role", "img");
        builder.AddAttribute(3, "aria-label", Label);
        builder.CloseElement();
    }
}
