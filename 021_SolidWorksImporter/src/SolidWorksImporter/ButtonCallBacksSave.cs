/*
 * Two progress workers that move geometry between SOLIDWORKS documents and breps.
 * ConvertBrepToSWProgress loads the worker's SubD geometry into a part or assembly document
 * through an IwToSwConverter built in its constructor, and names the new body after the file name.
 * LoadSWBrepsProgress converts a set of SOLIDWORKS faces into a brep and exposes it through
 * ConvertedIWBrep. Both workers reset their flags, set Reset and swallow exceptions from the
 * conversion, so callers check SuccessfulLoad or ConvertedIWBrep for the outcome.
 */
using System;
using System.Windows.Controls;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.Cyborg3D;
using Teltazo.VPGATopLevelObjects;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Windows;
using Teltazo.VPGASubObjectCommands;
using SolidWorks.Interop.sldworks;
using Teltazo.VPGASubObjectCommands.Resources;
using Teltazo.WPFSubD;
using Teltazo.VPGABrepCmdModes;
using Teltazo.WPFBrep;
using Teltazo.WPFMesh;
using Teltazo.WPFRevEng;
using Teltazo.WPFMesh.Meshing;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Brep;
using Teltazo.WPFMeshSubD;
using Teltazo.SolidsSharp;
using LicenseInterface50.ClassLibrary;
using Teltazo.VPGAGraphics;

using Application = System.Windows.Application;

namespace SolidWorksImporter
{
    // If we are importing a SolidWorks Brep (body or surface, we use this) or loading back a brep we destroyed
    public class ConvertBrepToSWProgress : ProgressBar
    {
        public ModelDoc2 ModDocPart { get; set; }
        public ModelDoc2 ModDocAssem { get; set; }
        public bool CenterAfterLoad { get; set; }
        /// <summary>
        /// Only WorkerWork sets this. If LoadBreps throws, it keeps its previous value, which is
        /// false on a new instance.
        /// </summary>
        public bool SuccessfulLoad {get; protected set;}

        IwToSwConverter swConverter;

        public ConvertBrepToSWProgress(SwAddin addin, bool convertPowerShell, Teltazo.SolidsSharp.Brep.IwBrep convertedBrep)
            : base(addin) { 
            ProgressHeaderText = "Creating SOLIDWORKS Body/Surface              meshtools.example"; 
            // The convertPowerShell flag is fixed into the converter here, and the second argument
            // is always false.
            swConverter = new IwToSwConverter(convertPowerShell, false); 
            // Centering defaults to on; callers can clear CenterAfterLoad before the worker runs.
            CenterAfterLoad = true;
        }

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
            Reset = true;

            // add the new body to SW model
            string objectName = "";
            if (fileName != null)
            {
                // The body name is the last backslash-separated segment up to its first dot, e.g.
                // "parts\wheel.v2.sldprt" gives "wheel"; without a file name it stays empty.
                string[] splitName = fileName.Split('\\');
                objectName = splitName[splitName.Length - 1].Split('.')[0];
            }
            try
            {
                SuccessfulLoad = swConverter.LoadBreps(SubD, ModDocPart, ModDocAssem, objectName, CenterAfterLoad, this);
            }
            catch (Exception) { }
        }
    }


    //Convert the cage to a brep and save the filename off - it will be used by a different function to open and select all the faces
    public class LoadSWBrepsProgress : ProgressBar
    {
        public ModelDoc2 ModDocPart { get; set; }
        public ModelDoc2 ModDocAssem { get; set; }
        /// <summary>
        /// Set only by the constructor; the faces are passed unchanged to ConvertSWFacesToIwBrep.
        /// </summary>
        IwTArray<Face2> FacesToConvert { get; set; }

        public Teltazo.SolidsSharp.Brep.IwBrep ConvertedIWBrep { get; set; }

        public LoadSWBrepsProgress(SwAddin addin, IwTArray<Face2> facesToConvert)
            : base(addin)
        {
            FacesToConvert = facesToConvert;
            ProgressHeaderText = "Getting SOLIDWORKS Body/Surface           meshtools.example";
        }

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
            Reset = true;

            ModelDoc2 model = ModDocPart;
            // The assembly document takes precedence when both documents are set.
            if (ModDocAssem != null)
                model = ModDocAssem;
          
            try
            {
               // On exception ConvertedIWBrep keeps its earlier value, which is null on a new
               // instance.
               ConvertedIWBrep = SwUtilities.ConvertSWFacesToIwBrep(FacesToConvert, model, this);
            }
            catch (Exception) { }
        }
        
    }
}
