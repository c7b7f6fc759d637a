/*
 * Turns a render log, fed one line at a time, into progress snapshots whose overall percentage
 * never falls. Marker lines that start with VPGA_ do one of three things: start a stage with its
 * share of the overall 0–99 range, name the device, or give a direct percentage. Ordinary log
 * lines are read only while a stage is active. Each one is mapped to a phase (sampling, combining,
 * denoising/compositing, saving), and each phase fills a fixed slice of the stage's range. Every
 * result passes through Update, which keeps the overall value from dropping and carries a sequence
 * number that rises whenever the stage or phase changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Teltazo.AvaloniaUI;

internal sealed class BlenderProgressTracker
{
    /// <summary>
    /// All state is guarded by this lock, taken once per line in ConsumeLine, so every read and
    /// change of the fields below happens under it.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Distinct output paths seen in "Saved:" lines for the current stage; the comparer is
    /// case-insensitive, so a path repeated with other casing counts once.
    /// </summary>
    private readonly HashSet<string> savedFiles = new(StringComparer.OrdinalIgnoreCase);
    private string pass = "Preparing renderer", phase = "", device = "Device not selected yet";
    /// <summary>
    /// Bounds of the current stage on the overall scale; start lies in 0–99 and end in start–99.
    /// </summary>
    private double start, end;
    /// <summary>
    /// overall only rises; sequence grows on each new stage, progress marker or phase change;
    /// sampleOffset and sampleTarget feed the accumulated-sample text shown while sampling.
    /// </summary>
    private int overall, sequence, outputCount, sampleOffset, sampleTarget;
    /// <summary>
    /// True from a VPGA_STAGE marker until VPGA_STAGE_DONE or a VPGA_PROGRESS marker; plain log
    /// lines return null while it is false.
    /// </summary>
    private bool active;
    /// <summary>
    /// Matches counters such as "Sample 32/128" or "Rendering 3 / 10", capturing the current value
    /// and the total.
    /// </summary>
    private static readonly Regex Samples = new(@"\b(?:Sample|Rendering)\s+(\d+)\s*/\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures the first number followed by "%" that is not preceded by a digit or dot, so "12.5%"
    /// yields 12.5 and never 2.5 or 5.
    /// </summary>
    private static readonly Regex Percent = new(@"(?<![\d.])(\d+(?:\.\d+)?)\s*%", RegexOptions.CultureInvariant);

    public BlenderRenderProgress? ConsumeLine(string line)
    {
        // A null line is treated as empty, which matches no rule and returns null.
        lock (sync) return Consume(line ?? "");
    }

    private BlenderRenderProgress? Consume(string line)
    {
        if (line.StartsWith("VPGA_STAGE:", StringComparison.Ordinal))
        {
            try
            {
                var s = JsonSerializer.Deserialize<StageMessage>(line["VPGA_STAGE:".Length..]);
                if (s is null || string.IsNullOrWhiteSpace(s.Name) || !double.IsFinite(s.Start) || !double.IsFinite(s.End)) return null;
                // End is clamped to at least start; for example Start 20 and End 10 give a
                // zero-width stage at 20.
                pass = s.Name; start = Math.Clamp(s.Start, 0, 99); end = Math.Clamp(s.End, start, 99);
                outputCount = Math.Max(1, s.Outputs); sampleTarget = Math.Max(0, s.SampleTarget);
                // A new stage clears saved files and phase, so file counts and phase labels
                // restart.
                sampleOffset = Math.Clamp(s.SampleOffset, 0, sampleTarget); savedFiles.Clear(); active = true; phase = ""; sequence++;
                return Update("Preparing scene/device", null, start);
            }
            catch (JsonException) { return null; }
        }
        if (line == "VPGA_STAGE_DONE")
        {
            if (!active) return null;
            active = false;
            // Returns null when no stage is active, so a repeated done marker yields nothing.
            return Update("Pass complete", 100, end);
        }
        if (line.StartsWith("VPGA_DEVICE:", StringComparison.Ordinal))
        { var d = line["VPGA_DEVICE:".Length..]; device = DeviceFrom(d) ?? device; return Update(d, null, overall); }
        if (line.StartsWith("VPGA_PROGRESS:", StringComparison.Ordinal))
        {
            var rest = line["VPGA_PROGRESS:".Length..];
            var colon = rest.IndexOf(':');
            // Expects "VPGA_PROGRESS:<integer>:<detail>"; a missing colon or a non-integer prefix
            // drops the line.
            if (colon < 0 || !int.TryParse(rest.AsSpan(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)) return null;
            var detail = rest[(colon + 1)..];
            // A direct progress marker ends any active stage, so later log lines are ignored until
            // the next VPGA_STAGE.
            device = DeviceFrom(detail) ?? device; active = false; pass = detail.TrimEnd('.'); phase = ""; sequence++;
            return Update(detail, value >= 100 ? 100 : null, value);
        }
        if (!active) return null;
        if (line.StartsWith("VPGA_ACCUMULATE:", StringComparison.Ordinal))
        {
            try
            {
                var accumulation = JsonSerializer.Deserialize<AccumulationMessage>(line["VPGA_ACCUMULATE:".Length..]);
                if (accumulation is null || !double.IsFinite(accumulation.Percent)) return null;
                var percent = Math.Clamp(accumulation.Percent, 0, 100);
                SetPhase("Combining samples");
                // Combining fills 80–82% of the stage span; for example start 10, end 50 and
                // percent 50 give 10 + 40 × 0.81 = 42.4, floored to 42 in Update.
                return Update(accumulation.Detail ?? "Combining scene-linear render passes", percent, start + (end - start) * (0.80 + 0.02 * percent / 100.0));
            }
            catch (JsonException) { return null; }
        }
        var match = Samples.Match(line);
        if (match.Success && int.TryParse(match.Groups[1].Value, out var cur) && int.TryParse(match.Groups[2].Value, out var tot) && tot > 0)
        {
            // Sampling fills the first 80% of the stage; for example start 10, end 50 and "Sample
            // 32/128" give 10 + 40 × 0.8 × 0.25 = 18. Any text from "Remaining:" up to the next
            // "|" is appended as an estimate of time left.
            SetPhase("Sampling");cur = Math.Clamp(cur, 0, tot); var fraction = (double)cur / tot; var eta = ""; var i = line.IndexOf("Remaining:", StringComparison.OrdinalIgnoreCase);
            if (i >= 0) eta = " • " + line[i..].Split('|')[0].Trim();
            // With offset 256, target 512 and 32 new samples the detail reads "32 / 128 new
            // samples • 288 / 512 accumulated"; the sum is widened to long before it is capped at
            // the target.
            var detail = sampleTarget > 0
                ? $"{cur} / {tot} new samples • {Math.Min(sampleTarget, (long)sampleOffset + cur)} / {sampleTarget} accumulated{eta}"
                : $"{cur} / {tot} samples{eta}";
            return Update(detail, fraction * 100, start + (end - start) * 0.80 * fraction);
        }
        if (line.Contains("Compositing", StringComparison.OrdinalIgnoreCase) || line.Contains("compositor", StringComparison.OrdinalIgnoreCase) || line.Contains("Denois", StringComparison.OrdinalIgnoreCase))
        { SetPhase("Denoising / compositing"); var p = NativePercent(line); return Update(CleanStatus(line), p, start + (end - start) * (0.80 + 0.15 * (p ?? 0) / 100)); }
        const string savedPrefix = "Saved:"; var savedIndex = line.IndexOf(savedPrefix, StringComparison.Ordinal);
        if (savedIndex >= 0)
        {
            SetPhase("Saving images");
            var saved = line[(savedIndex + savedPrefix.Length)..].Trim().Trim('\'', '"'); savedFiles.Add(saved);
            // done is capped at outputCount, so extra files keep the percentage at 100; the shown
            // name is the text after the last slash or backslash.
            var done = Math.Min(savedFiles.Count, outputCount); var name = saved[(Math.Max(saved.LastIndexOf('/'), saved.LastIndexOf('\\')) + 1)..];
            // Saving fills the last 5%; for example 1 of 2 outputs in a 10–50 stage gives 10 + 40
            // × 0.975 = 49.
            return Update($"{done} / {outputCount} files — {name}", done * 100.0 / outputCount, start + (end - start) * (0.95 + 0.05 * done / outputCount));
        }
        if (line.Contains("| Finished", StringComparison.Ordinal))
        {
            SetPhase("Finishing render");
            return Update("Sampling finished; preparing image output", null, start + (end - start) * 0.80);
        }
        if (line.Contains("| Synchronizing", StringComparison.Ordinal) || line.Contains("| Updating", StringComparison.Ordinal) || line.Contains("| Loading", StringComparison.Ordinal) || line.Contains("| Initializing", StringComparison.Ordinal) || line.Contains("| Waiting for render", StringComparison.Ordinal))
        { SetPhase("Preparing scene/device"); return Update(CleanStatus(line), NativePercent(line), start); }
        return null;
    }

    /// <summary>
    /// Bumping sequence only on a real change means repeated lines within one phase keep the same
    /// number.
    /// </summary>
    private void SetPhase(string next)
    {
        if (phase == next) return;
        phase = next;
        sequence++;
    }

    private BlenderRenderProgress Update(string detail, double? percent, double estimatedOverall)
    {
        // Because of the max, an estimate below an earlier one, such as a new stage that starts
        // lower, leaves the reported value where it was.
        overall = Math.Max(overall, (int)Math.Clamp(Math.Floor(estimatedOverall), 0, 100));
        // The label is the pass alone, or "pass — phase" once a phase is set.
        return new(overall, string.IsNullOrEmpty(phase) ? pass : pass + " — " + phase, detail, percent, device, sequence);
    }

    private static double? NativePercent(string line)
    {
        var match = Percent.Match(line); if (!match.Success) return null;
        return double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? Math.Clamp(value, 0, 100) : null;
    }

    /// <summary>
    /// Keeps the text after the first "|" that follows "Mem:", or after the first "|" at all when
    /// there is no "Mem:". If the rest starts with "Fra:", one more "|"-separated field is dropped.
    /// </summary>
    private static string CleanStatus(string line)
    {
        var mem = line.IndexOf("Mem:", StringComparison.Ordinal);
        var separator = line.IndexOf('|', mem >= 0 ? mem : 0);
        var clean = separator >= 0 ? line[(separator + 1)..].Trim() : line.Trim();
        if (clean.StartsWith("Fra:", StringComparison.Ordinal))
        {
            var i = clean.IndexOf('|');
            if (i >= 0) clean = clean[(i + 1)..].Trim();
        }
        return clean;
    }

    /// <summary>
    /// Takes the text after "using " as the device name; failing that, the whole message counts
    /// when it mentions CPU or "GPU renderer"; otherwise null keeps the previous device.
    /// </summary>
    private static string? DeviceFrom(string message)
    {
        var using_ = message.IndexOf("using ", StringComparison.OrdinalIgnoreCase);
        if (using_ >= 0) return message[(using_ + 6)..].Trim().TrimEnd('.');
        if (message.Contains("CPU", StringComparison.OrdinalIgnoreCase)) return message.Trim().TrimEnd('.');
        if (message.Contains("GPU renderer", StringComparison.OrdinalIgnoreCase)) return message.Trim().TrimEnd('.');
        return null;
    }

    /// <summary>
    /// Payload of VPGA_STAGE; Outputs stays 1 when the JSON omits it, and Consume clamps every
    /// number before use.
    /// </summary>
    private sealed class StageMessage
    {
        public string Name { get; set; }
        public int Outputs { get; set; } = 1;
        public double Start { get; set; }
        public double End { get; set; }
        public int SampleOffset { get; set; }
        public int SampleTarget { get; set; }
    }

    /// <summary>
    /// Payload of VPGA_ACCUMULATE; a null Detail falls back to a fixed description.
    /// </summary>
    private sealed class AccumulationMessage
    {
        public double Percent { get; set; }
        public string Detail { get; set; }
    }
}
