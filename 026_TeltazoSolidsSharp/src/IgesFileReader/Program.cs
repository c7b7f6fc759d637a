/*
 * Reads an IGES file named on the command line, converts its entities into curve, surface and brep
 * arrays, prints how many of each it found, and writes them all back to a second IGES file through
 * IgesWriter. Missing arguments, a missing input file or an exception are each reported on the
 * console instead of ending with an unhandled error.
 */
using System;
using System.IO;

namespace Teltazo.SolidsSharp.IgesFileReader
{
    class Program
    {
        static void Main2(string[] args)
        {
            // With no arguments, the method prints usage and returns without reading anything.
            if (args.Length == 0)
            {
                Console.WriteLine("IGES File Reader/Writer");
                Console.WriteLine("=======================");
                Console.WriteLine("Usage:");
                Console.WriteLine("  IgesFileReader <input.igs> [output.igs]");
                Console.WriteLine();
                Console.WriteLine("If output is omitted, '<input>_out.igs' will be used.");
                return;
            }

            string inputFile = args[0];
            // A missing input file prints an error and returns before any parsing.
            if (!File.Exists(inputFile))
            {
                Console.WriteLine("Error: File not found - " + inputFile);
                return;
            }

            string outputFile;
            if (args.Length >= 2)
            {
                outputFile = args[1];
            }
            else
            {
                // The default output goes in the input's folder with "_out" appended and an .igs
                // extension. For example, "part.iges" becomes "part_out.igs".
                string dir = Path.GetDirectoryName(inputFile) ?? string.Empty;
                string baseName = Path.GetFileNameWithoutExtension(inputFile);
                string newName = baseName + "_out";
                outputFile = Path.Combine(dir, newName + ".igs");
            }

            try
            {
                // Parse IGES -> IgesFileData
                Console.WriteLine("Reading IGES file: " + inputFile);
                var parser = new IgesFileParser();
                var igesDataTemp = parser.ParseIgesFile(inputFile);

                // Convert IGES entities to SolidsSharp geometry
                var curvesTemp = new Core.IwTArray<Curve.IwCurve>();
                var surfacesTemp = new Core.IwTArray<Surface.IwSurface>();
                var brepsTemp = new Core.IwTArray<Brep.IwBrep>();
                // The converter fills the three arrays that were just created.
                igesDataTemp.CreateSolidsSharpGeometry(curvesTemp, surfacesTemp, brepsTemp);

                Console.WriteLine($"  Curves   : {curvesTemp.Size}");
                Console.WriteLine($"  Surfaces : {surfacesTemp.Size}");
                Console.WriteLine($"  Breps    : {brepsTemp.Size}");

                // Write SolidsSharp geometry back to a new IGES (curves + surfaces + breps)
                var writer = new IgesWriter();
                // The arrays are passed as enumerables. The writer disposes only the curves it
                // creates itself, never these inputs.
                writer.WriteGeometryToIges(curvesTemp, surfacesTemp, brepsTemp, outputFile, Core.IwUnits.Millimeters);

                Console.WriteLine("\nIGES file written to: " + outputFile);
            }
            catch (Exception ex)
            {
                // Only the exception message is printed, and the method then returns normally.
                Console.WriteLine("Error processing IGES file: " + ex.Message);
            }
        }
    }
}
