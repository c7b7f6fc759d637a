using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using System.Collections.Concurrent;

namespace Teltazo.SolidsSharp.Sketch
{
	/// <summary>
	/// A sketch object holds a list of sketch entities (lines, arcs, sketch faces).  It is the basis of the Sketch Marker.  Generally the sketch code does
	/// not implement the constraints (although it does have a plane constraint).  The constraints are specifically defined in a subdirectory.  IwSketch
	/// basically does the drawing of the sketch and accumulation of the output sketch data.
	/// </summary>
	[Serializable]
	[PersistedContract("psiw.solidsharp.sketch.iwsketch", 1)]
	public partial class IwSketch : IwTopology
	{
		[PersistedField(19)]
		private IwTopology m_sketchVertexListHead;
		[PersistedField(20)]
		private IwTopology m_sketchFaceListHead;
		[PersistedField(21)]
		private IwTopology m_sketchEdgeListHead;
		[PersistedField(22)]
		private IwTopology m_sketchConstraintListHead;
		[PersistedField(23)]
		private IwTopology m_sketchDimensionListHead;
		[PersistedField(24)]
		private IwTopology m_sketchPrimitiveListHead;

		private const int VersionNumber = 1;

		/// <summary>
		/// Returns true if the sketch constraints converge and false otherwise
		/// </summary>
		[field: PersistedField(1)]
		public bool ConstraintsConverge { get; set; }

		/// <summary>
		/// Returns true if any constraints are redundant and false otherwise
		/// </summary>
		[field: PersistedField(2)]
		public bool ConstraintsRedundant { get; set; }

		/// <summary>
		/// Returns the local global equation table
		/// </summary>
		[field: PersistedField(3)]
		public IwEquationTable EquationTable { get; set; }
		/// <summary>
		/// If there are sketch section edges stored on the sketch edges, this member is used to quick lookup what sketch edge the
		/// section edge belongs to.
		/// </summary>
		[field: PersistedField(4)]
		public IwDictionary<Polygon.IwPolyEdge, IwSketchEdge> SectionToSketchEdgeMap { get; set; }
		/// <summary>
		/// Sketch poly object
		/// </summary>
		[field: PersistedField(5)]
		public Polygon.IwPolyBrep SectionPoly { get; set; }
		/// <summary>
		/// Returns true if the sketch has been placed on the riage and false otherwise
		/// </summary>
		[field: PersistedField(6)]
		public bool Is3DSketch { get; set; }

		/// <summary>
		/// Boolean flag to determine whether to show section edges on the sketch UI
		/// </summary>
		[field: PersistedField(7)]
		public bool SuppressSectionEdges { get; set; }

		/// <summary>
		/// Boolean flag to determine whether to show section vertices on the sketch UI
		/// </summary>
		[field: PersistedField(8)]
		public bool SuppressSectionVertices { get; set; } = true;
		/// <summary>
		/// Boolean flag to determine whether to draw fillets or not
		/// </summary>
		[field: PersistedField(9)]
		public bool SuppressFillets { get; set; }
		/// <summary>
		/// Boolean flag to determine whether to draw trimming or not
		/// </summary>
		[field: PersistedField(10)]
		public bool SuppressTrimming { get; set; }
		/// <summary>
		/// Boolean flag to determine whether to draw mirrors or not
		/// </summary>
		[field: PersistedField(11)]
		public bool SuppressMirrors { get; set; }

		/// <summary>
		/// Boolean flag to determine whether geometry is actively being draw or not
		/// </summary>
		[field: NonSerialized]
		public bool ImportingGeometry { get; set; }

		/// <summary>
		/// Boolean flag to determine whether to process multi-face sketch output or not
		/// </summary>
		[field: PersistedField(12)]
		public bool MultiFaceMode { get; set; }

		/// <summary>
		/// Boolean flag to determine whether to snap UI points to curves or not
		/// </summary>
		[field: PersistedField(13)]
		public bool SnapToCurves { get; set; }
		/// <summary>
		/// Distance for the UI to snap to curves based on a percent of the distance of sketch points off a curve, as a percent of the maximum extent of the
		/// sketch bounding box.
		/// </summary>
		[field: PersistedField(14)]
		public double SnapPercent { get; set; }
		/// <summary>
		/// For 2D sketches this is the sketch Z offset from the sketch plane
		/// </summary>
		[field: PersistedField(15)]
		public double ZOffset { get; set; }

		/// <summary>
		/// Sketch event notification object
		/// </summary>
		[field: PersistedField(16)]
		public IwSketchNotify SketchNotify { get; set; }
		/// <summary>
		/// Sketch bounding box
		/// </summary>
		[field: PersistedField(17)]
		public IwExtent3d BoundingBox { get; set; }
		/// <summary>
		/// Object defining where the sketch plane is located 
		/// </summary>
		[field: PersistedField(18)]
		public IwAxis2Placement SketchPlane { get; set; }
		/// <summary>
		/// GUID based hash table of sketch vertices
		/// </summary>
		[field: PersistedField(25)]
		public IwUniqueGuidMapper<IwSketchVertex> VertexGuidMapper { get; set; }
		/// <summary>
		/// GUID based hash table of sketch edges
		/// </summary>
		[field: PersistedField(26)]
		public IwUniqueGuidMapper<IwSketchEdge> EdgeGuidMapper { get; set; }
		/// <summary>
		/// GUID based hash table of sketch faces
		/// </summary>
		[field: PersistedField(27)]
		public IwUniqueGuidMapper<IwSketchFace> FaceGuidMapper { get; set; }
		/// <summary>
		/// GUID based hash table of sketch constraints
		/// </summary>
		[field: PersistedField(28)]
		public IwUniqueGuidMapper<IwSketchConstraint> ConstraintGuidMapper { get; set; }
		/// <summary>
		/// GUID based hash table of sketch dimensions
		/// </summary>
		[field: PersistedField(29)]
		public IwUniqueGuidMapper<IwSketchDimension> DimensionGuidMapper { get; set; }
		/// <summary>
		/// GUID based hash table of sketch primitives
		/// </summary>
		[field: PersistedField(30)]
		public IwUniqueGuidMapper<IwSketchPrimitive> PrimitiveGuidMapper { get; set; }

		public IwSketch()
		{
			InitData();
		}

		private void InitData()
		{
			ZOffset = 0;
			SnapToCurves = false;
			SketchNotify = null;
			SnapPercent = 3.0;
			
			// Each entity list gets its own head node owned by this sketch.
			m_sketchVertexListHead = new IwTopology();
			m_sketchVertexListHead.ListOwner = this;
			m_sketchEdgeListHead = new IwTopology();
			m_sketchEdgeListHead.ListOwner = this;
			m_sketchFaceListHead = new IwTopology();
			m_sketchFaceListHead.ListOwner = this;
			m_sketchConstraintListHead = new IwTopology();
			m_sketchConstraintListHead.ListOwner = this;
			m_sketchDimensionListHead = new IwTopology();
			m_sketchDimensionListHead.ListOwner = this;
			m_sketchPrimitiveListHead = new IwTopology();
			m_sketchPrimitiveListHead.ListOwner = this;

			// The default box is a unit cube from (0,0,0) to (1,1,1), so extent-based values such
			// as SnapPercent have a non-zero scale before any geometry exists.
			IwExtent3d boundingBox = new IwExtent3d();
			boundingBox.Init();
			boundingBox.AddPoint3d(new IwVector3d(0, 0, 0));
			boundingBox.AddPoint3d(new IwVector3d(1, 1, 1));
			BoundingBox = boundingBox;

			EquationTable = new IwEquationTable(null);
			
			IDMappersGenerateUniqueIDs();
		}

		/// <summary>
		/// Changes the GUID of a sketch2 edge.
		/// </summary>
		public void ChangeEdgeGuid(IwSketchEdge edge, Guid newGuid)
		{
			// The edge is removed under its old GUID before the change and added back under the
			// new one. Otherwise the mapper would keep a stale key.
			EdgeGuidMapper.RemoveObject(edge);
			edge.UniqueGUID = newGuid;
			EdgeGuidMapper.AddObject(edge); 
		}

		/// <summary>
		/// Changes the GUID of a sketch2 edge. Same as above, but far faster, used for changing guids to previously defined guids.
		/// </summary>
		public void ChangeEdgeGuidFast(IwSketchEdge edge, Guid newGuid)
		{
			// The mapper is not updated here. Callers must ensure the mapper is consistent with
			// the new GUID.
			edge.UniqueGUID = newGuid;
		}

		/// <summary>
		/// Changes the GUID of a sketch2 vertex.
		/// </summary>
		public void ChangeVertexGuid(IwSketchVertex vert, Guid newGuid)
		{
			VertexGuidMapper.RemoveObject(vert);
			vert.UniqueGUID = newGuid;
			VertexGuidMapper.AddObject(vert);
		}

		/// <summary>
		/// Changes the GUID of a sketch2 vertex.  Same as above, but far faster, used for changing guids to previously defined guids.
		/// </summary>
		public void ChangeVertexGuidFast(IwSketchVertex vert, Guid newGuid)
		{
			vert.UniqueGUID = newGuid;
		}

		/// <summary>
		/// Finds the end vertex pair of drawn vertices between two edges whose point differences are the smallest.
		/// </summary>
		/// <param name="edge1">First edge that the points belong to.</param>
		/// <param name="edge2">Second edge that the points belong to.</param>
		/// <param name="vert1">Reference to the first endpoint found for edge1.</param>
		/// <param name="vert2">Reference to the first endpoint found for edge2.</param>
		public void FindClosestTwoEndVertices(IwSketchEdge edge1, IwSketchEdge edge2, out IwSketchVertex vert1, out IwSketchVertex vert2)
		{
			double distanceStartStart = edge1.StartPoint.DistanceBetween(edge2.StartPoint);
			double distanceStartEnd = edge1.StartPoint.DistanceBetween(edge2.EndPoint);
			double distanceEndStart = edge1.EndPoint.DistanceBetween(edge2.StartPoint);
			double distanceEndEnd = edge1.EndPoint.DistanceBetween(edge2.EndPoint);

			// Strict comparisons mean ties fall through to later branches, so equal distances
			// prefer the end-end pair.
			if ((distanceStartStart < distanceStartEnd) && (distanceStartStart < distanceEndStart) && (distanceStartStart < distanceEndEnd))
			{
				vert1 = edge1.StartVertex;
				vert2 = edge2.StartVertex;
			}
			else if ((distanceStartEnd < distanceEndStart) && (distanceStartEnd < distanceEndEnd))
			{
				vert1 = edge1.StartVertex;
				vert2 = edge2.EndVertex;
			}
			else if (distanceEndStart < distanceEndEnd)
			{
				vert1 = edge1.EndVertex;
				vert2 = edge2.StartVertex;
			}
			else
			{
				vert1 = edge1.EndVertex;
				vert2 = edge2.EndVertex;
			}
		}

		/// <summary>
		/// Intersects and extends two offset edges.  Stores the result in the passed edges.
		/// </summary>
		/// <param name="prev">Lower sequence number offset edge(will have its offset points modified to reflect new location of point of intersection).</param>
		/// <param name="next">Higher sequence number offset edge(will have its offset points modified to reflect new location of point of intersection).</param>
		/// <param name="sectionEdgesInGap">Section edges to be removed from polygon after extension</param>
		/// <param name="success">Boolean flag that determines if the extension and intersection was a success. </param>
		/// <param name="extendedVertex">Vertex to be manipulated by constraint code to make the visible edge correspond to the intersected and extended section edge.</param>
		public void ExtendAndIntersectEdges(IwSketchEdge prev, IwSketchEdge next, IwTArray<Polygon.IwPolyEdge> sectionEdgesInGap, out bool success, out IwSketchVertex extendedVertex)
		{
			success = false;
			extendedVertex = null;
			IwSketchVertex vert1 = null;
			IwSketchVertex vert2 = null;
			IwVector3d newLocation = IwVector3d.Zero;

			if ((prev.IsArc) && (next.IsArc))
			{
				IwSketchArcEdge prevArc = prev as IwSketchArcEdge;
				IwSketchArcEdge nextArc = next as IwSketchArcEdge;
				IwVector3d prevCenter = prevArc.CenterOfCircleOrArc;
				IwVector3d nextCenter = nextArc.CenterOfCircleOrArc;
				double prevRadius = prevArc.Radius;
				double nextRadius = nextArc.Radius;
				IwVector3d[] icPointsCC = new IwVector3d[4];
				int icNoSol;
				// The circles are intersected in the XY plane using UnitZ, so this assumes planar
				// sketch coordinates.
				IwGeometryUtilities.CircleCoPlanarCircleIntersect(IwVector3d.UnitZ, prevCenter, prevRadius, nextCenter, nextRadius, 1e-06,
					out icNoSol, icPointsCC);

				FindClosestTwoEndVertices(prevArc, nextArc, out vert1, out vert2);

				// Only free endpoints, those with exactly one edge, may be moved and merged. A
				// vertex shared with another edge would drag that edge along.
				if ((vert1.Edges.Size != 1) || (vert2.Edges.Size != 1))
				{
					success = false;
					return;
				}

				// Sentinel value. If it is unchanged after the loop, no intersection was found.
				double smallestDistance = 1.7976931348623158e+307;
				IwVector3d newLoc = IwVector3d.Zero;
				// Among the candidate intersections, the one nearest the midpoint of the two free
				// endpoints is chosen. This selects the intersection on the side where the edges
				// nearly meet.
				IwVector3d desiredLoc = (vert1.Point + vert2.Point) / 2.0;

				for (int i = 0; i < icNoSol; i++)
				{
					double dist = icPointsCC[i].DistanceBetween(desiredLoc);
					if (dist < smallestDistance)
					{
						smallestDistance = dist;
						newLoc = icPointsCC[i];
					}
				}

				if (smallestDistance == 1.7976931348623158e+307)
				{
					success = false;
					return;
				}

				newLocation = newLoc;

			}

			if (((prev.IsArc) && (next.IsLine)) || ((prev.IsLine) && (next.IsArc)))
			{
				IwSketchArcEdge arc = prev as IwSketchArcEdge;
				if (arc == null)
					arc = next as IwSketchArcEdge;

				IwSketchLineEdge line = prev as IwSketchLineEdge;
				if (line == null)
					line = next as IwSketchLineEdge;

				FindClosestTwoEndVertices(arc, line, out vert1, out vert2);

				if ((vert1.Edges.Size != 1) || (vert2.Edges.Size != 1))
				{
					success = false;
					return;
				}

				IwVector3d startPoint = line.StartPoint;
				IwVector3d lineDirection = line.EndPoint - line.StartPoint;

				IwVector3d arcCenter = arc.CenterOfCircleOrArc;
				double arcRadius = arc.Radius;

				IwAxis2Placement arcPlacement = new IwAxis2Placement(arcCenter, IwVector3d.UnitZ);

				double[] intersects = new double[4];
				int noIntersects;
				IwGeometryUtilities.LineCircleInterst(startPoint, lineDirection, arcPlacement, arcRadius, 1e-06, out noIntersects, intersects);

				double smallestDistance = 1.7976931348623158e+307;
				IwVector3d newLoc = IwVector3d.Zero;
				IwVector3d desiredLoc = (vert1.Point + vert2.Point) / 2.0;

				for (int i = 0; i < noIntersects; i++)
				{
					IwVector3d checkIntersection = startPoint + intersects[i] * lineDirection;
					double dist = checkIntersection.DistanceBetween(desiredLoc);
					if (dist < smallestDistance)
					{
						smallestDistance = dist;
						newLoc = checkIntersection;
					}
				}

				if (smallestDistance == 1.7976931348623158e+307)
				{
					success = false;
					return;
				}

				newLocation = newLoc;
			}

			if ((prev.IsLine) && (next.IsLine))
			{
				double lineParam1, lineParam2;
				// The next line is parameterised from its end toward its start. lineParam2 above 1
				// therefore lies beyond the start vertex, and below 0 beyond the end vertex.
				IwGeometryUtilities.LineLineClosestPoint(prev.StartPoint, (prev.EndPoint - prev.StartPoint), next.EndPoint, (next.StartPoint - next.EndPoint),
					out lineParam1, out lineParam2);

				newLocation = prev.StartPoint + (lineParam1 * (prev.EndPoint - prev.StartPoint));

				// Beyond the end of prev (t > 1) only the end vertex can move, and it must be
				// free, otherwise the join fails.
				if (lineParam1 > 1.0)
				{
					if (prev.EndVertex.Edges.Size == 1)
						vert1 = prev.EndVertex;
					else
					{
						success = false;
						return;
					}
				}
				else if (lineParam1 < 0.0)
				{
					if (prev.StartVertex.Edges.Size == 1)
						vert1 = prev.StartVertex;
					else
					{
						success = false;
						return;
					}
				}
				else if ((prev.StartVertex.Edges.Size == 1) && (prev.EndVertex.Edges.Size > 1))
					vert1 = prev.StartVertex;
				else if ((prev.EndVertex.Edges.Size == 1) && (prev.StartVertex.Edges.Size > 1))
					vert1 = prev.EndVertex;
				else if ((prev.StartVertex.Edges.Size == 1) && (prev.EndVertex.Edges.Size == 1))
				{
					// When both ends are free and the intersection lies inside the segment, the
					// nearer end is moved, with the midpoint 0.5 as the split.
					if (lineParam1 > 0.5)
						vert1 = prev.EndVertex;
					else
						vert1 = prev.StartVertex;
				}
				else
				{
					success = false;
					return;
				}

				if (lineParam2 > 1.0)
				{
					if (next.StartVertex.Edges.Size == 1)
						vert2 = next.StartVertex;
					else
					{
						success = false;
						return;
					}
				}
				else if (lineParam2 < 0.0)
				{
					if (next.EndVertex.Edges.Size == 1)
						vert2 = next.EndVertex;
					else
					{
						success = false;
						return;
					}
				}
				else if ((next.StartVertex.Edges.Size == 1) && (next.EndVertex.Edges.Size > 1))
					vert2 = next.StartVertex;
				else if ((next.EndVertex.Edges.Size == 1) && (next.StartVertex.Edges.Size > 1))
					vert2 = next.EndVertex;
				else if ((next.StartVertex.Edges.Size == 1) && (next.EndVertex.Edges.Size == 1))
				{
					if (lineParam2 > 0.5)
						vert2 = next.StartVertex;
					else
						vert2 = next.EndVertex;
				}
				else
				{
					success = false;
					return;
				}

				if ((vert1 == null) || (vert2 == null))
				{
					success = false;
					return;
				}

				// Both edges resolving to one vertex would merge the vertex with itself.
				if (vert1 == vert2)
				{
					success = false;
					return;
				}
			}


			// Moving vert1 before merging means the surviving vertex already sits at the
			// intersection when vert2 is folded into it.
			vert1.Point = newLocation;
			ReplaceSketchVertex(vert1, vert2);
			extendedVertex = vert1;
			success = true;

			if (sectionEdgesInGap != null)
			{
				// The gap section edges and their radials are hidden and credited to prev, so the
				// extended edge owns the section it now covers.
				IwTArray<int> sectionEdgesToKeep = prev.GetSectionEdgeIds();

				foreach (var sectionEdge in sectionEdgesInGap)
				{
					sectionEdge.IsVisible = false;
					sectionEdgesToKeep.Add(sectionEdge.UniqueId);
					Polygon.IwPolyEdge radial = sectionEdge.Radial;
					if (radial != null)
					{
						radial.IsVisible = false;
						sectionEdgesToKeep.Add(radial.UniqueId);
					}
				}

				prev.SetSectionEdgeIds(sectionEdgesToKeep);
			}
		}

		/// <summary>
		/// Gets the previous section edge based on PtoP connectivity whose visiblity flag has not been toggled off.  If the previous section edge
		/// visibility is off, the passed boolean will determine whether to skip to previous edge or return null.
		/// </summary>
		/// <param name="edge">Edge whose previous section edge is to be determined</param>
		/// <param name="skipVisibilityTest">Boolean that determines whether to skip to previous edge if visibility of the edge's previous edge is turned off or return null.</param>
		public Polygon.IwPolyEdge GetPreviousSectionEdge(Polygon.IwPolyEdge edge, bool skipVisibilityTest = false)
		{
			var startVertex = edge.StartVertex;
			IwTArray<Polygon.IwPolyEdge> startingPolyEdges = new IwTArray<Polygon.IwPolyEdge>();
			startVertex.GetStartingPolyEdges(startingPolyEdges);
			foreach (var polyEdge in startingPolyEdges)
			{
				// Skips the edge itself and its radial twin. The edge returned is the radial of an
				// edge starting at this vertex, and that radial ends at the vertex, so it is the
				// predecessor.
				if ((polyEdge != edge) && (polyEdge.Radial != edge))
				{
					if ((skipVisibilityTest) || (polyEdge.IsVisible))
						return polyEdge.Radial;
				}
			}
			return null;
		}

		/// <summary>
		/// Gets the next PtoP connected section edge whose visiblity flag has not been toggled off.  If the next section edge
		/// visibility is off, the passed boolean will determine whether to skip to next edge or return null.
		/// </summary>
		/// <param name="edge">Edge whose next section edge is to be determined</param>
		/// <param name="skipVisibilityTest">Boolean that determines whether to skip to next edge if visibility of the edge's next edge is turned off or return null.</param>
		public Polygon.IwPolyEdge GetNextSectionEdge(Polygon.IwPolyEdge edge, bool skipVisibilityTest = false)
		{
			var endVertex = edge.EndVertex;
			IwTArray<Polygon.IwPolyEdge> startingPolyEdges = new IwTArray<Polygon.IwPolyEdge>();
			endVertex.GetStartingPolyEdges(startingPolyEdges);
			foreach (var polyEdge in startingPolyEdges)
			{
				// Any edge leaving the end vertex other than this edge's radial twin is taken as
				// the successor. Only the first match is used.
				if (polyEdge != edge.Radial)
				{
					if ((skipVisibilityTest) || (polyEdge.IsVisible))
						return polyEdge;
				}
			}
			return null;
		}

		/// <summary>
		/// Sets up a mapper from the section edges to the sketch edges (for non-math elements).
		/// </summary>
		public void SetupSectionToSketchEdgeMap()
		{
			SectionToSketchEdgeMap = new IwDictionary<Polygon.IwPolyEdge, IwSketchEdge>();

			// Each section edge and its radial twin map to the owning sketch edge. A section id
			// claimed by two sketch edges makes Add fail on the duplicate key, assuming
			// IwDictionary.Add rejects duplicates as Dictionary does.
			foreach (IwSketchEdge edge in GetEdges())
			{
				IwTArray<int> sectionEdgeIds = edge.GetSectionEdgeIds();
				if (sectionEdgeIds != null)
				{
					HashSet<Polygon.IwPolyEdge> mappedForEdge = new HashSet<Polygon.IwPolyEdge>();
					foreach (int sectionEdgeId in sectionEdgeIds)
					{
						Polygon.IwPolyEdge sectionEdge = SectionPoly.IDMappersGetPolyEdge(sectionEdgeId);
						if (mappedForEdge.Add(sectionEdge))
							SectionToSketchEdgeMap.Add(sectionEdge, edge);
						Polygon.IwPolyEdge radial = sectionEdge.Radial;
						if ((radial != null) && mappedForEdge.Add(radial))
							SectionToSketchEdgeMap.Add(radial, edge);
					}
				}
			}
		}

		/// <summary>
		/// Removes the section edge mapper that is set up by SetupSectionToSketchEdgeMap.
		/// </summary>
		public void RemoveSectionToSketchEdgeMap()
		{
			SectionToSketchEdgeMap = null;
		}

		/// <summary>
		/// Goes along the polygon, starting with the sketch edge that is passed (via its section edge) and returns all section edges supposed to be part of
		/// one long section line.  Edges that are in the optional sketchedges parameter are N O T part of the lower section i.e. usedEdges are edges
		/// already been determined to be part of a longer section line.
		/// </summary>
		/// <param name="startEdge">Edge along ptop connectivity for section line arrangement.</param>
		/// <param name="maxDistanceTolerance">Line edges must lie along the section line and arc section edges deviation from section line must be less than the maxDistanceTolerance parameter.</param>
		/// <param name="optUsedEdges">When including edges as part of the longer section line, this hash set will be checked from already added edges.  Edges already within
		/// this hash set, will not be added to the section line.</param>
		/// <param name="deviation">Distance from the start edge to the farthest section line edge (endpoint) being included in the set of section edges to be returned.</param>
		public IwTArray<Polygon.IwPolyEdge> FindSectionLineOfEdge(Polygon.IwPolyEdge startEdge, double maxDistanceTolerance, HashSet<Polygon.IwPolyEdge> optUsedEdges, out double deviation)
		{
			deviation = 0;
			IwTArray<Polygon.IwPolyEdge> sectionEdgesInLine = new IwTArray<Polygon.IwPolyEdge>();
			// An edge that already belongs to another section line gives an empty result, with
			// deviation left at 0.
			if ((optUsedEdges != null) && (optUsedEdges.Contains(startEdge)))
			{
				return sectionEdgesInLine;
			}
			sectionEdgesInLine.Add(startEdge);
			HashSet<Polygon.IwPolyEdge> collectedEdges = new HashSet<Polygon.IwPolyEdge>();
			collectedEdges.Add(startEdge);

			IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
			IwTArray<IwVector3d> bestFitPts = new IwTArray<IwVector3d>();
			points.Add(startEdge.StartPoint);
			points.Add(startEdge.EndPoint);

			bool prevFinished = false;
			bool nextFinished = false;
			IwVector3d direction = IwVector3d.Zero;
			IwVector3d normal = IwVector3d.Zero;

			do
			{
				// The point list is rebuilt each pass from the first start point and every end
				// point. Each polygon vertex of the run appears once, provided the edges chain
				// end-to-start.
				points.ReSet();
				points.Add(sectionEdgesInLine.FirstElement.StartPoint);
				foreach (var polyEdge in sectionEdgesInLine)
				{
					points.Add(polyEdge.EndPoint);
				}

				bestFitPts.ReSet();
				// Below 10 points every point is fitted, because trimming a quarter would leave
				// too few to define a line.
				if (points.Size < 10)
				{
					bestFitPts.Append(points);
				}
				else
				{
					// With 10 or more points, a quarter is dropped from each end before fitting,
					// so the fit follows the middle of the run. For example, 12 points give
					// removed = 3, and indices 3..8 are fitted.
					int removed = (int)(points.Size * 0.25);
					for (int i = removed; i < points.Size - removed; ++i)
					{
						bestFitPts.Add(points[i]);
					}
				}

				if (IwGeometryUtilities.BestFitLine(bestFitPts, out direction, out normal))
				{
					// A failed fit stops growth only once the point set is large. With small sets
					// the loop keeps going and uses the direction and normal from the previous
					// pass.
					if (bestFitPts.Size > 10)
						break;
				}

				// The run grows by at most one edge at each end per pass, and the line is fitted
				// again before the next pass. A new edge is accepted against the fit that existed
				// before it was added.
				if (!prevFinished)
				{
					var prevEdge = sectionEdgesInLine.FirstElement;
					var newEdgeContinued = GetPreviousSectionEdge(prevEdge);
					if (newEdgeContinued == null)
						prevFinished = true;
					else if ((optUsedEdges != null) && (optUsedEdges.Contains(newEdgeContinued)))
						prevFinished = true;
					else if (collectedEdges.Contains(newEdgeContinued))
						prevFinished = true;
					else
					{
						double dist;
						// LinePointDistance is called with normal as the point on the line and
						// direction as its direction. The later LineClosestPoint calls rebuild the
						// closest point the same way, as bestFitNorm + t * bestFitDir.
						IwGeometryUtilities.LinePointDistance(normal, direction, newEdgeContinued.StartPoint, out dist);
						if (dist > maxDistanceTolerance)
							prevFinished = true;
						else
						{
							sectionEdgesInLine.InsertAt(0, newEdgeContinued);
							collectedEdges.Add(newEdgeContinued);
						}
					}
				}

				if (!nextFinished)
				{

					var prevEdge = sectionEdgesInLine.LastElement;
					var newEdgeContinued = GetNextSectionEdge(prevEdge);
					if (newEdgeContinued == null)
						nextFinished = true;
					else if ((optUsedEdges != null) && (optUsedEdges.Contains(newEdgeContinued)))
						nextFinished = true;
					else if (collectedEdges.Contains(newEdgeContinued))
						nextFinished = true;
					else
					{
						double dist;
						IwGeometryUtilities.LinePointDistance(normal, direction, newEdgeContinued.EndPoint, out dist);
						if (dist > maxDistanceTolerance)
							nextFinished = true;
						else
						{
							sectionEdgesInLine.Add(newEdgeContinued);
							collectedEdges.Add(newEdgeContinued);
						}
					}
				}

			} while (!(prevFinished && nextFinished));


			// Trimming is limited to a third of the collected edges from each end. For example, 9
			// edges give removeCount 3, so at most 3 edges can go from the head and 3 from the
			// tail.
			int removeCount = sectionEdgesInLine.Size / 3;
			IwVector3d bestFitDir = direction;
			IwVector3d bestFitNorm = normal;
			if (bestFitPts.Size > 10)
			{
				IwVector3d fitDir, fitNorm;
				if (!IwGeometryUtilities.BestFitLine(bestFitPts, out fitDir, out fitNorm))
				{
					bestFitDir = fitDir;
					bestFitNorm = fitNorm;
				}
			}
			int firstToRemove = 0;
			int tryExtend = 0;
			IwVector3d refDir1 = IwVector3d.Zero;
			for (int i = 0; i < removeCount; ++i)
			{
				// firstToRemove is set before any break test. A break therefore keeps edge i, and
				// only edges 0..i-1 are removed.
				firstToRemove = i;
				IwVector3d startPoint;
				IwVector3d endPoint;
				var sketchEdgeToSearch = sectionEdgesInLine[i];
				startPoint = sketchEdgeToSearch.StartPoint;
				endPoint = sketchEdgeToSearch.EndPoint;
				double distHead, distTail;
				IwGeometryUtilities.LinePointDistance(bestFitNorm, bestFitDir, startPoint, out distHead);
				IwGeometryUtilities.LinePointDistance(bestFitNorm, bestFitDir, endPoint, out distTail);
				// The head already lies within a twentieth of the tolerance of the fitted line, so
				// no earlier edge is trimmed and trimming stops here.
				if (distHead < maxDistanceTolerance / 20.0)
				{
					break; // gone far enough
				}
				double edgeLength = startPoint.DistanceBetween(endPoint);
				// An edge is a trim candidate when it approaches the line toward its tail or its
				// head is off by more than a fifth of the tolerance.
				if ((distHead > distTail) || (distHead > maxDistanceTolerance / 5.0))
				{
					double diff = System.Math.Abs(distTail - distHead);
					if (distTail < maxDistanceTolerance / 5.0)
					{
						// This counts edges that run nearly parallel to the line, or move away
						// from it, near the fit. After three of these the head trim stops, which
						// limits how far the trim can eat into an arc that blends into the line.
						if ((diff < edgeLength / 20) || (distTail > distHead))
						{
							tryExtend++;
							if (tryExtend >= 3)
							{
								break;
							}
						}
					}
					double lineParamHead;
					IwGeometryUtilities.LineClosestPoint(bestFitNorm, bestFitDir, startPoint, out lineParamHead);
					IwVector3d closestPointHead = bestFitNorm + (lineParamHead * bestFitDir);
					IwVector3d fromLineHead = startPoint - closestPointHead;

					double lineParamTail;
					IwGeometryUtilities.LineClosestPoint(bestFitNorm, bestFitDir, endPoint, out lineParamTail);
					IwVector3d closestPointTail = bestFitNorm + (lineParamTail * bestFitDir);
					IwVector3d fromLineTail = endPoint - closestPointTail;

					// If head and tail lie on opposite sides of the line, or the head lies on the
					// other side from the first trimmed edge, the run has crossed the line.
					// Trimming stops there so that edges on the far side are kept.
					if ((fromLineHead.Dot(fromLineTail) < 0) || (fromLineHead.Dot(refDir1) < 0))
						break; // direction changed back on self

					if (i + 1 < sectionEdgesInLine.Size)
					{
						var tempPoly = sectionEdgesInLine[i + 1];
						// Consecutive edges within half a degree of each other are treated as part
						// of a straight stretch, so trimming stops before it.
						if (sketchEdgeToSearch.CCWVector.AngleBetweenInDegrees(tempPoly.CCWVector) < 0.5)
							break; // two parallel edges
					}

					if (i == 0)
						refDir1 = fromLineHead;
				}
			}

			// The head is removed only after the loop, so the indices used inside the loop stay
			// fixed while it runs.
			if (firstToRemove > 0)
			{
				sectionEdgesInLine.RemoveAt(0, firstToRemove);
			}

			IwVector3d refDir2 = IwVector3d.Zero;
			int lastIndex = sectionEdgesInLine.Size;
			tryExtend = 0;
			for (int i = 0; i < removeCount; ++i)
			{
				// The tail pass mirrors the head pass but uses the tail point. It also has a
				// looser parallel test, edgeLength / 10 where the head pass uses / 20.
				int rev = sectionEdgesInLine.Size - i - 1;
				// lastIndex is the count to keep if the loop breaks at this edge, so the edge
				// being tested stays in the list. If no break happens, the loop ends with
				// lastIndex pointing past the last candidate checked, so that edge is removed as
				// well.
				lastIndex = sectionEdgesInLine.Size - i;
				IwVector3d startPoint;
				IwVector3d endPoint;
				var sketchEdgeToSearch = sectionEdgesInLine[rev];
				startPoint = sketchEdgeToSearch.StartPoint;
				endPoint = sketchEdgeToSearch.EndPoint;
				double edgeLength = startPoint.DistanceBetween(endPoint);
				double distHead, distTail;
				IwGeometryUtilities.LinePointDistance(bestFitNorm, bestFitDir, startPoint, out distHead);
				IwGeometryUtilities.LinePointDistance(bestFitNorm, bestFitDir, endPoint, out distTail);
				if (distTail < maxDistanceTolerance / 20.0)
				{
					break; // gone far enough
				}
				if ((distTail > distHead) || (distTail > maxDistanceTolerance / 5.0))
				{
					double diff = System.Math.Abs(distTail - distHead);
					if (distHead < maxDistanceTolerance / 5.0)
					{
						if ((diff < edgeLength / 10) || (distHead > distTail))
						{
							tryExtend++;
							if (tryExtend >= 3)
							{
								break;
							}
						}
					}
					double lineParamHead;
					IwGeometryUtilities.LineClosestPoint(bestFitNorm, bestFitDir, startPoint, out lineParamHead);
					IwVector3d closestPointHead = bestFitNorm + (lineParamHead * bestFitDir);
					IwVector3d fromLineHead = startPoint - closestPointHead;

					double lineParamTail;
					IwGeometryUtilities.LineClosestPoint(bestFitNorm, bestFitDir, endPoint, out lineParamTail);
					IwVector3d closestPointTail = bestFitNorm + (lineParamTail * bestFitDir);
					IwVector3d fromLineTail = endPoint - closestPointTail;

					if ((fromLineHead.Dot(fromLineTail) < 0) || (fromLineHead.Dot(refDir2) < 0))
						break; // direction changed back on self

					// The test uses rev - 1 > 0, so the neighbour at index 0 is never compared.
					if (rev - 1 > 0)
					{
						var lastEdge = sectionEdgesInLine[rev - 1];
						if (lastEdge.CCWVector.AngleBetweenInDegrees(sketchEdgeToSearch.CCWVector) < 0.5)
							break; // two parallel edges
					}

					if (i == 0)
						refDir2 = fromLineTail;
				}
			}
			if (lastIndex < sectionEdgesInLine.Size)
			{
				sectionEdgesInLine.SetSize(lastIndex);
			}
			double deviationCheck;
			// Deviation is the largest distance from the fitted line over every vertex of the kept
			// run, starting with the first start point and then each end point.
			IwGeometryUtilities.LinePointDistance(bestFitNorm, bestFitDir, sectionEdgesInLine.FirstElement.StartPoint, out deviationCheck);
			foreach (var polyEdge in sectionEdgesInLine)
			{
				double thisDist;
				IwGeometryUtilities.LinePointDistance(bestFitNorm, bestFitDir, polyEdge.EndPoint, out thisDist);
				deviationCheck = System.Math.Max(thisDist, deviationCheck);
			}

			deviation = deviationCheck;

			return sectionEdgesInLine;
		}
	}
}
