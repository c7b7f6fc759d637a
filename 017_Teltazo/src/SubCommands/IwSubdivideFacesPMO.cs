using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
  /// <summary>
  /// This class detail what a subdivision command has to do.
  /// Also, there is some code to deal with symmetry mode.
  /// </summary>
  [Serializable]
  [PersistedContract("psiw.subcommands.iwsubdividefacespmo", 1)]
  public class IwSubdivideFacesPMO : IwPolyModelingOperation
  {
    /// <summary>
    /// Symmetry, face list and edge list are not persisted; only the surface type is saved with the
    /// step.
    /// </summary>
    [NonSerialized]
    protected SymmetryDescription m_sym;

    [NonSerialized]
    protected IwTArray<IwPolyFace> m_facesToSubdivide;

    [NonSerialized]
    protected IwTArray<IwPolyEdge> m_edgesToDelete;

    [PersistedField(1)]
    protected IwSubdivisionSurfaceType m_subdivisionSurfaceType;

    [NonSerialized]
    private IwTArray<IwPolyFace> m_newFaces = null;

    public IwTArray<IwPolyFace> NewFaces { get { return m_newFaces; } set { m_newFaces = value; } }

    /// <summary>
    /// Initializes a new instance of this operation class.
    /// </summary>
    public IwSubdivideFacesPMO() { }

    /// <summary>
    /// Initialzes a new instance of the IwSubdivideFacesPMO class,
    /// </summary>
    /// <param name="facesToSubdivide">
    /// PolyFaces that are to be subdivided.
    /// </param>
    /// <param name="subdivisionSurfaceType">Specifies Catmull-Clark or Loop subdivision surfaces.
    /// </param>
    public IwSubdivideFacesPMO(IwTArray<IwPolyFace> facesToSubdivide, IwSubdivisionSurfaceType subdivisionSurfaceType, SymmetryDescription sym)
    {
      m_subdivisionSurfaceType = subdivisionSurfaceType;
      m_sym = sym;
      m_facesToSubdivide = new IwTArray<IwPolyFace>(facesToSubdivide);
    }

    /// <summary>
    /// Method called EVERY TIME the command hast to update the model.
    /// </summary>
    /// <param name="polyBrep">Model to modify/update.</param>
    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
      // If no faces were given, the step does nothing and records no undo state.
      if (m_facesToSubdivide != null)
      {
        WritePolyBrepToUndoStream(polyBrep);
        UndoDisabled = true;
        var newFaceList = new IwTArray<IwPolyFace>();
        // Unlike the whole-mesh step, mirrored flags are set even when no symmetry is chosen.
        polyBrep.SetIsMirroredFlagsForAllElements(m_sym.SymmetryForAllBodies);
        IwPolyBrep dummyMirror;

        // Level 1 subdivides only m_facesToSubdivide, one level deep.
        var newSSBrep = IwSSExec.SubdivideControlMeshRemoveMirrors(
          1, m_subdivisionSurfaceType, polyBrep, m_sym, false, out dummyMirror, m_facesToSubdivide, newFaceList);

        var vertexMap = new Dictionary<IwSSVertex, IwPolyVertex>();
        var edgeMap = new Dictionary<IwSSEdge, IwPolyEdge>();
        var faceMap = new Dictionary<IwSSFace, IwPolyFace>();
      
        var newPolyBrep = IwSSBrep.CreatePolyBrepFrom(newSSBrep, m_subdivisionSurfaceType, polyBrep.Tolerance,
          true, false, vertexMap, edgeMap, faceMap);

        // Each vertex carried over from a control vertex takes that vertex's id, so the loop
        // below can pin the patch's boundary vertices to the unchanged faces around it.
        foreach (var pair in vertexMap)
        {
          if (pair.Key.ControlMeshParent is IwPolyVertex controlVertex)
            pair.Value.UniqueId = controlVertex.UniqueId;
        }

        // Don't need the local instance created by subdivision any more
        newSSBrep.Dispose();

        if (dummyMirror != null)
          dummyMirror.Dispose();

        newPolyBrep.RemoveDegenerateFaces(45);

        var vertices = new IwTArray<IwPolyVertex>();
        newPolyBrep.GetPolyVertices(vertices);

        foreach (var polyVertex in vertices)
        {
          // Only boundary (lamina) vertices that carry an ID are matched; they must be lined up
          // with the unchanged faces around the patch.
          if (polyVertex.UniqueId <= 0 || polyVertex.IsLaminaVertex() == false) continue;
          // A lamina vertex whose ID still names an old vertex is pinned to that vertex's
          // position, so its edge lines up with the neighbouring faces.
          var removedVertex = polyBrep.IDMappersGetPolyVertex(polyVertex.UniqueId);
          if (removedVertex != null)
          {
            polyVertex.Point = removedVertex.Point;
          }
          else
          {
            // Otherwise the ID may name an old edge, and the vertex is placed at the edge
            // midpoint, parameter 0.5, where the neighbour edge's split point lies.
            var removedEdge = polyBrep.IDMappersGetPolyEdge(polyVertex.UniqueId);
            if (removedEdge != null)
            {
              var newPoint = removedEdge.Evaluate(0.5);
              polyVertex.Point = newPoint;
            }
          }
          // Needed to avoid sewing error message when you subdivide a face in the middle of a mesh
          polyVertex.UniqueId = 0;
        }

        // The original faces are deleted only after their vertex and edge positions have been read
        // above.
        foreach (var polyFace in m_facesToSubdivide)
        {
          polyBrep.DeletePolyFace(polyFace, false, true, true);
        }

        var listOfNewFaces = new IwTArray<IwPolyFace>();
        newPolyBrep.GetPolyFaces(listOfNewFaces);

        var faceMap1 = new Dictionary<object, object>();
        polyBrep.CopyFacesFrom(newPolyBrep, listOfNewFaces, false, false, faceMap1, null);

        var edgesToCheck = new IwTArray<IwPolyEdge>();
        polyBrep.GetWirePolyEdges(edgesToCheck);

        int nDeleteFaces;
        int nDeleteEdges;
        // Sewing at ten times the tolerance stitches the subdivided patch to the faces around it.
        polyBrep.Sew(polyBrep.Tolerance * 10, true, true, true,
          out nDeleteFaces, out nDeleteEdges);

        try
        {
          UndoDisabled = true;
          polyBrep.GetPolyFaces(listOfNewFaces);
          CreateWiresOnLaminasOfFaces(polyBrep, listOfNewFaces);
        }
        finally
        {
          UndoDisabled = false;
        }

        polyBrep.IDMappersGenerateUniqueIDs();

        // The face list from the previous run is disposed before a new one is built, since this
        // method runs every time the model updates.
        if (NewFaces != null)
          NewFaces.Dispose();
        NewFaces = new IwTArray<IwPolyFace>();
        // Add the newly created faces...
        foreach (var item in faceMap1)
        {
          // faceMap1 mixes several kinds of objects, so only entries whose key is exactly
          // IwPolyFace are kept as new faces.
          if (item.Key.GetType() == typeof(IwPolyFace))
          {
            var face = item.Key as IwPolyFace;
            NewFaces.Add(face);
          }
        }
      }
      return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Method called when the command is created.
    /// </summary>
    /// <param name="polyBrep">Model to modify/update.</param>
    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
      return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Call when the user wish to undo a command.
    /// </summary>
    /// <param name="polyBrep">Model to modify/update.</param>
    public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
    {
      return UpdatePolyBrepFromUndoStream(polyBrep);
    }
  }
}
