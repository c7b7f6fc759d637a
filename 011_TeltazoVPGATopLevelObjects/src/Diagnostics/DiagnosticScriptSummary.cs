/*
 * Turns a stream of recorded diagnostic session events into a short, numbered, human-readable
 * command list. Add reads each event. An OperationStarted either appends a new row or rewrites the
 * last row when CombinesWith treats it as a continuation of the previous command. Completion and
 * interruption events set the matching row's state suffix and record result names. Describe builds
 * each row's text, and keeps per-object names, primitive parameters, transforms and single-value
 * settings so later rows can show only what changed, as "old → new". ToString renders the rows, a
 * notice when older rows were dropped, an empty-state line and the latest warning, while Revision
 * rises on every Add and Incomplete call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Teltazo.VPGATopLevelObjects.Diagnostics {
	public sealed class DiagnosticScriptSummary {
		/// <summary>
		/// Holds at most capacity rows, oldest first. Rows are mutable, so later events change
		/// their text and state in place.
		/// </summary>
		private readonly Queue<Row> rows = new Queue<Row>();
		/// <summary>
		/// Maps an object key (last path segment, or a result Id in "N" format) to its cleaned
		/// display name, for reuse when later events carry no name.
		/// </summary>
		private readonly Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.Ordinal);
		/// <summary>
		/// Last parameter set seen per "path/operation/shape" key, compared against the next
		/// primitive event for the same key.
		/// </summary>
		private readonly Dictionary<string, Dictionary<string, double>> parameters = new Dictionary<string, Dictionary<string, double>>(StringComparer.Ordinal);
		/// <summary>
		/// Last rendered transform parts per key, so a repeated transform lists only the parts
		/// whose text changed.
		/// </summary>
		private readonly Dictionary<string, Dictionary<string, string>> transforms = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
		private readonly Dictionary<string, double> settings = new Dictionary<string, double>(StringComparer.Ordinal);
		/// <summary>
		/// The last OperationStarted event, kept even when it was merged, so each merge check
		/// compares with the immediately preceding command.
		/// </summary>
		private DiagnosticSessionEvent previousCommand;
		private Row lastRow;
		/// <summary>
		/// Counter behind the "Object n" names given to objects that never had a name.
		/// </summary>
		private int anonymous;
		private bool completed;
		private string warning;
		private readonly int capacity;

		public int CommandCount { get; private set; }
		public long Revision { get; private set; }
		/// <summary>
		/// Capacity is clamped to at least 1, so 0 or -5 both keep a single row.
		/// </summary>
		public DiagnosticScriptSummary(int capacity = 150) { this.capacity = System.Math.Max(1, capacity); }
		/// <summary>
		/// The state suffix is appended to the text, e.g. "Delete — Box [running]".
		/// </summary>
		public IReadOnlyList<DiagnosticScriptCommand> Commands => rows.Select(row => new DiagnosticScriptCommand(row.Number, row.Text + row.State, row.FirstSequence, row.OperationId)).ToArray();
		/// <summary>
		/// Event kinds other than the four handled here only increase Revision.
		/// </summary>
		public void Add(DiagnosticSessionEvent entry) {
			switch (entry.Kind) {
				case "OperationStarted":
					// A merged event keeps the row's Number and FirstSequence but takes the new
					// OperationId and text and goes back to running. lastRow is always still
					// queued, because trimming removes only the oldest rows.
					if (CombinesWith(previousCommand, entry) && lastRow != null) { lastRow.OperationId = entry.OperationId; lastRow.Text = Describe(entry); lastRow.State = " [running]"; }
					else rows.Enqueue(lastRow = new Row { Number = ++CommandCount, FirstSequence = entry.Sequence, OperationId = entry.OperationId, Text = Describe(entry) });
					previousCommand = entry;
					while (rows.Count > capacity) rows.Dequeue();
					break;
				case "OperationCompleted": case "OperationInterrupted":
					// The lookup uses OperationId. If the row was trimmed, or a merge replaced its
					// id, nothing matches and only the result names are recorded.
					var row = rows.FirstOrDefault(r => r.OperationId == entry.OperationId);
					if (row != null) row.State = entry.Kind == "OperationCompleted" ? "" : " [interrupted]";
					// Result names are keyed by Id formatted with "N". Target looks names up by
					// the last path segment, so a name is reused only when that segment has the
					// same form.
					if (entry.Results != null) foreach (var result in entry.Results) if (result != null && !string.IsNullOrWhiteSpace(result.Name)) names[result.Id.ToString("N")] = Clean(result.Name);
					break;
				case "SessionCompleted": completed = true; break;
				// Only the latest warning is kept, whether it comes from here or from Incomplete.
				case "ApplicationFailure": warning = "Recording failure: " + Clean(entry.Detail); break;
			}
			Revision++;
		}
		/// <summary>
		/// Decides whether next continues previous and should reuse its row. Two TopLevelCommands
		/// on one path with the same non-empty gesture merge unless either action is Delete or
		/// Cancel.
		/// </summary>
		internal static bool CombinesWith(DiagnosticSessionEvent previous, DiagnosticSessionEvent next) {
			if (previous?.Operation == "TopLevelCommand" && next?.Operation == "TopLevelCommand" && previous.ObjectPath == next.ObjectPath) {
				var left = previous.Primitive?.CommandInputs;
				var right = next.Primitive?.CommandInputs;
				if (left != null && right != null && left.Gesture != System.Guid.Empty
						&& left.Gesture == right.Gesture
						&& right.Action is not "Delete" and not "Cancel" && left.Action is not "Delete" and not "Cancel") return true;
			}
			// Animation edits merge on matching DocumentId and non-empty gesture, with no
			// operation or path check.
			var animationLeft = previous?.Animation;
			var animationRight = next?.Animation;
			if (animationLeft != null && animationRight != null && animationLeft.DocumentId == animationRight.DocumentId
					&& animationLeft.Gesture != System.Guid.Empty && animationLeft.Gesture == animationRight.Gesture) return true;
			// Sketch or Sub-D commands of the same operation, path and CommandId merge unless
			// either is an undo or redo, or both are Send. So Update then Send merges, but Send
			// then Send gives two rows.
			if (previous?.Operation is "SketchCommand" or "SubDCommand" && previous.Operation == next?.Operation
					&& previous.ObjectPath == next.ObjectPath) {
				var left = CommandInputs(previous);
				var right = CommandInputs(next);
				if (left != null && right != null && left.CommandId == right.CommandId
						&& right.Action is not "HistoryUndo" and not "HistoryRedo" && left.Action is not "HistoryUndo" and not "HistoryRedo"
						&& (left.Action != "Send" || right.Action != "Send"))
					return true;
			}
			return false;
		}
		/// <summary>
		/// Sub-D command inputs take precedence over sketch data when both are present.
		/// </summary>
		private static DiagnosticSketchData CommandInputs(DiagnosticSessionEvent entry) => entry?.SubDCommand?.Inputs ?? entry?.SketchCommand;
		/// <summary>
		/// Replaces any warning with the cleaned detail and no prefix.
		/// </summary>
		public void Incomplete(string detail) { warning = Clean(detail); Revision++; }
		public override string ToString() {
			var sb = new StringBuilder();
			// For example, with 200 commands and capacity 150 the first kept row is 51, giving
			// "Showing commands 51-200". Peek cannot fail here because the count check implies at
			// least one row.
			if (CommandCount > rows.Count) sb.Append("... Showing commands ").Append(rows.Peek().Number).Append('-').Append(CommandCount)
					.Append("; earlier commands remain in the script.\r\n");
			foreach (var row in rows) sb.Append(row.Number).Append(". ").Append(row.Text).Append(row.State).Append("\r\n");
			// completed chooses between a final "No commands recorded." and a pending "... yet."
			// message.
			if (CommandCount == 0) sb.Append(completed ? "No commands recorded.\r\n" : "No commands recorded yet.\r\n");
			if (warning != null) sb.Append(warning).Append("\r\n");
			return sb.ToString();
		}
		/// <summary>
		/// The object id is the last path segment, or "unknown" when the path is null, so all
		/// path-less events share one name. A non-blank name on the event overwrites the stored
		/// name. Otherwise the stored name is used, or a new "Object n" name is assigned.
		/// </summary>
		private string Target(DiagnosticSessionEvent entry) {
			var id = entry.ObjectPath?.Split('/').LastOrDefault() ?? "unknown";
			string current = entry.TargetName ?? entry.Primitive?.ObjectName ?? entry.Primitive?.ContainerName;
			if (!string.IsNullOrWhiteSpace(current)) names[id] = Clean(current);
			if (!names.TryGetValue(id, out current)) names[id] = current = "Object " + (++anonymous).ToString(CultureInfo.InvariantCulture);
			return current;
		}
		private string Describe(DiagnosticSessionEvent entry) {
			var animation = entry.Animation;
			if (animation != null) {
				// Details are de-duplicated and capped at eight.
				var details = string.Join("; ", AnimationDetails(animation).Distinct().Take(8));
				// The command name has its suffixes stripped and is spaced out, e.g.
				// "MoveKeyAnimationCmd" becomes "Move Key".
				return Human(animation.Command?.Replace("AnimationCmd", "").Replace("AnimationCommand", "") ?? "Animation edit") + " — " + details;
			}
			if (DiagnosticVisibility.IsOperation(entry.Operation)) {
				// Each target is resolved through Target with a synthetic event, so target names
				// also enter the shared name table.
				var targets = entry.Targets == null ? "missing targets" : string.Join(", ", entry.Targets.Select(t => Target(new DiagnosticSessionEvent { ObjectPath = t?.Path, TargetName = t?.Name })));
				// Exactly one value is expected. 0 shows "off", 1 shows "on" and any other number
				// shows "invalid value".
				var value = entry.Values is { Length: 1 } ? entry.Values[0] switch { 0 => "off", 1 => "on", _ => "invalid value" } : "missing value";
				return Human(entry.Operation) + " — " + value + " (" + targets + ")";
			}
			// Target runs before the remaining branches, so naming side effects and anonymous
			// numbering happen even for branches that ignore it.
			var target = Target(entry);
			if (entry.Operation == "DeleteMaterials" && entry.Extension is JsonElement materials && materials.ValueKind == JsonValueKind.Array) return "Delete Materials — " + materials.GetArrayLength().ToString(CultureInfo.InvariantCulture) + " selected";
			if (entry.Extension is JsonElement extension && extension.ValueKind == JsonValueKind.Object) {
				// Only each source's file name is shown, plus its object list when that list is
				// non-empty.
				if (entry.Operation == "ImportFile" && extension.TryGetProperty("Sources", out var sources))
					return "Import — " + string.Join(", ", sources.EnumerateArray().Select(source =>
						Path.GetFileName(source.GetProperty("File").GetString())
						+ (source.TryGetProperty("Objects", out var values) && values.ValueKind == JsonValueKind.Array && values.GetArrayLength() > 0
								? " (objects " + string.Join(", ", values.EnumerateArray().Select(v => v.ToString())) + ")" : "")));
				// Returns a cleaned string only for string-valued properties; otherwise null, so
				// the fallbacks to the target name apply.
				string propertyValue(string property)
					=> extension.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? Clean(value.GetString()) : null;
				if (entry.Operation == "AssemblyEdit") return Human(propertyValue("Action")) + " — " + (propertyValue("Name") ?? target);
				if (entry.Operation == "MaterialEdit") return (propertyValue("Description") ?? "Edit Material") + " — " + target;
				if (entry.Operation == "CreateMaterial") return "Create Material — " + (propertyValue("Name") ?? target);
				if (entry.Operation == "AssignMaterial") return "Assign Material — " + target + " (" + Human(propertyValue("Kind")) + ")";
				if (entry.Operation == "DeleteObject") return "Delete — " + (propertyValue("Name") ?? target);
				if (entry.Operation == "OrientMesh") return "Orient Mesh — " + target;
			}
			if (entry.Operation == "TopLevelCommand" && entry.Primitive?.CommandInputs is { } topLevel) {
				// Only scalar parameters are listed; arrays and objects are skipped.
				var fields = topLevel.Parameters.Where(p => p.Value.ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False).Select(p => Label(p.Key) + "=" + p.Value.ToString());
				var topAction = topLevel.Action == "CommitAndDispose" ? "Accept" : Human(topLevel.Action);
				// "Execute" adds no suffix and CommitAndDispose shows as Accept, e.g. "Create Box
				// (Update) — Box: length=2".
				return Human(entry.Primitive.Shape?.Replace("Cmd", "")) + (topLevel.Action == "Execute" ? "" : " (" + topAction + ")") + " — " + target + ": " + string.Join("; ", fields);
			}
			if (entry.Operation == "SketchBeginEdit") return "Begin Editing Sketch — " + target;
			if (entry.Operation == "SubDBeginEdit") return "Begin Editing Sub-D — " + target;
			if (entry.Operation is "CreateSketch" or "SketchEndEditing") return (entry.Operation == "CreateSketch" ? "Create Sketch" : entry.Primitive?.CancelEditing == true ? "Cancel Editing Sketch" : "End Editing Sketch") + " — " + target;
			if (entry.Operation is "SketchCommand" or "SubDCommand" or "MeshCommand" && CommandInputs(entry) is DiagnosticSketchData sketch) {
				var fields = sketch.Parameters.Select(p => Label(p.Key) + "=" + p.Value.ToString()).ToList();
				if (sketch.ParameterName != null && sketch.ParameterValue.HasValue) {
					// An explicit ParameterName/Value pair replaces any parameter entry with the
					// same label, so it appears once and last.
					fields.RemoveAll(v => v.StartsWith(Label(sketch.ParameterName) + "=", StringComparison.Ordinal));
					fields.Add(Label(sketch.ParameterName) + "=" + sketch.ParameterValue.Value.ToString());
				}
				foreach (var field in sketch.Fields) {
					// Only the last dotted segment of a field key is used as its name.
					var name = field.Key.Split('.').Last();
					if (field.Value.ValueKind == JsonValueKind.Null || name.Contains("ID", StringComparison.OrdinalIgnoreCase) || name == "LastSubObjectHit") continue;
					// A field holding an object with a Point is shown as that point. A 12-element
					// Transform array contributes only its first three values, as the position.
					if (field.Value.ValueKind == JsonValueKind.Object && field.Value.TryGetProperty("Point", out var point)) fields.Add(Label(name) + "=" + point.ToString());
					else if (name == "Transform" && field.Value.ValueKind == JsonValueKind.Array && field.Value.GetArrayLength() == 12)
						fields.Add("position=" + Tuple(field.Value[0].GetDouble(), field.Value[1].GetDouble(), field.Value[2].GetDouble()));
					else if (field.Value.ValueKind == JsonValueKind.Number || name.Contains("position", StringComparison.OrdinalIgnoreCase))
						fields.Add(Label(name.TrimStart('m', '_')) + "=" + field.Value.ToString());
				}
				// Only undo and redo are named in the text; other actions leave it unchanged.
				var action = sketch.Action is "HistoryUndo" or "HistoryRedo" ? " (" + Human(sketch.Action) + ")" : "";
				return Human(sketch.Command?.Replace("Cmd", "")) + action + " — " + target + (fields.Count == 0 ? "" : ": " + string.Join("; ", fields));
			}
			if (entry.Operation is "BrepPrimitive" or "SubDPrimitive" or "EndEditing") {
				var primitive = entry.Primitive;
				if (primitive == null) return "Invalid primitive — " + target + " (missing parameters)";
				// Parameter history is per object path, operation and shape, so a Brep box and a
				// Sub-D box on one object are tracked apart.
				var key = entry.ObjectPath + "/" + entry.Operation + "/" + primitive.Shape;
				var existing = parameters.TryGetValue(key, out var previous);
				var all = entry.Operation == "EndEditing" ? primitive.Conversion : primitive.Parameters;
				var changes = new List<string>();
				if (all != null) foreach (var item in all) {
						// A changed value prints as "old → new", e.g. "length=2 → 3". Unchanged
						// values are omitted. A key seen for the first time is hidden when it
						// holds its default.
						var had = existing && previous.TryGetValue(item.Key, out _);
						if (!(had && previous[item.Key] == item.Value)
								&& (had || !HideDefault(item.Key, item.Value, all)))
							changes.Add(Label(item.Key) + "=" + (had ? Value(item.Key, previous[item.Key]) + " → " : "") + Value(item.Key, item.Value));
					}
				// The parameters are copied into a fresh dictionary, so the next event for this
				// key is compared with this snapshot.
				parameters[key] = all == null ? new Dictionary<string, double>() : new Dictionary<string, double>(all, StringComparer.Ordinal);
				// Placement is tracked under its own key, with identity parts dropped on first
				// sight.
				if (primitive.Placement != null) changes.AddRange(TransformParts(key + "/placement", primitive.Placement, true));
				// Only BrepPrimitive switches to "Edit" once its key has been seen; SubDPrimitive
				// always reads "Create". EndEditing reports the Conversion values.
				var action = entry.Operation == "EndEditing" ? primitive.CancelEditing ? "Cancel Editing" : "End Editing" : (existing && entry.Operation == "BrepPrimitive" ? "Edit " : "Create ") + (entry.Operation == "BrepPrimitive" ? "Brep " : "Sub-D ") + Shape(primitive.Shape);
				return action + " — " + target + ": " + (changes.Count == 0 ? "parameters unchanged" : string.Join("; ", changes));
			}
			if (entry.Operation == "LocalTransform") return "Transform — " + target + ": " + string.Join("; ", TransformParts(entry.ObjectPath, entry.Values));
			// A lone value counts as a named setting and is shown as "old → new" once a previous
			// value for that path and operation exists.
			if (entry.Values is { Length: 1 }) {
				var key = entry.ObjectPath + "/" + entry.Operation;
				var old = settings.TryGetValue(key, out var previous) ? Value(entry.Operation, previous) + " → " : "";
				settings[key] = entry.Values[0];
				return "Set " + Label(entry.Operation) + " — " + target + ": " + old + Value(entry.Operation, entry.Values[0]);
			}
			return Human(entry.Operation ?? "Unknown command") + " — " + target + " (see full script for parameters)";
		}
		/// <summary>
		/// Path segments that parse as GUIDs or equal "Data" are left out of the subject label.
		/// </summary>
		private static IEnumerable<string> AnimationDetails(DiagnosticAnimationData animation) {
			var details = new List<string>();
			foreach (var change in animation.Changes ?? Array.Empty<DiagnosticAnimationChange>()) {
				var subject = string.Join(" / ", (change.Path ?? Array.Empty<string>())
						.Where(path => !Guid.TryParse(path, out _) && path != "Data").Select(Human));
				Collect(change.Before, change.After, subject, details);
			}
			// When nothing differs, a generic phrase stands in so the row still has details.
			return details.Count == 0 ? new[] { "authored animation updated" } : details;
		}
		/// <summary>
		/// Expects 16 finite values. Translation is read from elements 12–14, matching
		/// System.Numerics row-vector layout, before the matrix is decomposed into scale and
		/// rotation.
		/// </summary>
		private IEnumerable<string> TransformParts(string key, double[] values, bool omitIdentity = false) {
			if (values == null || values.Length != 16 || values.Any(v => !double.IsFinite(v)))
				return new[] { "invalid transform (see full script)" };
			var transform = new Dictionary<string, string> { ["position"] = Tuple(values[12], values[13], values[14]) };
			if (System.Numerics.Matrix4x4.Decompose(new System.Numerics.Matrix4x4(
						(float)values[0], (float)values[1], (float)values[2], (float)values[3],
						(float)values[4], (float)values[5], (float)values[6], (float)values[7],
						(float)values[8], (float)values[9], (float)values[10], (float)values[11],
						(float)values[12], (float)values[13], (float)values[14], (float)values[15]),
					out var scale, out var rotation, out _)
					&& float.IsFinite(scale.X) && float.IsFinite(scale.Y) && float.IsFinite(scale.Z) && float.IsFinite(rotation.W)) {
				// A quaternion and its negation are the same rotation. Making W non-negative keeps
				// the reported angle within 0–180°.
				if (rotation.W < 0f) rotation = -rotation;
				var vectorLength = System.Math.Sqrt(rotation.X * rotation.X + rotation.Y * rotation.Y + rotation.Z * rotation.Z);
				// For example, quaternion (0, 0, 0.7071, 0.7071) gives a vector length of 0.7071
				// and 2·atan2(0.7071, 0.7071) = 90°, about (0, 0, 1).
				transform["rotation"] = vectorLength < 1e-7 ? "0°"
						: Number(2 * System.Math.Atan2(vectorLength, rotation.W) * 180 / System.Math.PI) + "° about "
						+ Tuple(rotation.X / vectorLength, rotation.Y / vectorLength, rotation.Z / vectorLength);
				transform["scale"] = Tuple(scale.X, scale.Y, scale.Z);
			} else transform["basis"] = "X" + Tuple(values[0], values[1], values[2]) + " Y"
						+ Tuple(values[4], values[5], values[6]) + " Z" + Tuple(values[8], values[9], values[10]);
			var hadPrevious = transforms.TryGetValue(key, out var prior);
			// On the first call for a key every part is kept; after that, only parts whose text
			// differs from the stored one.
			var parts = transform.Where(p => !hadPrevious || !prior.TryGetValue(p.Key, out var old) || old != p.Value).ToList();
			transforms[key] = transform;
			if (omitIdentity && !hadPrevious) parts.RemoveAll(p => p.Key == "position" && p.Value == "(0, 0, 0)"
					|| p.Key == "rotation" && p.Value == "0°" || p.Key == "scale" && p.Value == "(1, 1, 1)");
			if (parts.Count != 0) return parts.Select(p => p.Key + "=" + p.Value).ToArray();
			// Placements with nothing to report add nothing, while a transform row says
			// "unchanged".
			return omitIdentity ? Array.Empty<string>() : new[] { "unchanged" };
		}
		/// <summary>
		/// Decides which first-seen parameters are defaults. AxisZ and StartX default to 1 and the
		/// listed keys to 0. FilletProfileType is hidden while FilletRadius is 0.
		/// </summary>
		private static bool HideDefault(string key, double value, IDictionary<string, double> values)
			=> key is ("AxisZ" or "StartX") ? value == 1
					: key is ("AxisX" or "AxisY" or "StartY" or "StartZ" or "OriginX" or "OriginY" or "OriginZ" or "XPosition" or "YPosition" or "ZPosition"
							or "OffsetDistance" or "FilletRadius" or "InnerRadius" or "FlipDirection" or "ReverseOrientation" or "OptimizeForShrinkWrap" or "PostCreationOperation") ? value == 0
					: key == "FilletProfileType" && values.TryGetValue("FilletRadius", out var radius) && radius == 0;
		private static string Shape(string shape) => shape switch {
			"CreateBrepBoxCmd" or "CreateBoxCmd" => "Box", "CreateBrepSphereCmd" => "Sphere", "CreateBrepCylinderCmd" or "CreateCylinderCmd" => "Cylinder",
			"CreateBrepConeCmd" or "CreateConeCmd" => "Cone", "CreateBrepTorusCmd" or "CreateSubDTorusCmd" => "Torus",
			"CreateRectangleCmd" => "Rectangle", _ => Human(shape ?? "Primitive"),
		};
		private static string Label(string key) => key switch {
			"XLength" => "length", "YWidth" => "width", "ZHeight" => "height", "SphereRadius" => "radius", "XPosition" => "x", "YPosition" => "y", "ZPosition" => "z",
			"XSegments" => "length segments", "YSegments" => "width segments", "ZSegments" => "height segments",
			"RelativeBoxPosition" or "RelativeRectanglePosition" => "anchor",
			"AngleToleranceDeg" => "angle tolerance", "ChordHeightPercent" => "chord height", "MaxEdgeLengthAbsolute" => "maximum edge length",
			"UsingViewBasedTessellation" => "view-based tessellation", "CreateMicroFillets" => "microfillets", "ViewBasedTessellationChordHeightToleranceScale" => "view tessellation scale",
			_ => Human(key).ToLowerInvariant(),
		};
		private static string Value(string key, double value) {
			// Flag keys show "off" for 0 and "on" for 1; any other value prints as a number.
			if (key is "CapEnds" or "FlipDirection" or "ReverseOrientation" or "OptimizeForShrinkWrap" or "CreateMicroFillets" or "UsingViewBasedTessellation")
				return value == 0 ? "off" : value == 1 ? "on" : Number(value);
			if (key == "TessellationPerformance") return EnumValue<Teltazo.SolidsSharp.Performance.IwTessPerformanceType>(value);
			if (key == "PolygonCreationType") return EnumValue<Teltazo.SolidsSharp.Performance.IwPolygonCreationType>(value);
			if (key == "RelativeBoxPosition") return EnumValue<Teltazo.SubCommands.IwRelativeBoxPosition>(value);
			if (key == "RelativeRectanglePosition") return EnumValue<Teltazo.SubCommands.IwRelativeRectanglePosition>(value);
			// The Angle test runs after the enum keys, so AngleToleranceDeg gets a degree sign.
			if (key.Contains("Angle", StringComparison.Ordinal)) return Number(value) + "°";
			if (key == "ChordHeightPercent") return Number(value) + "%";
			return Number(value);
		}
		private static string EnumValue<T>(double value) where T : struct, Enum
			=> value == System.Math.Truncate(value) && value is >= int.MinValue and <= int.MaxValue && Enum.IsDefined(typeof(T), (int)value) ? Human(Enum.GetName(typeof(T), (int)value)) : Number(value);
		/// <summary>
		/// Zero is special-cased so negative zero prints "0". Others use six significant digits,
		/// e.g. 1234567 becomes "1.23457E+06".
		/// </summary>
		private static string Number(double value) => value == 0 ? "0" : value.ToString("G6", CultureInfo.InvariantCulture);
		private static string Tuple(double x, double y, double z) => "(" + Number(x) + ", " + Number(y) + ", " + Number(z) + ")";
		/// <summary>
		/// Inserts a space before a capital that follows a lowercase letter or digit, e.g.
		/// "AssignMaterial" becomes "Assign Material".
		/// </summary>
		private static string Human(string value) => Regex.Replace(Clean(value), "(?<=[a-z0-9])(?=[A-Z])", " ");
		/// <summary>
		/// Null becomes empty text, control characters become spaces, and text over 160 characters
		/// is cut with an ellipsis.
		/// </summary>
		private static string Clean(string value) { var text = new string((value ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray()); return text.Length <= 160 ? text : text[..160] + "…"; }
		/// <summary>
		/// Recursively adds "label=value" lines for what changed from before to after, stopping at
		/// eight lines. Deeply equal subtrees add nothing.
		/// </summary>
		private static void Collect(JsonElement? before, JsonElement? after, string label, List<string> details) {
			if (details.Count >= 8 || before.HasValue && after.HasValue && JsonElement.DeepEquals(before.Value, after.Value)) return;
			if (after == null) { details.Add(label + " removed"); return; }
			var value = after.Value;
			if (value.ValueKind == JsonValueKind.Object) {
				// A Name property replaces the label and a Time property appends "at Ns", so
				// keyframes read as "Name at 1.5s=...".
				if (value.TryGetProperty("Name", out var name) && name.ValueKind == JsonValueKind.String) label = Clean(name.GetString());
				if (value.TryGetProperty("Time", out var time)) label += " at " + Number(time.GetDouble()) + "s";
				if (value.TryGetProperty("X", out var x) && value.TryGetProperty("Y", out var y) && value.TryGetProperty("Z", out var z))
					details.Add(label + "=" + Tuple(x.GetDouble(), y.GetDouble(), z.GetDouble()));
				else foreach (var property in value.EnumerateObject()) {
						// Id-like properties and Name are skipped, since Name already became the
						// label.
						if (property.Name is "Id" or "DocumentId" or "ObjectNames" or "Identifiers" or "Name" || property.Name.EndsWith("Id", StringComparison.Ordinal)) continue;
						JsonElement old;
						Collect(before.HasValue && before.Value.ValueKind == JsonValueKind.Object && before.Value.TryGetProperty(property.Name, out old) ? old : null, property.Value, label + " / " + Human(property.Name), details);
					}
			} else if (value.ValueKind == JsonValueKind.Array) {
				// Object-id lists are reported only as counts.
				if (label.EndsWith("Object Ids", StringComparison.Ordinal)) details.Add(label.Replace("Object Ids", "objects") + "=" + value.GetArrayLength());
				else {
					var previous = before?.ValueKind == JsonValueKind.Array ? before.Value.EnumerateArray().ToArray() : Array.Empty<JsonElement>();
					var current = value.EnumerateArray().ToArray();
					for (int i = 0; i < current.Length && details.Count < 8; i++) {
						var element = current[i];
						JsonElement? previousValue = i < previous.Length ? previous[i] : null;
						// Elements carrying an Id are matched to the earlier element with an equal
						// Id, not the one at the same index.
						if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty("Id", out var id))
							previousValue = previous.Where(v => v.ValueKind == JsonValueKind.Object && v.TryGetProperty("Id", out var old) && JsonElement.DeepEquals(id, old)).Select(v => (JsonElement?)v).FirstOrDefault();
						Collect(previousValue, element, label, details);
					}
					// A shorter array reports how many elements were removed.
					if (previous.Length > current.Length) details.Add(label + ": " + (previous.Length - current.Length) + " removed");
				}
			} else if (value.ValueKind == JsonValueKind.String && Guid.TryParse(value.GetString(), out _)) return;
			else details.Add(label + "=" + (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var d) ? Number(d) : Clean(value.ToString())));
		}
		/// <summary>
		/// New rows start as running until a completion or interruption event arrives.
		/// </summary>
		private sealed class Row { public int Number; public long FirstSequence, OperationId; public string Text, State = " [running]"; }
	}
}
