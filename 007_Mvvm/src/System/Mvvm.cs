/*
 * Holds one process-wide IApplication used by command helpers to dispatch to the UI thread.
 */
using GalaSoft.MvvmLight.Command;

namespace System
{
    public class Mvvm
    {
        /// <summary>
        /// Static, so every instance and the Current property share one value.
        /// </summary>
        private static IApplication _application;
        /// <summary>
        /// Assigns the shared application without the set-once check that Current enforces.
        /// </summary>
        public Mvvm(IApplication application)
        {
            _application = application;
        }

        public bool IsAdmin => _application.IsAdmin;
        public static IApplication Current
        {
            get => _application;
            set
            {
                // Only one non-null application may be set; assigning null is allowed and clears
                // it, so a later set succeeds.
                if (_application != null && value != null)
                    throw new InvalidOperationException("Application has been set previously");
                _application = value;
            }
        }

        /// <summary>
        /// Replaces the application even when one is already set.
        /// </summary>
        public static void ForceApplicationUpdate(IApplication current)
        {
            _application = current;
        }
    }
}
