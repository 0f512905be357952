namespace VelriNor.Console.ViewModels.Pages;

public partial class LicensingViewModel : PageViewModel
{
}
