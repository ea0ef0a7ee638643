/*
 * Assembly-level attribute that stores a key string and an iv string from its constructor and
 * exposes them as read-only properties.
 */
using System;

namespace Galsanex
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class RtkServiceCredentialsEncryptionAttribute : Attribute
    {
        public RtkServiceCredentialsEncryptionAttribute(string key, string iv)
        {
            Key = key;
            Iv = iv;
        }

        public string Key { get; }
        public string Iv { get; }
    }
}
