using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Serialization;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Surface;
namespace Teltazo.SolidsSharp.Polygon
{
    /// <summary>
    /// Represents a collection of polygonal faces comprised of edges and vertices, analogous to an Iw_PolyBrep.
    /// </summary>
    public partial class IwPolyBrep : IwListOwner, ISerializable, IIdentifiableContainer, IDisposable
    {
        /// <summary>
        /// Moves the contents of <see cref="IwPolyBrep"/><para/>
        /// to <paramref name="destination"/>; performing the reverse operation, of the <see cref="IwPolyBrep"/> constructor that takes the <paramref name="destination"/>.<para/>
        /// </summary>
        /// <param name="destination"></param>
        public void MoveContentsTo(IwPolyBrep destination)
        {
            // The destination is emptied first, so anything it held is freed rather than mixed
            // with the moved contents.
            destination.DisposeOfContents();
            IwTArray<IwAttribute> tempArrayToCountTheAttributes = new IwTArray<IwAttribute>();
            GetAttributes(tempArrayToCountTheAttributes);
            // Attributes are gathered into a separate array before any are removed, so removing
            // them does not change the collection being iterated.
            foreach (IwAttribute a in tempArrayToCountTheAttributes)
            {
                RemoveAttribute(a);
                destination.AddAttribute(a);
            }

            // Regions are taken off this body and inserted into the destination one by one, so
            // each region has only one owner at any time.
            var regions = new IwTArray<IwPolyRegion>(IwTArray<IwPolyRegion>.DEFAULT_SIZE * 16);
            GetPolyRegions(regions);
            foreach (var iwPolyRegion in regions)
            {
                Remove(iwPolyRegion);
                destination.PostInsert(iwPolyRegion);
            }
            // The face, vertex and wire-edge lists move as whole lists. Each list head has its
            // ListOwner repointed and the field here is nulled, so this instance no longer reaches
            // the moved data and a later DisposeOfContents here cannot free it.
            destination.m_pCFaceListHead = m_pCFaceListHead;
            destination.m_pCFaceListHead.ListOwner = destination;
            m_pCFaceListHead = null;

            destination.m_pVertexListHead = m_pVertexListHead;
            destination.m_pVertexListHead.ListOwner = destination;
            m_pVertexListHead = null;


            destination.m_pWireEdgesListHead = m_pWireEdgesListHead;
            destination.m_pWireEdgesListHead.ListOwner = destination;
            m_pWireEdgesListHead = null;
            // The destination keeps the unique IDs the elements already had. Its mappers are
            // rebuilt from those IDs instead of new ones being issued.
            destination.IDMappersGenerateUsingExistingUniqueIDs();


        }

        /// <summary>
        /// This method ensures that all the data contained within this instance is deleted. 
        /// CONSIDER USING MoveContentsTo instead.
        /// IF USING THIS METHOD: NO OTHER CODE SHOULD BE CALLING METHODS ON THIS INSTANCE.
        /// </summary>
        public void DisposeOfContents()
        {
            // Any exception during teardown becomes an assertion failure instead of propagating,
            // so Dispose never throws from here.
            try
            {
                IwTArray<IwAttribute> tempArrayToCountTheAttributes = new IwTArray<IwAttribute>();
                GetAttributes(tempArrayToCountTheAttributes);
                // The attributes are copied out first because removing them while walking the live
                // attribute list would change that list mid-walk.
                foreach (IwAttribute a in tempArrayToCountTheAttributes)
                    RemoveAttribute(a);

                IwTArray<IwPolyRegion> tempArrayToDeleteRegions = new IwTArray<IwPolyRegion>(IwTArray<IwPolyRegion>.DEFAULT_SIZE * 16);
                GetPolyRegions(tempArrayToDeleteRegions);
                IwTArray<IwPolyShell> shellsInPolyregion = new IwTArray<IwPolyShell>(IwTArray<IwPolyShell>.DEFAULT_SIZE * 16);

                IwTArray<IwPolyFace> facesInPolyShells = new IwTArray<IwPolyFace>(IwTArray<IwPolyFace>.DEFAULT_SIZE * 16);

                IwTArray<IwPolyEdge> edgesInPolyLoop = new IwTArray<IwPolyEdge>(1028);

                IwTArray<IwPolyLoop> loopsInPolyFace = new IwTArray<IwPolyLoop>();

                //-----BREP-------//
                IwTArray<IwCPolyFace> cPolyFaces = new IwTArray<IwCPolyFace>(IwTArray<IwCPolyFace>.DEFAULT_SIZE * 16);

                //Remove and Dispose of Surfaces that the Boundary Curves Lie on
                if (m_pCFaceListHead != null)
                {
                    // The boundary-curve faces are disposed before their list head is cleared and
                    // released. The head's ListOwner is reset so nothing points back at this body.
                    GetCPolyFaces(cPolyFaces);
                    foreach (var cPolyFace in cPolyFaces)
                        cPolyFace.Dispose();
                    m_pCFaceListHead.ClearList();
                    m_pCFaceListHead.ListOwner = null;
                    m_pCFaceListHead.Dispose();
                    m_pCFaceListHead = null;
                }
                int n = tempArrayToDeleteRegions.Size;
                var ptr = tempArrayToDeleteRegions.DataArray;
                // First pass: recycle every edge of every loop while regions, shells, faces and
                // loops are all still intact and can be walked. The faces are disposed only in the
                // second pass, because their loops are needed here to reach the edges.
                for (int i = 0; i < n; i++)
                {

                    ptr[i].GetPolyShells(shellsInPolyregion);
                    int m = shellsInPolyregion.Size;
                    var ptr2 = shellsInPolyregion.DataArray;
                    for (int j = 0; j < m; j++)
                    {
                        ptr2[j].GetPolyFaces(facesInPolyShells);
                        int z = facesInPolyShells.Size;
                        var ptr3 = facesInPolyShells.DataArray;
                        for (int k = 0; k < z; k++)
                        {
                            ptr3[k].GetPolyLoops(loopsInPolyFace);
                            int y = loopsInPolyFace.Size;
                            var ptr4 = loopsInPolyFace.DataArray;

                            for (int l = 0; l < y; l++)
                            {
                                var polyLoop = ptr4[l];
                                polyLoop.GetPolyEdges(edgesInPolyLoop);
                                // The loop is cleared before its edges are recycled because the
                                // loop only references the edges and must not hold recycled
                                // entries.
                                polyLoop.ClearList(); //polyloop does not own the polyedges.
                                int x = edgesInPolyLoop.Size;
                                var ptr5 = edgesInPolyLoop.DataArray;
                                for (int o = 0; o < x; o++)
                                    IwPolyEdge.Recycle(ptr5[o]);
                            }
                        }
                    }
                }


                

                // Second pass: shells and faces are emptied and the faces disposed. This relies on
                // the edges already having been recycled above.
                for (int i = 0; i < n; i++)
                {

                    ptr[i].GetPolyShells(shellsInPolyregion);

                    int m = shellsInPolyregion.Size;
                    var ptr2 = shellsInPolyregion.DataArray;


                    for (int j = 0; j < m; j++)
                    {



                        var iwPolyShell = ptr2[j];

                        iwPolyShell.GetPolyFaces(facesInPolyShells);
                        // The shell is cleared after its faces are copied out, so disposing each
                        // face does not change the shell's list while it is in use.
                        iwPolyShell.ClearList();

                        int z = facesInPolyShells.Size;
                        var ptr3 = facesInPolyShells.DataArray;
                        for (int k = 0; k < z; k++)
                        {

                            var iwPolyFace = ptr3[k];

                            iwPolyFace.GetPolyLoops(loopsInPolyFace);
                            int y = 0;
                            while (y < loopsInPolyFace.Size)
                            {
                                loopsInPolyFace[y].Dispose();
                                y++;
                            }




                            iwPolyFace.ClearList();

                            iwPolyFace.Dispose();
                        }
                    }
                }


                // Regions are disposed last, after all their shells and faces have been emptied.
                for (int i = 0; i < n; i++)
                {
                    ptr[i].Dispose();
                }

                // Vertices go after the faces and edges that refer to them. Each is recycled, then
                // the list head is detached and released.
                if (m_pVertexListHead != null)
                {
                    var vertices = new IwTArray<IwPolyVertex>();
                    GetPolyVertices(vertices);
                    foreach (var iwPolyVertex in vertices)
                        IwPolyVertex.Recycle(iwPolyVertex);

                    m_pVertexListHead.ClearList();
                    m_pVertexListHead.ListOwner = null;
                    m_pVertexListHead.Dispose();
                    m_pVertexListHead = null;
                }

                // Faces previously moved into the deleted-faces list are still held here, so they
                // are disposed as well.
                if (m_pDeletedFaces != null)
                {
                    foreach (var iwPolyFace in m_pDeletedFaces)
                        iwPolyFace.Dispose();
                    m_pDeletedFaces.Dispose();
                    m_pDeletedFaces = null;
                }

                //Dispose of Mappers
                if (FaceIdMapper != null)
                {
                    FaceIdMapper.Dispose();
                    FaceIdMapper = null;
                }
                if (EdgeIdMapper != null)
                {
                    EdgeIdMapper.Dispose();
                    EdgeIdMapper = null;
                }
                if (VertexIdMapper != null)
                {
                    VertexIdMapper.Dispose();
                    VertexIdMapper = null;
                }
            }
            catch
            {
                IwAssert.Fails("IwPolyBrep.DisposeOfContents() failed. Reason unknown");
            }


        }

        /// <summary>
        /// This method disposes of the memory owned by this instance.
        /// </summary>
        protected override void Dispose(bool disposing)
        {

            // A second Dispose call does nothing. Contents are freed only on the explicit
            // disposing path, not from a finalizer.
            if (IsDisposed) return;
            if (disposing)
            {
                DisposeOfContents();
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Performs a Boolean on <paramref name="basePoly"/> with <paramref name="otherPoly"/>,  based on the <paramref name="operation"/> type, placing the result into <paramref name="result"/>. 
        /// </summary>
        /// <param name="basePoly">Base for the boolean based on <paramref name="operation"/></param>
        /// <param name="otherPoly">Other for the boolean based on <paramref name="operation"/></param>
        /// <param name="operation">The type of boolean operation performed.</param>
        /// <param name="result">The result of the operation.</param>
        public static void Boolean(IwPolyBrep basePoly, IwPolyBrep otherPoly, IwPolyBooleanOperationType operation, out IwPolyBrep result)
        {
            // A fixed 20-degree crease angle is used for every Boolean.
            double polyCreaseAngle = IwMath.DegreesToRadians(20.0);

            // The looser of the two body tolerances is used, so geometry that either body counts
            // as coincident is merged as coincident.
            double maxTol = Math.Max(basePoly.Tolerance, otherPoly.Tolerance);
            var pm = new IwPolyMerge(basePoly, otherPoly, maxTol, polyCreaseAngle, false);
            pm.ManifoldBoolean(operation, out result);
        }

        /// <summary>
        /// Calculates and outputs the bounding box for this IwPolyBrep.
        /// </summary>
        /// <param name="rBrepBBox"></param>
        public void CalculateBoundingBox(ref IwExtent3d rBrepBBox)
        {
            // Only visible vertices contribute. Each one adds a small box grown by that vertex's
            // own tolerance, so the result encloses the vertex's tolerance zone.
            rBrepBBox.Init();
            bool invalidVertexExists = false;
            foreach (IwPolyVertex iwPolyVertex in m_pVertexListHead)
            {
                if (iwPolyVertex.IsVisible)
                {
                    // This flag only records that at least one visible vertex was added to the
                    // box.
                    invalidVertexExists = true;
                    IwExtent3d pointBox = new IwExtent3d(iwPolyVertex.Point);
                    pointBox.ExpandAbsolute(iwPolyVertex.Tolerance);
                    rBrepBBox.Union(pointBox, ref rBrepBBox);
                }
            }
            // With no visible vertices, a fixed cube from -10 to 10 on each axis is returned
            // instead of an empty extent.
            if (!invalidVertexExists)
            {
                rBrepBBox.AddPoint3d(new IwVector3d(-10, -10, -10));
                rBrepBBox.AddPoint3d(new IwVector3d(10, 10, 10));
            }
        }

        /// <summary>
        /// Calculates the bounding box for this IwPolyBrep.
        /// </summary>
        /// <returns></returns>
        public IwExtent3d CalculateBoundingBox()
        {
            IwExtent3d returnBoundingBox = new IwExtent3d();

            returnBoundingBox.Init();
            CalculateBoundingBox(ref returnBoundingBox);
            return returnBoundingBox;
        }

        /// <summary>
        /// Returns true if firstEdge and secondEdge are opposite each other.
        /// </summary>
        /// <param name="firstEdge"></param>
        /// <param name="secondEdge"></param>
        /// <returns></returns>
        private static bool AreEdgesOpposite(IwPolyEdge firstEdge, IwPolyEdge secondEdge)
        {
            // The cross product of the edge direction and the vector to the start of the
            // clockwise-next edge gives a facet normal for each edge. The edges count as opposite
            // when those normals point in opposite directions.
            IwVector3d s1 = firstEdge.StartPoint;
            IwVector3d v1 = firstEdge.EndPoint - s1;
            IwVector3d d1 = firstEdge.CWPolyEdge.StartPoint - s1;
            IwVector3d e1 = v1 * d1;

            IwVector3d s2 = secondEdge.StartPoint;
            IwVector3d v2 = secondEdge.EndPoint - s2;
            IwVector3d d2 = secondEdge.CWPolyEdge.StartPoint - s2;
            IwVector3d e2 = v2 * d2;

            // A squared length of 1e-24 means a length of 1e-12. Near-degenerate edge pairs are
            // rejected before unitizing so there is no division by zero.
            if (e1.LengthSquared() > 1e-24 && e2.LengthSquared() > 1e-24)
            {
                e1.Unitize();
                e2.Unitize();

                // The dot product of unit normals must be within 1e-12 of -1, which is an almost
                // exact reversal.
                if (Math.Abs(e1.Dot(e2) + 1.0) < 1e-12)
                    return true;
            }

            return false;
        }


        /// <summary>
        /// Computes the vertex normal of <paramref name="vertex"/> by averaging the normal of the polyedges that start at it.
        /// </summary>
        /// <param name="vertex">IwPolyVertex for which to compute the normal.</param>
        /// <returns>Normal of <paramref name="vertex"/></returns>
        public static IwVector3d ComputeVertexNormal(IwPolyVertex vertex)
        {
            IwTArray<IwPolyEdge> startEdges = new IwTArray<IwPolyEdge>();
            vertex.GetStartingPolyEdges(startEdges);
            IwVector3d normalOfVertex = new IwVector3d(0, 0, 0);
            foreach (IwPolyEdge iwPolyEdge in startEdges)
            {
                // Wire edges have no face and add no normal.
                if (iwPolyEdge.IsWire())
                {
                    continue;
                }
                normalOfVertex += iwPolyEdge.ComputeEdgeStartVertexNormal(false, true);
            }
            // When the contributions cancel or none exist, the zero vector is returned
            // unnormalized. Callers must allow for a zero normal.
            if (normalOfVertex.LengthSquared() > 1e-24)
            {
                normalOfVertex.Unitize();
            }
            return normalOfVertex;
        }
        /// <summary>
        /// Computes the average normal of given set of <paramref name="vertices"/>.
        /// </summary>
        /// <param name="vertices">Vertices for which to computer the avaerage normal</param>
        /// <param name="normalsOfVertices">The normal of each vertex. A normal can be empty on input.</param>
        /// <returns></returns>
        public static IwVector3d ComputeAverageNormalOfVertices(IwTArray<IwPolyVertex> vertices,
          IwTArray<IwVector3d> normalsOfVertices)
        {
            IwVector3d avgNormal = new IwVector3d(0, 0, 0);

            foreach (IwPolyVertex vert in vertices)
            {
                // Each normal is appended in the same order as vertices, so index i of
                // normalsOfVertices matches vertex i. Zero normals are included.
                IwVector3d normal = ComputeVertexNormal(vert);
                avgNormal += normal;

                normalsOfVertices.Add(normal);
            }

            if (avgNormal.LengthSquared() > 1e-24)
                avgNormal.Unitize();

            return avgNormal;
        }
        /// <summary>
        /// Gets the IwPolyVertex that are next 'numberRings' away from <paramref name="originalVertices"/>.
        /// </summary>
        /// <param name="originalVertices">Vertices from which to determine adjacent vertices</param>
        /// <param name="numberRings">Number of adjacent rings of IwPolyVertex to query</param>
        /// <param name="verticesInRings">Vertices in the adjacent rings.</param>
        public static void GetAdjacentVertexRings(IwTArray<IwPolyVertex> originalVertices, int numberRings,
          IwTArray<IwPolyVertex> verticesInRings)
        {
            // The output is reset, so it holds only the ring vertices from this call.
            verticesInRings.ReSet();

            // The dictionary is used as a set. It starts with the originals, so they and any
            // duplicates found in several rings are left out of the output.
            var isInOriginal = new System.Collections.Generic.Dictionary<IwPolyVertex, IwPolyVertex>();

            foreach (IwPolyVertex iwPolyVertex in originalVertices)
                isInOriginal.Add(iwPolyVertex, iwPolyVertex);

            IwTArray<IwPolyVertex> vertexInRing = new IwTArray<IwPolyVertex>();
            foreach (IwPolyVertex iwPolyVertex in originalVertices)
            {
                iwPolyVertex.GetAdjacentVertexRings(numberRings, vertexInRing);
                foreach (IwPolyVertex ringVert in vertexInRing)
                {
                    if (!isInOriginal.ContainsKey(ringVert))
                    {
                        isInOriginal.Add(ringVert, ringVert);
                        verticesInRings.Add(ringVert);
                    }
                }

            }
        }
        /// <summary>
        /// Creates a fitted surface around <paramref name="faces"/> and <paramref name="numberRings"/> adjacent rings of vertices.
        /// </summary>
        /// <param name="faces">Faces from which the reference surface should be created</param>
        /// <param name="numberRings">Number of rings of vertices surrounding <paramref name="faces"/> to include in the fit</param>
        /// <returns></returns>
        public static IwSurface CreateReferenceSurfaceFromRingsAroundFaces(System.Collections.Generic.IEnumerable<IwPolyFace> faces, int numberRings)
        {
            IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> originalVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyFace> neighborFaces = new IwTArray<IwPolyFace>();
            int numberSharpBoundaries = 0;
            foreach (IwPolyFace face in faces)
            {
                IwVector3d normal = face.GetNormal();
                face.GetPolyVertices(originalVertices);
                foreach (IwPolyVertex vertex in originalVertices)
                {
                    // AddUnique keeps each shared vertex only once across adjacent faces.
                    bool added = vertices.AddUnique(vertex);
                }

                face.GetAdjacentPolyFaces(true, 360.0, neighborFaces);
                foreach (var neighborFace in neighborFaces)
                {
                    // Only neighbours outside the face set can count as a boundary. Contains on an
                    // IEnumerable scans the sequence, so each check is linear in the number of
                    // faces.
                    if (!faces.Contains(neighborFace))
                    {
                        // A neighbour counts as a sharp boundary when its normal differs from this
                        // face's normal by more than 60 degrees.
                        if (neighborFace.GetNormal().AngleBetweenInDegrees(normal) > 60.0)
                            numberSharpBoundaries++;
                    }
                }
            }

            // Rings are added only when sharp boundaries are fewer than a third of the vertex
            // count. For example, 30 vertices allow at most 9 sharp boundaries, since 9 < 10. With
            // many sharp edges, growing outward would pull in geometry across creases.
            if (numberSharpBoundaries * 1.0 < vertices.Size / 3.0f)
            {
                IwTArray<IwPolyVertex> addVertexArray = new IwTArray<IwPolyVertex>(1);
                GetAdjacentVertexRings(vertices, numberRings, addVertexArray);

                int appendedCount = vertices.Append(addVertexArray);
            }

            return CreateReferenceSurfaceFromVertices(vertices);
        }

        /// <summary>
        /// Creates a fitted surface using <paramref name="verticesEnumerable"/>.
        /// </summary>
        /// <param name="verticesEnumerable">The vertices used for fitting a surface .</param>
        /// <param name="useVertexNormals">Should vertex normals be used in the fitting.</param>
        /// <param name="numberOfLevels">Number of levels should be used when fitting the surface.</param>
        /// <returns></returns>
        public static IwSurface CreateReferenceSurfaceFromVertices(System.Collections.Generic.IEnumerable<IwPolyVertex> verticesEnumerable,
          bool useVertexNormals = true, int numberOfLevels = 6)
        {
            IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>(verticesEnumerable);
            IwTArray<IwVector3d> normalsFromVertices = new IwTArray<IwVector3d>();
            //Normal for sampled points is not used in the surface fitting.
            IwVector3d normal = ComputeAverageNormalOfVertices(vertices, normalsFromVertices);

            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            IwExtent3d tempBoundingBox = new IwExtent3d(true);
            foreach (IwPolyVertex iwPolyVertex in vertices)
            {
                points.Add(iwPolyVertex.Point);
                tempBoundingBox.AddPoint3d(iwPolyVertex.Point);
            }
            /*
             Some surface fits fail if the data is too small relative to machine epsilon.
             Scale the input by 10 / diagonal length of the bounding box, and scale the 
             output surface back so it is on the order of the input data.
             */
            IwVector3d diagonal = tempBoundingBox.DiagonalVector;
            double diagonalLength = diagonal.Length();
            // Example: a bounding-box diagonal of 0.002 gives a ratio of 5000, so the scaled data
            // has a diagonal of 10.
            double conditioningRatio = 10.0 / diagonalLength;
            var conditioningAxisRatio = new IwVector3d(conditioningRatio, conditioningRatio, conditioningRatio);
            var inverseConditioningAxisRatio = new IwVector3d(1.0 / conditioningRatio, 1.0 / conditioningRatio, 1.0 / conditioningRatio);
            IwVector3d centroid = tempBoundingBox.Evaluate(0.5, 0.5, 0.5);
            // The centre is scaled along with the points. The encoder then translates the scaled
            // box centre to the origin.
            centroid *= conditioningRatio;
            var conditioningEncoder = new IwAxis2Placement(-centroid);
            // The decoder's offset, centroid / ratio, is the box centre in original units. Applied
            // with the 1/ratio scale, it puts the fitted surface back where the input was.
            var conditioningDecoder = new IwAxis2Placement(centroid / conditioningRatio);

            var neutralDecoder = new IwAxis2Placement(new IwVector3d(0, 0, 0));
            var neutralRatio = new IwVector3d(1, 1, 1);


            for (int i = 0; i < points.Size; i++)
                points[i] = conditioningEncoder.TransformPoint(points[i] * conditioningRatio);

            double tolerance = 9.999999999999999e-06;
            // The normals are not rescaled because a uniform scale does not change their
            // direction. When useVertexNormals is false, the fit uses the points only.
            var referenceSurface = IwSurfaceFitting.CreateFittedSurfaceFromPointsAndNormals(points,
              normalsFromVertices, numberOfLevels, 0.0, tolerance: tolerance, pointPenaltyScale: .01, angleToleranceDeg: 1.0,
              usePointsOnlyNoNormals: !useVertexNormals, createCornerPatch: false, selfIntersectionSurface: out bool selfIntersecting);

            // The fit may return null, and null is passed through to the caller.
            if (referenceSurface != null)
            {
                referenceSurface.Transform(conditioningDecoder, inverseConditioningAxisRatio);
            }

            return referenceSurface;


        }

        /// <summary>
        /// Creates an array of ints corresponding to the unique identifiers of each IwPolyFace in <paramref name="faces"/>.
        /// </summary>
        /// <param name="faces"></param>
        /// <returns></returns>
        public IwTArray<int> CreateIDArray(IwTArray<IwPolyFace> faces)
        {
            IwTArray<int> idArray = new IwTArray<int>();

            foreach (IwPolyFace face in faces)
                idArray.Add(face.UniqueId);
            return idArray;
        }

        /// <summary>
        /// Creates a shell that has 0 <see cref="IwPolyFace"/>.<para/>
        /// The shell will be destroyed when the <see cref="IwPolyBrep"/> is.<para/>
        /// NOTE: this creates and deletes an IwPolyFace, just know.
        /// </summary>
        /// <returns>The empty shell.</returns>
        public IwPolyShell CreateEmptyShell()
        {
            // A face created on this body comes with a new shell. Removing and disposing the face
            // leaves that shell empty but still owned by the body.
            var face = new IwPolyFace(1e-12, this);
            IwPolyShell shell = face.PolyShell;
            shell.Remove(face);

            face.Dispose();
            return shell;
        }

        /// <summary>
        /// <see cref="CreateIDArray(IwTArray{Teltazo.SolidsSharp.Polygon.IwPolyFace})"/>
        /// </summary>
        /// <param name="edges"></param>
        public IwTArray<int> CreateIDArray(IwTArray<IwPolyEdge> edges)
        {
            IwTArray<int> idArray = new IwTArray<int>();

            foreach (IwPolyEdge edge in edges)
                idArray.Add(edge.UniqueId);
            return idArray;
        }

        /// <summary>
        /// Checks that for each instance of IwPolyFace, IwPolyVertex, IwPolyEdge that exists in the collection that the required mapper has the correct unique ids.
        /// </summary>
        /// <returns></returns>
        public bool IDMapperHasValidateUniqueIds()
        {
            var faces = new IwTArray<IwPolyFace>();
            GetPolyFaces(faces);
            // The cheap count comparison comes first. A size mismatch means the mapper holds stale
            // or missing entries.
            if (FaceIdMapper.GetObjectList().Size != faces.Size)
                return false;
            foreach (IwPolyFace face in faces)
            {
                // Each element must be found back by its own ID as the very same instance.
                if (!IsUniqueIDValid(face))
                    return false;
            }
            var edges = new IwTArray<IwPolyEdge>();
            GetPolyEdges(edges);
            if (EdgeIdMapper.GetObjectList().Size != edges.Size)
                return false;
            foreach (IwPolyEdge edge in edges)
            {
                if (!IsUniqueIDValid(edge))
                    return false;
            }
            var vertices = new IwTArray<IwPolyVertex>();
            GetPolyVertices(vertices);
            if (VertexIdMapper.GetObjectList().Size != vertices.Size)
                return false;
            foreach (IwPolyVertex vertex in vertices)
            {
                if (!IsUniqueIDValid(vertex))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Checks that an IwPolyvertex, IwPolyEdge, or IwPolyFace instances have unique and valid unique identifiers.<para/>
        /// This code has the expectation to that the given instance is owned by this instance of IwPolyBrep.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public bool IsUniqueIDValid(IIdentifiable element)
        {
            // Types other than vertex, edge and face are always reported as valid.
            if (element is IwPolyVertex)
                return element == IDMappersGetPolyVertex(element.UniqueId);
            if (element is IwPolyEdge)
                return element == IDMappersGetPolyEdge(element.UniqueId);
            if (element is IwPolyFace)
                return element == IDMappersGetPolyFace(element.UniqueId);
            return true;
        }

        /// <summary>
        /// Gets the closest point on this poly brep to <paramref name="initialPoint"/> within search radius. 
        /// </summary>
        /// <param name="initialPoint">The initial point.</param>
        /// <param name="searchRadius">The search radius.</param>
        /// <param name="distance">The distance.</param>
        /// <param name="pointOnReferenceGeometry">The point on reference geometry.</param>

        public bool ClosestPoint(IwVector3d initialPoint, double searchRadius, out double distance, out IwVector3d pointOnReferenceGeometry)
        {
            // If no solution is found, distance stays at this very large value and the point stays
            // at the origin, and false is returned.
            distance = 1.7976931348623158e+307;
            pointOnReferenceGeometry = new IwVector3d(0, 0, 0);
            var solutionArray = new IwSolutionArray(4);
            // The solver is given the squared search radius.
            IwPolySolver.PolyBrepPointSolve(this, initialPoint,
                IwSolverOperationType.Minimize, IwSolutionRequestedType.Single, Tolerance, searchRadius * searchRadius,
                null, true, true, true, solutionArray);

            if (solutionArray.Size == 0)
                return false;

            // Components 3 to 5 of the solution vector are read as the point on the body, and the
            // solution value is read as the distance.
            pointOnReferenceGeometry = new IwVector3d(solutionArray[0].m_vStart[3], solutionArray[0].m_vStart[4],
                solutionArray[0].m_vStart[5]);
            distance = solutionArray[0].m_vStart.m_dSolutionValue;
            return true;
        }

        /// <summary>
        /// Cleans up the solid triangular mesh represented by this IwPolyBrep.<para/>
        /// <paramref name="vertexSnappingScale"/> Every vertex is checked with the other vertices of known bad triangles. If the distance
        /// between the two vertices is less than <paramref name="vertexSnappingScale"/> * tolerance, it moves the later vertex to the first vertex.<para/>
        /// <paramref name="meshIsOpen"/> Is the solid an open body
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public void CleanSolidMesh(double minEdgeLength, double vertexSnappingScale, bool meshIsOpen)
        {
            var faces = new IwTArray<IwPolyFace>(IwTArray<IwPolyFace>.DEFAULT_SIZE * 16);
            var work_faces_1 = new IwTArray<IwPolyFace>(IwTArray<IwPolyFace>.DEFAULT_SIZE * 16);

            var iLaminae = new IwTArray<IwPolyEdge>(IwTArray<IwPolyEdge>.DEFAULT_SIZE * 16);
            var iEdgesStarting = new IwTArray<IwPolyEdge>(IwTArray<IwPolyEdge>.DEFAULT_SIZE * 2);

            // Triangulation is fixed before lamina edges are collected, so the snapping below
            // works on the repaired faces.
            FixTriangulation(out int nModifications);

            // Example: a scale of 10 with a tolerance of 1e-4 snaps vertices that are less than
            // 1e-3 apart.
            double dVertexSnapTol = vertexSnappingScale * m_dTolerance;

            GetLaminaEdges(iLaminae);

            // With no lamina (single-sided) edges the mesh is already closed, and nothing more is
            // done.
            if (iLaminae.Size == 0)
            {
                return;
            }

            // Check for almost abutting laminae edges and
            // snap their vertices together.
            int NVertexSnaps = 0;
            for (int ii = 0; ii < iLaminae.Size; ii++)
            {
                IwPolyEdge edge1 = iLaminae[ii];
                if (edge1 == null)
                    continue;

                // edge1's end vertex is compared with the start of the lamina edge clockwise-after
                // another edge leaving edge1's start vertex.
                IwPolyVertex vertex1 = edge1.EndVertex;

                // Check the start vertex of edge1 for outgoing edges.
                edge1.StartVertex.GetStartingPolyEdges(iEdgesStarting);
                for (int jj = 0; jj < iEdgesStarting.Size; jj++)
                {
                    IwPolyEdge edge2 = iEdgesStarting[jj];

                    if (edge2 == edge1)
                        continue;

                    IwPolyEdge edge2cw = edge2.CWPolyEdge;

                    if (!edge2cw.IsLamina())
                        continue;

                    IwPolyVertex vertex2 = edge2cw.StartVertex;
                    IwVector3d gpt1 = vertex1.Point;
                    IwVector3d gpt2 = vertex2.Point;
                    double d = gpt2.DistanceBetween(gpt1);
                    // Distances of 1e-12 or less are skipped because those vertices already
                    // coincide.
                    if (d > 1e-12 && d < dVertexSnapTol)
                    {
                        // Move vertex2 (the later one)
                        vertex2.Point = gpt1;
                        vertex2.UpdateMovedVertex(false);

                        // The snapped lamina edge is dropped from the array so it is not handled
                        // again. Only one snap is made per edge1.
                        REMOVE_ARRAY_ENTRY(iLaminae, edge2cw);
                        NVertexSnaps++;
                        break;
                    }
                }
            }

            // Now check for degenerate faces (if the dVertexSnapTol was too high, degenerate triangles may be created)
            int NEratiates = 0;

            NEratiates = 0;
            // Snapping with a large tolerance can collapse triangles, so degenerate faces are
            // deleted before sewing.
            GetPolyFaces(work_faces_1);
            for (int ii = 0; ii < work_faces_1.Size; ii++)
            {
                IwPolyFace face = work_faces_1[ii];
                if (face.IsDegenerate(true))
                {
                    DeletePolyFace(face, false, true, true);
                    NEratiates++;
                }
            }

            /* Sew a bit and see what's left*/
            int NModifications = 0;
            int NRemaining = 0;
            Sew(m_dTolerance, true, false, true, out NModifications, out NRemaining, true, true);
            // If nothing is left unsewn after one sew, the mesh is done.
            if (NRemaining == 0)
                return;

            double minEdgeLengthTemp = minEdgeLength;

            int nIterations = 0;
            do
            {
                nIterations++;
                // At most four repair rounds are made. After that a warning is raised and the mesh
                // is left as it is.
                if (nIterations > 4)
                {
                    IwAssert.Warning("Manifold solid cleanup failed");
                    return;
                }

                if (nIterations > 1)
                {
                    // From the second round on, closed meshes use a threshold near the largest
                    // double, while open meshes keep the given minimum edge length.
                    if (!meshIsOpen)
                        minEdgeLengthTemp = 1.7976931348623158e+307;
                    else
                        minEdgeLengthTemp = minEdgeLength;
                }

                if (IsManifoldSolid(faces))
                    break;

                NEratiates = 0;
                // The faces iterated here are those left in the array by the IsManifoldSolid call
                // just above.
                for (int ii = 0; ii < faces.Size; ii++)
                {
                    IwPolyFace face = faces[ii];
                    if (my_test_and_collapse_triangle(this, face, minEdgeLengthTemp))
                    {
                        DeletePolyFace(face, false, true, true);
                        NEratiates++;
                    }
                }

                // Delete triangles with a zero-length edge.
                NEratiates = 0;
                GetPolyFaces(work_faces_1);
                for (int ii = 0; ii < work_faces_1.Size; ii++)
                {
                    IwPolyFace face = work_faces_1[ii];
                    if (face.IsDegenerate(true))
                    {
                        DeletePolyFace(face, false, true, true);
                        NEratiates++;

                    }
                }

                int nSewIterations = 0;
                // Up to five sew attempts are made. On closed meshes, near-coincident faces
                // (within 0.1 degrees) are removed between attempts, and the loop stops early once
                // none are removed.
                while (nSewIterations < 5)
                {

                    nSewIterations++;
                    Sew(m_dTolerance, true, true, true, out NModifications, out NRemaining, true, true);
                    if (NRemaining == 0)
                        break;
                    if (!meshIsOpen)
                    {
                        double lowFaceAngle = IwMath.DegreesToRadians(.1);
                        RemoveCoincidentFaces(lowFaceAngle, out NEratiates);
                        if (NEratiates == 0)
                            break;
                    }
                }

                if (NRemaining == 0)
                    break;

                if (IsManifoldSolid(faces))
                    break;

                NEratiates = 0;
                for (int ii = 0; ii < faces.Size; ii++)
                {
                    IwPolyFace face = faces[ii];

                    int nNTris = 0;
                    int nNQuads = 0;
                    int nNOthers = 0;
                    face.GetFaceDetail(out nNTris, out nNQuads, out nNOthers);
                    // Faces whose detail reports any quad, or at most one in the "others" count,
                    // are deleted.
                    if (nNQuads != 0 || nNOthers <= 1)
                    {
                        DeletePolyFace(face, false, true, true);
                        NEratiates++;

                    }
                }

                // Only closed meshes have their remaining lamina holes filled, using 30 as the
                // fill argument. Open meshes are expected to keep their boundary.
                if (!meshIsOpen)
                    FillLaminaHoles(30, null, null);

                // The loop repeats while the final sew still leaves unsewn edges.
                Sew(m_dTolerance, true, true, true, out NModifications, out NRemaining, true, true);

            } while (NRemaining != 0);

        }

    }
}
