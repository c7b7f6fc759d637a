using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsApplications
{
    /// <remarks>
    /// The IwMeshToNurbs class is a facility designed to convert a mesh object to its equivalent IwBrep
    /// representation.
    /// </remarks>
    public partial class IwMeshToNurbs : IwAObject
    {
        /// <summary>
        /// Performs a ring expansion over the specified mesh, starting on the initFaces,
        /// with faceNumberGoal as the goal for the number of faces. The original
        /// initFaces are appended to the faces returned by the ring expansion.
        /// </summary>
        public static IwTArray<IwPolyFace> RingExpandNumberFaces(
            IwPolyBrep mesh,
            IwTArray<IwPolyFace> initFaces,
            int faceNumberGoal)
        {
            // One ring is requested per call; the face count goal passed alongside bounds how far
            // the group grows.
            int ringExpansions = 1;
            IwTArray<IwPolyFace> newFaces = IwPolyBrep.RingExpandFaceGroup(
                mesh, initFaces, ringExpansions, faceNumberGoal, true);
            // The seed faces are added after the expansion result, so they come last in the
            // returned array.
            int appendNum = newFaces.Append(initFaces);

            return newFaces;
        }
    }
}
