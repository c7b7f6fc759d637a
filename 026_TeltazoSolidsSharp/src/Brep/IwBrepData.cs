/*
 * Converts a boundary-representation solid into flat record arrays that refer to each other by
 * index, writes them to a database in ASCII or binary form, and reads them back; the same routines
 * also handle standalone curves, surfaces, assemblies and attributes. FromBrep walks the solid in
 * a fixed order and gives each topology object a position, so records can name other records by
 * index instead of by reference. WriteToDB and ReadFromDB write and parse those arrays in one
 * fixed section order. The curve and surface routines write an integer type tag followed by fields
 * specific to that type. WritePartToDB and ReadPartFromDB wrap everything in a part file: its
 * header packs the format version into the curve count, and its attributes come last, after every
 * object that refers to them by index. Each reader must consume exactly what its matching writer
 * produced, field by field, for both file types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using A;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Brep
{
	/// <summary>
	/// Holds one solid's topology as arrays of per-entity records, plus the geometry those records
	/// index, and releases all of them in Dispose.
	/// </summary>
	public class IwBrepData:IwAObject
	{
		/// <summary>
		/// Set from the constructor argument or read from the file; FromBrep always stores false
		/// here.
		/// </summary>
		internal bool manifold;
		/// <summary>
		/// Copied from the source solid's MakeComposites flag; written as 1 or 0 in ASCII files.
		/// </summary>
		internal bool makeComposites;
		/// <summary>
		/// True when trimCurves, curves and surfaces hold the source solid's own geometry objects,
		/// which FromBrep sets at its end. Cleanup then leaves that geometry undisposed, because
		/// those objects still belong to the solid.
		/// </summary>
		internal bool geometryShared;
		internal double tolerance;
		/// <summary>
		/// Written and read back in the regions header without being interpreted here; FromBrep
		/// sets it to 0.
		/// </summary>
		internal int reservedValue;
		/// <summary>
		/// Number of region records that ReadFromDB reads; it is the loop bound for the regions
		/// section.
		/// </summary>
		internal int regionCount;
		/// <summary>
		/// Written for database versions 30 and below, where the attribute index list would
		/// otherwise go; FromBrep sets it to (1, 0, 0).
		/// </summary>
		internal IwVector3d legacyVector;
		/// <summary>
		/// The record arrays below link to one another by zero-based position. A region names its
		/// shell range, a face shell its faceuse range, a face its surface and loop range, and an
		/// edge loop its edgeuse range. An edgeuse names its edge, its loop or shell, and its next
		/// edgeuses; an edge names its vertices and curve.
		/// </summary>
		internal IwTArray<IwRegionData> regions;
		internal IwTArray<IwShellData> shells;
		/// <summary>
		/// Flat layout: the number of composites, then, for each composite, its member count
		/// followed by that many face indices. For example, composites of 2 and 3 faces give [2, 2,
		/// a, b, 3, c, d, e]. The array stays empty when there are no composites.
		/// </summary>
		internal IwTArray<int> compositeFaceData;
		internal IwTArray<IwFaceuseData> faceuses;
		internal IwTArray<IwFaceData> faces;
		internal IwTArray<IwLoopData> loops;
		/// <summary>
		/// Same flat count-then-members layout as compositeFaceData, holding edge indices.
		/// </summary>
		internal IwTArray<int> compositeEdgeData;
		/// <summary>
		/// Primary edgeuses of wire edges come first, then loop edgeuses loop by loop. Negative
		/// next-edgeuse references in these records denote a mate; see GetEdgeuseIndex.
		/// </summary>
		internal IwTArray<IwEUData> edgeuses;
		internal IwTArray<IwEdgeData> edges;
		internal IwTArray<IwVertexData> vertices;
		/// <summary>
		/// Parameter-space curves of loop edgeuses, read back with dimension 2; an edgeuse record's
		/// m_UVCurve is a position in this list.
		/// </summary>
		internal IwTArray<IwCurve> trimCurves;
		/// <summary>
		/// Model-space edge curves, read back with dimension 3; FromBrep lists each curve once even
		/// when several edges share it.
		/// </summary>
		internal IwTArray<IwCurve> curves;
		internal IwTArray<IwSurface> surfaces;
		/// <summary>
		/// Attribute positions of the solid itself. It stays null until FromBrep computes it or
		/// ReadFromDB reads it for version 31 and later, which is why Cleanup checks it for null.
		/// </summary>
		internal IwTArray<int> attributeIndices;
		/// <summary>
		/// Static hook shared by every reader in the process; when set, ReadAttributeFromDB offers
		/// each attribute record to it first, through DirectAttributeReader.
		/// </summary>
		public static IwBrepData.DirectAttributeReaderCallback DirectAttributeReaderEvent;
		/// <summary>
		/// Creates empty arrays for FromBrep or ReadFromDB to append to. Tolerance starts at zero
		/// and geometryShared at false, so any geometry added later is disposed by Cleanup unless
		/// FromBrep marks it shared.
		/// </summary>
		public IwBrepData(bool bManifold)
		{
			this.manifold = bManifold;
			this.makeComposites = false;
			this.tolerance = 0.0;
			this.legacyVector = new IwVector3d(0.0, 0.0, 0.0);
			this.geometryShared = false;
			this.regions = new IwTArray<IwRegionData>();
			this.shells = new IwTArray<IwShellData>();
			this.compositeFaceData = new IwTArray<int>();
			this.faceuses = new IwTArray<IwFaceuseData>();
			this.faces = new IwTArray<IwFaceData>();
			this.loops = new IwTArray<IwLoopData>();
			this.edgeuses = new IwTArray<IwEUData>();
			this.edges = new IwTArray<IwEdgeData>();
			this.compositeEdgeData = new IwTArray<int>();
			this.vertices = new IwTArray<IwVertexData>();
			this.trimCurves = new IwTArray<IwCurve>();
			this.curves = new IwTArray<IwCurve>();
			this.surfaces = new IwTArray<IwSurface>();
			this.attributeIndices = null;
		}

		/// <summary>
		/// Version that ReadCurveFromASCIIFile passes to ReadCurveFromDB. Because it is above 30, a
		/// curve read with it must be followed by an attribute index list.
		/// </summary>
		public static int CurrentVersion = 49;
		/// <summary>
		/// Releases what the arrays hold, in three steps: the geometry (only when it is owned),
		/// then each record's attribute index arrays, then the arrays themselves.
		/// </summary>
		internal void Cleanup()
		{
			// Geometry taken from a solid by FromBrep is left alone; geometry read from a file is
			// disposed here.
			if (!this.geometryShared)
			{
				for (int i = 0; i < this.trimCurves.Size; i++)
				{
					IwCurve trimCurve = this.trimCurves[i];
					if (trimCurve != null)
					{
						trimCurve.Dispose();
					}
				}
				for (int i = 0; i < this.curves.Size; i++)
				{
					IwCurve curve = this.curves[i];
					if (curve != null)
					{
						curve.Dispose();
					}
				}
				for (int i = 0; i < this.surfaces.Size; i++)
				{
					IwSurface surface = this.surfaces[i];
					if (surface != null)
					{
						surface.Dispose();
					}
				}
			}
			// The null checks cover records that carry no attribute arrays. Loop records hold
			// three such arrays (the loop and both loopuses) and edgeuse records two (the edgeuse
			// and its mate); every other record holds one.
			for (int i = 0; i < this.regions.Size; i++)
			{
				if (this.regions[i].m_attributes != null)
				{
					this.regions[i].m_attributes.Dispose();
				}
			}
			for (int i = 0; i < this.shells.Size; i++)
			{
				if (this.shells[i].m_attributes != null)
				{
					this.shells[i].m_attributes.Dispose();
				}
			}
			for (int i = 0; i < this.faceuses.Size; i++)
			{
				if (this.faceuses[i].m_attributes != null)
				{
					this.faceuses[i].m_attributes.Dispose();
				}
			}
			for (int i = 0; i < this.faces.Size; i++)
			{
				if (this.faces[i].m_attributes != null)
				{
					this.faces[i].m_attributes.Dispose();
				}
			}
			for (int i = 0; i < this.loops.Size; i++)
			{
				if (this.loops[i].m_attributes != null)
				{
					this.loops[i].m_attributes.Dispose();
				}
				if (this.loops[i].m_loopUseUpperAttributes != null)
				{
					this.loops[i].m_loopUseUpperAttributes.Dispose();
				}
				if (this.loops[i].m_loopUseLowerAttributes != null)
				{
					this.loops[i].m_loopUseLowerAttributes.Dispose();
				}
			}
			for (int i = 0; i < this.edgeuses.Size; i++)
			{
				if (this.edgeuses[i].m_attributes != null)
				{
					this.edgeuses[i].m_attributes.Dispose();
				}
				if (this.edgeuses[i].m_mateAttributes != null)
				{
					this.edgeuses[i].m_mateAttributes.Dispose();
				}
			}
			for (int i = 0; i < this.edges.Size; i++)
			{
				if (this.edges[i].m_attributes != null)
				{
					this.edges[i].m_attributes.Dispose();
				}
			}
			for (int i = 0; i < this.vertices.Size; i++)
			{
				if (this.vertices[i].m_attributes != null)
				{
					this.vertices[i].m_attributes.Dispose();
				}
			}
			// Stays null for data read from a file of version 30 or below, which stores the legacy
			// vector instead.
			if (this.attributeIndices != null)
			{
				this.attributeIndices.Dispose();
			}
			this.regions.Dispose();
			this.shells.Dispose();
			this.compositeFaceData.Dispose();
			this.faceuses.Dispose();
			this.faces.Dispose();
			this.loops.Dispose();
			this.compositeEdgeData.Dispose();
			this.edgeuses.Dispose();
			this.edges.Dispose();
			this.vertices.Dispose();
			this.trimCurves.Dispose();
			this.curves.Dispose();
			this.surfaces.Dispose();
		}
		/// <summary>
		/// The IsDisposed guard makes a second call do nothing. Cleanup runs only when disposing is
		/// true, since it calls into other managed objects.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!base.IsDisposed)
			{
				if (disposing)
				{
					this.Cleanup();
				}
				base.Dispose(disposing);
				base.IsDisposed = true;
			}
		}
		/// <summary>
		/// Turns the one-based position stored in indexMap into a zero-based index, or returns
		/// 9999999 for an object that was never registered. For example, the third vertex is stored
		/// as 3 and comes back as 2. Callers such as the composite-edge filter in FromBrep compare
		/// the result against 9999999 to find unregistered objects.
		/// </summary>
		private static int GetIndex(Dictionary<IwAObject, int> indexMap, IwAObject element)
		{
			int index = 9999999;
			if (indexMap.ContainsKey(element))
			{
				index = indexMap[element];
			}
			else
			{
				return 9999999;
			}
			return index - 1;
		}
		/// <summary>
		/// Encodes a reference to an edgeuse. If the edgeuse is the mate of a listed edgeuse, it
		/// returns the negated one-based position of that partner; otherwise it returns its own
		/// zero-based index. For example, a partner at zero-based position 4 is stored as 5, so its
		/// mate encodes as -5 while the partner itself encodes as 4. The mate map is checked first,
		/// so an edgeuse present in both maps is always written as a mate.
		/// </summary>
		private static int GetEdgeuseIndex(Dictionary<IwAObject, int> indexMap, Dictionary<IwAObject, int> mateIndexMap, IwEdgeuse edgeuse)
		{
			int result;
			if (mateIndexMap.ContainsKey(edgeuse))
			{
				result = -mateIndexMap[edgeuse];
			}
			else
			{
				result = IwBrepData.GetIndex(indexMap, edgeuse);
			}
			return result;
		}
		/// <summary>
		/// Fills a freshly constructed object from crBrep, appending to its arrays. Objects are
		/// registered in indexMap in a fixed order: regions, vertices, edges with their wire
		/// edgeuses, shells, faces, faceuses, surfaces, loops with their edgeuses, and finally
		/// curves. A pass can only look up objects registered before it. The same rAttributes and
		/// attributeMap go to every ComputeAttributeConnectionTable call, so attributes are shared
		/// across the whole solid.
		/// </summary>
		public void FromBrep(IwBrep crBrep, IwTArray<IwAttribute> rAttributes)
		{
			// Maps each object to its one-based position within its own kind's list. Positions of
			// different kinds overlap, but every object is a separate key. Dictionary.Add throws
			// if an object is registered twice.
			Dictionary<IwAObject, int> indexMap = new Dictionary<IwAObject, int>();
			// Maps each mate edgeuse to the one-based position of the listed edgeuse it pairs
			// with; GetEdgeuseIndex turns that into a negative reference.
			Dictionary<IwAObject, int> mateIndexMap = new Dictionary<IwAObject, int>();
			Dictionary<IwAObject, int> attributeMap = new Dictionary<IwAObject, int>();
			this.tolerance = crBrep.Tolerance;
			// Only written for versions 30 and below, in place of the attribute index list.
			this.legacyVector = new IwVector3d(1.0, 0.0, 0.0);
			this.makeComposites = crBrep.MakeComposites;
			this.reservedValue = 0;
			IwAttributeData.ComputeAttributeConnectionTable(crBrep, out this.attributeIndices, rAttributes, attributeMap);
			IwTArray<IwRegion> regionList = new IwTArray<IwRegion>();
			crBrep.GetRegions(regionList);
			// Moves the infinite region to the front, so when it is present it is always region 0;
			// the loop stops at the first match.
			for (int i = 0; i < regionList.Size; i++)
			{
				if (regionList[i] == crBrep.InfiniteRegion)
				{
					regionList.RemoveAt(i);
					regionList.InsertAt(0, crBrep.InfiniteRegion);
					break;
				}
			}
			int numRegions = regionList.Size;
			IwTArray<IwShell> shellList = new IwTArray<IwShell>();
			int numShells = 0;
			this.manifold = false;
			this.regionCount = numRegions;
			for (int i = 0; i < numRegions; i++)
			{
				IwRegion region = regionList[i];
				// Regions are numbered in their order after that move: one-based in the map,
				// zero-based once read back through GetIndex.
				indexMap.Add(region, i + 1);
				IwTArray<IwShell> regionShells = new IwTArray<IwShell>();
				region.GetShells(regionShells);
				int regionShellCount = regionShells.Size;
				// m_startShell is the number of shells taken by earlier regions, so each region's
				// shells form a consecutive range of the shell list. For example, regions with 1
				// and 2 shells get the ranges [0,1) and [1,3).
				IwRegionData regionData = new IwRegionData
				{
					m_startShell = numShells,
					m_numShells = regionShellCount,
					m_isVoidFlag = region.IsVoidRegion
				};
				IwAttributeData.ComputeAttributeConnectionTable(region, out regionData.m_attributes, rAttributes, attributeMap);
				regionData.m_flags = region.GetAllFlags();
				regionData.m_userIndex1 = region.UserIndex1;
				regionData.m_userIndex2 = region.UserIndex2;
				this.regions.Add(regionData);
				numShells += regionShellCount;
				shellList.Append(regionShells);
			}
			IwTArray<IwVertex> vertexList = new IwTArray<IwVertex>();
			crBrep.GetVertices(vertexList);
			int numVertices = vertexList.Size;
			for (int i = 0; i < numVertices; i++)
			{
				IwVertex vertex = vertexList[i];
				indexMap.Add(vertex, i + 1);
				IwVertexData vertexData = new IwVertexData
				{
					m_tol = vertex.Tolerance,
					m_point = vertex.Point
				};
				IwAttributeData.ComputeAttributeConnectionTable(vertex, out vertexData.m_attributes, rAttributes, attributeMap);
				vertexData.m_flags = vertex.GetAllFlags();
				vertexData.m_userIndex1 = vertex.UserIndex1;
				vertexData.m_userIndex2 = vertex.UserIndex2;
				vertexData.m_uniqueId = vertex.UniqueId;
				this.vertices.Add(vertexData);
			}
			IwTArray<IwEdge> edgeList = new IwTArray<IwEdge>();
			crBrep.GetEdges(edgeList);
			int numEdges = edgeList.Size;
			IwTArray<IwEdgeuse> edgeuseList = new IwTArray<IwEdgeuse>();
			int numEdgeuses = 0;
			// Only wire edges add edgeuses at this stage, so their primary edgeuses take the first
			// slots of the edgeuse list; loop edgeuses are appended after them in the loop pass.
			for (int i = 0; i < numEdges; i++)
			{
				IwEdge edge = edgeList[i];
				indexMap.Add(edge, i + 1);
				if (edge.IsWire())
				{
					IwEdgeuse primaryEdgeuse = edge.PrimaryEdgeuse;
					indexMap.Add(primaryEdgeuse, numEdgeuses + 1);
					// The wire edgeuse's mate is registered too, so references to it encode as
					// negative.
					mateIndexMap.Add(primaryEdgeuse.Mate, numEdgeuses + 1);
					edgeuseList.Add(primaryEdgeuse);
					numEdgeuses++;
				}
			}
			int numFaceuses = 0;
			IwTArray<IwFaceuse> faceuseList = new IwTArray<IwFaceuse>();
			// Shells are taken in the region order built above, so shell i belongs to the region
			// whose range contains i.
			for (int i = 0; i < numShells; i++)
			{
				IwShell shell = shellList[i];
				// The shell is registered before the checks below, so even a wire shell that is
				// skipped has a map position.
				indexMap.Add(shell, i + 1);
				IwShellData shellData = new IwShellData();
				// Shell type codes stored in the record: 2 for a vertex shell, 1 for a wire shell,
				// 0 for a face shell.
				if (shell.IsVertexShell())
				{
					IwVertex vertex = shell.GetVertex();
					shellData.m_shellType = 2;
					shellData.m_vertex = IwBrepData.GetIndex(indexMap, vertex);
				}
				else if (shell.IsWireShell())
				{
					shellData.m_shellType = 1;
					IwEdgeuse headEdgeuse = shell.ListHead as IwEdgeuse;
					// A wire shell whose list head is missing or already disposed gets no record
					// at all, not even its attributes or flags.
					if (headEdgeuse == null)
					{
						continue;
					}
					if (headEdgeuse.IsDisposed)
					{
						continue;
					}
					IwEdge wireEdge = shell.GetWireEdge();
					shellData.m_edge = IwBrepData.GetIndex(indexMap, wireEdge);
				}
				else
				{
					// A face shell records a consecutive faceuse range, built with the same
					// running total as the region shell ranges.
					shellData.m_shellType = 0;
					shellData.m_orientation = true;
					IwTArray<IwFaceuse> shellFaceuses = new IwTArray<IwFaceuse>();
					shell.GetFaceuses(shellFaceuses);
					shellData.m_faceuseStart = numFaceuses;
					int shellFaceuseCount = shellFaceuses.Size;
					shellData.m_numFaceuses = shellFaceuseCount;
					numFaceuses += shellFaceuseCount;
					faceuseList.Append(shellFaceuses);
				}
				IwAttributeData.ComputeAttributeConnectionTable(shell, out shellData.m_attributes, rAttributes, attributeMap);
				shellData.m_flags = shell.GetAllFlags();
				shellData.m_userIndex1 = shell.UserIndex1;
				shellData.m_userIndex2 = shell.UserIndex2;
				this.shells.Add(shellData);
			}
			IwTArray<IwFace> faceList = new IwTArray<IwFace>();
			crBrep.GetFaces(faceList);
			int numFaces = faceList.Size;
			// Faces are registered before the faceuse pass because each faceuse record looks up
			// the index of its face.
			for (int i = 0; i < faceList.Size; i++)
			{
				indexMap.Add(faceList[i], i + 1);
			}
			for (int i = 0; i < numFaceuses; i++)
			{
				IwFaceuse faceuse = faceuseList[i];
				indexMap.Add(faceuse, i);
				IwFaceuseData faceuseData = new IwFaceuseData();
				// Orientation is stored as true only for SameOrientation; any other value becomes
				// false.
				if (faceuse.Orientation == IwOrientationType.SameOrientation)
				{
					faceuseData.m_orientation = true;
				}
				else
				{
					faceuseData.m_orientation = false;
				}
				IwFace face = faceuse.Face;
				faceuseData.m_face = IwBrepData.GetIndex(indexMap, face);
				IwAttributeData.ComputeAttributeConnectionTable(faceuse, out faceuseData.m_attributes, rAttributes, attributeMap);
				faceuseData.m_flags = faceuse.GetAllFlags();
				faceuseData.m_userIndex1 = faceuse.UserIndex1;
				faceuseData.m_userIndex2 = faceuse.UserIndex2;
				this.faceuses.Add(faceuseData);
			}
			// Fills the surface list directly from the solid; registering every surface lets each
			// face record name its surface by position.
			crBrep.GetSurfaces(this.surfaces);
			int numSurfaces = this.surfaces.Size;
			for (int i = 0; i < numSurfaces; i++)
			{
				indexMap.Add(this.surfaces[i], i + 1);
			}
			IwTArray<IwLoop> loopList = new IwTArray<IwLoop>();
			int numLoops = 0;
			// Loops are gathered face by face, so each face's loops form the range (m_startLoop,
			// m_numLoops), used the same way as the shell and faceuse ranges.
			for (int i = 0; i < numFaces; i++)
			{
				IwTArray<IwLoop> faceLoops = new IwTArray<IwLoop>();
				IwFace face = faceList[i];
				face.GetLoops(faceLoops);
				int faceLoopCount = faceLoops.Size;
				IwSurface surface = face.Surface;
				IwFaceData faceData = new IwFaceData
				{
					m_surface = IwBrepData.GetIndex(indexMap, surface),
					m_tol = face.Tolerance,
					m_naturalTrimming = face.IsNaturallyTrimmed(),
					m_UVDomain = face.UVDomain,
					m_startLoop = numLoops,
					m_numLoops = faceLoopCount
				};
				IwAttributeData.ComputeAttributeConnectionTable(face, out faceData.m_attributes, rAttributes, attributeMap);
				faceData.m_flags = face.GetAllFlags();
				faceData.m_userIndex1 = face.UserIndex1;
				faceData.m_userIndex2 = face.UserIndex2;
				faceData.m_uniqueId = face.UniqueId;
				this.faces.Add(faceData);
				numLoops += faceLoopCount;
				loopList.Append(faceLoops);
			}
			for (int i = 0; i < numLoops; i++)
			{
				IwLoop loop = loopList[i];
				indexMap.Add(loop, i + 1);
				IwLoopuse loopuse;
				IwLoopuse otherLoopuse;
				loop.GetLoopuses(out loopuse, out otherLoopuse);
				// If the first loopuse's faceuse is opposite-oriented, the other loopuse is used
				// to list the loop's vertex or edgeuses.
				if (loopuse.Faceuse.Orientation == IwOrientationType.OppositeOrientation)
				{
					loopuse = otherLoopuse;
				}
				IwLoopData loopData = new IwLoopData();
				// A vertex loopuse is stored as loop type 1 with the index of its first vertex;
				// any other loopuse becomes an edge loop of type 0.
				if (loopuse.IsVertexLoopuse())
				{
					IwTArray<IwVertex> loopVertices = new IwTArray<IwVertex>();
					loopuse.GetVertices(loopVertices);
					IwVertex vertex = loopVertices[0];
					loopData.m_loopType = 1;
					loopData.m_vertex = IwBrepData.GetIndex(indexMap, vertex);
				}
				else
				{
					IwTArray<IwEdgeuse> loopEdgeuses = new IwTArray<IwEdgeuse>();
					loopData.m_loopType = 0;
					loopuse.GetEdgeuses(loopEdgeuses);
					// Loop edgeuses are numbered after the wire edgeuses and earlier loops. For
					// example, with 2 wire edgeuses and a first loop of 4, that loop starts at 2
					// and the next loop at 6.
					loopData.m_startEU = numEdgeuses;
					int loopEdgeuseCount = loopEdgeuses.Size;
					loopData.m_numEU = loopEdgeuseCount;
					numEdgeuses += loopEdgeuseCount;
					for (int j = 0; j < loopEdgeuses.Size; j++)
					{
						IwEdgeuse edgeuse = loopEdgeuses[j];
						// edgeuseList.Size + 1 is the one-based position this edgeuse is about to
						// take. Its mate is mapped to the same number, so the mate encodes as that
						// number negated.
						indexMap.Add(edgeuse, edgeuseList.Size + 1);
						mateIndexMap.Add(edgeuse.Mate, edgeuseList.Size + 1);
						edgeuseList.Add(edgeuse);
					}
				}
				IwAttributeData.ComputeAttributeConnectionTable(loop, out loopData.m_attributes, rAttributes, attributeMap);
				loopData.m_flags = loop.GetAllFlags();
				loopData.m_userIndex1 = loop.UserIndex1;
				loopData.m_userIndex2 = loop.UserIndex2;
				IwAttributeData.ComputeAttributeConnectionTable(loopuse, out loopData.m_loopUseUpperAttributes, rAttributes, attributeMap);
				IwAttributeData.ComputeAttributeConnectionTable(otherLoopuse, out loopData.m_loopUseLowerAttributes, rAttributes, attributeMap);
				this.loops.Add(loopData);
			}
			int numTrimCurves = 0;
			// Records are built only now, once every listed edgeuse and mate is registered,
			// because the next and mate-next references look up both maps.
			for (int i = 0; i < numEdgeuses; i++)
			{
				IwEdgeuse edgeuse = edgeuseList[i];
				IwEUData edgeuseData = new IwEUData();
				// Stores both the next edgeuse in the list and the one after the mate; either
				// reference is negative when it points at a mate.
				IwEdgeuse nextEdgeuse = (IwEdgeuse)edgeuse.NextListNode;
				IwAssert.NotNull(nextEdgeuse);
				edgeuseData.m_nextEU = IwBrepData.GetEdgeuseIndex(indexMap, mateIndexMap, nextEdgeuse);
				IwEdgeuse mate = edgeuse.Mate;
				IwAssert.NotNull(mate);
				IwEdgeuse mateNextEdgeuse = (IwEdgeuse)mate.NextListNode;
				IwAssert.NotNull(mateNextEdgeuse);
				edgeuseData.m_mateNextEU = IwBrepData.GetEdgeuseIndex(indexMap, mateIndexMap, mateNextEdgeuse);
				IwEdge edge = edgeuse.Edge;
				edgeuseData.m_edge = IwBrepData.GetIndex(indexMap, edge);
				// Shell edgeuses are type 2 and name their shell. Loop edgeuses are type 0 and
				// name their loop and their parameter-space trim curve.
				if (edgeuse.IsShellEdgeuse())
				{
					edgeuseData.m_edgeUseType = 2;
					if (edgeuse.Orientation == IwOrientationType.SameOrientation)
					{
						edgeuseData.m_orientation = true;
					}
					else
					{
						edgeuseData.m_orientation = false;
					}
					IwShell shell = edgeuse.Shell;
					edgeuseData.m_shell = IwBrepData.GetIndex(indexMap, shell);
				}
				else
				{
					edgeuseData.m_edgeUseType = 0;
					IwLoop loop = edgeuse.Loopuse.Loop;
					edgeuseData.m_loop = IwBrepData.GetIndex(indexMap, loop);
					if (edgeuse.Orientation == IwOrientationType.SameOrientation)
					{
						edgeuseData.m_orientation = true;
					}
					else
					{
						edgeuseData.m_orientation = false;
					}
					IwCurve uVTrimCurve = edgeuse.UVTrimCurve;
					// 9999999 marks an edgeuse without a trim curve. Otherwise m_UVCurve is the
					// curve's zero-based position in trimCurves, taken before the increment, so
					// the first trim curve gets 0.
					edgeuseData.m_UVCurve = 9999999;
					if (uVTrimCurve != null)
					{
						this.trimCurves.Add(uVTrimCurve);
						edgeuseData.m_UVCurve = numTrimCurves++;
					}
				}
				IwAttributeData.ComputeAttributeConnectionTable(edgeuse, out edgeuseData.m_attributes, rAttributes, attributeMap);
				edgeuseData.m_flags = edgeuse.GetAllFlags();
				edgeuseData.m_userIndex1 = edgeuse.UserIndex1;
				edgeuseData.m_userIndex2 = edgeuse.UserIndex2;
				// The mate edgeuse's attributes, flags and user indices are stored in this same
				// record.
				IwAttributeData.ComputeAttributeConnectionTable(edgeuse.Mate, out edgeuseData.m_mateAttributes, rAttributes, attributeMap);
				edgeuseData.m_mateFlags = (int)edgeuse.Mate.GetAllFlags();
				edgeuseData.m_mateUserIndex1 = edgeuse.Mate.UserIndex1;
				edgeuseData.m_mateUserIndex2 = edgeuse.Mate.UserIndex2;
				this.edgeuses.Add(edgeuseData);
			}
			// Edge curves are collected from empty here. Each new curve gets an indexMap entry,
			// and that entry is what removes duplicates.
			this.curves.ReSet();
			for (int i = 0; i < numEdges; i++)
			{
				IwEdge edge = edgeList[i];
				// Edges without a primary edgeuse get no edge record.
				if (edge.PrimaryEdgeuse != null)
				{
					IwEdgeData edgeData = new IwEdgeData();
					edgeData.m_primEU = IwBrepData.GetEdgeuseIndex(indexMap, mateIndexMap, edge.PrimaryEdgeuse);
					IwVertex startVertex;
					IwVertex endVertex;
					// Start and end vertices follow the direction of the primary edgeuse: when it
					// runs opposite to the edge, the edge's stored vertex becomes the end vertex.
					if (edge.PrimaryEdgeuse.Orientation == IwOrientationType.SameOrientation)
					{
						startVertex = edge.Vertex;
						endVertex = edge.GetOtherVertex(startVertex);
					}
					else
					{
						endVertex = edge.Vertex;
						startVertex = edge.GetOtherVertex(endVertex);
					}
					edgeData.m_startVertex = IwBrepData.GetIndex(indexMap, startVertex);
					edgeData.m_endVertex = IwBrepData.GetIndex(indexMap, endVertex);
					IwCurve curve = edge.Curve;
					// Each curve is stored once. A new curve's m_curve is its zero-based slot
					// (curves.Size before the Add), and its map value is that slot plus one, so
					// GetIndex gives the same index to later edges on the same curve. For example,
					// the first curve gets m_curve 0 and map value 1, and the next edge sharing it
					// gets 0 from GetIndex.
					if (!indexMap.ContainsKey(curve))
					{
						edgeData.m_curve = this.curves.Size;
						indexMap.Add(curve, this.curves.Size + 1);
						this.curves.Add(edge.Curve);
					}
					else
					{
						edgeData.m_curve = IwBrepData.GetIndex(indexMap, curve);
					}
					edgeData.m_tol = edge.Tolerance;
					edgeData.m_interval = edge.Interval;
					IwAttributeData.ComputeAttributeConnectionTable(edge, out edgeData.m_attributes, rAttributes, attributeMap);
					edgeData.m_flags = edge.GetAllFlags();
					edgeData.m_userIndex1 = edge.UserIndex1;
					edgeData.m_userIndex2 = edge.UserIndex2;
					edgeData.m_uniqueId = edge.UniqueId;
					this.edges.Add(edgeData);
				}
			}
			IwTArray<IwCFace> cFaceList = new IwTArray<IwCFace>();
			crBrep.GetCFaces(cFaceList);
			int numCFaces = cFaceList.Size;
			// Composite faces are flattened into compositeFaceData only when at least one exists,
			// so the array stays empty otherwise; WriteToDB treats an empty array as a count of 0.
			if (numCFaces > 0)
			{
				this.compositeFaceData.Add(numCFaces);
				for (int i = 0; i < numCFaces; i++)
				{
					IwCFace cFace = cFaceList[i];
					IwTArray<IwFace> cFaceFaces = new IwTArray<IwFace>();
					cFace.GetFaces(cFaceFaces);
					int cFaceFaceCount = cFaceFaces.Size;
					// Each composite face is expected to group at least two faces.
					IwAssert.IsTrue(cFaceFaceCount > 1);
					this.compositeFaceData.Add(cFaceFaceCount);
					for (int j = 0; j < cFaceFaceCount; j++)
					{
						IwFace face = cFaceFaces[j];
						this.compositeFaceData.Add(IwBrepData.GetIndex(indexMap, face));
					}
				}
			}
			IwTArray<IwCEdge> cEdgeList = new IwTArray<IwCEdge>();
			crBrep.GetCEdges(cEdgeList);
			int numCEdges = cEdgeList.Size;
			IwTArray<IwEdge> cEdgeEdges = new IwTArray<IwEdge>();
			IwTArray<IwTArray<IwEdge>> keptEdgeLists = new IwTArray<IwTArray<IwEdge>>();
			// A composite edge keeps only the member edges that received an index, and it is left
			// out of the data when fewer than two remain.
			if (numCEdges > 0)
			{
				for (int i = 0; i < numCEdges; i++)
				{
					IwCEdge cEdge = cEdgeList[i];
					cEdge.GetEdges(cEdgeEdges);
					int cEdgeEdgeCount = cEdgeEdges.Size;
					IwAssert.IsTrue(cEdgeEdgeCount > 1);
					IwTArray<IwEdge> keptEdges = new IwTArray<IwEdge>();
					for (int j = 0; j < cEdgeEdgeCount; j++)
					{
						IwEdge edge = cEdgeEdges[j];
						if (IwBrepData.GetIndex(indexMap, edge) != 9999999)
						{
							keptEdges.Add(edge);
						}
					}
					if (keptEdges.Size > 1)
					{
						keptEdgeLists.Add(keptEdges);
					}
					if (keptEdges.Size != cEdgeEdges.Size)
					{
						// When some members were dropped, the solid's own composite edge is
						// rewritten with the kept list, so this call changes crBrep itself and not
						// only the data.
						cEdge.ReplaceEdgeList(keptEdges);
					}
				}
				if (keptEdgeLists.Size > 0)
				{
					this.compositeEdgeData.Add(keptEdgeLists.Size);
					foreach (IwTArray<IwEdge> current in keptEdgeLists)
					{
						this.compositeEdgeData.Add(current.Size);
						foreach (IwEdge currentEdge in current)
						{
							this.compositeEdgeData.Add(IwBrepData.GetIndex(indexMap, currentEdge));
						}
					}
				}
			}
			// Marks trimCurves, curves and surfaces as references into crBrep, so Cleanup leaves
			// them alive.
			this.geometryShared = true;
		}
		/// <summary>
		/// Reads one curve record as WriteCurveToDB writes it: a type tag, then the fields of that
		/// type, then, for versions above 30, an attribute index list whose entries are attached to
		/// the new curve. lDim is used only by the B-spline case; callers pass 2 for trim curves
		/// and 3 for model curves.
		/// </summary>
		public static void ReadCurveFromDB(int lDim, int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, out IwCurve rpNewCurve, IwDatabaseIO rDB)
		{
			rpNewCurve = null;
			IwFileType fileType = rDB.FileType;
			int lValue = 0;
			// In ASCII files the tag is the third whitespace-separated token of the next line.
			// Splitting into at most three parts puts the rest of the line into that token, so the
			// line must end with the number.
			if (fileType == IwFileType.ASCIIFileType)
			{
				StreamReader inStreamPtr = rDB.InStreamPtr;
				char[] separator = "\n\r\t ".ToCharArray();
				string line = inStreamPtr.ReadLine();
				try
				{
					lValue = int.Parse(line.Split(separator, 3)[2]);
				}
				catch
				{
					IwAssert.Fails();
				}
			}
			else
			{
				rDB.ReadInt(out lValue);
			}
			IwCurveTypes curveType = (IwCurveTypes)lValue;
			switch (curveType)
			{
			// IwNurbsCurve.BinaryRead is called here for either file type.
			case IwCurveTypes.IwBSplineCurveType:
			{
				IwNurbsCurve lWhichNurbsCurve;
				IwNurbsCurve.BinaryRead(rDB, out lWhichNurbsCurve);
				rpNewCurve = new IwBSplineCurve(lDim, lWhichNurbsCurve);
				break;
			}
			// Line fields in write order: dimension, point, direction vector, interval, scale.
			case IwCurveTypes.IwLineType:
			{
				rDB.ABReadInt(out var dimension);
				rDB.ABReadVector3d(out var linePoint);
				rDB.ABReadVector3d(out var lineVector);
				rDB.ABReadExtent1d(out var interval);
				rDB.ABReadDouble(out var scale);
				IwLine iwLine = new IwLine(linePoint, lineVector, interval, scale, dimension);
				rpNewCurve = iwLine;
				break;
			}
			// Circle and ellipse B-spline forms share one layout. Both radii are stored and a
			// circle ignores the second; the NURBS data follows only when the flag read before it
			// is true.
			case IwCurveTypes.IwBSCircleType:
			case IwCurveTypes.IwBSEllipseType:
			{
				rDB.ABReadInt(out var dimension);
				rDB.ABReadAxis2Placement(out var placement);
				rDB.ABReadExtent1d(out var interval);
				rDB.ABReadDouble(out var xRadius);
				rDB.ABReadDouble(out var yRadius);
				rDB.ABReadBoolean(out var hasNurbsCurve);
				IwCurve iwCurve = null;
				IwNurbsCurve lWhichNurbsCurve = null;
				if (hasNurbsCurve)
				{
					IwNurbsCurve.BinaryRead(rDB, out lWhichNurbsCurve);
				}
				if (curveType == IwCurveTypes.IwBSCircleType)
				{
					iwCurve = new IwBSCircle(placement.Origin, placement.XAxis, placement.YAxis, interval, xRadius, dimension, lWhichNurbsCurve);
				}
				else if (curveType == IwCurveTypes.IwBSEllipseType)
				{
					iwCurve = new IwBSEllipse(placement.Origin, placement.XAxis, placement.YAxis, interval, xRadius, yRadius, dimension, lWhichNurbsCurve);
				}
				rpNewCurve = iwCurve;
				break;
			}
			// The analytic circle and ellipse read a periodic interval instead of a plain one and
			// carry no NURBS data.
			case IwCurveTypes.IwCircleType:
			case IwCurveTypes.IwEllipseType:
			{
				rDB.ABReadInt(out var dimension);
				rDB.ABReadAxis2Placement(out var placement);
				rDB.ABReadPeriodicExtent1d(out var interval);
				rDB.ABReadDouble(out var xRadius);
				rDB.ABReadDouble(out var yRadius);
				IwCurve iwCurve = null;
				if (curveType == IwCurveTypes.IwCircleType)
				{
					iwCurve = new IwCircle(placement.Origin, placement.XAxis, placement.YAxis, interval, xRadius, dimension);
				}
				else
				{
					iwCurve = new IwEllipse(placement.Origin, placement.XAxis, placement.YAxis, interval, xRadius, yRadius, dimension);
				}
				rpNewCurve = iwCurve;
				break;
			}
			// The hyperbola and parabola B-spline forms are built first, and their optional NURBS
			// is attached afterwards through SetNurbCurvePointer.
			case IwCurveTypes.IwBSHyperbolaType:
			{
				rDB.ABReadInt(out var dimension);
				rDB.ABReadAxis2Placement(out var placement);
				rDB.ABReadExtent1d(out var interval);
				rDB.ABReadDouble(out var semiAxis);
				rDB.ABReadDouble(out var semiImageAxis);
				rDB.ABReadBoolean(out var hasNurbsCurve);
				IwBSHyperbola iwBSHyperbola = new IwBSHyperbola(placement.Origin, placement.XAxis, placement.YAxis, interval, semiAxis, semiImageAxis, dimension);
				if (hasNurbsCurve)
				{
					IwNurbsCurve lNurbsCurve = null;
					IwNurbsCurve.BinaryRead(rDB, out lNurbsCurve);
					iwBSHyperbola.SetNurbCurvePointer(lNurbsCurve, true);
				}
				rpNewCurve = iwBSHyperbola;
				break;
			}
			case IwCurveTypes.IwBSParabolaType:
			{
				rDB.ABReadInt(out var dimension);
				rDB.ABReadAxis2Placement(out var placement);
				rDB.ABReadExtent1d(out var interval);
				rDB.ABReadDouble(out var focalDistance);
				rDB.ABReadBoolean(out var hasNurbsCurve);
				IwBSParabola iwBSParabola = new IwBSParabola(placement.Origin, placement.XAxis, placement.YAxis, interval, focalDistance, dimension);
				if (hasNurbsCurve)
				{
					IwNurbsCurve lWhichNurbsCurve = null;
					IwNurbsCurve.BinaryRead(rDB, out lWhichNurbsCurve);
					iwBSParabola.SetNurbCurvePointer(lWhichNurbsCurve, true);
				}
				rpNewCurve = iwBSParabola;
				break;
			}
			case IwCurveTypes.IwHyperbolaType:
			{
				rDB.ABReadInt(out var dimension);
				rDB.ABReadAxis2Placement(out var placement);
				rDB.ABReadPeriodicExtent1d(out var interval);
				rDB.ABReadDouble(out var semiAxis);
				rDB.ABReadDouble(out var semiImageAxis);
				IwHyperbola iwHyperbola = new IwHyperbola(placement.Origin, placement.XAxis, placement.YAxis, interval, semiAxis, semiImageAxis, dimension);
				rpNewCurve = iwHyperbola;
				break;
			}
			case IwCurveTypes.IwParabolaType:
			{
				rDB.ABReadInt(out var dimension);
				rDB.ABReadAxis2Placement(out var placement);
				rDB.ABReadPeriodicExtent1d(out var interval);
				rDB.ABReadDouble(out var focalDistance);
				rpNewCurve = new IwParabola(placement.Origin, placement.XAxis, placement.YAxis, interval, focalDistance, dimension);
				break;
			}
			// Composite record: segment count, dimension and closed flag, then for each segment a
			// sense flag and its start and end parameters, followed at once by that segment's own
			// nested curve record.
			case IwCurveTypes.IwCompositeCurveType:
			{
				IwAssert.Fails();
				StreamReader streamReader = null;
				char[] separator = "\n\r\t ".ToCharArray();
				int segmentCount = 0;
				int closedValue = 0;
				int dimension = 0;
				if (fileType == IwFileType.ASCIIFileType)
				{
					streamReader = rDB.InStreamPtr;
					string line = streamReader.ReadLine();
					try
					{
						string[] tokens = line.Split(separator, 3);
						segmentCount = int.Parse(tokens[0]);
						dimension = int.Parse(tokens[1]);
						closedValue = int.Parse(tokens[2]);
					}
					catch
					{
						IwAssert.Fails();
					}
				}
				else
				{
					rDB.ReadInt(out segmentCount);
					rDB.ReadInt(out dimension);
					rDB.ReadInt(out closedValue);
				}
				bool isClosed = false;
				if (closedValue != 0)
				{
					isClosed = true;
				}
				IwTArray<IwCurve> segments = new IwTArray<IwCurve>(segmentCount);
				IwTArray<bool> senses = new IwTArray<bool>(segmentCount);
				IwTArray<double> parameters = new IwTArray<double>(segmentCount);
				for (int i = 0; i < segmentCount; i++)
				{
					double startParameter = 0.0;
					double endParameter = 0.0;
					int senseValue = 0;
					if (fileType == IwFileType.ASCIIFileType)
					{
						string segmentLine = streamReader.ReadLine();
						try
						{
							string[] segmentTokens = segmentLine.Split(separator, 3);
							senseValue = int.Parse(segmentTokens[0]);
							startParameter = double.Parse(segmentTokens[1]);
							endParameter = double.Parse(segmentTokens[2]);
						}
						catch
						{
							IwAssert.Fails();
						}
					}
					else
					{
						rDB.ReadInt(out senseValue);
						rDB.ReadDouble(out startParameter);
						rDB.ReadDouble(out endParameter);
					}
					bool sense = false;
					if (senseValue != 0)
					{
						sense = true;
					}
					// Breakpoints get the first segment's start and every segment's end, giving
					// count + 1 values; for example, segments [0,1] and [1,3] give 0, 1, 3.
					if (i == 0)
					{
						parameters.Add(startParameter);
					}
					parameters.Add(endParameter);
					senses.Add(sense);
					IwCurve segment;
					// Segments are read recursively with the outer lDim and version, so each
					// segment carries its own tag and, above version 30, its own attribute list.
					IwBrepData.ReadCurveFromDB(lDim, lDBVersionNumber, rAllAttributes, out segment, rDB);
					IwAssert.NotNull(segment);
					segments.Add(segment);
				}
				IwCompositeCurve iwCompositeCurve = new IwCompositeCurve(dimension, segments, isClosed, senses, parameters);
				rpNewCurve = iwCompositeCurve;
				break;
			}
			default:
				IwAssert.Fails();
				break;
			}
			// Each index read must select a non-null entry of rAllAttributes; that entry is
			// attached to the curve as it is.
			if (lDBVersionNumber > 30)
			{
				IwTArray<int> aindices = null;
				IwAttributeData.ReadAttributeIndices(rAllAttributes, out aindices, rDB);
				if (aindices != null)
				{
					for (int j = 0; j < aindices.Size; j++)
					{
						IwAttribute iwAttribute = rAllAttributes[aindices[j]];
						IwAssert.NotNull(iwAttribute);
						rpNewCurve.AddAttribute(iwAttribute);
					}
				}
			}
		}
		/// <summary>
		/// Writes a curve whose attributes join those collected in the database's
		/// AttributeIndexDictionary, which IwAttribute.WriteAllAttributesToDB writes at the end.
		/// </summary>
		public static void WriteCurveToDB(IwCurve pCrv, int lDBVersionNumber, IwDatabaseIO rDB)
		{
			// Copies the dictionary's attributes into an array in ascending index order, writes
			// the curve against that array, and then stores every array position back into the
			// dictionary.
			IwTArray<IwAttribute> allAttributes = IwBrepData.GetCollectedAttributes(rDB, out Dictionary<IwAObject, int> attrMap);
			IwBrepData.WriteCurveToDB(pCrv, lDBVersionNumber, allAttributes, attrMap, rDB);
			IwBrepData.SetCollectedAttributes(allAttributes, rDB);
		}
		/// <summary>
		/// Writes a surface whose attributes join those collected in the database's
		/// AttributeIndexDictionary, which IwAttribute.WriteAllAttributesToDB writes at the end.
		/// </summary>
		public static void WriteSurfaceToDB(IwSurface pSrf, int lDBVersionNumber, IwDatabaseIO rDB)
		{
			// Same collect, write and store-back sequence as the curve overload above.
			IwTArray<IwAttribute> allAttributes = IwBrepData.GetCollectedAttributes(rDB, out Dictionary<IwAObject, int> attrMap);
			IwBrepData.WriteSurfaceToDB(pSrf, lDBVersionNumber, allAttributes, attrMap, rDB);
			IwBrepData.SetCollectedAttributes(allAttributes, rDB);
		}
		/// <summary>
		/// Builds the array in ascending order of dictionary value and maps each attribute to its
		/// array position. For example, {A:3, B:1} gives [B, A] with B→0 and A→1, so gaps in the
		/// stored values close up.
		/// </summary>
		private static IwTArray<IwAttribute> GetCollectedAttributes(IwDatabaseIO rDB, out Dictionary<IwAObject, int> rAttrMap)
		{
			IwTArray<IwAttribute> attributes = new IwTArray<IwAttribute>();
			rAttrMap = new Dictionary<IwAObject, int>();
			foreach (KeyValuePair<IwAttribute, int> entry in System.Linq.Enumerable.OrderBy(rDB.AttributeIndexDictionary, e => e.Value))
			{
				rAttrMap[entry.Key] = attributes.Size;
				attributes.Add(entry.Key);
			}
			return attributes;
		}
		/// <summary>
		/// Writes each attribute's array position into the dictionary, overwriting an old value or
		/// adding a new key.
		/// </summary>
		private static void SetCollectedAttributes(IwTArray<IwAttribute> attributes, IwDatabaseIO rDB)
		{
			for (int i = 0; i < attributes.Size; i++)
			{
				rDB.AttributeIndexDictionary[attributes[i]] = i;
			}
		}
		/// <summary>
		/// Writes a type tag (in ASCII, a text line after a blank line ending in the tag), then the
		/// fields in the order ReadCurveFromDB reads them, then, for versions above 30, the curve's
		/// attribute index list. The type tests run in sequence and the first match wins, so a
		/// curve that would also pass a later test is written by the earlier branch.
		/// </summary>
		public static void WriteCurveToDB(IwCurve pCrv, int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, Dictionary<IwAObject, int> rAttrMap, IwDatabaseIO rDB)
		{
			IwFileType fileType = rDB.FileType;
			// Versions 30 and below store every curve as a B-spline. Other curves are first
			// approximated with a Hermite fit over their natural interval at tolerance 1E-06, and
			// the temporary approximation is disposed once its NURBS data is written.
			if (lDBVersionNumber < 31)
			{
				IwBSplineCurve bsplineCurve = pCrv as IwBSplineCurve;
				IwBSplineCurve approximation = null;
				if (bsplineCurve == null)
				{
					IwTArray<double> breakParameters = new IwTArray<double>();
					breakParameters.Add(pCrv.NaturalInterval.Min);
					breakParameters.Add(pCrv.NaturalInterval.Max);
					double maxError;
					pCrv.ApproximateCurve(IwApproxAlgorithmType.Hermite, breakParameters, 1E-06, out maxError, out approximation, false);
					bsplineCurve = approximation;
				}
				IwAssert.NotNull(bsplineCurve);
				int curveType = 14033;
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.OutStreamPtr.WriteLine("\nUppercurve type {0}", curveType);
				}
				else
				{
					rDB.WriteInt(curveType);
				}
				bsplineCurve.NurbsCurve.BinaryWrite(rDB);
				if (approximation != null)
				{
					approximation.Dispose();
				}
			}
			else if (pCrv is IwLine)
			{
				IwLine iwLine = pCrv as IwLine;
				int curveType = 14010;
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.OutStreamPtr.WriteLine("\nUppercurve type {0}", curveType);
				}
				else
				{
					rDB.WriteInt(curveType);
				}
				rDB.ABWriteInt(iwLine.Dimension);
				rDB.ABWriteVector3d(iwLine.LinePoint);
				rDB.ABWriteVector3d(iwLine.LineVector);
				rDB.ABWriteExtent1d(iwLine.NaturalInterval);
				rDB.ABWriteDouble(iwLine.Scale);
			}
			else if (pCrv is IwBSEllipse)
			{
				IwBSEllipse iwBSEllipse = pCrv as IwBSEllipse;
				int curveType = 14022;
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.OutStreamPtr.WriteLine("\nUppercurve type {0}", curveType);
				}
				else
				{
					rDB.WriteInt(curveType);
				}
				rDB.ABWriteInt(iwBSEllipse.Dimension);
				rDB.ABWriteAxis2Placement(iwBSEllipse.Position);
				rDB.ABWriteExtent1d(iwBSEllipse.STEPInterval);
				rDB.ABWriteDouble(iwBSEllipse.XRadius);
				rDB.ABWriteDouble(iwBSEllipse.YRadius);
				// The flag is written before the NURBS data so the reader knows whether NURBS data
				// follows.
				IwNurbsCurve nurbsCurve = iwBSEllipse.NurbsCurve;
				if (nurbsCurve == null)
				{
					rDB.ABWriteBoolean(false);
				}
				else
				{
					rDB.ABWriteBoolean(true);
					nurbsCurve.BinaryWrite(rDB);
				}
			}
			else if (pCrv is IwEllipse)
			{
				IwEllipse iwEllipse = pCrv as IwEllipse;
				int curveType = 14026;
				// A circle reaching this branch gets its own tag; both radii are written either
				// way.
				if (pCrv is IwCircle)
				{
					curveType = 14025;
				}
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.OutStreamPtr.WriteLine("\nUppercurve type {0}", curveType);
				}
				else
				{
					rDB.WriteInt(curveType);
				}
				rDB.ABWriteInt(iwEllipse.Dimension);
				rDB.ABWriteAxis2Placement(iwEllipse.Position);
				rDB.ABWritePeriodicExtent1d(iwEllipse.AnalyticInterval);
				rDB.ABWriteDouble(iwEllipse.XRadius);
				rDB.ABWriteDouble(iwEllipse.YRadius);
			}
			else if (pCrv is IwBSHyperbola)
			{
				IwBSHyperbola iwBSHyperbola = pCrv as IwBSHyperbola;
				int curveType = 14024;
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.OutStreamPtr.WriteLine("\nUppercurve type {0}", curveType);
				}
				else
				{
					rDB.WriteInt(curveType);
				}
				rDB.ABWriteInt(iwBSHyperbola.Dimension);
				rDB.ABWriteAxis2Placement(iwBSHyperbola.Position);
				rDB.ABWriteExtent1d(iwBSHyperbola.AnalDomain);
				rDB.ABWriteDouble(iwBSHyperbola.SemiAxis);
				rDB.ABWriteDouble(iwBSHyperbola.SemiImageAxis);
				IwNurbsCurve nurbsCurve = iwBSHyperbola.NurbsCurve;
				if (nurbsCurve == null)
				{
					rDB.ABWriteBoolean(false);
				}
				else
				{
					rDB.ABWriteBoolean(true);
					nurbsCurve.BinaryWrite(rDB);
				}
			}
			else if (pCrv is IwHyperbola)
			{
				IwHyperbola iwHyperbola = pCrv as IwHyperbola;
				int curveType = 14028;
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.OutStreamPtr.WriteLine("\nUppercurve type {0}", curveType);
				}
				else
				{
					rDB.WriteInt(curveType);
				}
				rDB.ABWriteInt(iwHyperbola.Dimension);
				rDB.ABWriteAxis2Placement(iwHyperbola.Position);
				rDB.ABWritePeriodicExtent1d(iwHyperbola.AnalyticInterval);
				rDB.ABWriteDouble(iwHyperbola.GetSemiAxis());
				rDB.ABWriteDouble(iwHyperbola.GetSemiImageAxis());
			}
			else if (pCrv is IwBSParabola)
			{
				IwBSParabola iwBSParabola = pCrv as IwBSParabola;
				int curveType = 14023;
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.OutStreamPtr.WriteLine("\nUppercurve type {0}", curveType);
				}
				else
				{
					rDB.WriteInt(curveType);
				}
				rDB.ABWriteInt(iwBSParabola.Dimension);
				rDB.ABWriteAxis2Placement(iwBSParabola.Position);
				rDB.ABWriteExtent1d(iwBSParabola.AnalDomain);
				rDB.ABWriteDouble(iwBSParabola.FocalDist);
				IwNurbsCurve nurbsCurve = iwBSParabola.NurbsCurve;
				if (nurbsCurve == null)
				{
					rDB.ABWriteBoolean(false);
				}
				else
				{
					rDB.ABWriteBoolean(true);
					nurbsCurve.BinaryWrite(rDB);
				}
			}
			else if (pCrv is IwParabola)
			{
				IwParabola iwParabola = pCrv as IwParabola;
				int curveType = 14027;
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.OutStreamPtr.WriteLine("\nUppercurve type {0}", curveType);
				}
				else
				{
					rDB.WriteInt(curveType);
				}
				rDB.ABWriteInt(iwParabola.Dimension);
				rDB.ABWriteAxis2Placement(iwParabola.Position);
				rDB.ABWritePeriodicExtent1d(iwParabola.AnalyticInterval);
				rDB.ABWriteDouble(iwParabola.FocalDist);
			}
			else if (pCrv is IwBSplineCurve)
			{
				IwBSplineCurve iwBSplineCurve = pCrv as IwBSplineCurve;
				int curveType = 14033;
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.OutStreamPtr.WriteLine("\nUppercurve type {0}", curveType);
				}
				else
				{
					rDB.WriteInt(curveType);
				}
				iwBSplineCurve.NurbsCurve.BinaryWrite(rDB);
			}
			// Attribute indices are computed against rAllAttributes and rAttrMap, the same list
			// the part writer later writes in its trailing attribute section.
			if (lDBVersionNumber > 30)
			{
				IwTArray<int> aIndices = null;
				IwAttributeData.ComputeAttributeConnectionTable(pCrv, out aIndices, rAllAttributes, rAttrMap);
				IwAttributeData.WriteAttributeIndices(aIndices, rDB);
			}
		}
		/// <summary>
		/// Reads one surface record written by WriteSurfaceToDB, with the same pattern as
		/// ReadCurveFromDB: tag, fields, then attributes above version 30. Revolution and extrusion
		/// surfaces embed a full curve record for their generatrix, read with dimension 3 and the
		/// same version and attribute list.
		/// </summary>
		public static void ReadSurfaceFromDB(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, out IwSurface rpNewSurface, IwDatabaseIO rDB)
		{
			rpNewSurface = null;
			IwFileType fileType = rDB.FileType;
			int lValue = 0;
			if (fileType == IwFileType.ASCIIFileType)
			{
				StreamReader inStreamPtr = rDB.InStreamPtr;
				char[] separator = "\n\r\t ".ToCharArray();
				string line = inStreamPtr.ReadLine();
				try
				{
					lValue = int.Parse(line.Split(separator, 3)[2]);
				}
				catch
				{
					IwAssert.Fails();
				}
			}
			else
			{
				rDB.ReadInt(out lValue);
			}
			IwSurfaceTypes surfaceType = (IwSurfaceTypes)lValue;
			switch (surfaceType)
			{
			case IwSurfaceTypes.IwBSplineSurfaceType:
			{
				IwNurbsSurface lWhichNurbsSurface = IwNurbsSurface.BinaryRead(rDB);
				rpNewSurface = new IwBSplineSurface(lWhichNurbsSurface, false);
				break;
			}
			case IwSurfaceTypes.IwPlaneType:
			{
				rDB.ABReadAxis2Placement(out var placement);
				rDB.ABReadExtent2d(out var domain);
				rDB.ABReadVector2d(out var uvScale);
				// A plane is built from its placement, UV scale and domain, and gets its NURBS
				// form at once through MakeNurb; no NURBS data is stored for it.
				IwBSPlane iwBSPlane = new IwBSPlane(placement.Origin, placement.XAxis, placement.YAxis, uvScale, domain);
				iwBSPlane.MakeNurb();
				rpNewSurface = iwBSPlane;
				break;
			}
			case IwSurfaceTypes.IwBSSurfOfExtrusionType:
			{
				// Field order must match the writer: origin, vector, domain, swap flag, NURBS
				// flag, then the generatrix curve record, then the optional NURBS surface.
				rDB.ABReadVector3d(out var originOfExtrusion);
				rDB.ABReadVector3d(out var extrusionVector);
				rDB.ABReadExtent2d(out var domain);
				rDB.ABReadBoolean(out var swapUV);
				rDB.ABReadBoolean(out var hasNurbs);
				IwCurve generatrix;
				ReadCurveFromDB(3, lDBVersionNumber, rAllAttributes, out generatrix, rDB);
				IwBSplineCurve iwBSplineCurve = generatrix as IwBSplineCurve;
				// The extrusion constructor needs a B-spline generatrix, so any other curve type
				// fails this assertion.
				IwAssert.NotNull(iwBSplineCurve);
				IwBSSurfOfExtrusion iwBSSurfOfExtrusion = new IwBSSurfOfExtrusion(iwBSplineCurve, originOfExtrusion, extrusionVector, domain, swapUV);
				if (hasNurbs)
				{
					IwNurbsSurface nurbsSurface = IwNurbsSurface.BinaryRead(rDB);
					iwBSSurfOfExtrusion.SetNurbPointer(nurbsSurface);
				}
				rpNewSurface = iwBSSurfOfExtrusion;
				break;
			}
			case IwSurfaceTypes.IwBSSurfOfRevolutionType:
			{
				rDB.ABReadAxis2Placement(out var placement);
				rDB.ABReadExtent2d(out var domain);
				rDB.ABReadBoolean(out var swapUV);
				rDB.ABReadBoolean(out var hasNurbs);
				IwCurve generatrix;
				ReadCurveFromDB(3, lDBVersionNumber, rAllAttributes, out generatrix, rDB);
				// Here the generatrix is passed on as whatever curve type was read.
				IwBSSurfOfRevolution iwBSSurfOfRevolution = new IwBSSurfOfRevolution(generatrix, placement.Origin, placement.XAxis, placement.YAxis, domain, swapUV);
				if (hasNurbs)
				{
					IwNurbsSurface nurbsSurface = IwNurbsSurface.BinaryRead(rDB);
					iwBSSurfOfRevolution.SetNurbPointer(nurbsSurface);
				}
				rpNewSurface = iwBSSurfOfRevolution;
				break;
			}
			case IwSurfaceTypes.IwSurfOfRevolutionType:
			{
				rDB.ABReadAxis2Placement(out var placement);
				// Analytic surfaces read a periodic UV domain and carry no NURBS part, unlike
				// their B-spline counterparts.
				rDB.ABReadUVDoamin(out var domain);
				rDB.ABReadBoolean(out var swapUV);
				IwCurve generatrix;
				ReadCurveFromDB(3, lDBVersionNumber, rAllAttributes, out generatrix, rDB);
				IwSurfOfRevolution iwSurfOfRevolution = new IwSurfOfRevolution(generatrix, placement.Origin, placement.XAxis, placement.YAxis, domain, swapUV);
				rpNewSurface = iwSurfOfRevolution;
				break;
			}
			case IwSurfaceTypes.IwBSConeType:
			{
				rDB.ABReadBoolean(out var makeNurbsGenCurve);
				rDB.ABReadAxis2Placement(out var placement);
				rDB.ABReadExtent2d(out var domain);
				rDB.ABReadBoolean(out var swapUV);
				rDB.ABReadDouble(out var bottomRadius);
				rDB.ABReadDouble(out var topRadius);
				rDB.ABReadBoolean(out var insideOut);
				rDB.ABReadBoolean(out var hasNurbs);
				// The constructor receives the domain's minimum and maximum x and its maximum y.
				IwBSCone iwBSCone = new IwBSCone(placement.Origin, placement.XAxis, placement.YAxis, bottomRadius, topRadius, domain.Min.x, domain.Max.x, domain.Max.y, swapUV, insideOut, makeNurbsGenCurve);
				if (hasNurbs)
				{
					IwNurbsSurface nurbsSurface = IwNurbsSurface.BinaryRead(rDB);
					iwBSCone.SetNurbPointer(nurbsSurface);
				}
				rpNewSurface = iwBSCone;
				break;
			}
			case IwSurfaceTypes.IwConeType:
			{
				rDB.ABReadAxis2Placement(out var placement);
				rDB.ABReadUVDoamin(out var domain);
				rDB.ABReadBoolean(out var swapUV);
				rDB.ABReadDouble(out var bottomRadius);
				rDB.ABReadDouble(out var topRadius);
				rDB.ABReadBoolean(out var insideOut);
				IwCone iwCone = new IwCone(placement.Origin, placement.XAxis, placement.YAxis, bottomRadius, topRadius, domain, swapUV, insideOut);
				rpNewSurface = iwCone;
				break;
			}
			case IwSurfaceTypes.IwBSCylinderType:
			{
				rDB.ABReadBoolean(out var makeNurbsGenCurve);
				rDB.ABReadAxis2Placement(out var placement);
				rDB.ABReadExtent2d(out var domain);
				rDB.ABReadBoolean(out var swapUV);
				rDB.ABReadDouble(out var radius);
				rDB.ABReadBoolean(out var insideOut);
				rDB.ABReadBoolean(out var hasNurbs);
				IwVector3d origin = placement.Origin;
				IwVector3d xaxis = placement.XAxis;
				IwVector3d yaxis = placement.YAxis;
				double arad = radius;
				IwVector2d min = domain.Min;
				double min_u = min.x;
				IwVector2d max = domain.Max;
				double max_u = max.x;
				IwVector2d max2 = domain.Max;
				IwBSCylinder iwBSCylinder = new IwBSCylinder(origin, xaxis, yaxis, arad, min_u, max_u, max2.y, swapUV, insideOut, makeNurbsGenCurve);
				if (hasNurbs)
				{
					IwNurbsSurface nurbsSurface = IwNurbsSurface.BinaryRead(rDB);
					iwBSCylinder.SetNurbPointer(nurbsSurface);
				}
				rpNewSurface = iwBSCylinder;
				break;
			}
			case IwSurfaceTypes.IwCylinderType:
			{
				rDB.ABReadAxis2Placement(out var placement);
				rDB.ABReadUVDoamin(out var domain);
				rDB.ABReadBoolean(out var swapUV);
				rDB.ABReadDouble(out var radius);
				rDB.ABReadBoolean(out var insideOut);
				IwCylinder iwCylinder = new IwCylinder(placement.Origin, placement.XAxis, placement.YAxis, radius, domain, swapUV, insideOut);
				rpNewSurface = iwCylinder;
				break;
			}
			case IwSurfaceTypes.IwBSSphereType:
			{
				rDB.ABReadBoolean(out var makeNurbsGenCurve);
				rDB.ABReadAxis2Placement(out var placement);
				rDB.ABReadExtent2d(out var domain);
				rDB.ABReadBoolean(out var swapUV);
				rDB.ABReadDouble(out var radius);
				rDB.ABReadBoolean(out var insideOut);
				rDB.ABReadBoolean(out var hasNurbs);
				// The value read from the file is overwritten before construction.
				makeNurbsGenCurve = false;
				IwBSSphere iwBSSphere = new IwBSSphere(placement.Origin, placement.XAxis, placement.YAxis, domain, radius, swapUV, insideOut, makeNurbsGenCurve);
				if (hasNurbs)
				{
					IwNurbsSurface nurbsSurface = IwNurbsSurface.BinaryRead(rDB);
					iwBSSphere.SetNurbPointer(nurbsSurface);
				}
				rpNewSurface = iwBSSphere;
				break;
			}
			case IwSurfaceTypes.IwSphereType:
			{
				rDB.ABReadAxis2Placement(out var placement);
				rDB.ABReadUVDoamin(out var domain);
				rDB.ABReadBoolean(out var swapUV);
				rDB.ABReadDouble(out var radius);
				rDB.ABReadBoolean(out var insideOut);
				IwSphere iwSphere = new IwSphere(placement.Origin, placement.XAxis, placement.YAxis, domain, radius, swapUV, insideOut);
				rpNewSurface = iwSphere;
				break;
			}
			case IwSurfaceTypes.IwBSTorusType:
			{
				rDB.ABReadAxis2Placement(out var placement);
				rDB.ABReadExtent2d(out var domain);
				rDB.ABReadBoolean(out var swapUV);
				rDB.ABReadDouble(out var majorRadius);
				rDB.ABReadDouble(out var minorRadius);
				rDB.ABReadBoolean(out var hasNurbs);
				IwBSTorus iwBSTorus = new IwBSTorus(placement.Origin, placement.XAxis, placement.YAxis, domain, majorRadius, minorRadius, swapUV);
				if (hasNurbs)
				{
					IwNurbsSurface nurbsSurface = IwNurbsSurface.BinaryRead(rDB);
					iwBSTorus.SetNurbPointer(nurbsSurface);
				}
				rpNewSurface = iwBSTorus;
				break;
			}
			case IwSurfaceTypes.IwTorusType:
			{
				rDB.ABReadAxis2Placement(out var placement);
				rDB.ABReadUVDoamin(out var domain);
				rDB.ABReadBoolean(out var swapUV);
				rDB.ABReadDouble(out var majorRadius);
				rDB.ABReadDouble(out var minorRadius);
				IwTorus iwTorus = new IwTorus(placement.Origin, placement.XAxis, placement.YAxis, domain, majorRadius, minorRadius, swapUV);
				rpNewSurface = iwTorus;
				break;
			}
			// Offset record: the distance (which in ASCII is followed by two more tokens that are
			// skipped), then the base surface's NURBS data. The base is always rebuilt as a
			// B-spline surface.
			case IwSurfaceTypes.IwOffsetSurfaceType:
			{
				double offsetDistance = 0.0;
				if (fileType == IwFileType.ASCIIFileType)
				{
					StreamReader inStreamPtr = rDB.InStreamPtr;
					string nextTextToken = rDB.ReadNextTextToken();
					try
					{
						offsetDistance = double.Parse(nextTextToken);
						rDB.ReadNextTextToken();
						rDB.ReadNextTextToken();
					}
					catch
					{
						IwAssert.Fails();
					}
				}
				else
				{
					rDB.ReadDouble(out offsetDistance);
				}
				IwSurface surface = new IwBSplineSurface(IwNurbsSurface.BinaryRead(rDB), false);
				rpNewSurface = new IwOffsetSurface(offsetDistance, surface, true);
				break;
			}
			default:
				IwAssert.Fails();
				break;
			}
			// Attributes are read and attached exactly as for curves.
			if (lDBVersionNumber > 30)
			{
				IwTArray<int> aIndices = null;
				IwAttributeData.ReadAttributeIndices(rAllAttributes, out aIndices, rDB);
				if (aIndices != null)
				{
					for (int i = 0; i < aIndices.Size; i++)
					{
						IwAttribute iwAttribute = rAllAttributes[aIndices[i]];
						IwAssert.NotNull(iwAttribute);
						rpNewSurface.AddAttribute(iwAttribute);
					}
				}
			}
		}
		/// <summary>
		/// Mirror of ReadSurfaceFromDB: a tag, then the fields, then attribute indices above
		/// version 30. As in WriteCurveToDB, the first matching type test decides the layout.
		/// </summary>
		public static void WriteSurfaceToDB(IwSurface pSrf, int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, Dictionary<IwAObject, int> rAttrMap, IwDatabaseIO rDB)
		{
			IwFileType fileType = rDB.FileType;
			// Below version 31 every surface except an offset surface must be a B-spline and is
			// written as one; offset surfaces keep their own record.
			if (lDBVersionNumber < 31 && !(pSrf is IwOffsetSurface))
			{
				IwBSplineSurface iwBSplineSurface = pSrf as IwBSplineSurface;
				IwAssert.NotNull(iwBSplineSurface);
				int surfaceType = 15002;
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.OutStreamPtr.WriteLine("\nUppersurface type {0}", surfaceType);
				}
				else
				{
					rDB.WriteInt(surfaceType);
				}
				iwBSplineSurface.NurbPointer.BinaryWrite(rDB);
			}
			else if (pSrf is IwBSPlane)
			{
				IwBSPlane iwBSPlane = pSrf as IwBSPlane;
				int surfaceType = 15011;
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.OutStreamPtr.WriteLine("\nUppersurface type {0}", surfaceType);
				}
				else
				{
					rDB.WriteInt(surfaceType);
				}
				rDB.ABWriteAxis2Placement(iwBSPlane.Position);
				rDB.ABWriteExtent2d(iwBSPlane.STEPUVDomain);
				rDB.ABWriteVector2d(iwBSPlane.GetUVScale());
			}
			else if (pSrf is IwBSSurfOfExtrusion)
			{
				IwBSSurfOfExtrusion iwBSSurfOfExtrusion = pSrf as IwBSSurfOfExtrusion;
				int surfaceType = 15030;
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.OutStreamPtr.WriteLine("\nUppersurface type {0}", surfaceType);
				}
				else
				{
					rDB.WriteInt(surfaceType);
				}
				rDB.ABWriteVector3d(iwBSSurfOfExtrusion.OriginOfExtrusion);
				rDB.ABWriteVector3d(iwBSSurfOfExtrusion.ExtrusionVector);
				rDB.ABWriteExtent2d(iwBSSurfOfExtrusion.STEPUVDomain);
				rDB.ABWriteBoolean(iwBSSurfOfExtrusion.SwapUVFlag);
				// The NURBS flag is written before the generatrix curve but the NURBS data after
				// it, matching the order in which the reader consumes them.
				IwNurbsSurface nurbPointer = iwBSSurfOfExtrusion.NurbPointer;
				if (nurbPointer != null)
				{
					rDB.ABWriteBoolean(true);
				}
				else
				{
					rDB.ABWriteBoolean(false);
				}
				IwBSplineCurve canonicalCurve;
				IwVector3d extrusionVector;
				// The canonical form supplies the generatrix curve; the extrusion vector it
				// returns is not used here.
				iwBSSurfOfExtrusion.GetCanonical(out canonicalCurve, out extrusionVector);
				IwBrepData.WriteCurveToDB(canonicalCurve, lDBVersionNumber, rAllAttributes, rAttrMap, rDB);
				if (nurbPointer != null)
				{
					iwBSSurfOfExtrusion.NurbPointer.BinaryWrite(rDB);
				}
			}
			else if (pSrf is IwBSSurfOfRevolution)
			{
				IwBSSurfOfRevolution iwBSSurfOfRevolution = (IwBSSurfOfRevolution)pSrf;
				int surfaceType = 15020;
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.OutStreamPtr.WriteLine("\nUppersurface type {0}", surfaceType);
				}
				else
				{
					rDB.WriteInt(surfaceType);
				}
				rDB.ABWriteAxis2Placement(iwBSSurfOfRevolution.Position);
				rDB.ABWriteExtent2d(iwBSSurfOfRevolution.STEPUVDomain);
				rDB.ABWriteBoolean(iwBSSurfOfRevolution.SwapUVFlag);
				IwNurbsSurface nurbPointer = iwBSSurfOfRevolution.NurbPointer;
				if (nurbPointer != null)
				{
					rDB.ABWriteBoolean(true);
				}
				else
				{
					rDB.ABWriteBoolean(false);
				}
				IwCurve canonicalCurve;
				IwVector3d axisDirection;
				IwVector3d axisPoint;
				// The revolution's canonical generatrix is written as a full curve record; the
				// axis returned with it is not written.
				iwBSSurfOfRevolution.GetCanonical(out canonicalCurve, out axisPoint, out axisDirection);
				IwBrepData.WriteCurveToDB(canonicalCurve, lDBVersionNumber, rAllAttributes, rAttrMap, rDB);
				if (nurbPointer != null)
				{
					nurbPointer.BinaryWrite(rDB);
				}
			}
			else if (pSrf is IwBSCone)
			{
				IwBSCone iwBSCone = pSrf as IwBSCone;
				int surfaceType = 15012;
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.OutStreamPtr.WriteLine("\nUppersurface type {0}", surfaceType);
				}
				else
				{
					rDB.WriteInt(surfaceType);
				}
				rDB.ABWriteBoolean(iwBSCone.GetMakeNurbsGenCurve());
				rDB.ABWriteAxis2Placement(iwBSCone.Position);
				rDB.ABWriteExtent2d(iwBSCone.STEPUVDomain);
				rDB.ABWriteBoolean(iwBSCone.SwapUVFlag);
				rDB.ABWriteDouble(iwBSCone.BottomRadius);
				rDB.ABWriteDouble(iwBSCone.TopRadius);
				rDB.ABWriteBoolean(iwBSCone.InsideOutFlag);
				IwNurbsSurface nurbPointer = iwBSCone.NurbPointer;
				if (nurbPointer != null)
				{
					rDB.ABWriteBoolean(true);
					nurbPointer.BinaryWrite(rDB);
				}
				else
				{
					rDB.ABWriteBoolean(false);
				}
			}
			else if (pSrf is IwBSCylinder)
			{
				IwBSCylinder iwBSCylinder = pSrf as IwBSCylinder;
				int surfaceType = 15013;
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.OutStreamPtr.WriteLine("\nUppersurface type {0}", surfaceType);
				}
				else
				{
					rDB.WriteInt(surfaceType);
				}
				rDB.ABWriteBoolean(iwBSCylinder.GetMakeNurbsGenCurve());
				rDB.ABWriteAxis2Placement(iwBSCylinder.Position);
				rDB.ABWriteExtent2d(iwBSCylinder.STEPUVDomain);
				rDB.ABWriteBoolean(iwBSCylinder.SwapUVFlag);
				rDB.ABWriteDouble(iwBSCylinder.RadiusOfCylinder);
				rDB.ABWriteBoolean(iwBSCylinder.InsideOutFlag);
				IwNurbsSurface nurbPointer = iwBSCylinder.NurbPointer;
				if (nurbPointer != null)
				{
					rDB.ABWriteBoolean(true);
					nurbPointer.BinaryWrite(rDB);
				}
				else
				{
					rDB.ABWriteBoolean(false);
				}
			}
			else if (pSrf is IwBSSphere)
			{
				IwBSSphere iwBSSphere = pSrf as IwBSSphere;
				int surfaceType = 15014;
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.OutStreamPtr.WriteLine("\nUppersurface type {0}", surfaceType);
				}
				else
				{
					rDB.WriteInt(surfaceType);
				}
				rDB.ABWriteBoolean(iwBSSphere.GetMakeNurbsGenCurve());
				rDB.ABWriteAxis2Placement(iwBSSphere.Position);
				rDB.ABWriteExtent2d(iwBSSphere.STEPUVDomain);
				rDB.ABWriteBoolean(iwBSSphere.SwapUVFlag);
				rDB.ABWriteDouble(iwBSSphere.RadiusOfSphere);
				rDB.ABWriteBoolean(iwBSSphere.InsideOutFlag);
				IwNurbsSurface nurbPointer = iwBSSphere.NurbPointer;
				if (nurbPointer != null)
				{
					rDB.ABWriteBoolean(true);
					nurbPointer.BinaryWrite(rDB);
				}
				else
				{
					rDB.ABWriteBoolean(false);
				}
			}
			else if (pSrf is IwBSTorus)
			{
				IwBSTorus iwBSTorus = pSrf as IwBSTorus;
				int surfaceType = 15015;
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.OutStreamPtr.WriteLine("\nUppersurface type {0}", surfaceType);
				}
				else
				{
					rDB.WriteInt(surfaceType);
				}
				rDB.ABWriteAxis2Placement(iwBSTorus.Position);
				rDB.ABWriteExtent2d(iwBSTorus.STEPUVDomain);
				rDB.ABWriteBoolean(iwBSTorus.SwapUVFlag);
				rDB.ABWriteDouble(iwBSTorus.MajorTorusRadius);
				rDB.ABWriteDouble(iwBSTorus.MinorTorusRadius);
				IwNurbsSurface nurbPointer = iwBSTorus.NurbPointer;
				if (nurbPointer != null)
				{
					rDB.ABWriteBoolean(true);
					nurbPointer.BinaryWrite(rDB);
				}
				else
				{
					rDB.ABWriteBoolean(false);
				}
			}
			else if (pSrf is IwSurfOfRevolution)
			{
				IwSurfOfRevolution iwSurfOfRevolution = (IwSurfOfRevolution)pSrf;
				int surfaceType = 15021;
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.OutStreamPtr.WriteLine("\nUppersurface type {0}", surfaceType);
				}
				else
				{
					rDB.WriteInt(surfaceType);
				}
				rDB.ABWriteAxis2Placement(iwSurfOfRevolution.Position);
				rDB.ABWriteUVDomain(iwSurfOfRevolution.PeriodicUVDomain);
				rDB.ABWriteBoolean(iwSurfOfRevolution.SwapUVFlag);
				IwCurve canonicalCurve;
				IwVector3d axisDirection;
				IwVector3d axisPoint;
				iwSurfOfRevolution.GetCanonical(out canonicalCurve, out axisPoint, out axisDirection);
				IwBrepData.WriteCurveToDB(canonicalCurve, lDBVersionNumber, rAllAttributes, rAttrMap, rDB);
			}
			else if (pSrf is IwCone)
			{
				IwCone iwCone = pSrf as IwCone;
				int surfaceType = 15016;
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.OutStreamPtr.WriteLine("\nUppersurface type {0}", surfaceType);
				}
				else
				{
					rDB.WriteInt(surfaceType);
				}
				rDB.ABWriteAxis2Placement(iwCone.Position);
				rDB.ABWriteUVDomain(iwCone.PeriodicUVDomain);
				rDB.ABWriteBoolean(iwCone.SwapUVFlag);
				rDB.ABWriteDouble(iwCone.BottomRadius);
				rDB.ABWriteDouble(iwCone.TopRadius);
				rDB.ABWriteBoolean(iwCone.InsideOutFlag);
			}
			else if (pSrf is IwCylinder)
			{
				IwCylinder iwCylinder = pSrf as IwCylinder;
				int surfaceType = 15017;
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.OutStreamPtr.WriteLine("\nUppersurface type {0}", surfaceType);
				}
				else
				{
					rDB.WriteInt(surfaceType);
				}
				rDB.ABWriteAxis2Placement(iwCylinder.Position);
				rDB.ABWriteUVDomain(iwCylinder.PeriodicUVDomain);
				rDB.ABWriteBoolean(iwCylinder.SwapUVFlag);
				rDB.ABWriteDouble(iwCylinder.BottomRadius);
				rDB.ABWriteBoolean(iwCylinder.InsideOutFlag);
			}
			else if (pSrf is IwSphere)
			{
				IwSphere iwSphere = pSrf as IwSphere;
				int surfaceType = 15018;
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.OutStreamPtr.WriteLine("\nUppersurface type {0}", surfaceType);
				}
				else
				{
					rDB.WriteInt(surfaceType);
				}
				rDB.ABWriteAxis2Placement(iwSphere.Position);
				rDB.ABWriteUVDomain(iwSphere.PeriodicUVDomain);
				rDB.ABWriteBoolean(iwSphere.SwapUVFlag);
				rDB.ABWriteDouble(iwSphere.Radius);
				rDB.ABWriteBoolean(iwSphere.InsideOutFlag);
			}
			else if (pSrf is IwTorus)
			{
				IwTorus iwTorus = pSrf as IwTorus;
				int surfaceType = 15019;
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.OutStreamPtr.WriteLine("\nUppersurface type {0}", surfaceType);
				}
				else
				{
					rDB.WriteInt(surfaceType);
				}
				rDB.ABWriteAxis2Placement(iwTorus.Position);
				rDB.ABWriteUVDomain(iwTorus.PeriodicUVDomain);
				rDB.ABWriteBoolean(iwTorus.SwapUVFlag);
				rDB.ABWriteDouble(iwTorus.MajorRadius);
				rDB.ABWriteDouble(iwTorus.MinorRadius);
			}
			else if (pSrf is IwOffsetSurface)
			{
				IwOffsetSurface iwOffsetSurface = pSrf as IwOffsetSurface;
				double offsetDistance = iwOffsetSurface.OffsetDistance;
				int surfaceType = 15400;
				if (fileType == IwFileType.ASCIIFileType)
				{
					StreamWriter outStream = rDB.OutStreamPtr;
					outStream.WriteLine("\nUppersurface type {0}", surfaceType);
					outStream.WriteLine("{0}", offsetDistance);
				}
				else
				{
					rDB.WriteInt(surfaceType);
					rDB.WriteDouble(offsetDistance);
				}
				// The extended base surface is used when it exists. Either way, the chosen surface
				// must be a B-spline surface, and its NURBS data is written.
				IwSurface extendedBaseSurface = iwOffsetSurface.GetExtendedBaseSurface();
				IwBSplineSurface iwBSplineSurface;
				if (extendedBaseSurface != null)
				{
					iwBSplineSurface = (extendedBaseSurface as IwBSplineSurface);
				}
				else
				{
					iwBSplineSurface = (iwOffsetSurface.BaseSurface as IwBSplineSurface);
				}
				IwAssert.NotNull(iwBSplineSurface);
				iwBSplineSurface.NurbPointer.BinaryWrite(rDB);
			}
			else
			{
				// Any surface type not matched above must be a B-spline surface.
				IwBSplineSurface iwBSplineSurface = pSrf as IwBSplineSurface;
				IwAssert.NotNull(iwBSplineSurface);
				int surfaceType = 15002;
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.OutStreamPtr.WriteLine("\nUppersurface type {0}", surfaceType);
				}
				else
				{
					rDB.WriteInt(surfaceType);
				}
				iwBSplineSurface.NurbPointer.BinaryWrite(rDB);
			}
			if (lDBVersionNumber > 30)
			{
				IwTArray<int> aIndices = null;
				IwAttributeData.ComputeAttributeConnectionTable(pSrf, out aIndices, rAllAttributes, rAttrMap);
				IwAttributeData.WriteAttributeIndices(aIndices, rDB);
			}
		}
		/// <summary>
		/// Parses one brep data block in the section order WriteToDB uses: header, regions, shells,
		/// composite faces, faceuses, faces, loops, composite edges, edgeuses, edges, vertices,
		/// trim curves, curves, surfaces. In ASCII mode the ReadLine calls step over the banner,
		/// blank and column-header lines that WriteToDB writes, so a change to those lines on one
		/// side needs the same change on the other.
		/// </summary>
		public static void ReadFromDB(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, out IwBrepData rpNewBrepData, IwDatabaseIO rDB)
		{
			IwBrepData brepData = new IwBrepData(true);
			IwAssert.NotNull(brepData);
			IwFileType fileType = rDB.FileType;
			if (fileType == IwFileType.ASCIIFileType)
			{
				rDB.ReadLine();
				// Version 31 and later store the solid's attribute index list here; older files
				// store the three legacy vector components instead.
				if (lDBVersionNumber > 30)
				{
					IwAttributeData.ReadAttributeIndices(rAllAttributes, out brepData.attributeIndices, rDB);
				}
				else
				{
					try
					{
						brepData.legacyVector.x = Convert.ToDouble(rDB.ReadNextTextToken());
						brepData.legacyVector.y = Convert.ToDouble(rDB.ReadNextTextToken());
						brepData.legacyVector.z = Convert.ToDouble(rDB.ReadNextTextToken());
						rDB.ReadLine();
					}
					catch
					{
						IwAssert.Fails();
					}
				}
				brepData.tolerance = Convert.ToDouble(rDB.ReadNextTextToken());
				rDB.ReadLine();
				int manifoldValue = Convert.ToInt32(rDB.ReadNextTextToken());
				// Only the value 1 reads as true; any other number reads as false.
				brepData.manifold = (manifoldValue == 1);
				rDB.ReadLine();
				int compositesValue = Convert.ToInt32(rDB.ReadNextTextToken());
				brepData.makeComposites = (compositesValue == 1);
				rDB.ReadLine();
				rDB.ReadLine();
				rDB.ReadLine();
				brepData.regionCount = Convert.ToInt32(rDB.ReadNextTextToken());
				rDB.ReadLine();
				brepData.reservedValue = Convert.ToInt32(rDB.ReadNextTextToken());
				rDB.ReadLine();
				rDB.ReadLine();
			}
			else
			{
				if (lDBVersionNumber > 30)
				{
					IwAttributeData.ReadAttributeIndices(rAllAttributes, out brepData.attributeIndices, rDB);
				}
				else
				{
					rDB.ReadDouble(out brepData.legacyVector.x);
					rDB.ReadDouble(out brepData.legacyVector.y);
					rDB.ReadDouble(out brepData.legacyVector.z);
				}
				rDB.ReadDouble(out brepData.tolerance);
				rDB.ReadBoolean(out brepData.manifold);
				rDB.ReadBoolean(out brepData.makeComposites);
				rDB.ReadInt(out brepData.regionCount);
				rDB.ReadInt(out brepData.reservedValue);
			}
			// The stored region count drives this loop; each later section is preceded by its own
			// count.
			for (int index = 0; index < brepData.regionCount; index++)
			{
				IwRegionData regionData = new IwRegionData();
				regionData.ReadFromDB(lDBVersionNumber, rAllAttributes, rDB);
				brepData.regions.Add(regionData);
			}
			int count;
			if (fileType == IwFileType.ASCIIFileType)
			{
				rDB.ReadLine();
				rDB.ReadLine();
				count = Convert.ToInt32(rDB.ReadNextTextToken());
				rDB.ReadLine();
				rDB.ReadLine();
				rDB.ReadLine();
				rDB.ReadLine();
			}
			else
			{
				rDB.ReadInt(out count);
			}
			for (int index = 0; index < count; index++)
			{
				IwShellData shellData = new IwShellData();
				shellData.ReadFromDB(lDBVersionNumber, rAllAttributes, rDB);
				brepData.shells.Add(shellData);
			}
			if (fileType == IwFileType.ASCIIFileType)
			{
				rDB.ReadLine();
				rDB.ReadLine();
				count = Convert.ToInt32(rDB.ReadNextTextToken());
				rDB.ReadLine();
			}
			else
			{
				rDB.ReadInt(out count);
			}
			// A zero count leaves compositeFaceData empty, as FromBrep does. Otherwise the flat
			// count-then-members layout is rebuilt, starting with the composite count.
			if (count != 0)
			{
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.ReadLine();
				}
				brepData.compositeFaceData.Add(count);
				for (int index = 0; index < count; index++)
				{
					int memberCount;
					int memberIndex;
					if (fileType == IwFileType.ASCIIFileType)
					{
						// Discards the composite's ordinal, which WriteToDB writes before the
						// member count only in ASCII.
						Convert.ToInt32(rDB.ReadNextTextToken());
						memberCount = Convert.ToInt32(rDB.ReadNextTextToken());
						brepData.compositeFaceData.Add(memberCount);
						for (int i = 0; i < memberCount; i++)
						{
							memberIndex = Convert.ToInt32(rDB.ReadNextTextToken());
							brepData.compositeFaceData.Add(memberIndex);
						}
					}
					else
					{
						rDB.ReadInt(out memberCount);
						brepData.compositeFaceData.Add(memberCount);
						for (int j = 0; j < memberCount; j++)
						{
							rDB.ReadInt(out memberIndex);
							brepData.compositeFaceData.Add(memberIndex);
						}
					}
				}
			}
			if (fileType == IwFileType.ASCIIFileType)
			{
				rDB.ReadLine();
				rDB.ReadLine();
				count = Convert.ToInt32(rDB.ReadNextTextToken());
				rDB.ReadLine();
				rDB.ReadLine();
			}
			else
			{
				rDB.ReadInt(out count);
			}
			for (int index = 0; index < count; index++)
			{
				IwFaceuseData faceuseData = new IwFaceuseData();
				faceuseData.ReadFromDB(lDBVersionNumber, rAllAttributes, rDB);
				brepData.faceuses.Add(faceuseData);
			}
			if (fileType == IwFileType.ASCIIFileType)
			{
				rDB.ReadLine();
				rDB.ReadLine();
				count = Convert.ToInt32(rDB.ReadNextTextToken());
				rDB.ReadLine();
				rDB.ReadLine();
				rDB.ReadLine();
			}
			else
			{
				rDB.ReadInt(out count);
			}
			for (int index = 0; index < count; index++)
			{
				IwFaceData faceData = new IwFaceData();
				faceData.ReadFromDB(lDBVersionNumber, rAllAttributes, rDB);
				brepData.faces.Add(faceData);
			}
			if (fileType == IwFileType.ASCIIFileType)
			{
				rDB.ReadLine();
				rDB.ReadLine();
				count = Convert.ToInt32(rDB.ReadNextTextToken());
				rDB.ReadLine();
				rDB.ReadLine();
				rDB.ReadLine();
			}
			else
			{
				rDB.ReadInt(out count);
			}
			for (int index = 0; index < count; index++)
			{
				IwLoopData loopData = new IwLoopData();
				loopData.ReadFromDB(lDBVersionNumber, rAllAttributes, rDB);
				brepData.loops.Add(loopData);
			}
			if (fileType == IwFileType.ASCIIFileType)
			{
				rDB.ReadLine();
				rDB.ReadLine();
				count = Convert.ToInt32(rDB.ReadNextTextToken());
				rDB.ReadLine();
			}
			else
			{
				rDB.ReadInt(out count);
			}
			if (count != 0)
			{
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.ReadLine();
				}
				// Composite edges are rebuilt in the same flat layout as the composite faces
				// above.
				brepData.compositeEdgeData.Add(count);
				for (int index = 0; index < count; index++)
				{
					int memberCount;
					int memberIndex;
					if (fileType == IwFileType.ASCIIFileType)
					{
						Convert.ToInt32(rDB.ReadNextTextToken());
						memberCount = Convert.ToInt32(rDB.ReadNextTextToken());
						brepData.compositeEdgeData.Add(memberCount);
						for (int i = 0; i < memberCount; i++)
						{
							memberIndex = Convert.ToInt32(rDB.ReadNextTextToken());
							brepData.compositeEdgeData.Add(memberIndex);
						}
					}
					else
					{
						rDB.ReadInt(out memberCount);
						brepData.compositeEdgeData.Add(memberCount);
						for (int j = 0; j < memberCount; j++)
						{
							rDB.ReadInt(out memberIndex);
							brepData.compositeEdgeData.Add(memberIndex);
						}
					}
				}
			}
			if (fileType == IwFileType.ASCIIFileType)
			{
				rDB.ReadLine();
				rDB.ReadLine();
				count = Convert.ToInt32(rDB.ReadNextTextToken());
				rDB.ReadLine();
				rDB.ReadLine();
				rDB.ReadLine();
				rDB.ReadLine();
				rDB.ReadLine();
			}
			else
			{
				rDB.ReadInt(out count);
			}
			for (int index = 0; index < count; index++)
			{
				IwEUData edgeuseData = new IwEUData();
				edgeuseData.ReadFromDB(lDBVersionNumber, rAllAttributes, rDB);
				brepData.edgeuses.Add(edgeuseData);
			}
			if (fileType == IwFileType.ASCIIFileType)
			{
				rDB.ReadLine();
				rDB.ReadLine();
				count = Convert.ToInt32(rDB.ReadNextTextToken());
				rDB.ReadLine();
				rDB.ReadLine();
			}
			else
			{
				rDB.ReadInt(out count);
			}
			for (int index = 0; index < count; index++)
			{
				IwEdgeData edgeData = new IwEdgeData();
				edgeData.ReadFromDB(lDBVersionNumber, rAllAttributes, rDB);
				brepData.edges.Add(edgeData);
			}
			if (fileType == IwFileType.ASCIIFileType)
			{
				rDB.ReadLine();
				rDB.ReadLine();
				count = Convert.ToInt32(rDB.ReadNextTextToken());
				rDB.ReadLine();
				rDB.ReadLine();
			}
			else
			{
				rDB.ReadInt(out count);
			}
			for (int index = 0; index < count; index++)
			{
				IwVertexData vertexData = new IwVertexData();
				vertexData.ReadFromDB(lDBVersionNumber, rAllAttributes, rDB);
				brepData.vertices.Add(vertexData);
			}
			if (fileType == IwFileType.ASCIIFileType)
			{
				rDB.ReadLine();
				rDB.ReadLine();
				count = Convert.ToInt32(rDB.ReadNextTextToken());
				rDB.ReadLine();
			}
			else
			{
				rDB.ReadInt(out count);
			}
			for (int index = 0; index < count; index++)
			{
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.ReadLine();
				}
				IwCurve trimCurve;
				// Trim curves are read as 2D and the model curves below as 3D. In ASCII each curve
				// is preceded by a '# i' line, which is skipped.
				ReadCurveFromDB(2, lDBVersionNumber, rAllAttributes, out trimCurve, rDB);
				brepData.trimCurves.Add(trimCurve);
			}
			if (fileType == IwFileType.ASCIIFileType)
			{
				rDB.ReadLine();
				rDB.ReadLine();
				count = Convert.ToInt32(rDB.ReadNextTextToken());
				rDB.ReadLine();
			}
			else
			{
				rDB.ReadInt(out count);
			}
			for (int index = 0; index < count; index++)
			{
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.ReadLine();
				}
				IwCurve curve;
				ReadCurveFromDB(3, lDBVersionNumber, rAllAttributes, out curve, rDB);
				brepData.curves.Add(curve);
			}
			if (fileType == IwFileType.ASCIIFileType)
			{
				rDB.ReadLine();
				rDB.ReadLine();
				count = Convert.ToInt32(rDB.ReadNextTextToken());
				rDB.ReadLine();
			}
			else
			{
				rDB.ReadInt(out count);
			}
			for (int index = 0; index < count; index++)
			{
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.ReadLine();
				}
				IwSurface surface;
				// Surfaces come last in the block, after every record that refers to them by
				// index.
				ReadSurfaceFromDB(lDBVersionNumber, rAllAttributes, out surface, rDB);
				brepData.surfaces.Add(surface);
			}
			rpNewBrepData = brepData;
		}
		/// <summary>
		/// Writes this object's arrays in the fixed section order ReadFromDB expects, and passes
		/// rAllAttributes and rAttrMap on to each curve and surface write. The record classes write
		/// their own fields. In ASCII each section gets a banner, its count, column headers and a
		/// '# i' prefix per record.
		/// </summary>
		public void WriteToDB(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, Dictionary<IwAObject, int> rAttrMap, IwDatabaseIO rDB)
		{
			IwFileType fileType = rDB.FileType;
			StreamWriter streamWriter = null;
			if (fileType == IwFileType.ASCIIFileType)
			{
				streamWriter = rDB.OutStreamPtr;
				streamWriter.WriteLine("\n#### Shell Data #####");
				// Version 31 and later write the attribute index list; older versions write the
				// legacy vector in its place.
				if (lDBVersionNumber > 30)
				{
					IwAttributeData.WriteAttributeIndices(this.attributeIndices, rDB);
				}
				else
				{
					streamWriter.WriteLine("{0} {1} {2}", this.legacyVector.x, this.legacyVector.y, this.legacyVector.z);
				}
				int manifoldValue = 0;
				if (this.manifold)
				{
					manifoldValue = 1;
				}
				int compositesValue = 0;
				if (this.makeComposites)
				{
					compositesValue = 1;
				}
				// Booleans are written as 1 or 0 in ASCII, which is what ReadFromDB compares
				// against.
				streamWriter.WriteLine("{0}", this.tolerance);
				streamWriter.WriteLine("{0}", manifoldValue);
				streamWriter.WriteLine("{0}", compositesValue);
			}
			else
			{
				if (lDBVersionNumber > 30)
				{
					IwAttributeData.WriteAttributeIndices(this.attributeIndices, rDB);
				}
				else
				{
					rDB.WriteDouble(this.legacyVector.x);
					rDB.WriteDouble(this.legacyVector.y);
					rDB.WriteDouble(this.legacyVector.z);
				}
				rDB.WriteDouble(this.tolerance);
				rDB.WriteBoolean(this.manifold);
				rDB.WriteBoolean(this.makeComposites);
			}
			int count = this.regions.Size;
			if (fileType == IwFileType.ASCIIFileType)
			{
				streamWriter.WriteLine();
				streamWriter.WriteLine("#### Regions ####");
				streamWriter.WriteLine("{0}", count);
				// The reserved value follows the region count in both file types.
				streamWriter.WriteLine("{0}", this.reservedValue);
				streamWriter.WriteLine("##  MoveToBoundaryIndex  NumberOfBoundaries   Flags            Attribute   UserIndex1   UserIndex2");
			}
			else
			{
				rDB.WriteInt(this.regionCount);
				rDB.WriteInt(this.reservedValue);
			}
			for (int i = 0; i < count; i++)
			{
				if (fileType == IwFileType.ASCIIFileType)
				{
					streamWriter.Write("# {0} ", i);
				}
				this.regions[i].WriteToDB(lDBVersionNumber, rDB);
			}
			count = this.shells.Size;
			if (fileType == IwFileType.ASCIIFileType)
			{
				streamWriter.WriteLine();
				streamWriter.WriteLine("#### Shells ####");
				streamWriter.WriteLine("{0}", count);
				streamWriter.WriteLine("##  Boundary Type              Boundary Index   Boundary Count   Flags      Attribute  UserIndex1   UserIndex2   ");
				streamWriter.WriteLine("                                                    or Vertex Index");
				streamWriter.WriteLine("                              1=IT_SHELL_EDGE  2=IT_LOOP");
			}
			else
			{
				rDB.WriteInt(count);
			}
			for (int i = 0; i < count; i++)
			{
				if (fileType == IwFileType.ASCIIFileType)
				{
					streamWriter.Write("# {0} ", i);
				}
				this.shells[i].WriteToDB(lDBVersionNumber, rDB);
			}
			// The count is the first element of the flat composite array, or 0 when the array is
			// empty; the assignment inside the condition only runs on a non-empty array.
			if (this.compositeFaceData.Size == 0 || (count = this.compositeFaceData[0]) == 0)
			{
				count = 0;
			}
			if (fileType == IwFileType.ASCIIFileType)
			{
				streamWriter.WriteLine();
				streamWriter.WriteLine("#### Composites ####");
				streamWriter.WriteLine("{0}", count);
			}
			else
			{
				rDB.WriteInt(count);
			}
			if (count > 0)
			{
				if (fileType == IwFileType.ASCIIFileType)
				{
					streamWriter.WriteLine("##  NumberOfShells    ShellIndex  ShellIndex ... ");
				}
				// position walks the flat array after the leading count. For [2, 2, a, b, 3, c, d,
				// e], the first composite reads 2 then a, b, and the second reads 3 then c, d, e.
				int position = 1;
				for (int i = 0; i < count; i++)
				{
					int memberCount = this.compositeFaceData[position++];
					if (fileType == IwFileType.ASCIIFileType)
					{
						// ASCII puts each composite's ordinal first, and ReadFromDB discards it.
						streamWriter.Write("{0} {1} ", i, memberCount);
						for (int j = 0; j < memberCount; j++)
						{
							streamWriter.Write("{0} ", this.compositeFaceData[position++]);
						}
						streamWriter.Write("\n");
					}
					else
					{
						rDB.WriteInt(memberCount);
						for (int k = 0; k < memberCount; k++)
						{
							int memberIndex = this.compositeFaceData[position++];
							rDB.WriteInt(memberIndex);
						}
					}
				}
			}
			count = this.faceuses.Size;
			if (fileType == IwFileType.ASCIIFileType)
			{
				streamWriter.WriteLine();
				streamWriter.WriteLine("#### Faceuses ####");
				streamWriter.WriteLine("{0}", count);
				streamWriter.WriteLine("##  FaceIndex  Orientation  Flags    Attribute     UserIndex1   UserIndex2");
			}
			else
			{
				rDB.WriteInt(count);
			}
			for (int i = 0; i < count; i++)
			{
				if (fileType == IwFileType.ASCIIFileType)
				{
					streamWriter.Write("# {0} ", i);
				}
				this.faceuses[i].WriteToDB(lDBVersionNumber, rDB);
			}
			count = this.faces.Size;
			if (fileType == IwFileType.ASCIIFileType)
			{
				streamWriter.WriteLine();
				streamWriter.WriteLine("#### Faces ####");
				streamWriter.WriteLine("{0}", count);
				streamWriter.WriteLine("##  SurfaceIndex  Tolerance  NaturallyTrimmed  FromUV  ToU      ToV      BoundaryIndex  BoundaryCount  Flags     Attribute    UserIndex1   UserIndex2");
				streamWriter.WriteLine("##");
			}
			else
			{
				rDB.WriteInt(count);
			}
			for (int i = 0; i < count; i++)
			{
				if (fileType == IwFileType.ASCIIFileType)
				{
					streamWriter.Write("# {0} ", i);
				}
				this.faces[i].WriteToDB(lDBVersionNumber, rDB);
			}
			count = this.loops.Size;
			if (fileType == IwFileType.ASCIIFileType)
			{
				streamWriter.WriteLine();
				streamWriter.WriteLine("#### Loopuses ####");
				streamWriter.WriteLine("{0}", count);
				streamWriter.WriteLine("##  LoopType          LoopIndex     EdgeusesIndex EdgeusesCount Flags         Attribute    UserIndex1   UserIndex2  LoopuseAttribute  FlippedLoopuseAttribute");
				streamWriter.WriteLine("                                                  or VertexIndex");
			}
			else
			{
				rDB.WriteInt(count);
			}
			for (int i = 0; i < count; i++)
			{
				if (fileType == IwFileType.ASCIIFileType)
				{
					streamWriter.Write("# {0} ", i);
				}
				this.loops[i].WriteToDB(lDBVersionNumber, rDB);
			}
			if (this.compositeEdgeData.Size == 0 || (count = this.compositeEdgeData[0]) == 0)
			{
				count = 0;
			}
			if (fileType == IwFileType.ASCIIFileType)
			{
				streamWriter.WriteLine();
				streamWriter.WriteLine("#### Cedges ####");
				streamWriter.WriteLine("{0}", count);
			}
			else
			{
				rDB.WriteInt(count);
			}
			if (count > 0)
			{
				if (fileType == IwFileType.ASCIIFileType)
				{
					streamWriter.WriteLine("##  NumberOfEdges    EdgeIndex  EdgeIndex ... ");
				}
				int position = 1;
				for (int i = 0; i < count; i++)
				{
					int memberCount = this.compositeEdgeData[position++];
					if (fileType == IwFileType.ASCIIFileType)
					{
						streamWriter.Write("{0} {1} ", i, memberCount);
						for (int j = 0; j < memberCount; j++)
						{
							streamWriter.Write("{0} ", this.compositeEdgeData[position++]);
						}
						streamWriter.Write("\n");
					}
					else
					{
						rDB.WriteInt(memberCount);
						for (int j = 0; j < memberCount; j++)
						{
							int memberIndex = this.compositeEdgeData[position++];
							rDB.WriteInt(memberIndex);
						}
					}
				}
			}
			count = this.edgeuses.Size;
			if (fileType == IwFileType.ASCIIFileType)
			{
				streamWriter.WriteLine();
				streamWriter.WriteLine("#### Edgeuses ####");
				streamWriter.WriteLine("{0}", count);
				streamWriter.WriteLine("##  EdgeIndex         PrevInListIndex  NextInListIndex  MateIndex        LoopOrShellIndex  Type   Orientation   Attribute    UserIndex1   UserIndex2    MateAttribute   MateUserIndex1   MateUserIndex2   CurveIndex");
				streamWriter.WriteLine("                                                                                                                         or  NumberOfVertices");
				streamWriter.WriteLine("                                                                                                                         1=IT_SHELL_EDGE  1=ST_SAMEORIENTDATION");
				streamWriter.WriteLine("##");
			}
			else
			{
				rDB.WriteInt(count);
			}
			for (int i = 0; i < count; i++)
			{
				if (fileType == IwFileType.ASCIIFileType)
				{
					streamWriter.Write("# {0} ", i);
				}
				this.edgeuses[i].WriteToDB(lDBVersionNumber, rDB);
			}
			count = this.edges.Size;
			if (fileType == IwFileType.ASCIIFileType)
			{
				streamWriter.WriteLine();
				streamWriter.WriteLine("#### Edges ####");
				streamWriter.WriteLine("{0}", count);
				streamWriter.WriteLine("##  PrimaryEdgeuseIndex    StartVertexIndex   EndVertexIndex     CurveIndex     Tolerance    FromU        ToU    Attribute    UserIndex1   UserIndex2   UniqueId");
			}
			else
			{
				rDB.WriteInt(count);
			}
			for (int i = 0; i < count; i++)
			{
				if (fileType == IwFileType.ASCIIFileType)
				{
					streamWriter.Write("# {0} ", i);
				}
				this.edges[i].WriteToDB(lDBVersionNumber, rDB);
			}
			count = this.vertices.Size;
			if (fileType == IwFileType.ASCIIFileType)
			{
				streamWriter.WriteLine();
				streamWriter.WriteLine("#### Vertices ####");
				streamWriter.WriteLine("{0}", count);
				streamWriter.WriteLine("##  X y z  Tolerance  Attribute  UserIndex1  UserIndex2  UniqueId");
			}
			else
			{
				rDB.WriteInt(count);
			}
			for (int i = 0; i < count; i++)
			{
				if (fileType == IwFileType.ASCIIFileType)
				{
					streamWriter.Write("# {0} ", i);
				}
				this.vertices[i].WriteToDB(lDBVersionNumber, rDB);
			}
			count = this.trimCurves.Size;
			if (fileType == IwFileType.ASCIIFileType)
			{
				streamWriter.WriteLine();
				streamWriter.WriteLine("#### TCurves ####");
				streamWriter.WriteLine("{0}", count);
			}
			else
			{
				rDB.WriteInt(count);
			}
			// Each trim curve, curve and surface is preceded in ASCII by its own '# i' line, which
			// the reader skips before parsing the record.
			for (int i = 0; i < count; i++)
			{
				if (fileType == IwFileType.ASCIIFileType)
				{
					streamWriter.WriteLine("# {0} ", i);
				}
				IwBrepData.WriteCurveToDB(this.trimCurves[i], lDBVersionNumber, rAllAttributes, rAttrMap, rDB);
			}
			count = this.curves.Size;
			if (fileType == IwFileType.ASCIIFileType)
			{
				streamWriter.WriteLine();
				streamWriter.WriteLine("#### Curves ####");
				streamWriter.WriteLine("{0}", count);
			}
			else
			{
				rDB.WriteInt(count);
			}
			for (int i = 0; i < count; i++)
			{
				if (fileType == IwFileType.ASCIIFileType)
				{
					streamWriter.WriteLine("# {0} ", i);
				}
				IwBrepData.WriteCurveToDB(this.curves[i], lDBVersionNumber, rAllAttributes, rAttrMap, rDB);
			}
			count = this.surfaces.Size;
			if (fileType == IwFileType.ASCIIFileType)
			{
				streamWriter.WriteLine();
				streamWriter.WriteLine("#### Surfaces ####");
				streamWriter.WriteLine("{0}", count);
			}
			else
			{
				rDB.WriteInt(count);
			}
			for (int i = 0; i < count; i++)
			{
				if (fileType == IwFileType.ASCIIFileType)
				{
					streamWriter.WriteLine("# {0} ", i);
				}
				IwBrepData.WriteSurfaceToDB(this.surfaces[i], lDBVersionNumber, rAllAttributes, rAttrMap, rDB);
			}
		}
		/// <summary>
		/// Reads a file holding one brep data block as version 30, so no attribute index lists are
		/// expected and the legacy vector is read. On any failure it reports an error and asserts;
		/// rpNewBrepData stays null unless ReadFromDB got to its end.
		/// </summary>
		public static void ReadFromFile(string sInputFileName, out IwBrepData rpNewBrepData, IwFileType eType)
		{
			rpNewBrepData = null;
			try
			{
				IwDatabaseIO rDB = new IwDatabaseIO(sInputFileName, eType, IwIOType.ReadFromDatabase, false);
				IwTArray<IwAttribute> rAllAttributes = new IwTArray<IwAttribute>();
				IwBrepData.ReadFromDB(30, rAllAttributes, out rpNewBrepData, rDB);
				rDB.CloseFile();
			}
			catch
			{
				IwAssert.Message("\nError reading BrepData.");
				IwAssert.Fails();
			}
		}
		/// <summary>
		/// Reads one 3D curve record, as WriteCurveToDB writes it, from an ASCII database file.
		/// A file that can't be read gives a null curve.
		/// </summary>
		public static void ReadCurveFromASCIIFile(string sInputFileName, out IwCurve rpNewCurve)
		{
			rpNewCurve = null;
			try
			{
				IwDatabaseIO rDB = new IwDatabaseIO(sInputFileName, IwFileType.ASCIIFileType, IwIOType.ReadFromDatabase, false);
				IwTArray<IwAttribute> rAllAttributes = new IwTArray<IwAttribute>();
				// Reading with CurrentVersion means an attribute index list must follow the curve,
				// and it is resolved against an empty attribute list.
				IwBrepData.ReadCurveFromDB(3, IwBrepData.CurrentVersion, rAllAttributes, out rpNewCurve, rDB);
				rDB.CloseFile();
			}
			catch
			{
				IwAssert.Message("\nError reading curve.");
				rpNewCurve = null;
			}
		}
		/// <summary>
		/// Writes this object alone as version 30, the format ReadFromFile reads; at that version
		/// the empty attribute list is not used.
		/// </summary>
		public void WriteToFile(string sOutputFileName, IwFileType eType, bool bNewFile)
		{
			IwDatabaseIO iwDatabaseIO = null;
			try
			{
				iwDatabaseIO = new IwDatabaseIO(sOutputFileName, eType, IwIOType.WriteToDatabase, bNewFile);
			}
			catch
			{
				IwAssert.Message("\nCan't open database output file");
				IwAssert.Fails();
			}
			IwTArray<IwAttribute> rAllAttributes = new IwTArray<IwAttribute>();
			Dictionary<IwAObject, int> rAttrMap = new Dictionary<IwAObject, int>();
			this.WriteToDB(30, rAllAttributes, rAttrMap, iwDatabaseIO);
			iwDatabaseIO.CloseFile();
		}
		/// <summary>
		/// Opens the file and passes it to ReadPartFromDB. A missing file is rethrown as
		/// FileNotFoundException, and any other failure becomes an InvalidData error through
		/// IwAssert.Throw.
		/// </summary>
		public static void ReadPartFromFile(string sInputFileName, IwTArray<IwCurve> r3DCurves, IwTArray<IwSurface> rSurfaces, IwTArray<int> rBooleanTrees, IwTArray<IwAssemblyInstance> rAssemblies, IwTArray<IwBrep> rBreps, ref IwUnits rUnits, IwFileType eType)
		{
			try
			{
				IwDatabaseIO rDB = new IwDatabaseIO(sInputFileName, eType, IwIOType.ReadFromDatabase, false);
				IwBrepData.ReadPartFromDB(r3DCurves, rSurfaces, rBooleanTrees, rAssemblies, rBreps, ref rUnits, rDB);
				rDB.CloseFile();
			}
			catch (FileNotFoundException ex)
			{
				throw ex;
			}
			catch
			{
				IwAssert.Throw(IwThrowExceptions.InvalidData);
			}
		}
		public static void WritePartToFile(string sOutputFileName, IwTArray<IwCurve> cr3DCurves, IwTArray<IwSurface> crSurfaces, IwTArray<int> crBooleanTrees, IwTArray<IwAssemblyInstance> crAssemblies, IwTArray<IwBrep> crBreps, IwUnits eUnits, IwFileType eType, int lConfigurationNumber, int lDBVersionNumber)
		{
			IwDatabaseIO iwDatabaseIO = null;
			try
			{
				// Any existing file is removed so the new database starts empty.
				if (File.Exists(sOutputFileName))
				{
					File.Delete(sOutputFileName);
				}
				iwDatabaseIO = new IwDatabaseIO(sOutputFileName, eType, IwIOType.WriteToDatabase, true);
				if (iwDatabaseIO == null)
				{
					Console.WriteLine("\nDebug ERROR:  We have not opened a database.  return...\n");
					return;
				}
			}
			catch
			{
				Console.WriteLine("\nDebug ERROR:  We have not opened a database.  return...\n");
				IwAssert.Message("\nCan't open database output file");
				IwAssert.Fails();
			}
			IwBrepData.WritePartToDB(cr3DCurves, crSurfaces, crBooleanTrees, crAssemblies, crBreps, eUnits, iwDatabaseIO, lConfigurationNumber, lDBVersionNumber);
			iwDatabaseIO.CloseFile();
		}
		/// <summary>
		/// Returns what the registered callback returns, or null when none is set. A non-null
		/// result makes ReadAttributeFromDB stop right after the id and behavior, so the callback
		/// must consume the rest of its record from rDB.
		/// </summary>
		public static IwAttribute DirectAttributeReader(IwDatabaseIO rDB, int attributeID, int attributeBehavior)
		{
			if (IwBrepData.DirectAttributeReaderEvent != null)
			{
				return IwBrepData.DirectAttributeReaderEvent(rDB, attributeID, attributeBehavior);
			}
			return null;
		}
		/// <summary>
		/// Record layout: id, behavior, the counts of int, double and char elements, then the
		/// elements themselves; a count of zero leaves that array null. The attribute is built by
		/// IwAttribute.CreateAttribute unless the direct reader supplied one.
		/// </summary>
		public static void ReadAttributeFromDB(out IwAttribute rpNewAttribute, IwDatabaseIO rDB)
		{
			IwFileType fileType = rDB.FileType;
			StreamReader streamReader = null;
			IwTArray<int> longElements = null;
			IwTArray<double> doubleElements = null;
			IwTArray<char> charElements = null;
			int attributeId;
			int behavior;
			int longCount;
			int doubleCount;
			int charCount;
			if (fileType == IwFileType.ASCIIFileType)
			{
				attributeId = Convert.ToInt32(rDB.ReadNextTextToken());
				behavior = Convert.ToInt32(rDB.ReadNextTextToken());
				rpNewAttribute = IwBrepData.DirectAttributeReader(rDB, attributeId, behavior);
				if (rpNewAttribute != null)
				{
					return;
				}
				longCount = Convert.ToInt32(rDB.ReadNextTextToken());
				doubleCount = Convert.ToInt32(rDB.ReadNextTextToken());
				charCount = Convert.ToInt32(rDB.ReadNextTextToken());
				if (longCount > 0)
				{
					longElements = new IwTArray<int>(longCount);
					// SetSize gives the array longCount slots so they can be filled by index.
					longElements.SetSize(longCount);
					for (int i = 0; i < longCount; i++)
					{
						int longValue = Convert.ToInt32(rDB.ReadNextTextToken());
						longElements[i] = longValue;
					}
				}
				if (doubleCount > 0)
				{
					doubleElements = new IwTArray<double>(doubleCount);
					doubleElements.SetSize(doubleCount);
					for (int i = 0; i < doubleCount; i++)
					{
						double doubleValue = Convert.ToDouble(rDB.ReadNextTextToken());
						doubleElements[i] = doubleValue;
					}
				}
				if (charCount > 0)
				{
					charElements = new IwTArray<char>(charCount);
					charElements.SetSize(charCount);
					streamReader = rDB.InStreamPtr;
					for (int i = 0; i < charCount; i++)
					{
						// Characters are read one at a time straight from the stream, so spaces
						// are kept; the rest of the line is skipped afterwards.
						char charValue = (char)streamReader.Read();
						charElements[i] = charValue;
					}
					rDB.ReadLine();
				}
			}
			else
			{
				rDB.ReadInt(out attributeId);
				rDB.ReadInt(out behavior);
				rpNewAttribute = IwBrepData.DirectAttributeReader(rDB, attributeId, behavior);
				if (rpNewAttribute != null)
				{
					return;
				}
				rDB.ReadInt(out longCount);
				rDB.ReadInt(out doubleCount);
				rDB.ReadInt(out charCount);
				if (longCount > 0)
				{
					longElements = new IwTArray<int>(longCount);
					longElements.SetSize(longCount);
					// In binary mode each element block is read in one call straight into the
					// array's DataArray.
					rDB.ReadInts(longElements.DataArray, longCount);
				}
				if (doubleCount > 0)
				{
					doubleElements = new IwTArray<double>(doubleCount);
					doubleElements.SetSize(doubleCount);
					rDB.ReadDoubles(doubleElements.DataArray, doubleCount);
				}
				if (charCount > 0)
				{
					charElements = new IwTArray<char>(charCount);
					charElements.SetSize(charCount);
					rDB.ReadCharacters(charElements.DataArray, charCount);
				}
			}
			rpNewAttribute = IwAttribute.CreateAttribute(attributeId, (IwAttributeBehaviorType)behavior, longElements, doubleElements, charElements);
		}
		/// <summary>
		/// Gives IwAttribute.DirectAttributeWriter the first chance; when it returns true nothing
		/// else is written. Otherwise writes the generic layout that ReadAttributeFromDB reads.
		/// </summary>
		internal static void WriteAttributeToDB(IwAttribute attribute, IwDatabaseIO rDB)
		{
			if (IwAttribute.DirectAttributeWriter(rDB, attribute))
			{
				return;
			}
			IwFileType fileType = rDB.FileType;
			StreamWriter streamWriter = null;
			int longCount = attribute.NumberOfLongElements;
			int doubleCount = attribute.NumberOfDoubleElements;
			int charCount = attribute.NumberOfCharacterElements;
			int[] longElements = attribute.LongElementsAddress;
			double[] doubleElements = attribute.DoubleElementsAddress;
			char[] charElements = attribute.CharacterElementsAddress;
			int attributeId = attribute.AttributeId;
			int behavior = (int)attribute.Behavior;
			if (fileType == IwFileType.ASCIIFileType)
			{
				streamWriter = rDB.OutStreamPtr;
				// ASCII puts the id, behavior and the three counts on one line, then one line each
				// for ints, doubles and characters when present.
				streamWriter.WriteLine("{0} {1} {2} {3} {4}", attributeId, behavior, longCount, doubleCount, charCount);
				if (longCount > 0)
				{
					for (int i = 0; i < longCount; i++)
					{
						streamWriter.Write("# {0} ", longElements[i]);
					}
					streamWriter.WriteLine("");
				}
				if (doubleCount > 0)
				{
					for (int i = 0; i < doubleCount; i++)
					{
						streamWriter.Write("# {0} ", doubleElements[i]);
					}
					streamWriter.WriteLine("");
				}
				if (charCount > 0)
				{
					for (int i = 0; i < charCount; i++)
					{
						streamWriter.Write(charElements[i]);
					}
					streamWriter.WriteLine("");
					return;
				}
			}
			else
			{
				rDB.WriteInt(attributeId);
				rDB.WriteInt(behavior);
				rDB.WriteInt(longCount);
				rDB.WriteInt(doubleCount);
				rDB.WriteInt(charCount);
				if (longCount > 0)
				{
					rDB.WriteInts(longElements, longCount);
				}
				if (doubleCount > 0)
				{
					rDB.WriteDoubles(doubleElements, doubleCount);
				}
				if (charCount > 0)
				{
					rDB.WriteCharacters(charElements, charCount);
				}
			}
		}
		/// <summary>
		/// Returns the name up to its last dot; for example, 'part.v1.sab' gives 'part.v1'. The
		/// scan stops before index 0, so a dot in the first position is never taken as the
		/// separator, and a name with no other dot reaches IwAssert.Fails.
		/// </summary>
		internal static string RemoveExtension(string fileName)
		{
			int position = fileName.Length;
			int dotIndex = -1;
			while (--position > 0)
			{
				if (fileName[position] == '.')
				{
					dotIndex = position;
					break;
				}
			}
			if (dotIndex == -1)
			{
				IwAssert.Fails();
			}
			return fileName.Substring(0, dotIndex);
		}
		/// <summary>
		/// Reads a part written by WritePartToDB, in this order: header counts, standalone curves
		/// and surfaces, the integer list, assembly data for versions above 39, the brep blocks or
		/// separate snapshot files, and finally the shared attributes. rBreps and rAssemblies are
		/// cleared first; r3DCurves, rSurfaces and rBooleanTrees are appended to.
		/// </summary>
		public static void ReadPartFromDB(IwTArray<IwCurve> r3DCurves, IwTArray<IwSurface> rSurfaces, IwTArray<int> rBooleanTrees, IwTArray<IwAssemblyInstance> rAssemblies, IwTArray<IwBrep> rBreps, ref IwUnits rUnits, IwDatabaseIO rDB)
		{
			rBreps.ReSet();
			rAssemblies.ReSet();
			IwFileType fileType = rDB.FileType;
			StreamReader streamReader = null;
			// A file whose curve count does not carry a version is read as version 30.
			int version = 30;
			IwTArray<IwAttribute> rAllAttributes = new IwTArray<IwAttribute>();
			int curveCount = 0;
			int surfaceCount = 0;
			int brepCount = 0;
			int booleanTreeCount = 0;
			char[] buffer = new char[10];
			int configurationValue = 0;
			if (fileType == IwFileType.ASCIIFileType)
			{
				streamReader = rDB.InStreamPtr;
				IwAssert.NotNull(streamReader);
				streamReader.ReadLine();
				streamReader.Read(buffer, 0, 9);
				curveCount = Convert.ToInt32(rDB.ReadNextTextToken());
				rDB.ReadLine();
				streamReader.Read(buffer, 0, 9);
				surfaceCount = Convert.ToInt32(rDB.ReadNextTextToken());
				rDB.ReadLine();
				streamReader.Read(buffer, 0, 9);
				booleanTreeCount = Convert.ToInt32(rDB.ReadNextTextToken());
				rDB.ReadLine();
				streamReader.Read(buffer, 0, 9);
				brepCount = Convert.ToInt32(rDB.ReadNextTextToken());
				rDB.ReadLine();
			}
			else
			{
				rDB.ReadInt(out curveCount);
				rDB.ReadInt(out surfaceCount);
				rDB.ReadInt(out booleanTreeCount);
				rDB.ReadInt(out brepCount);
			}
			// The writer packs the version into the curve count as count + 1000000 × version; for
			// example, 49000012 unpacks to version 49 and 12 curves.
			if (curveCount > 1000000)
			{
				version = curveCount / 1000000;
				curveCount %= 1000000;
			}
			int topLevelInstanceCount = 0;
			// From version 40 on, the header has a fifth value: the number of top-level assembly
			// instances.
			if (version > 39)
			{
				if (fileType == IwFileType.ASCIIFileType)
				{
					streamReader.Read(buffer, 0, 9);
					topLevelInstanceCount = Convert.ToInt32(rDB.ReadNextTextToken());
					rDB.ReadLine();
				}
				else
				{
					rDB.ReadInt(out topLevelInstanceCount);
				}
			}
			if (version == 41)
			{
				if (fileType == IwFileType.ASCIIFileType)
				{
					IwAssert.Fails();
					streamReader.Read(buffer, 0, 9);
					configurationValue = Convert.ToInt32(rDB.ReadNextTextToken());
					streamReader.ReadLine();
				}
				else
				{
					rDB.ReadInt(out configurationValue);
				}
			}
			for (int i = 0; i < curveCount; i++)
			{
				if (fileType == IwFileType.ASCIIFileType)
				{
					streamReader.ReadLine();
					streamReader.ReadLine();
				}
				IwCurve curve;
				IwBrepData.ReadCurveFromDB(3, version, rAllAttributes, out curve, rDB);
				r3DCurves.Add(curve);
			}
			for (int j = 0; j < surfaceCount; j++)
			{
				if (fileType == IwFileType.ASCIIFileType)
				{
					streamReader.ReadLine();
					streamReader.ReadLine();
				}
				IwSurface surface;
				IwBrepData.ReadSurfaceFromDB(version, rAllAttributes, out surface, rDB);
				rSurfaces.Add(surface);
			}
			if (fileType == IwFileType.ASCIIFileType)
			{
				streamReader.ReadLine();
				streamReader.ReadLine();
			}
			for (int i = 0; i < booleanTreeCount; i++)
			{
				int booleanTree;
				if (fileType == IwFileType.ASCIIFileType)
				{
					booleanTree = Convert.ToInt32(rDB.ReadNextTextToken());
					rDB.ReadLine();
				}
				else
				{
					rDB.ReadInt(out booleanTree);
				}
				rBooleanTrees.Add(booleanTree);
			}
			int configuration = 0;
			// From version 41 the first integer is the configuration number, and from 42 the
			// second is the units, the way WritePartToDB stores them.
			if (version >= 41 && rBooleanTrees.Size > 0)
			{
				configuration = rBooleanTrees[0];
			}
			if (version >= 42 && rBooleanTrees.Size > 1)
			{
				int unitsValue = rBooleanTrees[1];
				rUnits = (IwUnits)unitsValue;
			}
			if (fileType == IwFileType.ASCIIFileType)
			{
				streamReader.ReadLine();
				streamReader.ReadLine();
			}
			IwTArray<IwBrep> brepList = new IwTArray<IwBrep>(32);
			// Configuration 1 keeps each brep in its own '<base>_snap<i>.sab' file beside the part
			// file, and each of those files must hold exactly one brep. For example, 'model.sab'
			// with two breps reads 'model_snap0.sab' and 'model_snap1.sab'.
			if (configuration == 1)
			{
				IwTArray<IwCurve> snapCurves = new IwTArray<IwCurve>();
				IwTArray<IwSurface> snapSurfaces = new IwTArray<IwSurface>();
				IwTArray<int> snapBooleanTrees = new IwTArray<int>();
				IwTArray<IwAssemblyInstance> snapAssemblies = new IwTArray<IwAssemblyInstance>();
				string baseName = IwBrepData.RemoveExtension(rDB.FileName);
				for (int i = 0; i < brepCount; i++)
				{
					string fileSpec = baseName + string.Format("_snap{0}.sab", i);
					IwTArray<IwBrep> snapBreps = new IwTArray<IwBrep>();
					IwUnits iwUnits = IwUnits.Inches;
					// Each snapshot is read as a full part through ReadPartFromFile, with its own
					// units value and lists.
					IwBrepData.ReadPartFromFile(fileSpec, snapCurves, snapSurfaces, snapBooleanTrees, snapAssemblies, snapBreps, ref iwUnits, fileType);
					IwAssert.IsTrue(snapBreps.Size == 1);
					brepList.Add(snapBreps[0]);
				}
			}
			else
			{
				// Otherwise empty breps are created now, so they can be registered with the
				// assembly data before their topology is read.
				for (int k = 0; k < brepCount; k++)
				{
					IwBrep brep = new IwBrep();
					brepList.Add(brep);
				}
			}
			if (version > 39)
			{
				IwAssemblyData iwAssemblyData = new IwAssemblyData();
				iwAssemblyData.SetNumTopLevelInstances(topLevelInstanceCount);
				if (fileType == IwFileType.ASCIIFileType)
				{
					streamReader.ReadLine();
					streamReader.ReadLine();
				}
				// Breps are registered before the assembly record is read, in the same order in
				// which WritePartToDB adds them.
				for (int l = 0; l < brepList.Size; l++)
				{
					iwAssemblyData.AddBrep(brepList[l]);
				}
				iwAssemblyData.ReadFromDB(version, rAllAttributes, rDB);
				if (fileType == IwFileType.ASCIIFileType)
				{
					streamReader.ReadLine();
					streamReader.ReadLine();
				}
				iwAssemblyData.GetTopLevelInstances(rAssemblies);
			}
			// Configuration 0 stores each brep's data inline: each block is turned into topology
			// on its prepared brep, and the temporary data object is then disposed.
			if (configuration == 0)
			{
				for (int m = 0; m < brepCount; m++)
				{
					IwBrepData pBrepData = null;
					if (fileType == IwFileType.ASCIIFileType)
					{
						streamReader.ReadLine();
						streamReader.ReadLine();
						streamReader.ReadLine();
					}
					// The brep is added to rBreps before its data is read into it.
					rBreps.Add(brepList[m]);
					IwBrepData.ReadFromDB(version, rAllAttributes, out pBrepData, rDB);
					brepList[m].MakeTopologyFromData(pBrepData, rAllAttributes, false, false);
					pBrepData.Dispose();
				}
			}
			// Attributes come last in the file; ReadAllAttributesFromDB then swaps each one into
			// the objects read above.
			if (version > 30)
			{
				IwBrepData.ReadAllAttributesFromDB(rAllAttributes, rDB);
			}
			if (configuration == 1)
			{
				for (int n = 0; n < brepList.Size; n++)
				{
					IwBrep iwBrep = brepList[n];
					if (iwBrep != null)
					{
						rBreps.Add(iwBrep);
					}
				}
			}
		}
		/// <summary>
		/// For each stored attribute, reads it and moves every user of attributes[i] over to the
		/// new attribute. attributes must already hold an entry at each position read here, in the
		/// order the attributes were written.
		/// </summary>
		public static void ReadAllAttributesFromDB(IwTArray<IwAttribute> attributes, IwDatabaseIO rDB)
		{
			IwFileType fileType = rDB.FileType;
			int count;
			if (fileType == IwFileType.ASCIIFileType)
			{
				StreamReader inStreamPtr = rDB.InStreamPtr;
				IwAssert.NotNull(inStreamPtr);
				inStreamPtr.ReadLine();
				count = Convert.ToInt32(rDB.ReadNextTextToken());
				rDB.ReadLine();
			}
			else
			{
				rDB.ReadInt(out count);
			}
			for (int i = 0; i < count; i++)
			{
				if (fileType == IwFileType.ASCIIFileType)
				{
					rDB.ReadLine();
					rDB.ReadLine();
				}
				IwAttribute newAttribute;
				IwBrepData.ReadAttributeFromDB(out newAttribute, rDB);
				IwAttribute iwAttribute = attributes[i];
				IwTArray<IwAObject> users = new IwTArray<IwAObject>(32);
				iwAttribute.GetUsers(users);
				for (int j = 0; j < users.Size; j++)
				{
					IwAObject user = users[j];
					user.RemoveAttribute(iwAttribute);
					user.AddAttribute(newAttribute);
				}
			}
		}
		/// <summary>
		/// Writes a whole part: a header whose first value packs curve count and version,
		/// standalone curves and surfaces, the configuration and units integers, assembly data, the
		/// breps (inline for configuration 0, otherwise as separate snapshot files), and all
		/// collected attributes last. rAllAttributes and rAttrMap start empty and pass through
		/// every write, so the trailing attribute section covers what was collected along the way.
		/// </summary>
		public static void WritePartToDB(IwTArray<IwCurve> cr3DCurves, IwTArray<IwSurface> crSurfaces, IwTArray<int> crBooleanTrees, IwTArray<IwAssemblyInstance> crAssemblies, IwTArray<IwBrep> crBreps, IwUnits eUnits, IwDatabaseIO rDB, int lConfigurationNumber, int lWriteDBVersionNumber)
		{
			if (rDB == null)
			{
				Console.WriteLine("\nDebug: rDB is null");
			}
			// Breps reached through assembly instances are merged with those passed directly, and
			// AddUnique keeps a brep from several sources from being written twice. An instance
			// whose breps cannot be gathered only raises a warning and is skipped.
			IwTArray<IwBrep> allBreps = new IwTArray<IwBrep>(64);
			IwTArray<IwBrep> assemblyBreps = new IwTArray<IwBrep>(64);
			for (int i = 0; i < crAssemblies.Size; i++)
			{
				try
				{
					crAssemblies[i].GetAssembly().GetBreps(assemblyBreps);
				}
				catch
				{
					IwAssert.Warning("");
					continue;
				}
				for (int j = 0; j < assemblyBreps.Size; j++)
				{
					allBreps.AddUnique(assemblyBreps[j]);
				}
			}
			for (int i = 0; i < crBreps.Size; i++)
			{
				allBreps.AddUnique(crBreps[i]);
			}
			IwFileType fileType = rDB.FileType;
			StreamWriter streamWriter = null;
			// For example, 12 curves at version 49 give 49000012, which ReadPartFromDB splits back
			// into its two parts.
			int curveValue = cr3DCurves.Size + 1000000 * lWriteDBVersionNumber;
			int surfaceCount = crSurfaces.Size;
			int brepCount = allBreps.Size;
			int assemblyCount = crAssemblies.Size;
			// The integers written as boolean trees are the configuration number (from version 41)
			// and the units (from version 42).
			IwTArray<int> booleanTrees = new IwTArray<int>();
			if (lWriteDBVersionNumber >= 41)
			{
				booleanTrees.Add(lConfigurationNumber);
			}
			if (lWriteDBVersionNumber >= 42)
			{
				int unitsValue = (int)eUnits;
				booleanTrees.Add(unitsValue);
			}
			int booleanTreeCount = booleanTrees.Size;
			IwTArray<IwAttribute> rAllAttributes = new IwTArray<IwAttribute>();
			Dictionary<IwAObject, int> rAttrMap = new Dictionary<IwAObject, int>();
			if (fileType == IwFileType.ASCIIFileType)
			{
				streamWriter = rDB.OutStreamPtr;
				IwAssert.NotNull(streamWriter);
				streamWriter.WriteLine("#### PART DATA ####");
				streamWriter.WriteLine("{0}", curveValue);
				streamWriter.WriteLine("{0}", surfaceCount);
				streamWriter.WriteLine("{0}", booleanTreeCount);
				streamWriter.WriteLine("{0}", brepCount);
				// ReadPartFromDB reads this value back as the top-level instance count, for
				// versions above 39.
				streamWriter.WriteLine("{0}", assemblyCount);
			}
			else
			{
				rDB.WriteInt(curveValue);
				rDB.WriteInt(surfaceCount);
				rDB.WriteInt(booleanTreeCount);
				rDB.WriteInt(brepCount);
				rDB.WriteInt(assemblyCount);
			}
			for (int i = 0; i < cr3DCurves.Size; i++)
			{
				if (fileType == IwFileType.ASCIIFileType)
				{
					streamWriter.WriteLine("");
					streamWriter.WriteLine("#### 3D Curve {0} ####", i);
				}
				IwBrepData.WriteCurveToDB(cr3DCurves[i], lWriteDBVersionNumber, rAllAttributes, rAttrMap, rDB);
			}
			for (int i = 0; i < surfaceCount; i++)
			{
				if (fileType == IwFileType.ASCIIFileType)
				{
					streamWriter.WriteLine("");
					streamWriter.WriteLine("#### SURFACE {0} ####", i);
				}
				IwBrepData.WriteSurfaceToDB(crSurfaces[i], lWriteDBVersionNumber, rAllAttributes, rAttrMap, rDB);
			}
			if (fileType == IwFileType.ASCIIFileType)
			{
				streamWriter.WriteLine("");
				streamWriter.WriteLine("#### Boolean Trees ####");
			}
			for (int i = 0; i < booleanTrees.Size; i++)
			{
				int booleanTree = booleanTrees[i];
				if (fileType == IwFileType.ASCIIFileType)
				{
					switch (booleanTree)
					{
					case -1:
						streamWriter.WriteLine("# -1 Boolean = Single Brep Boolean");
						break;
					case -2:
						streamWriter.WriteLine("# -2 Boolean = Single Instance Boolean");
						break;
					case -3:
						streamWriter.WriteLine("# -3 Boolean = Assembly Boolean");
						break;
					case -4:
						streamWriter.WriteLine("# -4 Boolean = Configuration Boolean");
						break;
					default:
						streamWriter.WriteLine("# {0} Boolean = Brep Boolean with Brep {0}", booleanTree);
						break;
					}
				}
				else
				{
					rDB.WriteInt(booleanTree);
				}
			}
			if (fileType == IwFileType.ASCIIFileType)
			{
				streamWriter.WriteLine("");
				streamWriter.WriteLine("");
			}
			// Instances are added, counted as top-level and collected, then the breps are added in
			// allBreps order before the assembly record is written; ReadPartFromDB registers breps
			// in that same order.
			IwAssemblyData iwAssemblyData = new IwAssemblyData();
			iwAssemblyData.SetConfigurationNumber(lConfigurationNumber);
			for (int i = 0; i < assemblyCount; i++)
			{
				iwAssemblyData.AddInstance(crAssemblies[i]);
			}
			iwAssemblyData.SetNumTopLevelInstances(assemblyCount);
			for (int i = 0; i < assemblyCount; i++)
			{
				iwAssemblyData.CollectInstance(crAssemblies[i]);
			}
			if (fileType == IwFileType.ASCIIFileType)
			{
				streamWriter.WriteLine("");
				streamWriter.WriteLine("#####Assembly DATA ####");
			}
			for (int i = 0; i < brepCount; i++)
			{
				iwAssemblyData.AddBrep(allBreps[i]);
			}
			iwAssemblyData.WriteToDB(lWriteDBVersionNumber, rAllAttributes, rAttrMap, rDB);
			if (fileType == IwFileType.ASCIIFileType)
			{
				streamWriter.WriteLine("");
				streamWriter.WriteLine("");
			}
			// Configuration 0: each brep is converted with FromBrep and written inline, sharing
			// the part's attribute list and map.
			if (lConfigurationNumber == 0)
			{
				for (int i = 0; i < brepCount; i++)
				{
					if (fileType == IwFileType.ASCIIFileType)
					{
						streamWriter.WriteLine("");
						streamWriter.WriteLine("");
						streamWriter.WriteLine("#### BREP DATA {0} ####", i);
					}
					IwBrepData iwBrepData = new IwBrepData(false);
					iwBrepData.FromBrep(allBreps[i], rAllAttributes);
					iwBrepData.WriteToDB(lWriteDBVersionNumber, rAllAttributes, rAttrMap, rDB);
				}
			}
			else
			{
				IwTArray<IwCurve> snapCurves = new IwTArray<IwCurve>();
				IwTArray<IwSurface> snapSurfaces = new IwTArray<IwSurface>();
				IwTArray<int> snapBooleanTrees = new IwTArray<int>();
				IwTArray<IwAssemblyInstance> snapAssemblies = new IwTArray<IwAssemblyInstance>();
				IwTArray<IwBrep> snapBreps = new IwTArray<IwBrep>();
				// Other configurations write each brep as a standalone part, with configuration 0
				// and version 42, to '<base>_snap<i>.sab'. A directory named after the base is
				// also created when absent.
				string pathName = IwBrepData.RemoveExtension(rDB.FileName);
				DirectoryInfo directoryInfo = new DirectoryInfo(pathName);
				if (!directoryInfo.Exists)
				{
					directoryInfo.Create();
				}
				int allBrepCount = allBreps.Size;
				for (int i = 0; i < allBrepCount; i++)
				{
					string snapFileName = pathName + string.Format("_snap{0}.sab", i);
					snapBreps.Add(allBreps[i]);
					// snapBreps holds exactly one brep per call and is cleared afterwards, which
					// matches the single-brep check ReadPartFromDB makes on reading.
					IwBrepData.WritePartToFile(snapFileName, snapCurves, snapSurfaces, snapBooleanTrees, snapAssemblies, snapBreps, eUnits, fileType, 0, 42);
					snapBreps.ReSet();
				}
			}
			// Written last, after every object whose attribute indices refer to this list.
			IwBrepData.WriteAllAttributesToDB(rAllAttributes, rDB);
		}
		/// <summary>
		/// Writes the count, then each attribute in list order, so an attribute's position in the
		/// file equals the index that objects stored for it.
		/// </summary>
		public static void WriteAllAttributesToDB(IwTArray<IwAttribute> attributes, IwDatabaseIO rDB)
		{
			IwFileType fileType = rDB.FileType;
			StreamWriter streamWriter = null;
			int size = attributes.Size;
			if (fileType == IwFileType.ASCIIFileType)
			{
				streamWriter = rDB.OutStreamPtr;
				IwAssert.NotNull(streamWriter);
				streamWriter.WriteLine("#### ALL ATTRIBUTES ####");
				streamWriter.WriteLine("{0}", size);
			}
			else
			{
				rDB.WriteInt(size);
			}
			for (int i = 0; i < attributes.Size; i++)
			{
				IwAttribute iwAttribute = attributes[i];
				if (fileType == IwFileType.ASCIIFileType)
				{
					streamWriter.WriteLine("");
					streamWriter.WriteLine("# attribute {0}", i);
				}
				IwBrepData.WriteAttributeToDB(iwAttribute, rDB);
			}
		}
		/// <summary>
		/// Signature of DirectAttributeReaderEvent: it receives the database after the attribute's
		/// id and behavior have been read, and returns the attribute, or null to fall back to the
		/// generic layout.
		/// </summary>
		public delegate IwAttribute DirectAttributeReaderCallback(IwDatabaseIO rDB, int attributeID, int attributeBehavior);
	}
}
