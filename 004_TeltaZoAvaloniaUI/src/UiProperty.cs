/*
 * Registers Avalonia properties, plain or attached, from a metadata object that carries a default
 * value, a two-way flag, a coercion callback, a change callback and layout or render option flags.
 * The non-generic entry points use reflection to close the private generic cores over types known
 * only at run time. The cores turn the metadata into Avalonia registration arguments. Observe then
 * attaches a class handler that reads the same metadata instance on every change.
 */
using System;
using System.Runtime;
using System.Reflection;
using Avalonia;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Creates an Avalonia property from WPF-style metadata without using the WPF API.
/// PropertyValue rooted FrameworkPropertyMetadata options are represented by the fields below.
/// </summary>
public static class UiProperty
{
    public static AvaloniaProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata? metadata = null, Func<object?, bool>? validate = null)
    {
        // MakeGenericMethod throws ArgumentException if ownerType does not derive from
        // AvaloniaObject, and Invoke wraps any exception the core throws in a
        // TargetInvocationException.
        return (AvaloniaProperty)typeof(UiProperty).GetMethod(nameof(RegisterCore), BindingFlags.NonPublic | BindingFlags.Static)!
            .MakeGenericMethod(ownerType, propertyType)
            .Invoke(null, [name, metadata ?? new PropertyMetadata(), validate])!;
    }

    /// <summary>
    /// Typed form: the owner and value types as type arguments, the default value, and whether
    /// bindings to the property are two-way by default.
    /// </summary>
    public static AvaloniaProperty Register<TOwner, T>(string name, T defaultValue, bool bindsTwoWayByDefault) where TOwner : AvaloniaObject
    {
        // Calls the core directly with no reflection, validation or coercion.
        return RegisterCore<TOwner, T>(name, new FrameworkPropertyMetadata { DefaultValue = defaultValue, BindsTwoWayByDefault = bindsTwoWayByDefault }, null);
    }

    public static AvaloniaProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata? metadata = null, Func<object?, bool>? validate = null)
    {
        // Only the value type is a type argument here, because the attached core takes the owner
        // as an ordinary argument.
        return (AvaloniaProperty)typeof(UiProperty).GetMethod(nameof(RegisterAttachedCore), BindingFlags.NonPublic | BindingFlags.Static)!
            .MakeGenericMethod(propertyType)
            .Invoke(null, [name, ownerType, metadata ?? new PropertyMetadata(), validate])!;
    }

    private static AvaloniaProperty RegisterCore<TOwner, T>(string name, PropertyMetadata metadata, Func<object?, bool>? validate) where TOwner : AvaloniaObject
    {
        // A null default becomes default(T), which is 0 for double. Any other value must unbox to
        // exactly T, so a boxed int 1 for a double property throws InvalidCastException.
        var defaultValue = metadata.DefaultValue is null ? default : (T)metadata.DefaultValue;
        // The validator is adapted to the typed signature by boxing, bindings default to TwoWay
        // only when the flag is set, and the coerced result is cast back to T.
        var property = AvaloniaProperty.Register<TOwner, T>(name, defaultValue, validate: validate is null ? null : value => validate(value),
            defaultBindingMode: metadata.BindsTwoWayByDefault ? BindingMode.TwoWay : BindingMode.OneWay,
            coerce: metadata.Coerce is null ? null : (owner, value) => (T)metadata.Coerce(owner, value!)!);
        Observe<TOwner>(property, metadata);
        return property;
    }

    private static AvaloniaProperty RegisterAttachedCore<T>(string name, Type owner, PropertyMetadata metadata, Func<object?, bool>? validate)
    {
        var defaultValue = metadata.DefaultValue is null ? default : (T)metadata.DefaultValue;
        // Registering against AvaloniaObject lets the attached property be set on any Avalonia
        // object.
        var property = AvaloniaProperty.RegisterAttached<AvaloniaObject, T>(name, owner, defaultValue, validate: validate is null ? null : value => validate(value),
            defaultBindingMode: metadata.BindsTwoWayByDefault ? BindingMode.TwoWay : BindingMode.OneWay,
            coerce: metadata.Coerce is null ? null : (obj, value) => (T)metadata.Coerce(obj, value!)!);
        Observe<AvaloniaObject>(property, metadata);
        return property;
    }

    private static void Observe<TOwner>(AvaloniaProperty property, PropertyMetadata metadata) where TOwner : AvaloniaObject
    {
        // One class handler serves every instance of TOwner, so per-instance state must come from
        // owner or args.
        property.Changed.AddClassHandler<TOwner>((owner, args) =>
        {
            // The metadata callback runs before any invalidation.
            metadata.Changed?.Invoke(owner, args);
            // Measure and arrange flags have no effect on owners that are not Layoutable.
            if (owner is Layoutable layoutable)
            {
                if (metadata.Options.HasFlag(FrameworkPropertyMetadataOptions.AffectsMeasure))
                {
                    layoutable.InvalidateMeasure();
                }

                if (metadata.Options.HasFlag(FrameworkPropertyMetadataOptions.AffectsArrange))
                {
                    layoutable.InvalidateArrange();
                }
            }

            // AffectsRender only repaints owners that are Visuals.
            if (owner is Visual visual && metadata.Options.HasFlag(FrameworkPropertyMetadataOptions.AffectsRender))
            {
                visual.InvalidateVisual();
            }
        });
    }
}
