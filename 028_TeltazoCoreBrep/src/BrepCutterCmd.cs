using System;
using System.Linq;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.VPGASubObjectCommands.GlobalLibrary;
using Teltazo.VPGASubObjectCommands.Resources;
using Teltazo.VPGASubObjectCommands;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;

namespace Teltazo.CoreBrep
{
    /// <summary>
    /// This class represents the top level Brep which contains visually editable geometry definition history.
    /// </summary>
    [Serializable]
    public class BrepCutterCmd : AbstractTopLevelBrepCommand
    {

        #region Properties
        public bool StockInsideCutter { get; set; }
        public bool StockOutsideCutter { get; set; }
        public bool CutterOutsideStock { get; set; }

        public IwTArray<int> CuttersIds;
        public IwTArray<int> StocksIds;
        #endregion
        #region ToString
        public override string ToString()
        {
            return this.GetName();
        }
        #endregion
        #region Constructors
        /// <summary>
        /// Default public constructor.
        /// </summary>
        /// <param name="originalObjects">Objects of type abstract geometry which will be added to the scene prior to the 
        /// execution of this command.
        /// These are the original objects that will be used to create the result of this command,
        /// Should not have geometry modified externally, or command results will differ from evaluation to evaluation of
        /// command tree.
        /// </param>
        public BrepCutterCmd(IwTArray<VPGABrepObject> originalObjects)
            : base(originalObjects, false)
        {
            StocksIds = new IwTArray<int>();
            CuttersIds = new IwTArray<int>();
           
            // At construction every original object is a stock. The cutter ids start empty, so the
            // command is invalid until cutters are added.
            foreach (VPGABrepObject obj in originalObjects)
                StocksIds.Add(obj.UniqueId);
            this.PropertyChanged += this.OnPropertyChange;
        }

        #endregion
        #region Disposing

        /// <summary>
        /// Handle explicit disposing of unmanaged objects. The object will be inaccessible after disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    CuttersIds.Dispose();
                    StocksIds.Dispose();
                }
                base.Dispose(disposing);

            }
        }
        #endregion

        #region Functions
        /// <summary>
        /// Get the path of the image relative to the Resource folder of the appliation.
        /// </summary>
        /// <returns></returns>
        public override System.Uri GetURI()
        {
            return new System.Uri(@"pack://application:,,,/Cyborg3D;component/Resources/S_Cutter_24.png");
        }
        /// <summary>
        /// Inform the command it is about to be editted.
        /// The command will backup the state of the object.
        /// </summary>
        public override void StartEditing()
        {

            base.StartEditing();
        }

        /// <summary>
        /// Inform the command it is no longer being edited and needs to restore itself to its state before editing.
        /// </summary>
        public override void CancelEditing()
        {
            if (AreEditingExistingCommand)
            {
                base.CancelEditing();
            }
        }
        /// <summary>
        /// Inform the command it is no longer being edited and needs to accept its new state as this new state will remain.
        /// </summary>
        public override void AcceptEditing()
        {
            if (AreEditingExistingCommand)
            {
                base.AcceptEditing();
            }
        }
        
 
        /// <summary>
        /// This function is called to execute the command on the current set of inputs and previous state of this command in the command tree.
        /// </summary>
        /// <returns>A a structure containing the result of executing this command.</returns>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Cutting needs at least one stock and one cutter. Without both, the run is invalid
            // and the outputs are left as they were.
            if (this.CuttersIds.Size == 0 || this.StocksIds.Size == 0)
                return new GeomCommandExecutionResult(GeomOperationTypes.kCommand_Executed_Invalid);
            IwTArray<IwBrep> Stocks = new IwTArray<IwBrep>();
            IwTArray<IwBrep> Cutters = new IwTArray<IwBrep>();
            foreach (int iD in CuttersIds)
            {
                // Ids that no longer give a brep are dropped, so the cut runs on whatever bodies
                // are still available.
                IwBrep copy = GlobalCallback.GetWorldSpaceGeometryCopyFromUniqueID(iD, IwSSExec.SubDQuality.Low, OperationGeometryType.Brep) as IwBrep;
                if (null != copy)
                    Cutters.Add(copy);
            }
            foreach (int iD in StocksIds)
            {
                IwBrep copy = GlobalCallback.GetWorldSpaceGeometryCopyFromUniqueID(iD, IwSSExec.SubDQuality.Low, OperationGeometryType.Brep) as IwBrep;
                if (null != copy)
                    Stocks.Add(copy);
            }
            
            IwTArray<IwBrep> first = new IwTArray<IwBrep>();
            IwTArray<IwBrep> second = new IwTArray<IwBrep>();
            IwTArray<IwBrep> third = new IwTArray<IwBrep>();
 

            // The three flags choose which pieces are kept: stock inside cutters, stock outside
            // cutters, and cutter parts outside stock. Each kind fills its own list.
            IwMerge.BrepCutter(StockOutsideCutter, StockInsideCutter, CutterOutsideStock, Stocks, Cutters, first, second,third);
            // The three lists are flattened in a fixed order (first, then second, then third), so
            // each output node maps by index to one piece.
            first.Append(second);
            first.Append(third);
            IwTArray<VPGABrepObject> InputGraphicObjects = GetInputBrepObjects();
            IwTArray<VPGABrepObject> OutPutGraphicObjects = GetOutputBrepObjects();
            //clean excess objects
            while (OutPutGraphicObjects.Size > first.Size)
            {
                OutPutGraphicObjects.LastElement.Dispose();
                OutPutGraphicObjects.RemoveLast();
            }
            //create objects - set parent.
            while (first.Size > OutPutGraphicObjects.Size)
            {
                IwBrep dummy = new IwBrep();
                VPGABrepObject newBrepNode = new VPGABrepObject(Global.OpenContext.GraphicObjContainer, dummy);
                newBrepNode.ObjectColor = Global.PlatformSettings.BrepDefaultColor;
                newBrepNode.IsVisible = false;
                InputGraphicObjects[0].CopyAttributesTo((GraphicObject)newBrepNode);
                OutPutGraphicObjects.Add(newBrepNode);
                AddOutput(newBrepNode);
            }

            //update all objects
            for (int i = 0; i < first.Size; i++)
            {
                VPGABrepObject temp = OutPutGraphicObjects[i];
                // Each node's brep is replaced by its piece, and the node is shown only now that
                // it holds real geometry.
                temp.Brep = first[i];
                temp.IsVisible = true;
            }
            Validate(UpdateFlags);
            return new GeomCommandExecutionResult(GeomOperationTypes.kCommand_Executed_Dirty);
        }
        /// <summary>
        /// Name of the command.
        /// </summary>
        /// <returns></returns>
        public override string GetName()
        {

            return Strings.CommandLabels.BrepCutter;

        }
        #endregion
    }
}
