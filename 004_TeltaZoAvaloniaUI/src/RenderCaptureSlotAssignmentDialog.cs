/*
 * Builds the list of passes that a retained capture EXR can offer, for the two engine names this
 * code accepts and a capture preset. A local factory stamps each pass with its EXR layer, channel
 * names built from per-character labels, a storage type and an availability state. A pass is
 * available only when the engine supports it and the capture file exists; otherwise it carries a
 * reason string. Presets other than Basic and Product also receive compositing passes, including
 * three Cryptomatte object layers and three material layers that only the Cycles engine supports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// One entry describes where a pass's channels live in the EXR and how it is previewed. When
/// Adjustable is set, AdjustmentKey names the setting that its strength or toggle maps to.
/// </summary>
internal sealed class RenderPassInfo
{
    public string? Name { get; set; }
    public string ExrLayerName { get; set; }
    public string? NativePass { get; set; }
    public string? FilePath { get; set; }
    public bool Available { get; set; }
    public string? UnavailableReason { get; set; }
    public bool NativeExactMatch { get; set; } = true;
    public string Storage { get; set; } = "Half";
    public string[]? SourceChannels { get; set; }
    public KeyShotPassPreviewKind PreviewKind { get; set; }
    public bool Supplemental { get; set; }
    public string Category { get; set; }
    public bool Adjustable { get; set; }
    public string? AdjustmentKey { get; set; }
}

internal static class RenderCapturePassCatalog
{
    internal static List<RenderPassInfo> Create(
        string engine,
        RenderCapturePreset preset,
        string captureFile)
    {
        // Engine names are matched case-insensitively, so "cycles_direct" selects Cycles too.
        bool cycles = string.Equals(
            engine,
            "CYCLES_DIRECT",
            StringComparison.OrdinalIgnoreCase);
        bool luxCore = string.Equals(
            engine,
            "LUXCORE_HEADLESS",
            StringComparison.OrdinalIgnoreCase);
        // Any other engine string throws, so every returned list belongs to Cycles or LuxCore.
        if (!cycles && !luxCore)
            throw new ArgumentException("Unsupported retained-capture renderer.", nameof(engine));
        // The Basic preset retains no passes at all.
        if (preset == RenderCapturePreset.Basic)
            return [];

        // The file is checked once, so every pass in a single call shares the same availability as
        // of this moment.
        bool captureAvailable = File.Exists(captureFile);
        string renderer = cycles ? "Direct Cycles" : "LuxCore";
        RenderPassInfo Pass(
            string name,
            string layer,
            string category,
            KeyShotPassPreviewKind previewKind,
            bool adjustable = false,
            string? adjustmentKey = null,
            bool supported = true,
            string? unavailableReason = null,
            string labels = "RGB",
            string storage = "Half") => new()
            {
                Name = name,
                ExrLayerName = layer,
                NativePass = layer,
                FilePath = supported ? captureFile : null,
                Available = supported && captureAvailable,
                NativeExactMatch = true,
                UnavailableReason = !supported
                    ? unavailableReason
                    : captureAvailable ? null : renderer + " did not retain its capture EXR.",
                Storage = storage,
                SourceChannels = supported ? SourceChannels(layer, labels) : null,
                PreviewKind = previewKind,
                Category = category,
                Adjustable = adjustable,
                AdjustmentKey = adjustmentKey
            };

        List<RenderPassInfo> passes =
        [
            Pass("Beauty", "Beauty", "Basic", KeyShotPassPreviewKind.Color,
                labels: "RGBA", storage: "Float"),
            Pass("Alpha", luxCore ? "Alpha" : "Beauty", "Basic",
                KeyShotPassPreviewKind.Scalar, true, "Alpha", labels: "A",
                storage: "Float"),
            Pass("Depth", "Depth", "Basic", KeyShotPassPreviewKind.Depth, false, null,
                labels: "Z", storage: "Float"),
            Pass("Object ID", "ObjectID", "Basic", KeyShotPassPreviewKind.Identifier,
                false, null, labels: "I", storage: "UInt")
        ];
        // A Product preset stops after these four Basic-category passes.
        if (preset == RenderCapturePreset.Product)
            return passes;

        passes.AddRange(
        [
            Pass("Material ID", "MaterialID", "Product Compositing",
                KeyShotPassPreviewKind.Identifier, labels: "I", storage: "UInt"),
            Pass("Diffuse", "Diffuse", "Product Compositing",
                KeyShotPassPreviewKind.Color, true, "Diffuse"),
            Pass("Glossy (Reflection)", "Specular", "Product Compositing",
                KeyShotPassPreviewKind.Color, true, "Glossy"),
            Pass("Transmission", "Transmission", "Product Compositing",
                KeyShotPassPreviewKind.Color, true, "Transmission"),
            Pass("Emission", "Emission", "Product Compositing",
                KeyShotPassPreviewKind.Color, true, "Emission"),
            Pass("Normal", "Normal", "Product Compositing",
                KeyShotPassPreviewKind.Normal, labels: "XYZ",
                storage: "Float")
        ]);

        // The reason applies only to passes marked unsupported, which for Cryptomatte means
        // LuxCore.
        string? cryptoUnavailable = luxCore
            ? "LuxCore does not provide Cryptomatte through this capture adapter."
            : null;
        // The "00" format gives layers CryptoObject00, CryptoObject01 and CryptoObject02, each
        // with RGBA float channels such as "CryptoObject00.R".
        for (int index = 0; index < 3; ++index)
        {
            string ordinal = index.ToString("00");
            passes.Add(Pass(
                "Cryptomatte Object " + ordinal,
                "CryptoObject" + ordinal,
                "Product Compositing",
                KeyShotPassPreviewKind.Identifier,
                supported: cycles,
                unavailableReason: cryptoUnavailable,
                labels: "RGBA",
                storage: "Float"));
        }
        for (int index = 0; index < 3; ++index)
        {
            string ordinal = index.ToString("00");
            passes.Add(Pass(
                "Cryptomatte Material " + ordinal,
                "CryptoMaterial" + ordinal,
                "Product Compositing",
                KeyShotPassPreviewKind.Identifier,
                supported: cycles,
                unavailableReason: cryptoUnavailable,
                labels: "RGBA",
                storage: "Float"));
        }

        if (preset != RenderCapturePreset.Product)
            return passes;

        passes.Add(Pass("Diffuse Direct", "Diffuse.Direct", "Production",
            KeyShotPassPreviewKind.Color, true, "DiffuseDirect"));
        passes.Add(Pass("Diffuse Indirect", "Diffuse.Indirect", "Production",
            KeyShotPassPreviewKind.Color, true, "DiffuseIndirect"));
        passes.Add(Pass("Glossy (Reflection) Direct", "Specular.Direct", "Production",
            KeyShotPassPreviewKind.Color, true, "GlossyDirect"));
        passes.Add(Pass("Glossy (Reflection) Indirect", "Specular.Indirect", "Production",
            KeyShotPassPreviewKind.Color, true, "GlossyIndirect"));
        passes.Add(Pass("Transmission Direct", "Transmission.Direct", "Production",
            KeyShotPassPreviewKind.Color, true, "TransmissionDirect"));
        passes.Add(Pass("Transmission Indirect", "Transmission.Indirect", "Production",
            KeyShotPassPreviewKind.Color, true, "TransmissionIndirect"));
        // The positional arguments fill adjustable, adjustmentKey, supported and unavailableReason
        // in order, so a volume pass is available only when the engine is Cycles.
        passes.Add(Pass("Volume Direct", "Volume.Direct", "Production",
            KeyShotPassPreviewKind.Color, true, "VolumeDirect", cycles,
            "LuxCore does not provide a separate volume decomposition through this capture adapter."));
        passes.Add(Pass("Volume Indirect", "Volume.Indirect", "Production",
            KeyShotPassPreviewKind.Color, true, "VolumeIndirect", cycles,
            "LuxCore does not provide a separate volume decomposition through this capture adapter."));
        passes.Add(Pass("Environment", "Environment", "Production",
            KeyShotPassPreviewKind.Color, true, "Environment", cycles,
            "LuxCore does not provide an isolated environment pass through this capture adapter."));
        passes.Add(Pass("Position", "Position", "Production",
            KeyShotPassPreviewKind.Normal, labels: "XYZ",
            storage: "Float"));
        // The positional false for supported marks motion vectors unavailable for both engines,
        // regardless of whether the capture file exists.
        passes.Add(Pass("Motion Vector", "Motion", "Production",
            KeyShotPassPreviewKind.Normal, false, null, false,
            renderer + " capture does not retain adjacent-frame motion vectors.", "XYZ",
            "Float"));
        passes.Add(Pass("Albedo", "Albedo", "Production",
            KeyShotPassPreviewKind.Color));
        return passes;
    }

    /// <summary>
    /// Builds one channel name per label character. For example, layer "Normal" with labels "XYZ"
    /// yields "Normal.X", "Normal.Y" and "Normal.Z".
    /// </summary>
    internal static string[] SourceChannels(string layer, string labels)
    {
        string[] channels = new string[labels.Length];
        for (int index = 0; index < labels.Length; ++index)
            channels[index] = layer + "." + labels[index];
        return channels;
    }
}
