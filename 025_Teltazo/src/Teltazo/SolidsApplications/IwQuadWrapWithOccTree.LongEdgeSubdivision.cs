/*
 * Builds a quad-dominant poly brep that wraps an input mesh, then refines it where the wrap sits
 * off the mesh. SWCreatePolyBrep runs the whole pipeline: it builds and smooths an initial wrap,
 * may delete faces on the wrong side of the mesh, smooths vertices by planar depth and may repave
 * concave regions. FindAndSubdivideLongAndOffMeshEdges picks manifold edges whose midpoint lies a
 * small distance off the mesh. DoubleEdgeCutLongEdges then cuts the faces around those edges
 * through SubdivideWithCutLines and reprojects the vertices the cut did not touch. These instance
 * methods all read and change the PolyBrep, Mesh, InitialSpanZ and tolerance held by the wrapper.
 */
namespace Teltazo.SolidsApplications
{
  using Teltazo.SolidsSharp.Core;
  using Teltazo.SolidsSharp.Mesh;
  using Teltazo.SolidsSharp.Polygon;
  using Teltazo.SolidsSharp.Performance;
  using System.Collections.Concurrent;
  using System.Collections.Generic;
  using System.Threading.Tasks;
  using System;

  public partial class IwQuadWrapWithOccTree
    {
    /// <summary>
    /// Runs the full wrap pipeline. rNewPolyBrep stays null on every failure path and is set only
    /// just before IW_SUCCESS is returned.
    /// </summary>
    public static IwStatus SWCreatePolyBrep(
      double edgeSize, int quadWrapRefinements, bool doConcaveRepaving,
      IwGrid pGrid, IwMesh inputMesh, bool dropPointsToMesh,
      int lIteration, double dMuValue, double dLamdaValue, int lSubDLevel,
      IwProgressTracker progress, out IwPolyBrep rNewPolyBrep)
    {
      rNewPolyBrep = null;
      // Edge topology on the input mesh is created before the wrapper and the paving step receive
      // that mesh.
      inputMesh.CreateEdgeTopology();

      IwQuadWrapWithOccTree quadWrapper = new IwQuadWrapWithOccTree(pGrid, inputMesh, edgeSize, quadWrapRefinements, dMuValue, dLamdaValue);

      if (quadWrapper.CreateAndSmoothInitialQuadWrap(progress) != IwStatus.IW_SUCCESS)
      {
        IwAssert.Message("Error creating quad wrap");
        return IwStatus.IW_FAILURE;
      }

      // Faces on the wrong side are deleted unless repaving is on and refinements were requested.
      // For example, 0 refinements deletes them even with repaving on, while 2 refinements with
      // repaving on leaves them for the paving step.
      if ((quadWrapRefinements == 0) || !doConcaveRepaving)
      {
        // The set holds each face once before the faces are copied into the array form that
        // DeletePolyFaces takes.
        HashSet<IwPolyFace> facesOnWrongSideOfMesh = new HashSet<IwPolyFace>();
        quadWrapper.AddFacesOnWrongSideOfMesh(facesOnWrongSideOfMesh);
        IwTArray<IwPolyFace> deleteFaces = new IwTArray<IwPolyFace>();
        foreach (IwPolyFace face in facesOnWrongSideOfMesh)
          deleteFaces.Add(face);

        quadWrapper.PolyBrep.DeletePolyFaces(deleteFaces, false, true, true);
      }

      quadWrapper.TestMeshForIssues();
      HashSet<IwPolyVertex> ignoreVertices = new HashSet<IwPolyVertex>();
      // An empty ignore set lets every vertex move. InitialSpanZ is passed for both span
      // arguments, with a weight of 0.3.
      quadWrapper.Mesh.PlanarDepthVertexSmoothing(quadWrapper.PolyBrep, quadWrapper.InitialSpanZ, quadWrapper.InitialSpanZ, ignoreVertices, 0.3);

      if (doConcaveRepaving)
      {
        IwQuadPaving paving = new IwQuadPaving(quadWrapper.PolyBrep, inputMesh, true);
        // Paving targets edges 2.25 times the wrap edge size, so an edgeSize of 2.0 gives a scale
        // of 4.5.
        paving.EdgeLengthScale = edgeSize * 2.25;
        IwStatus saveStatus = paving.RepairBrep(progress);
        if (saveStatus != IwStatus.IW_SUCCESS)
        {
          IwAssert.Message("Error paving with quad wrap");
          return IwStatus.IW_FAILURE;
        }
        
      }

      // Progress reaches 0.95 only on the success path, after any paving.
      progress.UpdateCurrentTaskPercentage(0.95);
      rNewPolyBrep = quadWrapper.PolyBrep;
      return IwStatus.IW_SUCCESS;
    }


    /// <summary>
    /// Marks manifold edges whose midpoint lies off the mesh but within reach, cuts the faces
    /// around them, then reprojects and smooths the brep. currentSubdivisionLevel is not read here.
    /// </summary>
    public void FindAndSubdivideLongAndOffMeshEdges(int currentSubdivisionLevel)
    {
      HashSet<IwPolyEdge> longEdges = new HashSet<IwPolyEdge>();
      IwTArray<IwPolyEdge> edges = PolyBrep.GetPolyEdges();
      int numItems = edges.Size;
      int numOfProcessors = Environment.ProcessorCount;
      if (numItems != 0)
      {
        // Each chunk holds numItems divided by the processor count, at least 1. For example, 100
        // edges on 8 processors give chunks of 12, which makes eight full chunks and a last one of
        // 4.
        ParallelLoopResult result = Parallel.ForEach(Partitioner.Create(0, numItems, Math.Max(1, numItems / numOfProcessors)), (range, loopState) =>
        {
          for (int i = range.Item1; i < range.Item2; i++)
          {
            IwPolyEdge edge = edges[i];
            // Only manifold edges are tested, matching DoubleEdgeCutLongEdges, which pairs each
            // edge with its Radial.
            if (edge.IsManifold())
            {
              IwVector3d edgePoint = edge.GetEitherMidPoint();
              IwVector3d edgeNormal = edge.ComputeEitherAverageNormal().Unit();
              bool shouldProject = false;
              IwVector3d projectedPoint = default(IwVector3d);
              // The ray is fired up and down along the unit average normal and searches at most 30
              // times m_tolerance.
              if (Mesh.RayFireUpDownOnMesh(edgePoint, edgeNormal, PolyBrep.Tolerance, 30.0 * m_tolerance, ref shouldProject, ref projectedPoint))
              {
                // With m_tolerance 0.01, a hit 0.005 away counts as already on the mesh, a hit 0.2
                // away is kept and a hit 0.4 away is rejected.
                if (projectedPoint.DistanceBetween(edgePoint) > m_tolerance && projectedPoint.DistanceBetween(edgePoint) <= 30.0 * m_tolerance)
                {
                  if (!edge.GetMidPoint().Equals(projectedPoint))
                  {
                    // Parallel chunks share this HashSet, which is not thread-safe, so each insert
                    // is locked.
                    lock (longEdges)
                    {
                      longEdges.Add(edge);
                    }
                  }
                }
              }
            }
          }
         });
      }
      // After the cut, vertices are reprojected and then smoothed with weight 1.0, against 0.3 in
      // the initial wrap.
      DoubleEdgeCutLongEdges(longEdges);
      HashSet<IwPolyVertex> ignoreVertices = new HashSet<IwPolyVertex>();
      Mesh.RayBasedProjection(PolyBrep, InitialSpanZ, ignoreVertices);
      Mesh.PlanarDepthVertexSmoothing(PolyBrep, InitialSpanZ, InitialSpanZ, ignoreVertices, 1.0);
    }

    /// <summary>
    /// Pairs each manifold long edge with its radial co-edge and skips an edge when it or its
    /// radial is already a key. Each co-edge pair is therefore recorded once, keyed by whichever
    /// edge comes first.
    /// </summary>
    public void DoubleEdgeCutLongEdges(HashSet<IwPolyEdge> longEdges)
    {
      Dictionary<IwPolyEdge, IwPolyEdge> edgeCoEdges = new Dictionary<IwPolyEdge, IwPolyEdge>();
      foreach (var longEdge in longEdges)
      {
        if (longEdge.IsManifold())
        {
          IwPolyEdge radialEdge = longEdge.Radial;
          if (!edgeCoEdges.ContainsKey(longEdge))
          {
            if (!edgeCoEdges.ContainsKey(radialEdge))
            {
              edgeCoEdges.Add(longEdge, radialEdge);
            }
          }
        }
      }
      IwTArray<IwPolyFace> allCutFaces = new IwTArray<IwPolyFace>();
      // The cut lines are returned per face, as point arrays keyed by the face they cross.
      var tempResult = IwPolyBrep.CreateDoubleEdgeFaceCuttingLines(longEdges, true);
      HashSet<IwPolyVertex> ignoreVertices = new HashSet<IwPolyVertex>();
      IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
      // Vertices of every face that will be cut are gathered before the subdivision, so
      // ProjectMergedVertices leaves them in place.
      foreach (var cutLine in tempResult)
      {
        cutLine.Key.GetPolyVertices(polyVertices);
        foreach (IwPolyVertex v in polyVertices)
        {
          bool alreadyExists = ignoreVertices.Add(v);
        }
      }
      // newControlVertices receives the brep vertices that start no edge of a cut face, taken
      // before the merge adds new vertices.
      SubdivideWithCutLines(PolyBrep, tempResult, 0, allCutFaces, out HashSet<IwPolyVertex> newControlVertices);
      IwStatus addMeshIssuesStatus = ProjectMergedVertices(ignoreVertices, newControlVertices, edgeCoEdges);
    }

    /// <summary>
    /// Walks two mesh steppers from the start points of e1 and e2 along their CCW vectors. When
    /// both stop, or their last points come closer than the larger distance either has travelled,
    /// it records each end vertex with its stepper's last point as a matching pair in
    /// newControlVertices and newPoints. If neither condition is met within 30 steps, nothing is
    /// recorded. The two end vertices are expected to share an edge.
    /// </summary>
    private void ConnectEdgeEndsByStepping(IwPolyEdge e1, IwPolyEdge e2, HashSet<IwPolyVertex> ignoreVertices, IwTArray<IwPolyVertex> newControlVertices, IwTArray<IwVector3d> newPoints)
    {
      IwPolyVertex startVertex1 = e1.EndVertex;
      IwPolyVertex startVertex2 = e2.EndVertex;
      startVertex1.FindPolyEdgeBetween(startVertex2, out IwPolyEdge sharedEdge);
      if (sharedEdge == null)
        IwAssert.Fails();

      int maxSteps = 30; // Limit steps to 30 to avoid infinite loops
      // For an EdgeSize of 1.0, a stepper moves at most 0.8 in steps of 0.2.
      double maxAlpha = EdgeSize * 0.8;
      double alphaStep = EdgeSize * 0.2;
      IwStepAlongMesh stepper1 = new IwStepAlongMesh(Mesh, e1.StartPoint, e1.CCWVector, maxSteps, maxAlpha, alphaStep);
      IwStepAlongMesh stepper2 = new IwStepAlongMesh(Mesh, e2.StartPoint, e2.CCWVector, maxSteps, maxAlpha, alphaStep);
      for (int i = 0; i < maxSteps; i++)
      {
        stepper1.MakeStep(0.1);
        stepper2.MakeStep(0.1);
        bool hasConvergence = false;
        if (stepper1.m_doneStepping && stepper2.m_doneStepping)
        {
          hasConvergence = true;
        }
        IwVector3d stepperLastPoint1 = stepper1.m_steppedPoints.LastElement;
        if (stepperLastPoint1.DistanceBetween(stepper2.m_steppedPoints.LastElement) < Math.Max(stepper1.m_currentDistanceToStart, stepper2.m_currentDistanceToStart))
        {
          hasConvergence = true;
        }
        if (hasConvergence)
        {
          bool addedStartVertex1 = ignoreVertices.Add(startVertex1);
          bool addedStartVertex2 = ignoreVertices.Add(startVertex2);
          newControlVertices.Add(startVertex1);
          newPoints.Add(stepper1.m_steppedPoints.LastElement);
          newControlVertices.Add(startVertex2);
          newPoints.Add(stepper2.m_steppedPoints.LastElement);
          break;
        }
      }
    }

    /// <summary>
    /// Reprojects every brep vertex outside the union of the two sets and returns IW_SUCCESS in
    /// every case.
    /// </summary>
    private IwStatus ProjectMergedVertices(HashSet<IwPolyVertex> cutVerticesIgnoreList, HashSet<IwPolyVertex> newControlVertices, Dictionary<IwPolyEdge, IwPolyEdge> edgeCoEdge)
    {
      HashSet<IwPolyVertex> newVerticesIgnoreList = new HashSet<IwPolyVertex>();
      foreach (IwPolyVertex v in cutVerticesIgnoreList)
      {
        bool alreadyExists = newVerticesIgnoreList.Add(v);
      }
      foreach (IwPolyVertex v in newControlVertices)
      {
        bool alreadyExists = newVerticesIgnoreList.Add(v);
      }

      Mesh.RayBasedProjection(PolyBrep, InitialSpanZ, newVerticesIgnoreList);
      return IwStatus.IW_SUCCESS;
    }

    /// <summary>
    /// Runs two passes. Each pass moves every non-ignored vertex toward its ray hit on the mesh by
    /// at most m_tolerance and then blends vertices toward their targets.
    /// </summary>
    public void ProjectAndSmoothVertices(HashSet<IwPolyVertex> ignoreVertices)
    {
      Dictionary<IwPolyVertex, double> vertexToLocalDepth = new Dictionary<IwPolyVertex, double>();
      bool depthHasProjection = false;
      IwVector3d depthIntersection = default(IwVector3d);
      for (int cnt = 0; cnt < 2; cnt++)
      {
        IwTArray<IwPolyVertex> allVertices = PolyBrep.GetPolyVertices();
        IwTArray<IwVector3d> projectedPoints = new IwTArray<IwVector3d>();
        IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
        foreach (IwPolyVertex v in allVertices)
        {
          if (ignoreVertices.Contains(v))
            continue;
          polyVertices.Add(v);
        }
        projectedPoints.SetSize(polyVertices.Size);
        int numItems = polyVertices.Size;
        if (numItems != 0)
        {
          int numOfProcessors = Environment.ProcessorCount;
          ParallelLoopResult result = Parallel.ForEach(Partitioner.Create(0, numItems, Math.Max(1, numItems / numOfProcessors)), (range, loopState) =>
          {
            for (int i = range.Item1; i < range.Item2; i++)
            {
              IwPolyVertex v = polyVertices[i];
              IwVector3d averageNormal = v.ComputeAverageNormal(false);
              bool hasProjection = false;
              IwVector3d intersection = default(IwVector3d);
              // With no hit within 30 times m_tolerance, the vertex keeps its point.
              if (!Mesh.RayFireUpDownOnMesh(v.Point, averageNormal, PolyBrep.Tolerance, 30.0 * m_tolerance, ref hasProjection, ref intersection))
              {
                projectedPoints[i] = v.Point;
                continue;
              }
              if (intersection.DistanceBetween(v.Point) < m_tolerance)
              {
                projectedPoints[i] = intersection;
                continue;
              }
              // A hit farther than m_tolerance moves the vertex only m_tolerance along the hit
              // direction. With m_tolerance 0.01, a hit 0.05 away moves it 0.01.
              IwVector3d dir = (intersection - v.Point).Unit();
              intersection = v.Point + m_tolerance * dir;
              projectedPoints[i] = intersection;
            }
          });
          // A vertex in the depth map may move at most its stored distance toward its hit and is
          // appended to the arrays that get written back.
          foreach (KeyValuePair<IwPolyVertex, double> localDepth in vertexToLocalDepth)
          {
            IwPolyVertex depthVertex = localDepth.Key;
            double maxMoveDistance = localDepth.Value;
            IwVector3d depthNormal = depthVertex.ComputeAverageNormal(false);
            Mesh.RayFireUpDownOnMesh(depthVertex.Point, depthNormal, PolyBrep.Tolerance, maxMoveDistance * 30.0, ref depthHasProjection, ref depthIntersection);
            if (depthIntersection.DistanceBetween(depthVertex.Point) < maxMoveDistance)
            {
              polyVertices.Add(depthVertex);
              projectedPoints.Add(depthIntersection);
            }
            else
            {
              IwVector3d moveDir = depthIntersection - depthVertex.Point;
              moveDir.Unitize();
              depthIntersection = depthVertex.Point + maxMoveDistance * moveDir;
              polyVertices.Add(depthVertex);
              projectedPoints.Add(depthIntersection);
            }
          }
          // New points are written only after the parallel loop, so every ray in the pass starts
          // from unchanged positions.
          for (int i = 0; i < polyVertices.Size; i++)
          {
            polyVertices[i].Point = projectedPoints[i];
          }
          // A depth vertex with at least two depth neighbours gets the midpoint of its own point
          // and their average. For example, (0,0,0) with neighbours (2,0,0) and (0,2,0) has
          // average (1,1,0) and target (0.5,0.5,0).
          for (int smoothingCount = 0; smoothingCount < 5; smoothingCount++)
          {
            polyVertices.ReSet();
            projectedPoints.ReSet();

            IwTArray<IwPolyEdge> newControlVertexPolyEdges = new IwTArray<IwPolyEdge>();
            foreach (var controlChanges in vertexToLocalDepth)
            {
              IwPolyVertex controlVertex = controlChanges.Key;
              controlVertex.GetStartingPolyEdges(newControlVertexPolyEdges);
              int foundVertices = 0;
              IwVector3d sum = IwVector3d.Zero;
              foreach (IwPolyEdge e in newControlVertexPolyEdges)
              {
                IwPolyVertex v = e.EndVertex;
                if (vertexToLocalDepth.ContainsKey(v))
                {
                  foundVertices++;
                  sum += v.Point;
                }
              }
              if (foundVertices >= 2)
              {
                sum /= foundVertices;
                polyVertices.Add(controlVertex);
                projectedPoints.Add(0.5 * controlVertex.Point + 0.5 * sum);
              }
            }
          }
          IwStatus addMeshIssuesStatus = BlendVerticesTowardTargets(ignoreVertices, 0.5);
          IwStatus addMeshIssues = BlendVerticesTowardTargets(ignoreVertices, 0.5);
        }
      }
    }

    /// <summary>
    /// Finds the vertices the cut lines leave alone, merges the cut lines into their faces and
    /// gives every cut face materialID. The caller's dictionary is emptied and each of its point
    /// arrays is disposed, so neither may be used afterwards.
    /// </summary>
    public static void SubdivideWithCutLines(IwPolyBrep polyBrep, Dictionary<IwPolyFace, IwTArray<IwVector3d>> faceCutLines, int materialID,
  IwTArray<IwPolyFace> allCutFaces, out HashSet<IwPolyVertex> ignoreVertices)
    {
      IwTArray<IwPolyEdge> faceEdgesArray = new IwTArray<IwPolyEdge>();
      HashSet<IwPolyVertex> cutLineStartVertices = new HashSet<IwPolyVertex>();
      foreach (KeyValuePair<IwPolyFace, IwTArray<IwVector3d>> kvp in faceCutLines)
      {
        kvp.Key.GetPolyEdges(faceEdgesArray);
        foreach (IwPolyEdge edge in faceEdgesArray)
        {
          bool alreadyExists = cutLineStartVertices.Add(edge.StartVertex);
        }
      }
      // The list is built before the merge, so vertices created by the cut never enter
      // ignoreVertices.
      IwTArray<IwPolyVertex> allVertices = polyBrep.GetPolyVertices();
      ignoreVertices = new HashSet<IwPolyVertex>();
      foreach (IwPolyVertex v in allVertices)
      {
        if (cutLineStartVertices.Contains(v))
          continue;
        bool alreadyExists = ignoreVertices.Add(v);
      }
      IwStatus mergeStatus = IwPolyBrep.MergeCutLinesIntoFaces(faceCutLines, true, allCutFaces);
      foreach (var cutLine in faceCutLines)
      {
        cutLine.Value.Dispose();
      }
      faceCutLines.Clear();
      foreach (var cutFace in allCutFaces)
      {
        cutFace.MaterialID = materialID;
      }
    }

    /// <summary>
    /// Looks at a face with exactly one long edge. Its opposite edge's radial face must have no
    /// long edge on the radial or its two neighbours, but a long edge opposite the radial. In that
    /// case the shared pair is appended to longEdges. The hash is built beforehand, so appended
    /// edges do not change the tests in this call.
    /// </summary>
    public static void CheckForAdjacentSingleLongEdgeFaces(IwTArray<IwPolyEdge> longEdges)
    {
      IwTArray<IwPolyEdge> keepLongEdges = new IwTArray<IwPolyEdge>();
      IwHashArray<IwPolyEdge> longEdgesHash = new IwHashArray<IwPolyEdge>(longEdges, 20);
      IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
      for (int e1 = 0; e1 < longEdges.Size; e1++)
      {
        var longEdge = longEdges[e1];
        if (longEdge.IsWire())
          continue;
        longEdge.PolyFace.GetPolyEdges(polyEdges);
        int numLongEdges = 0;
        foreach (var e in polyEdges)
        {
          if (longEdgesHash.Contains(e))
          {
            ++numLongEdges;
          }
        }
        if (numLongEdges == 1)
        {
          // Two CCW steps give the edge opposite the long edge in a four-sided face.
          IwPolyEdge ccwEdge = longEdge.CCWPolyEdge.CCWPolyEdge;
          IwPolyEdge radialEdge = ccwEdge.Radial;
          if (radialEdge != null)
          {
            if (!longEdgesHash.Contains(radialEdge))
            {
              if (!longEdgesHash.Contains(radialEdge.CCWPolyEdge))
              {
                if (!longEdgesHash.Contains(radialEdge.CWPolyEdge))
                {
                  IwPolyEdge radialCCWCcwEdge = radialEdge.CCWPolyEdge.CCWPolyEdge;
                  if (longEdgesHash.Contains(radialCCWCcwEdge))
                  {
                    keepLongEdges.Add(ccwEdge);
                    keepLongEdges.Add(radialEdge);
                  }
                }
              }
            }
          }
        }
      }
      int unusedCount = longEdges.Append(keepLongEdges);
    }

    /// <summary>
    /// Finds the mesh point for point through MeshPointSolve and requires exactly one solution,
    /// otherwise it asserts and returns IwVector3d.Zero.
    /// </summary>
    private static IwVector3d SolveMeshPoint(IwVector3d point, IwMesh mesh, IwTree<object> surface, double tolerance)
    {
      IwSolutionArray meshSolutions = new IwSolutionArray(4);

      IwMeshSolver.MeshPointSolve(mesh, surface, point, IwSolverOperationType.IW_SOT_DEFAULT,
        IwSolutionRequestedType.IW_SRT_BOTH, tolerance, 1.7976931348623158e+307, null, meshSolutions);
      if (meshSolutions.Size != 1)
      {
        IwAssert.Fails();
        return IwVector3d.Zero;
      }
      IwSolution solution = meshSolutions[0];
      IwVector3d returnPoint = new IwVector3d();
      // The returned point is read from the solution's m_vStart components in x, y, z order.
      returnPoint.x = solution.m_vStart[0];
      returnPoint.y = solution.m_vStart[1];
      returnPoint.z = solution.m_vStart[2];
      return returnPoint;
    }
  }
}
