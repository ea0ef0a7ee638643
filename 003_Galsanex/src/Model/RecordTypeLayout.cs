/*
 * Two enums for showing records. RecordTypeLayout chooses between Default (0) and
 * SingleEntrySpreadsheet, and RecordColumnHeaderType tags what a column header stands for.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Model;
using GARRINIX.CoordinateSystems;
using DorneBex.Gis.Units;
using DorneBex.Licensing.Model.Interfaces;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using Galsanex.Data;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;
using Galsanex.ViewModel.Map; using Galsanex;
using DorneBex.Core.Units;
using Galsanex.Map;

namespace Galsanex.Model;

public enum RecordTypeLayout
{
    Default,
    SingleEntrySpreadsheet,
}

/// <summary>
/// Trait is 0 and RecordMetaData is 6, numbered by declaration order, so reordering the members
/// renumbers any stored values.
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
