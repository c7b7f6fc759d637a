/*
 * Adds quad tessellation, plane trimming, normal refreshing and a set of topology and consistency
 * checks to the polygonal brep. Both tessellation methods run the same three stages in order: an
 * optional coplanar face merge, splitting every edge longer than the target size into equal
 * pieces, then tessellating each face with optional smoothing. TrimWithPlane builds a large box on
 * one side of the plane and subtracts it through IwPolyMerge. The validation methods mostly read
 * topology and report through return values or IwAssert.Fails, but ValidateSubDCage deletes
 * vertices that have no edges, and DeletePolyVertex removes geometry.
 */
namespace Teltazo.SolidsSharp.Polygon
{
    using Teltazo.SolidsSharp.Core;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Runtime.Serialization;

    public partial class IwPolyBrep : IwListOwner, ISerializable, IIdentifiableContainer, IDisposable
    {
        /// <summary>
        /// Edges are split before faces are tessellated, so each face's boundary already carries
        /// the subdivision points when its own tessellation runs; a face that throws is skipped
        /// without stopping the others.
        /// </summary>
        public void TessellatePolygonWithQuads(double dMaxQuadSize, bool bCleanCoplanarEdges, bool bCleanOnlyInvisible, bool bDoSmoothing, bool bMaximizeQuads)
        {
            double angleTolerance = 0.3490658503988659;
            // With bCleanCoplanarEdges the brep is merged with itself so coplanar faces are
            // cleaned before any edge is measured; bCleanOnlyInvisible limits that cleanup to
            // invisible edges.
            if (bCleanCoplanarEdges)
            {
                IwPolyMerge merge = new IwPolyMerge(this, this, this.Tolerance, angleTolerance, false);
                merge.SetRemoveOnlyInvisibleEdges(bCleanOnlyInvisible);
                merge.CleanupCoPlanarFaces();
            }
            IwTArray<IwPolyEdge> edgesToSplit = new IwTArray<IwPolyEdge>(0x100);
            IwTArray<IwVector3d> edgeSplitPoints = new IwTArray<IwVector3d>(0x100);
            // The edge list is taken once, before any split, so edges created by the splits below
            // are never measured or split again by this loop.
            this.GetPolyEdges(edgesToSplit);
            for (int n = 0; n < edgesToSplit.Size; n++)
            {
                IwPolyEdge polyEdge = edgesToSplit[n];
                double polyEdgeLength = polyEdge.Length();
                // Edges no longer than dMaxQuadSize are left untouched.
                if (polyEdgeLength > dMaxQuadSize)
                {
                    double maxQuadTol = 1E-12 * dMaxQuadSize;
                    // The small tolerance stops an exact multiple from gaining an extra segment.
                    // For a size of 1.0, a length of 2.5 gives (2.5 + 1 - 1E-12) / 1 = 3.4999…,
                    // which truncates to 3 segments, while a length of exactly 2.0 gives 2.9999…,
                    // which truncates to 2.
                    int quadSegments = (int)((polyEdgeLength + dMaxQuadSize - maxQuadTol) / dMaxQuadSize);
                    double invSegs = 1.0 / quadSegments;
                    double tPara = invSegs;
                    edgeSplitPoints.ReSet();
                    // The loop yields quadSegments - 1 interior points at t = 1/n, 2/n and so on.
                    // For 3 segments these are t = 1/3 and 2/3. All of them are evaluated on the
                    // still unsplit edge.
                    for (int i = 0; i < quadSegments - 1; i++)
                    {
                        IwVector3d point = default(IwVector3d);
                        polyEdge.EvaluatePoint(tPara, out point);
                        tPara += invSegs;
                        edgeSplitPoints.Add(point);
                    }
                    // Splitting goes through the edge's owning face.
                    IwPolyFace polyFace = polyEdge.PolyFace;
                    if (polyFace == null)
                    {
                        break;
                    }
                    for (int i = 0; i < edgeSplitPoints.Size; i++)
                    {
                        IwPolyEdge newEdge;
                        IwPolyVertex newVertex;
                        polyFace.MakeVertexSplitPolyEdge(polyEdge, edgeSplitPoints[i], out newEdge, out newVertex);
                        // Each later split point is applied to the edge returned by the previous
                        // split, not to the original edge.
                        polyEdge = newEdge;
                    }
                }
            }
            // These output arrays are created once and handed to the tessellation of every face,
            // so they are shared across the loop below.
            IwTArray<IwPolyFace> allPolygons = new IwTArray<IwPolyFace>(0x100);
            IwTArray<IwPolyFace> newPolyFaces = new IwTArray<IwPolyFace>(0x100);
            IwTArray<IwPolyFace> outOfTolFaces = new IwTArray<IwPolyFace>(0x100);
            // Faces are collected after the edge splitting, so they include the vertices inserted
            // above.
            this.GetPolyFaces(allPolygons);
            for (int i = 0; i < allPolygons.Size; i++)
            {
                IwPolyFace polyFace = allPolygons[i];
                // An exception from one face skips that face, including its smoothing, and the
                // loop moves on to the next face.
                try
                {
                    polyFace.TessellatePolygonWithQuads(dMaxQuadSize, bMaximizeQuads, newPolyFaces, outOfTolFaces);
                }
                catch
                {
                    continue;
                }
                if (bDoSmoothing)
                {
                    // Smoothing runs after each face's tessellation and is fed the shared
                    // outOfTolFaces array.
                    Dictionary<IwPolyVertex, IwVector3d> map = SmoothPolygons(outOfTolFaces, 10, 0.2, null, true, false);
                }
            }
        }

        /// <summary>
        /// Follows the same merge, split and per-face stages as TessellatePolygonWithQuads. The
        /// only difference is the face step, which passes a shared IwTessCallback to each face
        /// instead of the bMaximizeQuads flag.
        /// </summary>
        public void TessellateWithQuads(double dMaxQuadSize, bool bCleanCoplanarEdges, bool bCleanOnlyInvisible, bool bDoSmoothing, bool bMaximizeQuads)
        {
            double angleTolerance = 0.3490658503988659;
            if (bCleanCoplanarEdges)
            {
                IwPolyMerge merge = new IwPolyMerge(this, this, this.Tolerance, angleTolerance, false);
                merge.SetRemoveOnlyInvisibleEdges(bCleanOnlyInvisible);
                merge.CleanupCoPlanarFaces();
            }
            IwTArray<IwPolyEdge> edgesToSplit = new IwTArray<IwPolyEdge>(0x100);
            IwTArray<IwVector3d> edgeSplitPoints = new IwTArray<IwVector3d>(0x100);
            this.GetPolyEdges(edgesToSplit);
            for (int n = 0; n < edgesToSplit.Size; n++)
            {
                IwPolyEdge polyEdge = edgesToSplit[n];
                double polyEdgeLength = polyEdge.Length();
                if (polyEdgeLength > dMaxQuadSize)
                {
                    double maxQuadTol = 1E-12 * dMaxQuadSize;
                    // Same truncation as in TessellatePolygonWithQuads. For a size of 1.0 and a
                    // length of 2.5, this gives 3 segments and split points at t = 1/3 and 2/3.
                    int quadSegments = (int)((polyEdgeLength + dMaxQuadSize - maxQuadTol) / dMaxQuadSize);
                    double invSegs = 1.0 / quadSegments;
                    double tPara = invSegs;
                    edgeSplitPoints.ReSet();
                    for (int i = 0; i < quadSegments -1; i++)
                    {
                        IwVector3d point = default(IwVector3d);
                        polyEdge.EvaluatePoint(tPara, out point);
                        tPara += invSegs;
                        edgeSplitPoints.Add(point);
                    }
                    IwPolyFace polyFace = polyEdge.PolyFace;
                    if (polyFace == null)
                    {
                        break;
                    }
                    for (int i = 0; i < edgeSplitPoints.Size; i++)
                    {
                        IwPolyEdge newEdge;
                        IwPolyVertex newVertex;
                        // Each following point is applied to the edge produced by the previous
                        // split.
                        polyFace.MakeVertexSplitPolyEdge(polyEdge, edgeSplitPoints[i], out newEdge, out newVertex);
                        polyEdge = newEdge;
                    }
                }
            }
            IwTArray<IwPolyFace> allPolygons = new IwTArray<IwPolyFace>(0x100);
            IwTArray<IwPolyFace> newPolyFaces = new IwTArray<IwPolyFace>(0x100);
            IwTArray<IwPolyFace> outOfTolFaces = new IwTArray<IwPolyFace>(0x100);
            this.GetPolyFaces(allPolygons);
            // One callback instance serves every face in the loop.
            IwTessCallback tessCallback = new IwTessCallback();
            for (int i = 0; i < allPolygons.Size; i++)
            {
                IwPolyFace polyFace = allPolygons[i];
                try
                {
                    polyFace.TessellateWithQuads(dMaxQuadSize, tessCallback, newPolyFaces, outOfTolFaces);
                }
                catch
                {
                    continue;
                }
                if (bDoSmoothing)
                {
                    Dictionary<IwPolyVertex, IwVector3d> map = SmoothPolygons(outOfTolFaces, 10, 0.2, null, true, false);
                }
            }
        }

        /// <summary>
        /// Reports each face whose IsFlat returns false through IwAssert.Fails. Nothing is returned
        /// or changed, so the method only has an effect through the assertion.
        /// </summary>
        public void ValidateFlatness()
        {
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            this.GetPolyFaces(faces);
            foreach (IwPolyFace face in faces)
            {
                if (!face.IsFlat())
                {
                    IwAssert.Fails();
                }
            }
        }

        /// <summary>
        /// Builds a box large enough to cover the whole brep on one side of the plane, then
        /// subtracts it with a manifold Difference. The result goes into rpResult, and this brep is
        /// passed to the merge as its first operand.
        /// </summary>
        public void TrimWithPlane(IwVector3d crPlanePoint, IwVector3d crPlaneNormal, bool bKeepPositiveSide, ref IwPolyBrep rpResult)
        {
            IwVector3d yVector = new IwVector3d(crPlaneNormal);
            // bKeepPositiveSide only flips yVector, which changes the frame built below and so the
            // side the box is placed on.
            if (bKeepPositiveSide)
            {
                yVector = -crPlaneNormal;
            }
            yVector.Unitize();
            IwVector3d xVector = new IwVector3d(1.0, 0.0, 0.0);
            // The code treats * as a cross product. When its squared length falls below 1E-12, the
            // normal lies along the x axis, so the y axis is used instead.
            IwVector3d zVector = yVector * xVector;
            if (zVector.LengthSquared() < 1E-12)
            {
                xVector.Set(0.0, 1.0, 0.0);
                zVector = yVector * xVector;
            }
            zVector.Unitize();
            // Recomputing xVector from zVector and yVector makes the three vectors mutually
            // perpendicular.
            xVector = zVector * yVector;
            IwExtent3d extent = new IwExtent3d();
            this.CalculateBoundingBox(ref extent);
            double diagonalLength = extent.DiagonalVector.Length();
            IwVector3d centerPoint = extent.Center();
            // The bounding-box center is projected onto the plane. centerToOnBox records how far
            // the center lies from the plane, and it lengthens one box side below.
            IwVector3d centerOnBox = centerPoint.ProjectPointToPlane(crPlanePoint, crPlaneNormal);
            IwVector3d centerToOnBox = centerOnBox - centerPoint;
            // The origin is moved back by one diagonal along both in-plane axes, so the doubled
            // box side spans the projected center on both axes.
            centerOnBox -= diagonalLength * (xVector + zVector);
            IwAxis2Placement placement = new IwAxis2Placement(false);
            placement.SetCanonical(centerOnBox, xVector, zVector);
            diagonalLength *= 2.0;
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            IwPolyBrep box;
            // For a bounding-box diagonal of 10, the box gets tolerance 2E-06, two sides of 20 and
            // a third of 20 plus the center-to-plane distance.
            CreateBox(1E-07 * diagonalLength, diagonalLength, diagonalLength, diagonalLength + centerToOnBox.Length(), placement, out box, faces);
            double angleTolerance = 0.3490658503988659;
            IwPolyMerge merge = new IwPolyMerge(this, box, this.m_dTolerance, angleTolerance, false);
            // Coplanar edge removal is turned off and the plane is handed to the merge before the
            // boolean runs; both settings must precede ManifoldBoolean to take effect.
            merge.SetRemoveCoPlanarEdges(false);
            merge.SetTrimmingPlane(crPlanePoint, crPlaneNormal);
            merge.ManifoldBoolean(IwPolyBooleanOperationType.Difference, out rpResult);
        }

        /// <summary>
        /// Calls GetNormal(true) and GetPoint(true) on each face. The returned values are not
        /// stored here.
        /// </summary>
        public void UpdateNormalsAndPoints()
        {
            foreach (IwPolyFace face in this.GetPolyFaces())
            {
                IwVector3d normal = face.GetNormal(true);
                IwVector3d point = face.GetPoint(true);
            }
        }


        /// <summary>
        /// With no list given, every face of the brep is processed. Face normals are first
        /// requested with true, then, for every edge of those faces, the normals of the faces
        /// around the edge's start vertex are summed into the edge's auxiliary vertex data.
        /// </summary>
        public void UpdateNormalInformation(IwTArray<IwPolyFace> facesToUpdate = null)
        {
            if (facesToUpdate == null)
            {
                facesToUpdate = this.GetPolyFaces();
            }
            foreach (IwPolyFace polyFace in facesToUpdate)
            {
                IwVector3d normal = polyFace.GetNormal(true);
            }
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            foreach (IwPolyFace polyFace2 in facesToUpdate)
            {
                polyFace2.GetPolyEdges(polyEdges);
                foreach (IwPolyEdge iteratingEdge in polyEdges)
                {
                    iteratingEdge.StartVertex.GetPolyFaces(faces);
                    // Only edges whose auxiliary data is an IwPolyVertAuxData receive a normal;
                    // other edges are skipped.
                    IwPolyVertAuxData auxillaryEdgeData = iteratingEdge.AuxillaryEdgeData as IwPolyVertAuxData;
                    if (auxillaryEdgeData != null)
                    {
                        IwVector3d zero = new IwVector3d(0.0, 0.0, 0.0);
                        foreach (IwPolyFace polyFace5 in faces)
                        {
                            // For example, two faces with normals (0,0,1) and (1,0,0) sum to
                            // (1,0,1), which is unitized to about (0.707,0,0.707).
                            zero += polyFace5.GetNormal();
                        }
                        // A near-zero sum, for example from opposite normals, is stored as is
                        // rather than unitized.
                        if (zero.LengthSquared() > 1E-24)
                        {
                            zero.Unitize();
                        }
                        auxillaryEdgeData.m_vNormal = zero;
                    }
                }
            }
        }

        /// <summary>
        /// Gathers the entity counts used to check a brep's topology. Each out parameter is
        /// assigned exactly once.
        /// </summary>
        public void GetValidationCounts(out int lFaces, out int lEdges, out int lVertices, out int lLaminaEdges, out int lWireEdges, out int lManifoldEdges, out int lNonManifoldEdges, out int lRegions, out int lShells)
        {
            IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
            this.GetPolyVertices(vertices);
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            this.GetPolyEdges(edges);
            int laminaEdgeCount = 0;
            int manifoldEdgeCount = 0;
            int nonManifoldEdgeCount = 0;
            // Each edge lands in exactly one bucket because lamina is tested first. An edge that
            // is both lamina and manifold counts only as lamina.
            for (int i = 0; i < edges.Size; i++)
            {
                if (edges[i].IsLamina())
                {
                    laminaEdgeCount++;
                }
                else if (edges[i].IsManifold())
                {
                    manifoldEdgeCount++;
                }
                else
                {
                    nonManifoldEdgeCount++;
                }
            }
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            this.GetPolyFaces(faces);
            IwTArray<IwPolyRegion> regions = new IwTArray<IwPolyRegion>();
            IwTArray<IwPolyShell> shells = new IwTArray<IwPolyShell>();
            this.GetPolyRegions(regions);
            this.GetPolyShells(shells);
            lFaces = faces.Size;
            lEdges = edges.Size;
            lVertices = vertices.Size;
            lLaminaEdges = laminaEdgeCount;
            lManifoldEdges = manifoldEdgeCount;
            lNonManifoldEdges = nonManifoldEdgeCount;
            lRegions = regions.Size;
            lShells = shells.Size;
            // The edges array is refilled with wire edges only after lEdges has taken its size, so
            // this call must stay last.
            this.GetWirePolyEdges(edges);
            lWireEdges = edges.Size;
        }

        /// <summary>
        /// Returns true only when all nine recomputed counts equal the expected values. A single
        /// mismatch gives false.
        /// </summary>
        public bool HasValidateCounts(int lFaces, int lEdges, int lVertices, int lLaminaEdges, int lWireEdges, int lManifoldEdges, int lNonManifoldEdges, int lRegions, int lShells)
        {
            int foundFaces;
            int foundEdges;
            int foundVertices;
            int foundLaminaEdges;
            int foundWireEdges;
            int foundManifoldEdges;
            int foundNonManifoldEdges;
            int foundRegions;
            int foundShells;
            this.GetValidationCounts(out foundFaces, out foundEdges, out foundVertices, out foundLaminaEdges, out foundWireEdges, out foundManifoldEdges, out foundNonManifoldEdges, out foundRegions, out foundShells);
            return (foundFaces == lFaces) && (foundEdges == lEdges) && (foundVertices == lVertices) && (foundLaminaEdges == lLaminaEdges) && (foundWireEdges == lWireEdges) && (foundManifoldEdges == lManifoldEdges) && (foundNonManifoldEdges == lNonManifoldEdges) && (foundRegions == lRegions) && (foundShells == lShells);
        }

        /// <summary>
        /// Returns true when at least one face is out of tolerance, so true means failure. With a
        /// brep tolerance of 0.01, a face deviation of 0.006 exceeds the 0.005 limit and is
        /// reported.
        /// </summary>
        public bool ValidateFaces(bool bOptFixInvalidFaces, IwTArray<IwPolyFace> pOptInvalidFaces)
        {
            bool hasInvalidFaces = false;
            IwTArray<IwPolyFace> allFaces = new IwTArray<IwPolyFace>();
            this.GetPolyFaces(allFaces);
            for (int polyFaceIndex = 0; polyFaceIndex < allFaces.Size; polyFaceIndex++)
            {
                IwPolyFace polyFace = allFaces[polyFaceIndex];
                // A face is invalid when its deviation exceeds half the brep tolerance.
                // bOptFixInvalidFaces is not read here, and pOptInvalidFaces may be null.
                if (polyFace.m_dMaxDeviation > (0.5 * this.m_dTolerance))
                {
                    if (pOptInvalidFaces != null)
                    {
                        pOptInvalidFaces.Add(polyFace);
                    }
                    hasInvalidFaces = true;
                }
            }
            return hasInvalidFaces;
        }

        /// <summary>
        /// Stops at the first bad loop, asserting and returning false. An empty brep returns true.
        /// </summary>
        public bool ValidateLoopOrientations()
        {
            Console.WriteLine("Validating Face Orientation");
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyLoop> loops = new IwTArray<IwPolyLoop>();
            this.GetPolyFaces(faces);
            for (int faceIndex = 0; faceIndex < faces.Size; faceIndex++)
            {
                IwPolyFace face = faces[faceIndex];
                face.GetPolyLoops(loops);
                for (int loopIndex = 0; loopIndex < loops.Size; loopIndex++)
                {
                    IwPolyLoop loop = loops[loopIndex];
                    // The first loop of a face must run the same way as the face, and every later
                    // loop, the holes, must run opposite.
                    if (((loopIndex == 0) && (loop.Orientation != IwOrientationType.SameOrientation)) || ((loopIndex != 0) && (loop.Orientation != IwOrientationType.OppositeOrientation)))
                    {
                        IwAssert.Fails();
                        return false;
                    }
                    // Each loop must also point back to the face it was fetched from.
                    if (loop.PolyFace != face)
                    {
                        IwAssert.Fails();
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A vertex with no edges is removed directly. Otherwise the faces around it are collected
        /// and deleted together, which takes the vertex with them.
        /// </summary>
        public void DeletePolyVertex(IwPolyVertex v)
        {
            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
            HashSet<IwPolyFace> faces = new HashSet<IwPolyFace>();
            if (v.IsStandaloneVertex())
            {
                this.DeleteStandalonePolyVertex(v);
            }
            else
            {
                v.GetStartingPolyEdges(startingEdges);
                foreach (IwPolyEdge current in startingEdges)
                {
                    if (current.IsWire())
                    {
                        // When a starting wire edge has a wire radial, that edge is deleted and
                        // the method returns at once, so any faces collected so far are not
                        // deleted.
                        if (current.Radial != null && current.Radial.IsWire())
                        {
                            this.DeleteWireEdge(current);
                            return;
                        }
                    }
                    if (current.PolyFace != null)
                    {
                        // The set keeps each face once even when several starting edges share it.
                        bool bAdded = faces.Add(current.PolyFace);
                    }
                }
                if (faces.Count > 0)
                {
                    this.DeletePolyFaces(faces, false, true, true);
                }
            }
        }

        /// <summary>
        /// Returns 0 when every check passes. Otherwise it returns the code of the first failure: 1
        /// for broken topology links, 2 for a vertex loop, 3 for an out-of-tolerance or zero-length
        /// binormal, and 4 for a degenerate face. Vertices with no edges are deleted along the way.
        /// </summary>
        public int ValidateSubDCage()
        {
            IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>(0x40);
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyLoop> loops = new IwTArray<IwPolyLoop>();
            IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();

            this.GetPolyEdges(edges);
            // First pass: an edge and its radial must run between the same two vertices in
            // opposite directions.
            foreach (IwPolyEdge pEdge in edges)
            {
                IwPolyEdge pRadial = pEdge.Radial;
                if (pRadial != null)
                {
                    if (pEdge.StartVertex != pRadial.EndVertex)
                    {
                        return 1;
                    }
                    if (pEdge.EndVertex != pRadial.StartVertex)
                    {
                        return 1;
                    }
                }
            }
            this.GetPolyVertices(vertices);
            // Vertices without a first edge are deleted here, so the brep is modified even when a
            // later check fails.
            foreach (IwPolyVertex polyVertex in vertices)
            {
                if (polyVertex.FirstPolyEdge == null)
                {
                    this.DeleteStandalonePolyVertex(polyVertex);
                }
            }
            bool bClosedManifold = true;
            double tolerance = this.Tolerance;
            this.GetPolyFaces(faces);
            // Each face must reach this brep through its shell and region before its tolerance,
            // degeneracy and loops are examined.
            for (int faceIndex = 0; faceIndex < faces.Size; faceIndex++)
            {
                IwPolyFace polyFace = faces[faceIndex];
                IwPolyShell pPloyShell = polyFace.PolyShell;
                if (pPloyShell == null)
                {
                    return 1;
                }
                IwPolyRegion pPolyRegion = pPloyShell.PolyRegion;
                if (pPolyRegion == null)
                {
                    return 1;
                }
                IwPolyBrep pIwPolyBrep = pPolyRegion.PolyBrep;
                if ((pIwPolyBrep == null) || (pIwPolyBrep != this))
                {
                    return 1;
                }
                // With a brep tolerance of 0.001, a face tolerance above 0.1 returns 3.
                if (polyFace.Tolerance > (100.0 * tolerance))
                {
                    return 3;
                }
                IwVector3d point = polyFace.GetPoint(false);
                IwVector3d normal = default(IwVector3d);
                polyFace.GetNormal(false, false, out normal);
                if (polyFace.IsDegenerate(false))
                {
                    return 4;
                }
                polyFace.GetPolyLoops(loops);
                // A face with no loops is a topology failure.
                if (loops.Size == 0)
                {
                    return 1;
                }
                for (int loopIndex = 0; loopIndex < loops.Size; loopIndex++)
                {
                    IwPolyLoop loop = loops[loopIndex];
                    if (((loopIndex == 0) && (loop.Orientation != IwOrientationType.SameOrientation)) || ((loopIndex != 0) && (loop.Orientation != IwOrientationType.OppositeOrientation)))
                    {
                        return 1;
                    }
                    if (loop.PolyFace != polyFace)
                    {
                        return 1;
                    }
                    // Loops made of a single vertex are reported with their own code, 2.
                    if (loop.IsVertexLoop())
                    {
                        return 2;
                    }
                    IwPolyEdge firstPolyEdge = loop.FirstPolyEdge;
                    if (firstPolyEdge == null)
                    {
                        return 1;
                    }
                    IwPolyEdge radial = firstPolyEdge.Radial;
                    // If the first edge's radial has no loop or no face, it must be a wire edge.
                    if (radial != null)
                    {
                        if (radial.PolyLoop == null)
                        {
                            if (!radial.IsWire())
                            {
                                return 1;
                            }
                        }
                        else if (radial.PolyFace == null)
                        {
                            if (!radial.IsWire())
                            {
                                return 1;
                            }
                        }
                    }
                    int currentListCount = 0;
                    // Walks the loop by following CCWPolyEdge exactly ListCount times, checking
                    // each edge's tolerance, owners and links.
                    while (currentListCount < loop.ListCount)
                    {
                        if (firstPolyEdge.Tolerance > (100.0 * tolerance))
                        {
                            return 3;
                        }
                        if (firstPolyEdge.PolyFace != polyFace)
                        {
                            return 1;
                        }
                        if (firstPolyEdge.PolyLoop != loop)
                        {
                            return 1;
                        }
                        IwPolyEdge pNextRadialE = firstPolyEdge.m_pNextRadialE;
                        // The next radial edge must point back to this edge as its previous
                        // radial.
                        if ((pNextRadialE != null) && (pNextRadialE.m_pLastRadialE != firstPolyEdge))
                        {
                            return 1;
                        }
                        IwPolyEdge cCWPolyEdge = firstPolyEdge.CCWPolyEdge;
                        IwAssert.NotNull(cCWPolyEdge);
                        // The next edge counterclockwise must link back clockwise and start where
                        // this edge ends, so the loop is continuous.
                        if ((cCWPolyEdge.CWPolyEdge != firstPolyEdge) || (cCWPolyEdge.StartVertex != firstPolyEdge.EndVertex))
                        {
                            return 1;
                        }
                        IwPolyVertex startVertex = firstPolyEdge.StartVertex;
                        IwPolyVertex endVertex = firstPolyEdge.EndVertex;
                        if (firstPolyEdge.StartVertex != startVertex)
                        {
                            return 1;
                        }
                        // The ring of edges around a vertex must be doubly linked at this edge.
                        if (firstPolyEdge.m_pNextEdgeAtV.m_pPrevEdgeAtV != firstPolyEdge)
                        {
                            return 1;
                        }
                        if (firstPolyEdge.PolyBrep != this)
                        {
                            return 1;
                        }
                        radial = firstPolyEdge.Radial;
                        // For a non-wire radial, the neighbor face must not be degenerate and both
                        // edges need a non-zero binormal; a squared length under 1E-24 returns 3.
                        if ((radial != null) && !radial.IsWire())
                        {
                            if (radial.PolyFace.IsDegenerate(true))
                            {
                                return 4;
                            }
                            IwVector3d v = firstPolyEdge.ComputeBinormal();
                            IwVector3d radialBinormal = radial.ComputeBinormal();
                            if ((v.LengthSquared() < 1E-24) || (radialBinormal.LengthSquared() < 1E-24))
                            {
                                return 3;
                            }
                            double angle = v.AngleBetweenInRadians(radialBinormal);
                        }
                        // bClosedManifold is cleared at the first lamina or non-manifold edge and is not read
                        // afterwards.
                        if (bClosedManifold)
                        {
                            if (firstPolyEdge.IsLamina())
                            {
                                bClosedManifold = false;
                            }
                            if (!firstPolyEdge.IsManifold())
                            {
                                bClosedManifold = false;
                            }
                        }
                        // A manifold edge and its distinct radial must share vertices in reversed
                        // order.
                        if (((radial != null) && (radial != firstPolyEdge)) && firstPolyEdge.IsManifold())
                        {
                            if (radial.StartVertex != firstPolyEdge.EndVertex)
                            {
                                return 1;
                            }
                            if (radial.EndVertex != firstPolyEdge.StartVertex)
                            {
                                return 1;
                            }
                        }
                        firstPolyEdge = cCWPolyEdge;
                        currentListCount++;
                    }
                }
            }
            // Last, every lamina edge must belong to both a loop and a face.
            this.GetLaminaEdges(laminaEdges);
            for (int laminaEdgeIndex = 0; laminaEdgeIndex < laminaEdges.Size; laminaEdgeIndex++)
            {
                IwPolyEdge polyEdge = laminaEdges[laminaEdgeIndex];
                if ((polyEdge.PolyLoop == null) || (polyEdge.PolyFace == null))
                {
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Checks vertices, then edges, then faces, and returns true at the first hidden one. An
        /// empty brep returns false.
        /// </summary>
        public bool HasInvisibleGeometry()
        {
            IwTArray<IwPolyVertex> polyVertices = GetPolyVertices();
            IwTArray<IwPolyEdge> polyEdges = GetPolyEdges();
            IwTArray<IwPolyFace> polyFaces= GetPolyFaces();
            foreach (IwPolyVertex pPolyVertex in polyVertices)
            {
                if (!pPolyVertex.IsVisible)
                {
                    return true;
                }
            }
            foreach (IwPolyEdge pPolyEdge in polyEdges)
            {
                if (!pPolyEdge.IsVisible)
                {
                    return true;
                }
            }
            foreach (IwPolyFace pPolyFace in polyFaces)
            {
                if (!pPolyFace.IsVisible)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// IDs below 1 and IDs repeated within vertices, edges or faces are reported through
        /// IwAssert.Fails. Checking continues after a failure so that every bad ID is reported.
        /// </summary>
        public bool HasValidUniqueIDS()
        {
            IwTArray<IwPolyVertex> vertices = GetPolyVertices();
            IwTArray<IwPolyEdge> edges= GetPolyEdges();
            IwTArray<IwPolyFace> faces = GetPolyFaces();
            HashSet<int> ids = new HashSet<int>();
            bool isIDValid = true;
            foreach(IwPolyVertex pVertex in vertices)
            {
                int id = pVertex.UniqueId;
                if(id < 1)
                {
                    IwAssert.Fails("PolyVertex Incorrectly Initialized");
                    isIDValid = false;
                    continue;
                }
                if (!ids.Contains(id))
                    ids.Add(id);
                else
                {
                    IwAssert.Fails("PolyVertex has Duplicate ID");
                    isIDValid = false;
                }
            }
            // The set is cleared between kinds, so a vertex and an edge may share an ID without
            // failing.
            ids.Clear();
            foreach (IwPolyEdge pEdge in edges)
            {
                int id = pEdge.UniqueId;
                if (id < 1)
                {
                    IwAssert.Fails("PolyVertex Incorrectly Initialized");
                    isIDValid = false;
                    continue;
                }
                if (!ids.Contains(id))
                    ids.Add(id);
                else
                {
                    IwAssert.Fails("PolyVertex has Duplicate ID");
                    isIDValid = false;
                }
            }
            // Faces are checked against their own fresh set, so only face-to-face duplicates
            // count.
            ids.Clear();
            foreach (IwPolyFace pFace in faces)
            {
                int id = pFace.UniqueId;
                if (id < 1)
                {
                    IwAssert.Fails("PolyVertex Incorrectly Initialized");
                    isIDValid = false;
                    continue;
                }
                if (!ids.Contains(id))
                    ids.Add(id);
                else
                {
                    IwAssert.Fails("PolyVertex has Duplicate ID");
                    isIDValid = false;
                }
            }
            return isIDValid;
        }
    }
}
