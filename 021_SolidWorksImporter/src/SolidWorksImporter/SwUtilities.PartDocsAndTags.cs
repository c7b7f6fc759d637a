using System;
using System.Windows.Forms;
using SubdivisionEditor;
using Teltazo.SolidsSharp.Brep;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.File;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Teltazo.SolidsSharp.Core.Extensions;
using SolidsApplications;
using System.Linq;
using System.Collections.Generic;
using Teltazo.VPGAGraphManager;

namespace SolidWorksImporter
{
    public static partial class SwUtilities
    {
        #region SolidWorks-specific utilities
        
        /// <summary>
        /// Create or access the active part within an assembly or as a stand-alone part. 
        /// </summary>        
        public static ModelDoc2 CreateOrGetModDoc()
        {
            // The active document is saved before any new document is created or any part edit is
            // entered, so it can still be reached after the active document changes.
            ModelDoc2 currentModDoc = Addin.iSwApp.ActiveDoc;
            if (currentModDoc != null)
                Addin.SavedActiveDoc = currentModDoc;

            ModelDoc2 retModDoc = GetPartModDoc();
            ModelDoc2 assemModDoc = GetAssemModDoc();

            if (retModDoc == null && assemModDoc != null)
            {
                // We only did this in the assembly operation, because in-part edits we might have wanted to be in a multi-body part 
                CreateEmptyPartDocWithinAssembly(assemModDoc);
                // After the empty part is inserted and edited in context, the part lookup is run
                // again so that the new part is picked up.
                retModDoc = GetPartModDoc();
            }

            // The && binds tighter than ||, so a new part document is created when no part was
            // found, or when importing from a file without importing into the current document.
            if (retModDoc == null || Addin.ImportingFromFile && !SwAddin.ImportToCurrentDocument)
            {
                // In either case, we should open a new document if the importer is importing an iSn/iSm file into a blank-slate environment. 
                string templateName = Addin.iSwApp.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swDefaultTemplatePart);

                // Without a default part template no document can be created, so the user is told
                // and the import is stopped with an exception.
                if (templateName != null && templateName != "")
                {
                    retModDoc = (ModelDoc2)Addin.iSwApp.NewDocument(templateName,
                    (int)swDwgPaperSizes_e.swDwgPaperA2size, 0, 0);

                    // NewDocument makes the new part the active document, and it is saved as the
                    // document to return.
                    Addin.SavedActiveDoc = Addin.iSwApp.ActiveDoc;
                }
                else
                {
                    MessageBox.Show(@"Unable to create default template for part.  Please specify a default template in ""System Options > Default Templates.""", "lordeDex");
                    throw new Exception(@"Unable to locate default part template. Please specify a default template in ""System Options > Default Templates.""");
                }
            }
            else
            // We are importing into a a document and it's not empty.  
            {
                Addin.SavedActiveDoc = Addin.iSwApp.ActiveDoc;
            }

            // The saved active document is returned, not retModDoc. In the branch without a new
            // document, that is whatever document is active at this point.
            return Addin.SavedActiveDoc;
        }

        /// <summary>
        /// In an assembly, our feature is in the assembly, but the thing that actually is being edited when
        /// we edit within the part is a copy of the feature.  This copy doesn't have the parameters we need
        /// for our converter and edit data.  This will return the feature in the part itself that truly has
        /// the data we need to convert and edit within a part
        /// </summary>
        /// <param name="feat">The feature from the assembly that may have bad data</param>
        /// <param name="activeModelDoc">The active Model Doc (that is, the part being edited)</param>
        /// <returns>The fixed feature (or the same as the feature we started with)</returns>
        public static Feature GetFeatureFromAssemblyEditFeature(Feature feat, ModelDoc2 activeModelDoc)
        {
            // This checks Addin.ActiveModDoc, not the activeModelDoc argument; a null argument
            // with a non-null ActiveModDoc fails at the next line.
            if (Addin.ActiveModDoc == null)
                return null;

            object[] comps = activeModelDoc.FeatureManager.GetFeatures(true);
            Feature matchingFeatureInPart = null;

            if (comps != null)
                for (int i = 0; i < comps.Length; i++)
                {
                    Feature comp = comps[i] as Feature;
                    // Features are matched by name only; the first feature in the part with the
                    // same name wins.
                    if (comp != null && feat.Name == comp.Name)
                    {
                        matchingFeatureInPart = comp;
                        break;
                    }
                }

            // If the part has no feature with that name, the assembly feature is returned
            // unchanged.
            if (matchingFeatureInPart == null)
                return feat;

            return matchingFeatureInPart;
        }

        /// <summary>
        /// Get the PartDoc for the given Model Doc.  If the Model Doc is an Assembly Doc, we're either editing in-place or creating a new File.
        /// Assuming new file, create a mate to define a new PartDoc in-place.  Assuming in-place edit, we have to enter the edit 
        /// manually using AssembyDoc.EditPart() in the ModelDoc2 object.
        /// </summary>
        /// <param name="modDoc">The Model Doc from which we want a Part Doc</param>
        /// <returns>A PartDoc object</returns>
        public static PartDoc GetPartDocument(ModelDoc2 modDoc, bool isReconversion, byte[] recyclePID)
        {
            // A part document passed in is used directly, so none of the assembly handling below
            // runs.
            PartDoc partDoc = modDoc as PartDoc;

            if (partDoc == null)
            {
                // A part that is already active, such as one being edited inside an assembly,
                // takes priority over creating or finding a component.
                partDoc = Addin.ActiveModDoc as PartDoc;
            }

            if (partDoc == null)
            {
                // Graphics updates are switched off while virtual parts are inserted and
                // selections change, then switched back on below. An exception in between leaves
                // them off.
                Addin.SubDEditor.EnableGraphicsUpdate = false;

                SelectionMgr swSelMgr = modDoc.SelectionManager as SelectionMgr;
                AssemblyDoc assemDoc = modDoc as AssemblyDoc;

                // When reconverting a selected face set on a part into solids, use the same strategy as converting an assembly of parts into solids
                if (isReconversion == false)
                {
                    // If modifying in-place, this whole portion is skipped
                    modDoc.Extension.SelectByID2("Front Plane", "PLANE", 0.0, 0.0, 0.0, false, 0, null, (int)swSelectOption_e.swSelectOptionDefault);
                    Feature feat = (Feature)swSelMgr.GetSelectedObject6(1, -1);
                    RefPlane baseFeat = feat != null ? (RefPlane)feat.GetSpecificFeature2() : null;
                    Component2 component;
                    assemDoc.InsertNewVirtualPart(baseFeat, out component);

                    if (component != null)
                    {
                        partDoc = (PartDoc)component.GetModelDoc2();

                        // The in-place mate added by InsertNewVirtualPart is deleted so the new
                        // part is not tied to the assembly plane; if the select fails, nothing is
                        // deleted.
                        if (modDoc.Extension.SelectByID2("InPlace1", "MATE", 0.0, 0.0, 0.0, false, 0, null, (int)swSelectOption_e.swSelectOptionDefault))
                        {
                            modDoc.EditDelete();
                        }
                    }

                    // The plane and mate selections made above are cleared so later operations do
                    // not act on them.
                    modDoc.ClearSelection2(true);
                }
                else
                {
                    // Reconversion must come with a persistent ID to look for, and a plain
                    // conversion must come without one.
                    IwAssert.IsTrue(isReconversion == (recyclePID != null));
                    bool found = false;

                    object[] components = assemDoc.GetComponents(false);
                    for (int partIx = 0; partIx < components.Length; partIx++)
                    {
                        Component2 comp = components[partIx] as Component2;
                        if (comp != null)
                        {
                            object compBodyObj;
                            object[] compBodies = comp.GetBodies3((int)swBodyType_e.swAllBodies, out compBodyObj) as object[];

                            if (compBodies != null)
                            {
                                for (int i = 0; i < compBodies.Length; i++)
                                {
                                    Body2 swBody = compBodies[i] as Body2;
                                    // The body is matched to the recycled part by persistent
                                    // reference, not by name or index, so the match holds even
                                    // when component order or names change.
                                    if (modDoc.Extension.IsSamePersistentID(recyclePID, modDoc.Extension.GetPersistReference3(swBody)) == (int)swObjectEquality_e.swObjectSame)
                                    {
                                        ModelDoc2 compModDoc = comp.GetModelDoc2();
                                        comp.Select(false);
                                        int errors = 0;
                                        // The component has to be selected before EditPart2,
                                        // because the edit is entered on the current selection.
                                        assemDoc.EditPart2(true, true, ref errors);
                                        partDoc = (PartDoc)compModDoc;
                                        found = true;
                                        break;
                                    }
                                }
                                // The inner break only leaves the body loop, so this check also
                                // stops the component loop at the first match.
                                if (found)
                                    break;
                            }
                        }
                    }
                }

                Addin.SubDEditor.EnableGraphicsUpdate = true;
            }
            return partDoc;
        }

        /// <summary>
        /// Like GetPartDocument, but creating an empty part in an asssembly so that we don't have to potentially overwrite the part named
        /// "Spline-Based-Edit1-1".  Because it's possible that we might have just dropped a single part into an assembly, make this a little more robust
        /// by creating an empty part in-place if we don't have a PartDoc after this operation.  This will ensure that we create an exciting new subD part
        /// without worrying about overwriting another part in the assembly doc (other than the one that should be curretly in-context)
        /// </summary>
        /// <param name="modDoc">The ModelDoc presumed to be an Assembly</param>
        public static PartDoc CreateEmptyPartDocWithinAssembly(ModelDoc2 modDoc)
        {
            PartDoc partDoc = modDoc as PartDoc;

            if (partDoc == null)
            {
                SelectionMgr swSelMgr = modDoc.SelectionManager as SelectionMgr;
                AssemblyDoc assemDoc = modDoc as AssemblyDoc;

                // If modifying in-place, this whole portion is skipped
                modDoc.Extension.SelectByID2("Front Plane", "PLANE", 0.0, 0.0, 0.0, false, 0, null, (int)swSelectOption_e.swSelectOptionDefault);
                Feature feat = (Feature)swSelMgr.GetSelectedObject6(1, -1);
                RefPlane baseFeat = null;

                // If the assembly has no "Front Plane", the virtual part is inserted with no base
                // plane instead of failing on a null feature.
                if (feat != null)
                {
                    baseFeat = (RefPlane)feat.GetSpecificFeature2();
                }
                Component2 component;
                assemDoc.InsertNewVirtualPart(baseFeat, out component);

                if (component != null)
                {
                    partDoc = (PartDoc)component.GetModelDoc2();

                    if (modDoc.Extension.SelectByID2("InPlace1", "MATE", 0.0, 0.0, 0.0, false, 0, null, (int)swSelectOption_e.swSelectOptionDefault))
                    {
                        modDoc.EditDelete();
                    }

                    // The new component is selected so that EditPart2 below enters editing of this
                    // part and not another one.
                    component.Select4(false, null, false);


                    int editPart2Success = 0;
                    assemDoc.EditPart2(false, false, ref editPart2Success);
                }

                modDoc.ClearSelection2(true);
            }

            return partDoc;
        }


        /// <summary>
        /// Clear any selections that may have been made by our operations
        /// </summary>
        public static void ClearSelection()
        {
            ModelDoc2 modDoc = Addin.ActiveModDoc;

            if (modDoc != null)
                modDoc.ClearSelection2(true);
        }

        /// <summary>
        /// Takes the tag strings for a SubD model (brep constraints) and converts them to a HashSet of
        /// IwFace using the tag map.
        /// </summary>
        public static HashSet<IwFace> GetSolidworksFaces(VPGASubDObject subD, IwBrep convertedBrep)
        {
            // An empty set is returned when the tag map or its face list is missing.
            HashSet<IwFace> swFaces = new HashSet<IwFace>();

            if (subD.NewTagMap == null || subD.NewTagMap.Faces == null)
                return swFaces;

            for (int i = 0; i < subD.NewTagMap.Faces.Size; i++)
            {
                // Faces and BackFaceTags are read by the same index; stopping at the shorter list
                // keeps the BackFaceTags lookup below in range when the two lists differ in
                // length.
                if (i >= subD.NewTagMap.Faces.Size || i >= subD.NewTagMap.BackFaceTags.Size)
                    break;
                
                IwFace face = subD.NewTagMap.Faces[i];
                BackwardsFaceTagging ft = subD.NewTagMap.BackFaceTags[i];

                // This ensures we do not attempt to add a face to the set that has no finalized SW tag (e.g., generated from a mesh conversion or a 
                // face we didn't tag because it didn't go through the brep conversion).
                // If we have already converted a 3dConstraint/Sketch Plane into a compound face before importing into SW, here we'll need to undo that.
                if (ft == null || ft.GetMinControlID() < 10000000)
                    continue;

                // A face whose surface is owned by a compound face is replaced by that compound's
                // member faces, which undoes the merge into one face made before import.
                IwCFace compFace = face.Surface.SurfaceOwner as IwFace as IwCFace;

                if (compFace != null)
                {
                    IwTArray<IwFace> extractedFaces = new IwTArray<IwFace>();
                    compFace.GetFaces(extractedFaces);
                    foreach (IwFace extractedFace in extractedFaces)
                        swFaces.Add(extractedFace);
                }
                else
                {
                    swFaces.Add(face);
                }
            }

            return swFaces;
        }

        public static int GetMinIDOfFace(VPGASubDObject subD, IwFace face)
        {
            for (int i = 0; i < subD.NewTagMap.Faces.Size; i++)
            {
                IwFace otherFace = subD.NewTagMap.Faces[i];
                
                // Faces are compared by reference, so an equal but separate face object does not
                // match.
                if (otherFace != null && (object)otherFace == (object)face && i < subD.NewTagMap.BackFaceTags.Size)
                {
                    BackwardsFaceTagging ft = subD.NewTagMap.BackFaceTags[i];
                    if (ft != null)
                    {
                        return ft.GetMinControlID();
                    }
                }
            }
            // 99999999 is returned when the face is not in the tag map or has no backward tag. It
            // lies below the 10000000 limit used in GetSolidworksFaces, so such faces count as
            // untagged there.
            return 99999999;
        }

        public static IwTArray<string> GetTagStringReferenceIds(VPGASubDObject subd)
        {
            IwTArray<string> tagStrings = new IwTArray<string>();
            foreach (BrepConstraintAttribute bca in subd.SubDExec.GetAllBrepConstraints())
            {
                if (bca.TagString != null && bca.TagString.Length > 0)
                {
                    // AddUnique keeps one entry for each tag string, even when several constraints
                    // share it.
                    tagStrings.AddUnique(bca.TagString);
                }
            }
            return tagStrings;
        }


        public static IwTArray<SolidWorks.Interop.sldworks.Feature> GetTagStringSketchFeatures(VPGASubDObject subd)
        {
            IwTArray<SolidWorks.Interop.sldworks.Feature> feats = new IwTArray<SolidWorks.Interop.sldworks.Feature>();
            foreach (BrepConstraintAttribute bca in subd.SubDExec.GetAllBrepConstraints())
            {
                if (bca.TagString != null && bca.TagString.Length > 0)
                {
                    var obj = GetObjectFromString(bca.TagString);
                    if (obj != null)
                    {
                        var feat = obj as SolidWorks.Interop.sldworks.Feature;
                        if (feat != null)
                        {
                            // Only 2D sketches (ProfileFeature) and 3D sketches (3DProfileFeature)
                            // are collected. The same feature may be added once for each
                            // constraint that refers to it.
                            if (feat.GetTypeName2() == "ProfileFeature" || feat.GetTypeName2() == "3DProfileFeature")
                                feats.Add(feat);
                        }
                    }
                }
            }
            return feats;
        }

        public static IwTArray<SolidWorks.Interop.sldworks.Feature> GetTagStringDatumFeatures(VPGASubDObject subd)
        {
            IwTArray<SolidWorks.Interop.sldworks.Feature> feats = new IwTArray<SolidWorks.Interop.sldworks.Feature>();
            foreach (BrepConstraintAttribute bca in subd.SubDExec.GetAllBrepConstraints())
            {
                if (bca.TagString != null && bca.TagString.Length > 0)
                {
                    var obj = GetObjectFromString(bca.TagString);
                    if (obj != null)
                    {
                        var feat = obj as SolidWorks.Interop.sldworks.Feature;
                        // Only reference plane features are collected. As with sketches,
                        // duplicates are not removed.
                        if (feat != null && feat.GetTypeName2() == "RefPlane")
                        {
                            feats.Add(feat);
                        }
                    }
                }
            }
            return feats;
        }


        public static IwTArray<SolidWorks.Interop.sldworks.Feature> GetTagStringDatumOrSketchFeatures(VPGASubDObject subd)
        {
            IwTArray<SolidWorks.Interop.sldworks.Feature> feats = new IwTArray<SolidWorks.Interop.sldworks.Feature>();
            foreach (BrepConstraintAttribute bca in subd.SubDExec.GetAllBrepConstraints())
            {
                if (bca.TagString != null && bca.TagString.Length > 0)
                {
                    var obj = GetObjectFromString(bca.TagString);
                    if (obj != null)
                    {
                        var feat = obj as SolidWorks.Interop.sldworks.Feature;
                        if (feat != null)
                        {
                            // Every feature type is kept here, including sketches, planes and any
                            // other feature that a tag resolves to.
                            feats.Add(feat);
                        }
                    }
                }
            }
            return feats;
        }

        public static IwTArray<SolidWorks.Interop.sldworks.Body2> GetTagStringBodies(VPGASubDObject subd)
        {
            IwTArray<SolidWorks.Interop.sldworks.Body2> bodies = new IwTArray<SolidWorks.Interop.sldworks.Body2>();
            foreach (BrepConstraintAttribute bca in subd.SubDExec.GetAllBrepConstraints())
            {
                if (bca.TagString != null && bca.TagString.Length > 0)
                {
                    var obj = GetObjectFromString(bca.TagString);
                    if (obj != null)
                    {
                        var face = obj as SolidWorks.Interop.sldworks.Face2;
                        if (face != null)
                        {
                            // Tags that resolve to faces give their owning body; AddUnique stores
                            // each body only once, even when many of its faces are tagged.
                            SolidWorks.Interop.sldworks.Body2 body = face.GetBody();
                            bodies.AddUnique(body);
                        }
                    }
                }
            }
            return bodies;
        }

        public static IwTArray<SolidWorks.Interop.sldworks.Body2> GetTagStringBodies(IwTArray<string> tagStrings)
        {
            IwTArray<SolidWorks.Interop.sldworks.Body2> bodies = new IwTArray<SolidWorks.Interop.sldworks.Body2>();
            foreach (string tagString in tagStrings)
            {
                if (tagString != null && tagString.Length>0)
                {
                    var obj = GetObjectFromString(tagString);
                    if (obj != null)
                    {
                        var face = obj as SolidWorks.Interop.sldworks.Face2;
                        if (face != null)
                        {
                            SolidWorks.Interop.sldworks.Body2 body = face.GetBody();
                            bodies.AddUnique(body);
                        }
                    }
                }
            }
            return bodies;
        }


        #endregion

    }
}
