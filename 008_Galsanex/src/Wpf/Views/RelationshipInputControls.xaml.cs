/*
 * Keeps a RecordValueEditor's selection and this control's keyboard focus in step. Focusing the
 * find-existing or add-new button selects the editor through its SelectCommand. When the editor
 * reports a change to IsSelected, a queued callback moves focus to the first visible button among
 * find-existing, add-new and selected. The DataContextChanged handler moves the PropertyChanged
 * subscription from the old context to the new one.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;

using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for RelationshipInputControls.xaml
    /// </summary>
    public partial class RelationshipInputControls : UserControl
    {
        public RelationshipInputControls()
        {
            InitializeComponent();

            this.DataContextChanged += OnDataContextChanged;

            // The named buttons exist only after InitializeComponent, so these subscriptions must
            // follow it.
            this.FindExistingButton.GotFocus += this.OnReceivedFocus;
            this.AddNewButton.GotFocus += this.OnReceivedFocus;
        }

        void OnReceivedFocus(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as RecordValueEditor;
            if (vm == null)
                return;

            if (!vm.IsSelected)
                vm.SelectCommand.Execute(null);
        }

        void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

            // Unhooking the old context stops it from driving focus in a control it no longer
            // backs.
            if (e.OldValue is INotifyPropertyChanged oldInfo)
                oldInfo.PropertyChanged -= OnViewModelPropertyChanged;

            if (e.NewValue is INotifyPropertyChanged info)
                info.PropertyChanged += OnViewModelPropertyChanged;
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "IsSelected":
                    {
                        // Queued rather than run inline, so focus changes after the notification
                        // has returned.
                        System.Mvvm.Current.BeginInvokeOnUI(this.InvalidateSelected);
                        break;
                    }
                default:
                    break;
            }
        }

        private void InvalidateSelected()
        {
            var vm = this.DataContext as RecordValueEditor;
            if (vm == null)
                return;

            if (!vm.IsSelected)
                return;

            // A hidden control cannot take focus, so no attempt is made.
            if (!this.IsVisible)
                return;

            if (this.FindExistingButton.IsVisible)
                this.FindExistingButton.Focus();

            else if (this.AddNewButton.IsVisible)
                this.AddNewButton.Focus();

            else if (this.SelectedButton.IsVisible)
                this.SelectedButton.Focus();
        }
    }
}
