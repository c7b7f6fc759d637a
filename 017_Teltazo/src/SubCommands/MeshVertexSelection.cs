/*
 * Selects mesh vertices by id, with ids running up to the mesh vertex count and passed straight
 * through as vertex ids. The selected IwMeshVertex objects feed both the vertex list and the
 * placement. The placement's z axis comes from the summed world-space vertex normals. It gets
 * special handling when those normals disagree or when exactly two vertices are chosen. Grow and
 * shrink return no topology.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SubCommands
{
    [PersistedContract("psiw.subcommands.meshvertexselection", 1)]
    [Serializable]
    public class MeshVertexSelection : AbstractMeshSelection
    {
        public override TopologyType SelectionType => TopologyType.Vertex;

        public MeshVertexSelection(MeshExecutive pExecutive) : base(pExecutive)
        {
        }

        public override int GetMaxUniqueId()
        {
            return Mesh.NumberOfVertices;
        }

        protected override IIdentifiable? GetObjectFromID(int id)
        {
            return Mesh.GetVertexFromID(id);
        }

        /// <summary>
        /// Unlike the face selections, only the selected vertices are listed here.
        /// </summary>
        protected override IwTArray<IwMeshVertex> GetMeshVertices()
        {
            IwTArray<IwMeshVertex> aVertices = new IwTArray<IwMeshVertex>();
            aVertices.Append(GetSelectedVertices());
            return aVertices;
        }

        public IwTArray<IwMeshVertex> GetSelectedVertices()
        {
            return GetSelected<IwMeshVertex>();
        }

        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            dimension = 3;
            dimensionVector = new IwVector3d(1, 1, 1);
            IwVector3d zAxis = IwVector3d.Zero;
            IwTArray<IwMeshVertex> vertices = GetSelectedVertices();
            if (vertices.Size == 0)
            {
                return new IwAxis2Placement(false);
            }

            IwTArray<IwVector3d> normalsWorld = new IwTArray<IwVector3d>();

            foreach (IwMeshVertex v in vertices)
            {
                // Null entries are skipped, so the normal sum and normalsWorld cover only real
                // vertices.
                if (v != null)
                {
                    IwVector3d n = v.GetNormal();
                    n = nodeTransform.TransformVector(n);
                    normalsWorld.Add(n);
                    zAxis += n;
                }
            }

            foreach (IwVector3d n in normalsWorld)
            {
                // A spread of more than 20 degrees from the summed normal replaces the sum with
                // UnitZ: normals (0,0,1) and (1,0,0) sum to (1,0,1), 45 degrees from each, so z
                // becomes UnitZ. Near-zero vectors are exempt from the angle test.
                if (n.LengthSquared() > 1e-24 && zAxis.LengthSquared() > 1e-24 && n.AngleBetweenInDegrees(zAxis) > 20)
                {
                    zAxis = IwVector3d.UnitZ;
                    break;
                }
            }

            bool bTangentVectorFoundInLoop = false;
            IwVector3d xAxis = new IwVector3d(0, 0, 0);
            IwVector3d yAxis = new IwVector3d(0, 0, 0);

            // Covers a sum that cancelled to almost nothing, or a selection with no non-null
            // vertex.
            if (zAxis.LengthSquared() < 1e-24)
            {
                zAxis = new IwVector3d(0, 0, 1);
            }

            // With exactly two vertices, the world-space direction from the first to the second is
            // passed as the preferred direction for the frame, provided the points do not
            // coincide.
            if (vertices.Size == 2 && vertices[0] != null && vertices[1] != null)
            {
                IwVector3d v = nodeTransform.TransformPoint(vertices[1].Point) - nodeTransform.TransformPoint(vertices[0].Point);
                if (v.LengthSquared() > 1e-24)
                {
                    v.Unitize();
                    bTangentVectorFoundInLoop = true;
                    // Recombines z with the edge direction through the vector * operator. If that
                    // leaves almost nothing (squared length under 1e-12), (1,0,0) takes z's place
                    // and is recombined the same way.
                    zAxis = v * zAxis * v;
                    if (zAxis.LengthSquared() < 1e-12)
                    {
                        zAxis.Set(1, 0, 0);
                        zAxis = v * zAxis * v;
                    }
                    zAxis.MakeUnitOrthoVectors(v, out zAxis, out xAxis, out yAxis);
                }
            }

            // Any other vertex count, or two coincident points, builds the frame from z with no
            // preferred direction.
            if (!bTangentVectorFoundInLoop)
            {
                zAxis.MakeUnitOrthoVectors(null, out zAxis, out xAxis, out yAxis);
            }

            // The center call replaces the default dimension and dimension vector set at the top.
            IwVector3d origin = GetSelectionCenter(nodeTransform, out dimension, out dimensionVector);
            return new IwAxis2Placement(origin, xAxis, yAxis);
        }

        public override IwTArray<int> GetVertexIDs()
        {
            // Selected ids already are vertex ids, so they are returned without conversion.
            return GetSelectedIds();
        }


        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle)
        {
            return new IwTArray<IIdentifiable>();
        }

        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {
            return new IwTArray<IIdentifiable>();
        }
    }
}
