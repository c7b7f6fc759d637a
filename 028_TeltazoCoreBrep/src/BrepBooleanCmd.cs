using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.CoreBrep;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Fillet;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.GlobalLibrary;
using Teltazo.VPGASubObjectCommands.Resources;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphManager;

namespace Teltazo.CoreBrep
{
    /// <summary>
    /// This class holds a multi select boolean operation.
    /// It holds all the necessary information to perform boolean operation on multiple ids in the tree.>
    /// </summary>
    [Serializable]
    public class CBooleanGroup : IwAObject
    {
        /// <summary>
        /// TArray of unique ids for operators in the boolean.
        /// </summary>
        #region Public Member Variables

        public IwTArray<int> m_operatorsUniqueIDs = new IwTArray<int>();

        /// <summary>
        /// Boolean operation type associated with boolean operation.
        ///    ie
        ///       union
        ///       subtract
        ///       intersect
        /// </summary>
        public IwBooleanOperationType m_booleanOperation;

        /// <summary>
        /// Mode used to execute boolean operation. This Enum mode corresponds to the IwMerge functions that operate 
        /// on boolean tracking results and/or not tracking results.
        /// </summary>
        public BooleanModeType m_booleanMode;

        /// <summary>
        /// Radius applied to geometry after boolean operation is performed.
        /// </summary>
        public double m_filletRadius;

        /// <summary>
        /// Blend surfaces applied to geometry after boolean operation is performed.
        /// </summary>
        public double m_filletBlendScale;

        /// <summary>
        /// Cross section surface type to be applied the geometry after boolean operation is performed.
        ///   ie
        ///       Circular cross section
        ///       Conic cross section
        /// </summary>
        public FilletCrossSectionType m_filletCrossSection;

        /// <summary>
        /// Shape of the cross section to be applied the geometry after boolean operation is performed.
        ///   ie
        ///       Rounded
        ///       Chamffered
        /// </summary>
        public FilletShapeType m_filletType;

        /// <summary>
        /// Fillet all edges after boolean operation, used as an override when defaulting to m_filletOperators and m_filletIntersections
        /// </summary>
        public bool m_filletAllEdges;

        /// <summary>
        /// shodl we fillet the current object after boolean
        /// </summary>
        public bool m_filletCurrentObject;

        /// <summary>
        /// Fillet all current operator edges after boolean operation, used when m_filletAllEdges is false
        /// </summary>
        public bool m_filletOperators;

        /// <summary>
        /// Fillet all current intersection edges after boolean operation, used when m_filletAllEdges is false
        /// </summary>
        public bool m_filletIntersections;

        #endregion Public Member Variables

        /// <summary>
        /// Constructor
        /// </summary>
        public CBooleanGroup()
        {
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="orig">Object to be copied.</param>
        public CBooleanGroup(CBooleanGroup orig)
        {
            // The ids are appended into this object's own array rather than sharing the
            // original's, so disposing either copy leaves the other usable.
            this.m_operatorsUniqueIDs.Append(orig.m_operatorsUniqueIDs);
            this.m_booleanOperation = orig.m_booleanOperation;
            this.m_booleanMode = orig.m_booleanMode;
            this.m_filletRadius = orig.m_filletRadius;
            this.m_filletBlendScale = orig.m_filletBlendScale;
            this.m_filletCrossSection = orig.m_filletCrossSection;
            this.m_filletType = orig.m_filletType;
            this.m_filletAllEdges = orig.m_filletAllEdges;
            this.m_filletCurrentObject = orig.m_filletCurrentObject;
            this.m_filletOperators = orig.m_filletOperators;
            this.m_filletIntersections = orig.m_filletIntersections;

        }

        /// <summary>
        /// Handle explicit disposing of unmanaged objects. The object will be inaccessible after disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!(this.IsDisposed))
            {
                if (disposing)
                {
                    //Clean up container
                    if (null != m_operatorsUniqueIDs)
                        m_operatorsUniqueIDs.Dispose();
                }

                base.Dispose(disposing);
            }
        }

    }

    /// <summary>
    /// A class that aggregates boolean history and new groups between boolean history
    /// </summary>
    [Serializable]
    public class CBooleanHistory : IwAObject
    {


        /// <summary>
        /// TArray of resultant id's of boolean operations. This boolean history does not keep track of intermediate boolean geometry.
        /// This Tarray is provided to keep track of the boolean order and final results.
        /// </summary>
        public IwTArray<int> Results { get; set; }

        /// <summary>
        /// TArray of CBooleeanGroups which hold the history of the boolean geometry
        /// </summary>
        public IwTArray<CBooleanGroup> Groups { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public CBooleanHistory()
        {
            Results = new IwTArray<int>();
            Groups = new IwTArray<CBooleanGroup>();
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="orig">Object to be copied.</param>
        public CBooleanHistory(CBooleanHistory orig)
        {
            Results = new IwTArray<int>();
            Groups = new IwTArray<CBooleanGroup>();
            foreach (int val in orig.Results)
                this.Results.Add(val);
            foreach (CBooleanGroup val in orig.Groups)
                this.Groups.Add(new CBooleanGroup(val));
        }

        /// <summary>
        /// Handle explicit disposing of unmanaged objects. The object will be inaccessible after disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!(this.IsDisposed))
            {
                if (disposing)
                {
                    if (null != Results)
                    {
                        Results.Dispose();
                    }
                    if (null != Groups)
                    {
                        // The contained groups own their own id arrays, so they are disposed
                        // before the container.
                        Groups.DisposeContents();
                        Groups.Dispose();

                    }

                }

                base.Dispose(disposing);
            }
        }
    }

    /// <summary>
    /// This is a top level command for creating boolean operations
    /// </summary>
    [Serializable]
    public class BrepBooleanCmd : AbstractTopLevelBrepCommand
    {
        #region Properties
        /// <summary>
        /// CBooleanHistory for boolean command, contains all the information about groups and their results
        /// </summary>
        public CBooleanHistory BooleanHistory { get; set; }

 
 
        #endregion Properties
        #region ToString
        /// <summary>
        /// String representation of the boolean command that will show up in the 
        /// hierarchy tree view
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return this.GetName();
        }
        #endregion ToString
        #region Non-Serialized Variablesw
        /// <summary>
        /// Cache to hold onto copies of breps for reuse to edit
        /// </summary>
        [NonSerialized]
        public Dictionary<int, IwBrep> BrepCache;
        #endregion Non-Serialized VAriables
        #region Private member variables
        /// <summary>
        /// This backup of the history exists only between StartEditing and Accept or Cancel, and is
        /// null otherwise.
        /// </summary>
        CBooleanHistory m_savedBooleanHistory;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor, sets up original object and history.
        /// </summary>
        /// <param name="originalObject">Object this command will act upon</param>
        public BrepBooleanCmd(AbstractGeomObject originalObject)
            : base(originalObject)
        {
            // The default is brep mode. Group 0 starts with the original object as the base, and
            // group 1 starts empty for the operators the user will add, so a new command already
            // has the two groups Execute requires.
            GeometryOperationBaseType = OperationGeometryType.Brep;
            BooleanHistory = new CBooleanHistory();
            CBooleanGroup group = new CBooleanGroup();
            group.m_operatorsUniqueIDs.Add(originalObject.UniqueId);
            group.m_booleanOperation = IwBooleanOperationType.kIwBoolean_Union;
            group.m_booleanMode = BooleanModeType.Standard;
            BooleanHistory.Groups.Add(group);
            CBooleanGroup group2 = new CBooleanGroup();
            group2.m_booleanOperation = IwBooleanOperationType.kIwBoolean_Union;
            group2.m_booleanMode = BooleanModeType.Standard;
            BooleanHistory.Groups.Add(group2);
            this.PropertyChanged += this.OnPropertyChange;
        }
        #endregion Constructor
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
                    // The histories are only dropped here and not disposed, in case they are still
                    // referenced elsewhere.
                    BooleanHistory = null;
                    m_savedBooleanHistory = null;
                }
                base.Dispose(disposing);
            }
        }
        #endregion
        #region General Functions

        /// <summary>
        /// Function to get the path of the image relative to the Resource folder of the app.
        /// </summary>
        /// <returns>Path of the image associated with this command.</returns>
        public override System.Uri GetURI()
        {
            return new System.Uri(@"pack://application:,,,/Cyborg3D;component/Resources/S_Boolean_24.png");
        }

        /// <summary>
        /// Inform the command it is about to be editted.
        /// The command will backup the state of the object.
        /// </summary>
        public override void StartEditing()
        {
            //save current history so we can undo edit of command
            m_savedBooleanHistory = new CBooleanHistory(BooleanHistory);
            base.StartEditing();
        }

        /// <summary>
        /// Inform the command it is no longer being edited and needs to restore itself to its state before editing.
        /// </summary>
        public override void CancelEditing()
        {
            if (AreEditingExistingCommand)
            {
                // The saved copy is restored only when an existing command is being edited. For a
                // new command, cancelling leaves history as is.
                BooleanHistory = m_savedBooleanHistory;
                m_savedBooleanHistory = null;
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
                m_savedBooleanHistory = null;
                base.AcceptEditing();
            }
        }

        /// <summary>
        /// override this to do nothing, so the command will not update while dynamic
        /// </summary>
        public override void UpdateNode()
        {
            // In dynamic mode, node updates are suppressed so booleans are not recomputed on every
            // interactive change.
            if (!Global.DynamicModeActive) base.UpdateNode();
        }
        
        /// <summary>
        /// Evaluate this command node and all its children, to be called during command execution.
        /// </summary>
        public override void Evaluate()
        {
            ExecuteInternal();
        }

        /// <summary>
        /// Allows command to be switched from using brep or polygon version of this command, this does switch the Results of 
        /// the command to be either brep or polygon type objects respectively.
        /// </summary>
        /// <param name="operationType"></param>
        public void SetOutputObjectType(OperationGeometryType operationType)
        {
            IwTArray<GraphicObject> InputGraphicObjects = GetInputGraphicObjects();

            // A new output node is built only when the current one is of the wrong kind for the
            // mode. Switching between brep and polygon mode therefore replaces the results node,
            // and repeated calls in the same mode keep it.
            if (GeometryOperationBaseType == OperationGeometryType.Brep && !(ResultingGraphicObject is VPGABrepObject))
            {
                //create new results node
                if (null != base.ResultingGraphicObject)
                    base.ResultingGraphicObject.Dispose();
                //create brep used to hold result of complex, this is just a holder updated when command is executed.
                IwBrep newBrep = new IwBrep();
                // When the first input is a brep, its copy seeds the holder so something sensible
                // shows before execution. Otherwise an empty brep is kept.
                if (InputGraphicObjects[0] is VPGABrepObject)
                {
                    newBrep.Dispose();
                    newBrep = new IwBrep((InputGraphicObjects[0] as VPGABrepObject).Brep);

                }
                VPGABrepObject newBrepNode = new VPGABrepObject(Global.OpenContext.GraphicObjContainer, newBrep);
                newBrepNode.ObjectColor = Global.PlatformSettings.BrepDefaultColor;
                //set created object to not visible, the command itself is now visible and hides the input to this command.
                newBrepNode.IsVisible = false;

                AddOutput(newBrepNode);
                
                //set material on newBrepNode to be same as first object in history, as that will always be the target material
                base.GetInputGraphicObjects()[0].CopyAttributesTo(newBrepNode);
            }
            if ((GeometryOperationBaseType == OperationGeometryType.PolygonDirectDraw || GeometryOperationBaseType == OperationGeometryType.SubD)
                && !(ResultingGraphicObject is VPGASubDObject))
            {
                //create new results node
                if (null != base.ResultingGraphicObject)
                    base.ResultingGraphicObject.Dispose();
                // The empty poly brep is only a holder that execution fills. Its tolerance is
                // 1e-6.
                IwPolyBrep newBrep = new IwPolyBrep(.000001);

                VPGASubDObject newBrepNode = new VPGASubDObject(Global.OpenContext.GraphicObjContainer, newBrep,null,true,true);
                newBrepNode.IsVisible = false;
                AddOutput(newBrepNode);

                //set material on newBrepNode to be same as first object in history, as that will always be the target material
                base.GetInputGraphicObjects()[0].CopyAttributesTo(newBrepNode);
            }
        }

 
        /// <summary>
        /// This function is called to execute the command on the current set of inputs and previous state of this command in the command tree.
        /// </summary>
        /// <returns>A a structure containing the result of executing this command.</returns>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            SetOutputObjectType(GeometryOperationBaseType);
            // Group 0 holds the base body and every later group is applied to it in turn, so fewer
            // than two groups means there is nothing to combine and the run is reported invalid.
            if (BooleanHistory.Groups.Size < 2)
                return new GeomCommandExecutionResult(GeomOperationTypes.kCommand_Executed_Invalid);
            //this next call is what gets the base of the boolean, this may result in executing a command upstream in history this is why we copy the geometry out
            CBooleanGroup mainGroup = BooleanHistory.Groups[0];
            IIdentifiableContainer mainIDContainer = null;
            // The cache is keyed by unique id. A hit is copied because the boolean below replaces
            // and consumes theMain, and the cached brep must stay untouched for the next edit.
            if (null != BrepCache && BrepCache.ContainsKey(mainGroup.m_operatorsUniqueIDs[0]))
                mainIDContainer = new IwBrep(BrepCache[mainGroup.m_operatorsUniqueIDs[0]]);
            else
            {
                // Fetching the base may execute upstream commands in the history. A world-space
                // copy is taken so the boolean never alters another node's geometry.
                mainIDContainer = GlobalCallback.GetWorldSpaceGeometryCopyFromUniqueID(mainGroup.m_operatorsUniqueIDs[0], IwSSExec.SubDQuality.Low, GeometryOperationBaseType);
                if (null != BrepCache && null != mainIDContainer as IwBrep )
                    BrepCache.Add(mainGroup.m_operatorsUniqueIDs[0], new IwBrep( mainIDContainer as IwBrep));
            }
            // Null means the base id gave no geometry of the requested type, for example a mesh
            // while the command runs in brep mode.
            if (null == mainIDContainer) //we have a invalid geometry type as the base.
                return new GeomCommandExecutionResult(GeomOperationTypes.kCommand_Executed_Invalid);

            // Called again after the base is fetched, in case evaluating upstream replaced or
            // disposed this command's output node.
            SetOutputObjectType(GeometryOperationBaseType);
            if (GeometryOperationBaseType == OperationGeometryType.Brep)
            {
                IwBrep theMain = mainIDContainer as IwBrep;
                // Groups are applied in order and each operator in a group is applied one at a
                // time. Subtracting A then B from the base is therefore a chain of single
                // booleans, each result feeding the next.
                for (int i = 1; i < BooleanHistory.Groups.Size; i++)
                {
                    CBooleanGroup group = BooleanHistory.Groups[i];
                    for (int j = 0; j < group.m_operatorsUniqueIDs.Size; j++)
                    {
                        IwBrep theBrepCopy = null;
                        if (null != BrepCache && BrepCache.ContainsKey(group.m_operatorsUniqueIDs[j]))
                            theBrepCopy = new IwBrep(BrepCache[group.m_operatorsUniqueIDs[j]]);
                        else
                        {
                            theBrepCopy = GlobalCallback.GetWorldSpaceGeometryCopyFromUniqueID(group.m_operatorsUniqueIDs[j], IwSSExec.SubDQuality.Low, GeometryOperationBaseType) as IwBrep;
                            if (null != BrepCache && null != theBrepCopy)
                                BrepCache.Add(group.m_operatorsUniqueIDs[j], new IwBrep(theBrepCopy));

                        }
                        if (null == theBrepCopy) //we have a invalid geometry type as an operator.
                            return new GeomCommandExecutionResult(GeomOperationTypes.kCommand_Executed_Invalid);
                        int processorCount = Environment.ProcessorCount;
                        // Angular tolerance is fixed at 20 degrees. The thread and task counts
                        // both use the machine's processor count, for example 8 and 8 on an
                        // eight-core machine.
                        IwMerge merge = new IwMerge(theMain, theBrepCopy, theMain.Tolerance, IwMath.DegreesToRadians(20), processorCount, processorCount);
                        // ManifoldBoolean hands back a new brep through theMain, so the next
                        // operator is merged with the accumulated result.
                        merge.ManifoldBoolean(group.m_booleanOperation, out theMain);

                        HiPerfTimer tmrSingle = new HiPerfTimer();
                        tmrSingle.Start();
                        ////let the dispose run threaded
                        System.Threading.Tasks.Task.Run(() => merge.Dispose());
                        tmrSingle.ShowAndReStart("Dispose Time in foreground");


                        //Allow new Trims to be rebuilt as the default topology construction doesn't allow for the setting of new surfaces on the trims.
                        IwTrimmingTools.ClearUVTrimCurves(theMain);
                        // The trims are cleared and rebuilt after each boolean. Default topology
                        // construction does not let new surfaces be set on existing trims, so UV
                        // trim curves must be regenerated before the next merge or display.
                        IwTrimmingTools.CreateUVTrimCurves(theMain);
                        // Pointers are checked after the trims are rebuilt, so a broken result
                        // surfaces here rather than in a later merge.
                        theMain.ValidatePointers();
                    }

                }
                VPGABrepObject target = ResultingGraphicObject as VPGABrepObject;
                if (null == target)
                {
                    IwAssert.Fails("Should never get to this position.");
                }
                // The result replaces the output brep and the placement is reset to identity. The
                // operands were taken in world space, so no extra transform may be applied on top.
                target.BrepExec.Brep = theMain;
                target.NodePlacement = new IwAxis2Placement();
                //invalidate the node 
                target.Invalidate(UpdateFlags);
            }
            else if (GeometryOperationBaseType == OperationGeometryType.PolygonDirectDraw ||
                GeometryOperationBaseType == OperationGeometryType.SubD)
            {
                IwPolyBrep theMain = mainIDContainer as IwPolyBrep;
                // Triangulation is repaired before merging, because the polygon boolean works on
                // triangles. The error count is not used.
                theMain.FixTriangulation(out int IsoAreaErrors);
                for (int i = 1; i < BooleanHistory.Groups.Size; i++)
                {
                    CBooleanGroup group = BooleanHistory.Groups[i];
                    for (int j = 0; j < group.m_operatorsUniqueIDs.Size; j++)
                    {
                        IwPolyBrep theBrepCopy = GlobalCallback.GetWorldSpaceGeometryCopyFromUniqueID(group.m_operatorsUniqueIDs[j], IwSSExec.SubDQuality.Low, GeometryOperationBaseType) as IwPolyBrep;

                        // An operator that gives no polygon body in this mode is skipped silently
                        // and the rest still run.
                        if (null != theBrepCopy)
                        {
                            theBrepCopy.FixTriangulation(out int IsoAreaErrorsbrpCpy);
                            
                               // The solid boolean type is mapped to the polygon one. SubtractB
                               // becomes SubtractReversed, and any unmapped type falls back to
                               // Union.
                               IwPolyBooleanOperationType booleanOp = IwPolyBooleanOperationType.Union;
                            if (group.m_booleanOperation == IwBooleanOperationType.kIwBoolean_Subtract) booleanOp = IwPolyBooleanOperationType.Subtract;
                            else if (group.m_booleanOperation == IwBooleanOperationType.kIwBoolean_Union) booleanOp = IwPolyBooleanOperationType.Union;
                            else if (group.m_booleanOperation == IwBooleanOperationType.kIwBoolean_Intersect) booleanOp = IwPolyBooleanOperationType.Intersect;
                            else if (group.m_booleanOperation == IwBooleanOperationType.kIwBoolean_SubtractB) booleanOp = IwPolyBooleanOperationType.SubtractReversed;
                            else booleanOp = IwPolyBooleanOperationType.Union;
                            IwPolyMerge merge = new IwPolyMerge(theMain, theBrepCopy, theMain.Tolerance, IwMath.DegreesToRadians(20));
                            IwPolyBrep resultSubMain = new IwPolyBrep();
                            merge.ManifoldBoolean( booleanOp, ref resultSubMain);
                            // Threading is disabled for this sew and auto-fix is turned off, so
                            // sewing does not change the mesh beyond closing seams at the result's
                            // own tolerance.
                            resultSubMain.Sew_DisableThreading(resultSubMain.Tolerance, true, true, true, enableAutoFix: false);
                            theMain = resultSubMain;
                            theMain.IDMappersGenerateUniqueIDs();
                           
                              VPGASubDObject brepOne = Global.OpenContext.GraphicObjContainer.GetNodeFromId(mainGroup.m_operatorsUniqueIDs[0]) as VPGASubDObject;
                              
                            VPGASubDObject target = ResultingSubDObject;
                            if (null == target)
                            {
                                IwAssert.Fails("Should never get to this position.");
                            }

                              // The control mesh is set to theMain with identity placement,
                              // because the operands were taken in world space.
                              target.SubDExec.ControlMesh = theMain;
                              target.NodePlacement = new IwAxis2Placement();
                              //invalidate the node 
                              ResultingGraphicObject.Invalidate(UpdateFlags);
                        }
                    }

                }
            }

            // The command node now stands in for the original object, so the input is hidden
            // whether or not a result was made.
            OriginalGraphicObject.IsVisible = false;

            //ResultingGraphicObject never got created, this would be the case if an input to the Boolean operation is invalid.
            if (null != base.ResultingGraphicObject)
                base.ResultingGraphicObject.IsVisible = true;

            return new GeomCommandExecutionResult(GeomOperationTypes.kCommand_Executed_Dirty);
        }
        /// <summary>
        /// Name of the command.
        /// </summary>
        /// <returns></returns>
        public override string GetName()
        {

            return Strings.CommandLabels.BrepBoolean;

        }
 


        #endregion
    }
}
