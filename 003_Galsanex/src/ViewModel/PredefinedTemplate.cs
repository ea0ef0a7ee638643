/*
 * Wraps a ProjectTemplate already in memory as a sample entry. Its name, icon, description, colour
 * and root forms come from the template at construction, it has no date, and GetTemplate and Load
 * return the same instance without any I/O.
 */
using System;
using System.Threading.Tasks;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;

namespace Galsanex.ViewModel;

public class PredefinedTemplate : TemplateOption
{
	private readonly ProjectTemplate _template;

	public PredefinedTemplate(ProjectTemplate template) : base(template.TemplateInfo.Name, (AppIcon)template.TemplateInfo.Icon, TemplateType.Predefined)
	{
		_template = template;
		SetRootForms(template.Forms);
		Description = template.TemplateInfo.Description;
		// A template without a colour falls back to DefaultColor.
		Color = template.TemplateInfo.Color ?? DefaultColor;
	}

	public override string? DisplayDate => null;
	public override string GroupName => Properties.StringResources.Template_SampleTemplates;

	public override DateTime? Date => null;

	public override ProjectTemplate CachedTemplate => _template;

	public override Task<ProjectTemplate> GetTemplate() => Task.FromResult(_template);

	public override async Task Load()
	{
		await GetTemplate();
	}
}
