/*
 * Base for entries in the template picker menu. Each subclass supplies its group, date, cached
 * template and how the template is fetched and loaded. Selecting an entry first raises
 * PreviewSelect, whose listeners can mark it handled, and only otherwise calls OnSelected, which
 * by default fetches the template and shows it in the designer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;

namespace Galsanex.ViewModel;

public abstract class TemplateOption : MenuItem
{
	private IList<RecordTypeItem>? _rootRecordTypes;

	public IList<RecordTypeItem>? RootForms
	{
		get => _rootRecordTypes;
		set => SetProperty(ref _rootRecordTypes, value);
	}

	public abstract string? DisplayDate { get; }

	public abstract string GroupName { get; }

	public abstract DateTime? Date { get; }

	public abstract ProjectTemplate? CachedTemplate { get; }

	public TemplateType Type { get; }

	protected TemplateOption(string text, AppIcon icon, TemplateType type) : base(null, text, icon)
	{
		Type = type;
	}

	/// <summary>
	/// Gets the template
	/// May query the database if it hasn't already
	/// </summary>
	/// <returns></returns>
	public abstract Task<ProjectTemplate> GetTemplate();

	public abstract Task Load();

	public event EventHandler<HandledEventArgs>? PreviewSelect;

	protected sealed override async Task Select()
	{
		var args = new HandledEventArgs();
		PreviewSelect?.Invoke(this, args);

		// Await and wait for preview handling to complete if it set the EventArgs.HandlingTask
		if (args.HandlingTask is not null)
			await args.HandlingTask;

		// Handled is read only after HandlingTask finishes, so a listener can set it once its
		// async work is done.
		if (args.Handled)
			return;

		await OnSelected();
	}

	protected virtual async Task OnSelected()
	{
		var template = await GetTemplate().ConfigureAwait(false);

		var msg = new TemplateDesignerMessage(template, null);
		await msg.Show().ConfigureAwait(false);
	}

	protected void SetRootForms(IEnumerable<RecordTypeInfo> rootRecordTypes)
	{
		var forms = rootRecordTypes.Select(f => ReservedForms.ToForm(f));
		SetRootForms(forms);
	}

	protected void SetRootForms(IEnumerable<RecordType>? forms)
	{
		// A null sequence leaves RootForms null. Otherwise grouped and subsection forms are
		// dropped, and Distinct keeps the first item for each icon and colour pair, so two forms
		// sharing both show only once.
		RootForms = forms?.Where(f => f.GroupParentId is null && !f.IsSubsection)
			.Select(f => new RecordTypeItem(f))
			.Distinct(new RecordTypeIconCompare())
			.ToList();
	}
}

public class RecordTypeIconCompare : IEqualityComparer<RecordTypeItem>
{
	public bool Equals(RecordTypeItem? x, RecordTypeItem? y) => (x?.Color == y?.Color) && (x?.Icon == y?.Icon);

	/// <summary>
	/// Hashing on the icon alone fits Equals, because equal items always share an icon.
	/// </summary>
	public int GetHashCode(RecordTypeItem obj) => obj.Icon.GetHashCode();
}
