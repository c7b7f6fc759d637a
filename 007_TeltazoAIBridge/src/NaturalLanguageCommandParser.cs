/*
 * Turns one typed line into a ParsedCommand by trying each pattern in a fixed order, and the first
 * one that matches wins. Parse first cleans the text, then checks the fixed phrases (help, undo,
 * cancel, accept, describe), then rename, delete and edit, then ParseUpdate for rotate, spin,
 * align, toggle and set phrases, then ParseCommand for catalog command words, and last of all a
 * bare parameter list. Keyword tests run on a lower-cased copy, while names come from originalTail
 * so they keep their typed case. All tables are static and read-only, so the parser keeps no state
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Teltazo.AIBridge
{
    /// <summary>
    /// Offline parser for short typed commands ("box width 20 height 10", "delete box one",
    /// "rename Box 1 to Lid", "set radius to 5"). It only names an action, a catalog id and raw
    /// parameter tokens; the executor resolves the tokens to command properties.
    /// </summary>
    public sealed class NaturalLanguageCommandParser
    {
        /// <summary>
        /// Returned as the Echo of a help result.
        /// </summary>
        public static readonly string HelpText =
            "Examples:" + Environment.NewLine +
            "  box width 20 height 10 length 30   |   create a sphere radius 15 named Ball" + Environment.NewLine +
            "  cylinder, cone, torus; sub-d box / cylinder / plane / cone / torus" + Environment.NewLine +
            "  make a fillet, shell, thicken, boolean, extrude, revolve, loft, linear pattern" + Environment.NewLine +
            "  edit Box 1  ->  set width to 40, rotate x 90, spin 45, along z, toggle flip  ->  done / cancel" + Environment.NewLine +
            "  rename Box 1 to Lid   |   delete Cylinder 2   |   undo   |   help";

        /// <summary>
        /// Joined into a regex alternation in ParseCommand, and a leading verb is what unlocks the
        /// CommandWords entries whose NeedsVerb is true.
        /// </summary>
        private const string Verbs = "create|make|add|draw|insert|build|run|apply|do|new|place";

        /// <summary>Command words, longest first so "linear pattern" wins over "pattern".</summary>
        private static readonly (string Phrase, string CommandId, bool NeedsVerb)[] CommandWords =
        {
            ("sub-d box", "sub-d.create_box", false), ("sub-d cube", "sub-d.create_box", false),
            ("sub-d cylinder", "sub-d.create_cylinder", false), ("sub-d plane", "sub-d.create_plane", false),
            ("sub-d cone", "sub-d.create_cone", false), ("sub-d torus", "sub-d.create_torus", false),
            ("construction plane", "brep.construction_plane", true), ("construction line", "brep.create_axis", true),
            ("linear pattern", "brep.linear_pattern", true), ("rotational pattern", "brep.rotational_pattern", true),
            ("circular pattern", "brep.rotational_pattern", true), ("curve pattern", "brep.curve_pattern", true),
            ("power shell", "brep.power_shell", true), ("power thicken", "brep.power_thicken", true),
            ("extrude cut", "brep.extrude_cut", true), ("extract faces", "brep.extract_faces", false),
            ("delete faces", "brep.delete_faces", false), ("trim and sew", "brep.trim_and_sew", true),
            ("box", "brep.create_box", false), ("cube", "brep.create_box", false),
            ("sphere", "brep.create_sphere", false), ("ball", "brep.create_sphere", false),
            ("cylinder", "brep.create_cylinder", false), ("cone", "brep.create_cone", false),
            ("torus", "brep.create_torus", false), ("donut", "brep.create_torus", false),
            ("boolean", "brep.boolean", true), ("cutter", "brep.cutter", true), ("shell", "brep.shell", true),
            ("thicken", "brep.thicken", true), ("fillet", "brep.fillet", true),
            ("extrude", "brep.extrude_sketch", true), ("extrusion", "brep.extrude_sketch", true),
            ("revolve", "brep.revolve_sketch", true), ("loft", "brep.loft_curves", true), ("axis", "brep.create_axis", true)
        };

        /// <summary>
        /// The index is the value, so Array.IndexOf gives "seven" → 7 directly.
        /// </summary>
        private static readonly string[] NumberWords =
        {
            "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven",
            "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen"
        };

        /// <summary>
        /// Index times ten gives the value ("forty" → 40). The two nulls only keep the indexes
        /// aligned; "ten" is found in NumberWords first.
        /// </summary>
        private static readonly string[] TensWords =
        {
            null, null, "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety"
        };

        /// <summary>
        /// CleanKey drops these from keys, so in "set width to 40" the lazy key "set width" becomes
        /// "width".
        /// </summary>
        private static readonly HashSet<string> FillerWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "a", "an", "the", "with", "and", "of", "to", "is", "at", "set", "change", "make", "its", "it", "new"
        };

        /// <summary>
        /// Reads "key value" pairs whose value is a number or an on/off style word, with "=", ":",
        /// "to/of/is/at" or a plain space between. A trailing mm or degree unit is consumed and
        /// ignored, and the lookahead rejects values glued to other text such as "10abc".
        /// </summary>
        private static readonly Regex ValueRegex = new Regex(
            @"(?<key>[a-z][a-z _\-]*?)\s*(?:=|:|\s(?:to|of|is|at|=)\s|\s)\s*(?<val>-?\d+(?:\.\d+)?|true|false|on|off|yes|no)(?:\s*(?:mm|millimeters|millimetres|deg|degrees|°))?(?=[\s,;]|$)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Picks up word values only when written with "=", such as "mode=union".
        /// </summary>
        private static readonly Regex WordValueRegex = new Regex(
            @"(?<key>[a-z][a-z_]*)\s*=\s*(?<val>[a-z_][a-z0-9_]*)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public ParsedCommand Parse(string text)
        {
            // Null counts as empty, and trailing sentence punctuation is removed so "undo."
            // matches like "undo".
            var original = (text ?? string.Empty).Trim().TrimEnd('.', '!', '?').Trim();
            if (original.Length == 0)
                return Unrecognized("Type a command, or 'help' for examples.");

            // Polite lead-ins are dropped; originalTail keeps the typed spelling for names.
            var originalTail = Regex.Replace(Regex.Replace(original, @"\s+", " "), @"^(?:(?:please|can you|could you|would you|i want to|i'd like to|let's)\s+)+", string.Empty, RegexOptions.IgnoreCase).Trim();
            // Every anchored keyword test below uses this copy, while names are taken from
            // originalTail.
            var lower = originalTail.ToLowerInvariant();
            Match m;

            // The patterns are anchored at both ends, so "help me with a box" is not help.
            if (Regex.IsMatch(lower, @"^(?:help|\?|commands|what can (?:you|i) do|show (?:me )?(?:the )?commands)$"))
                return new ParsedCommand { Recognized = true, IsHelp = true, Action = "help", Echo = HelpText };

            if (Regex.IsMatch(lower, @"^undo(?: (?:that|it|the last (?:command|change|step)|last))?$"))
                return Action("undo", "undo last command");

            if (Regex.IsMatch(lower, @"^(?:cancel|abort|discard|cancel (?:the )?edit(?:ing)?|stop editing without saving)$"))
                return Action("cancel", "cancel edit");

            // A lone "apply" accepts the edit, but "apply fillet" fails this full-line match and
            // reaches ParseCommand, where "apply" is a verb.
            if (Regex.IsMatch(lower, @"^(?:done|ok|okay|accept|apply|finish|finished|end edit|end editing|stop editing|accept (?:the )?edit|commit)$"))
                return Action("accept", "accept edit");

            if (Regex.IsMatch(lower, @"^(?:what am i editing|describe (?:the )?edit|show (?:the )?(?:edit|parameters)|current edit|list parameters)$"))
                return Action("describe_edit", "describe current edit");

            // The lazy from-group splits at the first " to ": "rename Box 1 to Lid" gives from
            // "Box 1" and to "Lid". Only the new name keeps its spelling, with quotes stripped.
            m = Regex.Match(originalTail, @"^(?:rename)\s+(?<from>.+?)\s+(?:to|as|into)\s+(?<to>.+)$", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                var from = NormalizeSpokenObjectName(m.Groups["from"].Value);
                var to = StripQuotes(m.Groups["to"].Value.Trim());
                var p = Action("rename", "rename '" + from + "' to '" + to + "'");
                p.TargetName = from;
                p.NewName = to;
                return p;
            }

            m = Regex.Match(originalTail, @"^(?:delete|remove|erase)\s+(?<name>.+)$", RegexOptions.IgnoreCase);
            // "delete faces" is left to ParseCommand, which maps it to brep.delete_faces.
            if (m.Success && !Regex.IsMatch(lower, @"^delete faces\b"))
            {
                var name = NormalizeSpokenObjectName(m.Groups["name"].Value);
                var p = Action("delete", "delete '" + name + "'");
                p.TargetName = name;
                return p;
            }

            m = Regex.Match(originalTail, @"^(?:edit|modify)\s+(?<name>.+)$", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                var name = NormalizeSpokenObjectName(m.Groups["name"].Value);
                var p = Action("edit", "edit '" + name + "'");
                p.TargetName = name;
                return p;
            }

            // Runs before ParseCommand so that "set", "rotate" and "spin" phrases are never looked
            // up as command words.
            var update = ParseUpdate(lower);
            if (update != null)
                return update;

            var command = ParseCommand(lower, originalTail);
            if (command != null)
                return command;

            // A bare parameter list ("width 40 height 10"): the caller applies it to the command
            // being edited.
            var bare = new ParsedCommand { Recognized = true };
            // With no action or command id set, this result is a plain update, e.g. "width 40
            // height 10" echoes "update width=40, height=10".
            ReadParameters(lower, bare.Parameters);
            if (bare.Parameters.Count > 0)
            {
                bare.Echo = "update " + DescribeParameters(bare.Parameters);
                return bare;
            }

            // Reports the cleaned text from before the lead-ins were dropped.
            return Unrecognized("Could not understand '" + original + "'. Type 'help' for examples.");
        }

        /// <summary>
        /// Turns a spoken reference into the written form of an object name: quotes, a leading
        /// "the" and "number"/"#" go, and number words become digits ("the box number one" → "box 1").
        /// </summary>
        public static string NormalizeSpokenObjectName(string name)
        {
            // Null or blank input is returned unchanged, so callers can get null back.
            if (string.IsNullOrWhiteSpace(name))
                return name;

            var s = StripQuotes(name.Trim().TrimEnd('.', '!', '?', ','));
            s = Regex.Replace(s, @"^(?:the|a|an|object|named|called)\s+", string.Empty, RegexOptions.IgnoreCase);
            // "box #3" and "box number 3" both become "box 3".
            s = Regex.Replace(s, @"\b(?:number|no\.)\s+|#\s*", string.Empty, RegexOptions.IgnoreCase);

            var words = s.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            var result = new List<string>();
            for (int i = 0; i < words.Count; i++)
            {
                // A word that is not a number word (value -1) is kept as it was typed.
                var n = NumberWordValue(words[i]);
                if (n < 0)
                {
                    result.Add(words[i]);
                    continue;
                }

                // "twenty two" → 22
                if (n >= 20 && n % 10 == 0 && i + 1 < words.Count)
                {
                    // Only units 1–9 merge, so "twenty one" → 21 while "twenty zero" stays "20 0".
                    var unit = NumberWordValue(words[i + 1]);
                    if (unit > 0 && unit < 10)
                    {
                        n += unit;
                        i++;
                    }
                }

                // Written with the invariant culture, "one" always becomes "1".
                result.Add(n.ToString(CultureInfo.InvariantCulture));
            }

            return string.Join(" ", result);
        }

        /// <summary>
        /// A loose comparison key for object names: lower case, words and numbers split apart
        /// ("Box1" and "box_1" → "box 1"), leading zeros and plural endings dropped ("cylinders" →
        /// "cylinder"). Never null.
        /// </summary>
        public static string ObjectNameKey(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;

            // Number words are turned into digits first, so "box one" and "Box1" end with the same
            // key "box 1".
            var s = NormalizeSpokenObjectName(name).ToLowerInvariant();
            var sb = new StringBuilder(s.Length + 4);
            char prev = ' ';
            foreach (var c in s)
            {
                // Any character that is not a letter or digit becomes a space, and a space goes in
                // wherever letters and digits meet: "box_01" → "box 01".
                var ch = char.IsLetterOrDigit(c) ? c : ' ';
                if (ch != ' ' && prev != ' ' && char.IsDigit(ch) != char.IsDigit(prev))
                    sb.Append(' ');
                sb.Append(ch);
                prev = ch;
            }

            // Leading zeros go from numbers ("01" → "1", "000" → "0"), and word parts pass through
            // Singular.
            var words = sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(w => char.IsDigit(w[0]) ? (w.TrimStart('0').Length == 0 ? "0" : w.TrimStart('0')) : Singular(w));
            return string.Join(" ", words);
        }

        private static ParsedCommand ParseUpdate(string lower)
        {
            // Keys starting with "__" mark orientation and toggle operations, which keeps them
            // apart from property names read by ReadParameters.
            var p = new ParsedCommand { Recognized = true, Action = "update" };
            Match m;

            // Axis first: "rotate about the x axis by 90" → __RotateX=90. The fallback reads
            // degrees first, as in "rotate by 45 degrees around z".
            m = Regex.Match(lower, @"^(?:rotate|turn)\s+(?:(?:about|around|on)\s+)?(?:the\s+)?(?<axis>[xyz])(?:\s*axis)?\s+(?:by\s+)?(?<deg>-?\d+(?:\.\d+)?)");
            if (!m.Success)
                m = Regex.Match(lower, @"^(?:rotate|turn)\s+(?:it\s+)?(?:by\s+)?(?<deg>-?\d+(?:\.\d+)?)\s*(?:°|deg|degrees)?\s+(?:about|around|on)\s+(?:the\s+)?(?<axis>[xyz])");
            if (m.Success)
            {
                p.Parameters["__Rotate" + m.Groups["axis"].Value.ToUpperInvariant()] = ParseNumber(m.Groups["deg"].Value);
                p.Echo = "rotate " + m.Groups["deg"].Value + "° about world " + m.Groups["axis"].Value;
                return p;
            }

            m = Regex.Match(lower, @"^spin\s+(?:it\s+)?(?:by\s+)?(?<deg>-?\d+(?:\.\d+)?)\s*(?:°|deg|degrees)?(?:\s+(?:about|around|on)\s+(?:the\s+)?(?:local\s+)?(?<axis>[xyz]))?");
            if (m.Success)
            {
                // Naming an axis makes it a local spin (__SpinLocal plus __SpinLocalAxis); without
                // one it is a plain __Spin.
                if (m.Groups["axis"].Success)
                {
                    p.Parameters["__SpinLocal"] = ParseNumber(m.Groups["deg"].Value);
                    p.Parameters["__SpinLocalAxis"] = m.Groups["axis"].Value;
                }
                else
                {
                    p.Parameters["__Spin"] = ParseNumber(m.Groups["deg"].Value);
                }

                p.Echo = "spin " + m.Groups["deg"].Value + "°";
                return p;
            }

            // Only x, y or z are accepted, e.g. "align with the world z axis" or a bare "along y".
            m = Regex.Match(lower, @"^(?:align|point|orient|lay)(?:\s+it)?\s+(?:with|along|to|on)\s+(?:the\s+)?(?:world\s+)?(?<axis>[xyz])(?:\s*axis)?$");
            if (!m.Success)
                m = Regex.Match(lower, @"^along\s+(?:the\s+)?(?<axis>[xyz])(?:\s*axis)?$");
            if (m.Success)
            {
                p.Parameters["__AxisAlong"] = m.Groups["axis"].Value;
                p.Echo = "align axis with " + m.Groups["axis"].Value;
                return p;
            }

            m = Regex.Match(lower, @"^(?:toggle|flip|switch)\s+(?<what>[a-z][a-z ]*)$");
            if (m.Success || lower == "flip" || lower == "reverse")
            {
                var what = m.Success ? m.Groups["what"].Value.Trim() : lower;
                // "flip it" and "flip direction" both become the toggle "flip", while "toggle
                // direction" keeps "direction". A bare "flip" or "reverse" is used as it is.
                if (lower.StartsWith("flip ", StringComparison.Ordinal) && (what == "it" || what == "direction"))
                    what = "flip";
                p.Parameters["__Toggle:" + what] = true;
                p.Echo = "toggle " + what;
                return p;
            }

            if (Regex.IsMatch(lower, @"^(?:set|change|update)\s"))
            {
                ReadParameters(lower, p.Parameters);
                // Returning null lets a "set" line that holds no values fall through to the later
                // steps.
                if (p.Parameters.Count == 0)
                    return null;
                p.Echo = "update " + DescribeParameters(p.Parameters);
                return p;
            }

            return null;
        }

        private static ParsedCommand ParseCommand(string lower, string originalTail)
        {
            var rest = lower;
            var hasVerb = false;
            // Strips a verb and one article: "create a sphere radius 15" leaves "sphere radius
            // 15".
            var vm = Regex.Match(rest, @"^(?:" + Verbs + @")\s+(?:(?:a|an|the|one|new)\s+)?");
            if (vm.Success)
            {
                hasVerb = true;
                rest = rest.Substring(vm.Length);
            }

            // "subd box" and "sub d box" are rewritten to the "sub-d" spelling the table uses.
            rest = Regex.Replace(rest, @"^subd\b|^sub d\b", "sub-d");
            foreach (var (phrase, commandId, needsVerb) in CommandWords)
            {
                // Without a verb, "fillet" alone is skipped, but "make a fillet" matches.
                if (needsVerb && !hasVerb)
                    continue;
                // An optional plural ending is allowed ("cubes"), and the word must end at a
                // space, comma or line end, so "boxy" does not match "box".
                if (!Regex.IsMatch(rest, "^" + Regex.Escape(phrase) + @"(?:e?s)?(?:\s|,|$)"))
                    continue;

                var p = new ParsedCommand { Recognized = true, CommandId = commandId };
                var args = rest.Substring(phrase.Length);

                // "named Lid" / "called Lid" keeps the spelling that was typed.
                var nameMatch = Regex.Match(originalTail, @"\b(?:named|called)\s+(?<name>""[^""]+""|'[^']+'|\S+)", RegexOptions.IgnoreCase);
                // Removing the phrase from args keeps "named 7" from also being read as a
                // parameter named "named".
                if (nameMatch.Success)
                {
                    p.Parameters["__Name"] = StripQuotes(nameMatch.Groups["name"].Value);
                    args = Regex.Replace(args, @"\b(?:named|called)\s+(?:""[^""]+""|'[^']+'|\S+)", " ");
                }

                // "box 20 x 30 x 40" gives length, width and height.
                var dims = Regex.Match(args, @"(?<a>\d+(?:\.\d+)?)\s*(?:x|by|\*)\s*(?<b>\d+(?:\.\d+)?)\s*(?:x|by|\*)\s*(?<c>\d+(?:\.\d+)?)");
                // Only box commands read a triple, in the order length, width, height: "20 x 30 x
                // 40" → 20, 30, 40. The match is removed so its numbers are not read a second
                // time.
                if (dims.Success && commandId.EndsWith("create_box", StringComparison.Ordinal))
                {
                    p.Parameters["length"] = ParseNumber(dims.Groups["a"].Value);
                    p.Parameters["width"] = ParseNumber(dims.Groups["b"].Value);
                    p.Parameters["height"] = ParseNumber(dims.Groups["c"].Value);
                    args = args.Remove(dims.Index, dims.Length);
                }

                ReadParameters(args, p.Parameters);
                // The echo lists the collected parameters, or only "run " and the id when none
                // were found.
                p.Echo = "run " + commandId + (p.Parameters.Count > 0 ? " (" + DescribeParameters(p.Parameters) + ")" : string.Empty);
                return p;
            }

            // Null here lets Parse go on to the bare-parameter step.
            return null;
        }

        private static void ReadParameters(string text, Dictionary<string, object> parameters)
        {
            // When a key repeats, the later match overwrites the earlier one.
            foreach (Match m in ValueRegex.Matches(text))
            {
                var key = CleanKey(m.Groups["key"].Value);
                if (key.Length == 0)
                    continue;
                var val = m.Groups["val"].Value;
                // A value ending in a digit becomes a double, and words such as "on" or "false"
                // stay strings for the executor.
                parameters[key] = char.IsDigit(val[val.Length - 1]) ? ParseNumber(val) : val;
            }

            foreach (Match m in WordValueRegex.Matches(text))
            {
                var key = CleanKey(m.Groups["key"].Value);
                // Word values never overwrite a key already set by ValueRegex.
                if (key.Length > 0 && !parameters.ContainsKey(key))
                    parameters[key] = m.Groups["val"].Value;
            }
        }

        private static string CleanKey(string key)
        {
            // Hyphens and underscores split words: "the box-width" → "box width".
            var words = key.Replace('-', ' ').Replace('_', ' ')
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(w => !FillerWords.Contains(w));
            return string.Join(" ", words);
        }

        private static string DescribeParameters(Dictionary<string, object> parameters) =>
            string.Join(", ", parameters.Select(kv => kv.Key + "=" + Convert.ToString(kv.Value, CultureInfo.InvariantCulture)));

        /// <summary>
        /// Invariant culture, so "2.5" matched by the regexes reads as 2.5 on any locale.
        /// </summary>
        private static double ParseNumber(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns -1 for words not in either table: "seven" → 7, "forty" → 40.
        /// </summary>
        private static int NumberWordValue(string word)
        {
            var w = word.ToLowerInvariant();
            var i = Array.IndexOf(NumberWords, w);
            if (i >= 0)
                return i;
            i = Array.IndexOf(TensWords, w);
            return i >= 0 ? i * 10 : -1;
        }

        private static string Singular(string w)
        {
            // "boxes" → "box" and "patches" → "patch" drop two letters, while "lids" → "lid" drops
            // one. Words ending in "ss", "us" or "is", and short words such as "bus", stay as they
            // are.
            if (w.Length > 4 && (w.EndsWith("xes", StringComparison.Ordinal) || w.EndsWith("ches", StringComparison.Ordinal)
                                 || w.EndsWith("shes", StringComparison.Ordinal) || w.EndsWith("sses", StringComparison.Ordinal)))
                return w.Substring(0, w.Length - 2);
            if (w.Length > 3 && w.EndsWith("s", StringComparison.Ordinal) && !w.EndsWith("ss", StringComparison.Ordinal)
                && !w.EndsWith("us", StringComparison.Ordinal) && !w.EndsWith("is", StringComparison.Ordinal))
                return w.Substring(0, w.Length - 1);
            return w;
        }

        private static string StripQuotes(string s)
        {
            s = s.Trim();
            // Strips one surrounding pair of straight or curly quotes, then trims again.
            if (s.Length >= 2 && (s[0] == '"' || s[0] == '\'' || s[0] == '“') && (s[s.Length - 1] == '"' || s[s.Length - 1] == '\'' || s[s.Length - 1] == '”'))
                s = s.Substring(1, s.Length - 2).Trim();
            return s;
        }

        /// <summary>
        /// Builds a recognized result that has an action but no command id.
        /// </summary>
        private static ParsedCommand Action(string action, string echo) =>
            new ParsedCommand { Recognized = true, Action = action, Echo = echo };

        /// <summary>
        /// Builds a result with Recognized false and the message to show.
        /// </summary>
        private static ParsedCommand Unrecognized(string error) =>
            new ParsedCommand { Recognized = false, Error = error };
    }
}
