/*
 * Lists a JSON template file from disk in the template picker. Load reads the file's text and a
 * summary of it to fill in the date, name, description, icon, colour and root forms, and reads
 * again only when the last write time has changed. GetTemplate turns the stored text into a full
 * ProjectTemplate once and caches it, reading the file itself if Load has not run. OnSelected
 * builds its template from the stored text on each call instead of reusing the cached one, then
 * opens the designer with it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using Newtonsoft.Json;

namespace Galsanex.ViewModel;

public class FileTemplate : TemplateOption
{
	private readonly string _filepath;

	private DateTime _date;
	private string? _displayDate;
	private ProjectTemplate? _template;
	private string? _serialized;
	private FileInfo? _fileInfo;

	/// <summary>
	/// Until Load runs, the file name without its extension is the text and the closed document
	/// icon is the icon.
	/// </summary>
	public FileTemplate(string filepath) : base(Path.GetFileNameWithoutExtension(filepath), AppIcon.DocClosed, TemplateType.File)
	{
		_filepath = filepath;
	}

	public override string? DisplayDate => _displayDate;
	public override string GroupName => Properties.StringResources.Template_CustomTemplates;

	public override DateTime? Date => _date;

	public override ProjectTemplate? CachedTemplate => _template;

	public override async Task<ProjectTemplate> GetTemplate()
	{
		ProjectTemplate exported;
		// The first call deserializes and keeps the result, and later calls return that same
		// object.
		if (_template is null)
			exported = _template = await DeserializeFromFile();
		else
			exported = _template;

		// Shouldn't load forms before this because templates could get saved/updated while re-opening
		if (RootForms is null || RootForms.Count == 0)
			SetRootForms(exported.Forms);

		return exported;
	}

	private async Task<ProjectTemplate> DeserializeFromFile()
	{
		// When Load has already stored the file text, it is parsed without opening the file again.
		if (_serialized is null)
		{
			using var reader = File.OpenText(_filepath);
			_serialized = await reader.ReadToEndAsync().ConfigureAwait(false);
		}

		return ProjectTemplate.Deserialize(_serialized);
	}

	protected override async Task OnSelected()
	{
		ProjectTemplate exported;

		// The text branch parses a new template for each selection rather than handing over the
		// instance cached by GetTemplate.
		if (_serialized is null)
			exported = await DeserializeFromFile().ConfigureAwait(false);
		else
			exported = ProjectTemplate.Deserialize(_serialized);

		var msg = new TemplateDesignerMessage(exported, null);
		await msg.Show().ConfigureAwait(false);
	}

	private async Task LoadTemplateInfo()
	{
		// See if the file has changed since the last time the info was loaded
		if (_fileInfo is not null)
		{
			// On later loads the cached FileInfo is refreshed, and an unchanged last write time
			// means the stored text and shown values are still current, so nothing is reread.
			var last = _fileInfo.LastWriteTime;
			_fileInfo.Refresh();

			if (last == _fileInfo.LastWriteTime)
				return;
		}

		_fileInfo = new FileInfo(_filepath);
		_date = _fileInfo.LastWriteTime;
		_displayDate = _fileInfo.LastWriteTime.ToString("d");
		OnPropertyChanged(nameof(DisplayDate));

		using var reader = File.OpenText(_filepath);
		_serialized = await reader.ReadToEndAsync().ConfigureAwait(false);
		// Only the summary shape is parsed here, which is enough for the picker. A null result or
		// missing template info raises FormatException.
		var summary = JsonConvert.DeserializeObject<ProjectTemplateSummary>(_serialized);
		if (summary is null || summary.TemplateInfo is null)
			throw new FormatException($"Failed to deserialize template from {_filepath}");

		var template = summary.TemplateInfo;

		if (!string.IsNullOrWhiteSpace(template.Color))
			Color = template.Color;

		// An icon value of 0 is treated as unset and keeps the current icon.
		if (template.Icon != 0)
			Icon = (AppIcon)template.Icon;

		Description = template.Description;
		Text = template.Name;

		// Only forms without a group parent are converted here. SetRootForms then also drops
		// subsections and repeats of the same icon and colour.
		SetRootForms(summary.Forms.Where(f => f.GroupParentId is null).Select(f => ReservedForms.ToForm(f)));
	}

	public override async Task Load()
	{
		await LoadTemplateInfo().ConfigureAwait(false);
	}

	public void Delete() => File.Delete(_filepath);
}
