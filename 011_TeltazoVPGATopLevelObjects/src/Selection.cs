/*
 * Turns a screen position in a viewport into a picked 3D point with a placement frame, then
 * refines that point by snapping it to nearby geometry. PickPoint casts a world-space ray and
 * seeds a placement from either the viewport plane or the active construction plane. Depending on
 * SelectionType, the edit object, its reference or constraint geometry, or the whole object
 * container can then pick and overwrite that placement. PickAndSnap clears the global selection
 * hits, calls PickPoint, and adjusts the result by the kind of object and sub-object that was hit.
 * Both methods share state through Global: the selection hit list, read with
 * GetClosestSelectionHit, and HitUnderMouse, which several snapping branches replace with a single
 * updated hit.
 */
using System;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;


namespace Teltazo.VPGATopLevelObjects
{
	/// <summary>
	/// Holds one pick request (screen position, viewport, projection mode, selection mode and
	/// sub-object filter) and resolves it into an IwSelectedPoint.
	/// </summary>
	public class Selection
	{
		/// <summary>
		/// Pixel coordinates used both to build the world-space ray and for every Pick call on
		/// scene objects.
		/// </summary>
		public int ScreenX { get; set; }
		public int ScreenY { get; set; }
		/// <summary>
		/// Selects the fallback placement when nothing is hit: the camera view plane or the active
		/// construction plane. Any other value reaches IwAssert.Fails in PickPoint.
		/// </summary>
		public IwProjectionPlaneType ProjectionPlaneType { get; set; }
		/// <summary>
		/// Decides which objects PickPoint asks to pick: the edit object with its reference or
		/// constraint geometry, or the whole object container.
		/// </summary>
		public IwSelectionType SelectionType { get; set; }
		/// <summary>
		/// Passed unchanged to every Pick call to limit which kinds of sub-object can be hit.
		/// </summary>
		public IwSubObjectFilterType SubObjPickingFilter { get; set; }
		/// <summary>
		/// Supplies the ray and, in ViewportPlane mode, the view plane point and camera axes.
		/// </summary>
		public Viewport InViewport { get; set; }

		public Selection(
			int screenX, int screenY, 
			IwProjectionPlaneType projPlaneType, 
			IwSelectionType selectionType, 
			Viewport viewport)
		{
			ScreenX = screenX;
			ScreenY = screenY;
			ProjectionPlaneType = projPlaneType;
			SelectionType = selectionType;
			InViewport = viewport;

			// Default filter for instances built directly. The static PickPoint overwrites it with
			// the caller's filter.
			SubObjPickingFilter = (IwSubObjectFilterType)1023;
		}

		//----------------------------------
		public static IwSelectedPoint PickPoint(
			int screenX, int screenY,
			IwSubObjectFilterType subObjectFilter,
			IwSelectionType selType,
			Viewport viewport)
		{
			// The static helper always projects onto the construction plane, so the result falls
			// back to a point on the active construction plane when no object is hit.
			Selection sel = new Selection(
				screenX, screenY, IwProjectionPlaneType.ConstructionPlane,
				selType, viewport);
			sel.SubObjPickingFilter = subObjectFilter;
			IwSelectedPoint selectedPoint = sel.PickPoint();
			return selectedPoint;
		}

		//-------------------------------------
		public IwSelectedPoint PickAndSnap(
			IwSnappingParameters snappingParameters,
			IwTArray<IwSelectedPoint> optPreviouslySelectedPoints)
		{
			if (optPreviouslySelectedPoints != null && optPreviouslySelectedPoints.Size > 0)
			{
				if (optPreviouslySelectedPoints.Size == 1)
				{
					IwSelectedPoint lastPoint = optPreviouslySelectedPoints[0];
				}
				else if (optPreviouslySelectedPoints.Size > 1)
				{
					IwSelectedPoint lastPoint = optPreviouslySelectedPoints.NextToLastElement;
				}
			}

			// Clearing the hits first means GetClosestSelectionHit in the branches below reads
			// only hits made by this pick. PickPoint adds a fallback hit when none is recorded.
			Global.ClearSelectionHits();
			IwSelectedPoint pickedPoint = PickPoint();

			VPGABrepObject hitObject = pickedPoint.ObjectHit as VPGABrepObject;
			if (hitObject != null)
			{
				// World-space snap radius at the picked point: one pixel's world size, times the
				// picking tolerance in pixels, times 2. For example, 0.01 units per pixel with a 5
				// pixel tolerance gives 0.01 × 5 × 2 = 0.1 units.
				double screenSpaceTolerance = GlobalCore.UICallback.GetOnePixelSizeInGetOnePixelSizeInWorldSpace(pickedPoint.Placement.Origin) * Global.PlatformSettings.PickingToleranceInPixels * 2.0;
				VPGAConstructionPlane cPlane = hitObject as VPGAConstructionPlane;
				if (cPlane != null)
				{
					IwAxis2Placement origin = cPlane.NodePlacement;
					IwVector3d orig = origin.Origin;
					double distance;
					// Measures how far the ray passes from the plane origin. Within the snap
					// radius, the point moves exactly to the origin while keeping the plane's
					// axes.
					IwGeometryUtilities.LinePointDistance(pickedPoint.RayStart, pickedPoint.RayVector, orig, out distance);
					if (distance < screenSpaceTolerance)
						pickedPoint.Placement = new IwAxis2Placement(orig, cPlane.NodePlacement.XAxis, cPlane.NodePlacement.YAxis);

					// Copies the possibly snapped placement into the closest hit and publishes
					// that hit as the one under the mouse, without clearing the hit list.
					SelectionHit selfHit = Global.GetClosestSelectionHit();
					selfHit.placement = pickedPoint.Placement;
					Global.HitUnderMouse = selfHit;

					// Invalidates the plane's geometry and resets its mesh attributes so it is
					// rebuilt after the pick.
					hitObject.Invalidate(ValidationTypes.Geometry);
					hitObject.SetAllMeshesAttributes(true);
				}
				else
				{
					// A vertex hit moves the point origin onto the vertex, keeping the axes
					// PickPoint produced.
					IwVertex iwVertex = pickedPoint.SubObjectHit as IwVertex;
					if (iwVertex != null)
					{
						SelectionHit newSelHit = Global.GetClosestSelectionHit();
						IwAxis2Placement p = pickedPoint.Placement;
						p.Origin = iwVertex.Point;
						pickedPoint.Placement = p;
						newSelHit.placement = p;

						// When the pick also recorded a neighbouring face, the frame is rebuilt
						// from that face's surface normal and u-derivative at the vertex, so the Z
						// axis follows the face.
						if (newSelHit.closestHitSubObject != null &&
							newSelHit.closestHitSubObject is IwFace)
						{
							IwFace closestFace = newSelHit.closestHitSubObject as IwFace;
							bool inValid = false;
							IwVector2d domainUV = new IwVector2d();
							double pointLength = 0;
							// Finds the surface parameters nearest the vertex. The frame is
							// rebuilt only when the returned flag is true.
							closestFace.Surface.ClosestPoint(iwVertex.Point, out inValid, out pointLength, out domainUV);
							if (inValid == true)
							{
								IwVector3d position = new IwVector3d(), du = new IwVector3d(), dv = new IwVector3d();

								closestFace.Surface.Evaluate1stDerivatives(domainUV, true, true, out position, out du, out dv);
								IwVector3d normal = new IwVector3d();
								closestFace.Surface.EvaluateNormal(domainUV, true, true, out normal);
								// The normal is negated when the face's upward face use bounds a
								// finite region while the opposite face use bounds the brep's
								// infinite region. Its direction therefore depends on which side
								// of the face lies in the infinite region.
								if (closestFace.UpwardFaceuse.Shell.Region != closestFace.Brep.InfiniteRegion &&
									closestFace.UpwardFaceuse.OtherFaceuse.Shell.Region == closestFace.Brep.InfiniteRegion)
								{
									normal = -normal;
								}

								IwVector3d xAxis = new IwVector3d(), yAxis = new IwVector3d(), zAxis = new IwVector3d();
								// The normal becomes Z, and du provides the X direction that is
								// made orthogonal to it.
								normal.MakeUnitOrthoVectorsFromZ(du, out xAxis, out yAxis, out zAxis);
								p = new IwAxis2Placement(iwVertex.Point, xAxis, yAxis);
								newSelHit.placement = p;
								pickedPoint.Placement = p;
								pickedPoint.ClosestSubObjectHit = closestFace;
							}
						}

						// The hit list is replaced by the single adjusted hit, so later
						// GetClosestSelectionHit calls return the snapped vertex.
						Global.ClearSelectionHits();
						Global.AddSelectionHit(newSelHit);
						Global.HitUnderMouse = newSelHit;
					}
					IwEdge iwEdge = pickedPoint.SubObjectHit as IwEdge;
					if (iwEdge != null)
					{
						SelectionHit newSelHit = Global.GetClosestSelectionHit();
						// Room for the curve solver's results, initialised with a size argument of
						// 4.
						IwSolutionArray solutions = new IwSolutionArray(4);
						IwExtent3d box = new IwExtent3d();
						// The edge's bounding box, grown by a quarter of its approximate length,
						// bounds where the pick ray is compared with the edge. For an edge about 8
						// units long, the box grows by 2.
						iwEdge.Curve.CalculateBoundingBox(iwEdge.Interval, ref box);
						double len = iwEdge.Curve.ApproximateLength(10);
						box.ExpandAbsolute(len / 4);
						int numberOfIntersections;
						double enter, exit;
						// Clips the infinite ray to the enlarged box. The enter and exit
						// parameters give a finite segment that the curve solver can work with.
						box.IntersectLine(pickedPoint.RayStart, pickedPoint.RayVector, out numberOfIntersections, out enter, out exit);
						if (numberOfIntersections > 0)
						{
							IwVector3d firstPoint, secondPoint;
							firstPoint = pickedPoint.RayStart + enter * pickedPoint.RayVector;
							secondPoint = pickedPoint.RayStart + exit * pickedPoint.RayVector;
							IwBSplineCurve line;
							IwBSplineCurve.CreateLineSegment(3, firstPoint, secondPoint, out line);
							// Solves for places where the edge curve, within its own interval,
							// minimises its distance to the clipped ray segment. For each
							// solution, the first start value is an edge parameter.
							iwEdge.Curve.GlobalCurveSolve(iwEdge.Interval, line, line.NaturalInterval,
								IwSolverOperationType.Minimize, iwEdge.Tolerance, null, null,
								IwSolutionRequestedType.Any, solutions);
							// Starts near the top of the double range, so the first evaluated
							// solution normally replaces it. After the loop, the point origin is
							// the solution point closest to the ray.
							double minDistance = 1.7976931348623158e+307;
							double minParameter = 0;
							bool foundSomething = false;
							foreach (IwSolution solution in solutions)
							{
								IwSolutionEnd value = solution.StartValues;
								double param = value[0];
								IwVector3d resPos = new IwVector3d();
								iwEdge.Curve.EvaluatePoint(param, out resPos);
								double distance;
								IwGeometryUtilities.LineClosestPoint(pickedPoint.RayStart, pickedPoint.RayVector, resPos, out distance);
								if (distance < minDistance)
								{
									minParameter = param;
									minDistance = distance;
									IwAxis2Placement tmpPlacement = pickedPoint.Placement;
									tmpPlacement.Origin = resPos;
									pickedPoint.Placement = tmpPlacement;
									newSelHit.placement = tmpPlacement;
									foundSomething = true;
								}
							}
							if (foundSomething)
							{
								// headPos applies the edge parameter minParameter along the ray.
								IwVector3d headPos = pickedPoint.RayStart + minParameter * pickedPoint.RayVector;
								double headDistance = headPos.DistanceBetween(pickedPoint.Placement.Origin);
								IwVertex startvert = iwEdge.StartVertex;
								IwVertex endvert = iwEdge.EndVertex;
								// The edge's start, end and middle points are stored as auxiliary
								// points on the result.
								pickedPoint.AddAux(startvert.Point);
								pickedPoint.AddAux(endvert.Point);
								IwVector3d midpoint = new IwVector3d();
								// Interval.Evaluate(0.5) is the parameter halfway through the
								// edge's interval. For an interval from 0 to 4 that is 2.
								iwEdge.Curve.EvaluatePoint(iwEdge.Interval.Evaluate(0.5), out midpoint);
								pickedPoint.AddAux(midpoint);
								double startlen;
								IwGeometryUtilities.LinePointDistance(pickedPoint.RayStart, pickedPoint.RayVector, startvert.Point, out startlen);
								// Key points are tested in a fixed order, and each one within the
								// snap radius overwrites the previous one. The start vertex is
								// tested first. The end vertex wins only if it is also closer than
								// the start. The midpoint overrides both, and the quarter points
								// override the midpoint.
								if (startlen < screenSpaceTolerance)
								{
									IwAxis2Placement tmpPlacement = pickedPoint.Placement;
									tmpPlacement.Origin = startvert.Point;
									pickedPoint.Placement = tmpPlacement;
									newSelHit.placement = tmpPlacement;
									pickedPoint.SubObjectHit = startvert;
									newSelHit.hitSubObject = startvert;
								}
								// On a closed edge the start and end vertex are the same object,
								// so the end test is skipped.
								if (startvert != endvert)
								{
									double endlen;
									IwGeometryUtilities.LinePointDistance(pickedPoint.RayStart, pickedPoint.RayVector, endvert.Point, out endlen);
									// startlen is compared even when the start vertex itself was
									// outside the snap radius.
									if (endlen < screenSpaceTolerance && endlen < startlen)
									{
										IwAxis2Placement tmpPlacement = pickedPoint.Placement;
										tmpPlacement.Origin = endvert.Point;
										pickedPoint.Placement = tmpPlacement;
										newSelHit.placement = tmpPlacement;
										pickedPoint.SubObjectHit = endvert;
										newSelHit.hitSubObject = endvert;
									}
								}
								double midpointlen;
								IwGeometryUtilities.LinePointDistance(pickedPoint.RayStart, pickedPoint.RayVector, midpoint, out midpointlen);
								if (midpointlen < screenSpaceTolerance)
								{
									IwAxis2Placement tmpPlacement = pickedPoint.Placement;
									tmpPlacement.Origin = midpoint;
									pickedPoint.Placement = tmpPlacement;
									newSelHit.placement = tmpPlacement;
									pickedPoint.SubObjectHit = iwEdge;
									newSelHit.hitSubObject = iwEdge;
									// The midpoint is added as an auxiliary point a second time
									// when it is snapped to.
									pickedPoint.AddAux(midpoint);
								}

								IwVector3d firstArc = new IwVector3d(), secondArc = new IwVector3d();
								// Quarter points are only offered on edges the curve tests
								// recognise as straight lines or circular arcs. Both tests use 10
								// as their first argument and the edge tolerance.
								bool isLine = iwEdge.Curve.IsLine(10, iwEdge.Tolerance, out firstArc, out secondArc);
								IwAxis2Placement arcPlacement = new IwAxis2Placement(false);
								double radius = 0, startParam = 0, endParam = 0;
								bool isArc = iwEdge.Curve.IsArc(10, iwEdge.Tolerance, ref arcPlacement, out radius, out startParam, out endParam);

								if (isLine || isArc)
								{
									IwVector3d qPointOnCurve = new IwVector3d(), hPointOnCurve = new IwVector3d();
									// Parameters at 25% and 75% of the interval. For an interval
									// from 0 to 4 these are 1 and 3.
									iwEdge.Curve.EvaluatePoint(iwEdge.Interval.Evaluate(0.25), out qPointOnCurve);
									iwEdge.Curve.EvaluatePoint(iwEdge.Interval.Evaluate(0.75), out hPointOnCurve);
									pickedPoint.AddAux(qPointOnCurve);
									pickedPoint.AddAux(hPointOnCurve);

									double h1HeadDistance;
									IwGeometryUtilities.LinePointDistance(pickedPoint.RayStart, pickedPoint.RayVector, qPointOnCurve, out h1HeadDistance);
									if (h1HeadDistance < screenSpaceTolerance)
									{
										IwAxis2Placement tmpPlacement = pickedPoint.Placement;
										tmpPlacement.Origin = qPointOnCurve;
										pickedPoint.Placement = tmpPlacement;
										newSelHit.placement = tmpPlacement;
										pickedPoint.SubObjectHit = iwEdge;
										newSelHit.hitSubObject = iwEdge;
									}
									double h2HeadDistance;
									IwGeometryUtilities.LinePointDistance(pickedPoint.RayStart, pickedPoint.RayVector, hPointOnCurve, out h2HeadDistance);
									if (h2HeadDistance < screenSpaceTolerance)
									{
										IwAxis2Placement tmpPlacement = pickedPoint.Placement;
										tmpPlacement.Origin = hPointOnCurve;
										pickedPoint.Placement = tmpPlacement;
										newSelHit.placement = tmpPlacement;
										pickedPoint.SubObjectHit = iwEdge;
										newSelHit.hitSubObject = iwEdge;
									}
								}
							}

							// When the pick recorded a neighbouring face, the placement is
							// re-oriented to that face's normal at the snapped edge point, using
							// the same flip rule as the vertex branch.
							if (newSelHit.closestHitSubObject != null &&
								newSelHit.closestHitSubObject is IwFace)
							{
								IwFace hitFace = newSelHit.closestHitSubObject as IwFace;
								IwVector3d position = newSelHit.placement.Origin;
								bool inValid = false;
								IwVector2d domainUV = new IwVector2d();
								double distance = 0;
								hitFace.Surface.ClosestPoint(position, out inValid, out distance, out domainUV);
								if (inValid == true)
								{
									IwVector3d pos = new IwVector3d(), du = new IwVector3d(), dv = new IwVector3d();

									hitFace.Surface.Evaluate1stDerivatives(domainUV, true, true, out pos, out du, out dv);
									IwVector3d normal = new IwVector3d();
									hitFace.Surface.EvaluateNormal(domainUV, true, true, out normal);
									if (hitFace.UpwardFaceuse.Shell.Region != hitFace.Brep.InfiniteRegion &&
										hitFace.UpwardFaceuse.OtherFaceuse.Shell.Region == hitFace.Brep.InfiniteRegion)
									{
										normal = -normal;
									}

									IwVector3d xAxis = new IwVector3d(), yAxis = new IwVector3d(), zAxis = new IwVector3d();
									normal.MakeUnitOrthoVectorsFromZ(du, out xAxis, out yAxis, out zAxis);
									IwAxis2Placement p = new IwAxis2Placement(newSelHit.placement.Origin, xAxis, yAxis);
									newSelHit.placement = p;
									pickedPoint.Placement = p;
									pickedPoint.ClosestSubObjectHit = hitFace;
								}
							}


							// The hit list is replaced by the single snapped edge hit.
							Global.ClearSelectionHits();
							Global.AddSelectionHit(newSelHit);
							Global.HitUnderMouse = newSelHit;
						}
						else
						{
							// Reached when the ray misses the enlarged edge box. The edge hit then
							// receives no snapping.
							IwAssert.Fails();
						}
					}
					IwFace iwFace = pickedPoint.SubObjectHit as IwFace;
					if (iwFace != null)
					{
						SelectionHit newSelHit = Global.GetClosestSelectionHit();
						// Face snapping runs only when PickPoint left at least one selection hit.
						if (Global.SelectionHitCount() > 0)
						{
							IwSolutionArray solutions = new IwSolutionArray(4);
							// Intersects the pick ray with the face's surface over its UV domain.
							// For each solution, StartValues holds the ray parameter followed by u
							// and v.
							iwFace.Surface.GlobalLineIntersect(iwFace.UVDomain, pickedPoint.RayStart, pickedPoint.RayVector, null, true, iwFace.Tolerance, solutions);
							IwVector2d uv = IwVector2d.Zero;
							IwVector3d pointOnFace = IwVector3d.Zero;
							// Only the first solution is used. If there is none, uv stays at zero
							// and the surface is evaluated at that parameter.
							foreach (IwSolution sol in solutions)
							{
								pickedPoint.RayHitParameter = sol.StartValues[0];
								pointOnFace = pickedPoint.RayStart + sol.StartValues[0] * pickedPoint.RayVector;
								uv.x = sol.StartValues[1];
								uv.y = sol.StartValues[2];
								break;
							}
							IwVector3d position = new IwVector3d(), du = new IwVector3d(), dv = new IwVector3d();
							iwFace.Surface.Evaluate1stDerivatives(uv, true, true, out position, out du, out dv);
							IwVector3d normal = new IwVector3d();
							iwFace.Surface.EvaluateNormal(uv, true, true, out normal);
							if (iwFace.UpwardFaceuse.Shell.Region != iwFace.Brep.InfiniteRegion &&
								iwFace.UpwardFaceuse.OtherFaceuse.Shell.Region == iwFace.Brep.InfiniteRegion)
							{
								normal = -normal;
							}
							// Snap candidates are the face's arc centres (on planes) and its
							// UV-domain centre. Each one is recorded as an auxiliary point, and
							// the nearest one within the snap radius replaces the evaluated
							// position.
							IwTArray<IwVector3d> vertexs = GetFaceSnappingPoints(iwFace);
							double minLen = 1.7976931348623158e+307;
							foreach (IwVector3d snapPoint in vertexs)
							{
								double len;
								IwGeometryUtilities.LinePointDistance(pickedPoint.RayStart, pickedPoint.RayVector, snapPoint, out len);
								pickedPoint.AddAux(snapPoint);
								if (len < screenSpaceTolerance && len < minLen)
								{
									minLen = len;
									position = snapPoint;
								}
							}
							IwVector3d xAxis = new IwVector3d(), yAxis = new IwVector3d(), zAxis = new IwVector3d();
							// The frame's Z axis is the possibly flipped surface normal, with X
							// taken from du.
							normal.MakeUnitOrthoVectorsFromZ(du, out xAxis, out yAxis, out zAxis);
							IwAxis2Placement p = new IwAxis2Placement(position, xAxis, yAxis);
							newSelHit.placement = p;
							pickedPoint.Placement = p;

							Global.ClearSelectionHits();
							Global.AddSelectionHit(newSelHit);
							Global.HitUnderMouse = newSelHit;
						}
					}
					// Brep hits return here, so the mesh, sketch and SubD handling below applies
					// only to other object kinds.
					return pickedPoint;
				}
			}

			VPGAMeshObject hitMesh = pickedPoint.ObjectHit as VPGAMeshObject;
			if (hitMesh != null)
			{
				// For mesh hits, the closest hit's face index is read but the picked point is
				// returned unchanged.
				SelectionHit selHit = Global.GetClosestSelectionHit();
				IwMeshFace hitMeshFace = selHit.hitSubObject as IwMeshFace;
				if (hitMeshFace != null)
				{
					int faceIndex = hitMeshFace.Index;
				}
			}

			VPGASketchObject iwSketchObj = pickedPoint.ObjectHit as VPGASketchObject;
			if (iwSketchObj != null)
			{
				SelectionHit newSelHit = Global.GetClosestSelectionHit();

				// Each 'as' test yields null for a non-matching type. The sketch blocks below
				// therefore act only on the kind of sub-object actually hit.
				IwSketchVertex iwSketchVertex = pickedPoint.SubObjectHit as IwSketchVertex;
				IwSketchEdge iwSketchEdge = pickedPoint.SubObjectHit as IwSketchEdge;
				IwSketchFace iwSketchFace = pickedPoint.SubObjectHit as IwSketchFace;
				IwSketchPrimitive iwSketchPrimitive = pickedPoint.SubObjectHit as IwSketchPrimitive;
				// Sketch geometry is stored in sketch-plane coordinates. This placement maps
				// points between that local space and world space.
				IwAxis2Placement sketchP = iwSketchObj.Sketch.SketchPlane;

				IwVector3d raystart = pickedPoint.RayStart;
				IwVector3d rayvector = pickedPoint.RayVector;

				if (iwSketchVertex != null)
				{
					// Moves the point onto the vertex, converted to world space, with the sketch
					// plane's axes.
					IwVector3d point = sketchP.TransformPoint(iwSketchVertex.Point);
					pickedPoint.Placement = new IwAxis2Placement(point, sketchP.XAxis, sketchP.YAxis);

					newSelHit.placement = pickedPoint.Placement;
					Global.ClearSelectionHits();
					Global.AddSelectionHit(newSelHit);
					Global.HitUnderMouse = newSelHit;
				}
				if (iwSketchEdge != null)
				{
					double lpdist;
					bool lpbad;
					// The ray is intersected with the sketch plane. When lpbad is set, for example
					// for a ray parallel to the plane, the edge branch leaves the point unchanged.
					IwGeometryUtilities.LinePlaneIntersect(raystart, rayvector, sketchP.Origin, sketchP.ZAxis, out lpdist, out lpbad);
					if (!lpbad)
					{
						IwVector3d res1 = raystart + lpdist * rayvector;

						// Converts the plane hit point into sketch-local coordinates, where the
						// edge curve is defined.
						IwVector3d inve = sketchP.InvertPoint3d(res1);

						double curveU = iwSketchEdge.Curve.ClosestPoint(inve);
						IwVector3d du1 = new IwVector3d(), du2 = new IwVector3d();
						iwSketchEdge.Curve.Evaluate1st(curveU, true, out du1, out du2);

						IwVector3d xAxis = new IwVector3d(), yAxis = new IwVector3d(), zAxis = new IwVector3d();
						// The frame is built from the curve's derivative output du2, with local
						// unit Z as the hint. The origin stays at the projected ray point rather
						// than the nearest curve point.
						du2.MakeUnitOrthoVectorsFromZ(IwVector3d.UnitZ, out xAxis, out yAxis, out zAxis);
						IwAxis2Placement p = new IwAxis2Placement(inve, xAxis, yAxis);

						// Maps the local frame back to world space before storing it.
						IwAxis2Placement nonTransformedP = iwSketchObj.Sketch.SketchPlane.TransformAxis2Placement(p);

						pickedPoint.Placement = nonTransformedP;

						newSelHit.placement = pickedPoint.Placement;
						Global.ClearSelectionHits();
						Global.AddSelectionHit(newSelHit);
						Global.HitUnderMouse = newSelHit;
					}
				}

				if (iwSketchFace != null)
				{
					double lpdist;
					bool lpbad;
					IwGeometryUtilities.LinePlaneIntersect(raystart, rayvector, sketchP.Origin, sketchP.ZAxis, out lpdist, out lpbad);

					if (!lpbad)
					{
						IwVector3d res1 = raystart + lpdist * rayvector;

						IwVector3d inve = sketchP.InvertPoint3d(res1);

						// For a face hit, the origin is the plane hit point with a default frame
						// built from that point, mapped back to world space.
						IwAxis2Placement p = new IwAxis2Placement(inve);
						pickedPoint.Placement = sketchP.TransformAxis2Placement(p);

						newSelHit.placement = pickedPoint.Placement;
						Global.ClearSelectionHits();
						Global.AddSelectionHit(newSelHit);
						Global.HitUnderMouse = newSelHit;
					}
				}

				if (iwSketchPrimitive != null)
				{
					double lpdist;
					bool lpbad;
					IwGeometryUtilities.LinePlaneIntersect(raystart, rayvector, sketchP.Origin, sketchP.ZAxis, out lpdist, out lpbad);

					if (!lpbad)
					{
						IwVector3d res1 = raystart + lpdist * rayvector;

						IwVector3d inve = sketchP.InvertPoint3d(res1);

						// Starts near the top of the double range, so the first curve checked
						// normally becomes the best one. indx and ndist then identify the nearest
						// curve and its parameter.
						double ydist = 1.7976931348623158e+307;
						int indx = 0;
						double ndist = 0.0;

						// The primitive's curves are scanned for the one whose closest point lies
						// nearest the projected point. That curve's derivative orients the frame.
						IwTArray<IwCurve> curves = iwSketchPrimitive.GetCopiesOfCurves();
						for (int i = 0; i < curves.Size; i++)
						{
							IwCurve cur = curves[i];
							double curdist = cur.ClosestPoint(inve);
							IwVector3d evald = new IwVector3d();
							cur.EvaluatePoint(curdist, out evald);
							double lendist = evald.DistanceBetween(inve);
							if (lendist < ydist)
							{
								ydist = lendist;
								indx = i;
								ndist = curdist;
							}
						}

						IwVector3d du1 = new IwVector3d(), du2 = new IwVector3d();
						curves[indx].Evaluate1st(ndist, true, out du1, out du2);

						IwVector3d xAxis = new IwVector3d(), yAxis = new IwVector3d(), zAxis = new IwVector3d();
						du2.MakeUnitOrthoVectorsFromZ(IwVector3d.UnitZ, out xAxis, out yAxis, out zAxis);
						IwAxis2Placement p = new IwAxis2Placement(inve, xAxis, yAxis);
						IwAxis2Placement nonTransformedP = sketchP.TransformAxis2Placement(p);
						pickedPoint.Placement = nonTransformedP;

						newSelHit.placement = pickedPoint.Placement;
						Global.ClearSelectionHits();
						Global.AddSelectionHit(newSelHit);
						Global.HitUnderMouse = newSelHit;
					}
				}
			}

			VPGASubDObject subDObject = pickedPoint.ObjectHit as VPGASubDObject;
			if (subDObject != null)
			{
				IwPolyVertex polyVertex = pickedPoint.SubObjectHit as IwPolyVertex;
				if (polyVertex != null)
				{
					// In SubD mesh display, the vertex position comes from the SubD object by
					// unique id. Otherwise the raw polygon vertex point is used. Either point is
					// then converted from node space to world space.
					if (subDObject.DisplayMode == SubDDisplayMode.SubDMesh && subDObject == pickedPoint.ObjectHit)
					{
						IwVector3d subDPoint = subDObject.GetSubDVertexPoint(polyVertex.UniqueId);
						pickedPoint.ClosestPointOnObject = subDPoint;
					}
					else
					{
						pickedPoint.ClosestPointOnObject = polyVertex.Point;
					}
					IwVector3d worldPoint = subDObject.PointInWorldSpace(pickedPoint.ClosestPointOnObject);
					pickedPoint.ClosestPointOnObject = worldPoint;
				}
				IwPolyEdge polyEdge = pickedPoint.SubObjectHit as IwPolyEdge;
				if (polyEdge != null)
				{
					// The current closest point is moved into node space, projected onto the SubD
					// edge or the polygon edge, and converted back to world space.
					IwVector3d nodePoint = subDObject.PointInNodeSpace(pickedPoint.ClosestPointOnObject);
					double edgeParam = 0, edgeDistance = 0;
					if (subDObject.DisplayMode == SubDDisplayMode.SubDMesh && subDObject == pickedPoint.ObjectHit)
					{
						pickedPoint.ClosestPointOnObject = subDObject.ClosestPointToSubDEdge(polyEdge, nodePoint, out edgeParam, out edgeDistance);
					}
					else
					{
						polyEdge.DropPoint(nodePoint, out edgeParam, out edgeDistance);
						pickedPoint.ClosestPointOnObject = polyEdge.Evaluate(edgeParam);
					}
					IwVector3d worldPoint = subDObject.PointInWorldSpace(pickedPoint.ClosestPointOnObject);
					pickedPoint.ClosestPointOnObject = worldPoint;
				}
			}

			return pickedPoint;
		}

		/// <summary>
		/// Returns candidate snap points on a face: the centre of each edge recognised as an arc
		/// when the surface is an IwBSPlane, plus the point at the centre of the UV domain if it
		/// lies inside the face.
		/// </summary>
		public IwTArray<IwVector3d> GetFaceSnappingPoints(IwFace face)
		{
			IwTArray<IwVector3d> result = new IwTArray<IwVector3d>();
			bool isPlane = false;
			if (face.Surface is IwBSPlane)
				isPlane = true;
			foreach (IwEdge edge in face.GetEdges())
			{
				IwCurve curve = edge.Curve;
				IwVector3d start = new IwVector3d(), end = new IwVector3d();
				// The line test's result is not used. Only the arc test adds points.
				curve.IsLine(10, edge.Tolerance, out start, out end);
				IwAxis2Placement placement = new IwAxis2Placement(false);
				double radius = 0, sectionParam1 = 0, sectionParam2 = 0;
				if (curve.IsArc(10, edge.Tolerance, ref placement, out radius,
					out sectionParam1, out sectionParam2) == true)
				{
					if (isPlane == true)
						result.Add(placement.Origin);
				}
			}
			IwExtent2d uv = face.UVDomain;
			// Evaluate(0.5, 0.5) gives the middle of the UV box. For a domain of [0,2] × [0,4]
			// that is (1, 2).
			IwVector2d midUV = uv.Evaluate(0.5, 0.5);
			IwVector3d worldPoint = new IwVector3d();
			face.Surface.EvaluatePoint(midUV, out worldPoint);
			IwPointClass ptClass = new IwPointClass();
			// On faces trimmed so that the UV centre falls outside the boundary, the
			// classification is not Region and no centre point is added.
			face.Point3DClassify(worldPoint, face.Tolerance, true, ref ptClass);
			if (ptClass.PointClass == IwPointClassType.Region)
				result.Add(worldPoint);
			return result;
		}

		/// <summary>
		/// Builds the selected point in stages. It seeds a plane-based placement, then lets the
		/// picks selected by SelectionType overwrite origin, axes, scale and hit objects, and
		/// finally records a fallback hit if none was made.
		/// </summary>
		public IwSelectedPoint PickPoint()
		{
			IwVector3d raystart, rayvector;
			InViewport.CreateWorldSpaceRay64(ScreenX, ScreenY, out raystart, out rayvector);

			// Defaults apply when ProjectionPlaneType is neither handled case: a world-origin
			// frame with unit axes and unit scale.
			IwVector3d origin = new IwVector3d(0.0, 0.0, 0.0);
			IwVector3d xAxis = new IwVector3d(1.0, 0.0, 0.0);
			IwVector3d yAxis = new IwVector3d(0.0, 1.0, 0.0);
			IwVector3d scale = new IwVector3d(1.0, 1.0, 1.0);
			object hitNode = null;
			object closestHitSubObject = null;
			object closestSubObjectHit = null;
			IwVector3d closestPointOnObject = new IwVector3d();
			double rayHitParameter = 0;

			if (ProjectionPlaneType == IwProjectionPlaneType.ViewportPlane)
			{
				// The fallback point lies on the camera's view plane under the cursor and is
				// aligned with the camera axes.
				origin = InViewport.GetViewPlaneWorldPoint(ScreenX, ScreenY);
				IwAxis2Placement camPlace = InViewport.Camera.CameraPlacement;
				xAxis = camPlace.XAxis;
				yAxis = camPlace.YAxis;
			}
			else if (ProjectionPlaneType == IwProjectionPlaneType.ConstructionPlane &&
				Global.OpenContext.ActiveConstructionPlane != null)
			{
				VPGAConstructionPlane cPlane = Global.OpenContext.ActiveConstructionPlane;
				IwAxis2Placement nodePl = cPlane.NodePlacement;
				bool bad = false;
				// A ray that is not perpendicular to the plane normal, within the given tolerance,
				// crosses the plane and is intersected with it. A ray running along the plane
				// skips the intersection, and rayHitParameter stays 0, so the origin becomes the
				// ray start.
				if (!rayvector.IsPerpendicularTo(nodePl.ZAxis, 1.0))
				{
					bad = false;
					if (!IwGeometryUtilities.LinePlaneIntersect(raystart, rayvector, nodePl.Origin, nodePl.ZAxis, out rayHitParameter, out bad))
					{
						bad = true;
					}

					if (bad == false)
					{
						origin = raystart + (rayHitParameter * rayvector);
					}
					else
					{
						// When the intersection fails, the origin is built from the ray start
						// dropped onto the plane.
						IwVector2d dropCoord = IwGeometryUtilities.PlaneDropPoint(nodePl, raystart);
						origin = ((IwVector3d)dropCoord * nodePl.XAxis) + ((IwVector3d)dropCoord * nodePl.YAxis);
					}
				}
				else
				{
					origin = raystart + (rayHitParameter * rayvector);
				}
				xAxis = nodePl.XAxis;
				yAxis = nodePl.YAxis;
				// The fallback reports the construction plane as the object hit, its first brep
				// face as sub-object, and the point in plane-local coordinates.
				closestPointOnObject = nodePl.InvertPoint3d(origin);
				hitNode = cPlane;
				IwTArray<IwFace> faces = cPlane.Brep.GetFaces();
				if (faces.Size > 0)
					closestHitSubObject = faces.FirstElement;
			}
			else
			{
				IwAssert.Fails();
			}

			if (SelectionType == IwSelectionType.SelfSelection ||
				SelectionType == IwSelectionType.ReferenceGeometry ||
				SelectionType == IwSelectionType.ConstraintGeometry)
			{
				// The edit object is picked first. Its closest hit receives the ray data so the
				// later code and PickAndSnap can reuse it.
				AbsGeometricObject editObject = Global.OpenContext.GraphicObjContainer.EditObject;
				if (editObject != null &&
					editObject.Pick(ScreenX, ScreenY, SubObjPickingFilter))
				{
					SelectionHit hit = Global.GetClosestSelectionHit();
					hit.MoveClosestPointBackToOriginalObject();
					hit.rayHitParameter = rayHitParameter;
					hit.rayStart = raystart;
					hit.rayVector = rayvector;

					// For a sketch edge, the ray point is taken into construction plane
					// coordinates and replaced by the nearest point on the edge's curve.
					if (editObject is VPGASketchObject && hit.hitSubObject is IwSketchEdge)
					{
						IwAxis2Placement iwplace = Global.OpenContext.ActiveConstructionPlane.NodePlacement;
						IwSketchEdge iwSk = hit.hitSubObject as IwSketchEdge;
						IwVector3d originOfConst = raystart + (rayHitParameter * rayvector);
						closestPointOnObject = iwplace.InvertPoint3d(originOfConst);
						double outt = iwSk.Curve.ClosestPoint(closestPointOnObject);
						IwVector3d pointOut = new IwVector3d();
						iwSk.Curve.EvaluatePoint(outt, out pointOut);

						hit.closestPointOnObject = pointOut;
					}

					bool hitFace = false;
					bool hitIsReferenceStuff = false;
					bool hitIsConstructionStuff = false;
					// A reference geometry hit wins only if its screen-space distance is smaller
					// than the edit object's by more than 4% of the edit object's bounding box
					// diagonal. With a diagonal of 50, the margin is 2.
					if (editObject.ReferenceGeometry != null && SelectionType == IwSelectionType.ReferenceGeometry &&
						editObject.ReferenceGeometry.Pick(ScreenX, ScreenY, SubObjPickingFilter))
					{
						SelectionHit referenceHit = Global.GetClosestSelectionHit();
						IwExtent3d iwEx3 = editObject.LocalBoundingBox;
						IwVector3d vectorExt = iwEx3.DiagonalVector;
						double diagonalLengthExtentOfCurve = vectorExt.Length();
						double factorExt = 0.04;
						double toleranceExt = diagonalLengthExtentOfCurve * factorExt;

						if (referenceHit.ScreenSpaceDistance < hit.ScreenSpaceDistance &&
							(hit.ScreenSpaceDistance - referenceHit.ScreenSpaceDistance) > toleranceExt)
						{
							hitIsReferenceStuff = true;
						}
					}

					// Constraint geometry is compared the same way, with the same 4% diagonal
					// margin, after its closest point is moved back to the original object.
					if (editObject.ConstraintBrepObject != null && SelectionType == IwSelectionType.ConstraintGeometry &&
						editObject.ConstraintBrepObject.Pick(ScreenX, ScreenY, SubObjPickingFilter))
					{
						SelectionHit consHit = Global.GetClosestSelectionHit();
						consHit.MoveClosestPointBackToOriginalObject();
						IwExtent3d iwEx3 = editObject.LocalBoundingBox;
						IwVector3d vectorExt = iwEx3.DiagonalVector;
						double diagonalLengthExtentOfCurve = vectorExt.Length();
						double factorExt = 0.04;
						double toleranceExt = diagonalLengthExtentOfCurve * factorExt;

						if (consHit.ScreenSpaceDistance < hit.ScreenSpaceDistance &&
							(hit.ScreenSpaceDistance - consHit.ScreenSpaceDistance) > toleranceExt)
						{
							hitIsConstructionStuff = true;
						}
					}
					// The edit object's hit overrides the placement only for the sub-object kinds
					// listed below and only when neither reference nor constraint geometry won. A
					// poly edge counts only when it is not a wire.
					if (hit.GetHitSubObject() != null &&
						hitIsReferenceStuff == false &&
						hitIsConstructionStuff == false)
					{
						Type hitObjType = hit.GetHitSubObject().GetType();
						if (hitObjType == typeof(IwPolyFace))
						{
							(hit.GetHitSubObject() as IwPolyFace).GetNormal(true);
							hitFace = true;
						}
						else if (hitObjType == typeof(IwPolyEdge))
						{
							IwPolyEdge polyEdge = hit.GetHitSubObject() as IwPolyEdge;
							if (!polyEdge.IsWire())
							{
								hitFace = true;
							}
						}
						else if (hitObjType == typeof(IwPolyVertex))
						{
							IwPolyVertex polyVertex = hit.GetHitSubObject() as IwPolyVertex;
							IwTArray<IwPolyFace> polF = new IwTArray<IwPolyFace>();

							polyVertex.GetPolyFaces(polF);
							if (polF.Size == 0)
							{
								hitFace = true;
							}
							else
							{
								hitFace = true;
							}
						}
						else if (hitObjType == typeof(IwMeshFace))
						{
							int normalIndex = (hit.GetHitSubObject() as IwMeshFace).Index;
							(editObject as VPGAMeshObject).Mesh.ComputeFaceNormal(normalIndex);

							hitFace = true;
						}
						else if (hit.GetHitSubObject() is IwSketchVertex)
						{
							hitFace = true;
						}
						else if (hit.GetHitSubObject() is IwSketchEdge)
						{
							hitFace = true;
						}
						else if (hit.GetHitSubObject() is IwSketchConstraint)
						{
							hitFace = true;
						}
					}
					// When accepted, the edit object's hit replaces the seeded origin, axes,
					// scale, hit node, sub-object and closest point.
					if (hitFace)
					{
						origin = hit.placement.Origin;
						xAxis = hit.placement.XAxis;
						yAxis = hit.placement.YAxis;
						scale = hit.placement.Scale;
						closestHitSubObject = hit.GetHitSubObject();
						hitNode = hit.hitNode;
						closestPointOnObject = hit.closestPointOnObject;
					}
				}
			}
			// Fallback for reference selection when no sub-object was taken from the edit object:
			// pick the reference geometry directly and use its hit.
			if (SelectionType == IwSelectionType.ReferenceGeometry && closestHitSubObject == null)
			{
				AbsGeometricObject editObject = Global.OpenContext.GraphicObjContainer.EditObject;
				if (editObject != null &&
					editObject.ReferenceGeometry != null)
				{
					if (editObject.ReferenceGeometry.Pick(ScreenX, ScreenY, SubObjPickingFilter))
					{
						SelectionHit hit = Global.GetClosestSelectionHit();
						origin = hit.placement.Origin;
						xAxis = hit.placement.XAxis;
						yAxis = hit.placement.YAxis;
						scale = hit.placement.Scale;
						closestHitSubObject = hit.GetHitSubObject();
						hitNode = hit.hitNode;
						closestPointOnObject = hit.closestPointOnObject;
						closestSubObjectHit = hit.closestHitSubObject;
					}
				}
			}
			// The same fallback for constraint geometry, using PickPrecisePoint instead of Pick.
			if (SelectionType == IwSelectionType.ConstraintGeometry && closestHitSubObject == null)
			{
				AbsGeometricObject editObject = Global.OpenContext.GraphicObjContainer.EditObject;
				if (editObject != null &&
					editObject.ConstraintBrepObject != null &&
					editObject.ConstraintBrepObject.PickPrecisePoint(ScreenX, ScreenY))
				{
					SelectionHit hit = Global.GetClosestSelectionHit();
					origin = hit.placement.Origin;
					xAxis = hit.placement.XAxis;
					yAxis = hit.placement.YAxis;
					scale = hit.placement.Scale;
					closestHitSubObject = hit.GetHitSubObject();
					hitNode = hit.hitNode;
					closestPointOnObject = hit.closestPointOnObject;
					closestSubObjectHit = hit.closestHitSubObject;
				}
			}
			// For existing objects, the container's closest hit is re-oriented by sub-object type
			// before its placement replaces the seeded values.
			if (SelectionType == IwSelectionType.ExistingObjects &&
				Global.OpenContext.GraphicObjContainer.Pick(ScreenX, ScreenY, SubObjPickingFilter))
			{
				SelectionHit hit = Global.GetClosestSelectionHit();
				IwPolyFace polyFace = hit.hitSubObject as IwPolyFace;
				if (polyFace != null)
				{
					// Poly faces get a frame whose Z axis is the face normal, with X from the
					// hit's X axis, centred on the closest point.
					IwVector3d polyNormal = polyFace.ComputeFaceNormal(false, true);
					IwVector3d result2 = new IwVector3d(), result3 = new IwVector3d(), result4 = new IwVector3d();
					polyNormal.MakeUnitOrthoVectorsFromZ(hit.placement.XAxis, out result2,
						out result3, out result4);

					IwAxis2Placement xaya = new IwAxis2Placement(hit.closestPointOnObject, result2, result3);
					hit.placement = xaya;
				}
				else if (hit.hitSubObject is IwPolyEdge || hit.hitSubObject is IwPolyVertex)
				{
					IwAxis2Placement xaya = new IwAxis2Placement(hit.closestPointOnObject, hit.placement.XAxis, hit.placement.YAxis);
					hit.placement = xaya;
				}
				else if (hit.hitSubObject is IwMeshFace)
				{
					IwMeshFace meshFace = hit.hitSubObject as IwMeshFace;
					if (meshFace != null)
					{
						// Mesh faces are re-intersected with a ray from the active viewport. On
						// success, that ray, its parameter and a frame from the intersection point
						// and face normal replace the hit's values.
						Global.ActiveViewport.CreateWorldSpaceRay(ScreenX, ScreenY, out IwVector3d tempStart, out IwVector3d tempVector);
						VPGAMeshObject hitMesh = hit.hitNode as VPGAMeshObject;
						int faceIndex = meshFace.Index;
						bool result = false;
						double rayParam = 0;
						IwVector3d rayPoint = new IwVector3d();
						hitMesh.Mesh.IntersectRayWithFace(faceIndex, tempStart, tempVector, out result,
							out rayParam, out rayPoint);
						if (result == true)
						{
							raystart = tempStart;
							rayvector = tempVector;
							hit.rayHitParameter = rayParam;
							IwVector3d faceNormal = hitMesh.Mesh.ComputeFaceNormal(faceIndex);
							hit.placement = new IwAxis2Placement(rayPoint, faceNormal);

						}
					}
				}
				origin = hit.placement.Origin;
				xAxis = hit.placement.XAxis;
				yAxis = hit.placement.YAxis;
				scale = hit.placement.Scale;
				closestHitSubObject = hit.GetHitSubObject();
				hitNode = hit.hitNode;
				closestSubObjectHit = hit.closestHitSubObject;
			}
			// The final frame combines the chosen origin and axes with the chosen scale.
			IwAxis2Placement placement = new IwAxis2Placement(origin, xAxis, yAxis);
			placement.Scale = scale;

			IwSelectedPoint p = new IwSelectedPoint(
				ScreenX, ScreenY, raystart, rayvector, closestPointOnObject, placement);

			// The hit fields are set only when something provided them, so plane-only picks leave
			// them as IwSelectedPoint initialises them.
			if (hitNode != null)
				p.ObjectHit = hitNode;
			if (closestHitSubObject != null)
				p.SubObjectHit = closestHitSubObject;
			if (closestSubObjectHit != null)
				p.ClosestSubObjectHit = closestSubObjectHit;

			// When no pick recorded a hit, a hit describing this result is added.
			// GetClosestSelectionHit calls in PickAndSnap then have an entry to read.
			if (Global.SelectionHitCount() == 0)
			{
				SelectionHit hit = new SelectionHit
				{
					placement = p.Placement,
					closestPointOnObject = origin,
					hitNode = hitNode as AbsGeometricObject,
					hitSubObject = closestHitSubObject,
					closestHitSubObject = closestSubObjectHit,
					rayStart = raystart,
					rayVector = rayvector,
					rayHitParameter = rayHitParameter
				};
				Global.AddSelectionHit(hit);
			}

			return p;
		}
	}
}
