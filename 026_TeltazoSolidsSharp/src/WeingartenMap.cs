/*
 * Computes surface curvature from a gradient and a 3x3 Hessian, as for a level set of a scalar
 * field. The constructor builds the map W once by projecting the Hessian onto the tangent plane
 * and scaling it by the inverse gradient length. Gauss and mean curvature come from a determinant
 * and a trace of W. K1 and K2 solve the quadratic those two values define, and the directions come
 * from an eigen decomposition of W. Results are cached behind dirty flags that only the
 * constructor sets, so each value is computed at most once per instance.
 */
using System;
using Teltazo.SolidsSharp.Core;

public class WeingartenMap {
    private IwVector3d m_normal;
    private IwMatrix   m_nnT = new IwMatrix(3, 3);
    private IwMatrix   m_w   = new IwMatrix(3, 3);

    private IwVector3d m_k1dir;
    private IwVector3d m_k2dir;
    private double     m_kg;
    private double     m_km;
    private double     m_k1;
    private double     m_k2;

    /// <summary>
    /// Each flag starts true in the constructor and is cleared once its value is computed; nothing
    /// sets it again.
    /// </summary>
    private bool       m_kgIsDirty;
    private bool       m_kmIsDirty;
    private bool       m_kpAreDirty;
    private bool       m_kdirAreDirty;
    
    public WeingartenMap( IwVector3d grad, IwMatrix hess ) {
        // A zero-length gradient makes this infinite and the normal non-finite.
        double inv_mag = 1 / grad.Length();
        m_normal       = grad * inv_mag;

        IwMatrix I = new IwMatrix(3,3);
        I.MakeIdentity();
        /* outer product of normal with transpose */
        for (int j=0; j<3; j++) {
            for (int k=0; k<3; k++) {
                m_nnT[j,k] = m_normal[j]*m_normal[k];
            }
        }
        // I - nnT removes the normal component, so W = (I - nnT)·hess/|grad|. For example, f =
        // x²+y²+z² at radius r has gradient length 2r and Hessian 2I, which gives W = (I - nnT)/r.
        IwMatrix temp = I.CreateSubtract(m_nnT);
        m_w = temp.Multiply(hess);
        m_w.MultiplyAllElementsByValue(inv_mag);
        m_kgIsDirty  = true;
        m_kmIsDirty  = true;
        m_kpAreDirty = true;
        m_kdirAreDirty = true;
      
    }

    public double GaussCurvature() { 
        if (m_kgIsDirty) {
            double det;
            /* outer prod of normal with normal transposed */
            IwMatrix nnT = new IwMatrix(3, 3);
            for (int j=0; j<3; j++)
                for (int k=0; k<3; k++)
                    nnT[j,k] = m_normal[j]*m_normal[k];

            // Adding nnT fills in the normal direction that W collapses, so the determinant
            // measures the tangent part; the sphere example gives 1/r².
            IwMatrix sum = m_w.CreateAdd(nnT);
            sum.Compute3x3Determinant(out det);
            m_kg = det;
            m_kgIsDirty = false;
        }

        return m_kg;
    }
    
    public double MeanCurvature() {
        if (m_kmIsDirty) {
            // This is the full trace, not half of it; the sphere example gives 2/r.
            m_km = m_w[0,0] + m_w[1,1] + m_w[2,2];
            m_kmIsDirty = false;
        }

        return m_km;
    }

    public double K1() {
        updateKp();
        return m_k1;
    }

    public double K2() {
        updateKp();
        return m_k2;
    }

    public IwVector3d K1Dir() {
        extractEigenvectors();
        return m_k1dir;
    }
    public IwVector3d K2Dir() {
        extractEigenvectors();
        return m_k2dir;
    }

    private void updateKp() {
        if (m_kpAreDirty) {
            // k1 and k2 are the roots of x² - trace·x + K = 0, so the sphere example gives temp =
            // 0 and k1 = k2 = 1/r. A negative discriminant makes Math.Sqrt return NaN.
            double temp = 0.5 * Math.Sqrt(MeanCurvature()*MeanCurvature() - 4*GaussCurvature());
            m_k1 = 0.5 * MeanCurvature() + temp;
            m_k2 = 0.5 * MeanCurvature() - temp;
            // Orders the pair so that k1 has the larger magnitude.
            if (Math.Abs(m_k1) < Math.Abs(m_k2)) 
                IwMath.Swap( ref m_k1, ref m_k2 );

            m_kpAreDirty = false;
        }
    }

    private void extractEigenvectors() {
        if (m_kdirAreDirty) {
            double[] evals = new double[3];
            IwVector3d[] evecs = new IwVector3d[3];
            int nRots;
            /* get eigenvector from data matrix */
            m_w.Compute3x3EigenVectors(out nRots, evals, evecs);
            
            /* select direction with smallest curvature */
            int min = 0;
            // This large start value lets the loop find the eigenvalue of smallest magnitude,
            // which is taken as the normal direction and dropped.
            double cmin = 1.7976931348623158e+307;
            for (int i=0; i<3; i++) {
                if (Math.Abs(evals[i]) < cmin) {
                    cmin = Math.Abs(evals[i]);
                    min = i;
                }
            }

            /* set principal directions and curvatures */
            int second = (min + 1) % 3;
            int third  = (min + 2) % 3;

            // Puts the larger-magnitude eigenvalue first, the same order updateKp uses.
            if (Math.Abs(evals[second]) < Math.Abs(evals[third])) 
                IwMath.Swap(ref second, ref third);

            // This also overwrites m_k1 and m_k2 with the eigenvalues, without clearing
            // m_kpAreDirty.
            m_k1 = evals[second];
            m_k2 = evals[third];

            m_k1dir = evecs[second];
            m_k2dir = evecs[third];
            m_kdirAreDirty = false;
      }
    }
}
