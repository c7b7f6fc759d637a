/*
 * Three fixed-direction variants of the axis-align command, each setting axisToUse to a unit axis
 * in its constructor. Each has its own name and persisted contract, while all alignment work stays
 * in the base ExecuteInternal.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.topomakexaxisaligncmd", 1)]
    public class TopoMakeXAxisAlignCmd : TopoMakeAxisAlignCmd
    {
        public TopoMakeXAxisAlignCmd(SubDExecutive executive) : base(executive)
        {
            // Runs after the base constructor and the base field initializer, so this value
            // replaces the zero default before any execution.
            axisToUse = new IwVector3d(1, 0, 0);
        }

        public override string GetName()
        {
            return "Align X-Axis";
        }
    }

        [Serializable]
    [PersistedContract("psiw.subcommands.topomakezaxisaligncmd", 1)]
    public class TopoMakeZAxisAlignCmd : TopoMakeAxisAlignCmd
    {
        public TopoMakeZAxisAlignCmd(SubDExecutive executive) : base(executive)
        {
            axisToUse = new IwVector3d(0, 0, 1);
        }

        public override string GetName()
        {
            return "Align Z-Axis";
        }
    }

        [Serializable]
    [PersistedContract("psiw.subcommands.topomakeyaxisaligncmd", 1)]
    public class TopoMakeYAxisAlignCmd : TopoMakeAxisAlignCmd
    {
        public TopoMakeYAxisAlignCmd(SubDExecutive executive) : base(executive)
        {
            axisToUse = new IwVector3d(0, 1, 0);
        }

        public override string GetName()
        {
            return "Align Y-Axis";
        }
    }
}
