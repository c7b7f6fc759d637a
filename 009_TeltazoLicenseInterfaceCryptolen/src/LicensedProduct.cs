/*
 * Describes one licensed edition by its product id and activation token, plus which feature flag
 * marks trials, defaulting to F2.
 */
namespace Teltazo.LicenseInterfaceCryptolens;

public sealed record LicensedProduct(PowerSurfacingEdition Edition, int ProductId, string ActivationToken)
{
    public string DisplayName => PowerSurfacingProducts.GetDisplayName(Edition);
    public int TrialFeatureNumber { get; init; } = 2;
    public override string ToString() => DisplayName;
}
