/*
 * Converts SubD inputs into mesh objects, either from the SubD's control mesh or from its
 * subdivided surface at the SubD's own subdivision level. For each input, it reuses the next
 * existing output mesh or creates a hidden one through MeshContainerCmd, then copies the
 * placement. It then builds a temporary polygonal brep, applies symmetry, fixes triangulation,
 * optionally reverses face orientation and turns the result into the mesh structure. The temporary
 * brep is disposed in a finally block. The command validates itself at the end, so later
 * executions return early until invalidated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects
{
    [PersistedContract("syvonia.vpgatoplevelobjects.subdtomeshcmd", 1)]
    [Serializable]
    public class SubDToMeshCmd : AbstractTopLevelCommand
    {
        #region Parameters

        /// <summary>
        /// When true, the subdivided surface is meshed; when false, a poly brep built from the
        /// control mesh is used instead.
        /// </summary>
        [Param(Title = "Use Subdivision Mesh", Default = false), DialogDefaultable]
        public bool ConvertSubDMesh
        {
            get
            {
                return GetValue<bool>("ConvertSubDMesh");
            }
            set
            {
                SetValue("ConvertSubDMesh", value, true);
            }
        }

        /// <summary>
        /// Reverses the orientation of each face of the converted brep before the mesh structure is
        /// built.
        /// </summary>
        [Param(Title = "Flip Normals", Default = false), DialogDefaultable]
        public bool FlipNormals
        {
            get
            {
                return GetValue<bool>("FlipNormals");
            }
            set
            {
                SetValue("FlipNormals", value, true);
            }
        }


        #endregion

        #region Construction

        public SubDToMeshCmd(GraphNode parent)
            : base(parent)
        {
        }

        public SubDToMeshCmd(GraphNode parent, IwTArray<VPGASubDObject> baseObjects)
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

            IwTArray<VPGASubDObject> subDObjects = GetInputSubDObjects();
            IwTArray<VPGAMeshObject> meshObjects = GetOutputMeshObjects();
            
            
            foreach (var subdmesh in subDObjects)
            {
                VPGAMeshObject outputMesh = null;
                // Outputs from an earlier run are consumed from the front, one per input.
                if(meshObjects.Size > 0)
                {
                    outputMesh = meshObjects.FirstElement;
                    meshObjects.RemoveFirst();
                }
                else 
                {
                    IwExtent3d localBoundingBox = subdmesh.LocalBoundingBox;
                    double lineWidth = localBoundingBox.DiagonalVector.Length() * .00000001;

                    //Create a new mesh
                    MeshContainerCmd meshCmd = new MeshContainerCmd(Global.OpenContext.ActivePart, null);

                    outputMesh = meshCmd.MeshObject;
                    
                    // Colours are copied only when the SubD does not use the SubD default colour;
                    // otherwise the mesh keeps the colours the container command gave it.
                    if (!subdmesh.ObjectColor.AreSameColor(Global.PlatformSettings.SubDDefaultColor))
                    {
                        //take these settings from the object so they can be changed through CTRL-Q
                        outputMesh.ObjectColor = subdmesh.ObjectColor;
                        outputMesh.ObjectColorBackFaces = subdmesh.ObjectColorBackFaces;
                        outputMesh.EdgeColor = subdmesh.EdgeColor;
                        outputMesh.VertexColor = subdmesh.VertexColor;
                    }

                    outputMesh.IsNodeVisible = false;  //don't make the mesh visible when the part of a BREP

                    //add the new polybrep to the out put parameter
                    AddOutput(outputMesh);
                }

                //make sure the mesh is in the same coordinate system as the subd
                IwAxis2Placement placement = subdmesh.NodePlacement;
                outputMesh.NodePlacement = placement;

                IwPolyBrep resultBrep = null;
                try
                {
                    if (ConvertSubDMesh)
                    {
                        // The subdivision brep lives only for this block. The poly brep is built
                        // from it with Catmull-Clark rules and the control mesh tolerance, and the
                        // three mapping dictionaries passed in are not read afterwards.
                        using (IwSSBrep subdBrep = subdmesh.SubDExec.CreateSubdivisionBrep(subdmesh.SubdivisionLevel, true, true))
                        {
                            Dictionary<IwSSVertex, IwPolyVertex> subdToPolyVertexMapping = new Dictionary<IwSSVertex, IwPolyVertex>();
                            Dictionary<IwSSEdge, IwPolyEdge> subdToPolyEdgeMapping = new Dictionary<IwSSEdge, IwPolyEdge>();
                            Dictionary<IwSSFace, IwPolyFace> subdToPolyFaceMapping = new Dictionary<IwSSFace, IwPolyFace>();
                            resultBrep = IwSSBrep.CreatePolyBrepFrom(subdBrep, IwSubdivisionSurfaceType.PixarCatmulClark, subdmesh.SubDExec.ControlMesh.Tolerance, true, true,
                                subdToPolyVertexMapping, subdToPolyEdgeMapping, subdToPolyFaceMapping);
                        }
                    }
                    else
                    {
                        resultBrep = new IwPolyBrep(subdmesh.SubDExec.ControlMesh, false, true);
                    }

                    // When symmetry is on, the symmetry description and combined tweakers are
                    // applied to the converted brep before triangulation is fixed, so flipping and
                    // meshing see that result.
                    if (subdmesh.SubDExec.UsingSymmetry)
                    {
                        IwSubdivisionTweaker combinedTweakers = subdmesh.SubDExec.GetCombinedTweakers();
                        IwSubdivisionTweaker.ExplodeSymmetry(resultBrep, subdmesh.SubDExec.GetSymmetryDescription(), null, combinedTweakers, false);
                    }

                    int tessCount = 0;
                    // The count returned through tessCount is not used.
                    resultBrep.FixTriangulation(out tessCount);

                    if (FlipNormals)
                    {
                        foreach (IwPolyFace face in resultBrep.GetPolyFaces())
                        {
                            face.ReverseOrientation();
                        }
                    }

                    // The mesh structure is built before the finally block disposes the temporary
                    // brep, whether or not this step succeeds.
                    outputMesh.Mesh = resultBrep.CreateMeshStructureFromPolyBrep(true, false);
                }
                finally 
                {
                    resultBrep.Dispose();
                }

                // Invalidating the output mesh makes its geometry and sub-object selection
                // recompute from the new structure.
                outputMesh.Invalidate(ValidationTypes.Geometry | ValidationTypes.None | ValidationTypes.SubObjectSelection | ValidationTypes.Geometry);
            }

            Validate(ValidationTypes.Geometry);
            return new GeomCommandExecutionResult(GeomOperationTypes.None);
        }

        public override Uri GetURI()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/S_SubDToMesh_24.png");
        }

        #endregion

        public override string ToString()
        {
            return this.GetTypeName();
        }

        public override string GetTypeName()
        {
            return "SubD To Mesh";
        }
    }
}
