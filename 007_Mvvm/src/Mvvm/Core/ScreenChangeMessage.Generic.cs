using System.Threading.Tasks;
using DorneBex.Mvvm.ViewModel;

namespace Mvvm.Core
{
    /// <summary>
    /// Screen request carrying a view model of type T. The base class stores it untyped.
    /// </summary>
    public class ScreenChangeMessage<T> : ScreenChangeMessage
        where T : ViewModelBase, IScreenViewModel
    {
        /// <summary>
        /// Screen request message for screen changes
        /// </summary>
        /// <param name="viewmodel">ViewModel the of the message</param>
        /// <param name="context">Context for the <see cref="ScreenChangeMessage"/>, let the hub know what to do when the screen must be shown or hide</param>
        public ScreenChangeMessage(T viewmodel, ViewContext context)
        {
            ViewModel = viewmodel;
            ViewContext = context;
        }

        /// <summary>
        /// Screen request message for screen changes
        /// </summary>
        /// <param name="context">Context of the message, let the hub know what to do when the screen must be shown or hide</param>
        public ScreenChangeMessage(ViewContext context)
        {
            ViewContext = context;
        }

        /// <summary>
        /// Creates a screen request from a URI string link
        /// </summary>
        /// <param name="uri">URI link to deserialize query parameters</param>
        protected ScreenChangeMessage(System.Uri uri) : base(uri)
        {
        }

        /// <summary>
        /// View model for the screen
        /// </summary>
        public T ViewModel
        {
            // The cast throws if the stored view model is not a T.
            get => (T)GetViewModel();
            protected set => ((IViewNavigationControl)this).ViewModel = value;
        }

        public override IViewModel GetViewModel() => ((IViewNavigationControl)this).ViewModel;

        public override System.Type GetViewModelType() => typeof(T);

        /// <summary>
        /// The base records the request before the host's view model is adopted. The setter ignores
        /// the instance already stored by the interface call.
        /// </summary>
        protected internal override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
            // The cast throws if the host passes a view model that is not a T.
            ViewModel = (T)viewModel;
        }

        protected internal override async Task OnDisappeared(IViewNavigation viewHost)
        {
            await base.OnDisappeared(viewHost).ConfigureAwait(false);

            // Only None discards the view model on hide. Other contexts keep it for a later
            // reshow.
            if (ViewContext == ViewContext.None)
            {
                ViewModel?.Cleanup();
                ViewModel = null;
            }
        }

        /// <summary>
        /// Sealed so subclasses override the typed OnSetViewModel instead. A null value casts to a
        /// null T.
        /// </summary>
        protected sealed override void OnNavigationSetViewModel(IViewModel value)
        {
           base.OnNavigationSetViewModel(value);
           OnSetViewModel((T)value);
        }

        /// <summary>
        /// Set view model for the message
        /// </summary>
        /// <param name="value">instance of view model</param>
        protected virtual void OnSetViewModel(T value)
        {
            
        }
    }
}
