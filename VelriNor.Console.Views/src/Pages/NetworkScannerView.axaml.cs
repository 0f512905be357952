/*
 * Code-behind for an Avalonia user control whose content is defined in markup.
 */
using Avalonia.Controls;

namespace VelriNor.Console.Views.Pages;

public partial class NetworkScannerView : UserControl
{
    public NetworkScannerView()
    {
        // Builds the control's content from the markup; nothing displays without it.
        InitializeComponent();
    }
}
