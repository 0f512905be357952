namespace VelriNor.Console.ViewModels.Pages;

public partial class ReportsViewModel : PageViewModel
{
}
