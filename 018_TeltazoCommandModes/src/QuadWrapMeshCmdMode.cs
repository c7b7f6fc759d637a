/*
 * Runs an interactive quad-wrap edit on a subdivision object. Entering the mode snapshots the
 * control mesh and switches the object to a control-mesh display with capped subdivision settings.
 * Cancelling puts the snapshot back, while ending normally or accepting keeps the wrapped result
 * and sets the subdivision type to None. The snapshot in `saved` is the only state shared by
 * BeginMode and the cancel and end paths, so BeginMode has to run before either of them.
 */
using System;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;

namespace Teltazo.CommandModes
{
    public partial class SubDCommandModes
    {
        public class QuadWrapMeshCmdMode : VPGACommandModeDistributor.VPGAEditableCommandCmdMode<QuadWrapSubDMeshCmd>
        {
            /// <summary>
            /// Copy of the control mesh taken in BeginMode; it is put back on cancel and disposed
            /// on a normal end, and it is null before BeginMode and after a cancel.
            /// </summary>
            IwPolyBrep saved = null;

            public override string GetTypeName()
            {
                return "Quad Wrap";
            }
            public override Uri GetURI()
            {
                return new Uri(@"avares://PowerSurfacingStudio/Resources/S_AutoQuadMesh_24.png");
            }

            public override void BeginMode(CommandWithParameters workingCommand)
            {
                // The snapshot is taken before any display or subdivision setting changes, so a
                // cancel restores the mesh exactly as it was on entry.
                saved = this.SubDObject.SubDExec.ControlMesh.CopyWithStream();
                // Caps the displayed level at 2: a level of 3 becomes 2, and a level of 1 stays 1.
                SubDObject.SubdivisionLevel = Math.Min(2, SubDObject.SubdivisionLevel);
                SubDObject.DisplayMode = SubDDisplayMode.ControlMesh;
                this.SubDObject.HideVertices = true;
                this.SubDObject.HideFaces = false;
                this.SubDObject.HideEdges = false;
                // Requires the object's parent to be a SubDContainerCmd; the `as` cast gives null
                // otherwise and the next line would throw.
                SubDContainerCmd container = SubDObject.Parent as SubDContainerCmd;
                container.SubdivisionLevels = 2;
                container.SubdivisionQuality = IwSSExec.SubDQuality.Fine;
                GlobalCore.UICallback.SetPropertyGridObject(workingCommand);
                base.BeginMode(workingCommand);
            }
        
            public override void CancelMode()
            {
                this.SubDObject.SubDExec.ControlMesh = saved;
                saved = null;
                this.GeomObject.Invalidate(ValidationTypes.None | ValidationTypes.None | ValidationTypes.MeshGraphics);
                this.GeomObject.Invalidate(ValidationTypes.MeshGraphics);
            }

            public override void EndMode(bool cancelCommand = false)
            {
                if (cancelCommand)
                {
                    this.SubDObject.SubDExec.ControlMesh = saved;
                    saved = null;
                }
                else
                {
                    // Runs only when a snapshot exists: the snapshot is released, preview is
                    // forced on, and the subdivision type is cleared the same way Accept does.
                    if (saved != null)
                    {
                        saved.Dispose();
                        QuadWrapSubDMeshCmd v;
                        v = WorkingCommand;
                        if (!v.ShowPreview)
                        {
                            v.ShowPreview = true;
                        }
                        SubDObject.SubdivisionType = IwSubdivisionSurfaceType.None;
                    }
                }
                // The base always receives false here, because the cancel case has already been
                // handled above by restoring the snapshot.
                base.EndMode(false);
            }

            public override string ToString()
            {
                return "Quad Wrap";
            }

            public override void Accept()
            {
                QuadWrapSubDMeshCmd quad = WorkingCommand;
                SubDObject.SubdivisionType = IwSubdivisionSurfaceType.None;
                base.Accept();
            }
        }
    }
}
