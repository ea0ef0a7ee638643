/*
 * Shows the current step of a condition editor view model inside MainContentGrid. Each step gets
 * one ContentControl, cached per step and reused if that step comes back. On every CurrentStep
 * change the outgoing view slides out and fades while the incoming view slides in from the
 * opposite side, and the direction follows NavigatingBack. Change notifications are queued onto
 * the dispatcher before the grid is touched. The view model is taken from the bound field or,
 * failing that, from DataContext, and the IWinView members forward to the control's own properties
 * and events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Wpf;
using Galsanex.Wpf.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.RecordTypeDesign.Conditions;

namespace Galsanex.Wpf.Views.FormDesign;

/// <summary>
/// Interaction logic for RecordTypeConditionEditorView.xaml
/// </summary>
[AutoView(typeof(RecordTypeConditionEditorViewModel))]
public partial class RecordTypeConditionEditorView : UserControl,
    IView<RecordTypeConditionEditorViewModel>, IView,
    IWinView<RecordTypeConditionEditorViewModel>, IWinView
{
    /// <summary>
    /// One duration shared by all four animations, so the outgoing and incoming views move in step
    /// over 300 ms.
    /// </summary>
    private readonly Duration _animationDuration = new(TimeSpan.FromMilliseconds(300));
    /// <summary>
    /// Maps each step object to its single view, and entries are never removed. A revisited step
    /// therefore gets back the same control, with its TranslateTransform and any animated values.
    /// </summary>
    private readonly Dictionary<EditRecordTypeConditionStep, ContentControl> _viewCache = new();

    /// <summary>
    /// Light Contsructor
    /// </summary>
    public RecordTypeConditionEditorView()
    {
        InitializeComponent();
    }
    
    /// <summary>
    /// Swaps the displayed step view. With no view model or no current step, the grid is emptied at
    /// once without animation, which also drops views that are still fading out.
    /// </summary>
    private void InvalidateCurrentStepView()
    {
        if (ViewModel?.CurrentStep == null)
        {
            MainContentGrid.Children.Clear();
            return;
        }

        UIElement? existingStepView;
        // The last child is the view most recently shown, so it is treated as the outgoing view;
        // views still fading out from earlier transitions sit at lower indexes.
        if (MainContentGrid.Children.Count > 0)
        {
            existingStepView = MainContentGrid.Children[MainContentGrid.Children.Count - 1];
            // The cast holds because every child placed in the grid is created below with a
            // TranslateTransform.
            var existingStepTransform = (TranslateTransform)existingStepView.RenderTransform;
            // Forward navigation pushes the old view left and back navigation pushes it right. For
            // example, with a grid 800 wide, going forward animates X to -800 and going back
            // animates it to +800.
            var offsetDirection = -1;
            if (ViewModel.NavigatingBack)
            {
                offsetDirection = 1;
            }
            existingStepTransform.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(MainContentGrid.ActualWidth * offsetDirection, _animationDuration));
            var opacityAnimation = new DoubleAnimation(1, 0, _animationDuration);
            // The outgoing view is removed only after its fade finishes, so it stays visible while
            // sliding out.
            opacityAnimation.Completed += (_, _) =>
            {
                // A view that has become the current step again stays in the grid.
                var currentStep = ViewModel?.CurrentStep;
                if (currentStep != null && _viewCache.TryGetValue(currentStep, out var currentView)
                    && currentView == existingStepView)
                {
                    return;
                }
                // Only this particular outgoing view is removed. Other views that are still fading
                // keep their own completion handlers.
                MainContentGrid.Children.Remove(existingStepView);
            };
            existingStepView.BeginAnimation(OpacityProperty, opacityAnimation);
        }
        
        TranslateTransform? contentTransform;
        ContentControl? contentView;
        // A cached view is detached from its current panel so it can be re-added as the last
        // child. That makes it topmost, and it becomes the view treated as outgoing on the next
        // swap.
        if (this._viewCache.ContainsKey(ViewModel.CurrentStep))
        {
            contentView = this._viewCache[ViewModel.CurrentStep];
            contentTransform = (TranslateTransform)contentView.RenderTransform;
            if (contentView.Parent is Panel parent)
            {
                parent.Children.Remove(contentView);
            }
        }
        else
        {
            contentTransform = new TranslateTransform();
            contentView = new ContentControl
            {
                Content = ViewModel.CurrentStep,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = contentTransform
            };
            // A new step view is cached before being added, so a later return to this step finds
            // it.
            this._viewCache.Add(ViewModel.CurrentStep, contentView);
        }
        
        // After the detach above the parent is normally null, so this adds the view as the newest
        // child.
        if (contentView.Parent != MainContentGrid)
        {
            MainContentGrid.Children.Add(contentView);
        }

        // The incoming view starts one grid width away on the side opposite to where the old view
        // goes and slides to 0. For example, going back with width 800, X runs from -800 to 0
        // while opacity runs from 0 to 1.
        int translateDirection = 1;
        if (ViewModel.NavigatingBack)
        {
            translateDirection = -1;
        }
        contentTransform.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(MainContentGrid.ActualWidth * translateDirection, 0, _animationDuration));
        contentView.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, _animationDuration));
    }

    /// <inheritdoc />
    public RecordTypeConditionEditorViewModel? ViewModel
    {
        get => ((IView<RecordTypeConditionEditorViewModel>)this).ViewModel;
    }

    #region IView Implementation

    private RecordTypeConditionEditorViewModel? _boundViewModel;
    /// <summary>
    /// Prefers the explicitly bound view model and falls back to casting DataContext.
    /// </summary>
    RecordTypeConditionEditorViewModel? IView<RecordTypeConditionEditorViewModel>.ViewModel =>
        _boundViewModel ?? SafeCastDataContext();

    DorneBex.Mvvm.ViewModel.IViewModel? Mvvm.Core.IView.ViewModel =>
        ((IView<RecordTypeConditionEditorViewModel>)this).ViewModel;
    
    /// <summary>
    /// DataContext is a dependency property, so it is read on the UI thread. Off that thread,
    /// Dispatcher.Invoke blocks the caller until the read completes. Returns null when DataContext
    /// is not this view model type.
    /// </summary>
    private RecordTypeConditionEditorViewModel? SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess())
        {
            return DataContext as RecordTypeConditionEditorViewModel;
        }

        return Dispatcher.Invoke(() => DataContext as RecordTypeConditionEditorViewModel);
    }

    /// <summary>
    /// The non-generic bind casts the argument, so passing another view model type throws
    /// InvalidCastException.
    /// </summary>
    void Mvvm.Core.IView.BindViewModel(DorneBex.Mvvm.ViewModel.IViewModel viewModel)
    {
        BindViewModel((RecordTypeConditionEditorViewModel)viewModel);
    }

    /// <summary>
    /// Ignores notifications whose sender is not this view model type.
    /// </summary>
    private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not RecordTypeConditionEditorViewModel viewModel)
        {
            return;
        }

        OnViewModelPropertyChanged(e);
    }

    private void OnViewModelPropertyChanged(PropertyChangedEventArgs e)
    {
        // Only CurrentStep changes matter here. The swap is queued with BeginInvoke so that it
        // runs on the UI thread after the notification has returned.
        if (e.PropertyName.Equals(nameof(ViewModel.CurrentStep)))
        {
            Dispatcher.BeginInvoke(InvalidateCurrentStepView);
        }
    }

    /// <summary>
    /// Shows the initial step at once on binding, without waiting for a change. With an empty grid,
    /// nothing slides out.
    /// </summary>
    private void OnViewModelBound(RecordTypeConditionEditorViewModel viewModel)
    {
        InvalidateCurrentStepView();
    }

    #endregion
    
    #region IWinView

    /// <summary>
    /// Each IWinView member reads, writes or subscribes to the UserControl member of the same name,
    /// so the interface sees the live control state.
    /// </summary>
    double IWinView.ActualHeight => ActualHeight;
    double IWinView.ActualWidth => ActualWidth;
    double IWinView.Height
    {
        get => Height;
        set => Height = value;
    }

    HorizontalAlignment IWinView.HorizontalAlignment
    {
        get => HorizontalAlignment;
        set => HorizontalAlignment = value;
    }

    bool IWinView.IsFocused => IsFocused;
    bool IWinView.IsVisible => IsVisible;
    Thickness IWinView.Margin
    {
        get => Margin;
        set => Margin = value;
    }

    double IWinView.MaxHeight
    {
        get => MaxHeight;
        set => MaxHeight = value;
    }

    double IWinView.MaxWidth
    {
        get => MaxWidth;
        set => MaxWidth = value;
    }

    double IWinView.MinHeight
    {
        get => MinHeight;
        set => MinHeight = value;
    }

    double IWinView.MinWidth
    {
        get => MinWidth;
        set => MinWidth = value;
    }

    object? IWinView.Tag
    {
        get => Tag;
        set => Tag = value;
    }

    VerticalAlignment IWinView.VerticalAlignment
    {
        get => VerticalAlignment;
        set => VerticalAlignment = value;
    }

    Visibility IWinView.Visibility
    {
        get => Visibility;
        set => Visibility = value;
    }

    double IWinView.Width
    {
        get => Width;
        set => Width = value;
    }

    event DependencyPropertyChangedEventHandler? IWinView.DataContextChanged
    {
        add => DataContextChanged += value;
        remove => DataContextChanged -= value;
    }

    event DependencyPropertyChangedEventHandler? IWinView.IsVisibleChanged
    {
        add => IsVisibleChanged += value;
        remove => IsVisibleChanged -= value;
    }

    event System.Windows.Input.MouseButtonEventHandler? IWinView.MouseDown
    {
        add => MouseDown += value;
        remove => MouseDown -= value;
    }

    event System.Windows.Input.MouseButtonEventHandler? IWinView.MouseUp
    {
        add => MouseUp += value;
        remove => MouseUp -= value;
    }

    event RoutedEventHandler? IWinView.Loaded
    {
        add => Loaded += value;
        remove => Loaded -= value;
    }

    bool IWinView.IsLoaded => IsLoaded;

    #endregion
}
