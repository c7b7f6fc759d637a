/*
 * Runs an interactive mode that applies MeshReTriangulateCmd to a mesh found through
 * GetMeshObject, with the same flow as the mode that wraps MeshSmoothCmd. BeginMode builds the
 * command either on a stream-copied VPGAMeshObject or, when GetUsingSolidworks returns true, on
 * the source object, then passes it to the property grid and the base BeginMode. The command's
 * constructor sets ShowPreview to false, so SendNewCommand skips every parameter change until
 * preview is turned on. EndMode, unless cancelled, sets ShowPreview to true and sends once, so the
 * final mesh uses the latest EdgeLengthPercentage. NewMeshObject, set in BeginMode, names the
 * object whose rendering is invalidated.
 */
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGAGraphics.CommandModes;
using Teltazo.VPGAGraphics.GraphicInterface;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor;
using System.ComponentModel;
using System.IO;

namespace Teltazo.CoreMesh
{
    public class MeshReTriangulateCmdMode : VPGAEditableCommandCmdMode<MeshReTriangulateCmd>
    {

        /// <summary>
        /// The object whose meshExecutive the working command edits; it is set only in BeginMode.
        /// </summary>
        private VPGAMeshObject NewMeshObject { get; set; } 


        public MeshReTriangulateCmdMode() : base()
        {
        }

        public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            base.OnCommandPropChange(sender, propChangeArg);
        }

        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            // This local shadows the NewMeshObject property. In the SolidWorks branch the property
            // is assigned from this local, so later code that uses it sees the source mesh object.
            VPGAMeshObject NewMeshObject = GetMeshObject();
            // With no mesh found, ErrorStartingMode is set and the method returns before creating
            // a command.
            if (NewMeshObject == null)
            {
                ErrorStartingMode = true;
                return;
            }

            if (IwgfxInterface.GetUsingSolidworks() == false)
            {
                // The stream round trip gives the command an independent IwMesh. The command's
                // constructor then measures InputMeshSize from this copy.
                MemoryStream memMesh = NewMeshObject.Mesh.WriteToStream();
                memMesh.Position = 0;
                IwMesh mesh = new IwMesh(memMesh);
                this.NewMeshObject = new VPGAMeshObject(Global.OpenContext.GraphicObjContainer, mesh, null, true);
                WorkingCommand = new MeshReTriangulateCmd(this.NewMeshObject.meshExecutive);
            }
            else
            {
                this.NewMeshObject = NewMeshObject;
                WorkingCommand = new MeshReTriangulateCmd(NewMeshObject.meshExecutive);
            }

            GlobalFramework.UICallback.SetPropertyGridObject(WorkingCommand);

            base.BeginMode(WorkingCommand);
        }

        public VPGAMeshObject GetMeshObject()
        {
            // Lookup order: MeshObject, then SubDObject.ReferenceGeometry when it is a
            // VPGAMeshObject, then the single selected mesh; null if none yields one.
            VPGAMeshObject meshObj = MeshObject;
            if (meshObj == null)
            {
                VPGASubDObject subDObj = SubDObject;
                if (subDObj != null)
                {
                    meshObj = subDObj.ReferenceGeometry as VPGAMeshObject;
                }
            }

            if (meshObj == null)
            {
                meshObj = Global.OpenContext.ObjectExec.GetSingleSelectedMeshObject();
            }

            return meshObj;
        }

        public override void CancelMode()
        {
            GeomObject.Invalidate(ValidationTypes.Visualization | ValidationTypes.BoundingBox | ValidationTypes.Geometry);
            GeomObject.Invalidate(ValidationTypes.SelectionObjects);
        }

        public override void EndMode(bool cancelCommand = false)
        {
            if (!cancelCommand)
            {
                MeshReTriangulateCmd reTriangulateCmd  = WorkingCommand ;
                // If preview was already on, the latest parameters were already applied by
                // SendNewCommand, so EndMode does not run the command again.
                if (!reTriangulateCmd.ShowPreview)
                {
                    // Tell the referencing object to update the resulting mesh with the latest param values
                    reTriangulateCmd.ShowPreview = true;
                    reTriangulateCmd.Send();

                    if (IwgfxInterface.GetUsingSolidworks() == false)
                    {
                        NewMeshObject.Invalidate(ValidationTypes.RenderingByLastAffected);
                    }
                    else
                    {
                        // In this branch the edited object is the source, found again through
                        // GetMeshObject.
                        GetMeshObject().Invalidate(ValidationTypes.RenderingByLastAffected);
                    }
                }
            }
            base.EndMode();
        }

        override public int GetCommandExecuteCount()
        {
            return 0;
        }

        public override string ToString()
        {
            return "Mesh Re-triangulate";
        }

        public override void Accept()
        {
            base.Accept();
        }
        protected override GeomOperationTypes SendNewCommand()
        {
            // Until ShowPreview is true, changes are not sent and None is returned. Each sent run
            // rebuilds the mesh and then repaints the main window.
            if(WorkingCommand != null && WorkingCommand.ShowPreview)
            {
                GeomOperationTypes retValue = WorkingCommand.Send();
                NewMeshObject.Invalidate(ValidationTypes.RenderingByLastAffected);
                GlobalFramework.UICallback.RepaintMainWindow();
                return retValue;
            }
            return GeomOperationTypes.None;
        }

    }
}
