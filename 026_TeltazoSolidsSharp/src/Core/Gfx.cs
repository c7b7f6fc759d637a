/*
 * Routes debug drawing from geometry code to whatever host has assigned the static callback
 * fields, and adds a small stroke font on top of that. Callers set a current colour (directly, by
 * name, by cycling through a fixed list, or from a value's position in an interval) and then call
 * the draw wrappers. Each wrapper forwards its points together with that colour to the matching
 * delegate, and does nothing while the delegate is null. Text follows the same path: DrawString
 * walks the characters and DrawCharacter builds polylines for each glyph in a unit cell.
 * DrawPartialCharacter then scales, offsets and transforms those points by the stored text
 * placement and sends them through DrawPolyLine. The colour, the cycle index and the text
 * placement are static, so each setting stays in effect for every later call until it is changed.
 */
namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// Every member is static, so all callers share a single set of callbacks, a single current
	/// colour and a single text placement.
	/// </summary>
	public class Gfx
	{

        /// <summary>
        /// A host subscribes by assigning these fields. A field left null turns its wrapper below
        /// into a no-op, so geometry code can draw without knowing whether a window is attached.
        /// </summary>
        public static Gfx.DrawPointCallback DrawPointEvent;
        public static Gfx.CenterViewCallback CenterViewEvent;
        public static Gfx.HighPrecisionViewCenteringCallback HighPrecisionViewCenteringEvent;
        public static Gfx.DrawLineCallback DrawLineEvent;
        public static Gfx.DrawPolyLineCallback DrawPolyLineEvent;
        public static Gfx.DrawTriangleFanCallback DrawTriangleFanEvent;
        public static Gfx.DrawPointsCallback DrawPointsEvent;
        public static Gfx.ShowDebugWindowCallback ShowDebugWindowEvent;
        public static Gfx.DrawDebugWindowCallback DrawDebugWindowEvent;
        public static Gfx.EraseDebugWindowCallback EraseDebugWindowEvent;
        public static Gfx.ZoomAllDebugWindowCallback ZoomAllDebugWindowEvent;

        /// <summary>
        /// The colour argument is filled from the current colour at the moment the wrapper is
        /// called, not when the point is later rendered.
        /// </summary>
        public delegate void DrawPointCallback(IwVector3d point, System.Drawing.Color color);

        /// <summary>
        /// Center passes the flag, point and radius through unchanged. The wrapper gives no meaning
        /// to them; the handler decides what they do.
        /// </summary>
        public delegate void CenterViewCallback(bool doCentering, IwVector3d point, double radius);

        public delegate void HighPrecisionViewCenteringCallback(bool doCentering, IwVector3d point, double radius);

        public delegate void DrawLineCallback(IwVector3d startPoint, IwVector3d endPoint, System.Drawing.Color color);

        /// <summary>
        /// The polyline handler is also the only route for glyph strokes, since every character is
        /// drawn through DrawPolyLine.
        /// </summary>
        public delegate void DrawPolyLineCallback(IwTArray<IwVector3d> sPolyLine, System.Drawing.Color color);

        /// <summary>
        /// The point list is forwarded exactly as given, with no check on its count or order.
        /// </summary>
        public delegate void DrawTriangleFanCallback(IwTArray<IwVector3d> sPolyLine, System.Drawing.Color color);

        public delegate void DrawPointsCallback(IwTArray<IwVector3d> points, System.Drawing.Color color);

        /// <summary>
        /// Show forwards its center flag here unchanged.
        /// </summary>
        public delegate void ShowDebugWindowCallback(bool center);

        /// <summary>
        /// Both Draw overloads end here. The one-argument overload always passes false for
        /// bPrintScreen.
        /// </summary>
        public delegate void DrawDebugWindowCallback(bool bPrintScreen, bool center);

        public delegate void EraseDebugWindowCallback();

        public delegate void ZoomAllDebugWindowCallback();

        /// <summary>
        /// This is the colour that every draw wrapper attaches to its call. It starts as black and
        /// keeps its last value between calls from any caller.
        /// </summary>
        private static System.Drawing.Color _currentColor = System.Drawing.Color.Black;
        /// <summary>
        /// Every glyph point is mapped through this placement in DrawPartialCharacter. It starts as
        /// the placement built by the false-argument constructor, and the placement overload of
        /// DrawString sets it back to a fresh one of these after drawing.
        /// </summary>
        private static IwAxis2Placement _textPlace = new IwAxis2Placement(false);

        /// <summary>
        /// Stores the placement as it is given. Every character drawn afterwards by either
        /// DrawString overload or by DrawCharacter is transformed by it until it is replaced.
        /// </summary>
        public static void SetTextPlacement(IwAxis2Placement textSystem)
        { _textPlace = textSystem; }

        /// <summary>
        /// Shorthand for Show without centering.
        /// </summary>
        public static void S()
        {
            Gfx.Show(false);
        }

        /// <summary>
        /// Shorthand for Erase.
        /// </summary>
        public static void E()
        {
            Gfx.Erase();
        }

        /// <summary>
        /// A single bool argument selects the Draw(bool center) overload, so this call draws with
        /// bPrintScreen and center both false.
        /// </summary>
        public static void D()
        {
            Gfx.Draw(false);
        }

        /// <summary>
        /// Does the same as assigning CurrentColor. It does not touch the cycle index used by
        /// ChangeCurrentColor.
        /// </summary>
        public static void SetColor(System.Drawing.Color color)
        {
            Gfx._currentColor = color;
        }

        /// <summary>
        /// These named setters only overwrite the current colour. They leave _colorIndex as it is,
        /// so a later ChangeCurrentColor continues from its own position.
        /// </summary>
        public static void Red()
        { Gfx._currentColor = System.Drawing.Color.Red; }
        /// <summary>
        /// This setter assigns Color.LightGreen, not Color.Green.
        /// </summary>
        public static void Green()
        { Gfx._currentColor = System.Drawing.Color.LightGreen; }
        public static void Blue()
        { Gfx._currentColor = System.Drawing.Color.Blue; }
        public static void Black()
        { Gfx._currentColor = System.Drawing.Color.Black; }
        public static void Gray()
        { Gfx._currentColor = System.Drawing.Color.Gray; }
        public static void LightGray()
        { Gfx._currentColor = System.Drawing.Color.LightGray; }
        public static void DarkGray()
        { Gfx._currentColor = System.Drawing.Color.DarkGray; }
        public static void DimGray()
        { Gfx._currentColor = System.Drawing.Color.DimGray; }
        public static void DarkSlateGray()
        { Gfx._currentColor = System.Drawing.Color.DarkSlateGray; }
        public static void SlateGray()
        { Gfx._currentColor = System.Drawing.Color.SlateGray; }
        public static void White()
        { Gfx._currentColor = System.Drawing.Color.White; }
        public static void Cyan()
        { Gfx._currentColor = System.Drawing.Color.Cyan; }
        public static void Yellow()
        { Gfx._currentColor = System.Drawing.Color.Yellow; }
        public static void Purple()
        { Gfx._currentColor = System.Drawing.Color.Purple; }
        public static void Beige()
        { Gfx._currentColor = System.Drawing.Color.Beige; }
        public static void Brown()
        { Gfx._currentColor = System.Drawing.Color.Brown; }
        public static void BlueViolet()
        { Gfx._currentColor = System.Drawing.Color.BlueViolet; }
        public static void Crimson()
        { Gfx._currentColor = System.Drawing.Color.Crimson; }
        public static void Orange()
        { Gfx._currentColor = System.Drawing.Color.Orange; }
        public static void PaleTurquoise()
        { Gfx._currentColor = System.Drawing.Color.PaleTurquoise; }
        public static void OrangeRed()
        { Gfx._currentColor = System.Drawing.Color.OrangeRed; }

        /// <summary>
        /// Position in the twelve-colour cycle of ChangeCurrentColor. It is kept separately from
        /// _currentColor and is changed only by that method.
        /// </summary>
        private static int _colorIndex = 0;

        /// <summary>
        /// Advances the index first and then picks a colour, so a fresh start gives Green on the
        /// first call and reaches Red only on the twelfth call. Index 11 is PaleTurquoise, and the
        /// call after it wraps back to 0, which is Red.
        /// </summary>
        public static void ChangeCurrentColor()
        {
            Gfx._colorIndex++;
            // The modulo keeps the index in 0..11, so the chain below always matches exactly one
            // case.
            Gfx._colorIndex = Gfx._colorIndex % 12;
            // The tests are separate ifs rather than else-ifs. Only one of them can be true
            // because the index is set before any of them runs.
            if (Gfx._colorIndex == 0)
            {
                Gfx.Red();
            }
            if (Gfx._colorIndex == 1)
            {
                Gfx.Green();
            }
            if (Gfx._colorIndex == 2)
            {
                Gfx.Blue();
            }
            if (Gfx._colorIndex == 3)
            {
                Gfx.OrangeRed();
            }
            if (Gfx._colorIndex == 4)
            {
                Gfx.Yellow();
            }
            if (Gfx._colorIndex == 5)
            {
                Gfx.Purple();
            }
            if (Gfx._colorIndex == 6)
            {
                Gfx.Beige();
            }
            if (Gfx._colorIndex == 7)
            {
                Gfx.Brown();
            }
            if (Gfx._colorIndex == 8)
            {
                Gfx.BlueViolet();
            }
            if (Gfx._colorIndex == 9)
            {
                Gfx.Crimson();
            }
            if (Gfx._colorIndex == 10)
            {
                Gfx.Orange();
            }
            if (Gfx._colorIndex == 11)
            {
                Gfx.PaleTurquoise();
            }
        }

        /// <summary>
        /// Maps value to a colour on a blue-to-red scale. The value is clamped into the interval,
        /// turned into a position by the interval's Inversion, split into quarter bands, and then
        /// one RGB channel is interpolated inside the chosen band. The result replaces the current
        /// colour.
        /// </summary>
        public static void SetRainbowColor(double value, IwExtent1d interval)
        {
            double position = 0.0;
            // Clamping before the inversion keeps values outside the interval at its ends. A value
            // past the upper end therefore gets the same colour as the upper end itself.
            interval.Inversion(interval.ClampValue(value), out position);
            // Four bands of width 0.25 cover a position range of 0..1.
            double bandWidth = 0.25;
            int bandIndex = 0;
            // The test is strictly greater, so a boundary value stays in the lower band: position =
            // 0.25 gives band 0 with position 1.0 after the division, not band 1 with position 0.
            while (position > bandWidth)
            {
                position -= bandWidth;
                bandIndex++;
            }
            // Rescale the remainder to 0..1 within its band. Example: position = 0.6 leaves 0.1 after
            // two subtractions, so band 2 and position = 0.4.
            position /= bandWidth;
            // Component order is x = red, y = green, z = blue, matching how the channels are read
            // back below.
            IwVector3d rgb = new IwVector3d(0.0, 0.0, 0.0);
            // The four bands sweep blue, cyan, green, yellow and red, moving one channel linearly
            // per band. Example: band 2 with position 0.4 gives (102, 255, 0).
            if (bandIndex == 0)
            {
                rgb = new IwVector3d(0.0, 0.0, 255.0) + position * new IwVector3d(0.0, 255.0, 0.0);
            }
            else if (bandIndex == 1)
            {
                rgb = new IwVector3d(0.0, 255.0, 255.0) - position * new IwVector3d(0.0, 0.0, 255.0);
            }
            else if (bandIndex == 2)
            {
                rgb = new IwVector3d(0.0, 255.0, 0.0) + position * new IwVector3d(255.0, 0.0, 0.0);
            }
            else if (bandIndex == 3)
            {
                rgb = new IwVector3d(255.0, 255.0, 0.0) - position * new IwVector3d(0.0, 255.0, 0.0);
            }
            else
            {
                rgb = new IwVector3d(255.0, 0.0, 0.0);
            }
            // The casts truncate toward zero. For example, a rescaled position of 0.5 in band 0
            // gives green 127.5, which becomes 127.
            int red = (int)rgb.x;
            int green = (int)rgb.y;
            int blue = (int)rgb.z;
            // The three-argument FromArgb gives a fully opaque colour.
            Gfx._currentColor = System.Drawing.Color.FromArgb(red, green, blue);
        }

        /// <summary>
        /// Reads or replaces the same shared colour that the named setters and SetRainbowColor
        /// write.
        /// </summary>
        public static System.Drawing.Color CurrentColor
        {
            get { return Gfx._currentColor; }
            set { Gfx._currentColor = value; }
        }

        /// <summary>
        /// Sends the point with the current colour to the point handler. Nothing happens when no
        /// handler is assigned.
        /// </summary>
        public static void DrawPoint(IwVector3d point)
        {
            if (Gfx.DrawPointEvent != null)
            {
                Gfx.DrawPointEvent(point, _currentColor);
            }
        }

        /// <summary>
        /// Passes its arguments through to the centering handler, if one is assigned. No colour is
        /// involved.
        /// </summary>
        public static void Center(bool doCentering, IwVector3d point, double radius)
        {
            if (Gfx.CenterViewEvent != null)
            {
                Gfx.CenterViewEvent(doCentering, point, radius);
            }
        }

        /// <summary>
        /// Same pass-through as Center, but to the separate high-precision handler. Each handler is
        /// checked on its own, so assigning one does not enable the other.
        /// </summary>
        public static void HighPrecisionCenter(bool doCentering, IwVector3d point, double radius)
        {
            if (Gfx.HighPrecisionViewCenteringEvent != null)
            {
                Gfx.HighPrecisionViewCenteringEvent(doCentering, point, radius);
            }
        }

        /// <summary>
        /// Sends both endpoints and the current colour to the line handler.
        /// </summary>
        public static void DrawLine(IwVector3d startPoint, IwVector3d endPoint)
        {
            if (Gfx.DrawLineEvent != null)
            {
                Gfx.DrawLineEvent(startPoint, endPoint, _currentColor);
            }
        }

        /// <summary>
        /// The list is handed over together with the current colour. DrawPartialCharacter calls
        /// this with a list it then resets and refills after the call returns.
        /// </summary>
        public static void DrawPolyLine(IwTArray<IwVector3d> sPolyline)
        {
            if (Gfx.DrawPolyLineEvent != null)
            {
                Gfx.DrawPolyLineEvent(sPolyline, _currentColor);
            }
        }

        /// <summary>
        /// Forwards the list to the triangle-fan handler with no change to its points.
        /// </summary>
        public static void DrawTriangleFan(IwTArray<IwVector3d> sTriangleFan)
        {
            if (Gfx.DrawTriangleFanEvent != null)
            {
                Gfx.DrawTriangleFanEvent(sTriangleFan, _currentColor);
            }
        }

        /// <summary>
        /// Sends a whole point set in a single call, instead of one DrawPoint call per point.
        /// </summary>
        public static void DrawPoints(IwTArray<IwVector3d> points)
        {
            if (Gfx.DrawPointsEvent != null)
            {
                Gfx.DrawPointsEvent(points, _currentColor);
            }
        }

        /// <summary>
        /// The center flag defaults to false, which is what S relies on.
        /// </summary>
        public static void Show(bool center = false)
        {
            if (Gfx.ShowDebugWindowEvent != null)
            {
                Gfx.ShowDebugWindowEvent(center);
            }
        }

        /// <summary>
        /// Called with no arguments or with one bool, this overload is the one chosen. It fixes
        /// bPrintScreen at false and forwards center.
        /// </summary>
        public static void Draw(bool center = false)
        {
            Gfx.Draw(false, center);
        }

        /// <summary>
        /// Only reached by passing bPrintScreen explicitly or through the overload above. Both
        /// flags go to the draw handler unchanged.
        /// </summary>
        public static void Draw(bool bPrintScreen, bool center = false)
        {
            if (Gfx.DrawDebugWindowEvent != null)
            {
                Gfx.DrawDebugWindowEvent(bPrintScreen, center);
            }
        }

        /// <summary>
        /// Calls the erase handler, if assigned, with no arguments.
        /// </summary>
        public static void Erase()
        {
            if (Gfx.EraseDebugWindowEvent != null)
            {
                Gfx.EraseDebugWindowEvent();
            }
        }

        /// <summary>
        /// Calls the zoom-all handler, if assigned, with no arguments.
        /// </summary>
        public static void ZoomAll()
        {
            if (Gfx.ZoomAllDebugWindowEvent != null)
            {
                Gfx.ZoomAllDebugWindowEvent();
            }
        }

        /// <summary>
        /// Appends, without clearing, a closed seven-point loop whose lower-left corner sits at
        /// point. The loop is 0.4 wide and 0.5 tall in glyph units, with a straight left side and a
        /// rounded right side. Callers reset pts first when they want only this loop.
        /// </summary>
        public static void SemiCircleRight(IwVector3d point, IwTArray<IwVector3d> pts)
        {
            // The first and last points are both point itself, which closes the outline.
            pts.Add(point + new IwVector3d(0, 0, 0));
            pts.Add(point + new IwVector3d(0, 0.5, 0));
            pts.Add(point + new IwVector3d(0.3, 0.5, 0));
            pts.Add(point + new IwVector3d(0.4, 0.4, 0));
            pts.Add(point + new IwVector3d(0.4, 0.1, 0));
            pts.Add(point + new IwVector3d(0.3, 0, 0));
            pts.Add(point + new IwVector3d(0, 0, 0));
        }

        /// <summary>
        /// Rewrites pts in place: each point is multiplied by scale, shifted by offset, and then
        /// mapped through the text placement before the whole list is drawn as one polyline.
        /// Because offset is added after scaling, it stays in unscaled units. For example, glyph
        /// point (0.4, 1) at scale 2 and offset (3, 0) becomes (3.8, 2) before the transform.
        /// </summary>
        public static void DrawPartialCharacter(IwVector3d offset, double scale, IwTArray<IwVector3d> pts)
        {
            // An empty list skips the loop and still reaches DrawPolyLine with no points.
            for (int i = 0; i < pts.Size; i++)
            {
                pts[i] = offset + scale * pts[i];
                // The transform is applied after scaling and offset, so string advance and glyph
                // size are both measured in the placement's local frame.
                pts[i] = _textPlace.TransformPoint(pts[i]);
            }
            // The list now holds transformed points. Callers that reuse it reset it before adding
            // the next stroke.
            Gfx.DrawPolyLine(pts);
        }

        /// <summary>
        /// Draws each character of str at a pen position that starts at point and moves right by
        /// scale / 2 per character. That is a glyph width of 0.4 plus a gap of 0.1, both times
        /// scale. Characters with no glyph still move the pen, so a space leaves a gap.
        /// </summary>
        public static void DrawString(string str, IwVector3d point, double scale)
        {
            // offset is a copy of the vector reference. The += below builds a new vector, so the
            // caller's point keeps its value.
            IwVector3d offset = point;
            string strTemp = str;
            for (int i = 0; i < strTemp.Length; i++)
            {
                Gfx.DrawCharacter(strTemp[i], offset, scale);
                // Example: at scale 2 starting from (0, 0, 0), the second character starts at (1,
                // 0, 0) and the third at (2, 0, 0).
                offset += new IwVector3d(scale / 2, 0, 0);
            }
        }

        /// <summary>
        /// Draws str laid out in textPlace, starting at that placement's local origin. The
        /// placement is swapped in only for this call.
        /// </summary>
        public static void DrawString(string str, IwAxis2Placement textPlace, double scale)
        {
            // The placement has to be in place before any glyph is built, because
            // DrawPartialCharacter reads it for every point.
            Gfx.SetTextPlacement(textPlace);
            Gfx.DrawString(str, new IwVector3d(0, 0, 0), scale);
            // Afterwards the field holds a fresh false-argument placement, not whatever was set
            // before this call.
            Gfx.SetTextPlacement(new IwAxis2Placement(false));
        }

        /// <summary>
        /// Draws a closed square with side 0.1 glyph units whose lower-left corner is localOrigin.
        /// The square's points are in unscaled glyph coordinates; point is the pen offset passed on
        /// to DrawPartialCharacter.
        /// </summary>
        public static void DrawDot(IwVector3d localOrigin, IwVector3d point, double scale)
        {
            // A new list is used here so the caller's own stroke list is left alone.
            IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();
            pts.Add(localOrigin + new IwVector3d(0, 0, 0));
            pts.Add(localOrigin + new IwVector3d(0.1, 0, 0));
            pts.Add(localOrigin + new IwVector3d(0.1, 0.1, 0));
            pts.Add(localOrigin + new IwVector3d(0, 0.1, 0));
            pts.Add(localOrigin + new IwVector3d(0, 0, 0));
            // Example: localOrigin (0.15, 0, 0) at scale 2 spans 0.3 to 0.5 in x and 0 to 0.2 in y
            // from the pen.
            Gfx.DrawPartialCharacter(point, scale, pts);
        }

        /// <summary>
        /// Draws the closed x-height bowl shared by a, b, d, g, o, p and q. It is an octagon-like
        /// loop 0.4 wide and 0.5 tall, with corners cut by 0.1.
        /// </summary>
        public static void DrawLowerCircle(IwVector3d point, double scale)
        {
            IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();
            // The loop starts and ends at the upper-right corner point, so the outline is closed.
            pts.Add(new IwVector3d(0.3, 0.5, 0));
            pts.Add(new IwVector3d(0.4, 0.4, 0));
            pts.Add(new IwVector3d(0.4, 0.1, 0));
            pts.Add(new IwVector3d(0.3, 0, 0));
            pts.Add(new IwVector3d(0.1, 0, 0));
            pts.Add(new IwVector3d(0, 0.1, 0));
            pts.Add(new IwVector3d(0, 0.4, 0));
            pts.Add(new IwVector3d(0.1, 0.5, 0));
            pts.Add(new IwVector3d(0.3, 0.5, 0));
            // Uses its own list and draws immediately. A caller's later strokes therefore start
            // from an empty list.
            Gfx.DrawPartialCharacter(point, scale, pts);
        }

        /// <summary>
        /// Builds each supported glyph as one or more polylines in a cell 0.4 wide. Capitals and
        /// digits reach height 1, lowercase bodies reach 0.5, and descenders go down to -0.5. Each
        /// finished stroke is sent through DrawPartialCharacter. Strokes that are not connected are
        /// drawn one after another from the same list, with ReSet between them.
        /// </summary>
        public static void DrawCharacter(char ch, IwVector3d point, double scale)
        {
            // One list is reused for every stroke of the glyph. After each draw it holds
            // transformed points, which is why a ReSet comes before the next stroke.
            IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();
            // Only the ASCII letters, digits and the punctuation listed below have cases. Anything
            // else falls to default and draws nothing.
            switch (ch)
            {
                // A dot on the baseline at x 0.2 to 0.3, plus a tail running from the dot's right
                // edge down to (0.15, -0.2) below the baseline.
                case ',':
                    Gfx.DrawDot(new IwVector3d(0.2, 0, 0), point, scale);
                    pts.Add(new IwVector3d(0.3, 0, 0));
                    pts.Add(new IwVector3d(0.15, -0.2, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // An arc from (0.2, 0) that bows left to x = 0 between heights 0.4 and 0.6 and
                // returns to (0.2, 1). The closing parenthesis below mirrors it about x = 0.2.
                case '(':
                    pts.Add(new IwVector3d(0.2, 0, 0));
                    pts.Add(new IwVector3d(0.05, 0.2, 0));
                    pts.Add(new IwVector3d(0, 0.4, 0));
                    pts.Add(new IwVector3d(0, 0.6, 0));
                    pts.Add(new IwVector3d(0.05, 0.8, 0));
                    pts.Add(new IwVector3d(0.2, 1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // Mirror of '(' about x = 0.2, reaching out to x = 0.4.
                case ')':
                    pts.Add(new IwVector3d(0.2, 0, 0));
                    pts.Add(new IwVector3d(0.35, 0.2, 0));
                    pts.Add(new IwVector3d(0.4, 0.4, 0));
                    pts.Add(new IwVector3d(0.4, 0.6, 0));
                    pts.Add(new IwVector3d(0.35, 0.8, 0));
                    pts.Add(new IwVector3d(0.2, 1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A single bar across the full cell width at height 0.5. The ReSet acts on the
                // list while it is still empty.
                case '-':
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // Only a dot, x 0.15 to 0.25 on the baseline, centred on the cell's middle at 0.2.
                case '.':
                    Gfx.DrawDot(new IwVector3d(0.15, 0, 0), point, scale);
                    break;
                // The bowl plus a right-hand stem from the baseline to x-height.
                case 'a':
                    Gfx.DrawLowerCircle(point, scale);
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // The bowl plus a left stem from the baseline to full height.
                case 'b':
                    Gfx.DrawLowerCircle(point, scale);
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0, 1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // The bowl outline without its right side: it runs from (0.4, 0.1) round the left
                // to (0.4, 0.4), so the gap faces right.
                case 'c':
                    pts.Add(new IwVector3d(0.4, 0.1, 0));
                    pts.Add(new IwVector3d(0.3, 0, 0));
                    pts.Add(new IwVector3d(0.1, 0, 0));
                    pts.Add(new IwVector3d(0, 0.1, 0));
                    pts.Add(new IwVector3d(0, 0.4, 0));
                    pts.Add(new IwVector3d(0.1, 0.5, 0));
                    pts.Add(new IwVector3d(0.3, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 0.4, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // The bowl plus a right stem from the baseline to full height.
                case 'd':
                    Gfx.DrawLowerCircle(point, scale);
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // Starts with the crossbar at height 0.3 and continues round the bowl in one
                // stroke, ending at (0.4, 0.1) so the lower right stays open.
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
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // The stem at x = 0.1 rises to 0.9 and hooks right along the top. The crossbar at
                // height 0.5 is drawn as a second stroke.
                case 'f':
                    pts.Add(new IwVector3d(0.1, 0, 0));
                    pts.Add(new IwVector3d(0.1, 0.9, 0));
                    pts.Add(new IwVector3d(0.2, 1, 0));
                    pts.Add(new IwVector3d(0.3, 1, 0));
                    pts.Add(new IwVector3d(0.4, 0.9, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    // ReSet clears the transformed points of the first stroke, so the crossbar
                    // starts from its own unscaled coordinates.
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // The bowl plus a right stem that drops to -0.4 and hooks left, ending at (0,
                // -0.3).
                case 'g':
                    Gfx.DrawLowerCircle(point, scale);
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, -0.4, 0));
                    pts.Add(new IwVector3d(0.3, -0.5, 0));
                    pts.Add(new IwVector3d(0.1, -0.5, 0));
                    pts.Add(new IwVector3d(0, -0.4, 0));
                    pts.Add(new IwVector3d(0, -0.3, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A full-height left stem. The second stroke forms the shoulder, starting on the
                // stem at 0.4, arching over x-height and descending the right side to the
                // baseline.
                case 'h':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0, 1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 0.4, 0));
                    pts.Add(new IwVector3d(0.1, 0.5, 0));
                    pts.Add(new IwVector3d(0.3, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 0.4, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A stem at x = 0.2 up to x-height, with a dot above it.
                case 'i':
                    pts.Add(new IwVector3d(0.2, 0, 0));
                    pts.Add(new IwVector3d(0.2, 0.5, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    // The dot spans x 0.15 to 0.25, centred on the stem, and y 0.6 to 0.7, which
                    // leaves a 0.1 gap above the stem.
                    Gfx.DrawDot(new IwVector3d(0.15, 0.6, 0), point, scale);
                    break;
                // A single stroke from the hook at the lower left, through the bottom of the
                // descender, up the right side to x-height. The dot spans x 0.3 to 0.4, so its
                // right edge lines up with the stem at x = 0.4.
                case 'j':
                    pts.Add(new IwVector3d(0, -0.3, 0));
                    pts.Add(new IwVector3d(0, -0.4, 0));
                    pts.Add(new IwVector3d(0.1, -0.5, 0));
                    pts.Add(new IwVector3d(0.3, -0.5, 0));
                    pts.Add(new IwVector3d(0.4, -0.4, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    Gfx.DrawDot(new IwVector3d(0.3, 0.6, 0), point, scale);
                    break;
                // A full-height stem plus two diagonals from (0, 0.4), one to the baseline corner
                // and one up to (0.4, 0.8).
                case 'k':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0, 1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 0.4, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 0.4, 0));
                    pts.Add(new IwVector3d(0.4, 0.8, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A short top serif and a stem at x = 0.2 in one stroke, then a foot bar across
                // the full width.
                case 'l':
                    pts.Add(new IwVector3d(0.1, 1, 0));
                    pts.Add(new IwVector3d(0.2, 1, 0));
                    pts.Add(new IwVector3d(0.2, 0, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A single zigzag at x-height: up the left side, down to the middle of the
                // baseline, up, and down the right side.
                case 'm':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0.2, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A single stroke up the left side, diagonally down to the baseline corner, then
                // up the right side, all at x-height.
                case 'n':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // The shared bowl alone.
                case 'o':
                    Gfx.DrawLowerCircle(point, scale);
                    break;
                // The bowl plus a left stem from x-height down to -0.5.
                case 'p':
                    Gfx.DrawLowerCircle(point, scale);
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0, -0.5, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // The bowl plus a right stem down to -0.4 with a tail that hooks right out to x =
                // 0.7.
                case 'q':
                    Gfx.DrawLowerCircle(point, scale);
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, -0.4, 0));
                    pts.Add(new IwVector3d(0.5, -0.5, 0));
                    pts.Add(new IwVector3d(0.6, -0.5, 0));
                    pts.Add(new IwVector3d(0.7, -0.4, 0));
                    pts.Add(new IwVector3d(0.7, -0.3, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A stem to x-height, then a shoulder that starts on the stem at 0.4 and ends at
                // (0.4, 0.4) without coming down.
                case 'r':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 0.4, 0));
                    pts.Add(new IwVector3d(0.1, 0.5, 0));
                    pts.Add(new IwVector3d(0.3, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 0.4, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A single twelve-point stroke at half height, starting at the lower left. The
                // waist between 0.25 and 0.3 joins the two curves.
                case 's':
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
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A stem at x = 0.2 reaching 0.7 and a crossbar at 0.5, so the stem rises 0.2
                // above the bar.
                case 't':
                    pts.Add(new IwVector3d(0.2, 0, 0));
                    pts.Add(new IwVector3d(0.2, 0.7, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A U-shape at x-height, then a second short stroke from (0.4, 0.1) to the
                // baseline that carries the right side down to the bottom of the cell.
                case 'u':
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0, 0.1, 0));
                    pts.Add(new IwVector3d(0.1, 0, 0));
                    pts.Add(new IwVector3d(0.3, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0.1, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    // Resetting here means the stub is drawn as its own two-point polyline.
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.4, 0.1, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A single V at x-height with its point at the middle of the baseline.
                case 'v':
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0.2, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A single W at x-height with two points on the baseline, at x 0.1 and 0.3.
                case 'w':
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0.1, 0, 0));
                    pts.Add(new IwVector3d(0.2, 0.5, 0));
                    pts.Add(new IwVector3d(0.3, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // Two crossing diagonals spanning the x-height box.
                case 'x':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A U-shape at x-height that carries on down the right side into a descender,
                // hooking left to (0, -0.4), all in one stroke.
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
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A single Z at x-height: top bar, diagonal, bottom bar.
                case 'z':
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A single stroke up the left leg to the apex and down to the right foot. It then
                // goes back up the right leg to (0.3, 0.5) and draws the crossbar leftwards to
                // (0.1, 0.5).
                case 'A':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0.2, 1, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    pts.Add(new IwVector3d(0.3, 0.5, 0));
                    pts.Add(new IwVector3d(0.1, 0.5, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // Two closed loops from SemiCircleRight, stacked at heights 0 and 0.5. Their left
                // sides together form the full-height stem.
                case 'B':
                    Gfx.SemiCircleRight(new IwVector3d(0, 0, 0), pts);
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    // Without this ReSet, the second loop would be appended to the
                    // already-transformed first loop and those points would be drawn again.
                    pts.ReSet();
                    Gfx.SemiCircleRight(new IwVector3d(0, 0.5, 0), pts);
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // An oval outline open on the right, running from (0.4, 0.1) round the left side
                // to (0.4, 0.9).
                case 'C':
                    pts.Add(new IwVector3d(0.4, 0.1, 0));
                    pts.Add(new IwVector3d(0.3, 0, 0));
                    pts.Add(new IwVector3d(0.1, 0, 0));
                    pts.Add(new IwVector3d(0, 0.1, 0));
                    pts.Add(new IwVector3d(0, 0.9, 0));
                    pts.Add(new IwVector3d(0.1, 1, 0));
                    pts.Add(new IwVector3d(0.3, 1, 0));
                    pts.Add(new IwVector3d(0.4, 0.9, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A closed outline: a straight left side and cut corners at the top and bottom
                // right.
                case 'D':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.3, 1, 0));
                    pts.Add(new IwVector3d(0.4, 0.9, 0));
                    pts.Add(new IwVector3d(0.4, 0.1, 0));
                    pts.Add(new IwVector3d(0.3, 0, 0));
                    pts.Add(new IwVector3d(0, 0, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A single stroke that goes along the bottom bar leftwards, up to mid-height, out
                // along the shorter middle bar and back. It then continues up to the top and draws
                // the top bar.
                case 'E':
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0.3, 0.5, 0));
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // Like E without the bottom bar. It starts at the bottom of the stem and retraces
                // the middle bar.
                case 'F':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0.3, 0.5, 0));
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // Starts with a spur from (0.2, 0.5) to the right edge, then runs down and round
                // the outline anticlockwise, ending at (0.4, 0.9).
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
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // Three separate strokes: two full-height verticals and a crossbar at 0.5.
                case 'H':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0, 1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // Three strokes: bottom bar, centre stem at x = 0.2, top bar.
                case 'I':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.2, 0, 0));
                    pts.Add(new IwVector3d(0.2, 1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A single hook starting at (0, 0.5), round the bottom, and up the right side to
                // full height.
                case 'J':
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0, 0.1, 0));
                    pts.Add(new IwVector3d(0.1, 0, 0));
                    pts.Add(new IwVector3d(0.3, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0.1, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A full-height stem and two diagonals from its midpoint to the right-hand
                // corners.
                case 'K':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0, 1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A single stroke down the stem, along the base, and a short upturn to 0.1 at the
                // right end.
                case 'L':
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0.1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A single stroke: up the left side, a V down to the centre at half height, and
                // down the right side.
                case 'M':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.2, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A single stroke up the left side, diagonally down to the bottom right, and up
                // the right side.
                case 'N':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A closed oval that starts and ends at (0.4, 0.9) and goes round anticlockwise
                // through the bottom.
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
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A stem over the lower half, then the SemiCircleRight loop on the upper half. The
                // loop's left side completes the stem to full height.
                case 'P':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    Gfx.SemiCircleRight(new IwVector3d(0, 0.5, 0), pts);
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // The same closed oval as O, plus a short tail from (0.3, 0.1) out to the
                // bottom-right corner.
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
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.3, 0.1, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // The same construction as P, plus a leg from (0.2, 0.5) on the loop's base to the
                // bottom-right corner.
                case 'R':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.2, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    Gfx.SemiCircleRight(new IwVector3d(0, 0.5, 0), pts);
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A single full-height stroke from the lower left to the upper right. The waist
                // between 0.5 and 0.6 joins the two curves.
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
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A centre stem at x = 0.2 and a full-width top bar.
                case 'T':
                    pts.Add(new IwVector3d(0.2, 0, 0));
                    pts.Add(new IwVector3d(0.2, 1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // Full-height sides joined round the bottom, then a separate stub from (0.4, 0.1)
                // that carries the right side down to the baseline.
                case 'U':
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0, 0.1, 0));
                    pts.Add(new IwVector3d(0.1, 0, 0));
                    pts.Add(new IwVector3d(0.3, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0.1, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.4, 0.1, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A single V from both top corners to the middle of the baseline.
                case 'V':
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.2, 0, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A single W from the top corners with two baseline points, at x 0.1 and 0.3.
                case 'W':
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.1, 0, 0));
                    pts.Add(new IwVector3d(0.2, 1, 0));
                    pts.Add(new IwVector3d(0.3, 0, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // Two crossing full-height diagonals.
                case 'X':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // The first stroke rises from the bottom centre to half height and goes out to the
                // top right. The second joins the top left to the same junction at (0.2, 0.5).
                case 'Y':
                    pts.Add(new IwVector3d(0.2, 0, 0));
                    pts.Add(new IwVector3d(0.2, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.2, 0.5, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A single stroke: top bar, diagonal from top right to bottom left, bottom bar.
                case 'Z':
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // The same closed oval as O, then a diagonal slash from (0, 0) to (0.4, 1) across
                // it.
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
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A small flag at the top left leading into a stem at x = 0.2, then a full-width
                // base bar.
                case '1':
                    pts.Add(new IwVector3d(0.1, 0.9, 0));
                    pts.Add(new IwVector3d(0.2, 1, 0));
                    pts.Add(new IwVector3d(0.2, 0, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A single stroke from the top-left curve over to the right side, down to half
                // height, diagonally to the bottom left, and along the base.
                case '2':
                    pts.Add(new IwVector3d(0, 0.9, 0));
                    pts.Add(new IwVector3d(0.1, 1, 0));
                    pts.Add(new IwVector3d(0.3, 1, 0));
                    pts.Add(new IwVector3d(0.4, 0.9, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A single stroke of two right-hand curves that meet at the notch (0.3, 0.5),
                // starting and ending at the left.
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
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A left arm from the top down to half height and a crossbar, then a separate stem
                // at x = 0.2 from 0 to 0.8.
                case '4':
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0.4, 0.5, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    pts.ReSet();
                    pts.Add(new IwVector3d(0.2, 0, 0));
                    pts.Add(new IwVector3d(0.2, 0.8, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A single stroke drawn upwards: base, lower curve, back left at half height, up
                // the left side, and the top bar.
                case '5':
                    pts.Add(new IwVector3d(0, 0, 0));
                    pts.Add(new IwVector3d(0.3, 0, 0));
                    pts.Add(new IwVector3d(0.4, 0.1, 0));
                    pts.Add(new IwVector3d(0.4, 0.4, 0));
                    pts.Add(new IwVector3d(0.3, 0.5, 0));
                    pts.Add(new IwVector3d(0, 0.5, 0));
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A single stroke that starts at half height on the left, runs round the lower
                // bowl back to (0, 0.4), then up the left side and over the top to (0.4, 0.9).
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
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A short upturn at the top left, the top bar, and a diagonal straight down to the
                // bottom-left corner.
                case '7':
                    pts.Add(new IwVector3d(0, 0.9, 0));
                    pts.Add(new IwVector3d(0, 1, 0));
                    pts.Add(new IwVector3d(0.4, 1, 0));
                    pts.Add(new IwVector3d(0, 0, 0));
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A single sixteen-point stroke. It starts at the waist (0.3, 0.5), goes round the
                // upper bowl, crosses the waist, goes round the lower bowl, and ends at (0.1,
                // 0.5).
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
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // A single stroke that starts at the lower left, goes up the right side and over
                // the top, down the left side to 0.6, and across the waist to the right edge.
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
                    Gfx.DrawPartialCharacter(point, scale, pts);
                    break;
                // No strokes are drawn. DrawString still moves its pen on by scale / 2, so the
                // character leaves a blank cell.
                default:
                    break;
            }
        }
    }
}
