// Stand-in for the DevExpress WPF scheduler (DevExpress.Xpf.Scheduling*): the control with its
// views, data source and mappings, and the events the tree handles. It draws nothing.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using DevExpress.Mvvm;

namespace DevExpress.Mvvm
{
    public struct DateTimeRange
    {
        public DateTimeRange(DateTime start, DateTime end)
        {
            Start = start;
            End = end;
        }
        public DateTime Start { get; }
        public DateTime End { get; }
        public TimeSpan Duration => End - Start;
    }
}

namespace DevExpress.Xpf.Scheduling
{
    public abstract class ViewBase : DependencyObject
    {
    }

    public class MonthView : ViewBase
    {
        public bool IsVerticalScrollSnappingEnabled { get; set; } = true;
    }

    public class DayView : ViewBase
    {
        public IList<DateTime> Days { get; set; } = new[] { DateTime.Today };
        public TimeSpan TopRowTime { get; set; }
    }

    /// <summary>Names the record members that give each appointment's values.</summary>
    public class AppointmentMappings
    {
        public string Id { get; set; }
        public string AllDay { get; set; }
        public string Description { get; set; }
        public string Start { get; set; }
        public string End { get; set; }
        public string Subject { get; set; }
    }

    /// <summary>The records shown as appointments; it takes its DataContext from the scheduler it belongs to.</summary>
    public class DataSource : FrameworkElement
    {
        public static readonly DependencyProperty AppointmentsSourceProperty = DependencyProperty.Register(nameof(AppointmentsSource), typeof(object), typeof(DataSource), new PropertyMetadata(null));
        public object AppointmentsSource
        {
            get { return GetValue(AppointmentsSourceProperty); }
            set { SetValue(AppointmentsSourceProperty, value); }
        }
        public AppointmentMappings AppointmentMappings { get; set; }
    }

    public class AppointmentItem
    {
        public object Id { get; set; }
        public object SourceObject { get; set; }
    }

    public class AppointmentItemOperationEventArgs : EventArgs
    {
        public AppointmentItemOperationEventArgs(AppointmentItem appointment) { Appointment = appointment; }
        public AppointmentItem Appointment { get; }
        public bool Allow { get; set; } = true;
    }

    public class PopupMenuShowingEventArgs : RoutedEventArgs
    {
        public PopupMenuShowingEventArgs(ContextMenu menu) { Menu = menu; }
        public ContextMenu Menu { get; }
    }

    public class VisibleIntervalsChangedEventArgs : EventArgs
    {
    }

    public delegate void VisibleIntervalsChangedEventHandler(object sender, VisibleIntervalsChangedEventArgs e);

    [ContentProperty(nameof(Views))]
    public class SchedulerControl : Control
    {
        DataSource dataSource;
        int activeViewIndex;

        public ObservableCollection<ViewBase> Views { get; } = new ObservableCollection<ViewBase>();
        public ObservableCollection<AppointmentItem> SelectedAppointments { get; } = new ObservableCollection<AppointmentItem>();

        public bool AllowAppointmentCreate { get; set; } = true;
        public bool AllowAppointmentDelete { get; set; } = true;
        public bool AllowAppointmentCopy { get; set; } = true;
        public bool AllowAppointmentDrag { get; set; } = true;
        public bool AllowInplaceEditor { get; set; } = true;
        public bool AllowCellMultiSelect { get; set; } = true;

        public event EventHandler<AppointmentItemOperationEventArgs> CustomAllowAppointmentEdit;
        public event EventHandler<PopupMenuShowingEventArgs> PopupMenuShowing;
        public event VisibleIntervalsChangedEventHandler VisibleIntervalsChanged;

        /// <summary>The data source becomes a logical child, so its bindings see the scheduler's DataContext.</summary>
        public DataSource DataSource
        {
            get { return dataSource; }
            set
            {
                if (dataSource != null)
                    RemoveLogicalChild(dataSource);
                dataSource = value;
                if (dataSource != null)
                    AddLogicalChild(dataSource);
            }
        }

        public int ActiveViewIndex
        {
            get { return activeViewIndex; }
            set
            {
                // This raises VisibleIntervalsChanged on every set, even when the value is the
                // same or has no view.
                activeViewIndex = value;
                VisibleIntervalsChanged?.Invoke(this, new VisibleIntervalsChangedEventArgs());
            }
        }

        /// <summary>
        /// An index outside Views gives null rather than an error.
        /// </summary>
        public ViewBase ActiveView => activeViewIndex >= 0 && activeViewIndex < Views.Count ? Views[activeViewIndex] : null;

        public DateTimeRange SelectedInterval { get; set; }

        /// <summary>Asks the handlers whether an appointment may be edited (they may refuse).</summary>
        public bool CanEditAppointment(AppointmentItem appointment)
        {
            var e = new AppointmentItemOperationEventArgs(appointment);
            CustomAllowAppointmentEdit?.Invoke(this, e);
            return e.Allow;
        }

        protected override void OnContextMenuOpening(ContextMenuEventArgs e)
        {
            var args = new PopupMenuShowingEventArgs(ContextMenu);
            PopupMenuShowing?.Invoke(this, args);
            e.Handled = args.Handled;
            base.OnContextMenuOpening(e);
        }
    }
}

namespace DevExpress.Xpf.Scheduling.Visual
{
    public class AppointmentContentPanel : Panel
    {
    }
}

namespace DevExpress.Xpf.Scheduling.VisualData
{
    public class MonthCellViewModel
    {
        public MonthCellViewModel(DateTimeRange interval) { Interval = interval; }
        public DateTimeRange Interval { get; }
        public DateTime Date => Interval.Start.Date;
    }

    public class AppointmentViewModel
    {
        public AppointmentViewModel(DevExpress.Xpf.Scheduling.AppointmentItem appointment) { Appointment = appointment; }
        public DevExpress.Xpf.Scheduling.AppointmentItem Appointment { get; }
    }
}
