/*
 * Lets the user sketch chains of control-mesh edges with the mouse, holding a start point and a
 * rubber-band end point in the inherited SelectedPoints list. MouseMove picks under the cursor,
 * writes the pick into the last slot and adjusts the end point through several optional snapping
 * passes. MouseDown either adds the end point or, once two points are held, commits the pair
 * through SendCommand. SendCommand sends a copy of createPolyEdgeCommand, records it in
 * polyEdgeCommands when it yields a new end vertex, and carries that vertex forward as the next
 * start, while PreviousSelectedPoints keeps the old starts so Backspace in KeyDown can step back.
 * Right-button releases in MouseUp start a new string or accept, and EndMode undoes recorded edges
 * while the control mesh still holds wire edges.
 */
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Teltazo.VPGASubObjectCommands.CommandStack;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGAGraphManager.WindowsInterface;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGATopLevelObjects.SubDModelViewManager;
using Teltazo.SolidsSharp.Core;
using System.Windows.Media;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.RubberBanding;
using Teltazo.VPGATopLevelObjects.Resources;

namespace Teltazo.CoreSubD
{
    /// <summary>
    /// Create PolyEdges Command Mode
    /// Uses the CreatePolyEdgesCmd and the SubDPointCollectionCmdMode to create edges
    /// </summary>
    public class VPGACreatePolyEdgesCmdMode : VPGASubDPointCollectionCmdMode
    {
        /// <summary>
        /// Command associated with this cmd mode. 
        /// </summary>
        public CreatePolyEdgeCmd createPolyEdgeCommand = null;

        public bool ProjectToViewPlane { get; set; }
        public bool ProjectToBrepReference { get; set; }
        public bool ProjectToMeshReference { get; set; }

        /// <summary>
        /// List of each individual command.  The createPolyEdgeCommand is the start.  The last command in this collection is the end.
        /// </summary>
        public IwTArray<CreatePolyEdgeCmd> polyEdgeCommands = new IwTArray<CreatePolyEdgeCmd>();

        /// <summary>
        /// Constructor.  Set the prompts to null so the default prompt from the associated command will be used
        /// </summary>
        public VPGACreatePolyEdgesCmdMode()
        {
            zeroSelectedPointsPrompt = null;
            oneSelectedPointsPrompt = null;
            twoSelectedPointsPrompt = null;

            ProjectToViewPlane = false;
            ProjectToBrepReference = false;
            ProjectToMeshReference = false;
        }

        /// <summary>
        /// Set by BeginMode and by the first right-button release, and cleared by any left press.
        /// While it is set and no point is held, MouseMove seeds SelectedPoints with the cursor
        /// pick, and no second point is added, so the lone start point follows the cursor. It also
        /// decides whether a right release starts a new string or accepts.
        /// </summary>
        private bool moveCursorMode = false;

        /// <summary>
        /// Set and get the current command that is run by this command mode
        /// </summary>
        public override AbstractSubObjectCommand CurrentCommand
        {
            get
            {
                // Returns the template command whose settings are shown in the property grid by
                // BeginMode and copied by SendCommand for every committed edge.
                return createPolyEdgeCommand;
            }
            set
            {
                // The `as` cast means that a command of any other type leaves
                // createPolyEdgeCommand null.
                createPolyEdgeCommand = value as CreatePolyEdgeCmd;
            }
        }

        /// <summary>
        /// Represent the current mode as a string.
        /// </summary>
        public override String ToString()
        {
            return String.Format("Create Edges");
        }

        /// <summary>
        /// The execution count of this command mode is the number of poly edge commands in the command mode
        /// </summary>
        public override int GetCommandExecuteCount()
        {
            // The count covers only the edge copies that SendCommand recorded, which are the ones
            // that produced a new end vertex; it is not the number of clicks.
            if (polyEdgeCommands != null)
            {
                return polyEdgeCommands.Size;
            }
            else
            {
                return (0);
            }
        }

        /// <summary>
        /// Keyboard input hooks for the CreatePolyEdges
        /// </summary>
        public override void KeyDown(Object sender, KeyEventArgs e)
        {
            //UNDO a command
            if (NativeMethods.IsKeyDown(WindowsKey.BACK) || e.Key == Key.Back)
            {
                // Backspace is caught either from the polled key state or from the event. With
                // edges recorded, it steps back one edge; with none recorded, it only clears a
                // pending rubber band.
                if (polyEdgeCommands.Size > 0)
                {
		            // SendCommand pushes the old start into PreviousSelectedPoints before it drops
		            // it. Popping it here puts the start of the last edge back into slot 0, so the
		            // rubber band continues from where the undone edge began.
		            if ((SelectedPoints.Size > 0) && (PreviousSelectedPoints.Size > 0))
		            {
		                SelectedPoints[0] = PreviousSelectedPoints.LastElement;
		                PreviousSelectedPoints.RemoveLast();
		            }

                	// The copy undoes itself, and it is then dropped from the list so that
                	// GetCommandExecuteCount and later Backspace presses match the edges still in
                	// the mesh.
                	polyEdgeCommands.LastElement.PublicUndoInternal(StackChangeType.Undo);
                    polyEdgeCommands.RemoveLast();
                }
                else
                {
                  // Without recorded edges, only a complete start/end pair is cleared. A single
                  // hovering start point is left in place.
                  if (SelectedPoints.Size == 2)
                  {
                  	SelectedPoints.ReSet();
                  }
                }
            }
            // These three calls run on every key press, not only on Backspace, so the mesh change
            // is announced, the object is invalidated and the main window redraws each time.
            this.SubDExec.OnMeshModified(GeomOperationTypes.ControlPolyModified);
            SubDObject.Invalidate(ValidationTypes.All);
            GlobalFramework.UICallback.RepaintMainWindow();
        }

        /// <summary>
        /// Invoke this command mode's associated controlPolygonEdgeCommand 
        /// </summary>
        public override void SendCommand()
        {
            // Slot 0 is the start and slot 1 is the end. With any other count nothing is sent and
            // the lists are left as they are.
            if (SelectedPoints.Size == 2)
            {
                // A fresh copy is sent for each edge so that every edge is its own undoable
                // command, while createPolyEdgeCommand stays the template holding the
                // property-grid settings.
                CreatePolyEdgeCmd polyEdge = createPolyEdgeCommand.Copy() as CreatePolyEdgeCmd;

                // Reversing the end pick's ray direction gives a normal that points back along the
                // pick ray. It is converted to node space like the positions below.
                polyEdge.ReferenceSurfaceNormal = -1.0 * SubDObject.VectorInNodeSpace(SelectedPoints[1].rayVector);
                
                // Positions are stored in the object's node space. The new end vertex comes back
                // in that space and is converted to world space again before it is written into
                // SelectedPoints.
                polyEdge.StartPoint = SubDObject.PointInNodeSpace(SelectedPoints[0].point);
                polyEdge.EndPoint = SubDObject.PointInNodeSpace(SelectedPoints[1].point);
                
                // Vertex ids are taken from any picked vertex, whereas edge and face ids are only
                // taken when they belong to the control mesh; picks on other geometry contribute
                // only their position.
                IwPolyVertex startV = SelectedPoints[0].subObjectHit as IwPolyVertex; 
                if (startV != null)
                {
                	polyEdge.StartVertex = startV.UniqueId; 
                }
                
                IwPolyEdge startE = SelectedPoints[0].subObjectHit as IwPolyEdge;
                if (startE != null && startE.PolyBrep == SubDExec.ControlMesh)
                {
                	polyEdge.StartEdge = startE.UniqueId; 
                }
                
                IwPolyFace startF = SelectedPoints[0].subObjectHit as IwPolyFace;
                if (startF != null && startF.PolyBrep == SubDExec.ControlMesh)
                {
                	polyEdge.StartFace = startF.UniqueId; 
                }
                
                IwPolyVertex endV = SelectedPoints[1].subObjectHit as IwPolyVertex; 
                if (endV != null)
                {
                	polyEdge.EndVertex = endV.UniqueId;
                }
                
                IwPolyEdge endE = SelectedPoints[1].subObjectHit as IwPolyEdge;
                if (endE != null && endE.PolyBrep == SubDExec.ControlMesh)
                {
                	polyEdge.EndEdge = endE.UniqueId;
                }
                
                IwPolyFace endF = SelectedPoints[1].subObjectHit as IwPolyFace;
                if (endF != null && endF.PolyBrep == SubDExec.ControlMesh)
                {
                	polyEdge.EndFace = endF.UniqueId;
                }
                
                // The order matters: the start is archived and removed before Send, so afterwards
                // SelectedPoints holds only the old end. For example, [A, B] becomes Previous=[…,
                // A] and Selected=[B], and B then becomes the start of the next edge.
                PreviousSelectedPoints.Add(SelectedPoints[0]);
                SelectedPoints.RemoveAt(0, 1);
                polyEdge.Send();

                // Only a send that produced a new end vertex is recorded. In that case the
                // remaining point is moved onto that vertex (in world space) so the next edge
                // starts exactly on it; otherwise the picked end stays as it was.
                if (polyEdge.m_newEndVertex != null)
                {
                    SelectedPoints[0].subObjectHit = polyEdge.m_newEndVertex;
                    SelectedPoints[0].point = SubDObject.PointInWorldSpace(polyEdge.m_newEndVertex.Point);
                    polyEdgeCommands.Add(polyEdge);
                }
            }
        }

        /// <summary>
        /// Indicates whether the command mode has control of the command focus.
        /// </summary>
        public override bool HasCommandFocusLocked()
        {
            // Always true, so this mode keeps the command focus for as long as it is active.
            return (true);
        }

        /// <summary>
        /// If this function returns true, the command mode will not quit when a mode is finished.
        /// </summary>
        public override bool IsStickyCommand()
        {
            // Always true, so finishing one edge string leaves the mode running for the next
            // string.
            return (true);
        }


        /// <summary>
        /// This function is called to allow a CmdMode to draw extra text or graphics in a viewport.
        /// It draws the help strings, the snapping guides and the previews of the edges being sketched.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            // The help lines are drawn only in the active viewport, 5 pixels from the left and 30
            // from the top.
            if (viewport == Global.ActiveViewport)
            {
            	string[] helpStrings = new string[4]{"First Left Click: Start Edge String", "More Left Clicks: Add Edges to String", "First Right Click: Start New String", "Second Right Click: Accept"};
                Viewport.DrawHelpStringsOnScreen(helpStrings, 5, 30, Global.PlatformSettings.TextColor);
            }

            // While the move state is set and a temporary point exists, only the label and the
            // line from the moved point to the last selected point are drawn. The early return
            // also skips base.Render.
            if (s_InMoveMode && s_TempMovePoint != null)
            {
                // The label is placed 20 pixels right of and 25 pixels below the temporary point's
                // screen position.
                Viewport.DrawStringOnScreen("Move Mode", 20 + s_TempMovePoint.screenX, 25 + s_TempMovePoint.screenY, Global.PlatformSettings.TextColor);

                if (SelectedPoints.Size > 0)
                {
                    viewport.DrawScreenSpacePoint(s_TempMovePoint.point, Global.PlatformSettings.VertexSizePixels + 3, Colors.Red, true);
                    viewport.DrawScreenSpacePoint(SelectedPoints.LastElement.point, Global.PlatformSettings.VertexSizePixels + 3, Colors.LightGray, true);
                    viewport.DrawScreenSpaceLine(s_TempMovePoint.point, SelectedPoints.LastElement.point, 1.0, (IwColor)Colors.LightGray, true);
                }
                return;
            }
            else
            {
                // Draw Wire Edges
                IwTArray<IwPolyEdge> wireEdges = new IwTArray<IwPolyEdge>();
                // Every wire edge of the control mesh is drawn in red, at half the vertex size in
                // width, so dangling sketched edges stay visible.
                createPolyEdgeCommand.SubDExec.ControlMesh.GetWirePolyEdges(wireEdges);
                foreach (IwPolyEdge e in wireEdges)
                {
                    //make sure we are at the rendering end of the stack
                    if (e.Radial != null && e.Radial.IsWire())
                    {
                        viewport.DrawScreenSpaceLine(e.StartPoint, e.EndPoint, Global.PlatformSettings.VertexSizePixels / 2.0, Colors.Red, true);
                    }
                }

                // Draw Implied Quad Sketch Lines
                if( ( ! (NativeMethods.IsKeyDown(WindowsKey.SHIFT) ||
                          NativeMethods.IsKeyDown(WindowsKey.MENU) || 
                          NativeMethods.IsKeyDown(WindowsKey.CONTROL))) &&
                        viewport == Global.ActiveViewport &&
                        createPolyEdgeCommand.MakeFaces && 
                        SelectedPoints.Size > 0 )
                {
                    // This part is reached only with no Shift, Alt or Ctrl key held, in the active
                    // viewport, with MakeFaces on and at least one point. The quad preview further
                    // needs both the last and the next-to-last point to sit on vertices of a SubD
                    // object.
                    IwSelectedPoint end = SelectedPoints.LastElement;
                    if (end.subObjectHit != null &&
                        end.objectHit is VPGASubDObject)
                    {
                        IwPolyVertex endVert = end.subObjectHit as IwPolyVertex;
                        if (endVert != null &&
                            SelectedPoints.Size > 1)
                        {
                            IwSelectedPoint start = SelectedPoints.NextToLastElement;
                            if (start.subObjectHit is IwPolyVertex)
                            {
                                IwPolyVertex startVert = start.subObjectHit as IwPolyVertex;
                                IwTArray<IwPolyEdge> tempEdges = new IwTArray<IwPolyEdge>();
                                IwTGroups<IwPolyEdge> newEdgeGroups = new IwTGroups<IwPolyEdge>();
                                
                                // The loop is traced in both directions into the same group set,
                                // so loops on either side of the new edge are previewed. tempEdges
                                // is reused as the buffer into which each group is read before
                                // drawing.
                                IwPolyModelerFunctions.TraceQuadTriLoop(startVert, endVert, null, tempEdges, false, newEdgeGroups);
                                IwPolyModelerFunctions.TraceQuadTriLoop(endVert, startVert, null, tempEdges, false, newEdgeGroups);
                                
                                for (int i = 0; i < newEdgeGroups.Size; i++)
                                {
                                    newEdgeGroups.GetObjectsInGroup(i, tempEdges);
                                    foreach (IwPolyEdge tempEdge in tempEdges)
                                    {
                                        // Each traced edge is drawn as a thin yellow line with a
                                        // dot at its start, slightly larger than a normal vertex.
                                        viewport.DrawScreenSpaceLine(tempEdge.StartPoint,
                                            tempEdge.EndPoint,
                                            1.0,
                                            Colors.Yellow, true);
                                        viewport.DrawScreenSpacePoint(tempEdge.StartPoint,
                                            Global.PlatformSettings.VertexSizePixels + 1,
                                            Colors.Yellow, true);
                                    }
                                }
                            }
                        }
                    }

                    // Draw Selections
                    if (SelectedPoints.Size == 1)
                    {
                        // These selection marks and the guides below share the modifier-key and
                        // MakeFaces conditions above, so they are hidden while a modifier is held
                        // or MakeFaces is off. The colour shows what a single held point lies on:
                        // blue for a vertex, purple for an edge, green for a face, and a larger
                        // red dot otherwise.
                        if (SelectedPoints[0].subObjectHit != null)
                        {
                            if (SelectedPoints[0].subObjectHit is IwPolyVertex)
                            {
                                viewport.DrawScreenSpacePoint(SelectedPoints[0].point, 1.5, Colors.Blue, false);
                            }
                            else if (SelectedPoints[0].subObjectHit is IwPolyEdge)
                            {
                                viewport.DrawScreenSpacePoint(SelectedPoints[0].point, 1.5, Colors.Purple, false);
                            }
                            else if (SelectedPoints[0].subObjectHit is IwPolyFace)
                            {
                                viewport.DrawScreenSpacePoint(SelectedPoints[0].point, 1.5, Colors.Green, false);
                            }
                            else
                            {
                                viewport.DrawScreenSpacePoint(SelectedPoints[0].point, 2.0, Colors.Red, false);
                            }
                        }
                        else
                        {
                            viewport.DrawScreenSpacePoint(SelectedPoints[0].point, 2.0, Colors.Red, false);
                        }
                    }

                    // The implied faces are drawn from both ends, with start and end swapped, so
                    // fills on either side show. A pick that is not a vertex reaches
                    // RenderImpliedFaces as null.
                    if (SelectedPoints.Size == 2 &&
                        createPolyEdgeCommand.ImplicitQuadCreation)
                    {
                        RenderImpliedFaces(viewport, SelectedPoints[0].subObjectHit as IwPolyVertex,
                            SelectedPoints[1].subObjectHit as IwPolyVertex, SelectedPoints[0].point, SelectedPoints[1].point);
                        RenderImpliedFaces(viewport, SelectedPoints[1].subObjectHit as IwPolyVertex,
                            SelectedPoints[0].subObjectHit as IwPolyVertex, SelectedPoints[1].point, SelectedPoints[0].point);
                    }

                    // The cyan pair shows the neighbour edge chosen by the parallel snap in
                    // MouseMove next to the sketched edge. The blue line links the snapped end to
                    // that edge's end point when the perpendicular case also applied.
                    if (ParallelSnapEdge != null && SelectedPoints.Size > 1)
                    {
                        viewport.DrawScreenSpaceLine(ParallelSnapEdge.StartPoint, ParallelSnapEdge.EndPoint, 1.5, (IwColor)Colors.Cyan, true);
                        viewport.DrawScreenSpaceLine(SelectedPoints[0].point, SelectedPoints[1].point, 2.0, (IwColor)Colors.Cyan, true);

                        if (ParallelAndPerpendicular)
                        {
                            viewport.DrawScreenSpaceLine(ParallelPerpLineStart, ParallelPerpLineEnd, 1.5, (IwColor)Colors.Blue, true);
                        }
                    }

                    //if the angleSnapEdge is not null, draw that slim guy
                    if (AngleSnapEdge != null)
                    {
                        // AngleSnapEdge is set by the angle-increment pass in MouseMove to the
                        // edge that the snapped angle was measured from.
                        viewport.DrawScreenSpaceLine(AngleSnapEdge.StartPoint, AngleSnapEdge.EndPoint, 2.0, (IwColor)Colors.Blue, true);
                    }
                }
            }

            // The base mode adds its own drawing after this mode's guides; the move-mode branch
            // above never reaches it.
            base.Render(viewport);
        }

        /// <summary>
        /// Asks the modeler for edge loops that, together with the sketched edge from startPnt to
        /// endPnt, would bound an implied quad within the command's angle tolerance. Each loop is
        /// drawn in yellow together with one closing segment. impliedPoints is read with the same
        /// index as the groups, so the two lists are expected to be the same length.
        /// </summary>
        public void RenderImpliedFaces(Viewport viewport, IwPolyVertex startV, IwPolyVertex endV,
            IwVector3d startPnt, IwVector3d endPnt)
        {
            IwTGroups<IwPolyEdge> edgeGroups = new IwTGroups<IwPolyEdge>();
            IwTArray<ImpliedEdgePosition> impliedPoints = new IwTArray<ImpliedEdgePosition>();

            IwPolyModelerFunctions.FindImpliedQuadFillingEdgeLoop(startV, endV, startPnt, endPnt, null,
                createPolyEdgeCommand.ImplicitQuadCreationAngleTolDeg, edgeGroups, impliedPoints);

            // Draw temp faces for filling edge loops
            for (int i = 0; i < edgeGroups.Size; i++)
            {
                IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                edgeGroups.GetObjectsInGroup(i, edges);
                foreach (IwPolyEdge e in edges)
                {
                    viewport.DrawScreenSpaceLine(e.StartPoint,
                        e.EndPoint,
                        1.0,
                        Colors.Yellow, true);
                }

                // The position says where the loop meets the sketched edge. For Start, the loop's
                // last end point is joined to startPnt; for End, its first start point is joined
                // to endPnt; in every other case, the first edge's start is joined to the second
                // edge's end, which needs at least two edges in the group.
                if (impliedPoints[i] == ImpliedEdgePosition.Start)
                {
                    viewport.DrawScreenSpaceLine(edges.LastElement.EndPoint, startPnt,
                        1.0,
                        Colors.Yellow, true);
                }
                else if (impliedPoints[i] == ImpliedEdgePosition.End)
                {
                    viewport.DrawScreenSpaceLine(edges[0].StartPoint, endPnt,
                        1.0,
                        Colors.Yellow, true);
                }
                else
                {
                    viewport.DrawScreenSpaceLine(edges[0].StartPoint, edges[1].EndPoint,
                        1.0,
                        Colors.Yellow, true);
                }
            }
        }

        /// <summary>
        /// Function is called to indicate that the CreatePolyEdges are complete, then resets everything
        /// and ends the createPolyEdges command mode
        /// </summary>
        public void FinishCommand()
        {
            // A pending start/end pair is committed first; SendCommand does nothing unless exactly
            // two points are held.
            SendCommand();
            SelectedPoints.ReSet();

            // Ids are regenerated after the last send, so the regeneration covers every edge added
            // in this mode.
            this.SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();

            // The object's display is set to shaded at subdivision level 0, with edges shown and
            // no mesh highlight, before the mode is popped.
            SubDObject.HideEdges = false;
            SubDObject.DisplayMode = DisplayMode.Shaded;
            SubDObject.SubdivisionLevel = 0;
            SubDObject.HighlightSubDMesh = false;
            SubDObject.Invalidate(ValidationTypes.All);


            // Both point lists are emptied so a later run of the mode cannot continue from this
            // string or step back into it.
            SelectedPoints.ReSet();
            PreviousSelectedPoints.ReSet();
            Global.CommandModeController.PopCommandMode(false, false);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Right click doesnt exit the CreatePolyEdge command mode
        /// </summary>
        public override bool RightClickExitsCommandMode()
        {
            return (false);
        }

        /// <summary>
        /// MouseDown is an event that is fired when the mouse button is first pressed down (before its released).
        /// Right button presses are ignored here. A left press picks the next point or sends the command for the current edge.
        /// </summary>
        public override void MouseDown(Object sender, IwMouseData mData)
        {
            // Snap guides from the last move are cleared at every press, so stale cyan or blue
            // lines are not drawn after a click.
            ParallelSnapEdge = null;
            AngleSnapEdge = null;
            ParallelAndPerpendicular = false;
            AxisSnapped = false;

            // Right presses do nothing here; MouseUp handles the right button on release.
            if (mData.RightButton == true)
            {
                return;
            }
            // A left press leaves move-cursor mode, which lets the next MouseMove add and drive a
            // second point.
            moveCursorMode = false;
            MouseIsDown = true;

            // With one point held, the click supplies the end. FirstPoint is cleared so MouseMove
            // may add end points from now on. The pick is taken directly under the cursor without
            // snapping and is kept only if it hit an object.
            if (SelectedPoints.Size == 1)
            {
                FirstPoint = false;

                // Infinite-plane picking is used, widened to reference geometry when the object
                // has any.
                IwSelectionType selectionType = IwSelectionType.IwInfSelection;
                Global.ClearSelectionHits();

                if (SubDObject.ReferenceGeometry != null)
                {
                    selectionType = IwSelectionType.IwInfOrReferenceSelection;
                }

                IwSubObjectFilterType subObjFilter = IwSubObjectFilterType.Any;
                IwSelectedPoint pick = Selection.PickPoint(mData.X, mData.Y, subObjFilter, selectionType, Global.ActiveViewport);
                if (pick.objectHit != null)
                {
                    SelectedPoints.Add(pick);
                }

                Global.RepaintAllViews();

            }
            else if (SelectedPoints.Size == 2)
            {
                // With two points held, the click commits the rubber-banded edge. The selected
                // points are converted before SendCommand, which then leaves the new end as the
                // next start.
                ClearAlternateSelections(SubDObject);

                ConvertSelectedPointsToControlPolygon();
                SendCommand();
                SubDObject.Invalidate(ValidationTypes.All);
                // After the send, the meshes are forced into a full update, with the subdivision
                // meshes left out of this update.
                MeshUpdateOptions updateOptions = new MeshUpdateOptions();
                updateOptions.ForceFullUpdate = true;
                updateOptions.UpdateSubdivisionMeshes = false;
                SubDObject.SubDModelViewManager.UpdateMeshes(updateOptions);

                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// MouseUp is the event that fires when the mouse button comes back up.
        /// When the right button is released, the first release resets the selection points
        /// and starts a new edge string, the next one accepts the command mode.
        /// When in move mode, the moved point is picked, snapped and put back into the selection points.
        /// </summary>
        public override void MouseUp(object sender, IwMouseData mData)
        {
            // The first right release clears the points and enters move-cursor mode, which starts
            // a new string. A second release while still in that mode calls Accept. A left press
            // in between clears the mode again, so the next right release starts a new string once
            // more.
            if (mData.RightButton == true)
            {
            	if (!moveCursorMode)
            	{
            		SelectedPoints.ReSet();
            		moveCursorMode = true;
            		return;
            	}
            	else
            	{
            		if (moveCursorMode)
            		{
            			Accept();
            		}
            		else if (SelectedPoints.Size > 0) 
            		{
            			SelectedPoints.ReSet();
            		}
            		else
            		{
            			Accept();
            		}
            		return;
            	}
            }
            else if (s_InMoveMode == true)
            {
                // A left release ends a move: the move state and the current sub-object selection
                // are cleared, and the cursor position is re-picked with snapping.
                s_InMoveMode = false;
                s_TempMovePoint = null;
                s_TransformCommand = null;

                SubDObject.SubDExec.CurrentSelection = null;
                IwProjectionPlaneType projPlaneType = IwProjectionPlaneType.WorldXYPlane;
                // Sketching in the view plane switches picking from the world XY plane to the view
                // plane.
                if (((AbstractSnappingCmd)createPolyEdgeCommand).SketchInViewPlane == true)
                {
                    projPlaneType = IwProjectionPlaneType.ViewPlane;
                }

                IwSelectionType selectionType = IwSelectionType.IwInfSelection;
                Global.ClearSelectionHits();

                if (SubDObject.ReferenceGeometry != null)
                {
                    selectionType = IwSelectionType.IwInfOrReferenceSelection;
                }

                // The pick is filtered by the command's vertex, edge and face snapping switches,
                // and it snaps against the current selected points.
                IwSelectedPoint mousePoint = new Selection(mData.X, mData.Y, projPlaneType, selectionType, Global.ActiveViewport)
                {
                    SubObjPickingFilter = GetSubObjectFilter()
                }.PickAndSnap(((AbstractGeomObject)SubDObject).SnappingParameters, SelectedPoints);

                //move current mouse position into appropriate selection point, just to keep up
                if (SelectedPoints.Size == 0)
                {
                    // The snapped point is written into the last slot, after a slot is added if
                    // none is held, or if one is held and FirstPoint is cleared. With one point
                    // and FirstPoint set, the start itself is replaced.
                    SelectedPoints.Add(mousePoint);
                }
                else if (SelectedPoints.Size == 1 && !FirstPoint)
                {
                    SelectedPoints.Add(mousePoint);
                }

                SelectedPoints[SelectedPoints.Size - 1] = mousePoint;
            }
        }

        /// <summary>
        /// Returns a combination of IwSubObjectFilterType values from the cmd, to decide what to snap to
        /// </summary>
        public IwSubObjectFilterType GetSubObjectFilter()
        {
            // The filter starts at None and gains one flag for each snapping switch that is on.
            // For example, vertex and face snapping give PolyVertex|PolyFace, and with every
            // switch off, None is returned.
            IwSubObjectFilterType filter = IwSubObjectFilterType.None;
            if (createPolyEdgeCommand.VertexSnapping)
            {
                filter |= IwSubObjectFilterType.PolyVertex;
            }
            if (createPolyEdgeCommand.EdgeSnapping)
            {
                filter |= IwSubObjectFilterType.PolyEdge;
            }
            if (createPolyEdgeCommand.FaceSnapping)
            {
                filter |= IwSubObjectFilterType.PolyFace;
            }
            return filter;
        }

        /// <summary>
        /// MouseMove zings when we have the mouse moving over the viewport.
        /// </summary>
        public override void MouseMove(Object sender, IwMouseData mData)
        {
            // During a move, all work goes to the move-mode handler, and none of the snapping
            // below runs.
            if (s_InMoveMode == true)
            {
                ProcessMouseMoveInMoveMode(mData);
            }
            else
            {
                IwProjectionPlaneType projPlaneType = IwProjectionPlaneType.WorldXYPlane;
                if (((AbstractSnappingCmd)createPolyEdgeCommand).SketchInViewPlane == true)
                {
                    projPlaneType = IwProjectionPlaneType.ViewPlane;
                }

                // Aux points are the guide points that the snapping passes below add. They are
                // cleared first, so each move starts without guides.
                foreach (IwSelectedPoint selectedPoint in SelectedPoints)
                {
                    selectedPoint.ClearAux();
                }

                IwSelectionType selectionType = IwSelectionType.IwInfSelection;
                Global.ClearSelectionHits();

                // Reference geometry joins the pick unless the snapping constraint is
                // StartOldSubDPoint. Constraint geometry overrides both and restricts picking to
                // breps.
                if (SubDObject.ReferenceGeometry != null && SubDObject.SnappingParameters.SnappingConstraint != IwSnappingConstraintType.StartOldSubDPoint)
                {
                    selectionType = IwSelectionType.IwInfOrReferenceSelection;
                }
                if (SubDObject.ConstraintGeometry != null)
                {
                    selectionType = IwSelectionType.BrepSelection;
                }
                IwSelectedPoint mousePoint = new Selection(mData.X, mData.Y, projPlaneType, selectionType, Global.ActiveViewport)
                {
                    SubObjPickingFilter = GetSubObjectFilter()
                }.PickAndSnap(((AbstractGeomObject)SubDObject).SnappingParameters, SelectedPoints);

                //Without a hit, new edges can only be sketched in the view plane or the construction plane.
                if (mousePoint.objectHit == null && createPolyEdgeCommand.SketchInViewPlane == false && createPolyEdgeCommand.SketchInConstructionPlane == false)
                {
                    // A lone hovering start point is dropped, but a held start/end pair is kept
                    // unchanged, because the code returns before the last slot is written.
                    if (SelectedPoints.Size == 1)
                    {
                        SelectedPoints.ReSet();
                    }


                    SubDObject.SubObjectsUnderCursor.Clear();

                    ClearAlternateSelections(SubDObject);
                    return;
                }
                // A hit close to an edge's end is turned into a hit on that end's vertex. Close
                // means within a fifteenth of the edge length: for a 30-unit edge, a cursor 1.5
                // units from the start (less than 2) snaps to StartVertex. The end test runs
                // second, so it wins when both pass.
                IwPolyEdge mouseEdge = mousePoint.subObjectHit as IwPolyEdge;
                if (mouseEdge != null)
                {
                    double edgeLength = mouseEdge.Length();
                    IwVector3d mouseP = mousePoint.point;
                    double ratio = edgeLength / 15.0;
                    IwVector3d corner = mouseEdge.StartPoint;
                    if (corner.DistanceBetween(mouseP) < ratio)
                    {
                        mousePoint.subObjectHit = mouseEdge.StartVertex;
                    }
                    corner = mouseEdge.EndPoint;

                    if (corner.DistanceBetween(mouseP) < ratio)
                    {
                        mousePoint.subObjectHit = mouseEdge.EndVertex;
                    }
                }


                // There are three cases. In move-cursor mode with nothing held, the pick becomes
                // the start, and the code returns. After a click with one point held, a second
                // slot is added for the end. With nothing held outside move-cursor mode,
                // move-cursor mode is switched on and the pick waits for the next move.
                if (SelectedPoints.Size == 0 && moveCursorMode)
                {
                    SelectedPoints.Add(mousePoint);

                    return;
                }
                else if (SelectedPoints.Size == 1 && !FirstPoint && !moveCursorMode)
                {
                    SelectedPoints.Add(mousePoint);
                }
                else if (SelectedPoints.Size == 0)
                {
                	moveCursorMode = true;
                	return;
                }

                // The last slot follows the cursor. With one point held, the start itself moves;
                // with two, the rubber-band end moves. The snapping passes below only adjust slot
                // 1.
                SelectedPoints[SelectedPoints.Size - 1] = mousePoint;

                // Dragging with Ctrl and the left button acts as a click on every move event. With
                // two points held, each move commits an edge through MouseDown, and trimming to
                // one point keeps only the start that was carried forward.
                if (mData.LeftButton == true && NativeMethods.IsKeyDown(WindowsKey.CONTROL))
                {
                    MouseDown(sender, mData);
                    SelectedPoints.SetSize(1);
                    return;
                }

                //=============================
                // Snap to Parallel or Perpendicular
                //=============================

                if ((createPolyEdgeCommand.ViewportAngleSnapping ||
                    createPolyEdgeCommand.ViewportPurpendicularSnapping ||
                    createPolyEdgeCommand.ViewportParallelSnapping ||
                    createPolyEdgeCommand.ViewportVertexAlignmentSnapping) &&
                    SelectedPoints.Size == 2)
                {
                    // This block runs only when two points are held and a viewport angle,
                    // perpendicular, parallel or vertex-alignment switch is on. The tolerance
                    // shrinks for long edges on screen: for a longest screen extent over 20
                    // pixels, it becomes atan(15/extent) when that is smaller. For example, with
                    // 150 pixels, atan2(15,150)≈5.71°, so a 10° setting becomes 5.71° and the
                    // allowed sideways drift stays near 15 pixels.
                    double ang = createPolyEdgeCommand.SnappingAngleDeg;

                    double dx = Math.Abs(SelectedPoints[0].screenX - SelectedPoints[1].screenX);
                    double dy = Math.Abs(SelectedPoints[0].screenY - SelectedPoints[1].screenY);


                    double maxdist = Math.Max(dx, dy);
                    double mindist = Math.Min(dx, dy);

                    if (maxdist > 20)
                    {
                        double newang = (IwMath.RadiansToDegrees(Math.Atan2(15, maxdist)));
                        if (newang < ang)
                        {
                            ang = newang;
                        }
                    }


                    IwVector3d vec = SelectedPoints[1].point - SelectedPoints[0].point;
                    // The placement is built at the start point's screen position. Removing the
                    // component of the edge vector along its Z axis gives svec, the edge direction
                    // that all the screen-space angle tests below use.
                    IwAxis2Placement vpa = Global.ActiveViewport.CreateScreenSpacePlacement(SelectedPoints[0].screenX, SelectedPoints[0].screenY);

                    IwVector3d svec = vec.ProjectToPlane(vpa.ZAxis);

                    IwPolyVertex sv = SelectedPoints[0].subObjectHit as IwPolyVertex;
                    IwPolyEdge se = SelectedPoints[0].subObjectHit as IwPolyEdge;


                    IwPolyEdge se1 = SelectedPoints[1].subObjectHit as IwPolyEdge;

                    IwPolyFace sf = null;

                    // When the end lies on an edge, sf becomes one of the faces next to that edge:
                    // first the edge's own face, then the face of its radial. A face is taken only
                    // if its normal is within 85° of the placement's Z axis and the edge's
                    // projected binormal points against svec.
                    if (se1 != null)
                    {
                        if (se1.PolyFace != null)
                        {
                            IwVector3d sf1n = se1.PolyFace.GetNormal(true);
                            if (sf1n.AngleBetweenInDegrees(vpa.ZAxis) < 85)
                            {
                                IwVector3d bi = se1.ComputeBinormal();
                                IwVector3d vbi = bi.ProjectToPlane(vpa.ZAxis);
                                if (vbi.Dot(svec) < 0)
                                {
                                    sf = se1.PolyFace;
                                }
                            }
                        }

                        if (sf == null && se1.Radial != null && se1.Radial.PolyFace != null)
                        {
                            IwVector3d sf1n = se1.Radial.PolyFace.GetNormal(true);
                            if (sf1n.AngleBetweenInDegrees(vpa.ZAxis) < 85)
                            {
                                IwVector3d bi = se1.Radial.ComputeBinormal();
                                IwVector3d vbi = bi.ProjectToPlane(vpa.ZAxis);
                                if (vbi.Dot(svec) < 0)
                                {
                                    sf = se1.Radial.PolyFace;
                                }
                            }
                        }
                    }


                    bool angleSnapped = false;
                    bool paraPSanpped = false;
                    // When the projected vector is near zero length, no screen angle can be
                    // measured, so the parallel and perpendicular passes are skipped.
                    if (svec.LengthSquared() > IwTolerance.DefaultTolerance2)
                    {
                        if (createPolyEdgeCommand.ViewportPurpendicularSnapping ||
                            createPolyEdgeCommand.ViewportParallelSnapping)
                        {
                            // Perpendicular candidates are the edge under the start, the edges
                            // leaving a start vertex, and the edge under the end. Parallel
                            // candidates are the edges of the face under the end and of the face
                            // chosen above.
                            IwTArray<IwPolyEdge> pEdges = new IwTArray<IwPolyEdge>();
                            IwTArray<IwPolyEdge> fEdges = new IwTArray<IwPolyEdge>();

                            IwPolyEdge sPE0 = SelectedPoints[0].subObjectHit as IwPolyEdge;
                            if (sPE0 != null)
                            {
                                pEdges.Add(sPE0);
                            }

                            if (sv != null)
                            {
                                sv.GetStartingPolyEdges(pEdges);
                            }

                            IwPolyFace sPF1 = SelectedPoints[1].subObjectHit as IwPolyFace;
                            IwTArray<IwPolyEdge> sPF1PolyEdges = new IwTArray<IwPolyEdge>();

                            if (sPF1 != null)
                            {
                                sPF1.GetPolyEdges(sPF1PolyEdges);
                                fEdges.Append(sPF1PolyEdges);
                            }

                            if (se1 != null)
                            {
                                pEdges.Add(se1);
                            }

                            if (sf != null)
                            {
                                sf.GetPolyEdges(sPF1PolyEdges);
                                fEdges.Append(sPF1PolyEdges);
                            }

                            // The first candidate whose screen direction lies within the tolerance
                            // of 90° to svec wins. For example, 87° with a 5° tolerance passes,
                            // since |90−87|=3. The end is moved onto the plane through the start
                            // whose normal is the candidate's direction, which makes the new edge
                            // perpendicular to it.
                            if (createPolyEdgeCommand.ViewportPurpendicularSnapping)
                            {

                                foreach (IwPolyEdge pE in pEdges)
                                {
                                    IwVector3d sC = pE.CCWVector;
                                    IwVector3d vC = sC.ProjectToPlane(vpa.ZAxis);
                                    if (vC.LengthSquared() > IwTolerance.DefaultTolerance2 &&
                                        Math.Abs(90 - vC.AngleBetweenInDegrees(svec)) < ang)
                                    {
                                        IwVector3d zV = vC;
                                        zV.Unitize();

                                        IwVector3d sPoint = SelectedPoints[0].point;

                                        IwPolyEdge es1 = SelectedPoints[1].subObjectHit as IwPolyEdge;
                                        // On an edge, the end moves to where that plane crosses
                                        // the edge, but only inside the edge's extent. The
                                        // midpoint of the reference edge and of the new edge are
                                        // kept as aux guide points.
                                        if (es1 != null && es1.IntersectPlane(sPoint,
                                            zV, out double t, out bool outsideExtents) && !outsideExtents)
                                        {
                                            SelectedPoints[1].point = es1.Evaluate(t);
                                            paraPSanpped = true;

                                            SelectedPoints[0].AddAux(pE.Evaluate(0.5));
                                            SelectedPoints[0].AddAux((SelectedPoints[1].point + SelectedPoints[0].point) / 2);
                                            angleSnapped = true;
                                            break;
                                        }

                                        // On a face, the end moves to the closest point on the
                                        // line where the face plane meets the perpendicular plane.
                                        // This case leaves paraPSanpped false, so vertex alignment
                                        // below can still run.
                                        IwPolyFace ef1 = SelectedPoints[1].subObjectHit as IwPolyFace;
                                        if (ef1 != null)
                                        {
                                            IwGeometryUtilities.IntersectTwoPlanes(ef1.GetPoint(true), ef1.GetNormal(true), sPoint, zV, out IwVector3d po, out IwVector3d v);

                                            SelectedPoints[1].point = IwGeometryUtilities.LineClosestPoint(po, v, SelectedPoints[1].point);
                                            SelectedPoints[0].AddAux(pE.Evaluate(0.5));
                                            SelectedPoints[0].AddAux((SelectedPoints[1].point + SelectedPoints[0].point) / 2);
                                            angleSnapped = true;
                                            break;
                                        }
                                    }
                                }
                            }

                            // This pass runs only when no perpendicular snap happened. The angle
                            // is folded into 0–90°, so a candidate counts in either direction:
                            // 172° becomes 8°.
                            if (createPolyEdgeCommand.ViewportParallelSnapping && !angleSnapped)
                            {
                                foreach (IwPolyEdge fE in fEdges)
                                {
                                    IwVector3d sC = fE.CCWVector;
                                    IwVector3d vC = sC.ProjectToPlane(vpa.ZAxis);
                                    if (vC.LengthSquared() > IwTolerance.DefaultTolerance2)
                                    {
                                        double a = vC.AngleBetweenInDegrees(svec);
                                        if (a > 90)
                                        {
                                            a = 180 - a;
                                        }

                                        if (Math.Abs(a) < ang)
                                        {
                                            // The cross product of the candidate's screen
                                            // direction and Z gives a plane normal. Points on the
                                            // plane through the start then stay in the span of the
                                            // candidate direction and Z, so the new edge looks
                                            // parallel to the candidate on screen.
                                            IwVector3d bin = vC * vpa.ZAxis;
                                            bin.Unitize();

                                            IwVector3d sPoint = SelectedPoints[0].point;

                                            IwPolyEdge es1 = SelectedPoints[1].subObjectHit as IwPolyEdge;
                                            if (es1 != null && es1.IntersectPlane(sPoint, bin, out double t, out bool outsideExtents) && !outsideExtents)
                                            {
                                                SelectedPoints[1].point = es1.Evaluate(t);
                                                paraPSanpped = true;

                                                SelectedPoints[0].AddAux(fE.Evaluate(0.5));
                                                SelectedPoints[0].AddAux((SelectedPoints[1].point + SelectedPoints[0].point) / 2);
                                                angleSnapped = true;
                                                break;
                                            }

                                            IwPolyFace ef1 = SelectedPoints[1].subObjectHit as IwPolyFace;
                                            if (ef1 != null)
                                            {
                                                IwGeometryUtilities.IntersectTwoPlanes(ef1.GetPoint(true), ef1.GetNormal(true), sPoint, bin, out IwVector3d po, out IwVector3d v);

                                                SelectedPoints[1].point = IwGeometryUtilities.LineClosestPoint(po, v, SelectedPoints[1].point);
                                                SelectedPoints[0].AddAux(fE.Evaluate(0.5));
                                                SelectedPoints[0].AddAux((SelectedPoints[1].point + SelectedPoints[0].point) / 2);

                                                angleSnapped = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    
                    // Screen-axis snapping runs when no earlier pass snapped and the end is not on
                    // a vertex. Each angle is folded into 0–90°, and an angle of practically zero
                    // is left alone. For example, svec 4° off the screen X axis with a 5°
                    // tolerance sets sa.
                    if (createPolyEdgeCommand.ViewportAngleSnapping && !angleSnapped && !(SelectedPoints[1].subObjectHit is IwPolyVertex))
                    {
                        bool sa = false;
                        if (svec.LengthSquared() > IwTolerance.DefaultTolerance2)
                        {
                            double vxa = svec.AngleBetweenInDegrees(vpa.XAxis);
                            if (vxa > 90)
                            {
                                vxa = 180 - vxa;
                            }

                            double vya = svec.AngleBetweenInDegrees(vpa.YAxis);
                            if (vya > 90)
                            {
                                vya = 180 - vya;
                            }

                            if (vxa > 0.000001 && vxa < ang)
                            {
                                sa = true;
                            }
                            else if (vya > 0.000001 && vya < ang)
                            {
                                sa = true;
                            }


                            IwPolyFace sf1 = SelectedPoints[1].subObjectHit as IwPolyFace;

                            if (sa && se1 != null)
                            {
                                double t = 0.0;
                                IwVector3d va = vpa.XAxis;
                                // The plane's normal is the other screen axis. Keeping the end on
                                // the plane through the start with normal Y keeps the edge along
                                // screen X, and the other way round.
                                if (vxa < ang)
                                {
                                    va = vpa.YAxis;
                                }
                                bool outsideExtents = false;

                                if (se1.IntersectPlane(SelectedPoints[0].point, va, out t, out outsideExtents) && !outsideExtents)
                                {
                                    IwVector3d sp = se1.Evaluate(t);
                                    // A snap that would land within ten edge tolerances of the
                                    // start is refused, so the edge cannot collapse to zero
                                    // length.
                                    double tolerance = se1.Tolerance * 10;

                                    if (sp.DistanceBetween(SelectedPoints[0].point) > tolerance)
                                    {
                                        SelectedPoints[1].point = sp;
                                        paraPSanpped = true;
                                        angleSnapped = true;
                                    }
                                }
                            }
                            else if (sa && sf1 != null)
                            {
                                double t = 0.0;

                                // On a face, the face plane and the axis plane through the start
                                // meet in a line. The end is then slid along that line until it
                                // matches the current end along the snapped axis.
                                if (vxa < ang)
                                {
                                    IwGeometryUtilities.IntersectTwoPlanes(sf1.GetPoint(true), sf1.GetNormal(true), SelectedPoints[0].point, vpa.YAxis, out IwVector3d po, out IwVector3d v);

                                    IwGeometryUtilities.LinePlaneIntersect(po, v, SelectedPoints[1].point, vpa.XAxis, out t, out bool outOfBounds);
                                    if (!outOfBounds)
                                    {
                                        double tolerance = sf1.Tolerance * 10;
                                        IwVector3d sp = po + (t * v);
                                        if (sp.DistanceBetween(SelectedPoints[0].point) > tolerance)
                                        {
                                            SelectedPoints[1].point = (po + (t * v));
                                            angleSnapped = true;
                                        }
                                    }
                                }
                                else if (vya < ang)
                                {
                                    IwGeometryUtilities.IntersectTwoPlanes(sf1.GetPoint(true), sf1.GetNormal(true), SelectedPoints[0].point, vpa.XAxis, out IwVector3d po, out IwVector3d v);

                                    IwGeometryUtilities.LinePlaneIntersect(po, v, SelectedPoints[1].point, vpa.YAxis, out t, out bool outOfBounds);
                                    if (!outOfBounds)
                                    {
                                        double tolerance = sf1.Tolerance * 10;
                                        IwVector3d sp = po + (t * v);
                                        if (sp.DistanceBetween(SelectedPoints[0].point) > tolerance)
                                        {
                                            SelectedPoints[1].point = (po + (t * v));
                                            angleSnapped = true;
                                        }
                                    }
                                }
                            }
                            else if (sa)
                            {
                                // Without an edge or face hit, the end is projected straight onto
                                // the screen axis through the start.
                                if (vxa < ang)
                                {
                                    IwVector3d t = IwGeometryUtilities.LineClosestPoint(SelectedPoints[0].point, vpa.XAxis, SelectedPoints[1].point);
                                    SelectedPoints[1].point = t;
                                    angleSnapped = true;
                                }
                                else if (vya < ang)
                                {
                                    IwVector3d t = IwGeometryUtilities.LineClosestPoint(SelectedPoints[0].point, vpa.YAxis, SelectedPoints[1].point);
                                    SelectedPoints[1].point = t;
                                    angleSnapped = true;
                                }
                            }


                            // Four aux points form the guide: the start and end, plus points 100
                            // edge lengths beyond each of them, which give a long line through the
                            // snapped edge.
                            if (angleSnapped)
                            {
                                IwVector3d nv = SelectedPoints[1].point - SelectedPoints[0].point;
                                SelectedPoints[0].AddAux(SelectedPoints[0].point - (100 * nv));
                                SelectedPoints[0].AddAux(SelectedPoints[0].point);
                                SelectedPoints[0].AddAux(SelectedPoints[1].point);
                                SelectedPoints[0].AddAux(SelectedPoints[1].point + (100 * nv));
                            }
                        }
                    }

                    // Vertex alignment runs when no edge-based snap has fixed the end. It moves
                    // the end so that it lines up on screen with a nearby vertex, either
                    // horizontally or vertically, or perpendicular to the edge when the
                    // perpendicular option is on.
                    if (createPolyEdgeCommand.ViewportVertexAlignmentSnapping && !paraPSanpped)
                    {
                        IwVector3d vec2 = SelectedPoints[1].point - SelectedPoints[0].point;
                        IwVector3d svec2 = vec2.ProjectToPlane(vpa.ZAxis);

                        //Find Closest Vert
                        if (svec2.LengthSquared() > IwTolerance.DefaultTolerance2)
                        {
                            // Candidates are the vertices of the face under the end, or otherwise
                            // every lamina or wire vertex of the control mesh. Vertices of the
                            // face chosen above are added in both cases.
                            IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();
                            IwPolyFace pFace1 = SelectedPoints[1].subObjectHit as IwPolyFace;
                            if (pFace1 != null)
                            {
                                pFace1.GetPolyVertices(verts);
                            }
                            else
                            {
                                IwTArray<IwPolyVertex> cpVerts = SubDExec.ControlMesh.GetPolyVertices();
                                foreach (IwPolyVertex pV in cpVerts)
                                {
                                    if (pV.IsLaminaVertex() || pV.IsWireVertex())
                                    {
                                        verts.Add(pV);
                                    }
                                }
                            }

                            if (sf != null)
                            {
                                sf.GetPolyVertices(verts);
                            }

                            // Vertices that the edge already touches are excluded: a start vertex,
                            // the ends of an edge under the start, and the ends of an edge under
                            // the end.
                            IwTArray<IwPolyVertex> verts2 = new IwTArray<IwPolyVertex>();

                            IwPolyVertex p = SelectedPoints[0].subObjectHit as IwPolyVertex;
                            if (p != null)
                            {
                                verts2.Add(p);
                            }

                            IwPolyEdge e0 = SelectedPoints[0].subObjectHit as IwPolyEdge;
                            if (e0 != null)
                            {
                                verts2.Add(e0.StartVertex);
                                verts2.Add(e0.EndVertex);
                            }

                            IwPolyEdge e = SelectedPoints[1].subObjectHit as IwPolyEdge;
                            if (e != null)
                            {
                                verts2.Add(e.StartVertex);
                                verts2.Add(e.EndVertex);
                            }

                            double ml = double.MaxValue;
                            IwVector3d best = SelectedPoints[1].point;

                            foreach (IwPolyVertex pV in verts)
                            {
                                if (!verts2.DoesContainElement(pV))
                                {
                                    IwVector3d vd = pV.Point - SelectedPoints[1].point;
                                    IwVector3d vvd = vd.ProjectToPlane(vpa.ZAxis);
                                    // ll is the screen distance from the current end to the
                                    // candidate. When the end is on an edge, the direction tested
                                    // below is that edge's screen direction and not the offset to
                                    // the vertex.
                                    double ll = vvd.Length();
                                    if (e != null)
                                    {
                                        //Use the direction of the edge
                                        IwVector3d sC = e.CCWVector;
                                        vvd = sC.ProjectToPlane(vpa.ZAxis);
                                    }
                                    if (ll > IwTolerance.DefaultTolerance)
                                    {
                                        // Far vertices get a tighter tolerance: ag = min(ang,
                                        // ang·edgeLength/ll). For example, with ang 5°, an edge of
                                        // 10 and a vertex 40 away, ag is 1.25°.
                                        double ag = Math.Min(ang, ang * vec2.Length() / ll);
                                        double angx = vvd.AngleBetweenInDegrees(vpa.XAxis);
                                        if (angx > 90)
                                        {
                                            angx = 180 - angx;
                                        }

                                        double angy = vvd.AngleBetweenInDegrees(vpa.YAxis);
                                        if (angy > 90)
                                        {
                                            angy = 180 - angy;
                                        }

                                        double angvec2 = 90 - vec2.AngleBetweenInDegrees(vvd);

                                        IwVector3d vs = new IwVector3d(0, 0, 0);
                                        IwVector3d drP = pV.Point;

                                        // A nearly horizontal direction gives a plane with normal
                                        // Y through the vertex, so the end takes the vertex's
                                        // vertical screen position; a nearly vertical one uses X.
                                        // Failing both, with perpendicular snapping on, the plane
                                        // normal is the edge itself, or the end edge's screen
                                        // direction.
                                        if (angx < ag)
                                        {
                                            vs = vpa.YAxis;
                                        }
                                        else if (angy < ag)
                                        {
                                            vs = vpa.XAxis;
                                        }
                                        else if (Math.Abs(angvec2) < ag && createPolyEdgeCommand.ViewportPurpendicularSnapping)
                                        {
                                            vs = vec2;

                                            if (e != null)
                                            {
                                                //Use the direction of the edge
                                                IwVector3d sC = e.CCWVector;
                                                vs = sC.ProjectToPlane(vpa.ZAxis);
                                            }
                                        }

                                        if (vs.LengthSquared() > IwTolerance.DefaultTolerance2)
                                        {
                                            vs.Unitize();
                                            if (e != null)
                                            {
                                                // On an end edge, the candidate is kept when the
                                                // plane crosses the edge inside its extent and the
                                                // vertex is nearer than the best so far. Its two aux
                                                // points show the alignment line from the vertex to
                                                // the snapped point.
                                                if (e.IntersectPlane(pV.Point, vs, out double t, out bool outsideExtents) && !outsideExtents && ll < ml)
                                                {
                                                    ml = ll;
                                                    best = e.Evaluate(t);
                                                    SelectedPoints[1].ClearAux();
                                                    SelectedPoints[1].AddAux(pV.Point);
                                                    SelectedPoints[1].AddAux(best);
                                                    paraPSanpped = true;
                                                }
                                            }
                                            else if (pFace1 != null)
                                            {
                                                if (IwGeometryUtilities.LinePlaneIntersect(SelectedPoints[0].point, vec2, drP, vs, out double t, out bool outsideExtents))
                                                {
                                                    IwVector3d ip = SelectedPoints[0].point + (t * vec2);

                                                    // Without an end edge, the end slides along its own
                                                    // direction to the plane. Only t in (0.9, 1.1) is
                                                    // accepted, so the end moves by less than 10% of the
                                                    // edge length. For example, t=1.05 on a 20-unit edge
                                                    // extends it by 1.
                                                    if (t > 0.9 && t < 1.1)
                                                    {
                                                        if (ll < ml)
                                                        {
                                                            ml = ll;
                                                            best = ip;
                                                            SelectedPoints[1].ClearAux();
                                                            SelectedPoints[1].AddAux(pV.Point);
                                                            SelectedPoints[1].AddAux(best);
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                if (IwGeometryUtilities.LinePlaneIntersect(SelectedPoints[0].point, vec2, drP, vs, out double t, out bool outsideExtents))
                                                {
                                                    IwVector3d ip = SelectedPoints[0].point + (t * vec2);

                                                    if (t > 0.9 && t < 1.1)
                                                    {
                                                        if (ll < ml)
                                                        {
                                                            ml = ll;
                                                            best = ip;
                                                            SelectedPoints[1].ClearAux();
                                                            SelectedPoints[1].AddAux(pV.Point);
                                                            SelectedPoints[1].AddAux(best);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // ml still at MaxValue means no vertex aligned, and the end is left
                            // unchanged.
                            if (ml < double.MaxValue)
                            {
                                SelectedPoints[1].point = best;
                            }
                        }
                    }
                }

                // AxisSnapped is also reset at MouseDown and is read by drawing outside this
                // method. It is recomputed on every move.
                AxisSnapped = false;


                //=============================
                // Snapping to Axes
                //=============================

                if (createPolyEdgeCommand.AxisSnapping && SelectedPoints.Size == 2 &&
                    !(SelectedPoints[1].subObjectHit is IwPolyVertex))
                {
                    // Each world component is dropped when the edge lies within SnappingAngleDeg
                    // of the plane normal to that axis. For example, vec (0.05, 1, 0) gives
                    // asin(0.05/1.00125)≈2.86°, which is under a 5° setting, so x becomes 0 and
                    // the edge runs along Y. A zero-length vec gives NaN angles, which fail every
                    // comparison.
                    IwVector3d vec = SelectedPoints[1].point - SelectedPoints[0].point;
                    double myLen = vec.Length();
                    double xAng = IwMath.RadiansToDegrees(Math.Asin(Math.Abs(vec.x / myLen)));
                    double yAng = IwMath.RadiansToDegrees(Math.Asin(Math.Abs(vec.y / myLen)));
                    double zAng = IwMath.RadiansToDegrees(Math.Asin(Math.Abs(vec.z / myLen)));

                    //x axis
                    if (xAng > 0.000001 && xAng < createPolyEdgeCommand.SnappingAngleDeg)
                    {
                        AxisSnapped = true;
                        vec.x = 0;
                    }

                    //y axis
                    if (yAng > 0.000001 && yAng < createPolyEdgeCommand.SnappingAngleDeg)
                    {
                        AxisSnapped = true;
                        vec.y = 0;
                    }

                    //z axis
                    if (zAng > 0.000001 && zAng < createPolyEdgeCommand.SnappingAngleDeg)
                    {
                        AxisSnapped = true;
                        vec.z = 0;
                    }

                    //If the snapped direction meets the edge under the cursor, the end point is set to that location on the edge.
                    if (AxisSnapped)
                    {
                        IwPolyEdge se = SelectedPoints[1].subObjectHit as IwPolyEdge;

                        if (se != null)
                        {
                            // The snapped direction from the start is met with the edge under the
                            // end. The result is used only if it lies ahead of the start (t1>0),
                            // on the edge (t2 in 0..1), and more than 100 edge tolerances from the
                            // start.
                            IwGeometryUtilities.LineLineClosestPoint(SelectedPoints[0].point, vec, se.StartPoint, se.CCWVector, out double t1, out double t2);
                            if (t1 > 0 && t2 >= 0.0 && t2 <= 1.0)
                            {
                                se.EvaluatePoint(t2, out IwVector3d final);
                                double tolerance = se.Tolerance * 100;
                                if (final.DistanceBetween(SelectedPoints[0].point) > tolerance)
                                {
                                    SelectedPoints[1].point = final;
                                }
                            }
                        }
                        else
                        {
                            // Without an edge, the end becomes start plus the reduced vector,
                            // which is slightly shorter than before because a component was
                            // removed.
                            SelectedPoints[1].point = SelectedPoints[0].point + vec;
                        }
                    }
                }

                AngleSnapEdge = null;
                // Angle-increment snapping needs an increment above 0.75°, two points, and an end
                // that is not on a vertex.
                if (createPolyEdgeCommand.AngleSnapping &&
                    createPolyEdgeCommand.AngleSnappingIncrementDeg > 0.75 &&
                    SelectedPoints.Size == 2 &&
                    !(SelectedPoints[1].subObjectHit is IwPolyVertex))
                {

                    // The angle list starts at one increment and stops at the first value of 360°
                    // or more. For example, 15° gives 15, 30, …, 360, which is 24 values without
                    // 0.
                    IwTArray<double> angles = new IwTArray<double>();
                    angles.Add(createPolyEdgeCommand.AngleSnappingIncrementDeg);
                    while (angles.LastElement < 360)
                    {
                        angles.Add(angles.LastElement + createPolyEdgeCommand.AngleSnappingIncrementDeg);
                    }

                    //if we are near a vertex...
                    IwPolyVertex selectionVertex = SelectedPoints[0].subObjectHit as IwPolyVertex;

                    IwVector3d vec = SelectedPoints[1].point - SelectedPoints[0].point;
                    double myLength = vec.Length();

                    double angle = double.MaxValue;

                    // When the start is on a vertex, the angle is measured from each edge leaving
                    // it. angle carries over between edges and into the end-edge test below, so
                    // the overall closest increment within SnappingAngleDeg wins.
                    if (selectionVertex != null)
                    {
                        IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                        selectionVertex.GetStartingPolyEdges(edges);
                        foreach (IwPolyEdge e in edges)
                        {
                            IwVector3d edgeVector = e.CCWVector;

                            IwVector3d cross = edgeVector * vec;
                            double creAngle = 0.0;
                            // For nearly parallel vectors, the cross product gives no axis, so the
                            // angle is set to 0° when the dot product exceeds 1.0 and to 180°
                            // otherwise. Otherwise it is the counter-clockwise angle about their
                            // unit cross product, moved into 0–360°.
                            if (cross.LengthSquared() < IwTolerance.DefaultTolerance2)
                            {
                                if (edgeVector.Dot(vec) > 1.0)
                                {
                                    creAngle = 0.0;
                                }
                                else
                                {
                                    creAngle = 180.0;
                                }
                            }
                            else
                            {
                                cross.Unitize();
                                creAngle = cross.CCWAngleBetweenInDegrees(edgeVector, vec);
                                if (creAngle < 0.0)
                                {
                                    creAngle = 360 + creAngle;
                                }
                            }

                            // The candidate end direction is the edge direction scaled to the
                            // current edge length, so snapping changes the direction but not the
                            // length.
                            IwVector3d newV = edgeVector;
                            newV.Unitize();
                            newV *= vec.Length();


                            foreach (double d in angles)
                            {
                                double dif = Math.Abs(d - creAngle);

                                // For example, with the edge along X, the sketch at 47° and a 15°
                                // step, 45° is 2° away. If that is within SnappingAngleDeg, the
                                // end becomes start plus the edge direction rotated 45° about the
                                // cross axis. Without a usable axis, the best difference is still
                                // recorded, but nothing moves.
                                if (dif < createPolyEdgeCommand.SnappingAngleDeg && dif < angle)
                                {
                                    angle = dif;
                                    IwAxis2Placement p = new IwAxis2Placement(false);
                                    if (cross.LengthSquared() > IwTolerance.DefaultTolerance2)
                                    {
                                        p.RotateAboutAxisDegrees(d, cross);
                                        IwVector3d v = p.TransformVector(newV);
                                        IwVector3d newP = SelectedPoints[0].point + v;

                                        SelectedPoints[1].point = newP;
                                        AngleSnapEdge = e;
                                    }
                                }
                            }
                        }
                    }

                    // When the end is on an edge, the same angle is measured against that edge. A
                    // snap here must beat the best from the start vertex, and the end then moves
                    // to where the rotated direction meets the edge, within its extent.
                    IwPolyEdge edge = SelectedPoints[1].subObjectHit as IwPolyEdge;

                    if (edge != null)
                    {
                        IwVector3d edgeVector = edge.CCWVector;

                        IwVector3d cross = edgeVector * vec;
                        double creAngle = 0.0;
                        if (cross.LengthSquared() < IwTolerance.DefaultTolerance2)
                        {
                            if (edgeVector.Dot(vec) > 1.0)
                            {
                                creAngle = 0.0;
                            }
                            else
                            {
                                creAngle = 180.0;
                            }
                        }
                        else
                        {
                            cross.Unitize();
                            creAngle = cross.CCWAngleBetweenInDegrees(edgeVector, vec);
                            if (creAngle < 0.0)
                            {
                                creAngle = 360 + creAngle;
                            }
                        }

                        IwVector3d newV = edgeVector;
                        newV.Unitize();
                        newV *= vec.Length();


                        foreach (double d in angles)
                        {
                            double dif = Math.Abs(d - creAngle);

                            if (dif < createPolyEdgeCommand.SnappingAngleDeg && dif < angle)
                            {
                                angle = dif;
                                IwAxis2Placement p = new IwAxis2Placement(false);
                                if (cross.LengthSquared() > IwTolerance.DefaultTolerance2)
                                {
                                    p.RotateAboutAxisDegrees(d, cross);
                                    IwVector3d v = p.TransformVector(newV);

                                    IwGeometryUtilities.LineLineClosestPoint(SelectedPoints[0].point, v, edge.StartPoint, edge.CCWVector, out double t1, out double t2);

                                    if (t1 > 0 && t2 >= 0.0 && t2 <= 1.0)
                                    {
                                        edge.EvaluatePoint(t2, out IwVector3d final);
                                        SelectedPoints[1].point = final;

                                        AngleSnapEdge = edge;
                                    }
                                }
                            }
                        }
                    }
                }

                // Parallel snapping needs a free end with no sub-object hit and a start on a
                // vertex.
                ParallelSnapEdge = null;
                ParallelAndPerpendicular = false;
                if (createPolyEdgeCommand.ParallelSnapping &&
                    SelectedPoints.Size == 2 &&
                    (SelectedPoints[1].subObjectHit == null))
                {
                    IwPolyVertex sv = SelectedPoints[0].subObjectHit as IwPolyVertex;
                    if (sv != null)
                    {
                        IwVector3d start = SelectedPoints[0].point;
                        IwVector3d vec = SelectedPoints[1].point - SelectedPoints[0].point;
                        double mLen = vec.Length();

                        IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                        IwTArray<IwPolyEdge> edges2 = new IwTArray<IwPolyEdge>();

                        sv.GetStartingPolyEdges(edges);

                        double minDev = double.MaxValue;

                        // Edges one step further out are tested: those leaving the far vertex of
                        // each edge at the start, excluding the connecting edge and its radial.
                        // The one whose direction is closest to the sketch, within
                        // SnappingAngleDeg, wins.
                        foreach (IwPolyEdge e in edges)
                        {
                            e.EndVertex.GetStartingPolyEdges(edges2);
                            foreach (IwPolyEdge e2 in edges2)
                            {
                                if (e2 != e && e2 != e.Radial)
                                {
                                    IwGeometryUtilities.LineClosestPoint(start, vec, e.StartPoint, out double t);
                                    IwGeometryUtilities.LineClosestPoint(start, vec, e.EndPoint, out double t2);
                                    // The connecting edge's end points are projected onto the
                                    // sketch line. If both fall before the start or both fall
                                    // beyond the end, that edge's neighbours are skipped.
                                    if (!(t < 0 && t2 < 0))
                                    {
                                        if (!(t > 1 && t2 > 1))
                                        {
                                            IwVector3d v = e2.CCWVector;
                                            double ang = v.AngleBetweenInDegrees(vec);
                                            if (ang < createPolyEdgeCommand.SnappingAngleDeg && ang < minDev)
                                            {
                                                minDev = ang;
                                                ParallelSnapEdge = e2;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        if (ParallelSnapEdge != null)
                        {
                            // The end is set parallel to the chosen edge at the current length:
                            // start plus its unit direction times the sketch length.
                            IwVector3d rotV = ParallelSnapEdge.CCWVector;
                            rotV.Unitize();
                            rotV *= vec.Length();

                            IwVector3d newP = SelectedPoints[0].point + rotV;

                            IwVector3d cp = ParallelSnapEdge.EndPoint;
                            // When the line from the chosen edge's end point to that end is within
                            // SnappingAngleDeg of perpendicular to the new direction, the end
                            // slides to the foot of that perpendicular. The two points are kept
                            // for the blue guide in Render.
                            if (Math.Abs((newP - cp).AngleBetweenInDegrees(rotV) - 90) < createPolyEdgeCommand.SnappingAngleDeg)
                            {
                                IwGeometryUtilities.LineClosestPoint(start, rotV, cp, out double t);

                                IwVector3d newP2 = start + (t * rotV);
                                newP = newP2;
                                ParallelAndPerpendicular = true;
                                ParallelPerpLineStart = newP2;
                                ParallelPerpLineEnd = cp;
                            }

                            SelectedPoints[1].point = newP;
                        }
                    }
                }
                // Alternate selections are cleared after every move, so only the final snapped
                // pick is highlighted.
                ClearAlternateSelections(SubDObject);
                //refresh the view for better snapping
                Global.RepaintAllViews();
            }
        }
        
        /// <summary>
        /// this function is called each time the command is started
        /// </summary>
        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            // The mode starts in move-cursor mode, so the first hover supplies the start point,
            // and the undo history for a previous string is cleared.
            moveCursorMode = true;
            PreviousSelectedPoints.ReSet();
            CurrentCommand = workingCommand;
            // Without a working command, a fresh template is created. The property grid then shows
            // whichever command is current, so edits there apply to every later copy.
            if (workingCommand == null)
            {
                CurrentCommand = new CreatePolyEdgeCmd(SubDExec);
            }
            GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);

            CreatePolyEdgeCmd workingEdgeCmd = workingCommand as CreatePolyEdgeCmd;
            if (workingEdgeCmd != null)
            {
                // When continuing from a previous edge command, a held start is moved to that
                // command's end point and vertex. In any other case, the points are cleared and
                // FirstPoint is set, so the first click only sets the end.
                if (SelectedPoints.Size > 0)
                {
                    SelectedPoints[0].point = workingEdgeCmd.EndPoint;
                    SelectedPoints[0].subObjectHit = workingEdgeCmd.EndVertex;
                }
            }
            else
            {
                SelectedPoints.ReSet();
                FirstPoint = true;
            }


            // The recorded edges always start empty here, which limits Backspace and
            // GetCommandExecuteCount to edges made since this call.
            polyEdgeCommands.ReSet();

            // If there is a sub-object selection, make sure it is cleared and
            // appears in the properties grid.
            if (SubDExec.CurrentSelection != null)
            {
                // A new selection of the same type is sent as a command in place of the current
                // one.
                AbstractTopologySelection newSelection = AbstractTopologySelection.CreateSelection(SubDExec, ((AbstractTopologySelection)SubDExec.CurrentSelection).SelectionType);

                SelectionCmd newCommand = new SelectionCmd(SubDExec, newSelection);
                newCommand.Send();
            }

            Global.RepaintAllViews();
        }

        // Undo all of the commands in the mode without leaving the mode.
        public override void UndoMultiCommandCommandMode()
        {
            // The loop stops at one remaining edge, so the first edge stays. Each pass undoes
            // through the exec's stack rather than through the copy itself and drops all redo
            // entries, so undone edges cannot be redone.
            while (polyEdgeCommands.Size > 1)
            {
                SubDObject.SubDExec.Undo(StackChangeType.Undo);
                polyEdgeCommands.RemoveLast();
                SubDObject.SubDExec.CommandStack.RemoveAllRedoCommands();
            }
        }

        /// <summary>
        /// Warns when the control mesh has wire edges, then undoes recorded edges from newest to
        /// oldest until no wire edge remains or the list is empty. For example, with three dangling
        /// edges and no face, all three are undone unless an earlier undo already removes the
        /// wires.
        /// </summary>
        private void CleanupPolyEdgeCommands()
        {
            if (SubDObject.SubDExec.ControlMesh.HaveWireEdges() == true)
            {
                GlobalFramework.UICallback.DisplayError(CommandStrings.UI_DrawEdges_OrphanedEdges_Error);
            }

            while (SubDObject.SubDExec.ControlMesh.HaveWireEdges() && polyEdgeCommands.Size > 0)
            {
                SubDObject.Undo();
                polyEdgeCommands.RemoveLast();
                SubDObject.SubDExec.CommandStack.RemoveAllRedoCommands();
            }

            //reset the polyedgecommands collection
            polyEdgeCommands.ReSet();
        }

        /// <summary>
        /// Each mode can implement this function if it needs to do any setup
        /// when the mode is ending.  At a minimum you should remove highlights
        /// and reset anything you have changed in this command.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
			// The order matters: wire edges are created on laminas before the cleanup runs, so the
			// wire-edge check and the undo loop see the mesh after that step. Finally, the
			// property grid returns to the object.
			SubDObject.SubDExec.ControlMesh.CreateWireEdgesOnLaminas();
            CleanupPolyEdgeCommands();
            GlobalFramework.UICallback.SetPropertyGridObject(SubDObject);
        }

        /// <summary>
        /// Nothing needs to be done when this CmdMode is paused
        /// </summary>
        public override void PauseMode()
        {
        }
    }
}
