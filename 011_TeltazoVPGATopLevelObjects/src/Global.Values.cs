/*
 * Holds the application's process-wide state as static members, with the helpers that read it: the
 * open context and its container, command modes, the current edit object, mouse hover and
 * selection hits, repaint control, licence flags, the world transform and unit conversions. Most
 * getters reach through OpenContext, the container's active child, to its ObjectExec,
 * GraphicObjContainer, CMController and ViewportContainer, and return null or a default when no
 * context is open. Picking code adds hits to the shared selectionHits list through
 * AddSelectionHit; GetClosestSelectionHit then reads that list, and GetSortedSelectionHits drains
 * it. Hover setters invalidate every node whose highlight changes and refresh the object viewer.
 * RepaintAllViews renders the active viewport and then its siblings unless repainting is
 * suspended, disabled or already running.
 */
using Avalonia.Threading;
using Avalonia;
using ACadSharp.Entities;
using Avalonia.Controls;
using Teltazo.LicenseInterfaceCryptolens;
using Teltazo.OpenGL;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Diagnostics;
using System.ComponentModel;
using System.Threading;
using GlobalCore = Teltazo.SolidsSharp.Core.GlobalCore;

/// <summary>
///  Global value class.
/// </summary>
namespace Teltazo.VPGATopLevelObjects
{
    public static class Global
    {
        /// <summary>
        /// Relative tolerance from which vertices are snapped together when a mesh is read back
        /// from OBJ.
        /// </summary>
        public const double MESH_TOLERANCE = 1e-6;

        /// <summary>
        /// The validity a command has once its result has been evaluated.
        /// </summary>
        public static ValidationTypes EvaluateFlags => ValidationTypes.Geometry;

        /// <summary>
        /// The validity of everything drawn for an object.
        /// </summary>
        public static ValidationTypes RenderStyleFlags => ValidationTypes.AllGraphics;

        /// <summary>
        /// Forwards to GlobalCore, so it is null whenever GlobalCore.UICallback is. Several members
        /// below call GlobalCore.UICallback without a null check, so they need it to be set.
        /// </summary>
        public static UICallbackClass UICallback => GlobalCore.UICallback;
        private static string m_saveFileName;
        /// <summary>
        /// Setting the name also pushes it to the UI callback, so the open-file name shown to the
        /// user stays in step with this field. The getter only reads the field.
        /// </summary>
        public static string SaveFileName
        {
            get { return Global.m_saveFileName; }
            set
            {
                Global.m_saveFileName = value;
                GlobalCore.UICallback.SetOpenFileName(Global.m_saveFileName);
            }
        }

        public static double m_EdgeCreaseStrength = 0.0;
        public static double EdgeCreaseStrength
        {
            get { return Global.m_EdgeCreaseStrength; }
            set 
            {
                Global.m_EdgeCreaseStrength = value;
            }
        }

        public static bool MouseMoveDisabled = false;

        public static bool DynamicModeActive
        {
            get;
            set;
        }

        public static bool m_viewingModeActive = false;
        
        public static bool DynamicViewingModeActive
        { 
            get { return m_viewingModeActive; }
            set
            {
                if ( m_viewingModeActive != value)
                {
                    m_viewingModeActive = value;
                }
            }
        }
        
        public static bool ShowReferenceGeometryInSolidworks
        { 
            get;
            set;
        }

        public static bool IsDemoVersion = false;
        private static bool s_FirstCheckLicense = true;
        /// <summary>
        /// When enforcement is off this returns without changing anything. Otherwise it writes the
        /// same -3333 product code that CheckLicenseCyborg treats as a failed licence, sets the
        /// demo flag and, if platform settings exist, clears the enabled products.
        /// </summary>
        public static void EnterLicenseDemoMode()
        {
            if (!ApplicationLicensePolicy.EnforcementEnabled)
                return;

            BitFieldHolder.ProductBitFields = -3333;
            IsDemoVersion = true;
            if (PlatformSettings != null)
                PlatformSettings.Products = PlatformSettings.StandaloneProductBitFlags.NoProducts;
        }

        /// <summary>
        /// Returns true straight away when enforcement is off. Otherwise the product code is reset
        /// to -3333 before any check, so every path that returns false leaves that value in place.
        /// </summary>
        public static bool CheckLicenseCyborg()
        {
            if (!ApplicationLicensePolicy.EnforcementEnabled)
                return true;

            BitFieldHolder.ProductBitFields = -3333;

            try
            {
                int daysRemaining = 0;
                bool firstCheckLicense = false;
                // The first-check flag is cleared before the service is called, so only the first
                // call in the process passes true, even if that call throws.
                if (s_FirstCheckLicense)
                {
                    firstCheckLicense = true;
                    s_FirstCheckLicense = false;
                }
                var service = LicenseService.Instance;
                if (!service.DoesHaveValidLicense(out daysRemaining, out var licenseInfo, firstCheckLicense))
                {
                    return false;
                }

                // A licence the service accepts still fails when the policy maps it to the -3333
                // edition code.
                BitFieldHolder.ProductBitFields = ApplicationLicensePolicy.GetEditionCode(service.Current);
                if (BitFieldHolder.ProductBitFields == -3333)
                {
                    return false;
                }
            }
            catch
            {
                // Any exception from the service or the policy is reported through the UI
                // callback, when one is set, and counts as having no licence.
                GlobalCore.UICallback?.DisplayError("Unable to validate the Power Surfacing license.");
                return false;
            }

            return true;
        }  

        private static string lastRepaintFailure;
       

        /// <summary>
        /// Only clears the edit object, and does nothing when there is no context or no object
        /// container.
        /// </summary>
        public static void ClearEditObject()
        {
            if( OpenContext != null && OpenContext.GraphicObjContainer != null )
                OpenContext.GraphicObjContainer.EditObject = null;
        }

        /// <summary>
        /// Selection wins over hover: the executive's single selected edge is returned first. Only
        /// when there is none does it fall back to the object under the mouse, which must be a
        /// VPGABrepObject with exactly one edge under the cursor; two or more hovered edges give
        /// null.
        /// </summary>
        public static IwEdge GetSingleSelectedOrHoveredEdge(out VPGABrepObject objectOfFace)
        {
            if(OpenContext == null || OpenContext.ObjectExec == null )
            {
                objectOfFace = null;
                return null;
            }
            IwEdge edge = OpenContext.ObjectExec.GetSingleSelectedEdge(out objectOfFace);
            if( edge != null )
                return edge;
            if (ObjectUnderMouse is VPGABrepObject)
            {
                HashSet<IwEdge> hashSetEdges = ObjectUnderMouse.GetSubObjectsUnderCursor<IwEdge>();
                if (hashSetEdges != null && hashSetEdges.Count == 1)
                {
                    IwEdge face = hashSetEdges.First();
                    if (face != null)
                    {
                        objectOfFace = ObjectUnderMouse as VPGABrepObject;
                        return face;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same precedence as the edge lookup: a single selected face comes first, then exactly one
        /// face under the cursor of a hovered VPGABrepObject.
        /// </summary>
        public static IwFace GetSingleSelectedOrHoveredFace(out VPGABrepObject objectOfFace)
        {
            if (OpenContext == null || OpenContext.ObjectExec == null)
            {
                objectOfFace = null;
                return null;
            }
            IwFace face = OpenContext.ObjectExec.GetSingleSelectedFace(out objectOfFace);
            if (face != null)
                return face;
            if (ObjectUnderMouse is VPGABrepObject)
            {
                HashSet<IwFace> hashSetFaces = ObjectUnderMouse.GetSubObjectsUnderCursor<IwFace>();
                if (hashSetFaces !=  null && hashSetFaces.Count == 1)
                {
                    IwFace points = hashSetFaces.First();
                    if (points != null)
                    {
                        objectOfFace = ObjectUnderMouse as VPGABrepObject;
                        return points;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Checks the edit object first: if it is a TYPE, it is returned alone and nothing else is
        /// looked at. Otherwise selected geometry objects of TYPE are collected only while the
        /// object selection command mode is current; in any other mode the array comes back empty.
        /// </summary>
        public static IwTArray<TYPE> GetAllEditingSelectedOrHoveredObjects<TYPE>() where TYPE : GraphNode
        {
            var geomobjs = new IwTArray<TYPE>();
            TYPE point = CurrentEditingObject is TYPE ? CurrentEditingObject as TYPE : null;
            if (point is not null)
            {
                geomobjs.Add(point);
                return geomobjs;
            }
            if (CommandModeController.CurrentCommandMode is ObjectSelectionCommandMode)
            {
                foreach (var geomobj in OpenContext.ObjectExec.GetSelectedGeometryObjects())
                {
                    if (geomobj is TYPE)
                        geomobjs.Add(geomobj as TYPE);
                }
            }
            return geomobjs;
        }

        /// <summary>
        /// Tries, in order, the single selected node, the object under the mouse, the current edit
        /// object and, in object selection mode, the single output of a selected top-level command.
        /// The first one that is a TYPE wins, and null comes back when none is.
        /// </summary>
        public static TYPE GetSingleEditingSelectedOrHoveredObject<TYPE>() where TYPE : GraphNode
        {
            if (OpenContext == null || OpenContext.ObjectExec == null)
            {
                return null;
            }
            TYPE geomObj = OpenContext.ObjectExec.GetSingleSelectedNode() as TYPE;
            if (geomObj is not null)
                return geomObj;

            if (ObjectUnderMouse is TYPE)
                return ObjectUnderMouse as TYPE;

            if (CurrentEditingObject is TYPE)
                return CurrentEditingObject as TYPE;

            if (CommandModeController.CurrentCommandMode is ObjectSelectionCommandMode)
            {
                GraphNode graphNode = OpenContext.ObjectExec.GetSingleSelectedNode();
                geomObj = graphNode as TYPE;
                if (geomObj is not null)
                    return geomObj;

                if (graphNode is AbstractTopLevelCommand topCom)
                {
                    geomObj = topCom.GetSingleOutput<TYPE>();
                    if (geomObj is not null)
                        return geomObj;
                }
            }

            geomObj = ObjectUnderMouse as TYPE;
            if (geomObj is not null)
                return geomObj;

            return null;
        }

        public static CommandWithParameters CurrentEditCommand
        { 
            get 
            {
                // A replay editor from the diagnostic journal takes precedence over any command
                // mode.
                AbstractTopLevelCommand? diagEditor = DiagnosticTopLevelJournal.ActiveReplayEditor;
                if (diagEditor is not null)
                    return diagEditor;

                AbstractTopLevelCommandMode currentTopCommand = CommandModeController.CurrentCommandMode;

                VPGACommandModeDistributor? currentDistributorCommand = currentTopCommand as VPGACommandModeDistributor; // SubObject Selection Command is wrapped in it
                // With a distributor on top, the command comes from the sub-object mode that is
                // current on the distributor's manager; the result is null when that manager or
                // its current mode is missing. Without a distributor, the top command mode's own
                // current command is returned.
                if (currentDistributorCommand is not  null)
                {
                    if (currentDistributorCommand is not null)
                    {
                        if (currentDistributorCommand.CommandModeMgr != null && currentDistributorCommand.CommandModeMgr.CurrentCommandMode != null)
                        { 
                            AbstractSubObjectCommandMode? subObjMode = currentDistributorCommand.CommandModeMgr.CurrentCommandMode;
                            if (subObjMode is not null)
                            {
                                return subObjMode.CurrentCommand;
                            }
                        }
                    }
                }
                else
                { // Commands wrapped only in the command mode ( not in distributor )

                    return currentTopCommand.CurrentCommand;
                }
                return null;
            } 
        }

        
        /// <summary>
        /// Reads and writes the object container's EditObject. With no open context the getter
        /// gives null and the setter does nothing.
        /// </summary>
        public static AbsGeometricObject? CurrentEditingObject
        {
            get
            {
                AbsGeometricObject? editObj = null;
                if (OpenContext != null && OpenContext.GraphicObjContainer != null)
                    editObj = OpenContext.GraphicObjContainer.EditObject;
                return editObj;
            }
            set
            {
                if (OpenContext != null && OpenContext.GraphicObjContainer != null)
                    OpenContext.GraphicObjContainer.EditObject = value;
            }
        } 

        /// <summary>
        /// Starts with default settings but can be replaced through the setter, which is why
        /// EnterLicenseDemoMode and EffectiveUpDirection check it for null.
        /// </summary>
        public static PlatformSettings PlatformSettings { get; set; } = new PlatformSettings();

        /// <summary>
        /// Up axis of the currently open context — the document's validated up axis
        /// when a context is open, otherwise the default applied to new documents.
        /// </summary>
        public static WorldUpAxis EffectiveUpDirection =>
            OpenContext?.UpDirection ?? PlatformSettings?.UpDirection ?? WorldUpAxis.Z;

        /// <summary>
        /// Null without a context, and also when the current top-level mode is not a
        /// VPGATopLevelSelectionCmdMode.
        /// </summary>
        public static VPGATopLevelSelectionCmdMode GetTopLevelSelectionCmdMode()
        {
            if (OpenContext == null)
                return null;

            var selectionCommand = CommandModeController.CurrentCommandMode as VPGATopLevelSelectionCmdMode;
            return selectionCommand;
        }

        /// <summary>
        /// True only when the distributor's mode stack holds exactly one mode, meaning nothing has
        /// been pushed above the bottom mode. False without a context, a controller or a
        /// distributor.
        /// </summary>
        public static bool IsSelectionMode()
        {
            if (OpenContext == null || OpenContext.CMController == null)
                return false;

            if (CommandModeController.CurrentCommandMode is VPGACommandModeDistributor currentDistributorCommand)
            {
                if (currentDistributorCommand != null && currentDistributorCommand.CommandModeMgr != null)
                {
                    if (currentDistributorCommand.CommandModeMgr.CommandModeStack.Count == 1)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Pops the top mode only when more than one mode is stacked, so the bottom mode is never
        /// removed here. The return value says whether a mode was popped; popping from two modes
        /// down to one makes IsSelectionMode return true.
        /// </summary>
        public static bool EndCurrentCommand()
        {
            if (CommandModeController.CurrentCommandMode is VPGACommandModeDistributor currentDistributorCommand)
            {
                if (currentDistributorCommand != null && currentDistributorCommand.CommandModeMgr != null)
                {
                    if (currentDistributorCommand.CommandModeMgr.CommandModeStack.Count > 1)
                    { 
                        currentDistributorCommand.RemoveCurrentMode(false);
                        return true;
                    }
               }
            }
            return false;
        }

        /// <summary>
        /// Needs an open context whose GraphicObjContainer is set, and gives null when there is no
        /// edit object. The edit object's own current mode is used when it is a sub-object
        /// selection mode. When that mode has not locked command focus, the distributor's
        /// SubObjSelectionCmdMode replaces it, provided a distributor is current.
        /// </summary>
        public static VPGASubObjectSelectionCmdMode GetSelectionCmdMode()
        {
            VPGASubObjectSelectionCmdMode result = null;

            if (OpenContext == null)
                return null;

            AbsGeometricObject geomobj = OpenContext.GraphicObjContainer.EditObject;
            if (geomobj != null)
            {
                if (geomobj.CommandModeManager.CurrentCommandMode == null)
                    return null;
                if( geomobj.CommandModeManager.CurrentCommandMode is VPGASubObjectSelectionCmdMode )
                    result = geomobj.CommandModeManager.CurrentCommandMode as VPGASubObjectSelectionCmdMode;

                if (!geomobj.CommandModeManager.CurrentCommandMode.HasCommandFocusLocked())
                {
                    VPGACommandModeDistributor? distrib = CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
                    if (distrib is not null)
                        result = distrib.SubObjSelectionCmdMode;
                }
            }
            return result;
        }

        /// <summary>
        /// Reads and writes the selection type of the mode that GetSelectionCmdMode finds. With no
        /// such mode, reading gives Unknown and writing is dropped.
        /// </summary>
        public static TopologyType CurrentSubObjectType
        {
            get
            {
                var mode = GetSelectionCmdMode();
                if (mode is not null)
                        return mode.CurrentSelectionType;

                return TopologyType.Unknown; // No specific sub object type
            }

            set
            {
                var mode = GetSelectionCmdMode();
                if (mode is not null)
                    mode.CurrentSelectionType = value;
            }
        }

        /// <summary>
        /// One shared engine instance; the setter replaces it for every caller at once.
        /// </summary>
        static InferencingEngine inferencingEngine = new InferencingEngine();

        public static InferencingEngine InferencingEngine
        {
            get { return inferencingEngine; }
            set
            {
                inferencingEngine = value;
            }
        }

        static double snapAngleDeg = 1.0;
        public static double SnapAngleDeg
        {
            get { return snapAngleDeg; }
            set { snapAngleDeg = value; }
        }
        /// <summary>
        /// Rounds to the nearest multiple of snapAngleDeg by adding half a step and truncating the
        /// quotient. With a 5 degree step, 7.6 becomes (7.6 + 2.5) / 5 = 2.02, which truncates to 2
        /// and gives 10. A step of zero or less turns snapping off and returns the angle unchanged.
        /// </summary>
        public static double AngleSnapping(double originalAngleDeg)
        {
            if (snapAngleDeg > 0.0)
            {
                var angle = (((int)((originalAngleDeg + 0.5 * snapAngleDeg) / snapAngleDeg))) * snapAngleDeg;
                return angle;
            }
            return originalAngleDeg;
        }

        static int snapSizePixels = 7;
        public static int SnapSizePixels
        {
            get { return snapSizePixels; }
            set { snapSizePixels = value; }
        }

        /// <summary>
        /// Null without an open context; otherwise the context's CMController, which may itself be
        /// null.
        /// </summary>
        public static CommandModeController CommandModeController
        {
            get
            {
                if (OpenContext == null)
                    return null;

                return OpenContext.CMController;
            }
        }

        /// <summary>
        /// The container that owns the open context; OpenContext reads and writes its ActiveChild.
        /// </summary>
        static PlatformContextContainer m_contextContainer = null;
        public static PlatformContextContainer OpenContextContainer
        {
            get { return m_contextContainer; }
            set { m_contextContainer = value; }
        }

        /// <summary>
        /// Raised after every OpenContext assignment, including an assignment of null.
        /// </summary>
        public static event System.Action? OpenContextChanged;

        /// <summary>
        /// The open context is the container's active child; a child that is not a PlatformContext
        /// reads as null.
        /// </summary>
        public static PlatformContext? OpenContext
        {
            get
            {
                if (m_contextContainer != null)
                    return m_contextContainer.ActiveChild as PlatformContext;
                return null;
            }
            // Requires OpenContextContainer to be set, because the container is used before
            // anything else. A non-null context is also handed to GlobalCore and applies its up
            // direction before listeners are notified.
            set
            {
                m_contextContainer.ActiveChild = value;
                if (value != null)
                {
                    GlobalCore.OpenContext = value;
                    value.ApplyUpDirection();
                }
                OpenContextChanged?.Invoke();
            }
        }

        /// <summary>
        /// The finally block also runs on the early return, so a new PlatformContext is built with
        /// the container even when no context was open. When there was one, the old context is
        /// disposed first. This method does not keep the new instance, so only its constructor can
        /// register it.
        /// </summary>
        public static void ReSetContext()
        {
            try
            { 
                var currContext = OpenContext;
                if(currContext is null)
                    return;
                currContext.Dispose();
            }
            finally
            {
                _ = new PlatformContext("Open Context", OpenContextContainer);
            }

        }

        /// <summary>
        /// Null when any link from the container down to the viewport container's active viewport
        /// is missing.
        /// </summary>
        public static Viewport? ActiveViewport
        {
            get
            {
                if (OpenContextContainer == null || OpenContext == null || OpenContext.ViewportContainer == null || OpenContext.ViewportContainer.ActiveViewport == null)
                    return null;

                return OpenContext.ViewportContainer.ActiveViewport;
            }
        }

        /// <summary>
        /// Prefers the context's render camera and falls back to the active viewport's camera; null
        /// when neither exists.
        /// </summary>
        public static Camera? RenderCamera => OpenContext?.RenderCamera ?? ActiveViewport?.Camera;

        // Sets the world camera of the currently active viewport to the given IwCamera.
        public static void SetActiveViewportCamera(IwCamera newViewportCamera)
        {
            if (ActiveViewport is not null)
                ActiveViewport.Camera.SetCameraDefinition(newViewportCamera);
        }

        public static IwMatrix worldTransform = new IwMatrix(4, 4);
        public static void SetCurrentWorldTransform(IwMatrix world)
        {
            // Stores a new IwMatrix built from the argument, not the argument reference itself.
            worldTransform = new IwMatrix( world );
        }

        /// <summary>
        /// Rebuilds a 4x4 identity matrix if the public field has been set to null. The shared
        /// instance itself is returned, so a caller that modifies it changes the global transform.
        /// </summary>
        public static IwMatrix GetCurrentWorldTransform64()
        {
            if (worldTransform == null)
            {
                worldTransform = new IwMatrix(4, 4 );
                worldTransform.MakeIdentity();
            }
            return worldTransform;
        }

        public static void ReSetCurrentWorldTransform()
        {
            // Resets the shared matrix in place, so references already handed out by
            // GetCurrentWorldTransform64 also see the identity.
            worldTransform.MakeIdentity();
        }

        public static double[] ProjectionMatrix = null;
        public static double[] ModelViewMatrix = null;
        public static int[] ViewPortCoordinates = null;

        static int m_globalCounter = 0;
        /// <summary>
        /// Post-increment: each read returns the current value and then advances it, giving 0, 1, 2
        /// on successive reads.
        /// </summary>
        public static int GlobalCounter => m_globalCounter++;

        private static bool m_insideRepaintAllViews = false;
        //--------------------------------------------------
        // Used to ignore other repaint all views when
        // repainting all bound viewports.
        //
        // It is not a general solution, particularly when
        // repaintall is called from more than one thread.
        //
        public static bool InsideRepaintAllViews => m_insideRepaintAllViews;

        private static int repaintCounter = 0;

        /// <summary>
        /// Number of SuspendRepainting tokens not yet disposed. It is changed only through
        /// Interlocked and read with Volatile.Read.
        /// </summary>
        private static int repaintSuspensions = 0;

        /// <summary>
        /// Token behind SuspendRepainting: construction increments the shared suspension count, and
        /// the first Dispose decrements it. The exchange on the disposed flag makes any further
        /// Dispose a no-op, so a token disposed twice cannot release another token's suspension.
        /// </summary>
        private sealed class RepaintSuspension : System.IDisposable
        {
            private int disposed;

            public RepaintSuspension()
            {
                Interlocked.Increment(ref repaintSuspensions);
            }

            public void Dispose()
            {
                if (Interlocked.Exchange(ref disposed, 1) == 0)
                    Interlocked.Decrement(ref repaintSuspensions);
            }
        }

        /// <summary>
        /// Suspends RepaintAllViews until the returned object is disposed.
        /// </summary>
        public static IDisposable SuspendRepainting()
        {
            return new RepaintSuspension();
        }

        public static void RepaintAllViews()
        {
            // Returns at once while the core has repainting disabled or any suspension is
            // outstanding. With two nested SuspendRepainting tokens, both must be disposed before
            // drawing resumes.
            if(GlobalCore.RepaintAllViewsDisabled || Volatile.Read(ref repaintSuspensions) > 0)
               return;

            // The severe-error flag is cleared on every call that gets past the suspension check,
            // before the re-entrancy test.
            if (SevereErrorExitCommand)
                SevereErrorExitCommand = false;

            if (InsideRepaintAllViews)           //---- functional; do not change!!
                return;

            try
            {
                // The flag is set inside the try so that the finally always clears it, even when
                // rendering throws; otherwise every later repaint would be skipped.
                m_insideRepaintAllViews = true;
                repaintCounter++;
                // Per-frame counters and the meshes on all pipeline layers are cleared before any
                // viewport renders in this pass.
                VulkanFrameCallCounters.Reset();
                GlobalCore.UICallback.OnRepaintAllViews();
                VulkanPipelineMaster.ClearAllMeshesOnAllLayers();

                VPGATopLevelObjects.Viewport curr = ActiveViewport;
                if (curr is not null)
                {
                    // The active viewport renders first. The others are the remaining children of
                    // the viewport container's active child, and they render only when the active
                    // viewport has a parent.
                    curr.Render();
                    if (curr.Parent is not null)
                    {
                        foreach (Viewport v in OpenContext.ViewportContainer.ActiveChild.Children)
                        {
                            if (v != curr)
                            {
                                v.Render();
                            }
                        }
                    }
                }
                // Clearing the last failure on success means a failure that comes back after a
                // good frame is traced again.
                lastRepaintFailure = null;
            }
            catch (Exception ex)
            {
                VulkanOverlayDiagnostics.RepaintFailed(ex);
                string details = ex.ToString();
                // The full exception text is traced only when it differs from the previous
                // failure, so the same error thrown every frame is logged once. The overlay
                // diagnostics and the assert message still run on every failure.
                if (details != lastRepaintFailure)
                {
                    lastRepaintFailure = details;
                    Trace.TraceError("Viewport repaint failed: " + details);
                }
                IwAssert.Message("Faled to draw in Cyborg");
            }
            finally
            {
                m_insideRepaintAllViews = false;
            }
        }

        public static bool SevereErrorExitCommand { get; set; }


        private static IwExtent3d savedBoundingBox;
        public static IwExtent3d SavedBoundingBox
        {
            get { return savedBoundingBox; }
            set { savedBoundingBox = value; }
        }

        private static GraphNode? objectViewerNodeUnderMouse;
        private static HashSet<GraphNode> animationHoveredNodes = new();

        public static IReadOnlyCollection<GraphNode> AnimationHoveredNodes => animationHoveredNodes;

        public static void SetAnimationHoveredNodes(IEnumerable<GraphNode> nodes)
        {
            // Null and disposed nodes are dropped before the comparison, and an unchanged set
            // returns without any invalidation or refresh.
            var newNodes = new HashSet<GraphNode>();
            foreach (GraphNode node in nodes)
            {
                if (node is not null && !node.IsDisposed)
                    newNodes.Add(node);
            }

            if (animationHoveredNodes.SetEquals(newNodes))
                return;

            // The union of the old and new sets is invalidated together with descendants, so nodes
            // that lose the highlight and nodes that gain it both redraw. For old {A, B} and new
            // {B, C}, A, B and C are all invalidated.
            var changedNodes = new HashSet<GraphNode>(animationHoveredNodes);
            changedNodes.UnionWith(newNodes);
            animationHoveredNodes = newNodes;

            ObjectExecutive objExec = OpenContext?.ObjectExec;
            foreach (GraphNode node in changedNodes)
            {
                if (!node.IsDisposed)
                    objExec?.InvalidateGraphicAttributesIncludingDescendants(node);
            }

            // This setter refreshes the object viewer; the material browser variant does not.
            GlobalCore.UICallback?.RefreshObjectViewerSelections();
        }

        private static HashSet<GraphNode> materialBrowserHoveredObjects = new();

        /// <summary>
        /// The objects the material browser highlights while the pointer rests on a material; they
        /// draw like an object under the mouse. Returns whether the set changed, so the caller
        /// repaints only then.
        /// </summary>
        public static bool SetMaterialBrowserHoveredObjects(IEnumerable<AbsGeometricObject> objects)
        {
            // Uses the same filtering, set comparison and union invalidation as
            // SetAnimationHoveredNodes, but requests no object viewer refresh.
            var newObjects = new HashSet<GraphNode>();
            foreach (AbsGeometricObject node in objects)
            {
                if (node is not null && !node.IsDisposed)
                    newObjects.Add(node);
            }

            if (materialBrowserHoveredObjects.SetEquals(newObjects))
                return false;

            var changedObjects = new HashSet<GraphNode>(materialBrowserHoveredObjects);
            changedObjects.UnionWith(newObjects);
            materialBrowserHoveredObjects = newObjects;

            ObjectExecutive objExec = OpenContext?.ObjectExec;
            foreach (GraphNode node in changedObjects)
            {
                if (!node.IsDisposed)
                    objExec?.InvalidateGraphicAttributesIncludingDescendants(node);
            }
            return true;
        }

        public static GraphNode? ObjectViewerNodeUnderMouse
        {
            get { return objectViewerNodeUnderMouse; }
            set
            {
                // Only a real change has any effect. Both the previous and the new node are
                // invalidated with their descendants, and the object viewer is refreshed through a
                // UI callback that must be set.
                if (objectViewerNodeUnderMouse != value)
                {
                    GraphNode oldObjectUnderMouse = objectViewerNodeUnderMouse;
                    objectViewerNodeUnderMouse = value;

                    ObjectExecutive objExec = OpenContext?.ObjectExec;
                    objExec?.InvalidateGraphicAttributesIncludingDescendants(oldObjectUnderMouse);
                    if (objExec is not null)
                        objExec.InvalidateGraphicAttributesIncludingDescendants(value);
                    GlobalCore.UICallback.RefreshObjectViewerSelections();
                }
            }
        }

        /// <summary>
        /// The viewport hit counts only when it is this exact node; ancestors are checked only
        /// against the object viewer node and the two hover sets.
        /// </summary>
        public static bool IsObjectOrAncestorUnderMouse(GraphNode node)
        {
            if (node is null)
                return false;

            if (ObjectUnderMouse == node)
                return true;

            return IsObjectViewerNodeOrAncestorUnderMouse(node);
        }

        public static bool IsObjectViewerNodeOrAncestorUnderMouse(GraphNode node)
        {
            if (node is null)
                return false;

            GraphNode mouseNode = ObjectViewerNodeUnderMouse;
            // Returns early when no viewer node is hovered and both hover sets are empty.
            if (mouseNode is null && animationHoveredNodes.Count == 0 && materialBrowserHoveredObjects.Count == 0)
                return false;

            GraphNode ancestor = node;
            // Walks the Parent chain from the node itself upward. For a node C whose parent B is
            // in the animation set, C reports true.
            while (ancestor is not null)
            {
                if (ReferenceEquals(ancestor, mouseNode) || animationHoveredNodes.Contains(ancestor) ||
                    materialBrowserHoveredObjects.Contains(ancestor))
                    return true;
                ancestor = ancestor.Parent;
            }

            return false;
        }

        /// <summary>
        /// Reads hitNode from the nullable hit; no hit gives null. LastObjectUnderMouse does the
        /// same with the previous hit.
        /// </summary>
        public static AbsGeometricObject? ObjectUnderMouse
        {
            get
            {
                if (!HitUnderMouse.HasValue)
                    return null;
                return HitUnderMouse.Value.hitNode;
            }
        }
 
        public static AbsGeometricObject? LastObjectUnderMouse
        {
            get
            {
                if (!LastHitUnderMouse.HasValue)
                    return null;
                return LastHitUnderMouse.Value.hitNode;
            }
        }

        /// <summary>
        /// Assigns the field directly, skipping the setter's sub-object resets, invalidation and
        /// viewer refresh.
        /// </summary>
        public static void SetHitUnderMousePointer( Nullable <SelectionHit> hit ) 
        { 
            hitUnderMouse = hit;
        }

        private static Nullable<SelectionHit> hitUnderMouse;
        public static Nullable<SelectionHit> HitUnderMouse
        {
            get { return hitUnderMouse; }
            set 
            {
                // The outgoing node's cursor sub-object collections are reset and the node is
                // invalidated before the field changes. For a mesh face group, the owning mesh
                // object is reset as well.
                if ( hitUnderMouse.HasValue && hitUnderMouse.Value.hitNode != null)
                {
                    AbsGeometricObject hitNode = hitUnderMouse.Value.hitNode;
                    VPGAMeshFaceGroupObject meshFaceGroupObj = hitNode as VPGAMeshFaceGroupObject;
                    if (meshFaceGroupObj is not null)
                    {
                        VPGAMeshObject mesh = meshFaceGroupObj.GetOwningMeshContainer().MeshObject;
                        mesh.SubObjectsUnderCursor.ReSet();
                        mesh.SubObjectsUnderCursorHits.ReSet();
                        mesh.SubObjectsUnderCursorPerHit.ReSet();
                        mesh.Invalidate(ValidationTypes.None);
                    }
                    hitNode.SubObjectsUnderCursor.ReSet();
                    hitNode.SubObjectsUnderCursorHits.ReSet();
                    hitNode.SubObjectsUnderCursorPerHit.ReSet();
                    hitNode.Invalidate(ValidationTypes.None);
                }

                hitUnderMouse = value;

                // The incoming node gets the same reset, so its sub-objects under the cursor start
                // empty. When the old and new hits share a node, that node is reset twice.
                if (hitUnderMouse.HasValue && hitUnderMouse.Value.hitNode != null)
                {
                    AbsGeometricObject hitNode = hitUnderMouse.Value.hitNode;
                    VPGAMeshFaceGroupObject meshFaceGroupObj = hitNode as VPGAMeshFaceGroupObject;
                    if (meshFaceGroupObj is not null)
                    {
                        VPGAMeshObject mesh = meshFaceGroupObj.GetOwningMeshContainer().MeshObject;
                        mesh.SubObjectsUnderCursor.ReSet();
                        mesh.SubObjectsUnderCursorHits.ReSet();
                        mesh.SubObjectsUnderCursorPerHit.ReSet();
                        mesh.Invalidate(ValidationTypes.None);
                    }
                    hitNode.SubObjectsUnderCursor.ReSet();
                    hitNode.SubObjectsUnderCursorHits.ReSet();
                    hitNode.SubObjectsUnderCursorPerHit.ReSet();
                    hitNode.Invalidate(ValidationTypes.None);
                }
                // The viewer is refreshed on every assignment, whether or not the hit changed.
                GlobalCore.UICallback.RefreshObjectViewerSelections();
            }
        }

        private static Nullable<SelectionHit> lastHitUnderMouse;
        public static Nullable<SelectionHit> LastHitUnderMouse
        {
            get { return lastHitUnderMouse; }
            set { lastHitUnderMouse = value; }
        }

        /// <summary>
        /// Shared hit list filled through AddSelectionHit. GetSortedSelectionHits empties it, while
        /// the other readers leave it intact.
        /// </summary>
        static IwTArray<SelectionHit> selectionHits = new IwTArray<SelectionHit>();

        public static void ClearSelectionHits()
        {
            selectionHits.ReSet();
        }

        public static void AddSelectionHit(SelectionHit hit)
        {
            selectionHits.Add(hit);
        }

        public static int SelectionHitCount()
        {
            return selectionHits.Size;
        }

        /// <summary>
        /// On an empty list the assert fails and a default SelectionHit is returned, so callers
        /// should check SelectionHitCount first.
        /// </summary>
        public static SelectionHit GetLastHit()
        {
            if (selectionHits.Size > 0)
            {
                return selectionHits.LastElement;
            }
            else
            {
                IwAssert.Fails();
                return new SelectionHit();
            }
        }
        
        /// <summary>
        /// Behaves like GetLastHit on an empty list; otherwise it returns the first hit added.
        /// </summary>
        public static SelectionHit GetFirstSelectionHit()
        {
            if (selectionHits.Size > 0)
            {
                return selectionHits[0];
            }

            IwAssert.Fails();

            return new SelectionHit();
        }

        /// <summary>
        /// Does nothing when the list is empty.
        /// </summary>
        public static void RemoveLastHit()
        {
            if (selectionHits.Size > 0)
            {
                selectionHits.RemoveLast();
            }
        }

        /// <summary>
        /// The three category tests cover disjoint cache types, so GetClosestSelectionHit files
        /// each hit under at most one of edge, vertex or face.
        /// </summary>
        public static bool IsEdgeCacheType(GraphicsCacheObjType cacheType)
        {
            if (cacheType == GraphicsCacheObjType.Edges || cacheType == GraphicsCacheObjType.Constraints || cacheType == GraphicsCacheObjType.OpenMeshEdges ||
                cacheType == GraphicsCacheObjType.ColoredEdges || cacheType == GraphicsCacheObjType.CrossHatch || cacheType == GraphicsCacheObjType.SketchConstraints ||
                cacheType == GraphicsCacheObjType.SketchDimensions || cacheType == GraphicsCacheObjType.SketchPrimitives || cacheType == GraphicsCacheObjType.SketchEdges)
                return true;
            return false;
        }

        public static bool IsVertexCacheType(GraphicsCacheObjType cacheType)
        {
            if (cacheType == GraphicsCacheObjType.SketchVertices || cacheType == GraphicsCacheObjType.Points)
                return true;
            return false;
        }

        public static bool IsFaceCacheType(GraphicsCacheObjType cacheType)
        {
            if (cacheType == GraphicsCacheObjType.Faces || cacheType == GraphicsCacheObjType.ReferenceFaces || cacheType == GraphicsCacheObjType.SketchFaces)
                return true;
            return false;
        }

        /// <summary>
        /// An empty list gives a default SelectionHit without asserting. Only hits closer than the
        /// picking tolerance in pixels count. The nearest hit of each kind is kept, and vertices
        /// are preferred over edges and edges over faces, whatever their distances. If no hit is
        /// within tolerance, the first hit added is returned unchanged.
        /// </summary>
        public static SelectionHit GetClosestSelectionHit()
        {
            if (selectionHits.Size == 0)
                return new SelectionHit();

            SelectionHit closestHit = selectionHits[0];
            var distTol = PlatformSettings.PickingToleranceInPixels;

            // Very large starting distances, so the first in-tolerance hit of each kind always
            // replaces them.
            var closestScreenDistancefaceObj = 1.7976931348623158e+307;
            Nullable<SelectionHit> faceHit = null;
            var closestScreenDistanceVertexObj = 1.7976931348623158e+307;
            Nullable<SelectionHit> vertexHit = null;
            var closestScreenDistanceEdgeObj = 1.7976931348623158e+307;
            Nullable<SelectionHit> edgeHit = null;
            for (int i = 0; i < selectionHits.Size; i++)
            {
                SelectionHit currHit = selectionHits[i];
                GraphicsCacheObjType cacheType = currHit.cacheType;
                if (currHit.ScreenSpaceDistance < distTol)
                {
                    if (IsFaceCacheType(cacheType) && currHit.ScreenSpaceDistance < closestScreenDistancefaceObj)
                    {
                        closestScreenDistancefaceObj = currHit.ScreenSpaceDistance;
                        faceHit = currHit;
                    }
                    else if (IsEdgeCacheType(cacheType) && currHit.ScreenSpaceDistance < closestScreenDistanceEdgeObj)
                    {
                        closestScreenDistanceEdgeObj = currHit.ScreenSpaceDistance;
                        edgeHit = currHit;
                    }
                    else if (IsVertexCacheType(cacheType) && currHit.ScreenSpaceDistance < closestScreenDistanceVertexObj)
                    {
                        closestScreenDistanceVertexObj = currHit.ScreenSpaceDistance;
                        vertexHit = currHit;
                    }
                }
            }
            // SelectionHit is a struct, so closestHit is a copy and the stored hits are not
            // modified. A vertex hit borrows the sub-object and placement of the nearest face hit,
            // or of the nearest edge hit when no face was hit; an edge hit borrows only from a
            // face. With a tolerance of 5, a vertex at 2 px, an edge at 1 px and a face at 3 px
            // give the vertex hit carrying the face's sub-object and placement.
            if (vertexHit.HasValue)
            {
                closestHit = vertexHit.Value; 
                if( faceHit.HasValue )
                {
                    closestHit.closestHitSubObject = faceHit.Value.hitSubObject;
                    closestHit.placement = faceHit.Value.placement;
                }
                else if( edgeHit.HasValue )
                {
                    closestHit.closestHitSubObject = edgeHit.Value.hitSubObject;
                    closestHit.placement = edgeHit.Value.placement;
                }
            }
            else if (edgeHit.HasValue)
            {
                closestHit = edgeHit.Value;
                if (faceHit.HasValue)
                {
                    closestHit.closestHitSubObject = faceHit.Value.hitSubObject;
                    closestHit.placement = faceHit.Value.placement;
                }

            }
            else if (faceHit.HasValue)
            {
                closestHit = faceHit.Value;
            }

            return closestHit;
        }

        /// <summary>
        /// Selection sort that drains the shared list: each pass moves the hit with the smallest
        /// ScreenSpaceDistance into the result and removes it, so the shared list is empty
        /// afterwards. Ties keep the earlier hit first, because only a strictly smaller distance
        /// replaces the candidate. The cost grows with the square of the hit count.
        /// </summary>
        public static IwTArray<SelectionHit> GetSortedSelectionHits()
        {
            IwTArray <SelectionHit> sortedHits = new IwTArray<SelectionHit>();
            while(selectionHits.Size > 0)
            {
                SelectionHit hit = selectionHits[0];
                int nIndex = 0;
                for( int i = 1; i < selectionHits.Size; i++)
                {
                    SelectionHit nextHit = selectionHits[i];
                    if( nextHit.ScreenSpaceDistance < hit.ScreenSpaceDistance)
                    {
                        hit = nextHit;
                        nIndex = i;
                    }
                }
                sortedHits.Add(hit);
                selectionHits.RemoveAt(nIndex);
            }
            return sortedHits;
        }

        /// <summary>
        /// Short labels for the listed units. Any other unit, such as Kilometers or Miles, takes
        /// the Description attribute on its enum field and needs one, because the [0] index fails
        /// when the field has none.
        /// </summary>
        public static string GetUnitLabel(IwUnits unit)
        {
            String result;
            switch(unit)
            {
                case IwUnits.Angstroms:
                    result = "a";
                    break;
                case IwUnits.Centimeters:
                    result = "cm";
                    break;
                case IwUnits.Feet:
                    result = "ft";
                    break;
                case IwUnits.Inches:
                    result = "in";
                    break;
                case IwUnits.Meters:
                    result = "m";
                    break;
                case IwUnits.Microinches:
                    result = "uin";
                    break;
                case IwUnits.Microns:
                    result = "um";
                    break;
                case IwUnits.Millimeters:
                    result = "mm";
                    break;
                case IwUnits.Mils:
                    result = "mil";
                    break;
                case IwUnits.Nanometers:
                    result = "nm";
                    break;
                default:
                    result = ((DescriptionAttribute)(typeof(IwUnits).GetField(unit.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false)[0])).Description;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Plural lower-case names; a unit not listed gives an empty string.
        /// </summary>
        public static string UnitToString(IwUnits unit)
        {
            switch (unit)
            {
                case IwUnits.Angstroms:
                    return "angstroms";
                case IwUnits.Centimeters:
                    return "centimeters";
                case IwUnits.Feet:
                    return "feet";
                case IwUnits.Inches:
                    return "inches";
                case IwUnits.Kilometers:
                    return "kilometers";
                case IwUnits.Megameters:
                    return "megameters";
                case IwUnits.Meters:
                    return "meters";
                case IwUnits.Microinches:
                    return "microinches";
                case IwUnits.Microns:
                    return "microns";
                case IwUnits.Miles:
                    return "miles";
                case IwUnits.Millimeters:
                    return "millimeters";
                case IwUnits.Mils:
                    return "mils";
                case IwUnits.Nanometers:
                    return "nanometers";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Metres per one unit. The imperial factors are exact, since an inch is defined as 0.0254
        /// m, and mils and microinches are thousandths and millionths of it. Any unit not listed is
        /// treated as metres, with factor 1.
        /// </summary>
        public static double GetUnitInMeters(IwUnits unit)
        {
            double conversionFactor;
            switch (unit)
            {
                case IwUnits.Angstroms:
                    conversionFactor = 1.0e-10;
                    break;
                case IwUnits.Nanometers:
                    conversionFactor = 1.0e-9;
                    break;
                case IwUnits.Microns:
                    conversionFactor = 1.0e-6;
                    break;

                case IwUnits.Millimeters:
                    conversionFactor = 1.0e-3;
                    break;
                case IwUnits.Centimeters:
                    conversionFactor = 1.0e-2;
                    break;
                case IwUnits.Meters:
                    conversionFactor = 1.0;
                    break;
                case IwUnits.Kilometers:
                    conversionFactor = 1.0e3;
                    break;
                case IwUnits.Megameters:
                    conversionFactor = 1.0e6;
                    break;

                case IwUnits.Microinches:
                    conversionFactor = 25.4e-9;
                    break;
                case IwUnits.Mils:
                    conversionFactor = 25.4e-6;
                    break;
                case IwUnits.Inches:
                    conversionFactor = .0254;
                    break;
                case IwUnits.Feet:
                    conversionFactor = 0.3048;
                    break;
                case IwUnits.Miles:
                    conversionFactor = 1609.344;
                    break;

                default:
                    conversionFactor = 1.0;
                    break;
            }
            return conversionFactor;
        }


        /// <summary>
        /// Divides by the unit's metre factor and rounds to sigFigs decimal places rather than
        /// significant figures, since Math.Round counts digits after the point. For example,
        /// 0.1234567 m in centimetres with 2 gives 12.34567, rounded to 12.35. Math.Round rounds
        /// halves to even by default, before the noise clean-up.
        /// </summary>
        public static double ConvertFromMeters(double value, IwUnits units, int sigFigs)
        {
            double fac = GetUnitInMeters(units);
            return IwMath.CleanUpNoise(Math.Round((value / fac), sigFigs));
        }

        /// <summary>
        /// Works in the other direction: it multiplies by the factor and then rounds the same way.
        /// 2.5 inches with 4 gives 2.5 × 0.0254 = 0.0635 m, while 1 micron with 4 places rounds to
        /// 0.
        /// </summary>
        public static double ConvertToMeters(double value, IwUnits units, int SigFigs)
        {
            double fac = GetUnitInMeters(units);
            double val = IwMath.CleanUpNoise(Math.Round(value * fac, SigFigs));
            return val;
        }
    }
}
