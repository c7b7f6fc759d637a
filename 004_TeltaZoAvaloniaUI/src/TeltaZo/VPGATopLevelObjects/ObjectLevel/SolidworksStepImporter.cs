using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using Teltazo.SolidsSharp.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Teltazo.VPGATopLevelObjects.ObjectLevel;

/// <summary>
/// Reads the solid bodies of an open SolidWorks part or assembly step by step, one body at a
/// time: each is converted through SolidworksImporter.ConvertBody, placed by its component, given
/// its colour and matched to the body identity of an earlier import of the same file.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class SolidworksStepImporter
{
    internal static SolidworksImportResult Read(
        ISldWorks application,
        ModelDoc2 document,
        SolidworksImportOptions options,
        IProgress<SolidworksImportProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        ArgumentNullException.ThrowIfNull(document);
        var warnings = new List<string>();
        var bodies = new List<SolidworksImportedBody>();
        // An unsaved document has no path; its bodies still import but can't be matched later.
        string sourcePath = document.GetPathName() ?? "";
        var matcher = new SolidworksIdentityMatcher(sourcePath, options.PreviousBodies,
            (first, second) => document.Extension.IsSamePersistentID(first, second) == 1);
        IwColor? documentColor = SolidworksColors.ReadModel(document, null, warnings);
        try
        {
            if (document is AssemblyDoc assembly)
            {
                object[] components = assembly.GetComponents(false) as object[] ?? [];
                for (int i = 0; i < components.Length; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var component = (Component2)components[i];
                    progress?.Report(new SolidworksImportProgress(component.Name2, i, components.Length));
                    // Suppressed components have no bodies; hidden ones count only when asked for.
                    if (component.IsSuppressed() || !options.IncludeHidden && component.IsHidden(true))
                        continue;
                    IwColor? componentColor = SolidworksColors.ReadComponent(component, warnings)
                        ?? SolidworksColors.ReadComponentModel(component, warnings) ?? documentColor;
                    string componentPath = SolidworksIdentityMatcher.ComponentIdPath(component);
                    foreach (object body in component.GetBodies3((int)swBodyType_e.swSolidBody, out _) as object[] ?? [])
                        Add((Body2)body, component.Transform2, componentPath, componentColor);
                }
            }
            else if (document is PartDoc part)
            {
                object[] partBodies = part.GetBodies2((int)swBodyType_e.swSolidBody, !options.IncludeHidden) as object[] ?? [];
                for (int i = 0; i < partBodies.Length; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var body = (Body2)partBodies[i];
                    progress?.Report(new SolidworksImportProgress(body.Name, i, partBodies.Length));
                    Add(body, null, "", documentColor);
                }
            }
            else
                throw new InvalidOperationException("Only SolidWorks parts and assemblies can be imported.");
        }
        catch
        {
            foreach (var body in bodies)
                body.Dispose();
            throw;
        }
        if (bodies.Count == 0)
            warnings.Add("The SolidWorks document has no solid bodies to import.");
        return new SolidworksImportResult(document.GetTitle(), bodies, warnings) { SourcePath = sourcePath };

        void Add(Body2 body, MathTransform? transform, string componentPath, IwColor? inheritedColor)
        {
            // The identity is taken before conversion, so a body SolidWorks can't name fails the
            // import before any geometry is built.
            var identity = matcher.Match(componentPath, document.Extension.GetPersistReference3(body) as byte[]);
            var brep = SolidworksImporter.ConvertBody(body, transform, options.UnitsPerMeter, progress, cancellationToken);
            IwColor? color = SolidworksColors.ReadBody(body, warnings) ?? inheritedColor;
            bodies.Add(new SolidworksImportedBody(body.Name, componentPath, brep, color, identity));
        }
    }
}
