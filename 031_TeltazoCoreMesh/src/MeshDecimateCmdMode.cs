/*
 * Runs an interactive mode that applies a MeshSmoothCmd to a mesh found through GetMeshObject.
 * BeginMode builds the working command either on a stream-copied VPGAMeshObject or, when
 * GetUsingSolidworks returns true, on the source object itself, then shows the command in the
 * property grid before calling the base BeginMode. While ShowPreview is on, SendNewCommand runs
 * the command and repaints. With it off, nothing runs until EndMode, which, unless cancelled,
 * turns preview on and sends once. NewMeshObject is set by BeginMode and read by SendNewCommand
 * and EndMode, so BeginMode must succeed first.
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
    public class MeshDecimateCmdMode : VPGAEditableCommandCmdMode<MeshSmoothCmd>
    {

        /// <summary>
        /// The object whose meshExecutive the working command edits: a fresh copy in one branch of
        /// BeginMode, the source object in the other.
        /// </summary>
        private VPGAMeshObject NewMeshObject { get; set; } 


        public MeshDecimateCmdMode() : base()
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
            // With no mesh from any source, ErrorStartingMode is set and the method returns before
            // WorkingCommand exists or the property grid changes.
            if (NewMeshObject == null)
            {
                ErrorStartingMode = true;
                return;
            }
            
            if (IwgfxInterface.GetUsingSolidworks() == false)
            {
                // Writing the mesh to a stream and reading it back gives a separate IwMesh, so the
                // command edits the copy and leaves the source mesh untouched; Position is reset
                // so the IwMesh constructor reads from the start.
                MemoryStream memMesh = NewMeshObject.Mesh.WriteToStream();
                memMesh.Position = 0;
                IwMesh mesh = new IwMesh(memMesh);
                this.NewMeshObject = new VPGAMeshObject(Global.OpenContext.GraphicObjContainer, mesh, null, true);
                WorkingCommand = new MeshSmoothCmd(this.NewMeshObject.meshExecutive);
            }
            else
            {
                this.NewMeshObject = NewMeshObject;
                WorkingCommand = new MeshSmoothCmd(NewMeshObject.meshExecutive);
            }

            GlobalFramework.UICallback.SetPropertyGridObject(WorkingCommand);

            base.BeginMode(WorkingCommand);
        }

        public VPGAMeshObject GetMeshObject()
        {
            // Sources are tried in order: MeshObject, then SubDObject.ReferenceGeometry if it is a
            // VPGAMeshObject (the as cast yields null otherwise), then the single selected mesh.
            // The first non-null wins, and null comes back if all fail.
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
                MeshSmoothCmd smoothCommand = WorkingCommand ;
                // If preview was already on, SendNewCommand has already applied the current
                // parameters, so no extra run is made here.
                if (!smoothCommand.ShowPreview)
                {
                    // Tell the referencing object to update the resulting mesh with the latest param values
                    smoothCommand.ShowPreview = true;
                    smoothCommand.Send();
                
                    if (IwgfxInterface.GetUsingSolidworks() == false)
                    {
                        NewMeshObject.Invalidate(ValidationTypes.RenderingByLastAffected);
                    }
                    else
                    {
                        // In this branch NewMeshObject is the source object itself, looked up
                        // again through GetMeshObject.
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
            // With preview off, a parameter change reports None and leaves the mesh alone; EndMode
            // makes the deferred run.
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
