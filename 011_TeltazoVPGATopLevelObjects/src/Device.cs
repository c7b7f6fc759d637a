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
    /// Declares no members in the code shown here.
    /// </summary>
    public class Device
    {
    }
}
