/*
 * Builds a bounding-box tree over surface triangles and, for a query point, returns every triangle
 * passing through that point with its interpolated shading normal, its face normal and whether the
 * point lies on the triangle's boundary. Construction sorts the triangle array in place so that
 * each branch covers one contiguous slice, and the query tolerance comes from the extent of the
 * whole model. RenderPrimitiveOptions holds edge and vertex render settings, and its ValidatedCopy
 * turns out-of-range or undefined values into usable ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects
{
    internal sealed class RenderSurfaceIndex
    {
        /// <summary>
        /// Build reorders this array, and every Branch refers to a contiguous Start/Count slice of
        /// it.
        /// </summary>
        private readonly RenderSurfaceTriangle[] triangles;
        private readonly Branch root;
        /// <summary>
        /// Leaves hold at most 16 triangles and have both children null; inner branches always set
        /// both children.
        /// </summary>
        private sealed class Branch { public Vector3 Min,Max; public int Start,Count; public Branch Left,Right; }
        internal RenderSurfaceIndex(IEnumerable<RenderSurfaceTriangle> source) {
            // Reading one element past the cap is enough to detect oversized input without
            // materialising all of it.
            triangles=source.Take(4000001).ToArray();
            // Filtering is local and deliberately unavailable above the source
            // cap: sampling or truncating a huge model would create expensive
            // renders and deterministic but wrong view permanence decisions.
            if(triangles.Length>4000000) throw new InvalidOperationException("Too many triangles for edge filtering.");
            // The tree has to exist first, because the tolerance is derived from the root bounds.
            root=Build(0,triangles.Length);
            // For a model whose bounding diagonal is 100 units, the tolerance is 0.001; very small
            // models fall back to the 1e-7 floor.
            tolerance=Math.Max((root.Max-root.Min).Length()*1e-5f,1e-7f);
        }
        /// <summary>
        /// Splits at the median along the longest axis of the slice's bounds; for example, 37
        /// triangles split into slices of 18 and 19.
        /// </summary>
        private Branch Build(int start,int count) {
            var branch=new Branch{Start=start,Count=count,Min=new(float.PositiveInfinity),Max=new(float.NegativeInfinity)};
            for(int i=start;i<start+count;i++) { branch.Min=Vector3.Min(branch.Min,triangles[i].Min); branch.Max=Vector3.Max(branch.Max,triangles[i].Max); }
            if(count<=16) return branch;
            var size=branch.Max-branch.Min;
            // Ties resolve towards Z: with equal X and Z extents, axis 2 is chosen.
            int axis=size.X>size.Y?(size.X>size.Z?0:2):(size.Y>size.Z?1:2);
            // Sorting by the sum of the three vertex coordinates orders the triangles exactly as
            // their centroids would.
            Array.Sort(triangles,start,count,Comparer<RenderSurfaceTriangle>.Create((a,b)=>(a.A[axis]+a.B[axis]+a.C[axis]).CompareTo(b.A[axis]+b.B[axis]+b.C[axis])));
            branch.Left=Build(start,count/2); branch.Right=Build(start+count/2,count-count/2);
            return branch;
        }
        private readonly float tolerance;
        /// <summary>
        /// Adjacent triangles each contribute an entry, so a point on a shared vertex yields one
        /// tuple per touching triangle, and a point touching nothing yields an empty list.
        /// </summary>
        internal List<(Vector3 Normal,Vector3 Face,bool Edge)> At(Vector3 p) {
            var result=new List<(Vector3,Vector3,bool)>();
            void Visit(Branch node) {
                // A vertex is an OR: any workable surface owner must preserve
                // it, including its edge/corner cases.
                if(node.Count==0 || Vector3.DistanceSquared(p,Vector3.Clamp(p,node.Min,node.Max))>tolerance*tolerance)return;
                if(node.Left!=null) { Visit(node.Left); Visit(node.Right); return; }
                for(int t=node.Start;t<node.Start+node.Count;t++) {
                    // u weights vertex B and v weights vertex C, solved from the Gram dot
                    // products; for A=(0,0,0), B=(1,0,0), C=(0,1,0) and p=(0.25,0.5,0), den=1,
                    // u=0.25 and v=0.5.
                    var tri=triangles[t]; var v0=tri.B-tri.A; var v1=tri.C-tri.A; var v2=p-tri.A;
                    float d00=Vector3.Dot(v0,v0), d11=Vector3.Dot(v1,v1), d01=Vector3.Dot(v0,v1), den=d00*d11-d01*d01;
                    // A near-zero determinant means the triangle is collinear or collapsed, and it
                    // contributes nothing.
                    if(Math.Abs(den)<1e-24f)continue; float u=(d11*Vector3.Dot(v2,v0)-d01*Vector3.Dot(v2,v1))/den,v=(d00*Vector3.Dot(v2,v1)-d01*Vector3.Dot(v2,v0))/den;
                    // Use a short barycentric search band, never a
                    // cut-proportional area threshold.
                    float bary=1e-3f;
                    if(u<-bary || v<-bary || u+v>1+bary) continue;
                    // Select the 3D triangle point whose own barycentric
                    // response is this vertex.
                    if(Vector3.DistanceSquared(p,tri.A+u*v0+v*v1)>tolerance*tolerance) continue;
                    // In the example above, the weights are 0.25 on Na, 0.25 on Nb and 0.5 on Nc.
                    var normal=Vector3.Normalize((1-u-v)*tri.Na+u*tri.Nb+v*tri.Nc);
                    // A UV triangulation can contain a tubular seam/cut or a
                    // double-edged ribbon. Select the surface edge result only
                    // where the point actually lies on a triangle boundary;
                    // barycentric band edges can belong to an ordinary
                    // neighbouring face.
                    bool onEdge=Math.Min(u,Math.Min(v,1-u-v))<=bary;
                    result.Add((normal,tri.FaceNormal,onEdge));
                }
            }
            Visit(root); return result;
        }
    }

    public sealed class RenderPrimitiveOptions
    {
        public RenderPrimitiveSizeSpace EdgeSizeSpace { get; set; }

        public RenderPrimitiveSizeSpace VertexSizeSpace { get; set; }

        public double EdgeWidthPixels { get; set; } = 2;

        public bool SeparateEdgeLayers { get; set; } = true;

        public double CrossHatchRadius { get; set; } = 0.05;

        public double CrossHatchWidthPixels { get; set; } = 1;

        public double VertexDiameterPixels { get; set; } = 4;

        public double EdgeOpacity { get; set; } = 1;

        public double MaximumEdgeAngle { get; set; } = 180;

        public bool SilhouetteOnly { get; set; }

        public bool SharpOnly { get; set; }

        public double MinimumEdgeAngle { get; set; }

        /// <summary>Renders only the primitives selected for this export.</summary>
        public bool SelectedEdgesOnly { get; set; }

        public bool SelectedVerticesOnly { get; set; }

        public RenderHiddenEdgeMode HiddenEdgeMode { get; set; }

        public double HiddenEdgeOpacity { get; set; } = 0.25;

        /// <summary>
        /// Non-finite numbers take their default and finite ones are clamped; for example, an
        /// EdgeOpacity of 3 becomes 1 and NaN becomes 1.
        /// </summary>
        public RenderPrimitiveOptions ValidatedCopy()
        {
            static double Range(double value, double fallback, double min, double max)
            {
                if (double.IsNaN(value) || double.IsInfinity(value)) return fallback;
                return Math.Clamp(value, min, max);
            }

            double minimumAngle = Range(MinimumEdgeAngle, 0, 0, 180);
            // SharpOnly is expressed only through a minimum angle of 2 degrees, so the copy
            // carries SharpOnly as false.
            if (SharpOnly && minimumAngle <= 0) minimumAngle = 2;

            // MaximumEdgeAngle is raised to at least the minimum (Min 30 with Max 10 gives Max
            // 30), and CrossHatchRadius has a lower fallback but no upper clamp.
            return new RenderPrimitiveOptions
            {
                EdgeSizeSpace = Enum.IsDefined(EdgeSizeSpace) ? EdgeSizeSpace : default,
                VertexSizeSpace = Enum.IsDefined(VertexSizeSpace) ? VertexSizeSpace : default,
                EdgeWidthPixels = Range(EdgeWidthPixels, 2, 0.1, 1024),
                SeparateEdgeLayers = SeparateEdgeLayers,
                CrossHatchRadius = double.IsNaN(CrossHatchRadius) || double.IsInfinity(CrossHatchRadius) || CrossHatchRadius <= 0
                    ? 0.05 : CrossHatchRadius,
                CrossHatchWidthPixels = Range(CrossHatchWidthPixels, 1, 0.1, 1024),
                VertexDiameterPixels = Range(VertexDiameterPixels, 4, 0.1, 1024),
                EdgeOpacity = Range(EdgeOpacity, 1, 0, 1),
                MinimumEdgeAngle = minimumAngle,
                MaximumEdgeAngle = Math.Max(minimumAngle, Range(MaximumEdgeAngle, 180, 0, 180)),
                SharpOnly = false,
                SelectedEdgesOnly = SelectedEdgesOnly,
                SelectedVerticesOnly = SelectedVerticesOnly,
                HiddenEdgeMode = Enum.IsDefined(HiddenEdgeMode) ? HiddenEdgeMode : default,
                HiddenEdgeOpacity = Range(HiddenEdgeOpacity, 0.25, 0, 1)
            };
        }
    }
}
