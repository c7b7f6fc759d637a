/*
 * Holds the control mesh (an IwPolyBrep cage) for a graph node and turns it into a subdivided
 * IwSSBrep. Alongside the cage it keeps the settings for subdivision type, quality, conversion
 * type and shrink-wrap, plus three optional tweak tables that are merged into one table before
 * each subdivision. Editing tools send vertex moves through the snapping methods. These pull the
 * start vertices of edges onto symmetry planes, a constraint brep and a reference mesh, then
 * repair edges the moves collapsed to near-zero length. Faces can be split into a separate
 * isolated mesh and later copied back and sewn in. The cage can also be written to an in-memory
 * stream and read back to restore a starting state for a rebuild.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Formatter serialization calls the OnSerializing and OnDeserializingInit callbacks below.
    /// Because deserialization assigns fields from the stream after OnDeserializingInit has run,
    /// the defaults set there remain only for fields the stream does not contain.
    /// </summary>
    [Serializable]
    public class SubDExecutive : AbstractExecutive
    {
        /// <summary>
        /// The initializers here and on the next line set true only on objects built through a
        /// constructor. Formatter deserialization does not run field initializers, so these fields
        /// then come from the stream or keep the default of false.
        /// </summary>
        protected bool m_shrinkWrapCurvatureGrouping = true;
        protected bool m_shrinkWrapSmoothing = true;
        #region Member Vars

        /// <summary>
        /// The cage that every subdivision, snap and validation method reads. GetTopLevelObject
        /// creates it lazily and Dispose disposes it. RemoveControlMesh hands it to the caller
        /// without disposing it.
        /// </summary>
        private IwPolyBrep m_controlMesh;
        /// <summary>
        /// Read and written only through FilletPreprocessEnabled, whose setter notifies on every
        /// assignment.
        /// </summary>
        bool m_filletPreprocess;
        /// <summary>
        /// Changing it through SubdivisionSurfaceType invalidates the solid. Deserialization
        /// defaults it to catmullClark.
        /// </summary>
        protected IwSubdivisionSurfaceType m_subdivisionType;
        /// <summary>
        /// Set to MedQuality both by the constructor and before deserialization.
        /// </summary>
        protected IwSSExec.SubDQuality m_subDQuality;
        protected int m_savedManualSubdivisionLevels;
        protected int m_savedManualFinerSubdivisionLevels;
        protected SolidworksFeatureType m_featureType;
        protected int m_shrinkWrapLevels;
        protected bool m_shrinkWrapShowColors;
        /// <summary>
        /// When it equals ApproximateSplitAndSubdivide, the CreateSubdivisionBrep methods pass
        /// skipCurveBlending as true.
        /// </summary>
        protected IwSSExec.SubDConversionType m_subDConversionType;
        /// <summary>
        /// Serialized copy of the cage written by SaveInitialStateForRebuild. It is rewound to
        /// position 0 after each write and each read, so it can be read again.
        /// </summary>
        protected internal MemoryStream m_initialControlPolygonSaved;

        #endregion

        #region Tweak Tables

        /// <summary>
        /// Together with the next two tables, merged by GetCombinedTweakers before each
        /// subdivision. These fields are public, so they can be replaced directly, bypassing the
        /// properties and the Reset methods.
        /// </summary>
        public IwSubdivisionTweaker m_brepConstraintTweakTable;
        public IwSubdivisionTweaker m_refMeshConstraintTweakTable;
        public IwSubdivisionTweaker m_levelOfDetailTweakTable;
        public bool m_UsingPolyReferenceConstraint;
        #endregion Tweak Tables

        #region GetTopLevelObject / ControlMesh

        /// <summary>
        /// Never returns null. With no cage it first builds a 100 by 100 by 100 box, so a node
        /// opened without a mesh still has something to show.
        /// </summary>
        public override IwAObject GetTopLevelObject()
        {
            if (m_controlMesh == null)
            {
                // 1e-6 becomes the cage tolerance, which GetZeroLengthEdges later uses as its
                // length threshold.
                m_controlMesh = new IwPolyBrep(1e-6);
                new IwPolyModelerPrimitives(m_controlMesh).CreateBox(100, 100, 100, 1, 1, 1, new IwAxis2Placement(false));
            }
            return ControlMesh;
        }

        /// <summary>
        /// The setter replaces the reference without disposing the previous cage, so whoever
        /// replaces it decides what happens to the old one.
        /// </summary>
        public IwPolyBrep ControlMesh
        {
            get { return m_controlMesh; }
            set { m_controlMesh = value; }
        }

        /// <summary>
        /// Transfers ownership to the caller: the field is cleared, so Dispose will not dispose the
        /// returned mesh. The next GetTopLevelObject builds a fresh default box.
        /// </summary>
        public IwPolyBrep RemoveControlMesh()
        {
            IwPolyBrep toReturn = m_controlMesh;
            m_controlMesh = null;
            return toReturn;
        }

        // track isolated control mesh
        //
        public IwPolyBrep IsolatedControlMesh { get; set; }
        /// <summary>
        /// Read by UnisolateVisibleFaces to decide whether every isolated face is reversed before
        /// being copied back. IsolateVisibleFaces resets it to false.
        /// </summary>
        public bool IsolatedControlMeshNeedsFlipAllFaces { get; set; }

        /// <summary>
        /// The setter calls OnMeshModified with GeomOperationTypes.SubD even when the value does
        /// not change.
        /// </summary>
        public bool FilletPreprocessEnabled
        {
            get
            {
                return m_filletPreprocess;
            }
            set
            {
                m_filletPreprocess = value;
                OnMeshModified(GeomOperationTypes.SubD);
            }
        }

        /// <summary>
        /// Identifiers are looked up in the cage itself, so after ControlMesh is replaced, lookups
        /// go to the new mesh.
        /// </summary>
        public override IIdentifiableContainer IdObjectContainer
        {
            get { return ControlMesh; }
        }

        /// <summary>
        /// The getter yields null when the base selection is not an AbstractPolySelection, as well
        /// as when it is empty.
        /// </summary>
        public AbstractPolySelection CurrentSelection
        {
            get => base.CurrentSelection as AbstractPolySelection;
            set
            {
                // Clearing an already empty selection returns here, without raising
                // OnSelectionChanged. Any other assignment notifies, even if it repeats the same
                // selection.
                if (base.CurrentSelection == null && value == null)
                    return;
                base.CurrentSelection = value;
                // used to update UI - like camera tools.
                base.OnSelectionChanged();
            }
        }

        /// <summary>
        /// Only a real change triggers Invalidate(ValidationTypes.Solid); assigning the current
        /// value does nothing.
        /// </summary>
        public IwSubdivisionSurfaceType SubdivisionSurfaceType
        {
            get { return m_subdivisionType; }
            set
            {
                if (m_subdivisionType != value)
                {
                    m_subdivisionType = value;
                    Invalidate(ValidationTypes.Solid);
                }
            }
        }

        public bool IsolatedOpenEdges { get; set; }

        public bool IsolatedSelfIntersections { get; set; }

        #endregion GetTopLevelObject / ControlMesh

        #region SubdivisionQuality Levels

        /// <summary>
        /// Stored without invalidation, unlike SubdivisionSurfaceType. This class reads it nowhere
        /// else.
        /// </summary>
        public IwSSExec.SubDQuality SubDConversionQuality
        {
            get { return m_subDQuality; }
            set
            {
                m_subDQuality = value;
            }
        }

        #endregion SubdivisionQuality Levels

        #region Saved Manual Subdivision Levels

        /// <summary>
        /// Stored as given, with no range check. The same holds for the finer-level count below.
        /// </summary>
        public int SavedManualSubdivisionLevels
        {
            get { return m_savedManualSubdivisionLevels; }
            set { m_savedManualSubdivisionLevels = value; }
        }

        public int SavedManualFinerSubdivisionLevels
        {
            get { return m_savedManualFinerSubdivisionLevels; }
            set { m_savedManualFinerSubdivisionLevels = value; }
        }

        #endregion Saved Manual Subdivision Levels

        #region FeatureType

        /// <summary>
        /// Plain storage; nothing in this class reads it.
        /// </summary>
        public SolidworksFeatureType FeatureType
        {
            get { return m_featureType; }
            set
            {
                m_featureType = value;
            }
        }

        #endregion FeatureType

        #region ShrinkWrapLevels

        /// <summary>
        /// Plain storage with no range check; nothing in this class reads it.
        /// </summary>
        public int ShrinkWrapLevels
        {
            get { return m_shrinkWrapLevels; }
            set
            {
                m_shrinkWrapLevels = value;
            }
        }

        #endregion ShrinkWrapLevels

        #region ShrinkWrap Show Colors

        public bool ShrinkWrapShowColors
        {
            get { return m_shrinkWrapShowColors; }
            set
            {
                m_shrinkWrapShowColors = value;
            }
        }

        #endregion ShrinkWrap Show Colors

        #region ShrinkWrap Curvature Grouping

        /// <summary>
        /// This property determines whether the shrinkwrap feature preprocesses
        /// the mesh to account for areas of low curvature and loads a tweak table 
        /// with this information that is reapplied each time the mesh is subdivided.
        /// </summary>
        public bool ShrinkWrapCurvatureGrouping
        {
            get { return m_shrinkWrapCurvatureGrouping; }
            set { m_shrinkWrapCurvatureGrouping = value; }
        }

        #endregion ShrinkWrap Curvature Grouping

        #region ShrinkWrap Smoothing

        /// <summary>
        /// Backed by m_shrinkWrapSmoothing, which starts true on constructed objects.
        /// </summary>
        public bool ShrinkWrapAutoSmoothing
        {
            get { return m_shrinkWrapSmoothing; }
            set { m_shrinkWrapSmoothing = value; }
        }

        #endregion ShrinkWrap Smoothing
        #region SubDConversionType

        /// <summary>
        /// Read by both CreateSubdivisionBrep methods to decide whether curvature blending is
        /// skipped.
        /// </summary>
        public IwSSExec.SubDConversionType SubDConversionType
        {
            get { return m_subDConversionType; }
            set
            {
                m_subDConversionType = value;
            }
        }

        #endregion SubDConversionType

        #region Tweak Tables

        #region BrepConstraintTweaker

        /// <summary>
        /// The table rebuilt by the CreateSubdivisionBrep methods whenever a cage vertex carries a
        /// brep constraint attribute.
        /// </summary>
        public IwSubdivisionTweaker BrepConstraintTweaker
        {
            get { return m_brepConstraintTweakTable; }
            set
            {
                m_brepConstraintTweakTable = value;
            }
        }

        /// <summary>
        /// Disposes the table and clears the field. Calling it again, or with no table, does
        /// nothing.
        /// </summary>
        public void BrepConstraintTweakerReset()
        {
            if (m_brepConstraintTweakTable != null)
            {
                m_brepConstraintTweakTable.Dispose();
                m_brepConstraintTweakTable = null;
            }
        }

        #endregion BrepConstraintTweaker

        #region RefMeshConstraintTweaker

        public IwSubdivisionTweaker RefMeshConstraintTweaker
        {
            get { return m_refMeshConstraintTweakTable; }
            set
            {
                m_refMeshConstraintTweakTable = value;
            }
        }

        /// <summary>
        /// Same dispose-and-clear pattern as BrepConstraintTweakerReset, for the reference-mesh
        /// table.
        /// </summary>
        public void RefMeshConstraintTweakerReset()
        {
            if (m_refMeshConstraintTweakTable != null)
            {
                m_refMeshConstraintTweakTable.Dispose();
                m_refMeshConstraintTweakTable = null;
            }
        }

        #endregion RefMeshConstraintTweaker

        #region LevelOfDetailTweaker

        public IwSubdivisionTweaker LevelOfDetailTweaker
        {
            get { return m_levelOfDetailTweakTable; }
            set
            {
                m_levelOfDetailTweakTable = value;
            }
        }

        /// <summary>
        /// Same dispose-and-clear pattern, for the level-of-detail table.
        /// </summary>
        public void LevelOfDetailTweakerReset()
        {
            if (m_levelOfDetailTweakTable != null)
            {
                m_levelOfDetailTweakTable.Dispose();
                m_levelOfDetailTweakTable = null;
            }
        }

        #endregion LevelOfDetailTweaker

        /// <summary>
        /// Wraps the public field m_UsingPolyReferenceConstraint, which can also be written
        /// directly.
        /// </summary>
        public bool UsingPolyReferenceConstraint
        {
            get { return m_UsingPolyReferenceConstraint; }
            set { m_UsingPolyReferenceConstraint = value; }
        }

        /// <summary>
        /// Merges only the reference-mesh and level-of-detail tables; the brep table is left out.
        /// It returns null unless at least one of the two holds a tweak. Once that holds, any
        /// non-null table is added, even an empty one. For example, a level-of-detail table with
        /// Count 3 and a non-null reference-mesh table with Count 0 are both passed to
        /// CombineTweakTables.
        /// </summary>
        public IwSubdivisionTweaker GetRefMeshLODCombinedTweakers()
        {
            if ((LevelOfDetailTweaker != null && LevelOfDetailTweaker.Count > 0) ||
                (RefMeshConstraintTweaker != null && RefMeshConstraintTweaker.Count > 0)
               )
            {
                // Tables are added in a fixed order, reference mesh first, then level of detail.
                var tables = new IwTArray<IwSubdivisionTweaker>();
                if (RefMeshConstraintTweaker != null)
                {
                    tables.Add(RefMeshConstraintTweaker);
                }
                if (LevelOfDetailTweaker != null)
                {
                    tables.Add(LevelOfDetailTweaker);
                }
                if (tables.Size == 0)
                { return null; }

                return IwSubdivisionTweaker.CombineTweakTables(tables);
            }

            return null;
        }

        /// <summary>
        /// Merges all three tables in the order brep, reference mesh, level of detail. It returns
        /// null when none of them holds a tweak. The CreateSubdivisionBrep methods dispose the
        /// table this returns, either after use or when it is not reused as the new brep table.
        /// </summary>
        public IwSubdivisionTweaker GetCombinedTweakers()
        {
            if (((BrepConstraintTweaker != null && BrepConstraintTweaker.Count > 0) ||
                (LevelOfDetailTweaker != null && LevelOfDetailTweaker.Count > 0) ||
                (RefMeshConstraintTweaker != null && RefMeshConstraintTweaker.Count > 0))
               )
            {
                var tables = new IwTArray<IwSubdivisionTweaker>();
                if (BrepConstraintTweaker != null)
                {
                    tables.Add(BrepConstraintTweaker);
                }
                if (RefMeshConstraintTweaker != null)
                {
                    tables.Add(RefMeshConstraintTweaker);
                }
                if (LevelOfDetailTweaker != null)
                {
                    tables.Add(LevelOfDetailTweaker);
                }
                if (tables.Size == 0)
                { return null; }

                return IwSubdivisionTweaker.CombineTweakTables(tables);
            }

            return null;
        }

        /// <summary>
        /// Copies the source objects into an IIdentifiable array so that every table receives the
        /// same list. Tables that are null are skipped.
        /// </summary>
        public void ClearTweaksOfObjects<TYPE>(IwTArray<TYPE> source)
        {
            var objects = new IwTArray<IIdentifiable>();
            objects.Append(source);
            if (LevelOfDetailTweaker != null)
                LevelOfDetailTweaker.ClearTweaksOfObjects(objects);
            if (BrepConstraintTweaker != null)
                BrepConstraintTweaker.ClearTweaksOfObjects(objects);
            if (RefMeshConstraintTweaker != null)
                RefMeshConstraintTweaker.ClearTweaksOfObjects(objects);
        }

        #endregion Tweak Tables

        #region Serialization

        /// <summary>
        /// Before writing, each tweak table that is not already an IwSubdivisionTweakerVersion2 is
        /// rebuilt as one, and the old table is disposed. The live fields therefore change during
        /// serialization. A table reference taken earlier through a property points at a disposed
        /// object afterwards.
        /// </summary>
        [OnSerializing]
        void OnSerializing(StreamingContext sc)
        {
            if (m_levelOfDetailTweakTable != null && (m_levelOfDetailTweakTable as IwSubdivisionTweakerVersion2) == null)
            {
                var newTable = new IwSubdivisionTweakerVersion2(m_levelOfDetailTweakTable);
                m_levelOfDetailTweakTable.Dispose();
                m_levelOfDetailTweakTable = newTable;
            }

            if (m_brepConstraintTweakTable != null && (m_brepConstraintTweakTable as IwSubdivisionTweakerVersion2) == null)
            {
                var newTable = new IwSubdivisionTweakerVersion2(m_brepConstraintTweakTable);
                m_brepConstraintTweakTable.Dispose();
                m_brepConstraintTweakTable = newTable;
            }

            if (m_refMeshConstraintTweakTable != null && (m_refMeshConstraintTweakTable as IwSubdivisionTweakerVersion2) == null)
            {
                var newTable = new IwSubdivisionTweakerVersion2(m_refMeshConstraintTweakTable);
                m_refMeshConstraintTweakTable.Dispose();
                m_refMeshConstraintTweakTable = newTable;
            }
        }

        /// <summary>
        /// Runs before the stream's values are assigned, so these act as defaults for data that
        /// lacks the fields. Clearing the saved polygon means only a stream that contains it leaves
        /// one behind.
        /// </summary>
        [OnDeserializing]
        void OnDeserializingInit(StreamingContext sc)
        {
            m_initialControlPolygonSaved = null;
            m_subdivisionType = IwSubdivisionSurfaceType.catmullClark;
            m_subDQuality = IwSSExec.SubDQuality.MedQuality;
            m_subDConversionType = IwSSExec.SubDConversionType.ApproximateSplit;
        }

        #endregion Serialization

        #region Constructors
        /// <param name="owner">The owning node.</param>
        /// <param name="controlMesh">The mesh to use in the executive.</param>
        public SubDExecutive(Node owner, IwPolyBrep controlMesh)
            : this(owner)
        {
            ControlMesh = controlMesh;
        }

        /// <summary>
        /// Every constructor passes through here, so each executive gets its own CommandStack bound
        /// to this instance.
        /// </summary>
        public SubDExecutive(Node owner)
            : base(owner)
        {
            CommandStack = new CommandStack(this);
            // Goes through the CurrentSelection property. When the base selection is also null,
            // this returns without raising a selection change.
            CurrentSelection = null;
            // Same quality and conversion defaults as OnDeserializingInit, so constructed and
            // deserialized executives start alike.
            m_subDQuality = IwSSExec.SubDQuality.MedQuality;

            m_subDConversionType = IwSSExec.SubDConversionType.ApproximateSplit;
        }

        /// <param name="owner">The owning node.</param>
        /// <param name="source">The SubDExecutive used to set the mesh controlMesh.</param>
        public SubDExecutive(Node owner, SubDExecutive source)
            : this(owner)
        {
            // Only the cage is taken from the source, as a new IwPolyBrep built from it. Settings,
            // tweak tables and the isolated mesh are not carried over.
            ControlMesh = new IwPolyBrep(source.ControlMesh);
        }

        #endregion

        /// <summary>
        /// Runs once, guarded by the disposed flag. Meshes are released only on an explicit
        /// dispose, not from a finalizer, and the isolated mesh is disposed before the cage.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (IsolatedControlMesh != null)
                    {
                        IsolatedControlMesh.Dispose();
                        IsolatedControlMesh = null;
                    }
                    m_controlMesh?.Dispose();
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// A missing cage counts as valid. The codes returned by ValidateSubDCage are handled as
        /// follows: 1, 3 and 5 show an error and fail. Code 2 shows an error, selects the endpoints
        /// of every zero-length edge through selectionForProblem and continues. Code 4 only
        /// reports. Any other value passes. After that, invalid unique IDs get one regeneration
        /// attempt, and the method fails only if they are still invalid.
        /// </summary>
        public override bool IsValidExecuteResult(out AbstractTopologySelection selectionForProblem)
        {
            selectionForProblem = null;
            var cage = ControlMesh;
            if (cage == null)
            {
                return true;
            }
            int iResult = cage.ValidateSubDCage();
            switch (iResult)
            {
                case 1:
                    GlobalLibrary.GlobalCallback.DisplayError("Topology Issue.  Major problems please undo.");
                    return false;
                case 2:
                    GlobalLibrary.GlobalCallback.DisplayError("Zero Length Edge Problem. Selecting Vertices.  Please Fix or Undo command.");
                    var zeroEdges = GetZeroLengthEdges();
                    if (zeroEdges.Size > 0)
                    {
                        // Both end vertices of every short edge are added, so the user sees every
                        // vertex involved in the collapse.
                        selectionForProblem = new PolyVertexSelection(this);
                        foreach (var edge in zeroEdges)
                        {
                            selectionForProblem.Add(edge.StartVertex.UniqueId);
                            selectionForProblem.Add(edge.EndVertex.UniqueId);
                        }
                    }
                    break;
                case 3:
                    GlobalLibrary.GlobalCallback.DisplayError("Sub Object Tolerances Too Large." );
                    return false;
                case 4:
                    GlobalLibrary.GlobalCallback.DisplayError("Degenerate Face Found.");
                    break;
                case 5:
                    GlobalLibrary.GlobalCallback.DisplayError("Coincident Faces Found.");
                    return false;
                default:
                    break;
            }

            if (!cage.IDMapperHasValidateUniqueIds())
            {
                GlobalLibrary.GlobalCallback.DisplayError("Invalid Unique ID Found.  Attempting to Regenerate.");
                cage.IDMappersRegenerate();
                if (!cage.IDMapperHasValidateUniqueIds())
                {
                    GlobalLibrary.GlobalCallback.DisplayError("Invalid Unique ID Found.  Attempting to Regenerate.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares each edge's endpoint distance with the cage tolerance. With the default 1e-6,
        /// an edge 5e-7 long is returned. AddUnique keeps each edge once.
        /// </summary>
        private IwTArray<IwPolyEdge> GetZeroLengthEdges()
        {
            var zeroEdges = new IwTArray<IwPolyEdge>();
            var cage = ControlMesh;
            var tolerance = cage.Tolerance;
            foreach (var edge in cage.GetPolyEdges())
            {
                if (edge.StartPoint.DistanceBetween(edge.EndPoint) < tolerance)
                {
                    zeroEdges.AddUnique(edge);
                }
            }
            return zeroEdges;
        }

        #region Visible/NotVisible

        /// <summary>
        /// Moves faces far from the visible region into IsolatedControlMesh, so later subdivision
        /// works on a smaller cage. Faces are taken out of ControlMesh, so UnisolateVisibleFaces
        /// must run before the full cage is needed again.
        /// </summary>
        public void IsolateVisibleFaces()
        {
            if (IsolatedControlMesh != null)
            {
                IsolatedControlMesh.Dispose();
                IsolatedControlMesh = null;
            }
            // GetPolyFaces returns every face, visible or not; the loop below keeps only the
            // visible ones.
            IwTArray<IwPolyFace> visibleFaces = ControlMesh.GetPolyFaces();
            var visibleFacesToSubD = new IwTArray<IwPolyFace>();
            foreach (var face in visibleFaces)
            {
                if (face.IsVisible)
                {
                    visibleFacesToSubD.Add(face);
                }
            }
            // Grows the visible set with RingExpandFaceGroup and an argument of 3, so a band of
            // faces around the visible ones is kept in the cage.
            var toAdd = IwPolyBrep.RingExpandFaceGroup(ControlMesh, visibleFacesToSubD, 3, null, true);
            visibleFacesToSubD.Append(toAdd);
            // invisibleFacesToSubD gives constant-time membership tests against the expanded set
            // in the loop further down.
            var invisibleFacesToSubD = new HashSet<IwPolyFace>();
            foreach (var face in visibleFacesToSubD)
            {
                invisibleFacesToSubD.Add(face);
            }
            // Isolation happens only when the kept set is at most half of all faces, using integer
            // division. With 100 faces, keeping 40 isolates the other 60, but keeping 60 returns
            // here and leaves IsolatedControlMesh null.
            if (visibleFacesToSubD.Size > visibleFaces.Size / 2)
            {
                return;
            }

            var facesToIsolate = new IwTArray<IwPolyFace>();

            foreach (var face in visibleFaces)
            {
                if (!invisibleFacesToSubD.Contains(face))
                {
                    facesToIsolate.Add(face);
                }
            }

            var isolatedMesh = new IwPolyBrep(ControlMesh.Tolerance);
            // Unique IDs are kept so that copying the faces back in UnisolateVisibleFaces restores
            // the same identities.
            isolatedMesh.CopyFacesFrom(ControlMesh, facesToIsolate, keepUids: true);
            ControlMesh.DeletePolyFaces(facesToIsolate, removeExtraEdges: false, compact: true);
            IsolatedControlMesh = isolatedMesh;
            IsolatedControlMeshNeedsFlipAllFaces = false;
        }

        /// <summary>
        /// Without an isolated mesh this returns immediately, so calling it twice is harmless.
        /// </summary>
        public void UnisolateVisibleFaces()
        {
            if (IsolatedControlMesh == null)
            {
                return;
            }
            IwTArray<IwPolyFace> isolatedFaces = IsolatedControlMesh.GetPolyFaces();

            // Flipping happens in the isolated mesh before the copy, so the copied faces arrive
            // with their final orientation.
            if (IsolatedControlMeshNeedsFlipAllFaces)
            {
                foreach (var isolatedFace in isolatedFaces)
                {
                    isolatedFace.ReverseOrientation();
                }
            }

            if (isolatedFaces.Size > 0)
            {
                // keepUids carries the original IDs back into the cage, and the mapper
                // regeneration at the end of this method relies on them.
                ControlMesh.CopyFacesFrom(IsolatedControlMesh, IsolatedControlMesh.GetPolyFaces(), keepUids: true);
            }

            IsolatedControlMesh.Dispose();
            IsolatedControlMesh = null;

            // new faces have orientation matching those in the isolated mesh
            // don't need to reverse all mesh faces
            ControlMesh.Sew(ControlMesh.Tolerance);

            // Mappers are rebuilt from the IDs the faces brought with them rather than from new
            // IDs.
            ControlMesh.IDMappersGenerateUsingExistingUniqueIDs();
        }

        #endregion Visible/Not Visible

        #region Creation of Subdivision Geometry

        /// <summary>
        /// Stops at the first vertex with a brep constraint attribute. A mesh without vertices
        /// yields false.
        /// </summary>
        public static bool HasVertexBrepConstraint(IwPolyBrep mesh)
        {
            bool hasConstraints = false;
            var vertices = new IwTArray<IwPolyVertex>();
            mesh.GetPolyVertices(vertices);
            int iMax = vertices.Size;

            for (int i = 0; i < iMax; i++)
            {
                var constraintAttribute = IwSSExec.GetBrepConstraintAttributeFromIwObject(vertices[i]);
                if (constraintAttribute != null)
                {
                    hasConstraints = true;
                    break;
                }
            }
            return hasConstraints;
        }

        /// <summary>
        /// Returns null for a cage without faces, or when any step of the subdivision throws. It
        /// first rebuilds the brep tweak table when that update is requested and some vertex
        /// carries a brep constraint. It then merges all tweak tables and subdivides, with partial
        /// symmetry when symmetry is on.
        /// </summary>
        public IwSSBrep CreateSubdivisionBrepPartialSymmetry(int subdivisionLevel, bool forceFullUpdate, bool updateBrepTweakTable = true)
        {
            var controlMesh = ControlMesh;
            if (controlMesh.GetNumberPolyFaces() == 0)
            {
                return null;
            }

            IwExtent3d box = new IwExtent3d();
            // The bounding box only feeds the tolerance below, which scales with the model size.
            controlMesh.CalculateBoundingBox(ref box);
            box.Center();

            IwSSBrep brep;
            // Passing updateBrepTweakTable as false skips the rebuild and subdivides with the brep
            // table already stored.
            if (updateBrepTweakTable && HasVertexBrepConstraint(controlMesh))
            {
                if (forceFullUpdate && BrepConstraintTweaker != null)
                {
                    BrepConstraintTweaker.Dispose();
                    BrepConstraintTweaker = null;
                }
                if (BrepConstraintTweaker == null)
                {
                    BrepConstraintTweaker = new IwSubdivisionTweakerVersion2();
                }

                // Runs before the converge points and constraint edges are gathered, which read
                // the constraint state it sets up.
                PrepareConstraints();

                // The tolerance is 1e-5 of the box diagonal; a diagonal of 200 gives 0.002.
                double tolerance = box.DiagonalVector.Length() * 0.00001;

                var convergePts = IwSSExec.GetPreciseConvergePoints(controlMesh);
                var convergeEdgeSet = new HashSet<IIdentifiable>();
                IwSSExec.GetParentsWithConstraintFlags(controlMesh, ref convergeEdgeSet);
                var isolatedEdgeSet = new HashSet<IIdentifiable>();
                IwSSExec.GetParentsWithMeshOpenEdgeConstraintFlags(controlMesh, ref isolatedEdgeSet);
                // The brep table is cleared here, so the combined table on the next line carries
                // only reference-mesh and level-of-detail tweaks into the update.
                BrepConstraintTweakerReset();
                var tweakTable = GetCombinedTweakers(); // reflect user edits to tweakers
                var subDType = IwSubdivisionSurfaceType.catmullClark; // subdivide using catmull
                // Clamps the level to the range 2 to 5: level 1 becomes 2, level 3 stays 3, and
                // level 7 becomes 5.
                var numToCatmull = Math.Min(5, Math.Max(2, subdivisionLevel));
                var tweaker = IwSSExec.UpdateTweakTableFromStartLevel(tolerance, 0, numToCatmull, numToCatmull, false,
                    15, controlMesh, subDType, null, null, tweakTable, convergePts, convergeEdgeSet,
                    ReferenceGeometry, isolatedEdgeSet);
                // The combined table is disposed unless UpdateTweakTableFromStartLevel handed back
                // that same object, which then lives on as the brep table.
                if (tweakTable != null && !ReferenceEquals(tweakTable, tweaker))
                {
                    tweakTable.Dispose();
                }
                BrepConstraintTweaker = tweaker;
            }

            brep = null;

            // Only ApproximateSplitAndSubdivide skips curve blending; every other conversion type
            // keeps it.
            bool skipCurveBlending = SubDConversionType == IwSSExec.SubDConversionType.ApproximateSplitAndSubdivide;

            var cage = ControlMesh;
            try
            {
                // This second merge includes the brep table just built. The using block disposes
                // the merged table once subdivision ends.
                using (IwSubdivisionTweaker tweakTable = GetCombinedTweakers())
                {
                    // Both symmetry branches make the same call, so whenever UsingSymmetry is set,
                    // visibility of the two sides does not change the result. Mirrored flags are
                    // set on every element before subdividing.
                    if (BothSidesOfSymmetryAreVisible && UsingSymmetry)
                    {
                        cage.SetIsMirroredFlagsForAllElements(SymmetryForAllBodies);
                        brep = IwSSExec.SubdivideControlMeshPartialSymmetry(subdivisionLevel, SubdivisionSurfaceType,
                            cage, GetSymmetryDescription(), skipCurveBlending, null, null, tweakTable);
                    }
                    else if (UsingSymmetry && !BothSidesOfSymmetryAreVisible)
                    {
                        cage.SetIsMirroredFlagsForAllElements(SymmetryForAllBodies);
                        brep = IwSSExec.SubdivideControlMeshPartialSymmetry(subdivisionLevel, SubdivisionSurfaceType,
                            cage, GetSymmetryDescription(), skipCurveBlending, null, null, tweakTable);
                    }
                    else
                    {
                        // Only the non-symmetric path applies curvature blends afterwards; the
                        // symmetric calls receive skipCurveBlending directly.
                        brep = IwSSExec.SubdivideControlMesh(subdivisionLevel, SubdivisionSurfaceType,
                            cage, GetSymmetryDescription(), skipCurveBlending, null, null, tweakTable);
                        // IwSSExec is not applying curve blends after creation to reduce split time.  This needs to be called when finished to make sure curve blends get applied.
                        IwSSExec.ApplyCurvatureBlendsToSubD(brep, skipCurveBlending);
                    }

                }
            }
            catch
            {
                return null;
            }
            return brep;
        }

        /// <summary>
        /// Follows the same two phases as CreateSubdivisionBrepPartialSymmetry: an optional brep
        /// tweak-table rebuild, then subdivision with all tables merged. Its symmetric and plain
        /// paths choose the same IwSSExec calls as that method.
        /// </summary>
        public IwSSBrep CreateSubdivisionBrep(int subdivisionLevel, bool forceFullUpdate, bool updateBrepTweakTable = true)
        {
            var controlMesh = ControlMesh;
            if (controlMesh.GetNumberPolyFaces() == 0)
            {
                return null;
            }

            IwExtent3d box = new IwExtent3d();
            controlMesh.CalculateBoundingBox(ref box);
            box.Center();

             IwSSBrep brep;
            // Asking for the update on a cage without brep-constrained vertices leaves the stored
            // brep table as it is.
            if (updateBrepTweakTable && HasVertexBrepConstraint(controlMesh))
            { 
                if (forceFullUpdate && BrepConstraintTweaker != null)
                {
                    BrepConstraintTweaker.Dispose();
                    BrepConstraintTweaker = null;
                }
                if (BrepConstraintTweaker == null)
                {
                    BrepConstraintTweaker = new IwSubdivisionTweakerVersion2();
                }

                PrepareConstraints();

                // Scales with the model. A box diagonal of 50 gives a tolerance of 0.0005.
                double tolerance = box.DiagonalVector.Length() * 0.00001;

                var convergePts = IwSSExec.GetPreciseConvergePoints(controlMesh);
                var convergeEdgeSet = new HashSet<IIdentifiable>();
                IwSSExec.GetParentsWithConstraintFlags(controlMesh, ref convergeEdgeSet);
                var isolatedEdgeSet = new HashSet<IIdentifiable>();
                IwSSExec.GetParentsWithMeshOpenEdgeConstraintFlags(controlMesh, ref isolatedEdgeSet);
                BrepConstraintTweakerReset();
                var tweakTable = GetCombinedTweakers(); // reflect user edits to tweakers
                var subDType = IwSubdivisionSurfaceType.catmullClark; // subdivide using catmull
                // Keeps the Catmull-Clark pass for the tweak update between 2 and 5 levels,
                // whatever level was requested.
                var numToCatmull = Math.Min(5, Math.Max(2, subdivisionLevel));
                var tweaker = IwSSExec.UpdateTweakTableFromStartLevel(tolerance,0,numToCatmull, numToCatmull, false,
                    15, controlMesh, subDType, null, null, tweakTable, convergePts, convergeEdgeSet,
                    ReferenceGeometry,isolatedEdgeSet);
                if (tweakTable != null && !ReferenceEquals(tweakTable, tweaker))
                {
                    tweakTable.Dispose();
                }
                // The result becomes the brep table, which the next GetCombinedTweakers call
                // merges in.
                BrepConstraintTweaker = tweaker;
            }

            brep = null;

            bool skipCurveBlending = SubDConversionType == IwSSExec.SubDConversionType.ApproximateSplitAndSubdivide;

            var cage = ControlMesh;
            try
            {
                // The merged table exists only for this subdivision. Disposing it here does not
                // touch the three stored tables.
                using (IwSubdivisionTweaker tweakTable = GetCombinedTweakers())
                {
                    if (BothSidesOfSymmetryAreVisible && UsingSymmetry)
                    {
                        cage.SetIsMirroredFlagsForAllElements(SymmetryForAllBodies);
                        brep = IwSSExec.SubdivideControlMeshPartialSymmetry(subdivisionLevel, SubdivisionSurfaceType,
                            cage, GetSymmetryDescription(), skipCurveBlending, null, null, tweakTable);
                    }
                    else if (UsingSymmetry && !BothSidesOfSymmetryAreVisible)
                    {
                        cage.SetIsMirroredFlagsForAllElements(SymmetryForAllBodies);
                        brep = IwSSExec.SubdivideControlMeshPartialSymmetry(subdivisionLevel, SubdivisionSurfaceType,
                            cage, GetSymmetryDescription(), skipCurveBlending,null, null, tweakTable);
                    }
                    else
                    {
                        brep = IwSSExec.SubdivideControlMesh(subdivisionLevel, SubdivisionSurfaceType,
                            cage, GetSymmetryDescription(), skipCurveBlending, null, null, tweakTable);
                        // IwSSExec is not applying curve blends after creation to reduce split time.  This needs to be called when finished to make sure curve blends get applied.
                        IwSSExec.ApplyCurvatureBlendsToSubD(brep, skipCurveBlending);

                    }

                }
            }
            catch
            { return null; }
            return brep;
        }

        #endregion Make Brep

        #region ReferenceGeometry

        /// <summary>
        /// This method creates a IwSurface to use to constrain moved vertices to.
        /// </summary>
        /// <returns>An IwSurface created from the vertices of the current selection.</returns>
        public override IwSurface CreateReferenceSurfaceFromSelection(int numberRings)
        {

            IwTArray<IwPolyVertex> vertices = CurrentSelection.GetPolyVertices();

            var verticesToAdd = new IwTArray<IwPolyVertex>(1);
            IwPolyBrep.GetAdjacentVertexRings(vertices, numberRings, verticesToAdd);
            vertices.Append(verticesToAdd);
            return IwPolyBrep.CreateReferenceSurfaceFromVertices(vertices, true, 6);
        }
        #endregion

        #region SnappingPoints (FOR ALL TOOLS EXCEPT OFFSET)

        /// <summary>
        /// Snaps the given vertices to the symmetry planes, the constraint brep and the reference geometry.
        /// </summary>
        public void SnapVerticesToReferenceOrSymmetryPlane(Dictionary<IwPolyVertex, IwVector3d> vertexMoves)
        {
            Dictionary<IwPolyEdge, IwVector3d> verticesToMove = new Dictionary<IwPolyEdge, IwVector3d>();
            foreach (var pair in vertexMoves)
            {
                if (!pair.Key.IsDisposed)
                {
                    if (pair.Key.FirstPolyEdge != null)
                    {
                        verticesToMove.Add(pair.Key.FirstPolyEdge, pair.Value);
                    }
                }
            }
            SnapVerticesToReferenceOrSymmetryPlane(verticesToMove);
        }

        /// <summary>
        /// Handles edges shorter than 1e-12. A loop edge, whose start and end are the same vertex,
        /// is removed with RemoveDegenerateEdges. Otherwise both endpoints move halfway toward the
        /// average of the points gathered from their starting edges. For example, a vertex at the
        /// origin whose three edges end at (3,0,0), (0,3,0) and (0,0,3) averages to (1,1,1) and
        /// moves to (0.5,0.5,0.5).
        /// </summary>
        public void FixZeroLengthEdges(HashSet<IwPolyEdge> edgesToFix)
        {
            var possibleVertices = new IwTArray<IwPolyEdge>();
            var knownZeroLength = new IwTArray<IwPolyEdge>();
            var verticesToUpdate = new HashSet<IwPolyVertex>();
            foreach (var edge in edgesToFix)
            {
                if (edge.Length() < 1.0e-12)
                {
                    if (edge.StartVertex != edge.EndVertex)
                    {
                        verticesToUpdate.Add(edge.StartVertex);
                        verticesToUpdate.Add(edge.EndVertex);
                    }
                    else
                    {
                        knownZeroLength.Add(edge);
                    }
                }
            }
            if (knownZeroLength.Size > 0)
            {
                IwTArray<IwPolyEdge> deletedPolyEdges = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyFace> deletedPolyFaces = new IwTArray<IwPolyFace>();
                // The removal uses one hundredth of the cage tolerance.
                ControlMesh.RemoveDegenerateEdges(knownZeroLength, ControlMesh.Tolerance / 100, true, true, deletedPolyEdges, deletedPolyFaces);
            }
            // All new positions are computed before any vertex moves, so the order of vertices in
            // the set does not change the results.
            var verticesToMove = new Dictionary<IwPolyVertex, IwVector3d>();
            foreach (var vertex in verticesToUpdate)
            {
                vertex.GetStartingPolyEdges(possibleVertices);
                IwVector3d sumOfPoints = IwVector3d.Zero;
                foreach (var polyEdge in possibleVertices)
                {
                    // Besides every end point, the start point is also counted for non-wire edges
                    // whose CWPolyEdge is lamina. The divisor below is still the edge count.
                    if (!polyEdge.IsWire() && polyEdge.CWPolyEdge.IsLamina())
                    {
                        sumOfPoints += polyEdge.StartPoint;
                    }
                    sumOfPoints += polyEdge.EndPoint;
                }
                var averagePoint = sumOfPoints / possibleVertices.Size;
                var newCenter = (vertex.Point + averagePoint) / 2;
                verticesToMove.Add(vertex, newCenter);
            }
            foreach ( var vertex in verticesToMove)
            {
                vertex.Key.Point = vertex.Value;
            }
        }

        /// <summary>
        /// Snaps the start vertices of the given edges to the symmetry planes, the constraint brep and the reference geometry.
        /// </summary>
        public void SnapVerticesToReferenceOrSymmetryPlane(Dictionary<IwPolyEdge, IwVector3d> vertexMoves)
        {
            #region Symmetry

            if (SymmetryType != IwSymmetryType.none)
            {

                foreach (var pair in vertexMoves)
                {
                    var polyEdge = pair.Key;
                    var moveVector = pair.Value;
                    if (!polyEdge.IsDisposed)
                    {
                        if (polyEdge.StartVertex != null)
                        {
                            // A vertex on the X and Y planes lies on their intersection, a line
                            // through the symmetry origin along the Z axis, so it is moved to its
                            // closest point on that line. The next two branches do the same for
                            // the other plane pairs.
                            if (polyEdge.StartVertex.IsOnSymmetryXPlane && polyEdge.StartVertex.IsOnSymmetryYPlane)
                            {
                                var p1 = polyEdge.StartPoint;
                                var lc = IwGeometryUtilities.LineClosestPoint(SymmetryPlane.Origin, SymmetryPlane.ZAxis,
                                    p1);
                                // Moves shorter than 1e-6 are skipped, which leaves vertices
                                // already on the plane or line untouched.
                                if (Math.Abs(p1.DistanceBetween(lc)) > 1e-6)
                                {
                                    polyEdge.StartVertex.Point = lc;
                                }
                            }
                            //yz
                            else if (polyEdge.StartVertex.IsOnSymmetryYPlane && polyEdge.StartVertex.IsOnSymmetryZPlane)
                            {
                                var p1 = polyEdge.StartPoint;
                                var lc = IwGeometryUtilities.LineClosestPoint(SymmetryPlane.Origin, SymmetryPlane.XAxis,
                                    p1);
                                if (Math.Abs(p1.DistanceBetween(lc)) > 1e-6)
                                {
                                    polyEdge.StartVertex.Point = lc;
                                }
                            }
                            //xz
                            else if (polyEdge.StartVertex.IsOnSymmetryXPlane && polyEdge.StartVertex.IsOnSymmetryZPlane)
                            {
                                var p1 = polyEdge.StartPoint;
                                var lc = IwGeometryUtilities.LineClosestPoint(SymmetryPlane.Origin, SymmetryPlane.YAxis,
                                    p1);
                                if (Math.Abs(p1.DistanceBetween(lc)) > 1e-6)
                                {
                                    polyEdge.StartVertex.Point = lc;
                                }
                            }
                            else if (polyEdge.StartVertex.IsOnSymmetryZPlane)
                            {
                                var p1 = polyEdge.StartPoint;
                                IwVector3d lc;
                                IwGeometryUtilities.PointProjectToPlane(p1, SymmetryPlane.Origin, SymmetryPlane.ZAxis,
                                    out lc);
                                if (Math.Abs(p1.DistanceBetween(lc)) > 1e-6)
                                {
                                    polyEdge.StartVertex.Point = lc;
                                }
                            }
                            else if (polyEdge.StartVertex.IsOnSymmetryXPlane)
                            {
                                var p1 = polyEdge.StartPoint;
                                IwVector3d lc;
                                IwGeometryUtilities.PointProjectToPlane(p1, SymmetryPlane.Origin, SymmetryPlane.XAxis,
                                    out lc);
                                if (Math.Abs(p1.DistanceBetween(lc)) > 1e-6)
                                {
                                    polyEdge.StartVertex.Point = lc;
                                }
                            }
                            else if (polyEdge.StartVertex.IsOnSymmetryYPlane)
                            {
                                var p1 = polyEdge.StartPoint;
                                IwVector3d lc;
                                IwGeometryUtilities.PointProjectToPlane(p1, SymmetryPlane.Origin, SymmetryPlane.YAxis,
                                    out lc);
                                if (Math.Abs(p1.DistanceBetween(lc)) > 1e-6)
                                {
                                    polyEdge.StartVertex.Point = lc;
                                }
                            }

                            // This runs after whichever branch above was taken, so a vertex
                            // flagged on the Z plane ends exactly on that plane even after a line
                            // snap.
                            if (polyEdge.StartVertex.IsOnSymmetryZPlane)
                            {
                                var p1 = polyEdge.StartPoint;
                                IwVector3d lc;
                                IwGeometryUtilities.PointProjectToPlane(p1, SymmetryPlane.Origin, SymmetryPlane.ZAxis,
                                    out lc);
                                if (Math.Abs(p1.DistanceBetween(lc)) > 1e-6)
                                {
                                    polyEdge.StartVertex.Point = lc;
                                }

                            }
                        }
                    }
                }
            }

            #endregion

            #region ConstraintBrep
            if (ConstraintBrep != null)
            {
                // Prepared once before the loop, so every attribute's IsValid and ProjectPoint see
                // up-to-date constraint data.
                PrepareConstraints();
                foreach (var pair in vertexMoves)
                {
                    var polyEdge = pair.Key;
                    if (!polyEdge.IsDisposed)
                    {
                        if (polyEdge.StartVertex != null)
                        {
                            BrepConstraintAttribute bca = polyEdge.StartVertex.FindAttribute(BrepConstraintAttribute.AttributeTypeId) as BrepConstraintAttribute;
                            if (bca != null && bca.IsValid(true))
                            {
                                var pStart = polyEdge.StartPoint;
                                var snappedPoint = bca.ProjectPoint(pStart, polyEdge.StartVertex);
                                polyEdge.StartVertex.Point = snappedPoint;
                            }
                        }
                    }
                }
            }
            
            #endregion

            #region Reference Geometry
            // Reference snapping needs both reference geometry and
            // IsConstrainedToReferenceGeometry; without either, only the symmetry and brep stages
            // above apply.
            if (ReferenceGeometry == null || !IsConstrainedToReferenceGeometry)
            {
                return;
            }

            IwPolyBrep currBrep = null;
            var keys = new IwTArray<IwPolyEdge>();
            var values = new IwTArray<IwVector3d>();
            IwPolyVertex preciseTarget = null;
            var possibleVertices = new IwTArray<IwPolyEdge>();
            var possibleEdgeSet = new HashSet<IwPolyEdge>();
            // Collects every edge starting at a moved vertex, plus each edge's radial, so the
            // zero-length repair covers both sides of each edge. The moves are also copied into
            // parallel arrays so that the loop below can index them by range.
            foreach (var pair in vertexMoves)
            {
                pair.Key.StartVertex.GetStartingPolyEdges(possibleVertices);
                foreach (var poly_edge in possibleVertices)
                {
                    possibleEdgeSet.Add(poly_edge);
                    if (poly_edge.Radial != null)
                    {
                        possibleEdgeSet.Add(poly_edge.Radial);
                    }
                }
                keys.Add(pair.Key);
                values.Add(pair.Value);
                preciseTarget = pair.Key.StartVertex;
            }

            if (keys.Size == 0)
            {
                return;
            }


            // Repairs collapsed edges before projecting, so the projections start from separated
            // vertices.
            FixZeroLengthEdges(possibleEdgeSet);

            var numM = keys.Size;



            IwMesh mesh = null;
            // Only a reference geometry holding a mesh is handled here; without a mesh, the method
            // asserts and returns before projecting anything.
            var meshContainer = ReferenceGeometry as IwMeshClassReferenceGeometryContainer;
            mesh = meshContainer.Mesh;
            if (mesh == null)
            {
                IwAssert.Fails();
                return;
            }

            bool found = false;
            IwVector3d closestPoint = new IwVector3d();
            double distance = 0.0;
            if (mesh != null)
            {
                mesh.PerpendicularProjectVertex(preciseTarget, 1.0e-3, 0, out found, out closestPoint, out distance);
            }

            // Splits the work into index ranges of numM divided by the processor count, at least
            // 1. For 100 moves on 8 processors that gives ranges of 12, with a last range of 4.
            int processorCount = Environment.ProcessorCount;
            var opart = Partitioner.Create(0, numM, Math.Max(1, numM / processorCount));

            var updatedPoints = new Dictionary<IwPolyVertex, IwVector3d>();
            Parallel.ForEach(opart, (range, loopState) =>
                {
                    for (int i = range.Item1, max = range.Item2; i < max; ++i)
                    {
                        var key = keys[i];
                        if (currBrep == null)
                        {
                            currBrep = key.PolyBrep;
                            IwAssert.IsTrue(key.PolyBrep == currBrep);
                        }
						if (!key.IsDisposed)
						{
							if (key.StartVertex != null)
							{
								var putativeLocation = values[i];
								var myPoint = key.StartPoint;
								var distanceBetween = key.Length();
								// Only vertices constrained to the reference or to an open mesh
								// edge are projected; other moved vertices keep their positions.
								if (key.StartVertex.IsConstrainedToReference || key.StartVertex.IsConstraintToOpenMeshEdge)
								{

									if (mesh != null)
									{
										bool foundOnMesh;
										IwVector3d projectedPoint;
										double projectedDistance;
										mesh.PerpendicularProjectVertex(key.StartVertex, 1.0e-3, 0, out foundOnMesh,
											out projectedPoint, out projectedDistance);

										var actualDistanceBetween = projectedPoint.DistanceBetween(key.StartPoint);
										if (foundOnMesh)
										{
#pragma warning disable IDE0059 // Unnecessary assignment of a value
											var length = actualDistanceBetween;
#pragma warning restore IDE0059 // Unnecessary assignment of a value
											IwVector3d newPoint = IwVector3d.Zero;

											// A vertex on a symmetry plane must not leave it. The
											// offset toward the mesh is flattened into the Z
											// symmetry plane, and rays are fired both ways along
											// it. If neither ray hits, the plain projection is
											// used; if both hit, the nearer hit; otherwise
											// whichever one hit.
											if (UsingSymmetry && key.StartVertex.IsOnAnySymmetryPlane && Math.Abs(actualDistanceBetween) > 1e-6)
											{
												length = putativeLocation.Length();

												IwVector3d uPoint;
												IwGeometryUtilities.VectorProjectToPlane(projectedPoint - myPoint, SymmetryPlane.ZAxis, out uPoint);

												double dist;
												IwVector3d front;
												var frontContained = ReferenceGeometry.NormalFire(key.StartVertex.Point, 1e-6, uPoint, out dist, out front);

												uPoint = -uPoint;
												IwVector3d back;
												var backContained = ReferenceGeometry.NormalFire(key.StartVertex.Point, 1e-6, uPoint, out dist, out back);
												if (!frontContained && !backContained)
												{
													newPoint = projectedPoint;
												}
												else if (frontContained && backContained)
												{
													var fd = key.StartPoint.DistanceBetween(front);
													var bd = key.StartPoint.DistanceBetween(back);
													if (fd < bd)
													{
														newPoint = front;
													}
													else
													{
														newPoint = back;
													}
												}
												else if (frontContained)
												{
													newPoint = front;
												}
												else { newPoint = back; }
											}
											else
											{
												newPoint = projectedPoint;
											}

											// Parallel workers share this dictionary, so access is
											// locked. If a vertex is reached through more than one
											// key, the last result replaces the earlier one.
											lock (updatedPoints)
											{
												if (updatedPoints.ContainsKey(key.StartVertex))
												{
													updatedPoints.Remove(key.StartVertex);
												}
												updatedPoints.Add(key.StartVertex, newPoint);
											}
										}
									}
								}
							}
						}
					}
                    return;
                });

            // Positions are written only after the parallel loop, so every projection read
            // unmodified vertex positions.
            foreach (var pair in updatedPoints)
            {
                pair.Key.Point = pair.Value;
            }
            // A second repair catches edges that the projections themselves collapsed.
            FixZeroLengthEdges(possibleEdgeSet);
            #endregion
        }

        /// <summary>
        /// Snaps vertices that are constrained to open mesh edges onto the closest edge of the reference geometry.
        /// </summary>
        public void SnapVerticesToOpenMeshEdges(Dictionary<IwPolyEdge, IwVector3d> vertexMoves)
        {
            if (ReferenceGeometry == null || !IsConstrainedToReferenceGeometry)
            {
                return;
            }

            foreach (var pair in vertexMoves)
            {
                var polyEdge = pair.Key;
                if (!polyEdge.IsDisposed)
                {
                    if (polyEdge.StartVertex != null)
                    {
                        if (polyEdge.StartVertex.IsConstraintToOpenMeshEdge)
                        {
                            var referencePoint = polyEdge.StartPoint;
                            double distance_from_reference;
                            IwVector3d contact_point;
                            int closest_face_number;
                            ReferenceGeometry.ClosestPoint(referencePoint, Double.MaxValue, out distance_from_reference, out contact_point,
                                out closest_face_number, null, IwConstraintObjectType.MeshEdge);							
							// Keeps Z-plane vertices on that plane. The hit nearer to the current
							// position wins, and the raw contact point is used only when neither
							// direction hits.
							if (UsingSymmetry && polyEdge.StartVertex.IsOnSymmetryZPlane && Math.Abs(distance_from_reference) > 1e-6)
							{
								IwVector3d uPoint;
								IwGeometryUtilities.VectorProjectToPlane(contact_point - referencePoint, SymmetryPlane.ZAxis,
									out uPoint);

								double dist;
								IwVector3d front;
								var frontContained = ReferenceGeometry.NormalFire(polyEdge.StartVertex.Point, 1e-6, uPoint, out dist,
									out front);

								uPoint = -uPoint;
								IwVector3d back;
								var backContained = ReferenceGeometry.NormalFire(polyEdge.StartVertex.Point, 1e-6, uPoint, out dist,
									out back);
								if (!frontContained && !backContained)
								{
									polyEdge.StartVertex.Point = contact_point;
								}
								else if (frontContained && backContained)
								{
									var fd = polyEdge.StartPoint.DistanceBetween(front);
									var bd = polyEdge.StartPoint.DistanceBetween(back);
									if (fd < bd)
									{
										polyEdge.StartVertex.Point = front;
									}
									else
									{
										polyEdge.StartVertex.Point = back;
									}
								}
								else if (frontContained)
								{
									polyEdge.StartVertex.Point = front;
								}
								else { polyEdge.StartVertex.Point = back; }
							}
							else if (ReferenceGeometrySnapType == ReferenceGeometrySnapType.TriangleCenter)
							{
								//
								// set the snapped point to the triangle where it was selected
								//
								polyEdge.StartVertex.Point = contact_point;
							}
						}
                    }
                }
            }
        }

        /// <summary>
        /// Replaces each vertex movement with one that ends at the closest point on the reference geometry.
        /// </summary>
        public void SnapVertexMovementsToReferenceGeometry(Dictionary<IwPolyEdge, IwVector3d> vertMoves)
        {
            // no reference geometry? then just return
            //
            if (ReferenceGeometry == null)
            {
                return;
            }

            // use keep lists to create a temp dictionary
            //
            var polyEdgeKeeps = new IwTArray<IwPolyEdge>();  
            var vectorKeeps = new IwTArray<IwVector3d>();
            foreach ( var pair in vertMoves )
            {
                var polyEdge = pair.Key;
                var vd3 = pair.Value;
                IwVector3d closestPoint;
                int closestFaceNumber;
                Double distance;

                var finalPoint = polyEdge.StartPoint + vd3;

                ReferenceGeometry.ClosestPoint(finalPoint, Double.MaxValue, out distance, out closestPoint, out closestFaceNumber);

                var toMove = closestPoint - polyEdge.StartPoint;

                polyEdgeKeeps.Add(polyEdge);
                vectorKeeps.Add(toMove);
            }

            // update the actual dictionary
            //
            vertMoves.Clear();
            int iMax = polyEdgeKeeps.Size;
            for (int i = 0; i < iMax; i++)
            {
                vertMoves.Add(polyEdgeKeeps[i], vectorKeeps[i]);
            }
           
        }

        #endregion

        #region Helpers

        /// <summary>
        /// This method collects the brep constraints of all the polyfaces/polyedges/polyvertices that are currently selected.
        /// </summary>
        /// <returns>A IwTArray<BrepConstraintAttribute></returns>
        public IwTArray<BrepConstraintAttribute> GetBrepConstraintsOfSelection()
        {
            IwTArray<BrepConstraintAttribute> retval = null;

            //
            // check for faces
            //
            var faceSelection = CurrentSelection as PolyFaceSelection;
            if (faceSelection != null)
            {
                // for each face that is selected	
                foreach (var face in faceSelection.GetSelectedFaces())
                {
                    // get the face's BrepContraint
                    var bca = face.FindAttribute(BrepConstraintAttribute.AttributeTypeId) as BrepConstraintAttribute;
                    if (bca != null)
                    {
                        if (retval == null)
                        {
                            retval = new IwTArray<BrepConstraintAttribute>();
                        }
                        retval.AddUnique(bca);
                    }
                }
            }

            //
            // check for edges
            //
            var edgeSelection = CurrentSelection as PolyEdgeSelection;
            if (edgeSelection != null)
            {
                // for each edge that is selected	
                foreach (var polyedge in edgeSelection.GetSelectedEdges())
                {
                    // get the edge's BrepContraint
                    var bca = polyedge.FindAttribute(BrepConstraintAttribute.AttributeTypeId) as BrepConstraintAttribute;
                    if (bca != null)
                    {
                        if (retval == null)
                        {
                            retval = new IwTArray<BrepConstraintAttribute>();
                        }
                        retval.AddUnique(bca);
                    }
                }
            }
            //
            // check for vertices
            //
            var vertexSelection = CurrentSelection as PolyVertexSelection;
            if (vertexSelection != null)
            {
                // for each vertex that is selected	
                foreach (var vertex in vertexSelection.GetSelectedVertices())
                {
                    // get the vertex's BrepContraint
                    var bca = vertex.FindAttribute(BrepConstraintAttribute.AttributeTypeId) as BrepConstraintAttribute;

                    if (bca != null)
                    {
                        if (retval == null)
                        {
                            retval = new IwTArray<BrepConstraintAttribute>();
                        }
                        retval.AddUnique(bca);
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Unlike GetBrepConstraintsOfSelection, this always returns an array, empty when nothing
        /// matches. Only vertex selections are examined.
        /// </summary>
        public IwTArray<MultiSurfacesConstraintAttribute> GetMultiSurfaceConstraintOfSelection()
        {
            var retval = new IwTArray<MultiSurfacesConstraintAttribute>();

            //
            // check for vertices
            //
            var vertexSelection = CurrentSelection as PolyVertexSelection;
            if (vertexSelection != null)
            {
                var vertices = vertexSelection.GetSelectedVertices();
                var vertexCount = vertices.Size;

                // for each vertex that is selected	
                for (int i = 0; i < vertexCount; i++)
                {
                    var vertex = vertices[i];
                    // get the vertex MultiSurfacesConstraint attribute
                    var attribute = vertex.FindAttribute(MultiSurfacesConstraintAttribute.AttributeTypeId) as MultiSurfacesConstraintAttribute;
                    if (attribute != null)
                    {
                        retval.AddUnique(attribute);
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Builds a new, independent IwPolyBrep from the stream each time, or returns null if
        /// nothing was saved. The reads follow the write order in SaveInitialStateForRebuild: brep
        /// data first, then all attributes. Changing one order without the other breaks the read.
        /// </summary>
        public IwPolyBrep LoadInitialStartingPolyBrep()
        {
            if (m_initialControlPolygonSaved == null)
            {
                return null;
            }
            IwPolyBrep toReturn = new IwPolyBrep();

            var stream = new IwDatabaseIO(IwIOType.Read, m_initialControlPolygonSaved);

            IwPolyBrepData newBrepData;
            IwTArray<IwAttribute> attributes = new IwTArray<IwAttribute>();
            IwPolyBrepData.ReadFromDB(IwPolyBrepData.CurrentVersion, attributes, out newBrepData, stream);

            // Topology is built before the remaining attributes are read. Those attributes are
            // read into the same array that MakeTopologyFromData received.
            toReturn.MakeTopologyFromData(newBrepData, attributes);

            IwBrepData.ReadAllAttributesFromDB(attributes, stream);

            toReturn.IDMappersGenerateUsingExistingUniqueIDs();
            
            // Rewinding lets later calls read the same saved state again.
            m_initialControlPolygonSaved.Position = 0;
            return toReturn;
        }

        /// <summary>
        /// With nothing saved, ControlMesh becomes null and successful stays false. The next
        /// GetTopLevelObject then builds the default box.
        /// </summary>
        public override void LoadInitialStateForRebuild(out bool successful)
        {
            successful = false;
            ControlMesh = LoadInitialStartingPolyBrep();
            if (ControlMesh == null)
            {
                return;
            }

            successful = true;
        }

        /// <summary>
        /// Replaces any earlier snapshot. Without a cage, an empty IwPolyBrep is created and saved,
        /// so a snapshot always exists afterwards. successful becomes true only after every write
        /// has returned.
        /// </summary>
        public override void SaveInitialStateForRebuild(out bool successful)
        {
            successful = false;
            if (m_initialControlPolygonSaved != null)
            {
                m_initialControlPolygonSaved.Dispose();
                m_initialControlPolygonSaved = null;
            }
            if (ControlMesh == null)
            {
                ControlMesh = new IwPolyBrep();
            }

            var brepData = new IwPolyBrepData();
            var attributes = new IwTArray<IwAttribute>();
            brepData.FromPolyBrep(ControlMesh, attributes);

            m_initialControlPolygonSaved = new MemoryStream();

            var stream = new IwDatabaseIO(IwIOType.Write, m_initialControlPolygonSaved);

            brepData.WriteToDB(IwPolyBrepData.CurrentVersion, attributes, stream);

            IwBrepData.WriteAllAttributesToDB(attributes, stream);

            m_initialControlPolygonSaved.Flush();
            // Rewound so that LoadInitialStartingPolyBrep reads from the start.
            m_initialControlPolygonSaved.Position = 0;
            successful = true;

        }
        #endregion
    }
}
