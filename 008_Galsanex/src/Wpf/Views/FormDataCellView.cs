/*
 * Builds a list cell entirely in code: an optional header (icon plus text) stacked above a
 * TraitDataDisplayValueView, with both kept in step with a FormDataCellViewModel taken from the
 * DataContext. On a DataContext change the view detaches from the old view model, attaches to the
 * new one and refreshes. Any later property change on the view model repeats that refresh through
 * the dispatcher. Changes on the header object are applied field by field instead. The
 * IsHeaderVisible dependency property shows or collapses the header panel independently of the
 * view model.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Core.Native;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Renderers;
using Galsanex.Wpf.Views.Converters;
using Galsanex.Wpf.Views.Icons;
using AppIconView = Galsanex.Wpf.Views.Icons.AppIconView;

namespace Galsanex.Wpf.Views
{
public class FormDataCellView : UserControl
{
    #region Fields

    /// <summary>
    /// Defaults to true. Because the change callback only runs on a change, the header starts
    /// visible through its own default Visibility, and the callback is only needed to collapse or
    /// restore it.
    /// </summary>
    public static readonly DependencyProperty IsHeaderVisibleProperty
        = DependencyProperty.Register(nameof(IsHeaderVisible), typeof(bool), typeof(FormDataCellView),
                                      new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure, OnDependencyPropertyChanged));

    /// <summary>
    /// Assigned only in OnDataContextChanged, and only when the new DataContext is a
    /// FormDataCellViewModel.
    /// </summary>
    public FormDataCellViewModel ViewModel { get; private set; }

    public bool IsHeaderVisible
    {
        get => (bool) GetValue(IsHeaderVisibleProperty);
        set => SetValue(IsHeaderVisibleProperty, value);
    }

    private readonly DockPanel _header;

    private readonly AppIconView _headerIcon;

    private readonly TextBlock _headerText;
    #endregion

    public FormDataCellView()
    {
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoad;

        // The icon is top-aligned with fixed margins so it lines up with the first line of the
        // header text.
        _headerIcon = new AppIconView
                      {
                          Margin = new Thickness(0, 8, 2, 5),
                          VerticalAlignment = VerticalAlignment.Top,
                          IconSize = 21
                      };

        _headerText = new TextBlock
                      {
                          Margin = new Thickness(5),
                          HorizontalAlignment = HorizontalAlignment.Center,
                          FontSize = 16,
                          TextTrimming = TextTrimming.CharacterEllipsis
                      };

        // The icon sits to the left of the text. The Viewbox caps the text at 42 pixels high and,
        // with DownOnly, can only shrink it, so long header text scales down rather than growing
        // the cell.
        _header = new DockPanel
                  {
                      HorizontalAlignment = HorizontalAlignment.Left,

                      Children =
                      {
                          _headerIcon,
                          new Viewbox
                          {
                              MaxHeight = 42,
                              StretchDirection = StretchDirection.DownOnly,
                              Child = _headerText
                          }
                      }
                  };

        // The width of 200 is set through a style setter rather than directly, because a local
        // Width would override the style's triggers. Either trigger resets the width to NaN
        // (auto), letting the cell size to its content, while MinWidth keeps it at least 82 wide.
        var border = new Border
                     {
                         MinWidth = 82,
                         Style = new Style(typeof(Border))
                                     {
                                         Setters =
                                         {
                                             new Setter(WidthProperty, 200.0)
                                         },

                                         Triggers =
                                         {
                                             new DataTrigger
                                             {
                                                 // Both trigger bindings have no source, so they
                                                 // resolve against the inherited DataContext of the
                                                 // border.
                                                 Binding = new Binding("IsLastVisible"),
                                                 Value = true,
                                                 Setters =
                                                 {
                                                     new ClrSetter(WidthProperty, double.NaN)
                                                 }
                                             },

                                             new DataTrigger
                                             {
                                                 Binding = new Binding("ViewModel")
                                                           {
                                                               Converter = new IsTypeConverter
                                                                           {
                                                                               Type = typeof(AttachmentListRenderer)
                                                                           }
                                                           },
                                                 Value = true,
                                                 Setters =
                                                 {
                                                     new ClrSetter(WidthProperty, double.NaN)
                                                 }
                                             }
                                         }
                                     },

                         Child = new StackPanel
                                 {
                                     Margin = new Thickness(4, 0, 4, 0),

                                     Children =
                                     {
                                         _header,
                                         new TraitDataDisplayValueView
                                         {
                                             ViewContext = TraitDataViewContext.ListView
                                         }
                                     }
                                 }
                     };

        // The whole layout becomes the control's single content, so everything above exists before
        // any DataContext arrives.
        Content = border;
    }

    /// <summary>
    /// Shared change callback for this class's dependency properties; it checks which property
    /// changed before acting.
    /// </summary>
    private static void OnDependencyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var formDataCellView = (FormDataCellView) d;

        if (e.Property == IsHeaderVisibleProperty)
        {
            formDataCellView.OnHeaderVisibilityChanged();
        }
    }

    private void OnHeaderVisibilityChanged()
    {
        _header.Visibility = IsHeaderVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Refreshes again once loaded, reapplying whichever view model is current at that point.
    /// </summary>
    private void OnLoad(object sender, RoutedEventArgs e)
    {
        InvalidateViewModel();
    }

    /// <summary>
    /// Detaches the old view model and its header first, so a replaced view model can no longer
    /// trigger refreshes of this cell. The header subscription is re-added later, inside
    /// InvalidateViewModel, not here.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (ViewModel != null)
        {
            if (ViewModel.Header != null)
            {
                ViewModel.Header.PropertyChanged -= OnHeaderViewModelPropertyChanged;
            }

            ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        if (DataContext is FormDataCellViewModel viewModel)
        {
            ViewModel = viewModel;
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        InvalidateViewModel();
    }

    /// <summary>
    /// async void so it can be called from event handlers. The body is queued on the control's
    /// Dispatcher, so control updates run on the UI thread whatever thread raised the change.
    /// Returns without doing anything until a view model has been assigned.
    /// </summary>
    private async void InvalidateViewModel()
    {
        if (ViewModel == null)
        {
            return;
        }

        await Dispatcher.InvokeAsync(() =>
            {
                // Hides the whole cell when the view model's ShowData is false.
                Visibility = ViewModel.ShowData ? Visibility.Visible : Visibility.Collapsed;

                if (ViewModel.Header != null)
                {
                    // Removes any earlier subscription first, so the handler is attached to one
                    // header at most once.
                    ViewModel.Header.PropertyChanged -= OnHeaderViewModelPropertyChanged;
                    ViewModel.Header.PropertyChanged += OnHeaderViewModelPropertyChanged;

                    _headerIcon.Icon = ViewModel.Header.Icon;
                    // A conversion that yields no color falls back to a black brush.
                    _headerIcon.IconColor = new SolidColorBrush((Color?) ColorConverter.ConvertFromString(ViewModel.Header.Color) ?? Colors.Black);
                    _headerIcon.Visibility = ViewModel.Header.HasIcon ? Visibility.Visible : Visibility.Collapsed;
                    _headerText.Text = ViewModel.Header.Text;
                }
            });
    }

    /// <summary>
    /// Updates only the control tied to the changed header property and does not queue through the
    /// dispatcher. Property names other than the four listed are ignored.
    /// </summary>
    private void OnHeaderViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "Icon")
        {
            _headerIcon.Icon = ViewModel.Header.Icon;
            return;
        }

        if (e.PropertyName == "Color")
        {
            // Only the Color branch guards against nulls. With a null color string the previous
            // brush is kept.
            if (ViewModel?.Header?.Color != null)
            {
                _headerIcon.IconColor = new SolidColorBrush((Color?) ColorConverter.ConvertFromString(ViewModel.Header.Color) ?? Colors.Black);
            }

            return;
        }

        if (e.PropertyName == "HasIcon")
        {
            _headerIcon.Visibility = ViewModel.Header.HasIcon ? Visibility.Visible : Visibility.Collapsed;
            return;
        }

        if (e.PropertyName == "Text")
        {
            _headerText.Text = ViewModel.Header.Text;
        }
    }

    /// <summary>
    /// Every property change, whatever its name, causes a full refresh.
    /// </summary>
    private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        InvalidateViewModel();
    }
}
}
