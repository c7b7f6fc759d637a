/*
 * Abstract base for command modes that create sketch constraints, built on the point-collection
 * command mode. It fixes the shared command behaviour (sticky, no focus lock, a mouse-down flag,
 * and an Accept that clears collected points and repaints) and filters out composite and slot
 * edges. It also holds a small stroke font: DrawString walks a string, DrawCharacter builds
 * polylines in a unit cell for each glyph, and DrawPartialCharacter scales, offsets and maps them
 * through the shared textPlacement frame before drawing. Calling DrawString with a placement sets
 * that frame, draws, then puts a default frame back. PromptScaleSketch asks to scale the whole
 * sketch when exactly one dimensional constraint exists.
 */
using System.Windows;

using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects.Undo;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.GlobalFramework;

namespace Teltazo.CoreSketch
{
    /// <summary>
    /// Simple constraint sketching, generic abstract base class derived from point collection command mode
    /// </summary>
    public abstract class VPGACreateSketchConstraintCmdMode : VPGAAbstractPointCollectionCmdMode
    {
        /// <summary>
        /// Frame that every glyph point passes through in DrawPartialCharacter. It starts as a new
        /// IwAxis2Placement(false) and changes only through SetTextPlacement. Text drawn with the
        /// point overload of DrawString uses whichever frame was set last.
        /// </summary>
        private IwAxis2Placement textPlacement = new IwAxis2Placement(false);//> DEFAULT PLACEMENT

        /// <summary>
        /// Default constructor
        /// </summary>
        protected VPGACreateSketchConstraintCmdMode()
        {
        }

        #region VPGACommandMode Members
        /// <value> True if property change notification is turned off </value>
        public bool PropertyChangeNotificationTurnedOff = false;

        /// <summary>
        /// reimplement in derived classes
        /// </summary>
        /// <returns> returns true if there's focus lock; false otherwise</returns>
        public override bool HasCommandFocusLocked()
        {
            // Constraint modes built on this base never claim focus lock unless a derived class
            // overrides this.
            return false;
        }

        /// <summary>
        /// implements VPGACommandMode as sticky command
        /// </summary>
        /// <returns> 
        /// True indicating VPGACommandMode is a sticky command
        /// </returns>
        public override bool IsStickyCommand()
        {
            // Every derived constraint mode is sticky by default; a mode that should end after one
            // use must override this.
            return true;
        }

        /// <summary>
        /// This member overrides VPGACommandMode.MouseDown
        /// </summary>
        /// <param name="sender"> the Viewport window</param>
        /// <param name="mData"> mouse data</param>
        public override void MouseDown(object sender, IwMouseData mData)
        {
            // Only records that the button is down; no picking or selection happens in this
            // override.
            MouseIsDown = true;
        }


        /// <summary>
        /// Decides whether an edge may take part in a constraint: composite, slot and pointed-slot
        /// edges are refused and any other curve type is accepted, so a line or arc edge returns
        /// true.
        /// </summary>
        protected bool CheckAcceptedCurveType(IwSketchEdge edge)
        {
            if (edge.CurveType == IwSketchEdgeType.Composite ||
                edge.CurveType == IwSketchEdgeType.Slot ||
                edge.CurveType == IwSketchEdgeType.SlotPointed)
                return false;

            // Any curve type not named in the test above falls through to true, including enum
            // members added later.
            return true;
        }

        /// <summary>
        /// This member overrides VPGACommandMode.Accept
        /// </summary>
        public override void Accept()
        {
            // With points collected, the selection is cleared and the mode re-armed before
            // repainting; with none collected, only the repaint happens. Both paths repaint all
            // views.
            if (SelectedPoints.Size > 0)
            {
                SelectedPoints.ReSet();
                // Puts FirstPoint back to true together with the emptied SelectedPoints, so both
                // pieces of inherited collection state agree that no point is held.
                FirstPoint = true;

                // The selected-vertex tangency arrow is invalidated after the selection is
                // cleared, and the repaint that follows shows it without the released vertices.
                SketchObject.Invalidate(ValidationTypes.SKT_SELECTED_VERTEX_TANGENCY_ARROW);
                VPGATopLevelObjects.Global.RepaintAllViews();
            }
            else
                VPGATopLevelObjects.Global.RepaintAllViews();
        }

        /// <summary>
        /// Replaces the frame used by every later DrawPartialCharacter call until it is set again;
        /// the placement overload of DrawString calls this before and after drawing.
        /// </summary>
        public void SetTextPlacement(IwAxis2Placement textSystem)
        {
            textPlacement = textSystem;
        }
        /// <summary>
        /// Appends seven points to pts without clearing it, forming a closed loop that starts and
        /// ends at point. For point (0,0.5) the loop runs
        /// (0,0.5),(0,1),(0.3,1),(0.4,0.9),(0.4,0.6),(0.3,0.5),(0,0.5). 'B', 'P' and 'R' use it for
        /// their bowls and empty pts first, because this method only adds.
        /// </summary>
        public void SemiCircleRight(IwVector3d point, IwTArray<IwVector3d> pts)
        {
            // draw a semicircle right of current point
            pts.Add(point + new IwVector3d(0, 0, 0));
            pts.Add(point + new IwVector3d(0, 0.5, 0));
            pts.Add(point + new IwVector3d(0.3, 0.5, 0));
            pts.Add(point + new IwVector3d(0.4, 0.4, 0));
            pts.Add(point + new IwVector3d(0.4, 0.1, 0));
            pts.Add(point + new IwVector3d(0.3, 0, 0));
            pts.Add(point + new IwVector3d(0, 0, 0));
        }

        /// <summary>
        /// Turns cell points into drawn geometry. Each point is scaled, shifted by offset and
        /// mapped through textPlacement, and the list is drawn as one polyline in the
        /// sketch-constraint default colour. The list is overwritten in place, so after the call
        /// pts holds transformed points. That is why multi-stroke glyphs ReSet it before their next
        /// stroke; otherwise old points would be drawn again and transformed twice.
        /// </summary>
        public void DrawPartialCharacter(IwVector3d offset, double scale, IwTArray<IwVector3d> pts)
        {
            for (int ii = 0; ii < pts.Size; ++ii)
            {
                // Scaling comes before the offset, so offset is in output units: with offset
                // (5,0,0) and scale 10, cell point (0.4,0.5,0) becomes (9,5,0). DrawString relies
                // on this when it advances offset by scale/2.
                pts[ii] = offset + scale * pts[ii];
                // The placement is applied last, so the whole run of text, spacing included, lies
                // in textPlacement's frame.
                pts[ii] = textPlacement.TransformPoint(pts[ii]);
            }
            // Shapes that must look closed, such as the dot and the bowls, repeat their first
            // point as the last entry instead of relying on this call to close them.
            VPGATopLevelObjects.Global.ActiveViewport.DrawScreenSpacePolyline(pts, scale, VPGATopLevelObjects.Global.PlatformSettings.SketchConstraintDefaultColor, false);
        }
        /// <summary>
        /// Draws a closed 0.1 by 0.1 square whose lower-left corner is localOrigin in cell units,
        /// at character position point. For '.', localOrigin (0.15,0) gives a square over x
        /// 0.15..0.25 on the baseline; 'i' lifts it to y 0.6.
        /// </summary>
        public void DrawDot(IwVector3d localOrigin, IwVector3d point, double scale)
        {
            // Uses its own list, so the caller's pts is left untouched; ',' draws its dot first
            // and then fills its own pts.
            IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();
            pts.Add(localOrigin + new IwVector3d(0, 0, 0));
            pts.Add(localOrigin + new IwVector3d(0.1, 0, 0));
            pts.Add(localOrigin + new IwVector3d(0.1, 0.1, 0));
            pts.Add(localOrigin + new IwVector3d(0, 0.1, 0));
            pts.Add(localOrigin + new IwVector3d(0, 0, 0));
            DrawPartialCharacter(point, scale, pts);
        }
        /// <summary>
        /// Closed eight-sided loop filling the lower cell (x 0..0.4, y 0..0.5), starting and ending
        /// at (0.3,0.5). It is the bowl shared by 'a', 'b', 'd', 'g', 'o', 'p' and 'q', each of
        /// which adds its stem in its own pts.
        /// </summary>
        public void DrawLowerCircle(IwVector3d point, double scale)
        {
            IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();
            pts.Add(new IwVector3d(0.3, 0.5, 0));
            pts.Add(new IwVector3d(0.4, 0.4, 0));
            pts.Add(new IwVector3d(0.4, 0.1, 0));
            pts.Add(new IwVector3d(0.3, 0, 0));
            pts.Add(new IwVector3d(0.1, 0, 0));
            pts.Add(new IwVector3d(0, 0.1, 0));
            pts.Add(new IwVector3d(0, 0.4, 0));
            pts.Add(new IwVector3d(0.1, 0.5, 0));
            pts.Add(new IwVector3d(0.3, 0.5, 0));
            DrawPartialCharacter(point, scale, pts);
        }
        /// <summary>
        /// Every glyph sits in a cell with x from 0 to 0.4, the baseline at y 0, lowercase height
        /// 0.5, capitals and digits reaching 1, and descenders down to -0.5. Each glyph is drawn as
        /// one or more polylines through DrawPartialCharacter at offset point and factor scale. A
        /// character without a case, including space, falls to default and draws nothing, though
        /// DrawString still advances past it.
        /// </summary>
        public void DrawCharacter(char ch, IwVector3d point, double scale)
        {
            // Shared by all cases; cases with several strokes empty it with ReSet between strokes
            // because DrawPartialCharacter leaves it holding transformed points.
            IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();
            switch (ch)
            {
                // Comma: a dot over x 0.2..0.3 on the baseline, plus a tail from its right corner
                // (0.3,0) down-left to (0.15,-0.2), below the baseline.
                case ',':
                    {
                        DrawDot(new IwVector3d(0.2, 0, 0), point, scale);
                        pts.Add(new IwVector3d(0.3, 0, 0));//cp
                        pts.Add(new IwVector3d(0.15, -0.2, 0));//cp
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // Left parenthesis: one six-point polyline bowing from (0.2,0) out to x 0 between
                // y 0.4 and 0.6 and back to (0.2,1), spanning full height.
                case '(':
                    {
                        pts.Add(new IwVector3d(0.2, 0, 0));//p
                        pts.Add(new IwVector3d(0.05, 0.2, 0));//cp
                        pts.Add(new IwVector3d(0, 0.4, 0));//cp
                        pts.Add(new IwVector3d(0, 0.6, 0));//p
                        pts.Add(new IwVector3d(0.05, 0.8, 0));//cp
                        pts.Add(new IwVector3d(0.2, 1, 0));//cp
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // Right parenthesis: the mirror image of '(' about x 0.2, bowing out to x 0.4.
                case ')':
                    {
                        pts.Add(new IwVector3d(0.2, 0, 0));//p
                        pts.Add(new IwVector3d(0.35, 0.2, 0));//cp
                        pts.Add(new IwVector3d(0.4, 0.4, 0));//cp
                        pts.Add(new IwVector3d(0.4, 0.6, 0));//p
                        pts.Add(new IwVector3d(0.35, 0.8, 0));//cp
                        pts.Add(new IwVector3d(0.2, 1, 0));//cp
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // Hyphen: a single bar at y 0.5 across the full cell width; the ReSet here runs on
                // a list that is still empty.
                case '-':
                    {
                        pts.ReSet();
                        pts.Add(new IwVector3d(0, 0.5, 0));//p
                        pts.Add(new IwVector3d(0.4, 0.5, 0));//cp
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // Period: only the dot, over x 0.15..0.25, centred in the 0.4-wide cell.
                case '.':
                    {
                        DrawDot(new IwVector3d(0.15, 0, 0), point, scale);
                    }
                    break;
                // 'a': the shared bowl plus a right-hand stem from the baseline to y 0.5.
                case 'a':
                    {
                        DrawLowerCircle(point, scale);
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        pts.Add(new IwVector3d(0.4, 0.5, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'b': the shared bowl plus a left-hand stem rising to full height 1.
                case 'b':
                    {
                        DrawLowerCircle(point, scale);
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0, 1, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'c': the DrawLowerCircle outline without its right side between y 0.1 and 0.4,
                // so it starts at (0.4,0.1) and stops at (0.4,0.4).
                case 'c':
                    {
                        pts.Add(new IwVector3d(0.4, 0.1, 0));
                        pts.Add(new IwVector3d(0.3, 0, 0));
                        pts.Add(new IwVector3d(0.1, 0, 0));
                        pts.Add(new IwVector3d(0, 0.1, 0));
                        pts.Add(new IwVector3d(0, 0.4, 0));
                        pts.Add(new IwVector3d(0.1, 0.5, 0));
                        pts.Add(new IwVector3d(0.3, 0.5, 0));
                        pts.Add(new IwVector3d(0.4, 0.4, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'd': the shared bowl plus a right-hand stem to full height, mirroring 'b'.
                case 'd':
                    {
                        DrawLowerCircle(point, scale);
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        pts.Add(new IwVector3d(0.4, 1, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'e': starts with the bar at y 0.3 from left to right, climbs to the top, wraps
                // round the left side and ends at (0.4,0.1), leaving the right side below the bar
                // open.
                case 'e':
                    {
                        //e                     
                        pts.Add(new IwVector3d(0, 0.3, 0));
                        pts.Add(new IwVector3d(0.4, 0.3, 0));
                        pts.Add(new IwVector3d(0.4, 0.4, 0));
                        pts.Add(new IwVector3d(0.3, 0.5, 0));
                        pts.Add(new IwVector3d(0.1, 0.5, 0));
                        pts.Add(new IwVector3d(0, 0.4, 0));
                        pts.Add(new IwVector3d(0, 0.1, 0));
                        pts.Add(new IwVector3d(0.1, 0, 0));
                        pts.Add(new IwVector3d(0.3, 0, 0));
                        pts.Add(new IwVector3d(0.4, 0.1, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'f': a stem at x 0.1 with a hook to the right at the top, then a separate
                // crossbar at y 0.5.
                case 'f':
                    {
                        //f                                      
                        pts.Add(new IwVector3d(0.1, 0, 0));
                        pts.Add(new IwVector3d(0.1, 0.9, 0));
                        pts.Add(new IwVector3d(0.2, 1, 0));
                        pts.Add(new IwVector3d(0.3, 1, 0));
                        pts.Add(new IwVector3d(0.4, 0.9, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        pts.Add(new IwVector3d(0, 0.5, 0));
                        pts.Add(new IwVector3d(0.4, 0.5, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'g': the shared bowl plus a right-hand stem that drops to -0.4 and hooks left,
                // ending at (0,-0.3).
                case 'g':
                    {
                        DrawLowerCircle(point, scale);
                        pts.Add(new IwVector3d(0.4, 0.5, 0));
                        pts.Add(new IwVector3d(0.4, -0.4, 0));
                        pts.Add(new IwVector3d(0.3, -0.5, 0));
                        pts.Add(new IwVector3d(0.1, -0.5, 0));
                        pts.Add(new IwVector3d(0, -0.4, 0));
                        pts.Add(new IwVector3d(0, -0.3, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'h': a full-height left stem, then an arch from (0,0.4) over the lowercase top
                // and down the right side to the baseline.
                case 'h':
                    {
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0, 1, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        pts.Add(new IwVector3d(0, 0.4, 0));
                        pts.Add(new IwVector3d(0.1, 0.5, 0));
                        pts.Add(new IwVector3d(0.3, 0.5, 0));
                        pts.Add(new IwVector3d(0.4, 0.4, 0));
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'i': a stem at x 0.2 up to 0.5 and a dot over x 0.15..0.25 at y 0.6..0.7,
                // centred on the stem.
                case 'i':
                    {
                        pts.Add(new IwVector3d(0.2, 0, 0));
                        pts.Add(new IwVector3d(0.2, 0.5, 0));
                        DrawPartialCharacter(point, scale, pts);
                        DrawDot(new IwVector3d(0.15, 0.6, 0), point, scale);
                    }
                    break;
                // 'j': a hook from (0,-0.3) round the bottom and up the right side to y 0.5, then
                // a dot over x 0.3..0.4 above that side.
                case 'j':
                    {
                        pts.Add(new IwVector3d(0, -0.3, 0));
                        pts.Add(new IwVector3d(0, -0.4, 0));
                        pts.Add(new IwVector3d(0.1, -0.5, 0));
                        pts.Add(new IwVector3d(0.3, -0.5, 0));
                        pts.Add(new IwVector3d(0.4, -0.4, 0));
                        pts.Add(new IwVector3d(0.4, 0.5, 0));
                        DrawPartialCharacter(point, scale, pts);
                        DrawDot(new IwVector3d(0.3, 0.6, 0), point, scale);
                    }
                    break;
                // 'k': a full-height stem plus two diagonals from (0,0.4), one down to (0.4,0) and
                // one up to (0.4,0.8).
                case 'k':
                    {
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0, 1, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        pts.Add(new IwVector3d(0, 0.4, 0));
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        pts.Add(new IwVector3d(0, 0.4, 0));
                        pts.Add(new IwVector3d(0.4, 0.8, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'l': a stem at x 0.2 with a small flag from (0.1,1), then a separate bar across
                // the full cell on the baseline.
                case 'l':
                    {
                        pts.Add(new IwVector3d(0.1, 1, 0));
                        pts.Add(new IwVector3d(0.2, 1, 0));
                        pts.Add(new IwVector3d(0.2, 0, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'm': one zigzag up the left side, down to (0.2,0), up to (0.4,0.5) and down the
                // right side.
                case 'm':
                    {
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0, 0.5, 0));
                        pts.Add(new IwVector3d(0.2, 0, 0));
                        pts.Add(new IwVector3d(0.4, 0.5, 0));
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'n': one path up the left side, diagonally down to (0.4,0) and up the right side
                // to 0.5.
                case 'n':
                    {
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0, 0.5, 0));
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        pts.Add(new IwVector3d(0.4, 0.5, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'o' is the shared bowl alone.
                case 'o':
                    {
                        DrawLowerCircle(point, scale);
                    }
                    break;
                // 'p': the shared bowl plus a left stem from 0.5 down to the descender line at
                // -0.5.
                case 'p':
                    {
                        DrawLowerCircle(point, scale);
                        pts.Add(new IwVector3d(0, 0.5, 0));
                        pts.Add(new IwVector3d(0, -0.5, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'q': the shared bowl plus a right stem to -0.4 whose tail turns right and up to
                // (0.7,-0.3), reaching wider than the 0.4 cell used by other glyphs.
                case 'q':
                    {
                        DrawLowerCircle(point, scale);
                        pts.Add(new IwVector3d(0.4, 0.5, 0));
                        pts.Add(new IwVector3d(0.4, -0.4, 0));
                        pts.Add(new IwVector3d(0.5, -0.5, 0));
                        pts.Add(new IwVector3d(0.6, -0.5, 0));
                        pts.Add(new IwVector3d(0.7, -0.4, 0));
                        pts.Add(new IwVector3d(0.7, -0.3, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'r': a stem to 0.5 plus a shoulder from (0,0.4) across to (0.4,0.4), without the
                // right side dropping as it does in 'h'.
                case 'r':
                    {
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0, 0.5, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        pts.Add(new IwVector3d(0, 0.4, 0));
                        pts.Add(new IwVector3d(0.1, 0.5, 0));
                        pts.Add(new IwVector3d(0.3, 0.5, 0));
                        pts.Add(new IwVector3d(0.4, 0.4, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 's': one twelve-point path from (0,0.05) round the lower right, across the
                // middle at y 0.25 and round the upper left, ending at (0.4,0.45).
                case 's':
                    {
                        pts.Add(new IwVector3d(0, 0.05, 0));
                        pts.Add(new IwVector3d(0.1, 0, 0));
                        pts.Add(new IwVector3d(0.3, 0, 0));
                        pts.Add(new IwVector3d(0.4, 0.05, 0));
                        pts.Add(new IwVector3d(0.4, 0.2, 0));
                        pts.Add(new IwVector3d(0.3, 0.25, 0));
                        pts.Add(new IwVector3d(0.1, 0.25, 0));
                        pts.Add(new IwVector3d(0, 0.3, 0));
                        pts.Add(new IwVector3d(0, 0.45, 0));
                        pts.Add(new IwVector3d(0.1, 0.5, 0));
                        pts.Add(new IwVector3d(0.3, 0.5, 0));
                        pts.Add(new IwVector3d(0.4, 0.45, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 't': a stem at x 0.2 rising to 0.7, above the lowercase height, crossed by a bar
                // at y 0.5.
                case 't':
                    {
                        pts.Add(new IwVector3d(0.2, 0, 0));
                        pts.Add(new IwVector3d(0.2, 0.7, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        pts.Add(new IwVector3d(0, 0.5, 0));
                        pts.Add(new IwVector3d(0.4, 0.5, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'u': a cup from the top left down and up to the top right, then a short second
                // stroke that extends the right side from y 0.1 down to the baseline.
                case 'u':
                    {
                        pts.Add(new IwVector3d(0, 0.5, 0));
                        pts.Add(new IwVector3d(0, 0.1, 0));
                        pts.Add(new IwVector3d(0.1, 0, 0));
                        pts.Add(new IwVector3d(0.3, 0, 0));
                        pts.Add(new IwVector3d(0.4, 0.1, 0));
                        pts.Add(new IwVector3d(0.4, 0.5, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        pts.Add(new IwVector3d(0.4, 0.1, 0));
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'v': a single V from both top corners of the lowercase box down to (0.2,0).
                case 'v':
                    {
                        pts.Add(new IwVector3d(0, 0.5, 0));
                        pts.Add(new IwVector3d(0.2, 0, 0));
                        pts.Add(new IwVector3d(0.4, 0.5, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'w': a double V with its bottoms at x 0.1 and 0.3.
                case 'w':
                    {
                        pts.Add(new IwVector3d(0, 0.5, 0));
                        pts.Add(new IwVector3d(0.1, 0, 0));
                        pts.Add(new IwVector3d(0.2, 0.5, 0));
                        pts.Add(new IwVector3d(0.3, 0, 0));
                        pts.Add(new IwVector3d(0.4, 0.5, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'x': the two diagonals of the lowercase box, drawn as separate strokes.
                case 'x':
                    {
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0.4, 0.5, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        pts.Add(new IwVector3d(0, 0.5, 0));
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'y': the 'u' cup continued in the same polyline down the right side to -0.4 and
                // hooking left to (0,-0.4); the right side between 0.1 and 0.5 is traced up and
                // then down again.
                case 'y':
                    {
                        pts.Add(new IwVector3d(0, 0.5, 0));
                        pts.Add(new IwVector3d(0, 0.1, 0));
                        pts.Add(new IwVector3d(0.1, 0, 0));
                        pts.Add(new IwVector3d(0.3, 0, 0));
                        pts.Add(new IwVector3d(0.4, 0.1, 0));
                        pts.Add(new IwVector3d(0.4, 0.5, 0));

                        pts.Add(new IwVector3d(0.4, -0.4, 0));
                        pts.Add(new IwVector3d(0.3, -0.5, 0));
                        pts.Add(new IwVector3d(0.1, -0.5, 0));
                        pts.Add(new IwVector3d(0, -0.4, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'z': one path along the top bar, diagonally from top right to bottom left, then
                // along the bottom bar.
                case 'z':
                    {
                        pts.Add(new IwVector3d(0, 0.5, 0));
                        pts.Add(new IwVector3d(0.4, 0.5, 0));
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'A': one path up to the apex (0.2,1) and down to (0.4,0), then back up the right
                // leg to (0.3,0.5) and across to (0.1,0.5) for the crossbar.
                case 'A':
                    {
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0.2, 1, 0));
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        pts.Add(new IwVector3d(0.3, 0.5, 0));
                        pts.Add(new IwVector3d(0.1, 0.5, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'B': two SemiCircleRight loops stacked, the lower at the cell origin and the
                // upper at y 0.5, each drawn as its own closed polyline.
                case 'B':
                    {
                        SemiCircleRight(new IwVector3d(0, 0, 0), pts);
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        SemiCircleRight(new IwVector3d(0, 0.5, 0), pts);
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'C': like 'c', but the left side rises to 0.9 so it spans full height, open on
                // the right between 0.1 and 0.9.
                case 'C':
                    {
                        pts.Add(new IwVector3d(0.4, 0.1, 0));
                        pts.Add(new IwVector3d(0.3, 0, 0));
                        pts.Add(new IwVector3d(0.1, 0, 0));
                        pts.Add(new IwVector3d(0, 0.1, 0));
                        pts.Add(new IwVector3d(0, 0.9, 0));
                        pts.Add(new IwVector3d(0.1, 1, 0));
                        pts.Add(new IwVector3d(0.3, 1, 0));
                        pts.Add(new IwVector3d(0.4, 0.9, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'D': a closed loop with a straight left side and chamfered right corners,
                // starting and ending at the origin.
                case 'D':
                    {
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0, 1, 0));
                        pts.Add(new IwVector3d(0.3, 1, 0));
                        pts.Add(new IwVector3d(0.4, 0.9, 0));
                        pts.Add(new IwVector3d(0.4, 0.1, 0));
                        pts.Add(new IwVector3d(0.3, 0, 0));
                        pts.Add(new IwVector3d(0, 0, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'E': one path with the bottom bar drawn right to left, up to the middle, out
                // along a shorter 0.3 middle bar and back, then up and across the top.
                case 'E':
                    {
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0, 0.5, 0));
                        pts.Add(new IwVector3d(0.3, 0.5, 0));
                        pts.Add(new IwVector3d(0, 0.5, 0));
                        pts.Add(new IwVector3d(0, 1, 0));
                        pts.Add(new IwVector3d(0.4, 1, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'F': the same path as 'E' without the bottom bar.
                case 'F':
                    {
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0, 0.5, 0));
                        pts.Add(new IwVector3d(0.3, 0.5, 0));
                        pts.Add(new IwVector3d(0, 0.5, 0));
                        pts.Add(new IwVector3d(0, 1, 0));
                        pts.Add(new IwVector3d(0.4, 1, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'G': starts at the inner bar (0.2,0.5), goes right and down, round the bottom,
                // up the left side and ends at the top right (0.4,0.9).
                case 'G':
                    {
                        pts.Add(new IwVector3d(0.2, 0.5, 0));
                        pts.Add(new IwVector3d(0.4, 0.5, 0));
                        pts.Add(new IwVector3d(0.4, 0.1, 0));
                        pts.Add(new IwVector3d(0.3, 0, 0));
                        pts.Add(new IwVector3d(0.1, 0, 0));
                        pts.Add(new IwVector3d(0, 0.1, 0));
                        pts.Add(new IwVector3d(0, 0.9, 0));
                        pts.Add(new IwVector3d(0.1, 1, 0));
                        pts.Add(new IwVector3d(0.3, 1, 0));
                        pts.Add(new IwVector3d(0.4, 0.9, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'H': two full-height stems and a bar at y 0.5, as three strokes.
                case 'H':
                    {
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0, 1, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        pts.Add(new IwVector3d(0.4, 1, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        pts.Add(new IwVector3d(0, 0.5, 0));
                        pts.Add(new IwVector3d(0.4, 0.5, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'I': bottom bar, centre stem and top bar, as three strokes.
                case 'I':
                    {
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        pts.Add(new IwVector3d(0.2, 0, 0));
                        pts.Add(new IwVector3d(0.2, 1, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        pts.Add(new IwVector3d(0, 1, 0));
                        pts.Add(new IwVector3d(0.4, 1, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'J': a hook whose left side rises only to 0.5 and whose right stem rises to full
                // height.
                case 'J':
                    {
                        pts.Add(new IwVector3d(0, 0.5, 0));
                        pts.Add(new IwVector3d(0, 0.1, 0));
                        pts.Add(new IwVector3d(0.1, 0, 0));
                        pts.Add(new IwVector3d(0.3, 0, 0));
                        pts.Add(new IwVector3d(0.4, 0.1, 0));
                        pts.Add(new IwVector3d(0.4, 1, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'K': a full-height stem plus two diagonals meeting it at (0,0.5) and reaching
                // the bottom and top right corners.
                case 'K':
                    {
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0, 1, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        pts.Add(new IwVector3d(0, 0.5, 0));
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        pts.Add(new IwVector3d(0, 0.5, 0));
                        pts.Add(new IwVector3d(0.4, 1, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'L': one path down the left side, along the baseline and up a short 0.1 turn at
                // the right.
                case 'L':
                    {
                        pts.Add(new IwVector3d(0, 1, 0));
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        pts.Add(new IwVector3d(0.4, 0.1, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'M': up the left side, down in a V to the middle (0.2,0.5), up to the top right
                // and down the right side.
                case 'M':
                    {
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0, 1, 0));
                        pts.Add(new IwVector3d(0.2, 0.5, 0));
                        pts.Add(new IwVector3d(0.4, 1, 0));
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'N': the same path as 'n' at full height: up the left, diagonally to the bottom
                // right, up the right side.
                case 'N':
                    {
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0, 1, 0));
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        pts.Add(new IwVector3d(0.4, 1, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'O': a closed chamfered loop over the full height, starting and ending at
                // (0.4,0.9); '0' and 'Q' reuse this outline.
                case 'O':
                    {
                        pts.Add(new IwVector3d(0.4, 0.9, 0));
                        pts.Add(new IwVector3d(0.4, 0.1, 0));
                        pts.Add(new IwVector3d(0.3, 0, 0));
                        pts.Add(new IwVector3d(0.1, 0, 0));
                        pts.Add(new IwVector3d(0, 0.1, 0));
                        pts.Add(new IwVector3d(0, 0.9, 0));
                        pts.Add(new IwVector3d(0.1, 1, 0));
                        pts.Add(new IwVector3d(0.3, 1, 0));
                        pts.Add(new IwVector3d(0.4, 0.9, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                case 'P':
                    {
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0, 0.5, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        SemiCircleRight(new IwVector3d(0, 0.5, 0), pts);
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'Q': the 'O' outline plus a separate short tail from (0.3,0.1) to the bottom
                // right corner.
                case 'Q':
                    {
                        pts.Add(new IwVector3d(0.4, 0.9, 0));
                        pts.Add(new IwVector3d(0.4, 0.1, 0));
                        pts.Add(new IwVector3d(0.3, 0, 0));
                        pts.Add(new IwVector3d(0.1, 0, 0));
                        pts.Add(new IwVector3d(0, 0.1, 0));
                        pts.Add(new IwVector3d(0, 0.9, 0));
                        pts.Add(new IwVector3d(0.1, 1, 0));
                        pts.Add(new IwVector3d(0.3, 1, 0));
                        pts.Add(new IwVector3d(0.4, 0.9, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        pts.Add(new IwVector3d(0.3, 0.1, 0));
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'R': the lower half of the stem, a leg from (0.2,0.5) to (0.4,0), then the upper
                // bowl from SemiCircleRight, whose left side supplies the upper half of the stem.
                case 'R':
                    {
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0, 0.5, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        pts.Add(new IwVector3d(0.2, 0.5, 0));
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        SemiCircleRight(new IwVector3d(0, 0.5, 0), pts);
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'S': the full-height counterpart of 's', from (0,0.1) round the lower right,
                // across the middle at y 0.5 and round the upper left to (0.4,0.9).
                case 'S':
                    {
                        pts.Add(new IwVector3d(0, 0.1, 0));
                        pts.Add(new IwVector3d(0.1, 0, 0));
                        pts.Add(new IwVector3d(0.3, 0, 0));
                        pts.Add(new IwVector3d(0.4, 0.1, 0));
                        pts.Add(new IwVector3d(0.4, 0.4, 0));
                        pts.Add(new IwVector3d(0.3, 0.5, 0));
                        pts.Add(new IwVector3d(0.1, 0.5, 0));
                        pts.Add(new IwVector3d(0, 0.6, 0));
                        pts.Add(new IwVector3d(0, 0.9, 0));
                        pts.Add(new IwVector3d(0.1, 1, 0));
                        pts.Add(new IwVector3d(0.3, 1, 0));
                        pts.Add(new IwVector3d(0.4, 0.9, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'T': a centre stem and a top bar.
                case 'T':
                    {
                        pts.Add(new IwVector3d(0.2, 0, 0));
                        pts.Add(new IwVector3d(0.2, 1, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        pts.Add(new IwVector3d(0, 1, 0));
                        pts.Add(new IwVector3d(0.4, 1, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'U': the 'u' shape at full height, with the same short second stroke down the
                // right side from 0.1 to 0.
                case 'U':
                    {
                        pts.Add(new IwVector3d(0, 1, 0));
                        pts.Add(new IwVector3d(0, 0.1, 0));
                        pts.Add(new IwVector3d(0.1, 0, 0));
                        pts.Add(new IwVector3d(0.3, 0, 0));
                        pts.Add(new IwVector3d(0.4, 0.1, 0));
                        pts.Add(new IwVector3d(0.4, 1, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        pts.Add(new IwVector3d(0.4, 0.1, 0));
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'V': a full-height V meeting at (0.2,0).
                case 'V':
                    {
                        pts.Add(new IwVector3d(0, 1, 0));
                        pts.Add(new IwVector3d(0.2, 0, 0));
                        pts.Add(new IwVector3d(0.4, 1, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'W': a full-height double V with its bottoms at x 0.1 and 0.3.
                case 'W':
                    {
                        pts.Add(new IwVector3d(0, 1, 0));
                        pts.Add(new IwVector3d(0.1, 0, 0));
                        pts.Add(new IwVector3d(0.2, 1, 0));
                        pts.Add(new IwVector3d(0.3, 0, 0));
                        pts.Add(new IwVector3d(0.4, 1, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'X': the two diagonals of the full cell.
                case 'X':
                    {
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0.4, 1, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        pts.Add(new IwVector3d(0, 1, 0));
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'Y': a stem from the baseline to the middle that continues to the top right,
                // then a separate arm from the top left to the middle.
                case 'Y':
                    {
                        pts.Add(new IwVector3d(0.2, 0, 0));
                        pts.Add(new IwVector3d(0.2, 0.5, 0));
                        pts.Add(new IwVector3d(0.4, 1, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        pts.Add(new IwVector3d(0, 1, 0));
                        pts.Add(new IwVector3d(0.2, 0.5, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // 'Z': one path along the top bar, the diagonal and the bottom bar.
                case 'Z':
                    {
                        pts.Add(new IwVector3d(0, 1, 0));
                        pts.Add(new IwVector3d(0.4, 1, 0));
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // '0': the 'O' loop plus a slash from the bottom left to the top right, which sets
                // it apart from 'O'.
                case '0':
                    {
                        pts.Add(new IwVector3d(0.4, 0.9, 0));
                        pts.Add(new IwVector3d(0.4, 0.1, 0));
                        pts.Add(new IwVector3d(0.3, 0, 0));
                        pts.Add(new IwVector3d(0.1, 0, 0));
                        pts.Add(new IwVector3d(0, 0.1, 0));
                        pts.Add(new IwVector3d(0, 0.9, 0));
                        pts.Add(new IwVector3d(0.1, 1, 0));
                        pts.Add(new IwVector3d(0.3, 1, 0));
                        pts.Add(new IwVector3d(0.4, 0.9, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0.4, 1, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // '1': a flag at the top into a stem at x 0.2, then a separate base bar.
                case '1':
                    {
                        pts.Add(new IwVector3d(0.1, 0.9, 0));
                        pts.Add(new IwVector3d(0.2, 1, 0));
                        pts.Add(new IwVector3d(0.2, 0, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // '2': one path with an arc at the top, the right side down to 0.5, a diagonal to
                // the bottom left and the bottom bar.
                case '2':
                    {
                        pts.Add(new IwVector3d(0, 0.9, 0));
                        pts.Add(new IwVector3d(0.1, 1, 0));
                        pts.Add(new IwVector3d(0.3, 1, 0));
                        pts.Add(new IwVector3d(0.4, 0.9, 0));
                        pts.Add(new IwVector3d(0.4, 0.5, 0));
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0.4, 0, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // '3': one path with the top arc, the right side down to a notch at (0.3,0.5), the
                // lower right side and the bottom arc ending at (0,0.1).
                case '3':
                    {
                        pts.Add(new IwVector3d(0, 0.9, 0));
                        pts.Add(new IwVector3d(0.1, 1, 0));
                        pts.Add(new IwVector3d(0.3, 1, 0));
                        pts.Add(new IwVector3d(0.4, 0.9, 0));
                        pts.Add(new IwVector3d(0.4, 0.6, 0));
                        pts.Add(new IwVector3d(0.3, 0.5, 0));
                        pts.Add(new IwVector3d(0.4, 0.4, 0));
                        pts.Add(new IwVector3d(0.4, 0.1, 0));
                        pts.Add(new IwVector3d(0.3, 0, 0));
                        pts.Add(new IwVector3d(0.1, 0, 0));
                        pts.Add(new IwVector3d(0, 0.1, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // '4': a stroke from the top left down to the middle and across, then a separate
                // vertical at x 0.2 from the baseline to 0.8.
                case '4':
                    {
                        pts.Add(new IwVector3d(0, 1, 0));
                        pts.Add(new IwVector3d(0, 0.5, 0));
                        pts.Add(new IwVector3d(0.4, 0.5, 0));
                        DrawPartialCharacter(point, scale, pts);

                        pts.ReSet();
                        pts.Add(new IwVector3d(0.2, 0, 0));
                        pts.Add(new IwVector3d(0.2, 0.8, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // '5': one path from (0,0) along the bottom, round the lower bowl, back along the
                // middle, up the left side and across the top.
                case '5':
                    {
                        pts.Add(new IwVector3d(0, 0, 0));
                        pts.Add(new IwVector3d(0.3, 0, 0));
                        pts.Add(new IwVector3d(0.4, 0.1, 0));
                        pts.Add(new IwVector3d(0.4, 0.4, 0));
                        pts.Add(new IwVector3d(0.3, 0.5, 0));
                        pts.Add(new IwVector3d(0, 0.5, 0));
                        pts.Add(new IwVector3d(0, 1, 0));
                        pts.Add(new IwVector3d(0.4, 1, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // '6': starts at the middle left, runs round the lower loop back to (0,0.4), then
                // up the left side into the top arc ending at (0.4,0.9).
                case '6':
                    {
                        pts.Add(new IwVector3d(0, 0.5, 0));
                        pts.Add(new IwVector3d(0, 0.1, 0));
                        pts.Add(new IwVector3d(0.1, 0, 0));
                        pts.Add(new IwVector3d(0.3, 0, 0));
                        pts.Add(new IwVector3d(0.4, 0.1, 0));
                        pts.Add(new IwVector3d(0.4, 0.4, 0));
                        pts.Add(new IwVector3d(0.3, 0.5, 0));
                        pts.Add(new IwVector3d(0.1, 0.5, 0));
                        pts.Add(new IwVector3d(0, 0.4, 0));
                        pts.Add(new IwVector3d(0, 0.9, 0));
                        pts.Add(new IwVector3d(0.1, 1, 0));
                        pts.Add(new IwVector3d(0.3, 1, 0));
                        pts.Add(new IwVector3d(0.4, 0.9, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // '7': a small hook at the top left, the top bar, then a diagonal to the bottom
                // left.
                case '7':
                    {
                        pts.Add(new IwVector3d(0, 0.9, 0));
                        pts.Add(new IwVector3d(0, 1, 0));
                        pts.Add(new IwVector3d(0.4, 1, 0));
                        pts.Add(new IwVector3d(0, 0, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // '8': one sixteen-point path. The upper loop closes at (0.3,0.5), and the lower
                // loop continues from there and ends at (0.1,0.5), on the middle segment both
                // loops share.
                case '8':
                    {
                        pts.Add(new IwVector3d(0.3, 0.5, 0));
                        pts.Add(new IwVector3d(0.4, 0.6, 0));
                        pts.Add(new IwVector3d(0.4, 0.9, 0));
                        pts.Add(new IwVector3d(0.3, 1, 0));
                        pts.Add(new IwVector3d(0.1, 1, 0));
                        pts.Add(new IwVector3d(0, 0.9, 0));
                        pts.Add(new IwVector3d(0, 0.6, 0));
                        pts.Add(new IwVector3d(0.1, 0.5, 0));
                        pts.Add(new IwVector3d(0.3, 0.5, 0));
                        pts.Add(new IwVector3d(0.4, 0.4, 0));
                        pts.Add(new IwVector3d(0.4, 0.1, 0));
                        pts.Add(new IwVector3d(0.3, 0, 0));
                        pts.Add(new IwVector3d(0.1, 0, 0));
                        pts.Add(new IwVector3d(0, 0.1, 0));
                        pts.Add(new IwVector3d(0, 0.4, 0));
                        pts.Add(new IwVector3d(0.1, 0.5, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // '9': starts at the bottom left, round the bottom, up the right side, over the
                // top, down the left side to the middle, then across at y 0.5 to the right side.
                case '9':
                    {
                        pts.Add(new IwVector3d(0, 0.1, 0));
                        pts.Add(new IwVector3d(0.1, 0, 0));
                        pts.Add(new IwVector3d(0.3, 0, 0));
                        pts.Add(new IwVector3d(0.4, 0.1, 0));
                        pts.Add(new IwVector3d(0.4, 0.9, 0));
                        pts.Add(new IwVector3d(0.3, 1, 0));
                        pts.Add(new IwVector3d(0.1, 1, 0));
                        pts.Add(new IwVector3d(0, 0.9, 0));
                        pts.Add(new IwVector3d(0, 0.6, 0));
                        pts.Add(new IwVector3d(0.1, 0.5, 0));
                        pts.Add(new IwVector3d(0.4, 0.5, 0));
                        DrawPartialCharacter(point, scale, pts);
                    }
                    break;
                // Any other character adds nothing, and no polyline call is made for it.
                default:
                    break;
            }

        }
        /// <summary>
        /// Draws characters left to right, moving the cell origin by scale/2 for each one. With
        /// scale 10 starting at (0,0,0), characters sit at x 0, 5, 10 and so on; each glyph is 4
        /// wide (0.4 × 10), leaving a 1-unit gap. Characters without a glyph still take a slot, and
        /// an empty string draws nothing.
        /// </summary>
        public void DrawString(string str, IwVector3d point, double scale)
        {
            IwVector3d newPt = point;
            foreach (char ch in str)
            {
                DrawCharacter(ch, newPt, scale);
                // The advance is added before DrawPartialCharacter applies textPlacement, so it
                // runs along that frame's x direction.
                newPt = newPt + new IwVector3d(scale / 2, 0, 0);
            }

        }
        /// <summary>
        /// Draws str from the origin of textPlace, then installs a new default IwAxis2Placement
        /// rather than the frame current before the call, so a frame set earlier with
        /// SetTextPlacement does not survive this call.
        /// </summary>
        public void DrawString(string str, IwAxis2Placement textPlace, double scale)
        {
            SetTextPlacement(textPlace);
            // IwVector3d.Zero puts the first character at the origin of textPlace.
            DrawString(str, IwVector3d.Zero, scale);
            IwAxis2Placement p1 = new IwAxis2Placement(false);
            SetTextPlacement(p1);
        }

        /// <summary>
        /// derived classes call this function to request scaling of sketch
        /// </summary>
        protected void PromptScaleSketch(double factor)
        {
            // Offers to scale the whole sketch only when it holds exactly one dimensional
            // constraint of the six kinds tested below. With none, or with two or more, nothing is
            // asked and the sketch is unchanged.
            IwTArray<IwSketchConstraint> constraints = new IwTArray<IwSketchConstraint>();
            SketchExec.Sketch.GetConstraints(constraints, false/*not external constraints*/);
            // Counting stops once it passes 1, because only the difference between none, exactly
            // one, and more than one matters.
            int counterOfScalableDimConstraints = 0;
            foreach (IwSketchConstraint constraint in constraints)
            {
                if (IwConstraintType.Length == constraint.ConstraintType ||
                    IwConstraintType.Angle == constraint.ConstraintType ||
                    IwConstraintType.LineCurveDistance == constraint.ConstraintType ||
                    IwConstraintType.Radius == constraint.ConstraintType ||
                    IwConstraintType.Diameter == constraint.ConstraintType ||
                    IwConstraintType.PointPointDistance == constraint.ConstraintType)
                {
                    ++counterOfScalableDimConstraints;

                    // Breaks at the second match: a sketch with Length, Radius and Angle
                    // constraints stops at Radius with the count at 2, and no prompt follows.
                    if (counterOfScalableDimConstraints > 1)
                        break;
                }
            }
            // A single Radius constraint plus any number of constraints of other types gives a
            // count of 1 and triggers the question.
            if (counterOfScalableDimConstraints == 1)
            {
                // Scaling happens only when DisplayQuestionMessage returns true; the question text
                // and "Yes" are passed to it, and declining leaves the sketch as it was.
                if (GlobalFramework.UICallback.DisplayQuestionMessage("Do you want to scale the whole sketch?", "Yes"))
                {
                    // factor is passed through unchanged from the derived class that called this
                    // method.
                    SketchExec.Sketch.ScaleByFactor(factor);
                }
            }

        }
        #endregion
    }
}
