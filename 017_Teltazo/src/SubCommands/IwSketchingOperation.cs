using System;
using System.Collections.Generic;
using System.IO;

namespace Teltazo.SubCommands
{
    [Serializable]
    [Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.subcommands.iwsketchingoperation", 1)]
    public abstract class IwSketchingOperation : Teltazo.SolidsSharp.Core.IwAObject
    {
        /// <summary>
        /// Not persisted, so after a reload this list is always empty.
        /// </summary>
        [System.NonSerialized]
        private Teltazo.SolidsSharp.Core.IwTArray<int> m_resultingConstraintIDs = new Teltazo.SolidsSharp.Core.IwTArray<int>();

        public Teltazo.SolidsSharp.Core.IwTArray<int> ResultingConstraintIDs
        {
            get
            {
                return m_resultingConstraintIDs;
            }
        }

        [Teltazo.SolidsSharp.Core.Persistence.PersistedField(1)]
        private Teltazo.SolidsSharp.Core.IwTArray<int> m_edgeIDs = new Teltazo.SolidsSharp.Core.IwTArray<int>();

        public Teltazo.SolidsSharp.Core.IwTArray<int> EdgeIDs
        {
            get
            {
                return m_edgeIDs;
            }
        }

        [Teltazo.SolidsSharp.Core.Persistence.PersistedField(2)]
        private Teltazo.SolidsSharp.Core.IwTArray<int> m_vertIDs = new Teltazo.SolidsSharp.Core.IwTArray<int>();

        public Teltazo.SolidsSharp.Core.IwTArray<int> VertIDs
        {
            get
            {
                return m_vertIDs;
            }
        }

        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedField(3)]
        public bool UndoDisabled { get; set; }

        /// <summary>
        /// Holds a full sketch snapshot from WriteSketchToUndoStream. It stays null until that
        /// runs, and while it is null, UpdateSketchFromUndoStream does nothing.
        /// </summary>
        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedField(4)]
        protected internal MemoryStream MemStream { get;  set; }

        /// <summary>
        /// Each entry pairs a vertex GUID with its point before a MoveVertices call. Entries are
        /// appended in call order and replayed newest first, so the oldest recorded position of a
        /// vertex is the one that sticks.
        /// </summary>
        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedField(5)]
        public Teltazo.SolidsSharp.Core.IwTArray<KeyValuePair<Guid, Teltazo.SolidsSharp.Core.IwVector3d>> MoveVerticesUndo { get; set; }

        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedField(6)]
        protected internal Teltazo.SolidsSharp.Core.IwTArray<int> MakeVerticesUndo { get; private set; }

        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedField(7)]
        protected internal Teltazo.SolidsSharp.Core.IwTArray<int> MakeVertexSplitPolyEdgeUndo { get; private set; }

        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedField(8)]
        protected internal Teltazo.SolidsSharp.Core.IwTArray<int> MakeEdgeUndo { get; private set; }

        /// <summary>
        /// MakeEdgeUndo is not set here and stays null unless a subclass assigns it.
        /// </summary>
        protected IwSketchingOperation()
        {
            MemStream = null;
            MoveVerticesUndo = new Teltazo.SolidsSharp.Core.IwTArray<KeyValuePair<Guid, Teltazo.SolidsSharp.Core.IwVector3d>>();
            MakeVerticesUndo = new Teltazo.SolidsSharp.Core.IwTArray<int>();
            MakeVertexSplitPolyEdgeUndo = new Teltazo.SolidsSharp.Core.IwTArray<int>();
        }

        /// <summary>
        /// Returns null unless the description names a vertex and that GUID exists in the sketch.
        /// Unlike CreateOrGetSketchVertex, it never creates a vertex.
        /// </summary>
        public static Teltazo.SolidsSharp.Sketch.IwSketchVertex GetSketchVertex(Teltazo.SolidsSharp.Sketch.IwSketch sketch, Teltazo.SolidsSharp.Core.IwSketchVertexCreationInfo description)
        {
            Teltazo.SolidsSharp.Sketch.IwSketchVertex sketchVertex = null;
            if ((description.SubObjectType == Teltazo.SolidsSharp.Core.TopologyType.Vertex) && (sketch.GetVertexFromGuid(description.SubObjectGuid) != null))
            {
                sketchVertex = sketch.GetVertexFromGuid(description.SubObjectGuid);
            }

            return sketchVertex;
        }

        /// <summary>
        ///     Given a Sketch and Vertex creation info this function will build
        ///     or retrieve a sketched vertex from the sketch.
        /// </summary>
        /// <param name="sketch"> Sketch that contains the vertex.</param>
        /// <param name="description">
        ///     Information on how to find and/or create the SketchVertex.
        /// </param>
        /// <returns>
        ///     A Sketchvertex generated according to the description the IwSketchVertexCreationInfo.
        /// </returns>
        public static Teltazo.SolidsSharp.Sketch.IwSketchVertex CreateSketchVertex(Teltazo.SolidsSharp.Sketch.IwSketch sketch, Teltazo.SolidsSharp.Core.IwSketchVertexCreationInfo description,
                                                                                         bool temporarySketch)
        {
            Teltazo.SolidsSharp.Sketch.IwSketchEdge edge = null;
            Teltazo.SolidsSharp.Core.IwVector3d point = new Teltazo.SolidsSharp.Core.IwVector3d();
            // A temporary sketch never looks up an edge, so it always gets a free vertex with no
            // constraint.
            if (temporarySketch == false)
            {
                // A non-empty ObjectGuid with a positive sub-id means an edge visible on another
                // object. It is imported into the sketch first so a constraint can refer to it.
                if (description.SubObjectUniqueID > 0 && description.ObjectGuid != Guid.Empty)
                {
                    //first find the actual edge when dealing with visible edges
                    Teltazo.SolidsSharp.Core.GlobalCore.UICallback.ImportEdgeIntoSketch(description.ObjectGuid, description.SubObjectUniqueID, true, true, out edge);
                }

                //if the edge comes from a reference object then the edge SubObjectGuid is set using JGxReferenceListManager::buildAttributeId(jgxSketchedEdgeId);
                if (description.ObjectGuid == Guid.Empty && description.SubObjectType == Teltazo.SolidsSharp.Core.TopologyType.Edge)
                {
                    edge = sketch.GetEdgeFromGuid(description.SubObjectGuid);
                }
            }

            Teltazo.SolidsSharp.Sketch.IwSketchVertex sketchVertex = null;
            if (edge != null)
            {
                Teltazo.SolidsSharp.Sketch.IwSketchVertex startVertex = edge.StartVertex;
                Teltazo.SolidsSharp.Sketch.IwSketchVertex endVertex = edge.EndVertex;

                // If the point already lies on an edge end (within 1e-12), that end vertex is
                // reused. This avoids a duplicate vertex and any constraint that would split the
                // edge at its end.
                if (startVertex != null)
                {
                    var stVertexPoint = startVertex.Point;
                    var stDistance = stVertexPoint.DistanceBetween(description.Point);
                    if (stDistance < 1e-12)
                    {
                        sketchVertex = startVertex;

                        //found the stvertex just use it
                        return sketchVertex;
                    }
                }

                if (endVertex != null)
                {
                    var endVertexPoint = endVertex.Point;
                    var endDistance = endVertexPoint.DistanceBetween(description.Point);
                    if (endDistance < 1e-12)
                    {
                        sketchVertex = endVertex;
                        //use the end vert already accounted for...just return it
                        return sketchVertex;
                    }
                }

                //if you created the edge not using constraints and on an infinite line this 
                //code will ensure that you don't cut the edge on the ends and give real errors
                // here
                if (edge.Curve == null)
                {
                    edge.UpdateCurve();
                }

                if (edge.Curve == null)
                {
                    throw new InvalidOperationException($"Cannot snap a sketch vertex to edge {edge.UniqueId}: the edge has no usable curve.");
                }

                // Example: for an interval from 2 to 6, Evaluate(0.5) gives 4, the parameter
                // midway along the trimmed edge.
                Teltazo.SolidsSharp.Core.IwExtent1d interval = edge.TrimInterval;
                double t0 = interval.Evaluate(0.5);
                edge.Curve.EvaluatePoint(t0, out point);

                sketchVertex = new Teltazo.SolidsSharp.Sketch.IwSketchVertex(sketch, description.Point);
                // Only a point at the exact midpoint gets a point-on constraint at parameter
                // 0.5. Any other point uses -1.0 with the flag false, so the solver places it on
                // the edge.
                if (point.DistanceBetween(description.Point) < 1e-12)
                {
                    new Teltazo.SolidsSharp.Sketch.IwSketchConstraint(Teltazo.SolidsSharp.Sketch.IwConstraintType.PointOn, sketch, sketchVertex, edge, 0.5, true);
                }
                else if (edge is Teltazo.SolidsSharp.Sketch.IwSketchLineEdge)
                {
                    //this constraint may not be needed but should always pass DON'T merge
                    new Teltazo.SolidsSharp.Sketch.IwSketchConstraint(Teltazo.SolidsSharp.Sketch.IwConstraintType.PointOnLine, sketch, sketchVertex, edge, -1.0, false);
                }
                else
                {
                    new Teltazo.SolidsSharp.Sketch.IwSketchConstraint(Teltazo.SolidsSharp.Sketch.IwConstraintType.PointOn, sketch, sketchVertex, edge, -1.0, false);
                }
            }
            else
            {
                sketchVertex = new Teltazo.SolidsSharp.Sketch.IwSketchVertex(sketch, description.Point);
            }

            return sketchVertex;
        }

        /// <summary>
        ///     Retrieves the vertex described by the creation info or creates a new one,
        ///     constraining it to a referenced sketch edge when one is given.
        /// </summary>
        /// <param name="sketch"></param>
        /// <param name="description"></param>
        /// <returns></returns>
        public static Teltazo.SolidsSharp.Sketch.IwSketchVertex CreateOrGetSketchVertex(Teltazo.SolidsSharp.Sketch.IwSketch sketch, Teltazo.SolidsSharp.Core.IwSketchVertexCreationInfo description)
        {
            Teltazo.SolidsSharp.Sketch.IwSketchVertex vertex = null;
            // An existing vertex is looked up by GUID only when the sub-object type is a vertex.
            // In every other case a new vertex is made at description.Point.
            if ((description.SubObjectType == Teltazo.SolidsSharp.Core.TopologyType.Vertex) && (sketch.GetVertexFromGuid(description.SubObjectGuid) != null))
            {
                vertex = sketch.GetVertexFromGuid(description.SubObjectGuid);
            }

            if (vertex == null)
            {
                vertex = new Teltazo.SolidsSharp.Sketch.IwSketchVertex(sketch, description.Point);
            }

            //if the edge comes from a reference object then the edge SubObjectGuid is set using JGxReferenceListManager::buildAttributeId(jgxSketchedEdgeId);
            if (description.ObjectGuid == Guid.Empty)
            {
                if (description.SubObjectType == Teltazo.SolidsSharp.Core.TopologyType.Edge && description.SubObjectGuid != Guid.Empty)
                {
                    Teltazo.SolidsSharp.Sketch.IwSketchEdge refEdge = sketch.GetEdgeFromGuid(description.SubObjectGuid);
                    if (refEdge != null)
                    {
                        //if you created the edge not using constraints and on an infinite line this code will ensure that you don't cut the edge
                        if (refEdge is Teltazo.SolidsSharp.Sketch.IwSketchLineEdge)
                        {
                            //this constraint may not be needed but should always pass DON'T merge
                            new Teltazo.SolidsSharp.Sketch.IwSketchConstraint(Teltazo.SolidsSharp.Sketch.IwConstraintType.PointOnLine, sketch, vertex, refEdge, -1.0, false);
                        }
                        else
                        {
                            new Teltazo.SolidsSharp.Sketch.IwSketchConstraint(Teltazo.SolidsSharp.Sketch.IwConstraintType.PointOn, sketch, vertex, refEdge, -1.0, false);
                        }
                    }
                }
            }
            else if (description.SubObjectUniqueID > 0)
            {
                Teltazo.SolidsSharp.Core.IwAssert.Fails();
            }

            return vertex;
        }

        /// <summary>
        ///     Provides an empty implementation for the Update function.  Base classes
        ///     should implement this function to perform the operation working with the
        ///     sketch.  This function may be called for one or many points within the
        ///     vertex motion, which is why this is the Update function and not
        ///     ExecuteCommand.
        /// </summary>
        /// <param name="sketch"></param>
        /// <returns></returns>
        public virtual Teltazo.SolidsSharp.Core.IwModelerErrorCodes Update(Teltazo.SolidsSharp.Sketch.IwSketch sketch)
        {
            return Teltazo.SolidsSharp.Core.IwModelerErrorCodes.Success;
        }

        protected override void Dispose(bool disposing)
        {
            // The undo arrays and the snapshot stream are owned by this operation and released
            // together. MakeEdgeUndo is not disposed here.
            if (disposing)
            {
                if (MemStream != null)
                {
                    MemStream.Dispose();
                }

                MakeVertexSplitPolyEdgeUndo?.Dispose();
                MakeVerticesUndo?.Dispose();
                MoveVerticesUndo?.Dispose();
            }
        }

        /// <summary>
        ///     Calls the derived class ExecuteCommandInternal and performs the same method as Rollback if exceptions are thrown during execution.
        /// </summary>
        /// <param name="sketch"></param>
        /// <returns></returns>
        public Teltazo.SolidsSharp.Core.IwModelerErrorCodes ExecuteCommand(Teltazo.SolidsSharp.Sketch.IwSketch sketch)
        {
            // Only IwException triggers a rollback. Any other exception propagates and leaves the
            // sketch as it stands.
            try
            {
                return ExecuteCommandInternal(sketch);
            }
            catch (Teltazo.SolidsSharp.Core.IwException)
            {
                Undo(sketch);
                return Teltazo.SolidsSharp.Core.IwModelerErrorCodes.UnknownError;
            }
        }

        protected abstract Teltazo.SolidsSharp.Core.IwModelerErrorCodes ExecuteCommandInternal(Teltazo.SolidsSharp.Sketch.IwSketch sketch);

        /// <summary>
        ///     This should be safe enough to abort any move regardless of implementation.
        ///     The move should be undoable mathematically, theoretically.
        /// </summary>
        /// <param name="sketch"></param>
        public virtual Teltazo.SolidsSharp.Core.IwModelerErrorCodes UndoVertexMovement(Teltazo.SolidsSharp.Sketch.IwSketch sketch)
        {
            if (!(this.MoveVerticesUndo is null))
            {
                // Restores points newest first, then clears the list, so a second call does
                // nothing. Vertices that no longer exist are skipped silently here, whereas Undo
                // asserts on them.
                for (int i = this.MoveVerticesUndo.Size - 1; i >= 0; --i)
                {
                    KeyValuePair<Guid, Teltazo.SolidsSharp.Core.IwVector3d> entry = this.MoveVerticesUndo[i];
                    Teltazo.SolidsSharp.Sketch.IwSketchVertex targetVertex = sketch.GetVertexFromGuid(entry.Key);
                    if (targetVertex != null)
                    {
                        targetVertex.Point = entry.Value;
                    }
                }

                this.MoveVerticesUndo.ReSet();
            }

            return Teltazo.SolidsSharp.Core.IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Used to write the full sketch to undo stream and can be used with UpdateSketchFromUndoStream.
        /// This writes the entire sketch to the operation allowing the user to move vertices (and anything else)
        /// around and use their own algorithm for undo.
        /// </summary>
        /// <param name="sketch"></param>
        /// <returns></returns>
        public Teltazo.SolidsSharp.Core.IwModelerErrorCodes WriteSketchToUndoStream(Teltazo.SolidsSharp.Sketch.IwSketch sketch)
        {
            // With undo disabled, no snapshot is taken, and any earlier MemStream is kept as it
            // is.
            if (this.UndoDisabled == true)
            {
                return Teltazo.SolidsSharp.Core.IwModelerErrorCodes.Success;
            }

            MemoryStream newMemStream = new MemoryStream();
            Teltazo.SolidsSharp.Sketch.IwSketch.WriteSketchToMemoryStream(sketch, newMemStream);
            newMemStream.Flush();
            // The stream is rewound so the reader starts at the beginning. The previous MemStream
            // is replaced without being disposed.
            newMemStream.Position = 0;

            this.MemStream = newMemStream;
            return Teltazo.SolidsSharp.Core.IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Uses the memory stream written by WriteSketchToUndoStream to completely write a new sketch on top of the existing sketch.
        /// This undoes anything you've done to the sketch since the full sketch was written to the memory stream.
        /// </summary>
        /// <param name="sketch"></param>
        /// <returns></returns>
        public Teltazo.SolidsSharp.Core.IwModelerErrorCodes UpdateSketchFromUndoStream(Teltazo.SolidsSharp.Sketch.IwSketch sketch)
        {
            if (this.MemStream != null)
            {
                // The stream is rewound before each read, so the same snapshot can be read again.
                this.MemStream.Position = 0;
                Teltazo.SolidsSharp.Sketch.IwSketch.ReadIntoSketchFromMemoryStream(sketch, this.MemStream);
            }

            return Teltazo.SolidsSharp.Core.IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Undoes the operation knowing that the ExecuteCommand may have exited before the operation is
        /// complete.  Assumes that the sketch state is as it was when ExecuteCommand was last called.
        /// May assume that the operation is live, but the curves may not be entirely valid.  This may
        /// also be called after the ExecuteCommand without this operation being called.
        /// 
        /// NOTE: If move vertices is changed to use undo vector then it needs to be changed here.
        ///       This uses the move vertex undo array (vector) of sketch points
        /// </summary>
        /// <param name="sketch"></param>
        /// <returns></returns>
        public virtual Teltazo.SolidsSharp.Core.IwModelerErrorCodes Undo(Teltazo.SolidsSharp.Sketch.IwSketch sketch)
        {
            // Point restore runs before the snapshot reload. When a snapshot exists, the reload
            // overwrites the sketch anyway, so the point restore matters only when no snapshot was
            // taken.
            if (!(this.MoveVerticesUndo is null))
            {
                for (int i = this.MoveVerticesUndo.Size - 1; i >= 0; --i)
                {
                    KeyValuePair<Guid, Teltazo.SolidsSharp.Core.IwVector3d> entry = this.MoveVerticesUndo[i];
                    Teltazo.SolidsSharp.Sketch.IwSketchVertex targetVertex = sketch.GetVertexFromGuid(entry.Key);
                    if (targetVertex != null)
                    {
                        targetVertex.Point = entry.Value;
                    }
                    else
                    {
                        Teltazo.SolidsSharp.Core.IwAssert.Fails();
                    }
                }

                this.MoveVerticesUndo.ReSet();
            }

            // Revert the sketch back to its before-operation state via a memory load.
            this.UpdateSketchFromUndoStream(sketch);

            return Teltazo.SolidsSharp.Core.IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Each movement is an offset added to the current point, not a target position. Every GUID
        /// must resolve to a vertex, since a missing one fails on the dereference. The old point is
        /// recorded before the move so Undo can restore it.
        /// </summary>
        public Teltazo.SolidsSharp.Core.IwModelerErrorCodes MoveVertices(Teltazo.SolidsSharp.Sketch.IwSketch sketch, Dictionary<Guid, Teltazo.SolidsSharp.Core.IwVector3d> vertexMovements)
        {
            foreach (KeyValuePair<Guid, Teltazo.SolidsSharp.Core.IwVector3d> entry in vertexMovements)
            {
                Guid key = entry.Key;
                Teltazo.SolidsSharp.Sketch.IwSketchVertex targetVertex = sketch.GetVertexFromGuid(key);
                if (this.UndoDisabled == false)
                {
                    this.MoveVerticesUndo.Add(new KeyValuePair<Guid, Teltazo.SolidsSharp.Core.IwVector3d>(key, targetVertex.Point));
                }

                targetVertex.Point = entry.Value + targetVertex.Point;
            }

            return Teltazo.SolidsSharp.Core.IwModelerErrorCodes.Success;
        }
        /// <summary>
        /// Scales each vertex in the frame of transform. Steps: node space to world, world to
        /// transform-local, scale each axis, back to world, back to node space. The offset is then
        /// multiplied by weight. Example: local x 2, scale x 3, weight 0.5 gives (6-2)*0.5 = 2
        /// along the local x axis. The axis locals below are not used.
        /// </summary>
        public static Dictionary<Guid, Teltazo.SolidsSharp.Core.IwVector3d> ComputeWeightedVertexMovementsFromScale(Teltazo.SolidsSharp.Core.IwTArray<WeightedSketchVertex> vertices, Teltazo.SolidsSharp.Core.IwVector3d scale, Teltazo.SolidsSharp.Core.IwAxis2Placement transform, Teltazo.SolidsSharp.Core.IwAxis2Placement nodeTransform)
        {
            Dictionary<Guid, Teltazo.SolidsSharp.Core.IwVector3d> movements = new Dictionary<Guid, Teltazo.SolidsSharp.Core.IwVector3d>(vertices.Size);
            Teltazo.SolidsSharp.Core.IwAxis2Placement invNodeTransform = nodeTransform.Invert();
            Teltazo.SolidsSharp.Core.IwVector3d transformXAxis = transform.XAxis;
            Teltazo.SolidsSharp.Core.IwVector3d transformYAxis = transform.YAxis;
            Teltazo.SolidsSharp.Core.IwVector3d transformZAxis = transform.ZAxis;
            foreach (WeightedSketchVertex weightedVertex in vertices)
            {
                Teltazo.SolidsSharp.Sketch.IwSketchVertex vertex = weightedVertex.Vertex;
                double weight = weightedVertex.Weight;
                Teltazo.SolidsSharp.Core.IwVector3d worldPoint = nodeTransform.TransformPoint(vertex.Point);
                Teltazo.SolidsSharp.Core.IwVector3d localPoint = transform.InvertPoint3d(worldPoint);
                Teltazo.SolidsSharp.Core.IwVector3d scaledPoint = localPoint.Multiply(scale);
                Teltazo.SolidsSharp.Core.IwVector3d transformedPoint = transform.TransformPoint(scaledPoint);
                transformedPoint = invNodeTransform.TransformPoint(transformedPoint);
                Teltazo.SolidsSharp.Core.IwVector3d movement = transformedPoint - vertex.Point;
                movement *= weight;
                // Dictionary.Add throws if the same vertex appears twice in the list.
                movements.Add(vertex.UniqueGUID, movement);
            }

            return movements;
        }
        /// <summary>
        /// Same as the scale version, but it applies transform in world space. Weight 0 gives no
        /// movement and weight 1 gives the full move.
        /// </summary>
        public static Dictionary<Guid, Teltazo.SolidsSharp.Core.IwVector3d> ComputeWeightedVertexMovementsFromTransform(Teltazo.SolidsSharp.Core.IwTArray<WeightedSketchVertex> vertices, Teltazo.SolidsSharp.Core.IwAxis2Placement transform, Teltazo.SolidsSharp.Core.IwAxis2Placement nodeTransform)
        {
            Teltazo.SolidsSharp.Core.IwAxis2Placement invNodeTransform = nodeTransform.Invert();
            Dictionary<Guid, Teltazo.SolidsSharp.Core.IwVector3d> movements = new Dictionary<Guid, Teltazo.SolidsSharp.Core.IwVector3d>(vertices.Size);
            foreach (WeightedSketchVertex weightedVertex in vertices)
            {
                Teltazo.SolidsSharp.Sketch.IwSketchVertex vertex = weightedVertex.Vertex;
                double weight = weightedVertex.Weight;
                Teltazo.SolidsSharp.Core.IwVector3d worldPoint = nodeTransform.TransformPoint(vertex.Point);
                Teltazo.SolidsSharp.Core.IwVector3d transformedPoint = transform.TransformPoint(worldPoint);
                transformedPoint = invNodeTransform.TransformPoint(transformedPoint);
                Teltazo.SolidsSharp.Core.IwVector3d movement = transformedPoint - vertex.Point;
                movement *= weight;
                movements.Add(vertex.UniqueGUID, movement);
            }

            return movements;
        }

        /// <summary>
        /// Swaps only the moved-point undo lists between two operations, so the recorded moves stay
        /// with whichever operation will be undone.
        /// </summary>
        public void SwapMoveUndo(IwSketchingOperation previous)
        {
            Teltazo.SolidsSharp.Core.IwTArray<KeyValuePair<Guid, Teltazo.SolidsSharp.Core.IwVector3d>> temp = previous.MoveVerticesUndo;
            previous.MoveVerticesUndo = this.MoveVerticesUndo;
            this.MoveVerticesUndo = temp;
        }
    }
}
