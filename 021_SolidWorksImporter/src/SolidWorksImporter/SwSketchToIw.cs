/*
 * Turns the sketch selected in the active SolidWorks part into a subdivision (SubD) object and
 * opens it in the editor. CreateFromSketch resolves the most recent selection to a sketch and
 * hands it to CreateSubDFromSketch. That method samples every contour edge into one shared list of
 * point pairs, one pair per straight segment. OrderPoints chains those pairs head to tail,
 * condenses them into a single ring and reports whether the ring closes. The ring, or for other
 * sketches a rectangle bounding the sketch, becomes one n-gon that is either kept as a base face
 * or extruded, and the resulting poly brep is wrapped in a SubD object.
 */
using System;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;

namespace SolidWorksImporter
{
	// This class creates a SubD model from sketch geometry
	class SwSketchToIw
	{
		/// <summary>
		/// Returns true only when a SubD object was built. An unsupported selection type or any
		/// thrown exception returns false. With no active document, no selection, or the context
		/// already in editing mode, the result falls through to the current editing-mode flag.
		/// </summary>
		static public bool CreateFromSketch(SketchParameters input)
		{
			try
			{
				ModelDoc2 modDoc2 = SubdivisionEditor.Addin.ActiveModDoc;

				if (modDoc2 != null)
				{
					SwUtilities.SafeSetBlockingState(true);
					if (!Global.OpenContext.IsEditingMode)
					{
						SelectionMgr swSelMgr = (SelectionMgr)modDoc2.SelectionManager;
						// A mark of -1 counts selections regardless of their selection mark.
						int numSelectedObj = swSelMgr.GetSelectedObjectCount2(-1);

						if (numSelectedObj > 0)
						{
							// Selection indices start at 1, so passing the count picks the most
							// recently selected object; earlier selections are ignored.
							object selectedObj = swSelMgr.GetSelectedObject6(numSelectedObj, -1);
							if (selectedObj != null)
							{
								switch ((swSelectType_e)swSelMgr.GetSelectedObjectType3(numSelectedObj, -1))
								{
									case swSelectType_e.swSelSKETCHES:
										return CreateSubDFromSketch(selectedObj, input);
									case swSelectType_e.swSelSKETCHSEGS:
									case swSelectType_e.swSelEXTSKETCHSEGS:
										// Segments and points are resolved through GetSketch to
										// their owning sketch before conversion.
										return CreateSubDFromSketch((selectedObj as SketchSegment).GetSketch(), input);
									case swSelectType_e.swSelSKETCHPOINTS:
									case swSelectType_e.swSelEXTSKETCHPOINTS:
										return CreateSubDFromSketch((selectedObj as SketchPoint).GetSketch(), input);
									default:
										return false;
								}
							}
						}
					}
				}
			}
			catch (Exception)
			{
				return false;
			}
			return Global.OpenContext.IsEditingMode;
		}

		/// <summary>
		/// Fills corners with four points of the extent's box, all at the maximum of the third
		/// parameter, in the order (1,1), (0,1), (0,0), (1,0) over the first two. Consecutive
		/// entries, and the last with the first, therefore share a side of the rectangle.
		/// </summary>
		private static void ComputeFourCornersOfExtent(IwExtent3d myExt, IwVector3d[] corners, IwVector3d offsetVector)
		{
			IwVector3d pt1 = myExt.Evaluate(1, 1, 1);
			corners[0] = pt1;
			pt1 = myExt.Evaluate(0, 1, 1);
			corners[1] = pt1;
			pt1 = myExt.Evaluate(0, 0, 1);
			corners[2] = pt1;
			pt1 = myExt.Evaluate(1, 0, 1);
			corners[3] = pt1;
		}

		// Note: this function only works on data where the pair corresponds  
		// to a contour edge, where other sketch edges will likely show up on two
		// different contours
		private static IwTArray<IwVector3d> OrderPoints(IwTArray<IwVector3d> incomingPtList, out bool isClosedLoop)
		{
			// Expects an even number of points, at least two, where each consecutive pair is one
			// segment's endpoints. outputPtList grows as pairs oriented head to tail, and
			// workingList holds the pairs not yet used. invalidList becomes the condensed ring
			// that is returned; it is also returned empty when the pairs cannot be chained.
			IwTArray<IwVector3d> outputPtList = new IwTArray<IwVector3d>();
			IwTArray<IwVector3d> workingList = new IwTArray<IwVector3d>(incomingPtList);
			IwTArray<IwVector3d> invalidList = new IwTArray<IwVector3d>();
			// Build the initial set
			outputPtList.Add(workingList.FirstElement);
			workingList.RemoveFirst();
			outputPtList.Add(workingList.FirstElement);
			workingList.RemoveFirst();

			// Look through the list of points for new element
			// keyed off last element.  Add match to end of output
			// list.  Repeat until all points in list have been
			// used.
			bool pt1used = false;
			while (workingList.Size > 0)
			{
				IwVector3d currentPt = outputPtList.LastElement;
				bool found = false;
				// Stepping by two keeps i on the first point of a pair, so i + 1 is always its
				// partner.
				for (int i = 0; i < workingList.Size; i += 2)
				{
					if (currentPt.Equals(workingList[i]))
					{
						outputPtList.Add(workingList[i]);
						// Removing at i shifts the partner down to i, so the next read of
						// workingList[i] gets the partner.
						workingList.RemoveAt(i);
						outputPtList.Add(workingList[i]);
						workingList.RemoveAt(i);
						found = true;
						break;
					}
					else if (currentPt.Equals(workingList[i + 1]))
					{
						// The pair is stored reversed, matching point first, to keep the chain
						// head to tail; removing i + 1 before i keeps index i valid.
						outputPtList.Add(workingList[i + 1]);
						workingList.RemoveAt(i + 1);
						outputPtList.Add(workingList[i]);
						workingList.RemoveAt(i);
						found = true;
						break;
					}
				}
				// Tried once, and only while the chain is just its first pair. Moving the start to
				// the end turns a,b into b,a, so the search continues from the other endpoint.
				if (!found && !pt1used && outputPtList.Size == 2)
				{
					// Start point never finds next pair - reverse list and store data.
					IwVector3d p1 = outputPtList[0];
					outputPtList.RemoveAt(0);
					outputPtList.Add(p1);
					pt1used = true;
					found = true;
				}
				// A dead end with pairs still unused, reached after the chain has grown or after
				// the one reversal, makes the result an empty list with isClosedLoop false.
				if (!found && workingList.Size > 0)
				{
					isClosedLoop = false;
					return invalidList;
				}
			}
			IwExtent3d ext = new IwExtent3d();
			ext.Init();
			int num = outputPtList.Size;
			for (int i = 0; i < num; ++i)
			{
				ext.AddPoint3d(outputPtList[i]);
			}

			// The gap between the first and last chained points must be below 1e-24 times the
			// diagonal of their bounding box, so in practice the two endpoints must coincide.
			double dMag = ext.Min.DistanceBetween(ext.Max);
			if (outputPtList[0].DistanceBetween(outputPtList[outputPtList.Size - 1]) < (dMag * 1.0e-24))
			{
				isClosedLoop = true;
			}
			else
			{
				isClosedLoop = false;
			}
			// Sketch function returns points that need to be condensed. E.g.
			// If we are dealing with a contour, there are points that are repeated.
			// 0,1,1,2,2,0.  This means there are too many points to define the 
			// bounding sketch.
			for (int idx = 0; idx < outputPtList.Size; idx += 2)
			{
				invalidList.Add(outputPtList[idx]);
				if (!isClosedLoop)
				{
					if (idx == num-2)
					{
						invalidList.Add(outputPtList[num - 1]);
					}
				}
			}

			return invalidList;
		}

		// Function that creates a polygon sheet from an input sketch and all the
		// contour and edge information associated with that sketch. To make 
		// representation of a solid, it will then add a thickness value to the 
		// the sketch.
		private static bool CreateSubDFromSketch(object selectedObj, SketchParameters input)
		{
			// Anything that is not a Feature returns false before the sketch is touched.
			Feature swFeature = selectedObj as Feature;
			if (swFeature == null)
			{
				return false;
			}

			double quadSizeScale = input.m_quadSizeScale;
			double solidThickness = input.m_solidThickness;
			ClosedLoopSetting conversionType = input.conversionType;
			bool controlSampling = input.overrideSampling;
			bool centerPlanar = input.midPlane;
			bool isFlatSketch = false;
			ModelDoc2 modDoc2 = SubdivisionEditor.Addin.ActiveModDoc;
			if (modDoc2 == null)
			{
				return false;
			}

			// Any setting other than Base samples closed curves at 40 points. Base uses 8, unless
			// overrideSampling keeps the caller's m_quadSizeScale.
			if (conversionType != ClosedLoopSetting.Base)
			{
				quadSizeScale = 40.0;
			}
			else if (conversionType == ClosedLoopSetting.Base && !controlSampling)
			{
				quadSizeScale = 8.0;
			}
			// smoothingLevel keeps this count because quadSizeScale is reassigned for each open
			// arc below. Any later closed curve in the loop then samples at that reassigned count.
			double smoothingLevel = quadSizeScale;
			Sketch swSketch = swFeature.GetSpecificFeature2();
			string err = "";
			// The sketch feature is suppressed in the current configuration before any geometry is
			// read, and it stays suppressed whether or not conversion succeeds.
			swFeature.ISetSuppression2((int)swFeatureSuppressionAction_e.swSuppressFeature, (int)swInConfigurationOpts_e.swThisConfiguration, 0, ref err);
			IwPolyBrep sd = new IwPolyBrep(1.0e-6);			// Subdivision object to hold faces.
			// numLines includes crosshatch lines and is used only in the four-line quad test.
			int numLines = swSketch.GetLineCount2((int)swCrossHatchFilter_e.swCrossHatchInclude);
			int numEdges = swSketch.GetContourEdgeCount();
			int numArcs = swSketch.GetArcCount();
			int numContours = swSketch.GetSketchContourCount();
			MathTransform tm = swSketch.ModelToSketchTransform;
			int planeType = 0;
			object refEnt = swSketch.GetReferenceEntity(ref planeType);
			if (planeType == 4 /* Plane */)
			{
				MathTransform mathTransform = (refEnt as RefPlane).Transform;
				object not_used1 = null, not_used2 = null, not_used3 = null, not_used4 = null;
				double not_used0 = 0.0;
				tm.GetData2(ref not_used1, ref not_used2, ref not_used3, ref not_used4, ref not_used0);
				MathVector t1 = not_used1 as MathVector;
				MathVector t3 = not_used2 as MathVector;
				MathVector t2 = not_used3 as MathVector;
				MathVector pt0 = not_used4 as MathVector;

				double[] p0 = t1.ArrayData;
				double[] p1 = t3.ArrayData;
				double[] p2 = t2.ArrayData;
				double[] p3 = pt0.ArrayData;
			}

			object not_used5 = null, t3_2 = null, t2_2 = null, pt0_2 = null;
			double not_used6 = 0.0;
			// GetData2 fills the x, y and z axis vectors, the translation and the scale, in that
			// order. t1_calc, t2_calc and t3_calc are therefore the model-to-sketch axes, and p3_2
			// holds the translation.
			tm.GetData2(ref not_used5, ref t3_2, ref t2_2, ref pt0_2, ref not_used6);
			MathVector t1_2 = not_used5 as MathVector;
			MathVector t3_3 = t3_2 as MathVector;
			MathVector t2_3 = t2_2 as MathVector;
			MathVector pt0_3 = pt0_2 as MathVector;

			double[] p0_2 = t1_2.ArrayData;
			double[] p1_2 = t3_3.ArrayData;
			double[] p2_2 = t2_3.ArrayData;
			double[] p3_2 = pt0_3.ArrayData;
			IwVector3d t1_calc = new IwVector3d(p0_2[0], p0_2[1], p0_2[2]);
			IwVector3d t2_calc = new IwVector3d(p1_2[0], p1_2[1], p1_2[2]);
			IwVector3d t3_calc = new IwVector3d(p2_2[0], p2_2[1], p2_2[2]);

			// The inverse, sketch-to-model, transform supplies t3_calc_inv, the direction used by
			// mid-plane shifting.
			MathTransform mathTransform2 = tm.IInverse();
			object not_used7 = null, not_used8 = null, not_used9 = null, not_used10 = null;
			double not_used11 = 0.0;
			mathTransform2.GetData2(ref not_used7, ref not_used8, ref not_used9, ref not_used10, ref not_used11);
			MathVector t1_3 = not_used7 as MathVector;
			MathVector t3_4 = not_used8 as MathVector;
			MathVector t2_4 = not_used9 as MathVector;
			MathVector pt0_4 = not_used10 as MathVector;

			double[] p0_3 = t1_3.ArrayData;
			double[] p1_3 = t3_4.ArrayData;
			double[] p2_3 = t2_4.ArrayData;
			double[] p3_3 = pt0_4.ArrayData;
			IwVector3d t1_calc_inv = new IwVector3d(p0_3[0], p0_3[1], p0_3[2]);
			IwVector3d t2_calc_inv = new IwVector3d(p1_3[0], p1_3[1], p1_3[2]);
			IwVector3d t3_calc_inv = new IwVector3d(p2_3[0], p2_3[1], p2_3[2]);

			object rawContourEdgesData = mathTransform2.ArrayData;
			object[] contourEdges = (object[])swSketch.GetContourEdges(rawContourEdgesData);
			object[] contours = (object[])swSketch.GetSketchContours();
			IwTArray<IwVector3d> topLevelPoints = new IwTArray<IwVector3d>();
			// Every contour feeds the same topLevelPoints list, so OrderPoints must chain all of
			// them into one ring. Contours that do not touch leave gaps it cannot bridge.
			for (int j = 0; j < numContours; j++)
			{
				SketchContour rawContour = contours[j] as SketchContour;
				numEdges = rawContour.GetEdgesCount();
				object[] rawEdges = (object[])rawContour.GetEdges();
				if (j == 0)
				{
					// Marks a single closed contour made of exactly four lines. It is checked on
					// the first contour only, with numEdges as that contour's edge count.
					isFlatSketch = ((numLines == 4) && (numContours == 1) && (rawContour.IsClosed()) && (numLines == numEdges));
				}
				for (int iIdx = 0; iIdx < numEdges; iIdx++)
				{
					Edge singleEdge = rawEdges[iIdx] as Edge;
					Curve c = singleEdge.GetCurve();
					CurveParamData edgeCurve = singleEdge.GetCurveParams3();
					swCurveTypes_e curveType = (swCurveTypes_e)edgeCurve.CurveType;
					double max = edgeCurve.UMaxValue;
					double min = edgeCurve.UMinValue;
					// Edges without vertices keep zero start and end; the branches below test
					// rawStart instead of these values.
					IwVector3d start = IwVector3d.Zero;
					IwVector3d end = IwVector3d.Zero;

					object rawStart = singleEdge.GetStartVertex();
					if (rawStart != null)
					{
						IVertex startPOC = rawStart as IVertex;
						double[] dStart = startPOC.GetPoint();
						start = new IwVector3d(dStart[0], dStart[1], dStart[2]);
					}
					object rawEnd = singleEdge.GetEndVertex();
					if (rawEnd != null)
					{
						IVertex endPOC = rawEnd as IVertex;
						double[] dEnd = endPOC.GetPoint();
						end = new IwVector3d(dEnd[0], dEnd[1], dEnd[2]);
					}
					// t is the width of the edge's parameter range, the span that gets sampled.
					double t = max - min;

					switch (curveType)
					{
						case swCurveTypes_e.CIRCLE_TYPE:
						case swCurveTypes_e.BCURVE_TYPE:
							// Closed curve: quadSizeScale samples are taken from parameter 0
							// across t. Each sample after the first is stored twice, and the first
							// is appended after the last. With 4 samples p0 to p3, the list gains
							// p0,p1,p1,p2,p2,p3,p3,p0, which is four segments.
							if (rawStart == null)
							{           // No start/stop vertices, we are closed
								int ringStart = topLevelPoints.Size;
								for (int i = 0; i < quadSizeScale; ++i)
								{
									double location = ((double)i / quadSizeScale) * t;
									double[] mathPt1 = (double[])c.Evaluate2(location, 0);
									IwVector3d newPt = new IwVector3d(mathPt1[0], mathPt1[1], mathPt1[2]);
									if (topLevelPoints.Size > ringStart)
									{
										topLevelPoints.Add(newPt);
									}
									topLevelPoints.Add(newPt);
									if (i == (quadSizeScale - 1))
									{
										topLevelPoints.Add(topLevelPoints[ringStart]);
									}
								}
							}
							else
							{
								// Open arc: the segment count scales with the span relative to a
								// full turn, with a minimum of 3. A quarter turn (t = π/2) at
								// smoothingLevel 40 gives round(0.25 × 40) = 10. At 8 it gives 2,
								// which is raised to 3.
								quadSizeScale = (int)Math.Round((t / (2*Math.PI))*smoothingLevel);
								if(quadSizeScale<3)
								{
									quadSizeScale = 3;
								}
								// The start point, then each interior sample twice, then the end
								// point, so n segments add 2n entries.
								topLevelPoints.Add(start);
								for (int i = 1; i < quadSizeScale; ++i)
								{
									double location = min + ((double)i / quadSizeScale) * t;
									double[] mathPt1 = (double[])c.Evaluate2(location, 0);
									IwVector3d newPt = new IwVector3d(mathPt1[0], mathPt1[1], mathPt1[2]);
									topLevelPoints.Add(newPt);
									topLevelPoints.Add(newPt);
								}
								topLevelPoints.Add(end);
							}
							break;
						// Ellipses are sampled exactly as circles and B-curves are above.
						case swCurveTypes_e.ELLIPSE_TYPE:
							if (rawStart == null)
							{           // No start/stop vertices, we are closed
								int ringStart = topLevelPoints.Size;
								for (int i = 0; i < quadSizeScale; ++i)
								{
									double location = ((double)i / quadSizeScale) * t;
									double[] mathPt1 = (double[])c.Evaluate2(location, 0);
									IwVector3d newPt = new IwVector3d(mathPt1[0], mathPt1[1], mathPt1[2]);
									if (topLevelPoints.Size > ringStart)
									{
										topLevelPoints.Add(newPt);
									}
									topLevelPoints.Add(newPt);
									if (i == (quadSizeScale - 1))
									{
										topLevelPoints.Add(topLevelPoints[ringStart]);
									}
								}
							}
							else
							{
								quadSizeScale = (int)Math.Round((t / (2 * Math.PI)) * smoothingLevel);
								if (quadSizeScale < 3)
								{
									quadSizeScale = 3;
								}
								topLevelPoints.Add(start);
								for (int i = 1; i < quadSizeScale; ++i)
								{
									double location = min + ((double)i / quadSizeScale) * t;
									double[] mathPt1 = (double[])c.Evaluate2(location, 0);
									IwVector3d newPt = new IwVector3d(mathPt1[0], mathPt1[1], mathPt1[2]);
									topLevelPoints.Add(newPt);
									topLevelPoints.Add(newPt);
								}
								topLevelPoints.Add(end);
							}
							break;
						// These curve types add no points, so the ring skips them.
						case swCurveTypes_e.CONSTPARAM_TYPE:
						case swCurveTypes_e.SPCURVE_TYPE:
						case swCurveTypes_e.TRIMMED_TYPE:
							break;
						case swCurveTypes_e.LINE_TYPE:
							{
								// A line adds its two vertices as one segment pair.
								topLevelPoints.Add(start);
								topLevelPoints.Add(end);
							}
							break;
						default:
							break;
					}
				}
			}
			if (topLevelPoints.Size == 0)
			{
				return false;
			}
			bool isClosedLoop = true;
			double t1_mag = 0.0;
			double t2_mag = 0.0;
			// An open chain, or a failed ordering that returns an empty list, forces CappedSolid
			// and turns off the quad shortcut.
			IwTArray<IwVector3d> invalidatedPoints = OrderPoints(topLevelPoints, out isClosedLoop);
			if (!isClosedLoop)
			{
				isFlatSketch = false;
				conversionType = ClosedLoopSetting.CappedSolid;
			}
			IwPolyShell not_set = null;
			IwTArray<IwPolyEdge> not_set2 = new IwTArray<IwPolyEdge>();
			// Have to check closed loop here, because we may have found we are invalid,
			// which is de-facto, closed loop, and we don't want to make a base plane.
			if (conversionType != ClosedLoopSetting.Base)
			{
				// The brep's own tolerance, 1e-6 from its construction, serves as the vertex and
				// sew tolerance.
				double sewTolerance = sd.Tolerance;
				IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
				// A closed four-line quad is used directly as the ring. Its points are reversed
				// first, which flips the winding of the face built from them.
				if (isFlatSketch)
				{
					t1_mag = 0.0;
					t2_mag = 0.0;
					invalidatedPoints.ReverseArray();
					for (int i = 0; i < invalidatedPoints.Size; i++)
					{
						IwPolyVertex result = null;
						if (i < invalidatedPoints.Size - 1)
						{
							t1_mag += invalidatedPoints[i].DistanceBetween(invalidatedPoints[i + 1]);
						}
						else if (isClosedLoop)
						{
							t1_mag += invalidatedPoints[i].DistanceBetween(invalidatedPoints[0]);
						}
						sd.MakeStandalonePolyVertex(invalidatedPoints[i], sewTolerance, ref result);
						vertices.Add(result);
					}
					// t2_mag is the perimeter divided by the point count; a 10 by 10 square gives
					// 40 / 4 = 10.
					t2_mag = t1_mag / invalidatedPoints.Size;
					if (centerPlanar)
					{
						for (int i = 0; i < vertices.Size; ++i)
						{
							// Shifts every vertex by half of t2_mag against t3_calc_inv, so the
							// 10-unit square moves 5 units.
							vertices[i].Point += (-t3_calc_inv * t2_mag * 0.5);
						}
					}
				}
				else
				{
					// Any other sketch is replaced by its bounding rectangle. Sampled points are
					// moved into the placement built from the model-to-sketch axes and
					// translation, boxed, and the box's four top corners become the ring.
					IwExtent3d myExt = new IwExtent3d();
					myExt.Init();
					IwVector3d t1_mat = new IwVector3d(p0_2[0], p0_2[1], p0_2[2]);
					IwVector3d t2_mat = new IwVector3d(p1_2[0], p1_2[1], p1_2[2]);
					IwAxis2Placement ip = new IwAxis2Placement(new IwVector3d(p3_2[0], p3_2[1], p3_2[2]), t1_mat, t2_mat);
					for (int idx = 0; idx < topLevelPoints.Size; ++idx)
					{
						IwVector3d singlePoint = topLevelPoints[idx];
						ip.TransformPoint(singlePoint, ref singlePoint);
						myExt.AddPoint3d(singlePoint);
					}

					IwVector3d[] diag = new IwVector3d[4];
					ComputeFourCornersOfExtent(myExt, diag, t3_calc);

					for (int i = 0; i < 4; ++i)
					{
						IwPolyVertex result = null;
						sd.MakeStandalonePolyVertex(diag[i], sewTolerance, ref result);
						vertices.Add(result);
					}
					IwTArray<IwPolyVertex> globalShellVertices = new IwTArray<IwPolyVertex>();
					// sd was created empty, so its poly vertices are just the four corners.
					// Mapping them through the inverted placement returns them to the frame the
					// samples came from.
					sd.GetPolyVertices(globalShellVertices);
					for (int i = 0; i < globalShellVertices.Size; i++)
					{
						IwPolyVertex singleVertex = globalShellVertices[i];
						IwVector3d newPt = new IwVector3d();
						ip.Invert().TransformPoint(singleVertex.Point, ref newPt);
						singleVertex.Point = newPt;
					}
					t1_mag = 0.0;
					t2_mag = 0.0;
					for (int i = 0; i < vertices.Size; i++)
					{
						if (i < vertices.Size - 1)
						{
							t1_mag += vertices[i].Point.DistanceBetween(vertices[i + 1].Point);
						}
						else
						{
							t1_mag += vertices[i].Point.DistanceBetween(vertices[0].Point);
						}
						// Recomputed on each pass, so after the loop t2_mag is the rectangle's
						// perimeter divided by four.
						t2_mag = t1_mag / vertices.Size;
					}
					if (centerPlanar)
					{
						for (int i = 0; i < vertices.Size; ++i)
						{
							vertices[i].Point += (-t3_calc_inv * t2_mag * 0.5);
						}
					}
					// No sewing needed;  this will all be at the top level;
					// Only create loggers on the additional push/pull or base 
					// plane execution.
				}
				int s = 0, f = 0;
				// Only one ring is created
				not_set = null;
				not_set2 = new IwTArray<IwPolyEdge>();
				// Builds one n-gon face from the ordered vertices; not_set2 is passed by reference
				// to receive its edges.
				sd.CreateNGonFromVertices(not_set, vertices, ref not_set2);
				// Sews the new face within tolerance before the loggers are created around the
				// extrusion.
				sd.Sew(sewTolerance, true, false, false, ref s, ref f, false, false, null, false);
				if (conversionType != ClosedLoopSetting.Base)
				{
					// Work on loggers - use IwPolyEdgeGroup as Push/Pull does.
					sd.CreateLoggers();
					IwTArray<IwPolyFace> facesToInset = new IwTArray<IwPolyFace>();
					//Extrude with Inset because custom points can be same as extrude startpoints
					//  which can cause code to fail.
					sd.GetPolyFaces(facesToInset);
					int nFaceCount = facesToInset.Size;
					IwTGroups<IwPolyFace> faceGroup = new IwTGroups<IwPolyFace>();
					IwTArray<IwSplitMoveBridgePMO> sweepOptions = new IwTArray<IwSplitMoveBridgePMO>();
					double catchReal = 0.0;
					// Extrudes the gathered faces with NormalOffset movement, with solidThickness
					// passed as an amount. The sweep options and face groups are disposed right
					// after, and the loggers are deleted only once the operation has run.
					IwPolyModelingOperation.ExecuteInsetExtrudeBevel(sd, null, facesToInset,
							IwPolyFaceGroupingType.Sweep, IwMovementType.NormalOffset,
							1, solidThickness, 0.0, 0.0, 1.0, IwNormalComputationType.ConsistentAcrossSelectedSurface,
							IwMagnitudeType.AverageMagnitudeInAllAxes, sweepOptions,
							faceGroup, ref catchReal);
					sweepOptions.Dispose();
					faceGroup.Dispose();
					sd.DeleteLoggers();
				}
				s = 0; f = 0;
				// A second sew with different flags follows the extrusion; the edges bordered by a
				// single face are then collected.
				sd.Sew(sewTolerance, true, true, true, ref s, ref f, false, false, null, false);
				IwTArray<IwPolyEdge> allLaminaEdges = new IwTArray<IwPolyEdge>();
				sd.GetLaminaEdges(allLaminaEdges);
				// polyshell is changed when edges that bound the same space merge
				// into one common loop on the edge.
				IwPolyFace newPolyFace = null;
				// Builds a face from the collected lamina edges.
				sd.MakePolyFaceFromLaminaAndWireEdges(not_set, allLaminaEdges, ref newPolyFace);
			}
			else
			{
				// Base keeps the ordered ring as it is, with no bounding rectangle, extrusion or
				// mid-plane shift; the perimeter is tallied as in the quad path.
				IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
				double sewTolerance = sd.Tolerance;
				t1_mag = 0.0;
				for (int i = 0; i < invalidatedPoints.Size; i++)
				{
					IwPolyVertex result = null;
					if (i < invalidatedPoints.Size - 1)
					{
						t1_mag += invalidatedPoints[i].DistanceBetween(invalidatedPoints[i + 1]);
					}
					else if (isClosedLoop)
					{
						t1_mag += invalidatedPoints[i].DistanceBetween(invalidatedPoints[0]);
					}
					sd.MakeStandalonePolyVertex(invalidatedPoints[i], sewTolerance, ref result);
					vertices.Add(result);
				}
				t2_mag = t1_mag / invalidatedPoints.Size;
				int s = 0, f = 0;
				// Only one ring is created
				IwPolyShell not_set3 = null;
				IwTArray<IwPolyEdge> allRings = new IwTArray<IwPolyEdge>();
				IwPolyFace newPolyFace2 = null;
				if ((conversionType == ClosedLoopSetting.Base) || ((conversionType == ClosedLoopSetting.CappedSolid) && isClosedLoop))
				{
					sd.CreateNGonFromVertices(not_set3, vertices, ref allRings);
					// The first ring edge that has a face supplies the new face.
					foreach (IwPolyEdge swEdge in allRings)
					{
						newPolyFace2 = swEdge.PolyFace;
						if (newPolyFace2 != null)
						{
							break;
						}
					}
					if (newPolyFace2 != null)
					{
						IwVector3d normalDir = newPolyFace2.GetNormal(true);
						// t3_calc is negated when its z component dominates, and the face is
						// reversed if its normal points along the result. For t3_calc (0,0,1), it
						// becomes (0,0,-1); a normal of (0,0,-1) then gives a dot product of 1, so
						// the face is reversed to (0,0,1).
						if ((Math.Abs(t3_calc.z) > Math.Abs(t3_calc.x)) &&
							(Math.Abs(t3_calc.z) > Math.Abs(t3_calc.y)))
						{
							t3_calc = -t3_calc;
						}
						if (normalDir.Dot(t3_calc) > 0.0)
						{
							newPolyFace2.ReverseOrientation();
						}
					}
					// Do the sew at the end instead of earlier to make sure topological normals 
					// match.  Bad normals cause failure in create loggers.
					sd.Sew(sewTolerance, true, false, false, ref s, ref f, false, false, null, false);
				}
			}
			// The active part context is bound to the part document before the SubD object is
			// created in the open context's graphic container.
			SubdivisionEditor.Addin.ContextDocMgr.ActivePartContext.BindContextToModelDoc(
				SwUtilities.GetPartModDoc() as PartDoc);

			// VPGASubDObject Constructor - copies IwPolyBrep
			VPGASubDObject subDObject = new VPGASubDObject(Global.OpenContext.GraphicObjContainer, sd, null, true, true);
			// Uses subdivision level 3. Base results display in DM_UDim and extruded ones in
			// DM_SubD, with vertices, edges and faces all shown.
			subDObject.SubdivisionLevel = 3;
			subDObject.HideEdges = false;
			if (conversionType == ClosedLoopSetting.Base)
			{
				subDObject.DisplayMode = DisplayMode.DM_UDim;
			}
			else
			{
				subDObject.DisplayMode = DisplayMode.DM_SubD;
			}
			subDObject.HideVertices = false;
			subDObject.HideFaces = false;
			bool dummy_not_used = false;
			// The initial state is saved for rebuild before the object goes to the editor; the out
			// flag is ignored.
			subDObject.SubDExec.SaveInitialStateForRebuild(out dummy_not_used);
			SubdivisionEditor.Addin.SubDEditor.EditSubDObject(subDObject, true);
			return true;
		}
	}
}
