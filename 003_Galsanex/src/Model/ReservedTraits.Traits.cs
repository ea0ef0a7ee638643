/*
 * Builds the reserved trait templates for three form sets: GIS features, job-linked features, and
 * the IxriVan animal reproduction set. Each template class is a List<GalsanexData> that builds its
 * form set first, then creates Trait objects and passes itself as the container to the
 * InitReserved extensions, which reserve each trait and attach it to one or more forms as
 * RecordTypeTraits. Forms must exist before any trait is placed, because link traits read form Ids
 * and InitRecordTypeTrait throws InvalidOperationException on a null Id. The two static fields
 * hold the cached GIS and IxriVan templates, and the IxriVan constructor publishes itself into its
 * cache as its last step.
 */
using Galsanex.Storage.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Galsanex.Storage.Model.MetaData; using MetaData = Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Model
{
    public static partial class ReservedTraits
    {
        public const string WorkflowLevel = "workflow-level";

        /// <summary>
        /// Held weakly, so the IxriVan template can be collected when nothing else references it
        /// and is rebuilt on demand.
        /// </summary>
        private static WeakReference<IxriVanTraits> _ixriVan = default;


        /// <summary>
        /// Strong reference behind GisTemplate: null until the first read, then rebuilt by the
        /// getter whenever FeatureName.OwnedById has become non-empty; the internal setter can also
        /// replace it directly.
        /// </summary>
        private static DefaultGisTraits _gisTemplate = default;
        
        ///<summary>
        /// Subclass of <see cref="Trait"/> types, for simplier creation and retrieval of these known and reserved traits.
        ///</summary>
        public class DefaultGisTraits : List<GalsanexData>
        {
            /// <summary>
            /// Forms must be assigned first, because every InitReserved call below reads
            /// Forms.Area, Forms.Line, Forms.Point or Forms.Record, and InitRecordTypeTrait throws
            /// if a form's Id is still null.
            /// </summary>
            public DefaultGisTraits()
            {
                // Builds a fresh form set per template, so each DefaultGisTraits places its traits
                // on its own form objects.
                Forms = new ReservedForms.DefaultGisForms();

                // Placed on all four GIS forms; each form gets its own RecordTypeTrait whose
                // reserved id is prefixed by that form's ReservedName.
                RecordDate = new Trait("Date/Time", DataType.Date)
                        {
                            ValueType = (int)DateTimeValueTypes.DateAndTime,
                            MetaData = new TraitMetaData
                            {
                                DateMetaData = new DateTraitMetaData
                                {
                                    IsRecordDate = true,
                                    DefaultDateType = DateTraitDefaultType.RecordedDate
                                }
                            }
                        }
                    .InitReserved(this, nameof(RecordDate), (int)ReservedSortOrder.DefaultRecordDate,
                        isSummaryItem: false, forms: new[] { Forms.Area, Forms.Line, Forms.Point, Forms.Record});

                // Summary item and required on every GIS form, and its default value is generated
                // by auto-sequence using the RecordUuid strategy; this is the trait whose
                // OwnedById the GisTemplate getter checks to decide whether the cached template
                // must be rebuilt.
                FeatureName = new Trait(ReservedTraits.NameResource, DataType.String)
                        {
                            MetaData = new TraitMetaData
                            {
                                DefaultValue = new DefaultValueMetaData
                                {
                                    AutoSequence = true,
                                    Strategy = DefaultValueStrategy.RecordUuid
                                }
                            }
                        }
                    .InitReserved(this, nameof(FeatureName), (int)ReservedSortOrder.FeatureName, true, true, new[] { Forms.Area, Forms.Line, Forms.Point, Forms.Record });

                // Multiline text, neither summary item nor required, on all four GIS forms.
                Description = new Trait("Description", DataType.String) { ValueType = (int) StringValueTypes.MultilineText }
                    .InitReserved(this, nameof(Description), (int)ReservedSortOrder.Description, false, false, new[] { Forms.Area, Forms.Line, Forms.Point, Forms.Record });

                // Each geometry trait goes only on the form whose shape matches its value type:
                // Point here, Line and Area below; all three are required.
                PointGeometry = new Trait("Location", DataType.GeoSpatial) { ValueType = (int) GeoSpatialValueTypes.Point }
                    .InitReserved(this, nameof(PointGeometry), (int)ReservedSortOrder.PointLocation, isRequired: true,
                        forms: Forms.Point);

                // Required only on the Line form.
                LineGeometry = new Trait("Line Geometry", DataType.GeoSpatial)
                        { ValueType = (int)GeoSpatialValueTypes.Line }
                    .InitReserved(this, nameof(LineGeometry), (int)ReservedSortOrder.LineGeometry, isRequired: true,
                        forms: Forms.Line);
                // Polygon geometry, required only on the Area form.
                PolygonGeometry = new Trait("Area", DataType.GeoSpatial)
                        { ValueType = (int)GeoSpatialValueTypes.Polygon }
                    .InitReserved(this, nameof(PolygonGeometry), (int)ReservedSortOrder.PolygonGeometry, isRequired: true,
                        forms: Forms.Area);

                // Uses the default isSummaryItem and isRequired of false; the forms are listed in
                // a different order than above, which only changes the order the RecordTypeTraits
                // are created in.
                Attachment = new Trait("Attachments", DataType.Attachment) { ValueType = (int)AttachmentValueTypes.List }
                    .InitReserved(this, nameof(Attachment), (int)ReservedSortOrder.Attachment, forms: new[]
                    {
                        Forms.Point, Forms.Line, Forms.Area, Forms.Record
                    });
            }


            /// <summary>
            /// Assigned once by the constructor to whatever InitReserved returned; GisTemplate
            /// reads its OwnedById.
            /// </summary>
            public Trait FeatureName { get; }

            public Trait PointGeometry  { get; }
            public Trait LineGeometry  { get; }
            public Trait PolygonGeometry  { get; }

            public Trait Attachment { get; }

            public Trait RecordDate  { get; }

            public Trait Description { get; }
            /// <summary>
            /// Set at the start of the constructor, before any trait is created.
            /// </summary>
            public ReservedForms.DefaultGisForms Forms { get; }
        }

        /// <summary>
        /// Same construction pattern as DefaultGisTraits, but adds a Job form: features link to a
        /// job through JobRelationship, and the job itself gets its own name trait, MapName. No
        /// static field here caches an instance.
        /// </summary>
        public class BasicRelationshipTraits : List<GalsanexData>
        {
            /// <summary>
            /// Forms comes first because JobRelationship reads Forms.Job.Id and every placement
            /// reads a form.
            /// </summary>
            public BasicRelationshipTraits()
            {
                Forms = new ReservedForms.BasicRelationshipForms();

                // Links feature records to a job record; RelatedRecordTypeId is read from
                // Forms.Job.Id, which is why the forms are built first. Its RelationshipMetaData
                // sets ExistingRecordsOnly, and it is placed on the feature forms but not on Job
                // itself.
                JobRelationship = new Trait("Job", DataType.Link)
                    {
                        MetaData = new TraitMetaData()
                            { 
                                RelationshipMetaData = new RelationshipMetaData
                                {
                                    ExistingRecordsOnly = true
                                }
                            },
                        Description = "The job this feature is related to",
                        RelatedRecordTypeId = Forms.Job.Id
                    }
                    .InitReserved(this, nameof(JobRelationship), (int)ReservedSortOrder.Start,
                        forms: new[] { Forms.Features, Forms.Area, Forms.Line, Forms.Point });

                // Like several traits here it uses ReservedSortOrder.Start, so on Area, Line and
                // Point it shares its sort order with JobRelationship and the geometry traits, and
                // sort order alone does not separate them.
                RecordDate = new Trait("Date/Time", DataType.Date)
                        {
                            ValueType = (int)DateTimeValueTypes.DateAndTime,
                            MetaData = new TraitMetaData
                            {
                                DateMetaData = new DateTraitMetaData
                                {
                                    IsRecordDate = true,
                                    DefaultDateType = DateTraitDefaultType.RecordedDate
                                }
                            }
                        }
                    .InitReserved(this, nameof(RecordDate), (int)ReservedSortOrder.Start,
                        isSummaryItem: false, forms: new[] { Forms.Area, Forms.Line, Forms.Point, Forms.Job, Forms.Features});


                // Auto-sequenced default value without a Strategy, unlike the GIS version; summary
                // item and required on the four feature forms, not on Job.
                FeatureName = new Trait(ReservedTraits.NameResource, DataType.String)
                        {
                            DataType = DataType.String,
                            MetaData = new TraitMetaData { DefaultValue = new DefaultValueMetaData { AutoSequence = true } }
                        }
                    .InitReserved(this, nameof(FeatureName), (int)ReservedSortOrder.FeatureName, isSummaryItem: true, isRequired: true, forms: new[]
                    {
                        Forms.Features, Forms.Area, Forms.Line, Forms.Point
                    });

                // Shares the Name display name with FeatureName but is a separate reserved trait
                // with id MapName, placed only on the Job form.
                MapName = new Trait(ReservedTraits.NameResource, DataType.String)
                    {  Description = "The name of the job"}
                    .InitReserved(this, nameof(MapName), (int)ReservedSortOrder.Start, isSummaryItem: true, isRequired: true, forms: Forms.Job);

                // Placed on both the Point and Features forms; the initializer repeats the
                // constructor's name and data type.
                PointGeometry = new Trait("Location", DataType.GeoSpatial)
                        { Name = "Location", DataType = DataType.GeoSpatial, ValueType = (int)GeoSpatialValueTypes.Point }
                    .InitReserved(this, nameof(PointGeometry), (int)ReservedSortOrder.Start, isRequired: true, forms: new[]
                    {
                        Forms.Point, Forms.Features
                    });

                // Required on the Line form only.
                LineGeometry = new Trait("Line Geometry", DataType.GeoSpatial) { ValueType = (int)GeoSpatialValueTypes.Line }
                    .InitReserved(this, nameof(LineGeometry), (int)ReservedSortOrder.Start, isRequired: true, forms: Forms.Line);
                // Required on the Area form only.
                PolygonGeometry = new Trait("Area", DataType.GeoSpatial) { ValueType = (int)GeoSpatialValueTypes.Polygon }
                    .InitReserved(this, nameof(PolygonGeometry), (int)ReservedSortOrder.Start, isRequired: true, forms: Forms.Area);


                // The only trait in this set placed on all five forms, Job included.
                Attachment = new Trait("Attachments", DataType.Attachment) { ValueType = (int)AttachmentValueTypes.List }
                    .InitReserved(this, nameof(Attachment), (int)ReservedSortOrder.Attachment, forms: new[]
                    {
                        Forms.Job, Forms.Features, Forms.Point, Forms.Line, Forms.Area
                    });
            }

            public Trait RecordDate { get; }

            public Trait JobRelationship { get; }

            public Trait MapName { get; }

            public Trait FeatureName { get; }

            public Trait PointGeometry { get; }
            public Trait LineGeometry { get; }
            public Trait PolygonGeometry { get; }

            public Trait Attachment { get; }
            /// <summary>
            /// Assigned first in the constructor; the Forms.X.Id values it holds feed the link
            /// traits.
            /// </summary>
            public ReservedForms.BasicRelationshipForms Forms { get; }
        }

        /// <summary>
        /// Traits that need no form data are built by property initializers, which run before the
        /// constructor body; the constructor then reserves each one and stores the returned trait
        /// back. Link traits such as AnimalExamined or PrimaryContact have no initializer, because
        /// their RelatedRecordTypeId needs Forms, which exists only after the constructor's first
        /// line.
        /// </summary>
        public class IxriVanTraits : List<GalsanexData>
        {
            /// <summary>
            /// Static initializers run in textual order, so this must stay above
            /// OvaryMeasurementCustomKeys; moved below, the first custom key would be built with a
            /// null label.
            /// </summary>
            public static readonly string MSF = "MSF";

            #region Core

            /// <summary>
            /// The Animal's name. 
            /// This is a parent trait (to be shown in forms). By default it forms to the animal form, but will be displayed
            /// in most any animal associated form (since it is an identity trait). 
            /// </summary>
            public Trait AnimalName { get; } = new Trait(ReservedTraits.NameResource, DataType.String)
            {
                Description = "The primary name of the animal"
            };
            /// <summary>
            /// The location's name.
            /// This is a parent trait (to be shown in forms), shown in the location form (since it is an identity trait). 
            /// </summary>
            public Trait LocationName { get; }= new Trait(ReservedTraits.NameResource, DataType.String)
            {
                Name = ReservedTraits.NameResource,
                Description = "The location's name",
                MetaData = new TraitMetaData
                {
                    Icon = IconCodes.location
                }
            };



            /// <summary>
            /// A numeric list limited to 0–99 by TwoDigitMetaData, with two custom keys whose
            /// values -1 and -2 lie below that MinValue of 0, so they never coincide with an
            /// in-range measurement.
            /// </summary>
            public Trait LeftOvaryMeasurement { get; } = new Trait("L Ovary", DataType.Number)
            {
                Description = "Left Ovary Measurements (mm)",
                ValueType = (int)NumberValueTypes.List,
                MetaData = new TraitMetaData
                {
                    NumericMetaData = TwoDigitMetaData,
                    CustomKeys = OvaryMeasurementCustomKeys
                }
            };

            /// <summary>
            /// One static instance shared by LeftOvaryMeasurement, RightOvaryMeasurement, LeftCyst,
            /// RightCyst and VesicleSize in every IxriVanTraits instance; changing it on one trait
            /// changes it for all of them.
            /// </summary>
            public static MetaData.NumericTraitMetaData TwoDigitMetaData { get;  } = new MetaData.NumericTraitMetaData
            {
                MinValue = 0,
                MaxValue = 99,
            };

            /// <summary>
            /// One static 0–4 range shared in the same way by Cervix, Edema and Fluid.
            /// </summary>
            public static MetaData.NumericTraitMetaData FourValueRating { get; } = new MetaData.NumericTraitMetaData 
            {
                MinValue = 0,
                MaxValue = 4,
            };

            /// <summary>
            /// The same array instance is given to both ovary traits, so editing its elements
            /// affects both.
            /// </summary>
            public static MetaData.CustomKey[] OvaryMeasurementCustomKeys { get; } = new[] {
                new MetaData.CustomKey(MSF, -1, null), 
                new MetaData.CustomKey("CL", -2, null)
            };

            /// <summary>
            /// Mirrors LeftOvaryMeasurement, sharing its range and custom keys.
            /// </summary>
            public Trait RightOvaryMeasurement { get;  } = new Trait("R Ovary", DataType.Number)
            {
                Name = "R Ovary",
                Description = "Right Ovary Measurements (mm)",
                ValueType = (int)NumberValueTypes.List,
                MetaData = new TraitMetaData
                {
                    NumericMetaData = TwoDigitMetaData,
                    CustomKeys = OvaryMeasurementCustomKeys

                },
                DataType = DataType.Number
            };

            /// <summary>
            /// Uses the two-digit range but no custom keys, unlike the ovary measurements.
            /// </summary>
            public Trait LeftCyst { get;  } = new Trait("L Cyst", DataType.Number)
            {
                Description = "Left uterine cyst measurements",
                ValueType = (int)NumberValueTypes.List,
                MetaData = new TraitMetaData
                {
                    NumericMetaData = TwoDigitMetaData  
                }
            };
            /// <summary>
            /// Right-side counterpart of LeftCyst.
            /// </summary>
            public Trait RightCyst { get;  } = new Trait("R Cyst", DataType.Number)
            {
                Description = "Right uterine cyst measurements",
                ValueType = (int)NumberValueTypes.List,
                MetaData = new TraitMetaData
                {
                    NumericMetaData = TwoDigitMetaData
                }
            };
            /// <summary>
            /// Rating value type bounded to 0–4 by FourValueRating.
            /// </summary>
            public Trait Cervix { get; } = new Trait("Cervix", DataType.Number)
            {
                Description = "Softness rating of the cervix (0-4)",
                ValueType = (int)NumberValueTypes.Rating,
                MetaData = new TraitMetaData
                {
                    NumericMetaData = FourValueRating
                }
            };
            /// <summary>
            /// Same rating range as Cervix.
            /// </summary>
            public Trait Edema { get; } = new Trait("Edema", DataType.Number)
            {
                Description = "Visual uterine folds (0-4)",
                ValueType = (int)NumberValueTypes.Rating,
                MetaData = new TraitMetaData
                {
                    NumericMetaData = FourValueRating
                }
            };
            /// <summary>
            /// Same rating range as Cervix and Edema.
            /// </summary>
            public Trait Fluid { get; } = new Trait("Fluid", DataType.Number)
            {
                Description = "Presence of hyperechoic images (0-4)",
                ValueType = (int)NumberValueTypes.Rating,
                MetaData = new TraitMetaData
                {
                    NumericMetaData = FourValueRating
                }
            };

            /// <summary>
            /// Expression-bodied, so unlike the static get-only members above each read builds a
            /// new TraitMetaData; every Yes/No trait gets its own instance with "No" listed before
            /// "Yes".
            /// </summary>
            public static MetaData.TraitMetaData BoolYesNo => new TraitMetaData
            {
                SelectableValues = new[] { "No", "Yes" }
            };

            /// <summary>
            /// Bool trait using its own BoolYesNo metadata.
            /// </summary>
            public Trait Ovulation { get; } = new Trait("Ovulation", DataType.Bool)
            {
                Description = "Yes if follicle is absent or CL is present",
                DataType = DataType.Bool,
                MetaData = BoolYesNo
            };

            /// <summary>
            /// Bool trait placed on the repro exam form.
            /// </summary>
            public Trait Bred { get; } = new Trait("Bred", DataType.Bool)
            {
                Description = "Yes on date of insemination",
                DataType = DataType.Bool,
                MetaData = BoolYesNo
            };

            /// <summary>
            /// Bool trait placed on the repro exam form.
            /// </summary>
            public Trait Pregnant { get; } = new Trait("Pregnant", DataType.Bool)
            {
                Description = "Yes on date of confirmed pregnant",
                MetaData = BoolYesNo
            };
            /// <summary>
            /// Bool trait placed on the repro exam form.
            /// </summary>
            public Trait EmTransf { get; } = new Trait("Em Transfer", DataType.Bool)
            {
                Description = "Successful recovery or transfer of an embryo",
                MetaData = BoolYesNo
            };
            
            /// <summary>
            /// Display name Notes is shared with EventNotes; the two are separate trait objects
            /// reserved under different ids on different forms.
            /// </summary>
            public Trait Notes { get; } = new Trait("Notes", DataType.String) { ValueType = (int)StringValueTypes.MultilineText };

            /// <summary>
            /// Marked as the record date with a recorded-date default; future dates are allowed and
            /// past dates are not blocked.
            /// </summary>
            public Trait ExamDate { get; } = new Trait("Exam Date", DataType.Date)
            {
                ValueType = (int)DateTimeValueTypes.DateAndTime,
                Description = "The date the exam was performed",
                MetaData = new TraitMetaData()
                {
                    DateMetaData = new DateTraitMetaData { AllowFutureDate = true, PreventPastDate = false, DefaultDateType =  DateTraitDefaultType.RecordedDate, IsRecordDate = true },
                    InputScope = MetaData.InputScope.Date
                }
            };

            /// <summary>
            /// MinDate is computed from DateTime.Now each time an instance is built, e.g. an
            /// instance built during year Y gets January 1 of Y−1 at midnight, zero offset; since
            /// templates are rebuilt after collection or once claimed, this bound moves with the
            /// clock.
            /// </summary>
            public Trait GestationLength { get; } = new Trait("Gestation length", DataType.Date)
            {
                Description = "Gestation length in days from last ovulation date",
                ValueType = (int)DateTimeValueTypes.DateRange,
                MetaData = new TraitMetaData()
                {
                    DateMetaData = new DateTraitMetaData{ AllowFutureDate = true, PreventPastDate = false, DefaultDateType = DateTraitDefaultType.RecordedDate, IsRecordDate = true, MinDate = new DateTimeOffset(DateTime.Now.Year - 1, 1, 1, 0,0,0, TimeSpan.Zero),  },
                    InputScope = MetaData.InputScope.Date
                }
                
            };

            #endregion

            #region Stallion

            /// <summary>
            /// Listed under Stallion but placed on the pregnancy exam form in the constructor;
            /// shares the static two-digit range.
            /// </summary>
            public Trait VesicleSize { get; } = new Trait("Vesicle Size", dataType: DataType.Number)
            {
                DataType = DataType.Number,
                MetaData = new TraitMetaData
                {
                    NumericMetaData = TwoDigitMetaData
                }
            };

            /// <summary>
            /// Placed on the pregnancy exam form only.
            /// </summary>
            public Trait Heartbeat { get;  } = new Trait("Heartbeat", DataType.Bool)
            {
                DataType = DataType.Bool,
                MetaData = BoolYesNo
            };

            #endregion

            #region Mare

            /// <summary>
            /// Both have no initializer and are created in the constructor, because their links
            /// need Forms.Animal.Id and Forms.Stallion.Id.
            /// </summary>
            public Trait AnimalExamined { get; }
            public Trait BreedStallion { get; }

            #endregion

            #region Event

            /// <summary>
            /// MinDate is January 1 of the year the instance is built, past dates are blocked, and
            /// MaxDate is DateTimeOffset.MaxValue, so only the lower bound actually restricts
            /// input.
            /// </summary>
            public Trait EventDate { get; } = new Trait("Scheduled Date", DataType.Date)
            {
                Description = "The scheduled date for the event",
                MetaData = new TraitMetaData()
                {
                    DateMetaData = new DateTraitMetaData { AllowFutureDate = true, PreventPastDate = true, MinDate = new DateTimeOffset(DateTime.Now.Year, 1, 1, 0, 0, 0, TimeSpan.Zero), MaxDate = DateTimeOffset.MaxValue, IsRecordDate = true},
                    InputScope = MetaData.InputScope.Date
                }
            };

            /// <summary>
            /// Pick list whose choices are the fixed SelectableValues array below.
            /// </summary>
            public Trait EventReason { get; } = new Trait("Reason", DataType.String)
            {
                Description = "Reason for the next event",
                ValueType = (int)StringValueTypes.PickList,
                MetaData = new TraitMetaData()
                {
                    SelectableValues = new []{ "Embryo flush", "Ultrasound control", "AI - Shipped Semen", "Preg Check", "Twins", "Caslicks" }
                }
            };

            
            /// <summary>
            /// Created in the constructor because it links to Forms.Animal.Id.
            /// </summary>
            public Trait EventAnimal { get;  }

            /// <summary>
            /// Same display name as Notes but reserved as EventNotes on the Event form only.
            /// </summary>
            public Trait EventNotes { get; } = new Trait("Notes", DataType.String) { ValueType = (int)StringValueTypes.MultilineText };

            /// <see cref="ReservedSortOrder.NextEventSchudule"/>
            public Trait NextEvent { get; }


            #endregion

            #region Location

            /// <summary>
            /// These location and contact links are created in the constructor, since each needs a
            /// form Id from Forms.
            /// </summary>
            public Trait PrimaryContact { get; }
            public Trait SecondaryContacts { get; }
            public Trait LocationContactInfo { get; }

            public Trait AnimalLocation { get; }

            #endregion

            #region Contact

            /// <summary>
            /// Contact fields below are plain string traits distinguished by InputScope; all are
            /// placed on the Contact form only.
            /// </summary>
            public Trait FirstName { get; } = new Trait("First Name", DataType.String)
            {
                Description = "The first name of the contact"
            };

            public Trait LastName { get; } = new Trait("Last Name", DataType.String)
            {
                Description = "The last name of the contact"
            };

            /// <summary>
            /// Email input scope plus an icon.
            /// </summary>
            public Trait Email { get; } = new Trait("Email", DataType.String)
            {
                Description = "E-mail Address",
                DataType = DataType.String,
                MetaData = new TraitMetaData()
                {
                    InputScope = MetaData.InputScope.EmailNameOrAddress,
                    Icon = IconCodes.email
                },
            };

            /// <summary>
            /// Telephone input scope plus an icon; the initializer repeats the constructor's name
            /// and data type.
            /// </summary>
            public Trait Phone { get; } = new Trait("Phone", dataType: DataType.String)
            {
                Name = "Phone",
                Description = "Phone number",
                DataType = DataType.String,
                MetaData = new TraitMetaData()
                {
                    InputScope = MetaData.InputScope.TelephoneNumber,
                    Icon = IconCodes.phone
                },
            };

            /// <summary>
            /// Street address input scope only.
            /// </summary>
            public Trait AddressStreet { get; } = new Trait("Street", DataType.String)
            {
                Description = "The street address",
                MetaData = new TraitMetaData()
                {
                    InputScope = MetaData.InputScope.AddressStreet,
                
                }
                };

            /// <summary>
            /// City input scope, with no description set.
            /// </summary>
            public Trait City { get;  } = new Trait("City", DataType.String)
            {
                Name = "City",
                MetaData = new TraitMetaData()
                {
                    InputScope = MetaData.InputScope.AddressCity,
                }
            };

            /// <summary>
            /// State or province input scope.
            /// </summary>
            public Trait State { get; } = new Trait("State", DataType.String)
            {
                Description = "State/Province/Region",
                MetaData = new TraitMetaData()
                {
                    InputScope = MetaData.InputScope.AddressStateOrProvince,
                }
            };

            /// <summary>
            /// NumericText value type with the postal code input scope.
            /// </summary>
            public Trait Zip { get; } = new Trait("Zip", DataType.String)
            {
                Name = "Zip",
                Description = "Zip/Postal Code",
                ValueType = (int)StringValueTypes.NumericText,
                MetaData = new TraitMetaData()
                {
                    InputScope = MetaData.InputScope.AddressPostalCode,
                
                }
                };

            #endregion

            #region DTO
            /// <summary>
            /// Future dates are not allowed, MinDate is fixed at 1900 rather than computed from the
            /// clock, and the value is shown as time ago.
            /// </summary>
            public Trait Birthdate { get; } = new Trait("Birth date", DataType.Date)
            {
                Description = "Animal birth date",
                MetaData = new TraitMetaData()
                {
                    DateMetaData = new DateTraitMetaData{ AllowFutureDate = false, PreventPastDate = false, DisplayAsTimeAgo = true, MinDate = new DateTimeOffset(1900, 1, 1, 0, 0, 0, TimeSpan.Zero),  },
                    InputScope = MetaData.InputScope.Date
                }
            };

            /// <summary>
            /// A string list for extra names or ids on the animal forms.
            /// </summary>
            public Trait SecondaryNames { get; } = new Trait("Secondary Names", DataType.String)
            {
                Description = "Optional secondary names/ids for the animal",
                ValueType = (int)StringValueTypes.List,
            };

            #endregion

            /// <summary>
            /// Order matters: Forms is built first, then every trait is reserved, then the instance
            /// publishes itself. Each X = X.InitReserved(...) stores the trait the call returns
            /// back into a getter-only property, which C# allows only inside a constructor,
            /// replacing the initializer's object.
            /// </summary>
            public IxriVanTraits()
            {
                // Must stay first; every InitReserved call and every RelatedRecordTypeId below
                // reads this form set.
                Forms = new ReservedForms.IxriVanForms();
                #region Exam
                // Summary item on every exam form, using the params overload so one trait gets one
                // RecordTypeTrait per form.
                ExamDate = ExamDate.InitReserved(this, nameof(ExamDate), (int)ReservedSortOrder.Start,
                    isSummaryItem: true, forms: Forms.ExamForms);

                // The positional false is isSummaryItem, so Heartbeat is shown on the pregnancy
                // exam but not summarized.
                Heartbeat = Heartbeat.InitReserved(this, nameof(Heartbeat), (int)ReservedSortOrder.Heartbeat, false,
                    forms: Forms.PregnancyExam);

                // Same overload and flags as Heartbeat.
                VesicleSize = VesicleSize.InitReserved(this, nameof(VesicleSize), (int)ReservedSortOrder.Vesicle,
                    false,
                    forms: Forms.PregnancyExam);

                // Not a summary item; placed on the pregnancy exam form.
                GestationLength = GestationLength.InitReserved(this, nameof(GestationLength),
                    (int)ReservedSortOrder.Gestation,
                    false,
                    forms: Forms.PregnancyExam);
                // Placed on every exam form with default flags.
                Notes = Notes.InitReserved(this, nameof(Notes), (int)ReservedSortOrder.NotesField, forms: Forms.ExamForms);
                #endregion

                #region Repro

                // The repro exam traits below all use the params overload with a single form and
                // default flags.
                LeftOvaryMeasurement = LeftOvaryMeasurement.InitReserved(this, nameof(LeftOvaryMeasurement),
                    (int)ReservedSortOrder.LeftOvary, forms: Forms.ReproExam);
                // Mirrors LeftOvaryMeasurement on the same form.
                RightOvaryMeasurement = RightOvaryMeasurement.InitReserved(this, nameof(RightOvaryMeasurement),
                    (int)ReservedSortOrder.RightOvary, forms: Forms.ReproExam);

                // Bool trait on the repro exam form.
                Ovulation = Ovulation.InitReserved(this, nameof(Ovulation), (int)ReservedSortOrder.Ovulate,
                    forms: Forms.ReproExam);
                // Bool trait on the repro exam form.
                Bred = Bred.InitReserved(this, nameof(Bred), (int)ReservedSortOrder.Bred, forms: Forms.ReproExam);
                // Bool trait on the repro exam form.
                Pregnant =
                    Pregnant.InitReserved(this, nameof(Pregnant), (int)ReservedSortOrder.Pregnant,
                        forms: Forms.ReproExam);
                // Bool trait on the repro exam form.
                EmTransf = EmTransf.InitReserved(this, nameof(EmTransf), (int)ReservedSortOrder.EMTransf,
                    forms: Forms.ReproExam);
                
                // Rating trait on the repro exam form.
                Fluid = Fluid.InitReserved(this, nameof(Fluid), (int)ReservedSortOrder.Fluid, forms: Forms.ReproExam);
                // Rating trait on the repro exam form.
                Edema = Edema.InitReserved(this, nameof(Edema), (int)ReservedSortOrder.Edema, forms: Forms.ReproExam);
                // Rating trait on the repro exam form.
                Cervix = Cervix.InitReserved(this, nameof(Cervix), (int)ReservedSortOrder.Cervix,
                    forms: Forms.ReproExam);
                // Numeric list on the repro exam form.
                RightCyst = RightCyst.InitReserved(this, nameof(RightCyst), (int)ReservedSortOrder.RightCyst,
                    forms: Forms.ReproExam);
                // Numeric list on the repro exam form.
                LeftCyst = LeftCyst.InitReserved(this, nameof(LeftCyst), (int)ReservedSortOrder.LeftCyst,
                    forms: Forms.ReproExam);
                #endregion

                #region Mare

                // One trait placed on three forms with different settings: on Exam it links to
                // Forms.Animal; on ReproExam and PregnancyExam, InitRecordTypeTrait gives the
                // placement Forms.Mare.Id as its related record type and the label override Mare.
                // Each call's .Trait passes the same trait on to the next, and each form gets a
                // distinct id such as Exam_AnimalExamined.
                AnimalExamined = new Trait("Animal", DataType.Link)
                    {
                        Description = "The animal being examined",
                        RelatedRecordTypeId = Forms.Animal.Id
                    }
                    .InitReserved(this, nameof(AnimalExamined), Forms.Exam, (int)ReservedSortOrder.Start,
                        isSummaryItem: true, isRequired: true)
                    .InitRecordTypeTrait(this, nameof(AnimalExamined), Forms.ReproExam, (int)ReservedSortOrder.Start,
                        true, true, Forms.Mare.Id, new MetaData.RecordTypeTraitMetaData { NameOverride = "Mare" }).Trait
                    .InitRecordTypeTrait(this, nameof(AnimalExamined), Forms.PregnancyExam, (int)ReservedSortOrder.Start,
                        true, true, Forms.Mare.Id, new MetaData.RecordTypeTraitMetaData { NameOverride = "Mare" }).Trait;

                // Uses the single-form overload with sortOrder int.MaxValue, the largest possible
                // value, and isSummaryItem true on the Mare form.
                BreedStallion = new Trait("Stallion", DataType.Link)
                    {
                        Description = "The current stallion used for breeding",
                        RelatedRecordTypeId = Forms.Stallion.Id
                    }
                    .InitReserved(this, nameof(BreedStallion), Forms.Mare, int.MaxValue, true);

                #endregion

                #region Location

                // Summary item and required on the Location form.
                LocationName = LocationName.InitReserved(this, nameof(LocationName),
                    (int)ReservedSortOrder.Start,
                    isSummaryItem: true, isRequired: true, forms: Forms.Location);

                // Required link from a location to a contact, sharing
                // ReservedSortOrder.OwnerPrimary with PrimaryContact, which sits on different
                // forms.
                LocationContactInfo = new Trait("Contact", DataType.Link)
                    {
                        Description = "The contact information for this location",
                        RelatedRecordTypeId = Forms.Contact.Id
                    }
                    .InitReserved(this, nameof(LocationContactInfo), (int)ReservedSortOrder.OwnerPrimary, false, true,
                        forms: Forms.Location);

                #endregion

                #region Animal

                // Reserved on every animal form; its OwnedById is what the IxriVan getter checks
                // to decide whether the cached template can be reused.
                AnimalName = AnimalName.InitReserved(this, nameof(AnimalName), (int)ReservedSortOrder.Start, isSummaryItem: true, isRequired: true, Forms.AnimalForms);

                // Required, not summarized, on every animal form.
                PrimaryContact = new Trait("Primary Contact", DataType.Link)
                    {
                        Description = "The primary contact for the animal (owner)",
                        RelatedRecordTypeId = Forms.Contact.Id
                    }
                    .InitReserved(this, nameof(PrimaryContact), (int)ReservedSortOrder.OwnerPrimary, false, true,
                        forms: Forms.AnimalForms);
                
                // The positional false is isSummaryItem.
                Birthdate = Birthdate.InitReserved(this, nameof(Birthdate), (int)ReservedSortOrder.Birthdate, false, forms: Forms.AnimalForms);
                
                // Default flags on every animal form.
                SecondaryNames = SecondaryNames.InitReserved(this, nameof(SecondaryNames), (int)ReservedSortOrder.SecondaryNames, forms: Forms.AnimalForms);

                // A list link to contacts that shares ReservedSortOrder.SecondaryNames with the
                // SecondaryNames trait on the same forms.
                SecondaryContacts = new Trait("Secondary Contacts", DataType.Link)
                    {
                        Description = "Optional secondary contact info for the animal",
                        ValueType = (int)LinkValueTypes.List,
                        RelatedRecordTypeId = Forms.Contact.Id
                    }
                    .InitReserved(this, nameof(SecondaryContacts), (int)ReservedSortOrder.SecondaryNames, false, false,
                        forms: Forms.AnimalForms);

                // Optional link from an animal to a location record.
                AnimalLocation = new Trait("Location", DataType.Link)
                    {
                        Name = "Location",
                        Description = "The animal's location",
                        RelatedRecordTypeId = Forms.Location.Id
                    }
                    .InitReserved(this, nameof(AnimalLocation), (int)ReservedSortOrder.OwnedAt, false, false,
                        forms: Forms.AnimalForms);

                #endregion

                #region Contact

                // Contact traits use the single-form overload; FirstName is both summary item and
                // required, while LastName below is only a summary item.
                FirstName = FirstName.InitReserved(this, nameof(FirstName), Forms.Contact,
                    (int)ReservedSortOrder.Start, true, true);
                // Summary item but not required.
                LastName = LastName.InitReserved(this, nameof(LastName), Forms.Contact,
                    (int)ReservedSortOrder.LastName, true);
                // Default flags on the Contact form.
                Email = Email.InitReserved(this, nameof(Email), Forms.Contact, (int)ReservedSortOrder.Email);
                // Default flags on the Contact form.
                Phone = Phone.InitReserved(this, nameof(Phone), Forms.Contact, (int)ReservedSortOrder.Phone);

                // Default flags on the Contact form.
                AddressStreet =
                    AddressStreet.InitReserved(this, nameof(AddressStreet), Forms.Contact,
                        (int)ReservedSortOrder.AddressStreet);
                // Default flags on the Contact form.
                City = City.InitReserved(this, nameof(City), Forms.Contact, (int)ReservedSortOrder.AddressCity);
                // Default flags on the Contact form.
                State = State.InitReserved(this, nameof(State), Forms.Contact, (int)ReservedSortOrder.AddressState);
                // Default flags on the Contact form.
                Zip = Zip.InitReserved(this, nameof(Zip), Forms.Contact, (int)ReservedSortOrder.AddressZip);


                #endregion

                #region Event

                // Summary item and required on the Event form.
                EventDate = EventDate.InitReserved(this, nameof(EventDate), Forms.Event, (int)ReservedSortOrder.Start,
                    true, true);

                // Summary item but not required.
                EventReason = EventReason.InitReserved(this, nameof(EventReason), Forms.Event,
                    (int)ReservedSortOrder.EventReason, true);

                // Required link from an event to an animal, deliberately not a summary item.
                EventAnimal = new Trait("Animal", DataType.Link)
                    {
                        Name = "Animal",
                        Description = "The animal associated with this event",
                        RelatedRecordTypeId = Forms.Animal.Id
                    }
                    .InitReserved(this, nameof(EventAnimal), Forms.Event, (int)ReservedSortOrder.Event,
                        isSummaryItem: false,
                        isRequired: true);


                // Default flags on the Event form.
                EventNotes = EventNotes.InitReserved(this, nameof(EventNotes), Forms.Event,
                    (int)ReservedSortOrder.NotesField);


                // A list link from each exam form to Event records, with NewRecordsOnly set in its
                // relationship metadata, the reverse of JobRelationship's ExistingRecordsOnly.
                NextEvent = new Trait("Next Event", DataType.Link)
                    {
                        Description = "Schedule a follow up event",
                        ValueType = (int)LinkValueTypes.List,
                        RelatedRecordTypeId = Forms.Event.Id,
                        MetaData = new TraitMetaData()
                        {
                            RelationshipMetaData = new RelationshipMetaData
                            {
                                NewRecordsOnly = true
                            }
                        }
                    }
                    .InitReserved(this, nameof(NextEvent), (int)ReservedSortOrder.NextEventSchudule, false, false,
                        Forms.ExamForms);
                #endregion

                // Any construction, not only the one made by the IxriVan getter, replaces the
                // weakly held shared template; the getter hands this instance out again only while
                // AnimalName.OwnedById stays empty and the instance has not been collected.
                ReservedTraits.IxriVan = this;
            }

            /// <summary>
            /// Internal here, while the other two template classes expose Forms publicly.
            /// </summary>
            internal ReservedForms.IxriVanForms Forms { get; }
        }
    }
}
