using System.Windows.Controls;
using DevExpress.Xpf.Scheduling;

namespace Galsanex.Wpf.Views;

/// <summary>
/// The calendar tab of the record feed: each record of the feed is a read-only appointment at its
/// sort date (all day when it has a due date).
/// </summary>
public partial class RecordFeedCalendarView : UserControl
{
    public RecordFeedCalendarView()
    {
        InitializeComponent();
        var dataSource = new DataSource
        {
            AppointmentMappings = new AppointmentMappings
            {
                Id = "RecordKey",
                AllDay = "HasDueDate",
                Description = "Result.FormName",
                Start = "SortDate",
                End = "SortDate",
                Subject = "Result.Name"
            }
        };

        Scheduler.AllowAppointmentCreate = false;
        Scheduler.AllowAppointmentDelete = false;
        Scheduler.AllowAppointmentCopy = false;
        Scheduler.AllowAppointmentDrag = false;
        Scheduler.AllowInplaceEditor = false;
        dataSource.SetBinding(DataSource.AppointmentsSourceProperty, "FeedData");
        Scheduler.DataSource = dataSource;
    }
}
