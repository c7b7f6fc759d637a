/*
 * Runs an interactive symmetry edit on the current subdivision object and keeps it open so its
 * options can still be changed. BeginMode reads the current selection: two or more edges, one or
 * more faces, or else a construction plane from the UI. It then calls SendSymmetry, which copies
 * the option flags onto a new TopoSymmetryCmd and sends it. Once a command has been sent, each
 * option setter undoes back through that command and sends it again with the new flag. Render and
 * the static DrawSymmetryPlane outline the active symmetry plane in every viewport, and Accept
 * pops the mode.
 */
using System.Linq;
using Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CoreSubD
{
	//Rotational Symmetry
	public class VPGARotationalSymmetryCmdMode: VPGAEditableCommandCmdMode<TopoSymmetryCmd>
	{
		/// <summary>
		/// BeginMode assigns a new TopoSymmetryCmd to WorkingCommand, so each session of the mode
		/// works on its own command instance.
		/// </summary>
		public TopoSymmetryCmd SymmetryCommand { get { return WorkingCommand; } }
		private int CommandExecutionCount { get; set; }
		private bool m_constructionPlaneSelected = false;
		private SolidsSharp.Core.IwAxis2Placement m_constructionPlaneTransform;
		/// <summary>
		/// Set only by SendSymmetry and cleared by BeginMode; the option setters redo the command
		/// only while this is true, so a flag changed before the first send is simply stored.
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
		/// The flags are copied onto the command before Send, so a resend after an option change
		/// carries the current values.
		/// </summary>
		public void SendSymmetry()
		{
			GlobalFramework.UICallback.CanAcceptCommand(true);
			SymmetryCommand.KeepLargerPortion = m_shouldKeepLarger;
			SymmetryCommand.ForceAxisAlignment = m_forceAxisAlignment;
			SymmetryCommand.ConstrainVertices = m_constrainVertices;
			SymmetryCommand.MirrorAllBodies = m_mirrorAllBodies;
			// m_constructionPlaneSelected is true only when BeginMode took the construction-plane
			// branch, so only that branch passes its placement to the command.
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

		private SolidsSharp.Core.IwTArray<SolidsSharp.Polygon.IwPolyVertex> m_selectedVerts = new SolidsSharp.Core.IwTArray<SolidsSharp.Polygon.IwPolyVertex>();
		private SolidsSharp.Core.IwTArray<SolidsSharp.Polygon.IwPolyEdge> m_selectedEdges = new SolidsSharp.Core.IwTArray<SolidsSharp.Polygon.IwPolyEdge>();
		private SolidsSharp.Core.IwTArray<SolidsSharp.Polygon.IwPolyFace> m_selectedFaces = new SolidsSharp.Core.IwTArray<SolidsSharp.Polygon.IwPolyFace>();
		/// <summary>
		/// Pops the mode and then invalidates rendering and caches, so the final geometry is
		/// redrawn in the main window.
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
		/// BeginMode resets only m_shouldKeepLarger to true, so the other three flags carry over
		/// from an earlier session on the same instance.
		/// </summary>
		private bool m_shouldKeepLarger = true;
		private bool m_forceAxisAlignment = true;
		private bool m_constrainVertices = true;

		/// <summary>
		/// Called only after BeginMode has matched the selection type and count; the arrays it
		/// fills are cleared again in BeginMode and EndMode.
		/// </summary>
		private void GetKnownFaceSelection()
		{
			PolyFaceSelection sel = SubDExec.CurrentSelection as PolyFaceSelection;
			m_selectedFaces = sel.GetSelectedFaces();

		}

		private void GetKnownEdgeSelection()
		{
			PolyEdgeSelection sel = SubDExec.CurrentSelection as PolyEdgeSelection;
			m_selectedEdges = sel.GetSelectedEdges(false);
		}

		/// <summary>
		/// The loop tests the current command before undoing, so the last undo removes the
		/// TopoSymmetryCmd itself. Example: with stack [..., Symm, SelA, SelB], it undoes SelB,
		/// then SelA, sees Symm, undoes it and stops after three undos; SendSymmetry then applies a
		/// fresh command with the new flag.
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
		/// Follows the same undo-through-the-symmetry-command and resend pattern as
		/// KeepLargerSection, for the axis-alignment flag.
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

		public override void BeginMode(AbstractSubObjectCommand workingCommand)
		{
			// Command acceptance is turned off here and turned on again by SendSymmetry, so it
			// becomes possible again only once a command has gone out.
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

			SolidsSharp.Core.IwAxis2Placement axis = new SolidsSharp.Core.IwAxis2Placement();

			//Get current SubDObject selection and act accordingly.  This will allow you to select 2 or more edges or one or more faces.
			if (SubDObject.AbsExecutive.CurrentSelection is PolyEdgeSelection && SubDObject.AbsExecutive.CurrentSelection.GetSelectionCount() > 1)
			{
				// Edges need a count above one and faces a count above zero; a single selected
				// edge falls through to the construction-plane branch.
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
				// The UI callback fills both ref arguments; the placement is kept only when it
				// reports a plane as selected.
				GlobalFramework.UICallback.GetConstructionPlane(ref m_constructionPlaneSelected, ref axis);
				if (m_constructionPlaneSelected)
				{
					m_constructionPlaneTransform = axis;
				}
				else
				{
					GlobalFramework.UICallback.DisplayMessage("No valid selection.  Please select 2 or more Edges, or one or more Faces or one Datum Plane prior to this command.", "Test");
					// With no usable selection the mode ends right away, and the early return
					// skips the RepaintAllViews call below.
					EndMode(false);
					return;
				}
				// This runs only when a construction plane was found.
				SendSymmetry();
			}
			Global.RepaintAllViews();
		}

		/// <summary>
		/// Scans the command stack from the top down and returns on the first TopoSymmetryCmd; an
		/// empty stack yields false.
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
		/// Unlike the option setters, this loop breaks before undoing, so the symmetry result stays
		/// and only the commands above it are undone.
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
				// The undo is tagged as a selection removal.
				SubDExec.Undo(CommandStack.StackChangeType.SelectionRemoved);
				++undoCount;
			}
			SubDObject.Invalidate(ValidationTypes.Rendering | ValidationTypes.BaseObjectPropertiesChanged | ValidationTypes.Caches);
			// Dropping the redo entries stops the undone commands from being reapplied by a later
			// redo.
			SubDExec.CommandStack.RemoveAllRedoCommands();
		}

		public override void EndMode(bool cancelCommand = false)
		{
			// The base EndMode runs first, and the cached selection arrays are cleared after it.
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
			// The help text is drawn only in the active viewport, while the plane outline is drawn
			// in every viewport passed in.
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
			// Draws nothing unless the executive reports that symmetry is in use.
			if (subd.SubDExec.UsingSymmetry)
			{
				SolidsSharp.Core.IwAxis2Placement currentAxis = subd.NodePlacement;
				// Maps the object's node placement through the symmetry plane to get the plane's
				// placement in world space.
				SolidsSharp.Core.IwAxis2Placement symmetryAxis = subd.SubDExec.SymmetryPlane.TransformAxis2PlacementWithScale(currentAxis);
				SolidsSharp.Core.IwExtent3d objBounding = subd.WorldSpaceBoundingBox;
				// Adding the plane origin to the bounding box keeps the drawn patch around the
				// origin even when the origin lies outside the object; the relative 0.05 expansion
				// makes the patch slightly larger than the box.
				objBounding.AddPoint3d(symmetryAxis.Origin);
				objBounding.ExpandRelative(0.05);
				SolidsSharp.Surface.IwBSPlane surface = SolidsSharp.Surface.IwBSPlane.CreatePlaneUsingBoundingBox(symmetryAxis, objBounding);
				SolidsSharp.Core.IwExtent2d uv = surface.NaturalUVDomain;
				SolidsSharp.Core.IwVector3d uvPoint = default(SolidsSharp.Core.IwVector3d);
				// The corners are sampled at UV (0,0), (1,0), (1,1), (0,1) in order, so
				// consecutive points share an edge of the patch.
				surface.EvaluatePoint(uv.Evaluate(0, 0), ref uvPoint);
				SolidsSharp.Core.IwVector3d uvPoint1 = default(SolidsSharp.Core.IwVector3d);
				surface.EvaluatePoint(uv.Evaluate(1, 0), ref uvPoint1);
				SolidsSharp.Core.IwVector3d uvPoint2 = default(SolidsSharp.Core.IwVector3d);
				surface.EvaluatePoint(uv.Evaluate(1, 1), ref uvPoint2);
				SolidsSharp.Core.IwVector3d uvPoint3 = default(SolidsSharp.Core.IwVector3d);
				surface.EvaluatePoint(uv.Evaluate(0, 1), ref uvPoint3);
				SolidsSharp.Core.IwVector3d uvVec = default(SolidsSharp.Core.IwVector3d);
				surface.EvaluatePoint(new SolidsSharp.Core.IwVector2d(0,0), ref uvVec);
				IwColor color = new IwColor(System.Drawing.Color.Cyan);
				// The four lines close the loop from the last corner back to the first; line width
				// follows the vertex size setting.
				vp.DrawScreenSpaceLine(uvPoint, uvPoint1, Global.PlatformSettings.VertexSizePixels, color);
				vp.DrawScreenSpaceLine(uvPoint1, uvPoint2, Global.PlatformSettings.VertexSizePixels, color);
				vp.DrawScreenSpaceLine(uvPoint2, uvPoint3, Global.PlatformSettings.VertexSizePixels, color);
				vp.DrawScreenSpaceLine(uvPoint3, uvPoint, Global.PlatformSettings.VertexSizePixels, color);
			}
		}
	}
}
