/*
 * Declares calls that capture, evaluate and apply animation state as JSON objects within a
 * platform context.
 */
using System.Text.Json.Nodes;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

public interface IDiagnosticAnimationAdapter
{
    JsonObject Capture(PlatformContext context);
    JsonObject Evaluate(PlatformContext context);
    void Apply(PlatformContext context, JsonObject state);
}
