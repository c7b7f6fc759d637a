/*
 * Serializes collection-shaped values (one-dimensional arrays, IwTArray, List, HashSet,
 * LinkedList, Dictionary, KeyValuePair and Nullable, nested up to 64 levels) to and from an
 * IwDatabaseIO stream. One ReadWrite routine serves both directions, switched by the writing flag.
 * It peels off one collection layer per call. Nullable is handled inline with a marker byte. Every
 * other kind goes to a cached adapter, which for sequences and dictionaries first writes or reads
 * a count, then calls back into ReadWrite for each component at depth plus one. Anything that is
 * not a collection goes to the caller's leaf delegate, and on read, counts are bounded and checked
 * against the bytes left in the stream before anything is allocated.
 */
#pragma warning disable IDE0032,IDE0040,IDE0044,IDE0052,IDE0130,CA1819,CA1812
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Core.Persistence;

public static class PersistedCollectionCodec
{
    public const string WirePrefix = "database-collections-v1:";
    /// <summary>
    /// MaximumElements (2^24) caps every collection count. MaximumDepth caps nesting both in the
    /// type check and in the stream walk.
    /// </summary>
    private const int MaximumElements = 16_777_216, MaximumDepth = 64;
    /// <summary>
    /// Holds one adapter per closed collection type, built on first use by CreateAdapter. Adapters
    /// keep no per-call state, so one instance can be shared by every caller.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, Adapter> Adapters = new();
    /// <summary>
    /// Open generic definitions; a closed type such as List&lt;int&gt; matches through
    /// GetGenericTypeDefinition.
    /// </summary>
    private static readonly HashSet<Type> CollectionKinds = new()
    {
        typeof(IwTArray<>), typeof(List<>), typeof(HashSet<>),
        typeof(Dictionary<,>), typeof(System.Collections.Generic.LinkedList<>), typeof(KeyValuePair<,>), typeof(Nullable<>)
    };
    /// <summary>
    /// Only rank-one arrays count, so int[][] is handled and int[,] is not.
    /// </summary>
    public static bool Handles(Type type) => type.IsArray && type.GetArrayRank() == 1 ||
        type.IsGenericType && CollectionKinds.Contains(type.GetGenericTypeDefinition());

    /// <summary>
    /// Also requires every nested component to end in a leaf type. For example,
    /// List&lt;Dictionary&lt;int, string&gt;&gt; passes because List, Dictionary, int and string
    /// all pass.
    /// </summary>
    public static bool CanHandle(Type type) => Handles(type) && ComponentsSupported(type, 0);
    /// <summary>
    /// Recurses into the array element type or the generic arguments. Nesting beyond MaximumDepth
    /// yields false here rather than an exception.
    /// </summary>
    private static bool ComponentsSupported(Type type, int depth) => depth <= MaximumDepth &&
        (Handles(type) ? (type.IsArray ? [type.GetElementType()!] : type.GetGenericArguments()).All(child => ComponentsSupported(child, depth + 1))
        : PersistedCollectionLeaves.Supports(type));

    /// <summary>
    /// Public entry at depth 0. When writing, the return value is the value passed in; when
    /// reading, it is the decoded value.
    /// </summary>
    public static object? ReadWrite(Type type, object? value, IwDatabaseIO database, bool writing, Func<Type, object?, object?> elementCodec) =>
        ReadWrite(type, value, database, writing, elementCodec, 0);

    private static object? ReadWrite(Type type, object? value, IwDatabaseIO database, bool writing,
        Func<Type, object?, object?> leaf, int depth)
    {
        // Bounds recursion for deeply nested types, matching the limit in ComponentsSupported.
        if (depth > MaximumDepth) throw new InvalidDataException("Collection nesting exceeds the schema limit.");
        if (!Handles(type)) return leaf(type, value);
        Type? underlyingType = Nullable.GetUnderlyingType(type);
        if (underlyingType is not null)
        {
            bool hasValue = value is not null;
            // A single byte, 1 or 0, records whether the Nullable holds a value.
            if (writing) database.BinaryStream.WriteByte(hasValue ? (byte)1 : (byte)0);
            else
            {
                int marker = database.BinaryStream.ReadByte();
                // Any other byte is rejected, including -1, which ReadByte returns at end of
                // stream.
                if (marker is not 0 and not 1) throw new InvalidDataException("Invalid nullable marker.");
                hasValue = marker == 1;
            }
            // A null Nullable is only its marker byte; otherwise the underlying value follows at
            // the next depth.
            return hasValue ? ReadWrite(underlyingType, value, database, writing, leaf, depth + 1) : null;
        }
        var adapter = Adapters.GetOrAdd(type, CreateAdapter);
        // The callback captures database, writing and leaf, so each element recurses through this
        // method one level deeper.
        return adapter.ReadWrite(value, database, writing, (itemType, item) =>
            ReadWrite(itemType, item, database, writing, leaf, depth + 1));
    }

    private static Adapter CreateAdapter(Type type)
    {
        // Arrays take typeof(Array) as their definition, so they fall through to SequenceAdapter
        // with the element type as its argument. Nullable never reaches here because ReadWrite
        // returns before the adapter lookup.
        Type definition = type.IsArray ? typeof(Array) : type.GetGenericTypeDefinition();
        Type[] arguments = type.IsArray ? [type.GetElementType()!] : type.GetGenericArguments();
        Type adapterType = definition == typeof(Dictionary<,>) ? typeof(MapAdapter<,>)
            : definition == typeof(KeyValuePair<,>) ? typeof(PairAdapter<,>) : typeof(SequenceAdapter<>);
        // Only SequenceAdapter takes a constructor argument: the concrete collection type, which
        // decides what is enumerated and what is built on read.
        return (Adapter)Activator.CreateInstance(adapterType.MakeGenericType(arguments),
            adapterType == typeof(SequenceAdapter<>) ? [type] : Array.Empty<object>())!;
    }

    /// <summary>
    /// Gives a lower bound on the bytes one element takes on the wire, so Count can reject counts
    /// the stream cannot hold. A Nullable costs its marker byte, a pair the sum of its parts, and a
    /// nested collection its 4-byte count. For example, KeyValuePair&lt;int, IwVector3d&gt; gives 4
    /// + 24 = 28, and unlisted types give 1.
    /// </summary>
    private static int MinimumBytes(Type? type)
    {
        Type element = Nullable.GetUnderlyingType(type!) ?? type!;
        if (Nullable.GetUnderlyingType(type!) is not null) return 1;
        if (element.IsGenericType && element.GetGenericTypeDefinition() == typeof(KeyValuePair<,>))
            return element.GetGenericArguments().Sum(MinimumBytes);
        if (Handles(element)) return sizeof(int);
        return element.IsEnum ? MinimumBytes(Enum.GetUnderlyingType(element)) :
            element == typeof(double) || element == typeof(long) || element == typeof(ulong) || element == typeof(MemoryStream) ? 8 :
            element == typeof(int) || element == typeof(uint) || element == typeof(float) || element == typeof(string) ? 4 :
            element == typeof(short) || element == typeof(ushort) || element == typeof(char) ? 2 :
            element == typeof(Guid) || element == typeof(decimal) || element == typeof(IwVector2d) ? 16 :
            element == typeof(IwVector3d) ? 24 : element == typeof(IwVector4d) ? 32 : element == typeof(IwVector3f) ? 12 : 1;
    }

    /// <summary>
    /// Writes the given count, or reads and returns one, sharing the validation for both
    /// directions.
    /// </summary>
    private static int Count(IwDatabaseIO database, bool writing, int count, int minimumBytes)
    {
        if (!writing) database.ReadInt(out count);
        // -1 stands for a null collection; anything below it or above 2^24 is corrupt.
        if (count < -1 || count > MaximumElements) throw new InvalidDataException("Invalid collection count.");
        // The multiplication is done in long because 2^24 × 32 overflows int. For example, 1,000
        // doubles need 8,000 bytes, so with 7,999 left this throws before allocating. For -1, the
        // product is negative and passes.
        if (!writing && ((long)count) * minimumBytes > database.BinaryStream.Length - database.BinaryStream.Position)
            throw new InvalidDataException("Collection count exceeds its remaining field payload.");
        // Written only after validation, so an out-of-range count throws before any byte reaches
        // the stream.
        if (writing) database.WriteInt(count);
        return count;
    }

    private abstract class Adapter
    { public abstract object? ReadWrite(object? value, IwDatabaseIO db, bool writing, Func<Type, object?, object?> item); }

    /// <summary>
    /// Covers arrays, IwTArray, List, HashSet and LinkedList. The type flags choose how the count
    /// is taken on write and which container is built and filled on read.
    /// </summary>
    private sealed class SequenceAdapter<T>(Type type) : Adapter
    {
        public override object? ReadWrite(object? value, IwDatabaseIO db, bool writing, Func<Type, object?, object?> item)
        {
            bool array = type.IsArray, isIwTArray = type == typeof(IwTArray<T>);
            bool isHashSet = type == typeof(HashSet<T>);
            bool isLinkedList = type == typeof(LinkedList<T>);
            if (writing)
            {
                // The wire format keeps no comparer, so a set read back always uses the default
                // one. Refusing a custom comparer keeps membership the same after a round trip.
                if (isHashSet && value is HashSet<T> set && !Equals(set.Comparer, EqualityComparer<T>.Default))
                    throw new NotSupportedException("A persistent set requires the default comparer; custom comparer semantics cannot be discarded.");
                // Arrays, List, HashSet and LinkedList all implement ICollection<T>; IwTArray
                // reports its length through Size.
                int count = value is null ? -1 : isIwTArray ? ((IwTArray<T>)value).Size : ((ICollection<T>)value).Count;
                Count(db, true, count, MinimumBytes(typeof(T)));
                if (value is not null) foreach (T element in (IEnumerable<T>)value) _ = item(typeof(T), element);
                return value;
            }
            int wireCount = Count(db, false, 0, MinimumBytes(typeof(T)));
            if (wireCount == -1) return null;
            // Arrays are preallocated to the count; the other containers start empty and grow
            // element by element.
            object result = array ? new T[wireCount] : isIwTArray ? new IwTArray<T>() : isHashSet ? new HashSet<T>()
                : isLinkedList ? new LinkedList<T>() : new List<T>();
            for (int i = 0; i < wireCount; i++)
            {
                // When reading, there is no value to pass, so null goes to the element callback,
                // which returns the decoded element.
                T element = (T)item(typeof(T), null)!;
                if (array)
                    ((T[])result)[i] = element;
                else if (isIwTArray)
                    ((IwTArray<T>)result).Add(element);
                else if (isHashSet)
                {
                    // Writing from a default-comparer set never emits duplicates, so a repeat
                    // means corrupt data rather than something to merge.
                    if (!((HashSet<T>)result).Add(element))
                        throw new InvalidDataException("Duplicate element in a persistent set.");
                }
                else if (isLinkedList)
                    ((LinkedList<T>)result).AddLast(element);
                else
                    ((List<T>)result).Add(element);
            }
            return result;
        }
    }

    /// <summary>
    /// A pair carries no count or marker. It is the key record followed by the value record, and
    /// since C# evaluates constructor arguments left to right, the key is also read first.
    /// </summary>
    private sealed class PairAdapter<K, V> : Adapter
    {
        public override object? ReadWrite(object? value, IwDatabaseIO db, bool writing, Func<Type, object?, object?> item)
        {
            // On read, the default pair only supplies unused slots; null goes to the callback
            // instead of its fields.
            KeyValuePair<K, V> pair = writing ? (KeyValuePair<K, V>)value! : default;
            return new KeyValuePair<K, V>((K)item(typeof(K), writing ? pair.Key : null)!, (V)item(typeof(V), writing ? pair.Value : null)!);
        }
    }

    private sealed class MapAdapter<K, V> : Adapter
    {
        public override object? ReadWrite(object? value, IwDatabaseIO db, bool writing, Func<Type, object?, object?> item)
        {
            if (writing)
            {
                var map = (Dictionary<K, V>?)value;
                // As with sets, a custom key comparer would be lost on reload, so it is refused.
                if (map is not null && !Equals(map.Comparer, EqualityComparer<K>.Default))
                    throw new NotSupportedException("A persistent dictionary requires the default comparer; custom comparer semantics cannot be discarded.");
                // The per-entry minimum is key plus value; checked turns an int overflow into an
                // exception instead of a wrong bound.
                Count(db, true, map?.Count ?? -1, checked(MinimumBytes(typeof(K)) + MinimumBytes(typeof(V))));
                // Each entry is written as key then value, in the dictionary's enumeration order.
                if (map is not null) foreach (KeyValuePair<K, V> pair in map) { _ = item(typeof(K), pair.Key); _ = item(typeof(V), pair.Value); }
                return value;
            }
            int wireCount = Count(db, false, 0, checked(MinimumBytes(typeof(K)) + MinimumBytes(typeof(V))));
            if (wireCount == -1) return null;
            var result = new Dictionary<K, V>();
            for (int i = 0; i < wireCount; i++)
            {
                K key = (K)item(typeof(K), null)!;
                V mapping = (V)item(typeof(V), null)!;
                // Rejects a null key or a duplicate key, since either would make the rebuilt
                // dictionary differ from the entries on the wire.
                if (key is null || !result.TryAdd(key, mapping)) throw new InvalidDataException("Null or duplicate key in a persistent dictionary.");
            }
            return result;
        }
    }
}
