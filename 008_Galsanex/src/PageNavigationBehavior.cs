using GalaSoft.MvvmLight;
using Mvvm.Core;
using Rg.Plugins.Popup.Pages;
using System;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Views.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using MvvmScreenRequestType = Mvvm.Core.ScreenRequestType;

namespace Galsanex
{
	/// <summary>
	/// Attached to a Page to track visibility and first appearance, and to wire the page to its
	/// navigation completion.
	/// </summary>
	public sealed class PageNavigationBehavior : Behavior<Page>
	{
		public static readonly BindableProperty HasAppearedOnceProperty = BindableProperty.CreateAttached("HasAppearedOnce",
			typeof(bool),
			typeof(PageNavigationBehavior),
			false);

		public static readonly BindableProperty IsVisibleProperty = BindableProperty.CreateAttached("IsVisible",
			typeof(bool),
			typeof(PageNavigationBehavior),
			false);

		/// <summary>
		/// Read-only key: only this behavior sets the flag, and it is pushed to bindings one way to
		/// source.
		/// </summary>
		public static readonly BindablePropertyKey NavigationAttachedPropertyKey = BindableProperty.CreateAttachedReadOnly("NavigationAttached",
			typeof(bool),
			typeof(PageNavigationBehavior),
			false,
			BindingMode.OneWayToSource);

		public static readonly BindableProperty CompletionProperty = BindableProperty.CreateAttached("Completion",
			typeof(NavigationCompletion),
			typeof(PageNavigationBehavior),
			null,
			propertyChanged: WhenCompletionChanges);

		public static readonly BindableProperty DisableReshowOnDisappearedProperty = BindableProperty.CreateAttached(
			"DisableReshowOnDisappeared",
			typeof(bool),
			typeof(PageNavigationBehavior),
			false);

		public static readonly BindableProperty NeedsToBeReshownProperty = BindableProperty.CreateAttached(
			"NeedsToBeReshown",
			typeof(bool),
			typeof(PageNavigationBehavior),
			false);

		public static readonly BindableProperty CallOnAppearingAndOnAppearedEveryTimeProperty = BindableProperty.CreateAttached(
			"CallOnAppearingAndOnAppearedEveryTime",
			typeof(bool),
			typeof(PageNavigationBehavior),
			false);

		public static readonly BindableProperty NavigatorProperty = BindableProperty.CreateAttached("Navigator",
			typeof(ShellBase),
			typeof(PageNavigationBehavior),
			null);

		/// <summary>
		/// Shared by every page, and set once for the platform.
		/// </summary>
		private static IPlatformOffsets PlatformOffsets;

		/// <summary>
		/// Retourne le Completion assigné sur ce bindable page.
		/// </summary>
		/// <param name="bindableObject">The target bindable.</param>
		public static NavigationCompletion GetCompletion(BindableObject bindableObject)
		{
			return (NavigationCompletion) bindableObject.GetValue(CompletionProperty);
		}

		/// <summary>
		/// Retourne si le <see cref="Page"/> doit être réaffiché à la prochaine
		/// apparition de la <see cref="Page"/>.
		/// </summary>
		/// <param name="bindableObject">The target bindable.</param>
		public static bool GetNeedsToBeReshown(BindableObject bindableObject)
		{
			return (bool) bindableObject.GetValue(NeedsToBeReshownProperty);
		}

		/// <summary>
		/// Retourne une valeur indiquant si la réouverture de la page est
		/// désactivée après sa disparition.
		/// </summary>
		/// <param name="bindableObject">The target bindable.</param>
		public static bool GetDisableReshowOnDisappeared(BindableObject bindableObject)
		{
			return (bool) bindableObject.GetValue(DisableReshowOnDisappearedProperty);
		}

		/// <summary>
		/// Retourne une valeur indiquant si la page est déjà apparue au moins une fois.
		/// </summary>
		/// <param name="bindableObject">The target bindable.</param>
		public static bool GetHasAppearedOnce(BindableObject bindableObject)
		{
			return (bool) bindableObject.GetValue(HasAppearedOnceProperty);
		}

		/// <summary>
		/// Returns whether the provided page is currently visible.
		/// </summary>
		/// <param name="bindableObject"> The target bindable. </param>
		public static bool GetIsVisible(BindableObject bindableObject)
		{
			return (bool) bindableObject.GetValue(IsVisibleProperty);
		}

		/// <summary>
		/// Returns whether the navigation behavior is attached to the provided page.
		/// </summary>
		/// <param name="bindableObject"> The target bindable. </param>
		public static bool GetNavigationAttached(BindableObject bindableObject)
		{
			return (bool) bindableObject.GetValue(NavigationAttachedPropertyKey.BindableProperty);
		}

		/// <summary>
		/// Retourne une valeur indiquant si OnAppearing et OnAppeared doivent être
		/// appelés à chaque apparition de la page.
		/// </summary>
		/// <param name="bindableObject">The target bindable.</param>
		public static bool GetCallOnAppearingAndOnAppearedEveryTime(BindableObject bindableObject)
		{
			return (bool) bindableObject.GetValue(CallOnAppearingAndOnAppearedEveryTimeProperty);
		}

		public static double GetTopNavigationBarOffset(Page page)
		{
			ShellBase shell = GetNavigator(page);

			NavigationPage navigationPage = page.FindNavigationPage();

			// Pages outside a NavigationPage have no navigation bar offset.
			if (navigationPage is null)
			{
				return 0;
			}

			if (shell is not null)
			{
				// Check parent page if popup has toolbar hidden
				Page targetPage = page is PopupPage
					? shell.GetNavigationStack().Reverse().SkipWhile((p) => p is PopupPage).FirstOrDefault()
					: page;

				if (targetPage is not null && !NavigationPage.GetHasNavigationBar(targetPage))
				{
					return 0;
				}
			}

			// Zero until SetPlaformOffsets has been called.
			return PlatformOffsets?.TopNavigationBar ?? 0;
		}

		public static double GetTopStatusBarOffset(Page page)
		{
			// Only sheet pages are offset by the status bar.
			if (page is not SheetPage)
			{
				return 0;
			}

			return PlatformOffsets?.TopStatusBar ?? 0;
		}

		internal static async Task ClosePopup(PopupPage popup)
		{
			NavigationCompletion completion = GetCompletion(popup);

			// Closing is skipped when the navigator is not a GalsanexNavigator, when there is no
			// completion or message, when back is prevented, or when the popup is not showing.
			if (GetNavigator(popup) is not GalsanexNavigator shell
				|| completion is null
				|| completion.Message is null
				|| completion.Message.IsBackPrevented
				|| !completion.Message.IsShowing)
			{
				return;
			}

			// In progress
			if (completion.Message.IsHideRequested)
			{
				return;
			}

			// Check auto close allowed
			if (completion.Message.GetViewModel() is IScreenViewModel viewModel
				&& viewModel.CanNavigateBack())
			{
				BackNavigationArgs args = new BackNavigationArgs();
				await viewModel.OnNavigateBack(args);

				// Reject
				if (args.Handled)
				{
					return;
				}
			}

			await completion.Message.Hide();
		}

		/// <summary>
		/// Permet de retourner le <see cref="ShellBase"/> assigné sur cet bindable.
		/// </summary>
		/// <param name="bindableObject">The target bindable.</param>
		public static ShellBase GetNavigator(BindableObject bindableObject)
		{
			return (ShellBase) bindableObject.GetValue(NavigatorProperty);
		}

		/// <summary>
		/// Permet de définir le complétion associé à la page.
		/// </summary>
		/// <param name="bindableObject">The target bindable.</param>
		/// <param name="location">Value to set.</param>
		public static void SetCompletion(BindableObject bindableObject, NavigationCompletion location)
		{
			bindableObject.SetValue(CompletionProperty, location);
		}

		/// <summary>
		/// Indique si la réouverture de la page doit être désactivée après sa disparition.
		/// </summary>
		/// <param name="bindableObject">The target bindable.</param>
		/// <param name="value">Value to set.</param>
		public static void SetDisableReshowOnDisappeared(BindableObject bindableObject, bool value)
		{
			bindableObject.SetValue(DisableReshowOnDisappearedProperty, value);
		}

		/// <summary>
		/// Permet de définir si la page doit être réaffiché à la prochaine
		/// apparition de la page.
		/// </summary>
		/// <param name="bindableObject">The target bindable.</param>
		/// <param name="value">Value to set.</param>
		public static void SetNeedsToBeReshown(BindableObject bindableObject, bool value)
		{
			bindableObject.SetValue(NeedsToBeReshownProperty, value);
		}

		public static void SetHasAppearedOnce(BindableObject bindableObject, bool value)
		{
			bindableObject.SetValue(HasAppearedOnceProperty, value);
		}

		public static void SetIsVisible(BindableObject bindableObject, bool value)
		{
			bindableObject.SetValue(IsVisibleProperty, value);
		}

		/// <summary>
		/// Permet de définir le <see cref="ShellBase"/> associé à la page.
		/// </summary>
		/// <param name="bindableObject">The target bindable.</param>
		/// <param name="value">Value to set.</param>
		public static void SetNavigator(BindableObject bindableObject, ShellBase value)
		{
			bindableObject.SetValue(NavigatorProperty, value);
		}

		public static void SetPlaformOffsets(IPlatformOffsets platformOffsets)
		{
			PageNavigationBehavior.PlatformOffsets = platformOffsets;
		}

		private static async void OnAppearing(object sender, EventArgs e)
		{
			if (sender is not Page page)
			{
				return;
			}

			// Marked visible before the await, so the navigator sees the page as visible while it
			// handles it.
			SetIsVisible(page, true);

			if (GetNavigator(page) is GalsanexNavigator shell)
			{
				await shell.HandleAppearingPage(page).ConfigureAwait(false);
			}

			// Set only after the navigator has handled the page, so HasAppearedOnce is still false
			// during the first appearance.
			SetHasAppearedOnce(page, true);
		}

		private static void OnDisappearing(object sender, EventArgs e)
		{
			if (sender is not Page page)
			{
				return;
			}

			SetIsVisible(page, false);
		}

		private static void SetNavigationAttached(BindableObject bindableObject, bool value)
		{
			bindableObject.SetValue(NavigationAttachedPropertyKey, value);
		}

		private static void WhenCompletionChanges(BindableObject bindable, object oldValue, object newValue)
		{
			if (bindable is not Page page)
			{
				return;
			}

			// The same completion instance needs no rewiring.
			if (oldValue == newValue)
			{
				return;
			}

			if (newValue is NavigationCompletion c)
			{
				// Presentation is never animated. A modal request gives NotAnimated | Modal.
				PresentationMode presentationMode = PresentationMode.NotAnimated;
				var viewModel = c.Message.GetViewModel();

				// Assigned only when different, so bindings are not re-evaluated needlessly.
				if (page.BindingContext != viewModel)
				{
					page.BindingContext = viewModel;
				}

				// A request that blocks both back and navigation is shown modally even if its type
				// is not Modal.
				bool forceModal = c.Message.IsBackPrevented && c.Message.IsNavigationPrevented;
				bool isModal = forceModal || c.Message.Type == MvvmScreenRequestType.Modal;

				// Activation du mode modal
				if (isModal)
				{
					presentationMode |= PresentationMode.Modal;
				}

				// You can't prevent close the popup
				if (page is PopupPage popupPage
					&& popupPage.CloseWhenBackgroundIsClicked)
				{
					// Turn off the plugin's own background close and route taps through
					// ClosePopup, so back prevention and the view model can veto closing. Because
					// the flag is now false, a later completion change skips this branch and never
					// subscribes the handler twice.
					popupPage.CloseWhenBackgroundIsClicked = false;
					popupPage.BackgroundClicked += WhenPopupBackgroundIsClicked;
				}

				Shell.SetPresentationMode(page, presentationMode);
			}
			else
			{
				// Clearing the completion also detaches the view model and the background tap
				// handler.
				page.BindingContext = null;

				if (page is PopupPage popupPage)
				{
					popupPage.BackgroundClicked -= WhenPopupBackgroundIsClicked;
				}
			}
		}

		private static async void WhenPopupBackgroundIsClicked(object sender, EventArgs e)
		{
			if (sender is not PopupPage page)
			{
				return;
			}

			// Taps pass through a transparent background, so they must not close the popup.
			if (page.BackgroundInputTransparent)
			{
				return;
			}

			await ClosePopup(page).ConfigureAwait(false);
		}

		protected override void OnAttachedTo(Page bindable)
		{
			base.OnAttachedTo(bindable);
			bindable.Appearing += OnAppearing;
			bindable.Disappearing += OnDisappearing;
			SetNavigationAttached(bindable, true);
		}

		protected override void OnDetachingFrom(Page bindable)
		{
			bindable.Appearing -= OnAppearing;
			bindable.Disappearing -= OnDisappearing;
			base.OnDetachingFrom(bindable);
			SetNavigationAttached(bindable, false);
		}

	}
}
