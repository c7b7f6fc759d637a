/*
 * Attributes that attach UI metadata to code. ParamAttribute describes an editable parameter:
 * title, tooltip, control flags, tab order, and object-typed default, minimum, maximum and
 * increment. DialogDefaultable is a bare marker, and UICommandAttribute describes a menu command.
 * The angle, percent, time and distance subclasses hide the four object-typed values with double
 * properties. Their setters wrap the number in an Angle, Percent, Time or Distance and store it in
 * the base property. Usages can therefore write plain numeric literals, while code reading the
 * attribute as a ParamAttribute sees typed values.
 */
using System;

namespace Teltazo.SolidsSharp.Core;

/// <summary>
/// Carries no data; the only thing that can be read is whether a property has it.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class DialogDefaultable : Attribute
{
	public DialogDefaultable()
	{
	}
}

/// <summary>This attribute is used for defining parameters </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
[Serializable]
public class ParamAttribute : Attribute
{
	public string Title { get; set; }

	public string ToolTip { get; set; }

	public ParameterControlTypes ControlFlags { get; set; }

	public int TabOrder { get; set; }

	public object Default { get; set; }

	public object Min { get; set; }

	public object Max { get; set; }

	public object Inc { get; set; }

	/// <summary>
	/// Default, Min, Max and Inc stay null here, so code reading them off a plain ParamAttribute
	/// must handle an unset value.
	/// </summary>
	public ParamAttribute()
	{
		ControlFlags = ParameterControlTypes.None;
		ToolTip = null;
		Title = null;
		TabOrder = 0;
	}
}

public class AngleParamAttribute : ParamAttribute
{
	public AngleUnits Unit { get; set; }

	/// <summary>
	/// The setter converts with the Unit in effect at that moment. The constructor sets Unit first,
	/// so a usage with Default = 90 stores 90 in that unit. Changing Unit later does not reconvert
	/// values already stored. Reading any of these four before it has been set fails on the null
	/// base value.
	/// </summary>
	public new double Default
	{
		get
		{
			return ((Angle)base.Default).AngleInUnits;
		}
		set
		{
			base.Default = new Angle(Unit, value);
		}
	}

	public new double Min
	{
		get
		{
			return ((Angle)base.Min).AngleInUnits;
		}
		set
		{
			base.Min = new Angle(Unit, value);
		}
	}

	public new double Max
	{
		get
		{
			return ((Angle)base.Max).AngleInUnits;
		}
		set
		{
			base.Max = new Angle(Unit, value);
		}
	}

	public new double Inc
	{
		get
		{
			return ((Angle)base.Inc).AngleInUnits;
		}
		set
		{
			base.Inc = new Angle(Unit, value);
		}
	}

	public AngleParamAttribute(AngleUnits unit)
	{
		Unit = unit;
	}
}

public class PercentParamAttribute : ParamAttribute
{
	public new double Default
	{
		get
		{
			return ((Percent)base.Default).PercentValue;
		}
		set
		{
			base.Default = new Percent(value);
		}
	}

	public new double Min
	{
		get
		{
			return ((Percent)base.Min).PercentValue;
		}
		set
		{
			base.Min = new Percent(value);
		}
	}

	public new double Max
	{
		get
		{
			return ((Percent)base.Max).PercentValue;
		}
		set
		{
			base.Max = new Percent(value);
		}
	}

	public new double Inc
	{
		get
		{
			return ((Percent)base.Inc).PercentValue;
		}
		set
		{
			base.Inc = new Percent(value);
		}
	}
}

public sealed class TimeParamAttribute : ParamAttribute
{
	public new double Default
	{
		get
		{
			return ((Time)base.Default).Seconds;
		}
		set
		{
			base.Default = new Time(value);
		}
	}

	public new double Min
	{
		get
		{
			return ((Time)base.Min).Seconds;
		}
		set
		{
			base.Min = new Time(value);
		}
	}

	public new double Max
	{
		get
		{
			return ((Time)base.Max).Seconds;
		}
		set
		{
			base.Max = new Time(value);
		}
	}

	public new double Inc
	{
		get
		{
			return ((Time)base.Inc).Seconds;
		}
		set
		{
			base.Inc = new Time(value);
		}
	}

	/// <summary>
	/// Sets Default to 0 seconds and Inc to 0.1 seconds, so those two getters work without being
	/// assigned; Min and Max still start unset.
	/// </summary>
	public TimeParamAttribute()
	{
		Default = 0.0;
		Inc = 0.1;
	}
}

public class DistanceParamAttribute : ParamAttribute
{
	public DistanceUnits Unit { get; set; }

	public new double Default
	{
		get
		{
			return ((Distance)base.Default).DistanceInUnits;
		}
		set
		{
			base.Default = new Distance(Unit, value);
		}
	}

	public new double Min
	{
		get
		{
			return ((Distance)base.Min).DistanceInUnits;
		}
		set
		{
			base.Min = new Distance(Unit, value);
		}
	}

	public new double Max
	{
		get
		{
			return ((Distance)base.Max).DistanceInUnits;
		}
		set
		{
			base.Max = new Distance(Unit, value);
		}
	}

	public new double Inc
	{
		get
		{
			return ((Distance)base.Inc).DistanceInUnits;
		}
		set
		{
			base.Inc = new Distance(Unit, value);
		}
	}

	public DistanceParamAttribute(DistanceUnits unit)
	{
		Unit = unit;
	}
}

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
public sealed class UICommandAttribute : Attribute
{
	private string menuName;

	private UICommandType commandType;

	private string commandName;

	private string description;

	private int key;

	/// <summary>Command placement in UI menus (for now just main). At the moment it's a 1-level deep menu and 1-level deep dropdown menu at the bottom of it. if MenuEntryName.First() == '|' then it's a single-level deep dropdown menu name.</summary>
	public string MenuName => menuName;

	/// <summary>A name for a command appearing in UIs.</summary>
	public string CommandName => commandName;

	/// <summary>A UI description for the command.</summary>
	public string Description => description;

	public int Key => key;

	/// <summary>Command type: Push or Toggle.</summary>
	public UICommandType CommandType => commandType;

	public UICommandAttribute()
	{
	}

	/// <summary>
	/// The key arrives as object and is unboxed to int, which accepts a boxed int or a boxed enum
	/// backed by int and throws otherwise. The parameterless constructor leaves every field null or
	/// zero.
	/// </summary>
	public UICommandAttribute(UICommandType commandType, string menuName, string commandName, object key, string description)
	{
		this.menuName = menuName;
		this.commandType = commandType;
		this.commandName = commandName;
		this.description = description;
		this.key = (int)key;
	}
}
