/*
 * Builds single characters out of hard-coded line geometry. DrawCharacter picks a character's
 * shape in a switch, builds each stroke as an ordered list of 3D points in a small local cell with
 * z always zero, and passes each list, together with the caller's insertion point and scale, to
 * DrawPartialCharacter. Some shapes come partly or wholly from the helpers DrawDot,
 * DrawLowerCircle and SemiCircleRight instead of listed points. One point list is shared by all
 * strokes of a character and is reset between them. A character with no case produces no geometry.
 */
using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Sketch
{
    public partial class IwConstraintOrDimensionAbstract : IwSketchSubObject
    {
        #region Methods
        /// <summary>
        /// Takes the character, an insertion point and a scale. The glyph coordinates are never
        /// combined with point or scale here; every helper call receives both unchanged, so
        /// placement and sizing happen in those helpers. For most glyphs, x runs from 0 to 0.4.
        /// Most capitals and digits reach y 1.0, lowercase bodies reach y 0.5, and descenders go
        /// down to y -0.5. Matching is exact and case-sensitive. Any char without a case, including
        /// a space, leaves the switch with nothing drawn and no error.
        /// </summary>
        public void DrawCharacter(Char ch, IwVector3d point, double scale)
        {
            // A single list serves every stroke of the chosen character. It starts empty on each
            // call, so the first stroke of each case needs no reset.
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();

            // Each case ends in break, so exactly one glyph is built per call. Where a helper such
            // as DrawLowerCircle or DrawDot is called first, the point list is still empty when
            // the following stroke's points are added.
            switch (ch)
            {
                // Hash made of four two-point strokes: two slanted uprights, (0,0)-(0.2,1) and
                // (0.8,0)-(1,1), then crossbars at y 0.3 (x 0 to 0.9) and y 0.7 (x 0.1 to 1.0).
                // The crossbars are shifted 0.1 apart to follow the slant. This glyph spans x 0 to
                // 1.0, well beyond the 0.4 width of the letters.
                case '#':
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.2, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    // Every multi-stroke case calls ReSet after passing a stroke on and before
                    // adding the next stroke's points. Without this step, a new stroke added to
                    // the list would follow the earlier stroke's points in the same list.
                    points.ReSet();
                    points.Add(new IwVector3d(0.8, 0.0, 0.0));
                    points.Add(new IwVector3d(1.0, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.0, 0.3, 0.0));
                    points.Add(new IwVector3d(0.9, 0.3, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.1, 0.7, 0.0));
                    points.Add(new IwVector3d(1.0, 0.7, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Asterisk of three strokes that cross at (0.5, 0.5): a vertical from y 0.2 to
                // 0.8, plus the diagonals (0.3,0.3)-(0.7,0.7) and (0.3,0.7)-(0.7,0.3). Like '#',
                // it is centred at x 0.5, outside the usual 0.4 width.
                case '*':
                    points.Add(new IwVector3d(0.5, 0.2, 0.0));
                    points.Add(new IwVector3d(0.5, 0.8, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.3, 0.3, 0.0));
                    points.Add(new IwVector3d(0.7, 0.7, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.3, 0.7, 0.0));
                    points.Add(new IwVector3d(0.7, 0.3, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Comma: a dot at (0.2, 0), then a tail from (0.3, 0) down-left to (0.15, -0.2),
                // below the baseline. DrawDot takes its cell position first and the caller's point
                // and scale after it, which is a different argument order from
                // DrawPartialCharacter.
                case ',':
                    this.DrawDot(new IwVector3d(0.2, 0.0, 0.0), point, scale);
                    points.Add(new IwVector3d(0.3, 0.0, 0.0));
                    points.Add(new IwVector3d(0.15, -0.2, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Six-point arc that bulges left. It starts at (0.2, 0), pulls in to x 0 between y
                // 0.4 and 0.6, and returns to (0.2, 1).
                case '(':
                    points.Add(new IwVector3d(0.2, 0.0, 0.0));
                    points.Add(new IwVector3d(0.05, 0.2, 0.0));
                    points.Add(new IwVector3d(0.0, 0.4, 0.0));
                    points.Add(new IwVector3d(0.0, 0.6, 0.0));
                    points.Add(new IwVector3d(0.05, 0.8, 0.0));
                    points.Add(new IwVector3d(0.2, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Mirror of '(' about x = 0.2, with the same y steps of 0, 0.2, 0.4, 0.6, 0.8 and
                // 1.0. For example, 0.05 there becomes 0.35 here, and 0.0 becomes 0.4. Editing one
                // of the pair without the other breaks the symmetry.
                case ')':
                    points.Add(new IwVector3d(0.2, 0.0, 0.0));
                    points.Add(new IwVector3d(0.35, 0.2, 0.0));
                    points.Add(new IwVector3d(0.4, 0.4, 0.0));
                    points.Add(new IwVector3d(0.4, 0.6, 0.0));
                    points.Add(new IwVector3d(0.35, 0.8, 0.0));
                    points.Add(new IwVector3d(0.2, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Hyphen or minus: one horizontal stroke at y 0.5 from x 0 to 0.4. This is the
                // same height and span as the crossbars of 'f', 't' and 'H'.
                case '-':
                    points.ReSet();
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, 0.5, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Slash: one stroke from the bottom-left corner (0,0) to the top-right corner
                // (0.4, 1). This is the same segment that '0' draws through its outline.
                case '/':
                    points.ReSet();
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Full stop: only a DrawDot at (0.15, 0), with no point list. It sits 0.05 left of
                // the comma's dot.
                case '.':
                    this.DrawDot(new IwVector3d(0.15, 0.0, 0.0), point, scale);
                    break;
                // DrawLowerCircle supplies the round body. This case adds only a right stem at x
                // 0.4, from the baseline up to y 0.5. The same pattern, with the stem moved or
                // lengthened, builds 'b', 'd', 'g', 'p' and 'q'.
                case 'a':
                    this.DrawLowerCircle(point, scale);
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.5, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Left stem at x 0 that runs the full height to y 1.0, beside the DrawLowerCircle
                // body.
                case 'b':
                    this.DrawLowerCircle(point, scale);
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.0, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Open outline with corners cut by 0.1 in both x and y. It starts at (0.4, 0.1),
                // runs left along the bottom, up the left side and across the top, and ends at
                // (0.4, 0.4). This leaves the right side open between y 0.1 and 0.4.
                case 'c':
                    points.Add(new IwVector3d(0.4, 0.1, 0.0));
                    points.Add(new IwVector3d(0.3, 0.0, 0.0));
                    points.Add(new IwVector3d(0.1, 0.0, 0.0));
                    points.Add(new IwVector3d(0.0, 0.1, 0.0));
                    points.Add(new IwVector3d(0.0, 0.4, 0.0));
                    points.Add(new IwVector3d(0.1, 0.5, 0.0));
                    points.Add(new IwVector3d(0.3, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, 0.4, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Like 'a', but the right stem at x 0.4 runs up to y 1.0, mirroring the stem of
                // 'b'.
                case 'd':
                    this.DrawLowerCircle(point, scale);
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // One ten-point stroke. It starts at (0, 0.3) and draws the bar across to x 0.4,
                // then climbs to the top curve, comes down the left side and ends at (0.4, 0.1).
                // The bar doubles as the start of the loop, and the gap is left on the right
                // between y 0.1 and 0.3.
                case 'e':
                    points.Add(new IwVector3d(0.0, 0.3, 0.0));
                    points.Add(new IwVector3d(0.4, 0.3, 0.0));
                    points.Add(new IwVector3d(0.4, 0.4, 0.0));
                    points.Add(new IwVector3d(0.3, 0.5, 0.0));
                    points.Add(new IwVector3d(0.1, 0.5, 0.0));
                    points.Add(new IwVector3d(0.0, 0.4, 0.0));
                    points.Add(new IwVector3d(0.0, 0.1, 0.0));
                    points.Add(new IwVector3d(0.1, 0.0, 0.0));
                    points.Add(new IwVector3d(0.3, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.1, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Two strokes. The first is a stem at x 0.1 from the baseline that hooks right
                // over the top and ends at (0.4, 0.9). The second is a crossbar at y 0.5 across
                // the full width.
                case 'f':
                    points.Add(new IwVector3d(0.1, 0.0, 0.0));
                    points.Add(new IwVector3d(0.1, 0.9, 0.0));
                    points.Add(new IwVector3d(0.2, 1.0, 0.0));
                    points.Add(new IwVector3d(0.3, 1.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.9, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, 0.5, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // DrawLowerCircle body plus a descender. The descender starts at (0.4, 0.5), drops
                // to y -0.4, curls left along y -0.5 and ends at (0, -0.3).
                case 'g':
                    this.DrawLowerCircle(point, scale);
                    points.Add(new IwVector3d(0.4, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, -0.4, 0.0));
                    points.Add(new IwVector3d(0.3, -0.5, 0.0));
                    points.Add(new IwVector3d(0.1, -0.5, 0.0));
                    points.Add(new IwVector3d(0.0, -0.4, 0.0));
                    points.Add(new IwVector3d(0.0, -0.3, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // A full-height left stem, then a separate arch that leaves the stem at (0, 0.4),
                // rounds over y 0.5 and comes down the right side to the baseline. The arch's
                // first four points match the second stroke of 'r'.
                case 'h':
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.0, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.0, 0.4, 0.0));
                    points.Add(new IwVector3d(0.1, 0.5, 0.0));
                    points.Add(new IwVector3d(0.3, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, 0.4, 0.0));
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Stem at x 0.2 from the baseline to y 0.5, then a dot at (0.15, 0.6), 0.1 above
                // the top of the stem.
                case 'i':
                    points.Add(new IwVector3d(0.2, 0.0, 0.0));
                    points.Add(new IwVector3d(0.2, 0.5, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    this.DrawDot(new IwVector3d(0.15, 0.6, 0.0), point, scale);
                    break;
                // One stroke with exactly the points of the 'g' tail in reverse order. It starts
                // at (0, -0.3), hooks through y -0.5 and rises at x 0.4 to y 0.5. The dot then
                // goes at (0.3, 0.6).
                case 'j':
                    points.Add(new IwVector3d(0.0, -0.3, 0.0));
                    points.Add(new IwVector3d(0.0, -0.4, 0.0));
                    points.Add(new IwVector3d(0.1, -0.5, 0.0));
                    points.Add(new IwVector3d(0.3, -0.5, 0.0));
                    points.Add(new IwVector3d(0.4, -0.4, 0.0));
                    points.Add(new IwVector3d(0.4, 0.5, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    this.DrawDot(new IwVector3d(0.3, 0.6, 0.0), point, scale);
                    break;
                // Three two-point strokes: a full-height stem, then two arms that both start at
                // (0, 0.4), one down to (0.4, 0) and one up to (0.4, 0.8). 'K' uses the same
                // layout, with the join at y 0.5 and the upper arm reaching y 1.0.
                case 'k':
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.0, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.0, 0.4, 0.0));
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.0, 0.4, 0.0));
                    points.Add(new IwVector3d(0.4, 0.8, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // A flag from (0.1, 1) to (0.2, 1), continued down x 0.2 to the baseline, then a
                // separate foot along y 0 across the full width. '1' uses the same two-stroke
                // layout but slants its flag up from (0.1, 0.9).
                case 'l':
                    points.Add(new IwVector3d(0.1, 1.0, 0.0));
                    points.Add(new IwVector3d(0.2, 1.0, 0.0));
                    points.Add(new IwVector3d(0.2, 0.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // One five-point stroke at a height of 0.5: up the left side, down to the baseline
                // midpoint (0.2, 0), up to (0.4, 0.5), and down the right side.
                case 'm':
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    points.Add(new IwVector3d(0.2, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Four-point stroke: up the left side to y 0.5, diagonally down to (0.4, 0), then
                // up the right side to y 0.5. 'N' repeats this with the height doubled.
                case 'n':
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.5, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // No point list is built, so the whole shape comes from DrawLowerCircle. 'a', 'b',
                // 'd', 'g', 'p' and 'q' also call this helper.
                case 'o':
                    this.DrawLowerCircle(point, scale);
                    break;
                // DrawLowerCircle body plus a left stem at x 0 from y 0.5 down to y -0.5. The stem
                // is listed top to bottom, where 'b' lists its stem bottom to top.
                case 'p':
                    this.DrawLowerCircle(point, scale);
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    points.Add(new IwVector3d(0.0, -0.5, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // DrawLowerCircle body plus a right stem that drops to y -0.4, then a tail through
                // (0.5, -0.5) and (0.6, -0.5) up to (0.7, -0.3). The tail turns right, where the
                // 'g' tail turns left, and reaches 0.3 past the usual 0.4 width.
                case 'q':
                    this.DrawLowerCircle(point, scale);
                    points.Add(new IwVector3d(0.4, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, -0.4, 0.0));
                    points.Add(new IwVector3d(0.5, -0.5, 0.0));
                    points.Add(new IwVector3d(0.6, -0.5, 0.0));
                    points.Add(new IwVector3d(0.7, -0.4, 0.0));
                    points.Add(new IwVector3d(0.7, -0.3, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // A short left stem from the baseline to y 0.5, then the four-point shoulder from
                // (0, 0.4) over to (0.4, 0.4), the same shoulder 'h' uses, but with no right leg.
                case 'r':
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.0, 0.4, 0.0));
                    points.Add(new IwVector3d(0.1, 0.5, 0.0));
                    points.Add(new IwVector3d(0.3, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, 0.4, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Twelve points listed bottom to top: the lower curve, a spine at y 0.25 from x
                // 0.3 to 0.1, then the upper curve ending at (0.4, 0.45). Each y is half the
                // matching y in 'S'. For example, 'S' cuts its corners from (0, 0.1) to (0.1, 0),
                // while here the cut runs from (0, 0.05) to (0.1, 0).
                case 's':
                    points.Add(new IwVector3d(0.0, 0.05, 0.0));
                    points.Add(new IwVector3d(0.1, 0.0, 0.0));
                    points.Add(new IwVector3d(0.3, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.05, 0.0));
                    points.Add(new IwVector3d(0.4, 0.2, 0.0));
                    points.Add(new IwVector3d(0.3, 0.25, 0.0));
                    points.Add(new IwVector3d(0.1, 0.25, 0.0));
                    points.Add(new IwVector3d(0.0, 0.3, 0.0));
                    points.Add(new IwVector3d(0.0, 0.45, 0.0));
                    points.Add(new IwVector3d(0.1, 0.5, 0.0));
                    points.Add(new IwVector3d(0.3, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, 0.45, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Stem at x 0.2 from the baseline to y 0.7, so it rises 0.2 above the crossbar at
                // y 0.5, which spans x 0 to 0.4.
                case 't':
                    points.Add(new IwVector3d(0.2, 0.0, 0.0));
                    points.Add(new IwVector3d(0.2, 0.7, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, 0.5, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // The first stroke goes down the left side from y 0.5, rounds the bottom with cut
                // corners and rises on the right to y 0.5. The second stroke is a spur from (0.4,
                // 0.1) to (0.4, 0) that carries the right side down to the baseline.
                case 'u':
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    points.Add(new IwVector3d(0.0, 0.1, 0.0));
                    points.Add(new IwVector3d(0.1, 0.0, 0.0));
                    points.Add(new IwVector3d(0.3, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.1, 0.0));
                    points.Add(new IwVector3d(0.4, 0.5, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.4, 0.1, 0.0));
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Three points: two tops at y 0.5 joined through the bottom vertex (0.2, 0). 'V'
                // is the same with its tops at y 1.0.
                case 'v':
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    points.Add(new IwVector3d(0.2, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.5, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Zigzag of five points that alternate between y 0.5 and 0, with peaks at x 0, 0.2
                // and 0.4 and lows at x 0.1 and 0.3.
                case 'w':
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    points.Add(new IwVector3d(0.1, 0.0, 0.0));
                    points.Add(new IwVector3d(0.2, 0.5, 0.0));
                    points.Add(new IwVector3d(0.3, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.5, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Two separate diagonals across the 0.4 by 0.5 box: (0,0)-(0.4,0.5) and
                // (0,0.5)-(0.4,0). They cross at (0.2, 0.25).
                case 'x':
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.5, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // One ten-point stroke. The first six points are the same as the first stroke of
                // 'u' and end at (0.4, 0.5). The path then turns back down the right side to y
                // -0.4 and curls left to (0, -0.4), so the right side between y 0.1 and 0.5 is
                // covered once going up and once coming down.
                case 'y':
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    points.Add(new IwVector3d(0.0, 0.1, 0.0));
                    points.Add(new IwVector3d(0.1, 0.0, 0.0));
                    points.Add(new IwVector3d(0.3, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.1, 0.0));
                    points.Add(new IwVector3d(0.4, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, -0.4, 0.0));
                    points.Add(new IwVector3d(0.3, -0.5, 0.0));
                    points.Add(new IwVector3d(0.1, -0.5, 0.0));
                    points.Add(new IwVector3d(0.0, -0.4, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Top bar from (0, 0.5) to (0.4, 0.5), a diagonal down to the origin, then the
                // bottom bar to (0.4, 0). 'Z' uses the same point order at height 1.0.
                case 'z':
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, 0.5, 0.0));
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Left leg up to the apex (0.2, 1) and down the right leg to (0.4, 0). That point
                // is listed twice, then the path goes to (0.3, 0.5) and across the bar to (0.1,
                // 0.5). Both ends of the bar lie on the legs: at y 0.5, the left leg is at x 0.1
                // and the right leg at x 0.3.
                case 'A':
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.2, 1.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    points.Add(new IwVector3d(0.3, 0.5, 0.0));
                    points.Add(new IwVector3d(0.1, 0.5, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Built only from two SemiCircleRight results, anchored at (0, 0) and (0, 0.5).
                // SemiCircleRight receives the list and the list is then passed on, so whatever
                // points it adds make up each stroke. The first call gets the list while it is
                // still empty.
                case 'B':
                    this.SemiCircleRight(new IwVector3d(0.0, 0.0, 0.0), points);
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    this.SemiCircleRight(new IwVector3d(0.0, 0.5, 0.0), points);
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // The same cut-corner outline as 'c', stretched to full height. It runs from (0.4,
                // 0.1) round the bottom, up the left side to y 0.9 and over the top to (0.4, 0.9),
                // leaving the right side open between y 0.1 and 0.9.
                case 'C':
                    points.Add(new IwVector3d(0.4, 0.1, 0.0));
                    points.Add(new IwVector3d(0.3, 0.0, 0.0));
                    points.Add(new IwVector3d(0.1, 0.0, 0.0));
                    points.Add(new IwVector3d(0.0, 0.1, 0.0));
                    points.Add(new IwVector3d(0.0, 0.9, 0.0));
                    points.Add(new IwVector3d(0.1, 1.0, 0.0));
                    points.Add(new IwVector3d(0.3, 1.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.9, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Closed seven-point outline that starts and ends at the origin: up the left side,
                // along the top to x 0.3, down the right side with cut corners, and back along the
                // baseline.
                case 'D':
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.0, 1.0, 0.0));
                    points.Add(new IwVector3d(0.3, 1.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.9, 0.0));
                    points.Add(new IwVector3d(0.4, 0.1, 0.0));
                    points.Add(new IwVector3d(0.3, 0.0, 0.0));
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // One stroke. It goes from (0.4, 0) to the origin, up to (0, 0.5), out to (0.3,
                // 0.5), back to (0, 0.5), then up and across the top bar to (0.4, 1). The
                // out-and-back move lets a single path draw a middle bar that is 0.1 shorter than
                // the other two.
                case 'E':
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    points.Add(new IwVector3d(0.3, 0.5, 0.0));
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    points.Add(new IwVector3d(0.0, 1.0, 0.0));
                    points.Add(new IwVector3d(0.4, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // The same path as 'E' without its bottom bar: it starts at the origin instead of
                // (0.4, 0).
                case 'F':
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    points.Add(new IwVector3d(0.3, 0.5, 0.0));
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    points.Add(new IwVector3d(0.0, 1.0, 0.0));
                    points.Add(new IwVector3d(0.4, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // A bar from (0.2, 0.5) to (0.4, 0.5) and a drop down the right side to (0.4,
                // 0.1). From there the points repeat the 'C' outline in the same order, ending at
                // (0.4, 0.9).
                case 'G':
                    points.Add(new IwVector3d(0.2, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, 0.1, 0.0));
                    points.Add(new IwVector3d(0.3, 0.0, 0.0));
                    points.Add(new IwVector3d(0.1, 0.0, 0.0));
                    points.Add(new IwVector3d(0.0, 0.1, 0.0));
                    points.Add(new IwVector3d(0.0, 0.9, 0.0));
                    points.Add(new IwVector3d(0.1, 1.0, 0.0));
                    points.Add(new IwVector3d(0.3, 1.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.9, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Three two-point strokes: uprights at x 0 and x 0.4, and a crossbar at y 0.5.
                case 'H':
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.0, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, 0.5, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Bottom bar along y 0, a centre stem at x 0.2, and a top bar along y 1, each
                // passed on as its own stroke.
                case 'I':
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.2, 0.0, 0.0));
                    points.Add(new IwVector3d(0.2, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.0, 1.0, 0.0));
                    points.Add(new IwVector3d(0.4, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // One stroke from (0, 0.5) down the left side, round the bottom and up the right
                // side to (0.4, 1). Its first five points match the 'U' cup.
                case 'J':
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    points.Add(new IwVector3d(0.0, 0.1, 0.0));
                    points.Add(new IwVector3d(0.1, 0.0, 0.0));
                    points.Add(new IwVector3d(0.3, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.1, 0.0));
                    points.Add(new IwVector3d(0.4, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // A full-height stem, then two arms from (0, 0.5), one to each right-hand corner
                // of the cell.
                case 'K':
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.0, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Four points: down from (0, 1) to the origin, along the baseline to x 0.4, then a
                // short upturn to (0.4, 0.1).
                case 'L':
                    points.Add(new IwVector3d(0.0, 1.0, 0.0));
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.1, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Up the left side to y 1, down to the middle vertex (0.2, 0.5), up to (0.4, 1),
                // and down the right side. The middle V reaches only half height, where 'm' takes
                // it down to the baseline.
                case 'M':
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.0, 1.0, 0.0));
                    points.Add(new IwVector3d(0.2, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, 1.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Up the left side, a diagonal from the top-left to the bottom-right, then up the
                // right side.
                case 'N':
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.0, 1.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Nine points forming a loop with cut corners. It starts and ends at (0.4, 0.9),
                // so eight segments go round the 0.4 by 1 box. 'Q' and '0' begin with the same
                // nine points.
                case 'O':
                    points.Add(new IwVector3d(0.4, 0.9, 0.0));
                    points.Add(new IwVector3d(0.4, 0.1, 0.0));
                    points.Add(new IwVector3d(0.3, 0.0, 0.0));
                    points.Add(new IwVector3d(0.1, 0.0, 0.0));
                    points.Add(new IwVector3d(0.0, 0.1, 0.0));
                    points.Add(new IwVector3d(0.0, 0.9, 0.0));
                    points.Add(new IwVector3d(0.1, 1.0, 0.0));
                    points.Add(new IwVector3d(0.3, 1.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.9, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // A stem from the baseline to y 0.5 as its own stroke, then SemiCircleRight
                // anchored at (0, 0.5). Any part of this glyph above y 0.5 comes from
                // SemiCircleRight.
                case 'P':
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    this.SemiCircleRight(new IwVector3d(0.0, 0.5, 0.0), points);
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // The nine-point 'O' loop, then a separate tail from (0.3, 0.1) to (0.4, 0) at the
                // bottom-right corner.
                case 'Q':
                    points.Add(new IwVector3d(0.4, 0.9, 0.0));
                    points.Add(new IwVector3d(0.4, 0.1, 0.0));
                    points.Add(new IwVector3d(0.3, 0.0, 0.0));
                    points.Add(new IwVector3d(0.1, 0.0, 0.0));
                    points.Add(new IwVector3d(0.0, 0.1, 0.0));
                    points.Add(new IwVector3d(0.0, 0.9, 0.0));
                    points.Add(new IwVector3d(0.1, 1.0, 0.0));
                    points.Add(new IwVector3d(0.3, 1.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.9, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.3, 0.1, 0.0));
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Three strokes: the lower stem to y 0.5, a leg from (0.2, 0.5) down to (0.4, 0),
                // and SemiCircleRight at (0, 0.5) as in 'P'. The leg is passed on before
                // SemiCircleRight fills the list, so the list is reset twice.
                case 'R':
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.2, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    this.SemiCircleRight(new IwVector3d(0.0, 0.5, 0.0), points);
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Twelve points listed from the bottom-left up: the lower curve, a spine at y 0.5
                // from x 0.3 to 0.1, then the upper curve ending at (0.4, 0.9).
                case 'S':
                    points.Add(new IwVector3d(0.0, 0.1, 0.0));
                    points.Add(new IwVector3d(0.1, 0.0, 0.0));
                    points.Add(new IwVector3d(0.3, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.1, 0.0));
                    points.Add(new IwVector3d(0.4, 0.4, 0.0));
                    points.Add(new IwVector3d(0.3, 0.5, 0.0));
                    points.Add(new IwVector3d(0.1, 0.5, 0.0));
                    points.Add(new IwVector3d(0.0, 0.6, 0.0));
                    points.Add(new IwVector3d(0.0, 0.9, 0.0));
                    points.Add(new IwVector3d(0.1, 1.0, 0.0));
                    points.Add(new IwVector3d(0.3, 1.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.9, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Centre stem at x 0.2 from the baseline to the top, then the top bar along y 1
                // across the full width.
                case 'T':
                    points.Add(new IwVector3d(0.2, 0.0, 0.0));
                    points.Add(new IwVector3d(0.2, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.0, 1.0, 0.0));
                    points.Add(new IwVector3d(0.4, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // The same two strokes as 'u', with the sides reaching y 1.0: first the cup, then
                // the spur from (0.4, 0.1) to (0.4, 0).
                case 'U':
                    points.Add(new IwVector3d(0.0, 1.0, 0.0));
                    points.Add(new IwVector3d(0.0, 0.1, 0.0));
                    points.Add(new IwVector3d(0.1, 0.0, 0.0));
                    points.Add(new IwVector3d(0.3, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.1, 0.0));
                    points.Add(new IwVector3d(0.4, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.4, 0.1, 0.0));
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Three points: tops at (0, 1) and (0.4, 1) joined through the bottom vertex (0.2,
                // 0).
                case 'V':
                    points.Add(new IwVector3d(0.0, 1.0, 0.0));
                    points.Add(new IwVector3d(0.2, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Five points that alternate between y 1 and y 0, at the same x values as 'w'.
                case 'W':
                    points.Add(new IwVector3d(0.0, 1.0, 0.0));
                    points.Add(new IwVector3d(0.1, 0.0, 0.0));
                    points.Add(new IwVector3d(0.2, 1.0, 0.0));
                    points.Add(new IwVector3d(0.3, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Two full-height diagonals, passed on separately, that cross at (0.2, 0.5).
                case 'X':
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.0, 1.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // The first stroke runs up the stem at x 0.2 to the fork at y 0.5 and on to (0.4,
                // 1). The second adds the left arm from (0, 1) down to the fork.
                case 'Y':
                    points.Add(new IwVector3d(0.2, 0.0, 0.0));
                    points.Add(new IwVector3d(0.2, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.0, 1.0, 0.0));
                    points.Add(new IwVector3d(0.2, 0.5, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Top bar, a diagonal from (0.4, 1) to the origin, then the bottom bar.
                case 'Z':
                    points.Add(new IwVector3d(0.0, 1.0, 0.0));
                    points.Add(new IwVector3d(0.4, 1.0, 0.0));
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // The nine-point 'O' loop plus a diagonal from (0, 0) to (0.4, 1), the same
                // segment as '/'. The diagonal is the only difference from the letter 'O'.
                case '0':
                    points.Add(new IwVector3d(0.4, 0.9, 0.0));
                    points.Add(new IwVector3d(0.4, 0.1, 0.0));
                    points.Add(new IwVector3d(0.3, 0.0, 0.0));
                    points.Add(new IwVector3d(0.1, 0.0, 0.0));
                    points.Add(new IwVector3d(0.0, 0.1, 0.0));
                    points.Add(new IwVector3d(0.0, 0.9, 0.0));
                    points.Add(new IwVector3d(0.1, 1.0, 0.0));
                    points.Add(new IwVector3d(0.3, 1.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.9, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // A flag from (0.1, 0.9) up to (0.2, 1), a stem down x 0.2 to the baseline, then a
                // separate base bar from x 0 to 0.4.
                case '1':
                    points.Add(new IwVector3d(0.1, 0.9, 0.0));
                    points.Add(new IwVector3d(0.2, 1.0, 0.0));
                    points.Add(new IwVector3d(0.2, 0.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Seven points: the top curve from (0, 0.9) round to the right side, down to (0.4,
                // 0.5), a diagonal to the origin, then the base bar to (0.4, 0).
                case '2':
                    points.Add(new IwVector3d(0.0, 0.9, 0.0));
                    points.Add(new IwVector3d(0.1, 1.0, 0.0));
                    points.Add(new IwVector3d(0.3, 1.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.9, 0.0));
                    points.Add(new IwVector3d(0.4, 0.5, 0.0));
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Eleven points from the top-left. The upper curve runs down the right side to y
                // 0.6, notches in to (0.3, 0.5), and resumes at y 0.4. The lower curve then ends
                // at (0, 0.1), so the left side stays open.
                case '3':
                    points.Add(new IwVector3d(0.0, 0.9, 0.0));
                    points.Add(new IwVector3d(0.1, 1.0, 0.0));
                    points.Add(new IwVector3d(0.3, 1.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.9, 0.0));
                    points.Add(new IwVector3d(0.4, 0.6, 0.0));
                    points.Add(new IwVector3d(0.3, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, 0.4, 0.0));
                    points.Add(new IwVector3d(0.4, 0.1, 0.0));
                    points.Add(new IwVector3d(0.3, 0.0, 0.0));
                    points.Add(new IwVector3d(0.1, 0.0, 0.0));
                    points.Add(new IwVector3d(0.0, 0.1, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // An L-shaped stroke down from (0, 1) to y 0.5 and across to x 0.4, then a
                // separate stem at x 0.2 from the baseline to y 0.8, stopping 0.2 below the top.
                case '4':
                    points.Add(new IwVector3d(0.0, 1.0, 0.0));
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, 0.5, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    points.ReSet();
                    points.Add(new IwVector3d(0.2, 0.0, 0.0));
                    points.Add(new IwVector3d(0.2, 0.8, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // One stroke from the bottom-left: along the baseline, round the lower-right curve
                // to (0.3, 0.5), back to (0, 0.5), up the left side, and across the top to (0.4,
                // 1).
                case '5':
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    points.Add(new IwVector3d(0.3, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.1, 0.0));
                    points.Add(new IwVector3d(0.4, 0.4, 0.0));
                    points.Add(new IwVector3d(0.3, 0.5, 0.0));
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    points.Add(new IwVector3d(0.0, 1.0, 0.0));
                    points.Add(new IwVector3d(0.4, 1.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Thirteen points. The stroke starts at (0, 0.5), goes down the left side and
                // round the lower loop back to (0, 0.4), then climbs the left side to the top and
                // ends at (0.4, 0.9). The left side between y 0.4 and 0.5 is covered twice.
                case '6':
                    points.Add(new IwVector3d(0.0, 0.5, 0.0));
                    points.Add(new IwVector3d(0.0, 0.1, 0.0));
                    points.Add(new IwVector3d(0.1, 0.0, 0.0));
                    points.Add(new IwVector3d(0.3, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.1, 0.0));
                    points.Add(new IwVector3d(0.4, 0.4, 0.0));
                    points.Add(new IwVector3d(0.3, 0.5, 0.0));
                    points.Add(new IwVector3d(0.1, 0.5, 0.0));
                    points.Add(new IwVector3d(0.0, 0.4, 0.0));
                    points.Add(new IwVector3d(0.0, 0.9, 0.0));
                    points.Add(new IwVector3d(0.1, 1.0, 0.0));
                    points.Add(new IwVector3d(0.3, 1.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.9, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // A short upturn from (0, 0.9) to (0, 1), the top bar to (0.4, 1), then a diagonal
                // all the way down to the origin.
                case '7':
                    points.Add(new IwVector3d(0.0, 0.9, 0.0));
                    points.Add(new IwVector3d(0.0, 1.0, 0.0));
                    points.Add(new IwVector3d(0.4, 1.0, 0.0));
                    points.Add(new IwVector3d(0.0, 0.0, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Sixteen points in one stroke. The upper loop runs from (0.3, 0.5) round the top
                // to (0.1, 0.5). The waist segment goes from there to (0.3, 0.5), and the lower
                // loop then ends at (0.1, 0.5). That single waist segment closes both loops, which
                // is how one list holds the whole figure.
                case '8':
                    points.Add(new IwVector3d(0.3, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, 0.6, 0.0));
                    points.Add(new IwVector3d(0.4, 0.9, 0.0));
                    points.Add(new IwVector3d(0.3, 1.0, 0.0));
                    points.Add(new IwVector3d(0.1, 1.0, 0.0));
                    points.Add(new IwVector3d(0.0, 0.9, 0.0));
                    points.Add(new IwVector3d(0.0, 0.6, 0.0));
                    points.Add(new IwVector3d(0.1, 0.5, 0.0));
                    points.Add(new IwVector3d(0.3, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, 0.4, 0.0));
                    points.Add(new IwVector3d(0.4, 0.1, 0.0));
                    points.Add(new IwVector3d(0.3, 0.0, 0.0));
                    points.Add(new IwVector3d(0.1, 0.0, 0.0));
                    points.Add(new IwVector3d(0.0, 0.1, 0.0));
                    points.Add(new IwVector3d(0.0, 0.4, 0.0));
                    points.Add(new IwVector3d(0.1, 0.5, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
                // Eleven points. The stroke starts at (0, 0.1), runs along the bottom, up the
                // whole right side to y 0.9, over the top and down the left side to (0, 0.6). It
                // then closes the upper loop along y 0.5, from (0.1, 0.5) to the right side at
                // (0.4, 0.5).
                case '9':
                    points.Add(new IwVector3d(0.0, 0.1, 0.0));
                    points.Add(new IwVector3d(0.1, 0.0, 0.0));
                    points.Add(new IwVector3d(0.3, 0.0, 0.0));
                    points.Add(new IwVector3d(0.4, 0.1, 0.0));
                    points.Add(new IwVector3d(0.4, 0.9, 0.0));
                    points.Add(new IwVector3d(0.3, 1.0, 0.0));
                    points.Add(new IwVector3d(0.1, 1.0, 0.0));
                    points.Add(new IwVector3d(0.0, 0.9, 0.0));
                    points.Add(new IwVector3d(0.0, 0.6, 0.0));
                    points.Add(new IwVector3d(0.1, 0.5, 0.0));
                    points.Add(new IwVector3d(0.4, 0.5, 0.0));
                    this.DrawPartialCharacter(point, scale, points);
                    break;
            }
        }
        #endregion
    }
}
