/*
 * Applies or removes a subdivision attribute on the current selection. An edge selection uses its
 * selected edges. A face selection uses the edges around it plus their radial partners. A vertex
 * selection gets a vertex crease-strength attribute instead. A zero style or zero crease strength
 * means remove rather than set. Each run stores the operation it performed in a persisted
 * property, and undo reverses whichever are set. Consecutive commands can merge by exchanging
 * those stored operations.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

[Serializable]
[PersistedContract("psiw.subcommands.setedgeattributecmd", 1)]
public class SetEdgeAttributeCmd(SubDExecutive executive) : SubDCommand(executive)
{
    #region Properties
    /// <summary>
    /// Template for what is applied. Each application builds a new EdgeSubDAttr from it, so the
    /// operation gets its own instance.
    /// </summary>
    [field: PersistedField(1)]
    public EdgeSubDAttr EdgeAttribute { get; set; } = new EdgeSubDAttr();
    
    /// <summary>
    /// Each execution path assigns exactly one of these four operations; the others stay as they
    /// were.
    /// </summary>
    [field: PersistedField(2)]
    private IwSetEdgesAttributePMO SetEdgeAttributePMO{ get; set; }
    
    [field: PersistedField(3)]
    private IwRemoveEdgesAttributePMO RemoveEdgesAttributePMO { get; set; }
    
    [field: PersistedField(4)]
    private IwSetVerticesAttributePMO SetVertexAttributePMO{ get; set; }
    
    [field: PersistedField(5)]
    private IwRemoveVerticesAttributePMO RemoveVertexAttributePMO { get; set; }
    #endregion // Properties
    
    #region SubDCommand Overrides
    /// <summary>
    /// Runs once because of IsDisposed, and disposes the template attribute and every stored
    /// operation.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing)
            {
                EdgeAttribute?.Dispose();
                SetEdgeAttributePMO?.Dispose();
                RemoveEdgesAttributePMO?.Dispose();
                SetVertexAttributePMO?.Dispose();
                RemoveVertexAttributePMO?.Dispose();
            }
            
            base.Dispose(disposing);
        }
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        IwTArray<IwPolyEdge> polyEdges = null;
        // The runtime type of the selection decides which elements are changed.
        if (SubDExec.CurrentSelection is PolyEdgeSelection edgeSelection)
        {
            polyEdges = edgeSelection.GetSelectedEdges();
        }
        else if (SubDExec.CurrentSelection is PolyFaceSelection faceSelection)
        {
            polyEdges = new IwTArray<IwPolyEdge>();
            // Only the boundary of a face selection is touched; adding each radial partner covers
            // both half-edges of a boundary edge.
            var surroundingSelectionEdges = faceSelection.GetEdgesSurroundingSelection();
            foreach (var polyEdge in surroundingSelectionEdges)
            {
                polyEdges.Add(polyEdge);
                if (polyEdge.Radial != null)
                    polyEdges.Add(polyEdge.Radial);
            }
        }
        else if (SubDExec.CurrentSelection is PolyVertexSelection vertexSelection)
        {
            var vertices = vertexSelection.GetPolyVertices();
            // For vertices, only the crease strength carries over into VertexSubDAttr; the edge
            // style is used only to choose between set and remove.
            if (EdgeAttribute.Style == 0 || EdgeAttribute.CreaseStrength == 0)
            {
                RemoveVertexAttributePMO = new IwRemoveVerticesAttributePMO(vertices, (int)IwPolyAttributeIDs.VertexSubD);
                RemoveVertexAttributePMO.ExecuteCommand(SubDExec.ControlMesh);
                
                // not worth adding additional code to remove edge attributes if this vertex is something that should be crease but
                // that is clearly a user defined case
            }
            else
            {
                var vertexSubDAttr = new VertexSubDAttr
                {
                    CreaseStrength = EdgeAttribute.CreaseStrength
                };
                SetVertexAttributePMO = new IwSetVerticesAttributePMO(vertices, vertexSubDAttr);
                SetVertexAttributePMO.ExecuteCommand(SubDExec.ControlMesh);
            }
            
            // Returns early, so the edge code below never runs for a vertex selection. The flags
            // collapse to Geometry | Topology.
            return new GeomCommandExecutionResult(GeomOperationTypes.Geometry |
                                                  GeomOperationTypes.Topology |
                                                  GeomOperationTypes.Geometry |
                                                  GeomOperationTypes.Topology |
                                                  GeomOperationTypes.Topology);
        }

        if (EdgeAttribute.Style == 0 || EdgeAttribute.CreaseStrength == 0)
        {
            // Removes attributes whose ID matches the template's AttributeId from the chosen
            // edges.
            RemoveEdgesAttributePMO = new IwRemoveEdgesAttributePMO(polyEdges, EdgeAttribute.AttributeId);
            RemoveEdgesAttributePMO.ExecuteCommand(SubDExec.ControlMesh);
        }
        else
        {
            var edgeAttr = new EdgeSubDAttr(EdgeAttribute);
            SetEdgeAttributePMO = new IwSetEdgesAttributePMO(polyEdges, edgeAttr);
            SetEdgeAttributePMO.ExecuteCommand(SubDExec.ControlMesh);
        }
        
        return new GeomCommandExecutionResult(GeomOperationTypes.Geometry |
                                              GeomOperationTypes.Topology |
                                              GeomOperationTypes.Geometry |
                                              GeomOperationTypes.Topology |
                                              GeomOperationTypes.Topology);
    }

    /// <summary>
    /// Every non-null operation is undone. After a merge these are the ones taken over from the
    /// previous command.
    /// </summary>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
        SetEdgeAttributePMO?.Undo(SubDExec.ControlMesh);
        RemoveEdgesAttributePMO?.Undo(SubDExec.ControlMesh);
        SetVertexAttributePMO?.Undo(SubDExec.ControlMesh);
        RemoveVertexAttributePMO?.Undo(SubDExec.ControlMesh);

        return GeomOperationTypes.Geometry | GeomOperationTypes.Topology |
               GeomOperationTypes.Geometry;
    }
    
    public override bool IsGeometricOnly => true;

    /// <summary>
    /// Merging needs the same runtime type, the exact class name, the same attribute ID, and crease
    /// strengths that are both zero or both non-zero. Strength 2 after strength 3 merges; 0 after 3
    /// does not. Style is not compared.
    /// </summary>
    public override bool CanMergeWithPreviousCommand(AbstractSubObjectCommand previousCmd)
    {
        if (previousCmd.GetType() != GetType())
        {
            return false;
        }
        // Rejects every subclass, even when both commands are the same subclass.
        if (GetType().Name != "SetEdgeAttributeCmd")
        {
            return false;
        }

        // The type check above means this cast yields a SetEdgeAttributeCmd here.
        var setEdgeAttributeCmd = previousCmd as SetEdgeAttributeCmd;
        if (EdgeAttribute.AttributeId != setEdgeAttributeCmd.EdgeAttribute.AttributeId)
        {
            return false;
        }

        // if one command is setting this to be crease but the other is not, do not merge
        // this would be a bug if you could define a crease style different than 0 and also have crease strength 0
        if (EdgeAttribute.CreaseStrength == 0 && setEdgeAttributeCmd.EdgeAttribute.CreaseStrength != 0)
        {
            return false;
        }
        if (EdgeAttribute.CreaseStrength != 0 && setEdgeAttributeCmd.EdgeAttribute.CreaseStrength == 0)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Swaps each of the four operation properties, so this command holds the previous command's
    /// operations and the previous command holds this one's.
    /// </summary>
    public override void MergePreviousCommandIntoThisCommand(AbstractSubObjectCommand previousCmd)
    {
        SetEdgeAttributeCmd edgeAttributeCmd = previousCmd as SetEdgeAttributeCmd;
        if (edgeAttributeCmd == null)
        {
            IwAssert.Fails();
        }
        (SetEdgeAttributePMO, edgeAttributeCmd.SetEdgeAttributePMO) = 
            (edgeAttributeCmd.SetEdgeAttributePMO, SetEdgeAttributePMO);
        (RemoveEdgesAttributePMO, edgeAttributeCmd.RemoveEdgesAttributePMO) = 
            (edgeAttributeCmd.RemoveEdgesAttributePMO, RemoveEdgesAttributePMO);
        (SetVertexAttributePMO, edgeAttributeCmd.SetVertexAttributePMO) = 
            (edgeAttributeCmd.SetVertexAttributePMO, SetVertexAttributePMO);
        (RemoveVertexAttributePMO, edgeAttributeCmd.RemoveVertexAttributePMO) = 
            (edgeAttributeCmd.RemoveVertexAttributePMO, RemoveVertexAttributePMO);
    }

    public override string GetName() => "Change Weighting";
    #endregion // SubDCommand Overrides
}
