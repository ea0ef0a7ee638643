using System;

namespace Galsanex.Utils
{
    public static class DecimalDegreesUtils
    {
        public static double DmsToDegrees(string dms)
        {
            // Fill in zero minutes and seconds when the value ends at the degree or minute symbol
            var trimmed = dms.TrimEnd();
            if (trimmed.EndsWith('°'))
            {
                dms = trimmed + "0'0\"";
            }
            else if (trimmed.EndsWith('\''))
            {
                dms = trimmed + "0\"";
            }

            // Split the input string on the degree, minute and second symbols
            var temp = dms.Split(new[] { '°', '\'', '"' }, StringSplitOptions.RemoveEmptyEntries);

            // Initialize variables
            double degrees = 0;
            double minutes = 0;
            double seconds = 0;
            double factor = 1;

            // Check the first part to determine if the value is negative
            if (temp[0].TrimStart().StartsWith('-') || double.Parse(temp[0]) < 0)
            {
                factor = -1;
            }

            // One part is read as seconds; two parts are read as minutes and seconds. For example,
            // "30'15\"" gives 30/60 + 15/3600 ≈ 0.5042. More than three parts leaves everything at
            // zero. Parsing uses the current culture.
            switch (temp.Length)
            {
                case 1:
                    seconds = Math.Abs(double.Parse(temp[0]));
                    break;

                case 2:
                    minutes = Math.Abs(double.Parse(temp[0]));
                    seconds = Math.Abs(double.Parse(temp[1]));
                    break;

                case 3:
                    degrees = Math.Abs(double.Parse(temp[0]));
                    minutes = Math.Abs(double.Parse(temp[1]));
                    seconds = Math.Abs(double.Parse(temp[2]));
                    break;

            }

            // Convert the values to decimal degrees
            double decimalDegrees = degrees + (minutes / 60) + (seconds / 3600);

            return decimalDegrees * factor;
        }

        public static string DegreesToDms(double decimalDegrees)
        {
            bool isNegative = false;
            if (decimalDegrees < 0)
            {
                decimalDegrees *= -1;
                isNegative = true;
            }

            // Seconds are truncated to whole numbers. For example, 1.5125 gives 1°30'45". Zero
            // degrees are omitted, so 0.5125 gives 30'45".
            int degrees = (int)decimalDegrees;
            double minutes = (decimalDegrees - degrees) * 60;
            int min = (int)minutes;
            double sec = (int)((minutes - min) * 60);
            var result = degrees == 0 ? $"{min:00}'{sec:00}\"" : $"{degrees:0}°{min:00}'{sec:00}\"";
            if (isNegative)
            {
                result = "-" + result;
            }
            return result;
        }
    }
}
