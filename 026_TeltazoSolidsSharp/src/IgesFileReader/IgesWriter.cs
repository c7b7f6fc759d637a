/*
 * Turns curves, B-spline surfaces and B-rep bodies into the text of an IGES file in two passes.
 * The first pass turns each object into one parameter string, appends it to a shared list and
 * records a directory tuple of entity type, parameter sequence number and form. The second pass
 * writes the Start, Global, Directory, Parameter and Terminate sections in that order. Every
 * writer helper advances the ref counter nextParamSeq once per string it adds, so the value read
 * before a call is the 1-based parameter line of that entity. FormatRecord lays every line out as
 * 72 content columns, a section letter and a 7-column sequence number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.IgesFileReader
{
    /// <summary>
    /// Converts SolidsSharp geometry into an IGES file.
    /// </summary>
    internal class IgesWriter
    {
        /// <summary>
        /// Writes the provided SolidsSharp curves to an IGES file as lines (Entity Type 110) and circular arcs (Entity Type 100).
        /// </summary>
        /// <param name="curves">Enumerable of SolidsSharp curves.</param>
        /// <param name="outputPath">Destination file path.</param>
        /// <param name="units">Units for the global section (defaults to Millimetres).</param>
        internal void WriteCurvesToIges(IEnumerable<IwCurve> curves, string outputPath, IwUnits units = IwUnits.Millimeters)
        {
            // The null check runs before the StreamWriter is created, so a null argument leaves no
            // new or truncated file behind.
            if (curves == null) throw new ArgumentNullException(nameof(curves));

            // StreamWriter creates or overwrites outputPath, and disposing it at the end of the
            // block flushes every section.
            using (var writer = new StreamWriter(outputPath))
            {
                var curveList = curves.ToList();

                // Track entities: (entityType, paramStartLine, formStructure)
                var dirEntries = new List<(int entityType, int paramStartLine, int form)>();
                // This holds one logical parameter string per entity, and the string at index i is
                // written as P line i + 1.
                var paramRecords = new List<string>();
                // This starts at 1 because IGES sequence numbers are 1-based, and it stays equal
                // to paramRecords.Count + 1.
                int nextParamSeq = 1;

                // All entities are turned into strings before anything is written, because the
                // Directory section needs every parameter pointer and the Terminate section needs
                // the final counts.
                foreach (var curve in curveList)
                {
                    // Dispatch runs in this order: IwLine becomes type 110, IwBSCircle becomes
                    // type 100, and any other curve tries arc detection first.
                    if (curve is IwLine line)
                    {
                        int paramStart = nextParamSeq;
                        // paramStart was read before this call, so the directory entry points at
                        // the string this call appends.
                        WriteLineEntity(line, paramRecords, ref nextParamSeq);
                        dirEntries.Add((110, paramStart, 0));
                    }
                    else if (curve is IwBSCircle circle)
                    {
                        // Exact circular arc for bounded circles
                        int paramStart = nextParamSeq;
                        WriteCircularArcEntity(circle, paramRecords, ref nextParamSeq);
                        dirEntries.Add((100, paramStart, 0));
                    }
                    else
                    {
                        // Try to detect arcs and write them as circular arcs when possible,
                        // otherwise fall back to a simple line approximation.
                        var axis = IwAxis2Placement.Identity;
                        // If IsArc succeeds, it fills in the axis, radius and start and end angles
                        // that the arc writer needs.
                        if (curve.IsArc(
                                8,                 // degree
                                1e-6,              // tolerance
                                ref axis,
                                out double radius,
                                out double startAngle,
                                out double endAngle))
                        {
                            int paramStart = nextParamSeq;
                            WriteArcFromGenericCurve(curve, radius, startAngle, endAngle, paramRecords, ref nextParamSeq);
                            dirEntries.Add((100, paramStart, 0));
                        }
                        else
                        {
                            int paramStart = nextParamSeq;
                            // Only the two end points of the natural interval are kept, so a curve
                            // that is not an arc becomes its chord. For example, a curve running
                            // from (0,0,0) to (2,4,0) is written as the straight line between
                            // those points.
                            WriteLineApproximation(curve, paramRecords, ref nextParamSeq);
                            dirEntries.Add((110, paramStart, 0));
                        }
                    }
                }

                // ----- Write IGES sections -----
                WriteStartSection(writer);
                // The sections follow each other in file order: S, G, D, P, T.
                WriteGlobalSection(writer, units);
                WriteDirectorySection(writer, dirEntries);
                WriteParameterSection(writer, paramRecords);
                // Each directory entry takes two D lines, so the Terminate record counts 2 ×
                // entities D lines and one P line per string.
                WriteTerminateSection(writer, dirEntries.Count, paramRecords.Count);
            }
        }

        /// <summary>
        /// Writes curves, surfaces, and breps to an IGES file.
        /// Uses lines (110), circular arcs (100), NURBS surfaces (128), and B-rep shells (186).
        /// </summary>
        /// <param name="curves">Enumerable of curves to export (ownership not taken).</param>
        /// <param name="surfaces">Enumerable of surfaces to export (ownership not taken).</param>
        /// <param name="breps">Enumerable of solid bodies to export.</param>
        /// <param name="outputPath">Destination IGES file path.</param>
        /// <param name="units">Units for the global section (defaults to Millimetres).</param>
        internal void WriteGeometryToIges(
            IEnumerable<IwCurve> curves,
            IEnumerable<IwSurface> surfaces,
            IEnumerable<IwBrep> breps,
            string outputPath,
            IwUnits units = IwUnits.Millimeters)
        {
            // allCurves holds the caller's curves plus the generated ones. ownedCurves holds only
            // the curves made here, which are disposed at the end. The HashSet lets a surface
            // passed in surfaces and also found on brep faces be added once.
            var allCurves = new List<IwCurve>();
            var ownedCurves = new List<IwCurve>();
            var uniqueSurfaces = new HashSet<IwBSplineSurface>();
            var uniqueBreps = new List<IwBrep>();

            // Seed allCurves and uniqueSurfaces from explicit lists
            if (curves != null)
            {
                // Caller curves are not added to ownedCurves, so their lifetime stays with the
                // caller. Null entries are skipped later, at write time.
                allCurves.AddRange(curves);
            }

            if (surfaces != null)
            {
                foreach (var surface in surfaces)
                {
                    // Null or disposed surfaces add neither isocurves nor a type 128 entity.
                    if (surface == null || surface.IsDisposed)
                    {
                        continue;
                    }

                    // Collect boundary isocurves belonging to this surface
                    CollectCurvesFromSurface(surface, allCurves, ownedCurves);

                    // Export directly when the surface is a NURBS surface
                    if (surface is IwBSplineSurface bSpline && !bSpline.IsDisposed)
                    {
                        // Only IwBSplineSurface instances get a type 128 entity. Any other surface
                        // contributes only the isocurves collected above.
                        uniqueSurfaces.Add(bSpline);
                    }
                }
            }

            // Extract edges and body surfaces from B-reps
            if (breps != null)
            {
                foreach (var brep in breps)
                {
                    if (brep == null || brep.IsDisposed)
                    {
                        continue;
                    }

                    // Every live brep is queued for shell output, and its edges become trimmed
                    // curves that this method owns.
                    uniqueBreps.Add(brep);
                    CollectCurvesFromBrep(brep, allCurves, ownedCurves);

                    // Surfaces referenced directly by the brep faces
                    var brepFaceSurfs = new IwTArray<IwSurface>();
                    // The temporary face-surface array is disposed in finally even when
                    // GetSurfaces throws.
                    try
                    {
                        brep.GetSurfaces(brepFaceSurfs);
                        for (int sIdx = 0; sIdx < brepFaceSurfs.Size; sIdx++)
                        {
                            // Face surfaces that are not B-splines are not added here, so any
                            // region using them cannot be written as a shell later.
                            if (brepFaceSurfs[sIdx] is IwBSplineSurface bSpline2 && !bSpline2.IsDisposed)
                            {
                                uniqueSurfaces.Add(bSpline2);
                            }
                        }
                    }
                    finally
                    {
                        brepFaceSurfs.Dispose();
                    }
                }
            }

            // All collection finishes before the output file is opened, so an exception while
            // gathering geometry leaves no output file.
            using (var writer = new StreamWriter(outputPath))
            {
                var dirEntries = new List<(int entityType, int paramStartLine, int form)>();
                var paramRecords = new List<string>();

                int nextParamSeq = 1;

                // Owned curves are disposed in the finally block even when writing a section
                // throws.
                try
                {
                    // Map SolidsSharp B-spline surfaces onto IGES entity type 128
                    var surfaceParamStartMap = new Dictionary<IwBSplineSurface, int>();
                    // Surfaces are written first so that each one has a directory entry before a
                    // shell refers to it.
                    foreach (var surface in uniqueSurfaces)
                    {
                        if (surface == null || surface.IsDisposed)
                        {
                            continue;
                        }

                        int paramStart = nextParamSeq;
                        WriteBSplineSurfaceEntity(surface, paramRecords, ref nextParamSeq);
                        dirEntries.Add((128, paramStart, 0));
                        // The value stored is the 1-based position of this surface's tuple in
                        // dirEntries. For example, the third surface written gets 3.
                        surfaceParamStartMap[surface] = dirEntries.Count;
                    }

                    // Map SolidsSharp curves onto IGES entity types 110 (Line) and 100 (Arc)
                    foreach (var curve in allCurves)
                    {
                        // This skips null or disposed curves, both the caller's and the generated
                        // ones.
                        if (curve == null || curve.IsDisposed)
                        {
                            continue;
                        }

                        if (curve is IwLine line)
                        {
                            int paramStart = nextParamSeq;
                            WriteLineEntity(line, paramRecords, ref nextParamSeq);
                            dirEntries.Add((110, paramStart, 0));
                        }
                        else if (curve is IwBSCircle circle)
                        {
                            int paramStart = nextParamSeq;
                            WriteCircularArcEntity(circle, paramRecords, ref nextParamSeq);
                            dirEntries.Add((100, paramStart, 0));
                        }
                        else
                        {
                            // Attempt to detect exact arcs first, then fall back to line
                            var axis = IwAxis2Placement.Identity;
                            // This uses the same arc-or-line choice as WriteCurvesToIges, with the
                            // same degree and tolerance arguments.
                            if (curve.IsArc(
                                    8,
                                    1e-6,
                                    ref axis,
                                    out double radius,
                                    out double startAngle,
                                    out double endAngle))
                            {
                                int paramStart = nextParamSeq;
                                WriteArcFromGenericCurve(curve, radius, startAngle, endAngle, paramRecords, ref nextParamSeq);
                                dirEntries.Add((100, paramStart, 0));
                            }
                            else
                            {
                                int paramStart = nextParamSeq;
                                WriteLineApproximation(curve, paramRecords, ref nextParamSeq);
                                dirEntries.Add((110, paramStart, 0));
                            }
                        }
                    }

                    // Map bodies onto IGES B-rep structures using entity type 186
                    foreach (var brep in uniqueBreps)
                    {
                        // Breps come last because their shell strings refer to surface positions
                        // that must already be in surfaceParamStartMap.
                        if (brep == null || brep.IsDisposed)
                        {
                            continue;
                        }

                        // Both the regions array and each faces array are disposed in finally
                        // blocks, even when a region is skipped or an exception occurs.
                        var regions = brep.GetRegions();
                        try
                        {
                            for (int r = 0; r < regions.Size; r++)
                            {
                                var region = regions[r];
                                // Void regions are skipped, and each other region yields at most
                                // one type 186 entity.
                                if (region == null || region.IsVoidRegion)
                                {
                                    continue;
                                }

                                var faces = region.GetFaces();
                                try
                                {
                                    var faceSurfaceRefs = new List<int>();
                                    bool canEmitShell = true;

                                    // A shell is written only if every face passes three checks:
                                    // it is live, its surface is a B-spline, and that surface has
                                    // a directory position. One failing face drops the whole
                                    // region.
                                    for (int f = 0; f < faces.Size; f++)
                                    {
                                        var face = faces[f];
                                        if (face == null || face.IsDisposed)
                                        {
                                            canEmitShell = false;
                                            break;
                                        }

                                        if (!(face.Surface is IwBSplineSurface bSurface))
                                        {
                                            canEmitShell = false;
                                            break;
                                        }

                                        // This lookup fails when the face's surface did not get an
                                        // entry in the surface loop above, for example because it
                                        // was disposed by then.
                                        if (!surfaceParamStartMap.TryGetValue(bSurface, out int surfaceParamLine))
                                        {
                                            canEmitShell = false;
                                            break;
                                        }

                                        faceSurfaceRefs.Add(surfaceParamLine);
                                    }

                                    // A region with no faces is also skipped, because its shell
                                    // would have no references.
                                    if (!canEmitShell || faceSurfaceRefs.Count == 0)
                                    {
                                        continue;
                                    }

                                    // Parameter Data: N,REF(1),...,REF(N);
                                    // Each face is referenced via the directory entry index
                                    // recorded for that face's surface.
                                    var entityPartsShell = new List<string>();
                                    // For example, three faces whose surfaces sit at positions 1,
                                    // 2 and 4 produce the string "3,1,2,4;".
                                    entityPartsShell.Add(faceSurfaceRefs.Count.ToString(CultureInfo.InvariantCulture));
                                    foreach (int deIdx in faceSurfaceRefs)
                                    {
                                        entityPartsShell.Add(deIdx.ToString(CultureInfo.InvariantCulture));
                                    }
                                    string shellLine = string.Join(",", entityPartsShell) + ";";

                                    int paramStart = nextParamSeq;
                                    // The shell takes one parameter string, exactly like the curve
                                    // and surface entities.
                                    AddParameterString(shellLine, paramRecords, ref nextParamSeq);
                                    dirEntries.Add((186, paramStart, 0));
                                }
                                finally
                                {
                                    faces.Dispose();
                                }
                            }
                        }
                        finally
                        {
                            regions.Dispose();
                        }
                    }

                    // Write IGES sections
                    WriteStartSection(writer);
                    // This writes the same section sequence as WriteCurvesToIges, after all three
                    // entity groups have been added.
                    WriteGlobalSection(writer, units);
                    WriteDirectorySection(writer, dirEntries);
                    WriteParameterSection(writer, paramRecords);
                    WriteTerminateSection(writer, dirEntries.Count, paramRecords.Count);
                }
                finally
                {
                    // Dispose temporary geometry created for export only
                    foreach (var curve in ownedCurves)
                    {
                        // Only curves created during collection are disposed, and the IsDisposed
                        // check avoids disposing one twice.
                        if (!curve.IsDisposed)
                        {
                            curve.Dispose();
                        }
                    }
                }
            }
        }

        private void WriteStartSection(StreamWriter writer)
        {
            const string comment = "SolidsSharp IGES export";
            // The Start section is a single S record with sequence number 1.
            writer.WriteLine(FormatRecord(comment, 'S', 1));
        }

        /// <summary>
        /// The units flag written is the integer value of the IwUnits member, so the IGES unit code
        /// is whatever number that enum member holds.
        /// </summary>
        private void WriteGlobalSection(StreamWriter writer, IwUnits units)
        {
            const char paramDelimiter = ',';
            const char recordDelimiter = ';';

            // The Hollerith strings "1H," and "1H;" declare a comma and a semicolon as delimiters,
            // matching the join and terminator used for every parameter string. The joined text is
            // about 40 characters long, so it fits one 72-column record.
            string globalContent = string.Join(paramDelimiter.ToString(), new string[]
            {
                "1H,", // Parameter delimiter
                "1H;", // Record delimiter
                "SolidsSharp", // Product/system ID
                "0", // Filename
                "0", // Native system ID
                "0", // Preprocessor version
                "1", // Int size
                "1", // Float size
                "1", // Exponent size
                "1", // Minimum scale number
                ((int)units).ToString(CultureInfo.InvariantCulture), // Units (from IwUnits)
                "1", // Max decimal digits
                "1"  // Max vertex spacing
            }) + recordDelimiter;

            // The whole Global section is written as one G line with sequence number 1.
            writer.WriteLine(FormatRecord(globalContent, 'G', 1));
        }

        private void WriteDirectorySection(StreamWriter writer, List<(int entityType, int paramStartLine, int form)> dirEntries)
        {
            // Each entry writes two D lines, so entry i (0-based) gets sequence numbers 2i + 1 and
            // 2i + 2.
            int dirSequence = 1;

            for (int i = 0; i < dirEntries.Count; i++)
            {
                var (entityType, paramStart, form) = dirEntries[i];

                // Line 1
                string line1Content = string.Empty;
                // Fields are 8 columns wide and right-aligned: the entity type fills columns 1–8
                // and the parameter pointer fills columns 9–16.
                line1Content += entityType.ToString(CultureInfo.InvariantCulture).PadLeft(8);   // Entity Type
                line1Content += paramStart.ToString(CultureInfo.InvariantCulture).PadLeft(8);   // Parameter Data Pointer
                line1Content = line1Content.PadRight(72);
                writer.WriteLine(FormatRecord(line1Content, 'D', dirSequence++));

                // Line 2
                string line2Content = new string(' ', 32);
                // The 32 blank columns put the form number in columns 33–40 of the second line.
                line2Content += form.ToString(CultureInfo.InvariantCulture).PadLeft(8);         // Form Number
                line2Content = line2Content.PadRight(72);
                writer.WriteLine(FormatRecord(line2Content, 'D', dirSequence++));
            }
        }

        private void WriteParameterSection(StreamWriter writer, List<string> paramRecords)
        {
            // Parameter Section: 64 columns of data + 8 columns line count
            for (int i = 0; i < paramRecords.Count; i++)
            {
                // A record's P sequence is its list index plus one, which is the same number
                // captured as paramStart when the record was added.
                int lineSeq = i + 1;
                string paramData = paramRecords[i];
                if (paramData.Length > 64)
                {
                    paramData = paramData.Substring(0, 64);
                }

                paramData = paramData.PadRight(64);
                // The 64 data columns plus 8 count columns make exactly 72 characters, so
                // FormatRecord neither pads nor cuts this text.
                paramData += lineSeq.ToString(CultureInfo.InvariantCulture).PadLeft(8);

                writer.WriteLine(FormatRecord(paramData, 'P', lineSeq));
            }
        }

        private void WriteTerminateSection(StreamWriter writer, int entityCount, int paramRecordCount)
        {
            var culture = CultureInfo.InvariantCulture;
            // This writes four 7-wide right-aligned counts for S, G, D and P. For example, 3
            // entities with 3 strings give "      1      1      6      3".
            string content = string.Format(culture, "{0,7}{1,7}{2,7}{3,7}", 1, 1, 2 * entityCount, paramRecordCount);
            content = content.PadRight(72);
            writer.WriteLine(FormatRecord(content, 'T', 1));
        }

        /// <summary>
        /// This pads or cuts content to 72 columns, puts the section letter in column 73 and
        /// right-aligns the sequence in columns 74–80. For example, ("abc", 'S', 1) becomes "abc",
        /// 69 spaces, "S", six spaces and "1".
        /// </summary>
        private string FormatRecord(string content, char section, int sequence)
        {
            if (content.Length > 72)
            {
                content = content.Substring(0, 72);
            }

            // Pad content to 72 characters
            content = content.PadRight(72);

            string seqStr = sequence.ToString(CultureInfo.InvariantCulture).PadLeft(7);

            return content + section + seqStr;
        }

        private void WriteBSplineSurfaceEntity(
            IwBSplineSurface surface,
            List<string> paramRecords,
            ref int nextParamSeq)
        {
            // On either early return no string is added and nextParamSeq is left unchanged.
            if (surface == null || surface.IsDisposed)
            {
                return;
            }

            var nurb = surface.NurbPointer;
            if (nurb == null)
            {
                return;
            }

            // Degrees and control-point counts are written as they are stored on the NURBS data.
            int k1 = nurb.DegreeU;
            int k2 = nurb.DegreeV;
            int m1 = nurb.NumUCtrlPts;
            int m2 = nurb.NumVCtrlPts;

            // A missing knot vector is written as a count of 0 with no knot values.
            var knotsU = nurb.KnotVectorU ?? System.Array.Empty<double>();
            var knotsV = nurb.KnotVectorV ?? System.Array.Empty<double>();

            var rawWeights = nurb.Weights;          // [m1, m2] if rational
            // Whether the surface is rational depends only on whether a weights array exists. That
            // array is read as [m1, m2], matching the control-point grid.
            bool isRational = (rawWeights != null);

            var cp = nurb.ControlPoints;            // [m1, m2] IwVector3d

            // Defaults for closure/periodic flags and natural UV domain
            bool isClosedU = false;
            bool isClosedV = false;
            double uMin = 0.0;
            double uMax = 0.0;
            double vMin = 0.0;
            double vMax = 0.0;

            // If reading the domain or closure throws, the surface is written as not closed with
            // the domain 0, 0, 0, 0.
            try
            {
                var domain = surface.NaturalUVDomain;
                uMin = domain.Min.x;
                uMax = domain.Max.x;
                vMin = domain.Min.y;
                vMax = domain.Max.y;

                isClosedU = surface.IsClosed(domain, IwSrfParamType.UDirection);
                isClosedV = surface.IsClosed(domain, IwSrfParamType.VDirection);
            }
            catch
            {
                // Best-effort; fall back to non-closed when not available
            }

            // Map SurfaceForm to IGES integer code for closed/special surfaces
            int surfaceForm = MapBSplineSurfaceForm(surface);

            // The string order is: degrees, counts, rational flag, knot counts, U knots, V knots,
            // weights, points, closed flags, form and domain. For example, a non-rational bilinear
            // patch with knots 0,0,1,1 starts "1,1,2,2,0,4,4,0,0,1,1,0,0,1,1," and is followed by
            // 12 coordinates.
            var parts = new List<string>();

            // K1, K2, M1, M2, rational flag, knot counts, KNOTS, WEIGHTS, CP, closures, surface form, domain.
            parts.Add(k1.ToString(CultureInfo.InvariantCulture));
            parts.Add(k2.ToString(CultureInfo.InvariantCulture));
            parts.Add(m1.ToString(CultureInfo.InvariantCulture));
            parts.Add(m2.ToString(CultureInfo.InvariantCulture));
            parts.Add(isRational ? "1" : "0");                               // Rational flag (Wij)

            parts.Add(knotsU.Length.ToString(CultureInfo.InvariantCulture));
            parts.Add(knotsV.Length.ToString(CultureInfo.InvariantCulture));

            // Knots
            var paramList = new List<string>(parts);

            foreach (var u in knotsU)
            {
                paramList.Add(FormatDouble(u));
            }

            foreach (var v in knotsV)
            {
                paramList.Add(FormatDouble(v));
            }

            // Weights (if rational)
            if (isRational)
            {
                // Weights use the same loop order as control points, with the U index outer and
                // the V index inner, so the n-th weight pairs with the n-th point.
                for (int i = 0; i < m1; i++)
                {
                    for (int j = 0; j < m2; j++)
                    {
                        paramList.Add(FormatDouble(rawWeights[i, j]));
                    }
                }
            }

            // Control points
            for (int i = 0; i < m1; i++)
            {
                for (int j = 0; j < m2; j++)
                {
                    var p = cp[i, j];
                    paramList.Add(FormatDouble(p.x));
                    paramList.Add(FormatDouble(p.y));
                    paramList.Add(FormatDouble(p.z));
                }
            }

            // Closed U flag, closed V flag, and surface form integer (IGES closed/special forms)
            paramList.Add(isClosedU ? "1" : "0");
            paramList.Add(isClosedV ? "1" : "0");
            paramList.Add(surfaceForm.ToString(CultureInfo.InvariantCulture));

            // Surface domain [Ustart, Uend, Vstart, Vend] (NaturalUVDomain)
            paramList.Add(FormatDouble(uMin));
            paramList.Add(FormatDouble(uMax));
            paramList.Add(FormatDouble(vMin));
            paramList.Add(FormatDouble(vMax));

            // The whole surface is stored as one logical string, however many values it holds.
            string paramLine = string.Join(",", paramList) + ";";
            AddParameterString(paramLine, paramRecords, ref nextParamSeq);
        }

        private void CollectCurvesFromBrep(IwBrep brep, List<IwCurve> allCurves, List<IwCurve> ownedCurves)
        {
            // Export all brep edges (these are stored as IE 110/100 lines/arcs).
            var edges = brep.GetEdges();
            // Each live edge gives one trimmed curve, which is added to both lists so it is
            // exported and disposed later. A null result from CreateTrimmedCurve is skipped, and
            // the edges array is disposed in finally.
            try
            {
                for (int i = 0; i < edges.Size; i++)
                {
                    var edge = edges[i];
                    if (edge == null || edge.IsDisposed)
                    {
                        continue;
                    }

                    var curve = edge.CreateTrimmedCurve();
                    if (curve != null)
                    {
                        allCurves.Add(curve);
                        ownedCurves.Add(curve);
                    }
                }
            }
            finally
            {
                edges.Dispose();
            }
        }

        private void CollectCurvesFromSurface(IwSurface surface, List<IwCurve> allCurves, List<IwCurve> ownedCurves)
        {
            // Best-effort generation of isocurves/boundary curves for surfaces.
            var bbox = default(IwExtent3d);
            // The offset scales with the bounding-box diagonal. For example, a diagonal of 10
            // gives 1e-5, and a zero or negative size falls back to 1e-6.
            surface.CalculateBoundingBox(ref bbox);
            double size = bbox.DiagonalVector.Length();
            double offsetDist = (size <= 0.0) ? 1e-6 : size * 1e-6;

            for (int side = 0; side < 4; side++)
            {
                // Sides 0 to 3 are each tried once, so a surface adds at most four curves. Null
                // isocurves are skipped.
                var boundary = new IwSurfaceIsoBoundary(surface, offsetDist, side);
                var curve = boundary.CreateIsoCurve();
                if (curve != null)
                {
                    allCurves.Add(curve);
                    ownedCurves.Add(curve);
                }
            }
        }

        private void WriteLineEntity(IwLine line, List<string> paramRecords, ref int nextParamSeq)
        {
            // Both end points come from the natural interval, so the record holds
            // x1,y1,z1,x2,y2,z2 of its start and end.
            line.EvaluatePoint(line.NaturalInterval.Min, out IwVector3d p1);
            line.EvaluatePoint(line.NaturalInterval.Max, out IwVector3d p2);

            string paramLine = string.Join(",", new string[]
            {
                FormatDouble(p1.x),
                FormatDouble(p1.y),
                FormatDouble(p1.z),
                FormatDouble(p2.x),
                FormatDouble(p2.y),
                FormatDouble(p2.z)
            }) + ";";

            AddParameterString(paramLine, paramRecords, ref nextParamSeq);
        }

        private void WriteCircularArcEntity(IwBSCircle circle, List<string> paramRecords, ref int nextParamSeq)
        {
            var axis = IwAxis2Placement.Identity;
            // GetCanonical supplies the centre through the axis origin. The radius it returns is
            // not written, because start, end and centre already fix the arc.
            circle.GetCanonical(ref axis, out double radius);

            var center = axis.Origin;
            var trim = circle.NaturalInterval;

            circle.EvaluatePoint(trim.Min, out IwVector3d p1);
            circle.EvaluatePoint(trim.Max, out IwVector3d p2);

            // For simplicity, use the circle center as a point on the arc axis (PT(3)).
            // This matches the existing Type 100 parsing, which treats PT(3) as arc center.
            double zt = center.z;

            // Fields are written as ZT, start x,y, end x,y, centre x,y. Only the centre's z is
            // kept, so the z of the end points is not stored.
            string paramLine = string.Join(",", new string[]
            {
                FormatDouble(zt),
                FormatDouble(p1.x),
                FormatDouble(p1.y),
                FormatDouble(p2.x),
                FormatDouble(p2.y),
                FormatDouble(center.x),
                FormatDouble(center.y)
            }) + ";";

            AddParameterString(paramLine, paramRecords, ref nextParamSeq);
        }

        private void WriteArcFromGenericCurve(
            IwCurve curve,
            double radius,
            double startDeg,
            double endDeg,
            List<string> paramRecords,
            ref int nextParamSeq)
        {
            // We evaluate endpoints and approximate the center; z is taken from the mid-point.
            curve.EvaluatePoint(startDeg, out IwVector3d p1);
            // The start and end angles received from IsArc are passed straight to EvaluatePoint as
            // curve parameters.
            curve.EvaluatePoint(endDeg, out IwVector3d p2);

            var midPoint = 0.5 * (p1 + p2);
            double zt = midPoint.z;

            // Approximate the center by stepping back from the mid-point along the radial direction.
            double degToRad = Math.PI / 180.0;
            // The centre is estimated as the chord midpoint minus radius × (cos, sin) of the mean
            // angle, with z taken from the midpoint.
            double midAngle = 0.5 * (startDeg + endDeg) * degToRad;

            var center = new IwVector3d(
                midPoint.x - radius * Math.Cos(midAngle),
                midPoint.y - radius * Math.Sin(midAngle),
                zt);

            string paramLine = string.Join(",", new string[]
            {
                FormatDouble(zt),
                FormatDouble(p1.x),
                FormatDouble(p1.y),
                FormatDouble(p2.x),
                FormatDouble(p2.y),
                FormatDouble(center.x),
                FormatDouble(center.y)
            }) + ";";

            AddParameterString(paramLine, paramRecords, ref nextParamSeq);
        }

        private void WriteLineApproximation(IwCurve curve, List<string> paramRecords, ref int nextParamSeq)
        {
            // Only the two end points are used, so interior shape is lost and a closed curve
            // becomes a zero-length line.
            var interval = curve.NaturalInterval;
            curve.EvaluatePoint(interval.Min, out IwVector3d p1);
            curve.EvaluatePoint(interval.Max, out IwVector3d p2);

            string paramLine = string.Join(",", new string[]
            {
                FormatDouble(p1.x),
                FormatDouble(p1.y),
                FormatDouble(p1.z),
                FormatDouble(p2.x),
                FormatDouble(p2.y),
                FormatDouble(p2.z)
            }) + ";";

            AddParameterString(paramLine, paramRecords, ref nextParamSeq);
        }

        private void AddParameterString(string param, List<string> paramRecords, ref int nextParamSeq)
        {
            // Store only the parameter content. The Parameter Section writer will
            // pad each logical record to 64 columns and append the sequence number.
            paramRecords.Add(param);
            // Every writer goes through here, which keeps nextParamSeq equal to paramRecords.Count
            // + 1.
            nextParamSeq++;
        }

        /// <summary>
        /// This uses fixed-point text with up to 15 decimals and no trailing zeros, in the
        /// invariant culture so the decimal mark is always "." whatever the machine locale. For
        /// example, 1.5 gives "1.5", 2.0 gives "2" and 1/3 gives "0.333333333333333".
        /// </summary>
        private string FormatDouble(double value)
        {
            // Use a compact deterministic representation
            return value.ToString("0.###############", CultureInfo.InvariantCulture);
        }

        private int MapBSplineSurfaceForm(IwBSplineSurface surface)
        {
            if (surface == null || surface.IsDisposed)
            {
                return 0;
            }

            IwBSplineSurfaceForm form = IwBSplineSurfaceForm.Unspecified;
            try
            {
                // An exception from the form query is treated like an unspecified form.
                form = surface.GetBSplineSurfaceForm();
            }
            catch
            {
                form = IwBSplineSurfaceForm.Unspecified;
            }

            // Fallback to type-based detection when the API does not provide an explicit hint.
            if (form == IwBSplineSurfaceForm.Unspecified || form == IwBSplineSurfaceForm.Polynomial)
            {
                // A Polynomial or Unspecified form falls back on the surface's runtime type. For
                // example, an IwBSCylinder that reports Polynomial is mapped to CylindricalSurf
                // and then to 2.
                if (surface is IwBSPlane)
                {
                    form = IwBSplineSurfaceForm.PlaneSurf;
                }
                else if (surface is IwBSCylinder)
                {
                    form = IwBSplineSurfaceForm.CylindricalSurf;
                }
                else if (surface is IwBSCone)
                {
                    form = IwBSplineSurfaceForm.ConicalSurf;
                }
                else if (surface is IwBSSphere)
                {
                    form = IwBSplineSurfaceForm.SphericalSurf;
                }
                else if (surface is IwBSSurfOfRevolution)
                {
                    form = IwBSplineSurfaceForm.SurfOfRevolution;
                }
                else if (surface is IwBSSurfOfExtrusion)
                {
                    form = IwBSplineSurfaceForm.SurfOfLinearExtrusion;
                }
            }

            // Conical and generalized cone share code 4, ruled and extrusion share code 9, and any
            // form not listed maps to 0.
            switch (form)
            {
                case IwBSplineSurfaceForm.PlaneSurf:
                    return 1;

                case IwBSplineSurfaceForm.CylindricalSurf:
                    return 2;

                case IwBSplineSurfaceForm.ConicalSurf:
                case IwBSplineSurfaceForm.GeneralizedCone:
                    return 4;

                case IwBSplineSurfaceForm.SphericalSurf:
                    return 6;

                case IwBSplineSurfaceForm.ToroidalSurf:
                    return 7;

                case IwBSplineSurfaceForm.SurfOfRevolution:
                    return 8;

                case IwBSplineSurfaceForm.RuledSurf:
                case IwBSplineSurfaceForm.SurfOfLinearExtrusion:
                    return 9;

                case IwBSplineSurfaceForm.QuadricSurf:
                    return 10;

                default:
                    return 0;
            }
        }
    }
}
