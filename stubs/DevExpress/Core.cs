// Stand-in for DevExpress WPF core pieces (DevExpress.Xpf.Core, DevExpress.Images, DevExpress.Xpf.Bars,
// DevExpress.Xpf.LayoutControl): themes, colors, image cache, bar items and ribbon actions, layout panels.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DevExpress.Xpf.Core
{
    public class Theme
    {
        public const string Office2019WhiteName = "Office2019White";
        public static readonly Theme Office2019White = new Theme(Office2019WhiteName);

        public Theme(string name) { Name = name; }
        public string Name { get; }
        public override string ToString() => Name;
    }

    /// <summary>The theme name of the application; null means no theme (plain WPF look).</summary>
    public static class ApplicationThemeHelper
    {
        public static string ApplicationThemeName { get; set; }
    }

    /// <summary>Whether the controls clear pending UI automation events; the app switches it off.</summary>
    public static class ClearAutomationEventsHelper
    {
        public static bool IsEnabled { get; set; } = true;
    }

    /// <summary>Theme names are attached to elements and inherited down the tree.</summary>
    public static class ThemeManager
    {
        public static readonly DependencyProperty ThemeNameProperty = DependencyProperty.RegisterAttached("ThemeName", typeof(string), typeof(ThemeManager),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static string GetThemeName(DependencyObject d) => (string)d.GetValue(ThemeNameProperty);
        public static void SetThemeName(DependencyObject d, string value) => d.SetValue(ThemeNameProperty, value);
        public static void SetTheme(DependencyObject d, Theme theme) => SetThemeName(d, theme?.Name);
    }

    public static class ColorHelper
    {
        /// <summary>A color from "#AARRGGBB", "#RRGGBB" or a known color name.</summary>
        public static Color CreateColorFromString(string value) => (Color)ColorConverter.ConvertFromString(value);
    }
}

namespace DevExpress.Images
{
    /// <summary>An image of the built-in image set, named by its path.</summary>
    public class ImageResource
    {
        public ImageResource(string path) { Path = path; }
        public string Path { get; }
        /// <summary>The stand-in ships no image set, so the image is an empty drawing.</summary>
        public ImageSource GetImageStream() => new DrawingImage();
    }

    public class ImageResourceCache
    {
        public static ImageResourceCache Default { get; } = new ImageResourceCache();
        readonly Dictionary<string, ImageResource> images = new Dictionary<string, ImageResource>();
        public ImageResource GetImage(string path)
        {
            if (!images.TryGetValue(path, out var image))
                images[path] = image = new ImageResource(path);
            return image;
        }
    }
}

namespace DevExpress.Xpf.Bars
{
    public class BarButtonItem
    {
        public object Content { get; set; }
        public object Hint { get; set; }
        public ImageSource LargeGlyph { get; set; }
        public ICommand Command { get; set; }
        public object CommandParameter { get; set; }
    }

    /// <summary>A change to a bar or ribbon, applied by element name.</summary>
    public interface IControllerAction
    {
    }

    public class RemoveAction : IControllerAction
    {
        public string ElementName { get; set; }
    }

    public class InsertAction : IControllerAction
    {
        public string ContainerName { get; set; }
        public object Element { get; set; }
    }
}

namespace DevExpress.Xpf.LayoutControl
{
    public enum LayoutGroupView { Group, GroupBox, Tabs }

    public enum LayoutItemLabelsAlignment { Default, Local }

    /// <summary>A group of layout items, stacked vertically with ItemSpace between them.</summary>
    public class LayoutGroup : StackPanel
    {
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(nameof(Header), typeof(object), typeof(LayoutGroup), new PropertyMetadata(null));
        public static readonly DependencyProperty ItemSpaceProperty = DependencyProperty.Register(nameof(ItemSpace), typeof(double), typeof(LayoutGroup), new PropertyMetadata(4.0));

        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }
        public double ItemSpace
        {
            get { return (double)GetValue(ItemSpaceProperty); }
            set { SetValue(ItemSpaceProperty, value); }
        }
        public LayoutGroupView View { get; set; }
        public LayoutItemLabelsAlignment ItemLabelsAlignment { get; set; }

        protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
        {
            base.OnVisualChildrenChanged(visualAdded, visualRemoved);
            if (visualAdded is FrameworkElement element)
                element.Margin = new Thickness(0, 0, 0, ItemSpace);
        }
    }

    public class LayoutControl : LayoutGroup
    {
    }

    /// <summary>A labelled item; the stand-in has no template, so only the content is shown.</summary>
    public class LayoutItem : ContentControl
    {
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(nameof(Label), typeof(object), typeof(LayoutItem), new PropertyMetadata(null));
        public object Label
        {
            get { return GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }
    }
}
