using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Auxiliary tessellation data for an edgeuse and its interval.
    /// </summary>	
	public class TessAux : IwAObject
	{
		/// <summary>
		/// Constructor given an edgeuse and an interval.
		/// </summary>
		/// <param name="pEdgeuse">Edgeuse being passed in</param>
		/// <param name="sIntervalOfCurve">Curve's trimmed 
        /// interval on edgeuse in 3d.</param>
		public TessAux(IwEdgeuse pEdgeuse, IwExtent1d sIntervalOfCurve)
		{
			edgeuse = pEdgeuse;
			IwCurve crv = edgeuse.UVTrimCurve;

			// interval should be within [0,1] of crv.
            double startParameter, endParameter;
            // The 3D interval is mapped into the UV trim curve's natural interval as normalized
            // parameters, which are expected to lie in [0,1].
            crv.NaturalInterval.Inversion(sIntervalOfCurve.Min, out startParameter);
            crv.NaturalInterval.Inversion(sIntervalOfCurve.Max, out endParameter);

			// Invert the normalized params if opposite orientation.
			if (edgeuse.Orientation ==
				IwOrientationType.OppositeOrientation)
			{
				// With opposite orientation the normalized range is mirrored and swapped. For
				// example, [0.2, 0.7] becomes [0.3, 0.8], so min stays less than or equal to max.
				double hold = 1.0 - endParameter;
				endParameter = 1.0 - startParameter;
				startParameter = hold;
			}
			// Set the interval.
			interval.SetMinMax(startParameter, endParameter);
		}

		/// <summary>
        /// Paramaterless constructor
        /// </summary>
		public TessAux() { }
	
		/// <summary>
        /// Edgeuse to be passed in
        /// </summary>
		public IwEdgeuse edgeuse;

		/// <summary>
        /// uvPolyEdge must be used in 2 dimensions.
        /// </summary>
		public IwPolyEdge uvPolyEdge;

		/// <summary>
		/// Interval of curve for the edgeuse
		/// </summary>
		public IwExtent1d interval;

		/// <summary>
        /// Creates the output string.
        /// </summary>
        /// <returns>Output string</returns>
		public override string ToString()
		{
			// This expects edgeuse to be set. An instance created by the parameterless constructor
			// throws here until edgeuse is assigned.
			return base.ToString() + " ," + interval.ToString() +
				" ," + edgeuse.ToString();
		}

		// Set of useful evaluators.
		/// <summary>
        /// Evalute the curve to retrieve the point
        /// </summary>
        /// <param name="parameter">Parameter being given</param>
        /// <param name="point3d">Referencing the point</param>
		public void Evaluate3dPoint(double parameter, out IwVector3d point3d)
		{
			// The parameter is passed directly to the edge's 3D curve, not through interval.
			edgeuse.Edge.Curve.EvaluatePoint(parameter, out point3d);
		}
        /// <summary>
        /// Evalute the edgeuse to retrieve point
        /// </summary>
        /// <param name="dNormParameter">Normalized parameter in the interval</param>
        /// <param name="bParameterSpace">Evaluate in parameter space</param>
        /// <param name="point">Evaluated point</param>
		public void NormalizedEvaluate(double dNormParameter, 
			bool bParameterSpace, out IwVector3d point)
		{
			// The normalized value is first mapped through the stored interval. For example, 0.5
			// on [0.3, 0.8] gives 0.55, which is then given to the edgeuse's own normalized
			// evaluation.
			double parameter = interval.Evaluate(dNormParameter);
			// A UV point comes from the trim curve, which is built on demand (as the face's loops
			// are read): a point dropped alone onto a closed surface may take either side of its seam.
			if (bParameterSpace && edgeuse.UVTrimCurve == null)
			{
				edgeuse.CreateUVTrimCurve(out double dTrimTolerance, out IwCurve pCrv);
				edgeuse.SetUVTrimCurve(pCrv, dTrimTolerance);
			}
			IwStatus status = edgeuse.NormalizedEvaluate(parameter,
												bParameterSpace, out point);
		}

		/// <summary>
        /// Returns the curves 3D parameter give the normalizedIntervalParameter
        /// </summary>
        /// <param name="normalizedIntervalParameter">Normalized parameter in the interval</param>
        /// <returns>Parameter on the edge's curve</returns>
		public double Get3DParameter(double normalizedIntervalParameter)
		{
			// param is normalized along the edgeuse, so for opposite orientation it is mirrored as
			// 1 - param before being mapped onto the edge's interval.
			double param = interval.Evaluate(normalizedIntervalParameter);
			IwEdge edge = edgeuse.Edge;
            double returnDouble;
			if (edgeuse.Orientation ==
					IwOrientationType.SameOrientation)
                returnDouble = edge.Interval.Evaluate(param);
			else
                returnDouble = edge.Interval.Evaluate(1.0 - param);
			return returnDouble;
		}

		/// <summary>
        /// Returns the curves 3D interval
        /// </summary>
        /// <returns>Interval on the edge's curve</returns>
		public IwExtent1d Get3DInterval()
		{
			double start = Get3DParameter(0.0);
			double end = Get3DParameter(1.0);
			// The interval is built from start and then widened with end, so it stays valid when
			// opposite orientation makes end smaller than start.
			IwExtent1d sOut = new IwExtent1d(start, start);
			sOut.AddValue(end);
			return sOut;
		}
	}
}
