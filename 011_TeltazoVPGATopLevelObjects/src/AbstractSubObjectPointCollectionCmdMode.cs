/*
 * Collects points picked on a subdivision object into an ordered list for a subclass to turn into
 * a command through SendPointCollectionCommand, and draws those points with prompts, red markers
 * and connecting lines. The last element of the list is the working point: the rotation center,
 * the delete shortcut, the move shortcut and the prompt placement all read it. ProcessControlKeys
 * with Shift selects the last hit sub-object, sends a TransformSelectedCmd and stores it with a
 * copy of the point in the shared move fields. ProcessMouseMoveInMoveMode then reuses that stored
 * command on each mouse move, so the Shift call must come first.
 * ConvertSelectedPointsToControlPolygon maps points picked on the subdivided surface back onto the
 * control cage.
 */
using System.Drawing;
using Teltazo.OpenGL;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using System.Text;

namespace Teltazo.VPGATopLevelObjects
{
	public abstract class AbstractSubObjectPointCollectionCmdMode : AbstractSubObjectCommandMode
	{
		/// <summary>
		/// Ordered pick list. BeginMode empties whichever list the SelectedPoints setter last
		/// assigned.
		/// </summary>
		protected IwTArray<IwSelectedPoint> m_selectedPoints = new IwTArray<IwSelectedPoint>();
		protected IwTArray<IwSelectedPoint> m_PreviousSelectedPoints = new IwTArray<IwSelectedPoint>();
		// string data for usr prompt displays
		public string zeroSelectedPointsPrompt;
		/// <summary>
		/// Render shows this prompt only when exactly one point is selected.
		/// </summary>
		public string oneSelectedPointsPrompt;
		/// <summary>
		/// Shown at exactly two points. With two points the prompt held by
		/// moreThanTwoSelectedPointsPrompt is drawn too, at the same screen offset.
		/// </summary>
		public string twoSelectedPointsPrompt;
		/// <summary>
		/// Despite the name, Render draws this prompt for two or more points (Size &gt;= 2).
		/// </summary>
		public string moreThanTwoSelectedPointsPrompt;

		public bool DrawLinesBetweenPoints { get; set; }
		/// <summary>
		/// When set, Render draws a symmetry line from the first to the last collected marker
		/// point.
		/// </summary>
		public bool AxisSnapped { get; set; }
		public bool ParallelAndPerpendicular { get; set; }
		public IwVector3d ParallelPerpLineStart { get; set; }
		public IwVector3d ParallelPerpLineEnd { get; set; }

		/// <summary>
		/// Render ignores this flag while Shift or Ctrl is held or while the list is empty.
		/// </summary>
		public bool SkipDrawingSelectedPoints { get; set; }
		/// <summary>
		/// Suppresses only the red polyline through two or more points. Markers are still drawn.
		/// </summary>
		public bool SkipDrawingLinesBetweenPoints { get; set; }

		public bool DraggingMouse { get; set; }

		/// <summary>
		/// In Render, a point whose hit does not match a required kind sets the No cursor and gets
		/// no marker. Edges are checked first, then faces, then vertices.
		/// </summary>
		protected bool RequirePickVertices { get; set; }
		protected bool RequirePickEdges { get; set; }
		protected bool RequirePickFaces { get; set; }

		public IwTArray<IwSelectedPoint> SelectedPoints
		{
			get { return m_selectedPoints; }
			set { m_selectedPoints = value; }
		}

		public IwTArray<IwSelectedPoint> PreviousSelectedPoints
		{
			get { return m_PreviousSelectedPoints; }
			set { m_PreviousSelectedPoints = value; }
		}

		/// <summary>
		/// Both constructors start with FirstPoint true. Only this one binds a command.
		/// </summary>
		public AbstractSubObjectPointCollectionCmdMode(CommandWithParameters command) : base()
		{
			CurrentCommand = command;
			FirstPoint = true;
		}

		public AbstractSubObjectPointCollectionCmdMode() : base()
		{
			FirstPoint = true;
		}

		public bool FirstPoint { get; set; }
		bool mouseIsDown;

		public bool MouseIsDown
		{
			get { return mouseIsDown; }
			set { mouseIsDown = value; }
		}
		private bool objectSelection = true;

		public bool ObjectSelection
		{
			get { return objectSelection; }
			set { objectSelection = value; }
		}

		/// <summary>
		/// The list is cleared before the base runs, so the base mode starts with no picks.
		/// </summary>
		public override void BeginMode(CommandWithParameters workingCommand)
		{
			m_selectedPoints.Clear();
			base.BeginMode(workingCommand);
		}

		public abstract IwStatus SendPointCollectionCommand();

		/// <summary>
		/// Only pops the mode and repaints. Sending the collected points is left to
		/// SendPointCollectionCommand.
		/// </summary>
		public override void Accept()
		{
			// Remove the command mode from the manager.
			CmdModeManager.PopCommandMode(false);
			Global.RepaintAllViews();
		}

		/// <summary>
		/// Needs at least two points, because GetRotationCenterPoint uses the next-to-last one.
		/// </summary>
		public override bool HasRotationCenterPoint()
		{
			if (m_selectedPoints.Size > 1)
				return true;
			return false;
		}

		public override IwVector3d GetRotationCenterPoint()
		{
			// With three points this returns the second point's location. With fewer than two
			// points it returns Zero.
			if (m_selectedPoints.Size > 1)
				return m_selectedPoints.NextToLastElement.ClosestPointOnObject;
			return IwVector3d.Zero;
		}

		/// <summary>
		/// Does nothing in SubDMesh display mode. In SubDCage mode, the first edge hit returns from
		/// the whole method, so points after it stay unconverted.
		/// </summary>
		public void ConvertSelectedPointsToControlPolygon()
		{
			if (SubDObject.DisplayMode == SubDDisplayMode.SubDMesh)
				return;
			foreach (IwSelectedPoint selectedPoint in SelectedPoints)
			{
				if (selectedPoint.SubObjectHit is IwPolyEdge edge)
				{
					if (SubDObject.DisplayMode == SubDDisplayMode.SubDCage)
						return;
					IwVector3d startPoint = SubDObject.GetSubDVertexPoint(edge.StartVertex.UniqueId);
					IwVector3d endPoint = SubDObject.GetSubDVertexPoint(edge.EndVertex.UniqueId);
					// The fraction of the subdivided edge length from its start to the hit point.
					// For example, 3 / 4 gives 0.75, which is then evaluated on the cage edge. The
					// clamp keeps the result in [0,1].
					double parameter = startPoint.DistanceBetween(selectedPoint.ClosestPointOnObject) / startPoint.DistanceBetween(endPoint);
					if (parameter < 0.0)
						parameter = 0.0;
					if (parameter > 1.0)
						parameter = 1.0;
					IwVector3d point = edge.Evaluate(parameter);
					selectedPoint.ClosestPointOnObject = SubDObject.PointInWorldSpace(point);
				}
				if (selectedPoint.SubObjectHit is IwPolyFace polyFace)
				{
					// The subdivided and cage lists are filled in the same loop, so their indices
					// match. Barycentric weights taken on the subdivided polygon then place the
					// point at the same relative spot on the cage polygon.
					IwTArray<IwPolyEdge> ptaEdge = new IwTArray<IwPolyEdge>();
					polyFace.GetPolyEdges(ptaEdge);
					IwTArray<IwVector3d> subDPoints = new IwTArray<IwVector3d>();
					IwTArray<IwVector3d> cagePoints = new IwTArray<IwVector3d>();
					foreach (IwPolyEdge item in ptaEdge)
					{
						IwVector3d subDVertexPoint = SubDObject.GetSubDVertexPoint(item.StartVertex.UniqueId);
						subDPoints.Add(subDVertexPoint);
						cagePoints.Add(item.StartPoint);
					}
					IwTArray<double> ptaw = new IwTArray<double>();
					IwGeometryUtilities.ComputeBaryCentricWeights(selectedPoint.ClosestPointOnObject, subDPoints, ptaw);
					IwVector3d baryCentricPoint = IwGeometryUtilities.ComputeBaryCentricCoordinate(cagePoints, ptaw);
					selectedPoint.ClosestPointOnObject = SubDObject.PointInWorldSpace(baryCentricPoint);
				}
				if (selectedPoint.SubObjectHit is IwPolyVertex polyVertex)
				{
					// A vertex hit snaps straight to the cage vertex position, converted to world
					// space.
					selectedPoint.ClosestPointOnObject = SubDObject.PointInWorldSpace(polyVertex.Point);
				}
			}
		}

		/// <summary>
		/// Detaches points hit on any object other than objectToKeep by clearing both ObjectHit and
		/// SubObjectHit. Points with no hit are left unchanged.
		/// </summary>
		public void ClearAlternateSelections(object objectToKeep)
		{
			foreach (IwSelectedPoint selectedPoint in SelectedPoints)
			{
				if (selectedPoint.ObjectHit != null && selectedPoint.ObjectHit != objectToKeep)
				{
					selectedPoint.ObjectHit = null;
					selectedPoint.SubObjectHit = null;
				}
			}
		}

		public override bool HasCommandFocusLocked()
		{
			return true;
		}

		/// <summary>
		/// Picks against reference geometry when one is set, otherwise against the object itself.
		/// The method reads SelectedPoints.LastElement and s_TransformCommand without checks, so it
		/// needs a non-empty list and a prior Shift press handled by ProcessControlKeys.
		/// </summary>
		public void ProcessMouseMoveInMoveMode(IwMouseData e)
		{
			IwSelectionType pick = IwSelectionType.SelfSelection;
			if (SubDObject.ReferenceGeometry != null)
				pick = IwSelectionType.ReferenceGeometry;
			IwProjectionPlaneType planes = IwProjectionPlaneType.ConstructionPlane;
			IwTArray<IwPolyFace> notSelectableFaces = null;
			IwTArray<IwPolyEdge> notSelectableEdges = null;
			IwTArray<IwPolyVertex> notSelectableVertices = null;
			if (SelectedPoints.Size > 0)
			{
				// The last point's no-snap elements are made unselectable only for the duration of
				// the pick. The finally block restores them even if the pick throws.
				SelectedPoints.LastElement.SetNoSnapArrays(out notSelectableVertices, out notSelectableEdges, out notSelectableFaces);
				IwSelectedPoint.MakeSnapArraysNotSelectable(notSelectableVertices, notSelectableEdges, notSelectableFaces);
			}
			try
			{
				Global.ClearSelectionHits();
				Selection selection = new Selection(e.X, e.Y, planes, pick, Global.ActiveViewport);
				s_TempMovePoint = selection.PickAndSnap(SubDObject.SnappingParameters, SelectedPoints);
			}
			finally
			{
				IwSelectedPoint.MakeSnapArraysSelectable(notSelectableVertices, notSelectableEdges, notSelectableFaces);
			}
			// Calculate new location for last selected point.
			IwAxis2Placement currentDrag = new IwAxis2Placement(false);
			// Projects the new pick onto the last point's ray. For example, with the point at
			// (0,0,0), a unit ray (0,0,1) and a pick at (2,0,5), dPara1 is 5, the start becomes
			// (0,0,5) and the translation is (2,0,0).
			IwGeometryUtilities.LineClosestPoint(SelectedPoints.LastElement.ClosestPointOnObject, SelectedPoints.LastElement.RayVector, s_TempMovePoint.ClosestPointOnObject, out var dPara1);
			IwVector3d startPointAdjustment = SelectedPoints.LastElement.ClosestPointOnObject + dPara1 * SelectedPoints.LastElement.RayVector;
			// When the pick lands on a sub-object, the projection is dropped and the full offset
			// from the original point is used.
			if (s_TempMovePoint.SubObjectHit != null)
				startPointAdjustment = SelectedPoints.LastElement.ClosestPointOnObject;
			IwVector3d translationAmount = s_TempMovePoint.ClosestPointOnObject - startPointAdjustment;
			currentDrag.Translate(translationAmount);
			// The same command instance created in ProcessControlKeys gets the new placement on
			// every move. The meshes are then fully rebuilt without rebuilding the subdivision
			// meshes.
			s_TransformCommand.Transform = currentDrag;
			s_TransformCommand.UpdateCommandIfInvalid();
			SubDObject.Invalidate(ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics | ValidationTypes.AllGraphics);

			SubDModelViewManager.MeshUpdateOptions meshUpdateOptions = new SubDModelViewManager.MeshUpdateOptions();
			meshUpdateOptions.ForceFullUpdate = true;
			meshUpdateOptions.UpdateSubdivisionMeshes = false;
			SubDObject.SubDModelViewManager.UpdateMeshes(SubDObject, meshUpdateOptions);
			Global.RepaintAllViews();
		}

		/// <summary>
		/// Returns true when the key press was consumed. Shift is tested first, so it wins when
		/// both modifiers apply. The mouseDown argument is not read.
		/// </summary>
		public bool ProcessControlKeys(bool mouseDown)
		{
			if (SubDObject != null)
			{
				if ((NativeMethods.IsKeyDown(WindowsKey.ShiftKey)) && (SelectedPoints.Size > 0) && (SelectedPoints.LastElement.ObjectHit == SubDObject) && (SelectedPoints.LastElement.SubObjectHit != null))
				{
					// reset current working point to maintain move functionality with different picks
					s_InMoveMode = true;
					// Copies the last point into the shared move state, which
					// ProcessMouseMoveInMoveMode reads on later moves.
					s_TempMovePoint = new IwSelectedPoint(SelectedPoints.LastElement);

					SubDExecutive executive = SubDObject.SubDExec;
					// Selects just the last hit sub-object, then sends a transform with a new
					// placement. The command is kept in s_TransformCommand for later updates.
					AbstractPolySelection newSelection = AbstractPolySelection.CreateSelection(executive, SelectedPoints.LastElement.SubObjectHit as IIdentifiable);
					var selCmd = new SelectionCmd(executive, newSelection);
					selCmd.Send();
					s_TransformCommand = new TransformSelectedCmd(executive);
					IwAxis2Placement currentDrag = new IwAxis2Placement(false);
					s_TransformCommand.Transform = currentDrag;
					s_TransformCommand.Send();
					SubDObject.Invalidate(ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics);

					SubDModelViewManager.MeshUpdateOptions meshUpdateOptions = new SubDModelViewManager.MeshUpdateOptions();
					meshUpdateOptions.ForceFullUpdate = true;
					meshUpdateOptions.UpdateSubdivisionMeshes = false;
					SubDObject.SubDModelViewManager.UpdateMeshes(SubDObject, meshUpdateOptions);
					Global.RepaintAllViews();
					return true;
				}
			}
			// delete hit points
			if ((NativeMethods.IsKeyDown(WindowsKey.ControlKey)) && (SelectedPoints.Size > 0))
			{
				// Returns true whenever Ctrl is held and the list is non-empty, even when the last
				// point is not on this object and nothing is deleted.
				if ((SubDObject != null) && (SelectedPoints.LastElement.ObjectHit == SubDObject) && (SelectedPoints.LastElement.SubObjectHit != null))
				{
					SubDExecutive executive = SubDObject.SubDExec;
					AbstractPolySelection selection = AbstractPolySelection.CreateSelection(executive, SelectedPoints.LastElement.SubObjectHit as IIdentifiable);
					// The point's reference to the sub-object is cleared before the delete command
					// is sent.
					SelectedPoints.LastElement.SubObjectHit = null;
					var selCmd = new SelectionCmd(executive, selection);
					selCmd.Send();
					var delCmd = new TopoDeleteCmd(executive);
					delCmd.Send();
					SubDObject.Invalidate(ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics);

					SubDModelViewManager.MeshUpdateOptions meshUpdateOptions = new SubDModelViewManager.MeshUpdateOptions();
					meshUpdateOptions.ForceFullUpdate = true;
					meshUpdateOptions.UpdateSubdivisionMeshes = false;
					SubDObject.SubDModelViewManager.UpdateMeshes(SubDObject, meshUpdateOptions);
					Global.RepaintAllViews();
				}
				return true;
			}
			return false;
		}

		public override void Render(Viewport viewport)
		{
			// Prompts appear only in the active viewport and only with command-mode help enabled.
			// They are drawn 20 px right and 5 px down from the last point's screen position.
			if ((viewport == Global.ActiveViewport) && (SelectedPoints.Size > 0) && (Global.PlatformSettings.DisplayCommandModeHelp))
			{
				if ((SelectedPoints.Size == 1) && (oneSelectedPointsPrompt != null))
				{
					Viewport.DrawStringOnScreen(oneSelectedPointsPrompt, 20 + SelectedPoints.LastElement.ScreenX, 5 + SelectedPoints.LastElement.ScreenY, Global.PlatformSettings.TextColor, 16, ViewportFontStyle.Regular);
				}

				if ((SelectedPoints.Size == 2) && (twoSelectedPointsPrompt != null) && Global.PlatformSettings.DisplayCommandModeName)
				{
					StringBuilder outputText = new StringBuilder();
					StringBuilder publicDenameString = new StringBuilder();
					// publicDenameString is always empty, so the drawn text is the prompt, a
					// newline and a space.
					string concatenatedCommandNamePublicDefine = " "; // catches cases where NULL strings passed
					if (twoSelectedPointsPrompt != null)
						concatenatedCommandNamePublicDefine = twoSelectedPointsPrompt;
					outputText.AppendFormat("{0}\n {1}", concatenatedCommandNamePublicDefine, publicDenameString.ToString());
					Viewport.DrawStringOnScreen(outputText.ToString(), 20 + SelectedPoints.LastElement.ScreenX, 5 + SelectedPoints.LastElement.ScreenY, Global.PlatformSettings.TextColor, 16,
						ViewportFontStyle.Regular);
				}
				if ((SelectedPoints.Size >= 2) && (moreThanTwoSelectedPointsPrompt != null) && Global.PlatformSettings.DisplayCommandModeName)
				{
					StringBuilder outputText = new StringBuilder();
					StringBuilder publicDenameString = new StringBuilder();
					string concatenatedCommandNamePublicDefine = " ";
					// catches cases where NULL strings passed
					if (moreThanTwoSelectedPointsPrompt != null)
					{
						concatenatedCommandNamePublicDefine = moreThanTwoSelectedPointsPrompt;
					}
					outputText.AppendFormat("{0}\n {1}", concatenatedCommandNamePublicDefine, publicDenameString.ToString());
					Viewport.DrawStringOnScreen(outputText.ToString(), 20 + SelectedPoints.LastElement.ScreenX,
						5 + SelectedPoints.LastElement.ScreenY, Global.PlatformSettings.TextColor, 16,
						ViewportFontStyle.Regular);
				}
			}

			// Works on a local copy so the property stays unchanged while modifier keys override
			// it for this frame.
			bool skipDrawingSelectedPoints = SkipDrawingSelectedPoints;
			if (NativeMethods.IsKeyDown(WindowsKey.ShiftKey) || NativeMethods.IsKeyDown(WindowsKey.ControlKey))
			{
				skipDrawingSelectedPoints = false;
			}
			if (SelectedPoints.Size == 0)
			{
				skipDrawingSelectedPoints = false;
			}

			// While Shift is held, only the last point is drawn, as a gray then a white symmetry
			// point. No markers are collected, so neither the polyline nor the axis line is drawn.
			if (NativeMethods.IsKeyDown(WindowsKey.ShiftKey))
			{
				if (SelectedPoints.Size > 1)
				{
					IwVector3d middlePoint = SelectedPoints.LastElement.ClosestPointOnObject;
					if (SubDObject != null)
					{
						var sym = SubDObject.SubDExec.GetSymmetryDescription();
						Global.ActiveViewport.DrawSymmetryPoint(sym, middlePoint, 6, Color.Gray);
						Global.ActiveViewport.DrawSymmetryPoint(sym, middlePoint, 6, Color.White);
					}
				}
			}
			else
			{
				IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
				if (!skipDrawingSelectedPoints)
				{
					foreach (IwSelectedPoint selectedPoint in SelectedPoints)
					{
						// The cursor is reset for every point, so the cursor left after the loop
						// reflects the last point.
						if (RequirePickEdges && (!(selectedPoint.SubObjectHit is IwPolyEdge)) && (!(selectedPoint.SubObjectHit is IwEdge)))
						{
							GlobalCore.UICallback.SetActiveViewportCursor(Cursors.No);
						}
						else if (RequirePickFaces && (!(selectedPoint.SubObjectHit is IwPolyFace)) && (!(selectedPoint.SubObjectHit is IwFace)))
						{
							GlobalCore.UICallback.SetActiveViewportCursor(Cursors.No);
						}
						else if (RequirePickVertices && (!(selectedPoint.SubObjectHit is IwPolyVertex)) && (!(selectedPoint.SubObjectHit is IwVertex)))
						{
							GlobalCore.UICallback.SetActiveViewportCursor(Cursors.No);
						}
						else
						{
							GlobalCore.UICallback.SetActiveViewportCursor(Cursors.Arrow);
							var pointToDrawSymbolOn = selectedPoint.ClosestPointOnObject;

							// vertex selection, raw vertex drag and drop
							if (selectedPoint.SubObjectHit is IwPolyVertex hitVertex)
							{
								// In SubDMesh mode, a cage vertex marker moves to that vertex's
								// subdivided position.
								if ((selectedPoint.ObjectHit == SubDObject) && (SubDObject != null) && (SubDObject.DisplayMode == SubDDisplayMode.SubDMesh))
								{
									IwVector3d point = SubDObject.GetSubDVertexPoint(hitVertex.UniqueId);
									pointToDrawSymbolOn = SubDObject.PointInWorldSpace(point);
								}
							}
							if (selectedPoint.SubObjectHit is IwPolyEdge hitEdge)
							{
								if ((selectedPoint.ObjectHit == SubDObject) && (SubDObject != null) && (SubDObject.DisplayMode == SubDDisplayMode.SubDMesh))
								{
									// Finds the parameter of the hit on the subdivided edge and
									// evaluates the edge at it, placing the marker on the
									// displayed surface.
									SubDObject.ClosestPointToSubDEdge(hitEdge, selectedPoint.ClosestPointOnObject, out double u, out double d);
									IwVector3d point = hitEdge.Evaluate(u);
									pointToDrawSymbolOn = SubDObject.PointInWorldSpace(point);
								}
							}
							points.Add(pointToDrawSymbolOn);
						}
					}
					// Consecutive points are joined both as symmetry lines and as screen-space
					// lines, with a small screen-space dot at each point.
					if ((points.Size > 1) && (!SkipDrawingLinesBetweenPoints))
					{
						if (SubDObject != null)
						{
							var sym = SubDObject.SubDExec.GetSymmetryDescription();
							for (int index = 1; index < points.Size; index++)
							{
								Global.ActiveViewport.DrawSymmetryLine(sym, points[index - 1], points[index], 1, Color.Red.ToIwColor());
							}
							for (int index = 0; index < points.Size; index++)
							{
								Global.ActiveViewport.DrawScreenSpacePoint(points[index], 2, Color.Red.ToIwColor(), true);
							}
							for (int index = 1; index < points.Size; index++)
							{
								Global.ActiveViewport.DrawScreenSpaceLine(points[index - 1], points[index], 1, Color.Red.ToIwColor(), true);
							}
						}
					}
				}
				// points is empty whenever drawing selected points is skipped, so the axis line
				// then disappears as well.
				if (AxisSnapped && points.Size > 0)
				{
					if (SubDObject != null)
					{
						var sym = SubDObject.SubDExec.GetSymmetryDescription();
						Global.ActiveViewport.DrawSymmetryLine(sym, points.FirstElement,
							points.LastElement, 1, Color.Red.ToIwColor());
					}
				}
			}

			// Second pass: draws a red symmetry marker per point, positioned by the kind of
			// sub-object that was hit.
			if (SelectedPoints.Size > 0)
			{
				if (!skipDrawingSelectedPoints)
				{
					double edgeU = 0.0;
					double edgeDistance = 0.0;
					int pointCount = 0;
					foreach (IwSelectedPoint selectedPoint in SelectedPoints)
					{
						pointCount++;
						if ((selectedPoint.AuxGeometry != null) && (SubDObject != null))
						{
							IwExtent3d boundingBox = SubDObject.LocalBoundingBox;
							// One pixel's world size is measured at the object's bounding-box
							// center. The auxiliary geometry is drawn dotted with a 2-pixel
							// resolution and a 3-pixel gap.
							dOnePixelDistance =
								Global.ActiveViewport.GetOnePixelSizeInWorldSpace(boundingBox.Evaluate(0.5, 0.5, 0.5));
							double resolution = dOnePixelDistance * 2;
							double gapLength = dOnePixelDistance * 3;
							viewport.DrawDottedLine(selectedPoint.AuxGeometry, resolution, gapLength, 0.5, ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Blue));
						}

						IwVector3d pointToDrawSymbolOn = selectedPoint.ClosestPointOnObject;
						if (selectedPoint.SubObjectHit != null)
						{
							if (selectedPoint.ObjectHit is VPGASubDObject)
							{
								IwPolyVertex hitVertex = selectedPoint.SubObjectHit as IwPolyVertex;
								// Highlights under the cursor are cleared first, then an edge or
								// face hit is set as the new highlight. A disposed element gets no
								// marker at all.
								SubDObject.ClearSubObjectsUnderCursor(false, true);
								if ((hitVertex != null) && (!hitVertex.IsDisposed))
								{
									pointToDrawSymbolOn = SubDObject.PointInWorldSpace(hitVertex.Point);
									Global.ActiveViewport.DrawSymmetryPoint(SubDObject.SubDExec.GetSymmetryDescription(), pointToDrawSymbolOn, 6, Color.Red);
								}
								else
								{
									IwPolyEdge hitEdge = selectedPoint.SubObjectHit as IwPolyEdge;
									if ((hitEdge != null) && (!hitEdge.IsDisposed))
									{
										SubDObject.SetSubObjectUnderCursor(hitEdge);
										// The stored point is moved into node space, dropped onto
										// the edge, evaluated there and moved back to world space.
										IwVector3d temp = SubDObject.PointInNodeSpace(pointToDrawSymbolOn);
										hitEdge.DropPoint(temp, out edgeU, out edgeDistance);
										IwVector3d point = hitEdge.Evaluate(edgeU);
										pointToDrawSymbolOn = SubDObject.PointInWorldSpace(point);
										Global.ActiveViewport.DrawSymmetryPoint(SubDObject.SubDExec.GetSymmetryDescription(), pointToDrawSymbolOn, 6, Color.Red);
									}
									else
									{
										IwPolyFace hitPoly = selectedPoint.SubObjectHit as IwPolyFace;
										if ((hitPoly != null) && (!hitPoly.IsDisposed))
										{
											SubDObject.SetSubObjectUnderCursor(hitPoly);
											Global.ActiveViewport.DrawSymmetryPoint(SubDObject.SubDExec.GetSymmetryDescription(), pointToDrawSymbolOn, 6, Color.Red);
										}
									}
								}
							}
							else
							{
								if (SubDObject != null)
									Global.ActiveViewport.DrawSymmetryPoint(SubDObject.SubDExec.GetSymmetryDescription(), pointToDrawSymbolOn, 6, Color.Red);
							}
						}
						else
						{
							if (SubDObject != null)
								Global.ActiveViewport.DrawSymmetryPoint(SubDObject.SubDExec.GetSymmetryDescription(), pointToDrawSymbolOn, 6, Color.Red);
						}
					}
				}
			}
		}

		/// <summary>
		/// Move state shared between ProcessControlKeys, which creates it, and
		/// ProcessMouseMoveInMoveMode, which consumes it. s_InMoveMode is only ever set to true in
		/// this class.
		/// </summary>
		protected bool s_InMoveMode = false;
		protected IwSelectedPoint s_TempMovePoint;
		protected TransformSelectedCmd s_TransformCommand;
		/// <summary>
		/// Recomputed in Render for each point that has auxiliary geometry.
		/// </summary>
		protected double dOnePixelDistance;
	}
}
