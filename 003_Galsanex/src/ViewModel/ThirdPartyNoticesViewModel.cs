/*
 * Backs the third-party notices screen with two commands that both hide the owning message.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System.Threading.Tasks;
using Mvvm.Core;

namespace Galsanex.ViewModel
{
    public class ThirdPartyNoticesViewModel : ScreenViewModel<ThirdPartyNoticesMessage>
    {
        public ThirdPartyNoticesViewModel()
            : base()
        {
        }

        private AsyncRelayCommand _cancelCommand;
        /// <summary>
        /// Each command is created on first access and then reused. Cancel goes through Accept, so
        /// both paths end in Message.TryHide, which needs Message to be set.
        /// </summary>
        public AsyncRelayCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new AsyncRelayCommand(Cancel));

        private AsyncRelayCommand _selectOkCommand;
        public AsyncRelayCommand SelectOkCommand => _selectOkCommand ?? (_selectOkCommand = new AsyncRelayCommand(SelectOk));

        private async Task Cancel()
        {
            await Accept().ConfigureAwait(false);
        }

        private async Task SelectOk()
        {
            await Message.TryHide().ConfigureAwait(false);
        }

        private async Task Accept()
        {
            await Message.TryHide().ConfigureAwait(false);
        }
    }
}
