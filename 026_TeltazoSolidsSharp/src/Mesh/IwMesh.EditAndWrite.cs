using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Serialization;
using System.IO;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Mesh
{
	/// <summary>
	/// A mesh is a collection of 1 or more polygons 
	/// which intersect in 2 or more points, and can
	/// approximate the shape of a more complicated
	/// object.
	/// </summary>
	public partial class IwMesh : IwAObject, ISerializable
	{
		/// <summary>
		/// Copies the given faces, with the vertices and normals they use, into a new mesh.
		/// </summary>
		/// <param name="facesToCopy">A list of faces to copy from an input mesh into the new mesh</param>
		/// <returns>A new mesh containing only the faces you wish to copy from the argument</returns>
		public IwMesh CopyFaces(IwTArray<int> facesToCopy)
		{
			IwMesh newMesh = new IwMesh();

			bool[] marked_verts = new bool[m_vertexPoints.Size];
			bool[] marked_tcoords = new bool[m_textureCoordinates.Size];
			bool[] marked_normals = new bool[m_normalVectors.Size];

			// CopyFaces takes zero-based face indices, while UnSewFaces and DeleteFaces take
			// indices numbered from 1. An index outside the face range throws
			// IndexOutOfRangeException.
			bool[] markedFaces = new bool[m_faceVertexCounts.Size];
			foreach (int face in facesToCopy) markedFaces[face] = true;

			IwTArray<int> newFaceVertexCounts = new IwTArray<int>();
			IwTArray<int> newFaceMaterials = new IwTArray<int>();
			IwTArray<int> newSmoothingGroups = new IwTArray<int>();
			IwTArray<int> newVertIndices = new IwTArray<int>();
			IwTArray<int> newTexIndices = new IwTArray<int>();
			IwTArray<int> newNormalIndices = new IwTArray<int>();
			IwTArray<IwVector3d> newVertices = new IwTArray<IwVector3d>();
			IwTArray<IwVector3d> newNormals = new IwTArray<IwVector3d>();
			IwTArray<IwVector3d> newTcoords = new IwTArray<IwVector3d>();
			IwTArray<ListNodeBitFlags> newFaceBitFlags = new IwTArray<ListNodeBitFlags>();

			// beginloc is the offset of face i's first entry in the flat index arrays. It is the
			// running sum of the earlier face vertex counts, so with counts 3, 4, 3 face 2 starts
			// at 7.
			int beginloc = 0;
			for (int i = 0; i < m_faceVertexCounts.Size; i++)
			{
				int vertCount = m_faceVertexCounts[i];
				if (markedFaces[i])
				{
					// Mark off the vertices, normals, and texture coords that we want
					for (int j = 0; j < vertCount; j++)
					{
						int vertNum = m_faceVertexIndicies[beginloc + j];
						marked_verts[vertNum] = true;
						// Normal indices are read only when the array is non-empty, and then they
						// must run parallel to the vertex indices, one entry per face corner.
						if (m_faceNormalIndicies.Size > 0)
						{
							int normalNum = m_faceNormalIndicies[beginloc + j];
							marked_normals[normalNum] = true;
						}
						if (m_faceTextureIndices.Size > 0)
						{
							// Texture indices may be shorter than the vertex indices, and stored
							// values may point past the coordinate array; both cases are skipped
							// instead of throwing.
							if (m_faceTextureIndices.Size > beginloc + j)
							{
								int texCoordNum = m_faceTextureIndices[beginloc + j];
								if (texCoordNum < m_textureCoordinates.Size)
								{
									marked_tcoords[texCoordNum] = true;
								}
							}
						}
					}
				}
				beginloc += vertCount;
			}

			// Vertices keep their relative order. With vertices 0, 2 and 5 marked, they map to 0,
			// 1 and 2 in the new mesh.
			int[] vertSwapArray = new int[m_vertexPoints.Size];
			for (int i = 0, n = m_vertexPoints.Size; i < n; i++)
			{
				if (marked_verts[i])
				{
					vertSwapArray[i] = newVertices.Size;
					newVertices.Add(m_vertexPoints[i]);
				}
			}

			newMesh.m_vertexPoints.Append(newVertices);

			int[] normalSwapArray = null;
			if (m_normalVectors != null && m_normalVectors.Size > 0)
			{
				normalSwapArray = new int[m_normalVectors.Size];
				for (int i = 0, n = m_normalVectors.Size; i < n; i++)
				{
					if (marked_normals[i])
					{
						normalSwapArray[i] = newNormals.Size;
						newNormals.Add(m_normalVectors[i]);
					}
				}
				newMesh.m_normalVectors.Append(newNormals);
			}

			// This stays null, so no texture indices are copied and the new mesh has no texture
			// coordinates even when the source had them.
			int[] texCoordSwapArray = null;
			

			beginloc = 0;
			for (int i = 0; i < m_faceVertexCounts.Size; i++)
			{
				int vertCount = m_faceVertexCounts[i];
				if (markedFaces[i])
				{
					newFaceVertexCounts.Add(vertCount);

					if (m_faceMaterialIDs != null)
					{
						if (m_faceMaterialIDs.Size > i)
						{
							newFaceMaterials.Add(m_faceMaterialIDs[i]);
						}
					}

					if (m_faceSmoothingGroups != null)
					{
						if (m_faceSmoothingGroups.Size > i)
						{
							newSmoothingGroups.Add(m_faceSmoothingGroups[i]);
						}
					}

					if (m_faceBitFlags != null)
					{
						if (m_faceBitFlags.Size > i)
						{
							// Bit flags go straight into the new mesh as faces are visited, while
							// materials and smoothing groups go into local lists that are
							// stored on the new mesh after the loop.
							newMesh.m_faceBitFlags.Add(m_faceBitFlags[i]);
						}
					}

					for (int j = 0; j < vertCount; j++)
					{
						int vertNum = m_faceVertexIndicies[beginloc + j];
						newMesh.m_faceVertexIndicies.Add(vertSwapArray[vertNum]);
						if (normalSwapArray != null && m_faceNormalIndicies.Size > 0)
						{
							int normalNum = m_faceNormalIndicies[beginloc + j];
							newMesh.m_faceNormalIndicies.Add(normalSwapArray[normalNum]);
						}
						if (texCoordSwapArray != null)
						{
							int texCoordNum = m_faceTextureIndices[beginloc + j];
							newMesh.m_faceTextureIndices.Add(texCoordSwapArray[texCoordNum]);
						}
					}
				}
				beginloc += vertCount;
			}
			newMesh.m_faceVertexCounts.Append(newFaceVertexCounts);
			newMesh.m_faceMaterialIDs.Append(newFaceMaterials);
			newMesh.m_faceSmoothingGroups.Append(newSmoothingGroups);


			// These calls pass the new mesh's own current size, so they trim spare capacity, not
			// grow to the source's sizes.
			newMesh.m_vertexPoints.SetSizeExact(newMesh.m_vertexPoints.Size);
			newMesh.m_textureCoordinates.SetSizeExact(newMesh.m_textureCoordinates.Size);
			newMesh.m_normalVectors.SetSizeExact(newMesh.m_normalVectors.Size);

			// The new mesh's bounding box and edge topology are reset so they are rebuilt from the
			// copied data.
			newMesh.CleanUpAuxillaryData();

			return newMesh;
		}

		/// <summary>
		/// This member function is used to detach a number of faces from the mesh
		/// by giving them their own copies of the vertices they share with the other faces.
		/// </summary>
		/// <param name="facesToDetach">A list of faces (numbered from 1) to detach from the mesh</param>
		public void UnSewFaces(IwTArray<int> facesToDetach)
		{
			// Listeners get the pre-edit notice before any array changes and the post-edit notice
			// only after all the remapping is done.
			Notify(IwNotifyOperation.PreEditNotification, null, null);

			// marked_* collects data used by faces that stay attached, and dup_* collects data
			// used by detached faces. Only a vertex in both sets is shared and needs its own copy.
			bool[] marked_verts = new bool[m_vertexPoints.Size];
			bool[] marked_tcoords = new bool[m_textureCoordinates.Size];
			bool[] marked_normals = new bool[m_normalVectors.Size];

			// Set of vertices, normals, texture coords to duplicate
			bool[] dup_verts = new bool[m_vertexPoints.Size];
			bool[] dup_tcoords = new bool[m_textureCoordinates.Size];
			bool[] dup_normals = new bool[m_normalVectors.Size];

			bool[] markedFaces = new bool[m_faceVertexCounts.Size];
			foreach (int face in facesToDetach) 
				markedFaces[face - 1] = true;
			
			IwTArray<int> newFaceVertexCounts = new IwTArray<int>();
			IwTArray<int> newFaceMaterials = new IwTArray<int>();
			IwTArray<int> newSmoothingGroups = new IwTArray<int>();
			IwTArray<int> newVertIndices = new IwTArray<int>();
			IwTArray<int> newTexIndices = new IwTArray<int>();
			IwTArray<int> newNormalIndices = new IwTArray<int>();
			IwTArray<IwVector3d> newVertices = new IwTArray<IwVector3d>();
			IwTArray<IwVector3d> newNormals = new IwTArray<IwVector3d>();
			IwTArray<IwVector3d> newTcoords = new IwTArray<IwVector3d>();
			IwTArray<ListNodeBitFlags> newFaceBitFlags = new IwTArray<ListNodeBitFlags>();
			int beginloc = 0;
			for (int i = 0; i < m_faceVertexCounts.Size; i++)
			{
				int vertCount = m_faceVertexCounts[i];
				if (markedFaces[i])
				{
					// Mark off the vertices, normals, and texture coords that we want
					for (int j = 0; j < vertCount; j++)
					{
						int vertNum = m_faceVertexIndicies[beginloc + j];
						dup_verts[vertNum] = true;
						if (m_faceNormalIndicies.Size > 0)
						{
							int normalNum = m_faceNormalIndicies[beginloc + j];
							dup_normals[normalNum] = true;
						}
						if (m_faceTextureIndices.Size > 0)
						{
							int texCoordNum = m_faceTextureIndices[beginloc + j];
							dup_tcoords[texCoordNum] = true;
						}
					}
				}
				else
				{
					for (int j = 0; j < vertCount; j++)
					{
						int vertNum = m_faceVertexIndicies[beginloc + j];
						marked_verts[vertNum] = true;
						if (m_faceNormalIndicies.Size > 0)
						{
							int normalNum = m_faceNormalIndicies[beginloc + j];
							marked_normals[normalNum] = true;
						}
						if (m_faceTextureIndices.Size > 0)
						{
							int texCoordNum = m_faceTextureIndices[beginloc + j];
							marked_tcoords[texCoordNum] = true;
						}
					}
					
				}
				beginloc += vertCount;
			}
			// Copies are appended after the existing vertices, so the new indices start at the old
			// size. With 10 vertices and shared vertices 3 and 7, they map to 10 and 11.
			int[] vertSwapArray = new int[m_vertexPoints.Size];
			int cnt = m_vertexPoints.Size;
			for (int i = 0, n = m_vertexPoints.Size; i < n; i++)
			{
				// A vertex used only by detached faces has no other user, so it keeps its index
				// and is not duplicated.
				if (marked_verts[i] && dup_verts[i])
				{
					newVertices.Add(m_vertexPoints[i]);
					vertSwapArray[i] = cnt;
					cnt++;
				}
			}
			m_vertexPoints.Append(newVertices);

			int[] normalSwapArray = null;
			if (m_normalVectors != null && m_normalVectors.Size > 0)
			{
				normalSwapArray = new int[m_normalVectors.Size];
				// Normals and texture coordinates are duplicated whenever a detached face uses
				// them, whether or not an attached face shares them.
				int cnt2 = m_normalVectors.Size;
				for (int i = 0, n = cnt2; i < n; i++)
				{
					if (dup_normals[i])
					{
						newNormals.Add(m_normalVectors[i]);
						normalSwapArray[i] = cnt2;
						cnt2++;
					}
				}
				m_normalVectors.Append(newNormals);
			}
			int[] texCoordSwapArray = null;
			if (m_textureCoordinates != null && m_textureCoordinates.Size > 0)
			{
				texCoordSwapArray = new int[m_textureCoordinates.Size];
				int cnt3 = m_textureCoordinates.Size;
				for (int i = 0, n = cnt3; i < n; i++)
				{
					if (dup_tcoords[i])
					{
						newTcoords.Add(m_textureCoordinates[i]);
						texCoordSwapArray[i] = cnt3;
						cnt3++;
					}
				}
				m_textureCoordinates.Append(newTcoords);
			}
			// Only detached faces are rewritten, so attached faces keep the original entries.
			beginloc = 0;
			for (int i = 0; i < m_faceVertexCounts.Size; i++)
			{
				int vertCount = m_faceVertexCounts[i];
				if (markedFaces[i])
				{
					for (int j = 0; j < vertCount; j++)
					{
						int vertNum = m_faceVertexIndicies[beginloc + j];
						if (dup_verts[vertNum] && marked_verts[vertNum])
						{
							m_faceVertexIndicies[beginloc + j] = vertSwapArray[vertNum];
						}
						if (normalSwapArray != null && m_faceNormalIndicies.Size > 0)
						{
							int normalNum = m_faceNormalIndicies[beginloc + j];
							if (dup_normals[normalNum] || marked_normals[normalNum])
							{
								m_faceNormalIndicies[beginloc + j] = normalSwapArray[normalNum];
							}
						}
						if (texCoordSwapArray != null)
						{
							int texCoordNum = m_faceTextureIndices[beginloc + j];
							if (dup_tcoords[texCoordNum] || marked_tcoords[texCoordNum])
							{
								m_faceTextureIndices[beginloc + j] = texCoordSwapArray[texCoordNum];
							}
						}
					}
				}
				beginloc += vertCount;
			}
			// Trims spare capacity left after the appends; the element counts stay the same.
			m_vertexPoints.SetSizeExact(m_vertexPoints.Size);
			m_textureCoordinates.SetSizeExact(m_textureCoordinates.Size);
			m_normalVectors.SetSizeExact(m_normalVectors.Size);

			CleanUpAuxillaryData();

			Notify(IwNotifyOperation.PostEditNotification, null, null);
		}


		/// <summary>
		/// A function to implement the removal of a face based upon face number.
		/// </summary>
		/// <param name="facesToDelete">A list of faces (numbered from 1) to delete from a mesh</param>
		public void DeleteFaces(IwTArray<int> facesToDelete)
		{
			Notify(IwNotifyOperation.PreEditNotification, null, null);

			// Faces are numbered from 1, so face 1 marks slot 0.
			bool[] markedFaces = new bool[m_faceVertexCounts.Size];
			foreach (int face in facesToDelete) markedFaces[face - 1] = true;
			bool[] markedVertices = new bool[m_vertexPoints.Size];
			bool[] markedTextureCoords = new bool[m_textureCoordinates.Size];
			bool[] markedNormals = new bool[m_normalVectors.Size];

			IwTArray<int> newFaceVertexCounts = new IwTArray<int>();
			IwTArray<int> newFaceMaterials = new IwTArray<int>();
			IwTArray<int> newSmoothingGroups = new IwTArray<int>();
			IwTArray<int> newVertIndices = new IwTArray<int>();
			IwTArray<int> newTexIndices = new IwTArray<int>();
			IwTArray<int> newNormalIndices = new IwTArray<int>();
			IwTArray<IwVector3d> newVertices = new IwTArray<IwVector3d>();
			IwTArray<IwVector3d> newNormals = new IwTArray<IwVector3d>();
			IwTArray<IwVector3d> newTcoords = new IwTArray<IwVector3d>();
			IwTArray<ListNodeBitFlags> newFaceBitFlags = new IwTArray<ListNodeBitFlags>();

			int beginLoc = 0;
			for (int i = 0, n = m_faceVertexCounts.Size; i < n; ++i)
			{
				int vertCount = m_faceVertexCounts[i];
				// Only kept faces are copied. Their index lists still hold old numbers until the
				// swap arrays remap them below.
				if (!markedFaces[i])
				{
					newFaceVertexCounts.Add(vertCount);
					// Materials are copied only for faces that have one, so after deletion the
					// material list can be shorter than the face list.
					if (i < m_faceMaterialIDs.Size)
						newFaceMaterials.Add((m_faceMaterialIDs[i]));
					// Every kept face gets a smoothing group entry, and 0 is used when the source
					// has none, so this list always matches the face count.
					if (m_faceSmoothingGroups.Size > 0 && i < m_faceSmoothingGroups.Size)
						newSmoothingGroups.Add((m_faceSmoothingGroups[i]));
					else
						newSmoothingGroups.Add(0);
					// This needs m_faceBitFlags to hold an entry for every face.
					newFaceBitFlags.Add(m_faceBitFlags[i]);

					for (int j = 0; j < vertCount; ++j)
					{
						int vertNum = m_faceVertexIndicies[beginLoc + j];
						newVertIndices.Add(vertNum);
						markedVertices[vertNum] = true;
						if (m_faceNormalIndicies.Size > 0)
						{
							int normalNum = m_faceNormalIndicies[beginLoc + j];
							newNormalIndices.Add(normalNum);
							markedNormals[normalNum] = true;
						}
						if (m_faceTextureIndices.Size > (beginLoc + j))
						{
							int texCoordNum = m_faceTextureIndices[beginLoc + j];
							newTexIndices.Add(texCoordNum);
							markedTextureCoords[texCoordNum] = true;
						}
					}
				}
				beginLoc += vertCount;
			}

			// Each vertex used by a kept face maps to its position among the kept vertices, packed
			// in order. With vertices 1 and 3 kept out of 0 to 3, vertex 1 maps to 0 and vertex 3
			// maps to 1.
			int[] vertSwapArray = new int[m_vertexPoints.Size];
			int counter = 0;
			for (int i = 0; i < m_vertexPoints.Size; i++)
			{
				if (markedVertices[i])
				{
					newVertices.Add(m_vertexPoints[i]);
					vertSwapArray[i] = counter;
					counter++;
				}
				else
				{
					// Unused vertices get the last kept slot, or -1 before any is kept; no kept
					// face refers to them.
					vertSwapArray[i] = counter - 1; // Not really neceassary
				}
			}

			for (int i = 0; i < newVertIndices.Size; ++i)
			{
				newVertIndices[i] = vertSwapArray[newVertIndices[i]];
			}

			if (m_normalVectors != null && m_normalVectors.Size > 0)
			{
				int[] normalSwapArray = new int[m_normalVectors.Size];
				counter = 0;
				for (int i = 0; i < m_normalVectors.Size; i++)
				{
					if (markedNormals[i])
					{
						newNormals.Add(m_normalVectors[i]);
						normalSwapArray[i] = counter;
						counter++;
					}
					else
					{
						normalSwapArray[i] = counter - 1;
					}
				}
				for (int i = 0; i < newNormalIndices.Size; ++i)
				{
					newNormalIndices[i] = normalSwapArray[newNormalIndices[i]];
				}
			}

			if (m_textureCoordinates != null && m_textureCoordinates.Size > 0)
			{
				int[] texCoordSwapArray = new int[m_textureCoordinates.Size];
				counter = 0;
				for (int i = 0; i < m_textureCoordinates.Size; i++)
				{
					if (markedTextureCoords[i])
					{
						newTcoords.Add(m_textureCoordinates[i]);
						texCoordSwapArray[i] = counter;
						counter++;
					}
					else
					{
						texCoordSwapArray[i] = counter - 1;
					}
				}
				for (int i = 0; i < newTexIndices.Size; ++i)
				{
					newTexIndices[i] = texCoordSwapArray[newTexIndices[i]];
					// After remapping, every texture index must fall inside the packed coordinate
					// list.
					if (newTexIndices[i] >= newTcoords.Size)
						IwAssert.Fails();
				}
			}
			// The old arrays are disposed only after every new array has been built from them.
			// Object and material name groupings are dropped and not rebuilt.
			CleanupMeshData();

			m_objectFaceCounts = new IwTArray<int>();
			m_objectNames = new IwTArray<string>();
			m_materialNames = new IwTArray<string>();

			m_vertexPoints = newVertices;
			m_textureCoordinates = newTcoords;
			m_faceTextureIndices = newTexIndices;
			m_normalVectors = newNormals;
			m_faceNormalIndicies = newNormalIndices;
			m_faceVertexCounts = newFaceVertexCounts;
			m_faceMaterialIDs = newFaceMaterials;
			m_faceSmoothingGroups = newSmoothingGroups;
			m_faceVertexIndicies = newVertIndices;
			m_faceBitFlags = newFaceBitFlags;

			m_vertexPoints.SetSizeExact(m_vertexPoints.Size);
			m_textureCoordinates.SetSizeExact(m_textureCoordinates.Size);
			m_normalVectors.SetSizeExact(m_normalVectors.Size);
			m_faceVertexCounts.SetSizeExact(m_faceVertexCounts.Size);
			m_faceMaterialIDs.SetSizeExact(m_faceMaterialIDs.Size);
			m_faceSmoothingGroups.SetSizeExact(m_faceSmoothingGroups.Size);
			m_faceVertexIndicies.SetSizeExact(m_faceVertexIndicies.Size);
			m_faceTextureIndices.SetSizeExact(m_faceTextureIndices.Size);
			m_faceNormalIndicies.SetSizeExact(m_faceNormalIndicies.Size);
			m_faceBitFlags.SetSizeExact(m_faceBitFlags.Size);

			CleanUpAuxillaryData();

			// Recompute the normals if any of them has degenerated to zero length

			bool needsComputing = false;
			// A normal shorter than 1e-12 counts as zero length. One such normal makes all the
			// normals be recomputed with the value 20.
			for (int i = 0; i < m_normalVectors.Size; ++i)
			{
				if (m_normalVectors[i].Length() < 1e-12) { needsComputing = true; break; }
			}
			if (needsComputing) ComputeNormals(20d);

			Notify(IwNotifyOperation.PostEditNotification, null, null);
		}



		/// <summary>
		/// Resets the extent of the model, clears out old data.
		/// </summary>
		public void CleanUpAuxillaryData()
		{
			// The bounding box is reset to empty and flagged for recalculation, and the edge
			// topology is dropped, because both depend on the mesh data that was just changed.
			m_forceBBoxRecalc = true;
			m_bBox = new IwExtent3d();
			m_bBox.Init();
			CleanupEdgeTopology();
		}


		/// <summary>
		/// This function clears out the current mesh data in the model.
		/// </summary>
		public void CleanupMeshData()
		{
			if (m_objectNames != null) m_objectNames.Dispose();
			if (m_objectFaceCounts != null) m_objectFaceCounts.Dispose();
			if (m_materialNames != null) m_materialNames.Dispose();
			if (m_vertexPoints != null) m_vertexPoints.Dispose();
			if (m_textureCoordinates != null) m_textureCoordinates.Dispose();
			if (m_normalVectors != null) m_normalVectors.Dispose();
			if (m_faceVertexCounts != null) m_faceVertexCounts.Dispose();
			if (m_faceMaterialIDs != null) m_faceMaterialIDs.Dispose();
			if (m_faceSmoothingGroups != null) m_faceSmoothingGroups.Dispose();
			if (m_faceVertexIndicies != null) m_faceVertexIndicies.Dispose();
			if (m_faceTextureIndices != null) m_faceTextureIndices.Dispose();
			if (m_faceNormalIndicies != null) m_faceNormalIndicies.Dispose();
			if (m_faceBitFlags != null) m_faceBitFlags.Dispose();
			if (m_faceVertexStarts != null) m_faceVertexStarts.Dispose();

			m_objectNames = null;
			m_objectFaceCounts = null;
			m_materialNames = null;
			m_vertexPoints = null;
			m_textureCoordinates = null;
			m_normalVectors = null;
			m_faceVertexCounts = null;
			m_faceMaterialIDs = null;
			m_faceSmoothingGroups = null;
			m_faceVertexIndicies = null;
			m_faceTextureIndices = null;
			m_faceNormalIndicies = null;
			m_faceBitFlags = null;
			m_faceVertexStarts = null;
		}


		/// <summary>
		/// Replaces all the mesh data with new, empty arrays and initializes the base object.
		/// </summary>
		public override void Initialize()
		{
			CleanupMeshData();
			m_objectNames = new IwTArray<string>();
			m_objectFaceCounts = new IwTArray<int>();
			m_materialNames = new IwTArray<string>();
			m_vertexPoints = new IwTArray<IwVector3d>();
			m_textureCoordinates = new IwTArray<IwVector3d>();
			m_normalVectors = new IwTArray<IwVector3d>();
			m_faceVertexCounts = new IwTArray<int>();
			m_faceMaterialIDs = new IwTArray<int>();
			m_faceSmoothingGroups = new IwTArray<int>();
			m_faceVertexIndicies = new IwTArray<int>();
			m_faceTextureIndices = new IwTArray<int>();
			m_faceNormalIndicies = new IwTArray<int>();
			m_faceBitFlags = new IwTArray<ListNodeBitFlags>();
			CleanUpAuxillaryData();
			base.Initialize();
		}

		/// <summary>
		/// A function to compute the adjacent faces of faceIndex, found through
		/// the radial edges of the edges on that face.
		/// </summary>
		/// <param name="faceIndex">The index of the face we wish to find adjacent faces on.</param>
		/// <param name="adjFaceIndices">A return set of indicies of the faces adjacent this face.</param>
		public void GetAdjacentFaceIndices(int faceIndex, IwTArray<int> adjFaceIndices)
		{
			// The output list is cleared first, so the caller gets only this face's neighbours.
			adjFaceIndices.ReSet();
			IwTArray<int> edgeIndiciesOnFace = new IwTArray<int>();
			IwTArray<int> adjEdgeIndicies = new IwTArray<int>();
			IwTArray<int> edgeFaces = new IwTArray<int>();
			GetEdgeIndicesOfFaceIndex(faceIndex, edgeIndiciesOnFace);
			for (int i = 0; i < edgeIndiciesOnFace.Size; i++)
			{
				// An edge with a radial index of -1 has no partner, so it adds no neighbour. A
				// neighbour reached through more than one edge is added again for each edge.
				int whichAdjacentEdge = m_meshEdges[edgeIndiciesOnFace[i]].radialEdgeIndex;
				if (whichAdjacentEdge != -1)
				{
					adjFaceIndices.Add(m_meshEdges[whichAdjacentEdge].faceIndex);
				}
			}
		}


		#region ISerializable Members

		void System.Runtime.Serialization.ISerializable.GetObjectData(System.Runtime.Serialization.SerializationInfo info, StreamingContext context)
		{
			// The payload is the full mesh database written at the current version, stored as a
			// byte array with that version number.
			int vers = CurrentVersion;
			using (MemoryStream memStream = new MemoryStream())
			{
				IwDatabaseIO myIO = new IwDatabaseIO(IwIOType.WriteToDatabase, memStream);
				try
				{
					WriteToDB(vers, myIO);
					byte[] m_data = memStream.ToArray();
					info.AddValue("m_data", m_data);
					info.AddValue("versionNumber", vers);
					return;
				}
				finally
				{
					myIO.Dispose();
				}
			}
		}


		/// <summary>
		/// Writes the current state of the object to a memory stream
		/// </summary>
		/// <returns></returns>
		public MemoryStream WriteToStream()
		{

			MemoryStream memStream = new MemoryStream();
			IwDatabaseIO myIO = new IwDatabaseIO(IwIOType.WriteToDatabase, memStream);
			try
			{
				WriteToDB(CurrentVersion, myIO);
				// The stream is taken off the IO object before it is disposed so it stays open for
				// the caller, with its position at the end of the written data.
				myIO.BinaryStream = null;
			}
			finally
			{
				myIO.Dispose();
			}
			return memStream;
		}


		/// <summary>
		/// This function writes the contents of an IwMesh to a database.
		/// </summary>
		/// <param name="meshFileName">The name of the database we wish to write.</param>
		/// <param name="fileType">The enumerated type of the file contents</param>
		/// <param name="createNewFile">Not used by this method.</param>
		/// <param name="versionNumber">A number specifying whether or not we wish to write to a paticular version number.
		/// In the case of an IwMesh it is 1 or 2. If you set this to 2, then the values for String Edges will also be
		/// written. A negative number (the default) writes <see cref="CurrentVersion"/>.</param>
		public void WriteToFile(string meshFileName, IwFileType fileType, bool createNewFile = true, int versionNumber = -1)
		{
			// createNewFile is ignored. The file is closed only if WriteToDB returns without
			// throwing.
			IwDatabaseIO myIO = new IwDatabaseIO(meshFileName, fileType, IwIOType.WriteToDatabase, true);
			WriteToDB(versionNumber < 0 ? CurrentVersion : versionNumber, myIO);
			myIO.CloseFile();
		}


		/// <summary>
		/// This is the entry point for opening an IwMesh binary file that was previously written.
		/// </summary>
		/// <param name="meshFileName">The filename containing the previously written mesh</param>
		/// <param name="fileType">The enumerated type of the file contents</param>
		/// <returns></returns>
		public static IwMesh ReadFromFile(string meshFileName, IwFileType fileType)
		{
			IwDatabaseIO myIO = new IwDatabaseIO(meshFileName, fileType, IwIOType.ReadFromDatabase, true);
			IwMesh returnBody = new IwMesh();
			// The file is always read at CurrentVersion, not at the version it was written with.
			returnBody.ReadFromDB(CurrentVersion, myIO);
			myIO.CloseFile();
			return returnBody;
		}



		/// <summary>
		/// This functions writes out the contents of an IwMesh to from memory
		/// to a database file type. (Either memory, or file)
		/// </summary>
		/// <param name="lDBVersionNumber">The version number for the serialization</param>
		/// <param name="rDB">The database type IwDatabaseIO opened with servng as our file io stream</param>
		public void WriteToDB(int lDBVersionNumber, IwDatabaseIO rDB)
		{
			// Nothing is written for IW_FILETYPE_NONE, not even the tolerance or the version.
			if (rDB.FileType == IwFileType.NullFileType)
				return;

			// Field order is the file format: tolerance, version, attributes, flags, box, then
			// each array as a count followed by its items. Readers depend on this order.
			rDB.WriteDouble(Tolerance);
			rDB.WriteInt(lDBVersionNumber);

			int i, entityCount;
			IwTArray<int> ownerShip;
			IwTArray<IwAttribute> attributes = new IwTArray<IwAttribute>();
			Dictionary<IwAObject, int> myDictionary = new Dictionary<IwAObject, int>();
			IwAttributeData.ComputeAttributeConnectionTable(this, out ownerShip, attributes, myDictionary);

			IwBrepData.WriteAllAttributesToDB(attributes, rDB);

			rDB.WriteBoolean(m_oneToOneNormals);
			rDB.WriteBoolean(m_forceBBoxRecalc);

			IwVector3d boxmin = m_bBox.Min;
			IwVector3d boxmax = m_bBox.Max;

			rDB.WriteIwVector3d(boxmin);
			rDB.WriteIwVector3d(boxmax);

			// IW_VECTOR3D
			entityCount = m_vertexPoints.Size;
			rDB.WriteInt(entityCount);
			for (i = 0; i < entityCount; i++)
			{ 
				rDB.WriteIwVector3d(m_vertexPoints[i]);
			}
			// IW_VECTOR3D
			entityCount = m_normalVectors.Size;
			rDB.WriteInt(entityCount);
			for (i = 0; i < entityCount; i++) rDB.WriteIwVector3d(m_normalVectors[i]);

			// IW_VECTOR3D
			entityCount = m_textureCoordinates.Size;
			rDB.WriteInt(entityCount);
			for (i = 0; i < entityCount; i++) rDB.WriteIwVector3d(m_textureCoordinates[i]);

			// INT
			entityCount = m_faceVertexCounts.Size;
			rDB.WriteInt(entityCount);
			for (i = 0; i < entityCount; i++) rDB.WriteInt(m_faceVertexCounts[i]);

			// INT
			entityCount = m_faceVertexIndicies.Size;
			rDB.WriteInt(entityCount);
			for (i = 0; i < entityCount; i++) rDB.WriteInt(m_faceVertexIndicies[i]);

			// INT
			entityCount = m_faceNormalIndicies.Size;
			rDB.WriteInt(entityCount);
			for (i = 0; i < entityCount; i++) rDB.WriteInt(m_faceNormalIndicies[i]);


			// CHAR* :   Object names and known as strings in the C# framework
			entityCount = m_objectNames.Size;
			rDB.WriteInt(entityCount);
			for (i = 0; i < entityCount; i++ ) rDB.ABWriteString(m_objectNames[i].Length, m_objectNames[i]);

			// INT
			entityCount = m_objectFaceCounts.Size;
			rDB.WriteInt(entityCount);
			for (i = 0; i < entityCount; i++)  rDB.WriteInt(m_objectFaceCounts[i]);

			// CHAR* : The material names of the materials array
			entityCount = m_materialNames.Size;
			rDB.WriteInt(entityCount);
			for (i = 0; i < entityCount; i++ ) rDB.ABWriteString(m_materialNames[i].Length, m_materialNames[i]);

			// INT
			entityCount = m_faceMaterialIDs.Size;
			rDB.WriteInt(entityCount);
			for (i = 0; i < entityCount; i++)
				rDB.WriteInt(m_faceMaterialIDs[i]);

			// INT
			entityCount = m_faceSmoothingGroups.Size;
			rDB.WriteInt(entityCount);
			for (i = 0; i < entityCount; i++)
				rDB.WriteInt(m_faceSmoothingGroups[i]);

			// INT
			entityCount = m_faceTextureIndices.Size;
			rDB.WriteInt(entityCount);
			for (i = 0; i < entityCount; i++)
				rDB.WriteInt(m_faceTextureIndices[i]);

			// INT
			entityCount = m_faceBitFlags.Size;
			rDB.WriteInt(entityCount);
			for (i = 0; i < entityCount; i++)
				rDB.WriteInt((int)m_faceBitFlags[i]);

			// The special case mesh clusters.
			entityCount = 0;
			if (m_faceClusters != null)
				entityCount = m_faceClusters.Size;
			rDB.WriteInt(entityCount);
			for (i = 0; i < entityCount; i++)
			{
				IwMeshFaceCluster tmp = m_faceClusters[i];
				if (tmp.Surface != null)
				{
					rDB.WriteBoolean(true);
					IwBrepData.WriteSurfaceToDB(tmp.Surface, lDBVersionNumber, attributes, myDictionary, rDB);
				}
				else
				{
					rDB.WriteBoolean(false);
				}
				rDB.WriteIntArray(tmp.Faces);
			}

			// String edges are written only for version 2. The count is three ints per edge, so 4
			// edges write a count of 12.
			if (lDBVersionNumber == 2)
			{
				if (m_stringEdges == null)
				{
					rDB.WriteInt(0);
					return;
				}
				entityCount = m_stringEdges.Size * 3;
				rDB.WriteInt(entityCount);
				foreach(IwStringEdge e in m_stringEdges)
				{
					rDB.WriteInt(e.m_edgeType);
					rDB.WriteInt(e.m_startVertex);
					rDB.WriteInt(e.m_endVertex);
				}

			} 


		}// WriteToDB
		#endregion



	} // class :IWMesh

} // End of SolidsSharp.Mesh namespace
