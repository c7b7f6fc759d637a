using Teltazo.SolidsSharp.Performance;

namespace A
{
	/// <summary>
	/// An inner item of a topology solver's tree, with its two sub-items vw and vy (null until
	/// set).
	/// </summary>
	internal class ak : al
	{
		internal al vw;
		internal al vy;

		internal ak(IwTopologySolver solver, bool flag) : base(solver, flag)
		{
		}
	}
}
