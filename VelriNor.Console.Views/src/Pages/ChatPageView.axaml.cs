/*
 * Avalonia user control for the chat page, its layout defined in paired markup.
 */
using Avalonia.Controls;

namespace VelriNor.Console.Views.Pages;

public partial class ChatPageView : UserControl
{
    public ChatPageView()
    {
        // Builds the visual tree from the markup; without it the view stays empty.
        InitializeComponent();
    }
}
