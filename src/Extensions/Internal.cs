using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FSharp.Json;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Reflection;

namespace NBomber.Extensions.Internal
{
    /// <summary>
    /// Structural equality, comparison, hashing and "%+A" printing for the F#-style records: each
    /// reads the record's fields through F# reflection, in their CompilationMapping order.
    /// </summary>
    [Serializable]
    internal abstract class Record : IStructuralEquatable, IStructuralComparable, IComparable
    {
        private object[] fields() => FSharpValue.GetRecordFields(this, BindingFlags.Public | BindingFlags.NonPublic);

        public bool Equals(object obj, IEqualityComparer comp) =>
            obj != null && obj.GetType() == GetType()
            && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, fields(), ((Record)obj).fields());

        public override bool Equals(object obj) => Equals(obj, LanguagePrimitives.GenericEqualityERComparer);

        public int GetHashCode(IEqualityComparer comp) =>
            LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, fields());

        public override int GetHashCode() => GetHashCode(LanguagePrimitives.GenericEqualityComparer);

        public int CompareTo(object obj, IComparer comp) =>
            obj == null ? 1 : LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, fields(), ((Record)obj).fields());

        public int CompareTo(object obj) => CompareTo(obj, LanguagePrimitives.GenericComparer);

        public override string ToString() =>
            ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<object, string>, Unit, string, string, object>("%+A")).Invoke(this);
    }

    internal static class String
    {
        /// <summary>Ordinal membership test of a name in a list.</summary>
        internal static bool contains(string text, FSharpList<string> items) =>
            items.Any(x => string.Equals(x, text));

        /// <summary>Drops repeated names, keeping the first of each in its order.</summary>
        internal static IEnumerable<string> filterUnique(IEnumerable<string> items) => items.Distinct();
    }

    internal static class Dict
    {
        internal static Dictionary<TKey, TValue> ofSeq<TKey, TValue>(IEnumerable<Tuple<TKey, TValue>> items) =>
            items.ToDictionary(x => x.Item1, x => x.Item2);
    }

    internal static class Result
    {
        /// <summary>Unwraps an Ok value; an Error throws with the error's text.</summary>
        internal static T getOk<T, TError>(FSharpResult<T, TError> result) =>
            result.IsOk ? result.ResultValue : throw new Exception($"Result is Error: {result.ErrorValue}");
    }

    internal static class JsonExt
    {
        /// <summary>FSharp.Json settings used to read the config file and licence replies: a
        /// missing field reads as None.</summary>
        internal static readonly JsonConfig parseSettings = JsonConfig.create(
            null, null, FSharpOption<DeserializeOption>.Some(DeserializeOption.AllowOmit), null, null, null);
    }

    internal static class JsonFSharp
    {
        internal static readonly JsonConfig omitNoneSettings = JsonConfig.create(
            null, FSharpOption<SerializeNone>.Some(SerializeNone.Omit), null, null, null, null);

        internal static string serializeOmitNone<T>(T value) => Json.serializeEx(omitNoneSettings, value);
    }
}
