/*
 * Turns Brep inputs, or references that point at Brep objects, into SubD objects whose control
 * mesh is a polygonal brep built from the Brep. Each execution walks the inputs in order. It
 * tessellates either through an in-memory Wavefront OBJ round trip or, when quad tessellation is
 * on, through a quad meshing job run with progress reporting. Output SubD objects from earlier
 * runs are reused first to first, and new ones are created and added as outputs only when the
 * existing ones run out. The command marks itself geometry-valid at the end, so later executions
 * do nothing until that state is invalidated.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Mesh;
using Avalonia.Media;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Applications;
using System.IO;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.BrepOperations;

using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects
{
    [PersistedContract("syvonia.vpgatoplevelobjects.breptosubdcmd", 1)]
    [Serializable]
    public class BrepToSubDCmd : AbstractBrepToConversion
    {
        public static string GetToolTip()
        {
            return "Convert Brep objects to SubD";
        }
        public static string GetCommandName()
        {
            return "Brep To SubD";
        }
        public static string GetURI24Resource()
        {
            return @"avares://PowerSurfacingStudio/Resources/Brep/S_BrepToSubD_24.png";
        }
        public static string GetURI32Resource()
        {
            return @"avares://PowerSurfacingStudio/Resources/Brep/S_BrepToSubD_32.png";
        }
        /// <summary>
        /// Supplies the 24-pixel icon resource as the command's image.
        /// </summary>
        public override Uri GetURI() 
        {
            return new Uri(BrepToSubDCmd.GetURI24Resource());
        }
        public override string GetTypeName()
        {
            return BrepToSubDCmd.GetCommandName();
        }

		#region Parameters

        /// <summary>
        /// Chooses which branch ExecuteInternal takes: false uses the OBJ round trip, and true uses
        /// the quad meshing job sized by QuadTessellationPercentage.
        /// </summary>
        [Param(Title = "Use Quad Tessellation", Default = false), DialogDefaultable]
        public bool UseQuadTessellation
        {
            get
            {
                return GetValue<bool>("UseQuadTessellation");
            }
            set
            {
                SetValue("UseQuadTessellation", value, true);
            }
        }

        /// <summary>
        /// Read only on the quad branch, where its PercentValue is negated and passed as the edge
        /// length argument of the conversion.
        /// </summary>
        [PercentParam(Title = "Quad ScreenSizeInPixels", Default = 2.0, Min = 0.05, Max = 10.0, Inc = 0.2), DialogDefaultable]
        public Percent QuadTessellationPercentage
        {
            get
            {
                return GetValue<Percent>("QuadTessellationPercentage");
            }
            set
            {
                SetValue("QuadTessellationPercentage", value, true);
            }
        }

		#endregion

        #region Construction

        public BrepToSubDCmd(GraphNode parent)
            : base(parent)
        {
        }

        /// <summary>
        /// Registers every given object as an input before subscribing to property changes; the
        /// parent-only constructor does neither.
        /// </summary>
        public BrepToSubDCmd(GraphNode parent, IwTArray<AbsGeometricObject> baseObjects)
            : base(parent)
        {
            foreach (var baseObject in baseObjects)
            {
                AddInput(baseObject);
            }

            PropertyChanged += OnPropertyChange;
        }

        /// <summary>
        /// Carries the inputs and the result between CreateQuadMeshingFromBrep and the worker
        /// handler through DoWorkEventArgs.Argument; although it derives from BackgroundWorker,
        /// here it is only used as a holder of these four fields.
        /// </summary>
        public class QuadMeshingArguments : BackgroundWorker
        {
            public IwBrep inputBrep;
            public IwTArray<IwFace> processFaces;
            public double maxEdgeLength;
            public IwPolyBrep resultQuadMesh;
        }
        
        /// <summary>
        /// Stores the converted mesh in args.resultQuadMesh rather than in e.Result, so the caller
        /// must read it back from the same args object. Progress is reported against an outer task
        /// spanning 0 to 100, with the conversion occupying the range 2 to 85 of it.
        /// </summary>
        private static void bw_DoQuadMeshingFromBrep(object sender, DoWorkEventArgs e)
        {
            QuadMeshingArguments args = e.Argument as QuadMeshingArguments;

            BackgroundWorker worker = sender as BackgroundWorker;
            IwProgressPrinter progress = new IwProgressPrinter(worker);
            progress.SetCurrentOuterTask("Quad Meshing", 0.0, 100.0);

            progress.SetCurrentTask("Initializing", 2.0, 85.0);
            worker.ReportProgress(2, "Initializing");
            
            // Only the edge length argument is supplied; the other three numeric limits are passed
            // as zero and the Hess-Perez algorithm is fixed.
            args.resultQuadMesh = IwBrepToPolyBrepConversion.ConvertBrep(args.inputBrep, args.processFaces,
                0.0, 0.0, args.maxEdgeLength, 0.0,
                IwTessAlgorithmType.HessPerez, progress);

        }

        /// <summary>
        /// Returns null if the job leaves the result unset, which ExecuteInternal treats as a
        /// reason to skip that input.
        /// </summary>
        public IwPolyBrep CreateQuadMeshingFromBrep(IwBrep brep, IwTArray<IwFace> processFaces, double maxEdgeLength)
        {
            QuadMeshingArguments args = new QuadMeshingArguments();
            args.inputBrep = brep;
           
            args.processFaces = processFaces;
            args.maxEdgeLength = maxEdgeLength;
            args.resultQuadMesh = null;

            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(bw_DoQuadMeshingFromBrep);

            // The result is read right after this call returns, so it is only seen if the job has
            // completed by then.
            GlobalCore.UICallback.RunJobWithProgress(bw, args, "Quad Meshing Brep Conversion", false);

            return args.resultQuadMesh;
        }

        #endregion
        #region Execution

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // An already valid command returns at once; the Validate call at the end of this
            // method sets that state.
            if (IsValid(ValidationTypes.Geometry))
              return new GeomCommandExecutionResult(GeomOperationTypes.None);

            IwTArray<AbsGeometricObject> baseObjects = GetInputGeometryObjects();
            IwTArray<VPGASubDObject> subDObjects = GetOutputSubDObjects();
            
            // Inputs are processed in order, and each one consumes at most one existing output
            // SubD.
            foreach (var dependent in baseObjects)
            {
                VPGABrepObject brepObject = dependent as VPGABrepObject;
                VPGAReferenceObject refObj = dependent as VPGAReferenceObject;
                // A direct Brep object is used as is. Otherwise the input must be a reference
                // whose target is a Brep; anything else asserts and is skipped before any output
                // is taken.
                if(brepObject == null)
                {
                    if(refObj == null)
                    {
                        IwAssert.Fails();
                        continue;
                    }

                    brepObject = refObj.ObjectBeingReferenced as VPGABrepObject;
                    if(brepObject == null)
                    {
                        IwAssert.Fails();
                        continue;
                    }
                }

                IwPolyBrep resultBrep = null;
                if(!UseQuadTessellation)
                {
                    // The OBJ writer takes parallel arrays with one entry per object; here each
                    // holds exactly the current Brep, with its material list at the same index.
                    IwTArray<IwTArray<IwMaterialDefinition>> materialsArray = new IwTArray<IwTArray<IwMaterialDefinition>>();

                    IwTArray<object> brepArray = new IwTArray<object>();
                    IwTArray<IwBrepGraphicsCacheContainer> containerArray = new IwTArray<IwBrepGraphicsCacheContainer>();
                    IwTArray<string> namesArray = new IwTArray<string>();
                    IwTArray<IwAxis2Placement> placeArray = new IwTArray<IwAxis2Placement>();
                    IwTArray<IwVector3d> scaleArray = new IwTArray<IwVector3d>();

                    containerArray.Add(brepObject.BrepGraphicsCacheContainer);
                    brepArray.Add(brepObject.Brep);
                    namesArray.Add(dependent.Name);
                    IwAxis2Placement place = dependent.NodePlacement;
                    // The placement is given unit scale while the node scale travels in its own
                    // array, so the writer receives position and scale separately.
                    place.Scale = new IwVector3d(1, 1, 1);
                    placeArray.Add(place);
                    scaleArray.Add(dependent.NodeScale);

                    IwTArray<IwMaterialDefinition> materials = new IwTArray<IwMaterialDefinition>();
                    // Collects the material definition behind each material instance on the input
                    // node, in child order.
                    foreach (var material in dependent.MaterialInstances.GetChildren<IwMaterialInstance>())
                    {
                        var instances = material.BaseMaterial;
                        materials.Add(instances.MaterialDef);
                    }
                    materialsArray.Add(materials);

                    //Write the brep as an OBJ file and then read it back in as a Polygonal Brep
                    {
                        bool objOutputFlag = false;
                        using (System.IO.MemoryStream objBackingStream = new System.IO.MemoryStream())
                        {
                            using (IwWavefrontOBJOutput objWriter = new IwWavefrontOBJOutput(objBackingStream, IwFileType.ASCIIFileType, out objOutputFlag))
                            {
                                objWriter.WriteObjects(brepArray, materialsArray, containerArray, namesArray, placeArray, scaleArray, true);
                                // Both the writer's stream and the backing stream are flushed, and
                                // the position is rewound to zero before reading; without the
                                // rewind the reader would start at the end of the written data.
                                objWriter.DataBase.OutStreamPtr.Flush();
                                objBackingStream.Flush();
                                objBackingStream.Seek(0, SeekOrigin.Begin);

                                // Reading happens inside the writer's using block, and
                                // CompletedPolygonOutput is called only after the read.
                                IwPolyBrep.ReadFromWavefrontObjFile(null, 1, out resultBrep, objBackingStream);
                                objWriter.CompletedPolygonOutput();
                                objBackingStream.Close();
                            }
                        }
                    }
                }
                else
                {
                    IwBrep inputBrep = brepObject.Brep;

                    IwTArray<IwFace> faces = new IwTArray<IwFace>();
                    inputBrep.GetFaces(faces);
                    // For example, if PercentValue reads 2.0, the conversion receives -2.0.
                    double minFaceEdgeLength = -QuadTessellationPercentage.PercentValue;
                    resultBrep = CreateQuadMeshingFromBrep(inputBrep, faces, minFaceEdgeLength);
                    // Skipping here happens before an output SubD is taken, so the next input
                    // receives the output this one would have used.
                    if (resultBrep == null)
                        continue;

                    IwAxis2Placement place = dependent.NodePlacement;
                    place.Scale = new IwVector3d(1, 1, 1);
                    // The quad mesh is moved by the input node's placement at unit scale, combined
                    // with the node scale.
                    resultBrep.Transform(place, dependent.NodeScale);
                }

                //Find if there's an existing SubD object, otherwise create a new one
                VPGASubDObject subDObject = null;
                // Outputs left from an earlier execution are consumed from the front, so the n-th
                // processed input updates the n-th existing output.
                if (subDObjects.Size > 0)
                {
                    subDObject = subDObjects.FirstElement;
                    subDObjects.RemoveFirst();
                }
                else 
                {
                    IwExtent3d localBoundingBox = brepObject.LocalBoundingBox;
                    // For example, a bounding box diagonal of 200 gives 2e-6 for the new empty
                    // control mesh.
                    double lineWidth = localBoundingBox.DiagonalVector.Length() * .00000001;
                    IwPolyBrep newControlMesh = new IwPolyBrep(lineWidth);
                    subDObject = new VPGASubDObject(null, newControlMesh, null, true, true);

                    SubDContainerCmd cmd = new SubDContainerCmd(Global.OpenContext.ActivePart, subDObject);
                    
                    // Display colours are copied only when the input differs from the mesh default
                    // colour; otherwise the new SubD keeps the colours it was constructed with.
                    if (!dependent.ObjectColor.AreSameColor(Global.PlatformSettings.MeshDefaultColor))
                    {
                        //take these settings from the object so they can be changed through CTRL-Q
                        subDObject.ObjectColor = dependent.ObjectColor;
                        subDObject.ObjectColorBackFaces = dependent.ObjectColorBackFaces;
                        subDObject.EdgeColor = dependent.EdgeColor;
                        subDObject.VertexColor = dependent.VertexColor;
                    }

                    subDObject.IsNodeVisible = false;  //don't make the mesh visible when the part of a BREP

                    //add the new polybrep to the out put parameter
                    AddOutput(subDObject);
                }

                // IDs are generated on the mesh before it becomes the control mesh. The SubD is
                // then invalidated so its geometry and sub-object selection are recomputed.
                resultBrep.IDMappersGenerateUniqueIDs();
                subDObject.SubDExec.ControlMesh = resultBrep;
                subDObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.None | ValidationTypes.SubObjectSelection | ValidationTypes.Geometry);
            }

            Validate(ValidationTypes.Geometry);
            return new GeomCommandExecutionResult(GeomOperationTypes.None);
        }

		#endregion

        public override string ToString()
        {
            return GetTypeName();
        }
    }
}
