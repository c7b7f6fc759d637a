/*
 * Groups control-mesh faces by material ID, using one IwSetMaterialPMO that ExecuteInternal
 * creates and UndoInternal reverses. When ClearBoundaries is set, ID 0 is written either to the
 * selected faces (if ClearSelectedBoundaries is also set) or to every face. Otherwise the selected
 * faces get a fresh ID one above the highest ID in use. Each run ends by invalidating shading, and
 * Dispose releases the stored operation.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

[PersistedContract("psiw.subcommands.surfaceboundarycmd", version: 1)]
[Serializable]
public class SurfaceBoundaryCmd : SubDCommand
{
  /// <summary>
  /// Stays null until ExecuteInternal runs. It then holds the one material change that UndoInternal
  /// reverses and Dispose releases.
  /// </summary>
  [PersistedField(1)] private IwSetMaterialPMO m_setMaterial;

  [field: PersistedField(2)]
  public bool ClearBoundaries { get; set; }

  [field: PersistedField(3)]
  public bool ClearSelectedBoundaries { get; set; }

  /// <summary>
  /// This is the floor for a new group ID and starts at 0. Example: if it is 5 and the highest face
  /// MaterialID is 3, the new group gets 6.
  /// </summary>
  [PersistedField(4)] public int MaxReferenceMeshID;

  public SurfaceBoundaryCmd(SubDExecutive executive)
    : base(executive)
  {
    MaxReferenceMeshID = 0;
  }

  protected override void Dispose(bool disposing)
  {
    if (IsDisposed) return;

    if (disposing)
    {
      if (m_setMaterial != null)
        m_setMaterial.Dispose();
    }
    base.Dispose(disposing);
  }

  /// <summary>
  /// Expands a face selection to whole groups. It collects the distinct MaterialIDs of the given
  /// faces, then returns every control-mesh face whose MaterialID is in that set. Example: one
  /// selected face with ID 2 yields all faces with ID 2. No code in this class calls it.
  /// </summary>
  private IwTArray<IwPolyFace> GetFacesWithID(IwTArray<IwPolyFace> faceSelection)
  {
    IwTArray<IwPolyFace> returnPolyFaces = new IwTArray<IwPolyFace>();
    HashSet<int> fidSet = new HashSet<int>();

    foreach (IwPolyFace face in faceSelection)
    {
      int materialID = face.MaterialID;
      if (!fidSet.Contains(materialID))
      {
        fidSet.Add(materialID); 
      }
    }

    IwTArray<IwPolyFace> allFaces = new IwTArray<IwPolyFace>();
    SubDExec.ControlMesh.GetPolyFaces(allFaces);

    foreach (IwPolyFace face in allFaces)
    {
      int materialID = face.MaterialID;
      if (fidSet.Contains(materialID))
      {
        returnPolyFaces.Add(face);
      }
    }
    return returnPolyFaces;
  }

  protected override GeomCommandExecutionResult ExecuteInternal()
  {
    IwTArray<IwPolyFace> allFaces = new IwTArray<IwPolyFace>();
    IwTArray<IwPolyFace> selFaces = null;
    SubDExec.ControlMesh.GetPolyFaces(allFaces);

    if (ClearBoundaries)
    {
      // Both clearing branches write ID 0 and differ only in which faces they touch: the face
      // selection, or every face in the mesh.
      if (ClearSelectedBoundaries)
      {
        PolyFaceSelection polyFaceSel = SubDExec.CurrentSelection as PolyFaceSelection;
        IwAssert.NotNull(polyFaceSel);
        selFaces = polyFaceSel.GetSelectedFaces();

        m_setMaterial = new IwSetMaterialPMO(selFaces, 0);
        m_setMaterial.ExecuteCommand(SubDExec.ControlMesh);
      }
      else
      {
        m_setMaterial = new IwSetMaterialPMO(allFaces, 0);
        m_setMaterial.ExecuteCommand(SubDExec.ControlMesh);
      }
    }
    else
    {
      // Defining a group requires a face selection, which the assert enforces.
      PolyFaceSelection polyFaceSel = SubDExec.CurrentSelection as PolyFaceSelection;
      IwAssert.NotNull(polyFaceSel);
      selFaces = polyFaceSel.GetSelectedFaces();

      // Scanning up from MaxReferenceMeshID makes the new ID exceed both that floor and every
      // existing face ID, so the selection forms a group of its own.
      int maxFID = MaxReferenceMeshID;
      foreach (IwPolyFace face in allFaces)
      {
        maxFID = Math.Max(maxFID, face.MaterialID);
      }

      m_setMaterial = new IwSetMaterialPMO(selFaces, maxFID + 1);
      m_setMaterial.ExecuteCommand(SubDExec.ControlMesh);
    }

    // Only material IDs change, so only shading is invalidated.
    SubDExec.Invalidate(ValidationTypes.Shader);
    return new GeomCommandExecutionResult(GeomOperationTypes.Geometry);
  }

  protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
  {
    // Nothing is reversed if ExecuteInternal never created the operation.
    if (m_setMaterial != null)
    {
      m_setMaterial.Undo(SubDExec.ControlMesh);
    }
    return GeomOperationTypes.Topology | GeomOperationTypes.Geometry;
  }

  public override string GetName()
  {
    return "Define Face Group";
  }
}
