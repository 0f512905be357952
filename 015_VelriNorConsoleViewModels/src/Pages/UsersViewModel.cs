namespace VelriNor.Console.ViewModels.Pages;

public partial class UsersViewModel : PageViewModel
{
}
