/*
 * Paints a relax (smoothing) effect onto a subdivision mesh with a circular brush that follows the
 * cursor. BeginMode builds the smoothing command and brush from the stored context settings and
 * switches the object to shaded display. While the left button is held, a press and each later
 * move that passes a 5-pixel threshold collect the faces touching the vertices inside the brush,
 * make them the current face selection and send the command. EndMode writes the radius and
 * strength back to the context unless the mode is cancelled, disposes the brush and restores the
 * display mode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;


namespace Teltazo.CoreSubD
{
	public class VPGASubDSmoothCmdMode : VPGASubDPointCollectionCmdMode
	{
		/// <summary>
		/// Circle gizmo drawn at the cursor, with its Radius in pixels. It is created in BeginMode,
		/// disposed in EndMode, and OnCommandPropChange keeps it matched to
		/// m_SmoothCmd.RadiusInPixels.
		/// </summary>
		public CircleGizmo brush;
		public FaceSmoothCmd m_SmoothCmd;

		/// <summary>
		/// Saved by BeginMode before it forces SHADED, and put back by EndMode.
		/// </summary>
		private DisplayMode originalDisplayMode;

		public VPGASubDSmoothCmdMode()
		{
		}

		public override void Render(Teltazo.VPGATopLevelObjects.Viewport viewport)
		{
			// Help text is drawn only in the active viewport, at screen offset 5,30.
			if (viewport == Global.ActiveViewport)
			{
				var helpStrings = new[] { "Left Click and Hold to Smooth", "Right Click to Accept" };
				Viewport.DrawHelpStringsOnScreen(helpStrings, 5, 30, Global.PlatformSettings.TextColor);
			}
		}

		public override string ToString()
		{
			return "Paint Relax";
		}

		/// <summary>
		/// Converts the pixel-based brush radius to world units, measured at the centre of the mesh
		/// bounding box (parameters 0.5, 0.5, 0.5) rather than at the hit point. For example, 50
		/// pixels at a pixel size of 0.02 gives a world radius of 1.0.
		/// </summary>
		public double OnePixelSize()
		{
			var brushBBox = SubDExec.LocalBoundingBox;
			return Global.ActiveViewport.GetOnePixelSizeInWorldSpace(brushBBox.Evaluate(0.5, 0.5, 0.5));
		}

		public override void SendCommand()
		{
			// The face selection and the pixel size are both set before Send. The selection is
			// then cleared so that each stroke step starts empty.
			m_SmoothCmd.SetFaceSelection();
			m_SmoothCmd.OnePixelSize = OnePixelSize();
			m_SmoothCmd.Send();
			SubDExec.CurrentSelection.Clear();
			SubDObject.Invalidate(ValidationTypes.COMMAND_VALIDATION | ValidationTypes.GRAPHICS_CHILDREN);
		}

		public override void EndMode(bool cancelCommand = false)
		{
			if (!cancelCommand)
			{
				// The chained assignment stores the final values in OpenContext, so the next
				// BeginMode starts with them.
				m_SmoothCmd.RadiusInPixels = Global.OpenContext.SmoothCmdRadius = m_SmoothCmd.RadiusInPixels;
				m_SmoothCmd.Strength = Global.OpenContext.SmoothCmdStrength = m_SmoothCmd.Strength;
			}

			DraggingMouse = false;

			// EndMode relies on BeginMode having run first, because brush is only created there.
			brush.Dispose();

			GlobalFramework.UICallback.SetPropertyGridObject(SubDObject);
			SubDObject.DisplayMode = originalDisplayMode;

			base.EndMode(cancelCommand);
		}

		public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
		{
			// Any property change on the command, not only the radius, resets the brush radius and
			// repaints.
			brush.Radius = m_SmoothCmd.RadiusInPixels;
			Global.RepaintAllViews();
		}

		public override void MouseUp(object sender, IwMouseData mData)
		{
			// A right-button release calls Accept and skips the base MouseUp, and DraggingMouse is
			// not reset on this path.
			if (mData.RightButton)
			{
				Accept();
				return;
			}
			DraggingMouse = false;
			base.MouseUp(sender, mData);
		}

		public override void MouseDown(object sender, IwMouseData mData)
		{
			// Set before picking, so a press that hits nothing still lets MouseMove smooth once
			// the cursor reaches the mesh.
			DraggingMouse = true;
			var data = mData;

			Global.ClearSelectionHits();

			// A press can pick faces, vertices or edges. The hit entity then seeds the vertex
			// search in GetPolyFacesWithinGizmo.
			var defaultSelection = new Selection(data.X, data.Y, IwProjectionPlaneType.PROJ_PLANE_VIEWING,
					IwSelectionType.IW_SELECT_STANDARD, Global.ActiveViewport)
				{
					SubObjPickingFilter = IwSubObjectFilterType.FILTER_POLYFACE
						| IwSubObjectFilterType.FILTER_POLYVERTEX | IwSubObjectFilterType.FILTER_POLYEDGE
				};

			IwSelectedPoint selectionPoint = defaultSelection.PickAndSnap(SubDObject.SnappingParameters, SelectedPoints);
			SelectionHit objSelHit = Global.GetClosestSelectionHit();
			// With no hit, the alternate selections are cleared, the views repaint and no command
			// is sent.
			if (Global.SelectionHitCount() == 0)
			{
				ClearAlternateSelections(SubDObject);
				Global.RepaintAllViews();
				return;
			}

			if (objSelHit.GetHitEntity() == null) return;
			var facesToSmooth = GetPolyFacesWithinGizmo(objSelHit, selectionPoint.point);
			if (facesToSmooth.Size == 0)
			{
				return;
			}

			var newSelection = new PolyFaceSelection(SubDExec);
			newSelection.Clear();
			if (SubDExec.CurrentSelection != null)
			{
				SubDExec.CurrentSelection.Clear();
			}

			Global.ClearSelectionHits();
			foreach (var face in facesToSmooth)
			{
				// Faces are added by UniqueId. Each appears once because GetPolyFacesWithinGizmo
				// removes duplicates.
				newSelection.Add((ulong)face.UniqueId);
			}
			SubDExec.CurrentSelection = newSelection;

			if (SubDExec.CurrentSelection.GetSelectionCount() == 0)
			{
				return;
			}
			SendCommand();
		}

		/// <summary>
		/// Finds the vertices within brush.Radius times OnePixelSize of centerPoint, searched from
		/// the hit entity along the hit ray. It returns every face touching those vertices, in
		/// first-seen order, with the HashSet keeping each face only once.
		/// </summary>
		IwTArray<IwPolyFace> GetPolyFacesWithinGizmo(SelectionHit objHit, IwVector3d centerPoint)
		{
			var facesWithinGizmoRadius = new IwTArray<IwPolyFace>();
			var alreadyAddedFaces = new HashSet<IwPolyFace>();

			IwTArray<IwPolyVertex> vertsInRadius = (Global.CurrentEditingObject as VPGASubDObject)
				.GetVerticesWithinRadius(objHit.GetHitEntity(), centerPoint, objHit.rayVector,
					brush.Radius * OnePixelSize());

			var facesList = new IwTArray<IwPolyFace>();

			foreach (var vert in vertsInRadius)
			{
				vert.GetPolyFaces(facesList);
			
				foreach (var iface in facesList.Where(iface => !alreadyAddedFaces.Contains(iface)))
				{
					alreadyAddedFaces.Add(iface);
					facesWithinGizmoRadius.Add(iface);
				}
			}

			return facesWithinGizmoRadius;
		}

		public override void MouseMove(object sender, IwMouseData mData)
		{
			GlobalFramework.UICallback.DisableSWSelection();
			var moveData = mData;

			IwProjectionPlaneType projType = IwProjectionPlaneType.PROJ_PLANE_VIEWING;

			// In move mode the event goes to ProcessMouseMoveInMoveMode, and neither the brush nor
			// the smoothing is updated.
			if (s_InMoveMode)
			{
				ProcessMouseMoveInMoveMode(moveData);
				return;
			}

			IwSelectionType selectionType = IwSelectionType.IW_SELECT_STANDARD;

			Global.ClearSelectionHits();

			if (SubDObject.ReferenceGeometry != null)
			{
				selectionType = IwSelectionType.IW_SELECT_STANDARD;
			}
			var mouseSelection = new Selection(moveData.X, moveData.Y, projType, selectionType, Global.ActiveViewport);
					mouseSelection.SubObjPickingFilter = IwSubObjectFilterType.FILTER_POLYFACE;

			IwSelectedPoint selectionPoint = mouseSelection.PickAndSnap(SubDObject.SnappingParameters, SelectedPoints);

			IwPolyFace face = selectionPoint.subObjectHit as IwPolyFace;
			IwPolyEdge edge = selectionPoint.subObjectHit as IwPolyEdge;
			IwPolyVertex vert = selectionPoint.subObjectHit as IwPolyVertex;

			// Brush orientation is the face normal for a face, the mean of two face normals for an
			// edge, and the mean of all incident face normals for a vertex. If none of these is
			// picked, the brush keeps its previous placement.
			if (face != null)
			{
				brush.LocalPlacement = CreateAxisOnFaceFromSelectedFace(face, selectionPoint.point);
			}
			else if (edge != null)
			{
				brush.LocalPlacement = CreateAxisOnFaceFromSelectedEdge(edge, selectionPoint.point);
			}
			else if (vert != null)
			{
				brush.LocalPlacement = CreateAxisOnFaceFromSelectedVert(vert, selectionPoint.point);
			}

			double value = 5d;
			// Uses the Manhattan distance against the last stored point: a move from (100,100) to
			// (103,103) gives 6, which is more than 5 and smooths, while (102,102) gives 4 and
			// does not.
			if (DraggingMouse &&
					(Math.Abs(selectionPoint.screenX - SelectedPoints.LastElement.screenX) +
						Math.Abs(selectionPoint.screenY - SelectedPoints.LastElement.screenY) >
						value))
			{
				SelectionHit objSelHit = Global.GetClosestSelectionHit();
				if (objSelHit.GetHitEntity() != null)
				{
					IwTArray<IwPolyFace> facesToSmooth = GetPolyFacesWithinGizmo(objSelHit, selectionPoint.point);
					// If no faces are found, the selection built below stays empty, so the count
					// check returns before SelectedPoints is updated.
					if (facesToSmooth.Size == 0)
					{
						// clear all selected polyFaces here
						ClearAlternateSelections(SubDObject);
						Global.RepaintAllViews();
					}

					var newSelection = new PolyFaceSelection(SubDExec);

					newSelection.Clear();
					if (SubDExec.CurrentSelection != null)
					{
						SubDExec.CurrentSelection.Clear();
					}

					Global.ClearSelectionHits();
					foreach (var selectedFace in facesToSmooth)
					{
						newSelection.Add((ulong)selectedFace.UniqueId);
					}
					SubDExec.CurrentSelection = newSelection;
					if (SubDExec.CurrentSelection.GetSelectionCount() == 0)
					{
						return;
					}
					SendCommand();
				}
			}

			// SelectedPoints holds only the latest point, which is overwritten on each move. The
			// 5-pixel test therefore measures distance since the previous move event, not since
			// the last smoothing.
			if (SelectedPoints.Size == 0)
			{
				SelectedPoints.Add(selectionPoint);
			}
			else
			{
				SelectedPoints[SelectedPoints.Size - 1] = selectionPoint;
			}

			ClearAlternateSelections(SubDObject);
			Global.RepaintAllViews();
		}

		private IwAxis2Placement CreateAxisOnFaceFromSelectedVert(IwPolyVertex vert, IwVector3d point)
		{
			var faces = new IwTArray<IwPolyFace>();
			vert.GetPolyFaces(faces);
			var count = 0;
			var normalVector = new IwVector3d(0, 0, 0);
			foreach (var face in faces)
			{
				normalVector += face.GetNormal();
				count++;
			}

			// The summed normals are divided by the face count but not normalized.
			normalVector /= count;

			return new IwAxis2Placement(point, normalVector);
		}

		private IwAxis2Placement CreateAxisOnFaceFromSelectedEdge(IwPolyEdge edge, IwVector3d point)
		{
			IwAxis2Placement brushPlacement;

			IwPolyFace face = edge.PolyFace;
			IwVector3d normalVector = new IwVector3d(0, 0, 0);
			// A non-null Radial means a neighbouring face shares the edge, so the two normals are
			// averaged. A boundary edge falls back to its single face's normal.
			if (edge.Radial != null)
			{
				IwPolyFace otherFace = edge.Radial.PolyFace;
				IwVector3d normal1 = face.GetNormal();
				IwVector3d normal2 = otherFace.GetNormal();
				normalVector = (normal1 + normal2) / 2;
				brushPlacement = new IwAxis2Placement(point, normalVector);
			}
			else
			{
				brushPlacement = CreateAxisOnFaceFromSelectedFace(face, point);
			}

			return brushPlacement;
		}

		private IwAxis2Placement CreateAxisOnFaceFromSelectedFace(IwPolyFace face, IwVector3d point)
		{
			IwVector3d normalVector = face.GetNormal();
			IwAxis2Placement brushPlacement = new IwAxis2Placement(point, normalVector);
			return brushPlacement;
		}

		public override void BeginMode(AbstractSubObjectCommand workingCommand)
		{
			originalDisplayMode = SubDObject.DisplayMode;
			SubDObject.DisplayMode = DisplayMode.SHADED;

			m_SmoothCmd = new FaceSmoothCmd(SubDExec);
			m_SmoothCmd.RadiusInPixels = Global.OpenContext.SmoothCmdRadius;
			m_SmoothCmd.Strength = Global.OpenContext.SmoothCmdStrength;

			m_SmoothCmd.PropertyChanged += OnCommandPropChange;

			// The gizmo starts with the stored pixel radius and is then registered in the
			// context's gizmo container.
			brush = new CircleGizmo("SmoothPaintGizmo", Global.OpenContext.GizmoObjContainer, GeomObject, null, null,
				m_SmoothCmd.RadiusInPixels);

			brush.Radius = 50;
			brush.Radius = m_SmoothCmd.RadiusInPixels;

			brush.IsVisible = true;
			brush.needsUpdate = true;

			GlobalFramework.UICallback.SetPropertyGridObject(m_SmoothCmd);

			// The mesh is flagged as modified and the object invalidated so the shaded display and
			// the brush redraw before the first stroke.
			SubDExec.OnMeshModified(GeomOperationTypes.ATTRIBUTE_MODIFIED_OP | GeomOperationTypes.ALL_TOPOLOGY_OPS |
						GeomOperationTypes.ALL_GEOMETRY_OPS | GeomOperationTypes.DISPLAY_TOPOLOGY_OP);
			SubDObject.Invalidate(ValidationTypes.COMMAND_VALIDATION | ValidationTypes.GRAPHICS_CHILDREN);

			GlobalFramework.UICallback.RepaintMainWindow();
		}
	}
}
