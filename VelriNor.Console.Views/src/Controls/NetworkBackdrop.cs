/*
 * Defines an Avalonia user control whose constructor builds its markup-defined content.
 */
using Avalonia.Controls;

namespace VelriNor.Console.Views.Controls;

public partial class NetworkBackdrop : UserControl
{
    public NetworkBackdrop()
    {
        // Loads the paired XAML so its declared children exist.
        this.InitializeComponent();
    }
}
