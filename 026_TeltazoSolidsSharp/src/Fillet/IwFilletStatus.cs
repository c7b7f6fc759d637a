/*
 * Processing state of a fillet: unprocessed, processed, marked for squeezing or deletion, cubic
 * rail interpolation, or a specific failure in intersection, end point drop, solving, tracing,
 * self-intersection or skinning.
 */
namespace Teltazo.SolidsSharp.Fillet;

[PersistedEnum("psiw.solidsharp.fillet.iwfilletstatus")]
public enum IwFilletStatus
{
    Unprocessed,
    Processed,
    Failure,
    SurfaceIntersectionFailure,
    EndPointDropFailure,
    ToBeSqueezed,
    CubicRailRailInterpolate,
    SolverNotConverge,
    ToBeDeleted,
    SurfTracingFailure,
    SelfIntHandlingFailure,
    SurfSkinningFailure
}
