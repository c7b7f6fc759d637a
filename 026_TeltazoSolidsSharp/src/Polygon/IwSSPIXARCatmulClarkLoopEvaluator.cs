/*
 * Computes subdivision-surface positions on a half-edge mesh and tags the mesh with the vertex,
 * edge and face attributes those computations read. The constructor replaces the shared default
 * attributes on IwSSEvaluator. SetupDefaultAttributes then tags faces by side count, edges by
 * crease, boundary and symmetry state, and vertices through the priorities in
 * AssignVertexAttribute and SetBoundaryEdges. ComputeUpdatedVertexPoint turns those tags and
 * sharpness masks into one refinement step, mirroring neighbours across symmetry planes and
 * decaying sharpness. EvaluatePointOnLimit projects a vertex onto the limit surface. Both
 * evaluation methods borrow per-thread scratch arrays.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.Polygon
{
    /// <summary>
    /// A class that encapsulates evlauation of SubD meshes 
    /// using terminal subdivision results that are 
    /// considered to be Catmull-Clark surfaces.
    /// </summary>
    public class IwSSPIXARCatmulClarkLoopEvaluator : IwSSEvaluator
    {
        /// <summary>
        /// Scratch arrays for EvaluatePointOnLimit. [ThreadStatic] gives each thread its own copy.
        /// A thread-static field initializer would only run on the thread that triggers static
        /// initialization, so these start null on other threads and are allocated lazily inside the
        /// method instead.
        /// </summary>
        [ThreadStatic]
        protected static IwTArray<IwSSEdge> s_workEdges_EvaluatePointOnLimit;
        [ThreadStatic]
        protected static IwTArray<IwSSEdge> s_workEdges2_EvaluatePointOnLimit;
        [ThreadStatic]
        protected static IwTArray<IwVector3d> s_faceMidPoints_EvaluatePointOnLimit;
        [ThreadStatic]
        protected static IwTArray<IwVector3d> s_edgeMidPoints_EvaluatePointOnLimit;

        /// <summary>
        /// Scratch arrays for ComputeUpdatedVertexPoint: the outgoing edges, the edge list the rule
        /// is built from, a buffer for neighbour edge queries, and the mirror placements paired
        /// index by index with the result edges and with the face-corner edges. They are per-thread
        /// and allocated lazily for the same reason as the arrays above.
        /// </summary>
        [ThreadStatic]
        protected static IwTArray<IwSSEdge> s_CUVP_sEdges;
        [ThreadStatic]
        protected static IwTArray<IwSSEdge> s_CUVP_sResultEdges;
        [ThreadStatic]
        protected static IwTArray<IwSSEdge> s_CUVP_sEdges2;
        [ThreadStatic]
        protected static IwTArray<IwAxis2Placement> s_CUVP_transform;
        [ThreadStatic]
        protected static IwTArray<IwAxis2Placement> s_CUVP_face_transform;

        /// <summary>
        /// Installs this evaluator's default attributes into the static slots of IwSSEvaluator, so
        /// every mesh labelled afterwards shares these instances until another constructor replaces
        /// them. AssignVertexAttribute and SetupDefaultAttributes compare vertex attributes against
        /// these exact instances, so they must exist before either runs.
        /// </summary>
        public IwSSPIXARCatmulClarkLoopEvaluator()
        {
            UseNurbsEvaluation = false;

            // Default attributes for all vertices in control mesh
            IwSSEvaluator.CornerVertexAttribute = new IwSSVertexAttr(this, IwSSVertexType.Corner, 0, 0);
            IwSSEvaluator.InteriorQuadVertexAttribute = new IwSSVertexAttr(this, IwSSVertexType.InteriorOfQuad, 0, 0);
            IwSSEvaluator.InteriorTriVertexAttribute = new IwSSVertexAttr(this, IwSSVertexType.InteriorOfTriangle, 0, 0);
            IwSSEvaluator.TriQuadBoundaryVertexAttribute = new IwSSVertexAttr(this, IwSSVertexType.TriQuadBoundary, 0.0, 0);
            IwSSEvaluator.PlanarBoundaryVertexAttribute = new IwSSVertexAttr(this, IwSSVertexType.PlanarSurfaceBoundary, 0, 0);
            // Dart, crease and T-vertex defaults carry a nonzero value (100 for darts, 90 for
            // creases and T-vertices) in the position where SetBoundaryEdges passes its crease
            // strength; every other vertex default carries 0 there.
            IwSSEvaluator.DartVertexAttribute = new IwSSVertexAttr(this, IwSSVertexType.Dart, 100, 0);
            IwSSEvaluator.CreaseVertexAttribute = new IwSSVertexAttr(this, IwSSVertexType.Crease, 90, 0);
            IwSSEvaluator.TVertexAttribute = new IwSSVertexAttr(this, IwSSVertexType.TVertex, 90d, 0);
            IwSSEvaluator.MirrorPlaneZVertexAttribute = new IwSSVertexAttr(this, IwSSVertexType.OnSymmetryPlaneZ, 0, 0);
            IwSSEvaluator.MirrorPlaneXVertexAttribute = new IwSSVertexAttr(this, IwSSVertexType.OnSymmetryPlaneX, 0, 0);
            IwSSEvaluator.MirrorPlaneYVertexAttribute = new IwSSVertexAttr(this, IwSSVertexType.OnSymmetryPlaneY, 0, 0);
            IwSSEvaluator.MirrorPlaneXYVertexAttribute = new IwSSVertexAttr(this, IwSSVertexType.OnSymmetryPlaneXY, 0, 0);
            IwSSEvaluator.MirrorPlaneYZVertexAttribute = new IwSSVertexAttr(this, IwSSVertexType.OnSymmetryPlaneYZ, 0, 0);
            IwSSEvaluator.MirrorPlaneXZVertexAttribute = new IwSSVertexAttr(this, IwSSVertexType.OnSymmetryPlaneXZ, 0, 0);
            IwSSEvaluator.MirrorPlaneXYZVertexAttribute = new IwSSVertexAttr(this, IwSSVertexType.OnSymmetryPlaneXYZ, 0, 0);

            // Default attributes for all edges in control mesh
            IwSSEvaluator.InteriorQuadEdgeAttribute = new IwSSEdgeAttr(this, IwSSEdgeType.InteriorOfQuad, IwSSEvaluator.InteriorQuadVertexAttribute, 0, 0);
            IwSSEvaluator.InteriorTriEdgeAttribute = new IwSSEdgeAttr(this, IwSSEdgeType.InteriorOfTriangle, IwSSEvaluator.InteriorTriVertexAttribute, 0, 0);
            // Boundary edges default to the crease vertex attribute and strength 90.
            // SetBoundaryEdges reuses this object unchanged only when called with strength exactly
            // 100 and no level offset.
            IwSSEvaluator.BoundaryEdgeAttribute = new IwSSEdgeAttr(this, IwSSEdgeType.Boundary, IwSSEvaluator.CreaseVertexAttribute, 90, 0);
            IwSSEvaluator.TriQuadBoundaryAttribute = new IwSSEdgeAttr(this, IwSSEdgeType.TriQuadBoundary, IwSSEvaluator.TriQuadBoundaryVertexAttribute, 0, 0);
            IwSSEvaluator.PlanarBoundaryAttribute = new IwSSEdgeAttr(this, IwSSEdgeType.PlanarSurfaceBoundary, IwSSEvaluator.PlanarBoundaryVertexAttribute, 0, 0);
            // Mirror-plane edge defaults exist only for the single Z, X and Y planes.
            // SetupDefaultAttributes gives an edge one of these only when both of its ends lie on
            // that plane.
            IwSSEvaluator.MirrorPlaneZEdgeAttribute = new IwSSEdgeAttr(this, IwSSEdgeType.OnSymmetryPlaneZ, IwSSEvaluator.MirrorPlaneZVertexAttribute, 0, 0);
            IwSSEvaluator.MirrorPlaneXEdgeAttribute = new IwSSEdgeAttr(this, IwSSEdgeType.OnSymmetryPlaneX, IwSSEvaluator.MirrorPlaneXVertexAttribute, 0, 0);
            IwSSEvaluator.MirrorPlaneYEdgeAttribute = new IwSSEdgeAttr(this, IwSSEdgeType.OnSymmetryPlaneY, IwSSEvaluator.MirrorPlaneYVertexAttribute, 0, 0);

            // Default attributes for the faces in control mesh mental ray compatible
            IwSSEvaluator.QuadFaceAttribute = new IwSSFaceAttr(this,
                IwSSEvaluator.InteriorQuadVertexAttribute, IwSSEvaluator.InteriorQuadEdgeAttribute);
            // Each face attribute is built from a vertex default and an edge default and then
            // typed; the face type is what SetupDefaultAttributes and ComputeUpdatedVertexPoint
            // branch on.
            IwSSEvaluator.QuadFaceAttribute.m_eFaceType = IwSSFaceType.Quad;

            IwSSEvaluator.TVertexFaceAttribute = new IwSSFaceAttr(this, IwSSEvaluator.InteriorQuadVertexAttribute, IwSSEvaluator.InteriorQuadEdgeAttribute);
            IwSSEvaluator.TVertexFaceAttribute.m_eFaceType = IwSSFaceType.TVertexFace;

            // The computational variants differ from their display twins only by ComputationOnly.
            // SetupDefaultAttributes chooses them for faces listed in its aOptComputationalFaces
            // argument.
            IwSSEvaluator.TVertexFaceComputationalAttribute = new IwSSFaceAttr(this, IwSSEvaluator.InteriorQuadVertexAttribute, IwSSEvaluator.InteriorQuadEdgeAttribute);
            IwSSEvaluator.TVertexFaceComputationalAttribute.m_eFaceType = IwSSFaceType.TVertexFace;
            IwSSEvaluator.TVertexFaceComputationalAttribute.m_eComputationalType = IwSSComputationalType.ComputationOnly;

            IwSSEvaluator.TriFaceAttribute = new IwSSFaceAttr(this,
                IwSSEvaluator.InteriorTriVertexAttribute, IwSSEvaluator.InteriorTriEdgeAttribute);
            IwSSEvaluator.TriFaceAttribute.m_eFaceType = IwSSFaceType.Tri;

            IwSSEvaluator.TriOptimizedFaceAttribute = new IwSSFaceAttr(this,
                IwSSEvaluator.InteriorTriVertexAttribute, IwSSEvaluator.InteriorTriEdgeAttribute);
            IwSSEvaluator.TriOptimizedFaceAttribute.m_eFaceType = IwSSFaceType.TriOptimized;

            IwSSEvaluator.PlanarFaceAttribute = new IwSSFaceAttr(this,
                IwSSEvaluator.PlanarBoundaryVertexAttribute, IwSSEvaluator.PlanarBoundaryAttribute);
            IwSSEvaluator.PlanarFaceAttribute.m_eFaceType = IwSSFaceType.Planar;

            // N-sided faces reuse the quad vertex and edge defaults.
            IwSSEvaluator.NSidedFaceAttribute = new IwSSFaceAttr(this, IwSSEvaluator.InteriorQuadVertexAttribute, IwSSEvaluator.InteriorQuadEdgeAttribute);
            IwSSEvaluator.NSidedFaceAttribute.m_eFaceType = IwSSFaceType.NSided;

            IwSSEvaluator.QuadFaceComputationalAttribute = new IwSSFaceAttr(this,
                IwSSEvaluator.InteriorQuadVertexAttribute, IwSSEvaluator.InteriorQuadEdgeAttribute);
            IwSSEvaluator.QuadFaceComputationalAttribute.m_eFaceType = IwSSFaceType.Quad;
            IwSSEvaluator.QuadFaceComputationalAttribute.m_eComputationalType =
                IwSSComputationalType.ComputationOnly;

            IwSSEvaluator.TriFaceComputationalAttribute = new IwSSFaceAttr(this,
                IwSSEvaluator.InteriorTriVertexAttribute, IwSSEvaluator.InteriorTriEdgeAttribute);
            IwSSEvaluator.TriFaceComputationalAttribute.m_eFaceType = IwSSFaceType.Tri;
            IwSSEvaluator.TriFaceComputationalAttribute.m_eComputationalType = IwSSComputationalType.ComputationOnly;

            IwSSEvaluator.TriOptimizedFaceComputationalAttribute = new IwSSFaceAttr(this,
                IwSSEvaluator.InteriorTriVertexAttribute, IwSSEvaluator.InteriorTriEdgeAttribute);
            IwSSEvaluator.TriOptimizedFaceComputationalAttribute.m_eFaceType = IwSSFaceType.TriOptimized;
            IwSSEvaluator.TriOptimizedFaceComputationalAttribute.m_eComputationalType = IwSSComputationalType.ComputationOnly;

            IwSSEvaluator.PlanarFaceComputationalAttribute = new IwSSFaceAttr(this,
                IwSSEvaluator.PlanarBoundaryVertexAttribute, IwSSEvaluator.PlanarBoundaryAttribute);
            IwSSEvaluator.PlanarFaceComputationalAttribute.m_eFaceType = IwSSFaceType.Planar;
            IwSSEvaluator.PlanarFaceComputationalAttribute.m_eComputationalType = IwSSComputationalType.ComputationOnly;

            IwSSEvaluator.NSidedFaceComputationalAttribute = new IwSSFaceAttr(this, IwSSEvaluator.InteriorQuadVertexAttribute, IwSSEvaluator.InteriorQuadEdgeAttribute);
            IwSSEvaluator.NSidedFaceComputationalAttribute.m_eFaceType = IwSSFaceType.NSided;
            IwSSEvaluator.NSidedFaceComputationalAttribute.m_eComputationalType = IwSSComputationalType.ComputationOnly;
        }

        /// <summary>
        /// Evaluates the point on the limit for the vertex input parameter.
        /// </summary>
        /// <param name="vertex">The input vertex to get the point evaluation.</param>
        /// <returns>The result point on the limit at the input parameter.</returns>
        public override IwVector3d EvaluatePointOnLimit(IwSSVertex vertex)
        {
            /////////////////////////////////////////////////////////////
            // If the vertex is a corner or a dart or if the vertex      
            // is completely sharp, then simply return its original point
            // (no subdivision).
            /////////////////////////////////////////////////////////////
            if (vertex.IsSharp() || vertex.Attribute == null ||
               (vertex.Attribute.VertexType == IwSSVertexType.Corner || vertex.Attribute.VertexType == IwSSVertexType.Dart))
                return vertex.m_point;

            //////////////////////////
            // Static Allocations
            //////////////////////////
            if (s_workEdges_EvaluatePointOnLimit == null)
            { s_workEdges_EvaluatePointOnLimit = new IwTArray<IwSSEdge>(); }
            // Sharp, unattributed, corner and dart vertices have already returned their own point,
            // so these buffers are only allocated for vertices that need averaging. Each thread
            // allocates its own set on first use.
            if (s_workEdges2_EvaluatePointOnLimit == null)
            { s_workEdges2_EvaluatePointOnLimit = new IwTArray<IwSSEdge>(); }
            if (s_faceMidPoints_EvaluatePointOnLimit == null)
            { s_faceMidPoints_EvaluatePointOnLimit = new IwTArray<IwVector3d>(); }
            if (s_edgeMidPoints_EvaluatePointOnLimit == null)
            { s_edgeMidPoints_EvaluatePointOnLimit = new IwTArray<IwVector3d>(); }

            //////////////////////////
            // Local Work Variables
            //////////////////////////
            IwTArray<IwSSEdge> sEdges = s_workEdges_EvaluatePointOnLimit;
            // The buffers are shared by every call on this thread, so their contents are only
            // valid until the next call.
            IwTArray<IwSSEdge> sEdges2 = s_workEdges2_EvaluatePointOnLimit;
            IwTArray<IwVector3d> faceMidPoints = s_faceMidPoints_EvaluatePointOnLimit;
            IwTArray<IwVector3d> edgeMidPoints = s_edgeMidPoints_EvaluatePointOnLimit;

            ////////////////////
            // Find Edges
            ////////////////////
            vertex.GetEdgesStartingHere(sEdges);

            //////////////////////////
            // Check if on a crease
            //////////////////////////
            bool onCrease = false;

            // A vertex counts as on a crease if any outgoing edge is sharp. With no sharp edge the
            // crease block is skipped and the smooth limit rule below applies.
            foreach (IwSSEdge edge in sEdges)
            {
                if (edge.IsSharp())
                    onCrease = true;
            }

            /////////////////////////////////////////
            // Use the crease weights if on a crease
            /////////////////////////////////////////
            if (onCrease)
            {
                // Crease limit accumulator: the vertex weighted 4, plus one point per hit. count
                // rises once for each sharp outgoing edge and once for each outgoing edge whose
                // clockwise neighbour is sharp.
                IwVector3d value = 4.0 * vertex.m_point;
                int count = 0;

                foreach (IwSSEdge edge in sEdges)
                {
                    if (edge.IsSharp())
                    {
                        count++;

                        // The end point is added only when the edge really starts at this vertex,
                        // so the added point is the neighbour rather than the vertex itself.
                        if (edge.StartVertex == vertex)
                        {
                            value += edge.EndPoint;
                        }
                    }

                    // The clockwise neighbour's start point is added without that check, so this
                    // hit is counted independently of the test above.
                    if (edge.CWE.IsSharp())
                    {
                        count++;

                        value += edge.CWE.StartPoint;
                    }
                }

                // A single hit abandons the crease rule, and the code falls through to the smooth
                // rule.
                if (count > 1)
                {
                    if (count == 2)
                    {
                        // Two hits give the crease limit (4P + A + B) / 6. Example: P = (0,1,0), A
                        // = (-1,0,0), B = (1,0,0) sums to (0,4,0), and dividing by 6 gives (0,
                        // 0.667, 0).
                        value /= 6.0;

                        return value;
                    }
                    else if (count == 4)
                    {
                        // Four hits: adding another 4P makes the sum 8P plus four points, and
                        // dividing by 12 leaves the vertex weight 2/3 and each point 1/12.
                        value += 4.0 * vertex.m_point;

                        value /= 12.0;

                        return value;
                    }
                    else
                    {
                        // Three hits, or five or more, leave the vertex where it is.
                        return vertex.m_point;
                    }
                }
            }

            /////////////////////////////////////
            // Smooth Subdivision
            /////////////////////////////////////

            faceMidPoints.ReSet();
            // Smooth rule. faceMidPoints is filled in the same order as sEdges, so the second loop
            // can pair entry count with edge count. Clearing it first keeps entries from an
            // earlier call from shifting that pairing.
            edgeMidPoints.ReSet();

            // f and r sum the face centroids and edge midpoints around the vertex, one of each per
            // outgoing edge.
            IwVector3d f = IwVector3d.Zero;
            IwVector3d r = IwVector3d.Zero;

            foreach (IwSSEdge edge in sEdges)
            {
                IwSSFace face = edge.Face;

                IwVector3d faceMidPoint = IwVector3d.Zero;

                // Get the Edges of the Face

                face.GetSSEdges(sEdges2);

                // The centroid averages the start points of the face's edges. Example: a quad with
                // corners (0,0,0), (2,0,0), (2,2,0), (0,2,0) gives (1,1,0).
                foreach (IwSSEdge edge2 in sEdges2)
                {
                    faceMidPoint += edge2.StartPoint;
                }

                faceMidPoint /= sEdges2.Size;

                ///////////////////////////////
                // Accumulate sum(S1)
                ///////////////////////////////
                f += faceMidPoint;

                faceMidPoints.Add(faceMidPoint);

                // edge.Evaluate(0.5) supplies the edge midpoint.
                IwVector3d edgeMidPoint = edge.Evaluate(0.5);

                //////////////////////////////
                // Accumulate sum(S2)
                //////////////////////////////
                r += edgeMidPoint;
            }

            //////////////////////////
            // Barycenter of S1
            //////////////////////////
            int n = sEdges.Size;
            // n is the valence, and each outgoing edge contributed one face centroid and one
            // midpoint.
            IwVector3d fBar = f / n;

            //////////////////////////
            // Barycenter of S2
            //////////////////////////
            IwVector3d rBar = r / n;
            // vBar is the Catmull-Clark vertex point (F + 2R + (n - 3)P) / n. With n = 4 the old
            // vertex keeps weight 1/4.
            IwVector3d vBar = (fBar + 2.0 * rBar + (n - 3) * vertex.m_point) / n;

            ////////////////////////////////
            // Compute the actual result
            ////////////////////////////////
            int valence = sEdges.Size;

            IwVector3d limitPoint = IwVector3d.Zero;

            // The second pass builds the limit point from one refinement step. For every outgoing
            // edge it forms the edge point s from the edge's two ends and the centroids of the two
            // faces the edge separates, then adds n·vBar + 4s + faceCenter.
            for (int count = 0; count < n; count++)
            {
                IwSSEdge edge = sEdges[count];

                // Reuses the centroid stored by the first loop for the same index, and therefore
                // for the same edge.
                IwVector3d faceCenter = faceMidPoints[count];

                IwVector3d avgCorner = IwVector3d.Zero;

                // The second centroid comes from the mate's face, and edge.Mate is dereferenced
                // without a check, so every outgoing edge needs a mate here.
                edge.Mate.Face.GetSSEdges(sEdges2);

                foreach (IwSSEdge edge2 in sEdges2)
                {
                    avgCorner += edge2.StartPoint;
                }

                avgCorner /= sEdges2.Size;

                // s is the Catmull-Clark edge point: the average of both edge ends and both
                // adjacent face centroids.
                IwVector3d s = (edge.StartPoint + edge.EndPoint + faceCenter + avgCorner) / 4.0;

                limitPoint += valence * vBar + 4 * s + faceCenter;
            }

            // Summed over n edges, the weights are n² for vBar, 4n for the edge points and n for
            // the face centroids, a total of n(n + 5), and this division normalises them. With n =
            // 4 the divisor is 36: vBar gets 16/36, each edge point 4/36 and each face centroid
            // 1/36.
            limitPoint /= (valence * (valence + 5.0));

            return limitPoint;
        }

        /// <summary>
        /// Computes the updated vertex point for the input vertex.
        /// </summary>
        /// <param name="vertex">The input vertex to get the updated point.</param>
        /// <returns>The updated vertex point.</returns>
        public override IwVector3d ComputeUpdatedVertexPoint(IwSSVertex vertex)
        {
            //////////////////////////
            // Get the symmetry plane.
            //////////////////////////

            SymmetryDescription symmetryDescription = m_pGeomExecutive.SymmetryDescription;

            //////////////////////////
            // Static Allocations
            //////////////////////////
            if (s_CUVP_sEdges == null)
            {
                // The four arrays are created together, so checking one of them is enough; sEdges2
                // is checked on its own.
                s_CUVP_sEdges = new IwTArray<IwSSEdge>();
                s_CUVP_sResultEdges = new IwTArray<IwSSEdge>();
                s_CUVP_transform = new IwTArray<IwAxis2Placement>();
                s_CUVP_face_transform = new IwTArray<IwAxis2Placement>();
            }
            if (s_CUVP_sEdges2 == null)
            {
                s_CUVP_sEdges2 = new IwTArray<IwSSEdge>();
            }

            // Produces the refined position in three stages. First it collects the edges around
            // the vertex, with mirror placements when the vertex lies on a symmetry plane. Next it
            // picks lower and upper sharpness masks and their weights. Then it applies the smooth,
            // crease or corner rule for each mask. Vertex sharpness is decayed afterwards. The
            // finally block empties the shared edge buffers on every exit, including the early
            // corner return.
            try
            {
                //////////////////////////
                // Local Work Variables
                //////////////////////////
                IwTArray<IwSSEdge> sEdges2 = s_CUVP_sEdges2;
                IwTArray<IwSSEdge> sEdges = s_CUVP_sEdges;
                IwTArray<IwSSEdge> sResultEdges = s_CUVP_sResultEdges;
                sResultEdges.ReSet();
                sEdges.ReSet();
                IwTArray<IwAxis2Placement> transform = s_CUVP_transform;
                // The transform buffers are not reset in the finally block, so they are emptied
                // here before anything is indexed from them.
                transform.ReSet();
                IwTArray<IwAxis2Placement> face_transform = s_CUVP_face_transform;
                face_transform.ReSet();

                /////////////////////////////////////////////////////////////
                // Corner Vertices should always remain corners, so simply
                // return its initial position.
                /////////////////////////////////////////////////////////////
                IwSSVertexAttr attr = vertex.m_pAttr;

                // attr is read without a null check, so every vertex reaching this method must
                // already carry an attribute. Corners keep their position and return before the
                // sharpness decay at the end.
                if (attr.VertexType == IwSSVertexType.Corner)
                {
                    return vertex.m_point;
                }

                // True when the vertex's control-mesh parent is a polygon face; such vertices skip
                // mask lookup, so both masks stay 0.
                bool isPartOfTvertex = vertex.ControlMeshParent is IwPolyFace;

                ////////////////////////////////
                // Get all of the edges
                ////////////////////////////////

                IwTArray<IwSSEdge> edges = null;

                // edges stays null unless the vertex is on a symmetry plane. The smooth rule below
                // uses that null to take its face corner from the topology instead of from this
                // list.
                IwSSEdge[] edgesDataArray = null;

                ////////////////////////////////
                // Reflections
                ////////////////////////////////
                IwAxis2Placement symmetryReflectZPlane = symmetryDescription.SymmetryPlane;

                // Each placement starts from the model's symmetry plane and gets a scale whose -1
                // components flip the matching axes. MirrorPoint applies it later to neighbours
                // that must be reflected.
                symmetryReflectZPlane.Scale =
                    new IwVector3d(1.0, 1.0, -1.0);           // Z plane (reflection across XY plane)

                IwAxis2Placement symmetryReflectXPlane = symmetryDescription.SymmetryPlane;

                symmetryReflectXPlane.Scale =
                    new IwVector3d(-1.0, 1.0, 1.0);           // X plane (reflection across YZ plane)

                IwAxis2Placement symmetryReflectYPlane = symmetryDescription.SymmetryPlane;

                symmetryReflectYPlane.Scale =
                    new IwVector3d(1.0, -1.0, 1.0);              // Y plane (reflection across ZX plane)

                IwAxis2Placement symmetryReflectXYPlane = symmetryDescription.SymmetryPlane;
                // The two-plane placements flip two axes at once, here x and z.
                symmetryReflectXYPlane.Scale =
                   new IwVector3d(-1.0, 1.0, -1.0);  // XY plane (rotational symmetry around Z axis)

                IwAxis2Placement symmetryReflectYZPlane = symmetryDescription.SymmetryPlane;

                symmetryReflectYZPlane.Scale =
                    new IwVector3d(1.0, -1.0, -1.0);  // YZ plane (rotational symmetry around X axis)

                IwAxis2Placement symmetryReflectXZPlane = symmetryDescription.SymmetryPlane;

                symmetryReflectXZPlane.Scale =
                    new IwVector3d(-1.0, -1.0, 1.0);  // XZ plane (rotational symmetry around Y axis)


                // Placement added wherever no reflection is wanted. MirrorPoint is only called on
                // entries whose IsIdentity is false.
                IwAxis2Placement identity = new IwAxis2Placement(false);

                ///////////////////////////
                // Set the transformations
                ///////////////////////////

                bool bUsingTransformation = false;

                // Symmetry case. Two pairs of parallel lists are built per outgoing edge.
                // edges/face_transform hold the face-corner edge once unreflected, plus once per
                // plane or plane pair the vertex lies on. sResultEdges/transform hold the edges
                // whose far points feed the edge term, each with its reflection. Within each pair
                // the entries must stay aligned, because the rule loop reads both lists by the
                // same index.
                if (attr.IsOnAnySymmetryPlane())
                {
                    bUsingTransformation = true;

                    vertex.GetEdgesStartingHere(s_CUVP_sEdges);

                    edges = new IwTArray<IwSSEdge>();

                    foreach (IwSSEdge startingEdge in s_CUVP_sEdges)
                    {
                        // Two counterclockwise steps around the starting edge's face. This edge's
                        // vertex supplies the face-corner term for this face and for each mirrored
                        // copy of it.
                        IwSSEdge edge = startingEdge.CCWE.CCWE;

                        edges.Add(edge);

                        // face_transform grows in lockstep with edges, so entry i reflects the
                        // corner at edges[i].
                        s_CUVP_face_transform.Add(identity);

                        ///////////////////////
                        // Z symmetry
                        ///////////////////////
                        if (attr.IsOnSymmetryPlane(IwSSVertexType.OnSymmetryPlaneZ))
                        {
                            // Example: a vertex on only the Z plane adds each corner twice, once
                            // as is and once reflected through z, so its mirrored faces count as
                            // neighbours.
                            edges.Add(edge);

                            s_CUVP_face_transform.Add(symmetryReflectZPlane);
                        }

                        if (attr.IsOnSymmetryPlane(IwSSVertexType.OnSymmetryPlaneX))
                        {
                            edges.Add(edge);

                            s_CUVP_face_transform.Add(symmetryReflectXPlane);
                        }

                        if (attr.IsOnSymmetryPlane(IwSSVertexType.OnSymmetryPlaneY))
                        {
                            edges.Add(edge);

                            s_CUVP_face_transform.Add(symmetryReflectYPlane);
                        }

                        // A vertex on both the Z and X planes also adds the corner with the
                        // x-and-z flip, giving four copies per face.
                        if (attr.IsOnSymmetryPlane(IwSSVertexType.OnSymmetryPlaneZ) &&
                            attr.IsOnSymmetryPlane(IwSSVertexType.OnSymmetryPlaneX))
                        {
                            edges.Add(edge);

                            s_CUVP_face_transform.Add(symmetryReflectXYPlane);
                        }

                        if (attr.IsOnSymmetryPlane(IwSSVertexType.OnSymmetryPlaneZ) &&
                            attr.IsOnSymmetryPlane(IwSSVertexType.OnSymmetryPlaneY))
                        {
                            edges.Add(edge);

                            s_CUVP_face_transform.Add(symmetryReflectYZPlane);
                        }

                        if (attr.IsOnSymmetryPlane(IwSSVertexType.OnSymmetryPlaneX) &&
                            attr.IsOnSymmetryPlane(IwSSVertexType.OnSymmetryPlaneY))
                        {
                            edges.Add(edge);

                            s_CUVP_face_transform.Add(symmetryReflectXZPlane);
                        }

                        // Edge-term list when the start vertex lies on both the Z and X planes.
                        // The edge is added unreflected. A clockwise neighbour without a mate is
                        // added with reflections chosen by the planes its start lies on. The
                        // starting edge is then repeated with reflections chosen by its end
                        // vertex. The continue below skips the single-plane blocks.
                        if (startingEdge.StartVertex.Attribute.IsOnSymmetryPlane(IwSSVertexType.OnSymmetryPlaneZ))
                        {
                            if (startingEdge.StartVertex.Attribute.IsOnSymmetryPlane(
                                IwSSVertexType.OnSymmetryPlaneX))
                            {
                                ///////////////////////
                                // 2 Symmetry Planes
                                ///////////////////////
                                sResultEdges.Add(startingEdge);

                                transform.Add(identity);

                                IwSSEdge cwEdge = startingEdge.m_CWE;

                                // A clockwise neighbour without a mate is an open boundary edge;
                                // its reflections supply the faces across the planes.
                                if (cwEdge.Mate == null)
                                {
                                    sResultEdges.Add(cwEdge);

                                    transform.Add(identity);

                                    // If the neighbour's start is on Z, it is added reflected
                                    // through x only. If its start is on X, it is added reflected
                                    // through z only. Otherwise it is added reflected through x,
                                    // through z and through both, giving three extra copies.
                                    if (cwEdge.StartVertex.Attribute.IsOnSymmetryPlane(
                                        IwSSVertexType.OnSymmetryPlaneZ))
                                    {
                                        sResultEdges.Add(cwEdge);

                                        transform.Add(symmetryReflectXPlane);
                                    }
                                    else if (cwEdge.StartVertex.Attribute.IsOnSymmetryPlane(
                                        IwSSVertexType.OnSymmetryPlaneX))
                                    {
                                        sResultEdges.Add(cwEdge);

                                        transform.Add(symmetryReflectZPlane);
                                    }
                                    else
                                    {
                                        sResultEdges.Add(cwEdge);

                                        transform.Add(symmetryReflectXPlane);

                                        sResultEdges.Add(cwEdge);

                                        transform.Add(symmetryReflectZPlane);

                                        sResultEdges.Add(cwEdge);

                                        transform.Add(symmetryReflectXYPlane);
                                    }
                                }

                                // The same choice is made for the starting edge, keyed on its end
                                // vertex.
                                if (startingEdge.EndVertex.Attribute.IsOnSymmetryPlane(
                                    IwSSVertexType.OnSymmetryPlaneZ))
                                {
                                    sResultEdges.Add(startingEdge);

                                    transform.Add(symmetryReflectXPlane);
                                }
                                else if (startingEdge.EndVertex.Attribute.IsOnSymmetryPlane(
                                    IwSSVertexType.OnSymmetryPlaneX))
                                {
                                    sResultEdges.Add(startingEdge);

                                    transform.Add(symmetryReflectZPlane);
                                }
                                else
                                {
                                    sResultEdges.Add(startingEdge);

                                    transform.Add(symmetryReflectXPlane);

                                    sResultEdges.Add(startingEdge);

                                    transform.Add(symmetryReflectZPlane);

                                    sResultEdges.Add(startingEdge);

                                    transform.Add(symmetryReflectXYPlane);
                                }

                                continue;
                            }
                        }

                        ///////////////////////
                        // Z-Symmetry Only
                        ///////////////////////
                        if (startingEdge.StartVertex.Attribute.IsOnSymmetryPlane(
                            IwSSVertexType.OnSymmetryPlaneZ))
                        {
                            // The edge leaves the Z plane. It is used both as is and reflected
                            // through z. A boundary clockwise neighbour is used as is when its
                            // start lies on the plane, and reflected otherwise.
                            if (!startingEdge.EndVertex.m_pAttr.IsOnSymmetryPlane(IwSSVertexType.OnSymmetryPlaneZ))
                            {
                                /////////////////////////////////////////////////////
                                // Flip for the other contributing face around
                                /////////////////////////////////////////////////////
                                IwSSEdge cwEdge = startingEdge.m_CWE;

                                if (cwEdge.m_mateEdge == null)
                                {
                                    if (cwEdge.StartVertex.m_pAttr.IsOnSymmetryPlane(
                                        IwSSVertexType.OnSymmetryPlaneZ))
                                    {
                                        sResultEdges.Add(cwEdge);

                                        transform.Add(identity);
                                    }
                                    else
                                    {
                                        sResultEdges.Add(cwEdge);

                                        transform.Add(symmetryReflectZPlane);
                                    }
                                }

                                sResultEdges.Add(startingEdge);

                                transform.Add(identity);

                                sResultEdges.Add(startingEdge);

                                transform.Add(symmetryReflectZPlane);
                            }
                            else
                            {
                                ///////////////////////////////////////////////////
                                // Just the mirrored version around the sym plane
                                ///////////////////////////////////////////////////
                                IwSSEdge cwEdge = startingEdge.m_CWE;

                                // The edge lies in the Z plane and is used once. A boundary
                                // clockwise neighbour is used once if it is itself a Z-plane edge;
                                // otherwise it is used once as is and once reflected.
                                if (cwEdge.m_mateEdge == null)
                                {
                                    if (cwEdge.Attribute.EdgeType == IwSSEdgeType.OnSymmetryPlaneZ)
                                    {
                                        sResultEdges.Add(cwEdge);

                                        transform.Add(identity);
                                    }
                                    else
                                    {
                                        sResultEdges.Add(cwEdge);

                                        transform.Add(identity);

                                        sResultEdges.Add(cwEdge);

                                        transform.Add(symmetryReflectZPlane);
                                    }
                                }

                                sResultEdges.Add(startingEdge);

                                transform.Add(identity);
                            }
                        }

                        ///////////////////////
                        // X-Symmetry Only
                        ///////////////////////
                        if (startingEdge.StartVertex.Attribute.IsOnSymmetryPlane(
                            IwSSVertexType.OnSymmetryPlaneX))
                        {
                            // X-plane handling follows the Z-plane block above, with x
                            // reflections. A start vertex on both the Z and X planes never reaches
                            // here because of the continue above.
                            if (!startingEdge.EndVertex.m_pAttr.IsOnSymmetryPlane(IwSSVertexType.OnSymmetryPlaneX))
                            {
                                //////////////////////////////////////////////////////////
                                // Flip for the other contributing face around
                                //////////////////////////////////////////////////////////
                                IwSSEdge cwEdge = startingEdge.m_CWE;

                                if (cwEdge.m_mateEdge == null)
                                {
                                    if (cwEdge.StartVertex.m_pAttr.IsOnSymmetryPlane(
                                        IwSSVertexType.OnSymmetryPlaneX))
                                    {
                                        sResultEdges.Add(cwEdge);

                                        transform.Add(identity);
                                    }
                                    else
                                    {
                                        sResultEdges.Add(cwEdge);

                                        transform.Add(symmetryReflectXPlane);
                                    }
                                }

                                sResultEdges.Add(startingEdge);

                                transform.Add(identity);

                                sResultEdges.Add(startingEdge);

                                transform.Add(symmetryReflectXPlane);
                            }
                            else
                            {
                                /////////////////////////////////////////////////////
                                // Just the mirrored version around the sym plane
                                /////////////////////////////////////////////////////
                                IwSSEdge cwEdge = startingEdge.m_CWE;

                                if (cwEdge.m_mateEdge == null)
                                {
                                    if (cwEdge.Attribute.EdgeType == IwSSEdgeType.OnSymmetryPlaneX)
                                    {
                                        sResultEdges.Add(cwEdge);

                                        transform.Add(identity);
                                    }
                                    else
                                    {
                                        sResultEdges.Add(cwEdge);

                                        transform.Add(identity);

                                        sResultEdges.Add(cwEdge);

                                        transform.Add(symmetryReflectXPlane);
                                    }
                                }

                                sResultEdges.Add(startingEdge);

                                transform.Add(identity);
                            }
                        }
                    }
                }
                else
                {
                    //////////////////////////////////////
                    // Not on a symmetry plane
                    //////////////////////////////////////
                    vertex.GetEdgesStartingHere(s_CUVP_sEdges);

                    // Not on a symmetry plane. sResultEdges gets each outgoing edge, plus that
                    // edge's clockwise neighbour whenever the neighbour has no mate, which
                    // supplies the second neighbour at an open border. transform stays empty, so
                    // nothing is mirrored later.
                    int count_end = s_CUVP_sEdges.Size;

                    IwSSEdge[] dataArray_end = s_CUVP_sEdges.DataArray;

                    s_CUVP_sResultEdges.ReSet();

                    for (int i = 0; i < count_end; i++)
                    {
                        IwSSEdge edge = dataArray_end[i];

                        s_CUVP_sResultEdges.Add(edge);

                        if (edge.m_CWE.m_mateEdge == null)
                        {
                            s_CUVP_sResultEdges.Add(edge.m_CWE);
                        }
                    }
                }

                //////////////////////////////////////////////////
                // Compute the subdivision rule result
                //////////////////////////////////////////////////

                s_CUVP_sEdges.ReSet();

                // The result list is copied into the freshly reset sEdges, whose data array is
                // then indexed directly. valence counts every entry, including mirrored and
                // boundary repeats.
                int nr = s_CUVP_sEdges.Append(s_CUVP_sResultEdges);

                int valence = s_CUVP_sEdges.Size;
                // num_edges keeps the true entry count for the loops, even after valence is
                // adjusted below.
                int num_edges = valence;
                edgesDataArray = s_CUVP_sEdges.DataArray;

                bool bTVertexCase = false;

                // A T-vertex with exactly three edges is treated as valence 4. The fourth
                // neighbour is later built from dEdge, while num_edges stays 3, so the loops visit
                // only real entries.
                if (vertex.m_pAttr.VertexType == IwSSVertexType.TVertex)
                {
                    if (num_edges == 3)
                    {
                        bTVertexCase = true;
                        valence++;
                    }
                }

                // multiplier is 1/valence²: valence 4 gives 1/16, and valence 3 gives 1/9.
                double multiplier = 1.0f / (valence * valence);

                ushort lowerMask = 0;
                ushort upperMask = 0;

                if (!isPartOfTvertex)
                {
                    // GetMask is asked once with false and once with true, giving the lower and
                    // upper masks. Identical masks mean a single pass below.
                    lowerMask = vertex.GetMask(false, edgesDataArray, num_edges, bUsingTransformation);
                    upperMask = vertex.GetMask(true, edgesDataArray, num_edges, bUsingTransformation);
                }

                /////////////////////////////////////////
                // If there is a different interpretation
                // due to local lowering of the sharpness
                /////////////////////////////////////////
                double lowerContribution;
                double upperContribution;

                int upperLowerCount;

                // Differing masks mean the sharpness lies between two rules. GetFractionalMask
                // gives the weight of the lower rule, and the upper rule takes the rest, for
                // example 0.3 and 0.7. The loop below runs both rules and sums them with those
                // weights.
                if (lowerMask != upperMask)
                {
                    /////////////////////////////////
                    // Compute fractional weightings
                    //              f_i_plus   =>        upper
                    //              f_i        =>        lower
                    /////////////////////////////////
                    lowerContribution = vertex.GetFractionalMask(edgesDataArray, num_edges);

                    upperContribution = 1.0 - lowerContribution;

                    upperLowerCount = 2;
                }
                else
                {
                    // Equal masks: the lower mask alone carries full weight, and the loop runs
                    // once.
                    lowerContribution = 1.0;
                    upperContribution = 0.0;

                    upperLowerCount = 1;
                }

                IwVector3d value = new IwVector3d(0, 0, 0);
                IwVector3d vertexPoint = vertex.m_point;

                double x = vertexPoint.x;
                double y = vertexPoint.y;
                double z = vertexPoint.z;

                // dEdge is set by the smooth rule only for a three-edge T-vertex, and is read once
                // the edge loop finishes.
                IwSSEdge dEdge = null;

                // Pass 0 applies the lower mask, and pass 1 (only when the masks differ) applies
                // the upper one. isOnUpperMask lets the crease rule query edge sharpness at the
                // matching level.
                for (int count = 0; count < upperLowerCount; count++)
                {
                    double xSum = 0.0;
                    double ySum = 0.0;
                    double zSum = 0.0;

                    ushort currentMask = lowerMask;

                    double maskContribution = lowerContribution;

                    bool isOnUpperMask = false;

                    if (count == 1)
                    {
                        currentMask = upperMask;

                        maskContribution = upperContribution;

                        isOnUpperMask = true;
                    }

                    // areaNorm folds the mask weight into 1/valence², and every smooth-rule term
                    // below is scaled by it, so that rule's weights sum to maskContribution.
                    double areaNorm = maskContribution * multiplier;

                    // The 16-bit mask is read as a VertexSharpnessMask to choose the rule.
                    VertexSharpnessMask sharpnessMask = (VertexSharpnessMask)currentMask;

                    switch (sharpnessMask)
                    {
                        // Smooth and dart vertices share one rule. Worked at valence 4 and full
                        // weight (areaNorm 1/16): the first term gives the vertex 8/16. Each of
                        // the four edge terms 2E - P gives its neighbour 2/16 and takes 1/16 from
                        // the vertex. Each face corner adds 1/16. The result is vertex 4/16,
                        // neighbours 2/16 each and corners 1/16 each, summing to 1.
                        case VertexSharpnessMask.k_Smooth:
                        case VertexSharpnessMask.k_Dart:
                            xSum += vertexPoint.x * areaNorm * valence * (valence - 2);
                            ySum += vertexPoint.y * areaNorm * valence * (valence - 2);
                            zSum += vertexPoint.z * areaNorm * valence * (valence - 2);

                            for (int i = 0; i < num_edges; i++)
                            {
                                IwSSEdge thisEdge = edgesDataArray[i];

                                IwSSFace thisFace = thisEdge.m_pFace;

                                // Faces typed TVertexFace adjust the edge. For a three-edge
                                // T-vertex the clockwise edge is remembered as dEdge. When the
                                // CCWVector directions of this edge and its counterclockwise
                                // successor are within one degree of each other, the successor is
                                // used instead.
                                if (thisFace.m_pAttr.m_eFaceType == IwSSFaceType.TVertexFace)
                                {
                                    if (bTVertexCase && thisFace.m_pAttr.m_eFaceType == IwSSFaceType.TVertexFace)
                                    {
                                        dEdge = thisEdge.m_CWE;
                                    }
                                    ///////////////////////////////////////////
                                    // Check for angles
                                    ///////////////////////////////////////////
                                    IwSSEdge ccwEdge = thisEdge.CCWE;

                                    IwVector3d vEdge1 = thisEdge.CCWVector;
                                    IwVector3d vEdge2 = ccwEdge.CCWVector;

                                    double angle = vEdge1.AngleBetweenInDegrees(vEdge2);

                                    if (angle < 1.0)
                                    {
                                        thisEdge = ccwEdge;
                                    }
                                }
                                else
                                {

                                    IwSSEdge ccwEdge = thisEdge.CCWE;

                                    // On other faces, if the next vertex is a T-vertex with
                                    // exactly three starting edges, and this edge's mate lies in a
                                    // TVertexFace, the edge is swapped for the mate of the mate's
                                    // clockwise neighbour when that exists.
                                    if (ccwEdge.StartVertex.m_pAttr.VertexType == IwSSVertexType.TVertex)
                                    {
                                        ccwEdge.StartVertex.GetEdgesStartingHere(s_CUVP_sEdges2);

                                        if (s_CUVP_sEdges2.Size == 3)
                                        {
                                            IwSSEdge mateEdge = thisEdge.m_mateEdge;

                                            if (mateEdge != null &&
                                                mateEdge.m_pFace.m_pAttr.m_eFaceType == IwSSFaceType.TVertexFace)
                                            {
                                                IwSSEdge cwEdge = mateEdge.m_CWE;

                                                if (cwEdge.m_mateEdge != null)
                                                {
                                                    thisEdge = cwEdge.m_mateEdge;
                                                }
                                            }
                                        }
                                    }
                                }
                                ////////////////////////////////////////
                                // Compute Edge Point Weighting
                                ////////////////////////////////////////
                                IwVector3d point = thisEdge.m_CCWE.m_vertex.m_point;

                                // By default the neighbour is the vertex of the next
                                // counterclockwise edge, and the face corner comes two steps on.
                                // When the edge's own vertex is not this vertex (for example a
                                // boundary clockwise neighbour), the edge's own vertex is the
                                // neighbour, and the clockwise edge gives the corner.
                                IwSSEdge edge = thisEdge.m_CCWE.m_CCWE;

                                if (thisEdge.m_vertex != vertex)
                                {
                                    point = thisEdge.m_vertex.m_point;
                                    edge = thisEdge.m_CWE;
                                }

                                // transform is empty outside the symmetry case; otherwise entry i
                                // holds the reflection for this entry's neighbour.
                                if (transform.Size > 0)
                                {
                                    IwAxis2Placement t = transform[i];

                                    if (!t.IsIdentity)
                                    {
                                        t = transform[i];
                                        point = t.MirrorPoint(point);
                                    }
                                }

                                /////////////////////////////////////////////////
                                // Reflect across edge to compute tri-strip
                                /////////////////////////////////////////////////
                                xSum += areaNorm * (2.0f * point.x - x);
                                // The edge term uses the vertex reflected across the neighbour, 2E
                                // - P, rather than E alone. Example: P = (0,0,0) and E = (1,0,0)
                                // adds (2,0,0)·areaNorm.
                                ySum += areaNorm * (2.0f * point.y - y);
                                zSum += areaNorm * (2.0f * point.z - z);

                                // In the symmetry case the face corner comes from the prebuilt
                                // list instead. Entries past the list's end skip the corner term
                                // but keep the edge term already added.
                                if (edges != null)
                                {
                                    if (i >= edges.Size)
                                    {
                                        continue;
                                    }

                                    edge = edges[i];
                                }

                                /////////////////////////////////////////////////
                                // Contribution for interior quads and tris
                                /////////////////////////////////////////////////
                                IwVector3d newVertex = edge.m_vertex.m_point;

                                // face_transform always refers to the per-thread buffer here, so
                                // only its size decides whether entry i is mirrored.
                                if (face_transform != null)
                                {
                                    if (face_transform.Size > 0)
                                    {
                                        if (!face_transform[i].IsIdentity)
                                        {
                                            newVertex =
                                                face_transform[i].MirrorPoint(newVertex);
                                        }
                                    }
                                }

                                xSum += newVertex.x * areaNorm;
                                ySum += newVertex.y * areaNorm;
                                zSum += newVertex.z * areaNorm;
                            }

                            value.x += xSum;
                            value.y += ySum;
                            value.z += zSum;

                            // For a three-edge T-vertex, the fourth edge and corner terms come
                            // from dEdge's face. The midpoint M of the edge two clockwise steps on
                            // acts as the neighbour, entering as 2M - P, and that edge's end point
                            // acts as the corner. At valence 4 this takes 1/16 from the vertex and
                            // gives M 2/16 and the end point 1/16.
                            if (dEdge != null)
                            {
                                IwSSEdge n = dEdge.m_CWE.m_CWE;

                                IwVector3d midPoint = (n.StartPoint + n.EndPoint) / 2.0;

                                value += areaNorm * ((2.0 * midPoint) - vertexPoint);
                                value += areaNorm * n.EndPoint;
                            }

                            break;
                        // Crease rule: the vertex keeps 0.75, and each qualifying neighbour E adds
                        // 0.125(2E - P). With exactly two qualifying neighbours A and B, this nets
                        // 0.5P + 0.25A + 0.25B.
                        case VertexSharpnessMask.k_Crease:
                            value += vertexPoint * maskContribution * 0.75;

                            for (int i = 0; i < num_edges; i++)
                            {
                                IwSSEdge thisEdge = edgesDataArray[i];

                                
                                // A mateless edge that is not on a symmetry plane always
                                // contributes and then skips the sharpness tests. A mateless edge
                                // on a symmetry plane falls through to those tests like any other
                                // edge.
                                if (thisEdge.Mate == null) // we set symmetric edge creases already
                                {
                                    bool hadSym = false;

                                    if (!thisEdge.Attribute.IsOnSymmetryPlane())
                                    {
                                        IwVector3d point = thisEdge.EndPoint;

                                        if (thisEdge.m_vertex != vertex)
                                            point = thisEdge.m_vertex.m_point;

                                        if (transform.Size > 0)
                                        {
                                            IwAxis2Placement t = transform[i];

                                            if (!t.IsIdentity)
                                            {
                                                t = transform[i];
                                                point = t.MirrorPoint(point);
                                            }
                                        }

                                        IwVector3d rVertex = point - vertexPoint;
                                        IwVector3d newPoint = vertexPoint + 2.0 * rVertex;

                                        // Example at full weight: P = (0,0,0) and E = (0,1,0) give
                                        // newPoint (0,2,0), which adds (0,0.25,0).
                                        value += newPoint * maskContribution * 0.125;

                                        hadSym = true;
                                    }

                                    if (hadSym)
                                    {
                                        continue;
                                    }
                                }

                                IwVector3d point2 = thisEdge.EndPoint;

                                if (thisEdge.m_vertex != vertex)
                                    point2 = thisEdge.m_vertex.m_point;

                                if (transform.Size > 0)
                                {
                                    IwAxis2Placement t = transform[i];

                                    if (!t.IsIdentity)
                                    {
                                        t = transform[i];
                                        point2 = t.MirrorPoint(point2);
                                    }
                                }

                                // A sharp, non-lamina edge on a symmetry plane contributes and
                                // stops here. Otherwise an edge contributes only if it is sharp at
                                // this pass's level and not on a symmetry plane. A symmetry-plane
                                // edge that fails the first test therefore adds nothing.
                                if (thisEdge.IsSharpButNotLamina(isOnUpperMask))
                                {
                                    if (thisEdge.Attribute.IsOnSymmetryPlane())
                                    {
                                        IwVector3d rVertex = point2 - vertexPoint;
                                        IwVector3d newPoint = vertexPoint + 2.0 * rVertex;

                                        value += newPoint * maskContribution * 0.125;

                                        continue;
                                    }
                                }

                                if (thisEdge.IsSharp(isOnUpperMask))
                                {
                                    if (!thisEdge.Attribute.IsOnSymmetryPlane())
                                    {
                                        IwVector3d rVertex = point2 - vertexPoint;
                                        IwVector3d newPoint = vertexPoint + 2.0 * rVertex;

                                        value += newPoint * maskContribution * 0.125;
                                    }
                                }
                            }
                            break;
                        // The corner mask, and any mask not listed, keep the vertex at its own
                        // point for this pass's weight.
                        case VertexSharpnessMask.k_Corner:
                            value += vertex.m_point * maskContribution;
                            break;
                        default:
                            value += vertex.m_point * maskContribution; // corner
                            break;
                    }
                }

                // The flag uses the adjusted valence, so a three-edge T-vertex is not marked
                // extraordinary. This method only ever sets the flag, never clears it.
                if (valence != 4)
                {
                    vertex.extraordinary = true;
                }

                // Sharpness decays by one unit per refinement, after this step's position has
                // already used it. A value of 10 or more is pinned at 10 and never decays. For
                // example, 2.5 becomes 1.5, 0.4 becomes 0, and zero or negative values are set to
                // 0.
                double sharpness = vertex.sharpness;

                if (sharpness >= 10.0)
                {
                    vertex.sharpness = 10.0;
                }
                else if (sharpness > 0.0f)
                {
                    sharpness -= 1.0;

                    if (sharpness < 0.0f)
                    {
                        sharpness = 0.0;
                    }

                    vertex.sharpness = sharpness;
                }
                else
                {
                    vertex.sharpness = 0.0;
                }

                return value;
            }
            finally
            {
                // Reset only by this level of aggregation

                s_CUVP_sEdges.ReSet();
                // Clearing on exit leaves the shared edge buffers empty for the next call on this
                // thread, however this call ended.
                s_CUVP_sEdges2.ReSet();
                s_CUVP_sResultEdges.ReSet();
            }
        }

        /// <summary>
        /// Assigns the vertex attribute
        /// </summary>
        /// <param name="vertex">The vertex to assigne the new attribute for</param>
        /// <param name="newAttribute">The new attribute</param>
        public void AssignVertexAttribute(IwSSVertex vertex, IwSSVertexAttr newAttribute)
        {
            /////////////////////////////////
            // Attribute is not assigned yet
            /////////////////////////////////
            if (vertex.Attribute == null)
            {
                // Applies a priority order in which later steps can overwrite earlier ones. An
                // unset vertex takes the new attribute. Symmetry attributes always win and then
                // lock the vertex against non-symmetry ones. Interior defaults yield to anything.
                // Dart, crease, planar-boundary, corner and T-vertex attributes overwrite any
                // remaining non-symmetry attribute. Other new attributes, such as the tri-quad
                // boundary one, only land on unset or interior vertices. Comparisons use ==
                // against the shared default instances set up in the constructor.
                vertex.Attribute = newAttribute;
            }

            ///////////////////////////////
            // Symmetry gets first priority
            ///////////////////////////////
            if (newAttribute.IsOnAnySymmetryPlane())
            {
                vertex.Attribute = newAttribute;
            }

            // Once the vertex holds a symmetry attribute the method returns here, so only another
            // symmetry attribute, already assigned above, can replace it. Example: a Z-plane
            // vertex offered CornerVertexAttribute stays on the Z plane.
            if (vertex.Attribute.IsOnAnySymmetryPlane())
            {
                if (newAttribute.IsOnAnySymmetryPlane())
                {
                    vertex.Attribute = newAttribute;
                }

                return;
            }

            //////////////////////////////////////
            // Fill/Transition Vertex
            //////////////////////////////////////
            if (vertex.Attribute == IwSSEvaluator.InteriorQuadVertexAttribute)
            {
                // Interior defaults give way to any new attribute. Example: an interior quad
                // vertex offered TriQuadBoundaryVertexAttribute takes it, while a crease vertex
                // offered the same attribute keeps its crease.
                vertex.Attribute = newAttribute;
            }

            if (vertex.Attribute == IwSSEvaluator.InteriorTriVertexAttribute)
            {
                vertex.Attribute = newAttribute;
            }

            //////////////////////////////////////
            // Dart and Crease and Planar Boundary Vertex
            //////////////////////////////////////
            if (newAttribute == IwSSEvaluator.DartVertexAttribute ||
                newAttribute == IwSSEvaluator.CreaseVertexAttribute ||
                newAttribute == IwSSEvaluator.PlanarBoundaryVertexAttribute)
            {
                // Only one of these checks can match, since each compares newAttribute with a
                // different instance. Example: a planar-boundary vertex offered the dart attribute
                // becomes a dart. A corner offered the dart attribute also becomes a dart, because
                // corners are not protected.
                vertex.Attribute = newAttribute;
            }

            /////////////////////////////////
            // Corner Vertex
            /////////////////////////////////
            if (newAttribute == IwSSEvaluator.CornerVertexAttribute)
            {
                vertex.Attribute = newAttribute;
            }

            //////////////////////////////////////
            // T_Vertex voerride all attributes but the symmetry
            //////////////////////////////////////
            if (newAttribute == IwSSEvaluator.TVertexAttribute)
            {
                // The T-vertex attribute overrides any non-symmetry attribute.
                vertex.Attribute = newAttribute;
            }
        }

        /// <summary>
        /// Labels a mesh in three passes whose order matters. Faces get types first, because the
        /// edge pass reads the types of both faces beside each edge. Edges and their start vertices
        /// are then tagged for creases, symmetry planes, boundaries and T-vertices. A last pass
        /// over every vertex of brep sets vertex sharpness. aOptComputationalFaces selects faces
        /// that get the ComputationOnly variants, and it requires pOptBrep.
        /// </summary>
        public override void SetupDefaultAttributes(IwSSBrep brep, IwTArray<IwSSFace> crFaces,
            IwPolyBrep pOptBrep = null, IwTArray<IwPolyFace> aOptComputationalFaces = null)
        {
            bool isUsingComputationalFaces = false;

            HashSet<IwPolyFace> computationalFaces = new HashSet<IwPolyFace>();

            // Computational faces go into a hash set for constant-time lookup in the face loop.
            // Each must belong to pOptBrep, otherwise an assertion fails. Duplicates are harmless,
            // since the set keeps one entry.
            if (aOptComputationalFaces != null)
            {
                isUsingComputationalFaces = true;

                IwAssert.IsTrue(pOptBrep != null);

                int count = aOptComputationalFaces.Size;

                IwPolyFace[] face_array = aOptComputationalFaces.DataArray;

                for (int ii = 0; ii < count; ii++)
                {
                    IwPolyFace polyFace = face_array[ii];

                    if (pOptBrep != polyFace.PolyBrep)
                    {
                        IwAssert.Fails();
                    }

                    bool bAddSucceeded = computationalFaces.Add(polyFace);
                }
            }

            /////////////////////////////////////////
            // Setup the face attributes
            /////////////////////////////////////////
            IwTArray<IwSSEdge> edges = new IwTArray<IwSSEdge>();

            // Face pass: every face in crFaces gets a face attribute before any edge is examined.
            for (int count = 0; count < crFaces.Size; count++)
            {
                IwSSFace sFace = crFaces[count];
                // The control-mesh parent is cast to IwPolyFace and later dereferenced for
                // FindAttribute, so each face in crFaces needs a polygon-face parent.
                IwPolyFace face = sFace.ControlMeshParent as IwPolyFace;
                bool isComputational = false;
                if (isUsingComputationalFaces)
                {
                    if (computationalFaces.Contains(face))
                    {
                        isComputational = true;
                    }
                }

                sFace.GetSSEdges(edges);

                ///////////////////////////////////
                // default vertex attributes for control mesh:
                // (which may change but default ones say to 
                // always assume the original mesh is mental ray
                // compatible).
                ///////////////////////////////////
                if (edges.Size > 4)
                {
                    // Side count picks the type: four sides give a quad, and every other count,
                    // including triangles, gives the N-sided type. A listed computational face
                    // swaps in the ComputationOnly twin.
                    sFace.Attribute = NSidedFaceAttribute;

                    if (isComputational)
                        sFace.Attribute = NSidedFaceComputationalAttribute;
                }
                else if (edges.Size == 4)
                {
                    sFace.Attribute = QuadFaceAttribute;
                    if (isComputational)
                        sFace.Attribute = QuadFaceComputationalAttribute;
                }
                else
                {
                    sFace.Attribute = NSidedFaceAttribute;
                    if (isComputational)
                        sFace.Attribute = NSidedFaceComputationalAttribute;
                }

                // An attribute found under id 323 of type FaceSubDAttr overrides the side-count
                // choice. Planar style gives the planar face type, with no computational twin, and
                // TriDominant gives the triangle type.
                FaceSubDAttr subDAttr = face.FindAttribute(323) as FaceSubDAttr;

                if (subDAttr != null)
                {
                    if (subDAttr.Style == FaceSubDStyle.Planar)
                    {
                        sFace.Attribute = IwSSEvaluator.PlanarFaceAttribute;
                    }

                    if (subDAttr.Style == FaceSubDStyle.TriDominant)
                    {
                        sFace.Attribute = IwSSEvaluator.TriFaceAttribute;
                        if (isComputational)
                            sFace.Attribute = IwSSEvaluator.TriFaceComputationalAttribute;
                    }
                }
            }

            // Buffers reused through the edge pass. faces and edges1 are refilled by each poly
            // query. verticesInCreaseRegion and previousSet collect the vertices tagged on the Z
            // plane and on the X plane, so later plane checks can pick combined attributes.
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();

            IwTArray<IwPolyEdge> edges1 = new IwTArray<IwPolyEdge>();

            HashSet<IwSSVertex> previousSet = new HashSet<IwSSVertex>();
            HashSet<IwSSVertex> currentSet = new HashSet<IwSSVertex>();
            HashSet<IwSSVertex> verticesInCreaseRegion = new HashSet<IwSSVertex>();
            /////////////////////////////////////////
            // Setup the edge attributes
            /////////////////////////////////////////
            for (int count = 0; count < crFaces.Size; count++)
            {
                IwSSFace face = crFaces[count];
                bool isTVertex = false;

                // isTVertex is true only for faces whose type is TVertexFace; it enables the
                // T-vertex test at the end of this edge's handling.
                if (face.Attribute.m_eFaceType == IwSSFaceType.TVertexFace)
                {
                    isTVertex = true;
                }

                face.GetSSEdges(edges);

                for (int i = 0; i < edges.Size; i++)
                {
                    IwSSEdge edge = edges[i];
                    IwPolyEdge polyEdge = edge.ControlMeshParent as IwPolyEdge;

                    // Edges without a polygon-edge parent get a warning and no attribute from this
                    // pass, not even the interior default.
                    if (polyEdge == null)
                    {
                        IwAssert.Warning("null parent poly edge of ss level edge");

                        continue;
                    }

                    IwPolyEdge radial = polyEdge.Radial;

                    //////////////////////////////////
                    // Default: interior
                    //////////////////////////////////
                    edge.Attribute = IwSSEvaluator.InteriorQuadEdgeAttribute;

                    bool isCrease = false;

                    double creaseSharpness = 0;

                    bool isHalfCrease = false;

                    // The edge counts as a crease if its poly edge or the radial poly edge reports
                    // one. When both do, the radial's sharpness is the one kept.
                    if (polyEdge != null)
                    {
                        if (polyEdge.IsSubDCrease(out creaseSharpness))
                        {
                            isCrease = true;
                        }
                    }
                    if (radial != null)
                    {
                        if (radial.IsSubDCrease(out creaseSharpness))
                        {
                            isCrease = true;
                        }
                    }

                    // A strength below 100 turns a crease into a half crease, so from here on
                    // isCrease means full strength (100 or more) only.
                    if (isCrease)
                    {
                        if (creaseSharpness < 100.0)
                        {
                            isHalfCrease = true;
                            isCrease = false;
                        }
                    }

                    // Sharpness is the strength divided by IwSSExec.CreaseSubdivisionInterval,
                    // except that exactly 100 maps to 10, which ComputeUpdatedVertexPoint never
                    // decays. It is stored on the edge only for creases and half creases.
                    double fCreaseSharpness = creaseSharpness / IwSSExec.CreaseSubdivisionInterval;

                    if (creaseSharpness == 100.0)
                    {
                        fCreaseSharpness = 10.0;
                    }

                    if (isCrease || isHalfCrease)
                    {
                        edge.sharpness = fCreaseSharpness;
                    }

                    bool hadSymmetry = false;

                    // The planes are checked in turn, Z, X, then Y, using the poly vertices' own
                    // plane flags.
                    bool edge_start_on_z_plane = polyEdge.StartVertex.IsOnSymmetryZPlane;
                    bool edge_end_on_z_plane = polyEdge.EndVertex.IsOnSymmetryZPlane;

                    // Plane membership counts only on lamina poly edges. On any other edge, both
                    // ends are treated as off the Z plane, whatever the poly vertices report.
                    if (edge_start_on_z_plane || edge_end_on_z_plane)
                    {
                        if (!polyEdge.IsLamina())
                        {
                            edge_start_on_z_plane = false;
                            edge_end_on_z_plane = false;
                        }
                    }
                    // Vertices placed on the Z plane are recorded in verticesInCreaseRegion, which
                    // the X and Y checks read to choose two- and three-plane attributes. Add
                    // returns false for repeats, and that result is ignored.
                    if (edge_start_on_z_plane)
                    {
                        AssignVertexAttribute(edge.StartVertex, IwSSEvaluator.MirrorPlaneZVertexAttribute);

                        bool insertZstart = verticesInCreaseRegion.Add(edge.StartVertex);
                    }
                    if (edge_end_on_z_plane)
                    {
                        AssignVertexAttribute(edge.EndVertex, IwSSEvaluator.MirrorPlaneZVertexAttribute);

                        bool insertZend = verticesInCreaseRegion.Add(edge.EndVertex);
                    }

                    // The edge itself becomes a mirror edge only when both ends lie on the plane.
                    // hadSymmetry then skips the boundary and interior classification below.
                    if (edge_start_on_z_plane && edge_end_on_z_plane)
                    {
                        edge.Attribute = IwSSEvaluator.MirrorPlaneZEdgeAttribute;

                        hadSymmetry = true;
                    }

                    bool edge_start_on_x_plane = polyEdge.StartVertex.IsOnSymmetryXPlane;
                    bool edge_end_on_x_plane = polyEdge.EndVertex.IsOnSymmetryXPlane;

                    if (edge_start_on_x_plane || edge_end_on_x_plane)
                    {
                        if (!polyEdge.IsLamina())
                        {
                            edge_start_on_x_plane = false;
                            edge_end_on_x_plane = false;
                        }
                    }
                    // A vertex already recorded on the Z plane gets the combined XZ attribute
                    // instead of plain X. Every X-plane vertex is recorded in previousSet for the
                    // Y check.
                    if (edge_start_on_x_plane)
                    {
                        if (!verticesInCreaseRegion.Contains(edge.StartVertex))
                        {
                            AssignVertexAttribute(edge.StartVertex, IwSSEvaluator.MirrorPlaneXVertexAttribute);
                        }
                        else
                        {
                            AssignVertexAttribute(edge.StartVertex, IwSSEvaluator.MirrorPlaneXZVertexAttribute);
                        }

                        bool insertZstart = previousSet.Add(edge.StartVertex);
                    }
                    if (edge_end_on_x_plane)
                    {
                        if (!verticesInCreaseRegion.Contains(edge.EndVertex))
                        {
                            AssignVertexAttribute(edge.EndVertex, IwSSEvaluator.MirrorPlaneXVertexAttribute);
                        }
                        else
                        {
                            AssignVertexAttribute(edge.EndVertex, IwSSEvaluator.MirrorPlaneXZVertexAttribute);
                        }

                        bool insertZend = previousSet.Add(edge.EndVertex);
                    }

                    if (edge_start_on_x_plane && edge_end_on_x_plane)
                    {
                        edge.Attribute = IwSSEvaluator.MirrorPlaneXEdgeAttribute;

                        hadSymmetry = true;
                    }

                    bool edge_start_on_y_plane = polyEdge.StartVertex.IsOnSymmetryYPlane;
                    bool edge_end_on_y_plane = polyEdge.EndVertex.IsOnSymmetryYPlane;

                    if (edge_start_on_y_plane || edge_end_on_y_plane)
                    {
                        if (!polyEdge.IsLamina())
                        {
                            edge_start_on_y_plane = false;
                            edge_end_on_y_plane = false;
                        }
                    }
                    // Y-plane vertices choose among the Y, XY, YZ and XYZ attributes by their
                    // membership in previousSet and verticesInCreaseRegion, as the branches below
                    // spell out. AssignVertexAttribute lets a symmetry attribute replace another,
                    // so the last plane assignment made for a vertex stands.
                    if (edge_start_on_y_plane)
                    {
                        if (!previousSet.Contains(edge.StartVertex))
                        {
                            if (!verticesInCreaseRegion.Contains(edge.StartVertex))
                            {
                                AssignVertexAttribute(edge.StartVertex, IwSSEvaluator.MirrorPlaneYVertexAttribute);
                            }
                            else
                            {
                                AssignVertexAttribute(edge.StartVertex, IwSSEvaluator.MirrorPlaneXYVertexAttribute);
                            }
                        }
                        else
                        {
                            if (!verticesInCreaseRegion.Contains(edge.StartVertex))
                            {
                                AssignVertexAttribute(edge.StartVertex, IwSSEvaluator.MirrorPlaneXYVertexAttribute);
                            }
                            else
                            {
                                AssignVertexAttribute(edge.StartVertex, IwSSEvaluator.MirrorPlaneXYZVertexAttribute);
                            }
                        }

                    }
                    if (edge_end_on_y_plane)
                    {
                        if (!previousSet.Contains(edge.StartVertex))
                        {
                            if (!verticesInCreaseRegion.Contains(edge.EndVertex))
                            {
                                AssignVertexAttribute(edge.EndVertex, IwSSEvaluator.MirrorPlaneYVertexAttribute);
                            }
                            else
                            {
                                AssignVertexAttribute(edge.EndVertex, IwSSEvaluator.MirrorPlaneYZVertexAttribute);
                            }
                        }
                        else
                        {
                            if (!verticesInCreaseRegion.Contains(edge.EndVertex))
                            {
                                AssignVertexAttribute(edge.EndVertex, IwSSEvaluator.MirrorPlaneXYVertexAttribute);
                            }
                            else
                            {
                                AssignVertexAttribute(edge.EndVertex, IwSSEvaluator.MirrorPlaneXYZVertexAttribute);
                            }
                        }
                    }

                    if (edge_start_on_y_plane && edge_end_on_y_plane)
                    {
                        edge.Attribute = IwSSEvaluator.MirrorPlaneYEdgeAttribute;

                        hadSymmetry = true;
                    }

                    // Edges on no symmetry plane are classified through their start vertex only.
                    if (!hadSymmetry)
                    {
                        IwSSVertex vertex = edge.StartVertex;

                        // Open edges (no mate), creases and half creases are all treated as planar
                        // boundaries, and their start vertex is offered the planar-boundary
                        // attribute.
                        if (edge.Mate == null || isCrease || isHalfCrease)
                        {
                            edge.Attribute = IwSSEvaluator.PlanarBoundaryAttribute;

                            AssignVertexAttribute(vertex, IwSSEvaluator.PlanarBoundaryVertexAttribute);

                            // A half crease is handed to SetBoundaryEdges with its raw strength,
                            // which is below 100 here. That call builds fresh boundary attributes
                            // carrying this strength for this edge and its mate.
                            if (isHalfCrease)
                            {
                                IwTArray<IwSSEdge> creaseEdges = new IwTArray<IwSSEdge>();
                                creaseEdges.Add(edge);
                                SetBoundaryEdges(creaseEdges, creaseSharpness);
                            }

                            // Counts the full-strength creases (100 or more) among the parent
                            // vertex's starting poly edges; an edge's radial is checked only when
                            // the edge itself reports no crease. One such crease makes the vertex
                            // a dart. Three creases, or a parent marked IsSubDCorner, make it a
                            // corner, which is assigned last and so wins over dart.
                            IwPolyVertex pParentVertex = vertex.ControlMeshParent as IwPolyVertex;

                            if (pParentVertex != null)
                            {
                                pParentVertex.GetStartingPolyEdges(edges1);

                                int iCreaseCountHACK = 0;

                                foreach (IwPolyEdge pPolyEdge in edges1)
                                {
                                    if (pPolyEdge.IsSubDCrease(out creaseSharpness))
                                    {
                                        if (creaseSharpness >= 100)
                                        {
                                            iCreaseCountHACK++;
                                        }
                                        continue;
                                    }
                                    IwPolyEdge pRadial = pPolyEdge.Radial;

                                    if (pRadial != null)
                                        if (pRadial.IsSubDCrease(out creaseSharpness) && creaseSharpness >= 100)
                                        {
                                            iCreaseCountHACK++;
                                        }
                                }

                                if (iCreaseCountHACK == 1)
                                {
                                    AssignVertexAttribute(vertex, IwSSEvaluator.DartVertexAttribute);
                                }

                                if (iCreaseCountHACK == 3 || pParentVertex.IsSubDCorner)
                                {
                                    AssignVertexAttribute(vertex, IwSSEvaluator.CornerVertexAttribute);
                                }
                            }
                        }
                        else
                        {
                            IwSSFace mateFace = edge.Mate.m_pFace;

                            if (mateFace != null)
                            {
                                IwSSFaceType faceType1 = face.m_pAttr.m_eFaceType;
                                IwSSFaceType faceType2 = mateFace.m_pAttr.m_eFaceType;

                                // An interior default on the start vertex is cleared first, so the
                                // face-type pair of the edge being visited now decides the
                                // interior attribute afresh.
                                if (vertex.Attribute == IwSSEvaluator.InteriorQuadVertexAttribute ||
                                    vertex.Attribute == IwSSEvaluator.InteriorTriVertexAttribute)
                                {
                                    vertex.Attribute = null;
                                }

                                // Face-type pairs: quad-quad and tri-tri keep interior attributes.
                                // A planar face on either side makes a planar boundary; this is
                                // checked before N-sided, so planar plus N-sided is planar.
                                // Otherwise an N-sided face counts as interior quad. Any other
                                // mix, such as quad with tri, marks a tri-quad boundary on both
                                // ends.
                                if (faceType1 == IwSSFaceType.Quad && faceType2 == IwSSFaceType.Quad)
                                {
                                    edge.Attribute = IwSSEvaluator.InteriorQuadEdgeAttribute;

                                    AssignVertexAttribute(vertex, IwSSEvaluator.InteriorQuadVertexAttribute);
                                }
                                else if (faceType1 == IwSSFaceType.Tri && faceType2 == IwSSFaceType.Tri)
                                {
                                    edge.Attribute = IwSSEvaluator.InteriorTriEdgeAttribute;

                                    AssignVertexAttribute(vertex, IwSSEvaluator.InteriorTriVertexAttribute);
                                }
                                else if (faceType1 == IwSSFaceType.Planar || faceType2 == IwSSFaceType.Planar)
                                {
                                    edge.Attribute = IwSSEvaluator.PlanarBoundaryAttribute;

                                    AssignVertexAttribute(vertex, IwSSEvaluator.PlanarBoundaryVertexAttribute);

                                    AssignVertexAttribute(edge.EndVertex,
                                        IwSSEvaluator.PlanarBoundaryVertexAttribute);
                                }
                                else if (faceType1 == IwSSFaceType.NSided || faceType2 == IwSSFaceType.NSided)
                                {
                                    edge.Attribute = IwSSEvaluator.InteriorQuadEdgeAttribute;

                                    AssignVertexAttribute(vertex, IwSSEvaluator.InteriorQuadVertexAttribute);
                                }
                                else
                                {
                                    edge.Attribute = IwSSEvaluator.TriQuadBoundaryAttribute;

                                    AssignVertexAttribute(vertex, IwSSEvaluator.TriQuadBoundaryVertexAttribute);

                                    AssignVertexAttribute(edge.EndVertex,
                                        IwSSEvaluator.TriQuadBoundaryVertexAttribute);
                                }
                            }
                        }

                        // This must be a polygon face vertex

                        if (isTVertex)
                        {
                            // T-vertex test: the parent poly vertex must have valence 3, must not
                            // be a lamina vertex, and must touch exactly two faces with four poly
                            // edges and one with five. Faces of other sizes are not counted.
                            IwPolyVertex polyVertex = vertex.ControlMeshParent as IwPolyVertex;

                            if (polyVertex != null)
                            {
                                if (polyVertex.ComputeValence() == 3)
                                {
                                    /////////////////////////////
                                    // Update crease attributes
                                    /////////////////////////////
                                    if (!polyVertex.IsLaminaVertex())
                                    {
                                        // Check degree of connectivity
                                        polyVertex.GetPolyFaces(faces);

                                        int nonTriCount = 0;
                                        int triCount = 0;

                                        foreach (IwPolyFace pPolyFace in faces)
                                        {
                                            int iNumEdges = pPolyFace.GetNumberOfPolyEdges();

                                            if (iNumEdges == 4)
                                            {
                                                triCount++;
                                            }
                                            if (iNumEdges == 5)
                                            {
                                                nonTriCount++;
                                            }
                                        }

                                        if (nonTriCount == 1 && triCount == 2)
                                        {
                                            AssignVertexAttribute(vertex, IwSSEvaluator.TVertexAttribute);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Final pass over every vertex of brep, after edge attributes are set. A crease on the
            // parent poly vertex sets sharpness: a strength of 100 or more gives 10, and anything
            // less is scaled by CreaseSubdivisionInterval, as for edges.
            foreach (IwSSVertex vertex in brep.GetSSVertexArray())
            {
                IwPolyVertex polyVertex = vertex.ControlMeshParent as IwPolyVertex;

                if (polyVertex != null)
                {
                    double creaseSharpness;
                    if (polyVertex.IsSubDCrease(out creaseSharpness))
                    {
                        if (creaseSharpness >= 100.0)
                        {
                            vertex.sharpness = 10.0;
                        }
                        else
                        {
                            vertex.sharpness = creaseSharpness / IwSSExec.CreaseSubdivisionInterval;
                        }
                    }
                }

                //////////////////////////
                // Check if T-Corner
                //////////////////////////
                if (polyVertex != null)
                {
                    // Constraint test for vertices carrying a BrepConstraintAttribute under id
                    // 325. Each lamina poly edge is counted. Separately, each constrained,
                    // non-wire edge that is non-manifold or starts at this vertex is counted,
                    // noting whether it is lamina.
                    bool bHas_BRepConstraintAttr_On_Z_edge = false;
                    int iNum_WC_Lamina_edges = 0;
                    int iNum_BRepConstraintAttr_edges = 0;

                    if (polyVertex.FindAttribute(325) is BrepConstraintAttribute)
                    {
                        polyVertex.GetPolyEdges(edges1);

                        foreach (IwPolyEdge polyEdge in edges1)
                        {
                            BrepConstraintAttribute ourAttr =
                                polyEdge.FindAttribute(325)
                                as BrepConstraintAttribute;

                            ///////////////////////////////////////////////
                            // Add 3 points to non wire edges with constraints
                            ///////////////////////////////////////////////

                            if (polyEdge.IsLamina())
                            {
                                iNum_WC_Lamina_edges++;
                            }

                            if (ourAttr != null)
                            {
                                if (!polyEdge.IsManifold() || polyEdge.StartVertex == polyVertex)
                                {
                                    if (!polyEdge.IsWire())
                                    {
                                        if (polyEdge.IsLamina())
                                        {
                                            bHas_BRepConstraintAttr_On_Z_edge = true;
                                        }

                                        iNum_BRepConstraintAttr_edges++;
                                    }
                                }
                            }
                        }
                    }

                    // Exactly one counted constrained edge pins sharpness at 10, unless the vertex
                    // has exactly two lamina edges and that constrained edge is not lamina. This
                    // runs after the crease sharpness above and overrides it.
                    if (iNum_BRepConstraintAttr_edges == 1 &&
                        (!(iNum_WC_Lamina_edges == 2) || bHas_BRepConstraintAttr_On_Z_edge))
                    {
                        vertex.sharpness = 10.0;
                    }
                }
            }
        }

        /// <summary>
        /// Marks edges as boundary creases of strength creaseStrength, then re-types the vertices
        /// at both ends of each edge and its mate by how many full-strength boundary edges leave
        /// them. With strength exactly 100 and lLevelOff 0, the shared default attributes are
        /// reused. Any other combination builds new edge, crease-midpoint, corner and dart
        /// attributes with that strength and level offset.
        /// </summary>
        public virtual void SetBoundaryEdges(IwTArray<IwSSEdge> crBoundaryEdges, double creaseStrength, int lLevelOff = 0)
        {
            IwSSEdgeAttr ourEdgeAttr = IwSSEvaluator.BoundaryEdgeAttribute;
            IwSSVertexAttr ourVertexAttr = IwSSEvaluator.CornerVertexAttribute;
            IwSSVertexAttr ourVertexAttr2 = IwSSEvaluator.DartVertexAttribute;

            if (lLevelOff != 0 || creaseStrength != 100.0)
            {
                ourEdgeAttr = new IwSSEdgeAttr(this, IwSSEdgeType.Boundary,
                                IwSSEvaluator.CreaseVertexAttribute, creaseStrength, 0);
                ourEdgeAttr.LevelOff = lLevelOff;
                ourEdgeAttr.m_pNewVertexAttr = new IwSSVertexAttr(this, IwSSVertexType.Crease, creaseStrength, 0);
                ourEdgeAttr.m_pNewVertexAttr.LevelOff = lLevelOff;

                ourVertexAttr =
                    new IwSSVertexAttr(this, IwSSVertexType.Corner, creaseStrength, 0);
                ourVertexAttr.LevelOff = lLevelOff;

                ourVertexAttr2 =
                    new IwSSVertexAttr(this, IwSSVertexType.Dart, creaseStrength, 0);
                ourVertexAttr2.LevelOff = lLevelOff;

                // The newly built attributes are also added to m_vOtherAttrs, the evaluator's list
                // of extra attributes; each such call adds four entries.
                m_vOtherAttrs.Add(ourEdgeAttr);
                m_vOtherAttrs.Add(ourEdgeAttr.m_pNewVertexAttr);
                m_vOtherAttrs.Add(ourVertexAttr);
                m_vOtherAttrs.Add(ourVertexAttr2);
            }

            // The midpoint attribute is whatever m_pNewVertexAttr the chosen edge attribute holds.
            // Vertices with exactly two full-strength boundary edges receive it.
            IwSSVertexAttr ourMidPointAttr = ourEdgeAttr.m_pNewVertexAttr;

            // Same scaling as in SetupDefaultAttributes: strength / CreaseSubdivisionInterval,
            // with exactly 100 mapped to 10.
            double fCreaseSharpness = creaseStrength / IwSSExec.CreaseSubdivisionInterval;

            if (creaseStrength == 100.0)
            {
                fCreaseSharpness = 10.0;
            }

            //////////////////////////////////////
            // Set the boundary edge attributes
            //////////////////////////////////////
            IwTArray<IwSSEdge> sEdges = new IwTArray<IwSSEdge>();

            for (int count = 0; count < crBoundaryEdges.Size; count++)
            {
                IwSSEdge edge = crBoundaryEdges[count];

                // Sharpness is stored only on the listed edge, while the attribute goes on both
                // the edge and its mate. Mates are queued in sEdges so that their end vertices are
                // re-typed too.
                edge.sharpness = fCreaseSharpness;

                sEdges.Add(edge);

                edge.Attribute = ourEdgeAttr;

                if (edge.Mate != null)
                {
                    sEdges.Add(edge.Mate);

                    edge.Mate.Attribute = ourEdgeAttr;
                }
            }

            IwTArray<IwSSEdge> edges = new IwTArray<IwSSEdge>();

            ////////////////////////////////////////
            // Set the boundary vertex attributes
            ////////////////////////////////////////
            for (int count = 0; count < sEdges.Size; count++)
            {
                IwSSEdge edge = sEdges[count];
                IwSSVertex vertex = edge.StartVertex;

                // Both ends of every queued edge are examined: i = 0 for the start and 1 for the
                // end.
                for (int i = 0; i < 2; i++)
                {
                    if (i == 1)
                    {
                        vertex = edge.EndVertex;
                    }

                    // Counts starting edges whose attribute is Boundary and reports CreaseStrength
                    // exactly 100; edges whose attribute reports another strength never count.
                    vertex.GetEdgesStartingHere(edges);

                    int iNum_BoundaryEdges = 0;

                    for (int j = 0; j < edges.Size; j++)
                    {
                        IwSSEdge edgeJ = edges[j];
                        IwSSEdgeAttr attr = edgeJ.Attribute;

                        if (attr != null)
                        {
                            if (attr.EdgeType == IwSSEdgeType.Boundary)
                            {
                                if (attr.CreaseStrength == 100.0)
                                {
                                    iNum_BoundaryEdges++;
                                }
                            }
                        }
                    }

                    /////////////////////////////////////
                    // End of boundary edge
                    /////////////////////////////////////
                    if (iNum_BoundaryEdges == 1)
                    {
                        // One such edge makes the vertex a dart, two give it the midpoint
                        // attribute, and more than two make it a corner; with none, the vertex
                        // keeps its attribute. Assignment is direct, bypassing
                        // AssignVertexAttribute, so symmetry attributes can be replaced here.
                        // Visiting a vertex again gives the same result.
                        vertex.Attribute = ourVertexAttr2;
                    }
                    else if (iNum_BoundaryEdges == 2)
                    {
                        vertex.Attribute = ourMidPointAttr;
                    }
                    else if (iNum_BoundaryEdges > 2)
                    {
                        vertex.Attribute = ourVertexAttr;
                    }
                }
            }
        }

        /// <summary>
        /// Assigns a corner attribute directly to each listed vertex, bypassing
        /// AssignVertexAttribute's priorities. The shared corner default is used unless lLevelOff
        /// is nonzero, in which case a new corner attribute with creaseStrength and that offset is
        /// built. With lLevelOff 0, creaseStrength has no effect.
        /// </summary>
        public virtual void SetCornerVertices(IwTArray<IwSSVertex> crCornerVertices, double creaseStrength, int lLevelOff = 0)
        {
            IwSSVertexAttr ourVertexAttr = IwSSEvaluator.CornerVertexAttribute;

            if (lLevelOff != 0)
            {
                ourVertexAttr =
                    new IwSSVertexAttr(this, IwSSVertexType.Corner, creaseStrength, 0);
                ourVertexAttr.LevelOff = lLevelOff;
            }

            for (int count = 0; count < crCornerVertices.Size; count++)
            {
                crCornerVertices[count].Attribute = ourVertexAttr;
            }
        }
    }
}
