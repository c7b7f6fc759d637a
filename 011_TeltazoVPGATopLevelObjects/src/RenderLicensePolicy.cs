namespace Teltazo.VPGATopLevelObjects;
using Teltazo.LicenseInterfaceCryptolens;

public static class RenderLicensePolicy
{
    /// <summary>Records the trial flag once for a render invocation.</summary>
    public static bool CaptureTrialWatermark(this BlenderRenderSettings settings) { ArgumentNullException.ThrowIfNull(settings); settings.TrialWatermark ??= LicenseService.Instance.Current.IsTrial; return settings.TrialWatermark.Value; }
}
