using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Surface
{
	public abstract partial class IwSurface
	{
		/// <summary>
		/// The unit normal at a singular point (such as a pole), where Su x Sv vanishes: the
		/// normal a millionth of the domain away, stepping along the parameter whose derivative
		/// does not vanish, toward the middle of the domain. At a regular point it is the ordinary
		/// normal.
		/// </summary>
		public void EvaluateNormalAtSingularity(IwVector2d crUV, out IwVector3d rSurfaceNormal)
		{
			IwVector2d uv = crUV;
			if (IsSingularity(crUV, out IwSrfParamType eSingularDirection))
			{
				IwExtent2d domain = NaturalUVDomain;
				IwVector2d middle = (domain.Min + domain.Max) * 0.5;
				IwVector2d diagonal = domain.DiagonalVector;
				if (eSingularDirection == IwSrfParamType.UDirection)
				{
					uv.y += (crUV.y < middle.y ? 1.0 : -1.0) * diagonal.y * 1e-6;
				}
				else
				{
					uv.x += (crUV.x < middle.x ? 1.0 : -1.0) * diagonal.x * 1e-6;
				}
			}
			EvaluateNormal(uv, true, true, out IwVector3d _, out rSurfaceNormal);
		}
	}
}
