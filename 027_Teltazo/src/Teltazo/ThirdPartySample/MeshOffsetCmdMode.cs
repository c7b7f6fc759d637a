/*
 * Command mode that drives MeshOffsetCmd for one mesh object. BeginMode builds the command on the
 * resolved mesh's executive and shows it in the property grid. SendNewCommand applies it only
 * while preview is on, EndMode applies it once if it never was, and CancelMode undoes it.
 */
using System.IO;
using Teltazo.SolidsApplications;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor;

namespace Teltazo.ThirdPartySample
{
    public class MeshOffsetCmdMode : VPGAEditableCommandCmdMode<MeshOffsetCmd>
    {
        MemoryStream originalMeshStream;

        public MeshOffsetCmdMode()
            : base()
        { 
        
        }

        public override void OnCommandPropChange(System.Object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
        {
            base.OnCommandPropChange(sender, propChangeArg);
        }

        public override void BeginMode(AbstractSubObjectCommand workingCommand = null)
        {
            VPGAMeshObject meshObject = GetMeshObject();
            WorkingCommand = new MeshOffsetCmd(meshObject.meshExecutive);
            // Serialises the mesh as it is before any offset into originalMeshStream.
            originalMeshStream = meshObject.Mesh.WriteToStream();

            // The property grid is pointed at the new command before the base mode begins.
            GlobalFramework.UICallback.SetPropertyGridObject(WorkingCommand);
            base.BeginMode(workingCommand);
        }

        /// <summary>
        /// Resolves the target in order: the mode's own mesh object, then a SubD object's reference
        /// geometry if it is a mesh, then the single selected mesh. It may return null.
        /// </summary>
        public VPGAMeshObject GetMeshObject()
        {
            VPGAMeshObject meshObject = this.MeshObject;

            if (meshObject == null)
            {
                VPGASubDObject subDObject = this.SubDObject;
                if (subDObject != null)
                    meshObject = subDObject.ReferenceGeometry as VPGAMeshObject;

                if (meshObject == null)
                {
                    meshObject = Global.OpenContext.ObjectExec.GetSingleSelectedMeshObject();
                }
            }
            return meshObject;
        }

        /// <summary>
        /// Undo disposes the command's mesh, so the geometric object's current state and shape are
        /// invalidated afterwards.
        /// </summary>
        public override void CancelMode()
        {
            WorkingCommand.Undo();
            GeomObject.Invalidate(VPGAGraphManager.ValidationTypes.CurrentState);
            GeomObject.Invalidate(VPGAGraphManager.ValidationTypes.GeometricShape);
        }

        public override void EndMode(bool cancelCommand = false)
        {
            if (!cancelCommand)
            {
                MeshOffsetCmd command = WorkingCommand as MeshOffsetCmd;
                // Without preview the command has not been sent, so confirming turns preview on
                // and sends it exactly once before the base mode ends.
                if (!command.ShowPreview)
                {
                    command.ShowPreview = true;
                    command.Send();
                    GetMeshObject().Invalidate(VPGAGraphManager.ValidationTypes.All);
                }
            }
            base.EndMode(false);
        }

        public override string ToString()
        {
            return "Mesh Offset";
        }

        public override void Accept()
        {
            base.Accept();
        }

        protected override GeomOperationTypes SendNewCommand()
        {
            // Returns 0, no operation types, when there is no command or preview is off, so
            // parameter edits change nothing until preview is enabled.
            if (WorkingCommand != null && WorkingCommand.ShowPreview)
            {
                GeomOperationTypes result = WorkingCommand.Send();
                MeshObject.Invalidate(VPGAGraphManager.ValidationTypes.All);
                GlobalFramework.UICallback.RepaintMainWindow();
                return result;
            }
            else
                return 0;
        }
    }
}
