/*
 * Writes a project template to a JSON file and returns the path written. The directory defaults to
 * the templates location and is created if missing. The name defaults to the template's name, and
 * numbered names avoid overwriting.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GARRINIX.Devices.Configurations;
using Galsanex.Model; using Galsanex.Storage.Template;

namespace DorneBex.DataSync.Template
{
	public static class ProjectTemplateExtensions
	{
		public static async Task<string> SaveFile(this ProjectTemplate template, ILocations locations,
			string directoryPath = null, string fileName = null, bool overwrite = true)
		{
			string exportDir = directoryPath ?? locations.TemplatesDirectory;

			return await SaveFile(template, exportDir, fileName, overwrite);
		}
		
		private static async Task<string> SaveFile(ProjectTemplate template, string exportDir,
			string fileName, bool overwrite)
		{
			if (!Directory.Exists(exportDir))
				Directory.CreateDirectory(exportDir);

			string inputFileName = fileName ?? template.TemplateInfo.Name;
			string filepath = Path.Combine(exportDir, inputFileName + ".json");

			if (!overwrite)
			{
				// With overwrite off, if Site.json exists it tries Site (2).json, then Site
				// (3).json, until a free name is found.
				for (int c = 2; File.Exists(filepath); c++)
				{
					filepath = Path.Combine(exportDir, inputFileName + $" ({c}).json");
				}
			}

			await template.SaveFile(filepath);
			return filepath;
		}
	}
}
