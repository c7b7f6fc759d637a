/*
 * Builds a fix-up quad SubD for each input subdivision object whose reference geometry is a mesh,
 * by editing a copy of its control mesh and installing the result as the control mesh of a paired
 * output object. ExecuteInternal drives the work: it pairs inputs with existing outputs in order,
 * creates a new hidden output when none is left, and calls CreateFixupPolyBrep for the geometric
 * edit. Parameters are kept in the node's value store by string key, so each getter and setter
 * must use the same key.
 */
using Avalonia.Controls;
using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.ComponentModel;

namespace Teltazo.VPGATopLevelObjects
{
    [Serializable()]
    [PersistedContract("psiw.vpgatoplevelobjects.quadwrapfixupcmd", 1)]
    public class QuadWrapFixupCmd : AbstractTopLevelCommand
    {
        /// <summary>
        /// Stored under the key QuadWrapPercentage; the dialog limits it to 0.05 through 10 in
        /// steps of 0.25, starting at 2, and ExecuteInternal passes its PercentValue on.
        /// </summary>
        [PercentParam(Title = "Quad ScreenSizeInPixels", Default = 2.0, Min = 0.05, Max = 10.0, Inc = 0.25)]
        [DialogDefaultable]
        public Percent QuadWrapPercentage
        {
            get { return GetValue<Percent>("QuadWrapPercentage"); }
            set { SetValue("QuadWrapPercentage", value); }
        }
        [Param(Title = "Fill Holes in Mesh", Default = false)]
        [DialogDefaultable]
        public bool FillHoles
        {
            get { return GetValue<bool>("FillHoles"); }
            set { SetValue("FillHoles", value); }
        }

        /// <summary>
        /// Takes only the parent: it adds no inputs and, unlike the other constructor, doesn't
        /// attach OnPropertyChange.
        /// </summary>
        public QuadWrapFixupCmd(GraphNode parent) : base(parent)
        {
        }
        /// <summary>
        /// Adds each base object as an input in enumeration order, then attaches OnPropertyChange
        /// so later parameter edits reach it.
        /// </summary>
        public QuadWrapFixupCmd(GraphNode parent, IwTArray<VPGASubDObject> baseObjects) : base(parent)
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
        /// Worker routine that reads its inputs from the FixupArguments passed as e.Argument and
        /// hands its result back through that same object's resultQuadMesh field, not through
        /// e.Result.
        /// </summary>
        private static void bw_DoCreateFixup(object sender, DoWorkEventArgs e)
        {
            FixupArguments args = e.Argument as FixupArguments;

            // Get the BackgroundWorker object that raised this event.
            BackgroundWorker worker = sender as BackgroundWorker;
            // The outer task spans 0 to 100 and the initializing step 2 to 85, matching the 2
            // percent reported just below.
            IwProgressPrinter printer = new IwProgressPrinter(sender as BackgroundWorker);
            printer.SetCurrentOuterTask("Shrink Wrap", 0, 100);
            printer.SetCurrentTask("Initializing", 2, 85);
            worker.ReportProgress(2, "Initializing");


            IwPolyBrep inputBrep = new IwPolyBrep(args.inputBrep, false, false);
            // The cleanup runs on the new IwPolyBrep built from args.inputBrep, with args.mesh and
            // fixed numeric settings, and that brep becomes the result.
            IwQuadWrapCleanup.CleanUpAfterQuadWrapWithCurvature(inputBrep,
                                        args.mesh,
                                        true,
                                        60.0,
                                        30,
                                        0.0,0);
            args.resultQuadMesh = inputBrep;
        }
        /// <summary>
        /// Public fields carry the input brep, the mesh, both parameters and the result between the
        /// caller and the worker routine.
        /// </summary>
        public class FixupArguments : BackgroundWorker
        {
            public IwPolyBrep inputBrep;
            public IwMesh mesh;
            public double shrinkWrapPercentage;
            public bool fillHoles;
            public IwPolyBrep resultQuadMesh;
            public FixupArguments()
            {

            }
        }
        public IwPolyBrep CreateFixupPolyBrep(IwPolyBrep brep, IwMesh mesh, double dShrinkWrapPercentage, bool fillHoles)
        {
            IwTArray<IwPolyEdge> separatedPolyEdges;

            // The separated edges reported through the out argument are dropped, and the method
            // returns the brep it was given, so the caller receives whatever this call did to that
            // object.
            IwQuadWrapCleanup.Extend5SidedWithLargeTVertexAngle(30.0, brep, mesh, out separatedPolyEdges, 0.0);
            

            return brep;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Returns an Error result before any input or output is touched when IsValid reports
            // true for geometry.
            if (IsValid(ValidationTypes.Geometry))
                return new GeomCommandExecutionResult(GeomOperationTypes.Error);

            IwTArray<VPGASubDObject> subdObjects = GetInputSubDObjects();
            // Outputs are taken from the front of this list, so the first input reuses the first
            // existing output, the second the next, and so on.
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
                    // bounding-box diagonal; a diagonal of 100 gives 0.000001.
                    var dSmallest = bb.DiagonalVector.Length() * 0.00000001;
                    IwPolyBrep brep_internalSubD = new IwPolyBrep(dSmallest);
                    quadSubD = new VPGASubDObject(null, brep_internalSubD, null, true, true);
                    var cmd_quadWrap = new SubDContainerCmd(Global.OpenContext.ActivePart, quadSubD);
                    quadSubD.ObjectColor = Global.PlatformSettings.SubDDefaultColor;
                    // Inputs still in the default mesh colour leave the output in the SubD default
                    // colour; any other input colour is copied along with its back-face, edge and
                    // vertex colours.
                    if (!obj.ObjectColor.AreSameColor(Global.PlatformSettings.MeshDefaultColor))
                    {
                        quadSubD.ObjectColor = obj.ObjectColor;
                        quadSubD.ObjectColorBackFaces = obj.ObjectColorBackFaces;
                        quadSubD.EdgeColor = obj.EdgeColor;
                        quadSubD.VertexColor = obj.VertexColor;
                    }

                    // A new output starts hidden and is made visible only after a fix-up mesh has
                    // been installed below.
                    quadSubD.IsNodeVisible = false;
                    quadSubD.HideFaces = false;
                    quadSubD.HideEdges = false;
                    quadSubD.HideVertices = true;
                    AddOutput(quadSubD);
                }
                quadSubD.NodePlacement = placement;
                VPGAMeshObject refMesh = obj.ReferenceGeometry as VPGAMeshObject;
                if (refMesh != null)
                {
                    IwMesh mesh = refMesh.Mesh;
                    // The edit works on the brep returned by CopyWithStream rather than on the
                    // input's own ControlMesh object.
                    IwPolyBrep sourceBrep = obj.SubDExec.ControlMesh.CopyWithStream();
                    IwPolyBrep mesh_quadSubD = CreateFixupPolyBrep(sourceBrep, mesh, QuadWrapPercentage.PercentValue, FillHoles);
                    if (mesh_quadSubD != null)
                    {
                        foreach (IwPolyFace obj_face in mesh_quadSubD.GetPolyFaces())
                        {
                            obj_face.GetNormal(true);
                        }
                        quadSubD.SubDExec.ControlMesh = mesh_quadSubD;
                        // The bounding box is computed from the installed mesh and stored before
                        // the Invalidate and Validate pair rebuilds the object's geometry state.
                        IwExtent3d bb = new IwExtent3d();
                        mesh_quadSubD.CalculateBoundingBox(ref bb);
                        mesh_quadSubD.IDMappersGenerateUniqueIDs();
                        quadSubD.LocalBoundingBox = bb;
                        quadSubD.Invalidate(ValidationTypes.None);
                        quadSubD.Validate(ValidationTypes.Geometry);
 
                       
                            // Puts the output in reference-mesh mode: drawn as a control mesh over
                            // the input's reference mesh, snapping unconstrained, vertices shown.
                            quadSubD.SubDExec.IsConstrainedToReferenceGeometry = true;
                            quadSubD.ZBufferEnabled = true;
                            quadSubD.DisplayMode = SubDDisplayMode.ControlMesh;
                            quadSubD.HighlightSubDMesh = false;
                            quadSubD.HideEdges = false;
                            quadSubD.HideVertices = false;
                            quadSubD.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.NoConstraints);
                            quadSubD.DrawOverReferenceMesh = true;
                            quadSubD.inRefMeshMode = true;
                            quadSubD.ReferenceGeometry = refMesh;
                            quadSubD.HideReferenceGeometry = false;
                        
                        quadSubD.IsNodeVisible = true;
                    }
                }

            }
            // Validation runs once after all inputs are processed, even when some had no mesh
            // reference.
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
            return "Fix-up Quad Wrap";
        }
    }
}
