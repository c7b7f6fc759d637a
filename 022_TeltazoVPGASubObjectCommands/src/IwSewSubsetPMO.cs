/*
 * Sews a chosen subset of faces at a tolerance scaled to the size of the whole brep. Execution
 * snapshots polyBrep, extracts the faces into a separate brep and sews that copy. It then copies
 * the sewn faces back into polyBrep and sews polyBrep at its own tolerance. The faces copied back
 * are listed in m_selectedFaces, and Undo restores the snapshot.
 */
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Generic;

namespace Teltazo.VPGASubObjectCommands
{
  [Serializable]
  public class IwSewSubsetPMO : IwPolyModelingOperation
  {
    [NonSerialized]
    protected IwTArray<IwPolyFace> m_facesToSew;

    [NonSerialized]
    public IwTArray<IwPolyFace> m_selectedFaces;

    /// <summary>
    /// Fraction of the bounding-box diagonal used as the sewing tolerance; it is used as a plain
    /// multiplier.
    /// </summary>
    protected double m_sewingTolerancePercentage;

    public IwSewSubsetPMO(IwTArray<IwPolyFace> facesToDelete,
        double sewTolPercent)
    {
      m_facesToSew = new IwTArray<IwPolyFace>(facesToDelete);
      m_sewingTolerancePercentage = sewTolPercent;
    }
    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
      WritePolyBrepToUndoStream(polyBrep);
      UndoDisabled = true;
      // The previous selection is disposed and replaced, so m_selectedFaces holds only faces from
      // this execution.
      if (m_selectedFaces != null)
        m_selectedFaces.Dispose();
      m_selectedFaces = new IwTArray<IwPolyFace>();
      UndoDisabled = true;
      if (m_facesToSew != null && m_facesToSew.Size > 0)
      {
        // get diag of bbox
        IwExtent3d extents = new IwExtent3d();
        polyBrep.CalculateBoundingBox(ref extents);
        // Example: a diagonal of 200 with a value of 0.01 gives a sewing tolerance of 2.
        double sewTolerance = extents.DiagonalVector.Length()
            * m_sewingTolerancePercentage;

        IwPolyBrep extractedBrep;
        CreateExtractedBrep(polyBrep,
            m_facesToSew,
            out extractedBrep);
        int edgesRemoved;
        int orphanEdgesDeleted;
        extractedBrep.Sew(sewTolerance,
          true,
          true,
          true,
          out  edgesRemoved,
          out  orphanEdgesDeleted);

        // Resets the extracted brep to polyBrep's tolerance before its faces are copied back.
        extractedBrep.SetTolerance(polyBrep.Tolerance, true);

        IwTArray<IwPolyFace> newFaces = extractedBrep.GetPolyFaces();
        Dictionary<object, object> inf2outf =
            new Dictionary<object, object>();
        polyBrep.CopyFacesFrom(
            extractedBrep,
            newFaces,
            false,
        true,
            inf2outf,
            null,
            true,
            true
        );
        foreach (IwPolyFace pF in newFaces)
        {
          // Maps each extracted face to its copy in polyBrep; the dictionary indexer throws if a
          // face was left unmapped.
          IwPolyFace newF = inf2outf[pF] as IwPolyFace;
          m_selectedFaces.Add(newF);
        }

        // The final sew of polyBrep uses its own tolerance, not the wider one computed above.
        polyBrep.Sew(polyBrep.Tolerance, true, false, false,
            out edgesRemoved,
              out orphanEdgesDeleted);
      }
      return IwModelerErrorCodes.Success;
    }

    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
      return IwModelerErrorCodes.Success;
    }
    public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
    {
      return UpdatePolyBrepFromUndoStream(polyBrep);
    }
  }
}
