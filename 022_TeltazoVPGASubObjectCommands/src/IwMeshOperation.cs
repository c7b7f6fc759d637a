/*
 * Provides the shared base for mesh edits. Each operation runs through ExecuteCommand, which falls
 * back to Undo when the edit throws an IwException, and each keeps its own undo data. Vertex edits
 * go through MoveVertices, which records each vertex's prior position in MoveVerticesUndo before
 * adding the displacement, so UndoVertexMovement or Undo can restore the positions in reverse
 * order. Edits that rewrite topology instead save the whole serialized mesh in MemStream and
 * reload it from there. Static helpers turn a placement, a scale and per-vertex weights into the
 * ID-to-displacement lists that MoveVertices consumes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Triangle;
using System.IO;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Pairs a mesh vertex with a factor that scales its computed displacement; a weight of 0.5
    /// moves the vertex half as far as the full transform would, and 0 leaves it in place.
    /// </summary>
    public class WeightedMeshVertex
    {
        public IwMeshVertex Vertex;
        public double Weight;
    }

    /// <summary>
    /// Subclasses supply ExecuteCommandInternal and Update. Undo defaults to restoring recorded
    /// vertex positions and recomputing normals; the topology-changing subclasses override it to
    /// reload MemStream instead.
    /// </summary>
    [Serializable]
    public abstract class IwMeshOperation : IDisposable
    {
        /// <summary>
        /// Disabling undo can be useful for large operations where a vertex check is too costly. If this is false the results will not be undoable.
        /// </summary>
        public bool UndoDisabled { get; set; }

        /// <summary>
        /// Used by the overall undo mechanism
        /// </summary>
        protected internal MemoryStream MemStream { get; private set; }

        /// <summary>
        /// Mesh operations directly interacting with the mesh Undo for VertexMovement.
        /// </summary>
        protected internal IwTArray<KeyValuePair<int, IwVector3d>> MoveVerticesUndo { get; private set; }

        /// <summary>
        /// Mesh operations directly interacting with the mesh Undo for VertexMovement.
        /// </summary>
        protected internal IwTArray<KeyValuePair<int, IwVector3d>> MoveNormalsUndo { get; private set; }

        /// <summary>
        /// MemStream stays null until a snapshot is written, and that is how
        /// UpdateMeshFromUndoStream tells that nothing was saved.
        /// </summary>
        protected IwMeshOperation()
        {
            MemStream = null;
            MoveVerticesUndo = new IwTArray<KeyValuePair<int, IwVector3d>>();
            MoveNormalsUndo = new IwTArray<KeyValuePair<int, IwVector3d>>();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the snapshot stream and both undo lists; only the disposing path does any work.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (null != MemStream) { MemStream.Dispose(); }
                MoveVerticesUndo.Dispose();
                MoveNormalsUndo.Dispose();
            }
        }

        /// <summary>
        /// Any IwException from the subclass is answered with Undo on the same mesh and an
        /// UnknownError result; other exception types pass through unhandled.
        /// </summary>
        public IwModelerErrorCodes ExecuteCommand(IwMesh mesh)
        {
            try
            {
                return ExecuteCommandInternal(mesh);
            }
            catch (IwException)
            {
                Undo(mesh);
                return IwModelerErrorCodes.UnknownError;
            }
        }

        protected abstract IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh);

        /// <summary>
        /// Restores positions from the last recorded entry back to the first, so when one vertex ID
        /// was recorded more than once, the entry added earliest is written last and wins. IDs with
        /// no matching vertex are skipped. Both lists are emptied afterward, so the same operation
        /// can record a fresh set on its next MoveVertices call. Normals are not recomputed here.
        /// </summary>
        public virtual IwModelerErrorCodes UndoVertexMovement(IwMesh mesh)
        {
            if (MoveVerticesUndo != null)
            {
                for (int i = MoveVerticesUndo.Size - 1; i >= 0; i--)
                {
                    KeyValuePair<int, IwVector3d> point = MoveVerticesUndo[i];
                    IwMeshVertex vertex = mesh.GetVertexFromID(point.Key);
                    if (vertex != null) { vertex.Point = point.Value; }
                }
                MoveVerticesUndo.ReSet();
            }
            if (MoveNormalsUndo != null)
            {
                for (int i = MoveNormalsUndo.Size - 1; i >= 0; i--)
                {
                    KeyValuePair<int, IwVector3d> normal = MoveNormalsUndo[i];
                    mesh.NormalVectors[normal.Key] = normal.Value;
                }
                MoveNormalsUndo.ReSet();
            }
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Unlike UndoVertexMovement, this restores normals by recomputing them from the restored
        /// positions rather than from MoveNormalsUndo.
        /// </summary>
        public virtual IwModelerErrorCodes Undo(IwMesh mesh)
        {
            if (MoveVerticesUndo != null)
            {
                for (int i = MoveVerticesUndo.Size - 1; i >= 0; i--)
                {
                    KeyValuePair<int, IwVector3d> point = MoveVerticesUndo[i];
                    mesh.GetVertexFromID(point.Key).Point = point.Value;
                }
                MoveVerticesUndo.ReSet();
            }
            mesh.ComputeNormals();
            return IwModelerErrorCodes.Success;
        }

        public abstract IwModelerErrorCodes Update(IwMesh mesh);

        /// <summary>
        /// Produces, for each vertex ID, the displacement that scales the vertex about the frame of
        /// transform. The point goes from node space to world through nodePlacement and into
        /// transform's local frame, is multiplied by scale there, then goes back out through
        /// transform and the inverse node placement. The result is that point minus the original,
        /// so adding it in MoveVertices lands the vertex at the scaled position.
        /// </summary>
        public static IwTArray<KeyValuePair<int, IwVector3d>> ComputeVertexMovementsFromScale(IwMesh mesh, IwTArray<int> vertexIDs, IwVector3d scale, IwAxis2Placement transform, IwAxis2Placement nodePlacement)
        {
            IwTArray<KeyValuePair<int, IwVector3d>> translations = new IwTArray<KeyValuePair<int, IwVector3d>>(vertexIDs.Size);
            IwAxis2Placement nodePlacementInv = nodePlacement.Invert();

            IwVector3d xAxis = transform.XAxis;
            IwVector3d yAxis = transform.YAxis;
            IwVector3d zAxis = transform.ZAxis;

            foreach (int vertexID in vertexIDs)
            {
                // Vertex IDs are one-based, so ID n reads VertexPoints[n - 1].
                int index = vertexID - 1;
                IwVector3d vertexPoint = nodePlacement.TransformPoint(mesh.VertexPoints[index]);

                IwVector3d vertexPointTran = transform.InvertPoint3d(vertexPoint);

                IwVector3d vertexPointScaled = vertexPointTran.Multiply(scale);

                IwVector3d finaol = transform.TransformPoint(vertexPointScaled);
                finaol = nodePlacementInv.TransformPoint(finaol);

                IwVector3d translation = finaol - mesh.VertexPoints[index];
                translations.Add(new KeyValuePair<int, IwVector3d>(vertexID, translation));
            }

            return translations;
        }

        /// <summary>
        /// Performs the same round trip without scaling. A node-space point p ends at the inverse
        /// node placement of transform applied to nodePlacement(p), and the stored displacement is
        /// that result minus p; with an identity transform every displacement is zero.
        /// </summary>
        public static IwTArray<KeyValuePair<int, IwVector3d>> ComputeVertexMovementsFromTransform(IwMesh mesh, IwTArray<int> vertexIDs, IwAxis2Placement transform, IwAxis2Placement nodePlacement)
        {
            IwTArray<KeyValuePair<int, IwVector3d>> translations = new IwTArray<KeyValuePair<int, IwVector3d>>(vertexIDs.Size);
            IwAxis2Placement nodePlacementInv = nodePlacement.Invert();

            foreach (int vertexID in vertexIDs)
            {
                int index = vertexID - 1;
                IwVector3d origVertex = mesh.VertexPoints[index];
                IwVector3d vertex = nodePlacement.TransformPoint(origVertex);
                vertex = transform.TransformPoint(vertex);
                vertex = nodePlacementInv.TransformPoint(vertex);
                IwVector3d translation = vertex - origVertex;
                translations.Add(new KeyValuePair<int, IwVector3d>(vertexID, translation));
            }

            return translations;
        }

        /// <summary>
        /// Exchanges vertex undo lists with another operation, so this one takes over the previous
        /// operation's recorded original positions and hands its own list to it.
        /// </summary>
        public void SwapMoveUndo(IwMeshOperation previous)
        {
            IwTArray<KeyValuePair<int, IwVector3d>> temp = previous.MoveVerticesUndo;
            previous.MoveVerticesUndo = MoveVerticesUndo;
            MoveVerticesUndo = temp;
        }

        /// <summary>
        /// Moves the vertices based on a giving vertex vs displace vector list.
        /// </summary>
        public IwModelerErrorCodes MoveVertices(IwTArray<KeyValuePair<int, IwVector3d>> vertexMovements, IwTArray<KeyValuePair<int, IwVector3d>> normalMovements, IwMesh mesh)
        {
            // The processor count only sets the chunk size. With 10 movements on 4 processors the
            // chunk is 10 / 4 = 2, giving ranges [0,2), [2,4), [4,6), [6,8) and [8,10).
            int m_processors = Environment.ProcessorCount;
            // Splits the movement list into roughly one contiguous range per processor; the chunk
            // size is at least 1 so a tiny list still partitions, and an empty list is skipped.
            if (vertexMovements.Size > 0)
            Parallel.ForEach(Partitioner.Create(0, vertexMovements.Size, Math.Max(1, vertexMovements.Size / m_processors)),
                (range1) =>
                {
                    int start = range1.Item1;
                    // Partitioner ranges are (inclusive start, exclusive end), so len holds the
                    // end index, not a count.
                    int len = range1.Item2;
                    for (int i = start; i < len; ++i)
                    {
                        KeyValuePair<int, IwVector3d> vertexMovement = vertexMovements[i];
                        int index = vertexMovement.Key - 1;
                        IwVector3d currValue = mesh.VertexPoints[index];

                        // The original position is captured before the move. Appends are locked
                        // because ranges run on separate threads, so entries land in whatever
                        // order the threads reach them, not in input order.
                        if (!UndoDisabled)
                        {
                            lock (MoveVerticesUndo)
                            {
                                MoveVerticesUndo.Add(new KeyValuePair<int, IwVector3d>(vertexMovement.Key, currValue));
                            }
                        }

                        mesh.VertexPoints[index] += vertexMovement.Value;
                    }
                });

            // Normals are recomputed from the new positions once, after all moves, and the BVH
            // tree is cleared so no tree built from the old positions is kept.
            mesh.ComputeNormals();

            mesh.BVHTree = null;
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Works like ComputeVertexMovementsFromTransform but reads points from the vertex objects
        /// and keys results by UniqueId. Each displacement is multiplied by the vertex weight, so a
        /// full move of (2, 0, 0) with weight 0.5 becomes (1, 0, 0).
        /// </summary>
        public static IwTArray<KeyValuePair<int, IwVector3d>> ComputeWeightedVertexMovementsFromTransform(IwTArray<WeightedMeshVertex> vertices, IwAxis2Placement transform, IwAxis2Placement nodePlacement)
        {
            IwTArray<KeyValuePair<int, IwVector3d>> translations = new IwTArray<KeyValuePair<int, IwVector3d>>(vertices.Size);
            IwAxis2Placement nodePlacementInv = nodePlacement.Invert();

            foreach (WeightedMeshVertex element in vertices)
            {
                IwMeshVertex vertex = element.Vertex;
                double weight = element.Weight;

                IwVector3d origVertex = vertex.Point;
                IwVector3d vertVec = nodePlacement.TransformPoint(origVertex);
                vertVec = transform.TransformPoint(vertVec);
                vertVec = nodePlacementInv.TransformPoint(vertVec);
                IwVector3d translation = vertVec - origVertex;
                translation = translation * weight;
                translations.Add(new KeyValuePair<int, IwVector3d>(vertex.UniqueId, translation));
            }

            return translations;
        }

        /// <summary>
        /// Returns weighted changes to normal vectors, keyed by index into NormalVectors rather
        /// than by vertex ID, for every normal used by a face corner whose vertex is in the list.
        /// </summary>
        public static IwTArray<KeyValuePair<int, IwVector3d>> ComputeNormalMovementsFromScaleTransform(IwTArray<WeightedMeshVertex> vertices, IwMesh mesh, IwVector3d scale, IwAxis2Placement transform, IwAxis2Placement nodeTransform)
        {
            // Getting the normal movements is a bit more complicated here that a straightl transform. The problem is there is no clear mapping of vertices to normals.
            // The normals are tied to faces and multiple faces can refer to the same vertex.
            // To take a normal movement I find all the normals that currently point to the vertecies that are weighted and then put change each normal in the list.

            IwTArray<KeyValuePair<int, IwVector3d>> translations = new IwTArray<KeyValuePair<int, IwVector3d>>(vertices.Size);
            IwAxis2Placement nodeTransformInv = nodeTransform.Invert();


            // Create boolean list of all verticies we are dealing with
            bool[] vertexIdIncluded = new bool[mesh.NumberOfVertices];
            // Both tables are indexed by UniqueId - 1, and the corner loop below reads
            // FaceVertexIndicies values directly as these same zero-based indices.
            double[] vertexIdWeight = new double[mesh.NumberOfVertices];
            foreach (WeightedMeshVertex element in vertices)
            {
                vertexIdIncluded[element.Vertex.UniqueId - 1] = true;
                vertexIdWeight[element.Vertex.UniqueId - 1] = element.Weight;
            }

            // Take list of all the normal ids that go with the verticies we are dealing with.
            // Note that the Mesh.NumberOfFaceNormalIndicies is NOT the same as the number of normals
            bool[] NormalIDIncluded = new bool[mesh.NormalVectors.Size];
            // When several selected corners share one normal, the weight from the last corner
            // visited is the one kept.
            double[] NormalIDWeight = new double[mesh.NormalVectors.Size];
            int facesCount = mesh.NumberOfFaces;
            int baseIndex = 0;
            for (int faceIndex = 0; faceIndex < facesCount; ++faceIndex)
            {
                // baseIndex is the running offset of this face's first corner in the flat corner
                // arrays; a triangle followed by a quad uses corners 0 to 2, then 3 to 6.
                int vertexCount = mesh.FaceVertexCounts[faceIndex];
                for (int vertInFaceIndex = 0; vertInFaceIndex < vertexCount; ++vertInFaceIndex)
                {
                    int vertIndex = mesh.FaceVertexIndicies[baseIndex + vertInFaceIndex];
                    if (vertexIdIncluded[vertIndex])
                    {
                        // Corners past the end of FaceNormalIndicies have no normal and are
                        // skipped.
                        if (mesh.FaceNormalIndicies.Size > baseIndex + vertInFaceIndex)
                        {
                            int normIndex = mesh.FaceNormalIndicies[baseIndex + vertInFaceIndex];
                            NormalIDIncluded[normIndex] = true;
                            NormalIDWeight[normIndex] = vertexIdWeight[vertIndex];
                        }
                    }
                }
                baseIndex += vertexCount;
            }

            // Is there scale or just Transform
            bool hasScale = false;
            // A zero scale vector, or one the library reports as unitized, skips the multiply and
            // leaves a pure transform of the normal.
            if (scale.Length() > 0 && scale.IsUnitizedVector() == false)
            {
                hasScale = true;
            }

            // Go through the list of all normals, only performing the Transform on the ones that are in the boolean list
            for (int i = 0; i < NormalIDIncluded.Length; ++i)
            {
                if (NormalIDIncluded[i])
                {
                    IwVector3d origNormal = mesh.NormalVectors[i];
                    // Normals go through TransformVector rather than TransformPoint. The stored
                    // value is the new normal minus the old one, times the normal's weight.
                    IwVector3d normalVec = nodeTransform.TransformVector(origNormal);
                    if (hasScale)
                    {
                        normalVec = normalVec.Multiply(scale);
                    }
                    normalVec = transform.TransformVector(normalVec);
                    normalVec = nodeTransformInv.TransformVector(normalVec);
                    IwVector3d normal = normalVec - origNormal;
                    translations.Add(new KeyValuePair<int, IwVector3d>(i, normal * NormalIDWeight[i]));
                }
            }

            // Output holds one entry per affected normal, however many normals were found.

            return translations;
        }

        /// <summary>
        /// Unlike ComputeVertexMovementsFromScale, scale is applied to the node-placed point
        /// directly rather than inside the frame of transform, and any scale vector of nonzero
        /// length counts as scaling. The weighted result is keyed by UniqueId.
        /// </summary>
        public static IwTArray<KeyValuePair<int, IwVector3d>> ComputeWeightedVertexMovementsFromScaleTransform(IwTArray<WeightedMeshVertex> vertices, IwVector3d scale, IwAxis2Placement transform, IwAxis2Placement nodeTransform)
        {
            IwTArray<KeyValuePair<int, IwVector3d>> translations = new IwTArray<KeyValuePair<int, IwVector3d>>(vertices.Size);
            IwAxis2Placement nodePlacementInv = nodeTransform.Invert();

            IwVector3d xAxis = transform.XAxis;
            IwVector3d yAxis = transform.YAxis;
            IwVector3d zAxis = transform.ZAxis;

            bool hasScale = false;
            if (scale.Length() > 0)
                hasScale = true;

            foreach (WeightedMeshVertex element in vertices)
            {
                IwMeshVertex vertex = element.Vertex;
                double weight = element.Weight;

                IwVector3d vertVec = nodeTransform.TransformPoint(vertex.Point);
                IwVector3d vertVecTran = vertVec;
                if (hasScale)
                {
                    vertVecTran = vertVec.Multiply(scale);
                }

                IwVector3d finaol = transform.TransformPoint(vertVecTran);
                finaol = nodePlacementInv.TransformPoint(finaol);

                IwVector3d translation = finaol - vertex.Point;
                translation = translation * weight;
                translations.Add(new KeyValuePair<int, IwVector3d>(vertex.UniqueId, translation));
            }

            return translations;
        }

        /// <summary>
        /// Serializes the whole mesh at the current version into a new stream and rewinds it to 0
        /// so a reader starts at the beginning; the caller owns the returned stream.
        /// </summary>
        public IwModelerErrorCodes WriteMeshToMemoryStream(IwMesh mesh, out MemoryStream stream)
        {
            stream = new MemoryStream();
            IwDatabaseIO database = new IwDatabaseIO(IwIOType.Output, stream);
            mesh.WriteToDB(IwMesh.CurrentVersion, database);
            stream.Flush();
            stream.Position = 0;
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// With undo disabled nothing is written and MemStream keeps whatever it held, which is
        /// null if no snapshot was ever taken.
        /// </summary>
        public IwModelerErrorCodes WriteMeshToUndoStream(IwMesh polyBrep)
        {
            if (UndoDisabled) { return IwModelerErrorCodes.Success; }

            WriteMeshToMemoryStream(polyBrep, out MemoryStream stream);
            MemStream = stream;
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Rewinds after reading so a later Undo can load the same snapshot again.
        /// </summary>
        public IwModelerErrorCodes ReadMeshFromMemoryStream(IwMesh mesh, MemoryStream stream)
        {
            IwDatabaseIO database = new IwDatabaseIO(IwIOType.Input, stream);
            mesh.ReadFromDB(IwMesh.CurrentVersion, database);
            stream.Position = 0;
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// A missing snapshot trips an assertion and returns UnknownError without touching the
        /// mesh.
        /// </summary>
        public IwModelerErrorCodes UpdateMeshFromUndoStream(IwMesh mesh)
        {
            if (MemStream != null)
            {
                ReadMeshFromMemoryStream(mesh, MemStream);
            }
            else
            {
                IwAssert.Fails();
                return IwModelerErrorCodes.UnknownError;
            }
            return IwModelerErrorCodes.Success;
        }
    }
}
