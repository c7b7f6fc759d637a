/*
 * Edits the knot vector and control points of a NURBS curve in place. It removes knots (once, a
 * forced number of times, or every knot removable within a tolerance), snaps near-equal knots
 * together, inserts knots to even out span lengths, and trims the curve to a parameter range for
 * open and periodic knot vectors. The removal methods and Clamp read homogeneous points from
 * GetHomogeneousControlPoints, assign KnotVector first, and then write the points back through
 * SetFromHomogeneous. The sampling helpers build polyline points in one of two ways: by pushing
 * parameter midpoints onto a stack until IsSegmentFlat accepts a span, or by repeatedly shifting
 * parameters until neighbouring chord lengths agree.
 */
using System;
using System.Linq;


using Teltazo.SolidsSharp.Core;


namespace Teltazo.SolidsSharp.Curve
{
    public partial class IwNurbsCurve : IDisposable
    {
        #region methods

        #region privates

		/// <summary> 
		/// Removes the knot u up to num times and returns how many times it was removed.
		/// </summary>    		
		/// <remarks>
		/// If tol is not negative, a removal is only carried out while the
		/// removed control point lies within tol of its replacement.
		/// </remarks>
		internal Int32 RemoveKnot(Double u, Int32 num, Double tol = -1d)
		{
			// dk holds the homogeneous points that the removal passes rewrite; the compaction at
			// the end reads from it.
			IwVector4d[] dk = GetHomogeneousControlPoints();

			//if periodic, you need to compensate for this before the call to find span.
			if (this.IsPeriodic == true)
				u = ParamPeriodicAdjust(u);

			Int32 n = this.NumberKnots;
			Int32 p1 = this.Degree;
			Int32 q = this.Degree + 1;

			// k1 serves as the index of the last copy of u, and s1 as its multiplicity. A knot
			// with multiplicity 0 returns 0 before anything changes.
			Int32 k1 = this.FindSpan(u, true);
			Int32 s1 = FindKnotMultiplicity(u);

			if (s1 == 0)
				return 0;

			// r1 is the middle index of the affected control points, and j1 and h1 bound the
			// affected range. For example, degree 3 with k1 = 7 and s1 = 2 gives r1 = (14 - 2 - 3)
			// / 2 = 4 by integer division, j1 = 5 and h1 = 4.
			Int32 r1 = (2 * k1 - s1 - this.Degree) / 2;
			Int32 j1 = k1 - s1;
			Int32 h1 = k1 - this.Degree;

			IwVector4d[] tk = new IwVector4d[this.NumberKnots];
			Int32 f1;
			// Each pass attempts one more removal. After a successful pass the affected range
			// grows by one point at each end (h1--, j1++).
			for (f1 = 0; f1 < num; f1++)
			{
				Int32 j3 = h1 - 1;
				if (j3 >= 0)
				{
					// tk[0] is the fixed point just left of the range and tk[j1 + 1 - j3] the
					// fixed point just right of it. The while loop then solves new points inward
					// from both sides, using the knot ratios v and w.
					tk[0] = dk[j3];
					tk[j1 + 1 - j3] = dk[j1 + 1];
					Int32 h3 = h1;
					Int32 i3 = j1;
					Int32 g2 = 1;
					Int32 i2 = j1 - j3;
					Int32 d3 = 0;
					while (i3 - h3 > f1)
					{
						Double v = (u - this.KnotVector[h3]) / (this.KnotVector[h3 + q + f1] - this.KnotVector[h3]);
						Double w = (u - this.KnotVector[i3 - f1]) / (this.KnotVector[i3 + q] - this.KnotVector[i3 - f1]);
						tk[g2] = (dk[h3] - (1.0 - v) * tk[g2 - 1]) / v;
						tk[i2] = (dk[i3] - w * tk[i2 + 1]) / (1.0 - w);
						h3++;
						g2++;
						i3--;
						i2--;
					}
					// When the two sweeps have crossed, the last point solved from each side must
					// coincide. Otherwise the single middle point dk[h3] must equal the blend of
					// its two solved neighbours. Being within tol marks the removal as possible
					// (d3 = 1).
					if (i3 - h3 < f1)
					{
						if (!(tol < 0))
						{
							if (IwPoint.Distance(tk[g2 - 1], tk[i2 + 1]) <= tol)
								d3 = 1;
						}
					}
					else
					{
						Double v = (u - this.KnotVector[h3]) / (this.KnotVector[h3 + q + f1] - this.KnotVector[h3]);
						if (!(tol < 0))
						{
							if (IwPoint.Distance(dk[h3], v * tk[g2 + f1 + 1] + (1 - v) * tk[g2 - 1]) <= tol)
								d3 = 1;
						}
					}
					// With tol zero or more, a failed check ends removal and keeps the points from
					// earlier passes. With a negative tol, the solved points are written back on
					// every pass.
					if (!(tol < 0))
					{
						if (d3 == 0)
							break;
						h3 = h1;
						i3 = j1;
						while (i3 - h3 > f1)
						{
							dk[h3] = tk[h3 - j3];
							dk[i3] = tk[i3 - j3];
							h3++;
							i3--;
						}
					}
					else
					{
						h3 = h1;
						i3 = j1;
						while (i3 - h3 > f1)
						{
							dk[h3] = tk[h3 - j3];
							dk[i3] = tk[i3 - j3];
							h3++;
							i3--;
						}
					}
					h1--;
					j1++;
				}
			}
			// If no pass took effect, return before the knot vector or the points are touched.
			if (f1 == 0)
			{
				f1 = 0;
				return f1;
			}

			// Drops f1 copies of u. For example, with 10 knots, k1 = 5 and f1 = 1, the first loop
			// fills tv[0..8]; the second loop then writes KnotVector[6..9] into tv[5..8], so index
			// 5 is gone.
			Double[] tv = new Double[NumberKnots - f1];
			Int32 f2 = 0;
			while (f2 < (NumberKnots - f1))
			{
				tv[f2] = this.KnotVector[f2];
				f2++;
			}

			Int32 j2 = k1 + 1;
			while (j2 < NumberKnots)
			{
				tv[j2 - f1] = this.KnotVector[j2];
				j2++;
			}
			this.KnotVector = tv;
			// m2 becomes the first slot to overwrite and o2 the last discarded point, with the
			// range widening alternately right and left. For f1 = 3, o2 = r1 + 1 and m2 = r1 - 1,
			// so the points from r1 + 2 onward move down to r1 - 1. For f1 = 1, only point r1 is
			// dropped.
			Int32 m2 = r1;
			Int32 o2 = m2;
			Int32 i4;
			for (i4 = 1; i4 < f1; i4++)
			{
				if (i4 % 2 == 1)
					o2++;
				else
					m2--;
			}
			IwVector4d[] vk = new IwVector4d[NumberKnots - Degree - 1];

			Int32 o = 0;
			// The leading points are copied as they are; the loop below then overwrites from slot
			// m2 onward with the points after o2.
			while (o < (NumberKnots - Degree - f1))
			{
				vk[o] = dk[o];
				o++;
			}

			for (Int32 o4 = o2 + 1; o4 < dk.Length; o4++)
			{
				vk[m2] = dk[o4];
				m2++;
			}
			this.SetFromHomogeneous(vk);

			return f1;
		}

		/// <summary> Removes the knot u num times without a tolerance check. </summary>
		internal void RemoveKnots(Double u, Int32 num)
		{
			// Follows the same steps as RemoveKnot, but every removal is accepted. u is not
			// adjusted for periodic curves, and there is no early return when the multiplicity is
			// 0.
			IwVector4d[] dk = GetHomogeneousControlPoints();

			Int32 n = this.NumberKnots;
			Int32 p1 = this.Degree;
			Int32 q = this.Degree + 1;

			// The span and multiplicity come directly from m_basis here, rather than from the
			// curve's own FindSpan and FindKnotMultiplicity.
			Int32 k1 = m_basis.FindSpan(u, true);
			Int32 s1 = m_basis.FindKnotMult(u);

			Int32 r1 = (2 * k1 - s1 - this.Degree) / 2;
			Int32 j1 = k1 - s1;
			Int32 h1 = k1 - this.Degree;

			IwVector4d[] tk = new IwVector4d[this.NumberKnots];
			Int32 f1;
			for (f1 = 0; f1 < num; f1++)
			{
				Int32 j3 = h1 - 1;
				tk[0] = dk[j3];
				tk[j1 + 1 - j3] = dk[j1 + 1];
				Int32 h3 = h1;
				Int32 i3 = j1;
				Int32 g2 = 1;
				Int32 i2 = j1 - j3;
				while (i3 - h3 > f1)
				{
					Double v = (u - this.KnotVector[h3]) / (this.KnotVector[h3 + q + f1] - this.KnotVector[h3]);
					Double w = (u - this.KnotVector[i3 - f1]) / (this.KnotVector[i3 + q] - this.KnotVector[i3 - f1]);
					tk[g2] = (dk[h3] - (1.0 - v) * tk[g2 - 1]) / v;
					tk[i2] = (dk[i3] - w * tk[i2 + 1]) / (1.0 - w);
					h3++;
					g2++;
					i3--;
					i2--;
				}
				if (i3 - h3 >= f1)
				{
					Double v = (u - this.KnotVector[h3]) / (this.KnotVector[h3 + q + f1] - this.KnotVector[h3]);
				}
				h3 = h1;
				i3 = j1;
				while (i3 - h3 > f1)
				{
					dk[h3] = tk[h3 - j3];
					dk[i3] = tk[i3 - j3];
					h3++;
					i3--;
				}
				h1--;
				j1++;
			}

			// Uses the same knot compaction as RemoveKnot: f1 entries ending at k1 are dropped and
			// later knots shift left by f1.
			Double[] tv = new Double[NumberKnots - f1];
			Int32 j2 = 0;
			while (j2 < (NumberKnots - f1))
			{
				tv[j2] = this.KnotVector[j2];
				j2++;
			}
			Int32 m2 = k1 + 1;
			while (m2 < NumberKnots)
			{
				tv[m2 - f1] = this.KnotVector[m2];
				m2++;
			}
			this.KnotVector = tv;
			Int32 o2 = r1;
			Int32 o3 = o2;
			Int32 p4;
			for (p4 = 1; p4 < f1; p4++)
			{
				if (p4 % 2 == 1)
					o3++;
				else
					o2--;
			}

			IwVector4d[] vk = new IwVector4d[NumberKnots - Degree - 1];
			Int32 n2 = 0;
			while (n2 < (NumberKnots - Degree - f1))
			{
				vk[n2] = dk[n2];
				n2++;
			}
			Int32 n4 = o3 + 1;
			while (n4 < ControlPoints.Length)
			{
				vk[o2] = dk[n4];
				o2++;
				n4++;
			}
			this.SetFromHomogeneous(vk);
		}

		/// <summary> Removes the knot u once if this stays within tol. </summary>
		internal void RemoveKnotWithinTolerance(Double u, Double tol)
		{
			// The removal count is discarded, so the caller cannot see whether the knot was
			// actually removed.
			Int32 c = this.RemoveKnot(u, 1, tol);
		}

		/// <summary> Removes every interior knot that can be removed within tol and returns the number of removals. </summary>
		internal Int32 RemoveRemovableKnots(Double tol)
		{
			Int32 p = this.Degree;
			Int32 np = this.ControlPoints.Length - 1;
			Int32 m = this.NumberKnots - 1;

			IwVector4d[] Pw = GetHomogeneousControlPoints();

			Int32 ord = p + 1;
			Int32 fh = m - ord;
			// With ord = p + 1, the interior knots run from index ord up to fh. For example,
			// degree 3 with 8 knots gives m = 7, ord = 4 and fh = 3 < 4, so 0 is returned.
			if (fh < ord)
				return 0;
			Double uEnd = this.KnotVector[fh];

			// ku is edited in place as knots are removed and compacted, then copied into a fresh
			// array of length m - t + 1 at the end. t counts the removals made so far.
			Double[] ku = this.KnotVector;
			Int32 t = 0;
			//
			//u holds the knot value we are currently dealing with,
			//sp the index of its last instance and s its multiplicity.
			//
			Double u = ku[ord];
			Int32 sp = ord;
			while (ku[sp] == ku[sp + 1])
			{
				sp++;
			}
			// Example: p = 2 and knots [0,0,0,1,1,2,3,3,3]. Here u = 1, sp = 4, s = 2, off = (8 -
			// 2 - 2) / 2 = 2, ii = 2, r = 2 and fp = 4.
			Int32 s = sp - p;
			Int32 off = (2 * sp - s - p) / 2;
			Int32 ii = sp - s;
			Int32 r = s;
			Int32 fp = sp;
			Int32 fpnext = fp + 1;

			Int32 i, j, h;
			// temp is scratch space for points solved from both sides, sized for every control
			// point.
			IwVector4d[] temp = new IwVector4d[np + 1];
			while (true)
			{
				Int32 k = 0;
				// k counts the successful removals of the current knot; the first failed tolerance
				// check stops the attempts.
				for (; k < s; k++)
				{
					Int32 fun1 = r - 1;
					temp[0] = Pw[fun1];
					temp[ii + 1 - fun1] = Pw[ii + 1];
					i = r;
					j = ii;
					Int32 tempIndexI = r - fun1;
					Int32 tempIndexJ = ii - fun1;
					Int32 remflag = 0;
					while (j - i > k)
					{
						// Indices that reach right of the current knot add t, because knots
						// further on have not yet been moved left by the t earlier removals.
						Double alfi = (u - ku[i]) / (ku[i + ord + t + k] - ku[i]);
						Double alfj = (u - ku[j - k]) / (ku[j + ord + t] - ku[j - k]);
						temp[tempIndexI] = (Pw[i] - (1.0 - alfi) * temp[tempIndexI - 1]) / alfi;
						temp[tempIndexJ] = (Pw[j] - alfj * temp[tempIndexJ + 1]) / (1.0 - alfj);
						i++;
						j--;
						tempIndexI++;
						tempIndexJ--;
					}

					//
					//The check is to see if the knot can be removed within tol.
					//
					if (j - i < k)
					{
						if (IwPoint.Distance(temp[tempIndexI - 1], temp[tempIndexJ + 1]) <= tol)
						{
							remflag = 1;
						}
					}
					else
					{
						Double alfi = (u - ku[i]) / (ku[i + ord + t + k] - ku[i]);
						if (IwPoint.Distance(Pw[i], alfi * temp[tempIndexI + k + 1] + (1.0 - alfi) * temp[tempIndexI - 1]) <= tol)
						{
							remflag = 1;
						}
					}
					if (remflag == 0)
					{
						break;
					}

					// Only after a passing check are the solved points copied back into Pw, so a
					// failed attempt leaves Pw unchanged.
					i = r;
					j = ii;
					while (j - i > k)
					{
						Pw[i] = temp[i - fun1];
						Pw[j] = temp[j - fun1];
						i++;
						j--;
					}
					r--;
					ii++;
				}
				// After k removals, the points from i + 1 through fp move down to j to close the
				// k-point gap. i and j come from the same alternating widening used in RemoveKnot.
				// With no removal, j simply continues after fp.
				if (k > 0)
				{
					j = off;
					i = j;
					for (h = 1; h < k; h++)
					{
						if (h % 2 == 1)
						{
							i++;
						}
						else
						{
							j--;
						}
					}
					for (h = i + 1; h <= fp; h++)
					{
						Pw[j] = Pw[h];
						j++;
					}
				}
				else
				{
					j = fp + 1;
				}

				// uEnd is the last interior knot; once it has been handled, the loop ends.
				if (u == uEnd)
				{
					t = t + k;
					break;
				}

				// The next distinct knot is read at its unshifted position h = sp + t + 1. Its
				// copies are written starting at sp - k + 1, right after the copies of u that
				// remain. s and sp then describe this new knot.
				Int32 rem = i = sp - k + 1;
				h = sp + t + 1;
				u = ku[h];
				while (u == ku[h])
				{
					ku[i] = ku[h];
					i++;
					h++;
				}
				s = i - rem;
				sp = i - 1;
				t = t + k;
				// The s control points that follow the handled range are moved down behind j.
				// fpnext tracks the next unread original point.
				for (h = 0; h < s; h++)
				{
					Pw[j] = Pw[fpnext];
					j++;
					fpnext++;
				}
				fp = j - 1;
				off = (2 * sp - p - s) / 2;
				ii = sp - s;
				r = sp - p;
			}
			// The ord end knots move left by t, and then the knots and points are truncated by t.
			i = fh + 1;
			h = i - t;
			for (j = 1; j <= ord; j++)
			{
				ku[h] = ku[i];
				h++;
				i++;
			}

			this.KnotVector = new Double[m - t + 1];
			for (Int32 kk = 0; kk < m - t + 1; kk++)
			{
				KnotVector[kk] = ku[kk];
			}

			IwVector4d[] Qw = new IwVector4d[np - t + 1];
			int p2 = 0;
			while (p2 <= np - t)
			{
				Qw[p2] = Pw[p2];
				p2++;
			}

			SetFromHomogeneous(Qw);
			return t;
		}

		// Makes consecutive knots identical if they are within tol.
		internal void MergeCloseKnots(Double tol)
		{
			// Each knot is compared with the one already snapped before it, so drift does not
			// chain. With tol 0.0005 and knots 1.0, 1.0004, 1.0008, the middle knot becomes 1.0,
			// and the third (now 0.0008 away) is kept.
			Int32 i = Degree;
			while (i < (NumberKnots - Degree - 1))
			{
				if (System.Math.Abs(KnotVector[i] - KnotVector[i + 1]) < tol)
				{
					if (KnotVector[i] != KnotVector[i + 1])
					{
						KnotVector[i + 1] = KnotVector[i];
					}
				}
				i++;
			}
		}

		/// <summary>
		/// Both GetKnots overloads and GetFullKnots delegate to the basis object.
		/// </summary>
		internal void GetKnots(IwTArray<Double> Knots, IwTArray<Int32> Mults)
		{
			m_basis.GetKnots(Knots, Mults);
		}

		internal void GetKnots(IwTArray<Double> Knots)
		{
			m_basis.GetKnots(Knots);
		}

		internal void GetFullKnots(IwTArray<Double> kvector)
		{
			m_basis.GetFullKnots(kvector);
		}

		void GetDistinctKnots(IwTArray<Double> Knots)
		{
			// Starts at the knot at index Degree and ends at the knot at index NumberKnots -
			// Degree - 1. Interior runs are skipped by the multiplicity FindKnotMultiplicity
			// reports, so each value is added once.
			Knots.ReSet();
			Knots.Add(KnotVector[Degree]);
			for (Int32 i = Degree + 1; i < NumberKnots - Degree - 1; i++)
			{
				Int32 intMult = FindKnotMultiplicity(KnotVector[i]);
				Knots.Add(KnotVector[i]);
				if (intMult > 1) { i = i + intMult - 1; }
			}
			Knots.Add(KnotVector[NumberKnots - Degree - 1]);
		}


		internal void EqualizeKnotSpans(Double ratio)
		{
			IwTArray<Double> trueKnots = new IwTArray<Double>();
			Int32 c = 1;
			// Passes repeat until one inserts nothing. trueKnots is a snapshot taken at the start
			// of each pass.
			while (c > 0)
			{
				this.GetDistinctKnots(trueKnots);
				c = 0;
				for (Int32 i = 0; i < trueKnots.Size - 2; i++)
				{
					// e is the number of knots to insert into span i when it is at least ratio
					// times longer than span i + 1. Spans 4 and 1 with ratio 1.5 give floor(2.67)
					// = 2, so two knots go in at 4/3 and 8/3 past the span start.
					Int32 e = (Int32)System.Math.Floor((trueKnots[i + 1] - trueKnots[i]) /(trueKnots[i + 2] - trueKnots[i + 1]) / ratio);
					if (e > 0)
					{
						Double f = (trueKnots[i + 1] - trueKnots[i]) / (e + 1);
						IwTArray<Double> arrayValues = new IwTArray<Double>(e);
						for (Int32 v = 0; v < e; v++)
						{
							arrayValues.Add(trueKnots[i] + f * (v + 1));
						}
						this.RefineKnotVector(arrayValues);
						c += e;
					}
				}
			}
			// The loop only splits a span against its right neighbour, so the last span is checked
			// here against the one before it. Fewer than 3 distinct knots means there is nothing
			// to compare.
			Int32 g = trueKnots.Size < 3 ? 0 : (Int32)System.Math.Floor((trueKnots[trueKnots.Size - 1] - trueKnots[trueKnots.Size - 2])/(trueKnots[trueKnots.Size - 2]-trueKnots[trueKnots.Size - 3])/ ratio);
			if (g > 0)
			{
				Double f = (trueKnots[trueKnots.Size- 1]- trueKnots[trueKnots.Size - 2]) / (g+ 1);
				IwTArray<Double> arrayValues= new IwTArray<Double>(g);
				for (Int32 v = 0; v < g; v++)
				{
					arrayValues.Add(trueKnots[trueKnots.Size - 2] + f * (v + 1));
				}
				this.RefineKnotVector(arrayValues);
			}
		}

		internal virtual void GetEquallySpacedPoints(Double pstart, Double pend, Int32 numpoints, Double atol, IwTArray<IwVector3d> points, IwTArray<Double> pars)
		{ 
			// The outputs are cleared first. If 100 iterations pass without convergence, they stay
			// empty when numpoints > 1.
			if(points!=null) points.ReSet();
			if(pars!=null) pars.ReSet();
			if (numpoints > 1)
			{
				IwTArray<Double> dists = new IwTArray<Double>();
				IwTArray<Double> vals = new IwTArray<Double>();
				IwTArray<Double> newvals = new IwTArray<Double>();
				IwTArray<IwVector3d> pnts = new IwTArray<IwVector3d>();
				// Starts from numpoints + 1 uniformly spaced parameters that include both pstart
				// and pend.
				Double del = (pend - pstart) / numpoints;
				for (Int32 i = 0; i < numpoints; i++)
				{
					Double param = pstart + i * del;
					vals.Add(param);
				}
				vals.Add(pend);
				IwVector3d pnt;
				Int32 MAX_ITERATIONS = 100;
				for (Int32 k = 0; k < MAX_ITERATIONS; k++)
				{
					pnts.ReSet();
					dists.ReSet();
					for (Int32 j = 0; j < vals.Size; j++)
					{
						this.EvaluatePoint(vals[j], out pnt);
						if (pnts.Size > 0)
						{
							Double d = pnt.DistanceBetween(pnts.LastElement);
							dists.Add(d);
						}
						pnts.Add(pnt);
					}
					newvals.ReSet();
					newvals.Add(vals[0]);
					Boolean OK = true;
					// Each interior parameter moves toward the side with the longer chord, by half
					// the computed shift. With d1 = 3, d2 = 1, v1 = 0, v3 = 0.5 and v2 = 1: ratio
					// = 0.25, v = 0.25, and the new value is 0.375. The end parameters stay fixed.
					for (Int32 r = 1; r < dists.Size; r++)
					{
						Double d1 = dists[r - 1];
						Double d2 = dists[r];
						// Convergence requires every pair of adjacent chords to differ by at most
						// atol.
						if (System.Math.Abs(d1 - d2) >atol)
							OK = false;
						Double v1 = vals[r - 1];
						Double v3 = vals[r];
						Double v2 = vals[r + 1];
						Double ratio = d1 / (d1 + d2) - 0.5;
						Double v = v3 - ratio * (v2 - v1);
						Double vn =(v3+ v) / 2;
						newvals.Add(vn);
					}
					newvals.Add(vals.LastElement);
					vals.ReSet();
					Int32 m= vals.Append(newvals);
					// points receives the points evaluated in this iteration, and pars receives
					// the parameter list just updated.
					if (OK)
					{
						if (points != null)
						{
							Int32 sz = points.Append(pnts);
						}
						if (pars != null)
						{
							Int32 sz = pars.Append(vals);
						}
						break;
					}
				}
			}
			else
			{
				// With numpoints of 1 or less, only the two end parameters and their points are
				// returned.
				if (pars != null)
				{
					pars.Add(pstart);
					pars.Add(pend);
				}
				if (points != null)
				{
					IwVector3d pnt = new IwVector3d();
					this.EvaluatePoint(pstart, out pnt);
					points.Add(pnt);

					this.EvaluatePoint(pend, out pnt);
					points.Add(pnt);
				}	

			}


		}

		internal IwTArray<IwVector3d> GetRefinePnts(Double atol, Double rtol)
		{
			IwVector3d pointFirst;
			pointFirst = new IwVector3d();

			// Sampling runs from the first to the last parameter of the valid knot range. A
			// degenerate curve yields only the start point.
			Double valueFirst = this.KnotVector[this.Degree];
			this.EvaluatePoint(valueFirst, out pointFirst);

			IwTArray<IwVector3d> arrayPoints = new IwTArray<IwVector3d>();
			arrayPoints.Add(pointFirst);
			
			if (this.IsDegenerate(1e-12) == true)
			{
				return arrayPoints;
			}

			IwTArray<Double> arrayParams = new IwTArray<Double>();
			arrayParams.Add(valueFirst);

			//evaluate the curve at the last knot.
			Double NURBSEND =this.KnotVector[this.KnotVector.Length- this.Degree - 1];
			IwVector3d pointEnd;
			pointEnd = new IwVector3d();
			this.EvaluatePoint(NURBSEND, out pointEnd);


			//keep a stack of the points still to be reached; a span that is not flat enough gets its midpoint pushed

			IwTArray<IwVector3d> arrayStackPoints = new IwTArray<IwVector3d>();
			arrayStackPoints.Add(pointEnd);
			
			IwTArray<Double> arrayStackValues = new IwTArray<Double>();
			arrayStackValues.Add(NURBSEND);

			Double valueStart = valueFirst;
			
			// The stack top is the next target. A span from the current start to the top that is
			// flat enough is accepted and popped, and the start advances. Otherwise the span's
			// midpoint is pushed and tried first. The end point is always the last point accepted.
			while (arrayStackValues.Size > 0)
			{
				IwVector3d pointMidPoint;
				Double ValueMidpoint;
				Double DistToChord, AngleToChrodInDegrees;
				Boolean DenormalizeY = this.IsSegmentFlat(atol, rtol, pointFirst, valueStart, arrayStackPoints.LastElement, arrayStackValues.LastElement, out pointMidPoint, out ValueMidpoint, out DistToChord,out AngleToChrodInDegrees); 
	
				if (DenormalizeY)
				{
					arrayPoints.Add(arrayStackPoints.LastElement); 
					arrayParams.Add(arrayStackValues.LastElement);

					arrayStackPoints.RemoveLast(); 
					arrayStackValues.RemoveLast();

					pointFirst = arrayPoints.LastElement;
					valueStart = arrayParams.LastElement;
				}
				else
				{
					arrayStackPoints.Add(pointMidPoint);
					arrayStackValues.Add(ValueMidpoint);
				}
			}

			return arrayPoints;
		}

		/// <summary>
		/// This function is like GetRefinePnts but it also returns the parameter values of the curve in the
		/// parameter 'vals'.
		/// <see cref="M:Teltazo.SolidsSharp.Curve.IwNurbsCurve.GetRefinePnts(System.Double,System.Double)">GetRefinePnts</see>
		/// </summary>
		/// <param name="atol"></param>
		/// <param name="rtol"></param>
		/// <param name="vals"></param>
		/// <param name="points"></param>
		internal void GetRefinePnts(Double atol, Double rtol, IwTArray<Double> vals, IwTArray<IwVector3d> points)
		{
			if(vals!=null)
				vals.ReSet();
			if(points!=null)
				points.ReSet();
			IwVector3d P0;
			P0 = new IwVector3d();

			Double V0 = this.KnotVector[this.Degree];
			this.EvaluatePoint(V0, out P0);
		
			if(points!=null)
				points.Add(P0);
			if(vals!=null)
				vals.Add(V0);

			IwVector3d pointStart =P0;

			// A degenerate curve leaves only the start point and start parameter in the outputs.
			if (this.IsDegenerate(1e-12) == true)
				return;

			Double valueEnd = this.KnotVector[this.KnotVector.Length- this.Degree - 1];
			IwVector3d pointEnd = new IwVector3d();
			this.EvaluatePoint(valueEnd, out pointEnd);

			IwTArray<IwVector3d> stackPoints = new IwTArray<IwVector3d>();
			stackPoints.Add(pointEnd);
			IwTArray<Double> stackValues = new IwTArray<Double>();
			stackValues.Add(valueEnd);


			IwExtent1d interval = this.NaturalInterval;

			// minLength forces a span to be accepted once it is shorter than a ten-thousandth of
			// the natural interval, which caps subdivision depth even where IsSegmentFlat never
			// succeeds. For an interval [0, 2], minLength is 0.0002.
			Double minLength = interval.Length/10000;

			while (stackPoints.Size >0)
			{
				IwVector3d midPoint; 
				Double midValue; Double dist; Double angle;
				if (System.Math.Abs(V0-stackValues.LastElement)<minLength)
				{
					//accept the span since its parametric length is less than 1 / 10000 of the natural interval
				}
				else if (!this.IsSegmentFlat(atol, rtol, pointStart, V0, stackPoints.LastElement, stackValues.LastElement, out midPoint, out midValue, out dist, out angle))
				{
					stackPoints.Add(midPoint);
					stackValues.Add(midValue);
					continue;
				}
				// Reached both by the forced acceptance and by a flat span. The top becomes the
				// new start and is emitted when the output array is given.
				pointStart =stackPoints.LastElement; V0 = stackValues.LastElement;
				if(points!=null)
					points.Add(pointStart);
				if(vals!=null)
					vals.Add(V0);

				stackPoints.RemoveLast(); 
				stackValues.RemoveLast();
			}
		}
		
		private Boolean IsSegmentFlat(Double atol, Double angleTol, IwVector3d startPoint, Double startValue, IwVector3d endPoint, Double endValue, out IwVector3d midPoint, out Double midValue, out Double distance, out Double angle)
		{
			//
			//tangents of the curve
			//
			IwVector3d point, tangentStart, tangentMid, tangentEnd;
			// The turning angle sums the angle from the start tangent to the middle tangent and
			// from the middle tangent to the end tangent. For example, 10 + 15 = 25 degrees fails
			// an angleTol of 20.
			this.EvaluateDerivatives(startValue, true, out point, out tangentStart);
			this.EvaluateDerivatives((startValue + endValue) / 2.0, false, out point, out tangentMid);
			this.EvaluateDerivatives(endValue, false, out point, out tangentEnd);
	
			angle = tangentStart.AngleBetweenInDegrees(tangentMid);
			angle =angle+ tangentMid.AngleBetweenInDegrees(tangentEnd);

			//takes the midpoint of the parameter range
			midValue =startValue+ (endValue-startValue)/2.0;
			this.EvaluatePoint(midValue, out midPoint);

			Double d1;
			this.PointSegmentDistance(midPoint, startPoint, endPoint, out d1);
			distance =d1 ;
			if (distance<atol)
			{
				if (angle<angleTol)
				{
					return true;
				}
			}
			return false;
		}

		private Double PointLineDistance(IwVector3d point, IwVector3d lineStart, IwVector3d lineEnd)
		{
			if (lineStart.Equals(lineEnd))
			{
				return point.DistanceBetweenSquared(lineEnd);
			}
			// Uses |a|^2 |b|^2 - (a·b)^2 = |a×b|^2 with a and b running from point to each line
			// end. Dividing by the squared line length and taking the square root gives the
			// perpendicular distance to the line through both ends.
			Double v = lineStart.DistanceBetweenSquared(point) * lineEnd.DistanceBetweenSquared(point);
			IwVector3d v1 = lineStart - point;
			return Math.Sqrt((v - Math.Pow(v1.Dot(lineEnd - point), 2)) / lineEnd.DistanceBetweenSquared(lineStart));
		}

		private void PointSegmentDistance(IwVector3d point, IwVector3d lineStart, IwVector3d lineEnd, out Double distance)
		{
			if  (lineStart.Equals(lineEnd))
			{
				distance = point.DistanceBetweenSquared(lineEnd);
			}
			// Projects point onto the direction lineEnd - lineStart with factor v = (v2·v1) /
			// |v1|^2. For example, start (0,0,0), end (2,0,0) and point (1,1,0) give v = 0.5,
			// closest point (1,0,0) and distance 1.
			IwVector3d v1 = lineEnd - lineStart;
            IwVector3d v2 = point - lineStart;
            Double v3 = v1.LengthSquared();
            Double v = v2.Dot(v1) / v3;
            IwVector3d closest = lineStart + v1 * v;
            distance = point.DistanceBetween(closest);
            return;
		}

		internal void SetEndControlPoint(IwVector3d p, Boolean atstart, Double weight)
		{		
			// A weight is stored only when the curve has weights; a non-rational curve ignores the
			// weight argument.
			if (atstart)
			{
				this.ControlPoints[0] =p;
				if (Weights != null)
					m_weights[0] =weight;
			}
			else
			{
				this.ControlPoints[this.NumberControlPoints-1] =p;
				if (Weights != null)
					this.m_weights[this.NumberControlPoints-1] =weight;
			}
		}

		internal void SetEndControlPoint(IwVector4d p, Boolean atstart)
		{		
			// The position and weight both come from the four-component point; the weight is
			// written only for a curve that has weights.
			if (atstart)
			{
				this.ControlPoints[0] = (IwVector3d)p;
				if (this.Weights != null)
					this.m_weights[0] = p.w;
			}
			else
			{
				this.ControlPoints[this.NumberControlPoints-1] =(IwVector3d)p;
				if (this.Weights != null)
					this.m_weights[this.NumberControlPoints-1] = p.w;
			}
		}

		// Moves the second or second last control point onto the line from the end control point to pnt.
		internal IwStatus AlignEndTangent(IwVector3d pnt, Boolean atstart)
		{
			Int32 NCP = this.NumberControlPoints;
			// Curves with fewer than 4 control points are left unchanged and still report success.
			// The end control point itself never moves; only its neighbour does.
			if (NCP < 4)
			{
				return IwStatus.Success;//nothing to do
			}

			IwVector3d cpNbr;
			cpNbr = new IwVector3d();
			IwVector3d cpEnd;
			cpEnd = new IwVector3d();

			if (atstart)
			{
				cpNbr =this.ControlPoints[1];
				cpEnd =this.ControlPoints[0];
			}
			else
			{
				cpNbr =this.ControlPoints[NCP-2];
				cpEnd =this.ControlPoints[NCP-1];
			}

			IwVector3d cpNew =IwGeometryUtilities.LineClosestPoint(cpEnd, pnt, cpNbr);
			if (atstart)
			{
				this.ControlPoints[1] =cpNew;
			}
			else
			{
				this.ControlPoints[NCP-2] =cpNew;
			}
			return IwStatus.Success;
		}

		#region curve tools

		internal IwStatus Clamp(IwExtent1d ext)
		{
            IwExtent1d originalInterval = this.NaturalInterval;

			// A range that does not meet the curve fails. A range that contains the natural
			// interval succeeds unchanged only when both interval ends lie on its boundary and the
			// interval midpoint does not; any other containing range returns Error.
			if (originalInterval.AreDisjoint(ext))
			    return IwStatus.Error;

			if (originalInterval.IsContainedBy(ext) == true)
			{
				if(ext.IsValueOnBoundary (originalInterval.Min)==true)
					if(ext.IsValueOnBoundary (originalInterval.Max)==true)
						if (!ext.IsValueOnBoundary (originalInterval.Evaluate (0.5)))
							return IwStatus.Success;
				return IwStatus.Error;
			
			}
			// The requested range is clipped to the valid knot range. If it still covers the whole
			// range after clipping, Error is returned.
			Double t1 = ext.Min;
			Double t2 = ext.Max;
			if (t1 < KnotVector[Degree])
				t1 = KnotVector[Degree];
			if (t2 > KnotVector[NumberKnots - Degree - 1])
				t2 = KnotVector[NumberKnots - Degree - 1];
			if (t1 <= KnotVector[Degree])
				if (t2 >= KnotVector[NumberKnots - Degree - 1])
					return IwStatus.Error;
            // Epsilon is one millionth of the interval length. A trim parameter that lies within
            // it of an existing knot is replaced by that knot value (u or v), unless the returned
            // value equals the large constant below.
            Double Epsilon = originalInterval.Length * 1e-06;
			
			Double u;
            Double v;
            // p and q are the knot insertions needed to bring each trim parameter to multiplicity
            // Degree. A degree 3 curve with one existing copy gets 2 more; negative counts are
            // raised to 0.
            Int32 p = this.Degree - this.FindKnotMultiplicity(t1, Epsilon, out u);
            
            Int32 q = this.Degree - this.FindKnotMultiplicity(t2, Epsilon, out v);
			
			if(u != 1.7976931348623158e+307)
				t1 =u;

			if(v != 1.7976931348623158e+307)
				t2 =v;
			
			if (t1 == t2)
				return IwStatus.Error;

			if(p<0)
				p =0;
			if(q<0)
				q =0;
			
			this.InsertKnot(t1,p);//insert knots p times
			this.InsertKnot(t2,q);//insert knots q times

			// The new knot vector starts Degree knots before the span of t1. It ends one past the
			// span of t2, or runs to the final knot when t2 equals it within 1e-12 (mu).
			Int32 st1 = this.FindSpan(t1, true);
			Int32 startIndex = st1 - this.Degree;
			Int32 st2 = this.FindSpan(t2, true);
			Int32 fn = this.NumberKnots - 1;
            Boolean mu = false;
            if (Math.Abs(t2 - this.m_basis.KnotVector[this.m_basis.NumberKnots - 1]) < 1e-12)
            {
                mu = true;
                fn = this.NumberKnots - 1;
            }
            else
                fn = st2 + 1;
			Int32 n = fn - startIndex + 1;
			Double[] kvector =new Double[n];
            
			for (Int32 i=startIndex;i<=fn;i++)
			{
				kvector[i-startIndex] =KnotVector[i];
			}
			// Repeating the neighbouring entries at both ends completes the end multiplicity to
			// Degree + 1. In the mu case, the last Degree + 1 entries are all set to t2.
			kvector[0]   = kvector[1];
			kvector[n-1] = kvector[n-2];
            if (mu == true)
            {
                Int32 pp = this.Degree;
                Int32 k = kvector.Length - pp - 1;
                for (Int32 j = 0; j < pp + 1; j++)
                {
                    kvector[k + j] = t2;
                }
            }
			
			// The control points kept are the index range matching the extracted knots, taken from
			// the homogeneous points after insertion.
			Int32 cpStart = st1-this.Degree;
            Int32 cpEnd = this.NumberControlPoints - (this.NumberKnots - fn);
            //
            //compute control points 
            //
			IwVector4d[] homogeneous = GetHomogeneousControlPoints();
			IwVector4d[] newControlPoints = new IwVector4d[cpEnd-cpStart+1];
			for (int nh=cpStart;nh<=cpEnd;nh++)
			{
				newControlPoints[nh-cpStart]=homogeneous[nh];
			}
			this.KnotVector = kvector;
			this.SetFromHomogeneous(newControlPoints);
			return IwStatus.Success;
		}

		internal static Double WrapParameter(Double value, IwExtent1d interval)
		{		
			Double temp = 0;
			Double k = interval.Length;
            // Maps a value outside the interval back into it by the interval length. For [0, 10],
            // 12 maps to 2 % 10 + 0 = 2, and -3 maps to -(3 % 10) + 10 = 7.
            if (interval.ContainsValue(value))
                temp = value;
            else
            {
                if (value > interval.Max)
                {
                    if (Math.Abs(value - interval.Max) > 1e-12)
					{
                        temp = Math.Abs(value - interval.Max) % k + interval.Min;
					}
                }
                if (value < interval.Min)
                {
                    if (Math.Abs(value - interval.Min) > 1e-12)
                    {
                        Double c = Math.Abs(interval.Min - value);
                        temp = -1d * (c % k)+ interval.Max;
                    }
                }
            }
			return temp;
		}

		internal IwStatus ClampPeriodic(IwExtent1d ext)
		{
			Int32 g = Degree;
			Int32 w = NumberKnots;
            Boolean rat = IsRational();
			Double knotStart = m_basis.KnotVector[g];
			Double knotEnd = this.m_basis.KnotVector[w-g-1];
			IwExtent1d knotInterval = new IwExtent1d(knotStart,knotEnd);
	
			Boolean direction = false;

			Double length = ext.Length;
			Double knotLength = knotInterval.Length;
            // A requested length at least as long as one full period leaves the curve unchanged
            // and reports success.
            if (Math.Abs(length - knotLength) <= 1e-12 || length > knotLength)
                return IwStatus.Success;
			Double t1;
			Double t2;
			t1 = WrapParameter(ext.Min,knotInterval);
			t2 = WrapParameter(ext.Max,knotInterval);
			if (Math.Abs(t2-t1) <= 1e-12)
				return IwStatus.Error;
			// direction is true when the wrapped end lies after the wrapped start. The piece can
			// then be taken directly. Otherwise it crosses the seam and is assembled from the tail
			// and the head of the curve.
			if (t2> t1)
				direction = true;

			Int32 mult1 = m_basis.FindKnotMult(t1);
			Int32 mult2 = m_basis.FindKnotMult(t2);
			// Each trim parameter gets Degree - multiplicity inserted copies so that it becomes a
			// knot of multiplicity Degree.
			Int32 s = g-mult1;
			Int32 s1 = g-mult2;

			this.InsertKnot(t1,s);//insert knots
			this.InsertKnot(t2, s1);//insert knots

			Int32 sp1 = this.FindSpan(t1,true);
			Int32 sp2 = this.FindSpan(t2,true);
			Int32 first = sp1 - g;
			Int32 last = sp2 - g;
    
			Double[] knots = null;
			IwVector3d[] points = null;
			Double[] weights = null;
			// The kept points run from first to last. The knots are Degree copies of t1, the
			// stored knots from sp1 through sp2 - (Degree - 1), and Degree copies of t2.
			if (direction==true)
			{
				Int32 n = last-first+1;
				points = new IwVector3d [n];
				for (Int32 j2= first;j2<= last;j2++)
				{
					points[j2-first]=this.m_controlPoints[j2];
				}
				if(rat)	
				{
					weights= new Double [n];
					for (Int32 j2= first;j2<= last;j2++)
					{
						weights[j2-first]=this.m_weights[j2];
					}
				}
				//
				//compute new knot vector
				//
				Int32 kStart = sp1;
				Int32 kEnd = sp2-(g-1);
				Int32 knotCount = kEnd-kStart+1+2*g;
				knots = new Double[knotCount];
				for (Int32 j2=0;j2<g;j2++)
				{
					knots[j2]=t1;
				}
				Int32 idx = g;
				for(Int32 a7=kStart;a7<= kEnd;a7++)
				{
					knots[idx]=m_basis.KnotVector[a7];
					idx++;
				}
				for (Int32 j2 = 0;j2<g;j2++)
				{
					knots[knotCount-1-j2]=t2;
				}
			}
			else
			{
				// Seam case: tailCount - 1 points are taken from first onward, followed by head
				// points starting at index Degree - 1. The knots follow the same tail-then-head
				// order, with the head knots and the closing t2 shifted up by one period.
				Int32 tailCount=this.NumberControlPoints -first;
				Int32 index =last+1;
				Int32 count = tailCount-1+index-(g-1);
				points = new IwVector3d [count];
				Int32 ij;
				for ( ij=0;ij<tailCount-1;ij++)
					points[ij]=this.ControlPoints[first+ij];
				for (Int32 indix=0; indix<(index-(g-1));indix++)
					points[tailCount-1+indix]=this.ControlPoints[g-1+indix];	
				if(rat)
				{
					weights= new Double [count];
					for ( ij=0;ij<tailCount-1;ij++)
						weights[ij]=this.Weights[first+ij];
					for (Int32 indix=0; indix<(index-(g-1));indix++)
						weights[tailCount-1+indix]=this.Weights[g-1+indix];	
				}
				//
				//compute new knot vector
				//
				Int32 tailKnots = this.NumberKnots - g - 1- sp1 + 1;
				Int32 headKnots = sp2 - (g - 1) - g;
				Int32 knotCount = tailKnots+headKnots+2*g;
				Int32 startSpan = sp1;
				knots = new Double [knotCount];
				for (Int32 kk = 0; kk < g; kk++)
				{
					knots[kk] =t1;
				}
				for (Int32 kk = 0; kk < tailKnots; kk++)
				{
					knots[g + kk] = this.KnotVector[startSpan + kk];
				}
				for (Int32 kk = 0; kk < headKnots; kk++)
				{
					// Head knots are moved by one period so parameters keep increasing across the
					// seam.
					knots[g + tailKnots + kk] = this.KnotVector[1 + g + kk] + knotLength;
				}
				for (Int32 kk = 0; kk < g; kk++)
				{
					knots[knotCount - 1 - kk] = t2 + knotLength;
				}
			}
			if(points==null || knots==null)
				return IwStatus.Error;
			// All knots are shifted so the curve starts at ext.Min. For period [0, 10] and ext
			// [-2, 3], t1 = 8 and t2 = 3, so the seam case builds knots from 8 to 13. Subtracting
			// tQuant = 10 then gives the range -2 to 3.
			if (Math.Abs(ext.Min - t1) > 1e-12)
			{
				Double tQuant = (t1 - ext.Min);
				for (int y = 0, v = knots.Length; y < v; y++)
					knots[y] -= tQuant;
			}

			// The result is stored directly through ControlPoints, Weights and KnotVector. Weights
			// are replaced only for rational curves.
			ControlPoints = points;
			if(rat)
				Weights = weights;	
			KnotVector = knots;
			return IwStatus.Success;
		}
		
		#endregion

        #endregion

        #endregion

    }
}
