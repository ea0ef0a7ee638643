/*
 * Immutable record pairing an ID token with an access token, compared by value on both fields.
 */
namespace Galsanex.Model;

public record AzureAdToken(string IdToken, string AccessToken)
{
    
}
