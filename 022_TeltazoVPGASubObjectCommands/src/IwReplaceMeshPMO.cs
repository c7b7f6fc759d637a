/*
 * Replaces the whole contents of a poly brep with the faces of another mesh. Execution snapshots
 * polyBrep to the undo stream, deletes every face and wire edge, copies in all faces of
 * m_replacementMesh, sews them, adds wires on lamina boundaries and regenerates unique IDs. Undo
 * restores the snapshot.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;

namespace Teltazo.VPGASubObjectCommands
{
  [Serializable]
  public class IwReplaceMeshPMO : IwPolyModelingOperation
  {
    [NonSerialized]
    IwPolyBrep m_replacementMesh;

    public IwReplaceMeshPMO(IwPolyBrep newMesh)
    {
      m_replacementMesh = newMesh;
    }

    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
      // The snapshot is taken before anything is deleted, because Undo restores from it rather
      // than reversing each step.
      WritePolyBrepToUndoStream(polyBrep);
      UndoDisabled = true;
      foreach (IwPolyFace face in polyBrep.GetPolyFaces())
        polyBrep.DeletePolyFace(face);
      IwTArray<IwPolyEdge> wireEdges = new IwTArray<IwPolyEdge>();
      polyBrep.GetWirePolyEdges(wireEdges);
      foreach (IwPolyEdge wireEdge in wireEdges)
        polyBrep.DeleteWireEdge(wireEdge);

      IwTArray<IwPolyFace> newFaces = new IwTArray<IwPolyFace>();
      m_replacementMesh.GetPolyFaces(newFaces);
      Dictionary<object, object> inf2outf = new Dictionary<object, object>();
      polyBrep.CopyFacesFrom(
          m_replacementMesh,
          newFaces,
          false,
          false,
          inf2outf
      );

      int ans;
      int xfc;
      // Sews at ten times the brep tolerance; for example, 0.001 becomes 0.01.
      polyBrep.Sew(polyBrep.Tolerance * 10, true, true, true, out xfc, out ans);

      try
      {
        UndoDisabled = true;
        // newFaces is filled from polyBrep here, so the wire step works on the faces that are now
        // in polyBrep.
        polyBrep.GetPolyFaces(newFaces);
        CreateWiresOnLaminasOfFaces(polyBrep,
            newFaces);
      }
      finally
      {
        // Undo recording is switched back on even if wire creation throws.
        UndoDisabled = false;
      }

      polyBrep.IDMappersGenerateUniqueIDs();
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
