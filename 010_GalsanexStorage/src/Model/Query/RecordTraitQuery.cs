using System;

using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.Query;

namespace Galsanex.Storage.Model.Query
{
    /// <summary>
    /// Query parameters for searching the Record/Trait relation dynamic talbe
    /// </summary>
    /// <param name="TraitId">Specifies a TraitId to act as a filter</param>
    /// <param name="RecordTypeId">Specifies a RecordTypeId to act as a filter</param>
    /// <param name="Index">optional. A number between 1-3 that specifies which index to use</param>
    public record RecordTraitQuery(string? TraitId = null, string? RecordTypeId = null, int? Index = null);

    /// <summary>
    /// A class containing a primary key information for the Record/Trait dynamic table
    /// </summary>
    /// <param name="TraitId">The trait id a particular key is associate with</param>
    /// <param name="RecordTypeId">The record type id a particular key is associate with</param>
    /// <param name="Index">The index at which the Trait should be located</param>
    public record RecordTraitKey(string TraitId, string RecordTypeId, int Index);
}
