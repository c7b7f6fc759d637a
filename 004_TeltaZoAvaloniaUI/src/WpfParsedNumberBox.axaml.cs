/*
 * A numeric entry control keeps a nullable Value inside an optional Minimum and Maximum, and
 * offers an editor text box, two spinner buttons, wheel stepping and horizontal dragging to change
 * that value. Every assignment to Value passes through LimitValue as a coercion step. A change to
 * the range re-coerces Value and then raises RangeChanged, and a change to Value raises
 * ValueChanged. Changes made in the editor are posted to the dispatcher, limited, and written back
 * so that the editor and Value agree. A press on the spinner becomes a drag once the pointer
 * leaves the increase button's horizontal span, and a release or a lost capture ends the drag.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

namespace Teltazo.AvaloniaUI
{
  /************************************************************************
   Example:
   numberBox.Value = 20;
   numberBox.Increment = 5;
   numberBox.Maximum = 100;
   numberBox.Minimum = 10;

   Other properties:
   numberBox.IsEnabled = true/false
  ************************************************************************/
  public partial class WpfParsedNumberBox : UserControl, IWpfParsedNumberBox
  {
    /// <summary>
    /// Set on a spinner press and cleared on release or capture loss. While it is set, OnMouseMove
    /// checks whether a drag should start.
    /// </summary>
    private bool m_mouseDownOnSpinner;
    /// <summary>
    /// Becomes true once a pressed pointer leaves the increase button horizontally. While it is
    /// true, every pointer move recomputes Value.
    /// </summary>
    private bool m_draggingSpinner;
    /// <summary>
    /// The base value captured at press time. The drag adds its offset to this base rather than to
    /// the current Value, so repeated moves never accumulate.
    /// </summary>
    private double m_prevValue;
    /// <summary>
    /// The press x position; the drag distance is measured from here.
    /// </summary>
    private double m_mouseXDown;
    private double m_mouseYDown;
    //-----------------------------------------------------------------------------------
    public static readonly AvaloniaProperty ValueProperty =
      UiProperty.Register( "Value", typeof( double? ), typeof( WpfParsedNumberBox ),
        new FrameworkPropertyMetadata( null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceNumberValue ) );
    /// <summary>
    /// The default is 0, but the constructor sets it to 1. A change runs OnRangeChanged, so Value
    /// is coerced again.
    /// </summary>
    public static readonly AvaloniaProperty IncrementProperty =
      UiProperty.Register( "Increment", typeof( double ), typeof( WpfParsedNumberBox ),
        new PropertyMetadata( 0.0, OnRangeChanged ) );
    /// <summary>
    /// Null means no lower bound. IsValidLimit accepts only null or a finite number, which rejects
    /// NaN and infinities.
    /// </summary>
    public static readonly AvaloniaProperty MinimumProperty =
      UiProperty.Register( "Minimum", typeof( double? ), typeof( WpfParsedNumberBox ),
        new PropertyMetadata( null, OnRangeChanged ), IsValidLimit );
    public static readonly AvaloniaProperty MaximumProperty =
      UiProperty.Register( "Maximum", typeof( double? ), typeof( WpfParsedNumberBox ),
        new PropertyMetadata( null, OnRangeChanged ), IsValidLimit );
    /// <summary>
    /// Defaults to true and binds two-way by default.
    /// </summary>
    public static readonly AvaloniaProperty IsExpandedProperty =
       UiProperty.Register( "IsExpanded", typeof( bool ), typeof( WpfParsedNumberBox ),
        new FrameworkPropertyMetadata() {
          BindsTwoWayByDefault = true,
          DefaultValue = true
        }
       );
    //-----------------------------------------------------------------------------------
    public double? Value
    {
      get { return (double?)GetValue( ValueProperty ); }
      set { SetValue( ValueProperty, value ); }
    }
    public double Increment
    {
      get { return (double)GetValue( IncrementProperty ); }
      set { SetValue( IncrementProperty, value ); }
    }
    public double? Minimum
    {
      get { return (double?)GetValue( MinimumProperty ); }
      set { SetValue( MinimumProperty, value ); }
    }
    public double? Maximum
    {
      get { return (double?)GetValue( MaximumProperty ); }
      set { SetValue( MaximumProperty, value ); }
    }
    public event RoutedPropertyChangedEventHandler<double?> ValueChanged;
    public event EventHandler RangeChanged;
    public TextBox EditorTextBox
    {
      get { return this.MyTextBox; }
    }
    public Button IncreaseSpinnerButton
    {
      get { return this.IncreaseButton; }
    }
    public Button DecreaseSpinnerButton
    {
      get { return this.DecreaseButton; }
    }
    /// <summary>
    /// Replaces the value property without removing a template-time binding.
    /// </summary>
    /// <param name="value">The desired value.</param>
    public void SetCurrentValuePreservingBinding( double? value )
      => SetCurrentValue( ValueProperty, value );
    /// <summary>
    /// Limits the value to the configured minimum and maximum.
    /// </summary>
    /// <param name="value">The value to limit.</param>
    /// <returns>The limited value, if any.</returns>
    public double? LimitValue( double? value )
    {
      // Null passes through untouched, so an empty box stays empty whatever the range.
      if( value == null )
        return null;
      double minimum = Minimum ?? double.NegativeInfinity;
      // Raising maximum to at least minimum keeps Math.Clamp from throwing when the limits are
      // inverted. For example, Minimum 10 and Maximum 5 give maximum 10, so every value becomes
      // 10.
      double maximum = Math.Max( minimum, Maximum ?? double.PositiveInfinity );
      // With Minimum 10 and Maximum 100, an input of 150 gives 100 and an input of 3 gives 10.
      return Math.Clamp( value.Value, minimum, maximum );
    }
    //-----------------------------------------------------------------------------------
    private static bool IsValidLimit( object value ) => value is null || double.IsFinite( (double)value );
    //-----------------------------------------------------------------------------------
    private static object? CoerceNumberValue( AvaloniaObject sender, object? value )
    {
      // The coercion callback; the limited result is stored in place of the value that was
      // assigned.
      return ((WpfParsedNumberBox)sender).LimitValue( (double?)value );
    }
    //-----------------------------------------------------------------------------------
    private static void OnValueChanged( AvaloniaObject sender, AvaloniaPropertyChangedEventArgs e )
    {
      var p = (WpfParsedNumberBox)sender;
      // Subscribers receive the old and new values as a typed routed-property-changed argument.
      p.ValueChanged?.Invoke( p, new RoutedPropertyChangedEventArgs<double?>( (double?)e.OldValue, (double?)e.NewValue ) );
    }
    //-----------------------------------------------------------------------------------
    private static void OnRangeChanged( AvaloniaObject sender, AvaloniaPropertyChangedEventArgs e )
    {
      //this ensures that adjustments in the range will cause the value, if needed, to be limited
      var masterNumberBox = (WpfParsedNumberBox)sender;
      // Value is re-limited before RangeChanged fires, so listeners already see it within the new
      // range. For example, raising Minimum to 10 while Value is 5 moves Value to 10.
      masterNumberBox.CoerceValue( ValueProperty );
      masterNumberBox.RangeChanged?.Invoke( masterNumberBox, EventArgs.Empty );
    }
    //-----------------------------------------------------------------------------------
    public bool IsExpanded
    {
      get => (bool)GetValue( IsExpandedProperty );
      set => SetValue( IsExpandedProperty, value );
    }
    /************************************************************************
    /// <summary>
    /// Default constructor
    /// </summary>
    /************************************************************************/
    public WpfParsedNumberBox()
    {
      // Set before InitializeComponent, so by default a drag moves one unit per 20 pixels.
      Increment = 1;
      InitializeComponent();
      MyTextBox.PropertyChanged += ( _, change ) =>
      {
        // Only changes to the editor's Value property trigger synchronization.
        if( change.Property != WpfUnitlessTextBox.ValueProperty )
          return;
        // Deferred at background priority so the editor's own change completes before the value is
        // limited and written back.
        Dispatcher.UIThread.Post(
          SynchronizeEditorWithLimitedValue,
          DispatcherPriority.Background );
      };
    }
    /// <summary>
    /// Synchronizes only exceptional parser values after the new editor value is limited.
    /// </summary>
    private void SynchronizeEditorWithLimitedValue()
    {
      // The limited editor value is pushed into Value first, and then Value is copied back to the
      // editor if they still differ. With Maximum 100, an editor value of 250 makes Value 100 and
      // resets the editor to 100. SetCurrentValue leaves existing bindings in place.
      double? limitedValue = LimitValue( MyTextBox.Value );
      if( limitedValue != Value )
        SetCurrentValue( ValueProperty, limitedValue );
      if( MyTextBox.Value != Value )
        MyTextBox.SetCurrentValue( WpfUnitlessTextBox.ValueProperty, Value );
    }
    //-----------------------------------------------------------------------------------
    public void OnIncreaseButtonClick( object sender, RoutedEventArgs e )
    {
      // Stepping is delegated to the editor, and the result returns to Value through the editor's
      // PropertyChanged handler.
      MyTextBox.IncreaseValue();
    }
    public void OnDecreaseButtonClick( object sender, RoutedEventArgs e )
    {
      MyTextBox.DecreaseValue();
    }
    public void OnSpinnerMouseDown( object sender, Avalonia.Input.PointerPressedEventArgs e)
    {
      m_mouseXDown = e.GetPosition( this ).X;
      m_mouseYDown = e.GetPosition( this ).Y;
      m_mouseDownOnSpinner = true;
      // The drag base falls back to Minimum when Value is empty, and to 0 when both are empty.
      m_prevValue = Value ?? Minimum ?? 0.0;
    }
    /// <summary>
    /// The spinner buttons' pointer-release handler; the wheel handler calls OnSpinnerMouseUp itself.
    /// </summary>
    private void OnSpinnerPointerReleased(object sender, Avalonia.Input.PointerReleasedEventArgs e)
    {
        OnSpinnerMouseUp(sender, e);
    }

    public void OnSpinnerMouseUp( object sender, PointerEventArgs e )
    {
      // Releases the capture that OnMouseMove takes when a drag starts.
      e.Pointer.Capture( null );
      m_mouseDownOnSpinner = false;
      m_draggingSpinner = false;
      Cursor = null;
      // MyCanvas is visible only while a drag is in progress.
      MyCanvas.IsVisible = false;
    }
    public void OnMouseMove( object sender, PointerEventArgs e )
    {
      var x = e.GetPosition( this ).X;
      if( m_mouseDownOnSpinner && !m_draggingSpinner )
      {
        // The increase button's left edge, converted into this control's coordinates so it can be
        // compared with x.
        double increaseButtonLeft = IncreaseButton.TransformToVisual( this ).Transform( new Point( 0, 0 ) ).X;
        double increaseButtonRight = increaseButtonLeft + IncreaseButton.Bounds.Width;
        // Only horizontal movement out of the button's span starts a drag; vertical movement never
        // does.
        if( x < increaseButtonLeft || x > increaseButtonRight )
        {
          m_draggingSpinner = true;
          Cursor = new Cursor( StandardCursorType.SizeWestEast );
          // Capturing the pointer keeps move and release events arriving even when the pointer
          // leaves the control.
          e.Pointer.Capture( this );
        }
      }
      if( m_draggingSpinner )
      {
        MyCanvas.IsVisible = true;
        double dx = x - m_mouseXDown;
        // With base 20, Increment 5 and a move of 40 px to the right, Value becomes 20 + (40/20)*5
        // = 30. The assignment is coerced, so the result stays within range.
        Value = m_prevValue + (dx / 20.0) * Increment;
      }
    }
    //-----------------------------------------------------------------------------------
    private void MyTextBox_MouseDoubleClick( object sender, TappedEventArgs e )
    {
      MyTextBox.SelectAll();
    }
    private void MyTextBox_MouseWheel( object sender, PointerWheelEventArgs e )
    {
      // The loop runs while i < Delta.Y, so a delta of 0.5 steps once and a delta of 1.5 steps
      // twice.
      if( e.Delta.Y > 0 )
      {
        for( int i = 0; i < e.Delta.Y; i++ )
        {
          MyTextBox.IncreaseValue();
        }
      }
      else if( e.Delta.Y < 0 )
      {
        // The negative direction mirrors the positive one, using the magnitude of the delta.
        for( int i = 0; i < -e.Delta.Y; i++ )
        {
          MyTextBox.DecreaseValue();
        }
      }
    }
    //-----------------------------------------------------------------------------------
    protected override void OnPointerReleased( PointerReleasedEventArgs e )
    {
      // A release delivered to the control itself still clears the spinner state when the press
      // began on the spinner.
      if( m_mouseDownOnSpinner )
        OnSpinnerMouseUp( this, e ); // Simulating mouse up on spinner
      base.OnPointerReleased( e );
    }
    protected override void OnPointerCaptureLost( PointerCaptureLostEventArgs e )
    {
      // Resets the same state as OnSpinnerMouseUp but without calling Capture, because the capture
      // is already gone.
      m_mouseDownOnSpinner = false;
      m_draggingSpinner = false;
      Cursor = null;
      MyCanvas.IsVisible = false;
      base.OnPointerCaptureLost( e );
    }

    /// <summary>
    /// These explicit interface members forward to the control's own IsEnabled and PropertyChanged.
    /// </summary>
    bool IWpfParsedNumberBox.IsEnabled { get { return this.IsEnabled; } set { this.IsEnabled = value; } }
    event System.EventHandler<AvaloniaPropertyChangedEventArgs>? IWpfParsedNumberBox.PropertyChanged {
      add { PropertyChanged += value; }
      remove { PropertyChanged -= value; }
    }
  }

}
