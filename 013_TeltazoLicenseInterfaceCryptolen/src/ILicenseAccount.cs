/*
 * Declares the license account operations a license UI works against: read-only state (products,
 * current snapshot, machine code, last error text) and seven actions (activation, a two-step
 * evaluation, refresh, deactivation, import and export), each reporting success as a Boolean.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Teltazo.LicenseInterfaceCryptolens;

namespace Teltazo.LicenseInterfaceCryptolens.UI
{
    internal interface ILicenseAccount
    {
        IReadOnlyList<LicensedProduct> Products { get; }
        LicenseSnapshot Current { get; }
        string MachineCode { get; }
        string LastError { get; }
        Boolean Activate(String key);
        Boolean BeginEvaluation(PowerSurfacingEdition edition, String email);
        Boolean CompleteEvaluation(PowerSurfacingEdition edition, String email, String code);
        Boolean Refresh();
        Boolean Deactivate();
        Boolean Import(String path);
        Boolean Export(String path);
    }
}
