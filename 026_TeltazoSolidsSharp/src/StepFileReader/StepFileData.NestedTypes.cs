/*
 * Defines nested types for the STEP reader: records that map numbered surfaces to STEP face and
 * surface entity ids within one source file and body, and a holder of prepared surfaces and edges
 * keyed by their B-rep face or edge curve. Entries taken out pass to the caller; whatever remains
 * is disposed together.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.StepFileReader
{
    public partial class StepFileData
    {
        #region Structs

        private sealed record SurfaceMapping(int SurfaceId, long StepFaceId, long StepSurfaceId,
            string SurfaceType);

        private sealed record SurfaceMappingFile(string SourceFile, string SourceSha256, int ObjectNumber,
            long BodyEntityId, SurfaceMapping[] Surfaces);

        private sealed class PreparedStepGeometry : IDisposable
        {
            public readonly Dictionary<Face, IwSurface> Surfaces = [];
            public readonly Dictionary<EdgeCurve, IwEdge> Edges = [];

            /// <summary>
            /// Removing the entry hands ownership to the caller, so Dispose will not free it; a
            /// face without an entry yields the default value.
            /// </summary>
            public IwSurface TakeSurface(Face face)
            {
                Surfaces.Remove(face, out IwSurface surface);
                return surface;
            }

            public IwEdge TakeEdge(EdgeCurve edge)
            {
                Edges.Remove(edge, out IwEdge iwEdge);
                return iwEdge;
            }

            public void Dispose()
            {
                foreach (KeyValuePair<Face, IwSurface> item in Surfaces)
                {
                    // The face reference is cleared only while it still points at this surface, so
                    // a face pointing elsewhere keeps its reference.
                    if (item.Key.FaceGeometry != null &&
                        ReferenceEquals(item.Key.FaceGeometry.IwObjectReference, item.Value))
                    {
                        item.Key.FaceGeometry.IwObjectReference = null;
                    }

                    item.Value?.Dispose();
                }

                foreach (KeyValuePair<EdgeCurve, IwEdge> item in Edges)
                {
                    // For edges the stored reference is compared against the edge's curve, not the
                    // edge object itself.
                    if (item.Key.EdgeGeometry != null &&
                        ReferenceEquals(item.Key.EdgeGeometry.IwObjectReference, item.Value.Curve))
                    {
                        item.Key.EdgeGeometry.IwObjectReference = null;
                    }

                    item.Value.Dispose();
                }
            }
        }
        #endregion
    }
}
