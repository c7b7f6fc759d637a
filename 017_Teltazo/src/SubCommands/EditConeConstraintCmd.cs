/*
 * Declares a persisted SubD command that holds four distance values for a cone constraint. The
 * values are kept in the base class's keyed GetValue/SetValue store, and the command reports a
 * display name and an icon resource.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands;

[PersistedContract("psiw.subcommands.editconeconstraintcmd", 1)]
[Serializable]
public class EditConeConstraintCmd : EditSurfaceConstraintCmd
{
    /// <summary>
    /// Each property reads and writes under a string key equal to its own name. The getter and
    /// setter must use the same key string, or reads will not see writes.
    /// </summary>
    public Distance ConeTopRadius
    {
        get => GetValue<Distance>("ConeTopRadius");
        set => SetValue("ConeTopRadius", value);
    }

    public Distance ConeBottomRadius
    {
        get => GetValue<Distance>("ConeBottomRadius");
        set => SetValue("ConeBottomRadius", value);
    }

    public Distance ConeHeight
    {
        get => GetValue<Distance>("ConeHeight");
        set => SetValue("ConeHeight", value);
    }


    public Distance TopHeight
    {
        get => GetValue<Distance>("TopHeight");
        set => SetValue("TopHeight", value);
    }


    public EditConeConstraintCmd(SubDExecutive executive)
        : base(executive)
    {
    }

    public override string GetTypeName()
    {
        return "Cone Constraint";
    }

    public override Uri GetURI()
    {
        return new Uri(@"avares://PowerSurfacingStudio/Resources/SubD/S_Hinge_24.png");
    }
}
