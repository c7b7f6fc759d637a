/*
 * Lets the user draw chains of new edges on a subdivision control mesh by clicking points.
 * MouseMove picks a point under the cursor and refines the live end point through several stages:
 * screen-space perpendicular, parallel, angle and vertex-alignment snaps, then model-axis,
 * angle-increment and parallel-edge snaps. MouseDown sends a copy of the template
 * CreatePolyEdgeCmd for the two selected points. If the command creates an end vertex, the chain
 * continues from that vertex. SelectedPoints holds the start and the live end, and
 * PreviousSelectedPoints keeps earlier start points for Backspace. polyEdgeCommands records each
 * sent edge for Backspace, multi-undo and the wire-edge cleanup run by EndMode.
 */
using System;
using Avalonia.Input;
using Avalonia.Media;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
namespace Teltazo.CommandModes;
public class VPGACreatePolyEdgesCmdMode : VPGASubDPointCollectionCmdMode{
	/// <summary>
	/// BeginMode sets this, and so does MouseMove when it finds no points. MouseDown clears it.
	/// While it is set, MouseMove adds the hovered pick as the first point. While it is clear and
	/// one point exists, MouseMove adds a second live end point. A first right click sets it and
	/// empties the points; a right click while it is set calls Accept.
	/// </summary>
	private bool moveCursorMode;
	/// <summary>
	/// Template whose flags (snapping, MakeFaces, SketchInViewPlane and others) steer picking and
	/// drawing here. SendPointCollectionCommand copies it for each edge, so the template itself is
	/// never sent.
	/// </summary>
	public CreatePolyEdgeCmd createPolyEdgeCommand;
	public bool ProjectToViewPlane { get; set; }
	public bool ProjectToBrepReference { get; set; }
	public bool ProjectToMeshReference { get; set; }
	/// <summary>
	/// Edge commands that were sent and produced a new end vertex, in send order. Backspace,
	/// UndoMultiCommandCommandMode and CleanupPolyEdgeCommands all pop from its end, and
	/// GetCommandExecuteCount reports its size.
	/// </summary>
	public IwTArray<CreatePolyEdgeCmd> polyEdgeCommands = new ();
	public VPGACreatePolyEdgesCmdMode(){
		// The three point prompts are cleared, and Render draws on-screen help strings instead.
		zeroSelectedPointsPrompt = null;
		oneSelectedPointsPrompt = null;
		twoSelectedPointsPrompt = null;
		this.ProjectToViewPlane = false;
		this.ProjectToBrepReference = false;
		this.ProjectToMeshReference = false;
	}
	/// <summary>
	/// The setter casts with as, so assigning any command that is not a CreatePolyEdgeCmd leaves
	/// the field null.
	/// </summary>
	public override CommandWithParameters CurrentCommand { get => this.createPolyEdgeCommand; set => this.createPolyEdgeCommand = value as CreatePolyEdgeCmd; }
	public override string ToString (){
		return $"Create Edges";
	}
	public override int GetCommandExecuteCount (){
		if (this.polyEdgeCommands != null)
			return this.polyEdgeCommands.Size;
		return 0;
	}
	/// <summary>
	/// Backspace is detected either from the native key state or from the event key. If edges
	/// exist, the start point is restored from PreviousSelectedPoints and the last edge is undone.
	/// If no edges exist but two points are selected, the pending segment is cleared.
	/// </summary>
	public override void KeyDown (object sender, KeyEventArgs e){
		if (NativeMethods.IsKeyDown(WindowsKey.Back) || e.Key == Key.Back){
			if (this.polyEdgeCommands.Size > 0){
				// Example: after clicks at A, B and C, SelectedPoints[0] sits on C's new vertex
				// and PreviousSelectedPoints holds [A, B]. Backspace moves B back into slot 0,
				// leaves [A] and undoes edge BC, so drawing resumes from B.
				if (this.SelectedPoints.Size > 0 && this.PreviousSelectedPoints.Size > 0){
					this.SelectedPoints[0] = this.PreviousSelectedPoints.LastElement;
					this.PreviousSelectedPoints.RemoveLast();
				}
				// The command is undone through its own undo path before being dropped from the
				// list, so the list and the mesh stay in step.
				this.polyEdgeCommands.LastElement.PublicUndoInternal(CommandStack.StackChangeType.MoveBack);
				this.polyEdgeCommands.RemoveLast();
			} else if (this.SelectedPoints.Size == 2){
				this.SelectedPoints.ReSet();
			}
		}
		// The mesh refresh, invalidation and repaint run for every key press, not only for
		// Backspace.
		this.SubDExec.OnMeshModified(GeomOperationTypes.None);
		this.SubDObject.Invalidate(ValidationTypes.All);
		GlobalCore.UICallback.RepaintMainWindow();
	}
	/// <summary>
	/// Acts only when exactly two points exist; otherwise nothing happens and success is still
	/// returned. Start and end positions are converted from world to node space before they go into
	/// the copied command. The pick ray direction is converted as well.
	/// </summary>
	public override IwStatus SendPointCollectionCommand (){
		if (this.SelectedPoints.Size == 2){
			CreatePolyEdgeCmd cmd = this.createPolyEdgeCommand.Copy() as CreatePolyEdgeCmd;
			// The reference normal is the end pick's ray vector negated, so it points back along
			// the ray toward the viewer side.
			cmd.ReferenceSurfaceNormal = -this.SubDObject.VectorInNodeSpace(this.SelectedPoints[1].RayVector);
			cmd.StartPoint = this.SubDObject.PointInNodeSpace(this.SelectedPoints[0].ClosestPointOnObject);
			cmd.EndPoint = this.SubDObject.PointInNodeSpace(this.SelectedPoints[1].ClosestPointOnObject);
			// Like the edge and face tests, the vertex test accepts only hits on the ControlMesh.
			if (this.SelectedPoints[0].SubObjectHit is IwPolyVertex startV && this.SubDExec.ControlMesh.IDMappersGetPolyVertex(startV.UniqueId) == startV){
				cmd.StartVertex = startV.UniqueId;
			}
			// Edges and faces are accepted by comparing their owning PolyBrep with the control
			// mesh. A hit on any other object leaves that id unassigned, and the command then gets
			// only positions.
			if (this.SelectedPoints[0].SubObjectHit is IwPolyEdge startE && startE.PolyBrep == this.SubDExec.ControlMesh){
				cmd.StartEdge = startE.UniqueId;
			}
			if (this.SelectedPoints[0].SubObjectHit is IwPolyFace startFace && startFace.PolyBrep == this.SubDExec.ControlMesh){
				cmd.StartFace = startFace.UniqueId;
			}
			if (this.SelectedPoints[1].SubObjectHit is IwPolyVertex endV && this.SubDExec.ControlMesh.IDMappersGetPolyVertex(endV.UniqueId) == endV){
				cmd.EndVertex = endV.UniqueId;
			}
			if (this.SelectedPoints[1].SubObjectHit is IwPolyEdge endE && endE.PolyBrep == this.SubDExec.ControlMesh){
				cmd.EndEdge = endE.UniqueId;
			}
			if (this.SelectedPoints[1].SubObjectHit is IwPolyFace endFace && endFace.PolyBrep == this.SubDExec.ControlMesh){
				cmd.EndFace = endFace.UniqueId;
			}
			// The start point is archived and removed before Send, so the former live end becomes
			// SelectedPoints[0]. After Send, that point is re-anchored to the created vertex. If
			// no new end vertex comes back, the pick stays as it was and the command is not added
			// to polyEdgeCommands, so Backspace and cleanup do not count it.
			this.PreviousSelectedPoints.Add(this.SelectedPoints[0]);
			this.SelectedPoints.RemoveAt(0,1);
			cmd.Send();
			if (cmd.m_newEndVertex != null){
				this.SelectedPoints[0].SubObjectHit = cmd.m_newEndVertex;
				// The vertex position is in node space, while selected points hold world
				// positions, so it is converted back before being stored.
				this.SelectedPoints[0].ClosestPointOnObject = this.SubDObject.PointInWorldSpace(cmd.m_newEndVertex.Point);
				this.polyEdgeCommands.Add(cmd);
			}
		}
		return IwStatus.IW_SUCCESS;
	}
	public override bool HasCommandFocusLocked (){
		return true;
	}
	public override bool IsStickyCommand (){
		return true;
	}
	/// <summary>
	/// Help text goes only to the active viewport. Move mode draws its own marker and rubber band,
	/// then returns early without calling base.Render. Otherwise wire edges are drawn first,
	/// followed by guides that depend on the picks.
	/// </summary>
	public override void Render (Viewport viewport){
		if (viewport == Global.ActiveViewport){
			string[] helpString = new string[]{
				"First Left Click: Start Edge String",
				"More Left Clicks: Add Edges to String",
				"First Right Click: Start New String",
				"Second Right Click: Accept"};
			Viewport.DrawHelpStringsOnScreen(helpString,5,30,Global.PlatformSettings.TextColor);
		}
		// While in move mode, the candidate point is drawn in red and the last selected point in
		// light gray, joined by a line.
		if (s_InMoveMode && s_TempMovePoint != null){//draw move point pick
			Viewport.DrawStringOnScreen("Move Mode",20+s_TempMovePoint.ScreenX,25+s_TempMovePoint.ScreenY,Global.PlatformSettings.TextColor,16,ViewportFontStyle.Regular);
			if(this.SelectedPoints.Size > 0){
				viewport.DrawScreenSpacePoint(s_TempMovePoint.ClosestPointOnObject,Global.PlatformSettings.VertexSizePixels+3,ConvertColors.IwColorFromWMColor(Colors.Red));
				viewport.DrawScreenSpacePoint(SelectedPoints.LastElement.ClosestPointOnObject,Global.PlatformSettings.VertexSizePixels+3,ConvertColors.IwColorFromWMColor(Colors.LightGray));
				viewport.DrawScreenSpaceLine(s_TempMovePoint.ClosestPointOnObject,SelectedPoints.LastElement.ClosestPointOnObject,1,ConvertColors.IwColorFromWMColor(Colors.LightGray));
			}
			return;
		}else{//draw normal
			// Only wire edges whose radial partner is also a wire edge are highlighted in red, at
			// half the vertex size.
			IwTArray<IwPolyEdge> wireEdges = new IwTArray<IwPolyEdge>();
			this.createPolyEdgeCommand.SubDExec.ControlMesh.GetWirePolyEdges(wireEdges);
			foreach (IwPolyEdge wire in wireEdges){
				if(wire.Radial != null && wire.Radial.IsWire()){
					viewport.DrawScreenSpaceLine(wire.StartPoint,wire.EndPoint,Global.PlatformSettings.VertexSizePixels/2,ConvertColors.IwColorFromWMColor(Colors.Red));
				}
			}
			// Face previews and snap guides appear only when no Shift, Alt or Control key is held,
			// in the active viewport, with MakeFaces on and at least one pick.
			if (!NativeMethods.IsKeyDown(WindowsKey.ShiftKey) && !NativeMethods.IsKeyDown(WindowsKey.AltKey) && !NativeMethods.IsKeyDown(WindowsKey.ControlKey) && viewport == Global.ActiveViewport && this.createPolyEdgeCommand.MakeFaces && SelectedPoints.Size > 0){
				IwSelectedPoint selectedLastPoint = SelectedPoints.LastElement;
				if (selectedLastPoint.SubObjectHit != null && selectedLastPoint.ObjectHit is VPGASubDObject){
					// When the last two picks are both vertices, quad/tri loops are traced in both
					// directions into the same group set. Every group's edges are then drawn in
					// yellow with a dot at each edge start.
					if (selectedLastPoint.SubObjectHit is IwPolyVertex pickLastVert && SelectedPoints.Size > 1){ //show implied faces 
						IwSelectedPoint selectedFirst = SelectedPoints.NextToLastElement;
						if (selectedFirst.SubObjectHit is IwPolyVertex){
							IwPolyVertex firstVert = selectedFirst.SubObjectHit as IwPolyVertex;
							IwTArray<IwPolyEdge> impliedEdges = new IwTArray<IwPolyEdge>(); 
							IwTGroups<IwPolyEdge> edgeGroups = new IwTGroups<IwPolyEdge>();
							IwPolyModelerFunctions.TraceQuadTriLoop(firstVert,pickLastVert,null,impliedEdges,false,edgeGroups);
							IwPolyModelerFunctions.TraceQuadTriLoop(pickLastVert,firstVert,null,impliedEdges,false,edgeGroups);
							for (int i =0 ; i < edgeGroups.Size ; i++){
								edgeGroups.GetObjectsInGroup(i,impliedEdges);
								foreach (IwPolyEdge edge in impliedEdges){
									viewport.DrawScreenSpaceLine(edge.StartPoint,edge.EndPoint,1,ConvertColors.IwColorFromWMColor(Colors.Yellow));
									viewport.DrawScreenSpacePoint(edge.StartPoint,Global.PlatformSettings.VertexSizePixels+1,ConvertColors.IwColorFromWMColor(Colors.Yellow));
								}
							}
						}
					}
				}
				// A single pick is colour-coded by what it hit: a vertex is blue, an edge purple,
				// a face green, and anything else or nothing is red at a larger size.
				if (SelectedPoints.Size == 1){
					if (SelectedPoints[0].SubObjectHit != null){
						if (SelectedPoints[0].SubObjectHit is IwPolyVertex){
							viewport.DrawScreenSpacePoint(SelectedPoints[0].ClosestPointOnObject,1.5,ConvertColors.IwColorFromWMColor(Colors.Blue),false);
						} else if (SelectedPoints[0].SubObjectHit is IwPolyEdge){
							viewport.DrawScreenSpacePoint(SelectedPoints[0].ClosestPointOnObject,1.5,ConvertColors.IwColorFromWMColor(Colors.Purple),false);
						} else if (SelectedPoints[0].SubObjectHit is IwPolyFace){
							viewport.DrawScreenSpacePoint(SelectedPoints[0].ClosestPointOnObject,1.5,ConvertColors.IwColorFromWMColor(Colors.Green),false);
						} else {
							viewport.DrawScreenSpacePoint(SelectedPoints[0].ClosestPointOnObject,2,ConvertColors.IwColorFromWMColor(Colors.Red),false);
						}
					} else {
						viewport.DrawScreenSpacePoint(SelectedPoints[0].ClosestPointOnObject,2,ConvertColors.IwColorFromWMColor(Colors.Red),false);
					}
				}
				// The preview is built from both ends in turn. A pick that is not a vertex is
				// passed as null by the as casts.
				if (this.SelectedPoints.Size == 2 && this.createPolyEdgeCommand.ImplicitQuadCreation){
					RenderImpliedFaces(viewport,this.SelectedPoints[0].SubObjectHit as IwPolyVertex,SelectedPoints[1].SubObjectHit as IwPolyVertex,
						this.SelectedPoints[0].ClosestPointOnObject,this.SelectedPoints[1].ClosestPointOnObject);
					RenderImpliedFaces(viewport,this.SelectedPoints[1].SubObjectHit as IwPolyVertex,SelectedPoints[0].SubObjectHit as IwPolyVertex,
						this.SelectedPoints[1].ClosestPointOnObject,this.SelectedPoints[0].ClosestPointOnObject);
				}
				// Parallel snap guides: the reference edge and the current segment are drawn in
				// cyan. A blue perpendicular guide is added when the perpendicular condition also
				// held.
				if (this.ParallelSnapEdge != null && this.SelectedPoints.Size > 1){
					viewport.DrawScreenSpaceLine(this.ParallelSnapEdge.StartPoint,this.ParallelSnapEdge.EndPoint,1.5,ConvertColors.IwColorFromWMColor(Colors.Cyan));
					viewport.DrawScreenSpaceLine(this.SelectedPoints[0].ClosestPointOnObject,this.SelectedPoints[1].ClosestPointOnObject,2,ConvertColors.IwColorFromWMColor(Colors.Cyan));
					if (this.ParallelAndPerpendicular){
						viewport.DrawScreenSpaceLine(this.ParallelPerpLineStart,this.ParallelPerpLineEnd,1.5,ConvertColors.IwColorFromWMColor(Colors.Blue));
					}
				}
				if (this.AngleSnapEdge != null){
					viewport.DrawScreenSpaceLine(this.AngleSnapEdge.StartPoint,this.AngleSnapEdge.EndPoint,2,ConvertColors.IwColorFromWMColor(Colors.Blue));
				}
			}
		}
		base.Render(viewport);
	}
	/// <summary>
	/// When signing a quad polygon, we can fill the interior if there are more sides
	/// than just two.
	/// </summary>
	public void RenderImpliedFaces(Viewport viewport, IwPolyVertex startV, IwPolyVertex endV, IwVector3d startPnt, IwVector3d endPnt){
		IwTGroups<IwPolyEdge> edgeGroups = new IwTGroups<IwPolyEdge>();
		IwTArray<ImpliedEdgePosition> impliedEdges = new IwTArray<ImpliedEdgePosition>();
		IwPolyModelerFunctions.FindImpliedQuadFillingEdgeLoop(startV,endV,startPnt,endPnt,
			null,this.createPolyEdgeCommand.ImplicitQuadCreationAngleTolDeg,
			edgeGroups,impliedEdges);
		for (int i = 0 ; i < edgeGroups.Size ; i++){
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			edgeGroups.GetObjectsInGroup(i,edges);
			foreach (IwPolyEdge edge in edges){
				viewport.DrawScreenSpaceLine(edge.StartPoint,edge.EndPoint,1,ConvertColors.IwColorFromWMColor(Colors.Yellow));
			}
			if (impliedEdges[i] == ImpliedEdgePosition.BeforeEndVertex){
				viewport.DrawScreenSpaceLine(edges.LastElement.EndPoint,startPnt,1,ConvertColors.IwColorFromWMColor(Colors.Yellow));
			} else if (impliedEdges[i] == ImpliedEdgePosition.AfterStartVertex){
				viewport.DrawScreenSpaceLine(edges[0].StartPoint,endPnt,1,ConvertColors.IwColorFromWMColor(Colors.Yellow));
			} else {
				viewport.DrawScreenSpaceLine(edges[0].StartPoint,edges[1].EndPoint,1,ConvertColors.IwColorFromWMColor(Colors.Yellow));
			}
		}
	}
	/// <summary>
	/// Sends any pending two-point segment first; with fewer points that send does nothing. The
	/// display is then returned to the control mesh at subdivision level 0, with edges shown and no
	/// highlight. Both point lists are cleared before the mode is popped.
	/// </summary>
	public void FinishCommand(){
		SendPointCollectionCommand();
		SelectedPoints.ReSet();
		this.SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();
		this.SubDObject.HideEdges = false;
		this.SubDObject.DisplayMode = SubDDisplayMode.ControlMesh;
		this.SubDObject.SubdivisionLevel = 0;
		this.SubDObject.HighlightSubDMesh = false;
		this.SubDObject.Invalidate(ValidationTypes.All);
		SelectedPoints.ReSet();
		PreviousSelectedPoints.ReSet();
		Global.CommandModeController.PopCommandMode(false,false);
		Global.RepaintAllViews();
	}
	/// <summary>
	/// Right clicks are handled in MouseUp instead: the first one clears the points and the second
	/// calls Accept.
	/// </summary>
	public override bool RightClickExitsCommandMode (){
		return false;
	}
	/// <summary>
	/// Snap guide state is cleared on every press, so Render stops showing old guides at once.
	/// Right and middle presses are then ignored.
	/// </summary>
	public override void MouseDown (object sender, IwMouseData mData){
		this.ParallelSnapEdge = null;
		this.AngleSnapEdge = null;
		this.ParallelAndPerpendicular = false;
		this.AxisSnapped = false;
		IwMouseData mouseData = mData;
		if (mouseData.RightButton || mouseData.MiddleButton){
			return;
		}
		IwProjectionPlaneType projectionType = default;
		if (this.createPolyEdgeCommand.SketchInViewPlane){
			projectionType = IwProjectionPlaneType.ViewportPlane;
		}
		this.moveCursorMode = false;
		this.MouseIsDown = true;
		// With one point, the current pick is kept as the start and a new point is picked at the
		// click position as the live end. FirstPoint is cleared here, which lets MouseMove add end
		// points from then on. A pick that hits nothing adds no point.
		if (SelectedPoints.Size == 1){
			this.FirstPoint = false;
			IwSelectionType selectionType = IwSelectionType.ExistingObjects;
			Global.ClearSelectionHits();
			if (this.SubDObject.ReferenceGeometry != null){
				selectionType = IwSelectionType.ReferenceGeometry;
			}
			// This check runs after the reference-geometry one, so constraint geometry wins when
			// both are present.
			if (this.SubDObject.ConstraintBrepObject != null){
				selectionType = IwSelectionType.ConstraintGeometry;
			}
			IwSelectedPoint snappedPoint = new Selection(mouseData.X,mouseData.Y,projectionType,selectionType,Global.ActiveViewport){
				SubObjPickingFilter = this.GetSubObjectFilter()
			}.PickAndSnap(this.SubDObject.SnappingParameters,SelectedPoints);
			if (snappedPoint.ObjectHit != null){
				SelectedPoints.Add(snappedPoint);
			}
			Global.RepaintAllViews();
		} else if (SelectedPoints.Size == 2){
			this.ClearAlternateSelections(this.SubDObject);
			this.ConvertSelectedPointsToControlPolygon();
			this.SendPointCollectionCommand();
			this.SubDObject.Invalidate(ValidationTypes.All);
			SubDModelViewManager.MeshUpdateOptions options = new SubDModelViewManager.MeshUpdateOptions();
			options.ForceFullUpdate = true;
			options.UpdateSubdivisionMeshes = false;
			this.SubDObject.SubDModelViewManager.UpdateMeshes(this.SubDObject,options);
			Global.RepaintAllViews();
		}
	}
	public override void MouseUp (object sender, IwMouseData mData){
		IwMouseData mouseData = mData;
		// First right click: drop the current string and go back to hovering a fresh start point.
		// Second right click: accept.
		if (mouseData.RightButton){
			//toggle cursor off, then move.
			if (!this.moveCursorMode){
                this.SelectedPoints.ReSet();
				this.moveCursorMode = true;

            }else if(this.moveCursorMode){
				this.Accept();
			}
			return;
		}
		// Finishing a move ends move mode, clears the temporary move state and the current
		// selection, then re-picks at the release position. Unlike MouseMove and MouseDown, this
		// pick never prefers constraint geometry.
		if (this.s_InMoveMode){
			this.s_InMoveMode = false;
			this.s_TempMovePoint = null;
			this.s_TransformCommand = null;
			this.SubDObject.SubDExec.CurrentSelection = null;
			IwProjectionPlaneType projectionType = default;
			if (this.createPolyEdgeCommand.SketchInViewPlane){
				projectionType = IwProjectionPlaneType.ViewportPlane;
			}
			IwSelectionType selectionType = IwSelectionType.ExistingObjects;
			Global.ClearSelectionHits();
			if (this.SubDObject.ReferenceGeometry != null){
				selectionType = IwSelectionType.ReferenceGeometry;
			}
			IwSelectedPoint snappedPoint = new Selection(mouseData.X,mouseData.Y,projectionType,selectionType,Global.ActiveViewport){
				SubObjPickingFilter = this.GetSubObjectFilter()
			}.PickAndSnap(this.SubDObject.SnappingParameters,SelectedPoints);
			// A slot is added only when the list is empty, or when it has one point and FirstPoint
			// is false. The pick is then written into the last slot, replacing the end point or
			// the lone start point.
			if (SelectedPoints.Size == 0){
				SelectedPoints.Add(snappedPoint);
			} else if (SelectedPoints.Size == 1 && !this.FirstPoint){
				SelectedPoints.Add(snappedPoint);
			}
			SelectedPoints[SelectedPoints.Size - 1] = snappedPoint;;
		}
	}
	/// <summary>
	/// Builds the picking filter from the three snapping toggles. With all three off it stays None;
	/// with vertex and face on it is Vertex | Face.
	/// </summary>
	public IwSubObjectFilterType GetSubObjectFilter (){
		IwSubObjectFilterType subFilter = IwSubObjectFilterType.None;
		if (this.createPolyEdgeCommand.VertexSnapping){
			subFilter |= IwSubObjectFilterType.Vertex;
		}
		if (this.createPolyEdgeCommand.EdgeSnapping){
			subFilter |= IwSubObjectFilterType.Edge;
		}
		if (this.createPolyEdgeCommand.FaceSnapping){
			subFilter |= IwSubObjectFilterType.Face;
		}
		return subFilter;
	}
	/// <summary>
	/// Runs a pick each time the mouse moves, decides which slot the pick fills, then refines the
	/// live end point in stages. Screen-space snaps run first, then model-axis, angle-increment and
	/// parallel-edge snaps, and each later stage can override earlier ones. Guide points are
	/// attached as aux points, and Render draws them along with the snap edge fields set here.
	/// </summary>
	public override void MouseMove (object sender, IwMouseData mData){
		PickingExecutive.Instance.PerformPickingAt(mData.X,mData.Y);
		IwMouseData mouseData = mData;
		IwProjectionPlaneType projectionType = default;
		if (this.createPolyEdgeCommand.SketchInViewPlane){
			projectionType = IwProjectionPlaneType.ViewportPlane;
		}
		// Move mode takes its own path and skips all point snapping below.
		if (this.s_InMoveMode){
			this.ProcessMouseMoveInMoveMode(mouseData);
			return;
		}
		// Aux guide points from the previous move are cleared so that only the guides added by
		// this pass remain.
		foreach (IwSelectedPoint point in SelectedPoints){
			point.ClearAux();
		}
		IwSelectedPoint snappedPoint;
		IwSelectionType selectionType = IwSelectionType.ExistingObjects;
		Global.ClearSelectionHits();
		// Reference geometry is preferred here only when a snapping constraint is active, whereas
		// MouseDown prefers it whenever it exists.
		if (this.SubDObject.ReferenceGeometry != null){
			IwSnappingParameters snappingParameters = this.SubDObject.SnappingParameters;
			if (snappingParameters.SnappingConstraint != IwSnappingConstraintType.NoConstraints){
				selectionType = IwSelectionType.ReferenceGeometry;
			}
		}
		if (this.SubDObject.ConstraintBrepObject != null){
			selectionType = IwSelectionType.ConstraintGeometry;
		}
		snappedPoint = new Selection(mouseData.X,mouseData.Y,projectionType,selectionType,Global.ActiveViewport){
			SubObjPickingFilter = this.GetSubObjectFilter()
		}.PickAndSnap(this.SubDObject.SnappingParameters,SelectedPoints);
		// Without a sub-object hit, the point's position is taken from the placement origin.
		if (snappedPoint.SubObjectHit == null){
			snappedPoint.ClosestPointOnObject = snappedPoint.Placement.Origin;
		}
		// If nothing is hit and no sketch plane is in use, a lone start point is dropped and the
		// hover state is cleared. Two existing points are kept unchanged.
		if (snappedPoint.ObjectHit == null && !this.createPolyEdgeCommand.SketchInViewPlane && !this.createPolyEdgeCommand.SketchInConstructionPlane){
			if (this.SelectedPoints.Size == 1){
				this.SelectedPoints.ReSet();
			}
			this.SubDObject.SubObjectsUnderCursor.Clear();
			this.ClearAlternateSelections(this.SubDObject);
			return;
		}
		// A hit on an edge near either end is promoted to that end's vertex, within one fifteenth
		// of the edge length. Example: on a 30-unit edge the tolerance is 2, so a hit 1.5 from the
		// start becomes the start vertex. Only SubObjectHit changes; the position stays where it
		// was picked.
		if (snappedPoint.SubObjectHit is IwPolyEdge){
			IwPolyEdge edgeHit = snappedPoint.SubObjectHit as IwPolyEdge;
			double lengthOfHitEdge = edgeHit.Length();
			IwVector3d clickPoint = snappedPoint.ClosestPointOnObject;
			double tolerance = lengthOfHitEdge/15;
			IwVector3d distPoint = edgeHit.StartPoint;
			if(distPoint.DistanceBetween(clickPoint) < tolerance){
				snappedPoint.SubObjectHit = edgeHit.StartVertex;
			}
			distPoint = edgeHit.EndPoint;
			if(distPoint.DistanceBetween(clickPoint) < tolerance){
				snappedPoint.SubObjectHit = edgeHit.EndVertex;
			}
		}
		// Slot rules: an empty list in cursor mode gets the hovered start point. One point past
		// the first click, outside cursor mode, gets a live end point. An empty list outside
		// cursor mode switches cursor mode on and waits for the next move.
		if (this.SelectedPoints.Size == 0 && this.moveCursorMode){
			this.SelectedPoints.Add(snappedPoint);
		}else if (this.SelectedPoints.Size == 1 && !this.FirstPoint && !this.moveCursorMode){
			this.SelectedPoints.Add(snappedPoint);
		} else if (this.SelectedPoints.Size == 0){
			this.moveCursorMode = true;
			return;
		}
		// The newest slot always receives the pick. With one point and FirstPoint still true, this
		// moves the hovered start point.
		SelectedPoints[SelectedPoints.Size - 1] = snappedPoint;
		if (snappedPoint.SubObjectHit != null){
			this.SubDObject.SetSubObjectUnderCursor(snappedPoint.SubObjectHit as IIdentifiable);
		}
		// Dragging with the left button and Control held acts as a click on every move, then
		// truncates to one point. With two points, MouseDown sends an edge, so each move event
		// adds one edge to the chain.
		if (mouseData.LeftButton && NativeMethods.IsKeyDown(WindowsKey.ControlKey)){
			this.MouseDown(sender,mData);
			this.SelectedPoints.SetSize(1);
			return;
		}
		// The snap tolerance starts at SnappingAngleDeg and is tightened for long on-screen
		// segments.
		double tempAngleToUse = this.createPolyEdgeCommand.SnappingAngleDeg;
		if (this.SelectedPoints.Size == 2){
			if(this.createPolyEdgeCommand.ViewportAngleSnapping || this.createPolyEdgeCommand.ViewportPurpendicularSnapping || 
				this.createPolyEdgeCommand.ViewportParallelSnapping || this.createPolyEdgeCommand.ViewportVertexAlignmentSnapping){
				// The tightening applies past 20 pixels. Example: picks 300 pixels apart give
				// atan2(15, 300), about 2.86 degrees, which keeps the snap band near 15 pixels
				// wide at the far end.
				double toCalc = Math.Abs(SelectedPoints[0].ScreenX - SelectedPoints[1].ScreenX);
				double toCalc2 = Math.Abs(SelectedPoints[0].ScreenY - SelectedPoints[1].ScreenY);
				double toCalcMax = Math.Max(toCalc,toCalc2);
				if (toCalcMax > 20){
					double switchAngle = IwMath.RadiansToDegrees(Math.Atan2(15,toCalcMax));
					if (switchAngle < tempAngleToUse){
						tempAngleToUse = switchAngle;
					}
				}
				// The world-space segment is projected onto the screen plane, using the view
				// direction as the normal, to get its on-screen direction.
				IwVector3d screenSpaceVector = this.SelectedPoints[1].ClosestPointOnObject - this.SelectedPoints[0].ClosestPointOnObject;
				IwAxis2Placement screenPlacement = Global.ActiveViewport.CreateScreenSpacePlacement(this.SelectedPoints[0].ScreenX,this.SelectedPoints[0].ScreenY);
				IwVector3d dirOfLine = screenSpaceVector.ProjectToPlane(screenPlacement.ZAxis);
				IwPolyVertex startVertexHit = this.SelectedPoints[0].SubObjectHit as IwPolyVertex;
				IwPolyEdge startEdgeHit = this.SelectedPoints[0].SubObjectHit as IwPolyEdge;
				IwPolyEdge endEdgeHit = this.SelectedPoints[1].SubObjectHit as IwPolyEdge;
				// orientingFace is a face beside the end edge (or its radial) that faces the view
				// within 85 degrees and whose projected binormal points against the segment
				// direction. Its edges join the parallel references and its vertices join the
				// alignment candidates.
				IwPolyFace orientingFace = null;
				if (endEdgeHit != null){
					if (endEdgeHit.PolyFace != null){
						IwVector3d faceAt1_Normal = endEdgeHit.PolyFace.GetNormal();
						if (faceAt1_Normal.AngleBetweenInDegrees(screenPlacement.ZAxis) < 85){
							IwVector3d binormAt1 = endEdgeHit.ComputeBinormal();
							IwVector3d edgeProjedToCamera = binormAt1.ProjectToPlane(screenPlacement.ZAxis);
							if (edgeProjedToCamera.Dot(dirOfLine) < 0){
								orientingFace = endEdgeHit.PolyFace;
							}
						}
					}
					if (orientingFace == null && endEdgeHit.Radial != null && endEdgeHit.Radial.PolyFace != null){
						IwVector3d faceAt1_Normal = endEdgeHit.Radial.PolyFace.GetNormal();
						if (faceAt1_Normal.AngleBetweenInDegrees(screenPlacement.ZAxis) < 85){
							IwVector3d binormAt1 = endEdgeHit.Radial.ComputeBinormal();
							IwVector3d edgeProjedToCamera = binormAt1.ProjectToPlane(screenPlacement.ZAxis);
							if (edgeProjedToCamera.Dot(dirOfLine) < 0){
								orientingFace = endEdgeHit.Radial.PolyFace;
							}
						}
					}
				}
				bool didSnap = false;
				bool onStraightLine = false;
				// Edge-based snaps are skipped when the two points coincide on screen, because the
				// direction would be degenerate.
				if (dirOfLine.LengthSquared() > IwConstants.IW_RESABS * IwConstants.IW_RESABS){//EdgeSnapping
					if (this.createPolyEdgeCommand.ViewportPurpendicularSnapping || this.createPolyEdgeCommand.ViewportParallelSnapping){
						// refEdges1 feeds the perpendicular test and holds the start edge, the
						// edges leaving the start vertex and the end edge. refEdges2 feeds the
						// parallel test and holds the edges of the end face and of orientingFace.
						IwTArray<IwPolyEdge> refEdges1 = new IwTArray<IwPolyEdge>();
						IwTArray<IwPolyEdge> refEdges2 = new IwTArray<IwPolyEdge>();
						IwPolyEdge edge1 = this.SelectedPoints[0].SubObjectHit as IwPolyEdge;
						if (edge1 != null){
							refEdges1.Add(edge1);
						}
						if (startVertexHit != null){
							startVertexHit.GetStartingPolyEdges(refEdges1);
						}
						IwPolyFace refFace2 = this.SelectedPoints[1].SubObjectHit as IwPolyFace;
						IwTArray<IwPolyEdge> edgesOfFace2 = new IwTArray<IwPolyEdge>();
						if (refFace2 != null){
							refFace2.GetPolyEdges(edgesOfFace2);
							refEdges2.Append(edgesOfFace2);
						}
						if (endEdgeHit != null){
							refEdges1.Add(endEdgeHit);
						}
						if (orientingFace != null){
							orientingFace.GetPolyEdges(edgesOfFace2);
							refEdges2.Append(edgesOfFace2);
						}
						// The first reference edge whose on-screen direction is within tolerance
						// of 90 degrees to the segment wins. The end point is moved onto the plane
						// through the start whose normal is that edge direction, on the end edge
						// or on the end face. Guide aux points mark the middle of the reference
						// edge and of the segment.
						if (this.createPolyEdgeCommand.ViewportPurpendicularSnapping){
							foreach (IwPolyEdge edge in refEdges1){
								IwVector3d vectForEdge = edge.CCWVector;
								//must project vectForEdge to screen space
								IwVector3d screenEdge = vectForEdge.ProjectToPlane(screenPlacement.ZAxis);//projection screen procedure
								if (screenEdge.LengthSquared() > IwConstants.IW_RESABS*IwConstants.IW_RESABS && 
									Math.Abs(90 - screenEdge.AngleBetweenInDegrees(dirOfLine)) < tempAngleToUse){
									IwVector3d unitizedVec = screenEdge;
									unitizedVec.Unitize();
									IwVector3d firstPoint = this.SelectedPoints[0].ClosestPointOnObject;
									IwPolyEdge edgeToAt1 = this.SelectedPoints[1].SubObjectHit as IwPolyEdge;
									if (edgeToAt1 != null){
										double dUNull = 0;
										bool aNull = false;
										// The edge intersection is used only when the call returns
										// true and its flag comes back false. Otherwise the face
										// case is tried, and if that also does not apply the loop
										// moves on to the next edge.
										if(edgeToAt1.IntersectPlane(firstPoint, unitizedVec, out dUNull, out aNull) && aNull == false){
											this.SelectedPoints[1].ClosestPointOnObject = edgeToAt1.Evaluate(dUNull);
											didSnap = true;
											this.SelectedPoints[0].AddAux(edge.Evaluate(0.5));
											this.SelectedPoints[0].AddAux((this.SelectedPoints[1].ClosestPointOnObject + this.SelectedPoints[0].ClosestPointOnObject)/2);
											onStraightLine = true;
											break;
										}
									}
									// The face branch sets onStraightLine but not didSnap, so
									// vertex alignment can still run after a face snap.
									IwPolyFace faceToAt1 = this.SelectedPoints[1].SubObjectHit as IwPolyFace;
									if (faceToAt1 != null){
										IwVector3d p1 = default;
										IwVector3d v1 = default;
										IwGeometryUtilities.IntersectTwoPlanes(faceToAt1.GetPoint(),faceToAt1.GetNormal(),firstPoint,unitizedVec,out p1,out v1);
										this.SelectedPoints[1].ClosestPointOnObject = IwGeometryUtilities.LineClosestPoint(p1,v1,this.SelectedPoints[1].ClosestPointOnObject);
										this.SelectedPoints[0].AddAux(edge.Evaluate(0.5));
										this.SelectedPoints[0].AddAux((this.SelectedPoints[1].ClosestPointOnObject + this.SelectedPoints[0].ClosestPointOnObject)/2);
										onStraightLine = true;
										break;
									}
								}
							}
						}
						// The parallel test runs only if no perpendicular snap happened. Angles
						// are folded into 0 to 90, so an edge at 170 degrees counts as 10 degrees
						// off parallel.
						if (this.createPolyEdgeCommand.ViewportParallelSnapping && !onStraightLine){
							foreach (IwPolyEdge edge in refEdges2){
								IwVector3d vectForEdge = edge.CCWVector;
								//must project vectForEdge to screen space
								IwVector3d screenEdge = vectForEdge.ProjectToPlane(screenPlacement.ZAxis);//projection screen procedure
								if (screenEdge.LengthSquared() > IwConstants.IW_RESABS*IwConstants.IW_RESABS){
									double parAngle = screenEdge.AngleBetweenInDegrees(dirOfLine);
									if (parAngle > 90){
										parAngle = 180 - parAngle;
									}
									if (Math.Abs(parAngle) < tempAngleToUse){
										// Crossing the edge direction with the view axis gives an
										// on-screen normal. The plane through the start with that
										// normal contains the line parallel to the reference edge,
										// and the end point is moved onto that line.
										IwVector3d unitizedVec = screenEdge * screenPlacement.ZAxis;
										unitizedVec.Unitize();
										IwVector3d firstPoint = this.SelectedPoints[0].ClosestPointOnObject;
										IwPolyEdge edgeToAt1 = this.SelectedPoints[1].SubObjectHit as IwPolyEdge;
										if (edgeToAt1 != null){
											double dUNull = 0;
											bool aNull = false;
											if(edgeToAt1.IntersectPlane(firstPoint, unitizedVec, out dUNull, out aNull) && aNull == false){
												this.SelectedPoints[1].ClosestPointOnObject = edgeToAt1.Evaluate(dUNull);
												didSnap = true;
												this.SelectedPoints[0].AddAux(edge.Evaluate(0.5));
												this.SelectedPoints[0].AddAux((this.SelectedPoints[1].ClosestPointOnObject + this.SelectedPoints[0].ClosestPointOnObject)/2);
												onStraightLine = true;
												break;
											}
                                        }
                                        IwPolyFace faceToAt1 = this.SelectedPoints[1].SubObjectHit as IwPolyFace;
										if (faceToAt1 != null){
											IwVector3d p1 = default;
											IwVector3d v1 = default;
											IwGeometryUtilities.IntersectTwoPlanes(faceToAt1.GetPoint(),faceToAt1.GetNormal(),firstPoint,unitizedVec,out p1,out v1);
											this.SelectedPoints[1].ClosestPointOnObject = IwGeometryUtilities.LineClosestPoint(p1,v1,this.SelectedPoints[1].ClosestPointOnObject);
											this.SelectedPoints[0].AddAux(edge.Evaluate(0.5));
											this.SelectedPoints[0].AddAux((this.SelectedPoints[1].ClosestPointOnObject + this.SelectedPoints[0].ClosestPointOnObject)/2);
											onStraightLine = true;
											break;
										}
                                    }
								}
							}
						}
					}
				}
				// Screen-axis snapping is skipped after a straight-line snap and when the end is
				// on a vertex. The segment's angles to screen X and Y are folded into 0 to 90
				// degrees.
				if (this.createPolyEdgeCommand.ViewportAngleSnapping && onStraightLine == false && !(this.SelectedPoints[1].SubObjectHit is IwPolyVertex)){
					bool didSnapAngle = false;
					if (dirOfLine.LengthSquared() > IwConstants.IW_RESABS*IwConstants.IW_RESABS){//Snap onto the line
						double angleFromX = dirOfLine.AngleBetweenInDegrees(screenPlacement.XAxis);
						if (angleFromX > 90){
							angleFromX = 180 - angleFromX;
						}
						double angleFromY = dirOfLine.AngleBetweenInDegrees(screenPlacement.YAxis);
						if (angleFromY > 90){
							angleFromY = 180 - angleFromY;
						}
						// The 1e-6 lower bound leaves a segment that is already exactly aligned
						// unchanged.
						if (angleFromX > 1e-6 && angleFromX < tempAngleToUse){
							didSnapAngle = true;
						} else if (angleFromY > 1e-6 && angleFromY < tempAngleToUse){
							didSnapAngle = true;
						}
						// For a near-horizontal segment, the plane through the start with screen Y
						// as normal is used, so the end slides along its edge to the start's
						// screen height. The result is rejected if it lands within ten edge
						// tolerances of the start point.
						if (didSnapAngle && this.SelectedPoints[1].SubObjectHit is IwPolyEdge){//on edge find and pull away
							IwPolyEdge edgeToSnap = this.SelectedPoints[1].SubObjectHit as IwPolyEdge;
							double strangleFreeU = 0;
							bool aNull = false;
							IwVector3d stubbornEdgeVec = screenPlacement.XAxis;
							if (angleFromX < tempAngleToUse){
								stubbornEdgeVec = screenPlacement.YAxis;
							}
							if (edgeToSnap.IntersectPlane(this.SelectedPoints[0].ClosestPointOnObject,stubbornEdgeVec,out strangleFreeU, out aNull) && aNull == false){
								IwVector3d freedPointFromEdge = edgeToSnap.Evaluate(strangleFreeU);
								double maximumChangeInLocation = edgeToSnap.Tolerance*10;
								if (freedPointFromEdge.DistanceBetween(this.SelectedPoints[0].ClosestPointOnObject) > maximumChangeInLocation){
									this.SelectedPoints[1].ClosestPointOnObject = freedPointFromEdge;
									didSnap = true;
									onStraightLine = true;
								}
							}
						} else if (didSnapAngle && this.SelectedPoints[1].SubObjectHit is IwPolyFace){
							IwPolyFace faceHit = this.SelectedPoints[1].SubObjectHit as IwPolyFace;
							double strangleFreeU = 0;
							if (angleFromX < tempAngleToUse){
								IwVector3d p1 = default;
								IwVector3d v1 = default;
								IwGeometryUtilities.IntersectTwoPlanes(faceHit.GetPoint(),faceHit.GetNormal(),this.SelectedPoints[0].ClosestPointOnObject,screenPlacement.YAxis,out p1,out v1);
								IwGeometryUtilities.LinePlaneIntersect(p1,v1,this.SelectedPoints[1].ClosestPointOnObject,screenPlacement.XAxis,out strangleFreeU,out bool aNull);
								if (!aNull){
									double maximumChangeInLocation = faceHit.Tolerance*10;
									IwVector3d freedPointFromPlane = p1 + strangleFreeU*v1;
									if (freedPointFromPlane.DistanceBetween(this.SelectedPoints[0].ClosestPointOnObject) > maximumChangeInLocation){
										this.SelectedPoints[1].ClosestPointOnObject = p1 + strangleFreeU*v1;
										onStraightLine = true;
									}
								}
							} else if (angleFromY < tempAngleToUse){
								IwVector3d p1 = default;
								IwVector3d v1 = default;
								IwGeometryUtilities.IntersectTwoPlanes(faceHit.GetPoint(),faceHit.GetNormal(),this.SelectedPoints[0].ClosestPointOnObject,screenPlacement.XAxis,out p1,out v1);
								IwGeometryUtilities.LinePlaneIntersect(p1,v1,this.SelectedPoints[1].ClosestPointOnObject,screenPlacement.YAxis,out strangleFreeU,out bool aNull);
								if (!aNull){
									double maximumChangeInLocation = faceHit.Tolerance*10;
									IwVector3d freedPointFromPlane = p1 + strangleFreeU*v1;
									if (freedPointFromPlane.DistanceBetween(this.SelectedPoints[0].ClosestPointOnObject) > maximumChangeInLocation){
										this.SelectedPoints[1].ClosestPointOnObject = p1 + strangleFreeU*v1;
										onStraightLine = true;
									}
								}
							}
						} else if (didSnapAngle){
							if(angleFromX < tempAngleToUse){
								IwVector3d hitLine = IwGeometryUtilities.LineClosestPoint(this.SelectedPoints[0].ClosestPointOnObject,screenPlacement.XAxis,this.SelectedPoints[1].ClosestPointOnObject);
								this.SelectedPoints[1].ClosestPointOnObject = hitLine;
								onStraightLine = true;
							} else if (angleFromY < tempAngleToUse){
								IwVector3d hitLine = IwGeometryUtilities.LineClosestPoint(this.SelectedPoints[0].ClosestPointOnObject,screenPlacement.YAxis,this.SelectedPoints[1].ClosestPointOnObject);
								this.SelectedPoints[1].ClosestPointOnObject = hitLine;
								onStraightLine = true;
							}
						}
						// Adds a long guide line through both points, reaching 100 segment lengths
						// beyond each of them.
						if (onStraightLine){
							IwVector3d diffEnd = this.SelectedPoints[1].ClosestPointOnObject - this.SelectedPoints[0].ClosestPointOnObject;
							this.SelectedPoints[0].AddAux(this.SelectedPoints[0].ClosestPointOnObject - 100*diffEnd);
							this.SelectedPoints[0].AddAux(this.SelectedPoints[0].ClosestPointOnObject);
							this.SelectedPoints[0].AddAux(this.SelectedPoints[1].ClosestPointOnObject);
							this.SelectedPoints[0].AddAux(this.SelectedPoints[1].ClosestPointOnObject + 100*diffEnd);
						}
					}
				}
				// Vertex alignment runs only if no snap set didSnap. Candidates are the end face's
				// vertices, or else every lamina or wire vertex of the control mesh, plus
				// orientingFace's vertices. Vertices of the start pick and of the end edge are
				// excluded.
				if (this.createPolyEdgeCommand.ViewportVertexAlignmentSnapping && didSnap == false){
					//check horz and vert in the screen plane
					IwVector3d currentDir = this.SelectedPoints[1].ClosestPointOnObject - this.SelectedPoints[0].ClosestPointOnObject;
					IwVector3d projectedToScreenDir = currentDir.ProjectToPlane(screenPlacement.ZAxis);
					if (projectedToScreenDir.LengthSquared() > IwConstants.IW_RESABS*IwConstants.IW_RESABS){
						IwTArray<IwPolyVertex> allVertices = new IwTArray<IwPolyVertex>();
						IwPolyFace hitFace = this.SelectedPoints[1].SubObjectHit as IwPolyFace;
						if (hitFace != null){
							hitFace.GetPolyVertices(allVertices);
						} else {
							foreach (IwPolyVertex vert in this.SubDExec.ControlMesh.GetPolyVertices()){
								if (vert.IsLaminaVertex() || vert.IsWireVertex()){
									allVertices.Add(vert);
								}
							}
						}
						if (orientingFace != null){
							orientingFace.GetPolyVertices(allVertices);
						}
						IwTArray<IwPolyVertex> overWorkedVertex = new IwTArray<IwPolyVertex>();
						if (startVertexHit != null){
							overWorkedVertex.Add(startVertexHit);
						}
						if (startEdgeHit != null){
							overWorkedVertex.Add(startEdgeHit.StartVertex);
							overWorkedVertex.Add(startEdgeHit.EndVertex);
						}
						if (endEdgeHit != null){
							overWorkedVertex.Add(endEdgeHit.StartVertex);
							overWorkedVertex.Add(endEdgeHit.EndVertex);
						}
						// Sentinel distance; the nearest accepted candidate on screen replaces it,
						// and the end point moves only if some candidate was accepted.
						double toBeat = 1.7976931348623158e+307;
						IwVector3d closestPoint = this.SelectedPoints[1].ClosestPointOnObject;
						foreach (IwPolyVertex vert in allVertices){
							if(!overWorkedVertex.DoesContainElement(vert)){
								IwVector3d orig = vert.Point - this.SelectedPoints[1].ClosestPointOnObject;
								IwVector3d projOrig = orig.ProjectToPlane(screenPlacement.ZAxis);
								double projDist = projOrig.Length();
								IwPolyEdge hitEdge = this.SelectedPoints[1].SubObjectHit as IwPolyEdge;
								if (projDist > IwConstants.IW_RESABS){
									// The tolerance scales with the ratio of segment length to
									// candidate distance. Example: a segment of length 10, a
									// vertex 40 away and a tolerance of 5 give 1.25 degrees, so
									// farther vertices need tighter alignment.
									double angToUse = Math.Min(this.createPolyEdgeCommand.SnappingAngleDeg,tempAngleToUse*dirOfLine.Length()/projDist);
									double angleFromX = projOrig.AngleBetweenInDegrees(screenPlacement.XAxis);
									if (angleFromX > 90){
										angleFromX = 180 - angleFromX;
									}
									double angleFromY = projOrig.AngleBetweenInDegrees(screenPlacement.YAxis);
									if (angleFromY > 90){
										angleFromY = 180 - angleFromY;
									}
									double angleToPerp = 90 - projectedToScreenDir.AngleBetweenInDegrees(projOrig);
									IwVector3d anotherDirection = new IwVector3d(0,0,0);
									IwVector3d pointOnLine = vert.Point;
									// A vertex lying nearly level on screen uses screen Y as the
									// plane normal, so the end moves to the vertex's screen
									// height. A nearly vertical one uses X. With perpendicular
									// snapping on, the segment direction or the end edge direction
									// is used instead.
									if (angleFromX < angToUse){
										anotherDirection = screenPlacement.YAxis;
									} else if (angleFromY < angToUse){
										anotherDirection = screenPlacement.XAxis;
									} else if (Math.Abs(angleToPerp) < angToUse && this.createPolyEdgeCommand.ViewportPurpendicularSnapping){
										anotherDirection = projectedToScreenDir;
										if (hitEdge != null){
											IwVector3d vectForEdge = hitEdge.CCWVector;
											anotherDirection = vectForEdge.ProjectToPlane(screenPlacement.ZAxis);//projection screen procedure
										}
									}
									if (anotherDirection.LengthSquared() > IwConstants.IW_RESABS*IwConstants.IW_RESABS){
										anotherDirection.Unitize();
										if (hitEdge != null){//project onto line
											double anotherCoord = 0;
											bool aNull = false;
											if (hitEdge.IntersectPlane(vert.Point,anotherDirection,out anotherCoord,out aNull) && aNull == false && projDist < toBeat){
												toBeat = projDist;
												closestPoint = hitEdge.Evaluate(anotherCoord);
												this.SelectedPoints[1].ClearAux();
												this.SelectedPoints[1].AddAux(vert.Point);
												this.SelectedPoints[1].AddAux(closestPoint);
												didSnap = true;
											}
										}else if (hitFace != null){//project onto plane
											// Off an edge, the end slides along the segment line
											// onto the vertex plane. This is accepted only when
											// the line parameter lies between 0.9 and 1.1, so the
											// end moves by at most a tenth of the segment length.
											if (IwGeometryUtilities.LinePlaneIntersect(this.SelectedPoints[0].ClosestPointOnObject,currentDir,pointOnLine,anotherDirection,out double coordIntersect1,out bool intersected)  && intersected == false){
												IwVector3d clope = this.SelectedPoints[0].ClosestPointOnObject + coordIntersect1*currentDir;
												if (coordIntersect1 > 0.9 && coordIntersect1 < 1.1 && projDist < toBeat){
													toBeat = projDist;
													closestPoint = clope;
													this.SelectedPoints[1].ClearAux();
													this.SelectedPoints[1].AddAux(vert.Point);
													this.SelectedPoints[1].AddAux(closestPoint);
												}
                                            }
                                        }else{//project onto line
											if (IwGeometryUtilities.LinePlaneIntersect(this.SelectedPoints[0].ClosestPointOnObject,currentDir,pointOnLine,anotherDirection,out double coordIntersect1,out bool intersected) && intersected == false){
												IwVector3d clope = this.SelectedPoints[0].ClosestPointOnObject + coordIntersect1*currentDir;
												if (coordIntersect1 > 0.9 && coordIntersect1 < 1.1 && projDist < toBeat){
													toBeat = projDist;
													closestPoint = clope;
													this.SelectedPoints[1].ClearAux();
													this.SelectedPoints[1].AddAux(vert.Point);
													this.SelectedPoints[1].AddAux(closestPoint);
												}
                                            }
                                        }
                                    }
								}
							}
						}
						if (toBeat < 1.7976931348623158e+307){
							this.SelectedPoints[1].ClosestPointOnObject = closestPoint;
						}
					}
				}
			}
		}
		//everything above is a snap to screen space view, have to finish snap to other objects here
		this.AxisSnapped = false;
		// Model-axis snap. asin(|x| / length) is the segment's angle off the YZ plane, and any
		// component that is small but nonzero is zeroed. Example: with a 5-degree tolerance,
		// (0.05, 0, 1) gives about 2.86 degrees, so x becomes 0 and y, already 0, is left alone.
		// If both points coincide, the angles are NaN and no test passes.
		if (this.createPolyEdgeCommand.AxisSnapping && this.SelectedPoints.Size == 2 && !(this.SelectedPoints[1].SubObjectHit is IwPolyVertex)){
			IwVector3d temporary = this.SelectedPoints[1].ClosestPointOnObject - this.SelectedPoints[0].ClosestPointOnObject;
			double totalD = temporary.Length();
			double theAngleBoy = IwMath.RadiansToDegrees(Math.Asin(Math.Abs(temporary.x)/totalD));
			double theAngleBoy2 = IwMath.RadiansToDegrees(Math.Asin(Math.Abs(temporary.y)/totalD));
			double theAngleBoy3 = IwMath.RadiansToDegrees(Math.Asin(Math.Abs(temporary.z)/totalD));
			if (theAngleBoy > 1e-6 && theAngleBoy < this.createPolyEdgeCommand.SnappingAngleDeg){
				this.AxisSnapped = true;
				temporary.x = 0;
			}
			if (theAngleBoy2 > 1e-6 && theAngleBoy2 < this.createPolyEdgeCommand.SnappingAngleDeg){
				this.AxisSnapped = true;
				temporary.y = 0;
			}
			if (theAngleBoy3 > 1e-6 && theAngleBoy3 < this.createPolyEdgeCommand.SnappingAngleDeg){
				this.AxisSnapped = true;
				temporary.z = 0;
			}
			if (AxisSnapped && this.SelectedPoints[1].SubObjectHit is IwPolyEdge){//on edge find and pull away
				IwPolyEdge edgeToSnap = this.SelectedPoints[1].SubObjectHit as IwPolyEdge;
				double a0 = 0;
				double a1 = 0;
				// The snapped ray from the start is met with the end edge. The result is accepted
				// only ahead of the start (a0 > 0) and within StartPoint + a1 times CCWVector for
				// a1 between 0 and 1, and only when it lies more than 100 tolerances from the
				// start.
				IwGeometryUtilities.LineLineClosestPoint(this.SelectedPoints[0].ClosestPointOnObject,temporary,edgeToSnap.StartPoint,edgeToSnap.CCWVector,out a0,out a1);
				IwVector3d temporary1 = new IwVector3d();
				if (a0 > 0 && a1 >= 0 && a1 <= 1){
					edgeToSnap.EvaluatePoint(a1,out temporary1);
					double maximumChangeInLocation = edgeToSnap.Tolerance*100;
					if (temporary1.DistanceBetween(this.SelectedPoints[0].ClosestPointOnObject) > maximumChangeInLocation){
						this.SelectedPoints[1].ClosestPointOnObject = temporary1;
					}
				}
			} else if (AxisSnapped){
				this.SelectedPoints[1].ClosestPointOnObject = this.SelectedPoints[0].ClosestPointOnObject + temporary;
			}
		}
		this.AngleSnapEdge = null;
		// Angle-increment snap, used only for increments above 0.75 degrees. Example: an increment
		// of 45 gives 45, 90, and so on up to 360, eight values; an increment of 100 gives 100,
		// 200, 300 and 400. Zero is not in the list, but 360 is.
		if (this.createPolyEdgeCommand.AngleSnapping && this.createPolyEdgeCommand.AngleSnappingIncrementDeg > 0.75 && this.SelectedPoints.Size == 2 && !(this.SelectedPoints[1].SubObjectHit is IwPolyVertex)){
			IwTArray<double> angleSnapParameters = new IwTArray<double>();
			angleSnapParameters.Add(this.createPolyEdgeCommand.AngleSnappingIncrementDeg);
			while (angleSnapParameters.LastElement < 360){
				angleSnapParameters.Add(angleSnapParameters.LastElement + this.createPolyEdgeCommand.AngleSnappingIncrementDeg);
			}
			IwPolyVertex firstVertHit = this.SelectedPoints[0].SubObjectHit as IwPolyVertex;
			IwVector3d currentDir = this.SelectedPoints[1].ClosestPointOnObject - this.SelectedPoints[0].ClosestPointOnObject;
			double smallestHitPlaneAngleForNonOrigin = 1.7976931348623158e+307;
			// For each edge leaving the start vertex, the angle from the edge to the segment is
			// measured about their cross product and mapped into 0 to 360. The nearest increment
			// within SnappingAngleDeg sets the end to the edge direction, scaled to the segment
			// length and rotated by that increment.
			if (firstVertHit != null){//check vectors from vert
				IwTArray<IwPolyEdge> relativeStartingEdges = new IwTArray<IwPolyEdge>();
				firstVertHit.GetStartingPolyEdges(relativeStartingEdges);
				foreach (IwPolyEdge edge in relativeStartingEdges){
					IwVector3d xyVector = edge.CCWVector;
					IwVector3d crossProductVect = xyVector*currentDir;
					double angleSnapToUse = 0;
					// When the edge and the segment are parallel, the cross product is degenerate.
					// The best angle is then still recorded, but no point is moved and no snap
					// edge is set.
					if (crossProductVect.LengthSquared() < IwConstants.IW_RESABS*IwConstants.IW_RESABS){
						if(xyVector.Dot(currentDir) > 1){
							angleSnapToUse = 0;
						} else {
							angleSnapToUse = 180;
						}
                    }else{
						crossProductVect.Unitize();
						angleSnapToUse = crossProductVect.CCWAngleBetweenInDegrees(xyVector,currentDir);
						if (angleSnapToUse < 0){
							angleSnapToUse = 360 + angleSnapToUse;
						}
                    }
					IwVector3d modelUnitParallel = new IwVector3d();
					modelUnitParallel = xyVector;
					modelUnitParallel.Unitize();
					modelUnitParallel *= currentDir.Length();
					foreach (double refAngle in angleSnapParameters){
						double angleForPoint = Math.Abs(refAngle - angleSnapToUse);
						if (angleForPoint < this.createPolyEdgeCommand.SnappingAngleDeg && angleForPoint < smallestHitPlaneAngleForNonOrigin) {
							smallestHitPlaneAngleForNonOrigin = angleForPoint;	
							IwAxis2Placement placement = new IwAxis2Placement(false);
							if (crossProductVect.LengthSquared() > IwMath.IW_RESABS*IwMath.IW_RESABS){
								placement.RotateAboutAxisDegrees(refAngle,crossProductVect);
								IwVector3d rotatedVector = placement.TransformVector(modelUnitParallel);
								this.SelectedPoints[1].ClosestPointOnObject = this.SelectedPoints[0].ClosestPointOnObject + rotatedVector;
								this.AngleSnapEdge = edge;
							}
						}
					}
				}
			}
			// The same measurement is made against the end edge, and the rotated ray is
			// intersected with that edge. The best-angle variable is shared with the vertex pass,
			// so only a closer angle overrides the earlier result.
			IwPolyEdge edgeHit = this.SelectedPoints[1].SubObjectHit as IwPolyEdge;//need to find best angle to opposite end on edge
			if (edgeHit != null){//more checking for hit edges
				IwVector3d xyVector = edgeHit.CCWVector;
				IwVector3d crossProductVect = xyVector*currentDir;
				double angleSnapToUse = 0;
				if (crossProductVect.LengthSquared() < IwConstants.IW_RESABS*IwConstants.IW_RESABS){
					if(xyVector.Dot(currentDir) > 1){
						angleSnapToUse = 0;
					} else {
						angleSnapToUse = 180;
					}
				}else{
					crossProductVect.Unitize();
					angleSnapToUse = crossProductVect.CCWAngleBetweenInDegrees(xyVector,currentDir);
					if (angleSnapToUse < 0){
						angleSnapToUse = 360 + angleSnapToUse;
					}
				}
				IwVector3d modelUnitParallel = new IwVector3d();
				modelUnitParallel = xyVector;
				modelUnitParallel.Unitize();
				modelUnitParallel *= currentDir.Length();
				foreach (double refAngle in angleSnapParameters){
					double angleForPoint = Math.Abs(refAngle - angleSnapToUse);
					if (angleForPoint < this.createPolyEdgeCommand.SnappingAngleDeg && angleForPoint < smallestHitPlaneAngleForNonOrigin) {
						smallestHitPlaneAngleForNonOrigin = angleForPoint;	
						IwAxis2Placement placement = new IwAxis2Placement(false);
						if (crossProductVect.LengthSquared() > IwMath.IW_RESABS*IwMath.IW_RESABS){
							placement.RotateAboutAxisDegrees(refAngle,crossProductVect);
							IwVector3d rotatedVector = placement.TransformVector(modelUnitParallel);
							double d0 = 0;
							double d1 = 0;
							IwGeometryUtilities.LineLineClosestPoint(this.SelectedPoints[0].ClosestPointOnObject,rotatedVector,edgeHit.StartPoint,edgeHit.CCWVector,out d0,out d1);
							IwVector3d testVec = new IwVector3d();
							if (d0 > 0 && d1 >= 0 && d1 <= 1){
								edgeHit.EvaluatePoint(d1,out testVec);
								this.SelectedPoints[1].ClosestPointOnObject = testVec;
								this.AngleSnapEdge = edgeHit;
							}
						}
					}
				}
			}
		}
		this.ParallelSnapEdge = null;
		this.ParallelAndPerpendicular = false;
		// Parallel-edge snap, used only when the end point hits no sub-object and the start is on
		// a vertex. It scans edges two steps away from the start vertex, skipping the first edge
		// itself and its radial, and keeps the one most nearly parallel to the segment within
		// SnappingAngleDeg.
		if (this.createPolyEdgeCommand.ParallelSnapping && this.SelectedPoints.Size == 2 && this.SelectedPoints[1].SubObjectHit == null){
			IwPolyVertex firstVertHit = this.SelectedPoints[0].SubObjectHit as IwPolyVertex;
			if (firstVertHit != null){
				IwVector3d firstPoint = this.SelectedPoints[0].ClosestPointOnObject;
				IwVector3d currentDir = this.SelectedPoints[1].ClosestPointOnObject - this.SelectedPoints[0].ClosestPointOnObject;
				IwTArray<IwPolyEdge> startOffs = new IwTArray<IwPolyEdge>();
				IwTArray<IwPolyEdge> endOffs = new IwTArray<IwPolyEdge>();
				firstVertHit.GetStartingPolyEdges(startOffs);
				double closestSmallest = 1.7976931348623158e+307;
				foreach (IwPolyEdge startOff in startOffs){
					startOff.EndVertex.GetStartingPolyEdges(endOffs);
					foreach (IwPolyEdge endOff in endOffs){
						if (endOff != startOff && endOff != startOff.Radial){
							IwGeometryUtilities.LineClosestPoint(firstPoint,currentDir,startOff.StartPoint,out double thisD1);
							IwGeometryUtilities.LineClosestPoint(firstPoint,currentDir,startOff.EndPoint,out double thisD2);
							if (thisD1 >= 0 || thisD2 >= 0){
								if (thisD1 <= 1 || thisD2 <= 1){
									IwVector3d dirOfEnd = endOff.CCWVector;
									double ptP = dirOfEnd.AngleBetweenInDegrees(currentDir);
									if (ptP < this.createPolyEdgeCommand.SnappingAngleDeg && ptP < closestSmallest){
										closestSmallest = ptP;
										this.ParallelSnapEdge = endOff;
									}
								}
							}
						}
					}
				}
				// The end is set to the start plus the snap edge's unit direction scaled to the
				// segment length. If the line from there to the snap edge's end vertex is nearly
				// perpendicular to it, the end is pulled to the foot of that perpendicular, and
				// the blue guide endpoints are stored for Render.
				if (this.ParallelSnapEdge != null){
					IwVector3d perp = this.ParallelSnapEdge.CCWVector;
					perp.Unitize();
					perp *= currentDir.Length();
					IwVector3d perpToObserve = firstPoint + perp;
					IwVector3d oppEndPoint = this.ParallelSnapEdge.EndPoint;
					if (Math.Abs((perpToObserve - oppEndPoint).AngleBetweenInDegrees(perp) - 90) < this.createPolyEdgeCommand.SnappingAngleDeg){
						IwGeometryUtilities.LineClosestPoint(firstPoint,perp,oppEndPoint,out double oppD1);
						perpToObserve = firstPoint + oppD1*perp;
						this.ParallelAndPerpendicular = true;
						this.ParallelPerpLineStart = perpToObserve;
						this.ParallelPerpLineEnd = oppEndPoint;
					}
					this.SelectedPoints[1].ClosestPointOnObject = perpToObserve;
				}
			}
		}
		this.ClearAlternateSelections(this.SubDObject);
		Global.RepaintAllViews();
	}
	/// <summary>
	/// Switching cursor mode on makes the next mouse move hover a start point. Without a working
	/// command, the single selected construction plane, if there is one, becomes active and a fresh
	/// CreatePolyEdgeCmd is made for this mesh.
	/// </summary>
	public override void BeginMode (CommandWithParameters workingCommand){
		this.moveCursorMode = true;
		this.PreviousSelectedPoints.ReSet();
		// The working command goes through two as casts, so a command of any other type ends up as
		// a null template.
		this.CurrentCommand = workingCommand as AbstractSubObjectCommand;
		if (workingCommand == null){
			VPGAConstructionPlane temporary = Global.OpenContext.ObjectExec.GetSingleSelectedCplaneObject();
			if (temporary != null){
				Global.OpenContext.ActiveConstructionPlane = temporary;
			}
			this.CurrentCommand = new CreatePolyEdgeCmd(base.SubDExec){
			};
		}
		GlobalCore.UICallback.SetPropertyGridObject(this.CurrentCommand);
		// When resuming from a CreatePolyEdgeCmd, an existing first point is re-anchored on that
		// command's end point, converted from node to world space, and on its new end vertex.
		// Otherwise the string starts fresh, waiting for a first click.
		CreatePolyEdgeCmd loadCommand = workingCommand as CreatePolyEdgeCmd;
		if (loadCommand != null){
			if (SelectedPoints.Size > 0){
				SelectedPoints[0].ClosestPointOnObject = this.SubDObject.PointInWorldSpace(loadCommand.EndPoint);
				SelectedPoints[0].SubObjectHit = loadCommand.m_newEndVertex;
			}
		} else {
			SelectedPoints.ReSet();
			FirstPoint = true;
		}
		// The edge list is cleared even when resuming, so Backspace and cleanup only reach edges
		// sent after this call.
		polyEdgeCommands.ReSet();
		// When a selection exists, a new empty selection of the same type is created and sent as a
		// command.
		if (this.SubDExec.CurrentSelection != null){
			AbstractTopologySelection selection = AbstractTopologySelection.CreateSelection(this.SubDExec, SubDExec.CurrentSelection.SelectionType);
			new SelectionCmd(this.SubDExec,selection).Send();
		}
		Global.RepaintAllViews();
	}
	/// <summary>
	/// Undoes every recorded edge except the first and discards redo entries after each step.
	/// Example: with four edges, three are undone and one record remains.
	/// </summary>
	public override void UndoMultiCommandCommandMode(){
		while(polyEdgeCommands.Size > 1){
			this.SubDObject.SubDExec.Undo(CommandStack.StackChangeType.MoveBack);
			polyEdgeCommands.RemoveLast();
            SubDObject.SubDExec.CommandStack.RemoveAllRedoCommands();
		}
	}
	/// <summary>
	/// Wires are first generated on lamina regions, so the cleanup check that follows sees the
	/// resulting mesh. The property grid then goes back to the object.
	/// </summary>
	public override void EndMode(bool cancelCommand = false){
		this.SubDObject.SubDExec.ControlMesh.CreateWireEdgesOnLaminas();
		this.CleanupPolyEdgeCommands();
		GlobalCore.UICallback.SetPropertyGridObject(SubDObject);
	}
	/// <summary>
	/// If wire edges remain, the most recent edges are undone one at a time until none remain or
	/// the list runs out. Redo entries are discarded after each undo, so undone edges cannot be
	/// redone. The list is cleared in every case.
	/// </summary>
	private void CleanupPolyEdgeCommands(){
		if (this.SubDObject.SubDExec.ControlMesh.HaveWireEdges()){
			GlobalCore.UICallback.DisplayError("Orphaned Edges Detected.  We will undo your edge creations until they are gone.");
			while(this.SubDObject.SubDExec.ControlMesh.HaveWireEdges() && polyEdgeCommands.Size > 0){
                SubDObject.Undo();
				polyEdgeCommands.RemoveLast();
                SubDObject.SubDExec.CommandStack.RemoveAllRedoCommands();
			}
		}
		polyEdgeCommands.ReSet();
	}
	public override void PauseMode (){
	}
}
