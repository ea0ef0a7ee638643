/*
 * Maps a RecordValueEditor to the input control that edits its trait. It first switches on the
 * trait's DataType, then on its ValueType code cast to the enum for that data type. Cases that
 * choose nothing specific break out to a plain TraitDataInputItem, as does any value that is not a
 * RecordValueEditor. Unknown data types, and unknown value codes for Integer, Relationship and
 * GeoSpatial, throw ArgumentOutOfRangeException.
 */
using System.Globalization;
using System.Windows.Data;
using Galsanex.Storage.Model.TraitValueTypes;
using Microsoft.Extensions.Logging;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views.Converters;

public class TraitDataInputItemConverter : IValueConverter
{
    /// <summary>
    /// Each call creates a new control instance.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is RecordValueEditor traitConfigItem)
        {
            switch (traitConfigItem.Trait.DataType)
            {
                // Boolean and GeoFeature traits have no dedicated control and get the default
                // TraitDataInputItem.
                case DorneBex.DataSync.Model.DataType.Boolean:
                case DorneBex.DataSync.Model.DataType.GeoFeature:
                    break;

                case DorneBex.DataSync.Model.DataType.String:
                    // A missing ValueType counts as single-line text, which keeps the default
                    // control. Codes outside the listed cases also fall through without throwing.
                    switch ((StringValueTypes?)traitConfigItem.Trait.ValueType ?? StringValueTypes.Single_Line_Text)
                    {
                        case StringValueTypes.Single_Line_Text:
                            break;

                        // Multi-line text and file-path strings share the string list control.
                        case StringValueTypes.Multiple_Line_Text:
                            return new StringListTraitDataInputItem();

                        case StringValueTypes.List_with_Custom_Entry:
                            return new SelectListInlineEntryView();

                        case StringValueTypes.Filepath_String_Text:
                            return new StringListTraitDataInputItem();
                    }

                    break;

                case DorneBex.DataSync.Model.DataType.Integer:
                    // Without a ValueType an integer trait keeps the default control. Of the known
                    // codes, only the generic Integer gets the numeric list; the sized, bitmask
                    // and unsigned codes keep the default.
                    if (traitConfigItem.Trait.ValueType.HasValue)
                        switch ((NumberValueTypes)traitConfigItem.Trait.ValueType.Value)
                        {
                            case NumberValueTypes.Integer16:
                            case NumberValueTypes.Integer32:
                            case NumberValueTypes.Bitmask:
                            case NumberValueTypes.UnsignedInteger:
                                break;
                            case NumberValueTypes.Integer:
                                return new NumericListTraitDataInputItem();
                            default:
                                throw new ArgumentOutOfRangeException();
                        }

                    break;

                case DorneBex.DataSync.Model.DataType.Decimal:
                {
                    // Only the Default decimal code selects the numeric list. Any other code, or a
                    // missing ValueType, falls through without throwing.
                    if (traitConfigItem.Trait.ValueType.HasValue)
                        switch ((DecimalValueTypes)traitConfigItem.Trait.ValueType.Value)
                        {
                            case DecimalValueTypes.Default:
                                return new NumericListTraitDataInputItem();
                        }

                    break;
                }

                case DorneBex.DataSync.Model.DataType.Date_And_Time:
                    // A missing ValueType counts as Date_and_Time.
                    switch ((DateTimeValueTypes?)traitConfigItem.Trait.ValueType ?? DateTimeValueTypes.Date_and_Time)
                    {
                        case DateTimeValueTypes.Date_and_Time:
                        case DateTimeValueTypes.Date_Picker:
                            var dateInput = new DateTraitDataInputItem();
                            // Only the date control gets its DataContext set here, pointed at the
                            // editor's TraitData rather than the editor.
                            dateInput.DataContext = traitConfigItem.TraitData;
                            return dateInput;

                        case DateTimeValueTypes.Date_Range:
                            return new DateRangeDataInputItem();
                    }

                    break;
                case DorneBex.DataSync.Model.DataType.Relationship:
                    // A missing ValueType counts as a single record link.
                    switch ((LinkValueTypes?)traitConfigItem.Trait.ValueType ?? LinkValueTypes.TraitRecord_Link)
                    {
                        case LinkValueTypes.TraitRecord_Link:
                            return new RelationshipInputControls();
                        case LinkValueTypes.TraitRecord_Link_List:
                            return new RelationshipListInputItem();
                        case LinkValueTypes.TraitRecord_Link_Subsection:
                            // Subsection links only log a warning and then fall through to the
                            // default control.
                            App.Logger.LogWarning(
                                "Subsection traits should not be providing an input control because they should be presented as tabs not fields");
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    break;

                case DorneBex.DataSync.Model.DataType.Blob:
                    // A null ValueType casts to null and matches no case. Blobs of any kind end
                    // with the default control.
                    switch ((BlobValueTypes?)traitConfigItem.Trait.ValueType)
                    {
                        case BlobValueTypes.ByteArray:
                            break;
                    }

                    break;
                case DorneBex.DataSync.Model.DataType.Attachment:
                    // Only Generic attachments get the attachment list. A missing or other code
                    // falls through to the default control.
                    switch ((AttachmentValueTypes?)traitConfigItem.Trait.ValueType)
                    {
                        case AttachmentValueTypes.Generic:
                            return new AttachmentListInputItem();
                    }

                    break;

                case DorneBex.DataSync.Model.DataType.GeoSpatial:
                    // Any, or a missing ValueType, keeps the default control. Polygons and lines
                    // share one control, while points and multi-geometries each get their own.
                    if (traitConfigItem.Trait.ValueType.HasValue)
                        switch ((GeoSpatialValueTypes)traitConfigItem.Trait.ValueType.Value)
                        {
                            case GeoSpatialValueTypes.Any:
                                break;
                            case GeoSpatialValueTypes.Point:
                                return new GeoPointInputItem();
                            case GeoSpatialValueTypes.Polygon:
                            case GeoSpatialValueTypes.Line:
                                return new GeoSpatialInputItem();
                            case GeoSpatialValueTypes.MultiGeometry:
                                return new GeoSpatialMultiGeometryInputItem();
                            default:
                                throw new ArgumentOutOfRangeException();
                        }

                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        // Reached for null or non-editor input and for every case above that breaks.
        return new TraitDataInputItem();
    }

    /// <summary>
    /// The converter works one way only, from editor to control.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
