using System;
using System.Threading;
using System.Threading.Tasks;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.WebApi.Shared.Models.Enums;
using Microsoft.Extensions.Logging;
using Galsanex.Auth;
using Galsanex.Properties;

namespace Galsanex.Model;

public class ProjectStorage : SynchronizableDataStorage, IProjectStorage, ISynchronizableDataStorage, IDataStorage, Galsanex.Storage.Template.ITemplateStorage, ITransactionalStorage
{
	private readonly IAccountManager _accountManager;

	private Notification _licenseNotification;

	public IApplication App { get; }

	public ILogger Logger { get; }

	public IBlobStorageClient BlobStorageClient => this;

	public ProjectStorage(IApplication app, IAccountManager accountManager, ILogger logger)
		: base(logger.ToDebugLogger())
	{
		_accountManager = accountManager;
		App = app;
		Logger = logger;
	}

	/// <summary>
	/// Sync runs only after a license check; otherwise the call returns without syncing.
	/// </summary>
	protected override async Task SynchronizeAsync(bool push, bool pull, bool pullTemplates, bool pushAttachments = true, CancellationToken? token = default(CancellationToken?))
	{
		// While a license warning is still showing, sync requests are dropped without rechecking,
		// so the warning is not raised again.
		if (_licenseNotification == null || _licenseNotification.IsDismissed)
		{
			Notification notification = await LicenseRequiredNotification.DetermineAndShow(_accountManager, StringResources.ProjectStorage_CloudSyncPreventedNoLicense, NotificationType.Toast, LicenseScope.DataCapture);
			// A returned notification means no active license; keeping it suppresses further
			// checks, and sync is skipped.
			if (notification != null)
			{
				_licenseNotification = notification;
				Logger.LogWarning("Cloud sync prevented because active license not found");
			}
			else
			{
				await base.SynchronizeAsync(push, pull, pullTemplates, pushAttachments, token);
			}
		}
	}

	IGeodatabaseConversionClient IProjectStorage.GeodatabaseConversionClient => GeodatabaseConversionClient;

	Task IProjectStorage.SyncUserTable(CancellationToken token)
	{
		return SyncUserTable(token);
	}
}
