using System.Threading.Tasks;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Services;

public interface IShortcutCaptureService
{
    /// <summary>
    /// Both methods return a nullable Record, so callers must handle null; origin is optional.
    /// </summary>
    Task<Record?> CaptureAsync(RecordType recordType, Record? origin = null);
    Task<Record?> RenameAsync(Record record, string updatedName);
}
