using Teltazo.SolidsSharp.Core;
using System;
using System.Linq;

namespace Teltazo.SolidsSharp.Curve
{
    /// <summary>
    /// IwParabola defines a parabolic conic section. 
    /// </summary>
    public class IwParabola : IwAnalyticCurve
    {
        private Double m_dFocalDist;

        #region Constructor Functions

        /// <summary>
        /// Constructor Function.
        /// </summary>
        /// <param name="crCenter"></param>
        /// <param name="crXAxis"></param>
        /// <param name="crYAxis"></param>
        /// <param name="crAnalDomain"></param>
        /// <param name="dFocalDist"> The distance between the focus and the directrix. The distance between
        /// the focus and the vertex is half this amount. It must be greater than zero.
        /// </param>
        /// <param name="lDimension"></param>
        public IwParabola(IwVector3d crCenter, IwVector3d crXAxis, IwVector3d crYAxis, IwPeriodicExtent1d crAnalDomain, Double dFocalDist, Int32 lDimension)
            : base(lDimension, crCenter, crXAxis, crYAxis)
        {
            IwAssert.IsTrue(dFocalDist > 1.0e-12);

            m_vAnalInterval = crAnalDomain;
            m_dFocalDist = dFocalDist;
        }

        /// <summary>
        /// Copy Constructor.
        /// </summary>
        /// <param name="crSourceCurve"></param>
        public IwParabola(IwParabola crSourceCurve)
            : base(crSourceCurve)
        {
            m_dFocalDist = crSourceCurve.m_dFocalDist;
        }

        #endregion

        #region Evaluation Functions

        /// <summary>
        /// This function evaluates a parabola. 
        /// </summary>
        /// <param name="dParameter"></param>
        /// <param name="lNumDerivatives"></param>
        /// <param name="bFromLeft"></param>
        /// <param name="aPointAndDerivatives"></param>
        public override void Evaluate(Double dParameter, Int32 lNumDerivatives, Boolean bFromLeft, IwVector3d[] aPointAndDerivatives)
        {
            IwAssert.IsTrue(aPointAndDerivatives.Length>lNumDerivatives);

            if (!m_vAnalInterval.ContainsValue(dParameter))
            {
                dParameter = m_vAnalInterval.ClampValue(dParameter);
            }
            // Evaluate the position:
            aPointAndDerivatives[0] = m_vPosition.Origin + m_dFocalDist * dParameter * (dParameter * m_vPosition.XAxis + 2.0 * m_vPosition.YAxis);

            if (lNumDerivatives > 0)
            {
                // Evaluate the first derivative:
                aPointAndDerivatives[1] = 2.0 * m_dFocalDist * (dParameter * m_vPosition.XAxis + m_vPosition.YAxis);

                if (lNumDerivatives > 1)
                {
                    // Evaluate the second derivative:
                    aPointAndDerivatives[2] = 2.0 * m_dFocalDist * m_vPosition.XAxis;

                }
            }
        }

        public override void EvaluatePoint(Double dParameter, out IwVector3d rPoint)
        {
            if (!m_vAnalInterval.ContainsValue(dParameter))
            {
                dParameter = m_vAnalInterval.ClampValue(dParameter);
            }
            rPoint = m_vPosition.Origin + m_dFocalDist * dParameter * dParameter * m_vPosition.XAxis + m_dFocalDist * 2.0 * dParameter * m_vPosition.YAxis;
        }

        /// <summary>
        /// Returns the canonical form of the conic: a local-to-global axis system (IwAxis2Placement),
        /// and the focal distance.
        /// </summary>
        /// <param name="rOrigin"></param>
        /// <param name="rdFocalDist"></param>
        public void GetCanonical(IwAxis2Placement rOrigin, Double rdFocalDist)
        {
            rOrigin = m_vPosition;
            rdFocalDist = m_dFocalDist;
        }

        /// <summary>
        /// Gets the focal distance used to create this parabola.
        /// </summary>
        public Double FocalDist { get => m_dFocalDist; }

        #endregion

        #region NURBS Conversion

        /// <summary>
        /// Converts an analytic parabola to either an analytic NURBS spline or a 
        /// nonrational NURBS spline.
        /// </summary>
        /// <param name="bAnalytic"></param>
        /// <returns></returns>
        public override IwBSplineCurve GetNURBS(Boolean bAnalytic )
        {
            IwBSplineCurve rpNewBSplineCurve = null;
            if (bAnalytic)
            {
                rpNewBSplineCurve = new IwBSParabola(m_vPosition.Origin, m_vPosition.XAxis, m_vPosition.YAxis, new IwExtent1d(m_vAnalInterval.Min, m_vAnalInterval.Max), m_dFocalDist, 3);
            }
            else
            {
                  Double min=m_vAnalInterval.Min;
                  Double max=m_vAnalInterval.Max;
                  IwVector3d[] eval1=new IwVector3d[2], eval2=new IwVector3d[2];

                Evaluate(min,1,true,eval1);
                Evaluate(max, 1, true, eval2);

              IwGeometryUtilities.LineLineClosestPoint(eval1[0], eval1[1], eval2[0], eval2[1], out Double t1,out Double t2 );
         
                IwVector3d ctrlPoint = eval1[0] + t1 * eval1[1];
                IwTArray<IwVector3d> pCtrlPtsArray = new IwTArray<IwVector3d>(3);
                pCtrlPtsArray.Add(eval1[0]);
                pCtrlPtsArray.Add(ctrlPoint);
                pCtrlPtsArray.Add(eval2[0]);

                IwTArray<Double> pKnotVectors = new IwTArray<Double>(2, 2);
                pKnotVectors[0] = 0.0;
                pKnotVectors[1] = 1.0;

                IwTArray<Int32> pvOrders = new IwTArray<Int32>(2, 2);
                pvOrders[0]= 3;
                pvOrders[1]= 3;
                
                // Create the canonical NURBS curve:
                IwBSplineCurve.CreateCanonical( 3, 
				                                2, 
				                                pCtrlPtsArray, 
				                                IwBSplineCurveForm.Unspecified, 
				                                pvOrders, 
				                                pKnotVectors, 
				                                IwKnotType.UnspecifiedKnots,
                                                null, null, out rpNewBSplineCurve);

             }                            
             
            // Change the parameterization:
            rpNewBSplineCurve.EditParameterization(new IwExtent1d(m_vAnalInterval.Min, m_vAnalInterval.Max));
          
            return rpNewBSplineCurve;
        }

        #endregion
        #region Query Functions

        /// <summary>
        /// A parabola is bounded unless its parameterization interval is unbounded at both ends.
        /// </summary>
        public override Boolean IsBounded 
        {
            get 
            {
              return !((m_vAnalInterval.Min == -1.234567e+06)  &&  (m_vAnalInterval.Max ==  1.234567e+06)); 
            }
        }

        public override Boolean IsAnalytic { get => true; }

        #endregion

        #region Topology Functions

        /// <summary>
        /// Adjusts the analytic geometry to match a new STEP interval.
        /// </summary>
        /// <param name="crNewSTEPInterval"></param>
        public override void AdjustSTEPInterval(IwExtent1d crNewSTEPInterval)
        {
            IwPeriodicExtent1d dNewInterval = new IwPeriodicExtent1d(crNewSTEPInterval.Min, crNewSTEPInterval.Max);

            if (dNewInterval.IsContainedBy(m_vAnalInterval))
            {
                if (m_vAnalInterval.IsContainedBy(dNewInterval))
                {
                    return;
                }
            }

            m_vAnalInterval = dNewInterval;
        }
        #endregion


        /// <summary>
        /// Copies the curve.
        /// </summary>
        /// <param name="rpNewCurve"></param>
        public override void Copy(out IwCurve rpNewCurve)
        {
            IwParabola anonyObj = new IwParabola(this);
            rpNewCurve = anonyObj;
        }

        /// <summary>
        /// CreateCanonical constructs an IwParabola in canonical form using the given parameters.
        /// </summary>
        /// <param name="crOrigin"></param>
        /// <param name="dFocalDist"></param>
        /// <param name="rpNewParabola"></param>
        public static void CreateCanonical(IwAxis2Placement crOrigin, Double dFocalDist, out IwParabola rpNewParabola)
        {
            rpNewParabola = new IwParabola(crOrigin.Origin,crOrigin.XAxis,crOrigin.YAxis, new IwPeriodicExtent1d(-1.234567e+06, 1.234567e+06),dFocalDist,3);
        }

        /// <summary>
        /// ReverseParameterization() reverses the direction of the analytic geometry and
        /// returns the interval on this reversed parameterization.
        /// </summary>
        /// <param name="crOldInterval"></param>
        /// <param name="rNewInterval"></param>
        public override void ReverseParameterization(IwExtent1d crOldInterval, ref IwExtent1d rNewInterval)
        {
            rNewInterval.SetMinMax(-crOldInterval.Max, -crOldInterval.Min);
            m_vAnalInterval.SetMinMax(-m_vAnalInterval.Max, -m_vAnalInterval.Min);

            IwVector3d  vYAxis = -m_vPosition.YAxis;
            m_vPosition.SetCanonical(m_vPosition.Origin, m_vPosition.XAxis, vYAxis);
        }

        /// <summary>
        /// Uses the STEP arc length to find the analytic parameter  value on this parabola.
        /// </summary>
        /// <param name="crPointOnCurve"></param>
        /// <param name="rdAnalyticParameter"></param>
        public override void STEPInversion(IwVector3d crPointOnCurve, out Double rdAnalyticParameter)
        {
            IwVector3d vOrigin = m_vPosition.Origin;
            IwVector3d vYAxis = m_vPosition.YAxis;

            IwVector3d vTemp = crPointOnCurve - vOrigin;

            Double dJustProj = vTemp.Dot(vYAxis);

            rdAnalyticParameter = dJustProj / 2 / m_dFocalDist;        
        }

        /// <summary>
        /// Apply a transform to this conic.
        /// </summary>
        /// <param name="crRotateNMove"></param>
        /// <param name="cpOptScale"></param>
        public override void Transform(IwAxis2Placement crRotateNMove, IwVector3d? cpOptScale)
        {
            if (cpOptScale != null)
            {
                if (!((cpOptScale.Value.x == 1.0) && (cpOptScale.Value.y == 1.0) && (cpOptScale.Value.z == 1.0)) &&
                     !(IwMath.AreSame(cpOptScale.Value.x, cpOptScale.Value.y) && IwMath.AreSame(cpOptScale.Value.x, cpOptScale.Value.z)))
                {
                    IwAssert.Fails();
                }
            }

            // Tell our dependents that we're getting ready to change.
            Notify(IwNotifyOperation.PreEditNotification, null, null);

            Double dScale = 1.0;
            if (cpOptScale != null)
            {
                dScale = cpOptScale.Value.x;

            }

            IwAxis2Placement rpTransformedAxis = new IwAxis2Placement(false);
            // Find the new center of the conic.
            IwAxis2Placement aAxis = new IwAxis2Placement(false);
            aAxis.SetCanonical( m_vPosition.Origin * dScale, m_vPosition.XAxis, m_vPosition.YAxis);
            aAxis.TransformAxis2Placement(crRotateNMove, ref rpTransformedAxis);

            // Refresh the curve in its new position.
            m_vPosition = rpTransformedAxis;

            m_dFocalDist *= dScale;
        }

    }
}
