/*
 * Runs an interactive hinge of the selected SubD faces about a picked edge. While edge picking is
 * on, MouseMove keeps the edge under the cursor in SelectedPoints[0]. A MouseDown on an edge sends
 * a FaceHingeCmd with that edge's id, clears the pick and switches to two gizmos: the wheel gizmo
 * sets the section count and the curved-arrow gizmo adds to the hinge angle. Both gizmos write
 * into the same FaceHingeCommand, whose property changes re-place the gizmos and redraw the view.
 * Gizmo placement depends on the face normal, selection center and rotation center computed in
 * CreateGizmos, so CreateGizmos must run before SnapGizmosToSelection.
 */
namespace Teltazo.CommandModes;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

public class VPGAFaceHingeCmdMode : VPGASubDPointCollectionCmdMode
{
    // ReSharper disable once InconsistentNaming
    public FaceHingeCmd FaceHingeCommand;

    private MouseWheelGizmo NumSegmentsGizmo { get; set; }
    private CurvedArrowGizmo HingeAngleGizmo { get; set; }

    public IwTArray<FaceHingeCmd> faceExtrudeCommands = new IwTArray<FaceHingeCmd>();

    /// <summary>
    /// Edge taken from the pick on MouseDown; CreateGizmos does nothing while it is null.
    /// </summary>
    private IwPolyEdge hingeEdge;

    /// <summary>
    /// Hold the hinge edge ends inside CreateGizmos, where they may be swapped so that start-to-end
    /// runs counterclockwise about the face normal.
    /// </summary>
    IwPolyVertex startVert = new IwPolyVertex(IwVector3d.Zero, 0.0001);
    IwPolyVertex endVert = new IwPolyVertex(IwVector3d.Zero, 0.0001);

    /// <summary>
    /// Set by CreateGizmos; callbacks that touch the gizmo properties check it first, because the
    /// gizmos do not exist before an edge is picked.
    /// </summary>
    public bool gizmosInit;
    public override int GetCommandExecuteCount()
    {
        // Counts one execution only once the hinge edge has been picked and the gizmos built.
        return gizmosInit ? 1 : 0;
    }

    /// <summary>
    /// Vectors shared between CreateGizmos and SnapGizmosToSelection: placement is the world
    /// selection center, normalVectorSelectedFaces is the unit sum of the face normals, edgeVector
    /// is the unit hinge direction, and rotationCenter is the selection center projected onto the
    /// hinge line.
    /// </summary>
    private IwVector3d rotationCenter, edgeVector, placement, normalVectorSelectedFaces;

    public VPGAFaceHingeCmdMode()
    {
        RequirePickEdges = true;
        oneSelectedPointsPrompt = "Pick Edge to Hinge";
    }

    public override string GetTypeName()
    {
        return "Hinge Faces";
    }

    public override System.Uri GetURI()
    {
        return new System.Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Hinge_24.png");
    }

    IwTArray<IwPolyEdge> tmpEdges = new IwTArray<IwPolyEdge>();



    public override void SetSelectedGizmoValue(double value)
    {
        if (!gizmosInit) return;

        // Only the segment wheel is routed here; the value is truncated, so 3.9 becomes 3
        // sections.
        if (NumSegmentsGizmo.wheelSelected)
        {
            FaceHingeCommand.NumberSections = (int)value;
        }
    }

    public override IwStatus SendPointCollectionCommand()
    {
        // The hinge works on faces, so a face selection must be current;
        // CalculateNormalSelectedFaces relies on the same cast.
        IwAssert.NotNull(SubDExec.CurrentSelection as PolyFaceSelection);

        var edgeSel = SelectedPoints[0].SubObjectHit as IwPolyEdge;

        // The command stores the edge by its id rather than by reference.
        FaceHingeCommand.MajorPolyEdge = edgeSel.UniqueId;

        FaceHingeCommand.Send();

      
        return IwStatus.Success;
    }

    public void UpdateNumSegmentGizmo(object node, MouseWheelGizmo gizmo)
    {
        // Keeps the section count at 1 or more: an edit value of 0.5 is raised to 1 on both the
        // gizmo and the command, while 4.7 is truncated to 4.
        if (NumSegmentsGizmo.EditValue >= 1)
        {
            FaceHingeCommand.NumberSections = (int)NumSegmentsGizmo.EditValue;
        }

        if (NumSegmentsGizmo.EditValue < 1)
        {
            NumSegmentsGizmo.EditValue = 1;
            FaceHingeCommand.NumberSections = 1;
        }
    }

    public void UpdateHingeAngleGizmo(object node, CurvedArrowGizmo gizmo)
    {
        // The gizmo's RotationAngle is added to the command's current angle, so each callback
        // applies an increment in degrees: 30 plus a gizmo value of 5 stores 35.
        var rotation = FaceHingeCommand.RotationAngle.InDegrees();
        rotation += HingeAngleGizmo.RotationAngle;

        var newRotationAngle = new Angle(AngleUnits.Degrees, rotation);
        FaceHingeCommand.RotationAngle = newRotationAngle;   

        // Both gizmos are re-placed after the angle changes.
        SnapGizmosToSelection();
    }


    public override void Render(Viewport viewport)
    {

        base.Render(viewport);

        // While a gizmo is being dragged, its live value is shown beside the cursor.
        if (NumSegmentsGizmo != null && NumSegmentsGizmo.wheelSelected)
        {
            Global.UICallback.ShowInInfoDisplayNearCursor(FaceHingeCommand.NumberSections, UICallbackClass.UnitType.IntegerValue);
        }

        if (HingeAngleGizmo != null && HingeAngleGizmo.yRotateSelected)
        {
            Global.UICallback.ShowInInfoDisplayNearCursor(FaceHingeCommand.RotationAngle.AngleInUnits, UICallbackClass.UnitType.Angle);
        }

        // Help text is drawn only in the active viewport, so it does not repeat in every view.
        if (viewport == Global.ActiveViewport)
        {
            Viewport.DrawHelpStringsOnScreen(new string[] { "Select edge to define hinge pivot",
                "Right Click to Accept"},
                5, 30, Global.PlatformSettings.TextColor);
        }
    }

    //-----------------------------------
    public override void Accept()
    {

        // After a pick, Accept only clears the pick and stays in the mode so the gizmos can be
        // used; with nothing picked, it leaves the mode.
        if (SelectedPoints.Size > 0)
        {

            SelectedPoints.ReSet();
            FirstPoint = true;

            SubDObject.Invalidate(ValidationTypes.All);

            Global.RepaintAllViews();

            return;
        }

        Global.CommandModeController.PopCommandMode();
        Global.RepaintAllViews();
    }


    public void FinishCommand()
    {
    }

    /// <summary>
    /// Selecting a Command in the Command Tree Sharp panel puts a sticky command on the stack.
    /// Normally, you do not get back any input events once you select something else from the Command Tree panel.
    /// If you want to detect an input event (like a keystroke) even though the command is no longer active,
    /// then return TRUE in IsStickyCommand.
    /// </summary>
    public override bool IsStickyCommand()
    {
        return true;
    }


    public override void MouseDown(object sender, IwMouseData mData)
    {
        var mouseData = mData;

        MouseIsDown = true;
        LastMouseMove = new IwVector2d(mData.X, mData.Y);


        // Starts a gizmo drag on the shared container; MouseUp ends it.
        if (NumSegmentsGizmo != null || HingeAngleGizmo != null)
        {
            Global.OpenContext.GizmoObjContainer.OnBegin(mouseData.X, mouseData.Y);
        }
        

        // SelectedPoints[0] is the hover pick that MouseMove keeps current; a press over an edge
        // commits it.
        if (SelectedPoints.Size == 1)
        {
            var selectedPt = SelectedPoints[0];

            if (selectedPt.ObjectHit != null)
            {
                var hitEdge = selectedPt.SubObjectHit as IwPolyEdge;

                hingeEdge = hitEdge;

                if (hitEdge != null)
                {
                    // Order matters here. The command must be sent while SelectedPoints still
                    // holds the edge, because Accept empties it and sets FirstPoint. Turning off
                    // RequirePickEdges afterwards makes MouseMove drive the gizmos instead of
                    // picking.
                    SendPointCollectionCommand();

                    oneSelectedPointsPrompt = null;
                    Accept();

                    RequirePickEdges = false;

                    CreateGizmos();
                    ShowGizmos();

                }
            }
        }
    }

    public override void MouseUp(object sender, IwMouseData mData)
    {

        // Ending a gizmo drag also clears the pick, so a later MouseDown does not resend the
        // command.
        if (Global.OpenContext.GizmoObjContainer.ActiveGizmo != null)
        {
            Global.OpenContext.GizmoObjContainer.OnEnd();

            SelectedPoints.ReSet();
            return;
        }
    }

    public override void MouseMove(object sender, IwMouseData mData)
    {
        var mouseData = mData;

        PickingExecutive.Instance.PerformPickingAt(mData.X, mData.Y);

        LastMouseMove = new IwVector2d(mData.X, mData.Y);


        IwSelectedPoint pickedPt;
        IwSelectionType st = IwSelectionType.ExistingObjects;

        Global.ClearSelectionHits();

        // In the picking phase the single slot is overwritten on every move, so it holds the
        // latest hover result, which may be one that hit no edge.
        if (RequirePickEdges)
        {
            pickedPt = Selection.PickPoint(
                mouseData.X, mouseData.Y,
                    IwSubObjectFilterType.Edge, st, Global.ActiveViewport);

            if (SelectedPoints.Size == 0)
            {
                SelectedPoints.Add(pickedPt);
            }
            else
            {
                SelectedPoints[0] = pickedPt;
            }
        }
        else
        {

            // A move over a gizmo is left to that gizmo; any other move re-places the gizmos so
            // they follow the changing selection.
            if (HitGizmoOnMove(mouseData.X, mouseData.Y))
            {

                return;
            }

            SnapGizmosToSelection();
        }

        Global.RepaintAllViews();
    }

    public void CalculateNormalSelectedFaces()
    {
        // Expects a face selection; placement comes from the selection center in the object's
        // world placement.
        var ts = SubDExec.CurrentSelection as PolyFaceSelection;
        var selectedFaces = ts.GetSelectedFaces();

        int index = 0;
        IwVector3d normal = new IwVector3d();

        normalVectorSelectedFaces = IwVector3d.Zero;

        placement = ts.GetSelectionCenter(GeomObject.NodePlacement, out index, out normal);

        ts.GetSelectionTransform(GeomObject.NodePlacement, out index, out normal);

        // Face normals are moved into world space, summed and then unitized, so each face counts
        // equally: normals (0,0,1) and (1,0,0) give about (0.707,0,0.707).
        for (int i = 0; i < selectedFaces.Size; i++)
        {
            var faceNormal = selectedFaces[i].GetNormal();
            normalVectorSelectedFaces += GeomObject.NodePlacement.TransformVector(faceNormal);
        }

        normalVectorSelectedFaces.Unitize();
    }

    public override void CreateGizmos()
    {

        if (hingeEdge != null)
        {


            gizmosInit = true;

            NumSegmentsGizmo = new MouseWheelGizmo("NumberSegments",
                Global.OpenContext.GizmoObjContainer, SubDObject, this, 20/*barPxWidth*/, UpdateNumSegmentGizmo);

            HingeAngleGizmo = new CurvedArrowGizmo("HingeAngle", Global.OpenContext.GizmoObjContainer,
                SubDObject, this, UpdateHingeAngleGizmo);


            CalculateNormalSelectedFaces();

            //Calculate rotation
            startVert.InitializeWithValues(hingeEdge.StartPoint, hingeEdge.Tolerance);
            endVert.InitializeWithValues(hingeEdge.EndPoint, hingeEdge.Tolerance);

            var startToPoint = startVert.Point - placement;
            var endToPoint = endVert.Point - placement;

            // Fixes the edge direction: if going from start to end around the selection center is
            // not counterclockwise about the face normal, the ends are swapped, so the result does
            // not depend on which end the edge stores first.
            if (normalVectorSelectedFaces.CCWAngleBetweenInDegrees(startToPoint, endToPoint) <= 0)
            {
                var temp = startVert;
                startVert = endVert;
                endVert = temp;
            }


            edgeVector = endVert.Point - startVert.Point;
            edgeVector.Unitize();

            // Projects the selection center onto the hinge line: with start (0,0,0), unit edge
            // (1,0,0) and placement (2,3,0), t is 2 and the rotation center is (2,0,0).
            IwGeometryUtilities.LineClosestPoint(startVert.Point, edgeVector, placement, out var t);

            rotationCenter.x = startVert.Point.x + (t * edgeVector.x);
            rotationCenter.y = startVert.Point.y + (t * edgeVector.y);
            rotationCenter.z = startVert.Point.z + (t * edgeVector.z);

            HingeAngleGizmo.RotationOrigin = rotationCenter;



            SnapGizmosToSelection();
        }
    }

    public void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
    {
        var cmd = FaceHingeCommand;

        // The command is brought up to date before anything reacts to the change; the wheel value
        // is then synced so that grid edits show on the gizmo.
        cmd.UpdateCommandIfInvalid();

        if (gizmosInit)
        {
            SnapGizmosToSelection();
            NumSegmentsGizmo.EditValue = cmd.NumberSections;
        }


        SubDObject.Invalidate(ValidationTypes.All);
        Global.RepaintAllViews();
    }

    public void SnapGizmosToSelection()
    {
        CalculateNormalSelectedFaces();

        IwVector3d yAxis = new IwVector3d();
        // Builds an orthogonal frame from the face normal and the hinge: yAxis = edge × normal is
        // perpendicular to both, and correctedXAxis = normal × yAxis is the edge direction with
        // its component along the normal removed.
        edgeVector.CrossProduct(normalVectorSelectedFaces, out yAxis);

        IwVector3d correctedXAxis;
        correctedXAxis = new IwVector3d();
        normalVectorSelectedFaces.CrossProduct(yAxis, out correctedXAxis);

        var alignment = new IwAxis2Placement(placement, yAxis, correctedXAxis);
        NumSegmentsGizmo.LocalPlacement = alignment;
        NumSegmentsGizmo.OffsetAlongZAxisRelativeToGizmoSize = 1;
        NumSegmentsGizmo.CreateGizmoMesh();

        // The curved arrow's radius is the distance between the selection center and its
        // projection on the hinge line.
        var diff = alignment.Origin - rotationCenter;
        var distance = diff.Length();

        HingeAngleGizmo.Radius = distance;
        HingeAngleGizmo.LocalPlacement = alignment;
        HingeAngleGizmo.CreateGizmoMesh();
    }

    public override void BeginMode(CommandWithParameters workingCommand)
    {
        // A new command is made for each activation; its PropertyChanged handler keeps the gizmos
        // and the view in step with property-grid edits.
        FaceHingeCommand = new FaceHingeCmd(SubDExec);

        FaceHingeCommand.PropertyChanged += OnCommandPropChange;

        base.BeginMode(FaceHingeCommand);

        Global.UICallback.SetPropertyGridObject(FaceHingeCommand);

        Global.RepaintAllViews();
    }

    public override void EndMode(bool cancelCommand = false)
    {
        base.EndMode(cancelCommand);

        // Returns to the picking phase so the next activation starts by choosing an edge.
        gizmosInit = false;

        RequirePickEdges = true;

        SelectedPoints.ReSet();
    }

    public override void PauseMode()
    {
        base.PauseMode();
    }

    public override string ToString()
    {
        return "Face Hinge Command";
    }

    public override bool HasCommandFocusLocked()
    {
        return true;
    }
}
