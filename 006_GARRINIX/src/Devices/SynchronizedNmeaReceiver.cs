/*
 * Pairs the generic NMEA receiver with a SynchronizedNmeaGnssDevice built from the given data
 * provider and used as its NMEA processor.
 */
using LorroMex.IO;
using LorroMex.Logging;
using GARRINIX.Properties;

namespace GARRINIX.Devices
{
    public class SynchronizedNmeaReceiver : NmeaGnssReceiver
    {
        public SynchronizedNmeaReceiver(
            ILogger logger,
            IGnssDataProvider dataProvider,
            ISocketProvider socketProvider
        ) : base(
                logger,
                new SynchronizedNmeaGnssDevice(dataProvider, logger), 
                socketProvider
            )
        {
        }

        /// <summary>
        /// Valid because the public constructor always passes a SynchronizedNmeaGnssDevice as the
        /// processor.
        /// </summary>
        public SynchronizedNmeaGnssDevice SynchronizedNmea => (SynchronizedNmeaGnssDevice) NmeaProcessor!;

        public override string ReceiverName => Resources.PerformanceNMEAReceiverType;
    }
}
