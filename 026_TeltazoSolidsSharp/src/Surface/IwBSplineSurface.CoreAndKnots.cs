using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Surface
{
    /// <summary>
    /// A surface held as a NURBS surface (IwNurbsSurface). Subclasses that have an analytic form
    /// keep a NURBS copy of it that MakeNurb rebuilds.
    /// </summary>
    public partial class IwBSplineSurface : IwSurface
    {
        protected IwNurbsSurface m_pNurb;
        protected bool m_bNurbIsBorrowed;
        protected IwBSplineSurfaceForm m_eBSplineSurfaceForm = IwBSplineSurfaceForm.Unspecified;
        protected IwKnotType m_eUKnotType = IwKnotType.UnspecifiedKnots;
        protected IwKnotType m_eVKnotType = IwKnotType.UnspecifiedKnots;

        /// <summary>
        /// A surface with no NURBS yet; subclasses build it through MakeNurb.
        /// </summary>
        public IwBSplineSurface()
        {
        }

        /// <summary>
        /// A surface that owns the given NURBS.
        /// </summary>
        public IwBSplineSurface(IwNurbsSurface pNurbSurface)
        {
            m_pNurb = pNurbSurface;
        }

        /// <summary>
        /// A surface over the given NURBS; a borrowed NURBS stays its owner's and is not disposed
        /// with this surface.
        /// </summary>
        public IwBSplineSurface(IwNurbsSurface pNurbSurface, bool bNurbIsBorrowed)
        {
            m_pNurb = pNurbSurface;
            m_bNurbIsBorrowed = bNurbIsBorrowed;
        }

        /// <summary>
        /// A deep copy: the copy gets its own NURBS.
        /// </summary>
        public IwBSplineSurface(IwBSplineSurface crSource) : base(crSource)
        {
            if (crSource.m_pNurb != null)
                m_pNurb = new IwNurbsSurface(crSource.m_pNurb);
            m_eBSplineSurfaceForm = crSource.m_eBSplineSurfaceForm;
            m_eUKnotType = crSource.m_eUKnotType;
            m_eVKnotType = crSource.m_eVKnotType;
        }

        /// <summary>
        /// The NURBS this surface evaluates through.
        /// </summary>
        public IwNurbsSurface NurbPointer
        {
            get { return m_pNurb; }
        }

        /// <summary>
        /// Builds the NURBS from the analytic description; a plain B-spline surface already has it.
        /// </summary>
        public virtual void MakeNurb()
        {
            if (m_pNurb == null)
                IwAssert.Fails();
        }

        public void ResetKnotTypes()
        {
            m_eUKnotType = IwKnotType.UnspecifiedKnots;
            m_eVKnotType = IwKnotType.UnspecifiedKnots;
        }

        public IwBSplineSurfaceForm GetBSplineSurfaceForm()
        {
            return m_eBSplineSurfaceForm;
        }

        public override IwExtent2d NaturalUVDomain
        {
            get { return m_pNurb.NaturalUVDomain; }
        }

        public override void EvaluatePoint(IwVector2d crUV, out IwVector3d rPoint)
        {
            m_pNurb.EvaluatePoint(crUV, out rPoint);
        }

        public override void Evaluate(IwVector2d crUV, int lHighestUDeriv, int lHighestVDeriv, bool bUFromLeft, bool bVFromLeft, bool bOnlyUpperHalf, IwVector3d[,] aDerivatives)
        {
            // The NURBS evaluator works to one total order; with bOnlyUpperHalf only i + j up to
            // lHighestVDeriv is asked for, so the total order is limited.
            int order = Math.Max(lHighestUDeriv, lHighestVDeriv);
            IwVector3d[][] derivatives = IwNurbsSurface.CreateVectorMatrix();
            m_pNurb.EvaluateDerivatives(crUV, order, bOnlyUpperHalf, bUFromLeft, bVFromLeft, derivatives);
            for (int i = 0; i <= lHighestUDeriv; i++)
                for (int j = 0; j <= lHighestVDeriv; j++)
                    if (!bOnlyUpperHalf || i + j <= order)
                        aDerivatives[i, j] = derivatives[i][j];
        }

        public override int GetDegree(IwSrfParamType eSurfParam)
        {
            return m_pNurb.Degree(eSurfParam);
        }

        public override void GetKnots(IwSrfParamType eSurfParam, IwTArray<double> rKnots, IwTArray<int> pKnotMultiplicities)
        {
            if (pKnotMultiplicities == null)
                m_pNurb.GetKnots(eSurfParam, rKnots);
            else
                m_pNurb.GetKnots(eSurfParam, rKnots, pKnotMultiplicities);
        }

        /// <summary>
        /// The length of the full knot vector in the given direction.
        /// </summary>
        public int GetNumberNaturalKnots(IwSrfParamType eSurfParam)
        {
            return m_pNurb.KnotVector(eSurfParam).Length;
        }

        /// <summary>
        /// Copies the full knot vector from lStartIndex to lEndIndex into adKnots.
        /// </summary>
        public void GetKnotsExpert(IwSrfParamType eSurfParam, int lStartIndex, int lEndIndex, double[] adKnots)
        {
            double[] knots = m_pNurb.KnotVector(eSurfParam);
            Array.Copy(knots, lStartIndex, adKnots, 0, lEndIndex - lStartIndex + 1);
        }

        public override bool IsRational()
        {
            return m_pNurb.IsRational();
        }

        public int GetNumberControlPoints(IwSrfParamType eSurfParam)
        {
            return eSurfParam == IwSrfParamType.UDirection ? m_pNurb.NumUCtrlPts : m_pNurb.NumVCtrlPts;
        }

        public void GetControlPoint(IwControlPointFormType eCtrlPointForm, int lUIndex, int lVIndex, out IwVector3d rControlPoint, out double rdWeight)
        {
            m_pNurb.GetControlPoint(eCtrlPointForm, lUIndex, lVIndex, out rControlPoint, out rdWeight);
        }

        public void FindSpan(IwSrfParamType eSurfParam, double dParameter, bool bFromLeft, out int rlSpan)
        {
            m_pNurb.FindSpan(eSurfParam, dParameter, bFromLeft, out rlSpan);
        }

        public override void Copy(out IwSurface rpNewSurface)
        {
            rpNewSurface = new IwBSplineSurface(this);
        }

        public void InsertOneKnot(double dNewKnot, int lNumKnotInsertions, IwSrfParamType eSurfParam)
        {
            ResetKnotTypes();
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            m_pNurb.InsertKnot(eSurfParam, dNewKnot, lNumKnotInsertions);
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        public void InsertKnots(IwSrfParamType eSurfParam, IwTArray<double> crNewKnots)
        {
            ResetKnotTypes();
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            m_pNurb.InsertKnot(eSurfParam, crNewKnots);
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        /// <summary>
        /// Joins pOther onto this surface along a common boundary: the eThisParam boundary of this
        /// surface at its minimum (bThisMin) or maximum meets the eOtherParam boundary of pOther at
        /// its minimum (bOtherMin) or maximum. Boundaries farther apart than dTolerance are refused
        /// (IwNurbsSurface.ExtendSurface throws).
        /// </summary>
        public void JoinWith(IwSrfParamType eThisParam, bool bThisMin, IwBSplineSurface pOther, IwSrfParamType eOtherParam, bool bOtherMin, double dTolerance)
        {
            ResetKnotTypes();
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            IwNurbsSurface pOtherNurb = new IwNurbsSurface(pOther.m_pNurb);
            // ExtendSurface appends the other surface's minimum boundary to this surface's maximum.
            if (bThisMin)
                m_pNurb.InterchangeDirections(eThisParam);
            if (!bOtherMin)
                pOtherNurb.InterchangeDirections(eOtherParam);
            m_pNurb.ExtendSurface(eThisParam, pOtherNurb, eOtherParam, dTolerance);
            if (bThisMin)
                m_pNurb.InterchangeDirections(eThisParam);
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        /// <summary>
        /// Replaces the boundary row of control points at the start (bAtStart) or end of
        /// eSurfParam by those of the curve (IwNurbsSurface.replaceBoundaryCurve).
        /// </summary>
        public void AdjustBoundaryCurve(IwBSplineCurve pBoundaryCurve, IwSrfParamType eSurfParam, bool bAtStart, double dTolerance)
        {
            ResetKnotTypes();
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            m_pNurb.replaceBoundaryCurve(pBoundaryCurve.NurbsCurve, eSurfParam, bAtStart, dTolerance);
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        /// <summary>
        /// Evaluates the point, extending the surface with G1 continuity where the parameter lies
        /// outside the domain (IwNurbsSurface.evaluatePointExtended).
        /// </summary>
        public void EvaluatePointOnExtendedSurface(IwVector2d crUV, out IwVector3d rPoint)
        {
            m_pNurb.evaluatePointExtended(crUV, out rPoint);
        }

        public void DegreeElevate(IwSrfParamType eSurfParam, int lNewDegree)
        {
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            m_pNurb.RaiseDegree(eSurfParam, lNewDegree - m_pNurb.Degree(eSurfParam));
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        /// <summary>
        /// Lowers the degree by one where that stays within dTolerance; with bMaxReduce it goes on
        /// while it can.
        /// </summary>
        public void DegreeReduction(double dTolerance, bool bMaxReduce, IwSrfParamType eSurfParam)
        {
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            while (m_pNurb.Degree(eSurfParam) > 1 && m_pNurb.ReduceDegree(eSurfParam, dTolerance) == 0 && bMaxReduce)
            {
            }
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        /// <summary>
        /// Gives the surface in the canonical form CreateCanonical takes: the control points row by
        /// row (U index major), the distinct knots with their multiplicities, and the weights (left
        /// empty for a non-rational surface).
        /// </summary>
        public void GetCanonical(out int rlUDegree, out int rlVDegree, IwTArray<IwVector3d> rControlPoints, out IwBSplineSurfaceForm reBSplineSurfaceForm, IwTArray<int> rUKnotMultiplicities, IwTArray<int> rVKnotMultiplicities, IwTArray<double> rUKnots, IwTArray<double> rVKnots, out IwKnotType reKnotType, IwTArray<double> rWeights)
        {
            rlUDegree = m_pNurb.DegreeU;
            rlVDegree = m_pNurb.DegreeV;
            reBSplineSurfaceForm = m_eBSplineSurfaceForm;
            reKnotType = m_eUKnotType;
            m_pNurb.GetKnots(IwSrfParamType.UDirection, rUKnots, rUKnotMultiplicities);
            m_pNurb.GetKnots(IwSrfParamType.VDirection, rVKnots, rVKnotMultiplicities);
            rControlPoints.ReSet();
            if (rWeights != null)
                rWeights.ReSet();
            bool bRational = m_pNurb.Weights != null;
            for (int i = 0; i < m_pNurb.NumUCtrlPts; i++)
            {
                for (int j = 0; j < m_pNurb.NumVCtrlPts; j++)
                {
                    rControlPoints.Add(m_pNurb.GetControlPoint(i, j));
                    if (bRational && rWeights != null)
                        rWeights.Add(m_pNurb.Weights[i, j]);
                }
            }
        }

        public void SetCanonical(int lUDegree, int lVDegree, IwTArray<IwVector3d> crControlPoints, IwBSplineSurfaceForm eBSplineSurfaceForm, IwTArray<int> crUKnotMultiplicities, IwTArray<int> crVKnotMultiplicities, IwTArray<double> crUKnots, IwTArray<double> crVKnots, IwKnotType eKnotType, IwTArray<double> cpOptWeights)
        {
            int numU = 0, numV = 0;
            for (int i = 0; i < crUKnotMultiplicities.Size; i++)
                numU += crUKnotMultiplicities[i];
            for (int i = 0; i < crVKnotMultiplicities.Size; i++)
                numV += crVKnotMultiplicities[i];
            numU -= lUDegree + 1;
            numV -= lVDegree + 1;
            IwVector3d[,] points = new IwVector3d[numU, numV];
            double[,] weights = cpOptWeights != null && cpOptWeights.Size > 0 ? new double[numU, numV] : null;
            for (int i = 0; i < numU; i++)
            {
                for (int j = 0; j < numV; j++)
                {
                    points[i, j] = crControlPoints[i * numV + j];
                    if (weights != null)
                        weights[i, j] = cpOptWeights[i * numV + j];
                }
            }
            IwBSplineSurface pNewSurface;
            CreateCanonical(lUDegree, lVDegree, points, eBSplineSurfaceForm, crUKnotMultiplicities, crVKnotMultiplicities, crUKnots, crVKnots, eKnotType, weights, null, out pNewSurface);
            SwapNurbs(pNewSurface);
            m_eBSplineSurfaceForm = eBSplineSurfaceForm;
            m_eUKnotType = eKnotType;
            m_eVKnotType = eKnotType;
            pNewSurface.Dispose();
        }

        /// <summary>
        /// Creates a surface from its canonical data: Euclidean control points [u, v], the
        /// distinct knots with their multiplicities in each direction, optional weights and an
        /// optional domain to trim the result to.
        /// </summary>
        public static IwStatus CreateCanonical(int lUDegree, int lVDegree, IwVector3d[,] crControlPoints, IwBSplineSurfaceForm eBSplineSurfaceForm, IwTArray<int> crUKnotMultiplicities, IwTArray<int> crVKnotMultiplicities, IwTArray<double> crUKnots, IwTArray<double> crVKnots, IwKnotType eKnotType, double[,] cpOptWeights, IwExtent2d? cpOptUVDomain, out IwBSplineSurface rpNewBSplineSurface)
        {
            IwAssert.RangeCheck(1, lUDegree, 32);
            IwAssert.RangeCheck(1, lVDegree, 32);
            int numU = crControlPoints.GetLength(0), numV = crControlPoints.GetLength(1);
            IwVector3d[,] points = new IwVector3d[numU, numV];
            double[,] weights = null;
            if (cpOptWeights != null)
                weights = new double[numU, numV];
            // The NURBS stores rational points multiplied by their weights.
            for (int i = 0; i < numU; i++)
            {
                for (int j = 0; j < numV; j++)
                {
                    points[i, j] = crControlPoints[i, j];
                    if (weights != null)
                    {
                        weights[i, j] = cpOptWeights[i, j];
                        points[i, j] = crControlPoints[i, j] * cpOptWeights[i, j];
                    }
                }
            }
            IwNurbsSurface pNurb = new IwNurbsSurface(ExpandKnots(crUKnots, crUKnotMultiplicities), ExpandKnots(crVKnots, crVKnotMultiplicities), lUDegree, lVDegree, points, weights);
            if (cpOptUVDomain.HasValue)
                pNurb.Trim(cpOptUVDomain.Value);
            rpNewBSplineSurface = new IwBSplineSurface(pNurb);
            rpNewBSplineSurface.m_eBSplineSurfaceForm = eBSplineSurfaceForm;
            rpNewBSplineSurface.m_eUKnotType = eKnotType;
            rpNewBSplineSurface.m_eVKnotType = eKnotType;
            return IwStatus.Success;
        }

        private static double[] ExpandKnots(IwTArray<double> crKnots, IwTArray<int> crMultiplicities)
        {
            int n = 0;
            for (int i = 0; i < crMultiplicities.Size; i++)
                n += crMultiplicities[i];
            double[] knots = new double[n];
            int k = 0;
            for (int i = 0; i < crKnots.Size; i++)
                for (int m = 0; m < crMultiplicities[i]; m++)
                    knots[k++] = crKnots[i];
            return knots;
        }

        /// <summary>
        /// The degree 1 x 1 patch through four corners: (u, v) = (0,0), (1,0), (0,1), (1,1).
        /// </summary>
        public static void CreateBilinearSurface(IwVector3d crPoint00, IwVector3d crPoint10, IwVector3d crPoint01, IwVector3d crPoint11, out IwBSplineSurface rpNewBSplineSurface)
        {
            IwNurbsSurface pNurb;
            IwNurbsSurface.CreateBilinearPatch(crPoint00, crPoint10, crPoint01, crPoint11, out pNurb);
            rpNewBSplineSurface = new IwBSplineSurface(pNurb);
        }

        /// <summary>
        /// A surface of the given orders (degree + 1) on the control points [u, v], with clamped
        /// uniform knots on [0, 1] in each direction; 4 x 4 points of order 4 give a Bezier patch.
        /// </summary>
        public static void CreateControlPointSurface(int lUOrder, int lVOrder, IwVector3d[,] crControlPoints, out IwBSplineSurface rpNewBSplineSurface)
        {
            CreateControlPointSurface(lUOrder, lVOrder, crControlPoints.GetLength(0), crControlPoints.GetLength(1), crControlPoints, out rpNewBSplineSurface);
        }

        /// <summary>
        /// As above, with the numbers of control points in U and V given.
        /// </summary>
        public static void CreateControlPointSurface(int lUOrder, int lVOrder, int lNumUPoints, int lNumVPoints, IwVector3d[,] crControlPoints, out IwBSplineSurface rpNewBSplineSurface)
        {
            IwVector3d[,] points = new IwVector3d[lNumUPoints, lNumVPoints];
            for (int i = 0; i < lNumUPoints; i++)
                for (int j = 0; j < lNumVPoints; j++)
                    points[i, j] = crControlPoints[i, j];
            rpNewBSplineSurface = new IwBSplineSurface(new IwNurbsSurface(UniformClampedKnots(lNumUPoints, lUOrder - 1), UniformClampedKnots(lNumVPoints, lVOrder - 1), lUOrder - 1, lVOrder - 1, points));
        }

        private static double[] UniformClampedKnots(int lNumPoints, int lDegree)
        {
            double[] knots = new double[lNumPoints + lDegree + 1];
            int spans = lNumPoints - lDegree;
            for (int i = 0; i < knots.Length; i++)
                knots[i] = Math.Min(Math.Max(i - lDegree, 0), spans) / (double)spans;
            return knots;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && m_pNurb != null && !m_bNurbIsBorrowed)
                m_pNurb.Dispose();
            m_pNurb = null;
            base.Dispose(disposing);
        }
    }
}
