/*
 * Code-behind for a read-only DevExpress scheduler that shows the host view model's current
 * workspace items as appointments. Creating, deleting, copying, dragging, in-place editing and
 * context menus are all blocked. An edit request is refused, but its appointment is remembered so
 * that the next left mouse-up on appointment content opens it in a WorkspaceHostMessage. A left
 * click on a month cell instead queues a one-shot handler that sets up the day view around the
 * clicked date. The view also watches the host and its calendar view model so that turning
 * IsDayVisible off returns the scheduler to its first view.
 */
using System;
using System.Windows;
using System.Windows.Input;
using DevExpress.Xpf.Scheduling;
using DevExpress.Xpf.Scheduling.Visual;
using DevExpress.Xpf.Scheduling.VisualData;
using System.ComponentModel;
using System.Linq;
using Galsanex.Model;
using Galsanex.ViewModel.Workspaces;

namespace Galsanex.Wpf.Views
{
/// <summary>
///     Interaction logic for FormDataFeedCalendarView.xaml
/// </summary>
public partial class FormDataFeedCalendarView
{
    #region Fields

    /// <summary>
    /// Written by OnAppointmentEdit and cleared at the end of every OnLeftMouseUp, so a stored
    /// result is used by at most one mouse-up.
    /// </summary>
    private FormDataSearchResult _selectedToEdit;

    private WorkspaceHostViewModel _viewModel;
    #endregion

    public FormDataFeedCalendarView()
    {
        DataContextChanged += OnDataContextChanged;

        InitializeComponent();

        // Start and End both map to SortDate, so every appointment has zero length. The paths
        // resolve against each item of CurrentWorkspace.Items.
        var dataSource = new DataSource
                         {
                             AppointmentMappings = new AppointmentMappings
                                                   {
                                                       Id = "Result",
                                                       AllDay = "HasDueDate",
                                                       Description = "Result.FormName",
                                                       Start = "SortDate",
                                                       End = "SortDate",
                                                       Subject = "Result.FormDataName"
                                                   }
                         };

        Scheduler.AllowAppointmentCreate = false;
        Scheduler.AllowAppointmentDelete = false;
        Scheduler.AllowAppointmentCopy = false;
        Scheduler.AllowAppointmentDrag = false;
        Scheduler.AllowInplaceEditor = false;
        Scheduler.AllowCellMultiSelect = false;
        MonthView.IsVerticalScrollSnappingEnabled = false;

        Scheduler.CustomAllowAppointmentEdit += OnAppointmentEdit;
        Scheduler.PopupMenuShowing += OnPopupShow;

        Scheduler.PreviewMouseLeftButtonUp += OnLeftMouseUp;

        // Resolved against the DataContext, so the appointments follow whichever workspace is
        // current.
        dataSource.SetBinding(DataSource.AppointmentsSourceProperty, "CurrentWorkspace.Items");
        Scheduler.DataSource = dataSource;
    }

    /// <summary>
    /// Detaches from both the old host and its calendar view model before switching, then attaches
    /// to the new pair if the DataContext is a WorkspaceHostViewModel.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_viewModel != null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            if (_viewModel.CalendarViewModel != null)
            {
                _viewModel.CalendarViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }
        }

        _viewModel = DataContext as WorkspaceHostViewModel;

        if (_viewModel != null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            if (_viewModel.CalendarViewModel != null)
            {
                _viewModel.CalendarViewModel.PropertyChanged += OnViewModelPropertyChanged;
            }
        }
    }

    /// <summary>
    /// One handler serves both the host and the calendar view model, so it checks only property
    /// names, never the sender. When the host's CalendarViewModel is replaced, the new one is
    /// subscribed so that its IsDayVisible changes reach this handler.
    /// </summary>
    private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName.Equals(nameof(WorkspaceHostViewModel.CalendarViewModel)))
        {
            if (_viewModel.CalendarViewModel != null)
            {
                _viewModel.CalendarViewModel.PropertyChanged += OnViewModelPropertyChanged;
            }
        }

        // Updates to correct view in calendar
        if (e.PropertyName.Equals("IsDayVisible"))
        {
            // Switches the scheduler back to its first view (index 0) when the day view is turned
            // off.
            if (_viewModel.CalendarViewModel?.IsDayVisible == false)
            {
                Scheduler.ActiveViewIndex = 0;
            }
        }
    }

    private async void OnLeftMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Acts only when an edit request was recorded and the click landed on appointment content.
        // The event is marked handled, the result is shown and awaited, and the selection is then
        // cleared.
        if (_selectedToEdit != null && (e.OriginalSource is DevExpress.Xpf.Scheduling.Visual.AppointmentContentPanel || (e.OriginalSource is FrameworkElement { DataContext: AppointmentViewModel })))
        {
            e.Handled = true;
            var host = new WorkspaceHostMessage(_selectedToEdit);
            await host.Show();
            Scheduler.SelectedAppointments.Clear();
        }
        else
        {
            // switch to day scheduler on cell click
            if (e.OriginalSource is FrameworkElement element)
            {
                if (element.DataContext is MonthCellViewModel vm)
                {
                    // Declared before assignment so the lambda can refer to itself and
                    // unsubscribe.
                    VisibleIntervalsChangedEventHandler handler = null;
                    handler = (o, args) =>
                              {
                                  // Compares only the day of the month. With a clicked date on the
                                  // 10th, the day view shows the 9th, 10th and 11th and selects
                                  // the clicked cell's interval.
                                  if (DayView.Days.First().Day == vm.Date.Day)
                                  {
                                      DayView.Days = new[] { vm.Date.Subtract(TimeSpan.FromDays(1)), vm.Date, vm.Date.AddDays(1) };
                                      Scheduler.VisibleIntervalsChanged -= handler;
                                      Scheduler.SelectedInterval = vm.Interval;

                                      if (DataContext is WorkspaceHostViewModel viewModel)
                                      {
                                          viewModel.CalendarViewModel.IsDayVisible = true;
                                          // Walks the items from last to first and scrolls the day
                                          // view to the time of the first match: an item later
                                          // than the clicked date whose hour is above 1.
                                          foreach (var appointment in viewModel.CalendarViewModel.Items.Reverse())
                                          {
                                              if (appointment.SortDate > vm.Date && appointment.SortDate.Value.Hour > 1)
                                              {
                                                  DayView.TopRowTime = appointment.SortDate.Value.TimeOfDay;
                                                  break;
                                              }
                                          }
                                      }
                                  }

                                  // Detaches once the scheduler is on any view other than the day
                                  // view, so the handler does not stay attached indefinitely.
                                  if (Scheduler.ActiveView != DayView)
                                  {
                                      Scheduler.VisibleIntervalsChanged -= handler;
                                  }
                              };
                    Scheduler.VisibleIntervalsChanged += handler;
                }
            }
        }

        // Cleared after every mouse-up, whichever branch ran.
        _selectedToEdit = null;
    }

    private void OnPopupShow(object sender, PopupMenuShowingEventArgs e)
    {
        // Suppresses every scheduler context menu.
        e.Handled = true;
    }

    private void OnAppointmentEdit(object sender, AppointmentItemOperationEventArgs e)
    {
        // Refuses every edit, but keeps the appointment's Id (the mapped Result) if it is a
        // FormDataSearchResult, or null otherwise, for the next mouse-up.
        e.Allow = false;
        _selectedToEdit = e.Appointment.Id as FormDataSearchResult;
    }
}
}
