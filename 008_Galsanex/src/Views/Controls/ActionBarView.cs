using Xamarin.Forms;

namespace Galsanex.Views.Controls
{
    /// <summary>
    /// A page's own action bar: a header between a left and a right action item, drawn by the
    /// ActionBarView style's template. The items take the bar's binding context, so their commands
    /// bind to the page's view model.
    /// </summary>
    public class ActionBarView : TemplatedView
    {
        public static readonly BindableProperty HeaderTextProperty = BindableProperty.Create(nameof(HeaderText), typeof(string), typeof(ActionBarView), null);

        public static readonly BindableProperty LeftActionItemProperty = BindableProperty.Create(nameof(LeftActionItem), typeof(ActionBarItem), typeof(ActionBarView), null, propertyChanged: (b, o, n) => ((ActionBarView)b).Adopt((ActionBarItem)n));

        public static readonly BindableProperty RightActionItemProperty = BindableProperty.Create(nameof(RightActionItem), typeof(ActionBarItem), typeof(ActionBarView), null, propertyChanged: (b, o, n) => ((ActionBarView)b).Adopt((ActionBarItem)n));

        public string HeaderText
        {
            get => (string)GetValue(HeaderTextProperty);
            set => SetValue(HeaderTextProperty, value);
        }

        public ActionBarItem LeftActionItem
        {
            get => (ActionBarItem)GetValue(LeftActionItemProperty);
            set => SetValue(LeftActionItemProperty, value);
        }

        public ActionBarItem RightActionItem
        {
            get => (ActionBarItem)GetValue(RightActionItemProperty);
            set => SetValue(RightActionItemProperty, value);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            Adopt(LeftActionItem);
            Adopt(RightActionItem);
        }

        private void Adopt(ActionBarItem item)
        {
            if (item != null)
            {
                SetInheritedBindingContext(item, BindingContext);
            }
        }
    }
}
