/*
 * Builds a box on a subdivision object interactively from a sequence of mouse picks held in
 * SelectedPoints. The first pick fixes the origin, the second sets the length along a new X axis,
 * the third sets the width, and the fourth sets the height by casting the mouse ray. MouseMove
 * keeps the last entry of SelectedPoints under the cursor, MouseDown and MouseUp append entries or
 * finish, and Render snaps the picks, draws help text, derives the box placement and dimensions
 * from the points, and sends CreateBoxCommand whenever the result is large enough. BeginMode must
 * run first because it creates and subscribes CreateBoxCommand; EndMode unsubscribes it and either
 * hands the object to editing or disposes its input on cancel.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGAGraphManager;
using System;
using System.ComponentModel;
using System.Text;
using System.Windows.Media;

namespace Teltazo.CoreSubD 
{

public class VPGASubDBoxOnPrimitiveCmdMode : VPGASubDPointCollectionCmdMode
{
    #region Public Data Members
    /// <summary>
    /// Set to true only by FinishCommand and reset by BeginMode; once true, mouse presses and
    /// releases are ignored, and Render stops drawing help text and snapping picks.
    /// </summary>
    public bool FinishedCommand = false;
    #endregion

    #region Properties
    /// <summary>
    /// While true, OnCommandPropChange ignores events, so the dimension writes Render makes on
    /// every frame do not trigger extra regenerations; BeginMode turns it on and FinishCommand
    /// turns it off.
    /// </summary>
    protected bool PropertyChangeDisabled { get; set; }
    /// <summary>
    /// Created in BeginMode and set to null in EndMode; the other methods dereference it without
    /// checks, so they are only valid between those two calls.
    /// </summary>
    public CreateBoxCmd CreateBoxCommand { get; set; }
    #endregion

    #region Constructors
    public VPGASubDBoxOnPrimitiveCmdMode() : base()
    {
    }
    #endregion // Constructors

    #region Public Methods

    #region Member Functions
    public override string ToString()
    {
        return "Box On Creation";
    }

    /// <summary>
    /// Pushes the current dimensions and placement through CreateBoxCmd.Send; Render calls it on
    /// every valid frame and FinishCommand calls it once more at the end.
    /// </summary>
    public override void SendCommand()
    {
        double dx = Math.Abs(CreateBoxCommand.XLength.InUniversal()),
               dy = Math.Abs(CreateBoxCommand.YWidth.InUniversal()),
               dz = Math.Abs(CreateBoxCommand.ZHeight.InUniversal());
        CreateBoxCommand.Send();
    }

    /// <summary>
    /// Moves selPnt.point onto the sub-object under the pick and reports a label and marker colour.
    /// A vertex snaps to its exact position, an edge to the nearest point on it, and a face leaves
    /// the picked point unchanged. Polygon vertices and edges are handled only when the display
    /// mode is not JustABox. When nothing matches, selectionType stays null and the colour stays
    /// green.
    /// </summary>
    public void SnapSelectedPoint(IwSelectedPoint selPnt, out string selectionType, out IwColor colorToDraw)
    {
        selectionType = null;
        colorToDraw = Colors.Green;
        StringBuilder sbForString = new StringBuilder();

        if (selPnt.subObjectHit is SolidsSharp.Brep.IwVertex)
        {
            VPGABrepObject pObj = selPnt.objectHit as VPGABrepObject;
            sbForString.AppendFormat("Vertex of {0}", pObj.ToString());
            colorToDraw = Colors.Red;

            SolidsSharp.Brep.IwVertex vertex = (SolidsSharp.Brep.IwVertex)selPnt.subObjectHit;
            // Vertex coordinates are in the object's node space, so they are converted to world
            // space before replacing the pick.
            IwVector3d vPointInWorldSpace = pObj.PointInWorldSpace(vertex.Point);
            selPnt.point = vPointInWorldSpace;
        }
        else if (selPnt.subObjectHit is SolidsSharp.Brep.IwEdge)
        {
            VPGABrepObject pObj = selPnt.objectHit as VPGABrepObject;
            sbForString.AppendFormat("Edge of {0}", pObj.ToString());
            colorToDraw = Colors.Cyan;

            SolidsSharp.Brep.IwEdge edge = (SolidsSharp.Brep.IwEdge)selPnt.subObjectHit;

            // The edge geometry lives in node space, so the pick is first moved into node space.
            // Its closest-point parameter is then evaluated on the edge, and the result is
            // converted back to world space.
            IwVector3d ptInNodeSpace = pObj.PointInNodeSpace(selPnt.point);
            bool success;
            double edgeU, dist;
            edge.ClosestPoint(ptInNodeSpace, out success, out edgeU, out dist);
            IwVector3d closestPtOnEdge = new IwVector3d();
            edge.EvaluatePoint(edgeU, ref closestPtOnEdge);
            IwVector3d vPointInWorldSpace = pObj.PointInWorldSpace(closestPtOnEdge);
            selPnt.point = vPointInWorldSpace;
        }
        else if (selPnt.subObjectHit is SolidsSharp.Brep.IwFace)
        {
            VPGABrepObject pObj = selPnt.objectHit as VPGABrepObject;
            sbForString.AppendFormat("Face of {0}", pObj.ToString());
            colorToDraw = Colors.Yellow;
        }
        else if ((selPnt.subObjectHit is SolidsSharp.Polygon.IwPolyVertex) &&
                (SubDObject.DisplayMode != DisplayMode.JustABox))
        {
            VPGASubDObject pObj = selPnt.objectHit as VPGASubDObject;
            sbForString.AppendFormat("Vertex of {0}", pObj.ToString());
            colorToDraw = Colors.Red;

            SolidsSharp.Polygon.IwPolyVertex vertex = (SolidsSharp.Polygon.IwPolyVertex)selPnt.subObjectHit;
            IwVector3d vPointInWorldSpace = pObj.PointInWorldSpace(vertex.Point);
            selPnt.point = vPointInWorldSpace;
        }
        else if ((selPnt.subObjectHit is SolidsSharp.Polygon.IwPolyEdge) &&
                (SubDObject.DisplayMode != DisplayMode.JustABox))
        {
            VPGASubDObject pObj = selPnt.objectHit as VPGASubDObject;
            sbForString.AppendFormat("Edge of {0}", pObj.ToString());
            colorToDraw = Colors.Cyan;

            SolidsSharp.Polygon.IwPolyEdge edge = (SolidsSharp.Polygon.IwPolyEdge)selPnt.subObjectHit;

            IwVector3d ptInNodeSpace = pObj.PointInNodeSpace(selPnt.point);
            double edgeU, dist;
            // The polygon-edge path mirrors the Brep edge path but gets its parameter from
            // DropPoint instead of ClosestPoint.
            edge.DropPoint(ptInNodeSpace, out edgeU, out dist);
            IwVector3d closestPtOnEdge = new IwVector3d();
            edge.EvaluatePoint(edgeU, ref closestPtOnEdge);
            IwVector3d vPointInWorldSpace = pObj.PointInWorldSpace(closestPtOnEdge);
            selPnt.point = vPointInWorldSpace;
        }
        else if (selPnt.subObjectHit is SolidsSharp.Polygon.IwPolyFace)
        {
            VPGASubDObject pObj = selPnt.objectHit as VPGASubDObject;
            sbForString.AppendFormat("Face of {0}", pObj.ToString());
            colorToDraw = Colors.Yellow;
        }

        // The label is returned only when one of the branches appended text, so callers can test
        // it against null.
        if (sbForString.ToString().Length > 0)
            selectionType = sbForString.ToString();
    }

    public override void Render(Viewport viewport)
    {
        // Starts as a default placement and is replaced only when the picks are far enough apart
        // to define axes; validBuild records whether that happened and gates the send at the end.
        IwAxis2Placement prim_zero_pl = new IwAxis2Placement();
        bool validBuild = false;
        if (viewport == Global.ActiveViewport)
        {
            Viewport.DrawHelpStringsOnScreen(new string[]
            {
                    "Right Click to Accept",
                }, 5, 30, Global.PlatformSettings.TextColor);

            // draw the text input settings if needed
            if (Global.PlatformSettings.DisplayCommandModeHelp &&
                !FinishedCommand)
            {
                // The prompt depends on how many points exist. With one, only the live cursor
                // point exists. With two, the base length is being dragged. With three, the height
                // is about to be defined. Note that the labels Width and Height show XLength and
                // YWidth.
                if (SelectedPoints.Size == 1)
                    Viewport.DrawStringOnScreen("Click Left Button:\n   Define Box Origin",
                        20 + SelectedPoints.LastElement.screenX,
                        5 + SelectedPoints.LastElement.screenY, Global.PlatformSettings.TextColor);
                else if (SelectedPoints.Size == 2)
                {
                    StringBuilder sb = new StringBuilder();
                    // convert point to prim space
                    IwVector3d p = prim_zero_pl.InvertPoint3d(SelectedPoints[1].point);

                    StringBuilder sbForKeyboard = new StringBuilder();
                    if (keyboardString.Length > 0)
                        sbForKeyboard.AppendFormat("Keyboard = {0}", keyboardString);

                    sb.AppendFormat("Width={0}\n Height={1}\n   Click Left Button\n   To Finish Box Base{2}",
                        CreateBoxCommand.XLength, CreateBoxCommand.YWidth, sbForKeyboard.ToString());

                    Viewport.DrawStringOnScreen(sb.ToString(),
                        20 + SelectedPoints.LastElement.screenX,
                        5 + SelectedPoints.LastElement.screenY, Global.PlatformSettings.TextColor);
                }
                else if (SelectedPoints.Size == 3)
                {
                    StringBuilder sb = new StringBuilder();

                    StringBuilder sbForKeyboard = new StringBuilder();
                    if (keyboardString.Length > 0)
                        sbForKeyboard.AppendFormat("Keyboard = {0}", keyboardString);

                    sb.AppendFormat("Height={0}   Click/Release Left To Define Height{1}",
                        CreateBoxCommand.ZHeight, sbForKeyboard.ToString());

                    Viewport.DrawStringOnScreen(sb.ToString(),
                        20 + SelectedPoints.LastElement.screenX,
                        5 + SelectedPoints.LastElement.screenY, Global.PlatformSettings.TextColor);
                }
            }
        }

        // SnapSelectedPoint rewrites each stored point in place, so the dimension code below works
        // from snapped coordinates.
        if (!FinishedCommand) // want to track the special selections cause after we snap they change
        {
            IwTArray<IwVector3d> selectedPoints = new IwTArray<IwVector3d>();
            foreach (IwSelectedPoint selPnt in SelectedPoints)
            {
                string selectionType;
                IwColor colorToDraw;
                SnapSelectedPoint(selPnt, out selectionType, out colorToDraw);
                viewport.DrawScreenSpacePoint(selPnt.point, Global.PlatformSettings.VertexSizePixels, colorToDraw, false);
                if (selectionType != null)
                {
                    Viewport.DrawStringOnScreen(selectionType, 20 + selPnt.screenX,
                                                    -40 + selPnt.screenY, Global.PlatformSettings.TextColor);
                }
            }
        }

        if (SelectedPoints.Size == 2)
        {
            // The squared-length test of 1e-24 rejects offsets shorter than 1e-12, where no
            // direction can be formed. MakeUnitOrthoVectors is given only the X direction here.
            IwVector3d diff = SelectedPoints[1].point - SelectedPoints[0].point;
            if (diff.LengthSquared() > 1e-24)
            {
                validBuild = true;
                IwVector3d px = new IwVector3d(), py = new IwVector3d(), pz = new IwVector3d();
                diff.MakeUnitOrthoVectors(null, ref px, ref py, ref pz);
                prim_zero_pl = new IwAxis2Placement(SelectedPoints[0].point, px, py);
            }
        }
        else if (SelectedPoints.Size > 2)
        {
            // With three or more points, the origin-to-second direction gives X and the
            // origin-to-third direction fixes the plane that the Y axis lies in.
            IwVector3d d1 = SelectedPoints[1].point - SelectedPoints[0].point;
            IwVector3d d2 = SelectedPoints[2].point - SelectedPoints[0].point;
            if (d1.LengthSquared() > 1e-24 && d2.LengthSquared() > 1e-24)
            {
                validBuild = true;
                IwVector3d px = new IwVector3d(), py = new IwVector3d(), pz = new IwVector3d();
                d1.MakeUnitOrthoVectors(d2, ref px, ref py, ref pz);
                prim_zero_pl = new IwAxis2Placement(SelectedPoints[0].point, px, py);
            }
        }

        if (SelectedPoints.Size == 2)
        {
            // The second point is expressed in the new local frame, and its x becomes the length,
            // which may be negative. Y and Z get 1% of |x| so a thin preview can pass the
            // tolerance check. For example, p.x = 5 gives a 5 × 0.05 × 0.05 box.
            IwVector3d p = prim_zero_pl.InvertPoint3d(SelectedPoints[1].point);
            CreateBoxCommand.XLength = new Distance(DistanceUnits.kUniversal, p.x);
            CreateBoxCommand.YWidth = new Distance(DistanceUnits.kUniversal, Math.Abs(p.x) / 100);
            CreateBoxCommand.ZHeight = new Distance(DistanceUnits.kUniversal, Math.Abs(p.x) / 100);
        }
        else if (SelectedPoints.Size == 3)
        {
            // The third point in local coordinates gives both the length and the width, so XLength
            // is re-derived here rather than kept from the second pick. Z is 1% of the larger of
            // the two; for example, x = 4 and y = 2 give Z = 0.04.
            IwVector3d p = prim_zero_pl.InvertPoint3d(SelectedPoints[2].point);
            CreateBoxCommand.XLength = new Distance(DistanceUnits.kUniversal, p.x);
            CreateBoxCommand.YWidth = new Distance(DistanceUnits.kUniversal, p.y);
            CreateBoxCommand.ZHeight = new Distance(DistanceUnits.kUniversal, Math.Max(p.x, p.y) / 100);
        }
        else if (SelectedPoints.Size == 4)
        {
            double t = SelectedPoints[3].point.y - SelectedPoints[2].point.y;
            // Height is measured along the Z axis of the first pick's placement, on a line that
            // starts at the third point.
            IwVector3d lineDirection = SelectedPoints[0].placement.ZAxis;
            IwVector3d lineStart = SelectedPoints[2].point;

            double tMouse;
            IwVector3d directionToLook = SelectedPoints[3].rayVector;

            // The current mouse ray is intersected with an infinite box built from the first
            // pick's placement and the current length and width. This yields a ray parameter,
            // tMouse, which locates the mouse point in 3D.
            IwGeometryUtilities.LineInfiniteBoxClosestPoint(SelectedPoints[3].rayStart, directionToLook, SelectedPoints[0].placement,
                CreateBoxCommand.XLength.InUniversal(), CreateBoxCommand.YWidth.InUniversal(), out tMouse);

            IwVector3d mousePoint = SelectedPoints[3].rayStart + tMouse * directionToLook;

            // The parameter of the closest point on the height line to that mouse point becomes
            // the height, so its sign can place the box on either side of the base.
            IwGeometryUtilities.LineClosestPoint(lineStart, lineDirection, mousePoint, out t);

            if (!IwMath.IsZero(t))
            {
                CreateBoxCommand.ZHeight = new Distance(DistanceUnits.kUniversal, t);
            }
            else
            {
                // A zero height falls back to 1% of the larger base side, so the preview keeps
                // some thickness.
                CreateBoxCommand.ZHeight = new Distance(DistanceUnits.kUniversal, Math.Max(
                  CreateBoxCommand.XLength.InUniversal(), CreateBoxCommand.YWidth.InUniversal()) / 100);
            }
        }

        // The tolerance scales with the box size: 1e-6 × (1 + |X| + |Y| + |Z|), multiplied by 10.
        // For X = 5, Y = 2 and Z = 0.05, this gives 8.05e-6 × 10 = 8.05e-5.
        double tolo = 1e-6 * (1 + Math.Abs(CreateBoxCommand.XLength.InUniversal()) +
           Math.Abs(CreateBoxCommand.YWidth.InUniversal()) + Math.Abs(CreateBoxCommand.ZHeight.InUniversal()));
        tolo *= 10.0E0f;
        // The box is placed, sent and fully regenerated only when the frame was valid and every
        // dimension exceeds the tolerance; otherwise the previous result stays on screen.
        if (validBuild)
        {
            if (Math.Abs(CreateBoxCommand.XLength.InUniversal()) > tolo)
            {
                if (Math.Abs(CreateBoxCommand.YWidth.InUniversal()) > tolo)
                {
                    if (Math.Abs(CreateBoxCommand.ZHeight.InUniversal()) > tolo && SelectedPoints.Size > 1)
                    {
                        CreateBoxCommand.SetPlacement(prim_zero_pl);
                        SendCommand();
                        SubDObject.Invalidate(ValidationTypes.kFullRegen);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sends the final box, clears the picks, regenerates unique IDs on the control mesh, restores
    /// the object's normal display flags, re-enables property handling and marks the command
    /// finished before repainting.
    /// </summary>
    public void FinishCommand()
    {
        SendCommand();
        SelectedPoints.ReSet();
        SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();
        SubDObject.HideEdges = false;
        SubDObject.HideVertices = false;
        SubDObject.HighlightSubDMesh = false;
        SubDObject.ObjectOffset = ObjectOffsetType.kTextured;
        SubDObject.Invalidate(ValidationTypes.kFullRegen);
        SelectedPoints.ReSet();
        PropertyChangeDisabled = false;
        FinishedCommand = true;
        Global.RepaintAllViews();
    }

    /// <summary>
    /// Reacts to property changes raised by CreateBoxCommand. Unless suppressed by
    /// PropertyChangeDisabled or lacking an object, it regenerates the object, updates the command
    /// and repaints.
    /// </summary>
    public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
    {
        if ((!PropertyChangeDisabled) && (SubDObject != null))
        {
            SubDObject.Invalidate(ValidationTypes.kFullRegen);
            CreateBoxCommand.Update();
            Global.RepaintAllViews();
        }
    }

    public override void MouseDown(object sender, IwMouseData mData)
    {
        IwMouseData mdata = mData;

        // A right click leaves the mode at any stage, even after the command has finished.
        if (mdata.RightButton)
        {
            Global.CommandModeController.PopCommandMode(false, false);
            Global.RepaintAllViews();
            return;
        }

        if (FinishedCommand)
            return;

        MouseIsDown = true;

        // With fewer than four points, a press appends a new pick. MouseMove then keeps
        // overwriting that last entry, so it becomes the new live point.
        if (SelectedPoints.Size != 4)
        {
            IwSelectionType selectType = IwSelectionType.kSelectToggle;
            SelectedPoints.Add(Selection.PickPoint(mdata.X, mdata.Y,
                IwSubObjectFilterType.kAllTools, selectType, Global.ActiveViewport));
            Global.RepaintAllViews();
        }
        else if (SelectedPoints.Size == 4)
        {
            // At four points the press accepts the box, unless any dimension is exactly zero. In
            // that case all picks are discarded and construction restarts from the origin.
            if (IwMath.IsZero(CreateBoxCommand.XLength.DistanceInUnits) ||
                IwMath.IsZero(CreateBoxCommand.YWidth.DistanceInUnits) ||
                IwMath.IsZero(CreateBoxCommand.ZHeight.DistanceInUnits))
            {
                SelectedPoints.ReSet();
                Global.RepaintAllViews();
                return;
            }

            MouseIsDown = true;
            FinishCommand();
        }
    }

    public override void MouseUp(object sender, IwMouseData mData)
    {
        if (FinishedCommand)
            return;

        IwMouseData mdata = mData;
        MouseIsDown = false;
        // Handles press-drag-release for the base length. The second point is re-picked at
        // release; if it lies within 3 pixels of the origin on both axes, the gesture counts as a
        // plain click and nothing is added. Otherwise a third point is appended so the width
        // follows the cursor next.
        if (SelectedPoints.Size == 2)
        {
            SelectedPoints[1] = Selection.PickPoint(mdata.X, mdata.Y, IwSubObjectFilterType.kAllTools, IwSelectionType.kSelectToggle, Global.ActiveViewport);
            if (Math.Abs(SelectedPoints[0].screenX - SelectedPoints[1].screenX) < 3 &&
                Math.Abs(SelectedPoints[0].screenY - SelectedPoints[1].screenY) < 3)
            {
                return;
            }
            else
            {
                SelectedPoints.Add(Selection.PickPoint(mdata.X, mdata.Y, IwSubObjectFilterType.kAllTools, IwSelectionType.kSelectToggle, Global.ActiveViewport));
            }
        }
        Global.RepaintAllViews();
    }

    public override void MouseMove(object sender, IwMouseData mData)
    {
        // The object being built is made unselectable while this mode runs; EndMode restores it
        // only when the command is not cancelled.
        if (SubDObject != null)
            SubDObject.IsSelectable = false;

        IwMouseData mdata = mData;
        IwSelectedPoint selPnt;

        if (SelectedPoints.Size == 4)
            selPnt = Selection.PickPoint(mdata.X, mdata.Y, IwSubObjectFilterType.kAllTools, IwSelectionType.kSelectToggle, Global.ActiveViewport);
        else
        {
            IwSelectionType selectType = IwSelectionType.kSelectToggle;
            selPnt = Selection.PickPoint(mdata.X, mdata.Y, IwSubObjectFilterType.kAllTools, selectType, Global.ActiveViewport);
        }

        // The first move seeds the list with the cursor pick; after that, every move overwrites
        // the last entry, so the newest point always tracks the mouse.
        if (SelectedPoints.Size == 0)
            SelectedPoints.Add(selPnt);

        SelectedPoints[SelectedPoints.Size - 1] = selPnt;
        Global.RepaintAllViews();
    }

    /// <summary>
    /// Disposes any previous command and starts a fresh 1 × 1 × 1 box with one segment per axis and
    /// a default placement. It then subscribes the change handler, runs the base mode with this
    /// command and finally suppresses property handling during interaction.
    /// </summary>
    public override void BeginMode(VPGASubObjectCommands.AbstractSubObjectCommand workingCommand)
    {
        FinishedCommand = false;
        if (CreateBoxCommand != null)
            CreateBoxCommand.Dispose();
        CreateBoxCommand = new CreateBoxCmd(SubDExec);
        CreateBoxCommand.XLength = new Distance(DistanceUnits.kUniversal, 1);
        CreateBoxCommand.YWidth = new Distance(DistanceUnits.kUniversal, 1);
        CreateBoxCommand.ZHeight = new Distance(DistanceUnits.kUniversal, 1);
        CreateBoxCommand.XSegments = 1;
        CreateBoxCommand.YSegments = 1;
        CreateBoxCommand.ZSegments = 1;
        CreateBoxCommand.Placement = new IwAxis2Placement(false);
        CreateBoxCommand.PropertyChanged += new PropertyChangedEventHandler(OnCommandPropChange);
        CreateBoxCommand.ZSegments = 1;

        base.BeginMode(CreateBoxCommand);

        PropertyChangeDisabled = true;

        Global.RepaintAllViews();
    }

    public override void EndMode(bool cancelCommand = false)
    {
        // Removal works with a new delegate instance because delegates compare equal when their
        // target and method match.
        CreateBoxCommand.PropertyChanged -= new PropertyChangedEventHandler(OnCommandPropChange);
        CreateBoxCommand = null;
        Global.CommandModeController.PopCommandMode(false, false);

        // need to resurrect and clean up parent object
        if (SubDObject != null)
        {
            // On a normal end, the object becomes selectable again and enters editing. On cancel,
            // its first input is disposed and editing is disabled.
            if (!cancelCommand)
            {
                SubDObject.IsSelectable = true;
                SubDObject.Edit(EditOptionsFlags.kNoValues);
            }
            else
            {
                SubDObject.GetInputs()[0].Dispose();
                GlobalFramework.UICallback.DisableEditing();
            }
        }
    }

    /// <summary>
    /// Pausing only repaints; the picks and command state are kept as they are.
    /// </summary>
    public override void PauseMode()
    {
        Global.RepaintAllViews();
    }
    #endregion // Member Functions
    #endregion // Public Methods
}
}
