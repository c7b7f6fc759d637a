using System.Globalization;
using Teltazo.SolidsSharp.Core;
namespace Teltazo.SolidsSharp.IgesFileReader
{
    /// <summary>
    /// Pragmatic IGES FIXED-FORMAT parser focused on:
    ///  - Directory Section pairing
    ///  - ParameterPointer-based mapping
    ///  - Simple record reconstruction across PD lines
    ///  - Factory creation for common entity types (128 B-Spline Surface,
    ///    100/110 arcs/lines, 186 BREP, etc.)
    /// This is not a full-fidelity IGES implementation; it covers the keyword paths you use.
    /// </summary>
    internal class IgesFileParser
    {
        private class DirectoryEntry
        {
            internal int Sequence; // index in list (1-based)
            internal int TypeNumber;
            internal int ParameterPointer;
            internal int FormNumber;
        }

        /// <summary>
        /// Parse entire file and return IGES file model with entities 
        /// </summary>
        internal IgesFileData ParseIgesFile(string filePath)
        {
            if (!File.Exists(filePath)) throw new FileNotFoundException("IGES file not found", filePath);
            var lines = File.ReadAllLines(filePath);
            if (lines.Length == 0) throw new InvalidDataException("Empty IGES file.");

            // Split by column 73 flag
            var sectionG = new List<string>();
            var sectionD = new List<string>();
            var sectionP = new List<string>();

            foreach (var ln in lines)
            {
                // Column 73 holds the section flag, so a shorter line has no flag and is skipped.
                if (ln.Length < 73) continue; // ignore malformed lines
                char sectionFlag = ln[72];
                switch (sectionFlag)
                {
                    case 'G': sectionG.Add(ln); break;
                    case 'D': sectionD.Add(ln); break;
                    case 'P': sectionP.Add(ln); break;
                    default:
                        // Other sections are ignored
                        break;
                }
            }

            var fileData = new IgesFileData();
            ParseGlobalSection(sectionG, fileData);

            var dirEntries = ParseDirectoryEntries(sectionD);

            var paramMap = ParseParameterSection(sectionP);

            var entities = CreateEntitiesFromDirectory(dirEntries, paramMap, fileData);

            foreach (var ent in entities)
                fileData.AddEntity(ent);

            // References are resolved only after every entity has been added, so forward
            // references between entities can be found.
            fileData.ResolveReferences();

            return fileData;
        }

        private void ParseGlobalSection(List<string> globalLines, IgesFileData data)
        {
            if (globalLines.Count == 0) return;
            // Concatenate G section lines (may span multiple lines).
            var joined = string.Join(string.Empty, globalLines.Select(l => (l.Length >= 72 ? l.Substring(0, 72) : l)));
            data.GlobalSectionText = joined;

            // Defaults: comma parameter delimiter and ';' record terminator.
            data.ParameterDelimiter = ',';
            data.RecordTerminator = ';';

            var delimIdx = joined.IndexOf(',');
            var termIdx = joined.IndexOf(';');
            if (delimIdx > 0) data.ParameterDelimiter = joined[delimIdx];
            if (termIdx > 0) data.RecordTerminator = joined[termIdx];
        }

        private List<DirectoryEntry> ParseDirectoryEntries(List<string> directoryLines)
        {
            var list = new List<DirectoryEntry>();

            // Directory is fixed-width two-line records: each TWO lines => ONE DE.
            // Line1: type (1-8), ptr (9-16), struct (17-24), linefont(25-32), level(33-40), ... etc.
            // Form number is read from Line2 cols 33-40.
            for (int i = 0; i + 1 < directoryLines.Count; i += 2)
            {
                string l1 = directoryLines[i];
                string l2 = directoryLines[i + 1];

                // If either line of a pair is short, the whole pair is skipped. The sequence
                // number still advances, so later entries keep their positions.
                if (l1.Length < 72 || l2.Length < 72) continue; // need at least up to col 72

                int type = SafeParseInt(l1.Substring(0, 8));
                int ptr = SafeParseInt(l1.Substring(8, 8));
                // The form number comes from the second line of the pair, columns 33-40.
                int form = SafeParseInt(l2.Substring(32, 8));

                var de = new DirectoryEntry
                {
                    Sequence = (i / 2) + 1,
                    TypeNumber = type,
                    ParameterPointer = ptr,
                    FormNumber = form
                };

                list.Add(de);
            }
            // Normalize missing parameter pointers.
            int startLine = 1;
            // Entries with pointer zero sort last, so each one gets the first line after the
            // highest pointer already seen. For example, pointers 5, 0 and 0 become 5, 6 and 7.
            foreach (var de in list.OrderBy(e => e.ParameterPointer == 0 ? int.MaxValue : e.ParameterPointer))
            {
                if (de.ParameterPointer <= 0)
                    de.ParameterPointer = startLine;
                // startLine only moves forward, so a later zero pointer is never given a line that
                // an earlier entry already holds.
                startLine = Math.Max(startLine, de.ParameterPointer + 1);
            }
            // The normalizing pass walks a re-sorted view, so the list is put back into directory
            // order before it is returned.
            return list.OrderBy(e => e.Sequence).ToList();
        }

        private Dictionary<int, string> ParseParameterSection(List<string> parameterLines)
        {
            var map = new Dictionary<int, string>();
            // IGES PD is a pooled fixed-width section:
            // cols 1-64 : parameter payload
            // cols 65-72: integer field used as the map key
            // cols 73-80: paging/SN
            // Lines sharing the same key are concatenated.
            foreach (var ln in parameterLines)
            {
                if (ln.Length < 73) continue;
                string payload = ln.Substring(0, 64);
                string formStr = ln.Substring(64, 8);
                int formNo = SafeParseInt(formStr);
                // A key of zero, or a field that is blank or not numeric, drops the line entirely.
                if (formNo > 0)
                {
                    // Lines with the same key are appended in file order, so the payload keeps its
                    // original sequence.
                    if (!map.ContainsKey(formNo))
                        map[formNo] = payload;
                    else
                        map[formNo] += payload;
                }
            }
            return map;
        }

        private IEnumerable<IgesEntity> CreateEntitiesFromDirectory(List<DirectoryEntry> dirEntries,
                                                                    Dictionary<int, string> paramMap,
                                                                    IgesFileData fileData)
        {
            var entities = new List<IgesEntity>();

            // Preserve directory order (Sequence) when reconstructing.
            // Sort DE by pointer so we can find each record's end as the next pointer start - 1.
            var dirByPtr = dirEntries.OrderBy(e => e.ParameterPointer).ToList();
            int maxPd = paramMap.Count == 0 ? 0 : paramMap.Keys.Max();
            var startToMax = new Dictionary<int, int>();
            for (int i = 0; i < dirByPtr.Count; i++)
            {
                int start = dirByPtr[i].ParameterPointer;
                int end = maxPd; // default to end of PD
                if (i + 1 < dirByPtr.Count)
                {
                    int nextStart = dirByPtr[i + 1].ParameterPointer;
                    // When two entries share a start, the later entry overwrites the earlier one
                    // in startToMax. So every entry with that start reads the same range.
                    if (nextStart > start) end = nextStart - 1;
                }
                // The last entry by pointer runs to the highest key in the map, not to its own
                // start.
                startToMax[start] = end;
            }

            foreach (var de in dirEntries)
            {
                // Gather ONLY this record's keys in ascending numeric order using the start->end map.
                int parts = de.ParameterPointer;
                // A pointer missing from startToMax yields a one-key range, so only that key's
                // payload is used.
                int pEnd = startToMax.TryGetValue(parts, out var endp) ? endp : parts;

                var recordParts = new List<string>();
                for (int k = parts; k <= pEnd; k++)
                    if (paramMap.TryGetValue(k, out var v)) recordParts.Add(v);

                string rawParams = string.Join(string.Empty, recordParts);

                var entity = CreateEntity(de, rawParams, fileData);
                entities.Add(entity);
            }

            return entities;
        }

        // Factory: type number -> specific IGES object
        private IgesEntity CreateEntity(DirectoryEntry de, string rawParams, IgesFileData fileData)
        {
            // Strip trailing terminator (';') before parameter splitting.
            if (!string.IsNullOrEmpty(rawParams))
            {
                char recTerm = fileData.RecordTerminator;
                // Everything from the last terminator onward is removed, including any text that
                // follows it.
                int lastIdx = rawParams.LastIndexOf(recTerm);
                if (lastIdx >= 0)
                    rawParams = rawParams.Substring(0, lastIdx);
            }

            // Empty tokens are kept during splitting, so an empty field between two delimiters
            // keeps its index and reads as a default value.
            var tokens = SplitParameters(rawParams, fileData.ParameterDelimiter).ToList();
            switch (de.TypeNumber)
            {
                case 110: // LINE
                    {
                        return CreateLine(de, tokens, rawParams);
                    }
                case 100: // CIRCULAR ARC
                    {
                        return CreateCircularArc(de, tokens, rawParams);
                    }
                case 128: // B-SPLINE SURFACE
                    {
                        return CreateBSplineSurface128(de, tokens, rawParams);
                    }
                case 186: // MANIFOLD SOLID B-REP OBJECT (Type 186)
                    {
                        return CreateBrepRegion186(de, tokens, rawParams);
                    }
                default:
                    // Unsupported types still produce an entity carrying the raw parameters, so
                    // the list always has one entity per directory entry.
                    return new IgesGenericEntity(de.Sequence, de.TypeNumber, rawParams);
            }
        }

        private IgesEntity CreateLine(DirectoryEntry de, List<string> tokens, string rawParams)
        {
            var line = new IgesLine(de.Sequence)
            {
                RawParameters = rawParams,
                FormNumber = de.FormNumber
            };

            double x1 = GetDouble(tokens, 0);
            double y1 = GetDouble(tokens, 1);
            double z1 = GetDouble(tokens, 2);
            double x2 = GetDouble(tokens, 3);
            double y2 = GetDouble(tokens, 4);
            double z2 = GetDouble(tokens, 5);

            line.StartPoint = new IwVector3d(x1, y1, z1);
            line.EndPoint = new IwVector3d(x2, y2, z2);
            return line;
        }

        private IgesEntity CreateCircularArc(DirectoryEntry de, List<string> tokens, string rawParams)
        {
            var arc = new IgesCircularArc(de.Sequence)
            {
                RawParameters = rawParams,
                FormNumber = de.FormNumber
            };

            // Only the arc's z displacement gives a z value, and it is applied to the center and
            // to both end points.
            double z = GetDouble(tokens, 0);
            double x1 = GetDouble(tokens, 1), y1 = GetDouble(tokens, 2);
            double x2 = GetDouble(tokens, 3), y2 = GetDouble(tokens, 4);
            // Tokens 5 and 6 are taken as the center, after the start and end coordinates.
            double xc = GetDouble(tokens, 5), yc = GetDouble(tokens, 6); // center

            arc.ZDisplacement = z;
            arc.Center = new IwVector3d(xc, yc, z);
            arc.StartPoint = new IwVector3d(x1, y1, z);
            arc.EndPoint = new IwVector3d(x2, y2, z);
            return arc;
        }

        private IgesEntity CreateBSplineSurface128(DirectoryEntry de, List<string> tokens, string rawParams)
        {
            var surf = new IgesBSplineSurface128(de.Sequence)
            {
                RawParameters = rawParams,
                FormNumber = de.FormNumber
            };

            int i = 0;

            // Header fields
            int uDegree = (int)GetDouble(tokens, i++);  // DegreeU
            int vDegree = (int)GetDouble(tokens, i++);  // DegreeV
            int nU = (int)GetDouble(tokens, i++);  // NumUCtrlPts
            int nV = (int)GetDouble(tokens, i++);  // NumVCtrlPts
            int isRational = (int)GetDouble(tokens, i++); // 0/1
            int knotCountU = (int)GetDouble(tokens, i++); // number of U knots
            int knotCountV = (int)GetDouble(tokens, i++); // number of V knots

            surf.DegreeU = uDegree;
            surf.DegreeV = vDegree;
            surf.NumUCtrlPts = nU;
            surf.NumVCtrlPts = nV;
            surf.IsRational = isRational != 0;

            // A negative knot count is treated as zero, so the array allocations below never
            // receive a negative length.
            if (knotCountU < 0) knotCountU = 0;
            if (knotCountV < 0) knotCountV = 0;

            // Every knot, weight and control-point coordinate occupies one parameter token,
            // so the declared counts can never exceed the tokens left in the record.
            if ((long)knotCountU + knotCountV > RemainingTokens(tokens, i))
                throw new InvalidDataException($"B-spline surface (DE {de.Sequence}) declares more knots than its parameter record contains.");

            var uKnots = new double[knotCountU];
            for (int idx = 0; idx < uKnots.Length; idx++) uKnots[idx] = GetDouble(tokens, i++);
            var vKnots = new double[knotCountV];
            for (int idx = 0; idx < vKnots.Length; idx++) vKnots[idx] = GetDouble(tokens, i++);

            surf.UKnots = uKnots;
            surf.VKnots = vKnots;

            if (nU > 0 && nV > 0)
            {
                long valuesPerPoint = surf.IsRational ? 4 : 3;
                // Rational surfaces use four values per point: one weight plus x, y and z. For
                // example, 3 x 4 points need 48 tokens, or 36 when the surface is not rational.
                if ((long)nU * nV * valuesPerPoint > RemainingTokens(tokens, i))
                    throw new InvalidDataException($"B-spline surface (DE {de.Sequence}) declares more control points than its parameter record contains.");
            }

            // Weights (optional)
            double[,] weights = null;
            // All weights are read as one block ahead of all control points, row by row over U and
            // then V. The control-point loop depends on i already being past them.
            if ((surf.IsRational) && nU > 0 && nV > 0)
            {
                weights = new double[nU, nV];
                for (int iu = 0; iu < nU; iu++)
                    for (int iv = 0; iv < nV; iv++)
                        weights[iu, iv] = GetDouble(tokens, i++);
            }
            surf.Weights = weights;

            // Control Points
            if (nU > 0 && nV > 0)
            {
                var cps = new IwVector3d[nU, nV];
                for (int iu = 0; iu < nU; iu++)
                    for (int iv = 0; iv < nV; iv++)
                    {
                        double x = GetDouble(tokens, i++);
                        double y = GetDouble(tokens, i++);
                        double z = GetDouble(tokens, i++);
                        cps[iu, iv] = new IwVector3d(x, y, z);
                    }
                surf.ControlPoints = cps;
            }

            // Trailing flags + parameter ranges:
            // U-closure, V-closure, surface form code, then UMin, UMax, VMin, VMax.
            if (tokens != null && i < tokens.Count)
            {
                if (i < tokens.Count) surf.UClosed = GetDouble(tokens, i++) != 0.0;
                if (i < tokens.Count) surf.VClosed = GetDouble(tokens, i++) != 0.0;
                if (i < tokens.Count) surf.SurfaceFormCode = (int)GetDouble(tokens, i++);
                // The four range values are read only when all four are present. A partial tail
                // leaves UMin through VMax unset.
                if (i + 3 < tokens.Count)
                {
                    surf.UMin = GetDouble(tokens, i++);
                    surf.UMax = GetDouble(tokens, i++);
                    surf.VMin = GetDouble(tokens, i++);
                    surf.VMax = GetDouble(tokens, i++);
                }
            }

            return surf;
        }

        private IgesEntity CreateBrepRegion186(DirectoryEntry de, List<string> tokens, string rawParams)
        {
            var brep = new IgesBrepRegion186(de.Sequence)
            {
                RawParameters = rawParams,
                FormNumber = de.FormNumber
            };

            if (tokens == null || tokens.Count == 0) return brep;

            // Token[0] = number of surfaces K
            int count = (int)GetDouble(tokens, 0);
            // Collect surface indices inline: s1 s2 ... sK
            for (int idx = 0; idx < count; idx++)
            {
                int tokenIdx = 1 + idx;
                if (tokenIdx >= tokens.Count) break;
                int surfIdx = (int)GetDouble(tokens, tokenIdx);
                // Zero and negative indices are not added.
                if (surfIdx > 0) brep.SurfaceDirectoryIndices.Add(surfIdx);
            }

            return brep;
        }

        // Utilities -------------------------------------------------

        private IEnumerable<string> SplitParameters(string raw, char delimiter)
        {
            if (string.IsNullOrWhiteSpace(raw)) yield break;
            // Split on delimiter, trim each token and keep empty ones as default fields.
            var parts = raw.Split(delimiter);
            foreach (var p in parts)
            {
                var token = p.Trim();
                if (token.Length == 0) { yield return string.Empty; continue; }
                yield return token;
            }
        }

        private static long RemainingTokens(List<string> tokens, int index)
        {
            if (tokens == null) return 0;
            // The result is clamped at zero, so an index past the end reports no tokens left
            // rather than a negative number.
            return Math.Max(0L, (long)tokens.Count - index);
        }

        private int SafeParseInt(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            // Invariant culture is used so that parsing does not depend on the machine's locale.
            if (int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return n;
            return 0;
        }

        private double GetDouble(List<string> tokens, int index)
        {
            // An index out of range gives 0.0, so a short record reads as zeros rather than
            // throwing.
            if (tokens == null || index < 0 || index >= tokens.Count) return 0.0;
            // The D exponent marker is changed to E so that values such as 1.5D3 parse as 1500.
            var s = tokens[index].Replace('D', 'E').Replace('d', 'e');
            // A token that cannot be parsed also gives 0.0, so bad numbers cannot be told apart
            // from real zeros.
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
            return 0.0;
        }
    }
}
