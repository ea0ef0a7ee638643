using System;

namespace GARRINIX.Devices
{
    /// <summary>
    /// Converts update rates to and from hertz, the period in milliseconds, and the rate text of
    /// Hemisphere commands.
    /// </summary>
    public static class ReceiverUpdateRatesExtensions
    {
        /// <summary>
        /// The rate in hertz; FiveSeconds is 0.2 Hz.
        /// </summary>
        public static double ToHz(this ReceiverUpdateRates rate) =>
            rate == ReceiverUpdateRates.FiveSeconds ? 0.2 : (int)rate;

        /// <summary>
        /// The rate as Hemisphere commands write it, e.g. "10" or ".2"; Zero is "0" (off).
        /// </summary>
        public static string AsHemisphereString(this ReceiverUpdateRates rate) =>
            rate == ReceiverUpdateRates.FiveSeconds ? ".2" : ((int)rate).ToString();

        /// <summary>
        /// The period between updates; 0 for Zero.
        /// </summary>
        public static int ToMilliseconds(this ReceiverUpdateRates rate) =>
            rate == ReceiverUpdateRates.Zero ? 0 : (int)Math.Round(1000 / rate.ToHz());

        /// <summary>
        /// The rate whose period is nearest to the given one; 0 or less is Zero.
        /// </summary>
        public static ReceiverUpdateRates FromMilliseconds(this double milliseconds) =>
            milliseconds <= 0 ? ReceiverUpdateRates.Zero : (1000 / milliseconds).ToUpdateRate();

        public static ReceiverUpdateRates FromMilliseconds(this ushort milliseconds) =>
            ((double)milliseconds).FromMilliseconds();

        /// <summary>
        /// The rate nearest to the given frequency in hertz; 0 or less (or NaN) is Zero.
        /// </summary>
        public static ReceiverUpdateRates ToUpdateRate(this double hz)
        {
            if (!(hz > 0)) return ReceiverUpdateRates.Zero;

            var nearest = ReceiverUpdateRates.One;
            foreach (ReceiverUpdateRates rate in Enum.GetValues(typeof(ReceiverUpdateRates)))
            {
                if (rate == ReceiverUpdateRates.Zero) continue;
                if (Math.Abs(Math.Log(rate.ToHz() / hz)) < Math.Abs(Math.Log(nearest.ToHz() / hz)))
                    nearest = rate;
            }

            return nearest;
        }
    }
}
