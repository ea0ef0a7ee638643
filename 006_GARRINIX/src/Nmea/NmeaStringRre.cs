/*
 * Parses an RRE sentence whose layout depends on its first field: a satellite count n, then n
 * pairs of satellite id and range residual, then the horizontal and vertical error estimates. The
 * positions of the estimates are computed from n as the fields are read. Residuals go into a
 * dictionary keyed by satellite id.
 */
using System;
using System.Collections.Generic;

namespace GARRINIX.Nmea
{
    public class NmeaStringRre : NmeaString
    {
        private readonly Dictionary<int, double> _rangeResiduals = new Dictionary<int, double>();

        public NmeaStringRre(RawNmeaString rawNmeaString) : base(rawNmeaString)
        {
        }

        public double? HorizontalErrorEstimate { get; set; }

        public int? NumberOfSattelites { get; private set; }

        public IReadOnlyDictionary<int, double> RangeResiduals
        {
            get
            {
                return _rangeResiduals;
            }
        }

        /// <summary>
        /// Vertical Error Estimate.
        /// </summary>
        public double? VerticalErrorEstimate { get; set; }

        #region ParseData

        protected override void ParseData(in RawNmeaStringComponents nmeaComponents)
        {
            // Holds the id from the latest odd field until its residual arrives. Starting at 0
            // means a residual with no id before it fails the id > 0 check. An id that parses to
            // null is skipped the same way.
            int? id = 0;

            foreach (var item in nmeaComponents.SplitData())
            {
                switch (item.Index)
                {
                    case 0:

                        NumberOfSattelites = item.Data.ParseNmeaInt();

                        break;

                    // These guards need field 0 to have set the count first. With n = 2, indices 1
                    // to 4 are id/residual pairs, 5 is horizontal and 6 is vertical; with n = 0,
                    // indices 1 and 2 are the estimates. A null count makes every guard false.
                    case var n when n < NumberOfSattelites * 2 + 1:

                        if (item.Index % 2 != 0)
                        {
                            id = item.Data.ParseNmeaInt();
                        }
                        else if (id > 0)
                        {
                            var rangeResidual = item.Data.ParseNmeaDouble();
                            if (rangeResidual != null)
                            {
                                // TryAdd keeps the first residual when an id repeats.
                                _rangeResiduals.TryAdd(id.Value, rangeResidual.Value);
                            }
                        }

                        break;

                    case var n when n == NumberOfSattelites * 2 + 1:

                        HorizontalErrorEstimate = item.Data.ParseNmeaDouble();

                        break;

                    case var n when n == NumberOfSattelites * 2 + 2:

                        VerticalErrorEstimate = item.Data.ParseNmeaDouble();

                        break;
                }
            }
        }

        #endregion ParseData
    }
}
