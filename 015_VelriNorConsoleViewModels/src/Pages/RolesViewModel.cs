namespace VelriNor.Console.ViewModels.Pages;

public partial class RolesViewModel : PageViewModel
{
}
