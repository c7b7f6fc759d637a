/*
 * Turns a triangle mesh into a quad-wrapped poly brep, either by building a new one or by refining
 * one the caller supplies. Both entry points take the mesh's bounding box and set a tolerance at
 * 1e-12 of its diagonal. They set the wrap size as a percentage of that diagonal and bin every
 * face into a 100×100×100 grid. Progress is reported at 5% after the box and 10% after binning.
 * After that, one path hands the grid to SWCreatePolyBrep and the other to a paver object.
 * DrawFaceNormals renders one scaled normal per poly face.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Geometry;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Utilities;
using Adjacency;

#pragma warning disable 1591  // No warning for KB document codes

namespace Teltazo.SolidsApplications
{
	public partial class IwQuadWrapWithOccTree
	{
		public static IwStatus ReconstructSWPolyBrep(IwMesh mesh, bool dropPointsToMesh, 
			double quadWrapSizePercentage, int quadWrapRefinements, bool skipConcaveRepaving, 
			IwProgressTracker progress, out IwPolyBrep reconstructBrep)
		{
			reconstructBrep = null;
			progress.SetCurrentTask(EmbeddedResourceLoader.gt(4134), 0, 100);

			IwExtent3d box = mesh.GetOrCalculateBoundingBox(false, false);

			progress.UpdateCurrentTaskPercentage(0.05);

			// Example: a diagonal of 10 gives a distance tolerance of 1e-11.
			double distTol = box.DiagonalVector.Length()*1e-12;
			// Example: 2 percent of a diagonal of 50 gives a wrap size of 1.0.
			double quadWrapSize = quadWrapSizePercentage * box.DiagonalVector.Length()/100;

			IwTArray<int> faceIndices = new IwTArray<int>();
			for (int i = 0; i < mesh.NumberOfFaces; i++)
			{
				faceIndices.Add(i);
			}
			int[] gridSize = new int[]{100, 100, 100};
			// The grid always has 100 cells per axis over the box, so cell size grows with the
			// model rather than with the wrap size.
			IwGrid inputMesh= new IwGrid(box, gridSize);

			// On failure reconstructBrep stays null, because it was cleared at entry.
			if (InputMeshFacesIntoGrid(mesh, faceIndices, inputMesh, distTol) != IwStatus.IW_SUCCESS)
				return IwStatus.IW_FAILURE;
			
			progress.UpdateCurrentTaskPercentage(0.1);

			int uncreatedQuadsBeforeIgnoring = 5;
			
			if (SWCreatePolyBrep(quadWrapSize, quadWrapRefinements, skipConcaveRepaving, inputMesh, 
				mesh, dropPointsToMesh, uncreatedQuadsBeforeIgnoring, 0.5, 0.2, 1, progress,
				out reconstructBrep) != IwStatus.IW_SUCCESS)

				return IwStatus.IW_FAILURE;

			return IwStatus.IW_SUCCESS;
		}


		/// <summary>
		/// Refines a given poly brep against the triangle mesh it was built from.
		/// </summary>
		public static IwStatus RefineSWPolyBrep(IwPolyBrep polyBrepToRefine, IwMesh mesh, bool dropPointsToMesh, 
			double quadWrapSizePercentage, int quadWrapRefinements, IwProgressTracker progress)
		{
			progress.SetCurrentTask(EmbeddedResourceLoader.gt(4169), 0, 100);

			IwExtent3d box = mesh.GetOrCalculateBoundingBox(false, false);

			progress.UpdateCurrentTaskPercentage(0.05);

			double distTol = box.DiagonalVector.Length()*1e-12;
			double quadWrapSize = quadWrapSizePercentage * box.DiagonalVector.Length()/100;

			IwTArray<int> faceIndices = new IwTArray<int>();
			for (int i = 0; i < mesh.NumberOfFaces; i++)
			{
				faceIndices.Add(i);
			}
			int[] gridSize = new int[]{100, 100, 100};
			IwGrid inputMesh = new IwGrid(box, gridSize);

			if (InputMeshFacesIntoGrid(mesh, faceIndices, inputMesh, distTol) != IwStatus.IW_SUCCESS)
				return IwStatus.IW_FAILURE;

			progress.UpdateCurrentTaskPercentage(0.1);

			double ignoreAngle = 0.5;
			double slop = 0.2;
			IwQuadWrapWithOccTree originalPaver = new IwQuadWrapWithOccTree(inputMesh, mesh, 
				quadWrapSize, quadWrapRefinements, ignoreAngle, slop);

			// The caller's brep is set on the paver and refined in place, so no new brep is
			// returned.
			originalPaver.PolyBrep = polyBrepToRefine;

			// Once the grid step succeeds the method reports success whatever RefineMeshToLevel
			// returns.
			IwStatus paverStatus = originalPaver.RefineMeshToLevel(progress);

			return IwStatus.IW_SUCCESS;
		}

        /// <summary>
        /// Draws each face normal starting at the face's point, scaled by normalBreakInDegrees, so
        /// that value sets the drawn length rather than an angle.
        /// </summary>
        static IwStatus DrawFaceNormals(IwPolyBrep poly, double normalBreakInDegrees)
        {
            // The array comes from the face recycle bin and is filled by GetPolyFaces.
            IwTArray<IwPolyFace> nonRestoredFaces = IwPolyFace.Bin.RecycleArray();

            poly.GetPolyFaces(nonRestoredFaces);
            for (int i = 0, polyCount = nonRestoredFaces.Size; i < polyCount; i++)
            {
                IwPolyFace face = nonRestoredFaces[i];
                
                IwVector3d faceNormal = face.GetNormal();
                IwVector3d facePoint = face.GetPoint();

                (normalBreakInDegrees*faceNormal).Draw(facePoint);
            }

            return IwStatus.IW_SUCCESS;
        }
    }
}
