using Teltazo.Imaging;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Sketch;
using System;
using System.IO;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Implement the static methods that other libraries will call
    /// back to to "call into" this application.
    /// </summary>
    public class GlobalCallbackClassImplementation : GlobalCallbackClass
    {
        /// <summary>
        /// Out parameters cannot be passed by ref directly, so the size goes through locals first.
        /// </summary>
        public override IDisposable AddTextureFromStream(MemoryStream memStream, out int width, out int height)
        {
            int tempWidth = 0;
            int tempHeight = 0;
            VulkanTextureInfo retval = Graphics.AddTextureFromStream(memStream, out tempWidth, out tempHeight);
            width = tempWidth;
            height = tempHeight;
            return retval;
        }

        public override void AddTextureFromHDRI(object hdriImage, bool recomputeDiffuseMap, bool recomputeSpecularMap)
        {
            HDRIPipeline.Instance.AddTexturesFromHDRI((IwHDRIImage)hdriImage, recomputeDiffuseMap, recomputeSpecularMap);
        }
        /// <summary>
        /// A guid that names a command rather than a geometric object falls back to that command's
        /// geometry; any other object yields a null source for the copy.
        /// </summary>
        public override IwBrep GetWorldSpaceGeometryCopyFromUniqueID(System.Guid uniqueIdOfObject)
        {
            GraphNode obj = Global.OpenContext.GetChildByGuid(uniqueIdOfObject);
            AbsGeometricObject geomObj = obj as AbsGeometricObject;
            if (!(obj is AbsGeometricObject))
            {
                //looking for the result of a command mode
                AbstractTopLevelCommand command = obj as AbstractTopLevelCommand;
                geomObj = command?.GeometryObject;
            }
            return AssemblyTransforms.CopyBrep(geomObj, null);
        }
        /// <summary>
        /// This takes a number of graphical objects.  This will be in a good format for the VPGate
        /// </summary>
        /// <param name="baseLevelObjects"></param>
        public override IwTArray<object> CreateGraphicalObjects(IwTArray<object> baseLevelObjects)
        {
            IwTArray<object> retval = new IwTArray<object>();
            foreach (object obj in baseLevelObjects)
            {
                if (obj is IwPolyBrep)
                {
                    VPGASubDObject editObj = Global.OpenContext.GraphicObjContainer.EditObject as VPGASubDObject;
                    VPGASubDObject result = Global.OpenContext.AddSubDObjectFromPolyBrep((IwPolyBrep)obj, null, false, false, editObj);
                    //here applications could set TextureName and TextureMode state into the result
                    retval.Add(result);
                }
                else if (obj is IwBrep)
                {
                    IwAssert.Fails();
                }
                else
                    IwAssert.Fails();
            }
            return retval;
        }

        /// <summary>
        /// Implement the sketcher callback - so our sketcher can call the
        /// Solids routine by way of the SketchInterface class
        /// </summary>
        /// <param name="sketch"></param>
        /// <returns></returns>
        public override SolverResultFlag SketchLoadConstraintsAndSolve(IwSketch sketch)
        {
            Teltazo.SketchingKernel.IwSketchInterface sketchInterface = new SketchingKernel.IwSketchInterface(sketch);
            return sketchInterface.LoadConstraintsAndSolve();
        }

        /// <summary>
        /// Returns null when no viewport is active.
        /// </summary>
        public override IwCamera GetCopyOfActiveViewportCamera()
        {
            if (Global.ActiveViewport != null)
                return Global.ActiveViewport.Camera.MakeCopyOfCameraDefinition();
            else return null;
        }


        /// <summary>
        /// This is the display state of the currently selected node
        /// (should be sub-D)
        /// </summary>
        /// <returns></returns>
        public override object GetDisplayStateOfActiveObject()
        {
            // With no editing object, the default display state is returned.
            AbsGeometricObject obj = Global.CurrentEditingObject;
            SubCommands.DisplayState retval = new SubCommands.DisplayState();
            if (obj != null)
            {
                retval.HideEdges = obj.HideEdges;
                retval.HideFaces = obj.HideFaces;
                retval.HideVertices = obj.HideVertices;
                VPGASubDObject subD = obj as VPGASubDObject;
                if (subD != null)
                {
                    // Sub-D objects default to shaded; cage and mesh modes override it.
                    retval.DisplayType = SubCommands.InternalDisplayMode.SubDMesh;
                    if (subD.DisplayMode == SubDDisplayMode.SubDCage)
                        retval.DisplayType = SubCommands.InternalDisplayMode.ControlMesh;
                    if (subD.DisplayMode == SubDDisplayMode.SubDMesh)
                        retval.DisplayType = SubCommands.InternalDisplayMode.SubDMesh;
                    retval.SubdivisionLevel = subD.SubdivisionLevel;
                }
            }
            return retval;
        }
    }
}
