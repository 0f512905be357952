namespace VelriNor.Console.ViewModels.Chat;

public partial class ChatPageViewModel : PageViewModel
{
}
