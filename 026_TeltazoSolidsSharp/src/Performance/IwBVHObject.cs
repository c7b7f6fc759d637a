/*
 * Holds one mesh face for a bounding-volume hierarchy: its box, sphere center and radius, and face
 * index. Draw looks that face up in the given mesh and draws its points as a closed polyline, and
 * DrawArray does this per object.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SolidsSharp.Performance
{
    public class IwBVHObject
    {
        public IwExtent3d m_bBox;
        public IwVector3d m_center;
        public double m_radius;
        /// <summary>
        /// Index of the face in the mesh passed to Draw.
        /// </summary>
        public int m_meshFace;

        public IwBVHObject()
        {
        }

        public void Draw(IwMesh mesh)
        {
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            mesh.GetFacePoints(m_meshFace, points);
            // close the loop
            points.Add(points.FirstElement);
            Gfx.DrawPolyLine(points);
        }

        public static void DrawArray(IEnumerable<IwBVHObject> objects, IwMesh mesh)
        {
            foreach (IwBVHObject o in objects)
            {
                o.Draw(mesh);
            }
        }
    }
}
