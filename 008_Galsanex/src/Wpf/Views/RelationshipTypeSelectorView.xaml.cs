/*
 * Code-behind for a user control whose constructor only calls InitializeComponent to build the
 * element tree described by its XAML; the class declares no fields, handlers or other members.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;

using InputSimulatorStandard;
using InputSimulatorStandard.Native;

using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;

using Sentry;

using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for RelationshipTypeSelectorView.xaml
    /// </summary>
    public partial class RelationshipTypeSelectorView : UserControl
    {
        public RelationshipTypeSelectorView()
        {
            this.InitializeComponent();
        }
    }
}
