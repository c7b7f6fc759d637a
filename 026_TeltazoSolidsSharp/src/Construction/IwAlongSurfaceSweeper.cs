using System.Linq;
using System.Runtime.InteropServices.JavaScript;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>
    /// Records a surface segment by its U and V indices and the parameter direction it belongs to.
    /// </summary>
    struct IwSegmentOnStack
    {
        public int iUIndex;
        public int iVIndex;
        public IwSrfParamType eParType;

        public IwSegmentOnStack(int iUInd, int iVInd, IwSrfParamType ePrmTyp)
        {
            iUIndex = iUInd;
            iVIndex = iVInd;
            eParType = ePrmTyp;
        }
    }

    /// <summary>
    /// Sweeps profile curves along driver surfaces. Each profile is placed at every U knot of a
    /// driver and the placed copies are skinned into one surface per profile and driver.
    /// </summary>
    class IwAlongSurfaceSweeper : IwSurfaceSweeper
    {
        private double m_sizeScale;

        private IwAlongSurfaceSweeper(double tolerance3D, double sizeScale)
            : base(tolerance3D, 0, 0, 0)
        {
            m_sizeScale = sizeScale;
        }

        public void CreateSurfaceSweeps(IwTArray<IwBSplineCurve> profileCurves,
            IwTArray<IwSurface> driverSurfaces, IwTArray<IwSurface> rResultingSurfaces)
        {
            // Empty the results.
            rResultingSurfaces.ReSet();

            // There must be at least one profile, because the first one sets the translation to
            // the origin.
            if (profileCurves.Size == 0)
            {
                IwAssert.Fails();
            }

            // Move all the profile curves so that the start/min parameter is at the origin. This way
            // we can take advantage of the fact that the surface U parameter is along the global X axis
            // in the along-surface creation.

            IwBSplineCurve curve = profileCurves[0];
            IwExtent1d prange = curve.NaturalInterval;
            IwVector3d startPoint = new IwVector3d();
            curve.EvaluatePoint(prange.Min, out startPoint);

            IwAxis2Placement move = new IwAxis2Placement();

            move.SetCanonical(-startPoint, new IwVector3d(1.0, 0.0, 0.0),
                new IwVector3d(0.0, 1.0, 0.0));

            // Next we'll get the overall diagonal length of the curve bounding boxes.
            IwExtent3d curveBox = new IwExtent3d();

            // The first box seeds curveBox and each later box is merged into it, so that curveBox
            // never starts from an empty default extent.
            for (int ictr = 0; ictr < profileCurves.Size; ictr++)
            {
                IwBSplineCurve iwBSplineCurve = profileCurves[ictr];

                if (ictr == 0)
                {
                    iwBSplineCurve.CalculateBoundingBox(iwBSplineCurve.NaturalInterval, ref curveBox);
                }
                else
                {
                    IwExtent3d extents = new IwExtent3d();
                    iwBSplineCurve.CalculateBoundingBox(iwBSplineCurve.NaturalInterval, ref extents);
                    curveBox.Union(extents, ref curveBox);
                }
            }

            double prof_diag = curveBox.DiagonalVector.Length();

            IwTArray<IwBSplineCurve> eachConvertedProfiles = new IwTArray<IwBSplineCurve>();
            IwTArray<double> knotVector = new IwTArray<double>();

            for (int ictr = 0; ictr < driverSurfaces.Size; ictr++)
            {

                IwSurface iwSurface = driverSurfaces[ictr];

                // Null driver surfaces are skipped and produce no output surfaces.
                if (iwSurface != null)
                {
                    // Get the U and V surface domains.
                    IwExtent2d surfaceDomain = iwSurface.NaturalUVDomain;
                    IwExtent1d vDom = new IwExtent1d(surfaceDomain.Min.y, surfaceDomain.Max.y);

                    // Next get the knot vector (unique knot set) for the U direction.
                    iwSurface.GetKnots(IwSrfParamType.UDirection, knotVector);

                    // Adds a midpoint between the first two U knots so the skin gets at least one
                    // section inside the first knot span. For knots 0 and 1 the added value is
                    // 0.5.
                    double knotVecEleVal = (knotVector[0] + knotVector[1]) / 2.0;

                    knotVector.InsertAt(1, knotVecEleVal);

                    // Only when more than three values remain is a midpoint added to the last span
                    // as well. If there is a single U span, the one midpoint already divides it.
                    if (knotVector.Size > 3)
                    {

                        int knotVectorSizeMinusOne = knotVector.Size - 1;

                        knotVecEleVal = (knotVector[knotVectorSizeMinusOne] +
                            knotVector[knotVectorSizeMinusOne - 1]) / 2.0;

                        knotVector.InsertAt(knotVectorSizeMinusOne, knotVecEleVal);
                    }

                    // We need to do this for each profile curve.
                    for (int crvCtr = 0; crvCtr < profileCurves.Size; crvCtr++)
                    {
                        // Get the next curve.
                        IwBSplineCurve profCur = profileCurves[crvCtr];

                        // Empty the collection of converted profiles.
                        eachConvertedProfiles.ReSet();

                        // Now use each knot in knotVector as a U value to get a 2D point
                        // at Vmin or Vmax and evaluate the corresponding 3D surface points.

                        for (int knotVecCtr = 0; knotVecCtr < knotVector.Size; knotVecCtr++)
                        {
                            double kVal = knotVector[knotVecCtr];

                            // Find the points on the iso-parameter curve at both V ends of the
                            // driver surface.

                            IwVector2d surfParamMin = new IwVector2d(kVal, vDom.Min);
                            IwVector2d surfParamMax = new IwVector2d(kVal, vDom.Max);

                            IwVector3d surfaceMaxPoint = new IwVector3d();
                            IwVector3d surfaceMinPoint = new IwVector3d();

                            IwVector3d tangent = new IwVector3d();
                            IwVector3d norm = new IwVector3d();

                            IwVector3d tangent2 = new IwVector3d();
                            IwVector3d norm2 = new IwVector3d();

                            // Get the surface points and plane for the surface params.
                            iwSurface.Evaluate1stDerivatives(surfParamMin,
                                true, true,
                                out surfaceMinPoint, out tangent,
                                out norm);
                            iwSurface.Evaluate1stDerivatives(surfParamMax,
                                true, true,
                                out surfaceMaxPoint, out tangent2,
                                out norm2);

                            // Scales the profile so the whole profile box spans the surface width
                            // at this U, times m_sizeScale. For a width of 4, a diagonal of 2 and
                            // a size scale of 1, the scale is 2. A zero profile diagonal gives a
                            // division by zero.
                            double widthScale = surfaceMinPoint.DistanceBetween(surfaceMaxPoint)
                                                / prof_diag * m_sizeScale;

                            IwVector3d scale = new IwVector3d(widthScale, widthScale, widthScale);

                            // The local X axis runs across the surface from the Vmin point to the
                            // Vmax point.
                            IwVector3d normVec = surfaceMaxPoint - surfaceMinPoint;
                            normVec.Unitize();

                            // The V tangents at both ends are averaged, and the binormal is formed
                            // from that mean and the cross direction. This keeps the section plane
                            // from depending on one edge only.
                            IwVector3d meanNorm = (tangent2 + tangent) / 2.0;

                            IwVector3d binormal = normVec * meanNorm;
                            binormal.Unitize();

                            // Place the surface points in the right place by rebuilding
                            // a canonical placement.
                            IwAxis2Placement axSt = new IwAxis2Placement(false);
                            axSt.SetCanonical(surfaceMinPoint, normVec, binormal);

                            // Make a copy of the next profile and adjust it into place.
                            IwBSplineCurve unRotatedProf = new IwBSplineCurve(profCur);

                            // Order matters here. The profile start goes to the origin first, then
                            // the placement and scale are applied, so the scaling acts about the
                            // profile start point.
                            unRotatedProf.Transform(move);
                            unRotatedProf.Transform(axSt, scale);

                            eachConvertedProfiles.Add(unRotatedProf);
                        }

                        IwBSplineSurface[] rSegments = new IwBSplineSurface[2];

                        // Make a skinned surface.
                        IwBSplineSurface skinSurface;

                        // Profiles are skinned in the V direction, in ascending knot order. This
                        // is the order they were added to eachConvertedProfiles.
                        IwBSplineSurface.CreateSkinnedSurface(eachConvertedProfiles, true,
                            IwSrfParamType.VDirection, 0.0, null,
                            null, false, null, rSegments,
                            out skinSurface);

                        // Add the skinned surface to the list of completed surfaces.
                        rResultingSurfaces.Add(skinSurface);
                    }
                }
            }
        }
    }
}
