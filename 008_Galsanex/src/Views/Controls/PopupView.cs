using System.Windows.Input;
using Galsanex.Model;
using Xamarin.Forms;

namespace Galsanex.Views.Controls
{
    /// <summary>
    /// Popup frame whose control template supplies the back, close and OK buttons, found by their
    /// part names when the template is applied.
    /// </summary>
    public class PopupView : ContentView
    {
        /// <summary>
        /// Automation id suffixes for the buttons, appended to the popup's own AutomationId so
        /// tests can tell several popups apart.
        /// </summary>
        public const string BackButtonAutomationId = "PopupViewBackButton";
        /// <summary>
        /// The template must use these part names, or the matching button gets neither an
        /// automation id nor, for OK, the icon.
        /// </summary>
        public const string BackButtonPartName = "PART_BackButton";
        public const string CloseButtonAutomationId = "PopupViewCloseButton";
        public const string CloseButtonPartName = "PART_CloseButton";
        public const string OkButtonAutomationId = "PopupViewOkButton";
        public const string OkButtonPartName = "PART_OkButton";
        public static readonly BindableProperty BackCommandProperty = BindableProperty.Create(nameof(BackCommand), typeof(ICommand), typeof(PopupView));

        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(PopupView), Color.Default);

        public static readonly BindableProperty BackVisibilityProperty = BindableProperty.Create(nameof(BackVisibility), typeof(ButtonVisibility), typeof(TouchButton), ButtonVisibility.Always);

        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(PopupView), Color.Default);

        public static readonly BindableProperty CloseCommandProperty = BindableProperty.Create(nameof(CloseCommand), typeof(ICommand), typeof(PopupView));

        public static readonly BindableProperty CloseVisibilityProperty = BindableProperty.Create(nameof(CloseVisibility), typeof(ButtonVisibility), typeof(TouchButton), ButtonVisibility.Always);

        /// <summary>
        /// A single number converts to a uniform thickness, so the default is 12 on every side.
        /// </summary>
        public static readonly BindableProperty ContentPaddingProperty = BindableProperty.Create(nameof(ContentPadding), typeof(Thickness), typeof(PopupView), (Thickness)12);

        public static readonly BindableProperty FooterContentProperty = BindableProperty.Create(nameof(FooterContent), typeof(object), typeof(PopupView));

        public static readonly BindableProperty FooterContentTemplateProperty = BindableProperty.Create(nameof(FooterContentTemplate), typeof(DataTemplate), typeof(PopupView));

        public static readonly BindableProperty HeaderLeftContentProperty = BindableProperty.Create(nameof(HeaderLeftContent), typeof(object), typeof(PopupView));

        public static readonly BindableProperty HeaderLeftContentTemplateProperty = BindableProperty.Create(nameof(HeaderLeftContentTemplate), typeof(DataTemplate), typeof(PopupView));

        public static readonly BindableProperty HeaderRightContentProperty = BindableProperty.Create(nameof(HeaderRightContent), typeof(object), typeof(PopupView));

        public static readonly BindableProperty HeaderRightContentTemplateProperty = BindableProperty.Create(nameof(HeaderRightContentTemplate), typeof(DataTemplate), typeof(PopupView));

        public static readonly BindableProperty IsFooterVisibleProperty = BindableProperty.Create(nameof(IsFooterVisible), typeof(bool), typeof(PopupView), true);

        public static readonly BindableProperty IsHeaderSeparatorVisibleProperty = BindableProperty.Create(nameof(IsHeaderSeparatorVisible), typeof(bool), typeof(PopupView), true);

        public static readonly BindableProperty OkCommandProperty = BindableProperty.Create(nameof(OkCommand), typeof(ICommand), typeof(PopupView));

        /// <summary>
        /// The callback runs only when the value changes, not for the default, and only reaches an
        /// OK part found by a template already applied.
        /// </summary>
        public static readonly BindableProperty OkIconProperty = BindableProperty.Create(nameof(OkIcon), typeof(AppIcon), typeof(PopupView), AppIcon.Check, propertyChanged: (b, _, n) => (b as PopupView)?.UpdateOkIcon((AppIcon)n));

        public static readonly BindableProperty OkVisibilityProperty = BindableProperty.Create(nameof(OkVisibility), typeof(ButtonVisibility), typeof(TouchButton), ButtonVisibility.Always);

        public static readonly BindableProperty TitleContentProperty = BindableProperty.Create(nameof(TitleContent), typeof(object), typeof(PopupView));

        public static readonly BindableProperty TitleContentTemplateProperty = BindableProperty.Create(nameof(TitleContentTemplate), typeof(DataTemplate), typeof(PopupView));

        /// <summary>
        ///     Gets or sets the back command.
        /// </summary>
        public ICommand BackCommand { get => (ICommand)GetValue(BackCommandProperty); set => SetValue(BackCommandProperty, value); }

        /// <summary>
        ///     Gets or sets the background color.
        /// </summary>
        /// <value>The background color.</value>
        public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }

        /// <summary>
        ///     Gets or sets the back button visibility.
        /// </summary>
        /// <value>The back button visibility.</value>
        public ButtonVisibility BackVisibility { get => (ButtonVisibility)GetValue(BackVisibilityProperty); set => SetValue(BackVisibilityProperty, value); }

        /// <summary>
        ///     Gets or sets the color of the border.
        /// </summary>
        public Color BorderColor { get => (Color)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }

        /// <summary>
        ///     Gets or sets the close command.
        /// </summary>
        public ICommand CloseCommand { get => (ICommand)GetValue(CloseCommandProperty); set => SetValue(CloseCommandProperty, value); }

        /// <summary>
        ///     Gets or sets the close button visibility.
        /// </summary>
        /// <value>The close button visibility.</value>
        public ButtonVisibility CloseVisibility { get => (ButtonVisibility)GetValue(CloseVisibilityProperty); set => SetValue(CloseVisibilityProperty, value); }

        /// <summary>
        ///     Gets or sets the content padding.
        /// </summary>
        /// <value>The content padding.</value>
        public Thickness ContentPadding { get => (Thickness)GetValue(ContentPaddingProperty); set => SetValue(ContentPaddingProperty, value); }

        /// <summary>
        ///     Gets or sets the content of the footer.
        /// </summary>
        /// <value>The content of the footer.</value>
        public object FooterContent { get => GetValue(FooterContentProperty); set => SetValue(FooterContentProperty, value); }

        /// <summary>
        ///     Gets or sets the footer content template.
        /// </summary>
        /// <value>The footer content template.</value>
        public DataTemplate FooterContentTemplate { get => (DataTemplate)GetValue(FooterContentTemplateProperty); set => SetValue(FooterContentTemplateProperty, value); }

        /// <summary>
        ///     Gets or sets the content to be placed to the left of the title.
        /// </summary>
        public object HeaderLeftContent { get => GetValue(HeaderLeftContentProperty); set => SetValue(HeaderLeftContentProperty, value); }

        /// <summary>
        ///     Gets or sets the header left content template.
        /// </summary>
        /// <value>The header left content template.</value>
        public DataTemplate HeaderLeftContentTemplate { get => (DataTemplate)GetValue(HeaderLeftContentTemplateProperty); set => SetValue(HeaderLeftContentTemplateProperty, value); }

        /// <summary>
        ///     Gets or sets the content to be placed to the right of the title.
        /// </summary>
        public object HeaderRightContent { get => GetValue(HeaderRightContentProperty); set => SetValue(HeaderRightContentProperty, value); }

        /// <summary>
        ///     Gets or sets the header right content template.
        /// </summary>
        /// <value>The header right content template.</value>
        public DataTemplate HeaderRightContentTemplate { get => (DataTemplate)GetValue(HeaderRightContentTemplateProperty); set => SetValue(HeaderRightContentTemplateProperty, value); }

        /// <summary>
        ///     Whether the footer must be shown.
        /// </summary>
        public bool IsFooterVisible { get => (bool)GetValue(IsFooterVisibleProperty); set => SetValue(IsFooterVisibleProperty, value); }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance is header separator visible.
        /// </summary>
        /// <value><c>true</c> if this instance is header separator visible; otherwise, <c>false</c>.</value>
        public bool IsHeaderSeparatorVisible { get => (bool)GetValue(IsHeaderSeparatorVisibleProperty); set => SetValue(IsHeaderSeparatorVisibleProperty, value); }

        /// <summary>
        ///     Gets or sets the ok command.
        /// </summary>
        public ICommand OkCommand { get => (ICommand)GetValue(OkCommandProperty); set => SetValue(OkCommandProperty, value); }

        /// <summary>
        ///     Gets or sets the icon used for ok button.
        /// </summary>
        public AppIcon OkIcon { get => (AppIcon)GetValue(OkIconProperty); set => SetValue(OkIconProperty, value); }

        /// <summary>
        ///     Gets or sets the ok button visibility.
        /// </summary>
        /// <value>The ok button visibility.</value>
        public ButtonVisibility OkVisibility { get => (ButtonVisibility)GetValue(OkVisibilityProperty); set => SetValue(OkVisibilityProperty, value); }

        /// <summary>
        ///     Gets or sets the title content.
        /// </summary>
        public object TitleContent { get => GetValue(TitleContentProperty); set => SetValue(TitleContentProperty, value); }

        /// <summary>
        ///     Gets or sets the title content template.
        /// </summary>
        /// <value>The title content template.</value>
        public DataTemplate TitleContentTemplate { get => (DataTemplate)GetValue(TitleContentTemplateProperty); set => SetValue(TitleContentTemplateProperty, value); }

        /// <summary>
        /// The base call must come first, since parts are only found once the template is in place.
        /// A part that is missing or is not an Element is stored as null, and every later update
        /// skips it.
        /// </summary>
        protected override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _backButton = GetTemplateChild(BackButtonPartName) as Element;
            _closeButton = GetTemplateChild(CloseButtonPartName) as Element;
            _okButton = GetTemplateChild(OkButtonPartName) as Element;

            UpdateAutomationId(_backButton, BackButtonAutomationId);
            UpdateAutomationId(_closeButton, CloseButtonAutomationId);
            UpdateAutomationId(_okButton, OkButtonAutomationId);
        }

        /// <summary>
        /// Changing the popup's AutomationId after the template is applied pushes the prefix to
        /// buttons that still have no id of their own.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == AutomationIdProperty.PropertyName)
            {
                UpdateAutomationId(_backButton, BackButtonAutomationId);
                UpdateAutomationId(_closeButton, CloseButtonAutomationId);
                UpdateAutomationId(_okButton, OkButtonAutomationId);
            }
        }

        /// <summary>
        /// Null until OnApplyTemplate finds the parts.
        /// </summary>
        private Element _backButton;
        private Element _closeButton;
        private Element _okButton;

        /// <summary>
        /// Gives a button an automation id built from the popup's id. For example, popup "Filter"
        /// gives "FilterPopupViewBackButton", and an empty popup id gives "PopupViewBackButton".
        /// </summary>
        private void UpdateAutomationId(Element element, string elementAutomationId)
        {
            // A null popup id leaves the button untouched. A button that already has an id keeps
            // it, so the first id set wins and a later popup id does not rename it.
            if (element == null || element.AutomationId != null || AutomationId == null)
            {
                return;
            }

            element.AutomationId = string.IsNullOrEmpty(AutomationId) ? elementAutomationId : AutomationId + elementAutomationId;
        }

        /// <summary>
        /// Only an OK part that is an IconButton takes the icon. Any other kind of part ignores it.
        /// </summary>
        private void UpdateOkIcon(AppIcon icon)
        {
            if (_okButton is IconButton iconButton)
            {
                iconButton.Icon = icon;
            }
        }
    }
}
