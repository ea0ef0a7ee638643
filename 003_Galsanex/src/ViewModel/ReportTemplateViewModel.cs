/*
 * Menu entry for a report template, built either from a quick filter, which is wrapped into a
 * single-path template at construction, or from a saved template; selecting it hides the parent
 * screen and opens the quick report screen for that template.
 */
using Galsanex.Data.Export;
using Galsanex.Model;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;

namespace Galsanex.ViewModel;

public class ReportTemplateViewModel : MenuItem
{
	/// <summary>
	/// IsQuickFilter and QuickFilter are set before GetAsTemplate runs, which is what sends it down
	/// the quick-filter branch.
	/// </summary>
	public ReportTemplateViewModel(string displayName, QuickFilter filter, AppIcon icon, ScreenChangeMessage parent)
		: base(null, displayName, icon)
	{
		QuickFilter = filter;
		Parent = parent;
		IsQuickFilter = true;
		Template = GetAsTemplate();
	}

	public ReportTemplateViewModel(string displayName, ReportTemplate template, AppIcon icon, ScreenChangeMessage parent) : base(null, displayName, icon)
	{
		Template = template;
		Parent = parent;
		IsQuickFilter = false;
	}

	public bool IsQuickFilter { get; }

	public QuickFilter QuickFilter { get; }

	public ReportTemplate Template { get; }

	public ScreenChangeMessage Parent { get; }

	/// <summary>
	/// Optional override for the select action.  Primarily used in testing.
	/// </summary>
	public Action<ReportTemplateViewModel> OverrideAction { get; set; }

	/// <summary>
	/// With no parent, or with an override set, it only marks itself selected and runs the override
	/// if there is one.
	/// </summary>
	protected override async Task Select()
	{
		if (Parent is null || OverrideAction is not null)
		{
			IsSelected = true;
			OverrideAction?.Invoke(this);
			return;
		}
		await Parent.Hide().ConfigureAwait(false);
		GenerateQuickReportMessage window = new(Template) { Name = Text, IsExistingTemplate = true };
		await window.Show().ConfigureAwait(false);
	}

	public ReportTemplate GetAsTemplate()
	{
		if (!IsQuickFilter)
		{
			return Template;
		}
		return ToTemplate(QuickFilter);
	}

	internal static ReportTemplate ToTemplate(QuickFilter quickFilter)
	{
		return new ReportTemplate { Path = new(quickFilter, null) };
	}
}
