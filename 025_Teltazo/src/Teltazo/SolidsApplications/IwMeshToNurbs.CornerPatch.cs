/*
 * Fits a surface patch around one mesh corner vertex, and draws the distinct base curves of the
 * original mesh. CreateVertexCornerPatch takes the faces around the start vertex of the given edge
 * and grows that set across smooth edges, one extra ring when the valence is not 4. It then
 * gathers each collected edge's start point and normal, drops outlying normals and passes the rest
 * to the surface fitter.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Surface;

using System;
using System.Collections.Generic;

using static System.Math;

namespace Teltazo.SolidsApplications
{
	public partial class IwMeshToNurbs : IwAObject
	{
		/// <summary>
		/// Returns null when the corner is a T-vertex or when the fitter reports failure.
		/// </summary>
		public IwSurface CreateVertexCornerPatch(IwPolyEdge edgeAtCorner, bool useCornerVertex = false)
		{
			IwTArray<IwPolyFace> pfaceMonitorArray = new IwTArray<IwPolyFace>();
			IwPolyVertex pvert = edgeAtCorner.StartVertex;

			if (pvert.Attr().isTVertex)
				return null;

			pvert.GetPolyFaces(pfaceMonitorArray);
			IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> edgeMonitorArray = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyFace> quadMonitorArray = new IwTArray<IwPolyFace>();
			IwTArray<IwPolyFace> otherFaceMonitorArray = new IwTArray<IwPolyFace>();
			// This is a sum of normals, not a mean; only its direction matters for the 45-degree
			// test below.
			IwVector3d avgStartVertexNormal = new IwVector3d(0.0, 0.0, 0.0);
			int startVertexValence = ExtensionMethodsMeshToNurbs.GetStartVertexValence(edgeAtCorner);

			foreach (var pface in pfaceMonitorArray)
			{
				pface.GetPolyEdges(edgeArray);

				foreach (var pedge in edgeArray)
				{
					// Edges starting at the corner are skipped, so the corner point enters the fit
					// only when useCornerVertex adds it.
					if (pedge.StartVertex != pvert)
					{
						edgeMonitorArray.AddUnique(pedge);
						avgStartVertexNormal += pedge.Attr().startVertexNormal;

						var findFaceOnOtherSideOfRadial = pedge.Radial;

						if (findFaceOnOtherSideOfRadial != null)
						{
							// Growth crosses only smooth edges, so sharp creases bound the sampled
							// region.
							if (pedge.Attr().IsSmooth)
							{
								var pfadTrouve = findFaceOnOtherSideOfRadial.PolyFace;

								if (!pfaceMonitorArray.DoesContainElement(pfadTrouve))
								{
									quadMonitorArray.AddUnique(pfadTrouve);
								}
							}
						}
					}
				}
			}

			// A valence other than 4 adds a second ring of neighbouring faces, giving the fit more
			// samples.
			if (startVertexValence < 4 || startVertexValence > 4)
			{
				foreach (var pface in quadMonitorArray)
				{
					pface.GetPolyEdges(edgeArray);

					foreach (var pedge in edgeArray)
					{
						if (pedge.StartVertex != pvert)
						{
							edgeMonitorArray.AddUnique(pedge);

							var findFaceOnOtherSideOfRadial = pedge.Radial;

							if (findFaceOnOtherSideOfRadial != null)
							{
								if (pedge.Attr().IsSmooth)
								{
									var pfadTrouve = findFaceOnOtherSideOfRadial.PolyFace;

									if (!pfaceMonitorArray.DoesContainElement(pfadTrouve))
									{
										if (!quadMonitorArray.DoesContainElement(pfadTrouve))
										{
											otherFaceMonitorArray.AddUnique(pfadTrouve);
										}
									}
								}
							}
						}
					}
				}

				// Outer-ring faces contribute edges but are not grown further.
				foreach (var pface in otherFaceMonitorArray)
				{
					pface.GetPolyEdges(edgeArray);

					foreach (var pedge in edgeArray)
					{
						if (pedge.StartVertex != pvert)
						{
							edgeMonitorArray.AddUnique(pedge);
						}
					}
				}
			}

			IwTArray<IwVector3d> ptMonitorArray = new IwTArray<IwVector3d>(); // Setup input points for surface fit
			IwTArray<IwVector3d> normMonitorArray = new IwTArray<IwVector3d>(); // Setup normals at input vertices for surface fit

			if (useCornerVertex)
			{
				edgeMonitorArray.Add(edgeAtCorner);

			}

			foreach (var pedge in edgeMonitorArray)
			{
				ptMonitorArray.Add(pedge.StartVertex.Point);
				normMonitorArray.Add(pedge.Attr().startVertexNormal);

                // Toss normals aiming into the big curvature zone
				if (avgStartVertexNormal.AngleBetweenInDegrees(normMonitorArray.LastElement) > 45.0)
				{
					ptMonitorArray.RemoveLast();
					normMonitorArray.RemoveLast();
				}
			}

			IwSurface corneredPatch = null;
			double surfTol = BrepGeometryTolerance * 10.0;
			
			bool success = false;

			corneredPatch = IwSurfaceFitting.CreateFittedSurfaceFromPointsAndNormals(ptMonitorArray, normMonitorArray, 6, zeroAngleDeg, surfTol, 0.01, 1.0, true, true, out success);

			// A surface returned with success false is disposed before null is returned.
			if (corneredPatch != null && !success)
			{
				corneredPatch.Dispose();
				return null;
			}

			return corneredPatch;
		}

		public void DrawCurveGrid()
		{
			// First just get the non-repeated base curves

			Dictionary<IwCurve, IwCurve> baseCurves = new Dictionary<IwCurve,IwCurve>();
			IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();

			OrigMesh.GetPolyEdges(edgeArray);

			foreach (var pedge in edgeArray)
			{
				var baseCurve = pedge.Attr().baseCurve;

				if (baseCurve != null)
				{
					// The dictionary serves as a set, so a base curve shared by several edges is
					// drawn once, each in a new colour.
					if (!baseCurves.ContainsKey(baseCurve))
					{
						baseCurves.Add(baseCurve, baseCurve);

						Gfx.ChangeCurrentColor();
						baseCurve.Draw();
					}
				}
			}

			Gfx.Show(false);

		}

	}
}
