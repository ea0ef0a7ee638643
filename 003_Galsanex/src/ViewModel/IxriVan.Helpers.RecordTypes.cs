/*
 * Builds the veterinary template's record types in one constructor: contacts, locations, an animal
 * hierarchy (Animal, then Horse, then Mare and Stallion), events, and an exam hierarchy (Exam,
 * then ReproExam and PregnancyExam). Each type gets a display name, a widget and a colour. It is
 * then passed, along with this list and its reserved name, to ReservedDatabase.InitReserved, and
 * the result is stored in a get-only property. A child points at its parent through GroupParentId,
 * so the parent must be initialised before the child reads its Id. IxriVanTraits creates one
 * instance and reads these properties to attach traits.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.ViewModel;

public static partial class IxriVanHelpers
{
    /// <summary>
    /// Derives from List&lt;GalsanexData&gt; so the constructor can hand itself to every
    /// InitReserved call. GetVetTemplate later pulls whatever record types the list holds with
    /// OfType&lt;RecordType&gt;().
    /// </summary>
    public class IxriVanRecordTypes : List<GalsanexData>
    {
        public IxriVanRecordTypes()
        {
            #region Contact forms
            // Contact, Location, Animal and Event set no GroupParentId, so they are roots. Contact
            // is the record type that the contact link traits point at.
            Contact = ReservedDatabase.InitReserved(new RecordType(RecordTypeNames.Contact, Widgets.Associate, "#e53935")
            {
                ReservedName = ReservedRecordTypes.Contact
            }, this, ReservedRecordTypes.Contact, groupable: true);
            #endregion

            #region Locations
            Location = ReservedDatabase.InitReserved(new RecordType(RecordTypeNames.Ranch, Widgets.Location, "#0063B1")
            {
                ReservedName = ReservedRecordTypes.Location
            }, this, ReservedRecordTypes.Location, groupable: true);
            #endregion

            #region Animals
            Animal = ReservedDatabase.InitReserved(new RecordType(RecordTypeNames.Animal, Widgets.Misc, "#43A047")
            {
                ReservedName = ReservedRecordTypes.Animal
            }, this, ReservedRecordTypes.Animal, groupable: true);

            // Reads Animal.Id, so Animal's InitReserved must already have returned. Moved above
            // it, this line would throw a NullReferenceException, because the property is still
            // null.
            Horse = ReservedDatabase.InitReserved(new RecordType(RecordTypeNames.Horse, Widgets.Horse, "#795548")
            {
                GroupParentId = Animal.Id,
                ReservedName = ReservedRecordTypes.Horse
            }, this, ReservedRecordTypes.Horse, groupable: true);

            // Mare and Stallion both sit under Horse. IxriVanTraits narrows AnimalExamined on the
            // child exam forms to Mare and links BreedStallion to Stallion.
            Mare = ReservedDatabase.InitReserved(new RecordType(RecordTypeNames.Mare, Widgets.Mare, "#E91E63")
            {
                GroupParentId = Horse.Id,
                ReservedName = ReservedRecordTypes.Mare
            }, this, ReservedRecordTypes.Mare, groupable: true);

            Stallion = ReservedDatabase.InitReserved(new RecordType(RecordTypeNames.Stallion, Widgets.Animal, "#2196F3")
            {
                GroupParentId = Horse.Id,
                ReservedName = ReservedRecordTypes.Stallion
            }, this, ReservedRecordTypes.Stallion, groupable: true);
            #endregion

            #region Events
            // Event is the only record type here whose metadata sets IsTask.
            Event = ReservedDatabase.InitReserved(new RecordType(RecordTypeNames.Event, Widgets.Event, "#FFB900")
            {
                MetaData = new RecordTypeMetaData()
                {
                    IsTask = true
                },
                ReservedName = ReservedRecordTypes.Event
            }, this, ReservedRecordTypes.Event, groupable: true);
            #endregion

            #region Exam forms
            // All three exam types set Layout = 2 in their own metadata instance.
            Exam = ReservedDatabase.InitReserved(new RecordType(RecordTypeNames.Exam, Widgets.ClinicalNotes, "#009688")
            {
                MetaData = new RecordTypeMetaData()
                {
                    Layout = 2
                },
                ReservedName = ReservedRecordTypes.Exam
            }, this, ReservedRecordTypes.Exam, groupable: true);

            // ReproExam and PregnancyExam share widget and colour and differ only in name and
            // reserved name. Both read Exam.Id, so Exam must be initialised first.
            ReproExam = ReservedDatabase.InitReserved(new RecordType(RecordTypeNames.ReproExam, Widgets.Narrative, "#00897B")
            {
                GroupParentId = Exam.Id,
                MetaData = new RecordTypeMetaData()
                {
                    Layout = 2
                },
                ReservedName = ReservedRecordTypes.ReproExam
            }, this, ReservedRecordTypes.ReproExam, groupable: true);

            PregnancyExam = ReservedDatabase.InitReserved(new RecordType(RecordTypeNames.PregnancyExam, Widgets.Narrative, "#00897B")
            {
                GroupParentId = Exam.Id,
                MetaData = new RecordTypeMetaData()
                {
                    Layout = 2
                },
                ReservedName = ReservedRecordTypes.PregnancyExam
            }, this, ReservedRecordTypes.PregnancyExam, groupable: true);
            #endregion

            // Built last because the collection expression captures the current property values.
            // Placed earlier, it would hold null for any type not yet assigned. IxriVanTraits
            // passes these arrays to attach one trait to several forms at once.
            ExamForms = [Exam, ReproExam, PregnancyExam];

            // Listed root first, in the order of the animal hierarchy.
            AnimalForms = [Animal, Horse, Mare, Stallion];
        }

        #region Animals
        public RecordType Animal { get; }
        public RecordType Horse { get; }
        public RecordType Mare { get; }
        public RecordType Stallion { get; }
        #endregion

        #region Locations
        public RecordType Location { get; }
        #endregion

        #region Contact
        public RecordType Contact { get; }
        #endregion

        #region Event forms
        public RecordType Event { get; }
        #endregion

        #region Exam forms
        public RecordType Exam { get; }
        public RecordType ReproExam { get; }
        public RecordType PregnancyExam { get; }
        #endregion
        
        #region Record type associations
        public RecordType[] AnimalForms { get; }
        public RecordType[] ExamForms { get; }
        #endregion
    }
}
