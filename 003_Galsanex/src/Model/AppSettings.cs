using DorneBex.Core;
using DorneBex.Core.Extensions;
using DorneBex.DataSync;
using DorneBex.Gis.CoordinateSystems;
using DorneBex.Gis.Units;
using DorneBex.Licensing.Geolocation.Enums;
using DorneBex.Licensing.Model.Interfaces;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using Galsanex.Core.ViewModel.TraitDataViews;
using Galsanex.Data;
using Galsanex.Extensions;
using Galsanex.Map;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;
using Galsanex.ViewModel.Map;
using DorneBex.Core.Units;

namespace Galsanex.Model;

/// <summary>
/// Layout used to display a record type.
/// </summary>
public enum RecordTypeLayout
{
    Default,
    SingleEntrySpreadsheet,
}

/// <summary>
/// The kind of source behind a record table column header.
/// </summary>
public enum RecordColumnHeaderType
{
    Trait,
    Date,
    RelatedTrait,
    User,
    RecordName,
    ExplodedTrait,
    RecordMetaData
}
