/*
 * Defines every trait of the veterinary template and binds each one to the record types built by
 * IxriVanRecordTypes. Each trait starts as a property initializer giving its name, data type and
 * metadata. The constructor runs after those initializers and creates the record types first. It
 * then passes each trait to ReservedTraits.InitReserved, together with this list, a reserved key,
 * a target record type or array of forms, and a number, and stores the returned trait back in the
 * same property. AnimalExamined is built from an inline template on Exam, then narrowed to Mare
 * with a "Mare" name override on ReproExam and PregnancyExam through two InitRecordTypeTrait
 * calls, the second reusing the first's result. As its last step, the constructor makes the
 * finished instance the cached IxriVanHelpers.IxriVan, which the report path builders read.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.ViewModel;

public static partial class IxriVanHelpers
{
    /// <summary>
    /// Every trait and record type trait is collected into this list, together with the record
    /// types created by IxriVanRecordTypes.
    /// </summary>
    public class IxriVanTraits : List<GalsanexData>
    {
        public IxriVanTraits()
        {
            // Must come first: every following call reads RecordTypes, which is null until it is
            // assigned here. Each IxriVanTraits therefore owns its own set of record types and
            // ids.
            RecordTypes = new();

            #region Exam traits
            // The property initializers have already run, so the ExamDate passed in is the
            // template declared below, and the returned trait replaces it. Passing
            // RecordTypes.ExamForms attaches the one trait, as required, to Exam, ReproExam and
            // PregnancyExam.
            ExamDate = ReservedTraits.InitReserved(ExamDate, this, "ExamDate", RecordTypes.ExamForms, 0, required: true);
            // The three pregnancy traits go only to PregnancyExam. They take the numbers 3, 2 and
            // 1 while the calls run in the opposite order, so the call order does not set the
            // number.
            Heartbeat = ReservedTraits.InitReserved(Heartbeat, this, "Heartbeat", RecordTypes.PregnancyExam, 3);
            VesicleSize = ReservedTraits.InitReserved(VesicleSize, this, "VesicleSize", RecordTypes.PregnancyExam, 2);
            GestationLength = ReservedTraits.InitReserved(GestationLength, this, "GestationLength", RecordTypes.PregnancyExam, 1);
            // Uses the overload that takes the number before the flags and the form array.
            // AnimalName below passes required and clinical by name in those same positions before
            // a positional array, which C# allows only when the names sit in their own positions,
            // so the two false values here fill required and clinical.
            Notes = ReservedTraits.InitReserved(Notes, this, "Notes", 99, false, false, RecordTypes.ExamForms);
            #endregion

            #region Reproduction exam traits
            // All eleven reproduction traits attach only to ReproExam. The calls run in the order
            // 1, 2, 8, 9, 10, 11, 7, 6, 5, 4, 3, so moving a line here does not change the number
            // a trait gets.
            LeftOvaryMeasurement = ReservedTraits.InitReserved(LeftOvaryMeasurement, this, "LeftOvaryMeasurement", RecordTypes.ReproExam, 1);
            RightOvaryMeasurement = ReservedTraits.InitReserved(RightOvaryMeasurement, this, "RightOvaryMeasurement", RecordTypes.ReproExam, 2);
            Ovulation = ReservedTraits.InitReserved(Ovulation, this, "Ovulation", RecordTypes.ReproExam, 8);
            Bred = ReservedTraits.InitReserved(Bred, this, "Bred", RecordTypes.ReproExam, 9);
            Pregnant = ReservedTraits.InitReserved(Pregnant, this, "Pregnant", RecordTypes.ReproExam, 10);
            EmTransf = ReservedTraits.InitReserved(EmTransf, this, "EmTransf", RecordTypes.ReproExam, 11);
            Fluid = ReservedTraits.InitReserved(Fluid, this, "Fluid", RecordTypes.ReproExam, 7);
            Edema = ReservedTraits.InitReserved(Edema, this, "Edema", RecordTypes.ReproExam, 6);
            Cervix = ReservedTraits.InitReserved(Cervix, this, "Cervix", RecordTypes.ReproExam, 5);
            RightCyst = ReservedTraits.InitReserved(RightCyst, this, "RightCyst", RecordTypes.ReproExam, 4);
            LeftCyst = ReservedTraits.InitReserved(LeftCyst, this, "LeftCyst", RecordTypes.ReproExam, 3);
            #endregion

            (AnimalExamined, _) = ReservedTraits.InitRecordTypeTrait(
                ReservedTraits.InitReserved(
                    //Template
                    new Trait("Animal", DataType.Link)
                    {
                        Description = "The animal being examined",
                        RelatedRecordTypeId = RecordTypes.Animal.Id
                    },
                    //Base trait init; same as above for record type traits
                    this, "AnimalExamined", RecordTypes.Exam, 0, required: true, clinical: true),
                //Record type trait init
                this, "AnimalExamined", RecordTypes.ReproExam, 0, required: true, clinical: true, recordTypeId: RecordTypes.Mare.Id, metaData: new RecordTypeTraitMetaData()
                {
                    NameOverride = "Mare"
                });
            (AnimalExamined, _) = ReservedTraits.InitRecordTypeTrait(AnimalExamined, this, "AnimalExamined", RecordTypes.PregnancyExam, 0, required: true, clinical: true, recordTypeId: RecordTypes.Mare.Id, metaData: new RecordTypeTraitMetaData()
            {
                NameOverride = "Mare"
            });

            #region Animal traits
            // Links each Mare record to a Stallion record and is required on Mare.
            // CreateStallionReportPath uses this trait as its filter column on Stallion.
            // int.MaxValue is the largest number passed anywhere in this constructor.
            BreedStallion = ReservedTraits.InitReserved(new Trait("Stallion", DataType.Link)
            {
                Description = "The current stallion used for breeding",
                RelatedRecordTypeId = RecordTypes.Stallion.Id
            }, this, "BreedStallion", RecordTypes.Mare, int.MaxValue, required: true);
            #endregion

            #region Location traits
            // LocationName goes to Location only, while AnimalName goes to the four animal forms,
            // although both traits carry the NameResource name.
            LocationName = ReservedTraits.InitReserved(LocationName, this, "LocationName", RecordTypes.Location, 0, required: true, clinical: true);
            // Links a Location to a Contact record. Unlike SecondaryContacts, it sets no
            // ValueType.
            LocationContactInfo = ReservedTraits.InitReserved(new Trait("Contact", DataType.Link)
            {
                Description = "The contact information for this location",
                RelatedRecordTypeId = RecordTypes.Contact.Id
            }, this, "LocationContactInfo", RecordTypes.Location, 2, clinical: true);
            #endregion

            #region Shared animal & location traits
            // Required and clinical on Animal, Horse, Mare and Stallion. CreateStallionReportPath
            // shows it as the first column of its Mare list.
            AnimalName = ReservedTraits.InitReserved(AnimalName, this, "AnimalName", 0, required: true, clinical: true, RecordTypes.AnimalForms);
            // Links an animal to a Contact. The event and exam reports chain through it, from the
            // linked animal to PrimaryContact to Phone, to show that contact's phone number.
            PrimaryContact = ReservedTraits.InitReserved(new Trait("Primary Contact", DataType.Link)
            {
                Description = "The primary contact for the animal (owner)",
                RelatedRecordTypeId = RecordTypes.Contact.Id
            }, this, "PrimaryContact", 2, clinical: true, templates: RecordTypes.AnimalForms);
            // Birthdate takes 4, and SecondaryNames and SecondaryContacts both take 5 on the
            // animal forms.
            Birthdate = ReservedTraits.InitReserved(Birthdate, this, "Birthdate", 4, templates: RecordTypes.AnimalForms);
            SecondaryNames = ReservedTraits.InitReserved(SecondaryNames, this, "SecondaryNames", 5, templates: RecordTypes.AnimalForms);
            // Same link target as PrimaryContact, but with ValueType = 1 and without the clinical
            // flag.
            SecondaryContacts = ReservedTraits.InitReserved(new Trait("Secondary Contacts", DataType.Link)
            {
                Description = "Optional secondary contact info for the animal",
                ValueType = 1,
                RelatedRecordTypeId = RecordTypes.Contact.Id
            }, this, "SecondaryContacts", 5, templates: RecordTypes.AnimalForms);
            // Links animals to Location, which GetVetTemplate puts one hierarchy level above
            // Animal. The event and exam reports read it through the linked animal.
            AnimalLocation = ReservedTraits.InitReserved(new Trait("Location", DataType.Link)
            {
                Name = "Location",
                Description = "The animal's location",
                RelatedRecordTypeId = RecordTypes.Location.Id
            }, this, "AnimalLocation", 1, templates: RecordTypes.AnimalForms);
            #endregion

            #region Contact traits
            // Contact traits attach only to Contact, numbered 0 to 7 in call order. Only FirstName
            // and LastName pass extra boolean flags.
            FirstName = ReservedTraits.InitReserved(FirstName, this, "FirstName", RecordTypes.Contact, 0, true, true);
            LastName = ReservedTraits.InitReserved(LastName, this, "LastName", RecordTypes.Contact, 1, true);
            Email = ReservedTraits.InitReserved(Email, this, "Email", RecordTypes.Contact, 2);
            Phone = ReservedTraits.InitReserved(Phone, this, "Phone", RecordTypes.Contact, 3);
            AddressStreet = ReservedTraits.InitReserved(AddressStreet, this, "AddressStreet", RecordTypes.Contact, 4);
            City = ReservedTraits.InitReserved(City, this, "City", RecordTypes.Contact, 5);
            State = ReservedTraits.InitReserved(State, this, "State", RecordTypes.Contact, 6);
            Zip = ReservedTraits.InitReserved(Zip, this, "Zip", RecordTypes.Contact, 7);
            #endregion

            #region Event traits
            // EventDate and EventReason are both required on Event. CreateEventReportPath shows
            // EventDate as its Date column and sorts by trait date, newest first.
            EventDate = ReservedTraits.InitReserved(EventDate, this, "EventDate", RecordTypes.Event, 0, required: true, clinical: true);
            EventReason = ReservedTraits.InitReserved(EventReason, this, "EventReason", RecordTypes.Event, 1, required: true);
            // Links to the root Animal type rather than to a child form. The event report follows
            // this link to the animal's location, its primary contact and that contact's phone.
            EventAnimal = ReservedTraits.InitReserved(new Trait("Animal", DataType.Link)
            {
                Name = "Animal",
                Description = "The animal associated with this event",
                RelatedRecordTypeId = RecordTypes.Animal.Id
            }, this, "EventAnimal", RecordTypes.Event, 4, clinical: true);
            // A separate trait from Notes, though both are named "Notes". Each takes 99 on its own
            // record types.
            EventNotes = ReservedTraits.InitReserved(EventNotes, this, "EventNotes", RecordTypes.Event, 99);
            // Attached to the exam forms, not to Event, while linking to Event records. It also
            // sets NewRecordsOnly in its relationship metadata and ValueType = 1.
            NextEvent = ReservedTraits.InitReserved(new Trait("Next Event", DataType.Link)
            {
                Description = "Schedule a follow up event",
                ValueType = 1,
                RelatedRecordTypeId = RecordTypes.Event.Id,
                MetaData = new TraitMetaData()
                {
                    RelationshipMetaData = new()
                    {
                        NewRecordsOnly = true
                    }
                }
            }, this, "NextEvent", 20, templates: RecordTypes.ExamForms);
            #endregion

            // Once complete, ensure IxriVanHelpers.IxriVan is up to date in the static property
            IxriVanHelpers.IxriVan = this;
        }

        /// <summary>
        /// Created at the start of the constructor and never replaced, so every record type id read
        /// through it matches the ones the traits were bound to.
        /// </summary>
        internal IxriVanRecordTypes RecordTypes { get; }

        /// <summary>
        /// Expression-bodied, so every read returns a new TraitMetaData. Each Yes/No trait
        /// therefore gets its own instance, with "No" listed before "Yes".
        /// </summary>
        public static TraitMetaData BoolYesNo => new TraitMetaData()
        {
            SelectableValues = ["No", "Yes"]
        };

        #region Referencing Animals & Locations
        /// <summary>
        /// Animal a record is associated with (Event)
        /// </summary>
        public Trait EventAnimal { get; }

        /// <summary>
        /// The event a user wants to follow up with (Exam)
        /// </summary>
        public Trait NextEvent { get; }

        /// <summary>
        /// The animal's location (Animal)
        /// </summary>
        public Trait AnimalLocation { get; }

        /// <summary>
        /// The animal's primary contact (Animal)
        /// </summary>
        public Trait PrimaryContact { get; }

        /// <summary>
        /// The animal's secondary contacts (Animal)
        /// </summary>
        public Trait SecondaryContacts { get; }

        /// <summary>
        /// The location's primary contact (Location)
        /// </summary>
        public Trait LocationContactInfo { get; }

        /// <summary>
        /// The mare's breeding stallion (Mare)
        /// </summary>
        public Trait BreedStallion { get; }

        /// <summary>
        /// The mare/animal being examined in a given exam
        /// </summary>
        public Trait AnimalExamined { get; }
        #endregion

        #region Measurements
        /// <summary>
        /// Label used in ovary <see cref="CustomKey"/>s
        /// </summary>
        public static readonly string MSF = "MSF";

        /// <summary>
        /// Metadata for a two-digit number
        /// </summary>
        public static NumericTraitMetaData TwoDigitMetaData { get; } = new NumericTraitMetaData()
        {
            MinValue = 0,
            MaxValue = 99
        };

        /// <summary>
        /// Metadata for a rating selection from 0-4
        /// </summary>
        public static NumericTraitMetaData FourValueRating { get; } = new NumericTraitMetaData()
        {
            MinValue = 0,
            MaxValue = 4
        };

        /// <summary>
        /// <see cref="CustomKey"/>s used in ovary measurement traits
        /// </summary>
        public static CustomKey[] OvaryMeasurementCustomKeys { get; } =
        [
            new CustomKey(MSF, -1),
            new CustomKey("CL", -2)
        ];
        #endregion

        #region Reproduction traits
        /// <summary>
        /// Both ovary traits refer to the same static TwoDigitMetaData (0 to 99) and
        /// OvaryMeasurementCustomKeys instances, which every IxriVanTraits ever built also shares,
        /// so changing one changes all. MSF is declared above the key array, and static
        /// initializers run in textual order, so it is set before the first key reads it.
        /// </summary>
        public Trait LeftOvaryMeasurement { get; } = new Trait("L Ovary", DataType.Decimal)
        {
            Description = "Left Ovary Measurements (mm)",
            ValueType = 1,
            MetaData = new()
            {
                NumericMetaData = TwoDigitMetaData,
                CustomKeys = OvaryMeasurementCustomKeys
            }
        };
        public Trait RightOvaryMeasurement { get; } = new Trait("R Ovary", DataType.Decimal)
        {
            Name = "R Ovary",
            Description = "Right Ovary Measurements (mm)",
            ValueType = 1,
            DataType = DataType.Decimal,
            MetaData = new()
            {
                NumericMetaData = TwoDigitMetaData,
                CustomKeys = OvaryMeasurementCustomKeys
            }
        };

        /// <summary>
        /// The cysts share the 0 to 99 TwoDigitMetaData range but carry no custom keys.
        /// </summary>
        public Trait LeftCyst { get; } = new Trait("L Cyst", DataType.Decimal)
        {
            Description = "Left uterine cyst measurements",
            ValueType = 1,
            MetaData = new()
            {
                NumericMetaData = TwoDigitMetaData
            }
        };
        public Trait RightCyst { get; } = new Trait("R Cyst", DataType.Decimal)
        {
            Description = "Right uterine cyst measurements",
            ValueType = 1,
            MetaData = new()
            {
                NumericMetaData = TwoDigitMetaData
            }
        };

        /// <summary>
        /// Cervix, Edema and Fluid all use the shared FourValueRating range of 0 to 4 with
        /// ValueType = 2.
        /// </summary>
        public Trait Cervix { get; } = new Trait("Cervix", DataType.Decimal)
        {
            Description = "Softness rating of the cervix (0-4)",
            ValueType = 2,
            MetaData = new()
            {
                NumericMetaData = FourValueRating
            }
        };

        public Trait Edema { get; } = new Trait("Edema", DataType.Decimal)
        {
            Description = "Visual uterine folds (0-4)",
            ValueType = 2,
            MetaData = new()
            {
                NumericMetaData = FourValueRating
            }
        };

        public Trait Fluid { get; } = new Trait("Fluid", DataType.Decimal)
        {
            Description = "Presence of hyperechoic images (0-4)",
            ValueType = 2,
            MetaData = new()
            {
                NumericMetaData = FourValueRating
            }
        };

        /// <summary>
        /// Ovulation, Bred, Pregnant, EmTransf and Heartbeat each read BoolYesNo, so each holds its
        /// own copy of the Yes/No list.
        /// </summary>
        public Trait Ovulation { get; } = new Trait("Ovulation", DataType.Bool)
        {
            Description = "Yes if follicle is absent or CL is present",
            DataType = DataType.Bool,
            MetaData = BoolYesNo
        };
        public Trait Bred { get; } = new Trait("Bred", DataType.Bool)
        {
            Description = "Yes on date of insemination",
            DataType = DataType.Bool,
            MetaData = BoolYesNo
        };
        public Trait Pregnant { get; } = new Trait("Pregnant", DataType.Bool)
        {
            Description = "Yes on date of confirmed pregnant",
            MetaData = BoolYesNo
        };
        public Trait EmTransf { get; } = new Trait("Em Transfer", DataType.Bool)
        {
            Description = "Successful recovery or transfer of an embryo",
            MetaData = BoolYesNo
        };
        #endregion

        #region Pregnancy traits
        public Trait Heartbeat { get; } = new Trait("Heartbeat", DataType.Bool)
        {
            DataType = DataType.Bool,
            MetaData = BoolYesNo
        };
        /// <summary>
        /// Reuses the shared 0 to 99 range of TwoDigitMetaData.
        /// </summary>
        public Trait VesicleSize { get; } = new Trait("Vesicle Size", DataType.Decimal)
        {
            DataType = DataType.Decimal,
            MetaData = new()
            {
                NumericMetaData = TwoDigitMetaData
            }
        };
        /// <summary>
        /// MinDate is computed when the trait set is built. A set built during year Y accepts dates
        /// from 1 January of Y minus 1, at offset zero. Each new IxriVanTraits recomputes it from
        /// the current clock, while a cached instance keeps its value.
        /// </summary>
        public Trait GestationLength { get; } = new Trait("Gestation length", DataType.Date)
        {
            Description = "Gestation length in days from last ovulation date",
            ValueType = 3,
            MetaData = new()
            {
                DateMetaData = new()
                {
                    AllowFutureDate = true,
                    PreventPastDate = false,
                    DefaultDateType = DateTraitDefaultType.TraitDateTime,
                    IsRecordDate = true,
                    MinDate = new(DateTime.Now.Year - 1, 1, 1, 0, 0, 0, TimeSpan.Zero)
                },
                InputScope = InputScope.Date
            }
        };
        #endregion

        #region Exam traits
        /// <summary>
        /// Required on all three exam forms. CreateExamReportPath uses its id for the Date column
        /// and sorts exams by trait date, oldest first. Unlike GestationLength, it sets no MinDate.
        /// </summary>
        public Trait ExamDate { get; } = new Trait("Exam Date", DataType.Date)
        {
            ValueType = 2,
            Description = "The date the exam was performed",
            MetaData = new TraitMetaData()
            {
                DateMetaData = new()
                {
                    AllowFutureDate = true,
                    PreventPastDate = false,
                    DefaultDateType = DateTraitDefaultType.TraitDateTime,
                    IsRecordDate = true
                },
                InputScope = InputScope.Date
            }
        };

        /// <summary>
        /// Bound to all exam forms at 99, the highest number among the exam form traits (NextEvent
        /// is 20).
        /// </summary>
        public Trait Notes { get; } = new Trait("Notes", DataType.String)
        {
            ValueType = 7
        };
        #endregion

        #region Event traits
        /// <summary>
        /// The six reasons are fixed when the trait is built. ValueType = 5 appears only on this
        /// trait.
        /// </summary>
        public Trait EventReason { get; } = new Trait("Reason", DataType.String)
        {
            Description = "Reason for the next event",
            ValueType = 5,
            MetaData = new()
            {
                SelectableValues = ["Embryo flush", "Ultrasound control", "AI - Shipped Semen", "Preg Check", "Twins", "Caslicks"]
            }
        };
        /// <summary>
        /// MinDate is 1 January of the build year at offset zero, and MaxDate is
        /// DateTimeOffset.MaxValue. Together with PreventPastDate, a set built in year Y accepts
        /// dates from Y onward until it is rebuilt.
        /// </summary>
        public Trait EventDate { get; } = new Trait("Scheduled Date", DataType.Date)
        {
            Description = "The scheduled date for the event",
            MetaData = new()
            {
                DateMetaData = new()
                {
                    AllowFutureDate = true,
                    PreventPastDate = true,
                    MinDate = new(DateTime.Now.Year, 1, 1, 0, 0, 0, TimeSpan.Zero),
                    MaxDate = DateTimeOffset.MaxValue,
                    IsRecordDate = true
                },
                InputScope = InputScope.Date
            }
        };

        public Trait EventNotes { get; } = new Trait("Notes", DataType.String)
        {
            ValueType = 7
        };
        #endregion

        #region Animal & Location traits
        /// <summary>
        /// IxriVanHelpers.IxriVan checks this trait's OwnedById and reuses the cached set only
        /// while that value is null or empty. Otherwise it builds a new IxriVanTraits.
        /// </summary>
        public Trait AnimalName { get; } = new Trait(ReservedTraits.NameResource, DataType.String)
        {
            Description = "The primary name of the animal"
        };
        public Trait SecondaryNames { get; } = new Trait("Secondary Names", DataType.String)
        {
            Description = "Optional secondary names/ids for the animal",
            ValueType = 1
        };
        /// <summary>
        /// Forbids future dates and accepts dates back to the start of 1900 at offset zero, shown
        /// as time ago.
        /// </summary>
        public Trait Birthdate { get; } = new Trait("Birth date", DataType.Date)
        {
            Description = "Animal birth date",
            MetaData = new()
            {
                DateMetaData = new DateTraitMetaData()
                {
                    AllowFutureDate = false,
                    PreventPastDate = false,
                    DisplayAsTimeAgo = true,
                    MinDate = new(1900, 1, 1, 0, 0, 0, TimeSpan.Zero)
                },
                InputScope = InputScope.Date
            }
        };
        #endregion

        #region Location traits
        /// <summary>
        /// Uses the same NameResource name as AnimalName. Only this one sets an icon in its
        /// metadata.
        /// </summary>
        public Trait LocationName { get; } = new Trait(ReservedTraits.NameResource, DataType.String)
        {
            Name = ReservedTraits.NameResource,
            Description = "The location's name",
            MetaData = new()
            {
                Icon = 4
            }
        };
        #endregion

        #region Contact traits
        public Trait FirstName { get; } = new Trait("First Name", DataType.String)
        {
            Description = "The first name of the contact"
        };
        public Trait LastName { get; } = new Trait("Last Name", DataType.String)
        {
            Description = "The last name of the contact"
        };
        /// <summary>
        /// Email and Phone each set an icon and an input scope suited to their content.
        /// </summary>
        public Trait Email { get; } = new Trait("Email", DataType.String)
        {
            Description = "E-mail Address",
            DataType = DataType.String,
            MetaData = new()
            {
                Icon = 34,
                InputScope = InputScope.EmailNameOrAddress
            }
        };
        public Trait Phone { get; } = new Trait("Phone", DataType.String)
        {
            Name = "Phone",
            Description = "Phone number",
            DataType = DataType.String,
            MetaData = new()
            {
                Icon = 36,
                InputScope = InputScope.TelephoneNumber
            }
        };
        /// <summary>
        /// Street, City, State and Zip each set the address InputScope matching their part of the
        /// address.
        /// </summary>
        public Trait AddressStreet { get; } = new Trait("Street", DataType.String)
        {
            Description = "The street address",
            MetaData = new()
            {
                InputScope = InputScope.AddressStreet
            }
        };
        public Trait City { get; } = new Trait("City", DataType.String)
        {
            Name = "City",
            MetaData = new()
            {
                InputScope = InputScope.AddressCity
            }
        };
        public Trait State { get; } = new Trait("State", DataType.String)
        {
            Description = "State/Province/Region",
            MetaData = new()
            {
                InputScope = InputScope.AddressStateOrProvince
            }
        };
        /// <summary>
        /// Zip is the only contact trait that sets a ValueType.
        /// </summary>
        public Trait Zip { get; } = new Trait("Zip", DataType.String)
        {
            Name = "Zip",
            Description = "Zip/Postal Code",
            ValueType = 12,
            MetaData = new()
            {
                InputScope = InputScope.AddressPostalCode
            }
        };
        #endregion
    }
}
