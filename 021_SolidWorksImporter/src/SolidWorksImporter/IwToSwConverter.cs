/*
 * Converts a SubD object's already converted IwBrep into SolidWorks bodies and features. LoadBreps
 * drives the work: it turns each brep face, in parallel, into a SolidWorks surface. Bilinear 2 x 2
 * patches become planar surfaces and other faces become B-splines built from knots, control points
 * and weights. It then attaches UV or 3D trimming loops, cuts sheet bodies from each trimmed
 * surface and sews all sheets into bodies through the modeler. The new bodies replace the SubD's
 * ConvertedSWBodies, and the code either keeps the feature being edited or creates a body feature
 * or macro feature, stores its persistent reference on the SubD, and deletes a superseded feature
 * afterwards. The static s_brepEditLock serializes brep edits made during the parallel surface
 * conversion, and a lock on the face array guards the shared progress counter.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.VPGAGraphManager;
using SolidWorks.Interop.sldworks;
using Teltazo.VPGATopLevelObjects;
using SolidWorks.Interop.swconst;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGASubObjectCommands;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using CommandStrings = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings;

namespace SolidWorksImporter
{
    /// <summary>
    /// Instances carry only option flags; every working array is local to the call that fills it,
    /// and the one piece of shared state is the static lock used by all instances and threads.
    /// </summary>
    class IwToSwConverter
    {
        /// <summary>
        /// Chooses between building one body straight from the brep topology (CreateBodyFromIwBrep)
        /// and the per-face trimmed-sheet path in LoadBreps; the constructor leaves it false.
        /// </summary>
        bool m_createBrepDirectly = false;
        /// <summary>
        /// When true and m_createThickenFeature is false, InitialConversion adds a shell macro
        /// feature, named PowerShell by default.
        /// </summary>
        bool m_createShellFeature = false;
        /// <summary>
        /// Checked first in InitialConversion, so it wins over m_createShellFeature when both are
        /// set; the default name is PowerThicken.
        /// </summary>
        bool m_createThickenFeature = false;
        /// <summary>
        /// Static, so every converter and every parallel worker shares it;
        /// ConvertIwSurfaceToSwSurface holds it while replacing a face surface, because the faces
        /// converted concurrently in LoadBreps all belong to one brep.
        /// </summary>
        private static readonly object s_brepEditLock = new object();

        /// <summary>
        /// With both flags left at their default of false, InitialConversion creates a plain macro
        /// feature, named PwrFeature by default.
        /// </summary>
        public IwToSwConverter(bool createShellFeature = false, bool createThickenFeature = false)
        {
            m_createShellFeature = createShellFeature;
            m_createThickenFeature = createThickenFeature;
        }

        /// <summary>
        /// Returns the surface point at the middle of the periodic UV domain. That is a parametric
        /// center and need not match the area centroid of a trimmed face: for u in [0,2] and v in
        /// [0,4] it evaluates (1,2).
        /// </summary>
        public static IwVector3d FindCenterOfIWFace(IwFace face)
        {
            IwSurface surf = face.Surface;
            IwVector3d v = new IwVector3d();
            surf.EvaluatePoint(surf.PeriodicUVDomain.Evaluate(0.5, 0.5), ref v);
            return v;
        }

        /// <summary>
        /// Same parametric-midpoint idea for a SolidWorks face: the untrimmed surface's parameter
        /// ranges are averaged, e.g. U [0,1] and V [-2,2] give (0.5,0). Zero derivatives are
        /// requested, so only the first three values, the point, are read.
        /// </summary>
        public static IwVector3d FindCenterofSWFace(Face2 face)
        {
            Surface s = face.GetSurface();
            SurfaceParameterizationData data = s.Parameterization2();
            double midU = (data.UMin + data.UMax) / 2;
            double midV = (data.VMin + data.VMax) / 2;
            double[] outPoint = s.Evaluate(midU, midV, 0, 0);
            return new IwVector3d(outPoint[0], outPoint[1], outPoint[2]);
        }

        /// <summary>
        /// Loads one or more breps into the part and assembly, updates bounding box.
        /// </summary>
        /// <param name="subD"></param>
        /// <param name="modDocPart">A Part document containing the Program element.</param>
        /// <param name="modDocAssem">An Assembly document containing the Program element.</param>
        /// <returns></returns>
        public bool LoadBreps(VPGASubDObject subD, ModelDoc2 modDocPart, ModelDoc2 modDocAssem, string displayName, bool centerAfterLoad, ProgressBar optProgressDisplay)
        {
            // Builds SolidWorks bodies from subD.ConvertedBrep, stores them on the SubD and makes
            // sure a matching feature exists, reporting progress when a display is given. The brep
            // must already exist; without it the method asserts and returns false before touching
            // any document.
            IwBrep iwBrep = subD.ConvertedBrep;

            if(iwBrep == null)
            {
                IwAssert.Fails();
                return false;
            }

            if(optProgressDisplay != null)
            {
                // Marquee mode is switched off before the percentage reports that follow.
                optProgressDisplay.SetMarquee(false);
            }

            // Selects the trimming method for every face: false uses AddUVTrimCurves (2D loops in
            // the surface's parameter space), true uses Add3DTrimCurves.
            bool use3DTrimCurves = false;
            Modeler modeler = SubdivisionEditor.Addin.SwApp.GetModeler();
            ModelDoc2 modelDocCurrent = modDocAssem;
            HashSet<Face2> SWFaces = new HashSet<Face2>();
            HashSet<Body2> SWBodies = new HashSet<Body2>();

            if(iwBrep != null)
            {
                IwTArray<IwFace> faces = new IwTArray<IwFace>();
                // faces is read by all parallel workers and also serves as the lock object for the
                // progress counter.
                iwBrep.GetFaces(faces);
                bool isSolid = false;
                IwTArray<IwEdge> laminaEdges = new IwTArray<IwEdge>();
                iwBrep.GetLaminaEdges(laminaEdges);

                if(laminaEdges.Size > 0)
                {
                    isSolid = true;
                }

                //Recover the solidworks B-Spline surfaces once they have been converted from an open SWSubD
                SwUtilities.GetSolidworksFaces(subD, iwBrep);

                // Counted over the same brep as faces; the count only drives the progress text.
                int totalFaces = GetTotalFaceCount(iwBrep);
                int faceCounter = 0;
                // Starts false and becomes true only when the SubD already owns a feature; later
                // checks may clear it again, and its final value decides whether a new feature is
                // created.
                bool bEditingFeature = false;

                if(subD != null)
                {
                    if(subD.FeaturePid != null)
                    {
                        // Activates the document context tied to the SubD's stored feature
                        // persistent ID before any bodies are created.
                        SubdivisionEditor.Addin.ContextDocMgr.SetActiveContextFromPid(modDocPart, subD.FeaturePid);
                    }

                    if(subD.EditingFeature != null)
                    {
                        bEditingFeature = true;
                    }
                }

                //Create the solidworks bodies
                IwTArray<Body2> bodies = new IwTArray<Body2>();
                // Holds the per-face container bodies from CreateNewBody; they exist only so
                // CreateTrimmedSurface can cut sheets from them, and they are released after
                // sewing. Several threads add to it, hence the lock around each Add.
                IwTArray<Body2> tempBodies = new IwTArray<Body2>();

                if(m_createBrepDirectly)
                {
                    CreateBodyFromIwBrep(iwBrep);
                }
                else if(!m_createBrepDirectly)
                {
                    // The per-face path needs a part document because every face gets its own new
                    // body from PartDoc.CreateNewBody.
                    PartDoc part = modDocPart as PartDoc;

                    if(part == null)
                    {
                        IwAssert.Fails();
                        return false;
                    }

                    // Collects every sheet body cut from the trimmed surfaces; worker threads
                    // append under lock(surfs) because List<T> is not thread-safe.
                    List<Body2> surfs = new List<Body2>();

                    //Converts the faces in parallel
                    int fSize = faces.Size;
                    int numProcs = Environment.ProcessorCount;
                    // Splits face indices into ranges of fSize / numProcs faces, never fewer than
                    // one. 100 faces on 8 processors give chunks of 12, i.e. [0,12) through
                    // [96,100), nine ranges. 5 faces on 8 processors give 5 / 8 = 0, raised to 1,
                    // so each range holds one face.
                    var rangePartitioner = Partitioner.Create(0, fSize, System.Math.Max(1, fSize / numProcs));

                    // Ranges run on worker threads and finish in no fixed order, so surfs and
                    // tempBodies do not follow the brep's face order.
                    Parallel.ForEach(rangePartitioner, (range, loopState) =>
                    {
                        IwTArray<IwPolyEdge> polyedges = new IwTArray<IwPolyEdge>();

                        for(int ii = range.Item1; ii < range.Item2; ii++)
                        {
                            IwFace face = faces[ii];
                            // Each face gets a fresh body that owns the converted surface and its
                            // trimming loops until CreateTrimmedSurface produces sheets from them.
                            Body2 body = part.CreateNewBody();
                            IwBSplineSurface iwBSplineSurface = face.Surface as IwBSplineSurface;
                            Face2 swFaceOriginal = null;
                            Surface s = null;


                            if(swFaceOriginal != null)
                            {
                                s = swFaceOriginal.GetSurface().Copy();
                            }
                            else
                            {
                                bool isPlane = false;
                                // Passing the body makes the conversion create the surface on that
                                // body instead of through the modeler; for a bilinear patch the
                                // call also replaces the brep face's surface in place.
                                s = ConvertIwSurfaceToSwSurface(iwBSplineSurface, out isPlane, body);
                            }

                            //Create the trim curve bodies
                            if(s != null)
                            {
                                // Trimming loops must be on the surface before
                                // CreateTrimmedSurface is called on the body.
                                if(!use3DTrimCurves)
                                {
                                    AddUVTrimCurves(face, s);
                                }
                                else
                                {
                                    Add3DTrimCurves(face, s);
                                }

                                // A failed trim only asserts; processing of the face continues
                                // with the sheet lookup below.
                                if(!body.CreateTrimmedSurface())
                                {
                                    IwAssert.Fails("Failed to create trimmed surface");
                                }

                                // Asks for sheet 0, 1, 2 and so on until GetSheetBody returns
                                // null, so every sheet produced by the trim is collected; the
                                // bound of 1000000 only caps the loop.
                                for(int i = 0; i < 1000000; i++)
                                {
                                    Body2 outBody = body.GetSheetBody(i);

                                    if(outBody == null)
                                        break;
                                    else
                                    {
                                        lock(surfs)
                                        {
                                            surfs.Add(outBody);
                                        }
                                    }
                                }
                                lock(tempBodies)
                                {
                                    tempBodies.Add(body);
                                }
                                // The surface COM object is released once the trimmed sheets
                                // exist; the container body is kept in tempBodies until after
                                // sewing.
                                Marshal.FinalReleaseComObject(s);
                            }
                            else
                            {
                                IwAssert.Fails("Failed to create b-spline surface");
                            }

                            // faces doubles as the lock for faceCounter, so the increment and the
                            // every-tenth-face report stay consistent across threads.
                            lock(faces)
                            {
                                // Reports at counter values 0, 10, 20 and so on. With 45 faces,
                                // counter 20 shows face 21 of 45 and 20 / 45 * 100 = 44 percent
                                // after the int cast.
                                if(faceCounter % 10 == 0 && optProgressDisplay != null)
                                {
                                    optProgressDisplay.UpdateProgressText((CommandStrings.SubDNurbs_Prog_TrimSurf), faceCounter + 1, totalFaces);
                                    optProgressDisplay.worker.ReportProgress((int)(((double)(faceCounter) / (double)totalFaces) * 100.0));
                                }
                                faceCounter++;
                            }
                        }
                    });

                    // After the parallel loop, the display is forced to the full count and 100
                    // percent, then reset and relabelled for body creation.
                    if(optProgressDisplay != null)
                    {
                        optProgressDisplay.UpdateProgressText((CommandStrings.SubDNurbs_Prog_TrimSurf), totalFaces, totalFaces);
                        optProgressDisplay.worker.ReportProgress(100);
                        optProgressDisplay.Reset = true;
                        optProgressDisplay.UpdateProgressText((CommandStrings.SubDNurbs_Prog_CreatingBodies));
                        optProgressDisplay.worker.ReportProgress(10);
                    }

                    //Create the bodies
                    double oldKnitGapWidth = modeler.GetInitKnitGapWidth();
                    IwExtent3d wholeIwBrepBoundingBox = new IwExtent3d();
                    iwBrep.CalculateBoundingBox(ref wholeIwBrepBoundingBox);
                    double modelTol = iwBrep.Tolerance;
                    // The sewing gap is one ten-thousandth of the brep's bounding-box diagonal: a
                    // 100 x 100 x 100 box has a diagonal of about 173.2, giving a gap near 0.0173.
                    double knitGapWidth = wholeIwBrepBoundingBox.DiagonalVector.Length() * 0.0001;
                    // The modeler's initial knit gap is set to a hundred times the brep tolerance,
                    // e.g. a tolerance of 1e-6 gives 1e-4.
                    modeler.SetInitKnitGapWidth(modelTol * 100);
                    double newKnitGapWidth = modeler.GetInitKnitGapWidth();

                    int errorStatus = 0;
                    // Sews all sheet bodies in one call; errorStatus reports whether the set could
                    // be knitted and bodyList holds the resulting bodies.
                    object[] bodyList = modeler.CreateBodiesFromSheets2(surfs.ToArray(), 2, knitGapWidth, ref errorStatus);

                    // If joint sewing fails and there is more than one sheet, each sheet is passed
                    // to CreateBodiesFromSheets2 on its own and only the sheets that succeed are
                    // kept. One bad sheet then costs only that sheet. A failed single sheet falls
                    // through to the sewing assert below.
                    if(errorStatus != 0 && surfs.Count > 1)
                    {
                        for(int ii = 0; ii < surfs.Count; ii++)
                        {
                            Body2 oneSurfBody = surfs[ii] as Body2;
                            List<Body2> oneBodyList = new List<Body2>();
                            oneBodyList.Add(oneSurfBody);
                            bodyList = modeler.CreateBodiesFromSheets2(oneBodyList.ToArray(), 2, knitGapWidth, ref errorStatus);

                            if(errorStatus == 0 && bodyList != null)
                            {
                                bodies.Add(bodyList[0] as Body2);
                            }
                        }
                    }
                    else if(errorStatus == 0)
                    {
                        // Every body returned by the joint sew is kept, in the order the modeler
                        // returned them.
                        for(int ii = 0; ii < bodyList.Length; ii++)
                        {
                            bodies.Add(bodyList[ii] as Body2);
                        }
                    }
                    else
                    {
                        //sometimes sewing falls
                        IwAssert.Fails("Failed in sewing");
                    }
                }

                // The per-face container bodies are released only after sewing has consumed the
                // sheets cut from them.
                foreach(Body2 body in tempBodies)
                {
                    Marshal.FinalReleaseComObject(body);
                }

                if(optProgressDisplay != null)
                {
                    optProgressDisplay.worker.ReportProgress(20);
                }

                if(optProgressDisplay != null)
                {
                    optProgressDisplay.worker.ReportProgress(40);
                }

                //Release the old bodies
                foreach(var body in subD.ConvertedSWBodies)
                {
                    // Bodies from a previous conversion are released and the collection is reset
                    // before the new ones are stored, so ConvertedSWBodies ends up holding only
                    // this run's bodies.
                    Marshal.FinalReleaseComObject(body);
                }
                subD.ConvertedSWBodies.ReSet();

                //Save the current bodies to the SubD

                bool allBodiesAreSolid = true;
                // Stores each new body on the SubD and notes whether any of them is not a solid
                // body.
                for(int i = 0; i < bodies.Size; i++)
                {
                    if(((IBody2)bodies[i]).GetType() != (int)swBodyType_e.swSolidBody)
                    {
                        allBodiesAreSolid = false;
                    }

                    subD.ConvertedSWBodies.Add(bodies[i]);
                }

                if(allBodiesAreSolid)
                {
                    isSolid = false;
                }
                else
                {
                    isSolid = true;
                }

                // oldFeature is the feature from an earlier conversion, or null on the first one;
                // featureToRemoveIfNeeded is set only when that feature must give way to a newly
                // created one.
                Feature oldFeature = subD.EditingFeature as Feature;
                Feature featureToRemoveIfNeeded = null;
                // With several bodies the user is offered a switch from PowerBody to PowerFeature.
                // If they decline, PowerBody is kept and only the first body becomes the feature
                // further down, since that loop stops after one pass.
                if(subD.SubDExec.FeatureType == SolidworksFeatureType.PowerBody)
                {
                    if(subD.ConvertedSWBodies.Size > 1)
                    {
                        if(GlobalFramework.UICallback.DisplayQuestionMessage("Multiple Bodies not supported by PowerBody.  Should we switch to PowerFeature?", ""))
                        {
                            subD.SubDExec.FeatureType = SolidworksFeatureType.PowerFeature;
                        }
                    }
                }

                if(oldFeature != null)
                {
                    // The existing feature's type name is compared with the stored feature type:
                    // in these checks a macro feature, which reports "MacroFeature", is what
                    // PowerFeature corresponds to.
                    string typeName = oldFeature.GetTypeName2();

                    // The stored type says PowerFeature but the existing feature is not a macro
                    // feature. On YES, the old feature is queued for deletion and bEditingFeature
                    // is cleared so that a new macro feature is built. On NO, the SubD is set back
                    // to PowerBody.
                    if(subD.SubDExec.FeatureType == SolidworksFeatureType.PowerFeature && typeName != "MacroFeature")
                    {
                        if(GlobalFramework.UICallback.DisplayQuestionMessage("WARNING: Changing Feature Type! Changing from Power Body to Power Feature may break dependencies and/or delete features.  Please click YES to continue or NO to keep it a Power Body.", ""))
                        {
                            bEditingFeature = false;
                            featureToRemoveIfNeeded = oldFeature;
                        }
                        else
                        {
                            subD.SubDExec.FeatureType = SolidworksFeatureType.PowerBody;
                        }
                    }
                    // Mirror case: the stored type says PowerBody but the existing feature is a
                    // macro feature. YES queues the old one for replacement, and NO restores
                    // PowerFeature.
                    if(subD.SubDExec.FeatureType == SolidworksFeatureType.PowerBody && typeName == "MacroFeature")
                    {
                        if(GlobalFramework.UICallback.DisplayQuestionMessage("WARNING: Changing Feature Type! Changing from Power Feature to Power Body may break dependencies and/or delete features.  Please click YES to continue or NO to keep it Power Feature.", ""))
                        {
                            bEditingFeature = false;
                            featureToRemoveIfNeeded = oldFeature;
                        }
                        else
                        {
                            subD.SubDExec.FeatureType = SolidworksFeatureType.PowerFeature;
                        }
                    }

                    // For a PowerBody whose existing feature reports "BaseBody" (or "RefSurface"
                    // in the next block), the user is only informed and the old feature is queued
                    // for replacement; no choice is offered.
                    if(isSolid && subD.SubDExec.FeatureType == SolidworksFeatureType.PowerBody)
                    {
                        if(typeName == "BaseBody")
                        {
                            GlobalFramework.UICallback.DisplayMessage("Resulting object changed from a closed solid to open surface. Switching Body to a Surface type.", "");
                            bEditingFeature = false;
                            featureToRemoveIfNeeded = oldFeature;
                        }
                    }

                    if(!isSolid && subD.SubDExec.FeatureType == SolidworksFeatureType.PowerBody)
                    {
                        if(typeName == "RefSurface")
                        {
                            GlobalFramework.UICallback.DisplayMessage("Resulting object changed from an open surface to a closed solid. Switching Surface to a Body type.", "");
                            bEditingFeature = false;
                            featureToRemoveIfNeeded = oldFeature;
                        }
                    }
                }

                if(optProgressDisplay != null)
                {
                    optProgressDisplay.worker.ReportProgress(50);
                }

                // A new feature is created only when there was none or when a check above queued
                // the old one for removal; otherwise the existing feature is kept and refreshed
                // further down.
                if(!bEditingFeature)
                {
                    //Create the new body feature
                    if(subD.SubDExec.FeatureType == SolidworksFeatureType.PowerBody)
                    {
                        // Only the first stored body becomes a body feature: the loop ends with
                        // break after one pass, and it returns false if no feature could be made.
                        foreach(var swBody in subD.ConvertedSWBodies)
                        {
                            var body = swBody as Body2;

                            PartDoc part = modDocPart as PartDoc;
                            // CreateFeatureFromBody3 with the check option turns the body into a
                            // part feature, which then becomes the SubD's editing feature.
                            Feature ourFeature = part.CreateFeatureFromBody3(body, false, (int)swCreateFeatureBodyOpts_e.swCreateFeatureBodyCheck);

                            if(ourFeature == null)
                            {
                                return false;
                            }

                            subD.EditingFeature = ourFeature;

                            IwVector3d ourOrigin = new IwVector3d(0, 0, 0);
                            IwVector3d ourXAxis = new IwVector3d(0, 0, 0);
                            IwVector3d ourYAxis = new IwVector3d(0, 0, 0);

                            // The origin and axes computed from the new feature become the SubD's
                            // node placement.
                            SwUtilities.CalculateFeatureNodePlacement(ourFeature, out ourOrigin, out ourXAxis, out ourYAxis);

                            IwAxis2Placement placement = new IwAxis2Placement(ourYAxis, ourOrigin, ourXAxis);
                            subD.NodePlacement = placement;

                            // An empty name falls back to PwrBody, and GetNextAvailableDisplayName
                            // appends a number to it, e.g. PwrBody3.
                            if(displayName == "")
                            {
                                displayName = "PwrBody";
                            }

                            string originalDisplayName = GetNextAvailableDisplayName(swNameType_e.swBodyName, displayName, subD);
                            ourFeature.Name = originalDisplayName;

                            ModelDoc2 ourModDoc = modDocPart;
                            // The feature's persistent reference is stored both on the SubD and in
                            // the active part context's feature context.
                            byte[] pid = ourModDoc.Extension.GetPersistReference3(ourFeature);
                            subD.FeaturePid = pid;
                            SubdivisionEditor.Addin.ContextDocMgr.ActivePartContext.FeatureContext.SetFeaturePid(pid);
                            break;
                        }
                    }
                    else
                    {
                        // Macro feature path (plain, shell or thicken, per the constructor flags).
                        // InitialConversion already records the persistent ID, so only the editing
                        // feature and placement are set here.
                        var ourFeature = InitialConversion(displayName, true, subD);

                        if(ourFeature == null)
                        {
                            return false;
                        }

                        subD.EditingFeature = ourFeature;

                        IwVector3d ourOrigin = new IwVector3d(0, 0, 0);
                        IwVector3d ourXAxis = new IwVector3d(0, 0, 0);
                        IwVector3d ourYAxis = new IwVector3d(0, 0, 0);

                        SwUtilities.CalculateFeatureNodePlacement(ourFeature, out ourOrigin, out ourXAxis, out ourYAxis);

                        IwAxis2Placement placement = new IwAxis2Placement(ourYAxis, ourOrigin, ourXAxis);
                        subD.NodePlacement = placement;

                    }
                }

                Feature newFeature = subD.EditingFeature as Feature;

                // The new or kept feature must resolve to a persistent reference in the active
                // document; a null reference asserts and returns false.
                byte[] pidNew = SubdivisionEditor.Addin.ActiveModDoc.Extension.GetPersistReference3(newFeature);

                if(pidNew == null)
                {
                    IwAssert.Fails();
                    return false;
                }

                string typeName2 = newFeature.GetTypeName2();

                if(optProgressDisplay != null)
                {
                    optProgressDisplay.worker.ReportProgress(60);
                }

                // Re-applies the macro feature's own definition through ModifyDefinition, using
                // the assembly and its edit target component when an assembly document is given
                // and the part otherwise.
                if(typeName2 == "MacroFeature")
                {
                    object definition = newFeature.GetDefinition();

                    if(modDocAssem != null)
                    {
                        Component2 editTargetComponent = ((AssemblyDoc)modDocAssem).GetEditTargetComponent();
                        newFeature.ModifyDefinition(definition, modDocAssem, editTargetComponent);
                    }
                    else
                    {
                        newFeature.ModifyDefinition(definition, modDocPart, null);
                    }
                }

                if(optProgressDisplay != null)
                {
                    optProgressDisplay.worker.ReportProgress(70);
                }

                // Only a newly created feature triggers the assembly bounding-box update and
                // clears the assembly selection.
                if(!bEditingFeature && modDocAssem != null)
                {
                    ((AssemblyDoc)modDocAssem).UpdateBox();	//Bug #2891
                    modDocAssem.ClearSelection2(true);
                }

                // The superseded feature is deleted only after its replacement exists.
                // Global.OpenContext is cleared around EditDelete and restored afterwards, and the
                // add-in's saved active document is refreshed from the application's current one.
                if(featureToRemoveIfNeeded != null)
                {
                    featureToRemoveIfNeeded.Select2(false, 0);

                    Teltazo.VPGATopLevelObjects.PlatformContext storeOpenContext = Teltazo.VPGATopLevelObjects.Global.OpenContext;
                    Teltazo.VPGATopLevelObjects.Global.OpenContext = null;
                    modDocPart.EditDelete();
                    Teltazo.VPGATopLevelObjects.Global.OpenContext = storeOpenContext;
                    SubdivisionEditor.Addin.SavedActiveDoc = SubdivisionEditor.Addin.iSwApp.ActiveDoc;
                }

                if(optProgressDisplay != null)
                {
                    optProgressDisplay.worker.ReportProgress(100);
                }
            }

            // Turns graphics updates back on after InitialConversion switched them off; each path
            // that reaches this line leaves them enabled.
            Cleanup();

            if(optProgressDisplay != null)
            {
                optProgressDisplay.worker.ReportProgress(100);
            }

            return true;
        }

        /// <summary>
        /// Returns a SolidWorks surface for the B-spline, created on body when one is given and
        /// through the modeler otherwise, or null when neither can be used. Bilinear patches, with
        /// degree 1 and two control points in both directions, become planar surfaces and set
        /// isPlane. Other surfaces, and bilinear patches whose plane could not be created, are
        /// rebuilt from knots, control points and weights.
        /// </summary>
        Surface ConvertIwSurfaceToSwSurface(IwBSplineSurface surface, out bool isPlane, Body2 body = null)
        {
            isPlane = false;

            if(surface.GetDegree(IwSrfParamType.IW_SP_U) == 1 && surface.GetDegree(IwSrfParamType.IW_SP_V) == 1 &&
               surface.GetNumberControlPoints(IwSrfParamType.IW_SP_U) == 2 && surface.GetNumberControlPoints(IwSrfParamType.IW_SP_V) == 2)
            {
                IwExtent2d uvDomain = surface.NaturalUVDomain;
                IwVector2d midPt = uvDomain.Evaluate(0.5, 0.5);
                IwVector3d ptAtMidPt = new IwVector3d();
                IwVector3d derivU = new IwVector3d();
                IwVector3d derivV = new IwVector3d();
                surface.Evaluate1stDerivatives(midPt, true, true, ref ptAtMidPt, ref derivU, ref derivV);
                // The product of the U and V first derivatives at the parametric midpoint serves
                // as the plane normal once unitized; the unitized U derivative becomes the X axis
                // for the modeler call.
                IwVector3d nrmlAtMidPt = derivU * derivV;
                nrmlAtMidPt.Unitize();
                derivU.Unitize();
                double[] xAxisVector = new double[] { derivU.x, derivU.y, derivU.z };
                double[] rootPt = new double[] { ptAtMidPt.x, ptAtMidPt.y, ptAtMidPt.z };
                double[] normal = new double[] { nrmlAtMidPt.x, nrmlAtMidPt.y, nrmlAtMidPt.z };
                isPlane = true;
                Surface ourPlaneSurface = null;

                // With a body, only the root point and normal are passed, so the in-plane axes
                // come from CreatePlanarSurface; the modeler variant also receives the X axis.
                if(body != null)
                {
                    ourPlaneSurface = body.CreatePlanarSurface(rootPt, normal) as Surface;
                }
                else
                {
                    Modeler modeler = SubdivisionEditor.Addin.SwApp.GetModeler();

                    if(modeler != null)
                    {
                        ourPlaneSurface = (Surface)modeler.CreatePlanarSurface2(rootPt, normal, xAxisVector);
                    }
                }

                if(ourPlaneSurface != null)
                {
                    SurfaceParameterizationData ourParams = null;
                    // The SolidWorks plane's own parameter ranges are read back so that its center
                    // point and axes can be evaluated and mirrored in an Iw plane.
                    ourParams = ourPlaneSurface.Parameterization2();

                    IwVector2d lower = new IwVector2d(ourParams.UMin, ourParams.VMin);
                    IwVector2d upper = new IwVector2d(ourParams.UMax, ourParams.VMax);
                    IwExtent2d ourExtent2d = new IwExtent2d(lower, upper);
                    IwVector2d centralPointCheck = ourExtent2d.Evaluate(0.5, 0.5);
                    double[] lowerCorner = ourPlaneSurface.Evaluate(ourParams.UMin, ourParams.VMin, 0, 0);
                    double[] upperCorner = ourPlaneSurface.Evaluate(ourParams.UMax, ourParams.VMax, 0, 0);
                    double[] lowerNextCorner = ourPlaneSurface.Evaluate(ourParams.UMax, ourParams.VMin, 0, 0);
                    // First derivatives in U and V are requested at the parameter center; entries
                    // 3 to 5 and 6 to 8 of the result are read as the X and Y axes, and the first
                    // three as the point.
                    double[] centralPoint = ourPlaneSurface.Evaluate(centralPointCheck.x, centralPointCheck.y, 1, 1);
                    IwVector3d lowerEvaluated = new IwVector3d(lowerCorner[0], lowerCorner[1], lowerCorner[2]);
                    IwVector3d upperEvaluated = new IwVector3d(upperCorner[0], upperCorner[1], upperCorner[2]);
                    IwVector3d lowerNextEvaluated = new IwVector3d(lowerNextCorner[0], lowerNextCorner[1], lowerNextCorner[2]);

                    IwVector3d centerPt = new IwVector3d(centralPoint[0], centralPoint[1], centralPoint[2]);
                    IwVector3d centralPtXAxis = new IwVector3d(centralPoint[3], centralPoint[4], centralPoint[5]);
                    IwVector3d centralPtYAxis = new IwVector3d(centralPoint[6], centralPoint[7], centralPoint[8]);
                    centralPtXAxis.Unitize();
                    centralPtYAxis.Unitize();

                    IwBSPlane ourBSplinePlane = null;
                    IwAxis2Placement placement = new IwAxis2Placement(centerPt, centralPtXAxis, centralPtYAxis);
                    // The Iw plane is built from the SolidWorks plane's center point and its
                    // unitized axes.
                    IwBSPlane.CreateCanonical(placement, out ourBSplinePlane);
                    // The surface's owner is taken as the face whose surface is rebuilt below.
                    IwFace faceToReplace = surface.SurfaceOwner as IwFace;

                    IwExtent2d ourExtent = new IwExtent2d();
                    ourExtent.Init();

                    // Four corners of the original patch's domain are projected onto the plane:
                    // min, max, (1,0) and (0,1). The 2D extent grows around their UV images, so
                    // the trimmed plane covers the whole patch.
                    IwVector3d ptXYZ = new IwVector3d();
                    surface.EvaluatePoint(uvDomain.Min, ref ptXYZ);
                    IwVector2d paramUV = new IwVector2d();
                    ourBSplinePlane.DropPoint(ptXYZ, ref paramUV);
                    ourExtent.AddPoint2d(paramUV);

                    surface.EvaluatePoint(uvDomain.Max, ref ptXYZ);
                    ourBSplinePlane.DropPoint(ptXYZ, ref paramUV);
                    ourExtent.AddPoint2d(paramUV);

                    surface.EvaluatePoint(uvDomain.Evaluate(1, 0), ref ptXYZ);
                    ourBSplinePlane.DropPoint(ptXYZ, ref paramUV);
                    ourExtent.AddPoint2d(paramUV);

                    surface.EvaluatePoint(uvDomain.Evaluate(0, 1), ref ptXYZ);
                    ourBSplinePlane.DropPoint(ptXYZ, ref paramUV);
                    ourExtent.AddPoint2d(paramUV);

                    // A relative expansion of 0.01 leaves a margin around the projected corners
                    // before the plane is trimmed to that domain.
                    ourExtent.ExpandRelative(.01);

                    ourBSplinePlane.TrimWithDomain(ourExtent);

                    //Construct a B-Spline surface out of the planar one
                    IwBSplineSurface newBSplineSurface = new IwBSplineSurface(ourBSplinePlane);
                    // All faces converted in parallel belong to the same brep, so the surface
                    // replacement runs under the static lock.
                    lock(s_brepEditLock)
                    {
                        faceToReplace.Brep.ReplaceSurface(faceToReplace, newBSplineSurface, false);
                    }
                    // The SolidWorks plane is returned while the brep face now holds the B-spline
                    // form of the trimmed Iw plane; the caller trims the returned surface with the
                    // face's loops.
                    return ourPlaneSurface;
                }
            }

            // Periodic directions are sent to SolidWorks with a reduced knot vector and one
            // control row fewer, as the blocks below do.
            bool isClosedInU = surface.IsPeriodic(surface.NaturalUVDomain, IwSrfParamType.IW_SP_U, null);
            bool isClosedInV = surface.IsPeriodic(surface.NaturalUVDomain, IwSrfParamType.IW_SP_V, null);

            int numUKnots = surface.GetNumberNaturalKnots(IwSrfParamType.IW_SP_U);
            double[] uKnots = new double[numUKnots];
            // GetKnotsExpert fills indices 0 through count - 1, i.e. the whole natural knot
            // vector.
            surface.GetKnotsExpert(IwSrfParamType.IW_SP_U, 0, numUKnots - 1, uKnots);

            int numVKnots = surface.GetNumberNaturalKnots(IwSrfParamType.IW_SP_V);
            double[] vKnots = new double[numVKnots];
            surface.GetKnotsExpert(IwSrfParamType.IW_SP_V, 0, numVKnots - 1, vKnots);

            int numU = surface.GetNumberControlPoints(IwSrfParamType.IW_SP_U);
            int numV = surface.GetNumberControlPoints(IwSrfParamType.IW_SP_V);

            // For a closed U direction, the knot vector keeps its first value once, drops every
            // other copy of it, and loses its last entry: [0,0,1,2,3,4] becomes [0], then
            // [0,1,2,3,4], then [0,1,2,3].
            if(isClosedInU)
            {
                double knotval = uKnots[0];
                IwTArray<double> uKnotCopy = new IwTArray<double>();

                uKnotCopy.Add(knotval);
                for(int i = 0; i < uKnots.Length; i++)
                {
                    if(uKnots[i] != knotval)
                        uKnotCopy.Add(uKnots[i]);
                }

                uKnotCopy.RemoveLast();
                uKnotCopy.SetSizeExact(uKnotCopy.Size);
                uKnots = uKnotCopy.DataArray;
            }

            // The same reduction is applied to a closed V direction.
            if(isClosedInV)
            {
                double knotval = vKnots[0];
                IwTArray<double> vKnotCopy = new IwTArray<double>();

                vKnotCopy.Add(knotval);
                for(int i = 0; i < vKnots.Length; i++)
                {
                    if(vKnots[i] != knotval)
                        vKnotCopy.Add(vKnots[i]);
                }
                vKnotCopy.RemoveLast();
                vKnotCopy.SetSizeExact(vKnotCopy.Size);
                vKnots = vKnotCopy.DataArray;
            }

            // ControlPoints is indexed [u, v], matching the nested loops below.
            IwVector3d[,] inControlPoints = surface.NurbPointer.ControlPoints;
            double[,] inWeights = null;
            int numValsPerIndex = 3; //3 for Control points; 4 for Homogenous points depending on whether the surface is Rational or not
            // A rational surface switches to four values per point: each coordinate is divided by
            // its weight and the weight is appended. A point (2,4,6) with weight 2 is written as
            // 1, 2, 3, 2.
            if(surface.IsRational())
            {
                inWeights = surface.NurbPointer.Weights;
                numValsPerIndex = 4;
            }

            // Sized for the kept rows only: closed U with 6 points, open V with 4 points and
            // rational data give 4 x 5 x 4 = 80 doubles.
            double[] controlPointsArray = new double[(numV - (isClosedInV ? 1 : 0)) * (numU - (isClosedInU ? 1 : 0)) * numValsPerIndex];
            int conOut = 0;
            // V is the outer loop, so U varies fastest; the last U index is skipped when U is
            // closed and the last V index when V is closed.
            for(int v = 0; v < numV - (isClosedInV ? 1 : 0); v++)
            {
                for(int u = 0; u < numU - (isClosedInU ? 1 : 0); u++)
                {
                    if(inWeights != null)
                    {
                        controlPointsArray[conOut++] = inControlPoints[u, v].x / inWeights[u, v];
                        controlPointsArray[conOut++] = inControlPoints[u, v].y / inWeights[u, v];
                        controlPointsArray[conOut++] = inControlPoints[u, v].z / inWeights[u, v];
                        controlPointsArray[conOut++] = inWeights[u, v];
                    }
                    else
                    {
                        controlPointsArray[conOut++] = inControlPoints[u, v].x;
                        controlPointsArray[conOut++] = inControlPoints[u, v].y;
                        controlPointsArray[conOut++] = inControlPoints[u, v].z;
                    }
                }
            }

            // Orders are degree + 1, so a bicubic surface gives 4 and 4.
            int numUVals = surface.GetDegree(IwSrfParamType.IW_SP_U) + 1;
            int numVVals = surface.GetDegree(IwSrfParamType.IW_SP_V) + 1;

            // Header layout: U order, V order, V point count, U point count, U closed flag, V
            // closed flag, values per point, then 0. The V count comes before the U count.
            int[] structVals = new int[] { numUVals, numVVals, numV - (isClosedInV ? 1 : 0), numU - (isClosedInU ? 1 : 0), Convert.ToInt32(isClosedInU), Convert.ToInt32(isClosedInV), numValsPerIndex, 0 };

            double[] inVals = new double[4];
            // The eight header integers are packed two per double into the four-double header
            // handed to CreateBsplineSurface.
            DoubleIntConv.Pack(structVals[0], structVals[1], out inVals[0]);
            DoubleIntConv.Pack(structVals[2], structVals[3], out inVals[1]);
            DoubleIntConv.Pack(structVals[4], structVals[5], out inVals[2]);
            DoubleIntConv.Pack(structVals[6], structVals[7], out inVals[3]);


            // LoadBreps passes a body and gets a body-bound surface; CreateBodyFromIwBrep passes
            // none and gets one from the modeler.
            if(body != null)
            {
                return body.CreateBsplineSurface(inVals, uKnots, vKnots, controlPointsArray) as Surface;
            }
            else
            {
                Modeler modeler = SubdivisionEditor.Addin.SwApp.GetModeler();
                if(modeler != null)
                {
                    return modeler.CreateBsplineSurface(inVals, uKnots, vKnots, controlPointsArray) as Surface;
                }
            }
            return null;
        }


        /// <summary>
        /// Writes curves into a 3D sketch of the active document. With existingSketch, it edits
        /// that sketch and swaps each old segment for a spline built from the curve at the same
        /// index. Otherwise it opens a new 3D sketch, adds one spline per non-null curve and names
        /// the sketch after ourFeature. Curves used for a replacement are set to null in the
        /// caller's array.
        /// </summary>
        public static Sketch CreateSketchSplines(Feature ourFeature, Feature existingSketch, IwTArray<IwCurve> curves)
        {
            ModelDoc2 modDoc = SubdivisionEditor.Addin.ActiveModDoc;
            SketchManager sketchManager = modDoc.SketchManager;
            // Segments are added directly to the database without display while the sketch is
            // built; the new-sketch branch sets both options back afterwards.
            sketchManager.DisplayWhenAdded = false;
            sketchManager.AddToDB = true;


            if(existingSketch != null)
            {
                modDoc.ClearSelection2(true);
                existingSketch.Select(true);
                // Puts the sketch into edit mode and turns off automatic solving while segments
                // are replaced.
                modDoc.EditSketch();
                modDoc.EditSketchOrSingleSketchFeature();
                sketchManager = modDoc.SketchManager;
                sketchManager.AutoSolve = false;

                //Get the sketch segments in the sketch
                Sketch sketch = (Sketch)existingSketch.GetSpecificFeature2();
                object[] oldSegments = (object[])sketch.GetSketchSegments();
                if(oldSegments != null)
                {
                    modDoc.ClearSelection2(true);
                    for(int ii = 0; ii < oldSegments.Length; ii++)
                    {
                        SketchSegment oldSegment = oldSegments[ii] as SketchSegment;
                        // Old and new segments are paired by index; curves beyond the number of
                        // old segments are not added in this branch, and old segments beyond the
                        // curve count stay non-null and are deleted below.
                        if(ii < curves.Size)
                        {
                            modDoc.ClearSelection2(true);
                            SketchSegment newSketchSegment = CreateSketchSpline(sketchManager, curves[ii]);
                            if(newSketchSegment != null)
                            {
                                curves[ii] = null;
                                modDoc.ClearSelection2(true);
                                oldSegment.Select(true);
                                newSketchSegment.Select(true);
                                sketchManager.SketchReplace(true);
                                oldSegments[ii] = null; //We can't delete it here because it won't let us replace it if this splineis deleted
                            }
                        }
                    }
                    // Only segments that were not replaced are still non-null, so only they are
                    // selected and deleted together with their children.
                    modDoc.ClearSelection2(true);
                    for(int ii = 0; ii < oldSegments.Length; ii++)
                    {
                        SketchSegment oldSegment = oldSegments[ii] as SketchSegment;
                        oldSegment?.Select(true);
                    }
                    modDoc.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children);  //Delete the unnecessary sketch segments
                }

                sketchManager.Insert3DSketch(true);
                existingSketch.DeSelect();
                modDoc.ClearSelection2(true);
                return sketch;
            }
            else
            {
                //Create a new sketch based on the IwCurves
                sketchManager.Insert3DSketch(false);
                Sketch oneSketch = null;
                IwTArray<SketchSegment> sketchSegments = new IwTArray<SketchSegment>();

                // Null entries, such as curves consumed by an earlier replacement, are skipped;
                // the sketch is taken from the last segment added.
                for(int ii = 0; ii < curves.Size; ii++)
                {
                    if(curves[ii] != null)
                    {
                        SketchSegment newSketchSegment = CreateSketchSpline(sketchManager, curves[ii]);
                        sketchSegments.Add(newSketchSegment);
                        oneSketch = newSketchSegment.GetSketch();
                    }
                }

                modDoc.ClearSelection2(true);
                sketchManager.Insert3DSketch(true);
                sketchManager.AddToDB = false;
                sketchManager.DisplayWhenAdded = true;

                modDoc.ClearSelection2(true);


                if(existingSketch == null)
                {
                    // With no non-null curves, oneSketch stays null, the cast gives null and the
                    // method returns null.
                    Feature sketchFeature = (Feature)oneSketch;
                    if(sketchFeature != null)
                    {
                        // The sketch is named "<feature name>-TrimSketch", with SwUtilities
                        // supplying the next free name.
                        sketchFeature.Name = SwUtilities.GetNextAvailableName(swNameType_e.swFeatureName, ourFeature.Name + "-TrimSketch");
                        return oneSketch;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Creates a spline in the sketch from the supplied curve.
        /// </summary>
        /// <param name="sketchMgr"></param>
        /// <param name="curve"></param>
        /// <returns></returns>
        public static SketchSegment CreateSketchSpline(ISketchManager sketchMgr, IwCurve curve)
        {
            // Handles B-spline curves and lines, rebuilding lines as B-spline segments; other
            // curve types produce empty data. The parameter array holds four header values (the
            // literal 3, the adjusted knot count, the control-point count and the periodic flag),
            // followed by the knots and then x, y and z of each control point.
            IwLine ourLine = null;

            int numKnots = 0;
            int numControlPoints = 0;

            IwBSplineCurve flattenedCurve = curve as IwBSplineCurve;

            if(flattenedCurve != null)
            {
                // Buffer sizes come from the original curve; a line contributes its own natural
                // knots and two control points.
                numKnots += flattenedCurve.NumberNaturalKnots;
                numControlPoints += flattenedCurve.NumberControlPoints;
            }
            else
            {
                ourLine = curve as IwLine;

                if(ourLine != null)
                {
                    numKnots += ourLine.NumberNaturalKnots;
                    numControlPoints += 2;
                }
            }

            double[] knotvalues = new double[numKnots];
            double[] pointvalues = new double[numControlPoints * 3];

            int kk = 0;
            int closed = 0;
            int numAdjustedKnots = 0;
            int numKnotValues = 0;
            int structValstCnt = 0;
            if(ourLine != null)
            {
                IwVector3d start = new IwVector3d();
                IwVector3d end = new IwVector3d();
                ourLine.GetEnds(ref start, ref end);
                // Lines are replaced by an equivalent B-spline segment so that both kinds share
                // the code below.
                IwBSplineCurve.CreateLineSegment(3, start, end, ref flattenedCurve);
            }

            if(flattenedCurve != null)
            {
                int numCurveKnots = flattenedCurve.NumberNaturalKnots;
                double[] curveKnots = new double[numCurveKnots];
                flattenedCurve.GetKnotsExpert(0, numCurveKnots - 1, curveKnots);
                int numCurveControlPoints = flattenedCurve.NumberControlPoints;

                closed = flattenedCurve.IsPeriodic() ? 1 : 0;
                // The adjusted knot count is natural knots minus control points plus the closed
                // flag: 8 knots and 4 points on an open curve give 4, and 10 knots and 7 points on
                // a periodic curve give 4.
                numAdjustedKnots = numCurveKnots - numCurveControlPoints + closed;

                // Periodic curves drop repeated copies of the first knot and the last knot entry,
                // plus one control point, as in the surface conversion.
                if(closed == 1)
                {
                    double knotval = curveKnots[0];
                    IwTArray<double> knotCopy = new IwTArray<double>();
                    knotCopy.Add(knotval);
                    for(int ii = 0; ii < curveKnots.Length; ii++)
                    {
                        if(curveKnots[ii] != knotval)
                            knotCopy.Add(curveKnots[ii]);
                    }

                    knotCopy.RemoveLast();
                    knotCopy.SetSizeExact(knotCopy.Size);
                    curveKnots = knotCopy.DataArray;
                    numCurveControlPoints--;
                }

                numKnotValues = curveKnots.Length;
                structValstCnt = numCurveControlPoints;

                curveKnots.CopyTo(knotvalues, kk);

                IwVector3d[] xyzCurveControlPts = flattenedCurve.NurbsCurve.ControlPoints;
                int ptIdx = 0;
                for(int ii = 0; ii < numCurveControlPoints; ii++)
                {
                    pointvalues[ptIdx++] = xyzCurveControlPts[ii].x;
                    pointvalues[ptIdx++] = xyzCurveControlPts[ii].y;
                    pointvalues[ptIdx++] = xyzCurveControlPts[ii].z;
                }
            }

            int[] values = new int[] { 3, numAdjustedKnots, structValstCnt, closed };

            double[] inValues = new double[4 + numKnots + (numControlPoints * 3)];

            // The header's last value comes from the input curve's periodicity, while the closed
            // flag used for the counts comes from the B-spline form.
            double isCircle = 0;
            if(curve.IsPeriodic())
            {
                isCircle = 1;
            }

            inValues[0] = (double)3;
            inValues[1] = (double)numAdjustedKnots;
            inValues[2] = (double)structValstCnt;
            inValues[3] = (double)isCircle;
            int cntr = 4;
            // The reduced knot list is copied after the four header values, followed by the kept
            // control points.
            for(int ii = 0; ii < (numKnotValues); ii++)
            {
                inValues[cntr + ii] = knotvalues[ii];
            }
            cntr = cntr + (numKnotValues);

            for(int vcv = 0; vcv < (structValstCnt * 3); vcv++)
            {
                inValues[cntr + vcv] = pointvalues[vcv];
            }

            return sketchMgr.CreateSplineByEqnParams(inValues);
        }

        /// <summary>
        /// Converts an IwCurve to a SolidWorks Curve
        /// </summary>
        /// <param name="curve"></param>
        /// <returns></returns>
        Curve ConvertIwCurveToSwCurve(IwCurve curve, Body2 body = null)
        {
            // Builds a SolidWorks B-spline curve on body through AddProfileBspline, or through the
            // modeler when no body is given. It returns null if neither can be used or if the
            // curve is neither a B-spline nor a line.
            Curve modCurve = null;


            Modeler modeler = SubdivisionEditor.Addin.SwApp.GetModeler();

            IwLine ourLine = null;

            if(modeler != null || body != null)
            {
                int numKnots = 0;
                int numControlPoints = 0;

                IwBSplineCurve flattenedCurve = curve as IwBSplineCurve;

                if(flattenedCurve != null)
                {
                    numKnots += flattenedCurve.NumberNaturalKnots;
                    numControlPoints += flattenedCurve.NumberControlPoints;
                }
                else
                {
                    ourLine = curve as IwLine;

                    if(ourLine != null)
                    {
                        numKnots += ourLine.NumberNaturalKnots;
                        numControlPoints += 2;
                    }
                }

                double[] knotvalues = new double[numKnots];
                // Two values per control point: only x and y are copied below.
                double[] pointvalues = new double[numControlPoints * 2];

                int kk = 0;
                int closed = 0;
                int numAdjustedKnots = 0;
                int structValstCnt = 0;
                if(ourLine != null)
                {
                    IwVector3d start = new IwVector3d();
                    IwVector3d end = new IwVector3d();
                    ourLine.GetEnds(ref start, ref end);
                    IwBSplineCurve.CreateLineSegment(3, start, end, ref flattenedCurve);
                }

                if(flattenedCurve != null)
                {
                    int numCurveKnots = flattenedCurve.NumberNaturalKnots;
                    double[] curveKnots = new double[numCurveKnots];
                    flattenedCurve.GetKnotsExpert(0, numCurveKnots - 1, curveKnots);
                    int numCurveControlPoints = flattenedCurve.NumberControlPoints;

                    closed = flattenedCurve.IsPeriodic() ? 1 : 0;
                    numAdjustedKnots = numCurveKnots - numCurveControlPoints + closed;

                    if(closed == 1)
                    {
                        double knotval = curveKnots[0];
                        IwTArray<double> knotCopy = new IwTArray<double>();
                        knotCopy.Add(knotval);
                        for(int ii = 0; ii < curveKnots.Length; ii++)
                        {
                            if(curveKnots[ii] != knotval)
                                knotCopy.Add(curveKnots[ii]);
                        }

                        knotCopy.RemoveLast();
                        knotCopy.SetSizeExact(knotCopy.Size);
                        curveKnots = knotCopy.DataArray;
                        numCurveControlPoints--;
                    }

                    structValstCnt = numCurveControlPoints;

                    curveKnots.CopyTo(knotvalues, kk);

                    IwVector3d[] xyzCurveControlPts = flattenedCurve.NurbsCurve.ControlPoints;
                    int ptIdx = 0;
                    for(int ii = 0; ii < numCurveControlPoints; ii++)
                    {
                        pointvalues[ptIdx++] = xyzCurveControlPts[ii].x;
                        pointvalues[ptIdx++] = xyzCurveControlPts[ii].y;
                    }
                }

                // The unpacked integer header (3, adjusted knots, point count, closed flag) is
                // what both creation calls receive.
                int[] values = new int[] { 3, numAdjustedKnots, structValstCnt, closed };
                double[] doubleIntegerValues = new double[2];
                DoubleIntConv.Pack(values[0], values[1], out doubleIntegerValues[0]);
                DoubleIntConv.Pack(values[2], values[3], out doubleIntegerValues[1]);

                if(body == null)
                {
                    modCurve = modeler.CreateBsplineCurve(values, knotvalues, pointvalues);
                }
                else
                {
                    modCurve = body.AddProfileBspline(values, knotvalues, pointvalues);
                }
            }

            return modCurve;
        }

        /// <summary>
        /// Adds the UV Trim curves to the provided Surface based upon the data and values of the IwFace.
        /// </summary>
        /// <param name="face"></param>
        /// <param name="surf"></param>
        void AddUVTrimCurves(IwFace face, Surface surf)
        {
            // Reads the face's trim boundary as 2D parameter-space curves grouped into loops and
            // adds each loop to surf through AddTrimmingLoop2. The periodic UV domain is passed as
            // U min, U max, V min, V max. A null face or a non-B-spline face surface leaves surf
            // untouched.
            if(face == null)
                return;

            IwBSplineSurface faceSurf = face.Surface as IwBSplineSurface;

            if(faceSurf == null)
                return;

            IwPeriodicUVDomain uvDomain = faceSurf.PeriodicUVDomain;

            double[] uvDomainArray = new double[] { uvDomain.Min.x, uvDomain.Max.x, uvDomain.Min.y, uvDomain.Max.y };

            IwTArray<int> loopUseCounts = new IwTArray<int>();
            IwTArray<IwCurve> curves = new IwTArray<IwCurve>();

            // curves holds all loops back to back, and loopUseCounts[i] says how many curves loop
            // i owns, so the loops are walked with the running offset jCnt.
            face.CreateOrientedTrimBoundary(true, false, loopUseCounts, curves);

            int curveCount = curves.Size;
            int numKnots = 0;
            int numControlPoints = 0;

            // The first pass only sizes the shared knot and point buffers for all curves together;
            // each loop then fills them again from index 0.
            for(int ii = 0; ii < curveCount; ii++)
            {
                IwBSplineCurve flattenedCurve = curves[ii] as IwBSplineCurve;

                if(flattenedCurve != null)
                {
                    numKnots += flattenedCurve.NumberNaturalKnots;
                    numControlPoints += flattenedCurve.NumberControlPoints;
                }
                else
                {
                    var ourLine = curves[ii] as IwLine;

                    if(ourLine != null)
                    {
                        numKnots += ourLine.NumberNaturalKnots;
                        numControlPoints += 2;
                    }
                }
            }

            double[] knotvalues = new double[numKnots];
            double[] pointvalues = new double[numControlPoints * 2];

            int jCnt = 0;

            for(int ii = 0; ii < loopUseCounts.Size; ii++)
            {
                curveCount = loopUseCounts[ii];

                int[] degrees = new int[curveCount];
                int[] ctrlPointDims = new int[curveCount];
                int[] closed = new int[curveCount];
                int[] knotCounts = new int[curveCount];
                int[] pointCounts = new int[curveCount];

                int numLoopKnots = 0;
                int numLoopControlPoints = 0;

                // kk and pt restart at 0 for every loop, so knotvalues and pointvalues hold only
                // the current loop's data at their start.
                int kk = 0;
                int pt = 0;

                for(int cc = 0; cc < curveCount; cc++)
                {
                    IwBSplineCurve lineOrArcValsOGx = null;
                    IwLine ln = curves[cc + jCnt] as IwLine;

                    if(ln != null)
                    {
                        IwVector3d min = new IwVector3d();
                        IwVector3d max = new IwVector3d();
                        ln.GetEnds(ref min, ref max);

                        // Line curves become B-spline segments before their knots and points are
                        // read.
                        IwBSplineCurve.CreateLineSegment(2, min, max, ref lineOrArcValsOGx);
                    }
                    else
                    {
                        lineOrArcValsOGx = curves[cc + jCnt] as IwBSplineCurve;
                    }

                    if(lineOrArcValsOGx != null)
                    {

                        int count2 = lineOrArcValsOGx.NumberNaturalKnots;
                        double[] temp = new double[count2];
                        lineOrArcValsOGx.GetKnotsExpert(0, count2 - 1, temp);

                        int pointCount = lineOrArcValsOGx.NumberControlPoints;

                        // degrees[cc] is the natural-knot count minus the control-point count: 6
                        // knots and 4 points give 2.
                        degrees[cc] = count2 - pointCount;

                        // Rational curves are flagged with 3 values per point and others with 2;
                        // only u and v are written to pointvalues.
                        ctrlPointDims[cc] = lineOrArcValsOGx.IsRational ? 3 : 2;
                        closed[cc] = lineOrArcValsOGx.IsPeriodic() ? 1 : 0;
                        // Periodic trim curves get the same knot reduction as surfaces, plus one
                        // control point fewer.
                        if(closed[cc] == 1)
                        {
                            double knotval = temp[0];
                            IwTArray<double> temp2 = new IwTArray<double>();
                            temp2.Add(knotval);
                            for(int mm = 0; mm < temp.Length; mm++)
                            {
                                if(temp[mm] != knotval)
                                    temp2.Add(temp[mm]);
                            }

                            temp2.RemoveLast();
                            temp2.SetSizeExact(temp2.Size);
                            temp = temp2.DataArray;
                            pointCount--;
                        }

                        knotCounts[cc] = temp.Length;
                        numLoopKnots += knotCounts[cc];

                        pointCounts[cc] = pointCount;
                        numLoopControlPoints += pointCounts[cc];

                        temp.CopyTo(knotvalues, kk);
                        kk += temp.Length;

                        IwVector3d[] xyzPt = lineOrArcValsOGx.NurbsCurve.ControlPoints;
                        for(int ee = 0; ee < pointCount; ee++)
                        {
                            pointvalues[pt++] = xyzPt[ee].x;
                            pointvalues[pt++] = xyzPt[ee].y;
                        }
                    }
                }

                // scVal2 and scVal3 copy exactly the current loop's prefix of the shared buffers.
                // Two curves with 5 and 4 knots and 3 and 2 points give 9 knots and 10
                // coordinates.
                double[] scVal2 = new double[numLoopKnots];
                double[] scVal3 = new double[numLoopControlPoints * 2];

                for(int ww = 0; ww < numLoopKnots; ww++)
                {
                    scVal2[ww] = knotvalues[ww];
                }
                for(int ee = 0; ee < numLoopControlPoints * 2; ee++)
                {
                    scVal3[ee] = pointvalues[ee];
                }

                // A rejected loop only asserts; later loops are still added.
                if(!surf.AddTrimmingLoop2(curveCount,
                                          degrees,
                                          ctrlPointDims,
                                          closed,
                                          knotCounts,
                                          pointCounts,
                                          scVal2,
                                          scVal3,
                                          uvDomainArray))
                {
                    IwAssert.Fails();
                }

                // Moves the offset into curves past the loop just handled.
                jCnt += loopUseCounts[ii];
            }
        }

        /// <summary>
        /// Adds the 3D Trim curves to the provided Surface based upon the data and values of the IwFace.
        /// </summary>
        /// <param name="face"></param>
        /// <param name="surf"></param>
        void Add3DTrimCurves(IwFace face, Surface surf)
        {
            // Reads the face's oriented boundary as 3D model-space curves and adds all of them to
            // surf in a single AddTrimmingLoop2 call, three coordinates per control point.
            IwBSplineSurface surface = face.Surface as IwBSplineSurface;
            IwPeriodicUVDomain swDomain = surface.PeriodicUVDomain;
            double[] uvDomain = new double[] { swDomain.Min.x, swDomain.Max.x, swDomain.Min.y, swDomain.Max.y };

            IwTArray<IwCurve> curves = new IwTArray<IwCurve>();
            IwTArray<IwCurve> ourSurfTrims = new IwTArray<IwCurve>();
            IwTArray<IwOrientationType> uvDir = new IwTArray<IwOrientationType>();
            IwTArray<int> nTr = new IwTArray<int>();

            face.CreateOriented3DTrimBoundary(nTr, curves); //this takes forever


            int numCurves = curves.Size;
            int numKnots = 0;
            int numControlPoints = 0;

            // This first pass sizes the knot and coordinate buffers for all curves together.
            for(int ii = 0; ii < numCurves; ii++)
            {
                IwBSplineCurve flattenedCurve = curves[ii] as IwBSplineCurve;

                if(flattenedCurve != null)
                {
                    numKnots += flattenedCurve.NumberNaturalKnots;
                    numControlPoints += flattenedCurve.NumberControlPoints;
                }
                else
                {
                    var ourLine = curves[ii] as IwLine;

                    if(ourLine != null)
                    {
                        numKnots += ourLine.NumberNaturalKnots;
                        numControlPoints += 2;
                    }
                }
            }

            double[] knotvalues = new double[numKnots];
            double[] xyz = new double[numControlPoints * 3];

            int[] numTrimDegrees = new int[numCurves];
            int[] numCtrlPointDims = new int[numCurves];
            int[] closedCurves = new int[numCurves];
            int[] knotsPerTrimLoop = new int[numCurves];
            int[] controlPointsPerLoop = new int[numCurves];

            int kk = 0;
            int xcnt = 0;

            for(int ii = 0; ii < numCurves; ii++)
            {
                IwBSplineCurve lineOrArcValsOG = null;
                IwLine ln = curves[ii] as IwLine;

                if(ln != null == true)
                {
                    IwVector3d min = new IwVector3d();
                    IwVector3d max = new IwVector3d();
                    ln.GetEnds(ref min, ref max);
                    IwBSplineCurve.CreateLineSegment(3, min, max, ref lineOrArcValsOG);
                }
                else
                {
                    lineOrArcValsOG = curves[ii] as IwBSplineCurve;
                }

                if(lineOrArcValsOG != null)
                {
                    int count = lineOrArcValsOG.NumberNaturalKnots;
                    double[] temp = new double[count];
                    lineOrArcValsOG.GetKnotsExpert(0, count - 1, temp);
                    int pointCount = lineOrArcValsOG.NumberControlPoints;

                    numTrimDegrees[ii] = count - pointCount;

                    // The first curve's dimension entry is stored negated (-3 or -2), and every
                    // later one positive.
                    if(ii == 0)
                    {
                        numCtrlPointDims[ii] = lineOrArcValsOG.IsRational ? -3 : -2;
                    }
                    else
                    {
                        numCtrlPointDims[ii] = lineOrArcValsOG.IsRational ? 3 : 2;
                    }
                    closedCurves[ii] = lineOrArcValsOG.IsPeriodic() ? 1 : 0;


                    if(closedCurves[ii] == 1)
                    {

                        double knotValue = temp[0];
                        IwTArray<double> knotTemp = new IwTArray<double>();

                        knotTemp.Add(knotValue);
                        for(int i = 0; i < temp.Length; i++)
                        {
                            if(temp[i] != knotValue)
                                knotTemp.Add(temp[i]);
                        }

                        knotTemp.RemoveLast();
                        knotTemp.SetSizeExact(knotTemp.Size);

                        temp = knotTemp.DataArray;

                        pointCount--;
                    }

                    knotsPerTrimLoop[ii] = temp.Length;
                    controlPointsPerLoop[ii] = pointCount;

                    temp.CopyTo(knotvalues, kk);
                    kk += temp.Length;

                    IwVector3d[] xyzCurveControlPts = lineOrArcValsOG.NurbsCurve.ControlPoints;
                    for(int mm = 0; mm < pointCount; mm++)
                    {
                        xyz[xcnt++] = xyzCurveControlPts[mm].x;
                        xyz[xcnt++] = xyzCurveControlPts[mm].y;
                        xyz[xcnt++] = xyzCurveControlPts[mm].z;
                    }
                }
            }

            // All curves are passed in one call with numCurves entries and the full knot and
            // coordinate buffers.
            if(!surf.AddTrimmingLoop2(numCurves,
                                      numTrimDegrees,
                                      numCtrlPointDims,
                                      closedCurves,
                                      knotsPerTrimLoop,
                                      controlPointsPerLoop,
                                      knotvalues,
                                      xyz,
                                      uvDomain))
            {
                IwAssert.Fails("Failed to add trimming loop");
            }
        }

        /// <summary>
        /// Describes the whole brep to Modeler.CreateBrepBody as flat topology tables. Each shell,
        /// face, loop, edge and vertex gets an index in swEdgeCounts, whose entry is a kind code
        /// (5, 4, 3, 2 and 1 respectively). Each parent-child link adds one entry to swEdges
        /// (parent index), sets (child index) and points (sense). Returns null for a null brep or
        /// when the active document is not a part.
        /// </summary>
        Body2 CreateBodyFromIwBrep(IwBrep brep)
        {
            if(brep == null)
                return null;

            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            IwTrimmingTools.SplitAtSeams(brep.Tolerance, brep, faces);
            PartDoc part = SubdivisionEditor.Addin.ActiveModDoc as PartDoc;
            if(part == null)
            {
                return null;
            }

            Body2 body = part.CreateNewBody() as Body2;
            Modeler modeler = SubdivisionEditor.Addin.SwApp.GetModeler();

            IwTArray<IwShell> shells = new IwTArray<IwShell>();
            IwTArray<IwFace> iwFaces = new IwTArray<IwFace>();
            IwTArray<IwVertex> iwVertices = new IwTArray<IwVertex>();
            IwTArray<IwEdge> iwEdges = new IwTArray<IwEdge>();
            IwTArray<IwLoop> iwLoops = new IwTArray<IwLoop>();

            IwTArray<Curve> swCurves = new IwTArray<Curve>();
            IwTArray<Surface> swSurfaces = new IwTArray<Surface>();
            IwTArray<double> vertTols = new IwTArray<double>();
            IwTArray<double> vertPoints = new IwTArray<double>();

            // Edges and vertices shared by several loops or faces are entered once; the
            // dictionaries map each to its table index so later links reuse it.
            Dictionary<IwVertex, int> vertexDictionary = new Dictionary<IwVertex, int>();
            Dictionary<IwEdge, int> edgeDictionary = new Dictionary<IwEdge, int>();

            IwTArray<int> swEdgeCounts = new IwTArray<int>();
            IwTArray<int> swEdges = new IwTArray<int>();
            IwTArray<int> sets = new IwTArray<int>();
            IwTArray<int> points = new IwTArray<int>();
            IwTArray<double> edgeTols = new IwTArray<double>();

            brep.GetShells(shells);

            for(int ll = 0; ll < shells.Size; ll++)
            {
                // faceCount holds this shell's own index, read before its code is appended; the
                // shell's faces link to it.
                int faceCount = swEdgeCounts.Size;
                swEdgeCounts.Add(5);

                shells[ll].GetFaces(iwFaces);

                for(int jj = 0; jj < iwFaces.Size; jj++)
                {
                    IwFace face = iwFaces[jj];

                    if(face != null)
                    {
                        int surfaceCount = swEdgeCounts.Size;
                        // Face link: parent shell, child face, sense 0.
                        swEdges.Add(faceCount);
                        sets.Add(surfaceCount);
                        points.Add(0);
                        swEdgeCounts.Add(4);

                        IwBSplineSurface iwBSplineSurface = face.Surface as IwBSplineSurface;
                        bool isPlane = false;
                        // Face surfaces are created through the modeler, since no body is passed;
                        // a null result is not added, so swSurfaces can be shorter than the number
                        // of faces.
                        Surface swSurface = ConvertIwSurfaceToSwSurface(iwBSplineSurface, out isPlane);
                        if(swSurface != null)
                        {
                            swSurfaces.Add(swSurface);
                        }

                        face.GetLoops(iwLoops);

                        IwLoopuse loopuse1 = default(IwLoopuse);
                        IwLoopuse loopuse2 = default(IwLoopuse);

                        for(int hh = 0; hh < iwLoops.Size; hh++)
                        {
                            int loopCount = swEdgeCounts.Size;

                            // Loop link: parent face, child loop, sense 0.
                            swEdges.Add(surfaceCount);
                            sets.Add(loopCount);
                            points.Add(0);
                            swEdgeCounts.Add(3);

                            iwLoops[hh].GetEdges(iwEdges);
                            iwLoops[hh].GetLoopuses(ref loopuse1, ref loopuse2);

                            int loopOrientation = 1;

                            // The loop orientation is the sense of every edge link in this loop:
                            // 1, or -1 when the first loopuse is opposite.
                            if(loopuse1.Orientation == IwOrientationType.IW_OT_OPPOSITE)
                            {
                                loopOrientation = -1;
                            }

                            for(int uu = 0; uu < iwEdges.Size; uu++)
                            {
                                IwEdge iwEdge = iwEdges[uu];

                                if(iwEdge != null)
                                {
                                    points.Add(loopOrientation);
                                    swEdges.Add(loopCount);

                                    // The first time an edge is seen, its code, tolerance and
                                    // curve are appended; its index is the table size at that
                                    // moment.
                                    if(!edgeDictionary.ContainsKey(iwEdges[uu]))
                                    {
                                        edgeDictionary.Add(iwEdge, swEdgeCounts.Size);
                                        swEdgeCounts.Add(2);
                                        edgeTols.Add(iwEdge.Tolerance);

                                        // Edge curves are created on the new body through
                                        // ConvertIwCurveToSwCurve.
                                        var swCurve = ConvertIwCurveToSwCurve(iwEdge.Curve, body);
                                        if(swCurve != null)
                                        {
                                            swCurves.Add(swCurve);
                                        }
                                    }

                                    int swEdgeSize = edgeDictionary[iwEdge];
                                    sets.Add(swEdgeSize);

                                    IwVertex iwVertex = iwEdge.StartVertex;

                                    // Vertex links (parent edge, child vertex, sense 0) are added
                                    // for the start vertex and, below, for the end vertex.
                                    if(iwVertex != null)
                                    {
                                        swEdges.Add(swEdgeSize);
                                        if(!vertexDictionary.ContainsKey(iwVertex))
                                        {
                                            vertexDictionary.Add(iwVertex, swEdgeCounts.Size);
                                            swEdgeCounts.Add(1);

                                            // Each new vertex adds its tolerance three times and
                                            // its x, y, z, keeping three values per vertex in both
                                            // arrays.
                                            vertTols.Add(iwVertex.Tolerance);
                                            vertTols.Add(iwVertex.Tolerance);
                                            vertTols.Add(iwVertex.Tolerance);

                                            vertPoints.Add(iwVertex.Point.x);
                                            vertPoints.Add(iwVertex.Point.y);
                                            vertPoints.Add(iwVertex.Point.z);
                                        }
                                        sets.Add(vertexDictionary[iwVertex]);
                                        points.Add(0);
                                    }

                                    iwVertex = iwEdge.EndVertex;

                                    if(iwVertex != null)
                                    {
                                        swEdges.Add(swEdgeSize);
                                        if(!vertexDictionary.ContainsKey(iwVertex))
                                        {
                                            vertexDictionary.Add(iwVertex, swEdgeCounts.Size);
                                            swEdgeCounts.Add(1);

                                            vertTols.Add(iwVertex.Tolerance);
                                            vertTols.Add(iwVertex.Tolerance);
                                            vertTols.Add(iwVertex.Tolerance);

                                            vertPoints.Add(iwVertex.Point.x);
                                            vertPoints.Add(iwVertex.Point.y);
                                            vertPoints.Add(iwVertex.Point.z);
                                        }

                                        sets.Add(vertexDictionary[iwVertex]);
                                        points.Add(0);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            int swEdgeArraySize;
            // Every array is trimmed to its used length so that DataArray returns exactly the
            // filled entries.
            swEdgeCounts.SetSizeExact(swEdgeArraySize = swEdgeCounts.Size);
            edgeTols.SetSizeExact(edgeTols.Size);
            vertTols.SetSizeExact(vertTols.Size);
            swCurves.SetSizeExact(swCurves.Size);
            swSurfaces.SetSizeExact(swSurfaces.Size);
            vertPoints.SetSizeExact(vertPoints.Size);
            swEdges.SetSizeExact(swEdges.Size);
            sets.SetSizeExact(sets.Size);
            points.SetSizeExact(points.Size);

            //Convert back to an object



            object[] curvesTemp = swCurves.DataArray;
            // COM object arrays are wrapped in DispatchWrapper so they are marshalled as IDispatch
            // references.
            DispatchWrapper[] curveArray = ObjectArrayToDispatchWrapperArray(curvesTemp);

            object[] surfaceTemp = swSurfaces.DataArray;
            DispatchWrapper[] surfaceArray = ObjectArrayToDispatchWrapperArray(surfaceTemp);

            // swEdges.Size is also the length of sets and points, since every link appends to all
            // three.
            return modeler.CreateBrepBody(2,
                                   swEdgeArraySize,
                                   swEdgeCounts.DataArray,
                                   vertTols.DataArray,
                                   edgeTols.DataArray,
                                   vertPoints.DataArray,
                                   curveArray,
                                   surfaceArray,
                                   swEdges.Size,
                                   swEdges.DataArray,
                                   sets.DataArray,
                                   points.DataArray
                                   );
        }

        /// <summary>
        /// Wraps each element in a DispatchWrapper; GetUpperBound(0) is -1 for an empty array,
        /// which gives an empty result.
        /// </summary>
        DispatchWrapper[] ObjectArrayToDispatchWrapperArray(object[] Objects)
        {
            int dimension = 0;
            dimension = Objects.GetUpperBound(0);
            DispatchWrapper[] wrappedArray = new DispatchWrapper[dimension + 1];
            int i = 0;
            for(i = 0; i <= dimension; i++)
            {
                wrappedArray[i] = new DispatchWrapper(Objects[i]);
            }
            return wrappedArray;
        }

        /// <summary>
        /// Returns 0 for a null brep, otherwise the brep's face count.
        /// </summary>
        private int GetTotalFaceCount(IwBrep brep)
        {
            int totalFaces = 0;
            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            if(brep != null)
            {
                brep.GetFaces(faces);
                totalFaces += faces.Size;
            }

            return totalFaces;
        }

        /// <summary>
        /// Walks the open context's graphic objects and, after showing an error, clears the
        /// FeaturePid of any other SubD that already matches pid, leaving newSubd as the only
        /// holder.
        /// </summary>
        private void CleanOldSubDsWithDuplicatePIDs(VPGASubDObject newSubd, byte[] pid)
        {
            for(int ii = 0; ii < Global.OpenContext.GraphicObjContainer.Children.Count; ii++)
            {
                VPGASubDObject subD = Global.OpenContext.GraphicObjContainer.Children[ii] as VPGASubDObject;
                if(subD != null && subD != newSubd && SwUtilities.DoesSubDPidMatchThisOne(pid, subD))
                {
                    SwUtilities.ShowErrorMessage("Error: PID for new body already exists.  Clearing PID off of the old Subd.");
                    subD.FeaturePid = null;
                }
            }
        }

        /// <summary>
        /// Creates a macro feature for masterSubd, preferring thicken, then shell, then plain, and
        /// passes a null body. It then stores the feature's persistent reference on masterSubd and
        /// in the active part context. Returns null after an assert when the add-in cannot add the
        /// feature.
        /// </summary>
        Feature InitialConversion(string displayName, bool shouldRename, VPGASubDObject masterSubd)
        {
            // Clears the editor's current body ID and stops graphics updates; Cleanup at the end
            // of LoadBreps turns them back on.
            SubdivisionEditor.Addin.SubDEditor.m_currentBodyPID = null;
            SubdivisionEditor.Addin.SubDEditor.EnableGraphicsUpdate = false;

            SwUtilities.GetPartModDoc().ClearSelection2(true);
            Body2 body = null;

            // Macro feature regeneration is suppressed while the feature is added, and the finally
            // block resets it even when a branch returns early.
            SwAddin.SkipRegenerateMacroFeature = true;

            Feature ourFeature;

            try
            {
                if(m_createThickenFeature)
                {
                    if(displayName == "")
                    {
                        displayName = "PowerThicken";
                    }

                    // The feature is added with the still-null body; the bodies for it were stored
                    // on the SubD by LoadBreps.
                    if(!SubdivisionEditor.Addin.AddPowerThickenMacroFeature(body, displayName, out ourFeature))
                    {

                        IwAssert.Fails();
                        return null;
                    }
                }
                else if(m_createShellFeature)
                {
                    if(displayName == "")
                    {
                        displayName = "PowerShell";
                    }

                    if(!SubdivisionEditor.Addin.AddPowerShellMacroFeature(body, displayName, out ourFeature))
                    {

                        IwAssert.Fails();
                        return null;
                    }
                }
                else
                {
                    if(displayName == "")
                    {
                        displayName = "PwrFeature";
                    }
                    if(!SubdivisionEditor.Addin.AddMacroFeature(body, displayName, out ourFeature))
                    {

                        IwAssert.Fails();
                        return null;
                    }
                }
            }
            finally
            {
                SwAddin.SkipRegenerateMacroFeature = false;
            }

            if(ourFeature == null)
            {
                IwAssert.Fails();
                return null;
            }

            VPGASubDObject subDTest = masterSubd;
            ModelDoc2 docTest = SwUtilities.GetPartModDoc();
            byte[] pidInital = docTest.Extension.GetPersistReference3(ourFeature);
            subDTest.FeaturePid = pidInital;
            SubdivisionEditor.Addin.ContextDocMgr.ActivePartContext.FeatureContext.SetFeaturePid(pidInital);

            return ourFeature;
        }


        /// <summary>
        /// Checks to see if the new types created from the SubD B-Splines are of a valid type.
        /// E.g. if the creation of a solid body is made, but the originl object was a surface,
        /// then the feature can't be successfully re-created.
        /// </summary>
        /// <param name="originalBody"></param>
        /// <param name="newBody"></param>
        /// <returns></returns>
        bool IsValidBodyTypeTransition(Body2 originalBody, Body2 newBody, ProgressBar progressDisplay, out bool valid, out bool shouldContinue)
        {
            // Compares solid versus non-solid between the two bodies. With no active document or a
            // null body it returns false and sets both outputs false. Otherwise it returns true,
            // sets valid to whether the kinds match and, on a mismatch, asks a yes/no question;
            // only a YES sets shouldContinue.
            if(SubdivisionEditor.Addin.ActiveModDoc == null) { valid = false; shouldContinue = false; return false; }
            if(originalBody == null || newBody == null) { valid = false; shouldContinue = false; return false; }

            int originalBodyType = ((IBody2)originalBody).GetType();
            var newBodyType = (swBodyType_e)((IBody2)newBody).GetType();

            bool originalBodyIsSolid = originalBodyType == (int)swBodyType_e.swSolidBody;
            bool newBodyIsSolid = newBodyType == swBodyType_e.swSolidBody;

            // Stays 0 when the kinds match, so shouldContinue is false unless the user answered
            // YES to a mismatch warning.
            int messageBoxChoice = 0;

            valid = true;
            if(newBodyIsSolid != originalBodyIsSolid)
            {
                valid = false;
                // SendBack is called on the progress display before the question is shown.
                progressDisplay.SendBack();
                if(newBodyIsSolid)
                {
                    // The warning text depends on direction: surface to solid, or solid to
                    // surface.
                    messageBoxChoice = SubdivisionEditor.Addin.iSwApp.SendMsgToUser2(CommandStrings.SubDNurbs_Err_SurfToSolid, (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbYesNo);
                }
                else
                {
                    messageBoxChoice = SubdivisionEditor.Addin.iSwApp.SendMsgToUser2(CommandStrings.SubDNurbs_Err_SolidToSurf, (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbYesNo);
                }
            }


            shouldContinue = messageBoxChoice == (int)swMessageBoxResult_e.swMbHitYes;

            return true;
        }

        /// <summary>
        /// Selects the first feature returned by the body's GetFeatures and deletes it with default
        /// options, with graphics updates off during the deletion. Does nothing without an active
        /// document.
        /// </summary>
        void DeleteBodyFeature(Body2 body)
        {
            ModelDoc2 modDoc = SubdivisionEditor.Addin.ActiveModDoc;

            if(modDoc == null)
                return;

            SubdivisionEditor.Addin.SubDEditor.EnableGraphicsUpdate = false;
            SelectData selectData = modDoc.SelectionManager.CreateSelectData();
            (((object[])body.GetFeatures())[0] as Feature).Select2(false, -1);

            modDoc.Extension.DeleteSelection2(0);
            SubdivisionEditor.Addin.SubDEditor.EnableGraphicsUpdate = true;
        }

        /// <summary>
        /// Re-enables graphics updates; LoadBreps calls it before its final progress report.
        /// </summary>
        void Cleanup()
        {
            SubdivisionEditor.Addin.SubDEditor.EnableGraphicsUpdate = true;
        }


        /// <summary>
        /// Creates a new name using the next available numeric suffix.
        /// </summary>
        /// <param name="nameType"></param>
        /// <param name="displayName"></param>
        /// <param name="potentialOldChildName"></param>
        /// <returns></returns>
        string GetNextAvailableDisplayName(swNameType_e nameType, string displayName, VPGASubDObject masterSubD, string potentialOldChildName = null)
        {
            // Appends a number to displayName, starting at the SubD's UniqueId when that is
            // positive and at 1 otherwise, and counts upward until FeatureManager reports the name
            // as unused for nameType. For example, PwrBody with UniqueId 3, where PwrBody3 is
            // taken, yields PwrBody4. Without an active document, displayName is returned
            // unchanged and without a number.
            ModelDoc2 modDoc = SubdivisionEditor.Addin.ActiveModDoc;

            if(modDoc == null)
                return displayName;

            int uniqueID = 1;

            if(masterSubD != null && masterSubD.UniqueId > 0)
            {
                uniqueID = masterSubD.UniqueId;
            }

            string tempDisplayName = displayName + uniqueID.ToString();
            while(modDoc.FeatureManager.IsNameUsed((int)nameType, tempDisplayName))
            {
                uniqueID++;
                tempDisplayName = displayName + uniqueID.ToString();
            }

            return tempDisplayName;
        }
    }
}
