namespace VelriNor.Console.ViewModels.Pages;

public partial class SupportViewModel : PageViewModel
{
}
