/*
 * Key descriptors built from strings and a certificate list, grouped into a set stamped when it is
 * created.
 */
using System;
using System.Collections.Generic;

namespace Galsanex.Model;

public class PublicKey
{
    public string Kid { get; }
    public string Alg { get; }
    public string Kty { get; }
    public string Use { get; }
    public IEnumerable<string> X5c { get; }
    public string N { get; }
    public string E { get; }

    public PublicKey(string kid, string alg, string kty, string use, string n, string e, List<string> x5c)
    {
        Kid = kid;
        Alg = alg;
        Kty = kty;
        Use = use;
        N = n;
        E = e;
        // Keeps the passed list itself as the sequence.
        X5c = x5c;
    }
}

public class PublicKeys
{
    public IEnumerable<PublicKey> Keys { get; }
    public DateTime FetchTimestamp { get; }

    public PublicKeys(List<PublicKey> keys)
    {
        Keys = keys;
        // Local time, not UTC, taken when this object is constructed.
        FetchTimestamp = DateTime.Now;
    }
}
