/*
 * Wraps each input subdivision object's control mesh into a hard-surface quad mesh and, when the
 * wrap also yields one, a NURBS brep. ExecuteInternal pairs each input with an existing output, or
 * creates a hidden new one, then calls CreateHardSurfaceWrapPolyBrepFromMesh, which packs its
 * arguments into a HardSurfaceWrapArguments object and runs the wrap as a progress job through the
 * UI callback. The quad mesh becomes the output's control mesh. A reference mesh built from the
 * input's control mesh is attached only when the reverse-engineering flag is on. Parameters are
 * kept in the node's value store by string key.
 */
using Avalonia.Controls;
using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.ComponentModel;

namespace Teltazo.VPGATopLevelObjects
{
    [Serializable()]
    [PersistedContract("psiw.vpgatoplevelobjects.quadwraphardsurfacecmd", 1)]
    public class QuadWrapHardSurfaceCmd : AbstractTopLevelCommand
    {
        /// <summary>
        /// Stored under the key QuadWrapPercentage; the dialog limits it to 0.05 through 10 in
        /// steps of 0.25, starting at 2, and its PercentValue becomes the wrap's shrink-wrap
        /// percentage.
        /// </summary>
        [PercentParam(Title = "Quad ScreenSizeInPixels", Default = 2.0, Min = 0.05, Max = 10.0, Inc = 0.25)]
        [DialogDefaultable]
        public Percent QuadWrapPercentage
        {
            get { return GetValue<Percent>("QuadWrapPercentage"); }
            set { SetValue("QuadWrapPercentage", value); }
        }
        /// <summary>
        /// When true, the output's vertices are tied to the input's reference mesh and the output
        /// is switched to reference-mesh display after the wrap.
        /// </summary>
        [Param(Title = "Reverse Engineering", Default = false)]
        [DialogDefaultable]
        public bool CreateRevEngSubD
        {
            get { return GetValue<bool>("CreateRevEngSubD"); }
            set { SetValue("CreateRevEngSubD", value); }
        }

        /// <summary>
        /// Takes only the parent: it adds no inputs and, unlike the other constructor, doesn't
        /// attach OnPropertyChange.
        /// </summary>
        public QuadWrapHardSurfaceCmd(GraphNode parent) : base(parent)
        {
        }
        /// <summary>
        /// Adds each base object as an input in enumeration order, then attaches OnPropertyChange.
        /// </summary>
        public QuadWrapHardSurfaceCmd(GraphNode parent, IwTArray<VPGASubDObject> baseObjects) : base(parent)
        {
            foreach (VPGASubDObject obj in baseObjects)
            {
                AddInput(obj);
            }
            PropertyChanged += OnPropertyChange;
        }
        public override bool IsSuppressInputsCommand()
        {
            return false;
        }
        /// <summary>
        /// Runs as the DoWork handler: it reads HardSurfaceWrapArguments from e.Argument and writes
        /// both outputs back into that object, where the caller reads them once the job call
        /// returns.
        /// </summary>
        private static void bw_DoHardSurfaceWrapFromMesh(object sender, DoWorkEventArgs e)
        {
            HardSurfaceWrapArguments args = e.Argument as HardSurfaceWrapArguments;

            // Get the BackgroundWorker object that raised this event.
            BackgroundWorker worker = sender as BackgroundWorker;
            // The printer is handed to the wrap call so it can report progress; the outer task
            // spans 0 to 100 and initializing 2 to 85.
            IwProgressPrinter printer = new IwProgressPrinter(worker);
            printer.SetCurrentOuterTask("Shrink Wrap", 0, 100);
            printer.SetCurrentTask("Initializing", 2, 85);
            worker.ReportProgress(2, "Initializing");

            IwPolyBrep resultQuadMesh;
            IwBrep nurbBrep;
            IwSubDConversionInterface.QuadWrapHardSurfaceMesh(args.inputBrep,
                                        args.shrinkWrapPercentage,
                                        printer,
                                        out resultQuadMesh,
                                        out nurbBrep);
            args.resultQuadMesh = resultQuadMesh;
            args.nurbBrep = nurbBrep;


        }
        /// <summary>
        /// Shared carrier between the caller and the worker; the result fields stay null unless the
        /// worker assigns them.
        /// </summary>
        public class HardSurfaceWrapArguments : BackgroundWorker
        {
            public IwPolyBrep inputBrep;
            public double shrinkWrapPercentage;
            public bool dropPointsToMesh;
            public IwPolyBrep resultQuadMesh;
            public IwBrep nurbBrep;
            public HardSurfaceWrapArguments()
            {

            }
        }
        /// <summary>
        /// The quad mesh is returned and the NURBS brep comes back through the out parameter;
        /// either may be null if the job doesn't set it, since resultQuadMesh is cleared here and
        /// nurbBrep starts out null.
        /// </summary>
        public IwPolyBrep CreateHardSurfaceWrapPolyBrepFromMesh(IwPolyBrep brep, double dShrinkWrapPercentage, out IwBrep nurbBrep)
        {
            HardSurfaceWrapArguments args = new HardSurfaceWrapArguments();
            args.inputBrep = brep;
            args.shrinkWrapPercentage = dShrinkWrapPercentage;
            args.resultQuadMesh = null;
            args.dropPointsToMesh = CreateRevEngSubD;
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += bw_DoHardSurfaceWrapFromMesh;
            // The worker routine is attached before the job starts, and the argument object is
            // passed so it arrives as e.Argument.
            GlobalCore.UICallback.RunJobWithProgress(bw, args, "Quad Wrap Hard Surface", false);
            nurbBrep = args.nurbBrep;
            return args.resultQuadMesh;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Returns an Error result before any input or output is touched when IsValid reports
            // true for geometry.
            if (IsValid(ValidationTypes.Geometry))
                return new GeomCommandExecutionResult(GeomOperationTypes.Error);

            IwTArray<VPGASubDObject> subdObjects = GetInputSubDObjects();
            // Outputs are consumed from the front, pairing the first input with the first existing
            // output and so on; extra inputs get new outputs.
            IwTArray<VPGASubDObject> outputSubD = GetOutputSubDObjects();

            foreach (VPGASubDObject obj in subdObjects)
            {
                IwAxis2Placement placement = obj.NodePlacement;
                VPGASubDObject quadSubD = null;
                if (outputSubD.Size > 0)
                {
                    quadSubD = outputSubD.FirstElement;
                    outputSubD.RemoveFirst();
                }
                else
                {
                    IwExtent3d bb = obj.LocalBoundingBox;
                    // The new empty brep gets a size of one hundred-millionth of the input's
                    // bounding-box diagonal; a diagonal of 50 gives 0.0000005.
                    var dSmallest = bb.DiagonalVector.Length() * 0.00000001;
                    IwPolyBrep brep_internalSubD = new IwPolyBrep(dSmallest);
                    quadSubD = new VPGASubDObject(null, brep_internalSubD, null, true, true);
                    var cmd_quadWrap = new SubDContainerCmd(Global.OpenContext.ActivePart, quadSubD);
                    quadSubD.ObjectColor = Global.PlatformSettings.SubDDefaultColor;
                    // Only an input coloured differently from the mesh default passes its face,
                    // back-face, edge and vertex colours on; otherwise the SubD default colour
                    // stays.
                    if (!obj.ObjectColor.AreSameColor(Global.PlatformSettings.MeshDefaultColor))
                    {
                        quadSubD.ObjectColor = obj.ObjectColor;
                        quadSubD.ObjectColorBackFaces = obj.ObjectColorBackFaces;
                        quadSubD.EdgeColor = obj.EdgeColor;
                        quadSubD.VertexColor = obj.VertexColor;
                    }

                    quadSubD.IsNodeVisible = false;
                    quadSubD.HideFaces = false;
                    quadSubD.HideEdges = false;
                    quadSubD.HideVertices = true;
                    AddOutput(quadSubD);
                }
                quadSubD.NodePlacement = placement;
                IwPolyBrep mesh_quadSubD;
                IwBrep nurbBrep = null;
                // The input's current control mesh is the wrap source, so running again wraps
                // whatever that mesh holds at that time.
                mesh_quadSubD = CreateHardSurfaceWrapPolyBrepFromMesh(obj.SubDExec.ControlMesh,
                QuadWrapPercentage.PercentValue, out nurbBrep);
                if(mesh_quadSubD != null)
                {
                    IwMesh ReferenceMesh = null;
                    int dIntersectionCount = 0;
                    // The polybrep built here is disposed at the end of the using block, after the
                    // mesh structure has been extracted from it, fixed up and had its face normals
                    // flipped.
                    using (IwPolyBrep meshReference = new IwPolyBrep(obj.SubDExec.ControlMesh, false, false))
                        
                    {
                        meshReference.FixTriangulation(out dIntersectionCount);
                        ReferenceMesh = meshReference.CreateMeshStructureFromPolyBrep(false, false);
                        ReferenceMesh.FlipAllFaceNormals();

                    }
                    // The reference mesh object takes the input's placement so that it lines up
                    // with the output.
                    VPGAMeshObject vpgaGraphicMeshReference = new VPGAMeshObject(Global.OpenContext.GraphicObjContainer, ReferenceMesh);
                    vpgaGraphicMeshReference.NodePlacement = placement;
                    foreach (IwPolyFace obj_face in mesh_quadSubD.GetPolyFaces())
                    {
                        obj_face.GetNormal(true);
                    }
                    // The output's bounding box is computed from the new mesh and stored before
                    // the Invalidate and Validate pair refreshes its geometry.
                    quadSubD.SubDExec.ControlMesh = mesh_quadSubD;
                    IwExtent3d bb = new IwExtent3d();
                    mesh_quadSubD.CalculateBoundingBox(ref bb);
                    mesh_quadSubD.IDMappersGenerateUniqueIDs();
                    quadSubD.LocalBoundingBox = bb;
                    quadSubD.Invalidate(ValidationTypes.None);
                    quadSubD.Validate(ValidationTypes.Geometry);
                    if (CreateRevEngSubD)
                    {
                        // Every control vertex is marked as constrained before the object-level
                        // constraint flag is set and the reference mesh is attached.
                        foreach (var vert in quadSubD.SubDExec.ControlMesh.GetPolyVertices())
                            vert.IsConstrainedToReference = true;
                        quadSubD.SubDExec.IsConstrainedToReferenceGeometry = true;
                        quadSubD.ZBufferEnabled = true;
                        quadSubD.DisplayMode = SubDDisplayMode.ControlMesh;
                        quadSubD.HighlightSubDMesh = false;
                        quadSubD.HideEdges = false;
                        quadSubD.HideVertices = false;
                        quadSubD.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.NoConstraints);
                        quadSubD.DrawOverReferenceMesh = true;
                        quadSubD.inRefMeshMode = true;
                        quadSubD.ReferenceGeometry = vpgaGraphicMeshReference;
                        quadSubD.HideReferenceGeometry = false;
                        obj.IsNodeVisible = true;
                    }
                }
                // Checked separately from the quad mesh, so a NURBS result gets its object even
                // when no quad mesh came back; the new object is given GraphicObjContainer as its
                // container.
                if (nurbBrep != null)
                {
                    new VPGABrepObject(Global.OpenContext.GraphicObjContainer, nurbBrep);
                }

            }
            // Validation runs once after every input has been processed.
            Validate(ValidationTypes.Geometry);

            return new GeomCommandExecutionResult(GeomOperationTypes.Geometry);
        }
        public override Uri GetURI()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/S_AutoQuadMesh_24.png");
        }

        /// <summary>
        /// Calls the base GetTypeName directly, so the text comes from the base class, not from the
        /// override below.
        /// </summary>
        public override string ToString()
        {
            return base.GetTypeName();
        }

        public override string GetTypeName()
        {
            return "Wrap Hard Surface";
        }
    }
}
