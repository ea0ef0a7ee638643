/*
 * Carries a settable Handled flag and a read-only IsBackNavigationRequested flag; Invalidate
 * returns one shared instance.
 */
namespace Mvvm.Core
{
    public class BackNavigationArgs
    {
        static BackNavigationArgs _invalidate = new BackNavigationArgs();
        public static BackNavigationArgs Invalidate { get => _invalidate; }

        public bool Handled { get; set; }
        public bool IsBackNavigationRequested { get; private set; }
    }
}
