/*
 * Runs boolean set operations between two breps held by an IwTopologyIntersector (union,
 * intersection, difference, merge, partial merge and extract-separate), along with static batch
 * helpers built on top of them. ManifoldBoolean does the core work in order: it intersects and
 * relates both breps, repairs dangling intersection vertices, and sorts faces into kept and
 * deleted lists around shared edges and by point classification. It then copies kept faces of the
 * other brep into the primary brep through MakeFaceuse, MergeEdge and MergeVertex, deletes
 * rejected faces and returns the intersector's m_brep. BooleanTrees, BrepCutter, BrepSlicer and
 * VolumeDecompose create a fresh IwMerge for each operand pair and chain the results. The setter
 * flags change how later ManifoldBoolean calls on the same object behave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Provides varoius boolean set operations + merge on Brep objects
    /// </summary>
    public class IwMerge : IwAObject
    {
        #region Fields

        // Optional merge rules

        /// <summary>
        /// User defined callback object for meging brep faces
        /// </summary>
        IwMergeCallBack m_pMergeCallback;

        /// <summary>
        /// Flag that determins whether to operate on Brep objects as closed solids (cookie cutter stylem) or a general boolean
        /// </summary>
        bool m_bCookieCutter = false;

        /// <summary>
        /// Flag that determines whether to operatoe on Brep objects as pairs of independant surfaces (imprinting style)
        /// </summary>
        bool m_bImprinting = false;

        /// <summary>
        /// Tag identifier
        /// </summary>
        public int m_lTagID;
        /// <summary>
        /// The intersection controller
        /// </summary>
        IwTopologyIntersector m_pTI;

        /// <summary>
        /// Keep the old Brep?  By default, the original object becomes the result object.
        /// </summary>
        bool m_bKeepOperand = false;

        /// <summary>
        /// Flag that determines whether to perform limited boolean post processing on the result object
        /// </summary>
        bool m_bBooleanPostProcess = true;

        /// <summary>
        /// Flag indicating whether all intersection loops of the last boolean are closed
        /// </summary>
        bool m_bClosedIntersection = true;

        /// <summary>
        /// Flag that enables closing of open intersection loops and repair of gaps between them.  When it is false the shells and regions of the result are rebuilt.
        /// </summary>
        bool m_bManifold = true;

        // Topology arrays

        /// <summary>
        /// Common vertices of both of the brep objects from the boolean 
        /// </summary>
        IwTArray<IwVertex> m_vCommonVerticesInBrepWhereDangling = new IwTArray<IwVertex>();
        /// <summary>
        /// Common vertices of the other brep object from the boolean 
        /// </summary>
        IwTArray<IwVertex> m_vCommonVerticesInOtherWhereDangling = new IwTArray<IwVertex>();
        /// <summary>
        /// Common edges of both of the brep objects from the boolean 
        /// </summary>
        IwTArray<IwEdge> m_vCommonEdgesInBrepWhereDangling = new IwTArray<IwEdge>();
        /// <summary>
        /// Common edges of the other brep object from the boolean 
        /// </summary>
        IwTArray<IwEdge> m_vCommonEdgesInOtherwhereDangling = new IwTArray<IwEdge>();


        // Extract Separate utilities

        /// <summary>
        /// Array of result Brep objects generated from disconnected topology from the 'this' object
        /// </summary>
        public IwTArray<IwBrep> m_vExtractedBrepFaces = new IwTArray<IwBrep>();
        /// <summary>
        /// Array of result Brep objects generated from disconnected topology from the 'other' object
        /// </summary>
        public IwTArray<IwBrep> m_vExtractedOtherFaces = new IwTArray<IwBrep>();

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor for IwMerge
        /// </summary>
        /// <param name="pBrep">The primary brep object for the operation</param>
        /// <param name="pOtherBrep">The other brep object for the operation</param>
        /// <param name="d3DApproximationTol">The 3D desired intersection result tolerance</param>
        /// <param name="dAngleTolRadians">Determines the angle between edges of neighboring faces that are considered unmergeable creases if within the range (0 -- dAngleTolRadians].  Normal for both edges should be azimuth of approach 0 with left-handed orientation.  Ignored if less than or equal to zero.</param>
        public IwMerge(IwBrep pBrep, IwBrep pOtherBrep, double d3DApproximationTol, double dAngleTolRadians)
        {
            // The intersector holds both operands for the life of this object. Every later method
            // reaches them only through m_pTI.m_brep and m_pTI.m_otherBrep, so the brep passed
            // first is the one ManifoldBoolean hands back as the result, and the second is the one
            // it disposes unless keep-operand is set.
            m_pTI = new IwTopologyIntersector(pBrep, pOtherBrep, d3DApproximationTol, dAngleTolRadians);
        }

        /// <summary>
        /// Constructor for IwMerge
        /// </summary>
        /// <param name="baseBrep">The base brep; it is not passed to the intersector.</param>
        public IwMerge(IwBrep baseBrep)
        {
            // baseBrep is not passed on: the intersector gets null for both breps, a 1e-24
            // tolerance and a 30 degree angle. ManifoldBoolean reads EditingEnabled on m_brep and
            // m_otherBrep on entry, so both must be assigned through TopologyIntersector before a
            // boolean runs on an object built this way.
            m_pTI = new IwTopologyIntersector(null, null, 1e-24, IwMath.DegreesToRadians(30));
        }



        #endregion

        #region Functions

        #region Dispose

        /// <summary>
        /// Remove references and destroy all referenced objects
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // When the keep-operand flag is false, the other operand is disposed here through the
            // intersector. This method does not itself dispose m_brep, because ManifoldBoolean
            // hands that brep out as its result.
            if (!this.IsDisposed)
            {
                if (disposing)
                {
                    if (!m_bKeepOperand)
                    {
                        if (m_pTI.m_otherBrep != null)
                            m_pTI.m_otherBrep.Dispose();
                    }
                    if (this.m_pTI != null)
                    {
                        m_pTI.Dispose();
                        m_pTI = null;
                    }

                    // The dangling vertex and edge arrays are scratch state refilled by
                    // GetCommonEdges and GetCommonVertices during each boolean. The two extracted
                    // arrays hold the ExtractSeparate output, so callers should read
                    // m_vExtractedBrepFaces and m_vExtractedOtherFaces before disposing this
                    // object.
                    m_vCommonVerticesInBrepWhereDangling.Dispose();
                    m_vCommonVerticesInOtherWhereDangling.Dispose();
                    m_vCommonEdgesInBrepWhereDangling.Dispose();
                    m_vCommonEdgesInOtherwhereDangling.Dispose();

                    m_vExtractedBrepFaces.Dispose();
                    m_vExtractedOtherFaces.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        #endregion

        #region Public functions

        /// <summary>
        /// Run limited topology cleanup on result Brep obejct
        /// </summary>
        ///<remarks>
        ///When <paramref name="bCheckAllEdges"/> is true, every edge of the result is checked for removal, otherwise only the edges shared with the other object.
        /// </remarks>
        /// <param name="bCheckAllEdges">Determines whether edges that touch no edges of the other object are subject to the voiding check.</param>
        public void BooleanPostProcess(bool bCheckAllEdges)
        {
            // Cleans up in two sweeps. First each candidate edge is offered to
            // DeleteEdgeIfTopological, and the vertices those deletions report are collected. Then
            // every common vertex, plus each collected vertex, is offered to
            // DeleteVertexIfTopological. Edges go first so that vertices left over by an edge
            // deletion are also tested in the vertex sweep.
            IwTArray<IwEdge> edges = new IwTArray<IwEdge>(256);
            IwTArray<IwVertex> deleatedVertices = new IwTArray<IwVertex>(16);
            IwTArray<IwVertex> deletedChildVertices = new IwTArray<IwVertex>(32);

            m_pTI.m_brep.GetEdges((edges));

            for (int i = 0; i < edges.Size; i++)
            {
                IwEdge edge = edges[i];
                // GetOther returns the related edge in the other operand, so a non-null value
                // marks an edge lying on the intersection. With bCheckAllEdges false, which is how
                // ManifoldBoolean calls this method, only those intersection edges are tested.
                IwEdge edgeOther = (IwEdge)m_pTI.GetOther(edge);

                if (bCheckAllEdges == true || edgeOther != null)
                {
                    bool bModified;
                    // Vertices reported in deletedChildVertices are added to the collection only
                    // when the call sets bModified, so calls that changed nothing contribute no
                    // vertices.
                    m_pTI.m_brep.DeleteEdgeIfTopological(edge, false, out bModified, deletedChildVertices);

                    if (bModified == true)
                    {
                        deleatedVertices.Append(deletedChildVertices);
                    }
                }
            }

            IwTArray<IwVertex> uniqueCommonVerticesInBrep = new IwTArray<IwVertex>(64);
            IwTArray<IwVertex> uniqueCommonVerticesInOther = new IwTArray<IwVertex>(64);

            // The vertex candidate list starts from the vertices the intersector has matched
            // between the two breps. Only the primary-brep side of that pair of arrays is used in
            // the sweep below.
            m_pTI.GetCommonVertices(uniqueCommonVerticesInBrep, uniqueCommonVerticesInOther);

            for (int i = 0; i < deleatedVertices.Size; i++)
            {
                IwVertex vertex = deleatedVertices[i];
                // AddUnique keeps a vertex from being tested twice, whether an edge deletion
                // reported a vertex that is already a common vertex or two deletions reported the
                // same vertex.
                uniqueCommonVerticesInBrep.AddUnique(vertex);
            }

            for (int i = 0; i < uniqueCommonVerticesInBrep.Size; i++)
            {
                IwVertex vertex = uniqueCommonVerticesInBrep[i];
                bool bModified;
                // Each candidate is offered exactly once. Whether it was removed does not change
                // the list or trigger another sweep.
                m_pTI.m_brep.DeleteVertexIfTopological(vertex, out bModified);
            }
        }

        /// <summary>
        /// Run boolean operation for a series of rpn post fixed Brep trees
        /// </summary>
        /// <param name="rBreps">Input: Array of breps for the operation.  Output: Array of result breps positioned where the operand objects were</param>
        /// <param name="rPostFixTrees">Input array of post fixed trees for the operations.  Output: Result breps positioned where the operand objects were</param>
        public static void BooleanTrees(IwTArray<IwBrep> rBreps, IwTArray<int> rPostFixTrees)
        {
            // Evaluates a postfix program over breps, using vResults as the operand stack. A token
            // of zero or more pushes rBreps[token]. A negative token pops two breps and pushes the
            // outcome of the operation it selects: -1 union, -2 intersection, -3 difference, -4
            // merge. Example: tokens [0, 1, -3] push breps 0 and 1, then replace them with
            // breps[0] minus breps[1].
            IwTArray<IwBrep> vResults = new IwTArray<IwBrep>();

            for (int i = 0; i < rPostFixTrees.Size; i++)
            {
                int iToken = rPostFixTrees[i];
                if (iToken >= 0)
                {
                    IwBrep brep = rBreps[iToken];
                    // Clearing the slot marks the brep as consumed by the program, so the loop at
                    // the end only returns breps that the tree never referenced and nothing is
                    // returned twice.
                    rBreps[iToken] = null;
                    vResults.Add(brep);
                }
                else
                {
                    // A binary operator needs two operands on the stack; fewer means the token
                    // sequence is malformed.
                    if (vResults.Size < 2)
                        IwAssert.Fails();
                    // Pop order matters for difference. br0 is the top of the stack (the right
                    // operand) and br1 the one below it, and br1 is passed first to IwMerge, so
                    // br1 becomes the result. For [0, 1, -3], br1 is breps[0] and br0 is breps[1].
                    IwBrep br0 = vResults.LastElement;
                    vResults.RemoveLast();
                    IwBrep br1 = vResults.LastElement;
                    vResults.RemoveLast();

                    // The looser of the two brep tolerances drives the intersection: for example,
                    // 0.001 and 0.01 give 0.01. The crease angle is fixed at 20 degrees for every
                    // operator.
                    double tol = br0.Tolerance;
                    if (br1.Tolerance > tol)
                        tol = br1.Tolerance;
                    double breakAngleTol = IwMath.DegreesToRadians(20);

                    IwBrep pResult = null;
                    bool bError = false;

                    // Leaving the using block disposes the IwMerge, and its Dispose also disposes
                    // the intersector's other brep because keep-operand is never set here.
                    using (IwMerge im = new IwMerge(br1, br0, tol, breakAngleTol))
                    {
                        if (iToken == -1) // union
                        {
                            try
                            {
                                // An exception from the boolean is caught and recorded in bError.
                                // pResult keeps whatever ManifoldBoolean had assigned before
                                // throwing, which is null if it failed before reaching the end.
                                im.ManifoldBoolean(IwBooleanOperationType.Union, out pResult);
                            }
                            catch
                            {
                                bError = true;
                            }
                        }
                        else if (iToken == -2) // intersection
                        {
                            try
                            {
                                im.ManifoldBoolean(IwBooleanOperationType.Intersection, out pResult);
                            }
                            catch
                            {
                                bError = true;
                            }
                        }
                        else if (iToken == -3) // difference
                        {
                            try
                            {
                                im.ManifoldBoolean(IwBooleanOperationType.Difference, out pResult);
                            }
                            catch
                            {
                                bError = true;
                            }
                        }
                        else if (iToken == -4) // merge
                        {
                            try
                            {
                                im.ManifoldBoolean(IwBooleanOperationType.Merge, out pResult);
                            }
                            catch
                            {
                                bError = true;
                            }
                        }
                        else
                            IwAssert.Fails();
                    }

                    // The outcome is pushed even after an error, so the stack keeps one entry per
                    // finished operator. bError then stops the remaining tokens from being
                    // evaluated.
                    vResults.Add(pResult);

                    if (bError)
                        break;
                }
            }

            // Add the unused Breps to the results and return them all.
            for (int i = 0; i < rBreps.Size; i++)
            {
                // The output holds the stack contents first (results and any operands that were
                // pushed but never combined), followed by inputs that no token referenced.
                if (rBreps[i] != null)
                    vResults.Add(rBreps[i]);
            }

            // rBreps is rewritten in place, so callers read the results from the array they passed
            // in. Its length can differ from the input length.
            rBreps.ReSet();
            rBreps.Append(vResults);
        }

        /// <summary>
        /// Break a Brep object into the individual void and solid parts.  This function also reverses the orientation of void regions.
        /// </summary>
        /// <param name="pBrep">The brep we'd like to break.</param>
        /// <param name="rBreps">Array of breps created from the solid and void parts of the orginal brep object.</param>
        public static void BreakVolumes(IwBrep pBrep, IwTArray<IwBrep> rBreps)
        {
            // Splits a brep that has several solid regions into one brep per non-void region. A
            // brep with at most two regions, or with at most one non-void region, is passed
            // through unchanged. Example: regions {void outside, solid A, solid B} produce two new
            // breps, one holding copies of A's faces and one of B's, and the input brep is then
            // disposed.
            IwTArray<IwRegion> vRegions = new IwTArray<IwRegion>(64);
            pBrep.GetRegions(vRegions);

            // With two or fewer regions there can be at most one enclosed volume beside the outer
            // region, so there is nothing to separate.
            if (vRegions.Size <= 2)
            {
                rBreps.Add(pBrep);
                return;
            }

            int numSolids = 0;
            for (int i = 0; i < vRegions.Size; i++)
            {
                if (!vRegions[i].IsVoidRegion)
                    ++numSolids;
            }

            if (numSolids <= 1)
            {
                rBreps.Add(pBrep);
                return;
            }

            IwTArray<IwFace> vFaces = new IwTArray<IwFace>(256);

            for (int i = 0; i < vRegions.Size; i++)
            {
                IwRegion rgn = vRegions[i];
                if (!rgn.IsVoidRegion)
                {
                    // The faces bounding this region are copied into a fresh brep that takes the
                    // source tolerance. FindAndSetInfiniteRegion is then run on the copy so it
                    // identifies its own outer region.
                    rgn.GetFaces(vFaces);

                    IwBrep pRegionBrep = new IwBrep();
                    pRegionBrep.SetTolerance(pBrep.Tolerance);
                    pBrep.CopyFaces(vFaces, pRegionBrep, null);
                    pRegionBrep.FindAndSetInfiniteRegion(null);
                    rBreps.Add(pRegionBrep);
                }
            }

            // The input is disposed only on the split path. On both early returns the same object
            // is placed in rBreps, so in every case the caller gives up ownership of pBrep to
            // rBreps or to disposal.
            pBrep.Dispose();
        }

        /// <summary>
        /// Cut a group of Breps with another group of Breps.
        /// </summary>
        /// <param name="bStockOutside">Compute the parts of the base breps outside the cutters</param>
        /// <param name="bStockInside">Compute the parts of the base breps inside the cutters</param>
        /// <param name="bCutterOutside">Compute the parts of the cutters outside the base breps</param>
        /// <param name="sBaseBreps">The breps to cut</param>
        /// <param name="sCutterBreps">The breps to cut with</param>
        /// <param name="rResultsStockOutside">Parts of the base breps outside the cutters</param>
        /// <param name="rResultsStockInside">Parts of the base breps inside the cutters</param>
        /// <param name="rResultsCutterOutside">Parts of the cutters outside the base breps</param>
        public static void BrepCutter(bool bStockOutside, bool bStockInside, bool bCutterOutside, IwTArray<IwBrep> sBaseBreps, IwTArray<IwBrep> sCutterBreps, IwTArray<IwBrep> rResultsStockOutside, IwTArray<IwBrep> rResultsStockInside, IwTArray<IwBrep> rResultsCutterOutside)
        {
            // Clear result arrays.
            rResultsStockOutside.ReSet();
            // All three result arrays are cleared first, so output from an earlier call is
            // discarded rather than appended to.
            rResultsStockInside.ReSet();
            rResultsCutterOutside.ReSet();

            IwTArray<IwFace> vFaceOut = new IwTArray<IwFace>(256);

            // If there is nothing to cut into or the user requested the cutting volumes but nothing else return the cutting volumes unmodified.
            if (sBaseBreps.Size == 0 || (bStockOutside == false && bCutterOutside == false && bStockInside == false))
            {
                // With no base breps, or no output requested, the cutters are moved unchanged into
                // rResultsCutterOutside and sCutterBreps is emptied, which hands them to the
                // caller's result array.
                rResultsCutterOutside.Append(sCutterBreps);
                sCutterBreps.ReSet();
                return;
            }

            double breakAngleTol = IwMath.DegreesToRadians(20);

            // Stock-outside pass. Each base brep has every cutter whose bounding box touches it
            // subtracted from it, in cutter order. The chain stops early once a difference leaves
            // no faces, meaning the stock piece was entirely removed.
            if (bStockOutside == true)
            {
                for (int i = 0; i < sBaseBreps.Size; i++)
                {
                    IwBrep pBrep = sBaseBreps[i];
                    IwExtent3d extentBase = new IwExtent3d();
                    pBrep.CalculateBoundingBox(ref extentBase);

                    IwBrep pBrepResult = pBrep;

                    // When a later pass still needs the original base brep, the chain works on a
                    // copy. Otherwise the base brep itself is the first primary operand and is
                    // consumed by the difference.
                    if (bCutterOutside == true || bStockInside == true)
                        pBrepResult = new IwBrep(pBrep); // create a copy so we don't change the original

                    for (int j = 0; j < sCutterBreps.Size; j++)
                    {
                        IwBrep pCutterBrep = sCutterBreps[j];
                        double tol = Math.Max(pCutterBrep.Tolerance, pBrep.Tolerance);

                        IwExtent3d extentCutter = new IwExtent3d();
                        pCutterBrep.CalculateBoundingBox(ref extentCutter);

                        // Disjoint bounding boxes cannot intersect, so such pairs skip the boolean
                        // entirely. Overlapping boxes do not guarantee an intersection; the
                        // boolean itself decides that.
                        if (extentBase.AreDisjoint(extentCutter) == false)
                        {
                            // The cutter is copied because ManifoldBoolean disposes its other
                            // operand, and the cutter is needed again for the next base brep and
                            // for the later passes.
                            IwBrep pCutterBrepCopy = new IwBrep(pCutterBrep);
                            IwBrep pFix;

                            using (IwMerge ibm = new IwMerge(pBrepResult, pCutterBrepCopy, tol, breakAngleTol))
                            {
                                ibm.ManifoldBoolean(IwBooleanOperationType.Difference, out pFix);
                            }

                            // An empty face list means the cutters removed all of this stock
                            // piece. pBrepResult becomes null, the remaining cutters are skipped
                            // and nothing is emitted for this base brep.
                            pFix.GetFaces(vFaceOut);
                            if (vFaceOut.Size <= 0)
                            {
                                pBrepResult = null;
                                break;
                            }
                            else
                            {
                                pBrepResult = pFix; // transfer ownership
                            }
                        }
                    }

                    if (pBrepResult != null)
                    {
                        // The surviving piece may have fallen apart into several solids.
                        // BreakVolumes separates them into individual result breps.
                        BreakVolumes(pBrepResult, rResultsStockOutside);
                    }
                }

                // When neither of the other outputs is wanted, the cutters are left untouched in
                // sCutterBreps and the method ends here.
                if (bCutterOutside == false && bStockInside == false)
                    return;
            }

            IwTArray<IwBrep> vTemp = new IwTArray<IwBrep>();

            // Before the passes that use the cutters, overlapping cutters are decomposed into
            // mutually disjoint pieces, and sCutterBreps is replaced by those pieces. The
            // stock-outside pass above still used the original cutters.
            VolumeDecompose(sCutterBreps, vTemp);
            sCutterBreps.ReSet();
            sCutterBreps.Append(vTemp);

            // Cutter-outside pass, the stock pass with the roles swapped. Each decomposed cutter
            // is copied, and every base brep whose box overlaps it is subtracted from it. The
            // chain again stops as soon as nothing of the cutter remains.
            if (bCutterOutside == true)
            {
                vTemp.ReSet();

                for (int i = 0; i < sCutterBreps.Size; i++)
                {
                    IwBrep pCutterBrep = sCutterBreps[i];

                    IwExtent3d extentCutter = new IwExtent3d();
                    pCutterBrep.CalculateBoundingBox(ref extentCutter);

                    IwBrep pBrepResult = new IwBrep(pCutterBrep);

                    for (int j = 0; j < sBaseBreps.Size; j++)
                    {
                        IwBrep pBrep = sBaseBreps[j];

                        IwExtent3d extentBase = new IwExtent3d();
                        pBrep.CalculateBoundingBox(ref extentBase);

                        double tol = Math.Max(pCutterBrep.Tolerance, pBrep.Tolerance);

                        if (extentBase.AreDisjoint(extentCutter) == false)
                        {
                            // The base brep is copied for every difference because each IwMerge
                            // disposes its other operand, and the base breps are still needed by
                            // the stock-inside pass.
                            IwBrep pBrepCopy = new IwBrep(pBrep);
                            IwBrep pFix;

                            using (IwMerge ibm = new IwMerge(pBrepResult, pBrepCopy, tol, breakAngleTol))
                            {
                                ibm.ManifoldBoolean(IwBooleanOperationType.Difference, out pFix);
                            }
                            pFix.GetFaces(vFaceOut);
                            if (vFaceOut.Size > 0)
                            {
                                pBrepResult = pFix; // Transfer ownership
                            }
                            else
                            {
                                pBrepResult = null;
                                break;
                            }
                        }
                    }

                    if (pBrepResult != null)
                    {
                        BreakVolumes(pBrepResult, rResultsCutterOutside);
                    }
                }
            }

            // Do regions cut from the base brep
            if (bStockInside == true)
            {
                // Stock-inside pass. Every overlapping (cutter, base) pair is intersected, both as
                // copies, so one base brep can yield several inside pieces, one for each
                // decomposed cutter it meets. Empty intersections produce no output.
                for (int i = 0; i < sCutterBreps.Size; i++)
                {
                    IwBrep pCutterBrep = sCutterBreps[i];

                    IwExtent3d extentCutter = new IwExtent3d();
                    pCutterBrep.CalculateBoundingBox(ref extentCutter);

                    for (int j = 0; j < sBaseBreps.Size; j++)
                    {
                        IwBrep pBrep = sBaseBreps[j];

                        IwExtent3d extentBase = new IwExtent3d();
                        pBrep.CalculateBoundingBox(ref extentBase);
                        double tol = Math.Max(pCutterBrep.Tolerance, pBrep.Tolerance);

                        if (extentBase.AreDisjoint(extentCutter) == false)
                        {
                            IwBrep pBrepCopy = new IwBrep(pBrep);
                            IwBrep pCutterBrepCopy = new IwBrep(pCutterBrep);
                            IwBrep pFix;

                            using (IwMerge ibm = new IwMerge(pBrepCopy, pCutterBrepCopy, tol, breakAngleTol))
                            {
                                ibm.ManifoldBoolean(IwBooleanOperationType.Intersection, out pFix);
                            }

                            pFix.GetFaces(vFaceOut);
                            if (vFaceOut.Size > 0)
                            {
                                BreakVolumes(pFix, rResultsStockInside);
                            }
                            else
                                continue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Slice a group of brep objects with another group
        /// </summary>
        /// <param name="sBaseBreps">An array of Brep objects to slice</param>
        /// <param name="sCutterBreps">An array of Brep objects to slice with</param>
        /// <param name="rResults">The resulting Brep objects</param>
        /// <remarks>
        /// The two arrays of breps are treated as separate entities.
        /// </remarks>
        public static void BrepSlicer(IwTArray<IwBrep> sBaseBreps, IwTArray<IwBrep> sCutterBreps, IwTArray<IwBrep> rResults)
        {
            // Slices the base breps by each cutter in turn. aResult holds the current pieces. For
            // each cutter, every piece either passes through when the boxes are disjoint or is
            // replaced by piece minus cutter; the new set is built in bResult and swapped back
            // into aResult. BreakVolumes is not called, so disconnected parts of one cut piece
            // stay together in one brep.
            rResults.ReSet();

            // With no base breps, the cutters themselves become the result and sCutterBreps is
            // emptied, as in BrepCutter.
            if (sBaseBreps.Size == 0)
            {
                rResults.Append(sCutterBreps);
                sCutterBreps.ReSet();
                return;
            }

            // aResult starts as a list of the same base brep objects, not copies. Each is used
            // directly as the primary operand of its first cut.
            IwTArray<IwBrep> aResult = new IwTArray<IwBrep>();
            aResult.Append(sBaseBreps);
            IwTArray<IwBrep> bResult = new IwTArray<IwBrep>();
            IwTArray<IwFace> vFaceOut = new IwTArray<IwFace>();

            double breakAngleTol = IwMath.DegreesToRadians(20);

            IwTArray<IwRegion> vRegions = new IwTArray<IwRegion>(64);

            // Every region of every cutter is flagged void before slicing. ManifoldBoolean reads
            // IsVoidRegion on the other brep's regions when it decides which faces to keep, so
            // this flag changes what the differences below produce.
            for (int i = 0; i < sCutterBreps.Size; i++)
            {
                sCutterBreps[i].GetRegions(vRegions);
                for (int j = 0; j < vRegions.Size; j++)
                {
                    vRegions[j].IsVoidRegion = true;
                }
            }

            for (int i = 0; i < sCutterBreps.Size; i++)
            {
                bResult.ReSet();
                IwBrep pCutterBrep = sCutterBreps[i];

                IwExtent3d extentCutter = new IwExtent3d();
                pCutterBrep.CalculateBoundingBox(ref extentCutter);

                for (int j = 0; j < aResult.Size; j++)
                {
                    IwBrep pBrep = aResult[j];

                    IwExtent3d extentBase = new IwExtent3d();
                    pBrep.CalculateBoundingBox(ref extentBase);
                    double tol = Math.Max(pCutterBrep.Tolerance, pBrep.Tolerance);


                    if (extentBase.AreDisjoint(extentCutter) == true)
                    {
                        bResult.Add(pBrep);
                        aResult[j] = null;
                    }
                    else
                    {
                        IwBrep pCutterBrepCopy = new IwBrep(pCutterBrep);
                        IwBrep pFix;

                        // Only the cutter is copied, since the IwMerge disposes its other operand
                        // and the cutter serves every piece. The piece itself is the primary
                        // operand.
                        using (IwMerge ibm = new IwMerge(pBrep, pCutterBrepCopy, tol, breakAngleTol))
                        {
                            ibm.ManifoldBoolean(IwBooleanOperationType.Difference, out pFix);
                        }


                        pFix.GetFaces(vFaceOut);
                        // A piece the cutter removed completely yields no faces and is dropped
                        // from the next generation.
                        if (vFaceOut.Size > 0)
                        {
                            bResult.Add(pFix);
                        }
                    }
                }
                // aResult becomes the set of pieces after this cutter, so each later cutter slices
                // the output of the earlier ones.
                aResult.ReSet();
                aResult.Append(bResult);
                bResult.ReSet();
            }

            // The original cutters are disposed here. The caller's sCutterBreps array still holds
            // references to those disposed breps after the method returns.
            for (int i = 0; i < sCutterBreps.Size; i++)
            {
                sCutterBreps[i].Dispose();
            }

            rResults.Append(aResult);
        }

        /// <summary>
        /// Looks for a candidate face lying on the same closed surface as pFace; only sphere and
        /// torus surfaces are considered. A candidate must have exactly the same surface type, an
        /// origin close enough, no edges, and matching radii. For a torus the z axes must also be
        /// parallel or anti-parallel, and both the major and minor radii must agree.
        /// </summary>
        public bool FindCoincidentNoEdgeFace(IwFace pFace, IwTArray<IwFace> pCandidateFaces, out IwFace pCoincidentFace)
        {
            pCoincidentFace = null;
            IwTArray<IwEdge> vEdges = new IwTArray<IwEdge>();

            IwSurface pFaceSurface = pFace.Surface;
            if (!(pFaceSurface is IwSphere) && !(pFaceSurface is IwTorus)) return false;

            foreach (IwFace pCandidateFace in pCandidateFaces)
            {
                IwSurface pCandidateSurface = pCandidateFace.Surface;
                // GetType is compared exactly, so a surface of a derived class never matches its
                // base type.
                if (pCandidateSurface.GetType() != pFaceSurface.GetType()) continue;

                double dTolerance = pFace.Tolerance;
                double dTolerance2 = pCandidateFace.Tolerance;

                IwAnalyticSurface pAnalyticFaceSurface = (IwAnalyticSurface)pFaceSurface;
                IwAnalyticSurface pAnalyticCandidateFaceSurface = (IwAnalyticSurface)pCandidateSurface;

                IwAxis2Placement pPositionFace = pAnalyticFaceSurface.Position;
                IwAxis2Placement pPositionCandidate = pAnalyticCandidateFaceSurface.Position;

                IwVector3d vOrigin = pPositionFace.Origin;
                IwVector3d vOrigin2 = pPositionCandidate.Origin;

                // The squared origin distance is compared with the plain sum of the tolerances.
                // For example, tolerances of 0.01 each give a limit of 0.02 on the squared
                // distance, which accepts origins up to about 0.141 apart.
                if (vOrigin.DistanceBetweenSquared(vOrigin2) > dTolerance + dTolerance2) continue;

                pCandidateFace.GetEdges(vEdges);

                // Only candidates without edges can match. Radius differences are checked against
                // the same summed tolerance as the origins.
                if (vEdges.Size == 0)
                {
                    if (pFaceSurface is IwSphere)
                    {
                        IwSphere pSphere1 = pFaceSurface as IwSphere;
                        IwSphere pSphere2 = pCandidateFace.Surface as IwSphere;

                        if (Math.Abs(pSphere1.Radius - pSphere2.Radius) <= dTolerance + dTolerance2)
                        {
                            pCoincidentFace = pCandidateFace;
                            return true;
                        }
                    }
                    if (pFaceSurface is IwTorus)
                    {
                        IwTorus pTorus1 = pFaceSurface as IwTorus;
                        IwTorus pTorus2 = pCandidateFace.Surface as IwTorus;

                        IwVector3d vVector = pPositionFace.ZAxis;
                        IwVector3d vVector2 = pPositionCandidate.ZAxis;

                        // The absolute dot product of the two z axes must equal 1 within 1e-12, so
                        // axes pointing in opposite directions also match: a dot of -1 gives an
                        // absolute value of 1.
                        if (IwMath.AreSame(Math.Abs(vVector.Dot(vVector2)), 1, 1.0e-12))
                        {
                            if (Math.Abs(pTorus1.MajorRadius - pTorus2.MajorRadius) <= dTolerance + dTolerance2)
                            {
                                if (Math.Abs(pTorus1.MinorRadius - pTorus2.MinorRadius) <= dTolerance + dTolerance2)
                                {
                                    pCoincidentFace = pCandidateFace;
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Decides whether two faces found across a common edge already match edge for edge, in
        /// which case they are returned as a single pair. Otherwise MergeCoincidentSurfaces splits
        /// them into matched pairs. rbModifiedTopology tells ManifoldBoolean that edges were added
        /// or removed and that classification has to start over.
        /// </summary>
        public void FixFoundFaceCoincidence(IwFace pBrepFace, IwFace pOtherFace, IwTArray<IwFace> rBrepFaces, IwTArray<IwFace> rOtherFaces, out bool rbModifiedTopology)
        {
            rbModifiedTopology = false;
            rBrepFaces.ReSet();
            rOtherFaces.ReSet();

            IwTArray<IwEdge> brepEdges = new IwTArray<IwEdge>();
            IwTArray<IwEdge> otherEdges = new IwTArray<IwEdge>();

            pBrepFace.GetEdges(brepEdges);
            pOtherFace.GetEdges(otherEdges);

            bool bProblem = false;
            // The quick path needs equal edge counts and, for each index i, three things:
            // brepEdges[i] has a partner in the other brep, otherEdges[i] has a partner in the
            // primary brep, and the partner of brepEdges[i] is somewhere in otherEdges. The two
            // lists need not be in the same order.
            if (brepEdges.Size == otherEdges.Size)
            {
                for (int i = 0; i < brepEdges.Size; i++)
                {
                    if (m_pTI.GetOther(brepEdges[i]) == null)
                    {
                        bProblem = true;
                        break;
                    }
                    if (m_pTI.GetBrep(otherEdges[i]) == null)
                    {
                        bProblem = true;
                        break;
                    }
                    IwEdge pEdge = m_pTI.GetOther(brepEdges[i]) as IwEdge;
                    if (!otherEdges.DoesContainElement(pEdge))
                    {
                        bProblem = true;
                        break;
                    }
                }
                if (!bProblem)
                {
                    rBrepFaces.Add(pBrepFace);
                    rOtherFaces.Add(pOtherFace);
                    return;
                }
            }

            // A topology change is detected by comparing the total edge counts of both whole breps
            // before and after MergeCoincidentSurfaces. For example, 12 edges before and 14 after
            // sets the flag.
            IwTArray<IwEdge> pBrepEdges = new IwTArray<IwEdge>();
            IwTArray<IwEdge> pOtherEdges = new IwTArray<IwEdge>();

            IwBrep pBrep = pBrepFace.Brep;
            pBrep.GetEdges(pBrepEdges);
            IwBrep pOtherBrep = pOtherFace.Brep;
            pOtherBrep.GetEdges(pOtherEdges);

            // MergeCoincidentSurfaces fills rBrepFaces and rOtherFaces. ManifoldBoolean reads them
            // as parallel arrays, pairing element k of one with element k of the other.
            m_pTI.MergeCoincidentSurfaces(pBrepFace.Surface, pOtherFace.Surface, rBrepFaces, rOtherFaces);

            IwTArray<IwEdge> pNewBrepEdges = new IwTArray<IwEdge>();
            IwTArray<IwEdge> pNewOtherEdges = new IwTArray<IwEdge>();

            pBrep.GetEdges(pNewBrepEdges);
            pOtherBrep.GetEdges(pNewOtherEdges);

            if (pNewBrepEdges.Size != pBrepEdges.Size)
            {
                rbModifiedTopology = true;
            }
            if (pNewOtherEdges.Size != pOtherEdges.Size)
            {
                rbModifiedTopology = true;
            }
        }

        /// <summary>
        /// Get the flag that determines whether the other operand is kept after a boolean operation
        /// </summary>
        /// <returns>True if the other operand is kept</returns>
        public bool GetKeepOperand()
        {
            return m_bKeepOperand;
        }

        /// <summary>
        /// Get the IwTopologyIntersector pointer that is being used by the IwMerge object
        /// </summary>
        /// <returns>Returns the IwTopologyIntersector object</returns>
        public IwTopologyIntersector TopologyIntersector
        {
            get
            {
                return m_pTI;
            }
        }

        /// <summary>
        /// Query whether the flag from a closed boolean intersection exists
        /// </summary>
        /// <remarks>
        /// This is returns the flag of IwTopologyIntersector that is used to determine if a loop is closed for arg chibbing appliactions.
        /// </remarks>
        /// <returns>Flag indicating whether the operation found a closed loop or not.</returns>
        public bool IsIntersectionLoopClosed()
        {
            // Reflects only the most recent ManifoldBoolean. The flag is set to true after the
            // repair loop and cleared when some common vertex still has exactly one intersection
            // wire attached.
            return m_bClosedIntersection;
        }

        /// <summary>
        /// Copy a faceuse from one brep to another
        /// </summary>
        /// <param name="pFaceuseToMakeInBrep">The faceuse to be copied</param>
        /// <param name="pOptRegion">An optional Region to place the new face in</param>
        /// <remarks>
        /// The faceuse is placed into the Brep this IwMerge operates on
        /// </remarks>
        public void MakeFaceuse(IwFaceuse pFaceuseToMakeInBrep, IwRegion pOptRegion)
        {
            // Copies one faceuse of the other brep into the primary brep. If the face already has
            // a counterpart, only a copy notification is sent. Otherwise a target region is found:
            // the one given, one taken from the radial order of a shared edge, a face holding all
            // the edges, or the region of a classified sample point. The loop vertices and edges
            // are then merged in, and MakeFace builds the face and relates it to its source.
            IwFace pFaceInBrep = (IwFace)m_pTI.GetBrep(pFaceuseToMakeInBrep.Face);
            IwFaceuse pOtherFaceuseInOther = pFaceuseToMakeInBrep.OtherFaceuse;

            // If the mate faceuse lies in the other brep's infinite region and this one does not,
            // the mate is used instead. The faceuse that gets copied is then the side facing the
            // outside of the other brep.
            if (pOtherFaceuseInOther.Shell.Region == m_pTI.m_otherBrep.InfiniteRegion)
            {
                if (pFaceuseToMakeInBrep.Shell.Region != m_pTI.m_otherBrep.InfiniteRegion)
                {
                    pFaceuseToMakeInBrep = pOtherFaceuseInOther;
                }
            }

            // This check runs after the side swap, so the swap only matters for faces that are
            // actually built below.
            if (pFaceInBrep != null)
            {
                //represents a merged coincidnet face or holding face that gets absorbed [as opposed to a patch the encloses a void in the base brep].
                pFaceuseToMakeInBrep.Face.Notify(IwNotifyOperation.CopyNotification, pFaceInBrep, null);
                return;
            }

            IwTArray<IwEdgeuse> pEdgeUses = new IwTArray<IwEdgeuse>();

            IwTArray<IwVertex> pIsolatedVerts = new IwTArray<IwVertex>();
            IwTArray<IwLoopuse> pLoopUses = new IwTArray<IwLoopuse>();
            IwTArray<IwVertexuse> pVertexUses = new IwTArray<IwVertexuse>();
            IwTArray<IwEdgeuse> pEdgeUsesLast = new IwTArray<IwEdgeuse>();

            IwTArray<int> numOfEdgesPerLoop = new IwTArray<int>();


            IwTArray<IwVector3d> vVertices = new IwTArray<IwVector3d>();
            IwTArray<IwVertex> pVertices = new IwTArray<IwVertex>();


            try
            {
                IwRegion pRegion = pOptRegion;

                //
                // We need to find the region to place the new face in.
                // If we already know the planned location of the face then this part of the function is skipped
                //

                // If the target region isn't known at all then search the loops for a known edge into the Brep this IwMerge operates on
                if (pRegion == null)
                {
                    // First strategy. For an edge that already exists in the primary brep,
                    // FindRadialSector is asked where this edgeuse fits. A successful lookup that
                    // returns no faceuse but an edgeuse gives the target region: the region of
                    // that edgeuse's shell.
                    pFaceuseToMakeInBrep.GetEdgeuses(pEdgeUses);

                    for (int i = 0; i < pEdgeUses.Size; i++)
                    {
                        IwEdgeuse pEdgeUse = pEdgeUses[i];
                        IwEdge edge = pEdgeUse.Edge;

                        IwEdge edgeInBrep = (IwEdge)m_pTI.GetBrep(edge);
                        if (edgeInBrep != null)
                        {
                            IwEdgeuse pEdgeUseInBrep;
                            IwFaceuse pFaceUseInBrep;
                            IwStatus status = edgeInBrep.FindRadialSector(pEdgeUse, null, IwOrientationType.SameOrientation, out pEdgeUseInBrep, out pFaceUseInBrep);
                            if (status == IwStatus.IW_SUCCESS && pFaceUseInBrep == null)
                            {
                                if (pEdgeUseInBrep == null)
                                    IwAssert.Fails();

                                pRegion = pEdgeUseInBrep.Shell.Region;
                                break;
                            }
                        }
                    }
                }

                // If a known region can not be found by the process above search the entire faceuse for hints by looking for a face in the result Brep that holds all of its edges.
                if (pRegion == null)
                {
                    pFaceuseToMakeInBrep.GetEdgeuses(pEdgeUses);
                    if (pEdgeUses.Size > 0)
                    {
                        // Second strategy. The face sets of the primary-brep counterparts of all
                        // the edges are intersected. A face present in every set holds all the
                        // edges, so the new face is related to that existing face instead of being
                        // built, and the method returns.
                        IwEdge pEdge = pEdgeUses[0].Edge;

                        IwEdge pEdgeInBrep = m_pTI.GetBrep(pEdge) as IwEdge;
                        if (pEdgeInBrep != null)
                        {
                            IwTArray<IwFace> pFaces = new IwTArray<IwFace>();
                            pEdgeInBrep.GetFaces(pFaces);

                            HashSet<IwFace> hashSet = pFaces.CreateHashSet();

                            // The first edge seeded the set, so its edgeuse is removed before the
                            // rest are intersected. Any edge without a counterpart empties the set
                            // and ends this strategy. RemoveFirst also shortens pEdgeUses for the
                            // sampling step below.
                            pEdgeUses.RemoveFirst();

                            foreach (IwEdgeuse edgeuse in pEdgeUses)
                            {
                                IwEdge pCommonEdge = m_pTI.GetBrep(edgeuse.Edge) as IwEdge;
                                if (pCommonEdge == null)
                                {
                                    hashSet.Clear();
                                    break;
                                }

                                pCommonEdge.GetFaces(pFaces);

                                hashSet.IntersectWith(pFaces);
                            }

                            if (hashSet.Count > 0)
                            {
                                IwFace pKnownFace = null;
                                // HashSet enumeration order is not defined, so when several faces
                                // hold all the edges, which one is related is not fixed.
                                foreach (IwFace face in hashSet)
                                {
                                    pKnownFace = face;
                                    break;
                                }
                                m_pTI.Relate(pKnownFace, pFaceuseToMakeInBrep.Face);
                                return;
                            }
                        }
                    }

                    // Resort to test points on topology that isn't known in the result Brep and classify them.
                    if (pEdgeUses.Size == 0)
                    {
                        // Third strategy. Points are taken from topology not yet in the primary
                        // brep: the unmatched vertices of an edge-free face, or one point on each
                        // unmatched edge curve. They are classified against the primary brep until
                        // one lands inside a region.
                        pFaceuseToMakeInBrep.Face.GetVertices(pIsolatedVerts);

                        if (pIsolatedVerts.Size == 0)
                            IwAssert.Fails();

                        foreach (IwVertex vert in pIsolatedVerts)
                        {
                            if ((IwVertex)m_pTI.GetBrep(vert) == null)
                                vVertices.Add(vert.Point);
                        }
                    }
                    else
                    {
                        for (int i = 0; i < pEdgeUses.Size; i++)
                        {
                            IwEdge pEdge = pEdgeUses[i].Edge;
                            if ((IwEdge)m_pTI.GetBrep(pEdge) == null)
                            {
                                IwCurve pCurve = pEdge.Curve;
                                IwVector3d vVert;
                                IwExtent1d extent = pEdge.Interval;

                                pCurve.EvaluatePoint(extent.Evaluate(0.456789), out vVert);
                                vVertices.Add(vVert);
                            }
                        }
                    }

                    foreach (IwVector3d vert in vVertices)
                    {
                        IwPointClass vertClassification = new IwPointClass();

                        // Editing is switched off during classification and restored in finally,
                        // so the brep's editing state survives even if Point3DClassify throws.
                        bool bEditing = m_pTI.m_brep.EditingEnabled;
                        m_pTI.m_brep.EditingEnabled = false;
                        try
                        {
                            m_pTI.m_brep.Point3DClassify(vert, 0.0, false, ref vertClassification);
                        }
                        finally
                        {
                            m_pTI.m_brep.EditingEnabled = bEditing;
                        }
                        if (vertClassification.PointClass == IwPointClassType.Region)
                        {
                            pRegion = (IwRegion)vertClassification.ObjectUsed;
                            break;
                        }
                    }
                }

                // If no strategy finds a region, the method returns without building the face.
                if (pRegion == null)
                    return;

                // We're done caching the topological relationships we need
                // Proceed to copy the topology and map it directly into the this Brep object.
                //

                pFaceuseToMakeInBrep.GetLoopuses(pLoopUses);

                // The loop data goes to MakeFace as flat lists. Each loop with edges adds its edge
                // count to numOfEdgesPerLoop, while a vertex loop adds its vertex to pVertices
                // instead. For example, loops of 4 and 3 edges give numOfEdgesPerLoop [4, 3] and 7
                // entries in pEdgeUsesLast.
                for (int i = 0; i < pLoopUses.Size; i++)
                {
                    IwLoopuse pFaceLoopUse = pLoopUses[i];

                    pFaceLoopUse.GetEdgeuses(pEdgeUses);

                    if (!pFaceLoopUse.IsVertexLoopuse())
                    {
                        numOfEdgesPerLoop.Add(pEdgeUses.Size);
                    }

                    //
                    // Do deep copy of vertex use. 
                    //

                    pFaceLoopUse.GetVertexuses(pVertexUses);

                    for (int j = 0; j < pVertexUses.Size; j++)
                    {
                        IwVertex pFaceVertex = pVertexUses[j].Vertex;
                        IwVertex pVertexInResultBrep;
                        // Every vertex of the loop is merged so the edges below find their
                        // endpoints through GetBrep. Only the first vertexuse of a vertex loop is
                        // recorded.
                        MergeVertex(pFaceVertex, pRegion, out pVertexInResultBrep);

                        if (j == 0)
                        {
                            if (pFaceLoopUse.IsVertexLoopuse())
                            {
                                pVertices.Add(pVertexInResultBrep);
                            }
                        }
                    }

                    //
                    // Do deep copy of edge use
                    //
                    for (int j = 0; j < pEdgeUses.Size; j++)
                    {
                        IwEdgeuse pFaceEdgeUse = pEdgeUses[j];
                        IwEdge pFaceEdge = pFaceEdgeUse.Edge;

                        IwEdge pEdgeInResultBrep;
                        // MergeEdge returns the existing counterpart or a new wire edge in
                        // pRegion. The orientation for the new edgeuse is then derived by
                        // comparing the source edgeuse's start vertex with the ends of that edge's
                        // primary edgeuse.
                        MergeEdge(pFaceEdgeUse, pRegion, out pEdgeInResultBrep);
                        IwVertex vert1 = pFaceEdgeUse.Vertexuse.Vertex;
                        IwVertex vert2 = pFaceEdge.GetOtherVertex(vert1);

                        IwEdgeuse pEdgeInBrepUse = pEdgeInResultBrep.PrimaryEdgeuse;

                        IwVertex vert3 = pEdgeInBrepUse.Vertexuse.Vertex;
                        IwVertex vert4 = pEdgeInResultBrep.GetOtherVertex(vert3);

                        // Since we are collecting edgeuse separately we need to orient it properly for the non-manifold case of a closed edge when creating it.
                        IwOrientationType orient = IwOrientationType.UnknownOrientation;
                        // A closed edge starts and ends at one vertex, so vertices cannot tell the
                        // direction. Instead, the vector NormalizedEvaluate returns at the source
                        // start, and the negated one at the source end, are each compared with the
                        // vector at the target start; whichever is closer decides between the same
                        // and the reversed orientation.
                        if (vert1 == vert2)
                        {
                            IwVector3d tngt = new IwVector3d();
                            IwVector3d tngtOld = new IwVector3d();
                            IwVector3d tangent = new IwVector3d();
                            IwVector3d tangentNew = new IwVector3d();


                            pFaceEdgeUse.NormalizedEvaluate(0, false, ref tngt, ref tngtOld);
                            pFaceEdgeUse.NormalizedEvaluate(1, false, ref tngt, ref tangent);
                            tangent = -tangent; // Use normal direction at the opposite end to determine where the edgeuse belongs.

                            pEdgeInBrepUse.NormalizedEvaluate(0, false, ref tngt, ref tangentNew);

                            tngtOld.Unitize();
                            tangent.Unitize();
                            tangentNew.Unitize();

                            // For example, dot products of 0.9 against -0.2 keep the target
                            // edgeuse's orientation, while 0.1 against 0.8 reverse it.
                            if (tngtOld.Dot(tangentNew) > tangent.Dot(tangentNew))
                                orient = pEdgeInBrepUse.Orientation;
                            else
                                orient = IwMath.ReverseOrientation(pEdgeInBrepUse.Orientation);
                        }
                        else
                        {
                            // For an open edge, the counterpart of the source start vertex must be
                            // one end of the target edge. The primary start keeps the orientation
                            // and the other end reverses it; anything else asserts.
                            IwVertex pVertexInResultBrep = (IwVertex)m_pTI.GetBrep(vert1);
                            IwAssert.NotNull(pVertexInResultBrep);

                            if (vert3 == pVertexInResultBrep)
                            {
                                orient = pEdgeInBrepUse.Orientation;
                            }
                            else if (vert4 == pVertexInResultBrep)
                            {
                                orient = IwMath.ReverseOrientation(pEdgeInBrepUse.Orientation);
                            }
                            else
                            {
                                IwAssert.Fails();
                            }
                        }

                        IwEdgeuse pEdgeuseOther;
                        IwFaceuse pFaceuseOther;

                        // Find where in the radial order of the edge the new edgeuse is inserted.
                        IwStatus iStatus = pEdgeInResultBrep.FindRadialSector(pFaceEdgeUse, pRegion, orient, out pEdgeuseOther, out pFaceuseOther);
                        if (iStatus != IwStatus.IW_SUCCESS)
                        {
                            // Unable to find the spot where the edgeUse should be inserted relating the face to the existing parent region.
                            // Apply the empty region parameter here to invoke loop search mode
                            pRegion = null;
                            // Once this retry runs, pRegion stays null for all remaining edgeuses
                            // and for the MakeFace call below.
                            iStatus = pEdgeInResultBrep.FindRadialSector(pFaceEdgeUse, pRegion, orient, out pEdgeuseOther, out pFaceuseOther);
                        }

                        if (pEdgeuseOther == null)
                        {
                            IwAssert.Fails();
                        }
                        // pEdgeUsesLast collects, in loop order, the radial neighbour edgeuse
                        // found for each source edgeuse; MakeFace receives these.
                        pEdgeUsesLast.Add(pEdgeuseOther);
                    }
                }

                IwFace pFaceOwner = pFaceuseToMakeInBrep.Face;

                // Copy the surface
                IwSurface pSurface = pFaceOwner.Surface;
                // The surface is shared with an earlier copy only when the primary brep allows
                // composites and a counterpart already exists. Otherwise a new copy is made and
                // related, so later faces on the same source surface can reuse it.
                IwSurface pResultsSurfaceCopy = (IwSurface)m_pTI.GetBrep(pSurface);
                if (pResultsSurfaceCopy == null || !m_pTI.m_brep.MakeComposites)
                {
                    pSurface.Copy(out pResultsSurfaceCopy);
                    IwAssert.NotNull(pResultsSurfaceCopy);
                    m_pTI.Relate(pResultsSurfaceCopy, pSurface);
                }

                IwFace pFaceResultsBrepCopy = null;
                IwRegion pRegionTemp = null;
                // This case covers a faceuse that faces the other brep's outside while its mate
                // does not, being placed in the primary brep's infinite region. Here the infinite
                // region is detached for the MakeFace call and reattached afterwards: in the catch
                // on failure, or after Relate on success.
                if (pRegion == m_pTI.m_brep.InfiniteRegion)
                {
                    if (pFaceuseToMakeInBrep.Shell.Region == m_pTI.m_otherBrep.InfiniteRegion)
                    {
                        if (pFaceuseToMakeInBrep.OtherFaceuse.Shell.Region != m_pTI.m_otherBrep.InfiniteRegion)
                        {
                            pRegionTemp = m_pTI.m_brep.InfiniteRegion;
                            m_pTI.m_brep.SetInfiniteRegion(null);
                        }
                    }
                }

                try
                {
                    IwRegion pRegionCopy;
                    IwShell pShellCopy;

                    m_pTI.m_brep.MakeFace(pRegion, numOfEdgesPerLoop, pEdgeUsesLast, pVertices, pResultsSurfaceCopy, pFaceOwner.UVDomain,
                                                                           pFaceuseToMakeInBrep.Orientation, out pRegionCopy, out pShellCopy, out pFaceResultsBrepCopy);
                }
                catch
                {
                    if (pRegionTemp != null)
                    {
                        m_pTI.m_brep.SetInfiniteRegion(pRegionTemp);
                    }
                    IwAssert.Fails();
                }

                // This relation is what lets the GetBrep check at the top of this method recognise
                // the face as already copied on a later call.
                m_pTI.Relate(pFaceResultsBrepCopy, pFaceOwner);
                if (pRegionTemp != null)
                {
                    m_pTI.m_brep.SetInfiniteRegion(pRegionTemp);
                }

                pFaceOwner.Notify(IwNotifyOperation.CopyNotification, pFaceResultsBrepCopy, null);
            }

            finally
            {
                // The temporary arrays are disposed on every exit path, including the early
                // returns inside the try block.
                pVertices.Dispose();
                pIsolatedVerts.Dispose();

                pEdgeUsesLast.Dispose();
                numOfEdgesPerLoop.Dispose();

                pLoopUses.Dispose();
                pEdgeUses.Dispose();
                pVertexUses.Dispose();

                vVertices.Dispose();
            }
        }

        /// <summary>
        /// Run boolean operation without closing open intersection loops
        /// </summary>
        /// <param name="eOperation">Boolean operation type.</param>
        /// <param name="rpResult">The result Brewp from the operation</param>
        public void NonManifoldBoolean(IwBooleanOperationType eOperation, out IwBrep rpResult)
        {
            // Runs ManifoldBoolean with m_bManifold cleared, which skips closing open loops and
            // FixGaps and forces shells and regions to be rebuilt afterwards. The previous flag is
            // restored in finally, but m_lIntersectLaminaEdges stays at 1 after the call.
            bool bManifold = m_bManifold;
            m_bManifold = false;

            try
            {
                m_pTI.m_lIntersectLaminaEdges = 1; // for criss cross disjoint pairs
                ManifoldBoolean(eOperation, out rpResult);
            }
            finally
            {
                m_bManifold = bManifold;
            }
        }

        /// <summary>
        /// Run boolean operation
        /// </summary>
        /// <param name="eOperation">Boolean operation type.</param>
        /// <param name="rpResult">The result Brewp from the operation</param>
        public void ManifoldBoolean(IwBooleanOperationType eOperation, out IwBrep rpResult)
        {
            // Order of work: enable editing, intersect and relate, repair dangling intersection
            // vertices, classify faces around the common edges, classify the remaining faces by
            // point containment, handle wires, copy the kept other faces, delete the rejected
            // faces, rebuild regions and post-process. rpResult is assigned only near the end, so
            // it stays null if anything throws before then.
            rpResult = null;

            // The original editing flags are saved so the finally block can restore them. The
            // other brep's flag is restored only if that brep has not been nulled by the
            // imprinting path.
            bool bEditingInBrep = m_pTI.m_brep.EditingEnabled;
            bool bEditingOtherBrep = m_pTI.m_otherBrep.EditingEnabled;

            m_pTI.m_brep.EditingEnabled = true;
            m_pTI.m_otherBrep.EditingEnabled = true;


            IwTArray<IwFace> pFacesRemaining = new IwTArray<IwFace>(256);
            IwTArray<int> pNumFacesRemainingPerLoop = new IwTArray<int>();
            IwTArray<IwFace> pOtherFacesRemaining = new IwTArray<IwFace>(256);
            IwTArray<int> pNumOtherFacesRemainingPerLoop = new IwTArray<int>();


            IwTArray<IwFace> pFacesKept = new IwTArray<IwFace>();
            IwTArray<IwFace> pOtherFacesKept = new IwTArray<IwFace>();
            IwTArray<IwFace> pFacesDeleted = new IwTArray<IwFace>();
            IwTArray<IwFace> pOtherFacesDeleted = new IwTArray<IwFace>();
            IwTArray<IwFace> faceList = new IwTArray<IwFace>(32);

            // Scratch arrays come from shared recycle bins and are handed back in finally, so they
            // must not be kept beyond this call.
            IwTArray<IwEdge> x_commonEdgesInBrep1 = IwEdge.Bin.RecycleArray();
            IwTArray<IwEdge> x_commonEdgesInBrep2 = IwEdge.Bin.RecycleArray();
            IwTArray<IwEdgeuse> x_edgeuses = IwEdgeuse.Bin.RecycleArray();
            IwTArray<IwFace> x_facesKeptInBrep = IwFace.Bin.RecycleArray();
            IwTArray<IwFace> x_facesKeptInOther = IwFace.Bin.RecycleArray();
            IwTArray<IwVertex> x_vertices = IwVertex.Bin.RecycleArray();
            IwTArray<IwEdge> x_edges = IwEdge.Bin.RecycleArray();


            try
            {
                // With MakeComposites on, MergeEdge and MakeFaceuse may reuse a counterpart curve
                // or surface found through GetBrep instead of copying it.
                m_pTI.m_brep.MakeComposites = true;
                m_pTI.m_otherBrep.MakeComposites = true;

                // Every later step reads the relationships between the two breps through m_pTI
                // (GetOther, GetBrep, GetCommonEdges, GetCommonVertices), so this call must come
                // first.
                m_pTI.IntersectInsertRelate();

                bool bModified = false;

                int numLoops = 0;
                // The outer loop repeats classification whenever FixFoundFaceCoincidence changes
                // the topology, for at most 10 passes. If the tenth pass also asks for a restart,
                // the loop exits with the lists as the last, partly finished pass left them.
                while (bModified == false)
                {
                    ++numLoops;
                    if (numLoops > 10)
                        break;

                    // Each pass starts by removing the face relationships recorded for kept and
                    // deleted faces in the previous pass, so GetOther does not return stale face
                    // pairs, and then clears all the lists.
                    bModified = true;

                    // Clear the face relationships of a previous pass.
                    foreach (IwFace face in pFacesKept)
                    {
                        IwFace otherFace = (IwFace)m_pTI.GetOther(face);
                        if (otherFace != null)
                            m_pTI.RemoveRelationship(face, otherFace);
                    }

                    foreach (IwFace face in pFacesDeleted)
                    {
                        IwFace otherFace = (IwFace)m_pTI.GetOther(face);
                        if (otherFace != null)
                            m_pTI.RemoveRelationship(face, otherFace);
                    }

                    pFacesKept.ReSet();
                    pOtherFacesKept.ReSet();
                    pFacesDeleted.ReSet();
                    pOtherFacesDeleted.ReSet();
                    faceList.ReSet();

                    bool bChangedIntersection = false;

                    int iPass = 0;
                    // The inner repair loop is also capped at 10 passes. It restarts whenever
                    // closing a loop, re-intersecting at a vertex, a topology deletion or FixGaps
                    // changes the intersection.
                    while (bChangedIntersection == false)
                    {
                        ++iPass;
                        if (iPass > 10)
                            break;

                        bChangedIntersection = true;
                        // Marking restarts on every pass before the common edges and vertices are
                        // marked again. Classification later skips any face whose IsMarked is
                        // true.
                        m_pTI.m_brep.InfiniteRegion.NewMark();

                        m_pTI.GetCommonEdges(m_vCommonEdgesInBrepWhereDangling, m_vCommonEdgesInOtherwhereDangling);
                        for (int i = 0; i < m_vCommonEdgesInBrepWhereDangling.Size; i++)
                        {
                            IwEdge pEdgeInBrep = m_vCommonEdgesInBrepWhereDangling[i];
                            IwEdge pEdgeInOther = m_vCommonEdgesInOtherwhereDangling[i];

                            pEdgeInBrep.Mark();
                            pEdgeInOther.Mark();
                        }

                        m_pTI.GetCommonVertices(m_vCommonVerticesInBrepWhereDangling, m_vCommonVerticesInOtherWhereDangling);

                        for (int i = 0; i < m_vCommonVerticesInBrepWhereDangling.Size; i++)
                        {
                            IwVertex pVertexInBrep = m_vCommonVerticesInBrepWhereDangling[i];
                            IwVertex pVertexInOther = m_vCommonVerticesInOtherWhereDangling[i];

                            pVertexInBrep.Mark();
                            pVertexInOther.Mark();

                            pVertexInBrep.GetEdges(x_edges);

                            // A vertex is a dangling end when exactly one intersection wire
                            // reaches it. Each edge with a counterpart counts once, and a closed
                            // edge counts once more. A vertex in the middle of a loop therefore
                            // counts two, and so does a vertex whose only intersection edge is
                            // closed.
                            int numWiresAttached = 0; // This is the number of candidates for repair
                            bool bHasLaminaEdges = false;

                            for (int j = 0; j < x_edges.Size; j++)
                            {
                                IwEdge pEdge = x_edges[j];

                                if (pEdge.IsLamina() == true)
                                {
                                    bHasLaminaEdges = true;
                                }

                                if (m_pTI.GetOther(pEdge) != null)
                                    ++numWiresAttached;

                                if (pEdge.IsClosed() == true)
                                    ++numWiresAttached;
                            }

                            if (numWiresAttached == 1 && bHasLaminaEdges == false)
                            {
                                bool bClosedIntersectionLoop = false;

                                m_pTI.m_bTopologyDeleted = false;

                                // In manifold mode the loop is first closed from this vertex. Only
                                // if that fails are the two breps re-intersected at the matched
                                // vertex pair.
                                if (bHasLaminaEdges == false && m_bManifold)
                                {
                                    m_pTI.CloseIntersectionLoop(pVertexInBrep, out bClosedIntersectionLoop);
                                    if (bClosedIntersectionLoop == false)
                                        m_pTI.ReIntersectAtVertex(pVertexInBrep, pVertexInOther, out bClosedIntersectionLoop);
                                }

                                // Success, or any deleted topology, makes the common edge and
                                // vertex lists out of date, so the scan stops and the repair pass
                                // starts over.
                                if (bClosedIntersectionLoop == true || m_pTI.m_bTopologyDeleted == true)
                                {
                                    bChangedIntersection = false;
                                    break;
                                }

                                // Vertices that remain dangling are gathered; FixGaps is called
                                // only when there are at least two of them.
                                x_vertices.Add(pVertexInBrep);
                            }
                        }

                        if (bChangedIntersection == true)
                        {
                            if (x_vertices.Size > 1 && m_bManifold)
                            {
                                bool bModifiedCommonEdges;
                                m_pTI.FixGaps(x_vertices, out bModifiedCommonEdges);
                                if (bModifiedCommonEdges)
                                {
                                    bChangedIntersection = false;
                                    x_vertices.ReSet();
                                }
                            }
                        }
                    }

                    // After repair, the closed-loop flag is recomputed with the same one-wire test
                    // but without the lamina exclusion. A lamina vertex with a single wire
                    // therefore also makes IsIntersectionLoopClosed return false.
                    m_bClosedIntersection = true;

                    // we need to update this because there might be more intersections between the broken up edges.
                    m_pTI.GetCommonVertices(m_vCommonVerticesInBrepWhereDangling, m_vCommonVerticesInOtherWhereDangling);

                    for (int i = 0; i < m_vCommonVerticesInBrepWhereDangling.Size; i++)
                    {
                        IwVertex pVertexInBrep = m_vCommonVerticesInBrepWhereDangling[i];

                        pVertexInBrep.GetEdges(x_edges);

                        int numWiresAttached = 0;
                        for (int j = 0; j < x_edges.Size; j++)
                        {
                            IwEdge pEdge = x_edges[j];

                            if (m_pTI.GetOther(pEdge) != null)
                                ++numWiresAttached;

                            if (pEdge.IsClosed() == true)
                                ++numWiresAttached;
                        }
                        if (numWiresAttached == 1)
                        {
                            m_bClosedIntersection = false;
                            break;
                        }
                    }

                    // Imprinting stops after intersection and repair: no faces are classified or
                    // removed and rpResult stays null. The other brep is disposed and its
                    // reference cleared unless it is kept.
                    if (m_bImprinting == true && m_bKeepOperand == false)
                    {
                        m_pTI.m_otherBrep.Dispose();
                        m_pTI.m_otherBrep = null;

                        return;
                    }

                    // For a partial merge, faces of the other brep whose surface is outside the
                    // intersector's subset are marked. Classification skips marked faces, so those
                    // faces are never added to the kept list. pOtherFacesDeleted is only borrowed
                    // here and is cleared again.
                    if (eOperation == IwBooleanOperationType.PartialMerge)
                    {
                        m_pTI.m_otherBrep.GetFaces(pOtherFacesDeleted);
                        for (int i = 0; i < pOtherFacesDeleted.Size; i++)
                        {
                            IwFace face = pOtherFacesDeleted[i];
                            IwSurface s = face.Surface;
                            if (m_pTI.m_pSubset != null)
                            {
                                if (!m_pTI.m_pSubset.ContainsKey(s))
                                {
                                    face.Mark();
                                }
                            }
                        }
                        pOtherFacesDeleted.ReSet();
                    }

                    m_pTI.GetCommonEdges(m_vCommonEdgesInBrepWhereDangling, m_vCommonEdgesInOtherwhereDangling);
                    m_pTI.GetCommonVertices(m_vCommonVerticesInBrepWhereDangling, m_vCommonVerticesInOtherWhereDangling);

                    // Classify the faces around the edges shared by both objects.
                    for (int i = 0; i < m_vCommonEdgesInBrepWhereDangling.Size; i++)
                    {
                        // The two common-edge arrays are parallel: element i of each is the same
                        // intersection edge in the primary and the other brep.
                        IwEdge pEdgeInBrep = m_vCommonEdgesInBrepWhereDangling[i];
                        IwEdge pEdgeInOther = m_vCommonEdgesInOtherwhereDangling[i];

                        pEdgeInBrep.GetEdgeuses(x_edgeuses);

                        for (int j = 0; j < x_edgeuses.Size; j++)
                        {
                            IwEdgeuse pEdgeuse = x_edgeuses[j];
                            // j advances a second time inside the body, so only edgeuses at even
                            // indices 0, 2, 4 and so on are examined.
                            ++j;

                            if (pEdgeuse.IsShellEdgeuse() == true)
                                continue;

                            IwFace pFace = pEdgeuse.Face;
                            if (pFace.IsMarked())
                                continue;

                            IwEdgeuse pEdgeuseOnFaceInOtherSameOrientation;
                            IwFaceuse pFaceuseInOther;
                            // The result picks the branch. A faceuse found in the other brep leads
                            // to pairwise face classification. No faceuse but an edgeuse leads to
                            // classifying the whole patch by that edgeuse's region. Neither fails
                            // an assertion.
                            IwStatus status = pEdgeInOther.FindRadialSector(pEdgeuse, null, IwOrientationType.SameOrientation, out pEdgeuseOnFaceInOtherSameOrientation, out pFaceuseInOther);
                            if (status != IwStatus.IW_SUCCESS)
                                continue;

                            if (pFaceuseInOther != null)
                            {
                                IwShell otherShellCommonEdge = pFaceuseInOther.Shell;           // Known inbound shell of other preop brep
                                IwRegion otherOppositeRegionOfCmnEdge = pFaceuseInOther.OtherFaceuse.Shell.Region; // Known inbound region of other brep
                                IwRegion otherInRegion = otherShellCommonEdge.Region;

                                IwShell shellInBrepCommonEdge = pEdgeuse.Shell;                 // Known outbound shell of opposing preop brep
                                IwRegion oppositeRegionOfCmnEdge = pEdgeuse.Mate.Shell.Region; // Known outbound region

                                IwRegion brepInRegion = shellInBrepCommonEdge.Region;

                                bool bSameOrientation = false; // Determines whether faces that vertex exists in at the end of the loop should do the same.
                                bool bOppositeOrientFor1v = false;
                                // bOppositeOrientFor1v is set when either face has the same region
                                // on both of its sides, or when the inner regions agree in void
                                // state but the opposite regions do not. bSameOrientation is set
                                // when both the inner pair and the opposite pair agree in void
                                // state.
                                if (brepInRegion == oppositeRegionOfCmnEdge || otherInRegion == otherOppositeRegionOfCmnEdge)
                                {
                                    bOppositeOrientFor1v = true; // SWAP
                                }

                                // Examples: inner regions both solid and opposite regions both
                                // void give bSameOrientation. Inner regions both solid but only
                                // one opposite region solid give bOppositeOrientFor1v. Inner
                                // regions that differ in void state leave both flags false, unless
                                // a face has the same region on both sides.
                                if (otherInRegion.IsVoidRegion == brepInRegion.IsVoidRegion)
                                {
                                    if (otherOppositeRegionOfCmnEdge.IsVoidRegion != oppositeRegionOfCmnEdge.IsVoidRegion)
                                    {
                                        bOppositeOrientFor1v = true; // SWAP
                                    }
                                    else
                                    {
                                        bSameOrientation = true;
                                    }
                                }

                                IwFace pFaceInOther = pFaceuseInOther.Face;
                                if (!pFaceInOther.IsMarked())
                                {
                                    bool bModifiedTopology;
                                    // The pair may expand into several matched pairs once
                                    // coincident surfaces are merged. If that merge changed the
                                    // edge counts, the rest of this edge and all remaining common
                                    // edges are abandoned and the outer loop runs again.
                                    FixFoundFaceCoincidence(pFace, pFaceInOther, x_facesKeptInBrep, x_facesKeptInOther, out bModifiedTopology);

                                    if (bModifiedTopology)
                                    {
                                        bModified = false; // signal that we need to re-intersect the topology like 2-way imprinting
                                        break;             // die before we process this bogus topology
                                    }

                                    if (eOperation == IwBooleanOperationType.ExtractSeparate)
                                    {
                                        // ExtractSeparate records each group as a count plus a run
                                        // of faces appended to pFacesRemaining; the extraction
                                        // step at the end splits the list back up using those
                                        // counts.
                                        pFacesRemaining.Append(x_facesKeptInBrep);
                                        pNumFacesRemainingPerLoop.Add(x_facesKeptInBrep.Size);
                                    }

                                    for (int k = 0; k < x_facesKeptInBrep.Size; k++)
                                    {
                                        pFace = x_facesKeptInBrep[k];
                                        pFaceInOther = x_facesKeptInOther[k];

                                        // A pair is taken only when neither face is marked yet.
                                        // Marking both faces stops the pair from being classified
                                        // again from another common edge.
                                        if (!pFace.IsMarked())
                                        {
                                            if (!pFaceInOther.IsMarked())
                                            {
                                                // Because of this relation, MakeFaceuse later finds
                                                // the primary face through GetBrep and only sends a
                                                // notification for a kept coincident pair, instead
                                                // of building a duplicate face.
                                                m_pTI.Relate(pFace, pFaceInOther); // for GetOther()
                                                pFace.Mark();
                                                pFaceInOther.Mark();

                                                // Rules for a coincident pair: union and
                                                // intersection keep it when either flag is set.
                                                // Difference deletes it only with bSameOrientation
                                                // set and the swap flag clear. Both merge types keep
                                                // every pair. The primary face and the other face
                                                // always land in the same list.
                                                switch (eOperation)
                                                {
                                                    case IwBooleanOperationType.Union:
                                                    case IwBooleanOperationType.Intersection:
                                                        {
                                                            if (bSameOrientation || bOppositeOrientFor1v)
                                                            {
                                                                pFacesKept.Add(pFace);
                                                                pOtherFacesKept.Add(pFaceInOther);
                                                            }
                                                            else
                                                            {
                                                                pFacesDeleted.Add(pFace);
                                                                pOtherFacesDeleted.Add(pFaceInOther);
                                                            }
                                                        }
                                                        break;
                                                    case IwBooleanOperationType.Difference:
                                                        {
                                                            if (bSameOrientation && !bOppositeOrientFor1v)
                                                            {
                                                                pFacesDeleted.Add(pFace);
                                                                pOtherFacesDeleted.Add(pFaceInOther);
                                                            }
                                                            else
                                                            {
                                                                pFacesKept.Add(pFace);
                                                                pOtherFacesKept.Add(pFaceInOther);
                                                            }
                                                        }
                                                        break;
                                                    case IwBooleanOperationType.Merge:
                                                    case IwBooleanOperationType.PartialMerge:
                                                        {
                                                            pFacesKept.Add(pFace);
                                                            pOtherFacesKept.Add(pFaceInOther);
                                                        }
                                                        break;
                                                    default:
                                                        break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // This is another outstanding case where we've got two faces criss cross to each other, but the binormals don't cross because the surfaces are tangent or outwardly curved
                                if (pEdgeuseOnFaceInOtherSameOrientation != null)
                                {
                                    // With no coincident face, CollectFaces gathers the faces
                                    // reached from this face, and the whole group is classified at
                                    // once by whether the other brep's region at this edge is
                                    // void. A merge callback, when set, makes that decision
                                    // instead.
                                    IwTopologyTraverser walker = new IwTopologyTraverser();
                                    IwFace faceInBrepPtr = pEdgeuse.Face;

                                    walker.CollectFaces(faceInBrepPtr, faceList);

                                    if (eOperation == IwBooleanOperationType.ExtractSeparate)
                                    {
                                        pFacesRemaining.Append(faceList);
                                        pNumFacesRemainingPerLoop.Add(faceList.Size);
                                    }

                                    IwRegion otherRegionOfFace = pEdgeuseOnFaceInOtherSameOrientation.Shell.Region;

                                    if (m_pMergeCallback != null)
                                    {
                                        bool bInOtherVoid = m_pMergeCallback.IsInOtherVoidRegion(pEdgeuse, pEdgeuseOnFaceInOtherSameOrientation);
                                        m_pMergeCallback.BrepSelectFaces(eOperation, m_pTI.m_brep, bInOtherVoid, pFacesKept, pFacesDeleted, faceList);
                                    }
                                    else
                                    {
                                        // Default rules for primary faces: union and difference
                                        // keep faces that lie in a void region of the other brep
                                        // and drop those inside its solid, intersection does the
                                        // opposite, and both merge types keep everything.
                                        switch (eOperation)
                                        {
                                            case IwBooleanOperationType.Union:
                                            case IwBooleanOperationType.Difference:
                                                {
                                                    if (otherRegionOfFace.IsVoidRegion == true)
                                                    {
                                                        pFacesKept.Append(faceList);
                                                    }
                                                    else
                                                    {
                                                        pFacesDeleted.Append(faceList);
                                                    }
                                                }
                                                break;
                                            case IwBooleanOperationType.Intersection:
                                                {
                                                    if (otherRegionOfFace.IsVoidRegion == true)
                                                    {
                                                        pFacesDeleted.Append(faceList);
                                                    }
                                                    else
                                                    {
                                                        pFacesKept.Append(faceList);
                                                    }
                                                }
                                                break;
                                            case IwBooleanOperationType.Merge:
                                            case IwBooleanOperationType.PartialMerge:
                                                {
                                                    pFacesKept.Append(faceList);
                                                }
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                }
                                else
                                {
                                    IwAssert.Fails();
                                }
                            }
                        }

                        // A restart request from the primary-side scan skips the other-side scan
                        // of this edge and all remaining edges.
                        if (bModified == false)
                            break; // we need to re-intersect the topology like 2-way imprinting

                        // The same classification is repeated from the other brep's edgeuses, so
                        // faces touching the common edge only on the other side are also paired.
                        // The primary face is still passed first to FixFoundFaceCoincidence.
                        pEdgeInOther.GetEdgeuses(x_edgeuses);

                        for (int j = 0; j < x_edgeuses.Size; j++)
                        {
                            IwEdgeuse pEdgeuse = x_edgeuses[j];
                            // As above, only edgeuses at even indices are examined.
                            ++j;

                            if (pEdgeuse.IsShellEdgeuse() == true)
                                continue;

                            IwFace pFace = pEdgeuse.Face;
                            if (pFace.IsMarked())
                                continue;

                            IwEdgeuse pEdgeuseInBrepSameOrientation;
                            IwFaceuse pFaceuseInBrepSameOrientation;
                            IwStatus status = pEdgeInBrep.FindRadialSector(pEdgeuse, null, IwOrientationType.SameOrientation, out pEdgeuseInBrepSameOrientation, out pFaceuseInBrepSameOrientation);
                            if (status != IwStatus.IW_SUCCESS)
                                continue;

                            if (pFaceuseInBrepSameOrientation != null)
                            {
                                IwShell brepShellCommonEdge = pFaceuseInBrepSameOrientation.Shell;           // Known inbound shell of brep
                                IwRegion brepOppositeRegionOfCmnEdge = pFaceuseInBrepSameOrientation.OtherFaceuse.Shell.Region; // Known inbound region of brep
                                IwRegion brepInRegion = brepShellCommonEdge.Region;

                                IwShell otherShellCommonEdge = pEdgeuse.Shell;                 // Known outbound shell of Other object
                                IwRegion otherOppositeRegionOfCmnEdge = pEdgeuse.Mate.Shell.Region; // Known outbound region

                                IwRegion otherInRegion = otherShellCommonEdge.Region;

                                bool bSameOrientation = false;		// Determines whether faces that vertex exists in at the end of the loop should do the same.
                                bool bOppositeOrientFor1v = false;
                                if (brepInRegion == brepOppositeRegionOfCmnEdge || otherInRegion == otherOppositeRegionOfCmnEdge)
                                {
                                    bOppositeOrientFor1v = true; // SWAP
                                }

                                if (otherInRegion.IsVoidRegion == brepInRegion.IsVoidRegion)
                                {
                                    if (otherOppositeRegionOfCmnEdge.IsVoidRegion != brepOppositeRegionOfCmnEdge.IsVoidRegion)
                                    {
                                        bOppositeOrientFor1v = true; // SWAP
                                    }
                                    else
                                    {
                                        bSameOrientation = true;
                                    }
                                }

                                IwFace pFaceInBrep = pFaceuseInBrepSameOrientation.Face;
                                if (!pFaceInBrep.IsMarked())
                                {
                                    bool bModifiedTopology;
                                    FixFoundFaceCoincidence(pFaceInBrep, pFace, x_facesKeptInBrep, x_facesKeptInOther, out bModifiedTopology);

                                    if (bModifiedTopology)
                                    {
                                        bModified = false; // signal that we need to re-intersect the topology like 2-way imprinting
                                        break;             // die before we process this bogus topology
                                    }

                                    if (eOperation == IwBooleanOperationType.ExtractSeparate)
                                    {
                                        pFacesRemaining.Append(x_facesKeptInBrep);
                                        pNumFacesRemainingPerLoop.Add(x_facesKeptInBrep.Size);
                                    }

                                    for (int k = 0; k < x_facesKeptInBrep.Size; k++)
                                    {
                                        pFaceInBrep = x_facesKeptInBrep[k];
                                        pFace = x_facesKeptInOther[k];

                                        if (!pFaceInBrep.IsMarked())
                                        {
                                            if (!pFace.IsMarked())
                                            {
                                                m_pTI.Relate(pFaceInBrep, pFace); // for GetOther()
                                                pFaceInBrep.Mark();
                                                pFace.Mark();

                                                switch (eOperation)
                                                {
                                                    case IwBooleanOperationType.Union:
                                                    case IwBooleanOperationType.Intersection:
                                                        {
                                                            if (bSameOrientation || bOppositeOrientFor1v)
                                                            {
                                                                pFacesKept.Add(pFaceInBrep);
                                                                pOtherFacesKept.Add(pFace);
                                                            }
                                                            else
                                                            {
                                                                pFacesDeleted.Add(pFaceInBrep);
                                                                pOtherFacesDeleted.Add(pFace);
                                                            }
                                                        }
                                                        break;
                                                    case IwBooleanOperationType.Difference:
                                                        {
                                                            if (bSameOrientation && !bOppositeOrientFor1v)
                                                            {
                                                                pFacesDeleted.Add(pFaceInBrep);
                                                                pOtherFacesDeleted.Add(pFace);
                                                            }
                                                            else
                                                            {
                                                                pFacesKept.Add(pFaceInBrep);
                                                                pOtherFacesKept.Add(pFace);
                                                            }
                                                        }
                                                        break;
                                                    case IwBooleanOperationType.Merge:
                                                    case IwBooleanOperationType.PartialMerge:
                                                        {
                                                            pFacesKept.Add(pFaceInBrep);
                                                            pOtherFacesKept.Add(pFace);
                                                        }
                                                        break;
                                                    default:
                                                        break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // This is another outstanding case where we've got two faces criss cross to each other, but the binormals don't cross because the surfaces are tangent or outwardly curved
                                if (pEdgeuseInBrepSameOrientation != null)
                                {
                                    IwTopologyTraverser walker = new IwTopologyTraverser();
                                    IwFace pFaceInOtherPtr = pEdgeuse.Face;

                                    walker.CollectFaces(pFaceInOtherPtr, faceList);
                                    if (eOperation == IwBooleanOperationType.ExtractSeparate)
                                    {
                                        pOtherFacesRemaining.Append(faceList);
                                        pNumOtherFacesRemainingPerLoop.Add(faceList.Size);
                                    }

                                    IwRegion brepRegionOfFace = pEdgeuseInBrepSameOrientation.Shell.Region;

                                    if (m_pMergeCallback != null)
                                    {
                                        bool bInOtherVoid = m_pMergeCallback.IsInOtherVoidRegion(pEdgeuse, pEdgeuseInBrepSameOrientation);

                                        m_pMergeCallback.OtherSelectFaces(eOperation, m_pTI.m_otherBrep, bInOtherVoid, pOtherFacesKept, pOtherFacesDeleted, faceList);
                                    }
                                    else
                                    {
                                        // The rules for other-brep faces differ from the primary
                                        // side for difference: other faces inside the primary
                                        // solid are kept and those in its void are dropped. Union
                                        // keeps other faces in the primary's void, and
                                        // intersection keeps those inside it.
                                        switch (eOperation)
                                        {
                                            case IwBooleanOperationType.Union:
                                                {
                                                    if (brepRegionOfFace.IsVoidRegion == true)
                                                    {
                                                        pOtherFacesKept.Append(faceList);
                                                    }
                                                    else
                                                    {
                                                        pOtherFacesDeleted.Append(faceList);
                                                    }
                                                }
                                                break;
                                            case IwBooleanOperationType.Intersection:
                                            case IwBooleanOperationType.Difference:
                                                {
                                                    if (brepRegionOfFace.IsVoidRegion == true)
                                                    {
                                                        pOtherFacesDeleted.Append(faceList);
                                                    }
                                                    else
                                                    {
                                                        pOtherFacesKept.Append(faceList);
                                                    }
                                                }
                                                break;
                                            case IwBooleanOperationType.Merge:
                                            case IwBooleanOperationType.PartialMerge:
                                                {
                                                    pOtherFacesKept.Append(faceList);
                                                }
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                }
                                else
                                {
                                    IwAssert.Fails();
                                }
                            }
                        }

                        if (bModified == false)
                            break; // we need to re-intersect the topology like 2-way imprinting
                    }
                }

                // Faces not reached from any common edge are classified here. Both merge types
                // keep each unmarked face directly. Other operations collect the face's group and
                // classify the whole group from one sample point.
                IwTArray<IwFace> brepFaces = new IwTArray<IwFace>();
                IwTArray<IwFace> otherFaces = new IwTArray<IwFace>();
                IwTArray<IwFace> otherFacesInBrepRegion = new IwTArray<IwFace>();
                m_pTI.m_brep.GetFaces(brepFaces);
                for (int i = 0; i < brepFaces.Size; i++)
                {
                    IwFace brepFace = brepFaces[i];
                    if (brepFace.IsMarked() == false)
                    {
                        if (eOperation == IwBooleanOperationType.PartialMerge || eOperation == IwBooleanOperationType.Merge)
                        {
                            pFacesKept.Add(brepFace);
                        }
                        else
                        {
                            IwTopologyTraverser walker = new IwTopologyTraverser(); // find the whole island and keep it.
                            walker.CollectFaces(brepFace, faceList);

                            // Try to determine if these connected faces are to be retained or removed.
                            if (eOperation == IwBooleanOperationType.ExtractSeparate)
                            {
                                pFacesRemaining.Append(faceList);
                                pNumFacesRemainingPerLoop.Add(faceList.Size);
                            }
                            else
                            {
                                IwVector3d pt = new IwVector3d();

                                // The sample point is taken on the face's first edge, or at its
                                // first vertex when the face has no edges. An edge-free sphere or
                                // torus face is first matched against a coincident face of the
                                // other brep and, if one is found, classified like a coincident
                                // pair.
                                brepFace.GetEdges(x_commonEdgesInBrep1);
                                if (x_commonEdgesInBrep1.Size == 0)
                                {
                                    IwTArray<IwFace> facesInOther = new IwTArray<IwFace>();
                                    m_pTI.m_otherBrep.GetFaces(facesInOther);
                                    IwFace faceInOther;
                                    if (FindCoincidentNoEdgeFace(brepFace, facesInOther, out faceInOther))
                                    {
                                        brepFace.Mark();
                                        faceInOther.Mark();
                                        m_pTI.Relate(brepFace, faceInOther);
                                        IwFaceuse brepFaceuseUp = brepFace.UpwardFaceuse;
                                        IwFaceuse otherFaceuseUp = faceInOther.UpwardFaceuse;
                                        IwShell brepShellUp = brepFaceuseUp.Shell;
                                        IwRegion brepRegionInUp = brepFaceuseUp.OtherFaceuse.Shell.Region;
                                        IwRegion brepRegionUp = brepShellUp.Region;
                                        IwShell otherShellUp = otherFaceuseUp.Shell;
                                        IwRegion otherRegionInUp = otherFaceuseUp.OtherFaceuse.Shell.Region;
                                        IwRegion otherRegionUp = otherShellUp.Region;
                                        bool bSameOrientation = false; // Determines whether faces that vertex exists in at the end of the loop should do the same.
                                        bool bOppositeOrientFor1v = false;
                                        if (brepRegionUp == brepRegionInUp || otherRegionUp == otherRegionInUp)
                                        {
                                            bOppositeOrientFor1v = true; // SWAP
                                        }
                                        if (brepRegionUp.IsVoidRegion == otherRegionUp.IsVoidRegion)
                                        {
                                            if (otherRegionInUp.IsVoidRegion != brepRegionInUp.IsVoidRegion)
                                            {
                                                bOppositeOrientFor1v = true; // SWAP
                                            }
                                            else
                                            {
                                                bSameOrientation = true;
                                            }
                                        }

                                        switch (eOperation)
                                        {
                                            case IwBooleanOperationType.Union:
                                            case IwBooleanOperationType.Intersection:
                                                {
                                                    if (bSameOrientation || bOppositeOrientFor1v)
                                                    {
                                                        pFacesKept.Add(brepFace);
                                                        pOtherFacesKept.Add(faceInOther);
                                                    }
                                                    else
                                                    {
                                                        pFacesDeleted.Add(brepFace);
                                                        pOtherFacesDeleted.Add(faceInOther);
                                                    }
                                                }
                                                break;
                                            case IwBooleanOperationType.Difference:
                                                {
                                                    if (bSameOrientation && !bOppositeOrientFor1v)
                                                    {
                                                        pFacesDeleted.Add(brepFace);
                                                        pOtherFacesDeleted.Add(faceInOther);
                                                    }
                                                    else
                                                    {
                                                        pFacesKept.Add(brepFace);
                                                        pOtherFacesKept.Add(faceInOther);
                                                    }
                                                }
                                                break;
                                            case IwBooleanOperationType.Merge:
                                            case IwBooleanOperationType.PartialMerge:
                                                {
                                                    pFacesKept.Add(brepFace);
                                                    pOtherFacesKept.Add(faceInOther);
                                                }
                                                break;
                                            default:
                                                break;
                                        }
                                        // The pair is already classified, so point classification
                                        // is skipped for this face.
                                        continue;
                                    }

                                    IwTArray<IwVertex> vertexs = new IwTArray<IwVertex>();
                                    brepFace.GetVertices(vertexs);

                                    if (vertexs.Size == 0)
                                        IwAssert.Fails();
                                    pt = vertexs[0].Point;
                                }
                                else
                                {
                                    IwEdge edge = x_commonEdgesInBrep1[0];
                                    IwCurve pCurve = edge.Curve;
                                    IwExtent1d extent = edge.Interval;
                                    pCurve.EvaluatePoint(extent.Evaluate(0.45678), out pt);
                                }

                                IwPointClass ptClassification = new IwPointClass();
                                // Editing is set back to true rather than to a saved value. That
                                // matches the state ManifoldBoolean set on entry.
                                m_pTI.m_otherBrep.EditingEnabled = false;
                                try
                                {
                                    m_pTI.m_otherBrep.Point3DClassify(pt, 1e-12, false, ref ptClassification);
                                }
                                finally
                                {
                                    m_pTI.m_otherBrep.EditingEnabled = true;
                                }

                                // Any classification result other than a region fails an
                                // assertion.
                                if (ptClassification.PointClass != IwPointClassType.Region)
                                    IwAssert.Fails();

                                IwRegion pOtherReg = (IwRegion)ptClassification.ObjectUsed;

                                switch (eOperation)
                                {
                                    case IwBooleanOperationType.Union:
                                    case IwBooleanOperationType.Difference:
                                        {
                                            if (pOtherReg.IsVoidRegion == true)
                                            {
                                                pFacesKept.Append(faceList);
                                            }
                                            else
                                            {
                                                pFacesDeleted.Append(faceList);
                                            }
                                        }
                                        break;
                                    case IwBooleanOperationType.Intersection:
                                        {
                                            if (pOtherReg.IsVoidRegion == true)
                                            {
                                                pFacesDeleted.Append(faceList);
                                            }
                                            else
                                            {
                                                pFacesKept.Append(faceList);
                                            }
                                        }
                                        break;
                                    case IwBooleanOperationType.Merge:
                                    case IwBooleanOperationType.PartialMerge:
                                        pFacesKept.Append(faceList);
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    }
                }

                // Unmarked faces of the other brep are classified against the primary brep using
                // one point per edge, or each vertex for an edge-free face. The first point whose
                // classification returns a region is used, and points whose classification throws
                // are skipped.
                m_pTI.m_otherBrep.GetFaces(otherFaces);
                for (int i = 0; i < otherFaces.Size; i++)
                {
                    IwFace otherFace = otherFaces[i];
                    if (otherFace.IsMarked() == false)
                    {
                        otherFace.GetEdges(x_commonEdgesInBrep1);

                        IwTArray<IwVector3d> ptList = new IwTArray<IwVector3d>();

                        if (x_commonEdgesInBrep1.Size == 0)
                        {
                            IwTArray<IwVertex> verts = new IwTArray<IwVertex>();
                            otherFace.GetVertices(verts);
                            if (verts.Size == 0)
                                IwAssert.Fails();

                            foreach (IwVertex vert in verts)
                            {
                                ptList.Add(vert.Point);
                            }
                        }
                        else
                        {
                            for (int j = 0; j < x_commonEdgesInBrep1.Size; j++)
                            {
                                IwEdge pEdge = x_commonEdgesInBrep1[j];
                                IwCurve pCurve = pEdge.Curve;
                                IwVector3d thisPoint;
                                IwExtent1d extent = pEdge.Interval;
                                pCurve.EvaluatePoint(extent.Evaluate(0.456789), out thisPoint);
                                ptList.Add(thisPoint);
                            }
                        }

                        IwRegion region = null;

                        foreach (IwVector3d thisPt in ptList)
                        {
                            IwPointClass ptClassification = new IwPointClass();
                            m_pTI.m_brep.EditingEnabled = false;
                            try
                            {
                                m_pTI.m_brep.Point3DClassify(thisPt, 1e-12, false, ref ptClassification);
                            }
                            catch
                            {
                                continue;
                            }
                            finally
                            {
                                m_pTI.m_brep.EditingEnabled = true;
                            }

                            if (ptClassification.PointClass != IwPointClassType.Region)
                                IwAssert.Fails();

                            region = (IwRegion)ptClassification.ObjectUsed;
                            if (region != null)
                            {
                                break;
                            }
                        }

                        // Only faces whose region was found are recorded in
                        // otherFacesInBrepRegion; after face deletion, that list is used to copy
                        // region void flags onto their counterparts.
                        if (region != null)
                        {
                            otherFacesInBrepRegion.Add(otherFace);

                            IwTopologyTraverser walker = new IwTopologyTraverser(); // find the whole island and keep it.
                            walker.CollectFaces(otherFace, faceList);


                            // Try to determine if these connected faces are to be retained or removed.
                            if (eOperation == IwBooleanOperationType.ExtractSeparate)
                            {
                                pOtherFacesRemaining.Append(faceList);
                                pNumOtherFacesRemainingPerLoop.Add(faceList.Size);
                            }
                            else
                            {
                                switch (eOperation)
                                {
                                    case IwBooleanOperationType.Union:
                                        {
                                            if (region.IsVoidRegion == true)
                                            {
                                                pOtherFacesKept.Append(faceList);
                                            }
                                            else
                                            {
                                                pOtherFacesDeleted.Append(faceList);
                                            }
                                        }
                                        break;
                                    case IwBooleanOperationType.Intersection:
                                    case IwBooleanOperationType.Difference:
                                        {
                                            if (region.IsVoidRegion == true)
                                            {
                                                pOtherFacesDeleted.Append(faceList);
                                            }
                                            else
                                            {
                                                pOtherFacesKept.Append(faceList);
                                            }
                                        }
                                        break;
                                    case IwBooleanOperationType.Merge:
                                    case IwBooleanOperationType.PartialMerge:
                                        {
                                            pOtherFacesKept.Append(faceList);
                                        }
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    }
                }

                //
                // We have figured out which faces are to be kept, lets keep them by deleting and repositioning topology, or by Breaking it off and creating two results objects
                //
                if (!m_bCookieCutter && eOperation != IwBooleanOperationType.PartialMerge)
                    ProcessWires(eOperation);

                // Kept other faces are copied into the primary brep unless cookie cutting or
                // imprinting is on or the operation is ExtractSeparate; with cookie cutting, they
                // are still copied when a merge callback is set. The ProcessWires call just above
                // runs whenever cookie cutting is off and the operation is not a partial merge.
                if ((!m_bCookieCutter && !m_bImprinting && eOperation != IwBooleanOperationType.ExtractSeparate) ||
                    (m_bCookieCutter && m_pMergeCallback != null)
                    )
                {
                    for (int i = 0; i < pOtherFacesKept.Size; i++)
                    {
                        pOtherFacesKept[i].GetFaceuses(out IwFaceuse pFaceUse1, out IwFaceuse pFaceUse2);

                        IwRegion region1 = pFaceUse2.Shell.Region;

                        if (m_pMergeCallback == null)
                        {
                            // Without a callback, if the region of pFaceUse2 is the other brep's
                            // infinite region or a void, the two are swapped, so pFaceUse1 ends up
                            // on the void side. Most operations copy pFaceUse1, while difference
                            // copies pFaceUse2, the side facing the other solid. MakeFaceuse may
                            // still switch to the mate.
                            if (region1 == m_pTI.m_otherBrep.InfiniteRegion || region1.IsVoidRegion)
                            {
                                IwFaceuse pFaceuseTemp = pFaceUse1;
                                pFaceUse1 = pFaceUse2;
                                pFaceUse2 = pFaceuseTemp;
                            }
                        }

                        switch (eOperation)
                        {
                            case IwBooleanOperationType.Union:
                            case IwBooleanOperationType.Intersection:
                            case IwBooleanOperationType.Merge:
                            case IwBooleanOperationType.PartialMerge:
                            case IwBooleanOperationType.InverseDifference:
                                MakeFaceuse(pFaceUse1, null);
                                break;
                            case IwBooleanOperationType.Difference:
                                MakeFaceuse(pFaceUse2, null);
                                break;
                        }
                    }
                }

                // Delete faces to be removed.
                m_pTI.DeleteFaces(pFacesDeleted, true);

                // Carry the void flags of the regions around the other faces over to their copies in the result.
                for (int i = 0; i < otherFacesInBrepRegion.Size; i++)
                {
                    // For each copied other face, the void flags of the regions on both sides of
                    // the copy are taken from the source face's regions. For difference they are
                    // inverted, because the other brep's solid becomes empty space in the result.
                    IwFace face = otherFacesInBrepRegion[i];
                    IwFace pOtherFace = (IwFace)m_pTI.GetBrep(face);
                    if (pOtherFace != null)
                    {
                        // Determine the connected region nests on both sides 
                        face.GetFaceuses(out IwFaceuse otherFaceInFaceuse, out IwFaceuse otherFaceOutFaceuse);

                        pOtherFace.GetFaceuses(out IwFaceuse otherFaceInFaceuse2, out IwFaceuse otherFaceOutFaceuse2);
                        if (eOperation != IwBooleanOperationType.Difference)
                        {
                            otherFaceInFaceuse2.Shell.Region.IsVoidRegion = otherFaceInFaceuse.Shell.Region.IsVoidRegion;
                            otherFaceOutFaceuse2.Shell.Region.IsVoidRegion = otherFaceOutFaceuse.Shell.Region.IsVoidRegion;
                        }
                        else
                        {
                            otherFaceInFaceuse2.Shell.Region.IsVoidRegion = !otherFaceInFaceuse.Shell.Region.IsVoidRegion;
                            otherFaceOutFaceuse2.Shell.Region.IsVoidRegion = !otherFaceOutFaceuse.Shell.Region.IsVoidRegion;
                        }
                    }
                }
                IwTArray<IwRegion> pRgns = new IwTArray<IwRegion>(32);
                m_pTI.m_brep.GetRegions(pRgns);
                // Shells and regions are rebuilt when the result has more than two regions or in
                // non-manifold mode, and the infinite region is found again afterwards.
                if (pRgns.Size > 2 || m_bManifold == false)
                {
                    m_pTI.m_brep.DoShellAndRegionFixup();
                    m_pTI.m_brep.FindAndSetInfiniteRegion(null);
                }

                if (eOperation == IwBooleanOperationType.Union || eOperation == IwBooleanOperationType.Intersection || eOperation == IwBooleanOperationType.Difference)
                {
                    // Post-processing checks only intersection edges and runs only for union,
                    // intersection and difference. It is skipped once SetImprinting(true) or
                    // SetBooleanPostProcess(false) has cleared the flag.
                    if (m_bBooleanPostProcess)
                        BooleanPostProcess(false);
                }

                if (eOperation == IwBooleanOperationType.ExtractSeparate)
                {
                    // Each recorded group becomes a new brep: the first count faces are taken from
                    // the front of the list and then removed. For example, counts [3, 2] take
                    // faces 0 to 2 first and then the next two.
                    for (int i = 0; i < pNumFacesRemainingPerLoop.Size; i++)
                    {
                        faceList.ReSet();
                        for (int j = 0; j < pNumFacesRemainingPerLoop[i]; j++)
                        {
                            faceList.Add(pFacesRemaining[j]);
                        }

                        pFacesRemaining.RemoveAt(0, pNumFacesRemainingPerLoop[i]);

                        IwBrep pCopiedBrep = new IwBrep();
                        pCopiedBrep.SetTolerance(m_pTI.m_otherBrep.Tolerance);
                        m_pTI.m_brep.CopyFaces(faceList, pCopiedBrep, null);

                        m_vExtractedBrepFaces.Add(pCopiedBrep);
                    }

                    for (int i = 0; i < pNumOtherFacesRemainingPerLoop.Size; i++)
                    {
                        faceList.ReSet();

                        for (int j = 0; j < pNumOtherFacesRemainingPerLoop[i]; j++)
                        {
                            faceList.Add(pOtherFacesRemaining[j]);
                        }

                        pOtherFacesRemaining.RemoveAt(0, pNumOtherFacesRemainingPerLoop[i]);

                        IwBrep pCopiedBrep = new IwBrep();
                        pCopiedBrep.SetTolerance(m_pTI.m_otherBrep.Tolerance);
                        m_pTI.m_otherBrep.CopyFaces(faceList, pCopiedBrep, null);
                        m_vExtractedOtherFaces.Add(pCopiedBrep);
                    }

                    // After extraction the primary brep is disposed and rpResult stays null, so
                    // the output is found only in m_vExtractedBrepFaces and
                    // m_vExtractedOtherFaces.
                    m_pTI.m_brep.Dispose();
                }
                else
                {
                    rpResult = m_pTI.m_brep;
                }


                // The other operand is disposed unless it is kept or this is a partial merge;
                // PiecewiseMerge runs one partial merge per surface against the same other brep.
                if (m_bKeepOperand == false && eOperation != IwBooleanOperationType.PartialMerge)
                    m_pTI.m_otherBrep.Dispose();
            }
            finally
            {
                m_pTI.m_brep.EditingEnabled = bEditingInBrep;
                if (m_pTI.m_otherBrep != null)
                    m_pTI.m_otherBrep.EditingEnabled = bEditingOtherBrep;
                IwEdge.Bin.RecycleArray(x_commonEdgesInBrep1);
                IwEdge.Bin.RecycleArray(x_commonEdgesInBrep2);
                IwEdgeuse.Bin.RecycleArray(x_edgeuses);
                IwFace.Bin.RecycleArray(x_facesKeptInBrep);
                IwFace.Bin.RecycleArray(x_facesKeptInOther);
                IwVertex.Bin.RecycleArray(x_vertices);
                IwEdge.Bin.RecycleArray(x_edges);
            }
        }

        /// <summary>
        /// Copy an edge of the other brep into the result brep as a wire edge
        /// </summary>
        /// <param name="pEdgeuseInOther">Edgeuse belonging to an edge from the other brep object</param>
        /// <param name="pRegionInBrep">Region of the brep object we'd like the edgeuse to intersect with</param>
        /// <param name="rpEdgeInBrep">A new wire edge in the brep object geometrically identical to the other brep's edgeuse.</param>
        public void MergeEdge(IwEdgeuse pEdgeuseInOther, IwRegion pRegionInBrep, out IwEdge rpEdgeInBrep)
        {
            // Returns the primary-brep counterpart of an other-brep edge, creating a wire edge in
            // pRegionInBrep when none exists. Both endpoints are merged first, and the new edge is
            // related to its source, so a second call for the same edge returns the same edge.
            IwEdge pEdgeInOther = pEdgeuseInOther.Edge;
            IwEdge pEdge = (IwEdge)m_pTI.GetBrep(pEdgeInOther);

            if (pEdge == null)
            {
                IwCurve pCurveInOther = pEdgeInOther.Curve;
                IwAObject pCurve = m_pTI.GetBrep(pCurveInOther);
                IwCurve pCurveInBrep = (IwCurve)pCurve; // make a wire edge that shares curve with the other edge so the bundles
                // A counterpart curve is reused only while composites are enabled; otherwise a
                // copy is made. The copy is related to the source only when no counterpart existed
                // before, so an existing relation is left in place.
                if (pCurveInBrep == null || !m_pTI.m_brep.MakeComposites)
                {
                    pCurveInOther.Copy(out pCurveInBrep);
                    if (pCurve == null)
                    {
                        m_pTI.Relate(pCurveInBrep, pCurveInOther);
                    }
                }

                IwVertex pVertex1_E = pEdgeuseInOther.Vertexuse.Vertex;
                IwVertex pVertex2_E = pEdgeInOther.GetOtherVertex(pVertex1_E);

                // The endpoints are swapped for an opposite-oriented edgeuse, so the wire edge
                // built with SameOrientation runs from the edgeuse's start to its end.
                if (pEdgeuseInOther.Orientation == IwOrientationType.OppositeOrientation)
                {
                    IwVertex pVertexTemp = pVertex1_E;
                    pVertex1_E = pVertex2_E;
                    pVertex2_E = pVertexTemp;
                }

                IwVertex pVertex1 = (IwVertex)m_pTI.GetBrep(pVertex1_E);
                if (pVertex1 == null)
                {
                    MergeVertex(pVertex1_E, pRegionInBrep, out pVertex1);
                }
                if (pVertex1 == null)
                    IwAssert.Fails();

                IwVertex pVertex2 = (IwVertex)m_pTI.GetBrep(pVertex2_E);
                if (pVertex2 == null)
                {
                    MergeVertex(pVertex2_E, pRegionInBrep, out pVertex2);
                }
                if (pVertex2 == null)
                    IwAssert.Fails();

                m_pTI.m_brep.MakeWireEdge(pRegionInBrep, pVertex1, pVertex2, pCurveInBrep, pEdgeInOther.Interval, IwOrientationType.SameOrientation, out pEdge);
                m_pTI.Relate(pEdge, pEdgeInOther);
            }

            // Tolerance only grows: the counterpart takes the larger of the two values, so 0.001
            // and 0.005 give 0.005.
            if (pEdgeInOther.Tolerance > pEdge.Tolerance)
            {
                pEdge.Tolerance = pEdgeInOther.Tolerance;
            }

            // The copy notification is sent on every call, including when the counterpart already
            // existed.
            pEdgeInOther.Notify(IwNotifyOperation.CopyNotification, pEdge, null);
            rpEdgeInBrep = pEdge;
        }

        /// <summary>
        /// Test utility for binormals
        /// </summary>
        /// <param name="ti">A IwTopolyIntersector that has both primary and secondary objects</param>
        public static void TestForValidBinormals(IwTopologyIntersector ti)
        {
            // Writes a header to the console and evaluates binormals on both breps. No result is
            // kept, so a problem shows up only as an exception or assertion raised during
            // evaluation.
            Console.WriteLine("Test for valid binormals");

            TestBrepForValidBinormals(ti.m_brep);
            TestBrepForValidBinormals(ti.m_otherBrep);
        }

        /// <summary>
        /// Test utility for binormals
        /// </summary>
        /// <param name="brep">A Brep object to test</param>
        public static void TestBrepForValidBinormals(IwBrep brep)
        {
            foreach (IwFace face in brep.GetFaces())
            {
                foreach (IwEdgeuse edgeuse in face.GetUpwardEdgesuses())
                {
                    IwVector3d tangent;
                    IwVector3d binormal;
                    // Evaluated at Evaluate(0.5) of each upward edgeuse's edge interval; the
                    // returned vectors are discarded.
                    edgeuse.EvaluateBinormal(edgeuse.Edge.Interval.Evaluate(0.5), true, out tangent, out binormal);
                }
            }
        }
        /// <summary>
        /// Copy a vertex of the other brep into the result brep
        /// </summary>
        /// <param name="pVertexInOther">Vertex belonging to a vertex of an edge belonging to the other brep object</param>
        /// <param name="pRegionInBrep">Region of the brep object we'd like the vertex to intersect with</param>
        /// <param name="rpVertexInBrep">The vertex in the brep object that corresponds to the other brep's vertex.</param>
        public void MergeVertex(IwVertex pVertexInOther, IwRegion pRegionInBrep, out IwVertex rpVertexInBrep)
        {
            // Returns the counterpart of an other-brep vertex. When there is none, an isolated
            // shell vertex is created at the same point in pRegionInBrep and related to the
            // source. Tolerance and notification follow the same rules as MergeEdge.
            IwVertex pVertex = (IwVertex)m_pTI.GetBrep(pVertexInOther);
            if (pVertex == null)
            {
                IwShell pShell;
                m_pTI.m_brep.MakeShellVertex(pRegionInBrep, pVertexInOther.Point, out pShell, out pVertex);
                m_pTI.Relate(pVertex, pVertexInOther);
            }

            if (pVertexInOther.Tolerance > pVertex.Tolerance)
            {
                pVertex.Tolerance = pVertexInOther.Tolerance;
            }

            pVertexInOther.Notify(IwNotifyOperation.CopyNotification, pVertex, null);
            rpVertexInBrep = pVertex;
        }

        /// <summary>
        /// detect disjoint wire objects and perform a binary split/merge on them
        /// </summary>
        /// <param name="eOperation">Boolean operation type.</param>
        public void ProcessWires(IwBooleanOperationType eOperation)
        {
            // Handles wire edges and isolated shell vertices, which have no faces to classify.
            // Unmarked primary wires inside the other solid (for union and difference) or in its
            // void (for intersection) are deleted along with their orphaned endpoints. Other-brep
            // wires and shell vertices that belong in the result are copied in, and primary shell
            // vertices are deleted by the same rule as wires.
            IwTArray<IwEdge> vEdges = new IwTArray<IwEdge>(64);
            IwTArray<IwEdge> vEdgesWires = new IwTArray<IwEdge>(64);

            bool bModified = false;

            IwTArray<IwVertex> vertices;

            // Deleting edges makes the edge list out of date. After any deletion the scan stops
            // and restarts from a fresh GetEdges, and it ends when a full pass deletes nothing.
            while (bModified == false)
            {
                bModified = true;

                m_pTI.m_brep.GetEdges(vEdges);
                for (int i = 0; i < vEdges.Size; i++)
                {
                    IwEdge pEdge = vEdges[i];
                    if (pEdge.IsMarked() == true)
                        continue;

                    if (pEdge.IsWire() == false)
                        continue;

                    IwVector3d pt = new IwVector3d();
                    IwCurve pCurve = pEdge.Curve;
                    IwExtent1d extent = pEdge.Interval;
                    pCurve.EvaluatePoint(extent.Evaluate(0.5), out pt);

                    IwPointClass ptClassification = new IwPointClass();
                    m_pTI.m_otherBrep.EditingEnabled = false;
                    try
                    {
                        m_pTI.m_otherBrep.Point3DClassify(pt, 1e-12, true, ref ptClassification);
                    }
                    finally
                    {
                        m_pTI.m_otherBrep.EditingEnabled = true;
                    }

                    if (ptClassification.PointClass != IwPointClassType.Region)
                        IwAssert.Message("Disjoint point must be on the outer edge of the the brep if the wire edge is in its interior.");
                    else
                    {
                        IwRegion pReg = ptClassification.ObjectUsed as IwRegion;

                        // The whole connected wire containing this edge is collected and
                        // classified by the single sample point on this edge.
                        IwTopologyTraverser.CollectWireEdges(pEdge, vEdgesWires);

                        if ((eOperation == IwBooleanOperationType.Union || eOperation == IwBooleanOperationType.Difference) && !pReg.IsVoidRegion ||
                                eOperation == IwBooleanOperationType.Intersection && pReg.IsVoidRegion)
                        {
                            for (int j = 0; j < vEdgesWires.Size; j++)
                            {
                                bModified = false;
                                IwEdge pEdgeD = vEdgesWires[j];

                                IwVertex pV1 = pEdgeD.Vertex;
                                IwVertex pV2 = pEdgeD.GetOtherVertex(pV1);

                                m_pTI.m_brep.DeleteEdge(pEdgeD, false);

                                // An endpoint is removed only if it is left as a shell vertex and
                                // has no counterpart in the other brep, so intersection vertices
                                // survive.
                                if (pV1.IsShellVertex() == true)
                                {
                                    if (m_pTI.GetOther(pV1) == null)
                                    {
                                        m_pTI.m_brep.DeleteVertex(pV1, false);
                                    }
                                }

                                // A closed wire has one vertex at both ends, so the second
                                // endpoint is skipped to avoid deleting it twice.
                                if (pV1 != pV2)
                                {
                                    if (pV2.IsShellVertex() == true)
                                    {
                                        if (m_pTI.GetOther(pV2) == null)
                                        {
                                            m_pTI.m_brep.DeleteVertex(pV2, false);
                                        }
                                    }
                                }
                            }
                        }

                        if (bModified == false)
                            break;
                    }
                }
            }

            // Other-brep wires are scanned once without restarting, because copying adds topology
            // to the primary brep, not to the list being scanned.
            m_pTI.m_otherBrep.GetEdges(vEdges);
            for (int i = 0; i < vEdges.Size; i++)
            {
                IwEdge pEdge = vEdges[i];
                if (pEdge.IsMarked() == true)
                    continue;

                if (pEdge.IsWire() == false)
                    continue;

                IwVector3d pt = new IwVector3d();
                IwCurve pCurve = pEdge.Curve;
                IwExtent1d extent = pEdge.Interval;
                pCurve.EvaluatePoint(extent.Evaluate(0.5), out pt);

                IwPointClass ptClassification = new IwPointClass();
                m_pTI.m_brep.EditingEnabled = false;
                try
                {
                    m_pTI.m_brep.Point3DClassify(pt, 1e-12, true, ref ptClassification);
                }
                finally
                {
                    m_pTI.m_brep.EditingEnabled = true;
                }

                if (ptClassification.PointClass != IwPointClassType.Region)
                    IwAssert.Message("Disjoint point must be on the outer edge of the the brep if the wire edge is in its interior.");
                else
                {
                    IwRegion pReg = ptClassification.ObjectUsed as IwRegion;

                    IwTopologyTraverser.CollectWireEdges(pEdge, vEdgesWires);

                    // Other wires belong in the result when they lie in the primary's void for
                    // union, inside its solid for intersection and difference, and always for both
                    // merge types.
                    bool bIn = false;
                    switch (eOperation)
                    {
                        case IwBooleanOperationType.Union:
                            if (pReg.IsVoidRegion == true)
                            {
                                bIn = true;
                            }
                            break;
                        case IwBooleanOperationType.Intersection:
                        case IwBooleanOperationType.Difference:
                            if (pReg.IsVoidRegion == false)
                            {
                                bIn = true;
                            }
                            break;
                        case IwBooleanOperationType.Merge:
                        case IwBooleanOperationType.PartialMerge:
                            bIn = true;
                            break;
                        default:
                            break;
                    }

                    if (bIn == true)
                    {
                        for (int j = 0; j < vEdgesWires.Size; j++)
                        {
                            IwEdge pEdgeD = vEdgesWires[j];

                            IwEdge pNewEdge;
                            // The region found by classification becomes the container for each
                            // copied wire edge.
                            MergeEdge(pEdgeD.PrimaryEdgeuse, pReg, out pNewEdge);
                        }
                    }
                }
            }

            // Isolated shell vertices are handled last, with the same inside and outside rules as
            // wires: primary vertices are deleted and other vertices are copied.
            vertices = new IwTArray<IwVertex>(64);

            m_pTI.m_brep.GetVertices(vertices);
            for (int i = 0; i < vertices.Size; i++)
            {
                IwVertex pVertex = vertices[i];

                if (pVertex.IsMarked() == true)
                    continue;

                if (pVertex.IsShellVertex() == false)
                    continue;

                IwPointClass ptClassification = new IwPointClass();
                m_pTI.m_otherBrep.EditingEnabled = false;
                try
                {
                    m_pTI.m_otherBrep.Point3DClassify(pVertex.Point, 1e-12, false, ref ptClassification);
                }
                finally
                {
                    m_pTI.m_otherBrep.EditingEnabled = true;
                }

                if (ptClassification.PointClass != IwPointClassType.Region)
                    IwAssert.Fails();

                IwRegion pReg = ptClassification.ObjectUsed as IwRegion;

                // An isolated primary vertex inside the other solid is dropped for union and
                // difference, and one in its void is dropped for intersection.
                if (((eOperation == IwBooleanOperationType.Union || eOperation == IwBooleanOperationType.Difference) && !pReg.IsVoidRegion) ||
                    (eOperation == IwBooleanOperationType.Intersection && pReg.IsVoidRegion))
                {
                    m_pTI.m_brep.DeleteVertex(pVertex, false);
                }
            }

            // Reuses the vertices array, which GetVertices refills with the other brep's vertices.
            m_pTI.m_otherBrep.GetVertices(vertices);
            for (int i = 0; i < vertices.Size; i++)
            {
                IwVertex pVertex = vertices[i];
                if (pVertex.IsMarked() == true)
                    continue;

                if (pVertex.IsShellVertex() == false)
                    continue;

                IwPointClass ptClassification = new IwPointClass();
                m_pTI.m_brep.EditingEnabled = false;
                try
                {
                    m_pTI.m_brep.Point3DClassify(pVertex.Point, 1e-12, false, ref ptClassification);
                }
                finally
                {
                    m_pTI.m_brep.EditingEnabled = true;
                }

                if (ptClassification.PointClass != IwPointClassType.Region)
                    IwAssert.Fails();

                IwRegion pReg = ptClassification.ObjectUsed as IwRegion;

                bool bIn = false;

                switch (eOperation)
                {
                    case IwBooleanOperationType.Union:
                        if (pReg.IsVoidRegion == true)
                        {
                            bIn = true;
                        }
                        break;
                    case IwBooleanOperationType.Intersection:
                    case IwBooleanOperationType.Difference:
                        if (pReg.IsVoidRegion == false)
                        {
                            bIn = true;
                        }
                        break;
                    case IwBooleanOperationType.Merge:
                    case IwBooleanOperationType.PartialMerge:
                        bIn = true;
                        break;
                    default:
                        break;
                }

                if (bIn == true)
                {
                    IwVertex pNewVertex;
                    MergeVertex(pVertex, pReg, out pNewVertex);
                }
            }
        }

        /// <summary>
        /// Run a boolean operation without maintaining topolgoy outside of the intersection loop on either object.
        /// </summary>
        /// <param name="pSurfacePairsToSkipSSI">Optional pairs of surfaces whose intersections are registered instead of computed</param>
        /// <param name="bUseExistingTopology">Not used</param>
        /// <param name="bCreateNewBrepsForFaces">Determines whether each surface of the other brep is first merged into a new brep</param>
        /// <param name="rpResult">The result Brep of the operation</param>
        public void PiecewiseMerge(IwRelation<IwSurface,IwSurface> pSurfacePairsToSkipSSI, bool bUseExistingTopology, bool bCreateNewBrepsForFaces, out IwBrep rpResult)
        {
            // Merges the other brep into the primary brep one surface at a time. Each other
            // surface becomes the only member of the intersector's subset, and a partial merge
            // runs. With bCreateNewBrepsForFaces, that step collects into a fresh brep, which is
            // then merged into the primary brep with a non-manifold full merge.
            IwTArray<IwSurface> surfaces = new IwTArray<IwSurface>();
            IwTArray<IwAObject> users = new IwTArray<IwAObject>();
            m_pTI.m_otherBrep.GetSurfaces(surfaces);

            IwTArray<IwSurface> users12 = new IwTArray<IwSurface>();
            IwTArray<IwSurface> otherFacesOnFace = new IwTArray<IwSurface>();
            IwTArray<IwSurface> users11 = new IwTArray<IwSurface>();
            IwTArray<IwCurve> cloneSSICurves = new IwTArray<IwCurve>();
            IwTArray<IwCurve> cloneSSICurves1 = new IwTArray<IwCurve>();
            IwTArray<IwCurve> cloneSSICurves2 = new IwTArray<IwCurve>();
            IwTArray<IwTsectCurveType> retType = new IwTArray<IwTsectCurveType>();
            IwTArray<double> cloneError = new IwTArray<double>();

            IwBrep thisBrep = m_pTI.m_brep;
            IwBrep otherBrep = m_pTI.m_otherBrep;

            // The relationship tables are cleared before the run and again after each boolean, so
            // every surface starts without pairs left over from the previous one.
            m_pTI.m_pBToO.Clear();
            m_pTI.m_pOToB.Clear();

            // Mark the surfaces whose intersections are registered instead of computed.
            if (pSurfacePairsToSkipSSI != null)
            {
                for (int i = 0; i < surfaces.Size; i++)
                {
                    IwSurface surface = surfaces[i];
                    // Each surface gets a pointer attribute with id 105 that refers to itself.
                    // Every surface paired with it in pSurfacePairsToSkipSSI gets one too, unless
                    // it already has one. These attributes are read back below to register the
                    // existing intersections.
                    IwPointerAttribute outboundPtrAttrib = new IwPointerAttribute(105, surface, IwAttributeBehaviorType.Reference);
                    surface.AddAttribute(outboundPtrAttrib);
                    pSurfacePairsToSkipSSI.GetSeconds(surface, otherFacesOnFace);
                    for (int j = 0; j < otherFacesOnFace.Size; j++)
                    {
                        IwSurface faceOnFace = otherFacesOnFace[j];

                        IwPointerAttribute faceOnfaceIdlSkipPtrAttrib = faceOnFace.FindAttribute(105) as IwPointerAttribute;
                        if (faceOnfaceIdlSkipPtrAttrib == null)
                        {
                            faceOnfaceIdlSkipPtrAttrib = new IwPointerAttribute(105, faceOnFace, IwAttributeBehaviorType.Reference);
                            faceOnFace.AddAttribute(faceOnfaceIdlSkipPtrAttrib);
                        }
                    }
                }
            }

            for (int i = 0; i < surfaces.Size; i++)
            {
                IwSurface surface = surfaces[i];

                users.ReSet();
                users.Add(surface);
                m_pTI.SetSubset(users);

                IwBrep results;
                // With new breps per face, the partial merge runs with an empty brep as primary
                // and the real other brep as secondary, so the subset surface's faces end up in
                // userResult.
                if (bCreateNewBrepsForFaces == true)
                {
                    IwBrep userResult = new IwBrep();
                    userResult.SetTolerance(thisBrep.Tolerance);
                    userResult.EditingEnabled = true;
                    userResult.MakeComposites = true;

                    m_pTI.m_otherBrep = otherBrep; // swap
                    m_pTI.m_brep = userResult;
                }

                m_pTI.m_bIntersectWireEdges = false;
                m_pTI.m_lIntersectLaminaEdges = 0;
                // Wire-edge and lamina intersection are switched off for the per-surface step.
                this.ManifoldBoolean(IwBooleanOperationType.PartialMerge, out results);

                // ProcessWires runs with Merge only after the last surface, while m_pTI still
                // holds the breps of that final step.
                if (i == (surfaces.Size - 1))
                {
                    ProcessWires(IwBooleanOperationType.Merge);
                }

                m_pTI.m_pBToO.Clear();
                m_pTI.m_pOToB.Clear();

                if (bCreateNewBrepsForFaces == true)
                {
                    if (pSurfacePairsToSkipSSI != null)
                    {
                        // For this surface and each skip partner, every pair of their attribute
                        // users is registered as an existing intersection, for the full merge that
                        // follows.
                        surface.FindAttribute(105).GetUsers<IwSurface>(users12);
                        pSurfacePairsToSkipSSI.GetSeconds(surface, otherFacesOnFace);

                        for (int j = 0; j < users12.Size; j++)
                        {
                            IwSurface surface12 = users12[j];

                            for (int k = 0; k < otherFacesOnFace.Size; k++)
                            {
                                IwSurface faceOnFace = otherFacesOnFace[k];
                                IwAttribute faceOnfaceIdlSkipPtrAttrib = faceOnFace.FindAttribute(105);
                                if (faceOnfaceIdlSkipPtrAttrib != null)
                                {
                                    faceOnfaceIdlSkipPtrAttrib.GetUsers<IwSurface>(users11);
                                    for (int l = 0; l < users11.Size; l++)
                                    {
                                        IwSurface surface11 = users11[l];
                                        m_pTI.RegisterExistingSSI(surface11, surface12, false, cloneSSICurves, cloneSSICurves1, cloneSSICurves2, retType, cloneError, false);
                                    }
                                }
                            }
                        }
                    }

                    // The breps swap back: the per-surface result becomes the other operand and
                    // the original primary brep returns as m_brep. The subset is emptied and
                    // lamina intersection is set to 3 before the full merge.
                    m_pTI.m_otherBrep = m_pTI.m_brep; // swap
                    m_pTI.m_brep = thisBrep;

                    users.ReSet();
                    m_pTI.SetSubset(users);

                    m_pTI.m_bIntersectWireEdges = false;
                    m_pTI.m_lIntersectLaminaEdges = 3; // for the holes

                    // m_bManifold stays false after this method returns, which also affects later
                    // booleans on this IwMerge.
                    m_bManifold = false;
                    thisBrep.Notify(IwNotifyOperation.PreEditNotification, null, null);
                    // The pre-edit notification is sent on the original primary brep before it is
                    // modified by the merge.
                    this.ManifoldBoolean(IwBooleanOperationType.Merge, out results);

                    m_pTI.m_pBToO.Clear();
                    m_pTI.m_pOToB.Clear();

                    if (pSurfacePairsToSkipSSI != null)
                    {
                        m_pTI.ClearExistingSSI();
                    }
                }
            }

            // With bCreateNewBrepsForFaces the swap has restored thisBrep, so the result is the
            // original primary brep.
            rpResult = m_pTI.m_brep;
        }

        /// <summary>
        /// Break a set of intersecting breps into a set of breps that are exclusively disjoint
        /// </summary>
        /// <param name="rOrigVolumes">The original volumes.  If this array were then passed into the function again no decomposiotn would occur.</param>
        /// <param name="rResults">Disjoint Brep volumes created from the orginal volumes.</param>
        public static void VolumeDecompose(IwTArray<IwBrep> rOrigVolumes, IwTArray<IwBrep> rResults)
        {
            // Decomposes the volumes incrementally. ppDecompShreds holds disjoint pieces of the
            // volumes seen so far. Each new volume B splits every overlapping piece S into S minus
            // B and S intersect B, while B is reduced by S, and whatever remains of B becomes one
            // more piece. Example: two overlapping boxes A and B give A minus B, A intersect B and
            // B minus A.
            IwTArray<IwBrep> rShreads = new IwTArray<IwBrep>(16);
            IwTArray<IwBrep> ppDecompShreds = new IwTArray<IwBrep>(16);

            IwTArray<IwFace> vFaceOut = new IwTArray<IwFace>(256);

            if (rOrigVolumes.Size == 0)
                return;
            // The first volume becomes the initial piece and its slot is cleared, as happens for
            // every volume that ends up in the output.
            ppDecompShreds.Add(rOrigVolumes[0]);
            rOrigVolumes[0] = null;
            double breakAngleTol = IwMath.DegreesToRadians(20);

            for (int idx = 1; idx < rOrigVolumes.Size; idx++)
            {
                IwBrep pBrep = rOrigVolumes[idx];

                IwExtent3d brepExtent = new IwExtent3d();
                pBrep.CalculateBoundingBox(ref brepExtent, false);

                for (int jdx = 0; jdx < ppDecompShreds.Size; jdx++)
                {
                    IwBrep pShreadBrep = ppDecompShreds[jdx];

                    IwExtent3d pShreadExtent = new IwExtent3d();
                    pShreadBrep.CalculateBoundingBox(ref pShreadExtent, false);

                    double tol = Math.Max(pBrep.Tolerance, pShreadBrep.Tolerance);

                    // A piece whose bounding box misses B's box moves to the next generation
                    // untouched.
                    if (pShreadExtent.AreDisjoint(brepExtent) == true)
                    {
                        rShreads.Add(pShreadBrep);
                        ppDecompShreds[jdx] = null;
                        continue;
                    }

                    IwBrep pTempResult;

                    // Both operands are copies, because each IwMerge disposes its other operand
                    // and modifies its primary; the originals are still needed for the
                    // intersection that follows.
                    using (IwMerge ibm = new IwMerge(new IwBrep(pShreadBrep), new IwBrep(pBrep), tol, breakAngleTol))
                    {
                        ibm.ManifoldBoolean(IwBooleanOperationType.Difference, out pTempResult);
                    }
                    pTempResult.GetFaces(vFaceOut);
                    if (vFaceOut.Size > 0)
                    {
                        rShreads.Add(pTempResult);
                    }
                    else
                    {
                        // An empty difference means S lies inside B, and the empty result is
                        // disposed.
                        pTempResult.Dispose();
                    }

                    IwBrep intersectResult;

                    using (IwMerge ibm = new IwMerge(new IwBrep(pShreadBrep), new IwBrep(pBrep), tol, breakAngleTol))
                    {
                        ibm.ManifoldBoolean(IwBooleanOperationType.Intersection, out intersectResult);
                    }
                    intersectResult.GetFaces(vFaceOut);
                    if (vFaceOut.Size > 0)
                    {
                        rShreads.Add(intersectResult);
                        if (jdx < ppDecompShreds.Size) //Will always be true
                        {
                            IwBrep pTempResult2;

                            // pBrep itself is the primary operand here, and its own faces are
                            // checked right after, so B shrinks by S before it meets the next
                            // piece.
                            IwMerge ibm = new IwMerge(pBrep, new IwBrep(pShreadBrep), tol, breakAngleTol);
                            try
                            {
                                ibm.ManifoldBoolean(IwBooleanOperationType.Difference, out pTempResult2);
                            }
                            finally
                            {
                                ibm?.Dispose();
                            }
                            pBrep.GetFaces(vFaceOut);

                            // Once nothing of B remains, all later pieces carry over untested and
                            // B adds nothing more.
                            if (vFaceOut.Size == 0)
                            {
                                for (int kdx = jdx + 1; kdx < ppDecompShreds.Size; kdx++)
                                {
                                    rShreads.Add(ppDecompShreds[kdx]);
                                    ppDecompShreds[kdx] = null;
                                }
                                pBrep = null;
                                break;
                            }
                        }
                    }
                }
                if (pBrep != null)
                {
                    rOrigVolumes[idx] = null;
                    rShreads.Add(pBrep);
                }

                // Pieces that were split are disposed. Slots cleared above were moved into
                // rShreads and are skipped.
                for (int jdx = 0; jdx < ppDecompShreds.Size; jdx++)
                {
                    if (ppDecompShreds[jdx] != null)
                        ppDecompShreds[jdx].Dispose();
                }

                // The pieces produced while processing B become the working set for the next
                // volume.
                ppDecompShreds.ReSet();
                ppDecompShreds.Append(rShreads);

                rShreads.ReSet();
            }

            // rResults is appended to, not cleared. In rOrigVolumes, consumed volumes leave null
            // slots, while a volume absorbed completely keeps its emptied brep in its slot.
            rResults.Append(ppDecompShreds);
        }

        /// <summary>
        /// Enable or disable the limited topology cleanup after union, intersection and difference operations.
        /// </summary>
        /// <param name="bBooleanPostProcess">If set to true the result object is cleaned up by BooleanPostProcess</param>
        public void SetBooleanPostProcess(bool bBooleanPostProcess)
        {
            m_bBooleanPostProcess = bBooleanPostProcess;
        }

        /// <summary>
        /// Assigns or unassigns a callback object for processing merged faces.  May be null for default callback behavior and control.
        /// </summary>
        /// <param name="pMergeCallBack">User defined callback object for meging brep faces</param>
        public void SetMergeCallBack(IwMergeCallBack pMergeCallBack)
        {
            // A callback replaces the built-in keep and delete rules for face groups that have no
            // coincident face. It also turns off the faceuse swap that is applied before other
            // faces are copied.
            m_pMergeCallback = pMergeCallBack;
        }

        /// <summary>
        /// Enable cookie cutter feature
        /// </summary>
        /// <remarks>
        /// Wire processing is skipped and faces of the other brep are only added when a merge callback is assigned.
        /// </remarks>
        /// <param name="bCookieCutter">Determines if Brep objects should be operated on in cookie cutter style</param>
        public void SetCookieCutter(bool bCookieCutter)
        {
            m_bCookieCutter = bCookieCutter;
        }

        /// <summary>
        /// Enable imprinting feature
        /// </summary>
        /// <remarks>
        /// Imprints two breps with each other without any compensation for overlap or containment.  Boolean post processing is disabled when imprinting is enabled.
        /// </remarks>
        /// <param name="bImprinting">Determines whether the breps are imprinted onto each other</param>
        public void SetImprinting(bool bImprinting)
        {
            // Turning imprinting off again does not turn post-processing back on; that takes a
            // separate SetBooleanPostProcess(true).
            m_bImprinting = bImprinting;
            if (m_bImprinting)
                SetBooleanPostProcess(false);
        }

        /// <summary>
        /// Set whether the other operand is kept
        /// </summary>
        /// <param name="bKeepOperand">If true, keep the original Brep.  If false, the operand has its underlying object deleted, but left as a placeholder for method calls.</param>
        public void SetKeepOperand(bool bKeepOperand)
        {
            m_bKeepOperand = bKeepOperand;
        }

        /// <summary>
        /// Modifier controlling B-spline based surface intersections
        /// </summary>
        /// <remarks>
        /// Requests that spline surface intersections ignore faces that have a common boundary within tangent Constants.dTangentTolerance within and edge region tolerance.  If any part of the adjoining surfaces do not share a common boundary SSIs will be computed on these surfaces not matter the setting
        /// </remarks>
        /// <param name="bIgnoreSurfaceTangency">Enables/disables the trimming of curves of tangency from all applicable surface intersections where the vertex would be invalid</param>
        public void SetIgnoreSurafceTangency(bool bIgnoreSurfaceTangency)
        {
            m_pTI.m_bIgnoreSurfaceTangency = bIgnoreSurfaceTangency;
        }

        #endregion

        #endregion
    }
}
