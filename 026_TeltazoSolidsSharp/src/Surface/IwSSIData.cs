using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Surface
{
	/// <summary>
	/// 	<para>Holds the results of a surface/ surface intersection: the 3D curves, the UV curves on each surface, the curve types and the deviations.</para>
	/// </summary>
	public class IwSSIData
	{
		/// <summary>
		/// The five arrays are parallel: entry n of each describes the same intersection branch.
		/// </summary>
		public IwTArray<IwCurve> m_v3DCurves = new IwTArray<IwCurve>();
		public IwTArray<IwCurve> m_vUVCurves1 = new IwTArray<IwCurve>();
		public IwTArray<IwCurve> m_vUVCurves2 = new IwTArray<IwCurve>();
		public IwTArray<IwTsectCurveType> m_vCurveTypes = new IwTArray<IwTsectCurveType>();
		public IwTArray<double> m_vDeviations = new IwTArray<double>();
	};// end IwSSIData
}// end of SolidsSharp
