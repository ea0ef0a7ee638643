/*
 * Icon lookups for forms and traits, conversion of RecordTypeInfo into RecordType, and fixed sets
 * of reserved record types. Each set is a list that builds its forms in its constructor and passes
 * itself to InitReserved. That call adds each reserved copy to the list, and the same copy is kept
 * in a property. Parent forms are built before their children because each child copies its
 * parent's Id into GroupParentId, and InitReserved's copy keeps that Id.
 */
using System.Collections.Generic;
using Ical.Net.DataTypes;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Template;

namespace Galsanex.Model;

public static class ReservedForms
{
    /// <summary>
    /// The breeding form set is shared through ReservedTraits.IxriVan rather than built anew for
    /// each call.
    /// </summary>
    internal static IxriVanForms IxriVan => ReservedTraits.IxriVan.Forms;


    public static AppIcon GetIcon(this RecordType recordType)
    {
        // A null record type, style or icon gives the default AppIcon rather than null.
        return (AppIcon?)recordType?.Style?.Icon ?? default;
    }

    public static AppIcon GetIcon(this Record record)
    {
        // Unlike the other overloads, this one casts directly with no null handling and never
        // returns null.
        return (AppIcon)record.Icon;
    }

    public static AppIcon? GetIcon(this Trait trait)
    {
        var iconValue = trait?.MetaData?.Icon;
        // Returns null when the trait, its metadata or its icon is missing.
        return iconValue.HasValue ? (AppIcon)iconValue.Value : null;
    }

    public static AppIcon? GetIcon(this RecordTypeTrait recordTrait)
    {
        // The record type trait's own icon takes precedence, and the underlying trait's icon is
        // used only when it is absent.
        var iconValue = recordTrait?.MetaData?.Icon ?? recordTrait?.Trait.MetaData?.Icon;
        return iconValue.HasValue ? (AppIcon)iconValue.Value : null;
    }


    /// <summary>
    /// Converts the information in the record type info to a real record type
    /// </summary>
    public static RecordType ToForm(this RecordTypeInfo recordTypeInfo)
    {
        // Only the name, style, Id and the two parent ids are carried over; the three other
        // constructor arguments are passed as null.
        return new RecordType(recordTypeInfo.Name, recordTypeInfo.Style, null, null, null, recordTypeInfo.Id)
        {
            GroupParentId = recordTypeInfo.GroupParentId,
            SubsectionParentId = recordTypeInfo.SubsectionParentId
        };
    }

    public class BasicRelationshipForms : List<GalsanexData>
    {
        public BasicRelationshipForms()
        {
            // InitReserved adds the form to this list and returns the renamed copy, so the
            // property and the list entry are the same instance.
            Job = new RecordType("Job", new StyleMetaData((int)AppIcon.Attach, "#FF5722"))
            {
                MetaData = new RecordTypeMetaData { Workspace = WorkspaceType.List, StyleOverrideable = true }
            }.InitReserved(this, "Job");

            // The reserved id is "Features" while the display name is "Feature".
            Features = new RecordType("Feature", (int)AppIcon.Point, "#00BCD4")
            {
                MetaData = new RecordTypeMetaData() { StyleOverrideable = true }
            }.InitReserved(this, "Features");

            // Features must already be assigned here, since Point, Line and Area take its Id as
            // their group parent.
            Point = new RecordType("Point", (int)AppIcon.Point, "#c62828")
            {
                GroupParentId = Features.Id
            }.InitReserved(this, "Point");

            Line = new RecordType("Line", (int)AppIcon.LineTool, "#1565C0")
            {
                GroupParentId = Features.Id
            }.InitReserved(this, "Line");

            Area = new RecordType("Area", (int)AppIcon.AreaChart, "#C0CA33")
            {
                GroupParentId = Features.Id
            }.InitReserved(this, "Area");
        }

        public RecordType Job { get; }
        public RecordType Features { get; }
        public RecordType Point { get; }

        public RecordType Line { get; }

        public RecordType Area { get; }
    }

    public class DefaultGisForms : List<GalsanexData>
    {
        public DefaultGisForms()
        {
            Point = new RecordType("Point", (int)AppIcon.MapPin, "#e53935")
            {
                MetaData = new RecordTypeMetaData { StyleOverrideable = true }
            }.InitReserved(this, "Point");

            Line = new RecordType("Line", (int)AppIcon.Polyline3, "#1E88E5")
            {
                MetaData = new RecordTypeMetaData() { StyleOverrideable = true }
            }.InitReserved(this, "Line");

            // The preset ReservedName equals the id passed to InitReserved; a different value
            // would make InitReserved throw.
            Area = new RecordType("Area", (int)AppIcon.AreaChart, "#A8C914")
            {
                MetaData = new RecordTypeMetaData() { StyleOverrideable = true },
                ReservedName = "Area"
            }.InitReserved(this, "Area");

            Record = new RecordType("Record", (int)AppIcon.Document, "#00BCD4")
            {
                ReservedName = "Record"
            }.InitReserved(this, "Record");
        }

        public RecordType Point { get; }

        public RecordType Line { get; }

        public RecordType Area { get; }

        public RecordType Record { get; }
    }

    public class IxriVanForms : List<GalsanexData>
    {
        public IxriVanForms()
        {

            // Every form in this set presets ReservedName to the same string it passes to
            // InitReserved, so the ambiguity check in InitReserved is not triggered.
            Contact = new RecordType("Contact", (int)AppIcon.Contact, "#e53935")
            {
                ReservedName = "Contact"
            }.InitReserved(this, "Contact");

            Location = new RecordType("Location", (int)AppIcon.GlobeModel2D, "#0063B1")
            {
                ReservedName = "Location"
            }.InitReserved(this, "Location");

            Animal = new RecordType("Animal", (int)AppIcon.Currency, "#43A047")
            {
                ReservedName = "Animal"
            }.InitReserved(this, "Animal");

            // Build order matters: Animal comes before Horse, Horse before Mare and Stallion, and
            // Exam before its two subtypes, because each child reads its parent's Id.
            Horse = new RecordType("Horse", (int)AppIcon.Symbol, "#795548")
            {
                GroupParentId = Animal.Id,
                ReservedName = "Horse"
            }.InitReserved(this, "Horse");

            Mare = new RecordType("Mare", (int)AppIcon.Pregnancy, "#E91E63")
            {
                GroupParentId = Horse.Id,
                ReservedName = "Mare"
            }.InitReserved(this, "Mare");

            Stallion = new RecordType("Stallion", (int)AppIcon.Symbol, "#2196F3")
            {
                GroupParentId = Horse.Id,
                ReservedName = "Stallion"
            }.InitReserved(this, "Stallion");

            Event = new RecordType("Event", (int)AppIcon.Globe, "#FFB900")
            {
                MetaData = new RecordTypeMetaData { IsTask = true },
                ReservedName = "Event"
            }.InitReserved(this, "Event");

            Exam = new RecordType("Exam", (int)AppIcon.MedicalBag, "#009688")
            {
                MetaData = new RecordTypeMetaData { Layout = 2 },
                ReservedName = "Exam"
            }.InitReserved(this, "Exam");

            // The display name "Repro Exam" contains a space, but the reserved name does not.
            ReproExam = new RecordType("Repro Exam", (int)AppIcon.MedicalBag, "#00897B")
            {
                GroupParentId = Exam.Id,
                MetaData = new RecordTypeMetaData { Layout = 2 },
                ReservedName = "ReproExam"
            }.InitReserved(this, "ReproExam");

            PregnancyExam = new RecordType("Pregnancy", (int)AppIcon.MedicalBag, "#00897B")
            {
                GroupParentId = Exam.Id,
                MetaData = new RecordTypeMetaData { Layout = 2 },
                ReservedName = "PregnancyExam"
            }.InitReserved(this, "PregnancyExam");

            // These arrays refer to the same instances held in the properties and in the list.
            ExamForms = new[] { Exam, ReproExam, PregnancyExam };
            AnimalForms = new[] { Animal, Horse, Mare, Stallion };
        }

        public RecordType Animal { get; }
        public RecordType Horse { get; }
        public RecordType Mare { get; }
        public RecordType Stallion { get; }

        public RecordType Location { get; }

        public RecordType Contact { get; }

        public RecordType Event { get; }

        public RecordType Exam { get; }
        public RecordType ReproExam { get; }

        public RecordType PregnancyExam { get; }

        public RecordType[] AnimalForms { get; }
        public RecordType[] ExamForms { get; }
    }
}
