/*
 * Sends app telemetry to Application Insights and Sentry. The constructor sets the shared static
 * telemetry client and log extraction service, so the wrapper must be built before the static
 * calls can reach those sinks. An event goes to both sinks: a telemetry event, a Sentry breadcrumb
 * and a short Sentry transaction tagged with its properties. Errors go only to Sentry, with
 * optional context and an attachment. User and project changes update the Sentry scope and the
 * telemetry context so later reports carry them. Log tails are trimmed, gzipped and attached to
 * Sentry hints.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel;
using Serilog.Core;
using Serilog.Events;
using Serilog.Parsing;
using Sentry;
using Newtonsoft.Json;
using Galsanex.Model;
using Galsanex.Services;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using Sentry.Protocol;

namespace Galsanex
{
	public class AnalyticsWrapper : IAnalytics
	{
		private const string AdditionalInfoContextName = "Additional Info";

		private const string ActiveProjectContextName = "Active Project";

		private const string EventTransactionName = "event";
		
		private static Galsanex.Services.ILogExtractionService _logExtractionService;
		/// <summary>
		/// Static and overwritten by every construction, so the client of the most recently
		/// constructed wrapper serves all the static calls.
		/// </summary>
		private static TelemetryClient _telemetryClient;

		public const string ProductionEnvironment = "production";
		public const string StagingEnvironment = "staging";
		public const string DevelopmentEnvironment = "development";

		public AnalyticsWrapper(IAppSettings appSettings, ILocations locations, ILogExtractionService logExtractionService,
			IDeviceInformationService deviceInformationService)
		{
			var telemetryConfiguration = TelemetryConfiguration.CreateDefault();
			telemetryConfiguration.ConnectionString = appSettings.ApplicationInsightsConnectionString;
			// Unsent telemetry is stored in the error logs directory, and the channel is
			// initialized with the configuration before being assigned to it.
			var telemetryChannel = new ServerTelemetryChannel { StorageFolder = locations.ErrorLogsDirectory };
			telemetryChannel.Initialize(telemetryConfiguration);
			telemetryConfiguration.TelemetryChannel = telemetryChannel;

			_telemetryClient = new TelemetryClient(telemetryConfiguration);
			// Device details become global properties, attached to every telemetry item this
			// client sends.
			_telemetryClient.Context.GlobalProperties["DeviceModel"] = deviceInformationService.GetDeviceModel();
			_telemetryClient.Context.GlobalProperties["DeviceOem"] = deviceInformationService.GetDeviceOemName();
			_telemetryClient.Context.GlobalProperties["DeviceOSVersion"] = deviceInformationService.GetOsVersion();

			_logExtractionService = logExtractionService;
		}

		/// <inheritdoc />
		void IAnalytics.TrackEvent([Localizable(false)] string name, IDictionary<string, string> properties)
		{
			TrackEvent(name, properties);
		}

		/// <summary>
		/// Tracks the event.
		/// </summary>
		/// <param name="name">The name of the event.</param>
		/// <param name="properties">The properties associated with the event.</param>
		public static void TrackEvent([Localizable(false)] string name, IDictionary<string, string> properties = null)
		{
			// Null-conditional, so events raised before construction are skipped here but still
			// reach Sentry below.
			_telemetryClient?.TrackEvent(name, properties);
			
			// Add breadcrumb to Sentry to see user actions when an error is reported.
			SentrySdk.AddBreadcrumb(name, data: properties);

			// Each event becomes a transaction named by EventTransactionName, with the event name
			// as its operation; it is finished straight after tagging.
			var transaction = SentrySdk.StartTransaction(EventTransactionName, name);
			if (properties is not null)
			{
				foreach (var property in properties)
				{
					// Properties with null keys are skipped; null values become empty tags.
					if (property.Key is not null)
					{
						// Metadata in Sentry must be lowercase. Hence the 'ToLower' calls.
						transaction.SetTag(property.Key.ToLower(), property.Value?.ToLower() ?? string.Empty);
					}
				}
			}

			transaction.Finish();
		}

		public static void TrackError(Exception exception, IDictionary<string, string> properties = null,
			string attachment = null)
		{
			SentrySdk.CaptureException(exception, scope =>
			{
				// All properties form one context entry under AdditionalInfoContextName; a blank
				// attachment adds nothing.
				if (properties is not null) { scope.Contexts[AdditionalInfoContextName] = properties; }
				if (!string.IsNullOrWhiteSpace(attachment))
				{
					scope.AddAttachment(Encoding.UTF8.GetBytes(attachment), GetSentryErrorLogFileName());
				}
			});
		}

		/// <summary>
		/// Any failure is swallowed, including a null log extraction service before construction,
		/// so the hint simply gets no attachment.
		/// </summary>
		public static void AddLogsToHint(SentryHint hint)
		{
			try
			{
				// Takes the last 1500 log lines and caps each one; a 1200-character line keeps its
				// first 1000 characters plus the truncated marker.
				IEnumerable<string> lines = _logExtractionService.TailLog(1500).Select(s =>
					s.Length > 1000
						? s.Substring(0, 1000) + "...[truncated]"
						: s);
				string text = string.Join(Environment.NewLine, lines);

				// An empty log adds no attachment.
				if (!string.IsNullOrWhiteSpace(text))
				{
					hint.AddAttachment(CompressData(Encoding.UTF8.GetBytes(text)), GetSentryErrorLogFileName());
				}
			}
			catch (Exception)
			{
				// Do not try to log this exception, because it can become an infinite loop.
			}
		}

		public static byte[] CompressData(byte[] textData)
		{
			// Null or empty input is returned as is, not wrapped in a gzip header.
			if (textData is null || textData.Length == 0)
			{
				return textData;
			}
			
			using var outputStream = new MemoryStream();
			// The gzip stream is closed in its own block so its final bytes are written before the
			// buffer is read; reading inside the block would yield an incomplete archive.
			using (var compressionStream = new GZipStream(outputStream, CompressionLevel.Fastest))
			{
				compressionStream.Write(textData, 0, textData.Length);
			}
			return outputStream.ToArray();
		}

		public static void UpdateActiveProject(string projectId, string projectName)
		{
			try
			{
				SentrySdk.ConfigureScope(scope =>
				{
					// Copies the user only when Sentry has no email yet, taking it from the
					// telemetry user that UpdateActiveUser sets, so an existing Sentry user is
					// kept.
					if (scope.User.Email is null)
					{
						if (_telemetryClient.Context?.User?.AuthenticatedUserId is not null)
						{
							scope.User.Email = _telemetryClient.Context.User.AuthenticatedUserId;
							scope.User.Id = _telemetryClient.Context.User.AccountId;
						}
					}
					
					// Both id and name are needed; otherwise the project context is cleared rather
					// than left in place.
					if (!string.IsNullOrWhiteSpace(projectId) && !string.IsNullOrWhiteSpace(projectName))
					{
						scope.Contexts[ActiveProjectContextName] = new Dictionary<string, string>
						{
							{ "Id", projectId },
							{ "Name", projectName },
						};
					}
					else
					{
						scope.Contexts[ActiveProjectContextName] = null;
					}
				});
			}
			catch (Exception)
			{
				// Do not try to log this exception, because it can become an infinite loop.
			}
		}

		public static void UpdateActiveUser(string userId, string userEmail)
		{
			try
			{
				SentrySdk.ConfigureScope(scope =>
				{
					// Both values must be non-blank to set the user on Sentry and on the telemetry
					// context; otherwise the UserId global property is removed and Sentry gets an
					// empty user.
					if (!string.IsNullOrWhiteSpace(userId) && !string.IsNullOrWhiteSpace(userEmail))
					{
						scope.User = new SentryUser
						{
							Id = userId,
							Email = userEmail,
						};
						_telemetryClient.Context.GlobalProperties["UserId"] = userId;
						_telemetryClient.Context.User.AccountId = userId;
						_telemetryClient.Context.User.AuthenticatedUserId = userEmail;
					}
					else
					{
						if (_telemetryClient?.Context.GlobalProperties.ContainsKey("UserId") ?? false)
						{
							_telemetryClient.Context.GlobalProperties.Remove("UserId");
						}

						scope.User = new SentryUser();
					}
				});
			}
			catch (Exception)
			{
				// Do not try to log this exception, because it can become an infinite loop.
			}
		}

		public static void TrackAppStart()
		{
			TrackEvent("App Start");
		}

		public static string GetEnvironmentFromBackendUrl(string backendUrl)
		{
			// Exact string match, so a URL that differs in case or in its trailing slash falls
			// through to development.
			return backendUrl switch
			{
				"https://backend-production.example/" => ProductionEnvironment,
				"https://backend-staging.example/" => StagingEnvironment,
				_ => DevelopmentEnvironment,
			};
		}

		private static string GetSentryErrorLogFileName()
		{
			// The name carries the current local time, formatted by the current culture.
			return $"LOG-{DateTimeOffset.Now.ToString()}.txt.gz";
		}
	}
}
