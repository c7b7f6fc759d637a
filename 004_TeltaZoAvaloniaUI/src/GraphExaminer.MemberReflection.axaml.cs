/*
 * Wraps each instance property and field of an object as a bindable row that reads, formats and
 * writes its value through reflection. GraphExaminerReflection.GetMembers walks the object's type
 * and its base types and creates one GraphExaminerMember per member, and each member reads its
 * value at construction through Refresh. Setting ValueText converts the text with TryConvertText,
 * writes it through the setter or field, then re-reads the value and raises ValueChanged. A failed
 * conversion or write leaves the typed text in place and shows the message in StatusText.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ComponentModel;
using System.Globalization;

namespace Teltazo.AvaloniaUI;

/// <summary>Represents one public or declared member shown by the Graph Examiner.</summary>
public sealed class GraphExaminerMember : INotifyPropertyChanged
{
    /// <summary>
    /// The object whose member is read and written; every getter, setter and field access targets
    /// this instance.
    /// </summary>
    private readonly object owner;
    /// <summary>
    /// Exactly one of property and memberField is non-null, set by the constructor used, which is
    /// why the members below dereference memberField with ! whenever property is null.
    /// </summary>
    private readonly PropertyInfo? property;
    private readonly FieldInfo? memberField;
    /// <summary>
    /// Holds the formatted current value after Refresh, or the user's unapplied text after a failed
    /// edit.
    /// </summary>
    private string valueText = string.Empty;
    private string statusText = string.Empty;
    /// <summary>
    /// The last value read successfully, or null when reading failed; TrySetValue uses its runtime
    /// type for members typed as object.
    /// </summary>
    private object? currentValue;

    internal GraphExaminerMember(object owner, PropertyInfo property)
    {
        this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
        this.property = property ?? throw new ArgumentNullException(nameof(property));
        // Reads the value right away, so building a member runs the property getter once.
        Refresh();
    }

    internal GraphExaminerMember(object owner, FieldInfo memberField)
    {
        this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
        this.memberField = memberField ?? throw new ArgumentNullException(nameof(memberField));
        Refresh();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? ValueChanged;

    public string Kind => property is null ? GraphExaminerReflection.GetFieldKind(memberField!) : GraphExaminerReflection.GetPropertyKind(property);
    public bool IsProperty => property is not null;
    public string Name => property?.Name ?? memberField!.Name;
    public string DeclaredBy => (property?.DeclaringType ?? memberField!.DeclaringType)?.Name ?? string.Empty;
    public Type ValueType => property?.PropertyType ?? memberField!.FieldType;
    public string TypeName => GraphExaminerReflection.GetFriendlyTypeName(ValueType);
    public bool CanEdit
    {
        get
        {
            // A boxed value-type owner is never editable, because a write would only change the
            // boxed instance held here.
            if (owner.GetType().IsValueType)
                return false;
            if (property is not null)
            {
                MethodInfo? setter = property.GetSetMethod(true);
                // A setter of any visibility is accepted as long as at least one accessor is
                // public, so a public getter with a private setter still counts as editable.
                return GraphExaminerReflection.IsPublicProperty(property) && setter is not null && !setter.IsStatic;
            }

            // Const (IsLiteral) and readonly (IsInitOnly) fields are excluded, as are static ones.
            return memberField is not null && !memberField.IsStatic && !memberField.IsLiteral && !memberField.IsInitOnly;
        }
    }
    public bool IsReadOnly => !CanEdit;
    public object? CurrentValue => currentValue;
    public bool HasInspectableValue => GraphExaminerReflection.IsInspectableValue(currentValue);

    public string ValueText
    {
        get => valueText;
        set
        {
            // Skipping equal text stops a rebind of the same string from writing the member again.
            if (value == valueText)
                return;
            valueText = value;
            OnPropertyChanged(nameof(ValueText));
            // Applying after the notification means a successful write then replaces the text with
            // the re-read value, for example "007" typed into an int field becomes "7".
            ApplyValueText();
        }
    }

    public string StatusText
    {
        get => statusText;
        private set
        {
            if (statusText == value)
                return;
            statusText = value;
            OnPropertyChanged(nameof(StatusText));
        }
    }

    public void Refresh()
    {
        // The fields are assigned directly rather than through the property setters so that
        // refreshing never triggers another write; the four notifications at the end announce
        // every change together.
        if (TryReadValue(out object? value, out string? error))
        {
            currentValue = value;
            try
            {
                valueText = GraphExaminerReflection.FormatValue(value);
            }
            catch (Exception ex)
            {
                valueText = "<unavailable>";
                error = GraphExaminerReflection.GetExceptionMessage(ex);
            }

            // With no error, a read-only member shows "Read-only", or "Read-only (value copy)"
            // when the owner is a value type; an editable member shows an empty status.
            statusText = string.IsNullOrWhiteSpace(error)
                ? IsReadOnly ? owner.GetType().IsValueType ? "Read-only (value copy)" : "Read-only" : string.Empty
                : error;
        }
        else
        {
            currentValue = null;
            valueText = "<unavailable>";
            statusText = error ?? string.Empty;
        }

        OnPropertyChanged(nameof(CurrentValue));
        OnPropertyChanged(nameof(HasInspectableValue));
        OnPropertyChanged(nameof(ValueText));
        OnPropertyChanged(nameof(StatusText));
    }

    public bool TryReadValue(out object? value, out string? error)
    {
        try
        {
            if (property is not null)
            {
                // Non-public getters are included, so private properties can still be read.
                MethodInfo? getter = property.GetGetMethod(true);
                if (getter is null)
                {
                    value = null;
                    error = "Write-only property";
                    return false;
                }

                // Exceptions thrown by the getter arrive wrapped in TargetInvocationException;
                // GetExceptionMessage unwraps them for display.
                value = getter.Invoke(owner, null);
            }
            else
            {
                value = memberField!.GetValue(owner);
            }
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            value = null;
            error = GraphExaminerReflection.GetExceptionMessage(ex);
            return false;
        }
    }

    public bool TrySetValue(string? text, out string? error)
    {
        if (!CanEdit)
        {
            error = "This member is read-only.";
            return false;
        }

        Type destinationType = ValueType;
        // "<null>" is matched after trimming and ignoring case, for example " <NULL> ".
        bool settingNull = string.Equals(text?.Trim(), "<null>", StringComparison.OrdinalIgnoreCase);
        // For a member declared as object, conversion targets the runtime type of the current
        // value; an object field holding the int 5 given "7" receives the int 7.
        if (destinationType == typeof(object) && !settingNull)
        {
            if (currentValue is null)
            {
                error = "The runtime type is unknown. Only <null> can be assigned safely.";
                return false;
            }

            destinationType = currentValue.GetType();
        }

        if (!GraphExaminerReflection.TryConvertText(text, destinationType, out object? converted, out error))
            return false;

        try
        {
            // GetSetMethod cannot return null here because CanEdit already required a setter.
            if (property is not null)
                property.GetSetMethod(true)!.Invoke(owner, [converted]);
            else
                memberField!.SetValue(owner, converted);
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = GraphExaminerReflection.GetExceptionMessage(ex);
            return false;
        }
    }

    private void ApplyValueText()
    {
        if (!TrySetValue(valueText, out string? error))
        {
            // On failure valueText keeps the rejected text so the user can correct it, and no
            // Refresh happens.
            StatusText = error!;
            return;
        }

        Refresh();
        // Raised only after a write succeeded and the value was re-read.
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>Shared member discovery, value formatting, and text conversion for the Graph Examiner.</summary>
public static class GraphExaminerReflection
{
    private const BindingFlags DeclaredPropertyFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
    private const BindingFlags DeclaredFieldFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;

    /// <summary>
    /// Returns an empty list for null. Because each type is queried with DeclaredOnly while walking
    /// base types, a member declared at several levels yields one entry per declaring type.
    /// </summary>
    public static IReadOnlyList<GraphExaminerMember> GetMembers(object? target)
    {
        if (target is null)
            return Array.Empty<GraphExaminerMember>();

        List<GraphExaminerMember> members = [];
        for (Type? type = target.GetType(); type is not null; type = type.BaseType)
        {
            foreach (PropertyInfo property in type.GetProperties(DeclaredPropertyFlags))
            {
                MethodInfo? accessor = property.GetGetMethod(true) ?? property.GetSetMethod(true);
                // Indexers are skipped, as are properties whose accessors are static; the getter
                // is checked first and the setter is used for write-only properties.
                if (property.GetIndexParameters().Length == 0 && accessor?.IsStatic != true)
                    members.Add(new GraphExaminerMember(target, property));
            }
        }

        for (Type? type = target.GetType(); type is not null; type = type.BaseType)
        {
            foreach (FieldInfo field in type.GetFields(DeclaredFieldFlags))
            {
                if (!field.IsStatic)
                    members.Add(new GraphExaminerMember(target, field));
            }
        }

        // Properties come before fields, then the list is sorted by name ignoring case, with the
        // declaring type's name breaking ties between equal names.
        return members
            .OrderBy(member => member.IsProperty ? 0 : 1)
            .ThenBy(member => member.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(member => member.DeclaredBy, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    public static bool IsInspectableValue(object? value)
    {
        // Non-null composite values count as inspectable, while delegates and reflection objects
        // are kept as leaves.
        return value is not null && !IsScalarType(value.GetType()) && value is not Delegate && value is not Type && value is not MemberInfo;
    }

    public static bool IsScalarType(Type? type)
    {
        // Null is treated as scalar, so it is never inspectable or expanded.
        if (type is null)
            return true;

        // Nullable<T> is unwrapped first, so int? is treated the same as int.
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive
            || type.IsEnum
            || type == typeof(string)
            || type == typeof(decimal)
            || type == typeof(DateTime)
            || type == typeof(DateTimeOffset)
            || type == typeof(DateOnly)
            || type == typeof(TimeOnly)
            || type == typeof(TimeSpan)
            || type == typeof(Guid)
            || type == typeof(Uri)
            || type == typeof(Version)
            || type == typeof(nint)
            || type == typeof(nuint);
    }

    public static string FormatValue(object? value)
    {
        if (value is null)
            return "<null>";
        if (value is string text)
            return text;

        Type type = value.GetType();
        if (!IsScalarType(type))
        {
            // Non-scalar values are never converted with ToString; a collection shows only its
            // Count, for example a List<int> holding 3 items gives "<List<Int32>: 3 items>".
            if (value is ICollection collection)
            {
                // Count is read inside try because a collection's Count implementation may throw.
                try { return $"<{GetFriendlyTypeName(type)}: {collection.Count} items>"; }
                catch { return $"<{GetFriendlyTypeName(type)}: count unavailable>"; }
            }

            return $"<{GetFriendlyTypeName(type)}>";
        }

        try
        {
            // IFormattable values use the current culture, so numbers and dates follow the user's
            // locale, the same culture TryConvertText parses with.
            return value is IFormattable formattable
                ? formattable.ToString(null, CultureInfo.CurrentCulture)
                : value.ToString()!;
        }
        catch (Exception ex)
        {
            return $"<unavailable: {GetExceptionMessage(ex)}>";
        }
    }

    /// <summary>Creates a short safe preview without enumerating sequences or invoking arbitrary ToString implementations.</summary>
    public static string DescribeObject(object? value)
    {
        if (value is null)
            return "<null>";

        Type type = value.GetType();
        try
        {
            // Looks up only a public instance Name; an AmbiguousMatchException or a throwing
            // getter falls to the catch below. A node whose Name is "Root" is shown as "Root
            // (Node)".
            PropertyInfo? nameProperty = type.GetProperty("Name", BindingFlags.Instance | BindingFlags.Public);
            if (nameProperty?.PropertyType == typeof(string) && nameProperty.GetIndexParameters().Length == 0)
            {
                if (nameProperty.GetValue(value) is string name && !string.IsNullOrWhiteSpace(name))
                    return $"{name} ({type.Name})";
            }
        }
        catch
        {
            // Fall through to the type preview.
        }

        // Without a usable name, scalars are formatted normally and other objects show only their
        // type name.
        return IsScalarType(type) ? FormatValue(value) : $"<{GetFriendlyTypeName(type)}>";
    }

    public static string GetFriendlyTypeName(Type? type)
    {
        if (type is null)
            return string.Empty;

        // Builds a C#-like name: int? gives "Int32?", int[] gives "Int32[]", and
        // Dictionary<string, List<int>> gives "Dictionary<String, List<Int32>>".
        Type? nullableType = Nullable.GetUnderlyingType(type);
        if (nullableType is not null)
            return GetFriendlyTypeName(nullableType) + "?";

        if (type.IsArray)
            return GetFriendlyTypeName(type.GetElementType()) + "[]";

        if (!type.IsGenericType)
            return type.Name;

        string name = type.Name;
        // The CLR name of a generic type carries a backtick and arity, such as "List`1", which is
        // cut off before the argument list is added.
        int tickIndex = name.IndexOf('`');
        if (tickIndex >= 0)
            name = name[..tickIndex];
        return name + "<" + string.Join(", ", type.GetGenericArguments().Select(GetFriendlyTypeName)) + ">";
    }

    public static bool TryConvertText(string? text, Type? destinationType, out object? value, out string? error)
    {
        if (destinationType is null)
        {
            value = null;
            error = "The member type is unavailable.";
            return false;
        }

        Type? nullableType = Nullable.GetUnderlyingType(destinationType);
        // Reference types and Nullable<T> accept "<null>"; for a plain value type it is rejected,
        // for example an int member gets "Int32 cannot be null."
        bool acceptsNull = !destinationType.IsValueType || nullableType is not null;
        if (string.Equals(text?.Trim(), "<null>", StringComparison.OrdinalIgnoreCase))
        {
            if (acceptsNull)
            {
                value = null;
                error = null;
                return true;
            }

            value = null;
            error = $"{GetFriendlyTypeName(destinationType)} cannot be null.";
            return false;
        }

        Type valueType = nullableType ?? destinationType;
        try
        {
            if (valueType == typeof(string))
                value = text ?? string.Empty;
            else if (valueType == typeof(char))
            {
                // Null text also fails here, since its length is not 1.
                if (text?.Length != 1)
                    throw new FormatException("Enter exactly one character.");
                value = text[0];
            }
            else if (valueType.IsEnum)
                value = Enum.Parse(valueType, text!, ignoreCase: true);
            else if (valueType == typeof(Guid))
                value = Guid.Parse(text!);
            else if (valueType == typeof(DateOnly))
                value = DateOnly.Parse(text!, CultureInfo.CurrentCulture);
            else if (valueType == typeof(TimeOnly))
                value = TimeOnly.Parse(text!, CultureInfo.CurrentCulture);
            else if (valueType == typeof(TimeSpan))
                value = TimeSpan.Parse(text!, CultureInfo.CurrentCulture);
            else if (valueType == typeof(Uri))
                value = new Uri(text!, UriKind.RelativeOrAbsolute);
            else if (valueType == typeof(Version))
                value = Version.Parse(text!);
            else if (valueType == typeof(nint))
                value = new IntPtr(long.Parse(text!, NumberStyles.Integer, CultureInfo.CurrentCulture));
            else if (valueType == typeof(nuint))
                value = new UIntPtr(ulong.Parse(text!, NumberStyles.Integer, CultureInfo.CurrentCulture));
            else
            {
                // Other types, including numbers, bool and decimal, go through their TypeConverter
                // with the current culture, with Convert.ChangeType used when the converter cannot
                // read strings.
                TypeConverter converter = TypeDescriptor.GetConverter(valueType);
                if (converter.CanConvertFrom(typeof(string)))
                    value = converter.ConvertFrom(null, CultureInfo.CurrentCulture, text!);
                else
                    value = Convert.ChangeType(text, valueType, CultureInfo.CurrentCulture);
            }

            // Any parse or conversion exception is caught below and returned as the error message
            // instead of propagating.
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            value = null;
            error = GetExceptionMessage(ex);
            return false;
        }
    }

    internal static string GetFieldKind(FieldInfo memberField)
    {
        // Access checks run from private to protected internal, and each label gets a "(readonly)"
        // suffix for readonly fields.
        if (memberField.IsPrivate)
            return memberField.IsInitOnly ? "Private field (readonly)" : "Private field";
        if (memberField.IsFamily)
            return memberField.IsInitOnly ? "Protected field (readonly)" : "Protected field";
        if (memberField.IsAssembly)
            return memberField.IsInitOnly ? "Internal field (readonly)" : "Internal field";
        if (memberField.IsFamilyOrAssembly)
            return memberField.IsInitOnly ? "Protected internal field (readonly)" : "Protected internal field";
        return memberField.IsInitOnly ? "Public field (readonly)" : "Public field";
    }

    internal static bool IsPublicProperty(PropertyInfo property)
    {
        // A property counts as public when either its getter or its setter is public.
        return property.GetAccessors(true).Any(accessor => accessor.IsPublic);
    }

    internal static string GetPropertyKind(PropertyInfo property)
    {
        // The most visible accessor decides the label because public is checked first, so a public
        // getter with a private setter gives "Public property".
        MethodInfo[] accessors = property.GetAccessors(true);
        if (accessors.Any(accessor => accessor.IsPublic))
            return "Public property";
        if (accessors.Any(accessor => accessor.IsFamily))
            return "Protected property";
        if (accessors.Any(accessor => accessor.IsAssembly))
            return "Internal property";
        if (accessors.Any(accessor => accessor.IsFamilyOrAssembly))
            return "Protected internal property";
        return "Private property";
    }

    internal static string GetExceptionMessage(Exception exception)
    {
        // Unwraps nested TargetInvocationException layers from reflective calls so the exception
        // thrown inside the member itself is reported.
        while (exception is TargetInvocationException && exception.InnerException is not null)
            exception = exception.InnerException;

        // An exception with a blank message is shown by its type name instead.
        return string.IsNullOrWhiteSpace(exception.Message) ? exception.GetType().Name : exception.Message;
    }
}
