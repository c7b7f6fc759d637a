/*
 * Converts a subdivided quad poly mesh into a sewn B-rep of B-spline faces, as a subclass of
 * IwQuadMeshToNurbs. ConvertOrganicSubDMeshToBrepPrecise drives the run: it scales and centers the
 * mesh, groups faces into composites, and traces trim edges from odd valences, creases, materials
 * and constraints in EdgeDetectionByValenceTracePrecise. It then builds and merges composite
 * faces, and CreatePreciseSurfaces fits one surface per composite, with separate builders for
 * quad, five-sided and triangle-in-quads patches. Composites left without a surface are split up
 * and rebuilt by FixCFWithNoSurface, and FixSurfaceTangenciesPrecise can make neighbouring
 * surfaces tangent before the faces are scaled back, converted to analytics and sewn. Shared state
 * lives in the inherited composite maps, the persisted fields, and per-edge and per-vertex
 * attributes reached through ExtensionMethodsMeshToNurbs.Attr, whose IsSmooth flags record the
 * edge detection result.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Applications
{
  /// <summary>
  /// Marked serializable and registered with a persisted contract at version 1. The four members
  /// tagged with PersistedField ids 1 to 4 below are the state this class adds.
  /// </summary>
  [Serializable]
  [PersistedContract("psiw.solidsharp.applications.iwquadmeshtonurbsprecise", 1)]
  class IwQuadMeshToNurbsPrecise : IwQuadMeshToNurbs
  {
    /// <summary>
    /// Attribute key used to find a BrepConstraintAttribute on poly faces and vertices. Faces that
    /// carry it are grouped and given new material ids during edge detection, and both
    /// CreatePreciseSurfaces and SwapSurfacesForAnalytics project points onto the constraint.
    /// </summary>
    private const int ConstraintAttributeKey = 325;

    /// <summary>
    /// True when every composite face is frozen, so no surface may be rebuilt.
    /// </summary>
    internal bool IsFrozen => GetCompositeFaces().All(face => face.Frozen);

    #region persisted  fields

    /// <summary>
    /// Maps each T vertex to the poly edge recorded with it, persisted as field 1. IsTVertex looks
    /// only at key presence, while CreateSurfaceFromPolyLines also compares the stored edge to
    /// decide which mesh point becomes a ghost corner.
    /// </summary>
    [PersistedField(1)]
    internal System.Collections.Generic.Dictionary<IwPolyVertex, IwPolyEdge> TVertices =
      new System.Collections.Generic.Dictionary<IwPolyVertex, IwPolyEdge>();

    /// <summary>
    /// The field: target puts the PersistedField attribute on the auto-property's backing field,
    /// persisted as id 2. ConvertOrganicSubDMeshToBrepPrecise converts this mesh and transforms it
    /// in place into the scaled, centered working frame.
    /// </summary>
    [field: PersistedField(2)]
    internal IwPolyBrep SubdividedPolyBrepInput
    {
      get;
      set;
    }

    /// <summary>
    /// Optional brep, persisted as id 3. During a run it is scaled into the working frame with the
    /// mesh, and the finally block of ConvertOrganicSubDMeshToBrepPrecise maps it back, so it
    /// returns to its input coordinates even when conversion fails.
    /// </summary>
    [field: PersistedField(3)]
    internal IwBrep ConstrantBrep
    {
      get;
      set;
    }

    /// <summary>
    /// Symmetry settings, persisted as id 4. Their SymmetryPlane is replaced by the scaled,
    /// centered plane during ConvertOrganicSubDMeshToBrepPrecise. CreateSurfaceFromPolyLines
    /// mirrors boundary points through that plane and passes these settings to the limit point
    /// evaluation.
    /// </summary>
    [field: PersistedField(4)]
    internal SymmetryDescription Symmetry
    {
      get;
      set;
    }

    #endregion

    #region internal methods

    /// <summary>
    /// Checks whether the given vertex is a T vertex.
    /// </summary>
    /// <param name="v"></param>
    /// <returns>True if the given vertex is a T vertex.</returns>
    internal bool IsTVertex(IwPolyVertex v)
    {
      // Only key presence decides. The edge stored for the vertex is not used here; callers
      // compare it separately where a corner point is chosen.
      if (TVertices.ContainsKey(v))
        return true;
      return false;
    }

    /// <summary>
    /// Debug display of a control net. It draws every point, then one polyline along each u row
    /// through its v points and one along each v column through its u points, and shows the result
    /// with Gfx.Show(false). A single array is reset and reused for every polyline.
    /// </summary>
    static internal void DrawCpts(IwVector3d[,] cpts, int numU, int numV)
    {
      IwTArray<IwVector3d> polyLine = new IwTArray<IwVector3d>();
      for (int i = 0; i < numU; i++)
      {
        polyLine.ReSet();
        for (int k = 0; k < numV; k++)
        {
          cpts[i, k].Draw();
          polyLine.Add(cpts[i, k]);
        }
        Gfx.DrawPolyLine(polyLine);
      }

      for (int i = 0; i < numV; i++)
      {
        polyLine.ReSet();
        for (int k = 0; k < numU; k++)
          polyLine.Add(cpts[k, i]);
        Gfx.DrawPolyLine(polyLine);
      }
      Gfx.Show(false);
    }

    /// <summary>
    /// Rewrites the two end points at each end of every row and column, so that a B-spline on end
    /// knots of multiplicity 4 starts where the uniform cubic B-spline on the unmodified points
    /// would. P0' = (P0 + 4P1 + P2)/6 is that curve's start point, and P1' = (2P1 + P2)/3 is the
    /// next point of its Bezier form. For P0, P1, P2 at x = 0, 6, 12 this gives 6 and 8. The far
    /// ends mirror this, so last' = (P[n-3] + 4P[n-2] + P[n-1])/6.
    /// </summary>
    static internal void ClampKnots(IwVector3d[,] cpts, int numU, int numV, Boolean clampU = true, Boolean clampV = true)
    {
      // Working copy. The second-index pass reads cpts and writes temp, then the first-index pass
      // reads temp and writes cpts. The first-index pass therefore sees rows that are already
      // clamped, and neither pass reads a value it has just written.
      var temp = new IwVector3d[numU, numV];
      for (int i = 0; i < numU; i++)
        for (int k = 0; k < numV; k++)
          temp[i, k] = cpts[i, k];
      // clampU is true for a trim curve, when nurbs u corresponds to (y,z) of curvature graph.
      // good for straight sections and for stepping off of knots.
      // clampU is false when nurbs u corresponds to (x,y,z) of curvature graph.
      // used for rounded sections,
      if (clampU)
      {
        // Works along the second index of each row and needs numV of at least 3. When numV is 3,
        // the start and end writes share slot 1, and the start value wins because it is written
        // last.
        for (int i = 0; i < numU; i++)
        {
          var av1 = (cpts[i, 0] + 4 * cpts[i, 1] + cpts[i, 2]) / 6;
          var av2 = (2 * cpts[i, 1] + cpts[i, 2]) / 3;
          temp[i, numV - 2] = (cpts[i, numV - 3] + 2 * cpts[i, numV - 2]) / 3;
          temp[i, numV - 1] = (cpts[i, numV - 3] + 4 * cpts[i, numV - 2] + cpts[i, numV - 1]) / 6;
          temp[i, 0] = av1;
          temp[i, 1] = av2;
        }
      }

      // Copy back, so cpts holds the second-index result even when clampV is false.
      for (int i = 0; i < numU; i++)
        for (int k = 0; k < numV; k++)
          cpts[i, k] = temp[i, k];
      // clampV is true when nurbs U direction corresponds to v direction of the curavture graph.
      // typically used for crossing region, and for trim curve.
      if (clampV)
      {
        // The same rewrite along the first index, column by column; it needs numU of at least 3.
        // BuildCurve relies on this branch alone, passing its points as an n by 1 array with
        // clampU false.
        for (int k = 0; k < numV; k++)
        {
          var av1 = (temp[0, k] + 4 * temp[1, k] + temp[2, k]) / 6;
          var av2 = (2 * temp[1, k] + temp[2, k]) / 3;
          cpts[numU - 2, k] = (temp[numU - 3, k] + 2 * temp[numU - 2, k]) / 3;
          cpts[numU - 1, k] = (temp[numU - 3, k] + 4 * temp[numU - 2, k] + temp[numU - 1, k]) / 6;
          cpts[0, k] = av1;
          cpts[1, k] = av2;
        }
      }
    }

    /// <summary>
    /// Builds a surface on the grid with uniform knots 0, 1, ..., n - 3 in each direction:
    /// multiplicity 4 at the two ends and 1 inside. That totals 4 + (n - 4) + 4 = n + 4 knots, the
    /// count for n points at degree 3. For numU = 7 the u knots are 0, 1, 2, 3, 4 with
    /// multiplicities 4, 1, 1, 1, 4. With four points only 0 and 1 remain, each four times, which
    /// gives one patch.
    /// </summary>
    static internal IwBSplineSurface BuildSurface(IwVector3d[,] cpts, int numU, int numV, double knotTol, Boolean removeKnots = true)
    {
      IwTArray<int> uMultiplicity = new IwTArray<int>();
      IwTArray<int> vMultiplicity = new IwTArray<int>();
      IwTArray<double> uKnotVector = new IwTArray<double>();
      IwTArray<double> vKnotVector = new IwTArray<double>();

      uMultiplicity.Add(4);
      uKnotVector.Add((double)0.0);
      for (int i = 0; i < numU - 4; i++)
      {
        uKnotVector.Add(i + 1.0);
        uMultiplicity.Add(1);
      }
      uKnotVector.Add(numU - 4 + 1.0);
      uMultiplicity.Add(4);

      vMultiplicity.Add(4);
      vKnotVector.Add((double)0.0);
      for (int i = 0; i < numV - 4; i++)
      {
        vKnotVector.Add(i + 1.0);
        vMultiplicity.Add(1);
      }
      vKnotVector.Add(numV - 4 + 1.0);
      vMultiplicity.Add(4);

      IwBSplineSurface.CreateCanonical(
        3, // uOrder
        3, // vOrder
        cpts, // polygon
        IwBSplineSurfaceForm.Unspecified, // uSurfaceForm
        uMultiplicity, // uMultiplicity
        vMultiplicity, // vMultiplicity
        uKnotVector, // uKnotVector
        vKnotVector, // vKnotVector
        IwKnotType.UnclamppedKnots,
        null,
        null,
        out var surface );
      // removeKnots defaults to true. knotTol is used only by this removal step.
      if (removeKnots)
        RemoveSurfaceKnots(surface, knotTol);
      return surface;
    }

    /// <summary>
    /// Delegates to the surface's own RemoveKnots with knotTol. BuildSurface calls it by default,
    /// while CreateSurfaceForFiveSidedPatch turns it off and later removes only the knots both
    /// boundary curves allow.
    /// </summary>
    static internal void RemoveSurfaceKnots(IwBSplineSurface nurbSurface, double knotTol)
    {
      nurbSurface.RemoveKnots(knotTol);
    }

    /// <summary>
    /// Is very similar to the IwQuadMeshToNurbs function;
    /// </summary>
    internal IwBSplineSurface CreateSurfaceFromPolyLines(IwTArray<IwTArray<IwPolyEdge>> polyLines2, IwTArray<IwOrientationType> polyLineOrients2,
      double knotRemoveTol, bool fixTopRow = false, int subdLevel = 0)
    {
      // Each polyline becomes one inner row, rows 1 to numU - 2, and rows 0 and numU - 1 are ghost
      // rows. Along v, column 1 is the line's first point, columns 2 to numV - 2 hold its edge end
      // points, and columns 0 and numV - 1 are ghosts. Three polylines of four edges give a 5 by 7
      // grid. Every row is sized from the first polyline's edge count.
      int numU = polyLines2.Size + 2;
      int numV = polyLines2[0].Size + 3;
      var controlPoints = new IwVector3d[numU, numV];
      // First and last vertex of each line, in line order. Mesh edges joining them later form the
      // v = 0 and v = max boundary strips.
      IwTArray<IwPolyVertex> wrapStart = new();
      IwTArray<IwPolyVertex> wrapEnd = new();
      for (int i = 0; i < polyLines2.Size; i++)
      {
        var curLine = polyLines2[i];
        // A line marked opposite is reversed first. The start and end roles of each of its edges
        // are then swapped as well, so the row still runs from the line's first point to its last.
        if (polyLineOrients2[i] == IwOrientationType.OppositeOrientation)
          curLine.ReverseArray();

        controlPoints[i + 1, 1] = curLine[0].StartPoint;
        wrapStart.Add(curLine[0].StartVertex);
        wrapEnd.Add(curLine.LastElement.EndVertex);
        if (polyLineOrients2[i] == IwOrientationType.OppositeOrientation)
        {
          controlPoints[i + 1, 1] = curLine[0].EndPoint;
          wrapStart.RemoveLast();
          wrapStart.Add(curLine[0].EndVertex);
          wrapEnd.RemoveLast();
          wrapEnd.Add(curLine.LastElement.StartVertex);
        }

        for (int k = 0; k < curLine.Size; k++)
        {
          if (polyLineOrients2[i] == IwOrientationType.OppositeOrientation)
            controlPoints[i + 1, k + 2] = curLine[k].StartPoint;
          else
            controlPoints[i + 1, k + 2] = curLine[k].EndPoint;
        }
        // claimps which are not the same as the tanget.
        controlPoints[i + 1, 0] = 2.0 * controlPoints[i + 1, 1] - controlPoints[i + 1, 2];
        // Provisional ghost columns by point reflection: the ghost is the end point mirrored
        // through its inner neighbour, 2*P1 - P2. For P1 = (1,0,0) and P2 = (2,0,0) this gives
        // (0,0,0). A ghost stays this way only where no mesh neighbour or mirror point replaces it
        // below.
        controlPoints[i + 1, numV - 1] = 2.0 * controlPoints[i + 1, numV - 2] - controlPoints[i + 1, numV - 3];
      }
      // Ghost rows are reflected the same way, for every column including the ghost columns just
      // set.
      for (int i = 0; i < numV; i++)
      {
        controlPoints[0, i] = 2.0 * controlPoints[1, i] - controlPoints[2, i];
        controlPoints[numU - 1, i] = 2.0 * controlPoints[numU - 2, i] - controlPoints[numU - 3, i];
      }
      var startUcurve = polyLines2[0];
      //-------------------------
      // Fix u = 0 edge curves
      //--------------------------
      var ctrlEdge = Symmetry.UsingSymmetry;
      var symmetryPlaneZ = Symmetry.SymmetryPlane;
      symmetryPlaneZ.Scale = new IwVector3d(1.0, 1.0, -1.0);//reversing direction for Z plane
      var symmetryPlaneX = Symmetry.SymmetryPlane;
      symmetryPlaneX.Scale = new IwVector3d(-1.0, 1.0, 1.0);//reversing direction for X plane
      var symmetryPlaneY = Symmetry.SymmetryPlane;
      symmetryPlaneY.Scale = new IwVector3d(1.0, -1.0, 1.0);//reversing direction for Y plane

      // Ghost row 0 along the first line. Across an interior edge, the ghost takes the real mesh
      // point beyond it, reached by going round the radial face. Across a boundary edge on a
      // symmetry plane, it takes the mirror image of the point on this side, so the net is
      // symmetric about the plane. An edge with crease value exactly 100.0 keeps its reflected
      // ghost.
      for (int i = 0; i < startUcurve.Size; i++)
      {
        IwPolyEdge edge = startUcurve[i];
        if (edge.IsSubDCrease(out double crease) && crease == 100.0) continue;
        if (!edge.IsLamina())
        {
          // Only the first edge also sets column 1. Edge i fills column i + 2, matching the layout
          // of the rows.
          if (i == 0)
            controlPoints[0, 1] = edge.Radial.CCWPolyEdge.EndPoint;
          controlPoints[0, i + 2] = edge.Radial.CWPolyEdge.StartPoint;
        }
        else
        {
          //--------------------------------
          // Symmetry at u = 0
          //--------------------------------
          if (ctrlEdge && edge.IsOnAnySymmetryPlane)
          {
            IwAxis2Placement localAxis = new IwAxis2Placement(false);

            if (edge.IsOnSymmetryZPlane)
              localAxis = symmetryPlaneZ;
            else if (edge.IsOnSymmetryXPlane)
              localAxis = symmetryPlaneX;
            else if (edge.IsOnSymmetryYPlane)
              localAxis = symmetryPlaneY;

            if (i == 0)
            {
              IwVector3d r = edge.CWPolyEdge.StartPoint;
              controlPoints[0, 1] = (localAxis.MirrorPoint(r));
            }
            IwVector3d q = edge.CCWPolyEdge.EndPoint;
            controlPoints[0, i + 2] = (localAxis.MirrorPoint(q));
          }
        }
      }
      //-------------------------
      // Fix u = max edge curves
      //--------------------------
      var end_U_Curve = polyLines2[polyLines2.Size - 1];
      // The same three cases for the last polyline and ghost row numU - 1, with the CW and CCW
      // roles swapped relative to row 0.
      for (int i = 0; i < end_U_Curve.Size; i++)
      {
        IwPolyEdge edge = end_U_Curve[i];
        if (edge.IsSubDCrease(out double crease) && crease == 100.0) continue;
        if (!edge.IsLamina())
        {
          if (i == 0)
            controlPoints[numU - 1, 1] = edge.Radial.CWPolyEdge.StartPoint;
          controlPoints[numU - 1, i + 2] = edge.Radial.CCWPolyEdge.EndPoint;
        }
        else
        {
          //--------------------------------
          // Symmetry at u maximum
          //--------------------------------
          if (ctrlEdge && edge.IsOnAnySymmetryPlane)
          {
            IwAxis2Placement localAxis = new IwAxis2Placement(false);

            if (edge.IsOnSymmetryZPlane)
              localAxis = symmetryPlaneZ;
            else if (edge.IsOnSymmetryXPlane)
              localAxis = symmetryPlaneX;
            else if (edge.IsOnSymmetryYPlane)
              localAxis = symmetryPlaneY;

            if (i == 0)
            {
              IwVector3d s = edge.CCWPolyEdge.EndPoint;
              controlPoints[numU - 1, 1] = (localAxis.MirrorPoint(s));
            }
            IwVector3d q = edge.CWPolyEdge.StartPoint;
            controlPoints[numU - 1, i + 2] = (localAxis.MirrorPoint(q));
          }
        }
      }
      //--------------------------
      // Fix v = 0 crossing curve
      //--------------------------
      var crossingCurve1 = new IwTArray<IwPolyEdge>();
      var crossingCurve2 = new IwTArray<IwPolyEdge>();
      var crossingCurve3 = new IwTArray<IwPolyEdge>();
      // For each line, finds the mesh edge running from its first vertex back to the previous
      // line's first vertex; these edges form the v = 0 boundary across the lines. A pair with no
      // connecting edge adds nothing. crossingCurve3 is reused as scratch for each vertex's
      // starting edges.
      for (int i = 1; i < wrapStart.Size; i++)
      {
        IwPolyVertex crossFrom = wrapStart[i];
        IwPolyVertex crossTo = wrapStart[i - 1];
        crossFrom.GetStartingPolyEdges(crossingCurve3);
        foreach (var ce3 in crossingCurve3)
          if (ce3.EndVertex == crossTo)
          {
            crossingCurve1.Add(ce3);
            break;
          }
      }
      // The same search for the last vertices, but walking from the previous line's vertex to the
      // current one, the opposite direction to the v = 0 search.
      for (int i = 1; i < wrapEnd.Size; i++)
      {
        IwPolyVertex crossFrom = wrapEnd[i - 1];
        IwPolyVertex crossTo = wrapEnd[i];
        crossFrom.GetStartingPolyEdges(crossingCurve3);
        foreach (var ce3 in crossingCurve3)
          if (ce3.EndVertex == crossTo)
          {
            crossingCurve2.Add(ce3);
            break;
          }
      }
      // Ghost column 0 from the v = 0 crossing edges, using the same three cases as the u
      // boundaries: the mesh point across an interior edge, a mirrored point across a symmetric
      // boundary, or the reflection kept at a crease of 100.0. Edge i fills row i + 2, and the
      // first edge also fills row 1.
      for (int i = 0; i < crossingCurve1.Size; i++)
      {
        IwPolyEdge curEdge = crossingCurve1[i];
        if (curEdge.IsSubDCrease(out double crease) && crease == 100.0) continue;
        if (!curEdge.IsLamina())
        {
          if (i == 0)
            controlPoints[1, 0] = curEdge.Radial.CWPolyEdge.StartPoint;
          controlPoints[i + 2, 0] = curEdge.Radial.CCWPolyEdge.EndPoint;
        }
        else
        {
          //----------------------------------
          // Symmetry at v = 0
          //----------------------------------
          if (ctrlEdge && curEdge.IsOnAnySymmetryPlane)
          {
            IwAxis2Placement localAxis = new IwAxis2Placement(false);

            if (curEdge.IsOnSymmetryZPlane)
              localAxis = symmetryPlaneZ;
            else if (curEdge.IsOnSymmetryXPlane)
              localAxis = symmetryPlaneX;
            else if (curEdge.IsOnSymmetryYPlane)
              localAxis = symmetryPlaneY;

            if (i == 0)
            {
              IwVector3d r = curEdge.CCWPolyEdge.EndPoint;
              controlPoints[1, 0] = (localAxis.MirrorPoint(r));
            }
            IwVector3d q = curEdge.CWPolyEdge.StartPoint;
            controlPoints[i + 2, 0] = (localAxis.MirrorPoint(q));
          }
        }
      }

      //-----------------------------
      // Fix v = max,  crossing curve
      //-----------------------------
      for (int i = 0; i < crossingCurve2.Size; i++)
      {
        IwPolyEdge curEdge = crossingCurve2[i];
        if (curEdge.IsSubDCrease(out double crease) && crease == 100.0) continue;
        if (!curEdge.IsLamina())
        {
          if (i == 0)
            controlPoints[1, numV - 1] = curEdge.Radial.CCWPolyEdge.EndPoint;
          controlPoints[i + 2, numV - 1] = curEdge.Radial.CWPolyEdge.StartPoint;
        }
        else
        {
          //------------------------
          // Symmetry at v = maximum
          //------------------------
          if (ctrlEdge && curEdge.IsOnAnySymmetryPlane)
          {
            IwAxis2Placement localAxis = new IwAxis2Placement(false);

            if (curEdge.IsOnSymmetryZPlane)
              localAxis = symmetryPlaneZ;
            else if (curEdge.IsOnSymmetryXPlane)
              localAxis = symmetryPlaneX;
            else if (curEdge.IsOnSymmetryYPlane)
              localAxis = symmetryPlaneY;

            if (i == 0)
            {
              IwVector3d r = curEdge.CWPolyEdge.StartPoint;
              controlPoints[1, numV - 1] = (localAxis.MirrorPoint(r));
            }
            IwVector3d q = curEdge.CCWPolyEdge.EndPoint;
            controlPoints[i + 2, numV - 1] = (localAxis.MirrorPoint(q));
          }
        }
      }
      //---------------------
      // Fix the rounder edge
      //--------------------
      controlPoints[0, 0] = controlPoints[1, 1] +
        controlPoints[0, 1] - controlPoints[1, 1] +
        controlPoints[1, 0] - controlPoints[1, 1];
      // Each ghost corner is first set by the parallelogram rule: corner = A + B - C, where C is
      // the inner diagonal point and A and B are its two ghost neighbours. The [0, 0] corner above
      // is (0,1) + (1,0) - (1,1); for example (1,0,0) + (0,1,0) - (1,1,0) = (0,0,0). Any corner
      // can be replaced below by a real mesh point.
      controlPoints[0, numV - 1] = controlPoints[1, numV - 2] +
        controlPoints[0, numV - 2] - controlPoints[1, numV - 2] +
        controlPoints[1, numV - 1] - controlPoints[1, numV - 2];
      controlPoints[numU - 1, 0] = controlPoints[numU - 2, 1] +
        controlPoints[numU - 1, 1] - controlPoints[numU - 2, 1] +
        controlPoints[numU - 2, 0] - controlPoints[numU - 2, 1];
      controlPoints[numU - 1, numV - 1] = controlPoints[numU - 2, numV - 2] +
        controlPoints[numU - 1, numV - 2] - controlPoints[numU - 2, numV - 2] +
        controlPoints[numU - 2, numV - 1] - controlPoints[numU - 2, numV - 2];

      //-------------------------
      // Fix the innermost edge
      //-------------------------
      IwPolyEdge edge1 = startUcurve[0];//Order of u = 0 cros curve
      // Where the surroundings are manifold, the ghost corner becomes the mesh vertex diagonally
      // beyond the first edge's start: cross the edge, turn to the next edge and cross again. If
      // the start of that crossing edge is a T vertex whose recorded edge is that very edge, the
      // point is taken one more CW step along.
      if (edge1.IsManifold() && edge1.Radial.CCWPolyEdge.IsManifold())
      {
        IwPolyEdge InverseRadial = edge1.Radial.CCWPolyEdge.Radial;
        controlPoints[0, 0] = InverseRadial.CWPolyEdge.StartPoint;
        // Checking T vertices
        if (IsTVertex(InverseRadial.StartVertex) && TVertices[InverseRadial.StartVertex] == InverseRadial)
        {
          controlPoints[0, 0] = InverseRadial.CWPolyEdge.CWPolyEdge.StartPoint;
        }
      }
      // Corner [0, numV - 1] from the far end of the first line, reached through the edge CCW of
      // its last edge. No T vertex test is made for this corner.
      IwPolyEdge edge2 = startUcurve.LastElement;//Order of u = 0 cross curve
      if (edge2.CCWPolyEdge.IsManifold() && edge2.CCWPolyEdge.Radial.CCWPolyEdge.IsManifold())
      {
        IwPolyEdge InverseRadial = edge2.CCWPolyEdge.Radial.CCWPolyEdge.Radial.CWPolyEdge;
        controlPoints[0, numV - 1] = InverseRadial.StartPoint;
      }
      // Corner [numU - 1, 0] from the start of the last line. If the end of the crossing edge is a
      // T vertex whose recorded edge has the crossing edge as its CW neighbour, the point comes
      // from the recorded edge's CCW neighbour instead.
      IwPolyEdge edge3 = polyLines2.LastElement.FirstElement;//Order of u = last
      if (edge3.IsManifold() && edge3.Radial.CWPolyEdge.IsManifold())
      {
        IwPolyEdge InverseRadial = edge3.Radial.CWPolyEdge.Radial;
        controlPoints[numU - 1, 0] = InverseRadial.CCWPolyEdge.EndPoint;
        // Checking T vertices
        if (IsTVertex(InverseRadial.EndVertex))
        {
          IwPolyEdge TVertexInverseEdge = TVertices[InverseRadial.EndVertex];
          if (TVertexInverseEdge.CWPolyEdge == InverseRadial)
          {
            controlPoints[numU - 1, 0] = TVertexInverseEdge.CCWPolyEdge.EndPoint;
          }
        }
      }
      // Corner [numU - 1, numV - 1]. The T vertex test is made on the vertex two CW steps along,
      // and applies only when that vertex's recorded edge is that very edge.
      IwPolyEdge edge4 = polyLines2.LastElement.LastElement;//Order of u = last
      if (edge4.IsManifold() && edge4.Radial.CCWPolyEdge.IsManifold())
      {
        IwPolyEdge InverseRadial = edge4.Radial.CCWPolyEdge.Radial;
        controlPoints[numU - 1, numV - 1] = InverseRadial.CWPolyEdge.StartPoint;
        if (IsTVertex(InverseRadial.CWPolyEdge.CWPolyEdge.StartVertex))
        {
          IwPolyEdge TVertexInverseEdge = TVertices[InverseRadial.CWPolyEdge.CWPolyEdge.StartVertex];
          if (TVertexInverseEdge == InverseRadial.CWPolyEdge.CWPolyEdge)
          {
            controlPoints[numU - 1, numV - 1] = TVertexInverseEdge.StartPoint;
          }
        }
      }
      // controlPoints for subdication level == 1

      if (fixTopRow && subdLevel == 1)
      {
        // Runs only when fixTopRow is set and subdLevel is 1; both are off by default. Columns 2,
        // 3 and 4 of the last ghost row are replaced by the midpoint or start point of the edge
        // two steps round the face across the last line's first and last edges. The null checks
        // cover boundary edges without a radial.
        var lastPolyLine = polyLines2.LastElement;
        var CCWPolyEdgeOfThirdFromLastControlPoint = lastPolyLine[0].Radial;
        if (CCWPolyEdgeOfThirdFromLastControlPoint != null)
        {
          var polyEdgeAtTheIndexControlPoint = CCWPolyEdgeOfThirdFromLastControlPoint.CCWPolyEdge.CCWPolyEdge;
          controlPoints[numU - 1, 2] = (polyEdgeAtTheIndexControlPoint.StartPoint + polyEdgeAtTheIndexControlPoint.EndPoint) / 2.0;
          controlPoints[numU - 1, 3] = polyEdgeAtTheIndexControlPoint.StartPoint;
        }
        var CCWPolyEdgeOfFourthFromLastControlPoint = lastPolyLine.LastElement.Radial;
        if (CCWPolyEdgeOfFourthFromLastControlPoint != null)
        {
          var polyEdgeAtTheIndexControlPoint = CCWPolyEdgeOfFourthFromLastControlPoint.CCWPolyEdge.CCWPolyEdge;
          controlPoints[numU - 1, 4] = (polyEdgeAtTheIndexControlPoint.StartPoint + polyEdgeAtTheIndexControlPoint.EndPoint) / 2.0;
        }
      }
      // Clamping comes after every ghost point is final, because it mixes each end point with its
      // neighbours. A ghost changed after this line would leave that end unclamped.
      ClampKnots(controlPoints, numU, numV);
      //-------------------------------
      // Making Points Symmetric
      //-------------------------------

      controlPoints[0, 0] = IwSSExec.EvaluatePointOnLimit(startUcurve[0].StartVertex, Symmetry);
      // The four corners are set last, after clamping, to subdivision limit positions of the
      // grid's corner vertices evaluated with the symmetry settings. Patches built from the same
      // vertices therefore receive identical corner points.
      controlPoints[0, numV - 1] = IwSSExec.EvaluatePointOnLimit(startUcurve.LastElement.EndVertex, Symmetry);
      controlPoints[numU - 1, 0] = IwSSExec.EvaluatePointOnLimit(end_U_Curve[0].EndVertex, Symmetry);
      controlPoints[numU - 1, numV - 1] = IwSSExec.EvaluatePointOnLimit(end_U_Curve.LastElement.StartVertex, Symmetry);
      // The knot removal tolerance comes from the caller: CreatePreciseSurfaces passes 1e-10 and
      // the five-sided builder passes 1e-12.
      return BuildSurface(controlPoints, numU, numV, knotRemoveTol);
    }

    /// <summary>
    /// Fills a four-row strip of control points from a run of edges. Row 1 takes the edges' own
    /// points, row 0 the points across each edge's radial, and rows 2 and 3 points of the edge two
    /// steps round the face and of its radial. Column 0 comes from the first edge's start side and
    /// column i + 1 from edge i's end side, so the array needs at least four rows and
    /// edgeStrip.Size + 1 columns.
    /// </summary>
    internal void FillStrip(IwTArray<IwPolyEdge> edgeStrip, IwVector3d[,] controlPoints)
    {
      for (int i = 0; i < edgeStrip.Size; i++)
      {
        var curEdge = edgeStrip[i];
        var secondRow = curEdge.CCWPolyEdge.CCWPolyEdge.Radial;
        var firstRow = curEdge.Radial;
        if (i == 0)
        {
          controlPoints[3, 0] = secondRow.CWPolyEdge.StartPoint;
          controlPoints[2, 0] = secondRow.StartPoint;
          controlPoints[1, 0] = curEdge.StartPoint;
          controlPoints[0, 0] = firstRow.CCWPolyEdge.EndPoint;
        }
        controlPoints[3, i + 1] = secondRow.CCWPolyEdge.EndPoint;
        controlPoints[2, i + 1] = secondRow.EndPoint;
        controlPoints[1, i + 1] = curEdge.EndPoint;
        controlPoints[0, i + 1] = firstRow.CWPolyEdge.StartPoint;
      }
    }


    /// <summary>
    /// This is used to figure out the knot positions for knot subdivision.
    /// Assumes that knots are uniformly spaced.
    /// For end conditions, we just subdivide the interval.
    /// </summary>
    internal IwTArray<double> GetEndSplittingKnots(IwTArray<double> originalKnots, int numSubdiv)
    {
      // Halves only the first and last knot intervals, then halves toward the ends numSubdiv - 1
      // more times. For knots 0, 1, 2, 3 and numSubdiv 2, the first step gives 0.5 and 2.5, then
      // 0.25 is added in front and 2.75 at the back, giving 0.25, 0.5, 2.5, 2.75. It needs at
      // least two knots. A numSubdiv of 1 or less returns only the two midpoints.
      IwTArray<double> endKnots = new IwTArray<double>();
      double knot1 = (originalKnots[0] + originalKnots[1]) / 2.0;
      double knot2 = (originalKnots.LastElement + originalKnots.NextToLastElement) / 2.0;
      endKnots.Add(knot1);
      endKnots.Add(knot2);
      for (int i = 1; i < numSubdiv; i++)
      {
        double newHalfKnot1 = (endKnots[0] + originalKnots[0]) / 2;
        endKnots.InsertAt(0, newHalfKnot1);
        double newHalfKnot2 = (endKnots.LastElement + originalKnots.LastElement) / 2;
        endKnots.Add(newHalfKnot2);
      }
      return endKnots;
    }


    /// <summary>
    /// Analytic surfaces may not have facets aligned with isocus lines,
    /// e.g. making the surface of a box out of two long thin faces,
    ///  apposite to the radial face may cause general definition in an
    /// otherwise analytic surface.
    /// </summary>
    internal void SwapSurfacesForAnalytics()
    {
      // first we have to map all the faces to their owner face composites.
      var composites = GetCompositeFaces();
      // Only composites whose surface already belongs to an IwFace are considered. For each one,
      // the face at the middle index of FacesOfComposite is tested: its vertex centroid is
      // projected onto its constraint. If the constraint surface's normal there is within 10
      // degrees of the face normal, or within 10 degrees of its opposite, a copy of that surface
      // replaces the composite's surface.
      foreach (IwMTNCompositeFace cf in composites)
      {
        if (cf.Surface is null) continue;
        if (cf.Surface.SurfaceOwner is not IwFace ownerFace)
          continue;
        var origMaterialIDs = cf.FacesOfComposite;
        if (origMaterialIDs.Size <= 0) continue;
        for (int i = 0; i < origMaterialIDs.Size; i++)
        {
          var aFooPolyFace = origMaterialIDs[origMaterialIDs.Size / 2];
          if (aFooPolyFace.FindAttribute(ConstraintAttributeKey) is BrepConstraintAttribute constraint)
          {
            var points = new IwTArray<IwVector3d>();
            aFooPolyFace.GetPoints(points);
            // Calculate the center of the face using its original control points.
            IwVector3d centerOfFace = IwVector3d.Zero;
            foreach (var pt in points)
              centerOfFace += pt;
            // A plain average of the face's points; a unit square at z = 0 gives (0.5, 0.5, 0).
            centerOfFace /= points.Size;
            if (constraint.CanProjectPointToGetUV(centerOfFace, null, out var surfResult, out var surf, out var uvResult))
            {
              surf.EvaluateNormal(uvResult, true, true, out IwVector3d unitSN);
              var aFooNormal = aFooPolyFace.GetNormal();
              // dot holds the angle in degrees between the two normals, from 0 to 180, so the test
              // accepts angles under 10 or over 170.
              var dot = unitSN.AngleBetweenInDegrees(aFooNormal);
              // The two surfaces are aligned, or they are opposite.
              if (dot < 10 || dot > 170)
              {
                surf.Copy(out var swapSurface);
                swapSurface.EvaluateNormal(uvResult, true, true, out unitSN);
                // If the copy's normal points against the poly face normal, swapping u and v
                // reverses it, so the new face keeps the mesh's orientation.
                if (unitSN.Dot(aFooNormal) < 0)
                  swapSurface.SwapUV();
                // The composite, the owning face and its UV domain must all refer to the new
                // surface. The face is then split at seams, and every resulting face has its UV
                // trim curves cleared and rebuilt, because the old trims lie in the replaced
                // surface's parameter space.
                cf.Surface = swapSurface;
                swapSurface.SetSurfaceOwner(ownerFace);
                ownerFace.Surface = swapSurface;
                ownerFace.UVDomain = swapSurface.NaturalUVDomain;
                var newSplitFaces = new IwTArray<IwFace>();
                IwTrimmingTools.SplitAtSeams(ownerFace.Tolerance, ownerFace, newSplitFaces, false);
                IwTrimmingTools.ClearUVTrimCurves(ownerFace);
                foreach (var newFace in newSplitFaces)
                  IwTrimmingTools.ClearUVTrimCurves(newFace);
                IwTrimmingTools.CreateUVTrimCurves(ownerFace);
                foreach (var newFace in newSplitFaces)
                  IwTrimmingTools.CreateUVTrimCurves(newFace);
                // One successful swap ends the work on this composite.
                break;
              }
            }
          }
        }
      }
    }
    /// <summary>
    /// The three types of faces to be created at this stage are Quad patches, 
    /// TriangleInsideQuads and face with ShapeType FiveSidedpatch.
    /// </summary>
    internal void CreatePreciseSurfaces(SymmetryDescription sym)
    {
      // IsFrozen is true when every composite is frozen, and also when there are no composites, so
      // in either case nothing is built.
      if (IsFrozen)
        return;
      var compositesToDeal = new System.Collections.Generic.HashSet<IwMTNCompositeFace>();
      var composites = GetCompositeFaces();
      foreach (var composite in composites)
      {
        if (composite.FacesOfComposite.Size < 1)
          continue;

        IwSurface surfaceToMap = null;
        var aFooPolyFace = composite.FacesOfComposite.FirstElement;

        // The first face's constraint, if it has one, selects a constraint surface for the whole
        // composite. Each vertex is projected through its own constraint when it has one,
        // otherwise through the face's, and all must land on the same surface or IwAssert.Fails is
        // called. Without a face constraint, surfaceToMap stays null.
        var constraint = aFooPolyFace.FindAttribute(ConstraintAttributeKey) as BrepConstraintAttribute;
        if (constraint is not null)
        {
          var polyVertices = aFooPolyFace.PolyBrep.GetPolyVerticesOfPolyFaces(composite.FacesOfComposite);
          foreach (var aFooVertex in polyVertices)
          {
            if (aFooVertex.FindAttribute(ConstraintAttributeKey) is not BrepConstraintAttribute secondConstraint)
            {
              constraint.ProjectPoint(aFooVertex.Point, out var resultSurface, out var projectedUV);
              if (surfaceToMap is null)
                surfaceToMap = resultSurface;
              else if (surfaceToMap != resultSurface)
                IwAssert.Fails();
            }
            else
            {
              secondConstraint.ProjectPoint(aFooVertex.Point, out var resultSurface, out var projectedUV);
              if (surfaceToMap is null)
                surfaceToMap = resultSurface;
              else if (surfaceToMap != resultSurface)
                IwAssert.Fails();
            }
          }
        }
        // A planar composite gets a planar underlying surface and skips the cylinder test. Its
        // B-spline Surface is still built in the last loop, and
        // ConvertOrganicSubDMeshToBrepPrecise later puts the underlying surface on the final face.
        if (composite.IsPlanar(BrepGeometryTolerance))
        {
          var snappedToPlaneSurface = composite.MakePlanarSurface();
          composite.UnderlyingPreciseSurface = snappedToPlaneSurface;
          continue;
        }
        // Only cylinders are snapped, and only when the constraint projection found one.
        if (surfaceToMap is IwBSCylinder cyl)
        {
          var snapToCylinder = composite.MakeCylindricalSurface(cyl);
          composite.UnderlyingPreciseSurface = snapToCylinder;
        }
      }
      // Triangle-in-quads composites are built first, in parallel. Each iteration writes only its
      // own composite's Surface.
      var threeSided = new IwTArray<IwMTNCompositeFace>();
      foreach (var compositeFace in composites)
        if (compositeFace.ShapeType == IwMTNFaceShapeType.TriangleInsideQuads)
          threeSided.Add(compositeFace);
      int numThreeSidedPatches = threeSided.Size;
      System.Threading.Tasks.Parallel.For(0, numThreeSidedPatches, i =>
      {
        for (int k = 0; k < 1; k++)
        {
          var cf = threeSided[i];
          if (cf.Surface is null && cf.ShapeType == IwMTNFaceShapeType.TriangleInsideQuads)
          {
            var newSrf = CreateTriInsideQuadsSurface(cf);
            // The new surface gets SwapUV, as the five-sided and quad results do below. A null
            // result leaves Surface null, for FixCFWithNoSurface to handle.
            newSrf?.SwapUV();
            cf.Surface = newSrf;
          }
        }
      }
      );
      var fiveSided = new IwTArray<IwMTNCompositeFace>();
      foreach (var compositeFace in composites)
        if (compositeFace.ShapeType == IwMTNFaceShapeType.FiveSidedpatch)
          fiveSided.Add(compositeFace);
      int numFiveSidedPatches = fiveSided.Size;
      System.Threading.Tasks.Parallel.For(0, numFiveSidedPatches, i =>
      {
        // The loop over k runs exactly once; it wraps the body so that continue can leave it
        // early.
        for (int k = 0; k < 1; k++)
        {
          var cf = fiveSided[i];
          if (cf.Surface is not null || cf.ShapeType != IwMTNFaceShapeType.FiveSidedpatch)
            continue;
          try
          {
            var newSrf = CreateSurfaceForFiveSidedPatch(sym, cf, false);
            newSrf?.SwapUV();
            cf.Surface = newSrf;
          }
          catch (Exception)
          {
            // An exception leaves only this composite without a surface; the rest of the pass
            // continues.
            cf.Surface = null;
          }
        }
      }
      );
      // Remaining composites are built one after another. The trim edge lines from GetSurfaceEdges
      // become the rows of a grid surface, but only when every line has the same edge count,
      // because CreateSurfaceFromPolyLines sizes every row from the first line. Any failure leaves
      // Surface null.
      var numComposites = composites.Size;
      for (int i = 0; i < numComposites; i++)
      {
        var curComp = composites[i];
        if (curComp.Surface is not null || curComp.ShapeType == IwMTNFaceShapeType.TriangleInsideQuads)// handled in the loop above.
          continue;
        if (curComp.ShapeType == IwMTNFaceShapeType.FiveSidedpatch && curComp.Surface is not null)
          continue;
        if (compositesToDeal.Contains(curComp))
          continue;
        try
        {
          var surfEdgeArray = new IwTArray<IwTArray<IwPolyEdge>>();
          var surfEdgeArrayOrient = new IwTArray<IwOrientationType>();
          var trimEdgeArray = new IwTArray<IwTArray<IwPolyEdge>>();
          var trimEdgeArrayOrient = new IwTArray<IwOrientationType>();
          var getEdgesResut = curComp.GetSurfaceEdges(surfEdgeArray, surfEdgeArrayOrient, trimEdgeArray, trimEdgeArrayOrient);
          if (getEdgesResut != IwStatus.Success)
          {
            IwAssert.Message("*************Surface Creation Failed*************");
            curComp.Surface = null;
            continue;
          }
          bool hasEqualEdgeCounts = true;
          // Compares neighbouring lines only. With zero or one line the counts are treated as
          // equal; an empty list then fails inside CreateSurfaceFromPolyLines and lands in the
          // catch.
          for (int k = 1; k < trimEdgeArray.Size; k++)
          {
            var thisNumEdges = trimEdgeArray[k - 1].Size;
            var secondNumEdges = trimEdgeArray[k].Size;
            if (thisNumEdges != secondNumEdges)
            {
              hasEqualEdgeCounts = false;
              break;
            }
          }
          if (hasEqualEdgeCounts)
          {
            var fooNurb = CreateSurfaceFromPolyLines(trimEdgeArray, trimEdgeArrayOrient, 0.0000000001);
            // This fixes a problem at subdivision level 0, 
            // The polylines generating the surface are in the wrong direction, this code made them the right direction.
            fooNurb.SwapUV();
            curComp.Surface = fooNurb;
          }
          else
          {
            IwAssert.Message("*************Surface Creation Failed*************");
            curComp.Surface = null;
            continue;
          }
        }
        catch
        {
          IwAssert.Message("Failed to Create Precise Surface");
          curComp.Surface = null;
          continue;
        }
      }
    }

    /// <summary>
    /// Writes edges.Size + 3 points into column 0 of curve: a lead-in point, the first edge's
    /// start, each edge's end, and a lead-out point. The lead points are the mesh vertices across
    /// the neighbouring edges' radials when those exist, otherwise the start minus, or the end
    /// plus, the edge's CCWVector. curve needs at least edges.Size + 3 rows, and rows past that
    /// keep their old values.
    /// </summary>
    internal void FillCurve(IwVector3d[,] curve, IwTArray<IwPolyEdge> edges)
    {
      var firstEdge = edges[0];
      var startPoint = firstEdge.StartPoint - firstEdge.CCWVector;
      if (firstEdge.CWPolyEdge.Radial != null)
        startPoint = firstEdge.CWPolyEdge.Radial.CWPolyEdge.StartPoint;
      var lastEdge = edges.LastElement;
      var endPoint = lastEdge.EndPoint + lastEdge.CCWVector;
      if (lastEdge.CCWPolyEdge.Radial != null)
        endPoint = lastEdge.CCWPolyEdge.Radial.CCWPolyEdge.EndPoint;
      curve[0, 0] = startPoint;
      curve[1, 0] = firstEdge.StartPoint;
      for (int i = 0; i < edges.Size; i++)
      {
        var cur = edges[i];
        curve[2 + i, 0] = cur.EndPoint;
      }
      curve[2 + edges.Size, 0] = endPoint;
    }

    /// <summary>
    /// The returned curve is made with internal coordinates. Make
    /// sure to scale it according to the material scale factor.
    /// </summary>
    internal IwBSplineCurve BuildCurve(IwVector3d[,] curve, int numCpts)
    {
      // Clamps along the first index only, then builds a curve from the first numCpts points; any
      // further rows of curve are ignored.
      ClampKnots(curve, numCpts, 1, false, true);
      var pts = new IwTArray<IwVector3d>();
      for (int i = 0; i < numCpts; i++)
        pts.Add(curve[i, 0]);
      IwBSplineCurve.CreateControlPointCurve(3, 3, pts, null, false, out var newCurve);
      return newCurve;
    }

    /// <summary>
    /// Smooths the given grid points and snaps them back onto the surface.
    /// </summary>
    /// <param name="grid">The control net of the patch.</param>
    /// <param name="uPointsToAverage">U indices of the points to average.</param>
    /// <param name="vPointsToAverage">V indices of the points to average.</param>
    /// <param name="numU">Size of the grid in u.</param>
    /// <param name="numV">Size of the grid in v.</param>
    /// <param name="surface">The surface the averaged points are projected onto.</param>
    internal void AverageGridOnSurface(IwVector3d[,] grid, IwTArray<int> uPointsToAverage, IwTArray<int> vPointsToAverage,
      int numU, int numV, IwSurface surface)
    {
      // Twenty rounds of smoothing followed by projection. In each round, all averages are
      // computed from the grid as it stood, then each point moves to the closest surface point.
      // The average weights the point by 4 and each of its four grid neighbours by 1, over 8: a
      // point at (0,0,2) with neighbours at (±1,0,0) and (0,±1,0) averages to (0,0,1). Listed
      // points need neighbours on all sides, and the two index lists pair up by position.
      IwVector3d[,] temp = new IwVector3d[numU, numV];
      // Walk a bunch of times to iterate toward a good unbiased solution.
      for (int a = 0; a < 20; a++)
      {
        for (int i = 0; i < uPointsToAverage.Size; i++)
        {
          int uIndex = uPointsToAverage[i];
          int vIndex = vPointsToAverage[i];
          temp[uIndex, vIndex] = (4 * grid[uIndex, vIndex] +
            grid[uIndex - 1, vIndex] + grid[uIndex + 1, vIndex] +
            grid[uIndex, vIndex - 1] + grid[uIndex, vIndex + 1]) / 8.0;
        }
        for (int i = 0; i < uPointsToAverage.Size; i++)
        {
          int uIndex = uPointsToAverage[i];
          int vIndex = vPointsToAverage[i];
          IwVector3d average = temp[uIndex, vIndex];
          // Projection keeps each smoothed point on the fitted surface, so the smoothing only
          // slides points along it.
          surface.ClosestPoint(average, out bool exists, out double dist, out IwVector2d uv);
          surface.EvaluatePoint(uv, out IwVector3d fooPoint);
          grid[uIndex, vIndex] = fooPoint;
        }
      }
    }

    /// <summary>
    /// Note that the edges are in scaled (internal) coordinates and
    /// therefore the surface that is built is also in internal coordinates
    /// which is why it is transformed at the end of geometry creation.
    /// </summary>
    internal IwBSplineSurface CreateSurfaceForFiveSidedPatch(SymmetryDescription sym, IwMTNCompositeFace cf, bool firstPass)
    {
      try
      {
        // A wrong shape type asserts, but processing continues.
        if (cf.ShapeType != IwMTNFaceShapeType.FiveSidedpatch)
          IwAssert.Fails();

        var facesOfComposite = new IwTArray<IwPolyFace>();
        cf.GetOriginalFaces(facesOfComposite);

        // A face count outside these ranges rejects the patch. From the second range on, each
        // bound is four times the one above it: 13, 52, 208, 832 and 41, 164, 656, 2624.
        int transitionAmount = -1;
        int numFacesOfComposite = facesOfComposite.Size;
        if (numFacesOfComposite >= 3 && numFacesOfComposite <= 10)
          transitionAmount = 0;
        else if (numFacesOfComposite >= 13 && numFacesOfComposite <= 41)
          transitionAmount = 1;
        else if (numFacesOfComposite >= 52 && numFacesOfComposite <= 164)
          transitionAmount = 2;
        else if (numFacesOfComposite >= 208 && numFacesOfComposite <= 656)
          transitionAmount = 3;
        else if (numFacesOfComposite >= 832 && numFacesOfComposite <= 2624)
          transitionAmount = 4;
        else
          transitionAmount = -1;

        if (transitionAmount < 0)
        {
          IwAssert.Fails();
          return null;
        }
        #region  check if faces are constrained

        // constrainedPatch becomes true when a face bordering the composite has a MaterialID over
        // 100. Below, it also becomes true when a corner vertex whose edge on that side is
        // interior has a valence other than 4.
        var facesOfCompositeSet = new System.Collections.Generic.HashSet<IwPolyFace>();
        foreach (var aFacesOfComposite in facesOfComposite)
          facesOfCompositeSet.Add(aFacesOfComposite);
        bool constrainedPatch = false;
        var originalFaces = new IwTArray<IwPolyFace>();
        foreach (var faceOfComposite2 in facesOfComposite)
        {
          faceOfComposite2.GetAdjacentPolyFaces(false, 0, originalFaces, facesOfCompositeSet);
          foreach (var originalFace in originalFaces)
          {
            var matID = originalFace.MaterialID;
            if (matID > 100)
              constrainedPatch = true;
          }
        }
        #endregion
        //------------------------------
        // Make a Curve topology
        //-------------------------------
        var compEdges3 = cf.CompositeEdges;
        // Only composites with exactly four composite edges are handled.
        if (compEdges3.Size != 4)
          return null;//This composite is not proper
        int counter2 = 0;
        // Rotates the sides until side 0 has fewer users than side 2, giving up after five
        // rotations. The user counts from GetNumberUsers decide which pair of opposite sides
        // bounds the rows.
        while (compEdges3[0].GetNumberUsers() >= compEdges3[2].GetNumberUsers())
        {
          counter2++;
          if (counter2 > 5)
          {
            return null;
          }
          compEdges3.RotateArray(1);
        }
        if (compEdges3[0].GetNumberUsers() >= compEdges3[2].GetNumberUsers())
          return null;
        // Side 0 becomes the first row of the first sub-surface and the source of the trim curve.
        // The four corner vertices stop the tracing below.
        var startUcurve = compEdges3[0].GetPolyEdges();
        var endVertices = new IwTArray<IwPolyVertex>();
        endVertices.Add(startUcurve.FirstElement.StartVertex);
        endVertices.Add(startUcurve.LastElement.EndVertex);
        endVertices.Add(compEdges3[2].GetFirstPolyEdge().StartVertex);
        endVertices.Add(compEdges3[2].GetLastPolyEdge().EndVertex);
        if (constrainedPatch == false)
        {
          if (startUcurve.FirstElement.StartVertex.ComputeValence() != 4 && !startUcurve.FirstElement.IsLamina())
            constrainedPatch = true;
          if (startUcurve.LastElement.EndVertex.ComputeValence() != 4 && !startUcurve.LastElement.IsLamina())
            constrainedPatch = true;
          if (compEdges3[2].GetFirstPolyEdge().StartVertex.ComputeValence() != 4 && !compEdges3[2].GetFirstPolyEdge().IsLamina())
            constrainedPatch = true;
          if (compEdges3[2].GetLastPolyEdge().EndVertex.ComputeValence() != 4 && !compEdges3[2].GetLastPolyEdge().IsLamina())
            constrainedPatch = true;
        }
        var polyLines = new IwTArray<IwTArray<IwPolyEdge>>();
        var otherStartUCurve = new IwTArray<IwPolyEdge>();
        otherStartUCurve.Append(compEdges3[1].GetPolyEdges());
        otherStartUCurve.ReverseArray();
        IwPolyVertex verticeToContinue = null;
        bool fooA = false, fooB = false;
        // Sides 1 and 3 must each lie entirely on the boundary or be entirely interior; a mix
        // returns null.
        foreach (var anEdge in otherStartUCurve)
        {
          if (anEdge.IsLamina())
            fooA = true;
          else
            fooB = true;
        }
        if (fooA && fooB)
        {
          return null;
        }
        fooA = false; fooB = false;
        var otherhEndUCurve = new IwTArray<IwPolyEdge>();
        otherhEndUCurve.Append(compEdges3[3].GetPolyEdges());
        foreach (var anEdge in otherhEndUCurve)
        {
          if (anEdge.IsLamina())
            fooA = true;
          else
            fooB = true;
        }
        if (fooA && fooB)
        {
          return null;
        }
        // Traces one polyline per edge of side 1, in reverse order, starting at the edge CCW of
        // it. Each step normally continues straight across the vertex: across the radial of the
        // next edge and on to its CCW edge. At a valence 3 vertex, or at verticeToContinue, it
        // turns within the face instead, and if the vertex two edges on has valence 4 it marks
        // that vertex so a later step reaching it turns too.
        foreach (var edge in otherStartUCurve)
        {
          var curve = new IwTArray<IwPolyEdge>();
          polyLines.Add(curve);
          var prev = edge.CCWPolyEdge;
          curve.Add(prev);
          while (true)
          {
            var current = (IwPolyEdge)null;
            // Stops at a corner vertex, or when an interior edge reaches a boundary vertex.
            if (endVertices.DoesContainElement(prev.EndVertex) ||
                (prev.IsManifold() && prev.EndVertex.IsLaminaVertex()))
              break;
            if (prev.IsManifold() && (prev.EndVertex.ComputeValence() == 3 || prev.EndVertex == verticeToContinue))
            {
              //There is a transition here .. should step off.
              current = prev.CCWPolyEdge;
              var transitVertex = current.CCWPolyEdge.EndVertex;
              if (transitVertex.ComputeValence() == 4)
                verticeToContinue = transitVertex;
              else
                verticeToContinue = null;
            }
            else if (prev.CCWPolyEdge.Radial != null)
              current = prev.CCWPolyEdge.Radial.CCWPolyEdge;
            // Also stops on leaving the composite, on returning to the line's first edge, or when
            // an interior edge would step onto a boundary edge. If no next edge was found, current
            // is null, the access throws, and the outer catch returns null.
            if (!facesOfCompositeSet.Contains(current.PolyFace) ||
                current == curve.FirstElement ||
                (prev.IsManifold() && current.IsLamina()))
              break;
            prev = current;
            curve.Add(prev);
          }
        }
        // First sub-surface: side 0 forward and the last traced line reversed are its two rows,
        // and they must have equal edge counts.
        var polylines2 = new IwTArray<IwTArray<IwPolyEdge>>();
        var polyLine2 = new IwTArray<IwPolyEdge>();
        polyLine2.Append(polyLines.LastElement);
        polylines2.Add(startUcurve);
        polylines2.Add(polyLine2);
        var orientations = new IwTArray<IwOrientationType>();
        orientations.Add(IwOrientationType.SameOrientation);
        orientations.Add(IwOrientationType.OppositeOrientation);
        if (polylines2[0].Size != polylines2[1].Size)
        {
          IwAssert.Message("*****Problem in CreateSurfaceForFiveSidedPatch*****");
          return null;
        }

        // Only the u = 0 iso curve of this sub-surface is kept, as one of the two end cross
        // curves.
        var firstSurface = CreateSurfaceFromPolyLines(polylines2, orientations, 0.000000000001);// we do the clamping here.

        polyLine2.Dispose();
        firstSurface.CreateIsoParametricCurve(IwSrfParamType.UDirection, 0.0, 1e-12, out var crossCurveFirst);
        // Second sub-surface, from the first traced line and the radials of the second line in
        // reverse order; again only its u = 0 iso curve is kept.
        var polylines3 = new IwTArray<IwTArray<IwPolyEdge>>();
        polylines3.Add(polyLines[0]);
        var polyLine3 = new IwTArray<IwPolyEdge>();
        polyLine3.Append(polyLines[1]);
        polyLine3.ReverseArray();
        for (int i = 0; i < polyLine3.Size; i++)
          polyLine3[i] = polyLine3[i].Radial;
        polylines3.Add(polyLine3);
        var orientations3 = new IwTArray<IwOrientationType>();
        orientations3.Add(IwOrientationType.SameOrientation);
        orientations3.Add(IwOrientationType.OppositeOrientation);
        if (polylines3[0].Size != polylines3[1].Size)
        {
          IwAssert.Message("*****Problem in CreateSurfaceForFiveSidedPatch*****");
          return null;
        }
        var secondSurface = CreateSurfaceFromPolyLines(polylines3, orientations3, 0.000000000001);
        secondSurface.CreateIsoParametricCurve(IwSrfParamType.UDirection, 0.0, 1e-12, out var crossCurveSecond);
        polyLine3.Dispose();
        var aBSplineCurves = new IwTArray<IwBSplineCurve>();
        var driveCurve = new IwTArray<IwBSplineCurve>();
        // Scratch point column for FillCurve. Each curve takes edge count + 3 points, so 35 rows
        // allow lines of up to 32 edges.
        var secondSurfaceEdges = new IwVector3d[35, 1];
        int originalCount = polyLines.Size;
        // Builds one curve per traced line, then the trim curve from side 0 reversed and added
        // twice, and finally a copy of the first line's curve in front. curvesSize counts all of
        // these, polyLines.Size + 3, so the two iso curves then sit at indices curvesSize and
        // curvesSize + 1.
        for (int k = 0; k < originalCount; k++)
        {
          var crossLine = polyLines[k];
          FillCurve(secondSurfaceEdges, crossLine);
          aBSplineCurves.Add(BuildCurve(secondSurfaceEdges, crossLine.Size + 3));
        }
        // Computing trimcurve
        FillCurve(secondSurfaceEdges, startUcurve);
        var trim = BuildCurve(secondSurfaceEdges, startUcurve.Size + 3);
        trim.ReverseParameterization();
        aBSplineCurves.Add(trim);
        aBSplineCurves.Add(new IwBSplineCurve(trim));
        aBSplineCurves.InsertAt(0, new IwBSplineCurve(aBSplineCurves.FirstElement));
        int curvesSize = aBSplineCurves.Size;
        //Add the missing curves to complete the set.
        aBSplineCurves.Add(crossCurveFirst as IwBSplineCurve);
        aBSplineCurves.Add(crossCurveSecond as IwBSplineCurve);
        // All curves are refitted with one shared count of control points, so their polygons can
        // form the rows of a single grid.
        int numCPTS = 5;
        if (aBSplineCurves.Size > 0)
        {
          //---------------------------
          // Converting to Bezier Curves
          //---------------------------
          double projectTol = 0.00025;
          bool fooBar = false;
          // First numCPTS is chosen from the two iso curves alone. While either misses 0.00025,
          // the count grows by half when the error is over ten times that (5 to 7) and otherwise
          // by 1 + n/10 (5 to 6). Growth stops once numCPTS reaches 100, and the last value is
          // accepted.
          while (!fooBar)
          {
            fooBar = true;
            for (int k = curvesSize; k < curvesSize + 2; k++)
            {
              var approximatingBSpline = ApproximateCurve(aBSplineCurves[k], numCPTS, 1.0, out double maxEr);
              approximatingBSpline.Dispose();
              if (maxEr > projectTol && numCPTS < 100)
              {
                if (maxEr > 10 * projectTol)
                  numCPTS += numCPTS / 2;
                else
                  numCPTS += 1 + numCPTS / 10;
                fooBar = false;
                break;
              }
            }
          }//while (!fooBar)
          fooBar = false;
          // Then every curve must fit. Curves below curvesSize may miss by 100 times more (0.025),
          // the two iso curves only by 0.00025. A miss sets numCPTS to 2n - 1 (5, 9, 17, ...),
          // discards all fits so far and starts over. At 100 or more the current fits are kept.
          while (!fooBar)
          {
            fooBar = true;
            for (int k = 0; k < curvesSize + 2; k++)
            {
              double maxErr = 1.0;
              double projCoeff = 1.0;

              if (k < curvesSize)//For Internal curves, it is better to project than interpolate
                projCoeff *= 100;

              var approxResult = ApproximateCurve(aBSplineCurves[k], numCPTS, maxErr, out double maxDist);
              driveCurve.Add(approxResult);
              if (maxDist > projectTol * projCoeff && numCPTS < 100)
              {
                numCPTS += numCPTS - 1;
                driveCurve.DisposeContents();
                driveCurve.ReSet();
                fooBar = false;
                break;
              }
            }
          }//while (!fooBar)
          // The Bezier pG curves are computed
          var pG = new IwVector3d[curvesSize, numCPTS];
          // Row k of pG is the control polygon of the fit for curve k, so rows run across the
          // curves and columns run along them.
          var barBar = new IwTArray<IwVector3d>();
          for (int k = 0; k < curvesSize; k++)
          {
            driveCurve[k].GetControlPolygon(barBar);
            for (int l = 0; l < numCPTS; l++)
              pG[k, l] = barBar[l];
          }
          // The source curves, iso curves included, are disposed here; only the fitted drive
          // curves are used from now on. The clamp that follows works across the curves only and
          // leaves each curve's own ends as fitted.
          aBSplineCurves.DisposeContents();
          
          //Clamping all the boundaries
          ClampKnots(pG, curvesSize, numCPTS, false);// Should not clamp U. U corresponds to curvature graph x. 
          
          //Making T symmetrical

          var xGeate = driveCurve[driveCurve.Size - 2];
          var fooBer = new IwTArray<IwVector3d>();
          xGeate.GetControlPolygon(fooBer);
          fooBer.ReverseArray();
          for (int k = 0; k < numCPTS; k++)
          {
            pG[curvesSize - 1, k] = fooBer[k];
          }
          var rightEnder = driveCurve.LastElement;
          var fooBeta = new IwTArray<IwVector3d>();
          rightEnder.GetControlPolygon(fooBeta);
          for (int k = 0; k < numCPTS; k++)
          {
            pG[0, k] = fooBeta[k];
          }
          // Got the poles.. times to build surface.
          driveCurve.DisposeContents();
          // Built without automatic knot removal. Knots are removed below only where both v
          // boundary curves allow it.
          var resultInner = BuildSurface(pG, curvesSize, numCPTS, 9.999999999999999e-05, false);

          // Split surface
          var uvDomain = resultInner.NaturalUVDomain;
          // Takes the boundary curves at the minimum and maximum v. Each u knot that can be
          // removed from both within the tolerance is removed once from the surface.
          resultInner.CreateIsoParametricCurve(IwSrfParamType.VDirection, uvDomain.Min.y, 0.000001, out var divider1);
          resultInner.CreateIsoParametricCurve(IwSrfParamType.VDirection, uvDomain.Max.y, 0.000001, out var divider2);
          var div1 = divider1 as IwBSplineCurve;
          var div2 = divider2 as IwBSplineCurve;

          // there are multiple knots at the vertex of the I, this code removes them.
          var removableKnots1 = FindRemovableKnots(div1, 9.999999999999999e-05);
          var removableKnots2 = FindRemovableKnots(div2, 9.999999999999999e-05);
          var commonKnots = new IwTArray<double>();
          removableKnots1.FindCommonElements(removableKnots2, commonKnots);
          for (int i = 0; i < commonKnots.Size; i++)
            resultInner.RemoveOneKnot(commonKnots[i], 1, IwSrfParamType.UDirection, -1.0, out int _);

          return resultInner;
        }
        return null;
      }
      catch
      {
        // Any exception yields null, which CreatePreciseSurfaces stores as a missing surface.
        return null;
      }
    }

    /// <summary>
    /// This makes a proper subdivision of knots so that all knots from the original
    /// knot vectors are in the new knot vector.
    /// </summary>
    internal IwTArray<double> CreateKnotRemovalHiearchy(IwTArray<double> originalKnots)
    {
      // Lists candidate knots level by level: every second inner knot, then every fourth, then
      // every eighth, with later levels added only for longer knot lists. For nine knots k0 to k8
      // it returns k1, k3, k5, k7, then k2, k6, because nine is over 7 but not over 13. Four or
      // fewer knots give an empty list. The levels never share an index.
      var hiearchy = new IwTArray<double>();
      if (originalKnots.Size <= 4)
        return hiearchy;
      for (int i = 1; i < originalKnots.Size - 1; i += 2)
        hiearchy.Add(originalKnots[i]);
      if (originalKnots.Size <= 7)
        return hiearchy;
      for (int i = 2; i < originalKnots.Size - 1; i += 4)
        hiearchy.Add(originalKnots[i]);
      if (originalKnots.Size <= 13)
        return hiearchy;
      for (int i = 4; i < originalKnots.Size - 1; i += 8)
        hiearchy.Add(originalKnots[i]);
      return hiearchy;
    }

    internal IwTArray<double> FindRemovableKnots(IwBSplineCurve curve, double tolerance)
    {
      // Tries the candidates in that order on a separate curve built from the input, with a
      // removal tolerance of 1e-06, and records each knot whose removal affected control points.
      // Removals accumulate, so later candidates are tested against an already reduced curve.
      var matches = new IwTArray<double>();
      var centerN = new IwTArray<double>();
            curve.GetKnots(centerN);
      var subdividedCurve = new IwBSplineCurve(curve);
      foreach (var k in CreateKnotRemovalHiearchy(centerN))
      {
        subdividedCurve.RemoveOneKnot(k, 1, 1e-06, out var numAffectedCPTS);
        if (numAffectedCPTS > 0)
        {
          matches.Add(k);
        }
      }
      return matches;
    }

    internal IwBSplineSurface CreateTriInsideQuadsSurface(IwMTNCompositeFace cf)
    {
      // A wrong shape type asserts, but processing continues.
      if (cf.ShapeType != IwMTNFaceShapeType.TriangleInsideQuads)
        IwAssert.Fails();
      var fooFaces = new IwTArray<IwPolyFace>();
      cf.GetOriginalFaces(fooFaces);
      var compEdges = cf.CompositeEdges;

      // Expects exactly 31 faces; any other count asserts, but the build continues.
      if (fooFaces.Size != 31)
      {
        IwAssert.Fails();
      }
      var junk = new IwVector3d[9, 1];
      var curSixSidedPatchEdges = compEdges[0].GetPolyEdges();
      var otherHalfSixSidedPatch1 = new IwTArray<IwPolyEdge>();
      var otherHalfSixSidedPatch2 = new IwTArray<IwPolyEdge>();
      var otherHalfSixSidedPatch3 = new IwTArray<IwPolyEdge>();

      // From each edge of side 0, three parallel edge rows are collected: the edge opposite it in
      // the neighbouring face, the radial of the edge opposite it in its own face, and the same
      // one ring further on. Side 2 yields four rows in the same way.
      foreach (var edge in curSixSidedPatchEdges)
      {
        var ctrlEdge1 = edge.Radial.CCWPolyEdge.CCWPolyEdge;
        otherHalfSixSidedPatch1.Add(ctrlEdge1);
        var ctrlEdge2 = edge.CCWPolyEdge.CCWPolyEdge.Radial;
        otherHalfSixSidedPatch2.Add(ctrlEdge2);
        var ctrlEdge3 = ctrlEdge2.CCWPolyEdge.CCWPolyEdge.Radial;
        otherHalfSixSidedPatch3.Add(ctrlEdge3);
      }
      var fiveSidedPatchEdges = compEdges[2].GetPolyEdges();
      var trikeFaceEdge1 = new IwTArray<IwPolyEdge>();
      var trikeFaceEdge2 = new IwTArray<IwPolyEdge>();
      var trikeFaceEdge3 = new IwTArray<IwPolyEdge>();
      var trikeFaceEdge4 = new IwTArray<IwPolyEdge>();
      foreach (var edge in fiveSidedPatchEdges)
      {
        var ctrlEdge1 = edge.Radial.CCWPolyEdge.CCWPolyEdge;
        trikeFaceEdge1.Add(ctrlEdge1);
        var ctrlEdge2 = edge.CCWPolyEdge.CCWPolyEdge.Radial;
        trikeFaceEdge2.Add(ctrlEdge2);
        var ctrlEdge3 = ctrlEdge2.CCWPolyEdge.CCWPolyEdge.Radial;
        trikeFaceEdge3.Add(ctrlEdge3);
        var ctrlEdge4 = ctrlEdge3.CCWPolyEdge.CCWPolyEdge.Radial;
        trikeFaceEdge4.Add(ctrlEdge4);
      }

      // A 5 by 4 net of mesh points and their average vertex normals. In columns 0 and 1 only rows
      // 0, 2 and 4 come from the mesh, 16 points in all. Rows 1 and 3 of those columns are filled
      // later as midpoints.
      var controlPoints = new IwVector3d[5, 4];
      var averageNormalVectors = new IwVector3d[5, 4];
      controlPoints[4, 0] = otherHalfSixSidedPatch2[1].StartPoint;
      controlPoints[2, 0] = otherHalfSixSidedPatch2[1].EndPoint;
      controlPoints[0, 0] = otherHalfSixSidedPatch2[2].EndPoint;

      controlPoints[4, 1] = otherHalfSixSidedPatch3[1].StartPoint;
      controlPoints[2, 1] = otherHalfSixSidedPatch3[1].EndPoint;
      controlPoints[0, 1] = otherHalfSixSidedPatch3[2].EndPoint;

      controlPoints[0, 2] = trikeFaceEdge4[1].StartPoint;
      controlPoints[1, 2] = trikeFaceEdge4[1].EndPoint;
      controlPoints[2, 2] = trikeFaceEdge4[2].EndPoint;
      controlPoints[3, 2] = trikeFaceEdge4[3].EndPoint;
      controlPoints[4, 2] = trikeFaceEdge4[4].EndPoint;

      controlPoints[0, 3] = trikeFaceEdge3[1].StartPoint;
      controlPoints[1, 3] = trikeFaceEdge3[1].EndPoint;
      controlPoints[2, 3] = trikeFaceEdge3[2].EndPoint;
      controlPoints[3, 3] = trikeFaceEdge3[3].EndPoint;
      controlPoints[4, 3] = trikeFaceEdge3[4].EndPoint;


      averageNormalVectors[4, 0] = otherHalfSixSidedPatch2[1].StartVertex.ComputeAverageNormal(true);
      averageNormalVectors[2, 0] = otherHalfSixSidedPatch2[1].EndVertex.ComputeAverageNormal(true);
      averageNormalVectors[0, 0] = otherHalfSixSidedPatch2[2].EndVertex.ComputeAverageNormal(true);

      averageNormalVectors[4, 1] = otherHalfSixSidedPatch3[1].StartVertex.ComputeAverageNormal(true);
      averageNormalVectors[2, 1] = otherHalfSixSidedPatch3[1].EndVertex.ComputeAverageNormal(true);
      averageNormalVectors[0, 1] = otherHalfSixSidedPatch3[2].EndVertex.ComputeAverageNormal(true);

      averageNormalVectors[0, 2] = trikeFaceEdge4[1].StartVertex.ComputeAverageNormal(true);
      averageNormalVectors[1, 2] = trikeFaceEdge4[1].EndVertex.ComputeAverageNormal(true);
      averageNormalVectors[2, 2] = trikeFaceEdge4[2].EndVertex.ComputeAverageNormal(true);
      averageNormalVectors[3, 2] = trikeFaceEdge4[3].EndVertex.ComputeAverageNormal(true);
      averageNormalVectors[4, 2] = trikeFaceEdge4[4].EndVertex.ComputeAverageNormal(true);

      averageNormalVectors[0, 3] = trikeFaceEdge3[1].StartVertex.ComputeAverageNormal(true);
      averageNormalVectors[1, 3] = trikeFaceEdge3[1].EndVertex.ComputeAverageNormal(true);
      averageNormalVectors[2, 3] = trikeFaceEdge3[2].EndVertex.ComputeAverageNormal(true);
      averageNormalVectors[3, 3] = trikeFaceEdge3[3].EndVertex.ComputeAverageNormal(true);
      averageNormalVectors[4, 3] = trikeFaceEdge3[4].EndVertex.ComputeAverageNormal(true);
      
      // Now use that info.
      var patchSizeTolerance = (controlPoints[0, 3].DistanceBetween(controlPoints[2, 3]) + controlPoints[2, 3].DistanceBetween(controlPoints[4, 3])) / 100.0;
      // The fitting tolerance is one hundredth of the polyline length along column 3 through rows
      // 0, 2 and 4; spans of 4 and 6 give 0.1. Only points of nonzero length, with their normals,
      // go into the fit.
      var controlGrid = new IwTArray<IwVector3d>();
      var normalsGrid = new IwTArray<IwVector3d>();
      for (int i = 0; i < 5; i++)
      {
        for (int k = 0; k < 4; k++)
        {
          if (controlPoints[i, k].Length() > 0)
          {
            controlGrid.Add(controlPoints[i, k]);
            normalsGrid.Add(averageNormalVectors[i, k]);
          }
        }
      }
      double oneAngleDeg = 1.0;
      // The fitted surface serves only as a target for projection; the patch itself is built from
      // curves below.
      var fooSurface = IwSurfaceFitting.CreateFittedSurfaceFromPointsAndNormals(controlGrid, normalsGrid, 6, zeroAngleDeg, patchSizeTolerance, 0.01,
        oneAngleDeg, true, true, out _);

      // Rows 1 and 3 of columns 0 and 1 become midpoints of their u neighbours before smoothing,
      // because the averaging reads them.
      controlPoints[3, 0] = (controlPoints[4, 0] + controlPoints[2, 0]) / 2.0;
      controlPoints[1, 0] = (controlPoints[0, 0] + controlPoints[2, 0]) / 2.0;
      controlPoints[3, 1] = (controlPoints[4, 1] + controlPoints[2, 1]) / 2.0;
      controlPoints[1, 1] = (controlPoints[0, 1] + controlPoints[2, 1]) / 2.0;
      var uPointsToAverage = new IwTArray<int>();
      var vPointsToAverage = new IwTArray<int>();
      // Four inner points, (2,1), (1,2), (2,2) and (3,2), are smoothed and snapped onto the fitted
      // surface.
      uPointsToAverage.Add(2); vPointsToAverage.Add(1);
      uPointsToAverage.Add(1); vPointsToAverage.Add(2);
      uPointsToAverage.Add(2); vPointsToAverage.Add(2);
      uPointsToAverage.Add(3); vPointsToAverage.Add(2);
      AverageGridOnSurface(controlPoints, uPointsToAverage, vPointsToAverage, 5, 5, fooSurface);
      //we need to snap edges to the fixed control point.
      otherHalfSixSidedPatch3[1].EndVertex.Point = controlPoints[2, 1];
      // These assignments move mesh vertices to the smoothed points, which changes the shared
      // mesh. The curves filled next from these edges then pass through the new positions.
      trikeFaceEdge4[1].EndVertex.Point = controlPoints[1, 2];
      trikeFaceEdge4[2].EndVertex.Point = controlPoints[2, 2];
      trikeFaceEdge4[3].EndVertex.Point = controlPoints[3, 2];

      // Nine curves: the four rows from side 0 take 7 points and the five from side 2 take 9,
      // which is FillCurve's edge count + 3 for lines of four and six edges. All of them reuse the
      // 9-row junk column.
      var splitSurfaceArray = new IwBSplineCurve[9];
      FillCurve(junk, otherHalfSixSidedPatch1);
      splitSurfaceArray[0] = BuildCurve(junk, 7);
      FillCurve(junk, curSixSidedPatchEdges);
      splitSurfaceArray[1] = BuildCurve(junk, 7);
      FillCurve(junk, otherHalfSixSidedPatch2);
      splitSurfaceArray[2] = BuildCurve(junk, 7);
      FillCurve(junk, otherHalfSixSidedPatch3);
      splitSurfaceArray[3] = BuildCurve(junk, 7);
      FillCurve(junk, trikeFaceEdge4);
      splitSurfaceArray[4] = BuildCurve(junk, 9);
      FillCurve(junk, trikeFaceEdge3);
      splitSurfaceArray[5] = BuildCurve(junk, 9);
      FillCurve(junk, trikeFaceEdge2);
      splitSurfaceArray[6] = BuildCurve(junk, 9);
      FillCurve(junk, fiveSidedPatchEdges);
      splitSurfaceArray[7] = BuildCurve(junk, 9);
      FillCurve(junk, trikeFaceEdge1);
      splitSurfaceArray[8] = BuildCurve(junk, 9);
      var bezierArray = new IwBSplineCurve[9];
      // Each curve is refitted with 15 control points. Curves 3, 4 and 5 use arc-length parameters
      // (weight 1.0); the others keep their own parameters (weight 0.0).
      for (int i = 0; i < 9; i++)
      {
        double err;
        double fooTol = 1.0;
        if (i > 5 || i < 3)
          fooTol = 0.0;
        bezierArray[i] = ApproximateCurve(splitSurfaceArray[i], 15, fooTol, out err);
      }
      var lulz = new IwVector3d[9, 15];
      var funTime = new IwTArray<IwVector3d>();
      // Polygons of curves 4 to 8 are stored reversed. The net is then clamped across the curves
      // only and built with knot removal at 1e-4.
      for (int i = 0; i < 9; i++)
      {
        bezierArray[i].GetControlPolygon(funTime);
        if (i >= 4)
          funTime.ReverseArray();
        for (int k = 0; k < 15; k++)
          lulz[i, k] = funTime[k];
      }
      ClampKnots(lulz, 9, 15, false, true);
      var result = BuildSurface(lulz, 9, 15, 9.999999999999999e-05, true);
      return result;
    }

    internal IwBSplineCurve ApproximateCurve(IwCurve curve, int numPoints, double arcLengWeight, out double maxDistance)
    {
      // Samples the curve at 1001 evenly spaced parameters and fits a curve with numPoints control
      // points through the samples. maxDistance returns the largest deviation measured afterwards.
      var naturalInterval = curve.NaturalInterval;
      var sourcePoints = new IwTArray<IwVector3d>();
      var parameters = new IwTArray<double>();
      var arcLength = new IwTArray<double>();
      double totLength = 0.0;
      IwVector3d prevPoint = IwVector3d.Zero;
      int numSegments = 1000;
      for (int i = 0; i <= numSegments; i++)//get tons of points
      {
        var currentAlpha = i * 1.0 / numSegments;
        curve.EvaluatePoint(naturalInterval.Evaluate(currentAlpha), out IwVector3d pt);
        sourcePoints.Add(pt);
        // Cumulative chord length is recorded only when arc length is weighted.
        if (arcLengWeight > 0)
        {
          if (i > 0)
          {
            totLength += pt.DistanceBetween(prevPoint);
          }
          arcLength.Add(totLength);
        }
        parameters.Add(currentAlpha);
        prevPoint = pt;
      }
      double recLength = totLength;
      // Each sample's parameter becomes (1 - w)t + ws, where t is its uniform fraction and s its
      // fraction of chord length; with w = 0.5, t = 0.5 and s = 0.3 it is 0.4. w = 1 spaces the
      // parameters by arc length. With w of 0 or less this step is skipped and the parameters stay
      // uniform.
      if (arcLengWeight > 0)// reparameterize the curve equally along the arc length as well
      {
        for (int i = 0; i < arcLength.Size; i++)
        {
          arcLength[i] /= recLength;
          parameters[i] = (1.0 - arcLengWeight) * parameters[i] + arcLengWeight * arcLength[i];
        }
      }
      IwBSplineCurve.CreateApproximatingCurve(numPoints, IwCurveParameterizationType.Uniform, 3, 3, sourcePoints,
        parameters, null, null, out var approximatingCurve, false);
      // check the error.
      var knotInterval = approximatingCurve.NaturalInterval;
      // Checks the error at 2 * numPoints + 1 evenly spaced source points. Each point is dropped
      // onto the fit near the matching parameter, with an unseeded search as fallback, and the
      // largest distance found is kept. Points that are never found do not count.
      maxDistance = 0.0;
      for (int i = 0; i <= 2 * numPoints; i++)
      {
        var gah = i * 1.0 / (2 * numPoints);
        var lun = naturalInterval.Evaluate(gah);
        curve.EvaluatePoint(lun, out IwVector3d testA);
        approximatingCurve.DropPoint(knotInterval, testA, null, 1000,
          knotInterval.Evaluate(gah),
          out bool foundIt2, out double _, out double dist2);
        if (!foundIt2)
          approximatingCurve.DropPoint(testA, 1000, out foundIt2, out double _, out dist2);
        if (foundIt2 && dist2 > maxDistance)
          maxDistance = dist2;
      }
      return approximatingCurve;
    }

    /// <summary>
    /// Subdivide a given set of knots.
    /// Returns the midpoints of consecutive knots, so the new set
    /// has N-1 knots when the old set has N.
    /// </summary>
    internal IwTArray<double> SubdivideKnots(IwTArray<double> oldKnots)
    {
      // Knots 0, 1, 3 give 0.5 and 2. Fewer than two knots give an empty list.
      var newKnots = new IwTArray<double>();
      for (int i = 1; i < oldKnots.Size; i++)
        newKnots.Add((oldKnots[i - 1] + oldKnots[i]) / 2.0);
      return newKnots;
    }

    /// <summary>
    /// This function looks for four-sided subD composite faces that are neighbors on
    /// composite edges and merges them together, by deleting the composite edges.
    /// </summary>
    internal void MergeSquareSubDFacesWithSharedCompositeEdgePrecise()
    {
      // Repeats full passes over the composite edges until a pass deletes nothing. An edge is
      // merged away only if both sides have unfrozen composite faces of the same material and
      // visibility, and its end vertices have recorded valence 4 and are not corners. Any boundary
      // end must have valence 3 and no crease of 100. Both faces must have exactly four sides, and
      // the sides next to the edge must not also border the other face.
      var extraEdges = new IwTArray<IwMTNCompositeEdge>();
      var origOrientedEdges = new IwTArray<IwMTNCompositeEdge>();
      var newCompFaces = new IwTArray<IwMTNCompositeFace>();
      bool keepGo = false;
      while (!keepGo)
      {
        GetCompositeEdges(extraEdges);
        keepGo = true;
        foreach (var edge in extraEdges)
        {
          if (edge.IsDisposed || edge.GetMyPolyEdgeCount() == 0)
            continue;
          IwMTNCompositeEdge radialCompositeEdge;
          if ((radialCompositeEdge = edge.GetRadialCompositeEdge()) is null)
            continue;
          if (edge.GetCompositeFace() == null || radialCompositeEdge.GetCompositeFace() == null)
            continue;// We have a zipper edge between subD faces, and facets
          if (edge.GetCompositeFace().Frozen || radialCompositeEdge.GetCompositeFace().Frozen)
            continue;
          if (edge.GetFirstPolyEdge().PolyFace.MaterialID != radialCompositeEdge.GetFirstPolyEdge().PolyFace.MaterialID)
            continue;
          if (edge.GetFirstPolyEdge().PolyFace.IsVisible != radialCompositeEdge.GetFirstPolyEdge().PolyFace.IsVisible)
            continue;
          var startVertex = edge.GetFirstPolyEdge().StartVertex;
          var endVertex = edge.GetLastPolyEdge().EndVertex;          
          var start_valence = ExtensionMethodsMeshToNurbs.Attr(startVertex).valence;
          var end_valence = ExtensionMethodsMeshToNurbs.Attr(endVertex).valence;
          if (start_valence != 4 || end_valence != 4) continue;
          if (startVertex.IsSubDCorner) continue;
          if (endVertex.IsSubDCorner) continue;
          if (startVertex.IsLaminaVertex() &&
            (startVertex.ComputeValence() != 3 ||
            (startVertex.IsSubDCrease(out double sc) && sc == 100)))
            continue;
          if (endVertex.IsLaminaVertex() &&
            (endVertex.ComputeValence() != 3 ||
            (endVertex.IsSubDCrease(out double ec) && ec == 100)))
            continue;

          // We are a square patch. good.
          var polygons = new IwTArray<IwPolyFace>();
          IwMTNCompositeFace face1 = edge.GetCompositeFace();
          polygons.Append(face1.FacesOfComposite);
          face1.GetOrderdCompositeEdges(origOrientedEdges);
          if (origOrientedEdges.Size != 4)
            continue;
          var correspondingPolys = new IwTArray<IwPolyFace>();
          IwMTNCompositeFace face2 = radialCompositeEdge.GetCompositeFace();
          correspondingPolys.Append(face2.FacesOfComposite);
          face2.GetOrderdCompositeEdges(origOrientedEdges);
          if (origOrientedEdges.Size != 4)
            continue;
          if (edge.GetCCWCompositeEdge() == null) continue;
          var radialOfStart = edge.GetCCWCompositeEdge().GetRadialCompositeEdge();
          if (radialOfStart is not null && radialOfStart.GetCompositeFace() == face2) continue;
          if (edge.GetCWCompositeEdge() == null)
            continue;
          var radialOfEnd = edge.GetCWCompositeEdge().GetRadialCompositeEdge();
          if (radialOfEnd is not null && radialOfEnd.GetCompositeFace() == face2) continue;


          // After the deletion, the merged face must have four sides, with equal edge counts on
          // opposite sides; otherwise the merge is undone.
          DeleteSharedCompositeEdge(edge, out var finallyDidWeDelete, out var delFace);
          bool error = false;
          if (delFace.CompositeEdges.Size > 4 || delFace.CompositeEdges.Size < 4)
            error = true;
          else if (delFace.CompositeEdges.Size == 4)// check valences
          {
            if (delFace.CompositeEdges[0].m_edgeList.Size != delFace.CompositeEdges[2].m_edgeList.Size)
              error = true;
            if (delFace.CompositeEdges[1].m_edgeList.Size != delFace.CompositeEdges[3].m_edgeList.Size)
              error = true;
          }
          // Undo: the merged face takes back the first face's polygons and a new composite takes
          // the second's. Both are rebuilt as quad patches and frozen, so later passes skip edges
          // on them, and they are unfrozen after the loop. finallyDidWeDelete is cleared so that
          // an undone merge does not force another pass.
          if (error)// violation
          {
            finallyDidWeDelete = false;
            delFace.ClearAllFacesOfComposite();
            delFace.AddFacesToComposite(polygons);
            delFace.ShapeType = IwMTNFaceShapeType.Quadpatch;
            var craycray = new IwMTNCompositeFace(delFace.MeshToNurbs);
            craycray.AddFacesToComposite(correspondingPolys);
            craycray.ShapeType = IwMTNFaceShapeType.Quadpatch;
            delFace.RebuildCompositeEdges(true, false);
            craycray.RebuildCompositeEdges(true, false);
            craycray.Frozen = true;
            delFace.Frozen = true;
            newCompFaces.Add(craycray);
            newCompFaces.Add(delFace);
          }
          else // the facets of composite face share similar composite face edges.
            delFace.ShapeType = IwMTNFaceShapeType.Quadpatch;// Make it a patch.

          // A real merge changes the edge set, so another pass runs.
          if (finallyDidWeDelete)
            keepGo = false;
        }
      }//while( keepGo )
      foreach (var compFace in newCompFaces)
        compFace.Frozen = false;
    }


    internal void CreateTransitionCompositeFacesFor5Sided()
    {
      // Groups faces with a MaterialID strictly between 10000 and 1000000 into connected regions
      // of equal material and visibility, using a depth-first fill that marks faces as soon as
      // they are queued. A region whose face count falls in the accepted ranges becomes a frozen
      // five-sided composite. That composite is disposed unless it has four sides and every face
      // of its one-ring expansion has four edges.
      var polys = OrigMesh.GetPolyFaces();
      var allOriginalFaces = new System.Collections.Generic.HashSet<IwPolyFace>();
      var connectedFaces = new IwTArray<IwPolyFace>();
      var fooPolys = new IwTArray<IwPolyFace>();
      var hmmmmmmmmmph = new IwTArray<IwPolyFace>();
      foreach (var face in polys)
      {
        if (allOriginalFaces.Contains(face))
          continue;
        allOriginalFaces.Add(face);
        // Every face is marked before the material test, so each region is seeded once.
        if (face.MaterialID <= 10000 || face.MaterialID >= 1000000) continue;
        fooPolys.Add(face);
        // Collect all the faces
        hmmmmmmmmmph.ReSet();
        while (fooPolys.Size > 0)
        {
          var bar = fooPolys.LastElement;
          fooPolys.RemoveLast();
          hmmmmmmmmmph.Add(bar);
          bar.GetAdjacentPolyFaces(true, 0.0, connectedFaces, allOriginalFaces);
          foreach (var foo in connectedFaces)
          {
            if (foo.MaterialID == face.MaterialID &&
                foo.IsVisible == face.IsVisible)
            {
              fooPolys.Add(foo);
              allOriginalFaces.Add(foo);
            }
          }
        }
        int transitionAmount = -1;
        int numFacesOfComposite = hmmmmmmmmmph.Size;
        if (numFacesOfComposite >= 3 && numFacesOfComposite <= 10)
          transitionAmount = 0;
        else if (numFacesOfComposite >= 13 && numFacesOfComposite <= 41)
          transitionAmount = 1;
        else if (numFacesOfComposite >= 52 && numFacesOfComposite <= 164)
          transitionAmount = 2;
        else if (numFacesOfComposite >= 208 && numFacesOfComposite <= 656)
          transitionAmount = 3;
        else if (numFacesOfComposite >= 832 && numFacesOfComposite <= 2624)
          transitionAmount = 4;
        else
          transitionAmount = -1;
        if (transitionAmount >= 0)
        {
          var testForFiveSided = new IwMTNCompositeFace(this);
          testForFiveSided.ShapeType = IwMTNFaceShapeType.FiveSidedpatch;
          testForFiveSided.AddFacesToComposite(hmmmmmmmmmph);
          testForFiveSided.RebuildCompositeEdges(true, false);
          if (testForFiveSided.CompositeEdges.Size != 4)
          {
            testForFiveSided.Dispose();
            continue;
          }
          // rotate the composite edge array so that always begins with
          // the least amount of edges
          int min = 99999999;
          // Picks the first side with the fewest poly edges, with ties keeping the earliest;
          // RotateArray then brings it to index 0.
          int index = 0;
          for (int i = 0; i < testForFiveSided.CompositeEdges.Size; i++)
          {
            var cur = testForFiveSided.CompositeEdges[i];
            if (cur.GetMyPolyEdgeCount() < min)
            {
              min = cur.GetMyPolyEdgeCount();
              index = i;
            }
          }
          if (index > 0) testForFiveSided.CompositeEdges.RotateArray(index);
          // Frozen composites are skipped by MergeSquareSubDFacesWithSharedCompositeEdgePrecise.
          testForFiveSided.Frozen = true;
          var ExpandedPolygonFaceGroup = IwPolyBrep.RingExpandFaceGroup(OrigMesh, hmmmmmmmmmph, 1);
          foreach (var poly in ExpandedPolygonFaceGroup)
            if (poly.GetNumberOfPolyEdges() != 4)
            {
              testForFiveSided.Dispose();
              break;
            }
        }
      }
    }

    internal void FixCFWithNoSurface(SymmetryDescription sym)
    {
      // Composites that have a surface are frozen, so the merge below leaves them alone. Those
      // without one are disposed, and each of their faces becomes its own unfrozen composite. The
      // composites are then rebuilt, merged into larger quads where the merge rules allow, and
      // given surfaces again.
      var composites = GetCompositeFaces();
      var origFaces = new IwTArray<IwPolyFace>();
      var notGoodComp = new IwTArray<IwMTNCompositeFace>();
      for (int i = 0; i < composites.Size; i++)
      {
        var foo = composites[i];
        if (foo.Surface == null)
        {
          notGoodComp.Add(foo);
          foreach (var bar in foo.FacesOfComposite)
            origFaces.Add(bar);
        }
        else
          foo.Frozen = true;
      }

      foreach (var aFooComposite in notGoodComp)
        aFooComposite.Dispose(); // remove them

      var facesToAdd = new IwTArray<IwPolyFace>();
      foreach (var aOrigFoo in origFaces) //make new patches for them.
      {
        var foo = new IwMTNCompositeFace(this);
        facesToAdd.ReSet();
        facesToAdd.Add(aOrigFoo);
        foo.AddFacesToComposite(facesToAdd);
        foo.Frozen = false;
      }
      BuildOrUpdateComposites(-1, true, false);
      MergeSquareSubDFacesWithSharedCompositeEdgePrecise();
      CreatePreciseSurfaces(sym);// now we will have some better composites.
    }
    /// <summary>
    /// The exact sequence of events for surface making and tangency.
    /// </summary>
    internal void ConvertOrganicSubDMeshToBrepPrecise(out IwBrep resultingBrep)
    {
      var mesh = SubdividedPolyBrepInput;
      // An edge is flagged as on a symmetry plane only when both of its vertices are. The boundary
      // mirroring in CreateSurfaceFromPolyLines reads these edge flags.
      foreach (var aFooEdge in mesh.GetPolyEdges())
      {
        if (aFooEdge.StartVertex.IsOnSymmetryZPlane && aFooEdge.EndVertex.IsOnSymmetryZPlane)
          aFooEdge.IsOnSymmetryZPlane = true;
        if (aFooEdge.StartVertex.IsOnSymmetryXPlane && aFooEdge.EndVertex.IsOnSymmetryXPlane)
          aFooEdge.IsOnSymmetryXPlane = true;
        if (aFooEdge.StartVertex.IsOnSymmetryYPlane && aFooEdge.EndVertex.IsOnSymmetryYPlane)
          aFooEdge.IsOnSymmetryYPlane = true;
      }

      var constrainedBrep = ConstrantBrep;

      resultingBrep = null;

      // A default progress printer is created when none was supplied.
      if (ProgressTracker is null)
      {
        ProgressTracker = new IwProgressPrinter();
        ProgressTracker.SetCurrentOuterTask("ConvertOrganicSubDMeshToBrep", 0, 100);
      }
      ProgressTracker.SetCurrentTask("SetUp", 0, 15);

      var sw = new HiPerfTimer();
      sw.Start();
      var box = new IwExtent3d();
      mesh.CalculateBoundingBox(ref box);
      double maxDim = box.DiagonalVector.Length();
      ProgressTracker.UpdateCurrentTaskPercentage(.05);
      // scale the mesh and constraint brep during calculations 
      double scale = 100.0 / maxDim;
      // The scale 100 / diagonal makes the bounding box diagonal 100; a diagonal of 250 gives 0.4.
      // center is the box center in scaled units. The final transform uses center / scale, the box
      // center in input units, together with the reciprocal scale to map the result back.
      var scaleVector = new IwVector3d(scale, scale, scale);
      var reciprocalScaleVector = new IwVector3d(1 / scale, 1 / scale, 1 / scale);
      var center = box.Evaluate(0.5, 0.5, 0.5);
      center *= scale;
      var anotherNegativeTransform = new IwAxis2Placement(-center);
      var anotherPositiveTransform = new IwAxis2Placement(center / scale);
      //
      // Apply the bounding box transformation.
      // We also update the scalar factors before doing this transformation.
      //
      var TimmyTheTransformer = anotherNegativeTransform;
      TimmyTheTransformer.Scale = scaleVector;
      var symm = Symmetry;
      // The symmetry plane is moved into the same working frame; without symmetry, a default
      // placement is stored instead. Symmetry is assigned back after the change.
      if (Symmetry.SymmetryType != IwSymmetryType.NoSymmetry)
      {
        symm.SymmetryPlane = Symmetry.SymmetryPlane.TransformAxis2PlacementWithScale(TimmyTheTransformer);
        Symmetry = symm;
      }
      else
      {
        symm.SymmetryPlane = new IwAxis2Placement(false);
        Symmetry = symm;
      }
      // The mesh, the finer mesh and the constraint brep enter the working frame together, so
      // their coordinates stay comparable.
      mesh.Transform(anotherNegativeTransform, scaleVector);
      if (FinerPolyBrep is not null)
        FinerPolyBrep.Transform(anotherNegativeTransform, scaleVector);
      if (constrainedBrep is not null)
        constrainedBrep.Transform(anotherNegativeTransform, scaleVector);
      ProgressTracker.UpdateCurrentTaskPercentage(zeroAngleDeg);
      resultingBrep = null;
      // These settings override earlier values for this run. MaxQuadExtensionAngleDeg is the angle
      // limit tested at the end of edge detection.
      NumFaceExpansionRings = 0;
      MaxEdgeAngleDeg = 180.0;
      MaxQuadExtensionAngleDeg = 30.0;

      TangentSurfaceAngleToleranceDeg = 1.0;
      //----------------------
      // Now all input geometry is scaled and centered about the origin,using uniform scaling.
      // Performing Analysis, and building composites.
      //----------------------
      var sgMtn = this;
      try
      {
        ProgressTracker.UpdateCurrentTaskPercentage(0.2);
        mesh.RemoveDegenerateFaces(15);
        sw.ShowAndReStart("RemoveDegenerateFaces");
        ProgressTracker.UpdateCurrentTaskPercentage(0.25);
        sw.ShowAndReStart("RemoveInvisibleEdges");

        // An empty mesh after degenerate face removal ends the run with a null brep. The finally
        // block still maps the constraint brep back.
        if (mesh.GetNumberPolyFaces() == 0)
        {
          resultingBrep = null;
          return;
        }
        sgMtn.SetupMesh(mesh);
        sw.ShowAndReStart("SetupMesh");
        ProgressTracker.UpdateCurrentTaskPercentage(0.5);
        //-------------------------------------------------------------
        // Doing Edge detection on the original polybrep to create
        // composite faces of expanded patches
        //-------------------------------------------------------------
        foreach (IwPolyEdge anEdge in mesh.GetPolyEdges())
          ExtensionMethodsMeshToNurbs.Attr(anEdge).IsSmooth = true;

        // Every edge was just marked smooth, so an IsSmooth of false later on means edge detection
        // made it a trim edge.
        sgMtn.ComputeVertexValences();
        ProgressTracker.UpdateCurrentTaskPercentage(0.7);
        sw.ShowAndReStart("ComputeVertexValences");
        HighValenceVertexRemovalMinEdgeCount = 10;
        sgMtn.FixupHighValenceVertices(HighValenceVertexRemovalMinEdgeCount, HighValenceVertexRemovalExpansionRings);
        sw.ShowAndReStart("FixupHighValenceVertices");
        ProgressTracker.UpdateCurrentTaskPercentage(1);

        // Five-sided composites are made before edge detection, so they already exist when
        // EdgeDetectionByValenceTracePrecise marks the edges between composites.
        CreateTransitionCompositeFacesFor5Sided();

        ProgressTracker.SetCurrentTask("Edge Detection", 30, 32);
        ProgressTracker.UpdateCurrentTaskPercentage(0.01);
        EdgeDetectionByValenceTracePrecise(0.0);
        ProgressTracker.UpdateCurrentTaskPercentage(1.0);
        sw.ShowAndReStart("EdgeDetectionByValenceTrace");
        // The order matters: composites are built from the detected edges, merged, and then given
        // surfaces. FixCFWithNoSurface retries only what CreatePreciseSurfaces could not build.
        sgMtn.BuildAllCompositeFaces();
        sgMtn.BuildOrUpdateComposites(-1, true, false);
        MergeSquareSubDFacesWithSharedCompositeEdgePrecise();
        sgMtn.FinalBrep = new IwBrep();
        sgMtn.FinalBrep.SetTolerance(0.001);
        //------------------------------------------------------
        // Creating the precise surfaces for every composite face
        // The snapping is done at this step and the 
        // irregular patches are also handled...
        //------------------------------------------------------
        var symDesc = Symmetry;
        CreatePreciseSurfaces(symDesc);
        FixCFWithNoSurface(symDesc);
        //----------------------
        // Drive surface smoothness on constraint surfaces here.
        // This needs to happen before doing any brep operations to be safe
        // -------------------
        if (sgMtn.ShouldFixTangencies)
          sgMtn.FixSurfaceTangenciesPrecise(sgMtn.FixedTangenciesRefinementLevel);
        //--------------------------------------------------
        // Create a Brep out of the Surface obtained by CreatePreciseSurfaces
        //--------------------------------------------------
        foreach (var compositeFace in GetCompositeFaces())
        {
          // Composites without a surface, and those whose first source face is invisible, get no
          // brep face.
          if (compositeFace.Surface is null)
            continue;
          IwFace face;
          var infoFace = new IwTArray<IwPolyFace>();
          compositeFace.GetOriginalFaces(infoFace);
          if (infoFace.Size > 0 && !infoFace[0].IsVisible)
            continue;
          sgMtn.FinalBrep.CreateFaceFromSurface(compositeFace.Surface, compositeFace.Surface.NaturalUVDomain, out face);
          if (face is not null)
          {
            face.MaterialID = infoFace[0].MaterialID;
            // When an analytic underlying surface exists, the face is switched to it. The face's
            // normal at the center of the B-spline's domain is compared with the underlying
            // surface's normal at the closest point. If they disagree, the underlying surface is
            // reversed in u, so the face keeps its orientation.
            if (compositeFace.UnderlyingPreciseSurface is not null)
            {
              //----------------------------------------
              // Here we are trying to make sure that 
              // the surface normal is consistent.
              //---------------------------------------
              var uv = face.Surface.NaturalUVDomain.Evaluate(.5, .5);
              face.Surface.EvaluatePoint(uv, out IwVector3d sP);
              face.Surface.EvaluateNormal(uv, true, true, out IwVector3d sN);
              compositeFace.UnderlyingPreciseSurface.ClosestPoint(sP, out bool exists, out double dist, out IwVector2d uvResult);

              if (!exists)
              {
                IwAssert.Fails();
              }
              else
              {
                compositeFace.UnderlyingPreciseSurface.EvaluateNormal(uvResult, true, true, out IwVector3d ancn);
                if (ancn.Dot(sN) < 0)
                  compositeFace.UnderlyingPreciseSurface.Reverse(IwSrfParamType.UDirection);
              }
              // The old parameter-space curves belong to the B-spline, so they are removed and
              // rebuilt for the face and for every piece split off at a seam.
              face.RemoveParameterSpaceCurves();
              face.Surface = compositeFace.UnderlyingPreciseSurface;
              face.UVDomain = face.Surface.NaturalUVDomain;
              compositeFace.UnderlyingPreciseSurface.SetSurfaceOwner(face);
              // Cleared so that from now on only the face owns the surface.
              compositeFace.UnderlyingPreciseSurface = null;
              var splitFace = new IwTArray<IwFace>();
              face.Brep.EditingEnabled = true;
              face.Brep.MakeComposites = true;
              face.Brep.SplitSurfaceAtSeam(face.Surface, false, splitFace, false, false);
              IwTrimmingTools.CreateUVTrimCurves(face);
              foreach (var face2 in splitFace)
              {
                face2.RemoveParameterSpaceCurves();
                IwTrimmingTools.CreateUVTrimCurves(face2);
              }
            }
            // Each brep face is tagged with the persistent ids of its source poly faces, which
            // links it back to the mesh.
            var tagBuilder = new FaceToSubDFaceTag();
            foreach (var aPolyFace in infoFace)
              tagBuilder.ControlIDs.Add(aPolyFace.PersistentID);
            BrepTags.Faces.Add(face);
            BrepTags.BackFaceTags.Add(tagBuilder);
          }
        }
        resultingBrep = sgMtn.FinalBrep;
        // Mapping back to input coordinates comes before SetTolerance, analytic conversion and
        // sewing.
        resultingBrep.Transform(anotherPositiveTransform, reciprocalScaleVector);
        resultingBrep.SetTolerance();
        resultingBrep.ConvertSurfacesToAnalytics();
        // Sewing joins the separate faces along shared edges, with region nesting on, problems
        // ignored, and the result left unvalidated. It runs on up to one thread per processor.
        var sew2 = new IwSew(new IwSewCallBack(), resultingBrep.Tolerance, true, true)
        {
          m_bDoRegionNesting = true,
          m_bFastEdgeCompare = true,
          m_bIgnoreProblems = true,
          m_bSplitEdgesWithVertices = true,
          m_bValidateResult = false
        };
        var options = new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
        sew2.DoSewing(resultingBrep, options, null, null, out int numErrors, out var numClosedShells, out double maxDev, out double ave, false);
        resultingBrep.RemoveTopologicalEdgesAndVertices(false);
        sgMtn.FinalBrep = null;
        ProgressTracker.SetCurrentTask("Finalization", 90, 100);
      }
      catch (Exception ex)
      {
        // A cancellation wrapped in another exception is rethrown unwrapped. Any other failure
        // only logs a message, and resultingBrep stays null unless it was assigned before the
        // failure.
        if (ex.InnerException is IwCanceledImportException)
          throw ex.InnerException;
        IwAssert.Message("Fatal Error in Mesh To NURBS conversion");
      }
      finally
      {
        // On success, failure or early return alike, maps the constraint brep back to input
        // coordinates and resets the converter.
        if (constrainedBrep is not null)
          constrainedBrep.Transform(anotherPositiveTransform, reciprocalScaleVector);
        sgMtn.ReSet();
      }
    }

    /// <summary>
    /// Fixes the tangency across the iso curves of the original subD quad patches.
    /// </summary>
    internal void FixSurfaceTangenciesAtKnotPrecise(int quadWrapLevel, double knotSteppoff, Boolean flattenCorner, IwTArray<IwPolyEdge> fixEdges)
    {
      // Edges shorter than one ten-thousandth of the mesh diagonal are never edited.
      var box = OrigMesh.CalculateBoundingBox();
      var boundingBoxDiagonal = box.DiagonalVector;
      double minOkayFaceLength = boundingBoxDiagonal.Length()  / 10000.0;
      fixEdges.ReSet();
      var edges = new IwTArray<IwPolyEdge>();
      OrigMesh.GetPolyEdges(edges);
      var subDMeshEdges = new IwTArray<IwPolyEdge>();
      foreach (var edge in edges)
        if (edge.GetMTNCompositeEdge() is not null)
          subDMeshEdges.Add(edge);
      // Collects the edges leaving the start vertex of every crease edge with value 100 or more,
      // except edges with a crease of exactly 100. Below, these edges become candidates just as
      // edges at extraordinary vertices do. The set holds edges.
      OrigMesh.NewMark();
      var visitedVertices = new System.Collections.Generic.HashSet<IwPolyEdge>();
      var tmpEdges = new IwTArray<IwPolyEdge>();
      foreach (var foo in subDMeshEdges)
      {
        if (!foo.IsSubDCrease(out double creaseVal) || creaseVal < 100.0)
          continue;
        var startVertex = foo.StartVertex;
        if (startVertex.IsSubDCorner) continue;
        startVertex.GetStartingPolyEdges(tmpEdges);
        foreach (var anotherEdge in tmpEdges)
        {
          if (anotherEdge == foo) continue;
          var checkIt = true;
          if (anotherEdge.IsSubDCrease(out double otherCreaseVal) && otherCreaseVal == 100)
            checkIt = false;
          if (!checkIt)
          {
            continue;
          }
          var derp = anotherEdge;
          if ((derp is not null) && !visitedVertices.Contains(derp))
            visitedVertices.Add(derp);
        }
      }
      // A candidate edge starts at a vertex that is neither a corner nor constrained. That vertex
      // either has valence 3 or above 4, or the edge was collected above, or it is a boundary
      // vertex with two starting edges and the edge itself is interior. Each candidate needs
      // composite faces on both sides, at least one of them a quad patch, and a length of at least
      // the minimum.
      var laminaEdges = new IwTArray<IwPolyEdge>();
      foreach (var anEdge in subDMeshEdges)
      {
        var endVertex = anEdge.StartVertex;
        if (endVertex.IsSubDCorner)// already good
          continue;
        if (endVertex.FindAttribute(ConstraintAttributeKey) is BrepConstraintAttribute)// constrained in some way.
          continue;
        try
        {
          if (anEdge.GetStartVertexValence() > 4 ||
              anEdge.GetStartVertexValence() == 3 ||
              visitedVertices.Contains(anEdge))
          {
            var fooAnEdge = anEdge.Radial;
            if (fooAnEdge is null)
              continue;
            if (fooAnEdge.GetMTNCompositeEdge() is null ||
                fooAnEdge.GetMTNCompositeEdge().GetCompositeFace() is null)
              continue;
            if (anEdge.GetMTNCompositeEdge() is null ||
                anEdge.GetMTNCompositeEdge().GetCompositeFace() is null)
              continue;
            if (anEdge.GetMTNCompositeEdge().GetCompositeFace().ShapeType != IwMTNFaceShapeType.Quadpatch &&
                (fooAnEdge != null && fooAnEdge.GetMTNCompositeEdge().GetCompositeFace().ShapeType !=
                IwMTNFaceShapeType.Quadpatch))
              continue;
            var loveAnEdge = anEdge;
            double angleDeg = 0.0;
            if (fooAnEdge is not null)
              angleDeg = loveAnEdge.CalculateFaceDifferenceRadialAngleInDegrees();
            if (anEdge.Length() < minOkayFaceLength)// keep to the smallest amount of edges possible.
              continue;
            // The negated test also rejects an angle that is not a number.
            if (!(angleDeg < 360)) continue;

            fixEdges.Add(anEdge);
          }
          else
          {
            if (anEdge.StartVertex.IsLaminaVertex())
            {
              anEdge.StartVertex.GetStartingPolyEdges(laminaEdges);
              if (laminaEdges.Size == 2 && anEdge.IsManifold())
              {
                var fooAnEdge = anEdge.Radial;
                if (fooAnEdge.GetMTNCompositeEdge() is null ||
                    fooAnEdge.GetMTNCompositeEdge().GetCompositeFace() is null)
                  continue;
                if (anEdge.GetMTNCompositeEdge() is null ||
                    anEdge.GetMTNCompositeEdge().GetCompositeFace() is null)
                  continue;
                if (anEdge.GetMTNCompositeEdge().GetCompositeFace().ShapeType != IwMTNFaceShapeType.Quadpatch &&
                    (fooAnEdge != null && fooAnEdge.GetMTNCompositeEdge().GetCompositeFace().ShapeType !=
                     IwMTNFaceShapeType.Quadpatch))
                  continue;
                if (anEdge.Length() < minOkayFaceLength)// keep to the smallest amount of edges possible.
                  continue;
                fixEdges.Add(anEdge);// laminar vertices at that point.
              }
            }
          }
        }
        catch
        {
          IwAssert.Message("Catch from InsertExtraKnots");
        }
      }
      // Each candidate edge is handled once. The surfaces on both sides are copied,
      // MakeSurfacesTangentAtKnotsPrecise edits the copies, and a changed copy's data is swapped
      // into its surface with SwapNurbs before the copies are disposed. A pair whose two sides
      // share one surface is skipped.
      var fooSize = fixEdges.Size;
      int numDone = 0;
      var visitedSurface = new System.Collections.Generic.HashSet<IwSurface>();
      int kamu = 0;
      var toFixEdgeCopy = new IwTArray<IwPolyEdge>(fixEdges);
      while (numDone < fooSize && kamu < fooSize)
      {
        kamu++;
        visitedSurface.Clear();
        for (int i = 0; i < fooSize; i++)
        {
          for (int k = 0; k < 1; k++)
          {
            try
            {
              IwPolyEdge transitionFace = toFixEdgeCopy[i];
              if (transitionFace is null)
                return;
              var oppTransit = transitionFace.Radial;
              if (oppTransit is null) continue;
              var pf1 = transitionFace.PolyFace;
              var pf2 = oppTransit.PolyFace;
              var compFace = GetCompositeFaceOfFace(pf1);
              var oppCompFace = GetCompositeFaceOfFace(pf2);
              if (compFace == null) continue;
              if (oppCompFace == null) continue;
              // we are fixing only  iso surfaces where the surface is close to a quad patch
              var surf1 = compFace.Surface as IwBSplineSurface;
              var surf2 = oppCompFace.Surface as IwBSplineSurface;
              if (surf1 is null) continue;
              if (surf2 is null) continue;

              if (surf1 == surf2) continue;
              // The lock and the visited set keep two edges from working on the same surface at
              // once. The surfaces are released in finally, even if the edit throws.
              lock (visitedSurface)
              {
                if (visitedSurface.Contains(surf1) || visitedSurface.Contains(surf2))
                  continue;
                visitedSurface.Add(surf1);
                visitedSurface.Add(surf2);
                numDone++;
                // Nulling the entry marks the edge as done.
                toFixEdgeCopy[i] = null; //do not check it again.. 
              }
              try
              {
                double aval = (numDone + 1) / (double)fooSize;
                ProgressTracker.UpdateCurrentTaskPercentageThreaded(aval);
                IwBSplineSurface newSrf1 = null; // copy
                IwBSplineSurface newSrf2 = null;// copy
                newSrf1 = new IwBSplineSurface(surf1);
                if (surf2 != null)
                  newSrf2 = new IwBSplineSurface(surf2);
                MakeSurfacesTangentAtKnotsPrecise(transitionFace, knotSteppoff, newSrf1, newSrf2,
                  flattenCorner, out bool surf1Modified, out bool surf2Modified);
                if (surf1Modified)
                  surf1.SwapNurbs(newSrf1);
                if (surf2 != null)
                  if (surf2Modified)
                    surf2.SwapNurbs(newSrf2);
                newSrf1.Dispose();
                if (newSrf2 != null)
                  newSrf2.Dispose();
              }
              finally
              { // remove from the set
                lock (visitedSurface)
                {
                  visitedSurface.Remove(surf1);
                  visitedSurface.Remove(surf2);
                }
              }
            }
            catch
            {
              IwAssert.Message("Catch from MakeSurfaceTangenciesAtKnots");
            }
          }
        }
      }
      // Collects each brep face touched by a handled edge on a quad patch, once per face, using
      // the dictionary keys.
      var compIndex = new System.Collections.Generic.Dictionary<IwFace, IwFace>();
      // find all the composites that were fixed!
      foreach (var foo in fixEdges)
      {
        if (foo.GetMTNCompositeEdge().GetCompositeFace().ShapeType != IwMTNFaceShapeType.Quadpatch)
          continue;
        var oppPatchOrig = foo.Radial;
        if (oppPatchOrig is null) continue;
        var face1 = GetEdgeuseOfOrigPolyEdge(foo);
        if (face1 is not null)
        {
          var theFace = face1.Face;
          if (!compIndex.ContainsKey(theFace))
            compIndex.Add(theFace, theFace);
        }
        var face2 = GetEdgeuseOfOrigPolyEdge(oppPatchOrig);
        if (face2 is not null)
        {
          var theFace = face2.Face;
          if (!compIndex.ContainsKey(theFace))
            compIndex.Add(theFace, theFace);
        }
      }
      var modifiedFaces = new IwTArray< IwFace >();
      foreach (var kvPair in compIndex)
        modifiedFaces.Add(kvPair.Value);
    }

    /// <summary>
    /// Runs the tangency fixing passes with decreasing knot step offs,
    /// one pass per refinement level.
    /// </summary>
    internal void FixSurfaceTangenciesPrecise(int numberRefinements)
    {
      // Up to four passes, with knot step-offs of 0.125, 0.03125, 0.125 and 0.0625. flattenCorner
      // is true on the pass whose number equals numberRefinements. The fourth pass depends on
      // FixedTangenciesRefinementLevel rather than on numberRefinements.
      int quadWrapLevel = -1;
      if (numberRefinements <= 0)
        return;
      var fixEdges = new IwTArray<IwPolyEdge>();
      ProgressTracker.SetCurrentTask("Fix Tangency Level 1", 55, 70);
      FixSurfaceTangenciesAtKnotPrecise(quadWrapLevel, 0.125, numberRefinements == 1, fixEdges);
      ProgressTracker.UpdateCurrentTaskPercentage(1.0);
      ProgressTracker.ItterateToTaskEnd();
      if (numberRefinements <= 1)
        return;
      ProgressTracker.SetCurrentTask("Fix Tangency Level 2", 70, 85);
      FixSurfaceTangenciesAtKnotPrecise(quadWrapLevel, 0.03125, numberRefinements == 2, fixEdges);
      ProgressTracker.UpdateCurrentTaskPercentage(1.0);
      ProgressTracker.ItterateToTaskEnd();
      if (numberRefinements <= 2)
        return;
      FixSurfaceTangenciesAtKnotPrecise(quadWrapLevel, 0.125, numberRefinements == 3, fixEdges);
      ProgressTracker.ItterateToTaskEnd();
      if (FixedTangenciesRefinementLevel > 3)
        FixSurfaceTangenciesAtKnotPrecise(quadWrapLevel, 0.0625, numberRefinements == 4, fixEdges);
    }

    internal void MakeSurfacesTangentAtKnotsPrecise(IwPolyEdge edgeBetweenSurfaces, double knotStepOff,
      IwBSplineSurface surface1, IwBSplineSurface surface2, Boolean flattenCorner,
      out bool surface1Modified, out bool surface2Modified)
    {
      surface1Modified = false;
      surface2Modified = false;
      // Only surfaces of degree 3 in both directions are edited; anything else returns with both
      // flags false.
      if (surface1.GetDegree(IwSrfParamType.UDirection) != 3) return;
      if (surface1.GetDegree(IwSrfParamType.VDirection) != 3) return;
      if (surface2 != null)
      {
        if (surface2.GetDegree(IwSrfParamType.UDirection) != 3) return;
        if (surface2.GetDegree(IwSrfParamType.VDirection) != 3) return;
      }
      // check if irregular patch
      var m1Failed = true;
      IwSurfaceIsoSegment limitCurve1 = null;
      // The shared edge is found as an iso segment on each surface, but only when that side is a
      // quad patch. A failed or skipped lookup returns without changes.
      if (edgeBetweenSurfaces.GetMTNCompositeEdge().GetCompositeFace().ShapeType == IwMTNFaceShapeType.Quadpatch)
        limitCurve1 = new IwSurfaceIsoSegment(surface1, edgeBetweenSurfaces.StartPoint, edgeBetweenSurfaces.EndPoint, 0.0, out m1Failed);
      IwSurfaceIsoSegment limitCurve2 = null;
      if (surface2 != null)
      {
        var radialEdge = edgeBetweenSurfaces.Radial;
        var m2Failed = true;
        if (radialEdge.GetMTNCompositeEdge().GetCompositeFace().ShapeType == IwMTNFaceShapeType.Quadpatch)
          limitCurve2 = new IwSurfaceIsoSegment(surface2, edgeBetweenSurfaces.StartPoint, edgeBetweenSurfaces.EndPoint, 0,
            out m2Failed);
        if (m1Failed || m2Failed)
          return;
      }
      if (m1Failed)
        return;
      // Check if the surfaces are aligned and not facing backwards. BAck to back Iso Curves 
      if (surface2 != null)
        if (AreSurfacesTangentAlongIsoSegs(surface1, surface2, limitCurve1, limitCurve2))
          return;
      // Pairs that are already tangent are left alone. Knots are inserted as needed for the
      // step-off, and each segment is then shortened to length knotStepOff from its start, in
      // whichever direction it runs.
      InsertKnotsIfNeeded(knotStepOff, surface1, out bool un);
      if (surface2 != null)
        InsertKnotsIfNeeded(knotStepOff, surface2, out bool deux);

      // Command the third and second cross row to be the
      // mid point between the first and fourth cross row -->good
      if (limitCurve1.StartParameter < limitCurve1.EndParameter)
        limitCurve1.EndParameter = limitCurve1.StartParameter + knotStepOff;
      else
        limitCurve1.EndParameter = limitCurve1.StartParameter - knotStepOff;
      if (surface2 != null)
      {
        if (limitCurve2.StartParameter < limitCurve2.EndParameter)
          limitCurve2.EndParameter = limitCurve2.StartParameter + knotStepOff;
        else
          limitCurve2.EndParameter = limitCurve2.StartParameter - knotStepOff;
      }

      // For rows 1 to 3 along the segment, the shared boundary point becomes the midpoint of the
      // first inner points of the two surfaces; (0,1,0) and (0,-1,2) give (0,0,1). The boundary
      // point then lies on the straight line between its two cross neighbours, so the surfaces
      // share a tangent plane there.
      var p31 = limitCurve1.GetCtrlPnt(3, 1);
      var p32 = limitCurve2.GetCtrlPnt(3, 1);
      var av1 = (p31 + p32) / 2.0;
      limitCurve1.SetCtrlPnt(3, 0, av1);
      limitCurve2.SetCtrlPnt(3, 0, av1);

      var p21 = limitCurve1.GetCtrlPnt(2, 1);
      var p22 = limitCurve2.GetCtrlPnt(2, 1);
      var av2 = (p21 + p22) / 2.0;
      limitCurve1.SetCtrlPnt(2, 0, av2);
      limitCurve2.SetCtrlPnt(2, 0, av2);

      var p11 = limitCurve1.GetCtrlPnt(1, 1);
      var p12 = limitCurve2.GetCtrlPnt(1, 1);
      var av3 = (p11 + p12) / 2.0;
      limitCurve1.SetCtrlPnt(1, 0, av3);
      limitCurve2.SetCtrlPnt(1, 0, av3);

      // At a valence 3 start vertex, the corner moves along the vertex's average normal by the
      // mean of three line parameters from the closest-point calls, and the same point is set on
      // both surfaces.
      if (edgeBetweenSurfaces.StartVertex.ComputeValence() == 3)
      {
        // CORNER REGULAR
        var ave = edgeBetweenSurfaces.StartVertex.ComputeAverageNormal(true);
        var pl8 = limitCurve1.GetCtrlPnt(0, 0);
        var p70 = limitCurve1.GetCtrlPnt(1, 0);
        var p60 = limitCurve2.GetCtrlPnt(0, 1);
        var p50 = limitCurve2.GetCtrlPnt(0, 1);
        IwGeometryUtilities.LineClosestPoint(pl8, ave, p70, out double fool1);
        IwGeometryUtilities.LineClosestPoint(pl8, ave, p60, out double fool2);
        IwGeometryUtilities.LineClosestPoint(pl8, ave, p50, out double fool3);
        var fool = (fool1 + fool2 + fool3) / 3.0;
        var newPoi = pl8 + fool * ave;// project our corner
        limitCurve1.SetCtrlPnt(0, 0, newPoi);
        limitCurve2.SetCtrlPnt(0, 0, newPoi);
      }
      else if (flattenCorner) // extraordinary vertex
      {
        // Otherwise, on a flattening pass, the other three points of the 2 by 2 corner block on
        // both surfaces are projected onto the plane through the corner with the average normal.
        // The (1, 0) point is then set to the midpoint of the two (1, 1) points.
        var ave = edgeBetweenSurfaces.StartVertex.ComputeAverageNormal(true);
        var plan = limitCurve1.GetCtrlPnt(0, 0);
        for (int j = 0; j <= 1; j++)
          for (int i = 0; i <= 1; i++)
          {
            if (j == 0 && i == 0) continue;
            var cp1 = limitCurve1.GetCtrlPnt(j, i);
            var cp2 = limitCurve2.GetCtrlPnt(j, i);
            IwGeometryUtilities.PointProjectToPlane(cp1, plan, ave, out IwVector3d loco1);
            IwGeometryUtilities.PointProjectToPlane(cp2, plan, ave, out IwVector3d loco2);
            limitCurve1.SetCtrlPnt(j, i, loco1);
            limitCurve2.SetCtrlPnt(j, i, loco2);
          }
        // make surface tangent by unifying the middle corner
        var frog1 = limitCurve1.GetCtrlPnt(1, 1);
        var frog2 = limitCurve2.GetCtrlPnt(1, 1);
        var point3 = (frog1 + frog2) / 2.0;// mid point between the two surfaces
        limitCurve1.SetCtrlPnt(1, 0, point3);
        limitCurve2.SetCtrlPnt(1, 0, point3);
      }
      // Both flags are set whenever the edit gets this far, so the caller swaps both copies in.
      surface1Modified = true;
      surface2Modified = true;
    }

    /// <summary>
    /// Find all PolyFaces that share the same attribute as the one in the seed
    /// Flood fill to get all the contiguous polyfaces.
    /// </summary>
    private System.Collections.Generic.HashSet<IwPolyFace> FindAllFacesWithSameConstraintAttribute(IwPolyFace startFace,
      BrepConstraintAttribute constraintAttr)
    {
      // Breadth-first fill across manifold edges. A neighbour joins when its constraint attribute
      // has the same SurfaceFaceID. The start face is included even if its own attribute differs.
      // Each face enters the queue at most once, because it is added to foundFaces when queued.
      var foundFaces = new System.Collections.Generic.HashSet<IwPolyFace>(); //the returned polyFaces
      var visitedFaces = new System.Collections.Generic.Queue<IwPolyFace>(); //the traversal queue.

      visitedFaces.Enqueue(startFace);
      foundFaces.Add(startFace);
      var edges = new IwTArray<IwPolyEdge>();
      while (visitedFaces.Count > 0)
      {
        var currentFace = visitedFaces.Dequeue();
        currentFace.GetPolyEdges(edges);
        foreach (var edge in edges)
        {
          if (edge.IsManifold())
          {
            var neighbor = edge.Radial.PolyFace;
            if (foundFaces.Contains(neighbor)) continue;
            if ((neighbor.FindAttribute(ConstraintAttributeKey))
              is BrepConstraintAttribute neighborAttribute && neighborAttribute.SurfaceFaceID == constraintAttr.SurfaceFaceID)
            {
              foundFaces.Add(neighbor);
              visitedFaces.Enqueue(neighbor);
            }
          }
        }
      }
      return foundFaces;
    }
    /// <summary>
    /// This is aggressive trim edge detection. All smooth manifold edges (radial dihedral = 0) 
    /// Every Vertex whose valence is not 4 get sa generator going off from it.
    /// NonManifold edges will also be trim edges.
    /// Boundaries will also be trim.
    /// </summary>
    internal void EdgeDetectionByValenceTracePrecise(double filletBreakRatio)
    {
      var allPolyEdges = new IwTArray<IwPolyEdge>();
      var tmpPolyFaces = new IwTArray<IwPolyFace>();
      var setListed = new System.Collections.Generic.HashSet<IwPolyEdge>();
      var setListedVertices = new System.Collections.Generic.HashSet<IwPolyVertex>();
      var setBVs = new System.Collections.Generic.HashSet<IwPolyVertex>();
      var sUVNRS = new System.Collections.Generic.HashSet<IwPolyEdge>();
      var tmpPolyEdges2 = new IwTArray<IwPolyEdge>();
      // First pass: the start vertices of every composite's sides go into setBVs. From the first
      // poly edge of each of its first four sides, a two-step walk (CW edge, across, CW edge,
      // across) finds an edge. If that edge lies outside every composite and is on the boundary or
      // faces another non-composite face, it is kept in sUVNRS as a late trace seed.
      var allComps = GetCompositeFaces();
      foreach (var comFace in allComps)
      {
        // get all verticess
        if (comFace.CompositeEdges is null || comFace.CompositeEdges.Size <= 0)
          continue;
        foreach (var compEdge in comFace.CompositeEdges)
          setBVs.Add(compEdge.GetStartPolyVertex());
        var myComEdges = comFace.CompositeEdges;
        var edge1 = myComEdges[0];
        var edge2 = myComEdges[1];
        var edge3 = myComEdges[2];
        var edge4 = myComEdges[3];
        tmpPolyEdges2.ReSet();
        
        // this region is to port the composite edges by one IwPolyEdge to mimmic the scale back.
        var bJack1 = edge1.GetFirstPolyEdge().CWPolyEdge.Radial;
        if (bJack1 != null)
        {
          bJack1 = bJack1.CWPolyEdge.Radial;
        }
        if (bJack1 is not null)
          tmpPolyEdges2.Add(bJack1);
        var bJack2 = edge2.GetFirstPolyEdge().CWPolyEdge.Radial;
        if (bJack2 != null)
          bJack2 = bJack2.CWPolyEdge.Radial;
        if (bJack2 is not null)
          tmpPolyEdges2.Add(bJack2);
        var bJack3 = edge3.GetFirstPolyEdge().CWPolyEdge.Radial;
        if (bJack3 != null)
          bJack3 = bJack3.CWPolyEdge.Radial;
        if (bJack3 is not null)
          tmpPolyEdges2.Add(bJack3);
        var bJack4 = edge4.GetFirstPolyEdge().CWPolyEdge.Radial;
        if (bJack4 != null)
          bJack4 = bJack4.CWPolyEdge.Radial;
        if (bJack4 is not null)
          tmpPolyEdges2.Add(bJack4);
        foreach (var tmpEl in tmpPolyEdges2)
        {
          if (GetCompositeFaceOfFace(tmpEl.PolyFace) == null)
            if (!tmpEl.IsManifold() || GetCompositeFaceOfFace(tmpEl.Radial.PolyFace) == null)
              sUVNRS.Add(tmpEl);
        }
      }

      // Mark the edges between different composite faces as Non-Smooth
      foreach (var comFace in allComps)
      {
        // Every edge of a composite's faces is listed. An edge whose radial face belongs to a
        // different composite, or to none, becomes non-smooth on both sides.
        foreach (var foo in comFace.FacesOfComposite)
        {
          // Add every edge with an attribute.
          foo.GetPolyEdges(allPolyEdges);
          foreach (var rto in allPolyEdges)
          {
            setListed.Add(rto);
            if (rto.IsManifold())
            {
              var radial = rto.Radial;
              var otherFace = radial.PolyFace;
              IwMTNCompositeFace otherComp = null;
              if (FaceToCompositeMap.ContainsKey(otherFace))
                otherComp = FaceToCompositeMap[otherFace];
              if (otherComp != comFace) // the radial is from a facet composite that is different from me.
              {
                ExtensionMethodsMeshToNurbs.Attr(rto).IsSmooth = false;
                ExtensionMethodsMeshToNurbs.Attr(radial).IsSmooth = false;
              }
            }
            if (comFace.CompositeEdges != null)
            {
              // Adds Vertices
              setListedVertices.Add(rto.StartVertex);
            }
          }
        }
      }
      // Each connected group of faces sharing a constraint SurfaceFaceID gets a fresh MaterialID,
      // 1001, 1002 and so on, in face order. This overwrites the faces' material, so the material
      // test below splits regions at constraint boundaries.
      var theFaceToConstraint = new System.Collections.Generic.HashSet<IwPolyFace>();
      int xtraMaterial = 1000;
      var constraints = OrigMesh.GetPolyFaces();
      foreach (var foo in constraints)
      {
        if (theFaceToConstraint.Contains(foo))// this face is processed.
          continue;
        if (!(foo.FindAttribute(ConstraintAttributeKey) is BrepConstraintAttribute constraint))
          continue;
        xtraMaterial++;
        foreach (var aNeighbor in FindAllFacesWithSameConstraintAttribute(foo, constraint))
        {
          theFaceToConstraint.Add(aNeighbor);
          aNeighbor.MaterialID = xtraMaterial;
        }
      }
      // mark all trim edges that cross material / visibility zones.
      #region   EdgeDetectionLoop
      OrigMesh.GetPolyEdges(allPolyEdges);
      // Edges between faces of different material or visibility, or where either half has a
      // UserIndex1 of -1, become listed, non-smooth trim edges.
      int numEdges = allPolyEdges.Size;
      for (int i = 0; i < numEdges; i++)
      {
        var poly1 = allPolyEdges[i];
        var poly2 = poly1.Radial;
        if (poly2 is null) continue;
        if (poly2.PolyFace is null) continue;
        // Faces with different materialIDs, will get the edge between them marked as non-smooth.
        bool breakZone = false;
        var p1 = poly1;
        var p2 = poly2;
        if (p1.UserIndex1 == -1 || p2.UserIndex1 == -1) breakZone = true;
        if (p1.PolyFace != null && p2.PolyFace != null)
        {
          if (p1.PolyFace.MaterialID != p2.PolyFace.MaterialID)
            breakZone = true;
          if (p1.PolyFace.IsVisible != p2.PolyFace.IsVisible)
            breakZone = true;
          if (breakZone)
          {
            lock (this)
            {
              if (!setListed.Contains(poly1))
                setListed.Add(poly1);
              if (!setListed.Contains(poly2))
                setListed.Add(poly2);
            }
            ExtensionMethodsMeshToNurbs.Attr(p1).IsSmooth = false;
            if (p1.Radial != null)
              ExtensionMethodsMeshToNurbs.Attr(p1.Radial).IsSmooth = false;
          }
        }
      }
      // Crease edges at or above both 100 and CreaseSubdivisionInterval become trim edges too.
      for (int i = 0; i < numEdges; i++)
      {
        var poly1 = allPolyEdges[i];
        var poly2 = poly1.Radial;
        if (poly2 is not null)
        {
          var p1 = poly1;
          if (p1 == null) {IwAssert.Fails(); }
          if ((p1.IsSubDCrease(out double creaseVal)) && creaseVal >= 100.0 && creaseVal >= IwSSExec.CreaseSubdivisionInterval)
          {
            if (!setListed.Contains(poly1))
              setListed.Add(poly1);
            if (!setListed.Contains(poly2))
              setListed.Add(poly2);
            ExtensionMethodsMeshToNurbs.Attr(p1).IsSmooth = false;
            if (p1.Radial != null)
              ExtensionMethodsMeshToNurbs.Attr(p1.Radial).IsSmooth = false;
          }
        }
      }
      // Faces with more than four edges make all of their edges trim edges. Faces with fewer than
      // four list their edges and mark their vertices skipValenceTrace. Those edges become
      // non-smooth only where the neighbour is a quad, and a vertex touched by more than two quads
      // is traced after all.
      var poly2Array = new IwTArray<IwPolyFace>();
      OrigMesh.GetPolyFaces(poly2Array);
      foreach (var poly in poly2Array)
      {
        poly.GetPolyEdges(allPolyEdges);
        if (allPolyEdges.Size > 4)
        {
          foreach (var p3 in allPolyEdges)
          {
            if (!setListed.Contains(p3))
              setListed.Add(p3);
            ExtensionMethodsMeshToNurbs.Attr(p3).IsSmooth = false;
            if (p3.Radial != null)
              ExtensionMethodsMeshToNurbs.Attr(p3.Radial).IsSmooth = false;
          }
        }
        if (allPolyEdges.Size < 4)
        {
          foreach (var p3 in allPolyEdges)
          {
            if (!setListed.Contains(p3))
              setListed.Add(p3);
            var p4 = p3;
            ExtensionMethodsMeshToNurbs.Attr(p4.StartVertex).skipValenceTrace = true;
            ExtensionMethodsMeshToNurbs.Attr(p4.EndVertex).skipValenceTrace = true;
            if (p3.Radial != null && p3.Radial.PolyFace != null)
            {
              if (!setListed.Contains(p3.Radial))
                setListed.Add(p3.Radial);
              if (p3.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
              {
                ExtensionMethodsMeshToNurbs.Attr(p4).IsSmooth = false;
                ExtensionMethodsMeshToNurbs.Attr(p4.Radial).IsSmooth = false;
              }
            }
            // check if we are at a laminar vertex where only fours sided patches are touching

            p4.StartVertex.GetPolyFaces(tmpPolyFaces);
            int numFours = 0;
            foreach (var af in tmpPolyFaces)
              if (af.GetNumberOfPolyEdges() == 4)
                numFours++;
            if (numFours > 2)
              ExtensionMethodsMeshToNurbs.Attr(p4.StartVertex).skipValenceTrace = false;

            p4.EndVertex.GetPolyFaces(tmpPolyFaces);
            numFours = 0;
            foreach (var af in tmpPolyFaces)
              if (af.GetNumberOfPolyEdges() == 4)
                numFours++;
            if (numFours > 2)
              ExtensionMethodsMeshToNurbs.Attr(p4.EndVertex).skipValenceTrace = false;
          }
        }
      }
      #endregion

      OrigMesh.GetPolyEdges(allPolyEdges);
      var abv = OrigMesh.GetPolyVertices();
      var setAllInvalidVertices = new System.Collections.Generic.HashSet<IwPolyVertex>();
      var setAllLaminaVertices = new System.Collections.Generic.HashSet<IwPolyVertex>();
      //  Search for T vertices, also Search for vertices with a crease value
      var stackPolyEdge = new IwTArray<IwPolyEdge>();
      #region T-vertex handling loop
      // Invalid vertices, later treated as valence 6, are subD corners, vertices with a crease
      // above CreaseSubdivisionInterval, and boundary vertices without exactly two starting edges.
      // All boundary vertices are also recorded separately.
      foreach (var aPolyVertex in abv)
      {
        if (aPolyVertex.IsSubDCorner)
        {
          setAllInvalidVertices.Add(aPolyVertex);// it is subD corner
          continue;
        }
        if (aPolyVertex.IsSubDCrease(out double w) && w > IwSSExec.CreaseSubdivisionInterval)
        {
          setAllInvalidVertices.Add(aPolyVertex);
          continue;
        }
        if (aPolyVertex.IsLaminaVertex())
        {
          setAllLaminaVertices.Add(aPolyVertex);
          aPolyVertex.GetStartingPolyEdges(stackPolyEdge);
          if (stackPolyEdge.Size != 2)
            setAllInvalidVertices.Add(aPolyVertex);
          else if (aPolyVertex.IsSubDCrease(out w) && w > IwSSExec.CreaseSubdivisionInterval)
            setAllInvalidVertices.Add(aPolyVertex);
        }
      }
      #endregion

      var BPExpandedColonyEdgeSlices = new IwTArray<IwTArray<IwPolyEdge>>();
      var badEdgeExpandedColonyEdgeSlices = new IwTArray<IwTArray<IwPolyEdge>>();
      // Seeds from each unlisted edge: a start vertex that is invalid or of valence 5 or more
      // seeds a main trace, and valence 2 or 3 seeds a separate trace. Boundary edges and edges
      // from boundary vertices are skipped unless the vertex is invalid.
      foreach (var palm in allPolyEdges)
      {
        if (setListed.Contains(palm))
          continue;
        if (palm.Radial != null && setListed.Contains(palm.Radial))
          continue;
        var startVertex = palm.StartVertex;
        // This section is about detecting valence 5+ and 3 vertices.
        if (ExtensionMethodsMeshToNurbs.Attr(startVertex).skipValenceTrace)
          continue;
        int numNeighborsBasedOnValence = ExtensionMethodsMeshToNurbs.Attr(startVertex).valence;
        if (setAllInvalidVertices.Contains(startVertex))
          numNeighborsBasedOnValence = 6;
        else if (palm.IsLamina() || setAllLaminaVertices.Contains(startVertex))
          continue;
        if (numNeighborsBasedOnValence > 4)
        {
          var evac = new IwTArray<IwPolyEdge>();
          evac.Add(palm);
          BPExpandedColonyEdgeSlices.Add(evac);
          if (!setListed.Contains(palm))
            setListed.Add(palm);
          if (!setListedVertices.Contains(startVertex))
            setListedVertices.Add(startVertex);
        }
        else if (numNeighborsBasedOnValence == 3 || numNeighborsBasedOnValence == 2)
        {
          var evac = new IwTArray<IwPolyEdge>();
          evac.Add(palm);
          badEdgeExpandedColonyEdgeSlices.Add(evac);
          if (!setListed.Contains(palm))
            setListed.Add(palm);
          if (!setListedVertices.Contains(startVertex))
            setListedVertices.Add(startVertex);
        }
      }
      // Each edge flagged violatesMaxSubDTransitionEdgeRatio seeds a main trace from the edge
      // across its CW neighbour.
      foreach (var palm in allPolyEdges)
      {
        if (ExtensionMethodsMeshToNurbs.Attr(palm.StartVertex).skipValenceTrace)
          continue;
        if (!ExtensionMethodsMeshToNurbs.Attr(palm).violatesMaxSubDTransitionEdgeRatio)
          continue;
        // this is a valence 4 point with high edge difference
        if (palm.CWPolyEdge.Radial is not null)
        {
          var transitionFace = new IwTArray<IwPolyEdge>();
          transitionFace.Add(palm.CWPolyEdge.Radial);
          BPExpandedColonyEdgeSlices.Add(transitionFace);
          if (!setListed.Contains(palm.CWPolyEdge.Radial))
            setListed.Add(palm.CWPolyEdge.Radial);
        }
      }
      // Without any seed vertex, start tracing from the first vertex.
      if (setListedVertices.Count == 0)
      {
        // With no listed vertex at all, every edge leaving the first edge's start vertex seeds a
        // trace, so tracing still has a start.
        var seedVertex = allPolyEdges[0].StartVertex;
        if (!setListedVertices.Contains(seedVertex))
        {
          setListedVertices.Add(seedVertex);
          var seedEdges = new IwTArray<IwPolyEdge>();
          seedVertex.GetStartingPolyEdges(seedEdges);
          foreach (var seedEdge in seedEdges)
          {
            var evac = new IwTArray<IwPolyEdge>();
            evac.Add(seedEdge);
            if (!setListed.Contains(seedEdge))
              setListed.Add(seedEdge);
            BPExpandedColonyEdgeSlices.Add(evac);
          }
        }
      }
      // Start traces at subD corners, at crease ends on the boundary and at inner crease ends.
      var allVertices = OrigMesh.GetPolyVertices();
      var vertexEdges = new IwTArray<IwPolyEdge>();
      // More seeds: the interior edges leaving a subD corner, the interior edges at a boundary
      // vertex where a crease-100 boundary edge meets a smooth one, and all edges at an interior
      // vertex with exactly one crease of 100 or more.
      foreach (var aVertex in allVertices)
      {
        if (aVertex.IsSubDCorner)
        {
          aVertex.GetPolyEdges(vertexEdges);
          foreach (var anEdge in vertexEdges)
          {
            if (!anEdge.IsLamina() && anEdge.StartVertex == aVertex && !setListed.Contains(anEdge))
            {
              var evac = new IwTArray<IwPolyEdge>();
              evac.Add(anEdge);
              setListed.Add(anEdge);
              BPExpandedColonyEdgeSlices.Add(evac);
            }
          }
          continue;
        }
        if (aVertex.IsLaminaVertex())
        {
          aVertex.GetPolyEdges(vertexEdges);
          bool hasCreasedBoundary = false;
          bool hasSmoothBoundary = false;
          foreach (var anEdge in vertexEdges)
          {
            if (anEdge.IsLamina())
            {
              if (anEdge.IsSubDCrease(out double boundaryCrease) && boundaryCrease == 100.0)
                hasCreasedBoundary = true;
              else
                hasSmoothBoundary = true;
            }
          }
          if (hasCreasedBoundary && hasSmoothBoundary)
          {
            foreach (var anEdge in vertexEdges)
            {
              if (!anEdge.IsLamina() && anEdge.StartVertex == aVertex && !setListed.Contains(anEdge))
              {
                var evac = new IwTArray<IwPolyEdge>();
                evac.Add(anEdge);
                setListed.Add(anEdge);
                BPExpandedColonyEdgeSlices.Add(evac);
              }
            }
          }
        }
        else
        {
          aVertex.GetStartingPolyEdges(vertexEdges);
          int numCreases = 0;
          foreach (var anEdge in vertexEdges)
          {
            if (anEdge.IsSubDCrease(out double innerCrease) && innerCrease >= 100.0)
              numCreases++;
          }
          if (numCreases == 1)
          {
            foreach (var anEdge in vertexEdges)
            {
              if (!setListed.Contains(anEdge))
              {
                var evac = new IwTArray<IwPolyEdge>();
                evac.Add(anEdge);
                setListed.Add(anEdge);
                BPExpandedColonyEdgeSlices.Add(evac);
              }
            }
          }
        }
      }
      // One flag per seed, initialised true, is handed to TraceOneLevel, and tracing repeats while
      // fooBars reports more work. Main seeds are traced first, then the valence 2 and 3 seeds,
      // both sharing setListed and setListedVertices.
      var borderEdgeArrayDone = new IwTArray<bool>();
      for (int i = 0; i < BPExpandedColonyEdgeSlices.Size; i++)
        borderEdgeArrayDone.Add(true);
      bool permissionToRun = false;
      while (!permissionToRun)
      {
        permissionToRun = true;
        bool fooBars;
        IwQuadMeshToNurbs.TraceOneLevel(BPExpandedColonyEdgeSlices, borderEdgeArrayDone,
          setListed, setListedVertices, out fooBars);
        if (fooBars)
          permissionToRun = false;
      }
      // now do from border edges
      permissionToRun = false;
      var borderEdgeErrorArrayDone = new IwTArray<bool>();
      for (int i = 0; i < badEdgeExpandedColonyEdgeSlices.Size; i++)
        borderEdgeErrorArrayDone.Add(true);
      while (!permissionToRun)
      {
        permissionToRun = true;
        bool fooBars;
        IwQuadMeshToNurbs.TraceOneLevel(badEdgeExpandedColonyEdgeSlices, borderEdgeErrorArrayDone,
          setListed, setListedVertices, out fooBars);
        if (fooBars)
          permissionToRun = false;
      }

      // Traced slices become trim edges on both sides and are disposed. The lists are emptied for
      // the next round.
      foreach (var poly in BPExpandedColonyEdgeSlices)
      {
        foreach (var anotherPoly in poly)
        {
          ExtensionMethodsMeshToNurbs.Attr(anotherPoly).IsSmooth = false;
          if (anotherPoly.Radial != null)
            ExtensionMethodsMeshToNurbs.Attr(anotherPoly.Radial).IsSmooth = false;
        }
        poly.Dispose();
      }
      BPExpandedColonyEdgeSlices.ReSet();

      foreach (var poly in badEdgeExpandedColonyEdgeSlices)
      {
        foreach (var anotherPoly in poly)
        {
          ExtensionMethodsMeshToNurbs.Attr(anotherPoly).IsSmooth = false;
          if (anotherPoly.Radial != null)
            ExtensionMethodsMeshToNurbs.Attr(anotherPoly.Radial).IsSmooth = false;
        }
        poly.Dispose();
      }
      badEdgeExpandedColonyEdgeSlices.ReSet();
      // from far away fix the valence four vertices that have connected transit faces
      OrigMesh.GetPolyEdges(allPolyEdges);
      // A valence 4 vertex with exactly two non-smooth interior edges, where one such edge's CW
      // neighbour is also non-smooth, seeds another trace unless it is a composite corner. The
      // sUVNRS edges are added as seeds too.
      foreach (var palm in allPolyEdges)
      {
        var startVertex = palm.StartVertex;
        if (ExtensionMethodsMeshToNurbs.Attr(startVertex).valence == 4)
        {
          startVertex.GetStartingPolyEdges(stackPolyEdge);
          int numNonSmooth = 0;
          bool hasNonManifoldEdge = false;
          foreach (var af in stackPolyEdge)
          {
            if ((!ExtensionMethodsMeshToNurbs.Attr(af).IsSmooth) && af.IsManifold())
            {
              numNonSmooth++;
              if (!ExtensionMethodsMeshToNurbs.Attr(af.CWPolyEdge).IsSmooth)
                hasNonManifoldEdge = true;
            }
          }
          if (hasNonManifoldEdge && numNonSmooth == 2 && !setBVs.Contains(startVertex))
          {
            var evac = new IwTArray<IwPolyEdge>();
            evac.Add(palm);
            BPExpandedColonyEdgeSlices.Add(evac);
            if (!setListed.Contains(palm))
              setListed.Add(palm);
            if (!setListedVertices.Contains(palm.StartVertex))
              setListedVertices.Add(palm.StartVertex);
          }
        }
      }
      foreach (var foo in sUVNRS)
      {
        var evac = new IwTArray<IwPolyEdge>();
        evac.Add(foo);
        BPExpandedColonyEdgeSlices.Add(evac);
        if (!setListed.Contains(foo))
          setListed.Add(foo);
      }

      // constant iteration seems to help to fix a lot of difficult snapping problems
      permissionToRun = false;
      // The flags are rebuilt to match the new seed list before tracing again.
      borderEdgeArrayDone.ReSet();// and the last iteration
      for (int i = 0; i < BPExpandedColonyEdgeSlices.Size; i++)
        borderEdgeArrayDone.Add(true);
      while (!permissionToRun)
      {
        permissionToRun = true;
        bool fooBars;
        IwQuadMeshToNurbs.TraceOneLevel(BPExpandedColonyEdgeSlices, borderEdgeArrayDone,
          setListed, setListedVertices, out fooBars);
        if (fooBars)
          permissionToRun = false;
      }

      // commit all the marked patches
      foreach (var poly in BPExpandedColonyEdgeSlices)
      {
        foreach (var anotherPoly in poly)
        {
          ExtensionMethodsMeshToNurbs.Attr(anotherPoly).IsSmooth = false;
          if (anotherPoly.Radial != null)
            ExtensionMethodsMeshToNurbs.Attr(anotherPoly.Radial).IsSmooth = false;
        }
        poly.Dispose();
      }
      BPExpandedColonyEdgeSlices.ReSet();
      var evilDudes = new IwTArray<IwPolyEdge>();

      // permissionToRun is true on entry, so this check runs. It collects the edge beyond each
      // listed valence 4 corner where both neighbouring edges are listed, all edges are present,
      // and the neighbours meet at more than MaxQuadExtensionAngleDeg. It then traces from those
      // edges with EdgeDetectionByTracingEdges and returns. A pass that finds none leaves
      // permissionToRun false and ends the loop.
      int attempts = 0;
      while (permissionToRun)
      {
        if (attempts > 5)
          break;
        attempts++;
        permissionToRun = false;
        OrigMesh.GetPolyEdges(allPolyEdges);
        evilDudes.ReSet();
        foreach (var caller in allPolyEdges)
        {
          var superb = caller.StartVertex;
          // don't do anything if the marked edges are not there
          if (!setListed.Contains(caller))
            continue;
          if (ExtensionMethodsMeshToNurbs.Attr(superb).skipValenceTrace)
            continue;
          if (ExtensionMethodsMeshToNurbs.GetStartVertexValence(caller) == 4)
          {
            var bittenCheddar = caller.CWPolyEdge;
            var oppCheddar = caller.Radial;
            if (oppCheddar != null)
            {
              oppCheddar = oppCheddar.CCWPolyEdge; // small turn anti-clockwise
              if (bittenCheddar.Radial != null)
              {
                // jonzzzzz is reached by crossing the CW edge and taking its CW edge once more; it
                // is collected only if it is not already listed.
                var jonzzzzz = bittenCheddar.Radial.CWPolyEdge.Radial;
                if (setListed.Contains(bittenCheddar) && setListed.Contains(oppCheddar) && !setListed.Contains(jonzzzzz)
                  && IsValence4VertexWithAllEdgesPresent(caller) && bittenCheddar.AngleBetweenInDegrees(oppCheddar) > MaxQuadExtensionAngleDeg)
                  evilDudes.Add(jonzzzzz);
              }
            }
          }
        }
        if (evilDudes.Size > 0)
        {
          permissionToRun = false;
          EdgeDetectionByTracingEdges(evilDudes, setListed, setListedVertices);
          return;
        }
      }
    }

    #endregion
  }
}
