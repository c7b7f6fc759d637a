using System.Drawing;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using System;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public class IwLightSource
    {
        /// <summary>
        ///     Construct a light source with a point origin (crLightDirOrOrigin), 
        ///     or a direction from the world origin (crLightDirOrOrigin)
        /// </summary>
        /// <param name="crLightDirOrOrigin">Direction, or Origin</param>
        /// <param name="bIsPointLight">True:  is a point light, False: directional light</param>
        public IwLightSource(IwVector3d crLightDirOrOrigin, bool bIsPointLight)
        {

            m_vLightDirectionOrOrigin = crLightDirOrOrigin;
            m_bIsPointLightSource = bIsPointLight;

        }

        public IwVector3d m_vLightDirectionOrOrigin;

        public bool m_bIsPointLightSource;

    }

    /// <summary>
    /// Shades pixels by firing a view ray through each sample point. The color is ambient plus a
    /// diffuse term for each light. Shadow rays can be fired optionally.
    /// </summary>
    public class IwRayRenderer
    {

        IwRayTracer m_pRayTracer;



        IwTArray<IwLightSource> m_pLightSources
                     = new IwTArray<IwLightSource>();

        IwAxis2Placement m_sGeometryTransform, m_sGeometryInverse;

        IwExtent3d m_sViewVolume;
        int m_numXPixels;
        int m_numYPixels;
        int m_lSampleRate;
        bool m_bDoShadows;

        IwVector3d m_vBackgroundColor, m_vDefaultObjectColor, m_vAmbientColor;

        IwTArray<IwGridElement> m_apElements
                    = new IwTArray<IwGridElement>();
        IwTArray<double> m_adMinDistances
                    = new IwTArray<double>();
        IwTArray<double> m_adMaxDistances
                    = new IwTArray<double>();

        int m_lPixelsShaded;

        public IwRayRenderer(IwRayTracer pRayTracer,
            IwAxis2Placement crGeometryTransform,
            IwExtent3d crViewVolume,
            int lNumXPixels, int lNumYPixels)
        {
            m_pRayTracer = pRayTracer;
            m_sGeometryTransform = crGeometryTransform;
            m_sViewVolume = crViewVolume;
            m_numXPixels = lNumXPixels;
            m_numYPixels = lNumYPixels;
            m_lSampleRate = 1;
            m_bDoShadows = false;
            m_lPixelsShaded = 0;


            // The inverse is computed once here. Its Z axis supplies the view direction for every
            // ray.
            m_sGeometryTransform.Invert(
                ref m_sGeometryInverse);

            // Expand the viewing volume to a square.  This makes sure that the
            // rays appear symmetric about the z-axis.

            IwVector3d dim = m_sViewVolume.DiagonalVector;
            IwVector3d mid = m_sViewVolume.Evaluate(.5, .5, .5);

            double maxLength = Math.Max(dim.x, Math.Max(dim.y, dim.z));
            dim.x = dim.y = dim.z = maxLength;

            m_sViewVolume.SetMinMax(mid - dim / 2.0, mid + dim / 2.0);

        }

        public int GetPixelsShaded() { return m_lPixelsShaded; }

        public void RenderPixel(int lPixelX, int lPixelY,
            out IwVector3d rPixelColor)
        {

            IwVector3d viewVector = m_sGeometryInverse.ZAxis;
            // Pixel position as a fraction of the image. Pixel 50 of 100 gives 0.5.
            double oneXDistance = (1.0 * lPixelX) / m_numXPixels;
            double oneYDistance = (1.0 * lPixelY) / m_numYPixels;

            IwVector2d onePixelDistance = new IwVector2d(0, 0);
            // Sub-sample step. With 100 pixels and a sample rate of 2, the step is 0.005.
            onePixelDistance.x = 1.0 / (m_numXPixels * m_lSampleRate);
            onePixelDistance.y = 1.0 / (m_numYPixels * m_lSampleRate);

            IwVector3d localColor = new IwVector3d(0, 0, 0);
            rPixelColor = new IwVector3d(0, 0, 0);

            // Cast a ray through this pixel at the sample rate.

            for (int xSamples = 0; xSamples < m_lSampleRate; xSamples++)
            {

                for (int ySamples = 0; ySamples < m_lSampleRate; ySamples++)
                {


                    double viewX, viewY;

                    viewX = oneXDistance + xSamples * onePixelDistance.x;
                    viewY = oneYDistance + ySamples * onePixelDistance.y;

                    // A z parameter of 1 puts ray origins on the box face at maximum z.
                    IwVector3d rayPoint = m_sViewVolume.Evaluate(viewX, viewY, 1);

                    RenderRay(rayPoint, viewVector, out localColor);

                    rPixelColor += localColor;

                }
            }


            // Average over sampleRate squared samples. With a rate of 2, four colors are summed
            // and divided by 4.
            rPixelColor /= (m_lSampleRate * m_lSampleRate);
        }


        public void RenderRay(IwVector3d crRayPoint, IwVector3d crRayVector,
                out IwVector3d rRayColor)
        {

            // On a hit, solution entries 3 to 5 hold the hit point and entries 6 to 8 hold the
            // normal used for shading.
            IwSolution pEmptySolutionPvt = new IwSolution();

            m_pRayTracer.m_bHitAnyThing = false;

            // Prevent this node from being skipped.
            m_pRayTracer.m_pSkipNode = -1;

            bool bRayHitsSomething;

            m_pRayTracer.FireRay(crRayPoint, crRayVector,
                IwPoint.LARGE_INDEFINITE, out bRayHitsSomething,
                ref pEmptySolutionPvt,
                m_apElements, m_adMinDistances, m_adMaxDistances);



            // our answer... either the background color or the lighted result...



            if (!bRayHitsSomething)
            {
                rRayColor = m_vBackgroundColor;
                return;
            }

            // bump this up by one...
            m_lPixelsShaded++;

            // This is our hit object..
            int handled_int = (int)pEmptySolutionPvt.m_apNodes[0];

            IwVector3d intersectPoint = new IwVector3d(pEmptySolutionPvt.m_vStart[3],
                                                       pEmptySolutionPvt.m_vStart[4],
                                                       pEmptySolutionPvt.m_vStart[5]);
            IwVector3d normVector = new IwVector3d(pEmptySolutionPvt.m_vStart[6],
                                                   pEmptySolutionPvt.m_vStart[7],
                                                   pEmptySolutionPvt.m_vStart[8]);

            // Since our objects are initialized to empty
            // black, this will work for the "no light" case too...

            // We make the default ambient color 10% of the base color
            rRayColor = m_vAmbientColor;

            for (int i = 0; i < m_pLightSources.Size; ++i)
            {
                IwLightSource pLightSource = m_pLightSources[i];

                // Calculate the illum angle between the light and the surface.
                IwVector3d lightVector = pLightSource.m_vLightDirectionOrOrigin;
                if (pLightSource.m_bIsPointLightSource)
                {
                    lightVector = pLightSource.m_vLightDirectionOrOrigin - intersectPoint;
                    lightVector = lightVector / Math.Sqrt(lightVector.Dot(lightVector));
                }
                double illumAngle = lightVector.Dot(normVector);

                // Now, do a shadow ray...

                if (m_bDoShadows)
                {

                    // Create a vector from this point to the light source
                    IwVector3d pToLight = lightVector;

                    // NOTICE: THERE IS AN IMPLIED BARRIER HERE.  Certain surfaces MUCH be self-consistent,
                    // which means that IF the ray casting hits a surface, the surface MUST be lit.
                    // Of course, if the surface is pointing away from the light, certain ray-casting
                    // surfaces might fail to register a hit.


                    double coll = pToLight.Dot(normVector);
                    // Skip the hit element so the shadow ray does not strike its own surface. When
                    // the light is nearly tangent (|dot| < 0.2) the skip is dropped again.
                    m_pRayTracer.m_pSkipNode = handled_int;
                    if (Math.Abs(coll) < .2)
                        m_pRayTracer.m_pSkipNode = -1;

                    // Start the shadow ray slightly off the surface, moved 0.0001 times the light
                    // vector.
                    IwVector3d newp = intersectPoint + .0001 * pToLight;


                    // We only need to find something
                    m_pRayTracer.m_bHitAnyThing = true;

                    m_pRayTracer.FireRay(newp, pToLight,
                IwPoint.LARGE_INDEFINITE, out bRayHitsSomething,
                ref pEmptySolutionPvt,
                m_apElements,
                m_adMinDistances,
                m_adMaxDistances);

                    // If we hit something for real, means that this pixel is
                    // in shadow...

                    if (bRayHitsSomething)
                    {
                        // Anything between the point and the light removes this light's diffuse
                        // contribution.
                        illumAngle = 0.0;
                    }
                }

                // calculate the color...
                // Take only those normals that point towards us
                if (illumAngle > 0.0)
                {
                    // use the light color, just as we would for the OpenGL calculation...
                    rRayColor = rRayColor + illumAngle * m_vDefaultObjectColor;
                }
            }

            // Clamp the color so that we don't have saturation levels...
            if (rRayColor.x > 1.0)
                rRayColor.x = 1.0;
            if (rRayColor.y > 1.0)
                rRayColor.y = 1.0;
            if (rRayColor.z > 1.0)
                rRayColor.z = 1.0;

        }

        /// <summary>
        ///     Add a light source, using a direction vector like OpenGL.  
        ///     The light direction is specified from the point of view to the model.  
        ///     To create a vector specifying the direction from the model to the view, 
        ///     you have to negate the vector (this should be generalized to floodlights).
        /// </summary>
        /// <param name="pLightSource">Direction from the Axis to the light</param>
        public void AddLightSource(IwLightSource pLightSource)
        {
            m_pLightSources.Add(pLightSource);
        }



        public void SetSampleRate(int lSampleRate) { m_lSampleRate = lSampleRate; }

        /// <summary>
        /// Ambient is 10% of the object color. For example, (1, 0.5, 0) gives (0.1, 0.05, 0).
        /// </summary>
        public void DoRender(bool bDoShadows, IwVector3d crBackgroundColor,
            IwVector3d crDefaultObjectColor)
        {
            m_bDoShadows = bDoShadows;
            m_vBackgroundColor = crBackgroundColor;
            m_vDefaultObjectColor = crDefaultObjectColor;
            m_vAmbientColor = crDefaultObjectColor / 10.0;
        }
    }
}
