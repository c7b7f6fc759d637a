/*
 * Base for undoable mesh operations: ExecuteCommand runs a subclass's ExecuteCommandInternal and,
 * on an IwException, calls Undo and reports UnknownError. Two undo paths share state here.
 * MoveVertices records old positions and normals in MoveVerticesUndo and MoveNormalsUndo, which
 * UndoVertexMovement and Undo replay and clear. WriteMeshToUndoStream keeps a serialized copy of
 * the whole mesh in MemStream for UpdateMeshFromUndoStream. Static helpers turn placements, scales
 * and weights into the offset lists that MoveVertices applies, and UndoDisabled stops recording in
 * both paths.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SubCommands 
{
	[Serializable]
	public abstract class IwMeshOperation : IDisposable
	{
		/// <summary>
		/// When true, MoveVertices does not save old values and WriteMeshToUndoStream takes no
		/// snapshot.
		/// </summary>
		public bool UndoDisabled { get; set; }

		/// <summary>
		/// Latest serialized mesh snapshot; it is null until WriteMeshToUndoStream runs with undo
		/// enabled, and it is disposed together with the operation.
		/// </summary>
		protected internal MemoryStream MemStream { get; private set; }

		/// <summary>
		/// Pairs of one-based vertex ID and that vertex's position before the move, where slot i
		/// matches movement i.
		/// </summary>
		protected internal IwTArray< KeyValuePair< int, IwVector3d > > MoveVerticesUndo { get; private set; }
		/// <summary>
		/// Pairs of zero-based normal index and that normal's value before the move.
		/// </summary>
		protected internal IwTArray< KeyValuePair< int, IwVector3d > > MoveNormalsUndo { get; private set; }

		protected IwMeshOperation()
		{
			 MemStream = null;

			 MoveVerticesUndo = new IwTArray< KeyValuePair< int, IwVector3d > >();
			 MoveNormalsUndo = new IwTArray< KeyValuePair< int, IwVector3d > >();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases the snapshot stream and both undo arrays; when disposing is false, nothing is
		/// released.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (MemStream != null)
				{
					MemStream.Dispose();
				}

				MoveVerticesUndo.Dispose();
				MoveNormalsUndo.Dispose();
			}
		}
		
		/// <summary>
		/// Only IwException triggers the rollback through Undo; any other exception propagates to
		/// the caller with the mesh as it was left.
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
				return(IwModelerErrorCodes.UnknownError);
			}
		}

		protected abstract IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh);


		//undo and redo
		public abstract IwModelerErrorCodes Update(IwMesh mesh);

		/// <summary>
		/// Restores vertices and normals from the recorded pairs and clears both lists, keeping the
		/// recorded normals instead of recomputing them. Entries are applied from last to first, so
		/// when a key appears more than once, the value at the lowest index is the one that
		/// remains.
		/// </summary>
		public virtual IwModelerErrorCodes UndoVertexMovement(IwMesh mesh)
		{
			if (MoveVerticesUndo != null)
			{
				for (int i = MoveVerticesUndo.Size - 1; i >= 0; i--)
				{
					KeyValuePair<int, IwVector3d> update = MoveVerticesUndo[i];
					IwMeshVertex vert = mesh.GetVertexFromID(update.Key);

					//should point to a vertex
					if (vert != null)
					{
						vert.Point = update.Value;
					}

				}
				// Clearing stops the same old values from being applied again by a later undo or
				// update.
				MoveVerticesUndo.ReSet();
			}

			if (MoveNormalsUndo != null)
			{
				for (int i = MoveNormalsUndo.Size - 1; i >= 0; i--)
				{
					KeyValuePair<int, IwVector3d> update = MoveNormalsUndo[i];
					mesh.NormalVectors[update.Key] = update.Value;
				}
				MoveNormalsUndo.ReSet();
			}
			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Restores vertex positions only, then recomputes normals with ComputeNormals instead of
		/// replaying MoveNormalsUndo; the recorded pairs are applied in reverse order and then
		/// cleared.
		/// </summary>
		public virtual IwModelerErrorCodes Undo(IwMesh mesh)
		{
			if (MoveVerticesUndo != null)
			{
				for (int i = MoveVerticesUndo.Size - 1; i >= 0; i--)
				{
					KeyValuePair<int, IwVector3d> update = MoveVerticesUndo[i];
					mesh.GetVertexFromID(update.Key).Point = update.Value;
				}
				MoveVerticesUndo.ReSet();
			}
			mesh.ComputeNormals(20);
		
			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Adds each offset to its vertex, and each normal offset to its normal, in place and in
		/// parallel, after saving the old value at the same index in the undo arrays. Each index is
		/// handled by exactly one range, so different threads never write the same undo slot. An
		/// empty vertex list returns Success at once, leaving the undo arrays, the normals and
		/// BVHTree untouched.
		/// </summary>
		public IwModelerErrorCodes MoveVertices(IwTArray<KeyValuePair<int, IwVector3d>> vertexMovements, 
												IwTArray<KeyValuePair<int, IwVector3d>> normalMovements, 
												IwMesh mesh)
		{
			// If there are no vertices to move, return immediately.
			if (vertexMovements.Size == 0)
			{
				return IwModelerErrorCodes.Success;
			}

			// Utilizing a dynamic thread count based on the number of logical processors.
			int threadCount = Environment.ProcessorCount;

			// Creating dynamically sized partitions for vertexMovements
			// which divides the work evenly among threads and minimizes overhead when there are fewer vertices.
			var vertexPartitioner = Partitioner.Create(0, vertexMovements.Size, Math.Max(1, vertexMovements.Size / threadCount));

			// Sizing the MoveVerticesUndo array based on the number of movements
			MoveVerticesUndo.SetSizeExact(vertexMovements.Size);
			// The normal undo array is sized only when normal offsets are supplied.
			if (normalMovements != null)
			{
				MoveNormalsUndo.SetSizeExact(normalMovements.Size);
			}

			// Parallel loop for vertex movements
			Parallel.ForEach(vertexPartitioner, (range) =>
			{
				// Ranges are cut in chunks of max(1, n / ProcessorCount): 1000 movements on 8
				// processors give chunks of 125, and 5 movements give 5 / 8 = 0, raised to 1, so
				// each vertex forms its own range.
				for (int i = range.Item1; i < range.Item2; i++)
				{
					KeyValuePair<int, IwVector3d> movement = vertexMovements[i];

					// Vertex ids are one-based, VertexPoints is zero-based.
					int vertexIndex = movement.Key - 1;
					// The index is ID - 1, so vertex ID 1 reads VertexPoints[0].
					IwVector3d point = mesh.VertexPoints[vertexIndex]; //direct is faster then mesh.GetVertexFromID(movement.Key).Point;

					if (!UndoDisabled)
					{
						MoveVerticesUndo[i] = new KeyValuePair<int, IwVector3d>(movement.Key, point); // GetVertexPoint
					}

					mesh.VertexPoints[vertexIndex] += movement.Value; //IMPORTANT: mesh has direct vertex point access
				}
			});

			// Normals move only when both the offsets and the mesh's normal array exist.
			if(normalMovements != null && mesh.NormalVectors != null)
			{

				var normalPartitioner = Partitioner.Create(0, normalMovements.Size, Math.Max(1, normalMovements.Size / threadCount));

					// Parallel loop for normal movements, if 'normalMovements' is not null.
					Parallel.ForEach(normalPartitioner, (range) =>
					{
						for (int i = range.Item1; i < range.Item2; i++)
						{
							KeyValuePair<int, IwVector3d> movement = normalMovements[i];
							// Normal keys are used as indices without any offset, unlike vertex
							// IDs.
							int normalIndex = movement.Key;

							// Simply move the normal without resetting it to avoid deadlock potential this is expensive
							IwVector3d normal = mesh.NormalVectors[normalIndex];

							if (!UndoDisabled)
							{
								MoveNormalsUndo[i] = new KeyValuePair<int, IwVector3d>(movement.Key, normal); 
							}

							mesh.NormalVectors[normalIndex] += movement.Value;
						}
					});
			}

			mesh.BVHTree = null; //trigger a reset

			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Computes, for each one-based vertex ID, the offset that scales its point in transform's
		/// frame. The point goes into node space with nodePlacement, into transform's local frame
		/// with InvertPoint3d, is multiplied by scale, and then goes back through transform and the
		/// inverse of nodePlacement. With identity placements and scale (2,2,2), point (1,0,3)
		/// becomes (2,0,6), which gives offset (1,0,3).
		/// </summary>
		public static IwTArray<KeyValuePair<int, IwVector3d>> ComputeVertexMovementsFromScale(IwMesh mesh, 
																				  IwTArray<int> vertexIDs, 
																				  IwVector3d scale, 
																				  IwAxis2Placement transform,
																				  IwAxis2Placement nodePlacement)
		{
			var vertexMovements = new IwTArray<KeyValuePair<int, IwVector3d>>(vertexIDs.Size);

			IwAxis2Placement inverse = nodePlacement.Invert();

			IwVector3d x = transform.XAxis;
			IwVector3d y = transform.YAxis;
			IwVector3d z = transform.ZAxis;

			foreach (int vertexID in vertexIDs)
			{
				int vertexIndex = vertexID - 1; // calculate once
				IwVector3d internalPoint = nodePlacement.TransformPoint(mesh.VertexPoints[vertexIndex]);
				IwVector3d newPoint = transform.InvertPoint3d(internalPoint);
				newPoint = newPoint.Multiply(scale);
				newPoint = transform.TransformPoint(newPoint);
				
				newPoint = inverse.TransformPoint(newPoint);

				IwVector3d movement = newPoint - mesh.VertexPoints[vertexIndex];

				vertexMovements.Add(new KeyValuePair<int, IwVector3d>(vertexID, movement));
			}

			return vertexMovements;
		}

		/// <summary>
		/// Follows the same path without the local-frame scale step: into node space, through
		/// transform, then back. With an identity nodePlacement and a transform that only
		/// translates by (0,0,5), every vertex gets offset (0,0,5).
		/// </summary>
		public static IwTArray<KeyValuePair<int, IwVector3d>> ComputeVertexMovementsFromTransform(IwMesh mesh, 
																				  IwTArray<int> vertexIDs, 
																				  IwAxis2Placement transform,
																				  IwAxis2Placement nodePlacement)
		{
			var vertexMovements = new IwTArray<KeyValuePair<int, IwVector3d>>(vertexIDs.Size);

			IwAxis2Placement inverse = nodePlacement.Invert();

			foreach (int vertexID in vertexIDs)
			{
				int vertexIndex = vertexID - 1; // calculate once

				IwVector3d currentPoint = mesh.VertexPoints[vertexIndex];
				IwVector3d internalPoint = nodePlacement.TransformPoint( currentPoint );
				
				IwVector3d newPoint = transform.TransformPoint( internalPoint );
				
				newPoint = inverse.TransformPoint(newPoint);

				IwVector3d movement = newPoint - currentPoint;

				vertexMovements.Add(new KeyValuePair<int, IwVector3d>(vertexID, movement));
			}

			return vertexMovements;
		}

		/// <summary>
		/// Only the vertex undo arrays are exchanged; each operation keeps its own MoveNormalsUndo.
		/// </summary>
		public void SwapMoveUndo(IwMeshOperation previous)
		{
			IwTArray< KeyValuePair< int, IwVector3d > > temp = previous.MoveVerticesUndo;
			previous.MoveVerticesUndo = MoveVerticesUndo;
			MoveVerticesUndo = temp;
		}

		/// <summary>
		/// Rewinding to position 0 after writing lets a reader start at the beginning of the
		/// stream.
		/// </summary>
		public IwModelerErrorCodes WriteMeshToMemoryStream(IwMesh mesh, out MemoryStream stream)
		{
			stream = new MemoryStream();
			IwDatabaseIO dbIO = new IwDatabaseIO(IwIOType.WriteToDatabase, stream);

			mesh.WriteToDB(IwMesh.CurrentVersion, dbIO);

			stream.Flush();
			stream.Position = 0;

			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// When undo is disabled, nothing is written and MemStream keeps any earlier snapshot;
		/// otherwise the new stream replaces it.
		/// </summary>
		public IwModelerErrorCodes WriteMeshToUndoStream(IwMesh polyBrep)
		{
			if (UndoDisabled)
			{
				return IwModelerErrorCodes.Success;
			}
			MemoryStream stream;
			WriteMeshToMemoryStream(polyBrep, out stream);
			MemStream = stream;

			return IwModelerErrorCodes.Success;
		}

		public IwModelerErrorCodes ReadMeshFromMemoryStream(IwMesh mesh, MemoryStream stream)
		{
			IwDatabaseIO dbIO = new IwDatabaseIO(IwIOType.ReadFromDatabase, stream);

			mesh.ReadFromDB(IwMesh.CurrentVersion, dbIO);

			// Rewinding after the read lets the same snapshot be restored again by a later undo.
			stream.Position = 0;

			return IwModelerErrorCodes.Success;
		}

		public IwModelerErrorCodes UpdateMeshFromUndoStream(IwMesh mesh)
		{
			if (MemStream != null)
			{
				ReadMeshFromMemoryStream(mesh, MemStream);
			}
			else
			{
				// With no snapshot, the mesh is left unchanged and UnknownError is returned after
				// the assert.
				IwAssert.Fails();
				return IwModelerErrorCodes.UnknownError;
			}

			return IwModelerErrorCodes.Success;
		}

		/// <summary>
		/// Works like ComputeVertexMovementsFromTransform, but reads points from the weighted
		/// vertices themselves and scales each offset by its weight. A translation of (0,0,4) with
		/// weight 0.5 gives (0,0,2), and weight 0 gives no movement. Keys are each vertex's
		/// UniqueId.
		/// </summary>
		public static IwTArray<KeyValuePair<int, IwVector3d>> 
						ComputeWeightedVertexMovementsFromTransform(IwTArray<WeightedMeshVertex> vertices,
						  IwAxis2Placement transform,
						  IwAxis2Placement nodePlacement)
		{
			var vertexMovements = new IwTArray<KeyValuePair<int, IwVector3d>>(vertices.Size);
			IwAxis2Placement inverse = nodePlacement.Invert();

			foreach (WeightedMeshVertex meshVertex in vertices)
			{
				IwMeshVertex vertex = meshVertex.Vertex;
				double weight = meshVertex.Weight;

				IwVector3d currentPoint = vertex.Point;
				IwVector3d internalPoint = nodePlacement.TransformPoint(currentPoint);
				
				IwVector3d newPoint = transform.TransformPoint(internalPoint);
				
				newPoint = inverse.TransformPoint(newPoint);

				IwVector3d movement = newPoint - vertex.Point;
				// Scale the movement by the weight
				movement *= weight;

				vertexMovements.Add(new KeyValuePair<int, IwVector3d>(vertex.UniqueId, movement));
			}

			return vertexMovements;
		}
		  
		/// <summary>
		/// Builds offsets for the normals used at corners of the weighted vertices, keyed by
		/// zero-based normal index as MoveVertices reads them.
		/// </summary>
		public static IwTArray<KeyValuePair<int, IwVector3d>> 
						ComputeNormalMovementsFromScaleTransform(IwTArray<WeightedMeshVertex> vertices,
						  IwMesh mesh,
						  IwVector3d scale,
						  IwAxis2Placement transform,
						  IwAxis2Placement nodeTransform)
		{
			var vertexMovements = new IwTArray<KeyValuePair<int, IwVector3d>>(mesh.NormalVectors.Size);
			IwAxis2Placement inverse = nodeTransform.Invert();

			// Lookup arrays to quickly find a weight by vertex UniqueId
			bool[] affectedVertices = new bool[mesh.NumberOfVertices]; // UniqueIds are one-based
			// Both lookups are indexed by UniqueId - 1 and sized to the mesh's vertex count.
			double[] weights = new double[mesh.NumberOfVertices];

			foreach (var weightedVertex in vertices)
			{
				affectedVertices[weightedVertex.Vertex.UniqueId - 1] = true;
				weights[weightedVertex.Vertex.UniqueId - 1] = weightedVertex.Weight;
			}


			// Pre-compute a mask for affected normals using vertex contiguity
			bool[] affectedNormalsMask = new bool[mesh.NormalVectors.Size];
			double[] affectedWeightsMask = new double[mesh.NormalVectors.Size];
			int numPolygons = mesh.NumberOfFaces;
			int vertexIndex = 0;
			// Walks every face corner: FaceVertexCounts gives the number of corners per face, and
			// vertexIndex is the running offset into the flat corner arrays. With counts 3 and 4,
			// the second face's corners sit at offsets 3 to 6. A normal shared by several affected
			// corners keeps the weight of the last one visited.
			for (int i = 0; i < numPolygons; i++)
			{
				int vertexCount = mesh.FaceVertexCounts[i];
				for (int j = 0; j < vertexCount; j++)
				{
					int currentVertexIndex = mesh.FaceVertexIndicies[vertexIndex + j];
					// Corners at offsets past the end of FaceNormalIndicies are skipped.
					if (affectedVertices[currentVertexIndex] && mesh.FaceNormalIndicies.Size > (vertexIndex + j) )
					{
						int normalIndex = mesh.FaceNormalIndicies[vertexIndex + j];
						affectedNormalsMask[normalIndex] = true;
						affectedWeightsMask[normalIndex] = weights[currentVertexIndex];
					}
				}
				vertexIndex += vertexCount;
			}

			bool isScale = false;

			// Scaling applies only to a non-zero scale that IsUnitizedVector does not accept, so a
			// zero scale leaves normals unscaled instead of collapsing them.
			if(scale.Length() > 0 && !scale.IsUnitizedVector())
			{
				isScale = true;
			}

			// Apply transformations to the affected normals
			for (int i = 0; i < affectedNormalsMask.Length; i++)
			{
				if (affectedNormalsMask[i])
				{
					IwVector3d normal = mesh.NormalVectors[i];
					IwVector3d internalNormal = nodeTransform.TransformVector(normal);
					if (isScale)
					{
						internalNormal = internalNormal.Multiply(scale); //scale after internal transform
					}

					IwVector3d newNormal = transform.TransformVector(internalNormal);  //instance transform
					newNormal = inverse.TransformVector(newNormal);

					IwVector3d normalMovement = newNormal - normal;
					double weight = affectedWeightsMask[i];

					// Normals outside the mask get no entry, so the result lists only the affected
					// normals.
					vertexMovements.Add(new KeyValuePair<int, IwVector3d>(i, normalMovement * weight));
				}
			}

			return vertexMovements;
		}


		/// <summary>
		/// Scales each point in node space rather than in transform's local frame as
		/// ComputeVertexMovementsFromScale does, then applies transform and the inverse node
		/// placement, and weights the offset. Scaling is skipped only for a zero-length scale;
		/// unlike the normal version, a unit-length scale is still applied.
		/// </summary>
		public static IwTArray<KeyValuePair<int, IwVector3d>> 
						ComputeWeightedVertexMovementsFromScaleTransform(IwTArray<WeightedMeshVertex> vertices,
						  IwVector3d scale,	
						  IwAxis2Placement transform,
						  IwAxis2Placement nodeTransform)
		{
			var vertexMovements = new IwTArray<KeyValuePair<int, IwVector3d>>(vertices.Size);
			IwAxis2Placement inverse = nodeTransform.Invert();

			IwVector3d x = transform.XAxis;
			IwVector3d y = transform.YAxis;
			IwVector3d z = transform.ZAxis;

			bool isScale = false;

			if(scale.Length() > 0)
			{
				isScale = true;
			}

			foreach (WeightedMeshVertex meshVertex in vertices)
			{
				IwMeshVertex vertex = meshVertex.Vertex;
				double weight = meshVertex.Weight;

				IwVector3d currentPoint = vertex.Point;
				IwVector3d internalPoint = nodeTransform.TransformPoint(currentPoint);
				
				IwVector3d newPoint = internalPoint;
				if (isScale)
				{
					newPoint = internalPoint.Multiply(scale); //scale after internal transform
				}
				
				newPoint = transform.TransformPoint(newPoint);
				
				newPoint = inverse.TransformPoint(newPoint);

				IwVector3d movement = newPoint - vertex.Point;
				// Scale the movement by the weight
				movement *= weight;

				vertexMovements.Add(new KeyValuePair<int, IwVector3d>(vertex.UniqueId, movement));
			}

			return vertexMovements;
		}
	}
}
