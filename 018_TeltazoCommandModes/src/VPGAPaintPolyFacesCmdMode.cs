/*
 * Turns a mouse stroke dragged across a subdivision control mesh into a strip of new polygon
 * faces. MouseDown starts a stroke from a picked edge or face. MouseMove adds snapped points,
 * trims points where the stroke turns back, and clips the stroke where it meets lamina edges. It
 * then fits sketchCurve through the points and rebuilds the chain of face builders held in
 * createPolyFaceCommand. MouseUp sends a copy of that command, records it in polyFacesCommands for
 * UndoMultiCommandCommandMode, and clears the stroke. BeginMode must create createPolyFaceCommand
 * before the mouse handlers, Draw and Render run, since all of them use it without a null check.
 */
using Avalonia.Media;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using static Teltazo.VPGATopLevelObjects.NativeMethods;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;





#nullable enable
namespace Teltazo.CommandModes {
	/// <summary>
	/// Sticky command mode that stores its stroke in the inherited SelectedPoints list. The working
	/// command's faceBuilders chain is rebuilt from scratch on every left-button move and consumed
	/// on mouse up.
	/// </summary>
	public class VPGAPaintPolyFacesCmdMode : VPGASubDPointCollectionCmdMode {
		public bool SketchingMode = false;
		/// <summary>
		/// Curve fitted through the deduplicated stroke points in MouseMove and drawn in red by
		/// Draw. It is disposed and replaced on every fit, and disposed when a stroke is committed.
		/// </summary>
		public IwBSplineCurve? sketchCurve = null;
		/// <summary>
		/// Working command whose faceBuilders describe the pending faces. It is also exposed as
		/// CurrentCommand.
		/// </summary>
		public CreatePolyFaceCmd? createPolyFaceCommand = null;
		/// <summary>
		/// One copy per committed stroke, added by SendPointCollectionCommand. BeginMode and
		/// EndMode empty it, and UndoMultiCommandCommandMode uses its size as the number of sends
		/// to roll back.
		/// </summary>
		public IwTArray<CreatePolyFaceCmd> polyFacesCommands = new IwTArray<CreatePolyFaceCmd>();
		public VPGAPaintPolyFacesCmdMode() {
			zeroSelectedPointsPrompt = "Paint Faces:\nClick and Hold Starting Edge/Face of Face and Drag";
			oneSelectedPointsPrompt = "Paint Faces:\nDrag Mouse to Create Faces";
			twoSelectedPointsPrompt = "Paint Faces:\nLift Mouse Button to Finish";
		}
		public override CommandWithParameters? CurrentCommand {
			get {
				return createPolyFaceCommand;
			}
			set {
				// The `as` cast means assigning any command that is not a CreatePolyFaceCmd leaves
				// the working command null.
				createPolyFaceCommand = value as CreatePolyFaceCmd;
			}
		}
		public override string GetTypeName() { return "Paint Faces"; }
		public override Uri GetURI() { return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_PaintFaces_24.png"); }
		public override string ToString() => $"Create Faces";
		/// <summary>
		/// Sends only when the stroke has two or more points, and returns success either way. A
		/// copy is sent so the working command can keep being reused: its builders are cleared
		/// right after the send, ready for the next stroke.
		/// </summary>
		public override IwStatus SendPointCollectionCommand() {
			if(SelectedPoints.Size >= 2) {
				// Set on the working command before it is copied.
				createPolyFaceCommand.AbsExec = SubDExec;
				CreatePolyFaceCmd? polyFaceCmd = createPolyFaceCommand.Copy() as CreatePolyFaceCmd;
				polyFaceCmd?.Send();
				polyFacesCommands.Add(polyFaceCmd);
				// Without this reset, Draw, Render and the next send would still see the faces
				// that were just committed.
				createPolyFaceCommand.faceBuilders.ReSet();
			}
			return IwStatus.IW_SUCCESS;
		}
		/// <summary>
		/// Reported through HasCommandFocusLocked. MouseDown always ends with it true, and MouseUp
		/// clears it at its start.
		/// </summary>
		private bool CommandFocusLocked { get; set; }
		public override bool HasCommandFocusLocked() {
			return CommandFocusLocked;
		}
		public override bool IsStickyCommand() {
			return true;
		}
		/// <summary>
		/// Immediate-mode preview. Builder edges are drawn in blue, with the two closing sides
		/// added only for builders that validate. The sketch curve is drawn in red and the picked
		/// points in yellow.
		/// </summary>
		public override void Draw() {
			if(SelectedPoints.Size > 1) {
				foreach(IwFaceBuildDescriptor e in createPolyFaceCommand.faceBuilders) {
					Gfx.Blue();
					Gfx.DrawLine(e.left.StartPoint, e.left.EndPoint);
					Gfx.DrawLine(e.right.StartPoint, e.right.EndPoint);
					// Validation also runs while drawing, so ValidFace reflects the builder's
					// current state only after this call, and the builder's orientation may be
					// adjusted here.
					e.FixOrientationsAndValidate(SubDObject.SubDExec.ControlMesh);
					if(e.ValidFace == true) {
						Gfx.DrawLine(e.left.EndPoint, e.right.StartPoint);
						Gfx.DrawLine(e.right.EndPoint, e.left.StartPoint);
					}else {
						Console.WriteLine("Invalid Face");
					}
				}
				// With exactly three points and no drag in progress, the segment between the last
				// two points is drawn and the second-to-last point is marked.
				if(SelectedPoints.Size == 3 && DraggingMouse == false) {
					Gfx.DrawLine(SelectedPoints.LastElement.ClosestPointOnObject, SelectedPoints.NextToLastElement.ClosestPointOnObject);
					Gfx.DrawPoint(SelectedPoints.NextToLastElement.ClosestPointOnObject);
				}
			}
			if(sketchCurve != null) {
				Gfx.Red();
				IwTArray<IwVector3d> sketchPnts = new IwTArray<IwVector3d>();
				// Tessellates over the curve's whole natural interval into a polyline.
				sketchCurve.Tessellate(sketchCurve.NaturalInterval,0,5,3,null,sketchPnts);
				Gfx.DrawPolyLine(sketchPnts);
			}
			Gfx.Yellow();
			foreach(IwSelectedPoint selPnt in SelectedPoints) {
				Gfx.DrawPoint(selPnt.ClosestPointOnObject);
			}
		}
		/// <summary>
		/// Screen-space counterpart of Draw using platform edge thickness and vertex size. Help
		/// text is always drawn first.
		/// </summary>
		public override void Render(Viewport viewport) {
			Viewport.DrawHelpStringsOnScreen(new string[] { "Right Click to Accept" }, 5, 30, Global.PlatformSettings.TextColor);
			// In move mode, only the temporary move point, the last stroke point and the line
			// between them are drawn. The method then returns before the builder preview and
			// base.Render.
			if(s_InMoveMode == true && s_TempMovePoint != null) {
				Viewport.DrawStringOnScreen("Move Mode", 20 + s_TempMovePoint.ScreenX, 25 + s_TempMovePoint.ScreenY, Global.PlatformSettings.TextColor, 16, ViewportFontStyle.Regular);
				viewport.DrawScreenSpacePoint(s_TempMovePoint.ClosestPointOnObject,Global.PlatformSettings.VertexSizePixels + 3, ConvertColors.IwColorFromWMColor(Colors.Red), true);
				viewport.DrawScreenSpacePoint(SelectedPoints.LastElement.ClosestPointOnObject, Global.PlatformSettings.VertexSizePixels + 3, ConvertColors.IwColorFromWMColor(Colors.LightGray), true);
				if(SelectedPoints.Size > 0) {
					viewport.DrawScreenSpaceLine(s_TempMovePoint.ClosestPointOnObject, SelectedPoints.LastElement.ClosestPointOnObject, 1, ConvertColors.IwColorFromWMColor(Colors.LightGray), true);
				}
				return;
			}
			// The two lists are parallel: entry k of startingList and entry k of endingList form
			// one segment. This lets every builder edge go out in a single DrawScreenSpaceLines
			// call, with the closing sides included only for valid faces.
			if(SelectedPoints.Size > 1) {
				IwTArray<IwVector3d> startingList = new IwTArray<IwVector3d>();
				IwTArray<IwVector3d> endingList = new IwTArray<IwVector3d>();
				foreach(IwFaceBuildDescriptor e in createPolyFaceCommand.faceBuilders) {
					startingList.Add(e.left.StartPoint);
					endingList.Add(e.left.EndPoint);
					startingList.Add(e.right.StartPoint);
					endingList.Add(e.right.EndPoint);
					e.FixOrientationsAndValidate(SubDObject.SubDExec.ControlMesh);
					if(e.ValidFace == true) {
						startingList.Add(e.left.EndPoint);
						endingList.Add(e.right.StartPoint);
						startingList.Add(e.right.EndPoint);
						endingList.Add(e.left.StartPoint);
					}
				}
				viewport.DrawScreenSpaceLines(startingList, endingList, Global.PlatformSettings.EdgeThicknessPixels, ConvertColors.IwColorFromWMColor(Colors.Blue), true);
				if(SelectedPoints.Size == 3 && DraggingMouse == false) {
					viewport.DrawScreenSpaceLine(SelectedPoints.LastElement.ClosestPointOnObject, SelectedPoints.NextToLastElement.ClosestPointOnObject, Global.PlatformSettings.EdgeThicknessPixels, ConvertColors.IwColorFromWMColor(Colors.Blue), true);
					viewport.DrawScreenSpacePoint(SelectedPoints.NextToLastElement.ClosestPointOnObject, Global.PlatformSettings.VertexSizePixels + 2, ConvertColors.IwColorFromWMColor(Colors.Red), true);
				}
			}
			foreach(IwSelectedPoint? selPnt in SelectedPoints) {
				viewport.DrawScreenSpacePoint(selPnt.ClosestPointOnObject, Global.PlatformSettings.VertexSizePixels + 2, ConvertColors.IwColorFromWMColor(Colors.Red), true);
			}
			// The base class renders after this mode's overlays, except in move mode.
			base.Render(viewport);
		}
		/// <summary>
		/// Commits whatever stroke is pending, then returns the SubD object to a plain control-mesh
		/// view. That means level 0, edges shown, no highlight. Finally it pops this mode and
		/// repaints.
		/// </summary>
		public void FinishCommand() {
			SendPointCollectionCommand();
			SelectedPoints.ReSet();
			// IDs are regenerated after the send; the builders and the snapping methods below look
			// vertices and edges up through these ID mappers.
			SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();
			SubDObject.HideEdges = false;
			SubDObject.DisplayMode = SubDDisplayMode.SubDMesh;
			SubDObject.SubdivisionLevel = 0;
			SubDObject.HighlightSubDMesh = false;
			SubDObject.Invalidate(ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics);
			SelectedPoints.ReSet();
			Global.CommandModeController.PopCommandMode(false);
			Global.RepaintAllViews();
		}
		/// <summary>
		/// Starts a new stroke. Snap guides are cleared first, and a right click pops the mode
		/// without sending anything (MouseUp's right click calls Accept instead). Otherwise the
		/// stroke is emptied and one point is picked on existing faces or edges.
		/// </summary>
		public override void MouseDown(object? sender,IwMouseData mData) {
			ParallelSnapEdge = null;
			AngleSnapEdge = null;
			ParallelAndPerpendicular = false;
			AxisSnapped = false;
			CommandFocusLocked = false;
			IwMouseData e = mData;
			if(e.RightButton == true) {
				Global.CommandModeController.PopCommandMode(false);
				return;
			}
			// Each press forces edge and face snapping on and vertex snapping off, which
			// GetSubObjectFilter then turns into the pick filter used by MouseMove.
			createPolyFaceCommand.VertexSnapping = false;
			createPolyFaceCommand.EdgeSnapping = true;
			createPolyFaceCommand.FaceSnapping = true;
			// Every press begins from an empty stroke, so a stroke never continues across presses.
			SelectedPoints.ReSet();
			if(createPolyFaceCommand.faceBuilders.Size > 0) {
				IwFaceBuildDescriptor faceBuilder = createPolyFaceCommand.faceBuilders.LastElement;
			}
			IwSubObjectFilterType subObjFilter = IwSubObjectFilterType.Face;
			subObjFilter |= IwSubObjectFilterType.Edge;
			MouseIsDown = true;
			if(SelectedPoints.Size < 2) {
				// Cleared so the next MouseMove appends a second point rather than overwriting
				// this first one.
				FirstPoint = false;
				IwSelectionType selType = IwSelectionType.ExistingObjects;
				Global.ClearSelectionHits();
				IwSelectedPoint ssp = Selection.PickPoint(e.X, e.Y, subObjFilter, selType, Global.ActiveViewport);
				IwPolyFace? face = ssp.SubObjectHit as IwPolyFace;
				if(face != null) {
					PolyFaceSelection? faceSelection = (SubDObject.SubDExec.CurrentSelection as PolyFaceSelection);
					if(faceSelection != null) {
						if(faceSelection.IsSelected(face.UniqueId)) {
							CommandFocusLocked = true;
						}
					}
				} 
				// The trim runs with ssp only as a temporary candidate. With the emptied stroke it
				// has fewer than three points, so nothing is removed, and ssp is then added
				// explicitly.
				RemoveTraceBackPoints(ssp);
				SelectedPoints.Add(ssp);
				Global.RepaintAllViews();
			}
			CommandFocusLocked = true;
		}
		/// <summary>
		/// Removes points where the stroke turns back. The candidate is appended, then consecutive
		/// triples are scanned from the start. Whenever one turns by more than 60 degrees, the
		/// second-to-last point of the whole list (not the middle of that triple) is removed and
		/// the scan restarts. The finally block always takes the candidate back off. Example:
		/// stroke [A(0,0), B(1,0)] plus candidate C(1,1) turns 90 degrees, so B is removed, leaving
		/// [A, C]. The finally block then removes C, leaving [A].
		/// </summary>
		public void RemoveTraceBackPoints(IwSelectedPoint? selPnt) {
			if(selPnt != null) {
				SelectedPoints.Add(selPnt);
			}
			try {
				bool done = false;
				while(done == false) {
					done = true;
					for(int i = 2; i < SelectedPoints.Size; i++) {
						IwVector3d edgeV1 = SelectedPoints[i-1].ClosestPointOnObject - SelectedPoints[i-2].ClosestPointOnObject;
						IwVector3d edgeV2 = SelectedPoints[i].ClosestPointOnObject - SelectedPoints[i - 1].ClosestPointOnObject;
						// A segment whose squared length is at or below 1e-24 skips the angle
						// test, so repeated picks at one spot do not trigger removals.
						if(edgeV1.LengthSquared() > 1e-24 && edgeV2.LengthSquared() > 1e-24 && edgeV1.AngleBetweenInDegrees(edgeV2) > 60.0) {
							done = false;
							SelectedPoints.RemoveAt(SelectedPoints.Size-2);
							break;
						}else if(edgeV1.Dot(edgeV2) < 0.0) {
							done = false;
							SelectedPoints.RemoveAt(SelectedPoints.Size - 2);
							break;
						}
						
					}
				}
				// While the DbgHelp key is held and there are more than four points including the
				// candidate, interior points are moved onto a plane through the first point. That
				// plane's normal is built from the chord (second point minus last) and the first
				// point's unit view ray.
				if(NativeMethods.IsKeyDown(WindowsKey.DbgHelp) == true) {
					if(SelectedPoints.Size > 3) {
						IwVector3d p0 = SelectedPoints[0].ClosestPointOnObject;
						IwVector3d firstEdge = SelectedPoints[1].ClosestPointOnObject - SelectedPoints.LastElement.ClosestPointOnObject;
						IwVector3d v0 = SelectedPoints[0].RayVector;
						v0.Unitize();
						IwVector3d normal = firstEdge * v0;
						normal.Unitize();
						double dsiFirstEdge = firstEdge.Length();
						// Only indices 1 to Size-2 are moved, so the first point and the appended
						// candidate keep their positions.
						for(int i = 1; i < SelectedPoints.Size - 1; i++) {
							Teltazo.SolidsSharp.Core.IwGeometryUtilities.PointProjectToPlane(SelectedPoints[i].ClosestPointOnObject, p0, normal, out IwVector3d pc);
							if(SubDExec.ReferenceGeometry != null) { 
								double dist = 0.0;
								IwVector3d closestPnt = new IwVector3d();
								int closestCnt = 0;
								SubDExec.ReferenceGeometry.ClosestPoint(pc, dsiFirstEdge, out dist, out closestPnt, out closestCnt, SelectedPoints[i].RayVector);
							}
							SelectedPoints[i].ClosestPointOnObject = pc;
						}
					}
				}				
			} finally {
				// Runs even if the trimming throws, so callers never see the candidate left in
				// SelectedPoints.
				if(selPnt != null) {
					if(SelectedPoints.Size > 0) {
						SelectedPoints.RemoveLast();
					}
				}
			}
			
		}
		/// <summary>
		/// Ends a drag. A right click calls Accept. Otherwise, move mode is finished first. The
		/// stroke is then either given an extra pick or committed as faces. SelectedPoints is
		/// always emptied at the end, with FirstPoint set again.
		/// </summary>
		public override void MouseUp(object? sender, IwMouseData mData) {
			IwMouseData e = mData;
			CommandFocusLocked = false;
			if(e.RightButton == true) {
				Accept();
				return;
			}
			if(s_InMoveMode == true) {
				// In move mode, an edge-to-edge snap is sent only when both the last stroke point
				// and the temporary move point hit polygon edges. The mode is then left and the
				// current selection cleared.
				if(SelectedPoints.LastElement.SubObjectHit is IwPolyEdge startEdge) {
					if(s_TempMovePoint.SubObjectHit is IwPolyEdge endEdge) {
						SendSnapEdgeToEdgeCommand(startEdge, endEdge);
					}
				}
				s_InMoveMode = false;
				s_TempMovePoint = null;
				s_TransformCommand = null;
				SubDObject.SubDExec.CurrentSelection = null;
				// Same mapping as MouseMove: the viewport plane when sketching in the view plane,
				// otherwise the construction plane.
				IwProjectionPlaneType planeType = IwProjectionPlaneType.ViewportPlane;
				if(createPolyFaceCommand.SketchInViewPlane == false) {
					planeType = IwProjectionPlaneType.ConstructionPlane;
				}
				IwSelectionType selType = IwSelectionType.ExistingObjects;
				Global.ClearSelectionHits();
				if(SubDObject.ReferenceGeometry != null) {
					selType = IwSelectionType.ReferenceGeometry;
				}
				IwSelectedPoint ssp = new Selection(e.X, e.Y, planeType, selType, Global.ActiveViewport) {
					SubObjPickingFilter = GetSubObjectFilter(),
				}.PickAndSnap(SubDObject.SnappingParameters, SelectedPoints);
				// An empty stroke, or a single point not yet confirmed, gets ssp appended. In
				// every case the last slot is then overwritten, so ssp always ends up as the final
				// point.
				if(SelectedPoints.Size == 0) {
					SelectedPoints.Add(ssp);
				}else if(SelectedPoints.Size == 1 && FirstPoint == false) {
					SelectedPoints.Add(ssp);
				}
				SelectedPoints[SelectedPoints.Size - 1] = ssp;
			}
			if(SelectedPoints.Size > 1) {
				bool adjacentSnap = false;
				// True when the previous builder's right edge already starts or ends on something
				// snapped. The stroke can then be committed even though it does not end on an
				// edge.
				if(createPolyFaceCommand.faceBuilders.Size > 0) {
					IwFaceBuildDescriptor prevFaceBuilder = createPolyFaceCommand.faceBuilders.LastElement;
					if(prevFaceBuilder.right.Start.IsSnapped() || prevFaceBuilder.right.End.IsSnapped()) {
						adjacentSnap = true;
					}
				}
				IwSubObjectFilterType subObjFilter = IwSubObjectFilterType.AllSubObjectTypes;
				// A two-point stroke that ends off an edge, with no adjacent snap, is not
				// committed. Instead a third point is picked with every sub-object type allowed.
				if(SelectedPoints.Size == 2 && SelectedPoints.LastElement.SubObjectHit is not IwPolyEdge && adjacentSnap == false) {
					Global.ClearSelectionHits();
					IwSelectionType selType = IwSelectionType.ExistingObjects;
					if(SubDObject.ReferenceGeometry != null) {
						selType = IwSelectionType.ReferenceGeometry;
					}
					SelectedPoints.Add(Selection.PickPoint(e.X, e.Y, subObjFilter, selType, Global.ActiveViewport));
					Global.RepaintAllViews();
				}else if(SelectedPoints.Size >= 3 || SelectedPoints.LastElement.SubObjectHit is IwPolyEdge || (adjacentSnap == true)) {
					ClearAlternateSelections(SubDObject);
					SendPointCollectionCommand();
					SubDObject.Invalidate(ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics);
					// A full update of the display meshes, skipping the subdivision meshes, makes
					// the new faces appear at once.
					SubDModelViewManager.MeshUpdateOptions meshParms = new SubDModelViewManager.MeshUpdateOptions();
					meshParms.ForceFullUpdate = true;
					meshParms.UpdateSubdivisionMeshes = false;
					SubDObject.SubDModelViewManager.UpdateMeshes(SubDObject, meshParms);
					Global.RepaintAllViews();
					// Drops the leading points so the tail of the stroke remains for re-picking
					// the new first point below.
					if(SelectedPoints.Size >= 3) {
						SelectedPoints.RemoveAt(0, SelectedPoints.Size - 2);
					} else {
						SelectedPoints.RemoveAt(0, 1);
					}
					Global.ClearSelectionHits();
					IwSelectionType selType = IwSelectionType.ExistingObjects;
					if(SubDObject.ReferenceGeometry != null) {
						selType = IwSelectionType.ReferenceGeometry;
					}
					IwSelectedPoint? sp0 = SelectedPoints[0];
					IwProjectionPlaneType planeType = IwProjectionPlaneType.ConstructionPlane;
					if(createPolyFaceCommand.SketchInViewPlane == true) {
						planeType = IwProjectionPlaneType.ViewportPlane;
					}
					// Re-picks at the same screen position so the point snaps against the mesh
					// that now includes the new faces.
					SelectedPoints[0] = new Selection(sp0.ScreenX, sp0.ScreenY, planeType, selType, Global.ActiveViewport) {
						SubObjPickingFilter = GetSubObjectFilter(),
					}.PickAndSnap(SubDObject.SnappingParameters, SelectedPoints); // repick the starting point
					if(sketchCurve != null) {
						sketchCurve.Dispose();
						sketchCurve = null;
					}
				}
			}
			// Regardless of branch, the stroke is emptied and FirstPoint restored, so the next
			// MouseMove starts over with a single point.
			DraggingMouse = false;
			SelectedPoints.ReSet();
			FirstPoint = true;
		}
		/// <summary>
		/// Builds the pick filter from the command's three snapping flags, and returns None when
		/// all are off. With the settings MouseDown and BeginMode apply, the result is Edge | Face.
		/// </summary>
		public IwSubObjectFilterType GetSubObjectFilter() {
			IwSubObjectFilterType subObjFilter = IwSubObjectFilterType.None;
			if(createPolyFaceCommand.VertexSnapping == true) { subObjFilter |= IwSubObjectFilterType.Vertex; }
			if(createPolyFaceCommand.EdgeSnapping == true) { subObjFilter |= IwSubObjectFilterType.Edge; }
			if(createPolyFaceCommand.FaceSnapping == true) { subObjFilter |= IwSubObjectFilterType.Face; }
			return subObjFilter;
		}
		/// <summary>
		/// Walks SelectedPoints from startingIndexInFace, forward or backward, while the points
		/// stay on this control mesh, looking for where the stroke meets a lamina edge. On success
		/// it returns true with the edge, the parameter on it, and in firstOutsidePointIndex the
		/// neighbour of the hit point nearer the start index. Only a face start walks the list.
		/// When the walk runs off the list, the list is collapsed to a single point and false is
		/// returned. Otherwise a final test looks at the last valid point, or marches from face to
		/// face toward it.
		/// </summary>
		public bool FindCrossingEdge(int startingIndexInFace, bool forwardSearch, out int firstOutsidePointIndex, out IwPolyEdge? crossingEdge, out double edgeParameterOfCross) {
			firstOutsidePointIndex = startingIndexInFace;
			crossingEdge = null;
			edgeParameterOfCross = 0.0;
			// These early exits leave the defaults set above: firstOutsidePointIndex equal to the
			// start, no edge, and parameter 0.
			if(SelectedPoints[startingIndexInFace].SubObjectHit == null) { return false; }
			if(SelectedPoints[startingIndexInFace].IsOnThisMesh(SubDObject.SubDExec.ControlMesh) == false) { return false; }
			IwVector3d prevTestPoint = SelectedPoints[startingIndexInFace].ClosestPointOnObject;
			IwPolyFace? currentFace = SelectedPoints[startingIndexInFace].SubObjectHit as IwPolyFace;
			IwPolyEdge? currentEdge = SelectedPoints[startingIndexInFace].SubObjectHit as IwPolyEdge;
			IwPolyVertex? currentVertex = SelectedPoints[startingIndexInFace].SubObjectHit as IwPolyVertex;
			if(currentFace == null && currentEdge == null && currentVertex == null) { return false; } 
			int lastValidPointIndex = startingIndexInFace;
			// An edge or vertex start skips the walk and goes straight to the final tests with
			// lastValidPointIndex still at the start.
			if(currentFace != null) {
				if(forwardSearch == true) {
					lastValidPointIndex++;
					while(lastValidPointIndex < SelectedPoints.Size) {
						if(SelectedPoints[lastValidPointIndex].IsOnThisMesh(SubDObject.SubDExec.ControlMesh) == false) { break; }
						// On entering a different face, the segment between the previous and
						// current point is tested against the old face's edges. A lamina crossing
						// stops the walk and leaves crossingEdge set for the final tests;
						// otherwise the walk carries on in the new face.
						if(SelectedPoints[lastValidPointIndex].SubObjectHit is IwPolyFace newFace) {
							if(currentFace != null && newFace != currentFace) {
								if(FindSegmentCrossingPointOnFace(currentFace, SelectedPoints[lastValidPointIndex - 1].ClosestPointOnObject, SelectedPoints[lastValidPointIndex].ClosestPointOnObject, out crossingEdge, out edgeParameterOfCross) == true) {
									if(crossingEdge.IsLamina() == true) {
										break;
									}
								}
								currentFace = newFace;
							}
						}else if(SelectedPoints[lastValidPointIndex].SubObjectHit is IwPolyEdge newEdge) {
							if(newEdge.IsLamina() == true) {
								crossingEdge = newEdge;
							}
							if(newEdge.Radial != null) {
								if(newEdge.Radial.IsLamina() == true) {
									crossingEdge = newEdge.Radial;
								}
							}
							if(crossingEdge != null) {
								firstOutsidePointIndex = lastValidPointIndex - 1;
								crossingEdge = newEdge;
								newEdge.DropPoint(SelectedPoints[lastValidPointIndex].ClosestPointOnObject, out edgeParameterOfCross, out _);
								return true;
							}
						}else if(SelectedPoints[lastValidPointIndex].SubObjectHit is IwPolyVertex newVertex) {
							if(newVertex.IsLaminaVertex() == true) {
								IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
								newVertex.GetStartingPolyEdges(edges);
								foreach(IwPolyEdge edge in edges) {
									if(edge.IsLamina() == true) {
										crossingEdge = edge;
									}
									if(edge.Radial != null) {
										if(edge.Radial.IsLamina() == true) {
											crossingEdge = edge.Radial;
										}
									}
									if(crossingEdge != null) {
										firstOutsidePointIndex = lastValidPointIndex-1;
										crossingEdge = edge;
										crossingEdge.DropPoint(SelectedPoints[lastValidPointIndex].ClosestPointOnObject, out edgeParameterOfCross, out _);
										return true;
									}
								}
							}
						}else {
							break;
						}
						lastValidPointIndex++;
					}
					// The walk passed the last point without a crossing. The list becomes just its
					// last point. Example: P0 to P3 all on one face gives index 4, so
					// SelectedPoints becomes [P3].
					if(lastValidPointIndex >= SelectedPoints.Size) {
						SelectedPoints[0] = SelectedPoints.LastElement;
						SelectedPoints.SetSize(1);
						return false;
					}
					// The final face march below starts from the last point before the walk
					// stopped.
					prevTestPoint = SelectedPoints[lastValidPointIndex-1].ClosestPointOnObject;
				} else {
					// Mirror of the forward walk, stepping toward index 0. Here
					// firstOutsidePointIndex is the neighbour after the hit point.
					lastValidPointIndex--;
					while(lastValidPointIndex >= 0) {
						if(SelectedPoints[lastValidPointIndex].IsOnThisMesh(SubDObject.SubDExec.ControlMesh) == false) { break; }
						if(SelectedPoints[lastValidPointIndex].SubObjectHit is IwPolyFace newFace) {
							if(currentFace != null && newFace != currentFace) {
								if(FindSegmentCrossingPointOnFace(currentFace, SelectedPoints[lastValidPointIndex + 1].ClosestPointOnObject, SelectedPoints[lastValidPointIndex].ClosestPointOnObject, out crossingEdge, out edgeParameterOfCross) == true) {
									if(crossingEdge.IsLamina() == true) {
										break;
									}
								}
								currentFace = newFace;
							}
						}else if(SelectedPoints[lastValidPointIndex].SubObjectHit is IwPolyEdge newEdge) {
							if(newEdge.IsLamina() == true) {
								crossingEdge = newEdge;
							}
							if(newEdge.Radial != null) {
								if(newEdge.Radial.IsLamina() == true) {
									crossingEdge = newEdge.Radial;
								}
							}
							if(crossingEdge != null) {
								firstOutsidePointIndex = lastValidPointIndex + 1;
								// In this branch the edge found (possibly the radial) is reported
								// as it is, not reassigned to the edge that was hit.
								crossingEdge.DropPoint(SelectedPoints[lastValidPointIndex].ClosestPointOnObject, out edgeParameterOfCross, out _);
								return true;
							}
						}else if(SelectedPoints[lastValidPointIndex].SubObjectHit is IwPolyVertex newVertex) {
							if(newVertex.IsLaminaVertex() == true) {
								IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
								newVertex.GetStartingPolyEdges(edges);
								foreach(IwPolyEdge edge in edges) {
									if(edge.IsLamina() == true) {
										crossingEdge = edge;
									}
									if(edge.Radial != null) {
										if(edge.Radial.IsLamina() == true) {
											crossingEdge = edge.Radial;
										}
									}
									if(crossingEdge != null) {
										firstOutsidePointIndex = lastValidPointIndex + 1;
										crossingEdge = edge;
										crossingEdge.DropPoint(SelectedPoints[lastValidPointIndex].ClosestPointOnObject, out edgeParameterOfCross, out _);
										return true;
									}
								}
							}
						}else {
							break;
						}
						lastValidPointIndex--;
					}
					// Reaching index 0, including a break at index 0, counts as running off the
					// list. The list is cut to its first point.
					if(lastValidPointIndex <= 0) {
						SelectedPoints[0] = SelectedPoints.FirstElement;
						SelectedPoints.SetSize(1);
						return false;
					}
					prevTestPoint = SelectedPoints[lastValidPointIndex-1].ClosestPointOnObject;
				}
			}
			// If the last valid point sits on an edge of this mesh, the half of it bounding
			// currentFace is chosen (the edge itself or its radial). It is returned only if
			// lamina; firstOutsidePointIndex keeps its initial value.
			if(SelectedPoints[lastValidPointIndex].SubObjectHit is IwPolyEdge lastValidEdge) {
				if(lastValidEdge != null && lastValidEdge.PolyBrep == SubDObject.SubDExec.ControlMesh) {
					if(lastValidEdge.PolyFace == currentFace) {
						crossingEdge = lastValidEdge;
					}
					if(lastValidEdge.Radial != null && lastValidEdge.Radial.PolyFace == currentFace) {
						crossingEdge = lastValidEdge.Radial;
					}
					if(crossingEdge != null && crossingEdge.IsLamina() == true) {
						crossingEdge.DropPoint(SelectedPoints[lastValidPointIndex].ClosestPointOnObject, out edgeParameterOfCross, out _);
						return true;
					}
				} 
			}else if(currentFace != null && currentFace.PolyBrep == SubDObject.SubDExec.ControlMesh) {
				int counter = 0;
				while(FindSegmentCrossingPointOnFace(currentFace, prevTestPoint, SelectedPoints[lastValidPointIndex].ClosestPointOnObject, out crossingEdge, out edgeParameterOfCross) == true) {
					counter++;
					if(counter > 5) { return false; }
					prevTestPoint = crossingEdge.Evaluate(edgeParameterOfCross);
					if(crossingEdge.IsLamina() == true) {
						if(forwardSearch == true) {
							firstOutsidePointIndex = lastValidPointIndex - 1;
						} else {
							firstOutsidePointIndex = lastValidPointIndex + 1;
						}
						return true;
					}
					IwPolyEdge? radialEdge = crossingEdge.Radial;
					if(radialEdge == null) { return false; }
					currentFace = radialEdge.PolyFace;
				}
			}
			return false;
		}
		/// <summary>
		/// Tests the segment against every edge of the face using SegmentSegmentClosestPoint within
		/// that edge's tolerance. It keeps the candidate with the smallest distance. The parameter
		/// arrays have room for four results per edge.
		/// </summary>
		public bool FindSegmentCrossingPointOnFace(IwPolyFace face, IwVector3d startPnt, IwVector3d endPnt, out IwPolyEdge? crossingEdge, out double crossingEdgeParameter) {
			crossingEdge = null;
			crossingEdgeParameter = 0.0;
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			face.GetPolyEdges(edges);
			double minDistance = double.MaxValue;
			int crossPointCount = 0;
			double[] firstCrossXParam = new double[4];
			double[] firstCrossEdgeParam = new double[4];
			double[] dist = new double[4];
			foreach(IwPolyEdge edge in edges) {
				Teltazo.SolidsSharp.Core.IwGeometryUtilities.SegmentSegmentClosestPoint(startPnt, endPnt, edge.StartPoint, edge.EndPoint, edge.Tolerance, out crossPointCount, firstCrossXParam, firstCrossEdgeParam, dist);
				for(int ix = 0; ix < crossPointCount; ix++) {
					double distanceBetwen = dist[ix];
					if(distanceBetwen < minDistance) {
						// Candidates at or below ZeroTolerance along the segment are skipped. This
						// way a segment that starts on an edge, as it does in FindCrossingEdge's
						// face march after each crossing, does not report that same edge again.
						if(firstCrossXParam[ix] > IwMath.ZeroTolerance) {
							minDistance = distanceBetwen;
							crossingEdge = edge;
							crossingEdgeParameter = firstCrossEdgeParam[ix];
						}
					}
				}
			}
			if(crossingEdge != null) {
				return true;
			}
			return false;
		}
		/// <summary>
		/// Re-aims the right edge builder of faceBuilder onto a free edge next to where the left
		/// builder's ends touch the mesh. For each snapped end of the left builder (vertex or
		/// edge), it takes the non-manifold edge whose direction, projected into the reference
		/// plane, is closest to the left-end-to-opposite-right-end direction within
		/// SnappingAngleDeg. The right builder's end on that side is moved onto the edge, and the
		/// other end is pushed away from the pivot.
		/// </summary>
		public void SnapRightOntoAdjacentEdges(IwPolyBrep controlPoly, IwFaceBuildDescriptor faceBuilder, IwVector3d pivotPoint) {
			IwVector3d referenceNormal = faceBuilder.ReferenceSurfaceNormal;
			referenceNormal.Unitize();
			controlPoly.IDMappersGetPolyEdge(faceBuilder.left.ExistingEdge);
			IwPolyVertex? startVertex = controlPoly.IDMappersGetPolyVertex(faceBuilder.left.Start.VertexID);
			IwPolyVertex? endVertex = controlPoly.IDMappersGetPolyVertex(faceBuilder.left.End.VertexID);
			IwPolyEdge? startEdge = controlPoly.IDMappersGetPolyEdge(faceBuilder.left.Start.EdgeID); 
			IwPolyEdge? endEdge = controlPoly.IDMappersGetPolyEdge(faceBuilder.left.End.EdgeID);
			double snappingAngle = createPolyFaceCommand.SnappingAngleDeg;
			double edgeSnapCutoff = createPolyFaceCommand.AdjacentEdgeEndSnapPercentage / 100.0;
			IwEdgeBuildDescriptor newBuilder = faceBuilder.right;
			// Start side: the candidates are the starting edges of the vertex under the left
			// start, or the single edge it lies on.
			if(startVertex != null || startEdge != null) {
				IwVector3d refV = faceBuilder.right.EndPoint - faceBuilder.left.StartPoint;
				refV = refV.ProjectToPlane(referenceNormal);
				IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
				if(startVertex != null) {
					startVertex.GetStartingPolyEdges(edges);
				}else {
					edges.Add(startEdge);
				}
				// Initial minimum above any possible angle.
				double minAngle = 1.7976931348623158e+307;
				IwPolyEdge? minEdge = null;
				foreach(IwPolyEdge edge in edges) {
					if(edge.IsManifold() == false) {
						IwVector3d v = edge.CCWVector;
						v = v.ProjectToPlane(referenceNormal);
						double angleInDeg = v.AngleBetweenInDegrees(refV);
						// Because of <=, when two edges tie on angle the later one in the list
						// wins.
						if(angleInDeg <= snappingAngle && angleInDeg <= minAngle) {
							minAngle = angleInDeg;
							minEdge = edge;
						}
					}
				}
				if(minEdge != null) {
					// The pivot's parameter on the edge is used unless it reaches
					// AdjacentEdgeEndSnapPercentage/100. In that case the snap goes to the edge's
					// end vertex (parameter 1).
					minEdge.DropPoint(pivotPoint, out double param, out _);
					if(param >= edgeSnapCutoff) { param = 1.0; }
					Teltazo.SolidsSharp.Core.IwGeometryUtilities.LineClosestPoint(minEdge.StartPoint, minEdge.CCWVector, pivotPoint, out double oldDistance);
					// A pivot more than 1.8 away from the edge's line abandons the rest of the
					// method, including the end side.
					if(oldDistance > 1.8) { return; }
					IwVector3d j = minEdge.Evaluate(param);
					Teltazo.SolidsSharp.Core.IwGeometryUtilities.LineClosestPoint(faceBuilder.right.StartPoint, faceBuilder.right.Vector, pivotPoint, out double pointParam);
					double eightXLength = pivotPoint.DistanceBetween(j);
					// Keeps the pivot at the same fraction along the new right edge. With the
					// pivot at fraction t from the start and the new end j at distance d, the
					// start is placed t*d/(1-t) beyond the pivot. Example: t 0.5 and d 2 give 2,
					// so the pivot stays at the midpoint.
					double desiredLength = pointParam * eightXLength / (1.0 - pointParam);
					IwVector3d delta = pivotPoint - j;
					if(delta.LengthSquared() < 1e-24) {
						return;
					}
					delta.Unitize();
					// Past the cutoff the end is recorded as the edge's end vertex; otherwise as a
					// point on the edge itself.
					if(param >= edgeSnapCutoff) {
						newBuilder.End.Point = j;
						newBuilder.End.VertexID = minEdge.EndVertex.UniqueId;
					} else {
						newBuilder.End.Point = j;
						newBuilder.End.EdgeID = minEdge.UniqueId;
					}
					newBuilder.Start.Point = pivotPoint + (delta * desiredLength);
				}
			}
			// End side, mirrored: it is measured from the left end toward the right start, and
			// moves the right start onto the edge.
			if(endVertex != null || endEdge != null ) {
				IwVector3d refV = faceBuilder.right.StartPoint - faceBuilder.left.EndPoint;
				refV = refV.ProjectToPlane(referenceNormal);
				IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
				if(endVertex != null) {
					endVertex.GetStartingPolyEdges(edges);
				} else {
					edges.Add(endEdge);
				}
				double minAngle = 1.7976931348623158e+307;
				IwPolyEdge? minEdge = null;
				foreach(IwPolyEdge edge in edges) {
					if(edge.IsManifold() == false) {
						IwVector3d v = edge.CCWVector;
						v = v.ProjectToPlane(referenceNormal);
						// Edges whose projected direction collapses to zero are skipped on this
						// side.
						if(v.LengthSquared() < 1e-24) {
							continue;
						}
						double angleInDeg = v.AngleBetweenInDegrees(refV);
						if(angleInDeg <= snappingAngle && angleInDeg <= minAngle) {
							minAngle = angleInDeg;
							minEdge = edge;
						}
					}
				}
				if(minEdge != null) {
					minEdge.DropPoint(pivotPoint, out double param, out _);
					if(param >= edgeSnapCutoff) { param = 1.0; }
					Teltazo.SolidsSharp.Core.IwGeometryUtilities.LineClosestPoint(minEdge.StartPoint, minEdge.CCWVector, pivotPoint, out double oldDistance);
					if(oldDistance > 1.8) { return; }
					IwVector3d j = minEdge.Evaluate(param);
					Teltazo.SolidsSharp.Core.IwGeometryUtilities.LineClosestPoint(faceBuilder.right.EndPoint, -faceBuilder.right.Vector, pivotPoint, out double pointParam);
					double eightXLength = pivotPoint.DistanceBetween(j);
					double desiredLength = pointParam * eightXLength / (1.0 - pointParam);
					IwVector3d delta = pivotPoint - j;
					if(delta.LengthSquared() < 1e-24) {
						return;
					}
					delta.Unitize();
					if(param >= edgeSnapCutoff) {
						newBuilder.Start.Point = j;
						newBuilder.Start.VertexID = minEdge.EndVertex.UniqueId;
					} else {
						newBuilder.Start.Point = j;
						newBuilder.Start.EdgeID = minEdge.UniqueId;
					}
					// The end is pushed out only if the start side has not already snapped it.
					if(newBuilder.End.IsSnapped() == false) {
						newBuilder.End.Point = pivotPoint + (delta * desiredLength);
					}
				}
			}
			faceBuilder.right = newBuilder;
		}
		/// <summary>
		/// Walks the sketch curve looking for existing mesh vertices the new strip should attach
		/// to. For each snapped end of the left builder, it considers the far vertices of its
		/// non-manifold edges, excluding the vertices of finalEdge. A vertex qualifies when its
		/// closest curve point lies strictly inside curveIvl and the chord from curveIvl.Min to
		/// that point is within the snapping angle of the edge. No edge leaving the vertex may
		/// point within the snapping angle toward that curve point. The nearest qualifying vertex
		/// becomes an end of the right builder, and curveIvl2.Min advances to its curve parameter.
		/// </summary>
		public bool SnapVerticesToCurvePerpendicular(IwExtent1d curveIvl, IwBSplineCurve sketchCurve, IwFaceBuildDescriptor faceBuilder, IwPolyEdge? finalEdge, out IwExtent1d curveIvl2) {
			curveIvl2 = curveIvl;
			bool adjusted = false;
			IwPolyBrep controlMesh = SubDObject.SubDExec.ControlMesh;
			IwVector3d referenceNormal = faceBuilder.ReferenceSurfaceNormal;
			referenceNormal.Unitize();
			controlMesh.IDMappersGetPolyEdge(faceBuilder.left.ExistingEdge);
			IwPolyVertex? startVertex = controlMesh.IDMappersGetPolyVertex(faceBuilder.left.Start.VertexID);
			IwPolyVertex? endVertex = controlMesh.IDMappersGetPolyVertex(faceBuilder.left.End.VertexID);
			IwPolyEdge? startEdge = controlMesh.IDMappersGetPolyEdge(faceBuilder.left.Start.EdgeID);
			IwPolyEdge? endEdge = controlMesh.IDMappersGetPolyEdge(faceBuilder.left.End.EdgeID);
			double snappingAngle = createPolyFaceCommand.SnappingAngleDeg;
			double edgeSnapCutoff = createPolyFaceCommand.AdjacentEdgeEndSnapPercentage / 100.0;
			IwEdgeBuildDescriptor newBuilder = faceBuilder.right;
			IwSolutionArray solutions = new IwSolutionArray(8);
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> startEndEdges = new IwTArray<IwPolyEdge>();

			if(startVertex != null || startEdge != null) {
				if(startVertex != null) {
					startVertex.GetStartingPolyEdges(edges);
				} else {
					edges.Add(startEdge);
				}
				double minDistance = double.MaxValue;
				IwPolyVertex? minVertex = null;
				double minCurveParam = 0.0;
				foreach(IwPolyEdge edge in edges) {
					if(edge.IsManifold() == false) {
						IwVector3d testP3d = edge.EndPoint;
						if(finalEdge == null ||(edge.EndVertex != finalEdge.StartVertex && edge.EndVertex != finalEdge.EndVertex)) {
							// The first or best minimum-distance solution supplies the distance as
							// its SolutionValue and the curve parameter as its first start value.
							sketchCurve.GlobalPointSolve(curveIvl, IwSolverOperationType.Minimize, testP3d, 1e-6, null, referenceNormal, IwSolutionRequestedType.FirstOrBest, solutions);
							if(solutions.Size != 0) {
								double distance = solutions[0].StartValues.SolutionValue;
								double param = solutions[0].StartValues[0];
								if(distance < minDistance) {
									// Parameters within 1e-6 of either end of the interval are
									// rejected, so a vertex nearest an end of the remaining curve
									// does not snap.
									if( param < curveIvl.Max-1e-6 && param > curveIvl.Min+1e-6) {
										sketchCurve.EvaluatePoint(curveIvl.Min, out IwVector3d curveStartPoint);
										sketchCurve.EvaluatePoint(param, out IwVector3d curveEndPoint);
										IwVector3d curvePerpVector = curveEndPoint - curveStartPoint;
										IwVector3d edgeDirection = edge.CCWVector;
										curvePerpVector = curvePerpVector.ProjectToPlane(referenceNormal);
										edgeDirection = edgeDirection.ProjectToPlane(referenceNormal);
										if(edgeDirection.LengthSquared() > 1e-24 && curvePerpVector.LengthSquared() > 1e-24 && edgeDirection.AngleBetweenInDegrees(curvePerpVector) < snappingAngle) {
											double minAngle = 100000;
											edge.EndVertex.GetStartingPolyEdges(startEndEdges);
											for(int i = 0; i < startEndEdges.Size; i++) {
												IwVector3d edgeV = startEndEdges[i].CCWVector;
												IwVector3d edgeV2 = curveEndPoint - testP3d;
												if(edgeV.LengthSquared() > 1e-24 && edgeV2.LengthSquared() > 1e-24) {
													double angle = edgeV.AngleBetweenInDegrees(edgeV2);
													if(angle < minAngle) {
														minAngle = angle;
													}
												}
											}
											// The vertex is taken only if every edge leaving it
											// points more than the snapping angle away from the
											// curve point.
											if(minAngle > snappingAngle) {
												minDistance = distance;
												minCurveParam = param;
												minVertex = edge.EndVertex;
											}else {
												Console.WriteLine("MinAngle < snapping Angle");
											}
										}
									}
								}
							}
						}
					}
				}
				if(minVertex != null) {
					sketchCurve.EvaluatePoint(curveIvl.Min, out  IwVector3d p0);
					sketchCurve.EvaluatePoint(minCurveParam, out  IwVector3d p1);
					double oldParam = sketchCurve.ApproximateLength(new IwExtent1d(curveIvl.Min, minCurveParam));
					double startOldDistance = p0.DistanceBetween(faceBuilder.left.StartPoint);
					double endOldDistance = p0.DistanceBetween(faceBuilder.left.EndPoint);
					double endDistanceVertex = p1.DistanceBetween(minVertex.Point);
					double vertexDistFromOld = minVertex.Point.DistanceBetween(faceBuilder.left.StartPoint);
					vertexDistFromOld = Math.Max(vertexDistFromOld, faceBuilder.left.StartPoint.DistanceBetween(faceBuilder.left.EndPoint));
					// Accepted only when the curve length up to the vertex is under twice the
					// larger of two values: the vertex's distance from the left start, or the left
					// edge length.
					if(oldParam < 2.0 * vertexDistFromOld) {
						IwVector3d endPVector = p1 - minVertex.Point;
						if(endPVector.LengthSquared() > 1e-12) {
							endPVector.Unitize();
							// The new start lies on the far side of the curve point from the
							// vertex. Example: vertex-to-curve distance 3, and old start and end
							// distances from the curve start 1 and 2, give updatedLength 1.5. The
							// resulting startLength is (1.5 + 2) / 3, about 1.17.
							double updatedLength = (endDistanceVertex * startOldDistance) / endOldDistance;
							newBuilder.End.VertexID = minVertex.UniqueId;
							newBuilder.End.Point = minVertex.Point;
							double startLength = (updatedLength + (2.0 * startOldDistance)) / 3.0;
							newBuilder.Start.Point = p1 + (endPVector * startLength);
							curveIvl2.Min = minCurveParam;
							adjusted = true;
						}
					}
				}
			}
			// End side, mirrored: the vertex becomes the right start and the right end is placed
			// beyond the curve point.
			if(endVertex != null || endEdge != null) {
				if(endVertex != null) {
					endVertex.GetStartingPolyEdges(edges);
				} else {
					edges.Add(endEdge);
				}
				double minDistance = double.MaxValue;
				IwPolyVertex? minVertex = null;
				double minCurveParam = 0.0;
				foreach(IwPolyEdge edge in edges) {
					if(edge.IsManifold() == false) {
						IwVector3d testP3d = edge.EndPoint;
						if(finalEdge == null || (edge.EndVertex != finalEdge.StartVertex && edge.EndVertex != finalEdge.EndVertex)) {
							sketchCurve.GlobalPointSolve(curveIvl, IwSolverOperationType.Minimize, testP3d, 1e-6, null, referenceNormal, IwSolutionRequestedType.FirstOrBest, solutions);
							if(solutions.Size != 0) {
								double distance = solutions[0].StartValues.SolutionValue;
								double param = solutions[0].StartValues[0];
								if(distance < minDistance) {
									if(param < curveIvl.Max-1e-6 && param > curveIvl.Min+1e-6) {
										sketchCurve.EvaluatePoint(curveIvl.Min, out IwVector3d curveStartPoint);
										sketchCurve.EvaluatePoint(param, out IwVector3d curveEndPoint);
										IwVector3d curvePerpVector = curveEndPoint - curveStartPoint;
										IwVector3d edgeDirection = edge.CCWVector;
										curvePerpVector = curvePerpVector.ProjectToPlane(referenceNormal);
										edgeDirection = edgeDirection.ProjectToPlane(referenceNormal);
										if(edgeDirection.LengthSquared() > 1e-24 && curvePerpVector.LengthSquared() > 1e-24 && edgeDirection.AngleBetweenInDegrees(curvePerpVector) < snappingAngle) {
											double minAngle = Double.MaxValue;
											edge.EndVertex.GetStartingPolyEdges(startEndEdges);
											for(int i = 0; i < startEndEdges.Size; i++) {
												IwVector3d edgeV = startEndEdges[i].CCWVector;
												IwVector3d edgeV2 = curveEndPoint - testP3d;
												if(edgeV.LengthSquared() > 1e-24 && edgeV2.LengthSquared() > 1e-24) {
													double angle = edgeV.AngleBetweenInDegrees(edgeV2);
													if(angle < minAngle) {
														minAngle = angle;
													}
												}
											}
											if(minAngle > snappingAngle) {
												minDistance = distance;
												minCurveParam = param;
												minVertex = edge.EndVertex;
											}else {
												Console.WriteLine("MinAngle < snapping Angle");
											}
										}
									}
								}
							}
						}
					}
				}
				if(minVertex != null) {
					sketchCurve.EvaluatePoint(curveIvl.Min, out  IwVector3d p0);
					sketchCurve.EvaluatePoint(minCurveParam, out  IwVector3d p1);
					double oldParam = sketchCurve.ApproximateLength(new IwExtent1d(curveIvl.Min, minCurveParam));
					double startOldDistance = p1.DistanceBetween(faceBuilder.left.EndPoint);
					double endOldDistance = p1.DistanceBetween(faceBuilder.left.StartPoint);
					double startDistanceVertex = p0.DistanceBetween(minVertex.Point);
					double vertexDistFromOld = minVertex.Point.DistanceBetween(faceBuilder.left.StartPoint);
					vertexDistFromOld = Math.Max(vertexDistFromOld, faceBuilder.left.StartPoint.DistanceBetween(faceBuilder.left.EndPoint));
					if(oldParam < 2.0 * vertexDistFromOld) {
						IwVector3d startPVector = p0 - minVertex.Point;
						if(startPVector.LengthSquared() > 1e-12) {
							startPVector.Unitize();
							double updatedLength = (startDistanceVertex * endOldDistance) / startOldDistance;
							newBuilder.Start.VertexID = minVertex.UniqueId;
							newBuilder.Start.Point = minVertex.Point;
							double endLength = (updatedLength + (2.0 * endOldDistance)) / 3.0;
							newBuilder.End.Point = p0 + (startPVector * endLength);
							curveIvl2.Min = minCurveParam;
							adjusted = true;
						}
					}
				}
			}
			// The right builder is replaced only when a vertex was accepted. The caller's loop
			// repeats while this returns true, shrinking the interval each time.
			if(adjusted == true) {
				faceBuilder.right = newBuilder;
			}
			return adjusted;
		}
		/// <summary>
		/// Pulls the unsnapped ends of an edge builder toward the reference geometry while keeping
		/// their set distances from SpinePoint: LengthBelow for the start, LengthAbove for the end.
		/// Each end is projected with no distance limit, then rescaled along the spine direction,
		/// then projected and rescaled once more. Example: spine at the origin, LengthBelow 2,
		/// first projection at (0,3,0) gives (0,2,0) after rescaling. Without reference geometry
		/// the builder is unchanged.
		/// </summary>
		public void SnapEdgeBuilderToReferenceGeometry(ref IwEdgeBuildDescriptor edgeBuilder) {
			IwReferenceGeometryContainer? refGeometry = SubDObject.SubDExec.ReferenceGeometry;
			if(refGeometry == null) { return; }
			IwVector3d pnt0 = edgeBuilder.StartPoint;
			IwVector3d pnt1 = edgeBuilder.EndPoint;
			if(refGeometry.ClosestPoint(pnt0, 1.7976931348623158E+308, out double _, out IwVector3d closestPoint, out int _)) {
				pnt0 = closestPoint;
				IwVector3d v = pnt0 - edgeBuilder.SpinePoint;
				if(v.LengthSquared() > 1e-24) {
					v.Unitize();
					pnt0 = edgeBuilder.SpinePoint + (edgeBuilder.LengthBelow * v);
					if(refGeometry.ClosestPoint(pnt0, 1.7976931348623158E+308, out _, out closestPoint, out _)) {
						pnt0 = closestPoint;
						v = pnt0 - edgeBuilder.SpinePoint;
						if(v.LengthSquared() > 1e-24) {
							v.Unitize();
							pnt0 = edgeBuilder.SpinePoint + (edgeBuilder.LengthBelow * v);
						}
					}
				}
			}
			if(refGeometry.ClosestPoint(pnt1, 1.7976931348623158E+308, out _, out IwVector3d closestPoint2, out int _)) {
				pnt1 = closestPoint2;
				IwVector3d v2 = pnt1 - edgeBuilder.SpinePoint;
				if(v2.LengthSquared() > 1e-24) {
					v2.Unitize();
					pnt1 = edgeBuilder.SpinePoint + (edgeBuilder.LengthAbove * v2);
					if(refGeometry.ClosestPoint(pnt1, 1.7976931348623158E+308, out _, out closestPoint2, out _)) {
						pnt1 = closestPoint2;
						v2 = pnt1 - edgeBuilder.SpinePoint;
						if(v2.LengthSquared() > 1e-24) {
							v2.Unitize();
							pnt1 = edgeBuilder.SpinePoint + (edgeBuilder.LengthAbove * v2);
						}
					}
				}
			}
			// Ends already snapped to mesh items keep their points.
			if(edgeBuilder.Start.IsSnapped() == false) {
				edgeBuilder.Start.Point = pnt0;
			}
			if(edgeBuilder.End.IsSnapped() == false) {
				edgeBuilder.End.Point = pnt1;
			}
		}
		/// <summary>
		/// Live update of the stroke. It picks a snapped point, trims back-tracking and updates
		/// SelectedPoints. While the left button is down it also clips the stroke at lamina edges
		/// on both ends and fits sketchCurve. It then rebuilds every face builder: the left edge of
		/// the first builder is the start edge, or a synthesized edge across the stroke start.
		/// Intermediate builders come from vertex snaps or equal spacing along the curve, and the
		/// final right edge is the end edge or a synthesized edge at the end point.
		/// </summary>
		public override void MouseMove(object? sender, IwMouseData mData) {
			IwMouseData e = mData;
			IwSelectionType selType = IwSelectionType.ExistingObjects;
			if(SubDObject.ReferenceGeometry != null) {
				selType = IwSelectionType.ReferenceGeometry;
			}
			IwProjectionPlaneType planeType = IwProjectionPlaneType.ConstructionPlane;
			if(createPolyFaceCommand.SketchInViewPlane == true) {
				planeType = IwProjectionPlaneType.ViewportPlane;
			}
			// Move mode has its own handler and skips all of the stroke logic.
			if(s_InMoveMode == true) {
				ProcessMouseMoveInMoveMode(e);
				return;
			}
			Global.ClearSelectionHits();
			IwSelectedPoint ssp = new Selection(e.X, e.Y, planeType, selType, Global.ActiveViewport) {
				SubObjPickingFilter = GetSubObjectFilter(),
			}.PickAndSnap(SubDObject.SnappingParameters, SelectedPoints);
			RemoveTraceBackPoints(ssp);
			// Moving over empty space leaves the stroke untouched.
			if(ssp.ObjectHit == null) {
				ClearAlternateSelections(SubDObject);
				return;
			}
			// Points are appended when the pointer is at least 51 pixels (Manhattan distance) from
			// the second-to-last point; otherwise the last point just follows the cursor. Example:
			// second-to-last at (100,100) and the cursor at (130,130) gives 60, so a point is
			// appended; at (120,120) it gives 40, so the last point is replaced. Going from two to
			// three points marks the mouse as dragging.
			if(SelectedPoints.Size == 0) {
				SelectedPoints.Add(ssp);
			} else if(SelectedPoints.Size == 1 && FirstPoint == false) {
				SelectedPoints.Add(ssp);
			} else if(e.LeftButton == true) {
				if(SelectedPoints.Size > 1) {
					int screenDistance = Math.Abs(ssp.ScreenX - SelectedPoints.NextToLastElement.ScreenX) + Math.Abs(ssp.ScreenY - SelectedPoints.NextToLastElement.ScreenY);
					if(SelectedPoints.Size > 2 && screenDistance > 50) {
						SelectedPoints.Add(ssp);
					} else if(SelectedPoints.Size <= 2 && screenDistance > 50) {
						SelectedPoints.Add(ssp);
						DraggingMouse = true;
					} else {
						SelectedPoints[SelectedPoints.Size - 1] = ssp;
					}
				}
			} else {
				SelectedPoints[SelectedPoints.Size-1] = ssp;
			}
			if(SelectedPoints.Size > 1 && e.LeftButton == true) {
				// Start clipping: if the stroke meets a lamina edge going forward from index 0,
				// the leading points are dropped and the first point is moved onto the crossing on
				// that edge. A false result may already have cut the list to one point.
				int lastValidPointIndex = 1;
				if(FindCrossingEdge(0, true, out lastValidPointIndex, out IwPolyEdge? crossingEdge, out double edgeParameterOfCross) == true) {
					if(lastValidPointIndex > 1) {
						SelectedPoints.RemoveAt(0, lastValidPointIndex - 1);
					}
					SelectedPoints[0].ClosestPointOnObject = crossingEdge.Evaluate(edgeParameterOfCross);
					SelectedPoints[0].SubObjectHit = crossingEdge;
				}
				// End clipping, mirrored from the last index: the list is truncated after
				// firstOutsidePointIndex and the last point is moved onto the crossing.
				if(FindCrossingEdge(SelectedPoints.Size - 1, false, out lastValidPointIndex, out crossingEdge, out edgeParameterOfCross) == true) {
					if(lastValidPointIndex < SelectedPoints.Size - 1) {
						SelectedPoints.SetSize(lastValidPointIndex + 1);
					}
					SelectedPoints[SelectedPoints.Size-1].ClosestPointOnObject = crossingEdge.Evaluate(edgeParameterOfCross);
					SelectedPoints[SelectedPoints.Size - 1].SubObjectHit = crossingEdge;
				}
			}
			if(SelectedPoints.Size > 1 && e.LeftButton == true) {
				// 0.5 is used when the stroke does not start on an edge.
				double param = 0.5;
				IwPolyEdge? startEdge2 = SelectedPoints[0].SubObjectHit as IwPolyEdge;
				if(startEdge2 != null) {
					startEdge2.DropPoint(SelectedPoints[0].ClosestPointOnObject, out param, out _);
				}
				double prefferedRatioStart = createPolyFaceCommand.LengthWidthRatio;
				// With ImplyLengthWidthRatio, a lamina start edge sets the ratio to its length
				// divided by the mean length of its CCW and CW neighbours. Example: length 2 and
				// neighbours 1 and 3 give 2 / 2 = 1.
				if(createPolyFaceCommand.ImplyLengthWidthRatio == true && startEdge2 != null) {
					IwPolyEdge? crossingEdge = null;
					if(startEdge2.IsLamina() == true) {
						crossingEdge = startEdge2;
					}
					if(startEdge2.Radial != null) {
						if(startEdge2.Radial.IsLamina() == true) {
							crossingEdge = startEdge2.Radial;
						}
					}
					if(crossingEdge != null) {
						double length = crossingEdge.Length();
						double halfWidth = (crossingEdge.CCWPolyEdge.Length() + crossingEdge.CWPolyEdge.Length()) / 2.0;
						prefferedRatioStart = length / halfWidth;
					}
				}
				// With exactly three points, the second-to-last point is treated as the stroke's
				// end.
				IwSelectedPoint lastPoint = SelectedPoints.LastElement;
				if(SelectedPoints.Size == 3) {
					lastPoint = SelectedPoints.NextToLastElement;
				}
				double param2 = 0.5;
				IwPolyEdge? endEdge2 = null;
				// An end edge is used only when the end point lies on this control mesh.
				if(lastPoint.IsOnThisMesh(SubDObject.SubDExec.ControlMesh)) {
					endEdge2 = lastPoint.SubObjectHit as IwPolyEdge;
					if(endEdge2 != null) {
						endEdge2.DropPoint(lastPoint.ClosestPointOnObject, out param2, out _);
					}
				}
				// Consecutive points closer than 1e-6 are merged so the curve fit gets distinct
				// points.
				IwTArray<IwVector3d> allPoints = new IwTArray<IwVector3d>();
				foreach(IwSelectedPoint selPoint in SelectedPoints) {
					if(allPoints.Size > 0) {
						IwVector3d p0 = allPoints.LastElement;
						if(p0.DistanceBetween(selPoint.ClosestPointOnObject) < 1e-6) {
							continue;
						}
					}
					allPoints.Add(selPoint.ClosestPointOnObject);
				}
				if(sketchCurve != null) {
					sketchCurve.Dispose();
					sketchCurve = null;
				}
				// More than six points get an approximating curve with 4 + n/3 control points;
				// three to six points get an interpolating curve. Example: nine points give 4 + 3
				// = 7. Two or fewer points leave sketchCurve null.
				if(allPoints.Size > 2) {
					if(allPoints.Size > 6) {
						IwBSplineCurve.CreateApproximatingCurve(4 + allPoints.Size / 3, IwCurveParameterizationType.ChordLength, 3, 3, allPoints, null, null, null, out IwBSplineCurve? newSketchCurve);
						sketchCurve = newSketchCurve;
					}else if(allPoints.Size > 2) {
						IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.ChordLength, 3, 3, allPoints, null, null, true, out IwBSplineCurve? newSketchCurve);
						sketchCurve = newSketchCurve;
					} else {
						IwBSplineCurve.CreateLineSegment(3, allPoints[0], allPoints[1], out IwBSplineCurve? newSketchCurve);
						sketchCurve = newSketchCurve;
					}
				}
				IwVector3d p00 = allPoints[0];
				double distancePoints = p00.DistanceBetween(lastPoint.ClosestPointOnObject);
				// Builders are rebuilt only when the end is distinct from the start.
				if(distancePoints > 1e-12 && allPoints.Size > 1) {
					IwVector3d cv00 = SelectedPoints[0].ClosestPointOnObject;
					IwVector3d dcdt00 = new IwVector3d(0.0,0.0,0.0);
					IwVector3d cvEnd = new IwVector3d(0.0, 0.0, 0.0);
					IwVector3d dcdtEnd = new IwVector3d(0.0, 0.0, 0.0);
					dcdtEnd = allPoints.LastElement - allPoints.NextToLastElement;
					// The start direction always ends up as the first chord of allPoints. The end
					// direction is the curve's end derivative when a curve exists, otherwise the
					// last chord. cvEnd is always the end pick.
					sketchCurve?.Evaluate1st(sketchCurve.NaturalInterval.Min, true, out cv00, out dcdt00);
					sketchCurve?.Evaluate1st(sketchCurve.NaturalInterval.Max, true, out cvEnd, out dcdtEnd);
					dcdt00 = allPoints[1] - allPoints[0];
					// The across-stroke directions are the tangents multiplied by the first
					// point's view ray. The end direction is flipped to agree with the start so
					// the strip doesn't twist.
					IwVector3d dot11 = dcdt00 * SelectedPoints[0].RayVector;
					cvEnd = lastPoint.ClosestPointOnObject;
					IwVector3d dot12 = dcdtEnd * SelectedPoints[0].RayVector;
					if(dot11.Dot(dot12) < 0.0) {
						dot12 = -dot12;
					}
					// Without start or end edges, each half-width is half the start-to-end
					// distance. Example: distance 4 makes every synthesized edge 2 on each side of
					// the stroke.
					double lengthDiv2 = distancePoints / 2.0;
					double halfDist0 = distancePoints / 2.0;
					double halfDistE = distancePoints / 2.0;
					double halfDistF = distancePoints / 2.0;
					// A start edge splits its length at the stroke's parameter, and which side
					// gets which share depends on the edge's orientation relative to the stroke.
					// Example: length 3 at parameter 0.25 gives 0.75 and 2.25, or the reverse.
					if(startEdge2 != null) {
						double edgeLength = startEdge2.Length();
						IwVector3d sketchDir = startEdge2.CCWVector * dcdt00;
						if(sketchDir.Dot(SelectedPoints[0].RayVector) > 0.0) {
							halfDist0 = edgeLength * param;
							lengthDiv2 = edgeLength * (1.0 - param);
							halfDistF = halfDist0;
							halfDistE = lengthDiv2;
						} else {
							halfDist0 = edgeLength * (1.0 - param);
							lengthDiv2 = edgeLength * param;
							halfDistF = halfDist0;
							halfDistE = lengthDiv2;
						}
					}
					// An end edge sets the end half-widths the same way, with the start values
					// otherwise carried through to the end.
					if(endEdge2 != null) {
						double secondEdgeLength = endEdge2.Length();
						if((endEdge2.CCWVector * dcdtEnd).Dot(SelectedPoints[0].RayVector) > 0.0) {
							halfDistF = secondEdgeLength * param2;
							halfDistE = secondEdgeLength * (1.0 - param2);
						} else {
							halfDistF = secondEdgeLength * (1.0 - param2);
							halfDistE = secondEdgeLength * param2;
						}
					}
					// The chain is cut back to a single reset builder, so each move rebuilds every
					// builder.
					if(createPolyFaceCommand.faceBuilders.Size == 0) {
						IwFaceBuildDescriptor newDesc1 = new IwFaceBuildDescriptor();
						createPolyFaceCommand.faceBuilders.Add(newDesc1);
					} else {
						createPolyFaceCommand.faceBuilders.SetSize(1);
					}
					IwFaceBuildDescriptor firstDesc = createPolyFaceCommand.faceBuilders[0];
					firstDesc.Reset();
					firstDesc.ReferenceSurfaceNormal = -SelectedPoints[0].RayVector;
					firstDesc.left.SetExistingEdge(startEdge2);
					if(dot11.LengthSquared() > 1e-24) {
						dot11.Unitize();
					}
					// With no start edge, a left edge is synthesized across the first point and
					// pulled onto any reference geometry.
					if(startEdge2 == null) {
						firstDesc.left.SpinePoint = cv00;
						firstDesc.left.LengthBelow = halfDist0;
						firstDesc.left.LengthAbove = lengthDiv2;
						firstDesc.left.Start.Point = cv00 - dot11 *halfDist0;
						firstDesc.left.End.Point = cv00 + dot11 * lengthDiv2;
						SnapEdgeBuilderToReferenceGeometry(ref firstDesc.left);
					}
					bool snapped = false;
					if(sketchCurve != null) {
						IwExtent1d currentIvl = sketchCurve.NaturalInterval;
						// Each vertex snap closes the current builder and chains a new one from
						// its right edge, while the remaining curve interval shrinks to start at
						// the snapped vertex.
						while(SnapVerticesToCurvePerpendicular(currentIvl, sketchCurve, firstDesc, endEdge2, out IwExtent1d newIvl) == true) {
							snapped = true;
							currentIvl = newIvl;
							IwFaceBuildDescriptor currentDesc = new IwFaceBuildDescriptor();
							currentDesc.ReferenceSurfaceNormal = -SelectedPoints[0].RayVector;
							currentDesc.left = firstDesc.right;
							createPolyFaceCommand.faceBuilders.Add(currentDesc);
							firstDesc = currentDesc;
						}
						IwTArray<IwVector3d> subDivCurvePoints = new IwTArray<IwVector3d>();
						IwTArray<double> subDivCurveParams = new IwTArray<double>();
						double estimatedLength = halfDist0 + lengthDiv2;
						double curveLength = sketchCurve.ApproximateLength(currentIvl);
						// The target spacing along the curve is the strip width divided by the
						// preferred ratio. Example: width 2, ratio 1 and curve length 7 give
						// spacing 2, and 1 + (int)(3.5 - 0.5) = 4 parts.
						double desiredLength = estimatedLength / prefferedRatioStart;
						if(curveLength > desiredLength) {
							int curveParts = 1+ (int)((curveLength/desiredLength - 0.5));
							if(curveParts > 1) {
								sketchCurve.EquallySpacedPoints(currentIvl.Min, currentIvl.Max, curveParts, curveLength / 1000.0, subDivCurvePoints, subDivCurveParams);
							}
						}
						// Only interior parameters (not the first or last) get intermediate edges;
						// the ends are handled by the left and final right edges.
						if(subDivCurveParams.Size > 2) {
							for(int i = 1; i < subDivCurveParams.Size - 1; i++) {
								sketchCurve.Evaluate1st(subDivCurveParams[i], true, out IwVector3d ptC1, out IwVector3d tanC1);
								IwVector3d vt43 = tanC1 * SelectedPoints[0].RayVector;
								if(vt43.LengthSquared() > 1e-24) {
									vt43.Unitize();
								}
								if(vt43.Dot(dot11) < 0.0) {
									vt43 = -vt43;
								}
								// t is the parameter's normalized position in the interval, and
								// the half-widths blend linearly from start to end. Example: t
								// 0.5, start 1 and end 3 give 2.
								currentIvl.Inversion(subDivCurveParams[i], out double t);
								double workingHalfD0 = halfDist0 * (1.0 - t) + halfDistF * t;
								double workingHalfDE = lengthDiv2 * (1.0 - t) + halfDistE * t;
								firstDesc.right.SpinePoint = ptC1;
								firstDesc.right.LengthBelow = workingHalfD0;
								firstDesc.right.LengthAbove = workingHalfDE;
								firstDesc.right.Start.Point = ptC1 - (vt43 * workingHalfD0);
								firstDesc.right.End.Point = ptC1 + (vt43 * workingHalfDE);
								firstDesc.ReferenceSurfaceNormal = -SelectedPoints[0].RayVector;
								SnapEdgeBuilderToReferenceGeometry(ref firstDesc.right);
								// Adjacent-edge snapping runs only when no vertex snap took place.
								if(snapped == false) {
									firstDesc.FixOrientationsAndValidate(SubDObject.SubDExec.ControlMesh);
									SnapRightOntoAdjacentEdges(SubDObject.SubDExec.ControlMesh, firstDesc, ptC1);
								}
								IwFaceBuildDescriptor nextDesc = new IwFaceBuildDescriptor();
								nextDesc.ReferenceSurfaceNormal = -SelectedPoints[0].RayVector;
								nextDesc.left = firstDesc.right;
								createPolyFaceCommand.faceBuilders.Add(nextDesc);
								firstDesc = nextDesc;
							}
						}
					}
					// The last builder's right edge becomes the end edge, or a synthesized edge at
					// the end point.
					firstDesc = createPolyFaceCommand.faceBuilders.LastElement;
					firstDesc.right.SetExistingEdge(endEdge2);
					if(dot12.LengthSquared() > 1e-24) {
						dot12.Unitize();
					}
					if(endEdge2 == null) {
						firstDesc.right.SpinePoint = cvEnd;
						firstDesc.right.LengthBelow = halfDistF;
						firstDesc.right.LengthAbove = halfDistE;
						firstDesc.right.Start.Point = cvEnd - dot12*halfDistF;
						firstDesc.right.End.Point = cvEnd + dot12 * halfDistE;
						firstDesc.ReferenceSurfaceNormal = -SelectedPoints[0].RayVector;
						SnapEdgeBuilderToReferenceGeometry(ref firstDesc.right);
						firstDesc.FixOrientationsAndValidate(SubDObject.SubDExec.ControlMesh);
						if(snapped == false) {
							SnapRightOntoAdjacentEdges(SubDObject.SubDExec.ControlMesh, firstDesc, SelectedPoints[1].ClosestPointOnObject);
						} else {
							// After vertex snapping, a trailing builder whose right edge snapped
							// at neither end is dropped.
							if(firstDesc.right.Start.IsSnapped() == false && firstDesc.right.End.IsSnapped() == false) {
								createPolyFaceCommand.faceBuilders.RemoveLast();
							}
						}
					}else {
						firstDesc.right.SetExistingEdge(endEdge2);
					}
					firstDesc.ReferenceSurfaceNormal = -SelectedPoints[0].RayVector;
					firstDesc.FixOrientationsAndValidate(SubDObject.SubDExec.ControlMesh);
				}
			}
			// Smoothing and the repaint run on every move, with the button up or down.
			createPolyFaceCommand.SmoothFaceBuilders();
			ClearAlternateSelections(SubDObject);
			Global.RepaintAllViews();
		}
		/// <summary>
		/// Prepares a fresh session. The working command is created if missing and shown in the
		/// property grid. When continuing from a CreatePolyEdgeCmd, any first point is moved to
		/// that command's end vertex; otherwise the stroke is emptied. Snapping is set to edges and
		/// faces only.
		/// </summary>
		public override void BeginMode(CommandWithParameters? workingCommand) {
			DraggingMouse = false;
			polyFacesCommands.ReSet();
			if(CurrentCommand == null) {
				CurrentCommand = new CreatePolyFaceCmd(SubDExec);
			}
			GlobalCore.UICallback.SetPropertyGridObject(CurrentCommand);
			if(workingCommand is CreatePolyEdgeCmd polyEdgeCommand) {
				if(SelectedPoints.Size > 0) {
					SelectedPoints[0].ClosestPointOnObject = polyEdgeCommand.EndPoint;
					SelectedPoints[0].SubObjectHit = polyEdgeCommand.EndVertex;
				}
			}else {
				SelectedPoints.ReSet();
				FirstPoint = true;
			}
			createPolyFaceCommand.VertexSnapping = false;
			createPolyFaceCommand.EdgeSnapping = true;
			createPolyFaceCommand.FaceSnapping = true;
			Global.RepaintAllViews();
		}
		/// <summary>
		/// Undoes committed strokes while more than one is recorded, clearing redo after each, so
		/// the first stroke survives. Example: three recorded strokes lead to two undos.
		/// </summary>
		public override void UndoMultiCommandCommandMode() {
			while(polyFacesCommands.Size > 1) {
				SubDObject.SubDExec.Undo();
				polyFacesCommands.RemoveLast();
				SubDObject.SubDExec.CommandStack.RemoveAllRedoCommands();
			}
		}
		/// <summary>
		/// Forgets the recorded strokes and puts the SubD object back in the property grid.
		/// </summary>
		public override void EndMode(bool cancelCommand = false) {
			polyFacesCommands.ReSet();
			GlobalCore.UICallback.SetPropertyGridObject(SubDObject);
		}
		public override void PauseMode() {
			
		}
	} //end class VPGAPaintPolyFacesCmdMode
} //end namespace
