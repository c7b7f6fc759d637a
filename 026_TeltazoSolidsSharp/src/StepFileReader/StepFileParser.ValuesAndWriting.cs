/*
 * Turns STEP parameter text into strings, numbers, entity references and nested lists, and writes
 * a StepFileData back out as an ISO-10303-21 file. The parsers are lenient: bad input gives 0,
 * 0.0, false, -1 or a shorter or empty list rather than an exception, except that int.Parse or
 * long.Parse can throw on reference numbers too large for their type. WriteStepFile writes the
 * header through WriteStepHeader, then each top-level entity in Id order through WriteStepEntity.
 * WriteStepEntity picks one of three layouts: a complex entity's sub-entities, a
 * GenericStepEntity's preserved raw line, or a line built from GenerateEntityParameters. The
 * _writeLogWriter field is shared state: LogWriteEntity and LogSubEntity write to it only while it
 * is non-null, and WriteStepFile closes and clears it in its finally block, so a log opened before
 * a write covers that one write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Writes a StepFileData structure back to a STEP file
    /// </summary>

    public partial class StepFileParser
    {
        /// <summary>
        /// Adds every index from 0 to parameterCount - 1 to entity.ParametersPresent; a count of
        /// zero or less adds nothing.
        /// </summary>
        private void MarkParametersPresent(StepEntity entity, int parameterCount)
        {
            for (int i = 0; i < parameterCount; i++)
            {
                entity.ParametersPresent.Add(i);
            }
        }

        /// <summary>
        /// Whitespace is trimmed only before the quotes are stripped, so "' x '" gives " x ". Trim
        /// removes every quote character at either end, so "''" becomes empty, while doubled quotes
        /// inside the text, as in 'it''s', are kept.
        /// </summary>
        private string ParseString(string value)
        {
            // Remove leading/trailing whitespace, then remove single and double quotes
            var result = value.Trim().Trim('\'', '"');

            // Remove leading and trailing dots if present (STEP enum format)
            // E.g., .BUILD_2D. -> BUILD_2D, .UNSPECIFIED. -> UNSPECIFIED
            if (result.StartsWith(".") && result.EndsWith("."))
            {
                // Dots are stripped only when the value both starts and ends with one. Trim('.')
                // removes every leading and trailing dot, so a lone "." becomes an empty string.
                result = result.Trim('.');
            }

            return result;
        }

        /// <summary>
        /// Takes the first #digits anywhere in the text, so "(#5,#6)" gives 5. With no match it
        /// returns -1 as a "no reference" value; digits too large for int make int.Parse throw.
        /// </summary>
        private int ParseEntityReference(string value)
        {
            // Matches patterns like #123 or # 123
            var match = Regex.Match(value.Trim(), @"#(\d+)");
            return match.Success ? int.Parse(match.Groups[1].Value) : -1;
        }

        /// <summary>
        /// Collects every #digits in order and ignores parentheses and separators, so
        /// "((#1,#2),#3)" flattens to [1, 2, 3]. Text with no references gives an empty list.
        /// </summary>
        private List<long> ParseEntityReferenceList(string value)
        {
            var result = new List<long>();

            // Matches all #123 patterns in the string
            var matches = Regex.Matches(value, @"#(\d+)");

            foreach (Match m in matches)
            {
                result.Add(long.Parse(m.Groups[1].Value));
            }

            return result;
        }

        /// <summary>
        /// Strips one outer parenthesis from each end, then tracks nesting depth and buffers every
        /// character inside a depth-1 group. Each closed group's buffer is handed to
        /// ParseEntityReferenceList. Example: "((#1,#2),(#3))" becomes "(#1,#2),(#3)", which gives
        /// [[1,2],[3]]. An empty group "()" leaves the buffer empty and adds no inner list, so
        /// later groups shift down one index. A flat "(#1,#2)" never reaches depth 1 after
        /// stripping and gives an empty result.
        /// </summary>
        private List<List<long>> Parse2DEntityReferenceList(string value)
        {
            var result = new List<List<long>>();

            // Remove outer parentheses if present
            value = value.Trim();
            if (value.StartsWith("("))
            {
                value = value.Substring(1);
            }
            if (value.EndsWith(")"))
            {
                value = value.Substring(0, value.Length - 1);
            }

            // Parse nested lists, e.g. ((#1, #2), (#3, #4))
            int depth = 0;
            StringBuilder current = new StringBuilder();

            foreach (char c in value)
            {
                if (c == '(')
                {
                    depth++;
                    // The parenthesis that opens a depth-1 group is not buffered. Deeper ones are
                    // kept, and ParseEntityReferenceList ignores them anyway.
                    if (depth != 1)
                    {
                        current.Append(c);
                    }
                }
                else if (c == ')')
                {
                    depth--;
                    // Depth back at 0 means the current group has closed. Commas between groups
                    // are at depth 0 and are never buffered.
                    if (depth == 0)
                    {
                        // End of a sub-list
                        if (current.Length > 0)
                        {
                            string listStr = current.ToString();
                            result.Add(ParseEntityReferenceList(listStr));
                            current.Clear();
                        }
                    }
                    else
                    {
                        current.Append(c);
                    }
                }
                else
                {
                    if (depth > 0)
                    {
                        current.Append(c);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The regex reads only the text between the first '(' and the next ')', so a nested list
        /// is not split per group. Entries that fail to parse are dropped silently, so "(1.0, abc,
        /// 3)" gives [1.0, 3.0]. Input with no parentheses gives an empty list.
        /// </summary>
        private List<double> ParseCoordinates(string coordString)
        {
            var coords = new List<double>();

            // Extract coordinates from format like (x, y, z)
            var match = Regex.Match(coordString, @"\(([^)]+)\)");
            if (match.Success)
            {
                var values = match.Groups[1].Value.Split(',');
                foreach (var coordText in values)
                {
                    // NumberStyles.Float with the invariant culture accepts a '.' decimal point
                    // and exponents such as 1.5E-3 whatever the machine's locale is.
                    if (double.TryParse(coordText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double coord))
                    {
                        coords.Add(coord);
                    }
                }
            }

            return coords;
        }

        /// <summary>
        /// Rounds to 15 decimals and formats with optional digits, so trailing zeros disappear. A
        /// result without a '.' gets ".0" appended so it still reads as a STEP real: 3 becomes
        /// "3.0", 0.5 stays "0.5", and 1e-20 rounds to 0 and becomes "0.0".
        /// </summary>
        private string FormatDouble(double value)
        {
            // Round to 15 decimals, then return minimal string

            double rounded = Math.Round(value, 15);
            string str = rounded.ToString("0.###############", CultureInfo.InvariantCulture);

            // Ensure decimal point
            if (!str.Contains("."))
                str += ".0";

            return str;
        }

        /// <summary>
        /// Uses the current culture's integer rules. Any failure, including "$" or empty text,
        /// returns 0, which cannot be told apart from a real 0.
        /// </summary>
        private int ParseInt(string value)
        {
            return int.TryParse(value.Trim(), out int result) ? result : 0;
        }

        /// <summary>
        /// Only "T" or ".T.", in any case, count as true. ".F.", ".U.", "$" and anything else give
        /// false.
        /// </summary>
        private bool ParseBool(string value)
        {
            var trimmed = value.Trim();
            return trimmed.Equals("T", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.Equals(".T.", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The greedy capture includes trailing spaces inside the parentheses, which the Trim then
        /// removes: "LENGTH_MEASURE( 2.5 )" gives "2.5", then 2.5. Only one wrapper is removed, and
        /// a bare number does not match the regex and is parsed as is. If parsing fails the result
        /// is 0.0.
        /// </summary>
        private double ParseDouble(string value)
        {
            value = value.Trim();

            // Handle STEP format: REAL(255.5), PROBABILITY_LEVEL_MEASURE(0.5), etc.
            // Extract just the numeric part if it's in the form TYPE_NAME(value)
            var match = Regex.Match(value, @"^\w+\s*\(\s*(.+)\s*\)$");
            if (match.Success)
            {
                value = match.Groups[1].Value.Trim();
            }

            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) ? result : 0.0;
        }

        /// <summary>
        /// Items are parsed as int even though the list holds long, so values outside int range
        /// fail TryParse and are dropped, as is any other bad item. The regex stops at the first
        /// ')' and needs at least one character inside, so only the first flat group is read.
        /// </summary>
        private List<long> ParseIntegerList(string value)
        {
            var result = new List<long>();

            // Parse patterns like (1, 2, 3)
            var match = Regex.Match(value, @"\(([^)]+)\)");
            if (match.Success)
            {
                var values = match.Groups[1].Value.Split(',');
                foreach (var itemText in values)
                {
                    if (int.TryParse(itemText.Trim(), out int itemValue))
                    {
                        result.Add(itemValue);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Same single-group extraction as ParseCoordinates. Unparsable items are skipped, so the
        /// count can be lower than the number of commas plus one.
        /// </summary>
        private List<double> ParseDoubleList(string value)
        {
            var result = new List<double>();

            // Parse patterns like (1.0, 2.5, 3.7)
            var match = Regex.Match(value, @"\(([^)]+)\)");
            if (match.Success)
            {
                var values = match.Groups[1].Value.Split(',');
                foreach (var val in values)
                {
                    if (double.TryParse(val.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double num))
                    {
                        result.Add(num);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The regex treats a quoted string, including '' escapes, as one unit, so a ')' inside
        /// quotes does not end the list. Content that is blank after trimming gives an empty list.
        /// </summary>
        private List<string> ParseStringList(string value)
        {
            var result = new List<string>();

            // Parse patterns like ('text1', 'text2') or empty ()
            var match = Regex.Match(value, @"\(((?:'(?:[^']|'')*'|[^)'])*)\)");
            if (match.Success)
            {
                string content = match.Groups[1].Value.Trim();
                if (string.IsNullOrEmpty(content))
                {
                    return result; // Empty list
                }

                // Split by comma outside quotes and parse each string
                var strings = Regex.Split(content, @",(?=(?:[^']*'[^']*')*[^']*$)");
                foreach (var str in strings)
                {
                    result.Add(ParseString(str.Trim()));
                }
            }

            return result;
        }

        /// <summary>
        /// Uses the same depth scan as Parse2DEntityReferenceList, but each closed group is split
        /// on commas and parsed as invariant doubles, and unparsable entries are dropped. Example:
        /// "((0.,1.),(2.,3.))" gives [[0,1],[2,3]]. Empty groups add no inner list.
        /// </summary>
        private List<List<double>> Parse2DDoubleList(string value)
        {
            var result = new List<List<double>>();

            // Remove outer parentheses
            value = value.Trim();
            if (value.StartsWith("("))
            {
                value = value.Substring(1);
            }
            if (value.EndsWith(")"))
            {
                value = value.Substring(0, value.Length - 1);
            }

            // Split by main parentheses groups
            int depth = 0;
            StringBuilder current = new StringBuilder();

            foreach (char c in value)
            {
                if (c == '(')
                {
                    depth++;
                    if (depth != 1)
                    {
                        current.Append(c);
                    }
                }
                else if (c == ')')
                {
                    depth--;
                    if (depth == 0)
                    {
                        // End of a sub-list
                        if (current.Length > 0)
                        {
                            var subList = new List<double>();
                            // Trim removes parentheses buffered from deeper nesting only at the
                            // ends of the group text.
                            string subStr = current.ToString().Trim('(', ')');
                            var values = subStr.Split(',');
                            foreach (var val in values)
                            {
                                if (double.TryParse(val.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double num))
                                {
                                    subList.Add(num);
                                }
                            }
                            result.Add(subList);
                            current.Clear();
                        }
                    }
                    else
                    {
                        current.Append(c);
                    }
                }
                else
                {
                    if (depth > 0)
                    {
                        current.Append(c);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Same depth scan as Parse2DDoubleList, but each item is kept as trimmed text without
        /// parsing: "((#1,'a'),(2))" gives [["#1","'a'"],["2"]]. Quotes stay in the items, a quoted
        /// comma splits the item, and "(1,,2)" keeps an empty item.
        /// </summary>
        private List<List<string>> ParseNestedList(string value)
        {
            var result = new List<List<string>>();

            // Similar to Parse2DDoubleList but for general lists
            value = value.Trim();
            if (value.StartsWith("("))
            {
                value = value.Substring(1);
            }
            if (value.EndsWith(")"))
            {
                value = value.Substring(0, value.Length - 1);
            }

            int depth = 0;
            StringBuilder current = new StringBuilder();

            foreach (char c in value)
            {
                if (c == '(')
                {
                    depth++;
                    if (depth != 1)
                    {
                        current.Append(c);
                    }
                }
                else if (c == ')')
                {
                    depth--;
                    if (depth == 0)
                    {
                        if (current.Length > 0)
                        {
                            var subList = new List<string>();
                            string subStr = current.ToString().Trim('(', ')');
                            var values = subStr.Split(',');
                            foreach (var val in values)
                            {
                                subList.Add(val.Trim());
                            }
                            result.Add(subList);
                            current.Clear();
                        }
                    }
                    else
                    {
                        current.Append(c);
                    }
                }
                else
                {
                    if (depth > 0)
                    {
                        current.Append(c);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a path in the same folder with "_New" before the extension. ".STEP" and ".stp"
        /// are matched in any case, but the output uses fixed spellings: "part.step" gives
        /// "part_New.STEP", "part.STP" gives "part_New.stp", and "part.txt" or "part" give
        /// "part_New.STEP". GetDirectoryName can return null, for example for a root path, and ""
        /// then leaves just the file name.
        /// </summary>
        internal string GetOutputPath(string inputPath)
        {
            string directory = System.IO.Path.GetDirectoryName(inputPath) ?? "";
            string filenameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(inputPath);
            string extension = System.IO.Path.GetExtension(inputPath);

            // If input has .STEP extension, append _New before it
            if (extension.Equals(".STEP", StringComparison.OrdinalIgnoreCase))
            {
                return System.IO.Path.Combine(directory, filenameWithoutExt + "_New.STEP");
            }
            // If input has .stp extension, append _New before it
            else if (extension.Equals(".stp", StringComparison.OrdinalIgnoreCase))
            {
                return System.IO.Path.Combine(directory, filenameWithoutExt + "_New.stp");
            }
            // No extension or other extensions: append _New.STEP
            else
            {
                return System.IO.Path.Combine(directory, filenameWithoutExt + "_New.STEP");
            }
        }

        /// <summary>
        /// Writes the parsed STEP data to a file in the correct format
        /// </summary>
        public void WriteStepFile(StepFileData stepData, string outputPath)
        {
            // Errors are printed to the console and then rethrown, so the caller still sees the
            // failure. The finally block closes the write log either way.
            try
            {
                // Without a BOM the file starts directly with the "ISO-10303-21;" keyword.
                var utf8WithoutBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

                // Passing false overwrites any existing file at outputPath.
                using (StreamWriter writer = new StreamWriter(outputPath, false, utf8WithoutBom))
                {
                    // Sets CRLF explicitly so the line endings do not depend on the platform
                    // running the code.
                    writer.NewLine = "\r\n"; // Ensure proper line breaks

                    // Write header section
                    WriteStepHeader(writer, stepData.Header, outputPath);

                    // Write data section
                    writer.WriteLine("DATA;");

                    // Write entities in order
                    var sortedEntities = stepData.Entities
                        .Where(e => !e.IsSubEntity) // Exclude sub-entities - they're written as part of ComplexEntity
                        .OrderBy(e => e.Id)
                        .ToList();

                    // Entities are written in ascending Id order whatever their order in
                    // stepData.Entities. Sub-entities are excluded because their ComplexEntity
                    // writes them inline.
                    foreach (var entity in sortedEntities)
                    {
                        WriteStepEntity(writer, entity);
                    }

                    // Close data section
                    writer.WriteLine("ENDSEC;");
                    writer.WriteLine("END-ISO-10303-21;");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error writing STEP file: {ex.Message}");
                throw;
            }
            finally
            {
                // Close write log
                if (_writeLogWriter != null)
                {
                    // Setting the field to null turns later LogWriteEntity and LogSubEntity calls
                    // into no-ops until a new log writer is assigned.
                    _writeLogWriter.WriteLine();
                    _writeLogWriter.WriteLine("=".PadRight(80, '='));
                    _writeLogWriter.WriteLine("Write completed");
                    _writeLogWriter.Close();
                    _writeLogWriter = null;
                }
            }
        }

        /// <summary>
        /// Writes the three standard header records, using a fixed default for any header field
        /// that is null. An empty string is not null and is written as ''. The FILE_NAME name is
        /// the output file's name, and its time stamp is the local time of writing, not values kept
        /// from the input header. The caller writes "DATA;" after the ENDSEC this method emits.
        /// </summary>
        private void WriteStepHeader(StreamWriter writer, StepHeader header, string outputPath)
        {
            writer.WriteLine("ISO-10303-21;");
            writer.WriteLine("HEADER;");
            writer.WriteLine();

            // FILE_DESCRIPTION

            writer.Write("FILE_DESCRIPTION(('");
            writer.Write(header.Description ?? "Generated by StepFileReader");
            writer.Write("'),'");
            writer.Write(header.ImplementationLevel ?? "2;1");
            writer.WriteLine("');");
            writer.WriteLine();

            // FILE_NAME
            writer.Write("FILE_NAME('");
            writer.Write(System.IO.Path.GetFileName(outputPath));
            writer.WriteLine("',");
            writer.Write("'");
            writer.Write(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
            writer.WriteLine("',");
            writer.Write("('");
            writer.Write(header.Author ?? "StepFileReader");
            writer.WriteLine("'),");
            writer.Write("('");
            writer.Write(header.Organization ?? "Unknown");
            writer.WriteLine("'),");
            writer.Write("'");
            writer.Write(header.PreprocessorVersion ?? "StepFileReader v1.0");
            writer.WriteLine("',");
            writer.Write("'");
            writer.Write(header.OriginatingSystem ?? "StepFileReader");
            writer.WriteLine("',");
            writer.Write("'");
            writer.Write(header.Authorization ?? "Unknown");
            writer.WriteLine("');");
            writer.WriteLine();

            // FILE_SCHEMA
            writer.Write("FILE_SCHEMA((");
            // The ?. together with == true sends both a null and an empty identifier list to the
            // default schema.
            if (header.SchemaIdentifiers?.Any() == true)
            {
                writer.Write(string.Join(", ", header.SchemaIdentifiers.Select(s => $"'{s}'")));
            }
            else
            {
                writer.Write("'CONFIG_CONTROL_DESIGN'");
            }
            writer.WriteLine("));");

            writer.WriteLine("ENDSEC;");
        }

        /// <summary>
        /// Chooses the output layout by entity kind: a ComplexEntity lists its sub-entities, a
        /// GenericStepEntity with a RawLine reuses that text, and every other entity is rebuilt
        /// from its properties.
        /// </summary>
        private void WriteStepEntity(StreamWriter writer, StepEntity entity)
        {
            // Check if this is a complex entity
            if (entity is ComplexEntity complexEntity)
            {
                LogWriteEntity(entity.Id, entity.EntityType, isRaw: false, $"ComplexEntity with {complexEntity.SubEntities.Count} sub-entities");
                // The layout is "#id = (", then one indented "TYPE (params)" line per sub-entity,
                // then ");". A sub-entity with no parameters is written as "TYPE ()".
                writer.WriteLine($"#{entity.Id} = (");

                int subIndex = 0;
                foreach (var subEntity in complexEntity.SubEntities)
                {
                    bool usedEntityProperties = false;
                    List<string> subParams;

                    // A sub-entity with a concrete Entity object gets its parameters regenerated
                    // from that object. Otherwise its stored parameter strings are written
                    // unchanged, and the log marks them as raw.
                    if (subEntity.Entity != null)
                    {
                        // Use the concrete entity object's properties
                        subParams = GenerateEntityParameters(subEntity.Entity);
                        usedEntityProperties = true;
                    }
                    else
                    {
                        // Fallback to using raw parameters
                        subParams = subEntity.Parameters;
                        usedEntityProperties = false;
                    }

                    LogSubEntity(entity.Id, subIndex, subEntity.EntityType, subParams, usedEntityProperties);

                    writer.Write("   ");
                    writer.Write(subEntity.EntityType);
                    writer.Write(" (");
                    if (subParams.Count > 0)
                    {
                        writer.Write(string.Join(", ", subParams));
                    }
                    writer.WriteLine(")");

                    subIndex++;
                }

                writer.WriteLine(");");
            }

            // Handle GenericStepEntity - preserve raw line (for backward compatibility)
            else if (entity is GenericStepEntity genericEntity && !string.IsNullOrEmpty(genericEntity.RawLine))
            {
                // Trim also removes any trailing line break, so the multi-line branch below sees
                // content without trailing whitespace.
                string rawContent = genericEntity.RawLine.Trim();

                // Check if the raw line itself has multiple entity types (embedded in parentheses)
                if (rawContent.Contains("\n") || rawContent.Contains("\r"))
                {
                    // Multi-line raw content - may be a complex entity already formatted
                    LogWriteEntity(entity.Id, entity.EntityType, isRaw: true, "GenericStepEntity with multi-line RawLine");
                    if (!rawContent.EndsWith("\n"))
                    {
                        writer.WriteLine(rawContent);
                    }
                    else
                    {
                        writer.Write(rawContent);
                    }
                }
                else
                {
                    // Check for multiple entity types on the same line
                    // Pattern: TYPE1(...), TYPE2(...), ...  or  TYPE1(...) TYPE2(...) ...
                    var typeList = new List<string>();

                    // Find where the content starts (after the = and opening parenthesis)
                    int contentStart = rawContent.IndexOf('(') + 1;
                    int depth = 0;
                    StringBuilder currentType = new StringBuilder();

                    for (int i = contentStart; i < rawContent.Length; i++)
                    {
                        char c = rawContent[i];

                        if (c == '(')
                        {
                            depth++;
                            currentType.Append(c);
                        }
                        else if (c == ')')
                        {
                            depth--;
                            // Depth below zero means the ')' closing the outer group was reached.
                            // Any text still buffered becomes the last item.
                            if (depth < 0)
                            {
                                // This is the closing paren of our outer entity declaration, not part of a type
                                if (currentType.Length > 0)
                                {
                                    typeList.Add(currentType.ToString().Trim());
                                }
                                break;
                            }
                            currentType.Append(c);

                            // If we're back at top level, we've completed a full type
                            if (depth == 0 && currentType.ToString().Trim().Length > 0)
                            {
                                string foundType = currentType.ToString().Trim();
                                // Only add if it looks like a valid type name (starts with letter)
                                if (foundType.Length > 0 && char.IsLetter(foundType[0]))
                                {
                                    typeList.Add(foundType);
                                }
                                currentType.Clear();
                            }
                        }
                        else
                        {
                            currentType.Append(c);
                        }
                    }

                    // If we found multiple types, this is a complex entity
                    if (typeList.Count > 1)
                    {
                        LogWriteEntity(entity.Id, entity.EntityType, isRaw: true, $"GenericStepEntity with {typeList.Count} types in RawLine");
                        // Write as complex entity
                        var match = Regex.Match(rawContent, @"^#(\d+)\s*=\s*\(");
                        if (match.Success)
                        {
                            writer.WriteLine($"#{match.Groups[1].Value} = (");
                            foreach (var type in typeList.Where(m => !string.IsNullOrWhiteSpace(m)))
                            {
                                writer.WriteLine($"   {type}");
                            }
                            writer.WriteLine(");");
                        }
                        else
                        {
                            // Fallback - just write the raw line if we can't parse it properly
                            LogWriteEntity(entity.Id, entity.EntityType, isRaw: true, "GenericStepEntity with RawLine");
                            writer.WriteLine(rawContent);
                        }
                    }
                    else
                    {
                        LogWriteEntity(entity.Id, entity.EntityType, isRaw: true, "GenericStepEntity with RawLine");
                        writer.WriteLine(rawContent);
                    }
                }
            }
            else
            {
                // Generate line from entity properties
                var paramStrings = GenerateEntityParameters(entity);

                var convertedStrings = new List<string>();
                for (int i = 0; i < paramStrings.Count; i++)
                {
                    convertedStrings.Add(paramStrings[i]);
                }

                // Check for multiple entity types (TYPE(...) TYPE2(...) pattern)
                // Complex entities are marked with COMPLEX_ENTITY type, but also check for multiple types in data
                var rawData = entity is GenericStepEntity g ? g.Data : null;
                if (entity.EntityType == "COMPLEX_ENTITY" || (rawData?.Contains(" ") ?? false))
                {
                    // Try to get the raw line if available
                    var rawEntity = entity as GenericStepEntity;
                    if (rawEntity != null && !string.IsNullOrEmpty(rawEntity.RawLine))
                    {
                        var typeMatches = System.Text.RegularExpressions.Regex.Matches(
                            rawEntity.RawLine,
                            @"[A-Z_]+\s*\([^)]*(?:\([^)]*\))*[^)]*\)");

                        if (typeMatches.Count > 1)
                        {
                            // Multiple types found - output as complex entity
                            LogWriteEntity(entity.Id, entity.EntityType, isRaw: true, $"GenericStepEntity complex with {typeMatches.Count} types");
                            writer.WriteLine($"#{entity.Id} = (");
                            foreach (System.Text.RegularExpressions.Match m in typeMatches)
                            {
                                writer.WriteLine($"   {m.Value.Trim()}");
                            }
                            writer.WriteLine(");");
                            return;
                        }
                    }
                }

                // The output spacing is fixed. Id 12, type VECTOR, parameters ["''", "#3", "1.0"]
                // give "#12 = VECTOR (  '', #3, 1.0 ) ;", and no parameters give "#12 = VECTOR (
                // ) ;".
                LogWriteEntity(entity.Id, entity.EntityType, isRaw: false, "Using entity properties");
                // Regular entity
                writer.Write($"#{entity.Id} = ");
                writer.Write(entity.EntityType + " ( ");
                var paramString = string.Join(", ", convertedStrings);
                writer.Write(" ");
                writer.Write(paramString);
                writer.WriteLine(" ) ;");
            }
        }

        /// <summary>
        /// Does nothing unless a write log is open. CARTESIAN_POINT entries are skipped.
        /// "****RAW****" marks entities written from preserved text rather than regenerated
        /// properties.
        /// </summary>
        private void LogWriteEntity(long id, string entityType, bool isRaw, string notes)
        {
            if (_writeLogWriter == null) return;

            if (entityType == "CARTESIAN_POINT")
                return; // Skip CARTESIAN_POINT entities - too noisy

            string rawMarker = isRaw ? " ****RAW****" : "";
            _writeLogWriter.WriteLine($"Entity #{id}: {entityType}{rawMarker}");
            if (!string.IsNullOrEmpty(notes))
            {
                _writeLogWriter.WriteLine($"  {notes}");
            }
            _writeLogWriter.WriteLine();
        }

        /// <summary>
        /// Has no CARTESIAN_POINT filter. It logs the parameter count and at most the first five
        /// parameters, cutting any longer than 60 characters to 57 plus "...". With 8 parameters it
        /// prints [0] to [4] and then "... and 3 more parameters".
        /// </summary>
        private void LogSubEntity(long parentId, int subIndex, string entityType, List<string> parameters, bool usedEntityProperties)
        {
            if (_writeLogWriter == null) return;

            string rawMarker = usedEntityProperties ? "" : " ****RAW****";
            string source = usedEntityProperties ? "Entity properties" : "Raw parameters";
            _writeLogWriter.WriteLine($"  Sub-entity [{subIndex}]: {entityType}{rawMarker}");
            _writeLogWriter.WriteLine($"    {source}: {parameters.Count}");

            // Log first few parameters
            for (int i = 0; i < Math.Min(parameters.Count, 5); i++)
            {
                string param = parameters[i];
                if (param.Length > 60)
                    param = param.Substring(0, 57) + "...";
                _writeLogWriter.WriteLine($"      [{i}] {param}");
            }
            if (parameters.Count > 5)
            {
                _writeLogWriter.WriteLine($"      ... and {parameters.Count - 5} more parameters");
            }
        }

        /// <summary>
        /// Every branch returns the same list object it was given, not a copy, so changes the
        /// caller makes also change the raw list. A null list is returned as null.
        /// </summary>
        private List<string> GenerateSubEntityParameters(string entityType, List<string> rawParameters)
        {
            // The raw parameters are returned unchanged for every sub-entity type
            switch (entityType)
            {
                case "BOUNDED_CURVE":
                case "BOUNDED_SURFACE":
                case "CURVE":
                case "SURFACE":
                case "GEOMETRIC_REPRESENTATION_ITEM":
                case "REPRESENTATION_ITEM":
                    return rawParameters;

                case "B_SPLINE_CURVE":
                case "B_SPLINE_SURFACE":
                case "B_SPLINE_CURVE_WITH_KNOTS":
                case "RATIONAL_B_SPLINE_SURFACE":
                case "B_SPLINE_SURFACE_WITH_KNOTS":
                case "RATIONAL_B_SPLINE_CURVE":
                    return rawParameters;

                default:
                    // For other types, just return the raw parameters
                    return rawParameters;
            }
        }

        /// <summary>
        /// entityId is not used; the call is passed straight to GenerateSubEntityParameters.
        /// </summary>
        private List<string> GenerateSubEntityParametersFromType(string entityType, List<string> rawParameters, int entityId)
        {
            return GenerateSubEntityParameters(entityType, rawParameters);
        }
    }
}
