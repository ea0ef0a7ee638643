/*
 * Forwards browse and camera clicks on an attachment list input to the attachment editor,
 * selecting the record value editor first when it is not selected. When the editor's Tag already
 * holds an AttachmentListTraitDataView, the command runs at once. Otherwise the control subscribes
 * to the editor's PropertyChanged, records the request in a pending flag, and runs it on the
 * dispatcher once the Tag is set. The same handler also watches IsSelected notifications from the
 * data context to move focus to the browse button.
 */
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MenuItem = Galsanex.ViewModel.MenuItem;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// The view for an attachment list <see cref="ListInputItemViewModel"/>.
    /// </summary>
    public partial class AttachmentListInputItem : UserControl
    {
        /// <summary>
        /// These flags are set by a click that arrives before the editor's Tag is ready. Browse
        /// wins if both are set, and both are cleared after the deferred command runs.
        /// </summary>
        private bool _browseClickPending;
        private bool _cameraClickPending;

        private RecordValueEditor _viewModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="AttachmentListInputItem"/> class.
        /// </summary>
        public AttachmentListInputItem()
        {
            DataContextChanged += OnDataContextChanged;
            this.InitializeComponent();
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the previous RecordValueEditor to the new
        /// one, so notifications from an old context no longer reach this control. A context of any
        /// other type leaves _viewModel null.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_viewModel is not null)
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }

            _viewModel = DataContext as RecordValueEditor;

            if (_viewModel is not null)
            {
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            }
        }

        /// <summary>
        /// Watches for editor being selected, to focus the browse button.
        /// Also fires browse or camera command after async editor setup completes.
        /// </summary>
        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals(nameof(MenuItem.IsSelected)))
            {
                System.Mvvm.Current.BeginInvokeOnUI(() => BrowseBtn.Focus());
            }

            // AttachmentListTraitDataView assigns Tag when its data context becomes this editor,
            // which marks the end of setup. A Tag of any other kind, such as null on cleanup,
            // leaves the subscription in place.
            if (sender is AttachmentArrayEditor vm && e.PropertyName.Equals(nameof(vm.Tag)))
            {
                if (vm.Tag is AttachmentListTraitDataView listView && Dispatcher is not null)
                {
                    // Unsubscribing first means later Tag changes no longer trigger the deferred
                    // command.
                    vm.PropertyChanged -= OnViewModelPropertyChanged;

                    // The command runs after the current Tag notification has returned, not inside
                    // it.
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (_browseClickPending)
                        {
                            vm.PickFileCommand.Execute(null);
                        }
                        else if (_cameraClickPending)
                        {
                            vm.CapturePhotoCommand.Execute(null);
                        }

                        _browseClickPending = false;
                        _cameraClickPending = false;
                    });
                }
            }
        }

        private void OnBrowseClick(object sender, RoutedEventArgs e)
        {
            if (!_viewModel.IsSelected)
            {
                _viewModel.SelectCommand.Execute(null);
            }

            // If editor already has Tag (initialized), fire immediately.
            // Otherwise wait for OnViewModelPropertyChanged to fire after async setup.
            if (_viewModel.TraitData is AttachmentArrayEditor editor)
            {
                if (editor.Tag is AttachmentListTraitDataView)
                {
                    editor.PickFileCommand.Execute(null);
                    return;
                }
                else
                {
                    editor.PropertyChanged += OnViewModelPropertyChanged;
                }
            }
            // Reached when the editor is not ready yet, or when TraitData is not an
            // AttachmentArrayEditor. The Tag handler reads the flag later.
            _browseClickPending = true;
        }

        private void OnCameraClick(object sender, RoutedEventArgs e)
        {
            if (!_viewModel.IsSelected)
            {
                _viewModel.SelectCommand.Execute(null);
            }

            if (_viewModel.TraitData is AttachmentArrayEditor editor)
            {
                if (editor.Tag is AttachmentListTraitDataView)
                {
                    editor.CapturePhotoCommand.Execute(null);
                    return;
                }
                else
                {
                    editor.PropertyChanged += OnViewModelPropertyChanged;
                }
            }
            // Mirrors OnBrowseClick for photo capture. A browse request that is pending at the
            // same time takes precedence in the deferred handler.
            _cameraClickPending = true;
        }
    }
}
