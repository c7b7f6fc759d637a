/*
 * Carries the options for importing one or more files and runs the import through the UI callback.
 * The constructors fill the file list and flags through two Initialize overloads, and the
 * persisted fields let a saved command hold its settings. ExecuteInternal opens a diagnostic
 * import journal scope, hands this command to the UI import worker, and marks the journal complete
 * only if that call returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.StepFileReader;
using Teltazo.VPGATopLevelObjects.Diagnostics;

namespace Teltazo.VPGATopLevelObjects
{
    [Serializable]
    [PersistedContract("psiw.vpgatoplevelobjects.importobjectscmd", 1)]
    public class ImportObjectsCmd : AbstractTopLevelCommand
    {
        /// <summary>
        /// Starts empty; the single-file constructors add one name, and the array constructors
        /// replace the contents with the given names.
        /// </summary>
        [field: PersistedField(1)]
        public IwTArray<String> FileNames
        {
            get;
            set;
        } = new IwTArray<String>();

        [field: PersistedField(2)]
        public bool ImportAsRefMesh
        {
            get;
            set;
        }

        [field: PersistedField(3)]
        public bool BrepsNeedCleanup
        {
            get;
            set;
        }

        [field: PersistedField(4)]
        public bool MakeYAxisUp
        {
            get;
            set;
        }

        [field: PersistedField(5)]
        public bool MoveToFloor
        {
            get;
            set;
        }

        /// <summary>
        /// Marked optional so that serialized data lacking it still loads, leaving it null; null
        /// means the global up direction applies.
        /// </summary>
        [field: PersistedField(6)]
        [field: OptionalField]
        public WorldUpAxis? ImportUpDirection
        {
            get;
            set;
        }

        /// <summary>
        /// Evaluated on each read, so a null ImportUpDirection follows whatever
        /// Global.EffectiveUpDirection is at that moment, not its value when the command was made.
        /// </summary>
        public WorldUpAxis EffectiveImportUpDirection => ImportUpDirection ?? Global.EffectiveUpDirection;

        [field: PersistedField(7)]
        public bool IgnoreTexturesAndNormals
        {
            get;
            set;
        }

        /// <summary>
        /// Also optional on load; the constructors without this argument set it to false.
        /// </summary>
        [field: PersistedField(8)]
        [field: OptionalField]
        public bool GammaCorrectColors
        {
            get;
            set;
        }

        /// <summary>
        /// Excluded from serialization, so it holds a value only while set in memory and is null on
        /// any new instance.
        /// </summary>
        [field: NonSerialized]
        public Dictionary<String, StepImportSelection> StepSelections
        {
            get;
            set;
        }

        public static new string GetURI24Resource()
        {
            return ("avares://PowerSurfacingStudio/Resources/Scale_32.png");
        }
        
        public static new string GetURI32Resource()
        {
            return ("avares://PowerSurfacingStudio/Resources/Scale_32.png");
        }

        public override string ToString()
        {
            return this.GetTypeName();
        }

        #region Constructors

        /// <summary>
        /// constructor
        /// The constructor assumes that the parent node has been created
        /// </summary>
        /// <param name="parent">The intended parent of this object.</param>
        public ImportObjectsCmd(GraphNode parent) : base (parent)
        {
        }

        /// <summary>
        /// Same as the eight-argument form with GammaCorrectColors passed as false.
        /// </summary>
        public ImportObjectsCmd(GraphNode parent, String fileName, bool importAsRefMesh, bool brepsNeedCleanup,
                                bool makeYAxisUp, bool moveToFloor, bool ignoreTexturesAndNormals) : base(parent)
        {
            Initialize(fileName, importAsRefMesh, brepsNeedCleanup, makeYAxisUp, moveToFloor, ignoreTexturesAndNormals, false);
        }

        public ImportObjectsCmd(GraphNode parent, String fileName, bool importAsRefMesh, bool brepsNeedCleanup,
                                bool makeYAxisUp, bool moveToFloor, bool ignoreTexturesAndNormals, bool gammaCorrectColors) 
            : base(parent)
        {
            Initialize(fileName, importAsRefMesh, brepsNeedCleanup, makeYAxisUp, moveToFloor, ignoreTexturesAndNormals, gammaCorrectColors);
        }

        /// <summary>
        /// Adds rather than replaces, which yields exactly one file name because FileNames is empty
        /// on a newly built instance.
        /// </summary>
        private void Initialize(String fileName, bool importAsRefMesh, bool brepsNeedCleanup,
                                bool makeYAxisUp, bool moveToFloor, bool ignoreTexturesAndNormals, bool gammaCorrectColors)
        {
            FileNames.Add(fileName);
            ImportAsRefMesh = importAsRefMesh;
            BrepsNeedCleanup = brepsNeedCleanup;
            MakeYAxisUp = makeYAxisUp;
            MoveToFloor = moveToFloor;
            IgnoreTexturesAndNormals = ignoreTexturesAndNormals;
            GammaCorrectColors = gammaCorrectColors;
        }

        /// <summary>
        /// Same as the eight-argument array form with GammaCorrectColors passed as false.
        /// </summary>
        public ImportObjectsCmd(GraphNode parent, IwTArray<String> fileNames, bool importAsRefMesh, bool brepsNeedCleanup,
                                bool makeYAxisUp, bool moveToFloor, bool ignoreTexturesAndNormals) : base(parent)
        {
            Initialize(fileNames, importAsRefMesh, brepsNeedCleanup, makeYAxisUp, moveToFloor, ignoreTexturesAndNormals, false);
        }

        public ImportObjectsCmd(GraphNode parent, IwTArray<String> fileNames, bool importAsRefMesh, bool brepsNeedCleanup,
                                bool makeYAxisUp, bool moveToFloor, bool ignoreTexturesAndNormals, bool gammaCorrectColors)
            : base(parent)
        {
            Initialize(fileNames, importAsRefMesh, brepsNeedCleanup, makeYAxisUp, moveToFloor, ignoreTexturesAndNormals, gammaCorrectColors);
        }

        /// <summary>
        /// Clears FileNames before appending, so the list ends up equal to the given array,
        /// including when it is empty.
        /// </summary>
        private void Initialize(IwTArray<String> fileNames, bool importAsRefMesh, bool brepsNeedCleanup,
                                bool makeYAxisUp, bool moveToFloor, bool ignoreTexturesAndNormals, bool gammaCorrectColors)
        {
            FileNames.ReSet();
            FileNames.Append(fileNames);
            ImportAsRefMesh = importAsRefMesh;
            BrepsNeedCleanup = brepsNeedCleanup;
            MakeYAxisUp = makeYAxisUp;
            MoveToFloor = moveToFloor;
            IgnoreTexturesAndNormals = ignoreTexturesAndNormals;
            GammaCorrectColors = gammaCorrectColors;
        }
        #endregion // Constructors

        public override bool CanBeEdited()
        {
            return false;
        }

        public override void RollBack()
        {
            base.RollBack();
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // The journal is disposed when the method exits, whether normally or by exception;
            // Begin may return null, hence the null-conditional call below.
            using var importMutation = DiagnosticImportJournal.Begin(this);
            GlobalCore.UICallback.ExecuteOnImportDoWork(this);
            // Reached only if ExecuteOnImportDoWork returns, so a thrown exception leaves the
            // journal disposed without being completed.
            importMutation?.Complete();
            
            return new GeomCommandExecutionResult (GeomOperationTypes.Geometry | 
                                                   GeomOperationTypes.Geometry |
                                                   GeomOperationTypes.GraphicalChangeOnly | 
                                                   GeomOperationTypes.None);
        }

        public override string GetTypeName()
        {
            return ("Import Objects");
        }
    }
}
