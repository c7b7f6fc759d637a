/*
 * Splits a single-loop polygon face into triangles by repeatedly clipping one ear, and reports the
 * face's lifecycle events to its owning poly brep. TriangulateSimple re-reads the working face's
 * edges on each pass and scores each candidate vertex by an angle between two in-plane directions.
 * It cuts the best-scoring vertex off with MakeManifoldEdge and continues on whichever resulting
 * face is not yet a triangle. Notify passes construction, destruction and other events to the
 * brep's new-face log, face id mapper and change logger, each only when present.
 */
using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    public partial class IwPolyFace : IwListOwner, ITreeObject, IDisposable, IIdentifiable
    {
        /// <summary>
        ///  Triangulates a polyface by progressively earclipping. This is a brute-force,
        ///  not very efficient algorithm meant to be used for recognition of trivial cases
        ///  in brep-to-polyhedron conversion.
        /// </summary>
        public IwStatus TriangulateSimple(IwTArray<IwPolyFace> rNewTriangleFaces)
        {
            // Cleared before the checks, so an early error returns an empty list, while later
            // errors leave the faces already clipped in it.
            rNewTriangleFaces.ReSet();
            // Only a face with exactly one boundary loop is accepted; a face with holes or with no
            // loop fails.
            if (ListCount != 1)
            {
                IwAssert.Fails(); // should not be here if the face has holes
                return IwStatus.Error;
            }

            IwTArray<IwPolyEdge> aPolyEdges = new IwTArray<IwPolyEdge>();
            IwVector3d newTriangleNormal = new IwVector3d();

            IwPolyFace pCurrentTriangulationFace = this;
            while (true)
            {
                // Re-read on every pass because the previous clip changed this face's boundary.
                pCurrentTriangulationFace.GetPolyEdges(aPolyEdges);
                int iEdgeCount = aPolyEdges.Size;
                if (iEdgeCount == 3)
                {
                    pCurrentTriangulationFace.GetNormal(true, true, out newTriangleNormal);
                    break;
                }
                double fBestAngle = 0.0;
                // Sentinel larger than any edge count. It survives if every vertex was skipped or
                // scored an angle of exactly 0, and the check after the search turns that into an
                // error.
                int iBestEar = 999999;

                // searching for an ear to clip
                for (int iEdgeIndex = 0; iEdgeIndex < iEdgeCount; iEdgeIndex++)
                {
                    IwPolyEdge pBasePolyEdge = aPolyEdges[iEdgeIndex];
                    // examining the other two points of the ear clip:
                    IwPolyEdge pNextPolyEdge = pBasePolyEdge.CCWPolyEdge;
                    // since the loop is CCW, the next poly edge is opposed to the base one
                    IwVector3d aPoint1 = pBasePolyEdge.StartPoint;

                    IwVector3d aPoint2 = pBasePolyEdge.EndPoint;
                    // The candidate ear tip is aPoint2, and the diagonal that would cut it off
                    // runs from aPoint1 to aPoint3.
                    IwVector3d aPoint3 = pNextPolyEdge.EndPoint;
                    IwVector3d vBaseVector = aPoint2 - aPoint1;
                    IwVector3d vNextVector = aPoint3 - aPoint2;
                    IwVector3d vNormal = vBaseVector * vNextVector; // the cross product

                    // A squared length below 1e-24 means the cross product is shorter than 1e-12,
                    // so the two edges are treated as collinear and the vertex is skipped.
                    if (vNormal.LengthSquared() < 1.0e-24)
                    {
                        continue;
                    }
                    vNormal.Unitize();
                    // computing effective height of triangle formed by
                    // the two points and the sum of the two vectors:
                    IwVector3d vVector3 = aPoint3 - aPoint1; // sum
                    // Crossing the diagonal with the local normal gives an in-plane direction
                    // perpendicular to the diagonal. Which side it points to follows the turn
                    // direction at aPoint2.
                    IwVector3d vEffectiveHeight = vVector3 * vNormal;
                    vEffectiveHeight.Unitize();

                    // seeing if the inner, diagonal, edge is inside the face:
                    var pPriorPolyEdge = pBasePolyEdge.CWPolyEdge;
                    var aPoint0 = pPriorPolyEdge.StartPoint;
                    var vPriorVector = aPoint1 - aPoint0;
                    // The normal of the plane through the incoming prior edge and the diagonal; it
                    // is near zero when that edge lies along the diagonal.
                    var vPerpendicularPlane = vPriorVector * vVector3;
                    if (vPerpendicularPlane.LengthSquared() < 1.0e-24)
                    {
                        continue;
                    }
                    vPerpendicularPlane.Unitize();
                    // Crossing back with the diagonal gives a second direction perpendicular to
                    // the diagonal, this one set by the prior edge.
                    var vPointingVect = vPerpendicularPlane * vVector3;
                    
                    vPointingVect.Unitize();
                    var dAngle = vEffectiveHeight.AngleBetweenInRadians(vPointingVect);
                    // The comparison is strictly greater, so on equal angles the lowest edge index
                    // is kept.
                    if (fBestAngle < dAngle)
                    {
                        fBestAngle = dAngle;
                        iBestEar = iEdgeIndex;
                    }
                }
                if (iBestEar > iEdgeCount)
                {
                    IwAssert.Fails(); // should not be here - haven't found an ear
                    return IwStatus.Error;
                }

                // now that there's an ear found, clipping it
                IwPolyEdge pManifoldNewEdge1_0 = null;
                IwPolyLoop pNewInnerLoop = null;
                IwPolyFace pNewEarFace = null;

                IwPolyEdge pEar_p1 = aPolyEdges[iBestEar];
                // The edge two steps CCW from the base starts at aPoint3, so the new manifold edge
                // joins aPoint1 to aPoint3.
                IwPolyEdge pEar_p3 = pEar_p1.CCWPolyEdge.CCWPolyEdge;
                pCurrentTriangulationFace.MakeManifoldEdge(
                    pEar_p1, pEar_p3,
                    false,
                    out pManifoldNewEdge1_0,
                    out pNewInnerLoop,
                    out pNewEarFace,
                    false);
                if (pNewEarFace == null)
                {
                    return IwStatus.Error;
                }

                // Added before the role swap below, so the entry is always the face returned by
                // MakeManifoldEdge.
                rNewTriangleFaces.Add(pNewEarFace);
                var pWorkingFace = pCurrentTriangulationFace;
                var pEarFace = pNewEarFace;

                // After the cut, either side may be the triangle. If the original face became the
                // triangle, the new face continues as the working polygon.
                if (pCurrentTriangulationFace.IsTriangle())
                {
                    pEarFace = pCurrentTriangulationFace;
                    pWorkingFace = pNewEarFace;
                    pCurrentTriangulationFace = pNewEarFace;
                }
                if (pEarFace.IsDegenerate(true))
                {
                    PolyBrep.DeletePolyFace(pEarFace, false, true, true);
                }

                // A non-degenerate working triangle ends the loop on the next pass through the
                // three-edge check. A degenerate one is deleted here and ends the loop at once.
                if (pWorkingFace.IsTriangle())
                {
                    if (pWorkingFace.IsDegenerate(true))
                    {
                        PolyBrep.DeletePolyFace(pWorkingFace, false, true, true);
                        break;
                    }
                }
            }
            return IwStatus.Success;
        }

        public override void Notify(IwNotifyOperation eNotifyOperation, IwAObject pData1 = null, IwAObject pData2 = null)
        {
            // The base handling runs first, before any brep bookkeeping.
            base.Notify(eNotifyOperation, pData1, pData2);

            IwPolyBrep parent = PolyBrep;
            if (parent == null)
            {
                return;
            }

            // Filled before the id mapper check, so new faces are logged even when the brep has no
            // mapper.
            if (parent.newFacesLog != null && eNotifyOperation == IwNotifyOperation.ConstructionNotification)
            {
                parent.newFacesLog.Add(this);
            }

            IwUniqueIdMapper<IwPolyFace> idMapper = parent.FaceIdMapper;
            // Without a mapper, no ids are assigned or released and the change logger is not
            // called.
            if (idMapper == null)
            {
                return;
            }

            switch (eNotifyOperation)
            {
                case IwNotifyOperation.ConstructionNotification:
                    // The returned id is not used further here.
                    int id = idMapper.AssignID(this);
                    if (parent.ChangeLogger != null)
                    {
                        parent.ChangeLogger.LogAddedFace(this);
                    }
                    break;

                // Logged before ReleaseId, so the face still carries its UniqueId while the
                // deletion is recorded.
                case IwNotifyOperation.DestructionNotification:
                    if (parent.ChangeLogger != null)
                    {
                        parent.ChangeLogger.LogDeletedFace(this);
                    }
                    idMapper.ReleaseId(UniqueId);
                    break;

                // Copy and split events only check the type of their payload and are not logged as
                // modifications.
                case IwNotifyOperation.CopyNotification:
                    var copy = pData1 as IwPolyFace;
                    if (copy == null)
                    {
                        throw new ArgumentException("Inconsistent notification.");
                    }
                    break;

                case IwNotifyOperation.SplitNotification:
                    var splitFace = pData2 as IwPolyFace;
                    if (splitFace == null)
                    {
                        throw new ArgumentException("Inconsistent notification.");
                    }
                    break;

                // Any other operation is recorded as a modification of this face.
                default:
                    if (parent.ChangeLogger != null)
                    {
                        parent.ChangeLogger.LogModifiedFace(this);
                    }
                    break;
            }
        }
    }
}
