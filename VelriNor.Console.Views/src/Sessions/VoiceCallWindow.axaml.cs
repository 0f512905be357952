/*
 * Hosts a voice call window: hanging up closes it, and closing asynchronously disposes the
 * VoiceCallViewModel found in DataContext, if there is one.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using VelriNor.Console.ViewModels.Sessions;

namespace VelriNor.Console.Views.Sessions
{
    public partial class VoiceCallWindow : Window
    {
        public VoiceCallWindow()
        {
            InitializeComponent();

            Closed += async (_, _) =>
            {
                if (ViewModel is not null)
                    await ViewModel.DisposeAsync();
            };
        }

        /// <summary>
        /// This is null when DataContext is unset or of another type, so the Closed handler skips
        /// disposal.
        /// </summary>
        private VoiceCallViewModel? ViewModel => DataContext as VoiceCallViewModel;

        private void OnHangUpClicked(object? sender, RoutedEventArgs e) => Close();
    }
}
