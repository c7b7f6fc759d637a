using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Surface;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.BrepOperations;

namespace Teltazo.SubCommands
{
  /// <summary>
  /// A command object used to create and modify a control mesh for subd conversion
  /// </summary>
  [Serializable, PersistedCustomData(1)]
  [PersistedContract("psiw.subcommands.subdexecutive", 1)]
  public class SubDExecutive
        : AbstractExecutive
  {
    #region Secondary Fillet Data

    /// <summary>
    /// An additional data set that can be contained within a subdivision executive - used for the variable
    /// fillet level.
    /// </summary>
    [NonSerialized]
    private IwSSBrep m_subdivisionBrep = null;
    /// <summary>
    /// cached control polygon after tool operation, so don't have to do it again if needed.
    /// </summary>
    [NonSerialized]
    private IwPolyBrep m_controlMesh = null;

    #endregion Secondary Fillet Data

    /// <summary>
    /// Implementation of abstract method
    /// </summary>
    public override IwAObject GetTopLevelObject()
    {
      // When no cage exists yet, a default 100 by 100 by 100 box with one segment per side is
      // created.
      if (m_controlMesh == null)
      {
        m_controlMesh = new IwPolyBrep(GlobalCore.GeometricTolerance);
        (new IwPolyModelerPrimitives(m_controlMesh)).CreateBox(100, 100, 100, 1, 1, 1, new IwAxis2Placement(false));
      }
      return this.ControlMesh;
    }

    /// <summary>
    /// Implementation of abstract method
    /// </summary>
    /// <param name="selectionType"></param>
    /// <returns></returns>
    public override AbstractTopologySelection CreateSelection(TopologyType selectionType)
    {
      return AbstractPolySelection.CreateSelection(this, selectionType);
    }

    /// <summary>
    /// Implementation of abstract method
    /// </summary>
    /// <param name="selectedSubObject"></param>
    /// <returns></returns>
    public override AbstractTopologySelection CreateSelection(IIdentifiable selectedSubObject)
    {
      return AbstractPolySelection.CreateSelection(this, selectedSubObject);
    }

    /// <summary>
    /// Provides access to the subdivision body.
    /// </summary>
    public IwSSBrep SubdivisionBrep
    {
      get { return m_subdivisionBrep; }
      set { m_subdivisionBrep = value; }
    }

    /// <summary>
    /// Deletes the subdivision body in the background.
    /// </summary>
    public void DeleteSubdivisionBrep()
    {
      if (this.SubdivisionBrep != null)
      {
        IwSSBrep subBrep = this.SubdivisionBrep;

        (new System.Threading.Thread(delegate()
        {
          subBrep.Dispose();
          return;
        })).Start();
        this.SubdivisionBrep = null;
      }
    }

    /// <summary>
    /// Control mesh which will be converted into a subdivision line body
    /// </summary>
    public IwPolyBrep ControlMesh
    {
      get { return m_controlMesh; }
      set { m_controlMesh = value; }
    }

    /// <summary>
    /// Gets the control mesh but removes itself from 
    /// managing the control mesh.
    /// </summary>
    public IwPolyBrep RemoveControlMesh()
    {
      // Ownership passes to the caller, which now has to dispose the mesh.
      IwPolyBrep mesh = m_controlMesh;
      m_controlMesh = null;
      return mesh;
    }
    /// <summary>
    /// Isolated control mesh used for the GUI
    /// </summary>
    [field: NonSerialized]
    public IwPolyBrep IsolatedControlMesh { get; set; }

    /// <summary>
    /// If the isolated mesh needs the faces flipped back when move back from 
    /// isolation mode.
    /// </summary>
    [field: PersistedField(1)]
    public bool IsolatedControlMeshNeedsFlipAllFaces { get; set; }

    /// <summary>
    /// set by checkbox on tool
    /// </summary>
    [PersistedField(2)]
    private bool m_filletPreprocess = false;

    /// <summary>
    /// if you are doing the fillet preprocess/
    /// </summary>
    public bool FilletPreprocessEnabled
    {
      get
      {
        return m_filletPreprocess;
      }
      set
      {
        // Setting this always raises a mesh-modified notification, even when the value does not
        // change.
        m_filletPreprocess = value;
        // need to update so get rid of cached version.
        this.OnMeshModified(GeomOperationTypes.Geometry | GeomOperationTypes.None);
      }
    }
    /// <summary>
    /// Accessor for the current selection as a polygon version.
    /// </summary>
    public AbstractPolySelection CurrentSelection
    {
      get { return base.CurrentSelection as AbstractPolySelection; }

      set
      {
        // Do nothing if both old selection and new selection is null.

        if (base.CurrentSelection == null && value == null)
          return;

        // Update the current selection.

        base.CurrentSelection = value;

        // Notify subscribers that the selection has changed.

        this.OnSelectionChanged();
      }
    }
    /// <summary>
    /// Accessor for subdivision type - invalidates cached subd body if necessary.
    /// </summary>
    public IwSubdivisionSurfaceType SubdivisionSurfaceType
    {
      get { return this.m_subdivisionType; }
      set
      {
        // The cache is invalidated only when the type actually changes.
        if (m_subdivisionType != value)
        {
          m_subdivisionType = value;
          this.Invalidate(ValidationTypes.None);
        }
      }
    }
    /// <summary>
    /// Set to reflect the setting in the GUI tool.
    /// </summary>
    [PersistedField(3)]
    protected IwSubdivisionSurfaceType m_subdivisionType;
    /// <summary>
    /// Open edges shown isolated
    /// </summary>
    [field: PersistedField(4)]
    public bool IsolatedOpenEdges { get; set; }
    /// <summary>
    /// If self intersections should be isolated.
    /// </summary>
    [field: PersistedField(5)]
    public bool IsolatedSelfIntersections { get; set; }
    /// <summary>
    /// Subd conversion quality/degree shown on command
    /// </summary>
    [PersistedField(6)]
    protected IwSSExec.SubDQuality m_subDQuality;
    [PersistedField(7)]
    protected int m_savedManualSubdivisionLevels = 0;
    [PersistedField(8)]
    protected int m_savedManualFinerSubdivisionLevels = 0;
    /// <summary>
    /// Levels the shrink wrap does
    /// </summary>
    [PersistedField(9)]
    protected int m_shrinkWrapLevels = 0;
    /// <summary>
    /// GUI control, whether to vis colors
    /// </summary>
    [PersistedField(10)]
    protected bool m_shrinkWrapShowColors = false;
    /// <summary>
    /// Curvature grouping flag.
    /// </summary>
    [PersistedField(11)]
    protected bool m_shrinkWrapCurvatureGrouping = true;
    /// <summary>
    /// Smooting after subdivision.
    /// </summary>
    [PersistedField(12)]
    protected bool m_shrinkWrapSmoothing = true;
    /// <summary>
    /// type of shrinkwrap.
    /// </summary>
    [PersistedField(13)]
    protected IwSSExec.SubDConversionType m_subDConversionType;
    /// <summary>
    /// Control Tweaks for subd algo
    /// </summary>
    [PersistedField(14)]
    protected internal MemoryStream m_initialControlPolygonSaved = null;
    /// <summary>
    /// Brep boundry constraints
    /// </summary>
    [PersistedField(15)]
    public IwSubdivisionTweaker m_brepConstraintTweakTable = null;
    /// <summary>
    ///  reference surface or mesh or curve
    /// </summary>
    [PersistedField(16)]
    public IwSubdivisionTweaker m_refMeshConstraintTweakTable = null;
    /// <summary>
    /// level of detail constraints
    /// </summary>
    [PersistedField(17)]
    public IwSubdivisionTweaker m_levelOfDetailTweakTable = null;
    /// <summary>
    /// if the constraint are reference or mesh if that flags is true
    /// </summary>
    [PersistedField(18)]
    public bool m_UsingPolyReferenceConstraint = false;

    /// <summary>
    /// If using the curvature grouping when making the brep
    /// </summary>
    public bool ShrinkWrapCurvatureGrouping
    {
      get
      {
        return m_shrinkWrapCurvatureGrouping;
      }
      set
      {
        m_shrinkWrapCurvatureGrouping = value;
      }
    }
    /// <summary>
    /// If using smoothing with the brep command
    /// </summary>
    public bool ShrinkWrapAutoSmoothing
    {
      get
      {
        return m_shrinkWrapSmoothing;
      }
      set
      {
        m_shrinkWrapSmoothing = value;
      }
    }
    public IwSSExec.SubDQuality SubDConversionQuality
    {
      get
      {
        return m_subDQuality;
      }
      set
      {
        m_subDQuality = value;
      }
    }
    /// <summary>
    /// subdivide by levels toggle in the GUI
    /// </summary>
    public int SavedManualSubdivisionLevels
    {
      get { return m_savedManualSubdivisionLevels; }
      set { m_savedManualSubdivisionLevels = value; }
    }
    /// <summary>
    /// subdivide finer by levels toggle in the GUI
    /// </summary>
    public int SavedManualFinerSubdivisionLevels
    {
      get { return m_savedManualFinerSubdivisionLevels; }
      set { m_savedManualFinerSubdivisionLevels = value; }
    }
    /// <summary>
    /// Levels for the subd export into mesh (and back).
    /// </summary>
    public int ShrinkWrapLevels
    {
      get
      {
        return m_shrinkWrapLevels;
      }
      set
      {
        m_shrinkWrapLevels = value;
      }
    }
    /// <summary>
    /// Sets whether to show the colors.
    /// </summary>
    public bool ShrinkWrapShowColors
    {
      get
      {
        return m_shrinkWrapShowColors;
      }
      set
      {
        m_shrinkWrapShowColors = value;
      }
    }
    /// <summary>
    /// Subd Conversion Type
    /// </summary>
    public IwSSExec.SubDConversionType SubDConversionType
    {
      get
      {
        return m_subDConversionType;
      }
      set
      {
        m_subDConversionType = value;
      }
    }

    /// <summary>
    /// Accessor for tweak table that contains tweaks for each kind of 
    /// constraint to the Brep
    /// </summary>
    public IwSubdivisionTweaker BrepConstraintTweaker
    {
      get { return m_brepConstraintTweakTable; }
      set { m_brepConstraintTweakTable = value; }
    }
    /// <summary>
    /// Resets the table so its empty.
    /// </summary>
    public void BrepConstraintTweakerReset()
    {
      if (m_brepConstraintTweakTable!=null)
      {
        m_brepConstraintTweakTable.Dispose();
        m_brepConstraintTweakTable = null;
      }
    }
    /// <summary>
    /// Accessors for the reference mesh or curve constraint tweaker
    /// </summary>
    public IwSubdivisionTweaker RefMeshConstraintTweaker
    {
      get { return m_refMeshConstraintTweakTable; }
      set { m_refMeshConstraintTweakTable = value; }
    }
    /// <summary>
    /// Resets the table so its empty.
    /// </summary>
    public void RefMeshConstraintTweakerReset()
    {
      if (m_refMeshConstraintTweakTable != null)
      {
        m_refMeshConstraintTweakTable.Dispose();
        m_refMeshConstraintTweakTable = null;
      }
    }
    /// <summary>
    /// Accessors for the levle of detail tweak table
    /// </summary>
    public IwSubdivisionTweaker LevelOfDetailTweaker
    {
      get { return m_levelOfDetailTweakTable; }
      set { m_levelOfDetailTweakTable = value; }
    }
    /// <summary>
    /// Resets the table so its empty.
    /// </summary>
    public void LevelOfDetailTweakerReset()
    {
      if (m_levelOfDetailTweakTable != null)
      {
        m_levelOfDetailTweakTable.Dispose();
        m_levelOfDetailTweakTable = null;
      }
    }
   

    /// <summary>
    /// If using polygon constraint instead of curve constraint
    /// </summary>
    public bool UsingPolyReferenceConstraint
    {
      get
      {
        return m_UsingPolyReferenceConstraint;
      }
      set
      {
        m_UsingPolyReferenceConstraint = value;
      }
    }

    /// <summary>
    /// Gets the topology type of a polygon sub object.
    /// </summary>
    public override TopologyType GetSubObjectTypeOfIIdentifiable(IIdentifiable idObj)
    {
      if (idObj is IwPolyFace)
        return TopologyType.Face;
      if (idObj is IwPolyEdge)
        return TopologyType.Edge;
      if (idObj is IwPolyVertex)
        return TopologyType.Vertex;
      return TopologyType.Unknown;
    }

    /// <summary>
    /// Combines the reference mesh and level of detail tweakers, returns null if there are no tweaks.
    /// </summary>
    public IwSubdivisionTweaker GetRefMeshLODCombinedTweakers()
    {
      // A table that exists but is empty is still included, provided at least one table has
      // tweaks. If none do, this returns null.
      if ((LevelOfDetailTweaker != null && LevelOfDetailTweaker.Count > 0) ||
          (RefMeshConstraintTweaker != null && RefMeshConstraintTweaker.Count > 0))
      {
        IwTArray<IwSubdivisionTweaker> tweakers = new IwTArray<IwSubdivisionTweaker>();
        if (RefMeshConstraintTweaker != null)
          tweakers.Add(RefMeshConstraintTweaker);
        if (LevelOfDetailTweaker != null)
          tweakers.Add(LevelOfDetailTweaker);

        if (tweakers.Size == 0)
          return null;

        return IwSubdivisionTweaker.CombineTweakTables(tweakers);
      }
      return null;
    }

    /// <summary>
    /// Combines the brep, reference mesh and level of detail tweakers, returns null if there are no tweaks.
    /// </summary>
    public IwSubdivisionTweaker GetCombinedTweakers()
    {
      if ((BrepConstraintTweaker != null && BrepConstraintTweaker.Count > 0) ||
          (LevelOfDetailTweaker != null && LevelOfDetailTweaker.Count > 0) ||
          (RefMeshConstraintTweaker != null && RefMeshConstraintTweaker.Count > 0))
      {
        IwTArray<IwSubdivisionTweaker> tweakers = new IwTArray<IwSubdivisionTweaker>();
        if (BrepConstraintTweaker != null)
          tweakers.Add(BrepConstraintTweaker);
        if (RefMeshConstraintTweaker != null)
          tweakers.Add(RefMeshConstraintTweaker);
        if (LevelOfDetailTweaker != null)
          tweakers.Add(LevelOfDetailTweaker);

        if (tweakers.Size == 0)
          return null;

        return IwSubdivisionTweaker.CombineTweakTables(tweakers);
      }
      return null;
    }

    /// <summary>
    /// Clears the tweaks of the given objects from all tweak tables.
    /// </summary>
    public void ClearTweaksOfObjects<TYPE>(IwTArray<TYPE> source)
    {
      IwTArray<IIdentifiable> identifiables = new IwTArray<IIdentifiable>();
      identifiables.Append<IIdentifiable, TYPE>(source);

      if (LevelOfDetailTweaker != null)
        LevelOfDetailTweaker.ClearTweaksOfObjects(identifiables);
      if (BrepConstraintTweaker != null)
        BrepConstraintTweaker.ClearTweaksOfObjects(identifiables);
      if (RefMeshConstraintTweaker != null)
        RefMeshConstraintTweaker.ClearTweaksOfObjects(identifiables);
    }

    #region Constructors

    /// <summary>
    /// Constructor establishing bidirectional ownership.
    /// </summary>
    public SubDExecutive(GraphNode owner, IwPolyBrep controlMesh)
      : this(owner)
    {
      this.ControlMesh = controlMesh;
    }

    /// <summary>
    /// Constructor for use by deserialization.
    /// </summary>
    public SubDExecutive()
      : this(null)
    {
    }

    /// <summary>
    /// Constructor taking owner as a parameter.
    /// </summary>
    public SubDExecutive(GraphNode owner)
      : base(owner)
    {
      if (this.Name == null)
        this.Name = GlobalCore.UICallback?.GetUniqueName("Sub-D Exec") ?? "Sub-D Exec";

      this.CommandStack = new CommandStack(this);

      // Assign specialized instance variables.

      this.CurrentSelection = null;
      m_subDQuality = IwSSExec.SubDQuality.Medium;
      m_subDConversionType = IwSSExec.SubDConversionType.Normal;
    }
    /// <summary>
    /// Constructor taking a model and an entity as a parameter.
    /// </summary>
    public SubDExecutive(GraphNode owner, SubDExecutive source)
      : this(owner)
    {
      // The control mesh is copied rather than shared, so each executive disposes only its own
      // cage.
      this.ControlMesh =
        new IwPolyBrep(
          source.ControlMesh,
          null,
          true,
          true,
          null);
    }

    #endregion Constructors

    #region Disposal

    /// <summary>
    /// Disposes of instance objects
    /// </summary>
    /// <param name="disposing">False if called from finalize</param>
    protected override void Dispose(
      bool disposing)
    {
      if (!this.IsDisposed)
      {
        if (disposing)
        {
          // Dispose of managed resources here.

          if (IsolatedControlMesh != null)
          {
            // The isolated mesh is owned by this executive and is released here, together with the
            // control mesh.
            IsolatedControlMesh.Dispose();
            IsolatedControlMesh = null;
          }

          if (m_controlMesh != null)
          {
            m_controlMesh.Dispose();
          }
        }

        // Call base class last in this case.

        base.Dispose(disposing);
      }
    }

    #endregion Disposal

    #region Serialization

    /// <summary>
    /// Writes out custom instance data to the passed IwDatabaseIO
    /// </summary>
    /// <param name="db">Database for write out</param>
    public override void WriteToDB(IwDatabaseIO db)
    {
      base.WriteToDB(db);
      // The position markers here pair with the ValidatePosition calls in ReadFromDB. The isolated
      // mesh flag must be written before the control mesh flag, because ReadFromDB reads them in
      // that order.
      db.SavePosition();


      // A boolean precedes each mesh, so a missing mesh round-trips as null.
      if (this.IsolatedControlMesh != null)
      {
        db.WriteBoolean(true);
        this.IsolatedControlMesh.WriteToTopLevelDB(db, 50);
      }
      else
      {
        db.WriteBoolean(false);
      }

      if (this.ControlMesh != null)
      {
        db.WriteBoolean(true);
        this.ControlMesh.WriteToTopLevelDB(db, 50);
      }
      else
      {
        db.WriteBoolean(false);
      }

      db.SavePosition();
    }

    /// <summary>
    /// Reads all base AbstractNion information from an IwDatabaseIO.
    /// </summary>
    /// <param name="db">Database used for array access.</param>
    /// <param name="topObj">Object that owns this.</param>
    /// <param name="relationIndicesDictionary">
    /// Collection containing the relation between IwAObject and its
    /// arrayIndices during a SaveToDisk or a ReadFromDisk. 
    /// </param>
    /// <param name="attributeIndexArray"></param>
    public override void ReadFromDB(IwDatabaseIO db,
                                  object topObj,
                                  object relationIndicesDictionary,
                                  IwTArray<IwAttribute> attributeIndexArray)
    {
      base.ReadFromDB(db, topObj, relationIndicesDictionary, attributeIndexArray);

      //Set up local object
      db.ValidatePosition();

      bool hasIsolated;
      db.ReadBoolean(out hasIsolated);
      // The read order has to mirror WriteToDB: isolated mesh first, then control mesh.
      if (hasIsolated)
      {
        this.IsolatedControlMesh = IwPolyBrep.ReadFromDB(db);
      }
      else
      {
        this.IsolatedControlMesh = null;
      }

      bool hasOne;
      db.ReadBoolean(out hasOne);

      if (hasOne)
      {
        this.ControlMesh = IwPolyBrep.ReadFromDB(db);
      }
      else
      {
        this.ControlMesh = null;
      }

      db.ValidatePosition();
    }

    /// <summary>
    /// Validation that is called after the executive has an Execute performed, used for
    /// last minute changes to the execute result.
    /// </summary>
    /// <param name="selectionForProblem"></param>
    /// <returns></returns>
    public override bool IsValidExecuteResult(out AbstractTopologySelection selectionForProblem)
    {
      selectionForProblem = null;
      IwPolyBrep cage = this.ControlMesh;
      if (cage == null)
        return true;

      int polyResult = cage.ValidateSubDCage();
      // Results 1, 3 and 5 reject the result at once. Results 2 and 4 report an error but still go
      // on to the unique-id check.
      switch (polyResult)
      {
        case 1:
          {
            GlobalCore.UICallback.DisplayError("Topology Issue.  Major problems please undo.");
            return false;
          }
        case 2:
          {
            GlobalCore.UICallback.DisplayError("Zero Length Edge Problem. Selecting Vertices.  Please Fix or Undo command.");
            //have polygon check for zero length edges/fix them, else undo
            IwTArray<IwPolyEdge> zeroLengthEdges = GetZeroLengthEdges();
            if (zeroLengthEdges.Size > 0)
            {
              // The end vertices of each zero-length edge are selected so the user can find and
              // repair the problem.
              selectionForProblem = new PolyVertexSelection(this);
              foreach (IwPolyEdge badEdge in zeroLengthEdges)
              {
                //Select vertices have problem to make life easier fixing.
                selectionForProblem.Add(badEdge.StartVertex.UniqueId, null);
                selectionForProblem.Add(badEdge.EndVertex.UniqueId, null);
              }
            }
            break;
          }
        case 3:
          {
            GlobalCore.UICallback.DisplayError("Sub Object Tolerances Too Large.");
            return false;
          }
        case 4:
          {
            GlobalCore.UICallback.DisplayError("Degenerate Face Found.");
            break;
          }
        case 5:
          {
            GlobalCore.UICallback.DisplayError("Coincident Faces Found.");
            return false;
          }

      }
      // If the id mapper is invalid, it is regenerated once. The result is rejected only if the
      // ids are still invalid after that.
      if (cage.IDMapperHasValidateUniqueIds() == false)
      {
        // Sub-D unique id mapper is invalid, regenerate it.
        GlobalCore.UICallback.DisplayError("Invalid Unique ID Found.  Attempting to Regenerate.");
        cage.IDMappersRegenerate();

        if (cage.IDMapperHasValidateUniqueIds() == false)
        {
          // Failed to regenerate it's still invalid.
          GlobalCore.UICallback.DisplayError("Invalid Unique ID Found.  Attempting to Regenerate.");
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Helper method to get zero length edges
    /// </summary>
    /// <returns></returns>
    IwTArray<IwPolyEdge> GetZeroLengthEdges()
    {
      IwTArray<IwPolyEdge> out_zeroLengthEdges = new IwTArray<IwPolyEdge>();
      IwPolyBrep brep = this.ControlMesh;
      double tol = brep.Tolerance;
      foreach (IwPolyEdge edge in brep.GetPolyEdges())
      {
        // An edge counts as zero length when it is strictly shorter than the mesh tolerance.
        if (edge.StartPoint.DistanceBetween(edge.EndPoint) < tol)
        {
          // AddUnique keeps each edge only once in the returned list.
          out_zeroLengthEdges.AddUnique(edge);
        }
      }
      return out_zeroLengthEdges;
    }

    #endregion Serialization

    #region Control mesh creation/deletion

    /// <summary>
    /// Isolate visible faces based on color.
    /// If all visible it does nothing.
    /// If not it runs on visible faces and moves the rest on into a new brep
    /// for isolated control mesh
    /// </summary>
    public void IsolateVisibleFaces()
    {
      //need to clear isolated brep
      if (this.IsolatedControlMesh != null)
      {
        IsolatedControlMesh.Dispose();
        IsolatedControlMesh = null;
      }

      IwTArray<IwPolyFace> allFaces = this.ControlMesh.GetPolyFaces();
      IwTArray<IwPolyFace> visibleFaces = new IwTArray<IwPolyFace>();
      foreach (IwPolyFace face in allFaces)
      {
        if (face.IsVisible)
        {
          visibleFaces.Add(face);
        }
      }

      const int ring = 3;
      //infected faces need to be also expanded as seeds but we don't need to modify these
      // as they were never touched.
      IwTArray<IwPolyFace> infectedFaces = IwPolyBrep.RingExpandFaceGroup(this.ControlMesh, visibleFaces, ring, null, true);

      // Grown faces may repeat, and the hash set gives constant-time membership checks below.
      visibleFaces.Append(infectedFaces);//add them in as seeds.
      HashSet<IwPolyFace> allSeedFaces = new HashSet<IwPolyFace>();
      foreach (IwPolyFace grownFace in visibleFaces)
      {
        allSeedFaces.Add(grownFace);
      }
      //if just set of faces not visible leave them in the model
      if (visibleFaces.Size > allFaces.Size / 2)
      {
        return;
      }

      IwTArray<IwPolyFace> nonGrownFaces = new IwTArray<IwPolyFace>();
      foreach (IwPolyFace maybeFace in allFaces)
      {
        if (allSeedFaces.Contains(maybeFace) == false)
        {
          nonGrownFaces.Add(maybeFace);
        }
      }
      //now copy rest of faces into new object and delete original.
      IwPolyBrep newBrepForDisplay = new IwPolyBrep(this.ControlMesh.Tolerance);
      // Faces are copied into the display brep before they are deleted from the cage, so the data
      // still exists when the copy is made.
      newBrepForDisplay.CopyFacesFrom(this.ControlMesh, nonGrownFaces, true, true, null, null, false, true);
      this.ControlMesh.DeletePolyFaces(nonGrownFaces, false, true, true);

      this.IsolatedControlMesh = newBrepForDisplay;
      // A fresh isolation has not reversed any faces, so no flip is needed when the faces are
      // restored.
      this.IsolatedControlMeshNeedsFlipAllFaces = false;
    }

    /// <summary>
    /// Unisolate the isolated faces for display in the GUI.
    /// </summary>
    public void UnisolateVisibleFaces()
    {
      if (this.IsolatedControlMesh == null)
        return;

      IwTArray<IwPolyFace> removedFaces = IsolatedControlMesh.GetPolyFaces();
      int fixUp;
      int unfixableUp;
      //This may not be needed but other wise the copy back to the
      //main control brep could be flipped.
      if (this.IsolatedControlMeshNeedsFlipAllFaces)
      {
        foreach (IwPolyFace face in removedFaces)
        {
          face.ReverseOrientation();
        }
      }
      //gotta test it has faces or it will crash in the c library.
      if (removedFaces.Size > 0)
      {
        this.ControlMesh.CopyFacesFrom(this.IsolatedControlMesh, this.IsolatedControlMesh.GetPolyFaces(), true, true, null, null, false, true);
      }

      this.IsolatedControlMesh.Dispose();
      this.IsolatedControlMesh = null;

      //sew control mesh back together
      this.ControlMesh.Sew(this.ControlMesh.Tolerance, true, false, false, out fixUp, out unfixableUp);

      //need to run a IDMapper 
      this.ControlMesh.IDMappersGenerateUsingExistingUniqueIDs();
    }

    #endregion

    #region Subd Tweak helpers

    /// <summary>
    /// Helper method to see if the control mesh has a vertex that has a brep constraint.
    /// </summary>
    /// <param name="mesh"></param>
    /// <returns></returns>
    public static bool HasVertexBrepConstraint(IwPolyBrep mesh)
    {
      bool anyConstraints = false;
      // Check vertices
      IwTArray<IwPolyVertex> polyVerts = new IwTArray<IwPolyVertex>();
      mesh.GetPolyVertices(polyVerts);
      // The scan stops at the first constrained vertex it finds.
      for (int i = 0, cnt = polyVerts.Size; i < cnt; i++)
      {
        if (IwSSExec.GetBrepConstraintAttributeFromIwObject(polyVerts[i]) != null)
        {
          anyConstraints = true;
          break;
        }
      }
      return anyConstraints;
    }
    /// <summary>
    /// Method that does all the sub id logic like making table, calling routines...
    /// </summary> 
    public IwSSBrep CreateSubdivisionBrep(int subdivisionLevel, bool forceFullUpdate, bool updateBrepTweakTable = true)
    {
      IwPolyBrep subdIwPolyBrep = this.ControlMesh;
      // A cage with no faces yields no subdivision body.
      if (subdIwPolyBrep.GetNumberPolyFaces() == 0) return null;

      //get symm descr
      IwExtent3d bbox = new IwExtent3d();
      subdIwPolyBrep.CalculateBoundingBox(ref bbox);
      bbox.Center();
      SymmetryDescription sdes = GetSymmetryDescription();

      if (updateBrepTweakTable)
      {
        if (HasVertexBrepConstraint(subdIwPolyBrep))
        {
          //check if we also want to force a complete rebuild of the table, usually for small changes as this uses too much memory
          if (forceFullUpdate && BrepConstraintTweaker != null)
          {
            BrepConstraintTweaker.Dispose();
            BrepConstraintTweaker = null;
          }
          // Tweak table for vertex pushes.
          // We initialize one if it doesn't exist yet.
          if (BrepConstraintTweaker == null)
          {
            BrepConstraintTweaker = new IwSubdivisionTweakerVersion2();
          }

          // Prepare sorting and calculations of the constraint attributes
          this.PrepareConstraints();

          // Get boundry vertex hits with normal push,  
          const double fraction = 0.00001;
          // The push range scales with model size. For example, a bounding box diagonal of 200
          // gives 200 × 0.00001 = 0.002.
          double pushRange = bbox.DiagonalVector.Length() * fraction;
          Dictionary<IwPolyVertex, IwVector3d> preciseConvergedPts = IwSSExec.GetPreciseConvergePoints(subdIwPolyBrep, true);

          // Get parents that have the open edge flag set
          HashSet<IIdentifiable> parents = new HashSet<IIdentifiable>();
          IwSSExec.GetParentsWithConstraintFlags(subdIwPolyBrep, ref parents);

          HashSet<IIdentifiable> meshOpenEdges = new HashSet<IIdentifiable>();
          IwSSExec.GetParentsWithMeshOpenEdgeConstraintFlags(subdIwPolyBrep, ref meshOpenEdges);

          // The old brep table is discarded before combining, so the constraints passed below hold
          // only the reference-mesh and level-of-detail tweaks. The new table is then stored in
          // its place.
          this.BrepConstraintTweakerReset();
          IwSubdivisionTweaker constraints = this.GetCombinedTweakers();

          //Only calc as high as needed for constraints unless its generating control mesh
          const IwSubdivisionSurfaceType type = 0; //doing all work on catmel clark now
          // The constraint work level is clamped to the range 2 through 5. For example, a
          // requested level of 1 works at 2, and a level of 7 works at 5.
          int brepWorkLevel = Math.Min(5, Math.Max(2, subdivisionLevel));
          IwSubdivisionTweaker tweakTable =
            IwSSExec.UpdateTweakTableFromStartLevel(
              pushRange, 0, brepWorkLevel, brepWorkLevel, false, 15,
              subdIwPolyBrep, type, null, null,
              constraints, preciseConvergedPts, parents, this.ReferenceGeometry, meshOpenEdges);
          constraints?.Dispose();
          this.BrepConstraintTweaker = tweakTable;
        }
      }
      // This is read before the try block because only the unmirrored branch uses it.
      bool useShrinkWrap = (this.SubDConversionType == IwSSExec.SubDConversionType.Normal);
      // Subdivide the mesh and get the output body.
      IwSSBrep subdivBrep = null;
      try
      {
        bool hasConstraints = false;
        // Constraints count only when a constraint brep exists and at least one cage vertex
        // carries a brep constraint attribute.
        if (ConstraintBrep != null && HasVertexBrepConstraint(subdIwPolyBrep))
        {
          hasConstraints = true;
        }

        // The combined table is a new object built for this call, and it is disposed once
        // subdivision finishes.
        using (IwSubdivisionTweaker tweaks = this.GetCombinedTweakers())
        {
          // Mirroring both sides for live symmetry.
          if (BothSidesOfSymmetryAreVisible && UsingSymmetry)
          {
            subdIwPolyBrep.SetIsMirroredFlagsForAllElements(SymmetryForAllBodies);

            subdivBrep = IwSSExec.SubdivideControlMeshPartialSymmetry(
              subdivisionLevel, this.SubdivisionSurfaceType, subdIwPolyBrep, sdes, false, null, null, tweaks);
          }
          // Mirroring only half for symmetry, because the user wants only to see the symmetry half.
          else if (UsingSymmetry && !BothSidesOfSymmetryAreVisible)
          {
            subdIwPolyBrep.SetIsMirroredFlagsForAllElements(SymmetryForAllBodies);

            subdivBrep = IwSSExec.SubdivideControlMeshPartialSymmetry(
              subdivisionLevel, this.SubdivisionSurfaceType, subdIwPolyBrep, sdes, false, null, null, tweaks);
          }
          // Noting mirrored.
          else
          {
            subdivBrep = IwSSExec.SubdivideControlMesh(
              subdivisionLevel, this.SubdivisionSurfaceType, subdIwPolyBrep, sdes, false, null, null, tweaks);

            // Curvature blends are applied only in the unmirrored path.
            IwSSExec.ApplyCurvatureBlendsToSubD(subdivBrep, useShrinkWrap);
          }
        }
      }
      catch
      {
        return null;
      }
      return subdivBrep;
    }
    /// <summary>
    /// Creates the reference with specified number of rings off of the selection
    /// </summary>
    /// <param name="numberRings"></param>
    /// <returns></returns>
    public override IwSurface CreateReferenceSurfaceFromSelection(int numberRings)
    {
      IwTArray<IwPolyVertex> selectedVertices = this.CurrentSelection.GetPolyVertices();
      //Check for adjacent vertices
      IwTArray<IwPolyVertex> adjoiningVertices = new IwTArray<IwPolyVertex>(1); //Add one for subd corner calc
      IwPolyBrep.GetAdjacentVertexRings(selectedVertices, numberRings, adjoiningVertices);
      // The adjacent rings are added to the selected vertices, so the surface is fitted to a wider
      // set of points than the selection alone.
      selectedVertices.Append(adjoiningVertices);//add in the one extra for corner calc for subd vertices

      return IwPolyBrep.CreateReferenceSurfaceFromVertices(selectedVertices, true);
    }

    /// <summary>
    /// Snaps vertex moves to reference surface. and Symmetry plane.  Updates table if needed.
    /// Wrapper for the edge keyed version.
    /// </summary>
    /// <param name="vertexMoves"></param>
    public void SnapVerticesToReferenceOrSymmetryPlane(
      Dictionary<IwPolyVertex, IwVector3d> vertexMoves)
    {
      Dictionary<IwPolyEdge, IwVector3d> substitue = new Dictionary<IwPolyEdge, IwVector3d>();
      foreach (KeyValuePair<IwPolyVertex, IwVector3d> kVPair in vertexMoves)
      {
        // Disposed vertices and vertices with no edges are skipped. Each remaining move is keyed
        // by the vertex's first edge.
        if (kVPair.Key.IsDisposed == false && kVPair.Key.FirstPolyEdge != null)
        {
          substitue.Add(kVPair.Key.FirstPolyEdge, kVPair.Value);
        }
      }
      this.SnapVerticesToReferenceOrSymmetryPlane(substitue);
    }

    /// <summary>
    /// To fix zero length edges bad things happen to the precise converge and the points are moved way out.
    /// So a bevel or weight of pinches problem or something else can make the point move out a 
    /// really long ways.  This tries to repair that.  
    /// </summary>
    /// <param name="edgesToFix"></param>
    public void FixZeroLengthEdges(HashSet<IwPolyEdge> edgesToFix)
    {
      IwTArray<IwPolyEdge> edgesArround = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyEdge> seedEdges = new IwTArray<IwPolyEdge>();
      HashSet<IwPolyVertex> vertsToFix = new HashSet<IwPolyVertex>();

      foreach (IwPolyEdge edge in edgesToFix)
      {
        // Snaps happen to edges in the brep too, and we don't want to affect those.
        if (edge.Length() < 1E-012)
        {
          // An edge whose start and end vertices differ is repaired by moving its two vertices. An
          // edge whose start and end are the same vertex cannot be repaired that way, so it is
          // removed.
          if (edge.StartVertex != edge.EndVertex)
          {
            vertsToFix.Add(edge.StartVertex);
            vertsToFix.Add(edge.EndVertex);
          }
          else
          {
            //bad bad bad edge fix at once
            seedEdges.Add(edge);
          }
        }
      }
      if (seedEdges.Size > 0)
      {
        IwTArray<IwPolyEdge> badEdges = new IwTArray<IwPolyEdge>();
        IwTArray<IwPolyFace> modifiedFaces = new IwTArray<IwPolyFace>();
        // Degenerate edges are removed with a tolerance of one hundredth of the mesh tolerance, so
        // only truly collapsed geometry is merged.
        this.ControlMesh.RemoveDegenerateEdges(seedEdges, this.ControlMesh.Tolerance / 100.0, true, true, badEdges, modifiedFaces);
      }

      Dictionary<IwPolyVertex, IwVector3d> uglyVertMapToFix = new Dictionary<IwPolyVertex, IwVector3d>();
      foreach (IwPolyVertex vertFound in vertsToFix)
      {
        vertFound.GetStartingPolyEdges(edgesArround);

        IwVector3d centerOfEdgeEnds = IwVector3d.Zero;
        foreach (IwPolyEdge foundEdge in edgesArround)
        {
          // When the clockwise edge is a lamina, the start point is also added to the sum.
          if (foundEdge.IsWire() == false && foundEdge.CWPolyEdge.IsLamina())//stupid feature of not having a wire edge for this configuration...
          {
            centerOfEdgeEnds += foundEdge.StartPoint;
          }
          centerOfEdgeEnds += foundEdge.EndPoint;
        }
        // The vertex moves halfway between its current point and the average of its neighbouring
        // edge ends. For example, a vertex at (0,0,0) whose ends average (2,0,0) moves to (1,0,0).
        IwVector3d averagedPoint = centerOfEdgeEnds / edgesArround.Size;
        IwVector3d averageWithExistingLocation = (vertFound.Point + averagedPoint) / 2.0;
        uglyVertMapToFix.Add(vertFound, averageWithExistingLocation);
      }
      // New positions are applied after all averages are computed, so one fixed vertex does not
      // shift the average used for a neighbouring vertex.
      foreach (KeyValuePair<IwPolyVertex, IwVector3d> kvp in uglyVertMapToFix)
      {
        kvp.Key.Point = kvp.Value;
      }
    }

    /// <summary>
    /// Moves the ReferenceOrSymetryPlane class data structure
    /// </summary>
    /// <param name="vertexMoves"></param>
    public void SnapVerticesToReferenceOrSymmetryPlane(
      Dictionary<IwPolyEdge, IwVector3d> vertexMoves)
    {
      if (this.SymmetryType != IwSymmetryType.NoSymmetry)
      {
        foreach (KeyValuePair<IwPolyEdge, IwVector3d> vertexMove in vertexMoves)
        {
          IwPolyEdge polyEdge = vertexMove.Key;
          IwVector3d offset = vertexMove.Value;

          if (polyEdge.IsDisposed)
            continue;

          if (polyEdge.StartVertex != null)
          {
            // Snap to X-Z line, Y == 0, and X == 0
            if (polyEdge.StartVertex.IsOnSymmetryXPlane && polyEdge.StartVertex.IsOnSymmetryYPlane)
            {
              IwVector3d currentPoint = polyEdge.StartPoint;
              IwVector3d snappedPoint = IwGeometryUtilities.LineClosestPoint(this.SymmetryPlane.Origin, this.SymmetryPlane.ZAxis, currentPoint);

              // A point is written only when the snap moves it by more than the tolerance, so
              // points already on the plane keep their exact coordinates.
              if (Math.Abs(currentPoint.DistanceBetween(snappedPoint)) > GlobalCore.GeometricTolerance)
                polyEdge.StartVertex.Point = snappedPoint;
            }
            // Snap to Y-Z line
            else if (polyEdge.StartVertex.IsOnSymmetryYPlane && polyEdge.StartVertex.IsOnSymmetryZPlane)
            {
              IwVector3d currentPoint = polyEdge.StartPoint;
              IwVector3d snappedPoint = IwGeometryUtilities.LineClosestPoint(this.SymmetryPlane.Origin, this.SymmetryPlane.XAxis, currentPoint);

              if (Math.Abs(currentPoint.DistanceBetween(snappedPoint)) > GlobalCore.GeometricTolerance)
                polyEdge.StartVertex.Point = snappedPoint;
            }
            // Snap to X-Y Line
            else if (polyEdge.StartVertex.IsOnSymmetryXPlane && polyEdge.StartVertex.IsOnSymmetryZPlane)
            {
              IwVector3d currentPoint = polyEdge.StartPoint;
              IwVector3d snappedPoint = IwGeometryUtilities.LineClosestPoint(this.SymmetryPlane.Origin, this.SymmetryPlane.YAxis, currentPoint);

              if (Math.Abs(currentPoint.DistanceBetween(snappedPoint)) > GlobalCore.GeometricTolerance)
                polyEdge.StartVertex.Point = snappedPoint;
            }
            // Snap to an XY Plane
            else if (polyEdge.StartVertex.IsOnSymmetryZPlane)
            {
              IwVector3d currentPoint = polyEdge.StartPoint;
              IwVector3d snappedPoint = new IwVector3d();
              IwGeometryUtilities.PointProjectToPlane(currentPoint, this.SymmetryPlane.Origin, this.SymmetryPlane.ZAxis, out snappedPoint);

              if (Math.Abs(currentPoint.DistanceBetween(snappedPoint)) > GlobalCore.GeometricTolerance)
                polyEdge.StartVertex.Point = snappedPoint;
            }
            // Snap to an YZ Plane
            else if (polyEdge.StartVertex.IsOnSymmetryXPlane)
            {
              IwVector3d currentPoint = polyEdge.StartPoint;
              IwVector3d snappedPoint = new IwVector3d();
              IwGeometryUtilities.PointProjectToPlane(currentPoint, this.SymmetryPlane.Origin, this.SymmetryPlane.XAxis, out snappedPoint);

              if (Math.Abs(currentPoint.DistanceBetween(snappedPoint)) > GlobalCore.GeometricTolerance)
                polyEdge.StartVertex.Point = snappedPoint;
            }
            // Snap to an XZ Plane
            else if (polyEdge.StartVertex.IsOnSymmetryYPlane)
            {
              IwVector3d currentPoint = polyEdge.StartPoint;
              IwVector3d snappedPoint = new IwVector3d();
              IwGeometryUtilities.PointProjectToPlane(currentPoint, this.SymmetryPlane.Origin, this.SymmetryPlane.YAxis, out snappedPoint);

              if (Math.Abs(currentPoint.DistanceBetween(snappedPoint)) > GlobalCore.GeometricTolerance)
                polyEdge.StartVertex.Point = snappedPoint;
            }

            // Handle the second plane Z-Axis line, the first one (or two) have been handled
            // in the statements above.  The XYZ line doesn't have to be handled because
            // it's eliminated in symmetry.
            if (polyEdge.StartVertex.IsOnSymmetryZPlane)
            {
              IwVector3d currentPoint = polyEdge.StartPoint;
              IwVector3d snappedPoint = new IwVector3d();
              IwGeometryUtilities.PointProjectToPlane(currentPoint, this.SymmetryPlane.Origin, this.SymmetryPlane.ZAxis, out snappedPoint);

              if (Math.Abs(currentPoint.DistanceBetween(snappedPoint)) > GlobalCore.GeometricTolerance)
                polyEdge.StartVertex.Point = snappedPoint;
            }
          }
        }
      }

      if (this.ConstraintBrep != null)
      {
        // Constraint attributes are prepared before any projection uses them.
        this.PrepareConstraints();

        foreach (KeyValuePair<IwPolyEdge, IwVector3d> vertMovePair in vertexMoves)
        {
          IwPolyEdge polyEdge = vertMovePair.Key;

          if (polyEdge.IsDisposed)
            continue;

          if (polyEdge.StartVertex != null)
          {
            BrepConstraintAttribute brepConstraintAttribute = polyEdge.StartVertex.FindAttribute(325) as BrepConstraintAttribute;

            // Only constraint attributes that report themselves valid move the vertex onto the
            // constraint brep.
            if (brepConstraintAttribute != null && brepConstraintAttribute.IsValid(true))
            {
              IwVector3d startPoint = polyEdge.StartPoint;
              IwVector3d transformPoint = brepConstraintAttribute.ProjectPoint(startPoint, polyEdge.StartVertex);

              polyEdge.StartVertex.Point = transformPoint;
            }
          }
        }
      }
      // we should do this if we have reference geometry and the user says to
      // use it
      if (this.ReferenceGeometry == null)
        return;
      else if (!this.IsConstrainedToReferenceGeometry)
        return;

      //go through the move and perform the snap to reference
      IwPolyBrep currBrep = null;
      IwTArray<IwPolyEdge> keys = new IwTArray<IwPolyEdge>();
      IwTArray<IwVector3d> values = new IwTArray<IwVector3d>();
      IwPolyVertex fvert = null;

      IwTArray<IwPolyEdge> everyEdgeOnAVertex = new IwTArray<IwPolyEdge>();
      HashSet<IwPolyEdge> seedEdgesForZeroLengthFix = new HashSet<IwPolyEdge>();

      foreach (KeyValuePair<IwPolyEdge, IwVector3d> vertMoveCouple in vertexMoves)
      {
        // The seed set gets every edge leaving each moved vertex plus its radial partner, so both
        // sides of a shared edge are checked for collapse.
        vertMoveCouple.Key.StartVertex.GetStartingPolyEdges(everyEdgeOnAVertex);
        foreach (IwPolyEdge edge in everyEdgeOnAVertex)
        {
          seedEdgesForZeroLengthFix.Add(edge);
          if (edge.Radial != null)
          {
            seedEdgesForZeroLengthFix.Add(edge.Radial);
          }
        }

        keys.Add(vertMoveCouple.Key);
        values.Add(vertMoveCouple.Value);
        fvert = vertMoveCouple.Key.StartVertex;
      }
      // Nothing was moved, so there is nothing to project or repair.
      if (keys.Size == 0)
      {
        return;
      }
      //Fix up edges that may have changed and not better for them...
      this.FixZeroLengthEdges(seedEdgesForZeroLengthFix);

      int len = keys.Size;

      IwReferenceGeometryContainer refData = this.ReferenceGeometry;
      IwMeshClassReferenceGeometryContainer geomDataWrapper = refData as IwMeshClassReferenceGeometryContainer;
      IwMesh mesh = geomDataWrapper.Mesh;
      if (mesh == null)
      {
        IwAssert.Fails();
        return;
      }
      IwVector3d position = new IwVector3d();
      bool onGeom = false;
      double alpha = 0;
      if (mesh != null)
      {
        mesh.PerpendicularProjectVertex(fvert, GlobalCore.GeometricTolerance * 1000.0, 0, out onGeom, out position, out alpha);
      }

      // Parallel this code the new logic is one vert on two triangles can't fire at once
      int processorCount = System.Environment.ProcessorCount;
      int ringNum = len;
      // Chunk size is the move count divided by the processor count, with a floor of 1. For
      // example, 10 moves on 4 processors gives chunks of 2 (five ranges), and 3 moves on 8
      // processors gives chunks of 1 rather than 0.
      var partitioner = Partitioner.Create(0, ringNum, Math.Max(1, ringNum / processorCount));

      // Snapped positions are collected here and applied only after the parallel loop. That way
      // every worker projects from the unmoved cage and never sees a neighbour's half-applied
      // snap.
      Dictionary<IwPolyVertex, IwVector3d> updatedPoints = new Dictionary<IwPolyVertex, IwVector3d>();
      Parallel.ForEach(partitioner,
                       (range, loopState) =>
                       {
                         bool projectedOnGeom = false;
                         IwVector3d projectedPosition = new IwVector3d();
                         double projectedAlpha = 0;
                         for (int i = range.Item1, end = range.Item2; i < end; ++i)
                         {
                           IwPolyEdge edgeKeys = keys[i];
                           if (currBrep == null)
                           {
                             currBrep = edgeKeys.PolyBrep;
                           }

                           if (!edgeKeys.IsDisposed && edgeKeys.StartVertex != null)
                           {
                             IwVector3d iterValues = values[i];
                             IwVector3d smoothPoint = edgeKeys.StartPoint;
                             double distSmooth = edgeKeys.Length();

                             // Only vertices flagged as constrained to the reference or to an open
                             // mesh edge are snapped. Every other moved vertex keeps its position.
                             if (edgeKeys.StartVertex.IsConstrainedToReference || edgeKeys.StartVertex.IsConstraintToOpenMeshEdge)
                             {
                               if (mesh != null)
                               {
                                 mesh.PerpendicularProjectVertex(edgeKeys.StartVertex, GlobalCore.GeometricTolerance * 1000.0, 0, out projectedOnGeom, out projectedPosition, out projectedAlpha);
                                 double distMove = projectedPosition.DistanceBetween(edgeKeys.StartPoint);
                                 // When the perpendicular projection misses the reference, the
                                 // vertex is left where it is.
                                 if (projectedOnGeom)
                                 {
                                   double closestDist = distMove;
                                   IwVector3d snap = IwVector3d.Zero;
                                   //Do symm fire
                                   if (this.UsingSymmetry && edgeKeys.StartVertex.IsOnAnySymmetryPlane && Math.Abs(distMove) > GlobalCore.GeometricTolerance)
                                   {
                                     double dist = iterValues.Length();
                                     IwVector3d projectedvec = new IwVector3d();
                                     IwVector3d diffVec = projectedPosition - smoothPoint;
                                     IwGeometryUtilities.VectorProjectToPlane(diffVec, this.SymmetryPlane.ZAxis, out projectedvec);
                                     IwVector3d snapnorm = new IwVector3d();
                                     IwVector3d snapsym = new IwVector3d();
                                     bool fired1 = this.ReferenceGeometry.NormalFire(edgeKeys.StartVertex.Point, GlobalCore.GeometricTolerance, projectedvec, out closestDist, out snapnorm);
                                     // The opposite direction is tried too, because the reference
                                     // may lie on either side of the vertex within the plane.
                                     projectedvec = -projectedvec;

                                     bool fired2 = this.ReferenceGeometry.NormalFire(edgeKeys.StartVertex.Point, GlobalCore.GeometricTolerance, projectedvec, out closestDist, out snapsym);
                                     if (fired2 == false && fired1 == false)
                                     {
                                       snap = projectedPosition;
                                     }
                                     else if (fired1 == true && fired2 == true)
                                     {
                                       double snapdist = edgeKeys.StartPoint.DistanceBetween(snapnorm);
                                       double symdist = edgeKeys.StartPoint.DistanceBetween(snapsym);
                                       if (snapdist < symdist)
                                       {
                                         snap = snapnorm;
                                       }
                                       else
                                       {
                                         snap = snapsym;
                                       }

                                     }
                                     else if (fired1 == true)
                                     {
                                       snap = snapnorm;
                                     }
                                     else
                                     {
                                       snap = snapsym;
                                     }
                                   }
                                   else
                                   {
                                     snap = projectedPosition;
                                   }

                                   // The dictionary is shared by all workers, so every write is
                                   // serialized. When several edge keys share a start vertex, the
                                   // last snap written for that vertex wins.
                                   lock (updatedPoints)
                                   {
                                     if (updatedPoints.ContainsKey(edgeKeys.StartVertex))
                                     {
                                       updatedPoints.Remove(edgeKeys.StartVertex);
                                     }
                                     updatedPoints.Add(edgeKeys.StartVertex, snap);

                                   }
                                 }
                               }
                             }
                           }

                         }
                       }
        );
      // Positions are written back on one thread once all projections are done, so vertex writes
      // never race with the projection reads above.
      foreach (KeyValuePair<IwPolyVertex, IwVector3d> updatedPointPair in updatedPoints)
      {
        updatedPointPair.Key.Point = updatedPointPair.Value;
      }


      // This runs a second time because snapping onto the reference can collapse edges that the
      // first pass left alone.
      this.FixZeroLengthEdges(seedEdgesForZeroLengthFix);
    }
    /// <summary>
    /// From the edge end to the reference geometry on open control mesh edges
    /// </summary>
    /// <param name="vertexMoves"></param>
    public void SnapVerticesToOpenMeshEdges(
     Dictionary<IwPolyEdge, IwVector3d> vertexMoves)
    {
      if (this.ReferenceGeometry == null)
        return;

      if (!this.IsConstrainedToReferenceGeometry)
        return;

      foreach (KeyValuePair<IwPolyEdge, IwVector3d> vertMoveCouple in vertexMoves)
      {
        IwPolyEdge edges = vertMoveCouple.Key;
        if (edges.IsDisposed == false && edges.StartVertex != null && edges.StartVertex.IsConstraintToOpenMeshEdge)
        {
          IwVector3d smoothPoint = edges.StartPoint;
          double dist = 0;
          IwVector3d point = new IwVector3d();
          int faceIndex = 0;
          // The huge distance limit makes the search unbounded, and the search is limited to
          // reference edges.
          this.ReferenceGeometry.ClosestPoint(smoothPoint, 1.7976931348623158e+307, out dist, out point, out faceIndex, null, IwConstraintObjectType.IW_EDGE_CONSTRAINT);
          // On the Z symmetry plane, this uses the same two-direction in-plane fire as the
          // reference snap, choosing the nearer hit or the closest point when neither fires.
          if (this.UsingSymmetry && edges.StartVertex.IsOnSymmetryZPlane && Math.Abs(dist) > GlobalCore.GeometricTolerance)
          {
            IwVector3d projectedvec = new IwVector3d();
            IwVector3d diffVec = point - smoothPoint;
            IwGeometryUtilities.VectorProjectToPlane(diffVec, this.SymmetryPlane.ZAxis, out projectedvec);
            IwVector3d snapnorm = new IwVector3d();
            bool fired1 = this.ReferenceGeometry.NormalFire(edges.StartVertex.Point, GlobalCore.GeometricTolerance, projectedvec, out dist, out snapnorm);
            projectedvec = -projectedvec;
            IwVector3d snapsym = new IwVector3d();
            bool fired2 = this.ReferenceGeometry.NormalFire(edges.StartVertex.Point, GlobalCore.GeometricTolerance, projectedvec, out dist, out snapsym);
            if (fired2 == false && fired1 == false)
            {
              edges.StartVertex.Point = point;
            }
            else if (fired1 == true && fired2 == true)
            {
              double snapdist = edges.StartPoint.DistanceBetween(snapnorm);
              double symdist = edges.StartPoint.DistanceBetween(snapsym);
              if (snapdist < symdist)
              {
                edges.StartVertex.Point = snapnorm;
              }
              else
              {
                edges.StartVertex.Point = snapsym;
              }

            }
            else if (fired1 == true)
            {
              edges.StartVertex.Point = snapnorm;
            }
            else
            {
              edges.StartVertex.Point = snapsym;
            }
          }
          else
          {
            edges.StartVertex.Point = point;
          }
        }
      }
    }

    /// <summary>
    /// Replaces each vertex movement with the movement to the closest point
    /// on the reference geometry.
    /// </summary>
    /// <param name="vertMoves"></param>
    public void SnapVertexMovementsToReferenceGeometry(Dictionary<IwPolyEdge, IwVector3d> vertMoves)
    {
      if (this.ReferenceGeometry == null)
        return;

      IwTArray<IwPolyEdge> keyEdges = new IwTArray<IwPolyEdge>();
      IwTArray<IwVector3d> snappedDirections = new IwTArray<IwVector3d>();

      foreach (KeyValuePair<IwPolyEdge, IwVector3d> vmp in vertMoves)
      {
        IwPolyEdge edge = vmp.Key;
        IwVector3d originalDirect = vmp.Value;
        IwVector3d seedPosition = edge.StartPoint + originalDirect;

        double dist = 0;
        IwVector3d pointOnSurf = new IwVector3d();
        int faceID = 0;

        // Each move is replaced by the vector from the edge's start point to the reference point
        // nearest the moved position.
        this.ReferenceGeometry.ClosestPoint(seedPosition, 1.7976931348623158e+307, out dist, out pointOnSurf, out faceID, null, null);

        IwVector3d finalDirection = pointOnSurf - edge.StartPoint;

        keyEdges.Add(edge);
        snappedDirections.Add(finalDirection);
      }

      // The results are gathered first and the dictionary is refilled afterwards, because it
      // cannot be changed while it is being enumerated.
      vertMoves.Clear();
      for (int i = 0; i < keyEdges.Size; ++i)
      {
        vertMoves.Add(keyEdges[i], snappedDirections[i]);
      }
    }

    #endregion Subd tweak helpers

    #region Constraint helpers
    /// <summary>
    /// Gets all the brep constraints that selection object have
    /// </summary>
    /// <returns></returns>
    public IwTArray<BrepConstraintAttribute> GetBrepConstraintsOfSelection()
    {
      //If the user picked more then one constraint that doesn't work so much yet but maybe someday...
      //But for now I'll grab all the constraints for the selection
      IwTArray<BrepConstraintAttribute> constraits = null;

      //do the stuff to get the constraints
      PolyFaceSelection faceSelection = this.CurrentSelection as PolyFaceSelection;
      if (faceSelection != null)
      {
        //ignore for now the could be zero or more
        IwTArray<IwPolyFace> foundFaces = faceSelection.GetSelectedFaces();
        foreach (IwPolyFace face in foundFaces)
        {
          BrepConstraintAttribute attrib = face.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID) as BrepConstraintAttribute;
          if (attrib != null)
          {
            // The list is created only when a constraint is found, so the caller gets null rather
            // than an empty list when there are none.
            if (constraits == null) constraits = new IwTArray<BrepConstraintAttribute>();
            constraits.AddUnique(attrib);
          }
        }
      }

      PolyEdgeSelection edgeSelection = this.CurrentSelection as PolyEdgeSelection;
      if (edgeSelection != null)
      {
        foreach (IwPolyEdge edge in edgeSelection.GetSelectedEdges(false))
        {
          BrepConstraintAttribute attrib = edge.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID) as BrepConstraintAttribute;
          if (attrib != null)
          {
            if (constraits == null) constraits = new IwTArray<BrepConstraintAttribute>();
            constraits.AddUnique(attrib);
          }
        }
      }

      PolyVertexSelection vertexSelection = this.CurrentSelection as PolyVertexSelection;
      if (vertexSelection != null)
      {
        foreach (IwPolyVertex vert in vertexSelection.GetSelectedVertices())
        {
          BrepConstraintAttribute attrib = vert.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID) as BrepConstraintAttribute;
          if (attrib != null)
          {
            if (constraits == null) constraits = new IwTArray<BrepConstraintAttribute>();
            constraits.AddUnique(attrib);
          }
        }
      }

      //time to return the constraints
      return constraits;
    }
    /// <summary>
    /// Gets the multiple surface constraint from the current selection for any vertices on it.
    /// Returns an empty set if there isn't one.
    /// </summary>
    public IwTArray<MultiSurfacesConstraintAttribute> GetMultiSurfaceConstraintOfSelection()
    {
      // Unlike the brep constraint lookup, this always returns a list, which may be empty.
      IwTArray<MultiSurfacesConstraintAttribute> constraints = new IwTArray<MultiSurfacesConstraintAttribute>();
      PolyVertexSelection vertexSelection = this.CurrentSelection as PolyVertexSelection;
      if (vertexSelection != null)
      {
        IwTArray<IwPolyVertex> vertices = vertexSelection.GetSelectedVertices();

        for (int i = 0, cnt = vertices.Size; i < cnt; ++i)
        {
          MultiSurfacesConstraintAttribute attrib = vertices[i].FindAttribute(MultiSurfacesConstraintAttribute.SubdMultiFacesConstraintId) as MultiSurfacesConstraintAttribute;
          if (attrib != null)
          {
            constraints.AddUnique(attrib);
          }
        }
      }
      return constraints;
    }

    #endregion Constraint helpers


    /// <summary>
    /// Reads the initial control mesh from stored data, returns a brep equivilant to the
    /// original input.
    /// </summary>
    public IwPolyBrep LoadInitialStartingPolyBrep()
    {
      // When no snapshot has been saved, this returns null. LoadInitialStateForRebuild then
      // reports that loading failed.
      if (m_initialControlPolygonSaved == null)
        return null;

      // This mesh is built with a tolerance of 1e-24 rather than the global tolerance.
      IwPolyBrep mesh = new IwPolyBrep(1e-24);

      IwDatabaseIO db = new IwDatabaseIO(IwIOType.ReadFromDatabase, m_initialControlPolygonSaved);

      IwPolyBrepData meshWriteData;
      IwTArray<IwAttribute> attributeIndexArray = new IwTArray<IwAttribute>();
      IwPolyBrepData.ReadFromDB(IwPolyBrepData.CurrentVersion, attributeIndexArray, out meshWriteData, db);

      // Topology is built first, and then the attributes are read from the stream. This mirrors
      // the write order in SaveInitialStateForRebuild.
      mesh.MakeTopologyFromData(meshWriteData, attributeIndexArray);
      IwAttribute.ReadAllAttributesFromDB(attributeIndexArray, db, 50);

      // We don't assume IDMappers are stored or maintained, so we regenerate them now
      mesh.IDMappersGenerateUsingExistingUniqueIDs();



      // The stream is rewound so a later call reads the snapshot from the start again.
      m_initialControlPolygonSaved.Position = 0;//in case this is used multiple times.
      return mesh;
    }

    /// <summary>
    /// Initially load from the initial set up before any changes, used for rebuild or
    /// changing live.
    /// </summary>
    public override void LoadInitialStateForRebuild(
    out bool successful)
    {
      successful = false;

      // Checks if the initial geometry data was stored on a previous change operation.

      this.ControlMesh = LoadInitialStartingPolyBrep();
      if (this.ControlMesh != null)
      {
        // Data was found locally and loaded.
        successful = true;
      }
    }

    /// <summary>
    /// Saves the current input for the command, used for changing live and rebuilding live.
    /// </summary>
    public override void SaveInitialStateForRebuild(out bool successful)
    {
      successful = false;
      // If we already have an initial state then we want to discard it.  This is because
      // we will be saving the previous comand's model state to get to the current model state
      // just before we do the current command.

      if (m_initialControlPolygonSaved != null)
      {
        // Any earlier snapshot is discarded, so only the state just before the current command is
        // kept.
        m_initialControlPolygonSaved.Dispose();
        m_initialControlPolygonSaved = null;
      }

      if (this.ControlMesh == null)
      {
        // An empty cage is created when none exists, so a snapshot can always be written.
        this.ControlMesh = new IwPolyBrep(1e-24);
      }

      IwPolyBrepData testdata = new IwPolyBrepData();
      IwTArray<IwAttribute> attributes = new IwTArray<IwAttribute>();
      testdata.FromPolyBrep(this.ControlMesh, attributes);

      m_initialControlPolygonSaved = new MemoryStream();
      IwDatabaseIO db = new IwDatabaseIO(IwIOType.WriteToDatabase, m_initialControlPolygonSaved);
      testdata.WriteToDB(IwPolyBrepData.CurrentVersion, attributes, db);
      Teltazo.SolidsSharp.Brep.IwBrepData.WriteAllAttributesToDB(attributes, db);
      m_initialControlPolygonSaved.Flush();
      // The stream is left at position 0 so it can be read back directly.
      m_initialControlPolygonSaved.Position = 0;//in case this is used multiple times.
      successful = true;
    }


  }
}
