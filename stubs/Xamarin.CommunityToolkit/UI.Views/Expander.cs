// Stand-in for Xamarin.CommunityToolkit: Expander shows a header and, while expanded, its content; a tap on
// the header toggles it.
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.UI.Views
{
    [ContentProperty(nameof(Content))]
    public class Expander : StackLayout
    {
        public static readonly BindableProperty HeaderProperty =
            BindableProperty.Create(nameof(Header), typeof(View), typeof(Expander),
                propertyChanged: (b, o, n) => ((Expander)b).OnHeaderChanged((View)o, (View)n));

        public static readonly BindableProperty ContentProperty =
            BindableProperty.Create(nameof(Content), typeof(View), typeof(Expander),
                propertyChanged: (b, o, n) => ((Expander)b).OnContentChanged((View)o, (View)n));

        public static readonly BindableProperty IsExpandedProperty =
            BindableProperty.Create(nameof(IsExpanded), typeof(bool), typeof(Expander), false, BindingMode.TwoWay,
                propertyChanged: (b, o, n) => ((Expander)b).UpdateContentVisibility());

        private readonly TapGestureRecognizer _headerTap;

        public Expander()
        {
            Spacing = 0;
            _headerTap = new TapGestureRecognizer();
            // A header tap only flips IsExpanded here, while the toolkit's Expander also raises
            // its Tapped event and runs its Command.
            _headerTap.Tapped += (_, _) => IsExpanded = !IsExpanded;
        }

        public View Header
        {
            get => (View)GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        public View Content
        {
            get => (View)GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        private void OnHeaderChanged(View oldHeader, View newHeader)
        {
            if (oldHeader != null)
            {
                oldHeader.GestureRecognizers.Remove(_headerTap);
                Children.Remove(oldHeader);
            }

            if (newHeader != null)
            {
                newHeader.GestureRecognizers.Add(_headerTap);
                Children.Insert(0, newHeader);
            }
        }

        private void OnContentChanged(View oldContent, View newContent)
        {
            if (oldContent != null)
            {
                Children.Remove(oldContent);
            }

            if (newContent != null)
            {
                Children.Add(newContent);
                UpdateContentVisibility();
            }
        }

        private void UpdateContentVisibility()
        {
            if (Content != null)
            {
                // The content is shown or hidden at once through IsVisible, while the toolkit's
                // Expander animates the content's size over its AnimationLength.
                Content.IsVisible = IsExpanded;
            }
        }
    }
}
