using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using SolidWorks.Interop.sldworks;

namespace Teltazo.VPGATopLevelObjects.ObjectLevel;

/// <summary>
/// Connects to SolidWorks and sends the model's geometry into a new SolidWorks part.
/// </summary>
[SupportedOSPlatform("windows")]
public static class SolidworksExporter
{
    /// <summary>
    /// Uses the SolidWorks session already running, and starts SolidWorks when there is none.
    /// </summary>
    public static ISldWorks ConnectToSolidWorks()
    {
        if (NativeMethods.TryGetRunningSolidWorks(out var running))
            return running!;
        var type = Type.GetTypeFromProgID("SldWorks.Application")
            ?? throw new InvalidOperationException("SolidWorks is not installed on this computer.");
        return Activator.CreateInstance(type) as ISldWorks
            ?? throw new InvalidOperationException("SolidWorks could not be started.");
    }

    /// <summary>
    /// Sends the breps of the given commands, and SubD bodies converted to breps at their own
    /// conversion quality, as bodies of one new SolidWorks part. Each body goes in world position
    /// and in meters, SolidWorks' own unit. Failures are shown to the user.
    /// </summary>
    public static void OpenAndSendToSW(IwTArray<AbstractTopLevelCommand> commands)
    {
        try
        {
            var application = ConnectToSolidWorks();
            application.Visible = true;
            var document = application.NewPart() as ModelDoc2
                ?? throw new InvalidOperationException("SolidWorks could not create a new part.");
            double toMeters = IwMath.ConversionScale(Global.OpenContext.ModelUnits, IwUnits.Meters);
            int sent = 0;
            foreach (var command in commands)
            {
                foreach (var geometry in command.GetResultingGeometryObjects())
                {
                    using IwBrep brep = WorldBrep(geometry, toMeters);
                    if (brep == null)
                        continue;
                    if (SolidworksBrepConverter.LoadBreps(brep, application, document, geometry.Name ?? "", false, null))
                        sent++;
                }
            }
            if (sent == 0)
                GlobalCore.UICallback.DisplayError("No visible brep or SubD objects were found to send to SOLIDWORKS.");
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            GlobalCore.UICallback.DisplayError("Unable to send to SOLIDWORKS: " + ex.Message);
        }
    }

    /// <summary>
    /// A copy of the object's brep (a reference's referenced brep, a SubD's conversion) placed by
    /// the object's node placement and scale and scaled to meters; null for other objects.
    /// </summary>
    private static IwBrep WorldBrep(AbsGeometricObject geometry, double toMeters)
    {
        var source = geometry is VPGAReferenceObject reference ? reference.ObjectBeingReferenced : geometry;
        IwBrep brep;
        if (source is VPGABrepObject brepObject && brepObject.Brep != null)
            brep = new IwBrep(brepObject.Brep);
        else if (source is VPGASubDObject subd)
        {
            subd.ComputeSubdivisionLevels(subd.SubDExec.SubDConversionQuality, out int levels);
            brep = subd.CreateBrepFromSubDWithProgress(SubDConversionType.StandardNurbs,
                subd.SubDExec.SubDConversionQuality, levels, false, out _);
            if (brep == null)
                return null;
        }
        else
            return null;
        // As the export paths do, the placement carries rotation and translation and the node scale
        // is applied once, through the scale vector, together with the unit change.
        double scale = geometry.NodeScale.x * toMeters;
        IwAxis2Placement placement = geometry.NodePlacement;
        placement = new IwAxis2Placement(placement.Origin / geometry.NodeScale.x, placement.XAxis, placement.YAxis);
        brep.Transform(placement, new IwVector3d(scale, scale, scale));
        return brep;
    }
}
