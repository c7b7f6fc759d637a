// Stand-in for the CAD translator, the outside program the app ships beside itself: 004's
// ExportTracker runs it as `quadaTroTranslator.exe -f <Translation.xml>` and reads its standard output
// line by line, a line "[NN...]" reporting NN percent. It reads the task the program writes
// (XmlHelper.GenerateTaskXML's options and a <file nameIn nameOut/> per file) and converts with the
// kernel what it can: an export's product file (binary IwProd) is written as STEP through the kernel's
// STEP writer. SAT, IGES and 3DM output, and imports, it refuses in its output and writes nothing.
// Exit code: 0 all files written, 1 a file refused or failed, 2 no task file.
using System.Xml.Linq;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.StepFileReader;
using Teltazo.SolidsSharp.Surface;

namespace CadTranslatorStandIn;

internal static class Program
{
    private static int Main(string[] args)
    {
        int at = Array.IndexOf(args, "-f");
        if (at < 0 || at + 1 >= args.Length || !File.Exists(args[at + 1]))
        {
            Console.WriteLine("[00Usage: quadaTroTranslator -f <task file>]");
            return 2;
        }

        XElement task = XDocument.Parse(File.ReadAllText(args[at + 1])).Root!;
        XElement options = task.Element("options")!;
        bool isExport = (string?)options.Attribute("IsExport") == "1";
        var type = (ExportType)(int)options.Attribute("ExportType")!;
        int failed = 0;
        foreach (XElement file in task.Elements("file"))
        {
            string nameIn = (string)file.Attribute("nameIn")!;
            string nameOut = (string)file.Attribute("nameOut")!;
            if (!isExport)
                failed += Refuse("Cannot import " + Path.GetFileName(nameIn) + ": this translator reads no CAD formats");
            else if (type != ExportType.STEP)
                failed += Refuse("Cannot write " + type + " (" + Path.GetFileName(nameOut) + "): this translator writes STEP only");
            else
            {
                try
                {
                    WriteStep(nameIn, nameOut);
                }
                catch (Exception error)
                {
                    failed += Refuse("Failed to write " + Path.GetFileName(nameOut) + ": " + error.Message);
                }
            }
        }
        return failed == 0 ? 0 : 1;
    }

    private static int Refuse(string why)
    {
        Console.WriteLine("[00" + why + "]");
        return 1;
    }

    /// <summary>Reads the breps of a binary IwProd file and writes them as a STEP file.</summary>
    private static void WriteStep(string nameIn, string nameOut)
    {
        Console.WriteLine("[10Reading " + Path.GetFileName(nameIn) + "]");
        var curves = new IwTArray<IwCurve>();
        var surfaces = new IwTArray<IwSurface>();
        var booleanTrees = new IwTArray<int>();
        var assemblies = new IwTArray<IwAssemblyInstance>();
        var breps = new IwTArray<IwBrep>();
        IwUnits units = IwUnits.NoUnitsSpecified;
        IwBrepData.ReadPartFromFile(nameIn, curves, surfaces, booleanTrees, assemblies, breps, ref units, IwFileType.BinaryFileType);

        Console.WriteLine("[50Writing STEP " + Path.GetFileName(nameOut) + "]");
        var data = new StepFileData { Header = new StepHeader { Name = Path.GetFileName(nameOut), IsoStandard = "STEP AP242" } };
        data.CreateEntities(curves, surfaces, assemblies, breps, units);
        new StepFileParser().WriteStepFile(data, nameOut);
        Console.WriteLine("[99Wrote " + breps.Size + " bodies to " + Path.GetFileName(nameOut) + "]");
    }
}
