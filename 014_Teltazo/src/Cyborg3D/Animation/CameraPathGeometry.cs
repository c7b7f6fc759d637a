/*
 * Samples a camera keyframe list into index-aligned eye and look-at polylines for drawing, and
 * frames those samples with an overview camera. Create walks each consecutive key pair, then
 * appends the last key's view and a tail reaching its composition's final time. StepEdges is one
 * shorter than the paths, and SpanStarts indexes into them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.SolidsSharp.Brep;
namespace Teltazo.Cyborg3D.Animation
{
    internal sealed class CameraPathGeometry
    {
        internal static IwVector3d Vector(IwCameraVector p) => new(p.X, p.Y, p.Z);
        internal sealed record Point(Guid KeyId, double Time, IwCameraVector Eye, IwCameraVector Target);
        internal Point[] Points { get; private init; } = [];
        internal IwCameraVector[] EyePath { get; private init; } = [];
        internal IwCameraVector[] TargetPath { get; private init; } = [];
        /// <summary>
        /// Entry i covers the segment from sample i to i+1; it is true when that span's starting
        /// key has PathToNext "Constant".
        /// </summary>
        internal bool[] StepEdges { get; private init; } = [];
        /// <summary>First sample of each consecutive marker span, so selecting key n can display span n.</summary>
        internal IReadOnlySet<int> SpanStarts { get; private init; } = new HashSet<int>();
        internal static CameraPathGeometry Create(IReadOnlyList<IwCameraKeyframe> keys)
        {
            List<IwCameraVector> eye = [], target = []; var step = new List<bool>(); var spans = new HashSet<int>();
            // Samples per span keep the total near 2000: 3 keys give 2000/2 clamped to 24, 200
            // keys give 2000/199 = 10.
            var steps = Math.Clamp(2000 / Math.Max(1, keys.Count - 1), 1, 24);
            for (var m = 0; m + 1 < keys.Count; m++)
            {
                spans.Add(eye.Count);
                // Controls are the previous, current, next and following keys; the first span has
                // no previous key, so it takes keys 0 to 2.
                var controls = keys.Skip(Math.Max(0, m - 1)).Take(m == 0 ? 3 : 4).ToArray();
                for (var i = 0; i < steps; i++)
                {
                    // i stops at steps-1, so a span leaves out its end key, which the next span or
                    // the final append supplies.
                    var u = keys[m].Time + (keys[m + 1].Time - keys[m].Time) * i / steps;
                    var v = IwCameraAnimation.Evaluate(controls, u, true);
                    eye.Add(v.Eye); target.Add(v.LookAt); step.Add(keys[m].PathToNext == "Constant");
                }
            }
            if (keys.Count > 0)
            {
                eye.Add(keys[^1].View.Eye); target.Add(keys[^1].View.LookAt); step.Add(false);
                // Extend the path past the final marker up to the end of its composition.
                var end = keys[^1].Composition?.Keys.LastOrDefault()?.Time ?? keys[^1].Time;
                // The 24 tail samples are added only when the composition ends after the last key.
                for (var i = 1; end > keys[^1].Time && i <= 24; i++)
                {
                    var v = keys[^1].EvaluateView(keys[^1].Time + (end - keys[^1].Time) * i / 24);
                    eye.Add(v.Eye); target.Add(v.LookAt); step.Add(false);
                }
            }
            // Trimming StepEdges drops the final sample's flag, leaving one per segment.
            return new()
            {
                Points = keys.Select(k => new Point(k.Id, k.Time, k.View.Eye, k.View.LookAt)).ToArray(),
                EyePath = [.. eye], TargetPath = [.. target], StepEdges = [.. step.Take(Math.Max(0, eye.Count - 1))], SpanStarts = spans,
            };
        }
        /// <summary>Fits the context path in the requested viewport aspect; an empty path becomes a default camera.</summary>
        internal IwCamera Overview(double aspect)
        {
            var points = EyePath.Concat(TargetPath).ToArray();
            if (points.Length == 0) return new IwCamera { AspectRatio = aspect };
            var center = new IwCameraVector((points.Min(p => p.X) + points.Max(p => p.X)) / 2, (points.Min(p => p.Y) + points.Max(p => p.Y)) / 2, (points.Min(p => p.Z) + points.Max(p => p.Z)) / 2);
            // The radius is never allowed below 1e-6.
            var radius = Math.Max(1e-6, points.Max(p => Math.Sqrt((p - center).LengthSquared())));
            // This is the narrower half-angle of a 45° view; an aspect below 1 narrows the
            // horizontal one.
            var fieldY = Math.Atan(Math.Tan(Math.PI / 8) * Math.Min(1, Math.Max(.01, aspect)));
            // The bounding sphere fits with a 20% margin: aspect 1 and radius 10 give
            // 12/sin(22.5°) ≈ 31.4.
            var distance = radius * 1.2 / Math.Sin(fieldY);
            // The eye sits along the unit diagonal (1,-1,1)/√3 from the center.
            var eye = center + new IwCameraVector(1, -1, 1) * (distance / Math.Sqrt(3));
            return new IwCameraPose { Perspective = true, ViewAngle = 45 }.WithPoints(eye, center).ToCamera(aspect);
        }
    }
}
