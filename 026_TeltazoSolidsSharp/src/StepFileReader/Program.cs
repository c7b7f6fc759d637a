/*
 * Runs three debugging passes in order. It parses one STEP file into StepFileData and translates
 * it into geometry. It reads a part file into curve, surface, instance and brep collections, swaps
 * one face attribute for a string attribute, then builds a header and entities and writes them out
 * as STEP. Finally it parses another STEP file back into breps and draws each one. A separate scan
 * method walks a directory tree of STEP files and logs which entity types the parser left as
 * GenericStepEntity. A record pairs a brep with its product name, body name, units and source
 * identifiers, and builds a display name from them.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace Teltazo.SolidsSharp.StepFileReader
{
    class Program
    {
        static void Main(string[] args)
        {
            DebugGraphics.Instance.RegisterEventHandlers();

            //--- BEGIN SECTION 1: DEBUG SINGLE STEP-FILE...
            string stepFilePath = @"C:/Users/user/OneDrive/Desktop/VPGA_Oct_29/SolidsSharp_Kernel/TestFiles/StepTestFiles/TESTBLOCK_4TT.stp";
            // Both ParseStepFile calls below receive this flag, so changing it affects sections 1
            // and 3 together.
            bool showSummary = false;

            //---Parse the Step-File as StepFileData and show some stuff...
            StepFileParser parser = new StepFileParser();
            StepFileData stepData = parser.ParseStepFile(stepFilePath, showSummary);

            //---Convert the Step-File to SolidsSharp objects...
            FileTranslationResult result = new FileTranslationResult();
            // The translation fills the result object it is given instead of returning one, and
            // nothing later in this section reads that object.
            stepData.CreateSolidsSharpGeometry(result);
            //--- END SECTION 1.


            //--- BEGIN SECTION 2: GENERATE STEP_FILE FROM IWS_FILE...
            IwTArray<IwBrep> breps = new IwTArray<IwBrep>();
            // These collections are filled by ReadPartFromFile. All of them except rawRecords are
            // then handed to CreateEntities.
            IwTArray<IwCurve> curves = new IwTArray<IwCurve>();
            IwTArray<IwSurface> surfaces = new IwTArray<IwSurface>();
            IwTArray<int> rawRecords = new IwTArray<int>();
            IwTArray<IwAssemblyInstance> instances = new IwTArray<IwAssemblyInstance>();
            //--Read a DifferencePart IwS file that is embedded in an IWP file from an Teltazo IntegriCheck Product...
            const string inputFilePath = @"C:/Temp/DifferencePartAttr.IwProdASCII";
            // This is passed by ref, so the reader can replace this starting value with the units
            // stored in the file.
            IwUnits units = IwUnits.Inches;
            IwBrepData.ReadPartFromFile(inputFilePath, curves, surfaces, rawRecords, instances, breps, ref units, IwFileType.ASCIIFileType);
            //--Remove old faceIndex attribute and replace with a generic string attribute...
            foreach (IwBrep brep in breps)             
            {
                foreach (IwFace face in brep.GetFaces())
                {
                    // The pattern match fails both when no attribute with this id exists and when
                    // it has another type, and in either case the face is left unchanged.
                    if (face.FindAttribute(123456) is IwGenericAttribute genericAttribute)
                    {
                        // The text is copied out before the old attribute is removed, so each
                        // converted face ends up with a single string attribute holding the same
                        // text.
                        string stringData = genericAttribute.GetString();
                        face.RemoveAttribute(genericAttribute);
                        IwStringAttribute StringData = new IwStringAttribute(114, stringData, IwAttributeBehaviorType.Copy);
                        face.AddAttribute(StringData);
                    }
                }
            }
            //--Create a StepFileData object from the imported Brep data...
            StepFileParser parser2 = new StepFileParser();
            string stepwriteFilePath = @"C:/Temp/StepWriterTest.STEP";
            StepFileData stepData2 = new StepFileData();
            StepHeader stepHeader = new StepHeader();
            // Only the file name goes into the header, not the folder path.
            string outputName = System.IO.Path.GetFileName(stepwriteFilePath);
            stepHeader.Name = outputName;
            stepHeader.IsoStandard = "STEP AP242";
            stepHeader.Description = "AP242 mechanical design 3D part/assembly";
            stepHeader.ImplementationLevel = "2;1";
            stepHeader.Author = "John Sample";
            stepHeader.Organization = "lordeDex a division of TeltaZo, Inc.";
            stepHeader.PreprocessorVersion = "TeltaZo Solids# STEP Exporter v1.0";
            stepHeader.OriginatingSystem = "Cyborg3D Reverse Engineering";
            stepHeader.Authorization = "Released for manufacturing";
            // SchemaIdentifiers is a list, so any further schemas would be appended after this
            // one.
            stepHeader.SchemaIdentifiers.Add("AP203_CONFIGURATION_CONTROLLED_3D_DESIGN_OF_MECHANICAL_PARTS_AND_ASSEMBLIES_MIM_LF { 1 0 10303 403 2 1 2}");
            // The header is attached before the entities are created and the file is written, so
            // the writer sees the completed header.
            stepData2.Header = stepHeader;
            stepData2.CreateEntities(curves, surfaces, instances, breps, IwUnits.Inches);
            //---Write the Step-File...
            parser2.WriteStepFile(stepData2, "C:/Temp/DiffNurbTest.STEP");
            Console.WriteLine("\nSTEP file written to: " + stepwriteFilePath);
            //--- END SECTION 2.


            //--- BEGIN SECTION 3: GENERATE BREP FROM STEP_FILE ABOVE...

            //---Parse the Step-File as StepFileData and show some stuff...
            string stepfwriteFilePath = @"C:/Temp/BoxWriteTest.STEP";
            StepFileParser parser3 = new StepFileParser();
            StepFileData stepData3 = parser.ParseStepFile(stepfwriteFilePath, showSummary);
            //---Convert the Step-File to SolidsSharp objects...
            FileTranslationResult result3 = new FileTranslationResult();
            stepData3.CreateSolidsSharpGeometry(result3);
            Gfx.Erase();
            // Erase also runs inside the loop, so each Show displays one brep by itself. Each brep
            // is drawn twice, once with no argument and once with 8.
            foreach (var imported in result3.Breps)
            {
                Gfx.Erase();
                imported.Draw();
                imported.Draw(8);
                Gfx.Show();
            }
        }

        /// <summary>
        /// Collects every .step and .stp file under the directory, including subfolders, and parses
        /// each one. For each file it counts the entities that parsed as GenericStepEntity, grouped
        /// by type. The results go to a sorted log file in the same directory and to a short
        /// console summary. A missing directory or an empty file list prints a message and returns
        /// before any log is written.
        /// </summary>
        static void ScanDirectoryForUnknownEntities(string directoryPath)
        {
            if (!Directory.Exists(directoryPath))
            {
                Console.WriteLine($"Error: Directory not found - {directoryPath}");
                return;
            }

            Console.WriteLine($"Scanning directory: {directoryPath}");
            Console.WriteLine($"Looking for STEP files (.step, .stp)...");

            var stepFiles = Directory.GetFiles(directoryPath, "*.step", SearchOption.AllDirectories)
                .Concat(Directory.GetFiles(directoryPath, "*.stp", SearchOption.AllDirectories))
                .ToList();

            if (!stepFiles.Any())
            {
                Console.WriteLine("No STEP files found in the directory.");
                return;
            }

            Console.WriteLine($"Found {stepFiles.Count} STEP files.");

            // Track unknown entities
            var unknownEntities = new Dictionary<string, HashSet<string>>();
            var fileErrors = new List<string>();

            // Track progress
            int totalFiles = stepFiles.Count;
            int processedFiles = 0;

            foreach (var stepFile in stepFiles)
            {
                try
                {
                    // The counter goes up before parsing, so files that later throw are still
                    // included in the "Files processed" total.
                    processedFiles++;
                    // The leading \r returns to the start of the console line, so each progress
                    // message overwrites the previous one.
                    Console.Write($"\rProcessing file {processedFiles}/{totalFiles}: {System.IO.Path.GetFileName(stepFile)}");

                    var parser = new StepFileParser();
                    var stepData = parser.ParseStepFile(stepFile, clearRawParameters: true);

                    // Group entities by type and find unknown ones
                    var entityGroups = stepData.Entities
                        .Where(e => e is GenericStepEntity)
                        .Cast<GenericStepEntity>()
                        .GroupBy(e => e.EntityType)
                        .ToDictionary(g => g.Key, g => g.Count());

                    // entityGroups maps each type to its count within this one file. For example,
                    // three GenericStepEntity objects of one type in a.stp add "a.stp (3
                    // instances)" to that type's set.
                    foreach (var entity in entityGroups)
                    {
                        if (!unknownEntities.ContainsKey(entity.Key))
                        {
                            unknownEntities[entity.Key] = new HashSet<string>();
                        }
                        unknownEntities[entity.Key].Add($"{System.IO.Path.GetFileName(stepFile)} ({entity.Value} instances)");
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is kept. The file adds no entity data, and the
                    // loop goes on to the next file.
                    fileErrors.Add($"{System.IO.Path.GetFileName(stepFile)}: {ex.Message}");
                }
            }

            // The \r overwrites the last progress line with the completion message.
            Console.WriteLine($"\rCompleted processing {processedFiles}/{totalFiles} files.");

            // Generate log file
            var logFilePath = System.IO.Path.Combine(directoryPath, "step_entity_scan_log.txt");
            // StreamWriter with a path replaces any existing log of the same name, so each scan
            // starts a fresh report.
            using (var writer = new StreamWriter(logFilePath))
            {
                writer.WriteLine($"STEP Entity Scan Report");
                writer.WriteLine($"Generated: {DateTime.Now}");
                writer.WriteLine($"Directory: {directoryPath}");
                writer.WriteLine($"Files processed: {processedFiles}");
                writer.WriteLine($"Files with errors: {fileErrors.Count}");
                writer.WriteLine();

                if (unknownEntities.Any())
                {
                    writer.WriteLine("UNKNOWN ENTITY TYPES (not modeled in code):");
                    writer.WriteLine("================================================");

                    // Types, and the file labels within each type, are sorted so the log lists
                    // them in a fixed order from run to run.
                    foreach (var entityType in unknownEntities.Keys.OrderBy(k => k))
                    {
                        writer.WriteLine($"\n{entityType}:");
                        foreach (var file in unknownEntities[entityType].OrderBy(f => f))
                        {
                            writer.WriteLine($"  - {file}");
                        }
                    }
                }
                else
                {
                    writer.WriteLine("All entity types found are already modeled in the code!");
                }

                if (fileErrors.Any())
                {
                    writer.WriteLine($"\n\nERRORS ENCOUNTERED:");
                    writer.WriteLine("==================");
                    foreach (var error in fileErrors)
                    {
                        writer.WriteLine($"  - {error}");
                    }
                }
            }

            Console.WriteLine($"\nScan complete! Log file generated: {logFilePath}");

            // Display summary on console
            if (unknownEntities.Any())
            {
                Console.WriteLine($"\nFound {unknownEntities.Count} unknown entity types:");
                // Types are ranked by how many files contain them and at most 10 are printed. With
                // 13 types, 10 are listed and then "... and 3 more types".
                foreach (var entity in unknownEntities.OrderByDescending(kvp => kvp.Value.Count).Take(10))
                {
                    Console.WriteLine($"  {entity.Key} (in {entity.Value.Count} files)");
                }
                if (unknownEntities.Count > 10)
                {
                    Console.WriteLine($"  ... and {unknownEntities.Count - 10} more types");
                }
            }
            else
            {
                Console.WriteLine("\nAll entity types are already modeled in the code!");
            }

            if (fileErrors.Any())
            {
                Console.WriteLine($"\nErrors occurred in {fileErrors.Count} files. See log for details.");
            }
        }
    }

    /// <summary>
    /// Pairs a translated brep with naming and source details. FaceEntityIds maps an int key to a
    /// long entity id, and DisplayName chooses a label from the two names.
    /// </summary>
    public sealed record StepBrepSource(IwBrep Brep, string ProductName, string BodyName, IwUnits Units)
    {
        public int Ordinal { get; init; }

        public long EntityId { get; init; }

        public string EntityType { get; init; }

        /// <summary>
        /// Defaults to an empty dictionary, so when an initializer omits it, callers can enumerate
        /// it without a null check.
        /// </summary>
        public IReadOnlyDictionary<int, long> FaceEntityIds { get; init; } = new Dictionary<int, long>();

        /// <summary>
        /// ProductName comes first when it is present. ("Bracket", "Body1") gives "Bracket /
        /// Body1", ("Bracket", "") gives "Bracket", (null, "Body1") gives "Body1", and two blank
        /// names give "Unnamed part". A name made only of whitespace counts as blank.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(ProductName))
                {
                    return string.IsNullOrWhiteSpace(BodyName)
                        ? ProductName
                        : ProductName + " / " + BodyName;
                }

                return string.IsNullOrWhiteSpace(BodyName)
                    ? "Unnamed part"
                    : BodyName;
            }
        }
    }
}
