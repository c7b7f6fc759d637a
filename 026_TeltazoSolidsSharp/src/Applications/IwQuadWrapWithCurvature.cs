/*
 * Builds a quad-dominant polygonal wrap of a triangle mesh. QuadWrapMesh subdivides the input when
 * its edges are too long, rebuilds one normal per vertex, solves a multi-resolution orientation
 * and position field, projects the extracted graph back onto the input mesh and turns it into a
 * poly brep. The input mesh and any subdivided copy are shared through fields, so Dispose releases
 * the copy only when one was actually created. ComputeMeshCurvature separately estimates a local
 * curvature radius and direction per vertex and then smooths both. The remaining members inspect
 * or prune the finished poly brep.
 */
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SolidsSharp.Applications;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.ApplicationsNew2;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

public class IwQuadWrapWithCurvature : IwAObject
{
  /// <summary>
  /// Input mesh supplied by the caller; it is never disposed here, and final graph points are
  /// projected onto it rather than onto the subdivided copy.
  /// </summary>
  private IwMesh m_mesh;

  /// <summary>
  /// True only when QuadWrapMesh built a separate subdivided mesh; when false, m_subdividedMesh
  /// aliases m_mesh and must not be disposed.
  /// </summary>
  private bool m_subdividedMeshCreated;
  private IwMesh m_subdividedMesh;

  /// <summary>
  /// Optional; when it is null, progress reports are silently dropped.
  /// </summary>
  public BackgroundWorker Worker {get; set;}
  internal IwMesh SubdividedMesh {get => m_subdividedMesh; set => m_subdividedMesh = value;}
  internal bool FollowBoundary { get; set; }
  internal bool NotClosedSolid { get; set; }
  internal double QuadSizeAbsolute { get; set; }
  internal double CreaseAngle { get; set; }

  public IwQuadWrapWithCurvature(IwMesh mesh, double absoluteQuadSize, bool notClosedSolid, bool followBoundary, double creaseAngle)
  {
    CreaseAngle = creaseAngle;
    m_mesh = mesh;
    QuadSizeAbsolute = absoluteQuadSize;
    NotClosedSolid = notClosedSolid;
    FollowBoundary  = followBoundary;
  }

  internal double DotAngle60 {get => 0.8660254037844386;}
    
  /// <summary>
  /// Disposes the subdivided mesh only if this instance created it, so a caller's mesh reached
  /// through the alias stays usable.
  /// </summary>
  protected override void Dispose(bool disposing)
  {
    if (!IsDisposed)
    {
      if (disposing)
      {
        if (m_subdividedMeshCreated && m_subdividedMesh != null)
          m_subdividedMesh.Dispose();
        m_subdividedMesh = null;
      }
    }
    base.Dispose(disposing);
  }

  /// <summary>
  /// Passes the percentage first and the text as user state, matching
  /// BackgroundWorker.ReportProgress(int, object).
  /// </summary>
  internal void ReportProgress(string infoString, int progressPercent)
  {
    if (Worker != null)
      Worker.ReportProgress(progressPercent, infoString);
  }

  internal static void WriteOrTestPointArray(String fileName, IwTArray<IwVector3d> pointArray)
  {
  }

  /// <summary>
  /// For every face edge, the curvature circle through both endpoints is estimated, and each vertex
  /// keeps the smallest radius it sees with that edge's cutting direction. Vertices tighter than
  /// half the quad size are then grouped into connected clusters. Clusters with more than 20
  /// members are kept, and their directions and radii are smoothed against their neighbours over 10
  /// passes.
  /// </summary>
  internal IwTArray<VertWithDirAndCurvature> ComputeMeshCurvature()
  {
    m_mesh.CreateOneToOneNormalPointMapping();
    int numVertices = m_mesh.NumberOfVertices;
    var minSizeAtVertex = new IwTArray<double>();
    var directionAtVertex = new IwTArray<IwVector3d>();
    minSizeAtVertex.SetSize(numVertices);
    for (int i = 0; i < minSizeAtVertex.Size; i++)
      minSizeAtVertex[i] = 1.7976931348623158e+307;
    directionAtVertex.SetSize(numVertices);
    var faceVertexCoords = new IwTArray<IwVector3d>();
    var faceVertexNormals = new IwTArray<IwVector3d>();
    var faceVertexIndices = new IwTArray<int>();
    int numFaces = m_mesh.NumberOfFaces;
    for (int iFace = 0; iFace < numFaces; iFace++)
    {
      m_mesh.GetFacePointsAndNormals(iFace, faceVertexCoords, faceVertexNormals);
      m_mesh.GetVertexIndicesOfFaceIndex(iFace, faceVertexIndices);

      // Seeding with the last corner makes the first edge of each face wrap from the last corner
      // to the first, so every edge of the polygon is visited once.
      var lastVertex = faceVertexCoords.LastElement;
      var lastNormal = faceVertexNormals.LastElement;
      for (int iVert = 0; iVert < faceVertexCoords.Size; iVert++)
      {
        var vertex = faceVertexCoords[iVert];
        var normal = faceVertexNormals[iVert];
        //  Form plane with  normal from face.
        //  Form and intersection plane by crossing the face normal with the normals at the two
        //  opposite vertices of the face edge we just intersected the face plane with.
        //  Compute three way plane intersection which will be the local curvature circle.
        //  Use its radius as a criterion for what grid element size is required here.
        if (IwGeometryUtilities.IntersectTwoPlanes(lastVertex, lastNormal,
              vertex, normal, out IwVector3d dir0, out IwVector3d xNorm0))
        {
          //  Project vertex and dir0
          IwGeometryUtilities.PointProjectToPlane(lastVertex, dir0, xNorm0, out IwVector3d pt0);
          IwGeometryUtilities.PointProjectToPlane(vertex, dir0, xNorm0, out IwVector3d pt1);

          //  Project normals
          IwGeometryUtilities.VectorProjectToPlane(lastNormal, xNorm0, out IwVector3d normal0);
          normal0.UnitizeIfNonZero();

          IwGeometryUtilities.VectorProjectToPlane(normal, xNorm0, out IwVector3d normal1);
          normal1.UnitizeIfNonZero();

          IwVector3d pt1Out = normal1 * xNorm0;
          IwVector3d pt0Out = normal0 * xNorm0;

          // Both projected normal lines meet at the circle centre; if the planes are parallel no
          // centre exists and this edge contributes nothing.
          if (IwGeometryUtilities.IntersectThreePlanes(dir0, xNorm0, pt0, pt0Out, pt1, pt1Out, out IwVector3d center))
          {
            // Calc rad, average of the two rads. 
            // Average the sizes, no weighting.

            double rad = (pt0.DistanceBetween(center) + pt1.DistanceBetween(center)) / 2;
            int vertexIndex = faceVertexIndices[iVert];
            // Only a smaller radius replaces the stored one, so each vertex ends up with its
            // tightest curvature among all incident face edges, and the direction that goes with
            // it.
            if (rad < minSizeAtVertex[vertexIndex]) 
            {
              minSizeAtVertex[vertexIndex] = rad;
              lastVertex.DistanceBetween(vertex);
              // The scale factor is the same for every vertex and the vector is unitized before it
              // is returned, so only its direction matters in the end.
              directionAtVertex[vertexIndex] = xNorm0 * QuadSizeAbsolute;
            }
          }
        }
        // Slides the edge window forward so the next corner pairs with this one.
        lastVertex = vertex;
        lastNormal = normal;
      }
    }

    var XX = new HashSet<int>();
    var minHeapBuilder = new IwTArray<VertWithRad>();

    for (int i = 0; i < numVertices; i++)
    {
      double rad = minSizeAtVertex[i];
      // Example: with QuadSizeAbsolute = 10, only vertices whose radius is below 5 become cluster
      // candidates in XX.
      if (rad < QuadSizeAbsolute / 2) //  Keep verts less than half element size
      {
        minHeapBuilder.Add(new VertWithRad(i, rad));
        XX.Add(i);
      }
    }

    // The backing array is trimmed to the element count before it is sorted directly, so no unused
    // slots enter the sort.
    minHeapBuilder.SetSizeExact(minHeapBuilder.Size);
    // VertWithRad compares by Radius, so the ascending sort puts the tightest curvature first and
    // clusters grow from the most curved vertices.
    Array.Sort(minHeapBuilder.DataArray);

    var clusters = new IwTArray<int>();
    var visited = new HashSet<int>();
    int minHeapIndex = 0;

    //  Clusters, this block abstracts points. into relatively continuous patches.  Perhaps this is because 
    //  mesh topology may have some gaps, ridges etc.

    bool allIterationsCompleted = false;  // faking a do/while in c#
    while (!allIterationsCompleted)
    {
      int topNode = -1;
      while (topNode == -1 && minHeapIndex < minHeapBuilder.Size)
      {
        VertWithRad tpRoot = minHeapBuilder[minHeapIndex];
        if (visited.Contains(tpRoot.Vert))
        {
          minHeapIndex++;
        }

        topNode = tpRoot.Vert;
        break;
      }

      if (topNode == -1)
        break;

      IwVector3d deltaDir = directionAtVertex[topNode];

      // Q is the work stack of the flood fill, and QQ records the vertex each pushed entry was
      // reached from, so directions can be compared against it.
      var Q = new IwTArray<int>();
      var QQ = new IwTArray<int>();
      Q.Add(topNode);
      QQ.Add(topNode);
      visited.Add(topNode);
      var adjacentEdgeIndices = new IwTArray<int>();
      var node_queue = new IwTArray<int>();
      while (Q.Size > 0) {
        int lastElement = Q.LastElement;
        int lastConstrainedElement = QQ.LastElement;
        IwVector3d position = m_mesh.VertexPoints[lastElement];
        Q.RemoveLast();
        IwVector3d lastDir = directionAtVertex[lastConstrainedElement];
        IwVector3d currDir = directionAtVertex[lastElement];
        // A curvature direction has no inherent sign, so it is flipped to agree with the neighbour
        // it was reached from; without this, diffusion would average opposite vectors towards
        // zero.
        if (currDir.Dot(lastDir) < 0) {
            // We need to flip the current direction
          directionAtVertex[lastElement] = -currDir;
        }
        node_queue.Add(lastElement);
        m_mesh.GetEdgeIndicesOfVertexIndex(lastElement, adjacentEdgeIndices);
        foreach (var adj in adjacentEdgeIndices) {
          int childIndex = m_mesh.MeshEdges[adj].endVertex;
          // Growth follows mesh edges, and only to candidate vertices not yet claimed by any
          // cluster.
          if (XX.Contains(childIndex) && !visited.Contains(childIndex)) {
            double distTol = position.DistanceBetween(m_mesh.VertexPoints[childIndex]);
            // Neighbours farther away than three quad sizes are not joined, so long edges do not
            // merge distant patches.
            if (distTol > QuadSizeAbsolute * 3)
                continue;
            visited.Add(childIndex);
            Q.Add(childIndex);
            QQ.Add(lastElement);
          }
        }
      }
      // Clusters of 20 or fewer vertices are dropped as noise.
      if (node_queue.Size > 20) {
          clusters.Append(node_queue);
      }
    }

    // A set copy of the cluster vertices gives constant-time membership tests during diffusion.
    var V = new  HashSet<int>();
    foreach (var c in clusters) {
      V.Add(c);
    }

    // diffusion
    var adjacentVertexIndices = new IwTArray<int>();
    // Jacobi-style smoothing: all new values are computed from the previous pass before any of
    // them are written back, so the visiting order does not affect the result.
    for (int i = 0; i < 10; i++)
    {
      var newValues = new IwTArray<IwVector3d>();
      newValues.SetSize(clusters.Size);
      var newMinSizes = new IwTArray<double>();
      newMinSizes.SetSize(clusters.Size);
      for (int j = 0; j < clusters.Size; j++)
      {
        int index = clusters[j];
        m_mesh.GetAdjacentVertexIndices(index, adjacentVertexIndices);
        IwVector3d average = IwVector3d.Zero;
        double averageMinSizes = 0;
        int count = 0;
        for (int k = 0; k < adjacentVertexIndices.Size; k++)
        {
          int adjacentIndex = adjacentVertexIndices[k];
          if (V.Contains(adjacentIndex))
          {
            average += directionAtVertex[adjacentIndex];
            averageMinSizes += minSizeAtVertex[adjacentIndex];
            count++;
          }
        }
        if (count > 0)
        {
          averageMinSizes /= count;
          average /= count;
          // Each value moves halfway towards its neighbours' mean; for example, an own size of 2
          // with a neighbour mean of 4 becomes 3.
          newValues[j] = (directionAtVertex[index] + average) / 2;
          newMinSizes[j] = (minSizeAtVertex[index] + averageMinSizes) / 2;
        }
      }
      for (int k = 0; k < clusters.Size; k++)
      {
        int index = clusters[k];
        directionAtVertex[index] = newValues[k];
        minSizeAtVertex[index] = newMinSizes[k];
      }
    }
    
    var ret = new IwTArray<VertWithDirAndCurvature>();
    for (int i = 0; i < clusters.Size; i++) {
      int index = clusters[i];
      IwVector3d updir = directionAtVertex[index];
      double sizeAtVertex = minSizeAtVertex[index];
      // Returns a unit direction; a zero vector stays zero.
      updir.UnitizeIfNonZero();
      ret.Add(new VertWithDirAndCurvature(index, updir, sizeAtVertex));
    }
    return ret;
  }

  /// <summary>
  /// Replaces per-corner normals with one normal per vertex, each being the sum of incident face
  /// normals weighted by the corner angle at that vertex. Face normal indices are then set equal to
  /// face vertex indices, and the edge topology built here is removed again.
  /// </summary>
  internal void CreateOneToOneNormalPointMapping(IwMesh mesh)
  {
    //  Build edge topology
    mesh.CreateEdgeTopology();

    //  Compute the face normals
    var allFaceNormals = mesh.CreateAllFaceNormals();

    //  We trust the original mesh triangle point normals so don't mess with them.
    //  Replace them with per ON VERTEX averaged normals
    mesh.NormalVectors.SetSize(mesh.VertexPoints.Size);
    int count = mesh.VertexPoints.Size;
    int coreCount = Environment.ProcessorCount;
    // Example: 1000 vertices on 8 cores gives ranges of 125 vertices; Max keeps the range size at
    // least 1 when there are fewer vertices than cores.
    int meshChunkSize = Math.Max(1, count / coreCount);
    var partition = Partitioner.Create(fromInclusive: 0, toExclusive: count, rangeSize: meshChunkSize);

    //  For each ON VERTEX, gather the face normal weighted by angle
    Parallel.ForEach(partition, range =>
    {
      // Each range owns disjoint vertex indices, so parallel writes to NormalVectors never touch
      // the same slot.
      int localFromInclusive = range.Item1;
      int localToExclusive = range.Item2;

      var edgeIndicesOfVertex = new IwTArray<int>();
      for (int iVertex = localFromInclusive; iVertex < localToExclusive; iVertex++)
      {
        mesh.GetEdgeIndicesOfVertexIndex(iVertex, edgeIndicesOfVertex);

        var edgeWeightedNormal = IwVector3d.Zero;
        foreach (var edgeIndex in edgeIndicesOfVertex)
        {
          var edge0 = mesh.MeshEdges[edgeIndex];
          int faceIndex = edge0.faceIndex;
          IwVector3d normal = allFaceNormals[faceIndex];

          var startVertex = mesh.VertexPoints[edge0.startVertex];
          var endVertex = mesh.VertexPoints[edge0.endVertex];

          // The clockwise neighbouring edge supplies the third point, so dir0 and dir1 span the
          // corner angle at startVertex.
          IwMeshEdge edge1 = edge0.GetCWEdge(mesh);
          var a = mesh.VertexPoints[edge1.startVertex];
          IwVector3d dir0 = endVertex - startVertex;
          IwVector3d dir1 = a - startVertex;
          dir0.UnitizeIfNonZero();
          dir1.UnitizeIfNonZero();
          // Both vectors are already unit length or zero, so the denominator is 1 or 0; the
          // threshold skips corners touching degenerate edges.
          double denominator = Math.Sqrt(dir0.Dot(dir0) * dir1.Dot(dir1));
          if (denominator > 1e-12)
          {
            double weight = Math.Acos(dir0.Dot(dir1) / denominator);
            // Rounding can push the cosine slightly outside [-1, 1], which makes Acos return NaN;
            // a weight of 1 is used instead.
            if (double.IsNaN(weight))
              weight = 1;

            edgeWeightedNormal += normal * weight;
          }
        }

        //  Guard against zero
        if (edgeWeightedNormal.LengthSquared() < 1e-24)
          edgeWeightedNormal = IwVector3d.UnitZ;

        // The earlier guard ensures a non-zero vector here, falling back to +Z for isolated or
        // fully degenerate vertices.
        edgeWeightedNormal.Unitize();
        mesh.NormalVectors[iVertex] = edgeWeightedNormal;
      }
    });

    //  Set all normals to ON VERTEX rather than tri corner.
    //  This way each ON VERTEX has one normal which will be the weighted average of all
    //  connect tri normals.  Set FaceNormalIndices  = FaceVertexIndices 
    mesh.FaceNormalIndicies = new IwTArray<int>();
    mesh.FaceNormalIndicies.Append(mesh.FaceVertexIndicies);
    // Marks the mesh so that downstream code treats normals as indexed by vertex.
    mesh.OneToOneNormals = true;

    //  Lets ditch the edge topology.
    mesh.CleanupEdgeTopology();
  }

  /// <summary>
  /// Runs the whole pipeline and returns a new poly brep. Optional through-points, with matching
  /// vectors, pull nearby vertices of the subdivided mesh onto them as fixed constraints for the
  /// field solve.
  /// </summary>
  public IwPolyBrep QuadWrapMesh(IwTArray<IwVector3d> optThroughPoints = null, IwTArray<IwVector3d> optThroughVectors = null)
  {
    var hp = new HiPerfTimer();
    hp.Start();
    IwMeshStats meshStats = IwMeshStats.ComputeMeshStats(m_mesh);
    m_mesh.ClearStringEdges();
    if (CreaseAngle > 0) {
        m_mesh.CreateCreaseEdgeStrings(CreaseAngle);
    }

    if (FollowBoundary) {
      m_mesh.CreateBoundaryEdgeStrings(null, 0);
    }

    //  Check the overall dimensions of the mesh.
    //  If the mesh is broader than a target, subdivide the mesh to have it at least a minimum element size.
    IwExtent3d  meshBox = meshStats.MeshBox;
    IwVector3d diagonalVector = meshBox.DiagonalVector;
    // The largest extent of the bounding box serves as the model scale for the ratios and the
    // projection tolerance below.
    double size = diagonalVector.MaxDimension;
    Console.WriteLine("Quad Size Absolute = {0}", QuadSizeAbsolute);
    // Smaller quads relative to the model get fewer subdivided edges per quad. Example: with size
    // = 1000 and QuadSizeAbsolute = 4, 4 < 5 selects 2, while 4 is not below 3, so the value stays
    // 2 and the edge limit becomes 2.
    double idealEdgeLength =  2.5;
    if (QuadSizeAbsolute < .5 * size/100)
      idealEdgeLength =  2;
    if(QuadSizeAbsolute < .3 * size/100)
      idealEdgeLength =  1.75;

    double maxSubdividedEdgeLength = QuadSizeAbsolute / idealEdgeLength;

    //  Account for smoothing group divisor.
    var smoothingGroups = m_mesh.FaceSmoothingGroups;
    if (smoothingGroups != null)
    {
      int maxSmoothingGroup = 0;
      foreach (var tt in smoothingGroups)
      {
        if (tt > maxSmoothingGroup)
          maxSmoothingGroup = tt;
      }

      // Each step of the highest smoothing group halves the edge limit again, from 1/2 at group 1
      // to 1/16 at group 4; higher groups, or a maximum of 0, leave it unchanged.
      if (maxSmoothingGroup == 1)
        maxSubdividedEdgeLength = maxSubdividedEdgeLength / 2;
      else if (maxSmoothingGroup == 2)
        maxSubdividedEdgeLength = maxSubdividedEdgeLength / 4;
      else if (maxSmoothingGroup == 3)
        maxSubdividedEdgeLength = maxSubdividedEdgeLength / 8;
      else if (maxSmoothingGroup == 4)
        maxSubdividedEdgeLength = maxSubdividedEdgeLength / 16;
    }

    int coreCount = Environment.ProcessorCount;

    hp.ShowAndReStart("Compute Mesh Stats");

    //  Subdivide.
    ReportProgress("Subdividing Mesh", 5);
    // Subdivision also runs when edge lengths are very uneven, and the limit is then clamped to
    // twice the average edge length.
    if (meshStats.MaximumEdgeLength > maxSubdividedEdgeLength ||
      meshStats.MaximumEdgeLength > meshStats.AverageEdgeLength * 2)
    {
      Console.WriteLine("Subdividing Mesh Required");
      maxSubdividedEdgeLength = Math.Min(maxSubdividedEdgeLength, meshStats.AverageEdgeLength * 2);
      var subdivider = new IwMeshSubdivider(m_mesh.VertexPoints, m_mesh.NormalVectors, meshStats.MeshBox, maxSubdividedEdgeLength);
      subdivider.Subdivide(m_mesh);
      m_subdividedMesh = subdivider.GetAndRemoveMesh();
      // Crease and boundary edge strings marked above are carried onto the new mesh so that the
      // solve still sees them.
      m_mesh.MoveEdgeStringsToSubdividedMesh(m_subdividedMesh);

      subdivider.Dispose();
      m_subdividedMeshCreated = true;

      Console.WriteLine("Start Vertices/Faces={0}/{1},  Final Vertices/Faces={2}/{3}", m_mesh.NumberOfVertices, m_mesh.NumberOfFaces, m_subdividedMesh.NumberOfVertices, m_subdividedMesh.NumberOfFaces);
      hp.ShowAndReStart("Subdivision Time");
    }
    else
    {
      m_subdividedMesh = m_mesh;
      m_subdividedMeshCreated = false;
    }

    m_subdividedMesh.CreateEdgeTopology();
    hp.ShowAndReStart("Create Edge Topology");

    //  Create ON VERTEX normals.
    ReportProgress("Create Edge Topology", 10);
    CreateOneToOneNormalPointMapping(m_subdividedMesh);

    IwTArray<int> namedVertexIndices = null;
    IwTArray<IwVector3d> namedVertexVectors = null;

    if (optThroughPoints != null && optThroughPoints.Size > 0)
    {
      // The tolerance passed is the subdivided edge limit, tying the snapping distance to the
      // local mesh resolution.
      m_subdividedMesh.CollapseMeshVerticesToThroughPoints(optThroughPoints, optThroughVectors, maxSubdividedEdgeLength, out namedVertexIndices, out namedVertexVectors);
    }

    hp.ShowAndReStart("Create Normals");

    //  This gives us a way to say how long an edge should be at a vertex.
    ReportProgress("Create Normals", 15);

    IwTArray<double> dualAreas = IwMeshStats.ComputeDualVertexAreas(m_subdividedMesh);
    hp.ShowAndReStart("Compute Dual OnVertex Areas");

    ReportProgress("Compute Dual OnVertex Areas", 25);
    IwMeshAdjacencyMatrix adjacencyMatrix = IwMeshAdjacencyMatrix.CreateAdjacencyMatrixUniform(m_subdividedMesh);
    hp.ShowAndReStart("Create Adjacency Information");
    ReportProgress("Create Adjacency Information", 35);

    var multiResolutionHierarchy = new IwMultiResolutionHierarchy(m_subdividedMesh, adjacencyMatrix, dualAreas, QuadSizeAbsolute);
    multiResolutionHierarchy.Build(true);

    Console.WriteLine("Build Multi Resolution Hierarchy");
    ReportProgress("Build Multi Resolution Hierarchy", 40);
    hp.ShowAndReStart("Build Multi Resolution Hierarchy");
    multiResolutionHierarchy.ResetSolution();
    hp.ShowAndReStart("Reset Solution");
    // Constraints are cleared before strokes and collapsed points are added, and they are
    // propagated only after all of them are present.
    multiResolutionHierarchy.ClearConstraints();
    multiResolutionHierarchy.AddStrokes();
    if (namedVertexIndices != null)
    {
      multiResolutionHierarchy.m_collapsedVertices.Append(namedVertexIndices);
      multiResolutionHierarchy.m_collapsedVertexVectors.Append(namedVertexVectors);
    }
    multiResolutionHierarchy.AddCollapsedPointsAndVectors();
    multiResolutionHierarchy.PropagateConstraints();

    // Four-fold symmetry for both the orientation and the position fields is what makes the
    // extracted graph quad-dominant.
    int RoSy = 4;
    int PoSy = 4;
    bool extrinsic = true;
    var wrapOptimizer = new IwWrapOptimizer(multiResolutionHierarchy, false);
    wrapOptimizer.OrientationSymmetry = RoSy;
    wrapOptimizer.PositionSymmetry = PoSy;
    wrapOptimizer.m_extrinsic = extrinsic;

    // Orientations must be solved before singularities and positions, which depend on the
    // orientation field.
    wrapOptimizer.OptimizeOrientations(-1);

    ReportProgress("Optimize Orientations", 45);
    Console.WriteLine("Optimize Orientations Finished");
    hp.ShowAndReStart("Optimize Orientations");

    var singularOrientationMap1 = new Dictionary<int, int>();

    wrapOptimizer.ComputeOrientationSingularities(singularOrientationMap1);
    hp.ShowAndReStart("Compute Orientation Singularities");
    Console.Write("Orientation Singularities = {0}", singularOrientationMap1.Count);
    Console.WriteLine();

    wrapOptimizer.OptimizePositions(-1);

    Console.WriteLine("Optimize Positions Finished");
    ReportProgress("Optimize Positions", 55);
    hp.ShowAndReStart("Optimize Positions");
    multiResolutionHierarchy.ExtractGraph(out var graphVertices, out var graphPoints, out var graphNormals, out var graphValences);
    ReportProgress("Extract Graph", 65);
    hp.ShowAndReStart("Extract Graph");
    Console.WriteLine("Extract Graph - Points = {0}", graphPoints.Size);

    if (IwMultiResolutionHierarchy.HasBadAdjacency(graphVertices))
    {
      IwAssert.Fails();
    }

    int count = graphPoints.Size;
    var partition = Partitioner.Create(fromInclusive: 0, toExclusive: count, rangeSize: Math.Max(1, count / coreCount));
    //  Drop the points to the surface
    m_mesh.ClosestPointWithNormal(graphPoints[0], size * 1e-06, graphNormals[0],
        out var valid, out var cpPoint, out var cpNormal);
    // Each point is snapped to the closest point on the original input mesh, with its unit normal;
    // ranges are disjoint, so the array writes do not collide.
    Parallel.ForEach(partition, range =>
    {
      int localFromInclusive = range.Item1;
      int localToExclusive = range.Item2;
      for (int iPoint = localFromInclusive; iPoint < localToExclusive; iPoint++)
      {
        m_mesh.ClosestPointWithNormal(graphPoints[iPoint], size * 1e-06, graphNormals[iPoint],
            out var localValid, out var localCpPoint, out var localCpNormal);
        graphPoints[iPoint] = localCpPoint;
        localCpNormal.Unitize();
        graphNormals[iPoint] = localCpNormal;
      }
    });

    var adjacencyMatrix1a = new IwAdjacencyMatrix(graphPoints, graphVertices, graphNormals, graphValences);
    ReportProgress("Drop Points to Original Mesh", 65);
    hp.ShowAndReStart("Drop Points to Original Mesh");
    var polyMesh = adjacencyMatrix1a.BuildWirePolyBrepFromAdjacencyMatrix(meshStats.MeshBox,
      out var polyVertexToPoint, out var wasOriginalLaminar, out var wasOriginalNonManifold);
    //  Make all the faces based on mesh topology an original normals. 
    hp.ShowAndReStart("BuildWirePolyBrepFromAdjacencyMatrix");

    // Face building is driven by the original mesh and its normals together with the laminar and
    // non-manifold flags returned by the wire build.
    var createfacesOnWirepolyBrep = new IwCreateFacesOnWirePolyBrep(polyMesh, m_mesh, 0, 0, 0, this.NotClosedSolid, polyVertexToPoint, QuadSizeAbsolute, wasOriginalLaminar, wasOriginalNonManifold);
    createfacesOnWirepolyBrep.BuildFacesOnWirePolyBrep(this.FollowBoundary);
    ReportProgress("BuildFacesOnWirePolyBrep", 75);
    hp.ShowAndReStart("BuildFacesOnWirePolyBrep");

    // Cleanup stray shells.

    var shells = new IwTArray<IwPolyShell>();
    polyMesh.GetPolyShells(shells);
    // Expects at least one shell; every face of the later shells is moved into the first one,
    // leaving a single shell.
    IwPolyShell firstShell = shells[0];
    var faces = new IwTArray<IwPolyFace>();
    for (int iShell = 1; iShell < shells.Size; iShell++)
    {
      shells[iShell].GetPolyFaces(faces);
      foreach (var polyFace in faces)
      {
        shells[iShell].Remove(polyFace);
        firstShell.PostInsert(polyFace);
      }

      var polyRegion = shells[iShell].PolyRegion;
      polyRegion.Remove(shells[iShell]);
      shells[iShell].Dispose();

      // A region emptied by removing its shell is disposed as well, so no empty regions remain.
      if (polyRegion.ListCount == 0)
        polyRegion.Dispose();
    }

    IwQuadWrapCleanup.RemoveTriangleEdgesWithWeighting(polyMesh, 60, 45);

    //  Stop internal timer and report all operations at debug level.
    hp.ShowAndReStart("Build Poly Brep from Graph");
    Console.WriteLine("Build PolyBrep From Graph");
    Console.WriteLine("polyBrep = {0}", polyMesh);

    ReportProgress("Cleanup Of PolyBrep", 80);
    return polyMesh;
  }

  /// <summary>
  /// Debug check: for each manifold edge, a binormal angle within 5 degrees of 0 or 360 is treated
  /// as a fold, asserts, and draws the brep with that edge highlighted.
  /// </summary>
  internal void ValidateBinormals(IwPolyBrep poly)
  {
    foreach (var polyFace in poly.GetPolyFaces())
    {
      // The face normals are requested before the edge checks, and the returned values are
      // discarded.
      _ = polyFace.GetNormal(true);
    }

    foreach (var polyEdge in poly.GetPolyEdges())
    {
      if (polyEdge.IsManifold())
      {
        double deg = polyEdge.CalculateBinormalAngleInDegrees();

        if (deg < 5 || deg > 355)
        {
          IwAssert.Fails("Fails Validate Binormals");
          Gfx.Erase();
          poly.DrawAndShow();
          Gfx.Cyan();
          polyEdge.DrawAndShow();
        }
      }
    }
  }

  /// <summary>
  /// Removes the faces around lamina vertices that have at most three starting edges, including the
  /// faces across each edge's radial partner. It then rebuilds wire edges along the new lamina
  /// borders.
  /// </summary>
  internal void Cleanup3EdgeLaminaVertices(IwPolyBrep poly)
  {
    var v = poly.GetPolyVertices();
    var edges = new IwTArray<IwPolyEdge>();
    // The set removes duplicates, since neighbouring edges share faces.
    var faces = new HashSet<IwPolyFace>();
    foreach (var polyVertex in v)
    {
      if (polyVertex.IsLaminaVertex())
      {
        polyVertex.GetStartingPolyEdges(edges);
        if (edges.Size <= 3)
        {
          foreach (var edge in edges)
          {
            if (edge.PolyFace != null)
            {
              faces.Add(edge.PolyFace);
            }

            if (edge.Radial != null && edge.Radial.PolyFace != null)
            {
              faces.Add(edge.Radial.PolyFace);
            }
          }
        }
      }
    }

    var facesBuild = new IwTArray<IwPolyFace>(faces);
    poly.DeletePolyFaces(facesBuild, false, true, true);
    poly.CreateWireEdgesOnLaminas();
  }

  /// <summary>
  /// Depth-first walk from the start edge's face, crossing only manifold edges, collecting the
  /// faces reached. It returns early once the result holds maxCount or more faces.
  /// </summary>
  internal IwTArray<IwPolyFace> TraverseInsideNonManifoldEdges(IwPolyEdge startEdge, int maxCount)
  {
    var result = new IwTArray<IwPolyFace>();

    var facesUsed = new IwHashArray<IwPolyFace>(result, 20);
    IwPolyFace startingPolyFace = startEdge.PolyFace;
    result.Add(startingPolyFace);
    var stack = new IwTArray<IwPolyFace>();
    stack.Add(startingPolyFace);
    var edges = new IwTArray<IwPolyEdge>();
    while (stack.Size > 0)
    {
      var f = stack.LastElement;
      stack.RemoveLast();
      f.GetPolyEdges(edges);
      foreach (var inEdge in edges)
      {
        if (inEdge.IsManifold())
        {
          var polyFace = inEdge.Radial.PolyFace;
          // Faces are marked when they are pushed, so each face is pushed at most once even when
          // it is reachable through several edges.
          if (!facesUsed.Contains(polyFace))
          {
            stack.Add(polyFace);
            facesUsed.AddUnique(polyFace);

            if (result.Size >= maxCount)
              return result;
          }
        }
      }
    }

    return result;
  }

  /// <summary>
  /// Pairs a vertex index with its curvature radius; ordering by Radius alone means equal radii
  /// have no defined order after sorting.
  /// </summary>
  internal struct VertWithRad : IComparable<VertWithRad>
  {
    internal int Vert;
    internal double Radius;

    internal VertWithRad(int vert, double radius)
    {
      Vert = vert;
      Radius = radius;
    }

    public int CompareTo(VertWithRad that)
    {
      return Radius.CompareTo(that.Radius);
    }
  }
}
