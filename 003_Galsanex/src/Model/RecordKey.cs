/*
 * Identifies a record by an optional id and an optional local update time.
 */
using System;

namespace Galsanex.Model;

public record RecordKey(
    DateTimeOffset? LocalUpdated,
    string? RecordId
);
