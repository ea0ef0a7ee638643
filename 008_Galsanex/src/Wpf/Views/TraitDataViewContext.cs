/*
 * Names four contexts for trait data: details, popup, list and edit.
 */
namespace Galsanex.Wpf.Views;

public enum TraitDataViewContext
{
    RecordDetails,
    MapPopup,
    ListView,
    RecordEdit
}
