// Stand-in for Xamarin.CommunityToolkit: TabView shows a strip of tab headers and the content of the
// selected tab; tabs come from TabItems or are made from TabItemsSource with the two data templates.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.UI.Views
{
    public enum TabStripPlacement
    {
        Top,
        Bottom
    }

    public class TabSelectionChangedEventArgs : EventArgs
    {
        public int NewPosition { get; set; }

        public int OldPosition { get; set; }
    }

    public class TabViewItem : ContentView
    {
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text), typeof(string), typeof(TabViewItem));

        public static readonly BindableProperty IsSelectedProperty =
            BindableProperty.Create(nameof(IsSelected), typeof(bool), typeof(TabViewItem), false);

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        /// <summary>What the tab strip shows for this tab (made from TabViewItemDataTemplate, else the text).</summary>
        public View Header { get; set; }
    }

    [ContentProperty(nameof(TabItems))]
    public class TabView : ContentView
    {
        public static readonly BindableProperty TabItemsSourceProperty =
            BindableProperty.Create(nameof(TabItemsSource), typeof(IList), typeof(TabView),
                propertyChanged: (b, o, n) => ((TabView)b).OnTabItemsSourceChanged((IList)o, (IList)n));

        public static readonly BindableProperty TabViewItemDataTemplateProperty =
            BindableProperty.Create(nameof(TabViewItemDataTemplate), typeof(DataTemplate), typeof(TabView),
                propertyChanged: (b, o, n) => ((TabView)b).ResetTabsFromSource());

        public static readonly BindableProperty TabContentDataTemplateProperty =
            BindableProperty.Create(nameof(TabContentDataTemplate), typeof(DataTemplate), typeof(TabView),
                propertyChanged: (b, o, n) => ((TabView)b).ResetTabsFromSource());

        public static readonly BindableProperty SelectedIndexProperty =
            BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(TabView), -1, BindingMode.TwoWay,
                propertyChanged: (b, o, n) => ((TabView)b).OnSelectedIndexChanged((int)o, (int)n));

        public static readonly BindableProperty IsTabStripVisibleProperty =
            BindableProperty.Create(nameof(IsTabStripVisible), typeof(bool), typeof(TabView), true,
                propertyChanged: (b, o, n) => ((TabView)b)._tabStrip.IsVisible = (bool)n);

        private readonly StackLayout _tabStrip = new() { Orientation = StackOrientation.Horizontal, Spacing = 0 };
        private readonly ContentView _contentArea = new();

        public TabView()
        {
            TabItems = new ObservableCollection<TabViewItem>();
            TabItems.CollectionChanged += WhenTabItemsChange;

            var layout = new Grid { RowSpacing = 0 };
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            Grid.SetRow(_contentArea, 1);
            // The tab strip always sits in the top grid row, and nothing here reads
            // TabStripPlacement, while the toolkit's TabView can place the strip at the top or the
            // bottom.
            layout.Children.Add(_tabStrip);
            layout.Children.Add(_contentArea);
            Content = layout;
        }

        public event EventHandler<TabSelectionChangedEventArgs> SelectionChanged;

        public ObservableCollection<TabViewItem> TabItems { get; }

        public IList TabItemsSource
        {
            get => (IList)GetValue(TabItemsSourceProperty);
            set => SetValue(TabItemsSourceProperty, value);
        }

        public DataTemplate TabViewItemDataTemplate
        {
            get => (DataTemplate)GetValue(TabViewItemDataTemplateProperty);
            set => SetValue(TabViewItemDataTemplateProperty, value);
        }

        public DataTemplate TabContentDataTemplate
        {
            get => (DataTemplate)GetValue(TabContentDataTemplateProperty);
            set => SetValue(TabContentDataTemplateProperty, value);
        }

        public int SelectedIndex
        {
            get => (int)GetValue(SelectedIndexProperty);
            set => SetValue(SelectedIndexProperty, value);
        }

        public bool IsTabStripVisible
        {
            get => (bool)GetValue(IsTabStripVisibleProperty);
            set => SetValue(IsTabStripVisibleProperty, value);
        }

        private void OnTabItemsSourceChanged(IList oldSource, IList newSource)
        {
            if (oldSource is INotifyCollectionChanged oldObservable)
            {
                oldObservable.CollectionChanged -= WhenTabItemsSourceChanges;
            }

            if (newSource is INotifyCollectionChanged newObservable)
            {
                newObservable.CollectionChanged += WhenTabItemsSourceChanges;
            }

            ResetTabsFromSource();
        }

        private void WhenTabItemsSourceChanges(object sender, NotifyCollectionChangedEventArgs e) => ResetTabsFromSource();

        private void ResetTabsFromSource()
        {
            if (TabItemsSource == null)
            {
                return;
            }

            TabItems.Clear();
            foreach (var item in TabItemsSource)
            {
                var tab = new TabViewItem
                {
                    BindingContext = item,
                    Content = TabContentDataTemplate?.CreateContent() as View,
                    Header = TabViewItemDataTemplate?.CreateContent() as View
                };
                if (tab.Header != null)
                {
                    tab.Header.BindingContext = item;
                }

                TabItems.Add(tab);
            }
        }

        private void WhenTabItemsChange(object sender, NotifyCollectionChangedEventArgs e)
        {
            _tabStrip.Children.Clear();
            foreach (var tab in TabItems)
            {
                var header = tab.Header ?? new Label { Text = tab.Text, Padding = new Thickness(12, 8) };
                var tap = new TapGestureRecognizer();
                tap.Tapped += (_, _) => SelectedIndex = TabItems.IndexOf(tab);
                header.GestureRecognizers.Add(tap);
                _tabStrip.Children.Add(header);
            }

            if (TabItems.Count == 0)
            {
                SelectedIndex = -1;
            }
            else if (SelectedIndex < 0 || SelectedIndex >= TabItems.Count)
            {
                SelectedIndex = 0;
            }
            else
            {
                ShowSelected();
            }
        }

        private void OnSelectedIndexChanged(int oldIndex, int newIndex)
        {
            ShowSelected();
            SelectionChanged?.Invoke(this, new TabSelectionChangedEventArgs { OldPosition = oldIndex, NewPosition = newIndex });
        }

        private void ShowSelected()
        {
            for (var i = 0; i < TabItems.Count; i++)
            {
                TabItems[i].IsSelected = i == SelectedIndex;
            }

            _contentArea.Content = SelectedIndex >= 0 && SelectedIndex < TabItems.Count ? TabItems[SelectedIndex] : null;
        }
    }
}
