/*
 * Computes new positions for polygon vertices when the faces of a Brep that constrain them are
 * replaced, and builds the map that tells each vertex which updater to use. Each instance holds a
 * Brep, a constraint kind, and the face IDs with their group sizes. GetUpdatedPoint takes the old
 * surfaces from the Brep by face ID and the new ones from a caller's dictionary keyed by the same
 * IDs, then runs one of three computations: keep the offset from one face, blend the movement of
 * the projections onto two faces, or add up per-group displacements for plane pairs and single
 * planes. The static Create methods group vertices by nearby faces. For each group they reuse an
 * existing updater with the same kind and face IDs, or construct a new one, and write it into the
 * vertex-to-updater map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Polygon
{
    //================================================================================================================
    //  IwPlacementUpdater
    //
    //  IwPlacementUpdater holds the constraint surfaces (faces of a Brep) of polyvertices and computes the updated
    //  position of a vertex when these surfaces are changed.
    //  IwPlacementUpdater can be created to operate a certain way.
    //  1) with a single surface constraint that keeps the relative position of the point to the updated surface
    //  2) with a two surface constraint by projecting points onto each surface and blending the results
    //  3) with a set of plane constraints, each given as a single plane or a pair of planes
    //
    //================================================================================================================
    public class IwPlacementUpdater
    {
        //================================================================================================================
        //  ImplementData
        //================================================================================================================
        private IwBrep m_ConstraintTarget;
        /// <summary>
        /// Selects which computation GetUpdatedPoint runs and which layout SurfaceFaceIDs and
        /// PairCounts follow.
        /// </summary>
        private MultiSurfacesConstraintType m_MultiSrfConstraintType;
        /// <summary>
        /// Brep face IDs, consumed in order. A one-surface updater holds [id], a two-surface
        /// updater holds [id1, id2], and a plane updater holds the IDs of all its groups
        /// concatenated, with PairCounts giving how many IDs each group takes.
        /// </summary>
        public IwTArray<int> SurfaceFaceIDs;
        /// <summary>
        /// Group sizes for SurfaceFaceIDs. A plane updater uses 1 for a single plane and 2 for a
        /// parallel pair. For example, PairCounts [2, 1] with IDs [a, b, c] means the pair (a, b)
        /// followed by the single plane c. The two-surface constructor stores one entry of 2.
        /// </summary>
        public IwTArray<int> PairCounts;

        //================================================================================================================
        //   Constructors & Related Methods Region
        //      - Constructors
        //================================================================================================================
        #region Constructors & Related Methods

        public IwPlacementUpdater()
        {
        }

        //one surface constraint
        public IwPlacementUpdater(int lFaceID, IwBrep pBrep)
        {
            // Stores one face ID with group size 1. The face is only resolved through pBrep when a
            // point is updated, so the ID has to exist in that Brep at update time.
            ConstraintTarget = pBrep;
            SurfaceFaceIDs = new IwTArray<int>();
            PairCounts = new IwTArray<int>();
            this.SurfaceFaceIDs.Add(lFaceID);
            this.PairCounts.Add(1);
            MultiSrfConstraintType = MultiSurfacesConstraintType.OneSurfaceConstraint;

        }

        //two surfaces constraint
        public IwPlacementUpdater(int lFaceID1, int lFaceID2, IwBrep pBrep)
        {
            // The order of the two IDs matters: SurfaceFaceID1 and SurfaceConstraint1 read index
            // 0, and the second pair reads index 1. PairCounts gets a single entry of 2 covering
            // both IDs.
            ConstraintTarget = pBrep;
            SurfaceFaceIDs = new IwTArray<int>();
            this.SurfaceFaceIDs.Add(lFaceID1);
            this.SurfaceFaceIDs.Add(lFaceID2);
            this.PairCounts = new IwTArray<int>();
            this.PairCounts.Add(2);
            MultiSrfConstraintType = MultiSurfacesConstraintType.TwoSurfacesConstraint;
        }

        // N surfaces constraint, all along with N planes.
        public IwPlacementUpdater(IwTArray<int> lFaceIDs, IwTArray<int> lFacePairCounts, IwBrep pBrep)
        {
            // The plane computation walks lFaceIDs using the entries of lFacePairCounts, so each
            // entry of 1 or 2 consumes that many IDs in sequence. New arrays are created and
            // filled with Append, so the updater does not hold the caller's array objects.
            ConstraintTarget = pBrep;
            SurfaceFaceIDs = new IwTArray<int>();
            var appedSucces = SurfaceFaceIDs.Append(lFaceIDs);
            PairCounts = new IwTArray<int>();
            appedSucces = PairCounts.Append(lFacePairCounts);
            MultiSrfConstraintType = MultiSurfacesConstraintType.ParallelPlanesConstraint;
        }

        /// <summary>
        /// Takes the source's ConstraintTarget and constraint kind, but builds its own ID and
        /// pair-count arrays. Dispose on either updater then cannot null or dispose the other's
        /// arrays.
        /// </summary>
        public IwPlacementUpdater(IwPlacementUpdater source)
        {
            ConstraintTarget = source.ConstraintTarget;
            MultiSrfConstraintType = source.MultiSrfConstraintType;
            SurfaceFaceIDs = new IwTArray<int>();

            var appedSucces = SurfaceFaceIDs.Append(source.SurfaceFaceIDs);
            PairCounts = new IwTArray<int>();
            appedSucces = PairCounts.Append(source.PairCounts); 
        }
        #endregion

        //================================================================================================================
        //   Attributes Region
        //      - Get/Set
        //================================================================================================================
        #region Attributes

        public IwBrep ConstraintTarget
        {
            get
            {
                return m_ConstraintTarget;
            }

            set
            {
                m_ConstraintTarget = value;
            }
        }

        public MultiSurfacesConstraintType MultiSrfConstraintType
        {
            get
            {
                return m_MultiSrfConstraintType;
            }

            set
            {
                m_MultiSrfConstraintType = value;
            }
        }

        /// <summary>
        /// Maps a face ID to the surface that face currently holds in ConstraintTarget. A null
        /// target triggers an assertion and then IwAssert.Throw with InvalidData. An ID with no
        /// face triggers an assertion failure and returns null.
        /// </summary>
        private IwSurface GetSurfaceFromFaceID(int lFaceID)
        {
            IwAssert.IsTrue(ConstraintTarget != null);
                if(ConstraintTarget == null)
                {
                    IwAssert.Throw(IwThrowExceptions.InvalidData);
                }
            IwFace lFace = ConstraintTarget.GetFaceFromID(lFaceID);
            if(lFace == null)
            {
                IwAssert.Fails();
                return null;
            }
            return lFace.Surface;
        }

        /// <summary>
        /// If this IwPlacement is one surface constraint, it will return SurfaceFaceIDs[0]
        /// If not one surface case, it will return SurfaceFaceIDs[0]
        /// This ID is the Brep Face ID which owns the Surface.
        /// </summary>
        public int SurfaceFaceID1
        {
            get
            {
                return SurfaceFaceIDs[0];
            }
        }

        public int SurfaceFaceID2
        {
            get
            {
                return SurfaceFaceIDs[1];
            }
        }

        /// <summary>
        /// This Surface is the underlaying Nurbs Surface. It is corresponding to SurfaceFaceID1  
        /// </summary>
        public IwSurface SurfaceConstraint1
        {
            get
            {
                // Looked up on every read, so it yields whatever surface the face holds in the
                // Brep at that moment. The update methods treat this as the old surface and take
                // the new one from the caller's map. If the Brep already holds the new surface,
                // the old and new geometry are the same.
                return GetSurfaceFromFaceID(SurfaceFaceIDs[0]);
            }
        }

        //This is corresponding to SurfaceFaceID2 
        public IwSurface SurfaceConstraint2
        {
            get
            {
                // Needs at least two entries in SurfaceFaceIDs, as two-surface and plane updaters
                // have.
                return GetSurfaceFromFaceID(SurfaceFaceIDs[1]);
            }
        }

        #endregion Attributes

        //================================================================================================================
        // Functions used for get updaters from a model
        //================================================================================================================
        #region Get updaters

        //================================================================================================================
        //  GetExistUpdatersFromVertexUpdaterMap
        //      for input vertices ID, it finds out all related Updaters, and save in rUpdaters
        //================================================================================================================
        public static void GetExistUpdatersFromVertexUpdaterMap(
            IwTArray<IwPolyVertex> vertices, 
            Dictionary<IwPolyVertex, IwPlacementUpdater> vertUpdaterMap, 
            IwTArray<IwPlacementUpdater> rUpdaters)
        {
            // Cleared before the early return, so rUpdaters holds only this call's result even
            // when the input or the map is empty.
            rUpdaters.ReSet();
            int verticesCount = vertices.Size;
            if(verticesCount == 0 || vertUpdaterMap.Count == 0)
            {
                return;
            }

            // The set removes duplicates while rUpdaters keeps first-seen order. For example,
            // vertices v1, v2, v3 mapped to A, B, A give [A, B]. Vertices missing from the map are
            // skipped.
            HashSet<IwPlacementUpdater> tempHashSet = new HashSet<IwPlacementUpdater>();
            for(int i=0;i<verticesCount; i++)
            {
                IwPolyVertex vert = vertices[i];
                if (vertUpdaterMap.ContainsKey(vert))
                {
                    var updater = vertUpdaterMap[vert];
                    if(!tempHashSet.Contains(updater))
                    {
                        var succwas = tempHashSet.Add(updater);
                        rUpdaters.Add(updater);
                    }
                }
                
            }
        }

        //================================================================================================================
        // GetRelativeDistancePointFromNewSurface
        //      This function will find its nearest/projection UV point from one Surface (oldSurf). Then, calculate
        //      relative distance from 1) itself to the oldSurf; 2) itself to the newSurf at nearest parameter; Finally, based
        //      on the parallelism, it calculate the updated position. Basically, this function would move one point
        //      onto the newSurface when the relative distance is same
        //================================================================================================================
        public static IwStatus GetRelativeDistancePointFromNewSurface(
            IwVector3d point,
            IwSurface oldSurf,
            IwSurface newSurf,
            bool IsPlaneSurf,
            out IwVector3d rNewPoint)
        {
            // rNewPoint stays at its default value if the projection fails.
            rNewPoint = default(IwVector3d);
            // Plane case. Each surface is treated as an infinite plane through its point and
            // normal at the minimum of its natural UV domain. The point's offset from its
            // projection on the old plane is re-applied at its projection on the new plane.
            // Example with orthogonal projection: old plane z=0, new plane z=2, normals +z, point
            // (1,1,3). The old projection is (1,1,0), the offset is (0,0,3), the new projection is
            // (1,1,2), and the result is (1,1,5).
            if(IsPlaneSurf)
            {
                IwVector3d oldSurfOrigin, oldSurfNormal;
                oldSurf.EvaluateNormal(oldSurf.NaturalUVDomain.Min, true, true, out oldSurfOrigin, out oldSurfNormal);
                IwVector3d newSurfOrigin, newSurfNormal;
                newSurf.EvaluateNormal(newSurf.NaturalUVDomain.Min, true, true, out newSurfOrigin, out newSurfNormal);

                IwVector3d oldPointProjected;
                IwGeometryUtilities.PointProjectToPlane(point, oldSurfOrigin, oldSurfNormal, out oldPointProjected);
                IwVector3d newPointProjected;
                IwGeometryUtilities.PointProjectToPlane(point, newSurfOrigin, newSurfNormal, out newPointProjected);

                var diff = point - oldPointProjected;
                rNewPoint = newPointProjected + diff;
            }
            else
            {
                // General case: locate the point's closest parameters on the old surface and
                // express the point in a local frame there.
                bool success;
                double dist;
                IwVector2d uv;
                oldSurf.ClosestPoint(point, out success, out dist, out uv);

                // If the closest-point search fails, it is tried once more on a copy of the old
                // surface. The uv from the copy is then evaluated on the original. If the second
                // attempt also fails, the method returns Error with rNewPoint at its default.
                if (!success)
                {
                    IwSurface surf2;
                    oldSurf.Copy(out surf2);
                    surf2.ClosestPoint(point, out success, out dist, out uv);
                    if (!success)
                    {
                        return IwStatus.Error;
                    }
                }

                // relative position of the point from parameter uv to the old surface
                // derivatives for the old surface
                IwVector3d derivU, derivV, derivVU;
                // The first output is used as the point on the old surface at uv; it is subtracted
                // from point here and used as the base position for the new surface below. The
                // other two outputs are used as the tangent directions of the frame.
                oldSurf.Evaluate1stDerivatives(uv, true, true, out derivU, out derivV, out derivVU);
                // surface normal for the old surface
                IwVector3d derivUcrossDerivV;
                oldSurf.EvaluateNormal(uv, true, true, out derivUcrossDerivV);

                // V is the vector from the foot point on the old surface to the point being moved.
                IwVector3d V = point - derivU;

                // The offsets are the components of V along the old normal and along the two old
                // tangent vectors at uv.
                double normalOffset = V.Dot(derivUcrossDerivV);
                double parallelOffset1 = V.Dot(derivV);
                double parallelOffset2 = V.Dot(derivVU);

                //new pos point
                IwVector3d newPointPosition;
                // The new surface is evaluated at the same uv rather than projected onto again, so
                // the point follows the parameterisation. derivV and derivVU are overwritten with
                // the new surface's vectors here, so the old offsets must already have been taken
                // from them above.
                newSurf.Evaluate1stDerivatives(uv, true, true, out newPointPosition, out derivV, out derivVU);


                // surface normal for the new surface
                IwVector3d derivUcrossDerivV2;
                newSurf.EvaluateNormal(uv, true, true, out derivUcrossDerivV2);

                // Rebuilds the point from the new base position plus the same offsets along the
                // new normal and tangents. If the surface is unchanged and its frame is
                // orthonormal at uv, this reproduces the original point.
                rNewPoint = newPointPosition +
                    normalOffset * derivUcrossDerivV2 +
                    parallelOffset1 * derivV +
                    parallelOffset2 * derivVU;
            }
            return IwStatus.Success;
        }

        //This keeps the relative position of the point to the updated constraint surface.
        private IwStatus OSGetUpdatedPointRelativeDistance(Dictionary<int, IwSurface> IDToUpdateSurfMap,
            IwVector3d constraintPnt,
            out IwVector3d rUpdatePnt)
        {
            rUpdatePnt = default(IwVector3d);
            // Only valid for a one-surface updater; any other kind returns Error with the default
            // point.
            if(MultiSrfConstraintType != MultiSurfacesConstraintType.OneSurfaceConstraint)
            {
                return IwStatus.Error;
            }
            var surf = SurfaceConstraint1;

            // Throws KeyNotFoundException if the map has no entry for the face ID. The call below
            // always passes false for IsPlaneSurf, so even a planar face goes through the
            // closest-point and frame branch.
            var updatedSurf = IDToUpdateSurfMap[SurfaceFaceID1];
            // A failed projection returns the default point together with the Error status.
            var succ = IwPlacementUpdater.GetRelativeDistancePointFromNewSurface(constraintPnt,
                surf, updatedSurf, false, out rUpdatePnt);
            return succ;
        }

        /// <summary>
        /// Moves the point by a blend of how far its two foot points moved, weighting the closer
        /// foot point more. Example: the distances to oldPointA and oldPointB are 1 and 3, so
        /// percLeng is 0.25 and the result is newPos plus 0.75 of A's displacement plus 0.25 of
        /// B's.
        /// </summary>
        private static IwStatus OSGetUpdatedPoint_Parallel(IwVector3d newPos, IwVector3d oldPointA, IwVector3d oldPointB,
            IwVector3d newPointA, IwVector3d newPointB, out IwVector3d rUpdatedPoint)
        {
            rUpdatedPoint = default(IwVector3d);
            IwVector3d diffOldAB = newPos - oldPointA;
            IwVector3d diffOldCB = newPos - oldPointB;
            var abLen = diffOldAB.Length();
            var cbLen = diffOldCB.Length();
            // If the point sits on one of the foot points (within 1e-12), it is placed on that
            // foot point's new position and Error is returned. A is checked before B.
            if(abLen <= 1e-12)
            {
                rUpdatedPoint = newPointA;
                return IwStatus.Error;
            }
            else if(cbLen <= 1e-12)
            {
               rUpdatedPoint = newPointB;
                return IwStatus.Error;
            }

            IwVector3d diffNewAB = newPointA - oldPointA;
            IwVector3d diffNewCd = newPointB - oldPointB;
            // percLeng is the share of the total distance that lies toward A. Subtracting it from
            // one gives A's weight.
            var totalLeng = abLen + cbLen;
            var percLeng = abLen / totalLeng;
            rUpdatedPoint = newPos + (1 - percLeng) * diffNewAB + percLeng * diffNewCd;
            return IwStatus.Success;
        }

        /// <summary>
        /// Places the result on the segment between the two updated foot points, at the same
        /// fraction of the way it had between the old ones. Example: planes z=0 and z=4, point at
        /// z=1, moved to z=0 and z=6. distA is 1, distB is 3, the fraction is 0.25, and the result
        /// is at z=1.5.
        /// </summary>
        private static void OSGetUpdatedPoint_Parallel2(IwVector3d startPoint, IwVector3d p, IwVector3d p1, 
            IwVector3d updatedP, IwVector3d updatedP1,
            out IwVector3d rPoint)
        {
            double distA = p.DistanceBetween(startPoint);
            double distB = p1.DistanceBetween(startPoint);
            rPoint = updatedP + (updatedP1 - updatedP) * (distA / (distA + distB));
        }

        /// <summary>
        /// Finds the point's foot on each old surface and the matching foot on each updated
        /// surface, then blends the movement of the two feet. There are two ways to get the feet:
        /// closest point plus parameter, or plane projection when useCurrentSurfaceNormal is true.
        /// </summary>
        private static IwStatus OSGetUpdatedPoint_UVMethod(IwVector3d point, IwSurface surf1, IwSurface surf2,
             IwSurface updatedSurf1, IwSurface updatedSurf2, out IwVector3d rUpdatedPoint,
             bool useCurrentSurfaceNormal = false)
        {
            rUpdatedPoint = default(IwVector3d);
            IwVector3d p1, p2;
            IwVector3d newP1, newP2;
            // Closest-point path. A failure on either old surface returns Error with the default
            // point.
            if(!useCurrentSurfaceNormal)
            {
                bool success;
                double dist;
                IwVector2d uv;
                surf1.ClosestPoint(point, out success, out dist, out uv);
                if(!success)
                {
                    return IwStatus.Error;
                }
                IwVector2d uv1;
                surf2.ClosestPoint(point, out success, out dist, out uv1);
                if(!success)
                {
                    return IwStatus.Error;
                }

                //get 3D point on surface and the point at the same parameter on the updated surface
                surf1.EvaluatePoint(uv, out p1);
                surf2.EvaluatePoint(uv1, out p2);
                IwVector3d newNormal1, newNormal2;
                // The updated surfaces are evaluated at the old uv values, so each foot follows
                // its surface's parameterisation. The normals returned here are not used.
                updatedSurf1.EvaluateNormal(uv, true, true, out newP1, out newNormal1);
                updatedSurf2.EvaluateNormal(uv1, true, true, out newP2, out newNormal2);

            }
            else
            {
                // Plane path, used for plane pairs. Each surface is treated as the plane through
                // its point and normal at the domain minimum. The original point is projected onto
                // both old planes and both new planes.
                IwVector3d bbOrigin1, bbOrigin2, bbNormal1, bbNormal2;
                surf1.EvaluateNormal(surf1.NaturalUVDomain.Min, true, true, out bbOrigin1, out bbNormal1);
                surf2.EvaluateNormal(surf2.NaturalUVDomain.Min, true, true, out bbOrigin2, out bbNormal2);

                IwGeometryUtilities.PointProjectToPlane(point, bbOrigin1, bbNormal1, out p1);
                IwGeometryUtilities.PointProjectToPlane(point, bbOrigin2, bbNormal2, out p2);
                IwVector3d bbUpdatedOrigin1, bbUpdatedNormal1;
                updatedSurf1.EvaluateNormal(updatedSurf1.NaturalUVDomain.Min, true, true, 
                    out bbUpdatedOrigin1, out bbUpdatedNormal1);
                IwVector3d bbUpdatedOrigin2, bbUpdatedNormal2;
                updatedSurf2.EvaluateNormal(updatedSurf2.NaturalUVDomain.Min, true, true,
                    out bbUpdatedOrigin2, out bbUpdatedNormal2);
                IwGeometryUtilities.PointProjectToPlane(point, bbUpdatedOrigin1, bbUpdatedNormal1, out newP1);
                IwGeometryUtilities.PointProjectToPlane(point, bbUpdatedOrigin2, bbUpdatedNormal2, out newP2);
            }
            //distances the points on the surfaces moved with the updated surfaces
            var dist1 = p1.DistanceBetween(newP1);
            var dist2 = p2.DistanceBetween(newP2);
            // Neither foot point moved, so the point is returned unchanged. This also avoids
            // passing zero displacements to the blending helpers.
            if(dist1 <= 1e-12 && dist2 <= 1e-12)
            {
                rUpdatedPoint = point;
                return IwStatus.Success;
            }

            // Vectors from each foot point to the point. They decide which blending rule applies.
            var diff1 = point - p1;
            var diff2 = point - p2;
            
            // When the two directions are not parallel within the tolerance argument of 5.0, the
            // displacements are weighted by distance. When they are parallel, the point is
            // interpolated between the new foot points.
            if (!diff1.IsParallelTo(diff2, 5.0))
            {
                // The helper's status is not consulted here, so its result, including the
                // degenerate case, is returned with Success below.
                var success = OSGetUpdatedPoint_Parallel(point, p1, p2, newP1, newP2, out rUpdatedPoint);
            }
            else
            {
                OSGetUpdatedPoint_Parallel2(point, p1, p2, newP1, newP2, out rUpdatedPoint);
            }
            
            return IwStatus.Success;
        }

        /// <summary>
        /// Two-surface update: old surfaces come from the Brep and new ones from the map, which
        /// throws KeyNotFoundException for a missing face ID. Both are passed to the closest-point
        /// variant of the blending method.
        /// </summary>
        private IwStatus OSGetUpdatedPointTwoSrfConstrain(Dictionary<int, IwSurface> IDToUpdateSurfMap, 
            IwVector3d constraintPnt,
            out IwVector3d rUpdatePnt)
        {
            rUpdatePnt = default(IwVector3d);
            if(MultiSrfConstraintType != MultiSurfacesConstraintType.TwoSurfacesConstraint)
            {
                return IwStatus.Error;
            }
            var surf1 = SurfaceConstraint1;
            var surf2 = SurfaceConstraint2;
            var updatedSurf1 = IDToUpdateSurfMap[SurfaceFaceID1];
            var updatedSurf2 = IDToUpdateSurfMap[SurfaceFaceID2];

            var success = OSGetUpdatedPoint_UVMethod(constraintPnt, surf1, surf2, updatedSurf1, updatedSurf2,
                out rUpdatePnt);

            // Any failure from the blending method is reported as Error, with rUpdatePnt left at
            // its default.
            if (success != IwStatus.Success)
            {
                return IwStatus.Error;
            }
            return IwStatus.Success;
        }

        /// <summary>
        /// Plane-group update. Each group of one plane or a parallel pair produces its own
        /// displacement of the original point, and the displacements are added.
        /// </summary>
        private IwStatus OSGetUpdatedPoint_PerpendicularPlanesConstrain(Dictionary<int, IwSurface> IDToUpdateSurfMap,
            IwVector3d constraintPnt,
            out IwVector3d rUpdatePnt)
        {
            // Starting from the input point means that every early return, whether Error or
            // Success, leaves the point unmoved.
            rUpdatePnt = constraintPnt;
            if(MultiSrfConstraintType != MultiSurfacesConstraintType.ParallelPlanesConstraint)
            {
                return IwStatus.Error;
            }
            IwTArray<IwVector3d> diffToMoveVecs = new IwTArray<IwVector3d>();
            var sizeAllPairCounts = PairCounts.Size;
            int currSurfaceIndex = 0;
            IwVector3d updatedPnt;
            
            // currSurfaceIndex advances through SurfaceFaceIDs by each group's size, so the IDs
            // must be laid out in the same order as PairCounts.
            for(int i=0;i< sizeAllPairCounts;++i)
            {
                int pairCount = PairCounts[i];
                // A single plane keeps the point's offset from it, using the plane branch of
                // GetRelativeDistancePointFromNewSurface. A failure aborts the whole update with
                // Error.
                if(pairCount == 1)
                {
                    // Single surface constraint
                    var faceId = SurfaceFaceIDs[currSurfaceIndex];
                    var surf = GetSurfaceFromFaceID(faceId);
                    var updatedSurf = IDToUpdateSurfMap[faceId];
                    
                    var success = GetRelativeDistancePointFromNewSurface(constraintPnt,
                        surf, updatedSurf, true, out updatedPnt);

                    if (success != IwStatus.Success)
                    {
                        return IwStatus.Error;
                    }
                    currSurfaceIndex += 1;
                }
                else if(pairCount == 2)
                {
                    // A parallel pair uses the plane-projection variant of the two-surface blend.
                    // Its status is not checked.
                    var faceId = SurfaceFaceIDs[currSurfaceIndex];
                    var faceId2 = SurfaceFaceIDs[currSurfaceIndex + 1];
                    var surf = GetSurfaceFromFaceID(faceId);
                    var surf2 = GetSurfaceFromFaceID(faceId2);
                    var updatedSurf = IDToUpdateSurfMap[faceId];
                    var updatedSurf2 = IDToUpdateSurfMap[faceId2];

                    var success = OSGetUpdatedPoint_UVMethod(constraintPnt, 
                        surf, surf2,updatedSurf, updatedSurf2, out updatedPnt, true);

                    currSurfaceIndex += 2;


                }
                else
                {
                    // A group size other than 1 or 2 returns Success with the original point,
                    // discarding any displacements already collected.
                    return IwStatus.Success;
                }

                // Each group's displacement is measured from the same input point, not from the
                // result of the previous group.
                var diffToMove = updatedPnt - constraintPnt;
                diffToMoveVecs.Add(diffToMove);
                
            }

            // The displacements are summed. Example: a pair moves the point 1.5 along z and a
            // single plane moves it 2 along x, so the total change is (2, 0, 1.5).
            for(int j=0; j< diffToMoveVecs.Size;++j)
            {
                var diffToMove = diffToMoveVecs[j];
                rUpdatePnt = rUpdatePnt + diffToMove;
            }
            return IwStatus.Success;
        }

        public IwStatus GetUpdatedPoint(Dictionary<int, IwSurface> IDToUpdateSurfMap,
            IwVector3d constraintPnt,
            out IwVector3d rUpdatePnt)
        {
            // The status of the branch that runs is returned, so callers can tell when a point
            // could not be updated.
            IwStatus success;
            // Dispatches on the constraint kind. Every kind other than one or two surfaces goes to
            // the plane method, which returns Error unless the kind is ParallelPlanesConstraint.
            if(MultiSrfConstraintType == MultiSurfacesConstraintType.OneSurfaceConstraint)
            {
                success = OSGetUpdatedPointRelativeDistance(IDToUpdateSurfMap, constraintPnt, 
                    out rUpdatePnt);
            }
            else if (MultiSrfConstraintType == MultiSurfacesConstraintType.TwoSurfacesConstraint)
            {
                success = OSGetUpdatedPointTwoSrfConstrain(IDToUpdateSurfMap, constraintPnt, 
                    out rUpdatePnt);
            }
            else
            {
                success = this.OSGetUpdatedPoint_PerpendicularPlanesConstrain(IDToUpdateSurfMap, constraintPnt,
                    out rUpdatePnt);
            }

            return success;
        }
        #endregion Get updaters


        /// <summary>
        /// True when IDs has the same count as SurfaceFaceIDs and the common-element result has
        /// that many entries too. The comparison is not tied to order, and PairCounts is not
        /// compared.
        /// </summary>
        public bool IsSurfaceIDsMatch(IwTArray<int> IDs)
        {
            int newIDsCount = IDs.Size;
            if(SurfaceFaceIDs.Size != newIDsCount)
            {
                return false;
            }
           
            IwTArray<int> commonIDs = new IwTArray<int>();
            SurfaceFaceIDs.FindCommonElements(IDs, commonIDs);
            if(commonIDs.Size != newIDsCount)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Both arrays are checked for null before disposal, so a second call does nothing. After
        /// this call, the members that index SurfaceFaceIDs cannot be used. ConstraintTarget is
        /// left as it was.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if(SurfaceFaceIDs != null)
            {
                SurfaceFaceIDs.Dispose();
                SurfaceFaceIDs = null;
            }
            if(PairCounts != null)
            {
                PairCounts.Dispose();
                PairCounts = null;
            }
        }

        
        /// <summary>
        /// Keeps only the vertices that have no BrepConstraintAttribute and rewrites the array in
        /// place, in the original order. The list named removedVertices holds the vertices that are
        /// kept.
        /// </summary>
        public static void RemoveVerticesWithBrepConstraint(IwTArray<IwPolyVertex> vertices)
        {
            int verticesCount = vertices.Size;
            IwTArray<IwPolyVertex> removedVertices = new IwTArray<IwPolyVertex>();
            for (int id = 0; id < verticesCount; id++)
            {
                var vert = vertices[id];
                var brepConstraintAttrib = vert.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID);
                // The is test is false for null, so a vertex with no attribute of that ID is kept
                // too.
                if (!(brepConstraintAttrib is BrepConstraintAttribute))
                {
                    removedVertices.Add(vert);
                }
            }

            vertices.ReSet();
            var succ = vertices.Append(removedVertices);
        }

        /// <summary>
        /// Returns the first updater of the requested kind whose face IDs match lFaceIdxs through
        /// IsSurfaceIDsMatch, or null if there is none.
        /// </summary>
        private static IwPlacementUpdater FindUpdaterWithNoneMatchSurfaces(
            IwTArray<IwPlacementUpdater> updaters, 
            MultiSurfacesConstraintType type,
            IwTArray<int> lFaceIdxs)
        {
            IwPlacementUpdater updater = null;

            var currUpdaterNum = updaters.Size;
            for (int i = 0; i < currUpdaterNum; i++)
            {
                var updtr = updaters[i];
                if (updtr.MultiSrfConstraintType == type)
                {
                    if (updtr.IsSurfaceIDsMatch(lFaceIdxs))
                    {
                        updater = updtr;
                        break;
                    } 
                }
            }
            return updater;
        }

        // A method for creating IwPlacementUpdater for one surface constraint vertices
        //      param: vertices - All vertices would be used to create updaters. This method assume these
        //              polyvertices met one surface constraint criteria, and the constraint surface is planar.
        //      param: surfaces - These surfaces are the surfaces (faces) on the model for finding the related surfaces for Vertices
        //      param: existUpdaters - Some existing updaters may be able to use these are.
        //      param: brep - the model Brep Construction (used for construct new updaters)
        //      param: vertexUpdaterMap - return vertex to updaters map that could use in the vertex update process
        public static void CreateOneSurfaceUpdatersForVertices(
            IwTArray<IwPolyVertex> vertices, 
            IwTArray<IwSurface> surfaces, 
            IwTArray<IwPlacementUpdater> existUpdaters,
            IwBrep brep,
            Dictionary<IwPolyVertex, IwPlacementUpdater> vertexUpdaterMap)
        {
            // With no vertices or no surfaces, the map is left untouched.
            if(vertices.Size == 0 || surfaces.Size == 0)
            {
                return;
            }
           
            Dictionary<IwSurface, IwTArray<IwPolyVertex>> surfaceVerticesTuples = new Dictionary<IwSurface, IwTArray<IwPolyVertex>>();
            // Groups the vertices by the surface nearest to each one.
            FindVerticesClosestSurfaces(vertices, surfaces, surfaceVerticesTuples);

            var surfaceNum = surfaces.Size;
            for (int i=0; i<surfaceNum; i++)
            {
                IwSurface surface = surfaces[i];
                if (surfaceVerticesTuples.ContainsKey(surface))
                {
                    // Found closest Surface face use to create IwPlacementUpdater with One surfaces constraint
                    var surfaceFace = surface.SurfaceOwner as IwFace;
                    // A surface whose owner is not an IwFace is skipped, so its vertices get no
                    // map entry from this call.
                    if(surfaceFace != null)
                    {
                        var faceUniqueId = surfaceFace.UniqueId;
                        IwTArray<IwPolyVertex> vertsAttachedtoTheSurface = surfaceVerticesTuples[surface];
                        // Reuses an existing one-surface updater on the same face ID, so vertices
                        // on one face share a single updater.
                        var sameUpdaterWithFace =  FindUpdaterWithMatchSurface(existUpdaters, faceUniqueId);
                        if(sameUpdaterWithFace == null)
                        {
                            // A newly created updater is not added to existUpdaters, so it is
                            // shared only by the vertices of this one surface.
                            sameUpdaterWithFace = new IwPlacementUpdater(faceUniqueId, brep);
                        }

                        var attachedVerticesCount = vertsAttachedtoTheSurface.Size;
                        for (int j = 0; j < attachedVerticesCount; j++)
                        {
                            var polyVertex = vertsAttachedtoTheSurface[j];
                            // Existing entries are overwritten, so the updater assigned by the
                            // most recent call wins for each vertex.
                            if (vertexUpdaterMap.ContainsKey(polyVertex))
                            {
                                vertexUpdaterMap[polyVertex] = sameUpdaterWithFace;
                            }
                            else
                            {
                                vertexUpdaterMap.Add(polyVertex, sameUpdaterWithFace);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the surface with the smallest closest-point distance and the uv of that closest
        /// point, skipping optSkipSurf and any surface in optSkipSurfHash. With an empty list or
        /// every surface skipped, rClosestSurf is null.
        /// </summary>
        public static void FindClosestSurfaceFromPoint(IwTArray<IwSurface> surfaces, IwVector3d Point,
            out IwSurface rClosestSurf,
            out IwVector2d rUVPnt,
            IwSurface optSkipSurf = null, 
            HashSet<IwSurface> optSkipSurfHash = null)
        {
            rClosestSurf = null;
            rUVPnt = default(IwVector2d);
            var surfaceNum = surfaces.Size;

            // The large start value lets the first measured surface win. Because the comparison is
            // strict, the earliest surface in the list is kept when two tie.
            var closestDist = 1.7976931348623158e+307;

            for (int i = 0; i < surfaceNum; i++)
            {
                IwSurface surface = surfaces[i];
                if (optSkipSurf != null && surface == optSkipSurf)
                    continue;
                
                if(optSkipSurfHash != null)
                {
                    if (optSkipSurfHash.Contains(surface))
                        continue;
                }

                bool success;
                double dist;
                IwVector2d uvPnt;
                // The success flag is not checked; only the reported distance is compared.
                surface.ClosestPoint(Point, out success, out dist, out uvPnt);
                if (dist < closestDist)
                {
                    closestDist = dist;
                    rClosestSurf = surface;
                    rUVPnt = uvPnt;
                }
            }
        }

        /// <summary>
        /// Fills vertSurfaceTuples with each vertex's nearest surface as the key and the list of
        /// vertices nearest to it as the value.
        /// </summary>
        private static void FindVerticesClosestSurfaces(IwTArray<IwPolyVertex> vertices, IwTArray<IwSurface> surfaces, 
            Dictionary<IwSurface, IwTArray<IwPolyVertex>> vertSurfaceTuples)
        {
            var verticesCount = vertices.Size;
            for (int i = 0; i < verticesCount; ++i)
            {
                IwPolyVertex vertex = vertices[i];
                
                IwSurface surface;
                IwVector2d uvPnt;
                IwPlacementUpdater.FindClosestSurfaceFromPoint(surfaces, vertex.Point, 
                    out surface, out uvPnt);
                if (surface == null)
                {
                    IwAssert.Fails();
                }
                    

                // The first vertex for a surface creates that surface's list, and later vertices
                // are appended to it.
                if (vertSurfaceTuples.ContainsKey(surface))
                {
                    vertSurfaceTuples[surface].Add(vertex);
                }
                else
                {
                    IwTArray<IwPolyVertex> subVertices = new IwTArray<IwPolyVertex>();
                    subVertices.Add(vertex);
                    vertSurfaceTuples.Add(surface, subVertices);
                }
            }
        }

        /// <summary>
        /// Wraps one face ID in an array and searches only among one-surface updaters.
        /// </summary>
        public static IwPlacementUpdater FindUpdaterWithMatchSurface(
            IwTArray<IwPlacementUpdater> updaters, int lSurfFaceIdx)
        {
            IwTArray<int> lSurfIDs = new IwTArray<int>(1);
            lSurfIDs.Add(lSurfFaceIdx);
            return FindUpdaterWithNoneMatchSurfaces(updaters, MultiSurfacesConstraintType.OneSurfaceConstraint, 
                 lSurfIDs);
        }

        /// <summary>
        ///  Create method for creating IwPlacementUpdater for two surface constraint vertices
        /// The closest two surfaces of each vertex would be found. If only one closest surface is found, the vertex
        /// gets a one surface constraint updater.
        /// </summary>
        /// <param name="vertices">All vertices would be used to create updaters.  This method assume these
        /// polyvertices met One or Two surfaces constraint criteria, and the constraint surface is planar. </param>
        /// <param name="surfaces">These surfaces are the surfaces (faces) on the model
        /// for finding the related surfaces for Vertices</param>
        /// <param name="existUpdaters">Some existing updaters may be able to use these updaters </param>
        /// <param name="brep"> the model Brep Construction (used for construct new updaters)</param>
        /// <param name="vertexUpdaterMap">return vertex to updaters map that could use in the vertex update process</param>
        public static void CreateTwoSurfacesUpdatersForVertices(
            IwTArray<IwPolyVertex> vertices,
            IwTArray<IwSurface> surfaces,
            IwTArray<IwPlacementUpdater> existUpdaters,
            IwBrep brep,
            Dictionary<IwPolyVertex, IwPlacementUpdater> vertexUpdaterMap)
        {
            // Only empty vertices is checked. With an empty surfaces list, every vertex's lookup
            // fails and is skipped, so nothing is mapped.
            if(vertices.Size == 0)
            {
                return;
            }
            
            IwTArray<IwSurface> arrayClosestSurfaces1, arrayClosestSurfaces2;
            IwTArray<IwTArray<IwPolyVertex>> arraySubVertices;
            // The grouping always reports Success. The parallel arrays share index i: surface 1,
            // surface 2 (possibly null), and the vertices that chose them.
            var success = FindVerticesClosestTwoSurfaces(vertices, surfaces,
                out arrayClosestSurfaces1, out arrayClosestSurfaces2, out arraySubVertices);
            
            var closestSurfNum = arraySubVertices.Size;
            for(int i=0; i<closestSurfNum; i++)
            {
                IwSurface surface1 = arrayClosestSurfaces1[i];
                IwSurface surface2 = arrayClosestSurfaces2[i];
                var attachedVerticesToSurfaces = arraySubVertices[i];

                IwPlacementUpdater placementUpdaterForVerts = null;

                int faceUniqueId1, faceUniqueId2;
                // A null second surface means no opposing pair was found for the group, so the
                // group gets a one-surface updater instead.
                if (surface2 != null)
                {
                    // Two surfaces are found
                    var surfaceFace1 = surface1.SurfaceOwner as IwFace;
                    var surfaceFace2 = surface2.SurfaceOwner as IwFace;
                    
                    // The owners are used as IwFace without a null check.
                    faceUniqueId1 = surfaceFace1.UniqueId;
                    faceUniqueId2 = surfaceFace2.UniqueId;

                    // The match is order-insensitive, so a group on faces (a, b) can reuse an
                    // existing updater created for (b, a).
                    placementUpdaterForVerts = FindUpdaterWithTwoMatchFaces(
                        existUpdaters, faceUniqueId1, faceUniqueId2);
                    if (placementUpdaterForVerts == null)
                    {
                        placementUpdaterForVerts =
                            new IwPlacementUpdater(faceUniqueId1, faceUniqueId2, brep);
                    }
                }
                else
                {
                    // Only one surface is closest
                    var surfaceFace1 = surface1.SurfaceOwner as IwFace;
                    faceUniqueId1 = surfaceFace1.UniqueId;
                    placementUpdaterForVerts = FindUpdaterWithMatchSurface(
                        existUpdaters, faceUniqueId1);
                    if (placementUpdaterForVerts == null)
                    {
                        placementUpdaterForVerts = new IwPlacementUpdater(faceUniqueId1, brep);
                    }
                }
                var attachedVerticesCount = attachedVerticesToSurfaces.Size;
                for (int j = 0; j < attachedVerticesCount; j++)
                {
                    var polyVertex = attachedVerticesToSurfaces[j];
                    // Overwrites any earlier assignment for the vertex.
                    if (vertexUpdaterMap.ContainsKey(polyVertex))
                    {
                        vertexUpdaterMap[polyVertex] = placementUpdaterForVerts;
                    }
                    else
                    {
                        vertexUpdaterMap.Add(polyVertex, placementUpdaterForVerts);
                    }
                }
            }
        }
        
        /// <summary>
        /// Chooses the surfaces that bracket the point: the pair whose directions from the point
        /// are furthest apart, above 135 degrees. Otherwise it chooses the single nearest surface.
        /// With no surfaces it returns Error; with one surface, that surface is returned with no
        /// distance test.
        /// </summary>
        private static IwStatus GetClosestIntersectedSurface(IwTArray<IwSurface> surfaces, IwVector3d point,
            out IwSurface intSurface1, out IwSurface intSurface2)
        {
            intSurface1 = null;
            intSurface2 = null;
            
            var surfaceNumb = surfaces.Size;
            
            if(surfaceNumb == 0)
            {
                return IwStatus.Error;
            }
            else if(surfaceNumb == 1)
            {
                intSurface1 = surfaces[0];
                intSurface2 = null;
                return IwStatus.Success;
            }
            // Maps each surface to the vector from the point to its closest point. A surface
            // listed twice makes Dictionary.Add throw.
            Dictionary<IwSurface, IwVector3d> outSufNormTuples = new Dictionary<IwSurface, IwVector3d>();
            for (int i=0;i< surfaceNumb; ++i)
            {
                IwSurface surface = surfaces[i];
                bool success;
                double dist;
                IwVector2d uv;
                // The surface's cache settings are changed only for this closest-point query.
                var origSet = IwSurface.GetSurfaceCacheRef(surface);

                var origPointTestEnabled = origSet.PointTestEnabled;
                var origProcessBoundaryCurves = origSet.ProcessBoundaryCurvesFlag;

                origSet.PointTestEnabled = false;
                origSet.ProcessBoundaryCurvesFlag = true;
                // The finally block restores the original cache flags even when a failed query
                // continues the loop or ClosestPoint throws. A surface whose query fails gets no
                // entry.
                try
                {
                    surface.ClosestPoint(point, out success, out dist, out uv);
                    if (!success)
                    {
                        IwAssert.Fails();
                        continue;
                    }
                }
                finally
                {
                    origSet.PointTestEnabled = origPointTestEnabled;
                    origSet.ProcessBoundaryCurvesFlag = origProcessBoundaryCurves;
                }
                IwVector3d outVector;
                surface.EvaluatePoint(uv, out outVector);
                // This vector has zero length when the point lies on the surface.
                IwVector3d onTheSurface2Point = outVector - point;
                
                outSufNormTuples.Add(surface, onTheSurface2Point);
            }

            const double DIST_DELTA = 1.0e-12;
            const double MIN_ANGLE = 135; // more than 135 degree
            var maxAngle = 0.0;

            IwSurface closestSurface2Surface1, closestSurface2Surface2;
            closestSurface2Surface1 = null;
            closestSurface2Surface2 = null;

            // The outer index stops one short while the inner loop covers every surface, so most
            // pairs are tested in both orders. When j equals i the angle is 0, which never
            // qualifies. Only a strictly larger angle replaces the current best.
            for (int i = 0; i < surfaceNumb - 1; ++i)
            {
                IwSurface surface1 = surfaces[i];
                IwVector3d vec1 = IwVector3d.Zero;
                if (outSufNormTuples.ContainsKey(surface1))
                { 
                    vec1 = outSufNormTuples[surface1];
                    // A surface the point lies on gives no direction, so it cannot take part in a
                    // pair.
                    if(vec1.Length() <= DIST_DELTA)
                        continue;
                    for (int j = 0; j < surfaceNumb; j++)
                    {
                        IwSurface surface2 = surfaces[j];
                        if (outSufNormTuples.ContainsKey(surface2))
                        {
                            IwVector3d vec2 = outSufNormTuples[surface2];
                            if (vec2.Length() <= DIST_DELTA)
                                continue;
                            double outAngle = vec1.AngleBetweenInDegrees(vec2);
                            // Example: a point midway between two parallel faces gives opposite
                            // vectors at 180 degrees and is chosen. A point near a corner of two
                            // perpendicular faces gives 90 degrees, fails the test, and falls back
                            // to the nearest single surface.
                            if (outAngle > MIN_ANGLE)
                                if (outAngle > maxAngle)
                                {
                                    maxAngle = outAngle;
                                    closestSurface2Surface1 = surface1;
                                    closestSurface2Surface2 = surface2;
                                }
                        }
                    }
                }
            }
            // exist two surfaces whose directions from the point differ by more than 135 degree, then we choose them as surface candidates. 
            if (closestSurface2Surface1 != null && closestSurface2Surface2 != null)
            {
                // The point lies between these two surfaces, so both constrain it.
                intSurface1 = closestSurface2Surface1;
                intSurface2 = closestSurface2Surface2;
                return IwStatus.Success;

            }
            //choose one closest surface.
            IwSurface closestSurface2Point = null;
            // Fallback: the surface with the shortest vector, including zero-length ones. If no
            // surface produced a vector, intSurface1 stays null while the status is Success.
            var minDist = 1.7976931348623158e+307;
            for (int i = 0; i < surfaceNumb; ++i)
            {
                IwSurface surface = surfaces[i];
                if (outSufNormTuples.ContainsKey(surface))
                {
                    var curTmpVec = outSufNormTuples[surface];
                    var length = curTmpVec.Length();
                    if (length < minDist)
                    {
                        minDist = length;
                        closestSurface2Point = surface;
                    }
                    
                }
            }
            intSurface1 = closestSurface2Point;

            return IwStatus.Success;
        }

        /// <summary>
        /// Looks for an existing (surface 1, surface 2) entry at the same index in the two arrays,
        /// in either order. A null second surface matches only an entry whose other slot is also
        /// null. index stays at 99999999 when nothing matches.
        /// </summary>
        private static bool IsInClosestTuple(IwSurface surf1, IwSurface surf2,
            IwTArray<IwSurface> tempArrayClosestSurfaces1,
            IwTArray<IwSurface> tempArrayClosestSurfaces2,
            out int index)
        {
            var sameTupleFound = false;
            index = 99999999;
            var tupleListCount = tempArrayClosestSurfaces1.Size;
            for (int k = 0; k < tupleListCount; k++)
            {
                IwSurface existSurface1 = tempArrayClosestSurfaces1[k];
                IwSurface existSurface2 = tempArrayClosestSurfaces2[k];
                if ((surf1 == existSurface1 && surf2 == existSurface2) ||
                    (surf1 == existSurface2 && surf2 == existSurface1))
                {
                    index = k;
                    sameTupleFound = true;
                    break;
                }
            }

            return sameTupleFound;
        }

        // For all vertices, find out their closest two surfaces. Then save them from outClosestSurfaces1 and outClosestSurfaces2.
        // This the sub vertices in outSubVertices
        private static IwStatus FindVerticesClosestTwoSurfaces(
            IwTArray<IwPolyVertex> vertices, 
            IwTArray<IwSurface> surfaces,
            out IwTArray<IwSurface> arrayClosestSurfaces1, 
            out IwTArray<IwSurface> arrayClosestSurfaces2,
            out IwTArray<IwTArray<IwPolyVertex>> arraySubVertices)
        {
            // Each vertex's surface pair is either appended as a new group in the three parallel
            // arrays or joins an existing group with the same pair in either order.
            var vertNumb = vertices.Size;
            arrayClosestSurfaces1 =  new IwTArray<IwSurface>();
            arrayClosestSurfaces2 = new IwTArray<IwSurface>();
            arraySubVertices =  new IwTArray<IwTArray<IwPolyVertex>>();

            for (int i=0;i< vertNumb; ++i)
            {
                IwPolyVertex vert = vertices[i];
                IwSurface surface1, surface2;
               var success = IwPlacementUpdater.GetClosestIntersectedSurface(surfaces, vert.Point, out surface1, out surface2);
                // Vertices for which the lookup returns Error, meaning there are no surfaces, are
                // not placed in any group.
                if (success == IwStatus.Success)
                {
                    int index;
                    var sameTupleFound = IwPlacementUpdater.IsInClosestTuple(surface1, surface2, 
                        arrayClosestSurfaces1, arrayClosestSurfaces2, out index);
                    if (!sameTupleFound)
                    {
                        arrayClosestSurfaces1.Add(surface1);
                        arrayClosestSurfaces2.Add(surface2);
                        var newArray = new IwTArray<IwPolyVertex>();
                        newArray.Add(vert);
                        arraySubVertices.Add(newArray);
                    }
                    else
                    {
                        (arraySubVertices[index]).Add(vert);
                    }
                    
                }
                
            }

            return IwStatus.Success;
        }

        /// <summary>
        /// Searches only two-surface updaters. Through IsSurfaceIDsMatch, the two IDs match in
        /// either order.
        /// </summary>
        private static IwPlacementUpdater FindUpdaterWithTwoMatchFaces(
            IwTArray<IwPlacementUpdater> updaters, int faceId1, int faceId2)
        {
            IwTArray<int> lSurfIDs = new  IwTArray<int>(2);
            lSurfIDs.Add(faceId1);
            lSurfIDs.Add(faceId2);
            return FindUpdaterWithNoneMatchSurfaces(updaters, MultiSurfacesConstraintType.TwoSurfacesConstraint,
                lSurfIDs);
        }

        /// <summary>
        /// Writes two face IDs per tuple, Item1 then Item2, after clearing rIDs. This gives the
        /// layout a plane updater expects for groups of size 2. Each surface's owner is used as an
        /// IwFace.
        /// </summary>
        private static void FillOutIDsFromSurfaces(IwTArray<Tuple<IwSurface, IwSurface>> surfaceTuples, 
            IwTArray<int> rIDs)
        {
            rIDs.ReSet();
            int tuplesNumb = surfaceTuples.Size;
            for (int i = 0; i < tuplesNumb; ++i)
            {
                var face = surfaceTuples[i].Item1.SurfaceOwner as IwFace;
                rIDs.Add(face.UniqueId);
                var secondFace = surfaceTuples[i].Item2.SurfaceOwner as IwFace;
                rIDs.Add(secondFace.UniqueId);
            }
        }

        /// <summary>
        /// For the plane at inputIdx, finds the nearest plane with a parallel normal on each side,
        /// measured along its normal. The positive-distance side goes to RotateNormalsIdx and the
        /// other side to IntersectNormalsIdx. Returns true if either was found.
        /// </summary>
        private static bool FindSuitableAndPerpendicularPointIndicesWithMaxDist(
            int inputIdx,
            IwTArray<IwVector3d> outVector3Ds,
            IwTArray<IwVector3d> outNormals,
            out int RotateNormalsIdx,
            out int IntersectNormalsIdx)
        {
            var findSuccessed = false;
            // 99999999 marks an index that was not found; callers compare against this value.
            RotateNormalsIdx = 99999999;
            IntersectNormalsIdx = 99999999;
            var outTotalNumber = outVector3Ds.Size;
            var firstPoint = outVector3Ds[inputIdx];
            var firstNormal = outNormals[inputIdx];
            
            var minDist = 1.7976931348623158e+307;
            // The search on the non-positive side starts at 99999999.0, so planes farther than
            // that on this side are ignored.
            var maxDist = 99999999.0;
            for (int i = 0; i < outTotalNumber; ++i)
            {
                if (i == inputIdx)
                    continue;

                var secondPoint = outVector3Ds[i];
                var normal = outNormals[i];
                // Only planes whose normals are parallel within the tolerance argument of 3.0 can
                // form a pair.
                if (!firstNormal.IsParallelTo(normal, 3.0))
                    continue;

                double distLine;
                var outIsParallel = false;
                // Intersects the line through firstPoint along firstNormal with the other plane.
                // distLine is the signed distance along that line, and a result flagged as
                // parallel is skipped.
                var lineIntersect = IwGeometryUtilities.LinePlaneIntersect(
                    firstPoint, firstNormal, secondPoint, normal, out distLine, out outIsParallel);
                if (!outIsParallel)
                {
                    // Positive side: keep the nearest plane.
                    if (distLine > 0)
                    {
                        if (distLine < minDist)
                        {
                            minDist = distLine;
                            RotateNormalsIdx = i;
                            findSuccessed = true;
                        }
                    }
                    else
                    {
                        // Zero or negative side: compare by magnitude, so a coincident plane at
                        // distance 0 wins here.
                        distLine *= -1;
                        if (distLine < maxDist)
                        {
                            maxDist = distLine;
                            IntersectNormalsIdx = i;
                            findSuccessed = true;
                        }
                    }
                }
            }

            return findSuccessed;
        }

        /// <summary>
        /// Order-insensitive search for the pair (surf1, surf2). It returns the stored tuple, so
        /// callers can tell that (b, a) already exists as (a, b).
        /// </summary>
        private static bool IsInSurfaceTuples(IwSurface surf1, IwSurface surf2,
            IwTArray<Tuple<IwSurface, IwSurface>> surfaceTuples,
            out Tuple<IwSurface, IwSurface> rTuple)
        {
            var found = false;
            rTuple = null;
            var arraySize = surfaceTuples.Size;
            for (int index0 = 0; index0 < arraySize; index0++)
            {
                var tuple = surfaceTuples[index0];
                if ((tuple.Item1 == surf1 && tuple.Item2 == surf2) || 
                    (tuple.Item1 == surf2 && tuple.Item2 == surf1))
                {
                    rTuple = tuple;
                    found = true;
                    break;
                }
            }
            return found;
        }

        private static void FillOutSurfaceNormalsDictionary(IwTArray<IwSurface> surfaces,
            Dictionary<IwSurface, IwTArray<IwVector3d>> surfaceNormalsMap)
        {
            var surfaceCount = surfaces.Size;
            for (int index = 0; index < surfaceCount; ++index)
            {
                IwSurface surface = surfaces[index];
                IwVector3d outP, outNormal;
                // Each plane is described by its point and normal at the minimum of its natural UV
                // domain. Every later lookup reads index 0 as the point and index 1 as the normal.
                surface.EvaluateNormal(surface.NaturalUVDomain.Min, true, true, out outP, out outNormal);
                IwTArray<IwVector3d> outPointNormals = new IwTArray<IwVector3d>(2);
                outPointNormals.Add(outP);
                outPointNormals.Add(outNormal);
                // A surface listed twice makes Dictionary.Add throw.
                surfaceNormalsMap.Add(surface, outPointNormals);
            }
        }

        // pair each plane with the closest parallel plane on either side of it
        private static IwStatus FindSurfacePairsToConstrain(
            IwTArray<IwSurface> surfaces,
            Dictionary<IwSurface, IwTArray<IwVector3d>> surfaceNormalsMap,
            IwTArray<Tuple<IwSurface, IwSurface>> outClosestSurfaces)
        {
            // Pairs each plane with its nearest parallel plane on each side. Example: parallel
            // planes at z=0, 1 and 3 give (p0, p1) from p0, then (p1, p3) from p1, whose pair with
            // p0 is already stored; p3's pair with p1 is also already stored. The result is [(p0,
            // p1), (p1, p3)].
            outClosestSurfaces.ReSet();
            var surfaceNumb = surfaces.Size;
            IwTArray<IwVector3d> normalPoints1 = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> normalPoints2 = new IwTArray<IwVector3d>();
            // Points and normals are copied into index-aligned arrays, because the pairing helper
            // works by index into the surface list.
            for (int index = 0; index < surfaceNumb; ++index)
            {
                IwSurface surface = surfaces[index];
                var outPointNormals = surfaceNormalsMap[surface];
                var planePoint = outPointNormals[0];
                var planeNormal = outPointNormals[1];
                normalPoints1.Add(planePoint);
                normalPoints2.Add(planeNormal);
            }

            for (int index = 0; index < surfaceNumb; ++index)
            {
                int index2, index3;
                var Found2Idx2 = IwPlacementUpdater.FindSuitableAndPerpendicularPointIndicesWithMaxDist(
                    index, normalPoints1,
                    normalPoints2, out index2, out index3);
                if (Found2Idx2)
                {
                  
                    IwSurface surf = surfaces[index];
                    Tuple<IwSurface, IwSurface> oldTuple = null;
                    // Each side is added only if a plane was found there and the pair is not
                    // already stored in either order.
                    if (index2 != 99999999)
                    {
                        IwSurface movedSurface = surfaces[index2];
                        var found = IwPlacementUpdater.IsInSurfaceTuples(surf, movedSurface, 
                            outClosestSurfaces, out oldTuple);
                        if (!found)
                        {
                            outClosestSurfaces.Add(new Tuple<IwSurface, IwSurface>(surf, movedSurface));
                        }
                    }
                    if (index3 != 99999999)
                    {
                        IwSurface movedSurface = surfaces[index3];
                        var found = IwPlacementUpdater.IsInSurfaceTuples(surf, movedSurface, 
                            outClosestSurfaces, out oldTuple);
                        if (!found)
                        {
                            outClosestSurfaces.Add(new Tuple<IwSurface, IwSurface>(surf, movedSurface));
                        }
                    }
                }
            }
            return IwStatus.Success;
        }

        /// <summary>
        /// True when the point lies on either plane of the pair or between them. Example: planes
        /// z=0 and z=2. A point at z=1 has vectors (0,0,-1) and (0,0,1) to its projections, so the
        /// dot product is negative and the test passes. A point at z=3 has both vectors pointing
        /// down and fails.
        /// </summary>
        private static bool IsExtDistanceBetweenVectorWithTuple(IwVector3d vector, 
            Tuple<IwSurface, IwSurface> current, 
            Dictionary<IwSurface, IwTArray<IwVector3d>> surfaceNormalsMap)
        {
            var testPass = false;
            IwSurface firstPlane = current.Item1;
            var firstPlanePoint = surfaceNormalsMap[firstPlane][0];
            var firstPlaneNormal = surfaceNormalsMap[firstPlane][1];
            IwVector3d outVector;
            IwVector3d outVector2;

            IwGeometryUtilities.PointProjectToPlane(vector, firstPlanePoint, firstPlaneNormal, out outVector);
            IwSurface secondPlane = current.Item2;
            var secondPlanePoint = surfaceNormalsMap[secondPlane][0];
            var secondPlaneNormal = surfaceNormalsMap[secondPlane][1];

            IwGeometryUtilities.PointProjectToPlane(vector, secondPlanePoint, secondPlaneNormal, out outVector2);
            IwVector3d toFirstPlane = outVector - vector;
            IwVector3d toSecondPlane = outVector2 - vector;
            if (toFirstPlane.Length() <= 1e-12 || toSecondPlane.Length() <= 1e-12 || 
                toFirstPlane.Dot(toSecondPlane) < 0)
            {
                testPass = true;
            }
            
            return testPass;
        }

        /// <summary>
        /// Collects, in the order of TwoClosestSurfs, every plane pair that brackets Point. The
        /// output array is cleared first.
        /// </summary>
        private static void Move2SurfacesAttachedVertices(IwVector3d Point,
            IwTArray<Tuple<IwSurface, IwSurface>> TwoClosestSurfs,
            Dictionary<IwSurface, IwTArray<IwVector3d>> surfaceNormalsMap,
            IwTArray<Tuple<IwSurface, IwSurface>> Two_Surface_2Moved)
        {
            Two_Surface_2Moved.ReSet();
            var surfaceCount = TwoClosestSurfs.Size;
            for (int index = 0; index < surfaceCount; ++index)
            {
                var intSurfaceTuple = TwoClosestSurfs[index];

                if (IwPlacementUpdater.IsExtDistanceBetweenVectorWithTuple(
                    Point, intSurfaceTuple, surfaceNormalsMap))
                {
                    Two_Surface_2Moved.Add(intSurfaceTuple);
                }
            }
            
        }

        /// <summary>
        /// Returns the index of the first group with the same number of elements as findTuple and
        /// the same elements in any order. index is 99999999 when no group matches.
        /// </summary>
        private static bool AreAllTuplesIdentical<T0>(IwTArray<T0> findTuple, IwTArray<IwTArray<T0>> curClosestSurfaceTuples, out int index)
        {
            var findFound = false;
            index = 99999999;
            var curTupelNumb = curClosestSurfaceTuples.Size;
            IwTArray<T0> outComonElements = new IwTArray<T0>();
            for(int j=0; j< curTupelNumb; ++j)
            {
                IwTArray<T0> curTuple = curClosestSurfaceTuples[j];
                if(findTuple.Size == curTuple.Size)
                {
                    findTuple.FindCommonElements(curTuple, outComonElements);
                    if (outComonElements.Size == findTuple.Size)
                    {
                        index = j;
                        findFound = true;
                        break;
                    }
                }
            }

            return findFound;
        }

        
        /// <summary>
        /// Groups vertices by the exact set of plane pairs that bracket them. Two_Surface_2TarVerts
        /// and Planes2_Surface_2MovedArray stay index-aligned, with vertex groups in one and pair
        /// sets in the other.
        /// </summary>
        private static void ClassifySurfaceSets(
            IwTArray<IwPolyVertex> vertices, 
            IwTArray<Tuple<IwSurface, IwSurface>> Planes2_Surface_2Moved,
            Dictionary<IwSurface, IwTArray<IwVector3d>> surfaceNormalsMap,
            IwTArray<IwTArray<IwPolyVertex>> Two_Surface_2TarVerts,
            IwTArray<IwTArray<Tuple<IwSurface, IwSurface>>> Planes2_Surface_2MovedArray)
        {
            Two_Surface_2TarVerts.ReSet();
            Planes2_Surface_2MovedArray.ReSet();

            var vertCount = vertices.Size;
            // One buffer is reused for every vertex; Move2SurfacesAttachedVertices clears it on
            // each call.
            IwTArray<Tuple<IwSurface, IwSurface>> surf2_Sufaces_2MovedArray = new IwTArray<Tuple<IwSurface, IwSurface>>();
            for (int index = 0; index < vertCount; ++index)
            {
                IwPolyVertex vert = vertices[index];
                
                IwPlacementUpdater.Move2SurfacesAttachedVertices(vert.Point, Planes2_Surface_2Moved,
                    surfaceNormalsMap, surf2_Sufaces_2MovedArray);
                
                // A vertex that no pair brackets is left out of every group here.
                if (surf2_Sufaces_2MovedArray.Size != 0)
                {
                    int surfIndex;
                    var identicalArrayTuples = IwPlacementUpdater.AreAllTuplesIdentical(
                        surf2_Sufaces_2MovedArray, Planes2_Surface_2MovedArray, 
                        out surfIndex);
                    if(identicalArrayTuples)
                    {
                        // Same pair set as an existing group, so the vertex joins that group at
                        // the matching index.
                        Two_Surface_2TarVerts[surfIndex].Add(vert);
                    }
                    else
                    {
                        IwTArray<Tuple<IwSurface, IwSurface>> appendedArray = new IwTArray<Tuple<IwSurface, IwSurface>>();
                        // A copy is stored because the buffer is overwritten for the next vertex.
                        var appedSuccess = appendedArray.Append(surf2_Sufaces_2MovedArray);
                        Planes2_Surface_2MovedArray.Add(appendedArray);
                        IwTArray<IwPolyVertex> outVertices = new IwTArray<IwPolyVertex>();
                        outVertices.Add(vert);
                        Two_Surface_2TarVerts.Add(outVertices);
                    }
                }

            }

        }

        /// <summary>
        /// Returns the nearest plane by plane-to-point distance among planes that are in the
        /// normals map, are not in surfacesUsed, and have a normal perpendicular to every vector in
        /// skipPerpVectors. outSurface is null when no plane qualifies.
        /// </summary>
        private static void FindClostestSurfacesEx(IwVector3d startPoints,
            IwTArray<IwSurface> surfaces,
            Dictionary<IwSurface, IwTArray<IwVector3d>> surfaceNormalsMap,
            HashSet<IwSurface> surfacesUsed,
            out IwSurface outSurface,
            IwTArray<IwVector3d> skipPerpVectors = null)
        {
            outSurface = null;
            var surfaceCount = surfaces.Size;
            var minDistance = 1.7976931348623158e+307;
            for (int i = 0; i < surfaceCount; ++i)
            {
                IwSurface surface = surfaces[i];
                if (!surfacesUsed.Contains(surface))
                {
                    if (surfaceNormalsMap.ContainsKey(surface))
                    {
                        var outPointNormals = surfaceNormalsMap[surface];
                        var outPointA = outPointNormals[0];
                        var normalPoint = outPointNormals[1];
                        if (skipPerpVectors != null)
                        {
                            var skipedOrNot = true;
                            var perpSize = skipPerpVectors.Size;
                            for (int j = 0; j < perpSize; ++j)
                            {
                                var curTmpVec = skipPerpVectors[j];
                                // A normal with a non-zero dot product (beyond 1e-12) with any
                                // skip vector excludes the plane.
                                if (System.Math.Abs(normalPoint.Dot(curTmpVec)) > 1e-12)
                                {
                                    skipedOrNot = false;
                                    break;
                                }
                            }
                            if (!skipedOrNot)
                                continue;
                        }
                        var padDist = IwGeometryUtilities.PlanePointDistance(outPointA, normalPoint, startPoints);
                        if (padDist < minDistance)
                        {
                            minDistance = padDist;
                            outSurface = surface;
                        }
                    }
                }
            }
        }

        // Returns true if there are at least two plane tuples and the normals of their first planes
        // are perpendicular to each other.
        // Args:
        //      planeTuples
        //      SurfPointNormals - Dictionary<IwSurface, IwTArray<IwVector3d> (point and normal in the array)>
        public static bool IsPlaneTuplesPerpendicular(IwTArray<Tuple<IwSurface, IwSurface>> planeTuples,
            Dictionary<IwSurface, IwTArray<IwVector3d>> SurfPointNormals)
        {
            // Fewer than two tuples return false. Otherwise every pair of tuples is checked using
            // the normal of each tuple's first plane, with a tolerance of 1e-12 on the dot
            // product.
            var tuplesSize = planeTuples.Size;
            if(tuplesSize <= 1)
            {
                return false;
            }

            for(int planeTupleIdx = 0; planeTupleIdx < tuplesSize-1; ++planeTupleIdx)
            {
                var srf1 = planeTuples[planeTupleIdx].Item1;
                var normal1 = SurfPointNormals[srf1][1];

                for (int j = planeTupleIdx + 1; j < tuplesSize; ++j)
                {
                    var srf2 = planeTuples[j].Item1;
                    var normal2 = SurfPointNormals[srf2][1];
                    if (System.Math.Abs(normal1.Dot(normal2)) > 1e-12)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Greedily picks up to pairCnt nearest planes for the point, each perpendicular to the
        /// skip vectors and to the planes already picked. The shared set and vector list are put
        /// back as they were before returning.
        /// </summary>
        private static void findClostestSurfaceEx_RecursionStep(IwVector3d startPoints,
            IwTArray<IwSurface> surfaces,
            Dictionary<IwSurface, IwTArray<IwVector3d>> surfaceNormalsMap,
            HashSet<IwSurface> surfacesUsed,
            IwTArray<IwVector3d> skipPerpVectors,
            int pairCnt,
            IwTArray<IwSurface> outSurfaces)
        {
            // With pairCnt 0, outSurfaces is returned as it was, not cleared.
            if(pairCnt == 0)
            {
                return;
            }
            outSurfaces.ReSet();

            for (int i = 0; i < pairCnt; ++i)
            {
                IwSurface outSurface;
                FindClostestSurfacesEx(startPoints, surfaces, surfaceNormalsMap, surfacesUsed,
                    out outSurface, skipPerpVectors);
                // The search stops early when no further plane qualifies, so fewer than pairCnt
                // planes may be returned.
                if (outSurface == null)
                    break;

                var currentUse = surfacesUsed.Add(outSurface);
                var diffNormal = surfaceNormalsMap[outSurface][1];
                // Adding the picked plane's normal forces the next pick to be perpendicular to it
                // as well.
                skipPerpVectors.Add(diffNormal);
                outSurfaces.Add(outSurface);
            }
            // Restore state, remove all extra normals and used surfaces
            if(outSurfaces.Size > 0)
            {
                // Removes exactly what this call added. Picked planes were never in surfacesUsed
                // beforehand, so the caller's state is the same for the next vertex.
                int size = outSurfaces.Size;
                for (int i = 0; i < size; ++i)
                {
                    skipPerpVectors.RemoveLast();
                    var found = surfacesUsed.Remove(outSurfaces[i]);
                }
            }
        }

        // For each vertex, find the closest planes perpendicular to the plane tuples, so that three directions are
        // constrained, and group the vertices by the planes found.
        private static bool FindClosestSurfacesForVertex(
            IwTArray<IwPolyVertex> vertices,
            IwTArray<Tuple<IwSurface, IwSurface>> planeTuples,
            IwTArray<IwSurface> surfaces,
            Dictionary<IwSurface, IwTArray<IwVector3d>> surfaceNormalsMap,
            IwTArray<IwTArray<IwSurface>> closestSurfaceTuples,
            IwTArray<IwTArray<IwPolyVertex>> closestSurfaceVertices)
        {
            // Completes each vertex's constraint to three directions. The planes of the given
            // pairs count as used, and 3 minus the number of pairs further perpendicular planes
            // are picked. Vertices are then grouped by the set of planes picked.
            int tupleCount = 0;
            IwTArray<IwVector3d> skipIfPerpendicularVectors = new IwTArray<IwVector3d>();
            HashSet<IwSurface> surfacesUsed = new HashSet<IwSurface>();
            if (planeTuples != null)
            {
                tupleCount = planeTuples.Size;
                // Three or more pairs already constrain three directions, so false is returned and
                // the output groups are left untouched.
                if (tupleCount >= 3)
                {
                    return false;
                }

                // The groups from a previous call are disposed and cleared. This only happens when
                // planeTuples is not null.
                for (int i = 0; i < closestSurfaceTuples.Size; ++i)
                {
                    closestSurfaceTuples[i].Dispose();
                }
                for (int i = 0; i < closestSurfaceVertices.Size; ++i)
                {
                    closestSurfaceVertices[i].Dispose();
                }
                closestSurfaceTuples.ReSet();
                closestSurfaceVertices.ReSet();

                // Both planes of each pair are marked used. Only the first plane's normal is added
                // as a skip vector, because the second plane of a pair is parallel to it.
                for (int i = 0; i < tupleCount; ++i)
                {
                    var surf1 = planeTuples[i].Item1;
                    var surf2 = planeTuples[i].Item2;
                    if (!surfacesUsed.Contains(surf1))
                    {
                        var added = surfacesUsed.Add(surf1);
                    }
                    if (!surfacesUsed.Contains(surf2))
                    {
                        var added = surfacesUsed.Add(surf2);
                    }
                    skipIfPerpendicularVectors.Add(surfaceNormalsMap[surf1][1]);
                }
            }

            // Example: one pair of planes at z=0 and z=2 leaves two directions. Each vertex then
            // gets its nearest plane perpendicular to z, and the nearest plane perpendicular to
            // both z and that first plane.
            int surfacesToFind = 3 - tupleCount;
            IwTArray<IwSurface> closestSurfaces = new IwTArray<IwSurface>();
            int vertexCount = vertices.Size;
            for (int i = 0; i < vertexCount; ++i)
            {
                IwPolyVertex vert = vertices[i];
                IwPlacementUpdater.findClostestSurfaceEx_RecursionStep(vert.Point, surfaces, surfaceNormalsMap,
                    surfacesUsed, skipIfPerpendicularVectors, surfacesToFind, closestSurfaces);
                // A vertex with no qualifying plane ends the search with false. Groups built for
                // earlier vertices remain in the outputs.
                if (closestSurfaces.Size == 0)
                {
                    return false;
                }

                int tupleIndex;
                // Vertices whose picked planes are the same set, in any order, share one group.
                if (IwPlacementUpdater.AreAllTuplesIdentical(closestSurfaces, closestSurfaceTuples, out tupleIndex))
                {
                    closestSurfaceVertices[tupleIndex].Add(vert);
                }
                else
                {
                    IwTArray<IwSurface> surfaceTuple = new IwTArray<IwSurface>();
                    IwTArray<IwPolyVertex> tupleVertices = new IwTArray<IwPolyVertex>();
                    var appedSuccess = surfaceTuple.Append(closestSurfaces);
                    tupleVertices.Add(vert);
                    closestSurfaceTuples.Add(surfaceTuple);
                    closestSurfaceVertices.Add(tupleVertices);
                }
            }

            return true;
        }

        /// <summary>
        /// Assigns one plane updater to every vertex in the group. It reuses an existing updater
        /// whose face IDs match, ignoring pair counts, or constructs a new one.
        /// </summary>
        private static void SetUpPlacementUpdaters(
            IwTArray<IwPolyVertex> vertices, 
            IwTArray<int> lFaces,
            IwTArray<int> alwaysTwoArray,
            IwBrep brep, 
            IwTArray<IwPlacementUpdater> existUpdaters,
            Dictionary<IwPolyVertex, IwPlacementUpdater> vertexUpdaterMap)
        {
            var sameUpdater = FindUpdaterWithNoneMatchSurfaces(existUpdaters,
                MultiSurfacesConstraintType.ParallelPlanesConstraint, lFaces);
            if (sameUpdater == null)
            {
                // A new updater is not added to existUpdaters, so it is shared only within this
                // group.
                sameUpdater = new IwPlacementUpdater(lFaces, alwaysTwoArray, brep);
            }

            var vertexSize = vertices.Size;
            for (int i = 0; i < vertexSize; ++i)
            {
                IwPolyVertex vert = vertices[i];
                if (vertexUpdaterMap.ContainsKey(vert))
                {
                    vertexUpdaterMap[vert] = sameUpdater;
                }
                else
                {
                    vertexUpdaterMap.Add(vert, sameUpdater);
                }
            }
        }

        /// <summary>
        /// Builds plane updaters. It keeps the planar B-spline faces, pairs parallel planes, groups
        /// vertices by the pairs that bracket them, puts unbracketed vertices in a group of their
        /// own, and adds perpendicular single planes until three directions are constrained.
        /// </summary>
        public static void CreateParallelPlanesUpdatersForVertices(
            IwTArray<IwPolyVertex> vertices,
            IwTArray<IwSurface> surfaces,
            IwTArray<IwPlacementUpdater> existUpdaters,
            IwBrep nurbBrep,
            Dictionary<IwPolyVertex, IwPlacementUpdater> vertexUpdaterMap)
        {
            if (vertices.Size == 0)
            {
                return;
            }
            // The new dictionary is assigned only to the parameter, so a caller that passed null
            // does not see the entries written below.
            if (vertexUpdaterMap == null)
            {
                vertexUpdaterMap = new Dictionary<IwPolyVertex, IwPlacementUpdater>();
            }
            int surfCount = surfaces.Size;
            IwTArray<IwSurface> allPlaneSurfaces = new IwTArray<IwSurface>();
            for (int i=0;i< surfCount; ++i)
            {
                IwSurface surface = surfaces[i];
                IwBSplineSurface nurbsSurface = surface as IwBSplineSurface;
                if (nurbsSurface != null)
                {
                    IwBSPlane plane;
                    // Only IwBSplineSurface faces that IsNurbSurfacePlane accepts with a tolerance
                    // argument of 1.0 take part. Other surfaces are ignored.
                    var isNurPlane = IwBSPlane.IsNurbSurfacePlane(nurbsSurface, out plane, 1.0);
                    if(isNurPlane)
                    {
                        allPlaneSurfaces.Add(surface);
                    }
                }
            }

            var surfaceNormalsMap =  new Dictionary<IwSurface, IwTArray<IwVector3d>>();
            IwPlacementUpdater.FillOutSurfaceNormalsDictionary(allPlaneSurfaces, surfaceNormalsMap);
            IwTArray<Tuple<IwSurface, IwSurface>> outClosestSurfaces = new IwTArray<Tuple<IwSurface, IwSurface>>();

            var success = FindSurfacePairsToConstrain(allPlaneSurfaces, surfaceNormalsMap, 
                outClosestSurfaces);

            IwTArray<IwTArray<IwPolyVertex>> Two_Surface_2TarVerts = new IwTArray<IwTArray<IwPolyVertex>>();
            IwTArray<IwTArray<Tuple<IwSurface, IwSurface>>> Planes2_Surface_2MovedArray =
                new IwTArray<IwTArray<Tuple<IwSurface, IwSurface>>>();

            IwPlacementUpdater.ClassifySurfaceSets(vertices, outClosestSurfaces, surfaceNormalsMap,
                Two_Surface_2TarVerts, Planes2_Surface_2MovedArray);

            // vertices that are not between any plane pair are collected in a separate group
            var composeTwoPairsCount = Two_Surface_2TarVerts.Size;
            // An empty pair list that serves as the pair set for the group of vertices no pair
            // brackets.
            IwTArray<Tuple<IwSurface, IwSurface>> attachedVertexPlanes = new IwTArray<Tuple<IwSurface, IwSurface>>();
            int vertexNum = vertices.Size;
            // Collects every vertex that was placed in a bracketed group, so the vertices left
            // over can be found.
            HashSet<IwPolyVertex> remainVertices = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyVertex> sideVertices = new IwTArray<IwPolyVertex>();
            for (int index = 0; index < composeTwoPairsCount; index++)
            {
                IwTArray<IwPolyVertex> targetVertices = Two_Surface_2TarVerts[index];
                var tarPairCnt = targetVertices.Size;
                for (int i = 0; i < tarPairCnt; ++i)
                {
                    var addSuccess = remainVertices.Add(targetVertices[i]);
                }
            }
            // Vertices not bracketed by any pair, in input order.
            for (int i = 0; i < vertexNum; i++)
            {
                var inVertex = vertices[i];
                if (remainVertices.Contains(inVertex) == false)
                    sideVertices.Add(inVertex);
            }

            // The unbracketed vertices become one more group with no pairs.
            // FindClosestSurfacesForVertex then looks for three perpendicular planes for them.
            if (sideVertices.Size > 0)
            {
                Two_Surface_2TarVerts.Add(sideVertices);
                Planes2_Surface_2MovedArray.Add(attachedVertexPlanes);
                composeTwoPairsCount += 1;
            }

            IwTArray<IwTArray<IwSurface>> multiPerpendicularPlaneTuples =
                new IwTArray<IwTArray<IwSurface>>();
            IwTArray<IwTArray<IwPolyVertex>> multiPerpendicularPlaneVertices =
                new IwTArray<IwTArray<IwPolyVertex>>();

            // Each group is handled with its own pair set at the same index.
            for (int index = 0; index < composeTwoPairsCount; ++index)
            {
                IwTArray<IwPolyVertex> tarVertices = Two_Surface_2TarVerts[index];
                IwTArray<Tuple<IwSurface, IwSurface>> planeTuples = Planes2_Surface_2MovedArray[index];
                IwTArray<int> plFaceArray = new IwTArray<int>();
                IwTArray<int> plPairCnt = new IwTArray<int>();
                var isPerpendicularTuple = IwPlacementUpdater.IsPlaneTuplesPerpendicular(planeTuples,
                    surfaceNormalsMap);
                // A group with two or more pairs whose first-plane normals are not perpendicular
                // gets no updater.
                if(planeTuples.Size <= 1 || isPerpendicularTuple)
                {
                    // Every pair contributes its two face IDs with a group size of 2.
                    IwPlacementUpdater.FillOutIDsFromSurfaces(planeTuples, plFaceArray);
                    var tupleNum = planeTuples.Size;
                    for (int i = 0; i < tupleNum; i++)
                    {
                        plPairCnt.Add(2);
                    }

                    // If the perpendicular-plane search fails, the group's vertices get an updater
                    // built from the pairs alone, which is empty for the unbracketed group.
                    if (!IwPlacementUpdater.FindClosestSurfacesForVertex(tarVertices, planeTuples, allPlaneSurfaces,
                        surfaceNormalsMap, multiPerpendicularPlaneTuples, multiPerpendicularPlaneVertices))
                    {
                        IwPlacementUpdater.SetUpPlacementUpdaters(tarVertices, plFaceArray, plPairCnt, nurbBrep,
                            existUpdaters, vertexUpdaterMap);
                    }
                    else
                    {
                        // Each subgroup of vertices that share the same extra planes gets its own
                        // updater.
                        var closestTupleCount = multiPerpendicularPlaneTuples.Size;
                        for (int i = 0; i < closestTupleCount; ++i)
                        {
                            IwTArray<IwSurface> closestSurfaces = multiPerpendicularPlaneTuples[i];
                            IwTArray<IwPolyVertex> closestVertices = multiPerpendicularPlaneVertices[i];
                            IwTArray<int> faceIds = new IwTArray<int>();
                            IwTArray<int> pairCounts = new IwTArray<int>();
                            // The pair IDs come first and the single planes follow with size 1.
                            // The plane computation walks the IDs in this order using the pair
                            // counts.
                            var appedSuccess = faceIds.Append(plFaceArray);
                            appedSuccess = pairCounts.Append(plPairCnt);
                            for (int j = 0; j < closestSurfaces.Size; ++j)
                            {
                                var face = closestSurfaces[j].SurfaceOwner as IwFace;
                                // A plane whose owner is not an IwFace is left out of the updater.
                                if (face != null)
                                {
                                    faceIds.Add(face.UniqueId);
                                    pairCounts.Add(1);
                                }
                            }
                            IwPlacementUpdater.SetUpPlacementUpdaters(closestVertices, faceIds, pairCounts, nurbBrep,
                                existUpdaters, vertexUpdaterMap);
                        }
                    }
                }
            }
        }
    }
}
