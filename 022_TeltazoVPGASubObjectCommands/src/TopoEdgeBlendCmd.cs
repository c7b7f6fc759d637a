/*
 * Declares a serializable interactive command whose constructor hands its subdivision executive to
 * the base class; the type adds no further state or behavior.
 */
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Interval;
using Teltazo.SolidsSharp.Math;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface.NurbsSurface;
using Teltazo.SolidsSharp.Surface.Subd;

using System;


namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoEdgeBlendCmd : InteractiveCommand
    {
      
        public TopoEdgeBlendCmd(SubDExecutive subd) : base(subd) { }

    }
}
