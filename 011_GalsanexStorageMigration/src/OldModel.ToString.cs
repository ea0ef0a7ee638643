/*
 * Prints the runtime type name and id, showing NULL when the id is missing.
 */
using SQLite;
using Galsanex.Shared;
using Galsanex.Storage.Model.Entity;

namespace Galsanex.Storage.Migration;

public partial record OldModel
{
    public override string ToString()
    {
        return $"{GetType().Name} ({Id ?? "NULL"})";
    }
}
