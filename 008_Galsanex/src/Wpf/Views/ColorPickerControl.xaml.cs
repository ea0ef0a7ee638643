/*
 * Defines a WPF user control for choosing one item from a list of colour entries. It exposes three
 * dependency properties: a title string, a collection of selectable entries and the selected
 * entry. Each property wrapper only forwards to GetValue or SetValue, so values set by bindings,
 * styles or XAML reach the control through the same store. The properties are registered without
 * metadata, so each defaults to null and raises no change callback.
 */
namespace Galsanex.Wpf.Views {
    
    
    /// <summary>
    /// ColorPickerControl
    /// </summary>
    public partial class ColorPickerControl : System.Windows.Controls.UserControl {
        
        /// <summary>
        /// Title Dependency Property
        /// </summary>
        public static readonly System.Windows.DependencyProperty TitleProperty = System.Windows.DependencyProperty.Register("Title", typeof(string), typeof(ColorPickerControl));
        
        /// <summary>
        /// Gets or sets the Title property.
        /// </summary>
        public string Title {
            get {
                // The value may come from a binding or a style as well as this setter, and it is
                // null until one of them supplies it.
                return ((string)(this.GetValue(TitleProperty)));
            }
            set {
                this.SetValue(TitleProperty, value);
            }
        }
        
        /// <summary>
        /// SelectableColors Dependency Property
        /// </summary>
        public static readonly System.Windows.DependencyProperty SelectableColorsProperty = System.Windows.DependencyProperty.Register("SelectableColors", typeof(System.Collections.Generic.IEnumerable<Galsanex.ViewModel.IMenuItem>), typeof(ColorPickerControl));
        
        /// <summary>
        /// Gets or sets the SelectableColors property.
        /// </summary>
        public System.Collections.Generic.IEnumerable<Galsanex.ViewModel.IMenuItem> SelectableColors {
            get {
                // Returns null when nothing is bound, so anything enumerating the entries must
                // tolerate a missing collection.
                return ((System.Collections.Generic.IEnumerable<Galsanex.ViewModel.IMenuItem>)(this.GetValue(SelectableColorsProperty)));
            }
            set {
                this.SetValue(SelectableColorsProperty, value);
            }
        }
        
        /// <summary>
        /// SelectedColor Dependency Property
        /// </summary>
        public static readonly System.Windows.DependencyProperty SelectedColorProperty = System.Windows.DependencyProperty.Register("SelectedColor", typeof(Galsanex.ViewModel.IMenuItem), typeof(ColorPickerControl));
        
        /// <summary>
        /// Gets or sets the SelectedColor property.
        /// </summary>
        public Galsanex.ViewModel.IMenuItem SelectedColor {
            get {
                // With no metadata, bindings to this property are one-way by default, so a parent
                // binding needs Mode=TwoWay to receive the user's choice.
                return ((Galsanex.ViewModel.IMenuItem)(this.GetValue(SelectedColorProperty)));
            }
            set {
                this.SetValue(SelectedColorProperty, value);
            }
        }
        
        public ColorPickerControl() {
            // Loads the companion XAML, which must happen before any element it names is touched.
            InitializeComponent();
        }
    }
}
