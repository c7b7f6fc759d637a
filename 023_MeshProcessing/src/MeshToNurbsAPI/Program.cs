/*
 * Command-line front end that turns a boundary-representation solid or a triangle mesh into a
 * shelled or offset result. It goes through an offset point-cloud mesh, a quad-wrapped subdivision
 * mesh and a NURBS brep, or it runs one of several standalone mesh utilities. Main parses flags,
 * checks the key code, and dispatches on the -t conversion type. DecimateMesh, PointCloud,
 * OffsetMesh and SmoothMesh return early through their helper methods. Full, OffsetMeshOnly,
 * OffsetPreview, QuadWrapOnly and QuadToBrepOnly instead run some or all of three stages in order:
 * offset, quad wrap, brep conversion. These stages share one IwShellingExec, the current mesh and
 * quad wrap, and a centering and scaling transform that is applied on entry and undone before each
 * file is written. The remaining static helpers read, draw and skin rings of points into a
 * tooth-shaped brep and are not reached from Main.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Performance;

namespace MeshToNurbsAPI
{
    /// <summary>
    /// Static container for the entry point and its helpers. Nothing here holds state between calls
    /// apart from the objects that Main builds locally and passes along.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Main restores the thread culture in its outer finally. Every other failure inside the
        /// inner try is caught, logged to the console and written to an error file, so the process
        /// never ends by throwing from the conversion code.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // The old culture is saved so the outer finally can put it back after the work runs
            // under en-US.
            CultureInfo oldCulture = Thread.CurrentThread.CurrentCulture;
            // double.TryParse without a culture argument uses the current culture, so forcing
            // en-US means "-d 0.5" always reads the dot as a decimal point. The same holds for the
            // numbers written into the log.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

            try
            {
                // Registers the attribute reader callback on the brep reader before any file is
                // read. Every ReadFromFile call below relies on it already being set.
                IwBrepData.DirectAttributeReaderEvent = new IwBrepData.DirectAttributeReaderCallback(IwPolyBrep.DirectAttributeReader);

                String conversionType = null;
                String inputBrepFileName = null;
                String inputShellFacesFileName = null;
                String inputMeshOffsetFileName = null;
                String inputQuadWrapFileName = null;
                String outputBrepFileName = null;
                String keyCode = null;
                // Defaults used when a flag is absent. A flag whose value fails to parse ends up
                // as 0, because TryParse writes 0 into its out parameter on failure.
                double quadSizePercent = 1.0;
                double offsetDistance = 1.0;
                double clearenceDistance = 1.0;
                // -1 means no shrink wrap. The brep conversion stage tests shrinkWrapLevel >= 0 to
                // choose between the two tweak-table builders.
                int shrinkWrapLevel = -1;
                bool notClosedSolidFlag = false;
                bool thickenFlagOnly = false;
                bool followBoundaryFlag = false;
                double creaseAngle = 0;

                // Fewer than four arguments cannot hold both -t and -k with their values. The
                // usage text is printed and the window is kept open for 20 seconds before
                // returning.
                if (args.Length < 4)
                { 
                    Console.WriteLine("Num Args = {0}", args.Length);
                    for (int i = 0; i < args.Length; i++)
                        Console.WriteLine("Arg[{0}] = {1}", i, args[i]);

                    Console.WriteLine("The following arguments are required for ShellingAPI.exe");
                    Console.WriteLine("-t <conversion type> -- Full, OffsetMeshOnly, QuadWrapOnly, QuadToBrepOnly, OffsetPreview");
                    Console.WriteLine("-i <\"input file brep\">  -- input file brep file for shelling in IwBrep binary file format or input mesh file for OffsetOnly");
                    Console.WriteLine("-f <\"input file shell faces\"> -- input brep file which contain faces in original file to shell - if NULL it is offset not shell");
                    Console.WriteLine("-m <\"input/output file offset mesh file\"> -- output IwMesh binary file produced by point cloud offset - if NULL it is not saved");
                    Console.WriteLine("-w <\"output file quad wrapped mesh\"> -- output is a IwPoly binary file produced by quad wrap of mesh offset - if NULL it is not saved and if shell brep is null it is not run");
                    Console.WriteLine("-o <\"output file shelled brep\"> -- output is a IwBrep binary file produced by conversion of quads - if NULL it is not saved and conversion not run");
                    Console.WriteLine("-d <shell distance> -- positive or negative absolute shell distance");
                    Console.WriteLine("-c <clearance distance> -- clearance distance absolute used to prevent small thin parts");
                    Console.WriteLine("-a <crease angle> -- crease angle to be used if doing quad wrap only");
                    Console.WriteLine("-q <quad size percent> -- the percentage size of the quads to produce when using quad wrap");
                    Console.WriteLine("-s <shrink wrap level> -- the number of levels used to shrink wrap quad mesh before conversion - if not input defaults not shrink wrapping");
                    Console.WriteLine("-n this flag indicates we are trying to make an open shell not a closed solid");
                    Console.WriteLine("-b if this flag is set we will try to follow the open edges along the applicable when doing quad wrap only");
                  
                    Thread.Sleep(20000);
                    return;
                }

                // Each flag that takes a value reads args[i + 1] and then advances i past it. Bare
                // flags (-n, -b, -l) only set a boolean, and unrecognised tokens are skipped.
                for (int i = 0; i < args.Length; i++)
                {
                    String s = args[i];
                    if (s == "-i")
                    {
                        // A flag given twice keeps the later value, since each match simply
                        // overwrites the variable.
                        inputBrepFileName = args[i + 1];
                        i++;
                    }
                    else if (s == "-k")
                    {
                        keyCode = args[i + 1];
                        i++;
                    }
                    else if (s == "-t")
                    {
                        conversionType = args[i + 1];
                        i++;
                    }
                    else if (s == "-f")
                    {
                        inputShellFacesFileName = args[i + 1];
                        i++;
                    }
                    else if (s == "-m")
                    {
                        inputMeshOffsetFileName = args[i + 1];
                        i++;
                    }
                    else if (s == "-w")
                    {
                        inputQuadWrapFileName = args[i + 1];
                        i++;
                    }
                    else if (s == "-o")
                    {
                        outputBrepFileName = args[i + 1];
                        i++;
                    }
                    else if (s == "-q")
                    {
                        // The percentage value is passed straight into IwShellingExec and the
                        // decimation and point-cloud helpers, each of which works out its own
                        // absolute size from it.
                        double.TryParse(args[i + 1], out quadSizePercent);
                        i++;
                    }
                    else if (s == "-d")
                    {
                        double.TryParse(args[i + 1], out offsetDistance);
                        i++;
                    }
                    else if (s == "-c")
                    {
                        double.TryParse(args[i + 1], out clearenceDistance);
                        i++;
                    }
                    else if (s == "-a")
                    {
                        double.TryParse(args[i + 1], out creaseAngle);
                        i++;
                    }
                    else if (s == "-s")
                    {
                        // With -s, 0 or more selects the precise constraint tweak-table path
                        // during brep conversion. Leaving -s out keeps -1 and selects the offset
                        // tweak-table path.
                        int.TryParse(args[i + 1], out shrinkWrapLevel);
                        i++;
                    }
                    else if (s == "-n")
                        notClosedSolidFlag = true;
                    else if (s == "-b")
                        followBoundaryFlag = true;
                    else if (s == "-l")
                        thickenFlagOnly = true;
                }

                // Echoes the full command line before any redirection happens, so it always
                // reaches the real console.
                Console.Write("ShellingAPI.exe ", args.Length);
                for (int i = 0; i < args.Length; i++)
                    Console.Write("{0} ", args[i]);

                Console.WriteLine("");

                System.IO.StreamWriter stdOut = null;

                // The -l flag together with -w sends all later console output into a .Log file.
                // That file sits beside the quad wrap file and has the same base name.
                if (thickenFlagOnly && inputQuadWrapFileName != null)
                {
                    // ChangeExtension replaces the quad wrap file's extension. For example,
                    // "part.IwPoly" becomes "part.Log", and the false argument overwrites an
                    // existing log.
                    stdOut = new System.IO.StreamWriter(System.IO.Path.ChangeExtension(inputQuadWrapFileName, "Log").ToString(), false);
                }

                try
                {
                    // From here on, Console output goes to the log file when one was opened. The
                    // inner finally closes that writer on every exit path, early returns included.
                    if (stdOut != null)
                        Console.SetOut(stdOut);

                    // A missing -k value and a code rejected by IsValidCode both stop the run
                    // before any geometry work starts.
                    if (keyCode == null ||  !GenerateExternalKeyCode.IsValidCode(keyCode) )
                    {
                        Console.WriteLine("INVALID KEY CODE - ABORTING");
                        Console.WriteLine("******************ERROR Conversion FAILS!");
                        if (stdOut != null)
                            stdOut.Close();
                        Thread.Sleep(3000);
                        return;
                    }

                    // Sets up the brep cache before any geometry is created. The object is not
                    // kept, so the constructor alone does the work.
                    new IwCacheMgrBrep(5000, 5000, 5000, 1000);

                    // The four utility modes each run one helper and return. None of them uses the
                    // shelling stages below, and the inner finally still closes the log writer.
                    if (conversionType == "DecimateMesh")
                    {
                        DecimateMesh(inputBrepFileName, inputMeshOffsetFileName, quadSizePercent);
                        return;
                    }
                    else if (conversionType == "PointCloud")
                    {
                        PointCloudToMesh(inputBrepFileName, inputMeshOffsetFileName, quadSizePercent);
                        return;
                    }
                    else if (conversionType == "OffsetMesh")
                    {
                        OffsetMesh(inputBrepFileName, inputMeshOffsetFileName, offsetDistance, clearenceDistance, quadSizePercent, shrinkWrapLevel);
                        return;
                    }
                    else if (conversionType == "SmoothMesh")
                    {
                        // SmoothMesh receives -c as the centroid standard deviation and -q as the
                        // normal standard deviation. For example, "-c 0.3 -q 0.8" smooths with 0.3
                        // and 0.8.
                        SmoothMesh(inputBrepFileName, inputMeshOffsetFileName, clearenceDistance, quadSizePercent, shrinkWrapLevel);
                        return;
                    }

                    // An open Full shell always follows the boundary. The flag then sets
                    // exec.Thicken and, together with -n, makes the conversion stage merge the
                    // original brep back into the result.
                    if (conversionType == "Full" && notClosedSolidFlag)
                        followBoundaryFlag = true;

                    // Builds a parameter summary in one string so it reaches the console or log as
                    // a single block.
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("ShellingAPI.exe");
                    sb.AppendLine();
                    sb.AppendFormat("Conversion Type:  {0}", conversionType);
                    sb.AppendLine();
                    sb.AppendFormat("Input Brep File:  {0}", inputBrepFileName);
                    sb.AppendLine();
                    sb.AppendFormat("Input Shell Faces File:  {0}", inputShellFacesFileName);
                    sb.AppendLine();
                    sb.AppendFormat("Output/Input Mesh Offset File:  {0}", inputMeshOffsetFileName);
                    sb.AppendLine();
                    sb.AppendFormat("Output/Input Quad Wrap File:  {0}", inputQuadWrapFileName);
                    sb.AppendLine();
                    sb.AppendFormat("Output Shelled Brep File:  {0}", outputBrepFileName);
                    sb.AppendLine();
                    sb.AppendFormat("Shell Distance = {0}", offsetDistance);
                    sb.AppendLine();
                    sb.AppendFormat("Clearence Distance = {0}", clearenceDistance);
                    sb.AppendLine();
                    sb.AppendFormat("Crease Angle = {0}", creaseAngle);
                    sb.AppendLine();
                    sb.AppendFormat("Quad Size Percent = {0}", quadSizePercent);
                    sb.AppendLine();
                    sb.AppendFormat("Shrink Wrap Level = {0}", shrinkWrapLevel);
                    sb.AppendLine();
                    sb.AppendFormat("Not Closed Solid Flag = {0}", notClosedSolidFlag);
                    sb.AppendLine();
                    sb.AppendFormat("Follow Boundary Flag = {0}", followBoundaryFlag);
                    sb.AppendLine();

                    Console.Write(sb.ToString() );

                    // These three values carry data between stages. targetMesh is filled by the
                    // offset stage or read later. transformAxis and scaleVector stay at identity
                    // until a stage rescales its input, and they are used to map every written
                    // result back to input units.
                    IwMesh targetMesh = null;
                    IwAxis2Placement transformAxis = IwAxis2Placement.Identity;
                    IwVector3d scaleVector = new IwVector3d(1, 1, 1);

                    // The brep is attached later, once it has been read and scaled. The shell
                    // distance given here is the unscaled one and is overwritten by the scaled
                    // value in the offset stage.
                    IwShellingExec exec = new IwShellingExec(null, offsetDistance, quadSizePercent, shrinkWrapLevel) { Tracker = new IwProgressPrinter() };
                    if (followBoundaryFlag)
                        exec.Thicken = true;

                    // do the offset of the brep file if it exists
                    if (conversionType == "Full" || conversionType == "OffsetMeshOnly" || conversionType == "OffsetPreview")
                    {
                        // Offset stage, run for Full, OffsetMeshOnly and OffsetPreview. It reads
                        // the brep, normalises its size, works out which side is outward, builds
                        // offset surfaces, and produces a triangle mesh offset by the shell
                        // distance.
                        Console.WriteLine("1 - started - Shell Brep Input File Reading {0}", inputBrepFileName);

                        IwBrep originalBrep = new IwBrep();
                        originalBrep.ReadFromFile(inputBrepFileName, IwFileType.BinaryFileType, false);
                        IwExtent3d boundingBox = new IwExtent3d();
                        boundingBox.Init();
                        originalBrep.CalculateBoundingBox(ref boundingBox);
                        var diagVector = boundingBox.DiagonalVector;
                        double maxDimension = diagVector.MaxDimension;

                        // we scale the brep so that offsetting uses reasonable numerical values for determining valid R1R2 bounds and tolerances.
                        // We do not want to make our bodies to small since the tolerances become so small we get too much floating
                        // point error. Don't want them too big becuased we want to work with reasonable sizes for default tolerances

                        const double modelScale = 100;
                        // Scales so the largest bounding-box side becomes 100. For example, a part
                        // 250 units across gets siteScale 0.4, and scaleVector becomes 2.5 in each
                        // axis to undo it when results are written.
                        double siteScale = modelScale / maxDimension;
                        IwVector3d xformScale = new IwVector3d(siteScale, siteScale, siteScale);
                        scaleVector = new IwVector3d(1.0 / siteScale, 1.0 / siteScale, 1.0 / siteScale);

                        // The box center is scaled and then negated, so the scaled model is
                        // centered on the origin. transformAxis holds the unscaled center, and
                        // applying it with scaleVector later restores the original position and
                        // size.
                        IwVector3d centroid = boundingBox.Evaluate(0.5, 0.5, 0.5);
                        centroid *= siteScale;
                        IwAxis2Placement centeringTransform = new IwAxis2Placement(-centroid);
                        transformAxis = new IwAxis2Placement(centroid / siteScale);
                        originalBrep.Transform(centeringTransform, xformScale);
                        originalBrep.ShrinkGeometry();

                        // create only the U,V header of the UVTrimCurve. We will transform the map only curves when we wish to use them later instead
                        // of transforming every single time

                        IwTrimmingTools.ClearUVTrimCurves(originalBrep);
                        // Clearing before creating leaves each face with exactly one set of UV
                        // trim curves after the transform just applied.
                        IwTrimmingTools.CreateUVTrimCurves(originalBrep);

                        IwBrep shellFacesBrep = null;
                        IwTArray<IwFace> originalFacesToShell = null;

                        // The optional -f brep lists the faces to shell. It gets the same
                        // centering and scaling as the main brep so that its faces line up
                        // geometrically with their matches in the original brep.
                        if (inputShellFacesFileName != null)
                        {
                            shellFacesBrep = new IwBrep();
                            shellFacesBrep.ReadFromFile(inputShellFacesFileName, IwFileType.BinaryFileType, false);
                            shellFacesBrep.Transform(centeringTransform, xformScale);
                            shellFacesBrep.ShrinkGeometry();
                            originalFacesToShell = IwShellingExec.FindFaceCoincidences(originalBrep, shellFacesBrep);
                            Console.WriteLine("1.5 - Read shell faces {0}", inputShellFacesFileName);
                        }

                        // Distances are converted into the scaled space. With siteScale 0.4, a -d
                        // of 2 becomes 0.8, and that value is what exec uses from now on.
                        offsetDistance *= siteScale;
                        clearenceDistance *= siteScale;
                        exec.ShellDistance = offsetDistance;
                        exec.ClearanceDistance = clearenceDistance;
                        exec.OriginalBrep = originalBrep;

                        // find the inward or outward pointing faces using the blueprint we made earlier
                        HashSet<IwFaceuse> outwardFaceuses = new HashSet<IwFaceuse>();

                        // If the read brep is not a closed manifold solid, it is first sewn into
                        // one in parallel across all processors. The sew results are not examined.
                        if (!exec.OriginalBrep.IsManifoldSolid())
                        {
                            ParallelOptions parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
                            IwSew.SewIntoSolid(exec.OriginalBrep, parallelOptions, out bool sewResult, out int sewNumber, out double sewInputMaxGap, out double sewResultingMaxGap);
   
                        }

                        if (originalFacesToShell != null)
                        {
                            // Only an inward shell (negative distance) with at least one matched
                            // face extrudes those faces outward by |distance| plus four quad
                            // sizes. For example, a distance of 0.8 with a quad size of 0.5
                            // extrudes by 2.8.
                            if ( offsetDistance < 0 && originalFacesToShell.Size > 0)
                            {
                                exec.OriginalBrep.EditingEnabled = true;
                                exec.OriginalBrep.ExtrudeOffsetFaces(originalFacesToShell, Math.Abs(exec.ShellDistance) + exec.QuadSizeAbsolute * 4);
                                Console.WriteLine("Extrude Offset Faces");


                                // The extrusion can open the solid, so manifoldness is checked and
                                // sewing is repeated.
                                if (!exec.OriginalBrep.IsManifoldSolid())
                                {
                                    ParallelOptions parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
                                    IwSew.SewIntoSolid(exec.OriginalBrep, parallelOptions, out bool sewResult, out int sewNumber, out double sewInputMaxGap, out double sewResultingMaxGap);
                                }
                            }
                        }

                        // Picks the outward side of each face. A brep that is still not a manifold
                        // solid treats every face's upward side as outward. A manifold one uses
                        // the faceuses of the shells that bound the infinite region, meaning the
                        // side that faces out of the solid.
                        if(!exec.OriginalBrep.IsManifoldSolid())
                        { 
                        foreach (IwFace face in exec.OriginalBrep.GetFaces())
                                outwardFaceuses.Add(face.UpwardFaceuse);
                        if (!notClosedSolidFlag)
                            Console.WriteLine("**************************** Not a Manifold Solid after Extrude Offset Faces *******************************");
                        }
                        else
                        { 
                        // The same array is refilled for each shell before its entries are copied
                        // into the set.
                        IwTArray<IwFaceuse> faceuses = new IwTArray<IwFaceuse>();
                        foreach (IwShell shell in exec.OriginalBrep.InfiniteRegion.GetShells())
                        {
                            shell.GetFaceuses(faceuses);
                            foreach (IwFaceuse fu in faceuses)
                                outwardFaceuses.Add(fu);
                        }
                        }

                        // One offset surface is made per underlying surface. When several faces
                        // share a surface, the first face met decides the sign of the offset for
                        // all of them.
                        IwTArray<IwFace> origFaces = originalBrep.GetFaces();
                        exec.OffsetSurfaces.Clear();
                        foreach (IwFace face in origFaces)
                        {
                            double offsetDistToUse = exec.ShellDistance;
                            IwSurface origSurface = face.Surface; // preserve the surface by only making surface once per surface
                            if (exec.OffsetSurfaces.ContainsKey(origSurface))
                                continue;


                            // Faces whose upward side is not outward offset in the opposite
                            // direction. This way a positive distance always moves the skin
                            // outward on both kinds of face.
                            if (!outwardFaceuses.Contains(face.UpwardFaceuse))
                                offsetDistToUse = -offsetDistToUse;


                            IwOffsetSurface offsetSurface = new IwOffsetSurface(offsetDistToUse, origSurface, false);
                            // we need to save this surface to keep it from deleting
                            exec.OffsetSurfaces.Add(origSurface, offsetSurface);
                        }

                         
                        Console.WriteLine("Start Building Tessellated Poly {0}", exec.OriginalBrep);
                        // The tessellated poly must exist before BuildOffsetPoly, which the face
                        // count printed next reports on.
                        exec.BuildTessellatedPoly();

                        Console.WriteLine("Done Building Tessellated Poly - #Faces= {0}", exec.TessellatedPoly.GetNumberPolyFaces());

                        // the aggressive offset that gets us a new poly that looks better than the original
                        exec.BuildOffsetPoly();

                        // Working on the intermediate offset, this call rebuilds OffsetPoly from a
                        // point cloud. OffsetPreview passes offsetOnlyFlag true. The lift-off
                        // distance is 1% of the scaled shell distance: 0.8 gives 0.008.
                        Console.WriteLine("Done Building Imtermediate Offset Poly - #Faces= {0}", exec.OffsetPoly.GetNumberPolyFaces());

                        // false and true means leave shell size from the offset in tact and dont give option for keeping things insdie model
                        bool offsetOnlyFlag = false;
                        if (conversionType == "OffsetPreview")
                            offsetOnlyFlag = true;

                        double liftOffDistance = Math.Abs(exec.ShellDistance) / 100.0;

                        exec.PointCloudOffsetCreation(followBoundaryFlag, offsetOnlyFlag, false, 0, liftOffDistance);


                        Console.WriteLine("Done Point Cloud Offset to create Offset Poly - #Faces = {0}", exec.OffsetPoly?.GetNumberPolyFaces());

                        IwPolyBrep offsetPoly = exec.OffsetPoly;

                        // PointCloudOffsetCreation could leave OffsetPoly null.
                        if (offsetPoly == null)
                        {
                            // A null OffsetPoly means the point-cloud step failed. The run ends
                            // here with no output file, and the finally blocks still run.
                            Console.WriteLine("Unable to create offset poly");
                            return;
                        }

                        int numFixedTri;
                        // The triangulation is repaired before the poly becomes a mesh. The mesh
                        // built next keeps vertex normals for the quad wrap that follows.
                        exec.OffsetPoly.FixTriangulation(out numFixedTri);

                        // convert the poly to mesh
                        // must have vertex normals for the next part - quad wrapping using cubic hermite
                        targetMesh = offsetPoly.CreateMeshStructureFromPolyBrep(true, true);

                        // The two offset-only modes move the mesh back to input units and write it
                        // to the -m file. Later stages then skip, because they need Full,
                        // QuadWrapOnly or QuadToBrepOnly.
                        if (conversionType == "OffsetMeshOnly" || conversionType == "OffsetPreview")
                        {
                            targetMesh.Transform(transformAxis, scaleVector);
                            targetMesh.WriteToFile(inputMeshOffsetFileName, IwFileType.BinaryFileType, true, IwMesh.CurrentVersion);
                        }
                    }

                    // Set either by the quad wrap stage or, in QuadToBrepOnly, by reading the -w
                    // file during conversion.
                    IwPolyBrep quadWrapResult = null;

                    // Quad wrap stage. In Full it wraps the scaled offset mesh just built. In
                    // QuadWrapOnly it reads one or more meshes from -m, normalises them together,
                    // and wraps each one.
                    if (conversionType == "Full" || conversionType == "QuadWrapOnly")
                    {
                        HiPerfTimer totalTimer = new HiPerfTimer();
                        totalTimer.Start();
                        HiPerfTimer smallTimer = new HiPerfTimer();
                        smallTimer.Start();

                        IwTArray<IwMesh> targetMeshArray = new IwTArray<IwMesh>();

                        // A null targetMesh means the offset stage did not run. The -m name is
                        // then examined by substring. A name containing "IwMesh" is read as a
                        // native mesh before the .obj and .stl tests are tried, and a name that
                        // matches none of them leaves the array empty.
                        if (targetMesh == null)
                        {
                            if (inputMeshOffsetFileName.Contains("IwMesh"))
                            {
                                targetMesh = IwMesh.ReadFromFile(inputMeshOffsetFileName, IwFileType.BinaryFileType);
                                targetMeshArray.Add(targetMesh);
                            }
                            else if (inputMeshOffsetFileName.Contains(".obj") || inputMeshOffsetFileName.Contains(".OBJ"))
                            {
                                IwTArray<IwPolyBrep> polys = new IwTArray<IwPolyBrep>();
                                IwTArray<String> materialFileNames = new IwTArray<string>();
                                IwTArray<IwMaterialDefinition> materials = new IwTArray<IwMaterialDefinition>();
                                // An OBJ file can yield several polys. Each one has its degenerate
                                // edges removed, its triangulation repaired and is turned into a
                                // mesh with normals. Each poly is then disposed, since only the
                                // mesh is kept.
                                IwPolyBrep.ReadManyFromWavefrontObjFile(inputMeshOffsetFileName, 1e-08, polys, materialFileNames, materials);
                                foreach (IwPolyBrep p in polys)
                                {
                                    IwTArray<IwPolyEdge> deletedEdges = IwPolyEdge.CreateArray();
                                    IwTArray<IwPolyFace> deletedFaces = IwPolyFace.CreateArray();
                                    p.RemoveDegenerateEdges(p.GetPolyEdges(), p.Tolerance, false, true, deletedEdges, deletedFaces);

                                    int num;
                                    p.FixTriangulation(out num);

                                    IwMesh mesh = p.CreateMeshStructureFromPolyBrep(true, true);
                                    if (mesh != null)
                                        targetMeshArray.Add(mesh);
                                    p.Dispose();
                                }
                            }
                            else if (inputMeshOffsetFileName.Contains(".stl") || inputMeshOffsetFileName.Contains(".STL"))
                            {
                                IwProgressPrinter printer = new IwProgressPrinter();
                                // The STL path reads one poly and turns it into a single mesh. The
                                // temporary poly is then disposed.
                                IwPolyBrep.ReadFromSTLFile(inputMeshOffsetFileName, out IwPolyBrep polyBrep, false, 1, printer);
                                targetMesh = polyBrep.CreateMeshStructureFromPolyBrep(true, true);
                                polyBrep.Dispose();
                                targetMeshArray.Add(targetMesh);
                            }

                            // some models with real delete vertices are not handled well by the quad wrap.
                            // Tp make things more robust we do this
                            foreach (IwMesh m in targetMeshArray)
                            {
                                // Indices of hidden faces are gathered first and deleted in one
                                // call afterwards, so the index loop never walks over a mesh that
                                // is changing.
                                IwTArray<int> inVisibleFaceIDs = new IwTArray<int>();
                                for (int i = 0; i < m.NumberOfFaces; i++)
                                {
                                    if (!m.IsFaceVisible(i))
                                        inVisibleFaceIDs.Add(i);
                                }
                                if (inVisibleFaceIDs.Size > 0)
                                    m.DeleteFaces(inVisibleFaceIDs);
                            }


                            // The shared extent grows by each mesh's min and max corners, so all
                            // meshes get one common scale and center and stay aligned with each
                            // other.
                            IwExtent3d meshArrayExtent = new IwExtent3d();
                            meshArrayExtent.Init();

                            foreach (IwMesh m in targetMeshArray)
                            {
                                IwExtent3d meshExtent = m.GetOrCalculateBoundingBox(true, false);
                                meshArrayExtent.AddPoint3d(meshExtent.Min);
                                meshArrayExtent.AddPoint3d(meshExtent.Max);
                            }

                            var diagVector = meshArrayExtent.DiagonalVector;
                            double maxDimension = diagVector.MaxDimension;

                            // we scale the brep so that offsetting uses reasonable numerical values for determining valid R1R2 bounds and tolerances.
                            // We want to make our bodies to small since the tolerances become so small we get too much floating
                            // point error. Don't want them too big becuased we want to work with reasonable sizes for default tolerances

                            const double modelScale = 100;
                            // Same normalisation as the offset stage: the largest side of the
                            // combined box becomes 100, and transformAxis and scaleVector are set
                            // to undo it on output.
                            double siteScale = modelScale / maxDimension;
                            IwVector3d xformScale = new IwVector3d(siteScale, siteScale, siteScale);
                            scaleVector = new IwVector3d(1.0 / siteScale, 1.0 / siteScale, 1.0 / siteScale);

                            IwVector3d centroid = meshArrayExtent.Evaluate(0.5, 0.5, 0.5);
                            centroid *= siteScale;
                            IwAxis2Placement centeringTransform = new IwAxis2Placement(-centroid);
                            transformAxis = new IwAxis2Placement(centroid / siteScale);

                            foreach (IwMesh m in targetMeshArray)
                            {
                                m.Transform(centeringTransform, xformScale);
                            }


                        }
                        else
                        {
                            targetMeshArray.Add(targetMesh);
                        }

                        IwTArray<IwPolyBrep> quadPolys = new IwTArray<IwPolyBrep>();

                        foreach (IwMesh m in targetMeshArray)
                        {
                            // Each mesh gets a one-to-one normal mapping before wrapping. The
                            // existing comment ties this to meshes read from file, and in Full it
                            // is applied to the offset mesh as well.
                            m.CreateOneToOneNormalPointMapping(); // needed for the iwmesh we read

                            // we want our mesh to be orthogonal to the xy,yz,zx - for the boundaries of the part to allow faces to follow

                            // we use the bounding box if input bottom center of the original shape that we are shrling so that the grid 0,0 aligns up correctly
                            // this trick affects the quality of where the cones are put witin the model as well, helps to improve the cones and edge directions vis-a-vis the offset shell we are covering
                            if (exec.OriginalBrep == null)
                                exec.BrepBoundingBox = m.GetOrCalculateBoundingBox(false, false);


                            // we use the original offsetpoly from the point cloud as that has knowledge of direction lines and constraining those lines
                            // in the process. Second time through we would not have such a reference and probably lose features on the part.
                            // QuadWrap calls routines from the mesh to built the qudas going in the cleft directions

                            IwQuadWrapWithCurvature qwMgr = new IwQuadWrapWithCurvature(m, exec.QuadSizeAbsolute, notClosedSolidFlag, followBoundaryFlag, creaseAngle);

                            // The wrap is sized by exec.QuadSizeAbsolute and shaped by the
                            // open-shell, boundary-following and crease-angle settings taken from
                            // the command line.
                            IwPolyBrep quadWrap = qwMgr.QuadWrapMesh();
                            smallTimer.ShowAndReStart("Finished QuadWrapMesh");

                            // do a cleanup of the quad wrapped mesh result to make a decomp between .75 and 1
                            // universal good cleanup order for all the features in teh model
                            IwQuadWrapCleanup.CleanUpAfterQuadWrapWithCurvature(quadWrap, m, true, 90, 8, creaseAngle, exec.QuadSizeAbsolute * .8);


                            // want the crease angle to be 45 for our output end results
                            if (notClosedSolidFlag | followBoundaryFlag)
                            {
                                // For an open or boundary-following wrap, the post-wrap tidy-up is
                                // followed by adding crease vertices at 45 degrees and reworking
                                // triangles on the boundaries against mesh m. The single |
                                // evaluates both flags but gives the same result as ||.
                                IwQuadWrapCleanup.MakeCreaseVerticesAtCorners(quadWrap, 45);
                                IwQuadWrapCleanup.FixTrianglesOnBoundaries(quadWrap, m);
                            }

                            smallTimer.ShowAndReStart("Finished CleanUPAfterQuadWrap");

                            // generate unique IDs for all the elements and reset the idMappers
                            quadWrap.IDMappersClear();
                            // The ID mappers are cleared before regenerating, so every element of
                            // this wrap gets a fresh unique ID after the tidy-up reshaped it.
                            quadWrap.IDMappersGenerateUniqueIDs();

                            quadPolys.Add(quadWrap);
                            // quadWrapResult temporarily points at this mesh's wrap so the vertex
                            // pruning and projection below act on it. It is reassigned after the
                            // loop.
                            quadWrapResult = quadWrap;
                            IwTArray<IwVector3d> snapPts = new IwTArray<IwVector3d>();

                            // Vertices with no starting edges are collected first and deleted
                            // afterwards, rather than removed during the loop over the array being
                            // read.
                            IwTArray<IwPolyVertex> polyVertices = quadWrapResult.GetPolyVertices();
                            IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
                            IwTArray<IwPolyVertex> polyDeleteVerts = IwPolyVertex.CreateArray();
                            foreach (IwPolyVertex v in polyVertices)
                            {
                                v.GetStartingPolyEdges(edges);
                                if (edges.Size == 0)
                                    polyDeleteVerts.Add(v);
                            }

                            if (polyDeleteVerts.Size > 0)
                            {
                                foreach (IwPolyVertex v in polyDeleteVerts)
                                    quadWrapResult.DeleteStandalonePolyVertex(v);
                            }

                            // Every vertex is flagged as constrained to the reference, then
                            // projected onto mesh m, so the wrap sits on the surface it was built
                            // from.
                            foreach (IwPolyVertex polyVertex in polyVertices)
                                polyVertex.IsConstrainedToReference = true;

                            quadWrapResult.ProjectConstrainedVerticesToMesh(m);

                            IwExtent3d polyExtent = quadWrapResult.CalculateBoundingBox();
                            // Tolerance is one millionth of the largest extent. A wrap 100 units
                            // across gets a tolerance of 0.0001.
                            double polyTolerance = polyExtent.DiagonalVector.MaxDimension * .000001;
                            quadWrapResult.SetTolerance(polyTolerance, false);


                            // need to add all the quad polys for multiple meshes
                        }

                        // An empty list means no mesh was read or wrapped. Execution then reaches
                        // IwAssert.Throw, and any exception it raises goes to the outer catch.
                        if (quadPolys.Size == 0)
                            IwAssert.Throw();

                        // All wraps are merged into the first one by copying the faces of each
                        // later wrap into it.
                        quadWrapResult = quadPolys.FirstElement;
                        for (int i = 1; i < quadPolys.Size; i++)
                        {
                            quadWrapResult.CopyFacesFrom(quadPolys[i], null, false, false, null, null, false, false);
                        }

                        // Lamina edges are edges used by only one face. A count above zero on a
                        // wrap meant to be closed is reported as a possible problem.
                        int numLaminaEdges = quadWrapResult.GetNumberLaminaEdges();
                        if (conversionType == "QuadWrapOnly")
                        {
                            if (numLaminaEdges > 0 && !notClosedSolidFlag)
                                Console.WriteLine("=======Open Shell - Possible Problems In Quad Wrap Result========");
                            else if (notClosedSolidFlag)
                                Console.WriteLine("=======Open Shell Created in QuadWrap ========");
                            else
                                Console.WriteLine("=======Closed Solid QuadWrap Result========");
                        }

                        // check for crease vertices and edges flag them if we are creating the quad wrap only so these can be 
                        // check in the enhanced mesh viewer 

                        if (conversionType != "Full")
                        {
                            // put it into brep orientation and scale
                            quadWrapResult.Transform(transformAxis, scaleVector);

                            // Everything except Full moves the wrap back to input units, marks
                            // every SubD crease edge and vertex as a corner, and writes the -w
                            // file. Full keeps the wrap in scaled space for the conversion stage.
                            IwTArray<IwPolyEdge> polyEdges = quadWrapResult.GetPolyEdges();
                            IwTArray<IwPolyVertex> polyVertices = quadWrapResult.GetPolyVertices();
                            foreach (IwPolyEdge e in polyEdges)
                            {
                                double sub_d_vertex_only_pcr_max_angle_ = 0;
                                if (e.IsSubDCrease(out sub_d_vertex_only_pcr_max_angle_))
                                    e.IsSubDCorner = true;
                            }

                            foreach (IwPolyVertex v in polyVertices)
                            {
                                double sub_d_vertex_only_pcr_max_angle_ = 0;
                                if (v.IsSubDCrease(out sub_d_vertex_only_pcr_max_angle_))
                                    v.IsSubDCorner = true;
                            }

                            quadWrapResult.WriteToFile(inputQuadWrapFileName, IwFileType.BinaryFileType, true, 48);
                        }

                        // Timers report the last step and the whole quad wrap stage, and the
                        // written file name is logged.
                        smallTimer.ShowAndReStart("Total Time of QuadWrap");
                        totalTimer.ShowAndReStart("Total Time n QuadWrap = ");
                        Console.WriteLine("Quad Mesh File Written = {0}", inputQuadWrapFileName);
                    }

                    if (outputBrepFileName != null)
                    {
                        // Brep conversion runs only when -o is given and the type is Full or
                        // QuadToBrepOnly. It turns the quad wrap into a Catmull-Clark subdivision
                        // brep, guided by the offset mesh as reference geometry.
                        if (conversionType == "Full" || conversionType == "QuadToBrepOnly")
                        {
                            Console.WriteLine("Converting Quad Mesh To Brep");
                            if (targetMesh == null)
                            {
                                // must have previously been made
                                exec.OffsetPoly = IwPolyBrep.ReadFromFile(inputMeshOffsetFileName, IwFileType.BinaryFileType);

                                // In QuadToBrepOnly the -m file is read as a poly into
                                // exec.OffsetPoly and turned into the reference mesh with normals.
                                // The existing comment notes that this file has to come from an
                                // earlier run.
                                targetMesh = exec.OffsetPoly.CreateMeshStructureFromPolyBrep(true, true);
                                targetMesh.CreateOneToOneNormalPointMapping();
                            }

                            if (quadWrapResult == null)
                            {
                                // The quad wrap is read from -w only when no wrap was built in
                                // this run.
                                quadWrapResult = IwPolyBrep.ReadFromFile(inputQuadWrapFileName, IwFileType.BinaryFileType);
                            }   

                            // A hundredth of the absolute quad size, passed to the offset
                            // tweak-table builder below.
                            double multiplierFactor = exec.QuadSizeAbsolute / 100.0;

                            foreach (IwPolyVertex v in quadWrapResult.GetPolyVertices())
                                v.IsConstrainedToReference = true;

                            // Every vertex is constrained to the reference before the converge
                            // points and constraint-flagged parents are gathered from the wrap.
                            var preciseConvergePoints = IwSSExec.GetPreciseConvergePoints(quadWrapResult, true); 

                            IwProgressPrinter printer = new IwProgressPrinter();
                            bool parallelFlag = true;
                            IwProgressPrinter convPrinter = new IwProgressPrinter();

                            Console.WriteLine("ConvertSubDMeshToBrep");

                            IwAxis2Placement axis = new IwAxis2Placement(false);

                            // get addtional mesh flags for open edge and vertices on freeboundary
                            HashSet<IIdentifiable> paramChangedEntities = new HashSet<IIdentifiable>();
                            // The two sets collect the entities that have constraint flags and
                            // those with open-edge constraint flags. The precise tweak-table
                            // builder receives both.
                            IwSSExec.GetParentsWithConstraintFlags(quadWrapResult, ref paramChangedEntities);

                            HashSet<IIdentifiable> paramChangedOpenEdgeEntities = new HashSet<IIdentifiable>();
                            IwSSExec.GetParentsWithMeshOpenEdgeConstraintFlags(quadWrapResult, ref paramChangedOpenEdgeEntities);

                            IwReferenceGeometryContainer iwReferenceMeshToSurfaces = new IwMeshClassReferenceGeometryContainer(targetMesh);

                            // The initial tweaker is always replaced by one of the two builders
                            // below.
                            IwSubdivisionTweakerVersion2 surfTweaks = new IwSubdivisionTweakerVersion2();
                            SymmetryDescription sDescription;

                            if (shrinkWrapLevel >= 0) // 0 means to do one shrink wrap, 1 means two. Default should be not to shrink wrap, or shrinkwrap 0
                            {

                                sDescription = new SymmetryDescription(IwSymmetryType.NoSymmetry);
                                surfTweaks = (IwSubdivisionTweakerVersion2)(IwSSExec.CreatePreciseBrepConstraintTweakTables(shrinkWrapLevel, shrinkWrapLevel, .001, true, null, 15, quadWrapResult, IwSubdivisionSurfaceType.PixarCatmulClark, preciseConvergePoints, null, null, paramChangedEntities, iwReferenceMeshToSurfaces, paramChangedOpenEdgeEntities));

                                //
                                // before the next operation make sure the material IDs are synced. They were created in above operation but usually not synced properly
                                // to positive and negative material ids cuz they are newly generated. Set them all up with no tweaks, no setting tweaks for the new control points
                                // and no removing tweaks for the old control points since they dont have any.
                                IwSSExec.SetupMaterialIDAndRemoveTweaks(quadWrapResult, surfTweaks, IwSubdivisionSurfaceType.PixarCatmulClark, shrinkWrapLevel, true, true);

                                // After the precise tables are built, the level used for
                                // conversion is raised. 0 becomes 1. 1 becomes 2 when the quad
                                // size percent is above 0.5, so for example -q 0.8 with -s 1
                                // converts at level 2. Any other level is left unchanged.
                                if (shrinkWrapLevel == 0)
                                    shrinkWrapLevel = 1; // go to limit next
                                else if (shrinkWrapLevel == 1 && quadSizePercent > .5)
                                    shrinkWrapLevel = 2; // do a more expensive one if the quadsize percent is bigger - bottom limitsnap is small
                            }
                            else
                            {
                                shrinkWrapLevel = 1;
                                // The default path with no -s always builds from level 1. It reads
                                // exec.OriginalBrep and exec.TessellatedMesh, which only the
                                // offset stage fills in, so it depends on Full having run the
                                // offset in the same process.
                                surfTweaks = (IwSubdivisionTweakerVersion2)IwSSExec.UpdateOffsetTweakTableFromStartLevel(
                                                            exec.OriginalBrep.Tolerance, shrinkWrapLevel,
                                                            shrinkWrapLevel, 3, quadWrapResult,
                                                            IwSubdivisionSurfaceType.PixarCatmulClark,
                                                            offsetDistance, multiplierFactor, followBoundaryFlag,
                                                            exec.OriginalBrep, exec.TessellatedMesh
                                                            );

                                //
                                // before the next operation make sure the material IDs are synced. They were created in above operation but usually not synced properly
                                // to positive and negative material ids cuz they are newly generated. Set them all up with no tweaks, no setting tweaks for the new control points
                                // and no removing tweaks for the old control points since they dont have any.
                                IwSSExec.SetupMaterialIDAndRemoveTweaks(quadWrapResult, surfTweaks, IwSubdivisionSurfaceType.PixarCatmulClark, shrinkWrapLevel, false, false);

                                // On this path the vertex constraints set earlier are cleared once
                                // the tweak table is built.
                                foreach (IwPolyVertex v in quadWrapResult.GetPolyVertices())
                                    v.IsConstrainedToReference = false;

                                shrinkWrapLevel = 1; // go to limit next

                            }



                            sDescription = new SymmetryDescription(IwSymmetryType.NoSymmetry);

                            IwBrep resultBrep;
                            IwSubDToBrepTags resultTags;

                            // Converts the quad wrap to a brep at the final shrinkWrapLevel with
                            // Catmull-Clark rules, no symmetry and the chosen tweaks. It runs in
                            // parallel when parallelFlag is set.
                            IwSubDConversionInterface.ConvertSubDMeshToBrep(    quadWrapResult,
                                                                                surfTweaks,
                                                                                false, 
                                                                                null, 
                                                                                null, 
                                                                                null, 
                                                                                shrinkWrapLevel, 
                                                                                0, 
                                                                                IwSubdivisionSurfaceType.PixarCatmulClark,
                                                                                sDescription,
                                                                                false, 
                                                                                false, 
                                                                                true,
                                                                                0.0,
                                                                                true,
                                                                                true,
                                                                                true,
                                                                                parallelFlag, 
                                                                                true,
                                                                                convPrinter, 
                                                                                out resultBrep, 
                                                                                out resultTags);

                            IwTArray<IwEdge> allabroadEdges = new IwTArray<IwEdge>();
                            // If the converted brep still has lamina edges, it is sewn toward a
                            // manifold solid at 100 times its own tolerance, with edges split at
                            // vertices.
                            resultBrep.GetLaminaEdges(allabroadEdges);

                            if (allabroadEdges.Size > 0)
                            {
                                IwSew sewDepotPoleBrep = new IwSew(new IwSewCallBack(), resultBrep.Tolerance * 100, true, false); // or give call back for progrss
                                ParallelOptions parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
                                sewDepotPoleBrep.m_bMakingManifoldSolid = true;
                                sewDepotPoleBrep.m_bSplitEdgesWithVertices = true;
                                sewDepotPoleBrep.DoSewing(resultBrep, parallelOptions,
                                                                                            null,
                                                                                            null,
                                                                                            out int closed_num, out int created_num, out double input_max_gap, out double resulting_max_gap,
                                                                                            false);


                            }

                            IwTArray<IwFace> faces = resultBrep.GetFaces();
                            IwTArray<double> distances = new IwTArray<double>();
                            IwTArray<IwVector3d> pnts = new IwTArray<IwVector3d>();

                            // Editing on the original brep is switched off before the parallel
                            // loop queries it from many threads at once.
                            exec.OriginalBrep.EditingEnabled = false;

                            // For each result face, the surface is sampled at every pair of U and
                            // V knot values and the distance from each sample to the original brep
                            // is measured. For example, 6 U knots and 5 V knots give 30 samples,
                            // and repeated knot values are sampled again.
                            Parallel.ForEach(faces, f =>
                            {
                                IwTArray<double> knots = new IwTArray<double>();
                                IwTArray<double> vKnots = new IwTArray<double>();
                                // Each face builds its own knot arrays, solution array and result
                                // lists, so threads share nothing until the locked append.
                                IwSolutionArray solutions = new IwSolutionArray(5);

                                IwTArray<IwVector3d> localPnts = new IwTArray<IwVector3d>();
                                IwTArray<double> localDistances = new IwTArray<double>();

                                IwSurface surf = f.Surface;

                                surf.GetKnots(IwSrfParamType.UDirection, knots);
                                surf.GetKnots(IwSrfParamType.VDirection, vKnots);

                                // visit at sisoplanr or other special case knots and check those pts
                                for (int i = 0; i < knots.Size; i++)
                                {
                                    double u = knots[i];
                                    for (int j = 0; j < vKnots.Size; j++)
                                    {
                                        double v = vKnots[j];
                                        IwVector2d uv = new IwVector2d(u, v);
                                        IwVector3d pt = new IwVector3d();
                                        surf.EvaluatePoint(uv, out pt);
                                        // A minimising point solve on the original brep with one
                                        // requested solution. The large fourth number serves as
                                        // the search bound, and the first solution's value is
                                        // taken as the distance.
                                        IwTopologySolver.BrepPointSolve(exec.OriginalBrep, pt,
                                                                    IwSolverOperationType.Minimize,
                                                                    IwSolutionRequestedType.OnlyOne,
                                                                    exec.OriginalBrep.Tolerance,
                                                                    1.7976931348623158e+307,
                                                                    null,
                                                                    solutions);
                                        if (solutions.Size == 0)
                                            IwAssert.Fails();
                                        else
                                        {
                                            IwSolution s = solutions[0];
                                            double distance = s.StartValues.SolutionValue;
                                            localPnts.Add(pt);
                                            localDistances.Add(distance);
                                        }

                                    }

                                }

                                if (localPnts.Size > 0)
                                {
                                    // Local results are appended under a lock on pnts. The same
                                    // lock also guards distances, so the two lists stay the same
                                    // length and in matching order.
                                    lock (pnts)
                                    {
                                        pnts.Append(localPnts);
                                        distances.Append(localDistances);
                                    }
                                }

                            });

                            // get stats
                            double minimum = 1.7976931348623158e+307;
                            // Minimum starts at a very large value so that any measured distance
                            // replaces it. Maximum starts at 0, since distances are not negative.
                            double maximum = 0;
                            double total = 0;

                            foreach (double d in distances)
                            {
                                if (d < minimum)
                                    minimum = d;
                                if (d > maximum)
                                    maximum = d;
                                total += d;
                            }

                            double avg = total / distances.Size;
                            // Statistics are measured in scaled space and turned back into input
                            // units by multiplying by scaleVector.x. A scaled distance of 0.8 with
                            // scaleVector 2.5 is reported as 2.0.
                            avg *= scaleVector.x;
                            minimum *= scaleVector.x;
                            maximum *= scaleVector.x;

                            Console.WriteLine("Statistics: Minimum Distance = {0}, Average Distance = {1}, Maximum Distance = {2}", minimum, avg, maximum);
                            // Solidity is tested only when neither open-shell flag is set. Open
                            // and boundary-following results are expected to have free edges.
                            if (!(notClosedSolidFlag | followBoundaryFlag))
                            {
                                if (resultBrep.IsManifoldSolid() == false)
                                    Console.WriteLine("ERROR - shell of solid result is not a valid solid");
                            }

                            Console.WriteLine("Result Brep = {0}", resultBrep.ToString());

                            // transform the results back to the original input location for comparison
                            targetMesh.Transform(transformAxis, scaleVector);

                            // The reference mesh is first moved back to input units and then
                            // written to -m when a name was given. In Full this overwrites the -m
                            // file with the offset mesh.
                            if (inputMeshOffsetFileName != null)
                            {
                                targetMesh.WriteToFile(inputMeshOffsetFileName, IwFileType.BinaryFileType, true, IwMesh.CurrentVersion);
                            }

                            // The wrap goes back to input units too. The tweak table is scaled by
                            // the same factor and written next to it, with "TweakTable" appended
                            // to the -w name.
                            quadWrapResult.Transform(transformAxis, scaleVector);


                            if (inputQuadWrapFileName != null)
                            {
                                quadWrapResult.WriteToFile(inputQuadWrapFileName, IwFileType.BinaryFileType, true, 48);
                                surfTweaks.Scale(scaleVector.x);
                                surfTweaks.WriteToFile(inputQuadWrapFileName + "TweakTable", false);
                            }

                            // if thicken flag was on, then we joined an outer surface offset for the original model with the inner one to make a hull not just the skin

                            if (notClosedSolidFlag && followBoundaryFlag)
                            {
                                // For an open, boundary-following shell, the original brep (still
                                // in scaled space) is merged into the result. Lamina edges are
                                // then joined within eight shell distances to form a closed hull,
                                // so this has to happen before resultBrep is transformed back.
                                resultBrep.MergeBrep(exec.OriginalBrep, IwMergeOperationType.CombineOnly, 0, true);
                                resultBrep.ConnectLaminaEdges(Math.Abs(exec.ShellDistance) * 8);

                                if (resultBrep.IsManifoldSolid() == false)
                                    Console.WriteLine("ERROR - Thicken result is not a valid solid");
                            }

                            // The final brep returns to input position and size just before it is
                            // written to -o.
                            resultBrep.Transform(transformAxis, scaleVector);

                            resultBrep.WriteToFile(outputBrepFileName, IwFileType.BinaryFileType, true);
                            Thread.Sleep(1000);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Any exception in the stages lands here. The message and exception text are
                    // written to a file named after the -w path with its extension replaced.
                    Console.WriteLine("******************ERROR Conversion FAILS!");
                    System.IO.StreamWriter sw = new System.IO.StreamWriter(System.IO.Path.ChangeExtension(inputQuadWrapFileName, "ERROR_CONVERSION_FAILS.txt").ToString(), false);
                    sw.WriteLine("******************ERROR Conversion FAILS!");
                    sw.WriteLine("Exception:");
                    sw.WriteLine(exception.ToString());
                    sw.Close();
                }
                finally
                {
                    // Closing the log writer here covers normal completion, early returns and
                    // exceptions alike.
                    if (stdOut != null)
                        stdOut.Close();
                }
            }

            finally
            {
                // Puts back the culture saved at entry, even if argument handling threw.
                Thread.CurrentThread.CurrentCulture = oldCulture;
            }
        }



        /// <summary>
        /// Offsets a native binary mesh read from -i by the shell distance without rescaling it,
        /// then writes the offset mesh to the output file. extraSubdivideAndSmoothLevels comes from
        /// -s and is passed to the point-cloud offset.
        /// </summary>
        static void OffsetMesh(String inputMeshFileName, String outputMeshOffsetReaultFileName, double offsetDistance, double clearenceDistance, double quadSizePercent, int extraSubdivideAndSmoothLevels)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("ShellingAPI.exe");
            sb.AppendLine();
            sb.AppendFormat("Conversion Type: OffsetMesh");
            sb.AppendLine();
            sb.AppendFormat("Input Mesh File:  {0}", inputMeshFileName);
            sb.AppendLine();
            sb.AppendFormat("Output Mesh Offset Result File:  {0}", outputMeshOffsetReaultFileName);
            sb.AppendLine();
            sb.AppendFormat("Shell Distance = {0}", offsetDistance);
            sb.AppendLine();
            sb.AppendFormat("Extra Subdivide and Smooth Levels = {0}", extraSubdivideAndSmoothLevels);
            sb.AppendLine();
            sb.AppendFormat("Clearence Distance = {0}", clearenceDistance);
            sb.AppendLine();
            sb.AppendFormat("Quad Size Percent = {0}", quadSizePercent);
            sb.AppendLine();

            Console.Write(sb.ToString());

            IwMesh targetMesh = null;

            IwMesh mesh = IwMesh.ReadFromFile(inputMeshFileName, IwFileType.BinaryFileType);

            // A mesh read without normals gets a one-to-one normal mapping built first, so the
            // offset can use vertex normals.
            if (mesh.NormalVectors.Size == 0)
            {
                mesh.OneToOneNormals = false;
                mesh.CreateOneToOneNormalPointMapping();
            }


            // Unlike Main, this constructor receives the mesh directly, along with the clearance
            // distance and a false final flag.
            IwShellingExec exec = new IwShellingExec(mesh, offsetDistance, clearenceDistance, quadSizePercent, false) { Tracker = new IwProgressPrinter() };

            exec.BuildOffsetPoly();

            IwExtent3d meshBox = exec.TessellatedMesh.GetOrCalculateBoundingBox(true, true);
            // maxEdge is a thousandth of the mesh diagonal times the quad size percent, and it
            // drops to a tenth of the shell distance when it would exceed the distance itself. For
            // example, a diagonal of 200 with -q 1 gives 0.2. With a shell of 0.1 that becomes
            // 0.01.
            double maxEdge = (meshBox.DiagonalVector.Length() / 1000.0) * quadSizePercent;
            if (maxEdge > Math.Abs(exec.ShellDistance))
                maxEdge = Math.Abs(exec.ShellDistance) / 10.0;

            Console.WriteLine("Done Building Imtermediate Offset Poly - #Faces= {0}", exec.OffsetPoly.GetNumberPolyFaces());

            bool offsetOnlyFlag = false;
            bool offsetVertexOnFlag = true;

            // maxEdge goes into the same argument position that the Full path fills with its
            // lift-off distance. Boundary following and the offset vertex flag are both on here.
            exec.PointCloudOffsetCreation(true, offsetOnlyFlag, offsetVertexOnFlag, extraSubdivideAndSmoothLevels, maxEdge);

            Console.WriteLine("Done Point Cloud Offset to create Offset Poly - #Faces = {0}", exec.OffsetPoly?.GetNumberPolyFaces());

            IwPolyBrep offsetPoly = exec.OffsetPoly;

            // A null OffsetPoly means the offset failed, and no output file is written.
            if (offsetPoly == null)
            {
                Console.WriteLine("Unable to create offset poly");
                return;
            }

            int numFixedTri;
            exec.OffsetPoly.FixTriangulation(out numFixedTri);

            // convert the poly to mesh
            // must have vertex normals for the next part - quad wrapping using cubic hermite
            targetMesh = offsetPoly.CreateMeshStructureFromPolyBrep(true, true);

            // The triangulation is repaired and the poly turned into a mesh with normals before
            // being written in the current mesh version.
            targetMesh.WriteToFile(outputMeshOffsetReaultFileName, IwFileType.BinaryFileType, true, IwMesh.CurrentVersion);
        }

        /// <summary>
        /// Reduces a mesh by quadric decimation, with quadSizePercent as the decimation percent,
        /// and writes the result as a native mesh.
        /// </summary>
        static void DecimateMesh(String inputMeshFileName, String outputMeshOffsetReaultFileName, double quadSizePercent)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("ShellingAPI.exe");
            sb.AppendLine();
            sb.AppendFormat("Conversion Type: DecimateMesh");
            sb.AppendLine();
            sb.AppendFormat("Input Mesh File:  {0}", inputMeshFileName);
            sb.AppendLine();
            sb.AppendFormat("Output Mesh Offset Result File:  {0}", outputMeshOffsetReaultFileName);
            sb.AppendLine();
            sb.AppendFormat("Decimate Percent = {0}", quadSizePercent);
            sb.AppendLine();

            Console.Write(sb.ToString());

            // The input format is picked by substring in the order .obj, .stl, .IwMesh, .IwPoly.
            // Only lower-case .obj and .stl are recognised here, and a name matching none of them
            // leaves p null.
            IwPolyBrep p = null;
            if (inputMeshFileName.Contains(".obj"))
            {
                IwTArray<IwMaterialDefinition> materials = new IwTArray<IwMaterialDefinition>();
                IwMesh.ReadFromWavefrontObjFile(inputMeshFileName, 1e-06, true, out IwMesh readMesh, materials);
                // OBJ and IwMesh inputs are read as meshes and converted to a poly, because the
                // decimator works on a poly.
                p = readMesh.CreatePolyBrepFromMesh();
            }
            else if (inputMeshFileName.Contains(".stl"))
            {
                IwProgressPrinter printer = new IwProgressPrinter();
                IwPolyBrep.ReadFromSTLFile(inputMeshFileName, out p, false, 1, printer);
            }
            else if (inputMeshFileName.Contains(".IwMesh"))
            {
                p = IwMesh.ReadFromFile(inputMeshFileName, IwFileType.BinaryFileType).CreatePolyBrepFromMesh();
            }
            else if (inputMeshFileName.Contains(".IwPoly"))
            {
                p = IwPolyBrep.ReadFromFile(inputMeshFileName, IwFileType.BinaryFileType);
            }

            Console.WriteLine("Read Mesh in SmoothMesh");

            // do less decimation / more smooth calculations
            IwPolyDecimate polyDecimate = new IwPolyDecimate(p, quadSizePercent, 0, false, 30, 1, 1);
            // Decimation changes p itself. p is then converted to a mesh without rebuilding
            // normals and written to the output file.
            polyDecimate.DoQuadricDecimation();
            p.CreateMeshStructureFromPolyBrep(false, false).WriteToFile(outputMeshOffsetReaultFileName, IwFileType.BinaryFileType, true, IwMesh.CurrentVersion);
        }

        /// <summary>
        /// Builds a poly from the first object in an OBJ point cloud using a quadSizePercent-based
        /// IwShellingExec. The output is written as a binary poly file.
        /// </summary>
        static void PointCloudToMesh(String inputMeshFileName, String outputMeshOffsetReaultFileName, double quadSizePercent)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("ShellingAPI.exe");
            sb.AppendLine();
            sb.AppendFormat("Conversion Type: PointCloud");
            sb.AppendLine();
            sb.AppendFormat("Input Mesh File:  {0}", inputMeshFileName);
            sb.AppendLine();
            sb.AppendFormat("Output Mesh Offset Result File:  {0}", outputMeshOffsetReaultFileName);
            sb.AppendLine();
            sb.AppendFormat("Quad Size Percent = {0}", quadSizePercent);
            sb.AppendLine();

            Console.Write(sb.ToString());

            IwPolyBrep originalPolyBrep = null;
            // Only OBJ input is handled, and only the first of its polys is used. Any other
            // extension leaves originalPolyBrep null when it is passed on.
            if (inputMeshFileName.Contains(".obj") || inputMeshFileName.Contains(".OBJ"))
            {
                IwTArray<IwPolyBrep> polys = new IwTArray<IwPolyBrep>();
                IwTArray<String> materialFileNames = new IwTArray<string>();
                IwTArray<IwMaterialDefinition> materials = new IwTArray<IwMaterialDefinition>();
                IwPolyBrep.ReadManyFromWavefrontObjFile(inputMeshFileName, 1e-08, polys, materialFileNames, materials);
                originalPolyBrep = polys[0];
            }

            IwShellingExec exec = new IwShellingExec(quadSizePercent);

            exec.PointCloudToPoly(originalPolyBrep, out IwPolyBrep outPoly);
            outPoly.WriteToFile(outputMeshOffsetReaultFileName, IwFileType.BinaryFileType, true, 49);
        }

        /// <summary>
        /// Refines and smooths a mesh read from OBJ or native binary, then writes it with flat
        /// normals. The two deviations control how strongly centroids and normals are smoothed.
        /// </summary>
        static void SmoothMesh(String inputMeshFileName, String outputMeshOffsetReaultFileName, double standardDeviationCentroids, double standardDeviationNormals, int extraSubdivideAndSmoothLevels)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("ShellingAPI.exe");
            sb.AppendLine();
            sb.AppendFormat("Conversion Type: OffsetMesh");
            sb.AppendLine();
            sb.AppendFormat("Input Mesh File:  {0}", inputMeshFileName);
            sb.AppendLine();
            sb.AppendFormat("Output Mesh Offset Result File:  {0}", outputMeshOffsetReaultFileName);
            sb.AppendLine();
            sb.AppendFormat("Centroid Deviation = {0}", standardDeviationCentroids);
            sb.AppendLine();
            sb.AppendFormat("Normal Deviation = {0}", standardDeviationNormals);
            sb.AppendLine();
            sb.AppendFormat("Extra Subdivide and Smooth Levels = {0}", extraSubdivideAndSmoothLevels);
            sb.AppendLine();

            Console.Write(sb.ToString());

            // Only lower-case .obj or .IwMesh names are read. Any other name leaves mesh null.
            IwMesh mesh = null;
            if (inputMeshFileName.Contains(".obj"))
            {
                IwTArray<IwMaterialDefinition> materials = new IwTArray<IwMaterialDefinition>();
                IwMesh.ReadFromWavefrontObjFile(inputMeshFileName, 1e-06, true, out mesh, materials);
            }
            else if (inputMeshFileName.Contains(".IwMesh"))
            {
                mesh = IwMesh.ReadFromFile(inputMeshFileName, IwFileType.BinaryFileType);
            }

            Console.WriteLine("Read Mesh in SmoothMesh");

            // The edge-length statistics and mesh box computed here decide whether to refine
            // before smoothing.
            IwMeshStats stats = IwMeshStats.ComputeMeshStats(mesh);

            // edge lengths are normally pretty uniform in this mesh - make them smaller to get a finer mesh and better smoothing

            if(stats.MaximumEdgeLength > 2.0 * stats.AverageEdgeLength)
            {
                // If the longest edge is more than twice the average, edges are subdivided down to
                // twice the average. An average of 0.5 and a maximum of 1.3 give a target of 1.0.
                // The old mesh is disposed and replaced by the subdivided one.
                double newLength = stats.AverageEdgeLength*2.0;
                IwMeshSubdivider sub = new IwMeshSubdivider(mesh.VertexPoints, mesh.NormalVectors, stats.MeshBox, newLength);
                sub.Subdivide(mesh);
                mesh.Dispose();
                mesh = sub.GetAndRemoveMesh();
            }

            // Runs the requested extra subdivide-and-smooth levels. Flat normals shared across
            // vertices are then built before the result is written.
            IwMesh newMesh = mesh.SubdivideAndSmoothMesh(extraSubdivideAndSmoothLevels, standardDeviationCentroids, standardDeviationNormals);
            newMesh.CreateManyToOneFlatNormals();

            newMesh.WriteToFile(outputMeshOffsetReaultFileName, IwFileType.BinaryFileType, true, IwMesh.CurrentVersion);
        }

        /// <summary>
        /// Reads one point per line through IwVector3d.FromString. Reading stops at the end of the
        /// file or at the first empty line, so any lines after a blank one are ignored.
        /// </summary>
        static IwTArray<IwVector3d> ReadPointArray(String fileName)
        {
            IwTArray<IwVector3d> pnts = new IwTArray<IwVector3d>();

            System.IO.StreamReader fileIn = new System.IO.StreamReader(System.IO.File.OpenRead(fileName));
            bool eof = false;
            while (!eof)
            {
                String str = fileIn.ReadLine();
                if (str == null || str.Length == 0)
                    break;

                IwVector3d newPnt = new IwVector3d();
                newPnt.FromString(str);
                pnts.Add(newPnt);
            }

            return pnts;
        }


        /// <summary>
        /// Draws each point string in whatever colour is current, so callers set the colour first.
        /// </summary>
        static void DrawPointStrings(IwTArray<IwTArray<IwVector3d>> pntStrings)
        {
            foreach (IwTArray<IwVector3d> pntString in pntStrings)
            {
                IwVector3d.DrawPointArray(pntString);
            }
        }

        /// <summary>
        /// Collects, from all strings, every point whose DistanceBetween value to the reference
        /// point is strictly below searchRadius. A point that appears in several strings is added
        /// once for each.
        /// </summary>
        static IwTArray<IwVector3d> FindClosePoints(IwVector3d referencePoint, IwTArray<IwTArray<IwVector3d>> pntStrings, double searchRadius)
        {
            IwTArray<IwVector3d> closePoints = new IwTArray<IwVector3d>();

            foreach (IwTArray<IwVector3d> pntString in pntStrings)
            {
                foreach (IwVector3d pnt in pntString)
                {
                    double DistanceSquaredTo = pnt.DistanceBetween(referencePoint);
                    if (DistanceSquaredTo < searchRadius)
                    {
                        closePoints.Add(pnt);
                    }
                }
            }

            return closePoints;

        }


        /// <summary>
        /// Skins three families of closed point rings into a brep. A cone surface and a top surface
        /// share one ring, and a periodic ring surface is built through the shoulder rings. A blend
        /// is added between two edges, and the faces are sewn together. The rings are drawn along
        /// the way and the finished brep is written to a file.
        /// </summary>
        static IwBrep BuildToothSurfacesFromRings(IwTArray<IwTArray<IwVector3d>> coneRings,
                                                   IwTArray<IwTArray<IwVector3d>> topRings,
                                                   IwTArray<IwTArray<IwVector3d>> shoulderRings,
                                                   int numPointsToInterpolate, // pick something like 100
                                                   double stepOffDistance,
                                                   double approximationTolerance)
        {

            // first interpolate each row and find an approximating points for the entire thing
            IwTArray<IwBSplineCurve> coneCurves = new IwTArray<IwBSplineCurve>();
            // Cone and top rings each produce a periodic approximating curve, while shoulder rings
            // keep their exact interpolating curve.
            IwTArray<IwBSplineCurve> topCurves = new IwTArray<IwBSplineCurve>();
            IwTArray<IwBSplineCurve> shoulderCurves = new IwTArray<IwBSplineCurve>();

            Gfx.Red();
            DrawPointStrings(coneRings);
            Gfx.Black();

            foreach (IwTArray<IwVector3d> ptArray in coneRings)
            {
                // Appending the first point changes the caller's array, so every ring passed in
                // gains one point.
                ptArray.Add(ptArray.FirstElement); // close the loop

                // interpolate it with closed curve
                IwBSplineCurve.InterpolatePoints(ptArray, null, 3, null, null, true, IwCurveParameterizationType.Uniform, out IwBSplineCurve interPolatedCrv);
                // The interpolating curve is only drawn. The approximating periodic curve, built
                // from numPointsToInterpolate, is the one kept for skinning.
                IwBSplineCurve.CreateApproximatingCurvePeriodic(numPointsToInterpolate, IwCurveParameterizationType.ChordLength, 3, 3, ptArray, out IwBSplineCurve approximatingCrv, false);

                Gfx.Black();
                interPolatedCrv.Draw();
                Gfx.Yellow();
                approximatingCrv.Draw();
                approximatingCrv.DrawPolygon();

                coneCurves.Add(approximatingCrv);
            }

            // Each ring family is shown before the next is processed.
            Gfx.Show(false);

            Gfx.Red();
            DrawPointStrings(topRings);
            Gfx.Black();

            foreach (IwTArray<IwVector3d> ptArray in topRings)
            {
                ptArray.Add(ptArray.FirstElement); // close the loop

                // interpolate it with closed curve
                IwBSplineCurve.InterpolatePoints(ptArray, null, 3, null, null, true, IwCurveParameterizationType.Uniform, out IwBSplineCurve interPolatedCrv);
                IwBSplineCurve.CreateApproximatingCurvePeriodic(numPointsToInterpolate, IwCurveParameterizationType.ChordLength, 3, 3, ptArray, out IwBSplineCurve approximatingCrv, false);

                Gfx.Cyan();
                interPolatedCrv.Draw();

                topCurves.Add(approximatingCrv);
            }

            Gfx.Show(false);

            Gfx.Blue();
            DrawPointStrings(shoulderRings);
            Gfx.Black();

            foreach (IwTArray<IwVector3d> ptArray in shoulderRings)
            {
                ptArray.Add(ptArray.FirstElement); // close the loop

                // interpolate it with closed curve
                IwBSplineCurve.InterpolatePoints(ptArray, null, 3, null, null, true, IwCurveParameterizationType.Uniform, out IwBSplineCurve interPolatedCrv);

                Gfx.Yellow();
                interPolatedCrv.Draw();

                shoulderCurves.Add(interPolatedCrv);
            }

            Gfx.Show(false);

            // first make top surface. We wish to treat the first/ last curve in this particular
            // circular example as closed - doesnt affect the open U surface shape
            IwBSplineSurface.CreateSkinnedSurface(coneCurves, false, IwSrfParamType.UDirection, approximationTolerance, null, null, false, null, null, out IwBSplineSurface skinnedSrfTop);

            // do contour at the bottom place going along the V so we can graft those to it and find the right coincidence check
            topCurves.RemoveAt(0);
            // The first top curve is swapped for the last cone curve. The bottom surface therefore
            // starts exactly on the cone surface's last section, and the two meet along a shared
            // curve.
            topCurves.InsertAt(0, coneCurves.LastElement);
            IwBSplineSurface.CreateSkinnedSurface(topCurves, false, IwSrfParamType.UDirection, approximationTolerance, null, null, false, null, null, out IwBSplineSurface skinnedSrfBot);

            // The V-direction iso curve at v = 0 of the cone surface follows its first boundary.
            // It is used as the last shoulder ring so that the ring surface ends on that boundary.
            skinnedSrfTop.CreateIsoParametricCurve(IwSrfParamType.VDirection, 0.0, 1E-6, out IwCurve vDirCrv);

            // along the V means the surface will be periodic in the V - add it to the shoulderaray
            shoulderCurves.RemoveLast();
            // The cast assumes the iso curve is a B-spline. A different curve type would add null
            // to the list.
            shoulderCurves.Add(vDirCrv as IwBSplineCurve);

            // now rebuild each shoulder curve the same way as the cone curves
            // first interpolate it with closed curve
            IwTArray<IwBSplineCurve> reinterPolatedCrvs = new IwTArray<IwBSplineCurve>();
            // Each shoulder curve is resampled at 1000 equally spaced points and reinterpolated
            // with chord-length parameters. This gives all rows the same kind of parameterisation
            // before skinning.
            foreach (IwBSplineCurve shoulderCurve in shoulderCurves)
            {
                IwExtent1d range = shoulderCurve.NaturalInterval;
                IwTArray<IwVector3d> pnts = new IwTArray<IwVector3d>();
                shoulderCurve.EquallySpacedPoints(range.Min, range.Max, 1000, 9.999999999999999E-05,  pnts, null );
                IwBSplineCurve.InterpolatePoints(pnts, null, 3, null, null, true, IwCurveParameterizationType.ChordLength, out IwBSplineCurve reBuildBSplineRow);
                reinterPolatedCrvs.Add(reBuildBSplineRow);
            }

            // we create it periodic and make the first and last edge of the top surface coincident later
            IwBSplineSurface.CreateSkinnedSurface(reinterPolatedCrvs, true, IwSrfParamType.VDirection, 0.0, null, null, false, null, null, out IwBSplineSurface skinnedSrfRings);
            // The ring surface is skinned periodic in V with exact fit (tolerance 0), then
            // reversed in U.
            skinnedSrfRings.Reverse(IwSrfParamType.UDirection);

            IwBrep outBrep = new IwBrep();
            // A brep tolerance of 1e-6 is set before faces are added. The sew below works at ten
            // times that.
            outBrep.SetTolerance(1e-6, false);
            outBrep.CreateFaceFromSurface(skinnedSrfRings, skinnedSrfRings.NaturalUVDomain, out IwFace shoulderFace);

            // The top face keeps the part of its domain up to 1 - stepOffDistance in normalised V.
            // With stepOffDistance 0.1, it keeps the lower 90%.
            IwExtent2d trimRegionTop = new IwExtent2d(skinnedSrfTop.NaturalUVDomain.Min, skinnedSrfTop.NaturalUVDomain.Evaluate(1, 1 - stepOffDistance));
            outBrep.CreateFaceFromSurface(skinnedSrfTop, trimRegionTop, out IwFace topFace);

            // The bottom face starts at stepOffDistance in normalised V, which leaves a gap of the
            // same size on its side for the blend to fill.
            IwExtent2d trimRegionBot = new IwExtent2d(skinnedSrfBot.NaturalUVDomain.Evaluate(0, stepOffDistance), skinnedSrfBot.NaturalUVDomain.Max);
            outBrep.CreateFaceFromSurface(skinnedSrfBot, trimRegionBot, out IwFace botFace);

            // Edges 5 and 7 are picked by position in the order the three faces created their
            // edges. Changing face creation order changes which edges get blended.
            IwTArray<IwEdge> edges = outBrep.GetEdges();

            IwEdgeEdgeBlend blendObject = new IwEdgeEdgeBlend();
            blendObject.m_lBlendType = 2; // constant rho
            blendObject.m_dApproximationTol = .0001;
            blendObject.m_bSkipSyncronizations = true; // dont attempt to lock up the edge of the base and the top in this case
            blendObject.m_dBlendScale = .8;
            blendObject.m_dStrengthEdge1 = 1.0 / 3.0;
            blendObject.m_dStrengthEdge2 = 1.0 / 3.0;
            blendObject.m_bPreventInflection = false;
            // Blends the two chosen edges with the settings above. The resulting surface is
            // reversed in U before becoming a face.
            outBrep.CreateEdgeEdgeBlend(blendObject, edges[5].PrimaryEdgeuse.Radial, edges[7].PrimaryEdgeuse.Radial, out IwSurface ratSurface);
            ratSurface.Reverse(IwSrfParamType.UDirection); // to match the right curvature when its done

            outBrep.CreateFaceFromSurface(ratSurface, ratSurface.NaturalUVDomain, out IwFace blendFace);

            // some surfaces may of been a different direction automatically. fix that up
            double maximumDistance, maximumAngle;
            // Sewing at ten times the brep tolerance joins the four faces. The closure counts and
            // the gaps and angles it reports are not examined.
            outBrep.SewFaces(outBrep.Tolerance*10, out int numberOfClosuresAffected, out int numberOfFreeEdgesAffected, out maximumDistance, out maximumAngle);

            // debugging only
            Gfx.Erase();
            // Erases the display, draws the brep and writes it as an ASCII part file for
            // inspection.
            outBrep.Draw(2);
            outBrep.WriteToPartFile("C://Temp/ToothBrepRings.IwProdASCII", IwFileType.ASCIIFileType);

            Gfx.Show(false);

            return outBrep;
        }

        /// <summary>
        /// Reads numberOfRings point files named path + prefix + curve name + number + ".asc", with
        /// numbers from curveStartNumber onward. For example, a start of 3 with 4 rings reads
        /// numbers 3 to 6. The path is joined without a separator, so it has to end with one.
        /// </summary>
        public static IwTArray<IwTArray<IwVector3d>> ReadRingsFromFile(String path, String curveFilePrefix, int curveStartNumber, String curveName, int numberOfRings)
        {
            IwTArray<IwTArray<IwVector3d>> pntStrings = new IwTArray<IwTArray<IwVector3d>>();
            for (int curNum = 0; curNum < numberOfRings; curNum++)
            {
                int displayCurveNum = curNum + curveStartNumber;
                String fileName = path + curveFilePrefix + curveName + displayCurveNum.ToString() + ".asc";
                pntStrings.Add(ReadPointArray(fileName));
            }

            return pntStrings;
        }
    }




}
