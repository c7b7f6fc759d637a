/*
 * Renders debugging views of the mesh-to-NURBS conversion, chosen by the integer mode passed to
 * Draw. Each mode reads attributes already stored on OrigMesh's vertices and edges, or on the
 * composite edges and faces. It then picks colors through Gfx and draws. Many modes return after
 * their own block. Others, including 8, 17–20, 23 and 26 and any mode without its own block,
 * continue into a shared loop that draws every mesh edge. Modes 23 and 24 call Draw(0) recursively
 * to lay the base edge classification underneath, and the finally block flushes output through
 * Gfx.Show(false) on every exit. Two static helpers run minimal-path fitting on composite edges
 * and grow face groups by rings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Brep;
using Microsoft.Win32;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications {
	public partial class IwMeshToNurbs : IwAObject
	{
		/// <summary>
		/// Mode values select independent views. Any value with no block of its own reaches only
		/// the shared edge loop at the end.
		/// </summary>
		internal void Draw(int mode)
		{
			// The try/finally makes early returns and recursive Draw(0) calls still end with
			// Gfx.Show(false).
			try{
				// Mode 4 shows only T-vertices, as cyan points.
				if (mode == 4) {
					var verts = OrigMesh.GetPolyVertices();
					Gfx.Cyan();
					foreach (var polyVert in verts) {
						if (polyVert.Attr().isTVertex) {
							IwVector3d point = polyVert.Point;
							point.Draw();
						}
					}
					Gfx.Show(false);
					return;
				}
				// Mode 26 draws the mesh plus each edge's start-vertex normal, then falls through
				// to the shared edge loop because it has no return.
				if (mode == 26)
				{
					OrigMesh.Draw();
					var edges = new IwTArray<IwPolyEdge>();
					OrigMesh.GetPolyEdges(edges);
					foreach (var edge in edges) {
						edge.Attr().startVertexNormal.Draw(edge.StartPoint);
					}
				}
				// Modes 17–20 color each vertex by a curvature measure: Gaussian for 17, normal
				// for 18, and the larger absolute principal curvature for 19 and 20.
				if (mode == 17 || mode == 18 || mode == 19 || mode == 20 ) {
					var myExtent = new IwExtent1d();
					myExtent.Init();
					var vertexArr = new IwTArray<IwPolyVertex>();
					OrigMesh.GetPolyVertices(vertexArr);
					double avgValue = 0.0;
					double data; 
					// The first pass gathers the full range and the mean, so the color scale can
					// be centered on the average value.
					foreach (var vertex in vertexArr) {
						data = vertex.Attr().K().gaussK;
						if (mode == 18)  data = vertex.Attr().K().normalK;
						if (mode == 19 || mode == 20) data = Math.Max(Math.Abs(vertex.Attr().K().prinK1), Math.Abs( vertex.Attr().K().prinK2));
						
						myExtent.AddValue(data);
						avgValue += data;
					}
					avgValue/= vertexArr.Size;
					// The scale is narrowed to mean ± one twentieth of the full range. For
					// example, values spanning 0..2 with a mean of 0.5 give the extent [0.4, 0.6],
					// and anything outside it saturates.
					var mysi = myExtent.Length/20;
					myExtent.SetMinMax(avgValue-mysi, avgValue+mysi);
					var mysb = new StringBuilder();
					var en = new IwTArray<IwPolyEdge>();
					foreach (var polyVert in vertexArr) {
						data = polyVert.Attr().K().gaussK;
						if (mode == 18)  data = polyVert.Attr().K().normalK;
						if (mode == 19) data = Math.Max(Math.Abs(polyVert.Attr().K().prinK1), Math.Abs( polyVert.Attr().K().prinK2));
						// Mode 20 is binary: a vertex whose radius of curvature (1/data) is below
						// three blend radii gets the minimum color, and every other vertex gets
						// the maximum.
						if (mode == 20) {
							data = Math.Max(Math.Abs(polyVert.Attr().K().prinK1), Math.Abs( polyVert.Attr().K().prinK2));
							if (1/ data< BlendRadius*3) data = myExtent.Min;
							else data = myExtent.Max;
						}
						Gfx.SetRainbowColor(data, myExtent);
						polyVert.Draw();
						// Each vertex is drawn with half-edges to the midpoints of its outgoing
						// edges, so the color reads as a patch around the vertex.
						polyVert.GetStartingPolyEdges(en);
						foreach (var polyE in en) {
							IwVector3d mid = polyE.Evaluate(0.5);
							Gfx.DrawLine(polyE.StartPoint, mid);
						}
					}
				}
				// Modes 3 and 5 draw each face's edges in a fresh color, passing 4 or 3
				// respectively to polyEdge.Draw.
				if (mode == 3) {
					var faces = new IwTArray<IwPolyFace>();
					var compFaces = new IwTArray<IwPolyFace>();
					var polyEdges = new IwTArray<IwPolyEdge>();
					OrigMesh.GetPolyFaces(faces);
					foreach (var face in faces) {
						Gfx.ChangeCurrentColor();
						face.GetPolyEdges(polyEdges);
						foreach (var polyEdge in polyEdges) {
							polyEdge.Draw(4);
						}
					}
					return;
				}
				if (mode == 5) {
					var faces = new IwTArray<IwPolyFace>();
					var compFaces = new IwTArray<IwPolyFace>();
					var polyEdges = new IwTArray<IwPolyEdge>();
					OrigMesh.GetPolyFaces(faces);
					foreach (var face in faces) {
						Gfx.ChangeCurrentColor();
						face.GetPolyEdges(polyEdges);
						foreach (var polyEdge in polyEdges) {
							polyEdge.Draw(3);
						}
					}
					return;
				}
				// Composite edges get a new color each. Mode 13 also draws the underlying edge
				// chain, and mode 22 adds curvature plots for B-spline curves.
				if (mode == 6 || mode == 13 || mode == 22  ) {
					var compEdges = new IwTArray<IwMTNCompositeEdge>();
					GetCompositeEdges(compEdges);
					foreach (var cE in compEdges) {
						Gfx.ChangeCurrentColor();
						if (mode == 13) cE.Draw(0);
						if (cE.Curve != null) {
							cE.Curve.Draw();
							if (mode == 22) (cE.Curve as IwBSplineCurve)?.DrawCurvature(zeroAngleDeg, 200); 
							var myedge = cE.GetFirstPolyEdge();
						}
					}
					return;
				}	
				// Composite faces are banded by fillet quality. Pass 0 draws only the faces below
				// 0.09 in black, and pass 1 draws the higher bands over them. For example, 0.4
				// falls in the cyan band [0.3, 0.51).
				if (mode == 7) {
					var compFaces = new IwTArray<IwMTNCompositeFace>();
					GetCompositeFaces(compFaces);
					for (int i = 0; i < 2; i++)
					{
						foreach(var cF in compFaces) {
							if (cF.FilletQualityValue < 0.09) {
								if (i == 0) {
									Gfx.Black();
									IwPolyFace.DrawArray(cF.FacesOfComposite);
								}
							} else if (cF.FilletQualityValue < 0.3) {
								if (i == 1) {
									Gfx.Blue();
								    IwPolyFace.DrawArray(cF.FacesOfComposite);
								}
							} else if (cF.FilletQualityValue < 0.51) {
								if (i == 1) {
									Gfx.Cyan();
									IwPolyFace.DrawArray(cF.FacesOfComposite);
								}
							} else if (cF.FilletQualityValue < 0.76) {
								if (i == 1) {
									Gfx.Yellow();;
									IwPolyFace.DrawArray(cF.FacesOfComposite);
								}
							} else {
								if (i == 1) {
									Gfx.Red();
									IwPolyFace.DrawArray(cF.FacesOfComposite);
								}
							}
						}
					}
					return;
				}
				// Mode 24 highlights in yellow every composite face that is not frozen, over the
				// mode 0 edge view.
				if (mode == 24) {
					Draw(0);
					var facesArr = new IwTArray<IwPolyFace>();
					var compFaces = new IwTArray<IwMTNCompositeFace>();
					GetCompositeFaces(compFaces);
					foreach(var cF in compFaces) {
						if (cF.Frozen) {
							continue;
						}
						Gfx.Yellow();
						foreach (var face in cF.FacesOfComposite) {
							face.Draw();
						}
					}
					return;
				}
				// Mode 8 colors composite faces by shape type. Mode 23 draws only the
				// self-intersecting surfaces. Both then switch to mode 0 so the shared loop below
				// adds the edge classification; mode 23 has already drawn that once through
				// Draw(0).
				if (mode == 8 || mode == 23) {
					if (mode == 23) Draw(0);
					var facesArr = new IwTArray<IwPolyFace>();
					var compFaces = new IwTArray<IwMTNCompositeFace>();
					GetCompositeFaces(compFaces);
					foreach(var cF in compFaces) {
						if (mode == 23) {
							if (! cF.SelfIntersectSurface) {
								continue;
							}
							cF.Draw(2);
							continue;
						}
						var doDraw = false;
						if (cF.ShapeType == IwMTNFaceShapeType.Planar) {
							doDraw = true;
							Gfx.Purple();
						} else if (cF.ShapeType == IwMTNFaceShapeType.Blend) {
							doDraw = true;
							Gfx.Orange();
						} else if (cF.ShapeType == IwMTNFaceShapeType.Extrude) {
							doDraw = true;
							Gfx.Beige();

						} else if (cF.ShapeType == IwMTNFaceShapeType.Quadpatch) {
							doDraw = true;
							Gfx.Cyan();
						} else {
							doDraw = true;
							Gfx.Blue();
						}

						if (! doDraw) continue;
						foreach (var face in cF.FacesOfComposite) {
							face.Draw();
						}
					}
					mode = 0;
				}
				// Mode 9 draws composite edges and mode 10 draws composite faces, each with
				// argument 2 and a new color per item.
				if (mode == 9) {
					var compEdges = new IwTArray<IwMTNCompositeEdge>();
					GetCompositeEdges(compEdges);
					foreach (var cE in compEdges) {
						Gfx.ChangeCurrentColor();
						cE.Draw(2);
					}
					return;
				}
				if (mode == 10) {
					var compFaces = new IwTArray<IwMTNCompositeFace>();
					GetCompositeFaces(compFaces);
					foreach (var cF in compFaces) {
						Gfx.ChangeCurrentColor();
						cF.Draw(2);
					}
					return;
				}
				// Mode 27 draws, as 20×20 UV grids, the corner surfaces stored on vertices.
				if (mode == 27) {
					foreach (IwPolyVertex polyVert in OrigMesh.GetPolyVertices())
					{
						if (polyVert.Attr().cornerSurface != null) {
							Gfx.ChangeCurrentColor();
							polyVert.Attr().cornerSurface.DrawUV(20,20); 
						}
					}
					return;
				}
				// Mode 11 shows edges that ComputeLinearity flags at either end. The first flag
				// gets a blue marker at 20% along the edge, and the second an orange marker at
				// 80%.
				if (mode == 11) {
					OrigMesh.Draw();
					var edges = new IwTArray<IwPolyEdge>();
					OrigMesh.GetPolyEdges(edges);
					foreach (var edge in edges) {
						var b1 = false; var b2 = false;
						IwQuadMeshToNurbs.ComputeLinearity(edge, out b1, out b2, zeroAngleDeg);
						if (b1 || b2) {
							Gfx.Cyan();
							edge.Draw();
							if (b1) {
								IwVector3d mid;
								edge.EvaluatePoint( 20/100.0, out mid);
								Gfx.Blue();
								mid.Draw();
							}
							if (b2) {
								IwVector3d mid;
								edge.EvaluatePoint( 80/100.0, out mid);
								Gfx.Orange();
								mid.Draw();
							}
						}
					}
					return;
				}
				// Three passes layer fillet types. Non-fillets, interior edge fillets and interior
				// corner fillets go first, boundary types second, and corner-corner faces last so
				// they stay on top.
				if (mode == 12) {
					var compFaces = new IwTArray<IwMTNCompositeFace>();
					GetCompositeFaces(compFaces);
					for (int i = 0; i < 3; i++)
					{
						foreach(var cF in compFaces) {
							bool doIt = false;
							switch(cF.FilletType) {
							case IwMTNQuadFilletType.NotAFillet:
								Gfx.Black();
								if (i == 0) doIt = true;
								break;
							case IwMTNQuadFilletType.FilletEdgeBoundary:
								if (i ==1) doIt= true;
								Gfx.White();
								break;
							case IwMTNQuadFilletType.FilletEdgeInterior:
								if (i ==0) doIt= true;
								Gfx.Orange();
								break;
							case IwMTNQuadFilletType.FilletCornerInterior:
								if (i ==0) doIt= true;
								Gfx.Red();
								break;
							case IwMTNQuadFilletType.FilletCornerBoundary:
								if (i ==1) doIt= true;
								Gfx.Yellow();
								break;
							case IwMTNQuadFilletType.FilletCornerCorner:
								if (i ==2) doIt= true;
								Gfx.Cyan();
								break;
							} 
							if (doIt) IwPolyFace.DrawArray(cF.FacesOfComposite);
						}
					}
					return;
				}
				// Mode 28 classifies edges as in mode 0. Mode 29 omits coplanar and smooth
				// manifold edges, leaving sharp, lamina and non-manifold ones.
				if (mode == 28 || mode == 29) {
					var origEdges = new IwTArray<IwPolyEdge>();
					var seenEdge = new HashSet<IwPolyEdge>();
					OrigMesh.GetPolyEdges(origEdges);
					foreach (var edge in origEdges) {
						if (edge.IsManifold()) {
							var edgeAttr = edge.Attr();
							if (edgeAttr.isCoplanar) {
								Gfx.Yellow();
								if (mode == 29) continue;
							} else if (edgeAttr.IsSmooth) {
								Gfx.Black();
								if (mode == 29) continue;
							} else Gfx.Cyan();
						} else if (edge.IsLamina()) {
							Gfx.Red();
						} else {
							Gfx.Yellow();
						}
						// An edge and its radial partner are marked together, so each shared edge
						// is drawn only once.
						if (seenEdge.Contains(edge)) continue;
						else {
							seenEdge.Add(edge);
							if (edge.Radial != null) seenEdge.Add(edge.Radial);
						}
						edge.Draw(false);
					}
					Gfx.Show(false);
					return;
				}
				// The shared loop sets a color per mode and then draws every mesh edge.
				var allPolyEdges = new IwTArray<IwPolyEdge>();
				var polyEdges2 = new IwTArray<IwPolyEdge>();
				var polyEdges3 = new IwTArray<IwPolyEdge>();
				OrigMesh.GetPolyEdges(allPolyEdges);
				var boxx = new IwExtent3d();
				OrigMesh.CalculateBoundingBox(ref boxx);
				var pts = boxx.DiagonalVector;
				var mysize = pts.Length();
				// The curvature color scale tops out at 0.3/BlendRadius. For example, a blend
				// radius of 2 gives the extent [0, 0.15].
				var myfactor = 0.3 / BlendRadius;
				foreach (var edge in allPolyEdges) {
					// Manifold edges are yellow if coplanar, black if smooth and cyan otherwise.
					// Lamina edges are red and the rest yellow.
					if (mode == 0) {
						if (edge.IsManifold()) {
							var polyEdgeAttr = edge.Attr();
							if (polyEdgeAttr.isCoplanar) {
								Gfx.Yellow();
							} else if (polyEdgeAttr.IsSmooth) {
								Gfx.Black();
							} else Gfx.Cyan();
						} else if (edge.IsLamina()) {
							Gfx.Red();
						} else {
							Gfx.Yellow();
						}
					}
					if (mode == 1) {
						var compEdge = edge.GetMTNCompositeEdge();
						if (compEdge != null && compEdge.ShapeType == IwMTNEdgeShapeType.Linear) {
							Gfx.Yellow();
						} else {
							Gfx.Black();
						}
					}
					// The color is set after the text label, so it applies to the edge.Draw call
					// at the end of the loop.
					if (mode == 2) {
						var ext = new IwExtent1d(0, myfactor);
						Gfx.Cyan();
						var polyE = edge;
						var mysb = new StringBuilder();
						double radiusOfCurv, normalSurfaceCurv;
						IwQuadMeshToNurbs.ComputeEdgeCrossRadiusOfCurvature(edge, out radiusOfCurv, out normalSurfaceCurv);
						double test;
						ext.Inversion(ext.ClampValue(radiusOfCurv), out test);
						mysb.AppendFormat("{0:0.000} {1:0.000}", test, polyE.Attr().averageCrossRadiusOfCurvatureNormalized);
						polyE.DrawWithText(mysb.ToString());
						Gfx.SetRainbowColor(radiusOfCurv, ext);
					}
					if (mode == 14) {
						var ext = new IwExtent1d(0, myfactor);
						Gfx.Cyan();
						var polyE = edge;
						var mysb = new StringBuilder();
						mysb.AppendFormat("{0:0.000}", polyE.Attr().radiusOfCurvature);
						polyE.DrawWithText(mysb.ToString());
						var edgeRadius = edge.Attr().radiusOfCurvature;
						Gfx.SetRainbowColor(1.0/edgeRadius, ext );
					}
					// Mode 15 colors an edge by the inverse of the average radius of curvature
					// over all edges at both of its end vertices.
					if (mode == 15) {
						var ext = new IwExtent1d(0, myfactor);
						Gfx.Cyan();
						var polyE = edge;
						var startVert = polyE.StartVertex;
						var endVert = polyE.EndVertex;
						double avg = 0.0;
						startVert.GetPolyEdges(polyEdges2);
						endVert.GetPolyEdges(polyEdges3);
						polyEdges2.Append(polyEdges3);
						foreach (var tempE in polyEdges2) {
							avg += tempE.Attr().radiusOfCurvature;
						} 
						avg = avg / polyEdges2.Size;
						var mysb = new StringBuilder();
						Gfx.SetRainbowColor(1.0/avg, ext );
					}
					// Mode 16 uses the smallest radius, which is the sharpest curvature, nearby
					// and a scale five times wider. The starting value is a large sentinel that
					// any real radius replaces.
					if (mode == 16) {
						var ext = new IwExtent1d(0, myfactor*5);
						Gfx.Cyan();
						var polyE = edge;
						var startVert = polyE.StartVertex;
						var endVert = polyE.EndVertex;
						double avg = 1.7976931348623158e+307;
						startVert.GetPolyEdges(polyEdges2);
						endVert.GetPolyEdges(polyEdges3);
						polyEdges2.Append(polyEdges3);
						foreach (var tempE in polyEdges2) {
							avg = Math.Min(avg, tempE.Attr().radiusOfCurvature);
						}
						var mysb = new StringBuilder();
						Gfx.SetRainbowColor(1.0/avg, ext );
					}
					// Normalized cross radii below 0.6 are clamped to 0, so only larger values
					// show color.
					if (mode == 21) {
						var ext = new IwExtent1d(0, 1);
						Gfx.Cyan();
						var crossRadius = edge.Attr().averageCrossRadiusOfCurvatureNormalized;
						if (crossRadius < 0.6) crossRadius = 0;
						Gfx.SetRainbowColor(crossRadius, ext );
					}
					if (mode == 3) {
						// quality
						var ext = new IwExtent1d(0, 1);
						var face = edge.PolyFace;
						var compFace = GetCompositeFaceOfFace(face);
						if (compFace != null && compFace.Area > 1e-12) {
							var faceQuality = compFace.TotalQuality;
							Gfx.SetRainbowColor(1-faceQuality, ext );
						}
					}
					edge.Draw(false);
					// The start vertex is marked by valence: red at 3 or less, black at 4 and cyan
					// above 4.
					if (mode < 5 || mode == 25 ) {
						var valence = edge.StartVertex.Attr().valence;
						if (valence <= 3) {
							
							Gfx.Red();
						} else if (valence == 4) {
							Gfx.Black();
						} else {
							Gfx.Cyan();
						}
						IwVector3d pt = edge.StartPoint;
						pt.Draw();
					}
				}
			} finally{
				Gfx.Show(false);
			}
		}
		
		/// <summary>
		/// For each composite edge, searches for a minimal-distance path across its whole poly-edge
		/// range, from index 0 to the last one, within the chord-height tolerance and subdivision
		/// limit.
		/// </summary>
		internal static void ComputeMinimalPathForCompositeEdges(IwTArray<IwMTNCompositeEdge> compositeEs, double chordHeightTol, int maxSubDNum) {
			for(int i = 0; i < compositeEs.Size; i++) {
				var edge = compositeEs[i];
				edge.FindMinimalDistPath(0, edge.GetMyPolyEdgeCount()-1, chordHeightTol, maxSubDNum);
			}
		}
		
		/// <summary>
		/// Grows initFaces ring by ring toward faceNumberGoal. The seed faces are appended after
		/// the grown ones, so the result contains both.
		/// </summary>
		internal static IwTArray<IwPolyFace> RingExpandNumberFaces(IwPolyBrep mesh, IwTArray<IwPolyFace> initFaces, int faceNumberGoal) {
			int enterNum = 1;
			IwTArray<IwPolyFace> expandNum = IwPolyBrep.RingExpandFaceGroup(mesh, initFaces, enterNum,faceNumberGoal, true);
			expandNum.Append(initFaces);
			return expandNum;
		}
	}
}
