using System;
using GARRINIX.Positioning;

namespace GARRINIX.Devices
{
    public class GnssDeviceErrorEventArgs :EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GnssDeviceErrorEventArgs"/> class.
        /// </summary>
        public GnssDeviceErrorEventArgs(Exception exception, bool fatal = false)
        {
            Exception = exception;
            Fatal = fatal;
        }

        /// <summary>
        /// Gets the exception that led to the device error.
        /// </summary>
        public Exception Exception { get; }
        
        /// <summary>
        /// When true, the device cannot keep working after this error.
        /// </summary>
        public bool Fatal { get; }

    }
}
