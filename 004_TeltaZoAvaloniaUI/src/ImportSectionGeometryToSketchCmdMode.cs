/*
 * Runs a construction-plane mode in which the user places a section plane against a mesh and sees
 * where it cuts the mesh before the sketch imports that geometry. The constructor copies the
 * sketch's existing plane into a new plane built from the import command and links a mesh to the
 * plane's parent when none is linked. It then computes the first section. Each gizmo update or
 * finished transform recomputes the intersection segments from the moved plane, and Render draws
 * the plane and the segments in red. EndMode finishes the import command, cancelled or not, and
 * shows the section panels of the sketch UI.
 */
namespace Teltazo.AvaloniaUI
{
    using Teltazo.VPGATopLevelObjects;
    using Teltazo.CommandModes;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Mesh;
    using System;
    using System.Drawing;
    using static Teltazo.VPGATopLevelObjects.VPGASketchObject;

    /// <summary> Command to create a sketch by importing geometry from a cutting plane. </summary>
    public class ImportSectionGeometryToSketchCmdMode : ConstructionPlaneCmdMode
    {
        /// <summary>
        /// The cast is repeated on each access and gives null when the current command is of
        /// another type.
        /// </summary>
        private ImportSectionGeometryToSketchCmd importCmd => CurrentCommand as ImportSectionGeometryToSketchCmd;
        /// <summary>
        /// Segments filled by ComputeIntersections and drawn by Render; this mode owns them and
        /// disposes them in Dispose.
        /// </summary>
        private IwTArray<FaceIntersectionSegment> intersections = new IwTArray<FaceIntersectionSegment>();

        public ImportSectionGeometryToSketchCmdMode(ImportSectionGeometryToSketchCmd optExistingCommand) : base(optExistingCommand)
        {
            // Requires the command's parent to be a VPGASketchObject whose parent has a
            // VPGAConstructionPlane input.
            var sketch = optExistingCommand.Parent as VPGASketchObject;
            var existingPlane = sketch.Parent.GetSingleInput<VPGAConstructionPlane>();

            sketch.Invalidate(              ValidationTypes.MeshGraphics | 
                                                                            ValidationTypes.AllGraphics |
                                                                            ValidationTypes.Geometry | 
                                                                            ValidationTypes.AllGraphics | 
                                                                            ValidationTypes.StatusBarString |
                                                                            ValidationTypes.AllGraphics | 
                                                                            ValidationTypes.GraphicAttributes | 
                                                                            ValidationTypes.Geometry | 
                                                                            ValidationTypes.None | 
                                                                            ValidationTypes.Geometry | 
                                                                            ValidationTypes.Geometry | 
                                                                            ValidationTypes.Geometry | 
                                                                            ValidationTypes.All);


            // The new plane starts with the existing plane's placement and UV domain, and
            // OriginalPlanePlacement records that starting placement. Render and
            // UpdateIntersections later read the cut plane as the import command's single
            // VPGAConstructionPlane child.
            VPGAConstructionPlane newPlane = new VPGAConstructionPlane(optExistingCommand);
            newPlane.UVDomainToDisplay = existingPlane.UVDomainToDisplay;
            newPlane.NodePlacement = existingPlane.NodePlacement;
            newPlane.OriginalPlanePlacement = newPlane.NodePlacement;
            newPlane.Invalidate(ValidationTypes.MeshGraphics | ValidationTypes.AllGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.AllGraphics | ValidationTypes.Geometry | ValidationTypes.SilhouetteCurvesGraphics);
            // The graphic cache is rebuilt after the invalidation so the plane can be drawn at
            // once.
            newPlane.UpdateGraphicCache();

            var partOrRoot = existingPlane.Parent;
            var mesh = partOrRoot.GetSingleInput<VPGAMeshObject>();
            // When the plane's parent has no mesh input, the first mesh in the active part with
            // LockedDownForReverseEngineering set is added as that input. UpdateIntersections
            // needs this mesh and throws without it.
            if(mesh is null)
            {
                foreach(var maybeMesh in Global.OpenContext.ActivePart.GetChildrenRecursive<VPGAMeshObject>())
                {
                    if(maybeMesh.LockedDownForReverseEngineering)
                    {
                        partOrRoot.AddInput(maybeMesh);
                        break;
                    }
                }
            }

            // Computes the first section so segments show before the plane is moved.
            UpdateIntersections();
        }

        public override void Render(Teltazo.VPGATopLevelObjects.Viewport viewport)
        {
            base.Render(viewport);

            // Help text appears only in the active viewport and only when command help display is
            // enabled.
            if (Global.PlatformSettings.DisplayCommandModeHelp && viewport == Global.ActiveViewport)
            {
                Viewport.DrawHelpStringsOnScreen(
                    new[]
                    {
                        "Right Click to Accept"
                    }, 5, 30, Global.PlatformSettings.TextColor);
            }
            var commandText = "";
            if (commandText.Length > 0)
            {
                Viewport.DrawCmdValueAndKeyboard(commandText, KeyboardInput, LastMouseMove);
            }

            importCmd.GetSingleChild<VPGAConstructionPlane>().Render(viewport);

            foreach (var segment in intersections)
            {
                Viewport.AddLineTemporary(segment.startPoint, segment.endPoint, 2,  Color.Red);
            }
        }

        public override void EndMode(bool cancelCommand = false)
        {
            // The property grid and gizmos are cleared before the command finishes.
            GlobalCore.UICallback.SetPropertyGridObject(null);
            DeleteGizmos();
            GlobalCore.UICallback.RefreshObjectViewer();
            Global.RepaintAllViews();
            // The sketch is read before Finish runs and is used afterwards to find its UI group.
            var sketchObject = importCmd.Parent as VPGASketchObject;
            importCmd.Finish(cancelCommand);
            var uiGroup = GlobalCore.UICallback.GetUIGroup(sketchObject) as WpfSketchSelectionGroup;
            // The section panels are shown only when the sketch's UI group is a
            // WpfSketchSelectionGroup.
            if(uiGroup is not null)
            {
                uiGroup.MeshSectionPanel.IsVisible = true;
                UIComponentSketch.SKTab.SectionTools.IsVisible = true;
                var sketchVizGroup = GlobalCore.UICallback.GetSketchViewingGroup() as WpfSketchViewingGroup;
                sketchVizGroup.SectionVisibility.IsVisible = true;
            }
        }

        /// <summary> Recalculates section profile. </summary>
        public void UpdateIntersections()
        {
            // Walks from the import command to the sketch, to the sketch's parent, to that
            // parent's construction plane input, to the plane's parent and its mesh input. A
            // missing mesh throws InvalidOperationException.
            var mesh = importCmd.Parent.Parent.GetSingleInput<VPGAConstructionPlane>().Parent.GetSingleInput<VPGAMeshObject>()
                   ?? throw new InvalidOperationException("The sketch section has no source mesh.");
            var cutPlane = importCmd.GetSingleChild<VPGAConstructionPlane>();

            // Mesh, placement and domain are set on the command before ComputeIntersections
            // refills the segment array.
            importCmd.AddInput(mesh);
            importCmd.SectionPlanePlacement = cutPlane.NodePlacement;
            importCmd.SectionPlaneDomain = cutPlane.UVDomainToDisplay;
            importCmd.ComputeIntersections(intersections);
        }

        public override void UpdateConstructionPlaneGizmo(object node, TransformGizmo gizmo, bool executeTransform)
        {
            // The base applies the gizmo change first, so the section is computed from the updated
            // plane.
            base.UpdateConstructionPlaneGizmo(node, gizmo, executeTransform);
            
            UpdateIntersections();
        }
        public override void EndTransformEvent(Gizmo gizmo)
        {
            // Recomputes when a transform ends; the base handling is not called here.
            UpdateIntersections();
        }

        #region Dispose

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed) 
            {
                if (disposing) // Release managed ressources
                {
                    intersections?.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        #endregion
    }
}
