/*
 * Turns an Avalonia pointer event into integer mouse coordinates in device pixels, plus button and
 * wheel state; the other constructor holds plain coordinates with all buttons up.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using System;

namespace Teltazo.VPGATopLevelObjects
{
    public class IwMouseData
    {
        public int X { get; private set; }
        public int Y { get; private set; }
        public bool LeftButton { get; set; }
        public bool RightButton { get; set; }
        public bool MiddleButton { get; set; }
        public int Delta { get; set; }
        public object Sender { get; set; }

        public IwMouseData(int x, int y)
        {
            LeftButton = false;
            RightButton = false;
            MiddleButton = false;
            X = x;
            Y = y;
        }

        public IwMouseData(Visual sender, PointerEventArgs args)
        {
            Sender = sender;
            
            var point = args.GetCurrentPoint(sender);
            
            var topLevel = TopLevel.GetTopLevel(sender);
            // Falls back to 1.0 when the sender has no top level. For example, a logical X of 10.4
            // at scaling 1.5 gives 15.6, which rounds to 16.
            double scaling = topLevel?.RenderScaling ?? 1.0;

            X = (int)Math.Round(point.Position.X * scaling);
            Y = (int)Math.Round(point.Position.Y * scaling);
            
            // A button also counts as down on the event that releases it, so a release handler can
            // still see which button was let go.
            LeftButton = point.Properties.IsLeftButtonPressed || point.Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonReleased;
            RightButton = point.Properties.IsRightButtonPressed || point.Properties.PointerUpdateKind == PointerUpdateKind.RightButtonReleased;
            MiddleButton = point.Properties.IsMiddleButtonPressed || point.Properties.PointerUpdateKind == PointerUpdateKind.MiddleButtonReleased;

            if (args is PointerWheelEventArgs wheelArgs)
            {
                // Scales the wheel by 120 per unit, so one notch with Delta.Y of 1.0 gives 120 and
                // -0.5 gives -60.
                Delta = (int)Math.Round(wheelArgs.Delta.Y * 120);
            }
            else
            {
                Delta = 0;
            }
        }
    }
}
