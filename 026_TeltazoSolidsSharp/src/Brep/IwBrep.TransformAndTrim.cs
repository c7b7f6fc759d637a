/*
 * Applies a placement and optional per-axis scale to a whole brep. It also trims and sews lists of
 * breps into one, and trims surfaces by 3D curves and then keeps or deletes faces by a reference
 * point. It converts geometry to B-splines and refines it, refits edge intervals around one
 * vertex, and checks edge and edgeuse geometry through IwAssert. Transform calls TurnToNURBS when
 * the scale is not uniform, and TurnToNURBSAndSubdivide runs TurnToNURBS before it casts every
 * curve and surface to a B-spline. Both TrimAndSewBreps overloads follow one order: lamina edges,
 * coincident faces, face deletion, merge, sew.
 */
using System;
using System.Security.Permissions;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Brep
{
    public partial class IwBrep : IwTopology
    {
        #region Methods

        /// <summary>
        /// Scales each vertex, curve and surface per axis first, then applies the placement, and
        /// multiplies tolerances by the largest scale component. The passes run in order: vertices,
        /// curves, face tolerances, surfaces, restoring the natural-trim flag, then edge
        /// tolerances. With a null scale only the placement is applied and no tolerance changes.
        /// </summary>
        public void Transform(IwAxis2Placement crRotateNMove, IwVector3d? cpOptScale = null)
        {
            // The whole brep is notified before any of its geometry changes; each vertex and face
            // is notified again in its own pass.
            Notify(IwNotifyOperation.PreEditNotification, null, null);

            double dMaxScale = 1.0;
            IwVector3d pInverseScale = new IwVector3d(1.0, 1.0, 1.0);

            if (cpOptScale != null)
            {
                pInverseScale = cpOptScale.Value;
                dMaxScale = cpOptScale.Value.MaxDimension;
                // The brep tolerance is scaled before the component comparisons below, so they use
                // the scaled value.
                m_dTol = dMaxScale * m_dTol;

                // Components that nearly match x are snapped to x. Example: scale (2, 2.0000001,
                // 3), tolerance 1e-6, MaxDimension 3 gives m_dTol 3e-6; y becomes 2 and z stays 3,
                // so the scale is still non-uniform.
                if (Math.Abs(cpOptScale.Value.x - cpOptScale.Value.y) < m_dTol)
                {
                    pInverseScale.y = pInverseScale.x;
                }

                if (Math.Abs(cpOptScale.Value.x - cpOptScale.Value.z) < m_dTol)
                {
                    pInverseScale.z = pInverseScale.x;
                }

                // A difference that survives the snapping means non-uniform scaling. Implicit
                // offsets are then replaced at ten times the tolerance, and all geometry becomes
                // B-splines before any transform runs. A uniform scale skips this step.
                if (!IwMath.AreSame(pInverseScale.x, pInverseScale.y) ||
                    !IwMath.AreSame(pInverseScale.x, pInverseScale.z))
                {
                    // implicitly offset surfaces are not supported in scale operation
                    IwOffsetExecutive.ReplaceImplicitOffsets(this, Tolerance * 10);
                    TurnToNURBS();
                }
            }

            // Update all vertices and tolerances
            IwTArray<IwVertex> apVertices = new IwTArray<IwVertex>(256);
            GetVertices(apVertices);

            for (int i = 0; i < apVertices.Size; i++)
            {
                // IwVector3d is a value type, since it is used as a Nullable, so this local is a
                // copy; the result only reaches the vertex when it is assigned back through Point.
                IwVector3d pOldPt = apVertices[i].Point;
                apVertices[i].Notify(IwNotifyOperation.PreEditNotification, null, null);

                // The scale is applied component-wise in the original coordinates, before the
                // placement rotates and moves the point.
                if (cpOptScale != null)
                {
                    pOldPt.x = pOldPt.x * pInverseScale.x;
                    pOldPt.y = pOldPt.y * pInverseScale.y;
                    pOldPt.z = pOldPt.z * pInverseScale.z;
                    // The vertex tolerance grows by the largest scale factor, whatever the other
                    // axes are.
                    apVertices[i]
                        .SetTolerance(dMaxScale * apVertices[i].Tolerance, false);
                }

                crRotateNMove.TransformPoint(pOldPt, out pOldPt);

                apVertices[i].Point = pOldPt;
            }

            // Update all edges and tolerances
            IwTArray<IwCurve> apCurves = new IwTArray<IwCurve>();
            GetCurves(apCurves);

            for (int i = 0; i < apCurves.Size; i++)
            {
                IwCurve pCurve = apCurves[i];
                IwAssert.NotNull(pCurve);
                IwEdge pEdge = (IwEdge) pCurve.Owner;
                // Each edge curve receives the same placement and scale as the vertices, so the
                // edge ends follow the moved vertices.
                pCurve.Transform(crRotateNMove, cpOptScale);
            }

            // Update all face tolerances and naturally trimmed setting. At this point
            // It is safet to say that all trimmed surfaces are marked as not naturally trimmed
            // to prevent them from being updated by the surface transform operation.
            IwTArray<IwFace> apFaces = new IwTArray<IwFace>(256);
            GetFaces(apFaces);

            for (int i = 0; i < apFaces.Size; i++)
            {
                if (cpOptScale != null)
                {
                    // Face tolerances scale by the same largest factor as vertex tolerances.
                    apFaces[i].Tolerance = dMaxScale * apFaces[i].Tolerance;
                }

                // Entries for faces that are not naturally trimmed are set to null. The faces that
                // remain are the ones that were naturally trimmed before the surface pass, and
                // their flag is set back to true after it.
                if (!apFaces[i].IsNaturallyTrimmed())
                {
                    apFaces[i] = null;
                }
            }

            // Update all the surfaces
            IwTArray<IwSurface> apSurfaces = new IwTArray<IwSurface>();
            GetSurfaces(apSurfaces);

            for (int i = 0; i < apSurfaces.Size; i++)
            {
                IwSurface pSurface = apSurfaces[i];
                IwAssert.NotNull(pSurface);
                // The owning face is notified before its surface is changed. The cast sits outside
                // the try, so it is not covered by the catch below.
                IwFace pSurfaceOwningFace = (IwFace) pSurface.SurfaceOwner;
                pSurfaceOwningFace.Notify(IwNotifyOperation.PreEditNotification, null, null);

                try
                {
                    pSurface.Transform(crRotateNMove, cpOptScale);

                    // do not update paramertization of non-analytical surfaces
                    if (pSurface is IwAnalyticSurface)
                    {
                        pSurfaceOwningFace.UVDomain = pSurface.NaturalUVDomain;
                    }
                }
                catch
                {
                    // If the transform throws, a B-spline surface is replaced on its face by a new
                    // IwBSplineSurface built from it. Any other surface type ends in
                    // IwAssert.Fails.
                    if (pSurface is IwBSplineSurface pBsSurface)
                    {
                        IwBSplineSurface pNewSurface = new IwBSplineSurface(pBsSurface);
                        ReplaceSurface(pSurfaceOwningFace, pNewSurface, false, null, false, true,
                                       true);
                    }
                    else
                    {
                        IwAssert.Fails();
                    }
                }
            }

            // reset the naturally trimmed flag
            for (int i = 0; i < apFaces.Size; i++)
            {
                // Faces that were not naturally trimmed were nulled earlier and are skipped here.
                if (apFaces[i] != null)
                {
                    apFaces[i].m_bNaturalTrimming = true;
                }
            }

            // Update all edges and tolerances
            if (cpOptScale != null)
            {
                // Edge tolerances are scaled last, and only when a scale was given.
                IwTArray<IwEdge> apEdges = new IwTArray<IwEdge>(256);
                GetEdges(apEdges);

                for (int i = 0; i < apEdges.Size; i++)
                {
                    apEdges[i].SetTolerance(dMaxScale * apEdges[i].Tolerance, false);
                }
            }
        }

        /// <summary>
        /// Folds the list left to right into its first brep and returns that same object, changed
        /// in place. Each later brep is cleared of faces that coincide with the accumulated brep,
        /// merged in, sewn, and then disposed. A list with fewer than two breps returns null and
        /// changes nothing.
        /// </summary>
        public static IwBrep TrimAndSewBreps(IwTArray<IwBrep> brepsToTrimAndSew)
        {
            if (brepsToTrimAndSew.Size < 2)
            {
                return null;
            }

            IwBrep pTrimmedBrep = brepsToTrimAndSew[0];
            for (int i = 1; i < brepsToTrimAndSew.Size; i++)
            {
                IwBrep pBrepToBeTrimmed = brepsToTrimAndSew[i];

                // From a given brep, get all edges interior to any faces contained in it
                // that have only one face bordering.  
                IwTArray<IwEdge> apLaminarEdges = new IwTArray<IwEdge>();
                // Lamina edges are edges bordered by a single face, meaning the open boundary of
                // the incoming brep.
                pBrepToBeTrimmed.GetLaminaEdges(apLaminarEdges);

                // Find coincident faces to the set of lamina edges in the given brep.  This
                // function is needed since a given face or an edge could contain >1 coincidences.

                IwTArray<IwFace> apFaces = new IwTArray<IwFace>();
                // Collects the faces of the accumulated brep that coincide with those open edges.
                // Editing is turned on before faces are deleted.
                IwStatus sts = pTrimmedBrep.FindCoincidentFacesFromEdges(apLaminarEdges, apFaces);
                pTrimmedBrep.EditingEnabled = true;

                // Now delete the duplicate faces.  Choose bDeleteEdges in such a way as not to
                // result in invalid topology, and bOrphanSurface so that the surface will be
                // deleted only if there are no other faces that reference it.
                //
                if (apFaces.Size > 0)
                {
                    pTrimmedBrep.DeleteFacesAndSurroundingWireEdgesVertices(apFaces, false, true);
                }

                // Refresh the lamina edges in this brep
                apLaminarEdges = new IwTArray<IwEdge>();
                // Lamina edges are read again after the deletion, because removing faces changes
                // which edges border only one face.
                pTrimmedBrep.GetLaminaEdges(apLaminarEdges);

                // Same as above.  Find and delete coincident faces in the other brep
                sts = pBrepToBeTrimmed.FindCoincidentFacesFromEdges(apLaminarEdges, apFaces);
                pBrepToBeTrimmed.EditingEnabled = true;

                if (apFaces.Size > 0)
                {
                    pBrepToBeTrimmed.DeleteFacesAndSurroundingWireEdgesVertices(apFaces, false,
                                                                                true);
                }

                // Merge the two breps together...
                pTrimmedBrep.MergeBrep(pBrepToBeTrimmed,
                                       IwMergeOperationType.CombineOnly, 0,
                                       true);

                // now sew the two breps back together
                IwSewCallBack sewCallback = new IwSewCallBack();
                // Sewing tolerance is 100 times the accumulated brep's tolerance; for example,
                // 0.001 gives 0.1.
                IwSew sewer = new IwSew(sewCallback, pTrimmedBrep.Tolerance * 100, true, false);
                ParallelOptions pOptions = new ParallelOptions();
                // Sewing may use as many parallel workers as the machine has processors.
                pOptions.MaxDegreeOfParallelism = Environment.ProcessorCount;
                // The face count, edgeuse count and error figures that DoSewing returns are not
                // used.
                sewer.DoSewing(pTrimmedBrep, pOptions, null, null, out int lFaceCount,
                               out int lEdgeuseCount, out double dMaxError,
                               out double dAvgError, false);
                // The incoming brep is disposed only after its content has been merged into the
                // accumulated brep.
                pBrepToBeTrimmed.Dispose();
            }


            // IDs are regenerated once, after every merge, so that the combined brep has unique
            // IDs.
            pTrimmedBrep.IDMappersGenerateUniqueIDs();
            return pTrimmedBrep;
        }

        /// <summary>
        /// Merges every brep in brepsToTrim into the first one, disposing the others and skipping
        /// null entries. Each trimming brep then has its coincident faces pruned from the merged
        /// brep and is merged and sewn into it. The first brepsToTrim entry is returned, changed in
        /// place. The trimming breps are merged but not disposed.
        /// </summary>
        public static IwBrep TrimAndSewBreps(IwTArray<IwBrep> brepsToTrim,
                                             IwTArray<IwBrep> trimmingBreps)
        {
            // An empty brepsToTrim asserts and returns null. An empty trimmingBreps list returns
            // the merged brep without sewing.
            if (brepsToTrim.Size == 0)
            {
                IwAssert.Fails();
                return null;
            }

            IwBrep pTrimmedBrep = brepsToTrim[0];

            // Merge all the brepsToTrim into one brep
            for (int i = 1; i < brepsToTrim.Size; i++)
            {
                IwBrep pOtherBrepToTrim = brepsToTrim[i];

                if (pOtherBrepToTrim != null)
                {
                    // After the merge, the merged-in brep is disposed.
                    pTrimmedBrep.MergeBrep(pOtherBrepToTrim, IwMergeOperationType.CombineOnly, 0,
                                           true);
                    pOtherBrepToTrim.Dispose();
                }
            }

            pTrimmedBrep.EditingEnabled = true;

            // Look for duplicate faces between two breps, they need to be removed before
            // Attempting the sew operation
            for (int i = 0; i < trimmingBreps.Size; i++)
            {
                IwBrep pTrimmingBrep
                    =
                    trimmingBreps[i]; // get my list of lamina edges from the other brep

                IwTArray<IwEdge> apLaminarEdges = new IwTArray<IwEdge>();
                // Only lamina edges of the trimming brep are used, so faces are searched for and
                // deleted only in the merged brep.
                pTrimmingBrep.GetLaminaEdges(apLaminarEdges);

                IwTArray<IwFace> apFaces = new IwTArray<IwFace>();

                // Now, find the faces from the 2 breps that share an edge
                IwStatus sts = pTrimmedBrep.FindCoincidentFacesFromEdges(apLaminarEdges, apFaces);
                pTrimmedBrep.EditingEnabled = true;

                // on true coincidences, only one brep should have faces to delete
                if (apFaces.Size > 0)
                {
                    bool bDeleted = false;
                    // Here false is passed as the third argument, where the one-list overload
                    // passes true.
                    pTrimmedBrep.DeleteFacesAndSurroundingWireEdgesVertices(apFaces, false,
                                                                            bDeleted);
                }

                pTrimmedBrep.MergeBrep(pTrimmingBrep, IwMergeOperationType.CombineOnly, 0, true);

                // one we prune coincident edges. Now we need to run sewing
                IwSewCallBack sewCallback = new IwSewCallBack();
                // Sewing here uses ten times the tolerance, and sets the manifold-solid and
                // split-edges-with-vertices flags before DoSewing runs.
                double dTol = pTrimmedBrep.Tolerance * 10;
                IwSew sewer = new IwSew(sewCallback, dTol, true, false);
                ParallelOptions pOptions = new ParallelOptions();
                pOptions.MaxDegreeOfParallelism = Environment.ProcessorCount;
                sewer.m_bMakingManifoldSolid = true;
                sewer.m_bSplitEdgesWithVertices = true;
                sewer.DoSewing(pTrimmedBrep, pOptions, null, null, out int lFaceCount,
                               out int lEdgeuseCount, out double dMaxError,
                               out double dAvgError, false);
            }

            pTrimmedBrep.IDMappersGenerateUniqueIDs();
            return pTrimmedBrep;
        }

        /// <summary>
        /// Splits each distinct surface by its trim curves. Unless eTrimType is Split, it then
        /// finds the topology nearest crReferencePoint and either keeps only that face's island
        /// (KeepPoint) or deletes the island (DeletePoint). The pooled solution array is always
        /// returned in the finally block.
        /// </summary>
        public void TrimSurfaces(IwTArray<IwCurve> cr3DTrimCurves,
                                 IwTArray<IwSurface> crSurfaces,
                                 IwVector3d crReferencePoint,
                                 IwTrimType eTrimType)
        {
            EditingEnabled = true;
            IwTArray<IwSurface> apUniqueSurface = new IwTArray<IwSurface>();
            // Create an IwSolutionArray just for the scope of the law of this function
            IwSolutionArray pFoundObjects = IwSolutionArray.RecycleSolution();

            try
            {
                // clean list of surfaces so that we only modify them once
                // the list of surfaces is 1:1 with the list of trims
                for (int i = 0; i < crSurfaces.Size; i++)
                {
                    IwSurface pSurface = crSurfaces[i];
                    // A surface listed several times is kept once, so it is trimmed in a single
                    // MergeCurvesOnSurface call with all of its curves.
                    if (!apUniqueSurface.FindElement(pSurface, out int index))
                    {
                        apUniqueSurface.Add(pSurface);
                    }
                }

                // Turn on editing to enable automatic recalcs etc.
                EditingEnabled = true;

                // trim each surface separately.
                for (int i = 0; i < apUniqueSurface.Size; i++)
                {
                    IwTArray<IwCurve> apTrimCurves = new IwTArray<IwCurve>();

                    IwSurface pSurface = apUniqueSurface[i];
                    // Curves are matched to surfaces by index: trim curve j belongs to surface j,
                    // so cr3DTrimCurves must have at least as many entries as crSurfaces.
                    for (int j = 0; j < crSurfaces.Size; j++)
                    {
                        if (crSurfaces[j] == pSurface)
                        {
                            apTrimCurves.Add(cr3DTrimCurves[j]);
                        }
                    }

                    IwTArray<IwFace> apCreatedFaces = new IwTArray<IwFace>();
                    IwTArray<IwEdge> apCreatedEdges = new IwTArray<IwEdge>();
                    // The curves are imprinted on the surface at the brep tolerance. The new faces
                    // and edges are returned in the two arrays.
                    MergeCurvesOnSurface(pSurface, this.Tolerance, apTrimCurves, null,
                                         apCreatedFaces, apCreatedEdges,
                                         true, false, false);

                    for (int j = 0; j < apCreatedEdges.Size; j++)
                    {
                        // Every edge created by the imprint is marked.
                        apCreatedEdges[j].Mark();
                    }
                }


                // Turn off editing because we will just delete faces and edges again. This
                // will avoid some unnecessary warning of temporary invalid topology.
                EditingEnabled = false;

                // With Split, the method stops after imprinting and deletes no faces.
                if (eTrimType != IwTrimType.Split)
                {
                    // Finds the single closest vertex, edge or face of this brep to the reference
                    // point.
                    IwTopologySolver.BrepPointSolve(this, crReferencePoint,
                                                    IwSolverOperationType.Minimize,
                                                    IwSolutionRequestedType.Single,
                                                    Tolerance, 1.7976931348623158e+307, null, pFoundObjects);
                    if (pFoundObjects.Size != 1)
                    {
                        IwAssert.Fails();
                    }

                    IwSolution pSolution = pFoundObjects[0];
                    IwTArray<IwFace> apFacesToKeep = new IwTArray<IwFace>();
                    // The solution's variable count gives its kind: 0 means a vertex, 1 means an
                    // edge (parameter t), 2 means a face (u, v). For example, a point nearest an
                    // edge yields the faces on both sides of that edge, and the first of them
                    // becomes the primary face.
                    switch (pSolution.m_lNumVariables)
                    {
                        case 0:
                            ((IwVertex) pSolution.m_apObjects[0]).GetFaces(apFacesToKeep);
                            break;
                        case 1:
                            ((IwEdge) pSolution.m_apObjects[0]).GetFaces(apFacesToKeep);
                            break;
                        case 2:
                            apFacesToKeep.Add((IwFace) pSolution.m_apObjects[0]);
                            break;
                    }

                    if (apFacesToKeep.Size == 0)
                    {
                        IwAssert.Fails();
                    }

                    // Now, implement the keeper face
                    IwFace pPrimaryFace = apFacesToKeep[0];

                    // Editing is turned back on for the deletions, and turned off again after
                    // them.
                    EditingEnabled = true;

                    // find all faces in the same island
                    IwTopologyTraverser pFaceTraverser = new IwTopologyTraverser();
                    IwTArray<IwFace> apSameIslandFaces = new IwTArray<IwFace>();
                    // Collects the connected faces reachable from the primary face.
                    pFaceTraverser.CollectFaces(pPrimaryFace, apSameIslandFaces);

                    if (eTrimType == IwTrimType.KeepPoint)
                    {
                        // collect all of the faces in this brep, so we can get the ones that
                        // are only connected to the un-kept faces.

                        IwTArray<IwFace> apMoreFaces = new IwTArray<IwFace>();
                        IwTArray<IwFace> apAllFaces = new IwTArray<IwFace>();
                        // For KeepPoint, every face outside the island is gathered and deleted, so
                        // only the island around the reference point remains.
                        GetFaces(apAllFaces);
                        for (int i = 0; i < apAllFaces.Size; i++)
                        {
                            IwFace pFace = apAllFaces[i];
                            // is it kept?
                            if (!apSameIslandFaces.FindElement(pFace, out int index))
                            {
                                apMoreFaces.Add(pFace);
                            }
                        }

                        DeleteFacesAndSurroundingWireEdgesVertices(apMoreFaces, false, true);
                    }
                    else if (eTrimType == IwTrimType.DeletePoint)
                    {
                        // For DeletePoint, the island itself is deleted, and faces outside it
                        // remain.
                        DeleteFacesAndSurroundingWireEdgesVertices(apSameIslandFaces, false, true);
                    }

                    EditingEnabled = false;
                }
            }
            finally
            {
                // Throw away the IwSolutionArray we created
                IwSolutionArray.RecycleSolution(pFoundObjects);
            }
        }

        /// <summary>
        /// Replaces the geometry of faces and edges with B-spline surfaces and curves.
        /// </summary>
        public void TurnToNURBS()
        {
            // For every face, replace the base surface (or the base surface of the offset
            // surface) accordingly.

            IwTArray<IwFace> apFaces = new IwTArray<IwFace>();
            // The face list is cleared in each iteration below and never filled.
            GetFaces(apFaces);

            IwTArray<IwSurface> apSurfaces = new IwTArray<IwSurface>();
            GetSurfaces(apSurfaces);

            for (int i = 0; i < apSurfaces.Size; ++i)
            {
                IwSurface pSurface = apSurfaces[i];

                // Surfaces without an owning face are skipped.
                IwFace pSurfaceOwningFace = (IwFace) pSurface.SurfaceOwner;

                if (null != pSurfaceOwningFace)
                {
                    apFaces.ReSet();

                    IwBSplineSurface pBsSurface = pSurface as IwBSplineSurface;

                    if (pBsSurface == null)
                    {
                        // A surface that is not a B-spline must be an offset surface; otherwise
                        // IwAssert.Fails is called. An offset surface keeps its offset wrapper,
                        // and only its base must be a B-spline.
                        IwOffsetSurface pOffsetSurface = pSurface as IwOffsetSurface;

                        if (pOffsetSurface == null)
                        {
                            IwAssert.Fails();
                        }

                        pBsSurface = pOffsetSurface.BaseSurface as IwBSplineSurface;
                        IwAssert.NotNull(pBsSurface);

                        // no action if it is a BSM
                        if (typeof(IwBSplineSurface) == pBsSurface.GetType())
                        {
                            continue;
                        }

                        IwBSplineSurface copy = new IwBSplineSurface(pBsSurface);

                        IwAssert.NotNull(pBsSurface);
                        // A derived base is swapped for a plain copy inside the offset surface,
                        // and the face keeps the offset surface, so ReplaceSurface is skipped.
                        pOffsetSurface.SetBaseSurface(copy);
                        continue;
                    }
                    else
                    {
                        // no action if it is a BSM
                        if (typeof(IwBSplineSurface) == pBsSurface.GetType())
                        {
                            continue;
                        }

                        // A derived B-spline is copied into a plain IwBSplineSurface, which
                        // ReplaceSurface then puts on the face.
                        IwBSplineSurface copy = new IwBSplineSurface(pBsSurface);
                        pBsSurface = copy;
                    }

                    ReplaceSurface(pSurfaceOwningFace, pBsSurface, false, null, false, true, true);
                }
            }

            // For every edge, replace the curve with a BSM:
            IwTArray<IwCurve> apCurves = new IwTArray<IwCurve>();
            GetCurves(apCurves);

            IwTArray<IwEdge> apEdges = new IwTArray<IwEdge>();

            for (int i = 0; i < apCurves.Size; ++i)
            {
                IwBSplineCurve pBsCurve = apCurves[i] as IwBSplineCurve;
                // Only curves owned by an edge are converted.
                IwEdge pCurveOwningEdge = (IwEdge) apCurves[i].Owner;

                if (null != pCurveOwningEdge)
                {
                    // no action if it a BSM
                    if (null == pBsCurve)
                    {
                        // A line becomes a B-spline segment between its ends. Its parameterization
                        // is then set to the line's natural interval, so edge intervals given in
                        // the old range keep their meaning.
                        if (apCurves[i] is IwLine pLine)
                        {
                            pLine.GetEnds(out IwVector3d startPoint, out IwVector3d endPoint);
                            IwBSplineCurve.CreateLineSegment(3, startPoint, endPoint, out pBsCurve);
                            IwExtent1d oldInterval = pLine.NaturalInterval;
                            pBsCurve.EditParameterization(oldInterval);
                        }
                    }
                    else
                    {
                        // As with surfaces, only derived B-spline curve types are copied. An exact
                        // IwBSplineCurve is reused as it is.
                        if (typeof(IwBSplineCurve) != pBsCurve.GetType())
                        {
                            IwBSplineCurve copy = new IwBSplineCurve(pBsCurve);
                            IwAssert.NotNull(copy);
                            pBsCurve = copy;
                        }
                    }

                    // The curve is owned by the edge, and assigned to it.
                    pBsCurve.SetOwner(pCurveOwningEdge);
                    pCurveOwningEdge.Curve = pBsCurve;
                    apEdges.ReSet();
                    // A compound edge also passes the curve to each of its sub-edges from
                    // GetEdges. A plain edge is updated alone.
                    if (pCurveOwningEdge is IwCEdge)
                    {
                        ((IwCEdge) pCurveOwningEdge).GetEdges(apEdges);
                    }
                    else
                    {
                        apEdges.Add(pCurveOwningEdge);
                    }

                    for (int j = 0; j < apEdges.Size; j++)
                    {
                        apEdges[j].Curve = pBsCurve;
                    }
                }
            }
        }

        /// <summary>
        /// Runs TurnToNURBS, then raises every curve and surface below lDegree to lDegree and
        /// inserts knots by distance. Curves use a tenth of dKnotSpacing. Surfaces use the full
        /// spacing in both U and V. For example, lDegree 3 and spacing 5: a degree-1 curve is
        /// raised to 3 and gets the spacing argument 0.5, and surfaces get 5 in each direction.
        /// </summary>
        public void TurnToNURBSAndSubdivide(int lDegree, double dKnotSpacing)
        {
            TurnToNURBS();

            IwTArray<IwCurve> apCurves = new IwTArray<IwCurve>(256);
            IwTArray<IwSurface> apSurfaces = new IwTArray<IwSurface>(256);

            GetCurves(apCurves);
            for (int i = 0; i < apCurves.Size; ++i)
            {
                // A direct cast, so any curve that is not a B-spline after TurnToNURBS throws
                // here.
                IwBSplineCurve pBsCurve = (IwBSplineCurve) apCurves[i];
                IwAssert.NotNull(pBsCurve); // (TurnToNURBS() guarantees)

                // Degree is only ever raised, never lowered. Curves already at or above lDegree
                // keep their degree.
                if (pBsCurve.Degree < lDegree)
                {
                    pBsCurve.DegreeElevate(lDegree);
                }

                pBsCurve.InsertKnotsByDistance(dKnotSpacing / 10);
            }

            GetSurfaces(apSurfaces);
            for (int i = 0; i < apSurfaces.Size; ++i)
            {
                IwBSplineSurface pBsSurface = (IwBSplineSurface) apSurfaces[i];
                IwAssert.NotNull(pBsSurface); // (turnToNurbs() has already ensured this)

                // The U and V directions are checked and raised independently.
                if (pBsSurface.GetDegree(IwSrfParamType.UDirection) < lDegree)
                {
                    pBsSurface.DegreeElevate(IwSrfParamType.UDirection, lDegree);
                }

                if (pBsSurface.GetDegree(IwSrfParamType.VDirection) < lDegree)
                {
                    pBsSurface.DegreeElevate(IwSrfParamType.VDirection, lDegree);
                }

                pBsSurface.InsertKnotsByDistance(IwSrfParamType.UDirection, dKnotSpacing);
                pBsSurface.InsertKnotsByDistance(IwSrfParamType.VDirection, dKnotSpacing);
            }
        }

        /// <summary>
        /// Moves each end of an edge incident to the vertex along its curve when that brings the
        /// end closer to the vertex. It rebuilds the UV trims of any changed edge and sets the
        /// vertex tolerance to twice the largest gap. Example: end gaps 0.003 and 0.001 with trim
        /// error 0.002 give tolerance 0.006. A vertex with no edges gets tolerance 0.
        /// </summary>
        public void UpdateVertexEdgeIntervals(IwVertex pVertex)
        {
            IwTArray<IwEdge> apEdges = new IwTArray<IwEdge>(32);
            pVertex.GetEdges(apEdges);
            double dCurrentMax = 0.0;

            for (int i = 0; i < apEdges.Size; i++)
            {
                IwEdge pEdge = apEdges[i];
                IwCurve pEdgeCurve = pEdge.Curve;
                IwVector3d currentPoint = new IwVector3d();
                double dCurrentVertexDist = 0.0;
                bool bIntervalChanged = false;

                // A closed edge, whose start and end are the same vertex, only takes this branch,
                // so only its interval start is adjusted.
                if (pEdge.StartVertex == pVertex)
                {
                    double dParam = pEdge.Interval.Min;
                    pEdgeCurve.EvaluatePoint(dParam, out currentPoint);
                    // The current gap is measured first; DropPoint then projects the vertex onto
                    // the curve's full natural interval, starting from the current end parameter.
                    dCurrentVertexDist = currentPoint.DistanceBetween(pVertex.Point);

                    // See if we can raise the start point up so that it is closer to tolerance.
                    pEdgeCurve.DropPoint(pEdgeCurve.NaturalInterval, pVertex.Point, null,
                                         pVertex.Tolerance, dParam, out bool bOnCurve,
                                         out double dShiftedParam, 
                                         out double dShiftedDistance);

                    if (dShiftedDistance < dCurrentVertexDist)
                    {
                        // legit improvement
                        if (dShiftedParam < pEdge.Interval.Max - 1e-12)
                        {
                            pEdge.Notify(IwNotifyOperation.PreEditNotification, null, null);
                            bIntervalChanged = true;
                            // The new start is accepted only if it is closer and stays more than
                            // 1e-12 below the interval end. This keeps the interval from
                            // collapsing or reversing.
                            pEdge.Interval
                                = new IwExtent1d(dShiftedParam, pEdge.Interval.Max);

                            dCurrentVertexDist = dShiftedDistance;
                        }
                    }
                }
                else if (pEdge.GetOtherVertex(pEdge.StartVertex) ==
                         pVertex) // vertex is the end...lower the end point
                {
                    // Mirror of the start case: the interval end is lowered if the projection is
                    // closer and stays more than 1e-12 above the interval start.
                    double dParam = pEdge.Interval.Max;
                    pEdgeCurve.EvaluatePoint(dParam, out currentPoint);
                    dCurrentVertexDist = currentPoint.DistanceBetween(pVertex.Point);

                    // See if we can lower the end point down 
                    pEdgeCurve.DropPoint(pEdgeCurve.NaturalInterval, pVertex.Point, null,
                                         pVertex.Tolerance, dParam, out bool bOnCurve,
                                         out double dShiftedParam,
                                         out double dShiftedDistance);
                    if (dShiftedDistance < dCurrentVertexDist)
                    {
                        // legit improvement
                        if (dShiftedParam > pEdge.Interval.Min + 1e-12)
                        {
                            pEdge.Notify(IwNotifyOperation.PreEditNotification, null, null);
                            bIntervalChanged = true;
                            pEdge.Interval
                                = new IwExtent1d(pEdge.Interval.Min, dShiftedParam);
                            dCurrentVertexDist  = dShiftedDistance;
                        }
                    }
                }

                // A changed interval invalidates the edge's UV trims, so each edgeuse that already
                // had one gets it regenerated, and the trim error counts toward the tolerance.
                if (bIntervalChanged)
                {
                    IwTArray<IwEdgeuse> apEdgeuses = new IwTArray<IwEdgeuse>();
                    pEdge.GetEdgeuses(apEdgeuses);
                    for (int j = 0; j < apEdgeuses.Size; j++)
                    {
                        IwEdgeuse pEdgeuse = apEdgeuses[j];
                        IwCurve pTrimCurve = pEdgeuse.UVTrimCurve;
                        if (pTrimCurve != null)
                        {
                            pEdgeuse.CreateUVTrimCurve(out double dTrimError, out pTrimCurve);
                            pEdgeuse.SetUVTrimCurve(pTrimCurve, dTrimError);
                            dCurrentMax = Math.Max(dCurrentMax, dTrimError);
                        }
                    }
                }
                // Edges that did not change still add their measured end gap to the maximum.
                dCurrentMax = Math.Max(dCurrentMax, dCurrentVertexDist);
            }

            // The result replaces the old tolerance, so it can shrink as well as grow.
            pVertex.Tolerance = dCurrentMax * 2;
        }

        /// <summary>
        /// Checks that the edge interval ends evaluate to within each vertex's tolerance of the
        /// tail and head vertices, and that the interval lies inside the curve's natural interval.
        /// Problems are reported through IwAssert; nothing is returned or repaired.
        /// </summary>
        public void my_check_edge_geometry(IwEdge pE)
        {
            IwEdgeuse pEU = pE.PrimaryEdgeuse;

            // The edgeuse used is the one oriented with the edge, so its vertex is the tail at the
            // interval minimum.
            if (pEU.Orientation == IwOrientationType.OppositeOrientation)
            {
                pEU = pEU.Mate;
            }

            IwVertex pVTail = pEU.Vertexuse.Vertex;
            IwVertex pVHead = pE.GetOtherVertex(pVTail);

            IwCurve pCurve = pE.Curve;

            if (pCurve.Owner == null)
            {
                IwAssert.Fails();
            }

            IwVector3d pt0 = new IwVector3d();
            IwVector3d pt1 = new IwVector3d();

            // The interval minimum must meet the tail vertex, and the maximum must meet the head
            // vertex.
            pCurve.EvaluatePoint(pE.Interval.Min, out pt0);
            pCurve.EvaluatePoint(pE.Interval.Max, out pt1);

            if (pt0.DistanceBetween(pVTail.Point) > pVTail.Tolerance)
            {
                IwAssert.Message("Edge interval doesn't find edge vertex");
            }

            if (pt1.DistanceBetween(pVHead.Point) > pVHead.Tolerance)
            {
                IwAssert.Message("Edge interval doesn't find edge vertex");
            }

            IwExtent1d curveInterval = pCurve.NaturalInterval;
            // The edge interval must lie inside the curve's natural parameter range.
            if (!pE.Interval.IsContainedBy(curveInterval))
            {
                IwAssert.Fails();
            }
        }

        /// <summary>
        /// For an edgeuse with a UV trim, checks that its start meets the end of the clockwise
        /// neighbour in UV, unless that point is a surface singularity. It also checks that the
        /// surface at that UV lies within twice the vertex tolerance. Edgeuses without a UV trim
        /// are not checked.
        /// </summary>
        public void my_check_edgeuse_geometry(IwEdgeuse pEU)
        {
            if (pEU.UVTrimCurve != null)
            {
                IwLoopuse pLoop = pEU.Loopuse;
                IwAssert.NotNull(pLoop);
                IwFaceuse pFaceUse = pLoop.Faceuse;
                IwAssert.NotNull(pFaceUse);
                IwFace pFace = pFaceUse.Face;
                IwAssert.NotNull(pFace);
                IwSurface pSurface = pFace.Surface;
                IwAssert.NotNull(pSurface);

                // compute a distance of 1/10 of the uv domain diagonal,
                // test based on that
                IwVector2d uvDuv = pFace.UVDomain.DiagonalVector;
                // The window is a tenth of the face UV domain diagonal. Gaps larger than that in
                // either u or v are not reported as near misses.
                uvDuv /= 10.0;

                IwCurve pUVTrim = pEU.UVTrimCurve;

                IwVertexuse pVU1 = pEU.Vertexuse;
                IwAssert.NotNull(pVU1);
                IwVertex pV1 = pVU1.Vertex;
                IwAssert.NotNull(pV1);

                IwVector3d uvPos;
                // Normalized parameter 0 is this edgeuse's start in UV. Parameter 1 on the
                // clockwise edgeuse is its end, which should coincide with this start.
                IwStatus bOnUV = pEU.NormalizedEvaluate(0.0, true, out uvPos);

                IwVector3d uvCWPos;
                IwStatus bOnCW = pEU.CWEdgeuse.NormalizedEvaluate(1.0, true, out uvCWPos);
                IwVector3d diff = uvPos - uvCWPos;

                if (Math.Abs(diff.x) < uvDuv.x && Math.Abs(diff.y) < uvDuv.y)
                {
                    // Relative limit: with uvPos (0.5, 0.5) and MaxDimension 0.5 it is 1.5e-4, so
                    // a gap of 3e-4 would be checked for a singularity.
                    if (uvPos.DistanceBetween(uvCWPos) > 1.0e-4 + 1.0e-4 * uvPos.MaxDimension)
                    {
                        // singularity?
                        IwSrfParamType sing;
                        IwVector2d pt = new IwVector2d(uvPos.x, uvPos.y);
                        // A gap at a singular point is accepted, because one 3D point there maps
                        // to several UV points.
                        if (!pSurface.IsSingularity(pt, out sing))
                        {
                            IwAssert.Message("UV trim curve doesn't connect to uses of same vertex on surface");
                        }
                    }
                }

                // see if the uv trim curve's end is near where I think it should be.
                IwVector2d pt2 = new IwVector2d(uvPos.x, uvPos.y);
                IwVector3d offSurfPoint = new IwVector3d();
                // Maps the UV start onto the surface and compares it with the edgeuse's own
                // vertex, at twice that vertex's tolerance.
                pSurface.EvaluatePoint(pt2, out offSurfPoint);
                if (offSurfPoint.DistanceBetween(pV1.Point) > pV1.Tolerance * 2.0)
                {
                    IwAssert.Message("vertex of edgeuse isn't at edgeuse endpoint when " +
                                     "uv trim is mapped to correct surface");
                }
            }
        }

        #endregion
    }
}
