/*
 * Reads the argument array as flag/value pairs and publishes the last parsed instance through the
 * static Current. The static LicenseSettings and RetryOptions are derived from Current, so a
 * constructor must run before those getters return anything but defaults. Parsing also sets the
 * user data root as a side effect.
 */
using System;
using Galsanex.Subscription;
using Galsanex.SyncService;

public class CommandLineArgs
{
    private static PollyRetryPolicyOptions? _retryPolicyOptions;
    private static LicenseSettings? _licenseSettings;

    public CommandLineArgs(string[] args)
    {
        Args = args;
        Parse(Args);
        // Current is assigned only after Parse succeeds, so an argument error leaves the previous
        // value in place.
        Current = this;
    }

    public string[] Args { get; }
    public static CommandLineArgs? Current { get; private set; }
    public string? UserId { get; private set; }
    public string? ActiveProjectIdFilepath { get; private set; }
    public string? LicensingApiUrl { get; private set; }
    public static LicenseSettings LicenseSettings
    {
        get
        {
            // Built once from the licensing URL; without a URL a fresh default instance is
            // returned on every call and nothing is cached.
            if (Current?.LicensingApiUrl != null && _licenseSettings == null)
            {
                _licenseSettings = new LicenseSettings
                {
                    LicensingApiUrl = Current.LicensingApiUrl
                };
            }
            return _licenseSettings ?? new LicenseSettings();
        }
    }

    public static PollyRetryPolicyOptions RetryOptions
    {
        get
        {
            if (_retryPolicyOptions != null)
            {
                return _retryPolicyOptions;
            }
            var settings = LicenseSettings;
            var p = new PollyRetryPolicyOptions
            {
                DurationOfBreakInSeconds = settings.DefaultDurationOfBreakInSecond,
                ExceptionsAllowedBeforeBreaking = settings.DefaultExceptionsAllowedBeforeBreaking,
                NumberOfRetries = settings.DefaultRetryPolicyNumberOfTries,
                RetryIntervalInMilliseconds = settings.DefaultRetryPolicyRetryMultipleInMilliseconds,
            };
            // Caching only once license settings exist lets a licensing URL parsed later still
            // shape the options; until then defaults are rebuilt on each call.
            if (_licenseSettings != null)
            {
                _retryPolicyOptions = p;
            }
            return p;
        }
    }

    private void Parse(string[] args)
    {
        // Steps two at a time. Every flag, unknown ones included, needs a following value: for
        // ["-u","bob","--x"] the check at index 2 throws "Missing value for --x".
        for (var i = 0; i < args.Length; i++, i++)
        {
            if (!TryGetNextArg(args, i, out var value))
                throw new ArgumentException($"Missing value for {args[i]}");

            switch (args[i])
            {
                case "--user-id" or "-u":
                    UserId = value;
                    break;
                case "--active-prj-path":
                    ActiveProjectIdFilepath = value.Trim('\'', '"');
                    break;
                case "--licensing-url":
                    var url = value.Trim('\'', '"');
                    // A blank or quote-only URL leaves LicensingApiUrl null.
                    if (!string.IsNullOrWhiteSpace(url))
                        LicensingApiUrl = url;
                    break;
                case "--user-data-path":
                    Locations.LocalUserAppDataRoot = value.Trim('\'', '"');
                    break;
                default:
                    // Unknown flags are skipped together with their value.
                    continue;
            }
        }
    }

    private static bool TryGetNextArg(string[] args, int i, out string value)
    {
        if (i + 1 < args.Length)
        {
            value = args[i + 1];
            return true;
        }
        value = "";
        return false;
    }
}
