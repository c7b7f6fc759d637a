/*
 * Provides the shared behaviour for sketch command modes that edit an existing constraint or
 * dimension through an interactive sketching command. Assigning CurrentCommand shows the command
 * in the property grid and subscribes OnCommandPropChange to its PropertyChanged event, so edits
 * made in the grid invalidate the sketch and repaint the views. Typed keyboard text is parsed to a
 * number, handed to the command with SetValue and applied at once. Render draws the current and
 * typed values beside the cursor position that MouseMove records. EndMode puts the sketch back in
 * the property grid and disposes and clears the command.
 */
namespace Teltazo.AvaloniaUI
{
    using Teltazo.VPGATopLevelObjects;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Sketch;
    using Teltazo.SubCommands;
    using System.ComponentModel;

    /// <summary> Abstract class for a command mode where the pulpose is to modify an already existing constraint or dimension in a Sketch. </summary>
    public abstract class AbstractSketchInteractiveOperationCmdMode : AbstractSubObjectCommandMode
    {
        /// <summary>
        /// When true, OnCommandPropChange returns at once, so a caller can change command
        /// properties without triggering invalidation and repaint.
        /// </summary>
        public bool PropertyChangeNotificationTurnedOff;

        /// <summary>
        /// Backing field for CurrentCommand; Dispose disposes it directly rather than through the
        /// property.
        /// </summary>
        private AbstractInteractiveSketchingCmd m_currentCommand = null;
        public virtual AbstractInteractiveSketchingCmd CurrentCommand
        {
            get
            {
                return m_currentCommand;
            }
            set
            {
                // Assigning null only clears the field; a non-null command is also made the
                // property grid object and starts feeding OnCommandPropChange.
                m_currentCommand = value;
                if (m_currentCommand != null)
                {
                    GlobalCore.UICallback.SetPropertyGridObject(CurrentCommand);
                    m_currentCommand.PropertyChanged += OnCommandPropChange;
                }
            }
        }
        /// <summary>
        /// Last cursor position in screen pixels, set by MouseMove and used by
        /// DrawKeyboardNearCursor to place its text.
        /// </summary>
        protected int LastMouseX = 0;
        protected int LastMouseY = 0;

        public override IwStatus SendKeyboardString(string keyboardString)
        {
            // Text that cannot be converted to a number stops here with IwStatus.Error, before the
            // command or the base class sees it.
            IwParameterStatus status = ConvertStringToDoubleValue(keyboardString, out double value);
            if(status != IwParameterStatus.Success)
            {
                return IwStatus.Error;
            }
            if (CurrentCommand != null)
            {
                // The parsed value is stored on the command and executed immediately, and the
                // geometry object is then invalidated so the next repaint shows the result.
                CurrentCommand.SetValue(value);
                CurrentCommand.PublicExecuteInternal();
                GeomObject.Invalidate( ValidationTypes.MeshGraphics | 
                                                    ValidationTypes.AllGraphics |
                                                    ValidationTypes.Geometry | 
                                                    ValidationTypes.Geometry | 
                                                    ValidationTypes.AllGraphics | 
                                                    ValidationTypes.Geometry | 
                                                    ValidationTypes.SilhouetteCurvesGraphics) ;
                Global.RepaintAllViews();
            }
            else
            {
                // With no command, the text goes to the base handling, and the method still
                // returns OK.
                base.SendKeyboardString(keyboardString);
            }
            return IwStatus.OK;
        }

        /// <summary>
        /// Label drawn before the typed value; derived modes override it, e.g. the angle mode uses
        /// "New Angle = ".
        /// </summary>
        public virtual string ValueName() => "New Distance = ";

        public override void Render(Viewport viewport)
        {
            if(CurrentCommand is not null) DrawKeyboardNearCursor("Current = " + CurrentCommand.GetValue().ToString(), ValueName());

            base.Render(viewport);
        }
        public override string KeyboardUnitDisplay
        {
            get
            {
                // Falls back to "cm" when no context is open.
                if(Global.OpenContext is not null) return Global.OpenContext.ModelUnitsAbreviation;
                return "cm";
            }
        }

        public override bool HasCommandFocusLocked()
        {
            return true;
        }

        public virtual void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            if (PropertyChangeNotificationTurnedOff) return;
            if(CurrentCommand is null) return;
            // Lets the command revalidate itself before the sketch object is invalidated and all
            // views are repainted.
            CurrentCommand.UpdateCommandIfInvalid();
            SketchObject.Invalidate(ValidationTypes.MeshGraphics | 
                                                    ValidationTypes.AllGraphics |
                                                    ValidationTypes.Geometry | 
                                                    ValidationTypes.Geometry | 
                                                    ValidationTypes.AllGraphics | 
                                                    ValidationTypes.Geometry | 
                                                    ValidationTypes.SilhouetteCurvesGraphics);
            Global.RepaintAllViews();
        }

        public override bool IsStickyCommand()
        {
            return true;
        }

        /// <summary>
        /// Draws two lines to the right of the last cursor position: textString with the unit on
        /// the upper line, and valueName followed by the typed input on the lower line.
        /// </summary>
        public void DrawKeyboardNearCursor(string textString, string valueName)
        {
            int fontSize = 12;
            IwColor textColor = Global.PlatformSettings.TextColor;

            //We want the keyboard entry to stand out, a little larger and with a different color.
            if (KeyboardInput != null && KeyboardInput.Length > 0)
            {
                // larger font size for when we are entering a keyboard value
                fontSize = 18;
                //black color, mostly so we can see it on white background
                textColor.A = 255;
                textColor.R = 0;
                textColor.G = 0;
                textColor.B = 0;
            }

            // draw dimension text above cursor
            Viewport.DrawStringOnScreen(textString + " " + KeyboardUnitDisplay, LastMouseX + 20, LastMouseY - 20 - fontSize - 12, textColor, fontSize);

            // draw "New Distance" message with value below that.
            string valueString = KeyboardInput + " " + KeyboardUnitDisplay;

            // With nothing typed, the value becomes a single space, so only the label is shown.
            if (KeyboardInput == null || KeyboardInput.Length < 1)
            {
                valueString = " ";
            }
            // The value line sits 25 px above the cursor, and the upper line sits at LastMouseY -
            // 20 - fontSize - 12, e.g. 44 px above the cursor at size 12 or 50 px at size 18.
            Viewport.DrawStringOnScreen(valueName  + valueString, LastMouseX + 20, LastMouseY - 25, textColor, fontSize);
        }

        /// <summary>
        /// The empty body means mouse-up does nothing in this mode, and the base handling is not
        /// run.
        /// </summary>
        public override void MouseUp(object sender, IwMouseData mData)
        {
        }

        public override void MouseMove(object sender, IwMouseData mData)
        {
            // The position is stored before the repaint so the text follows the cursor.
            LastMouseX = mData.X;
            LastMouseY = mData.Y;
            base.MouseMove(sender, mData);
            Global.RepaintAllViews();
        }

        public override void EndMode(bool cancelCommand = false)
        {
            base.EndMode(cancelCommand);
            // Gives the property grid back to the sketch being edited, or null when the editing
            // object is not a VPGASketchObject.
            GlobalCore.UICallback.SetPropertyGridObject(GlobalCore.UICallback.GetEditingObject() as VPGASketchObject);
            if(CurrentCommand is not null)
            {
                // Clearing the command means that a derived BeginMode, which only creates a
                // command while CurrentCommand is null, builds a new one next time.
                CurrentCommand.Dispose();
                CurrentCommand = null;
            }
        }

        #region Dispose

        protected override void Dispose(bool disposing)
        {
            // Because of the IsDisposed guard, later Dispose calls do nothing here.
            if (!IsDisposed)
            {
                if (disposing) // Release managed ressources
                {
                    m_currentCommand?.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        #endregion

        protected AbstractSketchInteractiveOperationCmdMode()
            : base()
        { }
    }
}
