/*
 * Seven rail morphing levels, declared in order from C0 with no morphing through tangent and
 * curvature matching up to G3 with acceleration.
 */
namespace Teltazo.SolidsSharp.Construction;

[PersistedEnum("psiw.solidsharp.construction.iwrailmorphingtype")]
public enum IwRailMorphingType
{
    C0_NoMorphing,
    TangentPlane,
    G1_TangentDirection,
    C1_TangentDirectionAndMagnitude,
    G2_TangentAndCurvatureDirection,
    C2_TangentAndCurvatureDirectionMagnitude,
    G3_TangentCurvatureAccelleration
}
