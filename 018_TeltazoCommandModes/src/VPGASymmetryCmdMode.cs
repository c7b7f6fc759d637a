/*
 * Mirrors a subdivision model about a plane taken from the current edge or face selection, or from
 * a construction plane when neither applies. BeginMode resets state, builds a fresh
 * TopoSymmetryCmd and sends it at once. Each option setter then undoes back through the stack past
 * the last symmetry command and resends it with the new flag. SendSymmetry copies the four option
 * fields and any construction plane onto the command before sending, so the fields must be updated
 * first. Render shows help text and outlines the active symmetry plane.
 */
using System;
using System.Linq;
using Avalonia.Collections;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;
using static Teltazo.VPGATopLevelObjects.Global;
using Avalonia.Controls;

#pragma warning disable CS0108
namespace Teltazo.CommandModes
{
    /// <summary>
    /// Sticky, focus-locking mode that edits one TopoSymmetryCmd per activation and stays up until
    /// Accept pops it.
    /// </summary>
    public class VPGASymmetryCmdMode : VPGACommandModeDistributor.VPGAEditableCommandCmdMode<TopoSymmetryCmd>
    {

        /// <summary>
        /// Filled by GetConstructionPlane in BeginMode; it decides whether SendSymmetry hands the
        /// command a predefined plane.
        /// </summary>
        private bool m_constructionPlaneSelected = false;

        /// <summary>
        /// Holds a usable value only while m_constructionPlaneSelected is true.
        /// </summary>
        private IwAxis2Placement m_constructionPlaneTransform;

        public TopoSymmetryCmd SymmetryCommand { get => WorkingCommand; }

        /// <summary>
        /// Selection buffers, emptied in both BeginMode and EndMode.
        /// </summary>
        IwTArray<IwPolyVertex> m_selectedVerts = new IwTArray<IwPolyVertex>();
        IwTArray<IwPolyEdge> m_selectedEdges = new IwTArray<IwPolyEdge>();
        IwTArray<IwPolyFace> m_selectedFaces = new IwTArray<IwPolyFace>();

        /// <summary>
        /// True once a symmetry command has been pushed; the option setters check it to decide
        /// whether to undo and resend. Only BeginMode sets it back to false.
        /// </summary>
        bool m_sentCommand = false;

        /// <summary>
        /// BeginMode resets only m_shouldKeepLarger to true; the other option flags keep whatever
        /// value they last held.
        /// </summary>
        bool m_shouldKeepLarger = true;
        bool m_forceAxisAlignment = true;
        bool m_constrainVertices = true;

        

        bool m_mirrorAllBodies = true;

        /// <summary>
        /// Zeroed in BeginMode and reported through GetCommandExecuteCount.
        /// </summary>
        int CommandExecutionCount { get; set; } = 0;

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

        public VPGASymmetryCmdMode() : base()
        {
        }

        /// <summary>
        /// Enables command acceptance in the UI, which BeginMode had disabled. It pushes the
        /// command with the current options, then repaints.
        /// </summary>
        public void SendSymmetry()
        {
            GlobalCore.UICallback.CanAcceptCommand(true);

            SymmetryCommand.KeepLargerPortion = m_shouldKeepLarger;
            SymmetryCommand.ForceAxisAlignment = m_forceAxisAlignment;
            SymmetryCommand.ConstrainVertices = m_constrainVertices;
            SymmetryCommand.MirrorAllBodies = m_mirrorAllBodies;

            // The plane choice is made once in BeginMode, so every resend within one activation
            // uses the same plane source.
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
            // Set after Send so later option changes know a result exists that must be undone
            // before resending.
            m_sentCommand = true;
            SubDObject.Invalidate(ValidationTypes.AllGraphics);
            GlobalCore.UICallback.RepaintMainWindow();
        }

        /// <summary>
        /// Leaves the symmetry result on the command stack and only leaves the mode and refreshes
        /// the display.
        /// </summary>
        public override void Accept()
        {
            Global.CommandModeController.PopCommandMode();
            
            SubDObject.Invalidate(ValidationTypes.AllGraphics);
            GlobalCore.UICallback.RepaintMainWindow();

        }
        
        public override bool IsStickyCommand()
        {
            return true;
        }

        /// <summary>
        /// Only called once BeginMode has confirmed the selection is a face selection; for any
        /// other selection type the cast would give null.
        /// </summary>
        private void GetKnownFaceSelection()
        {
            PolyFaceSelection pfSelection = SubDExec.CurrentSelection as PolyFaceSelection;
            m_selectedFaces = pfSelection.GetSelectedFaces();
        }

        private void GetKnownEdgeSelection()
        { 
            PolyEdgeSelection pEdgeSelection = SubDExec.CurrentSelection as PolyEdgeSelection;
            m_selectedEdges = pEdgeSelection.GetSelectedEdges(false);
        }

        /// <summary>
        /// Stores the flag and, if a result was already sent, rolls it back and sends again so the
        /// model reflects the new option.
        /// </summary>
        public void KeepLargerSection(bool shouldKeepLarger)
        {
            m_shouldKeepLarger = shouldKeepLarger;
            if(m_sentCommand == true)
            {
                int undoCount = 0;
                bool keepUndoing = true;
                // The symmetry command itself is undone too, because the exit flag is set before
                // the final Undo. Example: with a later command X on top of symmetry S, the first
                // pass undoes X and the second sees S, clears the flag and undoes S, leaving
                // undoCount at 2.
                while (keepUndoing)
                {
                    if (SubDExec.CommandStack.CurrentCommand.GetType() == typeof(TopoSymmetryCmd))
                        keepUndoing = false;
                    SubDExec.Undo(SubCommands.CommandStack.StackChangeType.MoveBack);

                    undoCount++;
                }

                // Pushes a replacement symmetry command built from the updated field.
                SendSymmetry();
            }
        }

        /// <summary>
        /// Same undo-and-resend pattern as KeepLargerSection, for the axis-alignment option.
        /// </summary>
        public void ForceAxisAlignment(bool shouldForce)
        {
            m_forceAxisAlignment = shouldForce;
            if (m_sentCommand == true)
            {
                int undoCount = 0;
                bool keepUndoing = true;
                while (keepUndoing)
                {
                    if (SubDExec.CommandStack.CurrentCommand.GetType() == typeof(TopoSymmetryCmd))
                        keepUndoing = false;
                    SubDExec.Undo(SubCommands.CommandStack.StackChangeType.MoveBack);

                    undoCount++;
                }

                SendSymmetry();
            }
        }

        /// <summary>
        /// Same undo-and-resend pattern, for the vertex-constraint option.
        /// </summary>
        public void ConstrainVertices(bool shouldForce)
        {
            m_constrainVertices = shouldForce;
            if (m_sentCommand == true)
            {
                int undoCount = 0;
                bool keepUndoing = true;
                while (keepUndoing)
                {
                    if (SubDExec.CommandStack.CurrentCommand.GetType() == typeof(TopoSymmetryCmd))
                        keepUndoing = false;
                    SubDExec.Undo(SubCommands.CommandStack.StackChangeType.MoveBack);

                    undoCount++;
                }

                SendSymmetry();
            }
        }


        /// <summary>
        /// Same undo-and-resend pattern, for the mirror-all-bodies option.
        /// </summary>
        public void MirrorAllBodies(bool mirrorAllBodies)
        {
            m_mirrorAllBodies = mirrorAllBodies;
            if(m_sentCommand)
            {
                int undolCount = 0;
                bool keepUndoing = true;
                while(keepUndoing)
                {
                    if (SubDExec.CommandStack.CurrentCommand.GetType() == typeof(TopoSymmetryCmd))
                        keepUndoing = false;
                    SubDExec.Undo(SubCommands.CommandStack.StackChangeType.MoveBack);
                    undolCount++;
                }

                SendSymmetry();
            }
        }

        /// <summary>
        /// Blocks command acceptance until SendSymmetry re-enables it, and resets the
        /// per-activation state before creating a new command. Selections are tried in order edges,
        /// faces, construction plane.
        /// </summary>
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            GlobalCore.UICallback.CanAcceptCommand(false);
           
            m_selectedVerts.ReSet();
            m_selectedEdges.ReSet();
            m_selectedFaces.ReSet();
            m_sentCommand = false;
            m_shouldKeepLarger = true;
            CommandExecutionCount = 0;
            m_constructionPlaneSelected = false;

            WorkingCommand = new TopoSymmetryCmd(SubDExec);
            // Routes property-grid edits of the command to OnCommandPropChange.
            SymmetryCommand.PropertyChanged += OnCommandPropChange;
            GlobalCore.UICallback.SetPropertyGridObject(SymmetryCommand);

            IwAxis2Placement l_constructionDatum = default;
            // An edge selection must contain at least two edges; a face selection needs at least
            // one face.
            if (SubDObject.AbsExecutive.CurrentSelection is PolyEdgeSelection && SubDObject.AbsExecutive.CurrentSelection.GetSelectionCount() > 1)
            {
                GetKnownEdgeSelection();
                SendSymmetry();
            }
            else if(SubDObject.AbsExecutive.CurrentSelection is PolyFaceSelection && SubDObject.AbsExecutive.CurrentSelection.GetSelectionCount() > 0)
            {
                GetKnownFaceSelection();
                SendSymmetry();
            }
            else
            {
                // Used only when neither selection qualifies; the out parameters report whether a
                // plane exists and which one.
                GlobalCore.UICallback.GetConstructionPlane(out m_constructionPlaneSelected, out l_constructionDatum, null);

                if (m_constructionPlaneSelected)
                {
                    m_constructionPlaneTransform = l_constructionDatum;
                }
                else
                {
                    // Without a usable selection or plane, the mode ends at once and returns
                    // before any repaint.
                    GlobalCore.UICallback.DisplayMessage("No valid selection.  Please select 2 or more Edges, or one or more Faces or one Datum Plane prior to this command.", "Test");

                    EndMode(false);
                    return;
                }
                
                SendSymmetry();
            }

            Global.RepaintAllViews();
        }
        
        /// <summary>
        /// Scans the stack from newest to oldest and returns true at the first TopoSymmetryCmd; an
        /// empty stack gives false.
        /// </summary>
        public bool HasSymmetryCommand()
        {
            for (int i = SubDExec.CommandStack.Commands.Count - 1; i >= 0; i--)
            {
                if (SubDExec.CommandStack.Commands.ElementAt(i).GetType() == typeof(TopoSymmetryCmd))
                    return true;
            }

            return false;
        }

        public override int GetCommandExecuteCount()
        {
            return CommandExecutionCount;
        }

        /// <summary>
        /// Unlike the option setters, this stops as soon as the symmetry command is current, so the
        /// mirror stays applied. Only later commands are undone, and their redo entries are then
        /// dropped.
        /// </summary>
        public void ClearSubDSelection()
        {
            int undo_count = 0;
            while (true)
            {
                if (SubDExec.CommandStack.CurrentCommand.GetType() == typeof(TopoSymmetryCmd))
                    break;

                SubDExec.Undo(CommandStack.StackChangeType.MoveBack);
                undo_count++;
            }

            SubDObject.Invalidate(ValidationTypes.AllGraphics);
            SubDExec.CommandStack.RemoveAllRedoCommands();
        }

        /// <summary>
        /// Base teardown runs first, then the local selection buffers are emptied.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            base.EndMode(cancelCommand);
            m_selectedVerts.ReSet();
            m_selectedEdges.ReSet();
            m_selectedFaces.ReSet();
        }

        public override void PauseMode()
        {
            base.PauseMode();

        }

        /// <summary>
        /// The help text appears only in the active viewport, but the plane outline is drawn in
        /// every viewport.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            base.Render(viewport);
            
            if(viewport == Global.ActiveViewport)
            {
                Viewport.DrawHelpStringsOnScreen(new String[] { "Right Click to Accept" }, 5, 30, Global.PlatformSettings.TextColor);
            }
            VPGASymmetryCmdMode.DrawSymmetryPlane(SubDObject, viewport);
            

 
        }

        public override string ToString()
        {
            return "Symmetry Command";
        }

        public override bool HasCommandFocusLocked()
        {
            return true;
        }

        /// <summary>
        /// Static, so it can outline the symmetry plane of any subdivision object; nothing is drawn
        /// unless that object is using symmetry.
        /// </summary>
        public static void DrawSymmetryPlane(VPGASubDObject subd, Viewport vp)
        {
            IwAxis2Placement nodePlacement;
            IwAxis2Placement nodePlaceWorld;
            IwExtent3d worldBox;
            if (subd.SubDExec.UsingSymmetry)
            {
                nodePlacement = subd.NodePlacement;

                // Maps the node placement through the symmetry plane to get the plane's placement
                // in world space.
                nodePlaceWorld = subd.SubDExec.SymmetryPlane.TransformAxis2PlacementWithScale(nodePlacement);

                worldBox = subd.WorldSpaceBoundingBox;
                // The box is grown to include the plane origin and then expanded by a relative
                // 0.05, so the drawn rectangle reaches past the model.
                worldBox.AddPoint3d(nodePlaceWorld.Origin);
                worldBox.ExpandRelative(0.05);

                IwBSPlane planeSurface;

                // The plane surface is sized from that box, so its UV domain spans the model's
                // extent.
                planeSurface = IwBSPlane.CreatePlaneUsingBoundingBox(nodePlaceWorld, worldBox);

                var extUV = planeSurface.NaturalUVDomain;

                IwVector3d topLeft_pt = new IwVector3d();
                IwVector3d topRight_pt = new IwVector3d();
                IwVector3d bottomRight_pt = new IwVector3d();
                IwVector3d bottomLeft_pt = new IwVector3d();
                IwVector3d origin_pt = new IwVector3d();
                IwExtent2d uvExtents;
                uvExtents = extUV;


                // The corners are taken at normalized UV (0,0), (1,0), (1,1), (0,1) in that order,
                // so consecutive lines below close into one rectangle.
                planeSurface.EvaluatePoint(uvExtents.Evaluate(0, 0), out topLeft_pt);
                planeSurface.EvaluatePoint(uvExtents.Evaluate(1, 0), out topRight_pt);
                planeSurface.EvaluatePoint(uvExtents.Evaluate(1, 1), out bottomRight_pt);
                planeSurface.EvaluatePoint(uvExtents.Evaluate(0, 1), out bottomLeft_pt);
                planeSurface.EvaluatePoint(new IwVector2d(0, 0), out origin_pt);

                IwColor planeColor = System.Drawing.Color.Cyan.ToIwColor();
                // Four cyan screen-space lines at the platform edge thickness form the plane
                // outline.
                vp.DrawScreenSpaceLine(topLeft_pt, topRight_pt, Global.PlatformSettings.EdgeThicknessPixels, planeColor, false);
                vp.DrawScreenSpaceLine(topRight_pt, bottomRight_pt, Global.PlatformSettings.EdgeThicknessPixels, planeColor, false);
                vp.DrawScreenSpaceLine(bottomRight_pt, bottomLeft_pt, Global.PlatformSettings.EdgeThicknessPixels, planeColor, false);
                vp.DrawScreenSpaceLine(bottomLeft_pt, topLeft_pt, Global.PlatformSettings.EdgeThicknessPixels, planeColor, false);
            }

            
        }
    }
}
