using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Brep
{
	public partial class IwFace
	{
		/// <summary>
		/// Chains unordered curves into closed loops: each loop starts with the first unused curve
		/// and grows by the unused curve with an end within dPrecision of the loop's open end, taken
		/// reversed when it meets with its end. A closed curve makes a loop by itself. rLoops gets the
		/// curve count per loop, rLoopCurves the curves in loop order and rOrients whether each runs
		/// with (SameOrientation) or against its parameterization. A chain that cannot be closed is
		/// still given as a loop.
		/// </summary>
		public static void FormCurvesIntoTrimBoundary(IwTArray<IwCurve> crCurves, double dPrecision, IwTArray<int> rLoops,
			IwTArray<IwCurve> rLoopCurves, IwTArray<IwOrientationType> rOrients)
		{
			rLoops.ReSet();
			rLoopCurves.ReSet();
			rOrients.ReSet();
			int lCount = crCurves.Size;
			IwVector3d[] aStarts = new IwVector3d[lCount];
			IwVector3d[] aEnds = new IwVector3d[lCount];
			bool[] aUsed = new bool[lCount];
			for (int i = 0; i < lCount; i++)
			{
				IwExtent1d sIv = crCurves[i].NaturalInterval;
				crCurves[i].EvaluatePoint(sIv.Min, out aStarts[i]);
				crCurves[i].EvaluatePoint(sIv.Max, out aEnds[i]);
			}
			for (int lFirst = 0; lFirst < lCount; lFirst++)
			{
				if (aUsed[lFirst])
					continue;
				aUsed[lFirst] = true;
				rLoopCurves.Add(crCurves[lFirst]);
				rOrients.Add(IwOrientationType.SameOrientation);
				int lInLoop = 1;
				IwVector3d sLoopStart = aStarts[lFirst];
				IwVector3d sOpenEnd = aEnds[lFirst];
				while (sOpenEnd.DistanceBetween(sLoopStart) > dPrecision)
				{
					int lNext = -1;
					bool bReversed = false;
					double dBest = dPrecision;
					for (int j = 0; j < lCount; j++)
					{
						if (aUsed[j])
							continue;
						double dStart = sOpenEnd.DistanceBetween(aStarts[j]);
						double dEnd = sOpenEnd.DistanceBetween(aEnds[j]);
						if (dStart <= dBest) { dBest = dStart; lNext = j; bReversed = false; }
						if (dEnd < dBest) { dBest = dEnd; lNext = j; bReversed = true; }
					}
					if (lNext < 0)
						break;
					aUsed[lNext] = true;
					rLoopCurves.Add(crCurves[lNext]);
					rOrients.Add(bReversed ? IwOrientationType.OppositeOrientation : IwOrientationType.SameOrientation);
					sOpenEnd = bReversed ? aStarts[lNext] : aEnds[lNext];
					lInLoop++;
				}
				rLoops.Add(lInLoop);
			}
		}
	}
}
