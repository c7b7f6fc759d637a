using System;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// The curvature at a vertex of a face's display mesh; the face graphics cache keeps an array of
	/// them beside its vertices.
	/// </summary>
	[Serializable]
	public struct IwCurvatureData
	{
	}
}
