/*
 * Keeps a separate vertical scroll position per data context in the nearest ancestor ScrollViewer,
 * and forwards mouse-wheel input from inner lists to that ScrollViewer. On a DataContext change,
 * the offset of the context being left is saved and the entering context's saved offset, or 0, is
 * restored. Both handlers do nothing when no ancestor ScrollViewer exists.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Runtime.CompilerServices;

namespace Galsanex.Wpf.Views.Configuration
{
    /// <summary>
    /// Interaction logic for ConfigurationsListView.xaml
    /// </summary>
    public partial class ConfigurationsListView : UserControl
    {
        /// <summary>
        /// Offsets are keyed by context object reference without keeping contexts alive; an entry
        /// disappears once its context is collected. StrongBox wraps the double because the table's
        /// values must be reference types.
        /// </summary>
        private readonly ConditionalWeakTable<object, StrongBox<double>> _pageOffsets = new();

        public ConfigurationsListView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (FindAncestorScrollViewer(this) is not { } scrollViewer)
                return;

            // Capture current offset against the about-to-leave page context
            if (e.OldValue is not null)
                _pageOffsets.AddOrUpdate(e.OldValue, new StrongBox<double>(scrollViewer.VerticalOffset));

            // Restore to the entering page's last offset, or 0 for first visit
            if (e.NewValue is null)
                return;
            var targetOffset = _pageOffsets.TryGetValue(e.NewValue, out var stored) ? stored.Value : 0.0;
            // The scroll is posted at Background priority so it runs after higher-priority work
            // such as layout of the new content. The offset is captured beforehand, so later saves
            // for the same context do not change it.
            Dispatcher.BeginInvoke(() =>
            {
                scrollViewer.ScrollToVerticalOffset(targetOffset);
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        private void OnListPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Handled)
                return;

            // Find the page's ScrollViewer from the parameters ListView that initiated the event
            if (FindAncestorScrollViewer((DependencyObject)sender) is not { } scrollViewer)
                return;

            // Marking the original event handled keeps the inner list from consuming the wheel.
            // The copy raised on the ScrollViewer, with the list as Source, scrolls the whole page
            // instead.
            e.Handled = true;
            scrollViewer.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = MouseWheelEvent,
                Source = sender
            });
        }

        private static ScrollViewer? FindAncestorScrollViewer(DependencyObject start)
        {
            // The search begins at the parent, so start itself is never returned even if it is a
            // ScrollViewer.
            var current = VisualTreeHelper.GetParent(start);

            while (current is not null)
            {
                if (current is ScrollViewer scrollViewer)
                    return scrollViewer;

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }
    }
}
