/*
 * Wraps a ScreenChangeMessage for the hub and view hosts. Lifecycle calls are forwarded to the
 * message's IViewNavigationControl implementation, and equality is taken from the wrapped message,
 * so separate requests for one message compare equal.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using DorneBex.Mvvm.ViewModel;

namespace Mvvm.Core
{
    public class ScreenRequest : IEquatable<ScreenRequest>, IViewNavigationControl
    {
        public ScreenRequest(ScreenChangeMessage message) => Message = message;
        public ScreenChangeMessage Message { get; }
        public ScreenRequestType Type => Message.Type;
        /// <summary>
        /// Going through the interface reaches the message's explicit members; its OnAppearing, for
        /// example, stores the view model before the protected hook runs.
        /// </summary>
        public IViewNavigationControl Control => Message;
        public bool IsReshow { get; set; }

        public bool Equals(ScreenRequest other)
        {
            if (other is null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // Static object.Equals defers to the message's own Equals; GetHashCode hashes the same
            // message to stay consistent.
            return Equals(Message, other.Message);
        }

        public Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow = false) =>
            Control.OnAppeared(viewHost, viewModel, isReshow);

        public Task OnDisappeared(IViewNavigation viewHost) => Control.OnDisappeared(viewHost);

        public Task OnDisappearing(IViewNavigation viewNavigation, IViewModel viewModel, bool isReshow,
            CancelEventArgs cancelEventArgs) => Control.OnDisappearing(viewNavigation, viewModel, isReshow, cancelEventArgs);

        public Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow = false) =>
            Control.OnAppearing(viewHost, viewModel, isReshow);

        public IViewModel ViewModel
        {
            get => Message.GetViewModel();
            // The interface setter ignores the same reference and otherwise calls the message's
            // OnNavigationSetViewModel.
            set => Control.ViewModel = value;
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // A request subclass never equals a plain ScreenRequest, even for the same message.
            if (obj.GetType() != GetType())
                return false;

            return Equals((ScreenRequest) obj);
        }

        public override int GetHashCode() => Message?.GetHashCode() ?? 0;

        public static bool operator ==(ScreenRequest left, ScreenRequest right) => Equals(left, right);

        public static bool operator !=(ScreenRequest left, ScreenRequest right) => !Equals(left, right);
    }
}
