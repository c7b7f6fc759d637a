/*
 * Background progress workers for file loading, export and cage-to-CAD conversion. Each one
 * overrides WorkerWork, resets its Canceled and Completed flags and sets the thread's UI culture
 * before doing its work. LoadQuadWrappedFileProgress hands the file name and its wrap settings to
 * a callback supplied by the caller and stores the callback's result in loadSuccess.
 * ExportCyborg3DProgress binary-serializes a version wrapper followed by the open platform
 * context. ExportMeshProgress builds a poly brep from the edited mesh, the subdivision cage or the
 * cage's reference mesh and writes it by extension. ConvertToCADProgress turns the subdivision
 * object passed as the worker argument into a brep exposed through ConvertedBrep.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Controls;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.Cyborg3D;
using Teltazo.VPGATopLevelObjects;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Windows;
using Teltazo.VPGASubObjectCommands;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Teltazo.VPGASubObjectCommands.Resources;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.WPFSubD;
using Teltazo.VPGABrepCmdModes;
using Teltazo.WPFBrep;
using Teltazo.WPFMesh;
using Teltazo.WPFRevEng;
using Teltazo.WPFMesh.Meshing;
using System.Reflection;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Brep;
using Teltazo.WPFMeshSubD;
using Teltazo.SolidsSharp;
using LicenseInterface50.ClassLibrary;
using Teltazo.VPGAGraphics;

using Application = System.Windows.Application;
using MessageBox = System.Windows.Forms.MessageBox;

namespace SolidWorksImporter
{
    // for loading from 3DS and OBJ files
    public class LoadQuadWrappedFileProgress : LoadFileProgress
    {
        /// <summary>
        /// Signature of the loader that WorkerWork calls. It receives the file name, the attach and
        /// edit-object flags from the base class, this worker as the progress display and the two
        /// wrap settings, and returns whether the load succeeded.
        /// </summary>
        public delegate bool LoadQuadFromFile(string fileName, bool attachToCurrentSubd, bool setEditObject, ProgressBar progress, double inShrinkWrapPercent, int inRefinementLevels);
        /// <summary>
        /// Must be assigned before the worker runs; while it is null, WorkerWork loads nothing and
        /// leaves loadSuccess as it was.
        /// </summary>
        public LoadQuadFromFile LoadQuadCallback = null;

        /// <summary>
        /// Both wrap settings are stored by the constructor and forwarded unchanged to
        /// LoadQuadCallback.
        /// </summary>
        public double shrinkWrapPercent;
        public int refinementLevels;

        public LoadQuadWrappedFileProgress(SwAddin addin, string fileName, double inShrinkWrapPercent, int inRefinementLevels)
            : base(addin, fileName)
        {
            shrinkWrapPercent = inShrinkWrapPercent;
            refinementLevels = inRefinementLevels;
            this.fileName = fileName;
        }


        public override void WorkerWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                // Sets the worker thread's UI culture to the configured one so that CommandStrings
                // lookups below use it; any exception is swallowed and the thread keeps its
                // current culture.
                System.Threading.Thread.CurrentThread.CurrentUICulture =
                    GlobalOptionsWindow.CurrentUICulture;
            }
            catch (Exception) { }

            SetMarquee(true);
            Canceled = false;
            Completed = false;
            UpdateProgressText(CommandStrings.File_Load);
            // Only names that come through the SOLIDWORKS loader are trimmed.
            if ((fileName != null) && (fileName.Length > 0) && (usingSWLoader))
            {
                // Contains matches " r" anywhere in the name, and the trim always drops the last
                // two characters, e.g. "part.obj r" becomes "part.obj".
                if (fileName.Contains(" r"))    // solidworks in memory file - chop off suffix to get base file name
                    fileName = fileName.Substring(0, fileName.Length - 2);
            }

            if (LoadQuadCallback != null)
            {
                // The worker passes itself as the progress display so that the loader can update
                // this bar.
                loadSuccess = LoadQuadCallback(fileName, attachToCurrentSubd, setEditObject, this, shrinkWrapPercent, refinementLevels);
            }
        }
    }

    // for saving Cyborg3d and solidworks save as 3dxml
    public class ExportCyborg3DProgress : ProgressBar
    {
        public ExportCyborg3DProgress(SwAddin addin, string fileName)
            : base(addin)
        {
            this.fileName = fileName;
        }

        /// <summary>
        /// True if the given object can be serialized when passed to the
        /// BinaryFormatter.
        /// </summary>
        public static bool IsSerializable(object obj)
        {
            // An ISerializable object counts as serializable whatever its attributes. Otherwise
            // its runtime type must carry SerializableAttribute; only the object's own type is
            // checked, not its fields.
            if (obj is System.Runtime.Serialization.ISerializable)
            {
                return true;
            }
            else
            {
                return Attribute.IsDefined(obj.GetType(), typeof(System.SerializableAttribute));
            }
        }

        public override void WorkerWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture =
                    GlobalOptionsWindow.CurrentUICulture;
            }
            catch (Exception) { }

            SetMarquee(true);
            Canceled = false;
            Completed = false;

            UpdateProgressText(CommandStrings.File_Export);
            // Export happens only for names containing ".cyborg3d" (case-insensitive, anywhere in
            // the path); any other name ends the worker without writing a file.
            if (fileName.ToLower().Contains(".cyborg3d"))
            {
                if (fileName == null)
                    return;

                PlatformContext currentContext = Global.OpenContext;

                // The edit object is copied into PersistentEditObject only when it passes
                // IsSerializable, so it is saved as part of the context; it is cleared again after
                // the write.
                if ((Global.OpenContext.GraphicObjContainer.EditObject != null) &&
                    (IsSerializable(Global.OpenContext.GraphicObjContainer.EditObject)))
                    Global.OpenContext.GraphicObjContainer.PersistentEditObject = Global.OpenContext.GraphicObjContainer.EditObject;

                using (ChunkedMemoryStream fStream = new ChunkedMemoryStream())
                {
                    // File.Create truncates an existing file at this path; the 1024-byte buffer
                    // and the SequentialScan hint only affect I/O behaviour.
                    Stream highLevelStream = (Stream)File.Create(fileName, 1024, FileOptions.SequentialScan);
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter binForm = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    try
                    {
                        Global.SaveFileName = fileName;
                        fStream.Position = 0;

                        Teltazo.WPFTopLevel.CyborgVersionSaveWrapper wrapper =
                            new Teltazo.WPFTopLevel.CyborgVersionSaveWrapper();
                        wrapper.cyborgVersion = 1;
                        wrapper.timeSaved = DateTime.Now;
                        wrapper.productName = Global.PlatformSettings.ProductName;

                        // The file holds two consecutive BinaryFormatter graphs: first the version
                        // wrapper (version 1, save time, product name), then the whole platform
                        // context. Reading the file back therefore needs the same order.
                        binForm.Serialize(highLevelStream, wrapper);
                        binForm.Serialize(highLevelStream, currentContext);
                    }
                    catch (Exception ex)
                    {
                        // Serialization errors are shown in a message box and not rethrown; the
                        // partly written file is closed and left on disk.
                        MessageBox.Show(CommandStrings.File_Export_Err + ex.ToString(), "quadaTro");
                    }
                    finally
                    {
                        highLevelStream.Close();
                    }
                }


                // Cleared after the write attempt, including when serialization failed and was
                // reported above.
                Global.OpenContext.GraphicObjContainer.PersistentEditObject = null;
            }

        }
    }


    // for saving power shell obj files
    public class ExportMeshProgress : ProgressBar
    {
        /// <summary>
        /// m_saveAsControl chooses between writing the polyBrep as it is, with crease data, and
        /// writing a subdivided surface. m_saveSelected limits a cage export to the selected faces.
        /// m_saveRefMesh exports a reference mesh and forces m_saveAsControl on.
        /// </summary>
        private bool m_saveAsControl = false;
        private bool m_saveSelected = false;
        private bool m_saveRefMesh = false;
        

        public ExportMeshProgress(SwAddin addin, string fileName, bool saveAsControl, bool saveSelected, bool saveRefMesh)
            : base(addin)
        {
            this.fileName = fileName;
            m_saveAsControl = saveAsControl;
            m_saveSelected = saveSelected;
            m_saveRefMesh = saveRefMesh;
        }

        public override void WorkerWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture =
                    GlobalOptionsWindow.CurrentUICulture;
            }
            catch (Exception) { }

            SetMarquee(true);
            Canceled = false;
            Completed = false;
            UpdateProgressText(CommandStrings.File_Export);
            
            // polyBrep stays null when no branch below applies, for example when a mesh is being
            // edited and m_saveRefMesh is false; in that case no file is written.
            Teltazo.SolidsSharp.Polygon.IwPolyBrep polyBrep = null;
            VPGAMeshObject ourMesh = Global.CurrentEditingObject as VPGAMeshObject;
            VPGASubDObject subD = Global.CurrentEditingObject as VPGASubDObject;

            if (m_saveRefMesh)  // save reference mesh
            {
                // Forcing control mode makes the OBJ branch write the mesh as it stands instead of
                // subdividing it.
                m_saveAsControl = true;
                if (ourMesh != null)
                {
                    polyBrep = ourMesh.Mesh.CreatePolyBrepFromMesh();
                    if (fileName.ToLower().Contains(".stl"))
                    {
                        int numFacesFixed;
                        // For STL targets the triangulation is repaired first; the count of fixed
                        // faces is not used.
                        polyBrep.FixTriangulation(out numFacesFixed);
                    }
                }
                else if (subD != null)  // if we are editing a subd, then when it is selected we want to save a cage, but also save the mesh if so desired
                {
                    m_saveAsControl = true;
                    // The subdivision object's ReferenceGeometry is used only if it is a
                    // VPGAMeshObject; otherwise polyBrep stays null.
                    ourMesh = subD.ReferenceGeometry as VPGAMeshObject;
                    if (ourMesh != null)
                    {
                        polyBrep = ourMesh.Mesh.CreatePolyBrepFromMesh();
                        if (fileName.ToLower().Contains(".stl"))
                        {
                            int numFacesFixed;
                            polyBrep.FixTriangulation(out numFacesFixed);
                        }
                    }
                }
            }
            else if (subD != null)
            {
                if (m_saveSelected)
                {
                    // Only a PolyFaceSelection supplies faces; any other kind of selection, or an
                    // empty one, falls back to the whole cage.
                    PolyFaceSelection fSelection = subD.SubDExec.CurrentSelection as PolyFaceSelection;
                    IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyFace> selectedFaces = (fSelection != null) ? fSelection.GetSelectedFaces() : null;
                    if ((selectedFaces != null) && (selectedFaces.Size > 0))
                        polyBrep = new Teltazo.SolidsSharp.Polygon.IwPolyBrep(subD.SubDExec.ControlMesh, selectedFaces, true);
                    else
                        polyBrep = new Teltazo.SolidsSharp.Polygon.IwPolyBrep(subD.SubDExec.ControlMesh, true);
                }
                else
                    polyBrep = new Teltazo.SolidsSharp.Polygon.IwPolyBrep(subD.SubDExec.ControlMesh, true);

                // With symmetry on, IwUnifySymmetryPMO runs on the exported brep using the cage's
                // symmetry plane, and unique IDs are then regenerated across the brep.
                if (subD.SubDExec.UsingSymmetry)
                {
                    IwUnifySymmetryPMO t = new IwUnifySymmetryPMO(subD.SubDExec.SymmetryPlane);
                    t.ExecuteCommand(polyBrep);
                    t.Dispose();
                    polyBrep.IDMappersGenerateUniqueIDs();
                }
            }

            if (polyBrep != null)
            {
                // Formats are chosen by Contains on the lower-cased name, tested in the order STL,
                // OBJ, FBX, so the extension text matches anywhere in the path.
                if (fileName.ToLower().Contains(".stl"))
                {
                    // The value of one unit converted with the configured OBJ units becomes a
                    // uniform scale about the identity placement, so the brep is rescaled in place
                    // before writing.
                    double swToIwUnitConvert =
                        SwUtilities.IwToSwUnitValConvert(1.0, GlobalOptionsWindow.ObjUnits, 15);
                    IwVector3d swToIwUnitVector =  new IwVector3d(swToIwUnitConvert, swToIwUnitConvert, swToIwUnitConvert);
                    polyBrep.Transform(IwAxis2Placement.Identity, swToIwUnitVector);

                    polyBrep.WriteToSTLFile(fileName, IwFileType.Ascii);
                }
                else if (fileName.ToLower().Contains(".obj"))
                {
                    double swToIwUnitConvert =
                    SwUtilities.IwToSwUnitValConvert(1.0, GlobalOptionsWindow.ObjUnits, 15);
                    IwVector3d swToIwUnitVector = new IwVector3d(swToIwUnitConvert, swToIwUnitConvert, swToIwUnitConvert);

                    try
                    {
                        // Control mode writes the polyBrep itself together with its crease
                        // weights; the other branch writes a subdivided surface built from it.
                        if (m_saveAsControl)
                        {
                            polyBrep.Transform(IwAxis2Placement.Identity, swToIwUnitVector);

                            bool notUsed;
                            
                            // share edge information
                            Dictionary<Teltazo.SolidsSharp.Polygon.IwPolyEdge, double> subDEdgeCreases = 
                                new Dictionary<Teltazo.SolidsSharp.Polygon.IwPolyEdge, double>();
                            Dictionary<Teltazo.SolidsSharp.Polygon.IwPolyVertex, double> subDVertCreases = 
                                new Dictionary<Teltazo.SolidsSharp.Polygon.IwPolyVertex, double>();

                            double creaseWeight;
                            foreach (Teltazo.SolidsSharp.Polygon.IwPolyEdge polyEdge in polyBrep.GetPolyEdges())
                            {
                                if (Teltazo.SolidsSharp.Polygon.ExtensionMethodsForSubDModeling.IsSubDCrease(polyEdge,
                                    out creaseWeight))
                                {
                                    // An edge is skipped when its radial partner is already a key,
                                    // so a crease reached through both edges of a radial pair is
                                    // stored only under the first edge seen.
                                    if ((polyEdge.Radial == null) || (!subDEdgeCreases.ContainsKey(polyEdge.Radial)))
                                        subDEdgeCreases.Add(polyEdge, creaseWeight);
                                }
                            }

                            // IsSubDCrease reads each weight into vertCreaseWeight by ref; only
                            // the vertices it reports as creased are added to the map.
                            double vertCreaseWeight = 0.0;
                            foreach (Teltazo.SolidsSharp.Polygon.IwPolyVertex polyVert in polyBrep.GetPolyVertices())
                            {
   
                                if (Teltazo.SolidsSharp.Polygon.ExtensionMethodsForSubDModeling.IsSubDCrease(polyVert,
                                    ref vertCreaseWeight))
                                {
                                    subDVertCreases.Add(polyVert, vertCreaseWeight);
                                }
                            }
                            // The two crease maps are passed with the geometry so that the OBJ
                            // output carries edge and vertex crease weights.
                            polyBrep.WriteToOBJFile(fileName, IwFileType.Ascii, true, out notUsed, null, null, subDEdgeCreases, subDVertCreases);
                        }
                        else
                        {
                            // This branch is reached only when m_saveRefMesh is false, which means
                            // polyBrep came from the subdivision cage and subD is set.
                            Debug.Assert(subD != null);

                            polyBrep.Transform(IwAxis2Placement.Identity, swToIwUnitVector);

                            Teltazo.SolidsSharp.Polygon.IwPolyBrep refBrep;
                            // Subdivides the scaled cage to subD.SubdivisionLevel using the cage's
                            // surface type and symmetry description; refBrep receives an extra
                            // brep that is disposed below if present.
                            Teltazo.SolidsSharp.Polygon.IwSSBrep subdPart =
                            Teltazo.SolidsSharp.Polygon.IwSSExec.SubdivideControlMeshReturnMirrorBrep(subD.SubdivisionLevel, subD.SubDExec.SubdivisionSurfaceType,
                                polyBrep, subD.SubDExec.GetSymmetryDescription(), false, out refBrep);

                            // Converts the subdivision result into a poly brep at the cage's
                            // tolerance; this brep is what gets written to the OBJ.
                            Teltazo.SolidsSharp.Polygon.IwPolyBrep rslt =
                                Teltazo.SolidsSharp.Polygon.IwSSBrep.CreatePolyBrepFrom(subdPart,
                                subD.SubDExec.SubdivisionSurfaceType, polyBrep.Tolerance);

                            bool notUsed;
                            rslt.WriteToOBJFile(fileName, IwFileType.Ascii, true, out notUsed);
                            // The temporary breps are disposed only after a successful write,
                            // because an exception jumps straight to the catch below.
                            rslt.Dispose();
                            subdPart.Dispose();
                            if (refBrep != null)
                                refBrep.Dispose();
                        }
                    }
                    catch (Exception x)
                    {
	                    // to capture error messages
                        SubdivisionEditor.Addin.iSwApp.SendMsgToUser2(CommandStrings.File_Export_ErrObj, (int) swMessageBoxIcon_e.swMbWarning, (int) swMessageBoxBtn_e.swMbOk);
                    }
                }
                else if (fileName.ToLower().Contains(".fbx"))
                {
                    double swToIwUnitConvert =
                    SwUtilities.IwToSwUnitValConvert(1.0, GlobalOptionsWindow.FbxUnits, 15);
                    IwVector3d swToIwUnitVector = new IwVector3d(swToIwUnitConvert, swToIwUnitConvert, swToIwUnitConvert);
                }
            }
        }
    }


    //Convert the cage to a brep and save the filename off - it will be used by a different function to open and select all the faces
    public class ConvertToCADProgress : ProgressBar
    {
        /// <summary>
        /// Filled by ConvertObjToBrep through its out parameter. It is reset to null at the start
        /// of every run and again on failure.
        /// </summary>
        public Teltazo.SolidsSharp.Brep.IwBrep ConvertedBrep = null;            

        public ConvertToCADProgress(SwAddin addin) : base(addin) { }

        public override void WorkerWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture =
                    GlobalOptionsWindow.CurrentUICulture;
            }
            catch (Exception) { }

            Canceled = false;
            Completed = false;
            ConvertedBrep = null;

            UpdateProgressText(CommandStrings.File_Initializing);

            // Any non-empty name loses its last two characters, e.g. "cage.sldprt r" becomes
            // "cage.sldprt".
            if ((fileName != null) && (fileName.Length > 0))
                fileName = fileName.Substring(0, fileName.Length - 2);  // get rid of suffix

            // The worker argument must be the subdivision object to convert.
            VPGASubDObject subD = (VPGASubDObject)e.Argument;

            try
            {
                // The worker passes itself so that the converter can report progress.
                SwAddin.SubDToSW.ConvertObjToBrep(fileName, subD, this, out ConvertedBrep);
            }
            catch(Exception ex)
            {
                // Any conversion exception becomes a canceled run with no brep, which callers can
                // detect through ConvertedBrep or Canceled.
                ConvertedBrep = null;
                Canceled = true;
            }
        }
    }
}
