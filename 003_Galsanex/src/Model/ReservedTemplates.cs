/*
 * Builds project templates, either by decoding JSON sample templates held as embedded byte
 * resources or by assembling them from reserved trait sets. It also writes templates to disk as
 * .json files. The trait-based builders return the trait object alongside the template where a
 * caller may need it. Saving resolves a target directory and a file name, then picks a
 * non-clashing path when overwriting is off.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Galsanex.Storage.Model;
using Galsanex.Storage.Template;

namespace Galsanex.Model
{

    public static class ReservedTemplates
    {
        public static ProjectTemplate GetUtilitySample()
        {
            return DeserializeTemplate(Properties.Resources.Utilities_Standard);
        }
        public static ProjectTemplate GetIrrigationSample() 
        {
            return DeserializeTemplate(Properties.Resources.Irrigation_Standard);
        }
        public static ProjectTemplate GetTreeSample()
        {
            return DeserializeTemplate(Properties.Resources.Tree_Survey_example);
        }
        public static ProjectTemplate GetWaterUtilitiesSample()
        {
            return DeserializeTemplate(Properties.Resources.Water_Utilities_example);
        }
        /// <summary>
        ///  Deserialize json template using UTF8
        /// </summary>
        private static ProjectTemplate DeserializeTemplate(byte[] templateBytes)
        {
            var json = Encoding.UTF8.GetString(templateBytes);
            return ProjectTemplate.Deserialize(json);
        }

        /// <summary>
        /// Builds the same template as GetBasicRelationshipTemplateData but keeps only the template
        /// and drops the traits object.
        /// </summary>
        public static ProjectTemplate GetBasicRelationshipTemplate() => GetBasicRelationshipTemplateData().Item1;
        public static (ProjectTemplate, ReservedTraits.BasicRelationshipTraits) GetBasicRelationshipTemplateData()
        {
            var traits = new ReservedTraits.BasicRelationshipTraits();
            var recordTypes = traits.Forms;

            var newTemplate = new TemplateInfo("Sub-projects sample", 37, "#69797E") { Description = "Mapping template for points, lines and areas organized by job" };

            // The single traits object feeds all three lists: OfType picks out its Trait and
            // RecordTypeTrait items, and the Job record type becomes hierarchy level 0.
            var template = new ProjectTemplate(newTemplate,
                recordTypes.OfType<RecordType>().ToList(),
                traits.OfType<Trait>().ToList(),
                traits.OfType<RecordTypeTrait>().ToList())
            {
                TemplateData = new List<TemplateData>()
                {                    
                    TemplateData.CreateProjectHierarchyLevel(recordTypes.Job, 0)
                }
            };

            return (template, traits);
        }

        /// <summary>
        /// Discards the traits produced by the out overload, so each call still creates a fresh
        /// DefaultGisTraits.
        /// </summary>
        public static ProjectTemplate GetBasicTemplate() => GetBasicTemplate(out _);
        public static ProjectTemplate GetBasicTemplate(out ReservedTraits.DefaultGisTraits traits)
        {
            traits = new ReservedTraits.DefaultGisTraits();

            var newTemplate = new TemplateInfo("Basic", 4, "#69797E");

            return new ProjectTemplate(newTemplate,
                traits.Forms.OfType<RecordType>().ToList(),
                traits.OfType<Trait>().ToList(),
                traits.OfType<RecordTypeTrait>().ToList());
        }

        public static async Task<string> SaveFile(this ProjectTemplate template, ILocations locations, string directoryPath = null, string fileName = null, bool overwrite = true)
        {
            // A null directoryPath falls back to the templates directory from the supplied
            // locations.
            var exportDir = directoryPath ?? locations.TemplatesDirectory;
            return await SaveFile(template, exportDir, fileName, overwrite);
        }
        private static async Task<string> SaveFile(ProjectTemplate template, string exportDir, string fileName, bool overwrite)
        {
            // Creates the export directory first, so a missing folder does not make the write
            // fail.
            if (!Directory.Exists(exportDir))
            {
                Directory.CreateDirectory(exportDir);
            }

            // A null fileName falls back to the template's own name, and ".json" is always
            // appended.
            var baseName = fileName ?? template.TemplateInfo.Name;
            var baseFilePath = Path.Combine(exportDir, baseName + ".json");

            var filepath = baseFilePath;

            // With overwrite on, an existing file at the base path is reused as the target. With
            // it off, suffixes count up from 2: if "Basic.json" and "Basic (2).json" both exist,
            // the loop settles on "Basic (3).json".
            if (!overwrite)
            {
                var fileCount = 2;
                while (File.Exists(filepath))
                {
                    filepath = Path.Combine(exportDir, baseName + $" ({fileCount})" + ".json");
                    fileCount++;
                }
            }

            // Hands the write to the template's SaveFile with the resolved full path.
            await template.SaveFile(filepath);

            // Returns the path actually written, which may carry a numeric suffix.
            return filepath;
        }

        public static (ProjectTemplate, ReservedTraits.IxriVanTraits) GetVetTemplate()
        {
            var traits = new ReservedTraits.IxriVanTraits();
            var forms = traits.Forms;

            var newTemplate = new TemplateInfo("Veterinary", 41, "#673AB7") { Description = "Equine veterinary management and record keeping" };

            // Builds two hierarchy levels: Location records at level 0 and Animal records beneath
            // them at level 1.
            var template = new ProjectTemplate(newTemplate,
                forms.OfType<RecordType>().ToList(), 
                traits.OfType<Trait>().ToList(), 
                traits.OfType<RecordTypeTrait>().ToList())
            {
                TemplateData = new List<TemplateData>()
                {
                    TemplateData.CreateProjectHierarchyLevel(forms.Location, 0),
                    TemplateData.CreateProjectHierarchyLevel(forms.Animal, 1)
                }
            };

            return (template, traits);
        }
    }
}
