/*
 * Undoable commands on a subdivision-surface executive that either replace one of its three tweak
 * tables (level of detail, B-rep constraint, reference-mesh constraint) or subdivide its control
 * mesh, plus two exception types for command failures. The three table-edit commands share one
 * pattern: ExecuteInternal snapshots the executive's current table as a Version2 copy, installs a
 * Version2 copy of the caller's new table, and marks the mesh and graphics dirty; UndoInternal
 * reverses this and releases the snapshot. The two subdivide commands move all three tables out of
 * the executive, subdivide the mesh through a poly-mesh operation object using the combined
 * tables, and hand the tables back on undo. Each command's OnSerializing hook upgrades the tables
 * it holds to IwSubdivisionTweakerVersion2. UndoInternal relies on fields that only
 * ExecuteInternal fills, so execute must run first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGASubObjectCommands.Resources.Strings;

namespace Teltazo.VPGASubObjectCommands
{
  /// <summary>
  /// Swaps the executive's level-of-detail tweak table for NewLODTweakTable and can swap it back on
  /// undo.
  /// </summary>
  [Serializable]
  public class LevelOfDetailEditCmd : SubDCommand
  {
    /// <summary>
    /// Set by the caller before execution; null means execution clears the executive's table.
    /// Execution installs a copy, so this instance stays owned by the command and is released in
    /// Dispose.
    /// </summary>
    public IwSubdivisionTweaker NewLODTweakTable { get; set; }
    /// <summary>
    /// Version2 copy of the executive's table taken during execution, owned by this command until
    /// undo hands a copy back and frees it.
    /// </summary>
    private IwSubdivisionTweaker m_savedLODTweakTable;

    public LevelOfDetailEditCmd(SubDExecutive executive)
      : base(executive)
    {
    }

    /// <summary>
    /// The disposed guard makes repeated calls no-ops. Tables are released only on the managed
    /// path, and the fields are nulled so a later serialization or undo sees no table.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (!disposed)
      {
        if (disposing)
        {
          if (m_savedLODTweakTable != null)
            m_savedLODTweakTable.Dispose();

          if (NewLODTweakTable != null)
            NewLODTweakTable.Dispose();

          m_savedLODTweakTable = null;
          NewLODTweakTable = null;
        }
        base.Dispose(disposing);
      }
    }

    //Need to replace old version IwSubdivisionTweaker objects with Version2 objects on forward serialization
    [System.Runtime.Serialization.OnSerializing]
    void OnSerializing(StreamingContext sc)
    {
      if (m_savedLODTweakTable != null)
      {
        // Only instances that are not already Version2 are replaced. The Version2 copy is built
        // from the old object before that object is disposed, so the copy never reads a disposed
        // source.
        if (!(m_savedLODTweakTable is IwSubdivisionTweakerVersion2))
        {
          IwSubdivisionTweakerVersion2 temp = new IwSubdivisionTweakerVersion2(m_savedLODTweakTable);

          m_savedLODTweakTable.Dispose();

          m_savedLODTweakTable = temp;
        }
      }

      if (NewLODTweakTable != null)
      {
        if (!(NewLODTweakTable is IwSubdivisionTweakerVersion2))
        {
          IwSubdivisionTweakerVersion2 temp2 = new IwSubdivisionTweakerVersion2(NewLODTweakTable);

          NewLODTweakTable.Dispose();

          NewLODTweakTable = temp2;
        }
      }
    }

    /// <summary>
    /// Returns a fresh command bound to the same executive; NewLODTweakTable and the snapshot are
    /// not carried over, so the caller must set the new table again.
    /// </summary>
    public override AbstractSubObjectCommand Copy()
    {
      return new LevelOfDetailEditCmd(SubDExec);
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      // Cleared first so that, when the executive has no table, undo restores null instead of a
      // snapshot left from an earlier run.
      m_savedLODTweakTable = null;
      if (SubDExec.LevelOfDetailTweaker != null)
      {
        // The copy must be taken before the live table is disposed on the next line, because it is
        // built from that table.
        m_savedLODTweakTable = new IwSubdivisionTweakerVersion2(SubDExec.LevelOfDetailTweaker);
        SubDExec.LevelOfDetailTweaker.Dispose();
      }

      // A copy is installed rather than NewLODTweakTable itself, so the executive and the command
      // hold separate instances and each can dispose its own.
      if (NewLODTweakTable == null)
        SubDExec.LevelOfDetailTweaker = null;
      else
        SubDExec.LevelOfDetailTweaker = new IwSubdivisionTweakerVersion2(NewLODTweakTable);

      // Both invalidations are needed: the tweaks change the generated mesh, and the display must
      // redraw it.
      SubDExec.Invalidate(ValidationTypes.MeshDirty);
      SubDExec.Invalidate(ValidationTypes.AllGraphics);

      // Reported as a graphical change only, since the control mesh itself is not edited here.
      return new GeomCommandExecutionResult(GeomOperationTypes.GraphicalChangeOnly);
    }

    /// <summary>
    /// Worked trace: executive holds A, NewLODTweakTable is B. Execute stores A' (copy of A),
    /// disposes A and installs B'. Undo disposes B', installs A'' (copy of A') and frees A'. A
    /// second undo without a new execute finds a null snapshot and leaves the executive with no
    /// table.
    /// </summary>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      if (SubDExec.LevelOfDetailTweaker != null)
      {
        SubDExec.LevelOfDetailTweaker.Dispose();
        SubDExec.LevelOfDetailTweaker = null;
      }

      // The null check covers an executive that had no table before execution; it is restored to
      // null.
      if (m_savedLODTweakTable == null)
        SubDExec.LevelOfDetailTweaker = null;
      else
        SubDExec.LevelOfDetailTweaker = new IwSubdivisionTweakerVersion2(m_savedLODTweakTable);

      // The snapshot is freed once copied back, leaving the executive's copy as the only surviving
      // instance.
      if (m_savedLODTweakTable != null)
      {
        m_savedLODTweakTable.Dispose();
        m_savedLODTweakTable = null;
      }

      return GeomOperationTypes.GraphicalChangeOnly;
    }

    public override string GetName()
    {
      return CommandLabels.LevelOfDetailEdit;
    }
  }

  /// <summary>
  /// Same snapshot/install/undo pattern as the level-of-detail edit, applied to the executive's
  /// BrepConstraintTweaker.
  /// </summary>
  [Serializable]
  public class BrepTweakTableEditCmd : SubDCommand
  {
    /// <summary>
    /// Caller-set replacement; null clears the executive's B-rep constraint table. The command
    /// keeps ownership and frees it in Dispose.
    /// </summary>
    public IwSubdivisionTweaker NewBrepTweakTable { get; set; }
    private IwSubdivisionTweaker m_savedBrepTweakTable;

    public BrepTweakTableEditCmd(SubDExecutive executive)
      : base(executive)
    {
    }

    /// <summary>
    /// The guard and managed-only release match the level-of-detail command; nulling the fields
    /// makes a second Dispose or a later serialize see nothing to free.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (!disposed)
      {
        if (disposing)
        {
          if (m_savedBrepTweakTable != null)
            m_savedBrepTweakTable.Dispose();

          if (NewBrepTweakTable != null)
            NewBrepTweakTable.Dispose();

          m_savedBrepTweakTable = null;
          NewBrepTweakTable = null;
        }
        base.Dispose(disposing);
      }
    }

    //Need to replace old version IwSubdivisionTweaker objects with Version2 objects on forward serialization
    [System.Runtime.Serialization.OnSerializing]
    void OnSerializing(StreamingContext sc)
    {
      if (m_savedBrepTweakTable != null)
      {
        if (!(m_savedBrepTweakTable is IwSubdivisionTweakerVersion2))
        {
          IwSubdivisionTweakerVersion2 temp = new IwSubdivisionTweakerVersion2(m_savedBrepTweakTable);

          m_savedBrepTweakTable.Dispose();

          m_savedBrepTweakTable = temp;
        }
      }

      if (NewBrepTweakTable != null)
      {
        if (!(NewBrepTweakTable is IwSubdivisionTweakerVersion2))
        {
          IwSubdivisionTweakerVersion2 temp2 = new IwSubdivisionTweakerVersion2(NewBrepTweakTable);

          NewBrepTweakTable.Dispose();

          NewBrepTweakTable = temp2;
        }
      }
    }

    /// <summary>
    /// New command on the same executive with no table set; the caller must supply
    /// NewBrepTweakTable again.
    /// </summary>
    public override AbstractSubObjectCommand Copy()
    {
      return new BrepTweakTableEditCmd(SubDExec);
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      m_savedBrepTweakTable = null;
      if (SubDExec.BrepConstraintTweaker != null)
      {
        // Snapshot built before the live table is disposed, since the copy reads from it.
        m_savedBrepTweakTable = new IwSubdivisionTweakerVersion2(SubDExec.BrepConstraintTweaker);
        SubDExec.BrepConstraintTweaker.Dispose();
        SubDExec.BrepConstraintTweaker = null;
      }

      if (NewBrepTweakTable == null)
        SubDExec.BrepConstraintTweaker = null;
      else
        SubDExec.BrepConstraintTweaker = new IwSubdivisionTweakerVersion2(NewBrepTweakTable);

      SubDExec.Invalidate(ValidationTypes.MeshDirty);
      SubDExec.Invalidate(ValidationTypes.AllGraphics);

      return new GeomCommandExecutionResult(GeomOperationTypes.GraphicalChangeOnly);
    }

    /// <summary>
    /// Replaces whatever table is live with a copy of the snapshot, then frees the snapshot;
    /// without a preceding execute the snapshot is null and the executive ends with no table.
    /// </summary>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      if (SubDExec.BrepConstraintTweaker != null)
      {
        SubDExec.BrepConstraintTweaker.Dispose();
        SubDExec.BrepConstraintTweaker = null;
      }

      if (m_savedBrepTweakTable == null)
        SubDExec.BrepConstraintTweaker = null;
      else
        SubDExec.BrepConstraintTweaker = new IwSubdivisionTweakerVersion2(m_savedBrepTweakTable);

      if (m_savedBrepTweakTable != null)
      {
        m_savedBrepTweakTable.Dispose();
        m_savedBrepTweakTable = null;
      }

      return GeomOperationTypes.GraphicalChangeOnly;
    }

    public override string GetName()
    {
      return CommandLabels.BrepTweakTableEdit;
    }
  }

  /// <summary>
  /// Same snapshot/install/undo pattern, applied to the executive's RefMeshConstraintTweaker.
  /// </summary>
  [Serializable]
  public class RefMeshTweakTableEditCmd : SubDCommand
  {
    /// <summary>
    /// Caller-set replacement; null clears the executive's reference-mesh constraint table.
    /// </summary>
    public IwSubdivisionTweaker NewRefMeshTweakTable { get; set; }
    private IwSubdivisionTweaker m_savedRefMeshTweakTable;

    public RefMeshTweakTableEditCmd(SubDExecutive executive)
      : base(executive)
    {
    }

    //Need to replace old version IwSubdivisionTweaker objects with Version2 objects on forward serialization
    [System.Runtime.Serialization.OnSerializing]
    void OnSerializing(StreamingContext sc)
    {
      // Non-Version2 snapshots are upgraded; the upgraded copy is made before the old object is
      // disposed.
      if (m_savedRefMeshTweakTable != null)
      {
        if (!(m_savedRefMeshTweakTable is IwSubdivisionTweakerVersion2))
        {
          IwSubdivisionTweakerVersion2 temp = new IwSubdivisionTweakerVersion2(m_savedRefMeshTweakTable);

          m_savedRefMeshTweakTable.Dispose();

          m_savedRefMeshTweakTable = temp;
        }
      }

      if (NewRefMeshTweakTable != null)
      {
        if (!(NewRefMeshTweakTable is IwSubdivisionTweakerVersion2))
        {
          IwSubdivisionTweakerVersion2 temp2 = new IwSubdivisionTweakerVersion2(NewRefMeshTweakTable);

          NewRefMeshTweakTable.Dispose();

          NewRefMeshTweakTable = temp2;
        }
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (!disposed)
      {
        if (disposing)
        {
          if (m_savedRefMeshTweakTable != null)
            m_savedRefMeshTweakTable.Dispose();

          if (NewRefMeshTweakTable != null)
            NewRefMeshTweakTable.Dispose();

          m_savedRefMeshTweakTable = null;
          NewRefMeshTweakTable = null;
        }
        base.Dispose(disposing);
      }
    }

    /// <summary>
    /// Produces an unconfigured command on the same executive; NewRefMeshTweakTable is not copied.
    /// </summary>
    public override AbstractSubObjectCommand Copy()
    {
      return new RefMeshTweakTableEditCmd(SubDExec);
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      m_savedRefMeshTweakTable = null;
      if (SubDExec.RefMeshConstraintTweaker != null)
      {
        // Copy first, then dispose and null the live table; the null is overwritten straight after
        // by the new table or by null.
        m_savedRefMeshTweakTable = new IwSubdivisionTweakerVersion2(SubDExec.RefMeshConstraintTweaker);
        SubDExec.RefMeshConstraintTweaker.Dispose();
        SubDExec.RefMeshConstraintTweaker = null;
      }

      if (NewRefMeshTweakTable == null)
        SubDExec.RefMeshConstraintTweaker = null;
      else
        SubDExec.RefMeshConstraintTweaker = new IwSubdivisionTweakerVersion2(NewRefMeshTweakTable);

      SubDExec.Invalidate(ValidationTypes.MeshDirty);
      SubDExec.Invalidate(ValidationTypes.AllGraphics);

      return new GeomCommandExecutionResult(GeomOperationTypes.GraphicalChangeOnly);
    }

    /// <summary>
    /// Disposes the live table, installs a copy of the snapshot, then frees the snapshot so only
    /// the executive's copy survives.
    /// </summary>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      if (SubDExec.RefMeshConstraintTweaker != null)
      {
        SubDExec.RefMeshConstraintTweaker.Dispose();
        SubDExec.RefMeshConstraintTweaker = null;
      }

      if (m_savedRefMeshTweakTable == null)
        SubDExec.RefMeshConstraintTweaker = null;
      else
        SubDExec.RefMeshConstraintTweaker = new IwSubdivisionTweakerVersion2(m_savedRefMeshTweakTable);

      if (m_savedRefMeshTweakTable != null)
      {
        m_savedRefMeshTweakTable.Dispose();
        m_savedRefMeshTweakTable = null;
      }

      return GeomOperationTypes.GraphicalChangeOnly;
    }

    public override string GetName()
    {
      return CommandLabels.RefMeshTweakTableEdit;
    }
  }

  /// <summary>
  /// Replaces the control mesh with its subdivision at CurrentLODLevel, applying all tweak tables,
  /// and then removes the tables from the executive; undo restores both mesh and tables.
  /// </summary>
  [Serializable]
  public class SubdivideToCurrentLevelCmd : SubDCommand
  {
    /// <summary>
    /// Records the whole-mesh replacement; undo calls its Undo on the control mesh.
    /// </summary>
    private IwReplaceMeshPMO m_replaceMeshCmd;
    /// <summary>
    /// These three fields receive the executive's own table instances, not copies, and hand the
    /// same instances back on undo.
    /// </summary>
    private IwSubdivisionTweaker m_savedLODTweakTable;
    private IwSubdivisionTweaker m_savedBrepTweakTable;
    private IwSubdivisionTweaker m_savedRefMeshTweakTable;

    /// <summary>
    /// Subdivision level passed both to the subdivider and to the attribute copy; defaults to 1.
    /// </summary>
    public int CurrentLODLevel = 1;

    public SubdivideToCurrentLevelCmd(SubDExecutive executive)
      : base(executive)
    {
      smartConstrain = true;
    }

    /// <summary>
    /// Frees the replacement record and the level-of-detail and B-rep snapshots. After undo those
    /// fields are null, so tables handed back to the executive are not freed here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (!disposed)
      {
        if (disposing)
        {
          if (m_replaceMeshCmd != null)
            m_replaceMeshCmd.Dispose();

          if (m_savedBrepTweakTable != null)
            m_savedBrepTweakTable.Dispose();

          if (m_savedLODTweakTable != null)
            m_savedLODTweakTable.Dispose();
        }
        base.Dispose(disposing);
      }
    }

    //Need to replace old version IwSubdivisionTweaker objects with Version2 objects on forward serialization
    [System.Runtime.Serialization.OnSerializing]
    void OnSerializing(StreamingContext sc)
    {
      // Each of the three snapshots is upgraded independently; null fields are skipped.
      if (m_savedLODTweakTable != null)
      {
        if (!(m_savedLODTweakTable is IwSubdivisionTweakerVersion2))
        {
          IwSubdivisionTweakerVersion2 temp = new IwSubdivisionTweakerVersion2(m_savedLODTweakTable);

          m_savedLODTweakTable.Dispose();

          m_savedLODTweakTable = temp;
        }
      }

      if (m_savedBrepTweakTable != null)
      {
        if (!(m_savedBrepTweakTable is IwSubdivisionTweakerVersion2))
        {
          IwSubdivisionTweakerVersion2 temp = new IwSubdivisionTweakerVersion2(m_savedBrepTweakTable);

          m_savedBrepTweakTable.Dispose();

          m_savedBrepTweakTable = temp;
        }
      }

      if (m_savedRefMeshTweakTable != null)
      {
        if (!(m_savedRefMeshTweakTable is IwSubdivisionTweakerVersion2))
        {
          IwSubdivisionTweakerVersion2 temp = new IwSubdivisionTweakerVersion2(m_savedRefMeshTweakTable);

          m_savedRefMeshTweakTable.Dispose();

          m_savedRefMeshTweakTable = temp;
        }
      }
    }

    /// <summary>
    /// New command on the same executive; CurrentLODLevel starts again at its default of 1.
    /// </summary>
    public override AbstractSubObjectCommand Copy()
    {
      return new SubdivideToCurrentLevelCmd(SubDExec);
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      IwSSBrep refinedBrep = null;
      IwPolyBrep refinedMirroredBrep = null;

      // Combined tweaks are fetched before the tables are detached, so they include all three; the
      // using block disposes the combined table once subdivision returns.
      using (IwSubdivisionTweaker combinedTweakTables = SubDExec.GetCombinedTweakers())
      {
        // Ownership moves to the command; nulling the executive's properties afterwards keeps the
        // executive from using or freeing them while the command holds them.
        m_savedLODTweakTable = SubDExec.LevelOfDetailTweaker;
        m_savedBrepTweakTable = SubDExec.BrepConstraintTweaker;
        m_savedRefMeshTweakTable = SubDExec.RefMeshConstraintTweaker;

        SubDExec.LevelOfDetailTweaker = null;
        SubDExec.BrepConstraintTweaker = null;
        SubDExec.RefMeshConstraintTweaker = null;

        // Selection is cleared before the mesh is rebuilt.
        SubDExec.ClearSelection();

        // Subdivides the control mesh to CurrentLODLevel using the surface type and symmetry
        // description, returning the refined B-rep and filling refinedMirroredBrep through the ref
        // argument.
        refinedBrep = IwSSExec.SubdivideControlMeshReturnMirrorBrep(
          CurrentLODLevel,
          SubDExec.SubdivisionSurfaceType,
          SubDExec.ControlMesh,
          SubDExec.GetSymmetryDescription(),
          false,
          ref refinedMirroredBrep,
          null,
          null,
          combinedTweakTables);
      }

      SubDExec.LevelOfDetailTweaker = null;

      // Filled by CreatePolyBrepFrom with links from subdivided entities to new poly entities;
      // nothing further in this method reads them.
      Dictionary<IwSSVertex, IwPolyVertex> ssVertToPolyVertMap = new Dictionary<IwSSVertex, IwPolyVertex>();
      Dictionary<IwSSEdge, IwPolyEdge> ssEdgeToPolyEdgeMap = new Dictionary<IwSSEdge, IwPolyEdge>();
      Dictionary<IwSSFace, IwPolyFace> ssFaceToPolyFaceMap = new Dictionary<IwSSFace, IwPolyFace>();
      IwPolyBrep refinedPolyBrep = IwSSBrep.CreatePolyBrepFrom(refinedBrep, SubDExec.SubdivisionSurfaceType, SubDExec.ControlMesh.Tolerance,
        true, true, ssVertToPolyVertMap, ssEdgeToPolyEdgeMap, ssFaceToPolyFaceMap);

      // The refined B-rep is freed once converted, since only the poly form is used from here on.
      refinedBrep.Dispose();

      // Attributes are copied by ID from the current control mesh into the refined mesh before the
      // replacement overwrites the control mesh.
      ExtensionMethodsForSubDModeling.CopyAttributesUsingIDs(SubDExec.ControlMesh, refinedPolyBrep, CurrentLODLevel);

      // The operation runs against the control mesh, then the refined and mirrored intermediates
      // are freed.
      m_replaceMeshCmd = new IwReplaceMeshPMO(refinedPolyBrep);
      m_replaceMeshCmd.ExecuteCommand(SubDExec.ControlMesh);

      refinedPolyBrep.Dispose();
      if (refinedMirroredBrep != null)
        refinedMirroredBrep.Dispose();

      // IDs are cleared and regenerated so every entity of the replaced mesh gets a fresh unique
      // ID.
      SubDExec.ControlMesh.IDMappersClear();
      SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();

      // Snapping runs only if the model is constrained to reference geometry, uses symmetry, or
      // has a constraint B-rep.
      if (SubDExec.IsConstrainedToReferenceGeometry || SubDExec.UsingSymmetry || SubDExec.ConstraintBrep != null)
      {
        // Make sure vertices lie in reference geometry after subd
        Dictionary<IwPolyEdge, IwVector3d> edgeToMoveVectorMap = new Dictionary<IwPolyEdge, IwVector3d>();

        // Each vertex's EdgeList becomes a key with a zero move vector, so snapping starts from no
        // displacement. Dictionary.Add throws ArgumentException if two vertices return the same
        // EdgeList object.
        IwTArray<IwPolyVertex> allVertices = SubDExec.ControlMesh.GetPolyVertices();
        IwVector3d zeroVec = new IwVector3d(0.0, 0.0, 0.0); //start with zero length move vectors
        for (int i = 0; i < allVertices.Size; ++i)
          edgeToMoveVectorMap.Add(allVertices[i].EdgeList, zeroVec);

        SubDExec.SnapVerticesToReferenceOrSymmetryPlane(edgeToMoveVectorMap);
      }

      // Cleared again after replacement and snapping, since the first clear ran before the mesh
      // changed.
      SubDExec.ClearSelection();

      // Mesh and B-rep are both marked dirty and a full update is requested because the control
      // mesh topology changed.
      SubDExec.Invalidate(ValidationTypes.MeshDirty);
      SubDExec.Invalidate(ValidationTypes.BrepDirty);

      return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
    }

    /// <summary>
    /// Restores the previous mesh first, then returns the original table instances to the executive
    /// and nulls the fields so this command no longer holds them.
    /// </summary>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      m_replaceMeshCmd.Undo(SubDExec.ControlMesh);

      SubDExec.LevelOfDetailTweaker = m_savedLODTweakTable;
      SubDExec.BrepConstraintTweaker = m_savedBrepTweakTable;
      SubDExec.RefMeshConstraintTweaker = m_savedRefMeshTweakTable;

      m_savedLODTweakTable = null;
      m_savedBrepTweakTable = null;
      m_savedRefMeshTweakTable = null;

      return GeomOperationTypes.All;
    }

    public override string GetName()
    {
      return CommandLabels.SubdivideToCurrentLevel;
    }
  }

  /// <summary>
  /// Subdivides the whole control mesh at SubdivisionLevel through IwSubdivideAllPMO using the
  /// combined tweak tables, then moves the tables into the command; undo reverses both.
  /// </summary>
  [Serializable]
  public class SubdivideAllCmd : SubDCommand
  {
    /// <summary>
    /// Subdivision operation kept for undo and freed in Dispose.
    /// </summary>
    private IwSubdivideAllPMO m_subdivideAllCmd;
    private IwSubdivisionTweaker m_savedLODTweakTable;
    private IwSubdivisionTweaker m_savedBrepTweakTable;
    private IwSubdivisionTweaker m_savedRefMeshTweakTable;

    /// <summary>
    /// Level handed to IwSubdivideAllPMO; defaults to 1.
    /// </summary>
    public int SubdivisionLevel = 1;

    public SubdivideAllCmd(SubDExecutive executive)
      : base(executive)
    {
      smartConstrain = true;
    }

    /// <summary>
    /// Only the subdivision operation is freed here; the saved tables are not disposed by this
    /// method.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (!disposed)
      {
        if (disposing)
        {
          if (m_subdivideAllCmd != null)
            m_subdivideAllCmd.Dispose();
        }
        base.Dispose(disposing);
      }
    }

    //Need to replace old version IwSubdivisionTweaker objects with Version2 objects on forward serialization
    [System.Runtime.Serialization.OnSerializing]
    void OnSerializing(StreamingContext sc)
    {
      if (m_savedLODTweakTable != null)
      {
        if (!(m_savedLODTweakTable is IwSubdivisionTweakerVersion2))
        {
          IwSubdivisionTweakerVersion2 temp = new IwSubdivisionTweakerVersion2(m_savedLODTweakTable);

          m_savedLODTweakTable.Dispose();

          m_savedLODTweakTable = temp;
        }
      }

      if (m_savedBrepTweakTable != null)
      {
        if (!(m_savedBrepTweakTable is IwSubdivisionTweakerVersion2))
        {
          IwSubdivisionTweakerVersion2 temp = new IwSubdivisionTweakerVersion2(m_savedBrepTweakTable);

          m_savedBrepTweakTable.Dispose();

          m_savedBrepTweakTable = temp;
        }
      }

      if (m_savedRefMeshTweakTable != null)
      {
        if (!(m_savedRefMeshTweakTable is IwSubdivisionTweakerVersion2))
        {
          IwSubdivisionTweakerVersion2 temp = new IwSubdivisionTweakerVersion2(m_savedRefMeshTweakTable);

          m_savedRefMeshTweakTable.Dispose();

          m_savedRefMeshTweakTable = temp;
        }
      }
    }

    /// <summary>
    /// New command on the same executive with SubdivisionLevel back at 1.
    /// </summary>
    public override AbstractSubObjectCommand Copy()
    {
      return new SubdivideAllCmd(SubDExec);
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      // Combined tweaks are read while the executive still holds all three tables.
      IwSubdivisionTweaker combinedTweakTable = SubDExec.GetCombinedTweakers();

      m_subdivideAllCmd = new IwSubdivideAllPMO(SubdivisionLevel,
        SubDExec.SubdivisionSurfaceType,
        SubDExec.GetSymmetryDescription(),
        combinedTweakTable);

      m_subdivideAllCmd.ExecuteCommand(SubDExec.ControlMesh);

      // Poly vertices left without faces or edges after subdivision are removed.
      SubDExec.ControlMesh.DeleteStandalonePolyVertices();

      // We want to remove all subdivision tweaks once we do Subdivide All
      m_savedLODTweakTable = SubDExec.LevelOfDetailTweaker;
      // Tables are moved out only after subdivision has used their combined form; undo puts the
      // same instances back.
      SubDExec.LevelOfDetailTweaker = null;
      m_savedBrepTweakTable = SubDExec.BrepConstraintTweaker;
      SubDExec.BrepConstraintTweaker = null;
      m_savedRefMeshTweakTable = SubDExec.RefMeshConstraintTweaker;
      SubDExec.RefMeshConstraintTweaker = null;

      // Same snapping rule as in SubdivideToCurrentLevelCmd: only with reference constraint,
      // symmetry or a constraint B-rep.
      if (SubDExec.IsConstrainedToReferenceGeometry || SubDExec.UsingSymmetry || SubDExec.ConstraintBrep != null)
      {
        // Make sure vertices lie in reference geometry after subd
        Dictionary<IwPolyEdge, IwVector3d> edgeToMoveVectorMap = new Dictionary<IwPolyEdge, IwVector3d>();

        // Zero move vectors keyed by each vertex's EdgeList; a duplicate EdgeList key would make
        // Add throw.
        IwTArray<IwPolyVertex> allVertices = SubDExec.ControlMesh.GetPolyVertices();
        IwVector3d zeroVec = new IwVector3d(0.0, 0.0, 0.0); //start with zero length move vectors
        for (int i = 0; i < allVertices.Size; ++i)
          edgeToMoveVectorMap.Add(allVertices[i].EdgeList, zeroVec);

        SubDExec.SnapVerticesToReferenceOrSymmetryPlane(edgeToMoveVectorMap);
      }

      PolyFaceSelection newSelection;
      GeomCommandExecutionResult result = new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
      // The result carries a new face selection built on the executive, which the caller receives
      // through NewSelection.
      newSelection = new PolyFaceSelection(SubDExec, 0);
      result.NewSelection = newSelection;
      SubDExec.Invalidate(ValidationTypes.MeshDirty);
      SubDExec.Invalidate(ValidationTypes.BrepDirty);
      return result;
    }

    /// <summary>
    /// Undoes the mesh subdivision first, then gives the executive back the table instances saved
    /// during execute.
    /// </summary>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      m_subdivideAllCmd.Undo(SubDExec.ControlMesh);

      SubDExec.LevelOfDetailTweaker = m_savedLODTweakTable;
      SubDExec.BrepConstraintTweaker = m_savedBrepTweakTable;
      SubDExec.RefMeshConstraintTweaker = m_savedRefMeshTweakTable;

      m_savedLODTweakTable = null;
      m_savedBrepTweakTable = null;

      return GeomOperationTypes.All;
    }

    public override string GetName()
    {
      return CommandLabels.SubDAll;
    }
  }

  /// <summary>
  /// Exception raised when a command of type T is asked to execute where it is not valid; its
  /// message names the command type. Example: T = SubdivideAllCmd and reason "x" give "Command
  /// Teltazo.VPGASubObjectCommands.SubdivideAllCmd has been requested to execute but is invalid in
  /// this context:" followed by a newline and "x".
  /// </summary>
  [Serializable]
  public sealed class InvalidSubdCommandException<T> : IwException where T : AbstractSubObjectCommand
  {
    public InvalidSubdCommandException(string reason)
      : base(BuildExceptionMessage(reason))
    { }
    /// <summary>
    /// Serialization constructor; the empty body chains implicitly to the base parameterless
    /// constructor and reads nothing from info or context.
    /// </summary>
    public InvalidSubdCommandException(SerializationInfo info, StreamingContext context) { }
    public InvalidSubdCommandException()
    {
    }
    public InvalidSubdCommandException(string reason, Exception innerException)
      : base(BuildExceptionMessage(reason), innerException)
    { }
    /// <summary>
    /// typeof(T).ToString() yields the namespace-qualified type name, which forms the first part of
    /// the message.
    /// </summary>
    private static string BuildExceptionMessage(string reason)
    {
      return "Command " + typeof(T).ToString() + " has been requested to execute but is invalid in this context:\n" + reason;
    }
  }

  /// <summary>
  /// Wraps any failure raised while a SubD command executes, keeping the original exception as
  /// InnerException.
  /// </summary>
  [Serializable]
  public sealed class SubdCommandExecutionException : IwException
  {
    /// <summary>
    /// Fixed message used by the single-argument constructor, directing readers to InnerException.
    /// </summary>
    private static string s_errorMessage = "An error was encountered while trying to execute a SubD command. See InnerException for detail.";
    public SubdCommandExecutionException(Exception innerException)
      : base(s_errorMessage, innerException)
    { }
    public SubdCommandExecutionException(SerializationInfo info, StreamingContext context) { }
    public SubdCommandExecutionException()
    {
    }
    /// <summary>
    /// Overload for callers that want their own message alongside the wrapped exception.
    /// </summary>
    public SubdCommandExecutionException(string message, Exception innerException)
      : base(message, innerException)
    { }
  }
}
