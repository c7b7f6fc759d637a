/*
 * Defines Time, a finite duration in seconds. It converts implicitly to and from double, compares
 * and hashes by its seconds, and formats as a number followed by " sec". TryParse accepts that
 * form back. TimeConverter routes string and numeric conversions through these members so that
 * TypeDescriptor-based conversion can use the type.
 */
#nullable enable
using System;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Globalization;

namespace Teltazo.SolidsSharp.Core;

[Serializable]
[TypeConverter(typeof(TimeConverter))]
public readonly struct Time : IComparable, IComparable<Time>, IEquatable<Time>, IFormattable
{
    public double Seconds { get; }

    public Time(double seconds)
    {
        // NaN and infinities throw, so the implicit conversion from double throws on them too.
        // default(Time) is still zero seconds.
        if (!double.IsFinite(seconds))
            throw new ArgumentOutOfRangeException(nameof(seconds), "Time must be finite.");

        Seconds = seconds;
    }

    public double InSeconds() => Seconds;

    public static implicit operator Time(double seconds) => new(seconds);
    public static implicit operator double(Time time) => time.Seconds;

    public int CompareTo(Time other) => Seconds.CompareTo(other.Seconds);
    public int CompareTo(object? other)
    {
        // A null object sorts before any Time, and an object of any other type throws.
        if (other is null) return 1;
        if (!(other is Time time)) throw new ArgumentException("Expected a Time.", nameof(other));
        return CompareTo(time);
    }

    public bool Equals(Time other) => Seconds.Equals(other.Seconds);
    public override bool Equals(object? other) => other is Time time && Equals(time);
    public override int GetHashCode() => Seconds.GetHashCode();
    public override string ToString() => ToString(null, CultureInfo.CurrentCulture);
    public string ToString(string? format, IFormatProvider? provider)
        => Seconds.ToString(format, provider) + " sec";

    public static bool TryParse(string? text, IFormatProvider? provider, out Time time)
    {
        time = default;
        // Null text becomes empty and fails to parse. A trailing "sec" in any letter case is
        // removed along with the whitespace before it, so "1.5 sec" and "1.5SEC" both yield 1.5
        // seconds.
        text = (text ?? string.Empty).Trim();
        if (text.EndsWith("sec", StringComparison.OrdinalIgnoreCase))
            text = text[..^3].TrimEnd();
        // Finiteness is checked before the constructor runs, so the constructor cannot throw here.
        // The final pattern only assigns time and is always true.
        return double.TryParse(text, NumberStyles.Float, provider, out var seconds)
               && double.IsFinite(seconds) && (time = new Time(seconds)) is var _;
    }
}

public static class TimeExtensions
{
    public static Time Seconds(this double seconds) => new(seconds);
    public static Time Seconds(this int seconds) => new(seconds);
}

public sealed class TimeConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType)
        => sourceType == typeof(string) || sourceType == typeof(double) || sourceType == typeof(int) || sourceType == typeof(float) || base.CanConvertFrom(context, sourceType);
    public override bool CanConvertTo(ITypeDescriptorContext? context, Type? destinationType)
        => destinationType == typeof(string) || destinationType == typeof(double) || base.CanConvertTo(context, destinationType);
    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
    {
        culture ??= CultureInfo.CurrentCulture;
        if (value is string text)
            return Time.TryParse(text, culture, out var time) ? time : throw new FormatException("Enter a finite duration in seconds, for example 1.5 sec.");
        // Numbers go through the constructor, so a non-finite double or float raises
        // ArgumentOutOfRangeException.
        if (value is double or int or float)
            return new Time(Convert.ToDouble(value, culture));
        return base.ConvertFrom(context, culture, value);
    }
    public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType)
    {
        if (value is Time time && destinationType == typeof(string))
            return time.ToString(null, culture ?? CultureInfo.CurrentCulture);
        if (value is Time time2 && destinationType == typeof(double))
            return time2.Seconds;
        return base.ConvertTo(context, culture, value, destinationType);
    }
}
