/*
 * Turns a Teltazo brep into SolidWorks bodies inside an open part document. LoadBreps first stores
 * the application and document in static properties, which most other members read. For each face
 * it converts the B-spline surface (ConvertIwSurfaceToSwSurface), adds UV or 3D trim loops
 * (AddUVTrimCurves / Add3DTrimCurves), builds a trimmed sheet and collects its sheet bodies. It
 * then knits the sheets with the modeler and turns each resulting body into a named feature. The
 * face work runs in parallel chunks, with a sequential pass if the parallel pass throws. Helpers
 * also build 3D sketch splines, a brep body from topology arrays, and a macro feature.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace Teltazo.VPGATopLevelObjects.ObjectLevel
{
    /// <summary>
    /// Almost all members are static and share SWApp and ModDoc. The two instance methods,
    /// InitialConversionMacroFeature and AddMacroFeature, also read the static ModDoc, so
    /// LoadBreps, or the property setters, must run before any member that touches the document or
    /// modeler.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class SolidworksBrepConverter
    {
        /// <summary>
        /// Reads the face's surface, takes the UV value that the periodic UV domain's Evaluate
        /// gives for 0.5, 0.5, and evaluates the surface there. The face's trim loops are not
        /// consulted, so the point lies on the untrimmed surface and depends on its
        /// parameterization. It may fall outside the visible face.
        /// </summary>
        public static IwVector3d FindCenterOfIWFace(IwFace face)
        {
            IwSurface myIWSurface = face.Surface;
            IwVector3d StartPoint = new IwVector3d();
            myIWSurface.EvaluatePoint(myIWSurface.PeriodicUVDomain.Evaluate(0.5, 0.5), out StartPoint);
            return StartPoint;
        }

        /// <summary>
        /// Averages the parameter bounds from Parameterization2. For example, U in [0, 2] and V in
        /// [1, 3] give (1, 2). It then evaluates the surface there with zero derivatives in U and V
        /// and keeps the first three values as x, y, z. Like the Iw version, it ignores trim
        /// boundaries.
        /// </summary>
        public static IwVector3d FindCenterofSWFace(Face2 face)
        {
            Surface ourSurface = (Surface)face.GetSurface();
            SurfaceParameterizationData SurfParamData = ourSurface.Parameterization2();
            double u = (SurfParamData.UMax + SurfParamData.UMin) / 2.0;
            double v = (SurfParamData.VMax + SurfParamData.VMin) / 2.0;
            double[] pt = (double[])ourSurface.Evaluate(u, v, 0, 0);
            return new IwVector3d(pt[0], pt[1], pt[2]);
        }

        /// <summary>
        /// Set by every LoadBreps call and shared by all members. ConvertIwSurfaceToSwSurface (when
        /// no body is given), ConvertIwCurveToSwCurve and CreateBodyFromIwBrep fetch the modeler
        /// from it, and LoadBreps uses it for warning messages.
        /// </summary>
        public static ISldWorks SWApp { get; set; }
        /// <summary>
        /// Set by every LoadBreps call. A later call replaces the document seen by the sketch,
        /// naming, body-building and macro-feature members. GetNextAvailableDisplayName falls back
        /// to the bare name when this is null.
        /// </summary>
        public static ModelDoc2 ModDoc { get; set; }

        /// <summary>
        /// Returns false only when the brep is null or the document is not a PartDoc. After that it
        /// returns true even if surfaces, trimming or knitting fail; those cases raise IwAssert
        /// failures or SolidWorks warning messages instead. An empty displayName is replaced by
        /// "CyborgBody" when features are named. optProgressDisplay may be null, and then no
        /// progress is reported.
        /// </summary>
        public static bool LoadBreps(IwBrep convertedBrep, ISldWorks swApp, ModelDoc2 modDoc, string displayName, bool centerAfterLoad, BackgroundWorker optProgressDisplay)
        {
            SWApp = swApp;
            SWApp.Visible = true;
            ModDoc = modDoc;
            convertedBrep?.IsManifoldSolid();

            // A null brep is reported through IwAssert before anything is built. Only SWApp and
            // ModDoc have been updated at this point.
            if (convertedBrep == null)
            {
                IwAssert.Fails();
                return false;
            }
            // Each face is trimmed with UV loops first. The parallel pass switches to 3D loops
            // only when CreateTrimmedSurface fails for that face.
            bool use3DTrimCurves = false;
            // Fetched once here and used later for knitting the collected sheets.
            Modeler Modeler = (Modeler)SWApp.GetModeler();

            if (convertedBrep == null)
                return false;

            // The size limit is twice the diagonal of the brep's bounding box. For a 3 x 4 x 0 box
            // the diagonal is 5 and the limit is 10. The parallel pass rejects any sheet whose own
            // box diagonal exceeds this limit.
            IwExtent3d convertedExtent = new IwExtent3d();
            convertedBrep.CalculateBoundingBox(ref convertedExtent);
            IwTArray<IwEdge> edges;
            IwVector3d diagVector = convertedExtent.DiagonalVector;
            double sizeOfConverted = diagVector.Length() * 2.0;

            // The faces array is the work list for both the parallel and the sequential pass. Its
            // Size decides how many faces are converted.
            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            convertedBrep.GetFaces(faces);
            edges = new IwTArray<IwEdge>();
            convertedBrep.GetLaminaEdges(edges);

            // Used only as the denominator of the progress percentage.
            int totalFaces = GetTotalFaceCount(convertedBrep);
            int faceCounter = 0;
            // convertedBodies receives the knitted results that become features. tempBodies keeps
            // every per-face body alive until knitting is finished, and all of them are released
            // afterwards.
            IwTArray<Body2> convertedBodies = new IwTArray<Body2>();
            IwTArray<Body2> tempBodies = new IwTArray<Body2>();
            // CreateNewBody and CreateFeatureFromBody3 belong to the PartDoc interface, so
            // assemblies and drawings are rejected here with false.
            PartDoc part = ModDoc as PartDoc;
            if (part == null)
            {
                IwAssert.Fails();
                return false;
            }
            // Sheet bodies from all faces end up here in completion order, not face order. Worker
            // threads add to it only under a lock on the list itself.
            List<Body2> surfs = new List<Body2>();

            try
            {
                // Splits the face indices into ranges of size faceCount / ProcessorCount, with a
                // floor of 1. For example, 10 faces on 4 processors give a chunk size of 2 and
                // five ranges: [0,2), [2,4), [4,6), [6,8), [8,10). With zero faces
                // Partitioner.Create rejects the empty range and throws, so control moves to the
                // sequential catch block, which then has nothing to convert.
                int arraySize = faces.Size;
                int maxThreads = Environment.ProcessorCount;

                // Create ranges from 0 to arraySize - 1
                var ranges = Partitioner.Create(0, arraySize, Math.Max(1, arraySize / maxThreads)); // Ensure chunkSize is at least 1
                // Each range is processed by one task, and its end index is exclusive. Every face
                // has its own try with an empty catch, so an exception on one face skips only that
                // face and does not reach the outer catch.
                Parallel.ForEach(ranges,
                                (range, loopState) =>
                                {
                                    int start = range.Item1;
                                    int end = range.Item2;
                                    for (int j = start; j < end; j++)
                                    {
                                        try
                                        {
                                            IwFace iwFace = faces[j];
                                            // Each face gets its own new body. The converted
                                            // surface and the trimmed sheet are created on this
                                            // body, and the sheets are read back from it.
                                            Body2 convertedBody = part.CreateNewBody() as Body2;
                                            IwBSplineSurface surface = new IwBSplineSurface(iwFace.Surface as IwBSplineSurface);
                                            Face2 swFace = null;
                                            Surface swSurface = null;
                                            bool retIsPlane = false;
                                            if (swFace != null)
                                            {
                                                swSurface = (Surface)((Surface)swFace.GetSurface()).Copy();
                                            }
                                            else
                                            {
                                                swSurface = ConvertIwSurfaceToSwSurface(surface, out retIsPlane, convertedBody);
                                            }
                                            // When conversion returns null, the face adds no
                                            // sheets. It still counts toward progress.
                                            if (swSurface != null)
                                            {
                                                // Trim loops must be attached to the surface before
                                                // the body's CreateTrimmedSurface call reads them.
                                                if (!use3DTrimCurves)
                                                    AddUVTrimCurves(iwFace, swSurface);
                                                else
                                                    Add3DTrimCurves(iwFace, swSurface);
                                                // On failure the body is released and rebuilt with
                                                // 3D trim loops instead of UV loops. Sheets from the
                                                // retried body are then collected and counted below.
                                                if (!convertedBody.CreateTrimmedSurface())
                                                {
                                                    // The failed body is released before a new one is
                                                    // created, so only the retried body is added to
                                                    // tempBodies.
                                                    IwAssert.Fails("Failed to create trimmed surface");
                                                    //Retry                                                                   
                                                    Marshal.FinalReleaseComObject(convertedBody);
                                                    convertedBody = part.CreateNewBody() as Body2;
                                                    surface = new IwBSplineSurface(iwFace.Surface as IwBSplineSurface);
                                                    swSurface = ConvertIwSurfaceToSwSurface(surface, out retIsPlane, convertedBody);

                                                    Add3DTrimCurves(iwFace, swSurface);
                                                    convertedBody.CreateTrimmedSurface();
                                                }
                                                {
                                                    // Sheet indices are probed from 0 upward until
                                                    // GetSheetBody returns null. The 1,000,000 bound
                                                    // only caps the loop.
                                                    for (int i = 0; i < 1000000; i++)
                                                    {
                                                        Body2 surf = (Body2)convertedBody.GetSheetBody(i);
                                                        if (surf == null)
                                                        {
                                                            break;
                                                        }
                                                        // GetBodyBox returns six values: the minimum x, y, z
                                                        // followed by the maximum x, y, z. They are put into
                                                        // an extent so its diagonal can be compared with the
                                                        // size limit.
                                                        double[] abBodyBox = (double[])surf.GetBodyBox();
                                                        IwVector3d bodyBoxMin = new IwVector3d(abBodyBox[0], abBodyBox[1], abBodyBox[2]);
                                                        IwVector3d bodyBoxMax = new IwVector3d(abBodyBox[3], abBodyBox[4], abBodyBox[5]);
                                                        IwExtent3d BaseExtent = new IwExtent3d();
                                                        BaseExtent.Init();
                                                        BaseExtent.AddPoint3d(bodyBoxMin);
                                                        BaseExtent.AddPoint3d(bodyBoxMax);
                                                        IwVector3d diagVector = BaseExtent.DiagonalVector;
                                                        if (diagVector.Length() > (sizeOfConverted))
                                                        {
                                                            IwAssert.Fails();
                                                        }
                                                        else
                                                        {
                                                            lock (surfs)
                                                                surfs.Add(surf);
                                                        }
                                                    }
                                                    // The per-face body is kept, not released, until
                                                    // after knitting. The release loop near the end of
                                                    // this method frees it.
                                                    lock (tempBodies)
                                                        tempBodies.Add(convertedBody);
                                                    // The SolidWorks surface is released once the
                                                    // trimmed sheets have been read from the body.
                                                    Marshal.FinalReleaseComObject(swSurface);
                                                }
                                            }
                                            else
                                            {
                                                IwAssert.Fails("Failed to create b-spline surface");
                                            }
                                            // The faces array also serves as the lock for
                                            // faceCounter. The counter is tested before it is
                                            // incremented, so reports come at counts 0, 10, 20 and
                                            // so on. For example, at count 20 of 80 faces the
                                            // report is (int)(20.0 / 80 * 100) = 25.
                                            lock (faces)
                                            {
                                                if (faceCounter % 10 == 0)
                                                {
                                                    if (optProgressDisplay != null)
                                                        optProgressDisplay.ReportProgress((int)((double)faceCounter / totalFaces * 100));
                                                }
                                                faceCounter++;
                                            }
                                        }
                                        catch { } //caused crashes
                                    }
                                });
            }
            catch
            {
                // Sheets already collected by the parallel pass are released and dropped, and the
                // counter restarts, because every face is converted again. tempBodies is not
                // cleared, so bodies added by the parallel pass are still released at the end.
                foreach (Body2 staleSurf in surfs)
                {
                    Marshal.FinalReleaseComObject(staleSurf);
                }
                surfs.Clear();
                faceCounter = 0;
                //sw not thread safe
                int arraySize = faces.Size;
                int start = 0;
                int end = arraySize;
                // Unlike the parallel pass, this pass has no 3D-trim retry, no oversized-sheet
                // check and no progress reports. It also uses the face's surface object directly
                // instead of a new IwBSplineSurface built from it.
                for (int j = start; j < end; j++)
                {
                    IwFace iwFace = faces[j];
                    Body2 convertedBody = part.CreateNewBody() as Body2;
                    IwBSplineSurface surface = iwFace.Surface as IwBSplineSurface;
                    Face2 swFace = null;
                    Surface swSurface = null;
                    bool retIsPlane = false;
                    if (swFace != null)
                    {
                        swSurface = (Surface)((Surface)swFace.GetSurface()).Copy();
                    }
                    else
                    {
                        swSurface = ConvertIwSurfaceToSwSurface(surface, out retIsPlane, convertedBody);
                    }
                    if (swSurface != null)
                    {
                        if (!use3DTrimCurves)
                            AddUVTrimCurves(iwFace, swSurface);
                        else
                            Add3DTrimCurves(iwFace, swSurface);
                        // A failed trim is only asserted here. Any sheets the body still yields
                        // are collected as usual.
                        if (!convertedBody.CreateTrimmedSurface())
                        {
                            IwAssert.Fails("Failed to create trimmed surface");
                        }

                        for (int i = 0; i < 1000000; i++)
                        {
                            Body2 surf = (Body2)convertedBody.GetSheetBody(i);
                            if (surf == null)
                            {
                                break;
                            }
                            lock (surfs)
                                surfs.Add(surf);
                        }
                        lock (tempBodies)
                            tempBodies.Add(convertedBody);
                        Marshal.FinalReleaseComObject(swSurface);
                    }
                    else
                    {
                        IwAssert.Fails("Failed to create b-spline surface");
                    }
                    lock (faces)
                    {
                        faceCounter++;
                    }
                }
            }

            try
            {
                // The knit gap is 1e-5 times the brep's bounding-box diagonal. For a diagonal of 2
                // the gap is 0.00002. It scales with model size.
                double defaultGap = Modeler.GetInitKnitGapWidth();
                IwExtent3d modelBoundingBox = new IwExtent3d();
                convertedBrep.CalculateBoundingBox(ref modelBoundingBox);

                diagVector = modelBoundingBox.DiagonalVector;

                double knitGapWidth = diagVector.Length() * 0.00001;
                double origGapWidth = knitGapWidth;
                bool isDone = false;
                int tryNumber = 0;
                while(!isDone)
                {
                    tryNumber++;
                    if(tryNumber > 5)
                    {
                        break;
                    }
                    if(tryNumber == 4)
                    {
                        knitGapWidth = origGapWidth;
                    }
                    defaultGap = Modeler.GetInitKnitGapWidth();
                    int errorCode = 0;
                    // All collected sheets are knitted in one call. errorCode is written back
                    // through the ref argument, and 0 means success.
                    object[] bodies = (object[])Modeler.CreateBodiesFromSheets2(surfs.ToArray(), 2, knitGapWidth, ref errorCode);
                    // When a multi-sheet knit fails, each sheet is knitted alone. Only the first
                    // body from each successful single-sheet call is kept, and sheets whose call
                    // fails are dropped.
                    if (errorCode != 0 && surfs.Count > 1)
                    {
                        //sewing failed: sew each sheet on its own
                        for (int i = 0; i < surfs.Count; i++)
                        {
                            Body2 face = surfs[i];
                            List<Body2> listFaces = new List<Body2>();
                            listFaces.Add(face);
                            bodies = (object[])Modeler.CreateBodiesFromSheets2(listFaces.ToArray(), 2, knitGapWidth, ref errorCode);
                            if (errorCode == 0)
                            {
                                if (bodies != null)
                                {
                                    convertedBodies.Add(bodies[0] as Body2);
                                }
                            }
                        }
                    }
                    else if (errorCode == 0)
                    {
                        for (int i = 0; i < bodies.Length; i++)
                        {
                            convertedBodies.Add(bodies[i] as Body2);
                        }
                    }
                    else
                    {
                        IwAssert.Fails("Failed in sewing");
                    }
                    for (int i = 0; i < convertedBodies.Size; i++)
                    {
                        convertedBodies[i].GetType();
                    }
                    break;
                }
            }
            catch(Exception err)
            {
                SWApp.SendMsgToUser2("Failed to Convert \"Exception in CreateBodiesFromSheets2 " + err.Message, (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
            }
            try
            {
                // Releases every per-face body from both passes, now that the knitted bodies no
                // longer need them.
                foreach (Body2 tbod in tempBodies)
                {
                    Marshal.FinalReleaseComObject(tbod);
                }
            }
            catch(Exception err2)
            {
                SWApp.SendMsgToUser2("Failed to Convert \"Exception in FinalReleaseComObject" + err2.Message, (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
            }

            // Each knitted body becomes a feature with the check option. Bodies for which
            // SolidWorks returns no feature are skipped silently.
            foreach (Body2 pb in convertedBodies)
            {
                Body2 objectToFeature = pb;
                Feature convertedFeature = (Feature)(ModDoc as PartDoc).CreateFeatureFromBody3(objectToFeature, false, (int)swCreateFeatureBodyOpts_e.swCreateFeatureBodyCheck);
                if (convertedFeature != null)
                {
                    if (displayName == "")
                        displayName = "CyborgBody";
                    // Names get a numeric suffix, so a first body named "CyborgBody" in an empty
                    // part becomes "CyborgBody1" and the next becomes "CyborgBody2". The zero
                    // value of swNameType_e is passed as the name type.
                    string convertedName = GetNextAvailableDisplayName(default(swNameType_e), displayName);
                    convertedFeature.Name = convertedName;
                }
            }
            return true;
        }

        /// <summary>
        /// Packs an Iw B-spline surface into the header, knot and control-point arrays that
        /// CreateBsplineSurface takes. It builds the surface on the given body when one is passed,
        /// otherwise on the modeler from SWApp, and returns null if neither is available. isPlane
        /// is set to false and left unchanged.
        /// </summary>
        private static Surface ConvertIwSurfaceToSwSurface(IwBSplineSurface surface, out bool isPlane, Body2 body = null)
        {
            isPlane = false;
            // The periodic flags are kept as 0 or 1 integers because they are subtracted from the
            // control-point counts and packed into the header.
            int uIsPeriodic = (surface.IsPeriodic(surface.NaturalUVDomain, IwSrfParamType.IW_SPT_U)) ? 1 : 0;
            int vIsPeriodic = (surface.IsPeriodic(surface.NaturalUVDomain, IwSrfParamType.IW_SPT_V)) ? 1 : 0;

            int numUKnots = surface.GetNumberNaturalKnots(IwSrfParamType.IW_SPT_U);
            double[] uKnots = new double[numUKnots];
            surface.GetKnotsExpert(IwSrfParamType.IW_SPT_U, 0, numUKnots - 1, uKnots);

            int numVKnots = surface.GetNumberNaturalKnots(IwSrfParamType.IW_SPT_V);
            double[] vKnots = new double[numVKnots];
            surface.GetKnotsExpert(IwSrfParamType.IW_SPT_V, 0, numVKnots - 1, vKnots);

            int numUCPs = surface.GetNumberControlPoints(IwSrfParamType.IW_SPT_U);
            int numVCPs = surface.GetNumberControlPoints(IwSrfParamType.IW_SPT_V);

            // Rebuilds the periodic knot list. It keeps the first knot, then appends every knot
            // that differs from that first knot; prevknot is not updated. Finally it drops the
            // last entry. Tracing [0,0,1,2,3,3]: the two leading 0s are skipped, giving
            // [0,1,2,3,3], then [0,1,2,3].
            if (uIsPeriodic == 1)
            {
                double prevknot = uKnots[0];

                IwTArray<double> temp = new IwTArray<double>();
                temp.Add(prevknot);
                for (int i = 0; i < uKnots.Length; ++i)
                {
                    if (uKnots[i] != prevknot)
                    {
                        temp.Add(uKnots[i]);
                    }
                }
                temp.RemoveLast();
                temp.SetSizeExact(temp.Size);
                uKnots = temp.DataArray;
            }
            // Same reduction as for U, applied to the V knots.
            if (vIsPeriodic == 1)
            {
                double prevknot = vKnots[0];

                IwTArray<double> temp = new IwTArray<double>();
                temp.Add(prevknot);
                for (int i = 0; i < vKnots.Length; ++i)
                {
                    if (vKnots[i] != prevknot)
                    {
                        temp.Add(vKnots[i]);
                    }
                }
                temp.RemoveLast();
                temp.SetSizeExact(temp.Size);
                vKnots = temp.DataArray;
            }
            var controlPoints = surface.NurbPointer.ControlPoints;
            double[,] weights = null;
            var isRational = surface.IsRational();
            int numberOfValues = 3;

            // Rational surfaces carry a fourth value per point, the weight, so the flat array
            // grows from 3 to 4 values per control point.
            if (isRational)
            {
                weights = surface.NurbPointer.Weights;
                numberOfValues = 4;
            }
            // The array size is (V points minus the V periodic flag) × (U points minus the U
            // periodic flag) × values per point. For example, 5 U points with U periodic, 4 V
            // points and a rational surface give 4 × 4 × 4 = 64 doubles. For a periodic direction
            // the last row or column of points is left out.
            var cps = new double[(numVCPs - vIsPeriodic) * (numUCPs - uIsPeriodic) * numberOfValues];
            int controlPointIndex = 0;
            // V is the outer loop and U the inner one, so U varies fastest. controlPoints and
            // weights are indexed [U, V].
            for (int i = 0; i < (numVCPs - vIsPeriodic); i++)
            {
                for (int j = 0; j < (numUCPs - uIsPeriodic); j++)
                {
                    if (weights != null)
                    {
                        // Each stored coordinate is divided by its weight, and the weight follows
                        // as the fourth value. For example, a stored point (2, 4, 6) with weight 2
                        // is written as 1, 2, 3, 2.
                        cps[controlPointIndex++] = controlPoints[j, i].x / weights[j, i];
                        cps[controlPointIndex++] = controlPoints[j, i].y / weights[j, i];
                        cps[controlPointIndex++] = controlPoints[j, i].z / weights[j, i];
                        cps[controlPointIndex++] = weights[j, i];
                    }
                    else
                    {
                        cps[controlPointIndex++] = controlPoints[j, i].x;
                        cps[controlPointIndex++] = controlPoints[j, i].y;
                        cps[controlPointIndex++] = controlPoints[j, i].z;
                    }
                }
            }
            // The header takes the order, which is the degree plus one. A cubic in U therefore
            // gives 4.
            int uDegree = surface.GetDegree(IwSrfParamType.IW_SPT_U) + 1;
            int vDegree = surface.GetDegree(IwSrfParamType.IW_SPT_V) + 1;
            // The eight header integers are U order, V order, V point count, U point count, U
            // periodic, V periodic, values per point and 0. DoubleIntConv.Pack packs them in pairs
            // into the four doubles of s.
            int[] dataP = new int[]
            {
                uDegree, vDegree, (numVCPs - vIsPeriodic), (numUCPs - uIsPeriodic), uIsPeriodic, vIsPeriodic, numberOfValues, 0
            };
            double[] s = new double[4];
            DoubleIntConv.Pack(dataP[0], dataP[1], out s[0]);
            DoubleIntConv.Pack(dataP[2], dataP[3], out s[1]);
            DoubleIntConv.Pack(dataP[4], dataP[5], out s[2]);
            DoubleIntConv.Pack(dataP[6], dataP[7], out s[3]);
            // A body, when supplied, takes precedence over the modeler. LoadBreps always passes
            // one; CreateBodyFromIwBrep does not, so there SWApp must already be set.
            if (body != null)
            {
                return body.CreateBsplineSurface(s, uKnots, vKnots, cps) as Surface;
            }
            Modeler Modeler = (Modeler)SWApp.GetModeler();
            if (Modeler != null)
            {
                return Modeler.CreateBsplineSurface(s, uKnots, vKnots, cps) as Surface;
            }
            return null;
        }

        /// <summary>
        /// With an existing sketch, opens it for editing with auto-solve off and replaces segment i
        /// with a spline built from curves[i], for each i below both counts. Replaced curves and
        /// segments are set to null. Segments left over are deleted together with their children,
        /// then the edit is closed and the sketch returned. For example, 5 segments and 3 curves
        /// give 3 replacements and 2 deletions; with 3 segments, curves 3 and up stay non-null.
        /// Without a sketch it calls Insert3DSketch(false) and returns null.
        /// </summary>
        public static Sketch CreateSketchSplines(Feature ourFeature, Feature existingSketch, IwTArray<IwCurve> curves)
        {
            ModelDoc2 swDoc = ModDoc;

            SketchManager sketchMgr = swDoc.SketchManager;
            // New entities go straight into the sketch database without being displayed as they
            // are added.
            sketchMgr.DisplayWhenAdded = false;
            sketchMgr.AddToDB = true;
            if (existingSketch != null)
            {
                swDoc.ClearSelection2(true);
                existingSketch.Select(true);
                swDoc.EditSketch();
                swDoc.EditSketchOrSingleSketchFeature();
                // The sketch manager is read again after entering edit mode, and auto-solve is
                // turned off for the bulk replacement.
                sketchMgr = swDoc.SketchManager;
                sketchMgr.AutoSolve = false;
                Sketch ourSketch = (Sketch)existingSketch.GetSpecificFeature2();
                object[] sketchSegments = (object[])ourSketch.GetSketchSegments();
                if (sketchSegments != null)
                {
                    swDoc.ClearSelection2(true);
                    for (int i = 0; i < sketchSegments.Length; i++)
                    {
                        SketchSegment skseg = sketchSegments[i] as SketchSegment;
                        if (i < curves.Size)
                        {
                            // The selection is cleared before each spline is created, so that only
                            // the old segment and the new spline are selected when SketchReplace
                            // runs.
                            swDoc.ClearSelection2(true);
                            SketchSegment newSpline = CreateSketchSpline(sketchMgr, curves[i]);
                            if (newSpline != null)
                            {
                                curves[i] = null;
                                swDoc.ClearSelection2(true);
                                skseg.Select(true);
                                newSpline.Select(true);
                                sketchMgr.SketchReplace(true);
                                sketchSegments[i] = null;
                            }
                        }
                    }
                    swDoc.ClearSelection2(true);
                    // Only segments that were not replaced are still non-null, so only those are
                    // selected for deletion.
                    for (int i = 0; i < sketchSegments.Length; i++)
                    {
                        SketchSegment skseg = sketchSegments[i] as SketchSegment;
                        if (skseg != null)
                            skseg.Select(true);
                    }
                    swDoc.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children);
                }
                // Ends the sketch edit opened above and deselects the sketch before it is
                // returned.
                sketchMgr.Insert3DSketch(true);
                existingSketch.DeSelect();
                swDoc.ClearSelection2(true);
                return ourSketch;
            }
            else
            {
                sketchMgr.Insert3DSketch(false);
            }
            return null;
        }
        /// <summary>
        /// Builds the double array for CreateSplineByEqnParams. Its layout is a header of 3, an
        /// adjusted knot count, the point count and a periodic flag, followed by the knots and then
        /// x, y, z per control point. A line is first turned into a B-spline segment. For a curve
        /// that is neither a B-spline nor a line, the header holds zero counts and no knots or
        /// points follow.
        /// </summary>
        public static SketchSegment CreateSketchSpline(ISketchManager sketchMgr, IwCurve curve)
        {
            IwLine line = null;
            int numKnots = 0;
            int numCPs = 0;
            IwBSplineCurve nurbs = curve as IwBSplineCurve;
            if (nurbs != null)
            {
                numKnots += nurbs.NumberNaturalKnots;
                numCPs += nurbs.NumberControlPoints;
            }
            else
            {
                line = curve as IwLine;
                if (line != null)
                {
                    numKnots += line.NumberNaturalKnots;
                    numCPs += 2;
                }
            }

            // These buffers are first sized from the original curve, and are sized again below
            // from the B-spline that is actually written.
            double[] curveInt = new double[numKnots];
            double[] curveReal = new double[numCPs * 3];

            int numOfKnots = 0;
            int periodic = 0;
            int numberOfKnots = 0;
            int numberOfCPs = 0;
            int curveRealIndex = 0;
            if (line != null)
            {
                IwVector3d start = default, end = default;
                line.GetEnds(out start, out end);
                IwBSplineCurve.CreateLineSegment(3, start, end, out nurbs);
            }
            // From here on every count comes from the B-spline actually written, which differs
            // from the original curve when the input was a line.
            if (nurbs != null)
            {
                numOfKnots = nurbs.NumberNaturalKnots;
                double[] knots = new double[numOfKnots];
                nurbs.GetKnotsExpert(0, numOfKnots - 1, knots);
                int numOfCPs = nurbs.NumberControlPoints;
                numCPs = numOfCPs;
                curveInt = new double[numOfKnots];
                curveReal = new double[numCPs * 3];
                periodic = (nurbs.IsPeriodic()) ? 1 : 0;

                // The header's knot value is the natural knot count minus the control-point count,
                // plus the periodic flag. For example, 8 knots and 4 points on a non-periodic
                // curve give 4. All knots are still copied into the data.
                numOfKnots = numOfKnots - numOfCPs + periodic;
                // Periodic curves use the same first-knot-only reduction as the surface converter,
                // and they drop one control point from the count.
                if (periodic == 1)
                {
                    double prevknot = knots[0];

                    IwTArray<double> temp = new IwTArray<double>();
                    temp.Add(prevknot);
                    for (int i = 0; i < knots.Length; ++i)
                    {
                        if (knots[i] != prevknot)
                        {
                            temp.Add(knots[i]);
                        }
                    }
                    temp.RemoveLast();
                    temp.SetSizeExact(temp.Size);
                    knots = temp.DataArray;
                    numOfCPs--;
                }
                numberOfKnots = knots.Length;
                numberOfCPs = numOfCPs;
                knots.CopyTo(curveInt, 0);

                IwVector3d[] controlPoints = nurbs.NurbsCurve.ControlPoints;

                for (int i = 0; i < numOfCPs; i++)
                {
                    curveReal[curveRealIndex++] = controlPoints[i].x;
                    curveReal[curveRealIndex++] = controlPoints[i].y;
                    curveReal[curveRealIndex++] = controlPoints[i].z;
                }
            }
            int sizeInt = 4;
            // The buffer holds 4 header values, then the knots, then the points as xyz triples. It
            // is sized from the converted counts.
            double[] curveData = new double[4 + curveInt.Length + (numCPs * 3)];
            double periodicAsDouble = 0;
            // The periodic flag in the header comes from the input curve, not from the converted
            // B-spline.
            if (curve.IsPeriodic())
            {
                periodicAsDouble = 1;
            }

            curveData[0] = 3;
            curveData[1] = numOfKnots;
            curveData[2] = numberOfCPs;
            curveData[3] = periodicAsDouble;
            sizeInt = 4;
            for (int i = 0; i < numberOfKnots; i++)
            {
                curveData[sizeInt + i] = curveInt[i];
            }
            sizeInt = sizeInt + numberOfKnots;

            for (int i = 0; i < (numberOfCPs * 3); i++)
            {
                curveData[sizeInt + i] = curveReal[i];
            }

            // The segment is created in the sketch that is currently being edited through
            // sketchMgr.
            SketchSegment curveSeg = (SketchSegment)sketchMgr.CreateSplineByEqnParams(curveData);
            return curveSeg;
        }
        /// <summary>
        /// A 2D counterpart of CreateSketchSpline. Only x and y of each control point are kept, and
        /// the curve is created from the integer header and the two arrays, either on the given
        /// body or, with no body, through the modeler. GetModeler is called on SWApp before
        /// anything else, so SWApp must be set even when a body is passed. The method returns null
        /// when there is neither a modeler nor a body.
        /// </summary>
        private static Curve ConvertIwCurveToSwCurve(IwCurve curve, Body2 body=null)
        {
            Curve curveSegment = null;
            Modeler Modeler = (Modeler)SWApp.GetModeler();
            if ((Modeler != null)||(body != null))
            {
                IwLine line = null;
                int numKnots = 0;
                int numCPs = 0;
                IwBSplineCurve nurbs = curve as IwBSplineCurve;
                if (nurbs != null)
                {
                    numKnots += nurbs.NumberNaturalKnots;
                    numCPs += nurbs.NumberControlPoints;
                }
                else
                {
                    line = curve as IwLine;
                    if (line != null)
                    {
                        numKnots += line.NumberNaturalKnots;
                        numCPs += 2;
                    }
                }

                double[] curveInt = new double[numKnots];
                double[] curveReal = new double[numCPs * 2];

                int numOfKnots = 0;
                int periodic = 0;
                int numberOfCPs = 0;
                int curveRealIndex = 0;
                if (line != null)
                {
                    IwVector3d start = default, end = default;
                    line.GetEnds(out start, out end);
                    IwBSplineCurve.CreateLineSegment(3, start, end, out nurbs);
                }
                if (nurbs != null)
                {
                    numOfKnots = nurbs.NumberNaturalKnots;
                    double[] knots = new double[numOfKnots];
                    nurbs.GetKnotsExpert(0, numOfKnots - 1, knots);
                    int numOfCPs = nurbs.NumberControlPoints;
                    curveInt = new double[numOfKnots];
                    curveReal = new double[numOfCPs * 2];
                    periodic = (nurbs.IsPeriodic()) ? 1 : 0;

                    // The knot header value and the periodic handling follow the same rules as in
                    // CreateSketchSpline. For example, 8 knots and 4 points on a non-periodic
                    // curve give 4.
                    numOfKnots = numOfKnots - numOfCPs + periodic;
                    if (periodic == 1)
                    {
                        double prevknot = knots[0];

                        IwTArray<double> temp = new IwTArray<double>();
                        temp.Add(prevknot);
                        for (int i = 0; i < knots.Length; ++i)
                        {
                            if (knots[i] != prevknot)
                            {
                                temp.Add(knots[i]);
                            }
                        }
                        temp.RemoveLast();
                        temp.SetSizeExact(temp.Size);
                        knots = temp.DataArray;
                        numOfCPs--;
                    }
                    numberOfCPs = numOfCPs;
                    knots.CopyTo(curveInt, 0);

                    IwVector3d[] controlPoints = nurbs.NurbsCurve.ControlPoints;

                    for (int i = 0; i < numOfCPs; i++)
                    {
                        curveReal[curveRealIndex++] = controlPoints[i].x;
                        curveReal[curveRealIndex++] = controlPoints[i].y;
                    }
                }
                // dataP holds 3, the adjusted knot count, the point count and the periodic flag.
                // This integer array is what both creation calls below receive.
                int[] dataP = new int[]
                {
                        3, numOfKnots, numberOfCPs, periodic
                    };
                double[] curveData = new double[2];
                DoubleIntConv.Pack(dataP[0], dataP[1], out curveData[0]);
                DoubleIntConv.Pack(dataP[2], dataP[3], out curveData[1]);
                if (body == null)
                {
                    curveSegment = Modeler.CreateBsplineCurve(dataP, curveInt, curveReal) as Curve;
                }
                else
                {
                    curveSegment = body.AddProfileBspline(dataP, curveInt, curveReal) as Curve;
                }
            }
            return curveSegment;
        }
        /// <summary>
        /// Adds one UV trimming loop to the SolidWorks surface for each loop of the Iw face. counts
        /// holds how many curves each loop has, while curves is one flat list across all loops, and
        /// curveOffset walks through it. Nothing is added when the face is null or its surface is
        /// not an Iw B-spline. A failed AddTrimmingLoop2 only raises an assertion.
        /// </summary>
        private static void AddUVTrimCurves(IwFace face, Surface surf)
        {
            if (face == null)
                return;
            IwBSplineSurface surface = face.Surface as IwBSplineSurface;

            if (surface == null)
                return;

            IwPeriodicUVDomain periodic = surface.PeriodicUVDomain;
            // The UV domain array passed with every loop is ordered u min, u max, v min, v max.
            var dblUVdomain = new double[]
            {
                periodic.Min.x, periodic.Max.x, periodic.Min.y, periodic.Max.y
            };

            IwTArray<int> counts = new IwTArray<int>();
            IwTArray<IwCurve> curves = new IwTArray<IwCurve>();
            face.CreateOrientedTrimBoundary(true, false, counts, curves);
            int numberOfCurves = curves.Size;
            int numberOfKnots = 0;
            int numberOfCPs = 0;
            // The scratch buffers are sized for all curves of the face together, so any single
            // loop fits in them.
            for (int i = 0; i < numberOfCurves; i++)
            {
                IwBSplineCurve nurbs = curves[i] as IwBSplineCurve;
                if (nurbs != null)
                {
                    numberOfKnots += nurbs.NumberNaturalKnots;
                    numberOfCPs += nurbs.NumberControlPoints;
                }
                else
                {
                    IwLine line = curves[i] as IwLine;
                    if (line != null)
                    {
                        numberOfKnots += line.NumberNaturalKnots;
                        numberOfCPs += 2;
                    }
                }
            }
            double[] curveInt = new double[numberOfKnots];
            double[] curveReal = new double[numberOfCPs * 3];
            int curveOffset = 0;

            for (int k = 0; k < counts.Size; k++)
            {
                int numCurves = counts[k];
                int[] numberOfKnotForEachTrim = new int[numCurves];
                int[] trimType = new int[numCurves];
                int[] objectOnUVSurface = new int[numCurves];
                int[] numOfCurveKnots = new int[numCurves];
                int[] numOfCurveControlPoints = new int[numCurves];
                int numUVKnots = 0;
                int numUVCPs = 0;
                // The write indices restart at 0 for every loop. Each loop overwrites the start of
                // the shared buffers, and only its own prefix is copied out below.
                int curveIntIndex = 0;
                int curveRealIndex = 0;

                for (int i = 0; i < numCurves; i++)
                {
                    IwBSplineCurve tempCurve = null;
                    IwLine tempLine = curves[i + curveOffset] as IwLine;
                    if (tempLine != null)
                    {
                        IwVector3d start = default, end = default;
                        tempLine.GetEnds(out start, out end);
                        // Line trims become B-spline segments before their knots and points are
                        // read.
                        IwBSplineCurve.CreateLineSegment(2, start, end, out tempCurve);
                    }
                    else
                    {
                        tempCurve = curves[i + curveOffset] as IwBSplineCurve;
                    }
                    if (tempCurve != null)
                    {
                        int tempnumberOfKnots = tempCurve.NumberNaturalKnots;
                        double[] knots = new double[tempnumberOfKnots];
                        tempCurve.GetKnotsExpert(0, tempnumberOfKnots - 1, knots);
                        int numOfCPs = tempCurve.NumberControlPoints;

                        // The per-trim knot value is the natural knot count minus the
                        // control-point count. For example, 8 knots and 4 points give 4.
                        numberOfKnotForEachTrim[i] = tempnumberOfKnots - numOfCPs;
                        // The type matches the number of values written per point: 2 for plain u,
                        // v, and 3 for rational curves, which write u/w, v/w, w.
                        if (tempCurve.IsRational)
                            trimType[i] = 3;
                        else
                            trimType[i] = 2;

                        objectOnUVSurface[i] = 0;

                        numOfCurveKnots[i] = knots.Length;
                        numUVKnots += numOfCurveKnots[i];

                        numOfCurveControlPoints[i] = numOfCPs;
                        numUVCPs += numOfCurveControlPoints[i];

                        knots.CopyTo(curveInt, curveIntIndex);
                        curveIntIndex += knots.Length;
                        IwVector3d[] controlPoints = tempCurve.NurbsCurve.ControlPoints;
                        double[] weights = tempCurve.NurbsCurve.Weights;

                        for (int j = 0; j < numOfCPs; j++)
                        {
                            if (tempCurve.IsRational)
                            {
                                double weight = weights[j];
                                curveReal[curveRealIndex++] = controlPoints[j].x / weight;
                                curveReal[curveRealIndex++] = controlPoints[j].y / weight;
                                curveReal[curveRealIndex++] = weight;
                            }
                            else
                            {
                                curveReal[curveRealIndex++] = controlPoints[j].x;
                                curveReal[curveRealIndex++] = controlPoints[j].y;
                            }
                        }
                    }
                }
                // Exact-size copies are made because the shared buffers may hold leftover values
                // past this loop's data.
                double[] curveLoopInt = new double[numUVKnots];
                double[] curveLoopReal = new double[curveRealIndex];
                for (int o = 0; o < numUVKnots; ++o)
                {
                    curveLoopInt[o] = curveInt[o];
                }
                for (int o = 0; o < curveRealIndex; ++o)
                {
                    curveLoopReal[o] = curveReal[o];
                }

                if (!surf.AddTrimmingLoop2(
                                                numCurves,
                                                numberOfKnotForEachTrim,
                                                trimType,
                                                objectOnUVSurface,
                                                numOfCurveKnots,
                                                numOfCurveControlPoints,
                                                curveLoopInt,
                                                curveLoopReal,
                                                dblUVdomain
                                                ))
                {
                    IwAssert.Fails();
                }
                curveOffset = curveOffset + counts[k];
            }
        }
        /// <summary>
        /// Adds all of the face's 3D trim curves as a single AddTrimmingLoop2 call, whatever the
        /// per-loop counts say. Each point is written as x, y, z, followed by the weight when the
        /// curve is rational; unlike the UV version, the coordinates are not divided by the weight.
        /// face.Surface is cast directly, so a non-B-spline surface throws InvalidCastException.
        /// </summary>
        private static void Add3DTrimCurves(IwFace face, Surface surf)
        {
            IwPeriodicUVDomain periodic = ((IwBSplineSurface)face.Surface).PeriodicUVDomain;
            var dblUVdomain = new double[]
            {
                periodic.Min.x, periodic.Max.x, periodic.Min.y, periodic.Max.y
            };

            IwTArray<IwCurve> curves = new IwTArray<IwCurve>();
            IwTArray<int> counts = new IwTArray<int>();
            face.CreateOriented3DTrimBoundary(counts, curves);
            int numberOfCurves = curves.Size;
            int numberOfKnots = 0;
            int numberOfCPs = 0;
            for (int i = 0; i < numberOfCurves; i++)
            {
                IwBSplineCurve nurbs = curves[i] as IwBSplineCurve;
                if (nurbs != null)
                {
                    numberOfKnots += nurbs.NumberNaturalKnots;
                    numberOfCPs += nurbs.NumberControlPoints;
                }
                else
                {
                    IwLine line = curves[i] as IwLine;
                    if (line != null)
                    {
                        numberOfKnots += line.NumberNaturalKnots;
                        numberOfCPs += 2;
                    }
                }
            }
            double[] curveInt = new double[numberOfKnots];
            // Four doubles per control point covers the rational case. Non-rational curves use
            // only three, leaving unused space at the end.
            double[] curveReal = new double[numberOfCPs * 4];
            int[] numberOfKnotForEachTrim = new int[numberOfCurves];
            int[] trimType = new int[numberOfCurves];
            int[] objectOnUVSurface = new int[numberOfCurves];
            int[] numOfCurveKnots = new int[numberOfCurves];
            int[] numOfCurveControlPoints = new int[numberOfCurves];

            int curveRealIndex = 0;
            int curveIntIndex = 0;
            for (int i = 0; i < numberOfCurves; i++)
            {
                IwBSplineCurve tempCurve = null;
                IwLine tempLine = curves[i] as IwLine;
                if (tempLine != null)
                {
                    IwVector3d start = default, end = default;
                    tempLine.GetEnds(out start, out end);
                    IwBSplineCurve.CreateLineSegment(3, start, end, out tempCurve);
                }
                else
                {
                    tempCurve = curves[i] as IwBSplineCurve;
                }
                if (tempCurve != null)
                {
                    int tempnumberOfKnots = tempCurve.NumberNaturalKnots;
                    double[] knots = new double[tempnumberOfKnots];
                    tempCurve.GetKnotsExpert(0, tempnumberOfKnots - 1, knots);
                    int numOfCPs = tempCurve.NumberControlPoints;

                    numberOfKnotForEachTrim[i] = (tempnumberOfKnots - numOfCPs);
                    // The first curve gets a negated type, -2 or -3, and every later curve gets 2
                    // or 3.
                    if (i == 0)
                    {
                        if (tempCurve.IsRational)
                            trimType[i] = -3;
                        else
                            trimType[i] = -2;
                    }
                    else
                    {
                        if (tempCurve.IsRational)
                            trimType[i] = 3;
                        else
                            trimType[i] = 2;
                    }
                    objectOnUVSurface[i] = 0;

                    numOfCurveKnots[i] = knots.Length;

                    numOfCurveControlPoints[i] = numOfCPs;

                    knots.CopyTo(curveInt, curveIntIndex);
                    curveIntIndex += knots.Length;
                    IwVector3d[] controlPoints = tempCurve.NurbsCurve.ControlPoints;
                    double[] weights = tempCurve.NurbsCurve.Weights;

                    for (int j = 0; j < numOfCPs; j++)
                    {
                        curveReal[curveRealIndex++] = controlPoints[j].x;
                        curveReal[curveRealIndex++] = controlPoints[j].y;
                        curveReal[curveRealIndex++] = controlPoints[j].z;
                        if (tempCurve.IsRational)
                            curveReal[curveRealIndex++] = weights[j];
                    }
                }
            }
            if (!surf.AddTrimmingLoop2(
                                       numberOfCurves,
                                       numberOfKnotForEachTrim,
                                       trimType,
                                       objectOnUVSurface,
                                       numOfCurveKnots,
                                       numOfCurveControlPoints,
                                       curveInt,
                                       curveReal,
                                       dblUVdomain
                                       ))
            {
                IwAssert.Fails("Failed to add trimming loop");
            }
        }

        /// <summary>
        /// Describes the brep as flat topology arrays for Modeler.CreateBrepBody. topoValues lists
        /// entity kinds, and an entity's index in it is its id. topoRelations, topoUsage and
        /// topoSense record parent-to-child links one entry at a time. Edges and vertices are
        /// deduplicated through the dictionaries, so a shared one gets a single id that later links
        /// reuse. Any exception, a null brep or a non-part document gives null.
        /// </summary>
        private static Body2 CreateBodyFromIwBrep(IwBrep brep)
        {
            try
            {
                if (brep == null)
                {
                    return null;
                }
                PartDoc part = ModDoc as PartDoc;
                if (part == null)
                    return null;
                Body2 newBody = part.CreateNewBody() as Body2;
                Modeler Modeler = (Modeler)SWApp.GetModeler();
                IwTArray<IwShell> shells = new IwTArray<IwShell>();
                IwTArray<IwFace> faces = new IwTArray<IwFace>();
                IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
                IwTArray<IwLoop> loops = new IwTArray<IwLoop>();
                IwTArray<Curve> curves = new IwTArray<Curve>();
                IwTArray<Surface> surfaces = new IwTArray<Surface>();
                IwTArray<double> pointCoords = new IwTArray<double>();
                IwTArray<double> xyzCoords = new IwTArray<double>();
                Dictionary<IwVertex, int> vertStartLocs = new Dictionary<IwVertex, int>();
                Dictionary<IwEdge, int> edgeStartLocs = new Dictionary<IwEdge, int>();
                IwTArray<int> topoValues = new IwTArray<int>();
                IwTArray<int> topoRelations = new IwTArray<int>();
                IwTArray<int> topoUsage = new IwTArray<int>();
                IwTArray<int> topoSense = new IwTArray<int>();
                IwTArray<double> trimTols = new IwTArray<double>();
                IwLoopuse skinLoopUse = default;
                IwLoopuse outerLoopUse = default;

                brep.GetShells(shells);
                for (int i = 0; i < shells.Size; i++)
                {
                    // The shell's id is the position it is about to take in topoValues. Faces link
                    // to that id.
                    int shellLocation = topoValues.Size;
                    topoValues.Add(5); // shell
                    shells[i].GetFaces(faces);
                    for (int j = 0; j < faces.Size; j++)
                    {
                        IwFace face = faces[j];
                        if (face != null)
                        {
                            // Each face adds one link: parent shell id, child face id, sense 0.
                            int faceLocation = topoValues.Size;
                            topoRelations.Add(shellLocation);
                            topoUsage.Add(faceLocation);
                            topoSense.Add(0);
                            topoValues.Add(4); // face
                            // Surfaces are converted without a body, so the modeler from SWApp is
                            // used, and they are appended in face order. The plane flag is
                            // discarded.
                            Surface surface = ConvertIwSurfaceToSwSurface(face.Surface as IwBSplineSurface, out bool retBool);
                            if (surface != null)
                            {
                                surfaces.Add(surface);
                            }
                            face.GetLoops(loops);
                            for (int k = 0; k < loops.Size; k++)
                            {
                                int loopLocation = topoValues.Size;
                                topoRelations.Add(faceLocation);
                                topoUsage.Add(loopLocation);
                                topoSense.Add(0);
                                topoValues.Add(3); // loop
                                loops[k].GetEdges(edges);
                                // Every edge link in this loop gets sense -1 when the loop's skin
                                // loopuse has opposite orientation, and 1 otherwise.
                                loops[k].GetLoopuses(out skinLoopUse, out outerLoopUse);

                                int loopSense = 1;
                                if (skinLoopUse.Orientation == IwOrientationType.OppositeOrientation)
                                {
                                    loopSense = -1;
                                }
                                for (int l = 0; l < edges.Size; l++)
                                {
                                    IwEdge edge = edges[l];
                                    if (edge != null)
                                    {
                                        topoSense.Add(loopSense);
                                        topoRelations.Add(loopLocation);
                                        int edgeLoc;
                                        // The first time an edge is met, it receives a coedge id,
                                        // its tolerance and a curve converted on newBody. Later
                                        // loops that share the edge reuse that id.
                                        if (!edgeStartLocs.ContainsKey(edges[l]))
                                        {
                                            edgeStartLocs.Add(edge, topoValues.Size);
                                            topoValues.Add(2); // coedge
                                            trimTols.Add(edge.Tolerance);
                                            Curve curve = ConvertIwCurveToSwCurve(edge.Curve, newBody);
                                            if (curve != null)
                                            {
                                                curves.Add(curve);
                                            }
                                        }
                                        edgeLoc = edgeStartLocs[edge];
                                        topoUsage.Add(edgeLoc);
                                        // Each vertex link uses the edge id as parent. A new
                                        // vertex stores its tolerance three times in pointCoords
                                        // and its position in xyzCoords. For one square face whose
                                        // four edges chain end to start, topoValues comes out as
                                        // [5,4,3,2,1,1,2,1,2,1,2]: 11 entries, with the last edge
                                        // reusing the first vertex.
                                        IwVertex start = edge.StartVertex;
                                        if (start != null)
                                        {
                                            topoRelations.Add(edgeLoc);
                                            if (!vertStartLocs.ContainsKey(start))
                                            {
                                                vertStartLocs.Add(start, topoValues.Size);
                                                topoValues.Add(1); // vertex
                                                pointCoords.Add(start.Tolerance);
                                                pointCoords.Add(start.Tolerance);
                                                pointCoords.Add(start.Tolerance);
                                                xyzCoords.Add(start.Point.x);
                                                xyzCoords.Add(start.Point.y);
                                                xyzCoords.Add(start.Point.z);

                                            }
                                            topoUsage.Add(vertStartLocs[start]);
                                            topoSense.Add(0);
                                        }
                                        IwVertex end = edge.EndVertex;
                                        if (end != null)
                                        {
                                            topoRelations.Add(edgeLoc);
                                            if (!vertStartLocs.ContainsKey(end))
                                            {
                                                vertStartLocs.Add(end, topoValues.Size);
                                                topoValues.Add(1); // vertex

                                                pointCoords.Add(end.Tolerance);
                                                pointCoords.Add(end.Tolerance);
                                                pointCoords.Add(end.Tolerance);
                                                xyzCoords.Add(end.Point.x);
                                                xyzCoords.Add(end.Point.y);
                                                xyzCoords.Add(end.Point.z);
                                            }
                                            topoUsage.Add(vertStartLocs[end]);
                                            topoSense.Add(0);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Each array is set to its exact size before its DataArray is read for the call.
                int size = topoValues.Size;
                topoValues.SetSizeExact(size);
                trimTols.SetSizeExact(trimTols.Size);
                curves.SetSizeExact(curves.Size);
                surfaces.SetSizeExact(surfaces.Size);
                xyzCoords.SetSizeExact(xyzCoords.Size);
                pointCoords.SetSizeExact(pointCoords.Size);
                topoRelations.SetSizeExact(topoRelations.Size);
                topoUsage.SetSizeExact(topoUsage.Size);
                topoSense.SetSizeExact(topoSense.Size);
                // COM needs curves and surfaces wrapped in DispatchWrapper so they are marshalled
                // as dispatch interfaces inside the object arrays.
                DispatchWrapper[] swCurves = ObjectArrayToDispatchWrapperArray(curves.DataArray);
                DispatchWrapper[] swSurfaces = ObjectArrayToDispatchWrapperArray(surfaces.DataArray);
                return (Body2)Modeler.CreateBrepBody(2, size, topoValues.DataArray, pointCoords.DataArray, trimTols.DataArray, xyzCoords.DataArray, swCurves, swSurfaces,
                    topoRelations.Size, topoRelations.DataArray, topoUsage.DataArray, topoSense.DataArray);
            }
            catch
            {
            }
            return null;
        }
        /// <summary>
        /// Wraps every element in a DispatchWrapper in the same order. An empty array has upper
        /// bound -1 and yields an empty result. A null array throws.
        /// </summary>
        private static DispatchWrapper[] ObjectArrayToDispatchWrapperArray(object[] Objects)
        {
            DispatchWrapper[] objectToReturn;
            int UpperBound = 0;
            int counter = 0;

            UpperBound = Objects.GetUpperBound(0);
            objectToReturn = new DispatchWrapper[UpperBound + 1];

            for (counter = 0; counter <= UpperBound; counter++)
            {
                objectToReturn[counter] = new DispatchWrapper(Objects[counter]);
            }
            return objectToReturn;
        }
        /// <summary>
        /// Returns the brep's face count, or 0 for a null brep. LoadBreps uses it only for progress
        /// percentages.
        /// </summary>
        private static int GetTotalFaceCount(IwBrep brep)
        {
            int tot = 0;
            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            if (brep != null)
            {
                brep.GetFaces(faces);
                tot += faces.Size;
            }
            return tot;
        }

        /// <summary>
        /// Creates a macro feature with no edit body, named "PwrFeature" when displayName is empty.
        /// AddMacroFeature reports true even when insertion fails, so failure shows up here as a
        /// null feature. Any exception also returns null. shouldRename is not read.
        /// </summary>
        private Feature InitialConversionMacroFeature(string displayName, bool shouldRename)
        {
            try
            {
                ModDoc.ClearSelection2(true);
                Body2 editBody = null;
                if (displayName == "")
                    displayName = "PwrFeature";
                if (!AddMacroFeature(editBody, displayName, out Feature macroFeature))
                {
                    IwAssert.Fails();
                    return null;
                }
                if (macroFeature == null)
                {
                    IwAssert.Fails();
                    return null;
                }
                return macroFeature;
            }
            catch
            {

            }
            return null;
        }
        /// <summary>
        /// Appends 1, 2, 3 and so on until the feature manager reports the name as unused. For
        /// example, "Body" with Body1 and Body2 taken returns "Body3". A bare name without a number
        /// is returned only when ModDoc is null.
        /// </summary>
        private static string GetNextAvailableDisplayName(swNameType_e nameType, string displayName)
        {
            if (ModDoc == null)
            {
                return displayName;
            }
            int append = 1;
            string tmpName = displayName + append;
            while (ModDoc.FeatureManager.IsNameUsed((int)nameType, tmpName))
            {
                append++;
                tmpName = displayName + append;
            }
            return tmpName;
        }
        /// <summary>
        /// Inserts a macro feature with three fixed parameters and nine icon paths, registered
        /// under the "SolidWorksImporter.SwAddin" program id. The return value is true on every
        /// path, including when an exception is swallowed. Callers must check MacroFeature, which
        /// stays null on failure.
        /// </summary>
        public bool AddMacroFeature(Body2 editBody, string name, out Feature MacroFeature)
        {
            MacroFeature = null;
            try
            {
                IFeatureManager pFeatMgr = ModDoc.FeatureManager;

                // The three parameter arrays are parallel: index k holds the name, the type code
                // and the string value of one parameter.
                string[] ParamNames = new string[3];
                int[] ParamTypes = new int[3];
                string[] ParamValues = new string[3];
                ParamNames[0] = "Width";
                ParamNames[1] = "Offset";
                ParamNames[2] = "Depth";
                ParamTypes[0] = 1;
                ParamTypes[1] = 1;
                ParamTypes[2] = 1;
                ParamValues[0] = "0.01";
                ParamValues[1] = "0.005";
                ParamValues[2] = "0.006";

                int BooleanRulesOption;
                object ParamNamesVariant = ParamNames;
                object ParamTypesVariant = ParamTypes;
                object ParamValuesVariant = ParamValues;
                // The icon folder lies under the application's base directory and is built with
                // Windows path separators. The icons are listed in three size groups, 20, 32 and
                // 40. Each group has a normal, a suppressed and a normal bitmap.
                string tempFilePath = AppDomain.CurrentDomain.BaseDirectory + "PowerSurfaceExtraFiles\\";
                string[] iconPathsDocked = new string[]{
                    tempFilePath+"PS_featureIcon_20.bmp",
                    tempFilePath+ "PS_featureIcon_supressed_20.bmp",
                    tempFilePath+ "PS_featureIcon_20.bmp",
                    tempFilePath+"PS_featureIcon_32.bmp",
                    tempFilePath+ "PS_featureIcon_supressed_32.bmp",
                    tempFilePath+ "PS_featureIcon_32.bmp",
                    tempFilePath+"PS_featureIcon_40.bmp",
                    tempFilePath+ "PS_featureIcon_supressed_40.bmp",
                    tempFilePath+ "PS_featureIcon_40.bmp"};
                BooleanRulesOption = (int)swMacroFeatureOptions_e.swMacroFeatureByDefault;
                MacroFeature = pFeatMgr.InsertMacroFeature3(name, "SolidWorksImporter.SwAddin", null, ParamNamesVariant, ParamTypesVariant, ParamValuesVariant, null, null, editBody, iconPathsDocked, BooleanRulesOption);
                ParamNames = null;
                ParamTypes = null;
                ParamValues = null;
            }
            catch
            {

            }
            return true;
        }
    }
}
