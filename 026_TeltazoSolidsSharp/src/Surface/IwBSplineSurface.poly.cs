using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Surface
{
    public partial class IwBSplineSurface
    {
        /// <summary>
        /// Inserts knots in one direction so that the length between neighbouring knots, measured
        /// along the iso-curve through the middle of the other direction, is about dDistance:
        /// each span of at least 1e-6 gets floor(length / dDistance) equally spaced interior
        /// knots, as <see cref="Curve.IwBSplineCurve.InsertKnotsByDistance"/> does for curves.
        /// </summary>
        public void InsertKnotsByDistance(IwSrfParamType eSurfParam, double dDistance)
        {
            IwTArray<double> knots = new IwTArray<double>(256);
            IwTArray<double> newKnots = new IwTArray<double>(256);
            GetKnots(eSurfParam, knots);
            IwExtent2d domain = NaturalUVDomain;
            bool bAlongU = eSurfParam == IwSrfParamType.UDirection;
            double dOther = bAlongU ? 0.5 * (domain.Min.y + domain.Max.y) : 0.5 * (domain.Min.x + domain.Max.x);
            for (int i = 1; i < knots.Size; i++)
            {
                IwExtent1d span = new IwExtent1d(knots[i - 1], knots[i]);
                if (span.Length < 1E-06)
                {
                    continue;
                }
                // The span length is approximated by a 10-segment polyline on the iso-curve.
                double dLength = 0.0;
                IwVector3d previous = default(IwVector3d);
                for (int j = 0; j <= 10; j++)
                {
                    double t = span.Evaluate(j / 10.0);
                    EvaluatePoint(bAlongU ? new IwVector2d(t, dOther) : new IwVector2d(dOther, t), out IwVector3d point);
                    if (j > 0)
                    {
                        dLength += point.DistanceBetween(previous);
                    }
                    previous = point;
                }
                int lNumNewKnots = (int)(dLength / dDistance);
                for (int j = 0; j < lNumNewKnots; j++)
                {
                    newKnots.Add(span.Evaluate((j + 1.0) / (lNumNewKnots + 1.0)));
                }
            }
            if (newKnots.Size > 0)
            {
                InsertKnots(eSurfParam, newKnots);
            }
        }

        /// <summary>
        /// Closes a surface whose opposite boundaries in one direction are apart by more than
        /// dTolerance but by no more than 100 times it: both boundary rows of control points
        /// (and weights) are replaced by their mean, so the clamped boundaries coincide.
        /// rbFixed tells whether a direction was closed, and reDirection which one (U is tried
        /// first).
        /// </summary>
        public IwStatus FixInaccurateClosedSurface(double dTolerance, out bool rbFixed, out IwSrfParamType reDirection)
        {
            rbFixed = false;
            reDirection = IwSrfParamType.UDirection;
            IwExtent2d domain = NaturalUVDomain;
            foreach (IwSrfParamType eDirection in new[] { IwSrfParamType.UDirection, IwSrfParamType.VDirection })
            {
                if (IsClosed(domain, eDirection, dTolerance) || !IsClosed(domain, eDirection, 100.0 * dTolerance))
                {
                    continue;
                }
                bool bAlongU = eDirection == IwSrfParamType.UDirection;
                int lLast = GetNumberControlPoints(eDirection) - 1;
                int lOther = GetNumberControlPoints(bAlongU ? IwSrfParamType.VDirection : IwSrfParamType.UDirection);
                for (int k = 0; k < lOther; k++)
                {
                    int u0 = bAlongU ? 0 : k, v0 = bAlongU ? k : 0;
                    int u1 = bAlongU ? lLast : k, v1 = bAlongU ? k : lLast;
                    GetControlPoint(IwControlPointFormType.EuclidianRational, u0, v0, out IwVector3d p0, out double w0);
                    GetControlPoint(IwControlPointFormType.EuclidianRational, u1, v1, out IwVector3d p1, out double w1);
                    IwVector3d mean = (p0 + p1) * 0.5;
                    double dMeanWeight = 0.5 * (w0 + w1);
                    SetControlPoint(IwControlPointFormType.EuclidianRational, u0, v0, mean, dMeanWeight);
                    SetControlPoint(IwControlPointFormType.EuclidianRational, u1, v1, mean, dMeanWeight);
                }
                rbFixed = true;
                reDirection = eDirection;
                return IwStatus.Success;
            }
            return IwStatus.Success;
        }
    }
}
