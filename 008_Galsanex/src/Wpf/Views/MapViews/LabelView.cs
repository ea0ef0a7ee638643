/*
 * Draws a map label that can be dragged: a Border that wraps an outlined text block, styled by
 * data triggers on the bound view model. Its offset lives in a render transform that rotates and
 * then translates. A press on a label whose view model has IsLabelSelected captures the mouse or
 * touch and records the start point and the current translation. Each move adds the pointer's
 * travel to that starting translation, and release writes the result to the view model's
 * LabelOffset. LabelOffset changes and new data contexts are applied back to the transforms.
 * Selecting a label enables its disabled ancestors so capture keeps working, and deselecting
 * disables the recorded ancestor again.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Galsanex.Storage.Model.MetaData;
using Microsoft.Extensions.Logging;
using Galsanex.ViewModel.Map;

namespace Galsanex.Wpf.Views.MapViews;

public class LabelView : Border
{
    /// <summary>
    /// Used as the text fill or the stroke, depending on whether the base map is dark.
    /// </summary>
    public static Brush DarkBrush = new SolidColorBrush(Color.FromRgb(68, 68, 68));
    /// <summary>
    /// Semi-transparent background shown while the label is selected for editing.
    /// </summary>
    public static Brush EditBrush = new SolidColorBrush(Color.FromArgb(75, 173, 255, 47));

    /// <summary>
    /// Pointer position, relative to the parent map, where the current drag began; a non-null value
    /// means a drag is in progress.
    /// </summary>
    private Point? _downPoint;
    /// <summary>
    /// Ancestor that this view enabled itself, so it can be disabled again on deselection;
    /// InvalidateParentMap also starts its search here.
    /// </summary>
    private FrameworkElement? _forcedEnabledParent;

    /// <summary>
    /// Cached MapView ancestor, used as the coordinate reference for every pointer position; it is
    /// found lazily on the first press.
    /// </summary>
    private MapView? _parentMap;

    /// <summary>
    /// Translation at drag start; pointer travel is added to it, so a second drag continues from
    /// where the first one left the label.
    /// </summary>
    private Point _startOffset;

    public LabelView()
    {
        DataContextChanged += OnDataContextChanged;
        // Transparent by default. While IsLabelSelected is true, the label gets a highlighted
        // border and background, a move cursor and ZIndex 99, which keeps it above its neighbours
        // during editing.
        Style = new Style(typeof(LabelView))
            {
                Setters =
                {
                    new Setter(BorderThicknessProperty, new Thickness(1)),
                    new Setter(BorderBrushProperty, Brushes.Transparent),
                    new Setter(CornerRadiusProperty, new CornerRadius(3)),
                    new Setter(BackgroundProperty, Brushes.Transparent),
                    new Setter(PaddingProperty, new Thickness(3)),
                    new Setter(VerticalAlignmentProperty, VerticalAlignment.Top)
                },
                Triggers =
                {
                    new DataTrigger
                        {
                            Binding = new Binding("IsLabelSelected"),
                            Value = true,
                            Setters =
                            {
                                new Setter(BorderBrushProperty, Brushes.GreenYellow),
                                new Setter(BackgroundProperty, EditBrush),
                                new Setter(CursorProperty, Cursors.SizeAll),
                                new Setter(Panel.ZIndexProperty, 99)
                            }
                        }
                }
            };

        // Not hit-testable, so presses reach this Border, which runs the drag handling.
        Label = new OutlinedTextBlock
            {
                StrokeThickness = 1.5,
                FontSize = 13,
                MaxWidth = 200,
                MinWidth = 30,
                MaxHeight = 90,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Top,
                FontWeight = FontWeights.SemiBold,
                IsHitTestVisible = false
            };

        // The rotation is added before the translation, so the label turns about its own origin
        // and the turned label is then shifted by the offset.
        var transformGroup = new TransformGroup();
        RotateTransform = new RotateTransform();
        transformGroup.Children.Add(RotateTransform);

        TranslateTransform = new TranslateTransform();
        transformGroup.Children.Add(TranslateTransform);
        RenderTransform = transformGroup;

        Label.SetBinding(OutlinedTextBlock.TextProperty, "Label");
        Label.SetBinding(VisibilityProperty,
            new Binding("ShowLabel") { Converter = new BooleanToVisibilityConverter() });
        // The default white fill with a dark outline suits dark maps. The first trigger swaps the
        // fill and outline colours when the map is not dark. The later IsSelected trigger wins
        // where the two conflict, so a selected label is always red.
        Label.Style = new Style(typeof(OutlinedTextBlock))
            {
                Setters =
                {
                    new Setter(MarginProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(OutlinedTextBlock.FillProperty, Brushes.White),
                    new Setter(OutlinedTextBlock.StrokeProperty, DarkBrush),
                    new Setter(OutlinedTextBlock.StrokeThicknessProperty, 1.5)
                },
                Triggers =
                {
                    new DataTrigger
                        {
                            // Reads the background flag from the DataContext of the nearest
                            // MapView ancestor, not from the label's own view model.
                            Binding = new Binding("DataContext.BaseMapLayerSource.IsDarkBackground")
                            {
                                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor,
                                    typeof(MapView), 1)
                            },
                            Value = false,
                            Setters =
                            {
                                new Setter(OutlinedTextBlock.FillProperty, DarkBrush),
                                new Setter(OutlinedTextBlock.StrokeProperty, Brushes.White),
                                new Setter(OutlinedTextBlock.StrokeThicknessProperty, 1.0)
                            }
                        },
                    new DataTrigger
                        {
                            Binding = new Binding("IsSelected"),
                            Value = true,
                            Setters =
                            {
                                new Setter(OutlinedTextBlock.FillProperty, Brushes.Red),
                                new Setter(OutlinedTextBlock.StrokeProperty, Brushes.White)
                            }
                        }
                }
            };
    }

    public OutlinedTextBlock Label { get; }
    public RotateTransform RotateTransform { get; }
    public TranslateTransform TranslateTransform { get; }

    /// <summary>
    /// Null when the data context is not a ScreenGeometryViewModel.
    /// </summary>
    public ScreenGeometryViewModel? ViewModel =>
        DataContext as ScreenGeometryViewModel;

    // for label views there's a scenario where the parent will always be enabled,
    // but the initial parent is disabled. Therefore we need to make the first Parent/TemplatedParent
    // enabled in order to get touch up and touch move working correctly.
    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        // If no map is found, no drag starts, but base handling still runs.
        if (_parentMap == null)
        {
            InvalidateParentMap();
        }

        if (_parentMap != null)
        {
            OnDownEvent(e.GetPosition(_parentMap), e);
        }

        base.OnMouseDown(e);
    }

    protected override void OnTouchDown(TouchEventArgs e)
    {
        if (_parentMap == null)
        {
            InvalidateParentMap();
        }

        if (_parentMap != null)
        {
            OnDownEvent(e.GetTouchPoint(_parentMap).Position, e);
        }

        base.OnTouchDown(e);
    }

    private void OnDownEvent(Point position, RoutedEventArgs e)
    {
        // Only labels selected for editing start a drag; otherwise the event stays unhandled and
        // goes on to other handlers.
        if (DataContext is not ScreenGeometryViewModel { IsLabelSelected: true } vm)
        {
            return;
        }

        // Only logged: the earlier start point is kept, because _downPoint is set only while it is
        // empty.
        if (_downPoint.HasValue)
        {
            App.Logger.LogWarning("Previous down event was not completed");
        }

        // If capture fails, the event stays unhandled and no drag state is recorded.
        if (e is MouseButtonEventArgs)
        {
            if (!CaptureMouse())
            {
                App.Logger.LogDebug($"{vm.Label} did not capture mouse down");
                return;
            }
        }
        else if (e is TouchEventArgs te)
        {
            if (!CaptureTouch(te.TouchDevice))
            {
                App.Logger.LogDebug($"{vm.Label} did not capture touch down");
                return;
            }
        }

        e.Handled = true;
        if (!_downPoint.HasValue)
        {
            _downPoint = position;
            _startOffset = new Point(TranslateTransform.X, TranslateTransform.Y);
        }
    }

    /// <summary>
    /// Ends a drag by releasing the kind of capture that started it, clearing the drag state and
    /// storing the final transform in the view model.
    /// </summary>
    private void CompleteLabelMove(RoutedEventArgs e, ScreenGeometryViewModel vm)
    {
        e.Handled = true;
        App.Logger.LogDebug(
            $"Completing {(e is TouchEventArgs ? "touch" : "mouse")} label move on {vm.Label}");
        if (e is TouchEventArgs te)
        {
            ReleaseTouchCapture(te.TouchDevice);
        }
        else
        {
            ReleaseMouseCapture();
        }

        _downPoint = null;
        _startOffset = new Point();

        // If the view model reports this change, the handler applies the same values again;
        // _startOffset was reset to zero first, so the translation does not move.
        vm.LabelOffset = GetLabelOffsets();
    }

    private LabelOffsetData GetLabelOffsets()
    {
        var offset = new LabelOffsetData
            {
                OffsetX = TranslateTransform.X,
                OffsetY = TranslateTransform.Y,
                Rotation = RotateTransform.Angle
            };
        return offset;
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);

        // Completes only while this element holds capture, so a stray mouse-up never ends a drag.
        if (IsMouseCaptured && DataContext is ScreenGeometryViewModel vm)
        {
            CompleteLabelMove(e, vm);
        }
    }

    protected override void OnTouchUp(TouchEventArgs e)
    {
        base.OnTouchUp(e);

        if (AreAnyTouchesCaptured && DataContext is ScreenGeometryViewModel vm)
        {
            CompleteLabelMove(e, vm);
        }
    }

    /// <summary>
    /// Finds the nearest MapView ancestor and caches it, starting from the forced-enabled ancestor
    /// when there is one.
    /// </summary>
    private MapView? InvalidateParentMap()
    {
        if (_parentMap == null)
        {
            FrameworkElement? parent = _forcedEnabledParent ?? Parent as FrameworkElement;
            var targetParent = parent as MapView;
            // Climbs logical parents until a MapView is found, including while a templated
            // parent remains.
            while (targetParent == null && (parent?.Parent != null || parent?.TemplatedParent != null))
            {
                parent = parent.Parent as FrameworkElement;
                targetParent = parent as MapView;
            }

            // A map is cached only when found, so a later press retries the search.
            if (targetParent != null)
            {
                _parentMap = targetParent;
            }
        }

        return _parentMap;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // The left button must still be held; positions are measured against the same map as the
        // press.
        if (_downPoint.HasValue && IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed)
        {
            var position = e.GetPosition(_parentMap);
            MoveLabelToPosition(position);
        }

        base.OnMouseMove(e);
    }

    protected override void OnTouchMove(TouchEventArgs e)
    {
        if (_downPoint.HasValue && AreAnyTouchesCaptured)
        {
            var position = e.GetTouchPoint(_parentMap).Position;
            MoveLabelToPosition(position);
        }

        base.OnTouchMove(e);
    }

    private void MoveLabelToPosition(Point position)
    {
        // A move with no recorded start only records the point and leaves the label where it is.
        if (!_downPoint.HasValue)
        {
            _downPoint = position;
            return;
        }

        // Example: a press at (100,50) with start translation (10,0), then a move to (130,45),
        // gives a delta of (30,-5) and a translation of (40,-5).
        var movedVector = position - _downPoint.Value;
        MoveLabel(movedVector);
    }

    private void MoveLabel(Vector movedVector)
    {
        ApplyLabelOffsets(movedVector.X, movedVector.Y);
    }

    private void ApplyLabelOffsets(double x, double y, double? rotation = null)
    {
        TranslateTransform.X = _startOffset.X + x;
        TranslateTransform.Y = _startOffset.Y + y;
        // Rotation changes only when given, so drags never alter the angle.
        if (rotation.HasValue)
        {
            RotateTransform.Angle = rotation.Value;
        }
    }

    /// <summary>
    /// A null offset resets X and Y to _startOffset and keeps the angle. Outside a drag
    /// _startOffset is zero, so the stored offsets are used as they are.
    /// </summary>
    private void ApplyLabelOffsets(LabelOffsetData? offset) =>
        ApplyLabelOffsets(offset?.OffsetX ?? 0, offset?.OffsetY ?? 0, offset?.Rotation);

    /// <summary>
    /// Moves the subscription to the new view model so that only its changes reach this view. A
    /// null LabelOffset leaves the current transform in place.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is INotifyPropertyChanged oldViewModel)
        {
            oldViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        if (e.NewValue is INotifyPropertyChanged newViewModel)
        {
            newViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        if (DataContext is ScreenGeometryViewModel { LabelOffset: not null } screenGeometryViewModel)
        {
            ApplyLabelOffsets(screenGeometryViewModel.LabelOffset);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ScreenGeometryViewModel.IsLabelSelected))
        {
            // Enabling ancestors touches UI elements, so this is sent through InvokeOnUI.
            Application.Current.InvokeOnUI(OnIsLabelSelectedChanged);
        }

        if (e.PropertyName == nameof(ScreenGeometryViewModel.LabelOffset) && ViewModel != null)
        {
            ApplyLabelOffsets(ViewModel.LabelOffset);
        }
    }

    /// <summary>
    /// The loop climbs through consecutive disabled logical parents or templated parents and stops
    /// at the outermost one it can reach, then enables it.
    /// </summary>
    private void OnIsLabelSelectedChanged()
    {
        if (ViewModel == null)
        {
            return;
        }

        if (ViewModel.IsLabelSelected)
        {
            var disabledParent = Parent as FrameworkElement;
            while (disabledParent != null && !disabledParent.IsEnabled)
            {
                if (disabledParent.Parent is FrameworkElement parentEl && !parentEl.IsEnabled)
                {
                    disabledParent = parentEl;
                    continue;
                }

                if (disabledParent.TemplatedParent is not FrameworkElement tParentEl || tParentEl.IsEnabled)
                {
                    break;
                }

                disabledParent = tParentEl;
            }

            if (disabledParent is { IsEnabled: false })
            {
                var parent = disabledParent;
                disabledParent.IsEnabled = true;
                // IsEnabled can stay false when a higher ancestor is still disabled, so the
                // element is recorded only if enabling took effect.
                if (parent.IsEnabled)
                {
                    _forcedEnabledParent = disabledParent;
                }
            }
        }
        else if (_forcedEnabledParent != null)
        {
            // The reference is kept after disabling, so InvalidateParentMap may still start its
            // search from this ancestor.
            _forcedEnabledParent.IsEnabled = false;
        }
    }

    public override void BeginInit()
    {
        base.BeginInit();
        // The text block becomes the Border's content only when BeginInit runs, as it does during
        // XAML loading.
        Child = Label;
    }
}
