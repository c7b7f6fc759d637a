/*
 * Holds the fixed product ids, RSA public key, default activation tokens and evaluation service
 * address, and combines them into a LicenseServiceOptions value. CreateOptions builds a new
 * options object on each call. It holds one LicensedProduct per edition, pairing each edition with
 * its product id and a token read from an environment variable, or the constant token when that
 * variable is unset.
 */
using System;

namespace Teltazo.LicenseInterfaceCryptolens;

/// <summary>Cryptolens product identifiers, tokens and service options.</summary>
public static class CryptolensConfiguration
{
    /// <summary>
    /// These ids must stay distinct: LicenseVerification.Validate picks the matching product with
    /// SingleOrDefault, which throws if two configured products share an id.
    /// </summary>
    public const int VizProductId = 33431;
    public const int StudioProductId = 33432;
    public const int StudioREProductId = 33433;

    // This key is public by design.
    public const string RsaPublicKey = "<RSAKeyValue><Modulus>swYiOzrZwdZZAVsGUSoPI1Wpq6WTw4gteJVBIjm26xtpzA5J6i8LcqVfRGP+3NMy7c1NPbfNhcyNSNVw9yG8lrwa7tSwZ+NEDfvTXOBLVoRrg6F3y8FFblhTFJKEgFFeO+hXTQw3pN0kWdsRGNii3Yw2ezXk/BZ076Eoobqc5yfsFA5YzIw8OOd8cgf7z5SXeeBuSyaSYHjI82VxCTUwaf/+PNxVt15Zd5Ouzh16TCkXpRkKXlAfLNeDhP/imy8vYPdTuK/p2QrwD78+ukczq8/jXsUvmlegmBUSaUFnHKO1PApqKHv/t+I2/iAuHi73Fzv9ZjuUoHlx+XKSjswQRQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    public const string VizActivationToken = "YOUR_VIZ_ACCESS_TOKEN";
    public const string StudioActivationToken = "YOUR_STUDIO_ACCESS_TOKEN";
    public const string StudioREActivationToken = "YOUR_STUDIO_RE_ACCESS_TOKEN";
    public const string EvaluationServiceUrl = "https://licensing.example/api/trials/";

    /// <summary>
    /// Environment variables are read on every call, so later calls see changed values; a variable
    /// set to an empty string is not null and replaces the constant.
    /// </summary>
    public static LicenseServiceOptions CreateOptions() => new()
    {
        RsaPublicKey = RsaPublicKey,
        EvaluationServiceUrl = EvaluationServiceUrl,
        Products =
        [
            new LicensedProduct(
                PowerSurfacingEdition.Viz,
                VizProductId,
                Environment.GetEnvironmentVariable("POWERSURFACING_CRYPTOLENS_VIZ_TOKEN") ?? VizActivationToken),
            new LicensedProduct(
                PowerSurfacingEdition.Studio,
                StudioProductId,
                Environment.GetEnvironmentVariable("POWERSURFACING_CRYPTOLENS_STUDIO_TOKEN") ?? StudioActivationToken),
            new LicensedProduct(
                PowerSurfacingEdition.StudioRE,
                StudioREProductId,
                Environment.GetEnvironmentVariable("POWERSURFACING_CRYPTOLENS_RE_TOKEN") ?? StudioREActivationToken)
        ]
    };
}
