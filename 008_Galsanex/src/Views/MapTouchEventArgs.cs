/*
 * Carries a map touch to its handlers: the geographic position, the motion type and a selection
 * tolerance in meters, all fixed when the object is constructed.
 */
using System;
using Xamarin.Forms.Maps;

namespace Galsanex.Views
{
    public class MapTouchEventArgs : EventArgs
    {
        public Position TouchPosition { get; }

        public TouchMotionType MotionType { get; }

        public double SelectionToleranceInMeters { get; }

        public MapTouchEventArgs(
            Position touchPosition,
            TouchMotionType motionType,
            double selectionToleranceInMeters)
        {
            TouchPosition = touchPosition;
            MotionType = motionType;
            SelectionToleranceInMeters = selectionToleranceInMeters;
        }

        /// <summary>
        /// The only settable member, so a handler can mark the touch as handled.
        /// </summary>
        public bool Handled { get; set; }
    }
}
