/*
 * Models the reply an agent node sends back for a cluster command as a closed set of five cases,
 * shaped like an F# discriminated union. Each case is identified by the integer _tag that the base
 * constructor sets: tags 0 and 1 carry no data and are shared singletons, while tags 2, 3 and 4
 * are nested subclasses that each wrap one payload. Callers build values through the static
 * properties or the New* factories, then branch on Tag or the Is* properties. Equality and hashing
 * compare the tag first and then defer to the payload, and text output goes through F# %A
 * formatting.
 */
namespace NBomber.Contracts.Internal.Cluster;

using System;
using System.Collections;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.FSharp.Core;


/// <summary>
/// The SumType mapping and the MessagePack marking let F# tooling and the MessagePack serializer
/// treat this class hierarchy as one union type, and no member changes a value after construction.
/// </summary>
[Serializable]
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
[DebuggerDisplay("{__DebugDisplay(),nq}")]
[MessagePack.MessagePackObject(false)]
[CompilationMapping(SourceConstructFlags.SumType)]
public class AgentCommandResult: IEquatable<AgentCommandResult>, IStructuralEquatable
{
    /// <summary>
    /// Case discriminator that is fixed at construction. Its values 0 to 4 match the UnionCase
    /// indices on the members below and drive every Is* check, Equals and GetHashCode.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal readonly int _tag;
    /// <summary>
    /// The constructor is internal, so new cases can only be created inside this assembly. The
    /// DynamicDependency keeps fields, properties and nested case types from being trimmed away,
    /// because reflection-based formatting and serialization need them.
    /// </summary>
    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicNestedTypes | DynamicallyAccessedMemberTypes.NonPublicNestedTypes | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(AgentCommandResult))]
    [DebuggerNonUserCode]
    internal AgentCommandResult(int _tag) { this._tag = _tag; }

    /// <summary>
    /// Single shared instance for the payload-free case 0, so every SessionStopped value is this
    /// one object.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly AgentCommandResult _unique_SessionStopped = new AgentCommandResult(0);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DebuggerNonUserCode]
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
    public static AgentCommandResult SessionStopped => _unique_SessionStopped;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DebuggerNonUserCode]
    public bool IsSessionStopped => this._tag == 0;

    /// <summary>
    /// Shared instance for case 1, built the same way as SessionStopped.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly AgentCommandResult _unique_BombingStarted = new AgentCommandResult(1);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DebuggerNonUserCode]
    [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
    public static AgentCommandResult BombingStarted => _unique_BombingStarted;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DebuggerNonUserCode]
    public bool IsBombingStarted => this._tag == 1;

    /// <summary>
    /// Each call allocates a new AgentInfo case with tag 2 that holds the given item unchanged,
    /// without checking it for null.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
    public static AgentCommandResult NewAgentInfo(AgentNodeInfo item) => new AgentInfo(item);

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DebuggerNonUserCode]
    public bool IsAgentInfo => this._tag == 2;
    /// <summary>
    /// Builds tag 3. The payload type is written with its full namespace because the nested case
    /// class has the same name.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
    public static AgentCommandResult NewAgentRealtimeStats(NBomber.Contracts.Internal.Cluster.AgentRealtimeStats item) => new AgentRealtimeStats(item);

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DebuggerNonUserCode]
    public bool IsAgentRealtimeStats => this._tag == 3;
    /// <summary>
    /// Builds tag 4, which wraps a NodeStats value.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 4)]
    public static AgentCommandResult NewAgentFinalStats(NBomber.Contracts.Stats.NodeStats item) => new AgentFinalStats(item);

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DebuggerNonUserCode]
    public bool IsAgentFinalStats => this._tag == 4;

    /// <summary>
    /// Raw case number from 0 to 4 for use in switch statements. It matches the index in each
    /// CompilationMapping UnionCase attribute.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DebuggerNonUserCode]
    public int Tag => this._tag;

    /// <summary>
    /// Supplies the DebuggerDisplay text using F# structured formatting with the %+0.8A specifier.
    /// </summary>
    [SpecialName]
    [DebuggerNonUserCode]
    internal object __DebugDisplay() =>
        ExtraTopLevelOperators.PrintFormatToString(
            new PrintfFormat<FSharpFunc<AgentCommandResult, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);

    /// <summary>
    /// Renders the case name and its payload with F# %+A formatting, so the output follows the
    /// structured layout of the payload types.
    /// </summary>
    public override string ToString() =>
        ExtraTopLevelOperators.PrintFormatToString(
            new PrintfFormat<FSharpFunc<AgentCommandResult, string>, Unit, string, string, AgentCommandResult>("%+A")).Invoke(this);

    /// <summary>
    /// For a payload case with tag t, the hash is -1640531527 + itemHash + ((t &lt;&lt; 6) + (t
    /// &gt;&gt; 2)). A payload-free case returns its tag, so SessionStopped hashes to 0 and
    /// BombingStarted hashes to 1.
    /// </summary>
    public int GetHashCode(IEqualityComparer comp)
    {
        if (this == null)
            return 0;

        if (this is AgentInfo agentInfo)
        {
            // Worked example for tag 2: (2 << 6) + (2 >> 2) = 128 + 0, so 128 is added to the
            // payload hash.
            var num = 2;
            return -1640531527 + (agentInfo.item.GetHashCode(comp) + ((num << 6) + (num >> 2)));
        }
        if (this is AgentRealtimeStats agentRealtimeStats)
        {
            // For tag 3 the offset is (3 << 6) + (3 >> 2) = 192 + 0 = 192.
            var num = 3;
            return -1640531527 + (agentRealtimeStats.item.GetHashCode(comp) + ((num << 6) + (num >> 2)));
        }
        if (this is AgentFinalStats agentFinalStats)
        {
            // For tag 4 the offset is 256 + 1 = 257, so each payload case adds its own distinct
            // offset.
            var num = 4;
            return -1640531527 + (agentFinalStats.item.GetHashCode(comp) + ((num << 6) + (num >> 2)));
        }
        return this._tag;
    }

    /// <summary>
    /// Passes F#'s generic equality comparer, so the parameterless hash is consistent with the
    /// structural Equals below.
    /// </summary>
    public sealed override int GetHashCode() => GetHashCode(LanguagePrimitives.GenericEqualityComparer);

    /// <summary>
    /// Two values are equal only when their tags match, and then their payloads are compared with
    /// the supplied comparer.
    /// </summary>
    public bool Equals(AgentCommandResult obj, IEqualityComparer comp)
    {
        if (this == null)
            return obj == null;
        // Comparing tags first means the type tests below only run for matching cases. A null obj
        // returns false here.
        if (obj == null || this._tag != obj._tag)
            return false;

        if (this is AgentInfo agentInfo && obj is AgentInfo otherAgentInfo)
            return agentInfo.item.Equals(otherAgentInfo.item, comp);
        if (this is AgentRealtimeStats agentRealtimeStats && obj is AgentRealtimeStats otherAgentRealtimeStats)
            return agentRealtimeStats.item.Equals(otherAgentRealtimeStats.item, comp);
        // The payload is cast to object so that the Equals(object, IEqualityComparer) overload of
        // NodeStats is called.
        if (this is AgentFinalStats agentFinalStats && obj is AgentFinalStats otherAgentFinalStats)
            return agentFinalStats.item.Equals((object)otherAgentFinalStats.item, comp);
        // Only tags 0 and 1 reach this line, and they have nothing more to compare, so a matching
        // tag alone means equal.
        return true;
    }

    /// <summary>
    /// Any object that is not an AgentCommandResult, including null, compares unequal.
    /// </summary>
    public bool Equals(object obj, IEqualityComparer comp) => obj is AgentCommandResult entity && this.Equals(entity, comp);

    /// <summary>
    /// Applies the same tag-then-payload rule as the comparer overload, but each payload uses its
    /// own default Equals.
    /// </summary>
    public bool Equals(AgentCommandResult obj)
    {
        if (this == null)
            return obj == null;
        if (obj == null || this._tag != obj._tag)
            return false;

        if (this is AgentInfo agentInfo && obj is AgentInfo otherAgentInfo)
            return agentInfo.item.Equals(otherAgentInfo.item);
        if (this is AgentRealtimeStats agentRealtimeStats && obj is AgentRealtimeStats otherAgentRealtimeStats)
            return agentRealtimeStats.item.Equals(otherAgentRealtimeStats.item);
        if (this is AgentFinalStats agentFinalStats && obj is AgentFinalStats otherAgentFinalStats)
            return agentFinalStats.item.Equals(otherAgentFinalStats.item);
        return true;
    }

    /// <summary>
    /// Sealed, so the case subclasses cannot change equality. Null and objects of other types give
    /// false.
    /// </summary>
    public sealed override bool Equals(object obj) => obj is AgentCommandResult entity && this.Equals(entity);

    /// <summary>
    /// Case 2 carries an AgentNodeInfo, and the debugger shows it through AgentInfoDebugView in
    /// place of the hidden field.
    /// </summary>
    [Serializable]
    [DebuggerTypeProxy(typeof(AgentInfoDebugView))]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [SpecialName]
    public class AgentInfo: AgentCommandResult
    {
        /// <summary>
        /// Payload that is assigned once in the constructor and exposed through Item.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly AgentNodeInfo item;
        /// <summary>
        /// Internal, so code outside the assembly must create this case through NewAgentInfo.
        /// </summary>
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(AgentCommandResult))]
        [DebuggerNonUserCode]
        internal AgentInfo(AgentNodeInfo item): base(2) => this.item = item;

        /// <summary>
        /// The field mapping (case 2, field 0) lets F# reflection treat Item as this case's only
        /// field.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
        [DebuggerNonUserCode]
        public AgentNodeInfo Item => this.item;
    }

    /// <summary>
    /// Case 3 carries realtime stats. Inside this class the payload type needs its full namespace
    /// so that it does not resolve to the class itself.
    /// </summary>
    [Serializable]
    [DebuggerTypeProxy(typeof(AgentRealtimeStatsDebugView))]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [SpecialName]
    public class AgentRealtimeStats: AgentCommandResult
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly NBomber.Contracts.Internal.Cluster.AgentRealtimeStats item;
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(AgentCommandResult))]
        [DebuggerNonUserCode]
        internal AgentRealtimeStats(NBomber.Contracts.Internal.Cluster.AgentRealtimeStats item): base(3) => this.item = item;

        [CompilationMapping(SourceConstructFlags.Field, 3, 0)]
        [DebuggerNonUserCode]
        public NBomber.Contracts.Internal.Cluster.AgentRealtimeStats Item => this.item;
    }

    /// <summary>
    /// Case 4 carries the final NodeStats of a node.
    /// </summary>
    [Serializable]
    [DebuggerTypeProxy(typeof(AgentFinalStatsDebugView))]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [SpecialName]
    public class AgentFinalStats: AgentCommandResult
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly NBomber.Contracts.Stats.NodeStats item;
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(AgentCommandResult))]
        [DebuggerNonUserCode]
        internal AgentFinalStats(NBomber.Contracts.Stats.NodeStats item): base(4) => this.item = item;

        [CompilationMapping(SourceConstructFlags.Field, 4, 0)]
        [DebuggerNonUserCode]
        public NBomber.Contracts.Stats.NodeStats Item => this.item;
    }

    /// <summary>
    /// Debugger proxy that shows only the AgentInfo payload, as Item.
    /// </summary>
    [SpecialName]
    internal class AgentInfoDebugView
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal AgentCommandResult.AgentInfo _obj;
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(AgentCommandResult))]
        [DebuggerNonUserCode]
        public AgentInfoDebugView(AgentCommandResult.AgentInfo obj) => this._obj = obj;

        [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
        [DebuggerNonUserCode]
        public AgentNodeInfo Item => this._obj.item;
    }

    /// <summary>
    /// Debugger proxy that shows only the realtime stats payload.
    /// </summary>
    [SpecialName]
    internal class AgentRealtimeStatsDebugView
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal AgentCommandResult.AgentRealtimeStats _obj;
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(AgentCommandResult))]
        [DebuggerNonUserCode]
        public AgentRealtimeStatsDebugView(AgentCommandResult.AgentRealtimeStats obj) => this._obj = obj;

        [CompilationMapping(SourceConstructFlags.Field, 3, 0)]
        [DebuggerNonUserCode]
        public NBomber.Contracts.Internal.Cluster.AgentRealtimeStats Item => this._obj.item;
    }

    /// <summary>
    /// Debugger proxy that shows only the final NodeStats payload.
    /// </summary>
    [SpecialName]
    internal class AgentFinalStatsDebugView
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal AgentCommandResult.AgentFinalStats _obj;
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(AgentCommandResult))]
        [DebuggerNonUserCode]
        public AgentFinalStatsDebugView(AgentCommandResult.AgentFinalStats obj) => this._obj = obj;

        [CompilationMapping(SourceConstructFlags.Field, 4, 0)]
        [DebuggerNonUserCode]
        public NBomber.Contracts.Stats.NodeStats Item => this._obj.item;
    }
}
