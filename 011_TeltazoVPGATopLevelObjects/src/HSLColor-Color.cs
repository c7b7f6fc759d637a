/*
 * Colors each subdivision-surface vertex by a curvature value. Radii come from GetRadius in
 * parallel, using the current editing object's display setting, and the smallest one is tracked
 * under a lock. The shared static curvature range is rebuilt only when it is still at its
 * sentinels or inverted, and the UI range window is refreshed after a rebuild. Otherwise the range
 * already in place is reused. Each vertex value is then mapped through
 * ConvertValueToColorByMinMaxRange against that shared range.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Drawing;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System.Numerics;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Point = Teltazo.SolidsSharp.Core.IwVector3d;
using Teltazo.SubCommands;
using static Teltazo.VPGATopLevelObjects.Global;

namespace Teltazo.VPGATopLevelObjects
{
    public partial class HSLColor
    {
        #region SubdU.cpp Curvature Functions 

        public static void CalculateCurvatureColorsForSSVertices(IwTArray<IwSSVertex> vertArr, IwSSBrep pMeshData, IwTArray<Point> colors)
        {
            double aveEdgeLen = 0;
            double maxAngle = 0;

            // subd reads Global.CurrentEditingObject, so with no object being edited nothing is
            // computed or written.
            if (subd == null)
                return;

            int numberOfVertices = vertArr.Size;
            var curvatureValues = new IwTArray<double>();
            curvatureValues.SetSize(numberOfVertices);

            if (colors == null)
            {
                colors = new IwTArray<Point>();
                colors.SetSize(numberOfVertices);
            }
            else
            {
                colors.SetSize(numberOfVertices);
            }

            // These start at the same sentinels as the static global range fields, which mark a
            // value as not yet set.
            double minimum = 1.7976931348623158e+307;
            double maximum = -1.7976931348623158e+307;

            Parallel.For(0, numberOfVertices, (i) =>
            {
                var curv = vertArr[i].GetRadius(pMeshData, subd.curvatureDisplayType, out aveEdgeLen, out maxAngle);
                curvatureValues[i] = curv;

                // Each iteration writes only its own index of curvatureValues, while the lock
                // serializes the read-compare-write of the shared minimum.
                lock (curvatureValues)
                {
                    if (curv < minimum)
                        minimum = curv;
                }
            });

            // The range is rebuilt only when it is unset or has max <= min; a valid range from an
            // earlier call is kept.
            if (globalCurvatureMin == 1.7976931348623158e+307
                || globalCurvatureMax == -1.7976931348623158e+307
                || globalCurvatureMax <= globalCurvatureMin)
            {
                double zScale = 0.2;
                IwExtent3d bbox = new IwExtent3d(true);
                subd.SubDExec.ControlMesh.CalculateBoundingBox(ref bbox);
                // The upper bound is 20% of the control mesh bounding-box diagonal, so a diagonal
                // of 50 gives 10.
                maximum = bbox.DiagonalVector.Length() * zScale;// Trying to stop at a reasonable minimum

                // Raises maximum in steps of minimum until it passes minimum, so minimum 4 and
                // maximum 3 gives 7.
                for (; maximum <= minimum; maximum += minimum) ;

                globalCurvatureMin = minimum;
                globalCurvatureMax = maximum;
                GlobalCore.UICallback.UpdateCurvatureOrDistanceWindow();
            }


            // Colors use the shared global range, not this call's minimum, so they match the
            // values shown in the range window.
            for (int i = 0; i < numberOfVertices; i++)
            {
                Point cl = ConvertValueToColorByMinMaxRange(curvatureValues[i], globalCurvatureMin, globalCurvatureMax);
                colors[i] = cl;
            }
        }
        #endregion
    }
}
