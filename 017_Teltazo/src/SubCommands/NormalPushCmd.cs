/*
 * Pushes mesh faces along their normals by thickening them, then gives the executive a new control
 * mesh. ExecuteInternal takes the selected faces, or all faces when nothing is selected. It groups
 * them by shared edges, computes a movement vector per edge, and runs an IwThickenPMO on the live
 * control mesh. Vertices the thicken creates are snapped to the reference or symmetry plane. Faces
 * outside the original face list are then deleted, and the listed faces are copied into a mesh
 * from CopyWithStream, which replaces the control mesh. UndoInternal depends on the m_thicken
 * stored by ExecuteInternal and on the tweak undo set up at its start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;


namespace Teltazo.SubCommands
{
    /// <summary>
    /// Persisted under a contract key with version 1, with fields stored in numbered slots;
    /// NonSerialized fields are set again by ExecuteInternal.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.subcommands.normalpushcmd", 1)]
    public class NormalPushCmd : InteractiveSubDCommand
    {
        /// <summary>
        /// Sentinel that ExecuteInternal compares against exactly: while the field still holds it,
        /// the first execution stores the movement distance it computed, and every later execution
        /// overwrites it with PushDistance in universal units.
        /// </summary>
        [NonSerialized] public double InitialPushDistance = -1.7976931348623158e+307;

        /// <summary>
        /// Chooses how PushDistance is read in ExecuteInternal: Absolute takes the distance in its
        /// own units, any other type takes it in universal units; the type is also copied into the
        /// vertex movement description.
        /// </summary>
        [field: PersistedField(1)]
        public IwMagnitudeType MagnitudeType { get; set; } = IwMagnitudeType.Absolute;
        /// <summary>
        /// Edge-connected groups of the faces being pushed, rebuilt on every execution and disposed
        /// with the command.
        /// </summary>
        [NonSerialized]
        protected IwTGroups<IwPolyFace>? m_faceGroups = null;
        /// <summary>
        /// Thicken operation from the last execution; UndoInternal calls Undo on it, so it has to
        /// be set before an undo.
        /// </summary>
        [PersistedField(2)]
        protected IwThickenPMO? m_thicken = null;
        [PersistedField(3)]
        protected IwMoveVerticesPMO? m_moveVerticesCMD = null;

        /// <summary>
        /// distance to push the faces
        /// </summary>
        [DistanceParam(DistanceUnits.Millimeters, Title = "Push Distance", Default = 1d, Inc = 0.05)]
        [DialogDefaultable]
        public Distance PushDistance
        {
            // Backed by the base parameter store under the key "PushDistance", which the getter
            // and setter must spell alike.
            get { return GetValue<Distance>("PushDistance"); }
            set { SetValue("PushDistance", value, true); }
        }

        /// <summary>
        /// command name for display
        /// </summary>
        /// <returns>command name</returns>
        public static string GetCommandName()
        {
            return "Push Faces";
        }

        /// <summary>
        /// tool tip
        /// </summary>
        /// <returns>tool tip text</returns>
        public static string GetToolTip()
        {
            return "Pushes faces along their normals. [SubD command: works on selected or all faces]";
        }

        /// <summary>
        /// 24 pixel icon resource
        /// </summary>
        /// <returns>resource uri</returns>
        public static Uri GetURI24Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_NormalPush_24.png");
        }

        /// <summary>
        /// 32 pixel icon resource
        /// </summary>
        /// <returns>resource uri</returns>
        public static Uri GetURI32Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_NormalPush_24.png");
        }

        /// <summary>
        /// type name
        /// </summary>
        /// <returns>command name</returns>
        public override string GetTypeName()
        {
            // Type name and display name are the same string; GetName below returns a different
            // one.
            return GetCommandName();
        }

        /// <summary>
        /// icon resource
        /// </summary>
        /// <returns>resource uri</returns>
        public override Uri GetURI()
        {
            return GetURI32Resource();
        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="executive">executive</param>
        public NormalPushCmd(SubDExecutive executive)
            : base(executive)
        {

        }

        /// <summary>
        /// Dispose internal resources (documented on ancestor)
        /// </summary>
        /// <param name="disposing">true from Dispose</param>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                // Owned face groups and thicken operation are released only when disposing is
                // true, following the standard dispose pattern.
                if (disposing)
                {
                    m_faceGroups?.Dispose();
                    m_thicken?.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// push faces command execution 
        /// </summary>
        /// <returns>exec result reflecting change</returns>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // oldMesh is the live control mesh and is changed in place by the thicken and the face
            // deletion below; newMesh is taken before any change and becomes the control mesh at
            // the end.
            IwPolyBrep oldMesh = SubDExec.ControlMesh;
            IwPolyBrep newMesh = oldMesh.CopyWithStream();
            // Tweak undo is set up before the mesh changes, so UndoTweakTableEdits in UndoInternal
            // can restore the tweak state.
            SetupTweakUndo<IwPolyFace>();

            // get the faces 
            IwTArray<IwPolyFace>? selectedFaces = null;
            PolyFaceSelection? selection = SubDExec.CurrentSelection as PolyFaceSelection;
            // A missing, empty or non-face selection falls to the else branch, so the push applies
            // to every face of the mesh.
            if (selection is not null && selection.GetSelectionCount() > 0)
            {
                selectedFaces = selection.GetSelectedFaces();
            }
            // if NONE selected, interpret as all faces
            else
            {
                selectedFaces = oldMesh.GetPolyFaces();
            }

            m_faceGroups = new IwTGroups<IwPolyFace>();
            // Faces that share edges end up in the same group, so two separate selected patches
            // give two groups.
            IwPolyModelerFunctions.GetAdjacentFaceGroups(selectedFaces, IwPolyFaceGroupingType.EdgeGrouping, m_faceGroups);

            IwVertexMovementDescription vmd = new(IwMovementType.NormalPush);

            IwExtent3d bbox = new();
            oldMesh.CalculateBoundingBox(ref bbox);
            // Bounding-box diagonal divided by 20 gives a model-relative scale; a diagonal of 200
            // gives a size of 10.
            double size = bbox.DiagonalVector.Length();
            size /= 20;

            Dictionary<IwPolyEdge, IwVector3d> edgeMovementVectors = [];

            vmd.NormalType = IwNormalComputationType.EachVertexAllFaces;
            vmd.MagnitudeType = MagnitudeType;
            // Universal units are the default; Absolute magnitude replaces them with the distance
            // in its own units, so a distance entered as 1 is passed as 1.
            vmd.FirstMovementDistance = PushDistance.InUniversal();
            if(MagnitudeType == IwMagnitudeType.Absolute)
                vmd.FirstMovementDistance = PushDistance.DistanceInUnits;

            vmd.OptionalSecondMovementDistance = vmd.FirstMovementDistance;
            vmd.EdgeLengthProportionalInsetAngle = false;

            // A distance within 1e-6 of zero becomes 1% of size, that is diagonal/2000; a diagonal
            // of 200 gives 0.1. This runs after the second distance was copied, so the second
            // distance keeps the near-zero value.
            if (System.Math.Abs(vmd.FirstMovementDistance) < 1e-6)
            {
                vmd.FirstMovementDistance = size * .01;
            }

            // Fills edgeMovementVectors with a movement vector keyed by edge for the face groups;
            // this map drives the thicken below.
            IwPolyModelerFunctions.ComputeFaceGroupsVertexMoves(m_faceGroups, vmd, edgeMovementVectors, SubDExec);
            double closestDistance = 0;
            IwVector3d closestPoint = default;
            foreach (KeyValuePair<IwPolyEdge, IwVector3d> edgemove in edgeMovementVectors)
            {
                IwVector3d coordTest = edgemove.Key.StartPoint + edgemove.Value;
                double limit = edgemove.Value.Length();
                oldMesh.ClosestPoint(coordTest, limit * 1.5, out closestDistance, out closestPoint);
            }

            // With no edge moves there is nothing to thicken, so the command reports no change
            // before the mesh is touched.
            if (edgeMovementVectors.Count == 0)
            {
                return new GeomCommandExecutionResult(GeomOperationTypes.None);
            }

            // A negative PushDistance sets invertPush, which is passed both to the thicken and to
            // the level-of-detail tweaker.
            bool invertPush = false;
            if (PushDistance.DistanceInUnits < 0)
            {
                invertPush = true;
            }

            // The first execution records the distance from vmd, which may be the substituted one
            // (0.1 in the example above); re-executions use PushDistance in universal units
            // directly.
            if(InitialPushDistance == -1.7976931348623158e+307)
            {
                InitialPushDistance = vmd.FirstMovementDistance;
            }
            else
                InitialPushDistance = PushDistance.InUniversal();

            #region CONSTRUCT HASH SETS FOR LOOKUPS
            // Snapshot of the vertices before thickening; membership tests against it below pick
            // out the vertices the thicken added.
            HashSet<IwPolyVertex> initialVertices = [];
            foreach (IwPolyVertex v in oldMesh.GetPolyVertices())
            {
                initialVertices.Add(v);
            }
            HashSet<IwPolyFace> initialFaces = [];
            foreach (IwPolyFace f in oldMesh.GetPolyFaces())
            {
                initialFaces.Add(f);
            }
            #endregion CONSTRUCT HASH SETS FOR LOOKUPS

            // Thickens the grouped faces on the live control mesh using the per-edge vectors, the
            // direction flag and the initial distance.
            m_thicken = new IwThickenPMO(m_faceGroups, edgeMovementVectors, invertPush, InitialPushDistance);
            m_thicken.ExecuteCommand(oldMesh);

            IwTArray<IwPolyFace> movedNewFaces = [];
            if (m_thicken.CopiedFaces is not null)
            {
                // The thicken's split and copied collections are disposed and cleared only when a
                // level-of-detail tweaker exists; otherwise they stay attached to m_thicken.
                if (SubDExec.LevelOfDetailTweaker != null)
                {
                    SubDExec.LevelOfDetailTweaker.UpdateForOperation(SubDExec.ControlMesh!, m_thicken.CopiedFaces, invertPush);

                    #region manage memory (NOT OPTIONAL)

                    m_thicken.SplitVertices?.Dispose();
                    m_thicken.SplitVertices = null;// needed to suppress error spam when disposing
                    m_thicken.SplitEdges?.Dispose();
                    m_thicken.SplitEdges = null; // needed to suppress error spam when disposing
                    m_thicken.CopiedVertices?.Dispose();
                    m_thicken.CopiedVertices = null; // needed to suppress error spam when disposing
                    m_thicken.CopiedEdges?.Dispose();
                    m_thicken.CopiedEdges = null;
                    if (m_thicken.CopiedFaces is not null)// new faces remaining
                    {
                        // Item2 of each copied-face tuple has to be collected before the
                        // collection is disposed in the next step.
                        foreach (Tuple<IwPolyFace, IwPolyFace> faceTuple in m_thicken.CopiedFaces)
                        {
                            movedNewFaces.Add(faceTuple.Item2);
                        }
                        m_thicken.CopiedFaces?.Dispose();
                        m_thicken.CopiedFaces = null; // only disposes of the tuples, not the halfface or new face object
                    }
                    #endregion manage memory
                }
            }
            #region SNAP ADDED VERTICES TO SYM OR REF PLANE
            Dictionary<IwPolyVertex, IwVector3d> addedVerticesForSnapping = [];

            // Any vertex missing from the pre-thicken snapshot was created by the thicken, and
            // each is queued with a zero vector for snapping.
            foreach (IwPolyVertex v in oldMesh.GetPolyVertices())
            {
                if (initialVertices.Contains(v) == false)
                {
                    addedVerticesForSnapping.Add(v, IwVector3d.Zero);
                }
            }
            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(addedVerticesForSnapping);
            #endregion SNAP ADDED VERTICES TO SYM OR REF PLANE

            IwTArray<IwPolyFace> facesToDelete = [];
            // Faces of the thickened mesh that are not in the original face list are removed from
            // oldMesh before the copy.
            foreach (IwPolyFace f in oldMesh.GetPolyFaces())
            {
                if (selectedFaces.Contains(f) == false)
                {
                    facesToDelete.Add(f);
                }
            }

            oldMesh.DeletePolyFaces(facesToDelete, false, true, true);

            Dictionary<object, object> copyMapper = [];
            // copyMapper maps each source element to its copy; IDs are then cleared and
            // regenerated before the new faces' UniqueIds are read for the selection.
            newMesh.CopyFacesFrom(oldMesh, selectedFaces, false, true, null, copyMapper);
            newMesh.IDMappersClear();
            newMesh.IDMappersGenerateUniqueIDs();

            IwTArray<IwPolyFace> newSelectedFaces = [];

            foreach (IwPolyFace oldFace in selectedFaces)
            {
                // The Dictionary indexer throws if a selected face has no entry, so CopyFacesFrom
                // must record every face in selectedFaces; entries that are not IwPolyFace are
                // skipped.
                IwPolyFace? newFace = copyMapper[oldFace] as IwPolyFace;
                if (newFace is not null)
                {
                    newSelectedFaces.Add(newFace);
                }
            }
            // The copied mesh replaces the control mesh; its normals are recomputed and the
            // executive is invalidated for normals graphics.
            SubDExec.ControlMesh = newMesh;
            SubDExec.ControlMesh.UpdateNormalInformation(null);
            SubDExec.Invalidate(ValidationTypes.None);
            SubDExec.Invalidate(ValidationTypes.NormalsGraphics);

            GeomCommandExecutionResult r = new(GeomOperationTypes.Geometry | GeomOperationTypes.Geometry);

            // The returned selection names the copied faces by UniqueId, so after the command it
            // refers to faces in newMesh.
            PolyFaceSelection faceselection = new(SubDExec);
            foreach (IwPolyFace f in newSelectedFaces)
            {
                faceselection.Add(f.UniqueId);
            }
            r.NewSelection = faceselection;
            return r;
        }

        /// <summary>
        /// undo the push faces execution change (documented on ancestor)
        /// </summary>
        /// <param name="change">undo type</param>
        /// <returns>a flags of operation types</returns>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // The null-forgiving operator assumes ExecuteInternal reached the thicken step. The
            // thicken is undone on the current control mesh, then tweak table edits are reverted.
            m_thicken!.Undo(SubDExec.ControlMesh);
            UndoTweakTableEdits();
            return GeomOperationTypes.Geometry | GeomOperationTypes.Geometry;
        }
        /// <summary>
        /// command name
        /// </summary>
        /// <returns>command name</returns>
        public override string GetName()
        {
            // Differs from the "Push Faces" name returned by GetTypeName.
            return "Thicken";
        }

    }
}
