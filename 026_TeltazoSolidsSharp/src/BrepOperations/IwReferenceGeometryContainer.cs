/*
 * Defines the queries used to project points onto reference geometry. Subclasses must supply
 * ClosestPoint and ComputeReferenceNormal, and may override ray firing and vertex projection,
 * whose defaults are given here. PolyVertexProjection defaults to a ClosestPoint call, so a
 * subclass that only implements ClosestPoint still answers vertex projection.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System;

namespace Teltazo.SolidsSharp.BrepOperations
{
    [Serializable]
    [PersistedContract("psiw.solidsharp.brepoperations.iwreferencegeometrycontainer", 1)]
    public abstract class IwReferenceGeometryContainer : IwAObject
    {
        public abstract IwVector3d ComputeReferenceNormal(int indexOnMesh);

        public abstract bool ClosestPoint(
          IwVector3d initialPoint,
          double searchRadius,
          out double distance,
          out IwVector3d pointOnReferenceGeometry,
          out int indexOnReference,
          IwVector3d? rayVect = null,
          IwConstraintObjectType? optConstraintType = null);

        /// <summary>
        /// No-op by default.
        /// </summary>
        public virtual void PrepareCacheTree()
        {
        }

        public virtual bool RayFireInScreenSpaceDirection(
          IwVector3d initialPoint,
          IwVector3d rayVector,
          double searchRadius,
          double pickTolerance,
          out double distance,
          out IwVector3d pointOnReferenceGeometry)
        {
            // The default reports success with a very large distance and the origin, so a caller
            // that checks only the return value sees a hit. A real ray result comes only from an
            // override.
            distance = 1.7976931348623158e+307;
            pointOnReferenceGeometry = new IwVector3d(0.0, 0.0, 0.0);
            return true;
        }

        public virtual bool NormalFire(
          IwVector3d initialPoint,
          double tol,
          IwVector3d normal,
          out double distance,
          out IwVector3d pointOnRefGeometry)
        {
            // The default reports no hit.
            distance = 1.7976931348623158e+307;
            pointOnRefGeometry = new IwVector3d(0.0, 0.0, 0.0);
            return false;
        }

        public virtual bool PolyVertexProjection(
          IwPolyVertex vertex,
          double searchRadius,
          out double distance,
          out IwVector3d pointOnReferenceGeometry)
        {
            int indexOnReference;
            // Passes searchRadius through and discards the reference index.
            return this.ClosestPoint(vertex.Point, searchRadius, out distance, out pointOnReferenceGeometry, out indexOnReference);
        }

        public virtual bool AnyVertexProjection(
          IwVector3d vertexPoint,
          IwVector3d vertexNormal,
          double maxSearchRadius,
          double averageEdgeLength,
          double normalDeviationRelativeToAverageEdgeLength,
          out double distance,
          out IwVector3d pointOnReferenceGeometry,
          out int meshFaceIndex)
        {
            // Asserts by default, so a subclass used with this call must override it, as the mesh
            // container does.
            IwAssert.Fails();
            distance = 0.0;
            meshFaceIndex = -1;
            pointOnReferenceGeometry = IwVector3d.Zero;
            return false;
        }
    }
}
