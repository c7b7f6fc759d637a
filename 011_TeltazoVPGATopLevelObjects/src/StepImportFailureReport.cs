using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.StepFileReader;
using Teltazo.SubCommands;

namespace Teltazo.VPGATopLevelObjects;

#nullable enable

/// <summary>
/// Presentation helpers for per-part STEP tessellation failures. Importer
/// orchestration remains close to the importer; command-shared conversion and
/// pruning primitives live here.
/// </summary>
public static class StepImportFailureReport
{
    /// <summary>Formats a structured tessellation failure for user-facing warnings.</summary>
    public static string FormatTessellationFailure(
        StepBrepSource? source,
        string? objectName,
        BrepFaceTessellationFailure failure)
    {
        // FaceNumber 0 marks a failure that concerns the whole object, not one face, and such a
        // failure gets no face details.
        var faceDescription = failure.FaceNumber > 0
            ? $", face #{failure.FaceNumber} (UniqueId {failure.FaceId}"
            : string.Empty;
        if (failure.FaceNumber > 0)
        {
            if (failure.SurfaceId is not null)
            {
                faceDescription += $"; SurfaceID {failure.SurfaceId.Value}";
            }
            // The STEP face entity id is added only when the source has a mapping for this face's
            // UniqueId.
            if (source is not null && source.FaceEntityIds.TryGetValue(failure.FaceId, out var stepFaceId))
            {
                faceDescription += $"; STEP face #{stepFaceId}";
            }

            // This closes the parenthesis that was opened in faceDescription above.
            faceDescription += ")";
        }

        return $"Tessellation failed for {DescribeSource(source, objectName)}{faceDescription}: {failure.Reason}";
    }

    /// <summary>
    /// Formats an unstructured exception from a non-face tessellation failure.
    /// Future callers that catch a tessellation exception outside face
    /// processing should use this formatter rather than probing exception
    /// properties directly.
    /// </summary>
    public static string FormatTessellationFailure(
        StepBrepSource? source,
        string? objectName,
        Exception error)
        => $"Tessellation failed for {DescribeSource(source, objectName)}: {error.GetBaseException().Message}";

    /// <summary>
    /// Updates a brep's graphic cache while preserving its source identity
    /// and converting recoverable tessellation failures into warnings.
    /// Reports any structured face failures accumulated during the call.
    /// Returns <c>true</c> unless a recoverable exception or
    /// object-level failure prevented a displayable result.
    /// </summary>
    public static bool TessellateBrep(
        VPGABrepObject body,
        StepBrepSource? source,
        List<string> warnings,
        Action? updateGraphicCache = null)
    {
        var success = true;
        var previousOrdinal = body.TessellationImportOrdinal;
        // The part's ordinal is set for the duration of the call so that failures can be tied to
        // it. An object without a source uses 0.
        body.TessellationImportOrdinal = source?.Ordinal ?? 0;
        try
        {
            if (updateGraphicCache is null)
                body.UpdateGraphicCache();
            else
                updateGraphicCache();

        }
        catch (Exception error) when (BrepTessellationRecovery.IsRecoverable(error))
        {
            warnings.Add(FormatTessellationFailure(source, body.Name, error));
            success = false;
        }
        finally
        {
            // The previous ordinal is restored, and recorded failures are reported, even when the
            // update throws.
            body.TessellationImportOrdinal = previousOrdinal;
            foreach (var failure in body.TessellationFailures)
            {
                warnings.Add(FormatTessellationFailure(source, body.Name, failure));
                // A failed face only adds a warning. An object-level failure marks the whole part
                // as not displayable.
                if (failure.FaceNumber == 0)
                    success = false;
            }
        }

        return success;
    }

    /// <summary>
    /// Remove failed bodies and API body references together. A reference must
    /// not expose a Breps array whose node is absent from the command graph; undo
    /// and storage shrink use the same removal API.
    /// </summary>
    public static void RemoveFailedObjects(
        IwTArray<VPGABrepObject> bodies,
        IwTArray<VPGAReferenceObject> references,
        IEnumerable<VPGABrepObject> failures,
        AbstractTopLevelCommand? command = null)
    {
        var failureSet = new HashSet<VPGABrepObject>(failures);
        // The loops run backwards so that RemoveAt does not shift items that have not been visited
        // yet. References are removed before bodies, so none is left pointing at a body that has
        // already been disposed.
        for (var index = references.Size - 1; index >= 0; --index)
        {
            var reference = references[index];
            if (reference.ObjectBeingReferenced is VPGABrepObject body && failureSet.Contains(body))
            {
                // Each item is removed from the command before it is disposed, so the command
                // graph never holds a disposed node.
                command?.RemoveOutput(reference);
                references.RemoveAt(index);
                reference.Dispose();
            }
        }

        for (var index = bodies.Size - 1; index >= 0; --index)
        {
            var body = bodies[index];
            if (failureSet.Contains(body))
            {
                command?.RemoveOutput(body);
                bodies.RemoveAt(index);
                body.Dispose();
            }
        }
    }

    /// <summary>
    /// A source takes priority over the object name. A missing name is shown as "Unnamed object".
    /// </summary>
    private static string DescribeSource(StepBrepSource? source, string? objectName)
        => source is null
            ? $"object '{objectName ?? "Unnamed object"}'"
            : $"STEP part #{source.Ordinal} ({source.DisplayName}; {source.EntityType} #{source.EntityId})";
}
