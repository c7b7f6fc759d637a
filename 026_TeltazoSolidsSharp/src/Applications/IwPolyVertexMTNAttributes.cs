/*
 * Per-vertex data for the mesh-to-NURBS conversion: valence, T-vertex and B-rep links, a corner
 * surface and curvature values. The curvature values are held in a separate, lazily created
 * object.
 */
using System;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications {
	[Serializable]
	[PersistedValueContract("psiw.solidsharp.applications.iwpolyvertexmtnattributes", 1)]
	internal class IwPolyVertexMTNAttributes {
		internal int valence;
		internal bool isTVertex;
		internal bool skipValenceTrace;
		internal bool isBrepVertex;
		internal IwSurface cornerSurface;
		internal IwVertex brepVertex;
		private IwPolyVertexCurvatureInfo k;
		
		/// <summary>
		/// Creates the curvature record on first call and returns that same instance afterwards, so
		/// callers can write fields through it and never receive null.
		/// </summary>
		internal IwPolyVertexCurvatureInfo K() {
			if (k == null) k = new IwPolyVertexCurvatureInfo();
			return k;
		}
	}
	
	[Serializable]
	internal class IwPolyVertexCurvatureInfo {
		internal double gaussK, normalK, prinK1, prinK2;
		internal IwVector3d prinK1Vec, prinK2Vec;
	}
}
