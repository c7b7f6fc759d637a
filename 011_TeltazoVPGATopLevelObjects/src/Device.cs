/*
 * Declares a public Device class that currently has no members, so it carries no state or
 * behavior.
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
    public class Device
    {
    }
}
