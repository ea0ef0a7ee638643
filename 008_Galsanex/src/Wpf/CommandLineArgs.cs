/*
 * Splits command-line arguments into flags (items starting with '-') and the values that follow
 * each one, so callers can test for a flag and read its parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galsanex.Wpf;

public class CommandLineArgs
{
    /// <summary>
    /// Runs the program in another culture: -culture de-DE.
    /// </summary>
    public const string CULTURE_FLAG = "-culture";

    private readonly IEnumerable<string> _rawArgs;
    private readonly Dictionary<string, List<string>> _flagsToArgs = [];

    public CommandLineArgs(IEnumerable<string> args)
    {
        _rawArgs = args;

        // based off of the declarative parsing algorithm view in https://stackoverflow.com/a/7680482/5753478
        var flag = String.Empty;
        // The empty key collects any values that come before the first flag.
        _flagsToArgs.Add(flag, []);
        foreach (var item in new List<string>(_rawArgs))
        {
            if (String.IsNullOrEmpty(item))
                continue;
            if (item[0] == '-')
            {
                // Flags are lowercased so lookups ignore case, and a repeated flag keeps adding to
                // its list: 'a -Culture de-DE x' gives '' = [a] and '-culture' = [de-DE, x].
                flag = item.ToLowerInvariant();
                if (!_flagsToArgs.ContainsKey(flag))
                    _flagsToArgs.Add(flag, []);
            }
            else
            {
                _flagsToArgs[flag].Add(item);
            }
        }
    }

    public IReadOnlyDictionary<string, List<string>> FlagsToArgs => _flagsToArgs;
    public IReadOnlyList<string> Flags => _flagsToArgs.Keys.ToList();
    /// <summary>
    /// Includes values stored under the empty key.
    /// </summary>
    public IReadOnlyList<string> Arguments => _flagsToArgs.SelectMany(pair => pair.Value).ToList();

    public bool HasFlag(string flag)
    {
        if (flag is null)
            return false;
        flag = NormalizeFlag(flag);
        return _flagsToArgs.ContainsKey(flag);
    }

    private string NormalizeFlag(string flag)
    {
        if (flag == null)
        {
            return null;
        }

        flag = flag.ToLowerInvariant();

        // Adds a dash only when none appears anywhere, so 'Culture' becomes '-culture'.
        if (!string.IsNullOrWhiteSpace(flag) && !flag.Contains("-"))
        {
            flag = "-" + flag;
        }

        return flag;
    }

    public override string ToString()
    {
        var result = _rawArgs.Aggregate(String.Empty, (current, arg) => current + arg + " ");
        return result.Trim();
    }

    public IList<string> GetParameters(string flag)
    {
        flag = NormalizeFlag(flag);
        // Throws KeyNotFoundException for a flag that was never given, so check HasFlag first.
        return _flagsToArgs[flag];
    }
}
