/*
 * Adds a search action to the Android toolbar of a page that implements ISearchPage and keeps its
 * SearchView in step with the page's search state. On attach, size changes, navigation pops and
 * toolbar item changes, EnsureToolbarIncludesSearch finds or inflates the search menu item and
 * wires the query, attach and detach handlers. Text typed in the view flows to the page through
 * SetSearchBarTextFromRenderer. Page changes to text, search bar visibility and button visibility
 * flow back to the view. Two flags mark updates the renderer started itself, so their echoed
 * events are ignored.
 */
using Android.Content;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using AndroidX.AppCompat.Widget;
using System.Collections.Specialized;
using System.ComponentModel;
using Galsanex.Views.Pages;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Galsanex.Droid.Renderers
{
    public class SearchPageRenderer : PageRenderer
    {
        /// <summary>
        /// Set while OnSearchControlsRemoved reports the bar as hidden, so
        /// OnIsSearchBarVisibleChanged does not try to collapse the view again.
        /// </summary>
        bool _isHidingFromRenderer;
        /// <summary>
        /// Set while the view is expanded and its old query restored, so HandleQueryTextChange does
        /// not push that text back to the page.
        /// </summary>
        bool _isReshowingFromRenderer;
        /// <summary>
        /// The menu item holding the SearchView. EnsureToolbarIncludesSearch sets it, and the
        /// visibility and text handlers read it.
        /// </summary>
        IMenuItem _searchMenuItem;

        public SearchPageRenderer(Context context) : base(context) { }

        public IMenuItem SearchMenuItem
        {
            get { return _searchMenuItem; }
            set
            {
                if (value != _searchMenuItem)
                {
                    _searchMenuItem = value;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            var toolbar = GetToolbar();
            // The search item is removed only if the toolbar is reachable; GetToolbar returns null
            // when this page is not current.
            toolbar?.Menu?.RemoveItem(Resource.Id.action_search);

            if (Element is ISearchPage searchPage)
            {
                if (Element.Parent is NavigationPage navPage)
                {
                    navPage.Popped -= HandleNavigationPagePopped;
                    navPage.PoppedToRoot -= HandleNavigationPagePopped;
                }

                // Dispose of event listeners 
                if (Element.ToolbarItems is INotifyCollectionChanged notifyCollection)
                    notifyCollection.CollectionChanged -= OnToolbarItemsCollectionChanged;

                searchPage.IsSearchButtonVisibleChanged -= OnSearchButtonVisibilityChanged;
                searchPage.SearchBarTextChanged -= OnSearchBarTextChanged;
                searchPage.IsSearchBarVisibleChanged -= OnIsSearchBarVisibleChanged;
            }

            base.Dispose(disposing);
        }

        protected override void OnAttachedToWindow()
        {
            EnsureToolbarIncludesSearch();

            base.OnAttachedToWindow();

            // Handlers are subscribed only when the page's parent is a NavigationPage.
            if (Element is ISearchPage searchPage)
            {
                if (Element.Parent is NavigationPage navPage)
                {
                    navPage.Popped += HandleNavigationPagePopped;
                    navPage.PoppedToRoot += HandleNavigationPagePopped;

                    // Handles adding/removing the search bar element as the toolbar items change
                    if (Element.ToolbarItems is INotifyCollectionChanged notifyCollection)
                        notifyCollection.CollectionChanged += OnToolbarItemsCollectionChanged;

                    // Bind to visibility state changes in the page
                    searchPage.IsSearchButtonVisibleChanged += OnSearchButtonVisibilityChanged;
                    searchPage.SearchBarTextChanged += OnSearchBarTextChanged;
                    searchPage.IsSearchBarVisibleChanged += OnIsSearchBarVisibleChanged;
                }
            }
        }

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);

            if (Element is ISearchPage searchPage)
            {
                if (Element.Parent is NavigationPage navPage)
                {
                    // Need this here because the title element isn't set in time for the renderer 
                    // to grab it from the page and display it in the toolbar the first time.
                    if (navPage.CurrentPage is ISearchPage)
                    {
                        EnsureToolbarIncludesSearch(Element.Title);
                    }
                }
            }
        }

        /// <summary>
        /// Returns early when there is no toolbar or a SearchView is already on it, so repeated
        /// calls neither reinflate the menu nor rewire handlers. Otherwise it sets the title if one
        /// is given, inflates search_menu when the item is absent, and configures the view.
        /// </summary>
        void EnsureToolbarIncludesSearch(string pageTitle = null)
        {
            var toolbar = GetToolbar();
            if (toolbar == null)
                return;

            // Don't worry about it if there's already a search item on the toolbar
            var searchMenuItem = toolbar.Menu?.FindItem(Resource.Id.action_search);
            var searchView = searchMenuItem?.ActionView?.JavaCast<SearchView>();
            if (searchView != null)
                return;

            if (pageTitle != null && pageTitle != toolbar.Title)
            {
                toolbar.Title = pageTitle;
            }

            if (searchMenuItem == null)
            {
                toolbar.InflateMenu(Resource.Menu.search_menu);
                // Scans from the last item backwards to find the search item just inflated.
                for (var index = toolbar.Menu.Size() - 1; index >= 0; index--)
                {
                    var item = toolbar.Menu.GetItem(index);
                    if (item?.ItemId == Resource.Id.action_search)
                    {
                        searchMenuItem = item;
                        break;
                    }
                }
            }

            // Get a reference to the search view
            if (searchMenuItem == null)
            {
                // Falls back to a lookup by id when the backward scan found nothing.
                searchMenuItem = toolbar.Menu.FindItem(Resource.Id.action_search);
            }

            searchView = searchMenuItem?.ActionView?.JavaCast<SearchView>();

            SearchMenuItem = searchMenuItem;

            if (searchView != null)
            {
                // Setup event handlers
                searchView.QueryTextChange -= HandleQueryTextChange;
                // Each handler is removed before it is added, so a view that is set up again gets
                // it only once.
                searchView.ViewAttachedToWindow -= OnSearchControlsVisible;
                searchView.ViewDetachedFromWindow -= OnSearchControlsRemoved;

                searchView.ImeOptions = (int)ImeAction.Search;
                searchView.InputType = (int)InputTypes.TextVariationFilter;
                // Lets the expanded view use the full toolbar width.
                searchView.MaxWidth = int.MaxValue;
                searchView.QueryTextChange += HandleQueryTextChange;
                searchView.ViewAttachedToWindow += OnSearchControlsVisible;
                searchView.ViewDetachedFromWindow += OnSearchControlsRemoved;

                // The button's visibility follows the page's IsSearchButtonVisible from the start.
                if (Element is ISearchPage sp)
                    searchMenuItem.SetVisible(sp.IsSearchButtonVisible);
            }
        }

        /// <summary>
        /// Returns null when the page is not the current page of its NavigationPage, so an
        /// off-screen page leaves the toolbar alone. Otherwise it uses the navigation renderer's
        /// toolbar, falling back to the current activity's view with id toolbar.
        /// </summary>
        Toolbar GetToolbar()
        {
            if (Element == null) return null;

            if (Element.Parent is NavigationPage navPage)
            {
                if (navPage.CurrentPage != Element)
                {
                    return null;
                }

                if (navPage.GetRenderer() is GalsanexNavigationPageRenderer renderer)
                {
                    return renderer.Toolbar;
                }
            }

            return Xamarin.Essentials.Platform.CurrentActivity.FindViewById<Toolbar>(Resource.Id.toolbar);
        }

        /// <summary>
        /// After a pop, re-adds the search item with the page's title if this page became current
        /// again.
        /// </summary>
        void HandleNavigationPagePopped(object sender, NavigationEventArgs e)
        {
            if (sender is NavigationPage navPage && navPage.CurrentPage == Element)
            {
                EnsureToolbarIncludesSearch(navPage.CurrentPage.Title);
            }
        }

        /// <summary>
        /// Pushes the typed query to the page unless the renderer is restoring that query itself.
        /// </summary>
        void HandleQueryTextChange(object sender, SearchView.QueryTextChangeEventArgs e)
        {
            if (_isReshowingFromRenderer)
            {
                return;
            }

            if (Element is ISearchPage searchPage)
            {
                searchPage.SetSearchBarTextFromRenderer(e.NewText);
            }
        }

        void OnIsSearchBarVisibleChanged(object sender, PropertyChangedEventArgs e)
        {
            if (SearchMenuItem == null) return;

            if (Element is not ISearchPage searchPage) return;

            // Acts only when the page's flag and the view's expanded state differ, so an event
            // that matches the current state does nothing.
            if (searchPage.IsSearchBarVisible != SearchMenuItem.IsActionViewExpanded)
            {
                if (searchPage.IsSearchBarVisible) // Request to show the search bar
                {
                    if (SearchMenuItem.ActionView != null)
                    {
                        var previousSearchQuery = searchPage.SearchBarText;
                        _isReshowingFromRenderer = true;
                        SearchMenuItem.ExpandActionView();

                        if (SearchMenuItem.ActionView is SearchView searchView)
                        {
                            // Restore any previous value between when the search bar is dismissed
                            // Note, this usually doesn't fire if set before ExpandActionView.
                            // Also, the query field isn't fully setup to receive events until after this function 
                            // call completes, hence the need for the additional _isReshowingFromRenderer check.
                            if (searchView.Query != previousSearchQuery && previousSearchQuery != null)
                            {
                                searchView.SetQuery(previousSearchQuery, false);
                            }
                        }

                        _isReshowingFromRenderer = false;
                    }
                }
                else if (!_isHidingFromRenderer && SearchMenuItem.IsActionViewExpanded) 
                {
                    // Collapses only when the change did not come from OnSearchControlsRemoved,
                    // where the view has already left the window.
                    SearchMenuItem.CollapseActionView();
                }
            }
        }

        /// <summary>
        /// Copies the page's text into the view without submitting it. The check for equal text
        /// keeps the resulting QueryTextChange from sending the same text back and forth.
        /// </summary>
        void OnSearchBarTextChanged(object sender, PropertyChangedEventArgs e)
        {
            var searchView = SearchMenuItem?.ActionView?.JavaCast<SearchView>();
            if (searchView == null) return;

            if (Element is not ISearchPage searchPage) return;

            if (searchView.Query != searchPage.SearchBarText)
            {
                searchView.SetQuery(searchPage.SearchBarText, false);
            }
        }

        /// <summary>
        /// Showing the button when no search item exists yet creates one through
        /// EnsureToolbarIncludesSearch; hiding it does nothing when there is no item.
        /// </summary>
        void OnSearchButtonVisibilityChanged(object sender, SearchButtonVisibilityChangedEventArgs e)
        {
            if (e.CurrentValue)
            {
                if (SearchMenuItem != null)
                {
                    SearchMenuItem.SetVisible(true);
                }
                else
                {
                    EnsureToolbarIncludesSearch();
                }
            }
            else
            {
                SearchMenuItem?.SetVisible(false);
            }
        }

        /// <summary>
        /// When the search view leaves the window, every toolbar item is shown again and the page
        /// is told the bar is hidden. _isHidingFromRenderer is set so that notice does not collapse
        /// the view.
        /// </summary>
        void OnSearchControlsRemoved(object sender, ViewDetachedFromWindowEventArgs e)
        {
            var toolbar = GetToolbar();
            if (toolbar == null) return;

            for (int index = 0; index < toolbar.Menu.Size(); index++)
            {
                toolbar.Menu.GetItem(index)?.SetVisible(true);
            }

            // Not calling SetIsSearchBarVisible() here because that fires off animations and other logic we don't want now
            if (Element is ISearchPage searchModel)
            {
                _isHidingFromRenderer = true;
                searchModel.SetIsSearchBarVisibleFromRenderer(false);
                _isHidingFromRenderer = false;
            }
        }

        /// <summary>
        /// The reverse of OnSearchControlsRemoved: hides every toolbar item while the view is
        /// attached, then marks the bar as visible on the page.
        /// </summary>
        void OnSearchControlsVisible(object sender, ViewAttachedToWindowEventArgs e)
        {
            var toolbar = GetToolbar();
            if (toolbar == null) return;

            for (int index = 0; index < toolbar.Menu.Size(); index++)
            {
                toolbar.Menu.GetItem(index)?.SetVisible(false);
            }

            // Not calling SetIsSearchBarVisible() here because that fires off animations and other logic we don't want now
            if (Element is ISearchPage searchModel)
            {
                searchModel.SetIsSearchBarVisibleFromRenderer(true);
            }
        }

        /// <summary>
        /// Re-running EnsureToolbarIncludesSearch does nothing when the search view is already on
        /// the toolbar.
        /// </summary>
        void OnToolbarItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Need to do this here in case we're using something like XamEffects.TouchEffect on the 
            // toolbar item. Those aren't initialized in time for when the renderer is first created
            // and added to the view hierarchy.
            EnsureToolbarIncludesSearch();
        }
    }
}
