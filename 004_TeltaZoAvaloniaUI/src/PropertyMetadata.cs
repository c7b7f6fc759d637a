/*
 * Holds a property's default value, change callback, coercion function and option flags;
 * FrameworkPropertyMetadata only adds constructors, including one that also sets the options.
 */
using Avalonia;

namespace Teltazo.AvaloniaUI;

public class PropertyMetadata(
    object value = null,
    Action<AvaloniaObject, AvaloniaPropertyChangedEventArgs> changed = null,
    Func<AvaloniaObject, object, object> coerce = null)
{
    public object DefaultValue { get; set; } = value;
    public Action<AvaloniaObject, AvaloniaPropertyChangedEventArgs> Changed { get; set; } = changed;
    public Func<AvaloniaObject, object, object> Coerce { get; set; } = coerce;
    /// <summary>
    /// Has no flags unless the options constructor of FrameworkPropertyMetadata sets them.
    /// </summary>
    public FrameworkPropertyMetadataOptions Options { get; set; }
    public bool BindsTwoWayByDefault
    {
        get => Options.HasFlag(FrameworkPropertyMetadataOptions.BindsTwoWayByDefault);
        // Sets or clears only the two-way flag and leaves any other option bits as they were.
        set => Options = value ? Options | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault
            : Options & ~FrameworkPropertyMetadataOptions.BindsTwoWayByDefault;
    }
}

public sealed class FrameworkPropertyMetadata : PropertyMetadata
{
    public FrameworkPropertyMetadata() : base(null, null, null) { }
    public FrameworkPropertyMetadata(object value, Action<AvaloniaObject, AvaloniaPropertyChangedEventArgs> changed = null,
        Func<AvaloniaObject, object, object> coerce = null) : base(value, changed, coerce) { }
    public FrameworkPropertyMetadata(object value, FrameworkPropertyMetadataOptions options,
        Action<AvaloniaObject, AvaloniaPropertyChangedEventArgs> changed = null,
        Func<AvaloniaObject, object, object> coerce = null) : base(value, changed, coerce) => Options = options;
}
