using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.NurbConversion;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGATopLevelObjects;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace SolidWorksImporter
{
    public static partial class SwUtilities
    {
        #region Update SubD Surfaces

        // Updates existing surface constrains using current SolidWorks part or assembly 
        // SW surfaces. If the SolidWorks document has changed (all or in part), the
        // SubD will need new Surface Constraints generated to match those of the 
        // current SolidWorks part or assembly.
        // for each subd surface constraint.
        public static IwStatus UpdateSurfaceConstraints(VPGASubDObject subd, out bool identicalGeometry)
        {
        	identicalGeometry = true;
        
        	IwTArray<object> resultIwSurfaces = null;
        	IwTArray<string> surfaceKeys = null;
        	bool cancelled = false;
        
        	// The constraint brep in a VPGA SubD shouldn't be null, so if it is we don't need to check
        	// whether the underlying constraints for the affected edges/faces need updating.
        	if(subd.SubDExec.ConstraintBrep == null)
        		subd.SubDExec.SetConstraintBrep(new IwBrep());
        
        	// The updated geometry is collected in a new brep using the tolerance of the current constraint brep.
        	IwBrep CurrentBrep = new IwBrep();
        	// The new brep uses the old constraint brep's tolerance, so the distance checks below
        	// compare against the same limit.
        	CurrentBrep.SetTolerance(subd.SubDExec.ConstraintBrep.Tolerance);
        	// Loads the surfaces, vertices, and wire edges from an external CAD datasource
        	GlobalFramework.UICallback.GetUpdatedSurfacesForConstraint(subd,
        	                                                           CurrentBrep,
        	                                                           ref cancelled,
        	                                                           ref resultIwSurfaces,
        	                                                           ref surfaceKeys);
        
        	// if there was a cancel, return now.
        	if(cancelled)
        		return IwStatus.IW_STATUS_FAILED;
        
        	IwTArray<IwFace> currentFaces = CurrentBrep.GetFaces();
        	// If the source returns no surfaces and no faces, the constraint brep is cleared and
        	// the call succeeds. identicalGeometry stays true in this case.
        	if(resultIwSurfaces.Size == 0 && currentFaces.Size == 0)
        	{
        		subd.SubDExec.SetConstraintBrep(null);
        		return IwStatus.IW_STATUS_OK;
        	}
        
        	// Separate the surfaces, vertices, and wires into separate sets now, as they might not
        	// have had a 1:1 mapping from the source (API) to the result (NURBS surface constraint).
        	// e.g, the API might give us two equal wires, but the result may have only one.
        	// Surfaces are easy since we dont have hi-freq geometry that would be too complex to send over
        	// So we just split it up for lookup purposes.
        	IwTArray<IwSurface> upSurfaces = new IwTArray<IwSurface>();
        	IwTArray<IwCurve> upCurves = new IwTArray<IwCurve>();
        	IwTArray<IwVertex> upPoints = new IwTArray<IwVertex>();
        	foreach(object surf in resultIwSurfaces)
        	{
        		if(surf is IwSurface)
        			upSurfaces.Add(surf as IwSurface);
        		else if(surf is IwBrep)
        		{
        			IwBrep breph = surf as IwBrep;
        			// Brep results are merged straight into CurrentBrep. Only bare surfaces are
        			// kept in upSurfaces for the lookup.
        			CurrentBrep.MergeBrep(breph, IwMergeOperationType.IW_MO_Union, 0, false);
        		}
        	}
        
        	// Shrinking and trimming happen before wire edges and edge counts are read, so both
        	// reflect the final topology.
        	ShrinkAndTrimReferenceBrep(CurrentBrep);
        
        	IwTArray<IwEdge> tempWireEdges = new IwTArray<IwEdge>();
        	CurrentBrep.GetWireEdges(tempWireEdges);
        
        	foreach(IwEdge edge in tempWireEdges)
        	{
        		upCurves.Add(edge.Curve);
        		upPoints.Add(edge.StartVertex);
        		upPoints.Add(edge.EndVertex);
        	}
        
        	IwTArray<IwEdge> allEdges = CurrentBrep.GetEdges();
        	// Verify the top level topology didn't change by checking the number of edges.  If the number has changed
        	// it is possible that the displayed selection is now invalid. We continue processing even when they have
        	// changed, since we still can update with the data we have.
        	IwTArray<IwEdge> lastEdges = subd.SubDExec.ConstraintBrep.GetEdges();
        	// A different edge count alone marks the geometry as changed. Processing still
        	// continues so the ids can be remapped.
        	if(allEdges.Size != lastEdges.Size)
        		identicalGeometry = false;
        
        	// Replace all the surfaces in the dictionary with the updated versions from "up" siting in the LookupTable.
        	// Get the updated surfaces from the Source brep.
        	GetUpdateSurfaceMap(subd.SubDExec.ConstraintBrep, upSurfaces, upCurves, upPoints, subd.SubDExec.GetAllBrepConstraints(),
        	                    out Dictionary<int, IwSurface> mapLastIDToUpSurface,
        	                    out Dictionary<int, IwCurve> mapLastIDToUpCurve,
        	                    out Dictionary<int, IwVertex> mapLastIDToUpVertex);
        
        	subd.SubDExec.ControlMesh.GetPolyVertices();
        
        	// create dictionaries so we can replace the ids in the RoleBrepdAreaDictionary which holds
        	// the unique ids for surface constraint geometry.
        	Dictionary<int, int> vertIDToID = new Dictionary<int, int>();
        	Dictionary<int, int> edgeIDToID = new Dictionary<int, int>();
        	Dictionary<int, int> surfIDToID = new Dictionary<int, int>();
        
        	if(subd.SubDExec.ConstraintBrep != null)
        	{
        		//First we need to compare geometry. If none has changed we
        		// can skip the role point updates.
        		foreach(KeyValuePair<int, IwVertex> pair in mapLastIDToUpVertex)
        		{
        			IwVertex upPoint2 = pair.Value;
        			IwVertex lastPoint2 = subd.SubDExec.ConstraintBrep.GetVertexFromID(pair.Key);
        			if(lastPoint2 != null)
        			{
        				IwVector3d pt3d = lastPoint2.Point;
        				// Compare vertices and see if we need to update.
        				if(pt3d.DistanceBetween(upPoint2.Point) > subd.SubDExec.ConstraintBrep.Tolerance)
        					identicalGeometry = false;
        			}
        			else
        				identicalGeometry = false;
        		}
        
        		foreach(KeyValuePair<int, IwCurve> pair in mapLastIDToUpCurve)
        		{
        			IwCurve upCurve2 = pair.Value;
        			int vertKeyToSearch = pair.Key;
        			IwEdge lastEdge = subd.SubDExec.ConstraintBrep.GetEdgeFromID(vertKeyToSearch);
        			// The entry is added only when lastEdge exists.
        			IwEdge upEdge = upCurve2.Owner as IwEdge;
        
        			// add the ids as we find them so we are aggregating all the ids from all the constraints at once.
        			if(lastEdge != null && !edgeIDToID.ContainsKey(lastEdge.UniqueId))
        				edgeIDToID.Add(lastEdge.UniqueId, upEdge.UniqueId);
        
        			if(lastEdge != null)
        			{
        				if(!CurvesAreIdentical(upCurve2, lastEdge.Curve))
        					identicalGeometry = false;
        			}
        			else
        				identicalGeometry = false;
        		}
        
        		foreach(KeyValuePair<int, IwSurface> pair in mapLastIDToUpSurface)
        		{
        			IwFace lastFace = subd.SubDExec.ConstraintBrep.GetFaceFromID(pair.Key);
        			IwSurface upSurface2 = pair.Value;
        			// If a mapped face is missing from the old brep, the whole update fails before
        			// any constraint ids are rewritten.
        			if(lastFace == null)
        				return IwStatus.IW_STATUS_FAILED;
        
        			IwSurface lastSurface2 = lastFace.Surface;
        			// compare surface parameterizations.
        			if(identicalGeometry)
        			{
        				if(!SurfacesAreIdentical(lastSurface2, upSurface2))
        					identicalGeometry = false;
        			}
        
        			IwCFace someCface = upSurface2.SurfaceOwner as IwCFace;
        			IwFace upOwner = null;
        
        			// Get owning face .All surfaces we are generating point back to a CFace,
        			// and this CFace is used to house the edit points for the surface
        			// We need to traverse it to find the owning Face.  This face has the currrent ID
        			if(someCface != null)
        			{
        				IwTArray<IwFace> cFacesOnlyFace = new IwTArray<IwFace>();
        				someCface.GetFaces(cFacesOnlyFace);
        				// The first face of the CFace is taken as the owner that carries the
        				// current id.
        				upOwner = cFacesOnlyFace[0];
        			}
        			else
        				upOwner = upSurface2.SurfaceOwner as IwFace;
        			// add the ids as we find them so we are aggregating all the ids from all the constraints at once.
        			if(!surfIDToID.ContainsKey(lastFace.UniqueId))
        				surfIDToID.Add(lastFace.UniqueId, upOwner.UniqueId);
        
        			IwTArray<IwEdge> subDSurfEdges = new IwTArray<IwEdge>();
        			lastFace.GetEdges(subDSurfEdges);
        			IwTArray<IwEdge> upAreaEdges = new IwTArray<IwEdge>();
        			upOwner.GetEdges(upAreaEdges);
        			IwTArray<IwEdge> matchedEdges = new IwTArray<IwEdge>();
        			IwTArray<bool> isSameDirection = new IwTArray<bool>();
        			// A different edge count marks a change, but the edges are still matched so
        			// that ids can carry over.
        			if(subDSurfEdges.Size != upAreaEdges.Size)
        				identicalGeometry = false;
        			my_SortEdgesToMatch(subDSurfEdges, upAreaEdges, matchedEdges, isSameDirection);
        
        			for(int i = 0, edges = subDSurfEdges.Size; i < edges; i++)
        			{
        				IwEdge uEdge = matchedEdges[i];
        				IwEdge sEdge = subDSurfEdges[i];
        				// Don't need to add these cases.  The IDs should be the same.
        				if(uEdge != null)
        				{
        					// The first mapping found for an id wins; later matches do not
        					// overwrite it.
        					if(!edgeIDToID.ContainsKey(sEdge.UniqueId))
        						edgeIDToID.Add(sEdge.UniqueId, uEdge.UniqueId);
        
        					// When a matched edge runs the opposite way, its start and end
        					// vertices are swapped so each old vertex maps to the coincident new
        					// vertex.
        					if(isSameDirection[i])
        					{
        						if(!vertIDToID.ContainsKey(sEdge.StartVertex.UniqueId))
        							vertIDToID.Add(sEdge.StartVertex.UniqueId, uEdge.StartVertex.UniqueId);
        
        						if(!vertIDToID.ContainsKey(sEdge.EndVertex.UniqueId))
        							vertIDToID.Add(sEdge.EndVertex.UniqueId, uEdge.EndVertex.UniqueId);
        					}
        					else
        					{
        						if(!vertIDToID.ContainsKey(sEdge.EndVertex.UniqueId))
        							vertIDToID.Add(sEdge.EndVertex.UniqueId, uEdge.StartVertex.UniqueId);
        
        						if(!vertIDToID.ContainsKey(sEdge.StartVertex.UniqueId))
        							vertIDToID.Add(sEdge.StartVertex.UniqueId, uEdge.EndVertex.UniqueId);
        					}
        
        					//checking one last time to see if we can verify identical geometry
        					if(identicalGeometry)
        					{
        						IwCurve lCurve = uEdge.Curve;
        						IwCurve curve = sEdge.Curve;
        						if(!CurvesAreIdentical(lCurve, curve))
        							identicalGeometry = false;
        					}
        				}
        			}// for i < matchedEdges.Size
        		}// for surfaces.
        	}// if constraint data is not null.
        
        	// With the new Id information, we can update the SubD Constraint data.
        	foreach(BrepConstraintAttribute constraint in subd.SubDExec.GetAllBrepConstraints())
        	{
        		// update vertex
        		if(constraint.PointVertexID != 0)
        		{
        			// replace
        			if(vertIDToID.ContainsKey(constraint.PointVertexID))
        				constraint.PointVertexID = vertIDToID[constraint.PointVertexID];
        			else
        			{
        				//If no match is found, destroy the role. blow away the constraint information.
        				//We can ignore the possibilty that the SW ID starts at 0 with integer
        				//values.
        				constraint.Dispose();
        				// A constraint whose vertex, edge or face id has no new match is disposed,
        				// and none of its remaining ids are checked.
        				continue;
        			}
        		}
        		// update curve
        		if(constraint.CurveEdgeID != 0)
        		{
        			// replace
        			if(edgeIDToID.ContainsKey(constraint.CurveEdgeID))
        				constraint.CurveEdgeID = edgeIDToID[constraint.CurveEdgeID];
        			else
        			{
        				//If no match is found, destroy the role. blow away the constraint information.
        				//We can ignore the possibilty that the SW ID starts at 0 with integer
        				//values.
        				constraint.Dispose();
        				continue;
        			}
        		}
        		//update surface
        		if(constraint.SurfaceFaceID != 0)
        		{
        			// replace
        			if(surfIDToID.ContainsKey(constraint.SurfaceFaceID))
        				constraint.SurfaceFaceID = surfIDToID[constraint.SurfaceFaceID];
        			else
        			{
        				//If no match is found, destroy the role. blow away the constraint information.
        				//We can ignore the possibilty that the SW ID starts at 0 with integer
        				//values.
        				constraint.Dispose();
        				continue;
        			}
        		}
        	}
        
        	// At this point we have updated all the ids, and we have purged surface role data if
        	// the match after a datasource change might have been changed.
        	// In this instance, take current surface data and update the SubD's constraint brep.
        	if(identicalGeometry == true)
        		return IwStatus.IW_STATUS_OK;
        
        	// tie the constraint brep back to the control mesh.
        	// This way when it is not valid (edited or modified) we can mark it as such.
        	BrepConstraintAttribute.PrepareBrepConstraints(subd.SubDExec.ControlMesh, CurrentBrep, true);
        	// Unlike the 3dm import we always keep these in the constraint brep.  They
        	// will be put into the control mesh if not used.
        	// If there are all unused constraints, set the brep to be NULL.
        	if(CurrentBrep.GetEdges().Size == 0)
        	{
        		// A brep with no edges is replaced by null, so the command and the SubD receive no
        		// constraint brep.
        		CurrentBrep.Dispose();
        		CurrentBrep = null;
        	}
        
        	ConstraintBrepEditCmd setConstraintCmd = new ConstraintBrepEditCmd(subd.SubDExec);
        	setConstraintCmd.NewConstraintBrep = CurrentBrep;
        	setConstraintCmd.RetainOffset = false;
        	setConstraintCmd.FallOff = false;
        	// VA_FallOffConstrained implies RetainOffset as well as FallOff. Any other adjustment
        	// type leaves both set to false.
        	if(subd.VertexAdjustment == VertexAdjustmentType.VA_RetainOffset)
        		setConstraintCmd.RetainOffset = true;
        	if(subd.VertexAdjustment == VertexAdjustmentType.VA_FallOffConstrained)
        	{
        		setConstraintCmd.RetainOffset = true;
        		setConstraintCmd.FallOff = true;
        	}
        
        	setConstraintCmd.Send();
        
        	// The brep is set on the SubD after the command is sent, and the constraints are
        	// prepared again against it.
        	subd.SetConstraintBrep(CurrentBrep);
        	subd.SubDExec.PrepareConstraints();
        
        	return IwStatus.IW_STATUS_OK;
        }

        #endregion// update subd surfaces

        public static void ResetFaceID()
        {
            // Face ids start again from 1 after this call. Dictionaries that were keyed by earlier
            // ids can then collide with the new ones.
            swFaceID = 0;
        }

        #region Retrieving Solidworks Surface Data For Sampling


        /// <summary>
        /// Gets all the geometry from SOLIDWORKS info from the api.  We only want to call this 
        /// in constraint (but not for constraint updates) mode during the export, since this
        /// requires storing a LOT of data for each face in SolidWorks that might not be needed
        /// (e.g. a 7760 face model it took 3-4 seconds to gather this data from SOLIDWORKS.)
        /// </summary>      
        public static void GetSWSurfaceDataForSampleSurface(ref Dictionary<int, SurfaceData> resultSurfaceData, bool updateSurface = true)
        {
            if(resultSurfaceData == null)
                resultSurfaceData = new Dictionary<int, SurfaceData>();

            SurfaceData mySwSurfaceData = null;
            HashSet<int> usedIds = new HashSet<int>();

            //Checking the assembly for faces. We do not need to see the parts that
            //are active.  We will check all the faces in an assembly.
            // However, this is A LOT of information which is why we do this at this stage.
            ModelDoc2 partModDoc = GetPartModDoc();
            ModelDoc2 begPartModelDoc;
            begPartModelDoc = partModDoc;
            ModelDoc2 assemblyModelDoc = GetAssemModDoc();
            // When an assembly is open, its selection is read instead of the part's. Each selected
            // face's document becomes the part only if its component resolves to that part.
            if(assemblyModelDoc != null)
                partModDoc = assemblyModelDoc;

            if(partModDoc != null)
            {
                var selMgr = partModDoc.SelectionManager as SelectionMgr;
                var selCount = selMgr.GetSelectedObjectCount2(-1);
                if(selCount > 0)
                {
                    for(int i = 0; i < selCount; i++)
                    {
                        // SelectionMgr indices start at 1, while the loop counter starts at 0.
                        var index = i + 1;

                        var curModDoc = partModDoc;

                        var swEnt = selMgr.GetSelectedObject6(index, -1);
                        var swCompCurrent = selMgr.GetSelectedObjectsComponent4(index, -1);
                        if(swEnt != null)
                        {
                            if(assemblyModelDoc != null)
                            {
                                var component2 = swCompCurrent as Component2;
                                if(component2 != null)
                                {
                                    var compName = component2.Name2;
                                    var innerDoc = component2.GetModelDoc2() as ModelDoc2;
                                    // need to check both here since when using external references,
                                    // the GetModelDoc2 for innerDoc will return null.
                                    if(innerDoc != null && begPartModelDoc != null &&
                                        (innerDoc.GetPathName() == begPartModelDoc.GetPathName() ||
                                        innerDoc == begPartModelDoc))
                                    {
                                        curModDoc = innerDoc;
                                    }
                                }
                            }
                            // Only face selections are processed; other selected entity types are
                            // ignored.
                            if(selMgr.GetSelectedObjectType3(index, -1) == (int)swSelectType_e.swSelFACES)
                            {
                                var swFace = swEnt as Face2;
                                if(swFace != null)
                                {
                                    int id = swFace.GetFaceId();
                                    // A face id of 0 means no id has been set yet. The face gets
                                    // the next value of the shared swFaceID counter, so ids stay
                                    // unique until ResetFaceID sets the counter back to 0.
                                    if(id == 0)
                                    {
                                        swFaceID++;
                                        swFace.SetFaceId(swFaceID);
                                        id = swFaceID;
                                    }
                                    // The id is recorded before the cache check, so a face that
                                    // was already in resultSurfaceData survives the pruning step
                                    // below.
                                    usedIds.Add(id);
                                    if(!resultSurfaceData.ContainsKey(id))
                                    {
                                        // The key comes from the document the face belongs to.
                                        // That document is either the assembly or the matching
                                        // part document.
                                        var keyString = GetIDStringForFace(curModDoc, swFace, "Surface;");

                                        mySwSurfaceData = GetSurfaceDataFromFace(curModDoc, swFace, id, keyString, updateSurface, out bool alreadyProcessed);
                                        if(mySwSurfaceData == null)
                                            continue;
                                        if(!mySwSurfaceData.m_bAlreadyProcessed)
                                        {
                                            mySwSurfaceData.CreateSurfaceFromData(false);

                                            IwBrep finalBrep = new IwBrep();
                                            TrimSurfaceDataUsingFace(swFace, mySwSurfaceData, finalBrep);
                                            IwTArray<IwSurface> hold = new IwTArray<IwSurface>();
                                            finalBrep.GetSurfaces(hold);
                                            // The trimmed brep's first surface is copied before
                                            // finalBrep is disposed, so m_baseSurface does not
                                            // point to disposed geometry.
                                            if(hold.Size > 0)
                                            {
                                                IwSurface tempSurface = null;
                                                hold[0].Copy(ref tempSurface);
                                                mySwSurfaceData.m_baseSurface = tempSurface as IwBSplineSurface;
                                            }
                                            finalBrep.Dispose();
                                        }
                                        resultSurfaceData.Add(id, mySwSurfaceData);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Entries for faces that are no longer selected are removed afterwards, so the
            // dictionary holds exactly the current face selection. Keys are collected first
            // because a Dictionary cannot be modified while it is being enumerated.
            if(resultSurfaceData.Count > 0)
            {
                IwTArray<int> mykeysToRemove = new IwTArray<int>();
                foreach(KeyValuePair<int, SurfaceData> pair in resultSurfaceData)
                {
                    if(!usedIds.Contains(pair.Key))
                        mykeysToRemove.Add(pair.Key);
                }
                for(int i = 0; i < mykeysToRemove.Size; i++)
                    resultSurfaceData.Remove(mykeysToRemove[i]);
            }

        }

        public static IwBrep ConvertSWFacesToIwBrep(IwTArray<Face2> swFaces, ModelDoc2 modDoc, ProgressBar optProgressDisplay = null)
        {
            if(optProgressDisplay != null)
                optProgressDisplay.SetMarquee(false);

            // If there are no faces, this returns null instead of an empty brep.
            if(swFaces.Size == 0)
                return null;

            Body2 currentBody = null;
            IwExtent3d testBodyExtent;
            testBodyExtent = new IwExtent3d();
            testBodyExtent.Init();

            int faceIdCounter = 1;
            Body2 swBody = null;
            foreach(Face2 swFace in swFaces)
            {
                swBody = swFace.GetBody();

                // Face ids are set sequentially from 1 in input order, so GetSurfaceDataFromFace
                // in the parallel loop reads a nonzero, unique id for every face. Any id a face
                // already had is overwritten.
                swFace.SetFaceId(faceIdCounter++);
                // This only compares a face's body with the previous face's body. If faces of one
                // body are not next to each other, that body is added again, which does not change
                // the extent.
                if(swBody != currentBody)
                {
                    currentBody = swBody;
                    double[] box = swBody.GetBodyBox();
                    IwVector3d min = new IwVector3d(box[0], box[1], box[2]);
                    IwVector3d max = new IwVector3d(box[3], box[4], box[5]);
                    testBodyExtent.AddPoint3d(min);
                    testBodyExtent.AddPoint3d(max);
                }
            }
            // The trim tolerance scales with model size. For example, if the union of the body
            // boxes has a diagonal of 1000, the tolerance is 1e-4. Each body is added to the
            // extent once, when it first differs from the previous face's body.
            double source_brep_trim_tolerance = testBodyExtent.DiagonalVector.Length() * 1e-07;

            IwBrep brpRefLoop = new IwBrep();
            brpRefLoop.SetTolerance(source_brep_trim_tolerance);
            int totalFaces = swFaces.Size;
            IwTArray<SurfaceData> surfaceDatas = new IwTArray<SurfaceData>();
            surfaceDatas.SetSize(totalFaces);
            IwTArray<IwBrep> faceBreps = new IwTArray<IwBrep>();
            faceBreps.SetSize(totalFaces);
            int processorCount = System.Environment.ProcessorCount;

            // We need to pull out all the surfaces first, otherwise the SDK is calling Setting the curretn Faces
            // when we attempt to get the curves, leading to corruption.
            int faceCounter = 0;

            // Each index of surfaceDatas and faceBreps is written by exactly one iteration, so the
            // loop bodies never write the same slot. The arrays are sized to totalFaces beforehand
            // for this reason; growing them inside the loop would race. The range size of 1 puts
            // each face in its own partition.
            Parallel.ForEach(Partitioner.Create(0, totalFaces, Math.Max(1, 1)), (range, loopState) =>
            {

                for(int i = range.Item1; i < range.Item2; i++)
                {
                    Face2 swFace = swFaces[i];

                    SurfaceData mySwSurfaceData = GetSurfaceDataFromFace(modDoc, swFace, swFace.GetFaceId(), "", true, out bool alreadyProcessed);
                    surfaceDatas[i] = mySwSurfaceData;
                    if(mySwSurfaceData != null)
                    {
                        try
                        {
                            mySwSurfaceData.CreateSurfaceFromData(true);
                            IwBrep someBrep = new IwBrep();
                            someBrep.SetTolerance(source_brep_trim_tolerance);
                            faceBreps[i] = someBrep;
                            TrimSurfaceDataUsingFace(swFace, mySwSurfaceData, someBrep);
                        }
                        catch
                        {
                            // A failed face is reported and skipped. Its slot in faceBreps may
                            // still hold a partly trimmed brep, and that brep is merged later.
                            IwAssert.Message("************Face Creation Failed in ConvertSWFacesToIwBrep Index = " + i);
                        }
                    }

                    // Update the progress display
                    if(optProgressDisplay != null)
                    {
                        lock(optProgressDisplay)
                        {
                            // The shared counter is incremented under the lock, so parallel faces
                            // do not lose counts. The text shows the counter plus one, while the
                            // percentage uses the counter alone.
                            optProgressDisplay.UpdateProgressText(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.SubDNurbs_LoadSW_TrimSurf, ++faceCounter + 1, totalFaces);
                            optProgressDisplay.worker.ReportProgress((int)((faceCounter / (double)totalFaces * 100)));                                    

                        }
                    }
                }
            });

            // Merging happens serially, in input order, after all parallel work is done. Faces
            // that failed or had no surface data leave a null entry and are skipped.
            for(int k = 0; k < faceBreps.Size; k++)
            {
                IwBrep someBrep = faceBreps[k];
                if(someBrep != null)
                    brpRefLoop.MergeBrep(someBrep, IwMergeOperationType.IW_MO_Union, 0, true);
            }

            // The per-face breps are disposed only after they have been merged into brpRefLoop.
            faceBreps.DisposeContents<IwBrep>();

            brpRefLoop.ShrinkGeometry();
            return brpRefLoop;
        }



        public static string GetIDStringForFace(ModelDoc2 modDoc, IFace2 face, string prefixString)
        {
            // The persistent reference bytes are turned into a string key. The prefix keeps keys
            // for different kinds of entity apart.
            byte[] idString = (byte[])modDoc.Extension.GetPersistReference3(face);

            return prefixString + GetStringFromID(idString);
        }



        #endregion 
    }
}
