/*
 * Receives progress updates as Progress values and status text as plain strings.
 */
namespace Mvvm.Core
{
    public interface IProgressNotifier
    {
        void UpdateProgress(Progress progress);
        void UpdateStatus(string status);
    }
}
