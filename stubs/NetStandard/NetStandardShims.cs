// Stand-in for the few runtime members that netstandard2.1 (the sync service's Mono build, README) lacks and that
// neither Polyfill nor another served package fills: compiled into each part built for that target
// (Directory.Build.props), nowhere else.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace System;

[Microsoft.CodeAnalysis.Embedded]
internal static class NetStandardShims
{
    extension(string)
    {
        public static string Create(IFormatProvider? provider, [InterpolatedStringHandlerArgument(nameof(provider))] ref DefaultInterpolatedStringHandler handler)
            => handler.ToStringAndClear();

        public static string Format(IFormatProvider? provider, string format, params ReadOnlySpan<object?> args)
            => string.Format(provider, format, args.ToArray());
    }

    extension(Array)
    {
        // the largest array length the runtime allows
        public static int MaxLength => 0x7FFFFFC7;
    }

    extension(HttpRequestException exception)
    {
        // Mono's HttpClient gives its exceptions no status code.
        public HttpStatusCode? StatusCode => null;
    }

    // Removes the entry only while it holds that value, as the dictionary's own ICollection.Remove does.
    public static bool TryRemove<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, KeyValuePair<TKey, TValue> item)
        => ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Remove(item);

    public static byte[] EncryptCbc(this SymmetricAlgorithm algorithm, byte[] plaintext, byte[] iv, PaddingMode paddingMode = PaddingMode.PKCS7)
        => Transform(algorithm, iv, paddingMode, encrypt: true, plaintext);

    public static byte[] DecryptCbc(this SymmetricAlgorithm algorithm, byte[] ciphertext, byte[] iv, PaddingMode paddingMode = PaddingMode.PKCS7)
        => Transform(algorithm, iv, paddingMode, encrypt: false, ciphertext);

    private static byte[] Transform(SymmetricAlgorithm algorithm, byte[] iv, PaddingMode paddingMode, bool encrypt, byte[] input)
    {
        algorithm.Mode = CipherMode.CBC;
        algorithm.Padding = paddingMode;
        using var transform = encrypt ? algorithm.CreateEncryptor(algorithm.Key, iv) : algorithm.CreateDecryptor(algorithm.Key, iv);
        return transform.TransformFinalBlock(input, 0, input.Length);
    }
}
