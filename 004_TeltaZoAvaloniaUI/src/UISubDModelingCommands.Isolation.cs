/*
 * Provides the static command handlers that isolate the parts of a subdivision model's control
 * mesh that need attention: faces suspected of self-intersection, or faces next to open (lamina)
 * edges. Each isolate handler toggles a flag on SubdObject.SubDExec. If the flag is already set,
 * the handler first undoes the isolation, then finds the faces again and runs a topology isolate
 * command directly. It then hides every face of the reference mesh except those whose bounding
 * boxes overlap the grown extents of the connected face groups that remain. The two CanExecute
 * handlers keep the two isolation modes apart, and every path clears the command stack after it
 * changes visibility.
 */
using System;
using System.Collections.Generic;

using Avalonia.Input;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

using Teltazo.SubCommands;

using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    public partial class UISubDModelingCommands
    {
        /// <summary>
        /// Toggles or refreshes isolation of suspected self-intersections. It builds a subdivision
        /// brep from a temporarily perturbed control mesh and collects face ids from two angle
        /// tests plus a triangle self-intersection search. It keeps only qualifying quads, then
        /// isolates and selects them and frames the reference mesh around them. All work runs
        /// inside try/finally so that the early returns also restore the default cursor.
        /// </summary>
        public static void SubDIsolateSelfIntersections(object sender, ExecutedRoutedEventArgs e)
        {
            // With no subdivision object there is nothing to test, and this check happens before
            // the busy cursor is set.
            if (SubdObject == null) return;

            try
            {
                GlobalCore.UICallback.SetBusyCursor();

                // pLoopGuard records that an isolation was already active on entry, so further
                // results must be confirmed by the user rather than applied silently.
                bool pLoopGuard = false;
                // A previous isolation is undone first, so that the search below runs on a fully
                // visible mesh.
                if (SubdObject.SubDExec.IsolatedSelfIntersections)
                {
                    //set all the visible faces to just control mesh colored faces...
                    if (SubdObject.ReferenceGeometry != null && SubdObject.ReferenceGeometry is VPGAMeshObject)
                    {
                        VPGAMeshObject pAsMesh = SubdObject.ReferenceGeometry as VPGAMeshObject;
                        IwMesh pMesh = pAsMesh.Mesh;
                        IwTArray<int> pFaceArray = new IwTArray<int>();
                        for (int i = 0; i < pMesh.NumberOfFaces; i++)
                            pFaceArray.Add(i);
                        pAsMesh.ShowFaces(pFaceArray);
                        pAsMesh.Invalidate((ValidationTypes.GraphicAttributes |
                            ValidationTypes.AllGraphics |
                            ValidationTypes.AllGraphics |
                            ValidationTypes.Shader |
                            ValidationTypes.AllGraphics));
                    }

                    // The flag is set back to true after unisolating on purpose: at the decision
                    // below it keeps the no-intersections message from appearing on a rerun.
                    pLoopGuard = true;
                    SubdObject.SubDExec.UnisolateVisibleFaces();
                    SubDUnHideAllFaces(sender, e);
                    SubdObject.SubDExec.IsolatedSelfIntersections = true;

                    // Clearing the stack after visibility changes stops undo from stepping back
                    // into an isolation state that no longer matches the flag.
                    SubdObject.SubDExec.ClearCommandStack();

                    // The repeated AllGraphics terms merge in the OR, so the mask is
                    // GraphicAttributes, AllGraphics and Shader.
                    SubdObject.Invalidate((ValidationTypes.GraphicAttributes |
                    ValidationTypes.AllGraphics |
                    ValidationTypes.AllGraphics |
                    ValidationTypes.Shader |
                    ValidationTypes.AllGraphics));

                    SubdObject.Invalidate(ValidationTypes.AllGraphics);
                    Global.RepaintAllViews();

                    GC.Collect();
                }

                //compute reference mesh new control mesh...
                int pMaxSubdLevel = 0;
                // The subdivision level comes from the constraint tweaker when one exists. A
                // missing tweaker or a returned 0 both give level 1, and a returned 3 gives level
                // 3.
                if (SubdObject.SubDExec.RefMeshConstraintTweaker != null)
                    pMaxSubdLevel = SubdObject.SubDExec.RefMeshConstraintTweaker.GetMaximumSubdivisionLevel();
                if (pMaxSubdLevel == 0) pMaxSubdLevel = 1;

                // A single scratch array is refilled for each face so that no new array is
                // allocated per pentagon.
                IwTArray<IwPolyEdge> pPolyEdgeScratch = new IwTArray<IwPolyEdge>();

                IwTArray<IwPolyFace> pPolyFaceArray = SubdObject.SubDExec.ControlMesh.GetPolyFaces();
                IwTArray<IwPolyVertex> pRefPolyVertices = SubdObject.SubDExec.ControlMesh.GetPolyVertices();
                // Every control vertex position is saved in index order here, because the loop
                // below moves some vertices and they must be put back after the brep is built.
                IwTArray<IwVector3d> pControlPositions = new IwTArray<IwVector3d>();
                foreach (IwPolyVertex pRefPolyVert in pRefPolyVertices) pControlPositions.Add(pRefPolyVert.Point);

                foreach (IwPolyFace pPolyFace in pPolyFaceArray)
                {
                    // Only five-sided faces are perturbed. For each of their edges that starts at
                    // a valence-3 vertex, the neighbouring face's next edge across the radial has
                    // its start vertex moved to the edge's point at parameter 0.25.
                    if (pPolyFace.GetNumberOfPolyEdges() == 5)
                    {
                        pPolyFace.GetPolyEdges(pPolyEdgeScratch);
                        foreach (IwPolyEdge pPolyEdge in pPolyEdgeScratch)
                        {
                            if (pPolyEdge.StartVertex.ComputeValence() == 3)
                            {
                                IwPolyEdge pRadial = pPolyEdge.Radial;
                                // Radial is null on an open boundary edge, and such edges are
                                // skipped.
                                if (pRadial != null)
                                {
                                    IwPolyEdge pOther = pRadial.CCWPolyEdge;
                                    pOther.StartVertex.Point = pOther.Evaluate(.25);
                                }
                            }
                        }

                    }
                }

                // The brep is built while the control mesh is in its perturbed state, and only
                // this brep sees the moved vertices.
                IwSSBrep pNewBrep = SubdObject.SubDExec.CreateSubdivisionBrep(pMaxSubdLevel, true, true);

                // This restores every saved position by index, so the control mesh is left as it
                // was before the perturbation. It relies on GetPolyVertices keeping its order and
                // count between the two calls.
                for (int i = 0; i < pRefPolyVertices.Size; i++) pRefPolyVertices[i].Point = pControlPositions[i];

                // The set holds face UniqueIds, so a face flagged by several tests is counted
                // once.
                HashSet<int> pSelfIntersectionFaces = new HashSet<int>();

                IwTArray<IwPolyFace> pTempPolyFaces = new IwTArray<IwPolyFace>();

                IwTArray<IwSSVertex> pVertices = pNewBrep.GetSSVertexArray();

                IwTArray<IwSSEdge> pTemp1 = new IwTArray<IwSSEdge>();

                foreach (var pVertex in pVertices)
                {
                    // Subdivision vertices whose control-mesh parent is a face are tested here.
                    // Those whose parent is a control vertex go to the else branch.
                    IwPolyFace pParent = pVertex.ControlMeshParent as IwPolyFace;
                    if (pParent != null)
                    {
                        pVertex.GetEdgesStartingHere(pTemp1);
                        // Only regular vertices with exactly four outgoing edges are tested.
                        // Trimming to the first two edges checks two directions, because the other
                        // two edges meet the same opposite neighbours.
                        if (pTemp1.Size == 4)
                        {
                            pTemp1.SetSize(2);
                            foreach (var pSSEdge in pTemp1)
                            {
                                IwSSEdge pMate = pSSEdge.Mate;
                                if (pMate != null)
                                {
                                    // This walks mate, then counter-clockwise, then mate again to
                                    // reach the edge on the far side. If that edge's direction is
                                    // within 90 degrees of the starting edge, the surface folds
                                    // back on itself there, and the parent face is recorded.
                                    IwSSEdge pCCWE = pMate.CCWE;
                                    IwSSEdge pCCW = pCCWE.Mate;
                                    if (pCCW != null)
                                    {
                                        IwSSEdge pOtherCCWE = pCCW.CCWE;
                                        if (pSSEdge.CCWVector.AngleBetweenInDegrees(pOtherCCWE.CCWVector) < 90)
                                        {
                                            pSelfIntersectionFaces.Add(pParent.UniqueId);
                                        }
                                    }
                                }
                            }
                        }

                    }
                    else
                    {
                        //get here if the pVertex is not the child of a PolyFace--if it is a VERTEX?
                        IwPolyVertex pPolyVertex = pVertex.ControlMeshParent as IwPolyVertex;
                        // For a vertex that comes from a control vertex, each outgoing edge is
                        // compared with the reversed direction of its clockwise neighbour. An
                        // angle under 20 degrees means the two edges nearly overlap, and every
                        // control face around that vertex is then flagged.
                        if (pPolyVertex != null)
                        {
                            // is the vertex subd "extraordinary"? (Goes up much steeper than other subd vertices)
                            // any associated vertex edge less than PI/2 from any other associated vertex edge?

                            pVertex.GetEdgesStartingHere(pTemp1);
                            foreach (IwSSEdge pSSE in pTemp1)
                            {
                                IwSSEdge pBandedEdge = pSSE.CWE;
                                IwVector3d dir = pSSE.CCWVector;
                                IwVector3d pBandEdgeN = -pBandedEdge.CCWVector;
                                if (dir.AngleBetweenInDegrees(pBandEdgeN) < 20) // bands toward parallel to pSSE's edge
                                {
                                    pPolyVertex.GetPolyFaces(pTempPolyFaces);
                                    foreach (var pFace in pTempPolyFaces)
                                    {
                                        pSelfIntersectionFaces.Add(pFace.UniqueId);
                                    }
                                }
                            }
                        }
                    }

                }

                // The brep is triangulated with a tolerance scaled to the model's size: a
                // bounding-box diagonal of 100 gives 1e-10.
                IwPolyBrep pTempPolyBrep = IwSSBrep.CreateTriangularPolyBrepFrom(pNewBrep,
                    SubdObject.LocalBoundingBox.DiagonalVector.Length() * 1.0e-12);

                // The brep is disposed as soon as it is triangulated, because nothing later reads
                // it.
                pNewBrep.Dispose();

                IwTArray<IwPolyFace> pIntersectingFaces = new IwTArray<IwPolyFace>();
                // Faces that the triangle search reports as intersecting add their UniqueIds to
                // the same set as the angle tests.
                pTempPolyBrep.FindSelfIntersection(pIntersectingFaces);
                foreach (var face in pIntersectingFaces) pSelfIntersectionFaces.Add(face.UniqueId);
                pTempPolyBrep.Dispose();

                // The set is filtered into itself through a copy. Only four-sided control faces
                // with no five-sided neighbour survive. For example, a quad beside a pentagon is
                // dropped, and so is a pentagon id.
                HashSet<int> pSelfIntersectionFacesCopy = new HashSet<int>(pSelfIntersectionFaces);
                IwTArray<IwPolyFace> pAdjacentFaces = new IwTArray<IwPolyFace>();

                pSelfIntersectionFaces.Clear();
                foreach (int i in pSelfIntersectionFacesCopy)
                {
                    IwPolyFace pTFace = SubdObject.SubDExec.ControlMesh.IDMappersGetPolyFace(i);
                    if (pTFace.GetNumberOfPolyEdges() == 4)
                    {
                        pTFace.GetAdjacentPolyFaces(false, 0.0, pAdjacentFaces, null);
                        bool isAdjFivePoly = false;
                        foreach (var pAdjPFace in pAdjacentFaces)
                        {
                            if (pAdjPFace.GetNumberOfPolyEdges() == 5) isAdjFivePoly = true;
                        }
                        if (!isAdjFivePoly) pSelfIntersectionFaces.Add(i);
                    }
                }

                // The cursor is reset before any dialog below, so that message boxes are not shown
                // under a busy cursor.
                GlobalCore.UICallback.SetDefaultCursor();

                // The message appears only on a first run. On a rerun the flag was set back to
                // true above, so an empty result falls through to the restore branch instead.
                if (pSelfIntersectionFaces.Count == 0 && !SubdObject.SubDExec.IsolatedSelfIntersections)
                {
                    GlobalCore.UICallback.DisplayMessage("No self-intersections are found.  You may proceed with conversion.",
                     "Unable to Isolate because there are no self intersections detected.");
                    return;
                }

                // Here is how the decision works out. On a first run with faces found, isolation
                // continues. On a rerun with faces found, the user is asked. On a rerun with none
                // found, pContinueIsolating stays false and the mesh is restored.
                bool pContinueIsolating = false;
                if (!SubdObject.SubDExec.IsolatedSelfIntersections) pContinueIsolating = true;
                if (pSelfIntersectionFaces.Count > 0)
                {
                    if (pLoopGuard)
                        pContinueIsolating = GlobalCore.UICallback.DisplayQuestionMessage("More self intersections found.  Continue Isolating?", "Continue Isolating???");
                }

                // This branch leaves the model fully shown with the flag cleared, undoing the
                // temporary re-isolation state set at the top.
                if (!pContinueIsolating)
                {
                    //set all the visible faces to just control mesh colored faces...
                    if (SubdObject.ReferenceGeometry != null && SubdObject.ReferenceGeometry is VPGAMeshObject)
                    {
                        VPGAMeshObject pAsMesh = SubdObject.ReferenceGeometry as VPGAMeshObject;
                        IwMesh pMesh = pAsMesh.Mesh;
                        IwTArray<int> pFaceArray = new IwTArray<int>();
                        for (int i = 0; i < pMesh.NumberOfFaces; i++)
                            pFaceArray.Add(i);
                        pAsMesh.ShowFaces(pFaceArray);
                        pAsMesh.Invalidate((ValidationTypes.GraphicAttributes |
                            ValidationTypes.AllGraphics |
                            ValidationTypes.AllGraphics |
                            ValidationTypes.Shader |
                            ValidationTypes.AllGraphics));
                    }

                    SubdObject.SubDExec.IsolatedSelfIntersections = false;
                    SubdObject.SubDExec.UnisolateVisibleFaces();
                    SubDUnHideAllFaces(sender, e);

                    SubdObject.SubDExec.ClearCommandStack();

                    SubdObject.Invalidate((ValidationTypes.GraphicAttributes |
                    ValidationTypes.AllGraphics |
                    ValidationTypes.AllGraphics |
                    ValidationTypes.Shader |
                    ValidationTypes.AllGraphics));

                    SubdObject.Invalidate(ValidationTypes.AllGraphics);
                    Global.RepaintAllViews();

                    GC.Collect();
                    return;
                }

                // The flag is set before the command runs. That way CanExecuteIsolateOpenEdges
                // disables the other mode while this isolation is active.
                SubdObject.SubDExec.IsolatedSelfIntersections = true;

                //create isolation prop...
                IwTArray<int> pFaceIds = new IwTArray<int>();

                foreach (int i in pSelfIntersectionFaces)
                    pFaceIds.Add(i);

                // The command is executed and disposed directly rather than sent, and the stack is
                // cleared right after, so the isolation cannot be undone step by step.
                TopoIsolateFacesCmd pIsolateFaceCmd = new TopoIsolateFacesCmd(SubdExecutive)
                {
                    FaceIDSToIsolate = pFaceIds
                };

                pIsolateFaceCmd.PublicExecuteInternal();
                pIsolateFaceCmd.Dispose();

                SubdObject.SubDExec.IsolateVisibleFaces();
                SubdObject.SubDExec.ClearCommandStack();

                //copy the control mesh faces
                IwTArray<IwPolyFace> pInstanceInIt = SubdObject.SubDExec.ControlMesh.GetPolyFaces();
                IwTArray<IwPolyFace> pCleanPFaceArray = new IwTArray<IwPolyFace>();
                foreach (var pItem in pInstanceInIt) pCleanPFaceArray.Add(pItem);
                pInstanceInIt.Dispose();

                //find groups of faces that are connected (single sheet surface like what is in "Selection Mode > Topology >Select > Locate Polygonal Surface")
                IwTGroups<IwPolyFace> pPolygonalSurfaceGroups = new IwTGroups<IwPolyFace>();
                // After isolation, the visible faces are split into edge-connected groups, and
                // each group gives one box below.
                IwPolyModelerFunctions.GetAdjacentFaceGroups(pCleanPFaceArray, IwPolyFaceGroupingType.EdgeGrouping,
                    pPolygonalSurfaceGroups);

                IwTArray<IwExtent3d> pExtents = new IwTArray<IwExtent3d>();
                IwTArray<IwPolyFace> pPolyFaceScratcher = new IwTArray<IwPolyFace>();

                HashSet<IwPolyVertex> pVertexSet = new HashSet<IwPolyVertex>();
                IwTArray<IwPolyVertex> pVertexScratch = new IwTArray<IwPolyVertex>();

                //accumulate the 3d extents of the 3d points involved in every polygonal surface
                for (int i = 0; i < pPolygonalSurfaceGroups.Size; i++)
                {
                    pPolygonalSurfaceGroups.GetObjectsInGroup(i, pPolyFaceScratcher);
                    // Each group's vertices are deduplicated through the set before they feed the
                    // extent, because faces share corner vertices.
                    pVertexSet.Clear();
                    foreach (IwPolyFace pPolyFace in pPolyFaceScratcher)
                    {
                        pPolyFace.GetPolyVertices(pVertexScratch);
                        foreach (IwPolyVertex pPolyVertex in pVertexScratch)
                        {
                            pVertexSet.Add(pPolyVertex);
                        }
                    }
                    IwExtent3d pExtent = new IwExtent3d();
                    pExtent.Init();
                    foreach (var pVertex in pVertexSet)
                    {
                        pExtent.AddPoint3d(pVertex.Point);
                    }
                    // The box is grown by a relative margin of 0.01, which is ten times tighter
                    // than the 0.1 used for open edges.
                    pExtent.ExpandRelative(0.01);
                    pExtents.Add(pExtent);
                }


                if (SubdObject.ReferenceGeometry != null && SubdObject.ReferenceGeometry is VPGAMeshObject)
                {
                    VPGAMeshObject pAsMesh = SubdObject.ReferenceGeometry as VPGAMeshObject;
                    IwMesh pMesh = pAsMesh.Mesh;
                    IwTArray<int> pFaceArray = new IwTArray<int>();
                    for (int i = 0; i < pMesh.NumberOfFaces; i++)
                        pFaceArray.Add(i);
                    // All reference faces are hidden first. Then any face whose own bounding box
                    // touches at least one group box is shown again, and the break stops at the
                    // first box it touches.
                    pAsMesh.HideGivenFaces(pFaceArray);

                    IwTArray<int> pShowFaces = new IwTArray<int>();
                    for (int i = 0; i < pMesh.NumberOfFaces; i++)
                    {
                        IwExtent3d pFaceExtent = pMesh.ComputeFaceBoundingBox(i);
                        foreach (var pGroupExtent in pExtents)
                        {
                            if (!pFaceExtent.AreDisjoint(pGroupExtent))
                            {
                                pShowFaces.Add(i);
                                break;
                            }
                        }
                    }

                    pPolygonalSurfaceGroups.Dispose();
                    pVertexScratch.Dispose();
                    pExtents.Dispose();

                    pAsMesh.ShowFaces(pShowFaces);

                    pAsMesh.Invalidate((ValidationTypes.GraphicAttributes |
                            ValidationTypes.AllGraphics |
                            ValidationTypes.AllGraphics |
                            ValidationTypes.Shader |
                            ValidationTypes.AllGraphics));
                }

                PolyFaceSelection pSelection = new PolyFaceSelection(SubdObject.SubDExec);

                // DataArray is passed whole to AddIDArray, so the array is first sized exactly to
                // its own element count.
                pFaceIds.SetSizeExact(pFaceIds.Size);

                pSelection.AddIDArray(pFaceIds.DataArray);
                // The isolated faces become the current selection, which lets the user act on them
                // at once.
                SubdObject.SubDExec.CurrentSelection = pSelection;

                SubdObject.Invalidate((ValidationTypes.GraphicAttributes |
                    ValidationTypes.AllGraphics |
                    ValidationTypes.AllGraphics |
                    ValidationTypes.Shader |
                    ValidationTypes.AllGraphics));

                SubdObject.Invalidate(ValidationTypes.AllGraphics);

                // The view is framed on what is now visible, meaning the isolated faces and the
                // reference faces kept near them.
                GlobalCore.UICallback.ZoomToFit();

                GC.Collect();

            }
            finally
            {
                // The finally block resets the cursor on every exit, including the early returns
                // and exceptions.
                GlobalCore.UICallback.SetDefaultCursor();
            }
        }
        /// <summary>
        /// Enables open-edge isolation only in SubD selection mode, on a mesh that has faces, and
        /// while self-intersections are not isolated.
        /// </summary>
        public static void CanExecuteIsolateOpenEdges(object sender, CanExecuteRoutedEventArgs e)
        {
            // The event starts out unhandled and disabled, so every early return leaves the
            // command off.
            e.Handled = false;
            e.CanExecute = false;

            if (!InSubDSelectionMode()) return;
            if (SubdObject.SubDExec.ControlMesh.GetNumberPolyFaces() <= 0) return; //cannot Isolate when there are no faces
            if (SubdObject.SubDExec.IsolatedSelfIntersections) return;

            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// Enables self-intersection isolation under the matching rules: not while open edges are
        /// isolated, and only when a constraint tweaker exists with at least one entry, because the
        /// level used by the handler comes from it.
        /// </summary>
        public static void CanExecuteIsolateSelfIntersections(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = false;
            e.CanExecute = false;

            if (!InSubDSelectionMode()) return;
            if (SubdObject.SubDExec.ControlMesh.GetNumberPolyFaces() <= 0) return; //cannot Isolate when there are no faces
            if (SubdObject.SubDExec.IsolatedOpenEdges) return;
            if (SubdObject.SubDExec.RefMeshConstraintTweaker == null || SubdObject.SubDExec.RefMeshConstraintTweaker.Count == 0) return;

            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// Toggles isolation of faces around open edges. If isolation is active, it is undone; if
        /// open edges remain, the user is asked whether to isolate again. Otherwise it finds lamina
        /// edges, runs the isolate command, and shows only the reference faces near the isolated
        /// groups. Unlike the self-intersection handler, it does not change the cursor or use
        /// try/finally.
        /// </summary>
        public static void SubDIsolateOpenEdges(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null) return;

            // When isolation is already active, it is cleared and the full mesh is restored. The
            // method returns at once if no lamina edges remain.
            if (SubdObject.SubDExec.IsolatedOpenEdges)
            {
                SubdObject.SubDExec.IsolatedOpenEdges = false;

                if (SubdObject.ReferenceGeometry != null && SubdObject.ReferenceGeometry is VPGAMeshObject)
                {
                    VPGAMeshObject pAsMesh = SubdObject.ReferenceGeometry as VPGAMeshObject;
                    IwMesh pMesh = pAsMesh.Mesh;
                    IwTArray<int> pFaceArray = new IwTArray<int>();
                    for (int i = 0; i < pMesh.NumberOfFaces; i++)
                        pFaceArray.Add(i);
                    pAsMesh.ShowFaces(pFaceArray);
                    pAsMesh.Invalidate((ValidationTypes.GraphicAttributes |
                        ValidationTypes.AllGraphics |
                        ValidationTypes.AllGraphics |
                        ValidationTypes.Shader |
                        ValidationTypes.AllGraphics));
                }
                SubdObject.SubDExec.UnisolateVisibleFaces();
                SubDUnHideAllFaces(sender, e);

                SubdObject.SubDExec.ClearCommandStack();

                IwTArray<IwPolyEdge> pInEdges = new IwTArray<IwPolyEdge>();
                SubdObject.SubDExec.ControlMesh.GetLaminaEdges(pInEdges);
                if (pInEdges.Size == 0) return;


                // The prompt reports how many edges were found, for example "12 open edges found."
                // Answering yes falls through to the isolation code below.
                bool pTryToIsolate = GlobalCore.UICallback.DisplayQuestionMessage(pInEdges.Size + " open edges found.  Continue Isolating?",
                                                                               "Continue Isolating???");
                SubdObject.SubDExec.UnisolateVisibleFaces();
                SubDUnHideAllFaces(sender, e);

                SubdObject.SubDExec.ClearCommandStack();

                if (!pTryToIsolate) return;
            }

            IwTArray<IwPolyEdge> pEdges = new IwTArray<IwPolyEdge>();
            SubdObject.SubDExec.ControlMesh.GetLaminaEdges(pEdges);

            // On a mesh with no lamina edges, the user is told and all faces are shown again. The
            // command stack is disposed and replaced with a new one instead of being cleared.
            if (pEdges.Size == 0)
            {
                GlobalCore.UICallback.DisplayMessage("No open edges are found.  Isolate is not required.",
                    "Unable to Isolate because there are no open edges.  Unhide All!");

                //set all the visible faces to just control mesh colored faces...
                if (SubdObject.ReferenceGeometry != null && SubdObject.ReferenceGeometry is VPGAMeshObject)
                {
                    VPGAMeshObject pAsMesh = SubdObject.ReferenceGeometry as VPGAMeshObject;
                    IwMesh pMesh = pAsMesh.Mesh;
                    IwTArray<int> pFaceArray = new IwTArray<int>();
                    for (int i = 0; i < pMesh.NumberOfFaces; i++)
                        pFaceArray.Add(i);
                    pAsMesh.ShowFaces(pFaceArray);
                    pAsMesh.Invalidate((ValidationTypes.GraphicAttributes |
                        ValidationTypes.AllGraphics |
                        ValidationTypes.AllGraphics |
                        ValidationTypes.Shader |
                        ValidationTypes.AllGraphics));
                }

                SubDUnHideAllFaces(sender, e);
                SubdObject.SubDExec.CommandStack.Dispose();
                SubdObject.SubDExec.CommandStack = new CommandStack(SubdObject.SubDExec);
                return;
            }

            //create isolation prop...
            SubdObject.SubDExec.IsolatedOpenEdges = true;
            TopoIsolateOpenEdgesCmd pIsolateOpenEdgesCmd = new TopoIsolateOpenEdgesCmd(SubdExecutive);
            pIsolateOpenEdgesCmd.PublicExecuteInternal();
            pIsolateOpenEdgesCmd.Dispose();

            SubdObject.SubDExec.IsolateVisibleFaces();


            IwTArray<IwExtent3d> pExtents = new IwTArray<IwExtent3d>();
            IwTArray<IwPolyFace> pPolyFaceScratcher = new IwTArray<IwPolyFace>();

            HashSet<IwPolyVertex> pVertexSet = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyVertex> pVertexScratch = new IwTArray<IwPolyVertex>();

            IwTGroups<IwPolyFace> pGroups = new IwTGroups<IwPolyFace>();
            IwTArray<IwPolyFace> pCleanPFaceArray = new IwTArray<IwPolyFace>();
            // GetPolyFaces is called after IsolateVisibleFaces, so the groups are built from the
            // control faces as they stand after isolation.
            foreach (var pItem in SubdObject.SubDExec.ControlMesh.GetPolyFaces()) pCleanPFaceArray.Add(pItem);
            IwPolyModelerFunctions.GetAdjacentFaceGroups(pCleanPFaceArray, IwPolyFaceGroupingType.EdgeGrouping, pGroups);
            //accumulate the 3d extents of the 3d points involved in every polygonal surface
            for (int i = 0; i < pGroups.Size; i++)
            {
                pGroups.GetObjectsInGroup(i, pPolyFaceScratcher);
                pVertexSet.Clear();
                foreach (IwPolyFace pPolyFace in pPolyFaceScratcher)
                {
                    pPolyFace.GetPolyVertices(pVertexScratch);
                    foreach (IwPolyVertex pPolyVertex in pVertexScratch)
                    {
                        pVertexSet.Add(pPolyVertex);
                    }
                }
                IwExtent3d pExtent = new IwExtent3d();
                pExtent.Init();
                foreach (var pVertex in pVertexSet)
                {
                    pExtent.AddPoint3d(pVertex.Point);
                }
                // A relative margin of 0.1 is used here, which keeps more reference faces around
                // each group than the self-intersection path does.
                pExtent.ExpandRelative(0.1);
                pExtents.Add(pExtent);
            }


            // The command stack is cleared only after the extents are computed, and before the
            // reference mesh visibility changes below.
            SubdObject.SubDExec.ClearCommandStack();


            if (SubdObject.ReferenceGeometry != null && SubdObject.ReferenceGeometry is VPGAMeshObject)
            {
                VPGAMeshObject pAsMesh = SubdObject.ReferenceGeometry as VPGAMeshObject;
                IwMesh pMesh = pAsMesh.Mesh;
                IwTArray<int> pFaceArray = new IwTArray<int>();
                for (int i = 0; i < pMesh.NumberOfFaces; i++)
                    pFaceArray.Add(i);
                // Every reference face is hidden, and then each one whose bounding box overlaps
                // any group box is shown again.
                pAsMesh.HideGivenFaces(pFaceArray);

                IwTArray<int> pShowFaces = new IwTArray<int>();
                for (int i = 0; i < pMesh.NumberOfFaces; i++)
                {
                    IwExtent3d pFaceExtent = pMesh.ComputeFaceBoundingBox(i);
                    foreach (var pGroupExtent in pExtents)
                    {
                        if (!pFaceExtent.AreDisjoint(pGroupExtent))
                        {
                            pShowFaces.Add(i);
                            break;
                        }
                    }
                }

                pAsMesh.ShowFaces(pShowFaces);

                pAsMesh.Invalidate((ValidationTypes.GraphicAttributes |
                        ValidationTypes.AllGraphics |
                        ValidationTypes.AllGraphics |
                        ValidationTypes.Shader |
                        ValidationTypes.AllGraphics));

            }

            SubdObject.Invalidate((ValidationTypes.GraphicAttributes |
                ValidationTypes.AllGraphics |
                ValidationTypes.AllGraphics |
                ValidationTypes.Shader |
                ValidationTypes.AllGraphics));


            SubdObject.Invalidate(ValidationTypes.AllGraphics);

            // The view is framed on the isolated region, but no selection is set here, unlike in
            // the self-intersection handler.
            GlobalCore.UICallback.ZoomToFit();


        }

        /// <summary>
        /// Unhides the selected faces by sending a TopoUnHideFacesCmd. Unlike the isolate paths, it
        /// goes through Send instead of executing internally, and it leaves the command stack
        /// uncleared.
        /// </summary>
        public static void SubDUnHideSelectedFaces(object sender, ExecutedRoutedEventArgs e)
        {
            // With no subdivision object there is nothing to send, so the handler returns early.
            if (SubdObject == null) return;
            new TopoUnHideFacesCmd(SubdExecutive).Send();
            // The object is invalidated for attributes, geometry and shader after the command, so
            // the unhidden faces redraw with their shading.
            SubdObject.Invalidate((ValidationTypes.GraphicAttributes |
                ValidationTypes.AllGraphics |
                ValidationTypes.AllGraphics |
                ValidationTypes.Shader |
                ValidationTypes.AllGraphics));
            // Every open view is repainted, not just the active one, so all of them show the
            // unhidden faces.
            Global.RepaintAllViews();
        }

    }
}
