/*
 * Rotates mesh positions about a center point by an angle in degrees around the X, Y or Z axis,
 * and rotates the matching normals in place. The float-array overload that takes no center uses
 * the bounding-box center of its own positions. The other overloads accept a given center, so
 * separate meshes can turn about one shared pivot. Non-finite angles and whole turns leave both
 * arrays untouched.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Numerics;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>Rotates exact render cache geometry about a shared world-space center.</summary>
    public static class RenderTurntableTransform
    {
        /// <summary>
        /// Positions and normals are flat x,y,z triples, and the arrays are modified in place.
        /// </summary>
        public static void Rotate(
            float[] positions, float[] normals, double angleDegrees, string axis)
        {
            ArgumentNullException.ThrowIfNull(positions);
            // Empty input, or a length that is not a multiple of three, returns without touching
            // the normals either.
            if (positions.Length == 0 || positions.Length % 3 != 0 || IsIdentity(angleDegrees)) return;
            // For example, x values ranging from -2 to 6 give a center x of 2, so points pivot
            // about the middle of their box rather than their average.
            Vector3 center = BoundsCenter(positions);
            Rotate(positions, normals, center.X, center.Y, center.Z,
                angleDegrees, axis);
        }

        public static void Rotate(
            float[] positions, float[] normals,
            float centerX, float centerY, float centerZ,
            double angleDegrees, string axis)
        {
            ArgumentNullException.ThrowIfNull(positions);
            if (positions.Length == 0 || positions.Length % 3 != 0 || IsIdentity(angleDegrees)) return;
            var rotation = CreateRotation(angleDegrees, axis);
            var center = new Vector3(centerX, centerY, centerZ);
            // Each point is shifted so the center sits at the origin, rotated, then shifted back,
            // which is what keeps the pivot fixed.
            for (int i = 0; i < positions.Length; i += 3)
            {
                var rotated = Vector3.Transform(
                        new Vector3(
                            positions[i], positions[i + 1], positions[i + 2]) - center,
                        rotation) + center;
                positions[i] = rotated.X;
                positions[i + 1] = rotated.Y;
                positions[i + 2] = rotated.Z;
            }
            RotateNormals(normals, rotation);
        }

        /// <summary>
        /// There is no multiple-of-three check here, because each element is already a whole
        /// vector.
        /// </summary>
        public static void Rotate(
            IwVector3f[] positions, IwVector3f[] normals,
            IwVector3f center, double angleDegrees, string axis)
        {
            ArgumentNullException.ThrowIfNull(positions);
            if (positions.Length == 0 || IsIdentity(angleDegrees)) return;
            var rotation = CreateRotation(angleDegrees, axis);
            var origin = new Vector3(center.x, center.y, center.z);
            for (int i = 0; i < positions.Length; i++)
            {
                var position = positions[i];
                var rotated = Vector3.Transform(
                        new Vector3(position.x, position.y, position.z) - origin,
                        rotation) + origin;
                positions[i] = new IwVector3f(rotated.X, rotated.Y, rotated.Z);
            }
            RotateNormals(normals, rotation);
        }

        /// <summary>
        /// 720 and -360 both count as identity, and NaN or infinity also skip the rotation instead
        /// of spreading NaN through the mesh.
        /// </summary>
        private static bool IsIdentity(double angleDegrees) =>
            !double.IsFinite(angleDegrees) || Math.Abs(angleDegrees % 360.0) < 1e-10;

        private static Vector3 BoundsCenter(float[] positions)
        {
            var min = new Vector3(float.PositiveInfinity);
            var max = new Vector3(float.NegativeInfinity);
            for (int i = 0; i < positions.Length; i += 3)
            {
                var p = new Vector3(positions[i], positions[i + 1], positions[i + 2]);
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            return (min + max) * 0.5f;
        }

        /// <summary>
        /// The axis string is trimmed and compared case-insensitively, so " x " selects X, while
        /// null or any other text selects Z.
        /// </summary>
        private static Matrix4x4 CreateRotation(double angleDegrees, string axis)
        {
            var normalizedAxis =
                axis?.Trim().ToUpperInvariant() switch
                {
                    "X" => Vector3.UnitX,
                    "Y" => Vector3.UnitY,
                    _ => Vector3.UnitZ
                };
            // Degrees are converted to radians and narrowed to float, so 90 degrees becomes about
            // 1.5708.
            return Matrix4x4.CreateFromAxisAngle(
                normalizedAxis, (float)(angleDegrees * Math.PI / 180.0));
        }

        /// <summary>
        /// TransformNormal ignores translation, and normals are renormalised unless they are
        /// zero-length, in which case they stay zero.
        /// </summary>
        private static void RotateNormals(
            IwVector3f[] normals, Matrix4x4 rotation)
        {
            if (normals == null) return;
            for (int i = 0; i < normals.Length; i++)
            {
                var normal = normals[i];
                var rotated = Vector3.TransformNormal(
                        new Vector3(normal.x, normal.y, normal.z), rotation);
                if (rotated.LengthSquared() > float.Epsilon)
                    rotated = Vector3.Normalize(rotated);
                normals[i] = new IwVector3f(rotated.X, rotated.Y, rotated.Z);
            }
        }

        private static void RotateNormals(
            float[] normals, Matrix4x4 rotation)
        {
            // A normals array whose length is not a multiple of three is left unrotated, even
            // though the positions were rotated.
            if (normals == null || normals.Length % 3 != 0) return;
            for (int i = 0; i < normals.Length; i += 3)
            {
                var rotated = Vector3.TransformNormal(
                        new Vector3(normals[i], normals[i + 1], normals[i + 2]),
                        rotation);
                if (rotated.LengthSquared() > float.Epsilon)
                    rotated = Vector3.Normalize(rotated);
                normals[i] = rotated.X;
                normals[i + 1] = rotated.Y;
                normals[i + 2] = rotated.Z;
            }
        }
    }
}
