namespace VelriNor.Console.ViewModels.Pages;

public partial class DeploymentsViewModel : PageViewModel
{
}
