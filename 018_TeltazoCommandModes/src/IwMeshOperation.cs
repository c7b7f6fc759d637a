/*
 * Serves as the base of undoable mesh edits with two ways to undo: a whole-mesh snapshot in
 * MemStream, and sparse lists of prior vertex positions and normals that MoveVertices records and
 * UndoVertexMovement replays backwards. Subclasses supply ExecuteCommandInternal, and
 * ExecuteCommand wraps it and calls Undo when an IwException escapes. Static helpers turn scale
 * and transform inputs, optionally weighted per vertex, into deltas keyed by 1-based vertex ID.
 * Matching normal deltas come either from one inverse-transpose matrix or from re-averaging
 * deformed face normals. MoveVertices applies both delta lists in parallel and clears the mesh's
 * BVHTree.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SubCommands;

namespace Teltazo.CommandModes;

[Serializable]
[PersistedContract("psiw.commandmodes.iwmeshoperation", 1)]
public abstract class IwMeshOperation : IwUndoableOperation
{
    #region Private Fields

    /// <summary>
    /// Whole-mesh snapshot written by WriteMeshToUndoStream and read back by
    /// UpdateMeshFromUndoStream; it stays null until a snapshot is taken, and each new snapshot
    /// replaces the reference.
    /// </summary>
    [field: PersistedField(1)]
    protected internal MemoryStream MemStream { get; private set; }

    /// <summary>
    /// Pairs of vertex ID and the position that vertex had before MoveVertices moved it, one slot
    /// per movement, or none when undo was disabled.
    /// </summary>
    [field: PersistedField(2)]
    protected internal IwTArray<KeyValuePair<int, IwVector3d>> MoveVerticesUndo { get; private set; }

    /// <summary>
    /// Pairs of normal index (0-based, unlike the vertex IDs) and the normal held before
    /// MoveVertices changed it.
    /// </summary>
    [field: PersistedField(3)]
    protected internal IwTArray<KeyValuePair<int, IwVector3d>> MoveNormalsUndo { get; private set; }

    #endregion



    #region construction

    /// <summary>
    /// Starts with no snapshot and two empty undo lists, so UndoVertexMovement has nothing to
    /// replay until MoveVertices records moves.
    /// </summary>
    protected IwMeshOperation()
    {
        MemStream = null;
        MoveVerticesUndo = new IwTArray<KeyValuePair<int, IwVector3d>>();
        MoveNormalsUndo = new IwTArray<KeyValuePair<int, IwVector3d>>();
    }

    /// <summary>
    /// Disposes whichever undo lists this instance holds at the time; after SwapMoveUndo those are
    /// the lists received from the other operation.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (MemStream != null)
                MemStream.Dispose();

            MoveVerticesUndo.Dispose();
            MoveNormalsUndo.Dispose();
        }
    }

    #endregion

    #region public methods

    protected abstract IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh);

    public abstract IwModelerErrorCodes Update(IwMesh mesh);

    /// <summary>
    /// Only IwException is caught: Undo, as the subclass defines it, is called to roll back what
    /// ExecuteCommandInternal already changed, and UnknownError is returned; any other exception
    /// reaches the caller with the mesh as the failed step left it.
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

    public virtual IwModelerErrorCodes UndoVertexMovement(IwMesh mesh)
    {
        if (MoveVerticesUndo != null)
        {
            // Walks the records backwards so that, if one vertex ID was recorded more than once,
            // the earliest recorded position is written last and wins; vertices are found by ID,
            // and IDs no longer present in the mesh are skipped.
            for (int vertexIndex = MoveVerticesUndo.Size - 1; vertexIndex >= 0; vertexIndex--)
            {
                KeyValuePair<int, IwVector3d> vertexMovement = MoveVerticesUndo[vertexIndex];
                IwMeshVertex vertex = mesh.GetVertexFromID(vertexMovement.Key);

                if (vertex != null)
                {
                    vertex.Point = vertexMovement.Value;
                }
            }

            MoveVerticesUndo.ReSet();
        }

        if (MoveNormalsUndo != null)
        {
            // Normals are addressed directly by their stored 0-based index, with no lookup or
            // presence check.
            for (int normalIndex = MoveNormalsUndo.Size - 1; normalIndex >= 0; normalIndex--)
            {
                KeyValuePair<int, IwVector3d> normalMovement = MoveNormalsUndo[normalIndex];
                mesh.NormalVectors[normalMovement.Key] = normalMovement.Value;
            }

            MoveNormalsUndo.ReSet();
        }

        // Setting BVHTree to null after positions change means no tree computed before the restore
        // stays attached to the mesh.
        mesh.BVHTree = null;

        return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Default undo replays only recorded vertex and normal moves; snapshot-based operations
    /// override this to read MemStream instead.
    /// </summary>
    public virtual IwModelerErrorCodes Undo(IwMesh mesh)
    {
        return UndoVertexMovement(mesh);
    }

    public IwModelerErrorCodes MoveVertices(
        IwTArray<KeyValuePair<int, IwVector3d>> vertexMovements,
        IwTArray<KeyValuePair<int, IwVector3d>> normalMovements,
        IwMesh mesh)
    {
        // An empty movement list returns before anything is touched, so undo lists from an earlier
        // call keep their contents.
        if (vertexMovements.Size == 0)
        {
            return IwModelerErrorCodes.Success;
        }

        // Missing normal deltas are derived here, before any vertex moves, because
        // ComputeDeformedNormalMovements treats the current VertexPoints as the undeformed shape.
        normalMovements ??= ComputeDeformedNormalMovements(mesh, vertexMovements);

        // Each range covers about size / processor count movements, at least one: with 10
        // movements on 4 processors the chunk size is 2, giving ranges [0,2), [2,4), [4,6), [6,8)
        // and [8,10).
        int partitionCount = Environment.ProcessorCount;
        OrderablePartitioner<Tuple<int, int>> vertexRanges = Partitioner.Create(
            0,
            vertexMovements.Size,
            Math.Max(1, vertexMovements.Size / partitionCount));

        // Undo lists are sized to match the movement lists exactly, so each parallel range writes
        // only the slots of its own indices; with undo disabled they are sized to zero and never
        // written.
        MoveVerticesUndo.SetSizeExact(UndoDisabled ? 0 : vertexMovements.Size);
        MoveNormalsUndo.SetSizeExact(UndoDisabled ? 0 : normalMovements.Size);

        Parallel.ForEach(vertexRanges, (range) =>
        {
            for (int rangeIndex = range.Item1, rangeEnd = range.Item2; rangeIndex < rangeEnd; ++rangeIndex)
            {
                KeyValuePair<int, IwVector3d> vertexMovement = vertexMovements[rangeIndex];
                // Movement keys are 1-based vertex IDs while VertexPoints is 0-based, so ID 1 is
                // VertexPoints[0].
                int vertexIndex = vertexMovement.Key - 1;
                IwVector3d currentPoint = mesh.VertexPoints[vertexIndex];

                if (!UndoDisabled)
                {
                    // The position before the move is stored rather than the delta, so undo can
                    // assign it back directly.
                    MoveVerticesUndo[rangeIndex] = new KeyValuePair<int, IwVector3d>(vertexMovement.Key, currentPoint);
                }

                mesh.VertexPoints[vertexIndex] = currentPoint + vertexMovement.Value;
            }
        });

        // Skipped when there are no normal deltas or the mesh keeps no normal array.
        if (normalMovements.Size > 0 && mesh.NormalVectors != null)
        {
            OrderablePartitioner<Tuple<int, int>> normalRanges = Partitioner.Create(
                0,
                normalMovements.Size,
                Math.Max(1, normalMovements.Size / partitionCount));

            Parallel.ForEach(normalRanges, (range) =>
            {
                for (int rangeIndex = range.Item1, rangeEnd = range.Item2; rangeIndex < rangeEnd; ++rangeIndex)
                {
                    KeyValuePair<int, IwVector3d> normalMovement = normalMovements[rangeIndex];
                    int normalIndex = normalMovement.Key;
                    IwVector3d currentNormal = mesh.NormalVectors[normalIndex];

                    if (!UndoDisabled)
                    {
                        MoveNormalsUndo[rangeIndex] = new KeyValuePair<int, IwVector3d>(normalMovement.Key, currentNormal);
                    }

                    // The moved normal is renormalized; if current plus delta is zero or not
                    // finite, the current normal, normalized, is kept instead.
                    mesh.NormalVectors[normalIndex] = NormalizeNormal(
                        currentNormal + normalMovement.Value,
                        currentNormal);
                }
            });
        }

        // Vertex positions changed, so the BVHTree is cleared, as UndoVertexMovement also does.
        mesh.BVHTree = null;

        return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Generate a new set of vertices representing a transformation of the get of selected vertices
    /// </summary>
    public static IwTArray<KeyValuePair<int, IwVector3d>> ComputeVertexMovementsFromScale(IwMesh mesh, IwTArray<int> vertexIDs,
        IwVector3d scale, IwAxis2Placement transform, IwAxis2Placement nodePlacement)
    {
        // Result holds one entry per input ID, in input order, keyed by the same 1-based ID and
        // holding the offset from the current position to the scaled one.
        IwTArray<KeyValuePair<int, IwVector3d>> vertexMovements = new IwTArray<KeyValuePair<int, IwVector3d>>(vertexIDs.Size);

        IwAxis2Placement nodeInv = nodePlacement.Invert();

        // right handed coordinate system constructed from the scale axis
        IwVector3d xAxis = transform.XAxis;
        IwVector3d yAxis = transform.YAxis;
        IwVector3d zAxis = transform.ZAxis;

        // Each point is taken into the frame of transform, scaled componentwise there and mapped
        // back, so the scale acts along that frame's axes: with scale (3,1,1) a point at local
        // (2,5,0) ends at local (6,5,0).
        foreach (int vertID in vertexIDs)
        {
            // Vertex IDs are 1-based, so ID n reads VertexPoints[n - 1].
            int vertIndex = vertID - 1;

            // the vertex point in node space
            IwVector3d nodePoint = nodePlacement.TransformPoint(mesh.VertexPoints[vertIndex]);

            // transform it into the scaling reference direction
            IwVector3d transformedPoint = transform.InvertPoint3d(nodePoint);

            // apply the scale factor
            IwVector3d scaledPoint = transformedPoint.Multiply(scale);

            // then do the inverse transformation to go back to node space
            IwVector3d invXformedScaledPoint = transform.TransformPoint(scaledPoint);

            // then do the inverse transformation to go back to world space
            invXformedScaledPoint = nodeInv.TransformPoint(invXformedScaledPoint);

            // create a vector representing the movement of the vertex
            IwVector3d movement = invXformedScaledPoint - mesh.VertexPoints[vertIndex];

            vertexMovements.Add(new KeyValuePair<int, IwVector3d>(vertID, movement));
        }

        return vertexMovements;
    }

    /// <summary>
    /// Same chain as the scale version, but the point is mapped through transform directly instead
    /// of being scaled inside its frame; each delta is relative to the untouched VertexPoints
    /// entry.
    /// </summary>
    public static IwTArray<KeyValuePair<int, IwVector3d>> ComputeVertexMovementsFromTransform(IwMesh mesh, IwTArray<int> vertexIDs,
        IwAxis2Placement transform, IwAxis2Placement nodePlacement)
    {
        IwTArray<KeyValuePair<int, IwVector3d>> vertexMovements = new IwTArray<KeyValuePair<int, IwVector3d>>(vertexIDs.Size);
        IwAxis2Placement nodeInv = nodePlacement.Invert();

        foreach (int vertID in vertexIDs)
        {
            int vertIndex = vertID - 1;

            // the vertex point in node space
            IwVector3d refPoint = mesh.VertexPoints[vertIndex];

            // the vertex point in node space
            IwVector3d nodePoint = nodePlacement.TransformPoint(refPoint);

            // transform it by the ref frame
            IwVector3d transformedPoint = transform.TransformPoint(nodePoint);

            // then do the inverse transformation to go back to node space
            transformedPoint = nodeInv.TransformPoint(transformedPoint);

            // create a vector representing the movement of the vertex
            IwVector3d movement = transformedPoint - refPoint;

            vertexMovements.Add(new KeyValuePair<int, IwVector3d>(vertID, movement));
        }

        return vertexMovements;
    }

    /// <summary>
    /// Exchanges the two operations' undo list references without copying elements, so afterwards
    /// this instance replays the moves previous recorded and the other way round; MemStream is not
    /// exchanged, and each list is disposed by whichever instance then holds it.
    /// </summary>
    public void SwapMoveUndo(IwMeshOperation previous)
    {
        IwTArray<KeyValuePair<int, IwVector3d>> temp = previous.MoveVerticesUndo;
        previous.MoveVerticesUndo = MoveVerticesUndo;
        MoveVerticesUndo = temp;

        temp = previous.MoveNormalsUndo;
        previous.MoveNormalsUndo = MoveNormalsUndo;
        MoveNormalsUndo = temp;
        
    }

    /// <summary>
    /// The caller owns the new stream; it is written with IwMesh.CurrentVersion and rewound to
    /// position 0 so a reader starts at the beginning without seeking.
    /// </summary>
    public IwModelerErrorCodes WriteMeshToMemoryStream(IwMesh mesh, out MemoryStream stream)
    {
        stream = new MemoryStream();

        IwDatabaseIO databaseIO = new IwDatabaseIO(IwIOType.WriteToDatabase, stream);

        //Write the entire input mesh to the stream.
        mesh.WriteToDB(IwMesh.CurrentVersion, databaseIO);

        stream.Flush();

        stream.Position = 0;

        return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// With undo disabled no snapshot is taken and MemStream keeps its earlier value; otherwise the
    /// new snapshot replaces the reference.
    /// </summary>
    public IwModelerErrorCodes WriteMeshToUndoStream(IwMesh polyBrep)
    {
        if (UndoDisabled)
            return IwModelerErrorCodes.Success;

        MemoryStream stream;
        WriteMeshToMemoryStream(polyBrep, out stream);
        MemStream = stream;

        return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Reads into the given mesh object instead of creating one, then rewinds the stream so the
    /// same snapshot can be read again by a later undo.
    /// </summary>
    public IwModelerErrorCodes ReadMeshFromMemoryStream(IwMesh mesh, MemoryStream stream)
    {
        //Create a dummy structure.
        IwDatabaseIO databaseIO = new IwDatabaseIO(IwIOType.ReadFromDatabase, stream);

        //Reading a mesh from a memory stream.
        mesh.ReadFromDB(IwMesh.CurrentVersion, databaseIO);
        stream.Position = 0;

        return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Undo for snapshot-based operations; with no snapshot it asserts and reports UnknownError
    /// without touching the mesh.
    /// </summary>
    public IwModelerErrorCodes UpdateMeshFromUndoStream(IwMesh mesh)
    {
        if (MemStream != null)
            ReadMeshFromMemoryStream(mesh, MemStream);
        else
        {
            IwAssert.Fails();
            return IwModelerErrorCodes.UnknownError;
        }
        return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Weighted form of ComputeVertexMovementsFromTransform: vertices come as objects keyed by
    /// UniqueId, and each delta is scaled by its weight along the straight line between old and new
    /// point, so a full delta of (4,0,0) with weight 0.25 becomes (1,0,0) and weight 0 leaves the
    /// vertex still.
    /// </summary>
    public static IwTArray<KeyValuePair<int, IwVector3d>> ComputeWeightedVertexMovementsFromTransform(IwTArray<WeightedMeshVertex> vertices,
        IwAxis2Placement transform, IwAxis2Placement nodePlacement)
    {
        IwTArray<KeyValuePair<int, IwVector3d>> vertexMovements = new IwTArray<KeyValuePair<int, IwVector3d>>(vertices.Size);

        IwAxis2Placement nodeInv = nodePlacement.Invert();

        foreach (WeightedMeshVertex weightedVertex in vertices)
        {
            IwMeshVertex vertex = weightedVertex.Vertex;
            double weight = weightedVertex.Weight;

            // the vertex point in node space
            IwVector3d nodePoint = nodePlacement.TransformPoint(vertex.Point);

            // transform it by the ref frame
            IwVector3d transformedPoint = transform.TransformPoint(nodePoint);

            // then do the inverse transformation to go back to node space
            transformedPoint = nodeInv.TransformPoint(transformedPoint);

            // create a vector representing the movement of the vertex
            IwVector3d movement = transformedPoint - vertex.Point;

            // apply the weight
            movement *= weight;

            vertexMovements.Add(new KeyValuePair<int, IwVector3d>(vertex.UniqueId, movement));
        }

        return vertexMovements;
    }

    /// <summary>
    /// Compute normal-space movement deltas from a node transform applied to weighted vertices.
    /// </summary>
    /// <param name="vertices">The weighted mesh vertices.</param>
    /// <param name="mesh">The mesh providing per face-vertex normals.</param>
    /// <param name="scale">The node scale applied before transform.</param>
    /// <param name="transform">The node transform to apply to each vertex.</param>
    /// <param name="nodeTransform">The node's world placement.</param>
    /// <returns>The normal vector movement deltas.</returns>
    public static IwTArray<KeyValuePair<int, IwVector3d>> ComputeNormalMovementsFromScaleTransform(IwTArray<WeightedMeshVertex> vertices, IwMesh mesh,
        IwVector3d scale, IwAxis2Placement transform, IwAxis2Placement nodeTransform)
    {
        IwTArray<KeyValuePair<int, IwVector3d>> normalMovements = new();

        // Returns an empty list when the mesh has no normals or no vertices.
        if (mesh.NormalVectors == null ||
            mesh.NormalVectors.Size == 0 ||
            mesh.NumberOfVertices == 0)
        {
            return normalMovements;
        }

        // Weight table indexed by UniqueId - 1; vertices absent from the list keep weight 0, so
        // the weight counts as uniform only when every mesh vertex is listed with one weight or
        // every listed weight is 0.
        double[] weights = new double[mesh.NumberOfVertices];

        foreach (WeightedMeshVertex weightedVertex in vertices)
        {
            weights[weightedVertex.Vertex.UniqueId - 1] = weightedVertex.Weight;
        }

        bool uniformWeight = true;
        // The reference weight is that of vertex ID 1, and it is also the weight
        // TransformDirection blends with.
        double weight = weights[0];

        foreach (double sampleWeight in weights)
        {
            uniformWeight &= sampleWeight == weight;
        }

        IwAxis2Placement nodeInv = nodeTransform.Invert();

        // A zero-length scale vector means no scaling rather than a collapse to a point.
        bool haveScale = scale.Length() > 0;

        // Maps a direction through the same chain as the point helpers (node placement, optional
        // componentwise scale, transform, inverse node placement) and blends it with the unchanged
        // direction by weight: weight 1 gives the full map, weight 0 the identity.
        IwVector3d TransformDirection(IwVector3d direction)
        {
            IwVector3d worldDirection = nodeTransform.TransformVector(direction);

            if (haveScale)
            {
                worldDirection = worldDirection.Multiply(scale);
            }

            IwVector3d transformedDirection = nodeInv.TransformVector(
                transform.TransformVector(worldDirection));

            return direction + (transformedDirection - direction) * weight;
        }

        // Images of the three unit axes are the columns of the blended linear map, called M here.
        IwVector3d columnX = TransformDirection(IwVector3d.UnitX);
        IwVector3d columnY = TransformDirection(IwVector3d.UnitY);
        IwVector3d columnZ = TransformDirection(IwVector3d.UnitZ);

        // Operator * on vectors is the cross product, as in the face normal sums below; the matrix
        // whose columns are these three products equals det(M) times the inverse transpose of M,
        // the map that carries normals.
        IwVector3d cofactorX = columnY * columnZ;
        IwVector3d cofactorY = columnZ * columnX;
        IwVector3d cofactorZ = columnX * columnY;
        // The triple product X · (Y × Z) is det(M), tested against the product of column lengths
        // so the test is relative: columns (2,0,0), (0,2,0), (0,0,2) give 8 and 8 and pass, while
        // scale (1,1,0) with identity placements zeroes the Z column, det is 0, and the per-face
        // path below runs.
        double determinant = columnX.Dot(cofactorX);
        double matrixScale = columnX.Length() * columnY.Length() * columnZ.Length();

        if (uniformWeight &&
            double.IsFinite(determinant) &&
            Math.Abs(determinant) > 1e-12 * matrixScale)
        {
            // A uniform weight of 0 is the identity, so no normal moves.
            if (weight == 0)
            {
                return normalMovements;
            }

            // Every normal gets an entry on this path, including zero deltas.
            for (int normalIndex = 0; normalIndex < mesh.NormalVectors.Size; normalIndex++)
            {
                IwVector3d normal = mesh.NormalVectors[normalIndex];
                // Multiplying by the sign of det instead of dividing by det keeps mirroring maps
                // from flipping normals and leaves the length to NormalizeNormal; with the 2x
                // example the cofactor columns are (4,0,0), (0,4,0), (0,0,4), so (0,0,1) becomes
                // (0,0,4), normalizes back to (0,0,1) and yields a zero delta.
                IwVector3d movedNormal = new IwVector3d(
                    cofactorX.x * normal.x + cofactorY.x * normal.y + cofactorZ.x * normal.z,
                    cofactorX.y * normal.x + cofactorY.y * normal.y + cofactorZ.y * normal.z,
                    cofactorX.z * normal.x + cofactorY.z * normal.y + cofactorZ.z * normal.z) * Math.Sign(determinant);

                normalMovements.Add(new KeyValuePair<int, IwVector3d>(
                    normalIndex,
                    NormalizeNormal(movedNormal, normal) - normal));
            }

            return normalMovements;
        }

        // Non-uniform weight or a near-singular map: compute vertex deltas without applying them
        // and rebuild normals from the deformed faces; the temporary delta list is disposed once
        // the normals are derived.
        IwTArray<KeyValuePair<int, IwVector3d>> vertexMovements = ComputeWeightedVertexMovementsFromScaleTransform(
            vertices,
            scale,
            transform,
            nodeTransform);

        using (vertexMovements)
        {
            return ComputeDeformedNormalMovements(mesh, vertexMovements);
        }
    }

    /// <summary>
    /// Derives normal deltas for a set of vertex deltas without changing the mesh: only normals
    /// used by a face with a moved vertex are returned, each as the renormalized area-weighted sum
    /// of the deformed normals of every face using it, minus the current normal.
    /// </summary>
    private static IwTArray<KeyValuePair<int, IwVector3d>> ComputeDeformedNormalMovements(IwMesh mesh,
        IwTArray<KeyValuePair<int, IwVector3d>> movements)
    {
        IwTArray<KeyValuePair<int, IwVector3d>> normalMovements = new();

        if (mesh.NormalVectors == null || mesh.NormalVectors.Size == 0)
        {
            return normalMovements;
        }

        // Maps a flat face-corner position to its normal index, or -1 when the mesh has no
        // face-normal table or the corner lies past its end.
        int NormalIndex(int corner)
        {
            if (mesh.FaceNormalIndicies == null ||
                corner >= mesh.FaceNormalIndicies.Size)
            {
                return -1;
            }

            return mesh.FaceNormalIndicies[corner];
        }

        IwVector3d[] deformedPoints = new IwVector3d[mesh.NumberOfVertices];
        bool[] deformedVertex = new bool[deformedPoints.Length];

        for (int vertexIndex = 0; vertexIndex < deformedPoints.Length; vertexIndex++)
        {
            deformedPoints[vertexIndex] = mesh.VertexPoints[vertexIndex];
        }

        // Keys are 1-based IDs, so key n adds to slot n - 1 and repeated keys add up; only a
        // nonzero delta marks a vertex as moved.
        foreach (KeyValuePair<int, IwVector3d> movement in movements)
        {
            int vertexIndex = movement.Key - 1;
            deformedPoints[vertexIndex] += movement.Value;
            deformedVertex[vertexIndex] |= movement.Value.LengthSquared() > 0;
        }

        bool[] deformedNormal = new bool[mesh.NormalVectors.Size];
        // Face corners lie in flat per-corner arrays walked with a running base: a triangle
        // followed by a quad uses corners 0-2, then 3-6; face vertex indices are used here as
        // 0-based positions.
        int faceCornerBase = 0;

        for (int faceIndex = 0; faceIndex < mesh.NumberOfFaces; faceIndex++)
        {
            int vertexCount = mesh.FaceVertexCounts[faceIndex];
            bool affected = false;

            for (int corner = 0; corner < vertexCount; corner++)
            {
                affected |= deformedVertex[mesh.FaceVertexIndicies[faceCornerBase + corner]];
            }

            // Every normal referenced by a corner of an affected face is recomputed, even at
            // corners whose own vertex did not move.
            if (affected)
            {
                for (int corner = 0; corner < vertexCount; corner++)
                {
                    int normalIndex = NormalIndex(faceCornerBase + corner);
                    if (normalIndex >= 0 && normalIndex < deformedNormal.Length)
                    {
                        deformedNormal[normalIndex] = true;
                    }
                }
            }

            faceCornerBase += vertexCount;
        }

        // Face accumulators are scratch only for affected normals; consumers
        // still receive the existing sparse delta format containing changes only.
        IwVector3d[] deformedNormals = new IwVector3d[deformedNormal.Length];
        HashSet<int> affectedNormals = new();

        faceCornerBase = 0;

        for (int faceIndex = 0; faceIndex < mesh.NumberOfFaces; faceIndex++)
        {
            int vertexCount = mesh.FaceVertexCounts[faceIndex];
            // This pass visits all faces, affected or not, that reference a flagged normal, so a
            // shared normal is averaged over every face using it; the set holds each flagged
            // normal once per face even when several corners share it.
            affectedNormals.Clear();

            for (int corner = 0; corner < vertexCount; corner++)
            {
                int normalIndex = NormalIndex(faceCornerBase + corner);

                if (normalIndex >= 0 &&
                    normalIndex < deformedNormal.Length &&
                    deformedNormal[normalIndex])
                {
                    affectedNormals.Add(normalIndex);
                }
            }

            // Faces with fewer than three corners have no area and add nothing.
            if (affectedNormals.Count > 0 && vertexCount >= 3)
            {
                int originalVertex = mesh.FaceVertexIndicies[faceCornerBase];
                IwVector3d deformedFaceNormal = IwVector3d.Zero;
                IwVector3d originalFaceNormal = IwVector3d.Zero;

                // Fan triangulation from the first corner: a quad v0..v3 gives triangles
                // (v0,v1,v2) and (v0,v2,v3); summed cross products yield a normal twice the face
                // area long, so larger faces weigh more.
                for (int fan = 1; fan + 1 < vertexCount; fan++)
                {
                    int deformedVertex1 = mesh.FaceVertexIndicies[faceCornerBase + fan];
                    int deformedVertex2 = mesh.FaceVertexIndicies[faceCornerBase + fan + 1];

                    deformedFaceNormal +=
                        (deformedPoints[deformedVertex1] - deformedPoints[originalVertex]) *
                        (deformedPoints[deformedVertex2] - deformedPoints[originalVertex]);

                    originalFaceNormal +=
                        (mesh.VertexPoints[deformedVertex1] - mesh.VertexPoints[originalVertex]) *
                        (mesh.VertexPoints[deformedVertex2] - mesh.VertexPoints[originalVertex]);
                }

                foreach (int normalIndex in affectedNormals)
                {
                    // The undeformed face normal is compared with the stored normal, so a face
                    // whose stored normal points the opposite way contributes with flipped sign
                    // and the normal keeps its side.
                    deformedNormals[normalIndex] += originalFaceNormal.Dot(mesh.NormalVectors[normalIndex]) < 0
                        ? -deformedFaceNormal
                        : deformedFaceNormal;
                }
            }

            faceCornerBase += vertexCount;
        }

        // Output stays sparse, holding only flagged normals; a zero sum falls back to the current
        // normal and so gives a zero delta.
        for (int normalIndex = 0; normalIndex < deformedNormal.Length; normalIndex++)
        {
            if (!deformedNormal[normalIndex])
            {
                continue;
            }

            normalMovements.Add(new KeyValuePair<int, IwVector3d>(
                normalIndex,
                NormalizeNormal(deformedNormals[normalIndex], mesh.NormalVectors[normalIndex]) - mesh.NormalVectors[normalIndex]));
        }

        return normalMovements;
    }

    /// <summary>
    /// Returns the unit vector of normal, else of fallback when normal is zero or not finite, else
    /// UnitZ; for example (0,0,0) with fallback (0,3,0) gives (0,1,0).
    /// </summary>
    private static IwVector3d NormalizeNormal(IwVector3d normal, IwVector3d fallback)
    {
        double length = normal.Length();

        if (double.IsFinite(length) && length > 0)
        {
            return normal / length;
        }

        length = fallback.Length();

        return double.IsFinite(length) && length > 0
            ? fallback / length
            : IwVector3d.UnitZ;
    }

    /// <summary>
    /// Unlike ComputeVertexMovementsFromScale, the scale is applied componentwise right after
    /// nodeTransform instead of inside the frame of transform, and is skipped for a zero-length
    /// scale; transform and nodeInv follow, and the delta is multiplied by the vertex weight,
    /// matching the direction chain used for normals above.
    /// </summary>
    public static IwTArray<KeyValuePair<int, IwVector3d>> ComputeWeightedVertexMovementsFromScaleTransform(IwTArray<WeightedMeshVertex> vertices,
        IwVector3d scale, IwAxis2Placement transform, IwAxis2Placement nodeTransform)
    {
        IwTArray<KeyValuePair<int, IwVector3d>> vertexMovements = new IwTArray<KeyValuePair<int, IwVector3d>>(vertices.Size);

        IwAxis2Placement nodeInv = nodeTransform.Invert();

        // right handed coordinate system constructed from the scale axis
        IwVector3d xAxis = transform.XAxis;
        IwVector3d yAxis = transform.YAxis;
        IwVector3d zAxis = transform.ZAxis;

        bool transformNeedsScale = false;
        if (scale.Length() > 0)
        {
            transformNeedsScale = true;
        }

        foreach (WeightedMeshVertex weightedVertex in vertices)
        {
            IwMeshVertex vertex = weightedVertex.Vertex;
            double weight = weightedVertex.Weight;

            // the vertex point in node space
            IwVector3d nodePoint = nodeTransform.TransformPoint(vertex.Point);

            // apply scale factors
            IwVector3d transformedPoint = nodePoint;
            if (transformNeedsScale)
            {
                transformedPoint = nodePoint.Multiply(scale);
            }

            // then do the inverse transformation to go back to node space
            IwVector3d invXformedScaledPoint = transform.TransformPoint(transformedPoint);

            // then do the inverse transformation to go back to world space
            invXformedScaledPoint = nodeInv.TransformPoint(invXformedScaledPoint);

            // create a vector representing the movement of the vertex
            IwVector3d movement = invXformedScaledPoint - vertex.Point;

            // apply the weight
            movement *= weight;

            vertexMovements.Add(new KeyValuePair<int, IwVector3d>(vertex.UniqueId, movement));
        }

        return vertexMovements;
    }
}

#endregion
