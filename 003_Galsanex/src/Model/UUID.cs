using System;

namespace Galsanex.Model
{
    /// <summary>
    /// A class representing a UUID
    /// </summary>
    public static class UUID
    {
        /// <summary>
        /// Converts a Guid to a UUID
        /// </summary>
        /// <param name="guid">The guid to convert</param>
        /// <returns></returns>
        public static string ToUuid(this Guid guid)
        {
            // A Guid is 16 bytes, which is 24 Base64 characters ending in "==". Cutting to 22
            // characters drops only that padding.
            string encoded = Convert.ToBase64String(guid.ToByteArray());
            // "/" and "+" are swapped for "_" and "-" so the ID can be used in URLs and file
            // names.
            encoded = encoded.Replace("/", "_").Replace("+", "-");
            return encoded.Substring(0, 22);
        }

        /// <summary>
        /// Evaluates a string to see if it's a UUID
        /// </summary>
        /// <param name="uuidCandidate">The string to test</param>
        /// <returns></returns>
        public static bool IsUuid(this string uuidCandidate)
        {
            if (string.IsNullOrWhiteSpace(uuidCandidate))
            {
                return false;
            }

            // 22 is the length ToUuid always produces.
            if (uuidCandidate.Length != 22)
            {
                return false;
            }

            bool hasUpper = false;
            bool hasLower = false;
            bool hasDigit = false;
            foreach (var c in uuidCandidate)
            {
                if (c >= 'A' && c <= 'Z')
                {
                    hasUpper = true;
                }
                else if (c >= 'a' && c <= 'z')
                {
                    hasLower = true;
                }
                else if (c >= '0' && c <= '9')
                {
                    hasDigit = true;
                }
                else if (c != '_' && c != '-')
                {
                    // Any character outside letters, digits, "_" and "-" fails the check at once.
                    return false;
                }
            }

            var categoryCount = 0;
            if (hasUpper)
            {
                categoryCount++;
            }

            if (hasLower)
            {
                categoryCount++;
            }

            if (hasDigit)
            {
                categoryCount++;
            }

            // At least two of upper case, lower case and digits must appear. For example, 22
            // lowercase letters fail.
            if (categoryCount >= 2)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates a new UUID
        /// </summary>
        /// <returns></returns>
        public static string New()
        {
            return Guid.NewGuid().ToUuid();
        }
    }
}
