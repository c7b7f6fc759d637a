/*
 * Per-edge scratch data for the mesh-to-NURBS conversion: tangency, smoothness and coplanarity
 * flags, curvature measures and an optional base curve span. The persisted contract id and version
 * tie the stored form to these fields.
 */
using System;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications {
	[Serializable]
	[PersistedValueContract("psiw.solidsharp.applications.iwpolyedgemtnattributes", 1)]
	internal class IwPolyEdgeMTNAttributes {
		internal bool isTangentEdgeComputed;
		internal bool isTangentEdge;
		internal bool m_isSmooth;
		internal bool isCoplanar;
		internal IwVector3d startVertexNormal;
		internal double radiusOfCurvature, averageCrossRadiusOfCurvatureNormalized, averageCrossRadiusOfCurvatureChangeNormalized;
		internal IwCurve baseCurve;
		internal double startParameter, endParameter;
		internal IwVector3d twistComponent;
		internal bool violatesMaxSubDTransitionEdgeRatio;

		/// <summary>
		/// Property view of m_isSmooth, read by the drawing modes to color smooth edges.
		/// </summary>
		internal bool IsSmooth {
			get { return m_isSmooth; }
			set { m_isSmooth = value; }
		}
		
	}
}
