/*
 * Debug helpers: DXWindowShow does nothing, and Erase clears whatever is drawn on the overlay of
 * the active viewport.
 */
using System.Numerics;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SubCommands;
using Teltazo.SketchingKernel;
using ExtensionMethodsForSubDModeling = Teltazo.SolidsSharp.Polygon.ExtensionMethodsForSubDModeling;

namespace Teltazo.VPGATopLevelObjects
{
    public class Dbg
    {
        public static void DXWindowShow()
        {
        }

        public static void Erase()
        {
            Global.ActiveViewport.ClearOverlay();
        }
    }
}
