/*
 * Builds display names for records from their trait values, and adds helpers that sort record
 * types and create subsection forms. Each public ComputeRecordName overload turns its input into
 * triples of record-type trait, trait data and an optional renderer, then hands them to one
 * private ComputeRecordName. That method tries an explicit name-resource trait first, then the
 * heuristics in DetermineRecordName, then the form name stamped with the current time. The Record
 * overload awaits LoadAsync on every renderer, one at a time, before it reads any display value.
 * CopySubsectionForm and CreateSubsectionFormTrait each build a model object, let an optional
 * callback replace it, and save it through a view model.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorroMex; using GARRINIX.Android;
using LorroMex.Logging;
using Galsanex.Data;
using Galsanex.Ioc;
using Galsanex.Model;
using Galsanex.Storage.Data;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Template;
using Galsanex.ViewModel;
using Galsanex.ViewModel.RecordTypeDesign;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Renderers;

namespace Galsanex.Storage.Model
{
    public static class RecordTypeExtensions
    {
        /// <summary>
        /// Passes the flag straight to RecordTypeTreeSorter, which decides both the order and how
        /// records with absent parents are handled.
        /// </summary>
        public static List<RecordType> TreeSort(this IEnumerable<RecordType> forms, bool allowMissingParents = false)
        {
            RecordTypeTreeSorter sorter = new RecordTypeTreeSorter(forms, allowMissingParents);
            return sorter.GetSortedRecordTypes();
        }

        public static string ComputeRecordName(RecordType recordType, IEnumerable<(RecordTypeTrait Trait, IEnumerable<ITraitData> traitData)> traitPairs)
        {
            // Only the first data item of each trait is used, and a trait with no data gets a null
            // entry. The null data then produces no display value later on.
            ICollection<(RecordTypeTrait Trait, ITraitData traitData)> enumerable = traitPairs.Select(item => (item.Trait, item.traitData.FirstOrDefault()))
                .ToList();
            
            // The record type's name becomes the form name, so later steps do not need to look it
            // up from the traits.
            return ComputeRecordName(enumerable, recordType.Name);
        }

        public static string ComputeRecordName(this ICollection<(RecordTypeTrait Trait, TraitDataBase traitData)> traitData, string formName)
        {
            // The renderer slot is filled with null, so display values can only come from the
            // trait data's DisplayText or a StringTraitData value.
            ICollection<(RecordTypeTrait Trait, ITraitData traitData, ITraitDataRenderer renderer)> enumerable = traitData.Select(item => ((RecordTypeTrait Trait, ITraitData traitData, ITraitDataRenderer Renderer))(item.Trait, item.traitData, null))
                .ToList();
            return ComputeRecordName(enumerable, formName);
        }

        public static string ComputeRecordName(this ICollection<(RecordTypeTrait Trait, ITraitData traitData)> traitData, string formName)
        {
            ICollection<(RecordTypeTrait Trait, ITraitData traitData, ITraitDataRenderer renderer)> enumerable = traitData.Select(item => ((RecordTypeTrait Trait, ITraitData traitData, ITraitDataRenderer Renderer))(item.Trait, item.traitData, null))
                .ToList();
            return ComputeRecordName(enumerable, formName);
        }

        public static async Task<string> ComputeRecordName(this Record result, IProjectStorage storage)
        {
            // The renderers are created from the record's fetched data, not from the record type's
            // trait list, so traits without data take no part in naming.
            var recordData = await result.FetchRecordData();
            var renderers = recordData.Select(item => TraitDataRenderer.Create(item, storage))
                .ToList();
            // The foreach casts each item to the concrete TraitDataRenderer. Loads run one after
            // another rather than in parallel.
            foreach (TraitDataRenderer renderer in renderers)
            {
                await renderer.LoadAsync();
            }

            return renderers.ComputeRecordName();
        }

        public static string ComputeRecordName(this IEnumerable<ITraitDataRenderer> traitData)
        {
            var formattedData = new List<(RecordTypeTrait Trait, ITraitData traitData, ITraitDataRenderer renderer)>();
            var app = (IApplication)null;
            // The form name comes from the first renderer that has a RecordTypeTrait. Items
            // without one are skipped for this purpose but still join the list.
            string formName = null;
            foreach (var item in traitData)
            {
                if (app == null)
                {
                    app = item.App;
                }

                if (formName == null)
                {
                    formName = item.RecordTypeTrait?.RecordType.Name;
                }

                // The renderer itself is kept as the third element, so GetDisplayValue prefers its
                // DisplayValue over the raw data's text.
                formattedData.Add((item.RecordTypeTrait, item.TraitData, item));
            }
            
            return ComputeRecordName(formattedData, formName);
        }
        
        /// <summary>
        /// A null from either of the first two steps moves on to the next one. The last fallback
        /// never returns null.
        /// </summary>
        private static string ComputeRecordName(
            this ICollection<(RecordTypeTrait Trait, ITraitData traitData, ITraitDataRenderer Renderer)> traitData, string formName)
        {
            var nameResource = GetNameTraitValue(traitData);
            if (nameResource != null)
            {
                return nameResource;
            }
            string defaultRecordName = DetermineRecordName(traitData, formName);
            if (defaultRecordName != null)
            {
                return defaultRecordName;
            }
            return GetDefaultRecordName(formName);
        }

        /// <summary>
        /// Works in two passes. The first pass counts labels and link traits, picks a date trait
        /// and gathers name-resource values. The second pass joins the values of labels, or of
        /// required non-link traits, into a name, then adds the form name and the date where the
        /// name is short. Returns null when nothing usable is found.
        /// </summary>
        private static string DetermineRecordName(ICollection<(RecordTypeTrait Trait, ITraitData traitData, ITraitDataRenderer Renderer)> recordData, string formName = null)
        {
            string name = null;
            int requiredCount = 0;
            (RecordTypeTrait Trait, ITraitData traitData, ITraitDataRenderer Renderer) firstRequired = default;
            var firstDateDisplayable = (ITraitDataRenderer)null;
            bool hasLabel = false;
            int containsLabelCount = 0;
            foreach (var item in recordData)
            {
                // When no form name is given, it is taken from the trait's record type, or else
                // from the renderer's record.
                if (formName == null)
                {
                    if (item.Trait?.RecordType != null)
                    {
                        formName = item.Trait.RecordType.Name;
                    }
                    else if (item.Renderer?.Record.RecordType != null)
                    {
                        formName = item.Renderer.Record.RecordType.Name;
                    }
                }
                // containsLabelCount counts every label trait. hasLabel is set only when a label
                // actually has a display value.
                if (item.Trait?.IsLabel == true)
                {
                    containsLabelCount++;
                    var hasLabelDisplayValue = GetDisplayValue(item);
                    if (hasLabelDisplayValue != null)
                    {
                        hasLabel = true;
                    }
                }
                
                var trait = item.Trait?.Trait ?? item.Renderer?.Trait;
                if (trait?.DataType == DataType.Link)
                {
                    // A link trait counts when it has no record-type trait, or is a label, or is
                    // required. firstRequired keeps the first such link but is replaced by a later
                    // label link. Example: a required link A, then a label link B, leaves
                    // firstRequired = B and requiredCount = 2.
                    if (item.Trait == null || item.Trait.IsLabel || item.Trait.Required)
                    {
                        if (requiredCount <= 0 ||
                            item.Trait?.IsLabel == true && firstRequired.Trait?.IsLabel != true)
                        {
                            firstRequired = item;                            
                        }

                        requiredCount++;
                    }
                }
                // The first DateTime trait with a display value is chosen. A later DateTime trait
                // whose date metadata marks it as the record date then takes its place.
                if (firstDateDisplayable == null && trait?.DataType == DataType.DateTime && ((ITraitDataDisplayValue)item.Renderer)?.DisplayValue != null)
                {
                    firstDateDisplayable = item.Renderer;
                }
                else if(firstDateDisplayable != null && trait?.DataType == DataType.DateTime)
                {
                    var dateMetaData = item.Trait.GetDateMetaData();
                    if (dateMetaData?.IsRecordDate == true)
                    {
                        firstDateDisplayable = item.Renderer;
                    }
                }
                
                // Values of traits whose names contain the name-resource name are added with a
                // leading space, but only while no earlier label has had a value. A result that is
                // only whitespace is reset to null.
                if (RecordTypeTraitExtensions.GetTraitName(item.Trait).ContainsIgnoreCase(ReservedTraits.NameResource) && item.traitData != null && !hasLabel)
                {
                    var displayValue = GetDisplayValue(item);
                    name += " " + displayValue;
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        name = null;
                    }
                }
            }
            
            // A label with a value wins over the name-resource text, so the name is cleared and
            // the second pass builds it from the labels.
            if (hasLabel)
            {
                name = null;
            }
            else if (requiredCount == 1 && formName != null)
            {
                // With exactly one counted link that has a value, the method returns early with
                // "<linked value> <form name>", plus the date when one was found.
                if (((ITraitDataDisplayValue)firstRequired.Renderer)?.DisplayValue != null)
                {
                    return GetFormNameWithRelationshipDescriptor(formName, firstDateDisplayable, firstRequired.Renderer);                    
                }
            }

            // Set when the chosen date trait is itself a naming candidate. Its value is then left
            // out of the joined text and added at the end instead.
            bool referencedDate = false;
            if (string.IsNullOrWhiteSpace(name))
            {
                int itemCount = 0;
                int relatedCount = 0;
                (RecordTypeTrait Trait, ITraitData traitData, ITraitDataRenderer) firstRelatedItem = default;
                foreach (var item in recordData)
                {
                    var displayValue = GetDisplayValue(item);
                    if (displayValue == null)
                    {
                        continue;
                    }

                    // Candidates are all labels, or, when no label has a value, the required
                    // traits that are not links.
                    if (item.Trait?.IsLabel == true || (!hasLabel && (item.Trait?.Required == true) && item.Trait.Trait?.DataType != DataType.Link))
                    {
                        // While the name is still empty, the date trait is held back and only
                        // flagged, not added.
                        if (string.IsNullOrWhiteSpace(name) && firstDateDisplayable == item.Renderer && firstDateDisplayable != null && firstDateDisplayable.DisplayValue != null)
                        {
                            referencedDate = true;
                        }
                        else
                        {
                            // Values with a newline are skipped. Raw StringTraitData values from
                            // GetDisplayValue keep their newlines, so they are dropped here.
                            if (!displayValue.Contains("\n") &&
                                !string.IsNullOrWhiteSpace(displayValue))
                            {
                                // Two values in a row whose trait names both contain "name" are
                                // joined with a space, for example "Ann" and "Lee" become "Ann
                                // Lee". Other values are separated by " - ".
                                if (firstRelatedItem.Trait != null && RecordTypeTraitExtensions.GetTraitName(firstRelatedItem.Trait)?.ToLowerInvariant().Contains("name") == true
                                    && item.Trait != null && RecordTypeTraitExtensions.GetTraitName(item.Trait)?.ToLowerInvariant().Contains("name") == true)
                                {
                                    name += " ";
                                }
                                else
                                {
                                    if (!string.IsNullOrEmpty(name))
                                    {
                                        name += " - ";
                                    }
                                }

                                if (item.Trait?.Trait?.DataType == DataType.Link)
                                {
                                    // Links reach this point only as labels, so relatedCount
                                    // counts label links that have a value.
                                    relatedCount++;    
                                }

                                // For a link whose ValueType equals 4, the form name goes before
                                // its value.
                                if (item.Trait.Trait.DataType == DataType.Link && item.Trait.Trait.ValueType == 4 && formName != null)
                                {
                                    name += formName + " ";
                                }
                                name += displayValue;
                                itemCount++;
                                firstRelatedItem = item;
                                // Stops after at least two values once the name is longer than 30
                                // characters. This keeps names built from many traits short.
                                if (itemCount >= 2 && name.Length > 30)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }

                int nameLength = name?.Length ?? 0;
                // When nothing was joined, the single counted link's value is used. This happens
                // only when there are no labels, or when the one label was the held-back date.
                if (nameLength == 0 && requiredCount == 1)
                {
                    if (((ITraitDataDisplayValue)firstRequired.Renderer)?.DisplayValue != null)
                    {
                        if (containsLabelCount == 0 || containsLabelCount == 1 && referencedDate)
                        {
                            name = firstRequired.Renderer.DisplayValue;
                            nameLength = name.Length;
                        }
                    }
                }

                // The date is added only while the name is under 45 characters.
                if (referencedDate && nameLength < 45)
                {
                    // With an empty name and a date that is not a label, the name becomes the form
                    // name, then the date.
                    if (nameLength == 0 && firstDateDisplayable.RecordTypeTrait?.IsLabel != true)
                    {
                        name = formName + " ";
                    }
                    else if (itemCount <= 1 && nameLength < 18)
                    {
                        if (name == null)
                        {
                            name = string.Empty;
                        }

                        // A short name built from one value gets context: the single link's value
                        // in parentheses, or else the form name when neither text already contains
                        // the other.
                        if (requiredCount == 1 && ((ITraitDataDisplayValue)firstRequired.Renderer)?.DisplayValue != null && !name.Contains(firstRequired.Renderer.DisplayValue))
                        {
                            name += " (" + firstRequired.Renderer.DisplayValue + ")";
                        }
                        else if (formName != null && !name.Contains(formName) && !formName.Contains(name))
                        {
                            name += " " + formName;    
                        }
                    }
                    // Removing ":00 " shortens times on the hour, so "3:00 PM" becomes "3PM".
                    name += " " + firstDateDisplayable.DisplayValue.Replace(":00 ", string.Empty);
                }

                // When the only value is a label link, the form name is put in front unless the
                // value already contains it, ignoring case.
                if (relatedCount == 1 && itemCount == 1 && formName != null)
                {
                    string traitValue = name;
                    if (!traitValue.ToLowerInvariant().Contains(formName.ToLowerInvariant()))
                    {
                        name = formName + " - " + traitValue;
                    }
                }

                // A single value built without a label always gets the form name in front, for
                // example "Invoice - 42".
                if (!hasLabel && itemCount == 1 && formName != null)
                {
                    name = formName + " - " + name;
                }
            }

            name = name?.Trim();
            
            // When all steps leave the name empty, the single link's value is used with the form
            // name as a last resort.
            if (string.IsNullOrWhiteSpace(name))
            {
                if (((ITraitDataDisplayValue)firstRequired.Renderer)?.DisplayValue != null)
                {
                    return GetFormNameWithRelationshipDescriptor(formName, firstDateDisplayable, firstRequired.Renderer);                    
                }
            }
            // The timestamped default is used only when there is no date trait and no label has a
            // value. Otherwise null is returned, and the caller applies the same default.
            if (firstDateDisplayable == null && string.IsNullOrEmpty(name) && formName != null && !hasLabel)
            {
                name = GetDefaultRecordName(formName);
            }
            
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            return null;
        }

        /// <summary>
        /// Produces "&lt;related value&gt; &lt;form name&gt;", followed by " - &lt;date value&gt;"
        /// when a date trait is given.
        /// </summary>
        private static string GetFormNameWithRelationshipDescriptor(string formName, ITraitDataDisplayValue dateTrait, ITraitDataDisplayValue relatedTraitData)
        {
            if (dateTrait == null)
            {
                return $"{relatedTraitData.DisplayValue} {formName}";
            }
            else
            {
                return $"{relatedTraitData.DisplayValue} {formName} - {dateTrait.DisplayValue}";
            }
        }

        private static string GetNameTraitValue(ICollection<(RecordTypeTrait Trait, ITraitData traitData, ITraitDataRenderer renderer)> traitPairs)
        {
            // Any label trait turns this shortcut off, even one with no value, so
            // DetermineRecordName decides instead.
            if (traitPairs.Any(p => p.Trait?.IsLabel == true))
            {
                return null;
            }

            // Checks three sources for the trait's name: the pair's trait, the renderer's
            // record-type trait and the underlying trait. Each is compared with NameResource,
            // ignoring case. The first match is turned into its display value.
            return traitPairs
                .FirstOrNullable(p =>
                    ReservedTraits.NameResource.EqualsIgnoreCase(RecordTypeTraitExtensions.GetTraitName(p.Trait))
                    ||
                    ReservedTraits.NameResource.EqualsIgnoreCase(p.renderer?.RecordTypeTrait?.GetTraitName()) ||
                        ReservedTraits.NameResource.EqualsIgnoreCase(p.Trait?.Trait?.Name)
                )
                .MapToObject(GetDisplayValue);
        }

        public static async Task<RecordType> CopySubsectionForm(this RecordType existing,
            ITemplateStorage storage,
                                 Microsoft.Extensions.Logging.ILogger logger,
                                 IAnalytics analytics,
                                 bool groupUnderExisting = false,
                                 Func<RecordType, RecordType> configureForm = null)
        {
            // The view model is given the existing name; groupUnderExisting only decides whether
            // the view model also gets the existing type as its parent group.
            var formViewModel = new RecordTypeCreationWizardViewModel(storage, logger, analytics)
            {
                FormName = existing.Name
            };

            if (groupUnderExisting)
            {
                formViewModel.ParentGroup = existing;
            }

            // The copy reuses the name, icon and colour, and always has the existing type as both
            // its group parent and its subsection parent.
            var copiedForm = new RecordType(existing.Name, existing.Icon, existing.Color)
            {
                GroupParent = existing,
                SubSectionParent = existing
            };
            
            // The callback may return a different instance. A null result keeps the original copy.
            copiedForm = configureForm?.Invoke(copiedForm) ?? copiedForm;

            logger.Debug("Copying " + existing.Name + " to create new subsection");

            // The saved object is the one returned, so changes the callback made are part of what
            // is stored.
            await formViewModel.SaveNewForm(copiedForm, existing);

            return copiedForm;
        }
        
        public static async Task<RecordTypeTrait> CreateSubsectionFormTrait(this RecordType subsectionRecordType,
            Trait trait,
            RecordType recordType,
            ITemplateStorage templateStorage, Microsoft.Extensions.Logging.ILogger logger, bool isNewTrait = true,
                                            Func<RecordTypeTrait, RecordTypeTrait> configureFormTrait = null)
        {
            NewTraitSetupViewModel traitViewModel = new NewTraitSetupViewModel(DataType.Link, 
                subsectionRecordType.Name,
                2, false);

            // The new trait belongs to recordType and points at the subsection type through
            // RelatedRecordTypeId.
            var newTrait = new RecordTypeTrait(recordType, trait, null)
            {
                RelatedRecordTypeId = subsectionRecordType.Id
            };

            newTrait = configureFormTrait?.Invoke(newTrait) ?? newTrait;

            // After ConfigureAwait(false) the logging and return may run on a thread-pool thread,
            // not the caller's context.
            await traitViewModel.Save(newTrait, templateStorage, isNewTrait).ConfigureAwait(false);

            logger.Debug("Created new subsection trait on " + recordType.Name);
            return newTrait;
        }

        private static string GetDisplayValue((RecordTypeTrait Trait, ITraitData traitData, ITraitDataRenderer Renderer) pair)
        {
            // Uses the renderer's value first, then the data's DisplayText. For String traits,
            // each carriage return or line feed becomes a space.
            var displayValue = ((ITraitDataDisplayValue)pair.Renderer)?.DisplayValue ?? pair.traitData?.DisplayText;
            if (displayValue != null)
            {
                if (pair.Trait?.Trait.DataType == DataType.String)
                {
                    displayValue = System.Text.RegularExpressions.Regex.Replace(displayValue, @"\r|\n", " ");
                }

                return displayValue;
            }
            // Used when neither source gives text: a non-blank raw string value is returned as it
            // is, newlines included.
            if (pair.traitData is StringTraitData stringTrait && !string.IsNullOrWhiteSpace(stringTrait.Value))
            {
                return stringTrait.Value;
            }

            return displayValue;
        }

        public static string GetDefaultRecordName(this Record record)
        {
            return GetDefaultRecordName(record.RecordType.Name);
        }

        public static string GetDefaultRecordName(string formName)
        {
            // Adds " - " and the current local date and time, formatted with the current culture,
            // to the form name. Times on the hour lose ":00 " just as the appended record date
            // does above.
            return formName + DateTime.Now.ToString(" - d MMM yyyy h:mm tt").Replace(":00 ", string.Empty);
        }
    }
}
