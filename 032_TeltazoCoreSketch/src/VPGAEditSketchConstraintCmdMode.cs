/*
 * Runs an interactive sketch mode that lets the user pick a length, distance, radius, diameter,
 * fix or angle constraint and change its value, and also draws text as stroked polylines in a
 * built-in vector font. MouseMove keeps one hovered pick in SelectedPoints, and MouseUp looks for
 * a matching constraint on the hit edge, vertex or constraint. It loads that constraint's ID and
 * value into the current command, sends the command and resets the selection through Accept.
 * BeginMode must run first, since it creates the command, subscribes OnCommandPropChange to it and
 * shows it in the property grid; EndMode disposes it. The text helpers share the textPlacement
 * field: DrawPartialCharacter applies it to every glyph point, and the placement overload of
 * DrawString sets it and then replaces it.
 */
using System.ComponentModel;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGAGraphManager;

namespace Teltazo.CoreSketch
{
    /// <summary>
    /// Edit-constraint mode built on the point-collection mode base. In this class's own handlers,
    /// SelectedPoints holds at most the hovered pick, plus a second copy of it for a moment in
    /// MouseUp before Accept clears the list.
    /// </summary>
    public class VPGAEditSketchConstraintCmdMode : VPGATopLevelObjects.VPGAAbstractPointCollectionCmdMode
    {
        /// <summary>
        /// Coordinate system applied to every glyph point in DrawPartialCharacter. It starts as a
        /// new IwAxis2Placement(false), and the placement overload of DrawString puts that same
        /// kind of value back after it draws.
        /// </summary>
        private IwAxis2Placement textPlacement = new IwAxis2Placement(false);
        /// <summary>
        /// The command being edited, set only through the CurrentCommand setter. Dist and
        /// Constraint_ID read and write straight through it, so they fail with a null reference
        /// while it is null.
        /// </summary>
        private EditSketchConstraintCmd editSketchConstraintCmd;
        /// <summary>
        /// When true, OnCommandPropChange ignores every notification, so Dist changes stay in the
        /// command and are not copied into the sketch constraint.
        /// </summary>
        public bool PropertyChangeNotificationTurnedOff = false;

        //Constructor:
        //============
        public VPGAEditSketchConstraintCmdMode()
        {
            // Prompt stored in an inherited field. RequirePickEdges and FirstPoint below are also
            // inherited flags, and Accept sets FirstPoint back to true after each edit.
            oneSelectedPointsPrompt = "Edit Constraint:\nClick a length or distance constraint.";

            this.RequirePickEdges = true;
            this.FirstPoint = true;
        }

        public override bool HasCommandFocusLocked()
        {
            return false;
        }

        /// <summary>
        /// Always true. MouseUp resets the selection through Accept after each edit instead of
        /// ending the mode, so one constraint after another can be picked while the mode stays
        /// active.
        /// </summary>
        public override bool IsStickyCommand()
        {
            return true;
        }

        /// <summary>
        /// Only records that the button is down. Picking happens in MouseMove and the edit starts
        /// in MouseUp, so a press without a release does nothing else.
        /// </summary>
        public override void MouseDown(object sender, VPGATopLevelObjects.IwMouseData mData)
        {
            this.MouseIsDown = true;
        }

        /// <summary>
        /// Finishes one edit. With a selection it clears SelectedPoints, arms FirstPoint again and
        /// invalidates the sketch object before repainting; with nothing selected it only repaints.
        /// MouseUp calls this right after adding a point, so on that path the first branch is
        /// always taken.
        /// </summary>
        public override void Accept()
        {
            if (SelectedPoints.Size > 0)
            {
                SelectedPoints.ReSet();
                this.FirstPoint = true;
                this.SketchObject.Invalidate(ValidationTypes.AllTypes);
                Global.RepaintAllViews();
            }
            else
            {
                Global.RepaintAllViews();
            }
        }

        #region Text Rendering

        /// <summary>
        /// Stores the coordinate system DrawPartialCharacter uses for every following glyph until
        /// it is set again.
        /// </summary>
        public void SetTextPlacement(IwAxis2Placement textSystem)
        {
            textPlacement = textSystem;
        }

        /// <summary>
        /// Appends a closed D-shaped loop, 0.4 wide and 0.5 tall in glyph units, whose flat side
        /// runs up from point. 'B' stacks two of these loops, and 'P' and 'R' put one on the upper
        /// half. It appends to pts instead of replacing it, so callers reset the array first.
        /// </summary>
        public void SemiCircleRight(IwVector3d point, IwTArray<IwVector3d> pts)
        {
            pts.Add(point + new IwVector3d(0, 0, 0));
            pts.Add(point + new IwVector3d(0, 0.5, 0));
            pts.Add(point + new IwVector3d(0.3, 0.5, 0));
            pts.Add(point + new IwVector3d(0.4, 0.4, 0));
            pts.Add(point + new IwVector3d(0.4, 0.1, 0));
            pts.Add(point + new IwVector3d(0.3, 0, 0));
            pts.Add(point + new IwVector3d(0, 0, 0));
        }

        /// <summary>
        /// Draws one stroke of a glyph. Each point is scaled and shifted in text-local space, then
        /// mapped through textPlacement, and the points are drawn as a polyline in the platform's
        /// default constraint colour. For example, with offset (2,3,0) and scale 10, glyph point
        /// (0.4,1,0) becomes (6,13,0) before the placement transform. The array is overwritten in
        /// place, so callers must ReSet it before adding the next stroke.
        /// </summary>
        public void DrawPartialCharacter(IwVector3d offset,
                                         double scale,
                                         IwTArray<IwVector3d> pts)
        {
            for (int i = 0; i < pts.Size; i++)
            {
                // Scaling is done about the glyph origin before the offset is added, so the offset
                // is in text-local units and is not itself scaled.
                pts[i] = offset + scale * pts[i];
                // The placement transform comes last, so moving or rotating the placement moves
                // the whole string, character spacing included.
                pts[i] = textPlacement.TransformPoint(pts[i]);
            }

            // The scale is passed to the viewport call as well as being applied to the points
            // above.
            VPGATopLevelObjects.Global.ActiveViewport.DrawScreenSpacePolyline(pts, scale,
              VPGATopLevelObjects.Global.PlatformSettings.SketchConstraintDefaultColor, false);
        }

        /// <summary>
        /// Draws a 0.1 by 0.1 square in glyph units as a dot. localOrigin is added before scaling,
        /// so it is a glyph-unit position, while point is the character's text-local offset and is
        /// passed on unscaled. With localOrigin (0.15,0,0), the square spans x 0.15 to 0.25,
        /// centred in the 0.4-wide cell.
        /// </summary>
        public void DrawDot(IwVector3d localOrigin, IwVector3d point, double scale)
        {
            // Its own array keeps the dot separate from any stroke the caller is building in its
            // array.
            IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();

            pts.Add(localOrigin + new IwVector3d(0, 0, 0));
            pts.Add(localOrigin + new IwVector3d(0.1, 0, 0));
            pts.Add(localOrigin + new IwVector3d(0.1, 0.1, 0));
            pts.Add(localOrigin + new IwVector3d(0, 0.1, 0));
            pts.Add(localOrigin + new IwVector3d(0, 0, 0));

            DrawPartialCharacter(point, scale, pts);
        }

        /// <summary>
        /// Draws the closed bowl shared by 'a', 'b', 'd', 'g', 'o', 'p' and 'q'. It is an octagon
        /// 0.4 wide and 0.5 tall sitting on the baseline, and it starts and ends at (0.3,0.5) so
        /// the outline closes. It uses its own array, so the caller adds its stem or tail strokes
        /// after this returns.
        /// </summary>
        public void DrawLowerCircle(IwVector3d point, double scale)
        {
            IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();

            pts.Add(new IwVector3d(0.30000, 0.50000, 0));
            pts.Add(new IwVector3d(0.40000, 0.40000, 0));

            pts.Add(new IwVector3d(0.40000, 0.10000, 0));
            pts.Add(new IwVector3d(0.30000, 0.00000, 0));

            pts.Add(new IwVector3d(0.10000, 0.00000, 0));
            pts.Add(new IwVector3d(0.00000, 0.10000, 0));

            pts.Add(new IwVector3d(0.00000, 0.40000, 0));
            pts.Add(new IwVector3d(0.10000, 0.50000, 0));

            pts.Add(new IwVector3d(0.30000, 0.50000, 0));

            DrawPartialCharacter(point, scale, pts);
        }

        /// <summary>
        /// Draws one character as up to three polyline strokes; most glyphs span x 0 to 0.4 and y 0
        /// to 1 in glyph units, and descenders reach y -0.5. The supported characters are the
        /// digits, A to Z, a to z, comma, period, hyphen and both parentheses. Any other character,
        /// including a space, falls to the default case and draws nothing, though DrawString still
        /// advances past it.
        /// </summary>
        public void DrawCharacter(char ch, IwVector3d point, double scale)
        {
            // One scratch array is reused for each stroke. Every case that draws more than one
            // stroke calls ReSet between strokes, because DrawPartialCharacter leaves transformed
            // points in the array.
            IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();

            switch (ch)
            {
                // The zero is the 'O' outline plus a diagonal slash from (0,0) to (0.4,1), drawn
                // as a second stroke.
                case '0':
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
                    break;
                case '1':
                    pts.Add(new IwVector3d(0.1, 0.9, 0));
                    pts.Add(new IwVector3d(0.2, 1, 0));
                    pts.Add(new IwVector3d(0.2, 0.0, 0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case '2':
                    pts.Add(new IwVector3d(0, 0.9, 0));
                    pts.Add(new IwVector3d(0.1, 1, 0));
                    pts.Add(new IwVector3d(0.3, 1, 0));
                    pts.Add(new IwVector3d(0.4, 0.9, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case '3':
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
                    break;
                case '4':
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.2, 0, 0));
                    pts.Add(new IwVector3d(0.2, 0.8, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case '5':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0.3, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0.1, 0));
                    pts.Add(new IwVector3d(0.4, 0.4, 0));
                    pts.Add(new IwVector3d(0.3, 0.5, 0));
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case '6':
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
                    break;
                case '7':
                    pts.Add(new IwVector3d(0, 0.9, 0));
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    pts.Add(new IwVector3d(0, 0, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case '8':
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
                    break;
                case '9':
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
                    break;
                // 'A' is one stroke: up the left leg, down the right leg, then back up that leg to
                // (0.3,0.5) and across to (0.1,0.5) for the crossbar. The repeated (0.4,0) adds a
                // zero-length segment.
                case 'A':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0.2, 1, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    pts.Add(new IwVector3d(0.3, 0.5, 0));
                    pts.Add(new IwVector3d(0.1, 0.5, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                // Two stacked bowls, the lower at y 0 and the upper at y 0.5, share the left edge,
                // so no separate stem is drawn.
                case 'B':
                    SemiCircleRight(new IwVector3d(0, 0, 0), pts);
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    SemiCircleRight(new IwVector3d(0, 0.5, 0), pts);
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'C':
                    pts.Add(new IwVector3d(0.4, 0.1, 0));
                    pts.Add(new IwVector3d(0.30000, 0.00000, 0));
                    pts.Add(new IwVector3d(0.10000, 0.00000, 0));
                    pts.Add(new IwVector3d(0.00000, 0.10000, 0));
                    pts.Add(new IwVector3d(0, 0.9, 0));
                    pts.Add(new IwVector3d(0.1, 1, 0));
                    pts.Add(new IwVector3d(0.3, 1, 0));
                    pts.Add(new IwVector3d(0.4, 0.9, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'D':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.3, 1, 0));
                    pts.Add(new IwVector3d(0.4, 0.9, 0));
                    pts.Add(new IwVector3d(0.4, 0.1, 0));
                    pts.Add(new IwVector3d(0.3, 0, 0));
                    pts.Add(new IwVector3d(0, 0, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                // 'E' and 'F' stay single strokes by running out along the middle bar to (0.3,0.5)
                // and back over it before continuing up the stem.
                case 'E':
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0.3, 0.5, 0));
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'F':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0.3, 0.5, 0));
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'G':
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
                    break;
                case 'H':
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
                    break;
                case 'I':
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
                    break;
                case 'J':
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0, 0.1, 0));
                    pts.Add(new IwVector3d(0.1, 0, 0));
                    pts.Add(new IwVector3d(0.3, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0.1, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'K':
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
                    break;
                case 'L':
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.00000, 0.00000, 0));
                    pts.Add(new IwVector3d(0.40000, 0.00000, 0));
                    pts.Add(new IwVector3d(0.40000, 0.10000, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'M':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.2, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'N':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'O':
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
                    break;
                // 'P' draws the lower half of the stem, then the upper bowl, whose flat side
                // supplies the upper half of the stem.
                case 'P':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    SemiCircleRight(new IwVector3d(0, 0.5, 0), pts);
                    DrawPartialCharacter(point, scale, pts);
                    break;
                // 'Q' is the 'O' outline plus a short tail at the lower right, drawn as a second
                // stroke.
                case 'Q':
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
                    break;
                // 'R' is 'P' plus a leg from (0.2,0.5) down to the bottom right corner.
                case 'R':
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
                    break;
                case 'S':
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
                    break;
                case 'T':
                    pts.Add(new IwVector3d(0.2, 0, 0));
                    pts.Add(new IwVector3d(0.2, 1, 0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                // The second stroke of 'U', and likewise of 'u', is a short spur below the right
                // side, from y 0.1 down to the baseline.
                case 'U':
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
                    break;
                case 'V':
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.2, 0, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'W':
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.1, 0, 0));
                    pts.Add(new IwVector3d(0.2, 1, 0));
                    pts.Add(new IwVector3d(0.3, 0, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'X':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'Y':
                    pts.Add(new IwVector3d(0.2, 0, 0));
                    pts.Add(new IwVector3d(0.2, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.2, 0.5, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'Z':
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                // The comma is a dot at x 0.2 to 0.3 with a tail from (0.3,0) down to (0.15,-0.2),
                // below the baseline.
                case ',':
                    DrawDot(new IwVector3d(0.2, 0, 0), point, scale);
                    pts.Add(new IwVector3d(0.3, 0, 0));
                    pts.Add(new IwVector3d(0.15, -0.2, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case '(':
                    pts.Add(new IwVector3d(0.2, 0, 0));
                    pts.Add(new IwVector3d(0.05, 0.2, 0));
                    pts.Add(new IwVector3d(0, 0.4, 0));
                    pts.Add(new IwVector3d(0, 0.6, 0));
                    pts.Add(new IwVector3d(0.05, 0.8, 0));
                    pts.Add(new IwVector3d(0.2, 1, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case ')':
                    pts.Add(new IwVector3d(0.2, 0, 0));
                    pts.Add(new IwVector3d(0.35, 0.2, 0));
                    pts.Add(new IwVector3d(0.4, 0.4, 0));
                    pts.Add(new IwVector3d(0.4, 0.6, 0));
                    pts.Add(new IwVector3d(0.35, 0.8, 0));
                    pts.Add(new IwVector3d(0.2, 1, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case '-':
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case '.':
                    DrawDot(new IwVector3d(0.15, 0, 0), point, scale);
                    break;
                // Lowercase letters with a bowl draw DrawLowerCircle first and then only their
                // stem or tail in pts. 'a' adds a right stem up to the x-height, 'b' a full-height
                // left stem and 'd' a full-height right stem.
                case 'a':
                    DrawLowerCircle(point, scale);
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'b':
                    DrawLowerCircle(point, scale);
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0, 1, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'c':
                    pts.Add(new IwVector3d(0.4, 0.1, 0));
                    pts.Add(new IwVector3d(0.3, 0, 0));
                    pts.Add(new IwVector3d(0.1, 0, 0));
                    pts.Add(new IwVector3d(0, 0.1, 0));
                    pts.Add(new IwVector3d(0, 0.4, 0));
                    pts.Add(new IwVector3d(0.1, 0.5, 0));
                    pts.Add(new IwVector3d(0.3, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 0.4, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'd':
                    DrawLowerCircle(point, scale);
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'e':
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
                    break;
                case 'f':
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
                    break;
                // 'g' and 'q' hang a tail from the bowl's right side down to y -0.5. The 'q' tail
                // turns right and reaches x 0.7, past the 0.5 advance that DrawString uses, so it
                // reaches into the next character's cell.
                case 'g':
                    DrawLowerCircle(point, scale);
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, -0.4, 0));
                    pts.Add(new IwVector3d(0.3, -0.5, 0));
                    pts.Add(new IwVector3d(0.1, -0.5, 0));
                    pts.Add(new IwVector3d(0, -0.4, 0));
                    pts.Add(new IwVector3d(0, -0.3, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'h':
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
                    break;
                // 'i' and 'j' put their dots at y 0.6, just above the 0.5 x-height; the 'j' dot
                // spans x 0.3 to 0.4, over its stem at x 0.4.
                case 'i':
                    pts.Add(new IwVector3d(0.2, 0, 0));
                    pts.Add(new IwVector3d(0.2, 0.5, 0));
                    DrawPartialCharacter(point, scale, pts);
                    DrawDot(new IwVector3d(0.15, 0.6, 0), point, scale);
                    break;
                case 'j':
                    pts.Add(new IwVector3d(0, -0.3, 0));
                    pts.Add(new IwVector3d(0, -0.4, 0));
                    pts.Add(new IwVector3d(0.1, -0.5, 0));
                    pts.Add(new IwVector3d(0.3, -0.5, 0));
                    pts.Add(new IwVector3d(0.4, -0.4, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    DrawPartialCharacter(point, scale, pts);
                    DrawDot(new IwVector3d(0.3, 0.6, 0), point, scale);
                    break;
                case 'k':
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
                    break;
                case 'l':
                    pts.Add(new IwVector3d(0.1, 1, 0));
                    pts.Add(new IwVector3d(0.2, 1, 0));
                    pts.Add(new IwVector3d(0.2, 0, 0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'm':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0.2, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'n':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'o':
                    DrawLowerCircle(point, scale);
                    break;
                // The 'p' stem runs from the top of the bowl down to y -0.5.
                case 'p':
                    DrawLowerCircle(point, scale);
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0, -0.5, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'q':
                    DrawLowerCircle(point, scale);
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, -0.4, 0));
                    pts.Add(new IwVector3d(0.5, -0.5, 0));
                    pts.Add(new IwVector3d(0.6, -0.5, 0));
                    pts.Add(new IwVector3d(0.7, -0.4, 0));
                    pts.Add(new IwVector3d(0.7, -0.3, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'r':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 0.4, 0));
                    pts.Add(new IwVector3d(0.1, 0.5, 0));
                    pts.Add(new IwVector3d(0.3, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 0.4, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                // 's' uses its own heights of 0.05, 0.25 and 0.45 to fit the S shape within the
                // 0.5 x-height.
                case 's':
                    pts.Add(new IwVector3d(0, 0.050000, 0));
                    pts.Add(new IwVector3d(0.100000, 0.000000, 0));
                    pts.Add(new IwVector3d(0.300000, 0.000000, 0));
                    pts.Add(new IwVector3d(0.400000, 0.050000, 0));
                    pts.Add(new IwVector3d(0.400000, 0.200000, 0));
                    pts.Add(new IwVector3d(0.300000, 0.250000, 0));
                    pts.Add(new IwVector3d(0.100000, 0.250000, 0));
                    pts.Add(new IwVector3d(0.000000, 0.300000, 0));
                    pts.Add(new IwVector3d(0.000000, 0.450000, 0));
                    pts.Add(new IwVector3d(0.100000, 0.500000, 0));
                    pts.Add(new IwVector3d(0.300000, 0.500000, 0));
                    pts.Add(new IwVector3d(0.400000, 0.450000, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 't':
                    pts.Add(new IwVector3d(0.2, 0, 0));
                    pts.Add(new IwVector3d(0.2, 0.7, 0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.0000, 0.50000, 0));
                    pts.Add(new IwVector3d(0.40000, 0.50000, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'u':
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
                    break;
                case 'v':
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0.2, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'w':
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0.1, 0, 0));
                    pts.Add(new IwVector3d(0.2, 0.5, 0));
                    pts.Add(new IwVector3d(0.3, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'x':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;
                case 'y':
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
                    break;
                case 'z':
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    DrawPartialCharacter(point, scale, pts);
                    break;

                // Unlisted characters draw nothing and raise no error.
                default:
                    break;
            }
        }

        /// <summary>
        /// Draws str left to right from point, a text-local position, advancing x by half the scale
        /// for each character. A glyph is 0.4 times the scale wide, so 0.1 times the scale is left
        /// between letters. For "AB" at the origin with scale 2, 'A' spans x 0 to 0.8 and 'B'
        /// starts at x 1. An empty string draws nothing.
        /// </summary>
        public void DrawString(string str, IwVector3d point, double scale)
        {
            // diff is the running origin of the current character.
            IwVector3d diff = point;

            foreach (char c in str)
            {
                DrawCharacter(c, diff, scale);
                // Every character advances, including those DrawCharacter does not draw, so a
                // space leaves an empty cell.
                diff = diff + new IwVector3d(scale / 2.0, 0, 0);
            }
        }

        /// <summary>
        /// Draws str in the given coordinate system: it installs the placement, draws from the
        /// local origin, then puts back a new IwAxis2Placement(false) so later drawing is not moved
        /// by it. If drawing throws, that last step is skipped and textPlacement keeps textPlace.
        /// </summary>
        public void DrawString(string str, IwAxis2Placement textPlace, double scale)
        {
            this.SetTextPlacement(textPlace);
            this.DrawString(str, IwVector3d.Zero, scale);
            IwAxis2Placement identity = new IwAxis2Placement(false);
            this.SetTextPlacement(identity);
        }
        #endregion

        /// <summary>
        /// Exposes the edit command. The setter keeps only an EditSketchConstraintCmd, so a command
        /// of any other type leaves the field null. Each non-null assignment adds one more
        /// OnCommandPropChange subscription.
        /// </summary>
        public AbstractSketchingCmd CurrentCommand
        {
            get
            {
                return editSketchConstraintCmd;
            }
            set
            {
                editSketchConstraintCmd = value as VPGASubObjectCommands.EditSketchConstraintCmd;
                if (editSketchConstraintCmd != null)
                {
                    editSketchConstraintCmd.PropertyChanged += OnCommandPropChange;
                }
            }
        }

        /// <summary>
        /// Passes straight through to the command's Dist. MouseUp sets it to load a constraint's
        /// value. If the command reports the change as PropertyChanged "Dist", OnCommandPropChange
        /// copies the value into the sketch constraint whose ID is in Constraint_ID.
        /// </summary>
        public SolidsSharp.Core.Distance Dist
        {
            get { return editSketchConstraintCmd.Dist; }
            set
            {
                editSketchConstraintCmd.Dist = value;
            }
        }

        /// <summary>
        /// Passes straight through to the command's ConstraintID. MouseUp sets it before Dist, so
        /// any change notification raised by the Dist setter finds the new constraint and not the
        /// one edited before.
        /// </summary>
        public int Constraint_ID
        {
            get { return editSketchConstraintCmd.ConstraintID; }
            set { editSketchConstraintCmd.ConstraintID = value; }
        }

        /// <summary>
        /// Handler subscribed by the CurrentCommand setter. When the "Dist" property changes, it
        /// looks up the constraint by Constraint_ID and overwrites that constraint's value with the
        /// distance in units. It ignores any other property name, and it writes nothing while there
        /// is no command or notifications are turned off.
        /// </summary>
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (CurrentCommand == null)
                return;
            if (PropertyChangeNotificationTurnedOff) // We have sent the command, but the graph hasn't been built yet.
                return;

            // Only the property name is compared, exactly; the sender is not checked.
            if (propChangeArg.PropertyName == "Dist")
            {
                // The value comes from the command's Dist, not from the event arguments.
                SketchExec.Sketch.GetConstraintFromID(Constraint_ID).Value = Dist.DistanceInUnits;
            }
        }

        /// <summary>
        /// Text describing the mode. string.Format is given no arguments and the text has no
        /// braces, so it is returned as written.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Edit Constraint:\n" +
                                "   Click a length or distance constraint to change its value.\n" +
                                "    Right Click to end");
        }

        /// <summary>
        /// Starts an edit when the button is released over a pick, and acts only when MouseMove has
        /// left exactly one selected point; a pick with no object hit clears the selection. The
        /// picked sub-object is tried as an edge, then as a vertex, then as a constraint itself.
        /// The first constraint of an accepted type is loaded into the command, the pick is added
        /// to SelectedPoints, the command is sent and Accept resets the mode for the next pick.
        /// </summary>
        public override void MouseUp(object sender, VPGATopLevelObjects.IwMouseData mData)
        {
            this.MouseIsDown = false;

            if (SelectedPoints.Size == 1)
            {
                IwSelectedPoint selectedPointInfo = SelectedPoints.FirstElement;
                if (selectedPointInfo.objectHit != null)
                {
                    IwSketchEdge iwEdge = selectedPointInfo.subObjectHit as IwSketchEdge;
                    // The else branch below is taken for an edge that has no constraints as well
                    // as for hits that are not edges.
                    if (iwEdge != null && iwEdge.SketchConstraints.Size > 0)
                    {
                        foreach (IwSketchConstraint iwSCons in iwEdge.SketchConstraints)
                        {
                            // Constraints are scanned in the edge's order, and only the first of
                            // these types, or an Angle below, is edited; break stops the loop
                            // after one edit. If every constraint on the edge is of another type,
                            // nothing happens and the selection is kept.
                            if (iwSCons.ConstraintType == IwConstraintType.Distance ||
                                iwSCons.ConstraintType == IwConstraintType.Length ||
                                iwSCons.ConstraintType == IwConstraintType.Diameter ||
                                iwSCons.ConstraintType == IwConstraintType.Radius ||
                                iwSCons.ConstraintType == IwConstraintType.Fix)
                            {
                                // The order matters: Constraint_ID first, then Dist, then
                                // SendCommand, which needs the command filled in, then Accept,
                                // which clears the selection.
                                this.Constraint_ID = iwSCons.UniqueId;
                                this.Dist = new SolidsSharp.Core.Distance(iwSCons.Value);

                                // This adds the same pick a second time, so SelectedPoints holds
                                // two entries until Accept resets it.
                                this.SelectedPoints.Add(selectedPointInfo);
                                this.SendCommand();
                                this.Accept();
                                break;
                            }
                            else if (iwSCons.ConstraintType == IwConstraintType.Angle)
                            {
                                // For an angle the ID is set and Dist is loaded with the
                                // constraint's own current value.
                                this.Constraint_ID = iwSCons.UniqueId;
                                this.Dist = new SolidsSharp.Core.Distance(iwSCons.Value);

                                this.SelectedPoints.Add(selectedPointInfo);
                                this.SendCommand();
                                this.Accept();
                                break;
                            }
                        }
                    }
                    else
                    {
                        // On a picked vertex, only radius and diameter constraints are edited; any
                        // other constraints on it are skipped.
                        IwSketchVertex iwPoint = selectedPointInfo.subObjectHit as IwSketchVertex;
                        if (iwPoint != null && iwPoint.SketchConstraints.Size > 0)
                        {
                            foreach (IwSketchConstraint iwSCons in iwPoint.SketchConstraints)
                            {
                                if (iwSCons.ConstraintType == IwConstraintType.Radius ||
                                    iwSCons.ConstraintType == IwConstraintType.Diameter)
                                {
                                    this.Constraint_ID = iwSCons.UniqueId;
                                    this.Dist = new SolidsSharp.Core.Distance(iwSCons.Value);

                                    this.SelectedPoints.Add(selectedPointInfo);
                                    this.SendCommand();
                                    this.Accept();
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // A direct hit on a constraint is edited whatever its type, because no
                            // type check is made on this path.
                            IwSketchConstraint iwSCons = selectedPointInfo.subObjectHit as IwSketchConstraint;
                            if (iwSCons != null)
                            {
                                this.Constraint_ID = iwSCons.UniqueId;
                                this.Dist = new SolidsSharp.Core.Distance(iwSCons.Value);

                                this.SelectedPoints.Add(selectedPointInfo);
                                this.SendCommand();
                                this.Accept();
                            }
                        }
                    }
                }
                else
                {
                    // Nothing was hit, so the hover pick is dropped and the next MouseMove starts
                    // a fresh one.
                    SelectedPoints.ReSet();
                }
            }
        }

        /// <summary>
        /// Tracks the hover pick. It clears the global selection hits, locates the
        /// constraint-filtered item under the cursor and stores it as the only entry, adding it
        /// when the list is empty and replacing the last entry otherwise. The cursor coordinates
        /// are truncated to whole pixels by the int casts.
        /// </summary>
        public override void MouseMove(object sender, VPGATopLevelObjects.IwMouseData mData)
        {
            Global.ClearSelectionHits();
            IwSelectionType pickType = IwSelectionType.Locate;

            IwSelectedPoint thePointHit = VPGATopLevelObjects.Selection.PickPoint((int)mData.X, (int)mData.Y,
                IwSubObjectFilterType.Constraint, pickType, Global.ActiveViewport);

            if (SelectedPoints.Size == 0)
                SelectedPoints.Add(thePointHit);
            else
                SelectedPoints.LastElement = thePointHit;
        }

        /// <summary>
        /// Sends the filled-in command, then invalidates both the sketch executor and the sketch
        /// object before repainting, so the views draw the edited value. It uses CurrentCommand
        /// without a null check, so BeginMode must already have created one.
        /// </summary>
        public override void SendCommand()
        {
            CurrentCommand.Send();
            this.SketchExec.Invalidate(ValidationTypes.AllTypes);
            this.SketchObject.Invalidate(ValidationTypes.AllTypes);
            Global.RepaintAllViews();
            this.MouseIsDown = false;
        }

        /// <summary>
        /// Creates the command only the first time the mode begins and reuses it after that. The
        /// assignment goes through the CurrentCommand setter, which subscribes OnCommandPropChange.
        /// </summary>
        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            if (CurrentCommand == null)
                CurrentCommand = new EditSketchConstraintCmd(this.SketchExec, -1);

            // Stores in the inherited field the size of one pixel in world space, measured at the
            // world origin.
            dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(IwVector3d.Zero);
            // Shows the command in the property grid; changes to its Dist there reach the sketch
            // through OnCommandPropChange if the command raises that notification.
            GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);
        }

        /// <summary>
        /// Tears down the mode. It runs the base handling first, then points the property grid back
        /// at the editing object, which becomes null if that object is not a VPGASketchObject. It
        /// then disposes and drops the command, so the next BeginMode creates a new one, and
        /// finally clears the selection.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            base.EndMode(cancelCommand);
            GlobalFramework.UICallback.SetPropertyGridObject(GlobalFramework.UICallback.GetEditingObject()
                as VPGATopLevelObjects.VPGASketchObject);

            if (CurrentCommand != null)
            {
                CurrentCommand.Dispose();
                CurrentCommand = null;
            }

            SelectedPoints.ReSet();
        }
    }
}
