using System.Windows.Input;

namespace Mvvm.Core.ViewModel
{
    /// <summary>
    ///     Requirements for a view model that will be displayed in the progress dialog.
    /// </summary>
    public interface IProgressViewModel : DorneBex.Mvvm.ViewModel.IViewModel
    {
        /// <summary>
        ///     Gets a value describing the current status of the operation (for screen readers).
        /// </summary>
        string Status { get; }

        /// <summary>
        ///     Gets the progress of the operation.
        /// </summary>
        int Progress { get; }

        /// <summary>
        ///     Gets the command to execute in order to cancel the operation.
        /// </summary>
        ICommand CancelCommand { get; }

        /// <summary>
        ///     Gets whether the operation has a command to cancel the operation.
        /// </summary>
        bool HasCancelCommand { get; }

        /// <summary>
        ///     Gets a value indicating whether the operation has a text description of its status.
        /// </summary>
        bool HasStatus { get; }

        /// <summary>
        ///     Gets a value indicating whether the operation progress is indeterminant.
        /// </summary>
        bool Indeterminant { get; }
    }
}
