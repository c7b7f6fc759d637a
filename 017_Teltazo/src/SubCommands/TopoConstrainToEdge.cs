/*
 * Defines four SubD commands that tie selected control-mesh elements to the construction brep by
 * attaching constraint attributes. TopoConstrainToEdge splits the selection into faces, edges and
 * vertices. It may give faces a tangency override, and it matches each selected mesh edge to the
 * nearest brep edge, putting that constraint on the edge, its radial twin and its endpoints. A
 * second pass over the selected vertices places point constraints at corners, or best-fits
 * vertices when only vertices were selected, and then snaps the vertices to the brep. The other
 * three classes clear brep constraints on the selected vertices and attach one shared
 * multi-surface constraint of a fixed type. Every attribute change goes through an undoable
 * operation that the command records, so UndoInternal can replay it and Dispose can release it.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SubCommands
{
  /// <summary>
  /// Constrains the selected vertices and edges to the nearest edge in the construction brep.
  /// </summary>
  [Serializable]
  [PersistedContract("psiw.subcommands.topoconstraintoedge", 1)]
  public class TopoConstrainToEdge : TopoConstrainToFace
  {
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="executive"></param>
    public TopoConstrainToEdge(SubDExecutive executive)
      : base(executive)
    {
    }

    /// <summary>
    /// internal execution for hassle-free override by derived classes
    /// </summary>
    /// <returns></returns>
    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      // Clears the executive's brep constraint tweaker state before new constraints are built, so
      // this reset happens even when the method returns early below.
      SubDExec.BrepConstraintTweakerReset();
      // Marks the executive's geometry as invalid because the attribute and vertex changes below
      // alter it.
      SubDExec.Invalidate(ValidationTypes.Geometry);
      SubDExec.Invalidate(ValidationTypes.Geometry);
      // Captured before any attribute changes; this same list is used at the end to drop
      // reference-mesh constraints and to snap the vertices.
      IwTArray<IwPolyVertex> selVertices = SubDExec.CurrentSelection.GetPolyVertices();

      // Without a construction brep there is nothing to match against, so the method asserts and
      // returns without touching the control mesh.
      if (SubDExec.ConstraintBrep == null)
      {
        IwAssert.Fails();
        return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.GraphicalChangeOnly);
      }

      IwTArray<IwPolyFace> selFaces = new IwTArray<IwPolyFace>();
      IwTArray<IwPolyEdge> selEdges = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyVertex> selPolyVertices = new IwTArray<IwPolyVertex>();
      // The inherited helper fills the three arrays from the selection; when it returns false
      // nothing is constrained and only the result is returned.
      if (GetFaceedgesVerticesFromCurrentSelection(SubDExec.CurrentSelection, selFaces, selEdges, selPolyVertices))
      {
        // Boundary edges of the selected faces are appended to selEdges, so the edge loop below
        // constrains the face borders as well.
        if (selFaces.Size > 0)
          IwPolyModelerFunctions.GetEdgesSurroundingFaces(selFaces, selEdges);

        // special case for selected edges that all border one face
        if (selFaces.Size == 0 && selEdges.Size > 0 && selEdges[0].IsManifold())
        {
          // Looks for one face that every selected manifold edge borders on either side; oppFace
          // is that face and bEdgesAreSameFace stays true only while each later edge touches it.
          IwPolyEdge firstEdge = selEdges[0];
          IwPolyFace oppFace = null;
          bool bEdgesAreSameFace = true;
          foreach (IwPolyEdge currentEdge in selEdges)
          {
            // Non-manifold edges, the first edge and its radial twin are skipped without ending
            // the search, so a single selected edge never sets oppFace.
            if (currentEdge.IsManifold() && currentEdge != firstEdge && currentEdge.Radial != firstEdge)
            {
              if (oppFace == null)
              {
                // The first qualifying edge decides which of firstEdge's two sides is shared; if
                // the two edges share no face in any pairing, the search stops as failed.
                if (firstEdge.PolyFace == currentEdge.PolyFace)
                  oppFace = firstEdge.PolyFace;
                else if (firstEdge.PolyFace == currentEdge.Radial.PolyFace)
                  oppFace = firstEdge.PolyFace;
                else if (firstEdge.Radial.PolyFace == currentEdge.PolyFace)
                  oppFace = firstEdge.Radial.PolyFace;
                else if (firstEdge.Radial.PolyFace == currentEdge.Radial.PolyFace)
                  oppFace = firstEdge.Radial.PolyFace;
                else
                {
                  bEdgesAreSameFace = false;
                  break;
                }
              }
              else
              {
                // Once oppFace is fixed, each further edge must have it on either its own side or
                // its radial side, otherwise the search stops as failed.
                if (currentEdge.PolyFace == oppFace)
                  bEdgesAreSameFace = true;
                else if (currentEdge.Radial.PolyFace == oppFace)
                  bEdgesAreSameFace = true;
                else
                {
                  bEdgesAreSameFace = false;
                  break;
                }
              }
            }
          }
          // The common face joins selFaces only here, so it gets the tangency override below;
          // selEdges is left as the user selected it.
          if (oppFace != null && bEdgesAreSameFace)
            selFaces.Add(oppFace);
        }
        if (selFaces.Size > 0)
        {
          // Builds a tangency override with constraint type None and the shown numeric arguments,
          // then applies it to every face in selFaces. The operation is kept in
          // m_setFacesTengencyAttribute so UndoInternal can reverse it.
          BrepTangencyOverrideAttribute tanOverride = new BrepTangencyOverrideAttribute(OneOffConstraintType.None, 0.0, 1.0, 0.0);
          m_setFacesTengencyAttribute = new IwSetFacesAttributePMO(selFaces, tanOverride);
          m_setFacesTengencyAttribute.ExecuteCommand(SubDExec.ControlMesh);
        }

        // done stops an edge, or the radial twin of an edge already handled, from getting a second
        // constraint; doneVertices lets each endpoint take the constraint of the first processed
        // edge that touches it.
        HashSet<IwPolyEdge> done = new HashSet<IwPolyEdge>();
        HashSet<IwPolyVertex> doneVertices = new HashSet<IwPolyVertex>();
        IwBrep brep = SubDExec.ConstraintBrep;
        IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
        // The brep edges are gathered once and then scanned in full for every selected edge, so
        // the cost grows with selected edges times brep edges times three closest-point queries.
        brep.GetEdges(edges);
        foreach (IwPolyEdge polyEdge in selEdges)
        {
          if (!done.Contains(polyEdge))
          {

            IwEdge closest = null;
            // Starting below double.MaxValue keeps dist + closeDist finite in the tie test; for
            // any ordinary distance the first brep edge goes to the else branch and becomes the
            // first candidate.
            double closeDist = double.MaxValue / 10;

            // The mesh edge is sampled at both ends and at one interior parameter; each brep edge
            // is scored by the sum of the three closest-point distances, so lower is better.
            IwVector3d s = polyEdge.Evaluate(0.0);
            IwVector3d e = polyEdge.Evaluate(1.0);
            IwVector3d mid = polyEdge.Evaluate(0.4567);

            // grab the closest edge
            foreach (IwEdge edge in edges)
            {
              bool bInside = false;
              double edgeT = 0.0;
              double dist = 0.0;
              // Only the distance outputs are used; bInside and edgeT are overwritten by each call
              // and ignored.
              edge.ClosestPoint(mid, out bInside, out edgeT, out dist);

              double frontDist = 0.0;
              edge.ClosestPoint(s, out bInside, out edgeT, out frontDist);
              dist += frontDist;
              double backDist = 0.0;
              edge.ClosestPoint(e, out bInside, out edgeT, out backDist);
              dist += backDist;

              // Scores within about one percent of each other count as a tie, and the shorter brep
              // edge wins. For example, dist 10.0 against closeDist 10.1 differs by 0.1, under
              // 20.1/100 = 0.201, so it is a tie. Against 11.0 the gap of 1.0 exceeds 0.21, so the
              // plain comparison replaces the candidate.
              if (System.Math.Abs(dist - closeDist) < (dist + closeDist) / 100)
              {
                //take shorter edge
                if (edge.Curve.ApproximateLength(edge.Interval, 4) < closest.Curve.ApproximateLength(closest.Interval, 4))
                {
                  closeDist = dist;
                  closest = edge;
                }
              }
              else if (dist < closeDist)
              {
                closeDist = dist;
                closest = edge;
              }
            }
            // With an empty brep edge list closest stays null and this mesh edge is left
            // unconstrained.
            if (closest != null)
            {
              BrepConstraintAttribute polyConstraint = null;
              // now see if we already have a constraint
              if (polyConstraint == null)
              {
                // construct one
                polyConstraint = new BrepConstraintAttribute();
                // A fresh constraint is registered with the executive for each matched edge pair
                // before its brep ids are filled in.
                SubDExec.AddConstraint(polyConstraint);
                polyConstraint.CurveEdgeID = closest.UniqueId;
                // For a non-lamina brep edge the one-off type is cleared and the face id zeroed.
                // The face lookup just below then overwrites the face id with the first face's id
                // whenever the edge has any faces.
                if (!closest.IsLamina())
                {
                  polyConstraint.TypeOfOneOffConstraint = OneOffConstraintType.None;
                  polyConstraint.SurfaceFaceID = 0;
                }
                IwTArray<IwFace> faces = new IwTArray<IwFace>();
                // pick the first face of this edge
                closest.GetFaces(faces);
                if (faces.Size > 0)
                  polyConstraint.SurfaceFaceID = faces[0].UniqueId;
              }
              // The radial twin gets the same constraint and is marked done, so it is skipped if
              // it also appears later in selEdges.
              IwTArray<IwPolyEdge> toSet = new IwTArray<IwPolyEdge>();
              toSet.Add(polyEdge);
              done.Add(polyEdge);
              if (polyEdge.Radial != null && !done.Contains(polyEdge.Radial))
              {
                toSet.Add(polyEdge.Radial);
                done.Add(polyEdge.Radial);
              }
              IwSetEdgesAttributePMO setAttributesCmd = new IwSetEdgesAttributePMO(toSet, polyConstraint);
              setAttributesCmd.ExecuteCommand(SubDExec.ControlMesh);
              // Recorded in the inherited edge operation list so the change can be undone with the
              // command.
              SetEdgesAttributesPMO.Add(setAttributesCmd);
              IwTArray<IwPolyVertex> toSetVert = new IwTArray<IwPolyVertex>();
              // An endpoint already claimed by an earlier edge keeps that earlier constraint; a
              // vertex between two different brep edges therefore holds only one of them, which
              // the corner pass below examines.
              if (!doneVertices.Contains(polyEdge.StartVertex))
              {
                toSetVert.Add(polyEdge.StartVertex);
                doneVertices.Add(polyEdge.StartVertex);
              }
              if (!doneVertices.Contains(polyEdge.EndVertex))
              {
                toSetVert.Add(polyEdge.EndVertex);
                doneVertices.Add(polyEdge.EndVertex);
              }
              if (toSetVert.Size > 0)
              {
                IwSetVerticesAttributePMO setVerticesCmd = new IwSetVerticesAttributePMO(toSetVert, polyConstraint);
                setVerticesCmd.ExecuteCommand(SubDExec.ControlMesh);
                SetVerticesAttributesPMO.Add(setVerticesCmd);
              }
            }
          }
        }
        // Redo the vertices 
        // This is to ensure a) the final vertices have constraints that are aligned on valid normals
        // and 2) for vertices that have no constraints this does a best fit of the closest edge
        IwTArray<IwPolyEdge> incidentEdges = new IwTArray<IwPolyEdge>();
        // Walks the vertices produced by splitting the selection, including those that just got
        // edge constraints, to settle corners and unconstrained vertices.
        foreach (IwPolyVertex currentVertex in selPolyVertices)
        {
          // Looks up the vertex's current brep constraint by the same attribute id that is read
          // from edges below.
          BrepConstraintAttribute polyConstraint = currentVertex.FindAttribute(325) as BrepConstraintAttribute;

          if (polyConstraint == null || polyConstraint.PointVertexID == 0) // no need to redo points constraint (corners)
          {
            currentVertex.GetPolyEdges(incidentEdges);
            BrepConstraintAttribute foundConstraint = null;
            foreach (IwPolyEdge currentEdge in incidentEdges)
            {
              BrepConstraintAttribute edgeConstraint = currentEdge.FindAttribute(325) as BrepConstraintAttribute;

              if (edgeConstraint != null)
              {
                if (foundConstraint == null)
                {
                  foundConstraint = edgeConstraint;
                }
                else if (foundConstraint.CurveEdgeID != 0 && edgeConstraint.CurveEdgeID != 0 && foundConstraint.CurveEdgeID != edgeConstraint.CurveEdgeID) // found a corner
                {
                  // A point constraint is added only when the vertex has no curve constraint or
                  // its curve matches neither incident curve. For example, a vertex already on
                  // curve 7 between edges on curves 7 and 9 is left as is. An unconstrained vertex
                  // between those edges gets a corner point.
                  if (polyConstraint == null || polyConstraint.CurveEdgeID == 0 || (foundConstraint.CurveEdgeID != polyConstraint.CurveEdgeID && edgeConstraint.CurveEdgeID != polyConstraint.CurveEdgeID))
                  {
                    BrepConstraintAttribute pointConstraint = new BrepConstraintAttribute();
                    SubDExec.AddConstraint(pointConstraint);
                    // The brep edge named by the current incident edge supplies the two candidate
                    // end vertices.
                    IwEdge brepEdge = brep.GetEdgeFromID(edgeConstraint.CurveEdgeID);
                    IwPolyVertex other = currentEdge.GetOtherVertex(currentVertex);
                    IwVector3d s = brepEdge.StartVertex.Point;
                    IwVector3d e = brepEdge.EndVertex.Point;
                    IwVertex closest = null;
                    // Compares the two ways of pairing this mesh edge's ends with the brep edge's
                    // ends. For example, vertex (0,0,0) and other (10,0,0) against a brep edge
                    // from (0,0,1) to (10,0,1) give dist = 1 + 1 = 2 and dist2 ≈ 10.05 + 10.05 =
                    // 20.1, so the start vertex is chosen. A tie picks the end vertex.
                    double dist = currentVertex.Point.DistanceBetween(s) + other.Point.DistanceBetween(e);
                    double dist2 = currentVertex.Point.DistanceBetween(e) + other.Point.DistanceBetween(s);
                    if (dist < dist2)
                    {
                      closest = brepEdge.StartVertex;
                    }
                    else
                    {
                      closest = brepEdge.EndVertex;
                    }
                    pointConstraint.PointVertexID = closest.UniqueId;

                    // When the primary edge use has no face the point constraint is not tied to a
                    // surface; otherwise it takes that face's id.
                    if (brepEdge.PrimaryEdgeuse.Face == null)
                    {
                      pointConstraint.TypeOfOneOffConstraint = OneOffConstraintType.None;
                      pointConstraint.SurfaceFaceID = 0;
                    }
                    else
                      pointConstraint.SurfaceFaceID = brepEdge.PrimaryEdgeuse.Face.UniqueId;
                    IwTArray<IwPolyVertex> toSetVert = new IwTArray<IwPolyVertex>();
                    // A vertex that got an edge constraint in the first pass has it removed, so it
                    // then carries only the point constraint.
                    if (doneVertices.Contains(currentVertex))
                    {
                      // remove the edge constraint
                      currentVertex.RemoveAttribute(polyConstraint);
                    }
                    toSetVert.Add(currentVertex);
                    IwSetVerticesAttributePMO setVerticesCmd = new IwSetVerticesAttributePMO(toSetVert, pointConstraint);
                    setVerticesCmd.ExecuteCommand(SubDExec.ControlMesh);
                    SetVerticesAttributesPMO.Add(setVerticesCmd);
                    // Only the first corner found per vertex produces a point constraint.
                    break;
                  }
                }
              }
            }

            // Remaining vertices are fitted only when the selection held vertices alone; with
            // faces or edges selected they receive only the corner handling above.
            if (selFaces.Size == 0 && selEdges.Size == 0)
            {
              if (foundConstraint != null)
              {
                // Reuses the constraint already on an incident edge instead of searching the brep
                // again.
                IwSetVerticesAttributePMO setVerticesCmd = new IwSetVerticesAttributePMO(new IwTArray<IwPolyVertex>() { currentVertex }, foundConstraint,true);
                setVerticesCmd.ExecuteCommand(SubDExec.ControlMesh);
                SetVerticesAttributesPMO.Add(setVerticesCmd);
              }
              else
              {
                // Same nearest-edge search as for edges, scored by the single closest-point
                // distance of the vertex and using the same one-percent tie rule that favours the
                // shorter brep edge.
                IwEdge closest = null;
                double dist = double.MaxValue / 10;

                // grab the closest edge
                foreach (IwEdge edge in edges)
                {
                  bool bInside = false;
                  double edgeT = 0.0;
                  double closeDist = 0.0;
                  edge.ClosestPoint(currentVertex.Point, out bInside, out edgeT, out closeDist);

                  if (System.Math.Abs(closeDist - dist) < (closeDist + dist) / 100)
                  {
                    //take shorter edge
                    if (edge.Curve.ApproximateLength(edge.Interval, 4) < closest.Curve.ApproximateLength(closest.Interval, 4))
                    {
                      dist = closeDist;
                      closest = edge;
                    }
                  }
                  else if (closeDist < dist)
                  {
                    dist = closeDist;
                    closest = edge;
                  }
                }
                if (closest != null)
                {
                  BrepConstraintAttribute polyConstraint1 = new BrepConstraintAttribute();
                  SubDExec.AddConstraint(polyConstraint1);
                  polyConstraint1.CurveEdgeID = closest.UniqueId;
                  // A wire brep edge gets type None and a zero face id, so the vertex follows the
                  // curve alone.
                  if (closest.IsWire())
                  {
                    //if wire allow for the vertex to move alng wire only (rails)
                    polyConstraint1.TypeOfOneOffConstraint = OneOffConstraintType.None;
                    polyConstraint1.SurfaceFaceID = 0;
                  }
                  IwTArray<IwFace> faces = new IwTArray<IwFace>();
                  // pick the first face of this edge
                  closest.GetFaces(faces);
                  // When the brep edge has faces, the first one's id is stored, overriding the
                  // zero set above.
                  if (faces.Size > 0)
                    polyConstraint1.SurfaceFaceID = faces[0].UniqueId;
                  IwSetVerticesAttributePMO setVerticesCmd = new IwSetVerticesAttributePMO(new IwTArray<IwPolyVertex>() { currentVertex }, polyConstraint1,true);
                  setVerticesCmd.ExecuteCommand(SubDExec.ControlMesh);
                  SetVerticesAttributesPMO.Add(setVerticesCmd);
                }
              }

            }
          }
        }
        // Runs after all brep attributes are in place and acts on the vertices captured at the
        // start.
        m_removeReferenceConstraintCMD = new IwUnConstrainFromReferenceMeshPMO(selVertices);
        m_removeReferenceConstraintCMD.ExecuteCommand(SubDExec.ControlMesh);


        // now move the vertices to the brep surfaces
        IwMoveVerticesPMO movecmd;
        // Moves the vertices onto the brep per their new constraints; the move operation is kept
        // in m_moveVertsPMO.
        SnapVerticesToReference(selVertices, SubDExec, out movecmd);
        m_moveVertsPMO = movecmd;
        
      }

      // The same result is returned whether or not the selection split succeeded.
      return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.GraphicalChangeOnly);
    }

    /// <summary>
    /// Undo's the command internal
    /// </summary>
    /// <param name="change"></param>
    /// <returns></returns>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      // Reverts the face tangency override first, when this execution created one, then hands over
      // to the base implementation.
      if (m_setFacesTengencyAttribute != null)
      {
       m_setFacesTengencyAttribute.Undo(SubDExec.ControlMesh);
      }
      return base.UndoInternal(change);
    }

    /// <summary>
    /// Name of the constraint for command bar
    /// </summary>
    /// <returns></returns>
    public override string GetName()
    {
      // Label shown in the command bar.
      return "To Edges";
    }

    /// <summary>
    /// The face tangency operation from the last execution, persisted under field 1; it stays null
    /// when no faces were involved.
    /// </summary>
    [PersistedField(1)]
    protected IwSetFacesAttributePMO m_setFacesTengencyAttribute;

    [PersistedField(2)]
    protected IwSetEdgesAttributePMO m_setEdgesTangencyAttribute;
  }



  /// <summary>
  /// Constrains the given/selected vertices to the parallel planes in the construction brep. If there are multiple plane surfaces, the one closest is
  /// chosen (and the one farthest out if there is over lap and ambiguity)
  /// </summary>
  [Serializable]
  [PersistedContract("psiw.subcommands.topoconstraintoparallelplanes", 1)]
  public class TopoConstrainToParallelPlanes : SubDCommand
  {
    /// <summary>
    /// constructor
    /// </summary>
    /// <param name="executive"></param>
    public TopoConstrainToParallelPlanes(SubDExecutive executive) : base(executive)
    {
    }

    /// <summary>
    /// internal execution for hassle-free override by derived classes
    /// </summary>
    /// <returns></returns>
    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      SubDExec.Invalidate(ValidationTypes.Geometry);
      SubDExec.Invalidate(ValidationTypes.Geometry);
      // The vertices come straight from the selection; faces and edges are not expanded here.
      IwTArray<IwPolyVertex> selVertices = SubDExec.CurrentSelection.GetPolyVertices();
      IwBrep brep = SubDExec.ConstraintBrep;
      // Without a construction brep the command asserts and returns before changing any vertex.
      if (brep == null)
      {
        IwAssert.Fails();
        return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.GraphicalChangeOnly);
      }
      IwTArray<IwSurface> surfaces = new IwTArray<IwSurface>();
      brep.GetSurfaces(surfaces);

      // Remove any current constraints
      IwPlacementUpdater.RemoveVerticesWithBrepConstraint(selVertices);

      // An existing parallel-planes constraint on the selection is reused, so these vertices share
      // one attribute with it; a new one is made only when none is found.
      MultiSurfacesConstraintAttribute multiConstraint =
        MultiSurfacesConstraintAttribute.FindMultiSurfConstraintWithSameType(
          SubDExec.GetMultiSurfaceConstraintOfSelection(), MultiSurfacesConstraintType.ParallelPlanesConstraint);
      if (multiConstraint == null)
        multiConstraint = new MultiSurfacesConstraintAttribute(MultiSurfacesConstraintType.ParallelPlanesConstraint);

      // Applies the constraint to every selected vertex and records the operation so UndoInternal
      // can revert it.
      IwSetVerticesAttributePMO setAttributesCmd = new IwSetVerticesAttributePMO(selVertices, multiConstraint);
      setAttributesCmd.ExecuteCommand(SubDExec.ControlMesh);
      SetVerticesAttributesPMO.Add(setAttributesCmd);

      return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.GraphicalChangeOnly);
    }

    /// <summary>
    /// Undo instancing class
    /// </summary>
    /// <param name="change"></param>
    /// <returns></returns>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      // Reverts each recorded vertex operation in the order it was added; the cast holds because
      // this class adds only IwSetVerticesAttributePMO entries.
      if (m_setVerticesAttributesPMO != null)
      {
        foreach (var cmd in m_setVerticesAttributesPMO)
        {
          ((IwSetVerticesAttributePMO)cmd).Undo(SubDExec.ControlMesh);
        }
      }
      // Reports that all operation types may have changed after undo.
      return GeomOperationTypes.All;
    }

    /// <summary>
    /// UI facing name
    /// </summary>
    /// <returns></returns>
    public override string GetName()
    {
      // User-facing name of this constraint mode.
      return "Spacial Constraint";
    }

    /// <summary>
    /// Dispose any composed elements
    /// </summary>
    /// <param name="disposing"></param>
    protected override void Dispose(bool disposing)
    {
      // The IsDisposed guard makes repeated Dispose calls do nothing after the first.
      if (!IsDisposed)
      {
        if (disposing)
        {
          if (m_setVerticesAttributesPMO != null)
          {
            // The contained operations are disposed before the list itself.
            m_setVerticesAttributesPMO.DisposeContents();
            m_setVerticesAttributesPMO.Dispose();
          }
        }
        base.Dispose(disposing);
      }
    }

    /// <summary>
    /// Holds the undoable commands for undo function
    /// </summary>
    [PersistedField(1)]
    private IwTArray<IwUndoableOperation> m_setVerticesAttributesPMO;
    /// <summary>
    /// Tracks undo operations.
    /// </summary>
    protected IwTArray<IwUndoableOperation> SetVerticesAttributesPMO
    {
      get
      {
        // Created lazily on first access, so undo and dispose must handle a null field.
        if (m_setVerticesAttributesPMO == null)
        {
          m_setVerticesAttributesPMO = new IwTArray<IwUndoableOperation>();
        }

        return m_setVerticesAttributesPMO;
      }
    }
  }

  /// <summary>
  /// Constrains the given/selected vertices to the first surface in the construction brep.
  /// </summary>
  [Serializable]
  [PersistedContract("psiw.subcommands.topoconstraintooneface", 1)]
  public class TopoConstrainToOneFace : SubDCommand
  {
    /// <summary>
    /// constructor
    /// </summary>
    /// <param name="executive"></param>
    public TopoConstrainToOneFace(SubDExecutive executive) : base(executive)
    {
    }

    /// <summary>
    /// internal execution for hassle-free override by derived classes
    /// </summary>
    /// <returns></returns>
    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      SubDExec.Invalidate(ValidationTypes.Geometry);
      SubDExec.Invalidate(ValidationTypes.Geometry);
      // The vertices come straight from the selection; faces and edges are not expanded here.
      IwTArray<IwPolyVertex> selVertices = SubDExec.CurrentSelection.GetPolyVertices();
      IwBrep brep = SubDExec.ConstraintBrep;
      // Without a construction brep the command asserts and returns before changing any vertex.
      if (brep == null)
      {
        IwAssert.Fails();
        return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.GraphicalChangeOnly);
      }
      IwTArray<IwSurface> surfaces = new IwTArray<IwSurface>();
      brep.GetSurfaces(surfaces);
      // At least one brep surface is required; with none the command asserts and leaves the
      // vertices unchanged.
      if (surfaces.Size < 1)
      {
        IwAssert.Fails();
        return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.GraphicalChangeOnly);
      }

      // Remove any current constraints
      IwPlacementUpdater.RemoveVerticesWithBrepConstraint(selVertices);

      // Looks up an existing constraint of type TwoSurfacesConstraint on the selection;
      // TopoConstrainToTwoFaces uses the same type, so either command can reuse the other's
      // attribute.
      MultiSurfacesConstraintAttribute multiConstraint =
        MultiSurfacesConstraintAttribute.FindMultiSurfConstraintWithSameType(
          SubDExec.GetMultiSurfaceConstraintOfSelection(), MultiSurfacesConstraintType.TwoSurfacesConstraint);
      if (multiConstraint == null)
        multiConstraint = new MultiSurfacesConstraintAttribute(MultiSurfacesConstraintType.TwoSurfacesConstraint);

      // Applies the constraint to every selected vertex and records the operation so UndoInternal
      // can revert it.
      IwSetVerticesAttributePMO setAttributesCmd = new IwSetVerticesAttributePMO(selVertices, multiConstraint);
      setAttributesCmd.ExecuteCommand(SubDExec.ControlMesh);
      SetVerticesAttributesPMO.Add(setAttributesCmd);
      return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.GraphicalChangeOnly);
    }

    /// <summary>
    /// undoes the instancing class.
    /// </summary>
    /// <param name="change"></param>
    /// <returns></returns>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      // Reverts each recorded vertex operation in the order it was added; only
      // IwSetVerticesAttributePMO entries are added here.
      if (m_setVerticesAttributesPMO != null)
      {
        foreach (var cmd in m_setVerticesAttributesPMO)
        {
          ((IwSetVerticesAttributePMO)cmd).Undo(SubDExec.ControlMesh);
        }
      }
      return GeomOperationTypes.All;
    }

    /// <summary>
    /// user facing name
    /// </summary>
    /// <returns></returns>
    public override string GetName()
    {
      // User-facing name of this constraint mode.
      return "Retain Offset";
    }

    /// <summary>
    /// Dispose any composed elements
    /// </summary>
    /// <param name="disposing"></param>
    protected override void Dispose(bool disposing)
    {
      // The IsDisposed guard makes repeated Dispose calls do nothing after the first.
      if (!IsDisposed)
      {
        if (disposing)
        {
          if (m_setVerticesAttributesPMO != null)
          {
            m_setVerticesAttributesPMO.DisposeContents();
            m_setVerticesAttributesPMO.Dispose();
          }
        }
        base.Dispose(disposing);
      }
    }

    /// <summary>
    /// Holds the undoable commands for undo function
    /// </summary>
    [PersistedField(1)]
    private IwTArray<IwUndoableOperation> m_setVerticesAttributesPMO;
    /// <summary>
    /// Tracks undo operations.
    /// </summary>
    protected IwTArray<IwUndoableOperation> SetVerticesAttributesPMO
    {
      get
      {
        // Created lazily on first access, so undo and dispose check for null.
        if (m_setVerticesAttributesPMO == null)
        {
          m_setVerticesAttributesPMO = new IwTArray<IwUndoableOperation>();
        }

        return m_setVerticesAttributesPMO;
      }
    }
  }

  /// <summary>
  /// Constrains the given/selected vertices to the first two surface in the construction brep.
  /// </summary>
  [Serializable]
  [PersistedContract("psiw.subcommands.topoconstraintotwofaces", 1)]
  public class TopoConstrainToTwoFaces : SubDCommand
  {
    /// <summary>
    /// constructor
    /// </summary>
    /// <param name="executive"></param>
    public TopoConstrainToTwoFaces(SubDExecutive executive) : base(executive)
    {
    }

    /// <summary>
    /// internal execution for hassle-free override by derived classes
    /// </summary>
    /// <returns></returns>
    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      SubDExec.Invalidate(ValidationTypes.Geometry);
      SubDExec.Invalidate(ValidationTypes.Geometry);
      // The vertices come straight from the selection; faces and edges are not expanded here.
      IwTArray<IwPolyVertex> selVertices = SubDExec.CurrentSelection.GetPolyVertices();
      IwBrep brep = SubDExec.ConstraintBrep;
      if (brep == null)
      {
        IwAssert.Fails();
        return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.GraphicalChangeOnly);
      }
      IwTArray<IwSurface> surfaces = new IwTArray<IwSurface>();
      brep.GetSurfaces(surfaces);
      // At least two brep surfaces are required; with fewer the command asserts and leaves the
      // vertices unchanged.
      if (surfaces.Size < 2)
      {
        IwAssert.Fails();
        return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.GraphicalChangeOnly);
      }

      // Remove any current constraints
      IwPlacementUpdater.RemoveVerticesWithBrepConstraint(selVertices);

      // An existing two-surface constraint on the selection is reused, so these vertices share one
      // attribute with it; a new one is made only when none is found.
      MultiSurfacesConstraintAttribute multiConstraint =
        MultiSurfacesConstraintAttribute.FindMultiSurfConstraintWithSameType(
          SubDExec.GetMultiSurfaceConstraintOfSelection(), MultiSurfacesConstraintType.TwoSurfacesConstraint);
      if (multiConstraint == null)
        multiConstraint = new MultiSurfacesConstraintAttribute(MultiSurfacesConstraintType.TwoSurfacesConstraint);

      // Applies the constraint to every selected vertex and records the operation so UndoInternal
      // can revert it.
      IwSetVerticesAttributePMO setAttributesCmd = new IwSetVerticesAttributePMO(selVertices, multiConstraint);
      setAttributesCmd.ExecuteCommand(SubDExec.ControlMesh);
      SetVerticesAttributesPMO.Add(setAttributesCmd);
      return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.GraphicalChangeOnly);
    }

    /// <summary>
    /// undoes the instancing class.
    /// </summary>
    /// <param name="change"></param>
    /// <returns></returns>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      // Reverts each recorded vertex operation in the order it was added.
      if (m_setVerticesAttributesPMO != null)
      {
        foreach (var cmd in m_setVerticesAttributesPMO)
        {
          ((IwSetVerticesAttributePMO)cmd).Undo(SubDExec.ControlMesh);
        }
      }
      return GeomOperationTypes.All;
    }

    /// <summary>
    /// user facing name
    /// </summary>
    /// <returns></returns>
    public override string GetName()
    {
      // User-facing name of this constraint mode.
      return "Retain Ratio";
    }

    /// <summary>
    /// Dispose any composed elements
    /// </summary>
    /// <param name="disposing"></param>
    protected override void Dispose(bool disposing)
    {
      // The IsDisposed guard makes repeated Dispose calls do nothing after the first.
      if (!IsDisposed)
      {
        if (disposing)
        {
          if (m_setVerticesAttributesPMO != null)
          {
            m_setVerticesAttributesPMO.DisposeContents();
            m_setVerticesAttributesPMO.Dispose();
          }
        }
        base.Dispose(disposing);
      }
    }

    /// <summary>
    /// Holds the undoable commands for undo function
    /// </summary>
    [PersistedField(1)]
    private IwTArray<IwUndoableOperation> m_setVerticesAttributesPMO;
    /// <summary>
    /// Tracks undo operations.
    /// </summary>
    protected IwTArray<IwUndoableOperation> SetVerticesAttributesPMO
    {
      get
      {
        // Created lazily on first access, so undo and dispose check for null.
        if (m_setVerticesAttributesPMO == null)
        {
          m_setVerticesAttributesPMO = new IwTArray<IwUndoableOperation>();
        }

        return m_setVerticesAttributesPMO;
      }
    }
  }


}
