/*
 * Turns a mesh, point cloud or boundary-representation solid into an offset shell, a quad-wrapped
 * subdivision poly and, optionally, a converted brep, depending on the -mode argument. Main parses
 * flags and requires a valid key code. It then either hands off to one of four self-contained
 * routines (ShellExec, Reconstruction, ShellFromPointCloud, ZeroDExec) or runs a staged pipeline:
 * brep shelling, quad wrapping, then subdivision-to-brep conversion. In the staged pipeline,
 * outMesh, quadPoly, the scale and the placement carry from stage to stage through locals and a
 * ShellingContext; a stage whose input was not produced in this run reads it back from the -out or
 * -poly file instead. Geometry is scaled so its largest bounding-box side is 100 units, and
 * PointSampler measures in parallel how far the converted brep lies from the original solid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Performance;

using Teltazo.SolidsSharp.Applications;

namespace MeshProcessing
{
    /// <summary>
    /// Static entry class. Its routines share nothing except what Main passes in, while the nested
    /// ShellingContext and PointSampler carry state into the later pipeline stages and the parallel
    /// sampling.
    /// </summary>
    internal class ShellingProgram
    {

        #region Shell Exec

        /// <summary>
        /// Offsets a binary mesh and writes the resulting shell as a binary mesh. The mesh gets
        /// per-point normals if it has none and is wrapped in an IwShellingExec that builds the
        /// offset poly. A point-cloud offset pass then runs with a tolerance derived from the
        /// tessellated mesh size, and the resulting OffsetPoly is triangulated again and converted
        /// to the output mesh. Main maps -dist to distance, -clear to quadsize, -edge to
        /// targetEdgeLength and -subd to subd_levels.
        /// </summary>
        static void ShellExec(string inFile, string outFile, double distance, double quadsize, double targetEdgeLength, int subd_levels)
        {
            // The banner and parameter echo are built in one buffer and written once, before any
            // file is read, so a failure while reading still leaves the parameters on the console.
            StringBuilder str = new StringBuilder();


            str.AppendFormat("Solids#.NET 9.2  IW Point Cloud Surface Shell   (Ver 92)");
            str.AppendLine();

            str.AppendFormat("commandline:    ShellExec.exe   <input>  <output>   <shell_distance>   <quad_size_absolute>  <target_edge_length>   <subdivision_levels>");
            str.AppendLine();

            str.AppendFormat("Input File:  {0}   ", inFile);
            str.AppendLine();

            str.AppendFormat("Out File:  {0}   ", outFile);
            str.AppendLine();

            str.AppendFormat("   <shell_distance>:      {0}    ", distance);
            str.AppendLine();

            str.AppendFormat("   <subdivision_levels>:  {0}    ", subd_levels);
            str.AppendLine();

            str.AppendFormat("   <quad_size_absolute>:  {0}    ", quadsize);
            str.AppendLine();

            str.AppendFormat("   <target_edge_length>:  {0}    ", targetEdgeLength);
            str.AppendLine();

            Console.Write(str.ToString());

            // Only the binary mesh format is read here, and no extension check is made on inFile.
            IwMesh mesh = IwMesh.ReadFromFile(inFile, IwFileType.BinaryFileType);

            // A mesh read without normal vectors gets a one-to-one normal-per-point mapping before
            // the shelling object sees it.
            if (mesh.NormalVectors.Size == 0)
            {
                mesh.OneToOneNormals = false;
                mesh.CreateOneToOneNormalPointMapping();
            }

            // The shelling object receives the mesh and all three sizes at construction;
            // BuildOffsetPoly has to run before OffsetPoly is read below.
            IwShellingExec shellExec = new IwShellingExec(mesh, distance, quadsize, targetEdgeLength, false) { Tracker = new IwProgressPrinter() };

            shellExec.BuildOffsetPoly();

            // The tolerance grows with model size and target edge length and is then capped at a
            // tenth of the shell distance. Example: a bounding-box diagonal of 1000 with target
            // edge length 2 gives 1000 / 1000 * 2 = 2; with a shell distance of 1 that exceeds
            // |1|, so absTol becomes 0.1.
            IwExtent3d bbox = shellExec.TessellatedMesh.GetOrCalculateBoundingBox(true, true);
            double absTol = bbox.DiagonalVector.Length() / 1000 * targetEdgeLength;

            if (absTol > Math.Abs(shellExec.ShellDistance) )
            {
                absTol = Math.Abs(shellExec.ShellDistance) / 10;
            }

            Console.WriteLine("Shell Exec: numFacesOffsetPoly,  {0} ", shellExec.OffsetPoly.GetNumberPolyFaces());

            // Packing is off and the packing grid is on. The leading true passed to the offset
            // pass sits in the same position as the thicken flag that Main passes in the brep
            // pipeline.
            bool bUsePacking = false;
            bool bUsePackingGrid = true;

            shellExec.PointCloudOffsetCreation(true, bUsePacking, bUsePackingGrid,subd_levels,  absTol);

            // The null-conditional keeps this print from throwing when the offset pass left
            // OffsetPoly null; the null check just below then ends the method without writing any
            // output.
            Console.WriteLine("Shell Exec: numFacesOffset,  {0} ", shellExec.OffsetPoly?.GetNumberPolyFaces());

            IwPolyBrep outPolyBrep = shellExec.OffsetPoly;

            if (outPolyBrep is null)
            {
                Console.WriteLine("failed on shellOffsetExec");     
                return;
            }



            int nTrys = 0;
            // outPolyBrep and shellExec.OffsetPoly are the same reference, so this triangulation
            // pass changes the poly that is converted on the next lines; the attempt count
            // returned in nTrys is not read.
            shellExec.OffsetPoly.FixTriangulation(out nTrys);

           
            // Both flags are true here, as in the other poly-to-mesh conversions of this file
            // except Reconstruction, which passes false for both.
            IwMesh OutMesh = outPolyBrep.CreateMeshStructureFromPolyBrep(true, true);
            OutMesh.WriteToFile(outFile, IwFileType.BinaryFileType, true);
        }

        #endregion

        #region Reconstruction

        /// <summary>
        /// Reads a mesh in one of four formats into a poly brep, runs quadric decimation on it and
        /// writes the result as a binary mesh. Main passes the -edge value as
        /// minReconstructionToolRadiusRelative.
        /// </summary>
        static void Reconstruction(string inFile, string outFile, double minReconstructionToolRadiusRelative)
        {
            StringBuilder str = new StringBuilder();


            str.AppendFormat("Solids#.NET 9.2  IW Point Cloud Surface Shell   (Ver 92)");
            str.AppendLine();

            str.AppendFormat("commandline:    PointCloudSurfaceReconstruction.exe   inputfile  outputfile   minToolRadiusRelative ");
            str.AppendLine();

            str.AppendFormat("Input File:  {0}   ", inFile);
            str.AppendLine();

            str.AppendFormat("Out File:  {0}   ", outFile);
            str.AppendLine();

            str.AppendFormat("minToolRadiusRelative:  {0}   ", minReconstructionToolRadiusRelative);
            str.AppendLine();
            
            Console.Write(str.ToString());

            IwPolyBrep polyBrep = null;

            // The format is chosen by substring rather than by extension, and the first match
            // wins: a path such as part.obj.stl is read as Wavefront OBJ. The .obj and .bin
            // branches read an IwMesh and convert it, while .stl and .pbbin read a poly brep
            // directly.
            if (inFile.Contains(".obj") == true)
            {
                IwTArray<IwMaterialDefinition> materials = new IwTArray<IwMaterialDefinition>();
                IwMesh mesh = null;
                IwMesh.ReadFromWavefrontObjFile(inFile, 1e-06, true, out mesh, materials, null);
                polyBrep = mesh.CreatePolyBrepFromMesh(false);
            }
            else if (inFile.Contains(".stl") == true)
            {
                IwProgressPrinter progress = new IwProgressPrinter();
                IwPolyBrep.ReadFromSTLFile(inFile, out polyBrep, false, 1, progress);                
            }
            else if(inFile.Contains(".bin") == true)
            {
                IwMesh mesh = IwMesh.ReadFromFile(inFile, IwFileType.BinaryFileType);
                polyBrep = mesh.CreatePolyBrepFromMesh(false);
            }
            else if(inFile.Contains(".pbbin") == true)
            {
                polyBrep = IwPolyBrep.ReadFromFile(inFile, IwFileType.BinaryFileType);
            }

            Console.WriteLine("Read File done"); 
             
            // The decimator is built over polyBrep with the relative tool radius as its second
            // argument, and the mesh written next is created from polyBrep after this call has
            // run.
            IwStatus statdecimate = new IwPolyDecimate(polyBrep, minReconstructionToolRadiusRelative, 0.0, false, 30, 1, 1).DoQuadricDecimation();

            IwMesh meshOut = polyBrep.CreateMeshStructureFromPolyBrep(false, false);
            meshOut.WriteToFile(outFile, IwFileType.BinaryFileType, true);
        }

        #endregion

        #region ShellFromPointCloud

        /// <summary>
        /// Converts a point cloud stored as Wavefront OBJ into a poly brep aiming at
        /// target_edge_length and writes it in the binary poly format. When the file holds several
        /// objects, only the first one read is used.
        /// </summary>
        static void ShellFromPointCloud(string inFile, string outFile, double target_edge_length)
        {
            StringBuilder str = new StringBuilder();
            
            str.AppendFormat("Solids#.NET 9.2  IW Point Cloud Surface Shell   (Ver 92)");
            str.AppendLine();

            str.AppendFormat("commandline:    ZeroDExection.exe   inputfile  outputfile  target_edge_length (mm) ");
            str.AppendLine();

            str.AppendFormat("Input File:  {0}   ", inFile);
            str.AppendLine();

            str.AppendFormat("Out File:  {0}   ", outFile);
            str.AppendLine();

            str.AppendFormat("   <target_edge_length>:  {0}    ", target_edge_length);
            str.AppendLine();


            Console.Write(str.ToString());

            IwPolyBrep polyBrep = null;
            IwPolyBrep polyOut = null;

            // A .bbobj path does not contain the substring .obj, which is why it needs the second
            // test.
            if (inFile.Contains(".obj") == true || inFile.Contains(".bbobj") == true)
            {
                IwTArray<IwPolyBrep> polyBreps = new IwTArray<IwPolyBrep>();
                IwTArray<string> readNames = new IwTArray<string>();
                IwTArray<IwMaterialDefinition> materials = new IwTArray<IwMaterialDefinition>();
                IwPolyBrep.ReadManyFromWavefrontObjFile(inFile, 1e-08, polyBreps, readNames, materials, null);

                polyBrep = polyBreps[0];
            }

            // PointCloudToPoly returns its result through polyOut; this shelling object exists
            // only for this call and is configured by the target edge length alone.
            new IwShellingExec(target_edge_length).PointCloudToPoly(polyBrep, out polyOut);

            // 49 is passed as the writer's last argument here, while the quad-wrap stage below
            // passes 48 when it writes its poly.
            polyOut.WriteToFile(outFile, IwFileType.BinaryFileType, true, 49);
        }
        

        #endregion

        #region ZeroDExec

        /// <summary>
        /// Refines a triangle mesh from OBJ or binary format toward a target edge length and writes
        /// it with flat normals. Before the subdivide-and-smooth step, a mesh whose longest edge
        /// exceeds twice the average edge length is first re-subdivided at twice that average.
        /// </summary>
        static void ZeroDExec(string inFile, string outFile, double target_edge_length, double absoluteToleranceForDuplicate, int subdlevel)
        {
            StringBuilder str = new StringBuilder();


            str.AppendFormat("Solids#.NET 9.2  IW Point Cloud Surface Shell   (Ver 92)");
            str.AppendLine();

            str.AppendFormat("commandline:    ShellExec.exe   <input>  <output>   <shell_distance>   <quad_size_absolute>  <target_edge_length>   <subdivision_levels>");
            str.AppendLine();

            str.AppendFormat("Input File:  {0}   ", inFile);
            str.AppendLine();

            str.AppendFormat("Out File:  {0}   ", outFile);
            str.AppendLine();

            str.AppendFormat("target edge length:  {0}   ", target_edge_length);
            str.AppendLine();

            str.AppendFormat("absoluteToleranceForDuplicate:  {0}   ", absoluteToleranceForDuplicate);
            str.AppendLine();

            str.AppendFormat("   <subdivision_levels>:  {0}    ", subdlevel);
            str.AppendLine();



            Console.Write(str.ToString());

            IwMesh mesh = null;

            // As in the other routines, the format test is a substring match on the whole path.
            if (inFile.Contains(".obj") == true)
            {
                IwTArray<IwMaterialDefinition> materials = new IwTArray<IwMaterialDefinition>();
                IwMesh.ReadFromWavefrontObjFile(inFile, 1e-06, true, out mesh, materials, null);
            }
            else if (inFile.Contains(".bin") == true)
            {
                mesh = IwMesh.ReadFromFile(inFile, IwFileType.BinaryFileType);
            }

            Console.WriteLine("Read File done");

            // Example: with an average edge length of 1.5 and a maximum of 4.0, 4.0 > 3.0 holds,
            // so the mesh is subdivided with a target edge length of 3.0. A mesh whose longest
            // edge is at most twice the average skips this block.
            IwMeshStats stats = IwMeshStats.ComputeMeshStats(mesh);
            if (stats.MaximumEdgeLength > 2 * stats.AverageEdgeLength)
            {
                double SubdEdgeLength = stats.AverageEdgeLength * 2.0;
                IwMeshSubdivider mSubdivider = new IwMeshSubdivider(mesh.VertexPoints, mesh.NormalVectors, stats.MeshBox, SubdEdgeLength);
                mSubdivider.Subdivide(mesh);
                // The subdivider was built from the old mesh's points and normals and produces a
                // new mesh. Subdivide therefore runs before Dispose, and the variable is then
                // replaced by the mesh taken out of the subdivider.
                mesh.Dispose();
                mesh = mSubdivider.GetAndRemoveMesh();
            }

            // The level, the target edge length and the duplicate-point tolerance all go to this
            // single call; its result is a new mesh, which is the one written.
            IwMesh MeshOut = mesh.SubdivideAndSmoothMesh(subdlevel, target_edge_length, absoluteToleranceForDuplicate);

            MeshOut.CreateManyToOneFlatNormals();

            MeshOut.WriteToFile(outFile, IwFileType.BinaryFileType, true);
        }
        #endregion

        #region Main

        /// <summary>
        /// Parses flags, checks the key code and runs either one of the four single-purpose
        /// routines or the staged brepshell, quadwrap and subdtobrep pipeline. Exceptions raised
        /// after the key check are caught by the inner catch, which prints a message and, when
        /// -poly was given, writes a .err file beside it.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // The whole body runs under en-US, restored by the outer finally, so decimal arguments
            // parse and print with a dot whatever the machine's locale is.
            CultureInfo previousCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                // The attribute reader callback is installed before any mode reads a file.
                IwBrepData.DirectAttributeReaderEvent = new IwBrepData.DirectAttributeReaderCallback(IwPolyBrep.DirectAttributeReader);

                string mode = null;
                string brepInFile = null;
                string inFile = null;
                string surfaceFile = null;
                string outFile = null;
                string polyOutFile = null;
                string brepOutFile = null;
                string keyCode = null;
                // These defaults apply when a flag is absent: edge, dist and clear are 1.0, and
                // subdLevel -1 later selects the offset tweak-table branch of the brep conversion
                // instead of the precise one.
                double targetEdgeLength = 1.0;
                double shellOffsetDistance = 1.0;
                double clearancePlaneDistance = 1.0;
                int subdLevel = -1;

                // Fewer than four arguments cannot hold both -in and -key with their values. In
                // that case the received arguments and the usage text are printed, and the process
                // waits 20 seconds before returning.
                if (args.Length < 4)
                {
                    Console.WriteLine("Number of arguments: {0}", args.Length);
                    for (int argIndex = 0; argIndex < args.Length; argIndex++)
                    {
                        Console.WriteLine("  {0}: {1}", argIndex, args[argIndex]);
                    }

                    Console.WriteLine("Usage: ShellingAPI.exe -mode <mode> -in <input> -key <code> [options]");
                    Console.WriteLine("  -mode <mode>      reconstruct | pointcloud | shellexec | zerodexec | brepshell | brepshellpacked | quadwrap | full | subdtobrep");
                    Console.WriteLine("  -in <file>        input file (mesh, point cloud or brep)");
                    Console.WriteLine("  -key <code>       external key code");
                    Console.WriteLine("  -surf <file>      brep holding the faces to extrude");
                    Console.WriteLine("  -out <file>       output mesh file");
                    Console.WriteLine("  -poly <file>      output poly file");
                    Console.WriteLine("  -brepout <file>   output brep file");
                    Console.WriteLine("  -edge <value>     target edge length");
                    Console.WriteLine("  -dist <value>     shell offset distance");
                    Console.WriteLine("  -clear <value>    clearance distance");
                    Console.WriteLine("  -curv <value>     curvature factor for quad wrapping");
                    Console.WriteLine("  -subd <level>     subdivision level");
                    Console.WriteLine("  -distonly | -thicken | -log");
                    Thread.Sleep(20000);
                    return;
                }

                bool distOnly = false;
                bool logToFile = false;
                bool thicken = false;
                double curvatureFactor = 0.0;

                // Every value flag consumes the argument after it by advancing argIndex, so a
                // value flag must not be the last argument. Unknown arguments are skipped
                // silently, and a repeated flag keeps its last value.
                for (int argIndex = 0; argIndex < args.Length; argIndex++)
                {
                    string arg = args[argIndex];
                    if (arg == "-in")
                    {
                        // -in sets both brepInFile and inFile: the single-purpose modes read
                        // inFile, while the brep pipeline reads brepInFile.
                        brepInFile = args[argIndex + 1];
                        inFile = brepInFile;
                        argIndex++;
                    }
                    else if (arg == "-key")
                    {
                        keyCode = args[argIndex + 1];
                        argIndex++;
                    }
                    else if (arg == "-mode")
                    {
                        mode = args[argIndex + 1];
                        argIndex++;
                    }
                    else if (arg == "-surf")
                    {
                        surfaceFile = args[argIndex + 1];
                        argIndex++;
                    }
                    else if (arg == "-out")
                    {
                        outFile = args[argIndex + 1];
                        argIndex++;
                    }
                    else if (arg == "-poly")
                    {
                        polyOutFile = args[argIndex + 1];
                        argIndex++;
                    }
                    else if (arg == "-brepout")
                    {
                        brepOutFile = args[argIndex + 1];
                        argIndex++;
                    }
                    else if (arg == "-edge")
                    {
                        // double.TryParse writes 0 into the target when the text does not parse,
                        // so an invalid -edge yields 0 rather than the 1.0 default. Under the
                        // en-US culture set above, "0.5" reads as one half.
                        double.TryParse(args[argIndex + 1], out targetEdgeLength);
                        argIndex++;
                    }
                    else if (arg == "-dist")
                    {
                        double.TryParse(args[argIndex + 1], out shellOffsetDistance);
                        argIndex++;
                    }
                    else if (arg == "-clear")
                    {
                        double.TryParse(args[argIndex + 1], out clearancePlaneDistance);
                        argIndex++;
                    }
                    else if (arg == "-curv")
                    {
                        double.TryParse(args[argIndex + 1], out curvatureFactor);
                        argIndex++;
                    }
                    else if (arg == "-subd")
                    {
                        // The same rule holds for -subd: unparsable text gives level 0, not the -1
                        // default.
                        int.TryParse(args[argIndex + 1], out subdLevel);
                        argIndex++;
                    }
                    else if (arg == "-distonly")
                    {
                        // These three switches take no value and do not advance argIndex.
                        distOnly = true;
                    }
                    else if (arg == "-thicken")
                    {
                        thicken = true;
                    }
                    else if (arg == "-log")
                    {
                        logToFile = true;
                    }
                }

                // This echo still goes to the original console, because redirection to the log
                // file only begins inside the try below.
                Console.Write("Arguments ({0}):", args.Length);
                for (int argIndex = 0; argIndex < args.Length; argIndex++)
                {
                    Console.Write(" {0}", args[argIndex]);
                }
                Console.WriteLine("");

                StreamWriter logWriter = null;
                // A log is written only when both -log and -poly are given. It goes next to the
                // poly output with the extension changed to .log and overwrites any existing file.
                if (logToFile && polyOutFile != null)
                {
                    logWriter = new StreamWriter(Path.ChangeExtension(polyOutFile, ".log"), false);
                }

                try
                {
                    // One context is created per run so that every stage and PointSampler reach
                    // the same IwShellingExec through it.
                    ShellingContext context = new ShellingContext();

                    if (logWriter != null)
                    {
                        // From here on, every Console write in the process lands in the log file;
                        // the finally below closes the writer.
                        Console.SetOut(logWriter);
                    }

                    // No mode runs without a code accepted by GenerateExternalKeyCode.IsValidCode,
                    // and a null code is rejected before the validator is called. The finally
                    // below closes logWriter again after this early return, which a StreamWriter
                    // permits.
                    if (keyCode == null || !GenerateExternalKeyCode.IsValidCode(keyCode))
                    {
                        Console.WriteLine("Key code missing or invalid");

                        Console.WriteLine("This executable can only be ran on systems that have been internally configured to support it ");

                        if (logWriter != null)
                        {
                            logWriter.Close();
                        }

                        Thread.Sleep(3000);
                        return;
                    }

                    new IwCacheMgrBrep(1000, 1000, 1000, 1000);

                    // These four modes return right after their routine; like every return below,
                    // this still runs both finally blocks, which close the log and restore the
                    // culture.
                    if (mode == "reconstruct")
                    {
                        Reconstruction(inFile, outFile, targetEdgeLength);
                        return;
                    }

                    if (mode == "pointcloud")
                    {
                        ShellFromPointCloud(inFile, outFile, targetEdgeLength);
                        return;
                    }

                    if (mode == "shellexec")
                    {
                        ShellExec(inFile, outFile, shellOffsetDistance, clearancePlaneDistance, targetEdgeLength, subdLevel);
                        return;
                    }

                    if (mode == "zerodexec")
                    {
                        ZeroDExec(inFile, outFile, clearancePlaneDistance, targetEdgeLength, subdLevel);
                        return;
                    }

                    // In full mode, -distonly implies -thicken, so the shelling, quad-wrap and
                    // conversion steps all see thicken set.
                    if (mode == "full" && distOnly)
                    {
                        thicken = true;
                    }

                    StringBuilder str = new StringBuilder();

                    str.AppendFormat("Solids#.NET 9.2  IW Point Cloud Surface Shell   (Ver 92)");
                    str.AppendLine();

                    str.AppendFormat("  <mode>:             {0}   ", mode);
                    str.AppendLine();

                    str.AppendFormat("  <brepIn>:           {0}   ", brepInFile);
                    str.AppendLine();

                    str.AppendFormat("  <surfaceIn>:        {0}   ", surfaceFile);
                    str.AppendLine();

                    str.AppendFormat("  <meshOut>:          {0}   ", outFile);
                    str.AppendLine();

                    str.AppendFormat("  <polyOut>:          {0}   ", polyOutFile);
                    str.AppendLine();

                    str.AppendFormat("  <brepOut>:          {0}   ", brepOutFile);
                    str.AppendLine();

                    str.AppendFormat("   <shell_distance>:      {0}    ", shellOffsetDistance);
                    str.AppendLine();

                    str.AppendFormat("   <quad_size_absolute>:  {0}    ", clearancePlaneDistance);
                    str.AppendLine();

                    str.AppendFormat("   <curvatureFactor>:   {0}   ", curvatureFactor);
                    str.AppendLine();

                    str.AppendFormat("   <target_edge_length>:  {0}    ", targetEdgeLength);
                    str.AppendLine();

                    str.AppendFormat("   <subdivision_level>: {0}   ", subdLevel);
                    str.AppendLine();

                    str.AppendFormat("   <distOnly>:          {0}   ", distOnly);
                    str.AppendLine();

                    str.AppendFormat("   <thicken>:           {0}   ", thicken);
                    str.AppendLine();

                    Console.Write(str.ToString());

                    IwMesh outMesh = null;
                    // Identity placement and unit scale stay in force for a run that does no
                    // rescaling, such as subdtobrep, so the Transform calls before each write then
                    // leave geometry as read.
                    IwAxis2Placement backToLocal = IwAxis2Placement.Identity;
                    IwVector3d scaleFactor = new IwVector3d(1.0, 1.0, 1.0);

                    // The shelling object starts without a mesh. The brep branch later gives it
                    // the brep and the scaled distances, and its QuadSizeAbsolute is read by quad
                    // wrapping and by the conversion stage.
                    context.Shelling = new IwShellingExec(null, shellOffsetDistance, targetEdgeLength, subdLevel) { Tracker = new IwProgressPrinter() };

                    if (thicken)
                    {
                        context.Shelling.Thicken = true;
                    }

                    ////////////////////////////////////////////////////////////////////////////////////////
                    /// brep stuff
                    ////////////////////////////////////////////////////////////////////////////////////////
                    if (mode == "full" || mode == "brepshell" || mode == "brepshellpacked")
                    {
                        // Brep shelling stage: reads the solid, normalizes its size, chooses an
                        // offset direction per surface, builds the offset poly and converts it to
                        // outMesh.
                        Console.WriteLine("bbrep ", brepInFile);
                        IwBrep BrepIn = new IwBrep();
                        BrepIn.ReadFromFile(brepInFile, IwFileType.BinaryFileType, false);

                        IwExtent3d ebox = new IwExtent3d();
                        ebox.Init();
                        BrepIn.CalculateBoundingBox(ref ebox, true);

                        // The largest box side is scaled to 100 units around the box centre.
                        // Example: a 250 by 80 by 40 box gives maxDiag 250, theScale 0.4 and
                        // scaleFactor 2.5. backToLocal holds the unscaled centre, and every output
                        // is transformed with it and scaleFactor before writing.
                        IwVector3d diagVector = ebox.DiagonalVector;
                        double maxDiag = diagVector.MaxDimension;
                        double theScale = 100.0 / maxDiag;

                        IwVector3d toScaled = new IwVector3d(theScale, theScale, theScale);
                        scaleFactor = new IwVector3d(1.0 / theScale, 1.0 / theScale, 1.0 / theScale);

                        IwVector3d centput = ebox.Evaluate(0.5, 0.5, 0.5);
                        centput *= theScale;

                        IwAxis2Placement local = new IwAxis2Placement(-centput);

                        backToLocal = new IwAxis2Placement(centput / theScale);

                        // ShrinkGeometry follows the transform. The optional surface brep gets the
                        // identical transform, so its faces can coincide with BrepIn's in
                        // FindFaceCoincidences.
                        BrepIn.Transform(local, toScaled);
                        BrepIn.ShrinkGeometry();

                        IwBrep SurfaceOut = null;
                        IwTArray<IwFace> SelectedFaces = null; 
                        // Without -surf, SelectedFaces stays null and the extrusion step below is
                        // skipped.
                        if (surfaceFile != null)
                        {

                            SurfaceOut = new IwBrep();
                            SurfaceOut.ReadFromFile(surfaceFile, IwFileType.BinaryFileType, false);
                            SurfaceOut.Transform(local, toScaled);
                            SurfaceOut.ShrinkGeometry();

                            SelectedFaces = IwShellingExec.FindFaceCoincidences(BrepIn, SurfaceOut);

                            Console.WriteLine("mapping extkeycode", surfaceFile);
                        }

                        // Distances arrive in input units and are converted into the scaled space
                        // here; with theScale 0.4, a -dist of -5 becomes -2. They are also written
                        // into the shelling object, which until now held the unscaled values
                        // passed to its constructor.
                        shellOffsetDistance *= theScale;
                        clearancePlaneDistance *= theScale;
                        context.Shelling.ShellDistance = shellOffsetDistance;
                        context.Shelling.ClearanceDistance = clearancePlaneDistance;
                        context.Shelling.OriginalBrep = BrepIn;

                        HashSet<IwFaceuse> upfacies = new HashSet<IwFaceuse>();

                        // Sewing runs before the extrusion and again after it, each time only if
                        // the brep is not a manifold solid.
                        if (!context.Shelling.OriginalBrep.IsManifoldSolid())
                        {
                            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
                            IwSew.SewIntoSolid(context.Shelling.OriginalBrep, parallelOptions, out bool progressError, out int numberEdgesSplit,
                            out double faceAreaError, out double distanceError);
                        }

                        // Selected faces are extruded only for negative shell distances, by
                        // |ShellDistance| plus four quad sizes, after editing is enabled. Example:
                        // a scaled distance of -2 and a quad size of 0.5 give an extrusion of 2 +
                        // 2 = 4.
                        if (SelectedFaces != null && shellOffsetDistance < 0)
                        {
                            if (SelectedFaces.Size > 0)
                            {
                                context.Shelling.OriginalBrep.EditingEnabled = true;
                                context.Shelling.OriginalBrep.ExtrudeOffsetFaces(SelectedFaces, Math.Abs(context.Shelling.ShellDistance) + context.Shelling.QuadSizeAbsolute * 4);
                                Console.WriteLine("extrude shell faces")    ;
                            }
                        }

                        if (!context.Shelling.OriginalBrep.IsManifoldSolid())
                        {
                            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };                        
                            bool progressError;
                            int numberEdgesSplit;
                            double faceAreaError;
                            double distanceError;
                            IwSew.SewIntoSolid(context.Shelling.OriginalBrep, parallelOptions, out progressError, out numberEdgesSplit, out faceAreaError, out distanceError);
                        }

                        // upfacies holds the faceuses whose offset keeps the sign of
                        // ShellDistance. For a brep that is still not a manifold solid, every
                        // face's upward faceuse is added, so no offset is flipped. For a manifold
                        // solid, only the faceuses of shells bounding the infinite region are
                        // added.
                        if (!context.Shelling.OriginalBrep.IsManifoldSolid())
                        {
                            foreach (IwFace face in context.Shelling.OriginalBrep.GetFaces())
                            {
                                 bool wasNotAlreadyInserted = upfacies.Add(face.UpwardFaceuse);
                            }
                            // The message is printed only when -distonly is off.
                            if (distOnly == false)
                            {
                                Console.WriteLine("upfacies was used");
                            }
                        }
                        else
                        {
                            IwTArray<IwFaceuse> upFaceuses = new IwTArray<IwFaceuse>();
                            foreach(IwShell shell in context.Shelling.OriginalBrep.InfiniteRegion.GetShells())
                            {
                                shell.GetFaceuses(upFaceuses);
                                foreach(IwFaceuse faceuse in upFaceuses)
                                {
                                    upfacies.Add(faceuse);
                                }
                            }
                        }

                        // BrepIn and OriginalBrep are the same object, so faces includes any faces
                        // added by extrusion. A face whose upward faceuse is absent from upfacies
                        // gets the negated distance; for example, 2 becomes -2.
                        IwTArray<IwFace> faces = BrepIn.GetFaces();
                        {
                            context.Shelling.OffsetSurfaces.Clear();

                            foreach (IwFace face in faces)
                            {
                                double shellDistanceRelective = context.Shelling.ShellDistance;

                                IwSurface offsetMakerSurface = face.Surface;
                                // One offset surface is created per distinct IwSurface, so a
                                // surface shared by several faces takes the sign decided by the
                                // first face that reaches it.
                                if (context.Shelling.OffsetSurfaces.ContainsKey(offsetMakerSurface) == false)
                                {
                                    if (!upfacies.Contains(face.UpwardFaceuse))
                                    {
                                        shellDistanceRelective = -shellDistanceRelective;
                                    }
                                    // OffsetSurfaces is keyed by the face's own surface, which is
                                    // what the ContainsKey check above looks up.
                                    IwOffsetSurface os = new IwOffsetSurface(shellDistanceRelective, offsetMakerSurface, false);
                                    context.Shelling.OffsetSurfaces.Add(offsetMakerSurface, os);
                                }
                            }
                        }

                        Console.WriteLine("OriginalBrep {0} ", context.Shelling.OriginalBrep);


                        context.Shelling.BuildTessellatedPoly();

                        Console.WriteLine("tessPoly   {0}", context.Shelling.TessellatedPoly.GetNumberPolyFaces());

                        context.Shelling.BuildOffsetPoly();

                        Console.WriteLine("Shell Exec: numFacesOffsetPoly,  {0} ", context.Shelling.OffsetPoly.GetNumberPolyFaces());

                        bool bUsePacking = false;
                        if (mode == "brepshellpacked")
                        {
                            bUsePacking = true;
                        }
                        // The tolerance here is one percent of the scaled shell distance (2 gives
                        // 0.02), unlike ShellExec's size-based value. The packing grid is off and
                        // level 0 is passed; brepshellpacked differs from brepshell only in
                        // turning packing on.
                        double absTol = Math.Abs(context.Shelling.ShellDistance)/100.0;

                        context.Shelling.PointCloudOffsetCreation(thicken, bUsePacking, false,0, absTol);

                        Console.WriteLine("Shell Exec: numFacesOffset,  {0} ", context.Shelling.OffsetPoly?.GetNumberPolyFaces());

                        IwPolyBrep outPolyBrep = context.Shelling.OffsetPoly;

                        // A null offset poly ends Main without output, and the return still runs
                        // both finally blocks.
                        if (outPolyBrep is null)
                        {
                            Console.WriteLine("failed on shellOffsetExec");
                            return;

                        }

                        int nTrys = 0;
                        context.Shelling.OffsetPoly.FixTriangulation(out nTrys);

                        // outMesh stays in scaled space so that, in full mode, quad wrapping and
                        // the brep conversion can use it directly.
                        outMesh = outPolyBrep.CreateMeshStructureFromPolyBrep(true, true);


                        if (mode == "brepshell" || mode == "brepshellpacked") 
                        {
                            outMesh.Transform(backToLocal, scaleFactor);
                            // The mesh is written only in these two modes, after mapping with
                            // backToLocal and scaleFactor.
                            outMesh.WriteToFile(outFile, IwFileType.BinaryFileType, true);
                        }
                    }

                    IwPolyBrep quadPoly = null;

                    ///////////////////////////////////////////////////////////////////////////////////////
                    /// Poly creation 
                    ///////////////////////////////////////////////////////////////////////////////////////
                    if (mode == "full" || mode == "quadwrap")
                    {
                        // Quad-wrap stage: turns outMesh, or the meshes read from the -out file,
                        // into one poly through IwQuadWrapWithCurvature. Two timers report
                        // per-step and total time.
                        HiPerfTimer totalTimer = new HiPerfTimer();
                        totalTimer.Start();
                        HiPerfTimer stepTimer = new HiPerfTimer();
                        stepTimer.Start();

                        IwTArray<IwMesh> meshes = new IwTArray<IwMesh>();

                        // outMesh is null when the shelling stage did not run, as in quadwrap
                        // mode. Then -out names the input mesh, read by substring match on .bin,
                        // .obj or .bbobj, or .stl.
                        if (outMesh == null)
                        {
                            if (outFile.Contains(".bin") == true)
                            {
                                outMesh = IwMesh.ReadFromFile(outFile, IwFileType.BinaryFileType);
                                meshes.Add(outMesh);
                            }
                            else if (outFile.Contains(".obj") == true || outFile.Contains(".bbobj") == true)
                            {
                                // An OBJ file can hold several objects. Each one is cleared of
                                // degenerate edges, triangulated again, turned into its own mesh
                                // and disposed, so meshes may end up with several entries; a
                                // conversion returning null adds nothing.
                                IwTArray<IwPolyBrep> polyBreps = new IwTArray<IwPolyBrep>();
                                IwTArray<string> readNames = new IwTArray<string>();
                                IwTArray<IwMaterialDefinition> materials = new IwTArray<IwMaterialDefinition>();
                                IwPolyBrep.ReadManyFromWavefrontObjFile(outFile, 1e-08, polyBreps, readNames, materials, null);

                                int trysFixingTri = 0;
                                foreach (IwPolyBrep readPoly in polyBreps)
                                {
                                    IwTArray<IwPolyEdge> removedEdges = IwPolyEdge.CreateArray();
                                    IwTArray<IwPolyFace> removedFaces = IwPolyFace.CreateArray();
                                    readPoly.RemoveDegenerateEdges(readPoly.GetPolyEdges(), readPoly.Tolerance, false, true, removedEdges, removedFaces);

                                    readPoly.FixTriangulation(out trysFixingTri);

                                    IwMesh readMesh = readPoly.CreateMeshStructureFromPolyBrep(true, true);
                                    if (readMesh != null)
                                    {
                                        meshes.Add(readMesh);
                                    }
                                    readPoly.Dispose();
                                }
                            }
                            else if (outFile.Contains(".stl") == true || outFile.Contains("<stl-variant>") == true)
                            {
                                IwProgressPrinter progress = new IwProgressPrinter();
                                IwPolyBrep stlPoly = null;
                                IwPolyBrep.ReadFromSTLFile(outFile, out stlPoly, false, 1, progress);
                                outMesh = stlPoly.CreateMeshStructureFromPolyBrep(true, true);
                                stlPoly.Dispose();
                                meshes.Add(outMesh);
                            }

                            // handle nan meshes

                            foreach (IwMesh one in meshes)
                            {
                                // Faces reported as not visible are gathered in one pass and
                                // deleted in a single call afterwards, so the face indices stay
                                // stable while the loop scans them.
                                IwTArray<int> facesToDelete = new IwTArray<int>();

                                for (int iFace = 0; iFace < one.NumberOfFaces; iFace++)
                                {
                                    if (one.IsFaceVisible(iFace) == false)
                                    {
                                        facesToDelete.Add(iFace);
                                    }
                                }

                                if (facesToDelete.Size > 0)
                                {
                                    one.DeleteFaces(facesToDelete);
                                }
                            }

                            // The combined box of all meshes drives the same 100-unit
                            // normalization as the brep stage. All objects therefore keep their
                            // relative placement and share one backToLocal and scaleFactor.
                            IwExtent3d box = new IwExtent3d();
                            box.Init();
                            foreach (IwMesh one in meshes)
                            {
                                IwExtent3d OneBox = one.GetOrCalculateBoundingBox(true, false);
                                box.AddPoint3d(OneBox.Min);
                                box.AddPoint3d(OneBox.Max);
                            }

                            IwVector3d diagVector = box.DiagonalVector;
                            double maxDiag = diagVector.MaxDimension;
                            double theScale = 100.0 / maxDiag;

                            IwVector3d toScaled = new IwVector3d(theScale, theScale, theScale);
                            scaleFactor = new IwVector3d(1.0 / theScale, 1.0 / theScale, 1.0 / theScale);

                            IwVector3d centput = box.Evaluate(0.5, 0.5, 0.5);
                            centput *= theScale;

                            IwAxis2Placement local = new IwAxis2Placement(-centput);

                            backToLocal = new IwAxis2Placement(centput / theScale);

                            foreach (IwMesh one in meshes)
                            {
                                one.Transform(local, toScaled);
                            }
                        }
                        else
                        {
                            // Shelling output is already in scaled space, so it is used as it is.
                            meshes.Add(outMesh);
                        }

                        IwTArray<IwPolyBrep> nPolyBreps = new IwTArray<IwPolyBrep>();

                        // Each mesh is wrapped separately, and quadPoly ends up holding the poly
                        // made from the last mesh.
                        foreach (IwMesh one in meshes)
                        {
                            // Per-point normals are created before wrapping. Without an original
                            // brep, as in quadwrap mode, the shelling object's BrepBoundingBox is
                            // taken from the mesh.
                            one.CreateOneToOneNormalPointMapping();
                            if (context.Shelling.OriginalBrep == null)
                            {
                                context.Shelling.BrepBoundingBox = one.GetOrCalculateBoundingBox(false, false);
                            }
                            IwPolyBrep newPoly = new IwQuadWrapWithCurvature(one, context.Shelling.QuadSizeAbsolute, distOnly, thicken, curvatureFactor).QuadWrapMesh();
                            stepTimer.ShowAndReStart("quad wrap");
                            // With QuadSizeAbsolute 0.5, the cleanup receives 0.4 as its last
                            // argument, alongside 90.0, 8 and the curvature factor.
                            IwQuadWrapCleanup.CleanUpAfterQuadWrapWithCurvature(newPoly, one, true, 90.0, 8, curvatureFactor, context.Shelling.QuadSizeAbsolute * 0.8);
                            IwQuadWrapRemovePoles.RemovePoles(newPoly, one);

                            // Corner crease vertices (at 45) and boundary triangle handling run
                            // only when distOnly or thicken is set.
                            if (distOnly || thicken)
                            {
                                IwQuadWrapCleanup.MakeCreaseVerticesAtCorners(newPoly, 45);
                                IwQuadWrapCleanup.FixTrianglesOnBoundaries(newPoly, one);
                            }
                            stepTimer.ShowAndReStart("cleanup");
                            // ID mappers are reset after the topology changes above and before the
                            // vertex scan below.
                            newPoly.IDMappersClear();
                            newPoly.IDMappersGenerateUniqueIDs();
                            quadPoly = newPoly;

                            // Vertices without any starting edge are collected in one pass and
                            // deleted in a second.
                            IwTArray<IwPolyVertex> pVs = quadPoly.GetPolyVertices();
                            IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
                            IwTArray<IwPolyVertex> inconsitentVertices = IwPolyVertex.CreateArray();
                            foreach (var pv in pVs)
                            {
                                pv.GetStartingPolyEdges(edges);
                                if (edges.Size == 0)
                                {
                                    inconsitentVertices.Add(pv);
                                }
                            }
                            if (inconsitentVertices.Size > 0)
                            {
                                foreach (var pv in inconsitentVertices)
                                {
                                    newPoly.DeleteStandalonePolyVertex(pv);
                                }
                            }
                            // Every vertex is then flagged as constrained, so
                            // ProjectConstrainedVerticesToMesh moves all of them onto the source
                            // mesh.
                            foreach (var pv in pVs)
                            {
                                pv.IsConstrainedToReference = true;
                            }
                            newPoly.ProjectConstrainedVerticesToMesh(one);
                            // The tolerance is one millionth of the poly's largest box side; in
                            // normalized space that side is near 100, giving about 1e-4.
                            IwExtent3d poly = newPoly.CalculateBoundingBox();
                            IwVector3d dv = poly.DiagonalVector;
                            double dvm = dv.MaxDimension * 0.000001;                
                            newPoly.SetTolerance(dvm, false);
                            nPolyBreps.Add(newPoly);
                        }
                        // No mesh means no poly, and that case is raised as an assertion.
                        if (nPolyBreps.Size == 0)
                        {
                            IwAssert.Throw();
                        }
                        // The other polys are copied into the first, so fromArray is the merged
                        // result; with a single mesh it is quadPoly itself.
                        IwPolyBrep fromArray = nPolyBreps.FirstElement;

                        for (int i = 1; i < nPolyBreps.Size; i++)
                        {
                            fromArray.CopyFacesFrom(nPolyBreps[i], null, false, false, null, null, false, false);
                        }

                        // Lamina edges are edges used by only one face. The count is only
                        // reported, and only in quadwrap mode; with -distonly, the message states
                        // they are expected.
                        int laminaCount = fromArray.GetNumberLaminaEdges();
                        if (mode == "quadwrap")
                        {

                            if (laminaCount > 0 && distOnly == false)
                            {
                                Console.WriteLine("Output poly contains Lamina edges");
                            }
                            else if (distOnly)
                            {
                                Console.WriteLine("Output poly will contains Lamina edges");
                            }
                            else
                            {
                                Console.WriteLine("Output poly is manifold");
                            }
                        }

                        // Outside full mode, the merged poly is transformed with backToLocal and
                        // scaleFactor and written now, while full mode keeps it scaled for the
                        // conversion. Before writing, edges and vertices that report a subdivision
                        // crease get the SubDCornerBitFlag.
                        if (mode != "full")
                        {
                            fromArray.Transform(backToLocal, scaleFactor);

                            IwTArray<IwPolyEdge> edgesOut = fromArray.GetPolyEdges();
                            IwTArray<IwPolyVertex> vertsOut = fromArray.GetPolyVertices();
                            foreach (IwPolyEdge edge in edgesOut)
                            {
                                double crv;
                                if (edge.IsSubDCrease(out crv))
                                {
                                    edge.SetFlag(ListNodeBitFlags.SubDCornerBitFlag);
                                }
                            }
                            foreach (IwPolyVertex vert in vertsOut)
                            {
                                double crv;
                                if (vert.IsSubDCrease(out crv))
                                {
                                    vert.SetFlag(ListNodeBitFlags.SubDCornerBitFlag);
                                }
                            }

                            fromArray.WriteToFile(polyOutFile, IwFileType.BinaryFileType, true, 48);
                        }

                        stepTimer.ShowAndReStart("rest");

                        totalTimer.ShowAndReStart("Preproc");

                        Console.WriteLine("Poly output: {0}", polyOutFile);
                    }

                    if (brepOutFile != null)
                    {
                        // Conversion stage: builds subdivision tweak tables on quadPoly, converts
                        // it to a brep, measures that brep against the original solid, then writes
                        // the mesh, poly, tweak table and brep. In subdtobrep mode nothing was
                        // produced in this run, so the offset poly is read from -out, the quad
                        // poly from -poly, and no rescaling applies.
                        if (mode == "full" || mode == "subdtobrep")
                        {
                            PointSampler sampler = new PointSampler();
                            sampler.Context = context;

                            Console.WriteLine("Converting subdivision poly to brep");

                            if (outMesh == null)
                            {
                                // The poly read here replaces OffsetPoly in the shared context,
                                // and the mesh made from it becomes the reference geometry for the
                                // tweak tables.
                                sampler.Context.Shelling.OffsetPoly = IwPolyBrep.ReadFromFile(outFile, IwFileType.BinaryFileType);
                                outMesh = sampler.Context.Shelling.OffsetPoly.CreateMeshStructureFromPolyBrep(true, true);
                                outMesh.CreateOneToOneNormalPointMapping();
                            }

                            if (quadPoly == null)
                            {
                                quadPoly = IwPolyBrep.ReadFromFile(polyOutFile, IwFileType.BinaryFileType);
                            }

                            // offsetTolerance is a hundredth of the quad size and is used only by
                            // the offset tweak-table branch.
                            double offsetTolerance = sampler.Context.Shelling.QuadSizeAbsolute / 100.0;

                            // All vertices are constrained again. The precise branch keeps this
                            // flag, while the offset branch clears it after building its table.
                            foreach (IwPolyVertex pv in quadPoly.GetPolyVertices())
                            {
                                pv.IsConstrainedToReference = true;
                            }

                            Dictionary<IwPolyVertex, IwVector3d> convergePoints = IwSSExec.GetPreciseConvergePoints(quadPoly, true);
                            bool bShowProgress = true;
                            IwProgressPrinter progressPrinter = new IwProgressPrinter();

                            Console.WriteLine("Building tweak tables");

                            // Both parent sets are filled from flags on quadPoly, and the
                            // reference geometry wraps outMesh; all of them feed only the precise
                            // tweak tables.
                            HashSet<IIdentifiable> constrainedParents = new HashSet<IIdentifiable>();
                            IwSSExec.GetParentsWithConstraintFlags(quadPoly, ref constrainedParents);
                            HashSet<IIdentifiable> openEdgeParents = new HashSet<IIdentifiable>();
                            IwSSExec.GetParentsWithMeshOpenEdgeConstraintFlags(quadPoly, ref openEdgeParents);
                            IwMeshClassReferenceGeometryContainer referenceGeometry = new IwMeshClassReferenceGeometryContainer(outMesh);

                            IwSubdivisionTweakerVersion2 customSubdTweak = new IwSubdivisionTweakerVersion2();

                            // A level of 0 or more builds precise constraint tables at that level
                            // and then raises the conversion level: 0 becomes 1, and 1 becomes 2
                            // when the target edge length exceeds 0.5. For example, -subd 1 -edge
                            // 0.8 converts at level 2, while -subd 3 stays at 3. A negative level
                            // builds offset tables from level 1 and converts at level 1.
                            if (subdLevel >= 0)
                            {
                                customSubdTweak = (IwSubdivisionTweakerVersion2)IwSSExec.CreatePreciseBrepConstraintTweakTables(subdLevel, subdLevel, 0.001, true, null, 15, quadPoly,
                                    IwSubdivisionSurfaceType.WrappedQuadTriMesh, convergePoints, null, null, constrainedParents, referenceGeometry, openEdgeParents);
                                IwSSExec.SetupMaterialIDAndRemoveTweaks(quadPoly, customSubdTweak, IwSubdivisionSurfaceType.WrappedQuadTriMesh, subdLevel, true, true);

                                if (subdLevel == 0)
                                {
                                    subdLevel = 1;
                                }
                                else if (subdLevel == 1 && targetEdgeLength > 0.5)
                                {
                                    subdLevel = 2;
                                }
                            }
                            else
                            {
                                subdLevel = 1;
                                customSubdTweak = (IwSubdivisionTweakerVersion2)IwSSExec.UpdateOffsetTweakTableFromStartLevel(sampler.Context.Shelling.OriginalBrep.Tolerance, subdLevel, subdLevel, 3, quadPoly,
                                    IwSubdivisionSurfaceType.WrappedQuadTriMesh, shellOffsetDistance, offsetTolerance, thicken, sampler.Context.Shelling.OriginalBrep, sampler.Context.Shelling.TessellatedMesh);
                                IwSSExec.SetupMaterialIDAndRemoveTweaks(quadPoly, customSubdTweak, IwSubdivisionSurfaceType.WrappedQuadTriMesh, subdLevel, false, false);

                                foreach (IwPolyVertex pv in quadPoly.GetPolyVertices())
                                {
                                    pv.IsConstrainedToReference = false;
                                }

                                subdLevel = 1;
                            }

                            SymmetryDescription symmetry = new SymmetryDescription(IwSymmetryType.NoSymmetry);
                            IwBrep OutputBrep = null;
                            IwSubDToBrepTags brepTags = null;
                            // The conversion uses Catmull-Clark subdivision at subdLevel with the
                            // tweak table built above; the brep and its tags come back through out
                            // parameters.
                            IwSubDConversionInterface.ConvertSubDMeshToBrep(quadPoly, customSubdTweak, false, null, null, null, subdLevel, 0,
                                IwSubdivisionSurfaceType.PixarCatmulClark, symmetry, false, false, true, 0.0, true, true, true, bShowProgress, true, progressPrinter, out OutputBrep, out brepTags);

                            // Lamina edges left by the conversion trigger a sewing pass at a
                            // hundred times the brep's tolerance, set to make a manifold solid and
                            // to split edges at vertices.
                            IwTArray<IwEdge> laminaEdges = new IwTArray<IwEdge>();
                            OutputBrep.GetLaminaEdges(laminaEdges);
                            if (laminaEdges.Size > 0)
                            {
                                IwSew sewOperation = new IwSew(new IwSewCallBack(), OutputBrep.Tolerance * 100, true);
                                var po = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
                                sewOperation.m_bMakingManifoldSolid = true;
                                sewOperation.m_bSplitEdgesWithVertices = true;
                                sewOperation.DoSewing(OutputBrep, po, null, null, out _, out _, out _, out _, false);
                            }

                            IwTArray<IwFace> OutputFaces = OutputBrep.GetFaces();

                            // The sample arrays must exist before sampling, because CollectSamples
                            // appends to them and locks on SamplePoints.
                            sampler.SamplePoints = new IwTArray<IwVector3d>();
                            sampler.SampleValues = new IwTArray<double>();

                            // Editing is turned off on the original brep before the parallel point
                            // solves query it.
                            sampler.Context.Shelling.OriginalBrep.EditingEnabled = false;

                            // Faces are sampled in parallel, so the order of appended values
                            // varies between runs; min, max and mean do not depend on that order.
                            Parallel.ForEach(OutputFaces, sampler.CollectSamples);

                            // minDist starts at a very large value so that the first sample
                            // replaces it.
                            double minDist = 1.7976931348623158e+307;
                            double maxDist = 0;
                            double accDist = 0.0;

                            foreach (var dist in sampler.SampleValues)
                            {
                                if (dist < minDist)
                                {

                                    minDist = dist;
                                }
                                if (dist > maxDist)
                                {

                                    maxDist = dist;
                                }
                                accDist += dist;
                            }

                            // The statistics are converted back to input units with scaleFactor.x;
                            // a scaled average of 0.04 with scaleFactor 2.5 prints as 0.1. With no
                            // samples, the division is 0/0 and the average prints NaN.
                            double aveDist = accDist / sampler.SampleValues.Size;
                            aveDist = aveDist * scaleFactor.x;
                            minDist = minDist * scaleFactor.x;
                            maxDist = maxDist * scaleFactor.x;

                            Console.WriteLine("Difference distance values Min: {0}  Ave: {1}  Max: {2}", minDist, aveDist, maxDist);

                            // The manifold check here is skipped when -distonly or -thicken is
                            // set.
                            if (!(distOnly || thicken))
                            {
                                if (OutputBrep.IsManifoldSolid() == false)
                                {
                                    Console.WriteLine("OutputBrep is not solid manifold");
                                }
                            }

                            Console.WriteLine("OutputBrep {0} ", OutputBrep.ToString());

                            // Each output is transformed back just before its own write; outMesh
                            // and quadPoly are written only when their paths were given.
                            outMesh.Transform(backToLocal, scaleFactor);

                            if (outFile != null)
                            {
                                outMesh.WriteToFile(outFile, IwFileType.BinaryFileType, true);
                            }

                            quadPoly.Transform(backToLocal, scaleFactor);

                            if (polyOutFile != null)
                            {
                                quadPoly.WriteToFile(polyOutFile, IwFileType.BinaryFileType, true, 48);

                                // The tweak table is scaled by the same factor as the poly, and
                                // its file name is the poly path with a fixed suffix appended.
                                customSubdTweak.Scale(scaleFactor.x);

                                customSubdTweak.WriteToFile(polyOutFile + "_customsubtweak.tekbin", false);
                            }

                            // With both -distonly and -thicken set, the original solid is combined
                            // into the result, and lamina edges are connected within eight times
                            // the scaled shell distance (a distance of -2 gives 16). Both breps
                            // are still in the same scaled space when this runs.
                            if (distOnly && thicken)
                            {
                                OutputBrep.MergeBrep(sampler.Context.Shelling.OriginalBrep, IwMergeOperationType.CombineOnly, 0, true);
                                OutputBrep.ConnectLaminaEdges(Math.Abs(sampler.Context.Shelling.ShellDistance) * 8);
                                if (OutputBrep.IsManifoldSolid() == false)
                                {
                                    Console.WriteLine("OutputBrep is not solid manifold");
                                }
                            }

                            OutputBrep.Transform(backToLocal, scaleFactor);

                            // The brep is written last, after the same backToLocal and scaleFactor
                            // transform as the other outputs.
                            OutputBrep.WriteToFile(brepOutFile, IwFileType.BinaryFileType, true);

                            Thread.Sleep(1000);
                        }
                    }

                    return;
                }
                catch
                {
                    // Any exception thrown from the key check onward ends here. The message is
                    // printed and, when -poly was given, also written to a .err file beside the
                    // poly output; the exception itself is not shown.
                    Console.WriteLine("This executable can only be ran on systems that have been internally configured to support it ");

                    if (polyOutFile != null)
                    {
                        StreamWriter errorWriter = new StreamWriter(Path.ChangeExtension(polyOutFile, ".err"), false);
                        errorWriter.WriteLine("This executable can only be ran on systems that have been internally configured to support it ");
                        errorWriter.Close();
                    }
                    return;
                }
                finally
                {
                    // Closes the log on every path out of the inner try, including its early
                    // returns.
                    if (logWriter != null)
                    {
                        logWriter.Close();
                    }
                }
            }
            finally
            {
                // Restores the caller's culture on every exit, including exceptions thrown while
                // parsing arguments.
                Thread.CurrentThread.CurrentCulture = previousCulture;
            }
        }

        #endregion 

        /// <summary>
        /// Holds the single IwShellingExec shared by the pipeline stages and PointSampler; Main
        /// assigns Shelling before any stage reads it.
        /// </summary>
        private sealed class ShellingContext
        {
            public IwShellingExec Shelling;
        }

        /// <summary>
        /// Gathers, across parallel calls, the distance from points on converted brep faces to the
        /// original brep. Context, SamplePoints and SampleValues must be set before CollectSamples
        /// runs.
        /// </summary>
        private sealed class PointSampler
        {
            /// <summary>
            /// SamplePoints also serves as the lock guarding both arrays, so it must not be
            /// replaced while sampling runs.
            /// </summary>
            public IwTArray<IwVector3d> SamplePoints;
            public IwTArray<double> SampleValues;
            public ShellingContext Context;

            /// <summary>
            /// Samples one face at every pair of its U and V knots; 4 U knots and 5 V knots give 20
            /// points. Each point is solved for its single nearest location on the original brep,
            /// and the solution value is taken as the distance. Results go into local arrays first,
            /// so the lock is taken only once per face.
            /// </summary>
            internal void CollectSamples(IwFace face)
            {
                IwTArray<double> uKnots = new IwTArray<double>();
                IwTArray<double> vKnots = new IwTArray<double>();
                // Each call has its own solution array, so parallel calls do not share solver
                // output.
                IwSolutionArray sarray = new IwSolutionArray(5);
                IwTArray<IwVector3d> tempZeroDErrPoints = new IwTArray<IwVector3d>();
                IwTArray<double> tempDiff = new IwTArray<double>();

                IwSurface os = face.Surface;
                os.GetKnots(IwSrfParamType.UDirection, uKnots);
                os.GetKnots(IwSrfParamType.VDirection, vKnots);

                for (int u = 0; u < uKnots.Size; u++)
                {
                    double uu = uKnots[u];
                    for (int v = 0; v < vKnots.Size; v++)
                    {
                        double vv = vKnots[v];
                        IwVector2d point2d = new IwVector2d(uu, vv);
                        IwVector3d point3d = new IwVector3d();
                        os.EvaluatePoint(point2d, out point3d);
                        IwTopologySolver.BrepPointSolve(Context.Shelling.OriginalBrep, point3d, IwSolverOperationType.Minimize, IwSolutionRequestedType.SingleMinimum, Context.Shelling.OriginalBrep.Tolerance, 1.7976931348623158e+307, null, sarray);
                        // A point with no solution raises the assertion and is left out of both
                        // arrays, so points and values stay paired by index.
                        if (sarray.Size == 0)
                        {
                            IwAssert.Fails();
                        }
                        else
                        {
                            IwSolution sol = sarray[0];
                            double dist = sol.m_vStart.m_dSolutionValue;

                            tempZeroDErrPoints.Add(point3d);
                            tempDiff.Add(dist);
                        }
                    }
                }

                // A face that produced no sample skips the lock entirely.
                if (tempZeroDErrPoints.Size > 0)
                {
                    lock (SamplePoints)
                    {
                        SamplePoints.Append(tempZeroDErrPoints);
                        SampleValues.Append(tempDiff);
                    }
                }
            }
        }
    }
}
