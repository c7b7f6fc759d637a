using System;

using Teltazo.SolidsSharp.Core;


namespace Teltazo.SolidsSharp.Surface
{
    /// <summary>
    /// An IwUVTransformSurface is a component of an IwBrep that adjusts
    /// the extents of an already-existing IwSurface's UV domain.
    /// </summary>
	public class IwUVTransformSurface : IwSurface
	{
        #region fields
        #region protected fields
        /// <summary>
        /// The surface to be evaluated.
        /// </summary>
        protected IwSurface m_sSurface;
        /// <summary>
        /// The UV domain of this surface.
        /// </summary>
        protected IwPeriodicUVDomain m_sInputUV;
        /// <summary>
        /// A flag indicating whether or not the u and v
        /// directions have been swapped with this transform.
        /// </summary>
        protected bool m_bSwappedUV;
        /// <summary>
        /// A flag indicating whether or not the u direction
        /// has been inverted (multiplied by -1).
        /// </summary>
        protected bool m_bInvertedU;
        /// <summary>
        /// A flag indicating whether or not the v direction
        /// has been inverted (multiplied by -1).
        /// </summary>
        protected bool m_bInvertedV;
        /// <summary>
        /// The matrix representing the transformation.
        /// </summary>
        protected IwMatrix m_mUVTransform = new IwMatrix(3, 3);
        /// <summary>
        /// Flag indicating whether or not m_mUVTransform is an identity matrix.
        /// </summary>
        protected bool m_bIsIdentity = true;
        #endregion protected fields
        #endregion fields
        /// <summary>
        /// Accepts the IwSurface to be evaluated.
        /// </summary>
        /// <param name="sSurf"></param>
        public IwUVTransformSurface(IwSurface sSurf)
        {
            // The matrix starts as identity, so parameters pass straight through until a transform
            // is set.
            m_sSurface = sSurf;
            m_mUVTransform.MakeIdentity();
            if (m_sSurface != null)
            {
                m_sInputUV = m_sSurface.PeriodicUVDomain;
            }
        }
        #region properties
        public IwSurface Surface
        {
            get { return m_sSurface; }
            // Changing the wrapped surface recomputes the domain from the new surface's own
            // domain.
            set
            {
                m_sSurface = value;
                ComputeUVDomain();
            }
        }
        public bool HasSwappedUV
        {
            get { return m_bSwappedUV; }
        }
        public bool IsUInverted
        {
            get { return m_bInvertedU; }
        }
        public bool IsVInverted
        {
            get { return m_bInvertedV; }
        }
        public bool IsIdentity
        {
            get { return m_bIsIdentity; }
        }
        #endregion properties
        #region public methods
        /// <summary>
        /// Resets the UV Transformation Matrix with identity values.
        /// </summary>
        public void ResetTransform()
        {
            // This resets the matrix and all three flags together, so nothing is left marked as
            // swapped or inverted after the reset.
            m_mUVTransform.MakeIdentity();
            m_bIsIdentity = true;

            m_bSwappedUV = false;
            m_bInvertedU = false;
            m_bInvertedV = false;

            // With no surface attached, the previous input domain is kept.
            if (m_sSurface != null)
            {
                m_sInputUV = m_sSurface.PeriodicUVDomain;
            }
        }
        /// <summary>
        /// Evaluates the Transform Matrix and determines
        /// whether it should be considered an identity matrix or not.
        /// </summary>
        protected void CheckIdentity()
        {
            // Entries are compared exactly, with no tolerance, so a value within rounding of 1.0
            // or 0.0 still makes the matrix non-identity. The scan returns on the first mismatch.
            for (int i = 0; i < m_mUVTransform.NumberRows; i++)
            {
                for (int j = 0; j < m_mUVTransform.NumberColumns; j++)
                {
                    if (i == j)
                    {
                        //Should be 1.0 along diagonal
                        if (m_mUVTransform[i, j] != 1.0)
                        {
                            m_bIsIdentity = false;
                            return;
                        }
                    }
                    if (i != j)
                    {
                        //Anything else should be 0.0
                        if (m_mUVTransform[i, j] != 0.0)
                        {
                            m_bIsIdentity = false;
                            return;
                        }
                    }
                }
            }

            m_bIsIdentity = true;
        }
        /// <summary>
        /// Adjusts parameter space of this UVTransform surface to match
        /// what the transformation matrix specifies.
        /// </summary>
        protected void ComputeUVDomain()
        {
            // For an identity transform, the input domain is the wrapped surface's own domain.
            IwPeriodicUVDomain sTempUVDomain = m_sSurface.PeriodicUVDomain;

            if (m_bIsIdentity)
            {
                m_sInputUV = sTempUVDomain;
                return;
            }

            IwMatrix mInverse = new IwMatrix(m_mUVTransform);
            // A non-identity transform must be invertible, otherwise parameters could not be
            // mapped back.
            IwAssert.IsTrue(mInverse.Invert());

            IwTArray<double> aUVarray = new IwTArray<double>(3, 3);
            IwTArray<double> aUV = new IwTArray<double>(3);

            IwVector2d sNewMin = new IwVector2d();
            //Transform surface's minimum UV pair
            aUVarray[0] = sTempUVDomain.Min.x;
            aUVarray[1] = sTempUVDomain.Min.y;
            // The third homogeneous component is 1 so that column 2 of the matrix acts as a
            // translation.
            aUVarray[2] = 1.0;
            mInverse.MultiplyVector(aUVarray, aUV);
            sNewMin.x = aUV[0];
            sNewMin.y = aUV[1];


            IwVector2d sNewMax = new IwVector2d();
            //Transform surface's maximum UV pair
            aUVarray[0] = sTempUVDomain.Max.x;
            aUVarray[1] = sTempUVDomain.Max.y;
            aUVarray[2] = 1.0;
            mInverse.MultiplyVector(aUVarray, aUV);
            sNewMax.x = aUV[0];
            sNewMax.y = aUV[1];
        }
        #region evaluators
        /// <summary>
        /// Returns the UVDomain of this UV transform surface.
        /// </summary>
        public override IwPeriodicUVDomain PeriodicUVDomain
        {
            get { return m_sInputUV; }
        }
        /// <summary>
        /// Returns the actual surface's UVDomain (the output
        /// UVDomain of this UV transform surface if it
        /// had no transformations.)
        /// </summary>
        /// <returns></returns>
        public IwPeriodicUVDomain GetOutputUVDomain()
        {
            if (m_sSurface == null)
            {
                IwAssert.Fails();
            }
            return m_sSurface.PeriodicUVDomain;
        }
        /// <summary>
        /// Takes a point in the parameter space of this UV Transform surface
        /// and transforms is so that it applies to the parameter space
        /// of the actual surface.
        /// </summary>
        /// <param name="sUV"></param>
        public IwVector2d TransformParameter(IwVector2d sUV)
        {
            IwVector2d sResult = new IwVector2d();

            // Parameters are treated as homogeneous vectors (u, v, 1) multiplied by the 3x3
            // matrix. For example, with scale 2 and translation 1 in U, u = 0.5 maps to 2 * 0.5 +
            // 1 = 2.
            IwTArray<double> aUVarray = new IwTArray<double>(3);
            IwTArray<double> aResult = new IwTArray<double>(3);

            aUVarray.SetSize(3);
            aUVarray[0] = sUV.x;
            aUVarray[1] = sUV.y;
            aUVarray[2] = 1.0;

            m_mUVTransform.MultiplyVector(aUVarray, aResult);
            sResult.x = aResult[0];
            sResult.y = aResult[1];

            return sResult;
        }
        /// <summary>
        /// Swap U and V directions; changes the output UV domain.
        /// </summary>
        public override void SwapUV()
        {
            // Swapping twice restores the original matrix, so the flag is toggled rather than set.
            m_bSwappedUV = !m_bSwappedUV;
            IwMatrix mTemp = new IwMatrix(3, 3);
            // Row 0 is copied to row 1 and row 1 to row 0. Row 2, the homogeneous row, is copied
            // to itself.
            for (int i = 0, icount = 1; i < 3; i++)
            {
                if (i == 2)
                {//Translational values stay in same spots
                    icount = 2;
                }
                for (int j = 0; j < 3; j++)
                {
                    mTemp[icount, j] = m_mUVTransform[i, j];
                }
                icount -= 1;
            }
            m_mUVTransform = mTemp;
            // The identity flag and the domain depend on the matrix, so both are refreshed after
            // every change to it.
            CheckIdentity();
            ComputeUVDomain();
        }
        /// <summary>
        /// Inverts either the U direction or V direction of the domain.
        /// This modifies the scale values by multiplying by
        /// negative one. The output UV domain
        /// will adjust accordingly.
        /// </summary>
        /// <param name="bU">True to invert U.</param>
        /// <param name="bV">True to invert V.</param>
        public void InvertParameter(bool bU, bool bV)
        {
            // The swap is undone first so that row 0 is the U row and row 1 the V row while they
            // are negated. The swap is then reapplied.
            bool bSwappedUV = m_bSwappedUV;

            if (bSwappedUV)
            {//Need to set m_bSwappUV to false to invert values properly
                SwapUV();
            }

            if (bU)
            {
                // Each call toggles the inversion, so inverting the same direction twice restores
                // it.
                m_bInvertedU = !m_bInvertedU;
                for (int i = 0; i < m_mUVTransform.NumberColumns; i++)
                {
                    // The whole row is negated, including the translation in column 2. For
                    // example, u' = 2u + 1 becomes u' = -2u - 1.
                    m_mUVTransform[0, i] *= -1.0;
                }
            }
            if (bV)
            {
                m_bInvertedV = !m_bInvertedV;
                for (int i = 0; i < m_mUVTransform.NumberColumns; i++)
                {
                    m_mUVTransform[1, i] *= -1.0;
                }
            }

            if (bSwappedUV)
            {
                SwapUV();
            }

            CheckIdentity();
            ComputeUVDomain();
        }
        /// <summary>
        /// Overrides this UVTransform surface's current
        /// transformation matrix with an affine transformation matrix.
        /// </summary>
        /// <param name="dScaleU"></param>
        /// <param name="dTranslU"></param>
        /// <param name="dScaleV"></param>
        /// <param name="dTranslV"></param>
        public void SetDomainAffineTransform(double dScaleU, double dTranslU,
            double dScaleV, double dTranslV)
        {
            // The flags are captured before ResetTransform clears them, so that the new affine map
            // can be inverted and swapped the same way as before.
            bool bSwappedUV = m_bSwappedUV;
            bool bInvertedU = m_bInvertedU;
            bool bInvertedV = m_bInvertedV;

            ResetTransform();
            m_mUVTransform[0, 0] = dScaleU;
            m_mUVTransform[0, 2] = dTranslU;
            m_mUVTransform[1, 1] = dScaleV;
            m_mUVTransform[1, 2] = dTranslV;
 
            // The inversion is applied before the swap, matching the order InvertParameter itself
            // assumes.
            InvertParameter(bInvertedU, bInvertedV);
            if (bSwappedUV)
            {
                SwapUV();
            }

            CheckIdentity();
            // When no inversion or swap was reapplied, nothing else has recomputed the domain, so
            // it is done here.
            if (!bInvertedU && !bInvertedV && !bSwappedUV)
            {
                ComputeUVDomain();
            }
        }
        /// <summary>
        /// Overrides this UVTransform surface's current
        /// transform matrix with an affine transformation matrix
        /// given the input and output UV domains.
        /// This transformation will keep the UV direction
        /// of the parameter space the same.
        /// </summary>
        /// <param name="sInputUV"></param>
        /// <param name="sOutputUV"></param>
        public void SetDomainAffineTransform(IwPeriodicUVDomain sInputUV,
            IwPeriodicUVDomain sOutputUV)
        {
            bool bSwappedUV = m_bSwappedUV;
            bool bInvertedU = m_bInvertedU;
            bool bInvertedV = m_bInvertedV;

            ResetTransform();

            IwVector2d sInputParam = sInputUV.DiagonalVector;
            IwVector2d sOutputParam = sOutputUV.DiagonalVector;

            // This is the scale per direction, the output extent divided by the input extent. A
            // zero-width input direction gives an infinite or NaN scale rather than an exception.
            double dU = sOutputParam.x / sInputParam.x;
            double dV = sOutputParam.y / sInputParam.y;

            m_mUVTransform[0, 0] = dU;
            // The translation maps the input minimum onto the output minimum. For example, input U
            // [0, 1] and output U [2, 6] give a scale of 4 and a translation of 2 - 4 * 0 = 2.
            m_mUVTransform[0, 2] = sOutputUV.Min.x - (dU * sInputUV.Min.x);
            m_mUVTransform[1, 1] = dV;
            m_mUVTransform[1, 2] = sOutputUV.Min.y - (dV * sInputUV.Min.y);

            InvertParameter(bInvertedU, bInvertedV);
            if (bSwappedUV)
            {
                SwapUV();
            }
            
            CheckIdentity();
            if (!bInvertedU && !bInvertedV && !bSwappedUV)
            {
                ComputeUVDomain();
            }
        }
        /// <summary>
        /// Overrides this UVTransform surface's current
        /// transform matrix with an affine transformation matrix
        /// given the input UV domain.
        /// This transformation will keep the UV direction
        /// of the parameter space the same.
        /// </summary>
        /// <param name="sInputUV"></param>
        public void SetDomainAffineTransform(IwPeriodicUVDomain sInputUV)
        {
            // This overload needs a surface attached, because the output domain is taken from it.
            IwAssert.IsTrue(m_sSurface != null);
            SetDomainAffineTransform(sInputUV, m_sSurface.PeriodicUVDomain);
        }
        /// <summary>
        /// Manually set values of internal variables
        /// in a IwUVTransformSurface.
        /// </summary>
        /// <param name="mTransform">The transform matrix.</param>
        /// <param name="bUVSwapped">Whether or not U and V have been swapped.</param>
        /// <param name="bUInverted">Whether or not U has been inverted.</param>
        /// <param name="bVInverted">Whether or not V has been inverted.</param>
        public void SetTransformSettings(IwMatrix mTransform, bool bUVSwapped, bool bUInverted,
            bool bVInverted)
        {
            m_bSwappedUV = bUVSwapped;
            m_bInvertedU = bUInverted;
            m_bInvertedV = bVInverted;
            // The matrix is stored as passed, so later changes through this object act on the
            // caller's instance. The flags are taken as given and are not checked against the
            // matrix.
            m_mUVTransform = mTransform;
            CheckIdentity();
            ComputeUVDomain();
        }
        /// <summary>
        /// Returns the current UV transformation settings.
        /// </summary>
        /// <param name="mTransform">The transform matrix.</param>
        /// <param name="bUVSwapped">Whether or not U and V have been swapped.</param>
        /// <param name="bUInverted">Whether or not U has been inverted.</param>
        /// <param name="bVInverted">Whether or not V has been inverted.</param>
        public void GetTransformSettings(out IwMatrix mTransform, out bool bUVSwapped,
            out bool bUInverted, out bool bVInverted)
        {
            bUVSwapped = m_bSwappedUV;
            bUInverted = m_bInvertedU;
            bVInverted = m_bInvertedV;
            // A copy is returned so that callers cannot change the transform without going through
            // the setters.
            mTransform = new IwMatrix(m_mUVTransform);
        }
        /// <summary>
        /// Evaluates the 3d point which corresponds to the given parameter
        /// value in the UV space.
        /// </summary>
        /// <param name="crUV">The input parameter value.</param>
        /// <param name="rPoint">The position in 3d space.</param>
        public override void EvaluatePoint(IwVector2d crUV, out IwVector3d rPoint)
        {
            //Transform parameter
            crUV = TransformParameter(crUV);
            //Evaluate surface
            m_sSurface.EvaluatePoint(crUV, out rPoint);
        }
        /// <summary>
        /// Evaluates the 3d point and normal which correspond to the given
        /// parameter value in the UV space.
        /// </summary>
        /// <param name="crUV">The input parameter value.</param>
        /// <param name="surfacePoint">The position in 3d space.</param>
        /// <param name="rSurfaceNormal">The normal vector at that point.</param>
        public override void EvaluateNormal(IwVector2d crUV, bool bUFromLeft, bool bVFromLeft,
            out IwVector3d surfacePoint, out IwVector3d rSurfaceNormal)
        {
            //Transform parameter
            crUV = TransformParameter(crUV);
            //Evaluate surface
            m_sSurface.EvaluateNormal(crUV, bUFromLeft, bVFromLeft, out surfacePoint, out rSurfaceNormal);
        }
        /// <summary>
        /// Evaluates the surface (and its partial derivatives).
        /// </summary>
        /// <param name="crUV">The input parameter value.</param>
        /// <param name="lHighestUDeriv">The highest derivative evaluation required in the u direction.
        ///    A value of zero results in evaluation of the underlying
        ///    surface without derivatives.</param>
        /// <param name="lHighestVDeriv">The highest derivative evaluation required in the v direction.
        ///    A value of zero results in evaluation of the underlying
        ///    surface without derivatives.</param>
        /// <param name="bUFromLeft"> True if a point in the u direction is evaluated from the left.</param>
        /// <param name="bVFromLeft"> True if a point in the v direction is evaluated from the left.</param>
        /// <param name="bOnlyUpperHalf"> True if only the upper half of the derivative array is needed
        ///    by the caller.  (This is an optimization so that no derivatives
        ///    are computed that will not be used.)</param>
        /// <param name="aDerivatives">A two-dimensional derivative array given as
        ///    [0..UDeg][0..VDeg], where [DU][DV] is the partial derivative DU times WithRespectTo U
        ///    and DV times WithRespectTo V.  For example, the
        ///    point is in [0][0], the two principal tangents are in [1][0] and [0][1].  The
        ///    calling function must create the array of the correct size.</param>
        public override void Evaluate(IwVector2d crUV, int lHighestUDeriv, int lHighestVDeriv,
            bool bUFromLeft, bool bVFromLeft,
            bool bOnlyUpperHalf, IwVector3d[,] aDerivatives)
        {
            //Transform parameter
            crUV = TransformParameter(crUV);
            //Evaluate surface at parameter
            m_sSurface.Evaluate(crUV, lHighestUDeriv, lHighestVDeriv, bUFromLeft, bVFromLeft,
                bOnlyUpperHalf, aDerivatives);

            //Propagate derivatives up to apply chain rule
            IwVector3d[,] aTempDerivatives = new IwVector3d[aDerivatives.GetLength(0),
                aDerivatives.GetLength(1)];
            // The derivative array must be square, because a swap transposes it.
            IwAssert.IsTrue(aDerivatives.GetLength(0) == aDerivatives.GetLength(1));
            double dCu; double dCv;

            // Without a swap, the scale factors lie on the diagonal. After a swap they move to the
            // off-diagonal entries of the exchanged rows.
            if (!m_bSwappedUV)
            {
                dCu = m_mUVTransform[0, 0];
                dCv = m_mUVTransform[1, 1];
            }
            else
            {
                dCu = m_mUVTransform[1, 0];
                dCv = m_mUVTransform[0, 1];
            }

            for (int i = 0; i < aTempDerivatives.GetLength(0); i++)
            {
                for (int j = 0; j < aTempDerivatives.GetLength(1); j++)
                {
                    if (m_bSwappedUV)
                    {
                        // This applies the chain rule. The i-th U derivative picks up the U scale
                        // to the power i, and the j-th V derivative the V scale to the power j.
                        // For example, with scales 2 and 3, entry [2,1] is multiplied by 4 * 3 =
                        // 12. After a swap, the source indices are transposed.
                        aTempDerivatives[i, j] = Math.Pow(dCu, i) * Math.Pow(dCv, j) * aDerivatives[j, i];
                    }
                    else
                    {
                        aTempDerivatives[i, j] = Math.Pow(dCu, i) * Math.Pow(dCv, j) * aDerivatives[i, j];
                    }
                }
            }
            // The results go through a temporary array, because a transposed read would otherwise
            // overwrite entries still to be read.
            Array.Copy(aTempDerivatives, aDerivatives, aDerivatives.GetLength(0) * aDerivatives.GetLength(1));
        }//method Evaluate
        #endregion evaluators
        #endregion public methods
    }//class IwUVTransformSurface
}//namespace Teltazo.SolidsSharp.Surface
