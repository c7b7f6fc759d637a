/*
 * Maps a point inside an axis-aligned box onto a deformed box by trilinear interpolation.
 * GetDeformationPoint turns the point into fractions along the box's x, y and z edges and rejects
 * points outside the box. It then weights eight updated corners with DirectionWeight and sums
 * them. CornerPoint builds those corners from four base points and, for the far z layer, those
 * base points plus their matching edge vectors.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>Provides hooks for deforming points in 3-space.</summary>
    /// <remarks>Input may be an entire model or a shape file.</remarks>
    public class IwDeformationBox
    {
        // member methods ================================================
        /// <summary>Constructor.</summary>
        public IwDeformationBox()
        {
        }

        // This functions corrects the tri-linear weighting for direction
        private static double DirectionWeight(double dFraction, int lSide)
        {
            if (lSide > 1)
            {
                return 1.7976931348623158e+307;
            }

            // Side 0 takes the complement and side 1 the fraction itself, so with a fraction of
            // 0.3 the two weights are 0.7 and 0.3 and sum to 1.
            if (lSide == 0)
            {
                return 1.0 - dFraction;
            }

            return dFraction;
        }

        // Returns the updated position of a box corner; corners with k == 1 are offset by the edge vectors
        private static IwVector3d CornerPoint(int i, int j, int k, IwTArray<IwVector3d> updateBasedPnts,
            IwTArray<IwVector3d> updateBasedNormals)
        {
            IwVector3d vCorner = new IwVector3d();
            // Packs the three 0/1 flags into one decimal key, e.g. i=1, j=0, k=1 gives 101.
            int lCornerKey = 100 * i + 10 * j + k;

            switch (lCornerKey)
            {
                // Keys with k == 0 use base points 0..3 in the (i, j) order (0,0), (0,1), (1,0),
                // (1,1); k == 1 adds the edge vector at the same index.
                case 0:
                    vCorner = updateBasedPnts[0];
                    break;
                case 10:
                    vCorner = updateBasedPnts[1];
                    break;
                case 100:
                    vCorner = updateBasedPnts[2];
                    break;
                case 110:
                    vCorner = updateBasedPnts[3];
                    break;
                case 1:
                    vCorner = updateBasedPnts[0] + updateBasedNormals[0];
                    break;
                case 11:
                    vCorner = updateBasedPnts[1] + updateBasedNormals[1];
                    break;
                case 101:
                    vCorner = updateBasedPnts[2] + updateBasedNormals[2];
                    break;
                case 111:
                    vCorner = updateBasedPnts[3] + updateBasedNormals[3];
                    break;
            }

            return vCorner;
        }

        /// <summary>
        /// <para>Gets the appropriate deformation point.</para>
        /// </summary>
        /// <param name="point">point to deform</param>
        /// <param name="origBox">initial deformation box</param>
        /// <param name="updateBasedPnts">updated deformation box corners</param>
        /// <param name="updateBasedNormals">updated deformation box edges</param>
        /// <param name="rNewPnt">new deformed point</param>
        /// <returns>success, or error if the point lies outside the box</returns>
        public static IwStatus GetDeformationPoint(IwVector3d point, IwExtent3d origBox, IwTArray<IwVector3d> updateBasedPnts,
            IwTArray<IwVector3d> updateBasedNormals, out IwVector3d rNewPnt)
        {
            // figure out some vectors
            IwVector3d vMin = origBox.Min;
            IwVector3d vXAxis = origBox.Evaluate(1, 0, 0) - origBox.Min;
            IwVector3d vYAxis = origBox.Evaluate(0, 1, 0) - origBox.Min;
            IwVector3d vZAxis = origBox.Evaluate(0, 0, 1) - origBox.Min;
            double dXLength = vXAxis.Length();
            double dYLength = vYAxis.Length();
            double dZLength = vZAxis.Length();
            double dXFract, dYFract, dZFract;

            double dDummy;

            rNewPnt = new IwVector3d();

            // x
            IwGeometryUtilities.LineClosestPoint(vMin, new IwVector3d(1, 0, 0), point, out dDummy);
            // Each fraction is the value LineClosestPoint reports along a world-axis line through
            // the box minimum, divided by that edge's length; a value of 1 on an edge of length 4
            // gives 0.25.
            dXFract = dDummy / dXLength;

            IwGeometryUtilities.LineClosestPoint(vMin, new IwVector3d(0, 1, 0), point, out dDummy);
            dYFract = dDummy / dYLength;

            IwGeometryUtilities.LineClosestPoint(vMin, new IwVector3d(0, 0, 1), point, out dDummy);
            dZFract = dDummy / dZLength;

            // Points outside the box, beyond a 1e-12 tolerance, are rejected before any weighting.
            if (!origBox.ContainsPoint3d(point, 1e-12))
            {
                return IwStatus.Error;
            }

            // A fraction exceeding 1 by no more than 1e-12 is snapped to exactly 1, so a point on
            // the far face keeps full weight on that face's corners.
            if (dXFract > 1.0)
            {
                if (System.Math.Abs(dXFract - 1.0) <= 1e-12)
                {
                    dXFract = 1.0;
                }
            }

            if (dYFract > 1.0)
            {
                if (System.Math.Abs(dYFract - 1.0) <= 1e-12)
                {
                    dYFract = 1.0;
                }
            }

            if (dZFract > 1.0)
            {
                if (System.Math.Abs(dZFract - 1.0) <= 1e-12)
                {
                    dZFract = 1.0;
                }
            }

            // Any fraction still above 1 after snapping makes the call fail.
            if (dXFract > 1.0 || dYFract > 1.0 || dZFract > 1.0)
            {
                return IwStatus.Error;
            }

            // tri-linear interpolation over the 8 corners
            for (int i = 0; i < 2; i++)
            {
                double xcomp = DirectionWeight(dXFract, i);
                for (int j = 0; j < 2; j++)
                {
                    double ycomp = DirectionWeight(dYFract, j);
                    // Each corner's weight is the product of its three direction weights; for
                    // fractions (0.25, 0.5, 1.0) corner (1,0,1) gets 0.25 * 0.5 * 1.0 = 0.125.
                    // With fractions in [0, 1] the eight weights sum to 1.
                    for (int k = 0; k < 2; k++)
                    {
                        double zcomp = DirectionWeight(dZFract, k);
                        IwVector3d newvec = CornerPoint(i, j, k, updateBasedPnts, updateBasedNormals);
                        rNewPnt += xcomp * ycomp * zcomp * newvec;
                    }
                }
            }

            return IwStatus.Success;
        }
    }
}
