/*
 * Holds one shell of a boundary representation: a topology node whose child list contains
 * vertexuses, edgeuses or faceuses, as recorded in m_tShellType, and whose list owner is its
 * region. The brep is reached only through that region, and wire edges are found by scanning the
 * brep's edges for those whose primary edgeuse points back to this shell. Face queries dedupe
 * faceuses into unique faces. TransferChildrenTo moves wire-edge ownership and faceuses into
 * another shell and changes the recipient's type to match. RayFire classifies a point by firing a
 * ray at this shell's boundary faces, and Draw and ToString produce debug output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.Serialization;

using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;


namespace Teltazo.SolidsSharp.Brep
{
    public class IwShell : IwTopology
    {
        /// <summary>
        /// Decides how ListHead is read: IwVertexuse marks a vertex shell, IwEdgeuse a wire shell
        /// and IwFaceuse a shell whose list holds faceuses; GetVertex, GetWireEdge, GetFirstFaceuse
        /// and the Is*Shell tests all branch on it.
        /// </summary>
        internal IwTopologyType m_tShellType;
        //
        //! Constructs a shell.
        //
        public IwShell()
        {
        }
        /// <summary>
        /// Fires at any Serializing event on the class or the object that uses the class.
        /// </summary>
        /// <param name="sc"></param>
        [OnSerializing]
        public void OnSerializing(StreamingContext sc)
        {
        }
        /// <summary>
        /// Disposes an object of type IwShell.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Skips base.Dispose once the object is disposed, so a second Dispose call does not
            // run base cleanup again.
            if (IsDisposed == false)
            {
                base.Dispose(disposing);
            }
        }

        #region Region methods
        /// <summary>
        /// Gets the region that this shell belongs to. Null if none.
        /// </summary>
        public IwRegion Region
        {
            get
            {
                // Asserts that an owner exists; an owner that is not a region yields null from the
                // as cast rather than an exception.
                IwAssert.IsTrue(ListOwner != null);
                return ListOwner as IwRegion;
            }
        }
        /// <summary>
        /// Gets the Brep that owns this shell through the Region interface. Null if neither a region or Brep owns this shell.
        /// </summary>
        public override IwBrep Brep
        {
            get
            {
                // Returns null when there is no region, but Region's assert fires first when the
                // shell has no list owner at all.
                IwRegion pRegion = Region;
                if (pRegion == null) return null;
                return pRegion.Brep;
            }
        }
        #endregion
        #region Thread safe data
        public override void PreInsert(IwListNode pObjectToInsert)
        {
            // The same lock on this shell is taken in PostInsert and Remove, so these three list
            // edits on one shell run one at a time across threads.
            lock (this)
            {
                base.PreInsert(pObjectToInsert);
            }
        }
        public override void PostInsert(IwListNode pObjectToInsert)
        {
            lock (this)
            {
                base.PostInsert(pObjectToInsert);
            }
        }
        public override void Remove(IwListNode pObjectToRemove)
        {
            lock (this)
            {
                base.Remove(pObjectToRemove);
            }
        }
        #endregion
        /// <summary>
        /// Get all faceuses owned by this shell.
        /// </summary>
        /// <param name="rFaceuses"></param>
        public void GetFaceuses(IwTArray<IwFaceuse> rFaceuses)
        {
            GetListObjects<IwFaceuse>(rFaceuses);
        }
        /// <summary>
        /// Get all unique faces owned by this shell.
        /// </summary>
        /// <param name="rFaces"></param>
        public void GetFaces(IwTArray<IwFace> rFaces)
        {
            // The hash array wraps rFaces, so AddUnique appends only faces not yet present; a face
            // whose two faceuses both sit in this shell is listed once.
            rFaces.ReSet();
            IwHashArray<IwFace> faceSet = new IwHashArray<IwFace>(rFaces, 20);
            IwTArray<IwFaceuse> faceuses = new IwTArray<IwFaceuse>(256);

            this.GetFaceuses(faceuses);

            for (int i = 0; i < faceuses.Size; i++)
            {
                IwFace pFace = faceuses[i].Face;
                bool bCheck = faceSet.AddUnique(pFace);
            }
        }

        /// <summary>
        /// Returns all faces of this shell
        /// </summary>
        /// <returns></returns>
        public IwTArray<IwFace> GetFaces()
        {
            IwTArray<IwFace> rFaces = new IwTArray<IwFace>();
            GetFaces(rFaces);
            return rFaces;
        }
        /// <summary>
        /// Gets the unique wire edges that exist as children within this shell. If none, the returned array will be empty.
        /// </summary>
        /// <param name="rWireEdges"></param>
        public void GetWireEdges(IwTArray<IwEdge> rWireEdges)
        {
            rWireEdges.ReSet();

            // Scans every edge of the owning brep, not only this shell's children, so the cost
            // grows with the brep's edge count; a shell with no brep fails at the GetEdges call.
            IwBrep pBrep = Brep;
            IwTArray<IwEdge> edges = IwEdge.Bin.RecycleArray();

            try
            {
                pBrep.GetEdges(edges);

                for (int i = 0; i < edges.Size; i++)
                {
                    IwEdge pEdge = edges[i];

                    // A wire edge belongs to this shell when its primary edgeuse's m_pSorLU refers
                    // to it; non-wire edges are skipped even if they point here.
                    if (pEdge.IsWire() && pEdge.PrimaryEdgeuse.m_pSorLU == this)
                    {
                        rWireEdges.Add(pEdge);
                    }
                }
            }

            finally
            {
                // The recycled array goes back to the bin in finally, so an exception during the
                // scan does not leak it.
                IwEdge.Bin.RecycleArray(edges);
            }
        }
        /// <summary>
        /// Returns the vertex (a child) within this vertex shell.
        /// </summary>
        /// <returns></returns>
        public IwVertex GetVertex()
        {
            IwVertex pVertex = null;
            // Only a vertex shell is read; any other type returns null without an assert, and a
            // vertex shell whose head is not a vertexuse asserts and returns null.
            if (m_tShellType == IwTopologyType.IwVertexuse)
            {
                IwVertexuse pVertexuse = ListHead as IwVertexuse;
                if (pVertexuse != null)
                {
                    pVertex = pVertexuse.Vertex;
                }
                else
                {
                    IwAssert.Message("Incorrect shell type");
                }
            }
            return pVertex;
        }
        /// <summary>
        /// Get the wire edge in this wire shell.
        /// </summary>
        /// <returns></returns>
        public IwEdge GetWireEdge()
        {
            IwEdge pWireEdge = null;
            if (m_tShellType == IwTopologyType.IwEdgeuse)
            {
                IwEdgeuse pEdgeuse = ListHead as IwEdgeuse;
                if (pEdgeuse != null)
                {
                    pWireEdge = pEdgeuse.Edge;
                }
                else
                {
                    IwAssert.Message("Incorrect shell type");
                }
            }
            return pWireEdge;
        }
        /// <summary>
        /// Get the wire edges of this wireframe shell via traversal.
        /// </summary>
        /// <param name="wireEdges"></param>
        public void GetWireEdgesByTraversal(IwTArray<IwEdge> wireEdges)
        {
            // Returns an empty array for any shell that is not a wire shell, because GetWireEdge
            // then yields null.
            wireEdges.ReSet();

            IwEdge pWireEdge = GetWireEdge();
            if (pWireEdge == null) return;

            IwTArray<IwVertexuse> vertexuses = new IwTArray<IwVertexuse>();
            // The table wraps wireEdges, so each edge added to the table is also the output.
            IwHashArray<IwEdge> edgeTable = new IwHashArray<IwEdge>(wireEdges, 20);
            IwTArray<IwVertex> vertices = new IwTArray<IwVertex>();
            vertices.Add(pWireEdge.Vertex);

            // Depth-first walk from the head edge's vertex. Trace for edges e1(A,B), e2(B,C) with
            // head e1 at A: pop A, add e1, push B; pop B, skip e1, add e2, push C; pop C, nothing
            // new; result [e1, e2]. A vertex on a loop may be pushed twice, but every push follows
            // a newly added edge, so the walk ends.
            while (vertices.Size > 0)
            {
                IwVertex pVertex = vertices.LastElement;
                vertices.RemoveLast();
                pVertex.GetVertexuses(vertexuses);

                foreach (IwVertexuse vertexuse in vertexuses)
                {
                    IwEdge pEdge = vertexuse.Edgeuse.Edge;
                    if (!edgeTable.Contains(pEdge))
                    {
                        bool bCheck = edgeTable.AddUnique(pEdge);
                        vertices.Add(pEdge.GetOtherVertex(pVertex));
                    }
                }
            }
        }

        /// <summary>
        /// Get the first faceuse of this shell
        /// </summary>
        /// <returns></returns>
        public IwFaceuse GetFirstFaceuse()
        {
            IwFaceuse pFaceuse = null;
            // Non-faceuse shells return null, because their ListHead is a vertexuse or edgeuse.
            if (m_tShellType != IwTopologyType.IwFaceuse)
            {
                return null;
            }
            pFaceuse = ListHead as IwFaceuse;
            return pFaceuse;
        }
        /// <summary>
        /// Checks whether this shell is a vertex shell.
        /// </summary>
        /// <returns></returns>
        public bool IsVertexShell()
        {
            bool bReturnValue = false;
            if (m_tShellType == IwTopologyType.IwVertexuse)
            {
                bReturnValue = true;
            }
            return bReturnValue;
        }
        /// <summary>
        /// Checks whether this shell is a wire shell.
        /// </summary>
        /// <returns></returns>
        public bool IsWireShell()
        {
            bool bReturnValue = false;
            if (m_tShellType == IwTopologyType.IwEdgeuse)
            {
                bReturnValue = true;
            }
            return bReturnValue;
        }
        /// <summary>
        /// Checks whether this shell is a faceuse shell.
        /// </summary>
        /// <returns></returns>
        public bool IsFaceuseShell()
        {
            bool bReturnValue = false;
            if (m_tShellType == IwTopologyType.IwFaceuse)
            {
                bReturnValue = true;
            }
            return bReturnValue;
        }
        /// <summary>
        /// Transfer all the children of this shell to the recipient.
        /// </summary>
        /// <param name="pRecipient"></param>
        /// <param name="pOptBrepWireEdges"></param>
        public void TransferChildrenTo(IwShell pRecipient, IwTArray<IwEdge> pOptBrepWireEdges = null)
        {
            if (IsVertexShell())
            {
                // No children to transfer in this case.
                return;
            }

            IwTArray<IwEdge> wireEdges = IwEdge.Bin.RecycleArray();
            IwTArray<IwEdgeuse> edgeuses = IwEdgeuse.Bin.RecycleArray();
            IwTArray<IwFaceuse> faceuses = IwFaceuse.Bin.RecycleArray();

            try
            {
                // Get all wire edges that exist as children of this shell.
                if (pOptBrepWireEdges != null)
                {
                    // With a caller-supplied list of the brep's wire edges, only that list is
                    // filtered, instead of GetWireEdges scanning every brep edge again.
                    for (int i = 0; i < pOptBrepWireEdges.Size; ++i)
                    {
                        IwEdge pEdge = pOptBrepWireEdges[i];
                        IwEdgeuse pEdgeuse = pEdge.PrimaryEdgeuse;

                        if (pEdgeuse != null && pEdgeuse.m_pSorLU == this) wireEdges.Add(pEdge);
                    }
                }

                else GetWireEdges(wireEdges);

                // Copy wire edges over to the recipient.
                if (wireEdges.Size > 0)
                {
                    // A recipient vertex shell becomes a wire shell headed by the first moved wire
                    // edge, and a source wire shell loses its head because its edges are leaving.
                    if (pRecipient.IsVertexShell())
                    {
                        pRecipient.ListHead = wireEdges[0];
                        pRecipient.m_tShellType = IwTopologyType.IwEdgeuse;
                    }

                    if (IsWireShell()) ListHead = null;
                }

                // Ownership of wire edges moves by repointing every edgeuse's m_pSorLU to the
                // recipient; GetWireEdges on the recipient then finds them.
                for (int i = 0; i < wireEdges.Size; ++i)
                {
                    wireEdges[i].GetEdgeuses(edgeuses);
                    for (int j = 0; j < edgeuses.Size; j++)
                    {
                        edgeuses[j].m_pSorLU = pRecipient;
                    }
                }

                // Copy faceuses over to recipient shell.
                GetFaceuses(faceuses);

                if (faceuses.Size > 0)
                {
                    // A vertex or wire recipient is emptied and retyped as a faceuse shell before
                    // faceuses arrive; wire edges moved above still point at it through m_pSorLU.
                    if (pRecipient.IsVertexShell() || pRecipient.IsWireShell())
                    {
                        pRecipient.ListCount = 0;
                        pRecipient.ListHead = null;
                        pRecipient.m_tShellType = IwTopologyType.IwFaceuse;
                    }
                }

                for (int i = 0; i < faceuses.Size; ++i)
                {
                    // Each faceuse is removed here and appended to the recipient, both through the
                    // locked overrides, so this shell ends with no faceuses.
                    IwFaceuse pFaceuse = faceuses[i];
                    Remove(pFaceuse);
                    pRecipient.PostInsert(pFaceuse);
                }

                // Covers a recipient left without a head, such as an empty shell that received
                // only wire edges: it becomes a wire shell headed by the first one.
                if (pRecipient.ListHead == null)
                {
                    if (wireEdges.Size > 0)
                    {
                        pRecipient.ListHead = wireEdges[0];
                        pRecipient.m_tShellType = IwTopologyType.IwEdgeuse;
                    }
                }
            }
            // Release local resources.
            finally
            {
                // All three recycled arrays are returned whatever path the transfer takes.
                IwEdge.Bin.RecycleArray(wireEdges);
                IwEdgeuse.Bin.RecycleArray(edgeuses);
                IwFaceuse.Bin.RecycleArray(faceuses);
            }
        }
        /// <summary>
        /// Set the shell type.
        /// </summary>
        /// <param name="tShellType"></param>
        public void SetShellType(IwTopologyType tShellType)
        {
            m_tShellType = tShellType;
        }

        /// <summary>
        /// Fire a ray at a shell
        /// </summary>
        /// <param name="crRayStartPoint"></param>
        /// <param name="crRayVector"></param>
        /// <param name="rpRegionOfPoint"></param>
        /// <param name="rRayIntersection"></param>
        public void RayFire(IwVector3d crRayStartPoint, IwVector3d crRayVector, out IwRegion rpRegionOfPoint, ref IwPointClass rRayIntersection)
        {
            rpRegionOfPoint = null;

            // The ray end lies twice the bounding-sphere radius along crRayVector. For radius 5
            // and vector (1,0,0) the end is 10 units along x, and dStart[0] is the unit direction
            // (1,0,0); a vector of length 3 gives the same unit direction.
            IwBrep pBrep = Brep;
            IwExtent3d obBox = new IwExtent3d();
            pBrep.CalculateBoundingBox(ref obBox, true);
            IwVector3d vCenter = new IwVector3d();
            double dRadius;
            obBox.ComputeSphereBound(out vCenter, out dRadius);
            IwVector3d dEndPoint = crRayStartPoint + 2 * dRadius * crRayVector;
            IwVector3d[] dStart = new IwVector3d[2];
            dStart[0] = dEndPoint - crRayStartPoint;
            dStart[0].Unitize();
            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            IwTArray<IwFaceuse> faceuses = new IwTArray<IwFaceuse>();
            IwSolutionArray spSol = IwSolutionArray.RecycleSolution();

            try
            {
                GetFaceuses(faceuses);
                // The hash array wraps faces, so only faces whose other faceuse lies in a
                // different shell reach the solver; faces with both sides in this shell are left
                // out.
                IwHashArray<IwFace> uniqueFaces = new IwHashArray<IwFace>(faces, 20);
                for (int i = 0; i < faceuses.Size; ++i)
                {
                    IwFace pFace = faceuses[i].Face;
                    IwFaceuse pFaceuse = faceuses[i];
                    IwFaceuse pFaceuse2 = pFaceuse.OtherFaceuse;
                    if (pFaceuse.Shell != pFaceuse2.Shell)
                    {
                        bool bSuccess = uniqueFaces.AddUnique(pFace);
                    }
                }

                IwTArray<IwBrep> breps = new IwTArray<IwBrep>();
                IwTArray<IwEdge> wireEdges = new IwTArray<IwEdge>();
                IwTArray<IwVertex> vertices = new IwTArray<IwVertex>();
                // The ray is fired at a shape built only from those faces, with empty brep,
                // wire-edge and vertex lists, asking for all solutions within the brep tolerance.
                IwTopologySolver.ShapePointSolve(new IwShape(breps, faces, wireEdges, vertices), crRayStartPoint,
                                IwSolverOperationType.RayFire, IwSolutionRequestedType.All, pBrep.Tolerance,
                                1.7976931348623158e+307, dStart, spSol);
                // No hit leaves the point class Unknown and the region null.
                if (spSol.Size == 0)
                {
                    rpRegionOfPoint = null;
                    rRayIntersection.PointClass = IwPointClassType.Unknown;
                    return;
                }
                // Picks the nearest hit. When two parameter values differ by under 1e-6, the
                // solution with fewer variables wins; with equal counts, the one with the smaller
                // m_vStart[0] wins. Example: hits at 2.0 with 3 variables and 2.0000005 with 2
                // variables keep the second.
                IwSolution pSol = spSol[0];
                for (int i = 1; i < spSol.Size; ++i)
                {
                    IwSolution pLocal = spSol[i];
                    if (Math.Abs(pLocal.m_vStart.m_dSolutionValue - pSol.m_vStart.m_dSolutionValue) < 1.0e-06)
                    {
                        if (pLocal.m_lNumVariables < pSol.m_lNumVariables)
                        {
                            pSol = pLocal;
                            continue;
                        }
                        else if (pLocal.m_lNumVariables > pSol.m_lNumVariables)
                        {
                            continue;
                        }
                    }
                    if (pLocal.m_vStart[0] < pSol.m_vStart[0])
                    {
                        pSol = pLocal;
                    }
                }
                // A chosen hit with a parameter below -1e-12 lies behind the start point, so no
                // region is reported.
                if (pSol.m_vStart.m_dSolutionValue < -1.0e-12)
                {
                    rpRegionOfPoint = null;
                    rRayIntersection.PointClass = IwPointClassType.Unknown;
                    return;
                }

                //  The point is incident on some object.
                double dZeroTolerance = 1.0e-12 * (1.0 + crRayStartPoint.MaxDimension);
                if (Math.Abs(pSol.m_vStart.m_dSolutionValue) < dZeroTolerance)
                {
                    rpRegionOfPoint = null;
                    rRayIntersection.PointClass = IwPointClassType.Unknown;
                    return;
                }

                // The intersection is loaded from the chosen hit's first object, and a line
                // segment from the start to the hit point is built for the region query below.
                rRayIntersection.LoadFromIntersection(pSol.m_apObjects[0], pSol.m_vStart, 0);

                IwVector3d vIntersectPoint = crRayStartPoint + pSol.m_vStart.m_dSolutionValue * dStart[0];
                IwCurve pLineSeg;
                IwCurve.CreateLineSegment(3, true, crRayStartPoint, vIntersectPoint, out pLineSeg);
                IwAssert.NotNull(pLineSeg);

                IwExtent1d naturalInterval = pLineSeg.NaturalInterval;

                // The brep's LocalCurveSector takes the segment over its natural interval with
                // OppositeOrientation, fills rRayIntersection and returns the region that holds
                // the start point.
                pBrep.LocalCurveSector(pLineSeg, naturalInterval, IwOrientationType.OppositeOrientation, ref rRayIntersection, out rpRegionOfPoint);
            }
            finally
            {
                // The recycled solution array is returned on every path, including the early
                // Unknown returns.
                IwSolutionArray.RecycleSolution(spSol);
            }
        }

        /// <summary>
        /// Draw the edges of this shell.
        /// </summary>
        public void Draw()
        {
            // Wire edges are drawn first for every shell type, so faceuse and wire shells draw
            // them a second time below.
            IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
            GetWireEdges(edges);
            for (int i = 0; i < edges.Size; i++)
            {
                edges[i].Draw();
            }

            if (IsFaceuseShell())
            {
                IwTArray<IwFaceuse> faceuses = new IwTArray<IwFaceuse>();
                GetFaceuses(faceuses);
                IwTArray<IwEdgeuse> qaaAllEdgeused = new IwTArray<IwEdgeuse>();

                for (int i = 0; i < faceuses.Size; ++i)
                {
                    IwFace pFace = faceuses[i].Face;
                    IwSurface pSurf = pFace.Surface;
                    IwExtent2d extent = pFace.UVDomain;
                    IwExtent3d extent3d = new IwExtent3d();
                    IwExtent2d uvDomain = pFace.UVDomain;
                    // Each face's normal is drawn in red at the UV-domain centre, scaled to a
                    // quarter of its bounding-box diagonal (a diagonal of 8 gives a factor of 2)
                    // and flipped for faceuses with opposite orientation.
                    IwVector2d testUV = uvDomain.Evaluate(0.5, 0.5);
                    pSurf.CalculateBoundingBox(pFace.UVDomain, ref extent3d);
                    double dSize = extent3d.Min.DistanceBetween(extent3d.Max);
                    dSize = dSize / 4.0;
                    IwVector3d vPoint = new IwVector3d();
                    IwVector3d vNormal = new IwVector3d();
                    pSurf.EvaluatePoint(testUV, out vPoint);
                    pSurf.EvaluateNormal(testUV, true, true, out vNormal);
                    Gfx.Red();
                    vNormal = vNormal * dSize;
                    if (faceuses[i].Orientation == IwOrientationType.OppositeOrientation)
                    {
                        vNormal = -vNormal;
                    }
                    vPoint.Draw();
                    vNormal.Draw(vPoint);
                    faceuses[i].GetEdgeuses(qaaAllEdgeused);
                    for (int j = 0; j < qaaAllEdgeused.Size; j++)
                    {
                        qaaAllEdgeused[j].Draw();
                    }
                }

                // Now draw the wire edges.
                IwTArray<IwEdge> edges2 = new IwTArray<IwEdge>();
                GetWireEdges(edges2);
                for (int i = 0; i < edges2.Size; i++)
                {
                    edges2[i].Draw();
                }
            }
            else if (IsWireShell())
            {
                IwTArray<IwEdge> waWireEdges = new IwTArray<IwEdge>();
                GetWireEdges(waWireEdges);
                for (int i = 0; i < waWireEdges.Size; i++)
                {
                    waWireEdges[i].Draw();
                }
            }
            else if (IsVertexShell())
            {
                // A vertex shell draws its single vertex from GetVertex.
                GetVertex().Draw();
            }
        }
        #region
        /// <summary>
        /// Prints out all sorts of useful information
        /// </summary>
        /// <returns></returns>
        public override String ToString()
        {
            IwTArray<IwFace> faces = GetFaces();

            StringBuilder os = new StringBuilder();
            IwRegion pParentRegion = this.Region;
            bool infiniteRegionFlag = false;
            
            if (pParentRegion == this.Brep.InfiniteRegion)
            {
                infiniteRegionFlag = true;
            }

            // Emits the node number, whether the parent region is the brep's infinite region, and
            // the count of unique faces, for example "7   False 6".
            os.AppendFormat("{0:G}   {1:G} {2:G} \n", NodeNumber, infiniteRegionFlag, faces.Size);

            return os.ToString();
        }
        #endregion
    }  // End of IwShell class.
}
