// Stand-in for Xamarin.CommunityToolkit: StateLayout swaps a layout's children for the StateView that
// matches its current state (or custom state key), and puts the children back for LayoutState.None.
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.UI.Views
{
    public enum LayoutState
    {
        None,
        Loading,
        Saving,
        Success,
        Error,
        Empty,
        Custom
    }

    public class StateView : ContentView
    {
        public static readonly BindableProperty StateKeyProperty =
            BindableProperty.Create(nameof(StateKey), typeof(LayoutState), typeof(StateView), LayoutState.None);

        public static readonly BindableProperty CustomStateKeyProperty =
            BindableProperty.Create(nameof(CustomStateKey), typeof(string), typeof(StateView));

        public LayoutState StateKey
        {
            get => (LayoutState)GetValue(StateKeyProperty);
            set => SetValue(StateKeyProperty, value);
        }

        public string CustomStateKey
        {
            get => (string)GetValue(CustomStateKeyProperty);
            set => SetValue(CustomStateKeyProperty, value);
        }
    }

    public static class StateLayout
    {
        public static readonly BindableProperty StateViewsProperty =
            BindableProperty.CreateAttached("StateViews", typeof(IList<StateView>), typeof(StateLayout), null,
                defaultValueCreator: _ => new List<StateView>());

        public static readonly BindableProperty CurrentStateProperty =
            BindableProperty.CreateAttached("CurrentState", typeof(LayoutState), typeof(StateLayout), LayoutState.None,
                propertyChanged: (b, o, n) => Update(b));

        public static readonly BindableProperty CurrentCustomStateKeyProperty =
            BindableProperty.CreateAttached("CurrentCustomStateKey", typeof(string), typeof(StateLayout), null,
                propertyChanged: (b, o, n) => Update(b));

        private static readonly ConditionalWeakTable<BindableObject, List<View>> _originalChildren = new();

        public static IList<StateView> GetStateViews(BindableObject b) => (IList<StateView>)b.GetValue(StateViewsProperty);

        public static void SetStateViews(BindableObject b, IList<StateView> value) => b.SetValue(StateViewsProperty, value);

        public static LayoutState GetCurrentState(BindableObject b) => (LayoutState)b.GetValue(CurrentStateProperty);

        public static void SetCurrentState(BindableObject b, LayoutState value) => b.SetValue(CurrentStateProperty, value);

        public static string GetCurrentCustomStateKey(BindableObject b) => (string)b.GetValue(CurrentCustomStateKeyProperty);

        public static void SetCurrentCustomStateKey(BindableObject b, string value) => b.SetValue(CurrentCustomStateKeyProperty, value);

        private static void Update(BindableObject bindable)
        {
            if (bindable is not Layout<View> layout)
            {
                return;
            }

            var state = GetCurrentState(layout);
            var customKey = GetCurrentCustomStateKey(layout);
            var stateView = state == LayoutState.None
                ? null
                : GetStateViews(layout).FirstOrDefault(v => v.StateKey == state && (state != LayoutState.Custom || v.CustomStateKey == customKey));

            if (!_originalChildren.TryGetValue(layout, out var original))
            {
                if (stateView == null)
                {
                    return;
                }

                original = layout.Children.ToList();
                _originalChildren.Add(layout, original);
            }

            layout.Children.Clear();

            if (stateView != null)
            {
                layout.Children.Add(stateView);
                return;
            }

            foreach (var child in original)
            {
                layout.Children.Add(child);
            }

            _originalChildren.Remove(layout);
        }
    }
}
