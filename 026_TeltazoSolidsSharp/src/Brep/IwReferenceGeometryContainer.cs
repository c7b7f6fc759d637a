using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Brep
{
    /// <summary>
    /// This is the base for geometry that points can be projected onto. Subclasses supply the
    /// closest-point and normal queries.
    /// </summary>
    [Serializable]
    public abstract class IwReferenceGeometryContainer : IwAObject
    {
        public abstract IwVector3d ComputeReferenceNormal(int indexOnMesh);
        public abstract bool ClosestPoint(IwVector3d initialPoint, double searchRadius, out double distance, out IwVector3d pointOnReferenceGeometry,
                                                                    out int indexOnReference, IwVector3d? rayVect = null, IwConstraintObjectType? optConstraintType = null);

        protected IwReferenceGeometryContainer() : base()
        { 
        }

        /// <summary>
        /// Builds geometry containers acceleration structures.
        /// </summary>
        public virtual void PrepareCacheTree()
        { }

        /// <summary>
        /// Fire a ray along the specified vector until it hits the brep surface. 
        /// Slow!!!!! Not meant to be used interactively
        /// </summary>
        /// <param name="initialPoint">Must be near the intended hit point or infinite loop results</param>
        /// <param name="rayVector">unit vector used to construct the initial hop ray</param>
        /// <param name="searchRadius">max search distance</param>
        /// <param name="pickTolerance">How close to get to the geometry to count as a hit</param>
        /// <param name="distance"></param>
        /// <param name="pointOnReferenceGeometry"></param>
        /// <returns></returns>
        public virtual bool RayFireInScreenSpaceDirection(IwVector3d initialPoint, IwVector3d rayVector, double searchRadius, double pickTolerance, out double distance, out IwVector3d pointOnReferenceGeometry)
        {
            // A value near double.MaxValue marks "no hit distance". This default reports success
            // without searching.
            distance = 1.7976931348623158e+307;
            pointOnReferenceGeometry = new IwVector3d(0, 0, 0);
            return(true);
        }

        /// <summary>
        /// Fire a ray in a user defined direction, as close to zero thickness as possible.
        /// For a closed brep stop at the first hit.
        /// For an open brep, search absoltely everywhere, up to the specified distance, to find the closest hit point
        /// </summary>
        /// <param name="initialPoint"></param>
        /// <param name="tol"></param>
        /// <param name="normal"></param>
        /// <param name="distance"></param>
        /// <param name="pointOnRefGeometry"></param>
        /// <returns></returns>
        public virtual bool NormalFire(IwVector3d initialPoint, double tol, IwVector3d normal, out double distance, out IwVector3d pointOnRefGeometry)
        {
            // The default reports no hit, with the same near-maximum distance sentinel.
            distance = 1.7976931348623158e+307;
            pointOnRefGeometry = new IwVector3d(0, 0, 0);
            return false;
        }

        /// <summary>
        /// Project a polyvertex onto the brep
        /// </summary>
        /// <param name="vertex">the polyvertex to project</param>
        /// <param name="searchRadius">default search radius</param>
        /// <param name="distance">distance between polyvertex point and target point on the container</param>
        /// <param name="pointOnReferenceGeometry">target point on the container</param>
        /// <returns></returns>
        public virtual bool PolyVertexProjection(IwPolyVertex vertex, double searchRadius, out double distance,
                                 out IwVector3d pointOnReferenceGeometry)
        { 
            // The reference index is discarded. Subclasses override this to use it.
            return ClosestPoint(vertex.Point, searchRadius, out distance, out pointOnReferenceGeometry, out int indexOnBrep);
        }

        /// <summary>
        /// Project a brepvertex onto the brep
        /// </summary>
        /// <param name="vertexPoint">Point to project</param>
        /// <param name="vertexNormal"></param>
        /// <param name="maxSearchRadius">maximum search distance</param>
        /// <param name="averageEdgeLength"></param>
        /// <param name="normalDeviationRelativeToAverageEdgeLength"></param>
        /// <param name="distance">distance between vertex and target point on the container</param>
        /// <param name="pointOnReferenceGeometry">target point on the container</param>
        /// <param name="meshFaceIndex">index number of the face in the polymesh container</param>
        /// <returns></returns>
        public virtual bool AnyVertexProjection(IwVector3d vertexPoint, IwVector3d vertexNormal,
                                                double maxSearchRadius, double averageEdgeLength, 
                                                double normalDeviationRelativeToAverageEdgeLength,
                                                out double distance, out IwVector3d pointOnReferenceGeometry, out int meshFaceIndex)
        {
            // Subclasses must override this. After the assert, callers get false, distance 0,
            // index -1 and a zero point.
            IwAssert.Fails();
            distance = 0.0;
            meshFaceIndex = -1;
            pointOnReferenceGeometry = IwVector3d.Zero;
            return (false);
        }



    }
}
