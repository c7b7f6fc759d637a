using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;
using System.Threading.Tasks;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Drives a boolean between two breps through one shared topology intersector; the first brep
    /// is edited in place and becomes the result, while the other only feeds entities into it.
    /// </summary>
    public class IwParallelBoolean : IwAObject
    {
        #region Members

        #region static variable NumberOfThreadsToUse

        /// <summary>
        /// Shared by every instance, so the last constructor run sets the thread count for all
        /// booleans in the process.
        /// </summary>
        static int s_lNumberOfThreadsToUse = 1;

        public static int NumberOfThreadsToUse
        {
            get { return s_lNumberOfThreadsToUse; }
            set { s_lNumberOfThreadsToUse = value; }
        }

        #endregion

        IwParallelTopologyIntersector m_intersector;

        /// <summary>
        /// Tag ID used in boolean operation
        /// </summary>
        public int m_lTagID;

        IwTArray<IwVertex> m_vBrepVertices = new IwTArray<IwVertex>();
        IwTArray<IwVertex> m_vOtherVertices = new IwTArray<IwVertex>();

        IwTArray<IwEdge> m_vBrepEdges = new IwTArray<IwEdge>();
        IwTArray<IwEdge> m_vOtherEdges = new IwTArray<IwEdge>();

        /// <summary>
        /// The extracted brep faces breps.
        /// </summary>
        public IwTArray<IwBrep> m_vExtractedBrepFaces = new IwTArray<IwBrep>();
        /// <summary>
        /// The extracted other faces breps.
        /// </summary>
        public IwTArray<IwBrep> m_vExtractedOtherFaces = new IwTArray<IwBrep>();

        #endregion

        #region Constructor

        /// <summary>
        /// Creates a parallel boolean between the brep and the other brep.
        /// </summary>
        /// <param name="pBrep"></param>
        /// <param name="pOtherBrep"></param>
        /// <param name="d3DApproximationTol"></param>
        /// <param name="dAngleTolRadians"></param>
        /// <param name="numThreads"></param>
        public IwParallelBoolean(IwBrep pBrep, IwBrep pOtherBrep, double d3DApproximationTol, double dAngleTolRadians, int numThreads)
        {
            // Writes the static, so building a second boolean with a different count changes it
            // for one already running.
            NumberOfThreadsToUse = numThreads;

            m_intersector = new IwParallelTopologyIntersector(pBrep, pOtherBrep, d3DApproximationTol, dAngleTolRadians);
        }

        #endregion

        #region Memory management

        /// <summary>
        /// The extracted face arrays are disposed but their breps are not, so whoever reads them
        /// keeps ownership of those breps.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (IsDisposed == false)
            {
                if (disposing)
                {
                    if (m_intersector != null)
                    {
                        m_intersector.Dispose();
                        m_intersector = null;
                    }

                    m_vBrepVertices.Dispose();
                    m_vOtherVertices.Dispose();
                    m_vBrepEdges.Dispose();
                    m_vOtherEdges.Dispose();

                    m_vExtractedBrepFaces.Dispose();
                    m_vExtractedOtherFaces.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #endregion

        /// <summary>
        /// Removes topological edges and vertices left over after the boolean.
        /// </summary>
        /// <param name="bCheckAllEdges">Check all edges, not only those related to the other brep.</param>
        public void BooleanPostProcess(bool bCheckAllEdges)
        {
            IwTArray<IwFace> aFaces = new IwTArray<IwFace>(64);
            IwTArray<IwEdge> aEdges = new IwTArray<IwEdge>(256);
            IwTArray<IwVertex> aDeleteVertices = new IwTArray<IwVertex>(16);
            IwTArray<IwVertex> aTempVertices = new IwTArray<IwVertex>(32);

            // Evaluate every brep edge
            m_intersector.m_brep.GetEdges(aEdges);
            for (int i = 0; i < aEdges.Size; i++)
            {
                IwEdge pEdge = aEdges[i];
                // A null result means the edge has no counterpart in the other brep; without
                // bCheckAllEdges such edges are left untouched.
                IwEdge pOtherEdge = (IwEdge)m_intersector.GetOther(pEdge);   // CAST
                if (!bCheckAllEdges && pOtherEdge == null)
                {
                    continue;
                }
                // Deleted edges report their freed vertices in aTempVertices, which must be
                // collected now because they are only removed in the vertex pass below.
                m_intersector.m_brep.DeleteEdgeIfTopological(pEdge, false, out bool bDeleted, aTempVertices);

                // Collect the vertices of deleted edges so they can be cleaned up later on.
                if (bDeleted)
                {
                    int lSize = aDeleteVertices.Append(aTempVertices);
                }
            }

            IwTArray<IwVertex> v0;
            IwTArray<IwVertex> v1;

            v0 = new IwTArray<IwVertex>(64);
            v1 = new IwTArray<IwVertex>(64);
            // Vertices shared by both breps are also candidates for removal, not only those freed
            // by deleted edges.
            m_intersector.GetCommonVertices(v0, v1);

            // Add the vertices collected from the deleted edges
            for (int i = 0; i < aDeleteVertices.Size; i++)
            {
                // AddUnique stops a vertex that is both common and freed from being tried twice.
                bool b = v0.AddUnique(aDeleteVertices[i]);
            }

            // Now delete the vertices
            for (int i = 0; i < v0.Size; i++)
            {
                bool bDeleted;
                IwVertex pVertex = v0[i];
                // Vertex removal runs after all edges are processed, since a vertex can only
                // become topological once its redundant edges are gone.
                m_intersector.m_brep.DeleteVertexIfTopological(pVertex, out bDeleted);
            }
        }

        /// <summary>
        /// Merges the vertex of the other brep into our brep, creating a new vertex if none is related yet,
        /// and copies the tolerance through.
        /// </summary>
        /// <param name="pVertexInOther">The vertex in other brep.</param>
        /// <param name="pRegionInBrep">The region in brep.</param>
        /// <param name="rpVertexInBrep">The vertex in this brep.</param>
        public void MergeVertex(IwVertex pVertexInOther, IwRegion pRegionInBrep, out IwVertex rpVertexInBrep)
        {
            // Looks up an already related brep vertex so the same other vertex never yields two
            // copies.
            IwVertex pVertex = (IwVertex)m_intersector.GetBrep(pVertexInOther);       // CAST
            if (pVertex == null)
            {
                // If no brep vertex exists, create new one.
                m_intersector.m_brep.MakeShellVertex(pRegionInBrep, pVertexInOther.Point, out IwShell pShell, out pVertex);

                // Add to our data structure
                m_intersector.Relate(pVertex, pVertexInOther);
            }

            // Always copy the tolerance through
            if (pVertexInOther.Tolerance > pVertex.Tolerance)
            {
                pVertex.Tolerance = pVertexInOther.Tolerance;
            }

            pVertexInOther.Notify(IwNotifyOperation.CopyNotification, pVertex, null);

            rpVertexInBrep = pVertex;
        }

        /// <summary>
        /// Merges the edge from the other brep to the brep edge (or makes a new one if it doesn't exist).
        /// </summary>
        /// <param name="pEdgeuseInOther">The edgeuse in other.</param>
        /// <param name="pRegionInBrep">The region in brep.</param>
        /// <param name="rpEdgeInBrep">The edge in this brep.</param>
        public void MergeEdge(IwEdgeuse pEdgeuseInOther, IwRegion pRegionInBrep, out IwEdge rpEdgeInBrep)
        {
            IwEdge pEdgeInOther = pEdgeuseInOther.Edge;
            IwEdge pEdge = (IwEdge)m_intersector.GetBrep(pEdgeInOther);               // CAST
            if (pEdge == null)
            {
                IwCurve pCurveInOther = pEdgeInOther.Curve;
                IwAObject pFastCurve = m_intersector.GetBrep(pCurveInOther);
                IwCurve pCurve = (IwCurve)pFastCurve;                       // CAST
                // The related curve is reused only when composites are on; otherwise a fresh copy
                // is made so the edge gets its own curve.
                if (pCurve == null || !m_intersector.m_brep.MakeComposites)
                {
                    pCurveInOther.Copy(out pCurve);

                    // Insert the new curve
                    if (pFastCurve == null)
                    {
                        m_intersector.Relate(pCurve, pCurveInOther);
                    };
                }

                // Create new vertices if they don't already exist or get existing ones for the edge
                IwVertex pVertex0Other = pEdgeuseInOther.Vertexuse.Vertex;
                IwVertex pVertex1Other = pEdgeInOther.GetOtherVertex(pVertex0Other);

                // Follow the direction of the edgeuse
                if (pEdgeuseInOther.Orientation == IwOrientationType.OppositeOrientation)
                {
                    IwVertex pExchangeVertex = pVertex0Other;
                    pVertex0Other = pVertex1Other;
                    pVertex1Other = pExchangeVertex;
                }

                IwVertex pVertex0 = (IwVertex)m_intersector.GetBrep(pVertex0Other);           // CAST
                if (pVertex0 == null)
                {
                    // A vertex already related by an earlier edge is reused, which keeps adjacent
                    // wire edges joined at shared vertices.
                    MergeVertex(pVertex0Other, pRegionInBrep, out pVertex0);
                }
                IwAssert.NotNull(pVertex0);

                IwVertex pVertex1 = (IwVertex)m_intersector.GetBrep(pVertex1Other);           // CAST
                if (pVertex1 == null)
                {
                    MergeVertex(pVertex1Other, pRegionInBrep, out pVertex1);
                }
                IwAssert.NotNull(pVertex1);

                // Create the brep edge
                m_intersector.m_brep.MakeWireEdge(pRegionInBrep, pVertex0, pVertex1, pCurve, pEdgeInOther.Interval, IwOrientationType.SameOrientation, out pEdge);

                // Relate the other edge to this brep's new edge
                m_intersector.Relate(pEdge, pEdgeInOther);
            }

            // Always copy the tolerance through
            if (pEdgeInOther.Tolerance > pEdge.Tolerance)
            {
                pEdge.Tolerance = pEdgeInOther.Tolerance;
            }
            pEdgeInOther.Notify(IwNotifyOperation.CopyNotification, pEdge, null);

            rpEdgeInBrep = pEdge;
        }

        public void ManifoldBoolean(IwBooleanOperationType eOperation, out IwBrep rpResult)
        {
            rpResult = null;

            IwExtent3d oBrepBBox = new IwExtent3d();
            this.m_intersector.m_brep.CalculateBoundingBox(ref oBrepBBox);
            // Feature size is 1e-5 of the bounding box diagonal, e.g. a diagonal of 100 gives
            // 0.001.
            double dFeatureSize = 0.00001 * oBrepBBox.DiagonalVector.Length();

            double dOldBrepTol = this.m_intersector.m_brep.Tolerance;
            
            IwExtent3d oOtherBrepBBox = new IwExtent3d();
            this.m_intersector.m_otherBrep.CalculateBoundingBox(ref oOtherBrepBBox);
            double dOtherFeatureSize = 0.00001 * oOtherBrepBBox.DiagonalVector.Length();

            double dOldOtherBrepTol = this.m_intersector.m_otherBrep.Tolerance;
            
            // Use the bigger of the two
            dFeatureSize = Math.Max(dOtherFeatureSize, dFeatureSize);
            
            this.m_intersector.m_otherBrep.SetTolerance(dFeatureSize);
            this.m_intersector.m_brep.SetTolerance(dFeatureSize);

            // Save off old editing options
            bool bOldBrepEdit = this.m_intersector.m_brep.EditingEnabled;
            bool bOldOtherBrepEdit = this.m_intersector.m_otherBrep.EditingEnabled;

            // Editing is forced on for the operation and restored in finally, even when the
            // boolean throws.
            this.m_intersector.m_brep.EditingEnabled = true;
            this.m_intersector.m_otherBrep.EditingEnabled = true;

            try
            {
                HiPerfTimer oTimer = new HiPerfTimer();

                oTimer.Start();

                this.m_intersector.m_brep.MakeComposites = true;
                this.m_intersector.m_otherBrep.MakeComposites = true;

                this.m_intersector.IntersectInsertRelate();

                this.m_intersector.InsertIntersectionCurves();

                // Prepare both breps for parallel processing
                Parallel.Invoke(
                    new ParallelOptions { MaxDegreeOfParallelism = NumberOfThreadsToUse },
                    () => SetupBrepForParallelProcessing(),
                    () => SetupOtherBrepForParallelProcessing()
                );

                this.m_intersector.CalculateIntersectionVolumes();

                this.m_intersector.CalculateBrepVolumes();

                this.m_intersector.ExtractRegions(eOperation);

                // The result is taken from the intersector and cleared there, so disposing the
                // intersector does not dispose the returned brep.
                rpResult = this.m_intersector.BrepInfo.OrigBrep;
                this.m_intersector.BrepInfo.OrigBrep = null;

                oTimer.ShowAndReStart("Boolean Time: ");
            }
            finally
            {
                this.m_intersector.m_brep.EditingEnabled = bOldBrepEdit;
                this.m_intersector.m_otherBrep.EditingEnabled = bOldOtherBrepEdit;
            }
        }

        private void SetupBrepForParallelProcessing()
        {
            this.m_intersector.m_brep.SetupForParallelProcessing();
        }


        private void SetupOtherBrepForParallelProcessing()
        {
            this.m_intersector.m_otherBrep.SetupForParallelProcessing();
        }
    };
}
