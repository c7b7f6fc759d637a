using System.Numerics;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Topology;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Graphics;
using Teltazo.SolidsSharp.Group;
using Teltazo.SubCommands;
using Teltazo.SketchingKernel;
using Teltazo.SolidsSharp.ExchangeAdapter;
using ExtensionMethodsForSubDModeling = Teltazo.SolidsSharp.Polygon.ExtensionMethodsForSubDModeling;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Debug helpers that act on the active viewport through Global.
    /// </summary>
    public class Dbg
    {
        public static void DXWindowShow()
        {
        }

        /// <summary>
        /// Removes everything drawn on the active viewport's overlay.
        /// </summary>
        public static void Erase()
        {
            Global.ActiveViewport.ClearOverlay();
        }
    }
}
