/*
 * A Xamarin.Forms page that keeps its own geoid selection in step with a ManageGeoidsViewModel
 * taken from its binding context. It listens to the view model's property changes and rebuilds the
 * grouped list when either geoid collection changes. A selection made on either side is copied to
 * the other side, and the action label and icon are recomputed from it. The listener is attached
 * when the binding context changes or the page appears, and detached when the page disappears.
 */
using System.Collections.Generic;

using Galsanex.Data.Geoids;
using Galsanex.Model;
using Galsanex.ViewModel.Configuration;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Configuration
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManageGeoidsPage : ContentPage
    {
        /// <summary>
        /// Nullable struct, so the page starts with no selection and `.Value` is read only after a
        /// null check.
        /// </summary>
        private GeoidInfo? _selectedGeoid;

        public ManageGeoidsPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A new list is built on every read, so the binding sees fresh groups after each AllGeoids
        /// change notification.
        /// </summary>
        public List<GeoidsGroup> AllGeoids => GetAllGeoids();

        public string ActionSelectedGeoidLabelText => GetSelectedGeoidLabelText();

        public AppIcon ActionSelectedGeoidIcon => GetSelectedGeoidIcon();

        public GeoidInfo? SelectedGeoid
        {
            get => _selectedGeoid;
            set
            {
                // Nullable<T>.Equals treats two nulls as equal, so re-assigning the current value
                // raises no events; this stops the page and view model from echoing the same
                // selection back and forth.
                if (_selectedGeoid.Equals(value))
                    return;

                _selectedGeoid = value;
                OnPropertyChanged();

                // The view model is updated before the label and icon notifications because both
                // getters read the view model's selections, not this field.
                UpdateViewModelSelectedGeoid();

                OnPropertyChanged(nameof(ActionSelectedGeoidLabelText));
                OnPropertyChanged(nameof(ActionSelectedGeoidIcon));
            }
        }

        public ManageGeoidsViewModel ViewModel { get; private set; }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            SubscribeToViewModel();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            SubscribeToViewModel();
        }

        protected override void OnDisappearing()
        {
            UnsubscribeFromViewModel();

            base.OnDisappearing();
        }

        private void SubscribeToViewModel()
        {
            // Detaching first means a call from both OnBindingContextChanged and OnAppearing
            // leaves only one handler, and a replaced view model stops driving this page.
            UnsubscribeFromViewModel();

            // A binding context of any other type leaves ViewModel null, and AllGeoids then yields
            // an empty list.
            ViewModel = BindingContext as ManageGeoidsViewModel;

            if (ViewModel is not null)
            {
                ViewModel.PropertyChanged += OnViewModelPropertyChanged;

                OnPropertyChanged(nameof(AllGeoids));
            }
        }

        private void UnsubscribeFromViewModel()
        {
            if (ViewModel is not null)
            {
                ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }
        }

        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(ManageGeoidsViewModel.OnlineGeoids):
                case nameof(ManageGeoidsViewModel.DownloadedGeoids):
                    OnPropertyChanged(nameof(AllGeoids));
                    break;
                // The guards let only a non-null selection be copied onto the page; a property set
                // back to null falls through to the clearing case below.
                case nameof(ManageGeoidsViewModel.SelectedDownloadedGeoid) when ViewModel.SelectedDownloadedGeoid.HasValue:
                    SelectedGeoid = ViewModel.SelectedDownloadedGeoid;
                    break;
                case nameof(ManageGeoidsViewModel.SelectedOnlineGeoid) when ViewModel.SelectedOnlineGeoid.HasValue:
                    SelectedGeoid = ViewModel.SelectedOnlineGeoid;
                    break;
                // The page selection clears only when both view model selections are null, so
                // clearing one while the other is still set keeps the current page selection.
                case nameof(ManageGeoidsViewModel.SelectedDownloadedGeoid) or nameof(ManageGeoidsViewModel.SelectedOnlineGeoid)
                    when ViewModel.SelectedDownloadedGeoid is null
                        && ViewModel.SelectedOnlineGeoid is null:

                    SelectedGeoid = null;
                    break;
                default:
                    break;
            }
        }

        private string GetSelectedGeoidLabelText()
        {
            // A downloaded selection wins over an online one, so if both are set the label offers
            // "Delete".
            if (ViewModel?.SelectedDownloadedGeoid is not null)
            {
                return $"Delete {ViewModel.SelectedDownloadedGeoid.Value.Name}";
            }
            else if (ViewModel?.SelectedOnlineGeoid is not null)
            {
                return $"Download {ViewModel.SelectedOnlineGeoid.Value.Name}";
            }

            return string.Empty;
        }

        private AppIcon GetSelectedGeoidIcon()
        {
            if (ViewModel?.SelectedDownloadedGeoid is not null)
            {
                return AppIcon.ListView;
            }
            else if (ViewModel?.SelectedOnlineGeoid is not null)
            {
                return AppIcon.Plus;
            }

            return AppIcon.AddressCard;
        }

        private List<GeoidsGroup> GetAllGeoids()
        {
            // Groups with no items are left out; for example 0 downloaded and 3 online gives a
            // single group flagged IsOnlineGeoids.
            List<GeoidsGroup> groups = new();

            if (ViewModel is not null)
            {
                if (ViewModel.DownloadedGeoids.Count > 0)
                {
                    groups.Add(new GeoidsGroup(ViewModel.DownloadedGeoids)
                    {
                        Title = "Downloaded Geoids",
                        Description = "Select a geoid to delete.",
                    });
                }

                if (ViewModel.OnlineGeoids.Count > 0)
                {
                    groups.Add(new GeoidsGroup(ViewModel.OnlineGeoids)
                    {
                        Title = "Online Geoids",
                        Description = "Select a geoid to download.",
                        IsOnlineGeoids = true,
                    });
                }
            }

            return groups;
        }

        private void UpdateViewModelSelectedGeoid()
        {
            if (ViewModel is null)
                return;

            // A null selection is not pushed to the view model. Downloaded membership is checked
            // first, so a geoid in both lists becomes the downloaded selection, and one in neither
            // list changes nothing.
            if (SelectedGeoid is not null)
            {
                if (ViewModel.DownloadedGeoids.Contains(SelectedGeoid.Value))
                {
                    ViewModel.SelectedDownloadedGeoid = SelectedGeoid;
                }
                else if (ViewModel.OnlineGeoids.Contains(SelectedGeoid.Value))
                {
                    ViewModel.SelectedOnlineGeoid = SelectedGeoid;
                }
            }
        }
    }
}
