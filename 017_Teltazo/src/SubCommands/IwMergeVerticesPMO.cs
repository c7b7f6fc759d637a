using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
  /// <summary>
  /// Merges the given vertices, either by a general sew or pairwise on lamina vertices, and reports
  /// which vertices remain.
  /// </summary>
  [Serializable]
  [PersistedContract("psiw.subcommands.iwmergeverticespmo", 1)]
  public class IwMergeVerticesPMO : IwPolyModelingOperation
  {
    [NonSerialized]
    protected IwTArray<IwPolyVertex> m_verticesToMerge;

    [NonSerialized]
    protected bool m_pairwiseLaminaMerge;

    /// <summary>
    /// This field is not serialized. It is needed for test harness. 
    /// A common need is the ability to see which vertex survived the vertex 
    /// merge so that some other operation can be performed.
    /// </summary>
    [NonSerialized]
    public IwTArray<IwPolyVertex> m_survivingVerticesNS;

    /// <summary>
    /// Initializes a new instance of this operation class.
    /// </summary>
    public IwMergeVerticesPMO() { }

    /// <summary>
    /// Initializes a new instance of this operation class.
    /// </summary>
    public IwMergeVerticesPMO(IwTArray<IwPolyVertex> verticesToMerge, bool pairwiseLaminaMerge)
    {
      m_pairwiseLaminaMerge = pairwiseLaminaMerge;
      m_verticesToMerge = new IwTArray<IwPolyVertex>(verticesToMerge);
    }

    /// <summary>
    /// Method called EVERY TIME the command hast to update the model.
    /// </summary>
    /// <param name="polyBrep">Model to modify/update.</param>
    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
      // At least two vertices are needed; otherwise nothing is done and no undo state is written.
      if (m_verticesToMerge != null && m_verticesToMerge.Size > 1)
      {
        WritePolyBrepToUndoStream(polyBrep);
        m_survivingVerticesNS = new IwTArray<IwPolyVertex>();
        var facesToExtract = new IwTArray<IwPolyFace>();
        IwPolyModelerFunctions.GetFacesAdjacentToVertices(m_verticesToMerge, facesToExtract);
        // IDs are recorded before the edit because the vertex objects may be deleted by the merge.
        var verticesToDelete = new IwTArray<int>();
        foreach (var vertex in m_verticesToMerge)
        {
          verticesToDelete.Add(vertex.UniqueId);
        }
        IwPolyBrep extractedBrep;
        CreateExtractedBrep(polyBrep, facesToExtract, out extractedBrep);
        if (m_pairwiseLaminaMerge == false)
        {
          // Degenerate edges may appear only when verticesToMerge had more than two vertices
          var theseEdges = new IwTArray<IwPolyEdge>();
          extractedBrep.GetPolyEdges(theseEdges);
          var wireEdges = new IwTArray<IwPolyEdge>();
          var wireFaces = new IwTArray<IwPolyFace>();
          // Edges that shrink to zero length when three or more vertices meet are removed before
          // sewing, as a sew would leave them behind.
          extractedBrep.RemoveDegenerateEdges(theseEdges, extractedBrep.Tolerance,
            false, true, wireEdges, wireFaces);

          int nDeleteFaces;
          int nDeleteEdges;
          extractedBrep.Sew(extractedBrep.Tolerance, true, true, true, out nDeleteFaces, out nDeleteEdges);
        }
        else
        {
          int nDeleted;
          // Pairwise sewing uses one hundredth of the tolerance, so only the given vertices that
          // already sit together are joined.
          extractedBrep.SewVertices(m_verticesToMerge, extractedBrep.Tolerance / 100, true, out nDeleted);
        }
        // The edited copy replaces the extracted faces in the model.
        ReattachExtractedBrep(polyBrep, extractedBrep);

        // Toss out unique ids that have been removed 
        foreach (var idToDelete in verticesToDelete)
        {
          // An ID that still resolves after the merge marks a surviving vertex; IDs whose vertices
          // were merged away are skipped.
          if (polyBrep.IDMappersGetPolyVertex(idToDelete) != null)
            m_survivingVerticesNS.Add(polyBrep.IDMappersGetPolyVertex(idToDelete));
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
