/*
 * Reads a STEP text file into a StepFileData: the file is hashed, read whole into lines and walked
 * once, with HEADER lines parsed into header fields and DATA lines gathered until a semicolon and
 * then turned into entity objects. Plain entities go through CreateStepEntity. Complex entities of
 * the form #n=(A(...)B(...)) are split into sub-entities, and each sub-entity is also added to the
 * entity list under a synthetic id. The read-log writer field is shared state: it is open only
 * while ParseStepFile walks the lines, and the entity logging helpers write nothing at other
 * times. After the walk, references are resolved, raw parameters are optionally dropped, and a
 * summary is appended to the read log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Teltazo.SolidsSharp.StepFileReader
{
   public partial class StepFileParser
   {
      /// <summary>
      /// Open only during the line walk in ParseStepFile and reset to null once it is closed;
      /// LogComplexEntity and LogComplexEntityWithSubEntities return at once while it is null.
      /// </summary>
      private StreamWriter? _readLogWriter;
      private StreamWriter? _writeLogWriter;

      /// <summary>
      /// Passes a null log path, which selects the default log name derived from the input file.
      /// </summary>
      public StepFileData ParseStepFile(string filePath, bool clearRawParameters = true)
      {
         return ParseStepFile(filePath, clearRawParameters, null);
      }

      /// <summary>
      /// Throws FileNotFoundException before any work if the file is missing, while an unusual
      /// extension only prints a warning. When entity construction fails, an import issue is
      /// recorded instead of an exception being raised, so the returned data may be partial and
      /// ImportIssues should be checked.
      /// </summary>
      public StepFileData ParseStepFile(string filePath, bool clearRawParameters, string? readLogPath)
      {
         if (!File.Exists(filePath))
         {
            throw new FileNotFoundException($"STEP file not found: {filePath}");
         }

         string extension = System.IO.Path.GetExtension(filePath).ToLower();
         if (extension != ".step" && extension != ".stp")
         {
            Console.WriteLine($"Warning: File extension '{extension}' is not typical for STEP files (.step, .stp)");
         }

         StepFileData stepData = new StepFileData();
         stepData.SourceFilePath = System.IO.Path.GetFullPath(filePath);
         using (FileStream hashStream = File.OpenRead(filePath))
         {
            // The hash covers the raw bytes in a separate read before the text is read, and
            // Convert.ToHexString stores it as uppercase hex.
            stepData.SourceSha256 = Convert.ToHexString(SHA256.HashData(hashStream));
         }
         string[] lines = File.ReadAllLines(filePath);

         // Start read log
         string readLogFile = readLogPath ?? System.IO.Path.ChangeExtension(filePath, null) + "_ReadLog.txt";
         // With no log path given, the log sits beside the input with the extension dropped:
         // parts/box.step gives parts/box_ReadLog.txt. A caller passing an empty or whitespace
         // path turns logging off, and ReadLogPath then stays unset.
         if (!string.IsNullOrWhiteSpace(readLogFile))
         {
            string? logDirectory = System.IO.Path.GetDirectoryName(readLogFile);
            if (!string.IsNullOrWhiteSpace(logDirectory))
            {
               // Creates the log folder when it is missing; a bare file name has no directory part
               // and is written relative to the current directory.
               Directory.CreateDirectory(logDirectory);
            }
            stepData.ReadLogPath = readLogFile;
            // Overwrites any earlier log, using UTF-8 without a byte-order mark and CRLF line
            // endings; the summary appended later uses the same settings.
            _readLogWriter = new StreamWriter(readLogFile, false, new UTF8Encoding(false));
            _readLogWriter.NewLine = "\r\n";
            _readLogWriter.WriteLine("STEP File Read Log");
            _readLogWriter.WriteLine($"Input File: {filePath}");
            _readLogWriter.WriteLine($"Date: {DateTime.Now}");
            _readLogWriter.WriteLine($"Total Lines: {lines.Length:N0}");
            _readLogWriter.WriteLine();
            _readLogWriter.WriteLine("=".PadRight(80, '='));
            _readLogWriter.WriteLine();
         }

         // Section markers set these flags and ENDSEC clears both, so lines before HEADER, such as
         // the opening ISO-10303-21 line, and lines between sections are skipped.
         bool inHeader = false;
         bool inData = false;
         // Collects the lines of one data entity, because an entity may span several lines and
         // ends only at a line ending in a semicolon.
         StringBuilder currentEntityBuilder = new StringBuilder();

         Console.WriteLine($"Reading {lines.Length:N0} lines...");

         for (int i = 0; i < lines.Length; i++)
         {
            // Trimming lets markers match despite surrounding whitespace and makes the semicolon
            // test see the real last character.
            string line = lines[i].Trim();

            if (string.IsNullOrWhiteSpace(line))
               continue;

            // Check for section markers
            if (line.Equals("HEADER;", StringComparison.OrdinalIgnoreCase))
            {
               // Marker tests ignore case but need the whole trimmed line to equal the marker.
               inHeader = true;
               continue;
            }

            if (line.Equals("ENDSEC;", StringComparison.OrdinalIgnoreCase))
            {
               inHeader = false;
               inData = false;
               continue;
            }

            if (line.Equals("DATA;", StringComparison.OrdinalIgnoreCase))
            {
               inData = true;
               continue;
            }

            if (line.Equals("END-ISO-10303-21;", StringComparison.OrdinalIgnoreCase))
            {
               // Stops at the terminator, so anything after it is ignored, and any entity text
               // still in the builder at that point is discarded.
               break;
            }

            // Parse header section
            if (inHeader)
            {
               // Each header line is parsed alone; a header statement split over lines is seen
               // piecewise, and only the line holding the keyword can match.
               ParseHeaderLine(line, stepData.Header);
            }

            // Parse data section
            if (inData)
            {
               currentEntityBuilder.AppendLine(line);

               // Check if entity is complete (ends with semicolon)
               if (line.EndsWith(";"))
               {
                  // Joins the collected lines with spaces: "#5=LINE('',#3," followed by "#4);"
                  // becomes "#5=LINE('',#3, #4);".
                  string entityString = currentEntityBuilder.ToString().Replace("\r\n", " ").Replace("\n", " ").Trim();

                  ParseDataEntity(entityString, stepData);

                  // Clearing after each statement keeps the next entity from inheriting this one's
                  // text.
                  currentEntityBuilder.Clear();
               }
            }

            // Progress indicator
            if (i % 10000 == 0 && i > 0)
            {
               Console.Write($"\rProgress: {i:N0}/{lines.Length:N0} lines ({(double)i / lines.Length:P1})");
            }
         }

         Console.WriteLine($"\rCompleted reading {lines.Length:N0} lines");

         // Close read log
         if (_readLogWriter != null)
         {
            _readLogWriter.WriteLine();
            _readLogWriter.WriteLine("=".PadRight(80, '='));
            _readLogWriter.WriteLine($"Total entities parsed: {stepData.Entities.Count}");
            // Closing and nulling the writer ends entity logging, and the later summary reopens
            // the same file in append mode.
            _readLogWriter.Close();
            _readLogWriter = null;
            Console.WriteLine($"Read log written to: {readLogFile}");
         }


         // Resolve entity references
         Console.WriteLine("Resolving entity references...");
         // Resolution runs only after every entity is collected, so references to ids that appear
         // later in the file are already in the list; entityById is not used further here.
         ResolveEntityReferences(stepData, out Dictionary<long, StepEntity> entityById);

         // Free memory immediately
         if (clearRawParameters)
         {
            Console.WriteLine("Clearing raw parameter data...");
            foreach (StepEntity entity in stepData.Entities)
            {
               entity.RawParameters?.Clear();
               entity.RawParameters = null;
            }
         }

         // Runs last, after the first writer is closed, so the file it appends to is no longer
         // held open.
         AppendCompactParseSummary(stepData);
         return stepData;
      }

      /// <summary>
      /// Reopens the read log for appending and adds the totals, header name, schemas,
      /// unsupported-entity report and any import issues. It does nothing when no log path was set,
      /// and any exception is only printed to standard error, so a failed summary never fails the
      /// parse.
      /// </summary>
      private static void AppendCompactParseSummary(StepFileData stepData)
      {
         if (string.IsNullOrWhiteSpace(stepData.ReadLogPath))
            return;

         try
         {
            using StreamWriter writer = new StreamWriter(stepData.ReadLogPath, true, new UTF8Encoding(false));
            writer.NewLine = "\r\n";
            writer.WriteLine();
            writer.WriteLine("Compact parser summary");
            writer.WriteLine("=".PadRight(80, '='));
            writer.WriteLine($"Total entities parsed: {stepData.Entities.Count}");
            writer.WriteLine($"Header name: {stepData.Header.Name ?? "(not supplied)"}");
            // A missing schema list prints as nothing after the label.
            writer.WriteLine($"Schema: {string.Join(", ", stepData.Header.SchemaIdentifiers ?? new System.Collections.Generic.List<string>())}");
            stepData.WriteUnsupportedEntityReport(writer);

            if (stepData.ImportIssues.Count > 0)
            {
               writer.WriteLine("Parser errors or warnings:");
               foreach (string issue in stepData.ImportIssues)
                  writer.WriteLine($"  {issue}");
            }

            writer.WriteLine("Converted part, manifold, and imported surface summaries are appended after geometry conversion.");
         }
         catch (Exception exception)
         {
            Console.Error.WriteLine($"Unable to append compact STEP parser summary: {exception.Message}");
         }
      }

      /// <summary>
      /// Keywords are matched case-sensitively at the start of the line; any other header line
      /// leaves the header unchanged.
      /// </summary>
      private void ParseHeaderLine(string line, StepHeader header)
      {
         // Parse FILE_DESCRIPTION
         if (line.StartsWith("FILE_DESCRIPTION"))
         {
            // Captures the first inner list up to its first closing parenthesis and trims quotes
            // only at its ends: FILE_DESCRIPTION(('A part'),'2;1'); gives A part, while ('a','b')
            // gives a','b.
            Match match = Regex.Match(line, @"FILE_DESCRIPTION\s*\(\s*\(([^)]+)\)");
            if (match.Success)
            {
               header.Description = match.Groups[1].Value.Trim('\'', '"');
            }
         }
         // Parse FILE_NAME
         else if (line.StartsWith("FILE_NAME"))
         {
            // The fields are positional: name, time stamp, author, organization, preprocessor
            // version, originating system, authorization. Fields past the parameter count keep
            // their previous values.
            List<string> parameters = ExtractParametersFromParentheses(line);
            if (parameters.Count > 0) header.Name = parameters[0].Trim('\'', '"');
            if (parameters.Count > 1) header.TimeStamp = parameters[1].Trim('\'', '"');
            if (parameters.Count > 2) header.Author = parameters[2].Trim('\'', '"');
            if (parameters.Count > 3) header.Organization = parameters[3].Trim('\'', '"');
            if (parameters.Count > 4) header.PreprocessorVersion = parameters[4].Trim('\'', '"');
            if (parameters.Count > 5) header.OriginatingSystem = parameters[5].Trim('\'', '"');
            if (parameters.Count > 6) header.Authorization = parameters[6].Trim('\'', '"');
         }
         // Parse FILE_SCHEMA
         else if (line.StartsWith("FILE_SCHEMA"))
         {
            // Uses the same capture as the description, then splits on commas and trims quotes and
            // spaces from each part: (('A','B')) gives the two identifiers A and B.
            Match match = Regex.Match(line, @"FILE_SCHEMA\s*\(\s*\(([^)]+)\)");
            if (match.Success)
            {
               string[] schemas = match.Groups[1].Value.Split(',');
               header.SchemaIdentifiers = schemas.Select(s => s.Trim('\'', '"', ' ')).ToList();
            }
         }
      }

      private void LogEntityCreation(int id, string entityType, List<string> parameters)
      {
      }

      private void LogComplexEntity(int id, string entityType, string rawLine)
      {
         if (_readLogWriter == null)
            return;

         _readLogWriter.WriteLine($"Entity #{id}: {entityType}");
         _readLogWriter.WriteLine($"  Complex entity - storing raw line");
         // Caps the logged line at 200 characters: a 250-character line is cut to 197 characters
         // plus "...".
         string truncated = rawLine.Length > 200 ? rawLine.Substring(0, 197) + "..." : rawLine;
         _readLogWriter.WriteLine($"  Raw: {truncated}");
         _readLogWriter.WriteLine();
      }

      /// <summary>
      /// Logs a complex entity with each sub-entity's type and its parameters numbered from zero,
      /// cutting each parameter longer than 80 characters to 77 plus "...".
      /// </summary>
      private void LogComplexEntityWithSubEntities(int id, ComplexEntity complexEntity)
      {
         if (_readLogWriter == null)
            return;

         _readLogWriter.WriteLine($"Entity #{id}: COMPLEX_ENTITY");
         _readLogWriter.WriteLine($"  Sub-entities: {complexEntity.SubEntities.Count}");

         for (int i = 0; i < complexEntity.SubEntities.Count; i++)
         {
            SubEntity subEntity = complexEntity.SubEntities[i];
            _readLogWriter.WriteLine($"    [{i}] {subEntity.EntityType}");
            _readLogWriter.WriteLine($"        Parameters: {subEntity.Parameters.Count}");

            for (int j = 0; j < subEntity.Parameters.Count; j++)
            {
               string param = subEntity.Parameters[j];
               string truncated = param.Length > 80 ? param.Substring(0, 77) + "..." : param;
               _readLogWriter.WriteLine($"          [{j}] {truncated}");
            }
         }

         _readLogWriter.WriteLine();
      }

      /// <summary>
      /// Writes entity type counts to file (for debugging)
      /// </summary>
      private void WriteEntityTypeCountLog(StepFileData stepData, string logPath)
      {
         // Overwrites logPath with a table built from EntityTypeCounts, which also counts
         // COMPLEX_ENTITY and each sub-entity type; Encoding.UTF8 writes a byte-order mark here,
         // unlike the read log.
         using (StreamWriter log = new StreamWriter(logPath, false, System.Text.Encoding.UTF8))
         {
            log.WriteLine("STEP File Entity Type Counts");
            log.WriteLine("=============================");
            log.WriteLine();
            log.WriteLine($"Total Entities: {stepData.Entities.Count:N0}");
            log.WriteLine($"Unique Entity Types: {stepData.EntityTypeCounts.Count:N0}");
            log.WriteLine();
            log.WriteLine("Entity Type Occurrences:");
            log.WriteLine("-------------------------");
            log.WriteLine();


            // Lists the most frequent types first, with ties ordered by type name, names padded to
            // 60 characters and counts right-aligned in 8 columns.
            foreach (var kvp in stepData.EntityTypeCounts.OrderByDescending(kvp => kvp.Value).ThenBy(kvp => kvp.Key))
            {
               log.WriteLine($"{kvp.Key.PadRight(60)} : {kvp.Value,8:N0}");
            }

            log.WriteLine();
            log.WriteLine("=".PadRight(80, '='));
            log.WriteLine($"Report generated: {DateTime.Now}");
         }
      }

      /// <summary>
      /// Splits #n=(A(...)B(...)) into sub-entities by type name, builds an entity for each through
      /// CreateStepEntity and adds each built one to stepData here. The caller adds the returned
      /// ComplexEntity afterwards, so sub-entities come before their parent in the list.
      /// </summary>
      private ComplexEntity ParseComplexEntity(long id, string entityString, StepFileData stepData)
      {
         ComplexEntity complexEntity = new ComplexEntity(id);
         complexEntity.RawLine = entityString;  // Store for fallback display

         // Find the outermost parentheses
         int firstOpenParen = entityString.IndexOf('(');
         int lastCloseParen = entityString.LastIndexOf(')');

         // Without parentheses the result keeps only its raw line and has no sub-entities.
         if (firstOpenParen == -1 || lastCloseParen == -1)
         {
            return complexEntity;
         }

         // For "#12=(A(1)B(2,3));" the content is "A(1)B(2,3)", the text between the first '(' and
         // the last ')'.
         string content = entityString.Substring(firstOpenParen + 1, lastCloseParen - firstOpenParen - 1);


         // Split the content into sub-entities
         // Pattern: ENTITY_NAME (parameters), ENTITY_NAME (parameters), ...
         string subEntityPattern = @"([A-Z_][A-Z_0-9]*)\s*\(";

         // Each upper-case name directly followed by '(' starts a sub-entity; matching is
         // case-sensitive, so lower-case names are not found.
         MatchCollection entityMatches = Regex.Matches(content, subEntityPattern);

         for (int i = 0; i < entityMatches.Count; i++)
         {
            Match match = entityMatches[i];
            string entityType = match.Groups[1].Value;

            // Find the start of parameters (after the opening parenthesis)
            int paramsStart = match.Index + match.Length;

            // The parameters run up to the next sub-entity name or the end of the content
            int segmentEnd;
            if (i < entityMatches.Count - 1)
            {
               segmentEnd = entityMatches[i + 1].Index;
            }
            else
            {
               segmentEnd = content.Length;
            }

            // A segment runs to the next name: for A, paramsStart is 2 and the next match is at 4,
            // giving "1)"; for B, paramsStart 6 and content length 10 give "2,3)".
            string paramsContent = content.Substring(paramsStart, segmentEnd - paramsStart);

            // Find the matching closing parenthesis using balanced counting
            // Start just after the opening parenthesis we already counted
            int parenCount = 1; // Already counted the opening paren
            int endPos = -1;

            // Nested lists raise and lower the depth in pairs, and the loop stops at the ')' that
            // brings it back to zero: in "2,3)" that is position 3, leaving "2,3".
            for (int j = 0; j < paramsContent.Length; j++)
            {
               if (paramsContent[j] == '(')
               {
                  parenCount++;
               }
               else if (paramsContent[j] == ')')
               {
                  parenCount--;

                  if (parenCount == 0)
                  {
                     endPos = j; // Don't include the closing paren in the content
                     break;
                  }
               }
            }

            // If no balancing ')' is found, the whole segment is kept as the parameter text.
            if (endPos >= 0)
            {
               paramsContent = paramsContent.Substring(0, endPos);
            }

            // Create sub-entity
            SubEntity subEntity = new SubEntity(entityType);

            // Parse parameters if not empty (and not whitespace-only)
            if (!string.IsNullOrWhiteSpace(paramsContent))
            {
               // An empty or whitespace segment keeps the sub-entity's initial Parameters.
               subEntity.Parameters = ExtractParametersFromParentheses(paramsContent);
            }

            // Create virtual entity for geometry lookup
            // Use a high ID to avoid collision with regular entities
            // Format: parent_id * 1000 + index
            long virtualId = 100000000000L + (id * 1000) + i + 1;
            StepEntity? virtualEntity;
            try
            {
               virtualEntity = CreateStepEntity(virtualId, entityType, subEntity.Parameters);
            }
            catch (Exception exception)
            {
               // A throwing constructor is recorded against the parent id and the loop goes on.
               // The sub-entity is still kept, but with no entity, and a null result from
               // CreateStepEntity records no issue.
               stepData.AddImportIssue($"Unable to parse #{id} {entityType}: {exception.Message}");
               virtualEntity = null;
            }

            if (virtualEntity != null)
            {
               virtualEntity.RawParameters = subEntity.Parameters;
               virtualEntity.IsSubEntity = true;  // Mark as sub-entity
               // Receives the parsed parameter count, just as plain entities do.
               MarkParametersPresent(virtualEntity, subEntity.Parameters.Count);

               subEntity.Entity = virtualEntity;

               // Add to main entities list so it can be referenced
               stepData.Entities.Add(virtualEntity);

               // Track in entity type counts (debugging information)
               if (stepData.EntityTypeCounts.ContainsKey(entityType))
                  stepData.EntityTypeCounts[entityType]++;
               else
                  stepData.EntityTypeCounts[entityType] = 1;
            }
            else
            {
               subEntity.Entity = null;
            }

            complexEntity.SubEntities.Add(subEntity);
         }


         return complexEntity;
      }

      private void ParseDataEntity(string entityString, StepFileData stepData)
      {
         // entityPattern's groups give the id, type name and parameter text; a string it rejects
         // is tried as a complex entity instead.
         Match match = entityPattern.Match(entityString);

         if (match.Success)
         {
            int id = int.Parse(match.Groups[1].Value);
            string entityType = match.Groups[2].Value;
            string parametersString = match.Groups[3].Value;

            // Split parameters - need to be careful with nested structures and strings
            List<string> parameters = ExtractParametersFromParentheses(parametersString);

            StepEntity? entity;
            try
            {
               entity = CreateStepEntity(id, entityType, parameters);
            }
            catch (Exception exception)
            {
               // Both failure paths skip the entity but let the parse continue, each leaving an
               // import issue naming the id and type.
               stepData.AddImportIssue($"Unable to parse #{id} {entityType}: {exception.Message}");
               return;
            }
            if (entity == null)
            {
               stepData.AddImportIssue($"Unable to create #{id} {entityType}.");
               return;
            }

            // The parsed list stays on the entity until ParseStepFile drops it after reference
            // resolution.
            entity.RawParameters = parameters;
            MarkParametersPresent(entity, parameters.Count);



            LogEntityCreation(id, entityType, parameters);

            stepData.Entities.Add(entity);

            // Track entity type counts
            if (stepData.EntityTypeCounts.ContainsKey(entityType))
               stepData.EntityTypeCounts[entityType]++;
            else
               stepData.EntityTypeCounts[entityType] = 1;
         }
         else
         {
            // Try matching complex entity pattern (starts with #n = ( and includes sub-entities)
            Match complexMatch = Regex.Match(entityString, @"^#(\d+)\s*=\s*\(");
            // A statement matching neither pattern is dropped without an import issue.
            if (complexMatch.Success)
            {
               int id = int.Parse(complexMatch.Groups[1].Value);
               // Sub-entities are added and counted under their own type names inside this call,
               // while the parent itself counts as COMPLEX_ENTITY.
               ComplexEntity complexEntity = ParseComplexEntity(id, entityString, stepData);

               // Add a reference to the complex entity itself
               stepData.Entities.Add(complexEntity);

               // Track entity type counts (debugging information)
               if (stepData.EntityTypeCounts.ContainsKey("COMPLEX_ENTITY"))
                  stepData.EntityTypeCounts["COMPLEX_ENTITY"]++;
               else
                  stepData.EntityTypeCounts["COMPLEX_ENTITY"] = 1;
            }
         }
      }

      /// <summary>
      /// Try to parse a complex entity string that may contain multiple sub-entities
      /// </summary>
      /// <param name="entityString">The full entity string</param>
      /// <returns>BSplineSurfaceWithKnots if successfully parsed, null otherwise</returns>

      private BSplineSurfaceWithKnots? TryParseComplexBSplineSurface(long id, string entityString)
      {
         // Any exception, including a malformed number, leads to null instead of propagating.
         try
         {
            // Check if this is a rational B-spline
            bool isRational = entityString.Contains("RATIONAL_B_SPLINE_SURFACE");

            // Pattern to find B_SPLINE_SURFACE_WITH_KNOTS within the complex entity
            string pattern = @"B_SPLINE_SURFACE_WITH_KNOTS\s*\(";
            // isRational is a plain substring test on the whole string, while this keyword's
            // parameter group supplies the knot data appended after the base surface parameters.
            Match match = Regex.Match(entityString, pattern);

            if (!match.Success)
            {
               return null;
            }

            // Extract parameters manually using balanced parenthesis counting
            string? content = ExtractBalancedParentheses(entityString, match.Index + match.Length);
            // A null from the balanced extraction means no usable group, and the method then
            // returns null.
            if (content == null)
            {
               return null;
            }

            // Find "B_SPLINE_SURFACE (" and get its full balanced parameters
            Match bsplineMatch = Regex.Match(entityString, @"(?<![A-Z_])B_SPLINE_SURFACE\s*\(");
            // The lookbehind rejects the name when a letter or underscore precedes it, which skips
            // RATIONAL_B_SPLINE_SURFACE, and requiring '(' after it skips
            // B_SPLINE_SURFACE_WITH_KNOTS.
            if (!bsplineMatch.Success)
            {
               return null;
            }
            int bsplineStart = bsplineMatch.Index + bsplineMatch.Length;

            // Use balanced parenthesis extraction
            string? bsplineParams = ExtractBalancedParentheses(entityString, bsplineStart);
            if (bsplineParams == null)
            {
               return null;
            }

            // Combine: B_SPLINE_SURFACE params first, then the rest (knots, etc.)
            // Expected order for B_SPLINE_SURFACE_WITH_KNOTS:
            // [0] name, [1] u_degree, [2] v_degree, [3] control_points_list,
            // [4] surface_form, [5] u_closed, [6] v_closed, [7] self_intersect,
            // [8] u_multiplicities, [9] v_multiplicities, [10] u_knots, [11] v_knots, [12] knot_spec
            List<string> parameters = this.ExtractParametersFromParentheses($"{bsplineParams},{content}");

            // Name through self_intersect (positions 0 to 7) are required. The knot data appended
            // from the knots keyword fills positions 8 to 12, which are read only when present.
            if (parameters.Count < 8)
            {
               return null;
            }

            // Create appropriate entity type
            BSplineSurfaceWithKnots entity;
            if (isRational)
            {
               RationalBSplineSurfaceWithKnots rational = new RationalBSplineSurfaceWithKnots(id);

               // Parse rational weights - they're directly AFTER the RATIONAL_B_SPLINE_SURFACE( opening
               var weightsPattern = @"RATIONAL_B_SPLINE_SURFACE\s*\((.+?)\)\s*\)";
               // The lazy pattern stops at the first ')' followed, after optional whitespace, by
               // another ')'. When it does not match, Weights is left unset.
               Match weightsMatch = Regex.Match(entityString, weightsPattern);
               if (weightsMatch.Success)
               {
                  string weightsContent = weightsMatch.Groups[1].Value;
                  // The weights content is directly a 2D list: ((1.0,1.0,...), (1.0,...), ...)
                  rational.Weights = Parse2DDoubleList(weightsContent);
               }
               entity = rational;
            }
            else
            {
               entity = new BSplineSurfaceWithKnots(id);
            }


            entity.Name = ParseString(parameters[0]);
            entity.UDegree = ParseInt(parameters[1]);
            entity.VDegree = ParseInt(parameters[2]);

            // Control points are read as nested lists of ids and handed to SetReferences.
            List<List<long>> controlPointLists = Parse2DEntityReferenceList(parameters[3]);
            entity.SetReferences(controlPointLists);


            entity.SurfaceForm = ParseString(parameters[4]);
            entity.UClosed = ParseBool(parameters[5]);
            entity.VClosed = ParseBool(parameters[6]);
            entity.SelfIntersect = ParseBool(parameters[7]);

            // Missing trailing knot values leave those properties at their initial values.
            if (parameters.Count > 8)
               entity.UMultiplicities = ParseIntegerList(parameters[8]);

            if (parameters.Count > 9)
               entity.VMultiplicities = ParseIntegerList(parameters[9]);

            if (parameters.Count > 10)
               entity.UKnots = ParseDoubleList(parameters[10]);

            if (parameters.Count > 11)
               entity.VKnots = ParseDoubleList(parameters[11]);

            if (parameters.Count > 12)
               entity.KnotSpec = ParseString(parameters[12]);

            return entity;
         }
         catch
         {
            return null;
         }
      }
   }
}
