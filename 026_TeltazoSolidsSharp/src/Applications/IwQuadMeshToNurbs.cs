/*
 * Checks a subdivision cage for geometry the conversion cannot handle, and prepares a quad mesh
 * for NURBS fitting by grouping faces into quad patches and storing per-edge curvature, split and
 * corner data. Per-edge and per-vertex data live in attribute objects reached through
 * ExtensionMethodsMeshToNurbs.Attr; SplitOrigMeshEdge adds new slots to m_polyEdgeAttributes and
 * m_polyVertexAttributes and points UserIndex1 at them. ComputeCurvatures writes each edge's
 * radiusOfCurvature, and the cross-curvature methods read edge radii back through
 * GetOrigEdgeRadiusOfCurvature. CreateHighValenceCornerPatches fits corner surfaces in parallel
 * and can move cage vertices onto them.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Teltazo.SolidsSharp.Applications
{
  /// <summary>
  /// This class converts a quad mesh to a NURBS representation.
  /// </summary>
  /// <remarks>
  /// Initial conversion identifies what ever is claimed to be a laid out quad, 
  /// so if ridge lines are used to try to speed up the calculation by 
  /// creating distinct regions, that would cause convex areas to be identified 
  /// as quads. Intent would be to do g-cyclic finishing to stop that from happening.
  /// 
  /// Ideally a polyface could be marked as erroneously identfied as a quad
  /// so that we don't generate a reduced order surface that will have high deviation.
  /// This could result in a poor surface being created and then creating some pinches
  /// which could be really problematic.
  /// 
  /// Need to also classify the true edges which are water lines due to g-cyclic finishing.
  /// Those edges need to be modified to be an expected diagonal edge to maintain a true quad.
  /// 
  /// When creating these diagonal/cross quads,
  /// there is no valence-4 vertex in it unless some type of identification is happening with
  /// the quad building over G-cyclics.
  /// </remarks>
  /// 
  [Serializable]
  [PersistedContract("psiw.solidsharp.applications.iwquadmeshtonurbs", 1)]
  public partial class IwQuadMeshToNurbs : IwMeshToNurbs
  {
    #region Properties

    /// <summary>
    /// Persisted as field 1 of the version 1 contract declared on the class, so the number must
    /// stay fixed for stored data to load.
    /// </summary>
    [field: PersistedField(1)]
    internal bool RemoveMultipleKnots { set; get; }

    #endregion

    #region Creation

    /// <summary>
    /// Returns true when no blocking problem is found; otherwise returns false and fills problems
    /// and problemTopology as index-aligned lists, where each problem kind is paired with the faces
    /// that show it. Very short edges, twisted faces, very small faces and triangles do not by
    /// themselves make the result false; they are only reported when some other problem also
    /// exists.
    /// </summary>
    public static bool IsValidSubDForConversion(
      IwPolyBrep subDCage,
      out IwTArray<SubDCageProblem> problems,
      out IwTArray<IwTArray<IwPolyFace>> problemTopology)
    {
      // Both outputs start null; on a true result problems ends up empty and problemTopology stays
      // null.
      problems = null;
      problemTopology = null;

      IwTArray<IwPolyFace> tooManyEdges = new IwTArray<IwPolyFace>();
      IwTArray<IwPolyFace> concaveVertices = new IwTArray<IwPolyFace>();
      IwTArray<IwPolyFace> overlappingFaces = new IwTArray<IwPolyFace>();
      IwTArray<IwPolyFace> zeroLenthEdges = new IwTArray<IwPolyFace>();
      IwTArray<IwPolyFace> veryShortEdges = new IwTArray<IwPolyFace>();
      IwTArray<IwPolyFace> twistedFaces = new IwTArray<IwPolyFace>();
      IwTArray<IwPolyFace> verySmallFaces = new IwTArray<IwPolyFace>();
      IwTArray<IwPolyFace> triangles = new IwTArray<IwPolyFace>();
      IwTArray<IwPolyFace> sharpEdges = new IwTArray<IwPolyFace>();
      IwTArray<IwPolyFace> highValenceFaces = new IwTArray<IwPolyFace>();

      // Cage tolerance is the length below which an edge, or a gap between points, counts as zero.
      double tol = subDCage.Tolerance;
      IwTArray<IwPolyFace> faces = subDCage.GetPolyFaces();

      int faceCount = faces.Size;
      int processorCount = Environment.ProcessorCount;

      // Chunk size is faceCount divided by the core count, at least 1; for example 100 faces on 8
      // cores gives chunks of 12, so 9 ranges; both parallel passes below reuse these ranges.
      var partitioner = Partitioner.Create(0, faceCount, Math.Max(1, faceCount / processorCount));

      IwTArray<double> faceAreas = new IwTArray<double>();
      faceAreas.SetSize(faceCount);
      // Each range writes only its own indices of the presized faceAreas, so this pass needs no
      // lock.
      Parallel.ForEach(partitioner, (range, loopState) =>
      {
        for (int i = range.Item1; i < range.Item2; i++)
        {
          IwPolyFace face = faces[i];
          faceAreas[i] = face.ComputeArea();
        }
      });
      
      // compute the average face area and look for areas that are 1/10 the average face

      double totalArea = 0;
      foreach (double area in faceAreas)
      {
        totalArea += area;
      }

      // Threshold is one tenth of the mean face area; for example 10 faces totalling 100 give a
      // mean of 10 and flag any face under 1.
      double averageFaceArea = totalArea / faces.Size / 10;
      for (int i = 0; i < faceAreas.Size; ++i)
      {
        if (faceAreas[i] < averageFaceArea)
        {
          verySmallFaces.Add(faces[i]);
        }
      }

      IwTArray<IwPolyEdge> edges = subDCage.GetPolyEdges();
      double totalEdgeLength = 0.0;
      foreach (IwPolyEdge edge in edges)
      {
        double edgeLength = edge.Length();
        totalEdgeLength += edgeLength;
      }

      // Mean edge length of the whole cage; edges shorter than a quarter of it are flagged as very
      // short.
      double averageEdgeLength = totalEdgeLength / edges.Size;

      problems = new IwTArray<SubDCageProblem>();

      IwTArray<IwPolyFace> faceList = IwPolyFace.CreateArray();

      IwTArray<IwPolyVertex> polyVertices = subDCage.GetPolyVertices();
      foreach (IwPolyVertex polyVertex in polyVertices)
      {
        // Every face around a vertex with more than 8 edges is collected; the same face can be
        // appended once per such vertex it touches.
        int valence = polyVertex.ComputeValence();
        if (valence > 8)
        {
          polyVertex.GetPolyFaces(faceList);
          highValenceFaces.Append(faceList);
        }
      }

      // Each range gets its own edge buffer, while the shared result arrays are only changed
      // inside a lock on that array.
      Parallel.ForEach(partitioner, (range, loopState) =>
      {
        IwTArray<IwPolyEdge> edgesArray = new IwTArray<IwPolyEdge>();
        for (int i = range.Item1; i < range.Item2; i++)
        {
          IwPolyFace face = faces[i];
          face.GetPolyEdges(edgesArray);
          // Faces with 6 or more edges go to tooManyEdges, faces with fewer than 4 to triangles; 4
          // and 5 sided faces pass this test.
          if (edgesArray.Size > 5) // flag faces with more than 5 edges
          {
            lock (tooManyEdges)
            {
              tooManyEdges.Add(face);
            }
          }
          else if(edgesArray.Size < 4) // flag triangles
          {
            lock (triangles)
            {
              triangles.Add(face);
            }
          }
          // For faces with at least 4 edges, one edge whose positive CCW angle is above 200
          // degrees marks the face concave, and the loop stops at that first edge.
          if (edgesArray.Size > 3)
          {      
            foreach (IwPolyEdge edge in edgesArray)
            {
              double angle = edge.CalculatePositiveCCWAngleDeg();
              if (angle > 200)
              {
                lock(concaveVertices)
                {
                  concaveVertices.Add(face);
                  break;
                }
              }              
            }
          }

          // look for short edges
          foreach (IwPolyEdge edge in edgesArray)
          {
            // An edge under tolerance marks the face with a zero length edge and skips the
            // remaining tests for that edge; otherwise an edge under a quarter of the mean length
            // marks it as having a very short edge.
            double edgeLength = edge.Length();
            if (edgeLength < tol)
            {
              lock (zeroLenthEdges)
              {
                zeroLenthEdges.AddUnique(face);
              }
              continue;
            }
            else if (edgeLength < averageEdgeLength / 4)
            {
              lock (veryShortEdges)
              {
                veryShortEdges.AddUnique(face);
              }
            }
            // When the end point of the CCW neighbour edge lies within tolerance of this edge's
            // start point, the face is counted as having a zero length edge as well.
            if (edge.StartPoint.DistanceBetween(edge.CCWPolyEdge.EndPoint) < tol)
            {
              lock (zeroLenthEdges)
              {
                zeroLenthEdges.AddUnique(face);
              }
              continue;
            }

            // look for overlapping and sharp edges
            if (edge.IsManifold())
            {
              // Only manifold edges have a radial face to compare; a binormal angle under 0.01
              // degrees marks both faces as overlapping.
              double angleDeg = edge.CalculateBinormalAngleInDegrees();
              if (angleDeg < .01)
              {
                lock (overlappingFaces)
                {
                  overlappingFaces.AddUnique(edge.PolyFace);
                  overlappingFaces.AddUnique(edge.Radial.PolyFace);
                }
              }
              // Angles under 45 or over 315 degrees mark both faces as sharp; these use Add, so a
              // face can appear more than once.
              if (angleDeg < 45 || angleDeg > 315)
              {
                lock (sharpEdges)
                {
                  sharpEdges.Add(edge.PolyFace);
                  sharpEdges.Add(edge.Radial.PolyFace);
                }
              }
            }
          }

          // Compares the start-vertex normals of this edge and the next two CCW edges; a negative
          // dot product means two normals point more than 90 degrees apart, which marks the face
          // twisted, and the loop stops at the first such edge.
          foreach (IwPolyEdge edge in edgesArray)
          {
            double angle = edge.CalculatePositiveCCWAngleDeg();
            IwVector3d iv_p0_0 = edge.ComputeEdgeStartVertexNormal(true, true);
            IwVector3d iv_p1_0 = edge.CCWPolyEdge.ComputeEdgeStartVertexNormal(true, true);
            IwVector3d iv_p2_0 = edge.CCWPolyEdge.CCWPolyEdge.ComputeEdgeStartVertexNormal(true, true);

            double product1_0 = iv_p0_0.Dot(iv_p1_0);
            double product2_0 = iv_p0_0.Dot(iv_p2_0);

            if (product1_0 < 0 || product2_0 < 0)
            {
              lock (twistedFaces)
              {
                twistedFaces.Add(edge.PolyFace);
                break;
              }
            }
          }
        }
      });
      IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
      subDCage.GetLaminaEdges(laminaEdges);
      // Lamina edges make the cage open and count as a blocking problem, along with the other six
      // lists tested here.
      if (laminaEdges.Size == 0 && tooManyEdges.Size == 0 && 
        concaveVertices.Size == 0 && overlappingFaces.Size == 0 && 
        zeroLenthEdges.Size == 0 && sharpEdges.Size == 0 && 
        highValenceFaces.Size == 0)
      {
        return true;
      }

      // The order of these blocks sets the order of entries in problems, and problemTopology gets
      // the matching face list at the same index.
      problemTopology = new IwTArray<IwTArray<IwPolyFace>>();
      if (zeroLenthEdges.Size > 0)
      {
        problems.Add(SubDCageProblem.ZeroLengthEdges);
        problemTopology.Add(zeroLenthEdges);
      }
      if (veryShortEdges.Size > 0)
      {
        problems.Add(SubDCageProblem.VeryShortEdges);
        problemTopology.Add(veryShortEdges);
      }
      if (tooManyEdges.Size > 0)
      {
        problems.Add(SubDCageProblem.MoreThan5SidedFaces);
        problemTopology.Add(tooManyEdges);
      }
      if (concaveVertices.Size > 0)
      {
        problems.Add(SubDCageProblem.ConcaveFaces);
        problemTopology.Add(concaveVertices);
      }
      if (overlappingFaces.Size > 0)
      {
        problems.Add(SubDCageProblem.OverlappingFaces);
        problemTopology.Add(overlappingFaces);
      }
      if (twistedFaces.Size > 0)
      {
        problems.Add(SubDCageProblem.TwistedFaces);
        problemTopology.Add(twistedFaces);
      }
      if (verySmallFaces.Size > 0)
      {
        problems.Add(SubDCageProblem.VerySmallFaces);
        problemTopology.Add(verySmallFaces);
      }
      if (triangles.Size > 0)
      {
        problems.Add(SubDCageProblem.Triangles);
        problemTopology.Add(triangles);
      }
      if (sharpEdges.Size > 0)
      {
        problems.Add(SubDCageProblem.SharpEdges);
        problemTopology.Add(sharpEdges);
      }
      if (highValenceFaces.Size > 0)
      {
        problems.Add(SubDCageProblem.HighValenceVertices);
        problemTopology.Add(highValenceFaces);
      }
      if (laminaEdges.Size > 0)
      {
        IwTArray<IwPolyFace> openFaces = new IwTArray<IwPolyFace>();
        // openFaces is handed to the hash array, and the hash only adds each face once, so a face
        // with several open edges is reported once; its size then decides whether OpenEdges is
        // reported.
        IwHashArray<IwPolyFace> uniqueFaceHash = new IwHashArray<IwPolyFace>(openFaces,20);
        foreach (IwPolyEdge edge in laminaEdges)
        {
          IwPolyFace face = edge.PolyFace;
          if (face != null)
            uniqueFaceHash.AddUnique(face);
        }
        if (openFaces.Size > 0)
        {
          problems.Add(SubDCageProblem.OpenEdges);
          problemTopology.Add(openFaces);
        }
      }

      // Reached only after at least one problem was found, so problems has one or more entries
      // here.
      return false;
    } // end IsValidSubDForConversion()

    #endregion

    #region Quad Repair

    // 
    // build quad mesh, not composite faces or NURBS
    // 
    internal void BuildQuadPatches()
    {
      //***********************************************************************
      // Building the composite faces/ quad patches
      //***********************************************************************
      HashSet<IwPolyFace> includedFaces = new HashSet<IwPolyFace>();

      // Faces touching any vertex whose stored valence is not 4 are put in includedFaces first, so
      // they are never used as seeds and act as the border the strip growth stops at.
      IwTArray<IwPolyFace> includedFaceArray = new IwTArray<IwPolyFace>();
      foreach (IwPolyVertex polyVertex in OriginalInputPolyBrep.GetPolyVertices())
      {
        int valence = ExtensionMethodsMeshToNurbs.Attr(polyVertex).valence;
        if (valence != 4)
        {
          polyVertex.GetPolyFaces(includedFaceArray);
          foreach (IwPolyFace polyFace in includedFaceArray)
            includedFaces.Add(polyFace);
        }
      }

      // Every original face not already in a composite and not in includedFaces seeds a new patch;
      // includedFaces is passed on and shared across seeds.
      foreach (IwPolyFace origPolyFace in OrigMesh.GetPolyFaces())
      {
        // Faces taken by an earlier patch are skipped here, so each face starts at most one patch.
        if (IsFaceInComposite(origPolyFace) == false && includedFaces.Contains(origPolyFace) == false)
        {
          //Create the quad patch starting from origPolyFace and adding faces in the composite until 
          //it is surrounded by high valency vertices
          IwMTNCompositeFace.CreateQuadPatchCompositeUsingStrips(this, origPolyFace, includedFaces);
        }
      }
    } // end BuildQuadPatches()

    #endregion

    #region Other Algorithms

    /// <summary>
    /// Asks the composite of every original face to change a planar extrusion into a plane; a
    /// composite holding several faces is asked once per face.
    /// </summary>
    internal void ChangePlanarExtrusionsToPlanes()
    {
      IwTArray<IwPolyFace> faceList = new IwTArray<IwPolyFace>();
      OrigMesh.GetPolyFaces(faceList);
      foreach (IwPolyFace polyFace in faceList)
      {
        IwMTNCompositeFace compositeFace = GetCompositeFaceOfFace(polyFace);
        if (compositeFace != null)
          compositeFace.ChangePlanarExtrusionToPlane();
      }
    } // end ChangePlanarExtrusionsToPlanes()

    internal void ComputeCrossRadiusOfCurvatures()
    { 
      // Upper bound is 1/(4 × BlendRadius); for example a blend radius of 0.5 gives the range 0 to
      // 0.5.
      double inversionRange = 1.0/(BlendRadius*4.0);
      IwExtent1d normalizedInversionRange = new IwExtent1d(0, inversionRange);
      IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
      OrigMesh.GetPolyEdges(polyEdges);
      foreach (IwPolyEdge edge in polyEdges)
      { 
        ComputeEdgeCrossRadiusOfCurvature(edge, out double averageCurvature,out double averageDiffEdgeRadiusOfCurvature);
        // Both values are clamped into the range, passed through the extent's Inversion, and
        // stored on the edge as normalized curvature and normalized curvature change.
        normalizedInversionRange.Inversion(normalizedInversionRange.ClampValue(averageCurvature), out double normalizedCurvature);
        normalizedInversionRange.Inversion(normalizedInversionRange.ClampValue(averageDiffEdgeRadiusOfCurvature), out double normalizedChange);
        ExtensionMethodsMeshToNurbs.Attr(edge).averageCrossRadiusOfCurvatureNormalized = normalizedCurvature;
        ExtensionMethodsMeshToNurbs.Attr(edge).averageCrossRadiusOfCurvatureChangeNormalized = normalizedChange;
      }
    } // end ComputeCrossRadiusOfCurvatures()

    /// <summary>
    /// Leaves both outputs at 0.0 for a boundary edge with no radial partner; otherwise it works
    /// from the two neighbour edges of this edge and the two neighbour edges of its radial edge.
    /// </summary>
    internal static void ComputeEdgeCrossRadiusOfCurvature(IwPolyEdge origEdge, out double averageCurvature, out double averageChangeInCurvature)
    {
      averageCurvature = 0.0;
      averageChangeInCurvature = 0.0;
      IwPolyEdge ccwEdge = origEdge.CCWPolyEdge;
      IwPolyEdge cwEdge = origEdge.CWPolyEdge;
      IwPolyEdge radialEdge = origEdge.Radial;
      if (radialEdge == null)
        return;
      IwPolyEdge ccwRadialEdge = radialEdge.CCWPolyEdge;
      IwPolyEdge cwRadialEdge = radialEdge.CWPolyEdge;
      // Curvature is the reciprocal of each neighbour's radius; a radius of 0.0, as
      // ComputeCurvatures writes for degenerate normals, gives infinity under double division.
      double centerEdgeCurvature = 1.0/ ExtensionMethodsMeshToNurbs.GetOrigEdgeRadiusOfCurvature(ccwEdge);
      double cwEdgeCurvature = 1.0 / ExtensionMethodsMeshToNurbs.GetOrigEdgeRadiusOfCurvature(cwEdge);

      double ccwRadialEdgeCurvature = 1.0 / ExtensionMethodsMeshToNurbs.GetOrigEdgeRadiusOfCurvature(ccwRadialEdge);
      double cwRadialEdgeCurvature = 1.0 / ExtensionMethodsMeshToNurbs.GetOrigEdgeRadiusOfCurvature(cwRadialEdge);

      // Example: neighbour curvatures ccw 0.5, cw 0.25, ccw radial 0.5 and cw radial 0.25 average
      // to 0.375.
      averageCurvature = (centerEdgeCurvature + cwEdgeCurvature + ccwRadialEdgeCurvature + cwRadialEdgeCurvature)/4.0;
      // With the same numbers the change is (|0.5 − 0.25| + |0.25 − 0.5|) / 2 = 0.25, pairing each
      // neighbour with the opposite-side neighbour across the edge.
      double averageDiffCenterToRadial = (Math.Abs(centerEdgeCurvature - cwRadialEdgeCurvature) + Math.Abs(cwEdgeCurvature - ccwRadialEdgeCurvature))/2.0;
      averageChangeInCurvature = averageDiffCenterToRadial;
    }

    /// <summary>
    /// Both outputs default to false and become true only when the matching connector exists and
    /// its CCW vector is within angleDegreeTolerance, 0.1 degrees by default, of this edge's CCW
    /// vector.
    /// </summary>
    internal static void ComputeLinearity(IwPolyEdge edge, out bool cwIsLinear, out bool ccwIsLinear, double angleDegreeTolerance = 0.1)
    {
      cwIsLinear = false;
      ccwIsLinear = false;

      // A missing connector leaves that side false.
      IwPolyEdge ccwConnector = GetCCWConnector(edge);
      IwPolyEdge cwConnector = GetCWConnector(edge);
      IwVector3d crossVector = edge.CCWVector;

      if (ccwConnector != null)
      {
        IwVector3d ccwCrossVector = ccwConnector.CCWVector;
        if (ccwCrossVector.AngleBetweenInDegrees(crossVector) < angleDegreeTolerance)
          ccwIsLinear = true;
      }
      if (cwConnector != null)
      {
        if (cwConnector.CCWVector.AngleBetweenInDegrees(crossVector) < angleDegreeTolerance)
          cwIsLinear = true;
      }
    }
    
    /// <summary>
    /// Estimates a radius of curvature for each original edge from the turn of its vertex normals
    /// across the face, and stores it on the edge's attributes.
    /// </summary>
    internal void ComputeCurvatures()
    {
      IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
      OrigMesh.GetPolyEdges(polyEdges);
      foreach (IwPolyEdge edge in polyEdges)
      {
        // Calculate Crossing Vector
        IwVector3d normal = edge.PolyFace.GetNormal();
        IwVector3d crossVector = edge.CCWVector;
        IwPolyEdge ccwEdge = edge.CCWPolyEdge;
        IwPolyEdge cwEdge = edge.CWPolyEdge;
        double crossLength = crossVector.Length();
        double crossDistance;
        double pickedParameter;

        // The cross vector is swapped for a dropped one when the drop distance is under
        // crossLength / 1.2, about 0.83 of the original length, first trying the edge start on the
        // CCW edge, then the edge end on the CW edge; crossLength itself keeps the original
        // CCWVector length.
        ccwEdge.DropPoint(edge.StartPoint, out pickedParameter, out crossDistance);
        if (crossDistance < crossLength / 1.2)
        {
          edge.EvaluatePoint(pickedParameter, out IwVector3d dropPoint);
          crossVector = dropPoint - edge.StartPoint;
        }
        else
        {
          cwEdge.DropPoint(edge.EndPoint, out pickedParameter, out crossDistance);
          if (crossDistance < crossLength / 1.2)
          {
            edge.EvaluatePoint(pickedParameter, out IwVector3d dropPointOrig);
            crossVector = edge.EndPoint - dropPointOrig;
          }
        }
        // The product of the face normal and the cross vector, unitized, is the normal of the
        // plane that both start-vertex normals are projected onto.
        IwVector3d radialVector = normal * crossVector;
        double radius = 0.0;
        radialVector.Unitize();

        IwPolyEdge polyEdge = edge;
        IwPolyEdge ccwPolyEdge = edge.CCWPolyEdge;

        // Drop the start vertex normals onto a plane
        IwVector3d polyEdgeNormal = ExtensionMethodsMeshToNurbs.Attr(polyEdge).startVertexNormal;
        IwVector3d ccwPolyEdgeNormal = ExtensionMethodsMeshToNurbs.Attr(ccwPolyEdge).startVertexNormal;
        IwGeometryUtilities.VectorProjectToPlane(polyEdgeNormal, radialVector, out polyEdgeNormal);
        IwGeometryUtilities.VectorProjectToPlane(ccwPolyEdgeNormal, radialVector, out ccwPolyEdgeNormal);

        // Check if the vectors are zero
        if (polyEdgeNormal.LengthSquared() < 1e-24 || ccwPolyEdgeNormal.LengthSquared() < 1e-24)
        {
          // A projected normal with squared length below 1e-24 cannot give an angle, so the radius
          // is stored as 0.0 and the edge is skipped.
          ExtensionMethodsMeshToNurbs.Attr(polyEdge).radiusOfCurvature = 0.0;
          continue;
        }
        
        double angle = polyEdgeNormal.AngleBetweenInDegrees(ccwPolyEdgeNormal);
        // prevent dividing by zero
        double divider = Math.Max(1e-6, Math.Sin(IwMath.DegreesToRadians(angle / 2.0)));
        // Chord relation r = (L/2) / sin(θ/2), with the sine held at least 1e-6 so zero angle does
        // not divide by zero; for example L = 2 and θ = 60 degrees give 1 / 0.5 = 2.
        radius = crossLength / 2 / divider;

        ExtensionMethodsMeshToNurbs.Attr(polyEdge).radiusOfCurvature = radius;
      }
    }

    /// <summary>
    /// First picks one edge for each eligible vertex, then fits a corner surface per vertex in
    /// parallel; when useCornerVertex is false it also disposes any older corner surface and snaps
    /// the vertex onto the new one.
    /// </summary>
    internal void CreateHighValenceCornerPatches(bool useCornerVertex = false)
    {
      IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyEdge> ccwEdges = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyEdge> valenceEdges = new IwTArray<IwPolyEdge>();
      OrigMesh.GetPolyEdges(polyEdges);
      // A fresh mark lets each vertex be handled once, through the first outgoing edge met.
      OrigMesh.NewMark();
      int count = 0;
      // Find the edges marked as cornervertex high valence/eccentric valence corners
      foreach (IwPolyEdge edge in polyEdges)
      {
        // Lamina vertices are marked but never become corners.
        if (!edge.StartVertex.IsMarked())
        {
          edge.StartVertex.Mark();
          if (!edge.StartVertex.IsLaminaVertex())
          {
            edge.StartVertex.GetPolyEdges(ccwEdges);
            bool vertexSmoothed = false;
            foreach (IwPolyEdge ccwEdge in ccwEdges)
            {
              // Any manifold edge around the vertex that is not smooth rules the vertex out.
              if (ccwEdge.IsManifold() && !ExtensionMethodsMeshToNurbs.Attr(ccwEdge).IsSmooth)
              {
                vertexSmoothed = true;
                break;
              }
            }
            if (!vertexSmoothed)
            {
              // Only valences below 8 are handled, and T-vertices are left out; valences 5 to 7
              // are counted as high valence.
              int valence = ExtensionMethodsMeshToNurbs.GetStartVertexValence(edge);
              if (valence < 8 && !ExtensionMethodsMeshToNurbs.Attr(edge.StartVertex).isTVertex)
              {
                if (valence > 4)
                {
                  count++;
                }
                // Valence 3 or 5 to 7 qualifies when the binormal angles of its edges span at most
                // 60 degrees.
                if (valence > 4 || valence == 3)
                {
                  // Minimum starts at a very large value so the first angle always replaces it.
                  double minimum = 1.7976931348623158e+307;
                  double maximum = 0;
                  foreach (IwPolyEdge ccwEdge in ccwEdges)
                  {
                    double angleDeg = ccwEdge.CalculateBinormalAngleInDegrees();
                    minimum = Math.Min(minimum, angleDeg);
                    maximum = Math.Max(maximum, angleDeg);
                  }
                  double range = maximum - minimum;
                  // Example: angles of 170, 185 and 200 degrees span 30, so the edge is kept; 150
                  // and 220 span 70, so it is not.
                  if (range <= 60)
                    valenceEdges.Add(edge);
                }
              }
            }
          }
        }
      }
      int veCount = valenceEdges.Size;
      // Records the count of valence 5 to 7 vertices found above, not the number of patches to
      // build.
      NumberHighValenceVertices = count;
      int maxIndex = 0;
      Console.WriteLine("Number High Valence Corner Patchs {0}", veCount);
      // Each index owns its own vertex, since only one edge per vertex was collected, so the
      // attribute writes do not overlap between iterations.
      Parallel.For(0, veCount, ParallelOptions, i =>
      {
        maxIndex = Math.Max(i, maxIndex);
        double percentage = (maxIndex + 1.0) / veCount;
        ProgressTracker.UpdateCurrentTaskPercentageThreaded(percentage);
        IwPolyEdge edge = valenceEdges[i];
        IwSurface cornerSurface = CreateVertexCornerPatch(edge, useCornerVertex);
        if (cornerSurface != null)
        {
          // The older corner surface is disposed only when the vertex will be moved; with
          // useCornerVertex true the reference is replaced without disposal.
          if (!useCornerVertex && ExtensionMethodsMeshToNurbs.Attr(edge.StartVertex).cornerSurface != null)
            ExtensionMethodsMeshToNurbs.Attr(edge.StartVertex).cornerSurface.Dispose();
          ExtensionMethodsMeshToNurbs.Attr(edge.StartVertex).cornerSurface = cornerSurface;
          if (!useCornerVertex)
          {
            IwVector3d vertexPoint = edge.StartPoint;
            // The vertex is projected onto the new surface to find its closest point.
            cornerSurface.DropPoint(vertexPoint, out IwVector2d dropParameter);
            cornerSurface.EvaluatePoint(dropParameter, out IwVector3d newVertex);
            double edgeLength = edge.Length();
            // Returning here ends only this iteration: a move larger than half the edge length,
            // for example 1.5 on an edge of length 2, leaves the vertex where it was.
            if (newVertex.DistanceBetween(edge.StartPoint) > edgeLength / 2)
              return;
            // The vertex is moved only after the surface is stored, so later readers of
            // cornerSurface see the surface the point came from.
            edge.StartVertex.Point = newVertex;
            edge.StartVertex.Point = newVertex;
          }
        }
      });
    } // end CreateHighValenceCornerPatches()
       
    /// <summary>
    /// Splits an original edge at a fraction of its base curve parameter range, adds attribute
    /// slots for the new edge and vertex, and divides the parameter span between the old edge, the
    /// new edge and their radial partners.
    /// </summary>
    internal IwPolyEdge SplitOrigMeshEdge(IwPolyEdge edgeToSplit, double splitValue)
    {
      IwCurve baseCurve = ExtensionMethodsMeshToNurbs.Attr(edgeToSplit).baseCurve;

      // Linear interpolation of the edge's span: start 0, end 1 and splitValue 0.25 give 0.25; on
      // a reversed span from 1 to 0 the same value gives 0.75.
      double parameter = ExtensionMethodsMeshToNurbs.Attr(edgeToSplit).startParameter + splitValue * (ExtensionMethodsMeshToNurbs.Attr(edgeToSplit).endParameter - ExtensionMethodsMeshToNurbs.Attr(edgeToSplit).startParameter);
      baseCurve.EvaluatePoint(parameter, out IwVector3d point);

      IwVector3d newNormal = (ExtensionMethodsMeshToNurbs.Attr(edgeToSplit).startVertexNormal + ExtensionMethodsMeshToNurbs.Attr(edgeToSplit.CCWPolyEdge).startVertexNormal) / 2;

      edgeToSplit.PolyFace.MakeVertexSplitPolyEdge(edgeToSplit, point, out IwPolyEdge newEdge, out IwPolyVertex newVertex);
      // The new slot's index is the list size before Add, so UserIndex1 points at the entry added
      // next.
      newEdge.UserIndex1 = m_polyEdgeAttributes.Size;
      m_polyEdgeAttributes.Add(new IwPolyEdgeMTNAttributes());
      newVertex.UserIndex1 = m_polyVertexAttributes.Size;      
      m_polyVertexAttributes.Add(new IwPolyVertexMTNAttributes());

      // The new edge takes the upper part of the span, from the split parameter to the old end, on
      // the same base curve.
      ExtensionMethodsMeshToNurbs.Attr(newEdge).startParameter = parameter;
      ExtensionMethodsMeshToNurbs.Attr(newEdge).endParameter = ExtensionMethodsMeshToNurbs.Attr(edgeToSplit).endParameter;
      ExtensionMethodsMeshToNurbs.Attr(newEdge).baseCurve = baseCurve;
      ExtensionMethodsMeshToNurbs.Attr(newEdge).startVertexNormal = newNormal;      

      ExtensionMethodsMeshToNurbs.Attr(newVertex).valence = 4;
      IwPolyVertAuxData auxData = new IwPolyVertAuxData();
      auxData.m_vNormal = newNormal;
      newEdge.SetAuxData(auxData);

      // Set before the radial update below, which reads this value, so the radial edge gets the
      // split parameter as its start.
      ExtensionMethodsMeshToNurbs.Attr(edgeToSplit).endParameter = parameter;

      // After the split the radial of edgeToSplit gets its own new attribute slot, with the span
      // reversed: from the split parameter back to the original start.
      IwPolyEdge newRadialEdge = edgeToSplit.Radial;
      if (newRadialEdge != null)
      {
        newRadialEdge.UserIndex1 = m_polyEdgeAttributes.Size;
        m_polyEdgeAttributes.Add(new IwPolyEdgeMTNAttributes());

        ExtensionMethodsMeshToNurbs.Attr(newRadialEdge).startParameter = ExtensionMethodsMeshToNurbs.Attr(edgeToSplit).endParameter;
        ExtensionMethodsMeshToNurbs.Attr(newRadialEdge).endParameter = ExtensionMethodsMeshToNurbs.Attr(edgeToSplit).startParameter;
        ExtensionMethodsMeshToNurbs.Attr(newRadialEdge).baseCurve = baseCurve;
        ExtensionMethodsMeshToNurbs.Attr(newRadialEdge).startVertexNormal = newNormal;
        auxData = new IwPolyVertAuxData();
        auxData.m_vNormal = newNormal;
        newRadialEdge.SetAuxData(auxData);
      }

      // The radial of the new edge keeps its existing slot and only gets the new edge's span
      // reversed.
      IwPolyEdge ccwEdge = newEdge.Radial;
      if (ccwEdge != null)
      {
        ExtensionMethodsMeshToNurbs.Attr(ccwEdge).startParameter = ExtensionMethodsMeshToNurbs.Attr(newEdge).endParameter;
        ExtensionMethodsMeshToNurbs.Attr(ccwEdge).endParameter = ExtensionMethodsMeshToNurbs.Attr(newEdge).startParameter;
      }
      return newEdge;
    }

    /// <summary>
    /// Returns the edge just after the run of CW edges that share the start edge's base curve
    /// object; the test is reference identity, so two distinct curves with equal geometry count as
    /// different.
    /// </summary>
    internal IwPolyEdge GetFirstEdgeOnOtherCWQuadSide(IwPolyEdge startEdge)
    {
      //walk the cw faces while the base curves match. After the loop, Cw
      //is at the first cw polyedge for the pair of quad sides that don't
      //match the starting edge.
      while (ReferenceEquals(ExtensionMethodsMeshToNurbs.Attr(startEdge).baseCurve, ExtensionMethodsMeshToNurbs.Attr(startEdge.CWPolyEdge).baseCurve))
      {
        // Steps clockwise one edge at a time while the next edge still has the same base curve.
        startEdge = startEdge.CWPolyEdge;
      }

      //the next edge is the first edge on the correct side.
      return startEdge.CWPolyEdge;
    }

    #endregion
  }

}
