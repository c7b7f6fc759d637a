/*
 * Shared base for the extrude, bevel and inset SubD commands. One execute path runs the polygon
 * modeling operation on the selected faces and records the undoable operations it produces.
 * Repeated parameter edits can instead move the already created vertices in place. ExecuteInternal
 * fills m_smbOperations and m_faceGroups, and UpdateInPlace depends on the first recorded
 * operation and those groups, so it needs a prior execute. Undo reverses the three operation lists
 * in the opposite order of creation. Subclasses choose the movement type and override the
 * parameter properties, whose base getters return fixed defaults and whose setters discard values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.faceextrudebevelinsetcommon", 1)]
    public abstract class FaceExtrudeBevelInsetCommon : InteractiveSubDCommand
    {
        #region Attributes
        /// <summary>
        /// Not serialized. ExecuteInternal creates a fresh group set on every run, and
        /// UpdateInPlace reads it to recompute vertex moves. Dispose tolerates it being null when
        /// no execute ran.
        /// </summary>
        [NonSerialized]
        protected IwTGroups<IwPolyFace> m_faceGroups;

        /// <summary>
        /// Set by the bevel and inset constructors. The extrude command leaves the enum default.
        /// </summary>
        [PersistedField(6)]
        protected IwMovementType m_movementType;

        [field: PersistedField(2)]
        public virtual IwMagnitudeType MagnitudeType
        { get; set; } = IwMagnitudeType.Natural;

        /// <summary>
        /// The sentinel marks that no execute has yet recorded the distance reported by the
        /// modeling operation. The first ExecuteInternal replaces it with that reported value, and
        /// later runs store the current ExtrudeDistance instead.
        /// </summary>
        [NonSerialized]
        public double InitialExtrudeDistance = -1.7976931348623158e+307;

        /// <summary>
        /// Main split-move-bridge operations. ExecuteInternal's loop casts each element to
        /// IwSplitMoveBridgePMO, and UpdateInPlace reuses element 0.
        /// </summary>
        [PersistedField(3)]
        protected IwTArray<IwUndoableOperation> m_smbOperations = new IwTArray<IwUndoableOperation>();

        /// <summary>
        /// Filled only by corner squaring under NonCreaseGrouping. Any entry here makes
        /// CanUpdateInPlace return false.
        /// </summary>
        [PersistedField(4)]
        protected IwTArray<IwUndoableOperation> m_edgeOperations = new IwTArray<IwUndoableOperation>();

        /// <summary>
        /// Also filled by corner squaring; Undo reverses this list before the other two.
        /// </summary>
        [PersistedField(5)]
        protected IwTArray<IwUndoableOperation> m_removeOperations = new IwTArray<IwUndoableOperation>();
        #endregion

        #region Constructors
        public FaceExtrudeBevelInsetCommon(SubDExecutive executive) : base(executive)
        {
            // Subscribing in the base constructor means every subclass's changes to the
            // structure-affecting parameters reach OnPropertyChange.
            PropertyChanged += OnPropertyChange;
        }

        private void OnPropertyChange(object sender, PropertyChangedEventArgs e)
        {
            // Grouping, normal computation and section count are treated as requiring a full
            // re-execute. The flag stays set until the next ExecuteInternal clears it, and while
            // it is set CanUpdateInPlace returns false.
            if (e.PropertyName.Equals(nameof(GroupingType))
                || e.PropertyName.Equals(nameof(NormalComputationType))
                || e.PropertyName.Equals(nameof(NumberSections)))
            {
                ChangePreventsUpdateInPlace = true;
            }
        }

        /// <summary>
        /// Persisted so a restored command keeps whether a pending parameter change requires
        /// re-execution.
        /// </summary>
        [field: PersistedField(1)]
        protected bool ChangePreventsUpdateInPlace { get; set; }

        #endregion

        #region Accessors
        /// <summary>
        /// Base accessors return fixed values and ignore assignments. Subclasses override only what
        /// they expose; for example, the inset command leaves RotationAngle at 0 degrees and
        /// ScaleFactor at 1.
        /// </summary>
        public virtual Distance ExtrudeDistance
        {
            get => new Distance(DistanceUnits.Universal, 100);
            set {}
        }

        public virtual Distance OffsetDistance
        {
            get => new Distance(DistanceUnits.Universal, 0);
            set{}
        }

        public virtual int NumberSections
        {
            get => 1;
            set{}
        }

        public virtual Angle RotationAngle
        {
            get => new Angle(AngleUnits.Degrees, 0);
            set{}
        }

        public virtual double ScaleFactor
        {
            get => 1;
            set{}
        }

        public virtual IwPolyFaceGroupingType GroupingType
        {
            get => IwPolyFaceGroupingType.EdgeGrouping;
            set{}
        }

        public virtual IwNormalComputationType NormalComputationType
        {
            get => IwNormalComputationType.AreaWeighted;
            set{}
        }

        #endregion

        #region Destructor
        protected override void Dispose(bool disposing)
        {
            // IsDisposed guards against a second pass. Each list's contents are disposed before
            // the list itself.
            if (!IsDisposed)
            {
                if (disposing)
                {
                    m_faceGroups?.Dispose();
                    m_smbOperations.DisposeContents();
                    m_smbOperations.Dispose();
                    m_edgeOperations.DisposeContents();
                    m_edgeOperations.Dispose();
                    m_removeOperations.DisposeContents();
                    m_removeOperations.Dispose();
                }
                base.Dispose(disposing);
            }
        }
        #endregion

        #region Public Methods
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // A full execute rebuilds geometry from the current parameters, so any pending
            // structural change is consumed here.
            ChangePreventsUpdateInPlace = false;
            var controlMesh = SubDExec.ControlMesh;
            // The cast yields null for any other selection type, and the assertion then catches
            // it.
            var faceSel = SubDExec.CurrentSelection as PolyFaceSelection;
            IwAssert.NotNull(faceSel);

            var selectedFaces = faceSel.GetSelectedFaces();
            // Vertices are captured before the modeling operation alters the mesh, for the corner
            // check further down.
            var selectedVertices = faceSel.GetPolyVertices();
            m_faceGroups = new IwTGroups<IwPolyFace>();
            // Clamping keeps the per-section divisions below from dividing by zero or by a
            // negative count.
            if (NumberSections < 1)
            {
                NumberSections = 1;
            }

            // Distances and angle are split per section; for example, extrude 100 over 4 sections
            // moves 25 per step.
            double extrudeDistance = ExtrudeDistance.InUniversal() / NumberSections;
            double rotationAngle = RotationAngle.AngleInUnits / NumberSections;
            double offsetDistance = OffsetDistance.InUniversal() / NumberSections;
            // When both per-section amounts are below 1e-24 in magnitude, extrude becomes one
            // two-hundredth of the bounding-box diagonal; a diagonal of 400 gives 2.
            if (Math.Abs(extrudeDistance) < 1e-24 && Math.Abs(offsetDistance) < 1e-24)
            {
                extrudeDistance = controlMesh.CalculateBoundingBox().DiagonalVector.Length() / 200;
            }

            // When level-of-detail tweaks exist, a tweak table is captured before topology
            // changes. It is handed with each operation's split vertices and edges to
            // UpdateForExtrude below.
            IwSubdivisionTweaker tweaker = null;
            if (SubDExec.LevelOfDetailTweaker != null)
            {
                tweaker = SubDExec.LevelOfDetailTweaker.CreateTweakTableInAbsoluteSpace(controlMesh);
            }

            double initialExtrudeDistance = 0;
            var result = IwPolyModelingOperation.ExecuteInsetExtrudeBevel(controlMesh,
                SubDExec,
                selectedFaces,
                GroupingType,
                m_movementType,
                NumberSections,
                extrudeDistance,
                offsetDistance,
                rotationAngle,
                ScaleFactor,
                NormalComputationType,
                MagnitudeType,
                m_smbOperations,
                m_faceGroups,
                out initialExtrudeDistance);

            // Split vertex and edge lists are disposed and cleared right after the tweak update
            // that consumes them. Without a tweaker they are left in place.
            foreach (IwSplitMoveBridgePMO op in m_smbOperations)
            {
                if (SubDExec.LevelOfDetailTweaker != null)
                {
                    SubDExec.LevelOfDetailTweaker.UpdateForExtrude(SubDExec.ControlMesh, tweaker, op.SplitVertices, op.SplitEdges);
                    if (op.SplitVertices != null)
                    {
                        op.SplitVertices.Dispose();
                        op.SplitVertices = null;
                    }

                    if (op.SplitEdges != null)
                    {
                        op.SplitEdges.Dispose();
                        op.SplitEdges = null;
                    }
                }
            }
            
            // Exact comparison with the same sentinel literal detects the first run; on the first
            // execute it takes the reported distance, for example 5, and on later executes it
            // takes ExtrudeDistance.
            if (InitialExtrudeDistance == -1.7976931348623158e+307)
            {
                InitialExtrudeDistance = initialExtrudeDistance;
            }
            else
            {
                // if we have already set it, just use the current value
                InitialExtrudeDistance = ExtrudeDistance.InUniversal();
            }

            // weak attempt to fix overlapping corners
            if (GroupingType == IwPolyFaceGroupingType.NonCreaseGrouping)
            {
                // Keeps the selected vertices that report as SubD corners; the out value t is not
                // used here.
                double t = 0;
                var cornerVs = new IwTArray<IwPolyVertex>();
                foreach (IwPolyVertex polyVertex in selectedVertices)
                {
                    if (polyVertex.IsSubDCorner(out t))
                    {
                        cornerVs.Add(polyVertex);
                    }
                }

                // Corner squaring replaces the modeling result and records into the edge and
                // remove lists, which makes later in-place updates impossible.
                result = IwPolyModelingOperation.ExecuteSquareOffCorners(controlMesh, cornerVs, 0, m_edgeOperations, m_removeOperations);
            }

            // cleanup
            SubDExec.ControlMesh.DeleteStandalonePolyVertices();
            return result;
        }


        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Each list is undone back to front, starting with removals, then corner edges, then
            // main operations. Each list is then reset so the next execute records into an empty
            // list.
            for (var i = m_removeOperations.Size - 1; i >= 0; i--)
            {
                m_removeOperations[i].Undo(SubDExec.ControlMesh);
            }
            m_removeOperations.ReSet();

            for (var i = m_edgeOperations.Size - 1; i >= 0; i--)
            {
                m_edgeOperations[i].Undo(SubDExec.ControlMesh);
            }
            m_edgeOperations.ReSet();

            for (var i = m_smbOperations.Size - 1; i >= 0; i--)
            {
                m_smbOperations[i].Undo(SubDExec.ControlMesh);
            }

            m_smbOperations.ReSet();
            // Reverts level-of-detail tweak changes made during execute.
            UndoTweakTableEdits();

            return GeomOperationTypes.Topology | GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry | GeomOperationTypes.GraphicalChangeOnly;
        }

        protected override bool CanUpdateInPlace()
        {
            // In-place update needs a single section, no pending structural change and no
            // corner-squaring edges; for example, NumberSections of 2 always forces a full
            // execute.
            if (NumberSections < 2 && !ChangePreventsUpdateInPlace && m_edgeOperations.Size <= 0)
            {
                return true;
            }

            return false;
        }

        protected override GeomOperationTypes UpdateInPlace()
        {
            // Filled by the face-group move computation and also passed to snapping; it stays
            // empty when no operation was recorded.
            var vertexMovements = new Dictionary<IwPolyEdge, IwVector3d>();
            var movementDescription = new IwVertexMovementDescription(m_movementType);
            if (NumberSections < 1)
            {
                NumberSections = 1;
            }

            // No modeling result reports a distance here, so the current extrude distance is
            // stored directly.
            InitialExtrudeDistance = ExtrudeDistance.InUniversal();
            double extrudeDistance = ExtrudeDistance.InUniversal() / NumberSections;
            double rotationAngle = RotationAngle.AngleInUnits / NumberSections;
            // Scale is also divided by the section count, so with one section every value passes
            // through unchanged.
            double scaleFactor = ScaleFactor / NumberSections;
            if (GroupingType == IwPolyFaceGroupingType.MirrorCrossing)
            {
                movementDescription.SymmetryCrossing = true;
            }

            movementDescription.MagnitudeType = MagnitudeType;
            movementDescription.NormalType = NormalComputationType;
            movementDescription.FirstMovementDistance = extrudeDistance;
            movementDescription.OptionalSecondMovementDistance = OffsetDistance.InUniversal() / NumberSections;
            movementDescription.EdgeLengthProportionalInsetAngle = false;
            movementDescription.RotationAngle = rotationAngle;
            movementDescription.Scale = scaleFactor;

            // Reverts the first operation's earlier vertex movement, recomputes moves for the
            // stored face groups from the new description, then applies them.
            if (m_smbOperations.Size > 0)
            {
                IwSplitMoveBridgePMO op = m_smbOperations[0] as IwSplitMoveBridgePMO;

                op.UndoVertexMovement(SubDExec.ControlMesh);
                IwPolyModelerFunctions.ComputeFaceGroupsVertexMoves(m_faceGroups, movementDescription, vertexMovements);
                op.m_vertexMovements = vertexMovements;
                op.MoveVertices(op.m_vertexMovements);
            }
            // Snapping, normal refresh, invalidation and standalone-vertex cleanup run even when
            // no operation was adjusted.
            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(vertexMovements);
            SubDExec.ControlMesh.UpdateNormalInformation();

            SubDExec.Invalidate(ValidationTypes.All);
            SubDExec.ControlMesh.DeleteStandalonePolyVertices();

            return GeomOperationTypes.Topology | GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry | GeomOperationTypes.GraphicalChangeOnly;
        }
        #endregion
    }
}
