/*
 * Picks the data template that renders one record-value editor. Selection takes two steps: first
 * the concrete type of the editor's view model is mapped to a template, then, if that gives null,
 * the trait's data type and value type are mapped instead. Templates come from the settable
 * properties, so a mapping to a property left unset yields null and passes the choice on to the
 * next step. When both steps give null, or the item is not a RecordValueEditor, DefaultTemplate is
 * returned.
 */
using System;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Xamarin.Forms;

namespace Galsanex.Views
{
    /// <summary>
    /// Used to map a trait parameter into a specific data template
    /// </summary>
    public class FieldTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Template to use when no mapping is found
        /// </summary>
        public DataTemplate DefaultTemplate { get; set; }
        /// <summary>
        /// Any property left unset is null; a lookup that lands on it counts as no match, so the
        /// next step is tried.
        /// </summary>
        public DataTemplate TextTemplate { get; set; }
        public DataTemplate DateTemplate { get; set; }
        public DataTemplate DateTimeTemplate { get; set; }
        public DataTemplate DateRangeTemplate { get; set; }
        public DataTemplate MultiSelectTemplate { get; set; }
        public DataTemplate PickListTemplate { get; set; }
        public DataTemplate NumberTemplate { get; set; }
        public DataTemplate AttachmentTemplate { get; set; }
        public DataTemplate GeoPointTemplate { get; set; }
        public DataTemplate GeoSpatialTemplate { get; set; }
        public DataTemplate GeoSpatialArrayTemplate { get; set; }
        public DataTemplate RelationshipTemplate { get; set; }
        public DataTemplate RelationshipListTemplate { get; set; }
        public DataTemplate NumberListTemplate { get; set; }
        public DataTemplate DecimalListTemplate{ get; set; }
        public DataTemplate StringListTemplate { get; set; }
        public DataTemplate RatingTemplate { get; set; }
        public DataTemplate DecimalTemplate { get; set; }
        public DataTemplate BoolTemplate { get; set; }
        public DataTemplate EditorTemplate { get; set; }
        public DataTemplate SelectListTemplate { get; set; }
        public DataTemplate SequenceTemplate { get; set; }

        /// <summary>
        /// Any item that is not a RecordValueEditor goes straight to DefaultTemplate without
        /// logging.
        /// </summary>
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            if (item is RecordValueEditor editor)
            {
                //use the view model to get the template, then fall back on data type & value type
                DataTemplate template;
                // A null here means either no case for the view-model type or a case whose
                // template property is unset; both are logged at info level and then retried by
                // data type.
                if((template = GetTemplate(editor.TraitData)) != null)
                {
                    return template;
                }
                editor.Logger.Info($"No data template for {editor.Text} {ReservedTraits.ToDisplayTypeName(editor.Trait.DataType, editor.Trait.ValueType)}" +
                    $" match based on viewmodel type {editor.TraitData.GetType().Name}");
                
                // This lookup uses only the trait's DataType and ValueType, so it ignores editor
                // options such as multiline text or time support.
                if((template = GetTemplate(editor.Trait.DataType, editor.Trait.ValueType)) != null)
                {
                    return template;
                }
                editor.Logger.Error($"No data template found for {editor.Text} of type {(editor.Trait == null ? null : ReservedTraits.ToDisplayTypeName(editor.Trait.DataType, editor.Trait?.ValueType))}" );
            }
            
            return DefaultTemplate;
        }

        private DataTemplate GetTemplate(TraitDataEditor viewModel)
        {
            // Cases are tried in order and the first matching type pattern wins, so if one editor
            // type derives from another, its case must stay above the base type's case when cases
            // are added or reordered.
            switch (viewModel)
            {
                case AttachmentItemEditor _:
                    return AttachmentTemplate;
                case BoolTraitDataEditor _:
                    return BoolTemplate;
                case DateRangeTraitDataEditor _:
                    return DateRangeTemplate;
                case DateTimeTraitDataEditor d:
                    // A date editor that supports time gets DateTimeTemplate, otherwise
                    // DateTemplate.
                    return d.SupportsTime ? DateTimeTemplate : DateTemplate;
                case DecimalArrayEditor _:
                    return DecimalListTemplate;
                case DecimalTraitDataEditor _:
                    return DecimalTemplate;
                case RelationshipListEditor _:
                    return RelationshipListTemplate;
                case LinkTraitDataEditor _:
                    return RelationshipTemplate;
                // Line and polygon editors share the single GeoSpatialTemplate.
                case GeoLineTraitDataEditor _:
                    return GeoSpatialTemplate;
                case GeoPointTraitDataEditor _:
                    return GeoPointTemplate;
                case GeoPolygonTraitDataEditor _:
                    return GeoSpatialTemplate;
                case GeoSpatialTraitDataArrayEditor _:
                    return GeoSpatialArrayTemplate;
                // Attachment arrays reuse the template of a single attachment.
                case AttachmentArrayEditor _:
                    return AttachmentTemplate;
                case NumberArrayEditor _:
                    return NumberListTemplate;
                case SequenceNumberTraitDataEditor _:
                    //sequence may not have a sequence template
                    return SequenceTemplate ?? NumberTemplate;
                case NumberTraitDataEditor _:
                    return NumberTemplate;
                case PickListTraitDataEditor _:
                    return PickListTemplate;
                case RatingTraitDataEditor _:
                    return RatingTemplate;
                case SelectableListArrayEditor _:
                    return SelectListTemplate;
                case MultiSelectArrayEditor _:
                    return MultiSelectTemplate;
                case StringTraitDataArrayEditor _:
                    return StringListTemplate;
                case StringTraitDataEditor _:
                    // Multiline strings prefer EditorTemplate and fall back to TextTemplate when
                    // it is unset; single-line strings always get TextTemplate.
                    return ((StringTraitDataEditor)viewModel).IsMultiline ? EditorTemplate ?? TextTemplate : TextTemplate;
                default:
                    // Returning null hands the choice to the data-type lookup.
                    viewModel.Logger.Warn("No template mapped for " + viewModel.GetType().Name);
                    return null;
            }
        }

        /// <summary>
        /// Maps the raw trait type when no editor view model matched; only the listed DataType
        /// values are handled.
        /// </summary>
        private DataTemplate GetTemplate(DataType dataType, int? valueType)
        {
            switch (dataType)
            {
                case DataType.String:
                    return TextTemplate;
                case DataType.Number:
                    return NumberTemplate;
                case DataType.Decimal:
                    return DecimalTemplate;
                case DataType.Bool:
                    return BoolTemplate;
                case DataType.DateTime:
                    // Value type 2 selects DateTimeTemplate; any other value, null included,
                    // selects DateTemplate. For example, a value type of 1 gives DateTemplate.
                    return valueType switch
                    {
                        2 => DateTimeTemplate,
                        _ => DateTemplate
                    };
                case DataType.Blob:
                    // Blob has no editor, so the caller ends on DefaultTemplate.
                    return null;
                case DataType.Link:
                    return RelationshipTemplate;
                case DataType.Attachment:
                    return AttachmentTemplate;
                case DataType.GeoSpatial:
                    return GeoSpatialTemplate;
                default:
                    // DataType values not listed above throw here, and the exception propagates
                    // out of OnSelectTemplate instead of falling back to DefaultTemplate.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
