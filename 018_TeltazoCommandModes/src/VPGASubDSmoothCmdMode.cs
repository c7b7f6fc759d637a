/*
 * Runs a brush-style smoothing mode on a subdivision mesh. BeginMode saves the display mode,
 * switches to the mesh view, builds a FaceSmoothCmd seeded with the radius and strength stored in
 * the open context, and creates a circle gizmo. MouseMove orients the gizmo to the face, edge or
 * vertex under the cursor. While the left button is held, MouseDown and MouseMove collect the
 * faces under the brush, make them the current selection and send the smooth command. A
 * right-button release accepts, and EndMode writes the settings back unless cancelled, disposes
 * the gizmo and restores the display mode, so BeginMode must run before the mouse handlers or
 * EndMode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;


namespace Teltazo.CommandModes
{
	public class VPGASubDSmoothCmdMode : VPGASubDPointCollectionCmdMode
	{
		/// <summary>
		/// Gizmo drawn at the cursor. Its Radius is in pixels and is kept equal to
		/// m_SmoothCmd.RadiusInPixels.
		/// </summary>
		public CircleGizmo brush;
		public FaceSmoothCmd m_SmoothCmd;
		/// <summary>
		/// Captured in BeginMode before it forces SubDMesh, and put back in EndMode.
		/// </summary>
		private SubDDisplayMode originalDisplayMode;

		public VPGASubDSmoothCmdMode()
		{
		}


		public override void Render(Viewport viewport)
		{
			// Help text is drawn only in the active viewport, so it appears once rather than in
			// every view.
			if (viewport == Global.ActiveViewport)
			{
				string[] txtLines = { "Left Click and Hold to Smooth", "Right Click to Accept" };
				Viewport.DrawHelpStringsOnScreen(txtLines, 5, 30, Global.PlatformSettings.TextColor);
			}
		}

		public override string ToString()
		{
			return "Paint Relax";
		}

		/// <summary>
		/// Returns the world length of one screen pixel, measured at the midpoint of the object's
		/// local bounding box. For example, at 0.25 units per pixel, a 40-pixel brush covers a
		/// 10-unit world radius.
		/// </summary>
		public double OnePixelSize()
		{
			IwExtent3d ext = SubDExec.LocalBoundingBox;
			IwVector3d diag = ext.Evaluate(0.5, 0.5, 0.5);
			return Global.ActiveViewport.GetOnePixelSizeInWorldSpace(diag);
		}

		public override IwStatus SendPointCollectionCommand()
		{
			// The face selection is handed to the command before Send, so the smooth acts on the
			// faces picked by the mouse handler. Clearing the selection afterwards makes each
			// stamp start from an empty selection.
			m_SmoothCmd.SetFaceSelection();
			m_SmoothCmd.OnePixelSize = OnePixelSize();
			m_SmoothCmd.Send();
			SubDExec.CurrentSelection.Clear();
			SubDObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.SubObjectSelection);
			return IwStatus.IW_SUCCESS;
		}

		public override void EndMode(bool cancelCommand = false)
		{
			// Settings are saved only on accept, so a cancelled session leaves the previous radius
			// and strength for the next BeginMode.
			if (cancelCommand == false)
			{
				//copy command settings to application context
				Global.OpenContext.SmoothCmdRadius = m_SmoothCmd.RadiusInPixels;
                Global.OpenContext.SmoothCmdStrength = m_SmoothCmd.Strength;
			}
			DraggingMouse = false;
			// The gizmo is disposed here, so brush must not be used after EndMode.
			brush.Dispose();
            GlobalCore.UICallback.SetPropertyGridObject(SubDObject);
            SubDObject.DisplayMode = originalDisplayMode;
            base.EndMode(cancelCommand);
		}

		/// <summary>
		/// Subscribed to the command's PropertyChanged in BeginMode. Any property edit resyncs the
		/// gizmo radius with the command's pixel radius and repaints.
		/// </summary>
		public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
		{
			brush.Radius = m_SmoothCmd.RadiusInPixels;
			Global.RepaintAllViews();
		}


		public override void MouseUp(object sender, IwMouseData mData)
		{
			// A right-button release accepts the mode and skips the base handling.
			if (mData.RightButton)
			{
				this.Accept();
				return;
			}
			DraggingMouse = false;
			base.MouseUp(sender, mData);
		}

		public override void MouseDown(object sender, IwMouseData mData)
		{
			// Turning this on lets MouseMove apply further stamps during the drag.
			DraggingMouse = true;
			IwMouseData m_MouseMsg = mData;
			Global.ClearSelectionHits();
			IwSelectionType selType = IwSelectionType.ExistingObjects;
			IwProjectionPlaneType plane = IwProjectionPlaneType.ConstructionPlane;//start the pick ray from under the object.
			// Picks with every sub-object type allowed, and the closest point on the object
			// becomes the brush centre.
			IwSelectedPoint pointData = new Selection(m_MouseMsg.X, m_MouseMsg.Y, plane, selType, Global.ActiveViewport)
			{
				SubObjPickingFilter = IwSubObjectFilterType.AllSubObjectTypes
			}.PickAndSnap(SubDObject.SnappingParameters, SelectedPoints);

			SelectionHit ptrHit = Global.GetClosestSelectionHit();
			// A click that misses the object only clears alternate selections and repaints, with
			// no smoothing.
			if (Global.SelectionHitCount() == 0)
			{
				ClearAlternateSelections(SubDObject);
				Global.RepaintAllViews();
				return;
			}
			if (ptrHit.GetHitSubObject() != null)
			{
				IwTArray<IwPolyFace> polyFaces = GetPolyFacesWithinGizmo(ptrHit, pointData.ClosestPointOnObject);

				// If no faces fall under the brush, the click sends nothing.
				if (polyFaces.Size == 0) return;

				// A fresh selection replaces the current one, so each stamp smooths only the faces
				// under the brush at this spot instead of adding to earlier stamps.
				PolyFaceSelection faceSelection = new PolyFaceSelection(this.SubDExec);
				faceSelection.Clear();
				if (SubDExec.CurrentSelection != null)
				{
					SubDExec.CurrentSelection.Clear();
				}
				Global.ClearSelectionHits();//don't leave selection hits for faces we are changing to the selection
				for (int i = 0; i < polyFaces.Size; i++)
				{
					faceSelection.Add(polyFaces[i].UniqueId);
				}
				SubDExec.CurrentSelection = faceSelection;


				if (SubDExec.CurrentSelection.GetSelectionCount() != 0)
				{
					this.SendPointCollectionCommand();
				}
			}
		}

		/// <summary>
		/// Gathers every face that touches a vertex within the brush's world radius, which is the
		/// pixel radius times OnePixelSize. The hash set keeps faces unique, so a face touching
		/// three selected vertices is added once. Faces appear in the order they are first met.
		/// </summary>
		private IwTArray<IwPolyFace> GetPolyFacesWithinGizmo(SelectionHit objHit, IwVector3d centerPoint)
		{
			IwTArray<IwPolyFace> tArrFaces = new IwTArray<IwPolyFace>();

			HashSet<IwPolyFace> processedPolygons = new HashSet<IwPolyFace>();
			double distanceToGizmoCenter = brush.Radius * OnePixelSize();
			IwTArray<IwPolyVertex> selectedVertices = (Global.CurrentEditingObject as VPGASubDObject).GetVerticesWithinRadius(objHit.GetHitSubObject(), centerPoint, objHit.rayVector, distanceToGizmoCenter);
			IwTArray<IwPolyFace> tArrPolyFace = new IwTArray<IwPolyFace>();


			foreach (IwPolyVertex vertex in selectedVertices)
			{
				vertex.GetPolyFaces(tArrPolyFace);
				foreach (var IwPolyFace in tArrPolyFace)
				{
					if (!processedPolygons.Contains(IwPolyFace))
					{
						processedPolygons.Add(IwPolyFace);
						tArrFaces.Add(IwPolyFace);
					}
				}
			}
			return tArrFaces;
		}

		public override void MouseMove(object sender, IwMouseData mData)
		{
			PickingExecutive.Instance.PerformPickingAt(mData.X, mData.Y);

			IwMouseData m_MouseMsg = mData;

			IwProjectionPlaneType plane = IwProjectionPlaneType.ConstructionPlane;

			// In move mode this handler hands off and skips brush placement and smoothing.
			if (s_InMoveMode)
			{
				this.ProcessMouseMoveInMoveMode(m_MouseMsg);
				return;
			}

			//Vector of starting points of selection or cmd rays
			//Where the ray starts is the main diference between selection
			//and command mouse up/down rays.
			//Selection rays start out from the camera and go thru the points into the screen
			//into the virtual 3d world.
			//Cmd rays start out from underneath the virtual 3d world and go thru the points
			//straight up into the world and may not intersect the camera at all.

			//reset to blank slate
			//clear SelectionHit data
			IwSelectionType selType = IwSelectionType.ExistingObjects;
			Global.ClearSelectionHits();
			IwSelectedPoint pointData;
			Selection selObj = new Selection(m_MouseMsg.X, m_MouseMsg.Y, plane, selType, Global.ActiveViewport);

			// Hover picking is limited to faces, but the edge and vertex branches below still
			// handle those hit types.
			selObj.SubObjPickingFilter = IwSubObjectFilterType.Face;
			pointData = selObj.PickAndSnap(SubDObject.SnappingParameters, SelectedPoints);

			IwPolyFace polyFace = pointData.SubObjectHit as IwPolyFace;
			IwPolyEdge polyEdge = pointData.SubObjectHit as IwPolyEdge;
			IwPolyVertex polyVert = pointData.SubObjectHit as IwPolyVertex;

			// The gizmo is placed at the hit point along the surface normal. When nothing is hit,
			// the previous placement stays.
			if (polyFace != null)
			{
				brush.LocalPlacement = CreateAxisOnFaceFromSelectedFace(polyFace, pointData.ClosestPointOnObject);
			}
			else if (polyEdge != null)
			{
				brush.LocalPlacement = CreateAxisOnFaceFromSelectedEdge(polyEdge, pointData.ClosestPointOnObject);
			}
			else if (polyVert != null)
			{
				brush.LocalPlacement = CreateAxisOnFaceFromSelectedVert(polyVert, pointData.ClosestPointOnObject);
			}


			// A stamp needs dragging plus a Manhattan move above 5 pixels from the recorded point.
			// For example, 3 right and 3 down sums to 6 and stamps, while 2 and 2 sums to 4 and
			// does not.
			if (DraggingMouse && (Math.Abs(pointData.ScreenX - SelectedPoints.LastElement.ScreenX) + Math.Abs(pointData.ScreenY - SelectedPoints.LastElement.ScreenY) > 5))
			{

				SelectionHit ptrHit = Global.GetClosestSelectionHit();
				if (ptrHit.GetHitSubObject() != null)
				{
					IwTArray<IwPolyFace> polyFaces = GetPolyFacesWithinGizmo(ptrHit, pointData.ClosestPointOnObject);

                	// An empty result here does not return early. It clears and repaints, and the
                	// count check below then stops the empty selection from being sent.
                	if (polyFaces.Size == 0)
					{
						ClearAlternateSelections(SubDObject);
						Global.RepaintAllViews();
					}

					PolyFaceSelection faceSelection = new PolyFaceSelection(this.SubDExec);
					faceSelection.Clear();
					if (SubDExec.CurrentSelection != null)
					{
						SubDExec.CurrentSelection.Clear();
					}
					Global.ClearSelectionHits();//don't leave selection hits for faces we are changing to the selection
					for (int i = 0; i < polyFaces.Size; i++)
					{
						faceSelection.Add(polyFaces[i].UniqueId);
					}
					SubDExec.CurrentSelection = faceSelection;


					if (SubDExec.CurrentSelection.GetSelectionCount() != 0)
					{
						this.SendPointCollectionCommand();
					}
				}
			}

			// SelectedPoints keeps a single entry that is replaced on every move. The 5-pixel test
			// is therefore measured from the previous mouse move, not from the last stamp.
			if (SelectedPoints.Size == 0)
				SelectedPoints.Add(pointData);
			else
				SelectedPoints[SelectedPoints.Size - 1] = pointData;

			ClearAlternateSelections(SubDObject);
			Global.RepaintAllViews();
		}

		/// <summary>
		/// Averages the normals of all faces around the vertex without normalizing. For example,
		/// normals (0,0,1) and (1,0,0) give (0.5,0,0.5).
		/// </summary>
		IwAxis2Placement CreateAxisOnFaceFromSelectedVert(IwPolyVertex vert, IwVector3d point)
		{
			IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
			vert.GetPolyFaces(polyFaces);
			int avgCount = 0;
			IwVector3d totNormal = new IwVector3d(0, 0, 0);
			foreach (IwPolyFace face in polyFaces)
			{
				totNormal += face.GetNormal();
				avgCount++;
			}
			totNormal /= avgCount;
			return new IwAxis2Placement(point, totNormal);
		}


		IwAxis2Placement CreateAxisOnFaceFromSelectedEdge(IwPolyEdge edge, IwVector3d point)
		{
			IwAxis2Placement newPoint;
			IwPolyFace face = edge.PolyFace;
			IwVector3d axis_end = new IwVector3d(0, 0, 0);

			//there are two faces associated with each edge
			//but we pick only one of the faces as the current normal.
			//where the edege is, we set the normal 1/2 in between the two faces
			//so the normal is now on the edge
			if (edge.Radial != null)
			{
				IwPolyFace face2 = edge.Radial.PolyFace;

				IwVector3d ptDirection = face.GetNormal();
				IwVector3d ptDirection2 = face2.GetNormal();
				axis_end = (ptDirection + ptDirection2) / 2.0;


				newPoint = new IwAxis2Placement(point, axis_end);
			}
			else
			{
				newPoint = CreateAxisOnFaceFromSelectedFace(face, point);
			}

			return newPoint;
		}

		IwAxis2Placement CreateAxisOnFaceFromSelectedFace(IwPolyFace face, IwVector3d point)
		{
			IwAxis2Placement newPoint;
			IwVector3d normal = face.GetNormal();



			newPoint = new IwAxis2Placement(point, normal);

			return newPoint;
		}

		public override void BeginMode(CommandWithParameters workingCommand)
		{
			// The display mode is stored before it is switched, so EndMode can restore it.
			this.originalDisplayMode = SubDObject.DisplayMode;
			SubDObject.DisplayMode = SubDDisplayMode.SubDMesh;
			// The command is created and seeded before the gizmo, because the gizmo takes its
			// starting radius from the command.
			m_SmoothCmd = new FaceSmoothCmd(SubDExec);
            m_SmoothCmd.RadiusInPixels = Global.OpenContext.SmoothCmdRadius;
			m_SmoothCmd.Strength = Global.OpenContext.SmoothCmdStrength;
			m_SmoothCmd.PropertyChanged += OnCommandPropChange;
			brush = new CircleGizmo("SmoothPaintGizmo", Global.OpenContext.GizmoObjContainer, GeomObject, this, null, null, m_SmoothCmd.RadiusInPixels);
			brush.Radius = 50.0;
			brush.Radius = m_SmoothCmd.RadiusInPixels;
			brush.IsVisible = true;
			brush.needsUpdate = true;
			// The property grid shows the command so radius and strength can be edited live, which
			// in turn triggers OnCommandPropChange.
			GlobalCore.UICallback.SetPropertyGridObject(m_SmoothCmd);//props to edit in properties window
            SubDExec.OnMeshModified(GeomOperationTypes.All
            | GeomOperationTypes.Topology
			| GeomOperationTypes.Geometry
			| GeomOperationTypes.GraphicalChangeOnly);
            SubDObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.SubObjectSelection);
            GlobalCore.UICallback.RepaintMainWindow();
        }
	}
}
