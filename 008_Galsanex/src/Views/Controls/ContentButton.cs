/*
 * Extends TouchButton with two bindable properties: an arbitrary Content object and a DataTemplate
 * for it. Both are stored as plain values with null defaults; nothing in this class renders them
 * or reacts when they change.
 */
using Xamarin.Forms;

namespace Galsanex.Views.Controls
{
    /// <summary>
    /// Lets XAML put a child element directly inside the button tag and have it assigned to
    /// Content.
    /// </summary>
    [ContentProperty(nameof(Content))]
    public class ContentButton : TouchButton
    {
        public static readonly BindableProperty ContentTemplateProperty = BindableProperty.Create(nameof(ContentTemplate), typeof(DataTemplate), typeof(ContentButton), null);

        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(object), typeof(ContentButton), null);


        public DataTemplate ContentTemplate
        {
            get => (DataTemplate)GetValue(ContentTemplateProperty);
            set => SetValue(ContentTemplateProperty, value);
        }

        public object Content
        {
            get => GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }
    }
}
