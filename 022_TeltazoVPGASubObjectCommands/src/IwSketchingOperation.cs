/*
 * Base class for undoable sketch commands. ExecuteCommand runs a subclass's
 * ExecuteCommandInternal, updates the sketch curves, and calls Undo if an IwException escapes. Two
 * undo records are kept. One is a full sketch snapshot serialized into MemStream. The other is a
 * log of vertex IDs with their positions before each MoveVertices call, which UndoVertexMovement
 * and Undo replay backwards. UndoDisabled stops both records from being written. Static helpers
 * turn transforms and scales into per-vertex offset dictionaries for MoveVertices.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public abstract class IwSketchingOperation : IDisposable
    {
        /// <summary>
        /// When true, WriteSketchToUndoStream writes nothing and MoveVertices logs nothing, so a
        /// later undo has no record to restore from.
        /// </summary>
        public bool UndoDisabled { get; set; }

        /// <summary>
        /// Set only by WriteSketchToUndoStream and null until then. Subclasses test it for null so
        /// that they snapshot only once.
        /// </summary>
        protected internal MemoryStream MemStream { get; private set; }

        //Used for UndoVertexMovement
        protected internal IwTArray<KeyValuePair<int, IwVector3d>> MoveVerticesUndo { get; private set; }

        //Used for UndoVertexCreation
        protected internal IwTArray<int> MakeVerticesUndo { get; private set; }

        //Used for UndoVertexCreationAndSplitPolyEdge
        protected internal IwTArray<int> MakeVertexSplitPolyEdgeUndo { get; private set; }

        //Used for UndoEdgeCreation
        protected internal IwTArray<int> MakeEdgeUndo { get; private set; }


        protected IwSketchingOperation()
        {
            MemStream = null;
            MoveVerticesUndo = new IwTArray<KeyValuePair<int, IwVector3d>>();
            MakeVerticesUndo = new IwTArray<int>();
            MakeVertexSplitPolyEdgeUndo = new IwTArray<int>();
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Members are released only when disposing is true. That covers the snapshot stream, if
        /// any, and the three undo arrays created in the constructor.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (MemStream != null)
                    MemStream.Dispose();

                MakeVertexSplitPolyEdgeUndo.Dispose();
                MakeVerticesUndo.Dispose();
                MoveVerticesUndo.Dispose();
            }
        }

        #endregion


        /// <summary>
        /// The main entry point for sketch operation execution,
        /// this should handle error catching and undo of sketch
        /// </summary>
        /// <param name="sketch"></param>
        /// <returns></returns>
        public IwModelerErrorCodes ExecuteCommand(IwSketch sketch)
        {
            // Only IwException is caught; other exceptions reach the caller without an undo. On
            // success, the subclass's own error code is returned after the curves are updated. On
            // a caught IwException, Undo runs and UnknownError is returned without a further curve
            // update.
            try
            {
                IwModelerErrorCodes errorCode = ExecuteCommandInternal(sketch);
                sketch.UpdateCurves(false);
                return errorCode;
            }
            catch (IwException)
            {
                Undo(sketch);
                return IwModelerErrorCodes.UnknownError;
            }
        }

        /// <summary>
        /// The classes must Implement ExecuteCommandInternal instead of ExecuteCommand
        /// </summary>
        /// <param name="sketch"></param>
        /// <returns></returns>
        protected abstract IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch);


        /// <summary>
        /// Undo vertex movement helper function
        /// </summary>
        /// <param name="sketch"></param>
        /// <returns></returns>
        public virtual IwModelerErrorCodes UndoVertexMovement(IwSketch sketch)
        {
            if (MoveVerticesUndo != null)
            {
                // The log is replayed from last to first, so a vertex moved several times ends
                // where it was before its first logged move. If a vertex moves from (0,0,0) to
                // (1,0,0) and then to (2,0,0), the entries are (0,0,0) and (1,0,0), replayed as
                // (1,0,0) and then (0,0,0).
                for (int i = MoveVerticesUndo.Size - 1; i >= 0; i--)
                {
                    KeyValuePair<int, IwVector3d> pair = MoveVerticesUndo[i];
                    IwSketchVertex vertex = sketch.GetVertexFromID(pair.Key);
                    if (vertex != null)
                        vertex.SetPoint(pair.Value, 0);
                }
                // Clearing the log makes a second call do nothing, so positions are not restored
                // twice.
                MoveVerticesUndo.ReSet();
            }
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Write vertex sketch
        /// </summary>
        /// <param name="sketch"></param>
        /// <param name="stream"></param>
        /// <returns></returns>
        public IwModelerErrorCodes WriteSketchToMemoryStream(IwSketch sketch, out MemoryStream stream)
        {
            stream = new MemoryStream();
            BinaryFormatter bFormatter = new BinaryFormatter();
            bFormatter.Serialize(stream, sketch);
            stream.Flush();
            // The stream is rewound so that a later deserialization starts at the beginning of the
            // snapshot.
            stream.Position = 0;
            return IwModelerErrorCodes.Success;
        }
        public IwModelerErrorCodes WriteSketchToUndoStream(IwSketch sketch)
        {
            // With undo disabled, MemStream keeps its earlier value, which is null if nothing was
            // ever written.
            if (UndoDisabled)
                return IwModelerErrorCodes.Success;
            MemoryStream stream;
            WriteSketchToMemoryStream(sketch, out stream);
            MemStream = stream;
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Read vertex sketch helper function
        /// </summary>
        /// <param name="sketch"></param>
        /// <param name="stream"></param>
        /// <returns></returns>
        public IwModelerErrorCodes ReadSketchFromMemoryStream(IwSketch sketch, MemoryStream stream)
        {
            BinaryFormatter bFormatter = new BinaryFormatter();
            // Deserialization starts at the stream's current position, so the stream must sit at
            // the start of a serialized sketch.
            IwSketch readSketch = (IwSketch)bFormatter.Deserialize(stream);
            // The contents are copied into the caller's sketch object, so references to that
            // sketch still point to the same object. The temporary deserialized sketch is then
            // disposed.
            sketch.CopyFrom(readSketch);
            readSketch.Dispose();
            return IwModelerErrorCodes.Success;
        }
        public IwModelerErrorCodes UpdateSketchFromUndoStream(IwSketch sketch)
        {
            if (MemStream != null)
            {
                ReadSketchFromMemoryStream(sketch, MemStream);
            }
            else
            {
                // Without a snapshot, the sketch is left untouched, the assertion fires and
                // UnknownError is returned.
                IwAssert.Fails();
                return IwModelerErrorCodes.UnknownError;
            }
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Undo command helper function
        /// </summary>
        /// <param name="sketch"></param>
        /// <returns></returns>
        public virtual IwModelerErrorCodes Undo(IwSketch sketch)
        {
            // The base undo reverses only logged vertex moves. Subclasses that snapshot the whole
            // sketch override it to restore from MemStream instead.
            if (MoveVerticesUndo != null)
            {
                for (int i = MoveVerticesUndo.Size - 1; i >= 0; i--)
                {
                    KeyValuePair<int, IwVector3d> pair = MoveVerticesUndo[i];
                    // As in UndoVertexMovement, vertices that no longer exist in the sketch are
                    // skipped.
                    IwSketchVertex vertex = sketch.GetVertexFromID(pair.Key);
                    if (vertex != null)
                        vertex.SetPoint(pair.Value, 0);
                }
                MoveVerticesUndo.ReSet();
            }
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Update the command if needed.
        /// </summary>
        /// <param name="sketch"></param>
        /// <returns></returns>
        public abstract IwModelerErrorCodes Update(IwSketch sketch);


        //============================================================
        // Move Vertex Command Specific Helper Functions/Members
        //============================================================
        /// <summary>
        /// Make KeyValue pairs from a list of sketch vertices and a transformation
        /// </summary>
        /// <param name="vertices">
        /// used to reference the position of the sketch vertex before it is moved.
        /// </param>
        /// <param name="transform">
        /// a transformation on the vertices created from the gumball.
        /// </param>
        /// <returns></returns>
        public static Dictionary<IwSketchVertex, IwVector3d> ComputeVertexMovementsFromTransform(
            IwTArray<IwSketchVertex> vertices,
            IwAxis2Placement transform)
        {
            // Each offset is the end point minus the start point. A translation by (0,0,5) applied
            // to vertex (1,2,0) gives (1,2,5) and an offset of (0,0,5). Dictionary.Add throws
            // ArgumentException if the same vertex appears twice in vertices.
            Dictionary<IwSketchVertex, IwVector3d> vertexMovements =
                new Dictionary<IwSketchVertex, IwVector3d>(vertices.Size);
            foreach (IwSketchVertex vertex in vertices)
            {
                IwVector3d startPoint = vertex.Point;
                IwVector3d endPoint = transform.TransformPoint(startPoint);
                IwVector3d movement = endPoint - startPoint;
                vertexMovements.Add(vertex, movement);
            }
            return vertexMovements;
        }

        /// <summary>
        /// Make KeyValue pairs from a list of weightedSketch vertices and a scale
        /// </summary>
        /// <param name="vertices">
        /// used to reference the position of the sketch vertex before it is moved plus a weight.
        /// </param>
        /// <param name="scale"></param>
        /// <param name="transform"></param>
        /// <param name="nodeTransform"></param>
        /// <returns></returns>
        public static Dictionary<IwSketchVertex, IwVector3d> ComputeWeightedVertexMovementsFromScale(
            IwTArray<WeightedSketchVertex> vertices,
            IwVector3d scale,
            IwAxis2Placement transform,
            IwAxis2Placement nodeTransform)
        {
            Dictionary<IwSketchVertex, IwVector3d> vertexMovements =
                new Dictionary<IwSketchVertex, IwVector3d>(vertices.Size);
            IwAxis2Placement nodeTransfInverse = nodeTransform.Invert();

            var transfXAxis = transform.XAxis;
            var transfYAxis = transform.YAxis;
            var transfZAxis = transform.ZAxis;


            foreach (WeightedSketchVertex wsv in vertices)
            {
                IwSketchVertex vertex = wsv.Vertex;
                var weight = wsv.Weight;
                var vertexPoint = vertex.Point;
                // The point goes from vertex coordinates to world space through nodeTransform, and
                // then into the scale frame through the inverse of transform. There it is
                // multiplied by scale, mapped back to world space, and then back to vertex
                // coordinates with the inverted node transform. The offset is therefore expressed
                // in vertex coordinates.
                IwVector3d worldPoint = nodeTransform.TransformPoint(vertexPoint);
                IwVector3d scalePoint = transform.InvertPoint3d(worldPoint);
                IwVector3d scaledScalePoint = scalePoint.Multiply(scale);
                IwVector3d scaledWorldPoint = transform.TransformPoint(scaledScalePoint);
                IwVector3d newPoint = nodeTransfInverse.TransformPoint(scaledWorldPoint);
                IwVector3d movement = newPoint - vertexPoint;
                // The weight scales the offset linearly. A local move of (3,0,0) with weight 0.5
                // becomes (1.5,0,0), and weight 0 leaves the vertex where it is.
                movement *= weight;
                vertexMovements.Add(vertex, movement);
            }
            return vertexMovements;
        }

        public static Dictionary<IwSketchVertex, IwVector3d> ComputeWeightedVertexMovementsFromTransform(
            IwTArray<WeightedSketchVertex> vertices,
            IwAxis2Placement transform,
            IwAxis2Placement nodeTransform)
        {
            IwAxis2Placement nodeTransfInverse = nodeTransform.Invert();
            Dictionary<IwSketchVertex, IwVector3d> vertexMovements =
                new Dictionary<IwSketchVertex, IwVector3d>(vertices.Size);
            foreach (WeightedSketchVertex wsv in vertices)
            {
                IwSketchVertex vertex = wsv.Vertex;
                var weight = wsv.Weight;
                var vertexPoint = vertex.Point;
                IwVector3d worldPoint = nodeTransform.TransformPoint(vertexPoint);
                // Unlike the scale variant, the full transform is applied directly in world space,
                // between the node transform and its inverse.
                IwVector3d newWorldPoint = transform.TransformPoint(worldPoint);
                IwVector3d newPoint = nodeTransfInverse.TransformPoint(newWorldPoint);
                IwVector3d movement = newPoint - vertexPoint;
                movement *= weight;
                vertexMovements.Add(vertex, movement);
            }
            return vertexMovements;
        }

        public static
            Dictionary<IwSketchVertex, IwVector3d> ComputeWeightedVertexMovementsFromTransformForID(
            IwTArray<WeightedSketchVertex> vertices,
            IwAxis2Placement transform,
            int uniqueID)
        {
            Dictionary<IwSketchVertex, IwVector3d> vertexMovements =
                new Dictionary<IwSketchVertex, IwVector3d>(vertices.Size);
            foreach (WeightedSketchVertex wsv in vertices)
            {
                IwSketchVertex vertex = wsv.Vertex;
                IwVector3d movement;
                // Only the vertex whose UniqueId matches gets a real offset, with transform
                // applied in vertex coordinates and no node transform. The others get a zero
                // offset but stay in the dictionary, so MoveVertices still logs them and rewrites
                // their unchanged position.
                if (vertex.UniqueId == uniqueID)
                {
                    var weight = wsv.Weight;
                    var vertexPoint = vertex.Point;
                    IwVector3d startPoint = vertexPoint;
                    IwVector3d endPoint = transform.TransformPoint(startPoint);
                    movement = endPoint - startPoint;
                    movement *= weight;
                }
                else
                {
                    movement = new IwVector3d(0, 0, 0);
                }
                vertexMovements.Add(vertex, movement);
            }
            return vertexMovements;
        }

        /// <summary>
        /// Used for command update. Performs a move and keeps track of the
        /// undo move.
        /// </summary>
        /// <param name="vertexMovements"></param>
        /// <returns></returns>
        public IwModelerErrorCodes MoveVertices(Dictionary<IwSketchVertex, IwVector3d> vertexMovements)
        {
            foreach (var kvp in vertexMovements)
            {
                
                IwSketchVertex vertex = kvp.Key;
                // The vertex ID and its prior point are logged before the move. The log keeps IDs,
                // not vertex objects, and undo looks each ID up in the sketch it is given.
                if (!UndoDisabled)
                    MoveVerticesUndo.Add(new KeyValuePair<int, IwVector3d>(vertex.UniqueId, vertex.Point));
                // Offsets are added to the current point, so repeated calls accumulate: two calls
                // with (1,0,0) move a vertex by (2,0,0).
                vertex.SetPoint(kvp.Value + vertex.Point, 0);
            }
            return IwModelerErrorCodes.Success;
        }

        //============================================================

        public void SwapMoveUndo(IwSketchingOperation previous)
        {
            // The logs are exchanged, so this operation can undo the moves recorded by previous,
            // and previous receives this operation's log. The private setter is reachable here
            // because both objects are of this class.
            IwTArray<KeyValuePair<int, IwVector3d>> temp = previous.MoveVerticesUndo;
            previous.MoveVerticesUndo = MoveVerticesUndo;
            MoveVerticesUndo = temp;
        }
    }
}
