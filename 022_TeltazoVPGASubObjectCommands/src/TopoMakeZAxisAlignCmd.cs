/*
 * Axis alignment fixed to the Z direction. The constructor sets axisToUse to (0,0,1) once the base
 * constructor has run, so selected vertices are lined up along Z by the inherited execute logic.
 * Copy preserves the type and axis, and GetName returns the Z label.
 */
using System;


using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Validation;
using Teltazo.SolidsSharp.Graphic;
using Teltazo.SolidsSharp.Solid;
using Teltazo.VPGASubObjectCommands.Resources;
using CommandStack;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoMakeZAxisAlignCmd : TopoMakeAxisAlignCmd
    {
        public TopoMakeZAxisAlignCmd( SubDExecutive executive )
            : base(executive)
        {
            axisToUse = new IwVector3d( 0.0, 0.0, 1.0 );
        }

        public override AbstractSubObjectCommand Copy()
        {
            return new TopoMakeZAxisAlignCmd( SubDExec ) { axisToUse = this.axisToUse };
        }

        public override string GetName()
        {
            return Strings.CommandLabels.AlignZ;
        }
    }
}
