namespace VelriNor.Console.ViewModels.Chat;

/// <summary>The chat page: the shared <see cref="ChatViewModel"/> shown full size.</summary>
public partial class ChatPageViewModel : PageViewModel
{
    public ChatPageViewModel(ChatViewModel chat) => Chat = chat;

    public ChatViewModel Chat { get; }

    public override async Task OnNavigatedToAsync(string? computerId)
    {
        // The list is refreshed before opening a named computer, so the conversation is opened
        // only after the list is loaded.
        Chat.Start();
        await Chat.RefreshAsync();
        if (computerId is not null)
        {
            await Chat.OpenAsync(computerId);
        }
    }

    /// <summary>
    /// Leaving the page closes the shared chat view model's open conversation state.
    /// </summary>
    public override void OnNavigatedFrom() => Chat.Close();
}
