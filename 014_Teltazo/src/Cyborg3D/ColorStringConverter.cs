/*
 * Avalonia value converter that turns an IwColor into its string form for display. The conversion
 * works one way only, because ConvertBack always yields null.
 */
namespace Teltazo.Cyborg3D;

using Teltazo.VPGATopLevelObjects;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Numerics;
using System.Text.Json;
using System.Timers;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using TDxSDK = TDx.SpaceMouse.Navigation3D;
using TDx.SpaceMouse.Navigation3D;
using Color = Avalonia.Media.Color;
using Cursor = Avalonia.Input.Cursor;
using IConverter = Avalonia.Data.Converters.IValueConverter;
using Path = System.IO.Path;
using RegKey = Microsoft.Win32.RegistryKey;
using SDir = System.IO.Directory;
using SFile = System.IO.File;
using SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects.Animation;

/// <summary>
/// Converts an Iw color to a string representation.
/// </summary>
public class ColorStringConverter : IConverter
{
   /// <summary>
   /// The value is cast directly to IwColor, so a value of any other type makes the cast throw.
   /// </summary>
   public object? Convert( object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture ) => ((IwColor)value!).ToString();

   /// <summary>
   /// Returning null means an edited string is never turned back into a color.
   /// </summary>
   public object? ConvertBack( object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture ) => null;
}
