using System;

using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// IwTrimSrfCacheRef is used for Data Dependency Systems (DDS). It acts very similar to the IwSurfaceCacheRef,
    /// however, it makes it possible to support trimmed surfaces. This is typically used in the Trim and Sweep operations.
    /// </summary>
    public class IwTrimSrfCacheRef : IwSurfaceCacheRef
    {
        /// <summary>
        /// Constucts a IwTrimSrfCacheRef, which represents a DDS cache object for a trimmed surface.
        /// </summary>
        /// <param name="cpFace">The face the cache reference is for.</param>
        /// <param name="dChordHeightTolerance">The chordal height tolerance to use.</param>
        /// <param name="dAngleToleranceDeg">The angle tolerance (in degrees) to use.</param>
        /// <param name="dAspectRatio3D">The 3D aspect ratio tolerance to use.</param>
        /// <param name="dMaxSideLength3D">The maximum 3D edge length to use.</param>
        /// <param name="dMinSideLength3D">The minimum 3D edge length to use.</param>
        /// <param name="dMinSideLengthRatioUV">The minimum 3D/UV edge length ratio to use.</param>
        public IwTrimSrfCacheRef(
            IwFace cpFace,
            double dChordHeightTolerance,
            double dAngleToleranceDeg,
            double dAspectRatio3D,
            double dMaxSideLength3D,
            double dMinSideLength3D,
            double dMinSideLengthRatioUV)
            : base(
                cpFace.Surface,
                cpFace.Surface.NaturalUVDomain,
                dChordHeightTolerance,
                dAngleToleranceDeg,
                dAspectRatio3D,
                dMaxSideLength3D,
                dMinSideLength3D,
                dMinSideLengthRatioUV)
        {
        }
        /// <summary>
        /// Checks if the PointTestEnabled flag is true. If it is, this function calls the Face/PointClassify function
        /// to determine if the point is IobDead. It will check to see if the point is either IobFace or IobEdge. If it is
        /// one of these, the rbPoint is marked as OK.
        /// </summary>
        /// <param name="crUVPoint">The UV point to check.</param>
        /// <param name="rbPointIsOk">When true, the UV point is worth examining more closely as a solution.
        /// When false, the UV point can be discarded. The function returns at this stage.</param>
        public override void PointTest(
            IwVector2d crUVPoint,
            out bool rbPointIsOk)
        {
            // If we aren't doing exact trim curves, assume the point is ok.
            if (!PointTestEnabled || FaceWasModified || !HaveTrimmedSurfaceCache)
            {
                // Without a trimmed cache, or when the face has changed, every point is kept. This
                // leaves the filtering to the untrimmed surface behaviour.
                rbPointIsOk = true;
                return;
            }
            rbPointIsOk = false;
            IwPointClass sFacePC = new IwPointClass();
            GetFace().PointClassify(crUVPoint, false, true, ref sFacePC);
            // Points on an edge or a vertex count as on the face as well as interior points, so
            // boundary solutions are not thrown away.
            if (sFacePC.PointClass == IwPointClassType.Face ||
                sFacePC.PointClass == IwPointClassType.Edge ||
                sFacePC.PointClass == IwPointClassType.Vertex)
                rbPointIsOk = true;
        }
        /// <summary>
        /// Builds the tree out from the face boundaries. Note that this is a special tree building function.
        /// It will only get called if the parent class Tree variable is NULL. This is a subtle point, however,
        /// it is very important for performance and must be done this way because trimmed surface have potentially
        /// very many nodes and boundary implants that don't have any interior to the trim is a complete waste of
        /// computational resources.
        /// </summary>
        public override void BuildTree()
        {
            // Call the parents tree builder first, to create the original tree.
            if (m_pTree == null)
                base.BuildTree();
            // While the Brep is in editing mode only the untrimmed parent tree is built, and the
            // trim implants are not added.
            if (GetFace().Brep.EditingEnabled)
                return;

            // The editing flag is saved and restored around CreateTrimCurves in a finally block,
            // so the Brep leaves this call in the same editing state even when trim creation
            // throws.
            bool bTempEnableEditing = GetFace().Brep.EditingEnabled;
            try
            {
                // Make sure any modifications to the Brep are put back.
                double dUpTol, dDownTol, dIntTol, dMinSubdivFactor, dMaxSubdivFactor, dMaxSubdivTol;
                GetFace().CreateTrimCurves(
                  true, null, null,
                  out dUpTol, out dDownTol, out dIntTol,
                  out dMinSubdivFactor, out dMaxSubdivFactor, out dMaxSubdivTol);
            }
            finally
            {
                GetFace().Brep.EditingEnabled = bTempEnableEditing;
            }

            // Create the implants for the face.
            IwTArray<IwLoopuse> pLoopuses = new IwTArray<IwLoopuse>(64);
            GetFace().GetUpwardLoopuses(pLoopuses);

            IwTArray<IwVertexuse> pVertexuses = new IwTArray<IwVertexuse>(64);
            IwTArray<IwEdgeuse> pEdgeuses = new IwTArray<IwEdgeuse>(64);

            IwExtent2d sFaceExtent = (default(IwExtent2d));
            bool bDoSubdivision = (true);
            for (int ii = 0; ii < pLoopuses.Size; ii++)
            {
                pLoopuses[ii].GetEdgeuses(pEdgeuses);
                for (int jj = 0; jj < pEdgeuses.Size; jj++)
                    ImplantEdgeuse(
                        pEdgeuses[jj], bDoSubdivision, ref sFaceExtent);
            }

            // Vertices are implanted after all edgeuses, so the tree has already been refined
            // along the trims when vertex boxes are looked up.
            for (int ii = 0; ii < pLoopuses.Size; ii++)
            {
                IwLoopuse pLoopuse = pLoopuses[ii];
                IwSurface pSurface;
                // Each loop gets its own copy of the face surface, which is used as the drop
                // surface for that loop's vertices.
                GetFace().Surface.Copy(out pSurface);
                pLoopuse.GetVertexuses(pVertexuses);
                for (int jj = 0; jj < pVertexuses.Size; jj++)
                    ImplantVertexuse(pVertexuses[jj], sFaceExtent, pSurface);
            }
            // These flags switch PointTest over to exact face classification once the trimmed
            // cache exists.
            ProcessBoundaryCurvesFlag = (false);
            PointTestEnabled = (true);
            HaveTrimmedSurfaceCache = (true);

            // Reduce the UV domain
            GetFace().Surface.NaturalUVDomain.Intersect(
                sFaceExtent, ref m_sUVDomain);

            // m_bFaceContainmentDone is false while marking runs and is set only after
            // MarkFaceContainment returns, so it is never true for a partly classified tree.
            m_bFaceContainmentDone = (false);
            MarkFaceContainment();
            m_bFaceContainmentDone = (true);
            return;
        }

        /// <summary>
        /// Gets the IwFace object for the trimmed surface if it exists; otherwise, returns NULL.
        /// </summary>
        /// <returns></returns>
        public IwFace GetFace()
        {
            // The cached surface may belong to the face directly or to an offset surface whose
            // owner is the face. Any other owner gives null.
            IwFace pFace = m_crSurface.SurfaceOwner as IwFace;
            if (pFace != null)
                return pFace;

            IwOffsetSurface pOffSrf = m_crSurface.SurfaceOwner as IwOffsetSurface;
            if (pOffSrf != null)
                return pOffSrf.SurfaceOwner as IwFace;

            return null;
        }

        /// <summary>
        /// Call this function to build a node-tree out from a boudary edge that is a uv-space IwBSplineCurve.
        /// Internally, all curves are first converted to IwBSplineCurves in both u and v, so there is not
        /// a big performance penality on surfaces that don't have IwBSplineCurves as trims. They just take
        /// a little longer. Note that you should never need to call this function.
        /// </summary>
        /// <param name="pEdgeuse">The edgeuse for which you want to build an implant.</param>
        /// <param name="bDoSubdivision">When true, you want to do curve subdivision if necessary. This is both faster
        /// and more memory efficient; however, it doesn't always work well on curves that have a large amount of
        /// curvature relative to the UV parameterization of the surface. When false, just throw the whole curve
        /// into the tree and don't do any subdivision. This will help performance on certain curvestocks, especially
        /// those on boundaries.</param>
        /// <param name="rFaceExtent">This gets expanded by the extent of this implant. When you are done with the tree,
        /// this extent represents the extent of the entire tree. It is also the only way you can get a 2d uv extent
        /// for the entire tree since you can't simply just use the boundary of the surface.</param>
        public void ImplantEdgeuse(
            IwEdgeuse pEdgeuse,
            bool bDoSubdivision,
            ref IwExtent2d rFaceExtent)
        {
            IwCurve pUVCurve = pEdgeuse.UVTrimCurve;
            IwAssert.NotNull(pUVCurve);

            // Check for composite curve
            IwTArray<IwCurve> aspCurves = new IwTArray<IwCurve>(1);
            IwUVCompositeCurve pUVCompCurve = pUVCurve as IwUVCompositeCurve;
            if (pUVCompCurve == null)
                aspCurves.Add(pUVCurve);
            else
            {
                foreach (IwUVComponentCurve pComponent in pUVCompCurve.Components)
                {
                    aspCurves.Add(pComponent.Curve);
                }
            }

            foreach (IwCurve pCurveInUV in aspCurves)
            {
                IwExtent3d sBoundBox = new IwExtent3d();
                IwPseudoBox sPseudoBox = new IwPseudoBox();
                pCurveInUV.CalculateBoundingBox(
                    pCurveInUV.NaturalInterval, ref sBoundBox, ref sPseudoBox);
                bool bTrimLine = false;
                IwVector2d vTrimLinePt1 = (default(IwVector2d));
                IwVector2d vTrimLinePt2 = (default(IwVector2d));
                IwVector3d vTrimLinePt13d = (default(IwVector3d));
                IwVector3d vTrimLinePt23d = (default(IwVector3d));
                {
                    // Here we check if the component curve is a line
                    // and if so save off the end points so we can
                    // trim our node extents down to this line.
                    if (pCurveInUV.IsLine(4, 1e-6,
                        out vTrimLinePt13d,
                        out vTrimLinePt23d))
                    {
                        // The z value of the 3D end points is dropped, because the trim curve
                        // lives in UV and only x and y are used.
                        vTrimLinePt1.Set(vTrimLinePt13d.x, vTrimLinePt13d.y);
                        vTrimLinePt2.Set(vTrimLinePt23d.x, vTrimLinePt23d.y);
                        bTrimLine = true;
                    }
                }
                IwExtent2d sUVExtent = new IwExtent2d(new IwVector2d(sBoundBox.Min.x, sBoundBox.Min.y),
                      new IwVector2d(sBoundBox.Max.x, sBoundBox.Max.y));
                // The curve box is padded by one millionth of its own diagonal, so a curve lying
                // exactly on a node edge still overlaps that node. A diagonal of (2, 1) pads by
                // (2e-6, 1e-6).
                IwVector2d UVTol = sUVExtent.DiagonalVector;
                UVTol *= 1e-6;
                sUVExtent.ExpandAbsolute(UVTol.x, UVTol.y);

                // Figure out the UV spans
                IwVector2d vSpans = m_sUVDomain.DiagonalVector;
                double dAspectRatio = 1.0;
                bool bHaveAspectRatio = (false);
                // If we have a longskinny surface, the implant subdivision function is prone
                // to problems. First, get a reasonable aspect ratio.
                if (vSpans.x > vSpans.y * 20.0)
                {
                    bHaveAspectRatio = (true);
                    // The same formula is used in both branches, so the ratio is above 20 for
                    // domains that are wide in U and below 1/20 for domains that are tall in V.
                    // For spans of 40 by 1 it is 40; for spans of 1 by 40 it is 0.025.
                    dAspectRatio = vSpans.x / vSpans.y;
                }
                if (vSpans.y > vSpans.x * 20.0)
                {
                    bHaveAspectRatio = (true);
                    dAspectRatio = vSpans.x / vSpans.y;
                }

                // Fix up long, skinny surfaces to be more near-squares
                if (vSpans.x > vSpans.y * 100.0)
                    vSpans.x = vSpans.x / 100.0;
                else
                if (vSpans.x > vSpans.y * 10.0)
                    vSpans.x = vSpans.y * 10.0;
                if (vSpans.y > vSpans.x * 100.0)
                    vSpans.y = vSpans.y / 100.0;
                else
                if (vSpans.y > vSpans.x * 10.0)
                    vSpans.y = vSpans.x * 10.0;

                // Fill in max UV side lengths
                double l = vSpans.Length();
                // The maximum UV side length is the diagonal of the squashed spans divided by
                // m_dTrimSubdivisionFactor. For spans of 1 by 1 and a factor of 10, l is about
                // 1.414, the length is about 0.1414, and its square is about 0.02.
                double dMaxSideLengthU = l / m_dTrimSubdivisionFactor;
                double dMaxSideLengthUSquared =
                      (l / m_dTrimSubdivisionFactor) *
                      (l / m_dTrimSubdivisionFactor);
                // During a boolean, a straight trim is given a floor of a tenth of its own extent
                // diagonal, so leaves stop subdividing sooner along lines. For a diagonal of
                // length 5 the floor is 0.5, so nodes under 0.25 squared become boundary leaves.
                if (bTrimLine && IwCacheMgr.m_bDoingBoolean)
                {
                    IwVector2d dimV = sUVExtent.DiagonalVector;
                    double dDim = dimV.Length();
                    dDim /= 10.0;
                    dMaxSideLengthUSquared = System.Math.Max(
                      dMaxSideLengthUSquared,
                      dDim * dDim);
                }
                IwVector2d vMinChordDimsUV = new IwVector2d();
                vMinChordDimsUV.Set(0.0, 0.0);
                // The minimum chord dimensions stay at zero unless the domain is beyond 20:1. When
                // they are set, a node narrower than the domain diagonal divided by the factor in
                // either direction is never split further.
                if (bHaveAspectRatio)
                    vMinChordDimsUV = m_sUVDomain.DiagonalVector / m_dTrimSubdivisionFactor;

                // Get overlaping nodes on face
                IwTArray<int> sUVNodes = new IwTArray<int>(256);
                FindUVNodes(sUVExtent, sUVNodes);
                // Finding no overlapping node here ends the whole method, so components after this
                // one are not implanted.
                if (sUVNodes.Size == 0)
                    return;

                // Linearize UV implant
                double dChordHeightTolerance = 0.0;
                double dAngleTolerance = 20.0;
                IwExtent1d spInterval = pCurveInUV.NaturalInterval;
                IwCurveCacheRef pImpCurveTree = null;
                // Only curves that are not lines get a tessellated curve tree. A null
                // pImpCurveTree therefore means a line, and the line test below is used instead.
                if (!bTrimLine)
                {
                    // A chord height tolerance of 0 with an angle tolerance of 20 degrees and
                    // dMaxSideLengthU makes the linearization depend on angle and length only.
                    pImpCurveTree = new IwCurveCacheRef(pCurveInUV, spInterval, true,
                      dChordHeightTolerance, dAngleTolerance, dMaxSideLengthU, 0, true, 0.0, 0.0);
                    IwAssert.NotNull(pImpCurveTree);
                    pImpCurveTree.Tessellate();
                }

                // For each node
                IwTArray<int> pNodes = new IwTArray<int>(16);
                IwTreeRef<int> pTreeRef = Tree;
                for (int ii = 0; ii < sUVNodes.Size; ii++)
                {
                    int nParent = sUVNodes[ii];
                    IwTreeNodeRef<int> pNode = pTreeRef.m_pNodes[nParent];
                    IwAssert.IsTrue(pNode.m_eAuxDataType == IwAuxDataType.AuxData ||
                      pNode.m_eAuxDataType == IwAuxDataType.BezierSurface ||
                      pNode.m_eAuxDataType == IwAuxDataType.BezierSurfaceHead ||
                      pNode.m_eAuxDataType == IwAuxDataType.AnalyticSurface);

                    pNodes.Add(nParent);
                    while (pNodes.Size > 0)
                    {
                        nParent = pNodes.LastElement;
                        pNode = pTreeRef.m_pNodes[nParent];
                        pNodes.RemoveLast();
                        // Only leaves are tested or split. A popped node that already has children
                        // is dropped without pushing its children.
                        if (pNode.m_lChild1 == -1)
                        {
                            int nData = pNode.m_pData;
                            IwExtent2d sUVTreeExtent = GetAuxUVDomain(nData);
                            IwExtent3d UVExtent = new IwExtent3d(
                              new IwVector3d(sUVTreeExtent.Min),
                              new IwVector3d(sUVTreeExtent.Max));
                            // Curve case: a leaf the tessellated curve does not cross is skipped,
                            // so only leaves the curve really passes through are marked as
                            // boundary.
                            if (pImpCurveTree != null)
                                if (!pImpCurveTree.Tree.IntersectsBox(UVExtent))
                                    continue;

                            if (pImpCurveTree == null)
                                // Intersect line with node extents
                                if (sUVExtent.AreDisjoint(sUVTreeExtent))
                                    continue;

                            // Line case: after the cheap box test, the line is clipped to the leaf
                            // box. A leaf that the segment misses, but that lies inside the line's
                            // bounding box, is skipped.
                            if (pImpCurveTree == null)
                            {
                                bool lniter;
                                IwExtent1d crIntersectedInterval = new IwExtent1d();
                                sUVTreeExtent.TrimLine2d(
                                    vTrimLinePt1, vTrimLinePt2,
                                    out lniter, ref crIntersectedInterval
                                );
                                if (!lniter)
                                    continue;
                            }

                            IwVector2d vDims = (sUVTreeExtent.Max - sUVTreeExtent.Min);
                            // A leaf becomes a boundary leaf and records this edgeuse when
                            // subdivision is off, when it is already small enough, or when it has
                            // reached the minimum chord dimensions. Otherwise it is split, and
                            // both halves are pushed so they are tested again.
                            if (!bDoSubdivision ||
                                vDims.LengthSquared() < dMaxSideLengthUSquared ||
                                vDims.x < vMinChordDimsUV.x ||
                                vDims.y < vMinChordDimsUV.y)
                            {
                                SetAuxNodeClass(nData, IwNodeClassType.OnBoundary);

                                IwCurveListRef sCLData = (default(IwCurveListRef));
                                sCLData.m_pEU = pEdgeuse;
                                sCLData.m_lNext = -1;
                                AddCurveListToNode(nParent, sCLData);
                            }
                            else
                            {
                                IwSrfParamType eSplitDir;
                                // dAspectRatio biases the split toward the long direction of a
                                // long, skinny domain. With the default ratio of 1.0 the longer
                                // side of the node is split. With spans of 1 by 40 the ratio is
                                // 0.025, so U is split whenever the node's width exceeds 0.025
                                // times its height, which keeps nodes from growing ever thinner
                                // across V.
                                if (vDims.x > vDims.y * dAspectRatio)
                                    eSplitDir = IwSrfParamType.UDirection;
                                else
                                    eSplitDir = IwSrfParamType.VDirection;

                                // The node is read again after the split so that the new child
                                // indices are seen, because the copy taken before SubdivideNode
                                // still holds the old values.
                                SubdivideNode(nParent, eSplitDir, true, false);

                                pNode = pTreeRef.m_pNodes[nParent];
                                pNodes.Add(pNode.m_lChild1);
                                pNodes.Add(pNode.m_lChild2);
                            }
                        }
                    }
                }

                // A negative diagonal means rFaceExtent has not been set yet, so the first implant
                // extent replaces it instead of being joined to it.
                IwVector2d sTempFaceDims = rFaceExtent.DiagonalVector;
                if (sTempFaceDims.x < 0.0 || sTempFaceDims.y < 0.0)
                {
                    rFaceExtent = sUVExtent;
                    continue;
                }
                // The union writes back into rFaceExtent, which grows by every component, so it
                // ends up covering the whole boundary.
                sUVExtent.Union(rFaceExtent, ref rFaceExtent);
            }
        }

        /// <summary>
        /// Call this function to build a node-tree out from a vertex that lies on a boundary edge.
        /// The vertex is assumed to fall in the 2d UV space of the trim curve. Much like the ImplantEdgeuse
        /// function, you should never need to use this function. It is used in this cache reference class internally.
        /// </summary>
        /// <param name="pVertexuse">The IwVertexuse for which you want to add implant.</param>
        /// <param name="rFaceExtent">This gets expanded by the extent of this implant. When you are done with the tree,
        /// this extent represents the extent of the entire tree. It is also the only way you can get a 2d uv extent
        /// for the entire tree since you can't simply just use the boundary of the surface.</param>
        /// <param name="surfaceForDrop">Surface to which the vertex belongs (usually  the m_crSurface variable).</param>
        public void ImplantVertexuse(IwVertexuse pVertexuse, IwExtent2d rFaceExtent, IwSurface surfaceForDrop)
        {
            IwVertex pVertex = pVertexuse.Vertex;

            IwVector2d vUVPoint = (default(IwVector2d));
            // The vertex is dropped onto a surface copy supplied by the caller rather than onto
            // m_crSurface.
            pVertexuse.ComputeUVPoint(ref vUVPoint, surfaceForDrop);

            IwPeriodicUVDomain pPeriodicUVDomain = m_crSurface.PeriodicUVDomain;
            // The point is normalized into the periodic domain first, so a vertex on a seam finds
            // nodes inside the tree's UV range.
            vUVPoint = pPeriodicUVDomain.NormalizePoint(vUVPoint);

            IwVector3d vPointOnSurface, vPartialDerivativeU, vPartialDerivativeV;
            m_crSurface.Evaluate1stDerivatives(
                vUVPoint, true, true,
                out vPointOnSurface, out vPartialDerivativeU, out vPartialDerivativeV);

            IwVector2d vVertexTol = (default(IwVector2d));
            double dUVStepU = vPartialDerivativeU.Length();
            double dUVStepV = vPartialDerivativeV.Length();
            // The two UV step sizes are kept within a factor of ten of each other. A nearly
            // degenerate direction would otherwise turn the vertex tolerance into a huge UV box,
            // or divide by zero. With derivative lengths of 10 and 0.5, V is raised to 10, so a
            // vertex tolerance of 0.01 becomes 0.001 in both U and V.
            if (dUVStepU < dUVStepV / 10.0)
                dUVStepU = dUVStepV;
            if (dUVStepV < dUVStepU / 10.0)
                dUVStepV = dUVStepU;
            vVertexTol.x = pVertex.Tolerance / dUVStepU;
            vVertexTol.y = pVertex.Tolerance / dUVStepV;

            IwExtent2d vVertexExtentUV = new IwExtent2d(
                vUVPoint - vVertexTol,
                vUVPoint + vVertexTol);

            IwTArray<int> pNodes = new IwTArray<int>(16);
            FindUVNodes(vVertexExtentUV, pNodes);

            // Every vertex is expected to lie in at least one node, because the edgeuse implants
            // ran first and set up the nodes around the boundary.
            IwAssert.IsTrue((pNodes.Size > 0));

            //
            // set the flag to show that node was intersected
            //
            for (int ii = 0; ii < pNodes.Size; ii++)
            {
                int nNodeIdx = pNodes[ii];
                IwTreeNodeRef<int> pNode = m_pTree.m_pNodes[nNodeIdx];
                // Only leaves record the vertex. Each one is marked as boundary and keeps the UV
                // point and UV tolerance for later classification.
                if (pNode.m_lChild1 == -1)
                {
                    IwAssert.IsTrue(
                        pNode.m_eAuxDataType == IwAuxDataType.AuxData ||
                        pNode.m_eAuxDataType == IwAuxDataType.BezierSurface ||
                        pNode.m_eAuxDataType == IwAuxDataType.BezierSurfaceHead ||
                        pNode.m_eAuxDataType == IwAuxDataType.AnalyticSurface);

                    int nData = pNode.m_pData;
                    SetAuxNodeClass(nData, IwNodeClassType.OnBoundary);

                    IwVertexListRef sCurveData = (default(IwVertexListRef));
                    sCurveData.m_pVU = pVertexuse;
                    sCurveData.m_vUVPoint = vUVPoint;
                    sCurveData.m_vUVTol = vVertexTol;
                    sCurveData.m_lNext = -1;
                    AddVertexListToNode(nNodeIdx, sCurveData);
                }
            }

            // expand the face's UV offset by the totality of the trim curve
            IwVector2d sTempFaceDims = rFaceExtent.DiagonalVector;
            // rFaceExtent is passed by value here, so this growth is not seen by the caller.
            if (sTempFaceDims.x < 0.0 || sTempFaceDims.y < 0.0)
            {
                rFaceExtent = vVertexExtentUV;
                return;
            }
            vVertexExtentUV.Union(rFaceExtent, ref rFaceExtent);
        }
        /// <summary>
        /// Call this function to find out where a point lies in or on a trimmed surface.
        /// </summary>
        /// <param name="crUVPoint">The UV point of interest.</param>
        /// <param name="eClassification">This is the class of the point, where IobFace means IobInternal, i.e. the UV point
        /// lies somewhere in the interior of the surface.</param>
        /// <param name="rpObjectInOrOn">The object of the classification, i.e., if the IwPointClassType (eClassification) is
        /// IobTrimCurve, this is the surface curve that the point lies on.</param>
        public override void PointClassify(
            IwVector2d crUVPoint,
            out IwPointClassType eClassification,
            out object rpObjectInOrOn)
        {
            eClassification = IwPointClassType.Unknown;
            rpObjectInOrOn = null;
            IwPointClass sPointLocation = new IwPointClass();
            GetFace().PointClassify(crUVPoint, false, true, ref sPointLocation);

            eClassification = sPointLocation.PointClass;
            // External points return no object. Any other class returns the object the face
            // classifier used.
            if (eClassification != IwPointClassType.External)
                rpObjectInOrOn = sPointLocation.ObjectUsed;
        }
        /// <summary>
        /// Propagates classifications to nodes after the initial node has been classified. It is a bit
        /// complicated since you don't pass down all surface information to the auxillary data.
        /// </summary>
        /// <param name="pCurrNode">The current node for which the classification has already
        /// been performed and for which APU want to propogate to other nodes.</param>
        /// <param name="rlNumUnknownNodes">The number of unknown nodes to find.</param>
        /// <param name="rAdjacentNodes">An array that is a work array used in this function.</param>
        public void PropigateClassifications(
            int pCurrNode,
            int rlNumUnknownNodes,
            IwTArray<int> rAdjacentNodes)
        {
            // The unknown count is passed by value. The decrements below only limit this call and
            // do not change the caller's count.
            if (rlNumUnknownNodes == 0)
                return;
            IwTArray<int> pNodes = new IwTArray<int>(64);
            pNodes.Add(pCurrNode);

            IwTreeNodeRef<int> pNode = m_pTree.m_pNodes[pCurrNode];
            int nData = pNode.m_pData;
            IwAuxDataRef pAux = m_sAuxMgr[nData];
            IwNodeClassType eNodeClass = pAux.m_eNodeClass;

            // The starting node is counted as one of the unknown nodes that have been resolved.
            rlNumUnknownNodes--;
            if (rlNumUnknownNodes == 0)
                return;

            while (pNodes.Size > 0)
            {
                int nNodeTree = pNodes.LastElement;
                pNodes.RemoveLast();
                IwTreeNodeRef<int> sNodeTree = m_pTree.m_pNodes[nNodeTree];
                int nAuxData = sNodeTree.m_pData;
                IwAuxDataRef sNodeAux = m_sAuxMgr[nAuxData];

                FindUVNodes(sNodeAux.m_sUVDomain, rAdjacentNodes);
                for (int ii = 0; ii < rAdjacentNodes.Size; ii++)
                {
                    int nAdjNodeIdx = rAdjacentNodes[ii];
                    IwTreeNodeRef<int> sAdjNode = m_pTree.m_pNodes[nAdjNodeIdx];
                    int nAdjAuxIdx = sAdjNode.m_pData;
                    IwAuxDataRef sAdjAux = m_sAuxMgr[nAdjAuxIdx];

                    // Only leaves that are still Unknown take the class, so leaves classed as
                    // boundary or already resolved are never overwritten.
                    if (sAdjNode.m_lChild1 != -1 ||
                         sAdjAux.m_eNodeClass != IwNodeClassType.Unknown)
                        continue;

                    // Leaves that share only a corner point are not filled, because a shared
                    // corner does not show that both lie on the same side of a trim.
                    if (sAdjAux.m_sUVDomain.IsTouchingOnePointAt2DCorner(sNodeAux.m_sUVDomain))
                        continue;

                    // The neighbour takes the start node's class and face, and it is then pushed
                    // so the fill carries on from it.
                    sAdjAux.m_eNodeClass = eNodeClass;
                    sAdjAux.m_pFace = pAux.m_pFace;
                    m_sAuxMgr[nAdjAuxIdx] = sAdjAux;

                    rlNumUnknownNodes--;
                    if (rlNumUnknownNodes == 0)
                        return;

                    pNodes.Add(nAdjNodeIdx);

                    //
                    // Go up the tree looking for cases where all children
                    // of a parent have been marked as inside or outside.
                    // Once we find a parent whose children aren't all marked
                    // as either inside or outside, stop going up the tree.
                    //
                    int nParentIdx = sAdjNode.m_lParent;
                    while (nParentIdx != -1)
                    {
                        IwTreeNodeRef<int> sParentNode = m_pTree.m_pNodes[nParentIdx];
                        int nParentAuxIdx = sParentNode.m_pData;
                        IwAuxDataRef sParentAux = m_sAuxMgr[nParentAuxIdx];

                        int nChild1Node = m_pTree.GetChild1OfNode(nParentIdx);
                        int nChild2Node = m_pTree.GetChild2OfNode(nParentIdx);
                        int nChild1Idx = m_pTree.GetNodeData(nChild1Node);
                        int nChild2Idx = m_pTree.GetNodeData(nChild2Node);
                        IwAuxDataRef sChild1 = m_sAuxMgr[nChild1Idx];
                        IwAuxDataRef sChild2 = m_sAuxMgr[nChild2Idx];
                        // A parent is marked once both children are marked. The class is then
                        // carried upward only while the two children agree.
                        if (sChild1.m_bIsMarked && sChild2.m_bIsMarked)
                        {
                            sParentAux.m_bIsMarked = true;
                            m_sAuxMgr[nParentAuxIdx] = sParentAux;
                        }
                        // Check invalid condition, i.e. one inside, one outside.
                        if (sChild1.m_eNodeClass != sChild2.m_eNodeClass)
                            break;

                        sParentAux.m_eNodeClass = eNodeClass;
                        sParentAux.m_pFace = pAux.m_pFace;
                        m_sAuxMgr[nParentAuxIdx] = sParentAux;

                        // Go up to the next parent
                        nParentIdx = sParentNode.m_lParent;
                    }
                }
            }
        }
        /// <summary>
        /// Determines the intersection of the node with the Brep and stores off the orientation information
        /// for this node in the auxillary manager. This information is then used by all of the classification
        /// functions
        /// </summary>
        public void MarkFaceContainment()
        {
            IwTreeRef<int> pTree = Tree;
            int nTopNode = pTree.TopNode;
            IwTArray<int> pHold = new IwTArray<int>(100);
            pHold.Add(nTopNode);
            int nNumUnknown = 0;
            IwTreeNodeRef<int> pNode;

            // Figure out whats already known since the implant
            while (pHold.Size > 0)
            {
                int nNodeTree = pHold.LastElement;
                pNode = pTree.m_pNodes[nNodeTree];
                pHold.RemoveLast();
                IwAssert.IsTrue(
                    pNode.m_eAuxDataType == IwAuxDataType.AuxData ||
                    pNode.m_eAuxDataType == IwAuxDataType.BezierSurface ||
                    pNode.m_eAuxDataType == IwAuxDataType.BezierSurfaceHead ||
                    pNode.m_eAuxDataType == IwAuxDataType.AnalyticSurface);

                if (pNode.m_lChild1 != -1)
                {
                    pHold.Add(pNode.m_lChild1);
                    IwAssert.IsTrue(pNode.m_lChild2 != -1);
                    pHold.Add(pNode.m_lChild2);
                }
                else
                {
                    int nDataIdx = pNode.m_pData;
                    IwAuxDataRef sAuxData = m_sAuxMgr[nDataIdx];
                    IwNodeClassType eNodeClass = sAuxData.m_eNodeClass;

                    // First pass: boundary leaves are marked, and the mark moves up to every
                    // ancestor whose two children are both marked. Those ancestors become
                    // OnBoundary too.
                    if (eNodeClass == IwNodeClassType.OnBoundary)
                    {
                        sAuxData.m_bIsMarked = true;
                        m_sAuxMgr[nDataIdx] = sAuxData;

                        int nParentNodeIdx = pNode.m_lParent;
                        while (nParentNodeIdx != -1)
                        {
                            IwTreeNodeRef<int> pParentNode = pTree.m_pNodes[nParentNodeIdx];
                            int nParentAux = pParentNode.m_pData;
                            IwAuxDataRef sParentAux = m_sAuxMgr[nParentAux];

                            int nChild1Node = pTree.GetChild1OfNode(nParentNodeIdx);
                            int nChild2Node = pTree.GetChild2OfNode(nParentNodeIdx);
                            int nChild1Idx = pTree.GetNodeData(nChild1Node);
                            int nChild2Idx = pTree.GetNodeData(nChild2Node);

                            IwAuxDataRef sChild1 = m_sAuxMgr[nChild1Idx];
                            IwAuxDataRef sChild2 = m_sAuxMgr[nChild2Idx];
                            // The climb stops at the first parent with an unmarked child, because
                            // higher ancestors cannot be fully marked either.
                            if (!sChild1.m_bIsMarked || !sChild2.m_bIsMarked)
                                break;

                            sParentAux.m_bIsMarked = true;
                            m_sAuxMgr[nParentAux] = sParentAux;

                            sParentAux.m_eNodeClass =
                                  IwNodeClassType.OnBoundary;
                            m_sAuxMgr[nParentAux] = sParentAux;

                            // Go up to the next parent
                            nParentNodeIdx = pParentNode.m_lParent;
                        }
                    }
                    else
                    if (eNodeClass == IwNodeClassType.Unknown)
                        nNumUnknown++;
                }
            }
            IwTArray<int> pNodes = new IwTArray<int>(100);
            IwTArray<int> pAdjNodes = new IwTArray<int>(100);
            IwTArray<int> pCurveLists = new IwTArray<int>(100);

            // Now determine inside and outside of node with surface boundaries
            pHold.Add(nTopNode);
            // Second pass: Unknown leaves next to boundary leaves are classified from the side of
            // the nearby trim curve, and the result is flooded out to their neighbours.
            while (pHold.Size > 0 && nNumUnknown > 0)
            {
                int nNodeTree = pHold.LastElement;
                pNode = pTree.m_pNodes[nNodeTree];
                pHold.RemoveLast();
                if (pNode.m_lChild1 != -1)
                {
                    pHold.Add(pNode.m_lChild1);
                    IwAssert.IsTrue(pNode.m_lChild2 != -1);
                    pHold.Add(pNode.m_lChild2);
                }
                else
                {
                    int nDataIdx = pNode.m_pData;
                    IwAuxDataRef sAuxData = m_sAuxMgr[nDataIdx];
                    IwNodeClassType eNodeClass = sAuxData.m_eNodeClass;

                    if (eNodeClass == IwNodeClassType.OnBoundary)
                    {
                        FindUVNodes(
                            sAuxData.m_sUVDomain, pAdjNodes);
                        // For each adjacent node, check for a marked leaf node
                        for (int ii = 0; ii < pAdjNodes.Size; ii++)
                        {
                            int nAdjNode = pAdjNodes[ii];
                            IwTreeNodeRef<int> pAdjTreeNode = pTree.m_pNodes[nAdjNode];
                            if (pAdjTreeNode.m_lChild1 != -1)
                                continue;
                            int nChild1Data = pAdjTreeNode.m_pData;
                            IwAuxDataRef sAdjAuxData = m_sAuxMgr[nChild1Data];
                            if (sAdjAuxData.m_eNodeClass != IwNodeClassType.Unknown)
                                continue;

                            if (sAdjAuxData.m_sUVDomain.IsTouchingOnePointAt2DCorner(sAuxData.m_sUVDomain))
                                continue;

                            // A neighbour is used only when its curve list refers to a single
                            // edgeuse, or to two edgeuses of the same edge. Any third edgeuse
                            // clears pCornerTest1, so leaves near corners, where the side is
                            // ambiguous, are skipped.
                            IwEdgeuse pCornerTest1 = null;
                            IwEdgeuse pCornerTest2 = null;
                            GetCurveListOfNode(nAdjNode, pCurveLists);

                            for (int jj = 0; jj < pCurveLists.Size; jj++)
                            {
                                IwCurveListRef pCurveList =
                                      m_sCurveLists[pCurveLists[jj]];
                                IwEdgeuse pEdgeUse = pCurveList.m_pEU as IwEdgeuse;
                                IwAssert.NotNull(pEdgeUse);
                                if (pEdgeUse != pCornerTest1 &&
                                     pEdgeUse != pCornerTest2)
                                {
                                    if (pCornerTest1 == null)
                                    {
                                        pCornerTest1 = pEdgeUse;
                                        continue;
                                    }
                                    if (pCornerTest2 == null)
                                        if (pEdgeUse.Edge == pCornerTest1.Edge)
                                        {
                                            pCornerTest2 = pEdgeUse;
                                            continue;
                                        }
                                    pCornerTest1 = null;
                                    break;
                                }
                            }
                            // The single-edgeuse case is handled here. When a leaf has two uses of
                            // one edge, pCornerTest2 is set and the leaf is left for the
                            // point-classify pass.
                            if (pCornerTest1 != null)
                                if (pCornerTest1.UVTrimCurve != null)
                                    if (pCornerTest2 == null)
                                    {
                                        // Edgeuse curve is both sides, no corners
                                        IwVector2d test_point_uv =
                                            sAdjAuxData.m_sUVDomain.Evaluate(
                                              0.5, 0.5);
                                        IwVector3d test_point_euv =
                                            new IwVector3d(test_point_uv.x, test_point_uv.y, 0.0);

                                        IwSolutionArray spSolutions =
                                              IwSolutionArray.RecycleSolution();
                                        try
                                        {
                                            // The nearest point on the trim curve to the leaf
                                            // centre is found. Only a single solution is accepted.
                                            pCornerTest1.UVTrimCurve.GlobalPointSolve(
                                                pCornerTest1.UVTrimCurve.NaturalInterval,
                                                IwSolverOperationType.Minimize,
                                                test_point_euv,
                                                1e-6,
                                                default(double?),
                                                null,
                                                IwSolutionRequestedType.Single,
                                                spSolutions);

                                            if (spSolutions.Size == 1)
                                            {
                                                IwSolution sSolution = spSolutions[0];
                                                double dDecompParam = sSolution.m_vStart[0];
                                                IwExtent1d spReparamInterval =
                                                      pCornerTest1.UVTrimCurve.NaturalInterval;
                                                // Foot points at a curve end are rejected, because
                                                // the binormal side test is not reliable next to a
                                                // vertex.
                                                if (!(spReparamInterval.IsValueOnBoundary(
                                                    dDecompParam,
                                                        1e-6)))
                                                {
                                                    // Ok, here we have a valid point
                                                    // so we can do normal classification and draw on the surface
                                                    IwVector3d spZ = (default(IwVector3d));
                                                    IwVector3d spPointSurf = (default(IwVector3d));
                                                    IwVector3d crPoint, spBinormal;
                                                    m_crSurface.EvaluatePoint(test_point_uv, out spPointSurf);
                                                    pCornerTest1.UVTrimCurve.EvaluatePoint(dDecompParam,
                                                      out crPoint);
                                                    IwVector2d spDecompUVPoint =
                                                      new IwVector2d(
                                                          crPoint.x,
                                                          crPoint.y);
                                                    // The foot point has to lie inside the leaf, so the
                                                    // trim that decides the side is the one actually
                                                    // crossing that leaf.
                                                    if (!sAdjAuxData.m_sUVDomain.ContainsPoint2d(spDecompUVPoint))
                                                        continue;

                                                    pCornerTest1.EvaluateBinormal(
                                                        dDecompParam, false, out spZ, out spBinormal);
                                                    IwVector3d spDifference =
                                                          spPointSurf - spZ;
                                                    double dDistSq = spDifference.LengthSquared();
                                                    double dEdgeTol = pCornerTest1.Edge.Tolerance;
                                                    dEdgeTol *= dEdgeTol;
                                                    // Centres within the edge tolerance of the curve are
                                                    // left unclassified, because the side cannot be told
                                                    // apart from the tolerance band.
                                                    if (dDistSq < dEdgeTol) continue;
                                                    // The sign of the binormal against the offset from
                                                    // the curve point to the surface point gives the
                                                    // side. Positive means Inside. Values within plus or
                                                    // minus 1e-12 leave the leaf Unknown.
                                                    if (spBinormal.Dot(spDifference) >
                                                          1e-12)
                                                    {
                                                        sAdjAuxData.m_eNodeClass =
                                                              IwNodeClassType.Inside;
                                                        sAdjAuxData.m_pFace =
                                                              pCornerTest1.Face;
                                                        m_sAuxMgr[nChild1Data] = sAdjAuxData;
                                                        PropigateClassifications(nAdjNode, nNumUnknown, pNodes);
                                                    }
                                                    else
                                                    if (spBinormal.Dot(spDifference) <
                                                          -1e-12)
                                                    {
                                                        sAdjAuxData.m_eNodeClass =
                                                            IwNodeClassType.Outside;
                                                        sAdjAuxData.m_pFace = null;
                                                        m_sAuxMgr[nChild1Data] = sAdjAuxData;
                                                        PropigateClassifications(nAdjNode, nNumUnknown, pNodes);
                                                    }

                                                    if (nNumUnknown == 0)
                                                        return;
                                                }
                                            }
                                        }
                                        finally
                                        {
                                            // The recycled solution array is returned in finally,
                                            // even when a continue leaves the block early.
                                            IwSolutionArray.RecycleSolution(spSolutions);
                                        }
                                    }
                        }
                    }
                }
            }

            // Mark the unmarked leaf nodes with point class
            pHold.ReSet();
            pHold.Add(nTopNode);
            int l_node = FindUnmarkedLeafNode(
                  IwNodeClassType.Unknown, pHold);
            while (l_node != -1)
            {
                int nDataIdx = m_pTree.GetNodeData(l_node);
                IwAuxDataRef sAuxData = m_sAuxMgr[nDataIdx];

                object pObjectInOrOn = null;
                IwPointClassType obj_type;
                PointClassify(
                  sAuxData.m_sUVDomain.Evaluate(0.5, 0.5), out obj_type,
                  out pObjectInOrOn);
                // Only the Face class counts as Inside. External, edge or vertex results at the
                // centre all make the leaf Outside.
                if (obj_type == IwPointClassType.Face)
                {
                    sAuxData.m_eNodeClass = IwNodeClassType.Inside;
                    sAuxData.m_pFace = pObjectInOrOn as IwFace;
                }
                else
                {
                    sAuxData.m_eNodeClass = IwNodeClassType.Outside;
                    sAuxData.m_pFace = null;
                }
                m_sAuxMgr[nDataIdx] = sAuxData;
                PropigateClassifications(l_node, nNumUnknown, pNodes);
                if (nNumUnknown == 0)
                    break;
                l_node = FindUnmarkedLeafNode(
                      IwNodeClassType.Unknown, pHold);
            }
        }
        /// <summary>
        /// Call this function to draw the tree associated with this cache object including boundary.
        /// This is a debugging call that should only be called in debugging mode.
        /// </summary>
        /// <param name="bDrawGeometry">When true, the boundary of the surface is drawn in UV. When false,
        /// only the tree is drawn.</param>
        public void Draw2D(bool bDrawGeometry)
        {
            if (bDrawGeometry)
            {
                IwFace pFace = GetFace();
                IwTArray<IwFace> spFaces = new IwTArray<IwFace>();

                // A compound face draws every face it holds. A plain face draws only itself.
                IwCFace pCFace = pFace as IwCFace;
                if (pCFace != null)
                    pCFace.GetFaces(spFaces);
                else
                    spFaces.Add(pFace);

                for (int i = 0; i < spFaces.Size; i++)
                {
                    IwFaceuse pFaceUp = spFaces[i].UpwardFaceuse;
                    IwTArray<IwLoopuse> spLoopUses = new IwTArray<IwLoopuse>();
                    pFaceUp.GetLoopuses(spLoopUses);

                    IwTArray<IwVertexuse> pVertuses = new IwTArray<IwVertexuse>();
                    IwTArray<IwEdgeuse> pEdgeUses = new IwTArray<IwEdgeuse>();

                    for (int jj = 0; jj < spLoopUses.Size; jj++)
                    {
                        IwLoopuse pLoop = spLoopUses[jj];
                        pLoop.GetVertexuses(pVertuses);

                        IwSurface pUVSurface;
                        pLoop.Faceuse.Face.Surface.Copy(out pUVSurface);

                        for (int kk = 0; kk < pVertuses.Size; kk++)
                        {
                            IwVertexuse pVU = pVertuses[kk];
                            IwVector2d vCurvePoint = (default(IwVector2d));
                            pVU.ComputeUVPoint(ref vCurvePoint, pUVSurface);
                            vCurvePoint.Draw();
                        }
                        pLoop.GetEdgeuses(pEdgeUses);

                        for (int ee = 0; ee < pEdgeUses.Size; ee++)
                            pEdgeUses[ee].UVTrimCurve.Draw();
                    }
                }
            }
            // The tree is always drawn, and it is drawn after the boundary geometry.
            Draw();
        }
    }
}
