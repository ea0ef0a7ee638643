/*
 * Keeps one Xamarin.Forms NavigationPage per route host and switches between them, saving each
 * host's popup stack when it is left and restoring it when it returns. ChangeRouteHost looks up or
 * builds the target host's NavigationPage, records the outgoing host, maintains a back stack of
 * hosts, and then, on the main thread, clears the popups, raises NavigationPageChanged and
 * re-pushes the saved popups. PushPage, PopPage and RemovePage send pages to the popup, modal or
 * regular stack based on the page type and presentation mode. HandleBackButton falls back to
 * walking the host stack when the base class does not handle the back press.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorroMex.Logging;
using Mvvm.Core;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Galsanex.Views.Behaviors;
using Galsanex.Views.Pages;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using iOSSpecific = Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace Galsanex
{
	public abstract class NavigationPageShell : ShellBase
	{
		/// <summary>
		/// Set once, by the first successful host switch, and used as the fallback destination when
		/// the host back stack empties.
		/// </summary>
		private RouteHost? _homeRouteHost;

		/// <summary>
		/// Keyed by Uri.Host. An entry is written only for the outgoing host when switching away,
		/// so a newly built host is cached only after it is first left.
		/// </summary>
		private readonly Dictionary<string, RouteHost> _routeHosts = new();
		/// <summary>
		/// Order of visited hosts for back navigation; the home host is not added while this list
		/// is empty.
		/// </summary>
		private readonly List<RouteHost> _routeHostStack = new();

		protected NavigationPageShell(ILogger logger) : base(logger) { }

		public NavigationPage NavigationPage
		{
			get;
			private set;
		}

		private INavigation Navigation => NavigationPage?.Navigation;

		public event EventHandler? NavigationPageChanged;

		/// <summary>
		/// Concatenated as regular, modal, then popup pages, so the last element is the topmost
		/// visible page; empty sequences stand in for stacks that do not exist before a
		/// NavigationPage is set.
		/// </summary>
		public override IReadOnlyList<Page> GetNavigationStack()
		{
			IEnumerable<Page> GetPopupStack() => PopupNavigation.Instance.PopupStack;
			IEnumerable<Page> GetModalStack() => Navigation?.ModalStack ?? Array.Empty<Page>();
			IEnumerable<Page> GetPageStack() => Navigation?.NavigationStack ?? Array.Empty<Page>();

			return GetPageStack().Concat(GetModalStack().ToArray()).Concat(GetPopupStack().ToArray()).ToList();
		}

		protected override async Task ChangeRouteHost(NavigationRequest request)
		{
			var routeHostUri = request.Location;

			// Only the host part of the location selects the NavigationPage, so locations sharing
			// a host reuse the same one.
			if (!_routeHosts.TryGetValue(routeHostUri.Host, out var routeHost))
			{
				var navigationPage = await Device.InvokeOnMainThreadAsync(() =>
				{
					var rootPage = CreatePageForRoute(request, NavigationPlan.Create(null, routeHostUri, Array.Empty<Page>()));
					return CreateNavigationPage(rootPage, routeHostUri.Host);
				}).ConfigureAwait(false);

				routeHost = new(routeHostUri.Host, navigationPage, Array.Empty<PopupPage>());
			}

			// Switching to the already active host does nothing, including no popup reshuffle and
			// no event.
			if (NavigationPage == routeHost.NavigationPage)
			{
				return;
			}

			_homeRouteHost ??= routeHost;

			// Navigation is null only before the first switch, when there is no outgoing host to
			// save and no back stack to update.
			if (Navigation != null)
			{
				var currentHost = CurrentLocation.Host;
				// Snapshots the current global popup stack so it can be re-pushed when this host
				// is shown again.
				_routeHosts[currentHost] = new(currentHost, NavigationPage, PopupNavigation.Instance.PopupStack.ToList());

				if (_routeHostStack.Count > 0)
				{
					// Removing an existing entry moves the target to the top instead of
					// duplicating it; for example, with [A,B], switching back to A gives [B,A].
					var matching = _routeHostStack.FirstOrDefault(r => r.NavigationPage == routeHost.NavigationPage);
					if (matching is not null)
					{
						_routeHostStack.Remove(matching);
					}
				}

				// Example: with an empty stack, going home adds nothing, while home→A gives [A];
				// once the stack is non-empty, even the home host is appended.
				if (_routeHostStack.Count > 0 || routeHost.NavigationPage != _homeRouteHost.NavigationPage)
				{
					_routeHostStack.Add(routeHost);
				}
			}

			// Assigned before the main-thread block so Navigation already refers to the new host
			// when the popups are restored.
			NavigationPage = routeHost.NavigationPage;

			await Device.InvokeOnMainThreadAsync(async () =>
			{
				// Popups live in the global PopupNavigation rather than per NavigationPage, so the
				// outgoing host's popups, already saved above, must be removed.
				if (PopupNavigation.Instance.PopupStack.Count > 0)
				{
					await PopupNavigation.Instance.PopAllAsync(false).ConfigureAwait(true);
				}

				NavigationPageChanged?.Invoke(this, EventArgs.Empty);

				if (!PageNavigationBehavior.GetIsVisible(NavigationPage.RootPage))
				{
					NavigationPage.RootPage.SendAppearing();
				}

				// Re-pushed bottom to top without animation, rebuilding the saved order.
				foreach (var popup in routeHost.Popups)
				{
					await PopupNavigation.Instance.PushAsync(popup, false).ConfigureAwait(true);
				}
			}).ConfigureAwait(false);
		}

		/// <summary>
		/// Pops whichever page is topmost across all three stacks; a popup takes precedence over
		/// the modal flag, and animation happens only when the completion message requests one
		/// other than None.
		/// </summary>
		protected override Task<Page> PopPage() => Device.InvokeOnMainThreadAsync(async () =>
		{
			var currentPage = GetNavigationStack().LastOrDefault();
			var presentationMode = currentPage is not null ? Shell.GetPresentationMode(currentPage) : default(PresentationMode?);
			var completion = PageNavigationBehavior.GetCompletion(currentPage);
			var modal = presentationMode?.HasFlag(PresentationMode.Modal) ?? false;
			var animate = completion?.Message != null && completion.Message.Animation != AnimationType.None;

			if (currentPage is IPreparablePage preparablePage)
			{
				preparablePage.PrepareToHide(completion?.Message);
			}

			if (currentPage is PopupPage popupPage)
			{
				return await PopPage(async () =>
				{
					await PopupNavigation.Instance.PopAsync(animate).ConfigureAwait(true);
					return popupPage;
				}).ConfigureAwait(false);
			}
			else if (modal)
			{
				return await PopPage(() => Navigation.PopModalAsync(animate)).ConfigureAwait(false);
			}

			return await PopPage(() => Navigation.PopAsync(animate)).ConfigureAwait(false);
		});

		/// <summary>
		/// Runs the supplied pop and then sends Disappearing only for a page marked visible; a null
		/// result is passed through.
		/// </summary>
		private static async Task<Page> PopPage(Func<Task<Page>> popOperation)
		{
			var page = await popOperation.Invoke().ConfigureAwait(true);

			if (page is not null && PageNavigationBehavior.GetIsVisible(page))
			{
				page.SendDisappearing();
			}

			return page;
		}

		/// <summary>
		/// Popups may be pushed over anything, but a modal page is refused while a popup is shown,
		/// and a regular screen is refused while a popup or modal page is shown, each with an
		/// InvalidOperationException.
		/// </summary>
		protected override Task PushPage(Page page) => Device.InvokeOnMainThreadAsync(async () =>
		{
			var presentationMode = Shell.GetPresentationMode(page);
			var completion = PageNavigationBehavior.GetCompletion(page);
			var isModal = presentationMode.HasFlag(PresentationMode.Modal);
			var animate = completion?.Message != null && completion.Message.Animation != AnimationType.None;

			if (page is IPreparablePage preparablePage)
			{
				preparablePage.PrepareToShow(completion?.Message);
			}

			if (page is PopupPage popupPage)
			{
				await Navigation.PushPopupAsync(popupPage, animate).ConfigureAwait(true);
			}
			else if (isModal)
			{
				if (PopupNavigation.Instance.PopupStack.Count > 0)
				{
					var visiblePopup = PopupNavigation.Instance.PopupStack.LastOrDefault();
					var message = $"Pushing page for route {GetRouteName(page)} is not allowed because it is a modal and a popup page for route {GetRouteName(visiblePopup)} is visible";
					throw new InvalidOperationException(message);
				}

				await Navigation.PushModalAsync(page, animate).ConfigureAwait(true);
			}
			else
			{
				if (PopupNavigation.Instance.PopupStack.Count > 0)
				{
					var visiblePopup = PopupNavigation.Instance.PopupStack.LastOrDefault();
					var message = $"Pushing page for route {GetRouteName(page)} is not allowed because it is a screen and a popup page for route {GetRouteName(visiblePopup)} is visible";
					throw new InvalidOperationException(message);
				}

				if (Navigation.ModalStack.Count > 0)
				{
					var visibleModal = Navigation.ModalStack.LastOrDefault();
					var message = $"Pushing page for route {GetRouteName(page)} is not allowed because it is a screen and a modal page for route {GetRouteName(visibleModal)} is visible";
					throw new InvalidOperationException(message);
				}

				await Navigation.PushAsync(page, animate).ConfigureAwait(true);
			}

			// Appearing is sent only if the behavior has not already marked the page visible,
			// avoiding a duplicate event.
			if (!PageNavigationBehavior.GetIsVisible(page))
			{
				page.SendAppearing();
			}
		});

		private NavigationPage CreateNavigationPage(Page rootPage, string hostName)
		{
			var navigationPage = new NavigationPage(rootPage)
			{
				AutomationId = "NavigationRoot" + hostName
			};
			navigationPage.Behaviors.Add(new NavigationBarTintBehavior());
			iOSSpecific.NavigationPage.SetStatusBarTextColorMode(navigationPage.On<iOS>(), iOSSpecific.StatusBarTextColorMode.MatchNavigationBarTextLuminosity);

			// Registers this shell as the navigator on the new NavigationPage through
			// PageNavigationBehavior.
			PageNavigationBehavior.SetNavigator(navigationPage, this);

			return navigationPage;
		}

		protected Task RemovePage(Page? page) => Device.InvokeOnMainThreadAsync(async () =>
		{
			var presentationMode = Shell.GetPresentationMode(page);
			var isModal = presentationMode.HasFlag(PresentationMode.Modal);

			// The last page before the target in the combined stack is the one directly beneath
			// it; for a bottom page this is null and no reshow is flagged.
			var wasFirstPopover = GetNavigationStack()
				.TakeWhile(p => p != page)
				.LastOrDefault();

			if (wasFirstPopover is not null)
			{
				var completion = PageNavigationBehavior.GetCompletion(page);

				if (page.PageCloseCausesReshow(completion))
				{
					PageNavigationBehavior.SetNeedsToBeReshown(wasFirstPopover, true);
				}
			}

			// Chooses the cheapest removal: a pop when the page is on top of its stack, otherwise
			// a removal from the middle, always without animation.
			if (page is PopupPage popupPage)
			{
				if (PopupNavigation.Instance.PopupStack.LastOrDefault() == popupPage)
				{
					await Navigation.PopPopupAsync(false).ConfigureAwait(false);
				}
				else
				{
					await Navigation.RemovePopupPageAsync(popupPage, false).ConfigureAwait(false);
				}
			}
			else if (isModal && Navigation.ModalStack.LastOrDefault() == page)
			{
				await PopPage(() => Navigation.PopModalAsync(false)).ConfigureAwait(false);
			}
			else if (Navigation.NavigationStack.LastOrDefault() == page)
			{
				await PopPage(() => Navigation.PopAsync(false)).ConfigureAwait(false);
			}
			else
			{
				await PopPage(() =>
				{
					Navigation.RemovePage(page);
					return Task.FromResult(page);
				}).ConfigureAwait(false);
			}
		});

		/// <summary>
		/// The base class gets the first chance; only unhandled presses fall through to host back
		/// navigation.
		/// </summary>
		public override async Task<bool> HandleBackButton()
		{
			var handled = await base.HandleBackButton().ConfigureAwait(false);
			if (handled)
			{
				return true;
			}

			if (_routeHostStack.Count < 1)
			{
				return false;
			}

			// Drops the current host; for example, [A,B] becomes [A] and navigation goes to A,
			// while [B] becomes empty and navigation goes home.
			_routeHostStack.RemoveAt(_routeHostStack.Count - 1);

			RouteHost routeHost;
			// If only the home host remains, the stack is cleared so that going home leaves the
			// empty-stack state used by ChangeRouteHost.
			if (_routeHostStack.Count == 1 && _routeHostStack[0].NavigationPage == _homeRouteHost.NavigationPage)
			{
				_routeHostStack.Clear();
				routeHost = _homeRouteHost;
			}
			else
			{
				routeHost = _routeHostStack.LastOrDefault() ?? _homeRouteHost;
			}

			var host = GalsanexRoute.CreateAbsoluteUri(routeHost.Host);
			var request = new NavigationRequest(host);
			var handledRequest = await Navigate(request).ConfigureAwait(false);

			if (!handledRequest)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Popups holds the popup stack captured when the host was last left.
		/// </summary>
		private record RouteHost(string Host, NavigationPage NavigationPage, IReadOnlyList<PopupPage> Popups);

		/// <summary>
		/// Used in the exception messages, with "Unknown" for null and the page type name when no
		/// route is attached.
		/// </summary>
		internal static string GetRouteName(Page? p)
		{
			if (p is null)
			{
				return "Unknown";
			}

			var completion = PageNavigationBehavior.GetCompletion(p);
			return completion?.Route != null ? completion.Route.RouteName : p.GetType().Name;
		}
	}
}
