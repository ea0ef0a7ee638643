/*
 * Displays one record field as a cell: an optional header of icon and text above a
 * TraitDataDisplayValueView, all built in code rather than XAML. The view follows its DataContext
 * as a RecordDataCellViewModel. A load, a DataContext switch or any property change of that view
 * model runs InvalidateViewModel, which applies the view model through SetViewModel on the UI
 * thread. SetViewModel also subscribes to the header's PropertyChanged, and from then on each
 * changed header property is copied to the icon or text on its own. IsHeaderVisible only shows or
 * collapses the header panel.
 */
using Galsanex.Wpf.Views.Converters;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using DorneBex.Wpf;
using DorneBex.Wpf.Views; using Galsanex.Wpf.Views.Icons;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Renderers;
using DevExpress.Xpf.Core.Native;
using MenuItem = Galsanex.ViewModel.MenuItem;

namespace Galsanex.Wpf.Views;

public class RecordDataCellView : UserControl
{
    private readonly DockPanel _header;
    private readonly AppIconView _headerIcon;
    private readonly TextBlock _headerText;
    
    public RecordDataCellViewModel ViewModel { get; private set; }

    /// <summary>
    /// Defaults to true, and the callback runs only on an actual change, so the header starts
    /// visible without OnHeaderVisibilityChanged ever being called.
    /// </summary>
    public static readonly DependencyProperty IsHeaderVisibleProperty =
        DependencyProperty.Register(nameof(IsHeaderVisible), typeof(bool), typeof(RecordDataCellView), 
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure, OnDependencyPropertyChanged));

    public bool IsHeaderVisible
    {
        get => (bool)GetValue(IsHeaderVisibleProperty);
        set => SetValue(IsHeaderVisibleProperty, value);
    }

    private static void OnDependencyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var me = (RecordDataCellView)d;
        if (e.Property == IsHeaderVisibleProperty)
        {
            me.OnHeaderVisibilityChanged();
        }
    }
    
    private void OnHeaderVisibilityChanged() => 
        _header.Visibility = IsHeaderVisible 
            ? Visibility.Visible 
            : Visibility.Collapsed;

    public RecordDataCellView()
    {
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoad;

        _headerIcon = new AppIconView() { IconSize = 21, Margin = new Thickness(0, 8, 2, 5), VerticalAlignment = VerticalAlignment.Center };

        _headerText = new TextBlock()
        {
            Margin = new Thickness(5),
            HorizontalAlignment = HorizontalAlignment.Left,
            FontSize = 15,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = FontWeights.Medium,
            Foreground = Application.Current.FindResource("DarkBorderBrush") as Brush ?? Brushes.DimGray
        };

        _header = new DockPanel()
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                _headerIcon,
                _headerText
            }
        };

        // The cell is 200 wide and never narrower than 82, unless a trigger sets Width to NaN
        // (Auto) so the cell takes its natural width. Both trigger bindings resolve against the
        // inherited DataContext, the RecordDataCellViewModel.
        Content = new Border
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
                    new DataTrigger()
                    {
                        Binding = new Binding(nameof(RecordDataCellViewModel.IsLastVisible)),
                        Value = true,
                        Setters =
                        {
                            new Setter { Property = WidthProperty, Value = double.NaN }
                        }
                    },
                    new DataTrigger()
                    {
                        Binding = new Binding(nameof(RecordDataCellViewModel.ViewModel)) { Converter = new IsTypeConverter { Type = typeof(AttachmentListRenderer) } },
                        Value = true,
                        Setters = 
                        {
                            new Setter { Property = WidthProperty, Value = double.NaN },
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
    }

    private void OnLoad(object sender, RoutedEventArgs e) => 
        InvalidateViewModel();

    /// <summary>
    /// Detaches from the previous view model and its header before attaching to the new one, so an
    /// old view model stops driving this view. The header subscription itself is made later, in
    /// SetViewModel.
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

        if (DataContext is RecordDataCellViewModel vm)
        {
            ViewModel = vm;
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        InvalidateViewModel();
    }

    /// <summary>
    /// Declared async void so event handlers can call it without awaiting. SetViewModel touches UI
    /// elements owned by the dispatcher thread, so an off-thread call queues it with InvokeAsync
    /// instead of running it directly.
    /// </summary>
    private async void InvalidateViewModel()
    {
        if(ViewModel == null)
        {
            return;
        }
        
        if(Dispatcher.CheckAccess())
        {
            SetViewModel();
        }
        else
        {
            await Dispatcher.InvokeAsync(SetViewModel);
        }
    }
    
    private void OnHeaderViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        switch(e.PropertyName)
        {
            // Each case updates only the element tied to the changed header property, instead of
            // reapplying the whole view model.
            case nameof(MenuItem.Icon):
                _headerIcon.Icon = ViewModel.Header.Icon;
                break;

            case nameof(MenuItem.Color):
                // The colour string is parsed by ColorConverter; a null result from the converter
                // falls back to black.
                if(ViewModel?.Header?.Color != null)
                {
                    _headerIcon.IconColor = new SolidColorBrush((Color)(ColorConverter.ConvertFromString(ViewModel.Header.Color) ?? Colors.Black));
                }
                break;

            case nameof(MenuItem.HasIcon):
                _headerIcon.Visibility = ViewModel.Header.HasIcon ? Visibility.Visible : Visibility.Collapsed;
                break;

            case nameof(MenuItem.Text):
                _headerText.Text = ViewModel.Header.Text;
                break;
        }
    }
    
    private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e) => 
        InvalidateViewModel();
    
    private void SetViewModel()
    {
        // A cell whose data is not shown is collapsed, so it takes no layout space.
        Visibility = ViewModel.ShowData ? Visibility.Visible : Visibility.Collapsed;

        if(ViewModel.Header!= null)
        {
            // Removing the handler before adding it keeps exactly one subscription, because
            // SetViewModel runs again on every view model property change.
            ViewModel.Header.PropertyChanged -= OnHeaderViewModelPropertyChanged;
            ViewModel.Header.PropertyChanged += OnHeaderViewModelPropertyChanged;

            _headerIcon.Icon = ViewModel.Header.Icon;
            // Same parsing as the Color case: the header's colour string becomes a brush, with
            // black when the converter returns null.
            _headerIcon.IconColor = new SolidColorBrush((Color)(ColorConverter.ConvertFromString(ViewModel.Header.Color) ?? Colors.Black));
            _headerIcon.Visibility = ViewModel.Header.HasIcon ? Visibility.Visible : Visibility.Collapsed;

            _headerText.Text = ViewModel.Header.Text;

            // Headers shown in a relation context get a one-pixel dark grey underline.
            if (ViewModel is { IsRelationContext: true })
            {
                var underlinedText = new TextDecoration
                {
                    Pen = new Pen(Brushes.DarkGray, 1),
                    PenThicknessUnit = TextDecorationUnit.Pixel
                };
                _headerText.TextDecorations = new TextDecorationCollection { underlinedText };
            }
        }
    }
}
