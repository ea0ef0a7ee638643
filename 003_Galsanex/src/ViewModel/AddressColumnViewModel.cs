using DorneBex.DataSync; using Galsanex.Storage;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model;
using System.Collections.Generic;
using Galsanex.Model;

namespace Galsanex.ViewModel
{
    /// <summary>
    /// The address of a contact record as one report column. Its children are the street, city,
    /// state and zip traits of the contact record type, each exported as its own column.
    /// </summary>
    public class AddressColumnViewModel : TraitColumnViewModel
    {
        public AddressColumnViewModel(ReportRecordTypeFieldsViewModel host, RecordType recordType, bool isSelected, IDataStorage storage)
            : base(new RecordTypeTrait(recordType, ReservedTraits.IxriVan.AddressStreet), storage, host.Logger, name: "Address")
        {
            var addressTraits = new[] { ReservedTraits.IxriVan.AddressStreet, ReservedTraits.IxriVan.City, ReservedTraits.IxriVan.State, ReservedTraits.IxriVan.Zip };
            var children = new List<TraitColumnViewModel>();
            foreach (var trait in addressTraits)
            {
                children.Add(new TraitColumnViewModel(new RecordTypeTrait(recordType, trait), storage, host.Logger, this) { IsSelected = isSelected });
            }

            ChildIcon = AppIcon.JoinChildren;
            Children = children;
            IsSelected = isSelected;
        }
    }
}
