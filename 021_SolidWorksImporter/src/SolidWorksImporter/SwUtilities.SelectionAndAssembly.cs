/*
 * Reads the SolidWorks selection and assembly structure for the add-in and turns them into
 * SolidsSharp types. Each query starts from SubdivisionEditor.Addin.ActiveModDoc, and several
 * first swap in the document from GetAssemModDoc, so that selections made while editing a part
 * inside an assembly are read from the assembly's SelectionManager. Selection helpers either walk
 * every selected item with 1-based indices and mark -1, or look only at the last item selected.
 * Plane picking is tied to editor state: SetMeshSelectionFilter sets
 * DocumentEventHandler.SelectionFilter and blocks right-click and command updates, and
 * GetSelectedSWPlane releases them once a plane is found. Assembly helpers turn component
 * transforms into IwAxis2Placement values and build an IwComponent tree keyed by Component2.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Remoting.Messaging;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel.Design;
using System.Windows.Forms;


using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Nurbs;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

using Teltazo.SolidsCore;
using Teltazo.SolidsApplications;
using Teltazo.SolidsApplications.Breps;
using Teltazo.SolidsCmdModes;
using Teltazo.SolidsCmdModes.Selection;

using Teltazo.VPGASubD;
using Teltazo.VPGABrep;
using Teltazo.VPGAMesh;

using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources;
using Teltazo.VPGASubDCmdModes;
using Teltazo.VPGAMeshCmdModes;
using Teltazo.VPGABrepCmdModes;

using Teltazo.VPGARevEng;
using Teltazo.VPGARevEngCmdModes;

using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphics;
using Teltazo.VPGAGraphManager;

using Teltazo.ProSpline;
using Teltazo.WPFInterface;
using Teltazo.WarpSpline;
using Teltazo.WarpSplineCmdModes;
using Teltazo.WeightedLines;
using Teltazo.VPGAFlatUnwrapper;
using Teltazo.SolidsSheetMetal;
using Teltazo.SolidsSheetMetal.Applications;
using Teltazo.SolidsSheetMetal.Properties;

namespace SolidWorksImporter
{
    public static partial class SwUtilities
    {
        /// <summary>
        /// Collects the selected Face2 objects. An empty list means there is no document or no face
        /// among the selected items. A null result means at least one selected item has a type that
        /// the switch does not list.
        /// </summary>
        public static IwTArray<Face2> GetSelectedSurfaces()
        {
            IwTArray<Face2> surfaces = new IwTArray<Face2>();

            ModelDoc2 modDoc = SubdivisionEditor.Addin.ActiveModDoc;

            // When the active document is an assembly, the same document is used. The swap only
            // matters because GetAssemModDoc returns null for parts, and the null check below
            // covers both cases.
            ModelDoc2 edittedDoc = GetAssemModDoc();
            if (edittedDoc != null)
                modDoc = edittedDoc;
            if (modDoc == null)
                return surfaces;

            SelectionMgr selMgr = modDoc.SelectionManager;

            // Mark -1 counts items whatever their selection mark. The SelectionManager indices run
            // from 1 to this count, which is why the loop passes q + 1.
            int numSelected = selMgr.GetSelectedObjectCount2(-1);
            if (numSelected > 0)
            {
                for (int q = 0; q < numSelected; q++)
                {

                    //  get each object selected 
                    object obj = selMgr.GetSelectedObject6(q + 1, -1);
                    if (obj != null)
                    {
                        swSelectType_e type = (swSelectType_e)selMgr.GetSelectedObjectType3(q + 1, -1);
                        // Only faces reach the result. Solid and surface bodies, body and
                        // reference-surface features, edges and vertices are accepted, and their
                        // bodies are fetched but never stored. Any other type ends the whole call.
                        switch (type)
                        {
                            case swSelectType_e.swSelSOLIDBODIES:
                            case swSelectType_e.swSelSURFACEBODIES:
                                break;
                            case swSelectType_e.swSelBODYFEATURES:
                            case swSelectType_e.swSelREFSURFACES:
                                Feature featSurface = obj as Feature;
                                Body2 bodj = featSurface.GetBody();
                                break;
                            case swSelectType_e.swSelEDGES:
                                Edge edge = obj as Edge;
                                Body2 b2 = edge.GetBody();
                                break;
              

                            case swSelectType_e.swSelFACES:
                                Face2 face = obj as Face2;
                                if (face != null)
                                {
                                    surfaces.Add(face);
                                    Body2 b = face.GetBody();
                                }
                                break;


                            case swSelectType_e.swSelVERTICES:
                                Vertex vertex = obj as Vertex;
                                object[] edges = vertex.GetEdges();
                                Edge iw = (edges[0] as Edge);
                                Body2 b22 = iw.GetBody();
                                break;
                            default:
                                // One unlisted item, for example a sketch among three faces,
                                // discards the faces already gathered and returns null rather than
                                // a list.
                                return null;
                        }
                    }
                }
            }
            return surfaces;
        }

        public static bool HasSurfaceSelected()
        {
            IwTArray<Face2> surfaces = GetSelectedSurfaces();
            // The null test is needed because GetSelectedSurfaces returns null for mixed
            // selections. Such a selection therefore counts as having no surface.
            if (surfaces != null && surfaces.Size > 0)
                return true;
            return false;
        }

        /// <summary>
        /// Returns true as soon as any selected item is a datum plane, checking items from first to
        /// last. It returns false when there is no active document or nothing is selected.
        /// </summary>
        public static bool HasPlaneSelected()
        {
            ModelDoc2 modDoc = SubdivisionEditor.Addin.ActiveModDoc;
            if (modDoc != null)
            {
                ModelDoc2 edittedDoc = GetAssemModDoc();
                if (edittedDoc != null)
                    modDoc = edittedDoc;

                SelectionMgr selMgr = modDoc.SelectionManager;

                int numSelected = selMgr.GetSelectedObjectCount2(-1);
                if (numSelected > 0)
                {
                    for (int q = 0; q < numSelected; q++)
                    {

                        //  get each object selected 
                        int selIdx = q + 1;
                        object obj = selMgr.GetSelectedObject6(selIdx, -1);
                        if (obj != null)
                        {
                            swSelectType_e type = (swSelectType_e)selMgr.GetSelectedObjectType3(selIdx, -1);
                            switch (type)
                            {
                                case swSelectType_e.swSelDATUMPLANES:  //  4 is plane
                                    return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks that every selected item is a datum plane, a face or a sketch. Unlike the other
        /// helpers it reads the active document's SelectionManager directly, without swapping in
        /// the assembly.
        /// </summary>
        public static bool HasSurfacePlaneOrSketchConstraintEntitiesSelected(out int numSelected)
        {
            numSelected = 0;
            ModelDoc2 modDoc = SubdivisionEditor.Addin.ActiveModDoc;
            if (modDoc != null)
            {
                SelectionMgr selMgr = modDoc.SelectionManager;

                // numSelected is written before any check. Callers get the real count even when
                // the method returns false, and zero when there is no active document.
                numSelected = selMgr.GetSelectedObjectCount2(-1);
                if (numSelected > 0)
                {
                    for (int q = 0; q < numSelected; q++)
                    {

                        //  get each object selected 
                        int selIdx = q + 1;
                        object obj = selMgr.GetSelectedObject6(selIdx, -1);
                        if (obj != null)
                        {
                            swSelectType_e type = (swSelectType_e)selMgr.GetSelectedObjectType3(selIdx, -1);
                            switch (type)
                            {
                                case swSelectType_e.swSelDATUMPLANES:
                                case swSelectType_e.swSelFACES:
                                case swSelectType_e.swSelSKETCHES:
                                    break;
                                default:
                                    // The first item of any other type gives false, even if
                                    // earlier items passed. Items whose object is null are skipped
                                    // and do not count against the selection.
                                    return false;
                            }
                        }
                    }
                }
            }
            // Also reached with no document or an empty selection. An empty selection passes the
            // type test, so callers must read numSelected to tell it apart.
            return true;
        }

        /// <summary>
        /// Looks only at the most recent selection. It returns true when that item is a sketch, a
        /// sketch segment or point (internal or external), or an edge.
        /// </summary>
        public static bool HasCurveSelected()
        {
            ModelDoc2 modDoc = SubdivisionEditor.Addin.ActiveModDoc;
            if (modDoc != null)
            {
                SelectionMgr selMgr = modDoc.SelectionManager;

                int numSelected = selMgr.GetSelectedObjectCount2(-1);
                int lastObject = numSelected;
                if (numSelected > 0)
                {

                    // Passing the count as the index reads the last selected item. With three
                    // items selected, index 3 is the newest.
                    object obj = selMgr.GetSelectedObject6(lastObject, -1);
                    if (obj != null)
                    {
                        swSelectType_e type = (swSelectType_e)selMgr.GetSelectedObjectType3(lastObject, -1);
                        switch (type)
                        {
                            case swSelectType_e.swSelSKETCHES:
                            case swSelectType_e.swSelSKETCHSEGS:
                            case swSelectType_e.swSelEXTSKETCHSEGS:
                            case swSelectType_e.swSelSKETCHPOINTS:
                            case swSelectType_e.swSelEXTSKETCHPOINTS:
                            case swSelectType_e.swSelEDGES:
                                return true;
                                
                        }
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Reorders shellBreps in place by ascending face count. The shells are copied to a List,
        /// sorted there and then written back into the same IwTArray.
        /// </summary>
        public static void SortPolyBrepShells(IwTArray<IwPolyBrep> shellBreps)
        {

            List<IwPolyBrep> polybreps = new List<IwPolyBrep>();
            polybreps.AddRange((IEnumerable<IwPolyBrep>)shellBreps);
            // Compares face counts only. For example, shells with 6, 1 and 4 faces come out as 1,
            // 4, 6.
            Comparison<IwPolyBrep> sortFaceCount = delegate(IwPolyBrep first, IwPolyBrep second)
            {
                IwTArray<IwPolyFace> f1 = first.GetPolyFaces();
                int fc1 = f1.Size;
                f1.Clear();
                IwTArray<IwPolyFace> f2 = second.GetPolyFaces();
                int fc2 = f2.Size;

                if (fc1 == fc2)
                    return 0;
                else if (fc1 > fc2)
                    return 1;
                else
                    return -1;
            };

            // List.Sort is not a stable sort, so shells with equal face counts may change their
            // relative order.
            polybreps.Sort(sortFaceCount);

            // The caller's array is emptied and refilled, so any reference the caller holds to
            // shellBreps sees the sorted order.
            shellBreps.Clear();

            for (int i = 0; i < polybreps.Count; i++)
            {
                shellBreps.Add(polybreps[i]);
            }
            polybreps.Clear();
        }

        /// <summary>
        /// Builds a placement from the direction vectors that MathTransform.GetData2 returns
        /// through its ref arguments. The last ref argument is a plain double and is not used here.
        /// </summary>
        public static IwAxis2Placement GetPlacementFromTransform(MathTransform trans)
        {
            object rotation = null, translation = null, scale = null, skew = null;
            double dOutDeterminant = 0;
            trans.GetData2(ref rotation,
                            ref translation,
                            ref scale,
                            ref skew,
                            ref dOutDeterminant);
            MathVector rotVector = rotation as MathVector;
            MathVector transVector = translation as MathVector;
            MathVector scaleVector = scale as MathVector;
            MathVector skewVector = skew as MathVector;

            double[] defaultX = rotVector.ArrayData;
            double[] defaultY = transVector.ArrayData;
            double[] defaultTrans = scaleVector.ArrayData;
            double[] rotations = skewVector.ArrayData;


            // The three vectors handed to SetCanonical come from the fourth, first and second
            // GetData2 outputs, in that order. The third output is read but not passed on.
            IwVector3d xDir = new IwVector3d(rotations[0], rotations[1], rotations[2]);
            IwVector3d yDir = new IwVector3d(defaultX[0], defaultX[1], defaultX[2]);
            IwVector3d zDir = new IwVector3d(defaultY[0], defaultY[1], defaultY[2]);

            
            IwAxis2Placement placement = IwAxis2Placement.Identity;
            placement.SetCanonical(xDir, yDir, zDir);
            return placement;
        }

        /// <summary>
        /// Wraps GetSelectedSWPlane for primitive creation with no calling command. On failure it
        /// also sets the pick-a-plane message on the sketch page's creation property page.
        /// </summary>
        public static void GetSelectedSWPlaneForPrimitives(out bool success, out IwAxis2Placement place)
        {
            GetSelectedSWPlane(out success, out place, "");
            if (!success && SubdivisionEditor.Addin.SketchPage != null)
            {
                SubdivisionEditor.Addin.SketchPage.SubdCreationPropertyPage.SetMessage3("Please Pick a Plane in the Feature Tree or in the Viewport.",
                    4, 1, "Action Required");
            }
        }



        /// <summary>
        ///  Gets the active assembly in SolidWorks
        /// </summary>
        public static AssemblyDoc GetActiveAssembly()
        {

            // Returns null unless the active document is an assembly. The cast then exposes the
            // AssemblyDoc interface of the same document.
            ModelDoc2 modDoc = GetAssemModDoc();
            if (modDoc != null)
                return modDoc as AssemblyDoc;
            return null;
        }

        /// <summary>
        /// Returns the active document only when IsAssemblyDoc accepts it, otherwise null. Several
        /// helpers use this null to decide whether to read the selection from the assembly.
        /// </summary>
        public static ModelDoc2 GetAssemModDoc()
        {
            ModelDoc2 modDoc = SubdivisionEditor.Addin.ActiveModDoc;
            if (IsAssemblyDoc(modDoc))
                return modDoc;
            else
                return null;
        }

        /// <summary>
        /// While a part is being edited in context, this returns the assembly's edit target.
        /// Otherwise it returns the active document if it is a part, and null in every other case.
        /// </summary>
        public static ModelDoc2 GetPartModDoc()
        {
            ModelDoc2 modDoc = SubdivisionEditor.Addin.ActiveModDoc;
            ModelDoc2 assem = GetAssemModDoc();
            if (assem != null)
            {
                AssemblyDoc assemDoc = assem as AssemblyDoc;
                if (assemDoc != null)
                {
                    ModelDoc2 assemPart = assemDoc.GetEditTarget();
                    if (assemPart != null && IsPartDoc(assemPart))
                    {
                        return assemPart;
                    }
                }
            }

            // Reached when there is no assembly, or when the edit target is missing or not a part,
            // for example while a sub-assembly is being edited.
            if (IsPartDoc(modDoc))
                return modDoc;

            modDoc = SubdivisionEditor.Addin.ActiveModDoc;
            if (IsPartDoc(modDoc))
                return modDoc;
            else
                return null;
        }

        /// <summary>
        /// Finds the placement of the part being edited inside assem. It returns identity and
        /// success = false unless a component matches both the given part and the assembly's
        /// edit-target component.
        /// </summary>
        public static IwAxis2Placement GetPartTransformFromAssembly(AssemblyDoc assem, PartDoc part, out bool success)
        {
            IwAxis2Placement transform = IwAxis2Placement.Identity;
            IwVector3d origin = new IwVector3d(0,0,0);
            IwVector3d xDir = new IwVector3d(1,0,0);
            IwVector3d yDir = new IwVector3d(0,1,0);

            success = false;

            if (assem != null && part != null)
            {
                object[] children = null;
                // Passing false to GetComponents includes components at every level, not only
                // top-level ones. This lets a part nested in a sub-assembly be found.
                children = (object[])assem.GetComponents(false);

                Component2 activeComp = assem.GetEditTargetComponent();
                string name = activeComp.Name2;

                for (int i = 0; i < children.Length; i++)
                {
                    Component2 comp = (Component2)children[i];

                    string compName = comp.Name2;

                    ModelDoc2 compDoc = comp.GetModelDoc2();
                    // A suppressed or lightweight component gives null here and is skipped.
                    if (compDoc == null)
                        continue;
                    swDocumentTypes_e type = (swDocumentTypes_e)((IModelDoc2)compDoc).GetType();
                    if (type == swDocumentTypes_e.swDocPART)
                    {
                        PartDoc partDocCmp = compDoc as PartDoc;
                        // Both tests are needed because one PartDoc can appear as several
                        // components. Matching the edit-target component picks the single instance
                        // being edited.
                        if (partDocCmp != null && partDocCmp.Equals(part) && activeComp.Equals(comp))
                        {
                            MathTransform swTrans = comp.Transform2;

                            // Transform2 ArrayData holds a 3x3 rotation in elements 0–8 and the
                            // translation in elements 9–11. Rows 0–2 and 3–5 become the x and y
                            // axes. For a component moved 0.1 along x with no rotation, this gives
                            // x (1,0,0), y (0,1,0) and origin (0.1,0,0).
                            double[] defaultTrans = swTrans.ArrayData;

                            xDir.x = defaultTrans[0];
                            xDir.y = defaultTrans[1];
                            xDir.z = defaultTrans[2];
                            yDir.x = defaultTrans[3];
                            yDir.y = defaultTrans[4];
                            yDir.z = defaultTrans[5];
                            origin.x = defaultTrans[9];
                            origin.y = defaultTrans[10];
                            origin.z = defaultTrans[11];

                            transform = new IwAxis2Placement(origin, xDir, yDir);
                            success = true;
                            return transform;
                        }
                    }
                }
            }
            // Still the identity placement here, with success left false.
            return transform;
        }

        /// <summary>
        /// Returns a root IwComponent with no parent and no Component2, whose subtree mirrors root.
        /// componentMap is filled in the same pass so that each Component2 can be looked up to its
        /// tree node.
        /// </summary>
        public static IwComponent MakeAssemblyTree(AssemblyDoc root, out Dictionary<Component2, IwComponent> componentMap)
        {

            componentMap = new Dictionary<Component2, IwComponent>();
            Configuration cfg = SubdivisionEditor.Addin.ActiveModDoc.GetActiveConfiguration();
            string cfgName = cfg.Name;
            Component2 rootCmp = cfg.GetRootComponent3(false);
            if (rootCmp != null)
            {
                AssemblyDoc assmDoc = rootCmp.GetModelDoc2() as AssemblyDoc;
                if (assmDoc != null)
                    assmDoc.Equals(root);

                string name = rootCmp.Name2;
                bool isRoot1 = rootCmp.IsRoot();
                object children = rootCmp.GetChildren();

            }

            // Only ProcessAssembly fills the tree. The configuration queries above do not affect
            // the result, though they do require an active document.
            IwComponent treeRoot = new IwComponent(null, null);

            ProcessAssembly(root, treeRoot, componentMap);

            return treeRoot;

        }

        /// <summary>
        /// Walks top-level components depth-first. Part components become leaves with Name and
        /// UniqueId set from the SolidWorks component ID, and sub-assemblies become named nodes
        /// whose own components are processed beneath them.
        /// </summary>
        public static void ProcessAssembly(AssemblyDoc parentDoc, IwComponent pComp, Dictionary<Component2, IwComponent> componentMap)
        {
            // Passing true returns only the direct children of parentDoc. The recursion into
            // sub-assemblies supplies the deeper levels.
            object[] components = parentDoc.GetComponents(true) as object[];
            foreach(object o in components)
            {
                Component2 comp = o as Component2;
                if (comp != null)
                {
                    PartDoc partDoc = comp.GetModelDoc2() as PartDoc;
                    // A component whose model is not loaded yields neither a PartDoc nor an
                    // AssemblyDoc, so it gets no node and is left out of the map.
                    if (partDoc != null)
                    {
                        IwComponent child = new IwComponent(pComp, comp);
                        ((Node)child).Name = comp.Name2;
                        int id = comp.GetID();
                        ((Node)child).UniqueId = id;
                        if (componentMap.ContainsKey(comp))
                        {
                            Component2 c2 = componentMap[comp].GetComponent();
                            PartDoc p1 = c2.GetModelDoc2();
                            p1.Equals(partDoc);
                        }
                        // Dictionary.Add throws on an existing key. Each Component2 must therefore
                        // reach this point only once across the whole recursion, and the check
                        // above does not prevent the throw.
                        componentMap.Add(comp, child);
                    }
                    AssemblyDoc assem = comp.GetModelDoc2() as AssemblyDoc;
                    // A sub-assembly node is added to the map before its children are processed,
                    // so lookups from any depth find their parent's node.
                    if (assem != null)
                    {
                        IwComponent child = new IwComponent(pComp, comp);
                        ((Node)child).Name = comp.Name2;
                        componentMap.Add(comp, child);
                        ProcessAssembly(assem, child, componentMap);
                    }
                }
            }
        }


        /// <summary>
        /// Returns the placement of partDoc's component in the active assembly. It falls back to
        /// world axes when there is no part or no active assembly.
        /// </summary>
        public static IwAxis2Placement GetPartComponentTransform(PartDoc partDoc)
        {
            if (partDoc != null)
            {
                AssemblyDoc assem = GetActiveAssembly();
                if (assem != null)
                {
                    Component2 comp = GetComponentFromPartDoc(partDoc, assem);

                    IwVector3d origin, xDir, yDir;
                    GetComponentNodePlacement(comp, out origin, out xDir, out yDir);
                    // The arguments are passed in the order origin, x, y, the same order used in
                    // GetPartTransformFromAssembly.
                    return new IwAxis2Placement(origin, xDir, yDir);
                }
            }
            // Origin at zero with x and y along the world axes is the placement used for a part
            // opened on its own.
            return new IwAxis2Placement(IwVector3d.Zero, IwVector3d.UnitX, IwVector3d.UnitY);
        }

        /// <summary>
        /// Reads the last selected datum plane as a placement, and only while Global.OpenContext is
        /// in editing mode. success reports whether a plane was found. Either way the call updates
        /// the prompts and the selection state of the editor.
        /// </summary>
        public static void GetSelectedSWPlane(out bool success, out IwAxis2Placement place, string optCallingCommand)
        {
            place = default(IwAxis2Placement);
            success = false;
            // Remembered so that the selection made under a command-specific filter can be cleared
            // once a plane has been read.
            bool setSelFilter = SetMeshSelectionFilter(optCallingCommand);
            
            if (Global.OpenContext.IsEditingMode)
            {
                ModelDoc2 selModDoc = SubdivisionEditor.Addin.ActiveModDoc;
                AssemblyDoc assem = SwUtilities.GetActiveAssembly();
                ModelDoc2 partDoc = SwUtilities.GetPartModDoc();
                if (assem != null)
                {
                    // In an assembly the selection lives on the assembly document, even while a
                    // part is the edit target.
                    selModDoc = assem as ModelDoc2;
                }
                if (selModDoc != null)
                {
                    SelectionMgr selMgr = selModDoc.SelectionManager;
                    int count = selMgr.GetSelectedObjectCount2(-1);
                    if (count > 0)
                    {
                        // Index count is the most recently selected item. The component and the
                        // edit-target flag are read for the same item.
                        object selObj = selMgr.GetSelectedObject6(count, -1);
                        object comp = selMgr.GetSelectedObjectsComponent4(count, -1);
                        // Tells whether the plane belongs to the component being edited. If it
                        // does not, its placement must be moved into the edit target's space
                        // further down.
                        bool edittingSelectedComp = selMgr.IsInEditTarget2(count, -1);
                        if (selObj != null)
                        {
                            swSelectType_e type = (swSelectType_e)selMgr.GetSelectedObjectType3(count, -1);
                            switch (type)
                            {
                                case swSelectType_e.swSelDATUMPLANES:
                                    Component2 component = comp as Component2;
                                    Feature feat = selObj as Feature;
                                    if (feat != null)
                                    {
                                        string name = feat.Name;
                                        // A datum plane's specific feature is an IRefPlane, whose
                                        // Transform gives the plane's frame as a MathTransform.
                                        MathTransform trans = ((IRefPlane)feat.GetSpecificFeature2()).Transform;
                                        int fid = feat.GetID();
                                        name = feat.Name;

                                        object rot = null, t1 = null, t2 = null, t3 = null;
                                        double dOutDeterminant = 0;
                                        trans.GetData2(ref rot, ref t1, ref t2, ref t3, ref dOutDeterminant);
                                        MathVector x1 = rot as MathVector;
                                        MathVector x2 = t1 as MathVector;
                                        MathVector x3 = t2 as MathVector;
                                        MathVector x4 = t3 as MathVector;

                                        double[] defaultX = x1.ArrayData;
                                        double[] defaultTrans = x2.ArrayData;
                                        double[] defaultY = x3.ArrayData;
                                        double[] origin = x4.ArrayData;

                                        // As in GetPlacementFromTransform, SetCanonical receives
                                        // the fourth, first and second GetData2 outputs, in that
                                        // order.
                                        IwVector3d zDir = new IwVector3d(origin[0], origin[1], origin[2]);
                                        IwVector3d xDir = new IwVector3d(defaultX[0], defaultX[1], defaultX[2]);
                                        IwVector3d orig = new IwVector3d(defaultTrans[0], defaultTrans[1], defaultTrans[2]);


                                        place.SetCanonical(zDir, xDir, orig);
                                        success = true;
                                        // Only for a plane on another component of an active
                                        // assembly. The plane is carried through the inverted
                                        // target-to-component transform so that it lands in the
                                        // edited part's coordinates.
                                        if (!edittingSelectedComp && assem != null)
                                        {
                                            bool success1;
                                            IwAxis2Placement compTransform = IwAxis2Placement.Identity;
                                            compTransform = GetTransformFromTargetToComponent(component, out success1);
                                            if (success1)
                                            {
                                                IwAxis2Placement outPlace = IwAxis2Placement.Identity;
                                                // The inversion is applied to compTransform before
                                                // it is used, so the placement is mapped from the
                                                // plane's component into the target.
                                                compTransform.Invert();
                                                place.TransformAxis2Placement(compTransform, ref outPlace);
                                                place = outPlace;
                                            }
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
            // Failure leaves the filter and the blocks set by SetMeshSelectionFilter in place,
            // apart from command updates, so the user can keep picking. The prompt goes to the
            // mesh page when a mesh object is being edited and to the sketch page otherwise.
            if (!success)
            {
                if (Global.CurrentEditingObject is VPGAMeshObject)
                {
                    EditSubdPMPage propPage = Global.OpenContext.UserPage as EditSubdPMPage;
                    propPage.SetRefMeshPlaneMessage();
                }
                else
                {
                    if (SubdivisionEditor.Addin.SketchPage != null && SubdivisionEditor.Addin.SketchPage.SubdCreationPropertyPage != null)
                    {
                        SubdivisionEditor.Addin.SketchPage.SubdCreationPropertyPage.SetMessage3("Please Pick a Plane in the Feature Tree or in the Viewport.",
                            4, 1, "Action Required");

                    }
                }
            }
            else
            {
                // Success undoes the filter, the right-click block and the command-update block
                // that SetMeshSelectionFilter may have set.
                DocumentEventHandler.SelectionFilter = CmdSelectionFilter.None;
                DocViewHandler.BlockCommandUpdates = false;
                SubdivisionEditor.Addin.SubDEditor.BlockRightClick = false;

                // The picked plane is cleared only when a command filter was active, so that the
                // plane does not stay selected for the next action.
                if (setSelFilter)
                    ClearSelection();
            }
            // Command updates are released on both paths, including failure.
            DocViewHandler.BlockCommandUpdates = false;
        }

        /// <summary>
        /// For the three plane-picking command labels, this restricts selection to a matching plane
        /// filter, blocks right-click and command updates, and returns true. Any other command
        /// changes nothing and returns false.
        /// </summary>
        public static bool SetMeshSelectionFilter(string cmd)
        {

            bool response = false;

            if (cmd == Strings.CommandLabels.SnapMeshGeomToPlane)
            {
                DocumentEventHandler.SelectionFilter = CmdSelectionFilter.PlanesForSnappingRefMeshGeometry;
                SubdivisionEditor.Addin.SubDEditor.BlockRightClick = true;
                DocViewHandler.BlockCommandUpdates = true;


                response = true;
            }
            else if (cmd == Strings.CommandLabels.CenterSelectionOnPlane)
            {
                DocumentEventHandler.SelectionFilter = CmdSelectionFilter.PlanesForCenterSelection;
                SubdivisionEditor.Addin.SubDEditor.BlockRightClick = true;
                DocViewHandler.BlockCommandUpdates = true;
                response = true;
            }
            else if (cmd == Strings.CommandLabels.OrientToPlane)
            {
                DocumentEventHandler.SelectionFilter = CmdSelectionFilter.PlanesForOrient;
                SubdivisionEditor.Addin.SubDEditor.BlockRightClick = true;
                DocViewHandler.BlockCommandUpdates = true;
                response = true;
            }
            return response;
          
        }
    }
}
