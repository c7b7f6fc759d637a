/*
 * Moves selections between SolidWorks and the add-in's string references. PreselectSWEntities
 * clears the model's selection and selects the object behind each persistent-reference string.
 * Faces go through the model's selection manager, falling back to the assembly document's.
 * Features are appended with Select2. Only ids that were actually selected are returned.
 * PreSelectSWReferenceEntities feeds it the tag strings of the current subdivision object's brep
 * constraints, then also selects the sub-features of that object's SolidWorks feature. The three
 * getters read the current selection, from the GetAssemModDoc document when there is one and
 * otherwise from ActiveModDoc, and map the selection type to a feature, a body or a list of
 * bodies.
 */
namespace SolidWorksImporter
{
    using Teltazo.SolidsSharp.Core;
    using Teltazo.VPGASubObjectCommands;
    using Teltazo.VPGATopLevelObjects;
    

	public static partial class SwUtilities
	{
        /// <summary>
        /// preSelection ends up holding, in input order, only the ids that were selected. AddUnique
        /// drops repeated ids. Ids that cannot be resolved or selected are reported through
        /// IwAssert and left out, and the loop moves on to the next id.
        /// </summary>
        public static void PreselectSWEntities(IwTArray<string> persistentReferenceIds, out IwTArray<string> preSelection, SolidWorks.Interop.sldworks.ModelDoc2 optModDoc = null)
        {
            preSelection = new IwTArray<string>();

            // When no document is passed, the add-in's active model document is used.
            SolidWorks.Interop.sldworks.ModelDoc2 modDoc = optModDoc;
            if (modDoc == null)
                modDoc = SubdivisionEditor.Addin.ActiveModDoc;

            // The selection is cleared first so that the faces and features selected below, which
            // are appended, start from an empty set.
            modDoc.ClearSelection2(true);
            SolidWorks.Interop.sldworks.SelectionMgr selMgr = modDoc.SelectionManager as SolidWorks.Interop.sldworks.SelectionMgr;
            // The assembly document is looked up once, before the loop. It serves only as a second
            // place to try selecting faces that the model's own selection manager does not take.
            SolidWorks.Interop.sldworks.ModelDoc2 assemModDoc = GetAssemModDoc();

            foreach (string iter in persistentReferenceIds)
            {
                object obj = GetObjectFromString(iter);
                if (obj != null)
                {
                    // The cast is made up front but used only in the non-face branch, where a null
                    // result means the object is neither a face nor a feature.
                    SolidWorks.Interop.sldworks.Feature feature = obj as SolidWorks.Interop.sldworks.Feature;
                    if (obj is SolidWorks.Interop.sldworks.IFace2)
                    {
                        // Success is judged by whether the selected-object count changed, not by
                        // the return value of AddSelectionListObject. For example, 2 before and 3
                        // after counts as selected, while 2 and 2 counts as failed and triggers
                        // the assembly fallback.
                        int oldCnt = selMgr.GetSelectedObjectCount2(-1);
                        bool retVal = selMgr.AddSelectionListObject(obj, null);
                        int newCnt = selMgr.GetSelectedObjectCount2(-1);
                        if (oldCnt == newCnt)
                            retVal = false;
                        else
                            retVal = true;

                        // Only a face the model document did not take is retried in the assembly
                        // document's selection manager. The same before-and-after count test
                        // decides success there.
                        if ((false == retVal) && (null != assemModDoc))
                        {
                            int oldCnt2 = assemModDoc.SelectionManager.GetSelectedObjectCount2(-1);
                            retVal = assemModDoc.SelectionManager.AddSelectionListObject(obj, null);
                            int newCnt2 = assemModDoc.SelectionManager.GetSelectedObjectCount2(-1);
                            if (oldCnt2 == newCnt2)
                                retVal = false;
                            else
                                retVal = true;
                        }
                        // A face that neither selection manager took goes through IwAssert.Fails
                        // and is not recorded. A face taken by either one is recorded.
                        if (false == retVal)
                        {
                            IwAssert.Fails("Power Surfacing Import Reference Error: Failed to find imported surface.");
                        }
                        else
                        {
                            preSelection.AddUnique(iter);
                        }
                    }
                    else
                    {
                        // Non-face objects are selected only when they are features. Select2 with
                        // true appends to the current selection, so earlier faces and features
                        // stay selected.
                        if (feature != null)
                        {
                            feature.Select2(true, 0);
                            preSelection.AddUnique(iter);
                        }
                        else
                        {
                            IwAssert.Message("Power Surfacing Import Reference Error: Failed to find imported object.");
                        }
                    }
                }
                else
                {
                    // GetObjectFromString found nothing for this id, so it is reported and
                    // skipped.
                    IwAssert.Message("Power Surfacing Import Reference Error: Failed to find imported surface/datum/sketch.");
                }
            }
        }

        /// <summary>
        /// When the current editing object is not a VPGASubDObject, the constraint list stays
        /// empty. PreselectSWEntities still runs, which clears the selection and returns an empty
        /// preSelection, and the feature step is skipped.
        /// </summary>
        public static void PreSelectSWReferenceEntities(out IwTArray<string> preSelection)
        {
            VPGASubDObject subObject = Global.CurrentEditingObject as VPGASubDObject;

            IwTArray<string> constraintPersistAry = new IwTArray<string>();

            // This if governs the whole foreach below. No constraints are read without a
            // subdivision object.
            if (subObject != null)
            foreach (Teltazo.SolidsSharp.Polygon.BrepConstraintAttribute iter in subObject.SubDExec.GetAllBrepConstraints())
            {
                // Constraints with a null or empty tag carry no SolidWorks reference and are
                // skipped. AddUnique keeps one entry per tag.
                if (iter.TagString != null && iter.TagString.Length > 0)
                {
                    constraintPersistAry.AddUnique(iter.TagString);
                }
            }
            // preselect all the faces driving the constraints
            PreselectSWEntities(constraintPersistAry, out preSelection);
            // find the surface feature in swModel and select its sketch feature at the same time
            SolidWorks.Interop.sldworks.ModelDoc2 modDoc = SubdivisionEditor.Addin.ActiveModDoc;
            // The feature step needs a stored feature reference on the subdivision object. The
            // error code from GetObjectByPersistReference3 is not checked, so only a null result
            // stops it.
            if (subObject != null && subObject.FeaturePid != null)
            {
                int errCode;
                SolidWorks.Interop.sldworks.Feature obj = modDoc.Extension.GetObjectByPersistReference3(subObject.FeaturePid, out errCode) as SolidWorks.Interop.sldworks.Feature;
                if (obj != null)
                {
                    // Walks the feature's sub-features from first to last with GetFirstSubFeature
                    // and GetNextSubFeature, stopping when the next one is null.
                    SolidWorks.Interop.sldworks.Feature subObj = obj.GetFirstSubFeature();
                    while (subObj != null)
                    {
                        byte[] persist = (byte[]) modDoc.Extension.GetPersistReference3(subObj);
                        // Builds the key for each sub-feature as the Sketch; prefix followed by
                        // the string form of its persistent-reference bytes. The key is compared
                        // with the ids already preselected from constraint tags.
                        string subpersist = "Sketch;" + SwUtilities.GetStringFromID(persist);

                        // A sub-feature whose key was already preselected from an existing
                        // constraint is skipped. Otherwise a new EdgeMatchHeight constraint
                        // carrying the key as its tag is added to the top-level object, the key is
                        // recorded, and the sub-feature is appended to the selection.
                        if (false == preSelection.DoesContainElement(subpersist))
                        {
                            Teltazo.SolidsSharp.Polygon.BrepConstraintAttribute constraint = new Teltazo.SolidsSharp.Polygon.BrepConstraintAttribute(Teltazo.SolidsSharp.Polygon.ConstraintType.EdgeMatchHeight, Teltazo.SolidsSharp.Polygon.OneOffConstraintType.None);
                            constraint.TagString = subpersist;
                            subObject.SubDExec.GetTopLevelObject().AddAttribute(constraint);
                            // Plain Add is enough here because DoesContainElement has just ruled
                            // out a duplicate.
                            preSelection.Add(subpersist);
                            subObj.Select2(true, 0);
                        }
                        subObj = subObj.GetNextSubFeature();
                    }
                }
            }
        }

        /// <summary>
        /// Maps the last selected item to a feature, since selection indices are 1-based and count
        /// is the last one (with 3 items selected, item 3 is read). It returns null when nothing is
        /// selected, when the item is null, or when the selection type is not one of the handled
        /// cases.
        /// </summary>
        public static SolidWorks.Interop.sldworks.Feature GetSelectedFeature(bool checkNullBody = false)
        {
            SolidWorks.Interop.sldworks.Feature rtn = null;

            // The assembly document, when GetAssemModDoc returns one, takes precedence over the
            // active model document as the source of the selection.
            SolidWorks.Interop.sldworks.ModelDoc2 actView = SubdivisionEditor.Addin.ActiveModDoc;
            SolidWorks.Interop.sldworks.ModelDoc2 assemDoc = GetAssemModDoc();
            if (assemDoc != null)
                actView = assemDoc;

            SolidWorks.Interop.sldworks.SelectionMgr selMgr = actView.SelectionManager as SolidWorks.Interop.sldworks.SelectionMgr;
            int count = selMgr.GetSelectedObjectCount2(-1);
            if (count > 0)
            {
                object Selobj = selMgr.GetSelectedObject6(count, -1);
                if (Selobj != null)
                {
                    SolidWorks.Interop.swconst.swSelectType_e selType = (SolidWorks.Interop.swconst.swSelectType_e)selMgr.GetSelectedObjectType3(count, -1);
                    switch (selType)
                    {
                        // For a selected body, the result is the first entry of the body's feature
                        // list, or null when the list is null or empty.
                        case SolidWorks.Interop.swconst.swSelectType_e.swSelSOLIDBODIES:
                        case SolidWorks.Interop.swconst.swSelectType_e.swSelSURFACEBODIES:
                            {
                            SolidWorks.Interop.sldworks.IBody2 bodyObj = Selobj as SolidWorks.Interop.sldworks.Body2;
                            object[] features = bodyObj.GetFeatures();
                            if (features != null && features.Length > 0)
                                rtn = features[0] as SolidWorks.Interop.sldworks.Feature;
                            
                            }
                            break;
                            
                        // Body features and reference surfaces are already features and are
                        // returned as they are.
                        case SolidWorks.Interop.swconst.swSelectType_e.swSelBODYFEATURES:
                        case SolidWorks.Interop.swconst.swSelectType_e.swSelREFSURFACES:
                                rtn = Selobj as SolidWorks.Interop.sldworks.Feature;
                                break;
                            
                        // For a face, the result is the feature that owns the face.
                        case SolidWorks.Interop.swconst.swSelectType_e.swSelFACES:
                            {
                            SolidWorks.Interop.sldworks.Face2 FaceObj = Selobj as SolidWorks.Interop.sldworks.Face2;
                            if (FaceObj != null)
                                rtn = FaceObj.GetFeature();
                            }
                            break;
                            
                        // For an edge, the result is the first feature of the body the edge lies
                        // on.
                        case SolidWorks.Interop.swconst.swSelectType_e.swSelEDGES:
                            {
                            SolidWorks.Interop.sldworks.IEdge EdgeObj = Selobj as SolidWorks.Interop.sldworks.Edge;

                            SolidWorks.Interop.sldworks.IBody2 EdgeBObj = EdgeObj.GetBody();
                            object[] features = EdgeBObj.GetFeatures();
                            if (features != null && features.Length > 0)
                                rtn = features[0] as SolidWorks.Interop.sldworks.Feature;
                            
                            }
                            break;
                            
                        // For a vertex, the first of its edges stands in for it. The result is
                        // then the first feature of that edge's body.
                        case SolidWorks.Interop.swconst.swSelectType_e.swSelVERTICES:
                            {
                            SolidWorks.Interop.sldworks.Vertex vertexObj = Selobj as SolidWorks.Interop.sldworks.Vertex;
                            object[] oVertEdges;
                            oVertEdges = vertexObj.GetEdges();
                            SolidWorks.Interop.sldworks.Edge EdgeObj = oVertEdges[0] as SolidWorks.Interop.sldworks.Edge;
                                SolidWorks.Interop.sldworks.IBody2 EdgeBObj = EdgeObj.GetBody();
                            object[] features = EdgeBObj.GetFeatures();
                            if (features != null && features.Length > 0)
                                rtn = features[0] as SolidWorks.Interop.sldworks.Feature;
                            
                            }
                            break;
                            
                        default:

                            // Any other selection type returns null at once.
                            return null;
                    }
                }
            }
            return rtn;
        }

        /// <summary>
        /// Maps the last selected item to a body and reports the component of selection item 1
        /// through componentSelected. With a single item selected, both refer to the same entry.
        /// componentSelected stays null when nothing is selected or the item is null.
        /// </summary>
        public static SolidWorks.Interop.sldworks.Body2 GetSelectedBody(bool checkNullBody,out SolidWorks.Interop.sldworks.Component2 componentSelected)
        {
            componentSelected = null;
            SolidWorks.Interop.sldworks.Body2 rtn = null;

            // When the application's active document is a model document, it is stored as
            // SavedActiveDoc before ActiveModDoc is read below.
            SolidWorks.Interop.sldworks.ModelDoc2 modDoc = SubdivisionEditor.Addin.iSwApp.ActiveDoc as SolidWorks.Interop.sldworks.ModelDoc2;
            if (null != modDoc)
            {
                SubdivisionEditor.Addin.SavedActiveDoc = modDoc;
            }

            SolidWorks.Interop.sldworks.ModelDoc2 actView = SubdivisionEditor.Addin.ActiveModDoc;
            SolidWorks.Interop.sldworks.ModelDoc2 assemDoc = GetAssemModDoc();
            if (assemDoc != null)
                actView = assemDoc;

            SolidWorks.Interop.sldworks.SelectionMgr selMgr = actView.SelectionManager as SolidWorks.Interop.sldworks.SelectionMgr;
            int count = selMgr.GetSelectedObjectCount2(-1);
            if (count > 0)
            {
                object Selobj = selMgr.GetSelectedObject6(count, -1);
                if (Selobj != null)
                {
                    // Read before the type switch, so the component is reported even when the
                    // switch later returns null.
                    componentSelected = selMgr.GetSelectedObjectsComponent4(1, -1) as SolidWorks.Interop.sldworks.Component2;

                    SolidWorks.Interop.swconst.swSelectType_e selType = (SolidWorks.Interop.swconst.swSelectType_e)selMgr.GetSelectedObjectType3(count, -1);
                    switch (selType)
                    {
                        case SolidWorks.Interop.swconst.swSelectType_e.swSelSOLIDBODIES:
                        case SolidWorks.Interop.swconst.swSelectType_e.swSelSURFACEBODIES:
                            {
                            rtn = Selobj as SolidWorks.Interop.sldworks.Body2;
                            
                            }
                            break;
                            
                        case SolidWorks.Interop.swconst.swSelectType_e.swSelBODYFEATURES:
                        case SolidWorks.Interop.swconst.swSelectType_e.swSelREFSURFACES:
                            {
                                SolidWorks.Interop.sldworks.Feature bodyFeatureObj = Selobj as SolidWorks.Interop.sldworks.Feature;
                                // A feature that has no body of its own yields null. When
                                // checkNullBody is set, the body of the feature's first face is
                                // used instead, if the feature has faces and the first one is a
                                // Face2.
                                rtn = bodyFeatureObj.GetBody() as SolidWorks.Interop.sldworks.Body2;
                                if (null == rtn & checkNullBody)
                                {
                                    object[] faces = bodyFeatureObj.GetFaces();
                                    if (null != faces)
                                    {
                                        SolidWorks.Interop.sldworks.Face2 face2 = faces[0] as SolidWorks.Interop.sldworks.Face2;
                                        if (null != face2)
                                        {
                                            rtn = face2.GetBody() as SolidWorks.Interop.sldworks.Body2;
                                        }
                                    }
                                }
                            }
                            break;
                            
                        // For a ribbon selection, the type name is read but rtn stays null, so the
                        // method returns null.
                        case SolidWorks.Interop.swconst.swSelectType_e.swSelRIBBONS:
                            {
                            SolidWorks.Interop.sldworks.Feature ribbonObj = Selobj as SolidWorks.Interop.sldworks.Feature;
                            string ribname = ribbonObj.GetTypeName2();
                            }
                            break;
                            
                        case SolidWorks.Interop.swconst.swSelectType_e.swSelFACES:
                            {
                                    SolidWorks.Interop.sldworks.Face2 FaceObj = Selobj as SolidWorks.Interop.sldworks.Face2;
                                    // A face entry that does not cast to Face2 returns null at
                                    // once.
                                    if (null == FaceObj)
                                        return null;
                            rtn = FaceObj.GetBody() as SolidWorks.Interop.sldworks.Body2;
                            }
                            break;
                            
                        case SolidWorks.Interop.swconst.swSelectType_e.swSelEDGES:
                            {
                            SolidWorks.Interop.sldworks.IEdge EdgeObj = Selobj as SolidWorks.Interop.sldworks.Edge;
                            
                            
                            rtn = EdgeObj.GetBody();

                            }
                            break;
                            
                        // For a vertex, the body comes from the first edge the vertex reports.
                        case SolidWorks.Interop.swconst.swSelectType_e.swSelVERTICES:
                            {
                            SolidWorks.Interop.sldworks.Vertex vertexObj = Selobj as SolidWorks.Interop.sldworks.Vertex;
                            object[] oVertEdges;
                            oVertEdges = vertexObj.GetEdges();
                            SolidWorks.Interop.sldworks.Edge EdgeObj = oVertEdges[0] as SolidWorks.Interop.sldworks.Edge;
                            
                            
                            rtn = EdgeObj.GetBody();
                            }
                            break;
                            
                        default:
                            
                            return null;
                    }
                }
            }
            return rtn;
        }

        /// <summary>
        /// Unlike GetSelectedBody, this visits every selected item, using 1-based indices i + 1,
        /// and collects one body per item in selection order. Items that yield no body are left
        /// out. With nothing selected, the result is an empty list.
        /// </summary>
        public static IwTArray<SolidWorks.Interop.sldworks.Body2> GetSelectedBodies(bool checkNullBody = false)
        {
            IwTArray<SolidWorks.Interop.sldworks.Body2> rtn = new IwTArray<SolidWorks.Interop.sldworks.Body2>();
            // body2 is declared outside the loop. Every handled case sets it before it is added,
            // and the face case skips the item when the face cast fails.
            SolidWorks.Interop.sldworks.Body2 body2 = null;

            SolidWorks.Interop.sldworks.ModelDoc2 actView = SubdivisionEditor.Addin.ActiveModDoc;
            SolidWorks.Interop.sldworks.ModelDoc2 assemDoc = GetAssemModDoc();
            // The assembly document, when present, is again preferred as the source of the
            // selection.
            if (assemDoc != null)
                actView = assemDoc;

            SolidWorks.Interop.sldworks.SelectionMgr selMgr = actView.SelectionManager as SolidWorks.Interop.sldworks.SelectionMgr;
            int count = selMgr.GetSelectedObjectCount2(-1);
            if (count > 0)
            {
                for (int i = 0; i < count; ++i)
                {
                    object Selobj = selMgr.GetSelectedObject6(i + 1, -1);
                    if (Selobj != null)
                    {
                        SolidWorks.Interop.swconst.swSelectType_e selType = (SolidWorks.Interop.swconst.swSelectType_e)selMgr.GetSelectedObjectType3(i + 1, -1);
                        switch (selType)
                        {
                            case SolidWorks.Interop.swconst.swSelectType_e.swSelSOLIDBODIES:
                            case SolidWorks.Interop.swconst.swSelectType_e.swSelSURFACEBODIES:
                                body2 = Selobj as SolidWorks.Interop.sldworks.Body2;
                                break;

                            case SolidWorks.Interop.swconst.swSelectType_e.swSelBODYFEATURES:
                            case SolidWorks.Interop.swconst.swSelectType_e.swSelREFSURFACES:
                                {
                                    SolidWorks.Interop.sldworks.Feature bodyFeatureObj = Selobj as SolidWorks.Interop.sldworks.Feature;
                                    body2 = bodyFeatureObj.GetBody() as SolidWorks.Interop.sldworks.Body2;
                                    // Same checkNullBody fallback as in GetSelectedBody: the body
                                    // of the feature's first face replaces a missing feature body.
                                    if (null == body2 & checkNullBody)
                                    {
                                        object[] faces = bodyFeatureObj.GetFaces();
                                        if (null != faces)
                                        {
                                            SolidWorks.Interop.sldworks.Face2 face2 = faces[0] as SolidWorks.Interop.sldworks.Face2;
                                            if (null != face2)
                                            {
                                                body2 = face2.GetBody() as SolidWorks.Interop.sldworks.Body2;
                                            }
                                        }
                                    }
                                }
                                break;

                            case SolidWorks.Interop.swconst.swSelectType_e.swSelFACES:
                                {
                                    SolidWorks.Interop.sldworks.Face2 FaceObj = Selobj as SolidWorks.Interop.sldworks.Face2;
                                    // A face entry that does not cast to Face2 is skipped, and the
                                    // other items are still collected.
                                    if (null == FaceObj)
                                        continue;
                                    body2 = FaceObj.GetBody() as SolidWorks.Interop.sldworks.Body2;
                                }
                                break;

                            case SolidWorks.Interop.swconst.swSelectType_e.swSelEDGES:
                                {
                                    SolidWorks.Interop.sldworks.IEdge EdgeObj = Selobj as SolidWorks.Interop.sldworks.Edge;


                                    body2 = EdgeObj.GetBody();

                                }
                                break;

                            case SolidWorks.Interop.swconst.swSelectType_e.swSelVERTICES:
                                {
                                    SolidWorks.Interop.sldworks.Vertex vertexObj = Selobj as SolidWorks.Interop.sldworks.Vertex;
                                    object[] oVertEdges;
                                    oVertEdges = vertexObj.GetEdges();
                                    SolidWorks.Interop.sldworks.Edge EdgeObj = oVertEdges[0] as SolidWorks.Interop.sldworks.Edge;


                                    // For a vertex, the body comes from the first edge the vertex
                                    // reports.
                                    body2 = EdgeObj.GetBody();
                                }   
                                break;

                            default:
                            
                            // A single selected item of an unhandled type makes the whole method
                            // return null, not a partial or empty list.
                            return null;
                        }
                    }
                    // Only non-null bodies are added. Add does not check for duplicates, so one
                    // entry is added for each item that yields a body.
                    if (null != body2)
                        rtn.Add(body2);
                }
            }
            return rtn;
        }
	}
}
