using System;
using System.Security.Cryptography;

namespace DorneBex.DataSync
{
    /// <summary>
    /// Makes the 20-character ids of projects and blobs: 8 characters of the time in milliseconds
    /// followed by 12 random characters, in an alphabet that sorts in ASCII order, so ids sort by
    /// the time they were made. Ids made in the same millisecond keep the random part and count it
    /// up by one, so they still sort in the order they were made.
    /// </summary>
    public static class FirebaseIDGenerator
    {
        private const string PushChars = "-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz";

        private static readonly object Lock = new object();
        private static readonly int[] LastRandChars = new int[12];
        private static long _lastPushTime;

        public static string GenerateID()
        {
            var id = new char[20];
            lock (Lock)
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var duplicateTime = now == _lastPushTime;
                _lastPushTime = now;

                for (var i = 7; i >= 0; i--)
                {
                    id[i] = PushChars[(int)(now % 64)];
                    now /= 64;
                }

                if (!duplicateTime)
                {
                    for (var i = 0; i < 12; i++)
                    {
                        LastRandChars[i] = RandomNumberGenerator.GetInt32(64);
                    }
                }
                else
                {
                    // Counts the random part up by one, carrying over characters at the top of the alphabet.
                    int i;
                    for (i = 11; i >= 0 && LastRandChars[i] == 63; i--)
                    {
                        LastRandChars[i] = 0;
                    }

                    if (i >= 0)
                    {
                        LastRandChars[i]++;
                    }
                }

                for (var i = 0; i < 12; i++)
                {
                    id[i + 8] = PushChars[LastRandChars[i]];
                }
            }

            return new string(id);
        }
    }
}
