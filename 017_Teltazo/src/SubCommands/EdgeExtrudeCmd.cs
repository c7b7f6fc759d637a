/*
 * Extrude variant of the shared edge operation, whose height is a dialog-editable value kept in
 * the command's property bag. Any property change sets a flag that stops in-place updates.
 * Disposal releases each recorded mesh operation before the array that holds them.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;

namespace Teltazo.SubCommands;

[Serializable][PersistedContract("psiw.subcommands.edgeextrudecmd", 1)]
public class EdgeExtrudeCmd : EdgeExtrudeOrChamfer
{
    /// <summary>
    /// Separate from the base class's private property of the same name; set by OnPropertyChange
    /// and read by CanUpdateInPlace.
    /// </summary>
    [field: PersistedField(1)]
    bool ChangePreventsUpdateInPlace { get; set; } = false;

    [DialogDefaultable]
    [DistanceParam(DistanceUnits.Relative, Title = "Distance", Default = 0, Min = 0, Inc = 1)]
    public override Distance ExtrudeHeightDistance { 
        // Read by the base ExecuteInternal as the distance vertices move along the selected faces'
        // normals.
        get => GetValue<Distance>("ExtrudeHeightDistance");
        set => SetValue("ExtrudeHeightDistance", value); 
    }

    public override string GetTypeName() => "Edge Extrude";

    public override Uri GetURI() => new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Extrude_24.png");

    public EdgeExtrudeCmd(SubDExecutive executive) : base(executive) {
        PropertyChanged += OnPropertyChange;
    }

    void OnPropertyChange(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        ChangePreventsUpdateInPlace = true;
    }

    protected override void Dispose(bool disposing)
    {
        // The IsDisposed check makes a second Dispose call do nothing.
        if (!IsDisposed)
        {
            if (disposing && m_smbOperations != null)
            {
                // Each recorded operation is disposed before the array holding them.
                m_smbOperations.DisposeContents<IwUndoableOperation>();
                m_smbOperations.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    protected override GeomOperationTypes UpdateInPlace()
    {
        return GeomOperationTypes.None | GeomOperationTypes.None | GeomOperationTypes.None;
    }

    protected override bool CanUpdateInPlace()
    {
        // Once any property change has set the flag, the command must be rebuilt instead of
        // updated in place.
        if (ChangePreventsUpdateInPlace)
        {
            return false;
        }

        return true;
    }

    public override string GetName() => "Extrude";
}
