using System.Text;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.OpenGL;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGAGraphics;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGATopLevelObjects
{
    public abstract class VPGAAbstractPointCollectionCmdMode : AbstractCommandMode
    {
        public    string                                 zeroSelectedPointsPrompt = null;
        public    string                                 oneSelectedPointsPrompt = null;
        public    string                                 twoSelectedPointsPrompt = null;
        public    string                                 moreThanTwoSelectedPointsPrompt = null;

        protected IwTArray<IwSelectedPoint>              m_selectedPoints = new IwTArray<IwSelectedPoint>();
        protected IwTArray<IwSelectedPoint>              m_PreviousSelectedPoints = new IwTArray<IwSelectedPoint>();
        private   bool                                   mouseIsDown = false;

        private   bool                                   objectSelection = true;

        protected bool                                   s_InMoveMode = false;
        protected IwSelectedPoint                        s_TempMovePoint = null;
        protected TransformSelectedCmd                   s_TransformCommand = null;
        protected double                                 dOnePixelDistance = 0;

        public abstract void SendCommand();

        protected AbsScreenSpaceEdgeGCM                  gcmEdges { get; set; }
        protected AbsScreenSpacePointGCM                 gcmPoints { get; set; }
        public    bool                                   AxisSnapped { get; set; }
        public    bool                                   ParallelAndPerpendicular { get; set; }
        public    IwVector3d                             ParallelPerpLineStart { get; set; }
        public    IwVector3d                             ParallelPerpLineEnd { get; set; }
        public    bool                                   SkipDrawingSelectedPoints { get; set; }
        public    bool                                   DraggingMouse { get; set; }

        protected bool                                   RequirePickVertices { get; set; }
        protected bool                                   RequirePickEdges { get; set; }
        protected bool                                   RequirePickFaces { get; set; }
        public    IwTArray<IwSelectedPoint>              SelectedPoints
        {
            get
            {
                return m_selectedPoints;
            }
            set
            {
                m_selectedPoints = value;
            }
        }
        public    IwTArray<IwSelectedPoint>              PreviousSelectedPoints
        {
            get
            {
                return m_PreviousSelectedPoints;
            }
            set
            {
                m_PreviousSelectedPoints = value;
            }
        }
        public    bool                                   FirstPoint { get; set; }
        public bool MouseIsDown
        {
            get
            {
                return mouseIsDown;
            }
            set
            {
                mouseIsDown = value;
            }
        }
        public bool ObjectSelection
        {
            get
            {
                return objectSelection;
            }
            set
            {
                objectSelection = value;
            }
        }
        public VPGAAbstractPointCollectionCmdMode()
        {
            FirstPoint = true;
        }
        public override void BeginMode( AbstractSubObjectCommand workingCommand )
        {
            m_selectedPoints.Clear();
            base.BeginMode(workingCommand);
        }

        public override void Accept()
        {
            CmdModeManager.PopCommandMode( false );
            Global.RepaintAllViews();
        }
        ////////////////////////////////////////////////////////////////
        //
        // Some command modes (e.g. transform) need to know the point
        // about which to rotate or scale an object.  If a command
        // mode is implemented via the Point Collector Base Class, then
        // the center point of interest is always the next-to-last selected point.
        //
        ////////////////////////////////////////////////////////////////
        public override bool HasRotationCenterPoint()
        {
            if (m_selectedPoints.Size > 1)
            {
                return true;
            }
            return false;
        }
        public override IwVector3d GetRotationCenterPoint()
        {
            if(m_selectedPoints.Size > 1)
            {
                return m_selectedPoints.NextToLastElement.point;
            }
            return IwVector3d.Zero;
        }
        public void ConvertSelectedPointsToControlPolygon()
        {
            if( SubDObject.DisplayMode == DisplayMode.SubDMesh )
            {
                return;
            }

            foreach (IwSelectedPoint selectedPoint in SelectedPoints)
            {
                IwPolyEdge          polyEdgeHit = null;
                IwPolyFace          polyFaceHit = null;
                IwPolyVertex        polyVertexHit = null;

                if( ( polyEdgeHit = selectedPoint.subObjectHit as IwPolyEdge ) != null )
                {
                    if( SubDObject.DisplayMode == DisplayMode.SubDCage )
                    {
                        return;
                    }
                    // get the two vertices that make up this edge
                    IwVector3d v1 = SubDObject.GetSubDVertexPoint( polyEdgeHit.StartVertex.UniqueId );
                    IwVector3d v2 = SubDObject.GetSubDVertexPoint( polyEdgeHit.EndVertex.UniqueId );

                    // what is the ratio of the picked point between the 2 new points...
                    double ratio = v1.DistanceBetween( selectedPoint.point ) / v1.DistanceBetween( v2 );

                    // clamp it between 0 and 1...should be unecessary
                    if (ratio < 0) ratio = 0.0;
                    if (ratio > 1.0) ratio = 1.0;
 
                    // Then evaluate the edge at this point...
                    IwVector3d subPoint = polyEdgeHit.Evaluate(ratio);

                    // assign this value into the selectedPoint, convert into world space
                    selectedPoint.point = SubDObject.PointInWorldSpace(subPoint);

                }

                if ((polyFaceHit = selectedPoint.subObjectHit as IwPolyFace) != null)
                {
                    // Get all the polyedges that make up this face in world space...
                    IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
                    polyFaceHit.GetPolyEdges(polyEdges);

                    IwTArray<IwVector3d> worldSpacePoints = new IwTArray<IwVector3d>();   // original control edges
                    IwTArray<IwVector3d> subPointsPoints  = new IwTArray<IwVector3d>();   // new sub points


                    // Get all the original subd vertices
                    foreach (IwPolyEdge current in polyEdges)
                    {
                        IwVector3d point = SubDObject.GetSubDVertexPoint( current.StartVertex.UniqueId );
                        worldSpacePoints.Add(point);
                        subPointsPoints.Add(current.StartPoint);
                    }
  
                    IwTArray<double> baryCentricCoords = new IwTArray<double>();

                    // Get the coords for this point insde this face
                    IwGeometryUtilities.ComputeBaryCentricWeights(selectedPoint.point, worldSpacePoints, baryCentricCoords);
                    IwVector3d newPoint = IwGeometryUtilities.ComputeBaryCentricCoordinate(subPointsPoints, baryCentricCoords);
                    selectedPoint.point = SubDObject.PointInWorldSpace(newPoint);

                }

                if ((polyVertexHit = selectedPoint.subObjectHit as IwPolyVertex) != null)
                {
                    selectedPoint.point = SubDObject.PointInWorldSpace(polyVertexHit.Point);
                }
            }
        }
        public void ClearAlternateSelections(object objectToKeep)
        {
            foreach (IwSelectedPoint selectedPoint in SelectedPoints)
            {
                object objHit = selectedPoint.objectHit;
                if( objHit != null && objHit != objectToKeep )
                {
                    selectedPoint.objectHit    = null;
                    selectedPoint.subObjectHit = null;
                }
            }
        }

        public override bool HasCommandFocusLocked()
        {
            return true;
        }

        public void ProcessMouseMoveInMoveMode(IwMouseData e)
        {
            // Find s_TempMovePoint using Selection class.
            IwSelectionType selectionMode = IwSelectionType.None;
            selectionMode = IwSelectionType.PointSelect;
            SelectionHit selectionHit;

            if (SubDObject.ReferenceGeometry != null)
            {
                selectionMode = IwSelectionType.SelectReferenceGeometry;
            }

            IwProjectionPlaneType projectionPlaneType = IwProjectionPlaneType.XYPlane;
            if (Global.ActiveView == null)
            {
                projectionPlaneType = IwProjectionPlaneType.XYPlane;
            }
            else
            {
                projectionPlaneType = IwProjectionPlaneType.WorkplanePlane;
            }

            IwTArray<IwPolyFace> noSnapFaceArray = null;
            IwTArray<IwPolyEdge> noSnapEdgeArray = null;
            IwTArray<IwPolyVertex> noSnapVertexArray = null;

            // We have to make sure that the last selected point is not picked...
            if (SelectedPoints.Size > 0)
            {
                SelectedPoints.LastElement.SetNoSnapArrays(ref noSnapVertexArray, ref noSnapEdgeArray, ref noSnapFaceArray);
                IwSelectedPoint.MakeSnapArraysNotSelectable(noSnapVertexArray, noSnapEdgeArray, noSnapFaceArray);
            }

            try
            {
                Global.ClearSelectionHits();
                Selection selection = new Selection(e.X, e.Y, projectionPlaneType, selectionMode, Global.ActiveViewport);
                s_TempMovePoint = selection.PickAndSnap(SubDObject.SnappingParameters, SelectedPoints);
                selectionHit = s_TempMovePoint.subObjectHit == null ? SelectionHit.None : SelectionHit.Vertex;
            }
            finally
            {
                IwSelectedPoint.MakeSnapArraysSelectable(noSnapVertexArray, noSnapEdgeArray, noSnapFaceArray);
            }
            
            IwAxis2Placement       selectionHitArea = s_TransformCommand.Transform;
            
            IwAxis2Placement transArea = new IwAxis2Placement( false );

            double param;

            IwGeometryUtilities.LineClosestPoint( SelectedPoints.LastElement.point, 
                                                  SelectedPoints.LastElement.rayVector,
                                                  s_TempMovePoint.point,
                                                  out param);                                                

            IwVector3d endRay = SelectedPoints.LastElement.point +
                                param * SelectedPoints.LastElement.rayVector;

            if (s_TempMovePoint.subObjectHit != null)
            {
                endRay = SelectedPoints.LastElement.point;
            }

            IwVector3d  change = s_TempMovePoint.point - endRay; 
            transArea.Translate(change);

            s_TransformCommand.Transform = transArea;
            s_TransformCommand.Update();
            SubDObject.Invalidate(ValidationTypes.ALL_SubDObjectValidationFlags);
            SubDModelViewManager.MeshUpdateOptions options = new SubDModelViewManager.MeshUpdateOptions();
            options.ForceFullUpdate = true;
            options.UpdateSubdivisionMeshes = false;
            SubDObject.SubDModelViewManager.UpdateMeshes( options );
            Global.RepaintAllViews();
        }
        public bool ProcessControlKeys( bool mouseDown )
        {
            // If the command mode should be in move mode, set up the mode to support transform on 
            // the last selected point moving into 3D space.

            
            if( WindowsInterface.NativeMethods.IsKeyDown(WindowsInterface.WindowsKey.ShiftKey) && SelectedPoints.Size > 0  )
            {
                if( SelectedPoints.LastElement.objectHit == SubDObject && SelectedPoints.LastElement.subObjectHit != null )
                {
                    s_InMoveMode = true;
                    s_TempMovePoint = new IwSelectedPoint( SelectedPoints.LastElement );

                    SubDExecutive exec = SubDObject.SubDExec;
                    // Do a fake select so we can use the transform command
                    AbstractPolySelection selection = AbstractPolySelection.CreateSelection( exec, SelectedPoints.LastElement.subObjectHit as IIdentifiable );
                    ( new SelectionCmd(  exec, selection ) ).Send();
                    s_TransformCommand = new TransformSelectedCmd(  exec );
                    IwAxis2Placement placement = new IwAxis2Placement( false );
                    s_TransformCommand.Transform = placement;
                    s_TransformCommand.Send();
                    SubDObject.Invalidate( ValidationTypes.Geometry );
                    SubDModelViewManager.MeshUpdateOptions options = new SubDModelViewManager.MeshUpdateOptions();
                    options.ForceFullUpdate = true;
                    options.UpdateSubdivisionMeshes = false;
                    SubDObject.SubDModelViewManager.UpdateMeshes( options );
                    Global.RepaintAllViews();
                }

                return true;
            }
            // If the command mode uses the control key, we do not pick new points
            // when the mouse is moved.
            else if( WindowsInterface.NativeMethods.IsKeyDown(WindowsInterface.WindowsKey.ControlKey) && SelectedPoints.Size > 0 )
            {
                if( SelectedPoints.LastElement.objectHit == SubDObject && SelectedPoints.LastElement.subObjectHit != null )
                {
                    // do a manual select and a delete of the selected elements
                    SubDExecutive exec = SubDObject.SubDExec;
                    // Do a fake select so we can use the deletion command on the selected object
                    AbstractPolySelection selection = AbstractPolySelection.CreateSelection( exec, SelectedPoints.LastElement.subObjectHit as IIdentifiable );
                    SelectedPoints.LastElement.subObjectHit = null;
                    ( new SelectionCmd(  exec, selection ) ).Send();
                    ( new TopoDeleteCmd(  exec ) ).Send();
                    SubDObject.Invalidate( ValidationTypes.Geometry );
                    SubDModelViewManager.MeshUpdateOptions options = new SubDModelViewManager.MeshUpdateOptions();
                    options.ForceFullUpdate = true;
                    options.UpdateSubdivisionMeshes = false;
                    SubDObject.SubDModelViewManager.UpdateMeshes( options );
                    Global.RepaintAllViews();
                }
                return true;
            }
            else
            {
                return false;
            }
        }
        public void DrawSymmetryLine( IwVector3d pntStart, IwVector3d pntEnd,IwVector3d color )
        {
            IwgfxInterface.DrawStaticLine( pntStart, pntEnd, color );

            if( SubDObject.SubDExec.BothSidesOfSymmetryAreVisible && SubDObject.SubDExec.UsingSymmetry )
            {
                if( SubDObject.SubDExec.SymmetryType == IwSymmetryType.XY ||
                    SubDObject.SubDExec.SymmetryType == IwSymmetryType.YZ ||
                    SubDObject.SubDExec.SymmetryType == IwSymmetryType.XYZ )
                {
                    IwAxis2Placement placement = SubDObject.SubDExec.SymmetryPlane;
                    placement.Scale = new IwVector3d( 1.0, 1.0, -1.0 );
                    IwVector3d pntStart1 = placement.MirrorPoint( pntStart );
                    IwVector3d pntEnd1 = placement.MirrorPoint( pntEnd );

                    IwgfxInterface.DrawStaticLine( pntStart1, pntEnd1, color );
                }
                if( SubDObject.SubDExec.SymmetryType == IwSymmetryType.YZ ||
                    SubDObject.SubDExec.SymmetryType == IwSymmetryType.XYZ )
                {
                    IwAxis2Placement placement = SubDObject.SubDExec.SymmetryPlane;
                    placement.Scale = new IwVector3d( -1.0, 1.0, 1.0 );
                    IwVector3d pntStart1 = placement.MirrorPoint( pntStart );
                    IwVector3d pntEnd1 = placement.MirrorPoint( pntEnd );

                    IwgfxInterface.DrawStaticLine( pntStart1, pntEnd1, color );

                    placement.Scale = new IwVector3d( -1.0, -1.0, 1.0 );
                    pntStart1 = placement.MirrorPoint( pntStart );
                    pntEnd1 = placement.MirrorPoint( pntEnd );

                    IwgfxInterface.DrawStaticLine( pntStart1, pntEnd1, color );
                }
                if( SubDObject.SubDExec.SymmetryType == IwSymmetryType.XYZ )
                {
                    IwAxis2Placement placement = SubDObject.SubDExec.SymmetryPlane;
                    placement.Scale = new IwVector3d( 1.0, 1.0, -1.0 );
                    IwVector3d pntStart1 = placement.MirrorPoint( pntStart );
                    IwVector3d pntEnd1 = placement.MirrorPoint( pntEnd );
                    IwgfxInterface.DrawStaticLine( pntStart1, pntEnd1, color );

                    placement.Scale = new IwVector3d( 1.0, -1.0, -1.0 );
                    pntStart1 = placement.MirrorPoint( pntStart );
                    pntEnd1 = placement.MirrorPoint( pntEnd );
                    IwgfxInterface.DrawStaticLine( pntStart1, pntEnd1, color );

                    placement.Scale = new IwVector3d( -1.0, 1.0, -1.0 );
                    pntStart1 = placement.MirrorPoint( pntStart );
                    pntEnd1 = placement.MirrorPoint( pntEnd );
                    IwgfxInterface.DrawStaticLine( pntStart1, pntEnd1, color );

                    placement.Scale = new IwVector3d( -1.0, -1.0, -1.0 );
                    pntStart1 = placement.MirrorPoint( pntStart );
                    pntEnd1 = placement.MirrorPoint( pntEnd );
                    IwgfxInterface.DrawStaticLine( pntStart1, pntEnd1, color );
                }
            }
        }
        public void DrawSymmetryPointToViewport(IwVector3d pnt, System.Drawing.Color color, bool bTemporary)
        {
            Viewport.AddPointToPrimitiveList(pnt, color, bTemporary);

            if( SubDObject.SubDExec.BothSidesOfSymmetryAreVisible && SubDObject.SubDExec.UsingSymmetry )
            {
                if( SubDObject.SubDExec.SymmetryType == IwSymmetryType.XY ||
                    SubDObject.SubDExec.SymmetryType == IwSymmetryType.YZ ||
                    SubDObject.SubDExec.SymmetryType == IwSymmetryType.XYZ )
                {
                    IwAxis2Placement placement = SubDObject.SubDExec.SymmetryPlane;
                    placement.Scale = new IwVector3d( 1.0, 1.0, -1.0 );
                    Viewport.AddPointToPrimitiveList(placement.MirrorPoint( pnt ), color, bTemporary);
                }
                if( SubDObject.SubDExec.SymmetryType == IwSymmetryType.YZ ||
                    SubDObject.SubDExec.SymmetryType == IwSymmetryType.XYZ )
                {
                    IwAxis2Placement placement = SubDObject.SubDExec.SymmetryPlane;
                    placement.Scale = new IwVector3d( -1.0, 1.0, 1.0 );
                    Viewport.AddPointToPrimitiveList(placement.MirrorPoint( pnt ), color, bTemporary);

                    placement.Scale = new IwVector3d( -1.0, -1.0, 1.0 );
                    Viewport.AddPointToPrimitiveList(placement.MirrorPoint( pnt ), color, bTemporary);
                }
                if( SubDObject.SubDExec.SymmetryType == IwSymmetryType.XYZ )
                {
                    IwAxis2Placement placement = SubDObject.SubDExec.SymmetryPlane;
                    placement.Scale = new IwVector3d( 1.0, 1.0, -1.0 );
                    Viewport.AddPointToPrimitiveList(placement.MirrorPoint( pnt ), color, bTemporary);

                    placement.Scale = new IwVector3d( 1.0, -1.0, -1.0 );
                    Viewport.AddPointToPrimitiveList(placement.MirrorPoint( pnt ), color, bTemporary);

                    placement.Scale = new IwVector3d( -1.0, 1.0, -1.0 );
                    Viewport.AddPointToPrimitiveList(placement.MirrorPoint( pnt ), color, bTemporary);

                    placement.Scale = new IwVector3d( -1.0, -1.0, -1.0 );
                    Viewport.AddPointToPrimitiveList(placement.MirrorPoint( pnt ), color, bTemporary);
                }
            }
        }
        // handles both the draw of the point and the draw of its symmetry copies
        public void DrawSymmetryPoint( IwVector3d pnt, IwVector3d color )
        {
            IwgfxInterface.DrawStaticPoint( pnt, color );

            // this allows users to see symmetry
            if( SubDObject.SubDExec.BothSidesOfSymmetryAreVisible && SubDObject.SubDExec.UsingSymmetry )
            {
                if( SubDObject.SubDExec.SymmetryType == IwSymmetryType.XY ||
                    SubDObject.SubDExec.SymmetryType == IwSymmetryType.YZ ||
                    SubDObject.SubDExec.SymmetryType == IwSymmetryType.XYZ )
                {
                    IwAxis2Placement placement = SubDObject.SubDExec.SymmetryPlane;
                    placement.Scale = new IwVector3d( 1.0, 1.0, -1.0 );

                        IwgfxInterface.DrawStaticPoint( placement.MirrorPoint( pnt ), color );
                                    }
                if( SubDObject.SubDExec.SymmetryType == IwSymmetryType.YZ ||
                    SubDObject.SubDExec.SymmetryType == IwSymmetryType.XYZ )
                {
                    IwAxis2Placement placement = SubDObject.SubDExec.SymmetryPlane;
                    placement.Scale = new IwVector3d( -1.0, 1.0, 1.0 );

                        IwgfxInterface.DrawStaticPoint( placement.MirrorPoint( pnt ), color );

                    placement.Scale = new IwVector3d( -1.0, -1.0, 1.0 );
                        IwgfxInterface.DrawStaticPoint( placement.MirrorPoint( pnt ), color );
                                    }
                if( SubDObject.SubDExec.SymmetryType == IwSymmetryType.XYZ )
                {
                    IwAxis2Placement placement = SubDObject.SubDExec.SymmetryPlane;
                    placement.Scale = new IwVector3d( 1.0, 1.0, -1.0 );
                        IwgfxInterface.DrawStaticPoint( placement.MirrorPoint( pnt ), color );

                    placement.Scale = new IwVector3d( 1.0, -1.0, -1.0 );
                        IwgfxInterface.DrawStaticPoint( placement.MirrorPoint( pnt ), color );

                    placement.Scale = new IwVector3d( -1.0, 1.0, -1.0 );
                        IwgfxInterface.DrawStaticPoint( placement.MirrorPoint( pnt ), color );

                    placement.Scale = new IwVector3d( -1.0, -1.0, -1.0 );
                        IwgfxInterface.DrawStaticPoint( placement.MirrorPoint( pnt ), color );
                }
            }
        }
        public override void Render( Viewport viewport )
        {
            if( viewport == Global.ActiveViewport &&
                SelectedPoints.Size > 0 &&
                Global.PlatformSettings.DisplayCommandModeHelp )
            {
                if( SelectedPoints.Size == 1 && 
                    oneSelectedPointsPrompt != null )
                {

#if !_USE_METRO_INTERFACE_
                    Viewport.DrawStringOnScreen( oneSelectedPointsPrompt,
                                                 20 + SelectedPoints.LastElement.screenX,
                                                 5 + SelectedPoints.LastElement.screenY,
                                                 Global.PlatformSettings.TextColor );
#endif
                }
                if( SelectedPoints.Size == 2 && 
                    twoSelectedPointsPrompt != null &&
                    Global.PlatformSettings.DisplayCommandModeName )
                {

                    StringBuilder sb = new StringBuilder();

                    StringBuilder keyboardStr = new StringBuilder();
                    // if we are using the keyboard display the chars currently in "key bar"
                    if( keyboardString.Length > 0 )
                    {
                        keyboardStr.AppendFormat("\nKeyboard = {0}",keyboardString);
                    }

                    string strPromp = " ";
                    if(twoSelectedPointsPrompt != null)
                    {
                        strPromp = twoSelectedPointsPrompt;
                    }

                    sb.AppendFormat( "{0}\n {1}",
                                 strPromp, keyboardStr.ToString());

                    
#if !_USE_METRO_INTERFACE_
                    Viewport.DrawStringOnScreen(sb.ToString(),
                        20 + SelectedPoints.LastElement.screenX,
                        5 + SelectedPoints.LastElement.screenY,
                        Global.PlatformSettings.TextColor );
#endif
                }
                if( SelectedPoints.Size >= 2 && 
                    moreThanTwoSelectedPointsPrompt != null &&
                    Global.PlatformSettings.DisplayCommandModeName )
                {

                    StringBuilder sb = new StringBuilder();

                    StringBuilder keyboardStr = new StringBuilder();
                    // if we are using the keyboard display the chars currently in "key bar"
                    if( keyboardString.Length > 0 )
                    {
                        keyboardStr.AppendFormat("\nKeyboard = {0}",keyboardString);
                    }

                    string strPromp = " ";
                    if(moreThanTwoSelectedPointsPrompt != null)
                    {
                        strPromp = moreThanTwoSelectedPointsPrompt;
                    }

                    sb.AppendFormat( "{0}\n {1}",
                                 strPromp, keyboardStr.ToString());


#if !_USE_METRO_INTERFACE_
                    Viewport.DrawStringOnScreen( sb.ToString(),
                                                 20 + SelectedPoints.LastElement.screenX,
                                                 5 + SelectedPoints.LastElement.screenY,
                                                 Global.PlatformSettings.TextColor );
#endif
                }
            }
            bool skipDrawingSelectedPoints = this.SkipDrawingSelectedPoints;
            if( WindowsInterface.NativeMethods.IsKeyDown(WindowsInterface.WindowsKey.ShiftKey) || WindowsInterface.NativeMethods.IsKeyDown(WindowsInterface.WindowsKey.ControlKey) )
            {
                skipDrawingSelectedPoints = false;
            }
            if( SelectedPoints.Size == 0 )
            {
                skipDrawingSelectedPoints = false;
            }

            if( WindowsInterface.NativeMethods.IsKeyDown(WindowsInterface.WindowsKey.ShiftKey) )
            {
                // Draw the symmetry point when < shift > key pressed.
                if( SelectedPoints.Size > 1 )
                {
                    IwVector3d center = SelectedPoints.LastElement.point;
                    // Draw a grey point and then a white one on top of the symmetry point
                    // to emphasize the symmetry point and the fact we are in symmetry move mode.
                    DrawSymmetryPoint( center, new IwVector3d(0.4,0.4,0.4) );
                    DrawSymmetryPoint( center, new IwVector3d(1.0,1.0,1.0) );

                }

            }
            else
            {
                IwTArray<IwVector3d>  lineEndPoints = new IwTArray<IwVector3d>();
                // Only draw the red segment if the selected points are not skipped.
                if( skipDrawingSelectedPoints == false )
                {
                    // Draw current points and temporary symmetry points as well.
                    foreach( IwSelectedPoint sp in SelectedPoints )
                    {
                        if ( RequirePickEdges && ( ! ( sp.subObjectHit is IwPolyEdge ) && ! ( sp.subObjectHit is IwEdge ) ) )
                        {
                            GlobalFramework.UICallback.SetActiveViewportCursor(Cursors.No);
                        }
                        else if( RequirePickFaces && ( ! ( sp.subObjectHit is IwPolyFace ) && ! ( sp.subObjectHit is IwFace ) ) )
                        {
                            GlobalFramework.UICallback.SetActiveViewportCursor(Cursors.No);
                        }
                        else if( RequirePickVertices && ( ! ( sp.subObjectHit is IwPolyVertex ) && ! ( sp.subObjectHit is IwVertex ) ) )
                        {
                            GlobalFramework.UICallback.SetActiveViewportCursor(Cursors.No);
                        }
                        else
                        {
                            GlobalFramework.UICallback.SetActiveViewportCursor(Cursors.Arrow);
                            IwVector3d point = sp.point;
                            IwPolyVertex polyVertex = sp.subObjectHit as IwPolyVertex;
                            if( polyVertex != null && SubDObject.DisplayMode == DisplayMode.SubDMesh && SubDObject == sp.objectHit )
                            {
                                IwVector3d subPoint = SubDObject.GetSubDVertexPoint( polyVertex.UniqueId );
                                point = SubDObject.PointInWorldSpace( subPoint );
                            }
                        
                            IwPolyEdge polyEdge = sp.subObjectHit as IwPolyEdge;
                            if( polyEdge != null && SubDObject.DisplayMode == DisplayMode.SubDMesh && SubDObject == sp.objectHit )
                            {
                                double pickConfidence;
                                double param;

                                SubDObject.ClosestPointToSubDEdge( polyEdge, sp.point, out param, out pickConfidence );

                                IwVector3d subPoint = polyEdge.Evaluate( param );
                                point = SubDObject.PointInWorldSpace( subPoint );
                            }

                            lineEndPoints.Add( point );
                        }
                    }
                    if( lineEndPoints.Size > 1 )
                    {
                        DrawSymmetryLine( lineEndPoints.FirstElement, lineEndPoints.LastElement, new IwVector3d( 1.0, 0, 0 ) );
                    }
                }
                if( AxisSnapped && lineEndPoints.Size > 0 )
                {
                    DrawSymmetryLine( lineEndPoints.FirstElement, lineEndPoints.LastElement, new IwVector3d( 0.0, 1.0, 1.0 ) );
                }
            }

            if( SelectedPoints.Size > 0 && skipDrawingSelectedPoints == false )
            {
                int counter = 0;
                foreach( IwSelectedPoint sp in SelectedPoints )
                {
                    ++counter;
                    if( sp.auxGeometry != null )
                    {
                        IwExtent3d bbox = SubDObject.LocalBoundingBox;
                        dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace( bbox.Evaluate( 0.5, 0.5, 0.5 ) );
                        double offSetLength    =  dOnePixelDistance*2;
                        double totalLength     =  dOnePixelDistance*3;
                        viewport.DrawDottedLine(sp.auxGeometry, offSetLength, totalLength, 0.5, Colors.Blue );
                    }
                    IwVector3d point = sp.point;
                    if( sp.subObjectHit != null )
                    {
                        if( sp.objectHit is VPGASubDObject )
                        {
                            // is subobject a vertex?
                            IwPolyVertex polyVertex = sp.subObjectHit as IwPolyVertex;

                            SubDObject.ClearSubObjectsUnderCursor();
                            if( polyVertex != null )
                            {
                                point = SubDObject.PointInWorldSpace( polyVertex.Point );
                                DrawSymmetryPointToViewport( point, System.Drawing.Color.Blue, true );
                            }
                            else
                            {
                                // is subobject a polyedge?
                                IwPolyEdge polyEdge = sp.subObjectHit as IwPolyEdge;
                                if( polyEdge != null )
                                {
                                    SubDObject.SetSubObjectUnderCursor( polyEdge, null );
                                
                                    double pickConfidence , param;
                                    IwVector3d pt = SubDObject.PointInNodeSpace( point );
                                    polyEdge.DropPoint( pt, out param, out pickConfidence );
                                    IwVector3d subPoint = polyEdge.Evaluate( param );
                                    point = SubDObject.PointInWorldSpace( subPoint );
                                    DrawSymmetryPointToViewport( point, System.Drawing.Color.Purple, true );
                                }

                                IwPolyFace polyFace = sp.subObjectHit as IwPolyFace;
                                if( polyFace != null)
                                {
                                    SubDObject.SetSubObjectUnderCursor( polyFace, null );
                                    DrawSymmetryPointToViewport( point, System.Drawing.Color.Green, true );
                                }
                            }
                        }
                        else if( sp.objectHit is VPGASketchObject )
                        {
                            // is subobject a vertex?
                            IwSketchVertex polyVertex = sp.subObjectHit as IwSketchVertex;

                            SketchObject.ClearSubObjectsUnderCursor();
                            if( polyVertex != null )
                            {
                                point = SketchObject.PointInWorldSpace( polyVertex.Point );
                                DrawSymmetryPointToViewport( point, System.Drawing.Color.Blue, true );
                            }
                            else
                            {
                                // is subobject a IwSketchEdge?
                                IwSketchEdge polyEdge = sp.subObjectHit as IwSketchEdge;
                                if( polyEdge != null )
                                {
                                    SketchObject.SetSubObjectUnderCursor( polyEdge, null );
                                
                                    SketchObject.PointInNodeSpace( point );
                                    DrawSymmetryPointToViewport( point, System.Drawing.Color.Purple, true );
                                }
                            }
                        }
                        else
                        {
                            DrawSymmetryPointToViewport( point, System.Drawing.Color.Red, true );
                        }
                    }
                    else
                    {
                        DrawSymmetryPointToViewport( point, System.Drawing.Color.Red, true );
                    }
                }
            }
        }
    }
}
