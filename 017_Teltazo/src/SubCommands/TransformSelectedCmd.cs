/*
 * Builds an undoable sub-object command that moves, rotates or scales the selected vertices, edges
 * or faces of a subdivision control mesh, plus two small serializable types for points joined by
 * curve segments. ComputeVertexMoveForSubD turns the persisted Scale and placement values and the
 * live selection into a map of per-vertex move vectors. ExecuteInternal hands that map to an
 * IwMoveVerticesPMO, and UndoInternal and UpdateInPlace later work through that same operation
 * object. UpdateInPlace reverts the earlier movement, recomputes the map from the current property
 * values and applies it again, so interactive edits replace the previous motion instead of
 * stacking on it. After every apply, vertices are snapped when the executive uses reference
 * geometry, symmetry or a constraint Brep.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

/// <summary>
/// The contract id and version, together with the PersistedField indexes 1 to 10 below (each used
/// once), identify the serialized form of the command.
/// </summary>
[Serializable]
[PersistedContract("psiw.subcommands.transformselectedcmd", 1)]  
public class TransformSelectedCmd : InteractiveSubDCommand
{
    [field: PersistedField(1)]
    public bool SoftSelectionEnabled { get; set; }
    [field: PersistedField(2)]
    public double SoftSelectionRings { get; set; }
    
    /// <summary>
    /// NodeTransformWithScale, Transform, InstanceOrMirrorTransform, and Scale
    /// were added to correct an issue with move vectors not matching faces.
    /// They are used in the ComputeVertexMoveForSubD method to derive the
    /// transforms between control mesh positions and actual Subd positions,
    /// which arise because of mirroring and instancing. It's cheaper to
    /// apply the transforms to the control mesh vertices before subdividing.
    /// </summary>
    [field: PersistedField(3)]
    public IwAxis2Placement NodeTransformWithScale { get; set; }
    /// <summary>
    /// Vertex selections and linear moves use this placement as given, but edge and face scaling
    /// keep only its X and Y axes and re-centre them on each group.
    /// </summary>
    [field: PersistedField(4)]
    public IwAxis2Placement Transform { get; set; }
    [field: PersistedField(5)]
    public IwAxis2Placement InstanceOrMirrorTransform { get; set; }
    /// <summary>
    /// A zero-length Scale counts as no scale at all: it fails both scale tests in
    /// ComputeVertexMoveForSubD, and merging is allowed only when both commands have zero-length
    /// scales.
    /// </summary>
    [field: PersistedField(6)]
    public IwVector3d Scale { get; set; }
    [field: PersistedField(7)]
    public bool ConstrainedMove { get; set; } = false;
    /// <summary>
    /// Passed unchanged to the IwMoveVerticesPMO constructor in ExecuteInternal.
    /// </summary>
    [field: PersistedField(8)]
    public bool ScaleByGroups { get; set; } = false;
    /// <summary>
    /// Null until ExecuteInternal runs, which is why UndoInternal and UpdateInPlace check for null
    /// before using it.
    /// </summary>
    [field: PersistedField(9)]
    protected IwMoveVerticesPMO MoveOperation { get; set; }
    /// <summary>
    /// To enable scaling with a value of 1.
    /// </summary>
    [field: PersistedField(10)]
    public bool HaveScale { get; set; } = false;

    public TransformSelectedCmd(AbstractExecutive executive) : base(executive)
    {
        
    }
    
    /// <summary>
    /// The IsDisposed guard keeps a second call from disposing MoveOperation or calling
    /// base.Dispose again. The move operation is released only on the explicit (disposing) path.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing)
            {
                if (MoveOperation!=null)
                {
                    MoveOperation.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
          
	/// <summary>
	/// ComputeVertexMoveForSubD() computes the movement of each control mesh vertex.
	/// 
	/// When scaling an edge or face selection, the selection is split into groups
	/// (adjacent groups if ScaleByGroups, otherwise a single group). Each group is
	/// scaled about its own selection center, and the vertex moves of the groups are
	/// combined with IwPolyModelerFunctions.CombineVertexMoves.
	/// 
	/// Otherwise the moves come from IwPolyModelerFunctions.ComputeWeightedVertexMovementsFromScale
	/// or IwPolyModelerFunctions.ComputeWeightedVertexMovementsFromTransform.
	/// </summary>
    private Dictionary<IwPolyEdge, IwVector3d> ComputeVertexMoveForSubD()
    {
	    /*
         * Used to determine the use of scale response management calculations needed.
	     */
	    bool haveScale = false;
	    if (Scale.Length() > 0)
	    {
		    // Worked example: Scale (2,1,1) sets haveScale, while Scale (1,1,1) or (0,0,0) leaves
		    // it false unless HaveScale is set.
		    if (Math.Abs(Scale.x - 1) > 1e-12 ||
		        Math.Abs(Scale.y - 1) > 1e-12 ||
		        Math.Abs(Scale.z - 1) > 1e-12)
		    {
			    haveScale = true;
		    }
	    }

	    /*
	     * This activates scaling for the command, not the linear transform scaling
	     * calculations.
	     */
	    if (this.HaveScale)
	    {
		    haveScale = true;
	    }
	    
	    Dictionary<IwPolyEdge, IwVector3d> verticesToMove = null;
	    // Vertex selections never take the grouped path and fall to the else branch, where only
	    // Scale decides. With HaveScale set and Scale (1,1,1), a vertex selection still gets a
	    // linear move.
	    if (haveScale == true && (SubDExec.CurrentSelection as PolyVertexSelection) == null)
	    {
		    // Both casts refer to the live CurrentSelection object, so clearing and refilling them
		    // changes the executive's selection itself.
		    PolyFaceSelection pfs = SubDExec.CurrentSelection as PolyFaceSelection;
		    PolyEdgeSelection pes = SubDExec.CurrentSelection as PolyEdgeSelection;
		    IwTArray<Dictionary<IwPolyEdge, IwVector3d>> vertexMoveDicts = new IwTArray<Dictionary<IwPolyEdge, IwVector3d>>();			    
		    if (pes != null)
		    {
			    IwTArray<IwPolyEdge> selectedEdges = pes.GetSelectedEdges(false);
			    IwTGroups<IwPolyEdge> edgeGroups = null;
			    if (ScaleByGroups)
			    {
				    edgeGroups = IwPolyModelerFunctions.GetAdjacentEdgeGroups(selectedEdges,
					    IwPolyEdgeGroupingType.VertexAdjacencyByTypeGrouping);
			    }
			    else
			    {
				    // Without ScaleByGroups exactly one group is created, even for an empty edge
				    // list, so exactly one move map comes out of the loop.
				    edgeGroups = new IwTGroups<IwPolyEdge>();
				    edgeGroups.NewGroup();
				    foreach (var selectedEdge in selectedEdges)
				    {
					    edgeGroups.AddObjectToCurrentGroup(selectedEdge);
				    }
			    }
			    for (int i = 0; i < edgeGroups.Size; i++)
			    {
				    IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
				    edgeGroups.GetObjectsInGroup(i, edges);
				    // Loading only this group into the live selection makes GetSelectionCenter and
				    // the GetWeightedPolyVertices call on CurrentSelection see just the group's
				    // edges.
				    pes.Clear();
				    foreach (var edge in edges)
				    {
					    pes.Add(edge);
				    }
				    // numSelecteds and bbDimensions are not used; only the centre feeds the pivot.
				    IwVector3d selCenter = pes.GetSelectionCenter(this.NodeTransformWithScale, out int numSelecteds, out IwVector3d bbDimensions);
				    IwTArray<WeightedPolyVertex> weightedVertices = this.SubDExec.CurrentSelection.GetWeightedPolyVertices();
				    IwAxis2Placement transformAtCenter = new IwAxis2Placement(false);
				    // The pivot sits at the group's own centre, so two separate groups each grow
				    // in place instead of spreading apart about one shared point.
				    transformAtCenter.SetCanonical(selCenter, this.Transform.XAxis, this.Transform.YAxis);
				    Dictionary<IwPolyEdge, IwVector3d> scaledVertexMoveDict = IwPolyModelerFunctions.ComputeWeightedVertexMovementsFromScale(weightedVertices, this.Scale,
					    transformAtCenter, this.InstanceOrMirrorTransform, this.NodeTransformWithScale);
				    vertexMoveDicts.Add(scaledVertexMoveDict);
			    }
			    // Puts the user's full edge selection back after the per-group loop left only the
			    // last group selected.
			    pes.Clear();
			    foreach (var selectedEdge in selectedEdges)
			    {
				    pes.Add(selectedEdge);
			    }
		    }
		    if (pfs != null)
		    {
			    IwTArray<IwPolyFace> selectedFaces = pfs.GetSelectedFaces();
			    IwTGroups<IwPolyFace> faceGroups = new IwTGroups<IwPolyFace>();
                
			    if (ScaleByGroups)
			    {
				    IwPolyModelerFunctions.GetAdjacentFaceGroups(selectedFaces, IwPolyFaceGroupingType.EdgeGrouping, faceGroups);
			    }
			    else
			    {
				    // As with edges, a single group holds every selected face when ScaleByGroups
				    // is off.
				    faceGroups.NewGroup();
				    foreach (var selectedFace in selectedFaces)
				    {
					    faceGroups.AddObjectToCurrentGroup(selectedFace);
				    }
			    }
			    for (int i = 0; i < faceGroups.Size; i++)
			    {
				    IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
				    faceGroups.GetObjectsInGroup(i, faces);
				    pfs.Clear();
				    foreach (var face in faces)
				    {
					    pfs.Add(face);
				    }
				    IwVector3d selCenter = pfs.GetSelectionCenter(this.NodeTransformWithScale, out int numSelecteds, out IwVector3d bbDimensions);
				    IwTArray<WeightedPolyVertex> weightedVertices = this.SubDExec.CurrentSelection.GetWeightedPolyVertices();
				    IwAxis2Placement transformAtCenter = new IwAxis2Placement(false);
				    transformAtCenter.SetCanonical(selCenter, this.Transform.XAxis, this.Transform.YAxis);
				    // Faces pass InstanceOrMirrorTransform just as edges do,
				    // so the two selection kinds scale with the same mirror handling.
				    Dictionary<IwPolyEdge, IwVector3d> scaledVertexMoveDict = IwPolyModelerFunctions.ComputeWeightedVertexMovementsFromScale(weightedVertices, this.Scale,
					    transformAtCenter, this.InstanceOrMirrorTransform, this.NodeTransformWithScale);
				    vertexMoveDicts.Add(scaledVertexMoveDict);
			    }
			    // Restores the full face selection that the per-group loop replaced.
			    pfs.Clear();
			    foreach (var selectedFace in selectedFaces)
			    {
				    pfs.Add(selectedFace);
			    }
		    }
		    // A single per-group map is used directly and several are merged. An empty list, for
		    // example from a selection that is neither vertex, edge nor face, hits the assertion
		    // and leaves the result null.
		    if (vertexMoveDicts.Size > 0)
		    {
			    if (vertexMoveDicts.Size == 1)
			    {
				    verticesToMove = vertexMoveDicts[0];
			    }
			    else
			    {
				    verticesToMove = IwPolyModelerFunctions.CombineVertexMoves(vertexMoveDicts);
			    }
		    }
		    else
		    {
			    IwAssert.Fails();
		    }
	    }
	    else
	    { 
		    //for scaling
		    IwTArray<WeightedPolyVertex> vertices = this.SubDExec.CurrentSelection.GetWeightedPolyVertices();
		    if (this.Scale.Length() > 0)
		    {
			    // This test is exact, unlike the 1e-12 tolerance above, so a component such as 1 +
			    // 1e-13 still takes the scale path here. Scale exactly (1,1,1) falls through to
			    // the linear transform.
			    if (this.Scale.x != 1 || this.Scale.y != 1 || this.Scale.z != 1)
			    {
				    verticesToMove = IwPolyModelerFunctions.ComputeWeightedVertexMovementsFromScale(vertices,
					    this.Scale, this.Transform, this.InstanceOrMirrorTransform, this.NodeTransformWithScale);
				    return verticesToMove;
			    }
		    }
		    //Linear
		    verticesToMove = IwPolyModelerFunctions.ComputeWeightedVertexMovementsFromTransform(vertices, this.Transform,
			    this.InstanceOrMirrorTransform, this.NodeTransformWithScale);
	    }
	
        return verticesToMove;
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
	    if (this.SubDExec != null)
	    {
		    // The same map is later passed to the snap call, so snapping works on exactly the
		    // vertices that were moved.
		    var vertexmoves = ComputeVertexMoveForSubD();
		    this.MoveOperation = new IwMoveVerticesPMO(vertexmoves, this.ConstrainedMove);		

		    this.MoveOperation.ExecuteCommand(this.SubDExec.ControlMesh);
		    // Snapping runs after the move, so it adjusts positions that already include the
		    // transform.
		    if (this.SubDExec.IsConstrainedToReferenceGeometry || this.SubDExec.UsingSymmetry || this.SubDExec.ConstraintBrep != null)
		    {
			    this.SubDExec.SnapVerticesToReferenceOrSymmetryPlane(vertexmoves);
		    }
	    }
	    
	    // Geometry is invalidated even when SubDExec is null and nothing moved.
	    this.AbsExec.Invalidate(ValidationTypes.Geometry);
        return new GeomCommandExecutionResult(GeomOperationTypes.Topology | GeomOperationTypes.Topology | GeomOperationTypes.Topology);
    }

    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
	    // Undo is skipped if the command never executed and so never created a move operation.
	    if (this.MoveOperation != null)
	    {
		    this.MoveOperation.Undo(this.SubDExec.ControlMesh);
	    }
	    return GeomOperationTypes.Topology | GeomOperationTypes.Topology | GeomOperationTypes.Topology;
    }
	
    protected override GeomOperationTypes UpdateInPlace()
    {
	    if (this.MoveOperation != null)
	    {
		    // Restores the pre-move positions first, so the recomputed moves replace the old ones
		    // instead of adding to them.
		    this.MoveOperation.UndoVertexMovement(this.SubDExec.ControlMesh);
		    var vertexmoves = ComputeVertexMoveForSubD();
		    // The new map is stored in the existing operation object, so the same MoveOperation
		    // stays in use for a later UndoInternal.
		    this.MoveOperation.m_vertexMovements = vertexmoves;
		    this.MoveOperation.Update(this.SubDExec.ControlMesh);
		    if (this.SubDExec.IsConstrainedToReferenceGeometry || this.SubDExec.UsingSymmetry || this.SubDExec.ConstraintBrep != null)
		    {
			    this.SubDExec.SnapVerticesToReferenceOrSymmetryPlane(vertexmoves);
		    }
	    }
	    return GeomOperationTypes.Topology | GeomOperationTypes.Topology | GeomOperationTypes.Topology;
    }

    public override string GetName()
    {
        return "Transform Selected";
    }

    public override bool IsGeometricOnly
    { 
        get { return true; }
    }
    
    protected override bool CanUpdateInPlace()
    {
        return true;
    }

	/// <summary>
	/// To combine consecutive transforms, this is the activation point.
	/// </summary>
    public override bool CanMergeWithPreviousCommand(AbstractSubObjectCommand previousCmd)
    {
	    if (previousCmd.GetType() != this.GetType() )
	    {
		    return false;
	    }
	    // This name check rejects derived classes, whose runtime type name differs even when both
	    // commands share that type.
	    if (this.GetType().Name != "TransformSelectedCmd" )
	    {
		    return false;
	    }
	    var transformCmd = previousCmd as TransformSelectedCmd;
	    // Whenever either command has a non-zero-length Scale, the method returns false.
	    if (transformCmd.Scale.Length() > 0)
	    {
		    if (Scale.Length() > 0)
		    {
			    if (transformCmd.Transform.Origin.DistanceBetween(this.Transform.Origin) < 1e-12 && 
			        transformCmd.Transform.ZAxis.DistanceBetween(this.Transform.ZAxis) < 1e-12 && 
			        transformCmd.Transform.XAxis.DistanceBetween(this.Transform.XAxis) < 1e-12)
			    {
				    return false;  // then you should not be able to combine the scales
			    }
			    return false;
		    }
	    }

	    if (transformCmd.Scale.Length() > 0 || Scale.Length() > 0)
		    return false;
	    
	    // Example: previous and current Scale both (0,0,0) allow a merge; a current Scale of
	    // (2,2,2) does not.
	    return true;
    }

    /// <summary>
    /// To combine consecutive transforms, this is activation point second.
    /// </summary>
    public override void MergePreviousCommandIntoThisCommand(AbstractSubObjectCommand previousCmd)
    {
	    // A previous command of another type trips the assertion.
	    var previousMoveCmd = previousCmd as TransformSelectedCmd;
	    if (previousMoveCmd == null)
	    {
		    IwAssert.Fails();
	    }
	    
	    // Scaling does not combine well at all, not even a little...
	    if (this.Scale.Length() > 0)
	    {
		    // When both commands carry a scale, only the scales are multiplied together, and the
		    // early return leaves Transform and MoveOperation untouched.
		    if (previousMoveCmd.Scale.Length() > 0)
		    {
			    this.Scale = this.Scale.Multiply(previousMoveCmd.Scale);
			    return;
		    }
	    }

	    // the previous Transient transform must preceed this transform
	    IwAxis2Placement concatenatedTransformFirstThenThis = previousMoveCmd.Transform.TransformAxis2Placement(this.Transform);
	    
	    // Because ComputeVertexMoveForSubD reads Transform, a later UpdateInPlace recomputes moves
	    // for the combined motion of both commands.
	    this.Transform = concatenatedTransformFirstThenThis;

	    if (MoveOperation != null)
	    {
		    // This requires ExecuteInternal to have created MoveOperation. The undo data is then
		    // paired with the previous command's operation.
		    this.MoveOperation.SwapMoveUndo(previousMoveCmd.MoveOperation);
	    }
	    else
	    {
		    IwAssert.Fails();
	    }
    }
}

[Serializable]
public class IwTransientPoint
{
	public bool isDone = false;	
	public IwVector3d point;
    /// <summary>
    /// Starts as an empty array from the constructor, never null.
    /// </summary>
    public IwTArray<IwCurveSegment> adjCurveSegments { get; set; }
	/// <summary>
	/// Excluded from serialization, so after deserialization vert is null until it is set again.
	/// </summary>
	[NonSerialized]
	public IwPolyVertex vert;
	    
	public IwTransientPoint(IwVector3d thisPoint)
	{
		adjCurveSegments = new IwTArray<IwCurveSegment>();
		point = thisPoint;
	}

	public void Draw()
	{
		point.Draw();
	}
}

[Serializable]
public class IwCurveSegment
{
    public IwCurveSegment(IwTransientPoint p1, IwTransientPoint p2)
	{
		stPoint = p1;
        edPoint = p2;
	}
    
    
    public bool isDone = false;
	
	public IwBSplineCurve bSCurve;
    public IwTransientPoint stPoint;
    public IwTransientPoint edPoint;

    /// <summary>
    /// Backing count for timesVisited; the setter below ties isDone to it.
    /// </summary>
    private int m_timesVisited = 0;
    public int timesVisited
    {
        get => m_timesVisited;
        set
        {
            m_timesVisited = value;
            // Only a write of exactly 2 sets isDone (counting 0, 1, 2 reaches it; jumping straight
            // to 3 does not), and no write clears it again.
            if (m_timesVisited == 2)
            {
                isDone = true;
            }
        }
    }

    public IwTransientPoint GetStartPoint()
	{
		return stPoint;
	}

	public IwTransientPoint GetEndPoint()
	{
		return edPoint;
	}

	public void Draw()
	{
		// Both end points must be non-null. Only the start point is drawn as a point marker.
		Gfx.DrawLine(GetStartPoint().point, GetEndPoint().point);
		Gfx.DrawPoint(GetStartPoint().point);
	}
}
