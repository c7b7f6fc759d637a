/*
 * Which curvature measure to display: minimum, maximum, Gaussian or average.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.curvaturedisplaytype")]
public enum CurvatureDisplayType
{
    Minimum,
    Maximum,
    Gaussian,
    Average
}
