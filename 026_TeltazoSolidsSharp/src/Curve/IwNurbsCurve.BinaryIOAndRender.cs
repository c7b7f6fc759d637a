/*
 * Reads and writes a NURBS curve as a header of four integers, one record per control point and
 * the knot list, in either ASCII or binary form. InsertKnots copies the control polygon, weights
 * and knots into arrays, and NurbsCurveKnotInsertion then extends the knots at one end through
 * NurbsCurveEvaluatePointAndDerivative and recomputes the control points at that end with
 * BSPKnotInsertAlg before the results are copied back. The counts of points and knots stay as they
 * were. The other methods build text summaries of the curve or draw it, its control polygon or its
 * knot points through Gfx.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Teltazo.SolidsSharp.Curve
{
    public partial class IwNurbsCurve
        : System.IDisposable
    {
        /// <summary>
        /// bEndpoint picks the end: true works on the start of the curve and false on its end; on a
        /// failed insertion the curve is left untouched.
        /// </summary>
        internal IwStatus InsertKnots(bool bEndpoint)

        {
            /* Declare variables that will be arguments to NurbsCurveKnotInsertion */
            Int32 nControlPoly = NumberControlPoints - 1;
            // Weight arrays are made only for a rational curve, and a null array tells the
            // insertion to change points alone.
            bool curveRational = IsRational();
            IwTArray<IwVector3d> controlPoly = new IwTArray<IwVector3d>();
            IwTArray<Double> controlWeights = null;
            controlPoly.SetSize(nControlPoly + 1);
            if (curveRational)
            {
                controlWeights = new IwTArray<Double>();
                controlWeights.SetSize(nControlPoly + 1);
            }
            /* Initialize these variables from the non-uniform rational B-spline polyline */
            for (Int32 i = 0; i < nControlPoly + 1; i++)
            {
                controlPoly[i] = m_controlPoints[i];
                if (curveRational)
                {
                    controlWeights[i] = m_weights[i];
                }
            }

            Int32 nControlKnots = NumberKnots;

            IwTArray<Double> uNurbKnots = new IwTArray<Double>();
            uNurbKnots.SetSize(nControlKnots);
            for (Int32 i = 0; i < nControlKnots; i++)
                uNurbKnots[i] = KnotVector[i];

            Int32 nBasisDegree = Degree;
            // The arrays are changed in place, and uNurbKnots comes back holding the extended knot
            // vector that is copied over KnotVector below.
            if (NurbsCurveKnotInsertion(bEndpoint, nBasisDegree, controlPoly, uNurbKnots, controlWeights, null) != IwStatus.Success)
                return IwStatus.Error;

            /* Replace the old knot vector with the new knot vector */
            for (Int32 i = 0; i < uNurbKnots.Size; i++)
                KnotVector[i] = uNurbKnots[i];
            /* Replace the old control points with the new control points */
            for (Int32 i = 0; i < controlPoly.Size; i++)
                m_controlPoints[i] = controlPoly[i];
            // The counts match the originals, since the insertion rewrites entries and does not
            // add any.
            if (curveRational)
            {
                for (Int32 i = 0; i < controlWeights.Size; i++)
                    m_weights[i] = controlWeights[i];
            }

            return IwStatus.Success;
        }

        /// <summary>
        /// Finds the first pair of neighbouring control points, in Euclidean form, that are closer
        /// than dTolerance; nIndex is the lower of the two indices, and it stays 0 when the method
        /// returns false.
        /// </summary>
        internal Boolean CanMergeLinearSegments(Double dTolerance, out Int32 nIndex)

        {

            nIndex = 0;
            for (Int32 i = 1; i < NumberControlPoints; i++)
            {
                IwVector3d start = GetEuclideanPoint(i - 1);
                IwVector3d end = GetEuclideanPoint(i);
                // Points (0,0,0), (0,0,0.001) and (1,0,0) with tolerance 0.01 stop here at i = 1,
                // giving nIndex 0.
                if (start.DistanceBetween(end) < dTolerance)
                {
                    nIndex = (i - 1);
                    return true;
                }
            }

            return false;
        }   /* IwBoolean IwNurbsCurve.CanMergeLinearSegments() */

        /// <summary>
        /// On a header that fails the checks pNurbsCurve stays null; otherwise the curve is built
        /// from whatever the loops read.
        /// </summary>
        internal static void BinaryRead(IwDatabaseIO pDatabaseIO, out IwNurbsCurve pNurbsCurve)

        {

            pNurbsCurve = null;

            IwFileType fileType = pDatabaseIO.FileType;
            Int32 nControlPoints, nDegree, bIsRational, Dim;
            if (fileType == IwFileType.ASCIIFileType)
            {
                StreamReader fileHandle;

                fileHandle = pDatabaseIO.InStreamPtr;

                // In ASCII form each header value is on its own line.
                nControlPoints = Int32.Parse( fileHandle.ReadLine() );
                nDegree = Int32.Parse(fileHandle.ReadLine());
                bIsRational = Int32.Parse(fileHandle.ReadLine());
                Dim = Int32.Parse(fileHandle.ReadLine());
            }
            else
            {
                pDatabaseIO.ReadInt4(out nControlPoints, out nDegree, out bIsRational, out Dim);
            }

            // The first value is the last control point index and not the count, as BinaryWrite
            // writes NumberControlPoints - 1; the 64-bit sum keeps the knot array size from
            // overflowing Int32.
            if (nControlPoints < 0 || nDegree < 0 || nDegree > nControlPoints ||
                (Int64)nControlPoints + nDegree + 2 > Int32.MaxValue)
            {
                IwAssert.Fails();
                return;
            }

            // This is the last knot index: 4 control points of degree 3 give a header of 3 and
            // nKnots = 7, so 8 knots are read.
            Int32 nKnots = nControlPoints + nDegree + 1;

            // Sized last index + 1, that is the real number of control points.
            IwVector3d[] controlPoints = new IwVector3d[nControlPoints+1];

            Double[] vdKnotVector = new Double[nKnots+1];

            Int32 version;
            // Only a flag of exactly 1 marks a rational curve, and only dimension 2 picks a
            // two-coordinate layout; any other value reads as three coordinates.
            if (bIsRational == 1)
            {
                if (Dim == 2)
                {
                    version = 3;
                }
                else
                {
                    version = 4;
                }
            }
            else
            {
                if (Dim == 2)
                {
                    version = 1;
                }
                else
                {
                    version = 2;
                }
            }


            IwVector3d pt = new IwVector3d();
            
            Double[] weights;
            weights = null;
            // A weight that fails to convert in ASCII form keeps this 1.0, or the previous weight
            // after the first point.
            Double temp = 1.0;
            switch (version)
            {
                case 1:
                    {
                        for (Int32 i = 0; i <= nControlPoints; i++)
                        {
                            if (fileType == IwFileType.ASCIIFileType)
							{ /* ASCII formatted file */	
								// A token that fails to convert goes to IwAssert.Fails, and the
								// loop goes on with the values already in pt.
								try
								{               		
									pt.x = System.Convert.ToDouble((pDatabaseIO.ReadNextTextToken()));
									pt.y = System.Convert.ToDouble((pDatabaseIO.ReadNextTextToken()));
								}
								catch
								{
									IwAssert.Fails();
								}
							}
							else
							{ /* Binary formatted file */
								pDatabaseIO.ReadDouble(out pt.x);
								pDatabaseIO.ReadDouble(out pt.y);
							}
                            // Planar records carry no z, so it is set to zero.
                            pt.z = 0.0;
                            controlPoints[i] = pt;
                        }
                        break;
                    }
                case 2:
                    {
                        for (Int32 i = 0; i <= nControlPoints; i++)
                        {
                            if (fileType == IwFileType.ASCIIFileType)
							{ /* ASCII formatted file */	
								try
								{	
									pt.x = System.Convert.ToDouble((pDatabaseIO.ReadNextTextToken()));
									pt.y = System.Convert.ToDouble((pDatabaseIO.ReadNextTextToken()));
									pt.z = System.Convert.ToDouble((pDatabaseIO.ReadNextTextToken()));
								}
								catch
								{
									IwAssert.Fails();
								}
							}
							else
							{ /* Binary formatted file */
								pDatabaseIO.ReadIwVector3d(out pt);
							}
                            controlPoints[i] = pt;
                        }
                        break;
                    }
                case 3:
                    {
                        // Rational records carry the weight after the coordinates, and it goes to
                        // a separate array.
                        weights = new Double[nControlPoints + 1];
                        for (Int32 i = 0; i <= nControlPoints; i++)
                        {
                            if (fileType == IwFileType.ASCIIFileType)
							{ /* ASCII formatted file */	
							
								try
								{	
									pt.x = System.Convert.ToDouble((pDatabaseIO.ReadNextTextToken()));
									pt.y = System.Convert.ToDouble((pDatabaseIO.ReadNextTextToken()));
									temp = System.Convert.ToDouble((pDatabaseIO.ReadNextTextToken()));
								}
								catch
								{
									IwAssert.Fails();
								}
							}
							else
							{ /* Binary formatted file */
								pDatabaseIO.ReadDouble(out pt.x);
								pDatabaseIO.ReadDouble(out pt.y);
								pDatabaseIO.ReadDouble(out temp);
							}
                            weights[i] = temp;
                            controlPoints[i] = pt;
                        }

                        break;
                    }
                case 4:
                    {
                        weights = new Double[nControlPoints + 1];
                        for (Int32 i = 0; i <= nControlPoints; i++)
                        {
                            if (fileType == IwFileType.ASCIIFileType)
							{ /* ASCII formatted file */	
								try
								{	
									pt.x = System.Convert.ToDouble((pDatabaseIO.ReadNextTextToken()));
									pt.y = System.Convert.ToDouble((pDatabaseIO.ReadNextTextToken()));
									pt.z = System.Convert.ToDouble((pDatabaseIO.ReadNextTextToken()));
									temp = System.Convert.ToDouble((pDatabaseIO.ReadNextTextToken()));
								}
								catch
								{
									IwAssert.Fails();
								}
							}
							else
							{ /* Binary formatted file */
								pDatabaseIO.ReadIwVector3d(out pt);
								pDatabaseIO.ReadDouble(out temp);
							}
                            weights[i] = temp;
                            controlPoints[i] = pt;
                        }
                        break;
                    }
                default:
                    {
                        IwAssert.Fails();
                        break;
                    }
            }

            // Knots follow all the point records, with nKnots + 1 values.
            for (Int32 i = 0; i <= nKnots; i++)
            {
                if (fileType == IwFileType.ASCIIFileType)
				{ /* ASCII formatted file */	
					vdKnotVector[i] = System.Convert.ToDouble(pDatabaseIO.ReadNextTextToken());
				}
				else
				{ /* Binary formatted file */
					pDatabaseIO.ReadDouble(out vdKnotVector[i]);
				}
			}

            // weights is null for the nonrational layouts, which gives a nonrational curve.
            pNurbsCurve = new IwNurbsCurve(nDegree, vdKnotVector, controlPoints, weights);
                        

        }   /* void IwNurbsCurve.BinaryRead() */

        /// <summary>
        /// Writes the same layout that BinaryRead reads: header, one record per control point, then
        /// the knots.
        /// </summary>
        internal void BinaryWrite(IwDatabaseIO pDatabaseIO)
        {
            IwVector3d[] vpControlPoints = this.m_controlPoints;
            Double[] vdKnotVector = this.KnotVector;
            // Both counts are written as last indices, which is what BinaryRead expects.
            Int32 nControlPoints = NumberControlPoints - 1;
            Int32 nDegree = Degree;
            Int32 nKnots = NumberKnots - 1;

            Int32 nRational = 0;
            if (IsRational())
            {
                nRational = 1;
            }

            // Every curve is written as three-dimensional, so each point record carries z and the
            // layout used is the second or the fourth.
            Int32 nDimension = 3;

            Int32 version;
            if (nRational == 0)
            {
                if (nDimension == 2)
                {
                    version = 1;
                }
                else
                {
                    version = 2;
                }
            }
            else
            {
                if (nDimension == 2)
                {
                    version = 3;
                }
                else
                {
                    version = 4;
                }
            }

            IwFileType fileType = pDatabaseIO.FileType;

                StreamWriter fileHandle = null;
			// In ASCII form each header value and each point record goes on its own line.
			if( fileType == IwFileType.ASCIIFileType )
			{ /* ASCII formatted file */	
				fileHandle = pDatabaseIO.OutStreamPtr;
				fileHandle.WriteLine("{0}", nControlPoints); 
				fileHandle.WriteLine( "{0}", nDegree); 
				fileHandle.WriteLine( "{0}", nRational); 
				fileHandle.WriteLine( "{0}", nDimension); 
			}
			else
			{ /* Binary formatted file */
				pDatabaseIO.WriteInt(nControlPoints);
				pDatabaseIO.WriteInt(nDegree);
				pDatabaseIO.WriteInt(nRational);
				pDatabaseIO.WriteInt(nDimension);
			}
            switch (version)
            {
                case 1:
                    {
                        for (Int32 i = 0; i <= nControlPoints; i++)
                        {
                            IwVector3d pt = vpControlPoints[i];
                            if (fileType == IwFileType.ASCIIFileType)
							{ /* ASCII formatted file */	
								fileHandle.WriteLine( "{0} {1}", pt.x, pt.y); 
							}
							else
							{ /* Binary formatted file */
								pDatabaseIO.WriteDouble(pt.x);
								pDatabaseIO.WriteDouble(pt.y);
							}

                        }
                        break;
                    }
                case 2:
                    {
                        for (Int32 i = 0; i <= nControlPoints; i++)
                        {
                            IwVector3d pt = vpControlPoints[i];
                            if (fileType == IwFileType.ASCIIFileType)
							{ /* ASCII formatted file */	
								fileHandle.WriteLine( "{0} {1} {2}", pt.x, pt.y, pt.z); 
							}
							else
							{ /* Binary formatted file */
								pDatabaseIO.WriteDouble(pt.x);
								pDatabaseIO.WriteDouble(pt.y);
								pDatabaseIO.WriteDouble(pt.z);
							}
                        }
                        break;
                    }
                case 3:
                    {
                        for (Int32 i = 0; i <= nControlPoints; i++)
                        {
                            IwVector3d pt = vpControlPoints[i];
                            if (fileType == IwFileType.ASCIIFileType)
							{ /* ASCII formatted file */	
								fileHandle.WriteLine( "{0} {1} {2}", pt.x, pt.y, m_weights[i]); 
							}
							else
							{ /* Binary formatted file */
								pDatabaseIO.WriteDouble(pt.x);
								pDatabaseIO.WriteDouble(pt.y);
								pDatabaseIO.WriteDouble(m_weights[i]);
							}

                        }
                        break;
                    }
                case 4:
                    {
                        for (Int32 i = 0; i <= nControlPoints; i++)
                        {
                            IwVector3d pt = vpControlPoints[i];
                            if (fileType == IwFileType.ASCIIFileType)
							{ /* ASCII formatted file */	
								fileHandle.WriteLine( "{0} {1} {2} {3}",pt.x, pt.y, pt.z, m_weights[i]);
							}
							else
							{ /* Binary formatted file */
								pDatabaseIO.WriteDouble(pt.x);
								pDatabaseIO.WriteDouble(pt.y);
								pDatabaseIO.WriteDouble(pt.z);
								pDatabaseIO.WriteDouble(m_weights[i]);
							}
                        }
                        break;
                    }
                default:
                    {
                        IwAssert.Fails();
                        break;
                    }
            }

            // All NumberKnots knots are written, matching the nKnots + 1 that BinaryRead reads.
            for (Int32 i = 0; i <= nKnots; i++)
            {
                if (fileType == IwFileType.ASCIIFileType)
				{ /* ASCII formatted file */	
					fileHandle.WriteLine( "{0}", vdKnotVector[i]); 
				}
				else
				{ /* Binary formatted file */
					pDatabaseIO.WriteDouble(vdKnotVector[i]);
				}
            }

        }   /* void IwNurbsCurve.BinaryWrite() */

        /// <summary>
        /// Gives degree and counts, plus the first and last knot and control point when there are
        /// more than one of each; otherwise a single space.
        /// </summary>
        public override String ToString()
        {
        StringBuilder sb = new StringBuilder();
        StringBuilder sb2 = sb.AppendFormat("degree={0}, #knots={1}, #cp={2}", m_basis.Degree, NumberKnots, NumberControlPoints);
            if (NumberKnots > 1 && NumberControlPoints > 1)
            {
                StringBuilder sb3 = sb.AppendFormat("\n   param range: [{0}, {1}], cp range: [{2}, {3}]",
                                KnotVector[0],
                                KnotVector[NumberKnots - 1],
                                m_controlPoints[0],
                                m_controlPoints[NumberControlPoints - 1]);
            }
            else
            {
                StringBuilder sb4 = sb.Append(" ");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Lists degree and counts, then the knots through the basis, then one line per control
        /// point with each value formatted G5 in a width of 8.
        /// </summary>
        internal string AsciiDump(Int32 nIndent)
        {
            StringBuilder sb = new StringBuilder();

            StringBuilder sb2 = sb.AppendFormat("degree={0}, #knots={1}, #cp={2}", m_basis.Degree,NumberKnots, NumberControlPoints);
                StringBuilder sb3 = sb.AppendLine();

            StringBuilder sb4 = sb.AppendFormat("     knots ={0}", "");
                StringBuilder sb5 = sb.AppendLine();
            m_basis.OutputKnot(sb);
            StringBuilder sb6 = sb.AppendFormat("     array ={0}", "");
                StringBuilder sb7 = sb.AppendLine();

            for (Int32 i = 0; i < NumberControlPoints; i++)
            {
                StringBuilder sb8 = sb.AppendFormat("      [{0}]:= {1,8:G5}, {2,8:G5}, ", 
                    i, m_controlPoints[i].x, m_controlPoints[i].y);

                StringBuilder sb9 = sb.AppendFormat("{0,8:G5}", m_controlPoints[i].z);

                    // The weight column is added only when the curve has weights.
                    if (Weights != null)
                    {
                    StringBuilder sb10 = sb.AppendFormat("{0,8:G5}", Weights[i]);
                    }
                StringBuilder sb11 = sb.AppendLine();
            }
            return (sb.ToString());
        }

        /// <summary>
        /// Draws the control polygon: a line and a start point for each leg, then the last control
        /// point after the loop.
        /// </summary>
        internal void StringOutput()
        {
            for (Int32 i = 1; i < NumberControlPoints; i++)
            {
                IwVector3d pointOne = GetEuclideanPoint(i-1);
                IwVector3d pointTwo = GetEuclideanPoint(i);
                IwVector3d start = new IwVector3d(pointOne.x, pointOne.y, pointOne.z);
                IwVector3d end = new IwVector3d(pointTwo.x, pointTwo.y, pointTwo.z);
                Gfx.DrawLine(start, end);
                Gfx.DrawPoint(start);
            }
            IwVector3d lastpoint = GetEuclideanPoint(NumberControlPoints-1);
            lastpoint.Draw();
        }

        /// <summary>
        /// Draws the curve, then a point at each parameter that GetKnots returns, colored by its
        /// relation code.
        /// </summary>
        internal void RenderSegments()
        {
            RenderWithNoHiddenDetails();
            IwTArray<Double> pnLength = new IwTArray<Double>();
            IwTArray<Int32> nRelation = new IwTArray<Int32>();
            GetKnots(pnLength, nRelation);
            for (Int32 i = 0; i < pnLength.Size; i++)
            {
                IwVector3d point;
                EvaluatePoint(pnLength[i], out point);
                // Codes other than 1 to 4 leave the current color in place.
                switch (nRelation[i])
                {
                    case 1:
                        {
                            Gfx.Green();
                            break;
                        }
                    case 2:
                        {
                            Gfx.Blue();
                            break;
                        }
                    case 3:
                        {
                            Gfx.Cyan();
                            break;
                        }
                    case 4:
                        {
                            Gfx.Red();
                            break;
                        }
                }
                point.Draw();
            }
        }   /* void IwNurbsCurve.RenderSegments() */

        /// <summary>
        /// The step is the diagonal of the control point box divided by 10000, so a diagonal of 50
        /// gives 0.005.
        /// </summary>
        internal void RenderWithNoHiddenDetails()
        {
            IwExtent3d rBox = GetControlPointExtent();
            Double dCurveStep = rBox.DiagonalVector.Length() / 10000.0;
			IwTArray<IwVector3d> aPoints = new IwTArray<IwVector3d>();
			GetRefinePnts(dCurveStep, 1.0, null, aPoints);
			Gfx.DrawPolyLine(aPoints);
		}   /* void IwNurbsCurve.RenderWithNoHiddenDetails() */

        /// <summary>
        /// Like RenderWithNoHiddenDetails, but first centers the high precision view on the sphere
        /// around the control point box.
        /// </summary>
        internal void Render()
        {
            IwExtent3d bounds = GetControlPointExtent();
            bounds.ComputeSphereBound(out IwVector3d center, out double radius);
            Gfx.HighPrecisionCenter(true, center, radius);
            Double dStepSize = bounds.DiagonalVector.Length()/10000.0;
        
            IwTArray<IwVector3d> aPoints = new IwTArray<IwVector3d>();
		    GetRefinePnts(dStepSize, 1.0, null, aPoints);
            Gfx.DrawPolyLine(aPoints);
        }   /* void IwNurbsCurve.Render() */

        /// <summary>
        /// Recomputes the control points at one end after NurbsCurveEvaluatePointAndDerivative has
        /// extended the knots there; nControlDegree is the last control point index, and for degree
        /// 1 or less the loops do not run, so nothing changes.
        /// </summary>
        private static IwStatus BSPKnotInsertAlg(bool bFromLeft, IwTArray<IwVector3d> aControlPoly, IwTArray<Double> aKnots, Int32 nBasisDegree, Int32 nControlDegree, IwTArray<Double> aWeights = null)
        {
            Boolean bUseWeights = false;
            // Weights are changed only when the array has one entry per control point.
            if (aWeights != null && aWeights.Size == aControlPoly.Size)
            {
                bUseWeights = true;
            }

            if (bFromLeft)
            {
                for (Int32 nStep = 0; nStep <= nBasisDegree - 2; nStep++)
                {
                    Int32 nKnotIndex = nBasisDegree - 1;
                    for (Int32 nPoint = nStep; nPoint >= 0; nPoint--)
                    {
                        // With extended knots [-2,-1,0,1,2,2,2] and degree 2, the single pass has
                        // knot index 1 and alpha = (0 - (-1)) / (1 - (-1)) = 0.5.
                        Double alpha = (aKnots[nBasisDegree] - aKnots[nKnotIndex]) / (aKnots[nBasisDegree + nPoint + 1] - aKnots[nKnotIndex]);
                        // Solves Q = (1 - alpha) P + alpha Pnext for P; with alpha 0.5, P0 = (0,0)
                        // and P1 = (1,0) the new P0 is 2 P0 - P1 = (-1,0), on the first leg
                        // carried on past its start.
                        aControlPoly[nPoint] = (aControlPoly[nPoint] - alpha * aControlPoly[nPoint + 1]) / (1.0 - alpha);
                        if (bUseWeights)
                        {
                            aWeights[nPoint] = (aWeights[nPoint] - alpha * aWeights[nPoint + 1]) / (1.0 - alpha);
                        }
                        nKnotIndex--;
                    }
                }
            }
            else
            {
                // Same passes from the last point backward, using the knot vector that was
                // extended to the right.
                for (Int32 nStep = 0; nStep <= nBasisDegree - 2; nStep++)
                {
                    for (Int32 nOffset = nStep; nOffset >= 0; nOffset--)
                    {
                        Int32 nPoint = nControlDegree - nOffset;
                        // With knots [0,0,0,1,2,3,4], degree 2 and last index 3, alpha = (2 - 1) /
                        // (3 - 1) = 0.5.
                        Double alpha = (aKnots[nControlDegree + 1] - aKnots[nPoint]) / (aKnots[nPoint + nStep + 2] - aKnots[nPoint]);
                        // Solves Q = alpha P + (1 - alpha) Pprev for P, so with alpha 0.5 the new
                        // P3 is 2 P3 - P2.
                        aControlPoly[nPoint] = (aControlPoly[nPoint] - (1.0 - alpha) * aControlPoly[nPoint - 1]) / alpha;
                        if (bUseWeights)
                        {
                            aWeights[nPoint] = (aWeights[nPoint] - (1.0 - alpha) * aWeights[nPoint - 1]) / alpha;
                        }
                    }
                }
            }

            return IwStatus.Success;
        }   /* IwStatus BSPKnotInsertAlg() */

        /// <summary>
        /// Builds a knot vector rather than points: puWeights is cleared and receives a copy of
        /// uNewKnots whose first or last nBasisDegree entries have been rewritten.
        /// </summary>
        internal static IwStatus NurbsCurveEvaluatePointAndDerivative(bool bFromLeft, IwTArray<Double> uNewKnots, Int32 nBasisDegree, Int32 nControlDegree, IwTArray<Double> puWeights, IwTArray<IwVector3d> aControlPoly, IwVector3d? extent = null)
        {
			puWeights.ReSet();
			
			IwTArray<Double> normalizedKnots = new IwTArray<Double>();
			Int32 count = normalizedKnots.Append(uNewKnots);
			Int32 nKnotDegree = nBasisDegree;
			Int32 nControlPolyIndex = nControlDegree;
			// Without an extent point the end knots take on the spacing of the interior knots from
			// the other end.
			if(!extent.HasValue)
			{
				if(bFromLeft)
				{
					// For degree 2, last index 3 and knots [0,0,0,1,2,2,2], the entries become -1
					// and then -2, giving [-2,-1,0,1,2,2,2].
					for(Int32 i = 0; i <= nKnotDegree-1; i++)
						normalizedKnots[nKnotDegree-i-1] = normalizedKnots[nKnotDegree-i] - (normalizedKnots[nControlPolyIndex-i+1] - normalizedKnots[nControlPolyIndex-i]);
				}
				else
				{
					// For the same input on the right this gives [0,0,0,1,2,3,4].
					for(Int32 i = 0; i <= nKnotDegree-1; i++)
						normalizedKnots[nControlPolyIndex+i+2] = normalizedKnots[nControlPolyIndex+i+1] + (normalizedKnots[nKnotDegree+i+1] - normalizedKnots[nKnotDegree+i]);
				}
			}
			else if(aControlPoly != null)
			{
				// With an extent point but no control polygon, the knots are copied unchanged.
				IwTArray<IwVector3d> aPoints = new IwTArray<IwVector3d>();
				Int32 count2 = aPoints.Append(aControlPoly);
				Double averageExtent = 0.0;
				Double dlDistance = 0.0;
				Double dlPolyLength = 0.0;

				// Length of the control polygon, summed over all its legs.
				for(Int32 i = 0; i < nControlPolyIndex; i++)
				{
					IwVector3d start = aPoints[i];
					IwVector3d end = aPoints[i + 1];
					dlPolyLength += start.DistanceBetween(end);
				}

				IwVector3d extentPoint = extent.Value;
				if(bFromLeft)
				{
					dlDistance = extentPoint.DistanceBetween(aPoints.FirstElement);
				}
				else
				{
					dlDistance = extentPoint.DistanceBetween(aPoints.LastElement);
				}
				
				// The end knots are moved by the extent point's distance from the first or last
				// control point, taken as a share of the polygon length.
				averageExtent = dlDistance / dlPolyLength;
				if(bFromLeft)
				{
					// The first knot is read before the loop because the loop's last pass
					// overwrites index 0.
					Double dlElementMax = normalizedKnots.FirstElement;
					for(Int32 i = 0; i <= nKnotDegree-1; i++)
						normalizedKnots[nKnotDegree-i-1] = dlElementMax - averageExtent;
				}
				else
				{
					Double dlElementMax = normalizedKnots.LastElement;
					for(Int32 i = 0; i <= nKnotDegree-1; i++)
						normalizedKnots[nControlPolyIndex+i+2] = dlElementMax + averageExtent;
				}
			}
			
			// Every path ends here, so the result always holds as many knots as uNewKnots.
			Int32 capacity = puWeights.Append(normalizedKnots);

			return IwStatus.Success;
        }   /* IwStatus NurbsCurveEvaluatePointAndDerivative() */

        /// <summary>
        /// Extends the knots at one end and recomputes the control points there, both in place;
        /// uNewKnots is replaced at the end by the knot vector that was used.
        /// </summary>
        internal static IwStatus NurbsCurveKnotInsertion( bool bFromLeft, Int32 nBasisDegree, IwTArray<IwVector3d> aControlPoly, IwTArray<Double> uNewKnots,
                                                         IwTArray<Double> pWeights, IwTArray<Double> aPresetKnots = null)
        {
			Boolean bPresenceofpWeights = false;
			// An empty weight array is treated like a missing one.
			if(pWeights != null && pWeights.Size > 0)
			{
					bPresenceofpWeights = true;
			}
			
			Int32 nControlDegree = aControlPoly.Size - 1;
			IwTArray<Double> normalizedKnots = new IwTArray<Double>();
			// Preset knots skip the extension and are used as they are.
			if(null == aPresetKnots)
			{
				if(NurbsCurveEvaluatePointAndDerivative(bFromLeft, uNewKnots, nBasisDegree, nControlDegree, 
					normalizedKnots, null, null) != IwStatus.Success)
				{
					return IwStatus.Error; 
				}
			}
			else
			{
				Int32 count = normalizedKnots.Append(aPresetKnots);
			}
			
			if (bPresenceofpWeights == true)
			{
				if(BSPKnotInsertAlg(bFromLeft, aControlPoly, normalizedKnots, nBasisDegree, nControlDegree, pWeights) != IwStatus.Success)
				{
					return IwStatus.Error;
				}
			}
			else
			{
				if(BSPKnotInsertAlg(bFromLeft, aControlPoly, normalizedKnots, nBasisDegree, nControlDegree, null) != IwStatus.Success)
				{
					return IwStatus.Error;
				}
			}

			// The caller's knot array is replaced only after the control points have been
			// recomputed.
			uNewKnots.ReSet();
			Int32 increment = uNewKnots.Append(normalizedKnots);

			return IwStatus.Success;
        }   /* IwStatus NurbsCurveKnotInsertion() */

        /// <summary>
        /// Callbacks for a scalar value at a parameter, with and without its first derivative.
        /// </summary>
        internal delegate void ValueAndDerivativeFunction(Double param, out Double point, out Double ptder);

        internal delegate void ValueFunction(Double param, out Double point);
    }

    /// <summary>
    /// Pairs a curve with a knot array; only the constructor is shown, and it stores both
    /// references.
    /// </summary>
    internal sealed class IwNurbsCurveKnots
    {
        private IwNurbsCurve m_curve;
        private IwTArray<System.Double> m_knots;
        internal IwNurbsCurveKnots(IwNurbsCurve crNurbsCurve, IwTArray<System.Double> aKnots) { m_curve = crNurbsCurve; m_knots = aKnots; }
    }
}
