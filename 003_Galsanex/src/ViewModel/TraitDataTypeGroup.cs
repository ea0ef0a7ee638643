using Galsanex.Properties;

namespace Galsanex.ViewModel
{
    /// <summary>
    /// Standard group that applies selection to a trait data type.
    /// </summary>
    public class TraitDataTypeGroup(NewTraitViewModel.TraitDataTypeFilters groupType, NewTraitViewModel host) : FieldTypeGroup(ToDisplayText(groupType), host)
    {
        /// <summary>
        /// Grouping display behavior
        /// </summary>
        public NewTraitViewModel.TraitDataTypeFilters GroupType { get; } = groupType;

        /// <summary>
        /// All applicable field type options for this grouping
        /// </summary>
        public override IEnumerable<IMenuItem> FieldTypeOptions => Host.MasterTraitDataTypes.Where(t => t.Types.Contains(GroupType) || GroupType == NewTraitViewModel.TraitDataTypeFilters.All);

        /// <inheritdoc />
        protected override Task Select()
        {
            // Setting the filter before the group keeps the host's filter in step with the group
            // whenever it reacts to the group change; All never narrows the list, because
            // FieldTypeOptions accepts every master type for it.
            Host.SelectedTypeFilter = GroupType;
            // The group assigns itself as the host's selection, so selecting a group changes host
            // state only and no navigation or async work happens here.
            Host.SelectedFieldTypeGroup = this;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Determine what display value should be shown when a value is needed.
        /// </summary>
        /// <param name="groupType">Type to retrieve the display type for</param>
        /// <returns>Localized display value</returns>
        public static string ToDisplayText(NewTraitViewModel.TraitDataTypeFilters groupType) => groupType switch
        {
            NewTraitViewModel.TraitDataTypeFilters.All => StringResources.DataType_All,
            NewTraitViewModel.TraitDataTypeFilters.Standard => StringResources.DataType_Standard,
            NewTraitViewModel.TraitDataTypeFilters.Text => StringResources.DataType_Text,
            NewTraitViewModel.TraitDataTypeFilters.Numeric => StringResources.DataType_Numeric,
            NewTraitViewModel.TraitDataTypeFilters.Date => StringResources.DataType_DateTime,
            NewTraitViewModel.TraitDataTypeFilters.GeoSpatial => StringResources.DataType_GeoSpatial,
            NewTraitViewModel.TraitDataTypeFilters.Advanced => StringResources.DataType_Advanced,
            _ => groupType.ToString()
        };
    }
}
