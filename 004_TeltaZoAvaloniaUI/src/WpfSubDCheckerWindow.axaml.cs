/*
 * Checks the SubD cage of the object being edited and turns the faces behind each problem it finds
 * into a face selection. The constructor reads Global.CurrentEditingObject once, then closes any
 * window stored in the static CurrentDialog field and stores itself there instead. Clicking run
 * gets matching arrays of problem kinds and face lists from
 * IwQuadMeshToNurbs.IsValidSubDForConversion. It keeps the entries allowed by CheckOptions, sends
 * their face ids to the active selection command mode and writes a summary into CheckerLog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;
using System.Text;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Interaction logic for WpfSubDCheckerWindow.axaml
    /// </summary>
    public partial class WpfSubDCheckerWindow : ApplicationWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the most recently constructed checker, which the next constructor closes before
        /// replacing it.
        /// </summary>
        static public WpfSubDCheckerWindow CurrentDialog = null;
        private VPGASubDObject m_subdObject = null;
        private bool m_xyCentered = false;

        /// <summary>
        /// CheckEveryThing keeps every problem kind; any other value keeps only entries equal to
        /// that kind.
        /// </summary>
        public SubDCageProblem CheckOptions { get; set; } = SubDCageProblem.CheckEveryThing;

        /// <summary>
        /// Raises PropertyChanged for the given property
        /// </summary>
        /// <param name="propertyName"></param>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public bool XYCentered
        {
            get { return m_xyCentered; }
            set
            {
                m_xyCentered = value;
                Global.RepaintAllViews();
            }
        }

        public WpfSubDCheckerWindow ()
        {
            Left = GlobalCore.UICallback.NewWindowLeft();
            Top = GlobalCore.UICallback.NewWindowTop();
            // Read once at construction; if the editing object is not a VPGASubDObject this stays
            // null and RunChecker_Click returns without doing anything.
            m_subdObject = Global.CurrentEditingObject as VPGASubDObject;
            this.DataContext = this;

            if (CurrentDialog != null)
            {
                CurrentDialog.Close();
            }
            CurrentDialog = this;

            CheckOptions = SubDCageProblem.CheckEveryThing;

            InitializeComponent();
        }

        /// <summary>
        /// Run the checker and select the problem faces
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RunChecker_Click(object sender, RoutedEventArgs e)
        {
            // badLocations[i] and badFaces[i] describe the same problem, so the loop reads both
            // arrays with one index.
            IwTArray<SubDCageProblem> badLocations;
            IwTArray<IwTArray<IwPolyFace>> badFaces;
            StringBuilder sb = new StringBuilder();

            if (m_subdObject == null)
            {
                return;
            }

            //Run the problem checker
            IwQuadMeshToNurbs.IsValidSubDForConversion(
                  m_subdObject.SubDExec.ControlMesh,
                  out badLocations,
                  out badFaces);

            sb.AppendLine("Checker Has Been Run");

            var faceSelection = new PolyFaceSelection(m_subdObject.SubDExec);

            var selectionCmdMode = Global.GetSelectionCmdMode();
            // With no selection command mode the method returns here, before the log is written,
            // so "Checker Has Been Run" is never shown.
            if (selectionCmdMode == null)
            {
                return;
            }

            // Set the whole list of bad faces as a selection
            HashSet<int> selectedFaces = new HashSet<int>();

            // For example, with two entries and CheckOptions equal to the second entry's kind,
            // only the second entry's faces are added and only one log line is written.
            for (int i = 0; i < badLocations.Size; i++)
            {
                var problem = badLocations[i];
                if (CheckOptions == SubDCageProblem.CheckEveryThing || CheckOptions == problem)
                {
                    // The count is per problem, while the HashSet below stores a face listed under
                    // several problems only once, so the counts can add up to more than the number
                    // of selected faces.
                    sb.AppendLine($"{problem} - {badFaces[i].Size} problem faces selected");

                    foreach (var face in badFaces[i])
                    {
                        selectedFaces.Add(face.UniqueId);
                    }
                }
            }

            // Edit The Selection
            faceSelection.Selection = selectedFaces;

            //Send Selection Back To Operation
            selectionCmdMode.SendSelection(faceSelection);

            CheckerLog.Text = sb.ToString();
            Global.RepaintAllViews();

        }

        /// <summary>
        /// This is not used
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnClosing(object? sender, WindowClosingEventArgs e)
        {
        }
    }
}
