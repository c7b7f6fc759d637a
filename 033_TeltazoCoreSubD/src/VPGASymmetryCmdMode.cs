/*
 * Drives a symmetry operation on the current subdivision object as a sticky command mode. It
 * starts from the selection (more than one edge, any faces) or from a construction plane taken
 * from the UI. SendSymmetry copies the stored flags onto a new TopoSymmetryCmd and sends it. After
 * that first send, toggling an option undoes the stack back through the symmetry command and sends
 * a new one. The static DrawSymmetryPlane draws the active symmetry plane as a cyan rectangle
 * around the object.
 */
using System.Linq;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CoreSubD
{
	//Symmetry
	public class VPGASymmetryCmdMode: VPGAEditableCommandCmdMode<TopoSymmetryCmd>
	{
		/// <summary>
		/// WorkingCommand is replaced with a new TopoSymmetryCmd on each BeginMode call, so this
		/// property returns that session's command.
		/// </summary>
		public TopoSymmetryCmd SymmetryCommand { get { return WorkingCommand; } }
		private int CommandExecutionCount { get; set; }
		private bool m_constructionPlaneSelected = false;
		private IwAxis2Placement m_constructionPlaneTransform;
		/// <summary>
		/// Becomes true on the first SendSymmetry; until then the option setters only record the
		/// flag and do not touch the undo stack.
		/// </summary>
		private bool m_sentCommand = false;

		private bool m_mirrorAllBodies = false;
		public bool GetAllBodies()
		{
			return m_mirrorAllBodies;
		}

		public bool GetShouldKeepLarger()
		{
			return m_shouldKeepLarger;
		}

		public bool GetForceAxisAligned()
		{
			return m_forceAxisAlignment;
		}

		public bool GetConstrainVertices()
		{
			return m_constrainVertices;
		}

		/// <summary>
		/// Each call transfers all four flags and the plane choice onto the command before Send,
		/// then invalidates rendering and caches and repaints.
		/// </summary>
		public void SendSymmetry()
		{
			GlobalFramework.UICallback.CanAcceptCommand(true);
			SymmetryCommand.KeepLargerPortion = m_shouldKeepLarger;
			SymmetryCommand.ForceAxisAlignment = m_forceAxisAlignment;
			SymmetryCommand.ConstrainVertices = m_constrainVertices;
			SymmetryCommand.MirrorAllBodies = m_mirrorAllBodies;
			// When no construction plane was chosen, the predefined-plane flag is set to false and
			// the stored placement is left unset.
			if (m_constructionPlaneSelected)
			{
				SymmetryCommand.m_predefinedPlane = true;
				SymmetryCommand.m_predefinedSymmetryPlane = m_constructionPlaneTransform;
			}
			else
			{
				SymmetryCommand.m_predefinedPlane = false;
			}
			SymmetryCommand.Send();
			m_sentCommand = true;
			SubDObject.Invalidate(ValidationTypes.Rendering | ValidationTypes.Caches);
			GlobalFramework.UICallback.RepaintMainWindow();
		}

		private IwTArray<IwPolyVertex> m_selectedVerts = new IwTArray<IwPolyVertex>();
		private IwTArray<IwPolyEdge> m_selectedEdges = new IwTArray<IwPolyEdge>();
		private IwTArray<IwPolyFace> m_selectedFaces = new IwTArray<IwPolyFace>();
		/// <summary>
		/// Pops this mode from the controller, then invalidates and repaints so the accepted result
		/// shows.
		/// </summary>
		public override void Accept()
		{		
			Global.CommandModeController.PopCommandMode(false,false);
			SubDObject.Invalidate(ValidationTypes.Rendering | ValidationTypes.Caches);
			GlobalFramework.UICallback.RepaintMainWindow();
		}

		public override bool IsStickyCommand()
		{
			return true;
		}
		/// <summary>
		/// BeginMode resets only the keep-larger flag, so axis alignment, vertex constraint and
		/// mirror-all keep their last values between sessions.
		/// </summary>
		private bool m_shouldKeepLarger = true;
		private bool m_forceAxisAlignment = true;
		private bool m_constrainVertices = true;

		private void GetKnownFaceSelection()
		{
			PolyFaceSelection sel = SubDExec.CurrentSelection as PolyFaceSelection;
			m_selectedFaces = sel.GetSelectedFaces();

		}

		/// <summary>
		/// Reached only from the edge branch of BeginMode, after the selection type and a count
		/// above one were checked.
		/// </summary>
		private void GetKnownEdgeSelection()
		{
			PolyEdgeSelection sel = SubDExec.CurrentSelection as PolyEdgeSelection;
			m_selectedEdges = sel.GetSelectedEdges(false);
		}

		/// <summary>
		/// The type check comes before the undo, so the symmetry command itself is undone too.
		/// Example: stack [..., Symm, Sel] undoes Sel, then finds Symm current and undoes it,
		/// leaving the state before symmetry for SendSymmetry to rebuild.
		/// </summary>
		public void KeepLargerSection(bool shouldKeepLarger)
		{
			m_shouldKeepLarger = shouldKeepLarger;
			if (m_sentCommand == true)
			{
				int undoCount = 0;
				bool noSymm = true;
				while (noSymm)
				{
					if (SubDExec.CommandStack.CurrentCommand.GetType() == typeof(TopoSymmetryCmd))
					{
						noSymm = false;
					}
					SubDExec.Undo();
					++undoCount;
				}
				SendSymmetry();
			}
		}

		/// <summary>
		/// Follows the same undo-and-resend pattern, for the axis-alignment flag.
		/// </summary>
		public void ForceAxisAlignment(bool shouldForce)
		{
			m_forceAxisAlignment = shouldForce;
			if (m_sentCommand == true)
			{
				int undoCount = 0;
				bool noSymm = true;
				while (noSymm)
				{
					if (SubDExec.CommandStack.CurrentCommand.GetType() == typeof(TopoSymmetryCmd))
					{
						noSymm = false;
					}
					SubDExec.Undo();
					++undoCount;
				}
				SendSymmetry();
			}
		}

		/// <summary>
		/// Follows the same undo-and-resend pattern, for the constrain-vertices flag.
		/// </summary>
		public void ConstrainVertices(bool shouldForce)
		{
			m_constrainVertices = shouldForce;
			if (m_sentCommand == true)
			{
				int undoCount = 0;
				bool noSymm = true;
				while (noSymm)
				{
					if (SubDExec.CommandStack.CurrentCommand.GetType() == typeof(TopoSymmetryCmd))
					{
						noSymm = false;
					}
					SubDExec.Undo();
					++undoCount;
				}
				SendSymmetry();
			}
		}

		/// <summary>
		/// Follows the same undo-and-resend pattern, for the mirror-all-bodies flag.
		/// </summary>
		public void MirrorAllBodies(bool mirrorAllBodies)
		{
			m_mirrorAllBodies = mirrorAllBodies;
			if (m_sentCommand == true)
			{
				int undoCount = 0;
				bool noSymm = true;
				while (noSymm)
				{
					if (SubDExec.CommandStack.CurrentCommand.GetType() == typeof(TopoSymmetryCmd))
					{
						noSymm = false;
					}
					SubDExec.Undo();
					++undoCount;
				}
				SendSymmetry();
			}
		}

		/// <summary>
		/// Resets the per-session state, creates and hooks up a new command and shows it in the
		/// property grid before reading the selection.
		/// </summary>
		public override void BeginMode(AbstractSubObjectCommand workingCommand)
		{
			GlobalFramework.UICallback.CanAcceptCommand(false);
			m_selectedVerts.ReSet();
			m_selectedEdges.ReSet();
			m_selectedFaces.ReSet();
			m_sentCommand = false;
			m_shouldKeepLarger = true;
			CommandExecutionCount = 0;
			m_constructionPlaneSelected = false;
			WorkingCommand = new TopoSymmetryCmd(SubDExec);
			SymmetryCommand.PropertyChanged += OnCommandPropChange;

			GlobalFramework.UICallback.SetPropertyGridObject(SymmetryCommand);

			IwAxis2Placement axis = new IwAxis2Placement();

			//Get current SubDObject selection and act accordingly.  This will allow you to select 2 or more edges or one or more faces.
			if (SubDObject.AbsExecutive.CurrentSelection is PolyEdgeSelection && SubDObject.AbsExecutive.CurrentSelection.GetSelectionCount() > 1)
			{
				GetKnownEdgeSelection();
				SendSymmetry();
			}
			else if (SubDObject.AbsExecutive.CurrentSelection is PolyFaceSelection && SubDObject.AbsExecutive.CurrentSelection.GetSelectionCount() > 0)
			{
				GetKnownFaceSelection();
				SendSymmetry();
			}
			else //we want to see if a datum plane has been selected.
			{
				// Both ref values come from the UI callback; the axis is kept only when a plane is
				// reported.
				GlobalFramework.UICallback.GetConstructionPlane(ref m_constructionPlaneSelected, ref axis);
				if (m_constructionPlaneSelected)
				{
					m_constructionPlaneTransform = axis;
				}
				else
				{
					// Shows the message and ends the mode, returning before any command is sent or
					// views are repainted.
					GlobalFramework.UICallback.DisplayMessage("No valid selection.  Please select 2 or more Edges, or one or more Faces or one Datum Plane prior to this command.", "Test");
					EndMode(false);
					return;
				}
				// This runs only when a construction plane was found.
				SendSymmetry();
			}
			Global.RepaintAllViews();
		}

		/// <summary>
		/// Walks the stack from the newest command down and stops at the first TopoSymmetryCmd; it
		/// returns false for an empty stack.
		/// </summary>
		public bool HasSymmetryCommand()
		{
			for (int i = SubDExec.CommandStack.Commands.Count - 1; i >= 0; --i)
			{
				if (SubDExec.CommandStack.Commands.ElementAt(i).GetType() == typeof(TopoSymmetryCmd))
				{
					return true;
				}
			}
			return false;
		}

		public override int GetCommandExecuteCount()
		{
			return CommandExecutionCount;
		}

		/// <summary>
		/// Stops as soon as the symmetry command is current, without undoing it, so only the
		/// selection changes made after it are rolled back.
		/// </summary>
		public void ClearSubDSelection()
		{
			int undoCount = 0;
			bool noSymm = true;
			while (noSymm)
			{
				if (SubDExec.CommandStack.CurrentCommand.GetType() == typeof(TopoSymmetryCmd))
				{
					noSymm = false;
					break;
				}
				SubDExec.Undo(CommandStack.StackChangeType.SelectionRemoved);
				++undoCount;
			}
			SubDObject.Invalidate(ValidationTypes.Rendering | ValidationTypes.BaseObjectPropertiesChanged | ValidationTypes.Caches);
			// Clears redo entries so the selection commands just undone cannot be brought back.
			SubDExec.CommandStack.RemoveAllRedoCommands();
		}

		public override void EndMode(bool cancelCommand = false)
		{
			// Base teardown runs before the selection arrays are emptied.
			base.EndMode(cancelCommand);
			m_selectedVerts.ReSet();
			m_selectedEdges.ReSet();
			m_selectedFaces.ReSet();
		}

		public override void PauseMode()
		{
			base.PauseMode();
		}

		public override void Render(Viewport viewport)
		{
			base.Render(viewport);
			// Only the active viewport gets the help text; the plane is drawn in each viewport.
			if (ReferenceEquals(viewport, Global.ActiveViewport))
			{
				Viewport.DrawHelpStringsOnScreen(new string[] { "Right Click to Accept" }, 5, 30, Global.PlatformSettings.TextColor);
			}
			DrawSymmetryPlane(SubDObject, viewport);
		}

		public override string ToString()
		{
			return "Symmetry Command";
		}

		public override bool HasCommandFocusLocked()
		{
			return true;
		}

		public static void DrawSymmetryPlane(VPGASubDObject subd , Viewport vp)
		{
			// Draws only while the executive has symmetry turned on.
			if (subd.SubDExec.UsingSymmetry)
			{
				IwAxis2Placement currentAxis = subd.NodePlacement;
				// The symmetry plane transforms the object's node placement into the plane
				// placement used for drawing.
				IwAxis2Placement symmetryAxis = subd.SubDExec.SymmetryPlane.TransformAxis2PlacementWithScale(currentAxis);
				IwExtent3d objBounding = subd.WorldSpaceBoundingBox;
				// The box is widened to include the plane origin and then grown by a relative
				// 0.05, so the patch surrounds both object and origin.
				objBounding.AddPoint3d(symmetryAxis.Origin);
				objBounding.ExpandRelative(0.05);
				SolidsSharp.Surface.IwBSPlane surface = SolidsSharp.Surface.IwBSPlane.CreatePlaneUsingBoundingBox(symmetryAxis, objBounding);
				IwExtent2d uv = surface.NaturalUVDomain;
				IwVector3d uvPoint = default(IwVector3d);
				// Corners are taken at UV (0,0), (1,0), (1,1), (0,1), walking around the patch in
				// order.
				surface.EvaluatePoint(uv.Evaluate(0, 0), ref uvPoint);
				IwVector3d uvPoint1 = default(IwVector3d);
				surface.EvaluatePoint(uv.Evaluate(1, 0), ref uvPoint1);
				IwVector3d uvPoint2 = default(IwVector3d);
				surface.EvaluatePoint(uv.Evaluate(1, 1), ref uvPoint2);
				IwVector3d uvPoint3 = default(IwVector3d);
				surface.EvaluatePoint(uv.Evaluate(0, 1), ref uvPoint3);
				IwVector3d uvVec = default(IwVector3d);
				surface.EvaluatePoint(new IwVector2d(0,0), ref uvVec);
				IwColor color = new IwColor(System.Drawing.Color.Cyan);
				// Four screen-space lines join the corners in turn and close back to the first,
				// drawn in cyan at the vertex pixel size.
				vp.DrawScreenSpaceLine(uvPoint, uvPoint1, Global.PlatformSettings.VertexSizePixels, color);
				vp.DrawScreenSpaceLine(uvPoint1, uvPoint2, Global.PlatformSettings.VertexSizePixels, color);
				vp.DrawScreenSpaceLine(uvPoint2, uvPoint3, Global.PlatformSettings.VertexSizePixels, color);
				vp.DrawScreenSpaceLine(uvPoint3, uvPoint, Global.PlatformSettings.VertexSizePixels, color);
			}
		}
	}
}
