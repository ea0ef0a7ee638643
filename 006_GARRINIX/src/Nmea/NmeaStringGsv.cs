/*
 * Parses one GSV sentence. Three header fields give the message count, this message's number and
 * the satellites-in-view total; they are followed by repeated four-field groups, each of which
 * becomes a Satellite. Satellites gather in a private list that ParseData fills and
 * SatellitesInView exposes read-only. Each satellite also records the talker id taken from the raw
 * sentence.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GARRINIX.Positioning;

namespace GARRINIX.Nmea
{
    public sealed class NmeaStringGsv : NmeaString
    {
        private readonly List<Satellite> _satellitesInView;

        public NmeaStringGsv(RawNmeaString rawNmeaString) : base(rawNmeaString)
        {
            _satellitesInView = new List<Satellite>();
        }

        /// <summary>
        /// Count down message number.
        /// </summary>
        public int? MessageNumber { get; private set; }

        /// <summary>
        /// Total number of messages.
        /// </summary>
        public int? NumberOfMessages { get; private set; }

        /// <summary>
        /// Number of satellites in view.
        /// </summary>
        public int? NumberOfSatellitesInView { get; private set; }
        /// <summary>
        /// Each read wraps the same list in a new read-only view rather than copying it.
        /// </summary>
        public ReadOnlyCollection<Satellite> SatellitesInView
        {
            get
            {
                return new ReadOnlyCollection<Satellite>(_satellitesInView);
            }
        }

        #region ParseData

        protected override void ParseData(in RawNmeaStringComponents nmeaComponents)
        {
            // The variable i is the position within the current four-field group (0 id, 1
            // elevation, 2 azimuth, 3 SNR). It runs apart from item.Index, so the grouping relies
            // on fields arriving in order from index 3.
            var i = 0;

            int? id = null, elevation = null, azimuth = null;

            foreach (var item in nmeaComponents.SplitData())
            {
                switch (item.Index)
                {
                    case 0:

                        NumberOfMessages = item.Data.ParseNmeaInt();

                        break;

                    case 1:

                        MessageNumber = item.Data.ParseNmeaInt();

                        break;

                    case 2:

                        NumberOfSatellitesInView = item.Data.ParseNmeaInt();

                        break;

                    default:

                        switch (i)
                        {
                            case 0:

                                id = item.Data.ParseNmeaInt();
                                i++;

                                break;

                            case 1:

                                elevation = item.Data.ParseNmeaInt();
                                i++;

                                break;

                            case 2:

                                azimuth = item.Data.ParseNmeaInt();
                                i++;

                                break;

                            // After the SNR the counter resets and the group is checked. For
                            // example, fields "05,45,120,38" give Satellite(5, 45, 120, 38,
                            // talker). A null id, elevation or azimuth drops the group, a null SNR
                            // is stored as -1, and a final group with fewer than four fields is
                            // never added.
                            case 3:

                                var snr = item.Data.ParseNmeaInt();

                                i = 0;

                                if (id != null && elevation != null && azimuth != null)
                                {
                                    var satellite = new Satellite(id.Value, elevation.Value, azimuth.Value,
                                                                  snr ?? -1, RawString.GetComponents()
                                                                                      .Talker.ToString());
                                    _satellitesInView.Add(satellite);
                                }
                                break;
                        }

                        break;
                }
            }
        }

        #endregion ParseData
    }
}
