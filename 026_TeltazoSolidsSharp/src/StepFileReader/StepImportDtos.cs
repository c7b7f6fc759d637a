/*
 * Records that carry which STEP parts and faces were picked for import, plus a display label for
 * each part.
 */
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.StepFileReader;

public sealed record StepImportPart(
    int Ordinal,
    long EntityId,
    string ProductName,
    string BodyName,
    int FaceCount)
{
    /// <summary>
    /// Joins both names as "Product / Body" when both are non-blank, otherwise uses whichever is
    /// present, otherwise "Unnamed part".
    /// </summary>
    public string DisplayName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(ProductName))
                return !string.IsNullOrWhiteSpace(BodyName) ? $"{ProductName} / {BodyName}" : ProductName;

            return !string.IsNullOrWhiteSpace(BodyName) ? BodyName : "Unnamed part";
        }
    }
}

public sealed record StepImportSelection(
    StepFileData Data,
    IReadOnlyList<int> Ordinals)
{
    /// <summary>
    /// Defaults to an empty dictionary, so lookups work without a null check.
    /// </summary>
    public IReadOnlyDictionary<int, StepImportFaceSelection[]> Faces { get; init; } =
        new Dictionary<int, StepImportFaceSelection[]>();
}

public sealed record StepImportFaceSelection(
    int SurfaceId,
    bool IncludeAdjacent = false,
    long[] StepFaceIds = null,
    string SourceSha256 = null);

public sealed record StepImportObjectSelection(
    int Number,
    StepImportFaceSelection[] Faces = null,
    long EntityId = 0,
    string ProductName = null,
    string BodyName = null);
