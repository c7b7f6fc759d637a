using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Curve
{
    public abstract partial class IwCurve : IwAObject, ITreeObject, IDisposable
    {
        /// <summary>
        /// Draws the whole curve as a polyline.
        /// </summary>
        public virtual void Draw()
        {
            DrawInterval(NaturalInterval);
        }

        /// <summary>
        /// Draws the whole curve as a polyline tessellated to the given angle (degrees) and chord
        /// height tolerances.
        /// </summary>
        public void DrawWithTolerances(double dAngleToleranceDeg, double dChordHeightTolerance)
        {
            Draw(NaturalInterval, dChordHeightTolerance, dAngleToleranceDeg);
        }

        /// <summary>
        /// Draws the part of the curve over crInterval as a polyline, tessellated to a chord
        /// height of a thousandth of its approximate length and 10 degrees.
        /// </summary>
        public void DrawInterval(IwExtent1d crInterval)
        {
            Draw(crInterval, DrawingChordHeight(crInterval), 10.0);
        }

        /// <summary>
        /// Draws the curve over crInterval and, for lNumDerivatives above 0, the first
        /// lNumDerivatives derivatives at eleven evenly spaced parameters as lines from the curve,
        /// each scaled to a tenth of the approximate length.
        /// </summary>
        public void DrawWDeriv(IwExtent1d crInterval, int lNumDerivatives)
        {
            DrawInterval(crInterval);
            if (lNumDerivatives <= 0)
            {
                return;
            }
            double length = ApproximateLength(crInterval, 5) / 10.0;
            IwVector3d[] values = new IwVector3d[lNumDerivatives + 1];
            for (int i = 0; i <= 10; i++)
            {
                Evaluate(crInterval.Evaluate(i / 10.0), lNumDerivatives, true, values);
                for (int k = 1; k <= lNumDerivatives; k++)
                {
                    double size = values[k].Length();
                    if (size > 0.0)
                    {
                        Gfx.DrawLine(values[0], values[0] + values[k] * (length / size));
                    }
                }
            }
        }

        /// <summary>
        /// Draws the point at dParameter and, for lNumDerivatives above 0, the first
        /// lNumDerivatives derivatives there as lines scaled as in DrawWDeriv.
        /// </summary>
        public void DrawAt(double dParameter, int lNumDerivatives)
        {
            IwVector3d[] values = new IwVector3d[lNumDerivatives + 1];
            Evaluate(dParameter, lNumDerivatives, true, values);
            values[0].Draw();
            if (lNumDerivatives <= 0)
            {
                return;
            }
            double length = ApproximateLength(NaturalInterval, 5) / 10.0;
            for (int k = 1; k <= lNumDerivatives; k++)
            {
                double size = values[k].Length();
                if (size > 0.0)
                {
                    Gfx.DrawLine(values[0], values[0] + values[k] * (length / size));
                }
            }
        }

        /// <summary>
        /// The polyline DrawInterval would draw for the natural interval, in rPoints.
        /// </summary>
        public void GetTessellatedPointsForDrawing(IwTArray<IwVector3d> rPoints)
        {
            IwExtent1d interval = NaturalInterval;
            rPoints.ReSet();
            Tessellate(interval, DrawingChordHeight(interval), 10.0, 0, new IwTArray<double>(), rPoints);
        }

        private double DrawingChordHeight(IwExtent1d crInterval)
        {
            double length = ApproximateLength(crInterval, 5);
            return length > 0.0 ? length * 1.0E-3 : 1.0E-6;
        }

        /// <summary>
        /// Drops the point onto the curve within dDistanceTolerance; when that fails, takes the
        /// closest point of the curve instead. rdDistance is the distance to the point found.
        /// </summary>
        public void DropOrClosestPoint(IwVector3d crPoint, double dDistanceTolerance, out double rdParameter, out double rdDistance)
        {
            DropPoint(crPoint, dDistanceTolerance, out bool success, out rdParameter, out rdDistance);
            if (success)
            {
                return;
            }
            rdParameter = ClosestPoint(crPoint);
            EvaluatePoint(rdParameter, out IwVector3d closest);
            rdDistance = closest.DistanceBetween(crPoint);
        }
    }
}
