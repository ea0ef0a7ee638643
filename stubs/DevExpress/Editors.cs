// Stand-in for DevExpress WPF editors and core helpers (DevExpress.Xpf.Editors*, DevExpress.Xpf.Core.Native,
// DevExpress.Xpf.Utils.Themes): list box editor, localizer, keyboard and tree helpers, theme keys.
using System.Collections;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DevExpress.Data.Controls.ExpressionEditor;
using DevExpress.Data.ExpressionEditor;
using DevExpress.Data.Filtering;

namespace DevExpress.Xpf.Editors.Internal
{
    public interface ISelectorEdit
    {
        IEnumerable GetPopupContentItemsSource();
    }
}

namespace DevExpress.Xpf.Editors
{
    using DevExpress.Xpf.Editors.Internal;

    public enum EditorStringId { EE_EditorNotValid }

    public static class EditorLocalizer
    {
        static readonly Dictionary<EditorStringId, string> strings = new Dictionary<EditorStringId, string> {
            { EditorStringId.EE_EditorNotValid, "The expression is not valid." },
        };
        public static string GetString(EditorStringId id) => strings.TryGetValue(id, out var text) ? text : id.ToString();
    }

    public class ListBoxEditItem : ListBoxItem
    {
    }

    /// <summary>A list box whose EditValue is its selected item; FilterCriteria is kept for the view.</summary>
    public class ListBoxEdit : ListBox, ISelectorEdit
    {
        public static readonly DependencyProperty EditValueProperty = DependencyProperty.Register(nameof(EditValue), typeof(object), typeof(ListBoxEdit),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ListBoxEdit)d).SelectedItem = e.NewValue));
        /// <summary>
        /// FilterCriteria is only stored in this stub and nothing filters the items with it,
        /// whereas the DevExpress ListBoxEdit shows only the items that match its FilterCriteria.
        /// </summary>
        public static readonly DependencyProperty FilterCriteriaProperty = DependencyProperty.Register(nameof(FilterCriteria), typeof(CriteriaOperator), typeof(ListBoxEdit), new PropertyMetadata(null));

        public object EditValue
        {
            get { return GetValue(EditValueProperty); }
            set { SetValue(EditValueProperty, value); }
        }

        public CriteriaOperator FilterCriteria
        {
            get { return (CriteriaOperator)GetValue(FilterCriteriaProperty); }
            set { SetValue(FilterCriteriaProperty, value); }
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            SetCurrentValue(EditValueProperty, SelectedItem);
        }

        protected override DependencyObject GetContainerForItemOverride() => new ListBoxEditItem();

        IEnumerable ISelectorEdit.GetPopupContentItemsSource() => Items;
    }
}

namespace DevExpress.Xpf.Editors.Helpers
{
    public static class ModifierKeysHelper
    {
        public static ModifierKeys GetKeyboardModifiers() => Keyboard.Modifiers;
    }
}

namespace DevExpress.Xpf.Editors.ExpressionEditor
{
    using DevExpress.Xpf.Editors.ExpressionEditor.Native;

    public interface IAutoCompleteExpressionEditor : IExpressionEditor
    {
        AutoCompleteExpressionEditorContextWrapper Context { get; }
    }
}

namespace DevExpress.Xpf.Editors.ExpressionEditor.Native
{
    public class AutoCompleteExpressionEditorContextWrapper
    {
        public AutoCompleteExpressionEditorContextWrapper(ExpressionEditorContext context) { Context = context; }
        public ExpressionEditorContext Context { get; }
    }
}

namespace DevExpress.Xpf.Core.Native
{
    public static class LayoutHelper
    {
        /// <summary>The element itself or its nearest visual (else logical) ancestor of type T.</summary>
        public static T FindParentObject<T>(this object element) where T : class
        {
            var current = element as DependencyObject;
            while (current != null)
            {
                if (current is T found)
                    return found;
                current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }
            return null;
        }
    }

    public static class DoubleExtensions
    {
        public static bool IsNaN(this double value) => double.IsNaN(value);
    }
}

namespace DevExpress.Xpf.Utils.Themes
{
    /// <summary>A resource key made of a theme key value and a theme name.</summary>
    public abstract class ThemeKeyExtensionBase<T> : ResourceKey
    {
        public T ResourceKey { get; set; }
        public string ThemeName { get; set; }
        public override Assembly Assembly => typeof(T).Assembly;
        public override object ProvideValue(IServiceProvider serviceProvider) => this;
        public override bool Equals(object obj)
        {
            return obj is ThemeKeyExtensionBase<T> other && other.GetType() == GetType()
                && EqualityComparer<T>.Default.Equals(ResourceKey, other.ResourceKey) && ThemeName == other.ThemeName;
        }
        public override int GetHashCode() => HashCode.Combine(GetType(), ResourceKey, ThemeName);
        public override string ToString() => typeof(T).Name + "." + ResourceKey + (ThemeName == null ? "" : " (" + ThemeName + ")");
    }
}

namespace DevExpress.Xpf.Editors
{
    using System.Collections.ObjectModel;

    public class EditValueChangedEventArgs : RoutedEventArgs
    {
        public EditValueChangedEventArgs(object oldValue, object newValue) : base(BaseEdit.EditValueChangedEvent)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }
        public object OldValue { get; }
        public object NewValue { get; }
    }

    public delegate void EditValueChangedEventHandler(object sender, EditValueChangedEventArgs e);

    /// <summary>An editor with an EditValue; each change raises EditValueChanged. The stand-in has no templates.</summary>
    public class BaseEdit : Control
    {
        public static readonly DependencyProperty EditValueProperty = DependencyProperty.Register(nameof(EditValue), typeof(object), typeof(BaseEdit),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((BaseEdit)d).OnEditValueChanged(e.OldValue, e.NewValue)));
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(BaseEdit), new PropertyMetadata(false));
        public static readonly RoutedEvent EditValueChangedEvent = EventManager.RegisterRoutedEvent(nameof(EditValueChanged), RoutingStrategy.Direct, typeof(EditValueChangedEventHandler), typeof(BaseEdit));

        public object EditValue
        {
            get { return GetValue(EditValueProperty); }
            set { SetValue(EditValueProperty, value); }
        }
        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }
        public event EditValueChangedEventHandler EditValueChanged
        {
            add { AddHandler(EditValueChangedEvent, value); }
            remove { RemoveHandler(EditValueChangedEvent, value); }
        }
        protected virtual void OnEditValueChanged(object oldValue, object newValue)
        {
            RaiseEvent(new EditValueChangedEventArgs(oldValue, newValue));
        }
    }

    /// <summary>Text editors: Text is the EditValue as a string.</summary>
    public class TextEditBase : BaseEdit
    {
        public string Text
        {
            get { return Convert.ToString(EditValue); }
            set { EditValue = value; }
        }
    }

    public class TextEdit : TextEditBase
    {
    }

    public class PasswordBoxEdit : TextEditBase
    {
        public string Password
        {
            get { return Text; }
            set { Text = value; }
        }
    }

    public class ComboBoxEdit : BaseEdit
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(ComboBoxEdit), new PropertyMetadata(null));
        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }
    }

    /// <summary>EditValue is the track position, kept between Minimum and Maximum.</summary>
    public class TrackBarEdit : BaseEdit
    {
        /// <summary>
        /// Minimum and Maximum are plain properties here, not dependency properties as in
        /// DevExpress, so bindings and styles cannot set them. Changing either one does not
        /// re-clamp a Value that is already stored; only the Value setter clamps.
        /// </summary>
        public double Minimum { get; set; }
        public double Maximum { get; set; } = 10;
        public double Value
        {
            get { return Convert.ToDouble(EditValue ?? Minimum); }
            set { EditValue = Math.Max(Minimum, Math.Min(Maximum, value)); }
        }
    }

    public abstract class ColorPalette
    {
        protected ColorPalette(string name, IEnumerable<Color> colors)
        {
            Name = name;
            Colors = colors.ToList();
        }
        public string Name { get; }
        public IList<Color> Colors { get; }
    }

    public class CustomPalette : ColorPalette
    {
        public CustomPalette(string name, IEnumerable<Color> colors) : base(name, colors) { }
    }

    public class ColorEdit : BaseEdit
    {
        // The editor comes with its built-in palettes: theme, standard and the default one at index 2.
        public ObservableCollection<ColorPalette> Palettes { get; } = new ObservableCollection<ColorPalette>
        {
            new CustomPalette("Theme Colors", new[] { Colors.White, Colors.Black, Color.FromRgb(0xE7, 0xE6, 0xE6), Color.FromRgb(0x44, 0x54, 0x6A), Color.FromRgb(0x44, 0x72, 0xC4), Color.FromRgb(0xED, 0x7D, 0x31), Color.FromRgb(0xA5, 0xA5, 0xA5), Color.FromRgb(0xFF, 0xC0, 0x00), Color.FromRgb(0x5B, 0x9B, 0xD5), Color.FromRgb(0x70, 0xAD, 0x47) }),
            new CustomPalette("Standard Colors", new[] { Color.FromRgb(0xC0, 0x00, 0x00), Colors.Red, Color.FromRgb(0xFF, 0xC0, 0x00), Colors.Yellow, Color.FromRgb(0x92, 0xD0, 0x50), Color.FromRgb(0x00, 0xB0, 0x50), Color.FromRgb(0x00, 0xB0, 0xF0), Color.FromRgb(0x00, 0x70, 0xC0), Color.FromRgb(0x00, 0x20, 0x60), Color.FromRgb(0x70, 0x30, 0xA0) }),
            new CustomPalette("Default Colors", new[] { Colors.Red, Colors.Orange, Colors.Yellow, Colors.Green, Colors.Blue, Colors.Indigo, Colors.Violet, Colors.Gray, Colors.Black, Colors.White })
        };
        public Color Color
        {
            get { return EditValue is Color color ? color : Colors.Transparent; }
            set { EditValue = value; }
        }
    }
}
