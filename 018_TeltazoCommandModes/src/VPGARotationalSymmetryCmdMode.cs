/*
 * Applies a TopoSymmetryCmd to the SubD object and lets its four options be changed after the
 * fact. Each option setter stores its flag. Once SendSymmetry has run, the setter also undoes
 * commands down to and including the latest symmetry command and sends a new one carrying all
 * current flags. ClearSubDSelection instead rewinds only to the symmetry command and then drops
 * the redo history. Render draws the active symmetry plane as a cyan rectangle sized from the
 * object's bounding box.
 */
namespace Teltazo.CommandModes;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using static Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor;
using System.Linq;

public class VPGARotationalSymmetryCmdMode : VPGAEditableSubDCommandCmdMode<TopoSymmetryCmd>
{

    #region Members
    /// <summary>
    /// When true, SendSymmetry hands m_constructionPlaneTransform to the command as a predefined
    /// plane.
    /// </summary>
    private bool                        m_constructionPlaneSelected = false;
    private IwAxis2Placement            m_constructionPlaneTransform = default;
    /// <summary>
    /// Set after the first send; the option setters only rewind and resend while it is true.
    /// </summary>
    private bool m_sentCommand = false;
    private IwTArray<IwPolyVertex>      m_selectedVerts     = new IwTArray<IwPolyVertex>();
    private IwTArray<IwPolyEdge>        m_selectedEdges     = new IwTArray<IwPolyEdge>();
    private IwTArray<IwPolyFace>        m_selectedFaces     = new IwTArray<IwPolyFace>();
    /// <summary>
    /// Option defaults, copied into the command on every send.
    /// </summary>
    private bool                        m_shouldKeepLarger = true;
    private bool                        m_forceAxisAlignment = true;
    private bool                        m_constrainVertices = true;
    private bool                        m_mirrorAllBodies = true;

    /// <summary>
    /// Returns the command held by the base editable mode rather than a separate instance.
    /// </summary>
    public TopoSymmetryCmd SymmetryCommand
    {
        get
        {
            return base.WorkingCommand;
        }
    }
    private int CommandExecutionCount { get; set; } = 0;

    public VPGARotationalSymmetryCmdMode()
    {
    }
    #endregion Members

    #region Variables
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
    #endregion Variables

    #region Commands   
    public void SendSymmetry()
    {
        Global.UICallback.CanAcceptCommand(true);

        // All flags are copied on each call, so a resend after one option changes still carries
        // the others.
        SymmetryCommand.KeepLargerPortion = m_shouldKeepLarger;
        SymmetryCommand.ForceAxisAlignment = m_forceAxisAlignment;
        SymmetryCommand.ConstrainVertices = m_constrainVertices;
        SymmetryCommand.MirrorAllBodies = m_mirrorAllBodies;

        // The predefined-plane flag is written in both branches because the same command object is
        // reused across sends.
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

        SubDObject.Invalidate(ValidationTypes.All);
        Global.UICallback.RepaintMainWindow();
    }

    public override void Accept()
    {
        // Accept only leaves the mode and refreshes; it sends nothing itself.
        Global.CommandModeController.PopCommandMode();
        SubDObject.Invalidate(ValidationTypes.All);
        Global.UICallback.RepaintMainWindow();
    }
    #endregion Commands

    #region Interface
    public override string GetTypeName()
    {
        return "Create Vertices";
    }

    public override System.Uri GetURI()
    {
        return new System.Uri("avares://PowerSurfacingStudio/Resources/SubD/create_vertex_24.png");
    }

    public override bool IsStickyCommand()
    {
        return true;
    }
    #endregion Interface

    /// <summary>
    /// Get the selected faces from the current subd selection and store them.
    /// </summary>
    private void GetKnownFaceSelection()
    {
        var sel = SubDExec.CurrentSelection as PolyFaceSelection;

        // Replaces the stored array with the one the selection returns.
        m_selectedFaces = sel.GetSelectedFaces();
    }

    private void GetKnownEdgeSelection()
    {
        // Needs an edge selection to be current.
        var sel = SubDExec.CurrentSelection as PolyEdgeSelection;

        m_selectedEdges = sel.GetSelectedEdges(false);
    }
    /// <summary>
    /// Determine if we have a symmetry command on the command stack, 
    /// if so then undo until this symmetry command is found, then resend the
    /// symmetry command with the new required param data.
    /// </summary>
    public void KeepLargerSection(bool shouldKeepLarger)
    {
        m_shouldKeepLarger = shouldKeepLarger;

        //If there has already been a symmetry command issued once, then we need to redo it now with
        //m_shouldKeepLarger != what it is now.  Find the symmetry command, undo until it is found,
        //then resend that command with the current value for m_shouldKeepLarger.
        if(m_sentCommand)
        {
            int numTimesUndone = 0;
            bool foundSymCommand = true;
            // The loop checks the current command before undoing it, so the symmetry command
            // itself is undone too: with stack [A, Sym, B, C], the commands C, B and Sym are
            // undone, leaving A, and SendSymmetry then pushes a fresh symmetry command.
            while(foundSymCommand)
            {
                if(SubDExec.CommandStack.CurrentCommand.GetType() == typeof(TopoSymmetryCmd))
                {
                    foundSymCommand = false;
                }
                SubDExec.Undo();
                numTimesUndone++;
            }

            SendSymmetry();
        }
    }

    public void ForceAxisAlignment(bool shouldForce)
    {
        m_forceAxisAlignment = shouldForce;

        // Same rewind-and-resend as KeepLargerSection, run after the alignment flag changes.
        if (m_sentCommand)
        {
            int numTimesUndone = 0;
            bool foundSymCommand = true;
            while (foundSymCommand)
            {
                if (SubDExec.CommandStack.CurrentCommand.GetType() == typeof(TopoSymmetryCmd))
                {
                    foundSymCommand = false;
                }
                SubDExec.Undo();
                numTimesUndone++;
            }

            SendSymmetry();
        }
    }
    public void ConstrainVertices(bool shouldForce)
    {
        m_constrainVertices = shouldForce;

        // Same rewind-and-resend, run after the vertex-constraint flag changes.
        if (m_sentCommand)
        {
            int numTimesUndone = 0;
            bool foundSymCommand = true;
            while (foundSymCommand)
            {
                if (SubDExec.CommandStack.CurrentCommand.GetType() == typeof(TopoSymmetryCmd))
                {
                    foundSymCommand = false;
                }
                SubDExec.Undo();
                numTimesUndone++;
            }

            SendSymmetry();
        }
    }
    public void MirrorAllBodies(bool mirrorAllBodies)
    {
        m_mirrorAllBodies = mirrorAllBodies;

        // Same rewind-and-resend, run after the all-bodies flag changes.
        if (m_sentCommand)
        {
            int numTimesUndone = 0;
            bool foundSymCommand = true;
            while (foundSymCommand)
            {
                if (SubDExec.CommandStack.CurrentCommand.GetType() == typeof(TopoSymmetryCmd))
                {
                    foundSymCommand = false;
                }
                SubDExec.Undo();
                numTimesUndone++;
            }

            SendSymmetry();
        }
    }
    public bool HasSymmetryCommand()
    {
        // Scans from the top of the stack downward and stops at the first symmetry command; an
        // empty stack returns false.
        for (int i = SubDExec.CommandStack.Commands.Count - 1; i >= 0; i--)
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

    public void ClearSubDSelection()
    {
        int numTimesUndone = 0;
        bool foundSymCommand = true;
        while (foundSymCommand)
        {
            // Unlike the option setters, this loop breaks before undoing, so the latest symmetry
            // command stays applied: [A, Sym, B, C] leaves A and Sym. Undo here uses the Update
            // change type.
            if (SubDExec.CommandStack.CurrentCommand.GetType() == typeof(TopoSymmetryCmd))
            {
                foundSymCommand = false;
                break;
            }
            SubDExec.Undo(CommandStack.StackChangeType.Update);
            numTimesUndone++;
        }

        SubDObject.Invalidate(ValidationTypes.All);
        // Clearing the redo entries stops the undone commands from being redone after the rewind.
        SubDExec.CommandStack.RemoveAllRedoCommands();
    }

    public override void EndMode(bool cancelCommand = false)
    {
        base.EndMode(cancelCommand);

        // The stored selections are emptied so the next activation starts without them.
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

        // display help strings only for the viewport that the mouse is over.
        if (viewport == Global.ActiveViewport)
        {
            Viewport.DrawHelpStringsOnScreen(new string[] {
                    "Right Click to Accept"},
                5, 30, Global.PlatformSettings.TextColor);
        }

        // The symmetry plane is drawn in every viewport, unlike the help text.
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

    /// <summary>
    /// Static, so it can draw from a SubD object alone; nothing is drawn unless that object's
    /// executor reports symmetry in use.
    /// </summary>
    public static void DrawSymmetryPlane(VPGASubDObject subd, Viewport vp)
    {
        // display the cyan outline of the plane of symmetry we are using
        if (subd.SubDExec.UsingSymmetry)
        {
            var worldTransform = subd.NodePlacement;
            // The stored plane is in object space and is moved into world space, scale included.
            var planeAxis = subd.SubDExec.SymmetryPlane.TransformAxis2PlacementWithScale(worldTransform);

            // create a surface for the construction plane using the world space bounding box

            var worldBB = subd.WorldSpaceBoundingBox;
            // Adding the plane origin and growing the box by a relative 0.05 makes the rectangle
            // cover both the object and the plane origin with a margin, even when the plane lies
            // outside the object.
            worldBB.AddPoint3d(planeAxis.Origin);
            worldBB.ExpandRelative(0.05);
            var iwPlane = IwBSPlane.CreatePlaneUsingBoundingBox(planeAxis, worldBB);
            var extent = iwPlane.NaturalUVDomain;

            IwVector3d p1 = new IwVector3d();
            IwVector3d p2 = new IwVector3d();
            IwVector3d p3 = new IwVector3d();
            IwVector3d p4 = new IwVector3d();
            IwVector3d transformOrigin = new IwVector3d();

            // to visualize, draw the outside edges of the construction plane.  Create a rectangle from the plane.
            iwPlane.EvaluatePoint(extent.Evaluate(0, 0), out p1);
            // The corners are taken at normalized parameters (0,0), (1,0), (1,1) and (0,1) in that
            // order, so consecutive points share a side and the last line closes back to p1.
            iwPlane.EvaluatePoint(extent.Evaluate(1, 0), out p2);
            iwPlane.EvaluatePoint(extent.Evaluate(1, 1), out p3);
            iwPlane.EvaluatePoint(extent.Evaluate(0, 1), out p4);

            iwPlane.EvaluatePoint(new IwVector2d(0, 0), out transformOrigin);

            // Drawn as screen-space lines with the platform edge thickness in pixels, so the
            // outline width stays the same at any zoom.
            var color = System.Drawing.Color.Cyan.ToIwColor();
            vp.DrawScreenSpaceLine(p1, p2, Global.PlatformSettings.EdgeThicknessPixels, color);
            vp.DrawScreenSpaceLine(p2, p3, Global.PlatformSettings.EdgeThicknessPixels, color);
            vp.DrawScreenSpaceLine(p3, p4, Global.PlatformSettings.EdgeThicknessPixels, color);
            vp.DrawScreenSpaceLine(p4, p1, Global.PlatformSettings.EdgeThicknessPixels, color);
        }
    }
}
