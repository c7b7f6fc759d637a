using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.OpenGL
{
    /// <summary>
    /// The static part of GLSLShader: the view and projection state shared by every shader of a render
    /// pass, and the 4x4 matrix helpers. Matrices are column-major, element (r, c) at index r + 4c.
    /// </summary>
    public partial class GLSLShader
    {
        /// <summary>
        /// Sixteen entries hold one 4x4 matrix.
        /// </summary>
        public static Single[] ViewMatrixFloat = new Single[16]; // Stores the view matrix
        public static Single[] ProjectionMatrixFloat = new Single[16]; // Stores the projection matrix
        public static Double[] ViewMatrixDbl = new Double[16]; // Stores the view matrix
        public static Double[] ProjectionMatrixDbl = new Double[16]; // Stores the projection matrix
        public static IwVector3f EyePos = new IwVector3f(0, 1, 0); // Stores the eye position requested by effects
        public static IwVector3f LookAt = new IwVector3f(0, 1, 0);
        public static IwVector3f UpVector = new IwVector3f(0, 1, 0);
        public static IwVector3f LightPos = new IwVector3f(0, 1, 0); // Stores the light position requested by effects
        /// <summary>
        /// This is static, so it is shared by every shader within a render pass.
        /// </summary>
        public static Boolean m_eyePosition = false; // Stores if the eye position has already been supplied for this render pass

        /// <summary>
        /// result = a * b. The result must not be a or b.
        /// </summary>
        public static void Matrix4x4Mult(Single[] a, Single[] b, Single[] result)
        {
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    Single sum = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        sum += a[r + 4 * k] * b[k + 4 * c];
                    }
                    result[r + 4 * c] = sum;
                }
            }
        }

        /// <summary>
        /// result = m^-1 by Gauss-Jordan elimination with partial pivoting; returns false, leaving
        /// result unset, when m is singular.
        /// </summary>
        public static Boolean Matrix4x4Invert(Single[] m, Single[] result)
        {
            Double[,] w = new Double[4, 8];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    w[r, c] = m[r + 4 * c];
                }
                w[r, 4 + r] = 1.0;
            }
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 4; r++)
                {
                    if (Math.Abs(w[r, col]) > Math.Abs(w[pivot, col]))
                    {
                        pivot = r;
                    }
                }
                if (Math.Abs(w[pivot, col]) < 1e-12)
                {
                    return false;
                }
                for (int c = 0; c < 8; c++)
                {
                    (w[col, c], w[pivot, c]) = (w[pivot, c], w[col, c]);
                }
                Double scale = 1.0 / w[col, col];
                for (int c = 0; c < 8; c++)
                {
                    w[col, c] *= scale;
                }
                for (int r = 0; r < 4; r++)
                {
                    if (r != col && w[r, col] != 0.0)
                    {
                        Double f = w[r, col];
                        for (int c = 0; c < 8; c++)
                        {
                            w[r, c] -= f * w[col, c];
                        }
                    }
                }
            }
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    result[r + 4 * c] = (Single)w[r, 4 + c];
                }
            }
            return true;
        }
    }
}
