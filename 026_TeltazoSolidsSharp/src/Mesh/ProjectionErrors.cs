namespace Teltazo.SolidsSharp.Mesh;

//  This enumeration specifies the type of error encountered while
//  projecting a polygon edge onto a surface.
//  Given some point in 3-space, Iw...::move() solves for the closest point in
//  parameter space.  It may not be converged  if it is too close to a degeneracy
//  or if the point is too far from the surface.  We need other information to
//  deal with these possibilities.
[PersistedEnum("psiw.solidsharp.mesh.projectionerrors")]
public enum ProjectionErrors
{
    /// <summary>
    /// OK is 0. TOO_FAR and TOO_MANY_ITERATIONS mean the projection did not converge; the
    /// DERIVATIVE members name how derivatives were found, from exact to finite difference.
    /// </summary>
    OK,
    TOO_FAR,
    TOO_MANY_ITERATIONS,
    NOT_SUPPORTED,
    DERIVATIVE_ACCURATE,
    DERIVATIVE_APPROX,
    DERIVATIVE_FINITEDIFF
}
