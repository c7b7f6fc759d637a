/*
 * Interactive mode that collects points picked and snapped against existing objects in the active
 * viewport. SelectedPoints ends with a live preview point, which MouseMoveXY replaces on every
 * move. While the left button is held, that preview is kept as a fixed point once the cursor is
 * more than 10 screen pixels, measured as x plus y distance, from the point before it, and then a
 * new preview is started. MouseUp after a tiny movement clears the collection, and BeginMode
 * always starts empty. Render draws prompts chosen by the point count, plus markers for each point
 * and its auxiliary geometry.
 */
using System.Text;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects;

public abstract class AbstractTopLevelPointCollectionCmdMode : AbstractTopLevelCommandMode
{
    /// <summary>
    /// Set when a drag appends a point while the list held two or fewer entries; MouseUp clears it.
    /// </summary>
    public bool DraggingMouse { get; set; }

    protected bool s_InMoveMode;

    protected SubCommands.IwSelectedPoint? s_TempMovePoint;

    /// <summary>
    /// Render draws these next to the last selected point, chosen by how many points exist; a null
    /// prompt draws nothing.
    /// </summary>
    public string? zeroSelectedPointsPrompt;
    public string? oneSelectedPointsPrompt;
    public string? twoSelectedPointsPrompt;
    public string? moreThanTwoSelectedPointsPrompt;

    /// <summary>
    /// Shared by the mouse handlers and Render. Its last entry is the preview point under the
    /// cursor.
    /// </summary>
    protected IwTArray<SubCommands.IwSelectedPoint> m_selectedPoints = new();

    /// <summary>
    /// The setter swaps in a different list, and every handler then works on that new list.
    /// </summary>
    public IwTArray<SubCommands.IwSelectedPoint> SelectedPoints
    {
        get => m_selectedPoints;
        set => m_selectedPoints = value;
    }

    protected SubCommands.TransformSelectedCmd s_TransformCommand;

    protected double dOnePixelDistance;

    /// <summary>
    /// True after construction and after a short-click reset. A pick on MouseDown or MouseClick
    /// clears it, which lets a drag add a second point.
    /// </summary>
    public bool FirstPoint { get; set; }

    public bool MouseIsDown
    {
        get => ( mouseIsDown );
        set => mouseIsDown = value;
    }

    /// <summary>
    /// Press position from the latest MouseClick or MouseDown.
    /// </summary>
    protected int mouseDownX, mouseDownY;
    /// <summary>
    /// MouseUp measures the release distance from this position.
    /// </summary>
    protected int lastScreenX, lastScreenY;

    private bool mouseIsDown = false;

    /// <summary>
    /// A given command is marked as new, not as an edit of an existing command.
    /// </summary>
    public AbstractTopLevelPointCollectionCmdMode( GraphNode command ) : base( null )
    {
        this.CurrentCommand = command;
        if( this.CurrentCommand != null )
        {
            CurrentCommand.AreEditingExistingCommand = false;
        }

        this.FirstPoint = true;
    }

    public AbstractTopLevelPointCollectionCmdMode() : base( null )
    {
        this.FirstPoint = true;
    }

    /// <summary>
    /// Clears the points before the base runs, so the new session starts with none.
    /// </summary>
    public override void BeginMode( GraphNode workingCommand )
    {
        m_selectedPoints.Clear();
        base.BeginMode( workingCommand );
    }

    /// <summary>
    /// Picks and snaps at the click, passing the current points into PickAndSnap, and appends the
    /// result.
    /// </summary>
    public override void MouseClick( object sender, IwMouseData mData )
    {
        var m = mData;
        mouseDownX = m.X;
        mouseDownY = m.Y;
        this.MouseIsDown = true;

        var projType = SubCommands.IwProjectionPlaneType.ConstructionPlane;
        this.FirstPoint = false;
        var selectionType = SubCommands.IwSelectionType.ExistingObjects;
        Global.ClearSelectionHits();
        var pick = new Selection( m.X, m.Y, projType, selectionType, Global.ActiveViewport );
        SubCommands.IwSelectedPoint picked = pick.PickAndSnap( default( IwSnappingParameters ), this.SelectedPoints );

        this.SelectedPoints.Add( picked );
    }

    /// <summary>
    /// MouseIsDown is cleared even for right-button releases, which then return at once.
    /// </summary>
    public override void MouseUp( object sender, IwMouseData mData )
    {
        this.MouseIsDown = false;

        var m = mData;
        if( m.RightButton == true ) // we don't handle Right Click here, only LEFT
        {
            return;
        }

        int currentX = m.X, currentY = m.Y, oldX = lastScreenX, oldY = lastScreenY;
        // Manhattan distance: from (100,100) to (102,102) it is 4, under 5, so the points are
        // reset and FirstPoint goes back to true without calling the base.
        int distance = Math.Abs( currentX - oldX ) + Math.Abs( currentY - oldY );

        if( distance < 5 )
        {
            this.FirstPoint = true;
            this.SelectedPoints.ReSet();
            return;
        }

        if( this.SelectedPoints.Size > 0 )
        {
            double dist = Global.ActiveViewport.GetOnePixelSizeInWorldSpace( this.SelectedPoints[ 0 ].ClosestPointOnObject );
        }

        int dragLengthX = Math.Abs( currentX - mouseDownX ), dragLengthY = Math.Abs( currentY - mouseDownY );

        // Only releases that moved 5 pixels or more reach base.MouseUp and the repaint.
        this.DraggingMouse = false;

        base.MouseUp( sender, mData );
        Global.RepaintAllViews();
    }

    /// <summary>
    /// A left press starts gizmo interaction first. If that selects a gizmo, the handler returns,
    /// so the press moves the gizmo instead of picking a point.
    /// </summary>
    public override void MouseDown( object sender, IwMouseData mData )
    {
        // put our gizmos in begin mode
        if( mData.LeftButton == true )
        {
            Global.OpenContext.GizmoObjContainer.OnBegin( mData.X, mData.Y );
            this.MouseButtonHeld = true;
        }

        // check to see if a manipulator gizmo has been selected
        if( this.IsAnyGizmoSelected() == true )
        {
            return;
        }

        var m = mData;
        mouseDownX = m.X;
        mouseDownY = m.Y;

        // Allows faces, edges and vertices; repeated flags do not change the ORed value.
        IwSubObjectFilterType type =
            IwSubObjectFilterType.Face |
            IwSubObjectFilterType.Edge |
            IwSubObjectFilterType.Edge |
            IwSubObjectFilterType.Edge |
            IwSubObjectFilterType.Vertex |
            IwSubObjectFilterType.Edge |
            IwSubObjectFilterType.Vertex;

        this.MouseIsDown = true;
        // Picks only while fewer than two points are held.
        if( this.SelectedPoints.Size < 2)
        {
            this.FirstPoint = false;
            var selectionType = SubCommands.IwSelectionType.ExistingObjects;
            Global.ClearSelectionHits();
            Selection.PickPoint( m.X, m.Y, type, selectionType, Global.ActiveViewport );
            Global.RepaintAllViews();
        }
    }

    public override void MouseMoveXY( int xPixel, int yPixel, bool leftButtonPressed )
    {
        // We need to do a raw pick before we do the snap pick.
        PickingExecutive.Instance.PerformPickingAt( xPixel, yPixel );

        var selectionType = SubCommands.IwSelectionType.ExistingObjects;
        var projType = SubCommands.IwProjectionPlaneType.ConstructionPlane;

        Global.ClearSelectionHits();
        var pick = new Selection( xPixel, yPixel, projType, selectionType, Global.ActiveViewport );
        SubCommands.IwSelectedPoint seldpoint = pick.PickAndSnap( default( IwSnappingParameters ), this.SelectedPoints );

        IwVector3d lowPt = new(); IwVector3d hiPt = new();
        Global.ActiveViewport.CreateWorldSpaceRay64( this.lastScreenX, this.lastScreenY, out lowPt, out hiPt );
        hiPt.Unitize();
        int testScreenDistance = 10; // We must move this many units to add a point

        // Keeps the list ending with the point under the cursor: the preview is added to an empty
        // list, or replaces the last entry.
        if( this.SelectedPoints.Size == 0 )
        {
            this.SelectedPoints.Add( seldpoint );
        }
        else
        {
            this.SelectedPoints.RemoveLast();
            this.SelectedPoints.Add( seldpoint );
        }

        if( leftButtonPressed == true )
        {
            if( this.SelectedPoints.Size == 0 )
            {
                this.SelectedPoints.Add( seldpoint );
            }
            else if( this.SelectedPoints.Size == 1 && this.FirstPoint == false )
            {
                this.SelectedPoints.Add( seldpoint );
            }
            else if( this.SelectedPoints.Size > 1 )
            {
                // Screen distance from the new pick to the last fixed point. For example, a fixed
                // point at (100,100) and a pick at (106,105) give 11, which is over 10, so the
                // preview is kept and a new one is started.
                int distance = Math.Abs( seldpoint.ScreenX - this.SelectedPoints.NextToLastElement.ScreenX ) +
                    Math.Abs( seldpoint.ScreenY - this.SelectedPoints.NextToLastElement.ScreenY );

                if( this.SelectedPoints.Size > 2 && distance > testScreenDistance )
                {
                    this.SelectedPoints.Add( seldpoint );
                }
                else if( this.SelectedPoints.Size <= 2 && distance > testScreenDistance )
                {
                    this.SelectedPoints.Add( seldpoint );
                    this.DraggingMouse = true;
                }
            }
        }

        if( this.SelectedPoints.Size > 1 & leftButtonPressed == true )
        {
            IwTArray<IwVector3d> ptArray = new();
            foreach( var point in this.SelectedPoints )
            {
                if (ptArray.Size > 0)
                {
                    ptArray.LastElement.DistanceBetween( point.ClosestPointOnObject );
                }
            }
        }
        

        Global.RepaintAllViews();
    }

    /// <summary>
    /// Draws the prompts next to the last selected point and marks
    /// the selected points and their auxiliary geometry
    /// </summary>
    public override void Render( Viewport viewport )
    {
        // Prompts are drawn only in the active viewport, only with command help enabled and at
        // least one point, 20 pixels right and 5 below the last point.
        if( viewport == Global.ActiveViewport && this.SelectedPoints.Size > 0 && Global.PlatformSettings.DisplayCommandModeHelp == true )
        {
            if( this.SelectedPoints.Size == 1 && this.oneSelectedPointsPrompt != null )
            {
                Viewport.DrawStringOnScreen( this.oneSelectedPointsPrompt,
                    20 + this.SelectedPoints.LastElement.ScreenX, 5 + this.SelectedPoints.LastElement.ScreenY,
                    Global.PlatformSettings.TextColor, 16, Teltazo.OpenGL.ViewportFontStyle.Regular );
            }
            // With exactly two points, this prompt and the one below can both draw at the same
            // spot, because the next check also accepts a count of two.
            if( this.SelectedPoints.Size == 2 && this.twoSelectedPointsPrompt != null && Global.PlatformSettings.DisplayCommandModeName == true)
            {
                        StringBuilder sb1 = new StringBuilder();
                        StringBuilder distanceSb = new StringBuilder();
                        string firstText = " ";
                        if( this.twoSelectedPointsPrompt != null )
                        {
                            firstText = this.twoSelectedPointsPrompt;
                        }

                        // The prompt goes on the first line, and the second line holds a space
                        // followed by the text of distanceSb.
                        sb1.AppendFormat( "{0}\n {1}", firstText, distanceSb.ToString() );
                        Viewport.DrawStringOnScreen( sb1.ToString(),
                            20 + this.SelectedPoints.LastElement.ScreenX, 5 + this.SelectedPoints.LastElement.ScreenY,
                            Global.PlatformSettings.TextColor, 16, Teltazo.OpenGL.ViewportFontStyle.Regular );
            }

            if( this.SelectedPoints.Size >= 2 && this.moreThanTwoSelectedPointsPrompt != null && Global.PlatformSettings.DisplayCommandModeName == true )
            {

                StringBuilder sb1 = new StringBuilder();
                StringBuilder distanceSb = new StringBuilder();
                string firstText = " ";
                if( this.moreThanTwoSelectedPointsPrompt != null )
                {
                    firstText = this.moreThanTwoSelectedPointsPrompt;
                }

                sb1.AppendFormat( "{0}\n {1}", firstText, distanceSb.ToString() );
                Viewport.DrawStringOnScreen( sb1.ToString(),
                    20 + this.SelectedPoints.LastElement.ScreenX, 5 + this.SelectedPoints.LastElement.ScreenY,
                    Global.PlatformSettings.TextColor, 16, Teltazo.OpenGL.ViewportFontStyle.Regular );
            }
        }


        bool drawSelectedPointsOutline = false;
        if( NativeMethods.IsKeyDown( WindowsKey.ShiftKey ) || NativeMethods.IsKeyDown( WindowsKey.ControlKey ) )
        {
            drawSelectedPointsOutline = false;
        }

        if (this.SelectedPoints.Size == 0)
        {
            drawSelectedPointsOutline = false;
        }

        if( NativeMethods.IsKeyDown( WindowsKey.ShiftKey ) == true )
        {
            if( this.SelectedPoints.Size > 1 )
            {
                IwVector3d lastPoint = this.SelectedPoints.LastElement.ClosestPointOnObject;
            }
            
        }
        else
        {
            // When Shift is not held, the viewport cursor is set to the arrow once for each
            // selected point.
            IwTArray<IwVector3d> buildOutline = new();
            if (drawSelectedPointsOutline == false)
            {
                foreach( var point in this.SelectedPoints )
                {
                    GlobalCore.UICallback.SetActiveViewportCursor( Cursors.Arrow );
                    IwVector3d cPoint = point.ClosestPointOnObject;
                    var hitTopo = point.SubObjectHit;

                    buildOutline.Add( cPoint );
                }
            }
        }

        if( this.SelectedPoints.Size > 0 && drawSelectedPointsOutline == false )
        {
            int pointIdx = 0;
            foreach( var point in this.SelectedPoints )
            {
                // Every point gets a red marker at its placement origin, one pixel larger than the
                // vertex size.
                viewport.DrawScreenSpacePoint( point.Placement.Origin, Global.PlatformSettings.VertexSizePixels + 1, ConvertColors.IwColorFromWMColor( Avalonia.Media.Colors.Red ), true );

                // Auxiliary points that coincide with the pick are drawn in a distinct color
                if( point.AuxGeometry != null )
                {
                    foreach( var aux in point.AuxGeometry )
                    {
                        // Auxiliary points within 1e-12 of the origin are drawn two pixels larger;
                        // the rest are drawn one pixel larger.
                        if (aux.DistanceBetween( point.Placement.Origin) < 1e-12)
                        {
                            viewport.DrawScreenSpacePoint( aux, Global.PlatformSettings.VertexSizePixels + 2, ConvertColors.IwColorFromWMColor( Avalonia.Media.Colors.Salmon ), true );
                        }
                        else
                        {
                            viewport.DrawScreenSpacePoint( aux, Global.PlatformSettings.VertexSizePixels + 1, ConvertColors.IwColorFromWMColor( Avalonia.Media.Colors.GreenYellow ), true );
                        }
                    }
                }

                pointIdx++;
            }
        }
    }
}
