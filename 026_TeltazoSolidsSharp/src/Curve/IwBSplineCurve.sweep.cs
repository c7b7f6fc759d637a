using System;

using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Curve {
    public partial class IwBSplineCurve : IwCurve {
        /// <summary>Copies the curve to a new IwBSplineCurve (its own NURBS data, same form).</summary>
        public override void Copy(out IwCurve rpNewCurve) {
            rpNewCurve = new IwBSplineCurve(this);
        }

        /// <summary>
        /// Makes curve ends that lie within dTolerance of each other (ends of different curves,
        /// or the two ends of one curve) meet exactly, at the mean of the close ends, by moving
        /// the end control points.
        /// </summary>
        public static void ClampCurveEnds(IwTArray<IwBSplineCurve> crCurves, double dTolerance) {
            int n = crCurves.Size;
            IwVector3d[] avEnds = new IwVector3d[2 * n];
            for (int i = 0; i < n; i++) {
                crCurves[i].GetEnds(out avEnds[2 * i], out avEnds[2 * i + 1]);
            }
            for (int e = 0; e < 2 * n; e++) {
                IwVector3d vSum = avEnds[e];
                int lCount = 1;
                for (int f = 0; f < 2 * n; f++) {
                    if (f != e && avEnds[f].DistanceBetween(avEnds[e]) <= dTolerance) {
                        vSum = vSum + avEnds[f];
                        lCount++;
                    }
                }
                if (lCount == 1) {
                    continue;
                }
                IwBSplineCurve pCurve = crCurves[e / 2];
                IwControlPointFormType eForm = pCurve.IsRational ? IwControlPointFormType.EuclidianRational : IwControlPointFormType.NonRational;
                int lIndex = e % 2 == 0 ? 0 : pCurve.NumberControlPoints - 1;
                IwVector3d vPoint = new IwVector3d();
                pCurve.GetControlPoint(eForm, lIndex, ref vPoint, out double dWeight);
                pCurve.SetControlPoint(eForm, lIndex, vSum / lCount, dWeight);
            }
        }
    }
}
