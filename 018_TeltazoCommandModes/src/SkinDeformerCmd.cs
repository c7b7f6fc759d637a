/*
 * Applies a set of skin deformers to a subdivision object and writes the deformed control points
 * into a second, result object. The constructor stores the source object, bones and deformers and
 * attaches a copy of the source as a child. ExecuteInternal computes one deformed point per source
 * control vertex and copies each onto the matching vertex of ResultingSubDObject's control mesh.
 * The copy relies on the source and result meshes listing their vertices in the same order.
 * Afterwards the source is hidden. Disposal releases the deformers.
 */
using System;
using System.Collections.Generic;
using Teltazo.Kinematics;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.CommandModes
{
    [Serializable]
    [PersistedContract("psiw.commandmodes.skindeformercmd", 1)]
    public class SkinDeformerCmd : AbstractTopLevelCommand
    {
        [field: PersistedField(1)]
        public IwTArray<IwDeformer> SkinDeformers { get; set; }

        [field: PersistedField(2)]
        public IwTArray<IwSkeleton> Bones { get; set; }

        [field: PersistedField(3)]
        public IwTArray<int> VertexIDs { get; set; }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        public SkinDeformerCmd(GraphNode parent) : base(parent)
        {

        }

        public SkinDeformerCmd(GraphNode parent, VPGASubDObject subdObject, IwTArray<IwDeformer> deformers,
            IwTArray<IwSkeleton> bones)
            : base(parent)
        {
            // The source object is the input to every execution: deformations are computed from
            // its control mesh, and it is hidden afterwards.
            OriginalSubDObject = subdObject;
            Bones = bones;
            SkinDeformers = deformers;
            var obj = subdObject.Copy() as VPGASubDObject;
            AddChild(obj);
        }

        public override Uri GetURI()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/Brep/Fillet_32.png");
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (SkinDeformers != null)
                    {
                        // The deformer objects are disposed along with their array; Bones and
                        // VertexIDs are not disposed here.
                        SkinDeformers.DisposeContents();
                        SkinDeformers.Dispose();
                    }
                }
                base.Dispose(disposing);
            }

        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            
            // With no source object, nothing is deformed, but the same result flags are still
            // returned.
            if (OriginalSubDObject != null)
            {
                // the order of vertices MUST be preserved
                // get the updated control mesh
                var updatedControlMesh = ResultingSubDObject.SubDExec.ControlMesh;
                // map the original vertices to the updated
                Dictionary<IwPolyEdge, IwVector3d> updatedEdgesToOriginalStack = new();

                // PolyVertices are duplicated across more than one edge
                // iterating through edges will result in duplicate vertices
                var originalPolyVertices    = OriginalSubDObject.SubDExec.ControlMesh.GetPolyVertices();
                // Yields one deformed point per source control vertex, in source order, or null,
                // in which case no vertex is moved.
                var deformerVertices = IwDeformer.ComputeDeformations(SkinDeformers, OriginalSubDObject.SubDExec.ControlMesh);

                

                var updatedPolyVertices = ResultingSubDObject.SubDExec.ControlMesh.GetPolyVertices();
                
                if (deformerVertices != null)
                {
                    //now inspect the original list
                    if(originalPolyVertices.Size != deformerVertices.Size || updatedPolyVertices.Size != deformerVertices.Size)
                    {
                        // Index i addresses the source list, the deformed list and the result list
                        // together, so any count mismatch asserts and requests a full update
                        // without moving a vertex or hiding the source.
                        IwAssert.Fails();
                        return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
                    }
                    for (int i = 0; i < updatedPolyVertices.Size; i++)
                    {
                        // the order of vertices MUST be preserved!!
                        IwVector3d txVert = deformerVertices[i];
                        // The target vertex is found through the result mesh's ID mapper, using
                        // the UniqueId of source vertex i, while the point comes from index i. For
                        // example, the deformed point 5 lands on whichever result vertex maps to
                        // source vertex 5's id.
                        updatedControlMesh.IDMappersGetPolyVertex(originalPolyVertices[i].UniqueId).Point = txVert;
                    }
                }
                
                // This runs even when no deformation was computed, so the source no longer shows
                // next to the result.
                OriginalSubDObject.IsNodeVisible = false;
            }
            
            // Reports both control-and-subdivision and topology changes for the edited mesh.
            return new GeomCommandExecutionResult(GeomOperationTypes.None |
                                                  GeomOperationTypes.ControlAndSubD |
                                                  GeomOperationTypes.Topology);
        }

        public override string ToString()
        {
            
            return GetTypeName();
        }

        public override string GetTypeName()
        {
            return "Skin Deform";
        }
    }
}
