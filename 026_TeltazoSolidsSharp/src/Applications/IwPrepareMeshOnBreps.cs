/*
 * Prepares an organic mesh to be wrapped against a set of B-rep solids. The mesh becomes a
 * poly-brep, and each B-rep is tessellated into a poly-brep used later for boolean trimming. Every
 * radius and threshold comes from the larger of the mesh and B-rep bounding diagonals. Mesh
 * vertices are matched to their nearest B-rep vertex, edge or face through topology solver
 * queries, and the results in PointClassificationsOnPoly drive face removal, boundary pushing,
 * snapping and smoothing. PrepareForQuadWrapWithAnalytics runs the whole chain: classify all
 * vertices, assign B-rep faces to mesh faces, optionally delete those faces, clean and trim the
 * boundary, build the lamina topology, then build the string-edge mesh. Most steps rerun a
 * classification pass with their own radii and edit LaminaTopology and OrganicMesh in place, so
 * each step depends on the ones run before it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Applications
{
  /// <summary>
  /// Each Compute*Classifications call replaces PointClassificationsOnPoly with a fresh dictionary.
  /// The lamina-topology steps therefore read only the pass that ran most recently, and several of
  /// them rerun a pass with their own radii before reading it.
  /// </summary>
  internal class IwPrepareMeshOnBreps
  {
    /// <summary>
    /// Multiplies SubDEdgeLength when SmoothLaminaEdges picks its curve fitting tolerance; that
    /// tolerance is still capped at one tenth of each curve's length.
    /// </summary>
    internal double EdgeSmoothingFactor { get; set; } = 1.0;
    /// <summary>
    /// The solids the mesh is cut against. The constructor turns off editing on each one, and
    /// CreateLaminaTopology needs at least one because it builds its combined body starting from
    /// element 0.
    /// </summary>
    internal IwTArray<IwBrep> Breps { get; set; }
    internal IwTArray<IwPolyBrep> PolyBrepsForTrimming { get; set; } // Each Brep is meshed into a polyBrep used for trimming

    internal IwPolyBrep OrganicMesh { get; set; }   // The org mesh polymesh will get broken up by the Breps. Classifiications are computed and attached to each polyVertex
    internal IwMesh ResultMeshWithStrings { get; set; }// This is the final organic mesh after cutting up by the breps. This will be used to create the final mesh.

    /// <summary>
    /// The whole B-reps wrapped as one solver shape; the nearest-face queries in
    /// ClosestPointWithShapeFaces and ComputeFaceMidpointDistanceToShape run against it.
    /// </summary>
    internal IwShape Shape { get; set; }
    /// <summary>
    /// Holds only B-rep edges that are neither seams nor pass the G1 continuity test. Edge snapping
    /// in ClosestPointWithShapeEdges therefore sees sharp (non-G1) edges and ignores
    /// tangent-continuous joins.
    /// </summary>
    internal IwShape ShapeWithEdges { get; set; }
    /// <summary>
    /// Set to the larger of the mesh and B-rep diagonals times toleranceScale; every point solve
    /// uses a hundredth of it as its accuracy.
    /// </summary>
    internal double Tolerance { get; set; }
    /// <summary>
    /// A face classification records a nearby sharp edge in NearThisEdge only when that edge is
    /// closer than this distance.
    /// </summary>
    internal double EdgeCoincidenceSnappingDistance { get; set; }
    /// <summary>
    /// Base length for most radii and thresholds in the pipeline: subdEdgeLengthPercent times the
    /// larger diagonal, divided by 150. A diagonal of 300 with a value of 1 gives 2.
    /// </summary>
    internal double SubDEdgeLength { get; set; }
    /// <summary>
    /// Built the same way as SubDEdgeLength. It is the search radius for the full-mesh
    /// classification in PrepareForQuadWrapWithAnalytics, and one twentieth of it is the distance
    /// each vertex may move when a mesh face is matched to a B-rep face.
    /// </summary>
    internal double MaxFaceRemovalLength { get; set; }

    /// <summary>
    /// Maps mesh vertices to their nearest B-rep vertex, edge or face. Vertices with no hit inside
    /// the search radius get no entry. Each classification pass rebuilds it.
    /// </summary>
    internal IwDictionary<IwPolyVertex, LTClassification> PointClassificationsOnPoly { get; set; }
    /// <summary>
    /// Mesh faces judged to lie on a B-rep face, keyed to that face.
    /// DeleteMeshFacesAndCleanBoundary deletes every key, so ComputeBrepFaceClassifications must
    /// run before it.
    /// </summary>
    internal IwDictionary<IwPolyFace, IwFace> FaceClassifications { get; set; }
    /// <summary>
    /// Curves and loops built over the mesh's lamina edges; the merge, split and smoothing steps of
    /// CreateLaminaTopology edit it in place.
    /// </summary>
    internal IwLaminaTopologyOnPolyBrep LaminaTopology { get; set; }
    /// <summary>
    /// Curves produced in CreateLaminaTopology by trimming the generated 3D curves against the
    /// combined B-rep body.
    /// </summary>
    internal IwTArray<IwCurve> LaminaCurves { get; set; }

    /// <summary>
    /// Copies the mesh into a poly-brep, tessellates every B-rep into a trimming poly-brep and
    /// derives all length settings from one overall size. The *Scale and *Percent arguments are
    /// relative values: each is multiplied by the larger of the mesh diagonal and the combined
    /// B-rep diagonal, so the same arguments behave alike on small and large models.
    /// </summary>
    internal IwPrepareMeshOnBreps(IwMesh mesh, IwTArray<IwBrep> breps, double toleranceScale, double edgeCoincidenceSnappingDistanceScale, double subdEdgeLengthPercent, double maximumFaceRemovalPercent,
      double edgeSmoothingFactor)
    {
      this.EdgeSmoothingFactor = edgeSmoothingFactor;
      this.OrganicMesh = mesh.CreatePolyBrepFromMesh(false);
      // The mesh's own diagonal is kept so the size measure still covers the mesh when the mesh is
      // larger than the B-reps.
      IwExtent3d orgBounds = mesh.GetOrCalculateBoundingBox(true, false);
      var d = orgBounds.DiagonalVector.Length();
      Breps = new IwTArray<IwBrep>(breps);
      SetupShapes(breps);
      PolyBrepsForTrimming = new IwTArray<IwPolyBrep>();
      // Starts empty so that the first Union takes the first B-rep's box.
      IwExtent3d bounds = new IwExtent3d();
      bounds.Init();
      // With no B-reps the mesh box is used, so maxDimension below equals the mesh diagonal and no
      // trimming poly-breps are made.
      if (Breps.Size == 0)
      {
        bounds = orgBounds;
      }
      else
      {
        foreach (IwBrep b in Breps)
        {
          IwExtent3d breptBounds = new IwExtent3d();
          b.CalculateBoundingBox(ref breptBounds);
          bounds.Union(breptBounds, ref bounds);
          double brepDiagonal = breptBounds.DiagonalVector.Length();
          // The tessellation tolerance scales with each B-rep's own size: a diagonal of 500 gives
          // 0.005.
          double x = brepDiagonal / 100000.0;
          IwTess outT;
          IwPolyBrep outPb;
          bool outLeftTrunc;
          int breakOutCountEventLimit;
          b.ConvertToPolyBrep(x, 10.0, 0.0, 10.0, false, false, out outLeftTrunc, out outPb, out outT, out breakOutCountEventLimit);
          // The tessellated poly-brep gets a far finer tolerance than the tessellation itself, the
          // diagonal times 1e-8; a diagonal of 500 gives 5e-6.
          outPb.SetTolerance(brepDiagonal * 0.000001 / 100.0, true);
          // Coplanar edges are removed before the poly-brep is stored for the boolean in
          // DeleteMeshFacesAndCleanBoundary.
          outPb.RemoveCoPlanarEdges();
          PolyBrepsForTrimming.Add(outPb);

        }
      }


      // Worked example: a B-rep diagonal of 200 and a mesh diagonal of 300 give maxDimension 300.
      // A toleranceScale of 1e-5 then gives Tolerance 0.003, and subdEdgeLengthPercent 1 with
      // maximumFaceRemovalPercent 5 give SubDEdgeLength 2 and MaxFaceRemovalLength 10.
      double dia = bounds.DiagonalVector.Length();
      var maxDimension = Math.Max(dia, d);
      this.Tolerance = maxDimension * toleranceScale;
      this.EdgeCoincidenceSnappingDistance = maxDimension * edgeCoincidenceSnappingDistanceScale;
      this.SubDEdgeLength = subdEdgeLengthPercent * maxDimension / 150.0;
      this.MaxFaceRemovalLength = maximumFaceRemovalPercent * maxDimension / 150.0;

      // Each B-rep is sent a post-edit notification and then locked against editing for the rest
      // of this object's work.
      foreach (IwBrep b in Breps)
      {
        b.Notify(IwNotifyOperation.PostEditNotification, null, null);
        b.EditingEnabled = false;
      }
    }

    /// <summary>
    /// Rebuilds both solver shapes from the given B-reps. The face, edge and vertex arrays passed
    /// to Shape stay empty. ShapeWithEdges carries no B-reps, only the filtered edge list, so edge
    /// queries against it cannot land on faces.
    /// </summary>
    internal void SetupShapes(IwTArray<IwBrep> breps)
    {
      if (Shape != null)
        Shape = null;

      if (ShapeWithEdges != null)
        ShapeWithEdges = null;

      IwTArray<IwFace> faces = new IwTArray<IwFace>();
      IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
      IwTArray<IwVertex> vertices = new IwTArray<IwVertex>();

      IwShape shapeWithGeoms = new IwShape(breps, faces, edges, vertices);

      IwTArray<IwEdge> g1Edges = new IwTArray<IwEdge>();
      foreach (IwBrep b in breps)
      {
        foreach (IwEdge e in b.GetEdges())
        {
          // Seams are left out, and so are edges that pass IsG1ContinuityEdge with the arguments
          // 1.0 and 20; g1Edges therefore ends up holding the non-G1 edges.
          if (!e.IsSeamEdge() && !e.IsG1ContinuityEdge(1.0, 20))
          {
            g1Edges.Add(e);
          }
        }
      }
      // The edge shape takes an empty B-rep list, so a solver run on it sees only the collected
      // edges plus the shared empty face and vertex arrays.
      IwShape shapeWithEdges = new IwShape(new IwTArray<IwBrep>(), faces, g1Edges, vertices);
      Shape = shapeWithGeoms;
      ShapeWithEdges = shapeWithEdges;
    }

    /// <summary>
    /// Debug view: draws every B-rep in yellow, then shows the view.
    /// </summary>
    internal void DrawBreps()
    {
      Gfx.Yellow();
      for (int i = 0; i < Breps.Size; i++)
      {
        Breps[i].Draw();
      }
      Gfx.Show(false);
    }


    internal void DrawLaminaTopology()
    {
      if (LaminaTopology == null)
        return;
      LaminaTopology.Draw();
    }
    /// <summary>
    /// Finds the nearest sharp B-rep edge or vertex to pnt within maxSearchRadius. A vertex
    /// anywhere in the solution list wins over edges. Failing that, the first solution is used if
    /// it is an edge; its curve parameter goes into Parameters.x and its crossing continuity is
    /// computed. Returns null when nothing lies within the radius or the first solution is not an
    /// edge.
    /// </summary>
    internal LTClassification ClosestPointWithShapeEdges(IwVector3d pnt, double maxSearchRadius)
    {
      // The solution array comes from a pool and goes back in the finally block on every return
      // path, including the early returns inside the loop.
      IwSolutionArray sols = IwSolutionArray.RecycleSolution();
      try
      {
        IwVector3d[] pnts = new IwVector3d[2];
        // The radius is passed squared, so a radius of 2 is given as 4. Accuracy is a hundredth of
        // Tolerance.
        IwTopologySolver.ShapePointSolve(ShapeWithEdges, pnt,
                    IwSolverOperationType.Minimize, IwSolutionRequestedType.All, Tolerance / 100,
                    maxSearchRadius * maxSearchRadius, pnts, sols);

        if (sols.Size > 0)
        {
          foreach (IwSolution sol in sols)
          {
            var soln = sol;
            var geom = soln.Objects;
            if (geom[0] is IwVertex)
            {
              var v = geom[0] as IwVertex;
              return new LTClassification() { EntityType = IwBrepEntityType.Vertex, Entity = v, Distance = soln.StartValues.SolutionValue };
            }
          }
          // if no Vertex found just use first soln
          IwSolution sol0 = sols[0];
          if (sol0.Objects[0] is IwEdge)
          {
            IwEdge edge = sol0.Objects[0] as IwEdge;
            LTClassification ret = new LTClassification() { EntityType = IwBrepEntityType.Edge, Entity = edge, Distance = sol0.StartValues.SolutionValue, Parameters = new IwVector2d(sol0.StartValues[0], 0) };
            ret.ComputeEdgeCrossingContinuity();
            return ret;
          }
        }
        return null;
      }
      finally
      {
        IwSolutionArray.RecycleSolution(sols);
      }
    }

    /// <summary>
    /// Works like ClosestPointWithShapeFaces but is limited to the given B-rep faces and has no
    /// NearThisEdge lookup. The loop returns with the first vertex, edge or face solution it
    /// accepts, so solver order decides the result. A face hit stores its surface parameters in
    /// Parameters.
    /// </summary>
    internal LTClassification ClosestPointWithFaces(HashSet<IwFace> faces, IwVector3d pnt, double maxSearchRadius)
    {
      IwSolutionArray sols = IwSolutionArray.RecycleSolution();
      IwVector3d[] pnts = new IwVector3d[2];
      foreach (var face in faces)
      {
        // Point testing is switched on in each face's surface cache before the solve, and the flag
        // is left on afterwards.
        IwSurface.GetSurfaceCacheRef(face.Surface).PointTestEnabled = true;
      }
      IwTArray<IwFace> tFaces = new IwTArray<IwFace>(faces);
      // A temporary shape holding only these faces, so the solver cannot return geometry from
      // faces outside the set.
      IwShape shape = new IwShape(null, tFaces, null, null);
      {

        try
        {
          IwTopologySolver.ShapePointSolve(shape, pnt,
                  IwSolverOperationType.Minimize, IwSolutionRequestedType.All, Tolerance / 100,
                  maxSearchRadius * maxSearchRadius, pnts, sols);

          if (sols.Size > 0)
          {
            LTClassification cls = new LTClassification();
            foreach (IwSolution sol in sols)
            {
              var soln = sol;
              var geom = soln.Objects;
              if (geom[0] is IwVertex)
              {
                if (cls.EntityType == IwBrepEntityType.Vertex)
                  continue;
                cls.EntityType = IwBrepEntityType.Vertex;
                cls.Entity = geom[0] as IwVertex;
                cls.Distance = soln.StartValues.SolutionValue;
                return cls;
              }
              if (geom[0] is IwEdge)
              {
                if (cls.EntityType == IwBrepEntityType.Edge || cls.EntityType == IwBrepEntityType.Vertex)
                  continue;
                var edge = geom[0] as IwEdge;
                cls.EntityType = IwBrepEntityType.Edge;
                cls.Entity = edge;
                cls.Distance = soln.StartValues.SolutionValue;
                cls.Parameters = new IwVector2d(soln.StartValues[0], 0);
                cls.ComputeEdgeCrossingContinuity();
                return cls;
              }
              if (geom[0] is IwFace && cls.EntityType != IwBrepEntityType.Edge && cls.EntityType != IwBrepEntityType.Vertex && cls.EntityType != IwBrepEntityType.Face)
              {
                cls.EntityType = IwBrepEntityType.Face;
                cls.Entity = geom[0] as IwFace;
                cls.Distance = soln.StartValues.SolutionValue;
                cls.Parameters = new IwVector2d(soln.StartValues[0], soln.StartValues[1]);
                cls.NearThisEdge = null;
                return cls;
              }
            }
          }
          return null;
        }
        finally
        {
          IwSolutionArray.RecycleSolution(sols);
        }
      }
    }
    /// <summary>
    /// Classifies pnt against the B-rep faces in Shape within maxSearchRadius, using the face-only
    /// solver, and returns the first vertex, edge or face solution it accepts. For a face result it
    /// also searches the sharp edges within EdgeCoincidenceSnappingDistance and keeps that edge
    /// classification in NearThisEdge. Returns null when no solution is found.
    /// </summary>
    internal LTClassification ClosestPointWithShapeFaces(IwVector3d pnt, double maxSearchRadius)
    {
      IwSolutionArray sols = IwSolutionArray.RecycleSolution();

      try
      {
        IwVector3d[] pnts = new IwVector3d[2];
        IwTopologySolver.ShapePointSolveFacesOnly(Shape, pnt,
                IwSolverOperationType.Minimize, IwSolutionRequestedType.All, Tolerance / 100,
                maxSearchRadius * maxSearchRadius, pnts, sols);

        if (sols.Size > 0)
        {
          LTClassification cls = new LTClassification();
          foreach (IwSolution sol in sols)
          {
            var soln = sol;
            var geom = soln.Objects;
            if (geom[0] is IwVertex)
            {
              if (cls.EntityType == IwBrepEntityType.Vertex)
                continue;
              cls.EntityType = IwBrepEntityType.Vertex;
              cls.Entity = geom[0] as IwVertex;
              cls.Distance = soln.StartValues.SolutionValue;
              return cls;
            }
            if (geom[0] is IwEdge)
            {
              if (cls.EntityType == IwBrepEntityType.Edge || cls.EntityType == IwBrepEntityType.Vertex)
                continue;
              var edge = geom[0] as IwEdge;
              cls.EntityType = IwBrepEntityType.Edge;
              cls.Entity = edge;
              cls.Distance = soln.StartValues.SolutionValue;
              cls.Parameters = new IwVector2d(soln.StartValues[0], 0);
              cls.ComputeEdgeCrossingContinuity();
              return cls;
            }
            if (geom[0] is IwFace && cls.EntityType != IwBrepEntityType.Edge && cls.EntityType != IwBrepEntityType.Vertex && cls.EntityType != IwBrepEntityType.Face)
            {
              cls.EntityType = IwBrepEntityType.Face;
              cls.Entity = geom[0] as IwFace;
              cls.Distance = soln.StartValues.SolutionValue;
              cls.Parameters = new IwVector2d(soln.StartValues[0], soln.StartValues[1]);
              cls.NearThisEdge = null;
              // A second solve against ShapeWithEdges runs here with its own pooled solution
              // array, while this method's array is still held.
              var ed = ClosestPointWithShapeEdges(pnt, EdgeCoincidenceSnappingDistance);
              // The comparison is strict, so an edge found at exactly the snapping distance is not
              // recorded.
              if (ed != null && ed.Distance < this.EdgeCoincidenceSnappingDistance)
              {
                cls.NearThisEdge = ed;
              }
              return cls;
            }
          }
        }
        return null;
      }
      finally
      {
        IwSolutionArray.RecycleSolution(sols);
      }
    }

    /// <summary>
    /// Rebuilds PointClassificationsOnPoly for the lamina vertices of OrganicMesh only. Each is
    /// matched against sharp B-rep edges and vertices within maxDistToEdge; faces are not
    /// considered. With no lamina vertices the dictionary is left empty.
    /// </summary>
    internal void ComputeLaminaPolyVertexToBrepEdgesClassifications(double maxDistToEdge)
    {
      if (this.PointClassificationsOnPoly != null)
        this.PointClassificationsOnPoly = null;
      this.PointClassificationsOnPoly = new IwDictionary<IwPolyVertex, LTClassification>();
      IwTArray<IwPolyVertex> laminaVertices = new IwTArray<IwPolyVertex>();

      foreach (IwPolyVertex pv in OrganicMesh.GetPolyVertices())
      {
        if (pv.IsLaminaVertex())
          laminaVertices.Add(pv);
      }

      IwSolutionArray sols = IwSolutionArray.RecycleSolution();
      IwVector3d[] pnts = new IwVector3d[2];
      var size = laminaVertices.Size;
      var numProcessorsToUse = System.Environment.ProcessorCount;
      // Create an OrderablePartitioner to handle the range partitioning.

      if (size == 0)
        return;
      // Chunk size is the vertex count divided by the processor count, at least 1: 1000 vertices
      // on 8 processors give ranges of 125 indexes.
      var rangePartitioner = Partitioner.Create(0, Math.Max(1, size), Math.Max(1, size / numProcessorsToUse));
      IwTArray<LTClassification> classifications = new IwTArray<LTClassification>();
      // The array is pre-sized so each parallel range writes only its own slots. The dictionary is
      // then filled afterwards on one thread, in vertex order.
      classifications.SetSize(size);

      // Loop over the partitions in parallel.
      Parallel.ForEach(rangePartitioner, (range, loopState) =>
      {
        // Initialize the begin and end indexes.
        int i = range.Item1;
        int threshold = range.Item2;

        IwTArray<int> enumsToRemoveIndexes = new IwTArray<int>();
        for (; i < threshold; i++)
        {
          IwVector3d pt = laminaVertices[i].Point;

          LTClassification cls = null;

          // shape edges
          cls = ClosestPointWithShapeEdges(pt, maxDistToEdge);
          if (cls != null)
            classifications[i] = cls;
          else
            classifications[i] = null;
        }
      });
      // Vertices whose slot stayed null get no dictionary entry.
      for (int i = 0; i < size; i++)
      {
        if (classifications[i] != null)
          PointClassificationsOnPoly.Add(laminaVertices[i], classifications[i]);
      }
    }

    /// <summary>
    /// Rebuilds PointClassificationsOnPoly for every vertex of polyBrep, or for its lamina vertices
    /// only. Each vertex is first matched against sharp edges within edgeRadiusTolerance. An edge
    /// hit is final unless overrideEdgeWithFace is set; then a face hit within faceRadiusTolerance
    /// replaces it when strictly closer. Example: an edge at 0.4 and a face at 0.1 keep the face,
    /// while an edge and a face both at 0.1 keep the edge.
    /// </summary>
    internal void ComputePolyVertexToBrepClassifications(IwPolyBrep polyBrep, bool onlyLamina, bool overrideEdgeWithFace, double faceRadiusTolerance, double edgeRadiusTolerance)
    {
      if (this.PointClassificationsOnPoly != null)
        this.PointClassificationsOnPoly = null;
      this.PointClassificationsOnPoly = new IwDictionary<IwPolyVertex, LTClassification>();
      IwTArray<IwPolyVertex> classifyVertices = null;
      if (onlyLamina == false)
      {
        classifyVertices = polyBrep.GetPolyVertices();

      }
      else
      {
        classifyVertices = new IwTArray<IwPolyVertex>();

        foreach (IwPolyVertex pv in polyBrep.GetPolyVertices())
        {
          if (pv.IsLaminaVertex())
            classifyVertices.Add(pv);
        }
      }



      IwSolutionArray sols = IwSolutionArray.RecycleSolution();
      IwVector3d[] pnts = new IwVector3d[2];
      var size = classifyVertices.Size;
      var numProcessorsToUse = System.Environment.ProcessorCount;
      // Create an OrderablePartitioner to handle the range partitioning.
      if (size == 0)
        return;
      // Uses the same range partitioning and slot-per-index writes as
      // ComputeLaminaPolyVertexToBrepEdgesClassifications.
      var rangePartitioner = Partitioner.Create(0, Math.Max(1, size), Math.Max(1, size / numProcessorsToUse));
      IwTArray<LTClassification> classifications = new IwTArray<LTClassification>();
      classifications.SetSize(size);
      // Loop over the partitions in parallel.
      Parallel.ForEach(rangePartitioner, (range, loopState) =>
      {
        // Initialize the begin and end indexes.
        int i = range.Item1;
        int threshold = range.Item2;
        IwTArray<int> enumsToRemoveIndexes = new IwTArray<int>();
        // Loop over the range.
        for (; i < threshold; i++)
        {
          IwVector3d pt = classifyVertices[i].Point;
          LTClassification cls = null;

          // shape edges
          cls = ClosestPointWithShapeEdges(pt, edgeRadiusTolerance);
          if (cls != null)
          {
            classifications[i] = cls;
            if (overrideEdgeWithFace == false) continue;
          }

          // Reached when there was no edge hit, or when faces may override edges.
          LTClassification cls1 = ClosestPointWithShapeFaces(pt, faceRadiusTolerance);
          if (cls1 != null)
          {
            if (cls == null)
            {
              classifications[i] = cls1;
            }
            else
            {
              if (cls1.Distance < cls.Distance)
              {
                classifications[i] = cls1;
              }
            }
          }
        }
      });
      for (int i = 0; i < size; i++)
      {
        if (classifications[i] != null)
          PointClassificationsOnPoly.Add(classifyVertices[i], classifications[i]);
      }
    }

    /// <summary>
    /// Debug draw of classified vertices: red for B-rep vertices, white for edges or blue when the
    /// edge crossing is G1, and blue for faces or purple when the recorded nearby edge crossing is
    /// G1.
    /// </summary>
    internal void DrawPointClassificationsOnPoly()
    {
      Gfx.Yellow();
      foreach (KeyValuePair<IwPolyVertex, LTClassification> pair in PointClassificationsOnPoly)
      {
        var cls = pair.Value;
        var pv = pair.Key;
        if (cls != null)
        {
          if (cls.EntityType == IwBrepEntityType.Vertex)
          {
            Gfx.Red();
            pv.Point.Draw();
          }
          else if (cls.EntityType == IwBrepEntityType.Edge)
          {
            Gfx.White();
            if (cls.EdgeCrossingContinuity == IwContinuityType.GeometricContinuity1)
            {
              Gfx.Blue();
            }
            pv.Point.Draw();
          }
          else if (cls.EntityType == IwBrepEntityType.Face)
          {
            Gfx.Blue();
            if (cls.NearThisEdge != null)
            {
              if (cls.NearThisEdge.EdgeCrossingContinuity == IwContinuityType.GeometricContinuity1)
              {
                Gfx.Purple();
              }
              else
              {
                Gfx.Blue();
              }
            }
            pv.Point.Draw();
          }
        }
      }
      Gfx.Show(false);
    }
    /// <summary>
    /// Assigns a B-rep face to each mesh face whose vertices all have classifications in
    /// PointClassificationsOnPoly. PrepareForQuadWrapWithAnalytics runs a full-mesh pass just
    /// before this. The face chosen comes from the last face-classified vertex, and faces with no
    /// face-classified vertex stay unassigned. FaceClassifications is replaced and holds only the
    /// assigned faces.
    /// </summary>
    internal void ComputeBrepFaceClassifications(bool deleteOnBrepMeshFaces)
    {
      IwTArray<IwFace> classifications = new IwTArray<IwFace>();
      IwTArray<IwPolyFace> polyFaces = this.OrganicMesh.GetPolyFaces();
      classifications.SetSize(polyFaces.Size);
      IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
      IwTArray<IwPolyFace> polyFacesToDelete = new IwTArray<IwPolyFace>();
      IwTArray<double> distances = new IwTArray<double>();
      IwTArray<IwVector3d> orgPoints = new IwTArray<IwVector3d>();
      IwTArray<IwVector3d> outterPoints = new IwTArray<IwVector3d>();
      // Worked value: a MaxFaceRemovalLength of 10 lets each vertex be 0.5 from its projected
      // B-rep point.
      double maxDistToPutForth = this.MaxFaceRemovalLength / 20;
      double orgPercentThreshold = 0.95;
      for (int i = 0; i < polyFaces.Size; i++)
      {
        var pf = polyFaces[i];
        pf.GetPolyVertices(vertices);
        IwFace classifiedFace = null;
        bool doPointsExistInFaceOrEdge = true;
        orgPoints.ReSet();
        outterPoints.ReSet();
        foreach (IwPolyVertex pv in vertices)
        {
          orgPoints.Add(pv.Point);
          // A vertex with no classification marks the whole face as not lying on the B-rep.
          var cls = this.PointClassificationsOnPoly[pv];
          if (cls == null)
          {
            doPointsExistInFaceOrEdge = false;
          }
          else
          {
            outterPoints.Add(cls.EvaluatePoint());
            if (cls.EntityType == IwBrepEntityType.Face)
            {
              classifiedFace = cls.Entity as IwFace;
            }
          }
        }

        // A face with any unclassified vertex is skipped and keeps a null entry.
        if (doPointsExistInFaceOrEdge == false)
          continue;

        if (doPointsExistInFaceOrEdge)
        {
          // lets check if all the points are contained withing epsT of classified Face or Parent Edge of Face.
          // If they are not Lets check if Outerpoints Area is At least 95% of orgpoints Area. Then we are 
          // fairly close to the same triangle.
          // This solves for Triangles in the middle of refrigerator that have a vertex touching the
          // door edge.

          bool isWithinEps = true;

          for (int f = 0; f < orgPoints.Size; f++)
          {
            IwVector3d orgPt = orgPoints[f];
            distances.Add(orgPt.DistanceBetween(outterPoints[f]));
            if (distances.LastElement > maxDistToPutForth)
              isWithinEps = false;
          }
          // The area test reads the first three points, so faces are treated as triangles. A face
          // fails only when some vertex is farther than the allowance and the projected triangle
          // also has under 95% of the original area. With an original area of 1.0, a projected
          // area of 0.97 still passes, while 0.9 fails.
          double orgArea = IwGeometryUtilities.TriangleArea(orgPoints[0], orgPoints[1], orgPoints[2]);
          double outerArea = IwGeometryUtilities.TriangleArea(outterPoints[0], outterPoints[1], outterPoints[2]);
          if (!isWithinEps && (outerArea / orgArea) < orgPercentThreshold)
            continue;
        }
        // classifiedFace is null here when every vertex hit an edge or vertex, and such a face is
        // left out of the dictionary below.
        classifications[i] = classifiedFace;

      }
      this.FaceClassifications = new IwDictionary<IwPolyFace, IwFace>();
      for (int i = 0; i < classifications.Size; i++)
      {
        var cls = classifications[i];
        if (cls == null)
          continue;
        this.FaceClassifications.Add(polyFaces[i], cls);
      }
    }
    /// <summary>
    /// Projects the centroid of meshFace's vertices onto Shape with no practical distance limit. It
    /// reports the B-rep face and distance of the last face solution in the list. face stays null
    /// and distance stays 0 when no face solution comes back.
    /// </summary>
    internal void ComputeFaceMidpointDistanceToShape(IwPolyFace meshFace, out IwFace face, out double distance)
    {
      face = null;
      distance = 0;
      IwSolutionArray sols = IwSolutionArray.RecycleSolution();
      IwVector3d[] pnts = new IwVector3d[2];
      IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();

      meshFace.GetPolyVertices(vertices);
      IwVector3d midPoint = IwVector3d.Zero;
      foreach (IwPolyVertex pv in vertices)
      {
        midPoint += pv.Point;
      }
      // Average of the vertex points: a triangle at (0,0,0), (3,0,0) and (0,3,0) gives (1,1,0).
      midPoint /= vertices.Size;
      IwTopologySolver.ShapePointSolve(this.Shape, midPoint,
              IwSolverOperationType.Minimize, IwSolutionRequestedType.All, this.Tolerance / 100,
              1.7976931348623158e+307, pnts, sols);

      if (sols.Size > 0)
      {
        foreach (IwSolution sol in sols)
        {
          var soln = sol;
          var geom = soln.Objects;
          if (geom[0] is IwFace)
          {
            face = geom[0] as IwFace;
            distance = soln.StartValues.SolutionValue;
          }
        }
      }
    }
    /// <summary>
    /// Moves the lamina vertices of poly onto their nearest B-rep point. Classification covers
    /// lamina vertices, uses twice SubDEdgeLength for both radii, and lets a closer face override
    /// an edge. Only the start vertex of each lamina edge is visited, and its displacement is the
    /// vector from the vertex to its projected point.
    /// </summary>
    internal void PushLaminaVertsOntoBrepSolids(IwPolyBrep poly)
    {
      ComputePolyVertexToBrepClassifications(poly, true, true, this.SubDEdgeLength * 2, this.SubDEdgeLength * 2);
      IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
      poly.GetLaminaEdges(laminaEdges);

      Dictionary<IwPolyVertex, IwVector3d> vertToMove = new Dictionary<IwPolyVertex, IwVector3d>();

      foreach (IwPolyEdge edge in laminaEdges)
      {
        if (PointClassificationsOnPoly.ContainsKey(edge.StartVertex) == false)
          continue;

        var cls = PointClassificationsOnPoly[edge.StartVertex];
        if (cls.EntityType == IwBrepEntityType.Face || cls.EntityType == IwBrepEntityType.Edge || cls.EntityType == IwBrepEntityType.Vertex)
        {
          bool outAreFacesPossCoincidingOrientation;

          var normal = cls.EvaluateOutwardFaceNormal(out outAreFacesPossCoincidingOrientation);
          // When the outward normal's squared length is below 1e-24 (length below 1e-12), the
          // classification has no usable face direction and the vertex is left in place.
          if (normal.LengthSquared() < 1e-24)
            continue;
          IwVector3d orgPnt = cls.EvaluatePoint();
          var ctrlPt = edge.StartVertex;
          var vecToMove = orgPnt - ctrlPt.Point;
          if (vertToMove.ContainsKey(ctrlPt))
          {
            IwVector3d existingVec = vertToMove[ctrlPt];
            if (vecToMove.Length() > existingVec.Length())
            {
              vertToMove.Remove(ctrlPt);
            }
          }
          else
          {
            vertToMove.Add(ctrlPt, vecToMove);
          }
        }
        else
        {
          // Reached only for classifications that are not face, edge or vertex.
          IwAssert.Fails("PushLaminaVertsIntoBrepSolids");// This is a faceless mesh!
        }
      }
      // Soft selection applies the displacements out to four SubDEdgeLength, with no locked set
      // passed. The loop after it moves the chosen vertices by their full vector, and
      // UpdateNormalsAndPoints then refreshes derived data.
      poly.SoftSelectionMoveVertices(vertToMove, SubDEdgeLength * 4, null);
      foreach (var pair in vertToMove)
      {
        var controlPoint = pair.Key;
        var vecToMove = pair.Value;
        var origPt = controlPoint.Point;
        var newPoint = origPt + vecToMove;
        controlPoint.Point = newPoint;
      }

      poly.UpdateNormalsAndPoints();

    }
    /// <summary>
    /// Like PushLaminaVertsOntoBrepSolids, but the target sits against the outward normal from the
    /// projected point. The offset is SubDEdgeLength/10, or 1.5 times that when the faces may
    /// coincide in orientation, so a SubDEdgeLength of 2 gives 0.2 or 0.3. Classification uses that
    /// same small radius for faces and edges, and faces do not override edge hits.
    /// </summary>
    internal void PushLaminaVertsIntoBrepSolids(IwPolyBrep poly)
    {
      double usuallyHolePushpercentage = this.SubDEdgeLength / 10;
      ComputePolyVertexToBrepClassifications(poly, true, false, usuallyHolePushpercentage, usuallyHolePushpercentage);
      IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
      poly.GetLaminaEdges(laminaEdges);

      Dictionary<IwPolyVertex, IwVector3d> vertToMove = new Dictionary<IwPolyVertex, IwVector3d>();

      foreach (IwPolyEdge edge in laminaEdges)
      {
        if (PointClassificationsOnPoly.ContainsKey(edge.StartVertex) == false)
          continue;

        var cls = PointClassificationsOnPoly[edge.StartVertex];
        if (cls.EntityType == IwBrepEntityType.Face || cls.EntityType == IwBrepEntityType.Edge || cls.EntityType == IwBrepEntityType.Vertex)
        {
          bool outAreFacesPossCoincidingOrientation;

          var normal = cls.EvaluateOutwardFaceNormal(out outAreFacesPossCoincidingOrientation);
          if (normal.LengthSquared() < 1e-24)
            continue;
          double factor = 1.0;
          if (outAreFacesPossCoincidingOrientation)
            factor = 1.5;
          var modPoint = cls.EvaluatePoint() - (factor * usuallyHolePushpercentage * normal);
          var ctrlPt = edge.StartVertex;
          var vecToMove = modPoint - ctrlPt.Point;
          if (vertToMove.ContainsKey(ctrlPt))
          {
            IwVector3d existingVec = vertToMove[ctrlPt];
            if (vecToMove.Length() > existingVec.Length())
            {
              vertToMove.Remove(ctrlPt);
            }
          }
          else
          {
            vertToMove.Add(ctrlPt, vecToMove);
          }
        }
        else
        {
          IwAssert.Fails("PushLaminaVertsIntoBrepSolids");// This is a faceless mesh!
        }
      }
      poly.SoftSelectionMoveVertices(vertToMove, SubDEdgeLength * 4, null);
      foreach (var pair in vertToMove)
      {
        var controlPoint = pair.Key;
        var vecToMove = pair.Value;
        var origPt = controlPoint.Point;
        var newPoint = origPt + vecToMove;
        controlPoint.Point = newPoint;
      }
      poly.UpdateNormalsAndPoints();
    }
    /// <summary>
    /// Tidies the lamina boundary of poly in two phases. First it collapses lamina edges shorter
    /// than 1e-12 and glues the vertices of neighbouring lamina edges whose vectors meet at under
    /// 10 degrees. Then, for up to 10 passes, it deletes sharp boundary triangles and moves
    /// vertices at corners whose CCW angle is below 75 or above 285 degrees.
    /// </summary>
    internal void FixSharpEdgesOnFaces(IwPolyBrep poly)
    {
      IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
      poly.GetLaminaEdges(laminaEdges);

      poly.GetLaminaEdges(laminaEdges);
      foreach (IwPolyEdge lamina in laminaEdges)
      {
        // Squeezes and glues earlier in this loop can dispose edges that are still in the
        // collected list.
        if (lamina.IsDisposed)
          continue;
        IwPolyEdge edge = lamina;
        IwPolyEdge prev = edge.PreviousLaminaEdge();

        if (lamina.Length() < 1e-12)
        {
          // zero length edge
          if (edge.StartVertex != edge.EndVertex)
          {
            poly.SqueezeEdgeAndFaces(edge, edge.StartPoint, false, false, false);
          }
          else
          {
            poly.SqueezeEdgeAndFaces(edge, edge.StartPoint, false, false, false);
          }
          continue;

        }
        if (prev.Length() < 1e-12)
        {
          // zero length edge
          if (prev.StartVertex != edge.EndVertex)
          {
            poly.SqueezeEdgeAndFaces(prev, prev.StartPoint, false, false, false);
          }
          else
          {
            poly.SqueezeEdgeAndFaces(prev, prev.StartPoint, false, false, false);
          }
          continue;

        }

        IwVector3d prevLaminaVector = prev.CWVector;
        // Angle between the previous lamina edge's CW vector and this edge's CCW vector; under 10
        // degrees starts the gluing walk.
        double angle = prevLaminaVector.AngleBetweenInDegrees(edge.CCWVector);
        if (angle < 10)
        {
          IwPolyEdge nLam = edge.NextLaminaEdge();
          IwPolyEdge pLam = prev.PreviousLaminaEdge();


          // Walks outward one edge pair at a time, gluing each pair's vertices. It stops when the
          // angle at the new pair reaches 10 degrees or an edge involved is disposed. Whether prev
          // is longer than edge decides the order of vertices passed to GlueVertices and which
          // neighbour pair is taken next.
          do
          {
            if (prev.IsDisposed || edge.IsDisposed)
              break;
            if (prev.Length() > edge.Length())
            {

              pLam = nLam;
              nLam = pLam.NextLaminaEdge();
              poly.GlueVertices(prev.StartVertex, prev.EndVertex, null, null);
              poly.GlueVertices(edge.StartVertex, edge.EndVertex, null, null);
            }
            else
            {
              nLam = pLam;
              pLam = nLam.PreviousLaminaEdge();
              poly.GlueVertices(edge.EndVertex, edge.StartVertex, null, null);
              poly.GlueVertices(prev.EndVertex, prev.StartVertex, null, null);
            }
            if (nLam.IsDisposed || pLam.IsDisposed)
              break;
            edge = nLam;
            prev = pLam;
            nLam = edge.NextLaminaEdge();
            pLam = prev.PreviousLaminaEdge();
            prevLaminaVector = prev.CWVector;
          } while (prevLaminaVector.AngleBetweenInDegrees(edge.CCWVector) < 10);
        }
      }

      HashSet<IwPolyFace> faceToDelete = new HashSet<IwPolyFace>();
      IwTArray<IwPolyEdge> poly1EdgArray = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyFace> polyFaces = poly.GetPolyFaces();
      // The relocation passes are capped at 10, so corners that keep changing cannot loop without
      // end.
      var whileLoopCount = 0;
      bool noNeedForFaceRemoval = false;
      while (noNeedForFaceRemoval == false)
      {
        whileLoopCount++;
        if (whileLoopCount > 10)
          break;
        noNeedForFaceRemoval = true;
        foreach (IwPolyFace f in polyFaces)
        {

          f.GetNormal(true);
          f.GetPolyEdges(poly1EdgArray);
          foreach (IwPolyEdge b in poly1EdgArray)
          {
            // Only corners between two consecutive lamina edges are examined; l is the angle at b
            // from CalculatePositiveCCWAngleDeg.
            if (b.IsLamina() && b.CWPolyEdge.IsLamina())
            {
              double l = b.CalculatePositiveCCWAngleDeg();
              if (l > 285 || l < 75)
              {
                // A triangle with a corner under 75 degrees is queued for deletion instead of
                // being reshaped.
                if (l < 75 && b.PolyFace.GetNumberOfPolyEdges() == 3)
                {
                  faceToDelete.Add(b.PolyFace);
                  noNeedForFaceRemoval = false;
                  continue;
                }

                var clwV = b.CWPolyEdge.CalculatePositiveCCWAngleDeg();
                var ccwV = b.CCWPolyEdge.CalculatePositiveCCWAngleDeg();
                // Otherwise the sharp corner is opened by moving one vertex to the midpoint of its
                // neighbours. Which vertex moves depends on which adjacent corner is also under 75
                // degrees. Each move clears noNeedForFaceRemoval, so another pass runs.
                if (clwV < 75 && b.CWPolyEdge.CWPolyEdge.IsLamina())
                {
                  var currEdge = b.CWPolyEdge;
                  var neighbor = currEdge.CWPolyEdge;
                  var currEdgeEP = currEdge.EndPoint;
                  var neighborEP = neighbor.StartPoint;
                  currEdge.StartVertex.Point = (currEdgeEP + neighborEP) / 2;
                  noNeedForFaceRemoval = false;
                }
                else if (ccwV < 75 && b.CCWPolyEdge.IsLamina())
                {
                  b.EndVertex.Point = (b.StartPoint + b.CCWPolyEdge.EndPoint) / 2;
                  noNeedForFaceRemoval = false;

                }
                else if (l < 75)
                {

                  b.StartVertex.Point = (b.CWPolyEdge.StartPoint + b.EndPoint) / 2;
                  noNeedForFaceRemoval = false;

                }
              }
            }
          }
        }
      }

      // The queued triangles are deleted in one call after all passes.
      if (faceToDelete.Count > 0)
      {
        poly.DeletePolyFaces(faceToDelete, false, true, true);

      }
    }
    /// <summary>
    /// Returns lamina plus up to numberInEachDirection lamina edges before and after it. A
    /// direction stops when PreviousLaminaEdge or NextLaminaEdge gives null. With 5 each way the
    /// set holds at most 11 edges, and fewer on short loops where the two walks meet, since the set
    /// keeps each edge once.
    /// </summary>
    internal HashSet<IwPolyEdge> CollectBackAndForwardLaminaEdges(IwPolyEdge lamina, int numberInEachDirection)
    {
      HashSet<IwPolyEdge> retVal = new HashSet<IwPolyEdge>();
      retVal.Add(lamina);
      IwPolyEdge tPolyEdge = lamina.PreviousLaminaEdge();
      IwPolyEdge nPolyEdge = lamina.NextLaminaEdge();

      for (int i = 0; i < numberInEachDirection; i++)
      {
        if (tPolyEdge != null)
        {
          retVal.Add(tPolyEdge);
          tPolyEdge = tPolyEdge.PreviousLaminaEdge();
        }
        if (nPolyEdge != null)
        {
          retVal.Add(nPolyEdge);
          nPolyEdge = nPolyEdge.NextLaminaEdge();
        }
      }


      return retVal;
    }
    internal void DrawAndShow()
    {
      DrawBreps();
      this.OrganicMesh.DrawAndShow();
    }
    /// <summary>
    /// Removes narrow strips of faces along the boundary. For each lamina edge it searches the
    /// vertices near the edge's start. If any lamina edge starting there, outside the five edges on
    /// either side along the boundary, points more than 135 degrees away from this edge, the edge's
    /// face is deleted. Passes repeat until nothing is deleted, at most 20.
    /// </summary>
    internal void DeleteSmallStrips(IwPolyBrep poly)
    {
      var whileLoopCount = 0;
      while (true)
      {
        whileLoopCount++;
        if (whileLoopCount > 20)
          break;
        var facestToDelete = new HashSet<IwPolyFace>();
        IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
        poly.GetLaminaEdges(laminaEdges);

        IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();

        foreach (IwPolyEdge laminaEdge in laminaEdges)
        {
          var backAndForwardLaminaEdges = CollectBackAndForwardLaminaEdges(laminaEdge, 5);
          var thisEdgeVect = laminaEdge.CCWVector;
          // With a SubDEdgeLength of 2 the ring search reaches 6.
          var k = poly.GetRingsAroundVertexWithDistance(laminaEdge.StartVertex, 0.0, this.SubDEdgeLength * 3);
          bool keepFaceRemovalGoing = false;
          foreach (KeyValuePair<IwPolyVertex, double> pair in k)
          {
            var polyVertex = pair.Key;
            if (polyVertex.IsLaminaVertex())
            {
              polyVertex.GetStartingPolyEdges(startingEdges);
              foreach (IwPolyEdge edg in startingEdges)
              {
                if (edg.IsLamina())
                {
                  // Edges in this edge's own neighbourhood along the boundary are excluded, so the
                  // bend of the same stretch of boundary does not count.
                  if (!backAndForwardLaminaEdges.Contains(edg))
                  {
                    var angle = edg.CCWVector.AngleBetweenInDegrees(thisEdgeVect);
                    if (angle > 135)
                    {
                      keepFaceRemovalGoing = true;
                    }
                  }
                }
              }
            }
          }

          if (keepFaceRemovalGoing)
          {
            facestToDelete.Add(laminaEdge.PolyFace);
          }
        }
        if (facestToDelete.Count == 0)
          return;
        poly.DeletePolyFaces(facestToDelete, false, true, true);
      }

    }
    /// <summary>
    /// Deletes connected face sets with fewer faces than one hundredth of the largest set, using
    /// integer division. With a largest set of 250 the limit is 2, so only single-face sets go;
    /// with a largest set under 100 the limit is 0 and nothing is deleted.
    /// </summary>
    internal void DeleteSmallFaceSets(IwPolyBrep poly)
    {
      IwTArray<IwPolyFace> fToDelete = new IwTArray<IwPolyFace>();
      IwTArray<IwTArray<IwPolyFace>> sets = poly.GetConnectedFaceSets();
      int max = 0;
      foreach (IwTArray<IwPolyFace> faceSet in sets)
      {
        if (faceSet.Size > max)
          max = faceSet.Size;
      }
      fToDelete.ReSet();
      foreach (IwTArray<IwPolyFace> faceSet in sets)
      {

        if (faceSet.Size < max / 100)
        {
          fToDelete.Append(faceSet);
        }
      }
      if (fToDelete.Size > 0)
      {
        poly.DeletePolyFaces(fToDelete, false, true, true);
      }
    }
    /// <summary>
    /// Runs the cleanup and trimming chain on OrganicMesh and replaces it with the result;
    /// FaceClassifications must already be filled. Faces on the B-reps are removed first, then
    /// strips and small islands. Corners are then filled and the boundary is pushed onto and then
    /// into the solids, before each trimming poly-brep is subtracted.
    /// </summary>
    internal void DeleteMeshFacesAndCleanBoundary()
    {

      IwTArray<IwPolyFace> keys = FaceClassifications.GetAllKeys();

      OrganicMesh.DeletePolyFaces(keys, false, true, true);


      DeleteSmallStrips(this.OrganicMesh);

      DeleteSmallFaceSets(this.OrganicMesh);


      IwExtent3d bBox = new IwExtent3d();
      OrganicMesh.CalculateBoundingBox(ref bBox);
      // The tolerance drops to the diagonal times 1e-9, e.g. 4e-7 for a diagonal of 400; the
      // trimming poly-breps get the same value in the loop below.
      double newTol = bBox.DiagonalVector.Length() * 0.000001 * 0.001;
      this.OrganicMesh.SetTolerance(newTol, true);

      this.FillInConcaveCorners();

      PushLaminaVertsOntoBrepSolids(this.OrganicMesh);
      PushLaminaVertsIntoBrepSolids(this.OrganicMesh);

      IwPolyBrep result = this.OrganicMesh;
      foreach (IwPolyBrep pb in PolyBrepsForTrimming)
      {
        pb.SetTolerance(newTol, true);
        // Each difference starts from the result of the previous one, so the cuts from all B-reps
        // accumulate. Cookie-cutter mode is on and coplanar-edge removal is off.
        IwPolyMerge x = new IwPolyMerge(result, pb, this.OrganicMesh.Tolerance, 0, false);
        x.SetCookieCutter(true);
        x.SetRemoveCoPlanarEdges(false);
        x.ManifoldBoolean(IwPolyBooleanOperationType.Difference, out result);
      }

      // Shells with under 2% of the faces are dropped before the boundary tidy-up and the
      // triangulation pass.
      RemoveSmallShells(result, 2.0);
      FixSharpEdgesOnFaces(result);
      int fixCount;
      result.FixTriangulation(out fixCount);
      // Every poly edge of the result is made visible before it becomes OrganicMesh.
      foreach (IwPolyEdge pe in result.GetPolyEdges())
      {
        pe.IsVisible = true;
      }
      this.OrganicMesh = result;
    }

    /// <summary>
    /// Builds LaminaTopology over OrganicMesh's lamina edges, shapes it, turns it into 3D curves,
    /// trims those against the B-reps and stores them in LaminaCurves. Every later step reads the
    /// LaminaTopology created here, and most rerun a classification pass with their own radii. At
    /// least one B-rep is needed.
    /// </summary>
    internal void CreateLaminaTopology()
    {

      // This classification, with face radius SubDEdgeLength and edge radius half of that, is in
      // place when the IwLaminaTopologyOnPolyBrep constructor receives this whole object.
      this.ComputePolyVertexToBrepClassifications(this.OrganicMesh, true, false, this.SubDEdgeLength, this.SubDEdgeLength / 2);

      LaminaTopology = new IwLaminaTopologyOnPolyBrep(this);
      this.SnapLaminaTopologyToEdges();

      this.ComputeLaminaPolyVertexToBrepEdgesClassifications(this.SubDEdgeLength / 2);
      this.SplitCurvesThatCrossVerticesAndEdges();

      this.CombineEdgesOnSameCurve();
      this.CombineEdgesOnSameFace(0.1);
      this.CombineSmallSegments();

      this.SmoothLaminaEdges();

      IwTArray<IwCurve> curves = this.Create3DCurvesForLaminaTopology();

      // The B-reps are combined into igsBreps, starting from Breps[0] and merging the rest with
      // CombineOnly, so drop-and-trim works on one body.
      IwBrep igsBreps = new IwBrep(this.Breps[0]);
      for (int i = 1; i < this.Breps.Size; i++)
      {
        igsBreps.MergeBrep(this.Breps[i], IwMergeOperationType.CombineOnly, 0, true);

      }
      IwTArray<IwCurve> trimmedCurve = new IwTArray<IwCurve>();
      IwTArray<IwTopology> pPolyVertexAssociativity = new IwTArray<IwTopology>();
      igsBreps.EditingEnabled = false;
      // Drops the generated curves onto the combined body and trims them; trimmedCurve receives
      // the results.
      igsBreps.DropAndTrimCurves(curves, trimmedCurve, pPolyVertexAssociativity);

      // Samples each trimmed curve at 101 evenly spaced parameters across its natural interval (t
      // = 0, 0.01 … 1) and finds the nearest point on the combined body. It asserts when the
      // solver does not return exactly one solution, and tracks the largest distance and its curve
      // in maxDist and maxCurve.
      double maxDist = 0;
      IwCurve maxCurve = null;
      foreach (IwCurve crv in trimmedCurve)
      {
        var natIvl = crv.NaturalInterval;
        IwSolutionArray sols = new IwSolutionArray(5);
        for (int i = 0; i <= 100; i++)
        {
          var t = 1.0 * i / 100;
          IwVector3d pnt;
          crv.EvaluatePoint(natIvl.Evaluate(t), out pnt);
          IwTopologySolver.BrepPointSolve(igsBreps, pnt, IwSolverOperationType.Minimize, IwSolutionRequestedType.Single, igsBreps.Tolerance, 1.7976931348623158e+307, null, sols);

          if (sols.Size != 1)
          {
            IwAssert.Fails();
          }
          else
          {
            IwSolution sol = sols[0];
            var solVal = sol.StartValues.SolutionValue;
            if (solVal > maxDist)
            {
              maxDist = solVal;
              maxCurve = crv;
            }
          }
        }



      }
      igsBreps.Dispose();
      // The untrimmed curves are disposed; only the trimmed results are kept.
      curves.DisposeContents<IwCurve>();
      this.LaminaCurves = trimmedCurve;
    }

    /// <summary>
    /// Deletes each connected shell whose face count is below percentOfTotal percent of all faces;
    /// with 1000 faces and 2.0 the limit is 20. The hash set stops a shell from being gathered
    /// again through its other faces.
    /// </summary>
    internal void RemoveSmallShells(IwPolyBrep polyBrep, double percentOfTotal)
    {
      IwTArray<IwPolyFace> faces = polyBrep.GetPolyFaces();
      int numToRemove = (int)(faces.Size * percentOfTotal) / 100;
      HashSet<IwPolyFace> hashSet = new HashSet<IwPolyFace>();
      IwTArray<IwPolyFace> facestToRemove = new IwTArray<IwPolyFace>();
      foreach (IwPolyFace face in faces)
      {
        if (hashSet.Contains(face))
          continue;
        IwTArray<IwPolyFace> connectedFaces = IwPolyBrep.GetAllConnectedFaces(new IwTArray<IwPolyFace>() { face }, false);
        foreach (IwPolyFace cFace in connectedFaces)
        {
          hashSet.Add(cFace);
        }
        if (connectedFaces.Size < numToRemove)
        {
          facestToRemove.Append(connectedFaces);
        }
      }
      polyBrep.DeletePolyFaces(facestToRemove, false, true, true);
    }

    /// <summary>
    /// Inserts the parameter interval ivl into edgeCover, a list kept ordered by start, and joins
    /// it to intervals whose ends coincide with its own. Worked example: cover [(0,1),(3,4)] with
    /// ivl (1,3). At index 0 the shared end 1 makes the entry (0,3); at index 1 the shared end 3
    /// makes it (1,4). Both matches then combine into (0,4), and the second entry is removed. The
    /// edge argument is not read.
    /// </summary>
    internal void EdgeCoverInsertionSort(IwEdge edge, IwTArray<IwExtent1d> edgeCover, IwExtent1d ivl)
    {
      int matchingWithMaxIndex = -1;
      int matchingWithMinIndex = -1;
      int insertAtIndex = -1;
      for (int i = 0; i < edgeCover.Size; i++)
      {
        IwExtent1d coverInterval = edgeCover[i];
        if (IwMath.AreSame(ivl.Max, coverInterval.Min))
        {
          edgeCover[i] = new IwExtent1d(ivl.Min, coverInterval.Max);
          matchingWithMaxIndex = i;
        }
        else
        {
          // An interval starting at or before this entry either fits wholly before it and is
          // inserted there, or overlaps it and is stretched to the entry's end and written over
          // it. Both cases return without looking at later entries; EdgeCoverCleanupAndCombine
          // merges any overlap left behind.
          if (ivl.Min <= coverInterval.Min)
          {
            if (ivl.Max < coverInterval.Min)
            {
              edgeCover.InsertAt(i, ivl);
              return;
            }
            else
            {
              // we have just overlap and we want to combine
              ivl.AddValue(coverInterval.Max);
              edgeCover[i] = ivl;
              return;
            }
          }
          else
          {
            if (ivl.Max < coverInterval.Min)
            {
              insertAtIndex = i;
            }
          }
        }
        if (IwMath.AreSame(coverInterval.Max, ivl.Min))
        {
          edgeCover[i] = new IwExtent1d(coverInterval.Min, ivl.Max);
          matchingWithMinIndex = i;
        }
      }
      // When only one end matched, the entry edited in the loop is the result. When neither
      // matched and no insert position was found, the interval goes at the end of the list.
      if (matchingWithMinIndex > -1 && matchingWithMaxIndex > -1)
      {
        edgeCover[matchingWithMinIndex] = new IwExtent1d(edgeCover[matchingWithMinIndex].Min, edgeCover[matchingWithMaxIndex].Max);
        edgeCover.RemoveAt(matchingWithMaxIndex);
      }
      else if (matchingWithMinIndex == -1 && matchingWithMaxIndex == -1 && insertAtIndex > -1)
      {
        edgeCover.InsertAt(insertAtIndex, ivl);
      }
      else if (matchingWithMaxIndex == -1 && matchingWithMinIndex == -1)
      {
        edgeCover.Add(ivl);
      }
    }
    
    /// <summary>
    /// Merges overlapping or touching intervals of a start-ordered list, allowing a 1e-12 gap, and
    /// needs at least one entry. Example: [(0,1),(1,2),(3,4)] becomes [(0,2),(3,4)]. An entry lying
    /// inside the previous one leaves it unchanged.
    /// </summary>
    internal void EdgeCoverCleanupAndCombine(IwTArray<IwExtent1d> edgeCover)
    {
      IwTArray<IwExtent1d> retArr = new IwTArray<IwExtent1d>();
      retArr.Add(edgeCover[0]);
      for (int i = 1; i < edgeCover.Size; i++)
      {
        IwExtent1d last = retArr.LastElement;
        IwExtent1d ele = edgeCover[i];
        if (ele.Min <= last.Max + 1e-12)
        {
          last.AddValue(ele.Max);
          retArr.LastElement = last;
        }
        else
        {
          retArr.Add(ele);
        }
      }
      edgeCover.ReSet();
      edgeCover.Append(retArr);
    }
    /// <summary>
    /// Records in edgeCoverMaps the stretch of a B-rep edge spanned by one lamina topology edge,
    /// from the classifications of its two ends. Two ends on the same entity give the interval
    /// between their parameters. With one end on a B-rep edge, the other end is projected onto that
    /// edge's curve and snapped to the interval end within 1e-6. Two vertices or two different
    /// edges are asserted and skipped, and ends with no edge record nothing.
    /// </summary>
    internal void AddEdgeCover(Dictionary<IwEdge, IwTArray<IwExtent1d>> edgeCoverMaps, LTClassification classStart, LTClassification classEnd)
    {
      if (classStart.EntityType == IwBrepEntityType.Vertex && classEnd.EntityType == IwBrepEntityType.Vertex)
      {
        IwAssert.Fails("AddEdgeCover");
        return;
      }
      if (classStart.Entity == classEnd.Entity)
      {
        IwEdge orgEdge = classStart.Entity as IwEdge;
        double orgStart = classStart.Parameters.x;
        double orgEnd = classEnd.Parameters.x;

        IwExtent1d ivl = new IwExtent1d(orgStart);
        ivl.AddValue(orgEnd);
        if (edgeCoverMaps.ContainsKey(orgEdge) == false)
        {
          IwTArray<IwExtent1d> tArr = new IwTArray<IwExtent1d>();
          tArr.Add(ivl);
          edgeCoverMaps.Add(orgEdge, tArr);
        }
        else
        {
          IwTArray<IwExtent1d> edgeCover = edgeCoverMaps[orgEdge];
          this.EdgeCoverInsertionSort(orgEdge, edgeCover, ivl);
        }

        return;

      }
      IwVector3d classStartPnt = classStart.EvaluatePoint();
      IwVector3d classEndPnt = classEnd.EvaluatePoint();
      IwEdge edgeStart = classStart.Entity as IwEdge;
      IwEdge edgeEnd = classEnd.Entity as IwEdge;
      double paramStart = classStart.Parameters.x;
      double paramEnd = classEnd.Parameters.x;
      if (classStart.EntityType == IwBrepEntityType.Edge && classEnd.EntityType == IwBrepEntityType.Edge)
      {
        IwAssert.Fails("Unhandled Case where we skip a vertex.");
        return;
      }
      if (edgeStart == null && edgeEnd == null)
        return;
      double vertParam = 0;
      // When the start end is not on an edge, the end's edge is used and the start point is
      // projected onto it; vertParam then holds the edge-classified end's parameter.
      if (edgeStart == null)
      {
        edgeStart = edgeEnd;
        vertParam = paramEnd;
        IwCurve orgCurve = edgeStart.Curve;
        paramStart = orgCurve.ClosestPointWithInterval(classStartPnt, edgeStart.Interval);
        paramStart = edgeStart.Interval.SnapToEnd(paramStart,0.000001);
      }
      if (edgeEnd == null)
      {
        edgeEnd = edgeStart;
        vertParam = paramStart;
        IwCurve orgCurve = edgeEnd.Curve;
        paramEnd = orgCurve.ClosestPointWithInterval(classEndPnt, edgeEnd.Interval);
        paramEnd = edgeEnd.Interval.SnapToEnd(paramEnd, 0.000001);

      }
      if (edgeCoverMaps.ContainsKey(edgeStart) == false)
        edgeCoverMaps.Add(edgeStart, new IwTArray<IwExtent1d>());
      IwTArray<IwExtent1d> orgEdgeCovers = edgeCoverMaps[edgeStart];
      // For a closed edge curve, the covered part runs from the edge-classified end's parameter to
      // the nearer end of the interval. With interval [0,10], a parameter of 2 gives [0,2] and a
      // parameter of 7 gives [7,10].
      if (edgeStart.Curve.IsClosed(edgeStart.Interval))
      {
        IwExtent1d orgIvl = edgeStart.Interval;
        if (vertParam - orgIvl.Min < orgIvl.Max - vertParam)
        {
          IwExtent1d accumLowIvl = new IwExtent1d(orgIvl.Min, vertParam);
          this.EdgeCoverInsertionSort(edgeStart, orgEdgeCovers, accumLowIvl);
        }
        else
        {
          IwExtent1d accumLowIvl = new IwExtent1d(vertParam, orgIvl.Max);
          this.EdgeCoverInsertionSort(edgeStart, orgEdgeCovers, accumLowIvl);
        }
      }
      else
      {
        IwExtent1d ivl = new IwExtent1d(paramStart);
        ivl.AddValue(paramEnd);

        this.EdgeCoverInsertionSort(edgeStart, orgEdgeCovers, ivl);
      }
    }

    /// <summary>
    /// Turns each curve of LaminaTopology into a 3D curve. Curves lying on a B-rep edge are not
    /// fitted; their vertex pairs add coverage intervals, and each merged interval later yields a
    /// trimmed copy of that edge's curve. Other curves are fitted, tessellated, projected onto the
    /// B-reps and reinterpolated as cubic B-splines. Very short closed curves produce nothing, and
    /// neither do short curves that leave and return to the same B-rep vertex in a loop of several
    /// curves.
    /// </summary>
    internal IwTArray<IwCurve> Create3DCurvesForLaminaTopology()
    {
      // A fresh classification with a tight edge radius, SubDEdgeLength/100, so only vertices that
      // close to a sharp edge classify as edges.
      this.ComputePolyVertexToBrepClassifications(this.OrganicMesh, true, false, this.SubDEdgeLength, SubDEdgeLength / 100);
      IwTArray<IwCurve> retVal = new IwTArray<IwCurve>();
      IwTArray<LTCurve> ltCurves = LaminaTopology.GetAllCurves();

      IwTArray<LTVertex> ltVerts = new IwTArray<LTVertex>();


      IwTArray<IwVector3d> tessPnts = new IwTArray<IwVector3d>();
      IwTArray<double> tessParams = new IwTArray<double>();

      Dictionary<IwEdge, IwTArray<IwExtent1d>> edgeCoverMaps = new Dictionary<IwEdge, IwTArray<IwExtent1d>>();
      foreach (LTCurve ltCurve in ltCurves)
      {
        // Curves of fewer than 5 edges in a loop with other curves are dropped when both ends
        // classify to the same B-rep vertex.
        if (ltCurve.EdgeList.Size < 5 && ltCurve.Loop.Curves.Size > 1)
        {
          var first = ltCurve.EdgeList.FirstElement.StartLTVertex.Classification;
          var last = ltCurve.EdgeList.LastElement.EndLTVertex.Classification;

          if (first.EntityType == IwBrepEntityType.Vertex && last.EntityType == IwBrepEntityType.Vertex)
          {
            if (first.Entity == last.Entity)
            {
              continue;
            }
          }
        }
        var ltCurveLength = ltCurve.Length();
        // Closed curves shorter than twice SubDEdgeLength are skipped, e.g. those under 4 when
        // SubDEdgeLength is 2.
        if (ltCurve.IsClosed && ltCurveLength < this.SubDEdgeLength * 2)
          continue;

        if (ltCurveLength < this.SubDEdgeLength / 2)
        {
          ltCurve.PreviousCurveInLoop();
          ltCurve.NextCurveInLoop();
        }
        IwEdge brepEdge;
        if (ltCurve.IsOnBrepEdge(out brepEdge))
        {

          IwTArray<LTVertex> vArr = ltCurve.GetLTVertices();
          for (int i = 1; i < vArr.Size; i++)
          {
            // Each consecutive vertex pair of the curve adds its stretch of the B-rep edge.
            AddEdgeCover(edgeCoverMaps, vArr[i - 1].Classification, vArr[i].Classification);
          }
        }
        else
        {
          IwCurve curve;
          // For a closed curve the first edge is moved to the back three times, so the fitted
          // curve starts three edges further along the loop.
          if (ltCurve.IsClosed == true)
          {
            LTEdge front = ltCurve.EdgeList.FirstElement;
            ltCurve.EdgeList.RemoveAt(0);
            ltCurve.EdgeList.Add(front);
            front = ltCurve.EdgeList.FirstElement;
            ltCurve.EdgeList.RemoveAt(0);
            ltCurve.EdgeList.Add(front);
            front = ltCurve.EdgeList.FirstElement;
            ltCurve.EdgeList.RemoveAt(0);
            ltCurve.EdgeList.Add(front);
          }

          // The fitting tolerance is SubDEdgeLength/100; a failed fit is reported and the curve is
          // skipped.
          curve = ltCurve.CreateApproximatingCurve(this.SubDEdgeLength / 100, IwCurveParameterizationType.ChordLength);
          if (curve == null)
          {
            IwAssert.Message("CreateApproximatingCurve Fails");
            continue;
          }
          if (curve.ApproximateLength(5) < this.SubDEdgeLength / 3)
          {
            IwAssert.Fails("Shorter Edge Found");
          }
          // Tessellation uses SubDEdgeLength/1000 as its tolerance and fills tessParams and
          // tessPnts for the interpolation below.
          curve.Tessellate(curve.NaturalInterval, SubDEdgeLength / 1000, 1, 3, tessParams, tessPnts);
          // Interior points are projected onto the nearest B-rep face, edge or vertex within
          // SubDEdgeLength; the first and last points keep their positions.
          for (int i = 1; i < tessPnts.Size - 1; i++)
          {
            IwVector3d pnt = tessPnts[i];
            LTClassification cls2 = this.ClosestPointWithShapeFaces(pnt, this.SubDEdgeLength);
            if (cls2 != null)
            {
              tessPnts[i] = cls2.EvaluatePoint();
            }
            else
            {
              IwAssert.Fails();
            }
          }
          
          // Cubic interpolation through the projected points at the tessellation parameters,
          // closed when the lamina curve is closed.
          IwBSplineCurve.InterpolatePoints(tessPnts, tessParams, 3, null, null, ltCurve.IsClosed, IwCurveParameterizationType.ChordLength, out IwBSplineCurve recreatedCurve);
          if (recreatedCurve == null)
          {
            IwAssert.Fails("InterpolatePoints fails in Create3DCurvesForLaminaTopology");
          }
          retVal.Add(recreatedCurve);
        }


      }

      // For each covered B-rep edge the intervals are merged, and each one becomes a copy of the
      // edge curve trimmed to it, clamped to the curve's natural interval.
      foreach (KeyValuePair<IwEdge, IwTArray<IwExtent1d>> kv in edgeCoverMaps)
      {
        IwCurve edgeCurve = kv.Key.Curve;
        IwTArray<IwExtent1d> values = kv.Value;
        this.EdgeCoverCleanupAndCombine(values);
        for (int i = 0; i < values.Size; i++)
        {
          IwExtent1d coverInterval = values[i];
          IwCurve newCurve; edgeCurve.Copy(out newCurve);
          IwExtent1d nat = newCurve.NaturalInterval;
          if (coverInterval.Min < nat.Min)
            coverInterval.Min = nat.Min;
          if (coverInterval.Max > nat.Max)
            coverInterval.Max = nat.Max;
          newCurve.Trim(ref coverInterval);
          if (newCurve.ApproximateLength(5) < SubDEdgeLength / 10)
          {
            IwAssert.Fails();
          }
          retVal.Add(newCurve);
        }

      }
      return retVal;
    }
    /// <summary>
    /// Splits the edges of curveToClassify into consecutive runs labelled Face or Edge, written as
    /// parallel lists: classifications[k] is a run's label and numEdgesInSegment[k] its edge count.
    /// An edge goes to a Face run when either end classifies to a face or has no classification.
    /// Run borders are then shifted by end distances, and runs shorter than minimumCurveLength are
    /// folded into neighbours.
    /// </summary>
    internal void ClassifyCurveEdges(LTCurve curveToClassify, IwTArray<int> numEdgesInSegment, IwTArray<IwBrepEntityType> classifications, double minimumCurveLength)
    {
      IwBrepEntityType prevCls = IwBrepEntityType.None;
      numEdgesInSegment.ReSet();
      numEdgesInSegment.Add(0);
      classifications.ReSet();
      classifications.Add(IwBrepEntityType.None);
      // Ends with no classification are read as face points.
      LTClassification clsIfNull = new LTClassification() { EntityType = IwBrepEntityType.Face };
      for (int i = 0; i < curveToClassify.EdgeList.Size; i++)
      {
        var edg = curveToClassify.EdgeList[i];
        var st = edg.StartLTVertex;
        var en = edg.EndLTVertex;
        var stCls = PointClassificationsOnPoly[st.PolyVertex];
        if (stCls == null)
          stCls = clsIfNull;
        var enCls = PointClassificationsOnPoly[en.PolyVertex];
        if (enCls == null)
          enCls = clsIfNull;
        // The first edge starts run 0 with the label of its end vertex, which can also be Edge or
        // Vertex; later runs only ever get Face or Edge.
        if (i == 0)
        {
          prevCls = enCls.EntityType;
          classifications.LastElement = prevCls;
          numEdgesInSegment.LastElement = 1;

          continue;
        }
        if (stCls.EntityType == IwBrepEntityType.Face || enCls.EntityType == IwBrepEntityType.Face)
        {
          if (prevCls == IwBrepEntityType.Face)
          {
            numEdgesInSegment.LastElement = 1 + numEdgesInSegment.LastElement;
            continue;
          }
          else
          {
            numEdgesInSegment.Add(1);
            prevCls = IwBrepEntityType.Face;
            classifications.Add(prevCls);
            continue;
          }
        }
        else
        {
          if (prevCls == IwBrepEntityType.Face)
          {
            numEdgesInSegment.Add(1);
            prevCls = IwBrepEntityType.Edge;
            classifications.Add(prevCls);
            continue;
          }
          else
          {
            numEdgesInSegment.LastElement = 1 + numEdgesInSegment.LastElement;
            continue;
          }
        }
      }
      if (classifications.Size == 1)
        return;
      // Border adjustment: an Edge run gives its leading edges to the previous run while each
      // edge's start is farther from the B-rep than its end. A Face run takes trailing edges from
      // the previous run while each edge's start is nearer than its end. On every step the run's
      // start index is recomputed as the sum of the earlier counts.
      for (int i = 0; i < classifications.Size; i++)
      {
        IwBrepEntityType cls = classifications[i];
        if (cls == IwBrepEntityType.Edge && i > 0)
        {
          while (numEdgesInSegment[i] > 0)
          {
            int indexStart = 0;
            for (int j = 0; j < i; j++)
            {
              indexStart += numEdgesInSegment[j];
            }
            int indexEnd = indexStart;
            var edg = curveToClassify.EdgeList[indexEnd];
            var st = edg.StartLTVertex;
            var en = edg.EndLTVertex;
            var stCls = PointClassificationsOnPoly[st.PolyVertex];
            var enCls = PointClassificationsOnPoly[en.PolyVertex];
            if (stCls == null || enCls == null)
              IwAssert.Fails();

            if (stCls.Distance > enCls.Distance)
            {
              numEdgesInSegment[i] = numEdgesInSegment[i] - 1;
              numEdgesInSegment[i - 1] = numEdgesInSegment[i - 1] + 1;
            }
            else
            {
              break;
            }
          }
        }
        else if (cls == IwBrepEntityType.Face && i > 0)
        {
          while (numEdgesInSegment[i - 1] > 0)
          {
            int indexStart = 0;
            for (int j = 0; j < i; j++)
            {
              indexStart += numEdgesInSegment[j];
            }
            int indexEnd = indexStart - 1;
            var edg = curveToClassify.EdgeList[indexEnd];
            var st = edg.StartLTVertex;
            var en = edg.EndLTVertex;
            var stCls = PointClassificationsOnPoly[st.PolyVertex];
            var enCls = PointClassificationsOnPoly[en.PolyVertex];
            if (stCls == null || enCls == null)
              IwAssert.Fails();

            if (stCls.Distance < enCls.Distance)
            {
              numEdgesInSegment[i] = numEdgesInSegment[i] + 1;
              numEdgesInSegment[i - 1] = numEdgesInSegment[i - 1] - 1;
            }
            else
            {
              break;
            }
          }
        }
      }

      // Folding: a run whose poly edge lengths sum to less than minimumCurveLength joins a
      // neighbour, and the scan restarts. The first run joins the second, the last joins the one
      // before it, and a middle run is absorbed, together with the run after it, into the run
      // before. Example: [Face 6, Edge 1, Face 5] with a short Edge run becomes [Face 12].
      bool noNeedForRecombo = false;
      while (noNeedForRecombo == false)
      {
        noNeedForRecombo = true;
        if (classifications.Size == 1)
          break;
        // amalgamate small boundary topo segments that fall below epsilon to the larger neighbor
        // Note that we have broken up the edges by their cardinal sense and saved all the neighbors
        // along these sides
        for (int i = 0; i < classifications.Size; i++)
        {
          var cls = classifications[i];
          int indexStart = 0;
          for (int j = 0; j < i; j++)
          {
            indexStart += numEdgesInSegment[j];
          }
          var dr = 0.0;
          for (int j = 0; j < numEdgesInSegment[i]; j++)
          {
            var tEdge = curveToClassify.EdgeList[j + indexStart];
            dr += tEdge.PolyEdge.Length();
          }
          if (dr < minimumCurveLength)
          {
            if (i == 0)
            {
              numEdgesInSegment[1] += numEdgesInSegment[0];
              numEdgesInSegment.RemoveFirst();
              classifications.RemoveFirst();
              noNeedForRecombo = false;
              break;
            }
            else if (i == classifications.Size - 1)
            {
              numEdgesInSegment[i - 1] += numEdgesInSegment[i];
              numEdgesInSegment.RemoveLast();
              classifications.RemoveLast();
              noNeedForRecombo = false;
              break;
            }
            else
            {
              numEdgesInSegment[i - 1] += numEdgesInSegment[i] + numEdgesInSegment[i + 1];
              numEdgesInSegment.RemoveAt(i, 2);
              classifications.RemoveAt(i, 2);
              noNeedForRecombo = false;
              break;
            }
          }
        }
      }
    }

    /// <summary>
    /// Grows each curve for which IsOnBrepEdge is false by taking over neighbouring lamina edges at
    /// its start and at its end, adding a little over SubDEdgeLength at most per side.
    /// curvesOnBrepEdges holds exactly those curves, and edges are taken only from curves outside
    /// that set.
    /// </summary>
    internal void ExpandCurvesNotOnEdges()
    {
      IwTArray<LTCurve> curvesToProcess = LaminaTopology.GetAllCurves();
      HashSet<LTCurve> curvesOnBrepEdges = new HashSet<LTCurve>();
      foreach (LTCurve cdnCurve in curvesToProcess)
      {
        IwEdge edge;
        if (cdnCurve.IsOnBrepEdge(out edge) == false)
        {
          curvesOnBrepEdges.Add(cdnCurve);
        }
      }

      foreach (LTCurve cdnCurve in curvesToProcess)
      {
        IwEdge edge;
        if (cdnCurve.IsDisposed == false && cdnCurve.IsOnBrepEdge(out edge) == false)
        {
          // Expand from start
          double totalDist = 0;
          bool noNeedForMoreExpansion = false;
          while (noNeedForMoreExpansion == false)
          {
            noNeedForMoreExpansion = true;
            LTEdge firstEdge = cdnCurve.EdgeList.FirstElement;
            LTEdge prevLtEdge = firstEdge.PrevEdge;
            if (prevLtEdge != null && curvesOnBrepEdges.Contains(prevLtEdge.Curve) == false && prevLtEdge.Curve != firstEdge.Curve)
            {
              var startClass = prevLtEdge.StartLTVertex.Classification;
              var endClass = prevLtEdge.EndLTVertex.Classification;
              if (startClass == null || endClass == null)
              {
                IwAssert.Fails();
                break;
              }
              var minClass = Math.Min(startClass.Distance, endClass.Distance);
              var maxClass = Math.Max(startClass.Distance, endClass.Distance);
              // Growth stops at an edge that already lies on the B-rep: both end distances under
              // 0.1·SubDEdgeLength and differing by under 0.01·SubDEdgeLength, which is 0.2 and
              // 0.02 when SubDEdgeLength is 2.
              if (maxClass < 0.1 * this.SubDEdgeLength && maxClass - minClass < 0.01 * this.SubDEdgeLength)
                break;
              // The edge is taken when its far end is nearer the B-rep than the end touching this
              // curve, or when the touching end is more than 0.2·SubDEdgeLength away. Otherwise
              // the flag stays set and the loop ends.
              if (startClass.Distance < endClass.Distance || endClass.Distance > 0.2 * this.SubDEdgeLength)
              {
                prevLtEdge.RemoveFromCurve();
                cdnCurve.AddToStart(prevLtEdge);
                totalDist += prevLtEdge.PolyEdge.Length();
                // An edge's length counts toward the limit even on the step that passes it. With
                // SubDEdgeLength 2 and edges of 0.8, three edges are taken (totals 0.8, 1.6, 2.4).
                if (totalDist > this.SubDEdgeLength)
                {
                  noNeedForMoreExpansion = true;
                  break;
                }
                else
                {
                  noNeedForMoreExpansion = false;

                }
              }
            }
          }

          // expand from end
          totalDist = 0;
          noNeedForMoreExpansion = false;
          while (noNeedForMoreExpansion == false)
          {
            noNeedForMoreExpansion = true;
            LTEdge lastEdge = cdnCurve.EdgeList.LastElement;
            LTEdge postLtEdge = lastEdge.NextEdge;
            if (postLtEdge != null && curvesOnBrepEdges.Contains(postLtEdge.Curve) == false && lastEdge.Curve != postLtEdge.Curve)
            {
              var startClass = postLtEdge.StartLTVertex.Classification;
              var endClass = postLtEdge.EndLTVertex.Classification;
              if (startClass == null || endClass == null)
              {
                IwAssert.Fails();
                break;
              }
              var minClass = Math.Min(startClass.Distance, endClass.Distance);
              var maxClass = Math.Max(startClass.Distance, endClass.Distance);
              if (maxClass < 0.1 * this.SubDEdgeLength && maxClass - minClass < 0.01 * this.SubDEdgeLength)
                break;
              // Mirror of the start-side test, with the start vertex now the one touching this
              // curve.
              if (endClass.Distance < startClass.Distance || startClass.Distance > 0.2 * this.SubDEdgeLength)
              {
                postLtEdge.RemoveFromCurve();

                cdnCurve.AddToEnd(postLtEdge);
                totalDist += postLtEdge.PolyEdge.Length();
                if (totalDist > this.SubDEdgeLength)
                {
                  noNeedForMoreExpansion = true;
                  break;
                }
                else
                {
                  noNeedForMoreExpansion = false;

                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Splits curves of more than two edges at the borders between the runs found by
    /// ClassifyCurveEdges, so face stretches and edge stretches become separate curves. Border
    /// indexes are prefix sums of the run counts: counts [4,3,5] give splits at 4 and 7.
    /// </summary>
    internal void SplitCurvesWithLargeOnEdgeParts(double breakOutMinSize)
    {
      IwTArray<int> numEdgesInSegment = new IwTArray<int>();
      IwTArray<IwBrepEntityType> classifications = new IwTArray<IwBrepEntityType>();
      foreach (LTCurve crv in LaminaTopology.GetAllCurves())
      {
        if (crv.EdgeList.Size > 2)
        {
          ClassifyCurveEdges(crv, numEdgesInSegment, classifications, breakOutMinSize);
          if (classifications.Size > 1)
          {
            IwTArray<int> indexes = new IwTArray<int>();
            for (int i = 1; i < numEdgesInSegment.Size; i++)
            {
              int total = 0;
              for (int j = 0; j < i; j++)
              {
                total += numEdgesInSegment[j];
              }
              indexes.Add(total);
            }
            crv.SplitCurveManyTimes(indexes);
          }
        }
      }
    }

    /// <summary>
    /// Joins neighbouring curves in each loop that lie on the same B-rep edge, unless their shared
    /// end classifies to a B-rep vertex. Pairs are gathered before any join, and each pair is
    /// joined by adding the earlier curve to the start of the later one. The pair from the last
    /// curve back to the first is not checked.
    /// </summary>
    internal void CombineEdgesOnSameCurve()
    {
      this.ComputePolyVertexToBrepClassifications(this.OrganicMesh, true, false, this.SubDEdgeLength, SubDEdgeLength / 2);

      foreach (LTLoop curr in LaminaTopology.Loops)
      {
        IwTArray<LTCurve> curvesToCombine = new IwTArray<LTCurve>();

        IwTArray<LTCurve> curves = curr.Curves;
        for (int j = 1; j < curves.Size; j++)
        {
          var current = curves[j - 1];
          var next = curves[j];
          IwEdge currEdge, nextEdge;

          if (current.IsOnBrepEdge(out currEdge) && next.IsOnBrepEdge(out nextEdge))
          {
            if (currEdge == nextEdge)
            {
              if (current.EdgeList.LastElement.EndLTVertex.Classification.EntityType != IwBrepEntityType.Vertex)
              {
                curvesToCombine.Add(current);
                curvesToCombine.Add(next);
              }
            }
          }
        }
        for (int j = 0; j < curvesToCombine.Size; j += 2)
        {
          LTCurve curveAtBeginning = curvesToCombine[j];
          LTCurve curveAtEnding = curvesToCombine[j + 1];
          curveAtEnding.CombineAndAddToBeginningOfCurve(curveAtBeginning);
        }
      }
    }

    /// <summary>
    /// Joins neighbouring curves in each loop when neither lies on a B-rep edge and the shared end
    /// classifies to a face or has no classification. A closed loop starts with its last curve as
    /// the previous one, so the wrap-around pair is checked; closed curves are passed over. Loops
    /// with no curves are removed from LaminaTopology at the end.
    /// </summary>
    internal void CombineEdgesOnSameFace(double edgeScaleFactor)
    {
      // The edge radius is SubDEdgeLength times edgeScaleFactor; CreateLaminaTopology passes 0.1,
      // which gives 0.2 when SubDEdgeLength is 2.
      ComputePolyVertexToBrepClassifications(this.OrganicMesh, true, false, this.SubDEdgeLength, this.SubDEdgeLength * edgeScaleFactor);

      HashSet<LTLoop> removeTheseLoops = new HashSet<LTLoop>();
      IwTArray<LTLoop> loops = LaminaTopology.Loops;
      foreach (LTLoop currLoop in loops)
      {
        if (currLoop.Curves.Size == 0)
        {
          removeTheseLoops.Add(currLoop);
          continue;
        }
        IwTArray<LTCurve> curvesToCombine = new IwTArray<LTCurve>();

        IwTArray<LTCurve> curves = currLoop.Curves;
        LTCurve endCrv = null;
        if (currLoop.IsClosed)
          endCrv = curves.LastElement;
        for (int j = 0; j < curves.Size; j++)
        {
          var current = curves[j];
          if (current.IsClosed)
          {
            continue;
          }
          if (endCrv == null)
          {
            endCrv = current;
            continue;
          }



          IwEdge endEdge, nextEdge;
          bool endIsOnEdge = false;
          endIsOnEdge = endCrv.IsOnBrepEdge(out endEdge);
          bool nextIsOnEdge = current.IsOnBrepEdge(out nextEdge);

          if (endIsOnEdge || nextIsOnEdge)
          {
            endCrv = current;
            continue;
          }
          LTEdge endCrvLast = endCrv.EdgeList.LastElement;
          LTEdge firstCrvFirst = current.EdgeList.FirstElement;
          var edgEnd = endCrvLast.EndLTVertex.Classification;
          if (edgEnd == null || edgEnd.EntityType == IwBrepEntityType.Face)
          {
            curvesToCombine.Add(endCrv);
            curvesToCombine.Add(current);
          }
          endCrv = current;
        }
        for (int j = 0; j < curvesToCombine.Size; j += 2)
        {
          LTCurve curveAtBeginning = curvesToCombine[j];
          LTCurve curveAtEnding = curvesToCombine[j + 1];
          // A curve joined in an earlier pair may already be empty, so empty partners are passed
          // over.
          if (curveAtBeginning.EdgeList.Size > 0 && curveAtEnding.EdgeList.Size > 0)
            curveAtEnding.CombineAndAddToBeginningOfCurve(curveAtBeginning);
        }
      }
      if (removeTheseLoops.Count > 0)
      {
        IwTArray<LTLoop> goodLoops = new IwTArray<LTLoop>();

        foreach (LTLoop current in loops)
        {
          if (!removeTheseLoops.Contains(current))
          {
            goodLoops.Add(current);
          }
        }
        LaminaTopology.Loops.ReSet();
        LaminaTopology.Loops.Append(goodLoops);
      }
    }

    /// <summary>
    /// Merges curves shorter than SubDEdgeLength that lie on a B-rep edge into a neighbouring
    /// curve. A junction angle stays at 360 when a tangent is degenerate, when the neighbour is not
    /// on a B-rep edge, or when the shared end classifies to a B-rep vertex. Otherwise a real angle
    /// is measured, and the smaller angle picks the side to merge into.
    /// </summary>
    internal void CombineSmallSegments()
    {
      foreach (LTLoop curr in LaminaTopology.Loops)
      {
        var allCurves = curr.Curves;
        IwTArray<LTCurve> smallCurves = new IwTArray<LTCurve>();
        for (int i = 0; i < allCurves.Size; i++)
        {
          LTCurve ltCurve = allCurves[i];
          var ed = ltCurve;
          if (ed.Length() < SubDEdgeLength)
          {
            smallCurves.Add(ltCurve);
          }
        }
        if (smallCurves.Size > 0)
        {
          for (int i = 0; i < smallCurves.Size; i++)
          {
            var smallCurve = smallCurves[i];
            IwEdge edge;
            if (smallCurve.IsOnBrepEdge(out edge))
            {
              LTCurve nextCurve = smallCurve.NextCurveInLoop();
              LTCurve prevCurve = smallCurve.PreviousCurveInLoop();
              smallCurve.InteriorClassification();
              prevCurve.InteriorClassification();
              nextCurve.InteriorClassification();
              var endTan = smallCurve.StartTangent();
              var smallEndTan = smallCurve.EndTangent();
              var prevEndTan = prevCurve.EndTangent();
              var nextStartTan = nextCurve.StartTangent();
              double prevEndSmallStartAngleBetweenInDegrees = 360;
              double smallEndNextStartAngleBetweenInDegrees = 360;
              if (endTan.Length() > 1e-12 && prevEndTan.Length() > 1e-12)
              {
                prevEndSmallStartAngleBetweenInDegrees = endTan.AngleBetweenInDegrees(prevEndTan);

                if (prevCurve.IsOnBrepEdge(out edge) == false)
                {
                  prevEndSmallStartAngleBetweenInDegrees = 360;

                }
                if (smallCurve.EdgeList.FirstElement.StartLTVertex.Classification.EntityType == IwBrepEntityType.Vertex)
                {
                  prevEndSmallStartAngleBetweenInDegrees = 360;
                }
              }
              if (smallEndTan.Length() > 1e-12 && nextStartTan.Length() > 1e-12)
              {
                smallEndNextStartAngleBetweenInDegrees = smallEndTan.AngleBetweenInDegrees(nextStartTan);
                if (nextCurve.IsOnBrepEdge(out edge) == false)
                {
                  smallEndNextStartAngleBetweenInDegrees = 360;

                }
                if (smallCurve.EdgeList.LastElement.EndLTVertex.Classification.EntityType == IwBrepEntityType.Vertex)
                {
                  smallEndNextStartAngleBetweenInDegrees = 360;
                }
              }
              // When neither side gives a real angle, a curve under half of SubDEdgeLength goes
              // into a neighbour that is not on a B-rep edge, trying the previous one first;
              // longer curves stay as they are.
              if (prevEndSmallStartAngleBetweenInDegrees == 360 && smallEndNextStartAngleBetweenInDegrees == 360)
              {
                // this curve starts and ends with the brep.
                if (smallCurve.Length() < SubDEdgeLength / 2)
                {
                  if (prevCurve.IsOnBrepEdge(out edge) == false)
                  {
                    prevCurve.CombineAndAddToEndingOfCurve(smallCurve);
                    continue;
                  }
                  if (nextCurve.IsOnBrepEdge(out edge) == false)
                  {
                    nextCurve.CombineAndAddToBeginningOfCurve(smallCurve);
                    continue;
                  }
                }
              }
              else
              {
                if (prevEndSmallStartAngleBetweenInDegrees < smallEndNextStartAngleBetweenInDegrees)
                {
                  prevCurve.CombineAndAddToEndingOfCurve(smallCurve);
                  continue;
                }
                else
                {
                  nextCurve.CombineAndAddToBeginningOfCurve(smallCurve);
                  continue;
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Moves the lamina boundary onto sharp B-rep edges. It first classifies lamina vertices
    /// against sharp edges within SubDEdgeLength/2 and grows curves with ExpandCurvesNotOnEdges.
    /// Then every vertex of a curve whose vertices are all classified moves onto its projected
    /// point, and soft selection spreads the displacement. A second classification pass then runs
    /// before sharp reversals inside curves are flattened.
    /// </summary>
    internal void SnapLaminaTopologyToEdges()
    {
      this.ComputeLaminaPolyVertexToBrepEdgesClassifications(this.SubDEdgeLength / 2);

      this.ExpandCurvesNotOnEdges();
      IwTArray<LTVertex> vertsToMove = new IwTArray<LTVertex>();

      IwTArray<LTCurve> curvesToProcess = LaminaTopology.GetAllCurves();
      // Every lamina topology vertex goes into the locked set passed to SoftSelectionMoveVertices.
      HashSet<IwPolyVertex> lockIt = new HashSet<IwPolyVertex>();
      foreach (LTCurve curv in curvesToProcess)
      {
        IwTArray<LTVertex> vArr = curv.GetLTVertices();
        foreach (LTVertex v in vArr)
        {
          lockIt.Add(v.PolyVertex);
        }
      }

      foreach (LTCurve curv in curvesToProcess)
      {
        bool goodToGo = true;
        IwTArray<LTVertex> vArr = curv.GetLTVertices();
        foreach (LTVertex vertex in vArr)
        {
          if (PointClassificationsOnPoly.ContainsKey(vertex.PolyVertex) == false)
          {
            goodToGo = false;
            break;
          }
        }
        if (goodToGo)
        {
          foreach (LTVertex vertex in vArr)
          {
            if (PointClassificationsOnPoly.ContainsKey(vertex.PolyVertex) == false)
            {
              IwAssert.Message("Possible Problem Here");
            }
            vertsToMove.Add(vertex);


          }
        }
      }
      Dictionary<IwPolyVertex, IwVector3d> vertexMap = new Dictionary<IwPolyVertex, IwVector3d>();
      foreach (LTVertex vert in vertsToMove)
      {
        IwVector3d curr = vert.PolyVertex.Point;
        LTClassification cls = this.PointClassificationsOnPoly[vert.PolyVertex];
        if (cls != null)
        {
          IwVector3d move = cls.EvaluatePoint() - curr;
          // A vertex shared by two curves appears twice; the later entry replaces the earlier one.
          if (vertexMap.ContainsKey(vert.PolyVertex))
            vertexMap.Remove(vert.PolyVertex);
          vertexMap.Add(vert.PolyVertex, move);
        }
      }
      this.OrganicMesh.SoftSelectionMoveVertices(vertexMap, this.SubDEdgeLength * 3, lockIt);

      foreach (KeyValuePair<IwPolyVertex, IwVector3d> pair in vertexMap)
      {
        var controlPoint = pair.Key;
        var vecToMove = pair.Value;
        var origPt = controlPoint.Point;
        var newPoint = origPt + vecToMove;
        controlPoint.Point = newPoint;
      }
      // lets recompute class
      this.ComputeLaminaPolyVertexToBrepEdgesClassifications(this.SubDEdgeLength / 2);

      foreach (LTLoop curr in LaminaTopology.Loops)
      {
        IwTArray<LTCurve> toCombine = new IwTArray<LTCurve>();

        IwTArray<LTCurve> curves = curr.Curves;
        for (int j = 0; j < curves.Size; j++)
        {
          var current = curves[j];
          IwTArray<LTEdge> edges = current.EdgeList;
          for (int i = 1; i < edges.Size; i++)
          {
            LTEdge prevEdge = edges[i - 1];
            LTEdge nextEdge = edges[i];
            IwVector3d g = prevEdge.PolyEdge.CCWVector;
            IwVector3d f = nextEdge.PolyEdge.CCWVector;
            // A negative dot product means consecutive edges turn by more than 90 degrees, e.g.
            // (1,0,0) followed by (-1,0.2,0). The shared vertex then goes to the midpoint of the
            // outer two vertices, whatever the three classifications are.
            if (g.Dot(f) < 0)
            {
              LTClassification t = this.PointClassificationsOnPoly[prevEdge.StartLTVertex.PolyVertex];
              LTClassification s = this.PointClassificationsOnPoly[prevEdge.EndLTVertex.PolyVertex];
              LTClassification r = this.PointClassificationsOnPoly[nextEdge.EndLTVertex.PolyVertex];
              if (t != null && s != null && r != null)
              {
                if (t.EntityType == IwBrepEntityType.Edge && s.EntityType == IwBrepEntityType.Edge && r.EntityType == IwBrepEntityType.Edge)
                {
                  var newPoint = (prevEdge.PolyEdge.StartPoint + nextEdge.PolyEdge.EndPoint) / 2;
                  prevEdge.PolyEdge.EndVertex.Point = newPoint;
                }
                else
                {
                  var newPoint = (prevEdge.PolyEdge.StartPoint + nextEdge.PolyEdge.EndPoint) / 2;
                  prevEdge.PolyEdge.EndVertex.Point = newPoint;

                }
              }
            }
          }
        }
      }
    }
    /// <summary>
    /// Repeats whole passes while any pass changes something. For curves not on a B-rep edge, curve
    /// end vertices classified to a B-rep edge or vertex are moved onto it. In every curve, an edge
    /// whose ends lie on two different B-rep edges gets a B-rep vertex and the curve is split
    /// there. Near-zero edges between two B-rep vertices are taken out of the curve and squeezed
    /// out of the mesh.
    /// </summary>
    internal void SplitCurvesThatCrossVerticesAndEdges()
    {
      // if any curve's intermediate point is on a vertex, or crosses a vertex then split it onto the vertex
      // if any curve's initeremediate point is on a Brep Edge, or crosses a brep edge then split it onto the edge.
      bool noNeedForIterationt = false;
      while (noNeedForIterationt == false)
      {
        noNeedForIterationt = true;
        IwTArray<LTLoop> loops = LaminaTopology.Loops;
        HashSet<IwPolyEdge> verticesToRemove = new HashSet<IwPolyEdge>();
        foreach (LTLoop curr in loops)
        {
          IwTArray<LTCurve> toCombine = new IwTArray<LTCurve>();

          IwTArray<LTCurve> curves = curr.Curves;
          for (int j = 0; j < curves.Size; j++)
          {
            var current = curves[j];
            IwEdge brepEdge;
            if (current.IsOnBrepEdge(out brepEdge) == false)
            {
              IwTArray<LTEdge> edges = new IwTArray<LTEdge>(current.EdgeList);
              for (int i = 0; i < edges.Size; i++)
              {
                LTEdge edge = edges[i];
                LTClassification startCls = this.PointClassificationsOnPoly[edge.StartLTVertex.PolyVertex];
                LTClassification endCls = this.PointClassificationsOnPoly[edge.EndLTVertex.PolyVertex];
                if (startCls != null && endCls != null)
                {
                  if (i == 0)
                  {
                    if (startCls.EntityType == IwBrepEntityType.Edge || startCls.EntityType == IwBrepEntityType.Vertex)
                    {
                      edge.StartLTVertex.PolyVertex.Point = startCls.EvaluatePoint();
                      continue;
                    }
                  }
                  if (i == edges.Size - 1)
                  {
                    if (endCls.EntityType == IwBrepEntityType.Edge || endCls.EntityType == IwBrepEntityType.Vertex)
                    {
                      edge.EndLTVertex.PolyVertex.Point = endCls.EvaluatePoint();
                      continue;
                    }
                  }

                  if (startCls.EntityType != IwBrepEntityType.Face)
                  {
                    startCls = this.ClosestPointWithShapeFaces(edge.StartPoint, SubDEdgeLength);

                  }
                  if (endCls.EntityType != IwBrepEntityType.Face)
                  {
                    endCls = this.ClosestPointWithShapeFaces(edge.EndPoint, SubDEdgeLength);
                  }
                  if (startCls.EntityType == IwBrepEntityType.Face && endCls.EntityType == IwBrepEntityType.Face && startCls.Entity != endCls.Entity)
                  {
                    LTClassification midMatch = this.ClosestPointWithShapeEdges(edge.PolyEdge.Evaluate(0.5), SubDEdgeLength);
                    if (midMatch != null && midMatch.Entity is IwEdge)
                    {
                      var newPoint = midMatch.EvaluatePoint();
                    }
                  }
                }
              }
            }
            IwTArray<LTEdge> splitEdges = new IwTArray<LTEdge>(current.EdgeList);
            for (int i = 0; i < splitEdges.Size; i++)
            {
              // an edge running from one brep edge to another is snapped onto the nearest brep vertex and the curve is split there
              LTEdge edge = splitEdges[i];
              // These classifications are the objects stored in PointClassificationsOnPoly, so
              // relabelling them as Vertex below also changes what later passes read.
              LTClassification startCls = this.PointClassificationsOnPoly[edge.StartLTVertex.PolyVertex];
              LTClassification endCls = this.PointClassificationsOnPoly[edge.EndLTVertex.PolyVertex];
              if (startCls != null && endCls != null)
              {
                if (startCls.EntityType == IwBrepEntityType.Edge && endCls.EntityType == IwBrepEntityType.Edge && startCls.Entity != endCls.Entity)
                {
                  // Of the four distances between startEdge's two end vertices and this edge's two
                  // ends, the smallest picks both the B-rep vertex and the end of this edge that
                  // moves onto it. Example: distances 0.1 (start to start), 0.5, 0.7 and 0.9 move
                  // this edge's start onto startEdge's start vertex and split before this edge.
                  IwEdge startEdge = startCls.Entity as IwEdge;
                  IwVector3d brepStart = startEdge.StartVertex.Point;
                  IwVector3d brepEnd = startEdge.EndVertex.Point;
                  double startToStart = brepStart.DistanceBetween(edge.StartPoint);
                  double startToEnd = brepStart.DistanceBetween(edge.EndPoint);
                  double endToStart = brepEnd.DistanceBetween(edge.StartPoint);
                  double endToEnd = brepEnd.DistanceBetween(edge.EndPoint);
                  int splitIndex = 0;
                  if (startToStart < startToEnd && startToStart < endToStart && startToStart < endToEnd)
                  {
                    startCls.EntityType = IwBrepEntityType.Vertex;
                    startCls.Entity = startEdge.StartVertex;
                    splitIndex = i;
                    edge.PolyEdge.StartVertex.Point = startEdge.StartVertex.Point;
                  }
                  else if (startToEnd < endToStart && startToEnd < endToEnd)
                  {
                    endCls.EntityType = IwBrepEntityType.Vertex;
                    endCls.Entity = startEdge.StartVertex;
                    splitIndex = i + 1;
                    edge.PolyEdge.EndVertex.Point = startEdge.StartVertex.Point;
                  }
                  else if (endToStart < endToEnd)
                  {
                    startCls.EntityType = IwBrepEntityType.Vertex;
                    startCls.Entity = startEdge.EndVertex;
                    splitIndex = i;
                    edge.PolyEdge.StartVertex.Point = startEdge.EndVertex.Point;
                  }
                  else
                  {
                    endCls.EntityType = IwBrepEntityType.Vertex;
                    endCls.Entity = startEdge.EndVertex;
                    splitIndex = i + 1;
                    edge.PolyEdge.EndVertex.Point = startEdge.EndVertex.Point;
                  }
                  // No split is made at index 0 or at the last edge. Either way the edge loop ends
                  // for this curve, and a split requests another pass.
                  if (splitIndex <= 0 || splitIndex >= current.EdgeList.Size - 1)
                    break;
                  current.SplitCurve(splitIndex);
                  noNeedForIterationt = false;
                  break;
                }
                if (startCls.EntityType == IwBrepEntityType.Vertex && endCls.EntityType == IwBrepEntityType.Vertex)
                {
                  // An edge counts as zero length below 1e-12 times the largest coordinate of its
                  // start point. It leaves the curve, and its poly edge is queued once: a manifold
                  // edge whose radial partner is already queued is not added again.
                  if (edge.PolyEdge.Length() < 1e-12 * edge.PolyEdge.StartPoint.MaxDimension)
                  {
                    bool removed = false;
                    if (edge.PolyEdge.IsManifold() && verticesToRemove.Contains(edge.PolyEdge.Radial))
                    {
                      removed = true;
                      edge.RemoveFromCurve();
                    }
                    if (removed == false)
                    {
                      verticesToRemove.Add(edge.PolyEdge);
                      edge.RemoveFromCurve();
                    }
                    noNeedForIterationt = false;
                  }
                  else
                  {
                    IwAssert.Fails("Unhandled case in SnapLaminaTopologyToEdges");
                  }
                }
              }
            }
          }
          // Each queued poly edge is squeezed to its start vertex, and a face that became
          // degenerate is collapsed; the poly edges reported back are removed from LaminaTopology.
          if (verticesToRemove.Count > 0)
          {
            foreach (IwPolyEdge edge in verticesToRemove)
            {
              if (edge.IsDisposed)
                continue;
              noNeedForIterationt = false;
              IwPolyFace polyFace = edge.PolyFace;
              this.OrganicMesh.SqueezeEdge(edge, edge.StartVertex, false, false);
              bool acceptOriginals;
              IwPolyEdge polyEdgeD;
              IwPolyEdge polyEdgeD2;
              IwPolyEdge polyEdgeD3;
              IwPolyEdge polyEdgeD1;
              OrganicMesh.SqueezeFaceIfDegenerate(polyFace, OrganicMesh.Tolerance, out acceptOriginals, out polyEdgeD, out polyEdgeD1, out polyEdgeD2, out polyEdgeD3);
              if (polyEdgeD != null)
                LaminaTopology.RemovePolyEdge(polyEdgeD);
              if (polyEdgeD1 != null)
                LaminaTopology.RemovePolyEdge(polyEdgeD1);
            }
          }

        }
      }
    }

    /// <summary>
    /// Rotates the second-to-last control point of bsp about the last one so the curve does not
    /// meet the B-rep edge at too shallow an angle. The angle is measured about t2, the normalised
    /// product of binTan and binVec, from binTan to the leg toward the second-to-last point, with
    /// values above 270 taken as negative. Inside (minAngleToEdge, 180 − minAngleToEdge) nothing
    /// changes. With 15, an angle of 5 rotates by 10, 172 rotates by −7 to 165, and 300 (read as
    /// −60) rotates by 75.
    /// </summary>
    internal void AngleBSplineInFromEdgeAtEnd(IwBSplineCurve bsp, IwVector3d binVec, IwVector3d binTan, double minAngleToEdge)
    {
      IwTArray<IwVector3d> pnts = new IwTArray<IwVector3d>();
      bsp.GetControlPolygon(pnts);
      IwVector3d normT = pnts[pnts.Size - 2] - pnts.LastElement;
      IwVector3d t2 = binTan * binVec;
      t2.Unitize();
      double angle = t2.CCWPositiveAngleBetweenInDegrees(binTan, normT);
      if (angle > 270)
        angle -= 360;
      if (angle > minAngleToEdge && angle < 180 - minAngleToEdge)
      {
        return;
      }
      else
      {
        if (angle < minAngleToEdge)
        {
          IwAxis2Placement placement = IwAxis2Placement.Identity;
          var angMove = minAngleToEdge - angle;
          placement.RotateAboutAxisAtPointDegrees(angMove, pnts.LastElement, t2);
          var newPoint = placement.TransformPoint(pnts[pnts.Size - 2]);
          bsp.SetControlPoint(IwControlPointFormType.NonRational, pnts.Size - 2, newPoint, 1.0);
        }
        else
        {
          IwAxis2Placement placement = IwAxis2Placement.Identity;
          var angMove = 180 - minAngleToEdge - angle;
          placement.RotateAboutAxisAtPointDegrees(angMove, pnts.LastElement, t2);
          var newPoint = placement.TransformPoint(pnts[pnts.Size - 2]);
          bsp.SetControlPoint(IwControlPointFormType.NonRational, pnts.Size - 2, newPoint, 1.0);
        }
      }
    }
    /// <summary>
    /// Mirror of AngleBSplineInFromEdgeAtEnd for the start: rotates control point 1 about control
    /// point 0, measuring with CCWAngleBetweenInDegrees where the end version uses
    /// CCWPositiveAngleBetweenInDegrees.
    /// </summary>
    internal void AngleBSplineInFromEdgeAtStart(IwBSplineCurve bsp, IwVector3d binVec, IwVector3d binTan, double minAngleToEdge)
    {
      IwTArray<IwVector3d> pnts = new IwTArray<IwVector3d>();
      bsp.GetControlPolygon(pnts);
      IwVector3d normT = pnts[1] - pnts[0];
      IwVector3d t2 = binTan * binVec;
      t2.Unitize();
      double angle = t2.CCWAngleBetweenInDegrees(binTan, normT);
      if (angle > 270)
        angle -= 360;
      if (angle > minAngleToEdge && angle < 180 - minAngleToEdge)
      {
        return;
      }
      else
      {
        if (angle < minAngleToEdge)
        {
          IwAxis2Placement placement = IwAxis2Placement.Identity;
          var angMove = minAngleToEdge - angle;
          placement.RotateAboutAxisAtPointDegrees(angMove, pnts[0], t2);
          var newPoint = placement.TransformPoint(pnts[1]);
          bsp.SetControlPoint(IwControlPointFormType.NonRational, 1, newPoint, 1.0);
        }
        else
        {
          IwAxis2Placement placement = IwAxis2Placement.Identity;
          var angMove = 180 - minAngleToEdge - angle;
          placement.RotateAboutAxisAtPointDegrees(angMove, pnts[0], t2);
          var newPoint = placement.TransformPoint(pnts[1]);
          bsp.SetControlPoint(IwControlPointFormType.NonRational, 1, newPoint, 1.0);
        }
      }
    }

    /// <summary>
    /// Checks the interior control points of bsp against the given faces, searching as far as the
    /// curve's approximate length. A point whose nearest feature is a B-rep edge or vertex is moved
    /// onto it; one nearest a face is left where it is. End control points are not checked.
    /// </summary>
    internal void KeepBSplineInsideOfFaces(IwBSplineCurve bsp, HashSet<IwFace> faces)
    {
      IwTArray<IwVector3d> pnts = new IwTArray<IwVector3d>();
      bsp.GetControlPolygon(pnts);
      var iVL = bsp.ApproximateLength(5);
      for (int i = 1; i < pnts.Size - 1; i++)
      {
        var cls = this.ClosestPointWithFaces(faces, pnts[i], iVL);
        if (cls == null)
        {
          IwAssert.Fails();
          continue;
        }
        else if (cls.EntityType == IwBrepEntityType.Face)
        {
          cls.EvaluatePoint();
          continue;
        }
        else if (cls.EntityType == IwBrepEntityType.Edge || cls.EntityType == IwBrepEntityType.Vertex)
        {
          var newPoint = cls.EvaluatePoint();
          bsp.SetControlPoint(IwControlPointFormType.NonRational, i, newPoint, 1);
          continue;
        }
        IwAssert.Fails();
      }
    }
    /// <summary>
    /// Smooths every lamina curve that is not on a B-rep edge. A centripetal approximating B-spline
    /// is fitted, its ends are shaped, and it is kept on its faces. The curve's vertices then move
    /// toward their nearest points on that B-spline, projected back onto the B-reps. The first
    /// vertex of each curve, and the last of an open one, get zero displacement, and soft selection
    /// spreads the rest out to eight SubDEdgeLength with all lamina topology vertices locked.
    /// </summary>
    internal void SmoothLaminaEdges()
    {
      IwTArray<LTCurve> curvesToProcess = LaminaTopology.GetAllCurves();
      HashSet<IwPolyVertex> lockedPolyVerts = new HashSet<IwPolyVertex>();
      foreach (LTCurve kv1 in curvesToProcess)
      {
        foreach (LTEdge key in kv1.EdgeList)
        {
          lockedPolyVerts.Add(key.StartLTVertex.PolyVertex);
          lockedPolyVerts.Add(key.EndLTVertex.PolyVertex);
        }
      }
      int count = curvesToProcess.Size;
      Dictionary<IwPolyVertex, IwVector3d> vertMapDelta = new Dictionary<IwPolyVertex, IwVector3d>();
      for (int i = 0; i < count; i++)
      {

        LTCurve cv = curvesToProcess[i];
        IwEdge edge;
        if (cv.IsOnBrepEdge(out edge) == false)
        {
          IwTArray<LTVertex> allVertices = cv.GetLTVertices();
          if (cv.IsClosed)
          {
            allVertices.RemoveLast();
          }
          // At least four distinct vertices are needed; a closed curve's repeated last vertex is
          // dropped first.
          if (allVertices.Size < 4)
            continue;

          // The fitting tolerance is a tenth of the curve length, capped at SubDEdgeLength times
          // EdgeSmoothingFactor: length 30, SubDEdgeLength 2 and factor 1 give min(2, 3) = 2.
          double factor = cv.Length() / 10;
          factor = Math.Min(SubDEdgeLength * EdgeSmoothingFactor, factor);

          var iCurveCentri = cv.CreateApproximatingCurve(factor, IwCurveParameterizationType.Centripetal);
          IwBSplineCurve bsp = iCurveCentri as IwBSplineCurve;
          // When the fit does not yield a B-spline, a closed curve is removed along with its loop
          // and disposed, while an open one is asserted and left.
          if (bsp == null)
          {
            if (cv.IsClosed)
            {
              cv.Loop.LaminaTopology.Loops.RemoveElement(cv.Loop);
              cv.Dispose();
            }
            else
            {
              IwAssert.Fails();
            }
            continue;
          }
          IwPolyVertex stPt = allVertices.FirstElement.PolyVertex;
          IwPolyVertex edPt = allVertices.LastElement.PolyVertex;
          LTClassification stCls = this.PointClassificationsOnPoly[stPt];
          LTClassification edCls = this.PointClassificationsOnPoly[edPt];
          if (stCls == null || edCls == null)
          {
            IwAssert.Fails();
          }

          // The B-rep faces under the curve, gathered from its face-classified vertices; the end
          // shaping and KeepBSplineInsideOfFaces work only with these.
          HashSet<IwFace> faces = new HashSet<IwFace>();

          for (int j = 0; j < allVertices.Size; j++)
          {
            LTClassification cls = this.PointClassificationsOnPoly[allVertices[j].PolyVertex];

            if (cls == null)
            {
              IwAssert.Fails();
            }
            if (cls != null && cls.EntityType == IwBrepEntityType.Face)
            {
              var fc = cls.Entity as IwFace;
              faces.Add(fc);
            }
          }
          if (faces.Count == 0)
          {
            IwAssert.Fails();
          }
          {
            // At an end lying on a B-rep edge, the tangent and normal come from that edge's
            // edgeuse on the first collected face whose upward faceuse has one. The end is then
            // turned to leave the edge at between 15 and 165 degrees.
            if (stCls != null && stCls.EntityType == IwBrepEntityType.Edge)
            {
              IwEdge eStart = stCls.Entity as IwEdge;
              foreach (IwFace f in faces)
              {
                IwEdgeuse testU = eStart.GetEdgeuseOfFaceuse(f.UpwardFaceuse);
                if (testU != null)
                {
                  IwVector3d pnt, tan, nrm;
                  testU.EvaluateBinormal(stCls.Parameters.x, true, out pnt, out tan, out nrm);
                  AngleBSplineInFromEdgeAtStart(bsp, tan, nrm, 15);
                  break;
                }
              }
            }
            if (edCls != null && edCls.EntityType == IwBrepEntityType.Edge)
            {
              IwEdge eEnd = edCls.Entity as IwEdge;
              foreach (IwFace f in faces)
              {
                IwEdgeuse testU = eEnd.GetEdgeuseOfFaceuse(f.UpwardFaceuse);
                if (testU != null)
                {
                  IwVector3d pnt, tan, nrm;
                  testU.EvaluateBinormal(edCls.Parameters.x, true, out pnt, out tan, out nrm);
                  AngleBSplineInFromEdgeAtEnd(bsp, tan, nrm, 15);
                  break;
                }
              }
            }

            KeepBSplineInsideOfFaces(bsp, faces);

            // bsp and iCurveCentri are the same object, so the adjustments above shape the curve
            // sampled here.
            if (iCurveCentri != null)
            {
              IwTArray<double> tm = new IwTArray<double>();
              for (int j = 0; j < allVertices.Size; j++)
              {
                var v = allVertices[j];
                IwVector3d p = v.PolyVertex.Point;
                var t = iCurveCentri.ClosestPoint(p);
                tm.Add(t);
              }
              // Parameters are forced to increase by at least 1e-5 so vertices keep their order
              // along the curve: [0.2, 0.19, 0.5] becomes [0.2, 0.20001, 0.5].
              double deltaT = 0.00001;
              for (int j = 1; j < tm.Size; j++)
              {
                var prev = tm[j - 1];
                var next = tm[j];
                if (next < prev + deltaT)
                {
                  tm[j] = prev + deltaT;

                }
              }
              for (int j = 0; j < tm.Size; j++)
              {
                var v = allVertices[j];
                IwVector3d pt;
                iCurveCentri.EvaluatePoint(tm[j], out pt);
                // The sampled curve point is projected onto the B-reps within ten SubDEdgeLength.
                // The delta runs from the vertex to that projection, or is zero when nothing is
                // found.
                IwVector3d delta = DropAndMovePointVector(v.PolyVertex, pt, SubDEdgeLength * 10);


                if (j == 0)
                {
                  delta = IwVector3d.Zero;
                  // A vertex shared by two curves keeps the first delta recorded for it.
                  if (!vertMapDelta.ContainsKey(v.PolyVertex))
                    vertMapDelta.Add(v.PolyVertex, delta);
                }
                else if (j == tm.Size - 1 && cv.IsClosed == false)
                {
                  delta = IwVector3d.Zero;
                  if (!vertMapDelta.ContainsKey(v.PolyVertex))
                    vertMapDelta.Add(v.PolyVertex, delta);
                }
                else
                {
                  if (!vertMapDelta.ContainsKey(v.PolyVertex))
                    vertMapDelta.Add(v.PolyVertex, delta);
                }
              }
            }
          }
        }
      }
      this.OrganicMesh.SoftSelectionMoveVertices(vertMapDelta, this.SubDEdgeLength * 8, lockedPolyVerts);
      foreach (KeyValuePair<IwPolyVertex, IwVector3d> pair in vertMapDelta)
      {
        var controlPoint = pair.Key;
        var vecToMove = pair.Value;
        var origPt = controlPoint.Point;
        var newPoint = origPt + vecToMove;
        controlPoint.Point = newPoint;
      }

    }

    /// <summary>
    /// Projects newPoint onto the nearest B-rep face, edge or vertex within maxDistToSearch and
    /// returns the vector from vertex's current point to that projection, or zero when nothing is
    /// in range.
    /// </summary>
    internal IwVector3d DropAndMovePointVector(IwPolyVertex vertex, IwVector3d newPoint, double maxDistToSearch)
    {
      var cls = this.ClosestPointWithShapeFaces(newPoint, maxDistToSearch);
      if (cls == null)
      {
        return IwVector3d.Zero;
      }
      return cls.EvaluatePoint() - vertex.Point;
    }

    /// <summary>
    /// Fills concave notches in OrganicMesh's boundary. At a lamina vertex whose starting edges'
    /// CCW corner angles sum to more than 250 degrees, a triangle is made from the vertex and its
    /// two lamina neighbours and glued into the mesh. A vertex used by one new triangle is not used
    /// again in the same pass, so neighbouring notches are not filled over each other.
    /// </summary>
    internal void FillInConcaveCorners()
    {
      // fill in centers of concave areas
      for (int i = 0; i < 6; i++)
      {
        HashSet<IwPolyVertex> laminaVerts = new HashSet<IwPolyVertex>();
        bool atLeastOneFaceReduced = false;
        IwTArray<IwPolyEdge> poly1EdgArray = new IwTArray<IwPolyEdge>();
        foreach (IwPolyVertex polyVertex in this.OrganicMesh.GetPolyVertices())
        {
          if (polyVertex.IsLaminaVertex())
          {
            polyVertex.GetStartingPolyEdges(poly1EdgArray);
            var netLaminaAngle = 0.0;
            IwPolyEdge laminaCCW = null;
            IwPolyEdge laminaCW = null;
            foreach (IwPolyEdge polyEdge in poly1EdgArray)
            {
              if (polyEdge.IsLamina())
              {
                laminaCCW = polyEdge;
              }
              var cw = polyEdge.CWPolyEdge;
              if (cw.IsLamina())
              {
                laminaCW = cw;
              }
              netLaminaAngle += polyEdge.CalculatePositiveCCWAngleDeg();
            }
            // For example, corner angles of 90, 90 and 80 sum to 260 and trigger a fill, while 90
            // and 90 alone do not.
            if (netLaminaAngle > 250)
            {
              if (laminaCW != null && laminaCCW != null)
              {
                var b = polyVertex;
                var a = laminaCW.StartVertex;
                var c = laminaCCW.EndVertex;
                if (!(laminaVerts.Contains(b) || laminaVerts.Contains(a) || laminaVerts.Contains(c)))
                {
                  IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
                  IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
                  points.Add(b.Point);
                  points.Add(a.Point);
                  points.Add(c.Point);
                  polyVertices.Add(b);
                  polyVertices.Add(a);
                  polyVertices.Add(c);
                  IwTArray<IwPolyEdge> edges;

                  this.OrganicMesh.CreateFaceAndGlueEdges(points, polyVertices, out edges);
                  laminaVerts.Add(b);
                  laminaVerts.Add(a);
                  laminaVerts.Add(c);

                }

              }
            }
          }
        }
        if (atLeastOneFaceReduced == false)
          break;
      }
    }

    /// <summary>
    /// Top-level entry. Classifies every vertex of OrganicMesh with radii MaxFaceRemovalLength,
    /// letting faces override edges, and assigns B-rep faces to mesh faces. When
    /// deleteOnBrepMeshFaces is set it also removes those faces, cleans and trims the boundary, and
    /// builds the lamina topology. It then builds ResultMeshWithStrings from OrganicMesh and resets
    /// its string edges and edge topology.
    /// </summary>
    internal void PrepareForQuadWrapWithAnalytics(bool useLaminaAsBoundary, bool deleteOnBrepMeshFaces)
    {
      // computed some classifications of the mesh verts on the breps.
      this.ComputePolyVertexToBrepClassifications(this.OrganicMesh, false, true, this.MaxFaceRemovalLength, this.MaxFaceRemovalLength);

      this.ComputeBrepFaceClassifications(deleteOnBrepMeshFaces);
      if (deleteOnBrepMeshFaces)
      {
        DeleteMeshFacesAndCleanBoundary();
        CreateLaminaTopology();

        // After deletion the lamina edges are used as the boundary, whatever value was passed in.
        useLaminaAsBoundary = true;
      }

      ResultMeshWithStrings = this.OrganicMesh.CreateMeshStructureFromPolyBrep(true, false);

      ResultMeshWithStrings.ClearStringEdges();
      ResultMeshWithStrings.InitializeVertToStringEdges();
      ResultMeshWithStrings.CleanupEdgeTopology();
      ResultMeshWithStrings.CreateEdgeTopology();

      IwTArray<int> edgIdxOfTriEdgesThatNeedStitch = new IwTArray<int>();

      HashSet<int> meshEdgesThatCauseFinsOnBrep = new HashSet<int>();
      foreach (IwMeshEdge meshEdge in ResultMeshWithStrings.MeshEdges)
      {
        if (meshEdgesThatCauseFinsOnBrep.Contains(meshEdge.meshEdgeIndex))
          continue;
        var face1 = meshEdge.faceIndex;
        // When lamina edges serve as the boundary, each lamina mesh edge becomes a string edge
        // between its two vertices; the new IwStringEdge is given ResultMeshWithStrings and is not
        // kept here.
        if (meshEdge.IsLamina() && useLaminaAsBoundary)
        {
          new IwStringEdge(ResultMeshWithStrings, 1, meshEdge.startVertex, meshEdge.endVertex);
        }
      }
    }
  }
}
