using System;
using System.IO;
using System.Threading.Tasks;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using Microsoft.Extensions.Logging;
using Galsanex.Model;

namespace Galsanex.ViewModel;

/// <summary>
/// Exists so projects can be shown as a template
/// Template will be exported from the project when selected
/// </summary>
public class DatabaseTemplate : TemplateOption
{
	private readonly IApplication _app;
	private readonly string _dbFilepath;
	private readonly ILogger _logger;
	private ProjectTemplateInfo? _projectTemplateInfo;
	private ProjectTemplate? _exported;
	private string _groupName;
	private readonly FileInfo _fileInfo;
	private readonly LocalStorageInfo _info;

	/// <summary>
	/// The project's own icon and colour stand until <see cref="Load"/> reads the stored ones; the
	/// projects are listed under the previous projects group.
	/// </summary>
	public DatabaseTemplate(LocalStorageInfo info, IApplication app) : base(info.Name, info.Icon is int icon ? (AppIcon)icon : AppIcon.Project, TemplateType.ExistingProject)
	{
		_info = info;
		_app = app;
		_dbFilepath = info.Filepath;
		_fileInfo = new FileInfo(info.Filepath);
		_logger = app.Ioc.Get<ILoggerFactory>().CreateLogger<DatabaseTemplate>();
		_groupName = Properties.StringResources.Template_PreviousProjects;
		if (info.Color is not null)
			Color = info.Color;
	}

	public override string DisplayDate => _fileInfo.LastWriteTime.ToString("d");
	public override string GroupName => _groupName;

	public override DateTime? Date => _fileInfo.LastWriteTime;

	public override ProjectTemplate? CachedTemplate => _exported;

	public bool IsMasterTemplate => _info.IsMasterTemplate;
	public string MasterProjectId => _info.ProjectId;

	public override async Task<ProjectTemplate> GetTemplate()
	{
		_logger.LogDebug($"Exporting database schema from {Text}");

		// Open the project db
		IDataStorage dataStorage;
		var storage = _app.Ioc.Get<IProjectStorage>();
		DataStorage? ownedStorage = null;
		// Reuses the project already open when both name and path match, rather than opening the
		// same database a second time.
		if (storage.ActiveDatabaseName == Text && storage.ActiveDatabasePath == _dbFilepath)
		{
			_logger.LogDebug($"The active storage is already opened as {Text}");
			dataStorage = storage;
		}
		else
		{
			var opened = new DataStorage(_logger.ToDebugLogger());
			await opened.OpenReadonly(_dbFilepath, _info.ProjectId);

			ownedStorage = opened;
			dataStorage = opened;
		}

		// Only storage opened here is closed; the active project's storage must stay open for the
		// rest of the app.
		try
		{
			// Get the ExportedTemplate information
			_exported = await dataStorage.ExportTemplate();
			// A project opened read-only here has no srid in its storage info; the registry's has it.
			_exported.Srid ??= _info.Srid;
			return _exported;
		}
		finally
		{
			// Close the storage if this function created it
			ownedStorage?.Close();
		}
	}

	protected override Task OnSelected()
	{
		// Relies on GetTemplate having run first to fill _exported; passing _info lets the
		// designer know which project it came from.
		var msg = new TemplateDesignerMessage(_exported!, _info);

		return msg.Show();
	}

	public override async Task Load()
	{
		_logger.LogDebug($"Opening database '{Text}' to extract project info");
		// Opened read-only and disposed at the end so listing projects never changes or holds
		// their databases.
		using var dataStorage = new DataStorage(_logger.ToDebugLogger());
		await dataStorage.OpenReadonly(_dbFilepath, _info.ProjectId);

		_projectTemplateInfo = dataStorage.ProjectTemplateInfo;

		// Icon and colour are changed only when the project defines them, so otherwise the values
		// given at construction stay.
		if (_projectTemplateInfo?.Icon is not null)
			Icon = (AppIcon)_projectTemplateInfo.Icon;

		if (_projectTemplateInfo?.Color is not null)
			Color = _projectTemplateInfo.Color;

		var rootForms = await dataStorage.GetRootRecordTypes();
		SetRootForms(rootForms);

		_logger.LogDebug($"Finished extracting project info from '{Text}'");
	}

	public void SetGroupName(string name)
	{
		_groupName = name;
	}
}
