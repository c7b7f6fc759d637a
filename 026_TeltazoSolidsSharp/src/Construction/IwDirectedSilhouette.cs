using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;

namespace Teltazo.SolidsSharp.Construction
{
    public class IwDirectedSilhouette : IDisposable
    {
        public double m_d3DTolerance;

        public IwVector3d m_vPlaneNormal;

        public IwVector3d m_vViewingDirection;

        public IwVector3d m_vLeftRightVector;

        private IwTArray<IwDSSpan> m_pAllSpans = new IwTArray<IwDSSpan>();

        public IwTArray<IwDSSpan> m_pStartSpans = new IwTArray<IwDSSpan>();

        public IwTArray<IwDSSpan> m_pEndSpans = new IwTArray<IwDSSpan>();

        public IwTArray<IwDSSpan> m_pFrontSpans = new IwTArray<IwDSSpan>();

        public IwDirectedSilhouette(IwVector3d crPlaneNormal, IwVector3d crViewingDirection)
        {
            // The viewing direction must lie in the plane, and both vectors must be nonzero
            // (length above 1e-12).
            IwAssert.IsTrue(Math.Abs(crPlaneNormal.Dot(crViewingDirection)) < 1E-12);
            IwAssert.IsTrue(crPlaneNormal.LengthSquared() > 1E-24);
            IwAssert.IsTrue(crViewingDirection.LengthSquared() > 1E-24);
            this.m_vPlaneNormal = crPlaneNormal;
            this.m_vViewingDirection = crViewingDirection;
            this.m_vPlaneNormal.Unitize();
            this.m_vViewingDirection.Unitize();
            // Spans are ordered along this axis. It is unitized here, so the lengths of the inputs
            // do not affect it.
            this.m_vLeftRightVector = this.m_vViewingDirection * this.m_vPlaneNormal;
            this.m_vLeftRightVector.Unitize();
            this.m_pStartSpans = new IwTArray<IwDSSpan>();
            this.m_pEndSpans = new IwTArray<IwDSSpan>();
            this.m_pFrontSpans = new IwTArray<IwDSSpan>();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.m_pStartSpans != null)
                {
                    this.m_pStartSpans.Dispose();
                }
                if (this.m_pEndSpans != null)
                {
                    this.m_pEndSpans.Dispose();
                }
                if (this.m_pFrontSpans != null)
                {
                    this.m_pFrontSpans.Dispose();
                }
            }
        }

        /// <summary>
        /// Keeps values ascending. Because of the strict &lt;, an equal value goes after existing
        /// equals, so duplicates are kept; [0, 2] with 2 inserted gives [0, 2, 2]. An empty list
        /// takes the value at index 0.
        /// </summary>
        private void InsertSortedValue(IwTArray<double> values, double value)
        {
            int num = values.Size;
            int num2 = 0;
            while (num2 < values.Size)
            {
                if (value < values[num2])
                {
                    num = num2;
                    break;
                }
                num2++;
            }
            values.InsertAt(num, value, 1);
        }

        /// <summary>
        /// Each curve's break list holds its two ends, the points where it is perpendicular to the
        /// left-right vector, and its crossings with every later curve. Consecutive breaks bound
        /// the spans.
        /// </summary>
        public void CreateSpans(IwTArray<IwBSplineCurve> crCurves)
        {
            int num = crCurves.Size;
            IwSolutionArray iwSolutionArray = new IwSolutionArray(10);
            IwBSplineCurve iwBSplineCurve = null;
            IwBSplineCurve iwBSplineCurve2 = null;
            IwTArray<double>[] array = new IwTArray<double>[num];
            for (int i = 0; i < num; i++)
            {
                array[i] = new IwTArray<double>();
            }
            for (int i = 0; i < num; i++)
            {
                iwBSplineCurve = crCurves[i];
                IwExtent1d naturalInterval = iwBSplineCurve.NaturalInterval;
                this.InsertSortedValue(array[i], naturalInterval.Min);
                this.InsertSortedValue(array[i], naturalInterval.Max);
                iwBSplineCurve.GlobalPropertyAnalysis(naturalInterval, IwCurvePropertyType.PerpendicularToVector, 0.0, this.m_vLeftRightVector, this.m_d3DTolerance, iwSolutionArray);
                for (int j = 0; j < iwSolutionArray.Size; j++)
                {
                    IwSolution iwSolution = iwSolutionArray[j];
                    this.InsertSortedValue(array[i], iwSolution.m_vStart[0]);
                }
                // Each pair is solved once, with k > i. m_vStart[0] is the parameter on curve i
                // and m_vStart[1] is the parameter on curve k, so both lists receive the crossing.
                for (int k = i + 1; k < num; k++)
                {
                    iwBSplineCurve2 = crCurves[k];
                    IwVector3d[] originPoints = new IwVector3d[]
                    {
                        this.m_vPlaneNormal
                    };
                    iwBSplineCurve.GlobalCurveSolve(naturalInterval, iwBSplineCurve2, iwBSplineCurve2.NaturalInterval, IwSolverOperationType.ProjectedIntersect, 1E-05, null, originPoints, IwSolutionRequestedType.All, iwSolutionArray);
                    for (int l = 0; l < iwSolutionArray.Size; l++)
                    {
                        IwSolution iwSolution2 = iwSolutionArray[l];
                        this.InsertSortedValue(array[i], iwSolution2.m_vStart[0]);
                        this.InsertSortedValue(array[k], iwSolution2.m_vStart[1]);
                    }
                }
            }
            this.m_pStartSpans.SetDataSize(2 * num);
            this.m_pEndSpans.SetDataSize(2 * num);
            IwExtent1d iwExtent1d = default(IwExtent1d);
            for (int m = 0; m < num; m++)
            {
                iwBSplineCurve = crCurves[m];
                for (int n = 1; n < array[m].Size; n++)
                {
                    iwExtent1d.SetMinMax(array[m].GetAt(n - 1), array[m].GetAt(n));
                    // Intervals shorter than 1e-6 in parameter are skipped. These include repeated
                    // breaks, such as a crossing that falls on a turning point.
                    if (!(iwExtent1d.Max - iwExtent1d.Min < 1E-06))
                    {
                        IwDSSpan iwDSSpan = new IwDSSpan();
                        iwDSSpan.Init(this, iwBSplineCurve, iwExtent1d);
                        this.InsertSpanIntoList(iwDSSpan, false, this.m_pStartSpans);
                        this.InsertSpanIntoList(iwDSSpan, true, this.m_pEndSpans);
                        this.m_pAllSpans.Add(iwDSSpan);
                    }
                }
            }
        }

        /// <summary>
        /// Sorts by the left or right end in left-right order. A span tying with existing ones goes
        /// after them, so insertion order is kept among equals.
        /// </summary>
        public void InsertSpanIntoList(IwDSSpan pSpan, bool bDoingRightEnd, IwTArray<IwDSSpan> rSortedSpans)
        {
            double lRParameter = pSpan.GetLRParameter(bDoingRightEnd);
            int num = rSortedSpans.Size;
            for (int i = 0; i < rSortedSpans.Size; i++)
            {
                double lRParameter2 = rSortedSpans[i].GetLRParameter(bDoingRightEnd);
                if (lRParameter < lRParameter2)
                {
                    num = i;
                    break;
                }
            }
            rSortedSpans.InsertAt(num, pSpan, 1);
        }

        public void FindVisibleSegments(IwTArray<IwBSplineCurve> crCurves, double d3DTolerance)
        {
            // This must be set before CreateSpans, which passes it to the property analysis.
            this.m_d3DTolerance = d3DTolerance;
            this.CreateSpans(crCurves);
            this.FindFrontmostSpans();
        }

        public void ExtractVisibleSegments(IwTArray<IwBSplineCurve> rVisibleSegments)
        {
            for (int i = 0; i < this.m_pFrontSpans.Size; i++)
            {
                IwDSSpan iwDSSpan = this.m_pFrontSpans[i];
                IwAssert.NotNull(iwDSSpan);
                IwBSplineCurve iwBSplineCurve = new IwBSplineCurve(iwDSSpan.m_pCurve);
                IwAssert.NotNull(iwBSplineCurve);
                // The cutoff scales with the interval's magnitude. For [100, 101] it is 1e-12 *
                // 202 = 2.02e-10.
                double num = 1E-12 * (1.0 + Math.Abs(iwDSSpan.m_sInterval.Min) + Math.Abs(iwDSSpan.m_sInterval.Max));
                if (!(iwDSSpan.m_sInterval.Length < num))
                {
                    iwBSplineCurve.Trim(ref iwDSSpan.m_sInterval);
                    rVisibleSegments.Add(iwBSplineCurve);
                }
            }
        }

        /// <summary>
        /// Sweeps left to right over span ends. iwTArray holds the spans that cover the current
        /// position, iwDSSpan is the current frontmost span and num is where it became frontmost.
        /// When a start and an end fall within tolerance of each other, the starts are added before
        /// the ends are removed. A span whose two ends coincide is then present when its end is
        /// removed, so the assert does not fire.
        /// </summary>
        public void FindFrontmostSpans()
        {
            IwTArray<IwDSSpan> iwTArray = new IwTArray<IwDSSpan>();
            IwDSSpan iwDSSpan = null;
            double num = -1.7976931348623158E+307;
            double num2 = -1.7976931348623158E+307;
            IwTArray<IwDSSpan> iwTArray2 = new IwTArray<IwDSSpan>();
            IwTArray<IwDSSpan> iwTArray3 = new IwTArray<IwDSSpan>();
            while (this.m_pStartSpans.Size != 0 || this.m_pEndSpans.Size != 0)
            {
                double num3 = 1.7976931348623158E+307;
                double num4 = 1.7976931348623158E+307;
                this.GetNextStartSpans(iwTArray2, num3);
                this.GetNextEndSpans(iwTArray3, num4);
                if (iwTArray2.Size != 0)
                {
                    num3 = iwTArray2[0].GetLRParameter(false);
                }
                if (iwTArray3.Size != 0)
                {
                    num4 = iwTArray3[0].GetLRParameter(true);
                }
                if (Math.Abs(num3 - num4) < this.m_d3DTolerance || num3 < num4)
                {
                    num2 = num3;
                    this.m_pStartSpans.RemoveAt(0, iwTArray2.Size);
                    iwTArray.Append(iwTArray2);
                }
                if (Math.Abs(num3 - num4) < this.m_d3DTolerance || num4 < num3)
                {
                    num2 = num4;
                    this.m_pEndSpans.RemoveAt(0, iwTArray3.Size);
                    for (int i = 0; i < iwTArray3.Size; i++)
                    {
                        int elementIndex;
                        if (iwTArray.FindElement(iwTArray3[i], out elementIndex))
                        {
                            iwTArray.RemoveAt(elementIndex, 1);
                        }
                        else
                        {
                            IwAssert.Fails();
                        }
                    }
                }
                IwDSSpan iwDSSpan2 = null;
                double num5 = 1.7976931348623158E+307;
                // Spans are sampled just past the event, 10 tolerances to the right, because spans
                // that meet at a crossing tie exactly at the event. For example, with the event at
                // 2.0 and tolerance 0.001 the sample is taken at 2.01.
                double num6 = num2 + this.m_d3DTolerance * 10.0;
                for (int i = 0; i < iwTArray.Size; i++)
                {
                    IwDSSpan iwDSSpan3 = iwTArray[i];
                    double num7;
                    iwDSSpan3.LeftRightToCurveParameter(num6, out num7);
                    IwVector2d iwVector2d = default(IwVector2d);
                    iwDSSpan3.EvaluateProjection(num7, iwVector2d);
                    // The smallest projected y counts as frontmost. Ties keep the span found
                    // first.
                    if (iwVector2d.y < num5)
                    {
                        num5 = iwVector2d.y;
                        iwDSSpan2 = iwDSSpan3;
                    }
                }
                // When the frontmost span changes, the previous one is emitted over [num, num2]
                // and the new one starts at num2.
                if (iwDSSpan == null || iwDSSpan2 != iwDSSpan)
                {
                    if (iwDSSpan != null)
                    {
                        this.FlushFrontSpan(iwDSSpan, num, num2);
                        iwDSSpan = iwDSSpan2;
                        num = num2;
                    }
                    else
                    {
                        iwDSSpan = iwDSSpan2;
                        num = num2;
                    }
                }
            }
        }

        /// <summary>
        /// Collects every leading span whose left end is within tolerance of the first one. The
        /// list is sorted, so the scan stops at the first span beyond that.
        /// </summary>
        public void GetNextStartSpans(IwTArray<IwDSSpan> rNextStartSpans, double rdSpanStartValue)
        {
            rNextStartSpans.ReSet();
            if (this.m_pStartSpans.Size == 0)
            {
                return;
            }
            IwDSSpan iwDSSpan = this.m_pStartSpans[0];
            rNextStartSpans.Add(iwDSSpan);
            rdSpanStartValue = iwDSSpan.GetLRParameter(false);
            for (int i = 1; i < this.m_pStartSpans.Size; i++)
            {
                IwDSSpan iwDSSpan2 = this.m_pStartSpans[i];
                if (Math.Abs(iwDSSpan2.GetLRParameter(false) - rdSpanStartValue) > this.m_d3DTolerance)
                {
                    return;
                }
                rNextStartSpans.Add(iwDSSpan2);
            }
        }

        /// <summary>
        /// Same as GetNextStartSpans, but for right ends in m_pEndSpans.
        /// </summary>
        public void GetNextEndSpans(IwTArray<IwDSSpan> rNextEndSpans, double rdSpanEndValue)
        {
            rNextEndSpans.ReSet();
            if (this.m_pEndSpans.Size == 0)
            {
                return;
            }
            IwDSSpan iwDSSpan = this.m_pEndSpans[0];
            rNextEndSpans.Add(iwDSSpan);
            rdSpanEndValue = iwDSSpan.GetLRParameter(true);
            for (int i = 1; i < this.m_pEndSpans.Size; i++)
            {
                IwDSSpan iwDSSpan2 = this.m_pEndSpans[i];
                if (Math.Abs(iwDSSpan2.GetLRParameter(true) - rdSpanEndValue) > this.m_d3DTolerance)
                {
                    return;
                }
                rNextEndSpans.Add(iwDSSpan2);
            }
        }

        /// <summary>
        /// The extent is built from both parameters, so it is valid whichever way the curve runs
        /// relative to left-right.
        /// </summary>
        public void FlushFrontSpan(IwDSSpan pSpanToFlush, double dStartLRParam, double dEndLRParam)
        {
            double curveParam;
            pSpanToFlush.LeftRightToCurveParameter(dStartLRParam, out curveParam);
            double curveParam2;
            pSpanToFlush.LeftRightToCurveParameter(dEndLRParam, out curveParam2);
            IwExtent1d iwExtent1d = new IwExtent1d(curveParam);
            iwExtent1d.AddValue(curveParam2);
            IwDSSpan iwDSSpan = new IwDSSpan();
            iwDSSpan.Init(this, pSpanToFlush.m_pCurve, iwExtent1d);
            this.m_pFrontSpans.Add(iwDSSpan);
        }
    }
}
