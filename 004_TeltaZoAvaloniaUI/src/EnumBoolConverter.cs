using System;
using Avalonia.Data;
using Avalonia.Data.Converters;
using System.Globalization;

namespace Teltazo.AvaloniaUI
{

	public class EnumBoolConverter : VPGAValueConverter
	{
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Matches by name, so the parameter must spell the enum member exactly; a null value
			// or parameter throws.
			return (value.ToString() == parameter.ToString());
            //This converts the radio button from a group of boolean values (isCrosshair, isJunction, isVertex) isCrosshair = true -> update the radio button to be crosshair's value.  And the reverver - also
		}

        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Unchecking a button leaves the source unchanged, so only the newly checked button
			// writes its enum value.
			if ((bool)value == false)
                return BindingOperations.DoNothing;
			else
				return Enum.Parse(targetType, parameter.ToString());
		}
	}
}
