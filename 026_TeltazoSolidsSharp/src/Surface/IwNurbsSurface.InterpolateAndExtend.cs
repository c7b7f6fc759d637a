/*
 * Builds, reshapes and joins tensor-product NURBS surfaces in this partial class. Bezier
 * decomposition by knot insertion splits the net into per-span patches, and those patches feed a
 * patch-by-patch matrix form. Knot reversal, affine reparameterization and degree matching prepare
 * two surfaces so that ExtendSurface can splice their control nets and knot vectors at a shared
 * boundary. The static routines either expand distinct knots with multiplicities into a surface,
 * or compute averaged chord-length parameters and interpolate a point grid by interpolating
 * columns and then rows. Several instance methods rewrite the knot vectors, degrees and control
 * points in place.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Surface
{

public partial class IwNurbsSurface : IDisposable
{
	// output:
	//    hpts - a three-dimensional array of homogeneous control points
	internal void GetControlPointsByParam(IwSrfParamType eAx, out IwVector4d[][][] hpts)
	{
		// Splits the surface into Bezier strips along eAx by raising every interior knot of that
		// direction to full multiplicity, one span at a time, on the homogeneous points. For U the
		// result is indexed [span][DegreeU+1][NumVCtrlPts]; for V it is
		// [span][NumUCtrlPts][DegreeV+1]. The other direction keeps its full control net.
		if (eAx == IwSrfParamType.UDirection)
		{
			int numCols = NumVCtrlPts;
			int n = NumUKnots - 1;
			int p = DegreeU;
			int q = DegreeU + 1;
			int k = 0;
			int m = 0;

			// Counts the nonzero spans in the domain, knot indices DegreeU through
			// NumUKnots-DegreeU-1, and each span becomes one strip. For degree 3 and knots
			// [0,0,0,0,1,2,2,2,2], indices 4 and 5 start new values, so m is 2.
			for (int l = DegreeU; l < NumUKnots - DegreeU; l++)
			{
				if (KnotVectorU[l] != KnotVectorU[l - 1])
				{
					m++;
				}
			}

			hpts = new IwVector4d[m][][];

			for (int j = 0; j < m; j++)
			{
				hpts[j] = new IwVector4d[DegreeU + 1][];
				for (int v = 0; v < DegreeU + 1; v++)
				{
					hpts[j][v] = new IwVector4d[numCols];
				}
			}

			IwVector4d[][] pts = this.GetHomogeneousControlPoints();

			double[] arr = new double[DegreeU];

			// The first strip starts as the first DegreeU+1 rows of the original net; when m is 1
			// this copy is the whole result.
			for (int u = 0; u <= DegreeU; u++)
			{
				for (int v = 0; v < numCols; v++)
				{
					hpts[k][u][v] = pts[u][v];
				}
			}

			if (m != 1)
			{
				// q walks the knot vector one distinct interior value at a time, p marks the knot
				// where the current strip starts, and k is the strip being finished. In the
				// example, q first stops at knot 1 with mult 1, then at knot 2 with mult 4, which
				// ends the loop because q reaches n = 8.
				while (q < n)
				{
					int first = q;
					// Counting every knot equal to KnotVectorU[first] across the whole vector
					// gives the multiplicity, because equal knots sit together in a sorted vector
					// and first starts the run. q ends one past the run, and the decrement puts it
					// on the run's last knot.
					foreach (double a in KnotVectorU)
					{
						if (a == KnotVectorU[first])
						{
							q++;
						}
					}
					q--;
					int mult = (q - first) + 1;

					if (mult < DegreeU)
					{
						// Each alpha is (u_q - u_p)/(u_{p+w} - u_p). The values are computed once
						// per distinct knot and reused by all r insertions through the index x -
						// s.
						double numer = KnotVectorU[q] - KnotVectorU[p];
						for (int w = DegreeU; w > mult; w--)
						{
							arr[w - mult - 1] = numer / (KnotVectorU[p + w] - KnotVectorU[p]);
						}
						int r = DegreeU - mult;
						// Inserts the knot r = DegreeU - mult times. Each pass blends adjacent
						// rows from the top down, so a row is read before it is overwritten.
						for (int w = 1; w <= r; w++)
						{
							int save = r - w;
							int s = mult + w;
							for (int x = DegreeU; x >= s; x--)
							{
								double alpha = arr[x - s];
								for (int j = 0; j < numCols; j++)
								{
									hpts[k][x][j] = (alpha * hpts[k][x][j]) + ((1.0 - alpha) * hpts[k][x - 1][j]);
								}
							}
							// After each pass the top row also belongs to the next strip and is
							// stored there at row save. This is skipped after the last strip
							// because hpts has no strip k+1.
							if (q < n)
							{
								for (int x = 0; x < numCols; x++)
								{
									hpts[k + 1][save][x] = hpts[k][DegreeU][x];
								}
							}
						}
					}
					k++;
					// Rows DegreeU-mult through DegreeU of the next strip are original points that
					// insertion leaves untouched. They are copied before p and q move on to the
					// next knot.
					if (q < n)
					{
						for (int i = DegreeU - mult; i <= DegreeU; i++)
						{
							for (int v = 0; v < numCols; v++)
							{
								hpts[k][i][v] = pts[(q - DegreeU) + i][v];
							}
						}
						p = q;
						q++;
					}
				}
			}
			return;
		}
		else
		{
			// Same decomposition as the U branch, with each strip indexed [row][column] and
			// insertion blending adjacent columns of every row.
			int numRows = NumUCtrlPts;
			int n = NumVKnots - 1;
			int p = DegreeV;
			int q = DegreeV + 1;
			int k = 0;
			int count = 0;
			int l = 0;
			int i;
			int j;

			for (l = DegreeV; l < (NumVKnots - DegreeV); l++)
			{
				if (KnotVectorV[l] != KnotVectorV[l - 1])
				{
					count++;
				}
			}

			hpts = new IwVector4d[count][][];
			for (i = 0; i < count; i++)
			{
				hpts[i] = new IwVector4d[numRows][];
				for (j = 0; j < numRows; j++)
				{
					hpts[i][j] = new IwVector4d[(DegreeV + 1)];
				}
			}

			IwVector4d[][] vecHPts = GetHomogeneousControlPoints();
			double[] dVec = new double[DegreeV];

			for (l = 0; l <= DegreeV; l++)
			{
				for (i = 0; i < numRows; i++)
				{
					hpts[k][i][l] = vecHPts[i][l];
				}
			}

			if (count != 1)
			{
				while (q < n)
				{
					int first = q;
					foreach (double knot in KnotVectorV)
					{
						if (knot == KnotVectorV[first])
						{
							q++;
						}
					}
					q--;
					int mult = (q - first) + 1;

					if (mult < DegreeV)
					{
						double numer = KnotVectorV[q] - KnotVectorV[p];
						for (int w = DegreeV; w > mult; w--)
						{
							dVec[(w - mult) - 1] = numer / (KnotVectorV[p + w] - KnotVectorV[p]);
						}
						int r = DegreeV - mult;
						for (int w = 1; w <= r; w++)
						{
							int save = r - w;
							int s = mult + w;
							for (int x = DegreeV; x >= s; x--)
							{
								double alpha = dVec[x - s];
								for (int y = 0; y < numRows; y++)
								{
									hpts[k][y][x] = (alpha * hpts[k][y][x]) + ((1.0 - alpha) * hpts[k][y][x - 1]);
								}
							}
							if (q < n)
							{
								for (int y = 0; y < numRows; y++)
								{
									hpts[k + 1][y][save] = hpts[k][y][DegreeV];
								}
							}
						}
					}
					k++;
					if (q < n)
					{
						for (int x = DegreeV - mult; x <= DegreeV; x++)
						{
							for (int y = 0; y < numRows; y++)
							{
								hpts[k][y][x] = vecHPts[y][(q - DegreeV) + x];
							}
						}
						p = q;
						q++;
					}
				}
			}
			return;
		}
	}

	// output - nurbs - one surface for each segment in the u direction
	internal void GetCurvesInEachDirectionFrom(out IwNurbsSurface[] nurbs)
	{
		// Each U strip becomes its own surface on the Bezier knot vector of DegreeU+1 zeros
		// followed by DegreeU+1 ones, [0,0,0,0,1,1,1,1] for degree 3. All strips share this
		// surface's m_vBasis object.
		IwVector4d[][][] pts;
		GetControlPointsByParam(IwSrfParamType.UDirection, out pts);

		nurbs = new IwNurbsSurface[pts.GetLength(0)];

		double[] hkts = new double[DegreeU*2 + 2];
		for (int i = 0; i <= DegreeU; i++)
		{
			hkts[DegreeU+i+1] = 1.0;
		}
		IwNurbsBasis uBasis = new IwNurbsBasis(DegreeU, hkts);

		for (int index = 0; index < pts.GetLength(0); index++)
		{
			nurbs[index] = new IwNurbsSurface(uBasis, m_vBasis, pts[index]);
		}
	}

	// output:  nurbs - the control points of each patch
	internal void GetCurvesInEachDirectionFrom(out IwVector4d[][][][] nurbs)
	{
		// Cuts every U strip again along V, so nurbs is indexed [uSpan][vSpan][row][column] and
		// each patch holds (DegreeU+1) by (DegreeV+1) homogeneous points.
		IwNurbsSurface[] pts;
		GetCurvesInEachDirectionFrom(out pts);

		nurbs = new IwVector4d[pts.GetLength(0)][][][];
		for (int index = 0; index < pts.GetLength(0); index++)
		{
			pts[index].GetControlPointsByParam(IwSrfParamType.VDirection, out nurbs[index]);
		}
	}

	// input:
	//    scale - a scale factor
	internal void Scale(IwAxis2Placement ax, IwVector3d? scale)
	{
		// Each control point is scaled componentwise, moved by ax.TransformPoint, and multiplied
		// by its weight when m_weights exist before it is stored. A null scale applies only the
		// placement transform. A component below 1E-12 in magnitude throws before any point
		// changes.
		IwVector3d vec = new IwVector3d(1.0, 1.0, 1.0);
		if (scale != null)
		{
			vec = (IwVector3d) scale;
			if ((Math.Abs(vec.x) < 1E-12) || (Math.Abs(vec.y) < 1E-12) || (Math.Abs(vec.z) < 1E-12))
			{
				throw new Exception("Scale factor to small");
			}
		}

		int a = NumUCtrlPts;
		int b = NumVCtrlPts;

		for (int i = 0; i < a; i++)
		{
			for (int j = 0; j < b; j++)
			{
				IwVector3d pt = this.GetControlPoint(i, j);
				if (scale != null)
				{
					pt.x *= vec.x;
					pt.y *= vec.y;
					pt.z *= vec.z;
				}
				pt = ax.TransformPoint(pt);
				if (m_weights != null)
				{
					pt *= m_weights[i, j];
				}
				m_controlPoints[i, j] = pt;
			}
		}
	}

	internal void MinimizeParameterization()
	{
		// The homogeneous net passes through IwLinAl3d.Rationalize and is stored back as rational.
		// Knots and degrees are copied into locals before CleanMemory runs on both bases. The new
		// V basis is then built from the former U degree and knots, and the new U basis from the
		// former V ones.
		IwVector4d[][] pts = GetHomogeneousControlPoints();
		pts = IwLinAl3d.Rationalize(pts);
		SetControlPointsFromHomogeneous(pts, true);

		double[] kU = new double[KnotVectorU.Length];
		KnotVectorU.CopyTo(kU, 0);
		double[] kV = new double[KnotVectorV.Length];
		KnotVectorV.CopyTo(kV, 0);
		int dU = DegreeU;
		int dV = DegreeV;

		m_vBasis.CleanMemory();
		m_uBasis.CleanMemory();
		m_vBasis = new IwNurbsBasis(dU, kU);
		m_uBasis = new IwNurbsBasis(dV, kV);

	}


	internal void InterchangeDirections(IwSrfParamType dir)
	{
		int deg;
		double[] kts;

		// Reverses the parameter direction dir: each knot t maps to min + max - t in reverse
		// order, and the control points along dir are reversed. Knots [0,0,1,3,3] become
		// [0,0,2,3,3]. Rationality is read before the net is replaced and is passed back when the
		// net is set.
		GetKnotVector(dir, out kts, out deg);
		double[] newKts = new double[kts.Length];
		double min = kts[0];
		double max = kts[kts.Length - 1];

		for (int i = 0; i < kts.Length; i++)
			newKts[kts.Length - 1 - i] = min + max - kts[i];

		IwVector4d[][] oldVals = GetHomogeneousControlPoints();
		bool isRat = IsRational();
		if (dir == IwSrfParamType.UDirection)
		{
			KnotVectorU = newKts;
			// For U, whole rows are put in reverse order, and the old row arrays are reused by
			// reference.
			IwVector4d[][] newPts = new IwVector4d[NumUCtrlPts][];
			for (int i = 0; i < NumUCtrlPts; i++)
				newPts[NumUCtrlPts - 1 - i] = oldVals[i];
			SetControlPointsFromHomogeneous(newPts, isRat);
		}
		else
		{
			KnotVectorV = newKts;
			IwVector4d[][] newPts = new IwVector4d[NumUCtrlPts][];
			for (int i = 0; i < NumUCtrlPts; i++)
			{
				newPts[i] = new IwVector4d[NumVCtrlPts];
				for (int j = 0; j < NumVCtrlPts; j++)
					newPts[i][NumVCtrlPts - 1 - j] = oldVals[i][j];
			}
			SetControlPointsFromHomogeneous(newPts, isRat);
		}
	}

	internal void MapParameters(IwExtent2d newRange)
	{
		// Maps each knot vector affinely so its first and last knots land on the new range. scale
		// is the ratio of the range widths, and shift places the old minimum on the new one. An
		// old U range [0,2] mapped to [10,14] gives scale 2 and shift 10, so knot 1 becomes 12.
		double newMinU = newRange.Min.x;
		double newMaxU = newRange.Max.x;
		double oldMinU = KnotVectorU[0];
		double oldMaxU = KnotVectorU[NumUKnots - 1];
		double scaleU = (newMinU - newMaxU)/(oldMinU - oldMaxU);
		double shiftU = newMinU - scaleU * oldMinU;
		for (int i = 0; i < NumUKnots; i++)
			KnotVectorU[i] = scaleU * KnotVectorU[i] + shiftU;
		double newMinV = newRange.Min.y;
		double newMaxV = newRange.Max.y;
		double oldMinV = KnotVectorV[0];
		double oldMaxV = KnotVectorV[NumVKnots - 1];
		double scaleV = (newMinV - newMaxV)/(oldMinV - oldMaxV);
		double shiftV = newMinV - scaleV * oldMinV;
		for (int j = 0; j < NumVKnots; j++)
			KnotVectorV[j] = scaleV * KnotVectorV[j] + shiftV;
	}

	private void MapParameters(IwSrfParamType dir, IwExtent1d newRange)
	{
		// The other direction gets its current first and last knots, so the mapper gives it scale
		// 1 and shift 0 and leaves it unchanged.
		IwExtent2d box;
		if (dir == IwSrfParamType.UDirection)
		{
			box = new IwExtent2d(
				new IwVector2d(newRange.Min, KnotVectorV[0]),
				new IwVector2d(newRange.Max, KnotVectorV[KnotVectorV.Length - 1]));
		}
		else
		{
			box = new IwExtent2d(
				new IwVector2d(KnotVectorU[0], newRange.Min),
				new IwVector2d(KnotVectorU[KnotVectorU.Length - 1], newRange.Max));
		}

		MapParameters(box);
	}

	internal void ExtendSurfaceInDirection(IwSrfParamType extendDir, bool isRat,
		IwNurbsSurface extendingSrf, IwSrfParamType extDir, bool isERat, double tol)
	{
		// The two rationality flags decide which surface is reversed along extendDir before the
		// splice. When both are rational, this surface is reversed for the call and then restored.
		// When only the extending surface is rational, the splice runs directly. When neither is,
		// the extending surface is reversed and stays reversed.
		if (isRat && isERat)
		{
			InterchangeDirections(extendDir);
			ExtendSurface(extendDir, extendingSrf, extDir, tol);
			InterchangeDirections(extendDir);
		}
		else if (!isRat && isERat)
		{
			ExtendSurface(extendDir, extendingSrf, extDir, tol);
		}
		else if (!isRat && !isERat)
		{
			extendingSrf.InterchangeDirections(extendDir);
			ExtendSurface(extendDir, extendingSrf, extDir, tol);
		}
		else if (isRat && !isERat)
		{
			// Here this surface is rational and the extending one is not. A copy of the extending
			// surface is extended by a copy of this, so the extending net comes first along
			// extendDir. This surface then takes the joined net and new copies of both bases.
			IwNurbsSurface toExtend = new IwNurbsSurface(extendingSrf);
			IwNurbsSurface extendSrf = new IwNurbsSurface(this);
			toExtend.ExtendSurface(extendDir, extendSrf, extDir, tol);
			IwVector4d[][] hpts = toExtend.GetHomogeneousControlPoints();
			SetControlPointsFromHomogeneous(hpts, true);
			m_uBasis = new IwNurbsBasis(toExtend.m_uBasis);
			m_vBasis = new IwNurbsBasis(toExtend.m_vBasis);
		}
	}

	// input:
	//    extendDir - direction of extension
	//    extendingSrf - the surface that this is to be extended with
	//    extDir - direction of extension along the extending surface
	//    tol - how close to let it go
	// side effect:
	//    this becomes part of the extented surface
	internal void ExtendSurface(IwSrfParamType extendDir, IwNurbsSurface extendingSrf,
	                           IwSrfParamType extDir, double tol)
	{
		// When the directions differ, the extending surface goes through MinimizeParameterization,
		// which exchanges its U and V bases.
		if (extDir != extendDir)
		{
			extendingSrf.MinimizeParameterization();
		}

		IwSrfParamType inExDir;
		if (extendDir == IwSrfParamType.UDirection)
			inExDir = IwSrfParamType.VDirection;
		else
			inExDir = IwSrfParamType.UDirection;

		// The direction across the seam is made compatible first (degree, range and knots), so
		// the two control nets line up row for row.
		MakeCompatible(extendingSrf, inExDir);

		int deg1;
		double[] kts1;
		GetKnotVector(extendDir, out kts1, out deg1);
		int deg2;
		double[] kts2;
		extendingSrf.GetKnotVector(extendDir, out kts2, out deg2);
		int hPtsDeg = deg1;
		// The lower-degree surface is raised in extendDir, so both nets share hPtsDeg. Knots are
		// read again below because raising changes them.
		if (deg1 > deg2)
		{
			extendingSrf.RaiseDegree(extendDir, deg1 - deg2);
			hPtsDeg = deg1;
		}
		else if (deg1 < deg2)
		{
			this.RaiseDegree(extendDir, deg2 - deg1);
			hPtsDeg = deg2;
		}

		GetKnotVector(extendDir, out kts1, out deg1);
		extendingSrf.GetKnotVector(extendDir, out kts2, out deg2);

		// The extending knots are shifted to start where this surface's knots end; for example,
		// [0,0,0,0,1,1,1,1] following [0,0,0,0,1,1,1,1] becomes [1,1,1,1,2,2,2,2].
		double offSet = kts1[kts1.Length - 1] - kts2[0];
		for (int i = 0; i < kts2.Length; i++)
		{
			kts2[i] += offSet;
		}
		// put together the vector of the surface to be extended
		double[] hKts = new double[kts1.Length + kts2.Length - deg1 - 2];
		// All of this surface's knots are kept, then extending knots from index deg1+1 on are
		// written starting at its last slot. The seam value thus keeps multiplicity deg1. In the
		// degree 3 example the result is [0,0,0,0,1,1,1,2,2,2,2]: 11 knots for 4 + 4 - 1 control
		// points.
		for (int n1 = 0; n1 < kts1.Length; n1++)
		{
			hKts[n1] = kts1[n1];
		}
		for (int n1 = 0; n1 < (kts2.Length - deg1 - 2); n1++)
		{
			hKts[(n1 + kts1.Length) - 1] = kts2[n1 + deg1+1];
		}
		hKts[hKts.Length - 1] = kts2[kts2.Length - 1];

		IwVector4d[][] pts1 = GetHomogeneousControlPoints();
		IwVector4d[][] pts2 = extendingSrf.GetHomogeneousControlPoints();

		if (extendDir == IwSrfParamType.UDirection)
		{
			// The joined net drops the extending surface's first row, which lies on this surface's
			// last row at the seam.
			IwVector4d[][] allPts = new IwVector4d[NumUCtrlPts + extendingSrf.NumUCtrlPts - 1][];

			for (int i = 0; i < NumVCtrlPts; i++)
			{
				// Each seam pair is measured with IwLinAl3d.LengthD on the homogeneous points. A
				// distance beyond tol throws. A gap between 1E-12 and tol is closed by keeping the
				// midpoint in this surface's row. A distance of exactly tol passes unchanged.
				double norm = IwLinAl3d.LengthD(pts1[NumUCtrlPts - 1][i], pts2[0][i]);
				if (norm > tol)
				{
					throw new Exception("Surfaces do not have coincident boundaries!");
				}
				if (norm < tol && norm > 1E-12)
				{
					pts1[NumUCtrlPts - 1][i] = (pts1[NumUCtrlPts - 1][i] + pts2[0][i]) / 2.0;
				}
			}
			for (int i = 0; i < NumUCtrlPts; i++)
			{
				allPts[i] = pts1[i];
			}
			for (int i = 0; i < extendingSrf.NumUCtrlPts - 1; i++)
			{
				allPts[i + NumUCtrlPts] = pts2[i + 1];
			}
			// Knots, degree and net are replaced only after every seam pair has passed the check,
			// and the net is always stored as rational.
			KnotVectorU = hKts;
			DegreeU = hPtsDeg;
			SetControlPointsFromHomogeneous(allPts, true);
		}
		else
		{
			// Same splice for V: each row is checked between its last column and the extending
			// row's first column, and the extending row loses that first column.
			IwVector4d[][] allPts = new IwVector4d[NumUCtrlPts][];
			for (int i = 0; i < NumUCtrlPts; i++)
			{
				allPts[i] = new IwVector4d[NumVCtrlPts + extendingSrf.NumVCtrlPts - 1];
				double norm = IwLinAl3d.LengthD(pts1[i][pts1[i].Length - 1], pts2[i][0]);
				if (norm > tol)
				{
					throw new Exception("Surfaces do not have coincident boundaries!");
				}
				if (norm < tol && norm > 1E-12)
				{
					pts1[i][pts1[i].Length - 1] = (pts1[i][pts1[i].Length - 1] + pts2[i][0]) / 2.0;
				}
				for (int j = 0; j < NumVCtrlPts; j++)
					allPts[i][j] = pts1[i][j];
				for (int j = 0; j < extendingSrf.NumVCtrlPts - 1; j++)
					allPts[i][j + NumVCtrlPts] = pts2[i][j + 1];
			}
			KnotVectorV = hKts;
			DegreeV = hPtsDeg;
			SetControlPointsFromHomogeneous(allPts, true);
		}
		// Makes interior knots within 1E-12 of each other exactly equal, such as neighbours that
		// the offset sum left a hair apart.
		int close = CloseMultiples(1.0e-12);
	}

	// Makes consecutive interior knots identical where they lie within tol, in both directions
	// (as IwNurbsCurve.MergeCloseKnots). Returns the number of knots moved.
	internal int CloseMultiples(double tol)
	{
		// Each neighbour pair from index deg to Length-deg-2 is compared, and a differing pair
		// closer than tol takes the left value. The next comparison uses the updated knot, so a
		// run of close knots collapses to its first value. With tol 1E-12, 1.0 followed by
		// 1.0+5E-13 becomes 1.0, 1.0 and count grows by one.
		int count = 0;
		foreach (IwSrfParamType dir in new[] { IwSrfParamType.UDirection, IwSrfParamType.VDirection })
		{
			double[] kts = dir == IwSrfParamType.UDirection ? KnotVectorU : KnotVectorV;
			int deg = dir == IwSrfParamType.UDirection ? DegreeU : DegreeV;
			for (int i = deg; i < kts.Length - deg - 1; i++)
			{
				if (kts[i] != kts[i + 1] && Math.Abs(kts[i] - kts[i + 1]) < tol)
				{
					kts[i + 1] = kts[i];
					count++;
				}
			}
		}
		return count;
	}

	internal void GetOpenGLEvaluator(out IwVector4d[][][][] hpts)
	{
		// Splits the surface into Bezier patches and forms Nu times P times transposed Nv for
		// each, using the matrices from IwLinAl3d.ModifiedBasis. The result is indexed
		// [uSpan][vSpan]. pts[0].Length is used for every U strip because all strips share one V
		// basis.
		IwVector4d[][][][] pts;
		GetCurvesInEachDirectionFrom(out pts);
		double[][] Nu;
		double[][] Nv;
		IwLinAl3d.ModifiedBasis(DegreeU, out Nu);
		IwLinAl3d.ModifiedBasis(DegreeV, out Nv);
		Nv = IwLinAl3d.transposed(Nv);

		hpts = new IwVector4d[pts.Length][][][];

		for (int i = 0; i < pts.Length; i++)
		{
			hpts[i] = new IwVector4d[pts[0].Length][][];
			for (int j = 0; j < pts[0].Length; j++)
			{
				hpts[i][j] = IwLinAl3d.multiply(Nu, pts[i][j]);
				hpts[i][j] = IwLinAl3d.multiply(hpts[i][j], Nv);
			}
		}
	}
	
	// input:
	//    d1 - U degree of the resulting surface
	//    d2 - V degree
	//    pts - a two dimensional array of interpolations points
	//    nck1 - the vector of knot multiplicities in the u direction
	//    nck2 - " v direction
	//    u - vector of distinct knot values in U direction
	//    v - " V direction
	//    projectPolys - optional.  If this is provided and works, the result
	//       will be a projected nurbs surface -or- a rational surface
	//       projection - if it is provided but does not apply, it may be
	//       ignored.
	//
	// output:
	//    pS - an instance of IwNurbsSurface
	internal static void  PolynomialInterpolation(int d1, int d2,
											IwVector3d[,] pts, IwTArray<int> nck1,
											IwTArray<int> nck2, IwTArray<double> u,
											IwTArray<double> v,
											double[,] projectPolys, IwExtent2d? box, out IwNurbsSurface pS)
	{
		// Degrees must lie in 1..32, and projectPolys, when given, must hold one value per point.
		IwAssert.RangeCheck(1, d1, 32);
		IwAssert.RangeCheck(1, d2, 32);

		if (projectPolys != null)
		{
			IwAssert.IsTrue(projectPolys.Length == pts.Length);
		}

		IwTArray<double> knots_U = new IwTArray<double>(32);
		double a_double;
		int u_mult;
		int v_mult;
		int k;
		int l;
		// Expands distinct knots by multiplicity. u [0,1,2] with nck1 [4,1,4] gives
		// [0,0,0,0,1,2,2,2,2], which at degree 3 means 9 - 3 - 1 = 5 points in U.
		for (k = 0; k < u.Size; k++)
		{
			a_double = u.GetAt(k);
			for (u_mult = nck1.GetAt(k), l = 0; l < u_mult; l++)
			{
				knots_U.Add(a_double);
			}
		}

		IwTArray<double> knots_V = new IwTArray<double>(32);
		for (k = 0; k < v.Size; k++)
		{
			a_double = v.GetAt(k);
			for (v_mult = nck2.GetAt(k), l = 0; l < v_mult; l++)
			{
				knots_V.Add(a_double);
			}
		}

		int num_points_U = (knots_U.Size - d1) - 1;
		int num_points_V = (knots_V.Size - d2) - 1;

		// The grid must hold exactly num_points_U * num_points_V points.
		if ((num_points_U * num_points_V) != pts.Length)
		{
			IwAssert.Fails();
		}

		if (projectPolys != null)
		{
			// Counts values outside [0.001, 100] and warns once for all of them; the loop below
			// also sends a message for each such value.
			int negValues = 0;
			for (int i = 0; i < num_points_U; i++)
			{
				for (int ii = 0; ii < num_points_V; ii++)
				{
					double dValue  = projectPolys[i,ii];
					if ((dValue > 100.0) ||
						(dValue < 0.001))
					{
						negValues++;
					}
				}
			}

			if (negValues > 0)
			{
				IwAssert.Warning("Surface polys out of range");
			}
		}

		// Weights are used only if some value differs from 1 by more than 1E-12; otherwise polys
		// stays null and no weights reach the constructor.
		Boolean needsRational = false;
		if (projectPolys != null)
		{
			for (int i = 0; i < num_points_U; i++)
			{
				for (int ii = 0; ii < num_points_V; ii++)
				{
					if (Math.Abs(projectPolys[i,ii] - 1.0) > 1.0E-12)
					{
						needsRational = true;
					}

					double dValue  = projectPolys[i,ii];
					if (dValue > 100.0)
					{
						IwAssert.Message("Surface polys out of range");
					}
					if (dValue < 0.001)
					{
						IwAssert.Message("Surface polys out of range");
					}

				}
			}
		}

		double[,] polys = null;
		if ((needsRational == true) &&
			(projectPolys != null))
		{
			if (projectPolys.Length != 0)
			{
				polys = projectPolys;
			}
		}

		knots_U.SetDataSize(knots_U.Size);
		knots_V.SetDataSize(knots_V.Size);
		// pts goes to the constructor unchanged, together with the expanded knots and the degrees.
		pS = new IwNurbsSurface(knots_U.DataArray, knots_V.DataArray, d1, d2, pts, polys);

		return;
	}

	// input:
	//    nu - U direction polynomial order
	//    nv - V direction polynomial order
	//    pts - bicubic array to be interpolated
	//
	// output:
	//    pS - an instance of IwNurbsSurface
	internal static void  PolynomialInterpolation(int nu, int nv,
							IwVector3d[,] pts, out IwNurbsSurface pS)
	{
		IwTArray<int> nk_u = new IwTArray<int>();
		IwTArray<int> nk_v = new IwTArray<int>();
		IwTArray<double> u = new IwTArray<double>();
		IwTArray<double> v = new IwTArray<double>();

		// Determine the interior knots of the surface
		int num_u = nu - 2;
		int num_v = nv - 2;
		for (int i = 0; i < num_u; i++)
		{
			nk_u.Add(1);
			u.Add(i);
		}
		nk_u[0] = 4;
		nk_u[(nk_u.Size - 1)] = 4;
		for (int j = 0; j < num_v; j++)
		{
			nk_v.Add(1);
			v.Add(j);
		}
		nk_v[0] = 4;
		nk_v[(nk_v.Size - 1)] = 4;
		PolynomialInterpolation(3, 3, pts, nk_u, nk_v, u, v, null, null, out pS);
	}

	// input:
	//    dir - direction of the resulting curve
	//    index - index of the control point row or column
	// output:
	//    the curve through that row or column of control points
	private IwNurbsCurve ExtractIsoCurve(IwSrfParamType dir, int index)
	{
		// index fixes the column for a U curve or the row for a V curve. The x, y and z of each
		// homogeneous point become the curve point and w becomes its weight. The knots are cloned,
		// so the curve gets its own array.
		if (dir == IwSrfParamType.UDirection)
		{
			int numPts = NumUCtrlPts;
			IwVector4d[] hpts = new IwVector4d[numPts];
			for (int i = 0; i < numPts; i++)
			{
				hpts[i] = GetHomogeneousPoint(i, index);
			}
			IwVector3d[] pts = new IwVector3d[numPts];
			double[] wgts = new double[numPts];
			for (int i = 0; i < numPts; i++)
			{
				IwVector4d hpt = hpts[i];
				IwVector3d pt = new IwVector3d(hpt.x, hpt.y, hpt.z);
				pts[i] = pt;
				wgts[i] = hpt.w;
			}
			return new IwNurbsCurve(DegreeU, (double[])KnotVectorU.Clone(), pts, wgts);
		}

		int numVPts = NumVCtrlPts;
		IwVector4d[] vHpts = new IwVector4d[numVPts];
		for (int j = 0; j < numVPts; j++)
		{
			vHpts[j] = GetHomogeneousPoint(index, j);
		}
		IwVector3d[] vPts = new IwVector3d[numVPts];
		double[] vWgts = new double[numVPts];
		for (int j = 0; j < numVPts; j++)
		{
			IwVector4d hpt = vHpts[j];
			IwVector3d pt = new IwVector3d(hpt.x, hpt.y, hpt.z);
			vPts[j] = pt;
			vWgts[j] = hpt.w;
		}
		return new IwNurbsCurve(DegreeV, (double[])KnotVectorV.Clone(), vPts, vWgts);
	}

	// input:
	//    pts - a two-dimensional array of points
	// output:
	//    uParams - averaged chord length parameters in the u direction
	//    vParams - " v direction
	internal static void ComputeParameters(IwVector3d[][] pts, out double[] uParams, out double[] vParams)
	{
		// For each column, cumulative chord lengths along u are normalized to [0,1], summed over
		// columns and divided by the number of columns with nonzero length; rows give vParams the
		// same way. A column with chords 1 and 3 gives 0, 0.25, 1 and one with 1 and 1 gives 0,
		// 0.5, 1, so uParams is 0, 0.375, 1. Every row must be as long as pts[0].
		int n = pts.Length - 1;
		int m = pts[0].Length - 1;
		int nonDegenerateCount = m + 1;

		uParams = new double[n + 1];
		uParams[0] = 0.0;
		uParams[n] = 1.0;
		double[] cds = new double[n + 1];
		for (int k = 1; k < n; k++)
		{
			uParams[k] = 0.0;
		}
		for (int j = 0; j <= m; j++)
		{
			double total = 0.0;
			for (int k = 1; k <= n; k++)
			{
				cds[k] = pts[k][j].DistanceBetween(pts[k - 1][j]);
				total += cds[k];
			}
			// A zero-length column is left out of both the sum and the divisor; if all columns
			// have zero length, the code below throws.
			if (total == 0.0)
			{
				nonDegenerateCount--;
			}
			else
			{
				double d = 0.0;
				for (int k = 1; k < n; k++)
				{
					d += cds[k];
					uParams[k] = uParams[k] + d / total;
				}
			}
		}
		if (nonDegenerateCount == 0)
		{
			throw new Exception();
		}
		for (int k = 1; k < n; k++)
		{
			uParams[k] = uParams[k] / nonDegenerateCount;
		}

		nonDegenerateCount = n + 1;
		vParams = new double[m + 1];
		vParams[0] = 0.0;
		vParams[m] = 1.0;
		cds = new double[m + 1];
		for (int l = 1; l < m; l++)
		{
			vParams[l] = 0.0;
		}
		for (int i = 0; i <= n; i++)
		{
			double total = 0.0;
			for (int l = 1; l <= m; l++)
			{
				cds[l] = pts[i][l].DistanceBetween(pts[i][l - 1]);
				total += cds[l];
			}
			if (total == 0.0)
			{
				nonDegenerateCount--;
			}
			else
			{
				double d = 0.0;
				for (int l = 1; l < m; l++)
				{
					d += cds[l];
					vParams[l] = vParams[l] + d / total;
				}
			}
		}
		if (nonDegenerateCount == 0)
		{
			throw new Exception();
		}
		for (int l = 1; l < m; l++)
		{
			vParams[l] = vParams[l] / nonDegenerateCount;
		}
	}

	// input:
	//    pts - a two-dimensional array of interpolation points
	//    degU - degree in the u direction
	//    degV - degree in the v direction
	// output:
	//    pS - an instance of IwNurbsSurface
	internal static void Interpolate(IwVector3d[][] pts, int degU, int degV, out IwNurbsSurface pS)
	{
		double[] uParams, vParams;
		// The grid is interpolated at averaged chord-length parameters.
		ComputeParameters(pts, out uParams, out vParams);
		Interpolate(pts, degU, degV, uParams, vParams, out pS);
	}

	// As above, with the interpolation parameters of the rows (u) and columns (v) given.
	internal static void Interpolate(IwVector3d[][] pts, int degU, int degV, double[] uParams, double[] vParams, out IwNurbsSurface pS)
	{
		int n = pts.Length - 1;
		int m = pts[0].Length - 1;

		// Knots come from IwNurbsCurve.AverageKnots, sized (n+1) + degU + 1 for n+1 points.
		double[] uKnots = new double[n + degU + 2];
		IwNurbsCurve.AverageKnots(uParams, degU, false, false, ref uKnots);
		double[] vKnots = new double[m + degV + 2];
		IwNurbsCurve.AverageKnots(vParams, degV, false, false, ref vKnots);

		IwVector3d[,] colPts = new IwVector3d[n + 1, m + 1];
		IwVector3d[,] ctrlPts = new IwVector3d[n + 1, m + 1];
		double[] wgts = null;

		// Tensor-product interpolation separates into two passes. Each column is interpolated in u
		// with the same uParams and its control points stored. Then each row of those is
		// interpolated in v, and the second pass gives the final net.
		for (int j = 0; j <= m; j++)
		{
			IwVector3d[] column = new IwVector3d[n + 1];
			IwNurbsCurve crv;
			for (int i = 0; i <= n; i++)
			{
				column[i] = pts[i][j];
			}
			IwNurbsCurve.Interpolate(column, degU, uParams, wgts, out crv);
			for (int i = 0; i <= n; i++)
			{
				colPts[i, j] = crv.ControlPoints[i];
			}
		}

		for (int i = 0; i <= n; i++)
		{
			IwVector3d[] row = new IwVector3d[m + 1];
			IwNurbsCurve crv;
			for (int j = 0; j <= m; j++)
			{
				row[j] = colPts[i, j];
			}
			IwNurbsCurve.Interpolate(row, degV, vParams, wgts, out crv);
			for (int j = 0; j <= m; j++)
			{
				ctrlPts[i, j] = crv.ControlPoints[j];
			}
		}

		double[,] noWeights = null;
		// No weights are passed, so only knots, degrees and control points define the result.
		pS = new IwNurbsSurface(uKnots, vKnots, degU, degV, ctrlPts, noWeights);
	}
}

}
