namespace VelriNor.Console.ViewModels.Pages;

public partial class ComputersViewModel : PageViewModel
{
}
