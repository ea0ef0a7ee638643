/*
 * Immutable record pairing a cloud user's display name with their email address.
 */
namespace Galsanex.Services;

public record CloudUser(string DisplayName, string Email);
