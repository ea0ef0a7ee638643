/*
 * Displays ContentSource through ContentTemplate, rebuilding when either property changes.
 * BuildItem asks CreateTemplateForItem for a view and binding context, which falls back to the
 * source itself if it is a View, or to a Label. With KeepCached off, the result becomes Content
 * directly. With it on, one templated view per source runtime type is stored, and every view is
 * hosted in a private Grid. UpdateCachedView shows only the current view in that Grid and points
 * it at the current source.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;

namespace Galsanex.Views.Controls
{
    public class DataTemplateView : TemplatedView
    {
        /// <summary>
        /// Changing this does not clear views already cached by type, so a cache hit keeps using
        /// the view built from the earlier template.
        /// </summary>
        public static readonly BindableProperty ContentTemplateProperty =
                                 BindableProperty.Create(nameof(ContentTemplate),
                                 typeof(DataTemplate),
                                 typeof(DataTemplateView),
                                 null,
                                 propertyChanged: WhenContentTemplateChanges);

        public static readonly BindableProperty ContentSourceProperty =
                                 BindableProperty.Create(nameof(ContentSource),
                                 typeof(object),
                                 typeof(DataTemplateView),
                                 null,
                                 propertyChanged: WhenContentSourceChanges);

        public static readonly BindableProperty KeepCachedProperty =
                                 BindableProperty.Create(nameof(KeepCached),
                                 typeof(bool),
                                 typeof(DataTemplateView),
                                 null);

        public static readonly BindableProperty PaddingProperty =
                                 BindableProperty.Create(nameof(Padding),
                                 typeof(Thickness),
                                 typeof(DataTemplateView),
                                 null);


        private static readonly BindablePropertyKey ContentPropertyKey =
                            BindableProperty.CreateReadOnly(nameof(Content),
                                                            typeof(View),
                                                            typeof(DataTemplateView),
                                                            null);


        public static readonly BindableProperty ContentProperty = ContentPropertyKey.BindableProperty;



        /// <summary>
        /// Maps a source's runtime type to the view built for it. It is only filled while
        /// KeepCached is true and is emptied whenever a build runs with it false.
        /// </summary>
        private readonly Dictionary<Type, View> _cachedTemplateViews = new Dictionary<Type, View>();

        /// <summary>
        /// Whether or not we should defer the logic to update the contents of the DataTemplateView
        /// Defer this to the next cycle if we don't have to update content synchronously
        /// </summary>
        public static readonly BindableProperty DeferTemplateUpdateProperty =
                                BindableProperty.Create(nameof(DeferTemplateUpdate),
                                typeof(bool),
                                typeof(DataTemplateView),
                                true);


        public bool KeepCached
        {
            get => (bool)GetValue(KeepCachedProperty);
            set => SetValue(KeepCachedProperty, value);
        }

        public DataTemplate ContentTemplate
        {
            get => (DataTemplate)GetValue(ContentTemplateProperty);
            set => SetValue(ContentTemplateProperty, value);
        }

        public bool DeferTemplateUpdate
        {
            get => (bool)GetValue(DeferTemplateUpdateProperty);
            set => SetValue(DeferTemplateUpdateProperty, value);
        }

        public object ContentSource
        {
            get => GetValue(ContentSourceProperty);
            set => SetValue(ContentSourceProperty, value);
        }

        public Thickness Padding
        {
            get => (Thickness)GetValue(PaddingProperty);
            set => SetValue(PaddingProperty, value);
        }

        public View Content
        {
            get { return (View)GetValue(ContentProperty); }
            private set { SetValue(ContentPropertyKey, value); }
        }

        private static void WhenContentTemplateChanges(BindableObject bindable, object oldValue, object newValue)
        {
            var layoutView = bindable as DataTemplateView;
            if (layoutView == null)
            {
                return;
            }

            // By default the rebuild is posted to the main thread, so the view is built on a later
            // dispatcher cycle. It runs synchronously only when deferral is off and the caller is
            // already on the main thread.
            if (layoutView.DeferTemplateUpdate || layoutView.Dispatcher.IsInvokeRequired)
            {
                layoutView.Dispatcher.BeginInvokeOnMainThread(() =>
                {
                    layoutView.BuildItem();
                });

                return;
            }

            layoutView.BuildItem();
        }

        private static void WhenContentSourceChanges(BindableObject bindable, object oldValue, object newValue)
        {
            var layoutView = bindable as DataTemplateView;
            if (layoutView == null)
            {
                return;
            }

            if (layoutView.DeferTemplateUpdate || layoutView.Dispatcher.IsInvokeRequired)
            {
                layoutView.Dispatcher.BeginInvokeOnMainThread(() =>
                {
                    layoutView.BuildItem();
                });

                return;
            }

            layoutView.BuildItem();
        }

        /// <summary>
        /// Must run on the main thread because it adds, removes and shows views. Any exception
        /// during the build leaves the control empty instead of propagating.
        /// </summary>
        protected void BuildItem()
        {
            // if we don't have anything to display, then we should show nothing
            if (ContentSource == null)
            {
                Content = null;
                return;
            }

            try
            {
                // The cache key is the runtime type. Two different objects of the same class share
                // one view, which is rebound to whichever object is current.
                var type = ContentSource.GetType();

                // if there is already a built template for the same type of item
                // set content as being the cached template view and call it done.

                if (_cachedTemplateViews.TryGetValue(type, out var view))
                {
                    UpdateCachedView(view);
                    return;
                }

                // A DataTemplateSelector set as ContentTemplate is passed as the selector, so its
                // SelectTemplate chooses the template per item.
                var (newView, view_bindingContext) = CreateTemplateForItem(ContentSource, ContentTemplate as DataTemplateSelector, ContentTemplate);

                if (newView != null)
                {
                    if (newView.BindingContext != view_bindingContext)
                    {
                        newView.BindingContext = view_bindingContext;
                    }
                }

                // Covers a source that is itself the View already displayed, so nothing is
                // rebuilt.
                if (Content == newView)
                {
                    return;
                }

                if (KeepCached == true)
                {
                    // Only views built from a template for this source are kept. A fallback label or
                    // a View given as the source is shown but not reused for later items.
                    if (view_bindingContext == ContentSource)
                    {
                        _cachedTemplateViews[type] = newView;
                    }
                    UpdateCachedView(newView);
                }
                else
                {
                    // Switching KeepCached off drops the hosting Grid's children and every cached
                    // view before showing the new view directly.
                    CachedGrid?.Children.Clear();

                    _cachedTemplateViews.Clear();

                    Content = newView;
                }
            }
            catch
            {
                Content = null;
            }
        }

        /// <summary>
        /// Created lazily on first use and reused afterwards. Once it exists, cached content is
        /// always shown through it rather than set as Content directly.
        /// </summary>
        private Grid CachedGrid { get; set; }

        /// <summary>
        /// Example: an A item builds VA and then a B item builds VB, so the Grid holds [VA, VB]
        /// with VB visible. A new A item is then a cache hit, so VA becomes visible, is moved last
        /// and is rebound to the new item.
        /// </summary>
        private void UpdateCachedView(View cachedView)
        {
            CachedGrid ??= new Grid();

            // Removes uncached views, such as an earlier fallback label, once another view
            // replaces them. Cached views stay in the Grid, only hidden.
            foreach (var stale in CachedGrid.Children.Where(c => c != cachedView && !_cachedTemplateViews.ContainsValue(c)).ToList())
            {
                CachedGrid.Children.Remove(stale);
            }

            if (!CachedGrid.Children.Contains(cachedView))
            {
                CachedGrid.Children.Add(cachedView);
            }

            foreach (var i in CachedGrid.Children)
            {
                i.IsVisible = (i == cachedView);
            }

            // RaiseChild moves the view toward the end of Children, putting it on top in z-order.
            // The loop ends once it is last, which the earlier Add guarantees is reachable.
            while (CachedGrid.Children.Last() != cachedView)
            {
                CachedGrid.RaiseChild(cachedView);
            }

            Content = CachedGrid;

            // Only cached, templated views are rebound to the source. BuildItem has already set
            // the binding context of uncached views.
            if (_cachedTemplateViews.ContainsValue(cachedView) && cachedView.BindingContext != ContentSource)
            {
                cachedView.BindingContext = ContentSource;
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Content that has no binding context of its own, such as a label built with none,
            // inherits this view's context.
            if (Content is { BindingContext: null })
            {
                Content.BindingContext = BindingContext;
            }
        }

        /// <summary>
        /// Returns the view plus the binding context to give it. The context is the item only when
        /// a template produced a View, which BuildItem relies on to decide what may be cached.
        /// </summary>
        public (View view, object bindingContext) CreateTemplateForItem(object item, DataTemplateSelector itemTemplateSelector, DataTemplate itemTemplate)
        {
            var template = itemTemplateSelector != null ? itemTemplateSelector.SelectTemplate(item, this) : itemTemplate;
            var isTemplated = template != null;

            if (!isTemplated)
            {
                // An untemplated View item is shown itself, keeping its own context or else taking
                // this control's.
                if (item is View view)
                {
                    return (view, view.BindingContext ?? BindingContext);
                }

                return (FallbackToLabelViewIfNecessary(item), null);
            }

            var content = template.CreateContent();
            // A template whose content is not a View (for example a cell) falls back to a label,
            // like the untemplated case.
            if (content is View contentView)
            {
                return (contentView, item);
            }

            return (FallbackToLabelViewIfNecessary(item), null);
        }

        // Turn the content into a Label view if necessary to ensure that it is displayed
        private Label FallbackToLabelViewIfNecessary(object content)
        {
            // A null item gives a label with null text.
            var textContent = content as string ?? content?.ToString();
            var label = new Label { Text = textContent };

            // Only a Style found under this key applies. A resource of another type with the same
            // key is ignored.
            if (Resources.TryGetValue("FallbackLabelStyle", out var style) && style is Style labelStyle)
            {
                label.Style = labelStyle;
            }

            return label;
        }
    }
}
