using GARRINIX.CoordinateSystems;
using Galsanex.Storage.Template;

namespace DorneBex.DataSync.Template
{
	/// <summary>
	/// The vertical datum and geoid model of a template, kept in the template's stored codes.
	/// </summary>
	public static class ProjectTemplateSpatialExtensions
	{
		extension(ProjectTemplate template)
		{
			public VerticalDatum VerticalDatum
			{
				get => (VerticalDatum)(template.VerticalDatumCode ?? (int)VerticalDatum.Legacy);
				set => template.VerticalDatumCode = (int)value;
			}

			public GeoidModelReference? GeoidModel
			{
				get => template.GeoidModelId is null ? null : new GeoidModelReference(template.GeoidModelId, template.GeoidModelName ?? template.GeoidModelId);
				set
				{
					template.GeoidModelId = value?.Id;
					template.GeoidModelName = value?.Name;
				}
			}
		}
	}
}
