using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{
	/// <summary>
	/// Surface driver that tightens subdivision to the silhouette tolerances on patches where the
	/// normal crosses or nears edge-on to the view.
	/// </summary>
	public class IwViewBasedTessDriver : IwSurfaceTessDriver
	{
		private IwVector4d m_viewVector;

		private double m_silhouetteChordHeight;

		private double m_silhouetteAngleToleranceDeg;

		public IwViewBasedTessDriver(IwVector4d viewVector, double silhouetteChordHeight, double silhouetteAngleToleranceDeg, double chordHeightTolerance, double angleToleranceDegrees, double maxEdgeLength3D, double minEdgeLength3D, double minEdgeLengthRatioUV, double maxAspectRatio)
            : base(chordHeightTolerance, angleToleranceDegrees, maxEdgeLength3D, minEdgeLength3D, minEdgeLengthRatioUV, maxAspectRatio)
		{
			m_viewVector = viewVector;
			m_silhouetteAngleToleranceDeg = silhouetteAngleToleranceDeg;
			m_silhouetteChordHeight = silhouetteChordHeight;
		}

		public override void TestAgainstTolerances(IwTessSrfCache pSurfaceCache,
			IwTreeLightRef<int> pTree,
			int pNode,
			double chordHeightTolerance,
			double angleToleranceDegrees,
			out bool rbNeedsSubdivision,
			out IwSrfParamType reSubdivisionDirection)
		{
			base.TestAgainstTolerances(pSurfaceCache, pTree, pNode, chordHeightTolerance, angleToleranceDegrees, out rbNeedsSubdivision, out reSubdivisionDirection);
			// if we're satisfied now, punt this test
			if (rbNeedsSubdivision)
				return;

			// Samples the centre and four corners of the node's UV domain.
			int nAuxDataIndex = pTree.GetNodeData(pNode);
			IwExtent2d domUV = pSurfaceCache.GetAuxUVDomain(nAuxDataIndex);
			IwSurface rpTry = pSurfaceCache.Surface;
			IwVector2d[] aUcheck = new IwVector2d[5];
			aUcheck[0] = domUV.Evaluate(0.5, 0.5);
			aUcheck[1] = domUV.Evaluate(0.0, 0.0);
			aUcheck[2] = domUV.Evaluate(0.0, 1.0);
			aUcheck[3] = domUV.Evaluate(1.0, 0.0);
			aUcheck[4] = domUV.Evaluate(1.0, 1.0);

			// Keep track to see if we get a bad normal, meaning that it turns orthogonal
			// to the view vector at 2 or more points.  We start out optimistic, no subdivision
			// needed.
			double priorDot = 0.0;
			bool bDotsOpposed = false;
			// We also track the overall spread of the dot values from 0, and diff between 
			// min and max to ensure the dots have a significant enough sweep to require 
			// subdivision.
			double maxDotAbs = 0.0;
			double minDotAbs = 1.7976931348623158e+307;

			for (int i = 0; i < 5; i++)
			{
				IwVector3d testPoint;
				rpTry.EvaluatePoint(aUcheck[i], out testPoint);
				IwVector3d testNormal = new IwVector3d();

				rpTry.EvaluateNormal(aUcheck[i], true, true, out testNormal);

				// compute a view vector
				IwVector3d testView = new IwVector3d(m_viewVector);
				// With a camera position, the view vector runs from the camera to the point.
				if (m_viewVector.w > 0.0)
				{
					// have the camera point and need to compute the view vector
					testView = testPoint - (IwVector3d)m_viewVector;
					testView.Unitize();
				}
				// compute the dot
				double dot = testNormal.Dot(testView);
				double absDot = Math.Abs(dot);
				maxDotAbs = Math.Max(absDot, maxDotAbs);
				minDotAbs = Math.Min(absDot, minDotAbs);

				// If the dot changes sign between sample points, the normal turns
				// across the view direction, subdivide.
				if (dot * priorDot < 0.0)
				{
					bDotsOpposed = true;
					break;
				}
				priorDot = dot;
			}

			// A nearly edge-on patch whose dots spread significantly also needs
			// subdivision.
			if (bDotsOpposed == false && maxDotAbs < Math.Sin(IwMath.DegreesToRadians(15.0)))
			{
				if ((maxDotAbs - minDotAbs) > Math.Sin(IwMath.DegreesToRadians(5.0)))
				{
					bDotsOpposed = true;
				}
			}


			if (bDotsOpposed == false)
				return;

			// Mark the chord height and angle tol as failed, see the repeated
			// tests below for the rest.
			IwAuxDataRef pAuxData = pSurfaceCache.m_sAuxMgr[nAuxDataIndex];
			pAuxData.m_bChordHeightSatisfied = false;
			pAuxData.m_bAngleTolSatisfied = false;
			pSurfaceCache.m_sAuxMgr[nAuxDataIndex] = pAuxData;

			// repeat these tests with silhouette chord height
			base.TestAgainstTolerances(pSurfaceCache, pTree, pNode, m_silhouetteChordHeight, m_silhouetteAngleToleranceDeg, out rbNeedsSubdivision, out reSubdivisionDirection);
		}
	}
}
