/*
 * Lets the user place single vertices on the SubD control mesh by clicking. MouseMove picks and
 * snaps a hover point and keeps it as the only entry in SelectedPoints. The pick is filtered by
 * the template command's vertex, edge and face snapping flags. A left click sends a copy of the
 * template with that point and any control-mesh element it hit, then clears the list. A right
 * click calls Accept, and FinishCommand sends any pending point, restores the object's display
 * settings and pops the mode. While the shared static move-mode flags are set, rendering and mouse
 * handling take a separate path.
 */
using System.Windows.Media;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CoreSubD
{
    public class VPGACreatePolyVerticesCmdMode : VPGASubDPointCollectionCmdMode
    {
        /// <summary>
        /// Template command shown in the property grid. SendCommand never sends it directly; it
        /// sends a copy of it for each click.
        /// </summary>
        public CreatePolyVertexCmd createPolyVertexCommand;

        /// <summary>
        /// Each copy sent by SendCommand is appended here, in click order.
        /// </summary>
        public IwTArray<CreatePolyVertexCmd> polyVertexCommands = new IwTArray<CreatePolyVertexCmd>();

        public VPGACreatePolyVerticesCmdMode()
        {
            // The same prompt is used for zero, one or two selected points, because each click
            // stands on its own.
            zeroSelectedPointsPrompt = "Create Vertices:\nClick To Create a Vertex";
            oneSelectedPointsPrompt = "Create Vertices:\nClick To Create a Vertex";
            twoSelectedPointsPrompt = "Create Vertices:\nClick To Create a Vertex";
        }

        /// <summary>
        /// The setter casts, so a command of another type leaves createPolyVertexCommand null, and
        /// BeginMode then replaces it with a new CreatePolyVertexCmd.
        /// </summary>
        public override AbstractSubObjectCommand CurrentCommand
        {
            get => createPolyVertexCommand;
            set => createPolyVertexCommand = value as CreatePolyVertexCmd;
        }

        public override string ToString()
        {
            return string.Format("Create Vertices");
        }

        public override void SendCommand()
        {

            // Acts only when exactly one point is pending; before any mouse move the list is empty
            // and nothing is sent.
            if (SelectedPoints.Size == 1)
            {
                // Copying keeps the template's settings unchanged while each sent command gets its
                // own point and hit.
                CreatePolyVertexCmd runCmd = createPolyVertexCommand.Copy() as CreatePolyVertexCmd;

                runCmd.Point = SelectedPoints[0].point;
                // A hit vertex, edge or face is recorded only when it belongs to the control mesh.
                IwPolyVertex vert = SelectedPoints[0].subObjectHit as IwPolyVertex;
                if (vert != null)
                {
                    // The hit vertex counts only if the control mesh's ID mapper returns this very
                    // object for its ID, so a vertex from another mesh that shares the ID is not
                    // recorded.
                    if (SubDExec.ControlMesh.IDMappersGetPolyVertex(vert.UniqueId) == vert)
                    {
                        runCmd.Vertex = vert.UniqueId;
                    }
                }
                IwPolyEdge edge = SelectedPoints[0].subObjectHit as IwPolyEdge;
                if (edge != null)
                {
                    if (edge.PolyBrep == SubDExec.ControlMesh)
                    {
                        runCmd.Edge = edge.UniqueId;
                    }
                }
                IwPolyFace poly = SelectedPoints[0].subObjectHit as IwPolyFace;
                if (poly != null)
                {
                    if (poly.PolyBrep == SubDExec.ControlMesh)
                    {
                        runCmd.Face = poly.UniqueId;
                    }
                }

                // The point moves to PreviousSelectedPoints before sending, which empties
                // SelectedPoints so the next MouseMove adds a fresh pick instead of overwriting
                // one.
                PreviousSelectedPoints.Add(SelectedPoints[0]);
                SelectedPoints.RemoveAt(0, 1);

                runCmd.Send();

                polyVertexCommands.Add(runCmd);
            }
        }

        public override void Render(Viewport viewport)
        {
            // In move mode it draws a label 20 px right of and 25 px below the temporary point. It
            // then draws a red marker on that point, a gray marker on the last selected point and
            // a gray line between them.
            if (s_InMoveMode && s_TempMovePoint != null)
            {
                Viewport.DrawStringOnScreen("Move Mode",
                            20 + s_TempMovePoint.screenX, 25 + s_TempMovePoint.screenY, Global.PlatformSettings.TextColor);

                if (SelectedPoints.Size > 0)
                {
                    viewport.DrawScreenSpacePoint(s_TempMovePoint.point, Global.PlatformSettings.VertexSizePixels + 3, (IwColor)Colors.Red, false);
                    viewport.DrawScreenSpacePoint(SelectedPoints.LastElement.point, Global.PlatformSettings.VertexSizePixels + 3, (IwColor)Colors.LightGray, false);
                    viewport.DrawScreenSpaceLine(s_TempMovePoint.point, SelectedPoints.LastElement.point, 1, (IwColor)Colors.LightGray, false);
                }
            } else
                base.Render(viewport);
        }

        /// <summary>
        /// The pending point must be sent before SelectedPoints is reset, or it is lost. After
        /// that, unique IDs are regenerated and the object returns to standard display at
        /// subdivision level 0 before the mode is popped.
        /// </summary>
        public void FinishCommand()
        {
            SendCommand();

            SelectedPoints.ReSet();

            SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();
            SubDObject.HideEdges = false;
            SubDObject.DisplayMode = DisplayMode.Standard;
            SubDObject.SubdivisionLevel = 0;
            SubDObject.HighlightSubDMesh = false;

            SubDObject.Invalidate(ValidationTypes.Geometry_Changes_SubD);

            SelectedPoints.ReSet();
            PreviousSelectedPoints.ReSet();

            Global.CommandModeController.PopCommandMode(false, false);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// A right click ends the mode through Accept, and a click consumed by ProcessControlKeys
        /// does nothing else. Otherwise the pending point is sent and anything left in the list is
        /// cleared.
        /// </summary>
        public override void MouseDown(object sender, IwMouseData mData)
        {
            IwMouseData mouseData = mData;

            if (mouseData.RightButton)
            {
                Accept();
                return;
            }

            if (ProcessControlKeys(true))
            {
                return;
            }

            SendCommand();

            SelectedPoints.ReSet();
        }
        public override void MouseUp(object sender, IwMouseData mData)
        {
            // Releasing the mouse leaves move mode, dropping the temporary point, the transform
            // command and SubDExec's current selection.
            if (s_InMoveMode)
            {
                s_InMoveMode = false;
                s_TempMovePoint = null;
                s_TransformCommand = null;
                SubDObject.SubDExec.CurrentSelection = null;
            }
        }
        /// <summary>
        /// Builds a bitmask from the snapping flags; for example, vertex and face snapping on gives
        /// PolyVertex | PolyFace, and all flags off gives None.
        /// </summary>
        public IwSubObjectFilterType GetSubObjectFilter()
        {
            IwSubObjectFilterType subDFilter = IwSubObjectFilterType.None;

            if (createPolyVertexCommand.VertexSnapping)
            {
                subDFilter |= IwSubObjectFilterType.PolyVertex;
            }
            if (createPolyVertexCommand.EdgeSnapping)
            {
                subDFilter |= IwSubObjectFilterType.PolyEdge;
            }
            if (createPolyVertexCommand.FaceSnapping)
            {
                subDFilter |= IwSubObjectFilterType.PolyFace;
            }

            return subDFilter;
        }

        public override void MouseMove(object sender, IwMouseData mData)
        {
            IwMouseData mouseData = mData;

            IwProjectionPlaneType projectionType = IwProjectionPlaneType.None;

            // Points are projected onto the view plane only when SketchInViewPlane is set.
            if (createPolyVertexCommand.SketchInViewPlane)
                projectionType = IwProjectionPlaneType.View;

            if (s_InMoveMode)
            {
                ProcessMouseMoveInMoveMode(mouseData);
            }
            else
            {
                IwSelectionType selType = IwSelectionType.Drawing;
                Global.ClearSelectionHits();
                // When reference geometry exists, picking targets it instead of the drawing.
                if (SubDObject.ReferenceGeometry != null)
                {
                    selType = IwSelectionType.Reference_Geometry;
                }

                IwSelectedPoint pickPnt = new Selection(mouseData.X, mouseData.Y, projectionType, selType, Global.ActiveViewport)
                {
                    SubObjPickingFilter = GetSubObjectFilter()
                }.PickAndSnap(SubDObject.SnappingParameters, SelectedPoints);

                // The list holds one live hover point: it is added when the list is empty and
                // otherwise overwrites the last entry, so SendCommand finds Size == 1 after any
                // move.
                if (SelectedPoints.Size == 0)
                {
                    SelectedPoints.Add(pickPnt);
                }
                else
                {
                    SelectedPoints[SelectedPoints.Size - 1] = pickPnt;
                }
                ClearAlternateSelections(SubDObject);


                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// A null or non-matching command falls back to a new CreatePolyVertexCmd for SubDExec. If
        /// the incoming command is a CreatePolyVertexCmd, its point and vertex are loaded into the
        /// first selected point, but only if one exists; otherwise the selection is cleared.
        /// </summary>
        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            CurrentCommand = workingCommand;
            if (CurrentCommand == null)
            {
                CurrentCommand = new CreatePolyVertexCmd(SubDExec);
            }
            GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);
            CreatePolyVertexCmd cmd = workingCommand as CreatePolyVertexCmd;
            if (cmd != null)
            {
                if (SelectedPoints.Size > 0)
                {
                    SelectedPoints[0].point = cmd.Point;
                    SelectedPoints[0].subObjectHit = cmd.Vertex;
                }
            }
            else
            {
                SelectedPoints.ReSet();
                FirstPoint = true;
            }
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Runs the base teardown, then points the property grid back at the SubD object.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            base.EndMode(cancelCommand);
            GlobalFramework.UICallback.SetPropertyGridObject(SubDObject);
        }
        public override void RestartMode()
        {

        }
        public override void PauseMode()
        {
            
        }
    }
}
