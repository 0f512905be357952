namespace VelriNor.Console.ViewModels.Pages;

public partial class PoliciesViewModel : PageViewModel
{
}
