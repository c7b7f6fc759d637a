/*
 * Pulls a selection of control-mesh faces or vertices onto a fitted reference surface. The
 * constructor averages the current selection into SelectionCenterPoint. ExecuteInternal reads the
 * executive's current selection, builds a surface through a ring of surrounding vertices, and
 * gathers per-vertex translations keyed by each vertex's first edge. Those translations are
 * snapped, then applied through a move-vertices operation kept in m_moveVertices, and UndoInternal
 * reverses them through the same object. The last fitted surface and the ring vertex positions
 * stay readable through CreatedSurface and RingPoints after execution.
 */
namespace Teltazo.VPGASubObjectCommands
{
  using System;
  using System.Collections.Generic;
  using Teltazo.SolidsSharp.Brep;
  using Teltazo.SolidsSharp.Core;
  using Teltazo.SolidsSharp.Polygon;
  using Teltazo.SolidsSharp.Surface;
  using VPGAGraphManager;

  [Serializable]
  public class CurveFacesCmd : InteractiveCommand
  {
    /// <summary>
    /// Not serialized; holds the most recent fitted surface and is replaced through CreatedSurface,
    /// which disposes the old one.
    /// </summary>
    [NonSerialized]
    public IwSurface m_createdSurface;
    /// <summary>
    /// Not serialized; RingPoints creates it on first read.
    /// </summary>
    [NonSerialized]
    private IwTArray<IwVector3d> m_ringPoints;

    /// <summary>
    /// Set by ExecuteInternal; UndoInternal uses it to reverse the move on the control mesh.
    /// </summary>
    private IwMoveVerticesPMO m_moveVertices;

    /// <summary>
    /// Rings of faces added around each face group, or one less than the vertex rings gathered
    /// around selected vertices; never below 1.
    /// </summary>
    [Param(Title = "Number of Rings", Default = 1, Min = 1, Inc = 1)]
    [DialogDefaultable]
    public int NumberOfRings
    {
      get { return GetValue<int>("NumberOfRings"); }
      set { SetValue("NumberOfRings", value, true); }
    }

    public IwVector3d SelectionCenterPoint { get; set; }

    public IwSurface CreatedSurface
    {
      get { return m_createdSurface; }
      // Disposes the surface being replaced, so when several face groups are processed only the
      // last group's surface remains live.
      set
      {
        if (m_createdSurface != null)
        {
          m_createdSurface.Dispose();
        }

        m_createdSurface = value;
      }
    }

    public IwTArray<IwVector3d> RingPoints
    {
      get
      {
        if (m_ringPoints == null)
        {
          m_ringPoints = new IwTArray<IwVector3d>();
        }

        return m_ringPoints;
      }

      set { m_ringPoints = value; }
    }

    public CurveFacesCmd(SubDExecutive executive)
      : base(executive)
    {
      // The centre is the plain average of face points, or else of vertex points, so faces at
      // (0,0,0) and (2,0,0) give (1,0,0); with neither selection type it is left unset.
      PolyFaceSelection pfSelection = SubDExec.CurrentSelection as PolyFaceSelection;
      if (pfSelection != null)
      {
        IwVector3d selectionCenter = IwVector3d.Zero;
        IwTArray<IwPolyFace> aSelectedFaces = pfSelection.GetSelectedFaces();
        for (int fInd = 0; fInd < aSelectedFaces.Size; fInd++)
        {
          IwPolyFace pFace = aSelectedFaces[fInd];
          selectionCenter += pFace.GetPoint();
        }

        this.SelectionCenterPoint = selectionCenter / aSelectedFaces.Size;
        return;
      }

      PolyVertexSelection pvSelection = SubDExec.CurrentSelection as PolyVertexSelection;
      if (pvSelection != null)
      {
        IwVector3d selectionCenter = IwVector3d.Zero;
        IwTArray<IwPolyVertex> aSelectedVertices = pvSelection.GetSelectedVertices();
        for (int fInd = 0; fInd < aSelectedVertices.Size; fInd++)
        {
          selectionCenter += aSelectedVertices[fInd].Point;
        }

        this.SelectionCenterPoint = selectionCenter / aSelectedVertices.Size;
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (!this.disposed)
      {
        if (disposing)
        {
          // Clean up the managed memory.
          if (m_moveVertices != null)
          {
            m_moveVertices.Dispose();
          }
        }

        base.Dispose(disposing);
      }
    }

    /// <summary>
    /// Builds a fresh command on the same executive, so the selection centre is recomputed from
    /// whatever is selected when the copy is made.
    /// </summary>
    public override AbstractSubObjectCommand Copy()
    {
      return new CurveFacesCmd(SubDExec);
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      // Need to create translations based on move of control points in ring expansion.

      PolyFaceSelection pfSelection = SubDExec.CurrentSelection as PolyFaceSelection;
      Dictionary<IwPolyEdge, IwVector3d> translation = new Dictionary<IwPolyEdge, IwVector3d>();

      // Cleared on each run, so RingPoints holds only this execution's ring vertices, across all
      // groups.
      this.RingPoints.ReSet();

      if (pfSelection != null)
      {
        // Get target faces for operation.
        IwTArray<IwPolyFace> aSelectedFaces = pfSelection.GetSelectedFaces();
        // Faces with any lamina edge are dropped. After a removal at index k>0 the index is set to
        // 0 and the loop's increment resumes at 1, rechecking faces that had already passed. A
        // removal at index 0 leaves -1, so the increment returns to 0.
        for (int fInd = 0; fInd < aSelectedFaces.Size; fInd++)
        {
          foreach (IwPolyEdge pEdge in aSelectedFaces[fInd].GetPolyEdges())
          {
            if (pEdge.IsLamina())
            {
              aSelectedFaces.RemoveAt(fInd);
              fInd--;
              if (fInd < 0)
              {
                break;
              }

              fInd = 0;
              break;
            }
          }
        }

        IwTGroups<IwPolyFace> groupResults = new IwTGroups<IwPolyFace>();
        IwTArray<IwPolyVertex> vertResults = new IwTArray<IwPolyVertex>();
        // Splits the remaining faces into adjacent groups under non-crease grouping; each group
        // gets its own ring, surface and smoothing.
        IwPolyModelerFunctions.GetAdjacentFaceGroups(aSelectedFaces, IwPolyFaceGroupingType.NonCreaseGrouping, groupResults);

        IwTArray<IwPolyFace> aTarget = new IwTArray<IwPolyFace>();
        for (int gInd = 0; gInd < groupResults.Size; gInd++)
        {
          groupResults.GetObjectsInGroup(gInd, aTarget);

          // Grows the group outward by NumberOfRings rings of faces on the control mesh.
          IwTArray<IwPolyFace> aAdjacent = IwPolyBrep.RingExpandFaceGroup(SubDExec.ControlMesh, aTarget, NumberOfRings);

          // Get all in ring & those adjacent.
          IwTArray<IwPolyVertex> aRing = new IwTArray<IwPolyVertex>();
          // hashRing wraps aRing, so AddUnique fills aRing with each vertex of the expanded faces
          // exactly once.
          IwHashArray<IwPolyVertex> hashRing = new IwHashArray<IwPolyVertex>(aRing);
          foreach (IwPolyFace pFace in aAdjacent)
          {
            pFace.GetPolyVertices(vertResults);
            foreach (IwPolyVertex pVert in vertResults)
            {
              hashRing.AddUnique(pVert);
            }
          }

          // Construct surface around ring of vertices.
          IwSurface newSurface = IwPolyBrep.CreateReferenceSurfaceFromVertices(aRing, false);
          // Ring positions are recorded whether or not a surface could be built.
          foreach (IwPolyVertex pVert in aRing)
          {
            this.RingPoints.Add(pVert.Point);
          }

          if (newSurface != null)
          {
            this.CreatedSurface = newSurface;

            // Smooth to minimize move distance.
            IwPolyBrep pbrep = SubDExec.ControlMesh;
            IwSurfaceReferenceGeometryContainer surfaceGeometry = new IwSurfaceReferenceGeometryContainer(
              newSurface,
              pbrep.Tolerance);
            // Smooths only the group's own faces, with 20 passes and factor 0.2, against the
            // fitted surface; each result maps a vertex to an offset.
            Dictionary<IwPolyVertex, IwVector3d> smoothResults = pbrep.SmoothPolygons(
              aTarget,
              20,
              0.2,
              surfaceGeometry);

            // Apply smooth translation to the control points.
            foreach (KeyValuePair<IwPolyVertex, IwVector3d> tPair in smoothResults)
            {
              // Offsets are subtracted at once, outside m_moveVertices, so a vertex at (0,0,1)
              // with offset (0,0,0.2) moves to (0,0,0.8).
              tPair.Key.Point -= tPair.Value;
            }

            // Create translations on target faces.
            foreach (IwPolyFace pFace in aTarget)
            {
              pFace.GetPolyVertices(vertResults);
              foreach (IwPolyVertex pVert in vertResults)
              {
                // Skips ring vertices and any vertex already handled for an earlier face, so each
                // vertex gets at most one translation.
                if (hashRing.Contains(pVert))
                {
                  continue;
                }

                hashRing.AddUnique(pVert);
                IwVector3d smoothTransVector = smoothResults[pVert];
                bool hit = false;
                double distToHit = 0.0;
                IwVector2d uvPoint = default(IwVector2d);
                // Adding the offset back makes the search start from the position before
                // smoothing: a vertex now at (0,0,0.8) is searched from (0,0,1).
                newSurface.ClosestPoint(pVert.Point + smoothTransVector, ref hit, ref distToHit, ref uvPoint);
                // A vertex whose search reports no hit gets no translation and keeps only the
                // smoothing.
                if (hit)
                {
                  IwVector3d hitPoint = default(IwVector3d);
                  newSurface.EvaluatePoint(uvPoint, ref hitPoint);

                  // Translate vertex to surface location.
                  IwVector3d connectTranslation = hitPoint - pVert.Point;
                  // The translation is measured from the smoothed position, so a surface point at
                  // (0,0,0.5) gives (0,0,-0.3); it is keyed by the vertex's first edge.
                  translation.Add(pVert.FirstPolyEdge, connectTranslation);
                }
              }
            }
          }
        }
      }
      else
      {
        PolyVertexSelection pvSelection = SubDExec.CurrentSelection as PolyVertexSelection;
        if (pvSelection != null)
        {
          IwTArray<IwPolyVertex> aSelectedVerts = pvSelection.GetSelectedVertices();
          IwTArray<IwPolyVertex> aRingVerts = new IwTArray<IwPolyVertex>();
          // Gathers NumberOfRings + 1 vertex rings around the selection; at the default of 1 that
          // is two rings.
          IwPolyBrep.GetAdjacentVertexRings(aSelectedVerts, NumberOfRings + 1, aRingVerts);

          // Construct surface around ring of vertices.
          IwSurface newSurface = IwPolyBrep.CreateReferenceSurfaceFromVertices(aRingVerts, false);
          foreach (IwPolyVertex pVert in aRingVerts)
          {
            this.RingPoints.Add(pVert.Point);
          }

          if (newSurface != null)
          {
            this.CreatedSurface = newSurface;

            // Create translations on target faces.
            foreach (IwPolyVertex pVert in aSelectedVerts)
            {
              bool hit = false;
              double distToHit = 0.0;
              IwVector2d uvPoint = default(IwVector2d);
              // Selected vertices are projected from their current positions, because this path
              // does no smoothing.
              newSurface.ClosestPoint(pVert.Point, ref hit, ref distToHit, ref uvPoint);
              if (hit)
              {
                IwVector3d hitPoint = default(IwVector3d);
                newSurface.EvaluatePoint(uvPoint, ref hitPoint);

                // Translate vertex to surface location.
                IwVector3d connectTranslation = hitPoint - pVert.Point;
                translation.Add(pVert.FirstPolyEdge, connectTranslation);
              }
            }
          }
        }
      }

      // Snapping works on the translation dictionary after the move object is built and before
      // that object runs on the control mesh.
      m_moveVertices = new IwMoveVerticesPMO(translation, false);
      SubDExec.SnapVerticesToReferenceOrSymmetryPlane(translation);
      m_moveVertices.ExecuteCommand(SubDExec.ControlMesh);

      // Both invalidations happen even when no translation was collected.
      SubDExec.Invalidate(ValidationTypes.ControlMesh);
      SubDExec.Invalidate(ValidationTypes.Evaluate);
      return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
    }

    protected override GeomOperationTypes UndoInternal(
      CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      // Reverses what m_moveVertices applied during ExecuteInternal.
      m_moveVertices.Undo(SubDExec.ControlMesh);
      return GeomOperationTypes.All;
    }

    public override string GetName()
    {
      return Resources.Strings.CommandLabels.CurveSelected;
    }
  }
}
