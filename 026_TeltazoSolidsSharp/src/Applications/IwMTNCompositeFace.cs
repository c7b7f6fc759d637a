/*
 * Groups a set of mesh polygon faces into one composite region of a mesh-to-NURBS conversion and
 * turns that region into a B-rep face. Faces join through AddFacesToComposite, which keeps
 * MeshToNurbs.FaceToCompositeMap pointing each face at no more than one composite.
 * RebuildCompositeEdges traces the region's border poly edges into composite edges, and
 * SortCompositeEdgesIntoLoops orders them head to tail into loops. BuildSurface picks a
 * construction by ShapeType: a fitted plane, a ruled surface, a two-rail sweep, a Hermite grid
 * over shape and rail curves traced through the mesh, or a surface fitted over a projection
 * surface. When a path fails it changes ShapeType and recurses. BuildFace trims the surface with
 * the composite edges' curves and links the new B-rep edges back to the mesh, while the quality
 * values computed here feed the comparers that sort arrays of composites.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Applications {
	/// <summary>
	/// The persisted members carry field numbers 1 to 31, each used by exactly one member, spread
	/// over the property and field regions below.
	/// </summary>
	[PersistedContract("psiw.solidsharp.applications.iwmtncompositeface", 1)]
	[Serializable]
	internal class IwMTNCompositeFace : IwAttribute {
		#region constants
		/// <summary>
		/// Attribute type identifier handed to the IwAttribute base constructor.
		/// </summary>
		internal const int IW_AI_MTN_COMPOSITE_FACE = 10001;
		#endregion constants

		#region attributes
		/// <summary>
		/// Back-reference to the converter that holds FaceToCompositeMap, the mesh, tolerances and
		/// mode flags; almost every method reads it, and within this class only the constructor
		/// assigns it.
		/// </summary>
		[field: PersistedField(2)]
		internal IwMeshToNurbs MeshToNurbs { get; set; }
		#endregion attributes

		#region fields
		/// <summary>
		/// These maps and the box are filled by AddFacesToNormalMaps and reset by
		/// RebuildNormalMaps: face normals go to faceNormalMap, non-zero vertex normals to
		/// surfaceNormalMap, and edge start points to boundingBox.
		/// </summary>
		[PersistedField(3)]
		internal IwPolarBox faceNormalMap;
		[PersistedField(4)]
		internal IwPolarBox surfaceNormalMap;
		[PersistedField(5)]
		internal IwExtent3d boundingBox;
		#endregion fields

		#region state variables
		/// <summary>
		/// Backing field for ShapeType; BuildSurface reads it to choose a construction and rewrites
		/// it when a path fails.
		/// </summary>
		[PersistedField(6)]
		IwMTNFaceShapeType shapeType;
		#endregion state variables

		#region properties
		internal IwMTNFaceShapeType ShapeType {
			get => shapeType;
			// The setter only acts on a real change, and every switch to Unknown is reported
			// through IwAssert.Message before the value is stored; BuildSurface and
			// RebuildNormalMaps both use Unknown as their fallback.
			set {
				if (shapeType != value) {
					if (value == IwMTNFaceShapeType.Unknown) {
						IwAssert.Message("Change Surface to Unknown");
					}

					shapeType = value;
				}
			}
		}
		[field: PersistedField(7)]
		internal int UserIndex { get; set; }
		[field: PersistedField(8)]
		internal bool Frozen { get; set; }
		/// <summary>
		/// AspectRatio, Squareness and Area are written by ComputeQualityValues and stay 0 unless
		/// the composite is a single quad face; ComputeTotalQuality reads them from neighbouring
		/// composites, and the area comparer reads Area.
		/// </summary>
		[field: PersistedField(9)]
		internal double AspectRatio { get; set; }
		[field: PersistedField(10)]
		internal double Squareness { get; set; }
		[field: PersistedField(11)]
		internal double Area { get; set; }
		/// <summary>
		/// Written by ComputeTotalQuality; SortByQualityAscendingHelper puts higher values first.
		/// </summary>
		[field: PersistedField(12)]
		internal double TotalQuality { get; set; }
		/// <summary>
		/// Graded by ComputeQualityValues in steps of 0.25, from 0 to 1.
		/// </summary>
		[field: PersistedField(13)]
		internal double FilletQualityValue { get; set; }
		/// <summary>
		/// GetAdjacentSingularCompositeFaceedges only accepts neighbours whose FilletType equals
		/// this one.
		/// </summary>
		[field: PersistedField(14)]
		internal IwMTNQuadFilletType FilletType { get; set; }
		/// <summary>
		/// When set, BuildSurface rebuilds the projection surface around refProjectPlaneVec, passes
		/// PointSurface to CreateFittedSurfaceFromFaceGroup, and then disposes and clears it.
		/// AverageCurvatureVectorFromCornerPoints samples it.
		/// </summary>
		[field: PersistedField(15)]
		internal IwSurface PointSurface { get; set; }
		/// <summary>
		/// Measured by ComputeSurfaceAccuracyFromOriginalFaces and
		/// ComputeVertexCurvatureInformation; this class does not assign it.
		/// </summary>
		[field: PersistedField(16)]
		internal IwSurface Surface { get; set; }
		[field: PersistedField(17)]
		internal IwSurface UnderlyingPreciseSurface { get; set; }
		[field: PersistedField(18)]
		internal IwVector3d FaceCentroid { get; set; }
		/// <summary>
		/// Built lazily by BuildProjectionSurface, which disposes and replaces it only when forced.
		/// </summary>
		[field: PersistedField(19)]
		internal IwSurface ProjectionSurface { get; set; }
		/// <summary>
		/// BuildSurface clears this flag on entry and sets it on the ruled, sweep and Hermite
		/// paths. BuildFace then makes the face over the surface's whole natural domain instead of
		/// trimming it.
		/// </summary>
		[field: PersistedField(20)]
		internal bool ShouldBuildNaturally { get; set; }
		[field: PersistedField(21)]
		internal double SurfaceQuality { get; set; }
		/// <summary>
		/// Copied from the out flag of CreateFittedSurfaceFromFaceGroup.
		/// </summary>
		[field: PersistedField(22)]
		internal bool SelfIntersectSurface { get; set; }
		[field: PersistedField(23)]
		internal bool SkipQuadTesting { get; set; }
		[field: PersistedField(24)]
		internal bool BuildingSurfaceLock { get; set; }
		[field: PersistedField(25)]
		internal bool BuildingSurfaceCompleted { get; set; }
		/// <summary>
		/// False after construction and passed on to CreateFittedSurfaceFromFaceGroup.
		/// </summary>
		[field: PersistedField(26)]
		internal bool ContainedHighValence { get; set; }
		[field: PersistedField(27)]
		internal IwVector3d clusterCenter { get; set; }
		[field: PersistedField(28)]
		internal IwVector3d clusterNormal { get; set; }
		/// <summary>
		/// Direction used when the projection surface is rebuilt for a PointSurface fit. A squared
		/// length under 1e-6 counts as unset, and AverageCurvatureVectorFromCornerPoints then fills
		/// it.
		/// </summary>
		[field: PersistedField(29)]
		internal IwVector3d refProjectPlaneVec { get; set; }

		internal IwTArray<IwMTNCompositeEdge> CompositeEdges {
			get => m_compositeEdges;
			// The more-than-four check runs only on assignment. AddCompositeEdge grows the
			// existing array in place through AddUnique, so an array of more than four edges can
			// exist, and RebuildCompositeEdges draws that case.
			set {
				m_compositeEdges = value;
				if (m_compositeEdges != null && m_compositeEdges.Size > 4) {
					IwAssert.Fails("MOre than 4 Composite edges");
				}
			}
		}
		#endregion properties

		#region fields
		/// <summary>
		/// Mesh faces owned by this composite; only AddFacesToComposite and
		/// ClearAllFacesOfComposite change it, keeping it in step with
		/// MeshToNurbs.FaceToCompositeMap.
		/// </summary>
		[PersistedField(1)]
		internal IwTArray<IwPolyFace> FacesOfComposite = new IwTArray<IwPolyFace>();

		/// <summary>
		/// Backing array of CompositeEdges; after SortCompositeEdgesIntoLoops it holds each loop's
		/// edges consecutively, head to tail.
		/// </summary>
		[PersistedField(30)]
		internal IwTArray<IwMTNCompositeEdge> m_compositeEdges;
		/// <summary>
		/// Number of composite edges in each loop, in the order of CompositeEdges; for example [4,
		/// 1] means edges 0 to 3 form the first loop and edge 4 the second.
		/// </summary>
		[PersistedField(31)]
		internal IwTArray<int> compositeEdgeLoops;
		#endregion fields

		#region constructors
		/// <summary>
		/// Starts with no faces and no composite edges; faces are attached afterwards through
		/// AddFacesToComposite.
		/// </summary>
		internal IwMTNCompositeFace(IwMeshToNurbs meshToNurbs)
			: base(IW_AI_MTN_COMPOSITE_FACE, IwAttributeBehaviorType.Copy) {
			ContainedHighValence = false;
			MeshToNurbs = meshToNurbs;
		}
		#endregion constructors

		#region functions
		/// <summary>
		/// Removes each owned face's entry from FaceToCompositeMap and then empties the face list.
		/// Used on disposal and before GrowSubDQuadsByFaceCollecting refills the composite.
		/// </summary>
		internal void ClearAllFacesOfComposite() {
			foreach (var origFace in FacesOfComposite) {
				if (MeshToNurbs.FaceToCompositeMap.ContainsKey(origFace)) {
					MeshToNurbs.FaceToCompositeMap.Remove(origFace);
				}
			}

			FacesOfComposite.ReSet();
		}
		/// <summary>
		/// Appends the faces, then moves each face's map entry here. A face already mapped to a
		/// composite is first taken out of that composite's FacesOfComposite, so each face ends up
		/// in one composite's list and the map points at this one.
		/// </summary>
		internal void AddFacesToComposite(IwTArray<IwPolyFace> faces) {
			FacesOfComposite.Append(faces);
			foreach (var origFace in faces) {
				if (MeshToNurbs.FaceToCompositeMap.ContainsKey(origFace)) {
					MeshToNurbs.FaceToCompositeMap[origFace].FacesOfComposite.RemoveElement(origFace);
					MeshToNurbs.FaceToCompositeMap.Remove(origFace);
				}
				MeshToNurbs.FaceToCompositeMap.Add(origFace, this);
			}
		}
		~IwMTNCompositeFace() {
		}
		/// <summary>
		/// Teardown path: the argument must be non-null, the faces are unregistered, every
		/// composite edge is disposed, and CompositeEdges becomes null, which the setter accepts.
		/// </summary>
		public override void Destruction(IwAObject objectToBeDeleted) {
			IwAssert.IsTrue(objectToBeDeleted != null);
			ClearAllFacesOfComposite();
			if (CompositeEdges != null) {
				foreach (var compositeEdge in CompositeEdges) {
					compositeEdge.Dispose();
				}
				CompositeEdges = null;
			}

		}
		/// <summary>
		/// Clears the output and copies CompositeEdges in stored order, which is the loop order
		/// that SortCompositeEdgesIntoLoops leaves. The output stays empty when there are no
		/// composite edges.
		/// </summary>
		internal void GetOrderdCompositeEdges(IwTArray<IwMTNCompositeEdge> orderedCompositeEdges, bool onlyGetOuterLoop = false) {
			orderedCompositeEdges.ReSet();
			if (CompositeEdges == null) {
				return;
			}

			orderedCompositeEdges.Append(CompositeEdges);
		}
		/// <summary>
		/// Forces a rebuild of the composite edges, then builds each edge's curve with
		/// BuildJustMyCurve(-1, true).
		/// </summary>
		internal void RebuildCompositeEdgesAndCurves(bool matchAdjacentFaces) {
			RebuildCompositeEdges(true, matchAdjacentFaces);
			if (CompositeEdges != null) {
				foreach (var compositeEdge in CompositeEdges) {
					compositeEdge.BuildJustMyCurve(-1, true);
				}
			}

		}
		internal void DrawSampleGrid(IwTArray<IwTArray<IwSurfacePointData>> grid) {
			foreach (var array in grid) {
				foreach (var iwSurfacePointData in array) {
					Gfx.ChangeCurrentColor();
					IwVector3d du = iwSurfacePointData.m_vDU;
					du /= 3.0;
					du.Draw(iwSurfacePointData.m_vP);
					du += iwSurfacePointData.m_vP;
					du.Draw();

					du = iwSurfacePointData.m_vDV;
					du /= 3.0;
					du.Draw(iwSurfacePointData.m_vP);
					du += iwSurfacePointData.m_vP;
				}
			}
		}
		/// <summary>
		/// Finds the edge that continues a mesh line past currentEdge's end vertex. It steps to the
		/// next edge of the same face, crosses to that edge's radial on the neighbouring face, and
		/// takes the radial's CCW successor. At a valence-4 vertex this lands on the edge straight
		/// across from currentEdge. Returns null at an open boundary, where there is no radial, or
		/// when the step leads back to currentEdge or its radial.
		/// </summary>
		internal static IwPolyEdge GetCCWConnectorOnCurve(IwPolyEdge currentEdge) {
			var ccwEdge = currentEdge.CCWPolyEdge.Radial;
			if (ccwEdge == null) {
				return null;
			}

			var ccwCCW = ccwEdge.CCWPolyEdge;
			if (ReferenceEquals(ccwCCW, currentEdge) || ReferenceEquals(ccwCCW, currentEdge.Radial)) {
				return null;
			}

			return ccwCCW;
		}
		/// <summary>
		/// Mirror of GetCCWConnectorOnCurve at currentEdge's start vertex, using CW steps; it also
		/// returns null when the crossed radial is a lamina edge.
		/// </summary>
		internal static IwPolyEdge GetCWConnectorOnCurve(IwPolyEdge currentEdge) {
			var cwEdge = currentEdge.CWPolyEdge.Radial;
			if (cwEdge == null || cwEdge.IsLamina()) {
				return null;
			}

			var cwCW = cwEdge.CWPolyEdge;
			if (ReferenceEquals(cwCW, currentEdge) || ReferenceEquals(cwCW, currentEdge.Radial)) {
				return null;
			}

			return cwCW;
		}
		/// <summary>
		/// Grows a chain of poly edges along one mesh line through edgeToStart. The forward pass
		/// appends through end vertices and the backward pass inserts at the front through start
		/// vertices, so the list stays ordered head to tail. Each pass stops at a valence-3 vertex
		/// that is not a T-vertex, at valence above 4, at a corner vertex, or when the connector is
		/// missing, unmarked or on the same face as the chain's end. Meeting edgeToStart again
		/// means the line is closed, and the method returns at once; with backwardTraverseOnly only
		/// the backward pass runs.
		/// </summary>
		internal void GetConnectedEdgeSet(IwPolyEdge edgeToStart, bool backwardTraverseOnly,
			HashSet<object> markedObjects, HashSet<IwPolyVertex> cornerVertices,
			IwTArray<IwPolyEdge> connectedEdgeList) {
			connectedEdgeList.ReSet();
			connectedEdgeList.Add(edgeToStart);
			// done is never set to true, so both passes end through break or return.
			var done = false;
			if (!backwardTraverseOnly) {
				while (!done) {
					var lastedgeOfCurve = connectedEdgeList.LastElement;
					if ((lastedgeOfCurve.EndVertex.Attr().valence == 3 && !lastedgeOfCurve.EndVertex.Attr().isTVertex)
						|| lastedgeOfCurve.EndVertex.Attr().valence > 4 ||
						cornerVertices.Contains(lastedgeOfCurve.EndVertex)) {
						break;
					}

					var cwEdge = GetCCWConnectorOnCurve(lastedgeOfCurve);
					// markedObjects holds the composite's faces, their edges and those edges'
					// radials, so an unmarked connector means the line has left the composite.
					if (cwEdge == null || cwEdge != null && !markedObjects.Contains(cwEdge)) {
						break;
					}

					if (cwEdge == edgeToStart) {
						return;
					}

					if (cwEdge.PolyFace == null || cwEdge.PolyFace == connectedEdgeList.LastElement.PolyFace) {
						break;
					}

					connectedEdgeList.Add(cwEdge);
				}
			}

			while (!done) {
				var firstEdgeOfCurve = connectedEdgeList.FirstElement;
				if ((firstEdgeOfCurve.StartVertex.Attr().valence == 3 &&
					 !firstEdgeOfCurve.StartVertex.Attr().isTVertex) ||
					firstEdgeOfCurve.StartVertex.Attr().valence > 4 ||
					cornerVertices.Contains(firstEdgeOfCurve.StartVertex)) {
					break;
				}

				var ccwEdge = GetCWConnectorOnCurve(firstEdgeOfCurve);
				if (ccwEdge == null || !markedObjects.Contains(ccwEdge) ||
					ccwEdge == connectedEdgeList.FirstElement || ccwEdge.PolyFace == null ||
					ccwEdge.PolyFace == connectedEdgeList.FirstElement.PolyFace) {
					break;
				}

				if (ccwEdge == edgeToStart) {
					return;
				}

				connectedEdgeList.InsertAt(0, ccwEdge);
			}
		}
		/// <summary>
		/// Returns the last edge of edge's face that continues the same side. The edge comes back
		/// unchanged when its end vertex has valence 4 or the face is a quad. Otherwise the walk
		/// steps CCW around the face while the next edge's CalculatePositiveCCWAngleDeg is 145 or
		/// more. If the next two edges report 170 and 90, the walk moves one step and returns the
		/// edge after edge.
		/// </summary>
		internal IwPolyEdge GetLastEdgeOfFaceOnBoundary(IwPolyEdge edge) {
			if (edge.EndVertex.ComputeValence() == 4) {
				return edge;
			}

			if (edge.PolyFace.GetNumberOfPolyEdges() == 4) {
				return edge;
			}

			var testEdge = edge;
			IwPolyEdge returnEdge;
			do {
				returnEdge = testEdge;
				testEdge = returnEdge.CCWPolyEdge;
			} while (testEdge.CalculatePositiveCCWAngleDeg() >= 145);

			return returnEdge;
		}
		/// <summary>
		/// Mirror walk CW from edge with the same early returns; here the loop tests the angle of
		/// the edge just taken. If edge reports 170 and its CW neighbour 90, the first pass keeps
		/// going and the second returns that neighbour.
		/// </summary>
		internal IwPolyEdge GetFirstEdgeOfFaceOnBoundary(IwPolyEdge edge) {
			if (edge.StartVertex.ComputeValence() == 4) {
				return edge;
			}

			if (edge.PolyFace.GetNumberOfPolyEdges() == 4) {
				return edge;
			}

			var testEdge = edge;
			IwPolyEdge returnEdge;
			do {
				returnEdge = testEdge;
				testEdge = returnEdge.CWPolyEdge;
			} while (returnEdge.CalculatePositiveCCWAngleDeg() >= 145);

			return returnEdge;
		}


		/// <summary>
		/// Same chain walk as GetConnectedEdgeSet, but each connector is followed by the boundary
		/// edge that GetLastEdgeOfFaceOnBoundary finds (forward) or preceded by the one
		/// GetFirstEdgeOfFaceOnBoundary finds (backward). This lets the chain cross faces whose
		/// side is split into several nearly straight edges. The stop rules read the chain's first
		/// or last element, which after each step is that boundary edge.
		/// </summary>
		internal void GetConnectedEdgeSetOptimized(IwPolyEdge edgeToStart, bool backwardTraverseOnly,
			HashSet<object> markedObjects, HashSet<IwPolyVertex> cornerVertices,
			IwTArray<IwPolyEdge> connectedEdgeList) {
			connectedEdgeList.ReSet();
			connectedEdgeList.Add(edgeToStart);
			connectedEdgeList.Add(GetLastEdgeOfFaceOnBoundary(edgeToStart));
			var done = false;
			if (!backwardTraverseOnly) {
				while (!done) {
					var lastedgeOfCurve = connectedEdgeList.LastElement;
					if ((lastedgeOfCurve.EndVertex.Attr().valence == 3 && !lastedgeOfCurve.EndVertex.Attr().isTVertex)
						|| lastedgeOfCurve.EndVertex.Attr().valence > 4 ||
						cornerVertices.Contains(lastedgeOfCurve.EndVertex)) {
						break;
					}

					var cwEdge = GetCCWConnectorOnCurve(lastedgeOfCurve);
					if (cwEdge == null || cwEdge != null && !markedObjects.Contains(cwEdge)) {
						break;
					}

					if (cwEdge == edgeToStart) {
						return;
					}

					if (cwEdge.PolyFace == null || cwEdge.PolyFace == connectedEdgeList.LastElement.PolyFace) {
						break;
					}

					connectedEdgeList.Add(cwEdge);
					connectedEdgeList.Add(GetLastEdgeOfFaceOnBoundary(cwEdge));
				}
			}

			while (!done) {
				var firstEdgeOfCurve = connectedEdgeList.FirstElement;
				if ((firstEdgeOfCurve.StartVertex.Attr().valence == 3 &&
					 !firstEdgeOfCurve.StartVertex.Attr().isTVertex) ||
					firstEdgeOfCurve.StartVertex.Attr().valence > 4 ||
					cornerVertices.Contains(firstEdgeOfCurve.StartVertex)) {
					break;
				}

				var ccwEdge = GetCWConnectorOnCurve(firstEdgeOfCurve);
				if (ccwEdge == null || !markedObjects.Contains(ccwEdge) ||
					ccwEdge == connectedEdgeList.FirstElement || ccwEdge.PolyFace == null ||
					ccwEdge.PolyFace == connectedEdgeList.FirstElement.PolyFace) {
					break;
				}

				if (ccwEdge == edgeToStart) {
					return;
				}

				connectedEdgeList.InsertAt(0, ccwEdge);
				connectedEdgeList.InsertAt(0, GetFirstEdgeOfFaceOnBoundary(ccwEdge));
			}
		}

		/// <summary>
		/// Collects mesh lines across a strip of faces. Each round traces the line through
		/// firstEdge and records it as SameOrientation. It then steps two edges CW within the face,
		/// reaching the opposite side of a quad, and crosses to that edge's radial, which seeds the
		/// next round. The walk stops without a closing line when either stepped edge is unmarked
		/// or the radial is inside faceHash but unmarked. When the radial is missing, outside
		/// faceHash or equal to edgeToStart, one last line is traced from the opposite side in the
		/// other direction and recorded as OppositeOrientation. Each round redraws the mesh, this
		/// composite and the new line, and the method always returns Success.
		/// </summary>
		internal IwStatus ExtractDirectionalPolyEdges(bool backwardTraverseOnly,
			HashSet<IwPolyFace> faceHash, IwPolyEdge edgeToStart,
			HashSet<object> markedObjects,
			HashSet<IwPolyVertex> cornerVertices,
			IwTArray<IwTArray<IwPolyEdge>> polyLines,
			IwTArray<IwOrientationType> polyLineOrientations) {
			polyLines.ReSet();
			polyLineOrientations.ReSet();

			var done = false;
			var firstEdge = edgeToStart;

			while (!done) {
				IwTArray<IwPolyEdge> connectedEdges = new();


				GetConnectedEdgeSet(firstEdge, backwardTraverseOnly,
					markedObjects, cornerVertices,
					connectedEdges);
				Gfx.Erase();
				MeshToNurbs.OriginalInputPolyBrep.DrawAndShow();

				Draw(0);

				IwPolyEdge.dArray(connectedEdges);

				polyLines.Add(connectedEdges);
				polyLineOrientations.Add(IwOrientationType.SameOrientation);

				var next = firstEdge.CWPolyEdge;
				if (!markedObjects.Contains(next)) {
					break;
				}

				var nextNext = next.CWPolyEdge;
				if (!markedObjects.Contains(nextNext)) {
					break;
				}

				var fourthRadial = nextNext.Radial;
				if (fourthRadial != null) {
					if (fourthRadial.PolyFace == null ||
						fourthRadial.PolyFace != null && !faceHash.Contains(fourthRadial.PolyFace)) {
						fourthRadial = null;
					}
				}

				if (fourthRadial == null || fourthRadial == edgeToStart ||
					!markedObjects.Contains(fourthRadial)) {
					if (fourthRadial != null && !markedObjects.Contains(fourthRadial)) {
						break;
					}

					done = true;
					connectedEdges = new IwTArray<IwPolyEdge>();
					GetConnectedEdgeSet(nextNext, !backwardTraverseOnly,
						markedObjects, cornerVertices,
						connectedEdges);
					polyLines.Add(connectedEdges);
					polyLineOrientations.Add(IwOrientationType.OppositeOrientation);
					break;
				}

				firstEdge = fourthRadial;
			}
			return IwStatus.Success;
		}
		/// <summary>
		/// Traces the composite's mesh lines in two crossing directions through
		/// MeshToNurbs.ExtractDirectionalPolyEdges. The first direction starts at the first poly
		/// edge of the first composite edge; the second starts at that edge's CW neighbour, which
		/// in a quad runs across it. Marking covers the composite's faces, their edges and those
		/// edges' radials, and the composite edges' start vertices act as corners. Returns Error
		/// when there are no composite edges, and reverses polyLines1 together with its
		/// orientations so their indices stay paired.
		/// </summary>
		internal IwStatus GetSurfaceEdges(IwTArray<IwTArray<IwPolyEdge>> polyLines1,
	IwTArray<IwOrientationType> polyLineOrients1, IwTArray<IwTArray<IwPolyEdge>> polyLines2,
	IwTArray<IwOrientationType> polyLineOrients2) {
			var mtnFaceArray = new IwTArray<IwPolyFace>();
			GetOriginalFaces(mtnFaceArray);
			var faceHash = new HashSet<IwPolyFace>();
			foreach (var face in mtnFaceArray) {
				faceHash.Add(face);
			}

			// get all the edges on the surface

			new IwDebugCounter("GetSurfaceEdges", out _);


			var tPolyEdgeArray = new IwTArray<IwPolyEdge>();
			var tAllEdgesArray = new IwTArray<IwPolyEdge>();
			var allMarkedObjectsHash = new HashSet<object>();
			MeshToNurbs.OrigMesh.NewMark();
			foreach (var face in mtnFaceArray) {
				allMarkedObjectsHash.Add(face);
				face.GetPolyEdges(tPolyEdgeArray);
				tAllEdgesArray.Append(tPolyEdgeArray);
			}

			foreach (var polyEdge in tAllEdgesArray) {
				allMarkedObjectsHash.Add(polyEdge);
				if (polyEdge.Radial != null &&
					!allMarkedObjectsHash.Contains(polyEdge.Radial)) {
					allMarkedObjectsHash.Add(polyEdge.Radial);
				}
			}

			var compositeEdges = new IwTArray<IwMTNCompositeEdge>();
			GetOrderdCompositeEdges(compositeEdges, true);
			if (compositeEdges.Size == 0) {
				return IwStatus.Error;
			}

			var markedPolyVertexHash = new HashSet<IwPolyVertex>();
			foreach (var compositeEdge in compositeEdges) {
				markedPolyVertexHash.Add(compositeEdge.GetFirstPolyEdge().StartVertex);
			}

			var edgeToTrace = compositeEdges[0].GetFirstPolyEdge();

			var status = MeshToNurbs.ExtractDirectionalPolyEdges(false,
				faceHash,
				edgeToTrace,
				allMarkedObjectsHash,
				markedPolyVertexHash,
				polyLines1,
				polyLineOrients1);
			if (status != IwStatus.Success) {
				IwAssert.Message("GetSurfaceEdges Failure");
				return status;
			}

			status = MeshToNurbs.ExtractDirectionalPolyEdges(true,
				faceHash,
				edgeToTrace.CWPolyEdge,
				allMarkedObjectsHash,
				markedPolyVertexHash,
				polyLines2,
				polyLineOrients2);
			if (status != IwStatus.Success) {
				IwAssert.Message("GetSurfaceEdges Failure");
				return status;
			}

			polyLines1.ReverseArray();
			polyLineOrients1.ReverseArray();
			return IwStatus.Success;
		}
		/// <summary>
		/// Same marking setup as GetSurfaceEdges, but MeshToNurbs.ExtractDirectionalCurves fits
		/// curves. Shape curves start from the first composite edge and rail curves from its CW
		/// neighbour, each with the knots where the crossing curves meet them. Shapes and rails are
		/// appended to the outputs rather than replacing their contents.
		/// </summary>
		internal IwStatus CreateShapesAndRails(int quadWrapLevel, IwTArray<IwBSplineCurve> shapes,
	IwTArray<IwTArray<double>> crossingShapeKnots,
	IwTArray<IwBSplineCurve> rails,
	IwTArray<IwTArray<double>> crossingRailKnots,
	IwTArray<IwTArray<IwPolyEdge>> polyLines1, IwTArray<IwOrientationType> polyLineOrients1,
	IwTArray<IwTArray<IwPolyEdge>> polyLines2, IwTArray<IwOrientationType> polyLineOrients2) {
			var mtnFaceArray = new IwTArray<IwPolyFace>();
			GetOriginalFaces(mtnFaceArray);
			var faceHash = new HashSet<IwPolyFace>();
			foreach (var face in mtnFaceArray) {
				faceHash.Add(face);
			}

			// get all the edges on the surface

			new IwDebugCounter("CreateShapesAndRails", out _);


			var tPolyEdgeArray = new IwTArray<IwPolyEdge>();
			var tAllEdgesArray = new IwTArray<IwPolyEdge>();
			var allMarkedObjectsHash = new HashSet<object>();
			MeshToNurbs.OrigMesh.NewMark();
			foreach (var face in mtnFaceArray) {
				allMarkedObjectsHash.Add(face);
				face.GetPolyEdges(tPolyEdgeArray);
				tAllEdgesArray.Append(tPolyEdgeArray);
			}

			foreach (var polyEdge in tAllEdgesArray) {
				allMarkedObjectsHash.Add(polyEdge);
				if (polyEdge.Radial != null &&
					!allMarkedObjectsHash.Contains(polyEdge.Radial)) {
					allMarkedObjectsHash.Add(polyEdge.Radial);
				}
			}

			var orderedCompositeEdges = new IwTArray<IwMTNCompositeEdge>();
			GetOrderdCompositeEdges(orderedCompositeEdges, true);
			// A composite that is not four-sided has its edges rebuilt without matching adjacent
			// faces, then read again before tracing.
			if (orderedCompositeEdges.Size != 4) {
				RebuildCompositeEdges(true, false);

				GetOrderdCompositeEdges(orderedCompositeEdges, true);
			}

			var markedPolyVertexHash = new HashSet<IwPolyVertex>();
			// Corner vertices stop the tracing only for IwQuadMeshToNurbsPrecise; other converters
			// stop only on the valence, marking and face rules.
			if (MeshToNurbs is IwQuadMeshToNurbsPrecise) {
				//usefull for traversing surfaces with valence greater than 4
				foreach (var compositeEdge in orderedCompositeEdges) {
					markedPolyVertexHash.Add(compositeEdge.GetFirstPolyEdge().StartVertex);
				}
			}

			var edgeToTrace = orderedCompositeEdges[0].GetFirstPolyEdge();
			// With two composite edges the corner set shrinks to at most one start vertex. It is
			// the first edge's start when that vertex's valence is not 4 and the edge is manifold.
			// Otherwise it is the second edge's start, which then also becomes the trace edge,
			// when that vertex's valence is not 4; if neither holds there is no corner.
			if (orderedCompositeEdges.Size == 2) {
				//cone
				markedPolyVertexHash.Clear();
				if (edgeToTrace.StartVertex.ComputeValence() != 4 &&
					edgeToTrace.IsManifold()) {
					markedPolyVertexHash.Add(edgeToTrace.StartVertex);
				} else {
					var otherEdge = orderedCompositeEdges[1].GetFirstPolyEdge();
					if (otherEdge.StartVertex.ComputeValence() != 4) {
						edgeToTrace = otherEdge;
						markedPolyVertexHash.Add(edgeToTrace.StartVertex);
					}
				}
			}

			var polyLines = new IwTArray<IwCurve>();
			var railCurves = new IwTArray<IwCurve>();

			var status = MeshToNurbs.ExtractDirectionalCurves(false,
				faceHash,
				quadWrapLevel,
				edgeToTrace,
				allMarkedObjectsHash,
				markedPolyVertexHash,
				polyLines,
				crossingShapeKnots,
				polyLines1,
				polyLineOrients1);
			if (status != IwStatus.Success) {
				IwAssert.Message("ERROR ***********************CreateShapesAndRails Failure");
				return status;
			}

			status = MeshToNurbs.ExtractDirectionalCurves(true,
				faceHash,
				quadWrapLevel,
				edgeToTrace.CWPolyEdge,
				allMarkedObjectsHash,
				markedPolyVertexHash,
				railCurves,
				crossingRailKnots,
				polyLines2,
				polyLineOrients2);
			if (status != IwStatus.Success) {
				IwAssert.Message("ERROR ***********************CreateShapesAndRails Failure");
				return status;
			}

			// Shape curves, their crossing knots, their poly lines and their orientations are
			// reversed together, so index i of each array refers to the same shape.
			polyLines.ReverseArray();
			crossingShapeKnots.ReverseArray();
			polyLines1.ReverseArray();
			polyLineOrients1.ReverseArray();

			shapes.Append(polyLines);
			rails.Append(railCurves);
			return IwStatus.Success;
		}

		/// <summary>
		/// Prefers a ruled surface. If every rail is a line within BrepGeometryTolerance, the
		/// surface is ruled between the last and first shape; otherwise, if every shape is a line,
		/// it is ruled between the first and last rail. A null ruled result falls through to
		/// CreateHermiteSurface. An empty rails array leaves allLines true, so the shape-to-shape
		/// ruled surface is tried.
		/// </summary>
		internal IwSurface CreateHermiteOrRuledSurface(IwTArray<IwBSplineCurve> shapes,
	IwTArray<IwTArray<double>> crossingShapeKnots,
	IwTArray<IwBSplineCurve> rails,
	IwTArray<IwTArray<double>> crossingRailKnots,
	IwTArray<IwTArray<IwPolyEdge>> polyLines1,
	IwTArray<IwOrientationType> polyLineOrients1,
	IwTArray<IwTArray<IwPolyEdge>> polyLines2,
	IwTArray<IwOrientationType> polyLineOrients2) {
			//first test for ruled surfaces.  Some rails will be linear.
			var allLines = true;
			foreach (var rail in rails) {
				if (!rail.IsLine(200, MeshToNurbs.BrepGeometryTolerance, out _, out _)) {
					allLines = false;
					break;
				}
			}

			if (allLines) {
				IwBSplineSurface.CreateRuledSurface(shapes.LastElement, shapes[0], IwSrfParamType.VDirection,
					out var ruled);
				if (ruled != null) {
					return ruled;
				}
			}

			var allShapesLines = true;
			foreach (var shape in shapes) {
				if (!shape.IsLine(200, MeshToNurbs.BrepGeometryTolerance, out _, out _)) {
					allShapesLines = false;
					break;
				}
			}

			if (allShapesLines) {
				IwBSplineSurface.CreateRuledSurface(rails[0], rails.LastElement, IwSrfParamType.VDirection,
					out var ruled);
				if (ruled != null) {
					return ruled;
				}
			}


			return CreateHermiteSurface(shapes, crossingShapeKnots, rails, crossingRailKnots,
				polyLines1, polyLineOrients1, polyLines2, polyLineOrients2);
		}
		/// <summary>
		/// Maps column k of shape i to a mesh vertex counted from the far end of that shape's poly
		/// line. The index is edges - k, or edges - 2k when requestedPoints differs from the line's
		/// vertex count, and falls back to k when that goes negative. For a 4-edge line with 3
		/// requested points, k = 1 gives edge 2's end and k = 2 gives edge 0's end. k = 0 hits the
		/// j == Size test before any halving. OppositeOrientation reads start points instead of end
		/// points.
		/// </summary>
		internal IwVector3d GetPointFromMesh(int i, int j, int requestedPoints,
			IwTArray<IwTArray<IwPolyEdge>> polyLines1, IwTArray<IwOrientationType> polyLineOrients1) {
			var k = j;
			var tPolyEdgeArray = polyLines1[i];
			var tNPolyEdges = tPolyEdgeArray.Size + 1;
			var testSize = false;
			if (requestedPoints != tNPolyEdges) {
				testSize = true;
			}

			var tOrientationType = polyLineOrients1[i];
			j = tNPolyEdges - 1 - k;
			if (tOrientationType == IwOrientationType.OppositeOrientation) {
				if (j == tPolyEdgeArray.Size) {
					return tPolyEdgeArray.LastElement.EndPoint;
				}

				if (testSize) {
					j = tNPolyEdges - 1 - k * 2;
				}

				if (j < 0) {
					j = k;
				}

				return tPolyEdgeArray[j].StartPoint;
			}

			if (j == tPolyEdgeArray.Size) {
				return tPolyEdgeArray.LastElement.StartPoint;
			}

			if (testSize) {
				j = tNPolyEdges - 1 - k * 2;
			}

			if (j < 0) {
				j = k;
			}

			return tPolyEdgeArray[j].EndPoint;
		}
		/// <summary>
		/// Uses the same index mapping as GetPointFromMesh to choose a poly edge. With
		/// OppositeOrientation it takes the indexed edge itself, or the last edge's radial at the
		/// far end. Otherwise it takes the indexed edge's radial, or the last edge itself at the
		/// far end. Returns that edge's twistComponent, or a zero vector when the needed radial is
		/// missing.
		/// </summary>
		internal IwVector3d GetTwistFromMesh(int i, int j, int requestedPoints,
			IwTArray<IwTArray<IwPolyEdge>> polyLines1, IwTArray<IwOrientationType> polyLineOrients1) {
			var k = j;
			IwPolyEdge edgeOnFace = null;
			var tPolyEdgeArray = polyLines1[i];
			var tNPolyEdges = tPolyEdgeArray.Size + 1;
			var testSize = false;
			if (requestedPoints != tNPolyEdges) {
				testSize = true;
			}

			var tOrientationType = polyLineOrients1[i];
			j = tNPolyEdges - 1 - j;
			if (tOrientationType == IwOrientationType.OppositeOrientation) {
				if (j == tPolyEdgeArray.Size) {
					var edge = tPolyEdgeArray.LastElement;
					if (edge.Radial != null) {
						edgeOnFace = edge.Radial;
					}
				} else {
					if (testSize) {
						j = tNPolyEdges - 1 - k * 2;
					}

					if (j < 0) {
						j = k;
					}

					edgeOnFace = tPolyEdgeArray[j];
				}
			} else {
				if (j == tPolyEdgeArray.Size) {
					edgeOnFace = tPolyEdgeArray.LastElement;
				} else {
					if (testSize) {
						j = tNPolyEdges - 1 - k * 2;
					}

					if (j < 0) {
						j = k;
					}

					var edge2 = tPolyEdgeArray[j];
					if (edge2.Radial != null) {
						edgeOnFace = edge2.Radial;
					}
				}
			}

			if (edgeOnFace != null) {
				return edgeOnFace.Attr().twistComponent;
			}

			return new IwVector3d(0, 0, 0);
		}


		/// <summary>
		/// Returns the midpoint of each consecutive knot pair, so n knots give n - 1 values; for
		/// example [0, 0.5, 1] gives [0.25, 0.75], and fewer than two knots give an empty array.
		/// </summary>
		internal IwTArray<double> GetSubdividedNewKnots(IwTArray<double> oldKnots) {
			var newKnots = new IwTArray<double>();

			for (var i = 1; i < oldKnots.Size; i++) {
				var newknot = (oldKnots[i - 1] + oldKnots[i]) / 2.0;
				newKnots.Add(newknot);
			}

			return newKnots;
		}

		/// <summary>
		/// Builds a Hermite surface from the shape and rail curves, with base points and twist
		/// vectors read from the mesh poly lines. When any shape line has other than rails.Size - 1
		/// edges, or any rail line other than shapes.Size - 1, a midpoint knot goes into every span
		/// of that direction. The grid is then re-read from the surface, and the mismatching
		/// boundary rows or columns take point and derivative from their curves at the new knots
		/// before the surface is rebuilt. If that rebuild returns null, the first surface is
		/// returned.
		/// </summary>
		internal IwSurface CreateHermiteSurface(IwTArray<IwBSplineCurve> shapes,
	IwTArray<IwTArray<double>> crossingShapeKnots,
	IwTArray<IwBSplineCurve> rails,
	IwTArray<IwTArray<double>> crossingRailKnots,
	IwTArray<IwTArray<IwPolyEdge>> shapePolyLines,
	IwTArray<IwOrientationType> polyLineOrients1,
	IwTArray<IwTArray<IwPolyEdge>> railPolyLines,
	IwTArray<IwOrientationType> polyLineOrients2) {
			var addKnotsDorviRias = false;
			var addKnotsOnRails = false;
			foreach (var polyLine in shapePolyLines) {
				if (polyLine.Size != rails.Size - 1) {
					addKnotsOnRails = true;
				}
			}

			foreach (var polyLine in railPolyLines) {
				if (polyLine.Size != shapes.Size - 1) {
					addKnotsDorviRias = true;
				}
			}

			var un = shapes.Size;
			var vn = rails.Size;
			var twistRails = new IwVector3d[un, vn];
			var basePointsRails = new IwVector3d[un, vn];
			for (var i = 0; i < shapes.Size; i++) {
				var j = 0;
				foreach (var knot in crossingShapeKnots[i]) {
					var point = GetPointFromMesh(i, j, rails.Size, shapePolyLines, polyLineOrients1);
					// Crossing knots beyond the vn grid columns are evaluated but not stored.
					if (j < vn && i < un) {
						basePointsRails[i, j] = point;
						var twist = GetTwistFromMesh(i, j, rails.Size, shapePolyLines, polyLineOrients1);
						twistRails[i, j] = twist;
						j++;
					}
				}
			}

			var tSimpHerm = new IwHermiteSurfaceGrid(shapes, crossingShapeKnots,
				rails, crossingRailKnots, basePointsRails, twistRails);
			var surface = tSimpHerm.CreateSurfaceFromGrid();
			if (addKnotsDorviRias || addKnotsOnRails) {
				IwTArray<double> uNewKnots = null;
				IwTArray<double> vNewKnots = null;


				if (addKnotsDorviRias) {
					var uSurfKnots = new IwTArray<double>();
					surface.GetKnots(IwSrfParamType.UDirection, uSurfKnots);
					uNewKnots = GetSubdividedNewKnots(uSurfKnots);
					surface.InsertKnots(IwSrfParamType.UDirection, uNewKnots);
				}

				if (addKnotsOnRails) {
					var vSurfKnots = new IwTArray<double>();
					surface.GetKnots(IwSrfParamType.VDirection, vSurfKnots);
					vNewKnots = GetSubdividedNewKnots(vSurfKnots);
					surface.InsertKnots(IwSrfParamType.VDirection, vNewKnots);
				}

				var newHermiteSurfaceGrid = new IwHermiteSurfaceGrid(surface);

				if (addKnotsOnRails) {
					//top and bottom rail
					for (var i = 0; i < 2; i++) {
						// Only the first shape (grid row 0) and the last shape (last grid row) are
						// corrected; interior rows keep the values read back from the surface.
						var j = i;
						var gridRow = i;
						if (i == 1) {
							j = shapes.Size - 1;
							gridRow = newHermiteSurfaceGrid.NumberOfGridRows - 1;
						}

						var polylineSize = shapePolyLines[j].Size;

						if (polylineSize != rails.Size - 1) {
							//recompute points, control points
							var curve = shapes[j];
							for (var k = 0; k < vNewKnots.Size; k++) {
								// A midpoint inserted into every span sits between two old knots,
								// so the k-th new knot takes grid column 2k + 1; with knots [0, 1,
								// 2] the new 0.5 and 1.5 land in columns 1 and 3.
								var gridColumn = 2 * k + 1;
								curve.Evaluate1st(vNewKnots[k], true, out var newPoint, out var newDVPoint);
								var newData = newHermiteSurfaceGrid.GetGridPoint(gridRow, gridColumn);
								newData.m_vP = newPoint;
								newData.m_vDV = newDVPoint;
								newHermiteSurfaceGrid.SetGridPoint(gridRow, gridColumn, newData);
							}
						}
					}
				}

				if (addKnotsDorviRias) {
					//left and right shapes
					for (var i = 0; i < 2; i++) {
						var j = i;
						var gridColumn = i;
						if (i == 1) {
							j = rails.Size - 1;
							gridColumn = newHermiteSurfaceGrid.NumberOfGridColumns - 1;
						}

						var polylineSize = railPolyLines[j].Size;

						if (polylineSize != shapes.Size - 1) {
							//recompute points, control points
							var curve = rails[j];
							for (var k = 0; k < uNewKnots.Size; k++) {
								var gridRow = 2 * k + 1;
								curve.Evaluate1st(uNewKnots[k], true, out var newPoint, out var newDUPoint);
								var newData = newHermiteSurfaceGrid.GetGridPoint(gridRow, gridColumn);
								newData.m_vP = newPoint;
								newData.m_vDU = newDUPoint;
								newHermiteSurfaceGrid.SetGridPoint(gridRow, gridColumn, newData);
							}
						}
					}
				}


				var newSurf = newHermiteSurfaceGrid.CreateSurfaceFromGrid();
				if (newSurf != null) {
					// The rebuilt surface replaces the first one, which is disposed here.
					surface.Dispose();
					return newSurf;
				}
			}

			return surface;
		}
		/// <summary>
		/// Measures how closely surfaceToTest follows its boundary curves. Along the v-min and
		/// v-max edges it samples each u knot span at numPointsBetween + 2 evenly spaced points,
		/// both ends included. At each sample it compares the first or last u curve with the
		/// surface point (maxDistance) and the surface normal with the direction from that curve to
		/// its offset curve (maxAngle). The u-min and u-max edges are then checked the same way
		/// with the v curves. With numPointsBetween = 3 each span is sampled at 0, 0.25, 0.5, 0.75
		/// and 1.
		/// </summary>
		internal void TestSurfaceBoundary(IwSurface surfaceToTest, IwTArray<IwBSplineCurve> uCurves,
			IwTArray<IwBSplineCurve> vCurves, IwTArray<IwBSplineCurve> uOffsetCurves,
			IwTArray<IwBSplineCurve> vOffsetCurves,
			int numPointsBetween, out double maxDistance, out double maxAngle) {
			var knots = new IwTArray<double>();

			surfaceToTest.GetKnots(IwSrfParamType.UDirection, knots);

			var domain = surfaceToTest.NaturalUVDomain;

			maxAngle = 0;
			maxDistance = 0;

			for (var ii = 0; ii < 2; ii++) {
				var vValue = domain.Min.y;
				if (ii == 1) {
					vValue = domain.Max.y;
				}

				for (var jj = 1; jj < knots.Size; jj++) {
					var pUInterval = new IwExtent1d(knots[jj - 1], knots[jj]);
					for (var kk = 0; kk < numPointsBetween + 2; kk++) {
						var loc = kk / (numPointsBetween + 1.0);
						var u = pUInterval.Evaluate(loc);
						var surfLoc = new IwVector2d(u, vValue);
						surfaceToTest.EvaluateNormal(surfLoc, true, true, out var surfaceNormal);

						IwVector3d surfacePoint;

						surfaceToTest.EvaluatePoint(surfLoc, out surfacePoint);


						IwVector3d offSetCurvePoint;
						uOffsetCurves[ii].EvaluatePoint(u, out offSetCurvePoint);

						IwVector3d origcurvePoint;
						if (ii == 0) {
							uCurves.FirstElement.EvaluatePoint(u, out origcurvePoint);
						} else {
							uCurves.LastElement.EvaluatePoint(u, out origcurvePoint);
						}


						var testVec = offSetCurvePoint - origcurvePoint;


						var testAngle = surfaceNormal.AngleBetweenInDegrees(testVec);

						var distance = origcurvePoint.DistanceBetween(surfacePoint);

						maxDistance = Math.Max(maxDistance, distance);

						maxAngle = Math.Max(maxAngle, testAngle);
					}
				}
			}

			surfaceToTest.GetKnots(IwSrfParamType.VDirection, knots);

			for (var ii = 0; ii < 2; ii++) {
				var uValue = domain.Min.x;
				if (ii == 1) {
					uValue = domain.Max.x;
				}

				for (var jj = 1; jj < knots.Size; jj++) {
					var pVInterval = new IwExtent1d(knots[jj - 1], knots[jj]);
					for (var kk = 0; kk < numPointsBetween + 2; kk++) {
						var loc = kk / (numPointsBetween + 1.0);
						var v = pVInterval.Evaluate(loc);
						var surfLoc = new IwVector2d(uValue, v);
						surfaceToTest.EvaluateNormal(surfLoc, true, true, out var surfaceNormal);

						IwVector3d surfacePoint;

						surfaceToTest.EvaluatePoint(surfLoc, out surfacePoint);


						IwVector3d offSetCurvePoint;
						vOffsetCurves[ii].EvaluatePoint(v, out offSetCurvePoint);

						IwVector3d origcurvePoint;
						if (ii == 0) {
							vCurves.FirstElement.EvaluatePoint(v, out origcurvePoint);
						} else {
							vCurves.LastElement.EvaluatePoint(v, out origcurvePoint);
						}


						var testVec = offSetCurvePoint - origcurvePoint;


						var testAngle = surfaceNormal.AngleBetweenInDegrees(testVec);

						var distance = origcurvePoint.DistanceBetween(surfacePoint);

						maxDistance = Math.Max(maxDistance, distance);

						maxAngle = Math.Max(maxAngle, testAngle);
					}
				}
			}


		}

		/// <summary>
		/// Makes projectSurf's STEP UV domain square about its centre, either growing the short
		/// side to the long one or shrinking the long side to the short one. A domain of x 0..4 and
		/// y 0..2 becomes y -1..3 with MakeSizeEqualToLongSide, or x 1..3 without it.
		/// </summary>
		internal static void MakeProjectionPlaneSquare(IwSurface projectSurf, double tolerance,
			bool MakeSizeEqualToLongSide) {
			var feBox = projectSurf.STEPUVDomain;
			var feTopRightPt = feBox.Max;
			var feBtmLeftPt = feBox.Min;
			var feLength = feTopRightPt.x - feBtmLeftPt.x;
			var feWidth = feTopRightPt.y - feBtmLeftPt.y;

			if (Math.Abs(feLength - feWidth) <= tolerance) {
				// The projection plane is already square enough for our work.
				// Don't waste any precision fiddling with it.
				return;
			}

			double buffer;
			if (MakeSizeEqualToLongSide) {
				buffer = Math.Max(feLength, feWidth);
			} else {
				buffer = Math.Min(feLength, feWidth);
			}


			var xMax = feTopRightPt.x;
			var xMin = feBtmLeftPt.x;
			var yMax = feTopRightPt.y;
			var yMin = feBtmLeftPt.y;

			var xBuff = buffer / 2.0;
			var yBuff = buffer / 2.0;

			// buffer was copied from one of the two side lengths, so the exact comparison picks
			// out the side that keeps its extent.
			if (feLength != buffer) {
				var xMid = (xMax + xMin) / 2.0;
				xMax = xMid + xBuff;
				xMin = xMid - xBuff;
			}

			if (feWidth != buffer) {
				var yMid = (yMax + yMin) / 2.0;
				yMax = yMid + yBuff;
				yMin = yMid - yBuff;
			}

			var feMinNew = new IwVector2d(xMin, yMin);
			var feMaxNew = new IwVector2d(xMax, yMax);

			feBox.SetMinMax(feMinNew, feMaxNew);
			projectSurf.AdjustSTEPUVDomain(feBox);
		}
		/// <summary>
		/// Creates ProjectionSurface only when none exists; forceRebuild disposes the current one
		/// first. The new surface comes from MeshToNurbs.CreateInitialProjectionSurface, fed with
		/// boundary data from GetCurvesAndPointsFromFaceGroup2 (widened by NumFaceExpansionRings)
		/// and optionally aimed by optPlaneNormal. It is then squared to its long side.
		/// </summary>
		internal void BuildProjectionSurface(bool forceRebuild, IwVector3d? optPlaneNormal = null) {
			if (ProjectionSurface != null & forceRebuild) {
				ProjectionSurface.Dispose();
				ProjectionSurface = null;
			}

			if (ProjectionSurface == null) {
				var mtnFaceArray = new IwTArray<IwPolyFace>();
				GetOriginalFaces(mtnFaceArray);
				var tCompositeEdges = new IwTArray<IwMTNCompositeEdge>();
				var boundVec = new IwTArray<IwVector3d>();
				var boundEnds = new IwTArray<IwVector3d>();
				var delU = new IwTArray<IwVector3d>();
				var boundVec2 = new IwTArray<IwVector3d>();
				var boundEnds2 = new IwTArray<IwVector3d>();
				var dellU = new IwTArray<IwVector3d>();
				var tempPolyLoop = new IwTArray<IwVector3d>();
				var tempPolyLoop2 = new IwTArray<IwVector3d>();
				MeshToNurbs.GetCurvesAndPointsFromFaceGroup2(mtnFaceArray,
					MeshToNurbs.NumFaceExpansionRings,
					tCompositeEdges,
					tempPolyLoop, tempPolyLoop2,
					boundVec, boundVec2,
					boundEnds, delU,
					boundEnds2, dellU,
					false);
				// The gathered arrays are concatenated into the two inputs of
				// CreateInitialProjectionSurface: boundVec, boundEnds, tempPolyLoop and boundEnds2
				// into the first, and boundVec2, delU and tempPolyLoop2 into the second.
				var pointArray = new IwTArray<IwVector3d>();
				pointArray.Append(boundVec);
				pointArray.Append(boundEnds);
				pointArray.Append(tempPolyLoop);
				pointArray.Append(boundEnds2);

				var tDbVecArray = new IwTArray<IwVector3d>();
				tDbVecArray.Append(boundVec2);
				tDbVecArray.Append(delU);
				tDbVecArray.Append(tempPolyLoop2);

				var newProjSurface = MeshToNurbs.CreateInitialProjectionSurface(mtnFaceArray, CompositeEdges,
					pointArray, tDbVecArray,
					optPlaneNormal);

				MakeProjectionPlaneSquare(newProjSurface, 1e-12, true);

				ProjectionSurface = newProjSurface;
			}
		}

		/// <summary>
		/// Reparameterizes two composite edges so that equal parameters give facing points; it only
		/// acts when ce2 is closed. ce2's seam first moves to the point nearest ce1's start, by
		/// splitting and rejoining the closed curve. Nine samples of ce1, at 10% to 90% of its
		/// interval, are located on ce2, and both parameter lists get their interval ends.
		/// CreateSyncronizeCurve then remaps ce1 onto itself and ce2 onto the matched parameters,
		/// and the old curves are disposed. A failed point search returns early, possibly after the
		/// seam has already moved.
		/// </summary>
		internal void SyncronizeCurvesCompositeEdges(IwMTNCompositeEdge ce1, IwMTNCompositeEdge ce2) {
			if (ce2.IsClosed()) {
				var edge1start = ce1.GetFirstPolyEdge().StartPoint;
				var ce2Curve = ce2.Curve;
				ce2Curve.MinimizePoint(edge1start, MeshToNurbs.BrepGeometryTolerance, out var success, out var u,
					out var d);
				if (!success) {
					return;
				}

				// A seam already at an interval end needs no split.
				if (!ce2Curve.NaturalInterval.IsValueOnBoundary(u)) {
					(ce2Curve as IwBSplineCurve).CreateBySplitAndJoinClosed(u, out var curveNew);
					if (curveNew != null) {
						ce2Curve.Dispose();
						ce2.Curve = curveNew;
					}
				}

				ce2Curve = ce2.Curve;
				var ce1Curve = ce1.Curve;
				var testKnots = new IwTArray<double>();
				testKnots.Add(ce1Curve.NaturalInterval.Evaluate(0.1));
				testKnots.Add(ce1Curve.NaturalInterval.Evaluate(0.2));
				testKnots.Add(ce1Curve.NaturalInterval.Evaluate(0.3));
				testKnots.Add(ce1Curve.NaturalInterval.Evaluate(0.4));
				testKnots.Add(ce1Curve.NaturalInterval.Evaluate(0.5));
				testKnots.Add(ce1Curve.NaturalInterval.Evaluate(0.6));
				testKnots.Add(ce1Curve.NaturalInterval.Evaluate(0.7));
				testKnots.Add(ce1Curve.NaturalInterval.Evaluate(0.8));
				testKnots.Add(ce1Curve.NaturalInterval.Evaluate(0.9));

				var testKnots2 = new IwTArray<double>();
				foreach (var testPar in testKnots) {
					ce1Curve.EvaluatePoint(testPar, out IwVector3d testPoint);
					ce2Curve.MinimizePoint(testPoint, MeshToNurbs.BrepGeometryTolerance, out success, out u, out d);
					if (!success) {
						return;
					}

					testKnots2.Add(u);
				}

				testKnots.InsertAt(0, ce1Curve.NaturalInterval.Min);
				testKnots.Add(ce1Curve.NaturalInterval.Max);

				// The direction of ce2 relative to ce1 comes from the first two found parameters.
				// If the 10% and 20% samples land at 0.8 and 0.7 on ce2, the values decrease, so
				// ce2's Max is paired with ce1's Min and ce2's Min with ce1's Max.
				if (testKnots2[0] < testKnots2[1]) {
					testKnots2.InsertAt(0, ce2Curve.NaturalInterval.Min);
					testKnots2.Add(ce2Curve.NaturalInterval.Max);
				} else {
					testKnots2.InsertAt(0, ce2Curve.NaturalInterval.Max);
					testKnots2.Add(ce2Curve.NaturalInterval.Min);
				}


				(ce1Curve as IwBSplineCurve).CreateSyncronizeCurve(testKnots, testKnots,
					1e-24, 0, 0, out var newOne);
				if (newOne != null) {
					ce1Curve.Dispose();
					ce1.Curve = newOne;
				}

				var ce2bs = ce2Curve as IwBSplineCurve;
				ce2bs.CreateSyncronizeCurve(testKnots, testKnots2,
					1e-24, 0, 0, out newOne);
				if (newOne != null) {
					ce2bs.Dispose();
					ce2.Curve = newOne;
				}
			}

		}
		/// <summary>
		/// Builds the untrimmed surface according to ShapeType; maxDistanceToPoints is set only on
		/// the planar path, to the largest point-to-plane distance. A failing branch changes
		/// ShapeType and calls BuildSurface again: Extrude and Ruled can move to Quadpatch, Blend
		/// or Unknown, Quadpatch and quad-input Blend move to Unknown, and Unknown takes the
		/// fitted-surface path, which does not recurse. ShouldBuildNaturally is cleared on entry.
		/// </summary>
		internal IwSurface BuildSurface(int quadWrapLevel, out double maxDistanceToPoints) {
			maxDistanceToPoints = 0.0;
			ShouldBuildNaturally = false;
			var surfaceLine = new IwTArray<IwVector3d>();
			var surfaceLine0 = new IwTArray<IwVector3d>();
			var surfaceLine180 = new IwTArray<IwVector3d>();
			var surfaceLine90 = new IwTArray<IwVector3d>();
			var surfaceLine270 = new IwTArray<IwVector3d>();
			var surfaceLine360 = new IwTArray<IwVector3d>();

			var compositeEdgeArray = new IwTArray<IwMTNCompositeEdge>();
			var mTNFaceArray = new IwTArray<IwPolyFace>();
			GetOriginalFaces(mTNFaceArray);

			MeshToNurbs.GetCurvesAndPointsFromFaceGroup2(mTNFaceArray,
				0,
				compositeEdgeArray,
				surfaceLine90,
				surfaceLine270,
				surfaceLine,
				surfaceLine360,
				surfaceLine0,
				surfaceLine180,
				null,
				null,
				false);

			if (compositeEdgeArray.Size == 0) {
				RebuildCompositeEdgesAndCurves(true);
				GetOrderdCompositeEdges(compositeEdgeArray, true);
				// The rebuilt edges are read back into the local array; if there are still none,
				// null is returned.
				if (compositeEdgeArray == null || compositeEdgeArray.Size == 0) {
					return null;
				}
			}

			// A two-face composite is only kept as Quadpatch or Planar; any other type becomes
			// Unknown and takes the fitted path.
			if (mTNFaceArray.Size == 2 && (
					ShapeType != IwMTNFaceShapeType.Quadpatch && ShapeType != IwMTNFaceShapeType.Planar)) {
				ShapeType = IwMTNFaceShapeType.Unknown;
			}

			if (ShapeType == IwMTNFaceShapeType.Planar) {
				// The point lists are merged into surfaceLine; the lists passed in the 0 and 180
				// positions are added only when fewer than four points result.
				surfaceLine.Append(surfaceLine90);
				surfaceLine360.Append(surfaceLine270);

				if (surfaceLine.Size < 4) {
					surfaceLine.Append(surfaceLine0);
					surfaceLine360.Append(surfaceLine180);
				}

				var averageNormal = new IwVector3d(0, 0, 0);
				foreach (var iwPolyFace in mTNFaceArray) {
					averageNormal += iwPolyFace.GetNormal(true);
				}

				averageNormal.Unitize();

				var averagePoint = new IwVector3d(0, 0, 0);

				foreach (var point in surfaceLine) {
					averagePoint += point;
				}

				averagePoint /= surfaceLine.Size;

				if (IwGeometryUtilities.BestFitLine(surfaceLine, out var uVec, out _)) {
					uVec = new IwVector3d(1, 0, 0);
				}


				// The plane's frame comes from the average face normal and uVec, and its origin is
				// the average of the merged points.
				averageNormal.MakeUnitOrthoVectors(uVec, out _, out var pV, out var pW);

				var testAxis = new IwAxis2Placement(averagePoint, pV, pW);
				IwBSPlane.CreateCanonical(testAxis, out var testPlane);

				var feBox = new IwExtent2d();
				feBox.Init();
				var maxDistance = 0.0;

				// Each point is projected into the plane's UV domain to grow the extent and to
				// measure its distance from the plane; the extent is then widened by
				// ExpandRelative(0.5) before the plane is trimmed to it.
				foreach (var p in surfaceLine) {
					testPlane.ProjectPointToUVDomain(p, out var uvP);
					feBox.AddPoint2d(uvP);

					testPlane.EvaluatePoint(uvP, out var rEvalP);
					var distance = rEvalP.DistanceBetween(p);
					maxDistance = Math.Max(maxDistance, distance);
				}

				feBox.ExpandRelative(0.5);
				testPlane.TrimWithDomain(feBox);
				maxDistanceToPoints = maxDistance;
				return testPlane;
			}

			IwSurface newSurface = null;

			if (ShapeType == IwMTNFaceShapeType.Blend && MeshToNurbs.ProcessingTriangles) {
				// With triangle input and a Blend type, the two-rail sweep needs four composite
				// edges, so any other count is rebuilt without matching adjacent faces first.
				if (compositeEdgeArray.Size != 4) {
					RebuildCompositeEdgesAndCurves(false);
					GetOrderdCompositeEdges(compositeEdgeArray, true);
					if (compositeEdgeArray.Size == 1 && compositeEdgeArray[0].IsClosed()) {
						//stuck at one circular composite
						GetOrderdCompositeEdges(compositeEdgeArray, false);
						// Two closed composite edges form a band. The second curve is reversed,
						// both curves are synchronized and a ruled surface joins them, and the
						// second curve is reversed back so its composite edge keeps its direction.
						if (compositeEdgeArray.Size == 2 && compositeEdgeArray[1].IsClosed()) {
							var curve0 = compositeEdgeArray[0];
							var curve1 = compositeEdgeArray[1];
							//flip the iwCurve
							var interval = curve1.Curve.NaturalInterval;
							curve1.Curve.ReverseParameterization(interval, ref interval);

							SyncronizeCurvesCompositeEdges(compositeEdgeArray[0], compositeEdgeArray[1]);
							IwBSplineSurface.CreateRuledSurface(
								curve0.Curve as IwBSplineCurve,
								curve1.Curve as IwBSplineCurve, IwSrfParamType.VDirection,
								out IwBSplineSurface newBSS);
							//flip the iwCurve
							interval = curve1.Curve.NaturalInterval;
							curve1.Curve.ReverseParameterization(interval, ref interval);

							ShouldBuildNaturally = true;
							return newBSS;
						}
					}
				}

				if (compositeEdgeArray.Size == 4) {
					GetOrderdCompositeEdges(compositeEdgeArray, true);

					var uCurves = new IwTArray<IwBSplineCurve>();
					var vCurves = new IwTArray<IwBSplineCurve>();

					// Opposite sides are paired and compared by approximate length; the shorter
					// pair becomes the profiles and the longer pair the rails. With side lengths
					// 3, 5, 3 and 5, sides 0 and 2 sum to 6, which is below 10, so they are the
					// profiles.
					var lengtha = compositeEdgeArray[0].Curve.ApproximateLength(10) +
								  compositeEdgeArray[2].Curve.ApproximateLength(10);

					var lengthb = compositeEdgeArray[1].Curve.ApproximateLength(10) +
								  compositeEdgeArray[3].Curve.ApproximateLength(10);

					if (lengtha < lengthb) {
						uCurves.Add(compositeEdgeArray[0].Curve as IwBSplineCurve);
						uCurves.Add(compositeEdgeArray[2].Curve as IwBSplineCurve);
						vCurves.Add(compositeEdgeArray[1].Curve as IwBSplineCurve);
						vCurves.Add(compositeEdgeArray[3].Curve as IwBSplineCurve);
					} else {
						uCurves.Add(compositeEdgeArray[1].Curve as IwBSplineCurve);
						uCurves.Add(compositeEdgeArray[3].Curve as IwBSplineCurve);
						vCurves.Add(compositeEdgeArray[0].Curve as IwBSplineCurve);
						vCurves.Add(compositeEdgeArray[2].Curve as IwBSplineCurve);
					}

					var newSurf1 = CreateTwoRailSweep(uCurves,
						vCurves[0], vCurves[1],
						MeshToNurbs.BrepGeometryTolerance);

					// The edges are rebuilt with adjacent matching whether or not the sweep
					// succeeded; a null sweep falls through to the later branches.
					RebuildCompositeEdgesAndCurves(true);
					GetOrderdCompositeEdges(compositeEdgeArray, false);


					if (newSurf1 != null) {
						ShouldBuildNaturally = true;
						return newSurf1;
					}
				}
			}



			// For Extrude and Ruled, a count other than four is rebuilt without matching, with the
			// same closed-band case as the Blend branch, then rebuilt with matching if four edges
			// are still not reached.
			if (ShapeType == IwMTNFaceShapeType.Extrude || ShapeType == IwMTNFaceShapeType.Ruled) {
				bool rebuildEdges = false;
				if (compositeEdgeArray.Size != 4) {
					rebuildEdges = true;
					RebuildCompositeEdgesAndCurves(false);
					GetOrderdCompositeEdges(compositeEdgeArray, true);
					if (compositeEdgeArray.Size == 1 && compositeEdgeArray[0].IsClosed()) {
						//stuck at one circular composite
						GetOrderdCompositeEdges(compositeEdgeArray, false);
						if (compositeEdgeArray.Size == 2 && compositeEdgeArray[1].IsClosed()) {
							var curve0 = compositeEdgeArray[0];
							var curve1 = compositeEdgeArray[1];
							//flip the iwCurve
							var interval = curve1.Curve.NaturalInterval;
							curve1.Curve.ReverseParameterization(interval, ref interval);

							SyncronizeCurvesCompositeEdges(compositeEdgeArray[0], compositeEdgeArray[1]);
							IwBSplineSurface.CreateRuledSurface(
								curve0.Curve as IwBSplineCurve,
								curve1.Curve as IwBSplineCurve, IwSrfParamType.VDirection,
								out IwBSplineSurface newBSS);
							//flip the iwCurve
							interval = curve1.Curve.NaturalInterval;
							curve1.Curve.ReverseParameterization(interval, ref interval);

							ShouldBuildNaturally = true;
							return newBSS;
						}

					}


					if (compositeEdgeArray.Size != 4) {
						RebuildCompositeEdgesAndCurves(true);
						GetOrderdCompositeEdges(compositeEdgeArray, false);
					}
				}

				if (compositeEdgeArray.Size == 4) {
					IwMTNCompositeEdge curveOne = null;
					IwMTNCompositeEdge curveTwo = null;
					IwMTNCompositeEdge curveThree = null;
					IwMTNCompositeEdge curveFour = null;

					// Non-linear composite edges are collected in order, up to four, and their
					// count chooses the construction.
					foreach (var CE in compositeEdgeArray) {
						if (!CE.IsLinear()) {
							if (curveOne == null) {
								curveOne = CE;
							} else {
								if (curveTwo == null) {
									curveTwo = CE;
								} else {
									if (curveThree == null) {
										curveThree = CE;
									} else {
										if (curveFour == null) {
											curveFour = CE;
										}
									}
								}
							}
						}
					}

					// Fewer than two curved sides do not make a ruled shape between two curves, so
					// the composite is rebuilt as Quadpatch, or as Unknown for triangle input.
					if (curveTwo == null) {
						ShapeType = IwMTNFaceShapeType.Quadpatch;

						if (MeshToNurbs.ProcessingTriangles) {
							ShapeType = IwMTNFaceShapeType.Unknown;
						}

						return BuildSurface(quadWrapLevel, out maxDistanceToPoints);
					}

					// Three or four curved sides go to Quadpatch, or to Blend for triangle input.
					if (curveThree != null) {
						if (curveFour != null) {
							ShapeType = IwMTNFaceShapeType.Quadpatch;
							if (MeshToNurbs.ProcessingTriangles) {
								ShapeType = IwMTNFaceShapeType.Blend;
							}

							return BuildSurface(quadWrapLevel, out maxDistanceToPoints);
						}

						ShapeType = IwMTNFaceShapeType.Quadpatch;
						if (MeshToNurbs.ProcessingTriangles) {
							ShapeType = IwMTNFaceShapeType.Blend;
						}

						return BuildSurface(quadWrapLevel, out maxDistanceToPoints);
					}

					//flip your twoCurve

					var interval = curveTwo.Curve.NaturalInterval;
					// With exactly two curved sides, curveTwo is reversed for the ruled
					// construction and reversed back afterwards so its composite edge keeps its
					// stored direction.
					curveTwo.Curve.ReverseParameterization(interval, ref interval);

					IwBSplineSurface.CreateRuledSurface(
						curveOne.Curve as IwBSplineCurve, curveTwo.Curve as IwBSplineCurve,
						IwSrfParamType.VDirection, out IwBSplineSurface bOne);

					//flip back
					interval = curveTwo.Curve.NaturalInterval;

					curveTwo.Curve.ReverseParameterization(interval, ref interval);

					// If the edges were rebuilt, the matched rebuild may yield extra edges. Each
					// extra curve is dropped onto the ruled surface, and one lying farther than
					// 100 times BrepGeometryTolerance sends the composite to Quadpatch, or to
					// Blend for triangle input.
					if (rebuildEdges) {
						RebuildCompositeEdgesAndCurves(true);
						GetOrderdCompositeEdges(compositeEdgeArray, false);
						if (compositeEdgeArray.Size > 4) {
							var edges = new IwTArray<IwCurve>();
							for (var i = 4; i < compositeEdgeArray.Size; i++) {
								var testCurve = compositeEdgeArray[i].Curve;
								bOne.DropCurve(bOne.NaturalUVDomain, testCurve,
									testCurve.NaturalInterval,
									MeshToNurbs.BrepGeometryTolerance * 100.0, out var maxDistance,
									out var maxDot, edges);
								foreach (var tEdge in edges) {
									tEdge.Dispose();
								}

								if (maxDistance > MeshToNurbs.BrepGeometryTolerance * 100.0) {
									RebuildCompositeEdgesAndCurves(true);
									ShapeType = IwMTNFaceShapeType.Quadpatch;
									if (MeshToNurbs.ProcessingTriangles) {
										ShapeType = IwMTNFaceShapeType.Blend;
									}

									return BuildSurface(quadWrapLevel, out maxDistanceToPoints);
								}
							}
						}
					}

					ShouldBuildNaturally = true;
					return bOne;
				}
			}


			// Curve-net path for Quadpatch and for any Extrude that did not return above.
			if (ShapeType == IwMTNFaceShapeType.Quadpatch || ShapeType == IwMTNFaceShapeType.Extrude ||
				ShapeType == IwMTNFaceShapeType.Planar) {
				// With AlwaysApproximateSurface set, these types skip the curve net and are fitted
				// as Unknown.
				if (MeshToNurbs.AlwaysApproximateSurface) {
					ShapeType = IwMTNFaceShapeType.Unknown;
					return BuildSurface(quadWrapLevel, out maxDistanceToPoints);
				}

				try {
					var interrogateShapes = new IwTArray<IwTArray<IwPolyEdge>>();
					var railPolyLines = new IwTArray<IwTArray<IwPolyEdge>>();
					var polyLineOrients1 = new IwTArray<IwOrientationType>();
					var polyLineOrients2 = new IwTArray<IwOrientationType>();
					var shapes = new IwTArray<IwBSplineCurve>();
					var rails1 = new IwTArray<IwBSplineCurve>();
					var shapeKnots = new IwTArray<IwTArray<double>>();
					var railKnots = new IwTArray<IwTArray<double>>();


					new IwDebugCounter("BuildSurface", out var debugCount);
					if (debugCount == 0) {
						Gfx.Erase();
						Gfx.Yellow();
						Draw(0);
						Gfx.Show(false);
					}

					var status = CreateShapesAndRails(quadWrapLevel, shapes,
						shapeKnots, rails1, railKnots, interrogateShapes, polyLineOrients1,
						railPolyLines, polyLineOrients2);
					if (status != IwStatus.Success) {
						return null;
					}

					// Empty shapes or rails after a successful trace are reported through
					// IwAssert.Fails.
					if (shapes.Size == 0 || rails1.Size == 0) {
						IwAssert.Fails();
					}

					// The knot arrays and poly line arrays are disposed right after the surface is
					// built; the shape and rail curves are disposed further down.
					newSurface = CreateHermiteOrRuledSurface(shapes, shapeKnots,
						 rails1, railKnots,
						 interrogateShapes, polyLineOrients1,
						 railPolyLines, polyLineOrients2);
					shapeKnots.DisposeContents();
					railKnots.DisposeContents();
					interrogateShapes.DisposeContents();
					railPolyLines.DisposeContents();
					if (newSurface == null) {
						ShapeType = IwMTNFaceShapeType.Unknown;
						return BuildSurface(quadWrapLevel, out maxDistanceToPoints);
					}

					// Symmetry snap: consider each surface boundary whose two corner control
					// points and middle control point lie within 1e-6 of the symmetry plane. On
					// such a boundary, the next row of control points moves onto the plane normal
					// through each boundary point, keeping its old distance and side. For a
					// boundary point at the origin with normal (0, 0, 1), a neighbour at (0.3, 0,
					// 0.4) moves to (0, 0, 0.5).
					if (MeshToNurbs.UsingSymmetry && newSurface is IwBSplineSurface) {
						var srf = newSurface as IwBSplineSurface;
						var uCount = srf.GetNumberControlPoints(IwSrfParamType.UDirection);
						var vCount = srf.GetNumberControlPoints(IwSrfParamType.VDirection);
						srf.GetControlPoint(IwControlPointFormType.NonRational, 0, 0, out var cPoint00, out _);
						srf.GetControlPoint(IwControlPointFormType.NonRational, uCount - 1, 0, out var cPoint10, out _);
						srf.GetControlPoint(IwControlPointFormType.NonRational, 0, vCount - 1, out var cPoint01, out _);
						srf.GetControlPoint(IwControlPointFormType.NonRational, uCount - 1, vCount - 1, out var cPoint11, out _);
						var center = MeshToNurbs.SymmetryPlane.Origin;
						var norm = MeshToNurbs.SymmetryPlane.ZAxis;
						var dist1 = IwGeometryUtilities.PlanePointDistance(center, norm, cPoint00);
						var dist2 = IwGeometryUtilities.PlanePointDistance(center, norm, cPoint10);
						var dist3 = IwGeometryUtilities.PlanePointDistance(center, norm, cPoint01);
						var dist4 = IwGeometryUtilities.PlanePointDistance(center, norm, cPoint11);
						if (dist1 < 0.000001 && dist2 < 0.000001) {
							// The middle test uses integer division, so seven control points check
							// index 3.
							srf.GetControlPoint(IwControlPointFormType.NonRational, uCount / 2, 0, out var cPointAA, out _);
							if (IwGeometryUtilities.PlanePointDistance(center, norm, cPointAA) < 0.000001) {
								for (var i = 0; i < uCount; i++) {
									srf.GetControlPoint(IwControlPointFormType.NonRational, i, 0, out var cPoint0, out _);
									srf.GetControlPoint(IwControlPointFormType.NonRational, i, 1, out var cPoint1, out _);
									var offsetVec = cPoint1 - cPoint0;
									if (offsetVec.Dot(norm) > 0) {
										var newPoint = cPoint0 + offsetVec.Length() * norm;
										srf.SetControlPoint(IwControlPointFormType.NonRational, i, 1, newPoint, 1.0);
									} else {
										var newPoint = cPoint0 - offsetVec.Length() * norm;

										srf.SetControlPoint(IwControlPointFormType.NonRational, i, 1, newPoint, 1.0);
									}
								}
							}
						}

						// Same snap for the last v row, moving row vCount - 2.
						if (dist3 < 0.000001 && dist4 < 0.000001) {
							srf.GetControlPoint(IwControlPointFormType.NonRational, uCount / 2, vCount - 1,
								out var cPointAA, out _);
							if (IwGeometryUtilities.PlanePointDistance(center, norm, cPointAA) < 0.000001) {
								for (var i = 0; i < uCount; i++) {
									srf.GetControlPoint(IwControlPointFormType.NonRational, i, vCount - 1, out var cPoint0,
										out _);
									srf.GetControlPoint(IwControlPointFormType.NonRational, i, vCount - 2, out var cPoint1,
										out _);
									var offsetVec = cPoint1 - cPoint0;
									if (offsetVec.Dot(norm) > 0) {
										var newPoint = cPoint0 + offsetVec.Length() * norm;
										srf.SetControlPoint(IwControlPointFormType.NonRational, i, vCount - 2, newPoint, 1.0);
									} else {
										var newPoint = cPoint0 - offsetVec.Length() * norm;

										srf.SetControlPoint(IwControlPointFormType.NonRational, i, vCount - 2, newPoint, 1.0);
									}
								}
							}
						}

						// Same snap for the u-min column, moving column 1.
						if (dist1 < 0.000001 && dist3 < 0.000001) {
							srf.GetControlPoint(IwControlPointFormType.NonRational, 0, vCount / 2, out var cPointAA,
								out _);
							if (IwGeometryUtilities.PlanePointDistance(center, norm, cPointAA) < 0.000001) {
								for (var i = 0; i < vCount; i++) {
									srf.GetControlPoint(IwControlPointFormType.NonRational, 0, i, out var cPoint0, out _);
									srf.GetControlPoint(IwControlPointFormType.NonRational, 1, i, out var cPoint1, out _);
									var offsetVec = cPoint1 - cPoint0;
									if (offsetVec.Dot(norm) > 0) {
										var newPoint = cPoint0 + offsetVec.Length() * norm;
										srf.SetControlPoint(IwControlPointFormType.NonRational, 1, i, newPoint, 1.0);
									} else {
										var newPoint = cPoint0 - offsetVec.Length() * norm;

										srf.SetControlPoint(IwControlPointFormType.NonRational, 1, i, newPoint, 1.0);
									}
								}
							}
						}

						// Same snap for the u-max column, moving column uCount - 2.
						if (dist2 < 0.000001 && dist4 < 0.000001) {
							srf.GetControlPoint(IwControlPointFormType.NonRational, uCount - 1, vCount / 2,
								out var cPointAA, out _);
							if (IwGeometryUtilities.PlanePointDistance(center, norm, cPointAA) < 0.000001) {
								for (var i = 0; i < vCount; i++) {
									srf.GetControlPoint(IwControlPointFormType.NonRational, uCount - 1, i, out var cPoint0,
										out _);
									srf.GetControlPoint(IwControlPointFormType.NonRational, uCount - 2, i, out var cPoint1,
										out _);
									var offsetVec = cPoint1 - cPoint0;
									if (offsetVec.Dot(norm) > 0) {
										var newPoint = cPoint0 + offsetVec.Length() * norm;
										srf.SetControlPoint(IwControlPointFormType.NonRational, uCount - 2, i, newPoint, 1.0);
									} else {
										var newPoint = cPoint0 - offsetVec.Length() * norm;

										srf.SetControlPoint(IwControlPointFormType.NonRational, uCount - 2, i, newPoint, 1.0);
									}
								}
							}
						}


					}

					{
						var mCompositeEdges = new IwTArray<IwMTNCompositeEdge>();
						var bAdjCompositeFaceArray = new IwTArray<IwMTNCompositeFace>();
						GetAdjacentCompositeEdges(mCompositeEdges);

						foreach (var pCompositeEdge in mCompositeEdges) {
							pCompositeEdge.GetAdjacentCompositeFaces(bAdjCompositeFaceArray);
						}
					}

					ShouldBuildNaturally = true;

					// Shapes and rails are disposed only after the surface built from them exists.
					foreach (var curve in shapes) {
						curve.Dispose();
					}

					foreach (var curve in rails1) {
						curve.Dispose();
					}
				} catch {
					// Any exception on this path demotes the composite to Unknown and retries
					// through the fitted path.
					ShapeType = IwMTNFaceShapeType.Unknown;
					return BuildSurface(quadWrapLevel, out maxDistanceToPoints);
				}
			}

			// Blend on quad input takes the same curve-net path without the symmetry snap; a null
			// surface demotes it to Unknown.
			if (ShapeType == IwMTNFaceShapeType.Blend &&
				!MeshToNurbs.ProcessingTriangles) {
				var shapes = new IwTArray<IwBSplineCurve>();
				var shapeKnots = new IwTArray<IwTArray<double>>();
				var rails1 = new IwTArray<IwBSplineCurve>();
				var railsKnots = new IwTArray<IwTArray<double>>();
				try {
					var interrogateShapes = new IwTArray<IwTArray<IwPolyEdge>>();
					var railPolyLines = new IwTArray<IwTArray<IwPolyEdge>>();
					var polyLineOrients1 = new IwTArray<IwOrientationType>();
					var polyLineOrients2 = new IwTArray<IwOrientationType>();


					var status = CreateShapesAndRails(quadWrapLevel, shapes,
						shapeKnots, rails1, railsKnots, interrogateShapes, polyLineOrients1,
						railPolyLines, polyLineOrients2);
					if (status != IwStatus.Success) {
						return null;
					}

					newSurface = CreateHermiteOrRuledSurface(shapes, shapeKnots,
						 rails1,
						 railsKnots,
						 interrogateShapes, polyLineOrients1,
						 railPolyLines, polyLineOrients2);
					shapeKnots.DisposeContents();
					railsKnots.DisposeContents();
					interrogateShapes.DisposeContents();
					railPolyLines.DisposeContents();
					if (newSurface == null) {
						ShapeType = IwMTNFaceShapeType.Unknown;
						return BuildSurface(quadWrapLevel, out maxDistanceToPoints);
					}

					ShouldBuildNaturally = true;
					foreach (var curve in shapes) {
						curve.Dispose();
					}

					foreach (var curve in rails1) {
						curve.Dispose();
					}
				} catch {
				}
			}

			// Fitted path. Without a PointSurface the existing ProjectionSurface is reused. With
			// one, the projection surface is rebuilt aimed at refProjectPlaneVec, which is first
			// computed from PointSurface if still unset.
			if (ShapeType == IwMTNFaceShapeType.Unknown ||
                ShapeType == IwMTNFaceShapeType.Ruled ||
			    ShapeType == IwMTNFaceShapeType.Blend && MeshToNurbs.ProcessingTriangles) {
				var mTNFaceArray2 = new IwTArray<IwPolyFace>();
				GetOriginalFaces(mTNFaceArray2);

				if (PointSurface == null) {
					BuildProjectionSurface(false);
				} else {
					if (refProjectPlaneVec.LengthSquared() < 0.000001) {
						var tempVec = AverageCurvatureVectorFromCornerPoints();

						BuildProjectionSurface(true, tempVec);
					} else {
						BuildProjectionSurface(true, refProjectPlaneVec);
					}
				}

				if (ProjectionSurface == null) {
					IwAssert.Message("******************************* NULL projection surface**************");
					IwAssert.Fails();
					return null;
				}

				var tempSurf = MeshToNurbs.CreateFittedSurfaceFromFaceGroup(ProjectionSurface,
					PointSurface, false, mTNFaceArray2, null, out var
						selfIntersectSurface, ContainedHighValence);
				// PointSurface serves one fit only and is disposed afterwards.
				if (PointSurface != null) {
					PointSurface.Dispose();
					PointSurface = null;
				}

				SelfIntersectSurface = selfIntersectSurface;
				newSurface = tempSurf;
			}

			if (newSurface == null) {
				IwAssert.Fails();
			}

			return newSurface;
		}
		/// <summary>
		/// Drops each composite edge's start point onto PointSurface and samples the UV box of
		/// those points on an 11 x 11 grid (n = 10, steps of 0.1 with both ends). It averages the
		/// vector that EvaluateGeometric returns in its gausCurvVec position over the 121 samples.
		/// The result is stored in refProjectPlaneVec and returned.
		/// </summary>
		internal IwVector3d AverageCurvatureVectorFromCornerPoints() {
			if (PointSurface == null) {
				IwAssert.Fails();
			}

			var surfaceToTest = PointSurface;

			var boundingArray = new IwTArray<IwVector3d>();

			for (var i = 0; i < CompositeEdges.Size; i++) {
				var boundPoint = CompositeEdges[i].GetStartPoint();
				boundingArray.Add(boundPoint);
			}

			var surfPoints = new IwTArray<IwVector2d>();
			var n1Array = new IwTArray<IwVector3d>();

			foreach (var p in boundingArray) {
				surfaceToTest.DropPoint(p, out var uv);
				surfPoints.Add(uv);
			}

			var surfDom = new IwExtent2d();
			surfDom.Init();
			foreach (var uv in surfPoints) {
				surfDom.AddPoint2d(uv);
			}

			var n = 10;

			var delScalar = 1.0 / n;

			for (var i = 0; i <= n; i++) {
				for (var j = 0; j <= n; j++) {
					var evalPt = surfDom.Evaluate(delScalar * i, delScalar * j);
					surfaceToTest.EvaluateGeometric(evalPt, true, true, out var _, out _, out _, out _, out _,
						out _, out var gausCurvVec, out _);
					n1Array.Add(gausCurvVec);
				}
			}


			var average = new IwVector3d(0, 0, 0);
			foreach (var p in n1Array) {
				average += p;
			}

			average /= n1Array.Size;

			refProjectPlaneVec = average;

			return average;
		}

		/// <summary>
		/// Compares PointSurface (when checkPointSurface is set) or Surface with the original
		/// faces. Every face's edge start vertices are dropped onto the surface, and the method
		/// reports the largest point gap and the largest angle between the stored vertex normal and
		/// the surface normal. A shared vertex is measured once per face that holds it. drawDiff
		/// also draws the faces, the surface and, for each vertex, both normals and the gap.
		/// </summary>
		internal void ComputeSurfaceAccuracyFromOriginalFaces(bool checkPointSurface,
			out double maximumDistGap,
			out double maximumAngleDegreeDiff, bool drawDiff = false) {
			maximumDistGap = 0.0;
			maximumAngleDegreeDiff = 0.0;

			IwSurface testSurface = null;
			if (checkPointSurface) {
				if (PointSurface != null) {
					testSurface = PointSurface;
				}
			} else {
				if (Surface != null) {
					testSurface = Surface;
				}
			}

			if (testSurface == null) {
				IwAssert.Fails();
			}

			var pArray = new IwTArray<IwPolyEdge>();
			var IwPolyFaceArray = new IwTArray<IwPolyFace>();
			GetOriginalFaces(IwPolyFaceArray);


			if (drawDiff) {
				Gfx.Erase();
				Gfx.Black();
				foreach (var face in IwPolyFaceArray) {
					face.Draw();
				}

				Gfx.Blue();
				testSurface.DrawWithKnots();
			}

			foreach (var pIwPolyFace in IwPolyFaceArray) {
				pIwPolyFace.GetPolyEdges(pArray);
				foreach (var polyEdge in pArray) {
					{
						var tPolyVert = polyEdge.StartVertex;
						var v = tPolyVert.Point;
						var tVertNormal = polyEdge.Attr().startVertexNormal;

						testSurface.DropPoint(v, out var uvPoint);
						testSurface.EvaluateNormal(uvPoint, true, true, out var evalNormal);
						testSurface.EvaluatePoint(uvPoint, out var evaledPoint);
						if (drawDiff) {
							Gfx.White();
							evaledPoint.Draw();
							Gfx.Yellow();

							Gfx.DrawLine(v, v + tVertNormal);
							Gfx.Green();
							Gfx.DrawLine(evaledPoint, evaledPoint + evalNormal);
							Gfx.White();
							Gfx.DrawLine(v + tVertNormal, evaledPoint + evalNormal);
							Gfx.Red();
							Gfx.DrawLine(v, evaledPoint);
						}

						var distance = v.DistanceBetween(evaledPoint);
						var normalAngle = tVertNormal.AngleBetweenInDegrees(evalNormal);


						if (distance > maximumDistGap) {
							maximumDistGap = distance;
						}

						if (normalAngle > maximumAngleDegreeDiff) {
							maximumAngleDegreeDiff = normalAngle;
						}
					}
				}
			}
		}

		/// <summary>
		/// Distance of a composite edge from a B-rep edge, taken as the largest minimum distance
		/// that GlobalPointSolve finds for the sample points. Without a curve the samples are the
		/// composite's start, its end and the end of its first poly edge; with a curve only the
		/// curve's normalized midpoint is used. A point with no solution adds nothing, so the
		/// result is 0 when none is found. BuildFace keeps the B-rep edge with the smallest value.
		/// </summary>
		internal double CompositeEdgeToEdgeDistance(IwMTNCompositeEdge compEdge, IwEdge brepEdge) {
			var distance = 0.0;

			if (compEdge.Curve == null) {
				var startPoint = compEdge.GetStartPoint();

				var endPoint = compEdge.GetEndPoint();

				var testPoint = compEdge.GetFirstPolyEdge().EndPoint;


				var solutionArray = new IwSolutionArray(4);

				var statvec = new IwVector3d();
				brepEdge.Curve.GlobalPointSolve(brepEdge.Interval, IwSolverOperationType.Minimize,
					startPoint, brepEdge.Tolerance,
					null, statvec,
					IwSolutionRequestedType.Single, solutionArray);

				if (solutionArray.Size > 0) {
					distance = Math.Max(distance, solutionArray[0].StartValues.SolutionValue);
				}


				brepEdge.Curve.GlobalPointSolve(brepEdge.Interval, IwSolverOperationType.Minimize,
					endPoint, brepEdge.Tolerance,
					null, statvec,
					IwSolutionRequestedType.Single, solutionArray);

				if (solutionArray.Size > 0) {
					distance = Math.Max(distance, solutionArray[0].StartValues.SolutionValue);
				}


				brepEdge.Curve.GlobalPointSolve(brepEdge.Interval, IwSolverOperationType.Minimize,
					testPoint, brepEdge.Tolerance,
					null, statvec,
					IwSolutionRequestedType.Single, solutionArray);
				if (solutionArray.Size > 0) {
					distance = Math.Max(distance, solutionArray[0].StartValues.SolutionValue);
				}
			} else {
				compEdge.Curve.EvaluatePointNormalized(0.5, out var testPoint);
				var solutionArray = new IwSolutionArray(4);
				var statvec = new IwVector3d();
				brepEdge.Curve.GlobalPointSolve(brepEdge.Interval, IwSolverOperationType.Minimize,
					testPoint, brepEdge.Tolerance,
					null, statvec,
					IwSolutionRequestedType.Single, solutionArray);

				if (solutionArray.Size > 0) {
					distance = Math.Max(distance, solutionArray[0].StartValues.SolutionValue);
				}
			}

			return distance;
		}
		/// <summary>
		/// Turns the surface into a face of brepOfFace. A natural build uses the whole natural UV
		/// domain. Otherwise the composite edges supply model-space trim curves per loop and
		/// IwTrimmingTools trims the surface, with up to two attempts, where an exception moves on
		/// to the second. Afterwards the face gets tags and the first original face's material.
		/// Each composite edge is then matched to the nearest new B-rep edge, so its original poly
		/// edges and end vertices point at that edgeuse and its vertices.
		/// </summary>
		internal void BuildFace(IwSurface surfaceOfFace, double distanceOfPointsToSurface,
			IwBrep brepOfFace, out IwFace newFace) {
			newFace = null;
			var loopEdges = new IwTArray<IwPolyEdge>();

			var tMTNCompResultFaces = new IwTArray<IwPolyFace>();
			if (ShouldBuildNaturally) {
				lock (brepOfFace) {
					brepOfFace.CreateFaceFromSurface(surfaceOfFace, surfaceOfFace.NaturalUVDomain,
						out newFace);
				}
			} else {
				for (var kLoop = 0; kLoop < 2; kLoop++) {
					var numberOfCurvesPerLoopArray = new IwTArray<int>();
					var modelSpaceCurveArray = new IwTArray<IwCurve>();
					var orientModelArrTrimCurves = new IwTArray<IwOrientationType>();
					var tmCurveArray = new IwTArray<IwVector3d>();
					var pMTNCompResultFace1 = new IwTGroups<IwPolyEdge>();
					var pMTNGrowCompEdge = CompositeEdges[0];

					// If the first edge starts where the second ends, the stored order runs
					// backward, so CompositeEdges itself is reversed, and the change stays on the
					// composite.
					if (CompositeEdges.Size > 1) {
						var pMTNGrowCompEdge2 = CompositeEdges[1];
						var pMTNCEdgePolyEdge1 = pMTNGrowCompEdge.GetFirstPolyEdge();
						var pMTNCEdgePolyEdge2 = pMTNGrowCompEdge2.GetLastPolyEdge();
						if (pMTNCEdgePolyEdge1.StartVertex == pMTNCEdgePolyEdge2.EndVertex) {
							CompositeEdges.ReverseArray();
						}
					}


					pMTNCompResultFace1.NewGroup();

					// All loops' poly edges go into one group of pMTNCompResultFace1, in
					// composite-edge order.
					for (var i = 0; i < CompositeEdges.Size; i++) {
						CompositeEdges[i].GetMyPolyEdges(loopEdges);
						foreach (var iwPolyEdge in loopEdges) {
							pMTNCompResultFace1.AddObjectToCurrentGroup(iwPolyEdge);
						}
					}

					for (var k = 0; k < pMTNCompResultFace1.Size; k++) {
						IwMTNCompositeEdge ccEdge = null;
						IwMTNCompositeEdge lastCipCEdge = null;

						var numberOfCurvesForThisLoop = 0;
						pMTNCompResultFace1.GetObjectsInGroup(k, loopEdges);
						foreach (var pMTNCEdgePolyEdge in loopEdges) {
							var tCurrentAttribute = pMTNCEdgePolyEdge.GetMTNCompositeEdge();
							// A trim curve is added only when the owning composite edge changes.
							// lastCipCEdge remembers the first owner, so running back onto it at
							// the loop's end adds no second curve for it.
							if (!ReferenceEquals(tCurrentAttribute, ccEdge) &&
								!ReferenceEquals(tCurrentAttribute, lastCipCEdge)) {
								ccEdge = tCurrentAttribute;
								if (lastCipCEdge == null) {
									lastCipCEdge = tCurrentAttribute;
								}

								IwCurve newCompCurve = null;

								IwEdgeuse pOrigIwEdgeUse = null;

								// When the radial maps to an original B-rep edgeuse, that edge's
								// curve, or the single blend section's curve for a closed curve
								// with one vertex, is used instead of the composite's own curve.
								if (pMTNCEdgePolyEdge.Radial != null) {
									pOrigIwEdgeUse =
										MeshToNurbs.GetEdgeuseOfOrigPolyEdge(pMTNCEdgePolyEdge.Radial);
								}

								if (pOrigIwEdgeUse != null) {
									//trim curves are based on Nurb surfaces
									var blendSections = new IwTArray<IwBlendSection>();
									var continuityType = new IwTArray<IwContinuityType>();

									tCurrentAttribute.CreateBlendSectionsFromEdges(blendSections, continuityType);
									if (blendSections.Size == 1) {
										// closed curve with single vertex
										blendSections[0].Curve3D.Copy(out newCompCurve);
										orientModelArrTrimCurves.Add(IwOrientationType.SameOrientation);
									} else {
										// The copied original curve is reversed when the edgeuse
										// and its faceuse have the same orientation, both
										// SameOrientation or both OppositeOrientation.
										pOrigIwEdgeUse.Edge.Curve.Copy(out newCompCurve);
										//test original orientation
										if (pOrigIwEdgeUse.Orientation == IwOrientationType.SameOrientation &&
											pOrigIwEdgeUse.Loopuse.Faceuse.Orientation ==
											IwOrientationType.SameOrientation) {
											newCompCurve.ReverseParameterization();
										}

										if (pOrigIwEdgeUse.Orientation == IwOrientationType.OppositeOrientation &&
											pOrigIwEdgeUse.Loopuse.Faceuse.Orientation ==
											IwOrientationType.OppositeOrientation) {
											newCompCurve.ReverseParameterization();
										}

										orientModelArrTrimCurves.Add(IwOrientationType.SameOrientation);
									}

									// The composite edge takes the copied curve, and a separate
									// copy goes into the trim list.
									tCurrentAttribute.Curve = newCompCurve;


									newCompCurve.Copy(out var newUniqueCurve);
									if (newUniqueCurve == null) {
										IwAssert.Fails();
									}

									modelSpaceCurveArray.Add(newUniqueCurve);
								} else {
									//surface is parametric
									if (tCurrentAttribute.Curve == null) {
										tCurrentAttribute.BuildJustMyCurve(-1, false, surfaceOfFace);
										if (tCurrentAttribute.Curve == null) {
											IwAssert.Fails();
											continue;
										}
									}

									tCurrentAttribute.Curve.Copy(out newCompCurve);
									if (newCompCurve == null) {
										IwAssert.Fails();
									}

									modelSpaceCurveArray.Add(newCompCurve);
									orientModelArrTrimCurves.Add(IwOrientationType.SameOrientation);
								}

								numberOfCurvesForThisLoop++;


								// A closed curve that covers only part of the group's edges closes
								// a loop of its own, so its count is flushed and the next curve
								// starts a new loop.
								if (tCurrentAttribute.Curve.IsClosed()) {
									if (tCurrentAttribute.GetMyPolyEdgeCount() != loopEdges.Size) {
										numberOfCurvesPerLoopArray.Add(numberOfCurvesForThisLoop);
										numberOfCurvesForThisLoop = 0;
									}
								}
							}
						}

						if (numberOfCurvesForThisLoop > 0) {
							numberOfCurvesPerLoopArray.Add(numberOfCurvesForThisLoop);
						}
					}

					// twoCurveLoop marks any loop built from a single curve; such faces get their
					// loop orientations checked after trimming.
					var twoCurveLoop = false;
					for (var i = 0; i < numberOfCurvesPerLoopArray.Size; i++) {
						if (numberOfCurvesPerLoopArray[i] == 1) {
							twoCurveLoop = true;
						}
					}

					var modelSpaceExtent = surfaceOfFace.NaturalUVDomain;

					try {
						lock (brepOfFace) {
							{
								// With a single trim curve, its UV drop gives the loop's actual
								// winding about (0, 0, 1), and the orientation flag is flipped
								// when that winding is opposite.
								if (modelSpaceCurveArray.Size == 1) {
									surfaceOfFace.DropCurve(modelSpaceCurveArray[0], MeshToNurbs.BrepGeometryTolerance,
										out var dropCurve);
									var curves = new IwTArray<IwCurve>();
									curves.Add(dropCurve);
									var orient = new IwTArray<bool>();
									if (orientModelArrTrimCurves[0] == IwOrientationType.SameOrientation) {
										orient.Add(true);
									} else {
										orient.Add(false);
									}

									var normal = new IwVector3d(0, 0, 1);
									var curveExtent = new IwExtent2d();
									IwCompositeCurve.ComputeProjectedLoopOrientation(curves, orient, normal,
										out var tempOrientation, ref curveExtent, out var testCode);
									if (tempOrientation == IwOrientationType.OppositeOrientation) {
										if (orientModelArrTrimCurves[0] == IwOrientationType.SameOrientation) {
											orientModelArrTrimCurves[0] = IwOrientationType.OppositeOrientation;
										} else {
											orientModelArrTrimCurves[0] = IwOrientationType.SameOrientation;
										}
									}
								}

								IwTrimmingTools.TrimSurfaceWithModelSpaceCurves(brepOfFace.InfiniteRegion,
									brepOfFace.Tolerance, numberOfCurvesPerLoopArray,
									modelSpaceCurveArray, orientModelArrTrimCurves, tmCurveArray, surfaceOfFace,
									modelSpaceExtent,
									IwOrientationType.SameOrientation, true,
									true, true,
									true);

								// After trimming, the face is read from the surface's owner.
								newFace = surfaceOfFace.SurfaceOwner as IwFace;

								if (newFace != null && twoCurveLoop) {
									//check orientation
									var tLoops = new IwTArray<IwLoop>();
									newFace.GetLoops(tLoops);
									// The first loop must run SameOrientation. A later loop found
									// SameOrientation is turned around by reversing its single
									// edge's curve and re-dropping the UV trims.
									for (var i = 0; i < tLoops.Size; i++) {
										newFace.ComputeLoopOrientation(tLoops[i], out var loopOrientation,
											null,
											false, out var polygonDone);
										if (i == 0) {
											if (loopOrientation != IwOrientationType.SameOrientation) {
												IwAssert.Fails();
											}
										}

										if (i > 0) {
											if (loopOrientation == IwOrientationType.SameOrientation) {
												var tEdges = new IwTArray<IwEdge>();
												tLoops[i].GetEdges(tEdges);
												if (tEdges.Size != 1) {
													IwAssert.Fails();
												} else {
													var testEdge = tEdges[0];
													testEdge.Curve.ReverseParameterization();

													IwTrimmingTools.RedropUVTrimCurves(newFace);
												}
											}
										}
									}
								}
							}
						}
					} catch {
						continue;
					}

					// A trim that ends without an exception stops the attempts.
					break;
				}
			}

			if (newFace != null) {
				// The tag's ControlIDs collect the distinct PersistentIDs of the original faces.
				// The face and the tag are added under one lock so Faces and BackFaceTags stay
				// index-aligned.
				if (MeshToNurbs.BrepTags != null) {
					var faceToSubDFaceTag = new FaceToSubDFaceTag();
					var tOrigMtnFace = new IwTArray<IwPolyFace>();
					GetOriginalFaces(tOrigMtnFace);
					var controlIDs = new HashSet<int>();
					int testID;
					for (var tempOrigItr = 0; tempOrigItr < tOrigMtnFace.Size; tempOrigItr++) {
						testID = tOrigMtnFace[tempOrigItr].PersistentID;


						if (!controlIDs.Contains(testID)) {
							controlIDs.Add(testID);
						}
					}

					faceToSubDFaceTag.ControlIDs = controlIDs;
					lock (MeshToNurbs.BrepTags) {
						MeshToNurbs.BrepTags.Faces.Add(newFace);
						MeshToNurbs.BrepTags.BackFaceTags.Add(faceToSubDFaceTag);
					}
				}

				GetOriginalFaces(tMTNCompResultFaces);
				newFace.MaterialID = tMTNCompResultFaces[0].MaterialID;
				var edges2 = new IwTArray<IwEdge>();
				var polyEdgesBuild = new IwTArray<IwPolyEdge>();
				newFace.GetEdges(edges2);
				// Each composite edge is paired with the face's B-rep edge at the smallest
				// CompositeEdgeToEdgeDistance. That edgeuse is related to all of the composite
				// edge's original poly edges. The B-rep vertices of the edgeuse and its mate are
				// stored on the composite's first start vertex and last end vertex.
				foreach (var pMTNCompositeEdge in CompositeEdges) {
					IwEdge pEdge = null;
					var edgeToEdgeD = double.MaxValue / 10.0;
					pMTNCompositeEdge.GetStartPoint();
					pMTNCompositeEdge.GetEndPoint();
					foreach (var edge in edges2) {
						var distancedoast =
							CompositeEdgeToEdgeDistance(pMTNCompositeEdge, edge);
						if (distancedoast < edgeToEdgeD) {
							edgeToEdgeD = distancedoast;
							pEdge = edge;
						}
					}

					if (pEdge != null) {
						var edge2EdgeUse = pEdge.GetEdgeuseOfFace(newFace);
						pMTNCompositeEdge.GetOriginalPolyEdges(polyEdgesBuild);
						foreach (var foo in polyEdgesBuild) {
							MeshToNurbs.RelateEdgeuseOrigPolyEdge(edge2EdgeUse, foo);
						}

						var p1 = pMTNCompositeEdge.GetFirstPolyEdge();
						var p2 = pMTNCompositeEdge.GetLastPolyEdge();

						{
							var pct1 = p1;
							var pct2 = p2;
							{
								pct1.StartVertex.Attr().brepVertex = edge2EdgeUse.Vertexuse.Vertex;
								pct2.EndVertex.Attr().brepVertex = edge2EdgeUse.Mate.Vertexuse.Vertex;
							}
						}
					} else {
						IwAssert.Fails();
					}
				}
			}
		}
		/// <summary>
		/// Fills AspectRatio, Squareness, Area and FilletQualityValue for a composite made of one
		/// quad face; any other composite keeps 0 for the first three and its previous
		/// FilletQualityValue.
		/// </summary>
		internal void ComputeQualityValues() {
			AspectRatio = 0.0;
			Squareness = 0.0;
			Area = 0.0;
			if (FacesOfComposite.Size != 1) {
				return;
			}

			var pArray = FacesOfComposite[0].GetPolyEdges();
			if (pArray.Size != 4) {
				return;
			}

			var edgeOne = pArray[0];
			var edgeTwo = pArray[1];
			var edgeThree = pArray[2];
			var edgeFour = pArray[3];

			var lengthOne = edgeOne.Length();
			var lengthTwo = edgeTwo.Length();
			var lengthThree = edgeThree.Length();
			var lengthFour = edgeFour.Length();

			var NSLength = lengthOne + lengthThree;
			var EWLength = lengthTwo + lengthFour;

			// Compares the two opposite-side sums, giving a value in (0, 1]; sides 2, 1, 2 and 1
			// give sums 4 and 2, so 0.5.
			AspectRatio = Math.Min(NSLength / EWLength, EWLength / NSLength);

			var angleOne = edgeOne.CalculatePositiveCCWAngleDeg();
			var angleTwo = edgeTwo.CalculatePositiveCCWAngleDeg();
			var angleThree = edgeThree.CalculatePositiveCCWAngleDeg();
			var angleFour = edgeFour.CalculatePositiveCCWAngleDeg();

			// Corner deviations from 90 degrees are summed and capped at 90, so a rectangle scores
			// 1 and the score falls toward 0; angles 100, 80, 100 and 80 sum to 40 and give about
			// 0.556.
			var iae =
				Math.Abs(angleOne - 90.0) +
				Math.Abs(angleTwo - 90.0) +
				Math.Abs(angleThree - 90.0) +
				Math.Abs(angleFour - 90.0);

			iae = Math.Min(90.0, iae);


			Squareness = 1.0 - iae / 90.0;

			// Area follows Bretschneider's formula: with semiperimeter s, the product of s minus
			// each side, less the product of the sides times the squared cosine of half the sum of
			// two opposite angles. A unit square gives s = 2, a product of 1 and a cosine of 90
			// degrees, so an area of 1.
			var p1Length = (lengthOne + lengthTwo + lengthThree + lengthFour) / 2.0;

			var tseta01 = (IwMath.DegreesToRadians(angleOne) + IwMath.DegreesToRadians(angleThree)) / 2.0;
			var swt = Math.Cos(tseta01);
			var costseta01 = swt * swt;
			Area = Math.Sqrt((p1Length - lengthOne) * (p1Length - lengthTwo) * (p1Length - lengthThree) *
							   (p1Length - lengthFour) - lengthOne * lengthTwo * lengthThree * lengthFour * costseta01);

			// The smallest radius of curvature over the four sides is graded against BlendRadius
			// R: below R gives 1, below 2R gives 0.75, below 4R gives 0.5, below 10R gives 0.25,
			// and anything larger gives 0.
			var oneRadiusOfCurv = Math.Min(edgeOne.GetOrigEdgeRadiusOfCurvature(), edgeThree.GetOrigEdgeRadiusOfCurvature());
			var twoRadiusOfCurv = Math.Min(edgeFour.GetOrigEdgeRadiusOfCurvature(), edgeTwo.GetOrigEdgeRadiusOfCurvature());
			var radiusOfCurv = Math.Min(oneRadiusOfCurv, twoRadiusOfCurv);
			var tempValue = 0.0;
			if (radiusOfCurv < MeshToNurbs.BlendRadius) {
				tempValue += 1.0;
			} else if (radiusOfCurv < MeshToNurbs.BlendRadius * 2) {
				tempValue += 0.75;
			} else if (radiusOfCurv < MeshToNurbs.BlendRadius * 4) {
				tempValue += 0.50;
			} else if (radiusOfCurv < MeshToNurbs.BlendRadius * 10.0) {
				tempValue += 0.25;
			}

			FilletQualityValue = tempValue;
		}
		/// <summary>
		/// Scores a single-quad composite: Squareness minus a quarter of the summed area
		/// differences and a quarter of the summed aspect differences with its four neighbours.
		/// Each difference is |a - b| / (a + b), and each missing neighbour counts 1. A start
		/// vertex with valence other than 4 sets the score to 0 before the curvature bonus.
		/// Neighbours need ComputeQualityValues run first, since their Area and AspectRatio are
		/// read here.
		/// </summary>
		internal void ComputeTotalQuality() {
			TotalQuality = 0.0;
			if (FacesOfComposite.Size != 1) {
				return;
			}

			var pArray = FacesOfComposite[0].GetPolyEdges();


			if (pArray.Size != 4) {
				return;
			}

			var maxAreaNeighbor = 0.0;
			var maxAspectNeighbor = 0.0;
			var lowestRadiusOfCurvature = double.MaxValue / 10.0;
			var lengthTotal = 0.0;
			var bMissing = false;

			foreach (var pPolyEdge in pArray) {
				if (pPolyEdge.StartVertex.Attr().valence != 4) {
					bMissing = true;
				}

				var tempRad = pPolyEdge.GetOrigEdgeRadiusOfCurvature();
				lowestRadiusOfCurvature = Math.Min(lowestRadiusOfCurvature, tempRad);
				lengthTotal += pPolyEdge.Length();
				if (pPolyEdge.Radial == null) {
					maxAreaNeighbor++;
					maxAspectNeighbor++;
				} else {
					var radialEdge = pPolyEdge.Radial;
					var origFace = radialEdge.PolyFace;
					if (origFace == null) {
						maxAreaNeighbor++;
						maxAspectNeighbor++;
					} else {
						var neighbor = MeshToNurbs.GetCompositeFaceOfFace(origFace);

						if (neighbor == null) {
							maxAreaNeighbor++;
							maxAspectNeighbor++;
						} else {
							maxAreaNeighbor += Math.Abs(neighbor.Area - Area) / (neighbor.Area + Area);

							maxAspectNeighbor += Math.Abs(neighbor.AspectRatio - this.AspectRatio) /
												 (neighbor.AspectRatio + this.AspectRatio);
						}
					}
				}
			}

			// compute composite quality
			TotalQuality = Squareness - maxAreaNeighbor / 4.0 - maxAspectNeighbor / 4.0;
			if (bMissing) {
				TotalQuality = 0.0;
			}

			// The bonus compares a quarter of the smallest edge radius with the total side length
			// L: below L/10 adds 10, below 10L adds 5, below 100L adds 0.5 and below 1000L adds
			// 0.25. With L = 4 and smallest radius 2, the quarter radius 0.5 is not below 0.4 but
			// is below 40, so 5 is added.
			lowestRadiusOfCurvature /= 4.0;
			if (lowestRadiusOfCurvature < lengthTotal / 10.0) {
				TotalQuality += 10.0;
			} else if (lowestRadiusOfCurvature < 10.0 * lengthTotal) {
				TotalQuality += 5.0;
			} else if (lowestRadiusOfCurvature < 10.0 * lengthTotal) {
				TotalQuality += 1.0;
			} else if (lowestRadiusOfCurvature < 100.0 * lengthTotal) {
				TotalQuality += .50;
			} else if (lowestRadiusOfCurvature < 1000.0 * lengthTotal) {
				TotalQuality += .25;
			}
		}
		/// <summary>
		/// For every vertex that GetVerticesFromFaceGroup returns for the faces, drops the point
		/// onto Surface and accumulates the largest and the mean gap. EvaluateGeometric writes its
		/// curvature results straight into the fields of pCurveAttr. Without a Surface the method
		/// returns zeros with numberPointsTested left at 1, and the summary line goes to the
		/// console.
		/// </summary>
		internal void ComputeVertexCurvatureInformation(out double maxDeviation, out int numberPointsTested,
			out double meanDeviation) {
			maxDeviation = 0;
			meanDeviation = 0.0;
			numberPointsTested = 1;
			var origFaces = new IwTArray<IwPolyFace>();
			var origVertex0 = new IwTArray<IwPolyVertex>();
			var origVertex1 = new IwTArray<IwPolyVertex>();
			var origVertex2 = new IwTArray<IwPolyVertex>();
			var pSrf = Surface;
			if (pSrf == null) {
				return;
			}

			GetOriginalFaces(origFaces);
			MeshToNurbs.GetVerticesFromFaceGroup(origFaces, 0, origVertex0, origVertex1, origVertex2, null);

			origVertex0.Append(origVertex1);
			origVertex0.Append(origVertex2);

			foreach (var pOPVert in origVertex0) {
				var v = pOPVert.Point;

				var pCurveAttr = pOPVert.Attr().K();


				pSrf.DropPoint(v, out var tempUV);

				pSrf.EvaluatePoint(tempUV, out var evaledPoint);
				var distance = v.DistanceBetween(evaledPoint);
				if (distance > maxDeviation) {
					maxDeviation = distance;
				}

				meanDeviation += distance;


				pSrf.EvaluateGeometric(tempUV, true, true, out pCurveAttr.gaussK,
					out pCurveAttr.normalK, out pCurveAttr.prinK1, out pCurveAttr.prinK2, out _, out _,
					out pCurveAttr.prinK1Vec, out pCurveAttr.prinK2Vec);
			}

			numberPointsTested = origVertex0.Size;
			meanDeviation /= origVertex0.Size;
			Console.WriteLine("\nMaximum Deviation = {0}, Mean = {1}, Num Points = {2}", maxDeviation, meanDeviation,
				origVertex0.Size);
			pSrf.Notify(IwNotifyOperation.PreEditNotification, null, null);
		}
		/// <summary>
		/// Returns the average normal of the faces and the largest angle between it and each face
		/// normal, plus each vertex normal when useSurfaceNormal is set. centroid is the plain
		/// average of the face centres, each centre being the average of that face's corner points,
		/// with no area weighting. A near-zero average normal (squared length below 1e-24) returns
		/// a zero vector, an angle of -1 as a marker and the centroid at the origin.
		/// </summary>
		internal static IwVector3d ComputeAverageNormAndOffAngle(IwTArray<IwPolyFace> facesToTest,
			bool useSurfaceNormal, out double maxAngleOffNormalDeg, out IwVector3d centroid) {
			centroid = new IwVector3d(0, 0, 0);
			maxAngleOffNormalDeg = 0.0;
			var polyEdges = new IwTArray<IwPolyEdge>();
			var averageNormal = IwPolyFace.CalculateAveNormalOfFaces(facesToTest);
			if (averageNormal.LengthSquared() < 1e-24) {
				maxAngleOffNormalDeg = -1.0;
				return new IwVector3d(0, 0, 0);
			}

			var centroidSum = IwVector3d.Zero;
			foreach (var face in facesToTest) {
				var faceAngle = averageNormal.AngleBetweenInDegrees(face.GetNormal());
				maxAngleOffNormalDeg = Math.Max(maxAngleOffNormalDeg, faceAngle);
				face.GetPolyEdges(polyEdges);
				var faceCenter = IwVector3d.Zero;
				foreach (var polyEdge in polyEdges) {
					faceCenter += polyEdge.StartPoint;
				}

				faceCenter /= polyEdges.Size;
				centroidSum += faceCenter;
				if (useSurfaceNormal) {
					foreach (var polyEdge in polyEdges) {
						var vertexAngle = averageNormal.AngleBetweenInDegrees(polyEdge.Attr().startVertexNormal);
						maxAngleOffNormalDeg = Math.Max(maxAngleOffNormalDeg, vertexAngle);
					}
				}
			}

			centroid = centroidSum / facesToTest.Size;
			return averageNormal;
		}
		/// <summary>
		/// Largest angle between normalVector and either the face normal or any of the face's
		/// vertex normals.
		/// </summary>
		internal static void ComputeOffAngleOfOrigFace(IwPolyFace origFace, IwVector3d normalVector,
			out double maxOffAngleDeg) {
			maxOffAngleDeg = 0.0;
			var polyEdges = new IwTArray<IwPolyEdge>();
			var faceAngle = normalVector.AngleBetweenInDegrees(origFace.GetNormal());
			maxOffAngleDeg = Math.Max(maxOffAngleDeg, faceAngle);
			origFace.GetPolyEdges(polyEdges);
			foreach (var polyEdge in polyEdges) {
				var vertexAngle = normalVector.AngleBetweenInDegrees(polyEdge.Attr().startVertexNormal);
				maxOffAngleDeg = Math.Max(maxOffAngleDeg, vertexAngle);
			}
		}
		internal bool IsQuadWithCompositeEdges() {
			if (CompositeEdges == null) {
				return false;
			}

			if (CompositeEdges.Size != 4) {
				return false;
			}

			return true;
		}
		/// <summary>
		/// True when there are no composite edges, or when there are at most four and the composite
		/// holds one or two faces.
		/// </summary>
		internal bool IsSingularQuad() {
			if (CompositeEdges == null) {
				return true;
			}

			if (CompositeEdges.Size <= 4) {
				if (GetOriginalFaceCount() == 2 || GetOriginalFaceCount() == 1) {
					return true;
				}
			}

			return false;
		}
		/// <summary>
		/// Returns false when every poly edge of compositeEdge borders a singular-quad composite
		/// with the same FilletType; those composites and radial edges are then in the outputs,
		/// once per poly edge. Returns true with both outputs cleared as soon as an edge has no
		/// radial or a neighbour fails. Unless skipValenceTest is set, it also does so when a
		/// non-first start vertex, or the start of the edge two CCW steps on, is not valence 4.
		/// Either output may be null.
		/// </summary>
		internal bool GetAdjacentSingularCompositeFaceedges(IwMTNCompositeEdge compositeEdge, bool skipValenceTest,
			IwTArray<IwMTNCompositeFace> adjacentFaces, IwTArray<IwPolyEdge> adjacentEdges) {
			bool ClearAndStop() {
				adjacentFaces?.ReSet();
				adjacentEdges?.ReSet();
				return true;
			}

			adjacentFaces?.ReSet();
			adjacentEdges?.ReSet();

			var myPolyEdges = new IwTArray<IwPolyEdge>();
			compositeEdge.GetMyPolyEdges(myPolyEdges);
			for (var i = 0; i < myPolyEdges.Size; i++) {
				var polyEdge = myPolyEdges[i];
				if (!skipValenceTest && i > 0 && polyEdge.StartVertex.Attr().valence != 4) {
					return ClearAndStop();
				}

				var radialEdge = polyEdge.Radial;
				if (radialEdge == null) {
					return ClearAndStop();
				}

				var neighbor = MeshToNurbs.GetCompositeFaceOfFace(radialEdge.PolyFace);
				if (neighbor != null && neighbor.IsSingularQuad() && neighbor.FilletType == FilletType) {
					adjacentFaces?.Add(neighbor);
					adjacentEdges?.Add(radialEdge);
				} else {
					return ClearAndStop();
				}

				if (i < myPolyEdges.Size) {
					var acrossEdge = polyEdge.CCWPolyEdge.CCWPolyEdge;
					if (!skipValenceTest && acrossEdge.StartVertex.Attr().valence != 4) {
						return ClearAndStop();
					}
				}
			}

			return false;
		}
		/// <summary>
		/// Collects every composite touching the start vertex of any of this composite's border
		/// poly edges. That includes neighbours meeting only at a corner, and this composite
		/// itself, because its own faces meet those vertices.
		/// </summary>
		internal void GetAdjacentCompositeFacesWithCorners(IwTArray<IwMTNCompositeFace> adjacentFaces) {
			adjacentFaces.ReSet();
			var allPolyEdges = new IwTArray<IwPolyEdge>();
			var myPolyEdges = new IwTArray<IwPolyEdge>();
			foreach (var compositeEdge in CompositeEdges) {
				compositeEdge.GetMyPolyEdges(myPolyEdges);
				allPolyEdges.Append(myPolyEdges);
			}

			var vertexFaces = new IwTArray<IwPolyFace>();
			foreach (var polyEdge in allPolyEdges) {
				if (polyEdge.StartVertex == null) {
					IwAssert.Fails();
				}

				polyEdge.StartVertex.GetPolyFaces(vertexFaces);
				foreach (var vertexFace in vertexFaces) {
					var compositeFace = MeshToNurbs.GetCompositeFaceOfFace(vertexFace);
					if (compositeFace != null) {
						adjacentFaces.AddUnique(compositeFace);
					}
				}
			}
		}
		/// <summary>
		/// Only neighbours across a shared composite edge, each listed once.
		/// </summary>
		internal void GetAdjacentCompositeFaces(IwTArray<IwMTNCompositeFace> adjacentFaces) {
			adjacentFaces.ReSet();
			if (CompositeEdges != null) {
				foreach (var compositeEdge in CompositeEdges) {
					var radialCompositeEdge = compositeEdge.GetRadialCompositeEdge();
					if (radialCompositeEdge != null) {
						var compositeFace = radialCompositeEdge.GetCompositeFace();
						if (compositeFace != null) {
							adjacentFaces.AddUnique(compositeFace);
						}
					}
				}
			}
		}
		/// <summary>
		/// Lists, once each, the composite edges on the far side of this composite's border poly
		/// edges; disposed ones are reported and skipped.
		/// </summary>
		internal void GetAdjacentCompositeEdges(IwTArray<IwMTNCompositeEdge> adjacentEdges) {
			adjacentEdges.ReSet();
			var myPolyEdges = new IwTArray<IwPolyEdge>();
			foreach (var compositeEdge in CompositeEdges) {
				compositeEdge.GetMyPolyEdges(myPolyEdges);
				foreach (var polyEdge in myPolyEdges) {
					var radialEdge = polyEdge.Radial;
					if (radialEdge != null) {
						var radialCompositeEdge = radialEdge.GetMTNCompositeEdge();
						if (radialCompositeEdge != null) {
							if (radialCompositeEdge.IsDisposed) {
								IwAssert.Message("Problem with Disposed Edge");
							} else {
								adjacentEdges.AddUnique(radialCompositeEdge);
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Adds to the maps and the box without resetting them; vertex normals with squared length
		/// up to 1e-24 are left out.
		/// </summary>
		internal void AddFacesToNormalMaps(IwTArray<IwPolyFace> origPolyFaces) {
			var polyEdgeArray = new IwTArray<IwPolyEdge>();
			foreach (var temporigPolyFace in origPolyFaces) {
				var testPlaneNorm = temporigPolyFace.GetNormal();

				faceNormalMap.AddVector3d(testPlaneNorm);

				temporigPolyFace.GetPolyEdges(polyEdgeArray);
				foreach (var polyEdge in polyEdgeArray) {
					boundingBox.AddPoint3d(polyEdge.StartPoint);
					var tempMTNSurfaceNorm = polyEdge.Attr().startVertexNormal;
					if (tempMTNSurfaceNorm.LengthSquared() > 1e-24) {
						surfaceNormalMap.AddVector3d(polyEdge.Attr().startVertexNormal);
					}
				}
			}
		}
		/// <summary>
		/// The combined average normal of the given composites goes into both maps before their
		/// faces are added one by one.
		/// </summary>
		internal void AddCompositeFacesToNormalMaps(IwTArray<IwMTNCompositeFace> compositeFaces) {
			var origPolyFaces = new IwTArray<IwPolyFace>();
			var tempOrigPolyFaces = new IwTArray<IwPolyFace>();
			foreach (var tempMTNComp in compositeFaces) {
				tempMTNComp.GetOriginalFaces(tempOrigPolyFaces);
				origPolyFaces.Append(tempOrigPolyFaces);
			}

			var averageNorm = IwPolyFace.CalculateAveNormalOfFaces(origPolyFaces);
			if (!averageNorm.IsZeroVector()) {
				surfaceNormalMap.AddVector3d(averageNorm);
				faceNormalMap.AddVector3d(averageNorm);
			}

			AddFacesToNormalMaps(origPolyFaces);
		}

		internal int GetOriginalFaceCount() {
			return FacesOfComposite.Size;
		}
		internal void GetOriginalFaces(IwTArray<IwPolyFace> originalMeshFaces) {
			originalMeshFaces.ReSet();

			originalMeshFaces.Append(FacesOfComposite);
		}
		/// <summary>
		/// Distinct vertices of all owned faces; their order follows HashSet enumeration.
		/// </summary>
		internal IwTArray<IwPolyVertex> GetVerticesOfFaces() {
			var tempVertices = new HashSet<IwPolyVertex>();

			var origVertexArray = new IwTArray<IwPolyVertex>();

			foreach (var face in FacesOfComposite) {
				face.GetPolyVertices(origVertexArray);
				foreach (var plVert in origVertexArray) {
					tempVertices.Add(plVert);
				}
			}


			var returnArray = new IwTArray<IwPolyVertex>();
			foreach (var plVert in tempVertices) {
				returnArray.Add(plVert);
			}

			return returnArray;
		}
		/// <summary>
		/// Rebuilds the maps from scratch, seeding both with the average normal. A Planar type is
		/// demoted to Unknown when the faces no longer fit a plane within 0.01.
		/// </summary>
		internal void RebuildNormalMaps() {
			surfaceNormalMap.Initialize();
			faceNormalMap.Initialize();
			boundingBox.Init();

			var origPolyFaces = new IwTArray<IwPolyFace>();
			GetOriginalFaces(origPolyFaces);
			var averageNorm = IwPolyFace.CalculateAveNormalOfFaces(origPolyFaces);
			if (!averageNorm.IsZeroVector()) {
				surfaceNormalMap.AddVector3d(averageNorm);
				faceNormalMap.AddVector3d(averageNorm);
			}

			AddFacesToNormalMaps(origPolyFaces);
			if (ShapeType == IwMTNFaceShapeType.Planar) {
				if (!IsPlanar(0.01)) {
					ShapeType = IwMTNFaceShapeType.Unknown;
				}
			}
		}
		/// <summary>
		/// Extrude, Planar and Blend always qualify; Quadpatch qualifies only with more faces than
		/// GoodEnoughFaceCount.
		/// </summary>
		internal bool IsFaceGoodEnoughToBuild() {
			if (ShapeType == IwMTNFaceShapeType.Extrude) {
				return true;
			}

			if (ShapeType == IwMTNFaceShapeType.Planar) {
				return true;
			}

			if (ShapeType == IwMTNFaceShapeType.Planar || ShapeType == IwMTNFaceShapeType.Quadpatch) {
				if (GetOriginalFaceCount() > MeshToNurbs.GoodEnoughFaceCount) {
					return true;
				}
			}

			if (ShapeType == IwMTNFaceShapeType.Blend) {
				return true;
			}

			return false;
		}
		/// <summary>
		/// Whatever the current type, the composite becomes Planar when its faces fit a plane
		/// within 0.0001.
		/// </summary>
		internal void ChangePlanarExtrusionToPlane() {
			if (ShapeType == IwMTNFaceShapeType.Extrude) {
				if (IsPlanar(0.0001)) {
					ShapeType = IwMTNFaceShapeType.Planar;
				}
			} else {
				if (IsPlanar(0.0001)) {
					ShapeType = IwMTNFaceShapeType.Planar;
				}
			}
		}

		/// <summary>
		/// Fewer than ten samples never count as planar; otherwise the mean deviation from the
		/// fitted plane must not exceed tolerance.
		/// </summary>
		internal bool IsPlanar(double tolerance) {
			var tempDistribute = GetTriangleSamplesFromPolyFaces();
			if (tempDistribute.Size < 10) {
				return false;
			}

			var testPlaneFitter = PlaneFitter.Fit(tempDistribute, 2.5);
			if (testPlaneFitter.AverageDeviation > tolerance) {
				return false;
			}

			return true;
		}
		/// <summary>
		/// Each sample holds a face point and a face normal with weight 1.
		/// </summary>
		public IwTArray<TriangleSampleCentroidNormal> GetTriangleSamplesFromPolyFaces() {
			var weightedPoints = new IwTArray<TriangleSampleCentroidNormal>();

			var polyFaces = FacesOfComposite;
			for (var i = 1; i < polyFaces.Size; i++) {
				var pPolyFace = polyFaces[i];
				var pAverageNorm = pPolyFace.GetNormal(true);
				var pointAverageSubTri = pPolyFace.GetPoint(true);
				var a = new TriangleSampleCentroidNormal { P = pointAverageSubTri, N = pAverageNorm, W = 1 };
				weightedPoints.Add(a);
			}

			return weightedPoints;
		}
		/// <summary>
		/// Sizes a full 360-degree cylinder patch to the composite's vertices. Each vertex is
		/// projected onto the cylinder axis, and the axis parameter range, padded as below, sets
		/// the height. For radius 5 and axis parameters 2 to 10, the padded range is 1.95 to 10.05,
		/// giving a height of 8.1.
		/// </summary>
		public IwSurface MakeCylindricalSurface(IwBSCylinder cyl) {
			var placement = cyl.Position;

			//Collect the vertex points of this face.
			var verts = GetVerticesOfFaces();
			var points = new IwTArray<IwVector3d>();
			foreach (var t in verts) {
				points.Add(t.Point);
			}

			var maxHeight = -double.MaxValue / 10.0;
			var minHeight = double.MaxValue / 10.0;

			foreach (var p in points) {
				IwGeometryUtilities.LineClosestPoint(placement.Origin, placement.ZAxis, p,
					out var param);
				if (param > maxHeight) {
					maxHeight = Math.Max(maxHeight, param);
				}

				if (param < minHeight) {
					minHeight = Math.Min(minHeight, param);
				}
			}

			// Expand it a little, to compensate for numerical error.
			minHeight = minHeight - cyl.RadiusOfCylinder / 100.0;
			maxHeight = maxHeight + cyl.RadiusOfCylinder / 100.0;

			var cylHeight = maxHeight - minHeight;

			// Set the position of the cylinder to the bottom of the box,
			// so it can be 'revolved' from there.
			var newPosition = placement.Origin + placement.ZAxis * minHeight;

			// And then recreate a clean local axis,
			// from the z-axis and the x-axis.
			placement.ZAxis.MakeUnitOrthoVectorsFromZ(placement.XAxis,
				out var axis2X, out var axis2Y, out var axis2Z);

			IwBSplineSurface.CreateCylinderPatch(
				new IwAxis2Placement(newPosition, axis2X, axis2Y),
				cyl.RadiusOfCylinder,
				0,
				360,
				cylHeight,
				IwNurbCircleParam.Quadric,
				IwSrfParamType.VDirection,
				out var pBSurf);
			if (pBSurf != null) {
				return pBSurf;
			}

			return null;
		}
		/// <summary>
		/// Fits a plane to the composite's faces and returns it as an explicit surface bounded by
		/// the composite's vertices; fewer than two faces or fewer than ten samples give null. The
		/// plane's frame is snapped toward the orthogonal planes within 0.1. The explicit surface
		/// is detached from newPlane before newPlane is disposed.
		/// </summary>
		public IwSurface MakePlanarSurface() {
			var mtnFaces = FacesOfComposite;
			if (mtnFaces.Size < 2) {
				//a single face is not a composite face
				return null;
			}

			var compFaceVertices = mtnFaces.FirstElement.PolyBrep.GetPolyVerticesOfPolyFaces(mtnFaces);
			var points = new IwTArray<IwVector3d>();
			foreach (var point in compFaceVertices) {
				points.Add(point.Point);
			}

			var tempDistribution = GetTriangleSamplesFromPolyFaces();
			if (tempDistribution.Size < 10) {
				return null;
			}

			var planeFitResult = PlaneFitter.Fit(tempDistribution, 2.5);

			var newPlane = new ImplicitPlane
			{
				Origin = planeFitResult.Point,
				Axis = planeFitResult.Normal
			};

			// Many times, surfaces are picked from the tree by the
			// similarity of their normal vectors.  In order to make sure
			// our new plane is considered an equal to an equivalent plane
			// pair, we want the surface to be normalized to some canonical
			// orientation.
			var testVector = newPlane.Axis;
			testVector.MakeUnitOrthoVectors(null, out _, out var sideVector, out var aboveVector);
			newPlane.XAxis = sideVector;
			var testPlacement = newPlane.Placement.SnapToOrthogonalPlanes(0.1);
			newPlane.XAxis = testPlacement.XAxis;
			newPlane.Axis = testPlacement.ZAxis;

			newPlane.ComputeDomainWithPoints(points);
			newPlane.CreateExplicitSurface();
			var pSurface = newPlane.ExplicitSurface;
			newPlane.ExplicitSurface = null;
			newPlane.Dispose();
			return pSurface;
		}

		internal IwMTNQuadStrip BuildLinearStrip(IwPolyEdge startorigEdge) {
			return null;
		}
		/// <summary>
		/// Refills the composite with the faces reached from startFace across smooth edges, using a
		/// mark-guarded flood fill, and sets it to Quadpatch. A reached face that already belongs
		/// to a composite is reported and not collected.
		/// </summary>
		internal void GrowSubDQuadsByFaceCollecting(IwPolyFace startFace) {
			var polyEdges = new IwTArray<IwPolyEdge>();
			var returnFaces = new IwTArray<IwPolyFace>();
			var facesToTest = new IwTArray<IwPolyFace>();
			MeshToNurbs.OrigMesh.NewMark();
			facesToTest.Add(startFace);
			startFace.Mark();
			while (facesToTest.Pop(out var testFace)) {
				if (MeshToNurbs.IsFaceInComposite(testFace)) {
					IwAssert.Fails();
					continue;
				}

				returnFaces.Add(testFace);
				testFace.GetPolyEdges(polyEdges);
				foreach (var startingEdge in polyEdges) {
					if (startingEdge.Attr().IsSmooth) {
						var testRadialEdge = startingEdge.Radial;
						if (testRadialEdge != null) {
							var radialFace = testRadialEdge.PolyFace;
							// Marking a face when it is queued keeps it from being queued twice.
							if (radialFace != null && !radialFace.IsMarked()) {
								facesToTest.Add(testRadialEdge.PolyFace);
								radialFace.Mark();
							}
						}
					}
				}
			}

			var tempSizeArray = new IwTArray<IwPolyEdge>();
			var CWNeighborsLargerThanFour = 0;

			var pure_SubD = true;
			foreach (var returnFace in returnFaces) {
				returnFace.GetPolyEdges(tempSizeArray);

				foreach (var polyEdge in tempSizeArray) {
					if (!polyEdge.Attr().IsSmooth) {
						pure_SubD = false;
						if (!polyEdge.CCWPolyEdge.Attr().IsSmooth) {
							CWNeighborsLargerThanFour++;
						}
					}
				}
			}

			if (CWNeighborsLargerThanFour == 0 && !pure_SubD) {
				CWNeighborsLargerThanFour = 4;
			}

			// The old membership is cleared before the collected faces are added, so faces outside
			// the new region lose their map entries.
			ClearAllFacesOfComposite();
			AddFacesToComposite(returnFaces);
			ShapeType = IwMTNFaceShapeType.Quadpatch;
		}
		internal static IwMTNCompositeFace CreateQuadPatchCompositeUsingStrips(IwMeshToNurbs meshToNurbs,
			IwPolyFace face,
			HashSet<IwPolyFace> nonQuadVertexFaces) {
			var origEdgeArray = new IwTArray<IwPolyEdge>();
			face.GetPolyEdges(origEdgeArray);

			if (origEdgeArray.Size != 4) {
				return null;
			}

			if (nonQuadVertexFaces.Contains(face)) {
				return null;
			}

			var builtStrips = new IwTArray<IwMTNQuadStrip>();

			if (builtStrips.Size == 0) {
				return null;
			}

			var origFaces = new IwTArray<IwPolyFace>();
			IwMTNQuadStrip.GetAllGridFaces(builtStrips, origFaces);

			//create composite face
			var compQuad = new IwMTNCompositeFace(meshToNurbs);

			compQuad.AddFacesToComposite(origFaces);
			compQuad.ContainedHighValence = false;
			compQuad.Frozen = true;
			compQuad.ShapeType = IwMTNFaceShapeType.Quadpatch;
			return compQuad;
		}
		/// <summary>
		/// Collects, once per radial pair, the edges shared by two faces of surroundingFaces. A
		/// breadth-first queue spreads from each unvisited face edge to edges starting at either of
		/// its vertices whose face and radial face are both in the set, and markerHash holds both
		/// halves of each visited pair. Radials already carrying a mesh mark are skipped. Results
		/// reach interiorEdges through interiorEdgeHash, which is built over that array.
		/// </summary>
		internal void FindInteriorEdgesOfAdjFaces(IwTArray<IwPolyFace> surroundingFaces,
			IwTArray<IwPolyEdge> interiorEdges) {
			interiorEdges.ReSet();
			var interiorEdgeHash = new IwHashArray<IwPolyEdge>(interiorEdges, 20);


			var markerHash = new HashSet<IwPolyEdge>();
			var faceHash = new HashSet<IwPolyFace>();
			var edgesToConsider = new IwTArray<IwPolyEdge>();
			foreach (var surroundingFace in surroundingFaces) {
				if (!faceHash.Contains(surroundingFace)) {
					faceHash.Add(surroundingFace);
				}
			}


			var tempEdges = new IwTArray<IwPolyEdge>();
			var verticesStartingEdges = new IwTArray<IwPolyEdge>();
			foreach (var surroundingFace in surroundingFaces) {
				surroundingFace.GetPolyEdges(tempEdges);
				foreach (var edge in tempEdges) {
					if (!markerHash.Contains(edge)) {
						edgesToConsider.Add(edge);
						while (edgesToConsider.Size > 0) {
							var testEdge = edgesToConsider.FirstElement;
							edgesToConsider.RemoveFirst();
							if (!markerHash.Contains(testEdge)) {
								markerHash.Add(testEdge);
								var pNextEdge = testEdge.Radial;
								if (pNextEdge != null &&
									!pNextEdge.IsMarked() && !markerHash.Contains(pNextEdge)) {
									markerHash.Add(pNextEdge);

									{
										if (faceHash.Contains(pNextEdge.PolyFace)) {
											interiorEdgeHash.AddUnique(testEdge);
										}
									}

									//look at neighbors edges of surrounding faces

									testEdge.StartVertex.GetStartingPolyEdges(verticesStartingEdges);
									foreach (var neighborEdge in verticesStartingEdges) {
										if (!markerHash.Contains(neighborEdge) &&
											faceHash.Contains(neighborEdge.PolyFace)) {
											var neighborRadial = neighborEdge.Radial;
											if (neighborRadial != null) {
												if (faceHash.Contains(neighborRadial.PolyFace)) {
													//add to edges to consider
													edgesToConsider.Add(neighborEdge);
												}
											}
										}
									}

									testEdge.EndVertex.GetStartingPolyEdges(verticesStartingEdges);
									foreach (var neighborEdge in verticesStartingEdges) {
										if (!markerHash.Contains(neighborEdge) &&
											faceHash.Contains(neighborEdge.PolyFace)) {
											var neighborRadial = neighborEdge.Radial;
											if (neighborRadial != null) {
												if (faceHash.Contains(neighborRadial.PolyFace)) {
													//add to edges to consider
													edgesToConsider.Add(neighborEdge);
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Re-projects every composite edge's curve and tests every pair for crossings, in at most
		/// 20 passes. A single-point crossing inside either curve's interval after
		/// ContractRelative(0.01) is a problem, and so is any overlap range. That contraction
		/// leaves out hits near the ends, where neighbouring edges meet. After a problem, both
		/// curves get more accuracy and the pass restarts; a pass without problems ends the loop.
		/// </summary>
		internal void FixProjectedCurveIntersections() {
			var compositeEdges = new IwTArray<IwMTNCompositeEdge>();
			var done = false;
			var iterationsWithIntersections = 0;
			while (!done) {
				iterationsWithIntersections++;
				if (iterationsWithIntersections > 20) {
					break;
				}

				done = true;
				GetOrderdCompositeEdges(compositeEdges, false);
				foreach (var pCompositeEdge in compositeEdges) {
					pCompositeEdge.CreateProjectedCurve(this);
				}

				var potentialIntersections = new IwSolutionArray(10);
				var tangentInt = MeshToNurbs.BrepGeometryTolerance;

				for (var tmpCountTwo = 0; tmpCountTwo < compositeEdges.Size; tmpCountTwo++) {
					//else test its followers
					var pMTNEdgeOne = compositeEdges[tmpCountTwo];
					for (var tmpCountThree = tmpCountTwo + 1; tmpCountThree < compositeEdges.Size; tmpCountThree++) {
						var pMTNEdgeTwo = compositeEdges[tmpCountThree];
						var enclosingIntervalOne = pMTNEdgeOne.ProjectedCurve.NaturalInterval;
						var enclosingIntervalTwo = pMTNEdgeTwo.ProjectedCurve.NaturalInterval;
						pMTNEdgeOne.ProjectedCurve.GlobalCurveIntersect(enclosingIntervalOne,
							pMTNEdgeTwo.ProjectedCurve, enclosingIntervalTwo,
							tangentInt,
							potentialIntersections);
						var problemButton = false;
						enclosingIntervalOne.ContractRelative(0.01);
						enclosingIntervalTwo.ContractRelative(0.01);
						foreach (var mStartEndPoints in potentialIntersections) {
							if (mStartEndPoints.SolutionType == IwSolutionType.SingleValue) {
								var firstParam = mStartEndPoints.StartValues[0];
								var secondParam = mStartEndPoints.StartValues[1];
								if (enclosingIntervalOne.ContainsValue(firstParam)) {
									problemButton = true;
									break;
								}

								if (enclosingIntervalTwo.ContainsValue(secondParam)) {
									problemButton = true;
									break;
								}
							} else if (mStartEndPoints.SolutionType == IwSolutionType.RangeOfValues) {
								problemButton = true;
								break;
							}
						}

						if (problemButton) {
							pMTNEdgeOne.IncreaseAccuracyAndRecomputeCurve();
							pMTNEdgeTwo.IncreaseAccuracyAndRecomputeCurve();
							done = false;
							break;
						}
					}

					if (!done) {
						break;
					}
				}
			}
		}

		/// <summary>
		/// Builds one composite edge from edgeToTrace by walking along border edges, first forward
		/// through end vertices (appending) and then backward through start vertices (prepending).
		/// Each edge goes into usedEdges, so later calls skip it. A walk stops at branching
		/// vertices, at the wrong valence in quad mode, at B-rep vertices when matching adjacent
		/// faces, at SubD corners, at edges already used or owned, or at a turn above
		/// MaxEdgeAngleDeg. The result is Linear only when it holds one poly edge and maxAngleDev
		/// is below 0.1, and EdgeTurningAngleDeg holds the summed turn.
		/// </summary>
		internal IwMTNCompositeEdge
		 BuildSingleCompositeEdge(IwPolyEdge edgeToTrace,
			HashSet<IwPolyEdge> boundaryEdges, bool matchAdjacentFaces,
			bool ignoreValenceTest, HashSet<IwPolyEdge> usedEdges) {

			var lamina = edgeToTrace.IsLamina();
			var returnEdge = new IwMTNCompositeEdge(MeshToNurbs);
			var traceEdgeForward = edgeToTrace;
			var done = false;
			var totalAngle = 0.0;
			var initStats = new IwTArray<IwPolyEdge>();
			var maxAngleDev = 0.0;
			while (!done) {
				if (usedEdges.Contains(traceEdgeForward)) {
					break;
				}

				if (traceEdgeForward.GetMTNCompositeEdge() != null) {
					break;
				}

				usedEdges.Add(traceEdgeForward);

				// An attribute with id 10002 already on the edge is reported and removed before
				// the edge is added.
				var badAttr = traceEdgeForward.FindAttribute(10002);
				if (badAttr is not null ) {
					IwAssert.Fails();
					traceEdgeForward.RemoveAttribute(badAttr);
				}

				returnEdge.AddPolyEdgeToEnd(traceEdgeForward);

				traceEdgeForward.EndVertex.GetStartingPolyEdges(initStats);
				IwPolyEdge nextEdge = null;
				var statsize = 0;
				foreach (var stat in initStats) {
					if (boundaryEdges.Contains(stat)) {
						statsize++;
					}
				}

				var linaEdgeCount = traceEdgeForward.IsLamina() ? 1 : 0;
				statsize += linaEdgeCount;
				// The walk ends at a non-lamina end vertex with three starting edges, or where
				// more than two border edges meet, with a lamina edge counting one extra.
				if (initStats.Size == 3 && !traceEdgeForward.EndVertex.IsLaminaVertex() || statsize > 2) {
					break;
				}

				foreach (var state in initStats) {
					if (boundaryEdges.Contains(state) &&
						!ReferenceEquals(state.Radial, traceEdgeForward)) {
						nextEdge = state;
						break;
					}
				}

				if (nextEdge == null) {
					IwAssert.Fails();
					break;
				}

				// Unless ignoreValenceTest is set, the next vertex must have valence 4, or valence
				// 2 between two lamina edges. At valence 4 the next edge must be the one reached
				// straight across through the CCW radial, even when the test is ignored, and
				// valence above 4 always stops the walk.
				if (!MeshToNurbs.ProcessingTriangles) {
					var nextValenceSize = nextEdge.StartVertex.Attr().valence;
					if (!ignoreValenceTest && 
						nextValenceSize != 4 && 
						(!nextEdge.IsLamina() || !traceEdgeForward.IsLamina() || nextValenceSize != 2) ||
						(nextValenceSize == 4 && 
						 (traceEdgeForward.CCWPolyEdge.Radial == null || 
						 !ReferenceEquals(
						traceEdgeForward.CCWPolyEdge.Radial.CCWPolyEdge, nextEdge)))
						|| nextValenceSize > 4) {
						break;
					}
				}

				if ((matchAdjacentFaces && MeshToNurbs.WillBeBrepVertex(nextEdge.StartVertex)) ||
					(matchAdjacentFaces && nextEdge.StartVertex.Attr().isBrepVertex) ||
					nextEdge.StartVertex.IsSubDCorner) {
					break;
				}

				var maxAngle = MeshToNurbs.ComputeEdgesAngleRelativeToSurface(traceEdgeForward, nextEdge);
				if (maxAngle > MeshToNurbs.MaxEdgeAngleDeg) {
					break;
				}

				totalAngle += maxAngle;
				maxAngleDev = Math.Max(maxAngleDev, maxAngle);

				traceEdgeForward = nextEdge;
			}

			traceEdgeForward = edgeToTrace;
			while (!done) {
				// edgeToTrace was already added by the forward walk, so only the edges after it
				// are checked and prepended.
				if (!ReferenceEquals(traceEdgeForward, edgeToTrace)) {
					if (lamina && !traceEdgeForward.IsLamina() ||
						!lamina && traceEdgeForward.IsLamina() &&
						!traceEdgeForward.EndVertex.IsTVertex() ||
						usedEdges.Contains(traceEdgeForward)) {
						break;
					}

					var pEvalMTNComposite = traceEdgeForward.GetMTNCompositeEdge();
					if (pEvalMTNComposite != null && pEvalMTNComposite.m_edgeList != null &&
						pEvalMTNComposite.m_edgeList.Size > 0) {
						break;
					}

					usedEdges.Add(traceEdgeForward);

					var badAttr = traceEdgeForward.FindAttribute(10002);
					if (badAttr is not null) {
						IwAssert.Fails();
						traceEdgeForward.RemoveAttribute(badAttr);
					}

					returnEdge.AddPolyEdgeToStart(traceEdgeForward);
				}

				var ccwVect = traceEdgeForward.CCWVector;

				var prevEdge = traceEdgeForward.CWPolyEdge;

				// GetPolyEdges lists the edges at the start vertex; woothinger counts them with
				// lamina edges twice, and half the count serves as the valence. Eight entries with
				// no lamina edge give 4, and five entries with one lamina edge give 3.
				traceEdgeForward.StartVertex.GetPolyEdges(initStats);
				var initStatSize = 0;
				foreach (var stat in initStats) {
					if (boundaryEdges.Contains(stat)) {
						initStatSize++;
					}
				}

				if (initStatSize > 4) {
					break;
				}

				foreach (var state in initStats) {
					if (ReferenceEquals(state.EndVertex, traceEdgeForward.StartVertex) &&
						boundaryEdges.Contains(state) &&
						!ReferenceEquals(state.Radial, traceEdgeForward)) {
						prevEdge = state;
						break;
					}
				}

				// Six entries at a non-lamina vertex, or three or fewer at a lamina vertex, stop
				// the backward walk.
				if (initStats.Size == 6 && !traceEdgeForward.StartVertex.IsLaminaVertex() ||
					initStats.Size <= 3 && traceEdgeForward.StartVertex.IsLaminaVertex()) {
					break;
				}

				var woothinger = 0;
				foreach (var stat in initStats) {
					woothinger++;
					if (stat.IsLamina()) {
						woothinger++;
					}
				}

				var nextValenceSize = woothinger / 2;
				if (!MeshToNurbs.ProcessingTriangles) {
					if (nextValenceSize == 4 &&
						(traceEdgeForward.CWPolyEdge.Radial == null ||
						 !ReferenceEquals(traceEdgeForward.CWPolyEdge.Radial.CWPolyEdge, prevEdge))) {
						break;
					}

					if (nextValenceSize > 4) {
						break;
					}
				}


				if ((matchAdjacentFaces && MeshToNurbs.WillBeBrepVertex(traceEdgeForward.StartVertex)) ||
					(ExtensionMethodsMeshToNurbs.Attr(traceEdgeForward.StartVertex).isBrepVertex ||
					traceEdgeForward.StartVertex.IsSubDCorner)) {
					break;
				}

				var angle = ccwVect.AngleBetweenInDegrees(prevEdge.CCWVector);

				if (angle > MeshToNurbs.MaxEdgeAngleDeg) {
					break;
				}

				totalAngle += angle;
				maxAngleDev = Math.Max(maxAngleDev, angle);
				traceEdgeForward = prevEdge;
			}

			returnEdge.ShapeType = IwMTNEdgeShapeType.Unknown;
			if (maxAngleDev < 0.1 && returnEdge.GetMyPolyEdgeCount() == 1) {
				returnEdge.ShapeType = IwMTNEdgeShapeType.Linear;
			}

			returnEdge.EdgeTurningAngleDeg = totalAngle;
			return returnEdge;
		}
		/// <summary>
		/// Removes and disposes a composite edge owned here; an edge not in CompositeEdges is
		/// reported instead.
		/// </summary>
		internal void DeleteCompositeEdge(IwMTNCompositeEdge compositeEdge) {
			if (CompositeEdges.FindElement(compositeEdge, out var elimI)) {
				CompositeEdges.RemoveAt(elimI);
				compositeEdge.Dispose();
			} else {
				IwAssert.Fails();
			}
		}

		/// <summary>
		/// Creates the array through the CompositeEdges setter when it is missing; AddUnique
		/// ignores an edge already present.
		/// </summary>
		internal void AddCompositeEdge(IwMTNCompositeEdge compositeEdge) {
			CompositeEdges ??= new IwTArray<IwMTNCompositeEdge>();
			CompositeEdges.AddUnique(compositeEdge);
		}
		/// <summary>
		/// Faces are unregistered and edges disposed only on the first dispose that has disposing
		/// set.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (!IsDisposed) {
				if (disposing) {
					ClearAllFacesOfComposite();
					DeleteCompositeEdges();
				}

				base.Dispose(disposing);
			}
		}

		/// <summary>
		/// Disposes every composite edge but keeps the array, now empty.
		/// </summary>
		internal void DeleteCompositeEdges() {
			if (CompositeEdges != null) {
				foreach (var edge in CompositeEdges) {
					edge.Dispose();
				}

				CompositeEdges.ReSet();
			}
		}
		internal void RebuildCompositeEdges(bool forceRebuild, bool matchAdjacentFaces) {
			RebuildCompositeEdges(forceRebuild, matchAdjacentFaces, false);
		}
		/// <summary>
		/// Appends, without clearing the output, every edge of an owned face that is lamina, or
		/// manifold with its radial on a face outside the composite; other non-manifold edges are
		/// left out.
		/// </summary>
		internal void GetEdgesOnBorderOfCompositeFace(IwTArray<IwPolyEdge> faceEdges) {
			var compFaceHash = new HashSet<IwPolyFace>();
			foreach (var pIwPolyFace in FacesOfComposite) {
				compFaceHash.Add(pIwPolyFace);
			}

			var topOfMarkedEdgeStack = new IwTArray<IwPolyEdge>();
			foreach (var pIwPolyFace in FacesOfComposite) {
				pIwPolyFace.GetPolyEdges(topOfMarkedEdgeStack);
				foreach (var testEdge in topOfMarkedEdgeStack) {
					if (testEdge.IsLamina()) {
						faceEdges.Add(testEdge);
					} else if (testEdge.IsManifold()) {
						var testRadial = testEdge.Radial;
						if (testRadial != null) {
							var testRadialFace = testRadial.PolyFace;
							if (testRadialFace != null && !compFaceHash.Contains(testRadialFace)) {
								faceEdges.Add(testEdge);
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Reorders CompositeEdges into head-to-tail loops and records each loop's size in
		/// compositeEdgeLoops. Taken slots are set to null. Each step looks for the edge starting
		/// at the current edge's end vertex, skipping one whose first poly edge is the radial twin
		/// of the current last poly edge. When no successor exists, the loop is closed and the
		/// first remaining edge seeds the next. Edges A (1→2), B (3→4), C (2→3) and D (4→1) become
		/// A, C, B, D with loops [4].
		/// </summary>
		internal void SortCompositeEdgesIntoLoops() {
			if (CompositeEdges == null || CompositeEdges.Size == 0) {
				return;
			}

			compositeEdgeLoops = new IwTArray<int>();
			var resortCompositeEdges = new IwTArray<IwMTNCompositeEdge>();
			var currentCTest = CompositeEdges[0];
			resortCompositeEdges.Add(currentCTest);
			CompositeEdges[0] = null;

			var loopStartSize = 0;
			while (resortCompositeEdges.Size < CompositeEdges.Size) {
				var foundNext = false;
				for (var tInt = 1; tInt < CompositeEdges.Size; tInt++) {
					var testComposite = CompositeEdges[tInt];
					if (testComposite != null) {
						if (ReferenceEquals(currentCTest.GetLastPolyEdge().EndVertex,
								testComposite.GetFirstPolyEdge().StartVertex)) {
							//exclude edges that are basically the same edge
							var oldLast = currentCTest.GetLastPolyEdge();
							var newFirst = testComposite.GetFirstPolyEdge();
							if (oldLast.Radial == null || !ReferenceEquals(oldLast.Radial, newFirst)) {
								resortCompositeEdges.Add(testComposite);
								CompositeEdges[tInt] = null;
								currentCTest = testComposite;
								foundNext = true;
								break;
							}
						}
					}
				}

				if (!foundNext) {
					compositeEdgeLoops.Add(resortCompositeEdges.Size - loopStartSize);
					loopStartSize = resortCompositeEdges.Size;
					for (var i = 0; i < CompositeEdges.Size; i++) {
						var edge = CompositeEdges[i];
						if (edge != null) {
							CompositeEdges[i] = null;
							resortCompositeEdges.Add(edge);
							currentCTest = edge;
							break;
						}
					}
				}
			}

			compositeEdgeLoops.Add(resortCompositeEdges.Size - loopStartSize);
			// A zero count is dropped.
			if (compositeEdgeLoops.LastElement == 0) {
				compositeEdgeLoops.RemoveLast();
			}

			// The same array object is refilled in the new order rather than reassigned, so the
			// setter's check does not run here.
			CompositeEdges.ReSet();
			CompositeEdges.Append(resortCompositeEdges);
		}
		/// <summary>
		/// Rebuilds the composite edges from the region's border. Without forceRebuild, a border of
		/// at most four poly edges leaves the current edges as they are. Each border edge not yet
		/// used first has its existing composite edge disposed, then seeds
		/// BuildSingleCompositeEdge. The new edges are sorted into loops, and more than four edges
		/// triggers a debug drawing.
		/// </summary>
		internal void RebuildCompositeEdges(bool forceRebuild, bool matchAdjacentFaces, bool ignoreValenceTest) {
			var pCompositeEdge = new IwTArray<IwPolyEdge>();
			GetEdgesOnBorderOfCompositeFace(pCompositeEdge);
			if (forceRebuild) {
				DeleteCompositeEdges();
			}

			if (pCompositeEdge.Size <= 4 &&
				forceRebuild == false) {
				return;
			}

			var boundaryEdgesHash = new HashSet<IwPolyEdge>();
			foreach (var pIwPolyEdge in pCompositeEdge) {
				boundaryEdgesHash.Add(pIwPolyEdge);
			}

			var usedEdges = new HashSet<IwPolyEdge>();
			foreach (var edgeToTest in pCompositeEdge) {
				if (usedEdges.Contains(edgeToTest)) {
					continue;
				}

				var tCE = edgeToTest.GetMTNCompositeEdge();
				if (tCE != null) {
					tCE.Dispose();
				}

				var maybeComp = BuildSingleCompositeEdge(
					edgeToTest,
					boundaryEdgesHash,
					matchAdjacentFaces, ignoreValenceTest, usedEdges);
				if (maybeComp != null) {
					AddCompositeEdge(maybeComp);
				}
			}

			SortCompositeEdgesIntoLoops();
			if (m_compositeEdges != null && 
				m_compositeEdges.Size > 4) {
				Gfx.Erase();
				Draw(1);
				Gfx.Show(false);
			}
		}
		internal void DrawAndShow(int mode) {
			Draw(mode);
			Gfx.Show(false);
		}
		/// <summary>
		/// Debug drawing by mode: 0 and 2 draw the faces, 1 the composite edges in changing
		/// colours, 3 their curves, 4 the faces and edge-sharing neighbour composites, 5 the faces
		/// and adjacent faces outside the composite, and 6 the T-vertices; only modes 5 and 6 call
		/// Gfx.Show themselves.
		/// </summary>
		internal void Draw(int mode) {
			if (mode == 0) {
				foreach (var testFace in FacesOfComposite) {
					testFace.Draw();
				}
			}

			if (mode == 1) {
				if (CompositeEdges != null) {
					foreach (var pCompEdge in CompositeEdges) {
						Gfx.ChangeCurrentColor();
						pCompEdge.Draw();
					}
				}
			}

			if (mode == 2) {
				foreach (var testFace in FacesOfComposite) {
					testFace.Draw();
				}
			}

			if (mode == 3) {
				var pCurve = new IwTArray<IwMTNCompositeEdge>();
				GetOrderdCompositeEdges(pCurve, false);
				foreach (var t in pCurve) {
					if (t.Curve != null) {
						t.Curve.Draw();
					}
				}
			}

			if (mode == 4) {
				Gfx.Cyan();
				Draw(0);
				var compositeArray = new IwTArray<IwMTNCompositeFace>();
				GetAdjacentCompositeFaces(compositeArray);
				foreach (var pTestComp in compositeArray) {
					Gfx.ChangeCurrentColor();

					pTestComp.Draw(0);
				}
			}

			if (mode == 5) {
				Gfx.Cyan();
				var testArray = new HashSet<IwPolyFace>();
				var tempFaceArray = new IwTArray<IwPolyFace>();
				foreach (var testFace in FacesOfComposite) {
					testFace.Draw();
					testFace.GetAdjacentPolyFaces(true, 0, tempFaceArray, null);
					foreach (var adjFace in tempFaceArray) {
						if (!FacesOfComposite.Contains(adjFace)) {
							testArray.Add(adjFace);
						}
					}
				}

				Gfx.Yellow();
				foreach (var face in testArray) {
					face.Draw();
				}

				Gfx.Show(false);
			}

			if (mode == 6) {
				Gfx.Black();
				Draw(0);
				var polyEdgeArray = new IwTArray<IwPolyEdge>();
				foreach (var face in FacesOfComposite) {
					face.GetPolyEdges(polyEdgeArray);
					foreach (var polyEdge in polyEdgeArray) {
						if (ExtensionMethodsMeshToNurbs.IsTVertex(polyEdge.StartVertex)) {
							Gfx.Cyan();
							polyEdge.StartVertex.Draw();
						}
					}
				}

				Gfx.Show(false);
			}
		}
		/// <summary>
		/// Comparer that puts larger Area first.
		/// </summary>
		internal static System.Collections.IComparer GetSortByAreaDescending() {
			return new SortByAreaDescendingHelper();
		}
		/// <summary>
		/// Comparer that puts higher TotalQuality first.
		/// </summary>
		internal static System.Collections.IComparer GetSortByQualityAscending() {
			return new SortByQualityAscendingHelper();
		}
		/// <summary>
		/// Comparer that puts composites with fewer original faces first.
		/// </summary>
		internal static System.Collections.IComparer GetSortByOrigFaceCountAscending() {
			return new SortByOrigFaceCountAscendingHelper();
		}
		/// <summary>
		/// Sorts in place with Array.Sort over DataArray; SetDataSize(Size) runs first because
		/// Array.Sort takes the whole DataArray.
		/// </summary>
		internal static void SortArrayOfCompositeFaces(
			IwTArray<IwMTNCompositeFace> compositeFaces, System.Collections.IComparer comparer) {
			if (compositeFaces.Size == 0) {
				return;
			}

			compositeFaces.SetDataSize(compositeFaces.Size);

			Array.Sort(compositeFaces.DataArray,
				comparer);
		}
		class SortByAreaDescendingHelper : IComparer {
			int IComparer.Compare(object a, object b) {
				var da = (IwMTNCompositeFace)a;
				var db = (IwMTNCompositeFace)b;

				if (da.Area < db.Area) {
					return 1;
				}

				if (da.Area > db.Area) {
					return -1;
				}

				return 0;
			}
		}
		class SortByQualityAscendingHelper : IComparer {
			int IComparer.Compare(object a, object b) {
				var da = (IwMTNCompositeFace)a;
				var db = (IwMTNCompositeFace)b;

				if (da.TotalQuality < db.TotalQuality) {
					return 1;
				}

				if (da.TotalQuality > db.TotalQuality) {
					return -1;
				}

				return 0;
			}
		}
		class SortByOrigFaceCountAscendingHelper : IComparer {
			int IComparer.Compare(object a, object b) {
				var da = (IwMTNCompositeFace)a;
				var db = (IwMTNCompositeFace)b;

				var daCount = da.GetOriginalFaceCount();
				var dbCount = db.GetOriginalFaceCount();

				if (daCount > dbCount) {
					return 1;
				}

				if (daCount < dbCount) {
					return -1;
				}

				return 0;
			}
		}
		/// <summary>
		/// Total number of poly edges over all composite edges.
		/// </summary>
		internal int GetPolyEdgeNumberFromCompositeEdges() {
			var count = 0;
			foreach (var pEdge in CompositeEdges) {
				var tempCount = pEdge.GetMyPolyEdgeCount();
				count += tempCount;
			}

			return count;
		}
		/// <summary>
		/// Union of the composite edges' bounding boxes.
		/// </summary>
		internal void CalculateBoundingBox(out IwExtent3d rBBox) {
			rBBox = new IwExtent3d();
			rBBox.Init();
			foreach (var pcompEdge in CompositeEdges) {
				pcompEdge.CalculateBoundingBox(out var tBox);
				var tempMin = tBox.Min;
				var tempMax = tBox.Max;
				rBBox.AddPoint3d(tempMin);
				rBBox.AddPoint3d(tempMax);
			}
		}

		/// <summary>
		/// Surface spanning two profiles and the two rails that join their ends (a bilinearly
		/// blended Coons patch of the four curves, each turned to run from the first profile's
		/// start corner), interpolated on a grid that is doubled until the profile sides lie within
		/// tolerance of the profiles (up to a 65 x 65 grid). Null when a curve is missing.
		/// </summary>
		private static IwBSplineSurface CreateTwoRailSweep(IwTArray<IwBSplineCurve> profiles, IwBSplineCurve rail0, IwBSplineCurve rail1, double tolerance) {
			if (profiles.Size < 2 || profiles[0] == null || profiles[1] == null || rail0 == null || rail1 == null)
				return null;
			// c00 and c10 are the first profile's ends; c01 is rail0's far end, and c11 is the
			// second profile's end once its direction is settled.
			IwBSplineCurve p0 = profiles[0], p1 = profiles[1];
			// Maps a normalized t in [0, 1] into the curve's natural interval, reading 1 - t when
			// reversed.
			IwVector3d At(IwBSplineCurve c, double t, bool reversed) {
				c.EvaluatePoint(c.NaturalInterval.Evaluate(reversed ? 1.0 - t : t), out IwVector3d pt);
				return pt;
			}
			IwVector3d c00 = At(p0, 0, false), c10 = At(p0, 1, false);
			// A curve whose end lies nearer the corner than its start is read reversed, so rail0
			// runs from c00, rail1 from c10, and p1 from c01.
			bool r0Rev = At(rail0, 1, false).DistanceBetween(c00) < At(rail0, 0, false).DistanceBetween(c00);
			bool r1Rev = At(rail1, 1, false).DistanceBetween(c10) < At(rail1, 0, false).DistanceBetween(c10);
			IwVector3d c01 = At(rail0, 1, r0Rev);
			bool p1Rev = At(p1, 1, false).DistanceBetween(c01) < At(p1, 0, false).DistanceBetween(c01);
			IwVector3d c11 = At(p1, 1, p1Rev);

			IwBSplineSurface result = null;
			// The grid size runs 9, 17, 33, 65 (n becomes 2n - 1), so each refinement keeps the
			// old sample parameters and adds midpoints; the previous try is disposed first.
			for (int n = 9; n <= 65; n = 2 * n - 1) {
				result?.Dispose();
				var points = new IwTArray<IwVector3d>();
				for (int i = 0; i < n; i++) {
					double u = i / (double)(n - 1);
					for (int j = 0; j < n; j++) {
						double v = j / (double)(n - 1);
						// Coons blend: two profile terms plus two rail terms, minus the bilinear
						// corner patch. At u = 0, v = 0 the p0 term gives c00, the rail0 term
						// gives rail0's start (at or near c00), and the correction subtracts c00,
						// so the corner is reproduced.
						IwVector3d pt = At(p0, u, false) * (1 - v) + At(p1, u, p1Rev) * v
							+ At(rail0, v, r0Rev) * (1 - u) + At(rail1, v, r1Rev) * u
							- (c00 * ((1 - u) * (1 - v)) + c10 * (u * (1 - v)) + c01 * ((1 - u) * v) + c11 * (u * v));
						points.Add(pt);
					}
				}
				// Cubic in both directions with chord-length parameters; a failed interpolation
				// returns null.
				IwBSplineSurface.InterpolatePoints(points, n, n, 3, 3, null, null, null, IwCurveParameterizationType.ChordLength, out result);
				if (result == null)
					return null;
				double maxDeviation = 0.0;
				IwExtent2d domain = result.NaturalUVDomain;
				// 2n + 1 evenly spaced samples along the v = 0 and v = 1 edges are compared with
				// the closest points on p0 and p1, and the largest gap decides whether to stop.
				for (int k = 0; k <= 2 * n; k++) {
					double t = k / (2.0 * n);
					result.EvaluatePoint(domain.Evaluate(t, 0.0), out IwVector3d s0);
					result.EvaluatePoint(domain.Evaluate(t, 1.0), out IwVector3d s1);
					p0.EvaluatePoint(p0.ClosestPoint(s0), out IwVector3d q0);
					p1.EvaluatePoint(p1.ClosestPoint(s1), out IwVector3d q1);
					maxDeviation = Math.Max(maxDeviation, Math.Max(s0.DistanceBetween(q0), s1.DistanceBetween(q1)));
				}
				if (maxDeviation <= tolerance)
					break;
			}
			// After the 65 x 65 try, the last surface is returned even when it misses tolerance.
			return result;
		}
		#endregion functions
	}
}
