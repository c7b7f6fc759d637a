/*
 * Manages the subdivision editing contexts attached to one SolidWorks part document. Each editable
 * body is a FeatureContextGroup that wraps a PlatformContext, and these groups are kept in a list
 * alongside Global.OpenContext, Global.OpenContextContainer and the FeatureContext property.
 * SetActiveContext and BindContextToModelDoc choose or create the context for a feature's PID. The
 * Load methods fill the list from saved data, either by deserializing it directly or by sending it
 * through a named pipe to an external converter process and rebuilding objects from its reply. The
 * remaining methods stream context state for saving and rollback, and detach and dispose contexts
 * when they are cleared.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.WPFTopLevel;
using SW = SolidWorks.Interop.sldworks;
using SWCONST = SolidWorks.Interop.swconst;
using System.Reflection;

namespace SolidWorksImporter
    {
    /// <summary>
    /// Part-document variant of ModelContextDocument: it reports itself as a part context and keeps
    /// every body context in its own group list.
    /// </summary>
    public class PartContextDocument : ModelContextDocument
        {
        /// <summary>
        /// Groups owned by this document; every path that removes a group also disposes it, and
        /// Dispose releases the whole list.
        /// </summary>
        private IwTArray<FeatureContextGroup> m_contextsInThisDoc;
        /// <summary>
        /// Guards LoadBodyGroupsFromExternalStream so it deserializes at most once per instance; it
        /// is set before deserializing, so a failed load is not attempted again.
        /// </summary>
        private bool m_alreadyLoaded = false;

        public PartContextDocument(SolidWorks.Interop.sldworks.ModelDoc2 modDoc)
            : base(modDoc)
            {
            // Starts with an empty list; groups are added only by CreateNewContext and the Load
            // methods.
            m_contextsInThisDoc = new IwTArray<FeatureContextGroup>();
            }

        protected override void Dispose(bool disposing)
            {
            // Managed groups are released only on an explicit Dispose, not when called from a
            // finalizer.
            if (disposing)
                {
                if (m_contextsInThisDoc != null)
                    {
                    // Each group is disposed first, then the array that held them.
                    m_contextsInThisDoc.DisposeContents<FeatureContextGroup>();
                    m_contextsInThisDoc.Dispose();
                    }
                }
            }

        public override bool IsAssemblyContext()
            {
            return false;
            }

        public override bool IsPartContext()
            {
            return true;
            }

        public FeatureContextGroup[] GetContextGroupArray()
            {
            // ClampDataArray is called before DataArray is read, so the returned array reflects
            // the list's current contents.
            m_contextsInThisDoc.ClampDataArray();
            return m_contextsInThisDoc.DataArray;
            }

        /// <summary>
        /// Makes the context whose feature PID matches pid the open one and returns whether any
        /// match was found. The current FeatureContext is tried first. Every group is then scanned
        /// in list order, and each group is tested by PID and then, if that fails, by subdivision
        /// node name. Because both tests run for a group before the next group is examined, an
        /// earlier group that matches by name wins over a later group that matches by PID.
        /// </summary>
        public override bool SetActiveContext(byte[] pid, string featureName)
            {
            SW.ModelDoc2 swAssembly = SwUtilities.GetAssemModDoc();
            SW.ModelDoc2 swPart = SwUtilities.GetPartModDoc();

            // PIDs are matched against the part document, or against the assembly document when no
            // part is open.
            if (swPart == null)
                swPart = swAssembly;

            if (FeatureContext != null)
                {
                if (FeatureContext.DoesMatchPID(swPart, pid))
                    {
                    Global.OpenContext = FeatureContext.ContextOfBody;
                    // Each VPGASubDObject child is assigned in turn, so the last one in child
                    // order ends up as the EditObject.
                    foreach (Node node in Global.OpenContext.GraphicObjContainer.GetChildren())
                        {
                        if (node is VPGASubDObject)
                            {
                            Global.OpenContext.GraphicObjContainer.EditObject = node as VPGASubDObject;
                            }
                        }
                    return true;
                    }
                }
            foreach (FeatureContextGroup contextGroup in m_contextsInThisDoc)
                {
                if (contextGroup.DoesMatchPID(swPart, pid))
                    {
                    // A PID match makes this group the FeatureContext even when it has no body
                    // context; in that case true is still returned and Global.OpenContext is left
                    // null.
                    FeatureContext = contextGroup;
                    Global.OpenContext = contextGroup.ContextOfBody;
                    if (Global.OpenContext != null)
                        {
                        foreach (Node node in Global.OpenContext.GraphicObjContainer.GetChildren())
                            {
                            if (node is VPGASubDObject)
                                {
                                Global.OpenContext.GraphicObjContainer.EditObject = node as VPGASubDObject;
                                // Renames the node to the feature's current tree name so that the
                                // name-based fallback below can still find it after a rename.
                                if (featureName != null)
                                    node.Name = featureName;
                                }
                            }
                        }
                    return true;
                    }
                else
                    {
                    // the PID did not match, could have been renamed in feature tree.
                    // rename the features match by name and reset the feature PID
                    if (featureName != null)
                        {
                        // Fallback for renamed features. For example, if a group's stored PID is
                        // stale but it holds a node named "Body1" and featureName is "Body1", that
                        // group takes the new pid, in both the group and the node, and becomes the
                        // open context.
                        PlatformContext ofBody = contextGroup.ContextOfBody;
                        if (ofBody != null)
                            {
                            foreach (Node node in ofBody.GraphicObjContainer.GetChildren())
                                {
                                if (node is VPGASubDObject && node.Name != null && featureName == node.Name)
                                    {
                                    contextGroup.SetFeaturePid(pid);
                                    VPGASubDObject subDObject = node as VPGASubDObject;
                                    subDObject.FeaturePid = pid;
                                    Global.OpenContext = contextGroup.ContextOfBody;

                                    Global.OpenContext.GraphicObjContainer.EditObject = subDObject;
                                    if (featureName != null)
                                        node.Name = featureName;
                                    return true;
                                    }
                                }
                            }
                        }
                    }
                }
            return false;
            }

        /// <summary>
        /// Ensures there is an open context before editing starts. If the open context belongs to
        /// one of this document's groups, already has children, and its group carries a feature
        /// PID, a fresh temporary context is created in its place. With no open context, it first
        /// tries the context saved in the SolidWorks document, then a document change if no
        /// container exists, and only then a new context.
        /// </summary>
        public override void BindContextToModelDoc(SolidWorks.Interop.sldworks.PartDoc part)
            {
            if( Global.OpenContext != null)
                {
                foreach (FeatureContextGroup contextGroup in m_contextsInThisDoc)
                    {
                    // Don't allow editing on consumed bodies or it will double consume them
                    if (Global.OpenContext.Equals(contextGroup.ContextOfBody))
                        {
                        if (Global.OpenContext.GraphicObjContainer.Children.Count > 0)
                            {
                            if (contextGroup.GetFeaturePid() != null)
                                {
                                CreateNewContext();
                                break;
                                }
                            }
                        }
                    }
                }
            if (Global.OpenContext == null)
                {
                // CreateNewContext passes Global.OpenContextContainer to the new PlatformContext,
                // so the container is established before falling back to it.
                SubdivisionEditor.Addin.LoadContextFromSWDocument();
                if (Global.OpenContextContainer == null)
                    {
                    SubdivisionEditor.Addin.OnDocChange();
                    }

                if(Global.OpenContext == null)
                CreateNewContext();
                }
            }
        /// <summary>
        /// True when at least one group is tied to a feature PID; an empty list gives false.
        /// </summary>
        public override bool HasContextDataWithPid()
            {
            foreach (FeatureContextGroup contextGroup in m_contextsInThisDoc)
                {
                if (contextGroup.GetFeaturePid() != null)
                    return true;
                }
            return false;
            }

        /// <summary>
        /// Readies the groups for saving. Groups with no body context are collected and removed
        /// after the loop rather than during the enumeration. Groups whose ChunkedStream is null
        /// are serialized now, and groups that already hold a stream are left as they are.
        /// </summary>
        public override void PrepareBodyGroupStreams()
            {
            IwTArray<FeatureContextGroup> removeIfNoContext = new IwTArray<FeatureContextGroup>();
            foreach (FeatureContextGroup contextGroup in m_contextsInThisDoc)
                {
                if (contextGroup.ContextOfBody == null)
                    {
                    removeIfNoContext.Add(contextGroup);
                    continue;
                    }
                if (contextGroup.ChunkedStream() == null)
                    contextGroup.SaveContextToStream();
                }
            foreach (FeatureContextGroup groupToRemove in removeIfNoContext)
                {
                // don't need to save
                m_contextsInThisDoc.RemoveElement(groupToRemove);
                groupToRemove.Dispose();
                }
            }

        /// <summary>
        /// Creates a temporary context with its own property page and group, adds the group to the
        /// list, and makes it the FeatureContext. It does not assign Global.OpenContext itself.
        /// </summary>
        private FeatureContextGroup CreateNewContext()
            {
            string str = "SolidWorks Platform";

            FeatureContextGroup contextGroup; // Add result to here

            // The counter is post-incremented, so successive calls produce names that end in
            // different numbers.
            PlatformContext context = new PlatformContext(
                str + s_contextCounter++.ToString(),
                Global.OpenContextContainer);

            context.UserPage = new EditSubdPMPage();

            // New contexts start as temporary; the Load paths clear this flag for contexts rebuilt
            // from saved data.
            context.IsTempContext = true;

            // turn off transparency (it seems to need to get turned off then on again for them
            // to start rendering nicely
            Teltazo.OpenGL.IwgfxInterface.EnableTransparency(false, false);

            Global.ActiveViewport.ShowXYZAxes = false;
            Global.ActiveViewport.ShowOrigin = false;

            // The group wraps the context; callers reach the context again through ContextOfBody.
            contextGroup = new FeatureContextGroup(context);

            m_contextsInThisDoc.Add(contextGroup);
            FeatureContext = contextGroup;
            return contextGroup;
            }

        /// <summary>
        /// Removes and disposes the group whose body context equals contextToRemove. If several
        /// groups match, only the last one found is removed; if none match, nothing happens. The
        /// context itself is not detached from the container here, so callers do that first.
        /// </summary>
        private void RemoveAndDeleteContext(PlatformContext contextToRemove)
            {
            FeatureContextGroup contextGroupToDispose = null;
            foreach (FeatureContextGroup contextGroup in m_contextsInThisDoc)
                {
                if (contextGroup.ContextOfBody != null)
                    {
                    if (contextGroup.ContextOfBody.Equals(contextToRemove))
                        {
                        contextGroupToDispose = contextGroup;
                        }
                    }
                }
            if (contextGroupToDispose != null)
                {
                m_contextsInThisDoc.RemoveElement(contextGroupToDispose);
                contextGroupToDispose.Dispose();
                }
            }
        /// <summary>
        /// Reads one context from a stream through DocumentStreamBinder. If there is no open
        /// context, or the current editing object is not a subdivision object, the stream's context
        /// becomes a new group and the open context. Otherwise its subdivision faces are merged
        /// into the object being edited.
        /// </summary>
        public override void LoadContextFromExternalStream(System.IO.Stream stream)
            {
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            bf.Binder = new DocumentStreamBinder();
            object digObject = bf.Deserialize(stream);
            // if it is a CyborgVersionSaveWrapper then there is an extra object with the context
            if (digObject is CyborgVersionSaveWrapper)
                {
                // The wrapper object comes first in the stream, and the context is the next object
                // after it.
                digObject = bf.Deserialize(stream);
                }
            VPGASubDObject subDobject = Global.CurrentEditingObject as VPGASubDObject;
            PlatformContext platformContext;
            FeatureContextGroup contextGroup;
            if (OpenContext == null || subDobject == null)
                {
                platformContext = null;
                platformContext = digObject as PlatformContext;
                contextGroup = new FeatureContextGroup(platformContext);
                m_contextsInThisDoc.Add(contextGroup);
                // The new group becomes both the FeatureContext and the globally open context, and
                // is added to the container below.
                FeatureContext = contextGroup;

                Global.OpenContext = platformContext;
                // Clears any hidden-body state the context carried when it was saved.
                Global.OpenContext.HiddenBodies.ReSet();
                if (platformContext.UserPage == null)
                    {
                    platformContext.UserPage = new EditSubdPMPage();
                    }
                Global.OpenContextContainer.AddChild(platformContext);
                }
            else
                {
                // The foreach below casts each child to VPGASubDObject, so the imported container
                // is expected to hold only subdivision objects.
                IwTArray<Node> vPGASubDObjectArray = new IwTArray<Node>();
                (digObject as PlatformContext).GraphicObjContainer.GetArrayOfChildren(vPGASubDObjectArray);
                if (vPGASubDObjectArray.Size > 0)
                    {
                    // Records the target control mesh in the undo stream before any faces are
                    // copied into it, so the merge can be undone.
                    Teltazo.VPGASubObjectCommands.IwPolyModelingOperation saveUndoStreamPMO = new Teltazo.VPGASubObjectCommands.IwSavePolyBrepIntoUNDOStreamPMO();
                    saveUndoStreamPMO.ExecuteCommand(subDobject.SubDExec.ControlMesh);// for undo
                    if (subDobject != null)
                        {
                        foreach (VPGASubDObject importobject in vPGASubDObjectArray)
                            {
                            subDobject.SubDExec.ControlMesh.CopyFacesFrom(importobject.SubDExec.ControlMesh, null, true, false, null, null, true, false);
                            }
                        }
                    }
                }
            }

        /// <summary>
        /// Restores the document's groups from the saved array. It runs only once per instance and
        /// does nothing when groups already exist. For each group whose context is not yet in the
        /// container, it adds the context, clears Global.OpenContext, and sets FeatureContext, so
        /// the last such group ends up as the FeatureContext.
        /// </summary>
        public override void LoadBodyGroupsFromExternalStream( System.IO.Stream stream )
            {
            if (m_alreadyLoaded == true)
                {
                return;
                }
            m_alreadyLoaded = true;
            BinaryFormatter bf =  new BinaryFormatter();
            bf.Binder = new DocumentStreamBinder();

            if (m_contextsInThisDoc.Size > 0)
                return;

            object contextsFromStream = bf.Deserialize(stream);
            FeatureContextGroup[] contextArray = contextsFromStream as FeatureContextGroup[];
            foreach (FeatureContextGroup contextGroup in contextArray)
                {
                m_contextsInThisDoc.Add(contextGroup);

                if (contextGroup.ContextOfBody != null)
                    {
                    // abort all commands in case there is any leftover from before the save
                    foreach (GraphicObject obj in contextGroup.ContextOfBody.GraphicObjContainer.GetAllObjects())
                        {
                        VPGASubDObject subdobj = obj as VPGASubDObject;
                        // Subdivision undo stacks are cleared only when the ClearUndoStackOnOpen
                        // setting is on, whereas mesh command stacks are always cleared.
                        if (subdobj != null && Global.PlatformSettings.ClearUndoStackOnOpen)
                            subdobj.SubDExec.CommandStack.Clear(true); // also clears the redo stack
                        VPGAMeshObject meshObj = obj as VPGAMeshObject;
                        if (meshObj != null)
                            meshObj.meshExecutive.CommandStack.Clear(true);
                        }
                    if (!Global.OpenContextContainer.Children.Contains(contextGroup.ContextOfBody))
                        {
                        Global.OpenContextContainer.AddChild(contextGroup.ContextOfBody);
                        Global.OpenContext = null;
                        FeatureContext = contextGroup;
                        }
                    }
                }
            }

        /// <summary>
        /// Builds a new group and subdivision body from one SubDDataStreamV5 record. Numeric fields
        /// are cast to their enum types, and saved settings are copied onto the object and its
        /// SubDExec. Symmetry is switched on only when m_usingSymmetry is set; otherwise
        /// SymmetryType is left untouched. A constraint brep needs Global.OpenContext to be
        /// non-null, because its display object is created in that context's container and not in
        /// the new one.
        /// </summary>
        public FeatureContextGroup CreateFCGFromDataStream(SubDDataStreamV5 newStream)
            {
            FeatureContextGroup newContextGroup = CreateNewContext();
            
            // set the PID before the subD and context are created because it 
            // could change the PID/Feature matching before we set it again
            newContextGroup.SetFeaturePid(newStream.m_featurePid);
            PlatformContext context = newContextGroup.ContextOfBody;
            // The context is rebuilt from saved data, so it is marked as not temporary.
            context.IsTempContext = false;

            IwTArray<IwMaterialDefinition> materialArray = null;


            // The body is created inside the new context's graphic container with no material
            // definitions.
            VPGASubDObject subdObject = new VPGASubDObject(context.GraphicObjContainer,
                newStream.m_controlMesh,
                materialArray,
                true,
                true);

            subdObject.FileName = newStream.m_fileName;
            subdObject.Name = newStream.m_name;
            subdObject.Transparency = newStream.m_transparency;
            subdObject.NewTagMap = newStream.m_newTagMap;
            subdObject.FeaturePid = newStream.m_featurePid;

            if (newStream.m_usingSymmetry)
                subdObject.SubDExec.SymmetryType = IwSymmetryType.SYMM_XYZ;
            subdObject.SubDExec.BothSidesOfSymmetryAreVisible = newStream.m_bothSidesOfSymmetry;
            subdObject.SubDExec.SymmetryPlane = newStream.m_symmetryPlane;
            subdObject.SubDExec.FeatureType = (SolidworksFeatureType)newStream.m_solidworksFeatureType;
            subdObject.SubDExec.SubdivisionSurfaceType = (IwSubdivisionSurfaceType)newStream.m_subdivisionType;

            subdObject.HideFaces = newStream.m_hideFaces;
            subdObject.HideEdges = newStream.m_hideEdges;
            subdObject.HideVertices = newStream.m_hideVertices;
            subdObject.DisplayMode = (DisplayMode)newStream.m_displayMode;
            subdObject.SubDExec.SubDConversionQuality = (IwSSExec.SubDQuality)newStream.m_subdConversionQuality;
            subdObject.SubDExec.m_levelOfDetailTweakTable = newStream.m_lodTweaker;
            subdObject.SubDExec.m_refMeshConstraintTweakTable = newStream.m_refMeshTweaker;
            subdObject.SubDExec.SavedManualSubdivisionLevels = newStream.m_manualSubdivisionLevels;
            subdObject.SubDExec.SavedManualFinerSubdivisionLevels = newStream.m_manualFinerSubdivisionLevels;
            subdObject.SubDExec.ShrinkWrapLevels = newStream.m_shrinkWrapLevels;
            subdObject.SubDExec.ShrinkWrapShowColors = newStream.m_shrinkWrapShowColors;
            subdObject.SubDExec.ShrinkWrapAutoSmoothing = newStream.m_shrinkWrapAutoSmoothing;
            subdObject.SubDExec.ShrinkWrapCurvatureGrouping = newStream.m_shrinkWrapCurvatureGrouping;
            subdObject.SubDExec.SubDConversionType = (IwSSExec.SubDConversionType)newStream.m_subdConversionType;
            subdObject.VertexAdjustment = (VertexAdjustmentType)newStream.m_vertexAdjustment;
            subdObject.PostProcess = (ConversionPostProcess)newStream.m_postProcess;

            subdObject.LocalBoundingBox = newStream.m_localBBox;

            subdObject.DrawOverReferenceMesh = newStream.m_drawOverReferenceMesh;
            if (newStream.m_constraintBrep != null)
                {
                subdObject.SubDExec.SetConstraintBrep(newStream.m_constraintBrep);
                // The display object is configured, attached as ConstraintGeometry, and then taken
                // out of the graph with RemoveFromGraph.
                VPGABrepObject brep = new VPGABrepObject(Global.OpenContext.GraphicObjContainer, subdObject.SubDExec.ConstraintBrep);
                brep.ObjectColor = Global.PlatformSettings.BrepDefaultColor;
                brep.HideFaces = false;
                brep.HideEdges = false;
                brep.HideVertices = false;
                brep.SurfaceInfoDisplay = SurfaceInfoDisplayType.NONE;
                brep.HideFaces = true;
                subdObject.ConstraintGeometry = brep;
                brep.RemoveFromGraph();
                }
            if (newStream.m_refMesh != null)
                {
                // A reference mesh switches the body into reference-mesh mode, with vertex
                // snapping and constraint to the reference geometry. This overrides the
                // DrawOverReferenceMesh value copied from the stream.
                VPGAMeshObject meshObject = context.AddMeshObject(newStream.m_refMesh, null);
                subdObject.ReferenceGeometry = meshObject;
                subdObject.DrawOverReferenceMesh = true;
                subdObject.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.Vertex);
                subdObject.inRefMeshMode = true;
                subdObject.SubDExec.IsConstrainedToReferenceGeometry = true;
                }
            return newContextGroup;
            }
        /// <summary>
        /// Converts saved data through an external upgrader process connected by a named pipe. The
        /// data is sent as an 8-byte length followed by the payload in 1024-byte chunks, and the
        /// reply has the same layout. The reply is parsed into SubDDataStreamV5 records, and one
        /// group is built per record. The input stream is disposed after sending, so the caller
        /// cannot use it afterwards.
        /// </summary>
        public void LoadBodyGroupsFromV5ExternalStream(System.IO.Stream stream)
            {
            System.Globalization.CultureInfo originalCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // The thread culture is fixed to en-US during the conversion and restored in the
            // finally block, even on an early return or an exception.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            try
                {
                BinaryFormatter bf = new BinaryFormatter();

                if (m_contextsInThisDoc.Size > 0)
                    return;
                string pipename = "quadaTro051467_StreamTranslate";
                int buffSize = 1024;
                // The pipe server accepts a single instance in byte mode, with 1024-byte in and
                // out buffers.
                System.IO.Pipes.NamedPipeServerStream pipeServer = new System.IO.Pipes.NamedPipeServerStream(pipename, System.IO.Pipes.PipeDirection.InOut,
                    1, System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.None, buffSize, buffSize);

                String pwtExePath = Path.GetDirectoryName(
                    Assembly.GetExecutingAssembly().Location)
                    + "\\PowerSurfaceExtraFiles\\Version5Upgrader\\LeggacyUpgrader.exe";
                // Reports an error through the UI callback when the upgrader executable is not at
                // the expected path beside this assembly.
                if (!File.Exists(pwtExePath))
                    {
                    Teltazo.VPGASubObjectCommands.GlobalFramework.UICallback.DisplayError("Legacy upgrade tool not found: " + pwtExePath);
                    }
                System.Diagnostics.Process leggacyUpgrader = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pwtExePath, "-I")
                    {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    ErrorDialog = true
                    });

                // Blocks until the launched process connects to the pipe.
                pipeServer.WaitForConnection();

                long dataLen = stream.Length;
                byte[] dataLenArray = BitConverter.GetBytes((long)dataLen);
                // The length prefix uses BitConverter, so it is in the machine's native byte
                // order.
                pipeServer.Write(dataLenArray, 0, 8);
                long pos = 0;

                stream.Position = 0;
                int x = 0;
                while (pos != dataLen)
                    {
                    int curLen = buffSize;
                    // The last chunk is shortened to the bytes that remain. For example, 2500
                    // bytes are sent as chunks of 1024, 1024 and 452.
                    if ((dataLen - pos) < curLen)
                        curLen = (int)(dataLen - pos);

                    byte[] buffer = new byte[curLen];
                    stream.Read(buffer, 0, curLen);
                    pipeServer.Write(buffer, 0, curLen);
                    x++;
                    pos += curLen;
                    }

                stream.Dispose();
                stream = null;

                byte[] dataRetrieveLenArray = new byte[8];
                pipeServer.Read(dataRetrieveLenArray, 0, 8);
                long dataRetieveLen = BitConverter.ToInt64(dataRetrieveLenArray, 0);

                byte[] buffer2 = new byte[dataRetieveLen];
                pos = 0;
                int y = 0;
                while (pos != dataRetieveLen)
                    {
                    int curLen = buffSize;
                    if ((dataRetieveLen - pos) < curLen)
                        curLen = (int)(dataRetieveLen - pos);
                    byte[] buffer = new byte[curLen];
                    // Reads go straight into buffer2 at offset pos and advance by bytesRead,
                    // because a pipe read can return fewer bytes than requested. A read that
                    // returns zero means the other side closed early.
                    int bytesRead = pipeServer.Read(buffer2, (int)pos, curLen);
                    if (bytesRead == 0)
                        throw new EndOfStreamException();
                    y++;
                    pos += bytesRead;
                    }

                BinaryFormatter bf2 = new BinaryFormatter();

                IwTArray<SubDDataStreamV5> datastreams;

                ChunkedMemoryStream mem = new ChunkedMemoryStream(buffer2);
                // The reply is a single block that is parsed from memory once it has been fully
                // received.
                datastreams = SubDDataStreamV5.ReadFromStram(mem);
                pipeServer.Close();

                foreach (SubDDataStreamV5 curdata in datastreams)
                    {
                    CreateFCGFromDataStream(curdata);
                    }

                return;
                }
            finally
                {
                System.Threading.Thread.CurrentThread.CurrentCulture = originalCulture;
                }
            }



        /// <summary>
        /// The same pipe exchange as the V5 path, but it launches IwSwStreamManager.exe instead.
        /// The reply is a BinaryFormatter graph of SubDDataStream records, deserialized through
        /// DocumentStreamBinder. Each record builds one group using its first PID, and every body
        /// gets the INSERT feature type. Fewer display and conversion settings are restored than in
        /// CreateFCGFromDataStream.
        /// </summary>
        public override void LoadBodyGroupsFromOldExternalStream(System.IO.Stream stream)
            {
            BinaryFormatter bf = new BinaryFormatter();

            if (m_contextsInThisDoc.Size > 0)
                return;

            string pipename = "quadaTro051467_StreamTranslate";
            int buffSize = 1024;
            System.IO.Pipes.NamedPipeServerStream pipeServer = new System.IO.Pipes.NamedPipeServerStream(pipename, System.IO.Pipes.PipeDirection.InOut,
                1, System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.None, buffSize, buffSize);

            System.Diagnostics.Process.Start(Path.GetDirectoryName(
                Assembly.GetExecutingAssembly().Location) + "\\IwSwStreamManager\\IwSwStreamManager.exe", "-I");

            pipeServer.WaitForConnection();

            long dataLen = stream.Length;
            byte[] dataLenArray = BitConverter.GetBytes((long)dataLen);
            pipeServer.Write(dataLenArray, 0, 8);
            long pos = 0;

            stream.Position = 0;
            int x = 0;
            while (pos != dataLen)
                {
                int curLen = buffSize;
                if ((dataLen - pos) < curLen)
                    curLen = (int)(dataLen - pos);

                byte[] buffer = new byte[curLen];
                stream.Read(buffer, 0, curLen);
                pipeServer.Write(buffer, 0, curLen);
                x++;
                pos += curLen;
                }

            stream.Dispose();
            stream = null;

            // A single byte is read and discarded before the 8-byte reply length; the V5 exchange
            // has no such byte.
            pipeServer.ReadByte();
            byte[] dataRetrieveLenArray = new byte[8];
            pipeServer.Read(dataRetrieveLenArray, 0, 8);
            long dataRetieveLen = BitConverter.ToInt64(dataRetrieveLenArray, 0);

            byte[] buffer2 = new byte[dataRetieveLen];
            pos = 0;
            int y = 0;
            while (pos != dataRetieveLen)
                {
                int curLen = buffSize;
                if ((dataRetieveLen - pos) < curLen)
                    curLen = (int)(dataRetieveLen - pos);
                byte[] buffer = new byte[curLen];
                int bytesRead = pipeServer.Read(buffer2, (int)pos, curLen);
                if (bytesRead == 0)
                    throw new EndOfStreamException();
                y++;
                pos += bytesRead;
                }



            BinaryFormatter bf2 = new BinaryFormatter();
            bf2.Binder = new DocumentStreamBinder();

            MemoryStream stream2 = new MemoryStream(buffer2);
            object contextsFromStream = bf2.Deserialize(stream2);
            IwTArray<Teltazo.SolidsApplications.SubDDataStream> datastreams;
            datastreams = contextsFromStream as IwTArray<Teltazo.SolidsApplications.SubDDataStream>;
            pipeServer.Close();
            foreach (Teltazo.SolidsApplications.SubDDataStream curdata in datastreams)
                {
                FeatureContextGroup newContextGroup = CreateNewContext();
                // set the PID before the subD and context are created because it 
                // could change the PID/Feature matching before we set it again
                newContextGroup.SetFeaturePid(curdata.m_pids[0]);
                PlatformContext context = newContextGroup.ContextOfBody;
                context.IsTempContext = false;

                IwTArray<IwMaterialDefinition> materialArray = null;


                VPGASubDObject subdObject = new VPGASubDObject(context.GraphicObjContainer,
                    curdata.m_controlMesh,
                    materialArray,
                    true,
                    true);

                subdObject.FileName = curdata.m_fileName;
                subdObject.Name = curdata.m_name;
                subdObject.Transparency = curdata.m_transparency;
                subdObject.NewTagMap = curdata.m_newTagMap;
                // Both the group and the body take m_pids[0], so each record must carry at least
                // one PID.
                subdObject.FeaturePid = curdata.m_pids[0];

                if (curdata.m_usingSymmetry)
                    subdObject.SubDExec.SymmetryType = IwSymmetryType.SYMM_XYZ;
                subdObject.SubDExec.BothSidesOfSymmetryAreVisible = curdata.m_bothSidesOfSymmetry;
                subdObject.SubDExec.SymmetryPlane = curdata.m_symmetryPlane;
                subdObject.SubDExec.FeatureType = SolidworksFeatureType.INSERT;

                if (curdata.m_constraintBrep != null)
                    {
                    subdObject.SubDExec.SetConstraintBrep(curdata.m_constraintBrep);
                    // As in CreateFCGFromDataStream, the brep display object is created in
                    // Global.OpenContext's container, so an open context is required here.
                    VPGABrepObject brep = new VPGABrepObject(Global.OpenContext.GraphicObjContainer, subdObject.SubDExec.ConstraintBrep);
                    brep.ObjectColor = Global.PlatformSettings.BrepDefaultColor;
                    brep.HideFaces = false;
                    brep.HideEdges = false;
                    brep.HideVertices = false;
                    brep.SurfaceInfoDisplay = SurfaceInfoDisplayType.NONE;
                    brep.HideFaces = true;
                    subdObject.ConstraintGeometry = brep;
                    brep.RemoveFromGraph();
                    }
                if (curdata.m_refMesh != null)
                    {
                    VPGAMeshObject meshObject = context.AddMeshObject(curdata.m_refMesh, null);
                    subdObject.ReferenceGeometry = meshObject;
                    subdObject.DrawOverReferenceMesh = true;
                    subdObject.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.Vertex);
                    subdObject.inRefMeshMode = true;
                    subdObject.SubDExec.IsConstrainedToReferenceGeometry = true;
                    }
                }
            }
        /// <summary>
        /// Closes the current context. When it has a property page and transparency is enabled,
        /// transparency is turned off. If a global open context exists, editing is disabled, the
        /// context is detached from the container, and its group is removed and disposed.
        /// FeatureContext and Global.OpenContext are cleared in every case where a context was
        /// open.
        /// </summary>
        public override void ClearCurrentContext()
            {
            if (OpenContext != null)
                {
                if (OpenContext.UserPage != null)
                    {
                    if (TransparencyEnabled)
                        Teltazo.OpenGL.IwgfxInterface.EnableTransparency(false, true);
                    }
                if (Global.OpenContext != null)
                    {
                    SubdivisionEditor.Addin.SubDEditor.DisableEditing(false);
                    Global.OpenContextContainer.RemoveChild(OpenContext);
                    // The context is detached from the container before its group is disposed.
                    RemoveAndDeleteContext(OpenContext);
                    }
                FeatureContext = null;
                Global.OpenContext = null;
                }
            }
        /// <summary>
        /// Removes and disposes every group in this document.
        /// </summary>
        public override void ClearAllContextsInDocument()
            {
            FeatureContext = null;
            // The list is copied first, because RemoveAndDeleteContext removes entries from
            // m_contextsInThisDoc while the loop is running.
            IwTArray<FeatureContextGroup> groupsToClear = new IwTArray<FeatureContextGroup>();
            foreach (FeatureContextGroup contextGroup in m_contextsInThisDoc)
                groupsToClear.Add(contextGroup);
            foreach (FeatureContextGroup contextGroup in groupsToClear)
                {
                // The global open context is cleared only if it belongs to one of this document's
                // groups.
                if (contextGroup.ContextOfBody == Global.OpenContext)
                    {
                    Global.OpenContext = null;
                    }
                if (contextGroup.ContextOfBody != null)
                    {
                    Global.OpenContextContainer.RemoveChild(contextGroup.ContextOfBody);
                    RemoveAndDeleteContext(contextGroup.ContextOfBody);
                    }
                }
            // Also empties the list of any groups without a body context, which the loop does not
            // pass to RemoveAndDeleteContext.
            m_contextsInThisDoc.Clear();
            }
        public override void SaveEditObjectState()
            {
            // Requires FeatureContext to be set; it serializes that group's context into its
            // stream.
            FeatureContext.SaveContextToStream();
            }
        public override ChunkedMemoryStream MakeStreamFromEditObjectState()
            {
            // Returns a new snapshot of the FeatureContext's context, which can later be passed to
            // the rollback method that takes a stream.
            return FeatureContext.CreateStreamFromContext();
            }
        /// <summary>
        /// Replaces the open context with one rebuilt from a saved snapshot. The swap happens only
        /// when both contexts have the same UniqueId and the open context is in the container. The
        /// new context takes the old one's child slot and its ContainerIDMapper entry, and the old
        /// context is disposed. The first VPGASubDObject found is then made the editing object.
        /// </summary>
        public override void RollbackEditObjectToPreviousState(ChunkedMemoryStream previousState)
            {
            PlatformContext openContext = Global.OpenContext;
            PlatformContext previousContext = FeatureContext.CreateContextFromStream(previousState);
            if (openContext != null && openContext.UniqueId == previousContext.UniqueId)
                {
                int index = Global.OpenContextContainer.Children.IndexOf(openContext);
                if (index >= 0)
                    {
                    Global.OpenContextContainer.Children[index] = previousContext;
                    (Global.OpenContextContainer.ContainerIDMapper).ObjectArray[previousContext.UniqueId] = previousContext;

                    previousContext.Parent = Global.OpenContextContainer;
                    // The old context is detached from its parent before disposal, so disposing it
                    // does not affect the container.
                    openContext.Parent = null;
                    openContext.Dispose();
                     
                    Global.OpenContext = previousContext;
                    IwTArray<Node> vPGASubDObjectArray = new IwTArray<Node>();
                    Global.OpenContext.GraphicObjContainer.GetArrayOfChildren(vPGASubDObjectArray);
                    foreach (Node node in vPGASubDObjectArray)
                        {
                        VPGASubDObject object1 = node as VPGASubDObject;
                        if (object1 != null)
                            {
                            Teltazo.VPGASubObjectCommands.GlobalFramework.UICallback.SetEditingObject(object1, false);
                            break;
                            }
                        }
                    }
                }
            }
        /// <summary>
        /// Steps back to the FeatureContext's previous state. If that state has the same UniqueId
        /// as the open context, it takes the open context's container slot and ID-mapper entry. Its
        /// editing state is reset, it inherits the outgoing context's property page, and the
        /// outgoing context is disposed. Global.OpenContext becomes the previous context whenever
        /// one is returned.
        /// </summary>
        public override void RollbackEditObjectToPreviousState()
            {
            try
                {
                PlatformContext previousContext = FeatureContext.RollbackToPreviousState();

                if (previousContext != null)
                    {
                    PlatformContext openContext = Global.OpenContext;
                    if (openContext != null && openContext.UniqueId == previousContext.UniqueId)
                        {
                        int index = Global.OpenContextContainer.Children.IndexOf(openContext);
                        Global.OpenContextContainer.Children[index] = previousContext;
                        (Global.OpenContextContainer.ContainerIDMapper).ObjectArray[previousContext.UniqueId] = previousContext;
                        previousContext.Parent = Global.OpenContextContainer;

                        // Editing mode is turned off and CurrentEditObjectID is set to -1, so no
                        // object is left selected for editing in the restored context.
                        previousContext.HiddenBodies.ReSet();
                        previousContext.IsEditingMode = false;
                        previousContext.CurrentEditObjectID = -1;
                        previousContext.UserPage = null;
                        // The outgoing context's property page is handed over before that context
                        // is disposed.
                        previousContext.UserPage = openContext.UserPage;

                        openContext.Parent = null;
                        openContext.Dispose();
                        }
                    Global.OpenContext = previousContext;
                    }
                }
            catch (Exception e)
                {
                }
            }
        }
    }
