/*
 * Trait metadata record that adds a settable array of select-list items. The array is stored by
 * reference, not copied.
 */
using GARRINIX;
using System.ComponentModel.DataAnnotations;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Data.Import
{
    internal record ImportableFieldMetaData : TraitMetaData
    {
        private SelectListItem[] _selectListItems;

        public SelectListItem[] SelectListItems { get => _selectListItems; set => _selectListItems = value; }
    }
}
