/*
 * Keeps a sketch's faces in step with a solid and edits the handle vertices of Bezier points.
 * UpdateFaces pairs each solid face with an existing sketch face by centroid distance and similar
 * area. It then rebuilds the paired or new faces from the solid's loops and edge tags, disposes
 * the leftovers, and renumbers both sides so each solid face shares its sketch face's ID.
 * SetBezierPointTypes reads the derivatives of each Bezier edge at a free point and adds, trims or
 * removes the vertices held by an IwSketchPointEdge, which GetBezierPointType later reads back.
 * The remaining methods check geometry and link integrity or wrap the sketch's lists of
 * primitives, dimensions, constraints, faces, edges and vertices.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Sketch
{
  public partial class IwSketch : IwTopology
  {
    /// <summary>Updates the faces in a sketch after a solid has been updated.</summary>
    /// <returns>Nothing.</returns>
    public void UpdateFaces(IwBrep brep)
    {
      // Both face lists are read once up front; sketchFaces is the pre-update set that the
      // matching pass below draws from.
      IwTArray<IwFace> solidFaces = brep.GetFaces();
      IwTArray<IwSketchFace> sketchFaces = GetFaces();

      // samePartnerMap ends up holding every solid face, paired with either a matched old sketch
      // face or a new one; partedFaces marks sketch faces already claimed so no sketch face is
      // paired twice.
      Dictionary<IwFace, IwSketchFace> samePartnerMap = new Dictionary<IwFace, IwSketchFace>();
      HashSet<IwSketchFace> partedFaces = new HashSet<IwSketchFace>();
      // Scratch array passed to every ComputeProperties call in this method.
      IwTArray<IwVector3d> vertices = new IwTArray<IwVector3d>();
      Dictionary<IwFace, double> faceAreaMap = new Dictionary<IwFace, double>();

      foreach (IwFace solidFace in solidFaces)
      {
        double faceArea;

        // Area and centroid of the solid face, computed about the origin; only these two outputs
        // are used for matching.
        solidFace.ComputeProperties(new IwVector3d(0.0, 0.0, 0.0), out faceArea, out _, out _, out IwVector3d faceCentroid, vertices, 0.0, 0.0);

        // Near the largest double, so any real distance beats it; despite its name it tracks the
        // smallest centroid distance found so far.
        double minArea = 1.7976931348623158e+307;
        IwSketchFace minSketchFace = null;
        foreach (IwSketchFace sketchFace in sketchFaces)
        {
          // Matching is greedy: a sketch face taken by an earlier solid face is not offered again,
          // so the order returned by brep.GetFaces decides contested faces.
          if (partedFaces.Contains(sketchFace)) continue;

          double distance = faceCentroid.DistanceBetween(sketchFace.FaceCentroid);

          // A candidate needs an area difference under 20% of the solid face's area and a closer
          // centroid than any earlier candidate. Example: solid area 10 and sketch area 11.5 give
          // 0.15 and qualify; 13 gives 0.3 and is skipped.
          if (Math.Abs(faceArea - sketchFace.FaceArea) / faceArea < 0.2 && distance < minArea)
          {
            minArea = distance;
            minSketchFace = sketchFace;
          }
        }
        // A solid face with no candidate stays out of the map here and gets a fresh sketch face in
        // the second pass.
        if(minSketchFace != null)
        {
          partedFaces.Add(minSketchFace);
          samePartnerMap.Add(solidFace, minSketchFace);
        }
      }

      HashSet<IwSketchFace> updatedSketchFaces = new HashSet<IwSketchFace>();
      // Second pass rebuilds sketch data for every solid face, whether it was matched or not.
      foreach (IwFace solidFace in solidFaces)
      { 
        IwSketchFace sketchFace = null;        

        if (samePartnerMap.ContainsKey(solidFace))
        {
          sketchFace = samePartnerMap[solidFace];
          // Reset clears the matched face before its loops, reference lists and geometry are
          // filled again below.
          sketchFace.Reset();
          updatedSketchFaces.Add(sketchFace);
        }
        else 
        {
          // No close match, so a new sketch face is created for this sketch and recorded so the ID
          // copy at the end covers it too.
          sketchFace = new IwSketchFace(this);                    
          // associate the topology to the original
          samePartnerMap.Add(solidFace, sketchFace);
          updatedSketchFaces.Add(sketchFace);
        }

        IwSurface clonedSurface;
        // The sketch face gets its own copy of the surface rather than sharing the solid's
        // instance.
        solidFace.Surface.Copy(out clonedSurface);
        sketchFace.Surface = clonedSurface;

        IwTArray<IwLoopuse> loopUses =  solidFace.GetUpwardLoopuses();
        // Intervals are gathered across all loops and assigned in one step after the loop walk,
        // staying parallel to the ID, index and orientation lists.
        IwTArray<IwExtent1d> referenceIntervals = new IwTArray<IwExtent1d>();
        foreach (IwLoopuse loopuse in loopUses)
        {
          IwTArray<IwEdgeuse> edgeUses = loopuse.GetEdgeuses();
          // Loops stores one edge count per loop, so the flat reference lists can be split back
          // into loops; e.g. an outer loop of 4 edges and a hole of 1 give Loops 4, 1 and five
          // reference entries.
          sketchFace.Loops.Add(edgeUses.Size);
          
          foreach (IwEdgeuse edgeuse in edgeUses)
          {
            IwCurve curve =  edgeuse.Edge.Curve;
            IwExtent1d interval =  edgeuse.Edge.Interval;
            // True when the edge use runs the same way as its edge.
            bool orientation = edgeuse.Orientation == IwOrientationType.SameOrientation ? true : false;
           
            // Each solid edge curve is expected to carry tag attribute 106, whose GUID and ordinal
            // name the sketch curve and primitive it came from.
            IwTagAttribute idAttribute = curve.FindAttribute(106) as IwTagAttribute;
            if (idAttribute == null)
            {
              // Without the tag the edge adds no reference entries and the walk moves on.
              IwAssert.Fails("Missing ID on Curve from Sketch");
              continue;
            }

            sketchFace.ReferenceEdgeIDs.Add(idAttribute.FirstGUID);
            sketchFace.ReferenceEdgePrimitiveIndex.Add(idAttribute.FirstOrdinal);
            referenceIntervals.Add(interval);
            sketchFace.ReferenceCurveOrientations.Add(orientation);
            
          }         
        }

        sketchFace.ReferenceCurveIntervals = referenceIntervals;
        // Area and centroid are stored on the sketch face so the next UpdateFaces call can match
        // against them.
        solidFace.ComputeProperties(new IwVector3d(0.0, 0.0, 0.0), out double area, out _, out _, out IwVector3d centroid, vertices, 0.0, 0.0);
        sketchFace.FaceArea = area;
        sketchFace.FaceCentroid = centroid;
      }

      // Re-read because new faces were added above; any face not touched in this update paired
      // with no solid face and is disposed.
      sketchFaces = GetFaces();
      foreach (IwSketchFace sketchFace in sketchFaces)
      {
        if (updatedSketchFaces.Contains(sketchFace)) continue;
        sketchFace.Dispose();
      }
      // Read again after disposal so IDs are assigned over the surviving faces only.
      sketchFaces = GetFaces();

      // IDs are dense from 0 in list order; e.g. three surviving faces get 0, 1 and 2.
      for (int i = 0; i < sketchFaces.Size; i++)
      {
        sketchFaces[i].UniqueId = i;
      }
      // The face GUID mapping is rebuilt from the renumbered list, so it must follow the
      // renumbering.
      FaceGuidMapper.GenerateFromObjectList(sketchFaces);
     

      // Every solid face is in the map, so each one takes the UniqueId of its sketch face, giving
      // both sides matching IDs.
      foreach (KeyValuePair<IwFace, IwSketchFace> pair in samePartnerMap)
      {
        IwFace modelFace = pair.Key;
        IwSketchFace sketchFace = pair.Value;
        modelFace.UniqueId = sketchFace.UniqueId;
      }

      // The brep rebuilds its own ID mappers from the IDs just copied, which is why this comes
      // after the copy loop.
      brep.IDMappersGenerateUsingExistingUniqueIDs();
    }

    /// <summary>Remove a sketch vertex that has no relationships.</summary>
    /// <param name="vertex"> The vertex to remove.</param>
    /// <returns>Nothing.</returns>
    public void RemoveUnReferencedSketchVertex(IwSketchVertex vertex)
    {
      IwTArray<IwSketchEdge> edges = new IwTArray<IwSketchEdge>(32);
      
      // Only edge membership is checked; a null vertex, or one still used by any edge, is left
      // alone.
      if (vertex != null && vertex.Edges.Size == 0)
      {
        vertex.Dispose();        
      }
    }

    /// <summary>Moves the last curve to be the last index in the edge list.  This will put it ahead of new sketch points.</summary>
    /// <returns>Nothing.</returns>
    public void PushBackLastSketchCurve()
    {
      IwTArray<IwSketchEdge> edges = new IwTArray<IwSketchEdge>(32);

      GetEdges(edges, false);
      // With zero or one edge nothing moves.
      if (edges.Size > 1)
      {
        int index = edges.Size - 2; // Cannot be the last curve.  Last curve could be referenced by the dimensions.
        // For edges A, B, C, B is taken out and re-added through PostInsert, the same call the
        // Insert methods use when no anchor is given.
        IwSketchEdge edgeToMove = edges[index];
        m_sketchEdgeListHead.Remove(edgeToMove);
        m_sketchEdgeListHead.PostInsert(edgeToMove);
      }
    }

    /// <summary>Projects the sketch points onto the sketch curve.</summary>
    /// <param name="sketchPoints"> Sketch points to project.</param>
    /// <returns>Nothing.</returns>
    public void VerticesOntoCurve(IwTArray<IwSketchVertex> sketchPoints)
    {
      _ = sketchPoints[0];
       
      for(int i = 0; i < sketchPoints.Size; i++)
      {
        // Each vertex projects itself through OntoCurve, in array order.
        sketchPoints[i].OntoCurve();
      }
    }

    /// <summary>Determines if the sketch has valid geometry.</summary>
    /// <returns> True if the geometry is valid.</returns>
    public bool IsValidGeometry()
    {
      // Returns false on the first degenerate line or arc and true otherwise, including for a
      // sketch with no edges.
      IwTArray<IwSketchEdge> edges = GetEdges();
      
      foreach(IwSketchEdge edge in edges)
      {
        if(edge.IsLine)
        {
          // A line whose ends are closer than 1e-12 has no length.
          if(edge.StartPoint.DistanceBetween(edge.EndPoint) < 1e-12) return false;
        }
        if(edge.IsArc)
        {
          // For an arc, the ends must be apart, and each end must be apart from the next-to-last
          // vertex; with three vertices that is the second, so an end that coincides with it
          // fails.
          if(edge.StartPoint.DistanceBetween(edge.EndPoint) < 1e-12) return false;
          IwTArray<IwSketchVertex> vertices = edge.Vertices;
          IwVector3d vec1 = vertices.FirstElement.Point - vertices.NextToLastElement.Point;
          IwVector3d vec2 = vertices.LastElement.Point  - vertices.NextToLastElement.Point;
          if(vec1.Length() < 1e-12) return false;
          if(vec2.Length() < 1e-12) return false;
        }                
      }
      return true;
    }

    /// <summary>Validates that all the pointers are correct.</summary>
    /// <returns> Nothing.  Asserts if a pointer is not valid.</returns>
    public void ValidatePointers()
    {
      // Checks that every link is mirrored on the other side: vertex to edge, vertex to
      // constraint, edge to vertex, edge to constraint, and constraint or dimension to its
      // vertices and edges. It asserts and stops at the first problem found.
      IwTArray<IwSketchVertex> vertices = GetVertices();
      IwTArray<IwSketchEdge> edges = GetEdges();
      IwTArray<IwConstraintOrDimensionAbstract> constraintAndDims = GetConstraintsAndDimensions();

      // Vertex Asserts
      foreach (IwSketchVertex vertex in vertices)
      {
        // IDs below 1 are treated as unassigned.
        if(vertex.UniqueId < 1)
        {
          IwAssert.Fails("Missing ID on Vertex");
          return;
        }
        // Each edge listed on the vertex must list the vertex back.
        foreach (IwSketchEdge edge in vertex.Edges)
        {
          bool bValid = false;
          foreach (IwSketchVertex vertInEdge in edge.Vertices)
          {
            if (vertInEdge == vertex)
            {
              bValid = true;
            }
          }
          if (!bValid)
          {
            IwAssert.Fails("Validate Pointers");
            return;
          }
        }
        // Same back-reference test for the constraints attached to the vertex.
        foreach (IwSketchConstraint constraint in vertex.Constraints)
        {
          bool bValid = false;
          foreach (IwSketchVertex vertInConstraint in constraint.Vertices)
          {
            if (vertInConstraint == vertex)
            {
              bValid = true;
            }
          }

          if (!bValid)
          {
            IwAssert.Fails("Validate Pointers");
            return;
          }
        }
      }
      // Edge Asserts
      foreach (IwSketchEdge edge in edges)
      {
        if (edge.UniqueId < 1)
        {
          IwAssert.Fails("Missing ID on Edge");
          return;
        }
        // Each vertex of the edge must list this edge among its edges.
        foreach (IwSketchVertex vertex in edge.Vertices)
        {
          bool bValid = false;
          foreach (IwSketchEdge edgeInVert in vertex.Edges)
          {
            if (edgeInVert == edge)
            {
              bValid = true;
            }
          }
          if (!bValid)
          {
            IwAssert.Fails("Validate Pointers");
            return;
          }
        }
        // Each constraint on the edge must list the edge back.
        foreach (IwSketchConstraint constraint in edge.Constraints)
        {
          bool bValid = false;
          foreach (IwSketchEdge edgeInConstr in constraint.Edges)
          {
            if (edgeInConstr == edge)
            {
              bValid = true;
            }
          }

          if (!bValid)
          {
            IwAssert.Fails("Validate Pointers");
            return;
          }
        }
      }

      // Constraint Asserts
      foreach (IwConstraintOrDimensionAbstract constrOrDim in constraintAndDims)
      {
        // A constraint or dimension without an ID fails the same way.
        if (constrOrDim.UniqueId < 1)
        {
          IwAssert.Fails("Missing ID on Constraint or dimension");
          return;
        }
        // A vertex counts as linked if this object appears in either its constraint list or its
        // dimension list, since one loop handles both kinds.
        foreach (IwSketchVertex vertex in constrOrDim.Vertices)
        {
          bool bValid = false;
          foreach (IwSketchConstraint vertConstraints in vertex.Constraints)
          {
            if (vertConstraints == constrOrDim)
            {
              bValid = true;              
            }
          }
          foreach (IwSketchDimension vertDims in vertex.Dimensions)
          {
            if (vertDims == constrOrDim)
            {
              bValid = true;              
            }
          }

          if (!bValid)
          {
            IwAssert.Fails("Validate Pointers");
            return;
          }
        }

        // Same two-list test for the edges referenced by the constraint or dimension.
        foreach (IwSketchEdge edge in constrOrDim.Edges)
        {
          bool bValid = false;
          foreach (IwSketchConstraint edgeConstraints in edge.Constraints)
          {
            if (edgeConstraints == constrOrDim)
            {
              bValid = true;              
            }
          }
          foreach (IwSketchDimension edgeDims in edge.Dimensions)
          {
            if (edgeDims == constrOrDim)
            {
              bValid = true;              
            }
          }
          if (!bValid)
          {
            IwAssert.Fails("Validate Pointers");
            return;
          }
        }
      }
    }

    /// <summary>Determines what type of bezier point it is.</summary>
    /// <param name="pSketchPoint"> The bezier point.</param>
    /// <returns>The type of bezier point, e.g. corner, bezier corner, smooth.</returns>
    public IwBezierPointType GetBezierPointType(IwSketchVertex pSketchPoint)
    {
      IwTArray<IwSketchEdge> edgesAssociatedToVertex = new IwTArray<IwSketchEdge>(32);
      IwTArray<int> idxIntoEdge = new IwTArray<int>();

      // Gathers every edge touching the point; idxIntoEdge receives the point's position in each
      // edge but is not read here.
      pSketchPoint.GetEdges(edgesAssociatedToVertex, idxIntoEdge);

      // The first IwSketchPointEdge found decides the type; a point with none is reported as
      // Smooth.
      for (int i = 0; i < edgesAssociatedToVertex.Size; i++)
      {
        if (edgesAssociatedToVertex[i] is IwSketchPointEdge pointEdge)
        {
          return pointEdge.BezierPointType;
        }
      }

      return IwBezierPointType.Smooth;
    }

    /// <summary>Sets the point type of the sketch point.</summary>
    /// <param name="pSketchPoint"> Sketch point.</param>
    /// <param name="pSketchPointPicked"> The picked sketchpoint.</param>
    /// <param name="pSketchCurvePicked"> The picked sketchcurve.</param>
    /// <param name="ePointType"> The point type.</param>
    /// <returns>Nothing.</returns>
    public void SetBezierPointTypes(IwSketchVertex pSketchPoint, IwSketchVertex pSketchPointPicked, IwSketchEdge pSketchCurvePicked, IwBezierPointType ePointType)
    {
      // Works in stages. First it locates the free point, then it collects each Bezier edge
      // through it with its curve parameter and existing point edge. Last, for each edge it adds
      // or strips handle vertices to reach ePointType. Handles sit one third of a derivative away
      // from the point.
      IwTArray<IwSketchEdge> edgesAssociatedToVertex = new IwTArray<IwSketchEdge>(32);
      IwTArray<int> idxIntoEdge = new IwTArray<int>();
      // pSketchFreePoint is the on-curve point the handles belong to; it starts as the given
      // vertex and moves when a handle was passed instead.
      IwSketchVertex pSketchFreePoint = pSketchPoint;

      pSketchPoint.GetEdges(edgesAssociatedToVertex, idxIntoEdge);
      // Default position, overwritten for each Bezier edge below.
      int idx = 1;

      // The user has chosen a sketchpoint with a sketchcurve attached.  Set the corner points.
      // Go to the edge.
      if (pSketchPoint.VertexType > IwSketchVertexType.Smooth && edgesAssociatedToVertex.Size == 1)
      {
        // A vertex typed above Smooth with a single edge is treated as a handle owned by a point
        // edge; vertex 0 of that edge is the free point, and its edges replace the gathered list.
        IwSketchEdge edgeToChange = edgesAssociatedToVertex[0];
        if (edgeToChange.NumberVertices() > 0)
        {
          IwSketchVertex endPointOfCurve = edgeToChange.GetVertex(0);

          endPointOfCurve.GetEdges(edgesAssociatedToVertex, idxIntoEdge);
          pSketchFreePoint = endPointOfCurve;
        }
      }

      IwTArray<IwSketchEdge> pBezCurves = new IwTArray<IwSketchEdge>(32);
      IwTArray<double> tangentialLength = new IwTArray<double>(32);
      IwTArray<int> indexIntoCurve = new IwTArray<int>();
      IwTArray<IwSketchEdge> associatedSketchCurve = new IwTArray<IwSketchEdge>(32);

      for (int i = 0; i < edgesAssociatedToVertex.Size; i++)
      {
        // With a picked point, only edges for which it reports a Bezier point curve are kept; with
        // a picked curve, only that Bezier edge is kept.
        IwSketchEdge edgeWithVertex = edgesAssociatedToVertex[i];

        // Sketch points to consider are the picked sketch with a picked sketch curve
        // or just a picked sketch point. Get the other ones could be valid.
        if (pSketchPointPicked != null && pSketchPointPicked.GetBezierPointCurve(edgeWithVertex) == null)
        {
          continue;
        }

        if (edgeWithVertex.EdgeType == IwSketchEdgeType.Bezier)
        {
          // Should we anyway do stuff with the curve?
          if (pSketchCurvePicked != null && edgeWithVertex != pSketchCurvePicked)
          {
            continue;
          }

          // The curve's insert index is twice the vertex index, and -1 means the last vertex.
          // Example: 4 vertices and -1 give (4 - 1) * 2 = 6.
          idx = idxIntoEdge[i] * 2;
          if (idxIntoEdge[i] == -1)
          {
            idx = edgeWithVertex.NumberVertices() - 1;
            idx *= 2;
          }

          IwCurve sketchCurve = edgeWithVertex.Curve;
          // edge was created but never updated.
          if (sketchCurve == null)
          {
            // An edge that was built but never updated has no curve until UpdateCurve runs.
            edgeWithVertex.UpdateCurve();
            sketchCurve = edgeWithVertex.Curve;
          }

          // Curve should exist now. Get the tangential length so that
          // we can remember where we wanted our new point to be, relative to the arclength of the curve
          if (sketchCurve != null)
          {
            double tangentialLengthAtPoint;
            // The tolerance scales with the curve: about 1e-6 for short curves, and e.g. length 99
            // gives 1e-4.
            double resolution = 1E-6 * (1.0 + sketchCurve.ApproximateLength(sketchCurve.NaturalInterval, 5));
            sketchCurve.DropPoint(sketchCurve.NaturalInterval, pSketchFreePoint.Point, null, resolution, null, out bool bHit, out tangentialLengthAtPoint, out _);

            if (!bHit)
            {
              // If the point does not drop onto the curve, the parameter falls back to the end of
              // the natural interval.
              tangentialLengthAtPoint = sketchCurve.NaturalInterval.Max;
            }

            // An edge reached twice is recorded once, which keeps the four parallel arrays aligned
            // by index.
            if (!pBezCurves.FindElement(edgeWithVertex, out _))
            {
              pBezCurves.Add(edgeWithVertex);
              tangentialLength.Add(tangentialLengthAtPoint);
              indexIntoCurve.Add(idx);
              associatedSketchCurve.Add(null);
              if (pSketchPointPicked != null)
              {
                // The picked point's Bezier point curve for this edge is the first guess at the
                // point edge holding the handles.
                associatedSketchCurve[associatedSketchCurve.Size - 1] = pSketchPointPicked.GetBezierPointCurve(edgeWithVertex);
              }
              // An invisible referenced edge that is not a single-point edge, and whose output
              // dependents include this Bezier edge, overrides that guess.
              for (int j = 0; j < edgesAssociatedToVertex.Size; j++)
              {
                IwSketchEdge viewingEdge = edgesAssociatedToVertex[j];
                if (!viewingEdge.IsSinglePointEdge && viewingEdge.Classification == IwSketchEdgeClassification.InvisibleReferenced)
                {
                  if (viewingEdge.OutputDependentEdges.FindElement(edgeWithVertex, out _))
                  {
                    associatedSketchCurve[associatedSketchCurve.Size - 1] = viewingEdge;
                  }
                }
              }
            }
          }
        }
      }

      // Each recorded Bezier edge is edited independently.
      for (int i = 0; i < pBezCurves.Size; i++)
      {
        IwSketchEdge sketchCurve = pBezCurves[i];
        IwCurve curve = sketchCurve.Curve;
        double tangential = tangentialLength[i];
        int index = indexIntoCurve[i];
        // Evaluate fills three-slot arrays indexed by derivative order, so slot 1 is the tangent
        // and slot 2 the second derivative.
        IwVector3d[] derivatives = new IwVector3d[3];
        IwSketchPointEdge associatedSketchCurveObject = associatedSketchCurve[i] as IwSketchPointEdge;

        IwVector3d[] origDerivativeTwo = new IwVector3d[3];
        IwVector3d[] derivativesAtTan = new IwVector3d[3];
        IwExtent1d curveInterval = curve.NaturalInterval;
        double curveLength = curve.ApproximateLength(curveInterval, 10);

        // Get the derivatives at the tangential length.
        curve.Evaluate(tangential, 2, true, derivativesAtTan);
        // Get the derivatives at the tangential length for the 2nd derivative since it's left and right dependent.
        curve.Evaluate(tangential, 2, false, origDerivativeTwo);

        // The tolerance for the closed test follows the curve length, like the drop tolerance
        // above.
        double dLen = 1E-6 * (1.0 + curveLength);
        // On a closed curve, a parameter at either end of the interval lies on the seam. The two
        // sides are then evaluated just inside Min and just inside Max, so the left and right
        // derivatives come from opposite sides of the seam.
        if (curve.IsClosed(curveInterval, dLen)
          && curveInterval.IsValueOnBoundary(tangential, 1e-06))
        {
          // Moving by a just a small bit gets the other side.
          // User could have clicked exactly at the knot, gotta do a free evaluation.
          tangential = curveInterval.Min;
          curve.Evaluate(tangential + 1e-12, 2, true, derivativesAtTan);
          tangential = curveInterval.Max;
          curve.Evaluate(tangential - 1e-12, 2, false, origDerivativeTwo);
        }

        // Smooth vertex is in the middle of the smoothing derivatives.
        derivatives[1] = (derivativesAtTan[1] + origDerivativeTwo[1]) / 2;
        // Averaging the two sides gives the tangent and second derivative used for a smooth point;
        // where both sides agree, the average equals either one.
        derivatives[2] = (derivativesAtTan[2] + origDerivativeTwo[2]) / 2;

        // Easy case is just remove all the other points but the first one
        // and set the point to smooth.
        if (ePointType == IwBezierPointType.Smooth)
        {
          // Going to Smooth removes the point edge when one exists. Every vertex is detached, all
          // but vertex 0 are disposed, the edge is unlinked from the curve's inputs and then
          // disposed. Without a point edge nothing changes.
          if (associatedSketchCurveObject != null)
          {
            IwTArray<IwSketchVertex> verticesToRemove = associatedSketchCurveObject.Vertices;
            for (int j = 0; j < verticesToRemove.Size; j++)
            {
              IwSketchVertex removeThis = verticesToRemove[j];
              removeThis.RemoveEdge(associatedSketchCurveObject);
              if (j > 0 && removeThis != null)
              {
                removeThis.Dispose();                
              }
            }
            // Remove so that vertices don't try to reference what might not exist later.
            if (sketchCurve != null)
            {
              sketchCurve.UnlinkInputReferenceObjects(associatedSketchCurveObject);
            }
            if (associatedSketchCurveObject != null)
            {
              associatedSketchCurveObject.Dispose();              
            }
          }
        }
        // Else need to make sure there are two points somewhere.
        else
        {
          // Don't update the point distance if the point is new.
          bool bNewCurveCreated = false;
          // Stays near the largest double unless the free point is a vertex of the curve with a
          // neighbour; the later caps test for that.
          double minDistance = 1.7976931348623158e+307;

          // Don't allow points to be placed past other points.
          if (sketchCurve.Vertices.FindElement(pSketchFreePoint, out int vertexIndex))
          {
            // Distance to the nearest neighbouring curve vertex later caps handle lengths, so
            // handles are not placed past neighbouring points.
            if (vertexIndex > 0 && vertexIndex < sketchCurve.NumberVertices())
            {
              IwSketchVertex leftPoint = sketchCurve.GetVertex(vertexIndex - 1);
              double distance = leftPoint.Point.DistanceBetween(pSketchFreePoint.Point);
              if (distance < minDistance) minDistance = distance;
            }
            if (vertexIndex < sketchCurve.NumberVertices() - 1)
            {
              IwSketchVertex rightPoint = sketchCurve.GetVertex(vertexIndex + 1);
              double distance = rightPoint.Point.DistanceBetween(pSketchFreePoint.Point);
              if (distance < minDistance) minDistance = distance;
            }
          }

          // If there was not a bezier point curve.
          if (associatedSketchCurveObject == null)
          {
            // Use the curve length to determine the new bezier point distance.
            if (derivatives[1].Length() < curveLength / 2.0
              && derivatives[1].Length() > 1e-12)
            {
              // With no point edge yet, the averaged tangent is stretched to half the curve length
              // if shorter, then capped at a third of minDistance. Example: curve length 12 and
              // tangent length 2 give 6; neighbours 9 and 6 away cap it at 2.
              derivatives[1].Unitize();
              derivatives[1] = derivatives[1] * (curveLength / 2.0);
            }

            if (minDistance < 1.7976931348623158e+307 &&
              derivatives[1].Length() > minDistance / 3.0)
            {
              derivatives[1].Unitize();
              derivatives[1] = derivatives[1] * minDistance / 3.0;
            }

            // InsertPoint receives ten times the clamped tangent.
            IwVector3d derivativeToUse = derivatives[1] * 10;

            // This also creates the duplicate point.
            sketchCurve.InsertPoint(pSketchFreePoint.Point, index, derivativeToUse, null, pSketchFreePoint);
            // The point edge InsertPoint adds is taken to be the free point's last edge;
            // bNewCurveCreated lets later code clamp the handles of a fresh point.
            associatedSketchCurveObject = pSketchFreePoint.Edges.LastElement as IwSketchPointEdge;
            bNewCurveCreated = true;
          }

          if (ePointType == IwBezierPointType.Corner)

          {
            if (associatedSketchCurveObject != null)
            {
              // Corner keeps only vertex 0 of the point edge; every later vertex is detached and
              // disposed.
              associatedSketchCurveObject.BezierPointType = IwBezierPointType.Corner;
              {
                IwTArray<IwSketchVertex> verticesToRemove = associatedSketchCurveObject.Vertices;
                for (int j = 1; j < verticesToRemove.Size; j++)
                {
                  IwSketchVertex removeThis = verticesToRemove[j];
                  removeThis.RemoveEdge(associatedSketchCurveObject);
                  if (j > 0 && removeThis != null)
                  {
                    removeThis.Dispose();                    
                  }
                }
              }
            }
          }
          else
          {
            // Remove other points.  Tangents and accelerations are dependent and do not store directional information.
            if (ePointType <= IwBezierPointType.BezierCorner && associatedSketchCurveObject.Vertices.Size > 3)
            {
              // For types up to BezierCorner, vertices from index 3 onward are detached and
              // disposed, leaving at most three.
              IwTArray<IwSketchVertex> verticesToRemove = associatedSketchCurveObject.Vertices;
              for (int j = 3; j < verticesToRemove.Size; j++)
              {
                IwSketchVertex removeThis = verticesToRemove[j];
                removeThis.RemoveEdge(associatedSketchCurveObject);
                if (removeThis != null)
                {
                  removeThis.Dispose();                  
                }
              }
            }
            // Create the tans and accels as opposed to HLVs.
            if (associatedSketchCurveObject.BezierPointType < IwBezierPointType.Corner &&
              ePointType >= IwBezierPointType.Corner ||
              associatedSketchCurveObject.BezierPointType == IwBezierPointType.Corner)
            {
              // Runs when moving from below Corner to Corner or above, or when the point edge is
              // currently Corner. It adds a forward FirstDeriv and a backward FirstDerivIn handle
              // a third of the averaged tangent on either side of the point.
              IwSketchVertex vert1d = new IwSketchVertex(this);
              vert1d.Point = pSketchFreePoint.Point + derivatives[1] / 3.0;
              // If this is a "bezier corner", the tangent does not have a length.
              if (ePointType == IwBezierPointType.BezierCorner)
              {
                // BezierCorner uses each side's own derivative instead of the average, so the two
                // handles may point in different directions and have different lengths.
                vert1d.Point = pSketchFreePoint.Point + derivativesAtTan[1] / 3.0;
              }
              vert1d.VertexType = IwSketchVertexType.FirstDeriv;
              associatedSketchCurveObject.AddSketchVertex(vert1d);

              IwSketchVertex vert1din = new IwSketchVertex(this);
              vert1din.Point = pSketchFreePoint.Point - derivatives[1] / 3.0;
              // If this is a "bezier corner", the tangent does not have a length.
              if (ePointType == IwBezierPointType.BezierCorner)
              {
                vert1din.Point = pSketchFreePoint.Point - origDerivativeTwo[1] / 3.0;
              }
              vert1din.VertexType = IwSketchVertexType.FirstDerivIn;
              associatedSketchCurveObject.AddSketchVertex(vert1din);
            }
            // Going from smooth to one of the other points with lower order.  Need to create the point.
            if (ePointType >= IwBezierPointType.Corner && ePointType <= IwBezierPointType.BezierCorner)
            {
              // For Corner through BezierCorner the type is set, and any handle not yet found is
              // created as above and counts as new.
              associatedSketchCurveObject.BezierPointType = ePointType;
              IwSketchVertex associatedSketchPoint = associatedSketchCurveObject.Vertices.LastElement;

              IwSketchVertex firstDerivPoint = pSketchFreePoint.GetAssocBezierPoint(IwSketchVertexType.FirstDeriv, sketchCurve);

              if (firstDerivPoint == null)
              {
                IwSketchVertex vert1d = new IwSketchVertex(this);
                vert1d.Point = pSketchFreePoint.Point + derivatives[1] / 3.0;
                // If this is a "bezier corner", the tangent does not have a length.
                if (ePointType == IwBezierPointType.BezierCorner)
                {
                  vert1d.Point = pSketchFreePoint.Point + derivativesAtTan[1] / 3.0;
                }
                vert1d.VertexType = IwSketchVertexType.FirstDeriv;
                associatedSketchCurveObject.AddSketchVertex(vert1d);
                firstDerivPoint = vert1d;
                bNewCurveCreated = true;
              }

              IwSketchVertex firstDerivInPoint = pSketchFreePoint.GetAssocBezierPoint(IwSketchVertexType.FirstDerivIn, sketchCurve);
              if (firstDerivInPoint == null)
              {
                IwSketchVertex vert1din = new IwSketchVertex(this);
                vert1din.Point = pSketchFreePoint.Point - derivatives[1] / 3.0;
                // If this is a "bezier corner", the tangent does not have a length.
                if (ePointType == IwBezierPointType.BezierCorner)
                {
                  vert1din.Point = pSketchFreePoint.Point - origDerivativeTwo[1] / 3.0;
                }
                vert1din.VertexType = IwSketchVertexType.FirstDerivIn;
                associatedSketchCurveObject.AddSketchVertex(vert1din);
                firstDerivInPoint = vert1din;
                bNewCurveCreated = true;
              }

              IwSketchVertex smoothPoint = pSketchFreePoint.GetAssocBezierPoint(IwSketchVertexType.Smooth, sketchCurve);

              if (smoothPoint != null && firstDerivPoint != null && firstDerivInPoint != null)
              {
                // Forward and back are the offsets of the two handles from the smooth point.
                IwVector3d derivativeForward = firstDerivPoint.Point - smoothPoint.Point;
                IwVector3d derivativeBack = smoothPoint.Point - firstDerivInPoint.Point;
                IwVector3d average = (derivativeForward + derivativeBack) / 2;

                // Tracing the two flag tests, the result is derivativeForward only when the in
                // handle is selected and the out handle is not. Every other combination ends with
                // derivativeBack, and both handles are then mirrored from that one vector.
                if (firstDerivInPoint.TestFlag(ListNodeBitFlags.SelectionBitFlag) ||
                  !firstDerivPoint.TestFlag(ListNodeBitFlags.SelectionBitFlag))
                {
                  average = derivativeForward;
                }
                if (!firstDerivInPoint.TestFlag(ListNodeBitFlags.SelectionBitFlag) ||
                  firstDerivPoint.TestFlag(ListNodeBitFlags.SelectionBitFlag))
                {
                  average = derivativeBack;
                }

                // The cap at a third of minDistance applies only when a handle was just created;
                // existing handle lengths are kept.
                if (minDistance < 1.7976931348623158e+307 && bNewCurveCreated &&
                  average.Length() > minDistance / 3.0)
                {
                  average.Unitize();
                  average *= minDistance / 3.0;
                }
                // Handles are written symmetric about the smooth point.
                firstDerivPoint.Point = smoothPoint.Point + average;
                firstDerivInPoint.Point = smoothPoint.Point - average;
              }
            }
            else if (ePointType == IwBezierPointType.BezierCorner)
            {
              associatedSketchCurveObject.BezierPointType = ePointType;
            }
            // Greater order converted to smooth.  Then make into accel and tangent.
            else if (associatedSketchCurveObject.BezierPointType < IwBezierPointType.Accel && ePointType >= IwBezierPointType.Accel)
            {
              // Raising to Accel or higher from below adds second-derivative and acceleration
              // vertices on both sides.
              IwSketchVertex vert2d = new IwSketchVertex(this);
              IwSketchVertex vertAccelBack = new IwSketchVertex(this);

              // Derivatives are re-evaluated slightly before the parameter when that stays inside
              // the interval; otherwise the averages are kept.
              if (tangential - 1e-06 > curveInterval.Min)
              {
                curve.Evaluate(tangential - 1e-06, 2, true, derivatives);
              }

              // length is |d1|² and cubeLen is |d1|⁴.
              double length = derivatives[1].LengthSquared();
              double cubeLen = length * length;

              IwVector3d normalDerivative = new IwVector3d(0.0, 0.0, 0.0);

              // Parametric to arclength space.
              if (cubeLen > 1e-12)
              {
                // With * as the vector cross product, (d1 × d2) × d1 / |d1|⁴ is the curvature
                // vector, which points toward the centre of curvature and whose length is the
                // curvature.
                normalDerivative = derivatives[1] * derivatives[2] * derivatives[1] / cubeLen;
              }

              // Check for straight lines and handle it.
              if (normalDerivative.LengthSquared() < 1e-12)
              {
                // A straight segment has no curvature, so d1 × Z is used instead: a unit vector
                // perpendicular to the tangent in the XY plane. Its length 1 makes dh equal 1
                // below.
                normalDerivative = derivatives[1] * new IwVector3d(0.0, 0.0, 1.0);
                if (normalDerivative.LengthSquared() > 1e-24)
                {
                  normalDerivative.Unitize();
                }
              }

              // dh becomes the radius of curvature, 1 / |curvature|, when the curvature is
              // nonzero.
              double dh = derivatives[1].Length();
              if (normalDerivative.LengthSquared() > 1e-24)
              {
                dh = 1.0 / normalDerivative.Length();
              }

              double length2 = derivatives[1].Length();

              // Kind of compress the curvature radius so the tangents don't fly all over the place.
              if (dh > length2)
              {
                // The radius is kept between |d1|/20 and |d1|; outside that range it becomes
                // |d1|/2. Example: with |d1| 10, radius 4 stays 4, while radius 30 or 0.2 becomes
                // 5.
                dh = length2 / 2.0;
              }
              if (dh < length2 / 20.0)
              {
                dh = length2 / 2.0;
              }

              // Only the direction is kept here; the length is applied as dh * 0.5 below.
              normalDerivative.Unitize();

              // Tangent handles are created if missing, using the re-evaluated derivative and with
              // no BezierCorner variant.
              IwSketchVertex oneDeriv = pSketchFreePoint.GetAssocBezierPoint(IwSketchVertexType.FirstDeriv, sketchCurve);
              IwSketchVertex oneDerivIn;
              if (oneDeriv == null)
              {
                IwSketchVertex vert1d = new IwSketchVertex(this);
                vert1d.Point = pSketchFreePoint.Point + derivatives[1] / 3.0;
                vert1d.VertexType = IwSketchVertexType.FirstDeriv;
                associatedSketchCurveObject.AddSketchVertex(vert1d);
                oneDeriv = vert1d;
              }

              oneDerivIn = pSketchFreePoint.GetAssocBezierPoint(IwSketchVertexType.FirstDerivIn, sketchCurve);
              if (oneDerivIn == null)
              {
                IwSketchVertex vert1din = new IwSketchVertex(this);
                vert1din.Point = pSketchFreePoint.Point - derivatives[1] / 3.0;
                vert1din.VertexType = IwSketchVertexType.FirstDerivIn;
                associatedSketchCurveObject.AddSketchVertex(vert1din);
                oneDerivIn = vert1din;
              }

              // AccelDeriv sits at the midpoint between the point and its forward handle, pulled
              // back along the normal by a tenth of the handle length; e.g. a handle 5 long gives
              // a 0.5 shift.
              IwVector3d averageWholeCurve = (oneDeriv.Point + pSketchFreePoint.Point) / 2;
              IwVector3d s = oneDeriv.Point - pSketchFreePoint.Point;
              IwVector3d derivativeAdjustment = s.Length() / 10 * normalDerivative;
              IwVector3d average = (oneDerivIn.Point + pSketchFreePoint.Point) / 2;

              averageWholeCurve = averageWholeCurve - derivativeAdjustment;

              normalDerivative = normalDerivative * dh * 0.5;

              // SecondDeriv is placed half the clamped radius along the normal from the point.
              vert2d.Point = pSketchFreePoint.Point + normalDerivative;
              vert2d.VertexType = IwSketchVertexType.SecondDeriv;
              associatedSketchCurveObject.AddSketchVertex(vert2d);

              vertAccelBack.VertexType = IwSketchVertexType.AccelDeriv;
              vertAccelBack.Point = averageWholeCurve;

              IwSketchVertex vert2din = new IwSketchVertex(this);
              IwSketchVertex vertAccelBackIn = new IwSketchVertex(this);
              // Curvature just after the parameter is compared with the side used above. If the
              // cross products point opposite ways, the curve bends the other way there, so the
              // incoming normal and shift are flipped.
              if (tangential + 1e-06 < curveInterval.Max)
              {
                IwVector3d[] origDerivativesMinus = new IwVector3d[3];
                // The modify was to the left of the knot point.
                curve.Evaluate(tangential + 1e-06, 2, true, origDerivativesMinus);
                IwVector3d crossed = derivatives[1] * derivatives[2];
                IwVector3d crossed2 = origDerivativesMinus[1] * origDerivativesMinus[2];
                if (crossed.Dot(crossed2) < 0.0)
                {
                  normalDerivative = -normalDerivative;
                  derivativeAdjustment = -derivativeAdjustment;
                }
              }

              vert2din.Point = pSketchFreePoint.Point + normalDerivative;
              vert2din.VertexType = IwSketchVertexType.SecondDerivIn;
              associatedSketchCurveObject.AddSketchVertex(vert2din);

              vertAccelBackIn.VertexType = IwSketchVertexType.AccelDerivIn;
              // AccelDerivIn uses the midpoint of the point and its back handle with the same,
              // possibly flipped, shift.
              vertAccelBackIn.Point = average - derivativeAdjustment;

              // The acceleration vertices are added after both second-derivative vertices, and the
              // type is set last.
              associatedSketchCurveObject.AddSketchVertex(vertAccelBack);
              associatedSketchCurveObject.AddSketchVertex(vertAccelBackIn);
              associatedSketchCurveObject.BezierPointType = ePointType;
            }
          }
        }
      }
    }

    public void InsertSketchPrimitive(IwSketchPrimitive primitiveToInsert, IwSketchPrimitive insertAfter = null)
    {
      // Inserts after the given primitive when one is supplied, otherwise through PostInsert; the
      // other Insert methods follow the same pattern for their own lists.
      if (insertAfter != null)
      {
        m_sketchPrimitiveListHead.InsertAfter(primitiveToInsert, insertAfter);
        return;
      }
      m_sketchPrimitiveListHead.PostInsert(primitiveToInsert);
    }

    public void InsertSketchDimension(IwSketchDimension dimensionToInsert, IwSketchDimension insertAfter = null)
    {
      // Same anchored-or-PostInsert choice for the dimension list.
      if (insertAfter != null)
      {
        m_sketchDimensionListHead.InsertAfter(dimensionToInsert, insertAfter);
        return;
      }
      m_sketchDimensionListHead.PostInsert(dimensionToInsert);
    }

    public void InsertSketchConstraint(IwSketchConstraint constraintToInsert, IwSketchConstraint insertAfter = null)
    {
      // Same pattern for the constraint list.
      if (insertAfter != null)
      {
        m_sketchConstraintListHead.InsertAfter(constraintToInsert, insertAfter);
        return;
      }
      m_sketchConstraintListHead.PostInsert(constraintToInsert);
    }

    public void InsertSketchFace(IwSketchFace faceToInsert, IwSketchFace insertAfter = null)
    {
      // Same pattern for the face list.
      if (insertAfter != null)
      {
        m_sketchFaceListHead.InsertAfter(faceToInsert, insertAfter);
        return;
      }
      m_sketchFaceListHead.PostInsert(faceToInsert);
    }

    public void InsertSketchEdge(IwSketchEdge edgeToInsert, IwSketchEdge insertAfter = null)
    {
      // Same pattern for the edge list that PushBackLastSketchCurve reorders.
      if (insertAfter != null)
      {
        m_sketchEdgeListHead.InsertAfter(edgeToInsert, insertAfter);
        return;
      }
      m_sketchEdgeListHead.PostInsert(edgeToInsert);
    }

    public void InsertSketchVertex(IwSketchVertex vertToInsert, IwSketchVertex insertAfter = null)
    {
      // Same pattern for the vertex list.
      if (insertAfter != null)
      {
        m_sketchVertexListHead.InsertAfter(vertToInsert, insertAfter);
        return;
      }
      m_sketchVertexListHead.PostInsert(vertToInsert);
    }

    public void RemoveSketchConstraint(IwSketchConstraint constraintToRemove)
    {
      // Removes from the list only; the constraint is not disposed here.
      m_sketchConstraintListHead.Remove(constraintToRemove);
    }

    public void RemoveSketchEdge(IwSketchEdge edgeToRemove)
    {
      // Removes the edge from the list only; its vertex links are not touched here.
      m_sketchEdgeListHead.Remove(edgeToRemove);
    }

    public void RemoveSketchVertex(IwSketchVertex vertToRemove)
    {
      // Removes the vertex from the list only; it is not disposed here.
      m_sketchVertexListHead.Remove(vertToRemove);
    }

  }
}
