/*
 * User-facing notifications: toasts and alerts by severity, dialogs for trial activation and for
 * licence and device lists, and progress indicators. ShowProgress returns an IProgressNotification
 * whose status the caller updates and which it later hides.
 */
using System.Threading.Tasks;

namespace Galsanex.Subscription
{
    public interface INotificationService
    {
        Task ShowSuccessToast(string message);

        Task ShowWarningToast(string message);
        Task ShowErrorToast(string message);

        Task ShowWarningAlert(string caption, string message);
        Task ShowSuccessAlert(string caption, string message);

        /// <summary>
        /// The second action defaults to null, so an alert may carry only one action even though
        /// two labels are passed.
        /// </summary>
        Task ShowWarningAlert(string caption, string message, string actionLabel, string actionLabel2,
            System.Func<Task> action1, System.Func<Task> action2 = null);

        Task ShowTrialActivation(string userAccountId);

        Task ShowLicenseList(string userAccountId, System.Func<Task> cancelAction = null);
        Task ShowDeviceList(string userAccountId, string licenseAssignmentId, System.Func<Task> cancelAction = null);
        Task<IProgressNotification> ShowProgress(string progressStatus = null, bool isBlocking = true);

        /// <summary>
        /// Opens the user account menu unless one is already showing.
        /// </summary>
        Task ShowUserAccountMenu();
    }
}
