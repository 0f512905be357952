namespace VelriNor.Console.ViewModels.Pages;

public partial class SettingsViewModel : PageViewModel
{
}
