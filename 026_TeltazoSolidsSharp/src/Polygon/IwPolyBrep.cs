using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System;

namespace Teltazo.SolidsSharp.Polygon
{
	/// <summary>
	/// Represents an IwPolyBrep, a polygon mesh structure with adjacency-defined topology, consisting of IwPolyVertex, IwPolyEdge, IwPolyFace, IwPolyLoop, and IwPolyShell objects
	/// </summary>
	[Serializable]
	public partial class IwPolyBrep : IwListOwner, ISerializable, IIdentifiableContainer, IDisposable
	{
		/// <summary>
		/// Optional caller-maintained array of newly created faces, expected to be destroyed immediately after each operation call; applicable to internal use
		/// </summary>
		[NonSerialized] public IwTArray<IwPolyFace> newFacesLog;

		/// <summary>
		/// Optional caller-maintained array of newly created edges, expected to be destroyed immediately after each operation call; applicable to internal use
		/// </summary>
		[NonSerialized] public IwTArray<IwPolyEdge> newEdgesLog;

		/// <summary>
		/// Optional caller-maintained array of newly created vertices, expected to be destroyed immediately after each operation call; applicable to internal use
		/// </summary>
		[NonSerialized] public IwTArray<IwPolyVertex> newVerticesLog;

		/// <summary>
		/// Special tolerance-based array recycle bins for IwPolyBrep; optimization for large amounts of repeated inserts/deletes in parallelized environment; applicable to internal use
		/// </summary>
		[ThreadStatic] static IwTArrayRecycleBin<IwPolyBrep> m_recycleBins;

		private IwListOwner m_pVertexListHead = null;
		private IwListOwner m_pCFaceListHead = null;
		private IwListOwner m_pWireEdgesListHead = null;
		private double m_dTolerance;
		private IwTArray<IwPolyFace> m_pDeletedFaces = null;
		private bool is2DPolyBrep = false;
		private bool m_isNonManifold = false;

		[ThreadStatic] static IwTArray<IwPolyEdge> m_threadPolyEdges;
		[ThreadStatic] static IwTArray<IwPolyFace> m_threadPolyFaces;

		/// <summary>
		/// Allows IwPolyBrepData to persist the Next ID Calculations uniquely ensuring upon subsequent writes.
		/// </summary>
		public int m_lNextPersistentID = 100;
		/// <summary>
		/// Constructs IwPolyBrep with given tolerance.
		/// </summary>
		/// <param name="dTolerance">The nominal tolerance</param>
		public IwPolyBrep(double dTolerance)
		{
			Initialize(dTolerance);
		}

		/// <summary>
		/// Copy construct given an existing IwPolyBrep.
		/// </summary>
		/// <param name="polyBrepToCopy">The IwPolyBrep to copy from</param>
		/// <param name="copyAttributes">Optional, default = false, set to true to copy the attributes</param>
		/// <param name="copyAuxVertexData">Optional, default = false, set to true to copy the aux data on a face's vertices</param>
		public IwPolyBrep(IwPolyBrep polyBrepToCopy
					, bool copyAttributes = false
					, bool copyAuxVertexData = false)
		{
			var status = IwAssert.CheckSolidsSharpTimeBomb();

			m_dTolerance = polyBrepToCopy.Tolerance;
			m_pDeletedFaces = null;

			m_pVertexListHead = new IwListOwner();
			m_pCFaceListHead = new IwListOwner();
			m_pWireEdgesListHead = new IwListOwner();
			m_pWireEdgesListHead.ListOwner = this;

			Dictionary<object, object> optSourceToCopyBackPointers = new Dictionary<object, object>();
			Dictionary<object, object> optFacesCopyToSourceBackPointers = new Dictionary<object, object>();

			// A full copy passes null for the face list. Back-pointer maps from the face copy are
			// reused so that the wire edges attach to the copied vertices.
			this.CopyFacesFrom(polyBrepToCopy, null
							, copyAttributes, copyAuxVertexData
							, optSourceToCopyBackPointers, optFacesCopyToSourceBackPointers
							, false, true);

			IwTArray<IwPolyEdge> optWireEdgesToCopy = new IwTArray<IwPolyEdge>();
			polyBrepToCopy.GetWirePolyEdges(optWireEdgesToCopy);

			CopyWireEdgesFrom(polyBrepToCopy, optWireEdgesToCopy, false, false, false, optSourceToCopyBackPointers, optFacesCopyToSourceBackPointers);

			// The persistent ID counter is carried over so that IDs issued later do not collide
			// with copied ones.
			this.m_lNextPersistentID = polyBrepToCopy.m_lNextPersistentID;
		}


		/// <summary>
		/// Constructs a new polybrep from the given faces of an existing IwPolyBrep.
		/// </summary>
		/// <param name="crPolyBrepToCopy">IwPolyBrep instance to copy from</param>
		/// <param name="optFacesToCopy">T-Array of IwPolyFace to copy from (copying just these faces from "crPolyBrepToCopy")</param>
		/// <param name="copyAttributes">Set to true to copy the attributes</param>
		/// <param name="copyAuxVertexData">Set to true to copy the aux data on a face's vertices</param>
		/// <param name="optBackPointers">(optional) Provide null or an empty Dictionary.  Upon completion will contain SourceToCopyBackPointers owned topological elements, together referred to as mapping "self".</param>
		public IwPolyBrep(IwPolyBrep crPolyBrepToCopy
					, IwTArray<IwPolyFace> optFacesToCopy, bool copyAttributes
					, bool copyAuxVertexData
					, Dictionary<object, object> optBackPointers = null)
		{
			var status = IwAssert.CheckSolidsSharpTimeBomb();

			m_dTolerance = crPolyBrepToCopy.Tolerance;
			m_pDeletedFaces = null;

			m_pVertexListHead = new IwListOwner();
			m_pCFaceListHead = new IwListOwner();
			m_pWireEdgesListHead = new IwListOwner();
			m_pWireEdgesListHead.ListOwner = this;

			CopyFacesFrom(crPolyBrepToCopy, optFacesToCopy
						, copyAttributes, copyAuxVertexData
						, optBackPointers, null
						, false, true);

			this.m_lNextPersistentID = crPolyBrepToCopy.m_lNextPersistentID;
		}


		/// <summary>
		/// Constructor called during deserialization, to restore an IwPolyBrep that was serialized previously.
		/// </summary>
		/// <param name="info">Serialized data descriptor</param>
		/// <param name="context">Serialization descriptor of source and destination</param>
		public IwPolyBrep(SerializationInfo info, StreamingContext context)
		{
			m_pDeletedFaces = null;

			m_pVertexListHead = new IwListOwner();
			m_pCFaceListHead = new IwListOwner();
			m_pWireEdgesListHead = new IwListOwner();
			m_pWireEdgesListHead.ListOwner = this;

			int version = info.GetInt32("PolyBrepVersion");

			using (MemoryStream ms = new MemoryStream((byte[])info.GetValue("serialPolyBrepData", typeof(byte[]))))
			using (IwDatabaseIO database = new IwDatabaseIO(IwIOType.ReadFromDatabase, ms))
			{
				IwPolyBrepData data;
				IwTArray<IwAttribute> attribs = new IwTArray<IwAttribute>();

				// Attributes are read after the topology is built, so that they have elements to
				// attach to.
				IwPolyBrepData.ReadFromDB(version, attribs, out data, database);
				this.MakeTopologyFromData(data, attribs);
				IwBrepData.ReadAllAttributesFromDB(attribs, database);
			}
		}

		/// <summary>
		/// Serializes the IwPolyBrep in the form the deserialization constructor reads back.
		/// </summary>
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			int version = IwPolyBrepData.CurrentVersion;
			using (MemoryStream ms = new MemoryStream())
			{
				using (IwDatabaseIO database = new IwDatabaseIO(IwIOType.WriteToDatabase, ms))
				{
					IwPolyBrepData data = new IwPolyBrepData();
					IwTArray<IwAttribute> attribs = new IwTArray<IwAttribute>();
					data.FromPolyBrep(this, attribs);
					data.WriteToDB(version, attribs, database);
					IwBrepData.WriteAllAttributesToDB(attribs, database);
				}
				info.AddValue("PolyBrepVersion", version);
				info.AddValue("serialPolyBrepData", ms.ToArray());
			}
		}

		/// <summary>
		/// Applies a weight read with the mesh to an edge.
		/// </summary>
		public delegate void ApplyEdgeWeight(IwPolyEdge edge, double weight);

		/// <summary>
		/// Applies a weight read with the mesh to a vertex.
		/// </summary>
		public delegate void ApplyVertexWeight(IwPolyVertex vertex, double weight);

		/// <summary>
		/// A static delegate for edge weight, to be defined by library user.
		/// </summary>
		/// <remarks>Edges follow this convention: StartVertex -------2-------> EndVertex
		/// For edges that are newly inserted, their weights are all 0 by default.</remarks>
		[NonSerialized] public static ApplyEdgeWeight ApplyEdgeWeightCallback;
		
		/// <summary>
		/// A static delegate for vertex weight, to be defined by library user.
		/// </summary>
		/// <remarks>For vertices that are newly inserted, their weights are all 0 by default.</remarks>
		[NonSerialized] public static ApplyVertexWeight ApplyVertexWeightCallback;

		/// <summary>
		/// Collects the faces connected to any vertex that lies on a symmetry plane.
		/// </summary>
		/// <returns>The faces touching a symmetry plane</returns>
		private HashSet<IwPolyFace> FindFacesOfIntersection()
		{
			IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyFace> allFaces = GetPolyFaces();
			HashSet<IwPolyVertex> symmetryPlaneVertices = new HashSet<IwPolyVertex>();

			foreach (IwPolyFace face in allFaces)
			{
				face.GetPolyEdges(faceEdges);
				foreach (IwPolyEdge edge in faceEdges)
				{
					if (edge.StartVertex.IsOnAnySymmetryPlane)
						symmetryPlaneVertices.Add(edge.StartVertex);

					if (edge.EndVertex.IsOnAnySymmetryPlane)
						symmetryPlaneVertices.Add(edge.EndVertex);
				}
			}

			// Any face touching a symmetry-plane vertex is returned, even when only a single
			// vertex of the face lies on the plane.
			return GetConnectedFacesOfVertices(symmetryPlaneVertices);
		}

		/// <summary>
		/// Detect faces that contain one (and only one) of the symmetry planes, also the edged and vertices depending on the bool mirrorAllBodies
		/// </summary>
		/// <param name="mirrorAllBodies">False for detecting faces with only one symmetry plane, true for all mirrored elements</param>
		public void SetIsMirroredFlagsForAllElements(bool mirrorAllBodies)
		{
			if(mirrorAllBodies)
			{
				foreach (IwPolyFace face in GetPolyFaces())
					face.IsMirrored = true;

				foreach (IwPolyEdge edge in GetPolyEdges())
					edge.IsMirrored = true;

				foreach (IwPolyVertex vertex in GetPolyVertices())
					vertex.IsMirrored = true;

			}
			else
			{
				// All flags are cleared first, so that only faces around symmetry planes stay
				// flagged after this call.
				foreach (IwPolyFace face in GetPolyFaces())
					face.IsMirrored = false;

				foreach (IwPolyEdge edge in GetPolyEdges())
					edge.IsMirrored = false;

				foreach (IwPolyVertex vertex in GetPolyVertices())
					vertex.IsMirrored = false;

				IwTArray<IwPolyEdge> edgesOfIntsereciton = new IwTArray<IwPolyEdge>();
				foreach (IwPolyFace face in FindFacesOfIntersection())
				{
					face.IsMirrored = true;
					face.GetPolyEdges(edgesOfIntsereciton);
					foreach (IwPolyEdge edge in edgesOfIntsereciton)
					{
						edge.IsMirrored = true;
						// Only start vertices are flagged. In a closed loop every vertex is the
						// start of one edge, so all of the face's vertices are covered.
						edge.StartVertex.IsMirrored = true;
					}
				}


			}
		}
		/// <summary>
		/// Build a tree of the Polyedges of current brep.
		/// </summary>
		/// <returns>The tree created from the polyedges of Brep</returns>
		public IwTree<IwPolyEdge> CreatePolyEdgeTree()
		{
			IwExtent3d bboxExtent = CalculateBoundingBox();
			// The root box is grown by ten times the tolerance so that elements lying on the mesh
			// bounds still fit inside it.
			bboxExtent.ExpandAbsolute(Tolerance * 10.0);

			IwTree<IwPolyEdge> polyEdgeTree = new IwTree<IwPolyEdge>(bboxExtent);

			IwTArray<IwPolyEdge> allPolyEdges = GetPolyEdges();
			IwExtent3d polyEdgeExtent = new IwExtent3d();
			int polyEdgeSize = allPolyEdges.Size;

			HashSet<IwPolyEdge> processedPolyEdges = new HashSet<IwPolyEdge>();

			IwTArray<IwPolyEdge> radialPolyEdges = IwPolyEdge.CreateArray();
			for (int i = 0; i < polyEdgeSize; i++)
			{
				var polyEdge = allPolyEdges[i];
				// Radials of a non-wire edge are marked as processed, so each geometric segment is
				// inserted only once. Wire edges do not mark their radials.
				if (!processedPolyEdges.Contains(polyEdge))
				{
					polyEdge.GetAllRadials(radialPolyEdges);
					if (!(polyEdge.IsWire()))
					{
						foreach (var polyEdgeRadials in radialPolyEdges)
						{
							processedPolyEdges.Add(polyEdgeRadials);
						}
					}
					polyEdgeExtent.Init();
					polyEdgeExtent.AddPoint3d(polyEdge.StartPoint);
					polyEdgeExtent.AddPoint3d(polyEdge.EndPoint);
					polyEdgeTree.AddToSpatialTree(polyEdgeExtent, polyEdge);
				}
			}

			return polyEdgeTree;
		}

		/// <summary>
		/// Build a tree of the faces of the current brep.
		/// </summary>
		/// <returns>The tree created from the faces of Brep</returns>
		public IwTree<IwPolyFace> CreatePolyFaceTree()
		{
			IwExtent3d bboxExtent = new IwExtent3d();
			CalculateBoundingBox(ref bboxExtent);
			bboxExtent.ExpandAbsolute(Tolerance * 10.0);

			IwTArray<IwPolyFace> allPolyFaces = GetPolyFaces();

			IwTree<IwPolyFace> polyFaceTree = new IwTree<IwPolyFace>(bboxExtent);

			IwExtent3d polyFaceExtent = new IwExtent3d();
			int polyFaceSize = allPolyFaces.Size;

			var processedPolyFaces = new HashSet<IwPolyFace>();
			for (int i = 0; i < polyFaceSize; i++)
			{
				IwPolyFace face = allPolyFaces[i];
				if (!processedPolyFaces.Contains(face))
				{
					processedPolyFaces.Add(face);

					// Only one face of each mate pair is stored, because mates share the same
					// geometry.
					if (face.Mate != null)	
					{
						processedPolyFaces.Add(face.Mate);
					}
					face.CalculateBoundingBox(ref polyFaceExtent);
					polyFaceTree.AddToSpatialTree(polyFaceExtent, face);
				}
			}
			return polyFaceTree;
		}
		/// <summary>
		/// Detect self-intersections using triangle-triangle and segment-triangle intersection tests.
		/// </summary>
		/// <param name="intersectingEdges">The intersecting edges.</param>
		/// <param name="intersectingFaces">The intersecting faces.</param>
		/// <param name="intersectingPoints">The intersecting points.</param>
		public void TriangleSelfIntersectionTest(out IwTArray<IwPolyEdge> intersectingEdges, out IwTArray<IwPolyFace> intersectingFaces, out IwTArray<IwVector3d> intersectingPoints)
		{
			intersectingEdges = new IwTArray<IwPolyEdge>();
			intersectingFaces = new IwTArray<IwPolyFace>();
			intersectingPoints = new IwTArray<IwVector3d>();

			var polyFaceTree = CreatePolyFaceTree();

			IwTArray<IwPolyEdge> allPolyEdges = GetPolyEdges();
			IwTArray<IwPolyFace> facesArray = IwPolyFace.CreateArray();
			IwTArray<IwPolyEdge> tempFacePolyEdges = IwPolyEdge.CreateArray();

			IwTArray<IwPolyFace> vertFaces = IwPolyFace.CreateArray();
			IwExtent3d polyEdgeExtent = new IwExtent3d();

			HashSet<IwPolyEdge> processedPolyEdges = new HashSet<IwPolyEdge>();
			IwTArray<IwPolyEdge> radialPolyEdges = IwPolyEdge.CreateArray();
			foreach (var polyEdge in allPolyEdges)
			{
				if (!processedPolyEdges.Contains(polyEdge))
				{
					polyEdge.GetAllRadials(radialPolyEdges);
					foreach (var polyEdgeRadial in radialPolyEdges)
					{
						processedPolyEdges.Add(polyEdgeRadial);
					}
					polyEdgeExtent.Init();
					polyEdgeExtent.AddPoint3d(polyEdge.StartPoint);
					polyEdgeExtent.AddPoint3d(polyEdge.EndPoint);
					polyEdgeExtent.ExpandAbsolute(Tolerance);
					polyFaceTree.GetObjectsInBox(polyEdgeExtent, facesArray);
					// Faces around either endpoint share a vertex with the edge and meet it
					// trivially, so they are excluded from testing. The set is rebuilt for each
					// edge.
					HashSet<IwPolyFace> facesToSkip = new HashSet<IwPolyFace>();
					polyEdge.StartVertex.GetPolyFaces(vertFaces);
					foreach (var vertFace in vertFaces)
					{
						var added2 = facesToSkip.Add(vertFace);
					}
					polyEdge.EndVertex.GetPolyFaces(vertFaces);
					foreach (var vertFace in vertFaces)
					{
						var added3 = facesToSkip.Add(vertFace);
					}

					foreach (var polyFace in facesArray)
					{
						if (!facesToSkip.Contains(polyFace))
						{
							polyFace.GetPolyEdges(tempFacePolyEdges);
							// The intersection test reads only the first three edge start points,
							// so a face that does not have exactly three edges breaks the triangle
							// assumption.
							if (tempFacePolyEdges.Size != 3)
								IwAssert.Fails();

							// A face that owns this edge, or owns its radial, shares the segment
							// by construction, so it would always report a hit and is skipped.
							if (!object.ReferenceEquals(polyEdge.PolyFace, polyFace) &&
							!((polyEdge.Radial != null) && object.ReferenceEquals(polyEdge.Radial.PolyFace, polyFace)))
							{
								bool intersect;
								double t;
								IwGeometryUtilities.SegmentTriangleIntersection(polyEdge.StartPoint, polyEdge.EndPoint, tempFacePolyEdges[0].StartPoint, tempFacePolyEdges[1].StartPoint, tempFacePolyEdges[2].StartPoint, out intersect, out t);
								// Parameter values within 1e-6 of either end are excluded, so a
								// segment that only touches a triangle at its own endpoint is not
								// reported. For example, t = 0.5 on an edge from (0,0,0) to
								// (2,0,0) records the point (1,0,0).
								if (intersect && t > 1e-6 && t < 0.999999)
								{
									intersectingEdges.Add(polyEdge);
									intersectingFaces.Add(polyFace);
									var direction = polyEdge.EndPoint - polyEdge.StartPoint;
									intersectingPoints.Add(polyEdge.StartPoint + (t * direction));
								}
							}

						}
					}
				}
			}
		}
		/// <summary>
		/// Reconnects the edges when multiple non-manifold sectors are sticked together to form a new brep.
		/// </summary>
		/// <param name="existingEdge">Edge of another non-manifold topology</param>
		/// <param name="newEdge">Edge of another non-manifold topology</param>
		/// <remarks>Reconnects the edges when two non-manifold sectors are sticked together to form a new brep.</remarks>
		public void NonManifoldSectorAndGlueEdges(IwPolyEdge existingEdge, IwPolyEdge newEdge)
		{
			// For a non-manifold lamina, the edge is first oriented opposite to newEdge. The two
			// edges and their mates are then cross-linked as radial pairs.
			if (existingEdge.IsNonManifoldLamina())
			{
				if (existingEdge.StartVertex == newEdge.StartVertex)
					existingEdge = existingEdge.Mate;

				existingEdge.Radial = newEdge;
				newEdge.Radial = existingEdge;
				existingEdge.Mate.Radial = newEdge.Mate;
				newEdge.Mate.Radial = existingEdge.Mate;
				return;
			}

			// The normal-derived newBinormal is not used; only the binormal of newEdge, stored as
			// newTangent, picks the sector.
			var newBinormal = newEdge.PolyFace.GetNormal(true);
			var newTangent = newEdge.ComputeBinormal();

			IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
			existingEdge.GetAllNonManifoldRadialsWithSameStartVertex(polyEdges);
			foreach (IwPolyEdge currPolyEdge in polyEdges)
			{
				if (currPolyEdge.IsVectorInsideNonManifoldRadialSector(newTangent))
				{
					IwPolyEdge radial = currPolyEdge;

					if (radial.StartVertex == newEdge.StartVertex)
						radial = currPolyEdge.Radial;

					// This splices newEdge into the radial ring between radial and its previous
					// radial partner. newEdge's mate takes the old partner's place.
					var radialTemp = radial.Radial;
					radial.Radial = newEdge;
					newEdge.Radial = radial;
					newEdge.Mate.Radial = radialTemp;
					radialTemp.Radial = newEdge.Mate;
					break;
				}
			}
		}

		/// <summary>
		/// For a given IwPolyFace, create a new sector such that they are mates
		/// </summary>
		/// <param name="currFace">The face that receives a new mate</param>
		/// <returns>The new mate of the given face</returns>
		public IwPolyFace MakeNonManifoldFaceMateAndLink(IwPolyFace currFace)
		{
			Dictionary<IwPolyEdge, IwPolyEdge> edgeToNewEdgeMap = new Dictionary<IwPolyEdge, IwPolyEdge>();

			IwPolyFace faceMate = MakeNonManifoldFaceMatePartial(currFace, edgeToNewEdgeMap);
			LinkNonManifoldFaceEdges(edgeToNewEdgeMap);

			return faceMate;
		}

		/// <summary>
		/// Create a new non-manifold sector as a mate to the given sectors, sharing boundary edges.
		/// </summary>
		/// <param name="currFace">Current IwPolyFace that needs to be non-manifold</param>
		/// <param name="edgeToNewEdgeMap">This is a reference paramter, the mapping contains the boundary edges created so that algorithms downstream, can then stitch the new face with existing brep.</param>
		/// <returns>(IwPolyFace)The new Mate of the current face created.</returns>
		public IwPolyFace MakeNonManifoldFaceMatePartial(IwPolyFace currFace, Dictionary<IwPolyEdge, IwPolyEdge> edgeToNewEdgeMap)
		{
			//Create new manifold for currFace

			//make new face and mate it
			IwPolyFace newFace = new IwPolyFace(currFace.Tolerance, null, null, currFace.PolyShell);
			// Face mates are linked before any edges exist. Edge Mate and Radial stay unset until
			// LinkNonManifoldFaceEdges runs over the map.
			currFace.Mate = newFace;
			newFace.Mate = currFace;

			IwTArray<IwPolyLoop> loopsArray = new IwTArray<IwPolyLoop>();
			IwTArray<IwPolyEdge> edgesArray = new IwTArray<IwPolyEdge>();

			currFace.GetPolyLoops(loopsArray);
			for (int loopIter = 0; loopIter < loopsArray.Size; loopIter++)
			{
				IwPolyLoop polyLoop = loopsArray[loopIter];
				IwPolyLoop newPolyLoop = new IwPolyLoop(newFace);
				polyLoop.GetPolyEdges(edgesArray);
				foreach (IwPolyEdge currPolyEdge in edgesArray)
				{
					IwPolyEdge newPolyEdge = new IwPolyEdge(currPolyEdge.Tolerance);
					//NOTE: we dont have to link the edges (newEdgeX.Mate, newEdgeX.Radial, etc.) at this stage!

					//insert in face loop in reverse direction
					newPolyLoop.PreInsert(newPolyEdge);				

					//insert vertex end to vertex of the edge
					currPolyEdge.EndVertex.AddPolyEdge(newPolyEdge);

					//push edge and new edge to dictionary. This is to be used as arguments when extracting the non-mateable face.
					edgeToNewEdgeMap.Add(currPolyEdge, newPolyEdge);
				}
			}
			return newFace;
		}

/// <summary>
/// Links the mate and radial references of the original edges and the newly created mate edges.
/// </summary>
/// <param name="edgeToNewEdgeMap">Mapping of each original edge to its newly created mate edge</param>
		public void LinkNonManifoldFaceEdges(Dictionary<IwPolyEdge, IwPolyEdge> edgeToNewEdgeMap)
		{
			HashSet<IwPolyEdge> processedEdges = new HashSet<IwPolyEdge>();

			foreach (KeyValuePair<IwPolyEdge, IwPolyEdge> edgeMapIter in edgeToNewEdgeMap)
			{
				var currEdge = edgeMapIter.Key;
				var newCurrEdge = edgeMapIter.Value;

				if (!processedEdges.Contains(currEdge))
				{
					var added = processedEdges.Add(currEdge);

					// For a lamina edge, the new edge becomes its mate. Any wire edge hanging on
					// as its radial is unlinked from the vertex, removed from the wire list and
					// disposed. The original and new edges are then made each other's radials.
					if (currEdge.IsLamina())
					{
						var currEdgeMate = currEdge.Mate;
						currEdge.Mate = newCurrEdge;
						newCurrEdge.Mate = currEdge;

						if (currEdge.Radial != null)
						{
							if (currEdge.Radial.IsWire())
							{
								var pEdgeWire = currEdge.Radial;
								currEdge.Radial = newCurrEdge;
								newCurrEdge.Radial = currEdge;
								if (pEdgeWire.ListOwner == WireEdgesListHead)
									WireEdgesListHead.Remove(pEdgeWire);
								pEdgeWire.Radial = null;
								pEdgeWire.Mate = null;
								pEdgeWire.StartVertex.RemovePolyEdge(pEdgeWire);
								pEdgeWire.Dispose();
							}
						}

							currEdge.Radial = newCurrEdge;
							newCurrEdge.Radial = currEdge;
					}
					else
					{
						// For a manifold edge, both sides are marked processed. If the radial edge
						// was also copied, all four edges are linked as two mate pairs that are
						// radial to each other. Otherwise the new edge becomes only the radial of
						// the original.
						var currRadialEdge = currEdge.Radial;
						var tempAdded = processedEdges.Add(currRadialEdge);

						if (edgeToNewEdgeMap.ContainsKey(currRadialEdge))
						{
							IwPolyEdge radialEdgeMap = edgeToNewEdgeMap[currRadialEdge];

							currEdge.Mate = newCurrEdge;
							newCurrEdge.Mate = currEdge;
							currRadialEdge.Mate = radialEdgeMap;
							radialEdgeMap.Mate = currRadialEdge;

							currEdge.Radial = currRadialEdge;
							currRadialEdge.Radial = currEdge;
							radialEdgeMap.Radial = newCurrEdge;
							newCurrEdge.Radial = radialEdgeMap;
						}
						else
						{
							currEdge.Radial = newCurrEdge;
							newCurrEdge.Radial = currEdge;
						}
					}
				}
			}
		}

		/// <summary>
		/// Convert a polyBrep from 2-Regions to N-Regions for modification. Not meant for conversion of single region IwBrep.
		/// </summary>
		public void MakeNonManifold()
		{
			// Calling this a second time does nothing, because the flag is set before any change
			// is made.
			if (IsNonManifold)
			{
				return;
			}

			m_isNonManifold = true;

			IwTArray<IwPolyFace> allOriginalFaces = GetPolyFaces();

			// Original faces are frozen before the mates are added, which separates them from the
			// copies created below.
			foreach (var face in allOriginalFaces) //set freeze to be true for all original old faces
			{
				face.SetFlag(ListNodeBitFlags.FrozenBitFlag);
			}

			var edgeToNewEdgeMap = new Dictionary<IwPolyEdge, IwPolyEdge>();
			
			// All mate faces are created first and linked in a single pass afterwards, because
			// linking a manifold edge needs its radial's copy to already be in the map.
			for (int allFacesIter = 0; allFacesIter < allOriginalFaces.Size; allFacesIter++)
			{
				IwPolyFace currFace = MakeNonManifoldFaceMatePartial(allOriginalFaces[allFacesIter], edgeToNewEdgeMap);
			}

			LinkNonManifoldFaceEdges(edgeToNewEdgeMap);
			BuildNonManifoldRegionsAndShells();
		}

		/// <summary>
		/// Reverts back the topology to the original 2-Manifold form; the 2-region and 2-manifold
		/// </summary>
		/// <param name="keepFaces">Faces to not be deleted in manifold making, provided a HashSet of kept faces for in-place manifold making manipulation.</param>
		public void MakeManifoldAgain(HashSet<IwPolyFace> keepFaces)
		{
			IwPolyFace currFace;

			HashSet<IwPolyEdge> processedEdges = new HashSet<IwPolyEdge>();

			IwTArray<IwPolyEdge> polyEdges = IwPolyEdge.CreateArray();

			IwTArray<IwPolyFace> allPolyFaces = GetPolyFaces();

			HashSet<IwPolyFace> facesDeleted = new HashSet<IwPolyFace>();
			foreach (var face in allPolyFaces)
			{
				if (!keepFaces.Contains(face))
				{
					var added = facesDeleted.Add(face);
				}
			}
			foreach (var face in facesDeleted)
			{
				currFace = face;
				//Detach the face:
				if (currFace.Mate != null)
				{
					currFace.Mate.Mate = null;
					currFace.Mate = null;
				}

				currFace.GetPolyEdges(polyEdges);
				foreach (var currPolyEdge in polyEdges)
				{
					if (!processedEdges.Contains(currPolyEdge))
					{
						IwPolyEdge radialEdge = currPolyEdge.Radial;
						var added = processedEdges.Add(currPolyEdge);
						var tempAdded = processedEdges.Add(currPolyEdge.Radial);

						IwPolyEdge mateEdge = currPolyEdge.Mate;
						IwPolyEdge radialMateEdge = radialEdge.Mate;
						var added2 = processedEdges.Add(mateEdge);
						var tempAdded2 = processedEdges.Add(radialMateEdge);

						//Reset radial and mate association to themselves:
						if (currPolyEdge.IsLamina())
						{
							mateEdge.Radial = mateEdge;
							mateEdge.Mate = mateEdge;
						}
						else if (currPolyEdge.IsManifold())
						{
							currPolyEdge.Mate = radialEdge;
							radialEdge.Mate = currPolyEdge;

							mateEdge.Mate = radialMateEdge;
							radialMateEdge.Mate = mateEdge;
						}
						else
						{
							IwAssert.Fails();
						}
					}
				}
			}

			// Faces are deleted only after all of their edges have been relinked, because the
			// relinking reads Mate and Radial on those faces' edges.
			DeletePolyFaces(facesDeleted, false, true, true);
			
			this.m_isNonManifold = false;

			facesDeleted.Clear();
			IwTArray<IwPolyEdge> edgesBetweenVertices = IwPolyEdge.CreateArray();
			IwTArray<IwPolyEdge> existingPolyEdges = new IwTArray<IwPolyEdge>();

			GetPolyEdges(existingPolyEdges);
			HashSet<IwPolyEdge> processedEdges2 = new HashSet<IwPolyEdge>();

			foreach (var currExistingPolyEdge in existingPolyEdges)
			{
				if (!processedEdges2.Contains(currExistingPolyEdge))
				{
					currExistingPolyEdge.StartVertex.FindOrientedPolyEdgesBetween(currExistingPolyEdge.EndVertex, edgesBetweenVertices);
					foreach (var currEdgesBetweenVerticesItem in edgesBetweenVertices)
					{
						var added2 = processedEdges2.Add(currEdgesBetweenVerticesItem);
					}
					// Two or more oriented edges between one vertex pair are duplicates left after
					// unmating. A lamina edge's face is dropped first. Otherwise every face but
					// the first in the list is dropped.
					if (edgesBetweenVertices.Size > 1)
					{
						// Check to see if edgesBetweenVertices has an edge with no other radial
						// If so, then make that the "candidate edge"
						IwPolyEdge candidateEdge = null;
						foreach (var vertexBetweenEdge in edgesBetweenVertices)
						{
							if (vertexBetweenEdge.IsLamina())
							{
								candidateEdge = vertexBetweenEdge;
							}
						}
						if (candidateEdge != null)
						{
							var added = facesDeleted.Add(candidateEdge.PolyFace);
						}
						else
						{
							for (int currEdgesBetweenVerticesIter = 1; currEdgesBetweenVerticesIter < edgesBetweenVertices.Size; currEdgesBetweenVerticesIter++)
							{
								var added = facesDeleted.Add(edgesBetweenVertices[currEdgesBetweenVerticesIter].PolyFace);
							}
						}
					}
				}
			}

			if (facesDeleted.Count > 0)
				DeletePolyFaces(facesDeleted, false, true, true);
			
			facesDeleted.Clear();

			IwTArray<IwPolyEdge> polyEdgesWithDifferentRegions = new IwTArray<IwPolyEdge>();

			GetPolyEdges(polyEdgesWithDifferentRegions);
			var blockCount = polyEdgesWithDifferentRegions.Size;
			var processorCount = Environment.ProcessorCount;
			// Edges are split into contiguous index ranges, one range per task, with each range
			// holding about edges/cores items and at least 1. For example, 1000 edges on 8 cores
			// give ranges of 125, and 5 edges on 8 cores give ranges of 1 because integer division
			// yields 0. The ranges run one at a time, because they relink Radial pointers on
			// shared edges.
			Parallel.ForEach(Partitioner.Create(0, blockCount, System.Math.Max(1, blockCount / processorCount)), new ParallelOptions { MaxDegreeOfParallelism = 1 }, range =>
			{
				IwPolyEdge polyEdge;
				IwPolyEdge polyEdgeMate;

				IwVector3d current, prev = new IwVector3d();

				double deltaAngle;

				IwTArray<IwPolyEdge> freeEdges = new IwTArray<IwPolyEdge>();
				IwTArray<IwPolyEdge> sortedEdges = new IwTArray<IwPolyEdge>();
				for (var i = range.Item1; i < range.Item2; i++)
				{
					polyEdge = polyEdgesWithDifferentRegions[i];
					polyEdgeMate = polyEdge.Mate;

					// Only edges that are lamina on both sides are gluing candidates. A lamina edge
					// reset to itself above has no Mate and nothing to glue to. Edges whose faces
					// already lie in the same region are skipped, so sectors are never glued twice.
					if (polyEdge.IsLamina() && polyEdgeMate != null && polyEdgeMate.IsLamina())
					{
						//Dont allow glueing of regions that are already glued
						if (polyEdge.PolyFace.PolyRegion != polyEdgeMate.PolyFace.PolyRegion)
						{
							polyEdge.StartVertex.GetStartingPolyEdges(freeEdges);

							if (freeEdges.Size > 2)
							{
								var currMate = polyEdge.Mate;

								var polyEdgeTangent = currMate.EndVertex.Point - currMate.StartVertex.Point;
								var dotProd = polyEdge.PolyFace.GetNormal(true).Dot(currMate.PolyFace.GetNormal(true));

								var binormal = polyEdge.PolyFace.GetNormal(true);

								// When the two face normals are nearly parallel, the binormal is
								// flipped. When they are neither parallel nor antiparallel, it is
								// taken as the tangent product with the negated normal and
								// normalised. When they are nearly antiparallel, the face normal
								// is kept as it is.
								if (dotProd > IwConstants.kdCosEpsilon)
								{
									binormal = -binormal;
								}
								else if (dotProd > -IwConstants.kdCosEpsilon)
								{
									binormal = polyEdgeTangent * -binormal;
									binormal.Unitize();
								}

								deltaAngle = 2.0 * Math.PI;

								foreach(var e in freeEdges)
								{
									var fNumChanges = e.CalculateAngleGivenBinormal(binormal, out current);
									if (deltaAngle > fNumChanges)
									{
										if (polyEdge.EndVertex == e.StartVertex)
											prev = new IwVector3d(e.PolyFace.GetNormal(true));
										else
											prev = new IwVector3d(e.Mate.PolyFace.GetNormal(true));

										dotProd = prev.Dot(current);

										if (dotProd <= IwConstants.kdCosEpsilon)
											deltaAngle = fNumChanges;
									}
								}

								// If deltaAngle is unchanged, no free edge gave a usable smaller
								// angle, so there is no sector to glue into and this edge is left
								// as it is.
								if (deltaAngle == 2.0 * Math.PI)
									continue;

								IwPolyEdge pEdgeMate = null;

								foreach (var pCandEdge in freeEdges)
								{
									if (polyEdge.PointsAwayFromVertex(pCandEdge.StartVertex) == false) // -ve because its polyEdge's EndVertex
									{
										if (polyEdgeMate.StartVertex == pCandEdge.StartVertex)
										{
											if (pEdgeMate == null)
											{
												var rotated = polyEdgeMate.Rotate(new IwVector3d(), binormal, -deltaAngle);
												var newAngle2 = polyEdge.CalculateAngleGivenBinormal(binormal, out current);
												rotated = polyEdge.Rotate(new IwVector3d(), binormal, 2.0 * Math.PI - newAngle2 - deltaAngle);

												var internalAngle = IwVector3d.AngleBetweenVectors(current, rotated, IwConstants.kdTinyResabs);
												var crossproduct = IwVector3d.Cross(current, rotated);
												var dot = crossproduct.Dot(polyEdgeTangent);
												if (System.Math.Abs(System.Math.Abs(internalAngle) - 180.0) < IwConstants.kdTinyResklnth
													|| (internalAngle < IwConstants.kdSmallAngleD && dot < 0.0))
												{
													polyEdgeMate.SetMark(0);
													pEdgeMate = pCandEdge;
												}
											}
										}
										else
										{
											pCandEdge.UnmarkAllPolyEdgesWithSameStartVertex();

											var pCandMate = pCandEdge.Mate;
											var candPolyEdgeTangent = pCandMate.EndVertex.Point - pCandMate.StartVertex.Point;

											dotProd = pCandEdge.PolyFace.GetNormal(true).Dot(pCandMate.PolyFace.GetNormal(true));
											binormal = polyEdge.PolyFace.GetNormal(true);

											if (dotProd > IwConstants.kdCosEpsilon)
											{
												binormal = -binormal;
											}
											else if (dotProd > -IwConstants.kdCosEpsilon)
											{
												binormal = candPolyEdgeTangent * -binormal;
												binormal.Unitize();
											}

											var rotated = prev.Rotate(new IwVector3d(0, 0, 0), binormal, -deltaAngle);
											var newAngle2 = pCandEdge.CalculateAngleGivenBinormal(binormal, out current);
											rotated = prev.Rotate(new IwVector3d(0, 0, 0), binormal, 2.0 * Math.PI - newAngle2 - deltaAngle);
											var internalAngle = IwVector3d.AngleBetweenVectors(current, rotated, IwConstants.kdTinyResabs);

											var dot = IwVector3d.Cross(current, rotated).Dot(candPolyEdgeTangent);

											if (internalAngle < IwConstants.kdSmallAngleD && dot > 0.0)
											{
												pEdgeMate = pCandEdge;
											}
										}
									}
								}
								// As a fallback, when the angular search finds no partner, an edge
								// between the same two vertices whose mate starts where
								// polyEdgeMate starts is used. If several edges qualify, the last
								// one wins.
								if (pEdgeMate == null)
								{
									polyEdge.StartVertex.FindOrientedPolyEdgesBetween(polyEdge.EndVertex, sortedEdges);

									foreach (var orientedEdge in sortedEdges)
									{
										if (orientedEdge.Mate.StartVertex == polyEdgeMate.StartVertex)
										{
											pEdgeMate = orientedEdge;
										}
									}
								}

								if (pEdgeMate != null) // glue sectors
								{
									NonManifoldSectorAndGlueEdges(pEdgeMate, polyEdgeMate);
								}
							}
						}
					}
				}
			});
			if (facesDeleted.Count > 0)
				DeletePolyFaces(facesDeleted, false, true, true);

			IwTArray<IwPolyEdge> radialEdges = IwPolyEdge.CreateArray();
			// Vertices with no starting edges are left behind by the face deletions and are
			// removed here.
			using (var polyVerts = GetPolyVertices().GetEnumerator())
			{
				while (polyVerts.MoveNext())
				{
					var vert = polyVerts.Current;

					vert.GetStartingPolyEdges(radialEdges);
					if (radialEdges.Size == 0)
					{
						DeleteStandalonePolyVertex(vert);
					}
				}
			}
		}

		/// <summary>
		/// Reverts back the topology to the original 2-Manifold form; the 2-region and 2-manifold
		/// </summary>
		/// <param name="keepShells">Shells to be kept after manifold making, provided a HashSet of kept shells.</param>
		public void MakeManifoldAgain(HashSet<IwPolyShell> keepShells)
		{
			HashSet<IwPolyEdge> processedEdges = new HashSet<IwPolyEdge>();

			IwTArray<IwPolyEdge> polyEdges = IwPolyEdge.CreateArray();

			IwTArray<IwPolyFace> allPolyFaces = GetPolyFaces();

			HashSet<IwPolyFace> facesDeleted = new HashSet<IwPolyFace>();
			foreach (var face in allPolyFaces)
			{
				// Mates are detached and edges are relinked for every face, including faces in
				// kept shells. Only faces outside keepShells are deleted.
				if (!keepShells.Contains(face.PolyShell))
				{
					var added = facesDeleted.Add(face);
				}
				//Detach the face:
				if (face.Mate != null)
				{
					face.Mate.Mate = null;
					face.Mate = null;
				}

				face.GetPolyEdges(polyEdges);
				foreach (var currPolyEdge in polyEdges)
				{
					if (!processedEdges.Contains(currPolyEdge))
					{
						IwPolyEdge radialEdge = currPolyEdge.Radial;
						var added = processedEdges.Add(currPolyEdge);
						var tempAdded = processedEdges.Add(currPolyEdge.Radial);

						IwPolyEdge mateEdge = currPolyEdge.Mate;
						IwPolyEdge radialMateEdge = radialEdge.Mate;
						var added2 = processedEdges.Add(mateEdge);
						var tempAdded2 = processedEdges.Add(radialMateEdge);

						//Reset radial and mate association to themselves:
						if (currPolyEdge.IsLamina())
						{
							mateEdge.Radial = mateEdge;
							mateEdge.Mate = mateEdge;
						}
						else if (currPolyEdge.IsManifold())
						{
							currPolyEdge.Mate = radialEdge;
							radialEdge.Mate = currPolyEdge;

							mateEdge.Mate = radialMateEdge;
							radialMateEdge.Mate = mateEdge;
						}
						else
						{
							IwAssert.Fails();
						}
					}
				}
			}

			DeletePolyFaces(facesDeleted, false, true, true);
			
			this.m_isNonManifold = false;
		}
    }
}
