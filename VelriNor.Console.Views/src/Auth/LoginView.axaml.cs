using Avalonia.Controls;
using Avalonia.Input;
using VelriNor.Console.ViewModels.Auth;

namespace VelriNor.Console.Views.Auth;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent(true);

        // Collapse the brand panel and centre the form once the window is
        // narrow — below this width there is simply not room for both.
        SizeChanged += (_, e) => ApplyWidth(e.NewSize.Width);
    }

    private void ApplyWidth(double width)
    {
        var wide = width >= 900;
        BrandPanel.IsVisible = wide;
        CompactLogo.IsVisible = !wide;
        // 1.1 star matches the XAML column definition; zero width leaves the form column filling
        // the grid.
        LoginRoot.ColumnDefinitions[0].Width = wide
            ? new GridLength(1.1, GridUnitType.Star)
            : new GridLength(0);
    }

    private void OnFieldKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (DataContext is LoginViewModel viewmodel && viewmodel.LoginCommand.CanExecute(null))
        {
            // Enter is marked handled only when sign-in runs, so otherwise it keeps routing.
            e.Handled = true;
            viewmodel.LoginCommand.Execute(null);
        }
    }
}
