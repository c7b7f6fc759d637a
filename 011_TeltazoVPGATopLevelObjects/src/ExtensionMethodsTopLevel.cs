/*
 * Converts between the drawing, Avalonia and Iw color types, and between 4x4 matrices, flat
 * 16-element arrays and Iw matrices, always in row-major order. Unproject turns a screen point
 * into world space by mapping it to normalized device coordinates and applying inverse matrices.
 * Project goes the other way, dividing by w and mapping back to pixels. The second Unproject
 * reuses per-thread buffers instead of allocating on each call.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using static System.Formats.Asn1.AsnWriter;

using Avalonia.Media;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Summary description for ExtensionMethods.
    /// </summary>
    public static class ExtensionMethodsTopLevel
    {
        /// <summary>
        /// Copies alpha and the three color channels unchanged, so converting one way and back
        /// returns the same ARGB bytes.
        /// </summary>
        public static Avalonia.Media.Color ToWPFColor(this System.Drawing.Color c)
        {
            return Avalonia.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
        }
        public static System.Drawing.Color ToDrawingColor(this Avalonia.Media.Color c)
        {
            return System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B);
        }
        public static IwColor ToIwColor(this System.Drawing.Color c)
        {
            return IwColor.FromArgb(c.A, c.R, c.G, c.B);
        }
        public static System.Drawing.Color ToSystemDrawing(this IwColor c)
        {
            return System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B);
        }
        /// <summary>
        /// Unlike the other color conversions, this overload is not an extension method and must be
        /// called as a plain static method.
        /// </summary>
        public static Avalonia.Media.Color ToWPFColor(IwColor c)
        {
            return Avalonia.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        public static IwMatrix GetIwMatrix(this Teltazo.SolidsSharp.Core.Matrix matrix)
        {
            return new IwMatrix(4, 4)
            {
                [0, 0] = matrix.M11, [0, 1] = matrix.M12, [0, 2] = matrix.M13, [0, 3] = matrix.M14,
                [1, 0] = matrix.M21, [1, 1] = matrix.M22, [1, 2] = matrix.M23, [1, 3] = matrix.M24,
                [2, 0] = matrix.M31, [2, 1] = matrix.M32, [2, 2] = matrix.M33, [2, 3] = matrix.M34,
                [3, 0] = matrix.M41, [3, 1] = matrix.M42, [3, 2] = matrix.M43, [3, 3] = matrix.M44
            };
        }

        /// <summary>
        /// Reads the array row by row, so element [row, col] comes from index row * 4 + col; for
        /// example, [2, 3] is matrix[11]. ToArray writes in the same order, so the two round-trip.
        /// An array with fewer than 16 elements makes the indexing throw.
        /// </summary>
        public static IwMatrix GetIwMatrixFromArray(this double[] matrix)
        {
            return new IwMatrix(4, 4)
            {
                [0, 0] = matrix[0], [0, 1] = matrix[1], [0, 2] = matrix[2], [0, 3] = matrix[3],
                [1, 0] = matrix[4], [1, 1] = matrix[5], [1, 2] = matrix[6], [1, 3] = matrix[7],
                [2, 0] = matrix[8], [2, 1] = matrix[9], [2, 2] = matrix[10], [2, 3] = matrix[11],
                [3, 0] = matrix[12], [3, 1] = matrix[13], [3, 2] = matrix[14], [3, 3] = matrix[15]
            };
        }

        public static double[] ToArray(this IwMatrix matrix)
        {
            return new double[] {
                matrix[0,0], matrix[0,1], matrix[0,2], matrix[0,3],
                matrix[1,0], matrix[1,1], matrix[1,2], matrix[1,3],
                matrix[2,0], matrix[2,1], matrix[2,2], matrix[2,3],
                matrix[3,0], matrix[3,1], matrix[3,2], matrix[3,3]
            };
        }

        /// <summary>
        /// Creates the result with the source's data size and element count, then casts each double
        /// vector to single precision, so the values lose precision.
        /// </summary>
        public static IwTArray<IwVector3f> GetIwVector3fArray(this IwTArray<IwVector3d> array)
        {
            IwTArray<IwVector3f> result = new IwTArray<IwVector3f>(array.DataSize, array.Size);
            for (int index = 0; index < array.Size; index++)
                result[index] = (IwVector3f)(array[index]);

            return result;
        }

        /// <summary>
        /// Maps a pixel to normalized device coordinates: x goes from 0..width to -1..1, and y goes
        /// from 0..height to 1..-1, so a larger screen y gives a smaller NDC y. It then applies the
        /// projection, view and world inverses in that order and divides by w. With width 800, x =
        /// 200 becomes -0.5, while z is used as given.
        /// </summary>
        public static IwVector3d Unproject(this IwVector3d p, double width, double height, IwMatrix worldInverse, IwMatrix viewInverse, IwMatrix projInverse)
        {
            //  Normalize point and promote to homogenous coordinates.
            p.x = 2.0 * p.x / width - 1.0; p.y = 1.0 - 2.0 * p.y / height;

            IwTArray<double> pIn = new IwTArray<double>(4);
            pIn.Add(p.x); pIn.Add(p.y); pIn.Add(p.z); pIn.Add(1.0);
            IwTArray<double> ptest = new IwTArray<double>(4);

            //  Transform by projection, view, and world inverses.
            projInverse.MultiplyVector(pIn, ptest);
            // Copying the result back into the input lets each next inverse act on the previous
            // product.
            pIn.Copy(ptest);
            viewInverse.MultiplyVector(pIn, ptest);
            pIn.Copy(ptest);
            worldInverse.MultiplyVector(pIn, ptest);

            return new IwVector3d(ptest[0] / ptest[3], ptest[1] / ptest[3], ptest[2] / ptest[3]);
        }

        /// <summary>
        /// Per-thread scratch buffers for the second Unproject. ThreadStatic fields start as null
        /// on each thread, so they are allocated lazily on that thread's first call.
        /// </summary>
        [ThreadStatic]static IwTArray<double> s_inVector, s_resultVector;
        [ThreadStatic]static IwMatrix s_transformMatrix;

        public static IwVector3d Unproject(this IwVector3d p, IwMatrix modelViewMatrix, IwMatrix projectionMatrix, double width, double height)
        {
            if (s_inVector == null)
            {
                s_inVector = new IwTArray<double>(4, 4);
                s_resultVector = new IwTArray<double>(4, 4);
                s_transformMatrix = new IwMatrix(4, 4);
            }

            IwMatrix transformMatrix = s_transformMatrix;
            IwTArray<double> inVector = s_inVector, resultVector = s_resultVector;

            // Multiplies the model-view and projection matrices into the scratch matrix and
            // inverts it, so one multiplication replaces three. This runs on every call, even when
            // the matrices repeat.
            modelViewMatrix.Multiply(projectionMatrix, transformMatrix);
            transformMatrix.Invert();
            inVector[0] = 2.0 * p.x / width - 1.0;
            inVector[1] = 1.0 - 2.0 * p.y / height;
            inVector[2] = p.z;
            inVector[3] = 1.0;
            transformMatrix.MultiplyVector(inVector, resultVector);
            return new IwVector3d(resultVector[0] / resultVector[3], resultVector[1] / resultVector[3], resultVector[2] / resultVector[3]);
        }

        /// <summary>
        /// The parameter order is height before width. Applies world, view and projection in turn,
        /// divides x, y and z by w, then maps the result to pixels.
        /// </summary>
        public static IwVector3d Project(this IwVector3d p, double height, double width, IwMatrix world, IwMatrix view, IwMatrix proj, bool isPerspective)
        {
            IwTArray<double> pIn = new IwTArray<double>(4);
            pIn.Add(p.x); pIn.Add(p.y); pIn.Add(p.z); pIn.Add(1.0);
            IwTArray<double> ptest = new IwTArray<double>(4);
            world.MultiplyVector(pIn, ptest);
            pIn.Copy(ptest);
            view.MultiplyVector(pIn, ptest);
            pIn.Copy(ptest);
            proj.MultiplyVector(pIn, ptest);

            //  Divide by w and put onto our point.
            ptest[0] = ptest[0] / ptest[3];
            ptest[1] = ptest[1] / ptest[3];
            ptest[2] = ptest[2] / ptest[3];

            IwVector3d screen = new IwVector3d();
            // The perspective branch maps x with (1 - x), so NDC x = 1 lands at 0. The
            // orthographic branch uses (1 + x), which puts x = 1 at width. Both branches map y = 1
            // to height.
            if (isPerspective)
            {
                screen = new IwVector3d(
                     (1 - ptest[0]) * width / 2,
                     (1 + ptest[1]) * height / 2,
                     ptest[2]);
            }
            else
            {
                screen = new IwVector3d(
                   (1 + ptest[0]) * width / 2,
                   (1 + ptest[1]) * height / 2,
                   ptest[2]);
            }
            return screen;
        }

    }
}
