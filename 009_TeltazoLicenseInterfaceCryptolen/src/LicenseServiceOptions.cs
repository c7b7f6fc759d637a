/*
 * Holds the licensing settings as an immutable record with defaults: an empty key, URL and product
 * list, a cache folder under local application data, 3 days of offline use, a 12-hour refresh and
 * a 300-second floating interval. Validate checks them in order and returns the first problem as a
 * message, or null when all pass. EvaluationServiceUrl and CacheDirectory are not checked by
 * Validate.
 */
namespace Teltazo.LicenseInterfaceCryptolens;

using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Environment = System.Environment;

public sealed record LicenseServiceOptions
{
    private readonly string rsaPublicKey = "";

    private readonly string evaluationServiceUrl = "";

    private readonly IReadOnlyList<LicensedProduct> products = [];

    private readonly string cacheDirectory =
        Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "PowerSurfacingStudio",
            "Cryptolens");

    private readonly TimeSpan maximumOfflineAge = TimeSpan.FromDays (3);

    private readonly TimeSpan onlineRefreshInterval = TimeSpan.FromHours (12);

    private readonly int floatingIntervalSeconds = 300;

    /// <summary>
    /// Every property is init-only, so values set in an object initializer or a with-expression
    /// cannot change afterwards.
    /// </summary>
    public string RsaPublicKey
    {
        get => rsaPublicKey;
        init => rsaPublicKey = value;
    }

    public string EvaluationServiceUrl
    {
        get => evaluationServiceUrl;
        init => evaluationServiceUrl = value;
    }

    public IReadOnlyList<LicensedProduct> Products
    {
        get => products;
        init => products = value;
    }

    public string CacheDirectory
    {
        get => cacheDirectory;
        init => cacheDirectory = value;
    }

    public TimeSpan MaximumOfflineAge
    {
        get => maximumOfflineAge;
        init => maximumOfflineAge = value;
    }

    public TimeSpan OnlineRefreshInterval
    {
        get => onlineRefreshInterval;
        init => onlineRefreshInterval = value;
    }

    public int FloatingIntervalSeconds
    {
        get => floatingIntervalSeconds;
        init => floatingIntervalSeconds = value;
    }

    internal string Validate ()
    {
        if (string.IsNullOrWhiteSpace (RsaPublicKey))
        {
            return "Set the Cryptolens RSA public key in CryptolensConfiguration.cs.";
        }

        try
        {
            // A throwaway RSA instance is used only to prove the XML loads, and any exception it
            // raises becomes the single "not valid" message.
            using var rsa = RSA.Create ();
            rsa.FromXmlString (RsaPublicKey);
        }
        catch
        {
            return "The Cryptolens RSA public key is not valid RSA XML.";
        }

        // Exactly three products are required, each with a positive id, a trial feature number
        // from 0 to 8 and an edition PowerSurfacingProducts knows, with no repeated edition or id;
        // two products sharing an id give 2 distinct ids and fail.
        if (Products.Count != 3 ||
            Products.Any (p => p.ProductId <= 0 ||
                p.TrialFeatureNumber is < 0 or > 8 ||
                !PowerSurfacingProducts.TryGetEdition (
                    (int)p.Edition,
                    out _)) ||
            Products.Select (p => p.Edition).Distinct ().Count () != 3 ||
            Products.Select (p => p.ProductId).Distinct ().Count () != 3)
        {
            return "Configure three distinct Cryptolens product IDs for " +
                "Viz, Studio and Studio RE.";
        }

        // The refresh must be shorter than the offline age; the defaults of 12 hours against 3
        // days pass. The floating interval must lie from 60 to 3600 seconds inclusive.
        if (MaximumOfflineAge <= TimeSpan.Zero ||
            OnlineRefreshInterval <= TimeSpan.Zero ||
            OnlineRefreshInterval >= MaximumOfflineAge ||
            FloatingIntervalSeconds is < 60 or > 3600)
        {
            return "The Cryptolens refresh/offline intervals are invalid.";
        }

        // Null signals that every check passed.
        return null;
    }
}
