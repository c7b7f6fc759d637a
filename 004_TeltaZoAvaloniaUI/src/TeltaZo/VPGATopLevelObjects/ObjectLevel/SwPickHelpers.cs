/*
 * Finds the face or edge of a SolidWorks feature that lies nearest to a given 3D point, and
 * selects it in the model. The face search walks the feature's faces directly. The edge search
 * first gathers the distinct bodies behind those faces through the nested body helper, then walks
 * each body's faces and their edges. Both searches compare squared distances from the point to the
 * closest point the API reports on each candidate.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Teltazo.SolidsSharp.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Teltazo.VPGATopLevelObjects.ObjectLevel
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class SwPickHelpers
    {
        /// <summary>
        /// Finds the closest face in the given IFeature to the supplied 3D point.
        /// Returns the chosen face or null if none found.
        /// </summary>
        public static IFace2? FindClosestFaceInFeature(IFeature feat, double x, double y, double z)
        {
            // Returns null when the feature is null, when GetFaces does not return an object
            // array, or when that array is empty.
            if (!(feat?.GetFaces() is object[] faces) || faces.Length == 0)
                return null;

            IFace2? chosenFace = null;
            // Starting at MaxValue lets the first face that reports a closest point become the
            // initial best.
            double bestDist = double.MaxValue;

            foreach (object o in faces)
            {
                // Entries that are not IFace2 are skipped.
                if (!(o is IFace2 f))
                    continue;

                // GetClosestPointOn returns the closest point's coordinates in arr[0..2].
                if (f.GetClosestPointOn(x, y, z) is double[] arr && arr.Length >= 3)
                {
                    double dx = arr[0] - x;
                    double dy = arr[1] - y;
                    double dz = arr[2] - z;

                    // The squared distance is enough for ranking and avoids a square root. For
                    // example, a closest point of (1,2,2) from the origin gives 9.
                    double dist = dx * dx + dy * dy + dz * dz;
                    // The comparison is strict, so on a tie the face met first is kept.
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        chosenFace = f;
                    }
                }
            }

            return chosenFace;
        }

        /// <summary>
        /// Selects the given face in the provided model,
        /// by calling IEntity.Select4(append, null).
        /// </summary>
        public static bool SelectFaceInFeatureByPoint(
            IModelDoc2 model,
            IFeature feat,
            double x,
            double y,
            double z,
            bool append = false)
        {
            // find face
            IFace2? face = FindClosestFaceInFeature(feat, x, y, z);
            // Null means the feature had no faces, or none of them reported a usable closest
            // point, so nothing is selected.
            if (face == null)
                return false;

            // Since IFace2 derives from IEntity,
            // we can call Select4 on it directly.
            return face.Select4(append, null);
        }


        //
        // Edge finder
        //
        public static IEdge? FindClosestEdgeInFeature(IFeature feat, double x, double y, double z)
        {
            // Each body appears once here, so its faces and edges are scanned only one time per
            // body.
            IwTArray<IBody2> bodies = SwBodyHelper.GetBodiesFromFeature(feat);

            IEdge? chosenEdge = null;
            double bestD = double.MaxValue;

            foreach (var body in bodies)
            {
                body.GetFaceCount();
                var faces = body.GetFaces() as object[];
                if (faces == null || faces.Length == 0)
                    return null;

                foreach (object f in faces)
                {
                    IFace2? face = f as IFace2;
                    if (face == null)
                        continue;

                    // Faces whose GetEdges result is not an array contribute nothing.
                    if (face.GetEdges() is not object[] edges)
                    {
                        continue;
                    }

                    foreach (object o in edges)
                    {
                        if (!(o is IEdge edge))
                            continue;

                        if (edge.GetClosestPointOn(x, y, z) is double[] arr && arr.Length >= 3)
                        {
                            double dx = arr[0] - x;
                            double dy = arr[1] - y;
                            double dz = arr[2] - z;

                            double dist = dx * dx + dy * dy + dz * dz;
                            // Edges shared by two faces are visited twice, but the strict
                            // comparison keeps the first one found.
                            if (dist < bestD)
                            {
                                bestD = dist;
                                chosenEdge = edge;
                            }
                        }
                    }
                }
            }
            return chosenEdge;
        }

        /// <summary>
        /// The edge is written to the out parameter before selecting, so the caller gets it even
        /// when Select4 returns false. When no edge is found, it is null.
        /// </summary>
        public static bool SelectEdgeInFeatureByPoint(IModelDoc2 model, IFeature feat, double x, double y, double z, bool append, out IEdge? edge)
        {
            edge = FindClosestEdgeInFeature(feat, x, y, z);
            if (edge == null)
            {
                return false;
            }

            return edge.Select4(append, null);
        }




        // ------------------------------------
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public static class SwBodyHelper
        {
            public static IwTArray<IBody2> GetBodiesFromFeature(IFeature feat)
            {
                IwTArray<IBody2> result = new IwTArray<IBody2>();

                // The IUnknown pointer serves as the body's COM identity, so two references to the
                // same body collapse into one entry.
                HashSet<nint> seenComPtrs = new HashSet<nint>();


                // A null feature, or a GetFaces result that is not an array, yields an empty list
                // rather than null.
                if (!(feat?.GetFaces() is object[] faces))
                    return result;

                foreach (var faceObj in faces)
                {
                    if (faceObj is not IFace2 face)
                        continue;

                    if (face.GetBody() is not IBody2 body)
                        continue;

                    // Get the COM pointer
                    var ptr = Marshal.GetIUnknownForObject(body);
                    // GetIUnknownForObject adds a COM reference, and the finally block releases it
                    // even if adding to the set or the list throws.
                    try
                    {
                        if (seenComPtrs.Add(ptr))  // returns true if it wasn't already there
                        {
                            result.Add(body);
                        }
                    }
                    finally
                    {
                        // Must release
                        Marshal.Release(ptr);
                    }


                }

                return result;
            }

            public static IBody2? GetSingleBodyFromFeature(IFeature feat)
            {
                IwTArray<IBody2> bodies = GetBodiesFromFeature(feat);

                // Zero bodies or two or more bodies both give null. Only a feature whose faces all
                // belong to one body yields that body.
                if (bodies.Count != 1)
                    return null; // no valid object or multiple bodies

                return bodies[0];
            }


        }
    }
}
