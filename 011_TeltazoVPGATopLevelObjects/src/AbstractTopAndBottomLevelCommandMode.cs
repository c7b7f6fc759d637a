/*
 * Base for interactive command modes. It tracks modifier keys and selection options, and ties each
 * mode to the gizmos that the open context's gizmo container holds for it. BeginMode, PauseMode,
 * RestartMode and EndMode create, hide, show and dispose those gizmos, and EndMode also resets the
 * toolbar and property grid. KeyDown builds a typed string in KeyboardInput, one key at a time. On
 * Enter, SendKeyboardString evaluates that string through ConvertStringToDoubleValue against the
 * part and sketch parameter tables and passes the number to SetSelectedGizmoValue, which only runs
 * when some gizmo of this mode is selected.
 */
using System.Text.Json.Serialization;
using System.Text.Json;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// System.Text.Json writes and reads derived command modes with a "commandModeType" discriminator
/// property; each derived type needs a JsonDerivedType registration for that discriminator to be
/// used.
/// </summary>
[Serializable]
[JsonPolymorphic(TypeDiscriminatorPropertyName = "commandModeType")]
public abstract class AbstractTopAndBottomLevelCommandMode : AbsGeometricObject
{

    #region IsASubCommandModeClass data members

    protected IwVector2d LastMouseMove { get; set; }

    /// <summary>
    /// Modes that start a left-button press set this.
    /// </summary>
    public bool MouseButtonHeld { get; set; }   // Did we start a left click drag from this command mode

    /// <summary>
    /// Only derived modes can move the recorded press position, since the setter is protected.
    /// </summary>
    public IwVector2d MouseDownPt { get; protected set; }

    // command mode option keys

    public bool ErrorStartingMode { get; set; }

    public bool AltHeld { get; set; }

    /// <summary>
    /// Backed by m_ctrlHeld so derived modes can read or set the flag through the field.
    /// SetSelectionFilters writes it from the physical key state, and KeyUp clears it when either
    /// Ctrl key is released.
    /// </summary>
    public bool CtrlHeld
    {
        get => m_ctrlHeld;
        set => m_ctrlHeld = value;
    }

    public bool ShiftHeld { get; set; }
    /// <summary>
    /// Lets outside callers force add-to-selection without Shift; SetSelectionFilters ORs it into
    /// AddToSelectionOption.
    /// </summary>
    public bool ExternalAddToSelectionOption { get; set; }

    /// <summary>
    /// This and the next two options are recomputed on every SetSelectionFilters call, so values
    /// set directly last only until that call.
    /// </summary>
    public bool AddToSelectionOption { get; set; }    // ADD to selection

    public bool ToggleSelectionOption { get; set; }

    public bool AddGeometryOption { get; set; }

    public bool CopyGeometryOption { get; set; }

    protected bool InTransformEvent = false;
    protected bool m_ctrlHeld;

    /// <summary>
    /// Forces CopyGeometryOption on in SetSelectionFilters, whatever keys are down.
    /// </summary>
    public bool CopyMode { get; set; }

    /// <summary>
    /// Forces AddGeometryOption on in SetSelectionFilters, even when the A key is up.
    /// </summary>
    public bool AdditiveMode = false;

    #endregion

    public AbstractTopAndBottomLevelCommandMode() : base( null )
    {
    }

    #region IsASubCommandMode abstract methods

    // Undo/redo command if applicable
    public virtual void Undo( out bool handled )
    {
        // The base reports the undo as not handled, so callers know to handle it some other way.
        handled = false;
    }

    /// <summary>
    /// Sends the cursor position to the gizmo container, which updates hover and active state.
    /// Returns true while a gizmo is hovered or still active, so a drag that has left the gizmo's
    /// outline still counts as a hit.
    /// </summary>
    public bool HitGizmoOnMove( int X, int Y )
    {
        // Check to see if we have moused over the arrows of the widget
        int xx = X;
        int yy = Y;
        double discSize = 1.0;
        // The disc size handed to the container is one minus the ComputeBlend result.
        discSize = 1.0 - IwMath.ComputeBlend( discSize, 2, 1.0, 1.0 );


        Global.OpenContext.GizmoObjContainer.OnMove( xx, yy, discSize );

        if( Global.OpenContext.GizmoObjContainer.HoverGizmo != null || Global.OpenContext.GizmoObjContainer.ActiveGizmo != null )
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Toolbar commands are disabled only when no object is being edited, so an open editing
    /// session keeps them. The gizmos of this mode are then disposed, and the property grid is
    /// cleared and the object viewer refreshed.
    /// </summary>
    public virtual void EndMode( bool cancelCommand = false )
    {
        if (Global.CurrentEditingObject == null)
        {
            GlobalCore.UICallback.SetGraphicsToolbarWindowCommands( false, false );
        }

        this.DeleteGizmos();
        GlobalCore.UICallback.SetPropertyGridObject(null);
		GlobalCore.UICallback.RefreshObjectViewer();
    }

    /// <summary>
    /// Only hides the gizmos. They stay registered so RestartMode can show them again; EndMode is
    /// the call that disposes them.
    /// </summary>
    public virtual void PauseMode()
    {
        this.HideGizmos();
    }

    /// <summary>
    /// ErrorStartingMode is reset before CreateGizmos so that an override can set it to abort the
    /// start. In that case the gizmos are not shown, although the toolbar and property grid have
    /// already been switched to this mode.
    /// </summary>
    public virtual void BeginMode()
    {
        GlobalCore.UICallback.SetGraphicsToolbarWindowCommands( true, true );
		GlobalCore.UICallback.SetPropertyGridObject(this);
        this.ErrorStartingMode = false;
        this.CreateGizmos();

        if( this.ErrorStartingMode == true )
        {
            return;
        }
		this.ShowGizmos();
    }
    

    public override
    void Render( Viewport viewport )
    {
        if ( viewport == Global.ActiveViewport)
        {
            if( Global.PlatformSettings.DisplayCommandModeName == true )
            {
            }
        }
    }

    /// <summary>
    /// Counterpart of PauseMode: it shows the existing gizmos again and creates none.
    /// </summary>
    public virtual void RestartMode()
    {
        this.ShowGizmos();
    }

    #endregion

    #region utility functions used by command modes
    /// <summary>
    /// Looks up the gizmos that belong to this mode and stops at the first one with anything
    /// selected. With no gizmos it returns false. SendKeyboardString uses this to decide whether
    /// typed input applies at all.
    /// </summary>
    public virtual bool IsAnyGizmoSelected()
    {
        IwTArray<Gizmo> gizmos = Global.OpenContext.GizmoObjContainer.GetGizmosOfCommandMode( this );
        foreach( Gizmo g in gizmos )
        {
            if( g.IsAnythingInGizmoSelected() == true )
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only gizmos that are hidden are switched on, so visible ones are not written again.
    /// </summary>
    public virtual void ShowGizmos()
    {
        IwTArray<Gizmo> gizmos = Global.OpenContext.GizmoObjContainer.GetGizmosOfCommandMode( this );
        foreach( Gizmo g in gizmos )
        {
            if( g.IsNodeVisible == false )
            {
                g.IsNodeVisible = true;
            }
        }
    }

    public void HideGizmos()
    {
        IwTArray<Gizmo> gizmos = Global.OpenContext.GizmoObjContainer.GetGizmosOfCommandMode( this );
        foreach( Gizmo g in gizmos )
        {
            g.IsNodeVisible = false;
        }
    }

    /// <summary>
    /// Disposes every gizmo the container lists for this mode; EndMode calls this.
    /// </summary>
    public void DeleteGizmos()
    {
        IwTArray<Gizmo> gizmos = Global.OpenContext.GizmoObjContainer.GetGizmosOfCommandMode( this );
        foreach( Gizmo g in gizmos )
        {
            g.Dispose();
        }
    }

    public virtual void CreateGizmos()
    {
    }

    public virtual void SnapGizmoPlacements()
    {
    }

    /// <summary>
    /// Maps a single flag onto HideGizmos or ShowGizmos, so overrides of ShowGizmos apply here too.
    /// </summary>
    public virtual void SetGizmoVisibility( bool visible )
    {
        if( visible == false )
        {
            this.HideGizmos();
        }
        else
        {
            this.ShowGizmos();
        }
    }

    /// <summary>
    /// The base throws a computation error. A mode with gizmos that take typed values must override
    /// this, or pressing Enter with a gizmo selected throws; KeyDown catches that and clears the
    /// typed text.
    /// </summary>
    public virtual void SetSelectedGizmoValue( double value )
    {
        IwAssert.Throw( IwThrowExceptions.ComputationError );
    }

    /// <summary>
    /// Reads the physical key state at call time, not from an event. With Ctrl and Shift both down,
    /// add, toggle and copy are all true. Because &amp;&amp; binds tighter than ||, CopyMode alone
    /// also turns copy on.
    /// </summary>
    public virtual void SetSelectionFilters()
    {
        this.CtrlHeld = NativeMethods.IsKeyDown( WindowsKey.ControlKey ) == true;
        this.ShiftHeld = NativeMethods.IsKeyDown( WindowsKey.ShiftKey ) == true;
        this.AddToSelectionOption = this.ShiftHeld == true || this.ExternalAddToSelectionOption;
        this.ToggleSelectionOption = this.CtrlHeld == true;

        this.AddGeometryOption = NativeMethods.IsKeyDown( WindowsKey.A ) == true || AdditiveMode;
        this.CopyGeometryOption = this.CtrlHeld == true && this.ShiftHeld == true || this.CopyMode;
    }

    #endregion

    #region old v1.0 keyboard event handlers

    /// <summary>
    /// Clears the Ctrl or Shift flag when either the left or the right key of that pair is
    /// released; a null event is ignored.
    /// </summary>
    public virtual void KeyUp( object sender, Avalonia.Input.KeyEventArgs e )
    {
        Avalonia.Input.KeyEventArgs keyEvent = e;
        if( keyEvent != null )
        {
            if( CtrlHeld == true )
            {
                if( keyEvent.Key == Avalonia.Input.Key.LeftCtrl || keyEvent.Key == Avalonia.Input.Key.RightCtrl )
                {
                    CtrlHeld = false;
                }
            }
            if( this.ShiftHeld == true )
            {
                if( keyEvent.Key == Avalonia.Input.Key.LeftShift || keyEvent.Key == Avalonia.Input.Key.RightShift )
                {
                    ShiftHeld = false;
                }
            }
        }
    }
    /// <summary>
    /// Splits on spaces and commas and keeps only the tokens that parse with the current culture.
    /// For "1, 2 x" the tokens are "1", "", "2" and "x", so the result is 1 and 2; empty tokens
    /// made by ", " fail to parse and are dropped.
    /// </summary>
    public IwTArray< double > ParseKeyboardDoubleString( string doubleString )
    {
        
        IwTArray< double > dArray = new();
        char[] splitChar = { ' ', ',' };

        string[] splitArray = doubleString.Split( splitChar );

        foreach( var item in splitArray )
        {
            if( double.TryParse( item, out double value ) == true )
            {
                dArray.Add( value );
            }
        }

        return dArray;
    }

    public virtual void KeyUpTopLevel( object sender, Avalonia.Input.KeyEventArgs e )
    {
        KeyUp( sender, e );
    }

    /// <summary>
    /// The base ignores key-up events that arrive as a WindowsKey.
    /// </summary>
    public virtual void KeyUpTopLevel( WindowsKey key )
    {
    }

    #endregion

    /// <summary>
    /// Text typed so far, built up by KeyDown and consumed on Enter. It starts null; += on a null
    /// string in C# just yields the appended text.
    /// </summary>
    protected string KeyboardInput { get; set; }

    /// <summary>
    /// When true, the next digit or letter starts a new buffer instead of extending the old one,
    /// and the flag is cleared.
    /// </summary>
    protected bool SavingPreviousKeyboardString { get; set; }

    /// <summary>
    /// Evaluates the text as an expression against the part parameter table and, while a sketch is
    /// being edited, that sketch's equation table. On any result other than Success, resultDouble
    /// stays NaN.
    /// </summary>
    public IwParameterStatus ConvertStringToDoubleValue( string keyboardString, out double resultDouble )
    {
        resultDouble = double.NaN;
        // An empty string is rejected at once, before any table is touched.
        if( keyboardString == "" )
        {
            return IwParameterStatus.UnknownError;
        }

        IwTArray< string > addedVariables = new();
        IwEquationTable? equationTable = null;
        try
        {
            // Only a sketch being edited supplies an equation table; any other editing object
            // leaves it null.
            VPGASketchObject? sketch = GlobalCore.UICallback.GetEditingObject() as VPGASketchObject;
            if( sketch != null )
            {
                equationTable = sketch.Sketch.EquationTable;
            }

            IwEquationTable? gotPartTable = null;
            if( Global.OpenContext != null )
            {
                gotPartTable = Global.OpenContext.PartParameterTable;
            }

            // equationTable stays null unless a sketch is being edited, so this call runs only
            // with a sketch in edit.
            IwParameterStatus paramStatus = equationTable?.SetupReferenceConstraints() ?? IwParameterStatus.Success;
            if( paramStatus != IwParameterStatus.Success )
            {
                return paramStatus;
            }


            double parsedDouble = 0.0;
            if( IwEquationEvaluator.EvaluateStringWithParameterTables( gotPartTable, equationTable, keyboardString, out parsedDouble ) != TokenStringStatus.ValidTokenString )
            {
                // An invalid expression also discards the typed text, so the next keys start a
                // fresh string.
                this.KeyboardInput = "";
                return IwParameterStatus.UnknownError;
            }

            resultDouble = parsedDouble;
        }
        finally
        {
            // Cleanup, remove the variables we just added for expression purposes.
            foreach( var variableName in addedVariables )
            {
                equationTable.RemoveVariable( variableName );
            }

        }
        return IwParameterStatus.Success;
    }

    /// <summary>
    /// With no gizmo of this mode selected, it returns Success without evaluating anything. KeyDown
    /// clears the text afterwards either way, so that input is lost.
    /// </summary>
    public virtual IwStatus SendKeyboardString( string keyboardString )
    {
        if( this.IsAnyGizmoSelected() == true )
        {
            if( this.ConvertStringToDoubleValue( keyboardString, out double value ) == IwParameterStatus.Success )
            {
                SetSelectedGizmoValue( value );
            }
            else
            {
                return IwStatus.Error;
            }
        }
        return IwStatus.Success;
    }

    public virtual void KeyDownTopLevel( object sender, Avalonia.Input.KeyEventArgs e )
    {
        KeyDown( sender, e );
    }

    public virtual void KeyDownTopLevel( WindowsKey key, bool ctrlKeyPressed = false )
    {
        IwAssert.Fails(); // Needs to be implemented by sub class
    }

    /// <summary>
    /// Turns key presses into characters in KeyboardInput. Enter submits the text, Backspace trims
    /// it, symbols are mapped per key, and single digits or letters are appended.
    /// </summary>
    public virtual void KeyDown( object sender, Avalonia.Input.KeyEventArgs e )
    {

        if( e != null )
        {
            KeyConverter converter = new KeyConverter();

            string input = converter.ConvertToString( e.Key );
            if( input.Contains( "NumPad" ) == true )
            {
                // Drops the six-character "NumPad" prefix, so "NumPad7" becomes "7".
                input = input.Remove( 0, 6 );
            }

            if( e.Key == Avalonia.Input.Key.Enter )
            {
                // The buffer is cleared after every Enter, whether the value was applied, rejected
                // or threw.
                try
                {
                    this.SendKeyboardString( this.KeyboardInput );

                    KeyboardInput = "";
                }
                catch
                {
                    KeyboardInput = "";
                }

                return;
            }

            if( e.Key == Avalonia.Input.Key.Back )
            {
                // Removes the last character; on an empty buffer it does nothing and returns.
                if( KeyboardInput != null )
                {
                    if( KeyboardInput.Length > 0 )
                    {
                        int removeLastIdx = KeyboardInput.Length - 1;
                        KeyboardInput = KeyboardInput.Remove( removeLastIdx, 1 );
                    }
                    return;
                }
            }

            // A Shift key pressed on its own adds no text.
            if( e.Key == Avalonia.Input.Key.LeftShift || e.Key == Avalonia.Input.Key.RightShift )
            {
                return;
            }

            // Read from the physical key state into a static field that every instance shares.
            shiftIsDown = NativeMethods.IsKeyDown( WindowsKey.ShiftKey );

            // force convert to lower case on non-shifted alphabetic keys
            if( IsAlphabetic( input ) == true && shiftIsDown == false )
            {
                input = input.ToLower();
            }

            bool hotKeyHandled = false;
            // Shifted digit and punctuation keys map to their symbols: Shift+8 to "*", Shift+9 to
            // "(", Shift+0 to ")", Shift+minus to "_" and Shift+plus to "+". While Shift is held,
            // none of the symbol branches below are tried.
            if( shiftIsDown == true )
            {
                if( e.Key == Avalonia.Input.Key.D8 )
                {
                    KeyboardInput += "*";
                    hotKeyHandled = true;
                    return;
                }
                if( e.Key == Avalonia.Input.Key.D9 )
                {
                    KeyboardInput += "(";
                    hotKeyHandled = true;
                    return;
                }
                if( e.Key == Avalonia.Input.Key.D0 )
                {
                    KeyboardInput += ")";
                    hotKeyHandled = true;
                    return;
                }
                if( e.Key == Avalonia.Input.Key.OemMinus )
                {
                    KeyboardInput += "_";
                    hotKeyHandled = true;
                    return;
                }
                if( e.Key == Avalonia.Input.Key.OemPlus )
                {
                    KeyboardInput += "+";
                    hotKeyHandled = true;
                    return;
                }
            }
            else if( e.Key == Avalonia.Input.Key.OemPeriod || e.Key == Avalonia.Input.Key.Decimal )
            {
                KeyboardInput += ".";
                hotKeyHandled = true;
                return;
            }
            else if( e.Key == Avalonia.Input.Key.Space )
            {
                KeyboardInput += " ";
                hotKeyHandled = true;
                return;
            }
            else if( e.Key == Avalonia.Input.Key.Divide || e.Key == Avalonia.Input.Key.OemQuestion )
            {
                KeyboardInput += "/";
                hotKeyHandled = true;
                return;
            }
            else if( e.Key == Avalonia.Input.Key.Multiply )
            {
                KeyboardInput += "*";
                hotKeyHandled = true;
                return;
            }
            else if( e.Key == Avalonia.Input.Key.Subtract )
            {
                KeyboardInput += "-";
                hotKeyHandled = true;
                return;
            }
            else if( e.Key == Avalonia.Input.Key.Add )
            {
                KeyboardInput += "+";
                hotKeyHandled = true;
                return;
            }
            else if( e.Key == Avalonia.Input.Key.OemPlus )
            {
                KeyboardInput += "=";
                hotKeyHandled = true;
                return;
            }
            else if( e.Key == Avalonia.Input.Key.OemMinus )
            {
                KeyboardInput += "-";
                hotKeyHandled = true;
                return;
            }

            if( hotKeyHandled == false )
            {
                // Only keys whose name passes the digit or letter test are appended; other keys
                // are dropped silently.
                if( IsANumber( input ) == true || IsAlphabetic( input ) == true )
                {
                    if( SavingPreviousKeyboardString == true )
                    {
                        SavingPreviousKeyboardString = false;
                        KeyboardInput = "";
                    }
                    KeyboardInput += input;
                }
            }
        }
    }

    /// <summary>
    /// Tests whether the text is a substring of "0123456789", so "7" and "345" pass but "13" does
    /// not.
    /// </summary>
    public bool IsANumber( string testString )
    {
        if( testString.Contains( "NumPad" ) == true )
        {
            testString = testString.Remove( 0, 6 );
        }

        if( "0123456789".Contains( testString ) == false )
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Same substring test, ignoring case, against the alphabet: "a" and "ABC" pass, "Enter" fails.
    /// </summary>
    public bool IsAlphabetic( string testString )
    {
        string testString2 = testString.ToLower();
        if( "abcdefghijklmnopqrstuvwxyz".Contains( testString2 ) == false )
        {
            return false;
        }
        return true;
    }

    public bool IsANumericOperator( string testString )
    {
        if( "()*/+-".Contains( testString ) == false )
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Uses the open context's model unit abbreviation, and "cm" when no context is open.
    /// </summary>
    public virtual string KeyboardUnitDisplay
    {
        get
        {
            if( Global.OpenContext != null )
            {
                return ( Global.OpenContext.ModelUnitsAbreviation );
            }
            else
            {
                return "cm";
            }

        }
    }

    /// <summary>
    /// The x offset is added to the cursor x, and the y offset is subtracted from the cursor y.
    /// </summary>
    public void DrawTextNearCursor( string textToDraw, int lastMouseX, int lastMouseY, int xOffset, int yOffset, int textSize, IwColor textColor )
    {
        int usableY = lastMouseY;
        Viewport.DrawStringOnScreen( textToDraw, lastMouseX + xOffset, usableY - yOffset, textColor, textSize, Teltazo.OpenGL.ViewportFontStyle.Regular );
    }

    private static bool shiftIsDown;
}
