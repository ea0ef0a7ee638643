/*
 * Event data for arriving at a waypoint. It holds the reached point, the next point, the total
 * waypoint count and the next waypoint's number, all fixed at construction.
 */
using System;
using GARRINIX.Geometry;

namespace GARRINIX.Positioning
{
    public class WaypontArrivalEventArgs : EventArgs
    {
        public WaypontArrivalEventArgs(Point3D wayPoint, Point3D nextWayPoint, int totalWaypoints,
            int nextWaypointNumber)
        {
            WayPoint = wayPoint;
            NextWayPoint = nextWayPoint;
            TotalWaypoints = totalWaypoints;
            NextWaypointNumber = nextWaypointNumber;
        }

        public Point3D NextWayPoint { get; }
        public int NextWaypointNumber { get; }
        public int TotalWaypoints { get; }
        public Point3D WayPoint { get; }
    }
}
