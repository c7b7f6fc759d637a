/*
 * Turns a selected SolidWorks sketch into an IwBrep, and pairs geometry of an old brep with
 * updated geometry. GetSWSketchData resolves the last selection (a sketch, segment or point) to
 * its sketch and hands it to CreateIwBrepFromSketch. That method converts text edges and
 * non-construction contour segments to IwCurves, carries them out of sketch space with the inverse
 * transform and builds the brep from them. SurfacesAreIdentical and CurvesAreIdentical compare
 * geometry within small tolerances. GetUpdateSurfaceMap uses the Find helpers to link ids in an
 * old brep to updated surfaces, curves and vertices, by attribute 340 tags and by unique ids.
 * my_ClosestEdgeDistTest and my_SortEdgesToMatch pair the edges of two lists by mutual nearest
 * distance.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGABrepCmdModes;
using SolidWorks.Interop.sldworks;
using System;
using System.Collections.Generic;

namespace SolidWorksImporter
{
	public static partial class SwUtilities
	{
		// CreateIwBrepFromSketch
		public static IwBrep CreateIwBrepFromSketch(object sketchObj, bool buildPlanarFace, out IwVector3d offsetVector)
		{
			// offsetVector is set before any early return, so callers get a value even when the
			// method returns null; otherwise it is overwritten below from the transform data.
			offsetVector = IwVector3d.Zero;

			if (sketchObj == null)
			{
				return null;
			}


			// A Feature or a Sketch may be passed in, as GetSWSketchData does for sketch
			// selections; anything else returns null.
			SolidWorks.Interop.sldworks.Sketch sketch = null;
			SolidWorks.Interop.sldworks.Feature swSketch = sketchObj as SolidWorks.Interop.sldworks.Feature;
			if (swSketch == null)
			{
				sketch = sketchObj as SolidWorks.Interop.sldworks.Sketch;
				if (sketch == null)
				{
					return null;
				}
			}
			else
			{
				// get the sketch, because it has feature data associated with it
				sketch = swSketch.GetSpecificFeature2();
			}


			// ModelToSketchTransform maps model coordinates into sketch coordinates. Its inverse,
			// taken below, is the direction the sketch curves need to travel to land in model
			// space.
			SolidWorks.Interop.sldworks.MathTransform mathTransform = sketch.ModelToSketchTransform;
			object xForm = null,
					xAxis = null,
					yAxis = null,
					zAxis = null;

			double mag = 0;

			// GetData2 fills its vectors in the API's order X axis, Y axis, Z axis, translation,
			// then scale, so each local holds the vector one place after its name: yAxis carries
			// the Z axis and zAxis the translation.
			mathTransform.GetData2(ref xForm, ref xAxis, ref yAxis,
					ref zAxis, ref mag);
			SolidWorks.Interop.sldworks.MathVector xFormArray = xForm as SolidWorks.Interop.sldworks.MathVector;

			SolidWorks.Interop.sldworks.MathVector xAxisArray =
					 xAxis as SolidWorks.Interop.sldworks.MathVector;

			SolidWorks.Interop.sldworks.MathVector yAxisArray = yAxis as SolidWorks.Interop.sldworks.MathVector;

			SolidWorks.Interop.sldworks.MathVector zAxisArray = zAxis as SolidWorks.Interop.sldworks.MathVector;

			double[] xformvals = xFormArray.ArrayData;
			double[] xaxisvals = xAxisArray.ArrayData;
			double[] yaxisvals = yAxisArray.ArrayData;
			double[] offsetvals = zAxisArray.ArrayData;

			IwVector3d offset = new IwVector3d(xformvals[0], xformvals[1], xformvals[2]);
			IwVector3d xaxis = new IwVector3d(xaxisvals[0], xaxisvals[1], xaxisvals[2]);
			IwVector3d yaxis = new IwVector3d(yaxisvals[0], yaxisvals[1], yaxisvals[2]);

			// Given that shift, offsetVector takes the transform's Z axis vector, and that is what
			// GetSWSketchData stores in SketchData.
			offsetVector = new IwVector3d(yaxisvals[0], yaxisvals[1], yaxisvals[2]);

			SolidWorks.Interop.sldworks.MathTransform inverse = mathTransform.IInverse();

			// note all of the output SolidWorks.Interop.sldworks.MathVector
			object xFormInv = null,
					xAxisInv = null,
					yAxisInv = null,
					zAxisInv = null;

			double magInv = 0;

			inverse.GetData2(ref xFormInv, ref xAxisInv, ref yAxisInv,
					 ref zAxisInv, ref magInv);

			// we need to reverse the sign of translations and unwind the rotation
			// it would be simpler wo wind the rotations backwards as well,
			// but this was easier to write.

			SolidWorks.Interop.sldworks.MathVector xFormArrayInv =
					 xFormInv as SolidWorks.Interop.sldworks.MathVector;

			SolidWorks.Interop.sldworks.MathVector xAxisArrayInv =
					 xAxisInv as SolidWorks.Interop.sldworks.MathVector;

			SolidWorks.Interop.sldworks.MathVector yAxisArrayInv =
					yAxisInv as SolidWorks.Interop.sldworks.MathVector;

			SolidWorks.Interop.sldworks.MathVector zAxisArrayInv =
					zAxisInv as SolidWorks.Interop.sldworks.MathVector;

			double[] xformvalsInv = xFormArrayInv.ArrayData;
			double[] xaxisvalsInv = xAxisArrayInv.ArrayData;
			double[] yaxisvalsInv = yAxisArrayInv.ArrayData;
			double[] offsetvalsInv = zAxisArrayInv.ArrayData;

			IwVector3d offsetInv = new IwVector3d(xformvalsInv[0], xformvalsInv[1],
																			 xformvalsInv[2]);

			IwVector3d xaxisInv = new IwVector3d(xaxisvalsInv[0],
																					 xaxisvalsInv[1], xaxisvalsInv[2]);

			IwVector3d yaxisInv = new IwVector3d(yaxisvalsInv[0],
																					 yaxisvalsInv[1], yaxisvalsInv[2]);

			IwVector3d zaxisInv = new IwVector3d(offsetvalsInv[0],
																					 offsetvalsInv[1], offsetvalsInv[2]);

			// With the same name shift, transAxis is built from the inverse transform's
			// translation, X axis and Y axis. Every collected curve is transformed by it before it
			// is added to curveList.
			IwAxis2Placement transAxis = new IwAxis2Placement(zaxisInv,
					offsetInv, xaxisInv);

			object inverseData = inverse.ArrayData;
			var comSketchObject = (object[])sketch.GetContourEdges(inverseData);
			var comSketch = ((object[])(sketch.GetSketchSegments()));
			var comSketchText = ((object[])(sketch.GetSketchTextSegments()));
			int numSketchContours = sketch.GetSketchContourCount();
			var comSketchContour = ((object[])(sketch.GetSketchContours()));

			// make our lists for filling with new created geometry
			// easier to make segments into wires at the end
			// than merge all wires that share endpoints...
			IwTArray<IwCurve> curveList = new IwTArray<IwCurve>();

			// build the loops
			if (comSketchText != null)
			{
				// Text edges go through myAddOrMergeCurve, while contour curves below are appended
				// with Add. A null result from GetIwCurveFromSwCurve is skipped in both loops.
				for (int i = 0; i < comSketchText.Length; i++)
				{
					SolidWorks.Interop.sldworks.SketchText swEdges = (SolidWorks.Interop.sldworks.SketchText)comSketchText[i];
					var swSketchEdges = ((object[])(swEdges.GetEdges()));
					foreach (object edge in swSketchEdges)
					{
						IwCurve curve3 = GetIwCurveFromSwCurve(edge as SolidWorks.Interop.sldworks.Edge);
						if (curve3 != null)
						{
							curve3.Transform(transAxis);

							myAddOrMergeCurve(curve3, curveList);
						}
					}
				}
			}

			// now build loops
			IwTArray<IwVector3d> pointList = new IwTArray<IwVector3d>();

			// Each contour is walked by its sketch segments. Construction geometry is skipped so
			// that reference lines do not become brep edges, and every other segment becomes a
			// temporary wire body whose edges supply the curves.
			for (int i = 0; i < numSketchContours; i++)
			{
				SolidWorks.Interop.sldworks.SketchContour thisContour = comSketchContour[i] as SolidWorks.Interop.sldworks.SketchContour;
				int numEdges = thisContour.GetEdgesCount();
				var sketchEdges = ((object[])(thisContour.GetEdges()));
				int numSegments = thisContour.GetSketchSegmentsCount();
				var sketchSegs = ((object[])(thisContour.GetSketchSegments()));

				// lets just grab the points for the loop first
				for (int j = 0; j < numSegments; j++)
				{
					// need to check if sketch segment is a construction geometry
					SolidWorks.Interop.sldworks.SketchSegment thisSeg = sketchSegs[j] as SolidWorks.Interop.sldworks.SketchSegment;
					if (!thisSeg.ConstructionGeometry)
					{
						Body2 body = thisSeg.CreateWireBody();
						if (body != null)
						{
							int numEdge = body.GetEdgeCount();
							var sketchEdges1 = ((object[])(body.GetEdges()));
							foreach (object edge in sketchEdges1)
							{
								IwCurve curve3 = GetIwCurveFromSwCurve((SolidWorks.Interop.sldworks.Edge)edge);
								if (curve3 != null)
								{
									curve3.Transform(transAxis);
									curveList.Add(curve3);
								}
							}

							// FinalReleaseComObject drops the runtime wrapper for the temporary
							// wire body at once instead of waiting for garbage collection; the
							// body is not used after this point.
							System.Runtime.InteropServices.Marshal.FinalReleaseComObject(body);
						}
					}
				}
			}
			IwBrep outputBrep = null;
			IwVector3d corner = default(IwVector3d);
			IwVector3d corner2 = default(IwVector3d);
			// All curves, from text and contours alike, go in as one list. buildPlanarFace chooses
			// whether a planar face is requested, and outputBrep stays null unless the call sets
			// it. The corner values are not used afterward.
			IwBrep.BuildBrepFromCurves(curveList, buildPlanarFace, ref outputBrep, true,
				ref corner, ref corner2, false);

			return outputBrep;
		}

		/// <summary>
		/// Only the last selected object is examined: index selectionCount, with mark -1 for any
		/// mark. This happens only while a document exists and the editing mode is on. An assembly
		/// document found by GetAssemModDoc takes precedence over the active document.
		/// </summary>
		public static SketchData GetSWSketchData(SketchParameters input)
		{
			SketchData sdata = null;

			ModelDoc2 doc = SubdivisionEditor.Addin.ActiveModDoc;
			var assem = GetAssemModDoc();

			if (assem != null)
			{
				doc = assem;
			}
			if (doc != null && Teltazo.VPGATopLevelObjects.Global.OpenContext.IsEditingMode)
			{
				SolidWorks.Interop.sldworks.SelectionMgr swViewSelMgr = doc.SelectionManager as SolidWorks.Interop.sldworks.SelectionMgr;
				int selectionCount = swViewSelMgr.GetSelectedObjectCount2(-1);
				if (selectionCount > 0)
				{
					object selectedObjects = swViewSelMgr.GetSelectedObject6(selectionCount, -1);

					SolidWorks.Interop.sldworks.Feature swSketch = selectedObjects as SolidWorks.Interop.sldworks.Feature;
					bool isSketchSolid = false;
					if (swSketch != null)
					{
						string featureTypeName = swSketch.GetTypeName2();
						// A 3DProfileFeature is a 3D sketch, whose curves need not lie in one
						// plane, so buildPlanarFace is passed as false for it.
						if (featureTypeName == "3DProfileFeature")
						{
							isSketchSolid = true;
						}
					}

					if (selectedObjects != null)
					{
						SolidWorks.Interop.swconst.swSelectType_e objType = (SolidWorks.Interop.swconst.swSelectType_e)(swViewSelMgr.GetSelectedObjectType3(
                            selectionCount, -1));


						// we seem to be picking sketch segments, and not sketch themselves
						// so lets see if we figure out what the sketch is...

						object selectedEntity = null;
						if (objType == SolidWorks.Interop.swconst.swSelectType_e.swSelSKETCHES)
						{
							// so if we selected the sketch, not a segment,
							// lets use that one...
							selectedEntity = selectedObjects;
						}
						else if ((objType == SolidWorks.Interop.swconst.swSelectType_e.swSelSKETCHSEGS) ||
								 (objType == SolidWorks.Interop.swconst.swSelectType_e.swSelEXTSKETCHSEGS))
						{
							var swSketchSeg = selectedObjects as SolidWorks.Interop.sldworks.SketchSegment;
							selectedEntity = swSketchSeg.GetSketch();
						}
						else if ((objType == SolidWorks.Interop.swconst.swSelectType_e.swSelSKETCHPOINTS) ||
							   (objType == SolidWorks.Interop.swconst.swSelectType_e.swSelEXTSKETCHPOINTS))
						{
							// oh wait, we might have [point] selected too...
							var swSketchPoint = selectedObjects as SolidWorks.Interop.sldworks.SketchPoint;
							selectedEntity = swSketchPoint.GetSketch();
						}

						// Any other selection type leaves selectedEntity null, and the method
						// returns null. A sketch that yields no brep still produces a SketchData
						// that holds a null brep.
						if (selectedEntity != null)
						{
							IwVector3d offsetVet;
							IwBrep tempBrep = CreateIwBrepFromSketch(selectedEntity, !isSketchSolid, out offsetVet);
							sdata = new SketchData(tempBrep, offsetVet);
						}
					}
				}
			}

			return sdata;
		}

		/// <summary>
		/// Only B-spline surfaces can match; any other surface type returns false, even when both
		/// arguments are the same object. The control nets must have equal counts in both
		/// directions. Then every pair of control points at the same (i, j) must lie within the
		/// distance tolerance, and their weights must agree within 1e-12.
		/// </summary>
		public static bool SurfacesAreIdentical(IwSurface surface1, IwSurface surface2)
		{
			IwBSplineSurface nurbs1 = surface1 as IwBSplineSurface;
			IwBSplineSurface nurbs2 = surface2 as IwBSplineSurface;

			if (nurbs1 == null || nurbs2 == null)
			{
				return false; // one or both are not nurbs
			}
			int uCntrlPts1 = nurbs1.GetNumberControlPoints(IwSrfParamType.I);
			int vCntrlPts1 = nurbs1.GetNumberControlPoints(IwSrfParamType.J);
			int uCntrlPts2 = nurbs2.GetNumberControlPoints(IwSrfParamType.I);
			int vCntrlPts2 = nurbs2.GetNumberControlPoints(IwSrfParamType.J);

			if (uCntrlPts1 != uCntrlPts2)
			{
				return false;
			}

			if (vCntrlPts1 != vCntrlPts2)
			{
				return false;
			}

			for (int i = 0; i < uCntrlPts1; i++)
			{
				for (int j = 0; j < vCntrlPts1; j++)
				{
					IwVector3d pt1 = default(IwVector3d), pt2 = default(IwVector3d);
					double wt1 = 0, wt2 = 0;
					nurbs1.GetControlPoint(IwControlPointFormType.WPointArray, i,
																								 j, ref pt1, ref wt1);

					nurbs2.GetControlPoint(IwControlPointFormType.WPointArray, i, j,
																								 ref pt2, ref wt2);

					double dist = pt1.DistanceBetween(pt2);
					// The tolerance is 1e-10 times the larger of pt1's MaxDimension and 1, so
					// small coordinates still get 1e-10 absolute. For example, MaxDimension 50
					// allows 5e-9, and 0.2 allows 1e-10.
					double relmax = Math.Max(pt1.MaxDimension, 1.0) * 0.000000000001 * 100;

					if (dist > relmax)
					{
						return false;
					}

					if (Math.Abs(wt1 - wt2) > 0.000000000001)
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Samples both curves at the same five raw parameters (0, 0.25, 0.5, 0.75 and 1) rather
		/// than at fractions of each curve's interval, and fails on the first pair farther apart
		/// than 1e-12 times pt1's MaxDimension. With no floor on that scale, a sample where pt1's
		/// MaxDimension is 0 passes only on an exact match.
		/// </summary>
		public static bool CurvesAreIdentical(IwCurve curve1, IwCurve curve2)
		{
			double[] parms = new double[] { 0.0, 0.25, 0.50, 0.75, 1.0 };
			for (int i = 0; i < parms.Length; i++)
			{
				IwVector3d pt1 = default(IwVector3d), pt2 = default(IwVector3d);
				curve1.EvaluatePoint(parms[i], ref pt1);
				curve2.EvaluatePoint(parms[i], ref pt2);
				double diff = pt1.DistanceBetween(pt2);
				double relmax = pt1.MaxDimension * 0.000000000001;
				if (diff > relmax)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Returns the index of the first surface whose attribute 340 string equals tagString, or
		/// -1. Surfaces without that attribute are passed over.
		/// </summary>
		static int FindSurfaceIndexMatchingTagString(IwTArray<IwSurface> surfaces,
					string tagString)
		{
			int retVal = -1;
			for (int i = 0; i < surfaces.Size; i++)
			{
				IwGenericAttribute attr = surfaces[i].FindAttribute(340) as IwGenericAttribute;

				if (attr != null)
				{
					string surfTagStr = attr.GetString();

					if (surfTagStr == tagString)
					{
						return i;
					}
				}
			}
			return retVal;
		}

		/// <summary>
		/// A match needs both the tag string and the first integer to agree, so curves that share a
		/// string are told apart by the integer. The first match wins, and -1 means none.
		/// </summary>
		static int FindCurveIndexMatchingTagAttribute(IwTArray<IwCurve> curves,
					IwGenericAttribute tagAttrOld)
		{
			string tagStringOld = tagAttrOld.GetString();
			int tagIndexOld = tagAttrOld.GetFirstInteger();
			for (int ci = 0; ci < curves.Size; ci++)
			{
				IwGenericAttribute tagAttr2 = curves[ci].FindAttribute(340) as IwGenericAttribute;
				if (tagAttr2 != null)
				{
					string tagStringNew = tagAttr2.GetString();
					int tagIndexNew = tagAttr2.GetFirstInteger();
					if (tagStringOld == tagStringNew && tagIndexOld == tagIndexNew)
					{
						return ci;
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// Reads the attribute from each face's surface, not from the face itself, and returns the
		/// first matching face or null.
		/// </summary>
		static IwFace FindBrepFaceMatchingTagString(IwBrep brep, string tagString)
		{
			foreach (IwFace face in brep.GetFaces())
			{
				IwGenericAttribute faceAttribute = face.Surface.FindAttribute(340) as IwGenericAttribute;

				var faceStr = faceAttribute != null ? faceAttribute.GetString() : null;


				if (faceAttribute != null && faceStr == tagString)
				{
					return face;
				}
			}
			return null;
		}

		/// <summary>
		/// Builds three maps keyed by ids in oldBrep. Each constraint is tried as a surface, then a
		/// curve, then a vertex. A surface constraint whose tagged face is not found keeps the id
		/// at 0 and falls through to the CurveEdgeID and PointVertexID tests.
		/// </summary>
		static IwStatus GetUpdateSurfaceMap(IwBrep oldBrep,
				IwTArray<IwSurface> updatedSurfaces,
				IwTArray<IwCurve> updateCurves, IwTArray<IwVertex> updateVertices,
				IwTArray<BrepConstraintAttribute> constraints,
				out Dictionary<int, IwSurface> oldSurfaceIdToUpdateSurfaceMap,
				out Dictionary<int, IwCurve> oldCurveIDToUpdateCurveMap,
				out Dictionary<int, IwVertex> oldVertexIDToUpdateVertexMap)
		{
			oldSurfaceIdToUpdateSurfaceMap = new Dictionary<int, IwSurface>();

			oldCurveIDToUpdateCurveMap = new Dictionary<int, IwCurve>();

			oldVertexIDToUpdateVertexMap = new Dictionary<int, IwVertex>();

			int numConstraints = constraints.Size;

			HashSet<string> constraintsMaped = new HashSet<string>();

			for (int cId = 0; cId < numConstraints; cId++)
			{
				BrepConstraintAttribute constraint = constraints[cId];

				int oldBrepSurfaceIDForConstraint = 0;
				if (constraint.TagString != null && constraint.TagString.Length > 0 && constraint.TagString.Contains("Surface"))
				{
					IwFace oldConstraintFace =
												 FindBrepFaceMatchingTagString(oldBrep, constraint.TagString);

					if (oldConstraintFace != null)
					{
						oldBrepSurfaceIDForConstraint = oldConstraintFace.UniqueId;
					}
				}

				if (oldBrepSurfaceIDForConstraint > 0)
				{
					// constraintsMaped lets each surface tag be mapped once, so when several
					// constraints share a tag, the first one decides and later ones are ignored.
					if (!constraintsMaped.Contains(constraint.TagString))
					{
						constraintsMaped.Add(constraint.TagString);

						// Removing the key before Add keeps Dictionary.Add from throwing on an id
						// that is already present; the same pattern is used for curves and
						// vertices below.
						if (oldSurfaceIdToUpdateSurfaceMap.ContainsKey(
									oldBrepSurfaceIDForConstraint))
						{
							oldSurfaceIdToUpdateSurfaceMap.Remove(oldBrepSurfaceIDForConstraint);
						}

						int newIndexFound =
							FindSurfaceIndexMatchingTagString(updatedSurfaces, constraint.TagString);

						if (newIndexFound >= 0)
						{
							IwFace tempFace = oldBrep.GetFaceFromID(oldBrepSurfaceIDForConstraint);

							if (tempFace != null)
							{
								IwSurface tempSurface = tempFace.Surface;

								IwGenericAttribute oldFaceAttr = tempSurface.FindAttribute(340) as IwGenericAttribute;
								IwGenericAttribute newFaceAttr = updatedSurfaces[newIndexFound].FindAttribute(340) as IwGenericAttribute;

								if (oldFaceAttr != null && newFaceAttr != null &&
									 oldFaceAttr.GetString() != newFaceAttr.GetString())
								{
									IwAssert.Fails("Big Problems");
								}

								oldSurfaceIdToUpdateSurfaceMap.Add(
									oldBrepSurfaceIDForConstraint, updatedSurfaces[newIndexFound]);
							}
						}
					}
				}
				else if (constraint.CurveEdgeID > 0)
				{
					// The old edge's curve tag (string plus first integer) is searched for among
					// updateCurves. A later constraint on the same edge id replaces an earlier
					// mapping.
					IwEdge oldEdgeFromId =
						oldBrep.GetEdgeFromID(constraint.CurveEdgeID);

					if (oldEdgeFromId != null)
					{
						IwCurve tempCurve = oldEdgeFromId.Curve;

						if (tempCurve != null)
						{
							IwGenericAttribute tagAttrOld =
												tempCurve.FindAttribute(340) as IwGenericAttribute;

							if (tagAttrOld != null)
							{
								int newCurveIndex = FindCurveIndexMatchingTagAttribute(
														 updateCurves, tagAttrOld);

								if (newCurveIndex >= 0)
								{
									if (oldCurveIDToUpdateCurveMap.ContainsKey(
																 constraint.CurveEdgeID))
									{
										oldCurveIDToUpdateCurveMap.Remove(constraint.CurveEdgeID);
									}

									oldCurveIDToUpdateCurveMap.Add(
										constraint.CurveEdgeID, updateCurves[newCurveIndex]);
								}
							}
						}
					}
				}
				else if (constraint.PointVertexID > 0)
				{
					// The entry is removed before the search, so a repeated constraint whose id is
					// missing from updateVertices leaves no mapping for it. Old ids are matched to
					// the updated vertices by UniqueId equality, taking the first hit.
					if (oldVertexIDToUpdateVertexMap.ContainsKey(
								 constraint.PointVertexID))
					{
						oldVertexIDToUpdateVertexMap.Remove(constraint.PointVertexID);
					}

					foreach (IwVertex v in updateVertices)
					{
						if (v.UniqueId == constraint.PointVertexID)
						{
							oldVertexIDToUpdateVertexMap.Add(constraint.PointVertexID, v);
							break;
						}
					}
				}
			}
			// Returns IW_SUCCESS on every path. Unmatched constraints simply leave no map entry,
			// so the maps, not the status, show what was found.
			return IwStatus.IW_SUCCESS;
		}

		/// <summary>
		/// Scores each search edge by summing the closest-point distances from three samples taken
		/// at 25, 50 and 75 percent of firstEdge's interval, then returns the lowest sum and its
		/// index. For example, distances 0.1, 0 and 0.2 score 0.3 and beat an edge scoring 0.5.
		/// Ties keep the earlier edge because the comparison is strict. An empty searchEdges
		/// returns the initial huge value with indexFound -1.
		/// </summary>
		public static double my_ClosestEdgeDistTest
				(IwEdge firstEdge, IwTArray<IwEdge> searchEdges,
				 out int indexFound)
		{
			indexFound = -1;
			double minDist = 1.7976931348623158e+307;

			// just sample 3 points on the edge
			IwVector3d pt1 = default(IwVector3d),
				pt2 = default(IwVector3d), pt3 = default(IwVector3d), pt4 = default(IwVector3d);
			IwExtent1d firstInterval = firstEdge.Interval;
			// pt4 only receives the derivative output and is overwritten each time; only pt1 to
			// pt3 are used.
			firstEdge.Curve.Evaluate1st(firstInterval.Evaluate(0.50),
					 true, ref pt1, ref pt4);

			firstEdge.Curve.Evaluate1st(firstInterval.Evaluate(0.25),
					 true, ref pt2, ref pt4);

			firstEdge.Curve.Evaluate1st(firstInterval.Evaluate(0.75),
					 true, ref pt3, ref pt4);

			bool flag = false;
			double uInit = 0, dist1 = 0, dist2 = 0, dist3 = 0;

			// loop over all of the other edges in 2nd body
			for (int kk = 0; kk < searchEdges.Size; kk++)
			{
				IwEdge otherEdge = searchEdges[kk];
				IwExtent1d otherInterval = otherEdge.Interval;

				// find dist between this edge and test edge
				otherEdge.ClosestPoint(pt1, ref flag, ref uInit, ref dist1);
				otherEdge.ClosestPoint(pt2, ref flag, ref uInit, ref dist2);
				otherEdge.ClosestPoint(pt3, ref flag, ref uInit, ref dist3);

				double dist = dist1 + dist2 + dist3;

				if (dist < minDist)
				{
					minDist = dist;
					indexFound = kk;
				}
			}

			return minDist;
		}

		/// <summary>
		/// Fills sortedEdges and sameOrienations with exactly one entry per old edge, in old-edge
		/// order, so index ei in all three lists refers to the same pair.
		/// </summary>
		private static void my_SortEdgesToMatch
				(IwTArray<IwEdge> oldEdges,
				 IwTArray<IwEdge> newEdges,
				 IwTArray<IwEdge> sortedEdges, IwTArray<bool> sameOrienations)
		{
			// filled sortedEdges and consistentOrientation
			// clean out any data in the arrays passed to us
			sortedEdges.ReSet();
			sameOrienations.ReSet();

			int numToLoop = Math.Min(oldEdges.Size, newEdges.Size);
			for (int ei = 0; ei < oldEdges.Size; ei++)
			{
				IwEdge oldEdge = oldEdges[ei];

				int foundIndexEdge1_2;
				my_ClosestEdgeDistTest(
									oldEdge, newEdges, out foundIndexEdge1_2);

				if (foundIndexEdge1_2 < 0)
				{
					// The null entry with orientation true keeps both output lists aligned with
					// oldEdges.
					sortedEdges.Add(null);

					// set same oriendations to true becuase we are going to skip it...
					sameOrienations.Add(true);
					continue; // nothing found...
				}

				// found an edge in the new edges that is closest to oldEdge.
				// Now test to see if the closest edge to it from the oldEdges
				// is the same edge as oldEdge. If not, then no edge matched up.
				int foundIndexEdge2_1;
				// Mutual-nearest check: the match counts only if oldEdge is also the nearest old
				// edge to the chosen new edge. For example, if old edges A and B are both nearest
				// to new edge N, but N is nearest to B, then A gets null and B gets N.
				my_ClosestEdgeDistTest(
					newEdges[foundIndexEdge1_2], oldEdges, out foundIndexEdge2_1);

				if (foundIndexEdge2_1 != ei)
				{
					sortedEdges.Add(null);

					// set same oriendations to true becuase we are going to skip it...
					sameOrienations.Add(true);
					continue; // nothing found...
				}

				// yes, it is same geometry. Add to list of edges to use
				IwEdge newEdge = newEdges[foundIndexEdge1_2];
				sortedEdges.Add(newEdge);

				// now check to see if both edges have the same orientation
				// so that they both start and end in same directions.
				IwVector3d oldEdgeDir = default(IwVector3d), oldEdgeDir2 = default(IwVector3d),
					newEdgeDir = default(IwVector3d), newEdgeDir2 = default(IwVector3d);
				oldEdge.Curve.Evaluate1st(oldEdge.Interval.Evaluate(0.50), true,
					ref oldEdgeDir, ref oldEdgeDir2);

				newEdge.Curve.Evaluate1st(newEdge.Interval.Evaluate(0.50), true,
					ref newEdgeDir, ref newEdgeDir2);

				// Orientation compares each edge's derivative output at its interval midpoint. A
				// positive dot product means the edges run the same way; zero (perpendicular) or a
				// negative value records false.
				double dot = oldEdgeDir2.Dot(newEdgeDir2);

				if (dot > 0.00)
				{
					sameOrienations.Add(true);
				}
				else
				{
					sameOrienations.Add(false);
				}
			}
		}
	}
}
