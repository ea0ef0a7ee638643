/*
 * Decides which import fields can feed a record type trait. DetectInferredMapping tries an ordered
 * list of match rules and returns the fields hit by the first rule that hits any, tagged with that
 * rule's confidence. FindMappableFields and IsMappingPossible share one filter. It keeps the
 * fields whose data type can be converted into the trait's data type, or the plain scalar types
 * when no trait is given.
 */
using LorroMex; using GARRINIX.Android;
using System;
using System.Collections.Generic;
using System.Linq;
using Galsanex.Storage.Model;
using TraitValueTypes = Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Data.Import
{
    public sealed class ImportableSourceRecordTypeMappingHelper
    {
        /// <summary>
        /// If the trait name equals any entry of a group, ignoring case, every entry of that group
        /// becomes an alias. For example, the trait "zip" gets the aliases "zip" and "postal code".
        /// </summary>
        private static readonly string[][] AliasGroups =
        {
            new[] { "email", "e-mail", "e-mail address", "email address", "e-mail display name" },
            new[] { "zip", "postal code" },
            new[] { "phone", "business phone", "home phone", "mobile phone", "phone number", "company main phone", "primary phone" },
            new[] { "address", "business street", "home street" },
            new[] { "city", "business city", "home city" },
            new[] { "state", "business state", "home state" },
            new[] { "area", "polygon", "polygonGeometry" },
            new[] { "line", "lineGeometry" },
            new[] { "point", "pointGeometry", "location" },
        };

        
        /// <summary>
        /// A null trait and any data type not listed here count as unsupported. This makes
        /// GetMappableFieldsEnumerable return nothing for that trait.
        /// </summary>
        private static bool IsTraitDataTypeSupported(Trait trait)
        {
            if (trait == null) return false;
            return trait.DataType switch
            {
                _ when trait.DataType == DataType.Number => true,
                _ when trait.DataType == DataType.String => true,
                _ when trait.DataType == DataType.Decimal => true,
                _ when trait.DataType == DataType.Bool => true,
                _ when trait.DataType == DataType.DateTime => true,
                _ when trait.DataType == DataType.Date => true,
                _ when trait.DataType == DataType.GeoSpatial => true,
                _ when trait.DataType == DataType.Blob => true,
                _ when trait.DataType == DataType.Attachment => true,
                _ => false
            };
        }


        public InferredHeaderMapping DetectInferredMapping(IReadOnlyList<ImportableField> fields,
            RecordTypeTrait trait)
        {
            var traitName = trait.GetTraitName();

            // This is evaluated lazily, so the alias groups are scanned again each time a rule
            // checks a field.
            var aliases = AliasGroups
                .Where(a => a.Any(v => traitName.EqualsIgnoreCase(v)))
                .SelectMany(v => v);

            // The array order is the priority. A rule further down is never used if an earlier one
            // matched, even if it would match more fields. For trait "email" with fields "Email"
            // and "E-mail Address", MatchesName returns only "Email".
            var confidenceStrategyPairs = new (HeaderMappingInferenceConfidence Confidence, Predicate<ImportableField> Strategy)[]
            {
                (HeaderMappingInferenceConfidence.IsOrigin, c => c is ImportableOriginField),
                (HeaderMappingInferenceConfidence.MatchesType, c => trait.Trait.DataType == DataType.GeoSpatial && c is ImportableGeometryField gf && (int)gf.GeometryType == trait.Trait.ValueType),
                (HeaderMappingInferenceConfidence.MatchesName, c => traitName.EqualsIgnoreCase(c.Name)),
                (HeaderMappingInferenceConfidence.MatchesAlias, c => aliases.Any(a => c.Name.EqualsIgnoreCase(a))),
                (HeaderMappingInferenceConfidence.PointGeometry, c => trait.Trait.DataType == DataType.GeoSpatial && trait.Trait.ValueType == (int)TraitValueTypes.GeoSpatialValueTypes.Point && MappedImportablePoint.MatchesParseableField(c)),
                (HeaderMappingInferenceConfidence.DateTime, c => trait.Trait.DataType == DataType.DateTime && MappedImportableDateTime.MatchesParseableField(c)),
                (HeaderMappingInferenceConfidence.ContainsName, c => traitName.ContainsIgnoreCase(c.Name) || c.Name.ContainsIgnoreCase(traitName)),
                (HeaderMappingInferenceConfidence.ContainsAlias, c => aliases.Any(a => c.Name.ContainsIgnoreCase(a) || a.ContainsIgnoreCase(c.Name))),
            };

            (HeaderMappingInferenceConfidence Confidence, IEnumerable<(HeaderMappingInferenceConfidence Confidence, ImportableField Column)> Includes) confidenceMatches = confidenceStrategyPairs
                .Select(s =>
                {
                    var includesConfidence = fields.Where(c => s.Strategy(c)).Select(c => (s.Confidence, c)).ToList();

                    // An empty hit list is turned into null, so the search below passes over rules
                    // that matched nothing.
                    if (!includesConfidence.Any())
                    {
                        includesConfidence = null;
                    }

                    // Distinct drops a field that appears more than once in the input, since every
                    // tuple carries the same confidence.
                    return (s.Confidence, Includes: includesConfidence?.Distinct());
                })
                .FirstOrNullable(pair => pair.Includes != null) ?? (HeaderMappingInferenceConfidence.None, null);

            // No rule matched, so the fallback pair with confidence None was used.
            if (confidenceMatches.Includes == null)
            {
                return InferredHeaderMapping.NoMatch();
            }

            var mappedFields = new List<ImportableField>();
            foreach (var field in confidenceMatches.Includes)
            {
                // Fields with a null or empty name are left out. The result can therefore keep a
                // non-None confidence with an empty list, for example when only an unnamed origin
                // field matched.
                if (!string.IsNullOrEmpty(field.Column.Name))
                {
                    mappedFields.Add(field.Column);
                }
            }


            return new InferredHeaderMapping(confidenceMatches.Confidence, mappedFields);
        }



        public IReadOnlyList<ImportableField> FindMappableFields(IReadOnlyList<ImportableField> fields, RecordTypeTrait trait)
        {
            return GetMappableFieldsEnumerable(fields, trait).ToList();
        }


        public bool IsMappingPossible(IReadOnlyCollection<ImportableField> fields, RecordTypeTrait trait)
        {
            // Stops at the first mappable field instead of building the whole list.
            return GetMappableFieldsEnumerable(fields, trait).FirstOrDefault() != null;
        }



        IEnumerable<ImportableField> GetMappableFieldsEnumerable(IReadOnlyCollection<ImportableField> fields, RecordTypeTrait trait)
        {
            // An unsupported trait returns empty before fields is checked, so null fields only
            // throw when the trait is null or supported.
            if (trait != null && !IsTraitDataTypeSupported(trait.Trait))
            {
                return Enumerable.Empty<ImportableField>();
            }

            // The method does not use yield, so this throws when it is called, not when the result
            // is enumerated.
            fields = fields ?? throw new ArgumentNullException(nameof(fields));
            if (trait == null)
            {
                // With no trait, only scalar field types qualify. GeoSpatial, Blob and Attachment
                // fields are excluded.
                return WhereTypeIn(DataType.Number, DataType.Decimal, DataType.String, DataType.Bool, DataType.Date, DataType.DateTime);
            }

            // Lists the field types each trait type accepts. A Bool trait accepts Number, Decimal,
            // String and Bool fields. A GeoSpatial trait accepts GeoSpatial and String fields plus
            // geometry fields of its own value type, and a missing value type is read as 0.
            return trait.Trait.DataType switch
            {
                _ when trait.Trait.DataType == DataType.Number => WhereTypeIn(DataType.Number, DataType.Decimal, DataType.String),
                _ when trait.Trait.DataType == DataType.String => WhereTypeIn(DataType.Number, DataType.Decimal, DataType.String, DataType.Bool, DataType.Date, DataType.DateTime),
                _ when trait.Trait.DataType == DataType.Decimal => WhereTypeIn(DataType.Number, DataType.Decimal, DataType.String),
                _ when trait.Trait.DataType == DataType.Bool => WhereTypeIn(DataType.Number, DataType.Decimal, DataType.String, DataType.Bool),
                _ when trait.Trait.DataType == DataType.GeoSpatial => WhereTypeIn(DataType.GeoSpatial, DataType.String)
                    .Union(WhereGeometry((TraitValueTypes.GeoSpatialValueTypes)trait.Trait.ValueType.GetValueOrDefault())),
                _ when trait.Trait.DataType == DataType.Date => WhereTypeIn(DataType.String, DataType.Date, DataType.DateTime),
                _ when trait.Trait.DataType == DataType.DateTime => WhereTypeIn(DataType.String, DataType.Date, DataType.DateTime),
                _ when trait.Trait.DataType == DataType.Blob => WhereTypeIn(DataType.String),
                _ when trait.Trait.DataType == DataType.Attachment => WhereTypeIn(DataType.String),
                _ => Enumerable.Empty<ImportableField>()
            };


            IEnumerable<ImportableField> WhereTypeIn(params DataType[] dataTypes)
            {
                // Captures fields and filters lazily, so the filter runs on enumeration.
                return fields.Where(f => dataTypes.Any(d => f.DataType == d));
            }

            IEnumerable<ImportableField> WhereGeometry(TraitValueTypes.GeoSpatialValueTypes geometryType)
            {
                // A field is a geometry match either as an ImportableGeometryField of that type or
                // as a GeoSpatial field whose DataValueType equals it. Union drops a field that
                // satisfies both.
                return fields.OfType<ImportableGeometryField>()
                                .Where(f => f.GeometryType == geometryType)
                                .Union(fields.Where(f => f.DataType == DataType.GeoSpatial && f.DataValueType == (int)geometryType));
            }
        }
    }
}
