/*
 * Moves keyboard focus to NewButton whenever the RecordValueEditor in DataContext raises a change
 * to IsSelected. The new value is not checked, so this happens in either direction. The
 * DataContextChanged handler keeps the subscription on the current editor only.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using CommunityToolkit.Mvvm.ComponentModel;

using InputSimulatorStandard;
using InputSimulatorStandard.Native;

using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;

using Sentry;

using Galsanex.ViewModel;
using Newtonsoft.Json.Converters;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for RelationshipListInputItem.xaml
    /// </summary>
    public partial class RelationshipListInputItem : UserControl
    {
        public RelationshipListInputItem()
        {
            // Hooked before InitializeComponent, so a DataContext assigned while the XAML loads is
            // also caught.
            DataContextChanged += this.OnDataContextChanged;

            this.InitializeComponent();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is RecordValueEditor oldVm)
                oldVm.PropertyChanged -= this.OnViewModelPropertyChanged;

                        // Equals e.NewValue at this point; contexts that are not a
                        // RecordValueEditor get no subscription.
                        var vm = this.DataContext as RecordValueEditor;
            if (vm != null)
            {
                vm.PropertyChanged += this.OnViewModelPropertyChanged;
            }
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {

                case nameof(RecordValueEditor.IsSelected):
                    {
                        // Deferred through BeginInvokeOnUI rather than focusing inside the
                        // notification.
                        System.Mvvm.Current.BeginInvokeOnUI(()=>this.NewButton.Focus());
                        break;
                    }
                default:
                    break;
            }
        }
    }
}
