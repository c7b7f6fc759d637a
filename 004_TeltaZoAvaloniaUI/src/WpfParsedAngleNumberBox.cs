/*
 * A user control for editing a nullable double that is kept within optional Minimum and Maximum
 * limits and can be changed with step buttons or by dragging sideways from the spinner. Every
 * Value write passes through LimitValue, and a change to Increment, Minimum or Maximum re-runs
 * that clamp before RangeChanged fires. The drag works across several handlers: a press records
 * the pointer position and starting value, a move that leaves the increase button's horizontal
 * span begins the drag and captures the pointer, and a release or lost capture clears that state.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Teltazo.AvaloniaUI;

public partial class WpfParsedAngleNumberBox : UserControl, IWpfParsedNumberBox
{
	/// <summary>
	/// Two-way by default, and coerced through CoerceNumberValue, so a bound source can never push
	/// a value outside the current range into the control.
	/// </summary>
	public static readonly AvaloniaProperty ValueProperty = UiProperty.Register("Value", typeof(double?), typeof(WpfParsedAngleNumberBox), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceNumberValue));

	public static readonly AvaloniaProperty IncrementProperty = UiProperty.Register("Increment", typeof(double), typeof(WpfParsedAngleNumberBox), new PropertyMetadata(0.0, OnRangeChanged));

	/// <summary>
	/// IsValidLimit accepts null, meaning no bound, and rejects NaN and infinities.
	/// </summary>
	public static readonly AvaloniaProperty MinimumProperty = UiProperty.Register("Minimum", typeof(double?), typeof(WpfParsedAngleNumberBox), new PropertyMetadata(null, OnRangeChanged), IsValidLimit);

	public static readonly AvaloniaProperty MaximumProperty = UiProperty.Register("Maximum", typeof(double?), typeof(WpfParsedAngleNumberBox), new PropertyMetadata(null, OnRangeChanged), IsValidLimit);

	public static readonly AvaloniaProperty IsExpandedProperty = UiProperty.Register("IsExpanded", typeof(bool), typeof(WpfParsedAngleNumberBox), new FrameworkPropertyMetadata
	{
		BindsTwoWayByDefault = true,
		DefaultValue = true
	});

	/// <summary>
	/// Set on press and cleared on release or lost capture; a drag can only begin while it is true.
	/// </summary>
	private bool m_mouseDownOnSpinner;

	private bool m_draggingSpinner;

	/// <summary>
	/// The value when the press started; drag offsets are added to it rather than to the live
	/// Value.
	/// </summary>
	private double m_prevValue;

	private double m_mouseXDown;

	private double m_mouseYDown;
	public double? Value
	{
		get
		{
			return (double?)GetValue(ValueProperty);
		}
		set
		{
			SetValue(ValueProperty, value);
		}
	}

	public double Increment
	{
		get
		{
			return (double)GetValue(IncrementProperty);
		}
		set
		{
			SetValue(IncrementProperty, value);
		}
	}

	public double? Minimum
	{
		get
		{
			return (double?)GetValue(MinimumProperty);
		}
		set
		{
			SetValue(MinimumProperty, value);
		}
	}

	public double? Maximum
	{
		get
		{
			return (double?)GetValue(MaximumProperty);
		}
		set
		{
			SetValue(MaximumProperty, value);
		}
	}

	bool IWpfParsedNumberBox.IsEnabled
	{
		get
		{
			return IsEnabled;
		}
		set
		{
			IsEnabled = value;
		}
	}

	event EventHandler<AvaloniaPropertyChangedEventArgs> IWpfParsedNumberBox.PropertyChanged
	{
		add
		{
			base.PropertyChanged += value;
		}
		remove
		{
			base.PropertyChanged -= value;
		}
	}

	public TextBox EditorTextBox => MyTextBox;

	public Button IncreaseSpinnerButton => IncreaseButton;

	public Button DecreaseSpinnerButton => DecreaseButton;

	public event RoutedPropertyChangedEventHandler<double?> ValueChanged;

	public event EventHandler RangeChanged;

	/// <summary>
	/// A null value stays null. Missing limits become infinities. The upper bound is raised to the
	/// lower one so Math.Clamp never gets min above max: with Minimum 10 and Maximum 5 the range is
	/// 10 to 10, so 7 becomes 10.
	/// </summary>
	public double? LimitValue(double? value)
	{
		if (!value.HasValue)
		{
			return null;
		}
		double valueOrDefault = Minimum.GetValueOrDefault(double.NegativeInfinity);
		double val = Maximum.GetValueOrDefault(double.PositiveInfinity);
		double value2 = Math.Max(valueOrDefault, val);
		return Math.Clamp(value.Value, valueOrDefault, value2);
	}

	/// <summary>
	/// SetCurrentValue changes the value while keeping any binding on Value in place.
	/// </summary>
	public void SetCurrentValuePreservingBinding(double? value)
	{
		SetCurrentValue(ValueProperty, value);
	}

	private static bool IsValidLimit(object value)
	{
		if (value != null)
		{
			return double.IsFinite((double)value);
		}
		return true;
	}

	private static object CoerceNumberValue(AvaloniaObject sender, object value)
	{
		return ((WpfParsedAngleNumberBox)sender).LimitValue((double?)value);
	}

	private static void OnValueChanged(AvaloniaObject sender, AvaloniaPropertyChangedEventArgs e)
	{
		WpfParsedAngleNumberBox wpfParsedAngleNumberBox = (WpfParsedAngleNumberBox)sender;
		wpfParsedAngleNumberBox.ValueChanged?.Invoke(wpfParsedAngleNumberBox, new RoutedPropertyChangedEventArgs<double?>((double?)e.OldValue, (double?)e.NewValue));
	}

	private static void OnRangeChanged(AvaloniaObject sender, AvaloniaPropertyChangedEventArgs e)
	{
		WpfParsedAngleNumberBox wpfParsedAngleNumberBox = (WpfParsedAngleNumberBox)sender;
		// Re-coerces so that a Value already set is pulled inside the new range before listeners
		// hear of the change.
		wpfParsedAngleNumberBox.CoerceValue(WpfParsedAngleNumberBox.ValueProperty);
		wpfParsedAngleNumberBox.RangeChanged?.Invoke(wpfParsedAngleNumberBox, EventArgs.Empty);
	}

	public bool IsExpanded
	{
		get
		{
			return (bool)GetValue(IsExpandedProperty);
		}
		set
		{
			SetValue(IsExpandedProperty, value);
		}
	}

	public WpfParsedAngleNumberBox()
	{
		// Replaces the registered default step of 0 with 1.
		Increment = 1.0;
		InitializeComponent();
	}

	public void OnIncreaseButtonClick(object sender, RoutedEventArgs e)
	{
		try
		{
			// Any exception from stepping is caught and ignored, so the value stays as it was.
			MyTextBox.IncreaseValue();
		}
		catch
		{
		}
	}

	public void OnDecreaseButtonClick(object sender, RoutedEventArgs e)
	{
		try
		{
			MyTextBox.DecreaseValue();
		}
		catch
		{
		}
	}

	public void OnSpinnerMouseDown(object sender, Avalonia.Input.PointerPressedEventArgs e)
	{
		m_mouseXDown = e.GetPosition(this).X;
		m_mouseYDown = e.GetPosition(this).Y;
		m_mouseDownOnSpinner = true;
		// A null Value starts the drag from 0.
		m_prevValue = Value.GetValueOrDefault();
	}

	/// <summary>
	/// The spinner buttons' pointer-release handler; the wheel handler calls OnSpinnerMouseUp itself.
	/// </summary>
	private void OnSpinnerPointerReleased(object sender, Avalonia.Input.PointerReleasedEventArgs e)
	{
		OnSpinnerMouseUp(sender, e);
	}

	public void OnSpinnerMouseUp(object sender, PointerEventArgs e)
	{
		// Passing null releases any capture taken when the drag began.
		e.Pointer.Capture(null);
		m_mouseDownOnSpinner = false;
		m_draggingSpinner = false;
		Cursor = null;
		MyCanvas.IsVisible = false;
	}

	public void OnMouseMove(object sender, PointerEventArgs e)
	{
		double x = e.GetPosition(this).X;
		if (m_mouseDownOnSpinner && !m_draggingSpinner)
		{
			// Left edge of the increase button in this control's coordinates. Only horizontal
			// movement past either edge starts a drag; vertical movement never does.
			double x2 = ControlExtensions.Transform(VisualExtensions.TransformToVisual(IncreaseButton, this), new Point(0.0, 0.0)).X;
			double num = x2 + IncreaseButton.Bounds.Width;
			if (x < x2 || x > num)
			{
				m_draggingSpinner = true;
				Cursor = new Cursor(StandardCursorType.SizeWestEast);
				e.Pointer.Capture(this);
			}
		}
		if (m_draggingSpinner)
		{
			MyCanvas.IsVisible = true;
			double num2 = x - m_mouseXDown;
			// One unit per 20 pixels: a start of 5 and a move 30 pixels right gives 5 + 30 / 20 =
			// 6.5, which the Value setter then clamps.
			double? value = m_prevValue + num2 / 20.0;
			Value = value;
		}
	}

	private void MyTextBox_MouseDoubleClick(object sender, TappedEventArgs e)
	{
		MyTextBox.SelectAll();
	}

	private void MyTextBox_MouseWheel(object sender, PointerWheelEventArgs e)
	{
	}

	/// <summary>
	/// Ends a press that was released over the control rather than over a spinner button.
	/// </summary>
	protected override void OnPointerReleased(PointerReleasedEventArgs e)
	{
		if (m_mouseDownOnSpinner)
		{
			OnSpinnerMouseUp(this, e);
		}
		base.OnPointerReleased(e);
	}

	/// <summary>
	/// Clears the same drag state as OnSpinnerMouseUp when capture is taken away, for example by
	/// another element.
	/// </summary>
	protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
	{
		m_mouseDownOnSpinner = false;
		m_draggingSpinner = false;
		Cursor = null;
		MyCanvas.IsVisible = false;
		base.OnPointerCaptureLost(e);
	}
}
