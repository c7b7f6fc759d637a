/*
 * Reads and writes a NURBS surface through IwDatabaseIO in ASCII or binary form, prints a text
 * description, draws sample grids and the control net through Gfx, unclamps one end in one
 * parameter direction, and tests whether the surface closes on itself. BinaryRead and BinaryWrite
 * share one layout: five header integers, then the control net with i (U index) in the outer loop
 * and j in the inner loop, each point followed by its weight when rational, then the U knots and
 * then the V knots. Any change to one side must be matched on the other.
 */
using System;
using System.IO;
using System.Text;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Surface
{
    public partial class IwNurbsSurface
    {
        /// <summary>
        /// Reads a surface written by BinaryWrite: degrees, control point counts and a rational
        /// flag, then the control net row by row (x y z, plus w when rational), then the U and V
        /// knots. ASCII files hold the five integers one per line and the numbers as tokens.
        /// </summary>
        internal static IwNurbsSurface BinaryRead(IwDatabaseIO dbIO)
        {
            // The file type decides two things: whether the header holds one integer per line, and
            // whether numbers are parsed from text tokens.
            bool ascii = dbIO.FileType == IwFileType.ASCIIFileType;
            int[] header = new int[5];
            for (int i = 0; i < header.Length; i++)
            {
                if (ascii)
                {
                    // A header line that is not an integer makes int.Parse throw rather than fail
                    // the assert below.
                    header[i] = int.Parse(dbIO.InStreamPtr.ReadLine());
                }
                else
                {
                    dbIO.ReadInt(out header[i]);
                }
            }
            int uDegree = header[0], vDegree = header[1], numU = header[2], numV = header[3];
            // Any flag value other than 1 is read as a non-rational surface.
            bool rational = header[4] == 1;
            // Only counts below 1 and negative degrees are rejected, and they give a failed assert
            // and null. Counts are not checked against the degree here.
            if (numU < 1 || numV < 1 || uDegree < 0 || vDegree < 0)
            {
                IwAssert.Fails();
                return null;
            }
            // C# evaluates arguments left to right, so the three next() calls in the point
            // constructor read x, y and z in file order.
            Func<double> next = () =>
            {
                if (ascii)
                {
                    return Convert.ToDouble(dbIO.ReadNextTextToken());
                }
                dbIO.ReadDouble(out double value);
                return value;
            };
            IwVector3d[,] points = new IwVector3d[numU, numV];
            // Weights stay null for a non-rational surface, and that null is passed on to the
            // constructor.
            double[,] weights = rational ? new double[numU, numV] : null;
            for (int i = 0; i < numU; i++)
            {
                for (int j = 0; j < numV; j++)
                {
                    points[i, j] = new IwVector3d(next(), next(), next());
                    if (rational)
                    {
                        weights[i, j] = next();
                    }
                }
            }
            // Knot count is control points plus degree plus one; for example, 4 points at degree 3
            // read 8 knots.
            double[] uKnots = new double[numU + uDegree + 1];
            for (int i = 0; i < uKnots.Length; i++)
            {
                uKnots[i] = next();
            }
            double[] vKnots = new double[numV + vDegree + 1];
            for (int i = 0; i < vKnots.Length; i++)
            {
                vKnots[i] = next();
            }
            return new IwNurbsSurface(uKnots, vKnots, uDegree, vDegree, points, weights);
        }

        /// <summary>
        /// Writes the surface in the layout BinaryRead reads. Stored (weighted) coordinates are
        /// written as they are, with their weights.
        /// </summary>
        internal void BinaryWrite(IwDatabaseIO dbIO)
        {
            bool ascii = dbIO.FileType == IwFileType.ASCIIFileType;
            StreamWriter writer = ascii ? dbIO.OutStreamPtr : null;
            // The rational flag comes from whether m_weights exists, which matches the reader's
            // test header[4] == 1.
            int[] header = { DegreeU, DegreeV, NumUCtrlPts, NumVCtrlPts, m_weights != null ? 1 : 0 };
            foreach (int value in header)
            {
                if (ascii)
                {
                    writer.WriteLine("{0}", value);
                }
                else
                {
                    dbIO.WriteInt(value);
                }
            }
            for (int i = 0; i < NumUCtrlPts; i++)
            {
                for (int j = 0; j < NumVCtrlPts; j++)
                {
                    IwVector3d point = m_controlPoints[i, j];
                    if (ascii)
                    {
                        // The "R" format writes doubles so they parse back to the same value. When
                        // the surface is non-rational, the fourth argument 1.0 is still passed,
                        // but the three-field format ignores it.
                        writer.WriteLine(m_weights != null ? "{0:R} {1:R} {2:R} {3:R}" : "{0:R} {1:R} {2:R}", point.x, point.y, point.z, m_weights != null ? m_weights[i, j] : 1.0);
                        continue;
                    }
                    dbIO.WriteDouble(point.x);
                    dbIO.WriteDouble(point.y);
                    dbIO.WriteDouble(point.z);
                    if (m_weights != null)
                    {
                        dbIO.WriteDouble(m_weights[i, j]);
                    }
                }
            }
            // U knots are written before V knots, the order BinaryRead expects.
            foreach (double[] knots in new[] { KnotVectorU, KnotVectorV })
            {
                foreach (double knot in knots)
                {
                    if (ascii)
                    {
                        writer.WriteLine("{0:R}", knot);
                    }
                    else
                    {
                        dbIO.WriteDouble(knot);
                    }
                }
            }
        }

        /// <summary>
        /// Text description of the surface: degrees, knot vectors and the control net. Mode 0
        /// gives only the sizes.
        /// </summary>
        internal string AsciiDump(int mode)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(" degree=({0}, {1}), #cp=({2}, {3}), rational={4}", DegreeU, DegreeV, NumUCtrlPts, NumVCtrlPts, m_weights != null);
            sb.AppendLine();
            // Mode 0 stops after the summary line; any other mode also appends the knots and the
            // full control net.
            if (mode == 0)
            {
                return sb.ToString();
            }
            sb.AppendLine(" u knots = " + string.Join(", ", KnotVectorU));
            sb.AppendLine(" v knots = " + string.Join(", ", KnotVectorV));
            for (int i = 0; i < NumUCtrlPts; i++)
            {
                for (int j = 0; j < NumVCtrlPts; j++)
                {
                    IwVector3d point = m_controlPoints[i, j];
                    // G5 in an 8-wide field is for reading only, since it rounds values and cannot
                    // be used to rebuild the surface.
                    sb.AppendFormat("  [{0},{1}] = {2,8:G5}, {3,8:G5}, {4,8:G5}", i, j, point.x, point.y, point.z);
                    if (m_weights != null)
                    {
                        sb.AppendFormat(", {0,8:G5}", m_weights[i, j]);
                    }
                    sb.AppendLine();
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Draws a numPoints by numPoints grid of surface points over the natural domain, with
        /// optional short lines along the normal and the U and V derivatives.
        /// </summary>
        internal void DrawPointGrid(int numPoints, bool drawNormals, bool drawDU, bool drawDV)
        {
            IwExtent2d domain = NaturalUVDomain;
            // Raising the count to at least 2 keeps the divisor count - 1 nonzero; numPoints 1 or
            // 0 gives a 2 by 2 grid at the domain corners.
            int count = Math.Max(numPoints, 2);
            // Line length is half the control net's diagonal divided by the grid count; for
            // example, a diagonal of 10 with count 5 gives lines of length 1.
            double size = GetControlPointExtent().DiagonalVector.Length() / (2.0 * count);
            for (int i = 0; i < count; i++)
            {
                for (int j = 0; j < count; j++)
                {
                    // The fractions run from 0 to 1 inclusive, so the domain edges are sampled.
                    IwVector2d uv = domain.Evaluate((double)i / (count - 1), (double)j / (count - 1));
                    EvaluatePointAndTangents(uv, true, true, out IwVector3d point, out IwVector3d du, out IwVector3d dv);
                    Gfx.DrawPoint(point);
                    if (drawNormals)
                    {
                        IwVector3d normal = IwVector3d.Cross(du, dv);
                        // A zero cross product, from a zero or parallel tangent, is skipped so
                        // Unitize never sees a zero vector.
                        if (normal.Length() > 0.0)
                        {
                            normal.Unitize();
                            Gfx.DrawLine(point, point + normal * size);
                        }
                    }
                    if (drawDU && du.Length() > 0.0)
                    {
                        // Each tangent is scaled to length size, whatever its own magnitude.
                        Gfx.DrawLine(point, point + du * (size / du.Length()));
                    }
                    if (drawDV && dv.Length() > 0.0)
                    {
                        Gfx.DrawLine(point, point + dv * (size / dv.Length()));
                    }
                }
            }
        }

        /// <summary>
        /// Draws the control net as lines between neighbouring control points in U and in V.
        /// </summary>
        internal void DrawControlPolygon()
        {
            for (int i = 0; i < NumUCtrlPts; i++)
            {
                for (int j = 0; j < NumVCtrlPts; j++)
                {
                    // Each edge is drawn once, from the lower index to its neighbour, and the
                    // bounds checks stop at the last row and column.
                    if (i + 1 < NumUCtrlPts)
                    {
                        Gfx.DrawLine(GetControlPoint(i, j), GetControlPoint(i + 1, j));
                    }
                    if (j + 1 < NumVCtrlPts)
                    {
                        Gfx.DrawLine(GetControlPoint(i, j), GetControlPoint(i, j + 1));
                    }
                }
            }
        }

        /// <summary>
        /// Draws every control point.
        /// </summary>
        internal void DrawControlPoints()
        {
            for (int i = 0; i < NumUCtrlPts; i++)
            {
                for (int j = 0; j < NumVCtrlPts; j++)
                {
                    Gfx.DrawPoint(GetControlPoint(i, j));
                }
            }
        }

        /// <summary>
        /// Unclamps the start or the end of the surface in one direction (the curve unclamping
        /// IwNurbsCurve.UnclampPoints applied to every row of the net). The shape is unchanged;
        /// the end knots take the periodic extension of the spans at the other end.
        /// </summary>
        internal IwStatus Unclamp(bool atStart, IwSrfParamType direction)
        {
            // The degree and knot vector are those of the chosen direction only.
            int p = Degree(direction);
            double[] knots = KnotVector(direction);
            IwVector4d[][] net = GetHomogeneousControlPoints();
            bool inU = direction == IwSrfParamType.UDirection;
            int count = inU ? NumUCtrlPts : NumVCtrlPts;
            int rows = inU ? NumVCtrlPts : NumUCtrlPts;
            // Degree 0 or fewer than 2p control points along the direction returns Error before
            // anything is modified.
            if (p < 1 || count < 2 * p)
            {
                return IwStatus.Error;
            }
            double[] U = null;
            // Pw is one buffer reused for every row; it is fully overwritten before each call.
            IwVector4d[] Pw = new IwVector4d[count];
            for (int r = 0; r < rows; r++)
            {
                // UnclampPoints changes U as well as Pw, so each row starts from a fresh copy of
                // the original knots. Every row has the same knots, so the U left by the last row
                // is the new knot vector.
                U = (double[])knots.Clone();
                for (int k = 0; k < count; k++)
                {
                    Pw[k] = inU ? net[k][r] : net[r][k];
                }
                IwNurbsCurve.UnclampPoints(atStart, U, p, Pw);
                for (int k = 0; k < count; k++)
                {
                    if (inU)
                    {
                        net[k][r] = Pw[k];
                    }
                    else
                    {
                        net[r][k] = Pw[k];
                    }
                }
            }
            // Passing m_weights != null keeps a rational surface rational and a polynomial one
            // polynomial.
            SetControlPointsFromHomogeneous(net, m_weights != null);
            if (inU)
            {
                KnotVectorU = U;
            }
            else
            {
                KnotVectorV = U;
            }
            return IwStatus.Success;
        }

        /// <summary>
        /// Finds the first direction (U, then V) in which the surface closes on itself with
        /// derivatives up to order degree - 1 matching across the seam, sampled at five places
        /// along it.
        /// </summary>
        internal IwStatus CheckPeriodic(out bool periodic, out IwSrfParamType direction)
        {
            periodic = false;
            direction = IwSrfParamType.UDirection;
            IwExtent2d domain = NaturalUVDomain;
            IwVector3d[][] low = CreateVectorMatrix();
            IwVector3d[][] high = CreateVectorMatrix();
            foreach (IwSrfParamType dir in new[] { IwSrfParamType.UDirection, IwSrfParamType.VDirection })
            {
                bool inU = dir == IwSrfParamType.UDirection;
                // Continuity is checked up to degree - 1, limited to 0..7; a cubic compares
                // position and the first two derivatives.
                int order = Math.Min(Math.Max(Degree(dir) - 1, 0), 7);
                bool matches = true;
                // Sampling stops at the first mismatch.
                for (int s = 0; s < 5 && matches; s++)
                {
                    // The five samples along the seam are at fractions 0, 0.25, 0.5, 0.75 and 1.
                    double t = s / 4.0;
                    IwVector2d start = inU ? domain.Evaluate(0.0, t) : domain.Evaluate(t, 0.0);
                    IwVector2d end = inU ? domain.Evaluate(1.0, t) : domain.Evaluate(t, 1.0);
                    EvaluateDerivatives(start, order, true, true, true, low);
                    EvaluateDerivatives(end, order, true, !inU, inU, high);
                    for (int k = 0; k <= order && matches; k++)
                    {
                        IwVector3d a = inU ? low[k][0] : low[0][k];
                        IwVector3d b = inU ? high[k][0] : high[0][k];
                        // The tolerance is relative for large vectors: 1e-6 times the larger of 1
                        // and |a|. For example, |a| = 1000 allows a difference of 1e-3.
                        matches = (a - b).Length() <= 1.0e-6 * Math.Max(1.0, a.Length());
                    }
                }
                if (matches)
                {
                    periodic = true;
                    direction = dir;
                    return IwStatus.Success;
                }
            }
            // Success is returned even when no direction closes. The answer is in periodic, with
            // direction left at U.
            return IwStatus.Success;
        }
    }
}
