/*
 * Runs the main menu's navigation and quick-action lists. Each list lives in a DynamicData cache
 * keyed by menu item and is projected into a read-only collection that holds only visible items
 * and is updated on the UI thread. Choosing a menu item hides the menu and shows the matching
 * screen message. It then works out which item is selected from the first screen in the navigation
 * stack, not from the item that was clicked, and the same resync runs whenever navigation reports
 * a screen change. The account entry's text and description follow the active account; they are
 * refreshed when the account changes and whenever the menu's visibility flips.
 */
namespace Galsanex.ViewModel;

using System.Collections.ObjectModel;
using AsyncAwaitBestPractices;
using DynamicData;
using DynamicData.Binding;
using DynamicData.Kernel;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Properties;

public class MainMenuViewModel : ViewModelBase
{
    private bool _isMenuVisible;
    private readonly IApplication _app;
    private readonly IAccountManager _accountManager;
    private readonly IViewNavigation _navigation;
    private ReadOnlyObservableCollection<MenuItem<MenuItems>> _visibleMenuItems;
    private ReadOnlyObservableCollection<MenuItem<MenuItems>> _visibleQuickActionItems;
    /// <summary>
    /// Keyed by MenuEntry.Key, so AddOrUpdate with a key already present replaces the earlier entry
    /// instead of adding a second one.
    /// </summary>
    private readonly SourceCache<MenuEntry, MenuItems> _menuItemsSource = new(e => e.Key);
    private readonly SourceCache<QuickActionEntry, MenuItems> _quickActionItemsSource = new(e => e.Key);

    public MainMenuViewModel(IViewNavigation navigation, IApplication app, IAccountManager accountManager)
    {
        _navigation = navigation ?? throw new ArgumentNullException(nameof(navigation));
        _app = app ?? throw new ArgumentNullException(nameof(app));
        // Must be non-null, because SetupMenu reads ActiveAccount right away and the account
        // handler is attached afterwards.
        _accountManager = accountManager;
        // Both setups bind the public collections; they must run before anything reads Menu, since
        // FindSelectedMenuItem enumerates it.
        SetupMenu();
        SetupQuickActions();
        _accountManager.ActiveAccountChanged += OnActiveAccountChanged;
    }

    /// <summary>
    /// Detaches the account handler, because the event subscription holds a reference back to this
    /// view model.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        _accountManager.ActiveAccountChanged -= OnActiveAccountChanged;
        base.Dispose(disposing);
    }

    private void OnActiveAccountChanged(object? sender, AsyncEventArgs e)
    {
        InvalidateActiveAccountEmail();
    }

    private void InvalidateActiveAccountEmail()
    {
        // Lookup returns an Optional, and .Value assumes the Account entry exists; SetupMenu
        // always adds it first.
        var entry = _menuItemsSource.Lookup(MenuItems.Account);
        // With no active account the label falls back to the localized Account text and the
        // description below becomes null.
        entry.Value.MenuItem.Text = _accountManager.ActiveAccount?.FullName ?? StringResources.Account;
        // Unlike SetupMenu, which turns a missing email of an active account into "", this leaves
        // it null.
        entry.Value.MenuItem.Description = _accountManager.ActiveAccount?.Email;
    }

    public ReadOnlyObservableCollection<MenuItem<MenuItems>> Menu => _visibleMenuItems;

    public ReadOnlyObservableCollection<MenuItem<MenuItems>> QuickActions => _visibleQuickActionItems;

    /// <summary>
    /// Selection is never stored; it is read back from the IsSelected flags of the visible items.
    /// </summary>
    public MenuItem<MenuItems>? SelectedMenuItem
    {
        get => FindSelectedMenuItem();
        set
        {
            var selectedMenuItem = FindSelectedMenuItem();
            // Re-selecting the current item or clearing the selection (null) does nothing, so a
            // binding cannot trigger navigation by either.
            if (selectedMenuItem == value) return;
            if (value == null) return;
            if (selectedMenuItem != null)
            {
                selectedMenuItem.IsSelected = false;
            }

            // The setter never sets value.IsSelected itself; SyncMenuWithScreenStack sets the
            // flags once navigation has finished.
            if (!value.IsSelected)
            {
                // Runs navigation on the thread pool so the binding returns at once;
                // SafeFireAndForget keeps a failure from being rethrown into the setter.
                Task.Run(() => OnMenuItemSelected(value)).SafeFireAndForget();
            }
        }
    }

    public bool IsMenuVisible
    {
        get => _isMenuVisible;
        set
        {
            // SetProperty returns true only on a real change, so the account text is refreshed on
            // each open and each close, not on repeated assignments.
            if (SetProperty(ref _isMenuVisible, value))
            {
                InvalidateActiveAccountEmail();
            }
        }
    }

    private MenuItem<MenuItems>? FindSelectedMenuItem()
    {
        // Menu holds only visible items, so a hidden item that is flagged selected is never
        // returned.
        return Menu.FirstOrDefault(i => i.IsSelected);
    }

    private void SetupMenu()
    {
        // The email is shown only when an account is active ("" if it has none), and only this
        // entry draws a separator.
        AddMenuEntry(
            MenuItems.Account,
            _accountManager.ActiveAccount?.FullName ?? StringResources.Account,
            AppIcon.IconUsers,
            () => new UserAccountMenuMessage(),
            m => m is UserAccountMenuMessage,
            _accountManager.ActiveAccount != null ? _accountManager.ActiveAccount.Email ?? "" : null,
            showSeparator: true
        );

        AddMenuEntry(
            MenuItems.Home,
            StringResources.Projects,
            AppIcon.IconHome,
            () => new HomeScreenMessage(),
            m => m is HomeScreenMessage
        );
        AddMenuEntry(
            MenuItems.Templates,
            StringResources.Templates,
            AppIcon.IconPaintTemplate,
            () => new TemplateManagerMessage(),
            m => m is TemplateManagerMessage
        );
        AddMenuEntry(
            MenuItems.Setup,
            StringResources.Settings,
            AppIcon.IconAdjustment,
            () => new SettingsMenuMessage(),
            m => m is SettingsMenuMessage
        );
        AddMenuEntry(
            MenuItems.Help,
            StringResources.About,
            AppIcon.IconInfoSquareRounded,
            () => new AboutMessage(),
            m => m is AboutMessage
        );
        AddMenuEntry(
            MenuItems.Reports,
            StringResources.Reports,
            AppIcon.IconReceipt2,
            () => new SavedReportsMessage(),
            m => m is SavedReportsMessage
        );
        AddMenuEntry(
            MenuItems.Search,
            StringResources.Search,
            AppIcon.IconColoredSearch,
            () => new SearchScreenMessage(),
            m => m is SearchScreenMessage
        );
        // Reports and Search stay in the cache, so Lookup and the matchers still find them, but
        // the filter keeps them out of Menu; AutoRefresh re-runs the filter if IsVisible is later
        // set true.
        _menuItemsSource.Lookup(MenuItems.Reports).Value.MenuItem.IsVisible = false;
        _menuItemsSource.Lookup(MenuItems.Search).Value.MenuItem.IsVisible = false;
        // Pipeline: entry to MenuItem, re-filter on IsVisible changes, marshal to the UI thread
        // via _app, then bind into _visibleMenuItems.
        _menuItemsSource.Connect()
                        .Transform(i => i.MenuItem)
                        .AutoRefresh(i => i.IsVisible)
                        .Filter(i => i.IsVisible)
                        .ObserveOnUI(_app)
                        .Bind(out _visibleMenuItems)
                        .Subscribe();
        // Colors are assigned to every cached item, the hidden ones included, so they are ready if
        // those items are shown.
        foreach (var item in _menuItemsSource.Items.Select(i => i.MenuItem))
        {
            SetMenuItemColor(item);
        }

        // Subscribed only after Menu is bound, because the sync enumerates Menu; the initial call
        // marks the item for the screen already shown.
        _navigation.ScreenChanged += WhenScreenChanges;
        SyncMenuWithScreenStack();
    }

    private void SetupQuickActions()
    {
        // The only quick action; its delegate returns the Task from Show so SelectQuickAction can
        // await it.
        AddQuickAction(MenuItems.Gnss, StringResources.Gnss_ConnectManageGps, AppIcon.Rtk,
            () => new GnssConfigurationMessage().Show());

        _quickActionItemsSource.Connect()
                               .Transform(i => i.MenuItem)
                               .AutoRefresh(i => i.IsVisible)
                               .Filter(i => i.IsVisible)
                               .ObserveOnUI(_app)
                               .Bind(out _visibleQuickActionItems)
                               .Subscribe();
    }

    private void AddMenuEntry(
        MenuItems key,
        string displayName,
        AppIcon icon,
        Func<ScreenChangeMessage> messageCreator,
        Func<ScreenChangeMessage, bool> messageMatcher,
        string? description = null,
        bool isBetaFeature = false,
        bool showSeparator = false)
    {
        // Each item calls OnMenuItemSelected when activated; the matcher is kept alongside it so a
        // screen message can be mapped back to this key.
        _menuItemsSource.AddOrUpdate(new MenuEntry(
                key,
                new MenuItem<MenuItems>(OnMenuItemSelected, key, displayName, icon, isBetaFeature, showSeparator)
                {
                    Description = description
                },
                messageCreator,
                messageMatcher)
        );
    }

    private void AddQuickAction(
        MenuItems key,
        string displayName,
        AppIcon icon,
        Func<Task> action)
    {
        // Quick actions call OnQuickActionSelected instead, and they are never beta features and
        // never draw a separator.
        _quickActionItemsSource.AddOrUpdate(new QuickActionEntry(
                key,
                new MenuItem<MenuItems>(OnQuickActionSelected, key, displayName, icon, false, false),
                action
            )
        );
    }

    private void WhenScreenChanges(object? sender, EventArgs e)
    {
        SyncMenuWithScreenStack();
    }

    /// <summary>
    /// Example: first stack screen is a HomeScreenMessage, so the Home matcher wins, Home gets
    /// IsSelected true and every other visible item false. If no entry matches, the flags are left
    /// untouched, and any exception is swallowed.
    /// </summary>
    private void SyncMenuWithScreenStack()
    {
        try
        {
            var screen = FindRootMessage(); // Must not be null, otherwise history is empty, meaning application is broken.
            if (screen == null) // That should never happen
                return;
            var matchingEntry = _menuItemsSource.Items.FirstOrDefault(e => e.MessageMatcher(screen));
            if (matchingEntry == null) return;
            foreach (var item in Menu)
            {
                item.IsSelected = item.Key == matchingEntry.Key;
            }

            // Can run on a thread-pool thread (via the SelectedMenuItem setter), so the change
            // notification is posted to the UI thread.
            _app.BeginInvokeOnUI(() => OnPropertyChanged(nameof(SelectedMenuItem)));
        }
        catch (Exception)
        {
        }
    }

    private static void SetMenuItemColor(MenuItem<MenuItems> item)
    {
        // Keys without a case keep their existing colors; New and Help share one palette, as do
        // Reports and Templates.
        switch (item.Key)
        {
            case MenuItems.Home:
                item.Color = "#2BB673";
                item.RollOverColor = "#1AE281";
                item.PressedColor = "#1AE281";
                break;
            case MenuItems.Setup:
                item.Color = "#1E88E5";
                item.RollOverColor = "#2196F3";
                item.PressedColor = "#2196F3";
                break;
            case MenuItems.Search:
                item.Color = "#B7D433";
                item.RollOverColor = "#C6ED17";
                item.PressedColor = "#C6ED17";
                break;
            case MenuItems.New:
            case MenuItems.Help:
                item.Color = "#FF8500";
                item.RollOverColor = "#FFA300";
                item.PressedColor = "#FFA300";
                break;
            case MenuItems.Account:
                item.Color = "#47C8F5";
                item.RollOverColor = "#89E1FF";
                item.PressedColor = "#89E1FF";
                break;
            case MenuItems.Reports:
            case MenuItems.Templates:
            {
                item.Color = "#FFC520";
                item.RollOverColor = "#FFE139";
                item.PressedColor = "#FFE139";
                break;
            }
            default:
                break;
        }
    }

    /// <summary>
    /// The callback handed to every menu item; it only forwards the key.
    /// </summary>
    private Task OnMenuItemSelected(IMenuItem<MenuItems> item)
    {
        var key = item.Key;
        return SelectMenuItem(key);
    }

    private async Task SelectMenuItem(MenuItems key)
    {
        // Hiding the menu first also refreshes the account text through the IsMenuVisible setter.
        IsMenuVisible = false;
        try
        {
            await ShowScreen(key);
        }
        finally
        {
            // Prevent double-navigation: keep the **navigation** strictly separated from selection.
            // So instead of updating `SelectedMenuItem`,
            // entrust subsequent code to update it to a value appropriate for the situation.
            SyncMenuWithScreenStack();
        }
    }

    private Task OnQuickActionSelected(IMenuItem<MenuItems> item)
    {
        var key = item.Key;
        return SelectQuickAction(key);
    }

    private async Task SelectQuickAction(MenuItems key)
    {
        IsMenuVisible = false;
        // Any key that was never added gets a warning naming it instead of throwing.
        var quickAction = _quickActionItemsSource.Lookup(key);
        if (!quickAction.HasValue)
        {
            await UserNotification.ShowWarning(
                string.Format(StringResources.MainMenu_QuickActionNotAvailableFormat, key),
                StringResources.MainMenu_NotImplemented);
            return;
        }

        await quickAction.Value.Action.Invoke();
    }

    private async Task ShowScreen(MenuItems menuItem)
    {
        // Account does not change screens; it opens the account menu through a service resolved
        // from the container, and SelectMenuItem still resyncs afterwards.
        if (menuItem == MenuItems.Account)
        {
            await _app.Ioc.Get<INotificationService>().ShowUserAccountMenu();
            return;
        }

        var matchingEntry = _menuItemsSource.Lookup(menuItem);
        if (!matchingEntry.HasValue)
        {
            await UserNotification.ShowWarning(
                string.Format(StringResources.MainMenu_ScreenNotAvailableFormat, menuItem),
                StringResources.MainMenu_NotImplemented);
            return;
        }

        // If menu item corresponds to current screen of menu view, do not change shown screen.
        var currentScreen = FindRootMessage();
        // currentScreen is assumed non-null here. Example: stack [Home, a detail screen] and the
        // user picks Home: the matcher succeeds and Count is 2, so a prompt offers to go back;
        // with only one screen nothing happens.
        if (matchingEntry.Value.MessageMatcher(currentScreen!))
        {
            // Changing the screen causes the current navigation history to be erased,
            // so when changing screens in this way we must always compensate to keep the app in a valid state.
            // Always at least one screen (e.g. different one) should be changed.
            if (_navigation.Stack.Count > 1)
            {
                // Hidden items are not in Menu, so their enum name is used instead of their text.
                var menuItemName = Menu.FirstOrDefault(m => m.Key == menuItem)?.Text ??
                                   menuItem.ToString();
                await UserNotification.ShowSuccess(
                    string.Format(StringResources.MainMenu_ReturnToScreenFormat, menuItemName),
                    StringResources.MainMenu_NavigateBackToRoot,
                    NotificationAction.ForAction(
                        () => ShowScreen(matchingEntry).SafeFireAndForget(),
                        StringResources.NavigateBack,
                        isDefaultAction: true
                    ),
                    NotificationAction.NoOp(StringResources.Cancel)
                );
            }

            return;
        }

        // The root differs from the chosen item, so the new root screen is shown.
        await ShowScreen(matchingEntry);
    }

    private async Task ShowScreen(Optional<MenuEntry> matchingEntry)
    {
        // .Value assumes HasValue; both callers only pass an entry that the lookup found.
        var screenChangeMessage = matchingEntry.Value.MessageCreator();
        // Changing the screen causes the current navigation history to be erased.
        // Because of this, when navigating,
        // only the root screen should be passed to avoid irregular navigation history state.
        await screenChangeMessage.Show().ConfigureAwait(false);
        // ConfigureAwait(false) may resume off the UI thread; the flags read here come from any
        // ScreenChanged resync that ran during Show, because SelectMenuItem's own resync happens
        // later.
        if (SelectedMenuItem?.Key == MenuItems.Home)
        {
            CleanMainViewContext();
        }
    }

    private ScreenChangeMessage? FindRootMessage()
    {
        // The first stack element is the reference screen; CurrentScreen is used only when the
        // stack is empty.
        return _navigation.Stack.FirstOrDefault()
               ?? _navigation.CurrentScreen;
    }

    private void CleanMainViewContext()
    {
        // Clears the view contexts marked CleanOnMain, and only after the Home screen was shown.
        ViewContextHub.CleanViewContext(this, ViewContext.CleanOnMain);
    }
    
    /// <summary>
    /// Key repeats MenuItem.Key so the cache can index entries without reaching into the item.
    /// </summary>
    private record MenuEntry(
        MenuItems Key,
        MenuItem<MenuItems> MenuItem,
        Func<ScreenChangeMessage> MessageCreator,
        Func<ScreenChangeMessage, bool> MessageMatcher
    );

    private record QuickActionEntry(
        MenuItems Key,
        MenuItem<MenuItems> MenuItem,
        Func<Task> Action
    );
}
