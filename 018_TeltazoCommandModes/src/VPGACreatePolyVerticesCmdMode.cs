using Avalonia.Media;

using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using static Teltazo.VPGATopLevelObjects.Global;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.OpenGL;
using System.Numerics;
using Avalonia.Rendering;

namespace Teltazo.CommandModes
{
    /// <summary>
    /// Command mode for interactively creating vertices on a polygon control mesh.
    /// </summary>
    public class VPGACreatePolyVerticesCmdMode : VPGASubDPointCollectionCmdMode
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VPGACreatePolyVerticesCmdMode"/> class.
        /// </summary>
        public VPGACreatePolyVerticesCmdMode() : base()
        {
            zeroSelectedPointsPrompt = "Create Vertices:\nClick To Create a Vertex";
            oneSelectedPointsPrompt = "Create Vertices:\nClick To Create a Vertex";
            twoSelectedPointsPrompt = "Create Vertices:\nClick To Create a Vertex";
        }

        /// <summary>
        /// Property that returns the current command.
        /// </summary>
        /// <returns>The current command.</returns>
        public override CommandWithParameters CurrentCommand { get { return createPolyVertexCommand; } set { createPolyVertexCommand = value as CreatePolyVertexCmd; } }


        public CreatePolyVertexCmd createPolyVertexCommand;
        public IwTArray<CreatePolyVertexCmd> polyVertexCommands = new IwTArray<CreatePolyVertexCmd>();

        /// <summary>
        /// Gets the string representation of this command mode.
        /// </summary>
        /// <returns>A string representation of this command mode.</returns>
        public override string ToString()
        {
            return "Create Vertices";
        }

        /// <summary>
        /// Gets the type name of this command mode.
        /// </summary>
        /// <returns>A string representation of this command mode type name.</returns>
        public override string GetTypeName()
        {
            return "Create Vertices";
        }

        /// <summary>
        /// Gets the URI location of this tool icon.
        /// </summary>
        /// <returns>The URI to the resource file representing this tool icon.</returns>
        public override Uri GetURI()
        {
            Uri uri = new Uri("avares://PowerSurfacingStudio/Resources/SubD/create_vertex_24.png");
            return uri;
        }

        /// <summary>
        /// Submits the command to create a vertex at the selected point. Typically, this method 
        /// is called after all the points in a sketch command are selected and the
        /// user wants to complete the operation.
        /// </summary>
        /// <returns>An indication of success or failure.</returns>
        public override IwStatus SendPointCollectionCommand()
        {
            // Only a single pending point is turned into a command; with zero or several points
            // nothing is sent, yet success is still returned.
            if (SelectedPoints.Size == 1)
            {
                // Each placement works on a copy, so the template command keeps its snapping and
                // sketch settings for the next click and every sent vertex stays a separate
                // command in polyVertexCommands.
                CreatePolyVertexCmd createPolyVertex = createPolyVertexCommand.Copy() as CreatePolyVertexCmd;
                createPolyVertex.Point = SelectedPoints[0].ClosestPointOnObject;
                IwPolyVertex vHit = SelectedPoints[0].SubObjectHit as IwPolyVertex;
                if (vHit != null && SubDExec.ControlMesh.IDMappersGetPolyVertex(vHit.UniqueId) == vHit)
                    createPolyVertex.Vertex = vHit.UniqueId;
                IwPolyEdge edgeHit = SelectedPoints[0].SubObjectHit as IwPolyEdge;
                // Vertex, edge and face hits are recorded only when they belong to the active control
                // mesh.
                if (edgeHit != null && edgeHit.PolyBrep == SubDExec.ControlMesh)
                    createPolyVertex.Edge = edgeHit.UniqueId;
                IwPolyFace faceHit = SelectedPoints[0].SubObjectHit as IwPolyFace;
                if (faceHit != null && faceHit.PolyBrep == SubDExec.ControlMesh)
                    createPolyVertex.Face = faceHit.UniqueId;
                // The point moves into PreviousSelectedPoints before the command is sent, so
                // SelectedPoints is empty again for the next hover pick.
                PreviousSelectedPoints.Add(SelectedPoints[0]);
                SelectedPoints.RemoveAt(0, 1);
                createPolyVertex.Send();
                polyVertexCommands.Add(createPolyVertex);
            }
            return IwStatus.IW_SUCCESS;
        }


        /// <summary>
        /// Renders the mesh editing tool data in the viewport.
        /// This method lets interactive commands display temporary data in the viewport.
        /// </summary>
        /// <param name="viewport">The viewport in which to draw.</param>
        public override void Render(Viewport viewport)
        {

            // In move mode the base preview is skipped entirely: the move marker, and, when points
            // are pending, a line from it to the last pending point, are drawn instead.
            if (s_InMoveMode && (s_TempMovePoint != null))
            {
                Viewport.DrawStringOnScreen("Move Mode", (20 + s_TempMovePoint.ScreenX), (25 + s_TempMovePoint.ScreenY), Global.PlatformSettings.TextColor, 16, ViewportFontStyle.Regular);
                if (SelectedPoints.Size > 0)
                {
                    viewport.DrawScreenSpacePoint(s_TempMovePoint.ClosestPointOnObject, Global.PlatformSettings.VertexSizePixels + 3.0, ConvertColors.IwColorFromWMColor(Colors.Red), false);
                    viewport.DrawScreenSpacePoint(SelectedPoints.LastElement.ClosestPointOnObject, Global.PlatformSettings.VertexSizePixels + 3.0, ConvertColors.IwColorFromWMColor(Colors.LightGray), false);
                    viewport.DrawScreenSpaceLine(s_TempMovePoint.ClosestPointOnObject, SelectedPoints.LastElement.ClosestPointOnObject, 1.0, ConvertColors.IwColorFromWMColor(Colors.LightGray), false);
                }
                return;
            }
            base.Render(viewport);
        }

        #region Handle Input


        public void FinishCommand()
        {
            SendPointCollectionCommand();
            // SelectedPoints is reset here and again below; the second reset follows the display
            // changes and runs just before the mode is popped.
            SelectedPoints.ReSet();
            // Unique IDs are regenerated after all placements are sent, so the mesh has current
            // IDs once the tool exits.
            SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();
            SubDObject.HideEdges = false;
            // These display settings return the object to a plain control-mesh view at subdivision
            // level 0 before leaving the tool.
            SubDObject.DisplayMode = SubDDisplayMode.ControlMesh;
            SubDObject.SubdivisionLevel = 0;
            SubDObject.HighlightSubDMesh = false;
            SubDObject.Invalidate(ValidationTypes.Geometry);

            SelectedPoints.ReSet();
            PreviousSelectedPoints.ReSet();
            Global.CommandModeController.PopCommandMode(false, false);

            Global.RepaintAllViews();

        }


        public override void MouseDown(object sender, IwMouseData mData)
        {
            // A right click accepts the tool instead of placing a vertex.
            if (mData.RightButton)
            {
                Accept();
                return;
            }
            // A left click places the hovered point unless ProcessControlKeys consumed it.
            if (!ProcessControlKeys(true))
            {
                SendPointCollectionCommand();
                SelectedPoints.ReSet();
            }
        }
        public override void MouseUp(object sender, IwMouseData mData)
        {
            // Releasing the button ends move mode and drops its temporary point, transform and
            // selection; outside move mode a release does nothing.
            if (s_InMoveMode)
            {
                s_InMoveMode = false;
                s_TempMovePoint = null;
                s_TransformCommand = null;
                SubDObject.SubDExec.CurrentSelection = null;
            }
        }

        /// <summary>
        /// Each enabled snapping option adds its sub-object kind to the pick filter; with all three
        /// disabled the filter stays Null.
        /// </summary>
        public IwSubObjectFilterType GetSubObjectFilter()
        {
            IwSubObjectFilterType subObjPickingFilter = IwSubObjectFilterType.None;
            if (createPolyVertexCommand.VertexSnapping)
                subObjPickingFilter = subObjPickingFilter | IwSubObjectFilterType.Vertex;
            if (createPolyVertexCommand.EdgeSnapping)
                subObjPickingFilter = subObjPickingFilter | IwSubObjectFilterType.Edge;
            if (createPolyVertexCommand.FaceSnapping)
                subObjPickingFilter = subObjPickingFilter | IwSubObjectFilterType.Face;
            return subObjPickingFilter;
        }

        /// <summary>
        /// Handles a mouse move event in this command mode.
        /// </summary>
        /// <param name="sender">The object originating this event.</param>
        /// <param name="mData">The mouse data.</param>
        public override void MouseMove(object sender, IwMouseData mData)
        {
            // The projection plane stays Null unless sketching in the view plane is on, in which
            // case picks project onto the current construction plane.
            IwMouseData localData = mData;
            IwProjectionPlaneType projPlane = IwProjectionPlaneType.ConstructionPlane;
            if (createPolyVertexCommand.SketchInViewPlane)
                projPlane = IwProjectionPlaneType.ConstructionPlane;

            if (s_InMoveMode)
            {
                ProcessMouseMoveInMoveMode(localData);
            }
            else
            {
                Global.ClearSelectionHits();
                IwSelectionType selectType = IwSelectionType.ExistingObjects;
                // With reference geometry present, picks may also snap to that geometry, not only
                // to the existing SubD.
                if (SubDObject.ReferenceGeometry != null)
                    selectType = IwSelectionType.ReferenceGeometry;

                Selection sel = new Selection(localData.X, localData.Y, projPlane, selectType, Global.ActiveViewport);
                sel.SubObjPickingFilter = GetSubObjectFilter();
                IwSelectedPoint vtx = sel.PickAndSnap(SubDObject.SnappingParameters, SelectedPoints);

                // The hovered pick fills the last slot instead of being appended, so moving the
                // mouse never grows the list; only the first move on an empty list adds an entry.
                if (SelectedPoints.Size == 0)
                    SelectedPoints.Add(vtx);
                else
                    SelectedPoints[SelectedPoints.Size - 1] = vtx;

                // Alternate selections are cleared on every move so only the latest hover result
                // remains highlighted.
                ClearAlternateSelections(SubDObject);
                Global.RepaintAllViews();
            }
        }
        #endregion
        #region Mode Controls
        /// <summary>
        /// Begins this command mode.
        /// </summary>
        /// <param name="workingCommand">The command whose parameters need to be edited.</param>
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            // Any command that is not a CreatePolyVertexCmd becomes null through the property
            // setter, so a fresh command bound to SubDExec is created.
            CurrentCommand = workingCommand as AbstractSubObjectCommand;
            if (CurrentCommand == null)
            {
                CurrentCommand = new CreatePolyVertexCmd(SubDExec);
            }
            GlobalCore.UICallback.SetPropertyGridObject(CurrentCommand);

            CreatePolyVertexCmd createCommand = workingCommand as CreatePolyVertexCmd;
            if (createCommand != null)
            {
                // When resuming with an existing create command, the first pending point takes on
                // that command's stored point and vertex so the preview matches it.
                if (SelectedPoints.Size > 0)
                {
                    SelectedPoints[0].ClosestPointOnObject = createCommand.Point;
                    SelectedPoints[0].SubObjectHit = createCommand.Vertex;
                }
            }
            else
            {
                // A new session starts with no pending points.
                SelectedPoints.ReSet();
                FirstPoint = true;
            }
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Exits this command mode.
        /// </summary>
        /// <param name="cancelCommand">True to cancel the in-progress command, false to accept it.</param>
        public override void EndMode(bool cancelCommand = false)
        {
            base.EndMode(cancelCommand);
            // When the mode ends, the property grid goes back to showing the SubD object instead
            // of the tool's command.
            GlobalCore.UICallback.SetPropertyGridObject(SubDObject);
        }
        public override void RestartMode()
        {
        }


        public override void PauseMode()
        {
        }
        #endregion
    }
}
