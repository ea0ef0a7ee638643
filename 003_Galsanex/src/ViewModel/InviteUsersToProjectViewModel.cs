/*
 * A screen view model for picking people to invite to a cloud project. On appearing, it stores the
 * project name and starts a background load. The load refreshes the active account, queries users
 * for each distinct subscription in its license assignments, removes duplicates and wraps each
 * user in a selectable item. `_allUsers` holds every item and its selection state. `FilteredUsers`
 * is the visible subset built from `SearchText` and `FilterSelected`, and each change to either
 * reruns `FilterUsers`. A typed address can be checked and added as a preselected user, and
 * confirming copies every selected item into the message before hiding the screen.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Exceptions;
using DorneBex.Licensing.Model;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;
using Galsanex.Services;

namespace Galsanex.ViewModel;

public class InviteUsersToProjectViewModel(
	IApplication app,
	IAccountManager accountManager,
	ICloudProjectManager cloudProjectManager,
	ICloudProjectUsersManager cloudProjectUsersManager,
	ILogger logger
) : ScreenViewModel<InviteUsersToProjectMessage>
{
	private static readonly Regex EmailValidationRegex = new(@"^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}$", RegexOptions.Compiled);

	private readonly IApplication _app = app;
	private readonly IAccountManager _accountManager = accountManager;
	private readonly ICloudProjectManager _cloudProjectManager = cloudProjectManager;
	private readonly ICloudProjectUsersManager _cloudProjectUsersManager = cloudProjectUsersManager;
	private readonly ILogger _logger = logger;

	private AsyncRelayCommand? _cancelCommand;
	private AsyncRelayCommand? _addUserByEmailCommand;
	private AsyncRelayCommand? _selectOkCommand;
	private AsyncRelayCommand? _toggleBulkSelectionCommand;

	/// <summary>
	/// Stays null until the background load finishes, and the commands that dereference it with `!`
	/// rely on that load having completed.
	/// </summary>
	private List<CloudUserItem>? _allUsers;
	private ObservableCollection<CloudUserItem>? _filteredUsers;
	private bool _isAddingUser;
	private string? _currentUserEmail;
	private string? _projectName;
	private bool _filterSelected;
	private string? _searchText;
	private bool _isBusy;

	public string? ProjectName
	{
		get => _projectName;
		private set => SetProperty(ref _projectName, value);
	}

	public bool FilterSelected
	{
		get => _filterSelected;
		set
		{
			if (SetProperty(ref _filterSelected, value))
			{
				FilterUsers();
			}
		}
	}

	public string? SearchText
	{
		get => _searchText;
		set
		{
			if (SetProperty(ref _searchText, value))
			{
				FilterUsers();
			}
		}
	}

	public ObservableCollection<CloudUserItem>? FilteredUsers
	{
		get => _filteredUsers;
		set => SetProperty(ref _filteredUsers, value);
	}

	/// <summary>
	/// Counts across every user, not only the visible ones, so selections hidden by the search are
	/// included.
	/// </summary>
	public int NumberOfSelectedUsers => _allUsers?.Where(x => x.IsSelected).Count() ?? 0;

	/// <summary>
	/// True when a non-blank search matches nobody, which offers the typed text as an address to
	/// add.
	/// </summary>
	public bool ShowAddUserByEmail => !string.IsNullOrWhiteSpace(this.SearchText) && this.FilteredUsers?.Any() != true;

	public bool HasSelected => this.NumberOfSelectedUsers > 0;

	/// <summary>
	/// A null `FilteredUsers` gives false here, because the lifted negation of a null `Any()` stays
	/// null and null never equals true.
	/// </summary>
	public bool ShowEmptyMessage => string.IsNullOrWhiteSpace(this.SearchText) && !this.FilteredUsers?.Any() == true;

	/// <summary>
	/// True only when some rows are visible and no user in the full list is unselected. A null
	/// `_allUsers` makes the comparison false.
	/// </summary>
	public bool ShowSelectNone => this.FilteredUsers?.Any() == true && this._allUsers?.Any(x => !x.IsSelected) == false;

	public bool ShowSelectionToggle => string.IsNullOrWhiteSpace(this.SearchText) && this._allUsers?.Any() == true;

	/// <summary>
	/// Each command is created on first read and reused afterwards.
	/// </summary>
	public AsyncRelayCommand AddUserByEmailCommand => this._addUserByEmailCommand ??= new(AddUserByEmail);

	public AsyncRelayCommand CancelCommand => this._cancelCommand ??= new(Cancel);

	public AsyncRelayCommand SelectOkCommand => this._selectOkCommand ??= new(SelectOk);

	public AsyncRelayCommand ToggleBulkSelectionCommand => this._toggleBulkSelectionCommand ??= new(ToggleBulkSelection);

	public bool IsBusy
	{
		get => _isBusy;
		set => SetProperty(ref _isBusy, value);
	}

	private async Task SelectOk()
	{
		// All selected users are returned, including those hidden by the search.
		this.Message.SelectedUsers = [.. this._allUsers!.Where(x => x.IsSelected)];
		await this.Message.TryHide();
	}

	public override Task OnAppearing(InviteUsersToProjectMessage message)
	{
		this.ProjectName = message.ProjectName;
		// Not awaited, so `OnAppearing` returns before any users have loaded.
		this.TryFetchSubscriptionUsers();

		return base.OnAppearing(message);
	}

	private void TryFetchSubscriptionUsers()
	{
		this.IsBusy = true;
		Task.Run(async () =>
		{
			var progress = new ProgressMessage(StringResources.InviteUsers_LoadingUsers);
			var users = new List<Services.CloudUser>();

			try
			{
				await progress.Show().ConfigureAwait(false);

				// The account refresh runs inside the try block, so a failure reaches the error
				// handling below.
				var userAccounts = await this.GetAvailableSubscriptions();

				Exception? exception = null;
				// An `HttpRequestException` from one subscription is logged and that subscription
				// skipped. Any other exception leaves the loop for the outer catch.
				foreach (var account in userAccounts)
				{
					try
					{
						var result = await this._cloudProjectUsersManager.GetSubscriptionUsers(account);
						users.AddRange(result);
					}
					catch (HttpRequestException e)
					{
						this._logger.LogWarning(e, "Failed to get users in subscription");
						exception ??= e; // Store the first exception
					}
				}

				// Remove duplicate users (users can exist in multiple subscriptions)
				users = [.. users.Distinct()];

				// The warning appears only when nothing loaded and at least one request failed. A
				// partial failure is only logged, and an account with no subscriptions ends with
				// an empty list and no message.
				if (users.Count == 0 && exception != null)
				{
					await ToastNotification.ShowWarning(StringResources.InviteUsers_FailedToLoadOrganizationUsers);
				}
			}
			catch (Exception ex)
			{
				this._logger.LogError(ex, "Failed to load subscription users");
				await ToastNotification.ShowError(StringResources.InviteUsers_FailedToFindOrganizationUsers);
			}
			finally
			{
				// Runs for every outcome. Because both catches swallow the error, the list below
				// is still built, so `_allUsers` becomes empty rather than staying null.
				await progress.TryHide().ConfigureAwait(false);

				this.IsBusy = false;
			}

			// Build user list and listen for changes.
			this._allUsers = users.Any() ? [.. users.Select(x => new CloudUserItem(x, this.UpdateSelection))] : [];
			// Each item gets `UpdateSelection` as its callback. This first list is ordered by
			// display name only, while later rebuilds in `FilterUsers` put external users first.
			this.FilteredUsers = [.. this._allUsers.OrderBy(x => x.User.DisplayName)];

			this.NotifyUIOfChanges();
		}).SafeFireAndForget(this._logger);
	}

	private async Task<IReadOnlyList<string>> GetAvailableSubscriptions()
	{
		var account = await this._accountManager.RefreshActiveUserAccount();

		// The subscription ids are deduplicated, so a subscription with several assignments is
		// queried once. A null assignment list gives an empty result.
		return account.LicenseAssignments?.Select(x => x.SubscriptionId).Distinct().ToList() ?? (IReadOnlyList<string>)Array.Empty<string>();
	}

	/// <summary>
	/// Invoked by a `CloudUserItem` when its row is tapped, and it flips that item's selection.
	/// </summary>
	private void UpdateSelection(MenuItem item)
	{
		if (item is not CloudUserItem user)
		{
			return;
		}

		user.IsSelected = !user.IsSelected;

		// While only selected users are shown, the deselected row is removed directly instead of
		// refiltering. When the last selection goes, clearing `FilterSelected` reruns
		// `FilterUsers` through its setter, which shows everyone again.
		if (!user.IsSelected && this.FilterSelected)
		{
			this.FilteredUsers!.Remove(user);

			if (!this.HasSelected)
			{
				this.FilterSelected = false;
			}
		}

		this.NotifyUIOfChanges();
	}

	private void FilterUsers()
	{
		IEnumerable<CloudUserItem>? users = !this.FilterSelected
			? this._allUsers
			: this._allUsers!.Where(x => x.IsSelected);

		// Returns early while the background load has not yet set `_allUsers`.
		if (users is null)
		{
			return;
		}

		if (!string.IsNullOrWhiteSpace(this.SearchText))
		{
			// A case-insensitive substring match on name or email, so the search "ann" matches
			// "Joanna".
			users = users.Where(x => x.User.DisplayName.ToLowerInvariant().Contains(this.SearchText.ToLowerInvariant()) || x.User.Email.ToLowerInvariant().Contains(this.SearchText.ToLowerInvariant()));
		}

		// The visible rows are rebuilt only when the new set differs from the shown list;
		// otherwise only the derived flags are raised.
		if (!this.FilteredUsers!.ToHashSet().SetEquals(users))
		{
			// The query is lazy and is enumerated only when this runs on the UI thread, so it
			// reads `SearchText` and the selection state at that time.
			this._app.BeginInvokeOnUI(() =>
			{
				// External users come first, then users are ordered by display name.
				this.FilteredUsers = [.. users.OrderBy(x => !x.IsExternal).ThenBy(x => x.User.DisplayName)];

				this.NotifyUIOfChanges();
			});
		}
		else
		{
			this.NotifyUIOfChanges();
		}
	}

	private async Task AddUserByEmail()
	{
		if (this._allUsers is null)
		{
			this._logger.LogError("All users was null while trying to add a user");
			await ToastNotification.ShowError(StringResources.InviteUsers_FailedToAddUser);
			await this.Message.TryHide();
			return;
		}

		var search = this.SearchText;
		if (!IsValidEmail(search))
		{
			await ToastNotification.ShowError(StringResources.InviteUsers_IncorrectEmailFormat);
			return;
		}

		// The current user's email is fetched once and cached for later additions.
		this._currentUserEmail ??= (await this._accountManager.RefreshActiveUserAccount())?.Email;
		if (search!.EqualsIgnoreCase(this._currentUserEmail!))
		{
			await ToastNotification.ShowError(StringResources.InviteUsers_CreatorAddedByDefault);
			return;
		}

		// Blocks a second account check while one is in progress. The flag is cleared in the
		// finally block.
		if (this._isAddingUser)
		{
			return;
		}

		this._isAddingUser = true;

		var progress = new ProgressMessage(StringResources.InviteUsers_ValidatingUserAccount, cancelable: true);

		try
		{
			await progress.Show().ConfigureAwait(false);

			var hasCloudAccount = await this._cloudProjectManager.CheckIfUserHasACloudAccount(search);
			if (!hasCloudAccount)
			{
				await UserNotification.ShowWarning(
					string.Format(StringResources.InviteUsers_UserHasNoAccount, search),
					StringResources.InviteUsers_InviteErrorTitle,
					NotificationAction.NoOp(StringResources.OK));
				return;
			}

			// Check if user is already in the list
			if (this._allUsers!.Any(x => x.User.Email == this.SearchText))
			{
				this._logger.LogWarning("User is already added to the list");
				return;
			}

			// The new item is stored with a lowercased email, starts selected, and uses the same
			// selection callback as the loaded users.
			var newUser = new CloudUserItem(this.SearchText!.ToLower(), this.UpdateSelection) { IsSelected = true };
			this._allUsers!.Add(newUser);

			// The collection change and the clearing of the search run on the UI thread. Clearing
			// SearchText runs FilterUsers again, which re-sorts the list only if the set of
			// users changed.
			await this._app.InvokeOnUIAsync(() =>
			{
				this.FilteredUsers!.Add(newUser);
				this.SearchText = string.Empty;
				this.NotifyUIOfChanges();
			});
		}
		catch (CloudAccountCheckException e)
		{
			// Only failures of the account check are handled here. Any other exception propagates
			// out of the command after the finally block runs.
			this._logger.LogError(e, e.Message);
			await ToastNotification.ShowWarning(StringResources.InviteUsers_FailedToValidateUserAccount);
		}
		finally
		{
			this._isAddingUser = false;

			await progress.TryHide();
		}
	}

	private Task ToggleBulkSelection()
	{
		// Deselects everyone when all users are selected, and otherwise selects everyone. For
		// example, with 3 users and 1 selected, `ShowSelectNone` is false, `expectedValue` is
		// true, and the 2 unselected users become selected.
		var expectedValue = !this.ShowSelectNone;

		var itemsToSelect = this._allUsers!
			.Where(x => x.IsSelected == !expectedValue)
			.ToArray();

		if (itemsToSelect.Any())
		{
			itemsToSelect.ForEach(x => x.IsSelected = expectedValue);
		}

		this.FilterUsers();

		// When nothing remains selected, the "selected only" filter is turned off so the list is
		// not left empty.
		if (!this.HasSelected)
		{
			this.FilterSelected = false;
		}

		return Task.CompletedTask;
	}

	private static bool IsValidEmail(string email) => EmailValidationRegex.IsMatch(email);

	/// <summary>
	/// The derived properties have no backing fields, so every change to the selection or the lists
	/// must call this to refresh bindings.
	/// </summary>
	private void NotifyUIOfChanges()
	{
		this.OnPropertyChanged(nameof(this.NumberOfSelectedUsers));
		this.OnPropertyChanged(nameof(this.HasSelected));
		this.OnPropertyChanged(nameof(this.ShowAddUserByEmail));
		this.OnPropertyChanged(nameof(this.ShowEmptyMessage));
		this.OnPropertyChanged(nameof(this.ShowSelectionToggle));
		this.OnPropertyChanged(nameof(this.ShowSelectNone));
	}

	/// <summary>
	/// Asks for confirmation only when selections would be lost. "Yes" hides the screen, and "No"
	/// leaves it open.
	/// </summary>
	private async Task Cancel()
	{
		// Check if this view will lose changes
		if (this.NumberOfSelectedUsers > 0)
		{
			await UserNotification.ShowWarning(
				StringResources.InviteUsers_CancelInvitationMessage,
				StringResources.InviteUsers_CancelInvitationTitle,
				NotificationAction.ForAction(async () => await this.Message.TryHide(), StringResources.Yes, isDestructive: true),
				NotificationAction.NoOp(StringResources.No));
		}
		else
		{
			await this.Message.TryHide().ConfigureAwait(false);
		}
	}
}
