using System;

namespace Mvvm.Core.Notification
{
    /// <summary>
    /// Thrown when an MBTiles file holds tiles in an image format that cannot be shown.
    /// </summary>
    public class NotSupportedMbTileImageFormatException : NotSupportedException
    {
        public NotSupportedMbTileImageFormatException(string message) : base(message)
        {
        }
    }
}
