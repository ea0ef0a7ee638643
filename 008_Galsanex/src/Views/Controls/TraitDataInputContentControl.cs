/*
 * A frame that hosts one input view for a record value editor, with a header label bound to "Text"
 * and a red asterisk when the field is required. The bound RecordValueEditor supplies a TraitData
 * editor, which becomes the hosted view's binding context and is watched for validity, focus,
 * selection and list additions. Focus events from the hosted view and its descendants are copied
 * into that editor and select the field, while selection restyles the frame, scrolls it into view
 * and moves focus back. Subscriptions are swapped whenever the binding context, the TraitData
 * editor or the input control changes.
 */
using System.Windows.Input;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Storage;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.Views.Behaviors;
using Xamarin.CommunityToolkit.ObjectModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using ContentView = Xamarin.Forms.ContentView;
using Label = Xamarin.Forms.Label;

namespace Galsanex.Views.Controls
{
  public class TraitDataInputContentControl : Frame
  {
    /// <summary>
    /// Changes go through OnContentChanged, which removes the old hosted view from the layout and
    /// adds the new one below the header.
    /// </summary>
    public static readonly BindableProperty InputControlProperty = BindableProperty.Create(
      nameof(InputControl), typeof(View), typeof(ContentView), default(View),
      BindingMode.OneWay, propertyChanged: OnContentChanged);

    /// <summary>
    /// Static, so all instances share it. It is restarted on each focus attempt and each focus
    /// event, and the IsFocused handler retries focus only after more than 1000 ms have passed
    /// since any instance last restarted it.
    /// </summary>
    private static readonly Stopwatch LastFocus = Stopwatch.StartNew();

    /// <summary>
    /// Set when the array editor's Values collection reports an Add. MonitorDescendentForFocus
    /// clears it after focusing the Entry that appears for that item, so a new cell is focused only
    /// once.
    /// </summary>
    private bool _hasNewListCell;

    /// <summary>
    /// Remembers which view model received OnViewModelPropertyChanged so the handler can be
    /// detached on the next context change without keeping the old view model alive.
    /// </summary>
    private WeakReference<RecordValueEditor> _lastViewModel;
    private readonly StackLayout _layout;

    /// <summary>
    /// Every element whose Focused event MonitorDescendentForFocus subscribed, kept so
    /// UnsubscribeFromContent can detach them all.
    /// </summary>
    private System.Collections.Generic.List<VisualElement> _monitoredDescendents;

    public TraitDataInputContentControl()
    {
      Padding      = new Thickness(20);
      HasShadow    = false;
      BackgroundColor = ResourceKeys.SurfaceColor;

      // The layout itself ignores input, but CascadeInputTransparent false lets its children,
      // including the input control, still take input, so taps on empty space reach the frame's
      // behavior.
      _layout = new StackLayout
      {
        InputTransparent        = true,
        CascadeInputTransparent = false
      };

      TraitLabel = new Label
      {
        FontFamily = ResourceKeys.LabelFontFamily,
        TextColor  = ResourceKeys.OnSurfaceColor,
        InputTransparent = true
      };
      // The path is relative to the inherited binding context, so the label shows the
      // RecordValueEditor's Text.
      TraitLabel.SetBinding(Label.TextProperty, "Text");

      HeaderStackLayout = new StackLayout
      {
        Orientation      = StackOrientation.Horizontal,
        Spacing          = 4,
        InputTransparent = true
      };
      HeaderStackLayout.Children.Add(TraitLabel);

      _layout.Children.Add(HeaderStackLayout);

      Content = _layout;

      Behaviors.Add(new InteractionBehavior {TappedCommand = new AsyncCommand(OnTapped)});

      // Visibility follows the view model's IsShowing property.
      SetBinding(IsVisibleProperty, new Binding("IsShowing"));
    }

    public event EventHandler<HandledEventArgs> Tapped;

    /// <summary>
    /// Subscribers to Tapped can mark the tap handled, even asynchronously through HandlingTask,
    /// which is awaited before Handled is read. Only an unhandled tap selects the field.
    /// </summary>
    private async Task OnTapped()
    {
      var args = new HandledEventArgs();

      Tapped?.Invoke(this, args);

      if (args.HandlingTask != null) await args.HandlingTask;

      if (args.Handled) return;

      if (ViewModel != null)
        await ViewModel.SelectCommand.ExecuteAsync();
    }

    public VisualElement PrimaryFocusableDescendent { get; private set; }

    public VisualElement LastFocusableDescendent { get; private set; }

    /// <summary>
    /// Cheap checks come first, then every descendant view is scanned. A focused match found in the
    /// scan is cached as LastFocusableDescendent, so reading this property can change where
    /// TryFocus will aim.
    /// </summary>
    public bool HasFocusedDescendent
    {
      get
      {
        if (IsFocused) return true;

        if (!(InputControl is View control)) return false;

        if (control.IsFocused) return true;

        if (PrimaryFocusableDescendent?.IsFocused ?? false) return true;

        if (LastFocusableDescendent?.IsFocused ?? false) return true;

        if (control.LogicalChildren.Count == 0) return false;

        foreach (var visualElement in control.Descendants().OfType<View>())
          if (visualElement.IsFocused)
          {
            LastFocusableDescendent = visualElement;
            return true;
          }

        return false;
      }
    }

    /// <summary>
    /// A hard cast, so a non-null binding context of another type throws InvalidCastException.
    /// </summary>
    public RecordValueEditor ViewModel => (RecordValueEditor) BindingContext;

    public TraitDataEditor TraitDataEditor { get; private set; }

    public Label TraitLabel { get; }
    public Label RequiredLabel { get; private set; }
    public StackLayout HeaderStackLayout { get; }

    public View InputControl
    {
      get => (View) GetValue(InputControlProperty);
      set => SetValue(InputControlProperty, value);
    }

    protected override void OnBindingContextChanged()
    {
      // The old view model is detached before base runs, so a replaced view model no longer drives
      // this control.
      if (_lastViewModel != null && _lastViewModel.TryGetTarget(out var vm))
        vm.PropertyChanged -= OnViewModelPropertyChanged;
      
      base.OnBindingContextChanged();
      if (ViewModel != null)
      {
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        InvalidateTraitDataViewModel();

        _lastViewModel = new WeakReference<RecordValueEditor>(ViewModel);

        // The asterisk label is built once, on the first required binding, and afterwards only
        // shown or hidden.
        if (ViewModel.Required)
        {
          if (RequiredLabel == null)
          {
            RequiredLabel = new Label
            {
              FontFamily = TraitLabel.FontFamily,
              Text       = "*",
              TextColor  = ResourceKeys.ErrorColor,
              FontSize   = TraitLabel.FontSize,
            };

            HeaderStackLayout.Children.Add(RequiredLabel);
          }

          RequiredLabel.IsVisible = true;
        }
        else if (RequiredLabel != null)
        {
          RequiredLabel.IsVisible = false;
        }
      }
      else
      {
        // With no view model, TraitDataEditor becomes null, its handlers are removed, and the
        // input control's context is cleared.
        InvalidateTraitDataViewModel();

        if (InputControl != null)
          InputControl.BindingContext = null;
      }
    }

    private async void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Only IsSelected and TraitData matter here. Handling is marshalled to the main thread
      // because the view model may raise PropertyChanged from elsewhere.
      if (e.PropertyName != nameof(ViewModel.IsSelected) && e.PropertyName != nameof(ViewModel.TraitData)) return;

      if (Dispatcher.IsInvokeRequired)
        await MainThread.InvokeOnMainThreadAsync(() => InvokeOnViewModelPropertyChanged(e.PropertyName)).ConfigureAwait(false);
      else await InvokeOnViewModelPropertyChanged(e.PropertyName).ConfigureAwait(false);

      async Task InvokeOnViewModelPropertyChanged(string propertyName)
      {
        switch (propertyName)
        {
          case nameof(ViewModel.IsSelected):
            InvalidateLabelColor();
            if (ViewModel.IsSelected)
            {
              TraitLabel.FontAttributes = FontAttributes.Bold;
              BorderColor = ResourceKeys.SecondaryColor;
              CornerRadius = 4;
              HasShadow = true;

              var scrollView = VisualElementExtensions.FindParentOfType<ScrollView>(this);
              if (scrollView != null)
              {
                var position = scrollView.GetScrollPositionForElement(this, ScrollToPosition.Start);
                // The frame scrolls only when its top lies above the visible area or in its lower
                // half. With ScrollY 500 and Height 800, a top at 450 or 950 scrolls, but 700 does
                // not.
                if (position.Y < scrollView.ScrollY || position.Y > scrollView.ScrollY + scrollView.Height / 2)
                {
                  position = scrollView.GetScrollPositionForElement(this, ScrollToPosition.Center);
                  // The target is the centered position plus 100, and the scroll is awaited before
                  // focus is attempted below.
                  await scrollView.ScrollToAsync(position.X, position.Y + 100, true).ConfigureAwait(true);
                }
              }
            }
            else
            {
              TraitLabel.FontAttributes = FontAttributes.None;
              BorderColor = Color.Default;
              HasShadow = false;
            }

            // Focus is requested only after the styling and any scroll have finished.
            if (ViewModel.IsSelected)
              TryFocus();
            break;
          case nameof(ViewModel.TraitData):
            InvalidateTraitDataViewModel();
            break;
        }
      }
    }

    /// <summary>
    /// Invalid data takes priority over selection, and selection over the default color. A null
    /// view model or editor gives the default.
    /// </summary>
    private void InvalidateLabelColor()
    {
      if (ViewModel?.TraitData?.IsValid == false)
        TraitLabel.TextColor = ResourceKeys.ErrorColor;
      else if (ViewModel?.IsSelected ?? false)
        TraitLabel.TextColor = ResourceKeys.SecondaryColor;
      else TraitLabel.TextColor = ResourceKeys.OnSurfaceColor;
    }

    /// <summary>
    /// Prefers the element focused last and falls back to the primary one. Resetting IsFocused from
    /// the renderer first keeps Focus() from being skipped when the element already reads as
    /// focused, which is done for Entries only when they hold text.
    /// </summary>
    private void TryFocus()
    {
      LastFocus.Restart();
      if (LastFocusableDescendent != null)
      {
        if (LastFocusableDescendent is Entry entry && entry.Text?.Length > 0)
        {
          ViewModel.Logger.Debug($"Focusing on {entry.Text} {LastFocusableDescendent.GetHashCode()}");
          LastFocusableDescendent.SetValueFromRenderer(IsFocusedPropertyKey, false);
        }

        LastFocusableDescendent.Focus();
      }
      else if (PrimaryFocusableDescendent != null)
      {
        ViewModel.Logger.Debug(
          $"Focusing on primary element {PrimaryFocusableDescendent.GetType().Name} {PrimaryFocusableDescendent.GetHashCode()}");
        PrimaryFocusableDescendent.SetValueFromRenderer(IsFocusedPropertyKey, false);
        PrimaryFocusableDescendent.Focus();
      }
      else
      {
        ViewModel.Logger.Debug("No focusable element found");
      }
    }

    /// <summary>
    /// Called on both context changes and TraitData changes. Detaching the previous editor's three
    /// handlers first prevents double subscriptions and updates from a stale editor.
    /// </summary>
    private void InvalidateTraitDataViewModel()
    {
      if (TraitDataEditor != null)
      {
        TraitDataEditor.PropertyChanged -= OnTraitDataViewModelPropertyChanged;
        if (TraitDataEditor is ITraitDataArrayEditor arrayEditor)
          arrayEditor.Values.CollectionChanged -= OnListTraitDataChanged;
        TraitDataEditor.Selected -= OnTraitDataSelected;
      }

      TraitDataEditor = ViewModel?.TraitData;


      if (TraitDataEditor != null)
      {
        TraitDataEditor.PropertyChanged += OnTraitDataViewModelPropertyChanged;
        if (TraitDataEditor is ITraitDataArrayEditor arrayEditor)
          arrayEditor.Values.CollectionChanged += OnListTraitDataChanged;
        TraitDataEditor.Selected += OnTraitDataSelected;
      }

      // The hosted view always binds to the current editor, or to null when there is none.
      if (InputControl != null)
        InputControl.BindingContext = TraitDataEditor;
    }

    /// <summary>
    /// Selected may be raised off the UI thread, so TryFocus is posted to the dispatcher in that
    /// case.
    /// </summary>
    private void OnTraitDataSelected(object sender, EventArgs e)
    {
      if (Dispatcher.IsInvokeRequired)
        Dispatcher.BeginInvokeOnMainThread(TryFocus);
      else TryFocus();
    }

    private void OnListTraitDataChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      // Only additions matter: the Entry created for the new item should take focus when it is
      // monitored.
      if (e.Action == NotifyCollectionChangedAction.Add)
      {
        ViewModel.Logger.Debug(ViewModel.Text + " list item added");
        _hasNewListCell = true;
      }
    }

    private void OnTraitDataViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // The property name is captured so that handling always runs on the main thread.
      if (Dispatcher.IsInvokeRequired)
        Dispatcher.BeginInvokeOnMainThread(() => OnTraitDataViewModelPropertyChanged(e.PropertyName));
      else OnTraitDataViewModelPropertyChanged(e.PropertyName);
    }

    private void OnTraitDataViewModelPropertyChanged(string propertyName)
    {
      switch (propertyName)
      {
        case nameof(Galsanex.ViewModel.TraitDataValues.Editors.TraitDataEditor.IsValid):
          InvalidateLabelColor();
          break;
        case nameof(Galsanex.ViewModel.TraitDataValues.Editors.TraitDataEditor.IsFocused):
          // The editor believes it is focused but no element in the UI is. A retry is posted at
          // most once per second across all instances, so 400 ms after the last restart nothing
          // happens.
          if (TraitDataEditor.IsFocused && !HasFocusedDescendent)
          {
            ViewModel.Logger.Debug(ViewModel.Text +
                                   " reported as focused, but the UI did not have a focused element");
            if (LastFocus.ElapsedMilliseconds > 1000)
            {
              ViewModel.Logger.Debug(
                $"Attempting focus on {ViewModel.Text} because last attempt was {LastFocus.ElapsedMilliseconds} ms");
              LastFocus.Restart();
              Dispatcher.BeginInvokeOnMainThread(TryFocus);
            }
          }

          break;
      }
    }

    private static void OnContentChanged(BindableObject bindable, object oldvalue, object newvalue)
    {
      // The static callback forwards to the instance, converting values that are not views to
      // null.
      var view = (TraitDataInputContentControl) bindable;
      view.OnContentChanged(oldvalue as View, newvalue as View);
    }

    /// <summary>
    /// The old view is detached and removed before the new one gets the current editor as its
    /// context and is appended below the header.
    /// </summary>
    private void OnContentChanged(View oldValue, View newValue)
    {
      UnsubscribeFromContent(oldValue);

      if (newValue != null)
      {
        newValue.BindingContext = TraitDataEditor;

        _layout.Children.Add(newValue);

        FindFocusableDescendent(newValue);
      }
    }

    private void FindFocusableDescendent(View newValue)
    {
      // A visible leaf tab stop that is not a layout is the focus target itself, so it is watched
      // directly and nothing below it is searched.
      if (newValue.IsTabStop && newValue.LogicalChildren?.Count == 0 && !(newValue is Xamarin.Forms.Layout))
      {
        PrimaryFocusableDescendent = newValue;
        newValue.Focused += OnContentFocused;
        newValue.Unfocused += OnContentUnfocused;
        return;
      }

      if (newValue.LogicalChildren?.Count > 0)
      {
        // Scanning stops at the first Entry reached once a primary element exists, which leaves
        // the later descendants unmonitored.
        foreach (var child in newValue.Descendants().OfType<VisualElement>())
        {
          MonitorDescendentForFocus(child);

          if (child is Entry && PrimaryFocusableDescendent != null)
            break;
        }

        //this view does not have a valid focusable descendent, but it can have one. Watch for new descendents
        if (PrimaryFocusableDescendent == null)
        {
          // Without a primary element, descendants added later are checked as they arrive.
          newValue.DescendantAdded += OnContentDescendantAdded;
          newValue.DescendantRemoved += OnContentDescendantRemoved;
        }
      }
    }

    private void UnsubscribeFromContent(View oldValue)
    {
      if (oldValue != null)
      {
        // Clearing the context stops the old view from binding to the editor after it has been
        // removed.
        oldValue.BindingContext = null;
        oldValue.Focused -= OnContentFocused;
        oldValue.Unfocused -= OnContentUnfocused;
        oldValue.DescendantAdded -= OnContentDescendantAdded;
        oldValue.DescendantRemoved -= OnContentDescendantRemoved;
        _layout.Children.Remove(oldValue);

      }

      // Detaches every monitored descendant, whichever view it belonged to, so the list restarts
      // empty for the next content.
      if (_monitoredDescendents != null)
      {
        foreach (var visualElement in _monitoredDescendents)
          visualElement.Focused -= OnDescendentFocused;
        _monitoredDescendents.Clear();
      }

    }

    private void OnContentDescendantRemoved(object sender, ElementEventArgs e)
    {
      // If the removed element was the last one focused, focus falls back to the primary element.
      if (Equals(LastFocusableDescendent, e.Element))
        LastFocusableDescendent = PrimaryFocusableDescendent;
    }

    private void OnContentDescendantAdded(object sender, ElementEventArgs e)
    {
      if (!(e.Element is VisualElement view)) return;

      MonitorDescendentForFocus(view);
    }

    private void MonitorDescendentForFocus(VisualElement view)
    {
      // Layouts are never monitored themselves: their children are monitored recursively, and an
      // empty layout is skipped.
      if (view is Layout l)
      {
        if (l.Children == null || l.Children.Count == 0)
          return;

        foreach (var visualElement in l.Children.OfType<VisualElement>())
          MonitorDescendentForFocus(visualElement);
        return;
      }
      
      if (view is Label) return;
      if (view is AppIconView) return;

      if (_monitoredDescendents == null)
        _monitoredDescendents = new System.Collections.Generic.List<VisualElement>();

      view.Focused += OnDescendentFocused;
      _monitoredDescendents.Add(view);
      // In array editors each new Entry becomes the last focusable element, and the first one also
      // becomes primary. A pending list addition focuses that Entry right away.
      if (view is Entry entry && TraitDataEditor is ITraitDataArrayEditor)
      {
        LastFocusableDescendent = entry;
        if (PrimaryFocusableDescendent == null)
          PrimaryFocusableDescendent = LastFocusableDescendent;

        if (_hasNewListCell && LastFocusableDescendent != null)
        {
          LastFocusableDescendent.Focus();
          _hasNewListCell = false;
        }
      }
      else if (view.IsTabStop)
      {

        if (view.LogicalChildren?.Count == 0 && view.IsVisible)
        {
          // An Entry replaces a primary element that is not an Entry; any other later candidate is
          // only logged.
          if (PrimaryFocusableDescendent == null || view is Entry && !(PrimaryFocusableDescendent is Entry))
            PrimaryFocusableDescendent = view;
          else ViewModel?.Logger.Debug($"Focused descendent was already set to {PrimaryFocusableDescendent} when {view} was added to {ViewModel.Text}");
        }

      }
    }

    private void OnDescendentFocused(object sender, FocusEventArgs e)
    {
      // Focus changes are ignored until the record editor reports Loaded.
      if (ViewModel?.RecordEditor?.Loaded != true) return;
      
      OnContentFocused(this, e);

      // The Unfocused handler is added per focus and removed on unfocus, so each focus cycle
      // reports exactly one unfocus.
      e.VisualElement.Unfocused += OnDescendentUnfocused;
    }

    private void OnDescendentUnfocused(object sender, FocusEventArgs e)
    {
      e.VisualElement.Unfocused -= OnDescendentUnfocused;
      OnContentUnfocused(this, e);
    }

    private void OnContentUnfocused(object sender, FocusEventArgs e)
    {
      ViewModel.Logger.Debug(
        $"Unfocused {ViewModel.Text} {sender.GetType().Name} Element: {e.VisualElement.GetType().Name} {e.VisualElement.GetHashCode()}");
      if (TraitDataEditor != null)
      {
        // The editor's IsFocused takes the event's value. While the field is selected and the
        // frame lacks focus, either the record editor's selection is cleared when it points at
        // this parent, or the parent value editor is deselected.
        TraitDataEditor.IsFocused = e.IsFocused;
        if (TraitDataEditor.IsSelected && !IsFocused)
          if (ReferenceEquals(TraitDataEditor.Parent.RecordEditor?.Selected, TraitDataEditor.Parent))
            TraitDataEditor.Parent.RecordEditor?.Select(null);
          else if (TraitDataEditor.Parent is RecordValueEditor valueEditor)
            valueEditor.IsSelected = false;
      }
    }

    private void OnContentFocused(object sender, FocusEventArgs e)
    {
      ViewModel.Logger.Debug(
        $"Focused {ViewModel.Text} {sender.GetType().Name} Element: {e.VisualElement.GetType().Name} {e.VisualElement.GetHashCode()}");
      // Records the element as the TryFocus target and restarts the shared timer so the IsFocused
      // handler does not retry immediately.
      LastFocusableDescendent = e.VisualElement;
      LastFocus.Restart();
      if (PrimaryFocusableDescendent == null)
        PrimaryFocusableDescendent = e.VisualElement;

      if (TraitDataEditor != null)
        TraitDataEditor.IsFocused = e.IsFocused;

      // Focus reaching a field that is not selected selects it through SelectCommand, so that
      // focus and selection stay in step.
      if (!ViewModel.IsSelected)
      {
        ViewModel.Logger.Debug(ViewModel.Text + " was not the selected field when it received focus");
        ViewModel.SelectCommand.Execute(null);
      }
    }
  }
}
