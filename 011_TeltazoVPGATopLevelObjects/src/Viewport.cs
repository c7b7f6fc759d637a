/*
 * Represents a persisted viewport node that owns a Camera child and draws the scene into the
 * current graphics window. Render drives each frame: it sets the camera matrices, configures the
 * image-based background and section cut, evaluates stale top-level nodes, and draws opaque
 * objects, then non-depth-tested ones, then image planes. After that it draws helpers,
 * command-mode views, help text and camera manipulators, flushes the overlay primitive lists, and
 * clears per-frame temporary geometry in a finally block. The static PrimitiveLists and
 * TempPrimitiveLists are shared by every viewport, and the Add* methods append to their last
 * element. Camera undo and redo keep XML snapshots in MemoryStreams, which exist only after
 * InitializeNonSerializedComponents runs. A weak registry of viewports, a 100 ms interaction timer
 * and a single coalesced UI-thread post control when idle viewport effects are repainted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Numerics;
using System.Runtime.InteropServices; 

using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using SkiaSharp;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

using Teltazo.SolidsSharp.Core.Persistence;

using Matrix = Teltazo.SolidsSharp.Core.Matrix;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace Teltazo.VPGATopLevelObjects
{
   /// <summary>
   /// Persisted under a contract with numbered fields. Members marked NonSerialized or
   /// PersistedIgnore are not restored by loading; InitializeGraphRecursive rebuilds the undo state
   /// and callbacks, and caches such as the gizmo are recreated lazily on the next frame.
   /// </summary>
   [Serializable]
   [PersistedContract("psiw.vpgatoplevelobjects.viewport", 1)]
   public class Viewport : GraphNode
   {
      #region Public Properties

      //bool: show grid
      [field: PersistedField(1)]
      public bool ShowGrid
      { get; set; }

      //bool: show coordinate origin
      [field: PersistedField(2)]
      public bool ShowOrigin
      { get; set; }

      //bool: show XYZ axes
      [field: PersistedField(3)]
      public bool ShowXYZAxes
      { get; set; }

      //bool: show build volume
      [field: PersistedField(4)]
      public bool ShowBuildVolume
      { get; set; }

      /// <summary>
      /// While true, every Add*ToPrimitiveList call writes into TempPrimitiveLists even when
      /// bTemporary is false. AddTemporaryExtent3d sets it around its drawing, and Render resets it
      /// to false both at the start of the frame and in its finally block.
      /// </summary>
      public static bool DrawTemporaryOverride
      { get; set; }

      //IwExtent3d
      [field: PersistedField(5)]
      public IwExtent3d ZoomBox
      { get; set; }

      //Camera
      public Camera Camera
      {
         // Scans the children on every access and returns the first Camera found, or null when
         // there is none. The layout constructor creates that child, so code in this class reads
         // the property repeatedly without caching it.
         get
         {
            foreach (GraphNode gn in this.GetChildren())
            {
               if (gn is Camera)
                  return gn as Camera;
            }
            return null;
         }
      }

      //
      // Snap feature support
      //
      public static List<IwVector3d> SnapPoints
      {
         get; private set;
      }

      /// <summary>
      /// Set by CenterView: true after a centering request, false after a request to turn centering
      /// off.
      /// </summary>
      public static bool Center
      {
         get; protected set;
      }

      //bool:texture enabled
      [field: PersistedField(6)]
      public bool TextureEnabled
      { get; set; }

      //bool: "precise" renderer setting
      [PersistedField(7)]
      private bool m_preciseRenderer;

      /// <summary>
      /// Wraps m_preciseRenderer, which carries PersistedField(7) directly on the field. The
      /// auto-properties instead use the field: target to persist their compiler backing fields.
      /// </summary>
      public bool PreciseRenderer
      {
         get { return m_preciseRenderer; }
         set { m_preciseRenderer = value; }
      }

      //double: "Width" of the render window
      [field: PersistedField(8)]
      public double Width
      { get; set; }

      //double: "Height" of the render window
      [field: PersistedField(9)]
      public double Height
      { get; set; }

      /// <summary>
      /// Assigned by SetGraphicsCache. SetGraphicsCacheIndex dereferences it, so SetGraphicsCache
      /// has to be called first.
      /// </summary>
      [NonSerialized]
      GraphicsCache m_graphicCache;

      /// <summary>
      /// Non-null exactly while a spin thread is registered. Spinning reports it, and both
      /// StopSpinThread and the end of ViewportThreadMethod set it back to null.
      /// </summary>
      [NonSerialized]
      Thread viewportThread;

      /// <summary>
      /// Set by DXPanel_Resize when a resize interrupts a running spin, so the spin can be
      /// restarted afterwards.
      /// </summary>
      [NonSerialized]
      public bool shouldResumeSpin = false;

      /// <summary>
      /// Polled once per spin-loop iteration. Setting it ends ViewportThreadMethod after the
      /// current render and sleep.
      /// </summary>
      [NonSerialized]
      bool exitThread = false;

      /// <summary>
      /// Captured as the UI dispatcher at the start of every PrepareIdleEffectsContext call and
      /// cleared on Dispose.
      /// </summary>
      [NonSerialized]
      private Dispatcher m_effectsDispatcher;

      /// <summary>
      /// The Avalonia control returned as the graphics window. Its PropertyChanged is subscribed so
      /// that visibility changes suspend or repaint effects.
      /// </summary>
      [PersistedIgnore]
      private Control m_effectsHostControl;

      /// <summary>
      /// Top-level window that owns the host control. It is watched so that minimizing suspends
      /// effects through IsEffectsHostHidden.
      /// </summary>
      [PersistedIgnore]
      private Window m_effectsOwnerWindow;

      /// <summary>
      /// Holds 0 or 1 and is swapped atomically so that many repaint requests collapse into one
      /// queued UI-thread post.
      /// </summary>
      [PersistedIgnore]
      private int m_effectsRepaintPending;

      /// <summary>
      /// Created lazily and ticks every 100 ms while an interaction is in progress, so idle effects
      /// can be requested once the interaction ends.
      /// </summary>
      [PersistedIgnore]
      private DispatcherTimer m_effectsInteractionTimer;

      /// <summary>
      /// Stack of serialized camera states, most recent last; redoCameras below mirrors it. Both
      /// stay null until InitializeNonSerializedComponents runs, and every undo or redo method
      /// dereferences them.
      /// </summary>
      [NonSerialized]
      IwTArray<MemoryStream> undoCameras;
      [NonSerialized]
      IwTArray<MemoryStream> redoCameras;
      /// <summary>
      /// Time of the latest camera change. ChangedCamera compares against it to merge changes less
      /// than 2 s apart into one undo entry.
      /// </summary>
      [NonSerialized]
      DateTime lastCameraTime;

      #endregion
      #region Public Methods

      /// <summary>
      /// Raised by Render for a viewport that has a parent and is not saving its back buffer. It
      /// fires after the camera manipulators and before DrawOverlay, so subscribers can still add
      /// temporary primitives for this frame.
      /// </summary>
      public static event Action<Viewport> EditorOverlayRendering;

      /// <summary>
      /// Stores the new size and drops the cached gizmo and axis labels, which are recreated on the
      /// next frame. A zero size makes IsEffectsHostHidden return true.
      /// </summary>
      public void ChangeSize(double width, double height)
      {
         Width = width;
         Height = height;
         ClearAllGraphics();
      }

      /// <summary>
      /// Disposes and nulls the lower-left gizmo and the three axis label caches. The null checks
      /// make repeated calls harmless, and DrawLowerLeftOrientationGizmo rebuilds its mesh lazily
      /// afterwards.
      /// </summary>
      public void ClearAllGraphics()
      {
         if (_lowerLeftOrientationGizmo != null)
         {
            _lowerLeftOrientationGizmo.Dispose();
            _lowerLeftOrientationGizmo = null;
         }

         if (XTextForAxes != null)
         {
            XTextForAxes.Dispose();
            XTextForAxes = null;
         }
         if (YTextForAxes != null)
         {
            YTextForAxes.Dispose();
            YTextForAxes = null;
         }
         if (ZTextForAxes != null)
         {
            ZTextForAxes.Dispose();
            ZTextForAxes = null;
         }
      }

      public bool Spinning
      {
         get
         {
            return viewportThread != null;
         }
      }

      /// <summary>
      /// Builds a viewport with no container, no camera and no zoom box. The Camera property
      /// returns null until a Camera child is attached.
      /// </summary>
      public Viewport() : this(null) { }
      //public constructor used by GraphNode.GetBackUpInstance
      public Viewport(GraphNode container)  : base(container)
      {
      }

      /// <summary>
      /// Creates the shared array on first use and keeps at least one list in it, so LastElement is
      /// always valid for the Add* methods. Any get on an empty array appends a fresh
      /// factory-created list.
      /// </summary>
      public static IwTArray<GraphicsCachePrimitiveList> PrimitiveLists
      {
         get
         {
            if (m_primitiveLists == null)
            {
               m_primitiveLists = new IwTArray<GraphicsCachePrimitiveList>();
            }
            if (m_primitiveLists.Size == 0)
            {
               var newOne = GraphicsCachePrimitiveList.CreateInFactory();
               m_primitiveLists.Add(newOne);

            }
            return m_primitiveLists;
         }
         // Used only by LoadPrimitiveLists when it has to build a new array.
         private set { m_primitiveLists = value; }
      }

      private static IwTArray<GraphicsCachePrimitiveList> m_primitiveLists = null;

      /// <summary>
      /// Shared per-frame overlay lists, with the same guarantee as PrimitiveLists that at least
      /// one element exists. Render clears their temporary primitives at the end of every frame.
      /// </summary>
      public static IwTArray<GraphicsCachePrimitiveList> TempPrimitiveLists
      {
         get
         {
            if (m_tempPrimitiveLists == null)
            {
               m_tempPrimitiveLists = new IwTArray<GraphicsCachePrimitiveList>();
            }
            if (m_tempPrimitiveLists.Size == 0)
            {
               var newOne = GraphicsCachePrimitiveList.CreateInFactory();
               m_tempPrimitiveLists.Add(newOne);

            }
            return m_tempPrimitiveLists;
         }
         private set { }
      }

      /// <summary>
      /// Screen-space text objects created during the current frame. ClearTemporaryGeometry
      /// disposes them and empties the array.
      /// </summary>
      public static IwTArray<ScreenSpaceTextGCM> TemporaryText { get; set; } = new IwTArray<ScreenSpaceTextGCM>();
      private static IwTArray<GraphicsCachePrimitiveList> m_tempPrimitiveLists = null;


      /// <summary>
      /// Disposes this frame's text objects before ReSet empties the array, then has each temporary
      /// list drop its temporary primitives. PrimitiveLists is left untouched.
      /// </summary>
      public static void ClearTemporaryGeometry()
      {
         for (int i = 0; i < TemporaryText.Size; i++)
            TemporaryText[i].Dispose();
         TemporaryText.ReSet();

         for (int i = 0; i < TempPrimitiveLists.Size; i++)
            TempPrimitiveLists[i].ClearTemporaryGeometry();
      }

      /// <summary>
      /// Writes straight into the last temporary list without the CenteringActive mapping that
      /// AddPointToPrimitiveList applies.
      /// </summary>
      public static void AddTemproaryPoint(IwVector3d point, double pointSize, Color pointColor, bool isScreenSpace)
      {
         TempPrimitiveLists.LastElement.AddPoint(point, pointSize, pointColor, true, isScreenSpace);
      }
      /// <summary>
      /// Remembers the current primitive count, lets the curve tessellate itself at the set color,
      /// then flags every primitive appended since then. For example, with 12 primitives before and
      /// 15 after, indices 12 to 14 are flagged temporary and screen-space as requested.
      /// </summary>
      public static void AddTemporaryGeometry(IwCurve curve, Color curveColor, bool isScreenSpace)
      {
         int originalSize = TempPrimitiveLists.LastElement.primitives.Size;
         Gfx.SetColor(curveColor);
         curve.DrawWithTolerances(5.0, 0.05);

         for (int i = originalSize; i < TempPrimitiveLists.LastElement.primitives.Size; i++)
         {
            // Each element is read into a local, changed and stored back, so the array holds the
            // updated flags.
            var gp = TempPrimitiveLists.LastElement.primitives[i];
            gp.isScreenSpace = isScreenSpace;
            gp.isTemporary = true;
            TempPrimitiveLists.LastElement.primitives[i] = gp;
         }
      }

      /// <summary>
      /// Builds a plane at the pixel from two rays, through (x, y) and (x + 1, y). The step between
      /// the two ray starts gives the screen-right direction. Y is formed from X and the ray
      /// direction, and X is then re-formed from the ray direction and Y, so both axes end up
      /// perpendicular to the view ray before being unitized.
      /// </summary>
      public IwAxis2Placement CreateScreenSpacePlacement(int x, int y)
      {
         IwVector3d rayStart, rayDirection;
         this.CreateWorldSpaceRay64(x, y, out rayStart, out rayDirection);

         IwVector3d rayXEnd, rayXDirection;
         this.CreateWorldSpaceRay64(x + 1, y, out rayXEnd, out rayXDirection);

         IwVector3d XAxis = rayXEnd - rayStart;

         IwVector3d YAxis = XAxis * rayDirection;
         YAxis.Unitize();
         XAxis = rayDirection * YAxis;
         XAxis.Unitize();

         IwAxis2Placement screenSpacePlacement = new IwAxis2Placement(false);
         screenSpacePlacement.SetCanonical(rayStart, XAxis, YAxis);

         return screenSpacePlacement;
      }

      /// <summary>
      /// A one-point array becomes a point primitive and a longer array becomes a polyline; an
      /// empty array adds nothing. No CenteringActive mapping is applied.
      /// </summary>
      public static void AddTemporaryGeometry(IwTArray<IwVector3d> polyLinePoints, double lineWidth, Color curveColor, bool isScreenSpace)
      {
         if (polyLinePoints.Size == 1)
         {
            TempPrimitiveLists.LastElement.AddPoint(polyLinePoints.FirstElement, lineWidth, curveColor, true, isScreenSpace);
            
         }
         else if (polyLinePoints.Size > 1)
         {
            TempPrimitiveLists.LastElement.AddPolyLine(polyLinePoints, lineWidth, curveColor, true, isScreenSpace);
         }
      }

      /// <summary>
      /// Sets DrawTemporaryOverride so primitive additions made while drawing land in the temporary
      /// lists, and resets it in finally even if drawing throws. Dimensions are drawn against the
      /// camera view direction and up vector using the open model's unit abbreviation. A display
      /// type not listed here draws only the optional dimensions.
      /// </summary>
      public void AddTemporaryExtent3d(IwExtent3d extent, Color curveColor, Color dimensionColor, bool drawDimensions, SelectionBoxDisplayType displayType)
      {
         DrawTemporaryOverride = true;

         try
         {
            int originalSize = TempPrimitiveLists.LastElement.primitives.Size;

            if (drawDimensions)
            {
               Teltazo.SolidsSharp.Core.Gfx.SetColor(dimensionColor);
               extent.DrawDimensions(Camera.CameraPlacement.ZAxis, Camera.UpVector, Global.OpenContext.ModelUnitsAbreviation);
            }

            Gfx.SetColor(curveColor);
            if (displayType == SelectionBoxDisplayType.BoxCorners)
            {
               extent.DrawOutline();
            }
            else if (displayType == SelectionBoxDisplayType.FullBox)
            {
               extent.Draw();
            }
            else if (displayType == SelectionBoxDisplayType.FullBoxWithBottom)
            {
               extent.Draw();

               //And draw the bottom cross-hairs
               IwVector3d startBottom1 = extent.Evaluate(0.0, 0.5, 0.0);
               IwVector3d endBottom1 = extent.Evaluate(1.0, 0.5, 0.0);
               IwVector3d startBottom2 = extent.Evaluate(0.5, 0, 0.0);
               IwVector3d endBottom2 = extent.Evaluate(0.5, 1, 0.0);

               // The two bottom lines are parametric: w = 0 selects the bottom face, and each line
               // spans one direction at mid-parameter 0.5 of the other. For a box from (0,0,0) to
               // (10,20,5), they run from (0,10,0) to (10,10,0) and from (5,0,0) to (5,20,0).
               Gfx.DrawLine(startBottom1, endBottom1);
               Gfx.DrawLine(startBottom2, endBottom2);
            }

            // Everything appended while drawing, dimensions included, is flagged temporary so
            // ClearTemporaryGeometry removes it after the frame.
            for (int i = originalSize; i < TempPrimitiveLists.LastElement.primitives.Size; i++)
            {
               var go = TempPrimitiveLists.LastElement.primitives[i];
               go.isTemporary = true;
               TempPrimitiveLists.LastElement.primitives[i] = go;
            }
         }
         finally
         {
            DrawTemporaryOverride = false;
         }
      }

      /// <summary>
      /// Maps a pixel to normalized device coordinates in [-1, 1] and flips y, because pixel rows
      /// grow downward. With an 800×600 viewport, (400,300) maps to (0,0), and (0,0) maps to (-1,
      /// 1) since (600 - 0 - 300) / 300 = 1. The z value is left at 0.
      /// </summary>
      public IwVector3d GetNormalizedDeviceCoordinate(IwVector2d screenPoint)
      {
         double halfW = Width / 2f;
         double halfH = Height / 2f;

         IwVector3d screenPointInNDC = new IwVector3d();
         screenPointInNDC.x = (screenPoint.x - halfW) / halfW;
         screenPointInNDC.y = (Height - screenPoint.y - halfH) / halfH;

         return screenPointInNDC;
      }

      /// <summary>
      /// Unprojects both pixels onto the look-at plane of the active viewport, not necessarily this
      /// one, and queues the result as a temporary screen-space polyline.
      /// </summary>
      public static void DrawScreenSpaceLine(IwVector2d pnt1, IwVector2d pnt2, double lineWidth, Color lineColor)
      {
         IwVector3d startPoint = Global.ActiveViewport.Compute3DPointInLookAtPlane(pnt1.x, pnt1.y);
         IwVector3d endPoint = Global.ActiveViewport.Compute3DPointInLookAtPlane(pnt2.x, pnt2.y);

         var polyLine = new IwTArray<IwVector3d>();
         polyLine.Add(startPoint);
         polyLine.Add(endPoint);
         AddTemporaryGeometry(polyLine, lineWidth, lineColor, isScreenSpace: true);
      }

      public override string ToString()
      {
         return String.Format("Visual PGA ViewPort - {0} - {1}", Name, NodeNumber);
      }
      #endregion

      #region Public Properties

      /// <summary>
      /// Display toggles with property-grid metadata and persisted field numbers 14 to 17. The
      /// numbers are part of the stored format and must stay stable.
      /// </summary>
      [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
      [Description("Draw the edges of the mesh")]
      [Category("Display Settings")]
      [field: PersistedField(14)]
      public bool DisplayWireframe
      { get; set; }

      [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
      [Description("The interior edges of the mesh are displayed")]
      [Category("Display Settings")]
      [field: PersistedField(15)]
      public bool DisplayInteriorEdges
      { get; set; }

      [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
      [Description("Surface curvature analysis stripes are drawn")]
      [Category("Display Settings")]
      [field: PersistedField(16)]
      public bool DisplayZebra
      { get; set; }


      [field: PersistedField(17)]
      public bool CurvatureDisplay
      { get; set; }
      #endregion

      //public constructor
      public Viewport(ViewportLayout container, Point location, Size size) : base(container)
      {
         // Starts with a zoom box from -1000 to 1000 on every axis; Render derives its far clip
         // from this box. The Camera created at the end is not stored in a field. The Camera
         // property finds it among the children, so it has to attach itself to this node.
         IwExtent3d zoomBox = new IwExtent3d();
         zoomBox.Init();
         zoomBox.AddPoint3d(new IwVector3d(-1000, -1000, -1000));
         zoomBox.AddPoint3d(new IwVector3d(1000, 1000, 1000));
         ZoomBox = zoomBox;

         ChangeSize(size.Width, size.Height);

         ShowGrid = false;
         ShowOrigin = true;
         ShowXYZAxes = true;

         new Camera(true, this);
      }

      /// <summary>
      /// Creates fresh undo and redo stacks and stamps the camera time, then wires callbacks. It
      /// must run before any undo, redo or ChangedCamera call, because those dereference the
      /// stacks.
      /// </summary>
      public void InitializeNonSerializedComponents()
      {
         undoCameras = new IwTArray<MemoryStream>();
         redoCameras = new IwTArray<MemoryStream>();
         lastCameraTime = DateTime.Now;

         RegisterEventHandlers();
      }

      /// <summary>
      /// Releases the effects context and host subscriptions before disposing anything else.
      /// PrimitiveLists and TempPrimitiveLists are static, so disposing one viewport disposes the
      /// lists that every viewport draws. IsDisposed is set last so a second call does nothing.
      /// </summary>
      protected override void Dispose(Boolean disposing)
      {
         if (!IsDisposed)
         {
            if (disposing)
            {
               Graphics.ReleaseViewportEffectsContext(this);
               DetachEffectsHostEvents();
               m_effectsDispatcher = null;
               m_effectsHostControl = null;

               TempPrimitiveLists.DisposeContents<GraphicsCachePrimitiveList>();
               TempPrimitiveLists.Dispose();
               PrimitiveLists.DisposeContents<GraphicsCachePrimitiveList>();
               PrimitiveLists.Dispose();
               if (_lowerLeftOrientationGizmo != null)
               {
                  _lowerLeftOrientationGizmo.Dispose();
                  _lowerLeftOrientationGizmo = null;
               }

               if (XTextForAxes != null)
               {
                  XTextForAxes.Dispose();
                  XTextForAxes = null;
               }
               if (YTextForAxes != null)
               {
                  YTextForAxes.Dispose();
                  YTextForAxes = null;
               }
               if (ZTextForAxes != null)
               {
                  ZTextForAxes.Dispose();
                  ZTextForAxes = null;
               }
            }
            base.Dispose(disposing);
            IsDisposed = true;
         }
      }

      #region REGION -- serialization and callback setup
      /// <summary>
      /// Runs at initialization and again every Render. The camera callback is a direct assignment,
      /// so it replaces any earlier handler. UpdateGraphicsEvent is set only while it is null,
      /// which means the first viewport to register keeps it.
      /// </summary>
      private void RegisterEventHandlers()
      {
         if (Camera != null)
         {
            Camera.CameraChangedEvent = ChangedCamera;
         }       
         DebugGraphics.Instance.RegisterEventHandlers();
         if (AbsGeometricObject.UpdateGraphicsEvent == null &&
            AbsGeometricObject.UpdateGraphicsEvent == null)
         {
            AbsGeometricObject.UpdateGraphicsEvent = UpdateGraphicObjMeshes;
         }
         if (AbsGeometricObject.UpdateGraphicsEvent == null)
         {
            AbsGeometricObject.UpdateGraphicsEvent = EraseAndUpdateGraphics;
         }

      }

     
      /// <summary>
      /// Base initialization goes first so the Camera child exists before RegisterEventHandlers
      /// tries to hook its change callback.
      /// </summary>
      public override void InitializeGraphRecursive()
      {
         base.InitializeGraphRecursive();
         InitializeNonSerializedComponents();
      }
      #endregion

      #region REGION -- camera manipulation
      /// <summary>
      /// Forwards to the camera, so it needs a Camera child.
      /// </summary>
      public IwAxis2Placement CameraPlacement
      {
         get { return Camera.CameraPlacement; }
      }

      public bool CanUndoCamera()
      {
         if (undoCameras.Size > 0)
            return true;
         return false;
      }
      public bool CanRedoCamera()
      {
         if (redoCameras.Size > 0)
            return true;
         return false;
      }
      /// <summary>
      /// Pushes the current state onto the redo stack before restoring the latest undo entry, so
      /// RedoCamera can return to it. LoadCameraFromStream also renders the restored view.
      /// </summary>
      public void UndoCamera()
      {
         if (undoCameras.Size > 0)
         {
            redoCameras.Add(SaveCameraToStream());
            MemoryStream streamToUse = undoCameras.LastElement;
            undoCameras.RemoveLast();
            LoadCameraFromStream(streamToUse);
            //update last time here, since the camera state changes without calling ChangedCamera
            lastCameraTime = DateTime.Now;
         }
      }
      /// <summary>
      /// Mirror of UndoCamera: saves the current state to the undo stack before restoring the
      /// latest redo entry.
      /// </summary>
      public void RedoCamera()
      {
         if (redoCameras.Size > 0)
         {
            undoCameras.Add(SaveCameraToStream());
            MemoryStream streamToUse = redoCameras.LastElement;
            redoCameras.RemoveLast();
            LoadCameraFromStream(streamToUse);
            //update last time here, since the camera state changes without calling ChangedCamera
            lastCameraTime = DateTime.Now;
         }
      }
      /// <summary>
      /// Saves a snapshot of the camera as it is at the time of the call, but only after at least 2
      /// s with no camera change. Every call refreshes the timestamp. Calls 100 ms apart during a
      /// drag therefore produce one entry, while a call 3 s after the previous one adds a new entry
      /// and discards the redo stack.
      /// </summary>
      public void ChangedCamera()
      {

         DateTime now = DateTime.Now;

         // The absolute value keeps the 2 s test meaningful if the system clock moves backwards.
         if (Math.Abs((now - lastCameraTime).TotalMilliseconds) > 2000)
         {
            undoCameras.Add(SaveCameraToStream());
            redoCameras.DisposeContents<MemoryStream>();
            redoCameras.ReSet();
         }

         lastCameraTime = now;
      }

      /// <summary>
      /// Returns the signed world axis of the largest-magnitude component. X wins only when
      /// strictly larger than both others, and Y only when strictly larger than Z. So
      /// (0.6,-0.8,0.1) gives -Y, (1,1,0) gives +Y, and the zero vector gives +Z.
      /// </summary>
      public IwVector3d SnapToAxis(IwVector3d vector)
      {
         IwVector3d snapped = IwVector3d.Zero;
         if (Math.Abs(vector.x) > Math.Abs(vector.y) && Math.Abs(vector.x) > Math.Abs(vector.z))
         {
            snapped = IwVector3d.UnitX;
            if (vector.x < 0)
               snapped.x = -snapped.x;
            return snapped;
         }
         if (Math.Abs(vector.y) > Math.Abs(vector.z))
         {
            snapped = IwVector3d.UnitY;
            if (vector.y < 0)
               snapped.y = -snapped.y;
            return snapped;
         }
         snapped = IwVector3d.UnitZ;
         if (vector.z < 0)
            snapped.z = -snapped.z;
         return snapped;
      }
      /// <summary>
      /// Snaps the camera X and Y axes to their nearest world axes and keeps the origin. It
      /// renders, records the change and repaints every view.
      /// </summary>
      public void ClosestParallel()
      {
         IwAxis2Placement curPlacement = Camera.CameraPlacement;
         IwAxis2Placement newPlacement = new IwAxis2Placement(curPlacement.Origin, SnapToAxis(curPlacement.XAxis), SnapToAxis(curPlacement.YAxis));

         Camera.CameraPlacement = newPlacement;
         Render();
         ChangedCamera();
         Global.RepaintAllViews();
      }

      /// <summary>
      /// After setting the placement, Zoom(false, false) refits the camera to the scene, and that
      /// call also records the change and repaints. The render and second ChangedCamera call follow
      /// the refit.
      /// </summary>
      public void SetViewCenterAndOrientation(IwVector3d lookAtPoint, IwVector3d xAxis, IwVector3d yAxis)
      {
         IwAxis2Placement newPlacement = new IwAxis2Placement();
         newPlacement.SetCanonical(lookAtPoint, xAxis, yAxis);
         Camera.CameraPlacement = newPlacement;

         //center it on the origin plat if it has no visible objects
         Zoom(false, false);

         Render();
         ChangedCamera();

         Global.RepaintAllViews();
      }

      /// <summary>
      /// Rebuilds the placement from the current camera origin and the effective up direction, then
      /// refits with Zoom, which records the new view as well.
      /// </summary>
      public void SetPredefinedView(PredefinedViews view)
      {
         // Recorded before the change, so the undo entry holds the view it leaves.
         ChangedCamera();
         Camera.CameraPlacement = StandardViewOrientation.Create(
            view,
            Camera.CameraPlacement.Origin,
            Global.EffectiveUpDirection);

         //center it on the origin plat if it has no visible objects
         Zoom(false, false);

         Render();

         Global.RepaintAllViews();
      }

      /// <summary>
      /// Has to run before any drawing in a frame. The camera window is set from the truncated
      /// integer size, and Vulkan gets a reverse-Z version of the projection. Highlight colors are
      /// copied from the settings every frame, so changes take effect on the next render. The light
      /// sits at the eye point.
      /// </summary>
      public void SetupMatrices()
      {
         Camera.SetWindow((int)Width, (int)Height);
         Matrix projection = Camera.GetProjectionTransform();
         Matrix camera = Camera.GetViewTransform();

         double[] projectionArray = projection.ToArray();
         if (Graphics.ActiveRenderEngine == RenderEngine.Vulkan)
            projectionArray = Graphics.CreateVulkanReverseZProjection(projectionArray);

         Graphics.SetProjectionMatrix(projectionArray);
         Graphics.SetViewMatrix(camera.ToArray());
         Graphics.HoverColor = Global.PlatformSettings.HoverColor;
         Graphics.HoverHilightColor = Global.PlatformSettings.HoverHighlightColor;
         Graphics.ObjectHilightColor = Global.PlatformSettings.ObjectHighlightColor;
         Graphics.SubObjectHilightColor = Global.PlatformSettings.SubObjHighlightColor;
         Graphics.SectionColor = Global.PlatformSettings.SectionColor;

         Graphics.SetEyePosition(Camera.EyePoint.x, Camera.EyePoint.y, Camera.EyePoint.z);
         IwVector3d lightPos = Camera.EyePoint;
         Graphics.SetLightPosition(lightPos.x, lightPos.y, lightPos.z);
         Graphics.SetUpVector(Camera.UpVector.x, Camera.UpVector.y, Camera.UpVector.z);
         Graphics.SetLookAt(Camera.LookAtPoint.x, Camera.LookAtPoint.y, Camera.LookAtPoint.z);
      }

      /// <summary>
      /// Switches the projection and repaints without calling ChangedCamera, so the switch does not
      /// create a camera undo entry.
      /// </summary>
      public void TogglePerspective()
      {
         Camera.IsPerspectiveProjection = !Camera.IsPerspectiveProjection;
         Global.RepaintAllViews();
      }

      public void SetGraphicsCache(GraphicsCache graphicCache)
      {
         m_graphicCache = graphicCache;
      }
      /// <summary>
      /// Requires SetGraphicsCache to have been called first.
      /// </summary>
      public void SetGraphicsCacheIndex(int index)
      {
         m_graphicCache.CurrentIndex = index;
      }

      /// <summary>
      /// Serializes only CameraDefinition into a new MemoryStream rewound to position 0. The
      /// camera's Parent is detached during serialization and restored in finally. On failure the
      /// exception is logged, IwAssert.Fails is called, and null is returned.
      /// </summary>
      public System.IO.MemoryStream SaveCameraToStream()
      {
         MemoryStream pStreamRead = new MemoryStream();
         GraphNode pParent = Camera.Parent;
         try
         {
            Camera.Parent = null;
            XmlSerializer serializer = new XmlSerializer(typeof(IwCamera));
            serializer.Serialize(pStreamRead, Camera.CameraDefinition);
         }
         catch (Exception e)
         {
            Console.WriteLine("Message = {0}, Stack = {1}", e.Message, e.StackTrace);
            if (pStreamRead != null)
               pStreamRead.Close();
            pStreamRead = null;

            IwAssert.Fails();
         }
         finally
         {
            Camera.Parent = pParent;
            if (pStreamRead != null)
            {
               pStreamRead.Flush();
               pStreamRead.Position = 0; // Reset the beginning of the 'file' so it's ready for use.   
            }
         }
         return pStreamRead;

      }

      /// <summary>
      /// Rewinds first so the same stream can be read more than once, then assigns the deserialized
      /// definition and renders. It does not call ChangedCamera, so callers manage lastCameraTime
      /// themselves.
      /// </summary>
      public void LoadCameraFromStream(MemoryStream streamRead)
      {
         streamRead.Position = 0;
         XmlSerializer serializer = new XmlSerializer(typeof(IwCamera));
         Camera.CameraDefinition = (IwCamera)serializer.Deserialize(streamRead);
         Render();
      }

      /// <summary>
      /// Writes to the fixed file PrimitiveLists.bin in the local user app-data folder; the name
      /// passed in is replaced before use. If the old file cannot be deleted, the method returns
      /// without writing. Serialization errors are logged and asserted.
      /// </summary>
      public static void SavePrimitiveLists(string saveFileName)
      {
         saveFileName = Path.Combine(GlobalCore.GetLocalUserAppDataPath(), "PrimitiveLists.bin");
         try
         {
            if (File.Exists(saveFileName))
               File.Delete(saveFileName);
         }
         catch
         {
            return;
         }

         Stream pStreamWrite = null;
         try
         {
            pStreamWrite = File.Create(saveFileName, 1024, FileOptions.SequentialScan);
            XmlSerializer serializer = new XmlSerializer(typeof(IwTArray<GraphicsCachePrimitiveList>));
            serializer.Serialize(pStreamWrite, PrimitiveLists);
         }
         catch (Exception e)
         {
            Console.WriteLine("Message = {0}, Stack = {1}", e.Message, e.StackTrace);

            if (pStreamWrite != null)
               pStreamWrite.Close();
            IwAssert.Fails();
         }
         finally
         {
            // Clean up.    
            if (pStreamWrite != null)
               pStreamWrite.Close();
         }
      }
      /// <summary>
      /// Returns quietly when the file is missing. Otherwise it empties the permanent lists, has
      /// DebugGraphics read its list, converts each debug primitive into a non-temporary
      /// world-space GraphicPrimitive, rescales the result around the origin and repaints. Any
      /// exception is swallowed, but the repaint still happens.
      /// </summary>
      public static void LoadPrimitiveLists(string loadFileName)
      {
         if (!System.IO.File.Exists(loadFileName))
            return;


         Stream pStreamRead = null;
         try
         {
            pStreamRead = File.OpenRead(loadFileName);
            if (PrimitiveLists != null)
            {
               // Clear the existing virtual list
               PrimitiveLists.DisposeContents<GraphicsCachePrimitiveList>();
               PrimitiveLists.ReSet();
            }
            else
               PrimitiveLists = new IwTArray<GraphicsCachePrimitiveList>();

            // ReSet above leaves the array empty, so the PrimitiveLists access in Add below first
            // inserts a fresh empty list. The loaded list therefore ends up at index 1 and becomes
            // LastElement for later permanent additions.
            GraphicsCachePrimitiveList newList = GraphicsCachePrimitiveList.CreateInFactory();
            DebugGraphics.ReadListFromFile();

            newList.vertices = new IwTArray<IwVector3d>(DebugGraphics.Instance.Vertices);
            IwTArray<DebugGraphicPrimitive> temp = DebugGraphics.Instance.Primitives;
            // Sized from the source count so the loop can assign by index. The colour is rebuilt
            // in the same alpha, red, green, blue order.
            newList.primitives = new IwTArray<GraphicPrimitive>(temp.Size, DebugGraphics.Instance.Primitives.Size);
            for (int i = 0; i < newList.primitives.Size; i++)
            {
               DebugGraphicPrimitive dgp = temp[i];
               GraphicPrimitive gp = new GraphicPrimitive();

               gp.primitiveType = (PrimitiveType)dgp.primitiveType;
               gp.startVertex = dgp.startVertex;
               gp.primitiveCount = dgp.primitiveCount;
               gp.color = new IwColor(dgp.color.A, dgp.color.R, dgp.color.G, dgp.color.B);
               gp.isTemporary = false;
               gp.isScreenSpace = false;
               newList.primitives[i] = gp;
            }

            PrimitiveLists.Add(newList);

            ScalePrimitiveListGeometryToOrigin();

         }
         catch
         {
            if (pStreamRead != null)
            {
               pStreamRead.Close();
               pStreamRead = null;
            }
         }
         finally
         {
            if (pStreamRead != null)
               pStreamRead.Close();
         }

         Global.RepaintAllViews();

      }
      /// <summary>
      /// Writes the camera definition as an XML settings file. Failures are logged and asserted
      /// rather than thrown.
      /// </summary>
      public void SaveCamera(string saveFileName)
      {

         try
         {
            XmlSettingsFile.Write(saveFileName, Camera.CameraDefinition, false);
         }
         catch (Exception e)
         {
            Console.WriteLine("Message = {0}, Stack = {1}", e.Message, e.StackTrace);
            IwAssert.Fails();
         }
      }
      /// <summary>
      /// Read failures are swallowed. Render in finally runs whether or not loading succeeded.
      /// ChangedCamera then records the loaded view if 2 s have passed since the last change.
      /// </summary>
      public void LoadCamera(string loadFileName)
      {


         Stream pStreamRead = null;
         try
         {
            pStreamRead = File.OpenRead(loadFileName);
            XmlSerializer serializer = new XmlSerializer(typeof(IwCamera));
            Camera.CameraDefinition = (IwCamera)serializer.Deserialize(pStreamRead);
         }
         catch
         {
            if (pStreamRead != null)
            {
               pStreamRead.Close();
               pStreamRead = null;
            }
         }
         finally
         {
            if (pStreamRead != null)
               pStreamRead.Close();
            Render();
         }
         ChangedCamera();

      }

      /// <summary>
      /// Two passes over the same vertices: the first bounds all world-space primitive vertices,
      /// the second scales them so the box diagonal becomes 100 and moves the scaled centre to the
      /// origin. For a box from (0,0,0) to (30,40,0), the diagonal is 50 and the factor 2. The
      /// scaled centre is (30,40,0), so (0,0,0) maps to (-30,-40,0) and (30,40,0) maps to
      /// (30,40,0).
      /// </summary>
      public static void ScalePrimitiveListGeometryToOrigin()
      {
         IwExtent3d boundingBox = new IwExtent3d();
         boundingBox.Init();
         bool atLeastOnePointFound = false;
         for (int i = 0; i < PrimitiveLists.Size; i++)
         {
            foreach (GraphicPrimitive gp in PrimitiveLists[i].primitives)
            {
               if (!gp.isScreenSpace)
               {
                  int pointsUsed = 0;
                  // Vertex counts per primitive: a LineStrip with n segments uses n + 1 vertices,
                  // a LineList uses primitiveCount, and a TriangleFan with n triangles uses n + 2.
                  // Other types, including PointList, reach IwAssert.Fails and add no vertices if
                  // that call returns.
                  if (gp.primitiveType == PrimitiveType.LineStrip)
                  {
                     pointsUsed = gp.primitiveCount + 1;

                  }
                  else if (gp.primitiveType == PrimitiveType.LineList)
                  {
                     pointsUsed = gp.primitiveCount;

                  }
                  else if (gp.primitiveType == PrimitiveType.TriangleFan)
                  {
                     pointsUsed = gp.primitiveCount + 2;
                  }
                  else
                  {
                     IwAssert.Fails();
                  }
                  for (int j = 0; j < pointsUsed; j++)
                  {
                     IwVector3d xpoint = PrimitiveLists[i].vertices[gp.startVertex + j];
                     boundingBox.AddPoint3d(xpoint);
                     atLeastOnePointFound = true;
                  }
               }
            }
         }

         // Nothing is scaled when no world-space vertex exists.
         if (!atLeastOnePointFound)
         {
            return;
         }
         double size = boundingBox.DiagonalVector.Length();
         double sizeFactor = 100.0 / size;

         IwVector3d scaler = new IwVector3d(sizeFactor, sizeFactor, sizeFactor);

         IwVector3d ptMiddle = boundingBox.Evaluate(0.5, 0.5, 0.5);
         ptMiddle = ptMiddle * sizeFactor;
         // A placement whose origin is the negated scaled centre, so TransformPoint shifts each
         // scaled point by that offset.
         IwAxis2Placement axMove = new IwAxis2Placement(-ptMiddle);

         for (int i = 0; i < PrimitiveLists.Size; i++)
         {
            foreach (GraphicPrimitive gp in PrimitiveLists[i].primitives)
            {
               if (!gp.isScreenSpace)
               {
                  int pointsUsed = 0;
                  if (gp.primitiveType == PrimitiveType.LineStrip)
                  {
                     pointsUsed = gp.primitiveCount + 1;
                  }
                  else if (gp.primitiveType == PrimitiveType.LineList)
                  {
                     pointsUsed = gp.primitiveCount;
                  }
                  else if (gp.primitiveType == PrimitiveType.TriangleFan)
                  {
                     pointsUsed = gp.primitiveCount + 2;
                  }
                  else
                  {
                     IwAssert.Fails();
                  }
                  for (int j = 0; j < pointsUsed; j++)
                  {
                     IwVector3d xpoint = PrimitiveLists[i].vertices[gp.startVertex + j];

                     xpoint.x = xpoint.x * scaler.x;
                     xpoint.y = xpoint.y * scaler.y;
                     xpoint.z = xpoint.z * scaler.z;
                     PrimitiveLists[i].vertices[gp.startVertex + j] = axMove.TransformPoint(xpoint);
                  }
               }
            }
         }
      }

      /// <summary>
      /// Builds one bounding box and fits the camera to it. Full zooms include the build volume
      /// when it is shown, plus visible objects and their visible reference geometry. Selected-only
      /// zooms fit the selection with a 1.2 margin and return early. Overlay primitives are added
      /// after the objects. When nothing is found, the build volume is used, and the result is
      /// stored in ZoomBox, which Render uses for its far clip.
      /// </summary>
      public void Zoom(bool selectedOnly, bool onlyZoomOverlay = false)
      {
         IwExtent3d boundingBox = new IwExtent3d();
         boundingBox.Init();
         bool atLeastOnePointFound = false;

         // Every zoom turns off the custom centre of rotation.
         Camera.UseCenterOfRotation = false;
         if (!selectedOnly && !onlyZoomOverlay && ShowBuildVolume)
         {
            boundingBox.Union(Global.OpenContext.BuildVolume, ref boundingBox);
            atLeastOnePointFound = true;
         }

         if (!onlyZoomOverlay)
         {
            // With onlyZoomOverlay, as used by ZoomAll, this section is skipped and only
            // primitive-list geometry counts.
            foreach (AbsGeometricObject gnode in Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false))
            {
               if (gnode != null && gnode.IsNodeVisible)
               {
                  // Don't just zoom to selected objects if there aren't any selected objects
                  if (!selectedOnly || Global.OpenContext.ObjectExec.IsObjectSelected(gnode))
                  {
                     var boundingBox2 = gnode.WorldSpaceBoundingBox;
                     var delta = boundingBox2.DiagonalVector;
                     // Boxes with a diagonal above 1e19 are treated as unbounded and skipped, so
                     // they cannot stretch the view.
                     if (delta.Length() > 1.0E19)
                        continue;

                     boundingBox.Union(boundingBox2, ref boundingBox);
                     if (gnode.ReferenceGeometry != null)
                     {
                        if (gnode.ReferenceGeometry.IsNodeVisible)
                           boundingBox.Union(gnode.ReferenceGeometry.WorldSpaceBoundingBox, ref boundingBox);
                     }
                     // The flag is recomputed from the accumulated box after each object. A box
                     // that is still degenerate, with a diagonal under 1e-12, counts as nothing
                     // found.
                     delta = boundingBox.DiagonalVector;
                     if (delta.Length() < 1.0E-12)
                        atLeastOnePointFound = false;
                     else
                        atLeastOnePointFound = true;
                  }
               }
            }
            // At the sketch edit level, if no sketch line is visible, show the selected object instead
            if (selectedOnly && !atLeastOnePointFound && Global.CurrentEditingObject != null)
            {
               AbsGeometricObject geomObj = Global.CurrentEditingObject;
               if (geomObj != null && geomObj.AbsExecutive != null && geomObj.AbsExecutive.CurrentSelection != null && geomObj.AbsExecutive.GetSelectionCount() > 0)
               {
                  // Maps the selection's local box into world space through the node placement. If
                  // it is smaller than a thousandth of the object's world diagonal, it is expanded
                  // by that amount; for an object with a diagonal of 500, a single selected vertex
                  // is expanded by 0.5.
                  boundingBox = geomObj.AbsExecutive.CurrentSelection.GetSelectionLocalBoundingBox();
                  boundingBox = boundingBox.Transform(geomObj.NodePlacement, new IwVector3d(1, 1, 1));
                  IwExtent3d worldBBox = geomObj.WorldSpaceBoundingBox;
                  var diag = worldBBox.DiagonalVector;
                  double diagLength = diag.Length();
                  diag = boundingBox.DiagonalVector;
                  if (diag.Length() < diagLength / 1000)
                     boundingBox.ExpandAbsolute(diagLength / 1000);
                  atLeastOnePointFound = true;
               }
            }

            // A selected-only fit leaves ZoomBox unchanged and skips ChangedCamera.
            if (selectedOnly & atLeastOnePointFound)
            {
               Camera.CenterAndFillView(boundingBox, 1.2);
               Global.RepaintAllViews();
               return;
            }
         }


         // Overlay geometry counts toward the fit using the same per-type vertex counts as
         // ScalePrimitiveListGeometryToOrigin. Screen-space primitives are ignored because their
         // positions are not world coordinates.
         for (int i = 0; i < TempPrimitiveLists.Size; i++)
         {
            foreach (GraphicPrimitive gp in TempPrimitiveLists[i].primitives)
            {
               if (!gp.isScreenSpace)
               {
                  int pointsUsed = 0;
                  if (gp.primitiveType == PrimitiveType.LineStrip)
                  {
                     pointsUsed = gp.primitiveCount + 1;
                  }
                  else if (gp.primitiveType == PrimitiveType.LineList)
                  {
                     pointsUsed = gp.primitiveCount;
                  }
                  else if (gp.primitiveType == PrimitiveType.TriangleFan)
                  {
                     pointsUsed = gp.primitiveCount + 2;
                  }
                  else
                  {
                     IwAssert.Fails();
                  }
                  for (int j = 0; j < pointsUsed; j++)
                  {
                     var pt = TempPrimitiveLists[i].vertices[gp.startVertex + j];
                     boundingBox.AddPoint3d(pt);
                     atLeastOnePointFound = true;
                  }
               }
            }
         }

         for (int i = 0; i < PrimitiveLists.Size; i++)
         {
            foreach (GraphicPrimitive gp in PrimitiveLists[i].primitives)
            {
               if (!gp.isScreenSpace)
               {
                  int pointsUsed = 0;
                  if (gp.primitiveType == PrimitiveType.LineStrip)
                  {
                     pointsUsed = gp.primitiveCount + 1;
                  }
                  else if (gp.primitiveType == PrimitiveType.LineList)
                  {
                     pointsUsed = gp.primitiveCount;
                  }
                  else if (gp.primitiveType == PrimitiveType.TriangleFan)
                  {
                     pointsUsed = gp.primitiveCount + 2;
                  }
                  else
                  {
                     IwAssert.Fails();
                  }
                  for (int j = 0; j < pointsUsed; j++)
                  {
                     var point = PrimitiveLists[i].vertices[gp.startVertex + j];
                     boundingBox.AddPoint3d(point);
                     atLeastOnePointFound = true;
                  }
               }
            }
         }


         // A selected-only zoom that found nothing to fit except overlay geometry falls back to a
         // full zoom.
         if (atLeastOnePointFound & selectedOnly)
         {
            Zoom(false);
            return;
         }

         // An empty scene is fitted to the build volume, so the camera always gets a real box.
         if (!atLeastOnePointFound)
         {
            boundingBox.Union(Global.OpenContext.BuildVolume, ref boundingBox);
            atLeastOnePointFound = true;
         }

         Camera.CenterAndFillView(boundingBox, 1.0);

         // Stored after fitting, so the far clip computed in Render follows the last full zoom.
         ZoomBox = boundingBox;
         ChangedCamera();
         Global.RepaintAllViews();

      }

      /// <summary>
      /// Uses the placement computed for the current selection of the object being edited, relative
      /// to that object's placement. The change is recorded and views repaint even when nothing is
      /// selected and the camera stays where it is.
      /// </summary>
      public void ViewToSelected()
      {
         AbsGeometricObject ago = Global.CurrentEditingObject;
         if (ago != null && ago.AbsExecutive != null && ago.AbsExecutive.CurrentSelection != null && ago.AbsExecutive.GetSelectionCount() > 0)
         {
            int selectionCount;
            IwVector3d selectionCenter;
            IwAxis2Placement selectedObjectsPlacement = ago.AbsExecutive.CurrentSelection.GetSelectionTransform(ago.NodePlacement, out selectionCount, out selectionCenter);
            if (selectionCount > 0)
               Camera.CameraPlacement = selectedObjectsPlacement;
         }
         ChangedCamera();
         Global.RepaintAllViews();
      }


      /// <summary>
      /// Rotates by the given number of degrees about the unit Y axis. When modelSpaceRotation is
      /// true, the camera placement is applied to the rotation; when false, the rotation is applied
      /// to the camera placement. The order decides which frame the axis belongs to. RotateVertical
      /// and RotateAboutZ follow the same pattern with X and Z.
      /// </summary>
      public void RotateHorizontal(double rotationAngle, bool modelSpaceRotation)
      {
         IwAxis2Placement rot = new IwAxis2Placement(false);
         rot.RotateAboutAxisDegrees(rotationAngle, IwVector3d.UnitY);
         if (modelSpaceRotation)
            Camera.CameraPlacement = CameraPlacement.TransformAxis2Placement(rot);
         else
            Camera.CameraPlacement = rot.TransformAxis2Placement(CameraPlacement);

         ChangedCamera();
         Global.RepaintAllViews();
      }

      public void RotateVertical(double rotationAngle, bool modelSpaceRotation)
      {
         IwAxis2Placement rot = new IwAxis2Placement(false);
         rot.RotateAboutAxisDegrees(rotationAngle, IwVector3d.UnitX);
         if (modelSpaceRotation)
            Camera.CameraPlacement = CameraPlacement.TransformAxis2Placement(rot);
         else
            Camera.CameraPlacement = rot.TransformAxis2Placement(CameraPlacement);

         ChangedCamera();
         Global.RepaintAllViews();
      }

      public void RotateAboutZ(double rotationAngle, bool modelSpaceRotation)
      {
         IwAxis2Placement rot = new IwAxis2Placement(false);
         rot.RotateAboutAxisDegrees(rotationAngle, IwVector3d.UnitZ);
         if (modelSpaceRotation)
            Camera.CameraPlacement = CameraPlacement.TransformAxis2Placement(rot);
         else
            Camera.CameraPlacement = rot.TransformAxis2Placement(CameraPlacement);

         ChangedCamera();
         Global.RepaintAllViews();
      }

      /// <summary>
      /// Disposes every permanent list after the first, clears the first and shrinks the array to
      /// one element. This keeps LastElement valid and affects every viewport, because the lists
      /// are shared.
      /// </summary>
      public void ClearPermanentOverlay()
      {
         for (int i = 0; i < PrimitiveLists.Size; i++)
         {
            if (i > 0)
            {
               PrimitiveLists[i].Dispose();
               PrimitiveLists[i] = null;
            }
            else
            {
               PrimitiveLists[i].Clear();
            }
         }
         PrimitiveLists.SetSize(1);
      }
      /// <summary>
      /// Same procedure as ClearPermanentOverlay, applied to the temporary lists.
      /// </summary>
      public void ClearOverlay()
      {
         for (int i = 0; i < TempPrimitiveLists.Size; i++)
         {
            if (i > 0)
            {
               TempPrimitiveLists[i].Dispose();
               TempPrimitiveLists[i] = null;
            }
            else
            {
               TempPrimitiveLists[i].Clear();
            }
         }
         TempPrimitiveLists.SetSize(1);
      }
      /// <summary>
      /// Fits only overlay primitive-list geometry in the active viewport, or the build volume when
      /// there is none.
      /// </summary>
      public static void ZoomAll()
      {
         Global.ActiveViewport.Zoom(false, true);
      }

      /// <summary>
      /// Enabling stores the centre and radius on the open context. Disabling only clears the flag
      /// and leaves the stored values as they were.
      /// </summary>
      public static void CenterView(Boolean doCentering, IwVector3d newCenter, double newRadius)
      {
         if (doCentering)
         {
            Center = true;
            Global.OpenContext.ObjectCenter = newCenter;
            Global.OpenContext.ObjectRadius = newRadius;
         }
         else
            Center = false;

      }

      /// <summary>
      /// While true, every Add*ToPrimitiveList path maps a point p to (p + CenteringTransform) ×
      /// CenteringScale before storing it.
      /// </summary>
      public static bool CenteringActive = false;
      public static IwVector3d CenteringTransform;
      public static double CenteringScale;
      /// <summary>
      /// Stores the negated centre and a scale of 100 / radius. With centre (1000,0,0) and radius
      /// 50, the scale is 2, so (1010,0,0) becomes (10,0,0) and then (20,0,0). The view is then
      /// centred on the origin with radius 100 to match the mapped space.
      /// </summary>
      public static void HighPrecisionViewCentering(bool doCentering, IwVector3d newCenter, double newRadius)
      {
         CenteringActive = doCentering;
         CenteringTransform = -newCenter;
         CenteringScale = 100 / newRadius;
         CenterView(doCentering, new IwVector3d(0, 0, 0), 100);
      }


      //The voids match the delegate defined in AbsGeometricObject.cs
      public static void UpdateGraphicObjMeshes()
      {
         Global.RepaintAllViews();
      }
      public static void UpdateGraphics()
      {
         Global.RepaintAllViews();

      }

      /// <summary>
      /// Clears both overlay list sets through the active viewport, then repaints every view.
      /// </summary>
      public static void EraseAndUpdateGraphics()
      {
         Global.ActiveViewport.ClearPermanentOverlay();
         Global.ActiveViewport.ClearOverlay();
         UpdateGraphics();
      }

      public void AddPointTemporary(IwVector3d point, double pointSize, Color color)
      {
         AddPointToPrimitiveList(point, pointSize, color, true);
      }
      /// <summary>
      /// startVertex is read from the target list's vertex count before the vertex is added, so it
      /// indexes the vertex appended right after; with 7 stored vertices, it is 7. isTemporary
      /// follows bTemporary, but the target list also depends on DrawTemporaryOverride.
      /// </summary>
      public void AddPointToPrimitiveList(IwVector3d point, double pointSize, Color color, bool bTemporary)
      {
         if (CenteringActive)
         {
            point = point + CenteringTransform;
            point = point * CenteringScale;
         }

         GraphicPrimitive go = new GraphicPrimitive();

         go.color = color.ToIwColor();
         go.lineWidth = pointSize;
         go.primitiveCount = 1;
         go.primitiveType = PrimitiveType.PointList;
         go.isTemporary = bTemporary;
         go.isScreenSpace = false;

         if (bTemporary || DrawTemporaryOverride)
         {
            go.startVertex = TempPrimitiveLists.LastElement.vertices.Size;
            TempPrimitiveLists.LastElement.AddPrimitive(go);
            TempPrimitiveLists.LastElement.AddVertex(point);
         }
         else
         {
            go.startVertex = PrimitiveLists.LastElement.vertices.Size;
            PrimitiveLists.LastElement.AddPrimitive(go);
            PrimitiveLists.LastElement.AddVertex(point);
         }
      }

      /// <summary>
      /// Static shortcut that always routes into the temporary lists.
      /// </summary>
      public static void AddPointsTemporary(IwTArray<IwVector3d> points, double pointSize, Color color)
      {
         AddPointsToPrimitiveList(points, pointSize, color, true);
      }

      public static void AddPointsPersistent(IwTArray<IwVector3d> points, double pointSize, Color color)
      {
         AddPointsToPrimitiveList(points, pointSize, color, false);
      }
      /// <summary>
      /// With centering active, the mapped points are written back into the caller's array, so the
      /// caller sees mapped coordinates afterwards. The polyline and triangle-fan methods do the
      /// same.
      /// </summary>
      public static void AddPointsToPrimitiveList(IwTArray<IwVector3d> points, double pointSize, Color color, bool bTemporary)
      {
         if (CenteringActive)
         {
            for (int i = 0; i < points.Size; i++)
            {
               IwVector3d tempPoint = points[i] + CenteringTransform;
               points[i] = tempPoint * CenteringScale;
            }
         }

         if (bTemporary || DrawTemporaryOverride)
         {
            TempPrimitiveLists.LastElement.AddPoints(points, pointSize, color, bTemporary);
         }
         else
         {
            PrimitiveLists.LastElement.AddPoints(points, pointSize, color, bTemporary);

         }
      }

      /// <summary>
      /// Always forwards to the active viewport instance, whichever viewport the caller holds.
      /// </summary>
      public static void AddPolyLineTemporary(IwTArray<IwVector3d> sPolyLine, double lineWidth, Color color)
      {
         Global.ActiveViewport.AddPolyLineToPrimitiveList(sPolyLine, lineWidth, color, true);
      }

      public static void AddPolyLinePersistent(IwTArray<IwVector3d> sPolyLine, double lineWidth, Color color)
      {
         Global.ActiveViewport.AddPolyLineToPrimitiveList(sPolyLine, lineWidth, color, false);
      }

      /// <summary>
      /// Pairs points by index and takes its count from startPoints, so endPoints must have at
      /// least as many elements; DrawScreenSpaceLines enforces equal sizes. Each pair becomes one
      /// line through the temporary or persistent line path.
      /// </summary>
      public static void AddLineSegmentsToPrimitiveList(IwTArray<IwVector3d> startPoints, IwTArray<IwVector3d> endPoints, double lineWidth,
         IwColor color, bool bTemporary)
      {
         Color sysColor = Color.FromArgb(color.A, color.R, color.G, color.B);
         for (int i = 0; i < startPoints.Size; i++)
         {
            if (bTemporary)
               AddLineTemporary(startPoints[i], endPoints[i], lineWidth, sysColor);
            else
               AddLinePersistent(startPoints[i], endPoints[i], lineWidth, sysColor);
         }
      }
      //This function does not close the poly line, to close it set last point == to the first point in the array.
      public void AddPolyLineToPrimitiveList(IwTArray<IwVector3d> polyLine, double lineWidth, Color color, bool bTemporary)
      {
         // Empty input adds nothing. A single point returns through AddPointToPrimitiveList before
         // the centering loop below, because that method applies the mapping itself; the point is
         // mapped exactly once.
         if (polyLine.Size == 0)
         {
            return;
         }
         if (polyLine.Size == 1)
         {
            AddPointToPrimitiveList(polyLine[0], lineWidth, color, bTemporary);
            return;
         }

         if (CenteringActive)
         {
            for (int i = 0; i < polyLine.Size; i++)
            {
               IwVector3d tempPoint = polyLine[i] + CenteringTransform;
               polyLine[i] = tempPoint * CenteringScale;
            }
         }

         if (bTemporary || DrawTemporaryOverride)
         {
            TempPrimitiveLists.LastElement.AddPolyLine(polyLine, lineWidth, color, bTemporary);
         }
         else
         {
            PrimitiveLists.LastElement.AddPolyLine(polyLine, lineWidth, color, bTemporary);
         }

      }

      //This function only handles tesselations that treat the first point in the array as a common vertex for all triangles
      //to close the tesselation or draw a valid fan, the first vertex in the array must be repeated as the last vertex  polyFan[0] == polyFan[polyFan.size-1]
      public static void AddTriangleFanTemporary(IwTArray<IwVector3d> sPolyLine, Color color)
      {
         AddTriangleFanToPrimitiveList(sPolyLine, color, true);
      }

      public static void AddTriangleFanPersistent(IwTArray<IwVector3d> sPolyLine, Color color)
      {
         AddTriangleFanToPrimitiveList(sPolyLine, color, false);
      }
      //This function only handles tesselations that treat the first point in the array as a common vertex for all triangles
      //to close the tesselation or draw a valid fan, the first vertex in the array must be repeated as the last vertex  polyFan[0] == polyFan[polyFan.size-1]
      public static void AddTriangleFanToPrimitiveList(IwTArray<IwVector3d> polyFan, Color color, bool bTemporary)
      {
         // No size check is made; the fan layout rules in the comment above are left to the
         // caller.
         if (CenteringActive)
         {
            for (int i = 0; i < polyFan.Size; i++)
            {
               IwVector3d tempPoint = polyFan[i] + CenteringTransform;
               polyFan[i] = tempPoint * CenteringScale;
            }
         }

         if (bTemporary || DrawTemporaryOverride)
         {
            TempPrimitiveLists.LastElement.AddTriangleFan(polyFan, color, bTemporary);
         }
         else
         {
            PrimitiveLists.LastElement.AddTriangleFan(polyFan, color, bTemporary);
         }
      }

      /// <summary>
      /// Converts the IwColor channels to a System.Drawing colour and forwards to the temporary
      /// line path.
      /// </summary>
      public static void AddLineTemporary(IwVector3d start, IwVector3d end, double lineWidth, IwColor color)
      {
         var convColor = Color.FromArgb(color.A, color.R, color.G, color.B);
         AddLineToPrimitiveList(start, end, lineWidth, convColor, true);
      }

      public static void AddLineTemporary(IwVector3d start, IwVector3d end, double lineWidth, Color color)
      {
         AddLineToPrimitiveList(start, end, lineWidth, color, true);
      }

      public static void AddLinePersistent(IwVector3d start, IwVector3d end, double lineWidth, Color color)
      {
         AddLineToPrimitiveList(start, end, lineWidth, color, false);
      }

      /// <summary>
      /// The centering mapping is applied to the parameter copies, and then the line goes to the
      /// temporary or permanent list.
      /// </summary>
      public static void AddLineToPrimitiveList(IwVector3d start, IwVector3d end, double lineWidth, Color color, bool bTemporary)
      {
         if (CenteringActive)
         {
            start = start + CenteringTransform;
            start = start * CenteringScale;

            end = end + CenteringTransform;
            end = end * CenteringScale;
         }

         if (bTemporary || DrawTemporaryOverride)
         {

            TempPrimitiveLists.LastElement.AddLine(start, end, lineWidth, color, bTemporary);
         }
         else
         {
            PrimitiveLists.LastElement.AddLine(start, end, lineWidth, color, bTemporary);
         }
      }

      public void DrawBorder()
      {
      }

      /// <summary>
      /// Projects with the current world transform and the camera's view and projection. Callers
      /// such as WorldToScreen read x and y as pixels and z as depth.
      /// </summary>
      public IwVector3d ProjectWorldToScreen(IwVector3d pnt)
      {
         return pnt.Project(Height, Width, Global.GetCurrentWorldTransform64(), Camera.GetViewTransform64(), Camera.GetProjectionTransform64(), Camera.IsPerspectiveProjection);
      }

      /// <summary>
      /// Same projection as above, with the caller's world matrix instead of the current world
      /// transform.
      /// </summary>
      public IwVector3d ProjectWorldToScreen(IwVector3d pnt, IwMatrix worldMatrix)
      {
         return pnt.Project(Height, Width, worldMatrix, Camera.GetViewTransform64(), Camera.GetProjectionTransform64(), Camera.IsPerspectiveProjection);
      }
      /// <summary>
      /// Converts a world point to screen coordinates.
      /// </summary>
      /// <param name="pnt"></param>
      /// <param name="screenX"></param>
      /// <param name="screenY"></param>
      /// <param name="depth"></param>
      public void WorldToScreen(IwVector3d pnt, out int screenX, out int screenY, out double depth)
      {
         {
            // The pixel values are truncated toward zero by the int casts, so 12.7 becomes 12 and
            // -0.3 becomes 0.
            IwVector3d transformedPoint = pnt.Project(Height, Width, Global.GetCurrentWorldTransform64(), Camera.GetViewTransform64(), Camera.GetProjectionTransform64(), Camera.IsPerspectiveProjection);
            screenX = (int)transformedPoint.x;
            screenY = (int)transformedPoint.y;
            depth = transformedPoint.z;
         }
      }

      /// <summary>
      /// Projects all eight corners and bounds their integer pixel positions. The result is the
      /// screen rectangle covering the projected box.
      /// </summary>
      public IwExtent2d ComputeScreenSpaceBoxOfWorldBox(IwExtent3d worldSpaceBBox)
      {
         IwExtent2d screenSpaceBBox = new IwExtent2d();
         screenSpaceBBox.Init();
         IwVector3d[] worldSpacePoints = new IwVector3d[8];


         //must supply 8 points
         worldSpaceBBox.ComputeEightCorners(worldSpacePoints);

         int x, y;
         double z;
         IwVector2d pointOnScreen = new IwVector2d();


         for (int i = 0; i < 8; i++)
         {
            IwVector3d point = worldSpacePoints[i];
            WorldToScreen(point, out x, out y, out z);
            pointOnScreen.x = x;
            pointOnScreen.y = y;
            screenSpaceBBox.AddPoint2d(pointOnScreen);
         }
         return screenSpaceBBox;
      }


      /// <summary>
      /// Perspective mode returns a fixed 2 × ViewPlaneRadius / Width and ignores testPoint: radius
      /// 50 and width 1000 give 0.1. Orthographic mode casts rays through the centre pixel and its
      /// diagonal neighbour and measures, at the depth nearest testPoint, the distance between
      /// them. That is one pixel diagonal, so dividing by 1.414 (about √2) turns 0.1414 into a side
      /// of 0.1.
      /// </summary>
      public double GetOnePixelSizeInWorldSpace(IwVector3d testPoint)
      {
         if (Camera.IsPerspectiveProjection)
         {
            return (2.0 * Camera.ViewPlaneRadius) / Width;
         }
         else
         {
            int screenMidX = (int)(Width / 2.0);
            int screenMidY = (int)(Height / 2.0);

            IwVector3d rayPnt1, rayVec1;
            CreateWorldSpaceRay64(screenMidX + 1, screenMidY + 1, out rayPnt1, out rayVec1);

            IwVector3d rayPnt2, rayVec2;
            CreateWorldSpaceRay64(screenMidX, screenMidY, out rayPnt2, out rayVec2);

            double dummy;
            IwGeometryUtilities.LineClosestPoint(rayPnt2, rayVec2, testPoint, out dummy);
            IwVector3d linePoint = rayPnt2 + dummy * rayVec2;

            double distToRay;
            IwGeometryUtilities.LinePointDistance(rayPnt1, rayVec1, linePoint, out distToRay);

            distToRay = distToRay / 1.414;

            return distToRay;
         }
      }

      /// <summary>
      /// Same measurement, taken around the given pixel instead of the viewport centre.
      /// </summary>
      public double GetOnePixelSizeInWorldSpace(IwVector3d testPoint, int screenX, int screenY)
      {
         if (Camera.IsPerspectiveProjection)
         {
            return (2.0 * Camera.ViewPlaneRadius) / Width;
         }
         else
         {

            IwVector3d rayPnt1, rayVec1;
            CreateWorldSpaceRay64(screenX + 1, screenY + 1, out rayPnt1, out rayVec1);

            IwVector3d rayPnt2, rayVec2;
            CreateWorldSpaceRay64(screenX, screenY, out rayPnt2, out rayVec2);

            double dummy;
            IwGeometryUtilities.LineClosestPoint(rayPnt2, rayVec2, testPoint, out dummy);
            IwVector3d linePoint = rayPnt2 + dummy * rayVec2;

            double distToRay;
            IwGeometryUtilities.LinePointDistance(rayPnt1, rayVec1, linePoint, out distToRay);

            distToRay = distToRay / 1.414;

            return distToRay;
         }
      }
      #endregion

      #region REGION -- Text rendering

      /// <summary>
      /// Converts the colour and forwards with a default font size of 12 instead of the IwColor
      /// overload's 16.
      /// </summary>
      public static void DrawStringOnScreen(string text, int x, int y, System.Drawing.Color color, int textFontSize = 12, ViewportFontStyle style = ViewportFontStyle.Regular)
      {
         IwColor colorTranslated = IwColor.FromArgb(color.A, color.R, color.G, color.B);
         DrawStringOnScreen(text, x, y, colorTranslated, textFontSize, style);
      }

      /// <summary>
      /// Draws nothing unless command-mode help is enabled in the platform settings; text is drawn
      /// at size 16.
      /// </summary>
      public static void DrawHelpStringsOnScreen(string[] strings, int x, int y, IwColor color)
      {
         if (Global.PlatformSettings.DisplayCommandModeHelp)
         {
            DrawStringsOnScreen(strings, x, y, color, 16, ViewportFontStyle.Regular);
         }
      }
      /// <summary>
      /// Draws multi-line text with the default typeface immediately, using null transforms. The
      /// object is also kept in TemporaryText so it is disposed at the end of the frame. Unlike the
      /// single-string overload, the depth buffer stays enabled.
      /// </summary>
      public static void DrawStringsOnScreen(string[] textStrings, int x, int y, IwColor color, int fontSize = 16, ViewportFontStyle fontStyle = ViewportFontStyle.Regular)
      {
         string fontName = SKTypeface.Default.FamilyName;
         ScreenSpaceTextGCM text = new ScreenSpaceTextGCM(textStrings, color, new IwVector3d(x, y, 0), fontSize, fontName, fontStyle, false, GraphicsCacheObjType.TextString);
         TemporaryText.Add(text);
         text.Draw(null, null);                                    
      }

      /// <summary>
      /// Clears strings held by the graphics layer, which is separate from the TemporaryText
      /// objects.
      /// </summary>
      public static void ClearStringsOnScreen()
      {
         Graphics.ClearStrings();
      }

      /// <summary>
      /// Places two lines just right of and below the last mouse position. With no keyboard text,
      /// the offsets are (20,15) and (20,30) in TextColor; otherwise (25,15) and (25,40) in
      /// MouseTextColor. A null keyboard value prints as an empty suffix after "Kbd: ".
      /// </summary>
      public static void DrawCmdValueAndKeyboard(string cmd, string keyboard, IwVector2d lastMouseMove)
      {
         if (keyboard == null || keyboard == "")
         {
            DrawStringOnScreen(cmd, (int)lastMouseMove.x + 20, (int)lastMouseMove.y + 15, Global.PlatformSettings.TextColor, Global.PlatformSettings.MouseTextSize);
            DrawStringOnScreen("Kbd: " + keyboard, (int)lastMouseMove.x + 20, (int)lastMouseMove.y + 30, Global.PlatformSettings.TextColor, Global.PlatformSettings.MouseTextSize);
         }
         else
         {
            DrawStringOnScreen(cmd, (int)lastMouseMove.x + 25, (int)lastMouseMove.y + 15, Global.PlatformSettings.MouseTextColor, Global.PlatformSettings.MouseTextSize);
            DrawStringOnScreen("Kbd: " + keyboard, (int)lastMouseMove.x + 25, (int)lastMouseMove.y + 40, Global.PlatformSettings.MouseTextColor, Global.PlatformSettings.MouseTextSize);
         }
      }

      /// <summary>
      /// Forwards directly to the graphics layer, which places the text at a world position.
      /// </summary>
      public static void DrawStringInWorld(string str, IwVector3d worldPos, IwVector3d color, int fontSize)
      {
         Graphics.DrawWorldString(str, worldPos, color, fontSize);
      }

      /// <summary>
      /// Draws a string at the specified VIEWPORT space coordinates, with the left end at (x, y)
      /// </summary>
      /// <param name="text">The string to be drawn.</param>
      /// <param name="x">The number of pixels away from the left side the drawing starts.</param>
      /// <param name="y">The number of pixels downward from the top of the screen where the text will be drawn.</param>
      /// <param name="fontSize">The size of the font used for the text.</param>
      /// <param name="color">The color of the text</param>
      public static void DrawStringOnScreen(string text, int x, int y, IwColor color, int fontSize = 16, ViewportFontStyle fontStyle = ViewportFontStyle.Regular)
      {
         // Uses the default typeface family for every call.
         string fontName = SKTypeface.Default.FamilyName;
         ScreenSpaceTextGCM gcmText = new ScreenSpaceTextGCM(
            text,
            color,
            new IwVector3d(x, y, 0),
            fontSize,
            fontName,
            fontStyle,
            false,
            GraphicsCacheObjType.TextString);
         // Depth testing is off so the text stays on top of geometry. The identity matrix keeps
         // the given pixel position unchanged.
         gcmText.DisableZBuffer = true;
         TemporaryText.Add(gcmText);
         IwMatrix Identity = new IwMatrix(4, 4);
         Identity.MakeIdentity();
         gcmText.Draw(Identity, null);
      }

      #endregion
      /// <summary>
      /// The disableZBuffer parameter is not passed on. The point goes through AddPointTemporary,
      /// which applies CenteringActive. The line and polyline variants below follow the same
      /// pattern.
      /// </summary>
      public void DrawScreenSpacePoint(IwVector3d sphCenter, double pixelSize, IwColor color, bool disableZBuffer = false)
      {
         AddPointTemporary(sphCenter, pixelSize, color.ToSystemDrawing());
      }

      public void DrawScreenSpaceLine(IwVector3d startPnt, IwVector3d endPnt, double pixelSize, IwColor color, bool disableZBuffer = false)
      {
         AddLineTemporary(startPnt, endPnt, pixelSize, color.ToSystemDrawing());
      }

      public void DrawScreenSpacePolyline(IwTArray<IwVector3d> sPolyLine, double pixelSize, IwColor color, bool disableZBuffer = false)
      {
         AddPolyLineTemporary(sPolyLine, pixelSize, color.ToSystemDrawing());
      }

      /// <summary>
      /// polylineCounts splits the flat point array into consecutive runs, and each run is drawn as
      /// connected segments. Counts [3,2] over p0 to p4 give p0-p1, p1-p2 and p3-p4. A count of 0
      /// or 1 draws nothing but still advances the offset.
      /// </summary>
      public void DrawScreenSpacePolylines(IwTArray<int> polylineCounts, IwTArray<IwVector3d> polylinePoints, double pixelSize, IwColor color, bool disableZBuffer = false)
      {
         int offset = 0;
         for (int i = 0; i < polylineCounts.Size; i++)
         {
            int numPoints = polylineCounts[i];
            for (int j = 1; j < numPoints; j++)
            {
               AddLineTemporary(polylinePoints[offset + j - 1], polylinePoints[offset + j], pixelSize, color.ToSystemDrawing());
            }
            offset += numPoints;
         }
      }
      public void DrawScreenSpacePoints(IwTArray<IwVector3d> points, double pixelSize, IwColor color, bool disableZBuffer = false)
      {
         if (points.Size == 0)
            return;
         foreach (IwVector3d point in points)
         {
            AddPointTemporary(point, pixelSize, color.ToSystemDrawing());
         }
      }
      /// <summary>
      /// Mismatched arrays throw before anything is added; otherwise every pair becomes a temporary
      /// line.
      /// </summary>
      public void DrawScreenSpaceLines(IwTArray<IwVector3d> lineStarts, IwTArray<IwVector3d> lineEnds, double pixelSize, IwColor color, bool disableZBuffer = false)
      {
         if (lineStarts.Size != lineEnds.Size)
         {
            throw new ArgumentException("Each line needs both a start and an end point.");
         }
         AddLineSegmentsToPrimitiveList(lineStarts, lineEnds, pixelSize, color, true);
      }

      /// <summary>
      /// Draws a series of dots between the two input points, where each dot represents a single pixel.
      /// </summary>
      /// <param name="point1"></param>
      /// <param name="point2"></param>
      /// <param name="color"></param>
      public void DrawSnapDottedLines(IwSelectedPoint point1, IwSelectedPoint point2, int lengthOfDotsPix, int spaceBetweenDotsPix, int lengthOfEachLinePix, double thickness, IwColor color, double worldDistPerPix)
      {
         // Both dotted runs start at a picked point and extend outward, away from the other point,
         // by lengthOfEachLinePix pixels. Pixel lengths are converted with worldDistPerPix, so 20
         // pixels at 0.05 gives 1.0 world unit.
         IwVector3d delta = point2.ClosestPointOnObject - point1.ClosestPointOnObject;
         delta.Unitize();

         IwVector3d startPnt = point1.ClosestPointOnObject - (lengthOfEachLinePix) * worldDistPerPix * delta;
         IwVector3d endPnt = point2.ClosestPointOnObject + (lengthOfEachLinePix) * worldDistPerPix * delta;

         double dotLength = lengthOfDotsPix * worldDistPerPix;
         double dotGap = spaceBetweenDotsPix * worldDistPerPix;

         DrawDottedLine(point1.ClosestPointOnObject, startPnt, dotLength, dotGap, thickness, color);
         DrawDottedLine(point2.ClosestPointOnObject, endPnt, dotLength, dotGap, thickness, color);
      }

      /// <summary>
      /// Draws a screenspace dotted line between the two points
      /// </summary>
      /// <param name="startPnt"></param>
      /// <param name="endPnt"></param>
      /// <param name="dotLength">The length of each dot. If you want dots to be one pixel wide, pixelSize * worldDistancePerPixel is typically "one pixel" in worldSpace</param>
      /// <param name="dotGap">The distance between each dot. If you want the gap to be one pixel wide, pixelSize * worldDistancePerPixel is typically "one pixel" in worldSpace</param>
      public void DrawDottedLine(IwVector3d startPnt, IwVector3d endPnt, double dotLength, double dotGap, double lineThickness, IwColor color)
      {
         // Lengths under 1e-12 draw nothing, so the direction can be unitized safely.
         var delta = endPnt - startPnt;
         var dist = delta.Length();
         if (dist <= 1.0E-12)
         {
            return;
         }

         delta.Unitize();
         // Counts the whole dash-plus-gap periods that fit, then stretches dash and gap by the
         // same factor so those periods exactly fill the distance. With length 10.5, dot 1 and gap
         // 1, there are 5 periods and the factor is 1.05. Each period starts with a gap of 1.05
         // followed by a 1.05 drawn piece, and the last piece ends at 10.5.
         double dash = dotLength + dotGap;

         double division = dist / dash;
         int divisionInt = (int)division;
         double divisionDouble = division / divisionInt;

         dotGap *= divisionDouble;
         dash *= divisionDouble;
         var lineStarts = new IwTArray<IwVector3d>(divisionInt);
         var lineEnds = new IwTArray<IwVector3d>(divisionInt);

         for (int i = 0; i < divisionInt; i++)
         {
            lineStarts.Add(startPnt + (i * dash + dotGap) * delta);
            lineEnds.Add(startPnt + (i + 1) * dash * delta);
         }

         DrawScreenSpaceLines(lineStarts, lineEnds, lineThickness, color, false);
      }

      /// <summary>
      /// Treats the array as independent start-end pairs. A trailing odd point is dropped, so 5
      /// points draw pairs (0,1) and (2,3).
      /// </summary>
      public void DrawDottedLine(IwTArray<IwVector3d> pointArray, double dotLength, double dotGap, double lineThickness, IwColor color)
      {
         int nPnts = pointArray.Size;
         if (nPnts % 2 != 0)
            nPnts--;
         for (int i = 0; i < nPnts; i += 2)
         {
            DrawDottedLine(pointArray[i], pointArray[i + 1], dotLength, dotGap, lineThickness, color);
         }
      }

      /// <summary>
      /// Always draws the line itself. With symmetry enabled for all bodies, it adds mirrored
      /// copies through the symmetry plane, one for each Scale sign pattern. Z symmetry draws 2
      /// lines in total, ZX symmetry draws 4, and ZXY symmetry draws 8.
      /// </summary>
      public void DrawSymmetryLine(SymmetryDescription symDesc, IwVector3d pntStart, IwVector3d pntEnd, float lineWidth, IwColor colorStruct)
      {
         this.DrawScreenSpaceLine(pntStart, pntEnd, lineWidth, colorStruct, true);

         if (symDesc.SymmetryForAllBodies && symDesc.UsingSymmetry)
         {
            if (symDesc.SymmetryType == IwSymmetryType.ZSymmetry ||
               symDesc.SymmetryType == IwSymmetryType.ZXSymmetry ||
               symDesc.SymmetryType == IwSymmetryType.ZXYSymmetry)
            {
               IwAxis2Placement tempAxis = symDesc.SymmetryPlane;
               tempAxis.Scale = new IwVector3d(1, 1, -1);
               IwVector3d pointAfterMirror = tempAxis.MirrorPoint(pntStart);
               IwVector3d pointAfterMirror2 = tempAxis.MirrorPoint(pntEnd);
               this.DrawScreenSpaceLine(pointAfterMirror, pointAfterMirror2, lineWidth, colorStruct, true);
            }

            if (symDesc.SymmetryType == IwSymmetryType.ZXSymmetry || symDesc.SymmetryType == IwSymmetryType.ZXYSymmetry)
            {
               IwAxis2Placement tempAxis = symDesc.SymmetryPlane;
               tempAxis.Scale = new IwVector3d(-1, 1, 1);
               IwVector3d pointAfterMirror = tempAxis.MirrorPoint(pntStart);
               IwVector3d pointAfterMirror2 = tempAxis.MirrorPoint(pntEnd);
               this.DrawScreenSpaceLine(pointAfterMirror, pointAfterMirror2, lineWidth, colorStruct, true);

               tempAxis.Scale = new IwVector3d(-1, -1, 1);
               pointAfterMirror = tempAxis.MirrorPoint(pntStart);
               pointAfterMirror2 = tempAxis.MirrorPoint(pntEnd);
               this.DrawScreenSpaceLine(pointAfterMirror, pointAfterMirror2, lineWidth, colorStruct, true);
            }

            if (symDesc.SymmetryType == IwSymmetryType.ZXYSymmetry)
            {
               IwAxis2Placement tempAxis = symDesc.SymmetryPlane;
               tempAxis.Scale = new IwVector3d(1, 1, -1);
               IwVector3d pointAfterMirror = tempAxis.MirrorPoint(pntStart);
               IwVector3d pointAfterMirror2 = tempAxis.MirrorPoint(pntEnd);
               this.DrawScreenSpaceLine(pointAfterMirror, pointAfterMirror2, lineWidth, colorStruct, true);

               tempAxis.Scale = new IwVector3d(1, -1, -1);
               pointAfterMirror = tempAxis.MirrorPoint(pntStart);
               pointAfterMirror2 = tempAxis.MirrorPoint(pntEnd);
               this.DrawScreenSpaceLine(pointAfterMirror, pointAfterMirror2, lineWidth, colorStruct, true);

               tempAxis.Scale = new IwVector3d(-1, 1, -1);
               pointAfterMirror = tempAxis.MirrorPoint(pntStart);
               pointAfterMirror2 = tempAxis.MirrorPoint(pntEnd);
               this.DrawScreenSpaceLine(pointAfterMirror, pointAfterMirror2, lineWidth, colorStruct, true);

               tempAxis.Scale = new IwVector3d(-1, -1, -1);
               pointAfterMirror = tempAxis.MirrorPoint(pntStart);
               pointAfterMirror2 = tempAxis.MirrorPoint(pntEnd);
               this.DrawScreenSpaceLine(pointAfterMirror, pointAfterMirror2, lineWidth, colorStruct, true);
            }
         }
      }

      /// <summary>
      /// Point version of DrawSymmetryLine: the same symmetry tests and Scale sign patterns, each
      /// copy added as a temporary point.
      /// </summary>
      public void DrawSymmetryPoint(SymmetryDescription symDesc, IwVector3d pnt, double lineWidth, Color color)
      {
         this.AddPointToPrimitiveList(pnt, lineWidth, color, true);

         if (symDesc.SymmetryForAllBodies && symDesc.UsingSymmetry)
         {
            if (symDesc.SymmetryType == IwSymmetryType.ZSymmetry ||
               symDesc.SymmetryType == IwSymmetryType.ZXSymmetry ||
               symDesc.SymmetryType == IwSymmetryType.ZXYSymmetry)
            {
               IwAxis2Placement tempAxis = symDesc.SymmetryPlane;
               tempAxis.Scale = new IwVector3d(1, 1, -1);
               IwVector3d pointAfterMirror = tempAxis.MirrorPoint(pnt);
               AddPointToPrimitiveList(pointAfterMirror, lineWidth, color, true);
            }

            if (symDesc.SymmetryType == IwSymmetryType.ZXSymmetry || symDesc.SymmetryType == IwSymmetryType.ZXYSymmetry)
            {
               IwAxis2Placement tempAxis = symDesc.SymmetryPlane;
               tempAxis.Scale = new IwVector3d(-1, 1, 1);
               IwVector3d pointAfterMirror = tempAxis.MirrorPoint(pnt);
               AddPointToPrimitiveList(pointAfterMirror, lineWidth, color, true);

               tempAxis.Scale = new IwVector3d(-1, -1, 1);
               pointAfterMirror = tempAxis.MirrorPoint(pnt);
               AddPointToPrimitiveList(pointAfterMirror, lineWidth, color, true);
            }

            if (symDesc.SymmetryType == IwSymmetryType.ZXYSymmetry)
            {
               IwAxis2Placement tempAxis = symDesc.SymmetryPlane;
               tempAxis.Scale = new IwVector3d(1, 1, -1);
               IwVector3d pointAfterMirror = tempAxis.MirrorPoint(pnt);
               AddPointToPrimitiveList(pointAfterMirror, lineWidth, color, true);

               tempAxis.Scale = new IwVector3d(1, -1, -1);
               pointAfterMirror = tempAxis.MirrorPoint(pnt);
               AddPointToPrimitiveList(pointAfterMirror, lineWidth, color, true);

               tempAxis.Scale = new IwVector3d(-1, 1, -1);
               pointAfterMirror = tempAxis.MirrorPoint(pnt);
               AddPointToPrimitiveList(pointAfterMirror, lineWidth, color, true);

               tempAxis.Scale = new IwVector3d(-1, -1, -1);
               pointAfterMirror = tempAxis.MirrorPoint(pnt);
               AddPointToPrimitiveList(pointAfterMirror, lineWidth, color, true);
            }
         }
      }
      #region REGION -- on screen drawing grid, axis, selection boxes, and helper objects
      /// <summary>
      /// Resets the world transform so the primitives are drawn in world coordinates. The temporary
      /// lists are drawn before the permanent ones.
      /// </summary>
      public void DrawOverlay()
      {
         Global.ReSetCurrentWorldTransform();
         GlobalCore.UICallback.ReadPrimitiveListIfDebugWindow();

         int count = TempPrimitiveLists.Size;
         for (int i = 0; i < count; i++)
         {
            TempPrimitiveLists[i].Draw(null);
         }

         count = PrimitiveLists.Size;
         for (int i = 0; i < count; i++)
         {
            PrimitiveLists[i].Draw(null);
         }

      }
      #endregion

      /// <summary>
      /// Invisible meshes are skipped. The node is passed to the mesh's own Draw with the given
      /// world transform.
      /// </summary>
      public void DrawMesh(AbsGeometricObject graphicNode, AbsGraphicsCacheMesh mesh, IwMatrix worldTransform, bool disableZBuffer = false, bool backFaceCulling = false)
      {
         if (!mesh.Visible)
            return;
         mesh.Draw(worldTransform, graphicNode);
      }


      public void DrawMesh(AbsGraphicsCacheMesh mesh, IwMatrix worldTransform, bool disableZBuffer = false, bool backFaceCulling = false)
      {
         DrawMesh(null, mesh, worldTransform, disableZBuffer, backFaceCulling);
      }

      #region REGION -- Rendering
      public void Render()
      {
         Render(false, null);
      }
      /// <summary>
      /// When the graphics backend is absent, the frame still evaluates commands and builds caches,
      /// as the comment below says. A lost Vulkan device ends the frame early, either at the first
      /// check or in the catch filter.
      /// </summary>
      public virtual void Render(bool bSaveBackBufferToFile, string fileName = null)
      {
         // Rendering is skipped entirely when the Vulkan device is lost. Without a backend (no
         // viewport surface) the frame still runs: commands evaluate and display caches are built,
         // and the draw calls do nothing.
         if (Graphics.Vulkan?.IsDeviceLost == true)
            return;

         try
         {
            GlobalCore.UICallback.ReadBrepIfDebugWindow();
            GlobalCore.UICallback.ReadPolyBrepIfDebugWindow();
            GlobalCore.UICallback.ReadMeshIfDebugWindow();
            // Registered again every frame so that callbacks lost when the viewport was reloaded
            // are wired before drawing.
            RegisterEventHandlers();

            DrawTemporaryOverride = false;
            // The matrices and light have to be set before anything is drawn.
            SetupMatrices();

            BlenderRenderSettings renderSettings =
               Global.OpenContext?.RenderSettings.Value;
            // Orients the background image from the camera's right, up and forward axes, converted
            // to the Z-up render coordinate system. Forward is the negated camera Z axis.
            if (ViewportBackgroundPolicy.UseHdri(
               renderSettings,
               Global.OpenContext?.GraphicObjContainer))
            {
               ViewportHdriBackground.Enabled = true;
               System.Numerics.Vector3 EnvironmentAxis(IwVector3d value)
               {
                  IwVector3d z = RenderCoordinateSystem.ToZUp(value);
                  return new System.Numerics.Vector3(
                     (float)z.x,
                     (float)z.y,
                     (float)z.z);
               }
               ViewportHdriBackground.Right =
                  EnvironmentAxis(Camera.RightVector);
               ViewportHdriBackground.Up =
                  EnvironmentAxis(Camera.UpVector);
               ViewportHdriBackground.Forward =
                  EnvironmentAxis(-Camera.CameraPlacement.ZAxis);
               ViewportHdriGroundSettings ground =
                  renderSettings.ViewportHdriGround;
               // A ground projection that is enabled but has no anchor may reset to the scene.
               // When ResetToScene reports a change, the settings are assigned back through Value
               // so the change is kept.
               if (ground.Enabled &&
                  ground.Anchor == null &&
                  ground.ResetToScene())
                  Global.OpenContext.RenderSettings.Value =
                     renderSettings;
               HdriGroundProjection projection = ground.Enabled ?
                  ground.Placement :
                  null;
               ViewportHdriBackground.GroundProjectionEnabled =
                  projection != null;
               ViewportHdriBackground.GroundProjection =
                  projection == null ?
                     System.Numerics.Vector4.Zero :
                     new System.Numerics.Vector4(
                        (float)projection.CenterX,
                        (float)projection.CenterY,
                        (float)projection.GroundZ,
                        (float)projection.CaptureHeight);
               ViewportHdriBackground.Eye =
                  EnvironmentAxis(Camera.EyePoint);
               ViewportHdriBackground.Perspective =
                  Camera.IsPerspectiveProjection;
               Camera.GetWidthAndHeight(out double halfW, out double halfH);
               ViewportHdriBackground.OrthographicHalfSize =
                  new System.Numerics.Vector2((float)halfW, (float)halfH);
               // With ground projection the zoom is fixed at 1.0. Otherwise it is 100 divided by
               // the zoom percent, so 200 gives 0.5.
               double backgroundZoom = projection != null ?
                  1.0 :
                  100.0 / renderSettings.HdriBackgroundZoomPercent;
               // Degrees × π / 360 gives half the horizontal field of view in radians; 90° gives
               // tan 45° = 1, times the zoom. The vertical tangent is divided by the aspect ratio,
               // so 1.5 gives 0.667. Orthographic views use 0.
               double hdriTangent = Camera.IsPerspectiveProjection ?
                  Math.Tan(
                     RenderCoordinateSystem.HorizontalFieldOfViewDegrees(
                        Camera) * Math.PI / 360.0) * backgroundZoom :
                  0.0;
               ViewportHdriBackground.TangentX =
                  (float)hdriTangent;
               ViewportHdriBackground.TangentY =
                  (float)(hdriTangent / Camera.CameraDefinition.AspectRatio);
               // A percentage becomes a multiplier: 100 gives 1.0.
               ViewportHdriBackground.Exposure =
                  (float)(renderSettings.ExposurePercent / 100.0);
               // Joins the view transform name and its look, for example "Agx-" followed by the
               // look name. Any other transform appends "None".
               ViewportHdriBackground.DisplayTransform =
                  renderSettings.ViewTransform.ToString() + "-" +
                  (renderSettings.ViewTransform ==
                     BlenderViewTransform.Agx ?
                        renderSettings.AgxLook.ToString() :
                        "None");
            }
            else
               ViewportHdriBackground.Enabled = false;
            GraphicObjContainer graphics =
               Global.OpenContext?.GraphicObjContainer;
            // While a section gizmo exists, its local placement takes the place of the container's
            // section transformation.
            if (graphics?.UsesShaderSectionCutaway == true)
            {
               IwAxis2Placement placement =
                  graphics.SectionTransformation;
               if (SectionObjectsCmdMode.SectionGizmo != null)
                  placement =
                     SectionObjectsCmdMode.SectionGizmo.LocalPlacement;
               Graphics.SetActiveSection(
                  graphics.SectionDescription,
                  placement);
            }
            else
               Graphics.ClearActiveSection();
            // The far clip is ten times the ZoomBox diagonal. The default ±1000 box has a diagonal
            // of about 3464, so the far clip is about 34641.
            double clipFar = 10.0 * ZoomBox.DiagonalVector.Length();
            object graphicsWindow = GlobalCore.UICallback.GetGraphicsWindow();
            // Runs before StartRender so the effects context and its interaction state are set up
            // for this frame.
            PrepareIdleEffectsContext(graphicsWindow);
            GlobalCore.UICallback.StartRender(
               graphicsWindow,
               clipFar);

            // Nodes are evaluated only for a viewport whose parent is a layout. Each node that is
            // not valid for AllGraphics is evaluated and validated, unless it is a top-level
            // command with any suppressed output.
            if (Parent is ViewportLayout && Global.OpenContext.GraphicObjContainer != null && Global.OpenContext.GraphicObjContainer.Children != null)
            {
               using (IwTArray<GraphNode> children = new IwTArray<GraphNode>())
               {
                  Global.OpenContext.GraphicObjContainer.GetArrayOfChildren(children);
                  foreach (GraphNode node in children)
                  {
                     AbstractTopLevelCommand command = node as AbstractTopLevelCommand;
                     bool nodeSuppressed = false;
                     if (command != null)
                     {
                        foreach (var node2 in command.Outputs)
                        {
                           if (node2.IsNodeSuppressed)
                              nodeSuppressed = true;
                        }
                     }
                     if (!nodeSuppressed && !node.IsValid(ValidationTypes.AllGraphics))
                     {
                        node.Evaluate();
                        node.Validate(ValidationTypes.AllGraphics);
                     }
                  }

               // Caches are rebuilt after evaluation, so drawing uses the updated geometry.
               Global.OpenContext.GraphicObjContainer.UpdateNodeGraphicsCache();
               // First draw pass: visible children that use depth testing and no transparency. A
               // part history container renders itself.
               for (int i = 0; i < children.Size; i++)
               {
                  if (children[i].IsNodeVisible)
                  {
                     AbsGeometricObject geoObj = children[i] as AbsGeometricObject;
                     if (geoObj == null && children[i] is PartHistoryContainer)
                        (children[i] as PartHistoryContainer).Render(this);
                     else if (geoObj != null && geoObj.ZBufferEnabled && !geoObj.UseTransparency)
                        geoObj.Render(this);
                  }
               }
               // Second pass: visible non-command geometric children without depth testing or with
               // transparency are drawn now. Image planes are held back and drawn after all others
               // in the third loop.
               IwTArray<AbsGeometricObject> noZBufferDrawNow = new IwTArray<AbsGeometricObject>();
               foreach (GraphNode gn in Global.OpenContext.GraphicObjContainer.Children)
               {
                  if (gn.IsNodeVisible && (!(gn is AbstractTopLevelCommand)))
                  {
                     AbsGeometricObject drawNow = gn as AbsGeometricObject;
                     if (drawNow != null)
                     {
                        bool proceed = true;
                        if (!drawNow.ZBufferEnabled)
                           proceed = false;
                        if (drawNow.UseTransparency)
                           proceed = false;
                        if (!proceed)
                        {
                           if (drawNow is VPGAImagePlaneObject)
                              noZBufferDrawNow.Add(drawNow);
                           else
                              drawNow.Render(this);
                        }
                     }
                  }
               }
               foreach (AbsGeometricObject drawNow in noZBufferDrawNow)
               {
                  if (drawNow != null)
                  {
                     // A transparent image plane with Transparency 0 is set to 1 before rendering.
                     if (drawNow.UseTransparency && drawNow.Transparency == 0d)
                        drawNow.Transparency = 1d;
                     drawNow.Render(this);
                  }
               }
               }
            }

            // Helpers, gizmos and the build volume are drawn only for a viewport with a parent.
            if (Parent != null)
            {
               if (ShowXYZAxes || ShowOrigin)
               {
                  // Gizmo size and thickness are saved here and restored in finally, so changes
                  // made while drawing the axes and origin do not outlast this block.
                  float tempGizmoSize = Global.PlatformSettings.GizmoSize;
                  float tempGizmoThickness = Global.PlatformSettings.GizmoThickness;
                  try
                  {
                     IwColor red = Color.Red.ToIwColor();
                     IwColor green = Color.Green.ToIwColor();
                     IwColor blue = Color.DarkBlue.ToIwColor();

                     Color yellow = Color.Yellow;

                     if (ShowXYZAxes)
                     {
                        DrawLowerLeftOrientationGizmo();
                     }
                     if (ShowOrigin)
                     {
                        // Axis stubs at the origin run from 3 to 10 units of twice the pixel size
                        // there. With a pixel size of 0.05, the unit is 0.1 and the X stub runs
                        // from 0.3 to 1.0. A yellow point of size 3 marks the origin itself.
                        double pixelSizeInWorldCoords = 2 * GetOnePixelSizeInWorldSpace(IwVector3d.Zero);
                        AddLineTemporary(new IwVector3d(3.0 * pixelSizeInWorldCoords, 0, 0), new IwVector3d(10.0 * pixelSizeInWorldCoords, 0, 0), 1, red);
                        AddLineTemporary(new IwVector3d(0, 3.0 * pixelSizeInWorldCoords, 0), new IwVector3d(0, 10.0 * pixelSizeInWorldCoords, 0), 1, green);
                        AddLineTemporary(new IwVector3d(0, 0, 3.0 * pixelSizeInWorldCoords), new IwVector3d(0, 0, 10.0 * pixelSizeInWorldCoords), 1, blue);
                        AddTemproaryPoint(new IwVector3d(0, 0, 0), 3.0, yellow, false);
                     }
                  }
                  finally
                  {
                     Global.PlatformSettings.GizmoSize = tempGizmoSize;
                     Global.PlatformSettings.GizmoThickness = tempGizmoThickness;
                  }
               }

               Global.OpenContext.GizmoObjContainer.Render(this);

               // The build volume uses a darker cyan in the light theme and cyan otherwise, and is
               // drawn with dimensions and bottom cross lines.
               if (ShowBuildVolume)
               {
                  if (Global.PlatformSettings.ApplicationColorTheme == UIColorThemeType.Light)
                     AddTemporaryExtent3d(Global.OpenContext.BuildVolume, Color.DarkCyan, Color.DarkCyan, true, SelectionBoxDisplayType.FullBoxWithBottom);
                  else
                     AddTemporaryExtent3d(Global.OpenContext.BuildVolume, Color.Cyan, Color.Cyan, true, SelectionBoxDisplayType.FullBoxWithBottom);
               }
            }

            // Command-mode views are drawn only for a viewport with a parent.
            if (Parent != null)
            {
               //Render the sketchUIView(s)
               Global.CommandModeController.Render(this);
            }


            #region REGION -- rendering the view on screen help and coordinate system justification
            // Help lines start 5 pixels from the left at Height / 1.5, so a 900-pixel viewport
            // starts them at y = 600. The text lists the right-mouse or middle-mouse bindings to
            // match the setting.
            if (Global.PlatformSettings.DisplayViewingHelp)
            {
               if (Global.PlatformSettings.RightMouseRotatesView)
               {
                  DrawStringsOnScreen(
                    new string[]{
                    "Orbit: Hold Right Mouse",
                    "Closest View: Shift + Right Mouse",
                    "Pan: Ctrl + Right Mouse",
                    "Zoom: Alt + Right Mouse",
                    "Zoom Box: Ctrl + Alt + Right Mouse",
                    "Zoom In/Out: Mouse Wheel",
                    "Undo View: Ctrl-X; Redo View: Ctrl-C",
                    "",
                    "Center Selected: Alt-X ; Zoom All: Alt-Z",
                    "View Selected:   Ctrl-V ; Iso View: Ctrl-I",
                    "Front, Back, Top: Ctrl-F, Ctrl-K, Ctrl-T",
                    "Bottom, Left, Right: Ctrl-B, Ctrl-L, Ctrl-R",
                    "Rotate X/Y: Arrows; Z: Ctrl Up/Down Arrows"
                    },
                    5, (int)(Height / 1.5), Global.PlatformSettings.TextColor);

               }
               else
               {
                  DrawStringsOnScreen(
                    new string[]{
                    "Orbit: Hold Middle Mouse",
                    "Closest Iso: Shift + Middle Mouse",
                    "Pan: Ctrl + Middle Mouse",
                    "Zoom: Alt + Middle Mouse",
                    "Zoom Box: Ctrl + Alt + Middle Mouse",
                    "Zoom In/Out: Mouse Wheel",
                    "Undo View: Ctrl-X; Redo View: Ctrl-C",
                    "",
                    "Center Selected: Alt-X ; Zoom All: Alt-Z",
                    "View Selected:   Ctrl-V ; Iso View: Ctrl-I",
                    "Front, Back, Top: Ctrl-F, Ctrl-K, Ctrl-T",
                    "Bottom, Left, Right: Ctrl-B, Ctrl-L, Ctrl-R",
                    "Rotate X/Y: Arrows; Z: Ctrl Up/Down Arrows"
                    },
                    5, (int)(Height / 1.5), Global.PlatformSettings.TextColor);
               }
            }

            #endregion

            // Camera manipulators
            if (Parent != null && !bSaveBackBufferToFile)
            {
               // Camera manipulators and the editor overlay event are skipped when the back buffer
               // is saved to a file, so captures leave them out.
               Global.ReSetCurrentWorldTransform();
               Global.OpenContext?.CameraContainer.Render(this);
               // Draw editor-owned on-screen markers and gizmos immediately
               // before the current frame's transient and final helper
               // geometry is composited.
               EditorOverlayRendering?.Invoke(this);
            }

            // Drawn after everything else, so temporary primitives queued earlier in this frame,
            // such as origin stubs, the build volume and overlay-event output, appear.
            DrawOverlay();
            GlobalCore.UICallback.EndRender(GlobalCore.UICallback.GetGraphicsWindow());
         }
         catch (Exception) when (Graphics.Vulkan?.IsDeviceLost == true)
         {
            // The catch filter handles only exceptions raised while the Vulkan device is lost; the
            // mesh factory's render is ended and the frame is dropped. Other exceptions propagate
            // after the finally block runs.
            MeshFactory.Instance.EndRender();
            return;
         }
         finally
         {
            // Temporary primitives and text last exactly one frame, even when an exception is
            // thrown, so callers must add them again every frame.
            ClearTemporaryGeometry();
            DrawTemporaryOverride = false;
         }
      }

      /// <summary>
      /// Cached across frames; ChangeSize, ClearAllGraphics and Dispose release it.
      /// </summary>
      [NonSerialized]
      private ScreenSpacePointGCM _lowerLeftOrientationGizmo;

      /// <summary>
      /// Builds a 20-pixel flat point mesh on first use, with depth testing off. On every frame it
      /// moves the mesh to the point nearest the origin on the ray through the pixel 60 in from the
      /// left and bottom edges. Entries 12 to 14 of the 4×4 transform are its translation in
      /// column-major layout.
      /// </summary>
      private void DrawLowerLeftOrientationGizmo()
      {
         if (_lowerLeftOrientationGizmo == null)
         {
            var gizmo = new ScreenSpacePointGCM(
               Color.Black.ToIwColor(),
               GraphicsCacheObjType.Gizmo);
            gizmo.Mesh.VBMesh.Vertices.Add(new IwVector3f(0, 0, 0));
            gizmo.Mesh.SetScreenSizeInPixels(20);
            gizmo.Mesh.LineWidth = 30f;
            gizmo.Mesh.Subsets[0].Effect =
               BuiltInVulkanEffects.FlatPoint;
            gizmo.Mesh.Subsets[0].StartIndex = 0;
            gizmo.Mesh.Subsets[0].EndIndex = 1;
            gizmo.Mesh.Indices.Add(0);
            gizmo.DisableZBuffer = true;
            gizmo.GenerateMesh(
               BuiltInVulkanEffects.FlatPoint);
            _lowerLeftOrientationGizmo = gizmo;
         }

         var gizmoPos = Compute3DPointInOriginPlane(60, (int)Height - 60);
         var mesh = _lowerLeftOrientationGizmo.Mesh;
         var transform = mesh.ObjectToWorldTransform;
         transform[12] = (float)gizmoPos.x;
         transform[13] = (float)gizmoPos.y;
         transform[14] = (float)gizmoPos.z;
         mesh.SetObjectToWorldTransformFrom(transform);
         _lowerLeftOrientationGizmo.Draw(null, null);
      }

      /// <summary>
      /// Axis label caches, disposed together with the gizmo by ClearAllGraphics and Dispose.
      /// </summary>
      [field: PersistedIgnore]
      private ScreenSpaceTextGCM XTextForAxes { get; set; }
      [field: PersistedIgnore]
      private ScreenSpaceTextGCM YTextForAxes { get; set; }
      [field: PersistedIgnore]
      private ScreenSpaceTextGCM ZTextForAxes { get; set; }

      public void RenderToSurface()
      {
      }

      /// <summary>
      /// Maps a world ray into the node's local space through the inverse of its placement. Points
      /// and vectors are transformed separately, so the direction ignores translation.
      /// </summary>
      public void CreateNodeSpaceRay(int screenX, int screenY, AbsGeometricObject gnode, out IwVector3d rayPoint, out IwVector3d rayVector)
      {
         IwAxis2Placement attach = gnode.NodePlacement.Invert();
         this.CreateWorldSpaceRay64(screenX, screenY, out rayPoint, out rayVector);
         rayPoint = attach.TransformPoint(rayPoint);
         rayVector = attach.TransformVector(rayVector);
      }
      /// <summary>
      /// Forwards to the double-precision overload through the int overload.
      /// </summary>
      public void CreateWorldSpaceRay64(int screenX, int screenY, out IwVector3d rayPoint, out IwVector3d rayVector)
      {
         CreateWorldSpaceRay(screenX, screenY, out rayPoint, out rayVector);
      }
      /// <summary>
      /// Unlike the other overload, maps into the space of the current world transform rather than
      /// the node placement.
      /// </summary>
      public void CreateNodeSpaceRay(AbsGeometricObject hitObject, int screenX, int screenY, out IwVector3d rayPoint, out IwVector3d rayVector)
      {
         CreateWorldSpaceRay(screenX, screenY, out rayPoint, out rayVector);
         rayPoint = PointInNodeSpace(rayPoint);
         rayVector = VectorInNodeSpace(rayVector);
      }

      /// <summary>
      /// Inverts a copy of the current world transform and applies it to the point.
      /// </summary>
      public IwVector3d PointInNodeSpace(IwVector3d worldSpacePoint)
      {
         //Convert to local node space
         IwMatrix matInv = new IwMatrix(Global.GetCurrentWorldTransform64());
         matInv.Invert();
         IwVector3d localPoint = matInv.TransformPoint(worldSpacePoint);

         return localPoint;
      }

      //Converts from viewport world space into our instance space
      public IwVector3d VectorInNodeSpace(IwVector3d worldSpaceVector)
      {
         // Maps the vector as if it were a point and subtracts the mapped origin, which cancels
         // translation. With a world translation of (5,0,0), the origin maps to (-5,0,0) and
         // (1,0,0) to (-4,0,0), leaving (1,0,0).
         IwVector3d zeroPoint = IwVector3d.Zero;
         IwVector3d zeroPointInLocalSpace = PointInNodeSpace(zeroPoint);
         return PointInNodeSpace(worldSpaceVector) - zeroPointInLocalSpace;
      }

      /// <summary>
      /// Returns the point on the pixel ray nearest the look-at point. It lies in the plane through
      /// the look-at point perpendicular to that ray.
      /// </summary>
      public IwVector3d Compute3DPointInLookAtPlane(double screenX, double screenY)
      {
         IwVector3d planePoint = this.Camera.LookAtPoint;

         IwVector3d rayPnt, rayVec;
         CreateWorldSpaceRay(screenX, screenY, out rayPnt, out rayVec);

         Debug.Assert(!rayVec.IsZeroVector());
         return IwGeometryUtilities.LineClosestPoint(rayPnt, rayVec, planePoint);
      }
      /// <summary>
      /// Same construction as above with the world origin in place of the look-at point.
      /// </summary>
      public IwVector3d Compute3DPointInOriginPlane(double screenX, double screenY)
      {
         IwVector3d planePoint = IwVector3d.Zero;
         IwVector3d rayPnt, rayVec;
         CreateWorldSpaceRay(screenX, screenY, out rayPnt, out rayVec);

         Debug.Assert(!rayVec.IsZeroVector());
         return IwGeometryUtilities.LineClosestPoint(rayPnt, rayVec, planePoint);
      }
      public void CreateWorldSpaceRay(double screenX, double screenY, out IwVector3d rayPoint, out IwVector3d rayVector)
      {
         // Orthographic: unprojects the pixel at depths 1 and -1, unitizes the direction from the
         // first point to the second, and starts the ray 1000 units behind the first point.
         if (!Camera.IsPerspectiveProjection)
         {
            IwVector3d near = new IwVector3d(screenX, screenY, 1);
            IwVector3d far = new IwVector3d(screenX, screenY, -1);
            IwMatrix viewTransform = Camera.GetViewTransform64();
            IwMatrix projectionTransform = Camera.GetProjectionTransform64();
            near = near.Unproject(viewTransform, projectionTransform, Width, Height);
            far = far.Unproject(viewTransform, projectionTransform, Width, Height);

            rayVector = far - near;
            rayVector.Unitize();
            rayPoint = near - 1000 * rayVector;
         }
         else
         {
            // Perspective: the ray runs from the eye through a point on the view plane at the
            // look-at point. Both branches use a half-width of ViewPlaneRadius and a half-height
            // of ViewPlaneRadius × Height / Width. With radius 10 at 800×600, pixel (800,0) gives
            // the look-at point plus 10 × right plus 7.5 × up.
            IwVector3d eye = Camera.EyePoint;
            IwVector3d look = Camera.LookAtPoint;
            IwVector3d up = Camera.UpVector;
            IwVector3d right = Camera.RightVector;
            double viewPlaneRadius = Camera.ViewPlaneRadius;

            double xNdc, yNdc;
            double viewPlaneWidthHalf, viewPlaneHeightHalf;
            if (Width < Height)
            {
               xNdc = 2 * (screenX - ((double)Width / 2)) / (double)Width;
               yNdc = 2 * (screenY - ((double)Height / 2)) / (double)Height;
               yNdc = -yNdc;
               viewPlaneWidthHalf = viewPlaneRadius;
               viewPlaneHeightHalf = viewPlaneRadius * Height / Width;

               rayPoint = eye;
               IwVector3d pntOnViewPlane = look + viewPlaneWidthHalf * xNdc * right + viewPlaneHeightHalf * yNdc * up;

               rayVector = pntOnViewPlane - rayPoint;
               rayVector.Unitize();
               return;
            }

            xNdc = 2 * (screenX - ((double)Width / 2)) / (double)Width;
            yNdc = 2 * (screenY - ((double)Height / 2)) / (double)Height;
            yNdc = -yNdc;
            viewPlaneWidthHalf = viewPlaneRadius * Height / Width;
            viewPlaneHeightHalf = viewPlaneRadius;

            rayPoint = eye;
            IwVector3d pntOnViewPlane2 = look + viewPlaneHeightHalf * xNdc * right + viewPlaneWidthHalf * yNdc * up;

            rayVector = pntOnViewPlane2 - rayPoint;
            rayVector.Unitize();
         }
      }

      /// <summary>
      /// Unprojects at depths 0 and 1 with the global matrices, falling back to the graphics
      /// layer's matrices when either is null, and folds in an optional extra model-view matrix.
      /// The direction is not unitized, and the start is moved back by one full ray length. On an
      /// exception, zero vectors are returned after a message.
      /// </summary>
      public void CreateWorldSpaceRayOpenGL(int screenX, int screenY, out IwVector3d rayPoint, out IwVector3d rayVector, IwMatrix modelViewMatrix = null)
      {

         rayPoint = new IwVector3d(0, 0, 0);
         rayVector = new IwVector3d(0, 0, 0);

         try
         {
            IwVector3d near = new IwVector3d(screenX, screenY, 0);
            IwVector3d far = new IwVector3d(screenX, screenY, 1);

            double[] Modelview = Global.ModelViewMatrix;
            double[] Projection = Global.ProjectionMatrix;
            if (Modelview == null || Projection == null)
            {
               Modelview = new double[16];
               Projection = new double[16];
               Graphics.GetModelViewMatrix(Modelview);
               Graphics.GetProjectionMatrix(Projection);
            }

            IwMatrix matTranspose = new IwMatrix(4, 4);
            if (modelViewMatrix != null)
            {
               IwMatrix modelViewMat = Modelview.GetIwMatrixFromArray();
               modelViewMat.Multiply(modelViewMatrix, matTranspose);
            }
            else
            {
               matTranspose = Modelview.GetIwMatrixFromArray();
            }

            IwMatrix projMatTranspose = Projection.GetIwMatrixFromArray();

            near = near.Unproject(matTranspose, projMatTranspose, Width, Height);
            far = far.Unproject(matTranspose, projMatTranspose, Width, Height);

            rayPoint = near;
            rayVector = far - near;
            rayPoint = rayPoint - rayVector;
         }
         catch (Exception e)
         {
            IwAssert.Message(e.Message);
         }
      }

      /// <summary>
      /// Widens the pixel coordinates to double and uses the same ray construction.
      /// </summary>
      public void CreateWorldSpaceRay(int screenX, int screenY, out IwVector3d rayPoint, out IwVector3d rayVector)
      {
         CreateWorldSpaceRay((double)screenX, screenY, out rayPoint, out rayVector);
      }

      public Matrix GetViewTransform()
      {
         return Camera.GetViewTransform();
      }


      /// <summary>
      /// Casts a ray through the centre pixel of the active viewport and keeps the edge whose
      /// mid-parameter point lies nearest that ray. Ties keep the earlier edge because of the
      /// strict comparison. An empty array leaves null.
      /// </summary>
      public static void FindPolyEdgeClosestToScreenCenter(IwTArray<IwPolyEdge> edgeArray, out IwPolyEdge closestEdge)
      {
         closestEdge = null;
         int screenMidY = (int)(Global.ActiveViewport.Height / 2);
         int screenMidX = (int)(Global.ActiveViewport.Width / 2);
         IwVector3d rayPoint;
         IwVector3d rayVector;
         Global.ActiveViewport.CreateWorldSpaceRay64(screenMidX, screenMidY, out rayPoint, out rayVector);

         if (edgeArray.Size == 0)
         {
            return;
         }
         // Starting value larger than any real distance, so the first edge is always taken.
         double minDist = 1.7976931348623158E+307;

         foreach (IwPolyEdge edgeFromArray in edgeArray)
         {
            var pointOnEdge = edgeFromArray.Evaluate(0.5);
            double distToRay;
            IwGeometryUtilities.LinePointDistance(rayPoint, rayVector, pointOnEdge, out distToRay);
            if (distToRay < minDist)
            {
               closestEdge = edgeFromArray;
               minDist = distToRay;
            }
         }
      }

      /// <summary>
      /// Intersects the pixel ray with the plane through the camera placement origin normal to its
      /// Z axis. A zero ray direction returns the ray start.
      /// </summary>
      public IwVector3d GetViewPlaneWorldPoint(int screenX, int screenY)
      {
         IwVector3d rayPoint;
         IwVector3d rayVector;
         CreateWorldSpaceRay64(screenX, screenY, out rayPoint, out rayVector);
         if (rayVector.IsZeroVector())
            return rayPoint;

         IwAxis2Placement DCS = Camera.CameraPlacement;

         double t;
         bool parallel;
         IwGeometryUtilities.LinePlaneIntersect(rayPoint, rayVector, DCS.Origin, DCS.ZAxis, out t, out parallel);

         return rayPoint + t * rayVector;
      }

      /// <summary>
      /// Casts a ray through the mouse pixel and, when an active construction plane exists,
      /// intersects the plane and evaluates the hit to a 3D point.
      /// </summary>
      public void DoPick(int mouseX, int mouseY)
      {
         IwVector3d rayPoint;
         IwVector3d rayVector;
         this.CreateWorldSpaceRay64(mouseX, mouseY, out rayPoint, out rayVector);

         VPGAConstructionPlane cplane = Global.OpenContext.ActiveConstructionPlane;
         if (cplane != null)
         {
            IwVector2d cplanePoint;
            bool found;
            cplane.IntersectRay(rayPoint, rayVector, out found, out cplanePoint);
            if (found)
            {
               IwVector3d planePoint;
               cplane.Evaluate(cplanePoint, out planePoint);
            }
         }

      }
      #endregion

      #region REGION -- PersistedIgnore threads and PrepareContext
      /// <summary>
      /// Registry of viewports that have prepared an effects context, pruned on each preparation.
      /// Weak references keep the registry from holding viewports alive.
      /// </summary>
      private static readonly List<WeakReference<Viewport>>
         s_effectsViews = new List<WeakReference<Viewport>>();
      private static readonly object s_effectsViewsLock = new object();

      /// <summary>
      /// Starts from a snapshot of the platform effects settings and walks up to the nearest
      /// PlatformContext, falling back to the open context. When the background image is used with
      /// an enabled ground placement, the ground height is fixed to its Z on a copy. The context's
      /// ambient-occlusion adjustment runs last, or the options pass through unchanged without a
      /// context.
      /// </summary>
      private ViewportEffectsOptions GetViewportEffectsOptions()
      {
         ViewportEffectsOptions options =
            Global.PlatformSettings.ViewportEffects.Snapshot();
         GraphNode node = this;
         while (node != null && !(node is PlatformContext))
            node = node.Parent;
         PlatformContext context = node as PlatformContext ?? Global.OpenContext;
         BlenderRenderSettings render = context?.RenderSettings.Value;
         if (ViewportBackgroundPolicy.UseHdri(
            render,
            context?.GraphicObjContainer) &&
            render.ViewportHdriGround.Enabled)
         {
            HdriGroundProjection projection =
               render.ViewportHdriGround.Placement;
            if (projection != null)
               options = options with { FixedGroundHeight = (float)projection.GroundZ };
         }
         return context?.ApplyViewportAmbientOcclusion(options) ??
            options;
      }

      /// <summary>
      /// Starts only when no thread is registered and the camera is dynamic. The background flag
      /// keeps the thread from holding the process open.
      /// </summary>
      public void StartSpinThread()
      {
         if ((viewportThread == null) && Camera.IsDynamic)
         {
            exitThread = false;
            viewportThread = new Thread(ViewportThreadMethod);
            viewportThread.IsBackground = true;
            viewportThread.Name = "Viewport Thread";
            viewportThread.Start();
         }
      }

      /// <summary>
      /// Blocks in Join until the loop sees the flag and finishes its last iteration and final
      /// render.
      /// </summary>
      public void StopSpinThread()
      {
         if ((viewportThread != null) && Camera.IsDynamic)
         {
            exitThread = true;
            viewportThread.Join();
            viewportThread = null;
         }
      }

      /// <summary>
      /// Each pass measures the time since the last pass, spins the camera by that many seconds and
      /// renders only when this viewport shares the active viewport's parent. After exit it renders
      /// once more and clears the thread field.
      /// </summary>
      public void ViewportThreadMethod()
      {
         exitThread = false;

         double deltaSeconds;

         HiPerfTimer timer = new HiPerfTimer();
         timer.Start();
         while (!exitThread)
         {
            timer.Stop();
            deltaSeconds = timer.Duration;
            timer.Start();

            Camera.Spin(deltaSeconds);
            if (Global.ActiveViewport.Parent == this.Parent)
            {
               Render();
            }
            Thread.Sleep(20); // Frame rate of 50 frames per second.
         }
         timer.Stop();
         Render();
         viewportThread = null;
      }

      /// <summary>
      /// Runs during every Render, and returns early off the UI thread. It rebinds host and window
      /// event handlers when they change, and prunes the registry of dead or disposed viewports.
      /// Any viewport outside the active layout is suspended. Finally it hands the graphics layer
      /// the options, the interaction state and the repaint callback, and starts the interaction
      /// watch when ray tracing is wanted and the device is usable.
      /// </summary>
      private void PrepareIdleEffectsContext(object graphicsWindow)
      {
         m_effectsDispatcher = Dispatcher.UIThread;
         if (!m_effectsDispatcher.CheckAccess())
            return;

         Control hostControl = graphicsWindow as Control;
         // DetachEffectsHostEvents also clears the owner window, so the comparison below
         // subscribes the new window.
         if (!ReferenceEquals(hostControl, m_effectsHostControl))
         {
            DetachEffectsHostEvents();
            m_effectsHostControl = hostControl;
            if (hostControl != null)
               hostControl.PropertyChanged += EffectsHostPropertyChanged;
         }

         Window owner = hostControl == null ?
            null :
            TopLevel.GetTopLevel(hostControl) as Window;
         if (!ReferenceEquals(owner, m_effectsOwnerWindow))
         {
            if (m_effectsOwnerWindow != null)
               m_effectsOwnerWindow.PropertyChanged -= EffectsHostPropertyChanged;
            m_effectsOwnerWindow = owner;
            if (owner != null)
               owner.PropertyChanged += EffectsHostPropertyChanged;
         }

         lock (s_effectsViewsLock)
         {
            bool found = false;
            for (int i = s_effectsViews.Count - 1; i >= 0; i--)
            {
               Viewport surface;
               if (!s_effectsViews[i].TryGetTarget(out surface) ||
                  surface.IsDisposed)
               {
                  s_effectsViews.RemoveAt(i);
                  continue;
               }

               found |= ReferenceEquals(surface, this);
               if (!ReferenceEquals(surface.Parent, Global.ActiveViewport?.Parent))
                  Graphics.SuspendViewportEffectsContext(surface);
            }

            if (!found)
               s_effectsViews.Add(
                  new WeakReference<Viewport>(this));
         }

         // A hidden host counts as an interaction and reports the cause "host-hidden", so the
         // interaction watch stays off.
         bool hostHidden = IsEffectsHostHidden();
         string interactionCause = hostHidden ?
            "host-hidden" :
            GetEffectsInteractionCause();
         bool interactionActive = interactionCause != null;
         ViewportEffectsOptions effectsOptions =
            GetViewportEffectsOptions();
         Graphics.SetViewportEffectsContext(
            this,
            effectsOptions,
            interactionActive,
            RequestIdleEffectsRepaint,
            interactionCause);
         UpdateEffectsInteractionWatch(
            !hostHidden &&
            interactionActive &&
            effectsOptions.WantsRayTracing &&
            Graphics.Vulkan != null &&
            !Graphics.Vulkan.IsDeviceLost);
      }

      /// <summary>
      /// True when the size is zero or negative, the viewport is disposed, its parent is not the
      /// active viewport's parent, the host control is invisible or the owning window is minimized.
      /// </summary>
      private bool IsEffectsHostHidden()
      {
         return Width <= 0d ||
            Height <= 0d ||
            IsDisposed ||
            !ReferenceEquals(
               Global.ActiveViewport?.Parent,
               Parent) ||
            m_effectsHostControl?.IsVisible == false ||
            (m_effectsOwnerWindow?.WindowState ==
               WindowState.Minimized);
      }

      private bool IsEffectsInteractionActive()
      {
         return GetEffectsInteractionCause() != null;
      }

      /// <summary>
      /// Checks run in a fixed order and the first match names the cause, so a viewport that is
      /// spinning while being dragged reports "viewport-spinning". A pressed pointer counts only
      /// when it is over the host control or captured.
      /// </summary>
      private string GetEffectsInteractionCause()
      {
         if (Graphics.ViewportAnimationMoving)
            return "animation-movement-or-idle-delay";
         if (Spinning)
            return "viewport-spinning";
         if (Camera.Spinning)
            return "camera-spinning";
         if (Camera.IsBeingDragged)
            return "camera-dragging";
         if (Global.DynamicModeActive)
            return "dynamic-mode";
         if (!AvaloniaInputState.PointerPressed)
            return null;
         if (m_effectsHostControl?.IsPointerOver == true)
            return "pointer-pressed-over-viewport";
         return AvaloniaInputState.PointerCaptured ?
            "pointer-pressed-captured" :
            null;
      }

      /// <summary>
      /// Runs only on the UI thread. Turning the watch off stops the timer. Turning it on creates
      /// the 100 ms timer once and starts it if idle.
      /// </summary>
      private void UpdateEffectsInteractionWatch(bool watch)
      {
         if (!Dispatcher.UIThread.CheckAccess())
            return;
         if (!watch)
         {
            m_effectsInteractionTimer?.Stop();
            return;
         }

         if (m_effectsInteractionTimer == null)
         {
            m_effectsInteractionTimer = new DispatcherTimer
            {
               Interval = TimeSpan.FromMilliseconds(100)
            };
            m_effectsInteractionTimer.Tick += EffectsInteractionTick;
         }
         if (!m_effectsInteractionTimer.IsEnabled)
            m_effectsInteractionTimer.Start();
      }

      /// <summary>
      /// Stops for good when the host is hidden, ray tracing is not wanted or the backend is
      /// missing or lost. While an interaction is still active it keeps ticking. Once the
      /// interaction ends, it stops and requests a single idle-effects repaint.
      /// </summary>
      private void EffectsInteractionTick(object sender, EventArgs args)
      {
         VulkanBackend backend = Graphics.Vulkan;
         if (IsEffectsHostHidden() ||
            !GetViewportEffectsOptions().WantsRayTracing ||
            backend == null ||
            backend.IsDeviceLost)
         {
            m_effectsInteractionTimer.Stop();
            return;
         }
         if (IsEffectsInteractionActive())
            return;
         m_effectsInteractionTimer.Stop();
         RequestIdleEffectsRepaint();
      }

      /// <summary>
      /// Stops and unhooks the timer and both property handlers, then clears the timer and window
      /// fields. The host control field is left set; Dispose clears it.
      /// </summary>
      private void DetachEffectsHostEvents()
      {
         if (m_effectsInteractionTimer != null)
         {
            m_effectsInteractionTimer.Stop();
            m_effectsInteractionTimer.Tick -= EffectsInteractionTick;
            m_effectsInteractionTimer = null;
         }
         if (m_effectsHostControl != null)
            m_effectsHostControl.PropertyChanged -=
               EffectsHostPropertyChanged;
         if (m_effectsOwnerWindow != null)
            m_effectsOwnerWindow.PropertyChanged -=
               EffectsHostPropertyChanged;
         m_effectsOwnerWindow = null;
      }

      /// <summary>
      /// Reacts only to visibility and window-state changes: a hidden host suspends effects and a
      /// visible one requests a repaint.
      /// </summary>
      private void EffectsHostPropertyChanged(object sender,
         AvaloniaPropertyChangedEventArgs args)
      {
         if (args.Property != Visual.IsVisibleProperty &&
            args.Property != Window.WindowStateProperty)
            return;
         if (IsEffectsHostHidden())
         {
            Graphics.SuspendViewportEffectsContext(this);
            return;
         }
         RequestIdleEffectsRepaint();
      }

      /// <summary>
      /// Interlocked.Exchange sets the flag and returns its previous value. A previous 1 means a
      /// post is already queued, so any burst of requests yields one background-priority post.
      /// </summary>
      private void RequestIdleEffectsRepaint()
      {
         if (IsDisposed ||
            Interlocked.Exchange(
               ref m_effectsRepaintPending,
               1) != 0)
            return;
         Dispatcher.UIThread.Post(
            RepaintIdleEffectsOnUiThread,
            DispatcherPriority.Background);
      }

      /// <summary>
      /// The flag is cleared before the repaint, so a request that arrives during it queues a new
      /// post. A hidden host is suspended instead of repainted.
      /// </summary>
      private void RepaintIdleEffectsOnUiThread()
      {
         Interlocked.Exchange(
            ref m_effectsRepaintPending,
            0);
         if (IsEffectsHostHidden())
         {
            Graphics.SuspendViewportEffectsContext(this);
            return;
         }
         Global.RepaintAllViews();
      }
      /// <summary>
      /// Stops a running spin and records that it should resume later.
      /// </summary>
      private void DXPanel_Resize(object sender, EventArgs e)
      {
         if (Spinning)
         {
            StopSpinThread();
            shouldResumeSpin = true;
         }
      }
			#endregion
		}
	}
