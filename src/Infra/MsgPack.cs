/*
 * MessagePack serialization for F# lists, options, maps, records and unions, used alongside the
 * stock formats. serialize and deserialize use Options, whose composite resolver asks
 * FSharpResolver first; FSharpResolver builds one formatter per type and caches it, or returns
 * null to pass the type on. The formatters fetch element and field formatters through
 * options.Resolver, so nested F# types resolve the same way. Records and unions are written as
 * arrays of their fields, and ReadFields rejects a wrong field count. Each deserializer calls
 * DepthStep before nested content and decrements reader.Depth after it, keeping MessagePack's
 * depth limit balanced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MessagePack;
using MessagePack.Formatters;
using MessagePack.Resolvers;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Reflection;

namespace NBomber.Infra
{
    [CompilationMapping(SourceConstructFlags.Module)]
    internal static class MsgPack
    {
        // The contract types are internal and most hide their representation, so every
        // reflection call must see non-public members as well.
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// F# shapes are tried first. Anything else (primitives, strings, enums, arrays, TimeSpan,
        /// DateTime, Guid, Dictionary...) falls through to the stock resolver, which may also
        /// read private members.
        /// </summary>
        private static readonly MessagePackSerializerOptions Options =
            MessagePackSerializerOptions.Standard.WithResolver(
                CompositeResolver.Create(FSharpResolver.Instance, StandardResolverAllowPrivate.Instance));

        /// <summary>
        /// T is the static type, so Cache&lt;T&gt; picks the formatter; an F# record passed as T
        /// uses RecordFormatter&lt;T&gt;.
        /// </summary>
        internal static byte[] serialize<T>(T value) => MessagePackSerializer.Serialize(value, Options);

        /// <summary>
        /// The bytes must have been written for the same T, because records and unions carry no
        /// field names to match.
        /// </summary>
        internal static T deserialize<T>(byte[] data) => MessagePackSerializer.Deserialize<T>(data, Options);

        // Renders the payload as JSON text, for logging only.
        internal static string deserializeToJson(byte[] data) => MessagePackSerializer.ConvertToJson(data, Options);

        private sealed class FSharpResolver : IFormatterResolver
        {
            /// <summary>
            /// Holds no state; all caching lives in the static Cache&lt;T&gt; classes.
            /// </summary>
            internal static readonly FSharpResolver Instance = new FSharpResolver();

            /// <summary>
            /// Every call after the first for a given T returns the cached value, including a
            /// cached null.
            /// </summary>
            public IMessagePackFormatter<T> GetFormatter<T>() => Cache<T>.Formatter;

            // Built once per type. A null formatter hands the type on to the next resolver.
            private static class Cache<T>
            {
                /// <summary>
                /// This runs once in the static initializer, so an exception thrown by Create
                /// surfaces as a TypeInitializationException on every later use of the type.
                /// </summary>
                internal static readonly IMessagePackFormatter<T> Formatter = (IMessagePackFormatter<T>)Create(typeof(T));
            }

            // List and Option are unions to FSharpType, so they must be matched before IsUnion.
            private static object Create(Type t)
            {
                if (t.IsGenericType)
                {
                    Type def = t.GetGenericTypeDefinition();
                    Type[] args = t.GetGenericArguments();
                    // For example, FSharpList<int> becomes ListFormatter<int>, with the type
                    // arguments passed straight through.
                    if (def == typeof(FSharpList<>)) return Make(typeof(ListFormatter<>), args);
                    if (def == typeof(FSharpOption<>)) return Make(typeof(OptionFormatter<>), args);
                    if (def == typeof(FSharpMap<,>)) return Make(typeof(MapFormatter<,>), args);
                }
                // Flags lets records with a non-public representation qualify.
                if (FSharpType.IsRecord(t, Flags)) return Make(typeof(RecordFormatter<>), t);
                if (FSharpType.IsUnion(t, Flags)) return Make(typeof(UnionFormatter<>), t);
                // A null reply makes the composite resolver try StandardResolverAllowPrivate.
                return null;
            }

            /// <summary>
            /// For example, MapFormatter&lt;,&gt; with string and int becomes a new
            /// MapFormatter&lt;string, int&gt;, built through its implicit parameterless
            /// constructor.
            /// </summary>
            private static object Make(Type formatter, params Type[] args) => Activator.CreateInstance(formatter.MakeGenericType(args));
        }

        // Field values are boxed, so each one goes through the serializer with its declared type.
        private static void WriteFields(ref MessagePackWriter writer, Type[] types, object[] values, MessagePackSerializerOptions options)
        {
            // types and values are parallel arrays in declaration order; values sets the count.
            for (int i = 0; i < values.Length; i++)
                MessagePackSerializer.Serialize(types[i], ref writer, values[i], options);
        }

        // The array must hold exactly the declared fields; anything else is rejected.
        private static object[] ReadFields(ref MessagePackReader reader, Type[] types, int count, MessagePackSerializerOptions options)
        {
            // For a union, the count passed in already excludes the tag.
            if (count != types.Length)
                throw new MessagePackSerializationException($"Expected {types.Length} fields but found {count}.");
            object[] values = new object[count];
            for (int i = 0; i < count; i++)
                values[i] = MessagePackSerializer.Deserialize(types[i], ref reader, options);
            return values;
        }

        // An F# list travels as a plain array.
        private sealed class ListFormatter<T> : IMessagePackFormatter<FSharpList<T>>
        {
            public void Serialize(ref MessagePackWriter writer, FSharpList<T> value, MessagePackSerializerOptions options)
            {
                // Null is written as nil and read back as null rather than as an empty list.
                if (value == null) { writer.WriteNil(); return; }
                IMessagePackFormatter<T> f = options.Resolver.GetFormatterWithVerify<T>();
                writer.WriteArrayHeader(value.Length);
                foreach (T item in value) f.Serialize(ref writer, item, options);
            }

            public FSharpList<T> Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
            {
                if (reader.TryReadNil()) return null;
                IMessagePackFormatter<T> f = options.Resolver.GetFormatterWithVerify<T>();
                T[] items = new T[reader.ReadArrayHeader()];
                // DepthStep raises the depth and throws past the configured maximum; the decrement
                // after the loop undoes it.
                options.Security.DepthStep(ref reader);
                for (int i = 0; i < items.Length; i++) items[i] = f.Deserialize(ref reader, options);
                reader.Depth--;
                // OfArray keeps element order, so [1; 2; 3] is written as a three-element array
                // and reads back as [1; 2; 3].
                return ListModule.OfArray(items);
            }
        }

        // None is nil and Some x is x itself, so Some null (or Some None) reads back as None.
        private sealed class OptionFormatter<T> : IMessagePackFormatter<FSharpOption<T>>
        {
            public void Serialize(ref MessagePackWriter writer, FSharpOption<T> value, MessagePackSerializerOptions options)
            {
                if (value == null) writer.WriteNil();
                else options.Resolver.GetFormatterWithVerify<T>().Serialize(ref writer, value.Value, options);
            }

            public FSharpOption<T> Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
            {
                if (reader.TryReadNil()) return null;
                // Any non-nil value becomes Some; for example 5 reads back as Some 5.
                return FSharpOption<T>.Some(options.Resolver.GetFormatterWithVerify<T>().Deserialize(ref reader, options));
            }
        }

        // An F# map travels as a msgpack map, written in the map's own key order.
        private sealed class MapFormatter<K, V> : IMessagePackFormatter<FSharpMap<K, V>>
        {
            public void Serialize(ref MessagePackWriter writer, FSharpMap<K, V> value, MessagePackSerializerOptions options)
            {
                if (value == null) { writer.WriteNil(); return; }
                IMessagePackFormatter<K> kf = options.Resolver.GetFormatterWithVerify<K>();
                IMessagePackFormatter<V> vf = options.Resolver.GetFormatterWithVerify<V>();
                // Keys and values alternate after the header, each written with its own formatter.
                writer.WriteMapHeader(value.Count);
                foreach (KeyValuePair<K, V> kv in value)
                {
                    kf.Serialize(ref writer, kv.Key, options);
                    vf.Serialize(ref writer, kv.Value, options);
                }
            }

            public FSharpMap<K, V> Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
            {
                if (reader.TryReadNil()) return null;
                IMessagePackFormatter<K> kf = options.Resolver.GetFormatterWithVerify<K>();
                IMessagePackFormatter<V> vf = options.Resolver.GetFormatterWithVerify<V>();
                // The map header gives the pair count, so the array is sized before any pair is
                // read.
                Tuple<K, V>[] pairs = new Tuple<K, V>[reader.ReadMapHeader()];
                options.Security.DepthStep(ref reader);
                for (int i = 0; i < pairs.Length; i++)
                {
                    // The key is read first because Serialize writes each key before its value.
                    K key = kf.Deserialize(ref reader, options);
                    pairs[i] = Tuple.Create(key, vf.Deserialize(ref reader, options));
                }
                reader.Depth--;
                return new FSharpMap<K, V>(pairs);
            }
        }

        // A record travels as an array of its fields in declaration order; names are not sent.
        private sealed class RecordFormatter<T> : IMessagePackFormatter<T>
        {
            /// <summary>
            /// Types, Reader and Builder are built once per record type and share one field order.
            /// </summary>
            private static readonly Type[] Types = FSharpType.GetRecordFields(typeof(T), Flags).Select(p => p.PropertyType).ToArray();
            private static readonly FSharpFunc<object, object[]> Reader = FSharpValue.PreComputeRecordReader(typeof(T), Flags);
            private static readonly FSharpFunc<object[], object> Builder = FSharpValue.PreComputeRecordConstructor(typeof(T), Flags);

            public void Serialize(ref MessagePackWriter writer, T value, MessagePackSerializerOptions options)
            {
                // Null is written as nil and read back as default.
                if (value == null) { writer.WriteNil(); return; }
                // For a record with Name and Count, this writes the array [name, count] with a
                // header of 2.
                writer.WriteArrayHeader(Types.Length);
                WriteFields(ref writer, Types, Reader.Invoke(value), options);
            }

            public T Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
            {
                if (reader.TryReadNil()) return default;
                int count = reader.ReadArrayHeader();
                options.Security.DepthStep(ref reader);
                // A count that differs from Types.Length throws before any field is read.
                object[] values = ReadFields(ref reader, Types, count, options);
                reader.Depth--;
                return (T)Builder.Invoke(values);
            }
        }

        /// <summary>
        /// A union travels as [tag, field0, field1, ...], so a field-less case is just [tag].
        /// GetUnionCases returns the cases sorted by tag, which lets the tag index the arrays.
        /// </summary>
        private sealed class UnionFormatter<T> : IMessagePackFormatter<T>
        {
            /// <summary>
            /// Cases, Types, Readers and Builders are parallel arrays indexed by the case tag.
            /// </summary>
            private static readonly UnionCaseInfo[] Cases = FSharpType.GetUnionCases(typeof(T), Flags);
            private static readonly FSharpFunc<object, int> TagOf = FSharpValue.PreComputeUnionTagReader(typeof(T), Flags);
            private static readonly Type[][] Types = Cases.Select(c => c.GetFields().Select(p => p.PropertyType).ToArray()).ToArray();
            private static readonly FSharpFunc<object, object[]>[] Readers = Cases.Select(c => FSharpValue.PreComputeUnionReader(c, Flags)).ToArray();
            private static readonly FSharpFunc<object[], object>[] Builders = Cases.Select(c => FSharpValue.PreComputeUnionConstructor(c, Flags)).ToArray();

            public void Serialize(ref MessagePackWriter writer, T value, MessagePackSerializerOptions options)
            {
                if (value == null) { writer.WriteNil(); return; }
                int tag = TagOf.Invoke(value);
                // For example, tag 1 with two fields gives a header of 3: [1, f0, f1].
                writer.WriteArrayHeader(Types[tag].Length + 1);
                writer.Write(tag);
                WriteFields(ref writer, Types[tag], Readers[tag].Invoke(value), options);
            }

            public T Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
            {
                if (reader.TryReadNil()) return default;
                int count = reader.ReadArrayHeader();
                options.Security.DepthStep(ref reader);
                // An empty array yields -1, which the range check below rejects.
                int tag = count > 0 ? reader.ReadInt32() : -1;
                if (tag < 0 || tag >= Cases.Length)
                    throw new MessagePackSerializationException($"Unknown case tag {tag} for {typeof(T).Name}.");
                // count - 1 must equal the case's field count, or ReadFields throws.
                object[] values = ReadFields(ref reader, Types[tag], count - 1, options);
                reader.Depth--;
                // The Builder picked by tag rebuilds the case from its fields in declaration
                // order.
                return (T)Builders[tag].Invoke(values);
            }
        }
    }
}
