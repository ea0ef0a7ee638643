/*
 * Holds the user agreement and privacy policy locations, both as constant strings and as Uri
 * objects parsed from those strings.
 */
using System;

namespace Galsanex.Legal;

public static class LegalDocuments
{
    public const string UserAgreementUrl = "https://vendor.example/company/galsanex-agreement";
    public const string PrivacyPolicyUrl = "https://vendor.example/company/legal";

    public static readonly Uri UserAgreementUri = new(UserAgreementUrl);
    public static readonly Uri PrivacyPolicyUri = new(PrivacyPolicyUrl);
}
