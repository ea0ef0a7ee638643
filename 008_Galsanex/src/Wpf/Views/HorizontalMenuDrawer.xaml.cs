/*
 * Defines a drawer control whose code-behind only registers two bindable dependency properties,
 * ItemsSource and IsShown, and loads its XAML. All of its content and behaviour rests on how the
 * markup binds to these two properties.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views
{
    public partial class HorizontalMenuDrawer : UserControl
    {
        /// <summary>
        /// Accepts any IEnumerable and defaults to null, so the drawer has no items until a source
        /// is set.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(HorizontalMenuDrawer), new PropertyMetadata(null));

        /// <summary>
        /// Defaults to false.
        /// </summary>
        public static readonly DependencyProperty IsShownProperty = DependencyProperty.Register(
        nameof(IsShown),
        typeof(bool),
        typeof(HorizontalMenuDrawer),
        new PropertyMetadata(false));

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public bool IsShown
        {
            get => (bool)GetValue(IsShownProperty);
            set => SetValue(IsShownProperty, value);
        }

        public HorizontalMenuDrawer()
        {
            InitializeComponent();
        }
    }
}
