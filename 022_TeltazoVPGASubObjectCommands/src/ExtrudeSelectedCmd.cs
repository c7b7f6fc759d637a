/*
 * Extrudes the selected faces, edges or vertices of the control mesh by the command's Transform,
 * and can re-run the face extrusion in place when the Transform changes. ExecuteInternal picks a
 * branch by the runtime type of SubDExec.CurrentSelection. Faces are grouped and moved by a
 * split-move-bridge operation. Edges and vertices go through their own extrude operations, which
 * also replace the executive's current selection with the new elements. The face groups are kept
 * in a non-serialized field, so UpdateInPlace can undo the previous vertex movement, recompute it
 * from the new Transform and apply it through MoveOperation.Update.
 */
namespace Teltazo.VPGASubObjectCommands { 
using System;
using System.Collections.Generic;

using SolidsSharp.Core;
using SolidsSharp.Polygon;

using VPGAGraphManager;

using GlobalLibrary;

[Serializable]
public class ExtrudeSelectedCmd : TransformSelectedCmd
{
    #region Fields And AutoProperties
    /// <summary>
    /// Only the operation for the branch that ran is set; the others stay null, which UndoInternal,
    /// UpdateInPlace and Dispose all test for.
    /// </summary>
    protected IwSplitMoveBridgePMO SMBOperation { get; set; }
    protected IwExtrudeEdgesPMO ExtrudeEdgesOperation { get; set; }
    protected IwExtrudeVerticesPMO ExtrudeVerticesOperation { get; set; }
    /// <summary>
    /// Set only by the face branch of ExecuteInternal; being NonSerialized, it is null after
    /// deserialization, and UpdateInPlace then skips its face-group recomputation.
    /// </summary>
    [NonSerialized]
    protected IwTGroups<IwPolyFace> m_faceGroupsNonSer;

    #endregion Fields And AutoProperties

    #region Constructors

	public ExtrudeSelectedCmd(
    SubDExecutive executive)
    : base(executive)
    {}

    #endregion Constructors

    #region Dispose

	/// <summary>
	/// Guarded by the inherited disposed flag, this disposes the non-null operations and the face
	/// groups only on an explicit dispose, then calls the base implementation.
	/// </summary>
	protected override void Dispose(bool disposing)
    {
        if (!this.disposed)
        {
            if (disposing)
            {
                //dispose managed resources
                if (SMBOperation != null)
                {
                    SMBOperation.Dispose();
                }

                if (ExtrudeEdgesOperation != null)
                {
                    ExtrudeEdgesOperation.Dispose();
                }

                if (ExtrudeVerticesOperation != null)
                {
                    ExtrudeVerticesOperation.Dispose();
                }

                if (m_faceGroupsNonSer != null)
                {
                    m_faceGroupsNonSer.Dispose();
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
        PolyFaceSelection faceSel = SubDExec.CurrentSelection as PolyFaceSelection;
        if (faceSel != null)
        {
            IwTArray<IwPolyFace> selFaces = faceSel.GetSelectedFaces();
            m_faceGroupsNonSer = new IwTGroups<IwPolyFace>();
            // The groups are stored in the field rather than a local because UpdateInPlace
            // recomputes the moves from these same groups.
            IwPolyModelerFunctions.GetAdjacentFaceGroups(selFaces, IwPolyFaceGroupingType.EdgeGrouping,
            m_faceGroupsNonSer);

            IwVertexMovementDescription vmd = new IwVertexMovementDescription(IwMovementType.Transformation);
            // Lets the computed moves cross the symmetry plane. UpdateInPlace sets the same
            // flag, so the moves it recomputes match.
            vmd.SymmetryCrossing = true;
            vmd.Transformation = Transform;

            Dictionary<IwPolyEdge, IwVector3d> vertexMovements = new Dictionary<IwPolyEdge, IwVector3d>();
            // Unlike the edge and vertex branches, these moves come from the face groups and the
            // movement description, not from the selection's vertices.
            IwPolyModelerFunctions.ComputeFaceGroupsVertexMoves(m_faceGroupsNonSer, vmd, vertexMovements);

            SMBOperation = new IwSplitMoveBridgePMO(m_faceGroupsNonSer, vertexMovements, true);
            MoveOperation = SMBOperation;

            SMBOperation.ExecuteCommand(SubDExec.ControlMesh);

            // Snapping uses the local dictionary that was handed to the operation.
            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(vertexMovements);
        }

        PolyEdgeSelection edgeSel = SubDExec.CurrentSelection as PolyEdgeSelection;
        if (edgeSel != null)
        {
            GeomCommandExecutionResult gcer = new GeomCommandExecutionResult(GeomOperationTypes.All);

            Dictionary<IwPolyEdge, IwVector3d> vertexMovements = IwPolyModelerFunctions.ComputeVertexMovementsFromTransform(
            SubDExec.CurrentSelection.GetPolyVertices(), Transform);
            IwTArray<IwPolyEdge> edgesSelected = edgeSel.GetUniqueEdges();

            ExtrudeEdgesOperation = new IwExtrudeEdgesPMO(edgesSelected, vertexMovements);
            MoveOperation = ExtrudeEdgesOperation;

            ExtrudeEdgesOperation.ExecuteCommand(SubDExec.ControlMesh);

            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(ExtrudeEdgesOperation.m_vertexMovements);

            // The executive's selection itself is replaced. For example, if extruding two edges
            // yields new edges with ids 4 and 5, exactly 4 and 5 are selected afterwards.
            SubDExec.CurrentSelection = new PolyEdgeSelection(SubDExec, 0);
            foreach (IwPolyEdge edge in ExtrudeEdgesOperation.m_newEdges)
            {
                SubDExec.CurrentSelection.Add(edge.UniqueId);
            }
            gcer.NewSelection = SubDExec.CurrentSelection;
        }

        PolyVertexSelection vertSel = SubDExec.CurrentSelection as PolyVertexSelection;
        if (vertSel != null)
        {
            GeomCommandExecutionResult gcer = new GeomCommandExecutionResult(GeomOperationTypes.All);

            IwTArray<IwPolyVertex> selVertices = SubDExec.CurrentSelection.GetPolyVertices();
            Dictionary<IwPolyEdge, IwVector3d> vertexMovements=  IwPolyModelerFunctions.ComputeVertexMovementsFromTransform(selVertices, Transform);

            ExtrudeVerticesOperation = new IwExtrudeVerticesPMO(selVertices, vertexMovements);
            MoveOperation = ExtrudeVerticesOperation;

            ExtrudeVerticesOperation.ExecuteCommand(SubDExec.ControlMesh);
            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(ExtrudeVerticesOperation.m_vertexMovements);

            // As in the edge branch, the current selection is rebuilt from the new vertices only.
            SubDExec.CurrentSelection = new PolyVertexSelection(SubDExec, 0);
            foreach (IwPolyVertex vertex in ExtrudeVerticesOperation.m_newVertices)
            {
                SubDExec.CurrentSelection.Add(vertex.UniqueId);
            }
            gcer.NewSelection = SubDExec.CurrentSelection;
        }

        // Both the minor shape and the graphics are marked invalid.
        SubDExec.Invalidate(ValidationTypes.MinorShape);
        SubDExec.Invalidate(ValidationTypes.Graphics);

        return new GeomCommandExecutionResult(GeomOperationTypes.All);
    }

    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
        // Each non-null operation is undone on the control mesh before the tweak-table edits are
        // rolled back.
        if (SMBOperation != null)
        {
            SMBOperation.Undo(SubDExec.ControlMesh);
        }

        if (ExtrudeEdgesOperation != null)
        {
            ExtrudeEdgesOperation.Undo(SubDExec.ControlMesh);
        }

        if (ExtrudeVerticesOperation != null)
        {
            ExtrudeVerticesOperation.Undo(SubDExec.ControlMesh);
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

    /// <summary>
    /// In the face case the previous vertex movement is undone first. The moves are then recomputed
    /// from the current Transform, stored in MoveOperation.m_vertexMovements, reapplied by Update,
    /// and snapped.
    /// </summary>
    protected override GeomOperationTypes UpdateInPlace()
    {
        if (m_faceGroupsNonSer != null)
        {
            MoveOperation.UndoVertexMovement(SubDExec.ControlMesh);
        
            //Re-Execute the operation with the updated transform
            IwVertexMovementDescription vmd = new IwVertexMovementDescription(IwMovementType.Transformation);
            // This must match the SymmetryCrossing setting in ExecuteInternal so the recomputed
            // moves are built the same way.
            vmd.SymmetryCrossing = true;
            vmd.Transformation = Transform;
            
            Dictionary<IwPolyEdge, IwVector3d> vertexMovements = 
                new Dictionary<IwPolyEdge, IwVector3d>();
            IwPolyModelerFunctions.ComputeFaceGroupsVertexMoves(m_faceGroupsNonSer, vmd, 
                vertexMovements);

            MoveOperation.m_vertexMovements = vertexMovements;
            MoveOperation.Update(SubDExec.ControlMesh);

            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(vertexMovements);
        }

        // Edge and vertex extrusions have no stored groups and defer to the base-class update.
        if (ExtrudeEdgesOperation != null || ExtrudeVerticesOperation != null)
        {
            return base.UpdateInPlace();
        }

        return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
    }

    #endregion Implementation of Abstract AbstractSubObjectCommand

    #region IAbstractCommand Implementation

    /// <summary>
    /// Only the executive and Transform carry over; the operations and face groups of the copy stay
    /// null until it is executed.
    /// </summary>
    public override AbstractSubObjectCommand Copy()
    {
        return new ExtrudeSelectedCmd(SubDExec)
        {
            Transform = this.Transform
        };
    }

    /// <summary>
    /// Writes the script header, a Transform assignment with its axis placement, then the footer.
    /// </summary>
    public override void WriteScript(ScriptBuilder sb)
    {
        WriteScriptStart(sb);

        sb.AppendLine("newCommand.Transform = ");
        sb.AppendAxis2Placement(Transform);
        WriteScriptEnd(sb);
    }

    #endregion IAbstractCommand Implementation

    #region Name and Image Functionality
    /// <summary>
    /// The display name comes from the CommandLabels resource strings.
    /// </summary>
    public override string GetName()
    {
        return VPGASubObjectCommands.Resources.Strings.CommandLabels.Extrude;
    }
    #endregion
}
}
