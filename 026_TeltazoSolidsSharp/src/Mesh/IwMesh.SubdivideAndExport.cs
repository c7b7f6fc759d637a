/*
 * Mesh editing, subdivision, export and per-face geometric queries on IwMesh.
 * SoftSelectionMoveVertices spreads the given vertex moves outward ring by ring with a linear
 * falloff. SubdivideAndSmoothMesh converts the mesh to a poly brep, splits and smooths it, and
 * converts the result back into a new mesh. AllFacesTriangles rewrites the face arrays so that
 * every face is a triangle. The OBJ and STL writers switch the thread culture to en-US and restore
 * it afterwards. The face queries split a face into a fan of triangles around its first vertex,
 * and the sector classifier reuses the scratch arrays axk and axl across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Globalization;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Performance;
namespace Teltazo.SolidsSharp.Mesh
{
	public partial class IwMesh : IwAObject
	{
		/// <summary>
		/// Adds an entry to vertexMoves for each vertex reached by the rings. Each pass reaches
		/// vertices one ring further out than the last. verts_selected records the distance at
		/// which each moving vertex was reached, and the next ring query starts from that distance.
		/// maxDistance is a divisor in the falloff, so it must be non-zero.
		/// </summary>
		public void SoftSelectionMoveVertices(Dictionary<int,IwVector3d> vertexMoves, double maxDistance)
		{
			// Edge topology is built before any ring query below is made.
			CreateEdgeTopology();

			IwTArray<int> radiusToMove = new IwTArray<int>();
			// Seed vertices start at distance 0. Keys are unique because they come from a
			// dictionary.
			Dictionary<int,double> verts_selected = new Dictionary<int,double>();
			foreach (KeyValuePair<int,IwVector3d> kvp in vertexMoves)
			{
				verts_selected.Add(kvp.Key, 0.0);
			}

			// Runs until a full pass finds no ring vertex that is not already in vertexMoves.
			while (true)
			{
				bool moreRingsMoved = false;
				Dictionary<int,IwTArray<IwVector3d>> possibleDeltas = new Dictionary<int, IwTArray<IwVector3d>>();
				Dictionary<int, IwTArray<double>> possibleDistances = new Dictionary<int, IwTArray<double>>();

				foreach (KeyValuePair<int,IwVector3d> kvp in vertexMoves)
				{
					int vertexIndex = kvp.Key;
					IwVector3d delta = kvp.Value;

					double preDistance = verts_selected[vertexIndex];

					// Each returned entry pairs a nearby vertex index with a distance, queried
					// from the distance at which this vertex was reached.
					Dictionary< int , double > sureRings = GetRingsAroundVertices(vertexIndex, preDistance, maxDistance);

					foreach (KeyValuePair<int, double> kvp2 in sureRings)
					{
						int ringVertex = kvp2.Key;
						double distToVertex = kvp2.Value;
						// Vertices that already move are skipped, so each vertex gets its move
						// assigned only once, in the first pass that reaches it.
						if (!vertexMoves.ContainsKey( ringVertex))
						{
							moreRingsMoved = true;

							if (!possibleDeltas.ContainsKey(ringVertex))
							{
								possibleDeltas.Add(ringVertex,new IwTArray<IwVector3d>());

							}
							if (!possibleDistances.ContainsKey(ringVertex))
							{
								possibleDistances.Add(ringVertex, new IwTArray<double>());
							}
							// A vertex reached from several moving vertices gets one candidate
							// delta and distance from each of them, stored at matching positions
							// in the two arrays.
							possibleDeltas[ringVertex].Add(delta);
							possibleDistances[ringVertex].Add(distToVertex);
						}
					}
				}


				// Moves are added only after the foreach over vertexMoves has finished, so the
				// dictionary is never changed while it is being enumerated.
				if (moreRingsMoved == false)
				{
					break;
				}

				foreach (KeyValuePair<int,IwTArray<IwVector3d>>kvp in possibleDeltas)
				{
					IwVector3d delta = IwVector3d.Zero;
					IwVector3d deltaClose = IwVector3d.Zero;
					// This large value is a sentinel meaning "no candidate yet". The check at the
					// end of the loop compares against it.
					double delDist = 1.7976931348623158e+307;
					double delDistClose = 1.7976931348623158e+307;

					IwTArray<IwVector3d> deltasForVertex = kvp.Value;
					IwTArray<double> distancesForVertex = possibleDistances[kvp.Key];

					for (int i = 0; i < distancesForVertex.Size; i++)
					{
						double currDist = distancesForVertex[i];
						// Keeps the closest and second-closest candidates. For distances [3,1,2]:
						// after 3, delDist=3; after 1, the closest slides down (delDistClose=3)
						// and delDist=1; after 2, delDistClose becomes 2.
						if (currDist < delDist)	
						{
							delDistClose = delDist;
							deltaClose = delta;

							delDist = currDist;
							delta = deltasForVertex[i];
						}
						else if (currDist < delDistClose)
						{
							delDistClose = currDist;
							deltaClose = deltasForVertex[i];
						}
					}

					if (delDist < 1.7976931348623158e+307)
					{
						if (delDistClose < 1.7976931348623158e+307)
						{
							// Each delta is weighted by the linear falloff
							// (maxDistance-d)/maxDistance, and the two results are averaged. With
							// maxDistance=10, delDist=2 and delDistClose=4, this gives (0.8*delta
							// + 0.6*deltaClose)/2.
							IwVector3d vertMove = ((maxDistance - delDist) / (maxDistance) * delta + (maxDistance - delDistClose) / (maxDistance) * deltaClose)/2.0f;

							verts_selected.Add( kvp.Key, delDist);
							vertexMoves.Add(kvp.Key, vertMove);

						}
						else
						{
							// With a single candidate, the weighted delta is used as is, without
							// halving.
							verts_selected.Add(kvp.Key, delDist);
							IwVector3d vertMove = (maxDistance - delDist) / (maxDistance) * delta;
							vertexMoves.Add(kvp.Key, vertMove);
						}
					}
				}
			}
		}

		/// <summary>
		/// With a count of zero or less, only the vertices of the selected faces are smoothed once.
		/// Otherwise the mesh is split and fully smoothed up to numberSubdivisionsAndSmooth times.
		/// The result is always a new mesh built from the poly brep.
		/// </summary>
		public IwMesh SubdivideAndSmoothMesh(int numberSubdivisionsAndSmooth, double centroidStandardDeviation, double normalStandardDeviation)
		{
			CreateManyToOneFlatNormals();

			IwTArray<bool> vertSelected = new IwTArray<bool>();
			vertSelected.SetSize(NumberOfVertices);


			// Selected faces are those whose bit flags carry SelectionBit13BitFlag.
			HashSet<int> faceIndices = new HashSet<int>();
			for (int i = 0; i < NumberOfFaces; i++)
			{

				if (IwListNode.TestFlagStatic(FaceBitFlags[i], ListNodeBitFlags.SelectionBit13BitFlag))
				{
					bool dump = faceIndices.Add(i);
				}
			}

			// Each face is placed in its own smoothing group before conversion, with group number
			// equal to the face index.
			m_faceSmoothingGroups.ReSet();
			m_faceSmoothingGroups.SetSize(NumberOfFaces);
			for (int i = 0; i < NumberOfFaces; i++)
			{
				m_faceSmoothingGroups[i] = i;
			}

			IwPolyBrep polyBrep = CreatePolyBrepFromMesh(false);

			IwTArray<IwPolyFace> allPolyFaces = polyBrep.GetPolyFaces();

			//
			// Collect the vertices in the mesh edges around the selected faces
			//
			IwTArray<IwPolyEdge> ringEdges = new IwTArray<IwPolyEdge>();
			HashSet<IwPolyVertex> polyVerticesInFaces = new HashSet<IwPolyVertex>();


			for (int i = 0; i < allPolyFaces.Size; i++)
			{
				IwPolyFace pf = allPolyFaces[i];
				int myID = pf.UniqueId;

				// This assumes a poly face's UniqueId equals the index of the mesh face it came
				// from.
				if (faceIndices.Contains(myID))
				{
					pf.GetPolyEdges(ringEdges);
					foreach (IwPolyEdge edge in ringEdges)
					{
						// Each edge's start vertex is collected. The HashSet stores a vertex
						// shared by several selected faces only once.
						bool wasAdded = polyVerticesInFaces.Add(edge.StartVertex);
					}
				}
			}

			//Finally copy the vertices into the array
			IwTArray<IwPolyVertex> polyVerticesOfSelectedFaces = new IwTArray<IwPolyVertex>(polyVerticesInFaces);
			// When no face is selected, every vertex of the brep is smoothed.
			if (polyVerticesOfSelectedFaces.Size == 0)
			{
				polyVerticesOfSelectedFaces = polyBrep.GetPolyVertices();
			}


			System.Console.WriteLine("Subdividing and Hocking");

			if (numberSubdivisionsAndSmooth <= 0)
			{
				IwTrianglePolygonSmoothing smoother = new IwTrianglePolygonSmoothing(polyBrep);
				smoother.FeaturePreservingSmooth(polyVerticesOfSelectedFaces, centroidStandardDeviation, normalStandardDeviation,false, false);

				return polyBrep.CreateMeshStructureFromPolyBrep(false, false);
			}
			else
			{
				for (int i = 0; i < numberSubdivisionsAndSmooth; i++)
				{

					// Stops subdividing once the brep has more than 5,000,000 vertices.
					if (polyBrep.GetPolyVertices().Size > 5000000)
					{
						break;
					}
					//
					//Split
					IwPolySplitting polySplitter = new IwPolySplitting(polyBrep);
					IwStatus stat = polySplitter.DoSplittingAndSmoothing();

					//
					//Smooth each iteration once
					IwTrianglePolygonSmoothing smoother = new IwTrianglePolygonSmoothing(polyBrep);
					// After a split, the selection is replaced by all vertices, so every pass
					// smooths the whole brep.
					polyVerticesOfSelectedFaces = polyBrep.GetPolyVertices();
					smoother.FeaturePreservingSmooth(polyVerticesOfSelectedFaces, centroidStandardDeviation, normalStandardDeviation,false, false);
				}
				return polyBrep.CreateMeshStructureFromPolyBrep(false, false);
			}
		}

		/// <summary>
		/// Returns a new mesh. The normals of the result come from ComputeNormals followed by
		/// ConsolidateToOneToOneNormals.
		/// </summary>
		public IwMesh SubdivideTriangleMesh(double maximumEdgeLength)
		{
			// The bounding box is handed to the subdivider together with this mesh's points,
			// normals and the edge-length limit.
			IwExtent3d bb = GetOrCalculateBoundingBox(true, false);
			IwMeshSubdivider meshSub = new IwMeshSubdivider(VertexPoints, NormalVectors, bb, maximumEdgeLength);
			meshSub.Subdivide(this);

			IwMesh outputMesh = meshSub.GetAndRemoveMesh();

			int numVerts = outputMesh.NumberOfVertices;
			// ComputeNormals creates flat normals only for meshes under 3,000,000 vertices.
			outputMesh.ComputeNormals();
			outputMesh.ConsolidateToOneToOneNormals();
			return outputMesh;
		}


		/// <summary>
		/// Rebuilds m_faceVertexIndicies and m_faceVertexCounts so that every face is a triangle,
		/// wrapped in pre-edit and post-edit notifications. Triangles are copied, quads are split
		/// in two, and larger faces are triangulated through a temporary poly brep. Faces with zero
		/// vertices are dropped.
		/// </summary>
		void AllFacesTriangles()
		{
			Notify(IwNotifyOperation.PreEditNotification, null, null);

			IwTArray<int> faceVertexIndicies = new IwTArray<int>();
			IwTArray<int> faceMaterialIDs = new IwTArray<int>();

			int startIndex = 0;
			int currentFace = 0;

			for (int lastFaceCount = 0; lastFaceCount < m_faceVertexCounts.Size; lastFaceCount++)
			{
				int currFaceCount = m_faceVertexCounts[lastFaceCount];

				//
				//Copy over material IDs
				if (m_faceMaterialIDs != null)
				{
					// Triangles and quads get one material ID here, and a quad gets its second ID
					// further down. Larger faces get one ID per triangulated piece inside the
					// triangulation loop.
					if (m_faceMaterialIDs.Size > lastFaceCount && (currFaceCount == 3 || currFaceCount == 4))	
					{
						faceMaterialIDs.Add(m_faceMaterialIDs[lastFaceCount]);	
					}
				}

				// Skipping is harmless because a zero-vertex face adds nothing to startIndex.
				if (currFaceCount == 0)
				{
					continue;
				}
				else if (currFaceCount == 3)
				{
					int firstIndex = startIndex;
					for (int i = 0; i < 3; i++)
					{
						faceVertexIndicies.Add(m_faceVertexIndicies[firstIndex + i]);
					}
				}
				else if (currFaceCount == 4)
				{
					int firstIndex = startIndex;
					// A quad a,b,c,d becomes the triangles a,b,c and c,d,a, which share the
					// diagonal a–c.
					faceVertexIndicies.Add(m_faceVertexIndicies[firstIndex]);
					faceVertexIndicies.Add(m_faceVertexIndicies[firstIndex + 1]);
					faceVertexIndicies.Add(m_faceVertexIndicies[firstIndex + 2]);
					faceVertexIndicies.Add(m_faceVertexIndicies[firstIndex + 2]);
					faceVertexIndicies.Add(m_faceVertexIndicies[firstIndex + 3]);
					faceVertexIndicies.Add(m_faceVertexIndicies[firstIndex]);

					if (m_faceMaterialIDs != null)
					{
						if (m_faceMaterialIDs.Size > lastFaceCount)	
						{
							faceMaterialIDs.Add(m_faceMaterialIDs[lastFaceCount]);
						}
					}
				}
				else 
				{
					// A temporary brep with tolerance 1e-06 holds the n-gon while it is
					// triangulated.
					IwPolyBrep polyBrep = new IwPolyBrep(1e-06);

					IwTArray<IwPolyFace> newPolyFaces = new IwTArray<IwPolyFace>();
					Dictionary<IwPolyVertex, int> polyVectIndexMap = new Dictionary<IwPolyVertex, int>();
					IwTArray<IwPolyVertex> faceVertices = new IwTArray<IwPolyVertex>();

					int firstIndex = startIndex;

					//
					//Create points
					for (int i = 0; i < currFaceCount; i++)
					{
						IwVector3d testPoint = m_vertexPoints[m_faceVertexIndicies[firstIndex]];
						for (int k = 0; k < faceVertices.Size; k++)
						{
							IwVector3d placedPoint = faceVertices[k].Point;
							double dist = placedPoint.DistanceBetween(testPoint);
							double tol = polyBrep.Tolerance;
						}

						IwPolyVertex vert;
						polyBrep.MakeStandalonePolyVertex(testPoint, polyBrep.Tolerance, out vert);
						// Maps each new poly vertex back to its original mesh vertex index, so the
						// triangles can be written with the mesh's own indices.
						polyVectIndexMap.Add(vert, m_faceVertexIndicies[firstIndex]);
						faceVertices.Add(vert);	
						firstIndex++;
					}

					IwPolyShell addShell = polyBrep.CreateEmptyShell();

					IwPolyFace newFace;
					polyBrep.CreateNGonFromVertices(addShell, faceVertices, null, null, out newFace);
					IwVector3d normal = newFace.GetNormal(true);

					//
					//Triangulate the newly created face
					//Also populates the map for all the new edges.
					Dictionary<IwPolyEdge, IwPolyEdge> oldEdgesToNew = new Dictionary<IwPolyEdge, IwPolyEdge>(); 
					IwTArray<IwPolyFace> triFaces = new IwTArray<IwPolyFace>();

					bool success = false;
					// Planar triangulation is tried first. Non-planar triangulation is tried only
					// if the planar one throws.
					if (!success)
					{
						success = true;
						try
						{
							IwStatus stat = newFace.TriangulatePlanar(triFaces, oldEdgesToNew);
							// newFace is appended as well, so it is emitted together with the
							// faces the triangulation returns.
							triFaces.Add(newFace);
						}
						catch
						{
							success = false;
						}
					}

					if (!success)
					{
						success = true;
						try
						{
							IwStatus stat = newFace.TriangulateNonPlanar(triFaces);
							triFaces.Add(newFace);
						}
						catch
						{
							success = false;
						}
					}

					// If both attempts throw, the face is left out of the output. startIndex must
					// still advance past its vertices before continuing.
					if (!success)
					{
						IwAssert.Warning("Unable to triangulate face!!");
						startIndex += currFaceCount;
						continue;
					}

					// One material ID is added per triangulated face. Only faces with exactly
					// three vertices add indices.
					for (int i = 0; i < triFaces.Size; i++)
					{
						if (m_faceMaterialIDs != null)
						{
							if (m_faceMaterialIDs.Size > lastFaceCount)	
							{
								faceMaterialIDs.Add(m_faceMaterialIDs[lastFaceCount]);
							}
						}

						IwPolyFace polyFace = triFaces[i];
						IwTArray<IwPolyVertex> triVerts = new IwTArray<IwPolyVertex>();
						polyFace.GetPolyVertices(triVerts);

						if (triVerts.Size == 3)
						{
							for (int k = 0; k < 3; k++)
							{
								int vertexIndex = polyVectIndexMap[triVerts[k]];
								faceVertexIndicies.Add(vertexIndex);

								currentFace++;
							}
						}
					}
					polyBrep.Dispose();
				}

				startIndex += currFaceCount;
			}

			m_faceVertexIndicies = faceVertexIndicies;
			m_faceVertexCounts = new IwTArray<int>(m_faceVertexIndicies.Size);
			// Every output face has three indices. For example, 21 collected indices give 7
			// triangles.
			int newFaceCount = m_faceVertexIndicies.Size / 3;
			for (int i = 0; i < newFaceCount; i++)
			{
				m_faceVertexCounts.Add(3);
			}
			m_faceBitFlags.SetSize(newFaceCount);
			if (m_faceMaterialIDs != null)
			{
				// The material IDs are replaced only when exactly one was collected per output
				// triangle. Otherwise the old array is kept.
				if (faceMaterialIDs.Size == newFaceCount)	
				{
					m_faceMaterialIDs.Dispose();
					m_faceMaterialIDs = faceMaterialIDs;
				}
			}

			Notify(IwNotifyOperation.PostEditNotification, null, null);
		}

		/// <summary>
		/// angleTolerance is not read. Flat normals are created only when the mesh has fewer than
		/// 3,000,000 vertices, and larger meshes are left unchanged.
		/// </summary>
		public void ComputeNormals(double angleTolerance = 20.0)
		{
			if(NumberOfVertices < 3000000)
			{
				CreateManyToOneFlatNormals();

				return;
			}
		}

		/// <summary>
		/// The output goes, in order of priority, to existingOut, then to memStream when no file
		/// name is given, then to a new file. The culture is switched to en-US so that numbers are
		/// written with '.' as the decimal separator. The finally block restores the original
		/// culture on every return path.
		/// </summary>
		public void WriteToOBJFile(String cOutputFileName, IwFileType eFileType, bool createNewFile, IwTArray<IwMaterialDefinition> materials, out bool failure, MemoryStream memStream = null, IwWavefrontOBJOutput existingOut = null)
		{
			var curCulture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

			try
			{
				failure = false;

				// A null file name is allowed only when memStream or existingOut is given.
				// Otherwise failure is set and nothing is written.
				if (cOutputFileName == null)
				{
					if (memStream == null && existingOut == null)
					{
						IwAssert.Fails();
						failure = true;
						return;
					}
				}

				IwWavefrontOBJOutput output;
				if (existingOut != null)
				{
					output = existingOut;
				}
				else
				{
					if (cOutputFileName == null)
					{
						output = new IwWavefrontOBJOutput(memStream, eFileType, out failure);
						if (failure)
						{
							return;
						}
					}
					else
					{
						output = new IwWavefrontOBJOutput(cOutputFileName, eFileType, createNewFile, out failure);
						if (failure)
						{
							return;
						}
					}
				}

				if (materials != null)
				{
					int index = output.m_pMaterials.Append(materials);
				}
				// The OBJ output's m_brepMaterial is always set to "Brep_material".
				output.m_brepMaterial = "Brep_material";

				// A mesh without texture coordinates gets an empty array here, which leads to an
				// empty 2D coordinate list.
				if (m_textureCoordinates == null)
				{
					m_textureCoordinates = new IwTArray<IwVector3d>();
				}

				IwTArray<IwVector2d> p2DCoords = new IwTArray<IwVector2d>();
				p2DCoords.SetSize(m_textureCoordinates.Size);

				for (int i = 0; i < m_textureCoordinates.Size; i++)
				{
					IwVector3d coord = m_textureCoordinates[i];
					// Only x and y of each stored coordinate are written. z is dropped.
					p2DCoords[i] = new IwVector2d(coord.x, coord.y);
				}

				IwTArray<bool> isVtxSelected = new IwTArray<bool>();

				// Without a file name, the output object itself is also passed into OutputMesh.
				// With a file name, that argument is null.
				if (cOutputFileName != null)
				{
					output.OutputMesh(m_faceVertexCounts, m_faceMaterialIDs, m_faceVertexIndicies, m_faceNormalIndicies,
						m_faceTextureIndices, m_vertexPoints, m_normalVectors, p2DCoords, null, isVtxSelected,
                        null, null, null,
                        null, null);
				}
				else
				{
					output.OutputMesh(m_faceVertexCounts, m_faceMaterialIDs, m_faceVertexIndicies, m_faceNormalIndicies,
						m_faceTextureIndices, m_vertexPoints, m_normalVectors, p2DCoords, null, isVtxSelected,
                        null, null, output,
                        null, null);
				}

				output.DataBase.CloseFile();
				// Dispose runs whenever a file name was given, even when the writer came from
				// existingOut.
				if (cOutputFileName != null)
				{
					output.Dispose();
				}

				if (memStream != null)
				{
					// The stream is rewound to position 0 so the caller can read the written OBJ
					// from the start.
					memStream.Flush();
					memStream.Position = 0;
				}
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = curCulture;
			}
		}

		/// <summary>
		/// Follows the same pattern as WriteToOBJFile, but without a memory-stream target. A null
		/// file name requires existingOut.
		/// </summary>
		public void WriteToStlFile(String cOutputFileName, IwFileType eFileType, bool createNewFile, out bool failure, IwPolygonSLAOutput existingOut = null)
		{
			var curCulture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

			try
			{
				failure = false;
				IwPolygonSLAOutput output = null;

				if (cOutputFileName == null)
				{
					if (existingOut == null)
					{
						IwAssert.Fails();
						failure = true;
						return;
					}
				}

				if (existingOut != null)
				{
					output = existingOut;
				}
				else
				{
					if (cOutputFileName != null)
					{
						// A new file writer is created only when a name is given and no writer was
						// passed in.
						output = new IwPolygonSLAOutput(cOutputFileName, eFileType, 0, out failure);
						if (failure)
						{
							return;
						}
					}
				}

				IwVector3d scale = new IwVector3d(1, 1, 1);

				IwTArray<IwVector2d> p2DCoords = new IwTArray<IwVector2d>();
				p2DCoords.SetSize(m_textureCoordinates.Size);

				for (int i = 0; i < m_textureCoordinates.Size; i++)
				{
					IwVector3d coord = m_textureCoordinates[i];
					p2DCoords[i] = new IwVector2d(coord.x, coord.y);
				}

				IwTArray<bool> isVtxSelected = new IwTArray<bool>();

				output.OutputMesh(m_faceVertexCounts, m_faceVertexIndicies, m_faceNormalIndicies,
					m_faceTextureIndices, m_vertexPoints, m_normalVectors, p2DCoords, null, isVtxSelected, null, null);

				// Only a writer used for a named file is disposed here.
				if (cOutputFileName != null)
				{
					output.Dispose();
				}
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = curCulture;
			}
		}

		/// <summary>
		/// Splits the face into a fan around its first vertex and intersects each triangle with the
		/// plane. A five-vertex face gives the triangles (0,1,2), (0,2,3) and (0,3,4). segments is
		/// cleared first, so it holds only this face's segments.
		/// </summary>
		public void IntersectPlaneWithFace(int face, IwVector3d planePoint, IwVector3d planeNormal, IwTArray<CacheFaceIntersectionSegment> segments)
		{
			segments.ReSet();

			IwTArray<int> v_indices = new IwTArray<int>();
			GetVertexIndicesOfFaceIndex(face, v_indices);

			IwVector3d v0 = m_vertexPoints[v_indices[0]];

			for (int i = 2; i < v_indices.Size; i++)
			{
				IwVector3d v1 = m_vertexPoints[v_indices[i-1]];
				IwVector3d v2 = m_vertexPoints[v_indices[i]];
				IwVector3d start, end;
				int intFlag;
				IwGeometryUtilities.TrianglePlaneIntersection(v0, v1,v2, planePoint, planeNormal,
					out intFlag, out start, out end);

				// Only the result code 2 produces a segment. Any other code adds nothing.
				if (intFlag == 2)
				{
					CacheFaceIntersectionSegment newSeg;
					newSeg = new CacheFaceIntersectionSegment();
					newSeg.startPoint = start;
					newSeg.endPoint = end;
					segments.Add(newSeg);
				}
			}
		}

		/// <summary>
		/// Sets the flag to 1 or -1 depending on which side of the surface at pointOnFace
		/// vectorToSector points, or 0 when it is left undecided. The point is first matched to a
		/// face vertex or edge interior within Tolerance. A vertex match narrows to an edge or
		/// face, an edge match uses the sector between its two faces, and a face match uses the
		/// sign of the face normal.
		/// </summary>
		public void ClassifyUsingSectorWithTriangleFace(int faceIndex, IwVector3d pointOnFace, IwVector3d vectorToSector, out int insideOutsideOnFlag)
		{
			insideOutsideOnFlag = 0;

			// axk is a scratch array, created lazily and reused by every call.
			if (axk == null)
			{
				axk = new IwTArray<int>();
			}

			IwTArray<int> ringEdges = axk;
			GetEdgeIndicesOfFaceIndex(faceIndex, ringEdges);

			int vertIdx = -1;
			int edgeIdx = -1;
			double minVectDist = 1.7976931348623158e+307;
			// The closest match within Tolerance wins, and vertex and edge matches reset each
			// other. An edge counts only for parameters strictly between 0 and 1, so points at an
			// endpoint are left to the vertex test.
			for (int i = 0; i < ringEdges.Size; i++)
			{
				int edgeIdexClose = ringEdges[i];
				IwMeshEdge edgeClose = MeshEdges[edgeIdexClose];
				IwVector3d startPointClose = VertexPoints[edgeClose.startVertex];
				IwVector3d endPointClose = VertexPoints[edgeClose.endVertex];

				double disToStart = startPointClose.DistanceBetween(pointOnFace);
				if (disToStart < this.Tolerance && disToStart < minVectDist)
				{
					vertIdx = edgeClose.startVertex;
					minVectDist = disToStart;
					edgeIdx = -1;
				}

				double disToEdgeIdx;
				double paramAlongSeg;
				IwGeometryUtilities.SegmentPointDistance(startPointClose, endPointClose, pointOnFace, out disToEdgeIdx, out paramAlongSeg);
				if (disToEdgeIdx < this.Tolerance && disToEdgeIdx < minVectDist && paramAlongSeg > 0.0 && paramAlongSeg < 1.0)
				{
					vertIdx = -1;
					edgeIdx = edgeIdexClose;
					minVectDist = disToEdgeIdx;
				}
			}

			if (vertIdx != -1)
			{
				faceIndex = -1;
				edgeIdx = -1;
				GetEdgeIndicesOfVertexIndex(vertIdx, ringEdges);

				// Each edge around the vertex contributes the normal of its face. The count
				// records whether that normal points along vectorToSector or not.
				int beforeCount = 0, afterCount = 0;
				for (int i = 0; i < ringEdges.Size; i++)
				{
					IwMeshEdge edge = MeshEdges[ringEdges[i]];
					IwVector3d faceNormal = ComputeFaceNormal(edge.faceIndex);
					if (faceNormal.Dot(vectorToSector) > 0.0)
						beforeCount++;
					else
					{
						afterCount++;
					}
				}

				// When all the faces around the vertex agree, their common side decides the result
				// at once.
				if (afterCount > 0 && beforeCount == 0)
				{
					insideOutsideOnFlag = -1;
					return;
				}
				else if (beforeCount > 0 && afterCount == 0)
				{
					insideOutsideOnFlag = 1;
					return;
				}

				// When the faces disagree, a probe 10 units along vectorToSector is compared with
				// two unit-step points per edge. One lies along the edge and one along the
				// bisector of the edge and its clockwise neighbour, reversed. The nearest point
				// picks the edge or the face to classify against.
				IwVector3d jitteredPoint = pointOnFace + 10.0 * vectorToSector;

				GetEdgeIndicesOfVertexIndex(vertIdx, ringEdges);

				minVectDist = 1.7976931348623158e+307;
				int parKeep = -1;
				int faceKeep = -1;
				for (int i = 0; i < ringEdges.Size; i++)
				{
					int edgeIdexClose = ringEdges[i];
					IwMeshEdge edgeClose = MeshEdges[edgeIdexClose];
					IwVector3d startPointClose = this.VertexPoints[edgeClose.startVertex];
					IwVector3d edgeVecClose = this.VertexPoints[edgeClose.endVertex] - startPointClose;
					edgeVecClose.Unitize();

					double distStart = jitteredPoint.DistanceBetween(startPointClose + edgeVecClose);

					if (distStart < minVectDist)
					{
						minVectDist = distStart;
						parKeep = edgeIdexClose;
						faceKeep = -1;
					}

					IwMeshEdge ce = edgeClose.GetCWEdge(this);
					IwVector3d ceStart = this.VertexPoints[ce.startVertex];
					IwVector3d ceEnd = this.VertexPoints[ce.endVertex];
					IwVector3d ceVect = ceStart - ceEnd;
					ceVect.Unitize();
					// If the edge runs along +x and ceVect along +y, sum becomes (1,1,0)/√2 after
					// unitizing. This is the direction between the two edges inside edgeClose's
					// face.
					IwVector3d sum = edgeVecClose + ceVect;
					sum.Unitize();
					double distSum = jitteredPoint.DistanceBetween(startPointClose + sum);

					if (distSum < minVectDist)
					{
						minVectDist = distSum;
						parKeep = -1;
						faceKeep = edgeClose.faceIndex;
					}
				}

				if (parKeep != -1)
				{
					edgeIdx = parKeep;
				}
				else if (faceKeep != -1)
				{
					faceIndex = faceKeep;
					edgeIdx = -1;
				}
				else
				{
					IwAssert.Fails();
				}
			}

			if (edgeIdx != -1)
			{
				faceIndex = -1;
				IwMeshEdge edgeClose = MeshEdges[edgeIdx];
				// A radial edge means another face shares this edge. The direction is then tested
				// against the sector bounded by the two faces' binormals. Without one, the edge's
				// own face decides.
				if (edgeClose.radialEdgeIndex > -1)
				{
					IwMeshEdge edgeOp = MeshEdges[edgeClose.radialEdgeIndex];
					IwVector3d binormal1, normal1;
					binormal1 = edgeClose.ComputeBinormal(this, out normal1);


					IwVector3d binormal2, normal2;
					binormal2 = edgeOp.ComputeBinormal(this, out normal2);

					if (vectorToSector.IsInsideSector(binormal1, normal1, binormal2))
					{
						insideOutsideOnFlag = 1;
					}
					else
					{
						insideOutsideOnFlag = -1;
					}
				}
				else
				{
					faceIndex = edgeClose.faceIndex;
				}
			}


			if (faceIndex != -1)
			{
				IwVector3d faceNormal = ComputeFaceNormal(faceIndex);

				// The value is an angle in degrees, despite its name. Within 0.001 degrees of
				// perpendicular, the flag stays 0.
				double dot = faceNormal.AngleBetweenInDegrees(vectorToSector);
				if (Math.Abs(90.0 - dot) < 0.001)
				{
					insideOutsideOnFlag = 0;
					return;
				}

				if (faceNormal.Dot(vectorToSector) > 0.0)
				{
					insideOutsideOnFlag = 1;
				}
				else
				{
					insideOutsideOnFlag = -1;
				}
			}
		}

		/// <summary>
		/// Uses the same fan of triangles as IntersectPlaneWithFace and keeps the result with the
		/// smallest distance value from ClosestPointToTriangle. A face with no vertices returns
		/// found=false, with distSq left at the sentinel. axl is a scratch array shared across
		/// calls, and bbox is passed unchanged to each triangle test.
		/// </summary>
		public void ClosestPointToFace(int face, IwExtent3d bbox, IwVector3d testPoint, out bool found,
								out double distSq, out IwVector3d foundPoint)
		{
			found = false;
			foundPoint = IwVector3d.Zero;
			distSq = 1.7976931348623158e+307;

			if (axl == null)
			{
				axl = new IwTArray<int>();
			}

			IwTArray<int> v_indices = axl;

			GetVertexIndicesOfFaceIndex(face, v_indices);
			if (v_indices.Size == 0)
			{
				return;
			}
			IwVector3d v0 = m_vertexPoints[v_indices[0]];

			for (int i = 2; i < v_indices.Size; i++)
			{
				IwVector3d v1 = m_vertexPoints[v_indices[i - 1]];
				IwVector3d v2 = m_vertexPoints[v_indices[i]];

				bool locFound;
				double locDist;
				IwVector3d locFoundPoint;
				IwGeometryUtilities.ClosestPointToTriangle(bbox, v0, v1, v2, testPoint, out locFound, out locDist, out locFoundPoint);

				if (locFound && locDist < distSq)
				{
					found = locFound;
					distSq = locDist;
					foundPoint = locFoundPoint;
				}

			}
		}
	}
}
