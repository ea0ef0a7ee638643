/*
 * Maps the has_errors column of OldFormData's table to HasErrors for SQLite.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SQLite;
using Galsanex.Shared;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;

namespace Galsanex.Storage.Migration;

partial record OldFormData
{
    [Column("has_errors")] public bool HasErrors
    {
        get;
        set;
    }
}
