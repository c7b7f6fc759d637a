/*
 * Wraps an input mesh in a polygon brep built from quad faces whose size is set by an absolute
 * quad length, and separately estimates a curvature direction and radius per vertex. QuadWrapMesh
 * drives the pipeline: it marks crease and boundary edge strings and subdivides the mesh when its
 * edges are too long for the target size. It then builds per-vertex normals and feeds dual vertex
 * areas and an adjacency matrix into a multi-resolution hierarchy and wrap optimizer. Their quad
 * points are snapped back onto the input mesh and assembled into an IwPolyBrep. m_SubdivvedMesh is
 * either a new mesh or the input mesh itself, and m_OwnsSubdividedMesh records which, so Dispose
 * frees only the former.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Entity;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Exchange;

using Adjacency;

namespace Teltazo.SolidsApplications
{
  public class IwQuadWrapWithCurvature : IwAObject
  {
    IwMesh m_InputMesh;
    /// <summary>
    /// True only when m_SubdivvedMesh was created by subdivision in QuadWrapMesh; false when it is
    /// the same object as m_InputMesh.
    /// </summary>
    bool m_OwnsSubdividedMesh;
    IwMesh m_SubdivvedMesh;
    BackgroundWorker m_Worker;

    bool m_FollowBoundary;
    bool m_NotClosedSolid;
    double m_QuadSizeAbsolute;
    double m_CreaseAngle;

    public IwQuadWrapWithCurvature(IwMesh mesh, double absoluteQuadSize, bool notClosedSolid, bool followBoundary, double creaseAngle)
    {  
      CreaseAngle = creaseAngle; 
      m_InputMesh = mesh;
      QuadSizeAbsolute = absoluteQuadSize;
      NotClosedSolid = notClosedSolid;
      FollowBoundary = followBoundary;
      
    }

    public BackgroundWorker Worker
    {
      get { return m_Worker; }
      set { m_Worker = value; }
    }


    /// <summary>
    /// Assigning this property leaves m_OwnsSubdividedMesh unchanged, so Dispose still decides by
    /// the last QuadWrapMesh run whether to dispose the assigned mesh.
    /// </summary>
    public IwMesh SubdividedMesh
    {
      get { return m_SubdivvedMesh; }
      set { m_SubdivvedMesh = value; }
    }

    public bool FollowBoundary
    {
      get { return m_FollowBoundary; }
      set { m_FollowBoundary = value; }
    }
    
    public bool NotClosedSolid
    {
      get { return m_NotClosedSolid;}
      set { m_NotClosedSolid = value;}
    }

    public double QuadSizeAbsolute
    {
      get { return m_QuadSizeAbsolute; }
      set { m_QuadSizeAbsolute = value; }
    }

    public double CreaseAngle
    {
        get { return m_CreaseAngle; }
        set { m_CreaseAngle = value; }
    }
    /// <summary>
    /// Returns sqrt(3)/2, about 0.8660, the sine of 60 degrees.
    /// </summary>
    public double DotAngle60 { get { return Math.Sqrt(3.0) / 2.0; } }

 
    /// <summary>
    /// The subdivided mesh is disposed only when this object created it. When it aliases the input
    /// mesh, the caller's mesh stays alive and only the reference is dropped.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (!IsDisposed)
      {
        if (disposing)
        {
          if (m_OwnsSubdividedMesh && m_SubdivvedMesh != null)
          {
            m_SubdivvedMesh.Dispose();
          }
          m_SubdivvedMesh = null;
        }
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Does nothing when no worker is attached. The worker receives the percentage first and the
    /// text as its user state.
    /// </summary>
    public void ReportProgress(string infoString, int progressPercent)
    {
      if (m_Worker != null) 
      {
        m_Worker.ReportProgress(progressPercent, infoString);
      }
    }

    public static void WriteOrTestPointArray(string fileName, IwTArray<IwVector3d> pointArray)
    {
    } 

    /// <summary>
    /// Estimates, for each input vertex, the smallest radius implied by each pair of consecutive
    /// face corners. It keeps the high-curvature vertices (radius below half the quad size) that
    /// form connected patches of more than 20 vertices, and returns a unit tangent direction and
    /// that radius for each of them.
    /// </summary>
    public IwTArray<VertWithDirAndCurvature> ComputeMeshCurvature()
    {
      m_InputMesh.CreateOneToOneNormalPointMapping();
      int m_InputMeshNumberOfVertices = m_InputMesh.NumberOfVertices;
      IwTArray<double> minVertReciprocalRadiusPointDistance = new IwTArray<double>();
      IwTArray<IwVector3d> minVertTangentDirection = new IwTArray<IwVector3d>();
      // Every vertex starts at Double.MaxValue, so a vertex that no face pair ever updates can
      // never pass the half-quad-size test below.
      minVertReciprocalRadiusPointDistance.SetSize(m_InputMeshNumberOfVertices);
      for (int vIx = 0; vIx < minVertReciprocalRadiusPointDistance.Size; vIx++)
      {
        minVertReciprocalRadiusPointDistance[vIx] = Double.MaxValue;
      }
      minVertTangentDirection.SetSize(m_InputMeshNumberOfVertices);

     

      IwTArray<IwVector3d>pointStore = new IwTArray<IwVector3d>();
      IwTArray<IwVector3d> normalStore = new IwTArray<IwVector3d>();

      IwTArray<int> vertIndices = new IwTArray<int>();

      int numberOfMeshFaces = m_InputMesh.NumberOfFaces;
      for (int faceIx = 0; faceIx < numberOfMeshFaces; faceIx++)
      {
        m_InputMesh.GetFacePointsAndNormals(faceIx, pointStore, normalStore);
        m_InputMesh.GetVertexIndicesOfFaceIndex(faceIx, vertIndices);

        // The walk starts with the last corner as P0, so each face is traversed as a closed loop
        // of (previous, current) corner pairs, wrapping around to the first corner.
        IwVector3d P0 = pointStore.LastElement;
        IwVector3d N0 = normalStore.LastElement;

        for (int vIx = 0; vIx < pointStore.Size; vIx++)
        {
          IwVector3d P1 = pointStore[vIx];
          IwVector3d N1 = normalStore[vIx];

          IwVector3d A0 = new IwVector3d();
          IwVector3d D0 = new IwVector3d();
          // The two tangent planes meet in a line through A0 with direction D0. Everything below
          // works in the plane through A0 perpendicular to that line. Parallel tangent planes give
          // no line, and that pair is skipped.
          if (IwGeometryUtilities.IntersectTwoPlanes(P0, N0, P1, N1, ref A0, ref D0))
          {
            IwVector3d P0P = new IwVector3d();
            IwGeometryUtilities.PointProjectToPlane(P0, A0, D0, ref P0P);

            IwVector3d P1P = new IwVector3d();
            IwGeometryUtilities.PointProjectToPlane(P1, A0, D0, ref P1P);

            IwVector3d N0P = new IwVector3d();
            IwGeometryUtilities.VectorProjectToPlane(N0, D0, ref N0P);
            N0P.UnitizeIfNonZero();

            IwVector3d N1P = new IwVector3d();
            IwGeometryUtilities.VectorProjectToPlane(N1, D0, ref N1P);
            N1P.UnitizeIfNonZero();


            // C0 and C1 act as normals of the planes through P1P and P0P. The third plane is the
            // section plane itself, so the three-plane intersection gives one point of that
            // section.
            IwVector3d C0 = N1P * D0;
            IwVector3d C1 = N0P * D0;
          
            IwVector3d intPoint = new IwVector3d();
            if (IwGeometryUtilities.IntersectThreePlanes(A0, D0, P0P, C1, P1P, C0, ref intPoint))
            {
              // The averaged distance from both projected corners to that point is the radius
              // estimate. For example, distances 4.0 and 6.0 give 5.0, which is kept only if it is
              // below the current vertex minimum.
              double medPoint = (P0P.DistanceBetween(intPoint) + P1P.DistanceBetween(intPoint)) / 2.0;
              if (medPoint < minVertReciprocalRadiusPointDistance[vertIndices[vIx]])
              {
                minVertReciprocalRadiusPointDistance[vertIndices[vIx]] = medPoint;
                // The stored direction is the intersection line direction scaled by the quad size.
                // Only its orientation matters later, because the result is unitized before it is
                // returned.
                minVertTangentDirection[vertIndices[vIx]] = D0*this.QuadSizeAbsolute;
              }
            }
          }
          
          // The current corner becomes the previous one for the next pair. The radius is always
          // recorded against the vertex at vIx.
          P0 = P1;
          N0 = N1;
        }

      }


      HashSet<int> checkedVerts = new HashSet<int>();
      IwTArray<VertWithRad> smallestVertsWithRad = new IwTArray<VertWithRad>();
      for (int vertIx = 0; vertIx < m_InputMeshNumberOfVertices; vertIx++)
      {
        double rad = minVertReciprocalRadiusPointDistance[vertIx];
        // Only vertices whose radius is below half the quad size are candidates. With
        // QuadSizeAbsolute 10, a vertex with radius 4.9 qualifies and one with 5.0 does not.
        if (rad < QuadSizeAbsolute / 2.0)
        {         
          smallestVertsWithRad.Add(new VertWithRad(vertIx, rad));
          checkedVerts.Add(vertIx);
        }    
      }
      // The sort runs over the raw DataArray, so its length is first made to match the number of
      // added entries.
      smallestVertsWithRad.SetSizeExact(smallestVertsWithRad.Size);
      Array.Sort(smallestVertsWithRad.DataArray);

      IwTArray<int> patches = new IwTArray<int>();
      HashSet<int> usedVerts = new HashSet<int>();
      int currentSortedIndex = 0;
      bool searchOk = false;
      // Each pass seeds a patch at the unused candidate with the smallest radius. The loop ends
      // when every candidate has been used.
      while (!searchOk)
      {
        int vertIx = -1;
        // Candidates already absorbed into an earlier patch are skipped. currentSortedIndex only
        // moves forward, so each candidate is examined at most once as a seed.
        while (vertIx == -1 && currentSortedIndex < smallestVertsWithRad.Size)
        {
          VertWithRad currentVertRad = smallestVertsWithRad[currentSortedIndex];  
          if (usedVerts.Contains(currentVertRad.Vert))
          {
            currentSortedIndex++;            
            continue;
          }
          vertIx = currentVertRad.Vert;
          break;
        }

        if (vertIx == -1)
          break;

        IwTArray<int> vertIxStack = new IwTArray<int>();
        IwTArray<int> vertIxViaStack = new IwTArray<int>();

        vertIxStack.Add(vertIx);
        vertIxViaStack.Add(vertIx);
        bool isNew = usedVerts.Add(vertIx);

        IwTArray<int> foundPatch = new IwTArray<int>();
        IwTArray<int> edgeIndices = new IwTArray<int>();
        while (vertIxStack.Size > 0)
        {
          int affectVert = vertIxStack.LastElement;
          int viaVertIx = vertIxViaStack.LastElement;

          IwVector3d currentVertexPoint = m_InputMesh.VertexPoints[affectVert];
          vertIxStack.RemoveLast();

          // Each vertex is compared with the vertex it was reached from (the seed with itself).
          // When the two directions point into opposite half-spaces, the vertex's direction is
          // negated, so a patch ends up consistently oriented along its traversal tree.
          IwVector3d viaVertDir = minVertTangentDirection[viaVertIx];
          IwVector3d currentVertDir = minVertTangentDirection[affectVert];
          if (currentVertDir.Dot(viaVertDir) < 0.0)
          {
            minVertTangentDirection[affectVert] = -currentVertDir;
          }

          foundPatch.Add(affectVert);

          m_InputMesh.GetEdgeIndicesOfVertexIndex(affectVert, edgeIndices);
          foreach (var edgeIx in edgeIndices)
          {
            int otherVert = m_InputMesh.MeshEdges[edgeIx].endVertex;
            // The flood fill crosses only edges to other candidate vertices not yet used, and only
            // when they lie within five quad sizes of the current vertex.
            if (!checkedVerts.Contains(otherVert))
              continue;
            if (usedVerts.Contains(otherVert))
              continue;
            IwVector3d currentVertexPointOther = m_InputMesh.VertexPoints[otherVert];
            double currentDist = currentVertexPointOther.DistanceBetween(currentVertexPoint);
            if (currentDist > this.QuadSizeAbsolute * 5.0)
              continue;

            isNew = usedVerts.Add(otherVert);
            vertIxStack.Add(otherVert);
            vertIxViaStack.Add(affectVert);
  
          }
        }
        // Patches of 20 or fewer vertices are dropped. Their vertices remain in usedVerts, so they
        // never seed or join a later patch.
        if (foundPatch.Size > 20)
        {
          patches.Append(foundPatch);
        }       
      }
      HashSet<int> pathVerts = new HashSet<int>();
      foreach (int patchVert  in patches)
      {
        bool isNew = pathVerts.Add(patchVert);
      }

      IwTArray<int> adjacentVerts = new IwTArray<int>();
      // Ten smoothing rounds. In each round a patch vertex's direction becomes the mean of its own
      // direction and the average over its adjacent patch vertices. For example, own (2,0,0) with
      // neighbours (0,2,0) and (2,2,0) gives (1.5,1,0).
      for (int iter = 0; iter < 10; iter++)
      {
        // New values go into a separate array and are written back only after the whole round, so
        // every vertex in a round reads the previous round's directions.
        IwTArray<IwVector3d> newVertTangents = new IwTArray<IwVector3d>();
        newVertTangents.SetSize(patches.Size);
       
        for (int pIx = 0; pIx < patches.Size; pIx++)
        {
          int patchVert = patches[pIx];
          m_InputMesh.GetAdjacentVertexIndices(patchVert, adjacentVerts);       
          IwVector3d diffVect = IwVector3d.Zero;
          int hitCount = 0;
          for (int eIx = 0;eIx < adjacentVerts.Size;eIx++)
          {
            int adjVert = adjacentVerts[eIx];
            if (pathVerts.Contains(adjVert))
            {
              diffVect += minVertTangentDirection[adjVert];
              hitCount++;
            }
          }
          if (hitCount > 0)
          {
            diffVect /= hitCount;
            newVertTangents[pIx] = (minVertTangentDirection[patchVert] + diffVect)/ 2.0;
          }
        }
        for (int pIx = 0; pIx < patches.Size; pIx++)
        {
          int patchVert = patches[pIx];
          minVertTangentDirection[patchVert] = newVertTangents[pIx];
        }
      }

      IwTArray<VertWithDirAndCurvature> vertsWithDirAndCurvature = new IwTArray<VertWithDirAndCurvature>();
      // Output order follows the patch order, and the radius is the unmodified minimum from the
      // first loop.
      for (int pIx = 0; pIx < patches.Size; pIx++)
      {
        int patchVert = patches[pIx];
        IwVector3d patchVertDirection = minVertTangentDirection[patchVert];
        double patchVertRadius = minVertReciprocalRadiusPointDistance[patchVert];
        patchVertDirection.UnitizeIfNonZero();
        vertsWithDirAndCurvature.Add(new VertWithDirAndCurvature(patchVert,patchVertDirection,patchVertRadius));
      }
      return vertsWithDirAndCurvature;
    }
    /// <summary>
    /// Orders candidates by Radius alone, so Array.Sort puts the smallest radius first. Equal radii
    /// compare as equal and keep no defined order.
    /// </summary>
    public struct VertWithRad : IComparable<VertWithRad>
    {
      public int Vert;
      public double Radius;
      public VertWithRad(int vert, double radius)
      {
        Vert = vert;
        Radius = radius;
      }

      public int CompareTo(VertWithRad that)
      {
        return this.Radius.CompareTo(that.Radius);
      }
    }
    /// <summary>
    /// Builds one unit normal per vertex from the surrounding face normals and makes each face
    /// corner use the normal whose index equals its vertex index.
    /// </summary>
    public void CreateOneToOneNormalPointMapping(IwMesh mesh)
    {

      mesh.CreateEdgeTopology();
      IwTArray<IwVector3d> faceNormals = mesh.CreateAllFaceNormals();
      mesh.NormalVectors.SetSize(mesh.VertexPoints.Size);
      int numberOfMeshVertices = mesh.VertexPoints.Size;
      int processorCount = Environment.ProcessorCount;
      // Vertex indices are split into contiguous ranges of about vertexCount / processorCount
      // each, and Math.Max keeps the range size at least 1. For example, 10000 vertices on 8
      // processors give ranges of 1250. Each range writes only its own normal slots.
      var result = Parallel.ForEach(Partitioner.Create(0, numberOfMeshVertices, Math.Max(1, numberOfMeshVertices / processorCount)), tuple =>
      {
        IwTArray<int> vertexAssociatedFaces = new IwTArray<int>();
        for (int vertInMeshSet = tuple.Item1; vertInMeshSet < tuple.Item2; vertInMeshSet++)
        {
          // Each range has its own list because a shared list would be overwritten by other
          // threads. The face of every edge starting at the vertex contributes its unweighted
          // normal.
          mesh.GetEdgeIndicesOfVertexIndex(vertInMeshSet, vertexAssociatedFaces);

          IwVector3d normalSum = new IwVector3d();
          for (int i = 0; i < vertexAssociatedFaces.Size; i++)
          {
            int faceIndex = mesh.MeshEdges[vertexAssociatedFaces[i]].faceIndex;
            normalSum += faceNormals[faceIndex];
          }
          normalSum.UnitizeIfNonZero();
          mesh.NormalVectors[vertInMeshSet] = normalSum;
        }
      }
        );
      // Copying the face vertex indices as face normal indices is what makes each corner's normal
      // index equal its vertex index, matching the per-vertex normals written above.
      mesh.FaceNormalIndicies = new IwTArray<int>();
      int dummy = mesh.FaceNormalIndicies.Append(mesh.FaceVertexIndicies);
      mesh.OneToOneNormals = true;
      mesh.CleanupEdgeTopology();

    }
    /// <summary>
    /// Both optional arrays are handed to CollapseMeshVerticesToThroughPoints, and only when
    /// optThroughPoints is non-null and non-empty.
    /// </summary>
    public IwPolyBrep QuadWrapMesh(IwTArray<IwVector3d> optThroughPoints = null, IwTArray<IwVector3d> optThroughVectors = null) // optional parameter instead overload
    {
      HiPerfTimer timer = new HiPerfTimer();
      timer.Start();

      IwMeshStats meshStats = IwMeshStats.ComputeMeshStats(m_InputMesh);
      // Strings from an earlier run are cleared first, so only the crease and boundary strings
      // requested now are carried into the subdivided mesh.
      m_InputMesh.ClearStringEdges();

      if (CreaseAngle > 0.0)
      {
        m_InputMesh.CreateCreaseEdgeStrings(CreaseAngle);
      }

      if (m_FollowBoundary)
      {
        m_InputMesh.CreateBoundaryEdgeStrings();
      }
      double meshBoxDiag = meshStats.MeshBox.DiagonalVector.MaxDimension;

      Console.WriteLine(Strings.S0021107836, QuadSizeAbsolute);

      // The target edge size is the quad size divided by a factor that shrinks for small quads.
      // With a largest box dimension of 1000 and a quad size of 4, 4 is below 5 but not below 3,
      // so the factor is 2.0 and the target is 2.0.
      double refinementFactor = 2.5;
      if (QuadSizeAbsolute < 0.5 * (meshBoxDiag / 100.0))
      {
        refinementFactor = 2.0;
      }
      if (QuadSizeAbsolute < 0.3 * (meshBoxDiag / 100.0))
      {
        refinementFactor = 1.75;
      }
      double targetEdgeSize = QuadSizeAbsolute / refinementFactor;

      // Only a maximum smoothing group of 1 to 4 further halves the target, once per level (2, 4,
      // 8 or 16). Any other maximum leaves it unchanged.
      IwTArray<int> faceSmoothGroups = m_InputMesh.FaceSmoothingGroups;
      if (faceSmoothGroups != null)
      {
        int maxSmoothingGroup = 0;
        foreach (int smooth in faceSmoothGroups)
        {
          if (smooth > maxSmoothingGroup)
          {
            maxSmoothingGroup = smooth;
          }
        }
        if (maxSmoothingGroup == 1)
        {
          targetEdgeSize /= 2.0;
        }
        else if (maxSmoothingGroup == 2)
        {
          targetEdgeSize /= 4.0;
        }
        else if (maxSmoothingGroup == 3)
        {
          targetEdgeSize /= 8.0;
        }
        else if (maxSmoothingGroup == 4)
        {
          targetEdgeSize /= 16.0;
        }
      }

      int processorCount = Environment.ProcessorCount;

      timer.ShowAndReStart(Strings.S0021104731);
      ReportProgress(Strings.S0021124956, 5);
      // Subdivision runs when the longest edge exceeds the target, or when it exceeds twice the
      // average, even if the target is already met.
      if (meshStats.MaximumEdgeLength > targetEdgeSize ||
          meshStats.MaximumEdgeLength > meshStats.AverageEdgeLength * 2.0)
      {
        Console.WriteLine(Strings.S0021100738);

        // The target is capped at twice the average edge length, so a large quad size cannot leave
        // coarse meshes under-refined.
        targetEdgeSize = Math.Min(targetEdgeSize, meshStats.AverageEdgeLength * 2.0);

        IwMeshSubdivider subdivider = new IwMeshSubdivider( m_InputMesh.VertexPoints, m_InputMesh.NormalVectors, meshStats.MeshBox, targetEdgeSize);

        subdivider.Subdivide(m_InputMesh);
        m_SubdivvedMesh = subdivider.GetAndRemoveMesh();
        m_InputMesh.MoveEdgeStringsToSubdividedMesh(m_SubdivvedMesh);
        subdivider.Dispose();
        // Marks the new mesh for disposal in Dispose. The subdivider has already released it
        // through GetAndRemoveMesh before being disposed itself.
        m_OwnsSubdividedMesh = true;

        Console.WriteLine(Strings.S0021126480, new Object[] { m_InputMesh.NumberOfVertices, m_InputMesh.NumberOfFaces, m_SubdivvedMesh.NumberOfVertices, m_SubdivvedMesh.NumberOfFaces });
        timer.ShowAndReStart(Strings.S0021146021);
      }
      else
      {
        // Without subdivision the same mesh object is used for both, so later topology and normal
        // changes apply to the caller's input mesh.
        m_SubdivvedMesh = m_InputMesh;
        m_OwnsSubdividedMesh = false;

      }

      m_SubdivvedMesh.CreateEdgeTopology();
      timer.ShowAndReStart(Strings.S0021118124);
      ReportProgress(Strings.S0021118124, 10);

      // The normals built here are read by the steps that follow.
      CreateOneToOneNormalPointMapping(m_SubdivvedMesh);

      IwTArray<int> throughPointIndices = null;
      IwTArray<IwVector3d> throughPointVectors = null;
      if (optThroughPoints != null)
      {
        if (optThroughPoints.Size > 0)
        {
          m_SubdivvedMesh.CollapseMeshVerticesToThroughPoints(optThroughPoints, optThroughVectors, targetEdgeSize, ref throughPointIndices, ref throughPointVectors);
        }
      }

      timer.ShowAndReStart(Strings.S0021126805);
      ReportProgress(Strings.S0021126805, 15);

      IwTArray<double> vertexAreas = IwMeshStats.ComputeDualVertexAreas(m_SubdivvedMesh);

      timer.ShowAndReStart(Strings.S0021120107);
      ReportProgress(Strings.S0021120107, 25);

      IwMeshAdjacencyMatrix adjMatrix = IwMeshAdjacencyMatrix.CreateFromMesh(m_SubdivvedMesh);


      timer.ShowAndReStart(Strings.S0021121732);
      ReportProgress(Strings.S0021121732, 35);

      IwMultiResolutionHierarchy mrh = new IwMultiResolutionHierarchy(m_SubdivvedMesh, adjMatrix, vertexAreas, QuadSizeAbsolute);
      mrh.lg(true);

      Console.WriteLine(Strings.S0021122225);
      ReportProgress(Strings.S0021122225, 40);
      timer.ShowAndReStart(Strings.S0021122225);
      mrh.lj();

      timer.ShowAndReStart(Strings.S0021121410);

      mrh.lg();
      mrh.li();
      if (throughPointIndices != null)
      {
        int dummy = mrh.kx.Append(throughPointIndices);
        dummy = mrh.ky.Append(throughPointVectors);
      }
      mrh.lh();
      mrh.lk();

      IwWrapOptimizer wrapOptimizer = new IwWrapOptimizer(mrh);
      wrapOptimizer.m_RoSy = 4;
      wrapOptimizer.m_PoSy = 4;
      wrapOptimizer.m_extrinsic = true;

      wrapOptimizer.OptimizeOrientations(-1);

      ReportProgress(Strings.S0021113930, 45);
      Console.WriteLine(Strings.S0021124816);
      timer.ShowAndReStart(Strings.S0021113930);

      Dictionary<int, int> singularities = new Dictionary<int, int>();
      wrapOptimizer.ComputeOrientationSingularities(singularities);
      timer.ShowAndReStart(Strings.S0021102904);

      Console.Write(Strings.S0021120910, singularities.Count);
      Console.WriteLine();

      wrapOptimizer.OptimizePositions(-1);
      Console.WriteLine(Strings.S0021129159);
      ReportProgress(Strings.S0021113817, 55);
      timer.ShowAndReStart(Strings.S0021113817);
      IwTArray<IwTArray<int>> quadFaces;
      IwTArray<IwVector3d> newPoints;
      IwTArray<IwVector3d> normals;
      IwTArray<int> throughVertIndices;
      mrh.lg(out quadFaces, out newPoints, out normals, out throughVertIndices);



      ReportProgress(Strings.S0021103414, 65);




      timer.ShowAndReStart(Strings.S0021103414);

      Console.WriteLine(Strings.S0021112512, newPoints.Size);

      if (IwMultiResolutionHierarchy.lg(quadFaces))
      {
        IwAssert.Fails();
      }

      int numberOfPoints = newPoints.Size;

      var rule = Partitioner.Create(0, numberOfPoints, Math.Max(1, numberOfPoints / processorCount));



      IwVector3d clpW = new IwVector3d();
      bool didHit = false;
      IwVector3d clpN = new IwVector3d();
      m_InputMesh.ClosestPointWithNormal(newPoints[0], meshBoxDiag * 0.000001, normals[0], ref didHit, ref clpW, ref clpN);

      // Each output point is moved to the closest point on the original input mesh, not the
      // subdivided one, using its normal and a tolerance of a millionth of the box size. Each
      // index is written by exactly one range.
      var result = Parallel.ForEach(rule, tuple =>
      {
        for (int quadVertInMeshSet = tuple.Item1; quadVertInMeshSet < tuple.Item2; quadVertInMeshSet++)
        {
          IwVector3d point = newPoints[quadVertInMeshSet];
          bool didHit1 = false;
          IwVector3d closestPoint1 = new IwVector3d();
          IwVector3d closestNormal1 = new IwVector3d();
          m_InputMesh.ClosestPointWithNormal(point, meshBoxDiag * 0.000001, normals[quadVertInMeshSet], ref didHit1, ref closestPoint1, ref closestNormal1);
          // A point with no hit is replaced by a zero vector instead of being left at its
          // optimized position.
          if (didHit1 == false)
          {
            Console.WriteLine(Strings.S0023197896);
            newPoints[quadVertInMeshSet] = new IwVector3d();
            continue;
          }
          else
          {
            newPoints[quadVertInMeshSet] = closestPoint1;
          }
        }
      }
        );

      // The projected points, the quad faces, their normals and the through-vertex indices from
      // the hierarchy are combined into the polygon brep below.
      MeshTopology meshTopology = new MeshTopology(newPoints, quadFaces, normals, throughVertIndices);

      ReportProgress(EmbeddedResourceLoader.gt(10068), 65);
      timer.ShowAndReStart(EmbeddedResourceLoader.gt(10068));

      Dictionary<IwPolyVertex, IwVector3d> vertexTargets;
      HashSet<IwPolyVertex> throughPolyVertices;
      HashSet<IwPolyVertex> throughVectorVertices;
      IwPolyBrep poly = meshTopology.gn(meshStats.MeshBox, out vertexTargets, out throughPolyVertices, out throughVectorVertices);
     
      
      
      timer.ShowAndReStart(Strings.S0021142647);

      SolidOffsetParameters offsetParameters = new SolidOffsetParameters(poly, m_InputMesh, 0.0, 0.0, 0.0, this.NotClosedSolid, vertexTargets, this.QuadSizeAbsolute, throughPolyVertices, throughVectorVertices);

      offsetParameters.ie(m_FollowBoundary);

      ReportProgress(Strings.S0021140454, 75);

      timer.ShowAndReStart(Strings.S0021140454);

      // Faces of every shell after the first are moved into the first shell. The emptied shell is
      // then removed from its region and disposed, and a region left with no shells is disposed
      // too, so the brep ends with one shell.
      IwTArray<IwPolyShell> shells = new IwTArray<IwPolyShell>();
      poly.GetPolyShells(shells);
      IwPolyShell mainShell = shells[0];
      IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
      for (int sIx = 1; sIx < shells.Size; sIx++)
      {
        shells[sIx].GetPolyFaces(faces);
        foreach (IwPolyFace face in faces)
        {
          shells[sIx].Remove(face);
          mainShell.PostInsert(face);
        }
        IwPolyRegion parentRegion = shells[sIx].PolyRegion;
        parentRegion.Remove(shells[sIx]);
        shells[sIx].Dispose();
        if (parentRegion.ListCount == 0)
        {
          parentRegion.Dispose();
        }
      }
      
      IwQuadWrapCleanup.CollapseFlatTrianglePairs(poly, 60.0, 45.0);
        
      timer.ShowAndReStart(Strings.S0021118434);

      Console.WriteLine(Strings.S0021123150);
      Console.WriteLine(Strings.S0021113447, poly);
      ReportProgress(Strings.S0021191157, 100);
      return poly;

    }

    /// <summary>
    /// Checks every manifold edge of the brep. An edge whose binormal angle is below 5 or above 355
    /// degrees, meaning its two faces nearly fold onto each other, triggers an assertion and is
    /// drawn in cyan over the whole brep.
    /// </summary>
    public void ValidateBinormals(IwPolyBrep poly)
    {
      foreach (IwPolyFace face in poly.GetPolyFaces())
      {
        IwVector3d normal = face.GetNormal(true);
      }

      foreach (IwPolyEdge edge in poly.GetPolyEdges())
      {
        if (edge.IsManifold())
        {
          double binormalAngle = edge.CalculateBinormalAngleInDegrees();
          if (binormalAngle < 5.0 || binormalAngle > 355.0)
          {
            IwAssert.Fails("Invalid binormal");
            Gfx.Erase();
            poly.DrawAndShow();
            Gfx.Cyan();
            edge.DrawAndShow();
          }
        }
      }
    }

    /// <summary>
    /// Collects the faces on both sides of each starting edge of every lamina vertex with at most
    /// three starting edges. It deletes those faces together, then adds wire edges on the remaining
    /// laminas.
    /// </summary>
    public void Cleanup3EdgeLaminaVertices(IwPolyBrep poly)
    {
      //there should not be any quad around a 3 edge lamina
      IwTArray<IwPolyVertex> verts = poly.GetPolyVertices();
      IwTArray<IwPolyEdge> startEdges = new IwTArray<IwPolyEdge>();
      HashSet<IwPolyFace> foundFaces = new HashSet<IwPolyFace>();
      foreach (IwPolyVertex testVert in verts)
      {
        if (testVert.IsLaminaVertex())
        {
          testVert.GetStartingPolyEdges(startEdges);
          // The HashSet keeps a face shared by several such vertices from being queued for
          // deletion more than once.
          if (startEdges.Size <= 3)
          {
            foreach (IwPolyEdge edge in startEdges)
            {
              if (edge.PolyFace != null)
              {
                bool result = foundFaces.Add(edge.PolyFace);
              }
              if (edge.Radial != null)
              {
                if (edge.Radial.PolyFace != null)
                {
                  bool result = foundFaces.Add(edge.Radial.PolyFace);
                }
              }
            }

          }
        }
      }


      IwTArray<IwPolyFace> foundFacesStack = new IwTArray<IwPolyFace>(foundFaces);
      poly.DeletePolyFaces(foundFacesStack, false, true, true);
      poly.CreateWireEdgesOnLaminas();
    }

    /// <summary>
    /// Depth-first walk over faces starting at the face of startEdge. It crosses only manifold
    /// edges, so non-manifold edges bound the region found. The walk stops as soon as foundFaces
    /// holds maxCount faces.
    /// </summary>
    public IwTArray<IwPolyFace> TraverseInsideNonManifoldEdges(IwPolyEdge startEdge, int maxCount)
    {
      IwTArray<IwPolyFace> foundFaces = new IwTArray<IwPolyFace>();



      IwHashArray<IwPolyFace> foundFacesLookup = new IwHashArray<IwPolyFace>(foundFaces, 20);
      IwPolyFace startFace = startEdge.PolyFace;


      foundFaces.Add(startFace);

      IwTArray<IwPolyFace> faceStakc = new IwTArray<IwPolyFace>();
      faceStakc.Add(startFace);
      IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
      while (faceStakc.Size > 0)
      {
        IwPolyFace currentFace = faceStakc.LastElement;
        faceStakc.RemoveLast();
        currentFace.GetPolyEdges(edgeArray);

        foreach (IwPolyEdge polyEdge in edgeArray)
        {
          // Non-manifold edges are never crossed, and faces already in the lookup are not pushed
          // again, so each face is expanded at most once.
          if (!polyEdge.IsManifold())
            continue;

          IwPolyFace otherFace = polyEdge.Radial.PolyFace;
          if (foundFacesLookup.Contains(otherFace))
            continue;

          faceStakc.Add(otherFace);
          bool newlyAdded = foundFacesLookup.AddUnique(otherFace);
          if (foundFaces.Size >= maxCount)
            return foundFaces;
        }
      }
      return foundFaces;
    }
  }
}  
