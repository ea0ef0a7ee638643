/*
 * Moves, renames and deletes project folders by changing the folder path of every local and cloud
 * project stored under them. Each public operation hands its work to ExecuteSafelyWithLoading,
 * which shows a progress message, runs the work, turns each exception type into a log entry and
 * toast, and always hides the progress message. The move/rename and delete paths select projects
 * whose sanitized folder path starts with the given path, split cloud from local ones, and let
 * VerifyPermissions shrink the cloud list in place. Cloud changes go through the cloud folder
 * manager before local storage info is rewritten or projects are deleted.
 */
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;
using Galsanex.ViewModel;

namespace Galsanex.Services;

public class ProjectFolderManager : IProjectFolderManager
{
	private readonly ICloudProjectFolderManager _cloudProjectFolderManager;
	private readonly IProjectRegistry _projectRegistry;
	private readonly IProjectManager _projectManager;
	private readonly ILogger _logger;

	public ProjectFolderManager(ICloudProjectFolderManager cloudProjectFolderManager, IProjectRegistry projectRegistry, IProjectManager projectManager, ILogger logger)
	{
		_cloudProjectFolderManager = cloudProjectFolderManager;
		_projectRegistry = projectRegistry;
		_projectManager = projectManager;
		_logger = logger;
	}

	public async Task MoveFolder(string oldPath, string updatedPath)
	{
		// The success text names the folder from the old path, which is computed before the move
		// runs.
		await ExecuteSafelyWithLoading(StringResources.ProjectFolder_MovingFolder,
			string.Format(StringResources.ProjectFolder_FolderMoved, GetDisplayFolderName(oldPath)),
			StringResources.ProjectFolder_FailedToMoveFolder,
			async () => await UpdateFolderPath(oldPath, updatedPath));
	}

	public async Task RenameFolder(string oldPath, string updatedPath)
	{
		await ExecuteSafelyWithLoading(StringResources.ProjectFolder_RenamingFolder,
			StringResources.ProjectFolder_FolderRenamed,
			StringResources.ProjectFolder_FailedToRenameFolder,
			async () => await UpdateFolderPath(oldPath, updatedPath, true));
	}

	public async Task DeleteFolder(string folderPath)
	{
		await ExecuteSafelyWithLoading(StringResources.ProjectFolder_DeletingFolder,
			string.Format(StringResources.ProjectFolder_FolderDeleted, GetDisplayFolderName(folderPath)),
			StringResources.ProjectFolder_FailedToDeleteFolder,
			async () => await ConfirmAndDeleteFolder(folderPath));
	}

	private async Task UpdateFolderPath(string oldPath, string updatedPath, bool isRename = false)
	{
		// Guarding here turns the attempt into an InvalidOperationException, which
		// ExecuteSafelyWithLoading shows as an error toast with this message.
		if (oldPath.GetSanitizedPath() == DatabaseMenuFolder.HomeFolderPath)
		{
			throw new InvalidOperationException("Home folder can't be moved or renamed");
		}

		// Actually rename/move projects
		var projects = await _projectRegistry.GetAvailableProjectsStorageInfo(true);
		updatedPath = updatedPath.GetSanitizedPath();
		// A prefix match, so projects in nested subfolders of oldPath are carried along too.
		projects = projects.Where(x => x.FolderPath.GetSanitizedPath().StartsWith(oldPath)).ToList();
		var cloudProjects = projects.Where(x => !x.IsLocal).ToList();
		if (cloudProjects.Count > 0)
		{
			// Passing whether local projects exist lets the operation go on even when no cloud
			// project is permitted, because the local ones can still be updated.
			await VerifyPermissions(cloudProjects, isRename ? FolderOperation.Rename : FolderOperation.Move, projects.Count(x => x.IsLocal) > 0);
			// Checked again because VerifyPermissions may have removed every cloud project from
			// the list, and then the cloud call is skipped.
			if (cloudProjects.Count > 0)
			{
				var projectIds = cloudProjects.Select(x => x.ProjectId).ToList();
				await _cloudProjectFolderManager.UpdateFolder(oldPath, updatedPath, projectIds, isRename);
				// The result is discarded, so the loop below still works from the list filtered
				// above.
				await _projectRegistry.GetAvailableProjectsStorageInfo(true, true);
			}
		}

		foreach (var project in projects.Where(x => x.IsLocal))
		{
			// The with expression builds a copy with the rewritten path, and the copy replaces the
			// stored entry.
			var localInfo = project with { FolderPath = project.FolderPath.GetUpdatedProjectPath(oldPath, updatedPath, isRename) };
			await _projectRegistry.AddOrReplaceStorageInfo(localInfo, true).ConfigureAwait(false);
		}
	}

	private async Task ConfirmAndDeleteFolder(string folderPath)
	{
		if (folderPath.GetSanitizedPath() == DatabaseMenuFolder.HomeFolderPath)
		{
			throw new InvalidOperationException("Home folder shouldn't be deleted");
		}

		// Delete folder locally
		var deleteConfirmed = false;
		// Awaiting twice waits for the inner task as well, so deleteConfirmed is read only after
		// the dialog's action has run.
		await await BlockingUserNotification.ShowNormal(string.Format(StringResources.ProjectFolder_DeleteAllConfirm, GetDisplayFolderName(folderPath)), StringResources.ProjectFolder_DeleteFolder,
			NotificationAction.ForAction(() => deleteConfirmed = true, StringResources.DeleteAll, true),
			NotificationAction.NoOp(StringResources.Cancel));
		if (!deleteConfirmed)
		{
			// Cancellation is logged at information level and shows no toast, so backing out is
			// silent.
			throw new OperationCanceledException("User aborted folder deletion");
		}

		var projects = await _projectRegistry.GetAvailableProjectsStorageInfo(true);
		projects = projects.Where(x => x.FolderPath.GetSanitizedPath().StartsWith(folderPath)).ToList();

		// Delete cloud projects
		var cloudProjects = projects.Where(x => !x.IsLocal).ToList();
		if (cloudProjects.Count > 0)
		{
			// Reset so that the first confirmation cannot stand in for the cloud-specific one.
			deleteConfirmed = false;
			await await BlockingUserNotification.ShowNormal(string.Format(StringResources.ProjectFolder_CloudDeleteConfirm, GetDisplayFolderName(folderPath)), StringResources.ProjectFolder_DeleteFolderFromCloud,
				NotificationAction.ForAction(() => deleteConfirmed = true, StringResources.DeleteAll, true),
				NotificationAction.NoOp(StringResources.Cancel));
			if (!deleteConfirmed)
			{
				throw new OperationCanceledException("User aborted folder deletion");
			}

			await VerifyPermissions(cloudProjects, FolderOperation.Delete, projects.Count(x => x.IsLocal) > 0);

			if (cloudProjects.Count > 0)
			{
				var projectIds = cloudProjects.Select(x => x.ProjectId).ToList();
				await _cloudProjectFolderManager.DeleteFolder(folderPath, projectIds);
			}
		}

		// Permitted cloud projects are deleted locally without another cloud prompt, since their
		// folder was already removed from the cloud; cloud projects dropped by VerifyPermissions
		// stay untouched.
		foreach (var project in projects.Where(x => x.IsLocal).Concat(cloudProjects))
		{
			await _projectManager.DeleteProject(project, promptCloudDeletion: false);
		}
	}

	private async Task VerifyPermissions(List<LocalStorageInfo> cloudProjects, FolderOperation modifyAction, bool hasLocalProjects)
	{
		if (cloudProjects.Count > 0)
		{
			var allowedProjects = new List<LocalStorageInfo>();
			foreach (var project in cloudProjects)
			{
				// The role comes from the storage info itself when it is cloud info, otherwise
				// from the registry's cached cloud projects; a missing cache or no matching id
				// leaves it null.
				var role = project is CloudStorageInfo cloud ? cloud.Role : _projectRegistry.CachedCloudProjects?.FirstOrDefault(p => p.ProjectId == project.ProjectId)?.Role;
				if (!role.HasValue)
				{
					// One project with no known role stops the whole operation with an error toast
					// showing this message.
					throw new FailedToValidateAccessException(StringResources.ProjectFolder_CannotAccessCloudMessage);
				}

				// Deleting needs what a cloud project's deletion needs; moving and renaming update the
				// project, which only its admins may do (as in the folder picker).
				if (role.Value.HasPermission(modifyAction == FolderOperation.Delete ? Permissions.Delete : Permissions.UpdateProject))
				{
					allowedProjects.Add(project);
				}
			}

			// Example: three cloud projects with one permitted gives a warning; Yes continues with
			// that one project and Cancel aborts.
			if (allowedProjects.Count < cloudProjects.Count)
			{
				// Only when nothing at all could be changed is the operation refused outright;
				// with local projects present the user is still asked.
				if (!hasLocalProjects && allowedProjects.Count == 0)
				{
					await await BlockingUserNotification.ShowError(StringResources.ProjectFolder_NoPermissionToModify, GetFolderOperationTitle(modifyAction),
						NotificationAction.NoOp(StringResources.OK));
					throw new OperationCanceledException($"No available projects to {modifyAction}");
				}

				var abort = false;
				await await BlockingUserNotification.ShowWarning(StringResources.ProjectFolder_PartialPermissionPrompt, GetFolderOperationTitle(modifyAction),
					NotificationAction.NoOp(StringResources.Yes),
					NotificationAction.ForAction(() => abort = true, StringResources.Cancel, true));
				if (abort) 
				{
					throw new OperationCanceledException("User cancelled folder " + modifyAction.ToString().ToLower());
				}

				// Mutates the caller's list, which is how callers learn which cloud projects to
				// act on.
				cloudProjects.RemoveAll(x => !allowedProjects.Contains(x));
			}
		}
	}

	public static string GetDisplayFolderName(string folderPath)
	{
		if (string.IsNullOrWhiteSpace(folderPath) || folderPath == DatabaseMenuFolder.HomeFolderPath)
		{
			return DatabaseMenuFolder.HomeFolderName;
		}

		// Example: "/Work/Reports/" splits into "", "Work", "Reports", "" and parts[^2] gives
		// "Reports".
		var parts = folderPath.Split('/');
		return parts[^2];
	}

	private async Task ExecuteSafelyWithLoading(string loadingMessage, string successMessage, string errorMessage, Func<Task> action)
	{
		// The progress message is shown before the action runs and hidden in the finally block
		// whatever the outcome.
		var message = await ProgressMessage.ShowAsync(loadingMessage);
		try
		{
			await action();
			// The success toast is reached only when the action completes without throwing.
			await ToastNotification.ShowSuccess(successMessage);
		}
		catch (OperationCanceledException oce)
		{
			_logger.LogInformation(oce, "An error occurred while executing an action");
		}
		catch (FailedToValidateAccessException ex)
		{
			_logger.LogError(ex, "An error occurred while executing an action");
			await ToastNotification.ShowError(ex.Message);
		}
		catch (InvalidOperationException ex)
		{
			_logger.LogError(ex, "An error occurred while executing an action");
			await ToastNotification.ShowError(ex.Message);
		}
		catch (HttpRequestException ex)
		{
			_logger.LogError(ex, "An error occurred while executing an action");
			// Network failures show a generic connectivity hint instead of the exception text.
			await ToastNotification.ShowError(StringResources.ProjectFolder_CheckInternetAndRetry);
		}
		catch (Exception ex)
		{
			// Any other failure shows the operation-specific error message passed in by the public
			// method.
			await ToastNotification.ShowError(errorMessage);
			_logger.LogError(ex, "An error occurred while executing an action");
		}
		finally
		{
			await message.TryHide();
		}
	}

	/// <summary>
	/// Supplies the dialog titles used by VerifyPermissions; an undefined enum value throws.
	/// </summary>
	private static string GetFolderOperationTitle(FolderOperation operation) => operation switch
	{
		FolderOperation.Move => StringResources.ProjectFolder_MoveFolderTitle,
		FolderOperation.Rename => StringResources.ProjectFolder_RenameFolderTitle,
		FolderOperation.Delete => StringResources.ProjectFolder_DeleteFolderTitle,
		_ => throw new ArgumentOutOfRangeException(nameof(operation), operation, null)
	};
}
