namespace VelriNor.Console.ViewModels.Pages;

public partial class DashboardViewModel : PageViewModel
{
}
