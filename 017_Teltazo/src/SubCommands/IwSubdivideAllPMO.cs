using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SubCommands
{
  /// <summary>
  /// This class detail what a subdivision command has to do.
  /// Also, there is some code to deal with symmetry mode.
  /// </summary>
  [Serializable]
  [PersistedContract("psiw.subcommands.iwsubdivideallpmo", 1)]
  public class IwSubdivideAllPMO : IwPolyModelingOperation
  {
    /// <summary>
    /// Stored in persisted field 1, so it is the one subdivision setting saved with the step; the
    /// surface type and symmetry are not saved.
    /// </summary>
    [PersistedField(1)]
    public int SubdivisionLevel;

    [NonSerialized]
    public SymmetryDescription m_sym;

    [NonSerialized]
    private IwSubdivisionSurfaceType m_subdivisionSurfaceType;

    /// <summary>
    /// Persisted with the step and passed straight into SubdivideControlMeshRemoveMirrors, so a
    /// reloaded step subdivides with the same tweaks.
    /// </summary>
    [PersistedField(2)]
    private IwSubdivisionTweaker m_tweakTable;

    /// <summary>
    /// Initializes a new instance of this operation class.
    /// </summary>
    public IwSubdivideAllPMO() { }

    /// <summary>
    /// Initialzes a new instance of the IwSubdivideAllPMO class,
    /// </summary>
    /// <param name="subdivisionSurfaceType">Specifies Catmull-Clark or Loop subdivision surfaces.
    /// </param>
    public IwSubdivideAllPMO(int subdivisionLevel, IwSubdivisionSurfaceType subdivisionSurfaceType, SymmetryDescription sym, IwSubdivisionTweaker tweakTable)
    {
      SubdivisionLevel = subdivisionLevel;
      m_subdivisionSurfaceType = subdivisionSurfaceType;
      m_tweakTable = tweakTable;
      m_sym = sym;
    }

    /// <summary>
    /// Method called EVERY TIME the command hast to update the model.
    /// </summary>
    /// <param name="polyBrep">Model to modify/update.</param>
    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
      // The whole mesh is written to the undo stream before any edit, so Undo restores that
      // snapshot and the deletes below need no undo records of their own.
      WritePolyBrepToUndoStream(polyBrep);
      UndoDisabled = true;
      // Mirrored flags are set only when symmetry is on, so with no symmetry the existing flags
      // are left as they are.
      if (m_sym.SymmetryType != IwSymmetryType.NoSymmetry)
        polyBrep.SetIsMirroredFlagsForAllElements(m_sym.SymmetryForAllBodies);
      IwPolyBrep dummyMirror;
      // Passing null face lists subdivides every face, and the mirror mesh this returns is used
      // here only to be disposed.
      var newSSBrep = IwSSExec.SubdivideControlMeshRemoveMirrors(
        SubdivisionLevel, m_subdivisionSurfaceType, polyBrep, m_sym, false, out dummyMirror, null, null, m_tweakTable);

      var vertexMap = new Dictionary<IwSSVertex, IwPolyVertex>();
      var edgeMap = new Dictionary<IwSSEdge, IwPolyEdge>();
      var faceMap = new Dictionary<IwSSFace, IwPolyFace>();
      // The three maps must be supplied even though this method never reads them afterwards.
      var newPolyBrep = IwSSBrep.CreatePolyBrepFrom(newSSBrep, m_subdivisionSurfaceType, polyBrep.Tolerance, 
        true, false,
        vertexMap, edgeMap, faceMap);
      newSSBrep.Dispose();

      if (dummyMirror != null)
        dummyMirror.Dispose();

      // Degenerate faces are removed on the new mesh before copying, so they never reach the model
      // being edited.
      newPolyBrep.RemoveDegenerateFaces(45);

      // Attributes are copied by unique ID while the old faces still exist; after the deletes
      // below there is nothing left to copy from.
      ExtensionMethodsForSubDModeling.CopyAttributesUsingIDs(polyBrep, newPolyBrep, SubdivisionLevel);

      var facesToDelete = polyBrep.GetPolyFaces();

      // The delete loop is wrapped in Before and After notifications so listeners see one bulk
      // change instead of one per face.
      polyBrep.Notify(IwNotifyOperation.PreEditNotification, null, null);

      foreach (var polyFace in facesToDelete)
      {
        // facesToDelete was fetched before the loop, so deleting faces does not change the
        // collection being walked.
        polyBrep.DeletePolyFace(polyFace, false, true, true);
      }
      polyBrep.Notify(IwNotifyOperation.PostEditNotification, null, null);
      var listOfNewFaces = new IwTArray<IwPolyFace>();
      newPolyBrep.GetPolyFaces(listOfNewFaces);

      var faceMap1 = new Dictionary<object, object>();
      polyBrep.CopyFacesFrom(newPolyBrep, listOfNewFaces, true, true, faceMap1, null);

      // Don't need the local instance created by subdivision any more
      newPolyBrep.Dispose();

      int nDeleteFaces;
      int nDeleteEdges;
      // A tolerance ten times the mesh tolerance joins the copied faces back into one shell; the
      // result and counts are not checked.
      polyBrep.Sew(polyBrep.Tolerance * 10, true, true, true,
        out nDeleteFaces, out nDeleteEdges);

      try
      {
        // Wires are made on lamina edges with undo recording off, and the finally block turns
        // recording back on even if that throws.
        UndoDisabled = true;
        polyBrep.GetPolyFaces(listOfNewFaces);
        CreateWiresOnLaminasOfFaces(polyBrep, listOfNewFaces);
      }
      finally
      {
        UndoDisabled = false;
      }
      // Unique IDs are regenerated last so that the copied faces and the wires receive fresh IDs.
      polyBrep.IDMappersGenerateUniqueIDs();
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
