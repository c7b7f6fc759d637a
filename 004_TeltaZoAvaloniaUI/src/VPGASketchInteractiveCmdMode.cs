/*
 * Base for sketch modes that drive an interactive command. Assigning CurrentCommand subscribes
 * OnCommandPropChange to the command's PropertyChanged events. Derived modes set
 * PropertyChangeNotificationTurnedOff while writing values back, so their handlers ignore the
 * resulting changes. A right mouse press accepts the mode and pops it off the mode controller.
 * Disposal disposes the held command.
 */
using System;
using System.ComponentModel;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// The base abstract class that all Sketching Command Modes derive from.
    /// </summary>
    public abstract class VPGASketchInteractiveCmdMode : AbstractSubObjectCommandMode
    {
        //-----------------------------------------------------------------------------
        #region Fields
        AbstractInteractiveSketchingCmd m_currentCommand;
        /// <summary>
        /// Derived handlers return early while this flag is true, so values written back during a
        /// preview don't trigger another rebuild.
        /// </summary>
        public bool PropertyChangeNotificationTurnedOff = false;
        #endregion

        //-----------------------------------------------------------------------------
        #region Properties

        public virtual AbstractInteractiveSketchingCmd CurrentCommand
        {
            get { return m_currentCommand; }
            set
            {
                // A null value is ignored, and the previous command stays current.
                if (value != null)
                {
                    m_currentCommand = value;
                    m_currentCommand.PropertyChanged += OnCommandPropChange;
                }
            }
        }

        #endregion

        //-----------------------------------------------------------------------------
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        protected VPGASketchInteractiveCmdMode()
            : base()
        {
        }

        #endregion

        //-----------------------------------------------------------------------------
        #region Public Methods

        public virtual void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
        }

        public override void MouseDown(object sender, IwMouseData mData)
        {
            // Only the right button is handled here, and Accept runs before the mode is popped.
            if (mData.RightButton)
            {
                this.Accept(); // Accepting a SketchModeCommand will result in the commit of the command being previewed.
                Global.CommandModeController.PopCommandMode(false, true);
            }
        }

        public virtual void SendCommand()
        {
            // The command is sent, both curve-graphics caches are invalidated, and all views are
            // repainted.
            CurrentCommand.Send();
            this.SketchExec.Invalidate(ValidationTypes.BrepCurveGraphics);
            this.SketchObject.Invalidate(ValidationTypes.BrepCurveGraphics);
            Global.RepaintAllViews();
        }
        #region IAcceptCommand Members

        /// <summary>
        /// Accepting here only invalidates the sketch object's curve graphics and repaints.
        /// </summary>
        public override void Accept()
        {
            this.SketchObject.Invalidate(ValidationTypes.BrepCurveGraphics);
            Global.RepaintAllViews();
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// The internal Dispose method.
        /// </summary>
        /// <param name="disposing"> True if we are to manually cleanup. </param>
        protected override void Dispose(bool disposing)
        {
            // Cleanup runs only while the mode is not yet disposed, and the command is disposed
            // only on an explicit Dispose call.
            if (!IsDisposed)
            {
                if (disposing)
                {
                    // Dispose of the current command.
                    m_currentCommand?.Dispose();
                }

                // Base disposal runs after the command has been disposed.
                base.Dispose(disposing);
            }
        }

        #endregion

        #endregion
    }
}
