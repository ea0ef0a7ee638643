/*
 * Abstract bases for records produced by import sources. ImportableRecord supplies a descriptor
 * and a style, and ParsedFieldImportableRecord adds typed readers by field name: a boolean comes
 * back as one value, while the other types come back as asynchronous streams of values.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Data.Import;

public abstract class ImportableRecord : IImportableRecord
{
    public abstract ImportableRecordDescriptor Descriptor { get; }

    public abstract Task<StyleMetaData> GetStyle();
}

public abstract class ParsedFieldImportableRecord : ImportableRecord, IParsedFieldImportableRecord
{
    public abstract Task<ParsedFieldValue<bool>> GetBoolean(string name);
    public abstract IAsyncEnumerable<ParsedFieldValue<DateTime>> GetDateTime(string name);
    public abstract IAsyncEnumerable<ParsedFieldValue<double>> GetDecimal(string name);
    public abstract IAsyncEnumerable<ImportableGeometry> GetGeometry(string name);
    public abstract IAsyncEnumerable<ParsedFieldValue<long>> GetNumber(string name);
    public abstract IAsyncEnumerable<ParsedFieldValue<string>> GetString(string name);
}
