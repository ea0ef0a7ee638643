using Xamarin.Forms;

namespace Galsanex.Themes
{
    // The controls' styles and control templates, each the code-behind of the theme XAML in Themes/ named in its
    // x:Class, merged into App's resources as instances, as SheetPage and EntryView are.

    public partial class LabelButtonTheme : ResourceDictionary
    {
        public LabelButtonTheme() => InitializeComponent();
    }

    public partial class ContentButtonTheme : ResourceDictionary
    {
        public ContentButtonTheme() => InitializeComponent();
    }

    public partial class CheckBoxViewTheme : ResourceDictionary
    {
        public CheckBoxViewTheme() => InitializeComponent();
    }

    public partial class SliderViewTheme : ResourceDictionary
    {
        public SliderViewTheme() => InitializeComponent();
    }

    public partial class SeparatorViewTheme : ResourceDictionary
    {
        public SeparatorViewTheme() => InitializeComponent();
    }

    public partial class DataTemplateViewTheme : ResourceDictionary
    {
        public DataTemplateViewTheme() => InitializeComponent();
    }

    public partial class PickListSelectorTheme : ResourceDictionary
    {
        public PickListSelectorTheme() => InitializeComponent();
    }

    public partial class TemplatedItemsViewTheme : ResourceDictionary
    {
        public TemplatedItemsViewTheme() => InitializeComponent();
    }

    public partial class ActionBarViewTheme : ResourceDictionary
    {
        public ActionBarViewTheme() => InitializeComponent();
    }

    public partial class PopupViewTheme : ResourceDictionary
    {
        public PopupViewTheme() => InitializeComponent();
    }
}
