/*
 * A disposable contract for stepping through numbered 3D waypoints, moving on one at a time with
 * MoveToNextWaypoint.
 */
using GARRINIX.Geometry;
using System;

namespace GARRINIX.Positioning
{
    public interface INavigationProvider: IDisposable
    {
        bool MoveToNextWaypoint();
        int CurrentWaypointNumber { get; }
        int TotalWaypoints { get; }
        Point3D CurrentWaypoint { get; }
    }
}
