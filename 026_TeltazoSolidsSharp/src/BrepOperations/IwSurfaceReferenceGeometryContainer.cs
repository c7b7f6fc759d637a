/*
 * Projects points onto one surface by searching its whole natural UV domain for the nearest point
 * at the stored tolerance. The found parameters are then evaluated back to a 3D point. It gives no
 * normals: ComputeReferenceNormal returns the zero vector for any index.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Surface;
using System;

namespace Teltazo.SolidsSharp.BrepOperations
{
    [Serializable]
    [PersistedContract("psiw.solidsharp.brepoperations.iwsurfacereferencegeometrycontainer", 1)]
    public class IwSurfaceReferenceGeometryContainer : IwReferenceGeometryContainer
    {
        [PersistedField(1)]
        protected IwSurface m_referenceSurface;
        [PersistedField(2)]
        protected double m_tolerance;

        public IwSurfaceReferenceGeometryContainer(IwSurface referenceSurface, double tolerance)
        {
            this.m_tolerance = tolerance;
            this.m_referenceSurface = referenceSurface;
        }

        public override IwVector3d ComputeReferenceNormal(int indexOnMesh) => IwVector3d.Zero;

        public override bool ClosestPoint(
          IwVector3d initialPoint,
          double searchRadius,
          out double distance,
          out IwVector3d pointOnReferenceGeometry,
          out int index,
          IwVector3d? rayVect = null,
          IwConstraintObjectType? optConstraintType = null)
        {
            distance = 1.7976931348623158e+307;
            pointOnReferenceGeometry = new IwVector3d(0.0, 0.0, 0.0);
            // The index is always 0 for a surface, and searchRadius, rayVect and optConstraintType
            // are not used.
            index = 0;
            IwSolutionArray rSols = new IwSolutionArray(4);
            // Passes an empty double? and asks for a single solution over the natural UV domain.
            this.m_referenceSurface.GlobalPointSolve(this.m_referenceSurface.NaturalUVDomain, IwSolverOperationType.Minimize, initialPoint, this.m_tolerance, new double?(), IwSolutionRequestedType.Single, rSols);
            if (rSols.Size == 0)
                return false;
            // The first two start values of the first solution are its u and v. The distance is
            // measured from the evaluated point.
            this.m_referenceSurface.EvaluatePoint(new IwVector2d(rSols[0].StartValues[0], rSols[0].StartValues[1]), out pointOnReferenceGeometry);
            distance = pointOnReferenceGeometry.DistanceBetween(initialPoint);
            return true;
        }
    }
}
