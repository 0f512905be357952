/*
 * Provides an items-panel template that arranges items in a wrapping layout with 12-unit gaps.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
namespace VelriNor.Console.Views.Pages
{
    public partial class LicensingView : UserControl
    {
        /// <summary>
        /// The factory runs on each build, so every host gets its own WrapPanel instance.
        /// </summary>
        private static readonly FuncTemplate<Panel?> ItemsPanelLayout = new(() => new WrapPanel
        {
            ItemSpacing = 12d,
            LineSpacing = 12d
        });
    }
}
