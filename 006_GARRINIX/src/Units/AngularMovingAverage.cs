using System;
using System.Collections.Generic;

namespace GARRINIX.Units
{
    /// <summary>
    /// Average of the last angles (degrees) added, taken on the unit circle so that 350 and 10
    /// average to 0, not 180.
    /// </summary>
    public class AngularMovingAverage
    {
        private readonly int _capacity;
        private readonly Queue<double> _angles = new Queue<double>();
        private double _sumSin;
        private double _sumCos;

        public AngularMovingAverage(int capacity)
        {
            _capacity = Math.Max(1, capacity);
        }

        /// <summary>
        /// Adds an angle in degrees; beyond the capacity the oldest angle drops out.
        /// </summary>
        public void AddAngle(double degrees)
        {
            var radians = degrees * Math.PI / 180.0;
            _angles.Enqueue(radians);
            _sumSin += Math.Sin(radians);
            _sumCos += Math.Cos(radians);

            if (_angles.Count > _capacity)
            {
                var oldest = _angles.Dequeue();
                _sumSin -= Math.Sin(oldest);
                _sumCos -= Math.Cos(oldest);
            }
        }

        /// <summary>
        /// The mean direction in degrees, 0 to 360; null when no angle was added.
        /// </summary>
        public double? Average
        {
            get
            {
                if (_angles.Count == 0)
                {
                    return null;
                }

                var degrees = Math.Atan2(_sumSin, _sumCos) * 180.0 / Math.PI;
                return degrees < 0 ? degrees + 360.0 : degrees;
            }
        }
    }
}
