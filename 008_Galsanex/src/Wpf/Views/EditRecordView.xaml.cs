/*
 * Backs a record-editing screen: it picks between a list-box trait layout and a horizontal
 * spreadsheet-style layout, decides portrait or landscape from the rendered size, and animates the
 * active layout's margin so the input popup and action buttons never cover the traits. View-model
 * property changes for selection, record type, subsection tab and dialog mode lead to layout,
 * scroll, subsection or dialog-bar refreshes, done on the UI thread. Tab keys move the selection
 * through view-model commands, and other unhandled keys go to the input control. A dropped file
 * goes to the attachment editor only when there is exactly one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using AsyncAwaitBestPractices;
using GongSolutions.Wpf.DragDrop;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Core.IO;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;
using TextBox = System.Windows.Controls.TextBox;

namespace Galsanex.Wpf.Views;

[AutoView(typeof(EditRecordViewModel))]
public partial class EditRecordView : IFileDropHandler, IView<EditRecordViewModel>, IWinView<EditRecordViewModel>
{
    /// <summary>
    /// Created lazily through HorizontalRecordTypeTraitLayout the first time a spreadsheet layout
    /// is shown; InvalidatePopupPadding reads the field directly so it never creates the layout
    /// itself.
    /// </summary>
    private HorizontalRecordEditLayout? _horizontalRecordTypeTraitLayout;
    /// <summary>
    /// Null until the first layout pass, so that first pass always counts as an orientation change
    /// and is reported to analytics.
    /// </summary>
    private bool? _lastOrientation;
    /// <summary>
    /// Subsection views are created on first use and then reused for every later tab of the same
    /// kind.
    /// </summary>
    private RelatedTableView? _relatedTableView;
    private EditRecordView? _subsectionView;
    /// <summary>
    /// Inserted into TopRow once, on the first dialog-mode layout; after that only its visibility
    /// changes.
    /// </summary>
    private EditRecordActionBar? _dialogActionBar;
    /// <summary>
    /// When set, takes precedence over DataContext in the ViewModel property.
    /// </summary>
    private EditRecordViewModel? _boundViewModel;

    public EditRecordView()
    {
        InitializeComponent();
        // The list box's inner ScrollViewer; its ExtentHeight is used later to size the portrait
        // input panel.
        TraitsScrollViewer = RecordTypeTraitListBox.GetDescendantByType<ScrollViewer>()!;
        TraitsScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        // Popup size, input panel size and popup visibility all lead to a fresh margin
        // calculation.
        TraitDataInputControl.PopUp.SizeChanged += OnInputPanelSizeChanged;
        TraitDataInputControl.SizeChanged += OnInputPanelSizeChanged;
        TraitDataInputControl.PopUp.IsVisibleChanged += OnPopupVisibilityChanged;
        // One-shot handler that waits for the action buttons to get a real height.
        TraitDataInputControl.SizeChanged += OnNavigationPanelSizeChanged;
        Loaded += OnLoad;
    }
    
    public ScrollViewer TraitsScrollViewer { get; }

    protected HorizontalRecordEditLayout HorizontalRecordTypeTraitLayout
    {
        get => _horizontalRecordTypeTraitLayout ??= new();
    }
    
    private void OnNavigationPanelSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Until the action buttons have been measured their height is 0, so the handler stays
        // subscribed and retries on each resize; after the first nonzero height it detaches and
        // recomputes the padding once.
        if (TraitDataInputControl.ActionButtonsBorder.ActualHeight > 0)
        {
            TraitDataInputControl.SizeChanged -= OnNavigationPanelSizeChanged;
            InvalidatePopupPadding();
        }
    }

    private void OnLoad(object sender, RoutedEventArgs e)
    {
        InvalidatePopupPadding();
    }

    private void OnPopupVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        InvalidatePopupPadding();
    }

    private void OnInputPanelSizeChanged(object sender, SizeChangedEventArgs e)
    {
        InvalidatePopupPadding();
    }

    private void InvalidatePopupPadding()
    {
        // The margin goes on whichever layout is currently in TraitsPanel: the horizontal layout
        // only when it exists and is attached, otherwise the list box.
        var layoutControl = _horizontalRecordTypeTraitLayout != null && TraitsPanel.Children.Contains(_horizontalRecordTypeTraitLayout) ?
            _horizontalRecordTypeTraitLayout : (FrameworkElement)RecordTypeTraitListBox;
        // In landscape the popup sits beside the traits, so the right margin equals the popup
        // width and the bottom margin the action-bar height; showing the popup animates over 220
        // ms, hiding it over 100 ms.
        if (TraitDataInputControl.DisplayMode == DisplayMode.Landscape)
        {
            // Animate the horizontal margin (padding at the right for a landscape orientation)
            layoutControl.BeginAnimation(FrameworkElement.MarginProperty,
                new ThicknessAnimation(
                    toValue: new(
                        left: 0,
                        top: 0,
                        right: TraitDataInputControl.PopUp.ActualWidth,
                        bottom: TraitDataInputControl.ActionButtonsBorder.ActualHeight),
                    duration: new(
                        timeSpan: TraitDataInputControl.PopUp.IsVisible ? TimeSpan.FromMilliseconds(220) : TimeSpan.FromMilliseconds(100))));
        }
        else
        {
            // Animate the vertical margin (padding at the bottom for a portrait orientation)
            var bottomMargin = TraitDataInputControl.PopUp.IsVisible ? TraitDataInputControl.PopUp.ActualHeight : TraitDataInputControl.ActionButtonsBorder.ActualHeight;
            // In portrait only the bottom margin changes, for example 300 when a 300-tall popup is
            // visible, or the action-bar height when it is hidden.
            var animation = new ThicknessAnimation(
                toValue: new(
                    left: 0,
                    top: 0,
                    right: 0,
                    bottom: bottomMargin),
                duration: new(
                    timeSpan: TimeSpan.FromMilliseconds(200)));
            // The visible area has just shrunk or grown, so the selected trait is scrolled back
            // into view once the margin settles.
            animation.Completed += (_, _) => { InvalidateItemVisibility(); };
            layoutControl.BeginAnimation(FrameworkElement.MarginProperty, animation);
        }
    }

    /// <summary>
    /// The type of CurrentSubsectionTab picks which reusable view goes into SubsectionTabBorder; a
    /// tab of any other type leaves the border unchanged.
    /// </summary>
    private void InvalidateCurrentSubsectionTab(EditRecordViewModel vm)
    {
        if (vm.CurrentSubsectionTab is EditRecordViewModel subVm)
        {
            _subsectionView ??= new();
            SubsectionTabBorder.Child = _subsectionView;
            _subsectionView.BindViewModel(subVm);
        }
        else if (vm.CurrentSubsectionTab is RelatedTableEditor)
        {
            _relatedTableView ??= new();
            SubsectionTabBorder.Child = _relatedTableView;
            _relatedTableView.DataContext = ViewModel.CurrentSubsectionTab;
        }
    }

    private void InvalidateItemVisibility()
    {
        if (ViewModel == null)
        {
            return;
        }

        // Runs later on the UI dispatcher so it sees the finished layout, and only scrolls when
        // the list box, not the horizontal layout, is showing; a scrolling failure is logged as a
        // warning rather than thrown.
        void Action()
        {
            try
            {
                if (TraitsPanel.Children.Contains(RecordTypeTraitListBox) && ViewModel.Selected != null)
                {
                    RecordTypeTraitListBox.ScrollIntoView(ViewModel.Selected);
                }
            }
            catch(Exception ex)
            {
                App.Logger.LogWarning("Failed to scroll selected item into view");
                App.Logger.LogWarning(ex.Message);
            }
        }
        Application.Current.BeginInvokeOnUI(Action);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Handled during the preview phase so Tab moves the trait selection instead of the normal
        // keyboard focus.
        if (TryHandleTabKeyPress(e))
        {
            ViewModel.Logger.LogDebug("handled tab");
            return;
        }
        base.OnPreviewKeyDown(e);
    }

    public bool TryHandleTabKeyPress(KeyEventArgs e)
    {
        if (e.Key != Key.Tab || ViewModel == null)
        {
            return false;
        }

        var vm = ViewModel;

        // Tab is only taken over while the main tab is selected.
        if (!vm.IsMainSelected)
        {
            return false;
        }

        // With a selected trait, Shift+Tab runs the previous command and plain Tab the next one.
        if (vm.Selected != null)
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                vm.PreviousCommand.Execute(null);
            }
            else
            {
                vm.NextCommand.Execute(null);
            }
            e.Handled = true;
            return true;
        }

        // With no selection, walks up the SubsectionParent chain to the topmost editor, shows its
        // main tab if needed and selects its first visible field.
        IRecordEditor parent = vm;
        while (parent.SubsectionParent != null)
        {
            parent = parent.SubsectionParent;
        }

        // only need to do this for parents, since the show comes automatically
        // for the current record
        if (parent is EditRecordViewModel erp && !erp.IsMainSelected)
        {
            erp.ShowMainTab();
        }
        // The selection runs fire-and-forget, and its errors go to the top editor's logger.
        parent.Select(parent.VisibleFormFields.First()).SafeFireAndForget(parent.Logger);
        e.Handled = true;
        return true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // If we get here, it means that something else did not capture the key event for
        // processing, but we still need to know if the key is for text entry. If so, we have
        // to search to find the text input in the current record trait and populate it.
        // Otherwise, we end up stopping the outside key handler from processing our key.
        base.OnKeyDown(e);
        // A key already handled, or typed into an editable TextBox, needs no forwarding, since the
        // text box takes the text itself.
        if (e.Handled || Keyboard.FocusedElement is TextBox { IsReadOnly: false })
        {
            return;
        }
        // Forwarded without awaiting so this handler returns at once.
        TraitDataInputControl.HandleTraitDataInput(e).SafeFireAndForget();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        InvalidateLayout(sizeInfo.NewSize);
    }

    private void InvalidateLayout(Size newSize)
    {
        // Widths below minArSpan count as portrait, 700 by default.
        var minArSpan = 700d;
        var layout = (RecordTypeLayout?)ViewModel?.FinalRecordType?.MetaData?.Layout;
        if (layout == RecordTypeLayout.SingleEntrySpreadsheet)
        {
            // The spreadsheet layout sets the threshold from the size itself: a clearly wide view
            // (1200x800, since 1200 > 900) gets 1199 so its width never counts as portrait, while
            // 800x800 gets 801 and is always portrait.
            if (newSize.Width > newSize.Height + 100)
            {
                minArSpan = newSize.Width - 1;
            }
            else
            {
                minArSpan = newSize.Width + 1;
            }

            // The spreadsheet layout swaps the horizontal layout in for the list box; every other
            // layout swaps back.
            if (!TraitsPanel.Children.Contains(HorizontalRecordTypeTraitLayout))
            {
                TraitsPanel.Children.Add(HorizontalRecordTypeTraitLayout);
            }
            TraitsPanel.Children.Remove(RecordTypeTraitListBox);
        }
        else
        {
            if (_horizontalRecordTypeTraitLayout != null)
            {
                TraitsPanel.Children.Remove(_horizontalRecordTypeTraitLayout);
            }
            if (!TraitsPanel.Children.Contains(RecordTypeTraitListBox))
            {
                TraitsPanel.Children.Add(RecordTypeTraitListBox);
            }
        }
        // Also portrait when the main window's height minus 50 exceeds this view's width, for
        // example a 1000-tall window around a 900-wide view.
        var isPortraitOrientation = newSize.Width < minArSpan || MainWindow.Main.ActualHeight - 50 > this.ActualWidth;

        InvalidateLayout(isPortraitOrientation, layout);
        InvalidateDialogActionBar();
    }

    private void InvalidateDialogActionBar()
    {
        // The action bar exists only in dialog mode; outside it an existing bar is collapsed, not
        // removed.
        if (ViewModel.IsDialog)
        {
            if (_dialogActionBar == null)
            {
                _dialogActionBar = new();
                TopRow.Children.Insert(0, _dialogActionBar);
            }
            _dialogActionBar!.Visibility = Visibility.Visible;
        }
        else if (_dialogActionBar != null)
        {
            _dialogActionBar.Visibility = Visibility.Collapsed;
        }
    }

    private void InvalidateLayout(bool isPortraitOrientation, RecordTypeLayout? formLayout)
    {
        // Analytics fire only when the orientation flips, not on every resize.
        var populateDiagnostic = _lastOrientation != isPortraitOrientation;
        _lastOrientation = isPortraitOrientation;

        TraitDataInputControl.DisplayMode = isPortraitOrientation ? DisplayMode.Portrait : DisplayMode.Landscape;
        if (isPortraitOrientation)
        {
            InputPanel.VerticalAlignment = VerticalAlignment.Bottom;
            // In portrait the first grid row takes the free space and the input panel sits at the
            // bottom.
            InputGrid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
            // This decides whether to keep the layout normal or shifted
            var maxBottom = Math.Max(310, ActualHeight / 2 + 40); // need all sub-buttons to show
            if (formLayout == RecordTypeLayout.SingleEntrySpreadsheet)
            {
                // give trait list 2/3 control and input area 1/3. If the content is less than 2/3, 
                // everything will collapse to the top leaving blank area at the bottom.
                maxBottom = Math.Max(maxBottom, ActualHeight * .65);
            }
            else if(TraitsScrollViewer.ExtentHeight > 60 && InputPanel.VerticalAlignment == VerticalAlignment.Bottom)
            {
                // Otherwise the panel may grow into the space the traits don't need, capped at
                // 66%: height 900 with extent 300 gives 900 - 240 = 660, then min(594, 660) = 594.
                maxBottom = Math.Max(ActualHeight - (TraitsScrollViewer.ExtentHeight - 60), maxBottom);
                maxBottom = Math.Min(ActualHeight * .66, maxBottom);
            }
            InputPanel.MaxHeight = maxBottom;
        }
        else
        {
            // In landscape the first row collapses and the input panel stretches to the full
            // height.
            InputGrid.RowDefinitions[0].Height = new GridLength(0);
            InputPanel.MaxHeight = ActualHeight;
            InputPanel.VerticalAlignment = VerticalAlignment.Stretch;
        }

        if (populateDiagnostic)
        {
            // The record's orientation, layout and edit mode are reported.
            AnalyticsWrapper.TrackEvent(nameof(EditRecordView), new Dictionary<string, string>
            {
                ["Portrait"] = isPortraitOrientation.ToString(),
                ["Layout"] = (formLayout?.ToString()),
                ["IsEdit"] = ViewModel?.IsEdit.ToString()
            });
        }
    }

    private void OnRecordTypeTraitMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Clicking an already selected trait row that has trait data focuses its editor.
        if (sender is FrameworkElement { DataContext: RecordValueEditor { IsSelected: true, TraitData: not null } menuItem })
        {
            menuItem.TraitData.IsFocused = true;
        }
    }
    
    bool IFileDropHandler.Drop(IDropInfo dropInfo, FilePath file)
    {
        var vm = ViewModel;
        if (vm == null)
        {
            return false;
        }

        // The drop is taken only when exactly one attachment editor exists; with none or several
        // it returns false so the drop is not consumed, and the add runs fire-and-forget.
        var traits = vm.RecordTraits?.Select(f => f.TraitData).OfType<AttachmentArrayEditor>().ToList();
        if (traits?.Count == 1)
        {
            traits[0].Add(file).SafeFireAndForget();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Without a bound view model, falls back to DataContext, which gives null when it holds some
    /// other type.
    /// </summary>
    public EditRecordViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel IView.ViewModel => ViewModel;
    
    private EditRecordViewModel SafeCastDataContext()
    {
        // DataContext is read on the dispatcher thread; from another thread, Invoke blocks the
        // caller until the read finishes.
        if (Dispatcher.CheckAccess())
        {
            return DataContext as EditRecordViewModel;
        }

        return Dispatcher.Invoke(() => DataContext as EditRecordViewModel);
    }

    void IView.BindViewModel(IViewModel viewModel)
    {
        // The cast throws InvalidCastException for any other view-model type.
        BindViewModel((EditRecordViewModel)viewModel);
    }

    private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Events from senders that are not EditRecordViewModel are ignored.
        if (sender is not EditRecordViewModel vm)
        {
            return;
        }

        OnViewModelPropertyChanged(e);
    }

    private void OnViewModelPropertyChanged(PropertyChangedEventArgs e)
    {
        var isLayoutChanged = false;
        switch (e.PropertyName)
        {
            // A new selection both scrolls and relays out, and a new record type relays out
            // because the layout type may change; subsection and dialog updates run directly on
            // the UI thread or are queued to it from other threads.
            case nameof(EditRecordViewModel.Selected):
                InvalidateItemVisibility();
                isLayoutChanged = true;
                break;
            case nameof(EditRecordViewModel.FinalRecordType):
                isLayoutChanged = true;
                break;
            case nameof(EditRecordViewModel.CurrentSubsectionTab):
                if (Dispatcher.CheckAccess())
                {
                    InvalidateCurrentSubsectionTab(ViewModel);
                }
                else
                {
                    Dispatcher.InvokeAsync(() => InvalidateCurrentSubsectionTab(ViewModel));
                }
                break;
            case nameof(EditRecordViewModel.IsDialog):
                if (Dispatcher.CheckAccess())
                {
                    InvalidateDialogActionBar();
                }
                else
                {
                    Dispatcher.InvokeAsync(InvalidateDialogActionBar);
                }
                break;
        }

        if (isLayoutChanged)
        {
            // The relayout is queued on the UI thread and uses the RenderSize it reads when it
            // runs.
            System.Mvvm.Current.BeginInvokeOnUI(() => InvalidateLayout(RenderSize));
        }
    }

    private void OnViewModelBound(EditRecordViewModel viewModel)
    {
        // On binding, the layout is refreshed only for tab-bar or subsection presentation, and the
        // subsection is refreshed only if its view was already created.
        if (viewModel?.ShowTabBar == true || 
            viewModel?.PresentAsSubsection == true)
        {
            InvalidateLayout(RenderSize);
        }
        if (_subsectionView != null)
        {
            if(viewModel?.CurrentSubsectionTab != null)
            {
                InvalidateCurrentSubsectionTab(ViewModel);
            }
        }
    }

    /// <summary>
    /// The explicit IWinView members forward to the control's own properties and events.
    /// </summary>
    double IWinView.ActualHeight => ActualHeight;

    double IWinView.ActualWidth => ActualWidth;

    double IWinView.Height { get => Height; set => Height = value; }
    HorizontalAlignment IWinView.HorizontalAlignment { get => HorizontalAlignment; set => HorizontalAlignment = value; }
    bool IWinView.IsFocused => IsFocused;
    bool IWinView.IsVisible => IsVisible;
    Thickness IWinView.Margin { get => Margin; set => Margin = value; }
    double IWinView.MaxHeight { get => MaxHeight; set => MaxHeight = value; }
    double IWinView.MaxWidth { get => MaxWidth; set => MaxWidth = value; }
    double IWinView.MinHeight { get => MinHeight; set => MinHeight = value; }
    double IWinView.MinWidth { get => MinWidth; set => MinWidth = value; }
    object IWinView.Tag { get => Tag; set => Tag = value; }
    VerticalAlignment IWinView.VerticalAlignment { get => VerticalAlignment; set => VerticalAlignment = value; }
    Visibility IWinView.Visibility { get => Visibility; set => Visibility = value; }
    double IWinView.Width { get => Width; set => Width = value; }
    bool IWinView.IsLoaded => IsLoaded;
    event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
    {
        add => DataContextChanged += value;
        remove => DataContextChanged -= value;
    }
    event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
    {
        add => IsVisibleChanged += value;
        remove => IsVisibleChanged -= value;
    }
    event MouseButtonEventHandler IWinView.MouseDown
    {
        add => MouseDown += value;
        remove => MouseDown -= value;
    }
    event MouseButtonEventHandler IWinView.MouseUp
    {
        add => MouseUp += value;
        remove => MouseUp -= value;
    }
    event RoutedEventHandler IWinView.Loaded
    {
        add => Loaded += value;
        remove => Loaded -= value;
    }
}
