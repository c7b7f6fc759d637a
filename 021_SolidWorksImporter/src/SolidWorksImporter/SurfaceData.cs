/*
 * Holds the raw B-spline definition of one imported face, plus approximation options and flags
 * that say which derived objects need rebuilding. CreateSurfaceFromData builds the base surface
 * from the stored grid, knots and multiplicities when none exists or the base-surface flag is set.
 * The result goes through SetBaseSurf, which disposes the previous surface, clears that flag and
 * marks the SubD for update. SetApproxSurf does the same for the approximated surface.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Linq;

namespace SolidWorksImporter
{
    public class SurfaceData
    {
        // Data from solidworks surface
        public IwVector3d[,] m_ptGrid;
        /// <summary>
        /// When this is null, or every weight is exactly 1.0, CreateSurfaceFromData builds a
        /// nonrational surface.
        /// </summary>
        public double[,] m_weightGrid;

        public IwTArray<double> m_UKnots;
        public IwTArray<double> m_VKnots;
        public IwTArray<int> m_UMults;
        public IwTArray<int> m_VMults;

        public IwExtent2d m_UVSurfDomain;
        public IwExtent2d m_UVFaceDomain;

        public int m_UOrder;
        public int m_VOrder;
        public int m_swFaceID;
        public string m_persistentReference;
        public bool m_faceSenseOpposite;
        public bool m_surfaceSameOrientation;
        /// <summary>
        /// Makes CreateSurfaceFromData exchange U and V before reparameterizing and then exchange
        /// them back.
        /// </summary>
        public bool m_isCone;

        // Extra approx options from the UI
        public bool m_approx;
        public bool m_forceApprox;
        public bool m_addBoundaryKnots;
        public bool m_flipNormals;
        public int m_UApprox;
        public int m_VApprox;

        // These are created from the data above
        public IwBSplineSurface m_baseSurface;
        public IwBSplineSurface m_approxSurface;

        // Flag indicating that the data has changed
        public bool m_updateBaseSurface;
        /// <summary>
        /// Every update flag starts out true in the full constructor. The Set methods clear the
        /// flag for what they set.
        /// </summary>
        public bool m_updateApproxSurface;
        public bool m_updateSubd;
        public bool m_updateUI;
        public bool m_bAlreadyProcessed;

        #region SurfaceData
        /// <summary>
        /// Approximation defaults to off at 4 by 4. The base, approx, SubD and UI update flags are
        /// all set, so the first CreateSurfaceFromData call builds the surface.
        /// </summary>
        public SurfaceData(IwVector3d[,] inPtGrid,
            double[,] intWeightGrid,
            IwTArray<double> inUKnots,
            IwTArray<double> inVKnots, 
            IwTArray<int> inUMults,
            IwTArray<int> inVMults,
            IwExtent2d inUVSurfDomain,
            IwExtent2d inUVFaceDomain, 
            bool faceSenseOpposite,
            bool isCone,
            int inUOrder,
            int inVOrder,
            bool inSurfaceSameOrientation,
            int inSwFaceID,
            string inPersistentReference)
        {
            m_ptGrid = inPtGrid;
            m_weightGrid = intWeightGrid;
            m_UKnots = inUKnots;
            m_VKnots = inVKnots;
            m_UMults = inUMults;
            m_VMults = inVMults;
            m_UVSurfDomain = inUVSurfDomain;
            m_UVFaceDomain = inUVFaceDomain;
            m_faceSenseOpposite = faceSenseOpposite;
            m_isCone = isCone;
            m_UOrder = inUOrder;
            m_VOrder = inVOrder;
            m_surfaceSameOrientation = inSurfaceSameOrientation;
            m_swFaceID = inSwFaceID;
            m_persistentReference = inPersistentReference;

            m_approx = false;
            m_forceApprox = false;
            m_addBoundaryKnots = false;
            m_flipNormals = false;
            m_UApprox = 4;
            m_VApprox = 4;
            m_baseSurface = null;

            m_updateBaseSurface = true;
            m_updateApproxSurface = true;
            m_updateSubd = true;
            m_updateUI = true;
            m_bAlreadyProcessed = false;
        }
        /// <summary>
        /// Creates an entry that holds only the persistent reference and is already marked as
        /// processed. It has no grid, knots or orders.
        /// </summary>
        public SurfaceData(string persistentReference)
        {
            m_persistentReference = persistentReference;
            m_baseSurface = null;
            m_bAlreadyProcessed = true;
        }
        /// <summary>
        /// Stores the UI options and clears m_updateUI. It does not set any surface update flag and
        /// does not touch m_forceApprox.
        /// </summary>
        public void SetUI(bool inApprox,
                          bool inAddBoundaryKnots,
                          bool inFlipNormals,
                          int inUApprox,
                          int inVApprox)
        {
            m_approx = inApprox;
            m_addBoundaryKnots = inAddBoundaryKnots;
            m_flipNormals = inFlipNormals;
            m_UApprox = inUApprox;
            m_VApprox = inVApprox;
            m_updateUI = false;
        }

        /// <summary>
        /// Takes ownership of inSurf after disposing any previous base surface. It marks the SubD
        /// as needing an update, because the surface it depends on has changed.
        /// </summary>
        public void SetBaseSurf(IwBSplineSurface inSurf)
        {
            if (m_baseSurface != null)
            {
                m_baseSurface.Dispose();
                m_baseSurface = null;
            }

            m_baseSurface = inSurf;
            m_updateBaseSurface = false;
            m_updateSubd = true;
        }
        public void SetApproxSurf(IwBSplineSurface inSurf)
        {
            if (m_approxSurface != null)
            {
                m_approxSurface.Dispose();
                m_approxSurface = null;
            }

            m_approxSurface = inSurf;
            m_updateApproxSurface = false;
            m_updateSubd = true;
        }
        #endregion

        /// <summary>
        /// Example of the form choice: weights {1, 1, 0.7071, 1} give RationalNonUniform, while
        /// all-1.0 weights or a null grid give Nonrational. If creation throws, the method returns
        /// and the existing surface and flags stay as they were.
        /// </summary>
        public void CreateSurfaceFromData(bool skipTagging = false)
        {
            // Create surface.
            if (m_baseSurface == null || m_updateBaseSurface == true)
            {
                IwBSplineSurface surf = null;
                try
                {
                    IwBSplineSurface.CreateCanonical(m_UOrder,
                                 m_VOrder,
                                 m_ptGrid,
                                 (m_weightGrid != null && m_weightGrid.Cast<double>().Any(w => w != 1.0)) ? IwBSplineSurfaceForm.RationalNonUniform : IwBSplineSurfaceForm.Nonrational,
                                 m_UMults,
                                 m_VMults,
                                 m_UKnots,
                                 m_VKnots,
                                 IwKnotType.NotaKnot,
                                 m_weightGrid,
                                 null,
                                 out surf); 
                }
                catch (Exception)
                {
                    return;
                }

                    // For a cone, m_UVSurfDomain is applied while U and V are exchanged, and the
                    // original parameter order is restored afterwards.
                    if (m_isCone)
                        surf.SwapUV();

                    surf.Reparameterize(m_UVSurfDomain);

                    if (m_isCone)
                        surf.SwapUV();

                    // Applied after the domain is set, so the surface's final U and V follow the
                    // face's orientation.
                    if (!m_surfaceSameOrientation)
                        surf.SwapUV();


                // Add an attribute to use when tagging surfaces.
                if ( !skipTagging )
                {
                    IwGenericAttribute attr = new IwGenericAttribute( 340, IwAttributeBehaviorType.UV, null, null, null );
                    attr.SetString( m_persistentReference );
                    surf.AddAttribute( attr );
                }
                SetBaseSurf(surf);
            }
        }
    }

}
