/*
 * Adds vertex-buffer helpers for meshes sized in screen space: the constructor sets a scale factor
 * of 1.0, GetCenter averages the vertices, Clear empties the vertex list before clearing the
 * mapper, and subclasses build, merge and reposition their geometry.
 */
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;


namespace Teltazo.VPGATopLevelObjects
{
    public abstract class AbsScreenSpaceMesh : AbsGraphicsCacheMesh
    {
        public static readonly int NumVertsAround = 8;

        public AbsScreenSpaceMesh(IwColor baseColor, GraphicsCacheObjType cacheType = GraphicsCacheObjType.Unknown, bool visible = true) : base(baseColor, cacheType, visible)
        {
            SizeInPixelUnitsScaleFactor = 1.0;
        }

        /// <summary>
        /// Averages the vertex buffer's positions, e.g. (0,0,0) and (2,0,0) give (1,0,0); with no
        /// mesh, buffer or vertices it returns the origin.
        /// </summary>
        protected IwVector3d GetCenter()
        {
            IwVector3d center = new IwVector3d(0.0, 0.0, 0.0);

            if (Mesh != null
                && Mesh.VBMesh != null
                && Mesh.VBMesh.Vertices != null
                && Mesh.VBMesh.Vertices.Size > 0)
            {
                foreach (var v in Mesh.VBMesh.Vertices)
                {
                    center.x += v.x;
                    center.y += v.y;
                    center.z += v.z;
                }

			    center /= Mesh.VBMesh.Vertices.Size;
            }

            return center;
        }

        public override void Clear()
        {
            if (Mesh != null
                && Mesh.VBMesh != null
                && Mesh.VBMesh.Vertices != null)
            {
                // The vertices are flagged as changed after the reset, then base.Clear empties the
                // mapper.
                Mesh.VBMesh.Vertices.ReSet();
                Mesh.VBMesh.VerticesHaveChanged = true;
            }

            base.Clear();
        }

        public abstract void GenerateMesh(BuiltInVulkanEffects effect = BuiltInVulkanEffects.OrenNayer);

        public abstract AbsScreenSpaceMesh JoinWith(AbsScreenSpaceMesh other);

        public abstract void UpdateVertexPositions();

    }
}
