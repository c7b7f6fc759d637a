/*
 * Runs each enabled primitive fitter on the same samples and returns the type whose fit has the
 * smallest AverageDeviation. Candidates are checked in the order plane, cylinder, cone, sphere. A
 * later type wins only if it is strictly lower, so ties keep the earlier one. With no type
 * enabled, the result is Plane.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Core
{
    public static class SurfaceClassifier
    {
        [PersistedEnum("psiw.solidsharp.core.surfaceclassifier.surfacetype")]
        public enum SurfaceType
        {
            Plane,
            Cylinder,
            Cone,
            Sphere
        }

        public static SurfaceType Classify(IwTArray<TriangleSampleCentroidNormal> samples,
             bool doPlanes, bool doCylinders, bool doSpheres, bool doCones,
            double distanceTolerance, double maxRadius,
            int maxScoreSamples = 8000,
            double inlierSigmaMult = 2.5)
        {
            // A disabled fitter leaves a default result. That result is never compared, because
            // each comparison below checks the same flag.
            PlaneFitter.FitResult planeFitResult = new();
            if (doPlanes)
                planeFitResult = PlaneFitter.Fit(samples: samples, inlierSigmaMult: inlierSigmaMult);

            CylinderFitter.FitResult cylinderFitResult = new();
            if (doCylinders)
                cylinderFitResult = CylinderFitter.Fit(samples: samples, maxRadius: maxRadius,
                    axisSnapAngleDeg: 2.0, maxScoreSamples: maxScoreSamples, inlierSigmaMult: inlierSigmaMult);

            ConeFitter.FitResult coneFitResult = new ();
            if (doCones)
                coneFitResult = ConeFitter.Fit(samples: samples,
                                               maxRadius: maxRadius,
                                               axisSnapAngle: 1.0,
                                               maxScoreSamples: maxScoreSamples,
                                               inlierSigmaMult: inlierSigmaMult);

            SphereFitter.FitResult sphereFitResult = new();
            // The sphere fit uses at least 20000 samples, even when maxScoreSamples is smaller.
            if (doSpheres)
                sphereFitResult = SphereFitter.Fit(samples, 
                                                   maxRadius,
                                                   maxFitSamples: Math.Max( 20000, maxScoreSamples),  
                                                   inlierSigmaMult: inlierSigmaMult);

            SurfaceType surfaceType = SurfaceType.Plane;
            // The large starting value lets the first enabled candidate win when planes are off.
            double averageDeviation = 1.7976931348623158e+307;
            if (doPlanes)
            {
                averageDeviation = planeFitResult.AverageDeviation;
                surfaceType = SurfaceType.Plane;
            }
            if (doCylinders)
            {
                // A NaN deviation fails every < test. It is never chosen, and if the plane's
                // deviation is NaN, the plane result stands.
                if (cylinderFitResult.AverageDeviation < averageDeviation)
                {
                    surfaceType = SurfaceType.Cylinder;
                    averageDeviation = cylinderFitResult.AverageDeviation;
                }
            }

            if (doCones)
            {
                if (coneFitResult.AverageDeviation < averageDeviation)
                {
                    surfaceType = SurfaceType.Cone;
                    averageDeviation = coneFitResult.AverageDeviation;
                }
            }
            if (doSpheres)
            {
                if (sphereFitResult.AverageDeviation < averageDeviation)
                {
                    surfaceType = SurfaceType.Sphere;
                    averageDeviation = sphereFitResult.AverageDeviation;
                }
            }

            return surfaceType;
        }
    }
}
