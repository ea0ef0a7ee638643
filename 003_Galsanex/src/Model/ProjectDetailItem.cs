/*
 * A metadata entry with a required key and value and an optional display name.
 */
namespace Galsanex.Model;

public sealed record ProjectDetailItem(
    string Key,
    string Value,
    string? DisplayName = null
);
