/*
 * Converts a subdivided quad mesh into a sewn B-spline brep. ConvertOrganicSubDMeshToBrepPrecise
 * scales the mesh into a normalized frame and configures the base converter. It then runs
 * GroupFivePatchFaces, marks patch boundaries with MarkCreaseEdges, builds and merges quad
 * composite faces, fits surfaces to them, and refits faces still lacking one through
 * RebuildCompositeFaces. Finally it creates brep faces, scales them back and sews them. Quad
 * patches go through BuildSurfaceFromEdgeLoops. The triangle and five-sided builders sample rows
 * with FillBoundaryPoints and CreateCurveFromGrid, refit them with ApproximateCurveWithError at
 * one shared control point count, and assemble the net with CreateCubicSurface. Most control grids
 * pass through RelaxBoundaryControlPoints before the surface is made.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Construction;
   
namespace Teltazo.SolidsApplications
{
	[Serializable]
	public partial class IwQuadMeshToNurbsPrecise : IwQuadMeshToNurbs
	{
        /// <summary>
        /// Maps a vertex to one edge at it. When BuildSurfaceFromEdgeLoops places patch corners, a
        /// match between the stored edge and the edge walked around the corner moves that corner
        /// control point one edge further along the mesh.
        /// </summary>
        public Dictionary<IwPolyVertex, IwPolyEdge> TVertices = new Dictionary<IwPolyVertex, IwPolyEdge>();

        /// <summary>
        /// Callers test membership with this before indexing TVertices, so a vertex without an
        /// entry never reaches the indexer and never raises KeyNotFoundException.
        /// </summary>
        internal bool HasTrackedVertex(IwPolyVertex vertex)
        {
            if (TVertices.ContainsKey(vertex) == true)
                return true;

            return false;
        }

        public IwQuadMeshToNurbsPrecise() { }
        /// <summary>
        /// Mesh read by ConvertOrganicSubDMeshToBrepPrecise; it is transformed in place into the
        /// normalized frame during conversion.
        /// </summary>
        public IwPolyBrep SubdividedPolyBrepInput { get; set; }
        /// <summary>
        /// Optional brep that is scaled into the normalized frame with the mesh and scaled back in
        /// the finally block, so it returns to its own coordinates even when conversion fails.
        /// </summary>
        public IwBrep ConstrantBrep { get; set; }


        /// <summary>
        /// Debug display of a control net: every point is drawn, then one polyline per row (fixed
        /// i) and one per column (fixed j), reusing a single array that is reset before each line,
        /// and the view is shown at the end. cpts must be at least numU by numV.
        /// </summary>
        public void DrawCpts(IwVector3d[,] cpts, int numU, int numV)
        {
            IwTArray<IwVector3d> cptsU = new IwTArray<IwVector3d>();
            for (int i = 0; i < numU; i++)
            {
                cptsU.ReSet();
                for (int j = 0; j < numV; j++)
                {
                    cpts[i, j].Draw();
                    cptsU.Add(cpts[i, j]);
                }
                Gfx.DrawPolyLine(cptsU);
            }
            for (int j = 0; j < numV; j++)
            {
                cptsU.ReSet();
                for (int i = 0; i < numU; i++)
                {
                    cptsU.Add(cpts[i, j]);
                }
                Gfx.DrawPolyLine(cptsU);
            }
            Gfx.Show(false);
        }


		/// <summary>
		/// Relaxes the first two and last two control point rows and columns toward the interior.
		/// </summary>
		internal void RelaxBoundaryControlPoints(IwVector3d[,] cpts, int numU, int numV, bool smoothV = true, bool smoothU = true)
		{
			// Working copy so that the V pass reads only the original values: each row's relaxed
			// end points are computed from untouched cpts, never from points already moved in the
			// same pass.
			IwVector3d[,] newCpts = new IwVector3d[numU, numV];
			for (int i = 0; i < numU; i++)
			{
				for (int j = 0; j < numV; j++)
				{
					newCpts[i, j] = cpts[i, j];
				}
			}
			if (smoothV)
			{
				for (int i = 0; i < numU; i++)
				{
					// Example along a row with points 0, 1 and 2 on a line: ctPt1 = (0 + 4 + 2) /
					// 6 = 1 and ctPt2 = (2 + 2) / 3 = 4/3. The end point thus moves to the cubic
					// B-spline limit of the second point, and the second point moves a third of
					// the way toward the third. At least three points per row are needed.
					IwVector3d ctPt1 = (cpts[i, 0] + 4 * cpts[i, 1] + cpts[i, 2]) / 6;
					IwVector3d ctPt2 = (2 * cpts[i, 1] + cpts[i, 2]) / 3;
					// Mirror formulas at the far end. With numV == 3 the end writes and start
					// writes hit the same index 1, and the start assignments below win because
					// they come later.
					newCpts[i, numV - 2] = (cpts[i, numV - 3] + 2 * cpts[i, numV - 2]) / 3;
					newCpts[i, numV - 1] = (cpts[i, numV - 3] + 4 * cpts[i, numV - 2] + cpts[i, numV - 1]) / 6;
					newCpts[i, 0] = ctPt1;
					newCpts[i, 1] = ctPt2;
				}
			}
			// The V result is copied back so the U pass can read the V-relaxed values from newCpts
			// while writing into cpts. When smoothV is false this copies the input unchanged.
			for (int i = 0; i < numU; i++)
			{
				for (int j = 0; j < numV; j++)
				{
					cpts[i, j] = newCpts[i, j];
				}
			}
			if (smoothU)
			{
				// Here i runs over the V index. Each column across U gets the same end treatment,
				// reading newCpts so that writes to cpts never feed a later column. Corner points
				// therefore receive both passes.
				for (int i = 0; i < numV; i++)
				{
					IwVector3d ctPt1 = (newCpts[0, i] + 4 * newCpts[1, i] + newCpts[2, i]) / 6;
					IwVector3d ctPt2 = (2 * newCpts[1, i] + newCpts[2, i]) / 3;
					cpts[numU - 2, i] = (newCpts[numU - 3, i] + 2 * newCpts[numU - 2, i]) / 3;
					cpts[numU - 1, i] = (newCpts[numU - 3, i] + 4 * newCpts[numU - 2, i] + newCpts[numU - 1, i]) / 6;
					cpts[0, i] = ctPt1;
					cpts[1, i] = ctPt2;
				}
			}
		}

		/// <summary>
		/// Builds a clamped bicubic surface with unit-spaced knots. Example numU = 6: kValuesU = 0,
		/// 1, 2, 3 with multiplicities 4, 1, 1, 4, which gives 10 knots, that is, numU + 4 as
		/// degree 3 needs. With numU = 4 the loop adds nothing and the direction is a single span
		/// on knots 0 and 1. Both counts must be at least 4.
		/// </summary>
		internal IwBSplineSurface CreateCubicSurface(IwVector3d[,] pntArray, int numU, int numV, double percentageOfCurveWENInterval, bool removeExtraKnots = true)
		{
			IwTArray<int> kmultsCurveU = new IwTArray<int>();
			IwTArray<int> kmultsCurveV = new IwTArray<int>();
			IwTArray<double> kValuesU = new IwTArray<double>();
			IwTArray<double> kValuesV = new IwTArray<double>();
			kmultsCurveU.Add(4);
			kValuesU.Add(0);
			IwBSplineSurface baseSrf = null;
			for (int i = 0; i < numU - 4; i++)
			{
				kValuesU.Add(i + 1);
				kmultsCurveU.Add(1);
			}
			kValuesU.Add(numU - 4 + 1);
			kmultsCurveU.Add(4);
			kmultsCurveV.Add(4);
			kValuesV.Add(0);
			for (int i = 0; i < numV - 4; i++)
			{
				kValuesV.Add(i + 1);
				kmultsCurveV.Add(1);
			}
			kValuesV.Add(numV - 4 + 1);
			kmultsCurveV.Add(4);

			// Creates the surface from the grid, the two multiplicity lists and the knot values;
			// the result comes back through baseSrf.
			IwBSplineSurface.CreateCanonical(3, 3, pntArray, IwBSplineSurfaceForm.ClampedUClampedV,
				kmultsCurveU, kmultsCurveV, kValuesU, kValuesV, IwKnotType.NonUniformParameterization,
				null, null, ref baseSrf);
			// Callers that do their own knot removal pass false. The five-patch builder does so
			// and then removes only knots common to both boundary iso-curves.
			if (removeExtraKnots)
			{
				TrimSurfaceKnots(baseSrf, percentageOfCurveWENInterval);
			}
			return baseSrf;
		}

		/// <summary>
		/// Forwards the tolerance to RemoveKnots with both flags set; the surface is changed in
		/// place rather than copied.
		/// </summary>
		internal void TrimSurfaceKnots(IwBSplineSurface surface, double percentageOfCurveWENInterval)
		{
			// remove knots
			surface.RemoveKnots(percentageOfCurveWENInterval,
				  true, true);
		}

        /// <summary>
        /// Builds an IwBSplineSurface patch from rows of boundary IwPolyEdges.
        /// The number of IwPolyEdges in the first row dictates the size in one direction,
        /// and the number of rows dictates the size in the other direction.
        /// </summary>
        /// <param name="sym">Symmetry description used to evaluate corner points on the limit surface.</param>
        /// <param name="orderedConstraintEdges">Container for the ordered edge rows that need to be part of the surface.</param>
        /// <param name="boundaryEdgeOrientations">The edge orientation for each of the ordered rows in the container.</param>
        /// <param name="percentageOfCurveWENInterval">Interval used when removing knots from the resulting surface.</param>
        /// <param name="rebuildInSecond">Together with meshCornerCase 1, rebuilds the last row from the second ring.</param>
        /// <param name="meshCornerCase">Corner configuration of the mesh.</param>
        /// <returns></returns>
		internal IwBSplineSurface BuildSurfaceFromEdgeLoops(SymmetryDescription sym,
			IwTArray<IwTArray<IwPolyEdge>> orderedConstraintEdges,
			IwTArray<IwOrientationType> boundaryEdgeOrientations,
			double percentageOfCurveWENInterval,
			bool rebuildInSecond = false, int meshCornerCase = 0)
		{
			// in parametric space, we need a surface in the form of
			
			// n0 e0 e1 w1 w0
			// -- -- -- -- --
			// s0 x1 x2 x3 --
			// s1 x4 x5 x6 --
			// s2 x7 x8 x9 --
			// s3 -- -- -- --
			// s4 -- -- -- --

			// so first, we set in the e0 and e1 and w1 and w0

			int numParametricU = orderedConstraintEdges.Size + 2;
			// A row of n edges has n + 1 vertices, and one extension point is added at each end,
			// giving n + 3 columns; rows get one extra line on each side. Example: 3 rows of 4
			// edges give a 5 by 7 grid, with mesh points in rows 1 to 3 and columns 1 to 5 and
			// outside points around them.
			int numParametricV = orderedConstraintEdges[0].Size + 3;

			// Indexed [u, v]: u selects the edge row (offset by one), v the position along it
			// (offset by one).
			IwVector3d[,] cptPreNetwork = new IwVector3d[numParametricU, numParametricV];

			// First and last vertex of each row after orientation; they are used further down to
			// find the mesh edges that run across the rows at both ends.
			IwTArray<IwPolyVertex> startVertices =
				new IwTArray<IwPolyVertex>();
			IwTArray<IwPolyVertex> endVertices =
				new IwTArray<IwPolyVertex>();

			// first, use the orderedBoundaryEdges for n0 to s3
			// and also store the start and end vertices
			for (int i = 0; i < orderedConstraintEdges.Size; ++i)
			{
				IwTArray<IwPolyEdge> localEdges =
					orderedConstraintEdges[i];

				// For an opposite row the edge order is reversed, but each edge still points the
				// other way. Points are therefore read from the other end of each edge below, so
				// every row runs the same direction.
				if (boundaryEdgeOrientations[i] == IwOrientationType.iwOppositeDirection)
					localEdges.ReverseArray();

				// Column 1 holds the row's first vertex. The next block replaces it, together with
				// the stored vertices, when the row is opposite.
				cptPreNetwork[i+1, 1] = localEdges[0].StartPoint;
				startVertices.Add(localEdges[0].StartVertex);
				endVertices.Add(localEdges.LastElement.EndVertex);

				if (boundaryEdgeOrientations[i] == IwOrientationType.iwOppositeDirection)
				{
					cptPreNetwork[i + 1, 1] = localEdges[0].EndPoint;
					startVertices.RemoveLast();
					startVertices.Add(localEdges[0].EndVertex);
					endVertices.RemoveLast();
					endVertices.Add(localEdges.LastElement.StartVertex);
				}
				// Column j + 2 receives the far end of edge j, so columns 1 to n + 1 cover all n +
				// 1 vertices of the row.
				for (int j = 0; j < localEdges.Size; ++j)
				{
					if (boundaryEdgeOrientations[i] == IwOrientationType.iwOppositeDirection)
					{
						cptPreNetwork[i + 1, j + 2] = localEdges[j].StartPoint;
					}
					else
					{
						cptPreNetwork[i + 1, j + 2] = localEdges[j].EndPoint;
					}
				}
				
				// temporarily extend the n0 and s3 in V direction
				cptPreNetwork[i + 1, 0] = 2.0*cptPreNetwork[i + 1, 1] -
					cptPreNetwork[i + 1, 2];
				// Reflection 2 * p1 - p2 puts the extension point on the line through the end
				// point and its neighbour. Example: p1 = (0,0,0) and p2 = (1,0,0) give (-1,0,0).
				// These values are provisional; mesh points found below may replace them.
				cptPreNetwork[i + 1, numParametricV - 1] = 2.0 * cptPreNetwork[i + 1, numParametricV - 2]-
					cptPreNetwork[i + 1, numParametricV - 3];

			}
			// now for s0, e0 and n0
			// and also w1, w0, and e1
			for (int i = 0; i < numParametricV; ++i )
			{
				// The same reflection across U fills the outer rows for every column, including
				// the extension columns just set. This gives a complete grid that the mesh lookups
				// below can selectively overwrite.
				cptPreNetwork[0, i] = 2.0 * cptPreNetwork[1, i] - cptPreNetwork[2, i];
				cptPreNetwork[numParametricU - 1, i] = 2.0 * cptPreNetwork[numParametricU - 2, i] - cptPreNetwork[numParametricU - 3, i];
			}


			IwTArray<IwPolyEdge> boundaryRow0 =
				orderedConstraintEdges[0];

			int numberBoundaryEdges = boundaryRow0.Size;
			// go through row 0 and compute the cpts necessary for the boundary vectors

			for (int i = 0; i < numberBoundaryEdges; ++i)
			{
				IwPolyEdge currentEdge = boundaryRow0[i];


				// For each non-lamina edge of the first row, the outer row is taken from the face
				// across the edge: the radial's CCW end point above the row start, and the
				// radial's CW start point above each edge end. Lamina edges and edges whose crease
				// value equals 100.0 keep the reflected points.
				if (!currentEdge.IsLamina())
				{
					double creaseValue;
					if (currentEdge.IsSubDCrease(
						out creaseValue) && creaseValue == 100.0
						)
						continue;
					if (i == 0)
					{
						IwVector3d TCCWEndPoint = currentEdge.Radial.CCWPolyEdge.EndPoint;
						cptPreNetwork[0, 1] = TCCWEndPoint;
					}
					IwVector3d radCWStartPoint = currentEdge.Radial.CWPolyEdge.StartPoint;
					cptPreNetwork[0, i + 2] = radCWStartPoint;
					if (i == boundaryRow0.Size - 1)
					{
						IwVector3d lastRadCWStartPoint = currentEdge.Radial.CWPolyEdge.StartPoint;
						cptPreNetwork[0, i + 2] = lastRadCWStartPoint;
					}
				}
			}
			// do the same for s3


			IwTArray<IwPolyEdge> boundaryRowNP =
				orderedConstraintEdges[orderedConstraintEdges.Size - 1];

			// The last row uses the mirrored choice, CW start for the first column and CCW end for
			// each edge end, because its neighbouring faces lie on the other side of the row.
			numberBoundaryEdges = boundaryRowNP.Size;
			// go through row numBoundaryRows and compute the cpts necessary for the boundary vectors

			for (int i = 0; i < numberBoundaryEdges; ++i)
			{
				IwPolyEdge currentEdge = boundaryRowNP[i];


				if (!currentEdge.IsLamina())
				{
					double creaseValue;
					if (
						currentEdge.IsSubDCrease(
						out creaseValue) && creaseValue == 100.0
						)
						continue;
					if (i == 0)
					{
						IwVector3d BCWStartPoint = currentEdge.Radial.CWPolyEdge.StartPoint;

						cptPreNetwork[numParametricU - 1, 1] = BCWStartPoint;
					}
					IwVector3d radCCWEndPoint = currentEdge.Radial.CCWPolyEdge.EndPoint;
					cptPreNetwork[numParametricU - 1, i + 2] = radCCWEndPoint;
					if (i == boundaryRow0.Size - 1)
					{
						IwVector3d lastRadCCWEndPoint = currentEdge.Radial.CCWPolyEdge.EndPoint;
						cptPreNetwork[numParametricU - 1, i + 2] = lastRadCCWEndPoint;
					}
				}
			}

			// now do it for the constraint boundaries
			IwTArray<IwPolyEdge> boundaryColMinus2 =
				new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> boundaryColMinus1 =
				new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> currentPolyEdges =
				new IwTArray<IwPolyEdge>();


			int currentPosition = 1;
			// Pairs consecutive start vertices and keeps the edge that leaves the later vertex and
			// ends at the earlier one, giving the mesh column along the row starts.
			// currentPolyEdges is refilled by GetStartingPolyEdges on every step.
			while (currentPosition < startVertices.Size)
			{
				IwPolyVertex currentVertex = startVertices[currentPosition];

				IwPolyVertex oppVertex = startVertices[currentPosition - 1];
				currentVertex.GetStartingPolyEdges(currentPolyEdges);

				// we need an edge that goes between currentVertex and opp
				foreach (IwPolyEdge PE in currentPolyEdges)
				{
					if (PE.EndVertex == oppVertex)
					{
						boundaryColMinus2.Add(PE);
						break;
					}
				}
				currentPosition++;
			}

			currentPosition = 1;
			// The end column is collected the other way round, from each earlier end vertex to the
			// next one, so its edges run opposite to those of the start column.
			while (currentPosition < endVertices.Size)
			{
				IwPolyVertex currentVertex = endVertices[currentPosition - 1];

				IwPolyVertex oppVertex = endVertices[currentPosition];
				currentVertex.GetStartingPolyEdges(currentPolyEdges);

				// we need an edge that goes between currentVertex and opp
				foreach (IwPolyEdge PE in currentPolyEdges)
				{
					if (PE.EndVertex == oppVertex)
					{
						boundaryColMinus1.Add(PE);
						break;
					}
				}
				currentPosition++;
			}
			

			// The start column fills outer column 0 in the same way that the first row filled
			// outer row 0, again skipping lamina edges and edges with crease value 100.0.
			numberBoundaryEdges = boundaryColMinus2.Size;

			// go through column CD and compute the cpts necessary for the boundary vectors

			for (int i = 0; i < numberBoundaryEdges; ++i)
			{
				IwPolyEdge currentEdge = boundaryColMinus2[i];


				if (!currentEdge.IsLamina())
				{
					double creaseValue;
					if (
						currentEdge.IsSubDCrease(
						out creaseValue) && creaseValue == 100.0
						)
						continue;
					if (i == 0)
					{
						IwVector3d TCWStartPoint = currentEdge.Radial.CWPolyEdge.StartPoint;
						cptPreNetwork[1, 0] = TCWStartPoint;
					}
					IwVector3d radCCWEndPoint = currentEdge.Radial.CCWPolyEdge.EndPoint;
					cptPreNetwork[i + 2, 0] = radCCWEndPoint;
					if (i == boundaryRow0.Size - 1)
					{
						IwVector3d lastRadCCWCEndPoint = currentEdge.Radial.CCWPolyEdge.EndPoint;
						cptPreNetwork[i + 2, 0] = lastRadCCWCEndPoint;
					}
				}
			}
			// repeat for previous boundary, 
			{
				// The end column fills the last outer column, using CCW for the first entry and CW
				// for the rest, mirroring the start column.
				for (int i = 0; i < boundaryColMinus1.Size; ++i)
				{
					IwPolyEdge currentEdge = boundaryColMinus1[i];


					if (!currentEdge.IsLamina())
					{
						double creaseValue;
						if (
							currentEdge.IsSubDCrease(
							out creaseValue) && creaseValue == 100.0
							)
							continue;
						if (i == 0)
						{
							IwVector3d radCCWEndPoint = currentEdge.Radial.CCWPolyEdge.EndPoint;
							cptPreNetwork[1, numParametricV - 1] = radCCWEndPoint;
						}
						IwVector3d radCWStartPoint = currentEdge.Radial.CWPolyEdge.StartPoint;
						cptPreNetwork[i + 2, numParametricV - 1] = radCWStartPoint;
						if (i == boundaryRow0.Size - 1)
						{
							IwVector3d lastRadCWStartPoint = currentEdge.Radial.CWPolyEdge.StartPoint;
							cptPreNetwork[i + 2, numParametricV - 1] = lastRadCWStartPoint;
						}
					}
				}
			}
			// Parallelogram completion: p11 + (p01 - p11) + (p10 - p11) = p01 + p10 - p11.
			// Example: p11 = (0,0,0), p01 = (0,-1,0) and p10 = (-1,0,0) give (-1,-1,0). All four
			// corners get this default first.
			cptPreNetwork[0, 0] = cptPreNetwork[1, 1] +
				cptPreNetwork[0, 1] - cptPreNetwork[1, 1] +
				cptPreNetwork[1, 0] - cptPreNetwork[1, 1];

			cptPreNetwork[0, numParametricV - 1] = cptPreNetwork[1, numParametricV - 2] +
				cptPreNetwork[0, numParametricV - 2] - cptPreNetwork[1, numParametricV - 2] +
				cptPreNetwork[1, numParametricV - 1] - cptPreNetwork[1, numParametricV - 2];

			cptPreNetwork[numParametricU - 1, 0] = cptPreNetwork[numParametricU - 2, 1] +
				cptPreNetwork[numParametricU - 1, 1] - cptPreNetwork[numParametricU - 2, 1] +
				cptPreNetwork[numParametricU - 2, 0] - cptPreNetwork[numParametricU - 2, 1];

			cptPreNetwork[numParametricU - 1, numParametricV - 1] = cptPreNetwork[numParametricU - 2, numParametricV - 2] +
				cptPreNetwork[numParametricU - 1, numParametricV - 2] - cptPreNetwork[numParametricU - 2, numParametricV - 2] +
				cptPreNetwork[numParametricU - 2, numParametricV - 1] - cptPreNetwork[numParametricU - 2, numParametricV - 2];


			// Where the mesh continues past a corner, the default corner is replaced by the
			// diagonal mesh vertex, reached by walking two faces around the corner vertex. A
			// tracked vertex whose stored edge is the one walked uses a point one edge further.
			// Each corner below uses its own mirrored walk.
			IwPolyEdge boundary0Edge0 = orderedConstraintEdges[0][0];

			if (boundary0Edge0.IsManifold())
			{
				if (boundary0Edge0.Radial.CCWPolyEdge.IsManifold())
				{
					IwPolyEdge bundary0CCWCCWEdge = boundary0Edge0.Radial.CCWPolyEdge.Radial;
					cptPreNetwork[0, 0] = bundary0CCWCCWEdge.CWPolyEdge.StartPoint;
					if (HasTrackedVertex(bundary0CCWCCWEdge.StartVertex))
					{
						if (TVertices[bundary0CCWCCWEdge.StartVertex] == bundary0CCWCCWEdge)
						{
							cptPreNetwork[0, 0] = bundary0CCWCCWEdge.CWPolyEdge.CWPolyEdge.StartPoint;
						}
					}
				}
			}
			IwPolyEdge boundary0EdgeEnd = orderedConstraintEdges[0].LastElement;
			if (boundary0EdgeEnd.CCWPolyEdge.IsManifold())
			{
				if (boundary0EdgeEnd.CCWPolyEdge.Radial.CCWPolyEdge.IsManifold())
				{
					IwPolyEdge bundary0CCWCCCWEdge = boundary0EdgeEnd.CCWPolyEdge.Radial.CCWPolyEdge.Radial.CWPolyEdge;
					cptPreNetwork[0, numParametricV - 1] = bundary0CCWCCCWEdge.StartPoint;
				}
			}
			IwPolyEdge boundaryColMinus2Edge0 = orderedConstraintEdges.LastElement.FirstElement;
			if (boundaryColMinus2Edge0.IsManifold())
			{
				if (boundaryColMinus2Edge0.Radial.CWPolyEdge.IsManifold())
				{
					IwPolyEdge boundaryColMinus2_CWCCWEdge = boundaryColMinus2Edge0.Radial.CWPolyEdge.Radial;
					cptPreNetwork[numParametricU - 1, 0] = boundaryColMinus2_CWCCWEdge.CCWPolyEdge.EndPoint;
					if (HasTrackedVertex(boundaryColMinus2_CWCCWEdge.EndVertex))
					{
						IwPolyEdge tedge = TVertices[boundaryColMinus2_CWCCWEdge.EndVertex];
						if (tedge.CWPolyEdge == boundaryColMinus2_CWCCWEdge)
						{
							cptPreNetwork[numParametricU - 1, 0] = tedge.CCWPolyEdge.EndPoint;
						}
					}
				}
			}
			

			IwPolyEdge bC1edegE1 = orderedConstraintEdges.LastElement.LastElement;
			if (bC1edegE1.IsManifold())
			{
				if (bC1edegE1.Radial.CCWPolyEdge.IsManifold())
				{
					IwPolyEdge boundaryColMinus1_CCWCCCWEdge = bC1edegE1.Radial.CCWPolyEdge.Radial;
					cptPreNetwork[numParametricU - 1, numParametricV - 1] = boundaryColMinus1_CCWCCCWEdge.CWPolyEdge.StartPoint;
					if (HasTrackedVertex(boundaryColMinus1_CCWCCCWEdge.CWPolyEdge.CWPolyEdge.StartVertex))
					{
						IwPolyEdge tedge = TVertices[boundaryColMinus1_CCWCCCWEdge.CWPolyEdge.CWPolyEdge.StartVertex];
						if (tedge == boundaryColMinus1_CCWCCCWEdge.CWPolyEdge.CWPolyEdge)
						{
							cptPreNetwork[numParametricU - 1, numParametricV - 1] = tedge.StartPoint;
						}
					}
				}
			}

			// Only with rebuildInSecond and corner case 1: outer row cells 2 to 4 are rebuilt from
			// the edges two steps around the faces across the first and last edges of the last
			// row. Cells 2 and 4 get edge midpoints and cell 3 gets a start point. This needs at
			// least five columns.
			if (rebuildInSecond && (meshCornerCase == 1))
			{
				IwTArray<IwPolyEdge> lastBoundaryRow =
					 orderedConstraintEdges.LastElement;

				IwPolyEdge lastBoundary0Edge0 =
					lastBoundaryRow[0].Radial;

				if (lastBoundary0Edge0 != null)
				{
					IwPolyEdge secondRowEdge =
						lastBoundary0Edge0.CCWPolyEdge.CCWPolyEdge;

					cptPreNetwork[numParametricU - 1, 2] =
						(secondRowEdge.StartPoint + secondRowEdge.EndPoint) / 2;
					cptPreNetwork[numParametricU - 1, 3] =
						secondRowEdge.StartPoint;
				}

				IwPolyEdge lastBoundaryEdge = 
					lastBoundaryRow.LastElement.Radial;

				if (lastBoundaryEdge != null)
				{
					IwPolyEdge boundaryEdgeRadialCCW =
						lastBoundaryEdge.CCWPolyEdge.CCWPolyEdge;

					cptPreNetwork[numParametricU - 1, 4] =
						(boundaryEdgeRadialCCW.StartPoint + boundaryEdgeRadialCCW.EndPoint) / 2;
				}
			}

			// The corners are overwritten after relaxation so relaxation cannot move them. A
			// clamped surface passes through its corner control points, so the patch corners land
			// on the limit positions of the corner vertices.
			RelaxBoundaryControlPoints(cptPreNetwork, numParametricU, numParametricV, true, true);
			cptPreNetwork[0, 0] = IwSSExec.EvaluatePointOnLimit(
				orderedConstraintEdges[0][0].StartVertex, sym);

			cptPreNetwork[0, numParametricV - 1] = IwSSExec.EvaluatePointOnLimit(
				orderedConstraintEdges[0].LastElement.EndVertex, sym);

			cptPreNetwork[numParametricU - 1, 0] = IwSSExec.EvaluatePointOnLimit(
				orderedConstraintEdges.LastElement[0].EndVertex, sym);

			cptPreNetwork[numParametricU - 1, numParametricV - 1] = IwSSExec.EvaluatePointOnLimit(
				orderedConstraintEdges.LastElement.LastElement.StartVertex, sym);

			// The grid is built with its own knot removal enabled, using the caller's tolerance.
			return CreateCubicSurface(cptPreNetwork, numParametricU, numParametricV, percentageOfCurveWENInterval, true);
		}

		/// <summary>
		/// Fills a 4-row grid with the points of the supplied edges and the two rings of edges next to them.
		/// </summary>
		internal void FillGridFromEdges(IwTArray<IwPolyEdge> edges, IwVector3d[,] grid)
		{
			// Precondition: every edge needs a radial partner and a face beyond the inner one. Row
			// 1 holds the edge points, row 2 the row two steps across the face, row 3 the row
			// after that, and row 0 the row outside. Column 0 takes start points, and column i + 1
			// takes each edge's end points.
			for (int i = 0; i < edges.Size; ++i)
			{
				IwPolyEdge edge = edges[i];
				IwPolyEdge innerEdge = edge.CCWPolyEdge.CCWPolyEdge.Radial;
				IwPolyEdge outerEdge = edge.Radial;
				if (i == 0)
				{
					grid[3, 0] = innerEdge.CWPolyEdge.StartPoint;
					grid[2, 0] = innerEdge.StartPoint;
					grid[1, 0] = edge.StartPoint;
					grid[0, 0] = outerEdge.CCWPolyEdge.EndPoint;
				}
				grid[3, i + 1] = innerEdge.CCWPolyEdge.EndPoint;
				grid[2, i + 1] = innerEdge.EndPoint;
				grid[1, i + 1] = edge.EndPoint;
				grid[0, i + 1] = outerEdge.CWPolyEdge.StartPoint;
			}
		}

		/// <summary>
		/// Example with startParams 0, 1, 2, 3 and insertCount 2: the first pass gives 0.5 and 2.5,
		/// the next gives (0.5 + 0) / 2 = 0.25 in front and (2.5 + 3) / 2 = 2.75 at the back, so
		/// the output is 0.25, 0.5, 2.5, 2.75. At least two inputs are needed. Counts below 2 still
		/// return the two midpoints.
		/// </summary>
		internal IwTArray<double> SubdivideParameters(IwTArray<double> startParams,
			int insertCount)
		{
			IwTArray<double> outputParameters = new IwTArray<double>();
			double leftEndPos = (startParams[0] + startParams[1]) / 2.0;
			double rightEndPos = (startParams.LastElement + startParams.NextToLastElement) / 2.0;

			outputParameters.Add(leftEndPos);
			outputParameters.Add(rightEndPos);

			for (int i = 1; i < insertCount; ++i)
			{
				leftEndPos = (outputParameters[0] + startParams[0]) / 2.0;
				outputParameters.InsertAt(0, leftEndPos);
				rightEndPos = (outputParameters.LastElement + startParams.LastElement) / 2.0;
				outputParameters.Add(rightEndPos);
			}
			return outputParameters;
		}

		/// <summary>
		/// Fits surfaces to all composite faces that do not have one yet.
		/// </summary>
		internal void FitMissingFaceSurfaces(SymmetryDescription sym)
		{
			// Shared state for the parallel loops: each callback receives only an index, so the
			// face lists and symmetry are stored on the state before each loop starts.
			SurfaceFitState state = new SurfaceFitState();
			state.Owner = this;
			state.Symmetry = sym;
			IwTArray<IwMTNCompositeFace> compositeFaces = GetCompositeFaces();

			state.TriangleFaces = new IwTArray<IwMTNCompositeFace>();
			foreach (IwMTNCompositeFace compositeFace in compositeFaces)
			{
				if (compositeFace.ShapeType == IwMTNFaceShapeType.TriangleInsideQuads)
					state.TriangleFaces.Add(compositeFace);
			}
			// Triangle-inside-quads faces are fitted in parallel, one callback per index into
			// TriangleFaces, before the five-sided faces.
			Parallel.For(0, state.TriangleFaces.Size, new Action<int>(state.FitTriangleFace));

			state.FivePatchFaces = new IwTArray<IwMTNCompositeFace>();
			foreach (IwMTNCompositeFace compositeFace in compositeFaces)
			{
				if (compositeFace.ShapeType == IwMTNFaceShapeType.FiveSidedpatch)
					state.FivePatchFaces.Add(compositeFace);
			}
			Parallel.For(0, state.FivePatchFaces.Size, new Action<int>(state.FitFivePatchFace));

			// The sequential pass handles every remaining face without a surface. This includes
			// five-sided faces whose parallel fit left Surface null, which then get the plain quad
			// fit. Triangle faces are skipped whatever their state.
			int faceCount = compositeFaces.Size;
			for (int i = 0; i < faceCount; i++)
			{
				IwMTNCompositeFace compositeFace = compositeFaces[i];
				if (compositeFace.Surface != null)
					continue;
				if (compositeFace.ShapeType == IwMTNFaceShapeType.TriangleInsideQuads)
					continue;
				try
				{
					IwTArray<IwTArray<IwPolyEdge>> surfaceEdges = new IwTArray<IwTArray<IwPolyEdge>>();
					IwTArray<IwOrientationType> surfaceOrientations = new IwTArray<IwOrientationType>();
					IwTArray<IwTArray<IwPolyEdge>> orderedEdges = new IwTArray<IwTArray<IwPolyEdge>>();
					IwTArray<IwOrientationType> orderedOrientations = new IwTArray<IwOrientationType>();
					// Any failure to order the face's edge rows leaves the face without a surface,
					// so RebuildCompositeFaces can later split it back into single faces.
					if (compositeFace.GetSurfaceEdges(surfaceEdges, surfaceOrientations, orderedEdges, orderedOrientations) != IwStatus.IW_SUCCESS)
					{
						IwAssert.Message(StringTable.EmbeddedResourceLoader.GetString(6932));
						compositeFace.Surface = null;
						continue;
					}
					// BuildSurfaceFromEdgeLoops sizes every grid row from row 0, so rows of
					// unequal length cannot form a rectangular net and the face is left unfitted.
					bool equalRowSizes = true;
					for (int row = 1; row < orderedEdges.Size; row++)
					{
						if (orderedEdges[row - 1].Size != orderedEdges[row].Size)
						{
							equalRowSizes = false;
							break;
						}
					}
					if (equalRowSizes)
					{
						// Built with a near-zero removal tolerance and no second-ring rebuild,
						// then swapped in U and V before it is stored on the face.
						IwBSplineSurface surface = BuildSurfaceFromEdgeLoops(state.Symmetry, orderedEdges, orderedOrientations, 1e-10, false, 0);
						((IwSurface)surface).SwapUV();
						compositeFace.Surface = surface;
					}
					else
					{
						IwAssert.Message(StringTable.EmbeddedResourceLoader.GetString(6932));
						compositeFace.Surface = null;
					}
				}
				catch
				{
					IwAssert.Message(StringTable.EmbeddedResourceLoader.GetString(7031));
					compositeFace.Surface = null;
				}
			}
		}

		/// <summary>
		/// Fills the first column with an extended control polygon of the edge sequence.
		/// </summary>
		internal void FillBoundaryPoints(IwVector3d[,] points, IwTArray<IwPolyEdge> edges)
		{
			// The outside point before the first edge defaults to the start point minus the edge's
			// CCWVector. When the face across the previous edge exists, the default is replaced by
			// a mesh point one edge beyond.
			IwPolyEdge firstEdge = edges[0];
			IwVector3d P1 = firstEdge.StartPoint - firstEdge.CCWVector;

			if (firstEdge.CWPolyEdge.Radial != null)
				P1 = firstEdge.CWPolyEdge.Radial.CWPolyEdge.StartPoint;

			IwPolyEdge lastEdge = edges.LastElement;
			IwVector3d P4 = lastEdge.EndPoint + lastEdge.CCWVector;

			if (lastEdge.CCWPolyEdge.Radial != null)
				P4 = lastEdge.CCWPolyEdge.Radial.CCWPolyEdge.EndPoint;

			// populate the point array
			points[0, 0] = P1;
			points[1, 0] = firstEdge.StartPoint;

			for (int i = 0; i < edges.Size; ++i)
			{
				IwPolyEdge polyEdge = edges[i];
				points[2 + i, 0] = polyEdge.EndPoint;
			}
			points[2 + edges.Size, 0] = P4;
		}

		internal IwBSplineCurve CreateCurveFromGrid(IwVector3d[,] points, int numberElementsInRow)
		{
			// Relaxes only along the first index; V smoothing stays off because the grid has a
			// single column. This modifies the caller's points in place before the curve is built
			// from the first numberElementsInRow entries.
			RelaxBoundaryControlPoints(points, numberElementsInRow, 1, false, true); 

			IwTArray<IwVector3d> pointArray =
				new IwTArray<IwVector3d>();

			IwBSplineCurve resultingCruve = null;

			for (int i = 0; i < numberElementsInRow; ++i)
			{
				pointArray.Add(points[i, 0]);
			}

			// Creates a cubic curve with these points as its control polygon; the result comes
			// back through resultingCruve.
			IwBSplineCurve.CreateControlPointCurve(3, 3, pointArray, null,
				false, ref resultingCruve);

			return resultingCruve;
		}

		/// <summary>
		/// Runs 20 rounds. Each round first computes a smoothed position for every listed point as
		/// (4 * self + four neighbours) / 8, all from the old values, and then projects each onto
		/// srf through ClosestPoint and EvaluatePoint. Listed indices must have neighbours on all
		/// four sides and be below knotCountU and knotCountV.
		/// </summary>
		internal void RelaxPointsOntoSurface(IwVector3d[,] srfCtPts,
			IwTArray<int> knotIndicesUOfPoints,
			IwTArray<int> knotIndicesVOfPoints, int knotCountU,
			int knotCountV, IwSurface srf)
		{
			IwVector3d[,] newCpts = new IwVector3d[knotCountU, knotCountV];
			bool isInside = false;
			double minDist = 0.0;
			IwVector2d curveParams = default(IwVector2d);
			IwVector3d curvePt = default(IwVector3d);

			for (int meshIterations = 0; meshIterations < 20; ++meshIterations)
			{

				for (int knotIndex = 0; knotIndex < knotIndicesUOfPoints.Size; ++knotIndex)
				{
					int uOfPoint = knotIndicesUOfPoints[knotIndex];
					int vOfPoint = knotIndicesVOfPoints[knotIndex];

					// Example: a point at height 0 whose four neighbours are at height 2 moves to
					// (0 + 8) / 8 = 1, halfway toward them, before projection.
					newCpts[uOfPoint, vOfPoint] = (4 * srfCtPts[uOfPoint, vOfPoint] +
									   srfCtPts[uOfPoint - 1, vOfPoint] +
									   srfCtPts[uOfPoint + 1, vOfPoint] +
									   srfCtPts[uOfPoint, vOfPoint - 1] +
									   srfCtPts[uOfPoint, vOfPoint + 1]) / 8.0;
				}

				for (int currentKnotIndex = 0; currentKnotIndex < knotIndicesUOfPoints.Size;
					++currentKnotIndex)
				{
					int uOfPoint = knotIndicesUOfPoints[currentKnotIndex];
					int vOfPoint = knotIndicesVOfPoints[currentKnotIndex];
					IwVector3d newPt = newCpts[uOfPoint, vOfPoint];

					srf.ClosestPoint(newPt, ref isInside, ref minDist, ref curveParams);
					srf.EvaluatePoint(curveParams, ref curvePt);

					srfCtPts[uOfPoint, vOfPoint] = curvePt;
				}
			}
		}

		/// <summary>
		/// Builds a surface for a five-sided patch composite face.
		/// </summary>
		internal IwBSplineSurface BuildFivePatchSurface(SymmetryDescription sym, IwMTNCompositeFace face, bool debug)
		{
			// Any exception anywhere in the build returns null, so callers only need to check for
			// null.
			try
			{
				if (face.ShapeType != IwMTNFaceShapeType.FiveSidedpatch)
					IwAssert.Fails();

				IwTArray<IwPolyFace> originalFaces = new IwTArray<IwPolyFace>();
				face.GetOriginalFaces(originalFaces);
				int subdivisionLevel = -1;
				int faceCount = originalFaces.Size;
				// The number of original faces must fall in one of five fixed ranges, otherwise
				// the method asserts and returns null.
				if (faceCount >= 3 && faceCount <= 10)
					subdivisionLevel = 0;
				else if (faceCount >= 13 && faceCount <= 41)
					subdivisionLevel = 1;
				else if (faceCount >= 52 && faceCount <= 164)
					subdivisionLevel = 2;
				else if (faceCount >= 208 && faceCount <= 656)
					subdivisionLevel = 3;
				else if (faceCount >= 832 && faceCount <= 2624)
					subdivisionLevel = 4;
				if (subdivisionLevel < 0)
				{
					IwAssert.Fails();
					return null;
				}

				HashSet<IwPolyFace> patchFaces = new HashSet<IwPolyFace>();
				foreach (IwPolyFace polyFace in originalFaces)
				{
					patchFaces.Add(polyFace);
				}

				// Exactly four composite sides are required. The array is then rotated until side
				// 0 has fewer users than side 2. If no rotation achieves that within six tries,
				// for example when both opposite pairs have equal user counts, the method gives up
				// with null.
				IwTArray<IwMTNCompositeEdge> compositeEdges = face.compositeEdges;
				if (compositeEdges.Size != 4)
					return null;

				int rotations = 0;
				while (compositeEdges[0].GetNumberUsers() >= compositeEdges[2].GetNumberUsers())
				{
					rotations++;
					if (rotations > 5)
						return null;
					compositeEdges.RotateArray(1);
				}

				IwTArray<IwPolyEdge> firstSide = compositeEdges[0].CloneEdges();
				IwTArray<IwPolyVertex> cornerVertices = new IwTArray<IwPolyVertex>();
				// The four patch corners stop the row walks below.
				cornerVertices.Add(firstSide.FirstElement.StartVertex);
				cornerVertices.Add(firstSide.LastElement.EndVertex);
				cornerVertices.Add(compositeEdges[2].GetFirstEdge().StartVertex);
				cornerVertices.Add(compositeEdges[2].GetLastEdge().EndVertex);

				IwTArray<IwTArray<IwPolyEdge>> edgeRows = new IwTArray<IwTArray<IwPolyEdge>>();
				IwTArray<IwPolyEdge> secondSide = new IwTArray<IwPolyEdge>();
				secondSide.Append(compositeEdges[1].CloneEdges());
				secondSide.ReverseArray();
				IwPolyVertex skipVertex = null;
				bool hasLamina = false;
				bool hasInterior = false;

				// A side that mixes lamina and interior edges is rejected; each side must be
				// wholly boundary or wholly interior. The fourth side gets the same test.
				foreach (IwPolyEdge edge in secondSide)
				{
					if (edge.IsLamina())
						hasLamina = true;
					else
						hasInterior = true;
				}
				if (hasLamina & hasInterior)
					return null;

				hasLamina = false;
				hasInterior = false;
				IwTArray<IwPolyEdge> fourthSide = new IwTArray<IwPolyEdge>();
				fourthSide.Append(compositeEdges[3].CloneEdges());
				foreach (IwPolyEdge edge in fourthSide)
				{
					if (edge.IsLamina())
						hasLamina = true;
					else
						hasInterior = true;
				}
				if (hasLamina & hasInterior)
					return null;

				// walk from each edge of the second side across the patch
				foreach (IwPolyEdge sideEdge in secondSide)
				{
					IwTArray<IwPolyEdge> row = new IwTArray<IwPolyEdge>();
					edgeRows.Add(row);
					IwPolyEdge current = sideEdge.CCWPolyEdge;
					row.Add(current);
					while (true)
					{
						IwPolyEdge next = null;
						if (cornerVertices.DoesContainElement(current.EndVertex))
							break;
						if (current.IsManifold() && current.EndVertex.IsLaminaVertex())
							break;
						// At a valence-3 vertex, or at the vertex remembered from the previous
						// step, the walk turns within the same face. When the opposite vertex of
						// that face has valence 4 it is remembered, so the next step turns there
						// as well.
						if (current.IsManifold() &&
							(current.EndVertex.ComputeValence() == 3 || current.EndVertex == skipVertex))
						{
							next = current.CCWPolyEdge;
							IwPolyVertex oppositeVertex = next.CCWPolyEdge.EndVertex;
							if (oppositeVertex.ComputeValence() == 4)
								skipVertex = oppositeVertex;
							else
								skipVertex = null;
						}
						else if (current.CCWPolyEdge.Radial != null)
						{
							next = current.CCWPolyEdge.Radial.CCWPolyEdge;
						}
						if (!patchFaces.Contains(next.PolyFace))
							break;
						if (next == row.FirstElement)
							break;
						if (current.IsManifold() && next.IsLamina())
							break;
						current = next;
						row.Add(current);
					}
				}

				// The first side and a copy of the last walked row form a two-row strip. Its U = 0
				// iso-curve serves as one boundary of the five-sided surface. The two rows must
				// have equal length.
				IwTArray<IwTArray<IwPolyEdge>> firstLoops = new IwTArray<IwTArray<IwPolyEdge>>();
				IwTArray<IwPolyEdge> lastRow = new IwTArray<IwPolyEdge>();
				lastRow.Append(edgeRows.LastElement);
				firstLoops.Add(firstSide);
				firstLoops.Add(lastRow);
				IwTArray<IwOrientationType> firstOrientations = new IwTArray<IwOrientationType>();
				firstOrientations.Add(IwOrientationType.iwSameDirection);
				firstOrientations.Add(IwOrientationType.iwOppositeDirection);
				if (firstLoops[0].Size != firstLoops[1].Size)
				{
					IwAssert.Message(StringTable.EmbeddedResourceLoader.GetString(7096));
					return null;
				}
				IwBSplineSurface firstStrip = BuildSurfaceFromEdgeLoops(sym, firstLoops, firstOrientations, 1e-12, false, 0);
				((IwAObject)lastRow).Dispose();
				IwCurve firstBoundary;
				((IwSurface)firstStrip).CreateIsoParametricCurve(IwSrfParamType.IwSrfParamTypeU, 0.0, 1e-12, out firstBoundary);

				// The second strip pairs the first walked row with the reversed radial partners of
				// the second row. Its U = 0 iso-curve becomes the other boundary.
				IwTArray<IwTArray<IwPolyEdge>> secondLoops = new IwTArray<IwTArray<IwPolyEdge>>();
				secondLoops.Add(edgeRows[0]);
				IwTArray<IwPolyEdge> radialRow = new IwTArray<IwPolyEdge>();
				radialRow.Append(edgeRows[1]);
				radialRow.ReverseArray();
				for (int i = 0; i < radialRow.Size; i++)
				{
					radialRow[i] = radialRow[i].Radial;
				}
				secondLoops.Add(radialRow);
				IwTArray<IwOrientationType> secondOrientations = new IwTArray<IwOrientationType>();
				secondOrientations.Add(IwOrientationType.iwSameDirection);
				secondOrientations.Add(IwOrientationType.iwOppositeDirection);
				if (secondLoops[0].Size != secondLoops[1].Size)
				{
					IwAssert.Message(StringTable.EmbeddedResourceLoader.GetString(7096));
					return null;
				}
				IwCurve secondBoundary;
				((IwSurface)BuildSurfaceFromEdgeLoops(sym, secondLoops, secondOrientations, 1e-12, false, 0)).CreateIsoParametricCurve(IwSrfParamType.IwSrfParamTypeU, 0.0, 1e-12, out secondBoundary);
				((IwAObject)radialRow).Dispose();

				IwTArray<IwBSplineCurve> sectionCurves = new IwTArray<IwBSplineCurve>();
				IwTArray<IwBSplineCurve> fittedCurves = new IwTArray<IwBSplineCurve>();
				// A single-column scratch array reused for every row; 35 entries allow rows of up
				// to 32 edges.
				IwVector3d[,] curvePoints = new IwVector3d[35, 1];
				int sectionCount = edgeRows.Size;
				for (int i = 0; i < sectionCount; i++)
				{
					IwTArray<IwPolyEdge> row = edgeRows[i];
					FillBoundaryPoints(curvePoints, row);
					sectionCurves.Add(CreateCurveFromGrid(curvePoints, row.Size + 3));
				}
				FillBoundaryPoints(curvePoints, firstSide);
				IwBSplineCurve firstSideCurve = CreateCurveFromGrid(curvePoints, firstSide.Size + 3);
				((IwCurve)firstSideCurve).ReverseParameterization();
				sectionCurves.Add(firstSideCurve);
				sectionCurves.Add(new IwBSplineCurve(firstSideCurve));
				sectionCurves.InsertAt(0, new IwBSplineCurve(sectionCurves.FirstElement));
				// sectionCount counts only the section curves. The two strip boundaries appended
				// next sit at indices sectionCount and sectionCount + 1. Example: 4 walked rows
				// give 4 + 2 + 1 = 7 sections, with the boundaries at 7 and 8.
				sectionCount = sectionCurves.Size;
				sectionCurves.Add(firstBoundary as IwBSplineCurve);
				sectionCurves.Add(secondBoundary as IwBSplineCurve);

				// Search over the boundary curves only. Errors above 10 * maxError raise the count
				// by half, smaller errors by 1 + count / 10. Example: from 5, a large error gives
				// 7 and a small one gives 6. Growth stops once the count reaches 100, and each
				// trial curve is disposed.
				int controlPointCount = 5;
				double maxError = 0.00025;

				// find a control point count that fits the boundary curves
				bool converged = false;
				while (!converged)
				{
					converged = true;
					for (int i = sectionCount; i < sectionCount + 2; i++)
					{
						double error;
						((IwAObject)ApproximateCurveWithError(sectionCurves[i], controlPointCount, 1.0, out error)).Dispose();
						if (error > maxError && controlPointCount < 100)
						{
							if (error > 10.0 * maxError)
								controlPointCount += controlPointCount / 2;
							else
								controlPointCount += 1 + controlPointCount / 10;
							converged = false;
							break;
						}
					}
				}

				// fit all section curves with the same control point count
				converged = false;
				// All curves are then fitted with one shared count so their control polygons line
				// up as grid rows. Section curves may deviate 100 times more than the boundaries.
				// On any miss the count becomes 2n - 1 (7 becomes 13) and every fit from this pass
				// is discarded.
				while (!converged)
				{
					converged = true;
					for (int i = 0; i < sectionCount + 2; i++)
					{
						double weight = 1.0;
						if (i < sectionCount)
							weight *= 100.0;
						double error;
						IwBSplineCurve fitted = ApproximateCurveWithError(sectionCurves[i], controlPointCount, 1.0, out error);
						fittedCurves.Add(fitted);
						if (error > maxError * weight && controlPointCount < 100)
						{
							controlPointCount += controlPointCount - 1;
							fittedCurves.DisposeContents<IwBSplineCurve>();
							fittedCurves.ReSet();
							converged = false;
							break;
						}
					}
				}

				// Grid rows come from the fitted section polygons. The source curves, including
				// the strip boundaries, are disposed, and the rows are relaxed only across
				// sections.
				IwVector3d[,] surfacePoints = new IwVector3d[sectionCount, controlPointCount];
				IwTArray<IwVector3d> polygon = new IwTArray<IwVector3d>();
				for (int i = 0; i < sectionCount; i++)
				{
					fittedCurves[i].GetControlPolygon(polygon);
					for (int j = 0; j < controlPointCount; j++)
					{
						surfacePoints[i, j] = polygon[j];
					}
				}
				sectionCurves.DisposeContents<IwBSplineCurve>();
				RelaxBoundaryControlPoints(surfacePoints, sectionCount, controlPointCount, false, true);

				// The fitted first boundary, second to last in the list, replaces the final row
				// after reversal, and the last fitted curve replaces row 0. The surface edges thus
				// follow the strip iso-curves rather than the relaxed duplicates.
				IwTArray<IwVector3d> firstBoundaryPolygon = new IwTArray<IwVector3d>();
				fittedCurves[fittedCurves.Size - 2].GetControlPolygon(firstBoundaryPolygon);
				firstBoundaryPolygon.ReverseArray();
				for (int j = 0; j < controlPointCount; j++)
				{
					surfacePoints[sectionCount - 1, j] = firstBoundaryPolygon[j];
				}
				IwTArray<IwVector3d> secondBoundaryPolygon = new IwTArray<IwVector3d>();
				fittedCurves.LastElement.GetControlPolygon(secondBoundaryPolygon);
				for (int j = 0; j < controlPointCount; j++)
				{
					surfacePoints[0, j] = secondBoundaryPolygon[j];
				}
				fittedCurves.DisposeContents<IwBSplineCurve>();

				// The surface is built without internal knot removal. A U knot is removed only
				// when FindRemovableKnots accepts it on both the min-V and max-V boundary
				// iso-curves, so neither edge changes beyond tolerance.
				IwBSplineSurface surface = CreateCubicSurface(surfacePoints, sectionCount, controlPointCount, 9.999999999999999e-05, false);
				IwExtent2d domain = ((IwSurface)surface).NaturalUVDomain;
				IwCurve minIsoCurve, maxIsoCurve;
				((IwSurface)surface).CreateIsoParametricCurve(IwSrfParamType.IwSrfParamTypeV, domain.Min.y, 1e-06, out minIsoCurve);
				((IwSurface)surface).CreateIsoParametricCurve(IwSrfParamType.IwSrfParamTypeV, domain.Max.y, 1e-06, out maxIsoCurve);
				IwTArray<double> minKnots = FindRemovableKnots(minIsoCurve as IwBSplineCurve, 9.999999999999999e-05);
				IwTArray<double> maxKnots = FindRemovableKnots(maxIsoCurve as IwBSplineCurve, 9.999999999999999e-05);
				IwTArray<double> commonKnots = new IwTArray<double>();
				minKnots.FindCommonElements(maxKnots, commonKnots);
				for (int i = 0; i < commonKnots.Size; i++)
				{
					int removedCount;
					surface.RemoveOneKnot(commonKnots[i], 1, IwSrfParamType.IwSrfParamTypeU, -1.0, out removedCount);
				}
				return surface;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Picks every second, fourth and eighth interior knot as removal candidates.
		/// </summary>
		internal IwTArray<double> SelectKnotRemovalCandidates(IwTArray<double> knots)
		{
			// Example with 10 knots: step 2 from index 1 gives 1, 3, 5, 7; step 4 from index 2
			// gives 2, 6; size 10 stops there. Candidates are k1, k3, k5, k7, k2, k6. The last
			// knot is never picked, and 4 or fewer knots give an empty list.
			IwTArray<double> candidates = new IwTArray<double>();
			if (knots.Size <= 4)
				return candidates;
			for (int i = 1; i < knots.Size - 1; i += 2)
			{
				candidates.Add(knots[i]);
			}
			if (knots.Size <= 7)
				return candidates;
			for (int i = 2; i < knots.Size - 1; i += 4)
			{
				candidates.Add(knots[i]);
			}
			if (knots.Size <= 13)
				return candidates;
			for (int i = 4; i < knots.Size - 1; i += 8)
			{
				candidates.Add(knots[i]);
			}
			return candidates;
		}

		internal IwTArray<double> FindRemovableKnots(IwBSplineCurve curve, double tolerance)
		{
			IwTArray<double> removableKnots = new IwTArray<double>();
			IwTArray<double> knots = new IwTArray<double>();
			((IwCurve)curve).GetKnots(knots);
			// Works on a copy so the input curve is untouched. Removals accumulate on the copy, so
			// each candidate is tested against a curve that already lacks the knots accepted
			// before it.
			IwBSplineCurve testCurve = new IwBSplineCurve(curve);
			int removedCount = 0;
			foreach (double knot in SelectKnotRemovalCandidates(knots))
			{
				testCurve.RemoveOneKnot(knot, 1, 1e-06, ref removedCount);
				if (removedCount > 0)
				{
					removableKnots.Add(knot);
				}
			}
			return removableKnots;
		}

		/// <summary>
		/// Builds a surface for a triangle surrounded by quads.
		/// </summary>
		internal IwBSplineSurface BuildTriangleInsideQuadsSurface(IwMTNCompositeFace face)
		{
			// A mismatched shape or an original-face count other than 31 only asserts, and the
			// build continues.
			if (face.ShapeType != IwMTNFaceShapeType.TriangleInsideQuads)
				IwAssert.Fails();

			IwTArray<IwPolyFace> originalFaces = new IwTArray<IwPolyFace>();
			face.GetOriginalFaces(originalFaces);
			IwTArray<IwMTNCompositeEdge> compositeEdges = face.compositeEdges;
			if (originalFaces.Size != 31)
				IwAssert.Fails();

			IwVector3d[,] curvePoints = new IwVector3d[9, 1];
			IwTArray<IwPolyEdge> firstSide = compositeEdges[0].CloneEdges();
			IwTArray<IwPolyEdge> firstOuterRow = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> firstInnerRow = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> secondInnerRow = new IwTArray<IwPolyEdge>();
			// For each first-side edge: the outer row is two steps CCW in the face across the
			// edge, the inner rows come from repeatedly taking the opposite edge of the quad and
			// crossing radially. The third side goes three rows deep.
			foreach (IwPolyEdge edge in firstSide)
			{
				firstOuterRow.Add(edge.Radial.CCWPolyEdge.CCWPolyEdge);
				IwPolyEdge innerEdge = edge.CCWPolyEdge.CCWPolyEdge.Radial;
				firstInnerRow.Add(innerEdge);
				secondInnerRow.Add(innerEdge.CCWPolyEdge.CCWPolyEdge.Radial);
			}

			IwTArray<IwPolyEdge> thirdSide = compositeEdges[2].CloneEdges();
			IwTArray<IwPolyEdge> thirdOuterRow = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> thirdInnerRow1 = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> thirdInnerRow2 = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> thirdInnerRow3 = new IwTArray<IwPolyEdge>();
			foreach (IwPolyEdge edge in thirdSide)
			{
				thirdOuterRow.Add(edge.Radial.CCWPolyEdge.CCWPolyEdge);
				IwPolyEdge innerEdge1 = edge.CCWPolyEdge.CCWPolyEdge.Radial;
				thirdInnerRow1.Add(innerEdge1);
				IwPolyEdge innerEdge2 = innerEdge1.CCWPolyEdge.CCWPolyEdge.Radial;
				thirdInnerRow2.Add(innerEdge2);
				thirdInnerRow3.Add(innerEdge2.CCWPolyEdge.CCWPolyEdge.Radial);
			}

			// A 5 by 4 sample of points and average normals from the inner rows. The cells (1,0),
			// (3,0), (1,1) and (3,1) are left at their default zero vector here, so the length
			// test below keeps them out of the fit.
			IwVector3d[,] normals = new IwVector3d[5, 4];
			IwVector3d[,] points = new IwVector3d[5, 4];
			points[4, 0] = firstInnerRow[1].StartPoint;
			points[2, 0] = firstInnerRow[1].EndPoint;
			points[0, 0] = firstInnerRow[2].EndPoint;
			points[4, 1] = secondInnerRow[1].StartPoint;
			points[2, 1] = secondInnerRow[1].EndPoint;
			points[0, 1] = secondInnerRow[2].EndPoint;
			points[0, 2] = thirdInnerRow3[1].StartPoint;
			points[1, 2] = thirdInnerRow3[1].EndPoint;
			points[2, 2] = thirdInnerRow3[2].EndPoint;
			points[3, 2] = thirdInnerRow3[3].EndPoint;
			points[4, 2] = thirdInnerRow3[4].EndPoint;
			points[0, 3] = thirdInnerRow2[1].StartPoint;
			points[1, 3] = thirdInnerRow2[1].EndPoint;
			points[2, 3] = thirdInnerRow2[2].EndPoint;
			points[3, 3] = thirdInnerRow2[3].EndPoint;
			points[4, 3] = thirdInnerRow2[4].EndPoint;
			normals[4, 0] = firstInnerRow[1].StartVertex.ComputeAverageNormal(true);
			normals[2, 0] = firstInnerRow[1].EndVertex.ComputeAverageNormal(true);
			normals[0, 0] = firstInnerRow[2].EndVertex.ComputeAverageNormal(true);
			normals[4, 1] = secondInnerRow[1].StartVertex.ComputeAverageNormal(true);
			normals[2, 1] = secondInnerRow[1].EndVertex.ComputeAverageNormal(true);
			normals[0, 1] = secondInnerRow[2].EndVertex.ComputeAverageNormal(true);
			normals[0, 2] = thirdInnerRow3[1].StartVertex.ComputeAverageNormal(true);
			normals[1, 2] = thirdInnerRow3[1].EndVertex.ComputeAverageNormal(true);
			normals[2, 2] = thirdInnerRow3[2].EndVertex.ComputeAverageNormal(true);
			normals[3, 2] = thirdInnerRow3[3].EndVertex.ComputeAverageNormal(true);
			normals[4, 2] = thirdInnerRow3[4].EndVertex.ComputeAverageNormal(true);
			normals[0, 3] = thirdInnerRow2[1].StartVertex.ComputeAverageNormal(true);
			normals[1, 3] = thirdInnerRow2[1].EndVertex.ComputeAverageNormal(true);
			normals[2, 3] = thirdInnerRow2[2].EndVertex.ComputeAverageNormal(true);
			normals[3, 3] = thirdInnerRow2[3].EndVertex.ComputeAverageNormal(true);
			normals[4, 3] = thirdInnerRow2[4].EndVertex.ComputeAverageNormal(true);

			// Tolerance is one hundredth of the path length across row 3 of the sample. Example:
			// distances 2 and 3 give 0.05.
			double fitTolerance = (points[0, 3].DistanceBetween(points[2, 3]) + points[2, 3].DistanceBetween(points[4, 3])) / 100.0;
			IwTArray<IwVector3d> fitPoints = new IwTArray<IwVector3d>();
			IwTArray<IwVector3d> fitNormals = new IwTArray<IwVector3d>();
			for (int i = 0; i < 5; i++)
			{
				for (int j = 0; j < 4; j++)
				{
					if (points[i, j].Length() > 0.0)
					{
						fitPoints.Add(points[i, j]);
						fitNormals.Add(normals[i, j]);
					}
				}
			}
			bool fitSucceeded;
			// Fits a surface to the sampled points and normals; this surface is used only as the
			// projection target for the relaxation below.
			IwSurface fitSurface = IwSurfaceFitting.CreateFittedSurfaceFromPointsAndNormals(fitPoints, fitNormals, 6, zeroAngleDeg, fitTolerance, 0.01, 1.0, true, true, out fitSucceeded);

			// The skipped cells are filled with midpoints so that every neighbour read by the
			// relaxation is defined.
			points[3, 0] = (points[4, 0] + points[2, 0]) / 2.0;
			points[1, 0] = (points[0, 0] + points[2, 0]) / 2.0;
			points[3, 1] = (points[4, 1] + points[2, 1]) / 2.0;
			points[1, 1] = (points[0, 1] + points[2, 1]) / 2.0;

			// Four interior cells, (2,1), (1,2), (2,2) and (3,2), are smoothed and projected onto
			// the fitted surface. The sizes 5 by 5 only bound the work array, since no listed
			// neighbour goes beyond column 3.
			IwTArray<int> uIndices = new IwTArray<int>();
			IwTArray<int> vIndices = new IwTArray<int>();
			uIndices.Add(2);
			vIndices.Add(1);
			uIndices.Add(1);
			vIndices.Add(2);
			uIndices.Add(2);
			vIndices.Add(2);
			uIndices.Add(3);
			vIndices.Add(2);
			RelaxPointsOntoSurface(points, uIndices, vIndices, 5, 5, fitSurface);

			// The relaxed positions are written back into the mesh vertices. This must happen
			// before the row curves are built, because FillBoundaryPoints reads these vertices.
			secondInnerRow[1].EndVertex.Point = points[2, 1];
			thirdInnerRow3[1].EndVertex.Point = points[1, 2];
			thirdInnerRow3[2].EndVertex.Point = points[2, 2];
			thirdInnerRow3[3].EndVertex.Point = points[3, 2];

			// Nine row curves, ordered outer to inner across the first side and inner to outer
			// across the third side. First-side rows read 7 control points and third-side rows
			// read 9.
			IwBSplineCurve[] rowCurves = new IwBSplineCurve[9];
			FillBoundaryPoints(curvePoints, firstOuterRow);
			rowCurves[0] = CreateCurveFromGrid(curvePoints, 7);
			FillBoundaryPoints(curvePoints, firstSide);
			rowCurves[1] = CreateCurveFromGrid(curvePoints, 7);
			FillBoundaryPoints(curvePoints, firstInnerRow);
			rowCurves[2] = CreateCurveFromGrid(curvePoints, 7);
			FillBoundaryPoints(curvePoints, secondInnerRow);
			rowCurves[3] = CreateCurveFromGrid(curvePoints, 7);
			FillBoundaryPoints(curvePoints, thirdInnerRow3);
			rowCurves[4] = CreateCurveFromGrid(curvePoints, 9);
			FillBoundaryPoints(curvePoints, thirdInnerRow2);
			rowCurves[5] = CreateCurveFromGrid(curvePoints, 9);
			FillBoundaryPoints(curvePoints, thirdInnerRow1);
			rowCurves[6] = CreateCurveFromGrid(curvePoints, 9);
			FillBoundaryPoints(curvePoints, thirdSide);
			rowCurves[7] = CreateCurveFromGrid(curvePoints, 9);
			FillBoundaryPoints(curvePoints, thirdOuterRow);
			rowCurves[8] = CreateCurveFromGrid(curvePoints, 9);

			IwBSplineCurve[] fittedCurves = new IwBSplineCurve[9];
			for (int i = 0; i < 9; i++)
			{
				double error;
				// Rows 3 to 5 are fitted with fully arc-length parameters, the other rows with
				// plain uniform sample parameters.
				double arcLengthBlend = 1.0;
				if (i > 5 || i < 3)
					arcLengthBlend = 0.0;
				fittedCurves[i] = ApproximateCurveWithError(rowCurves[i], 15, arcLengthBlend, out error);
			}

			IwVector3d[,] grid = new IwVector3d[9, 15];
			IwTArray<IwVector3d> polygon = new IwTArray<IwVector3d>();
			for (int i = 0; i < 9; i++)
			{
				fittedCurves[i].GetControlPolygon(polygon);
				// Third-side polygons are reversed so every grid row runs the same direction as
				// the first-side rows.
				if (i >= 4)
					polygon.ReverseArray();
				for (int j = 0; j < 15; j++)
				{
					grid[i, j] = polygon[j];
				}
			}
			RelaxBoundaryControlPoints(grid, 9, 15, false, true);
			return CreateCubicSurface(grid, 9, 15, 9.999999999999999e-05, true);
		}

		/// <summary>
		/// Approximates a curve with a cubic B-spline and reports the largest deviation found.
		/// </summary>
		internal IwBSplineCurve ApproximateCurveWithError(IwCurve curve, int controlPointCount, double arcLengthBlend, out double maxDeviation)
		{
			// Samples 1001 points at uniform parameter steps. With a positive blend it also
			// accumulates chord length so each sample parameter can move toward its normalized
			// arc-length position.
			IwExtent1d interval = curve.NaturalInterval;
			IwTArray<IwVector3d> samplePoints = new IwTArray<IwVector3d>();
			IwTArray<double> sampleParams = new IwTArray<double>();
			IwTArray<double> arcLengths = new IwTArray<double>();
			double arcLength = 0.0;
			IwVector3d previousPoint = IwVector3d.Zero;
			IwVector3d point = default(IwVector3d);
			for (int i = 0; i <= 1000; i++)
			{
				double t = i * 1.0 / 1000.0;
				curve.EvaluatePoint(interval.Evaluate(t), ref point);
				samplePoints.Add(point);
				if (arcLengthBlend > 0.0)
				{
					if (i > 0)
						arcLength += point.DistanceBetween(previousPoint);
					arcLengths.Add(arcLength);
				}
				sampleParams.Add(t);
				previousPoint = point;
			}
			double totalLength = arcLength;
			if (arcLengthBlend > 0.0)
			{
				for (int i = 0; i < arcLengths.Size; i++)
				{
					arcLengths[i] = arcLengths[i] / totalLength;
					// Example: blend 0.5, t = 0.5 and normalized arc length 0.7 give 0.5 * 0.5 +
					// 0.5 * 0.7 = 0.6. A blend of 1 uses pure arc length.
					sampleParams[i] = (1.0 - arcLengthBlend) * sampleParams[i] + arcLengthBlend * arcLengths[i];
				}
			}

			IwBSplineCurve approximation;
			IwBSplineCurve.CreateApproximatingCurve(controlPointCount, IwCurveParameterizationType.Uniform, 3, 3, samplePoints, sampleParams,
				(IwTArray<IwVector3d>)null, (IwTArray<IwVector3d>)null, out approximation, false);
			IwExtent1d approximationInterval = ((IwCurve)approximation).NaturalInterval;

			maxDeviation = 0.0;
			IwVector3d curvePoint = default(IwVector3d);
			bool found = false;
			double foundParam = 0.0;
			double distance = 0.0;
			// Deviation is measured at 2n + 1 evenly spaced parameters; n = 5 checks t = 0, 0.1,
			// ..., 1. Each point is first dropped near the matching parameter of the
			// approximation, then globally if that fails. The largest distance found is reported,
			// and the caller owns the returned curve.
			for (int i = 0; i <= 2 * controlPointCount; i++)
			{
				double t = i * 1.0 / (2.0 * controlPointCount);
				double param = interval.Evaluate(t);
				curve.EvaluatePoint(param, ref curvePoint);
				((IwCurve)approximation).DropPoint(approximationInterval, curvePoint, null, 1000.0, approximationInterval.Evaluate(t), ref found, ref foundParam, ref distance);
				if (!found)
				{
					((IwCurve)approximation).DropPoint(curvePoint, 1000.0, ref found, ref foundParam, ref distance);
				}
				if (found && distance > maxDeviation)
				{
					maxDeviation = distance;
				}
			}
			return approximation;
		}

		/// <summary>
		/// Example: 0, 2, 6 gives 1, 4. Inputs with fewer than two values give an empty list.
		/// </summary>
		internal IwTArray<double> MidpointsOf(IwTArray<double> values)
		{
			IwTArray<double> midpoints = new IwTArray<double>();
			for (int i = 1; i < values.Size; i++)
			{
				midpoints.Add((values[i - 1] + values[i]) / 2.0);
			}
			return midpoints;
		}

		/// <summary>
		/// Merges neighbouring quad patches across regular composite edges.
		/// </summary>
		internal void MergeCompositeQuads()
		{
			IwTArray<IwMTNCompositeEdge> compositeEdges = new IwTArray<IwMTNCompositeEdge>();
			IwTArray<IwMTNCompositeEdge> orderedEdges = new IwTArray<IwMTNCompositeEdge>();
			IwTArray<IwMTNCompositeFace> frozenFaces = new IwTArray<IwMTNCompositeFace>();
			bool done = false;
			// Passes repeat until one pass merges nothing. Each pass refetches the composite edges
			// and skips those disposed by earlier merges in the same pass.
			while (!done)
			{
				GetCompositeEdges(compositeEdges);
				done = true;
				foreach (IwMTNCompositeEdge edge in compositeEdges)
				{
					if (((IwAObject)edge).IsDisposed)
						continue;
					if (edge.GetEdgeCount() == 0)
						continue;
					IwMTNCompositeEdge radialEdge = edge.GetMatchingRadialEdge();
					if (radialEdge == null)
						continue;
					if (edge.GetCompositeFace() == null || radialEdge.GetCompositeFace() == null)
						continue;
					if (edge.GetCompositeFace().Frozen || radialEdge.GetCompositeFace().Frozen)
						continue;
					if (edge.GetFirstEdge().PolyFace.MaterialID != radialEdge.GetFirstEdge().PolyFace.MaterialID)
						continue;
					if (((IwListNode)edge.GetFirstEdge().PolyFace).IsVisible != ((IwListNode)radialEdge.GetFirstEdge().PolyFace).IsVisible)
						continue;

					IwPolyVertex startVertex = edge.GetFirstEdge().StartVertex;
					IwPolyVertex endVertex = edge.GetLastEdge().EndVertex;
					// Both ends of the shared side must be valence-4, non-corner vertices. A
					// boundary end is allowed only at valence 3 without a crease.
					if (ExtensionMethodsMeshToNurbs.Attr(startVertex).valence != 4 || ExtensionMethodsMeshToNurbs.Attr(endVertex).valence != 4)
						continue;
					if (((IwListNode)startVertex).IsSubDCorner || ((IwListNode)endVertex).IsSubDCorner)
						continue;
					double creaseValue;
					if (startVertex.IsLaminaVertex() && !(startVertex.ComputeValence() == 3 && !startVertex.IsSubDCrease(out creaseValue)))
						continue;
					if (endVertex.IsLaminaVertex() && !(endVertex.ComputeValence() == 3 && !endVertex.IsSubDCrease(out creaseValue)))
						continue;

					IwTArray<IwPolyFace> firstFaces = new IwTArray<IwPolyFace>();
					IwMTNCompositeFace firstFace = edge.GetCompositeFace();
					firstFaces.Append(firstFace.FacesOfComposite);
					// Both faces must be four-sided; orderedEdges is refilled for each face.
					firstFace.GetOrderdCompositeEdges(orderedEdges, false);
					if (orderedEdges.Size != 4)
						continue;

					IwTArray<IwPolyFace> secondFaces = new IwTArray<IwPolyFace>();
					IwMTNCompositeFace secondFace = radialEdge.GetCompositeFace();
					secondFaces.Append(secondFace.FacesOfComposite);
					secondFace.GetOrderdCompositeEdges(orderedEdges, false);
					if (orderedEdges.Size != 4)
						continue;

					// The merge is rejected when the side next to this edge at either end also
					// borders the second face, because the two patches then touch along more than
					// one side.
					if (edge.GetCCWNeighbor() == null)
						continue;
					IwMTNCompositeEdge ccwRadial = edge.GetCCWNeighbor().GetMatchingRadialEdge();
					if (ccwRadial != null && ccwRadial.GetCompositeFace() == secondFace)
						continue;
					if (edge.GetCWNeighbor() == null)
						continue;
					IwMTNCompositeEdge cwRadial = edge.GetCWNeighbor().GetMatchingRadialEdge();
					if (cwRadial != null && cwRadial.GetCompositeFace() == secondFace)
						continue;

					bool merged;
					IwMTNCompositeFace mergedFace;
					// After merging, the result must still have four sides with opposite sides of
					// equal edge count. Example: counts 3, 2, 3, 2 are accepted; 3, 2, 4, 2 are
					// undone.
					DeleteSharedCompositeEdge(edge, out merged, out mergedFace);
					bool unbalanced = false;
					if (mergedFace.compositeEdges.Size > 4 || mergedFace.compositeEdges.Size < 4)
					{
						unbalanced = true;
					}
					else if (mergedFace.compositeEdges.Size == 4)
					{
						if (mergedFace.compositeEdges[0].m_edgeList.Size != mergedFace.compositeEdges[2].m_edgeList.Size)
							unbalanced = true;
						if (mergedFace.compositeEdges[1].m_edgeList.Size != mergedFace.compositeEdges[3].m_edgeList.Size)
							unbalanced = true;
					}
					// Undo: the merged face is reduced to the first patch's faces, a new face
					// takes the second patch's faces, and both are rebuilt and frozen. Later
					// passes skip them, and merged = false stops this attempt from forcing another
					// pass.
					if (unbalanced)
					{
						// undo the merge and keep both patches as they were
						merged = false;
						mergedFace.ClearAllFacesOfComposite();
						mergedFace.AddFacesToComposite(firstFaces);
						mergedFace.ShapeType = IwMTNFaceShapeType.Quadpatch;
						IwMTNCompositeFace restoredFace = new IwMTNCompositeFace(mergedFace.MeshToNurbs);
						restoredFace.AddFacesToComposite(secondFaces);
						restoredFace.ShapeType = IwMTNFaceShapeType.Quadpatch;
						mergedFace.RebuildCompositeEdges(true, false);
						restoredFace.RebuildCompositeEdges(true, false);
						restoredFace.Frozen = true;
						mergedFace.Frozen = true;
						frozenFaces.Add(restoredFace);
						frozenFaces.Add(mergedFace);
					}
					else
					{
						mergedFace.ShapeType = IwMTNFaceShapeType.Quadpatch;
					}
					if (merged)
						done = false;
				}
			}
			// Freezing lasts only for this method, so later merges after a refit can reconsider
			// these faces.
			foreach (IwMTNCompositeFace frozenFace in frozenFaces)
			{
				frozenFace.Frozen = false;
			}
		}

		/// <summary>
		/// Groups mesh faces that were tagged as five-sided patches into composite faces.
		/// </summary>
		internal void GroupFivePatchFaces()
		{
			IwTArray<IwPolyFace> meshFaces = OrigMesh.GetPolyFaces();
			HashSet<IwPolyFace> visitedFaces = new HashSet<IwPolyFace>();
			IwTArray<IwPolyFace> adjacentFaces = new IwTArray<IwPolyFace>();
			IwTArray<IwPolyFace> pendingFaces = new IwTArray<IwPolyFace>();
			IwTArray<IwPolyFace> groupFaces = new IwTArray<IwPolyFace>();
			foreach (IwPolyFace polyFace in meshFaces)
			{
				if (visitedFaces.Contains(polyFace))
					continue;
				visitedFaces.Add(polyFace);
				// Only faces with MaterialID strictly between 10000 and 1000000 start a group;
				// every face is marked visited either way.
				if (polyFace.MaterialID <= 10000 || polyFace.MaterialID >= 1000000)
					continue;

				pendingFaces.Add(polyFace);
				groupFaces.ReSet();
				// Depth-first flood fill with pendingFaces as a stack. A neighbour joins only with
				// the seed's material and visibility, and faces are marked visited when pushed.
				while (pendingFaces.Size > 0)
				{
					IwPolyFace current = pendingFaces.LastElement;
					pendingFaces.RemoveLast();
					groupFaces.Add(current);
					current.GetAdjacentPolyFaces(true, 0.0, adjacentFaces, visitedFaces);
					foreach (IwPolyFace adjacent in adjacentFaces)
					{
						if (adjacent.MaterialID == polyFace.MaterialID &&
							((IwListNode)adjacent).IsVisible == ((IwListNode)polyFace).IsVisible)
						{
							pendingFaces.Add(adjacent);
							visitedFaces.Add(adjacent);
						}
					}
				}

				// A group whose size lies outside the five fixed ranges gets no composite face.
				int subdivisionLevel = -1;
				if (groupFaces.Size >= 3 && groupFaces.Size <= 10)
					subdivisionLevel = 0;
				else if (groupFaces.Size >= 13 && groupFaces.Size <= 41)
					subdivisionLevel = 1;
				else if (groupFaces.Size >= 52 && groupFaces.Size <= 164)
					subdivisionLevel = 2;
				else if (groupFaces.Size >= 208 && groupFaces.Size <= 656)
					subdivisionLevel = 3;
				else if (groupFaces.Size >= 832 && groupFaces.Size <= 2624)
					subdivisionLevel = 4;
				if (subdivisionLevel < 0)
					continue;

				IwMTNCompositeFace compositeFace = new IwMTNCompositeFace(this);
				compositeFace.ShapeType = IwMTNFaceShapeType.FiveSidedpatch;
				compositeFace.AddFacesToComposite(groupFaces);
				compositeFace.RebuildCompositeEdges(true, false);
				// Groups whose boundary does not rebuild into exactly four composite sides are
				// disposed.
				if (compositeFace.compositeEdges.Size != 4)
				{
					((IwAObject)compositeFace).Dispose();
					continue;
				}

				// start with the shortest composite edge
				int minEdgeCount = 99999999;
				int minIndex = 0;
				for (int i = 0; i < compositeFace.compositeEdges.Size; i++)
				{
					IwMTNCompositeEdge compositeEdge = compositeFace.compositeEdges[i];
					if (compositeEdge.GetEdgeCount() < minEdgeCount)
					{
						minEdgeCount = compositeEdge.GetEdgeCount();
						minIndex = i;
					}
				}
				if (minIndex > 0)
					compositeFace.compositeEdges.RotateArray(minIndex);
				// Frozen so that MergeCompositeQuads never merges the patch with a neighbour.
				compositeFace.Frozen = true;

				// Every face in the ring around the group must be a quad; the first non-quad
				// disposes the composite face.
				foreach (IwPolyFace ringFace in IwPolyBrep.RingExpandFaceGroup(OrigMesh, groupFaces, 1, null, true))
				{
					if (ringFace.GetNumberOfPolyEdges() != 4)
					{
						((IwAObject)compositeFace).Dispose();
						break;
					}
				}
			}
		}

		/// <summary>
		/// Rebuilds all composite faces that have no surface and fits them again.
		/// </summary>
		internal void RebuildCompositeFaces(SymmetryDescription sym)
		{
			// Faces that already have a surface are frozen so the rebuild cannot merge into them.
			// Faces without one are disposed and their poly faces collected.
			IwTArray<IwMTNCompositeFace> compositeFaces = GetCompositeFaces();
			IwTArray<IwPolyFace> unfittedFaces = new IwTArray<IwPolyFace>();
			IwTArray<IwMTNCompositeFace> unfittedComposites = new IwTArray<IwMTNCompositeFace>();
			for (int i = 0; i < compositeFaces.Size; i++)
			{
				IwMTNCompositeFace compositeFace = compositeFaces[i];
				if (compositeFace.Surface == null)
				{
					unfittedComposites.Add(compositeFace);
					foreach (IwPolyFace polyFace in compositeFace.FacesOfComposite)
					{
						unfittedFaces.Add(polyFace);
					}
				}
				else
				{
					compositeFace.Frozen = true;
				}
			}
			foreach (IwMTNCompositeFace compositeFace in unfittedComposites)
			{
				((IwAObject)compositeFace).Dispose();
			}

			IwTArray<IwPolyFace> singleFace = new IwTArray<IwPolyFace>();
			// Each collected poly face gets its own unfrozen single-face composite. These are
			// regrouped, merged and fitted again by the three calls that follow.
			foreach (IwPolyFace polyFace in unfittedFaces)
			{
				IwMTNCompositeFace compositeFace = new IwMTNCompositeFace(this);
				singleFace.ReSet();
				singleFace.Add(polyFace);
				compositeFace.AddFacesToComposite(singleFace);
				compositeFace.Frozen = false;
			}
			BuildOrUpdateComposites(-1, true, false, true, false);
			MergeCompositeQuads();
			FitMissingFaceSurfaces(sym);
		}

		public void ConvertOrganicSubDMeshToBrepPrecise(SymmetryDescription sym, out IwBrep resultingBrep)
		{
			IwPolyBrep inputMesh = SubdividedPolyBrepInput;
			IwBrep constraintBrep = ConstrantBrep;
			resultingBrep = null;
			// A progress printer is created only when none was supplied, so an existing tracker
			// keeps its outer task.
			if (ProgressTracker == null)
			{
				ProgressTracker = new IwProgressPrinter();
				ProgressTracker.SetCurrentOuterTask(StringTable.EmbeddedResourceLoader.GetString(7199), 0.0, 100.0);
			}
			ProgressTracker.SetCurrentTask(StringTable.EmbeddedResourceLoader.GetString(7256), 0.0, 15.0);
			HiPerfTimer timer = new HiPerfTimer();
			timer.Start();

			// normalize the mesh to a fixed size around the origin
			IwExtent3d boundingBox = default(IwExtent3d);
			inputMesh.CalculateBoundingBox(ref boundingBox);
			double diagonalLength = boundingBox.DiagonalVector.Length();
			ProgressTracker.UpdateCurrentTaskPercentage(0.05, null);
			// Scales the mesh so its bounding-box diagonal becomes 100. Example: a diagonal of 250
			// gives scaleFactor 0.4.
			double scaleFactor = 100.0 / diagonalLength;
			IwVector3d scale = new IwVector3d(scaleFactor, scaleFactor, scaleFactor);
			IwVector3d inverseScale = new IwVector3d(1.0 / scaleFactor, 1.0 / scaleFactor, 1.0 / scaleFactor);
			IwVector3d center = boundingBox.Evaluate(0.5, 0.5, 0.5);
			// The centre is multiplied by scaleFactor for the forward placement and divided back
			// for the inverse one, matching the scale each transform is paired with.
			center *= scaleFactor;
			IwAxis2Placement toNormalized = new IwAxis2Placement(-center);
			IwAxis2Placement fromNormalized = new IwAxis2Placement(center / scaleFactor);
			IwAxis2Placement symmetryTransform = toNormalized;
			symmetryTransform.Scale = scale;
			// The symmetry plane is moved into the same normalized frame as the mesh, so the
			// limit-point evaluations during fitting see consistent geometry.
			sym.SymmetryPlane = sym.SymmetryPlane.TransformAxis2PlacementWithScale(symmetryTransform);
			inputMesh.Transform(toNormalized, scale);
			if (FinerPolyBrep != null)
			{
				FinerPolyBrep.Transform(toNormalized, scale);
			}
			if (constraintBrep != null)
			{
				constraintBrep.Transform(toNormalized, scale);
			}
			ProgressTracker.UpdateCurrentTaskPercentage(zeroAngleDeg, null);
			resultingBrep = null;
			// Base converter settings fixed for this precise path before setup.
			NumFaceExpansionRings = 0;
			MaxEdgeAngleDeg = 180.0;
			MaxQuadExtensionAngleDeg = 30.0;
			TangentSurfaceAngleToleranceDeg = 1.0;
			IwQuadMeshToNurbs converter = this;
			try
			{
				ProgressTracker.UpdateCurrentTaskPercentage(0.2, null);
				inputMesh.RemoveDegenerateFaces(15.0);
				timer.ShowAndReStart(StringTable.EmbeddedResourceLoader.GetString(7267));
				ProgressTracker.UpdateCurrentTaskPercentage(0.25, null);
				timer.ShowAndReStart(StringTable.EmbeddedResourceLoader.GetString(7310));
				converter.SetupMesh(inputMesh, false);
				timer.ShowAndReStart(StringTable.EmbeddedResourceLoader.GetString(7351));
				ProgressTracker.UpdateCurrentTaskPercentage(0.5, null);
				// Every edge starts smooth; MarkCreaseEdges later clears the flag on edges that
				// must become patch boundaries.
				foreach (IwPolyEdge edge in inputMesh.GetPolyEdges())
				{
					ExtensionMethodsMeshToNurbs.Attr(edge).IsSmooth = true;
				}
				converter.ComputeVertexValences(false);
				ProgressTracker.UpdateCurrentTaskPercentage(0.7, null);
				timer.ShowAndReStart(StringTable.EmbeddedResourceLoader.GetString(7370));
				HighValenceVertexRemovalMinEdgeCount = 10;
				converter.RemoveHighValenceVertices(HighValenceVertexRemovalMinEdgeCount, HighValenceVertexRemovalExpansionRings);
				timer.ShowAndReStart(StringTable.EmbeddedResourceLoader.GetString(7413));
				ProgressTracker.UpdateCurrentTaskPercentage(1.0, null);
				// Five-sided groups are built before MarkCreaseEdges, which reads existing
				// composite faces to block their edges and seed boundary tracing.
				GroupFivePatchFaces();
				ProgressTracker.SetCurrentTask(StringTable.EmbeddedResourceLoader.GetString(7462), 30.0, 32.0);
				ProgressTracker.UpdateCurrentTaskPercentage(0.01, null);
				// A ratio of 0.0 skips the edge-length splitting stage of MarkCreaseEdges.
				MarkCreaseEdges(0.0);
				ProgressTracker.UpdateCurrentTaskPercentage(1.0, null);
				timer.ShowAndReStart(StringTable.EmbeddedResourceLoader.GetString(7491));
				converter.BuildAllCompositeFaces();
				converter.BuildOrUpdateComposites(-1, true, false, true, false);
				MergeCompositeQuads();
				converter.FinalBrep = new IwBrep();
				converter.FinalBrep.SetTolerance(0.001);
				FitMissingFaceSurfaces(sym);
				RebuildCompositeFaces(sym);

				IwFace brepFace = null;
				foreach (IwMTNCompositeFace compositeFace in GetCompositeFaces())
				{
					if (compositeFace.Surface == null)
						continue;
					IwTArray<IwPolyFace> originalFaces = new IwTArray<IwPolyFace>();
					compositeFace.GetOriginalFaces(originalFaces);
					// Only faces with a surface and a visible first original face become brep
					// faces. Each is tagged with the persistent ID of that first original face.
					if (originalFaces.Size <= 0 || ((IwListNode)originalFaces[0]).IsVisible)
					{
						converter.FinalBrep.CreateFaceFromSurface(compositeFace.Surface, compositeFace.Surface.NaturalUVDomain, ref brepFace);
						BackwardsFaceTagging faceTag = new BackwardsFaceTagging();
						faceTag.ControlIDs.Add(originalFaces[0].PersistentID);
						BrepTags.Faces.Add(brepFace);
						BrepTags.BackFaceTags.Add(faceTag);
					}
				}

				resultingBrep = converter.FinalBrep;
				// The result is scaled back to the input's coordinates before sewing, so the
				// sewing tolerance applies in real units.
				resultingBrep.Transform(fromNormalized, inverseScale);
				resultingBrep.SetTolerance();
				IwSew sewer = new IwSew(new IwSewCallBack(), resultingBrep.Tolerance, true, true);
				sewer.m_bDoRegionNesting = true;
				sewer.m_bFastEdgeCompare = true;
				sewer.m_bIgnoreProblems = true;
				sewer.m_bSplitEdgesWithVertices = true;
				sewer.m_bValidateResult = false;
				ParallelOptions parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
				int sewnCount, openCount;
				double maxGap, usedTolerance;
				sewer.DoSewing(resultingBrep, parallelOptions, null, null, out sewnCount, out openCount, out usedTolerance, out maxGap, false);
				// The sewn brep is handed out through resultingBrep, and the converter drops its
				// own reference.
				converter.FinalBrep = null;
				ProgressTracker.SetCurrentTask(StringTable.EmbeddedResourceLoader.GetString(7546), 90.0, 100.0);
			}
			catch (IwCanceledImportException canceled)
			{
				throw canceled;
			}
			catch (Exception ex)
			{
				if (ex.InnerException is IwCanceledImportException)
					throw ex.InnerException;
				IwAssert.Message(StringTable.EmbeddedResourceLoader.GetString(7571));
			}
			finally
			{
				if (constraintBrep != null)
				{
					constraintBrep.Transform(fromNormalized, inverseScale);
				}
				// The converter is reset whether or not conversion succeeded.
				converter.ReSet();
			}
		}

		/// <summary>
		/// Marks the edges that must become patch boundaries and traces them through the mesh.
		/// </summary>
		internal void MarkCreaseEdges(double edgeLengthRatio)
		{
			// Collects blockedEdges (edges already on a patch boundary) and seed vertices, starts
			// one-edge groups at irregular places, and lets ExtendEdgeGroups trace them through
			// the mesh. Every traced edge and its radial partner lose the smooth flag.
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyFace> vertexFaces = new IwTArray<IwPolyFace>();
			IwTArray<IwPolyEdge> group;
			IwTArray<IwTArray<IwPolyEdge>> highValenceGroups = new IwTArray<IwTArray<IwPolyEdge>>();
			IwTArray<IwTArray<IwPolyEdge>> lowValenceGroups = new IwTArray<IwTArray<IwPolyEdge>>();
			HashSet<IwPolyEdge> blockedEdges = new HashSet<IwPolyEdge>();
			HashSet<IwPolyVertex> seedVertices = new HashSet<IwPolyVertex>();
			HashSet<IwPolyVertex> cornerVertices = new HashSet<IwPolyVertex>();
			HashSet<IwPolyEdge> boundaryCandidates = new HashSet<IwPolyEdge>();
			IwTArray<IwPolyEdge> neighborEdges = new IwTArray<IwPolyEdge>();
			IwTArray<IwMTNCompositeFace> compositeFaces = GetCompositeFaces();
			IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();

			// existing composite faces
			foreach (IwMTNCompositeFace compositeFace in compositeFaces)
			{
				if (compositeFace.compositeEdges != null && compositeFace.compositeEdges.Size > 0)
				{
					foreach (IwMTNCompositeEdge compositeEdge in compositeFace.compositeEdges)
					{
						cornerVertices.Add(compositeEdge.GetStartVertex());
					}
					neighborEdges.ReSet();
					for (int side = 0; side < 4; side++)
					{
						IwMTNCompositeEdge compositeEdge = compositeFace.compositeEdges[side];
						IwPolyEdge outsideEdge = null;
						if (compositeEdge.GetFirstEdge().CWPolyEdge.Radial != null)
							outsideEdge = compositeEdge.GetFirstEdge().CWPolyEdge.Radial.CWPolyEdge.Radial;
						if (outsideEdge != null)
							neighborEdges.Add(outsideEdge);
					}
					foreach (IwPolyEdge neighborEdge in neighborEdges)
					{
						if (GetCompositeFaceOfFace(neighborEdge.PolyFace) == null &&
							(!neighborEdge.IsManifold() || GetCompositeFaceOfFace(neighborEdge.Radial.PolyFace) == null))
						{
							boundaryCandidates.Add(neighborEdge);
						}
					}
				}
				// Every edge of a composite face is blocked. Edges whose radial face belongs to
				// another composite or none are marked sharp, and vertices of faces that have
				// composite sides become seeds.
				foreach (IwPolyFace polyFace in compositeFace.FacesOfComposite)
				{
					polyFace.GetPolyEdges(faceEdges);
					foreach (IwPolyEdge edge in faceEdges)
					{
						blockedEdges.Add(edge);
						if (edge.IsManifold())
						{
							IwPolyEdge radial = edge.Radial;
							IwPolyFace radialFace = radial.PolyFace;
							IwMTNCompositeFace radialComposite = null;
							if (FaceToCompositeMap.ContainsKey(radialFace))
								radialComposite = FaceToCompositeMap[radialFace];
							if (radialComposite != compositeFace)
							{
								ExtensionMethodsMeshToNurbs.Attr(edge).IsSmooth = false;
								ExtensionMethodsMeshToNurbs.Attr(radial).IsSmooth = false;
							}
						}
						if (compositeFace.compositeEdges != null)
							seedVertices.Add(edge.StartVertex);
					}
				}
			}

			// material and visibility boundaries
			OrigMesh.GetPolyEdges(edges);
			int edgeCount = edges.Size;
			for (int index = 0; index < edgeCount; index++)
			{
				IwPolyEdge edge = edges[index];
				IwPolyEdge radial = edge.Radial;
				if (radial == null || radial.PolyFace == null)
					continue;
				bool isBoundary = false;
				// A UserIndex1 of -1 on either side, or differing material or visibility, makes
				// the edge pair a fixed boundary.
				if (edge.UserIndex1 == -1 || radial.UserIndex1 == -1)
					isBoundary = true;
				if (edge.PolyFace == null)
					continue;
				if (edge.PolyFace.MaterialID != radial.PolyFace.MaterialID)
					isBoundary = true;
				if (((IwListNode)edge.PolyFace).IsVisible != ((IwListNode)radial.PolyFace).IsVisible)
					isBoundary = true;
				if (isBoundary)
				{
					lock (this)
					{
						blockedEdges.Add(edge);
						blockedEdges.Add(radial);
					}
					ExtensionMethodsMeshToNurbs.Attr(edge).IsSmooth = false;
					if (edge.Radial != null)
						ExtensionMethodsMeshToNurbs.Attr(edge.Radial).IsSmooth = false;
				}
			}

			// creases of the original input
			IwPolyBrep originalInput = OriginalInputPolyBrep;
			for (int index = 0; index < edgeCount; index++)
			{
				IwPolyEdge edge = edges[index];
				IwPolyEdge radial = edge.Radial;
				if (radial == null)
					continue;
				// Crease data comes from the original input edge with the same unique ID. Only
				// creases of at least CreaseSubdivisionInterval block the edge.
				IwPolyEdge originalEdge = originalInput.IDMappersGetPolyEdge(edge.UniqueId);
				if (originalEdge == null)
					continue;
				double creaseValue;
				if (originalEdge.IsSubDCrease(out creaseValue) && creaseValue >= IwSSExec.CreaseSubdivisionInterval)
				{
					lock (this)
					{
						blockedEdges.Add(edge);
						blockedEdges.Add(radial);
						ExtensionMethodsMeshToNurbs.Attr(edge).IsSmooth = false;
						if (edge.Radial != null)
							ExtensionMethodsMeshToNurbs.Attr(edge.Radial).IsSmooth = false;
					}
				}
			}

			// non-quad faces
			IwTArray<IwPolyFace> meshFaces = new IwTArray<IwPolyFace>();
			OrigMesh.GetPolyFaces(meshFaces);
			foreach (IwPolyFace polyFace in meshFaces)
			{
				// The edges array is refilled with each face's edges here, which is why the full
				// edge list is fetched again below.
				polyFace.GetPolyEdges(edges);
				if (edges.Size > 4)
				{
					foreach (IwPolyEdge edge in edges)
					{
						blockedEdges.Add(edge);
						ExtensionMethodsMeshToNurbs.Attr(edge).IsSmooth = false;
						if (edge.Radial != null)
							ExtensionMethodsMeshToNurbs.Attr(edge.Radial).IsSmooth = false;
					}
				}
				// Edges of triangles are blocked and their vertices excluded from tracing. An edge
				// between a triangle and a quad is marked sharp.
				if (edges.Size < 4)
				{
					foreach (IwPolyEdge edge in edges)
					{
						blockedEdges.Add(edge);
						ExtensionMethodsMeshToNurbs.Attr(edge.StartVertex).skipValenceTrace = true;
						ExtensionMethodsMeshToNurbs.Attr(edge.EndVertex).skipValenceTrace = true;
						if (edge.Radial != null && edge.Radial.PolyFace != null)
						{
							blockedEdges.Add(edge.Radial);
							if (edge.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
							{
								ExtensionMethodsMeshToNurbs.Attr(edge).IsSmooth = false;
								ExtensionMethodsMeshToNurbs.Attr(edge.Radial).IsSmooth = false;
							}
						}
						edge.StartVertex.GetPolyFaces(vertexFaces);
						int quadCount = 0;
						foreach (IwPolyFace vertexFace in vertexFaces)
						{
							if (vertexFace.GetNumberOfPolyEdges() == 4)
								quadCount++;
						}
						// A vertex touching more than two quads is traced again. Example: three
						// quads and one triangle give quadCount 3.
						if (quadCount > 2)
							ExtensionMethodsMeshToNurbs.Attr(edge.StartVertex).skipValenceTrace = false;
						edge.EndVertex.GetPolyFaces(vertexFaces);
						quadCount = 0;
						foreach (IwPolyFace vertexFace in vertexFaces)
						{
							if (vertexFace.GetNumberOfPolyEdges() == 4)
								quadCount++;
						}
						if (quadCount > 2)
							ExtensionMethodsMeshToNurbs.Attr(edge.EndVertex).skipValenceTrace = false;
					}
				}
			}

			// extraordinary vertices
			OrigMesh.GetPolyEdges(edges);
			IwTArray<IwPolyVertex> meshVertices = OrigMesh.GetPolyVertices();
			HashSet<IwPolyVertex> irregularBoundaryVertices = new HashSet<IwPolyVertex>();
			HashSet<IwPolyVertex> boundaryVertices = new HashSet<IwPolyVertex>();
			IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
			foreach (IwPolyVertex vertex in meshVertices)
			{
				if (!vertex.IsLaminaVertex())
					continue;
				boundaryVertices.Add(vertex);
				vertex.GetStartingPolyEdges(startingEdges);
				double creaseValue = 0.0;
				// A boundary vertex is irregular when it does not start exactly two edges or
				// carries a crease.
				if (startingEdges.Size != 2)
					irregularBoundaryVertices.Add(vertex);
				else if (vertex.IsSubDCrease(out creaseValue))
					irregularBoundaryVertices.Add(vertex);
			}
			foreach (IwPolyEdge edge in edges)
			{
				if (blockedEdges.Contains(edge))
					continue;
				if (edge.Radial != null && blockedEdges.Contains(edge.Radial))
					continue;
				IwPolyVertex startVertex = edge.StartVertex;
				if (ExtensionMethodsMeshToNurbs.Attr(startVertex).skipValenceTrace)
					continue;
				int valence = ExtensionMethodsMeshToNurbs.Attr(startVertex).valence;
				// Irregular boundary vertices are treated as valence 6 so they seed high-valence
				// groups, while edges at regular boundary vertices are skipped.
				if (irregularBoundaryVertices.Contains(edge.StartVertex))
					valence = 6;
				else if (edge.IsLamina() || boundaryVertices.Contains(edge.StartVertex))
					continue;
				// Each outgoing edge of an extraordinary vertex starts its own group: valence
				// above 4 goes to the high list, valence 2 or 3 to the low list.
				if (valence > 4)
				{
					group = new IwTArray<IwPolyEdge>();
					group.Add(edge);
					highValenceGroups.Add(group);
					blockedEdges.Add(edge);
					seedVertices.Add(edge.StartVertex);
				}
				else if (valence == 3 || valence == 2)
				{
					group = new IwTArray<IwPolyEdge>();
					group.Add(edge);
					lowValenceGroups.Add(group);
					blockedEdges.Add(edge);
					seedVertices.Add(edge.StartVertex);
				}
			}
			foreach (IwPolyEdge edge in edges)
			{
				IwPolyVertex startVertex = edge.StartVertex;
				if (ExtensionMethodsMeshToNurbs.Attr(startVertex).skipValenceTrace)
					continue;
				// Edges flagged for an excessive transition ratio start a high group at the edge
				// across their CW neighbour.
				if (ExtensionMethodsMeshToNurbs.Attr(edge).violatesMaxSubDTransitionEdgeRatio && edge.CWPolyEdge.Radial != null)
				{
					group = new IwTArray<IwPolyEdge>();
					group.Add(edge.CWPolyEdge.Radial);
					highValenceGroups.Add(group);
					blockedEdges.Add(edge.CWPolyEdge.Radial);
				}
			}
			// With no seeds at all, tracing starts from every edge leaving the first mesh edge's
			// start vertex, so the mesh still gets split. The mesh must have at least one edge.
			if (seedVertices.Count == 0)
			{
				IwPolyVertex seedVertex = edges[0].StartVertex;
				seedVertices.Add(seedVertex);
				IwTArray<IwPolyEdge> seedEdges = new IwTArray<IwPolyEdge>();
				seedVertex.GetStartingPolyEdges(seedEdges);
				foreach (IwPolyEdge seedEdge in seedEdges)
				{
					group = new IwTArray<IwPolyEdge>();
					group.Add(seedEdge);
					blockedEdges.Add(seedEdge);
					highValenceGroups.Add(group);
				}
			}

			// corners and crease ends
			IwTArray<IwPolyEdge> vertexEdges = new IwTArray<IwPolyEdge>();
			foreach (IwPolyVertex vertex in OrigMesh.GetPolyVertices())
			{
				// SubD corner vertices seed every unblocked interior edge leaving them.
				if (((IwListNode)vertex).IsSubDCorner)
				{
					vertex.GetPolyEdges(vertexEdges);
					foreach (IwPolyEdge edge in vertexEdges)
					{
						if (!edge.IsLamina() && edge.StartVertex == vertex && !blockedEdges.Contains(edge))
						{
							group = new IwTArray<IwPolyEdge>();
							group.Add(edge);
							blockedEdges.Add(edge);
							highValenceGroups.Add(group);
						}
					}
					continue;
				}
				if (vertex.IsLaminaVertex())
				{
					vertex.GetPolyEdges(vertexEdges);
					bool hasCreasedBoundary = false;
					bool hasPlainBoundary = false;
					foreach (IwPolyEdge edge in vertexEdges)
					{
						if (edge.IsLamina())
						{
							double creaseValue;
							if (edge.IsSubDCrease(out creaseValue))
								hasCreasedBoundary = true;
							else
								hasPlainBoundary = true;
						}
					}
					// A boundary vertex where creased and plain boundary edges meet seeds its
					// unblocked outgoing interior edges.
					if (hasCreasedBoundary & hasPlainBoundary)
					{
						foreach (IwPolyEdge edge in vertexEdges)
						{
							if (!edge.IsLamina() && edge.StartVertex == vertex && !blockedEdges.Contains(edge))
							{
								group = new IwTArray<IwPolyEdge>();
								group.Add(edge);
								blockedEdges.Add(edge);
								highValenceGroups.Add(group);
							}
						}
					}
				}
				else
				{
					vertex.GetStartingPolyEdges(vertexEdges);
					int creaseCount = 0;
					foreach (IwPolyEdge edge in vertexEdges)
					{
						double creaseValue;
						if (edge.IsSubDCrease(out creaseValue))
							creaseCount++;
					}
					// An interior vertex with exactly one creased outgoing edge, the end of a
					// crease, seeds all its unblocked outgoing edges.
					if (creaseCount == 1)
					{
						foreach (IwPolyEdge edge in vertexEdges)
						{
							if (!blockedEdges.Contains(edge))
							{
								group = new IwTArray<IwPolyEdge>();
								group.Add(edge);
								blockedEdges.Add(edge);
								highValenceGroups.Add(group);
							}
						}
					}
				}
			}

			// trace the groups through the mesh
			bool done = false;
			IwTArray<bool> highActive = new IwTArray<bool>();
			for (int index = 0; index < highValenceGroups.Size; index++)
			{
				highActive.Add(true);
			}
			// High groups are traced to a fixed point before low groups, so low traces stop at
			// edges the high traces have already blocked.
			while (!done)
			{
				done = true;
				bool changed;
				ExtendEdgeGroups(highValenceGroups, highActive, blockedEdges, seedVertices, out changed);
				if (changed)
					done = false;
			}
			done = false;
			IwTArray<bool> lowActive = new IwTArray<bool>();
			for (int index = 0; index < lowValenceGroups.Size; index++)
			{
				lowActive.Add(true);
			}
			while (!done)
			{
				done = true;
				bool changed;
				ExtendEdgeGroups(lowValenceGroups, lowActive, blockedEdges, seedVertices, out changed);
				if (changed)
					done = false;
			}
			// Traced edges are marked sharp on both sides, and the group arrays are disposed and
			// cleared for reuse in the next stage.
			foreach (IwTArray<IwPolyEdge> tracedGroup in highValenceGroups)
			{
				foreach (IwPolyEdge edge in tracedGroup)
				{
					ExtensionMethodsMeshToNurbs.Attr(edge).IsSmooth = false;
					if (edge.Radial != null)
						ExtensionMethodsMeshToNurbs.Attr(edge.Radial).IsSmooth = false;
				}
				((IwAObject)tracedGroup).Dispose();
			}
			highValenceGroups.ReSet();
			foreach (IwTArray<IwPolyEdge> tracedGroup in lowValenceGroups)
			{
				foreach (IwPolyEdge edge in tracedGroup)
				{
					ExtensionMethodsMeshToNurbs.Attr(edge).IsSmooth = false;
					if (edge.Radial != null)
						ExtensionMethodsMeshToNurbs.Attr(edge.Radial).IsSmooth = false;
				}
				((IwAObject)tracedGroup).Dispose();
			}
			lowValenceGroups.ReSet();

			// regular vertices where two sharp edges meet at a corner
			OrigMesh.GetPolyEdges(edges);
			foreach (IwPolyEdge edge in edges)
			{
				IwPolyVertex startVertex = edge.StartVertex;
				// Finds valence-4 vertices where exactly two manifold spokes are sharp and one of
				// them has a sharp CW neighbour, so the two sharp edges meet at a turn. Such
				// vertices that are not composite corners seed another trace.
				if (ExtensionMethodsMeshToNurbs.Attr(startVertex).valence != 4)
					continue;
				startVertex.GetStartingPolyEdges(startingEdges);
				bool adjacentSharp = false;
				int sharpCount = 0;
				foreach (IwPolyEdge spoke in startingEdges)
				{
					if (!ExtensionMethodsMeshToNurbs.Attr(spoke).IsSmooth && spoke.IsManifold())
					{
						sharpCount++;
						if (!ExtensionMethodsMeshToNurbs.Attr(spoke.CWPolyEdge).IsSmooth)
							adjacentSharp = true;
					}
				}
				if (adjacentSharp && sharpCount == 2 && !cornerVertices.Contains(startVertex))
				{
					group = new IwTArray<IwPolyEdge>();
					group.Add(edge);
					highValenceGroups.Add(group);
					blockedEdges.Add(edge);
					seedVertices.Add(edge.StartVertex);
				}
			}
			// Boundary candidates collected from existing composites join this second round of
			// tracing.
			foreach (IwPolyEdge candidate in boundaryCandidates)
			{
				group = new IwTArray<IwPolyEdge>();
				group.Add(candidate);
				highValenceGroups.Add(group);
				blockedEdges.Add(candidate);
			}
			done = false;
			highActive.ReSet();
			for (int index = 0; index < highValenceGroups.Size; index++)
			{
				highActive.Add(true);
			}
			while (!done)
			{
				done = true;
				bool changed;
				ExtendEdgeGroups(highValenceGroups, highActive, blockedEdges, seedVertices, out changed);
				if (changed)
					done = false;
			}
			foreach (IwTArray<IwPolyEdge> tracedGroup in highValenceGroups)
			{
				foreach (IwPolyEdge edge in tracedGroup)
				{
					ExtensionMethodsMeshToNurbs.Attr(edge).IsSmooth = false;
					if (edge.Radial != null)
						ExtensionMethodsMeshToNurbs.Attr(edge.Radial).IsSmooth = false;
				}
				((IwAObject)tracedGroup).Dispose();
			}
			highValenceGroups.ReSet();

			// split edge loops where the edge length changes abruptly
			if (edgeLengthRatio > 0.0)
			{
				done = false;
				IwTArray<IwPolyEdge> loopEdges = new IwTArray<IwPolyEdge>();
				IwTArray<double> loopLengths = new IwTArray<double>();
				IwTArray<IwPolyEdge> splitEdges = new IwTArray<IwPolyEdge>();
				IwTArray<int> transitionIndices = new IwTArray<int>();
				while (!done)
				{
					done = true;
					OrigMesh.GetPolyEdges(edges);
					HashSet<IwPolyEdge> visitedEdges = new HashSet<IwPolyEdge>();
					foreach (IwPolyEdge edge in edges)
					{
						if (ExtensionMethodsMeshToNurbs.Attr(edge.StartVertex).skipValenceTrace)
							continue;
						if (visitedEdges.Contains(edge))
							continue;
						if (!((IwListNode)edge).IsMarked())
							continue;
						CollectEdgeLoop(edge, loopEdges, true);
						// Starts above any real edge length so the first loop edge always sets the
						// minimum.
						double minLength = 1.7976931348623158e+307;
						double maxLength = 0.0;
						loopLengths.ReSet();
						foreach (IwPolyEdge loopEdge in loopEdges)
						{
							double length = loopEdge.Length();
							loopLengths.Add(length);
							if (length < minLength)
								minLength = length;
							if (length > maxLength)
								maxLength = length;
							visitedEdges.Add(loopEdge);
						}
						if (minLength > edgeLengthRatio * maxLength)
							continue;
						transitionIndices.ReSet();
						double previousLength = loopLengths[0];
						for (int index = 1; index < loopLengths.Size; index++)
						{
							double length = loopLengths[index];
							// Example: ratio 0.5 and lengths 1, 1, 4, 4 give maximum 4 and
							// threshold 2; the step from 1 to 4 at index 2 is a transition.
							if (previousLength < edgeLengthRatio * maxLength && length > edgeLengthRatio * maxLength)
								transitionIndices.Add(index);
							if (previousLength > edgeLengthRatio * maxLength && length < edgeLengthRatio * maxLength)
								transitionIndices.Add(index);
							previousLength = length;
						}
						if (transitionIndices.Size > 0)
						{
							splitEdges.ReSet();
							for (int index = 0; index < transitionIndices.Size; index++)
							{
								// The split runs along the edge across each transition edge's CW
								// neighbour; transitions with no such edge are skipped.
								IwPolyEdge crossEdge = loopEdges[transitionIndices[index]].CWPolyEdge.Radial;
								if (crossEdge != null)
									splitEdges.Add(crossEdge);
							}
							if (splitEdges.Size > 0)
							{
								done = false;
								UnsmoothEdgeGroups(splitEdges, blockedEdges, seedVertices);
							}
						}
					}
				}
			}

			// extend sharp edges that bend too much at regular vertices
			IwTArray<IwPolyEdge> extensionEdges = new IwTArray<IwPolyEdge>();
			done = false;
			int iteration = 0;
			// At most five passes. A blocked edge at a valence-4 vertex whose CW and opposite
			// edges are also blocked, with an unblocked continuation, gets extended when the two
			// edges bend by more than MaxQuadExtensionAngleDeg. The method returns right after the
			// first pass that finds any.
			while (!done)
			{
				iteration++;
				if (iteration > 5)
					break;
				done = true;
				OrigMesh.GetPolyEdges(edges);
				extensionEdges.ReSet();
				foreach (IwPolyEdge edge in edges)
				{
					if (!blockedEdges.Contains(edge))
						continue;
					if (ExtensionMethodsMeshToNurbs.Attr(edge.StartVertex).skipValenceTrace)
						continue;
					if (ExtensionMethodsMeshToNurbs.GetStartVertexValence(edge) != 4)
						continue;
					IwPolyEdge cwEdge = edge.CWPolyEdge;
					if (edge.Radial == null)
						continue;
					IwPolyEdge oppositeEdge = edge.Radial.CCWPolyEdge;
					if (cwEdge.Radial == null)
						continue;
					IwPolyEdge continuationEdge = cwEdge.Radial.CWPolyEdge.Radial;
					if (blockedEdges.Contains(cwEdge) && blockedEdges.Contains(oppositeEdge) && !blockedEdges.Contains(continuationEdge) &&
						IsValence4VertexWithAllEdgesPresent(edge) &&
						cwEdge.AngleBetweenInDegrees(oppositeEdge) > MaxQuadExtensionAngleDeg)
					{
						extensionEdges.Add(continuationEdge);
					}
				}
				if (extensionEdges.Size > 0)
				{
					UnsmoothEdgeGroups(extensionEdges, blockedEdges, seedVertices);
					return;
				}
			}
		}

		private sealed partial class SurfaceFitState
		{
			/// <summary>
			/// Face lists and symmetry read by the parallel fitting callbacks through their index;
			/// Owner is the converter that filled the state.
			/// </summary>
			public IwTArray<IwMTNCompositeFace> TriangleFaces;
			public IwQuadMeshToNurbsPrecise Owner;
			public IwTArray<IwMTNCompositeFace> FivePatchFaces;
			public SymmetryDescription Symmetry;
		}
	}
}
