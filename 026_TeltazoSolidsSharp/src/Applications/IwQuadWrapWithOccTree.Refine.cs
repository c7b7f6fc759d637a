/*
 * Fits an existing poly brep to a mesh by refining it. The bounding-box diagonal of the mesh sets
 * both a distance tolerance and the wrap size. Every mesh face is then binned into a 100×100×100
 * grid. An IwQuadWrapWithOccTree built on that grid refines the given brep, reporting progress. A
 * separate helper draws the face normals of a brep.
 */
using System.Drawing;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications
{
    public partial class IwQuadWrapWithOccTree
    {
        // wrap an existing PolyBrep with an existing mesh, so they get the same shape
        public static IwStatus RefineSWPolyBrep(
            IwPolyBrep polyBrepToRefine,
            IwMesh mesh,
            bool dropPointsToMesh,
            double quadWrapSizePercentage,
            int quadWrapRefinements,
            IwProgressTracker progress)
        {
            progress.SetCurrentTask("Refine Mesh", 0, 100);
            // setup bounding box that contains the given Mesh:
            IwExtent3d boundingBox = mesh.GetOrCalculateBoundingBox();
            progress.UpdateCurrentTaskPercentage(0.05);

            // set limit for all distances used when iterating over all given faces / triangles
            double distanceLimit = boundingBox.DiagonalVector.Length() * 1e-12;
            // The wrap size is a percentage of the bounding-box diagonal; for example, 2 percent
            // of a diagonal of 50 gives 1.0.
            double quadWrapSize = quadWrapSizePercentage * boundingBox.DiagonalVector.Length() / 100;

            // The list holds every face index from 0 to NumberOfFaces-1, so the grid receives the
            // whole mesh.
            IwTArray<int> faceIndices = new IwTArray<int>();
            for (int a = 0; a < mesh.NumberOfFaces; a++)
            {
                faceIndices.Add(a);
            }

            int[] gridCubeCounts = { 100, 100, 100 };
            IwGrid grid = new IwGrid(boundingBox, gridCubeCounts);

            // If binning fails, the method returns Error before any wrap object is created.
            if (InputMeshFacesIntoGrid(mesh, faceIndices, grid, distanceLimit) != IwStatus.Success)
            {
                return IwStatus.Error;
            }
            progress.UpdateCurrentTaskPercentage(0.1);

            IwQuadWrapWithOccTree quadWrapWithOccTree = new IwQuadWrapWithOccTree(grid, mesh, quadWrapSize, quadWrapRefinements, 0.5, 0.2);

            // The caller's brep is stored as the wrap brep after construction and before
            // RefineMeshToLevel runs.
            quadWrapWithOccTree.m_quadWrapBrep = polyBrepToRefine;

            quadWrapWithOccTree.RefineMeshToLevel(progress);

            return IwStatus.Success;
        }

        /// <summary>
        /// Draws each face normal, scaled by scale, at that face's point, and always returns
        /// Success.
        /// </summary>
        static IwStatus DrawDebugNormal(IwPolyBrep brep, double scale)
        {
            IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
            brep.GetPolyFaces(polyFaces);

            int numPoly = polyFaces.Size;
            for (int i = 0; i < numPoly; i++)
            {
                IwPolyFace poly = polyFaces[i];
                IwVector3d normal = poly.GetNormal();
                IwVector3d point = poly.GetPoint();
                (scale * normal).Draw(point);
            }
            return IwStatus.Success;
        }
    }
}
