/*
 * Converts polygon mesh inputs into SubD objects whose control mesh is a polygonal brep created
 * from each mesh. For each input in order, it reuses the next existing output SubD or creates,
 * styles and registers a new hidden one, then copies the mesh node's placement onto it. The new
 * control mesh gets unique IDs, a bounding box and fresh validation. The command validates itself
 * at the end, so later executions return early until invalidated.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects
{
    [PersistedContract("syvonia.vpgatoplevelobjects.meshtosubdcmd", 1)]
    [Serializable]
    public class MeshToSubDCmd : AbstractTopLevelCommand
    {
        #region Construction

        public MeshToSubDCmd(GraphNode parent)
            : base(parent)
        {
        }

        /// <summary>
        /// Adds each mesh as an input before subscribing to property changes; the parent-only
        /// constructor does neither.
        /// </summary>
        public MeshToSubDCmd(GraphNode parent, IwTArray<VPGAMeshObject> baseObjects)
            : base(parent)
        {
            foreach (var baseObject in baseObjects)
            {
                AddInput(baseObject);
            }

            PropertyChanged += OnPropertyChange;
        }

        #endregion
        #region Execution

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // An already valid command returns at once; the Validate call at the end sets that
            // state.
            if (IsValid(ValidationTypes.Geometry))
              return new GeomCommandExecutionResult(GeomOperationTypes.None);

            IwTArray<VPGAMeshObject> meshObjects = GetInputMeshObjects();
            IwTArray<VPGASubDObject> subdObjects = GetOutputSubDObjects();
            

            foreach (var mesh in meshObjects)
            {
                IwAxis2Placement placement = mesh.NodePlacement;
                VPGASubDObject outputSubD = null;
                // Existing outputs are taken from the front, pairing the n-th input with the n-th
                // output from an earlier run.
                if(subdObjects.Size > 0)
                {
                    outputSubD = subdObjects.FirstElement;
                    subdObjects.RemoveFirst();
                }
                else 
                {
                    IwExtent3d localBoundingBox = mesh.LocalBoundingBox;
                    double lineWidth = localBoundingBox.DiagonalVector.Length() * .00000001;
                    IwPolyBrep newControlMesh = new IwPolyBrep(lineWidth);
                        outputSubD = new VPGASubDObject(null, newControlMesh, null, true, true);

                    SubDContainerCmd cmd = new SubDContainerCmd(Global.OpenContext.ActivePart, outputSubD);
                    
                    // The SubD default colour is applied first. It is then overridden, together
                    // with the back face, edge and vertex colours, only when the mesh does not use
                    // the mesh default colour.
                    outputSubD.ObjectColor = Global.PlatformSettings.SubDDefaultColor;
                    if (!mesh.ObjectColor.AreSameColor(Global.PlatformSettings.MeshDefaultColor))
                    {
                        //take these settings from the object so they can be changed through CTRL-Q
                        outputSubD.ObjectColor = mesh.ObjectColor;
                        outputSubD.ObjectColorBackFaces = mesh.ObjectColorBackFaces;
                        outputSubD.EdgeColor = mesh.EdgeColor;
                        outputSubD.VertexColor = mesh.VertexColor;
                    }

                    outputSubD.IsNodeVisible = false;  //don't make the mesh visible when the part of a BREP

                    // New outputs show faces but hide edges and vertices.
                    outputSubD.HideFaces = false;
                    outputSubD.HideEdges = true;
                    outputSubD.HideVertices = true;

                    //add the new polybrep to the out put parameter
                    AddOutput(outputSubD);
                }

                //make sure the mesh is in the same coordinate system as the subd
                outputSubD.NodePlacement = placement;

                IwPolyBrep resultBrep = null;
                // If the conversion yields null, the output keeps its previous control mesh and is
                // not invalidated, though it has already received the new placement.
                resultBrep = mesh.Mesh.CreatePolyBrepFromMesh(false);

                if (resultBrep != null)
                {
                    //verify that each face has a normal
                    foreach (var face in resultBrep.GetPolyFaces())
                    {
                        // The returned normal is discarded.
                        face.GetNormal(true);
                    }

                    outputSubD.SubDExec.ControlMesh = resultBrep;
                    IwExtent3d bb = new IwExtent3d();
                    // The box is computed from the new control mesh in its own coordinates and
                    // stored as the SubD's local bounding box.
                    resultBrep.CalculateBoundingBox(ref bb);

                    resultBrep.IDMappersGenerateUniqueIDs();


                    outputSubD.LocalBoundingBox = bb;
                    outputSubD.Invalidate(ValidationTypes.Geometry | ValidationTypes.None | ValidationTypes.SubObjectSelection | ValidationTypes.Geometry);
                    outputSubD.Validate(ValidationTypes.Geometry);
                }
            }

            Validate(ValidationTypes.Geometry);
            return new GeomCommandExecutionResult(GeomOperationTypes.None);
        }

        #endregion
        public override Uri GetURI()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/S_MeshToSubD_24.png");
        }

        public override string ToString()
        {
            return this.GetTypeName();
        }

        public override string GetTypeName()
        {
            return "Mesh To SubD";
        }
    }
}
