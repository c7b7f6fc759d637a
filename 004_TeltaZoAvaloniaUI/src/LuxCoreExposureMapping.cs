using System;

namespace Teltazo.AvaloniaUI;

internal static class LuxCoreExposureMapping
{
    internal const double NeutralControllerExposure = 5.0;

    /// <summary>
    /// Linear, not logarithmic: the percentage scales the neutral value 5, so 100% gives 5, and the
    /// result clamps to 0.001..20, so 400% and above give 20. A non-finite input counts as 100%.
    /// </summary>
    internal static double FromPercent(double exposurePercent)
    {
        if (!double.IsFinite(exposurePercent))
            exposurePercent = 100.0;
        // Preserve LuxCore's neutral ReferenceEV at exposurePercent==100 while
        // avoiding degenerate near-zero stops/div-by-zero paths.
        // 100% => 5, 50% => 2.5, 200% => 10.
        return Math.Clamp(
            NeutralControllerExposure * exposurePercent / 100.0,
            0.001,
            20.0);
    }
}
