/*
 * Toggles the isolation of problem regions on a subdivision control mesh, and reverses it.
 * SubDIsolateSelfIntersections subdivides the control mesh and flags faces in two ways: by angle
 * tests on the subdivided vertices and by a triangulated self-intersection search. It keeps only
 * the flagged quads that do not border a pentagon, then isolates and selects them.
 * SubDIsolateOpenEdges does the same for lamina (open) edges by running a topology command. Both
 * paths then hide the reference mesh except the faces whose boxes overlap the remaining face
 * groups. The shared flags IsolatedSelfIntersections and IsolatedOpenEdges on SubDExec are what
 * the two CanExecute handlers read, so one isolation disables the other command until it is
 * undone.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using System.Collections.Generic;
using System.Windows.Input;



namespace Teltazo.WPFSubD
{
    /// <summary>
    /// Static Modeling Commands for the Active Modeling Window Initiated Command
    /// </summary>
    public partial class UISubDModelingCommands
    {
        #region Can Execute / Execute SubD Isolation Commands

        /// <summary>
        ///Executes the Command to Isolate Self Intersections
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void SubDIsolateSelfIntersections(object sender, ExecutedRoutedEventArgs e)
        {
            // Returns before the try block, so the cursor is never set to busy when there is no
            // active SubD object.
            if (SubdObject == null)
            {
                return;
            }

            // The finally block resets the cursor on every exit path, including the early returns
            // and any exception thrown by the brep or topology calls.
            try
            {
                GlobalFramework.UICallback.SetBusyCursor();

                // Records that an isolation was already active; later, a non-empty result on a
                // repeat run asks the user instead of re-isolating silently.
                bool RepeatedOperation = false;
                
                // A prior isolation is undone first, so the search below runs on the full,
                // unhidden control mesh rather than only the previously isolated faces.
                if (SubdObject.SubDExec.IsolatedSelfIntersections)
                {
                    // Shows every reference mesh face by building the index list 0 through
                    // NumberOfFaces-1, e.g. indices 0..4 for a five-face mesh.
                    if (SubdObject.ReferenceGeometry != null && SubdObject.ReferenceGeometry is VPGAMeshObject)
                    {
                        VPGAMeshObject theMesh = SubdObject.ReferenceGeometry as VPGAMeshObject;

                        IwMesh WorkingMesh = theMesh.Mesh;

                        IwTArray<int> FaceNDX = new IwTArray<int>();

                        for (int i = 0; i < WorkingMesh.NumberOfFaces; i++)
                        {
                            FaceNDX.Add(i);
                        }

                        theMesh.ShowFaces(FaceNDX);
                        theMesh.Invalidate(VPGAGraphManager.ValidationTypes.GeometricValidation | VPGAGraphManager.ValidationTypes.TopologicalValidation | VPGAGraphManager.ValidationTypes.GroupingValidation | VPGAGraphManager.ValidationTypes.VisVertexValidation | VPGAGraphManager.ValidationTypes.VisEdgeValidation | VPGAGraphManager.ValidationTypes.VisFaceValidation);
                    }


                    RepeatedOperation = true;
                    SubdObject.SubDExec.UnisolateVisibleFaces();
                    SubDUnHideAllFaces(sender, e);
                    // The flag is set back to true after the unhide, so the later checks treat
                    // this as a repeat run: an empty result skips the "no self-intersections"
                    // message and goes to the restore branch instead.
                    SubdObject.SubDExec.IsolatedSelfIntersections = true;

                    // Clears the command stack after the visibility reset, as the other isolation
                    // paths in this file do, then invalidates and repaints so the views show the
                    // restored faces.
                    SubdObject.SubDExec.ClearCommandStack();
                    SubdObject.Invalidate(VPGAGraphManager.ValidationTypes.GeometricValidation | VPGAGraphManager.ValidationTypes.TopologicalValidation | VPGAGraphManager.ValidationTypes.GroupingValidation | VPGAGraphManager.ValidationTypes.VisVertexValidation | VPGAGraphManager.ValidationTypes.VisEdgeValidation | VPGAGraphManager.ValidationTypes.VisFaceValidation);
                    SubdObject.Invalidate(VPGAGraphManager.ValidationTypes.Visibility);
                    Global.RepaintAllViews();

                    // Recycle pools for poly edges and vertices are cleared and a collection is
                    // forced after the large topology change.
                    IwPolyEdge.RecycleClear();
                    IwPolyVertex.RecycleClear();
                    System.GC.Collect();

                }

                // The subdivision level comes from the reference tweaker. A missing tweaker or a
                // reported 0 becomes 1, so at least one level is built; a reported 3 stays 3.
                int NumOfSubd = 0;

                if (SubdObject.SubDExec.RefMeshConstraintTweaker != null)
                {
                    NumOfSubd = SubdObject.SubDExec.RefMeshConstraintTweaker.GetMaximumSubdivisionLevel();
                }

                if (NumOfSubd == 0)
                {
                    NumOfSubd = 1;
                }

                //Collapse Pointy Pentagons to prevent easy self-intersections
                IwTArray<IwPolyEdge> AllEdges = new IwTArray<IwPolyEdge>();

                // Vertex coordinates are saved in the same order as AllPolyCMVertices, because the
                // pentagon pass below moves vertices and they must be written back once the brep
                // exists.
                IwTArray<IwPolyFace> AllPolyFaces = SubdObject.SubDExec.ControlMesh.GetPolyFaces();

                IwTArray<IwPolyVertex> AllPolyCMVertices = SubdObject.SubDExec.ControlMesh.GetPolyVertices();

                IwTArray<IwVector3d> AllPolyCMVertCoords = new IwTArray<IwVector3d>();

                foreach (IwPolyVertex TheVertex in AllPolyCMVertices)
                {
                    AllPolyCMVertCoords.Add(TheVertex.Point);
                }

                // For each five-sided face, each edge whose start vertex has valence 3 is followed
                // to its radial edge, then to that edge's CCW edge. The CCW edge's start vertex is
                // moved to CCWEdge.Evaluate(0.25). Boundary edges with no radial are skipped.
                foreach (IwPolyFace WorkingPolyFace in AllPolyFaces)
                {
                    if (WorkingPolyFace.GetNumberOfPolyEdges() == 5)
                    {
                        // AllEdges is reused and refilled for each pentagon rather than allocated
                        // per face.
                        WorkingPolyFace.GetPolyEdges(AllEdges);

                        foreach (IwPolyEdge WorkingEdge in AllEdges)
                        {
                            if (WorkingEdge.StartVertex.ComputeValence() == 3)
                            {
                                IwPolyEdge RadialEdge = WorkingEdge.Radial;
                                if (RadialEdge != null)
                                {
                                    IwPolyEdge CCWEdge = RadialEdge.CCWPolyEdge;
                                    CCWEdge.StartVertex.Point = CCWEdge.Evaluate(0.25d);
                                }
                            }
                        }
                    }
                }


                // The brep is built from the temporarily moved control mesh, so the moved vertices
                // affect only this subdivision result.
                IwSSBrep SubdivisionSSBrep = SubdObject.SubDExec.CreateSubdivisionBrep(NumOfSubd, true, true);

                //Restore the original control mesh coordinates
                for (int index = 0; index < AllPolyCMVertices.Size; index++)
                {
                    // Pairing by index relies on the vertex list keeping its order since the copy.
                    // A vertex moved more than once by the pentagon pass still gets back its saved
                    // point.
                    AllPolyCMVertices[index].Point = AllPolyCMVertCoords[index];
                }


                // Holds UniqueIds of control-mesh faces; a face flagged by more than one test
                // below is stored once.
                HashSet<int> BadFaceIDs = new HashSet<int>();

                IwTArray<IwPolyFace> AdjacentPolyFaces = new IwTArray<IwPolyFace>();

                IwTArray<IwSSVertex> AllSSVerts = SubdivisionSSBrep.GetSSVertexArray();

                IwTArray<IwSSEdge> EdgesStartingHere = new IwTArray<IwSSEdge>();
                // Each subdivided vertex is tested according to its control-mesh parent: vertices
                // born inside a face use a 90-degree test, vertices born from a control vertex use
                // a 20-degree test. Vertices with neither parent type are not tested.
                foreach (IwSSVertex WorkingSSVertex in AllSSVerts)
                {
                    IwPolyFace PolyFaceParent = WorkingSSVertex.ControlMeshParent as IwPolyFace;

                    if (PolyFaceParent != null)
                    {
                        WorkingSSVertex.GetEdgesStartingHere(EdgesStartingHere);
                        // Only face-born vertices with exactly four outgoing edges are checked.
                        // SetSize(2) truncates the array so that just the first two outgoing edges
                        // are tested.
                        if (EdgesStartingHere.Size == 4)
                        {
                            EdgesStartingHere.SetSize(2);
                            foreach (IwSSEdge TmpCCWEdge in EdgesStartingHere)
                            {
                                IwSSEdge CCWEdgeMate = TmpCCWEdge.Mate;
                                if (CCWEdgeMate != null)
                                {
                                    // Walks Mate, CCWE, Mate, CCWE to reach Edge2StartsZero; a
                                    // null mate at either step ends the test for that edge.
                                    IwSSEdge Edge2EndsInZeroN = CCWEdgeMate.CCWE.Mate;
                                    if (Edge2EndsInZeroN != null)
                                    {
                                        IwSSEdge Edge2StartsZero = Edge2EndsInZeroN.CCWE;

                                        // An angle under 90 degrees flags the parent face; for
                                        // example 60 degrees flags it and 120 degrees does not.
                                        if (TmpCCWEdge.CCWVector.AngleBetweenInDegrees(Edge2StartsZero.CCWVector) < 90.0)
                                        {
                                            BadFaceIDs.Add(PolyFaceParent.UniqueId);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // For a vertex-born vertex, each outgoing edge's CCWVector is compared
                        // with the negated CCWVector of its CW neighbour.
                        IwPolyVertex PolyVertexParent = WorkingSSVertex.ControlMeshParent as IwPolyVertex;
                        if (PolyVertexParent != null)
                        {
                            WorkingSSVertex.GetEdgesStartingHere(EdgesStartingHere);
                            foreach (IwSSEdge TmpCCWEdge in EdgesStartingHere)
                            {
                                IwSSEdge CWEdge = TmpCCWEdge.CWE;

                                IwVector3d CCWNormal = TmpCCWEdge.CCWVector;
                                IwVector3d CW2 = -CWEdge.CCWVector;
                                // Under 20 degrees flags every control face around the parent
                                // vertex; for example 15 degrees flags and 25 degrees does not.
                                // AdjacentPolyFaces is refilled on each hit.
                                if (CCWNormal.AngleBetweenInDegrees(CW2) < 20.0)
                                {
                                    PolyVertexParent.GetPolyFaces(AdjacentPolyFaces);

                                    foreach (IwPolyFace AdjacentPolyFace in AdjacentPolyFaces)
                                    {
                                        BadFaceIDs.Add(AdjacentPolyFace.UniqueId);
                                    }
                                }
                            }
                        }
                    }

                }



                // The tolerance scales with model size: 1e-12 times the bounding box diagonal, so
                // a diagonal of 100 gives 1e-10.
                double assumedTolerance = SubdObject.LocalBoundingBox.DiagonalVector.Length() * 0.000000000001;

                ///********Find Self Intersections**********/

                IwPolyBrep MyPolyBrep = IwSSBrep.CreateTriangularPolyBrepFrom(SubdivisionSSBrep, assumedTolerance);

                // The subdivision brep is no longer needed once triangulated and is disposed
                // before the intersection search.
                SubdivisionSSBrep.Dispose();

                IwTArray<IwPolyFace> BadFaces = new IwTArray<IwPolyFace>();

                // FindSelfIntersection fills BadFaces. Their UniqueIds join the same set as the
                // angle-test IDs and are later resolved through the control mesh's ID mapper.
                MyPolyBrep.FindSelfIntersection(BadFaces);

                foreach (IwPolyFace TmpFace in BadFaces)
                {
                    BadFaceIDs.Add(TmpFace.UniqueId);
                }

                // The triangulated brep is disposed before filtering, and the edge and vertex
                // pools are cleared again.
                MyPolyBrep.Dispose();
                IwPolyEdge.RecycleClear();
                IwPolyVertex.RecycleClear();

                /******Keep only the quads that do not touch a pentagon ***********/
                IwTArray<int> BadIDArray = new IwTArray<int>(BadFaceIDs);

                // The set is snapshotted into BadIDArray, then cleared and refilled with only the
                // IDs that pass the filter below.
                IwTArray<IwPolyFace> AdjacentPolyFaces1 = new IwTArray<IwPolyFace>();

                BadFaceIDs.Clear();

                // Only quads survive, and only when no adjacent face is a pentagon. For example, a
                // quad beside a pentagon is dropped, a flagged triangle or pentagon is dropped,
                // and a quad surrounded by quads is kept.
                foreach (int BadFaceID in BadIDArray)
                {
                    IwPolyFace TmpBadPolyFace = SubdObject.SubDExec.ControlMesh.IDMappersGetPolyFace(BadFaceID);

                    if (TmpBadPolyFace.GetNumberOfPolyEdges() == 4)
                    {
                        TmpBadPolyFace.GetAdjacentPolyFaces(false, 0d, AdjacentPolyFaces1, null);

                        bool SkipMe = false;
                        foreach (IwPolyFace AdjacentPolyFace in AdjacentPolyFaces1)
                        {
                            if (AdjacentPolyFace.GetNumberOfPolyEdges() == 5)
                            {
                                SkipMe = true;
                            }
                        }
                        if (!SkipMe)
                        {
                            BadFaceIDs.Add(BadFaceID);
                        }
                    }
                }

                // The cursor is reset before any message box is shown; the finally block resets it
                // again on exit.
                GlobalFramework.UICallback.SetDefaultCursor();
                // On a first run with nothing found, the user is told and the method returns. On a
                // repeat run the method falls through to the restore branch.
                if (BadFaceIDs.Count == 0 && !SubdObject.SubDExec.IsolatedSelfIntersections)
                {
                    GlobalFramework.UICallback.DisplayMessage("No self-intersections are found.  You may proceed with conversion.", "Unable to Isolate because there are no self intersections detected.");
                    return;
                }

                // Decision: first run with faces found highlights them; a repeat run with faces
                // found asks the user; a repeat run with nothing found, or a "no" answer, restores
                // everything.
                bool ContinueHighlighting = false;

                if (!SubdObject.SubDExec.IsolatedSelfIntersections)
                {
                    ContinueHighlighting = true;
                }

                if (BadFaceIDs.Count > 0)
                {
                    if (RepeatedOperation)
                    {
                        ContinueHighlighting = GlobalFramework.UICallback.DisplayQuestionMessage("More self intersections found.  Continue Isolating?", "Continue Isolating???");                                                                                                                            
                    }
                }


                // Restore branch: shows all reference mesh faces, clears the flag, unisolates,
                // unhides, clears the command stack and repaints, leaving no isolation active.
                if (!ContinueHighlighting)
                {
                    if (SubdObject.ReferenceGeometry != null && SubdObject.ReferenceGeometry is VPGAMeshObject)
                    {
                        VPGAMeshObject theMesh = SubdObject.ReferenceGeometry as VPGAMeshObject;

                        IwMesh WorkingMesh = theMesh.Mesh;

                        IwTArray<int> FaceNDX = new IwTArray<int>();

                        for (int i = 0; i < WorkingMesh.NumberOfFaces; i++)
                        {
                            FaceNDX.Add(i);
                        }

                        theMesh.ShowFaces(FaceNDX);
                        theMesh.Invalidate(VPGAGraphManager.ValidationTypes.GeometricValidation | VPGAGraphManager.ValidationTypes.TopologicalValidation | VPGAGraphManager.ValidationTypes.GroupingValidation | VPGAGraphManager.ValidationTypes.VisVertexValidation | VPGAGraphManager.ValidationTypes.VisEdgeValidation | VPGAGraphManager.ValidationTypes.VisFaceValidation);
                    }




                    // Clearing this flag re-enables CanExecuteIsolateOpenEdges.
                    SubdObject.SubDExec.IsolatedSelfIntersections = false;
                    SubdObject.SubDExec.UnisolateVisibleFaces();
                    SubDUnHideAllFaces(sender, e);

                    SubdObject.SubDExec.ClearCommandStack();
                    SubdObject.Invalidate(VPGAGraphManager.ValidationTypes.GeometricValidation | VPGAGraphManager.ValidationTypes.TopologicalValidation | VPGAGraphManager.ValidationTypes.GroupingValidation | VPGAGraphManager.ValidationTypes.VisVertexValidation | VPGAGraphManager.ValidationTypes.VisEdgeValidation | VPGAGraphManager.ValidationTypes.VisFaceValidation);
                    SubdObject.Invalidate(VPGAGraphManager.ValidationTypes.Visibility);
                    Global.RepaintAllViews();

                    IwPolyEdge.RecycleClear();
                    IwPolyVertex.RecycleClear();
                    System.GC.Collect();


                    return;
                }

                // Set before isolating, so the next run takes the repeat path and the open-edge
                // command stays disabled while this isolation is active.
                SubdObject.SubDExec.IsolatedSelfIntersections = true;

                // Copies the surviving IDs from the set into the array type the isolate command
                // and the selection accept.
                IwTArray<int> IntIDs = new IwTArray<int>();
                foreach (int ID in BadFaceIDs)
                {
                    IntIDs.Add(ID);
                }

                /**************Isolate the faulty faces ****************/
                TopoIsolateFacesCmd IsolateFacesCommand = new TopoIsolateFacesCmd(SubdExecutive);

                // The command runs directly through PublicExecuteInternal and is disposed.
                // IsolateVisibleFaces and a command-stack clear then follow.
                IsolateFacesCommand.FaceIDSToIsolate = IntIDs;

                IsolateFacesCommand.PublicExecuteInternal();
                IsolateFacesCommand.Dispose();

                SubdObject.SubDExec.IsolateVisibleFaces();

                SubdObject.SubDExec.ClearCommandStack();

                // Faces returned by GetPolyFaces after isolation are copied into a fresh array for
                // grouping, and the returned array is disposed.
                var TheAllPolyFaces = SubdObject.SubDExec.ControlMesh.GetPolyFaces();

                IwTArray<IwPolyFace> AllGenPolyFaces = new IwTArray<IwPolyFace>();

                foreach (IwPolyFace TmpEdge in TheAllPolyFaces)
                {
                    AllGenPolyFaces.Add(TmpEdge);
                }

                TheAllPolyFaces.Dispose();

                IwTGroups<IwPolyFace> FaceGroups = new IwTGroups<IwPolyFace>();

                // Splits the faces into connected groups, so that each separate problem region
                // gets its own extent.
                IwPolyModelerFunctions.GetAdjacentFaceGroups(AllGenPolyFaces, IwPolyFaceGroupingType.IW_PFGT_CONNECTED, FaceGroups);

                IwTArray<IwExtent3d> AllGroupsExtent = new IwTArray<IwExtent3d>();
                IwTArray<IwPolyFace> AllFaces = new IwTArray<IwPolyFace>();
                HashSet<IwPolyVertex> AllGroupVertices = new HashSet<IwPolyVertex>();
                IwTArray<IwPolyVertex> AllPolyVertices = new IwTArray<IwPolyVertex>();

                // For each group, the face vertices are merged in a HashSet so shared vertices
                // count once. Their points are added to an extent, which is then expanded by 0.01
                // relative.
                for (int index = 0; index < FaceGroups.Size; index++)
                {
                    FaceGroups.GetObjectsInGroup(index, AllFaces);

                    AllGroupVertices.Clear();
                    foreach (IwPolyFace WorkingFace in AllFaces)
                    {

                        WorkingFace.GetPolyVertices(AllPolyVertices);

                        foreach (IwPolyVertex TmpVertex in AllPolyVertices)
                        {
                           AllGroupVertices.Add(TmpVertex);
                        }
                    }

                    IwExtent3d GroupExtent = new IwExtent3d();
                    GroupExtent.Init();

                    foreach (IwPolyVertex TmpVertex in AllGroupVertices)
                    {
                        GroupExtent.AddPoint3d(TmpVertex.Point);
                    }
                    GroupExtent.ExpandRelative(0.01);

                    AllGroupsExtent.Add(GroupExtent);

                }

                // Hides all reference mesh faces, then shows only those whose bounding box
                // overlaps some group extent. The break adds each face index at most once.
                if (SubdObject.ReferenceGeometry != null && SubdObject.ReferenceGeometry is VPGAMeshObject)
                {
                    VPGAMeshObject theMesh = SubdObject.ReferenceGeometry as VPGAMeshObject;

                    IwMesh WorkingMesh = theMesh.Mesh;

                    IwTArray<int> FaceNDX = new IwTArray<int>();

                    for (int i = 0; i < WorkingMesh.NumberOfFaces; i++)
                    {
                        FaceNDX.Add(i);
                    }

                    theMesh.HideGivenFaces(FaceNDX);

                    IwTArray<int> MatchingFace = new IwTArray<int>();

                    for (int i = 0; i < WorkingMesh.NumberOfFaces; i++)
                    {
                        IwExtent3d FaceBB = WorkingMesh.ComputeFaceBoundingBox(i);
                        foreach (IwExtent3d TmpGroupExtend in AllGroupsExtent)
                        {
                            if (!FaceBB.AreDisjoint(TmpGroupExtend))
                            {
                                MatchingFace.Add(i);
                                break;
                            }
                        }                      
                    }
                    FaceGroups.Dispose();
                    AllGroupsExtent.Dispose();
                    AllPolyVertices.Dispose();


                    theMesh.ShowFaces(MatchingFace);
                    theMesh.Invalidate(VPGAGraphManager.ValidationTypes.GeometricValidation | VPGAGraphManager.ValidationTypes.TopologicalValidation | VPGAGraphManager.ValidationTypes.GroupingValidation | VPGAGraphManager.ValidationTypes.VisVertexValidation | VPGAGraphManager.ValidationTypes.VisEdgeValidation | VPGAGraphManager.ValidationTypes.VisFaceValidation);
                }


                // Trims the array to its exact size before DataArray is read, so the ID data
                // passed to the selection matches the ID count.
                IntIDs.SetSizeExact(IntIDs.Size);
                // A new face selection of the isolated IDs replaces the current selection, so the
                // problem faces are selected when the command ends.
                PolyFaceSelection NewFaceSelection = new PolyFaceSelection(SubdObject.SubDExec, 0);

                NewFaceSelection.AddIDArray(IntIDs.DataArray);

                SubdObject.SubDExec.CurrentSelection = NewFaceSelection;

                SubdObject.Invalidate(VPGAGraphManager.ValidationTypes.GeometricValidation | VPGAGraphManager.ValidationTypes.TopologicalValidation | VPGAGraphManager.ValidationTypes.GroupingValidation | VPGAGraphManager.ValidationTypes.VisVertexValidation | VPGAGraphManager.ValidationTypes.VisEdgeValidation | VPGAGraphManager.ValidationTypes.VisFaceValidation);
                SubdObject.Invalidate(VPGAGraphManager.ValidationTypes.Visibility);

                // Zooms after the invalidation, so the view fits the isolated faces and the
                // reference faces left visible.
                GlobalFramework.UICallback.ZoomToFit();

                System.GC.Collect();
            }
            finally
            {
                GlobalFramework.UICallback.SetDefaultCursor();
            }
        }




        /// <summary>
        /// Determines if a SubD Object can Execute the Isolate Open Edges Command
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void CanExecuteIsolateOpenEdges(object sender, CanExecuteRoutedEventArgs e)
        {
            // Starts disabled and unhandled; each guard below returns early, leaving the command
            // disabled.
            e.Handled = false;
            e.CanExecute = false;

            if (!InSubDSelectionMode())
            {
                return;
            }

            if (SubdObject.SubDExec.ControlMesh.GetNumberPolyFaces() <= 0)
            {
                return;
            }

            // Disabled while a self-intersection isolation is active, so the two isolations do not
            // overlap.
            if (SubdObject.SubDExec.IsolatedSelfIntersections)
            { 
                return; 
            }

            //Set the Result and allow Execution

            e.Handled = true;
            e.CanExecute = true;
        }

        /// <summary>
        /// Determines if a SubD Object can Execute the Isolate Self Intersections Command
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void CanExecuteIsolateSelfIntersections(object sender, CanExecuteRoutedEventArgs e)
        {
            // Same defaults as above: each failed guard leaves the command disabled.
            e.Handled = false;
            e.CanExecute = false;

            if (!InSubDSelectionMode())
            {
                return;
            }

            if (SubdObject.SubDExec.ControlMesh.GetNumberPolyFaces() <= 0)
            {
                return;
            }

            // Disabled while an open-edge isolation is active.
            if (SubdObject.SubDExec.IsolatedOpenEdges)
            {
                return;
            }

            // Also requires a tweaker with a Count above zero, so the level lookup in
            // SubDIsolateSelfIntersections has a tweaker when it is reached through this binding.
            if (SubdObject.SubDExec.RefMeshConstraintTweaker == null || SubdObject.SubDExec.RefMeshConstraintTweaker.Count == 0)
            {
                return;
            }

            e.Handled = true;
            e.CanExecute = true;
        }





        /// <summary>
        /// Executes the Command to Isolate Open Edges found on a SubD session
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void SubDIsolateOpenEdges(object sender, ExecutedRoutedEventArgs e)
        {
            // Unlike the self-intersection command, this command sets no busy cursor and has no
            // try/finally.
            if (SubdObject == null)
            {
                return;
            }


            // Second run: clears the flag. Without a VPGAMeshObject reference, execution continues
            // straight into the isolation below.
            if (SubdObject.SubDExec.IsolatedOpenEdges)
            {
                //Toggle
                SubdObject.SubDExec.IsolatedOpenEdges = false;

                // Restores all reference faces, unisolates and unhides, then counts the open edges
                // left on the full mesh.
                if (SubdObject.ReferenceGeometry != null && SubdObject.ReferenceGeometry is VPGAMeshObject)
                {
                    VPGAMeshObject theMesh = SubdObject.ReferenceGeometry as VPGAMeshObject;

                    IwMesh WorkingMesh = theMesh.Mesh;

                    IwTArray<int> FaceNDX = new IwTArray<int>();

                    for (int i = 0; i < WorkingMesh.NumberOfFaces; i++)
                    {
                        FaceNDX.Add(i);
                    }

                    theMesh.ShowFaces(FaceNDX);
                    theMesh.Invalidate(VPGAGraphManager.ValidationTypes.GeometricValidation | VPGAGraphManager.ValidationTypes.TopologicalValidation | VPGAGraphManager.ValidationTypes.GroupingValidation | VPGAGraphManager.ValidationTypes.VisVertexValidation | VPGAGraphManager.ValidationTypes.VisEdgeValidation | VPGAGraphManager.ValidationTypes.VisFaceValidation);


                    SubdObject.SubDExec.UnisolateVisibleFaces();
                    SubDUnHideAllFaces(sender, e);

                    SubdObject.SubDExec.ClearCommandStack();



                    ////Confirm new group
                    IwTArray<IwPolyEdge> Dummy = new IwTArray<IwPolyEdge>();
                    SubdObject.SubDExec.ControlMesh.GetLaminaEdges(Dummy);

                    // With no open edges left, the method returns with everything visible and the
                    // flag cleared.
                    if (Dummy.Size == 0)
                    {
                        return;
                    }


                    // Asks the user with the count, for example "3 open edges found". The faces
                    // are unhidden again before either answer is acted on.
                    bool ContinueIsolating = GlobalFramework.UICallback.DisplayQuestionMessage(Dummy.Size + " open edges found.  Continue Isolating?", "Continue Isolating???");

                    SubdObject.SubDExec.UnisolateVisibleFaces();
                    SubDUnHideAllFaces(sender, e);

                    SubdObject.SubDExec.ClearCommandStack();

                    // On "no" the method returns fully restored. On "yes" it falls through and
                    // re-isolates, with the flag set true again.
                    if (ContinueIsolating == false)
                    {
                        return;
                    }
                }

            }

            // Collects the lamina edges of the control mesh to decide whether isolating is needed
            // at all.
            IwTArray<IwPolyEdge> AllEdges = new IwTArray<IwPolyEdge>();
            SubdObject.SubDExec.ControlMesh.GetLaminaEdges(AllEdges);

            // With no open edges, the user is told, every reference mesh face is shown and all
            // faces are unhidden.
            if (AllEdges.Size == 0)
            {
                GlobalFramework.UICallback.DisplayMessage("No open edges are found.  Isolate is not required.", "Unable to Isolate because there are no open edges.  Unhide All!");

                if (SubdObject.ReferenceGeometry != null && SubdObject.ReferenceGeometry is VPGAMeshObject)
                {
                    VPGAMeshObject theMesh = SubdObject.ReferenceGeometry as VPGAMeshObject;

                    IwMesh WorkingMesh = theMesh.Mesh;

                    IwTArray<int> FaceNDX = new IwTArray<int>();

                    for (int i = 0; i < WorkingMesh.NumberOfFaces; i++)
                    {
                        FaceNDX.Add(i);
                    }

                    theMesh.ShowFaces(FaceNDX);
                    theMesh.Invalidate(VPGAGraphManager.ValidationTypes.GeometricValidation | VPGAGraphManager.ValidationTypes.TopologicalValidation | VPGAGraphManager.ValidationTypes.GroupingValidation | VPGAGraphManager.ValidationTypes.VisVertexValidation | VPGAGraphManager.ValidationTypes.VisEdgeValidation | VPGAGraphManager.ValidationTypes.VisFaceValidation);
                }

                SubDUnHideAllFaces(sender, e);

                // This path disposes the command stack and installs a new CommandStack rather than
                // calling ClearCommandStack.
                SubdObject.SubDExec.CommandStack.Dispose();
                SubdObject.SubDExec.CommandStack = new CommandStack(SubdObject.SubDExec);
                return;
            }

            // Set before the command runs, so CanExecuteIsolateSelfIntersections reports disabled
            // from here on.
            SubdObject.SubDExec.IsolatedOpenEdges = true;


            /**************Find Open Edges ****************/
            TopoIsolateOpenEdgesCmd TOECMD = new TopoIsolateOpenEdgesCmd(SubdExecutive);

            // Runs the open-edge isolate command directly and disposes it; IsolateVisibleFaces
            // then applies the result.
            TOECMD.PublicExecuteInternal();
            TOECMD.Dispose();

            SubdObject.SubDExec.IsolateVisibleFaces();

            #region Fit to open edge region
            // Same grouping as the self-intersection path, but built from all faces returned by
            // GetPolyFaces, with each extent expanded by 0.1 relative rather than 0.01.
            IwTArray<IwExtent3d> AllGroupsExtent = new IwTArray<IwExtent3d>();
            IwTArray<IwPolyFace> AllFaces = new IwTArray<IwPolyFace>();
            HashSet<IwPolyVertex> AllGroupVertices = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyVertex> AllPolyVertices = new IwTArray<IwPolyVertex>();

            IwTGroups<IwPolyFace> FaceGroups = new IwTGroups<IwPolyFace>();
            var AllPolyFaces = new IwTArray<IwPolyFace>();
            foreach (IwPolyFace face in SubdObject.SubDExec.ControlMesh.GetPolyFaces())
            {
                AllPolyFaces.Add(face);
            }
            IwPolyModelerFunctions.GetAdjacentFaceGroups(AllPolyFaces, IwPolyFaceGroupingType.IW_PFGT_CONNECTED, FaceGroups);

            for (int index = 0; index < FaceGroups.Size; index++)
            {
                FaceGroups.GetObjectsInGroup(index, AllFaces);

                AllGroupVertices.Clear();
                foreach (IwPolyFace WorkingFace in AllFaces)
                {

                    WorkingFace.GetPolyVertices(AllPolyVertices);

                    foreach (IwPolyVertex TmpVertex in AllPolyVertices)
                    {
                        AllGroupVertices.Add(TmpVertex);
                    }
                }

                IwExtent3d GroupExtent = new IwExtent3d();
                GroupExtent.Init();

                foreach (IwPolyVertex TmpVertex in AllGroupVertices)
                {
                    GroupExtent.AddPoint3d(TmpVertex.Point);
                }
                GroupExtent.ExpandRelative(0.1);

                AllGroupsExtent.Add(GroupExtent);

            }
            #endregion


            SubdObject.SubDExec.ClearCommandStack();


            // Same reference filter as the self-intersection path: hide every reference face, then
            // show those overlapping a group extent, adding each index at most once.
            if (SubdObject.ReferenceGeometry != null && SubdObject.ReferenceGeometry is VPGAMeshObject)
            {
                VPGAMeshObject theMesh = SubdObject.ReferenceGeometry as VPGAMeshObject;

                IwMesh WorkingMesh = theMesh.Mesh;

                IwTArray<int> FaceNDX = new IwTArray<int>();

                for (int i = 0; i < WorkingMesh.NumberOfFaces; i++)
                {
                    FaceNDX.Add(i);
                }

                theMesh.HideGivenFaces(FaceNDX);

                IwTArray<int> MatchingFace = new IwTArray<int>();

                for (int i = 0; i < WorkingMesh.NumberOfFaces; i++)
                {
                    IwExtent3d FaceBB = WorkingMesh.ComputeFaceBoundingBox(i);
                    foreach (IwExtent3d TmpGroupExtend in AllGroupsExtent)
                    {
                        if (!FaceBB.AreDisjoint(TmpGroupExtend))
                        {
                            MatchingFace.Add(i);
                            break;
                        }
                    }
                }

                theMesh.ShowFaces(MatchingFace);
                theMesh.Invalidate(VPGAGraphManager.ValidationTypes.GeometricValidation | VPGAGraphManager.ValidationTypes.TopologicalValidation | VPGAGraphManager.ValidationTypes.GroupingValidation | VPGAGraphManager.ValidationTypes.VisVertexValidation | VPGAGraphManager.ValidationTypes.VisEdgeValidation | VPGAGraphManager.ValidationTypes.VisFaceValidation);
            }

            // Unlike the self-intersection path, this path also requests bounding-box validation
            // before ZoomToFit.
            SubdObject.Invalidate(VPGAGraphManager.ValidationTypes.GeometricValidation | VPGAGraphManager.ValidationTypes.TopologicalValidation | VPGAGraphManager.ValidationTypes.GroupingValidation | VPGAGraphManager.ValidationTypes.VisVertexValidation | VPGAGraphManager.ValidationTypes.VisEdgeValidation | VPGAGraphManager.ValidationTypes.VisFaceValidation);

            SubdObject.Invalidate(VPGAGraphManager.ValidationTypes.BoundingBoxValidation);

            GlobalFramework.UICallback.ZoomToFit();
        }



        /// <summary>
        /// Unhide faces selected in viewport
        /// </summary>
        public static void SubDUnHideSelectedFaces(object sender, ExecutedRoutedEventArgs e)
        {
            // Returns when there is no active SubD object. This path touches neither isolation
            // flag, the reference mesh nor the command stack.
            if (SubdObject == null)
            {
                return;
            }
            var myCommand = new TopoUnHideFacesCmd(SubdExecutive);
            // Sent through Send, whereas the isolate commands above call PublicExecuteInternal.
            myCommand.Send();

            // Invalidates the geometry, topology and visibility data and repaints all views, so
            // the unhidden faces appear at once.
            SubdObject.Invalidate(VPGAGraphManager.ValidationTypes.GeometricValidation | VPGAGraphManager.ValidationTypes.TopologicalValidation | VPGAGraphManager.ValidationTypes.GroupingValidation | VPGAGraphManager.ValidationTypes.VisVertexValidation | VPGAGraphManager.ValidationTypes.VisEdgeValidation | VPGAGraphManager.ValidationTypes.VisFaceValidation);
            Global.RepaintAllViews();
        }
        #endregion

    }
}
