/*
 * Builds the Reports page markup: a page title, a header, an error alert, and a card that lists
 * the export columns above the export button and an optional status line. Rendering reads the
 * component's _busy, _status and _error fields, so each change ExportAsync makes appears on the
 * next render. The button's click handler is ExportAsync.
 */
namespace VelriNor.WebPortal.Components.Pages;


public partial class Reports
{
    /// <summary>
    /// Each builder call carries a fixed sequence number tied to its place in this method. The
    /// renderer uses these numbers to match old and new output when diffing, so a new call needs
    /// its own number that stays unique here.
    /// </summary>
    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.AddMarkupContent(2, "Reports · VelriNor");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n");
        __builder.OpenComponent<global::VelriNor.WebPortal.Components.Shared.PageHeader>(4);
        __builder.AddComponentParameter(5, "Title", (object?)("Reports"));
        __builder.AddComponentParameter(6, "Subtitle", (object?)("Export fleet data for audits and spreadsheets"));
        __builder.CloseComponent();
        // The alert exists only while _error is non-null; a later successful export sets _error
        // back to null, which removes it.
        if (_error is not null)
        {
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "alert alert-danger");
            __builder.AddAttribute(9, "role", "alert");
            __builder.OpenComponent<global::VelriNor.WebPortal.Components.Shared.Icon>(10);
            __builder.AddComponentParameter(11, "Path", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("M12 9v4m-1.637-9.409L2.257 17.125a1.914 1.914 0 0 0 1.636 2.871h16.214a1.914 1.914 0 0 0 1.636-2.87L13.637 3.59a1.914 1.914 0 0 0-3.274 0M12 16h.01"));
            __builder.CloseComponent();
            __builder.AddMarkupContent(12, "\n        ");
            __builder.OpenElement(13, "span");
            __builder.AddContent(14, _error);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.OpenElement(15, "section");
        __builder.AddAttribute(16, "class", "card reports-card");
        __builder.AddAttribute(17, "aria-labelledby", "fleet-export-title");
        __builder.AddMarkupContent(18, "<header class=\"card-header\"><h2 class=\"card-title\" id=\"fleet-export-title\">Fleet export</h2>\n        <span class=\"card-meta\">CSV · UTF-8</span></header>\n    ");
        __builder.OpenElement(19, "div");
        __builder.AddAttribute(20, "class", "card-body form-stack");
        __builder.AddMarkupContent(21, "<p class=\"muted\">Exports hostname, status, OS, agent version, and last-seen time for every managed computer.</p>\n        ");
        __builder.OpenElement(22, "ul");
        __builder.AddAttribute(23, "class", "reports-columns");
        __builder.AddAttribute(24, "aria-label", "Columns");
        // Splitting this string gives six chips. Every item reuses sequence numbers 25 to 27,
        // because those numbers name places in the code, not items.
        foreach (var header in "Hostname,Status,OS Name,OS Version,Agent Version,Last Seen (UTC)".Split(',')) {
            __builder.OpenElement(25, "li");
            __builder.AddAttribute(26, "class", "chip");
            __builder.AddContent(27, header);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(28, "\n        ");
        __builder.OpenElement(29, "div");
        __builder.AddAttribute(30, "class", "reports-actions");
        __builder.OpenElement(31, "button");
        __builder.AddAttribute(32, "type", "button");
        __builder.AddAttribute(33, "class", "btn btn-primary");
        __builder.AddAttribute(34, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ExportAsync));
        // The button stays disabled while an export runs and whenever the page is not interactive,
        // such as during static prerendering, where a click could not reach ExportAsync.
        __builder.AddAttribute(35, "disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(_busy || !RendererInfo.IsInteractive));
        __builder.OpenComponent<global::VelriNor.WebPortal.Components.Shared.Icon>(36);
        __builder.AddComponentParameter(37, "Path", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("M12 4v11m0 0l-4.5-4.5M12 15l4.5-4.5M5 20h14"));
        __builder.CloseComponent();
        __builder.AddContent(38, " ");
        // The label follows _busy, so while an export runs it reads "Exporting…" instead of the
        // normal text.
        __builder.AddContent(39, _busy ? "Exporting…" : "Export computers (CSV)");
        __builder.CloseElement();
        // The status appears only after a successful export. ExportAsync clears _status when a new
        // export starts, which hides the previous count until the new one is ready.
        if (_status is not null)
        {
            __builder.OpenElement(40, "span");
            __builder.AddAttribute(41, "class", "muted");
            // The status role lets assistive technology announce the export count when it appears.
            __builder.AddAttribute(42, "role", "status");
            __builder.AddContent(43, _status);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
