/*
 * Holds per-environment endpoint, sign-in, retry, circuit-breaker and telemetry settings, with
 * field initializers as the built-in value for each one. LoadCompiledInSettingsIfAvailable builds
 * the base object from an embedded UTF-8 JSON resource, then attaches an optional override read
 * from a JSON file in the settings directory. Every public getter checks that override first:
 * string, array and float values win whenever the override object exists and the value is
 * non-null, while integer values win only when greater than zero. An override that changes
 * LicensingApiUrl without an explicit Environment is refused.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;
using Galsanex.Model;

namespace Galsanex
{
    public class EnvironmentSpecificSettings
    {
        public static string ManifestResourceName = "Galsanex.environmentSpecificSettings.json";

        /// <summary>
        /// Set by the loader; while it is null every getter falls back to this object's own fields,
        /// and the private getter keeps reads inside this class.
        /// </summary>
        public EnvironmentSpecificSettings Override { private get; set; }

        public string Environment
        {
            get
            {
                // Falls back to "dev" when nothing set an Environment; because the override's own
                // getter does the same, an override object that lacks Environment also reports
                // "dev".
                return Override?.Environment ?? _environment ?? "dev";
            }
            set
            {
                _environment = value;
            }
        }
        /// <summary>
        /// Stays null unless set, which lets LoadOverrideIfAvailable read it directly to tell
        /// whether a file declared Environment.
        /// </summary>
        private string _environment;

        public string GalsanexBackendUrl
        {
            get
            {
                return Override?.GalsanexBackendUrl ?? _galsanexBackendUrl;
            }
            set
            {
                _galsanexBackendUrl = value;
            }
        }
        private string _galsanexBackendUrl = "https://backend-dev.example/";

        public string AzureAdB2CApplicationClientId
        {
            get
            {
                return Override?.AzureAdB2CApplicationClientId ?? _azureAdB2CApplicationClientId;
            }
            set
            {
                _azureAdB2CApplicationClientId = value;
            }
        }
        private string _azureAdB2CApplicationClientId = "00000000-0000-0000-0000-000000000000";

        public string AzureAdB2CAuthoritySignin
        {
            get
            {
                return Override?.AzureAdB2CAuthoritySignin ?? _azureAdB2CAuthoritySignin;
            }
            set
            {
                _azureAdB2CAuthoritySignin = value;
            }
        }
        private string _azureAdB2CAuthoritySignin = "https://devtenant.b2clogin.example/tfp/devtenant.example/B2C_1_SUSI";

        public string[] AzureAdB2CScopes
        {
            get
            {
                return Override?.AzureAdB2CScopes ?? _azureAdB2CScopes;
            }
            set
            {
                _azureAdB2CScopes = value;
            }
        }
        private string[] _azureAdB2CScopes = new string[] { "https://devtenant.example/api/licensing.create" };

        public string AzureAdB2CUserFlow
        {
            get
            {
                return Override?.AzureAdB2CUserFlow ?? _azureAdB2CUserFlow;
            }
            set
            {
                _azureAdB2CUserFlow = value;
            }
        }
        private string _azureAdB2CUserFlow = "B2C_1_SUSI";

        public string AzureAdB2CRedirectUri
        {
            get
            {
                return Override?.AzureAdB2CRedirectUri ?? _azureAdB2CRedirectUri;
            }
            set
            {
                _azureAdB2CRedirectUri = value;
            }
        }
        private string _azureAdB2CRedirectUri = "msal00000000-0000-0000-0000-000000000000://auth";

        public string LicensingApiUrl
        {
            get
            {
                return Override?.LicensingApiUrl ?? _licensingApiUrl;
            }
            set
            {
                _licensingApiUrl = value;
            }
        }
        private string _licensingApiUrl = "https://dev.licensing.example/";

        public int DefaultRetryPolicyNumberOfTries
        {
            get
            {
                // The lifted comparison is false when Override is null, and an override value of
                // zero or less also falls back: an override of 0 with the own field at 4 returns
                // 4.
                return (Override?.DefaultRetryPolicyNumberOfTries > 0) ? Override.DefaultRetryPolicyNumberOfTries : _defaultRetryPolicyNumberOfTries;
            }
            set
            {
                _defaultRetryPolicyNumberOfTries = value;
            }
        }
        private int _defaultRetryPolicyNumberOfTries = 4;

        public int DefaultRetryPolicyRetryMultipleInMilliseconds
        {
            get
            {
                return (Override?.DefaultRetryPolicyRetryMultipleInMilliseconds > 0) ? Override.DefaultRetryPolicyRetryMultipleInMilliseconds : _defaultRetryPolicyRetryMultipleInMilliseconds;
            }
            set
            {
                _defaultRetryPolicyRetryMultipleInMilliseconds = value;
            }
        }
        private int _defaultRetryPolicyRetryMultipleInMilliseconds = 2000;

        public int TokenAutoRefreshWindowMaxInMinutes
        {
            get
            {
                return (Override?.TokenAutoRefreshWindowMaxInMinutes > 0) ? Override.TokenAutoRefreshWindowMaxInMinutes : _tokenAutoRefreshWindowMaxInMinutes;
            }
            set
            {
                _tokenAutoRefreshWindowMaxInMinutes = value;
            }
        }
        private int _tokenAutoRefreshWindowMaxInMinutes = 7;

        public int DefaultExceptionsAllowedBeforeBreaking
        {
            get
            {
                return ((Override?.DefaultExceptionsAllowedBeforeBreaking > 0) ? Override.DefaultExceptionsAllowedBeforeBreaking : _defaultExceptionsAllowedBeforeBreaking);
            }
            set
            {
                _defaultExceptionsAllowedBeforeBreaking = value;
            }
        }
        private int _defaultExceptionsAllowedBeforeBreaking = 5;

        public int DefaultDurationOfBreakInSecond
        {
            get
            {
                return ((Override?.DefaultDurationOfBreakInSecond > 0) ? Override.DefaultDurationOfBreakInSecond : _defaultDurationOfBreakInSecond);
            }
            set
            {
                _defaultDurationOfBreakInSecond = value;
            }
        }
        private int _defaultDurationOfBreakInSecond = 30;

        public string SentryMobileDsn
        {
            get
            {
                return Override?.SentryMobileDsn ?? _sentryMobileDsn;
            }
            set
            {
                _sentryMobileDsn = value;
            }
        }
        private string _sentryMobileDsn = "<sentry-mobile-dsn>";

        public string SentryWindowsDsn
        {
            get
            {
                return Override?.SentryWindowsDsn ?? _sentryWindowsDsn;
            }
            set
            {
                _sentryWindowsDsn = value;
            }
        }
        private string _sentryWindowsDsn = "<sentry-windows-dsn>";

        public float SentryMobileSampleRate
        {
            get
            {
                // Unlike the integer settings, any value the override holds wins here, including
                // 0, because the result is null only when Override itself is null.
                return Override?.SentryMobileSampleRate ?? _sentryMobileSampleRate;
            }
            set
            {
                _sentryMobileSampleRate = value;
            }
        }
        private float _sentryMobileSampleRate = 1.0f;

        public float SentryWindowsSampleRate
        {
            get
            {
                return Override?.SentryWindowsSampleRate ?? _sentryWindowsSampleRate;
            }
            set
            {
               _sentryWindowsSampleRate = value;
            }
        }
        private float _sentryWindowsSampleRate = 1.0f;

        public string ApplicationInsightsConnectionString
        {
            get
            {
                return Override?.ApplicationInsightsConnectionString ?? _applicationInsightsConnectionString;
            }
            set
            {
                _applicationInsightsConnectionString = value;
            }
        }
        private string _applicationInsightsConnectionString = "InstrumentationKey=<instrumentation-key>;IngestionEndpoint=https://westus-0.in.applicationinsights.azure.com/;LiveEndpoint=https://westus.livediagnostics.monitor.azure.com/;ApplicationId=<application-id>";

        public string RtkServiceApiUrl
        {
            get
            {
                return Override?.RtkServiceApiUrl ?? _rtkServiceApiUrl;
            }
            set
            {
                _rtkServiceApiUrl = value;
            }
        }
        private string _rtkServiceApiUrl = "https://rtk-service.example/api/";

        public string AzureAdB2CIosAuthoritySignin
        {
            get
            {
                return Override?.AzureAdB2CIosAuthoritySignin ?? _azureAdB2CIosAuthoritySignin;
            }
            set
            {
                _azureAdB2CIosAuthoritySignin = value;
            }
        }
        /// <summary>
        /// Has no initializer, so the getter yields null when neither this instance nor the
        /// override set it.
        /// </summary>
        private string _azureAdB2CIosAuthoritySignin;

        public string AzureAdB2CIosUserFlow
        {
            get
            {
                return Override?.AzureAdB2CIosUserFlow ?? _azureAdB2CIosUserFlow;
            }
            set
            {
                _azureAdB2CIosUserFlow = value;
            }
        }
        private string _azureAdB2CIosUserFlow;

        /// <summary>
        /// A missing resource leaves the field initializer values in place, while empty or
        /// unparsable resource data is logged and rethrown.
        /// </summary>
        public static EnvironmentSpecificSettings LoadCompiledInSettingsIfAvailable(ILocations locations, ILogger logger = null)
        {
            try
            {
                var settings = new EnvironmentSpecificSettings();
                var settingsData = Properties.Resources.EnvironmentSpecificSettings;

                if (settingsData is not null)
                {
                    var settingsString = Encoding.UTF8.GetString(settingsData);

                    // Empty text counts as a failed read instead of reaching the deserializer.
                    if (string.IsNullOrEmpty(settingsString))
                        throw new ArgumentException($"Settings not read out of file: {settingsString}", nameof(settingsString));

                    // A null deserialization result becomes an exception, so settings is never
                    // null below.
                    settings = JsonConvert.DeserializeObject<EnvironmentSpecificSettings>(settingsString)
                        ?? throw new ArgumentException($"EnvironmentSpecificSettings not loaded");

                }

                // Attached after the resource is parsed, so override values shadow resource
                // values; a missing, unreadable or refused override yields null and leaves the
                // resource values in force.
                settings.Override = LoadOverrideIfAvailable(locations, logger);

                return settings;
            }
            catch (Exception e)
            {
                // Writes to the console when no logger was given; the bare throw then rethrows
                // with the original stack trace, so callers still see the failure.
                if (logger is not null)
                    logger.LogError(e, "Failed to load EnvironmentSpecificSettings");
                else
                    Console.WriteLine(e.Message);

                throw;
            }
        }

        /// <summary>
        /// Returns null instead of throwing on any failure: a missing file, bad JSON, an IO error,
        /// or a null locations or SettingsDirectory all end in the empty catch.
        /// </summary>
        private static EnvironmentSpecificSettings LoadOverrideIfAvailable(ILocations locations, ILogger logger)
        {
            try
            {
                var overridePath = Path.Combine(locations.SettingsDirectory, "environmentSpecificSettings.json");

                if (File.Exists(overridePath))
                {
                    var settingsString = File.ReadAllText(overridePath);

                    var overrideSettings = JsonConvert.DeserializeObject<EnvironmentSpecificSettings>(settingsString);
                    if (overrideSettings is null)
                        return null;

                    // A fresh instance supplies the built-in LicensingApiUrl; deserialization
                    // starts from the same field initializers, so a file that omits
                    // LicensingApiUrl compares equal and does not count as changing it.
                    var defaults = new EnvironmentSpecificSettings();
                    // Ordinal comparison, so a difference only in letter case or a trailing slash
                    // still counts as a change.
                    var changesLicensingApiUrl = !string.Equals(
                        overrideSettings._licensingApiUrl,
                        defaults._licensingApiUrl,
                        StringComparison.Ordinal);
                    var hasExplicitEnvironment = overrideSettings._environment is not null;

                    // Refuse to apply an override that changes the licensing endpoint without also declaring
                    // the target Environment explicitly.
                    if (changesLicensingApiUrl && !hasExplicitEnvironment)
                    {
                        var refusalMessage = $"Refusing to apply environmentSpecificSettings.json override at '{overridePath}': LicensingApiUrl is set but Environment is missing. Add an explicit \"Environment\": \"dev\"|\"staging\"|\"production\" entry.";
                        if (logger is not null)
                            logger.LogWarning(refusalMessage);
                        else
                            Console.WriteLine(refusalMessage);

                        // The whole override is dropped, so none of its other values apply either.
                        return null;
                    }

                    return overrideSettings;
                }
            }
            catch (Exception) { }

            return null;
        }
    }
}
