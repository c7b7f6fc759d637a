/*
 * Base for modes that edit sub-objects of the object currently being edited. Every typed object
 * and executive accessor asks the UI callback afresh on each call and casts the result, so nothing
 * about the editing object is cached in the mode. The lifecycle runs from BeginMode, which starts
 * the base mode and shows the working command, through mouse and focus hooks that subclasses
 * override, to EndMode, which removes gizmos and then points the property grid back at the
 * sub-object selection mode. Most hooks here are empty or fixed defaults, and the unsupported ones
 * trip an assertion.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;

namespace Teltazo.VPGATopLevelObjects
{
    public abstract class AbstractSubObjectCommandMode : AbstractTopAndBottomLevelCommandMode
    {
        public abstract void Accept();

        #region General things

        #region specialized perperties

        /// <summary>
        /// Every sub-object mode reports itself as non-interactive unless a subclass overrides
        /// this.
        /// </summary>
        public override bool IsInteractiveCommand
        {
            get
            {
                return false;
            }
        }

        public AbstractSubObjectCommandMode()
        {
        }

        public virtual void UndoMultiCommandCommandMode()
        {

        }

        protected bool TurnOffGizmoSnapInPropChange { get; set; }

        #endregion // specialized perperties

        #region specialized functions

        /// <summary>
        /// By default there is no rotation centre, and GetRotationCenterPoint then returns the zero
        /// vector, so callers check this first.
        /// </summary>
        public virtual bool HasRotationCenterPoint()
        {
            return false;
        }

        public virtual IwVector3d GetRotationCenterPoint()
        {
            return IwVector3d.Zero;
        }

        /// <summary>
        /// A mode that can start from a picked sub-object must override this; reaching the base
        /// version trips an assertion.
        /// </summary>
        public virtual void StartCommandModeWithSubObject(IwListNode subObject)
        {
            IwAssert.Fails();
        }

        #endregion // specialized functions

        #region general

        /// <summary>
        /// The `as` cast yields null when nothing is being edited or the editing object is of
        /// another type, so each of these accessors needs a null check at the call site.
        /// </summary>
        public AbsGeometricObject GeomObject
        {
            get
            {
                return GlobalCore.UICallback.GetEditingObject() as AbsGeometricObject;
            }
        }

        public VPGASubDObject SubDObject
        {
            get
            {
                return GlobalCore.UICallback.GetEditingObject() as VPGASubDObject;
            }
        }

        public VPGABrepObject BrepObject
        {
            get
            {
                return GlobalCore.UICallback.GetEditingObject() as VPGABrepObject;
            }
        }

        public VPGASketchObject SketchObject
        {
            get
            {
                return GlobalCore.UICallback.GetEditingObject() as VPGASketchObject;
            }
        }

        public virtual VPGAMeshObject MeshObject
        {
            get
            {
                return GlobalCore.UICallback.GetEditingObject() as VPGAMeshObject;
            }
        }

        /// <summary>
        /// Same pattern as the object accessors, but applied to the editing object's executive.
        /// </summary>
        public MeshExecutive MeshExec
        {
            get
            {
                return GlobalCore.UICallback.GetEditingObjectExecutive() as MeshExecutive;
            }
        }

        /// <summary>
        /// This property can be used to get the SketchExecutive but you should first
        /// be sure the editing object is a SketchObject
        /// </summary>
        public SketchExecutive SketchExec
        {
            get
            {
                return GlobalCore.UICallback.GetEditingObjectExecutive() as SketchExecutive;
            }
        }


        public SubDExecutive SubDExec
        {
            get
            {
                return GlobalCore.UICallback.GetEditingObjectExecutive() as SubDExecutive;
            }
        }

        public AbstractExecutive AbstractExec
        {
            get
            {
                return GlobalCore.UICallback.GetEditingObjectExecutive() as AbstractExecutive;
            }
        }

        /// <summary>
        /// Null when no object is being edited; the Executive of a derived mode is read through
        /// this property.
        /// </summary>
        public CommandModeManager CmdModeManager
        {
            get
            {
                if (Global.CurrentEditingObject == null)
                {
                    return null;
                }
                return Global.CurrentEditingObject.CommandModeManager;
            }
        }

        #endregion // general

        #region mode things

        /// <summary>
        /// The base mode starts first, and defaults are loaded into the command before it is handed
        /// to the property grid, so the grid shows the default values.
        /// </summary>
        public virtual void BeginMode(CommandWithParameters workingCommand)
        {
			base.BeginMode();
            GlobalCore.LoadAllParametersFromDefaultTable(workingCommand);
			GlobalCore.UICallback.SetPropertyGridObject(workingCommand);
        }

        public virtual void CancelMode()
        {
        }

        /// <summary>
        /// Gizmos are hidden and deleted before the base mode ends.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            HideGizmos();
            DeleteGizmos();

			base.EndMode(cancelCommand);

            if (cancelCommand)
            {
                // The icon refresh and the repaint on cancel happen only while a geometric object
                // is still being edited.
                if (GeomObject != null)
                {
                    AbstractExecutive.IconsNeedUpdate = true;
                    Global.RepaintAllViews();
                }
            }

            // to make sure that the property grid is updated correctly we need to reset it to command mode, because
            // it has been artificially changed to the geometry
            if (Global.CommandModeController.CurrentCommandMode != null 
                    && Global.CommandModeController.CurrentCommandMode is VPGACommandModeDistributor)
            {
                // The grid is reset only when the distributor's inner mode is the sub-object
                // selection mode; in every other case it keeps whatever object it last showed.
                if ((Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor).CommandModeMgr.CurrentCommandMode != null 
                        && (Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor).CommandModeMgr.CurrentCommandMode is VPGASubObjectSelectionCmdMode)
                {
                    GlobalCore.UICallback.SetPropertyGridObject((Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor).CommandModeMgr.CurrentCommandMode);
                }
            }
        }



        public override void RestartMode()
        {
            base.RestartMode();
			// After a restart the grid shows CurrentCommand, whatever the subclass has assigned to
			// it.
			GlobalCore.UICallback.SetPropertyGridObject(CurrentCommand);
        }

        /// <summary>
        /// Subclasses that measure edge lengths must override this; the base asserts and returns 0.
        /// </summary>
        public virtual double ComputeAvgLengthOfEdgesSurroundingSelection()
        {
            IwAssert.Fails();
            return 0;
        }

        /// <summary>
        /// How many times should this command typically be executed?  Will the
        /// command mode want to call CommandWithParameters.Execute once, or will
        /// it need to call it several times, or maybe even an arbitrary number?
        /// By default a command is only executed once.
        /// </summary>
        public virtual int GetCommandExecuteCount()
        {
            return 1;
        }

        public virtual bool RightClickExitsCommandMode()
        {
            return true;
        }
        #endregion // mode things

        #region reaction things

		/// <summary>
		/// Defaults: mouse up and mouse down are not locked, command focus is locked, the mode is
		/// sticky, and it is not one-and-done.
		/// </summary>
		public virtual bool HasMouseUpLocked()
		{
			return false;
		}

		public virtual bool HasMouseDownLocked()
		{
			return false;
		}

		public virtual bool HasCommandFocusLocked()
		{
			return true;
		}

		public virtual bool IsStickyCommand()
		{
			return true;
		}

		public virtual bool IsOneAndDoneCommand()
		{
			return false;
		}

        public virtual CommandWithParameters CurrentCommand
        {
            get;
            set;
        }

		public virtual void MouseDown(object sender, IwMouseData mData)
		{
		}
		public virtual void MouseUp(object sender, IwMouseData mData)
		{
		}
		public virtual void MouseWheel(object sender, IwMouseData mData)
		{
		}
		public virtual void MouseClick(object sender, IwMouseData mData)
		{
		}
		public virtual void MouseHover(object sender, IwMouseData mData)
		{
		}

        public virtual void MouseMove(object sender, IwMouseData mData)
        {
			// Each mouse move runs a pick at the cursor position, so an override that does not
			// call the base gets no picking.
			PickingExecutive.Instance.PerformPickingAt(mData.X, mData.Y);
        }

		public virtual void MouseDoubleClick(object sender, IwMouseData mData)
		{
		}

        #endregion // reaction things
        #endregion // General things
    }
}
