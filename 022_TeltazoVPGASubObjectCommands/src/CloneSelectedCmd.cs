/*
 * Clones the selected faces, edges or vertices of the control mesh, moves the clones by the
 * command's Transform, and returns a selection of the new elements. ExecuteInternal picks a branch
 * by the runtime type of SubDExec.CurrentSelection. Each branch computes vertex movements from
 * Transform, builds the matching clone operation, runs it on SubDExec.ControlMesh and snaps the
 * moved vertices. The operation it builds is kept in its own property and in the inherited
 * MoveOperation, so UndoInternal can reverse it on the same mesh and Dispose can release it.
 * SetupTweakUndo runs before any branch, and UndoTweakTableEdits runs after the operations are
 * undone, so tweak-table edits are paired with the clone.
 */
namespace Teltazo.VPGASubObjectCommands { 
using System;
using System.Collections.Generic;

using SolidsSharp.Core;
using SolidsSharp.Polygon;

using VPGAGraphManager;

using GlobalLibrary;

[Serializable]
public class CloneSelectedCmd : TransformSelectedCmd
{
	#region Fields And AutoProperties

	/// <summary>
	/// Each of these three operation properties stays null until its branch of ExecuteInternal
	/// runs; UndoInternal and Dispose skip the null ones.
	/// </summary>
	protected IwCloneFacesPMO CloneFacesOperation { get; set; }
	protected IwCloneEdgesPMO CloneEdgesOperation { get; set; }
	protected IwCloneVerticesPMO CloneVerticesOperation { get; set; }

    #endregion Fields And AutoProperties

    #region Constructors

	public CloneSelectedCmd(
    SubDExecutive executive)
    : base(executive)
    {}

    #endregion Constructors

    #region Dispose

	/// <summary>
	/// The inherited disposed flag makes this run once; the operations are released only on an
	/// explicit dispose, while the base implementation is called in both cases.
	/// </summary>
	protected override void Dispose(bool disposing)
    {
        if (!this.disposed)
        {
            if (disposing)
            {
                //dispose managed resources
                if (CloneFacesOperation != null)
                {
                    CloneFacesOperation.Dispose();
                }

                if (CloneEdgesOperation != null)
                {
                    CloneEdgesOperation.Dispose();
                }

                if (CloneVerticesOperation != null)
                {
                    CloneVerticesOperation.Dispose();
                }
            }

            //call base class implementation
            base.Dispose(disposing);
        }
    }

	#endregion Dispose
	
	#region Implementation of Abstract AbstractSubObjectCommand
	
	protected override GeomCommandExecutionResult ExecuteInternal()
    {
        // One result object serves all branches, and each branch that runs sets its own
        // NewSelection on it.
        GeomCommandExecutionResult gcer = new GeomCommandExecutionResult(GeomOperationTypes.All);

        // Recorded before the mesh changes so that UndoTweakTableEdits in UndoInternal has edits
        // to roll back.
        SetupTweakUndo<IwPolyFace>();

        PolyFaceSelection faceSel = SubDExec.CurrentSelection as PolyFaceSelection;
        if (faceSel != null)
        {
            // The movements are keyed by edge and are computed from every vertex of the current
            // selection, not from the face list gathered below.
            Dictionary<IwPolyEdge, IwVector3d> vertexMovements = 
                IwPolyModelerFunctions.ComputeVertexMovementsFromTransform(
                SubDExec.CurrentSelection.GetPolyVertices(), Transform);

            IwTArray<IwPolyFace> selFaces = faceSel.GetSelectedFaces();
            IwTGroups<IwPolyFace> faceGroups = new IwTGroups<IwPolyFace>();
            IwPolyModelerFunctions.GetAdjacentFaceGroups(selFaces, IwPolyFaceGroupingType.EdgeGrouping, 
                faceGroups);

            CloneFacesOperation = new IwCloneFacesPMO(faceGroups, false, vertexMovements);
            // Recording the clone as the inherited MoveOperation lets code that works on that
            // property act on this operation.
            MoveOperation = CloneFacesOperation;

            CloneFacesOperation.ExecuteCommand(SubDExec.ControlMesh);

            if (SubDExec.LevelOfDetailTweaker != null)
            {
                // m_forwardPointers is read after ExecuteCommand, so the level-of-detail tweaks
                // are copied onto the elements the clone has just created.
                SubDExec.LevelOfDetailTweaker.CopyTweaks(
                    SubDExec.ControlMesh, CloneFacesOperation.m_forwardPointers);
            }

            // Snapping uses the operation's own m_vertexMovements, read after execution, rather
            // than the local dictionary passed to its constructor.
            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(CloneFacesOperation.m_vertexMovements);

            // Example: if the clone created faces with ids 7 and 8, NewSelection holds exactly 7
            // and 8, so the clones rather than the originals are selected afterwards.
            gcer.NewSelection = new PolyFaceSelection(SubDExec, 0);
            foreach (IwPolyFace face in CloneFacesOperation.m_newFaces)
            {
                gcer.NewSelection.Add(face.UniqueId);
            }
        }

        PolyEdgeSelection edgeSel = SubDExec.CurrentSelection as PolyEdgeSelection;
        if (edgeSel != null)
        {
            Dictionary<IwPolyEdge, IwVector3d> vertexMovements = IwPolyModelerFunctions.ComputeVertexMovementsFromTransform(
                SubDExec.CurrentSelection.GetPolyVertices(), Transform);

            IwTArray<IwPolyEdge> edgesSelected = edgeSel.GetUniqueEdges();

            CloneEdgesOperation = new IwCloneEdgesPMO(edgesSelected, vertexMovements);
            MoveOperation = CloneEdgesOperation;

            CloneEdgesOperation.ExecuteCommand(SubDExec.ControlMesh);

            // Only when reference geometry exists and the executive is constrained to it, the
            // start vertex of each edge key in the movement map is flagged, and this happens
            // before snapping.
            if ((SubDExec.ReferenceGeometry != null) && SubDExec.IsConstrainedToReferenceGeometry)
            {
                // Constain the adjacent vertices movements to the reference surface
                foreach (KeyValuePair<IwPolyEdge, IwVector3d> pair in CloneEdgesOperation.m_vertexMovements)
                {
                    pair.Key.StartVertex.IsConstrainedToReference = true;
                }
            }

            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(CloneEdgesOperation.m_vertexMovements);

            gcer.NewSelection = new PolyEdgeSelection(SubDExec, 0);
            foreach (IwPolyEdge edge in CloneEdgesOperation.m_newEdges)
            {
                gcer.NewSelection.Add(edge.UniqueId);
            }
        }

        PolyVertexSelection vertSel = SubDExec.CurrentSelection as PolyVertexSelection;
        if (vertSel != null)
        {
            IwTArray<IwPolyVertex> selVertices = SubDExec.CurrentSelection.GetPolyVertices();

            Dictionary<IwPolyEdge, IwVector3d> vertexMovements= 
                IwPolyModelerFunctions.ComputeVertexMovementsFromTransform(selVertices, Transform);

            CloneVerticesOperation = new IwCloneVerticesPMO(selVertices, vertexMovements);
            MoveOperation = CloneVerticesOperation;

            CloneVerticesOperation.ExecuteCommand(SubDExec.ControlMesh);

            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(CloneVerticesOperation.m_vertexMovements);

            gcer.NewSelection = new PolyVertexSelection(SubDExec, 0);
            foreach (IwPolyVertex vertex in CloneVerticesOperation.m_newVertices)
            {
                gcer.NewSelection.Add(vertex.UniqueId);
            }
        }
        
        AbsExec.Invalidate(ValidationTypes.Graphics);

        return gcer;
    }

    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
        // Each non-null operation is undone on the current control mesh first; the tweak-table
        // edits recorded by SetupTweakUndo are rolled back after them.
        if (CloneFacesOperation != null)
        {
            CloneFacesOperation.Undo(SubDExec.ControlMesh);
        }

        if (CloneEdgesOperation != null)
        {
            CloneEdgesOperation.Undo(SubDExec.ControlMesh);
        }

        if (CloneVerticesOperation != null)
        {
            CloneVerticesOperation.Undo(SubDExec.ControlMesh);
        }

        UndoTweakTableEdits();

        return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
    }

    public override bool IsGeometricOnly
    {
        get
        {
            return true;
        }
    }

    protected override bool CanUpdateInPlace()
    {
        return true;
    }
    
    #endregion Implementation of Abstract AbstractSubObjectCommand

    #region IAbstractCommand Implementation

    /// <summary>
    /// Only the executive and Transform carry over; the copy's operation properties stay null until
    /// it is executed.
    /// </summary>
    public override AbstractSubObjectCommand Copy()
    {
        return new CloneSelectedCmd(SubDExec)
        {
            Transform = this.Transform
        };
    }

    /// <summary>
    /// Emits the script header, a Transform assignment followed by the axis placement, then the
    /// footer.
    /// </summary>
    public override void WriteScript(ScriptBuilder sb)
    {
        WriteScriptStart(sb);
        sb.AppendLine("newCommand.Transform = ");
        sb.AppendAxis2Placement(Transform);
        WriteScriptEnd(sb);
    }

    #endregion IAbstractCommand Implementation
}
}
