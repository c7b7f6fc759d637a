using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// Per-vertex tangents for glTF's TANGENT attribute, which a tangent-space normal map needs.
/// </summary>
internal static class GltfTangentGenerator
{
   /// <summary>
   /// Each triangle adds its UV-aligned directions to its three corners; a vertex's tangent is the
   /// summed U direction made perpendicular to its normal, and w (+1 or -1) gives the handedness
   /// of the bitangent, cross(normal, tangent) * w, as glTF defines it. A vertex that no triangle
   /// with distinct UVs touches gets any unit vector perpendicular to its normal.
   /// </summary>
   public static float[][] ComputeTangents(IwVector3f[] positions, IwVector3f[] normals, IwVector2f[] uvs, int[] indices)
   {
      int count = positions.Length;
      var uDirs = new double[count, 3];
      var vDirs = new double[count, 3];
      for (int t = 0; t + 2 < indices.Length; t += 3)
      {
         int i0 = indices[t], i1 = indices[t + 1], i2 = indices[t + 2];
         if (i0 >= uvs.Length || i1 >= uvs.Length || i2 >= uvs.Length)
            continue;
         double e1x = positions[i1].x - positions[i0].x, e1y = positions[i1].y - positions[i0].y, e1z = positions[i1].z - positions[i0].z;
         double e2x = positions[i2].x - positions[i0].x, e2y = positions[i2].y - positions[i0].y, e2z = positions[i2].z - positions[i0].z;
         double du1 = uvs[i1].x - uvs[i0].x, dv1 = uvs[i1].y - uvs[i0].y;
         double du2 = uvs[i2].x - uvs[i0].x, dv2 = uvs[i2].y - uvs[i0].y;
         double det = (du1 * dv2) - (du2 * dv1);
         if (Math.Abs(det) < 1e-20)
            continue;
         double r = 1.0 / det;
         double[] u = { ((e1x * dv2) - (e2x * dv1)) * r, ((e1y * dv2) - (e2y * dv1)) * r, ((e1z * dv2) - (e2z * dv1)) * r };
         double[] v = { ((e2x * du1) - (e1x * du2)) * r, ((e2y * du1) - (e1y * du2)) * r, ((e2z * du1) - (e1z * du2)) * r };
         foreach (int i in new[] { i0, i1, i2 })
         {
            for (int k = 0; k < 3; k++)
            {
               uDirs[i, k] += u[k];
               vDirs[i, k] += v[k];
            }
         }
      }

      var tangents = new float[count][];
      for (int i = 0; i < count; i++)
      {
         double nx = 0, ny = 0, nz = 1;
         if (i < normals.Length)
         {
            nx = normals[i].x; ny = normals[i].y; nz = normals[i].z;
            double nl = Math.Sqrt((nx * nx) + (ny * ny) + (nz * nz));
            if (nl > 1e-20) { nx /= nl; ny /= nl; nz /= nl; } else { nx = 0; ny = 0; nz = 1; }
         }
         double dot = (nx * uDirs[i, 0]) + (ny * uDirs[i, 1]) + (nz * uDirs[i, 2]);
         double tx = uDirs[i, 0] - (nx * dot), ty = uDirs[i, 1] - (ny * dot), tz = uDirs[i, 2] - (nz * dot);
         double tl = Math.Sqrt((tx * tx) + (ty * ty) + (tz * tz));
         if (tl < 1e-20)
         {
            // Any direction perpendicular to the normal: cross it with the axis it is least along.
            double ax = Math.Abs(nx) < 0.9 ? 1 : 0, ay = ax == 1 ? 0 : 1;
            tx = -nz * ay; ty = nz * ax; tz = (nx * ay) - (ny * ax);
            tl = Math.Sqrt((tx * tx) + (ty * ty) + (tz * tz));
         }
         tx /= tl; ty /= tl; tz /= tl;
         // The bitangent that cross(normal, tangent) gives is compared with the summed V direction.
         double bx = (ny * tz) - (nz * ty), by = (nz * tx) - (nx * tz), bz = (nx * ty) - (ny * tx);
         double w = ((bx * vDirs[i, 0]) + (by * vDirs[i, 1]) + (bz * vDirs[i, 2])) < 0 ? -1 : 1;
         tangents[i] = new[] { (float)tx, (float)ty, (float)tz, (float)w };
      }
      return tangents;
   }
}
