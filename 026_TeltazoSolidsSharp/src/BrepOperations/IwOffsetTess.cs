using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System.Threading.Tasks;

namespace Teltazo.SolidsSharp.BrepOperations
{
	public class IwOffsetTess : IwTess
	{
		/// <summary>
		/// Ties both drivers back to this tesser so they can reach the offset surface map.
		/// </summary>
		private IwOffsetTess(IwOffsetCurveTessDriver cDriver, IwOffsetSurfaceTessDriver sDriver) : base(cDriver, sDriver) {
			cDriver.OffsetTess = this;
			sDriver.OffsetTess = this;
			TessellationPerformance = IwTessPerformanceType.FewerPolygons;
		}

		/// <summary>
		/// Maps each face surface to its offset surface; the surface driver requires an entry for
		/// every face.
		/// </summary>
		public Dictionary<IwSurface, IwSurface> OffsetSurfaces = new Dictionary<IwSurface, IwSurface>();

		/// <summary>
		/// Tessellates one face after phase 1: builds its polygons, writes them into this tessellator's
		/// 3D poly brep (see Get3DPolyBrep) and frees the face cache. rbSuccess is false when building
		/// or writing the polygons fails.
		/// </summary>
		public void TessellateOneFace(IwFace pFace, out bool rbSuccess)
		{
			IwPolygonOutputCallback pOutput = new IwPolygonOutputCallback();
			pOutput.SetOutputType(IwPolygonOutputType.CreateAPolyBrep);
			rbSuccess = Phase2CreateFacePolygons(pFace) == IwStatus.Success
				&& OutputFacePolygons(pFace, pOutput) == IwStatus.Success;
			Phase3DeleteFacePolygons(pFace);
		}

public static void ConvertToPolyBrepUsingOffset(IwBrep brep, Dictionary<IwSurface, IwSurface> offsetSurfaces, double dCHTol, double dAngleTolDeg, double dMax3DEdge, double dMaxAspect,
			bool bSmoothResults, bool bQuadsOnly, out bool rbFailedFaces, out IwPolyBrep rpNewPolyBrep, out int rlNumLamina) 
{
    // Initialize the return values
    rbFailedFaces = false;
    rpNewPolyBrep = null;
    rlNumLamina = 0;

    // Set up the drivers with the tolerances
    IwOffsetCurveTessDriver cDriver = new IwOffsetCurveTessDriver(0, dCHTol, dAngleTolDeg, dMax3DEdge,
        0.0001, false);
    // Minimum edge length is disabled (0) and UV ratio is 0.001.
    IwOffsetSurfaceTessDriver sDriver = new IwOffsetSurfaceTessDriver(dCHTol, dAngleTolDeg,
        dMax3DEdge, 0, 0.001, dMaxAspect);

    // Set up the tesser
    IwOffsetTess imTesser = new IwOffsetTess(cDriver, sDriver);
    // Replaces the map by reference, so later changes to the caller's dictionary are seen.
    imTesser.OffsetSurfaces = offsetSurfaces;

    if (bQuadsOnly) {
        imTesser.TessellationAlgorithm = IwTessAlgorithmType.QuadPaving;
    }

    // Set up the polybrep callback
    IwPolygonOutputCallback pPolyBrepCB = new IwPolygonOutputCallback();
    pPolyBrepCB.SetOutputType(IwPolygonOutputType.CreateAPolyBrep);

    // Set up the smoothing data
    IwSmoothingData sSmoothingData = new IwSmoothingData();

    sSmoothingData.m_dMinSmoothingRatio = 3.0;
    sSmoothingData.m_dSmoothingStepSize = 0.25;
    sSmoothingData.m_lSmoothingPasses = 8;
    sSmoothingData.m_lSmoothingTechnique = IwSmoothingData.IwSmoothingTechnique.kTriangleCentroid;

    if (bSmoothResults)
        imTesser.SetSmoothingData(sSmoothingData);

    ParallelOptions pOpt = new ParallelOptions();
    // Faces are processed in parallel up to the tesser's thread count.
    pOpt.MaxDegreeOfParallelism = imTesser.NumberThreads;

    // Phase 1 setup
    imTesser.Phase1SetupBrepMT(brep, pOpt, out rbFailedFaces, null);

    // Do the actual tessellation of each face

    IwTArray<IwFace> pFaces = new IwTArray<IwFace>();
    brep.GetFaces(pFaces);

    int iPhaseCounter = 0;
    int pFaceSize = pFaces.Size;
    bool bAnyFaceFailed = false;

    ParallelLoopResult result = Parallel.For(0, pFaceSize, pOpt, i =>
    {
        // Tessellate the individual face
        bool bRetVal;
        imTesser.TessellateOneFace(pFaces[i], out bRetVal);
        if (!bRetVal)
            bAnyFaceFailed = true;
    });
    rbFailedFaces = rbFailedFaces || bAnyFaceFailed;

    // Clean up the callback
    pPolyBrepCB.CompletedPolygonOutput();

    // The resulting polyBrep is in the Tess3d and should be extracted
    rpNewPolyBrep = imTesser.Get3DPolyBrep();
    // Detaching hands ownership of the result to the caller.
    imTesser.Set3DPolyBrep(null);

    int numBadFaces, numBadEdges;

    // Sew the polyBrep
    rpNewPolyBrep.Sew(rpNewPolyBrep.Tolerance / 100.0, true, false, false, out numBadFaces, out numBadEdges, false, false, 0.0, true);

}
	}
}
