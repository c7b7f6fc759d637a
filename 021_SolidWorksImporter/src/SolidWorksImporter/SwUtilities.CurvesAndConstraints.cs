using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Polygon;

using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using WPFTopLevel;
using System.Drawing;

namespace SolidWorksImporter
{
    public static partial class SwUtilities
    {
        public static void GetSelectedCurvesForConstraintGeometry(out bool success, out IwTArray<IwCurve> curves, out IwAxis2Placement plane)
        {
            curves = new IwTArray<IwCurve>();
            plane = new IwAxis2Placement();
            success = false;

            // The filter is cleared while the current selection is read. It is set again below
            // only when the user must pick.
            DocumentEventHandler.SelectionFilter = CmdSelectionFilter.None;

            // Get the model      
            ModelDoc2 modDoc = SubdivisionEditor.Addin.ActiveModDoc;
            // An open assembly takes priority over the active document, so picks are read from the
            // assembly's selection manager.
            ModelDoc2 asmModDoc = GetAssemModDoc();
            if (asmModDoc != null)
                modDoc = asmModDoc;

            if (modDoc != null)
            {
                // Access the selection manager 
                SelectionMgr swSelMgr = modDoc.SelectionManager as SelectionMgr;

                int nSelCount = swSelMgr.GetSelectedObjectCount2(-1);
                if (nSelCount > 0)
                {
                    for (int i = 0; i < nSelCount; i++)
                    {
                        int mark = i + 1;
                        // Selection marks are 1-based, and -1 accepts any selection mark.
                        object selObj = swSelMgr.GetSelectedObject6(mark, -1);
                        if (selObj != null)
                        {
                            swSelectType_e selType = (swSelectType_e)swSelMgr.GetSelectedObjectType3(mark, -1);

                            // get the sketches

                            object swSketch = null;
                            Edge swSketchEdge = null;

                            switch (selType)
                            {
                                case swSelectType_e.swSelSKETCHES:
                                    swSketch = selObj;
                                    break;

                                case swSelectType_e.swSelSKETCHSEGS:
                                case swSelectType_e.swSelEXTSKETCHSEGS:
                                    swSketch = (selObj as SketchSegment).GetSketch();
                                    break;

                                case swSelectType_e.swSelSKETCHPOINTS:
                                case swSelectType_e.swSelEXTSKETCHPOINTS:
                                    swSketch = (selObj as SketchPoint).GetSketch();
                                    break;

                                case swSelectType_e.swSelEDGES:
                                    swSketchEdge = selObj as Edge;
                                    break;
                            }

                            if (swSketch != null || swSketchEdge != null)
                            {

                                Feature swFeature = selObj as Feature;
                                // A segment or point selection is not itself a feature, so the
                                // feature is taken from the owning sketch. If that fails, the
                                // whole gather stops.
                                if (swFeature == null && swSketchEdge == null)
                                {
                                    swFeature = swSketch as Feature;
                                    if (swFeature == null)
                                        return;
                                }

                                // When a sketch is involved, every edge of every contour of that
                                // sketch is added, not only the picked segment. The placement is
                                // taken from that sketch.
                                if (swFeature != null) // sketch case where selObj is a sketch or the sketch associated with other selections (segments, point, etc)
                                {

                                    Sketch sketch = swFeature.GetSpecificFeature2();
                                    // Each sketch replaces the placement, so with several sketches
                                    // picked the last one wins.
                                    plane = CreatePlacementFromSWSketchTransform(sketch);

                                    
                                int sketchContourCount = sketch.GetSketchContourCount();
                                object[] skContours = (object[])sketch.GetSketchContours();
                                for (int j = 0; j < sketchContourCount; j++)
                                {
                                    SketchContour skContour = skContours[j] as SketchContour;

                                    int edgeCount = skContour.GetEdgesCount();
                                    object[] edges = (object[])skContour.GetEdges();

                                    for (int e = 0; e < edgeCount; e++)
                                    {
                                         IwCurve iwCurve = GetIwCurveFromSwCurve(edges[e] as Edge);
                                         curves.Add(iwCurve);

                                    }
                                }
                                
                                }
                                else if (swSketchEdge != null)
                                {
                                    IwCurve iwCurve = GetIwCurveFromSwCurve(swSketchEdge);
                                    curves.Add(iwCurve);
                                } else
                                {
                                    return;
                                }
                            }

                        }
                    }
                }
            }

        // When nothing is gathered, the user is prompted and the filter is set so that the next
        // pick is routed back for constraint curves.
        if (curves.Size == 0)
        {                        
        SubdivisionEditor.Addin.SketchPage.SubdCreationPropertyPage.SetMessage3("Please Pick a Curve/Sketch in the Feature Tree or in the Viewport.", 4,1, "Action Required");
        DocumentEventHandler.SelectionFilter = CmdSelectionFilter.CurvesForConstraint;
    }
       
        success = curves.Size > 0;
        }

    

    public static IwAxis2Placement CreatePlacementFromSWSketchTransform(Sketch sketch)
    {
        // The sketch's X and Y axes and its origin define the placement. Z and the scale factor
        // are read but not passed on.
        MathTransform sketchTransform = sketch.ModelToSketchTransform.Inverse() as MathTransform;

        object SketchX = null;
        object SketchY = null;
        object SketchZ = null;
        object SketchOrigin = null;
        double ScaleFactor = 0;

        sketchTransform.GetData2(ref SketchX , ref SketchY, ref SketchZ, ref SketchOrigin, ref ScaleFactor);

        MathVector x = SketchX as MathVector;
        MathVector y = SketchY as MathVector;
        MathVector z = SketchZ as MathVector;
        MathVector org = SketchOrigin as MathVector;

        object x_arr = x.ArrayData;
        double[] x_vec = (double[]) x_arr;

        object y_arr = y.ArrayData;
        double[] y_vec = (double[])y_arr;

        object z_arr = z.ArrayData;
        double[] z_vec = (double[]) z_arr;

        object org_arr = org.ArrayData;
        double[] org_vec = (double[]) org_arr;

        IwVector3d xVec = new IwVector3d(x_vec[0], x_vec[1], x_vec[2]);
        IwVector3d yVec = new IwVector3d(y_vec[0], y_vec[1], y_vec[2]);
        IwVector3d zVec = new IwVector3d(z_vec[0], z_vec[1], z_vec[2]);
        IwVector3d originVec = new IwVector3d(org_vec[0], org_vec[1], org_vec[2]);       

        // The placement is built from the origin plus the X and Y directions, and the library
        // derives the normal from these.
        IwAxis2Placement retPlacement = new IwAxis2Placement(originVec, xVec, yVec);

        return retPlacement;

      }

    public static IwCurve GetIwCurveFromSwCurve(Curve crv, double startT, double endT)
        {
            bool isCircle = crv.IsCircle();
            bool isEllips = crv.IsEllipse();
            bool isTrimmed = crv.IsTrimmedCurve();
            bool isBSpline = crv.IsBcurve();
            bool isLine = crv.IsLine();

            Curve bspCrv = crv.MakeBsplineCurve2(); // create an Iw Nurbs Chain

            IwBSplineCurve iwCurve = null;
            SplineParamData splineData = null;

            bool useParaSpace = true;

            //Note: SolidWorks created nurbs data is wrong [SW defect, case 02196510] so we get the spline parameters and then create our own
            splineData = bspCrv.GetBCurveParams5(false, true, true, useParaSpace); // displayPoints false, numSections = 1(only one), bIncludeFirst = true, useParaSpace = true 

            int numCPs = splineData.ControlPointsCount;
            int dim = splineData.Dimension;
            int order = splineData.Order;
            int periodic = splineData.Periodic; // 1 == periodic

            // Order counts coefficients, so a cubic with order 4 has degree 3.
            int Degree = order - 1;
            IwTArray<double> weights = new IwTArray<double>();

            object CPs;
            splineData.GetControlPoints(out CPs);
            double[] ctrlPts = (double[])CPs;// control point data is given x0, y0, etc, or x0, y0, z0 ,x1, y1, z1, etc. or x0, y0, z0, w0, x1, y1, z1, etc.
            IwTArray<IwVector3d> contPts = new IwTArray<IwVector3d>();
            for (int i = 0; i < numCPs; i++)
            {
                // The stride is the incoming dimension, 2, 3 or 4 doubles per point. The dim
                // reduction further down must come after this loop, or rational data would be read
                // at the wrong offsets.
                int index = i * dim;
                if (dim == 2) // dim 2 case, never seen, just making sure
                {
                    IwVector3d point = new IwVector3d(ctrlPts[index], ctrlPts[index + 1], 0);
                    contPts.Add(point);
                }
                else
                {
                    IwVector3d point = new IwVector3d(ctrlPts[index], ctrlPts[index + 1], ctrlPts[index + 2]); // for cases of dim = 3 or 4
                    if (dim == 4) // if rational
                    {
                        double weight = ctrlPts[index + 3];
                        weights.Add(weight);
                        // The point is stored premultiplied. Control point (1,2,0) with weight 0.5
                        // is added as (0.5,1,0), and the weight goes into its own array at the
                        // same index.
                        point *= weight; // the weighted control point associated with NURBS is point * weight
                    }
                    contPts.Add(point);
                }
            }
            contPts.SetSizeExact(numCPs);

            object TempKnots;
            splineData.GetKnotPoints(out TempKnots);
            double[] knots = (double[])TempKnots;
            int numKnotPts = splineData.KnotPointsCount;

            // create Iw knot multiplicity arrays
            int KnotNum = 0;// number of knots at that value
            // The first knot is always taken as new through KnotNum == 0, so this starting value
            // is never compared.
            double prevKnot = -1;
            int mPos = 0;
            IwTArray<double> K = new IwTArray<double>();
            IwTArray<int> M = new IwTArray<int>();
            for (int i = 0; i < numKnotPts; i++)
            {
                double temp = knots[i];
                if (KnotNum == 0)
                {
                    KnotNum ++;
                    K.Add(temp);
                    M.Add(KnotNum);
                }
                else
                {
                    // Knots are merged only on exact equality. For example, knots 0,0,0,1,2,2,2
                    // become K = [0,1,2] and M = [3,1,3].
                    if (prevKnot == temp)
                    {
                        KnotNum ++;
                        M[mPos]++;
                    }
                    else
                    {
                        KnotNum = 1;
                        K.Add(temp);
                        M.Add(KnotNum);
                        mPos ++;
                    }
                }
                prevKnot = temp;
            }
            // K and M hold one entry per distinct knot value, so both are cut to mPos + 1.
            K.SetSizeExact(mPos + 1);
            M.SetSizeExact(mPos + 1);

            // The weights now travel separately, so the point dimension passed on is 3 even for
            // rational curves.
            if (dim == 4) // IW spline needs dim of 3 for rational now
                dim = 3;

            IwBSplineCurve.CreateCanonical(dim, Degree, contPts, IwBSplineCurveForm.Unspecified, M, K, IwKnotType.Unspecified, weights, new IwExtent1d(), ref iwCurve); // creates an IW curve representation of the SW geometry

            IwExtent1d trimInterval = new IwExtent1d(endT, startT); // this iw curve and surface are made from sketches, so the IwCurve needs to be trimmed as some of it lies outside the entire sketch entity's shape, and this IwCurve was created from the whole sketch's spline representation

            return iwCurve;

        }

        public static IwCurve GetIwCurveFromSwCurve(IEdge edge)
        {       

            Curve crv = edge.GetCurve() as Curve;
         
            // curve types available from API
            bool isCircle = crv.IsCircle();
            bool isEllips = crv.IsEllipse();
            bool isTrimmed = crv.IsTrimmedCurve();
            bool isBSpline = crv.IsBcurve();
            Curve bspCrv = crv.MakeBsplineCurve2();  // then create an Iw Nurbs Chain
    
            IwBSplineCurve iwCurve = null;
            CurveParamData curveData = null;

            SplineParamData splineData = null;

            bool useParaSpace = true;

            //Note: SolidWorks created nurbs data is wrong [SW defect, case 02196510] so we get the spline parameters and then create our own
            curveData = edge.GetCurveParams3(); // check sense, UMin/Max Values
            // The spline is rebuilt from the raw B-spline parameters in parameter space, and the
            // edge's curve data supplies the sense and the start and end values.
            splineData = bspCrv.GetBCurveParams5(false, true, true, useParaSpace); // displayPoints false, numSections = 1(only one), bIncludeFirst = true, useParaSpace = true 
    
            // set start/end points for the created curve for later use in trimming and use in Surface creation
            double[] TempStart = (double[])curveData.StartPoint;
            double[] TempEnd = (double[])curveData.EndPoint;
            IwVector3d StartPoint = new IwVector3d(TempStart[0], TempStart[1], TempStart[2]);
            IwVector3d EndPoint = new IwVector3d(TempEnd[0], TempEnd[1], TempEnd[2]);


            // create iw points for the start/end points of the shape to create a trimming interval later
            Vertex V1 = edge.GetStartVertex();
            Vertex V2 = edge.GetEndVertex();

            double[] observer1 = null;
            double[] observer2 = null;
            IwVector3d Point1 = IwVector3d.Zero;
            IwVector3d Point2 = IwVector3d.Zero;

            bool UseTrimInterval = false;

            // Trimming needs both end vertices. An edge without them, such as a closed loop, keeps
            // the full converted curve.
            if (V1 != null && V2 != null) // if both have valid vertices
            {
                UseTrimInterval = true;
                observer1 = (double[])V1.GetPoint();
                observer2 = (double[])V2.GetPoint();
                Point1.Set(observer1[0],observer1[1],observer1[2]); // start point
                Point2.Set(observer2[0],observer2[1],observer2[2]); // end point
                
                bool sense = curveData.Sense; // the curve param sense (which way it goes after being created)
                // When the edge runs against its curve's parameter direction, the vertices are
                // swapped so Point1 maps to the lower curve parameter.
                if(!sense) // if sense is false the iw curve created will start at the end sw vertex and travel towards the start sw vertex
                {
                    IwVector3d temp = Point1;
                Point1 = Point2;
                Point2 = temp;        
                }
            }

            int numCPs = splineData.ControlPointsCount;
            int dim = splineData.Dimension;
            int order = splineData.Order;
            int periodic = splineData.Periodic; // 1 == periodic

            bool Sense = curveData.Sense;
            double max = curveData.UMaxValue;
            double min = curveData.UMinValue;

            // Order counts coefficients, so a cubic with order 4 has degree 3.
            int Degree = order - 1;
            IwTArray<double> weights = new IwTArray<double>();

            object CPs;
            splineData.GetControlPoints(out CPs);
            double[] ctrlPts = (double[])CPs;// control point data is given x0, y0, etc, or x0, y0, z0 ,x1, y1, z1, etc. or x0, y0, z0, w0, x1, y1, z1, etc.
            IwTArray<IwVector3d> contPts = new IwTArray<IwVector3d>();
            for (int i = 0; i < numCPs; i++)
            {
                // The stride is the incoming dimension, 2, 3 or 4 doubles per point. The dim
                // reduction further down must come after this loop, or rational data would be read
                // at the wrong offsets.
                int index = i * dim;
                if (dim == 2) // dim 2 case, never seen, just making sure
                {
                    IwVector3d point = new IwVector3d(ctrlPts[index], ctrlPts[index + 1], 0);
                    contPts.Add(point);
                }
                else
                {
                    IwVector3d point = new IwVector3d(ctrlPts[index], ctrlPts[index + 1], ctrlPts[index + 2]); // for cases of dim = 3 or 4
                    if (dim == 4) // if rational
                    {
                        double weight = ctrlPts[index + 3];
                        weights.Add(weight);
                        // The point is stored premultiplied. Control point (1,2,0) with weight 0.5
                        // is added as (0.5,1,0), and the weight goes into its own array at the
                        // same index.
                        point *= weight; // the weighted control point associated with NURBS is point * weight
                    }
                    contPts.Add(point);
                }
            }
            contPts.SetSizeExact(numCPs);

            object TempKnots;
            splineData.GetKnotPoints(out TempKnots);
            double[] knots = (double[])TempKnots;
            int numKnotPts = splineData.KnotPointsCount;

            // create Iw knot multiplicity arrays
            int KnotNum = 0;// number of knots at that value
            // The first knot is always taken as new through KnotNum == 0, so this starting value
            // is never compared.
            double prevKnot = -1;
            int mPos = 0;
            IwTArray<double> K = new IwTArray<double>();
            IwTArray<int> M = new IwTArray<int>();
            for (int i = 0; i < numKnotPts; i++)
            {
                double temp = knots[i];
                if (KnotNum == 0)
                {
                    KnotNum ++;
                    K.Add(temp);
                    M.Add(KnotNum);
                }
                else
                {
                    // Knots are merged only on exact equality. For example, knots 0,0,0,1,2,2,2
                    // become K = [0,1,2] and M = [3,1,3].
                    if (prevKnot == temp)
                    {
                        KnotNum ++;
                        M[mPos]++;
                    }
                    else
                    {
                        KnotNum = 1;
                        K.Add(temp);
                        M.Add(KnotNum);
                        mPos ++;
                    }
                }
                prevKnot = temp;
            }
            // K and M hold one entry per distinct knot value, so both are cut to mPos + 1.
            K.SetSizeExact(mPos + 1);
            M.SetSizeExact(mPos + 1);

            // The weights now travel separately, so the point dimension passed on is 3 even for
            // rational curves.
            if (dim == 4) // IW spline needs dim of 3 for rational now
                dim = 3;

            IwBSplineCurve.CreateCanonical(dim, Degree, contPts, IwBSplineCurveForm.Unspecified, M, K, IwKnotType.Unspecified, weights, new IwExtent1d(), ref iwCurve); // creates an IW curve representation of the SW geometry

            IwExtent1d trimInterval = new IwExtent1d(min, max); // this iw curve and surface are made from sketches, so the IwCurve needs to be trimmed as some of it lies outside the entire sketch entity's shape, and this IwCurve was created from the whole sketch's spline representation

            if (UseTrimInterval)
            {
                double startTrim = ((IwCurve)iwCurve).ClosestPoint(Point1);
                double endTrim = ((IwCurve)iwCurve).ClosestPoint(Point2);
                IwExtent1d interval = ((IwCurve)iwCurve).NaturalInterval;
                // The curve is trimmed only when at least one vertex projects inside the natural
                // interval. If both land on the ends, the curve already spans the edge and is left
                // as built.
                if (!interval.IsValueOnBoundary(startTrim) || !interval.IsValueOnBoundary(endTrim)) 
                {
                    // The interval is grown from both values, so it stays well formed whichever
                    // projection is larger.
                    IwExtent1d trimmingInterval = new IwExtent1d(startTrim);
                    trimmingInterval.AddValue(endTrim);
                    ((IwCurve)iwCurve).Trim(ref trimmingInterval);
                }
            }
            return iwCurve;
        }

         /// <summary>
        /// Find the extents of where the uv trim curves exist in uv space.
        /// </summary>
        /// <param name="brep">The brep to shrink the geometry of.</param>
        public static void ShrinkAndTrimReferenceBrep(IwBrep brep)
        {
            // It`s possible the input brep has topological information that will make shrinking difficult. Let`s get rid of it.
            brep.RemoveTopologicalEdgesAndVertices(false);

            IwTArray<IwFace> faces = brep.GetFaces();
            // Old trim curves are cleared before rebuilding, so each face gets exactly one fresh
            // set.
            IwTrimmingTools.ClearUVTrimCurves(brep);
            foreach (IwFace face in faces)
            {
                // The trim curves exist in uv space. Let`s 
                // trim them to exist in the domain of their curve.
                IwTrimmingTools.CreateUVTrimCurves(face);
            }

            foreach (IwFace face in faces)
            {
                // Now find the extents of where the trim curves lay in uv.
                IwExtent2d uvDomain = new IwExtent2d();
                // The domain is taken from the trim curves just created, so that loop must run
                // first.
                face.CalculateUVDomainFromTrimCurves(ref uvDomain);
                face.UVDomain = uvDomain;
            }

            // This operation will stretch all edge curves to completely cover the trim curve areas.
            brep.ShrinkGeometry();
            IwTrimmingTools.ClearUVTrimCurves(brep);

            foreach (IwFace face in brep.GetFaces())
            {
                IwTrimmingTools.CreateUVTrimCurves(face);
            }

            // IDs are generated last, after all topology and trim changes.
            brep.IDMappersGenerateUniqueIDs();
        }

                public static void UpdateBrepConstrainsFromPickedEntities()
        {

            ModelDoc2 partModDoc = GetPartModDoc();
            string strId = "Part;";

            ModelDoc2 asmModDoc = GetAssemModDoc();

            string assemCompId = null;
            if (asmModDoc != null)
            {
                assemCompId = "Assembly;";
            }

            IwTArray<string> persistentIds = new IwTArray<string>();

            ModelDoc2 modDoc = partModDoc;
            if (asmModDoc != null)
                modDoc = asmModDoc;

            // The path is read before the null check, so a missing document fails here.
            string path = modDoc.GetPathName();

            if (modDoc != null)
            {
                VPGASubDObject selectedSubdObject = Global.CurrentEditingObject as Teltazo.VPGATopLevelObjects.VPGASubDObject;

                SelectionMgr swSelMgr = modDoc.SelectionManager as SelectionMgr;
                int count = swSelMgr.GetSelectedObjectCount2(-1);
                if (count > 0)
                {
                   // The constraint creation type is read only while no command filter is active.
                   if (DocumentEventHandler.SelectionFilter == CmdSelectionFilter.None)
                   {
                       BrepConstraintAttribute.ConstraintCreationType type = ((AbstractExecutive)selectedSubdObject.SubDExec).ConstraintBrep; // get if we are currently creating constraints
                   }

                    for (int i = 0; i < count; i++)
                    {
                        ModelDoc2 modelDoc = modDoc;
                        int mark = i + 1;
                        object selObj = swSelMgr.GetSelectedObject6(mark, -1);
                        // The component is fetched with the same 1-based mark as the object. In a
                        // plain part document it is not used.
                        object objComp = swSelMgr.GetSelectedObjectsComponent4(mark, -1);

                        if (asmModDoc != null)
                        {
                            assemCompId = "Assembly;";
                            Component2 comp = objComp as Component2;
                            if (comp != null)
                            {
                                string compName = comp.Name2;
                                ModelDoc2 compDoc = comp.GetModelDoc2() as ModelDoc2;
                                string compPath = compDoc.GetPathName();
                                // A component whose document is the edited part itself is treated
                                // as the part, so its IDs take the plain "Part;" prefix instead of
                                // an assembly prefix.
                                if (compPath == partModDoc.GetPathName() || compDoc == partModDoc)
                                {
                                    modelDoc = compDoc;
                                    assemCompId = null;
                                }
                                else
                                {
                                    // The component's file name is appended to the current
                                    // assembly prefix, giving IDs shaped like
                                    // "Assembly;Name.sldprt;".
                                    assemCompId = assemCompId + Path.GetFileName(compPath) + ";";
                                }
                            }
                        }

                        if (selObj != null)
                        {

                            swSelectType_e selType = (swSelectType_e)swSelMgr.GetSelectedObjectType3(mark, -1);

                            if (selType == swSelectType_e.swSelDATUMPLANES)
                            {
                                Feature feature = selObj as Feature;
                                if (feature != null)
                                {
                                    IRefPlane refSurface = feature.GetSpecificFeature2();
                                    string idComp = strId;
                                    if (assemCompId != null) // if it is a part in an assembly, much have the component name appended to
                                    {
                                        idComp = assemCompId;
                                    }
                                    // Datum plane IDs are marked "DatumPlane;" and carry the part
                                    // or assembly-component prefix, so planes from different
                                    // components are kept apart.
                                    string persistentID = CreateIDFromPlane(modelDoc, refSurface, "DatumPlane;" + idComp);
                                    persistentIds.Add(persistentID);
                                }
                            }
                            else if (selType == swSelectType_e.swSelSKETCHES)
                            {
                                // Sketch IDs come from the document's persistent reference bytes
                                // and carry only the "Sketch;" mark, without a component prefix.
                                byte[] inBytes = (byte[])modelDoc.Extension.GetPersistReference3(selObj);
                                string idComp = "Sketch;" + GetStringFromID(inBytes); // mark sketch type
                                persistentIds.Add(idComp);
                            }
                            else if (selType == swSelectType_e.swSelFACES)
                            {
                                IFace2 selectedFace = selObj as IFace2;
                                int id = selectedFace.GetFaceId();
                                string idComp = strId;
                                if (assemCompId != null) // if it is a part in an assembly, much have the component name appended to
                                {
                                    idComp = assemCompId;
                                }
                                // Face IDs are marked "Surface;" plus the part or component
                                // prefix.
                                string persistentID = GetIDStringForFace(modelDoc, selectedFace, "Surface;" + idComp);//mark face type
                                persistentIds.Add(persistentID);
                            }
                        }
                    }

                }

            }
            // This runs even with nothing picked. An empty ID list then removes every single-user
            // constraint.
            UpdateBrepConstraintsFromIDs(persistentIds);
        }

        public static void UpdateBrepConstraintsFromIDs(IwTArray<string> persistentIds)
        {
            VPGASubDObject subdObject = Global.CurrentEditingObject as Teltazo.VPGATopLevelObjects.VPGASubDObject;
            IwTArray<string> toRemoveIds = new IwTArray<string>();
            foreach (BrepConstraintAttribute att in ((AbstractExecutive)subdObject.SubDExec).GetAllBrepConstraints())
            {
                // Only constraints with exactly one user are candidates. Those not present in the
                // newly picked IDs are collected here and removed afterwards, so the collection
                // being iterated is not changed.
                if (att.GetNumberUsers() == 1)
                {
                    bool match = false;
                    string id = att.TagString;
                    foreach (string pID in persistentIds)
                    {
                        if (pID == id)
                        {
                            match = true;
                        }
                    }
                    if (!match)
                    {
                        toRemoveIds.Add(id);
                    }
                }
            }
            foreach (string id in toRemoveIds)
            {
                RemoveConstraintSurfaceUsingSWString(id);
            }
            // The list is fetched again after removal, so the tag set only holds constraints that
            // still exist.
            IwTArray<BrepConstraintAttribute> brepAttars =  ((AbstractExecutive)subdObject.SubDExec).GetAllBrepConstraints();
            HashSet<string> tagSet = new HashSet<string>();
            foreach (BrepConstraintAttribute attrib in brepAttars)
            {
                if (attrib.GetNumberUsers() == 1 && attrib.TagString != null)
                {//if we don't already have this ID
                    if (!tagSet.Contains(attrib.TagString))
                    {
                        tagSet.Add(attrib.TagString);
                    }
                }
            }
            for (int i = 0; i < persistentIds.Size; i++)
            {
                string id = persistentIds[i];
                // An ID already present as a single-user constraint is skipped, so picking the
                // same entity twice adds one attribute.
                if (!tagSet.Contains(id))
                {
                    BrepConstraintAttribute brepAttrib = new BrepConstraintAttribute(ConstraintType.Brep, OneOffConstraintType.Surface); // default attribute
                    brepAttrib.TagString = id;
                    ((AbstractExecutive)subdObject.SubDExec).AddConstraint(brepAttrib); // attriubute has to be added 
                }
            }

            // The tweaker is dropped after the constraint set changes, so it is not used with the
            // old set of constraints.
            if (subdObject.SubDExec.BrepConstraintTweaker != null)
            {
                subdObject.SubDExec.BrepConstraintTweaker.Dispose();
                subdObject.SubDExec.BrepConstraintTweaker = null;
            }
        }
        
    }
}
