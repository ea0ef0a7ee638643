using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.WebApi.Shared;
using Galsanex.Model;

namespace Galsanex.ViewModel;

public static partial class IxriVanHelpers
{
    #region App information
    public static string AppName => "Veterinary";
    #endregion

    #region Traits
    private static WeakReference<IxriVanTraits> _ixriVan;
    /// <summary>
    /// The cached instance is held only weakly, so once no caller holds the traits the next read
    /// builds a fresh set.
    /// </summary>
    internal static IxriVanTraits IxriVan 
    { 
        // Reuse only while the cached AnimalName trait has no OwnedById; as soon as one is set, a
        // new IxriVanTraits is built so its data ids are produced afresh.
        get
        {
            //Prevent any data id mismatches - no other way to do this until wider-sweeping change
            //Reset IxriVan if owner has changed to get correct data ids
            if(_ixriVan?.TryGetTarget(out var ee) == true && string.IsNullOrEmpty(ee.AnimalName.OwnedById))
            {
                return ee;
            }

            // The IxriVanTraits constructor assigns this property itself, so the extra wrap below
            // replaces that reference with an equivalent one.
            ee = new IxriVanTraits();
            _ixriVan = new WeakReference<IxriVanTraits>(ee);
            return ee;
        }
        // Set only from the IxriVanTraits constructor, so whichever instance was built last
        // becomes the cached one.
        private set => _ixriVan = new WeakReference<IxriVanTraits>(value);
    }
    #endregion

    /// <summary>
    /// Each call builds a new trait set and, through the constructor, makes it the cached IxriVan.
    /// The returned pair holds the same set that was used to build the template.
    /// </summary>
    public static (ProjectTemplate Template, IxriVanTraits IxriVan) GetVetTemplate()
    {
        var ixriVan = new IxriVanTraits();

        var records = ixriVan.RecordTypes;

        // RecordTypes, Traits and RecordTypeTraits are all drawn from the one GalsanexData list by
        // type. Location is hierarchy level 0 and Animal level 1, so animals nest under locations.
        var registry = new ProjectTemplate(new TemplateInfo("Veterinary", 41, "#673AB7")
        {
            Description = "Equine veterinary management and record keeping"
        }, records.OfType<RecordType>().ToList(), ixriVan.OfType<Trait>().ToList(), ixriVan.OfType<RecordTypeTrait>().ToList())
        {
            // Hierarchy levels
            TemplateData = new()
            {
                TemplateData.CreateProjectHierarchyLevel(records.Location, 0),
                TemplateData.CreateProjectHierarchyLevel(records.Animal, 1)
            }
        };

        return (registry, ixriVan);
    }

    /// <summary>
    /// Events are shown newest first by trait date. Each related column follows EventAnimal to the
    /// animal's location, primary contact and that contact's phone.
    /// </summary>
    public static ReportGenerationPath CreateEventReportPath()
    {
        var quickFilter = new QuickFilter()
        {
            Query = new()
            {
                RecordTypeFilters = [IxriVan.RecordTypes.Event.Id],
                Descending = true,
                SortOption = SortOption.TraitDateTime
            },
            VisibleColumns =
            [
                (RecordColumnHeaderType.Date, IxriVan.EventDate.Id),
                (RecordColumnHeaderType.RelatedTrait, RecordColumnPath.ToTraitPathString(IxriVan.EventAnimal, IxriVan.AnimalLocation)),
                (RecordColumnHeaderType.RelatedTrait, RecordColumnPath.ToTraitPathString(IxriVan.EventAnimal, IxriVan.PrimaryContact)),
                (RecordColumnHeaderType.RelatedTrait, RecordColumnPath.ToTraitPathString(IxriVan.EventAnimal, IxriVan.PrimaryContact, IxriVan.Phone))
            ]
        };

        // Of the three reports, only this one adds the user column.
        var reportPath = new ReportGenerationPath(quickFilter)
        {
            IncludeUserColumn = true,
            AllSearchRecordTypeTraits = true
        };

        return reportPath;
    }

    /// <summary>
    /// Exams are listed oldest first. The related columns follow the same path as the event report,
    /// but start from AnimalExamined.
    /// </summary>
    public static ReportGenerationPath CreateExamReportPath()
    {
        var quickFilter = new QuickFilter()
        {
            Query = new()
            {
                RecordTypeFilters = [IxriVan.RecordTypes.Exam.Id],
                Descending = false,
                SortOption = SortOption.TraitDateTime
            },
            VisibleColumns =
            [
                (RecordColumnHeaderType.Date, IxriVan.ExamDate.Id),
                (RecordColumnHeaderType.RelatedTrait, RecordColumnPath.ToTraitPathString(IxriVan.AnimalExamined, IxriVan.AnimalLocation)),
                (RecordColumnHeaderType.RelatedTrait, RecordColumnPath.ToTraitPathString(IxriVan.AnimalExamined, IxriVan.PrimaryContact)),
                (RecordColumnHeaderType.RelatedTrait, RecordColumnPath.ToTraitPathString(IxriVan.AnimalExamined, IxriVan.PrimaryContact, IxriVan.Phone))
            ]
        };

        var reportPath = new ReportGenerationPath(quickFilter)
        {
            AllSearchRecordTypeTraits = true
        };

        return reportPath;
    }

    /// <summary>
    /// This lists mares by directory order and filters them against stallion records through the
    /// BreedStallion reference.
    /// </summary>
    public static ReportGenerationPath CreateStallionReportPath()
    {
        var quickFilter = new QuickFilter()
        {
            Query = new()
            {
                RecordTypeFilters = [IxriVan.RecordTypes.Mare.Id],
                Descending = false,
                SortOption = SortOption.Directory
            },
            VisibleColumns =
            [
                (RecordColumnHeaderType.Trait, IxriVan.AnimalName.Id),
                (RecordColumnHeaderType.Trait, IxriVan.PrimaryContact.Id),
                (RecordColumnHeaderType.RelatedTrait, RecordColumnPath.ToTraitPathString(IxriVan.PrimaryContact, IxriVan.Phone))
            ]
        };

        var reportPath = new ReportGenerationPath(quickFilter)
        {
            AllSearchRecordTypeTraits = true
        };

        // Connects Stallion records to this report through the mare's BreedStallion column.
        reportPath.SetFilterColumn(IxriVan.RecordTypes.Stallion, RecordDataColumnHeader.ToColumnPath(IxriVan.BreedStallion));

        return reportPath;
    }

    /// <summary>
    /// This is a mutable static field, not a constant.
    /// </summary>
    public static string LegacyTemplateName = "IxriVan";

    /// <summary>
    /// Builds a full template and keeps only the template, but the traits it creates still replace
    /// the cached IxriVan.
    /// </summary>
    internal static ProjectTemplate CreateIxriVanTemplate()
    {
        return GetVetTemplate().Template;
    }
}
