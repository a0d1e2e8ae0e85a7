/*
 * Defines the message contracts for a cluster of agents: a record describing one agent node, the
 * session arguments bundle, per-agent realtime stats, message headers and a generic envelope, plus
 * three closed command types and one result type. The records marked with MessagePack attributes
 * use integer keys and settable properties, so they can be read back from bytes. Every type
 * implements its own ordering, hashing and equality field by field. Union-like types compare first
 * by a case tag and then by that case's fields. MessageHeadersModule builds headers with a fresh
 * correlation id, Message<T> pairs such headers with a payload, and Message.filterAllAgentsInfo
 * reduces a batch of agent replies to one entry per agent id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using MessagePack;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NBomber.Configuration;
using NBomber.Contracts.Metrics;
using NBomber.Contracts.Stats;

namespace NBomber.Contracts
{
    /// <summary>
    /// Static container for all the contract types below. It holds no state of its own; the only
    /// shared data is the static singleton instances kept on the command and result types.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    internal static class Cluster
    {
        /// <summary>
        /// Identifies one agent by id and group, together with its node details. CLIMutable adds
        /// the parameterless constructor and setters that MessagePack needs to rebuild an instance.
        /// MessagePackObject(false) makes the serializer use each property's integer Key rather
        /// than its name, so the key numbers are the wire contract and the names are not.
        /// </summary>
        [Serializable]
        [CLIMutable]
        [MessagePackObject(false)]
        [CompilationMapping(SourceConstructFlags.RecordType | SourceConstructFlags.NonPublicRepresentation)]
        internal sealed class AgentNodeInfo : IEquatable<AgentNodeInfo>, IStructuralEquatable, IComparable, IComparable<AgentNodeInfo>, IStructuralComparable
        {
            /// <summary>
            /// Backing field for AgentId. CompareTo, GetHashCode and Equals read these fields
            /// directly rather than going through the properties.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal string agentId;

            /// <summary>
            /// Second sort key after the agent id. It is compared and tested ordinally, so two
            /// groups whose names differ only in letter case are distinct.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal string agentGroup;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal NBomber.Contracts.Stats.NodeInfo nodeInfo;

            /// <summary>
            /// Key 0 is this property's slot in the MessagePack array. Renumbering or reusing a key
            /// changes how bytes written by another process are read back into this type.
            /// </summary>
            [Key(0)]
            [CompilationMapping(SourceConstructFlags.Field, 0)]
            internal string AgentId
            {
                [DebuggerNonUserCode]
                get { return agentId; }
                [DebuggerNonUserCode]
                set { agentId = value; }
            }

            [Key(1)]
            [CompilationMapping(SourceConstructFlags.Field, 1)]
            internal string AgentGroup
            {
                [DebuggerNonUserCode]
                get { return agentGroup; }
                [DebuggerNonUserCode]
                set { agentGroup = value; }
            }

            /// <summary>
            /// CompareTo, GetHashCode and the equality methods read NodeInfo without a null check.
            /// It must therefore be set before an instance is compared or hashed; one left empty by
            /// the parameterless constructor throws there.
            /// </summary>
            [Key(2)]
            [CompilationMapping(SourceConstructFlags.Field, 2)]
            internal NBomber.Contracts.Stats.NodeInfo NodeInfo
            {
                [DebuggerNonUserCode]
                get { return nodeInfo; }
                [DebuggerNonUserCode]
                set { nodeInfo = value; }
            }

            /// <summary>
            /// DynamicDependency tells the trimmer to keep this type's fields and properties.
            /// Serializers and printers may reach those members only dynamically, not through
            /// direct calls.
            /// </summary>
            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Cluster.AgentNodeInfo))]
            internal AgentNodeInfo(string agentId, string agentGroup, NBomber.Contracts.Stats.NodeInfo nodeInfo)
            {
                this.agentId = agentId;
                this.agentGroup = agentGroup;
                this.nodeInfo = nodeInfo;
            }

            /// <summary>
            /// Parameterless constructor for filling the instance through the setters, as
            /// MessagePack does for CLIMutable records. All three fields start as null.
            /// </summary>
            internal AgentNodeInfo() { }

            /// <summary>
            /// Formats the record with F# structured %+A printing, so the text lists every field
            /// and can grow long for a nested NodeInfo.
            /// </summary>
            public override string ToString()
            {
                return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<AgentNodeInfo, string>, Unit, string, string, AgentNodeInfo>("%+A")).Invoke(this);
            }

            /// <summary>
            /// Orders by agentId, then agentGroup, both by ordinal code-unit comparison, then by
            /// NodeInfo under the F# generic comparer; the first non-zero result wins. A null
            /// argument sorts before this instance, giving 1. Example: ids "a2" and "a10" differ at
            /// the second character, '2' against '1', so "a10" sorts first.
            /// </summary>
            public int CompareTo(AgentNodeInfo obj)
            {
                if (obj == null)
                {
                    return 1;
                }
                int result = string.CompareOrdinal(agentId, obj.agentId);
                if (result != 0)
                {
                    return result;
                }
                result = string.CompareOrdinal(agentGroup, obj.agentGroup);
                if (result != 0)
                {
                    return result;
                }
                // Reached only when both id and group tie. It hands the default generic comparer
                // to NodeInfo so that nested fields are ordered by F# structural comparison.
                return nodeInfo.CompareTo(obj.nodeInfo, LanguagePrimitives.GenericComparer);
            }

            /// <summary>
            /// Casts the argument, so a value of another type throws InvalidCastException. Null
            /// casts to null and yields 1 through the typed overload.
            /// </summary>
            public int CompareTo(object obj)
            {
                return CompareTo((AgentNodeInfo)obj);
            }

            /// <summary>
            /// Same three-step ordering as the typed CompareTo, but the supplied comparer is passed
            /// down to NodeInfo. The two string fields are compared ordinally whatever comparer is
            /// given.
            /// </summary>
            public int CompareTo(object obj, IComparer comp)
            {
                AgentNodeInfo other = (AgentNodeInfo)obj;
                if (other == null)
                {
                    return 1;
                }
                int result = string.CompareOrdinal(agentId, other.agentId);
                if (result != 0)
                {
                    return result;
                }
                result = string.CompareOrdinal(agentGroup, other.agentGroup);
                if (result != 0)
                {
                    return result;
                }
                return nodeInfo.CompareTo(other.nodeInfo, comp);
            }

            /// <summary>
            /// Folds the fields in reverse declaration order, NodeInfo first and AgentId last. Each
            /// step adds a fixed constant, the field hash, and the running value shifted left by 6
            /// and right by 2. Null strings contribute 0. The sums wrap on overflow in the default
            /// unchecked context.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                int hash = 0;
                // The running value starts at 0 and both shifts of 0 are 0. So if NodeInfo hashes
                // to h, this step yields -1640531527 + h.
                hash = -1640531527 + (nodeInfo.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
                // Strings use their own GetHashCode, which .NET randomizes per process, so these
                // hash values must not be stored or compared across processes.
                hash = -1640531527 + ((agentGroup == null ? 0 : agentGroup.GetHashCode()) + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + ((agentId == null ? 0 : agentId.GetHashCode()) + ((hash << 6) + (hash >> 2)));
                return hash;
            }

            /// <summary>
            /// Routes through the comparer overload with the F# generic equality comparer, so
            /// dictionary and set lookups walk the same fields as structural hashing.
            /// </summary>
            public override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// Structural equality under a given comparer. Ids and groups use ordinal string
            /// equality, and only NodeInfo receives the comparer. Evaluation stops at the first
            /// mismatch, so NodeInfo is not touched when the ids already differ.
            /// </summary>
            internal bool Equals(AgentNodeInfo obj, IEqualityComparer comp)
            {
                if (obj == null)
                {
                    return false;
                }
                return string.Equals(agentId, obj.agentId)
                    && string.Equals(agentGroup, obj.agentGroup)
                    && nodeInfo.Equals(obj.nodeInfo, comp);
            }

            /// <summary>
            /// Entry point for IStructuralEquatable. An argument that is null or not an
            /// AgentNodeInfo gives false rather than throwing.
            /// </summary>
            public bool Equals(object obj, IEqualityComparer comp)
            {
                AgentNodeInfo other = obj as AgentNodeInfo;
                if (other != null)
                {
                    return Equals(other, comp);
                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// Default equality behind IEquatable and Equals(object). It matches the comparer
            /// overload except that NodeInfo is compared with its own Equals.
            /// </summary>
            public bool Equals(AgentNodeInfo obj)
            {
                if (obj == null)
                {
                    return false;
                }
                return string.Equals(agentId, obj.agentId)
                    && string.Equals(agentGroup, obj.agentGroup)
                    && nodeInfo.Equals(obj.nodeInfo);
            }

            public override bool Equals(object obj)
            {
                AgentNodeInfo other = obj as AgentNodeInfo;
                if (other != null)
                {
                    return Equals(other);
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Immutable bundle of session arguments, per-group agent settings and a two-level map of
        /// scenario partitions, carried by AgentCommand.StartInit. Unlike the records around it, it
        /// has no MessagePack attributes, no setters and no parameterless constructor, so it can
        /// only be built through its constructor.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.RecordType | SourceConstructFlags.NonPublicRepresentation)]
        internal sealed class AgentsSessionArgs : IEquatable<AgentsSessionArgs>, IStructuralEquatable, IComparable, IComparable<AgentsSessionArgs>, IStructuralComparable
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal SessionArgs sessionArgs;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal FSharpList<AgentGroupSettings> agentsGroupSettings;

            /// <summary>
            /// A map keyed by string whose values are maps from string to ScenarioPartition. Code
            /// here only stores, compares and hashes it and never reads its keys.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal FSharpMap<string, FSharpMap<string, ScenarioPartition>> scenarioPartitions;

            /// <summary>
            /// Read-only accessors. The type exposes no setters, so its hash stays fixed while it
            /// is used as a key or inside a StartInit command.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 0)]
            internal SessionArgs SessionArgs
            {
                [DebuggerNonUserCode]
                get { return sessionArgs; }
            }

            [CompilationMapping(SourceConstructFlags.Field, 1)]
            internal FSharpList<AgentGroupSettings> AgentsGroupSettings
            {
                [DebuggerNonUserCode]
                get { return agentsGroupSettings; }
            }

            [CompilationMapping(SourceConstructFlags.Field, 2)]
            internal FSharpMap<string, FSharpMap<string, ScenarioPartition>> ScenarioPartitions
            {
                [DebuggerNonUserCode]
                get { return scenarioPartitions; }
            }

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Cluster.AgentsSessionArgs))]
            internal AgentsSessionArgs(SessionArgs sessionArgs, FSharpList<AgentGroupSettings> agentsGroupSettings,
                FSharpMap<string, FSharpMap<string, ScenarioPartition>> scenarioPartitions)
            {
                this.sessionArgs = sessionArgs;
                this.agentsGroupSettings = agentsGroupSettings;
                this.scenarioPartitions = scenarioPartitions;
            }

            public override string ToString()
            {
                return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<AgentsSessionArgs, string>, Unit, string, string, AgentsSessionArgs>("%+A")).Invoke(this);
            }

            /// <summary>
            /// Orders by sessionArgs, then the group settings list, then the partition map, each
            /// under the F# generic comparer. Lists compare element by element, and a shorter list
            /// that is a prefix of a longer one sorts first. sessionArgs is dereferenced directly,
            /// so it must be non-null; a null argument gives 1.
            /// </summary>
            public int CompareTo(AgentsSessionArgs obj)
            {
                if (obj == null)
                {
                    return 1;
                }
                int result = sessionArgs.CompareTo(obj.sessionArgs, LanguagePrimitives.GenericComparer);
                if (result != 0)
                {
                    return result;
                }
                result = agentsGroupSettings.CompareTo(obj.agentsGroupSettings, LanguagePrimitives.GenericComparer);
                if (result != 0)
                {
                    return result;
                }
                // Last tiebreaker, reached only when the session arguments and the group settings
                // are equal. It compares the nested maps through F# generic comparison of their
                // contents.
                return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(LanguagePrimitives.GenericComparer, scenarioPartitions, obj.scenarioPartitions);
            }

            public int CompareTo(object obj)
            {
                return CompareTo((AgentsSessionArgs)obj);
            }

            /// <summary>
            /// Comparer-taking version of the same three-step ordering, passing the caller's
            /// comparer to every field.
            /// </summary>
            public int CompareTo(object obj, IComparer comp)
            {
                AgentsSessionArgs other = (AgentsSessionArgs)obj;
                if (other == null)
                {
                    return 1;
                }
                int result = sessionArgs.CompareTo(other.sessionArgs, comp);
                if (result != 0)
                {
                    return result;
                }
                result = agentsGroupSettings.CompareTo(other.agentsGroupSettings, comp);
                if (result != 0)
                {
                    return result;
                }
                return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, scenarioPartitions, other.scenarioPartitions);
            }

            /// <summary>
            /// Hashes the partitions first and sessionArgs last, with the same shift-and-add step
            /// as the other records. All three fields go through the given comparer, so the list
            /// and the map hash by content rather than by reference.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                int hash = 0;
                hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, scenarioPartitions) + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + (agentsGroupSettings.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + (sessionArgs.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
                return hash;
            }

            public override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// All three fields must match under the given comparer. The map uses F# generic
            /// equality, which compares entries rather than references.
            /// </summary>
            internal bool Equals(AgentsSessionArgs obj, IEqualityComparer comp)
            {
                if (obj == null)
                {
                    return false;
                }
                return sessionArgs.Equals(obj.sessionArgs, comp)
                    && agentsGroupSettings.Equals(obj.agentsGroupSettings, comp)
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, scenarioPartitions, obj.scenarioPartitions);
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                AgentsSessionArgs other = obj as AgentsSessionArgs;
                if (other != null)
                {
                    return Equals(other, comp);
                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// Default equality: sessionArgs uses its own Equals, while the list and map go through
            /// F# generic equality. Two separately built maps with the same entries are therefore
            /// equal.
            /// </summary>
            public bool Equals(AgentsSessionArgs obj)
            {
                if (obj == null)
                {
                    return false;
                }
                return sessionArgs.Equals(obj.sessionArgs)
                    && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(agentsGroupSettings, obj.agentsGroupSettings)
                    && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(scenarioPartitions, obj.scenarioPartitions);
            }

            public override bool Equals(object obj)
            {
                AgentsSessionArgs other = obj as AgentsSessionArgs;
                if (other != null)
                {
                    return Equals(other);
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Serializable snapshot for one agent: its id, optional per-scenario stats, metrics and a
        /// duration. Like AgentNodeInfo, it is a MessagePack record with integer keys 0 to 3 and
        /// setters for deserialization.
        /// </summary>
        [Serializable]
        [CLIMutable]
        [MessagePackObject(false)]
        [CompilationMapping(SourceConstructFlags.RecordType | SourceConstructFlags.NonPublicRepresentation)]
        internal sealed class AgentRealtimeStats : IEquatable<AgentRealtimeStats>, IStructuralEquatable, IComparable, IComparable<AgentRealtimeStats>, IStructuralComparable
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal string agentId;

            /// <summary>
            /// Option of a list. F# represents None as null, so a missing snapshot is a null field
            /// here. The routines below handle that null through F# generic comparison, hashing and
            /// equality rather than calling methods on the field.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal FSharpOption<FSharpList<ScenarioStats>> realtimeStats;

            /// <summary>
            /// Compared, hashed and tested through direct method calls, so it must be non-null
            /// before those operations run.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal MetricStats metrics;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal TimeSpan duration;

            [Key(0)]
            [CompilationMapping(SourceConstructFlags.Field, 0)]
            internal string AgentId
            {
                [DebuggerNonUserCode]
                get { return agentId; }
                [DebuggerNonUserCode]
                set { agentId = value; }
            }

            [Key(1)]
            [CompilationMapping(SourceConstructFlags.Field, 1)]
            internal FSharpOption<FSharpList<ScenarioStats>> RealtimeStats
            {
                [DebuggerNonUserCode]
                get { return realtimeStats; }
                [DebuggerNonUserCode]
                set { realtimeStats = value; }
            }

            [Key(2)]
            [CompilationMapping(SourceConstructFlags.Field, 2)]
            internal MetricStats Metrics
            {
                [DebuggerNonUserCode]
                get { return metrics; }
                [DebuggerNonUserCode]
                set { metrics = value; }
            }

            /// <summary>
            /// TimeSpan is a value type, so this field is never null and needs no guard in the
            /// routines below.
            /// </summary>
            [Key(3)]
            [CompilationMapping(SourceConstructFlags.Field, 3)]
            internal TimeSpan Duration
            {
                [DebuggerNonUserCode]
                get { return duration; }
                [DebuggerNonUserCode]
                set { duration = value; }
            }

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Cluster.AgentRealtimeStats))]
            internal AgentRealtimeStats(string agentId, FSharpOption<FSharpList<ScenarioStats>> realtimeStats, MetricStats metrics, TimeSpan duration)
            {
                this.agentId = agentId;
                this.realtimeStats = realtimeStats;
                this.metrics = metrics;
                this.duration = duration;
            }

            /// <summary>
            /// Parameterless constructor for the serializer. Duration starts as TimeSpan.Zero and
            /// the reference fields start as null.
            /// </summary>
            internal AgentRealtimeStats() { }

            public override string ToString()
            {
                return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<AgentRealtimeStats, string>, Unit, string, string, AgentRealtimeStats>("%+A")).Invoke(this);
            }

            /// <summary>
            /// Orders by agentId ordinally, then realtimeStats, where None sorts before any Some
            /// and two Some values compare their lists element by element, then metrics, then
            /// duration. Example: with the same id, equal stats and equal metrics, a duration of 5
            /// seconds sorts after one of 2 seconds.
            /// </summary>
            public int CompareTo(AgentRealtimeStats obj)
            {
                if (obj == null)
                {
                    return 1;
                }
                int result = string.CompareOrdinal(agentId, obj.agentId);
                if (result != 0)
                {
                    return result;
                }
                result = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(LanguagePrimitives.GenericComparer, realtimeStats, obj.realtimeStats);
                if (result != 0)
                {
                    return result;
                }
                result = metrics.CompareTo(obj.metrics, LanguagePrimitives.GenericComparer);
                if (result != 0)
                {
                    return result;
                }
                // Final tiebreaker: TimeSpan values compare by ticks through the generic comparer.
                return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(LanguagePrimitives.GenericComparer, duration, obj.duration);
            }

            public int CompareTo(object obj)
            {
                return CompareTo((AgentRealtimeStats)obj);
            }

            /// <summary>
            /// Same order as the typed overload, with the caller's comparer handed to the option,
            /// the metrics and the duration.
            /// </summary>
            public int CompareTo(object obj, IComparer comp)
            {
                AgentRealtimeStats other = (AgentRealtimeStats)obj;
                if (other == null)
                {
                    return 1;
                }
                int result = string.CompareOrdinal(agentId, other.agentId);
                if (result != 0)
                {
                    return result;
                }
                result = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, realtimeStats, other.realtimeStats);
                if (result != 0)
                {
                    return result;
                }
                result = metrics.CompareTo(other.metrics, comp);
                if (result != 0)
                {
                    return result;
                }
                return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, duration, other.duration);
            }

            /// <summary>
            /// Folds duration, metrics, realtimeStats and agentId in that order. A None
            /// realtimeStats contributes 0 for its step through the generic hash.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                int hash = 0;
                hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, duration) + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + (metrics.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, realtimeStats) + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + ((agentId == null ? 0 : agentId.GetHashCode()) + ((hash << 6) + (hash >> 2)));
                return hash;
            }

            public override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// Short-circuits on agentId, then checks the option, metrics and duration. Two
            /// instances whose realtimeStats are both None count as equal on that field.
            /// </summary>
            internal bool Equals(AgentRealtimeStats obj, IEqualityComparer comp)
            {
                if (obj == null)
                {
                    return false;
                }
                return string.Equals(agentId, obj.agentId)
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, realtimeStats, obj.realtimeStats)
                    && metrics.Equals(obj.metrics, comp)
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, duration, obj.duration);
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                AgentRealtimeStats other = obj as AgentRealtimeStats;
                if (other != null)
                {
                    return Equals(other, comp);
                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// Default equality with the same field order as the comparer overload; metrics uses
            /// its own Equals.
            /// </summary>
            public bool Equals(AgentRealtimeStats obj)
            {
                if (obj == null)
                {
                    return false;
                }
                return string.Equals(agentId, obj.agentId)
                    && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(realtimeStats, obj.realtimeStats)
                    && metrics.Equals(obj.metrics)
                    && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(duration, obj.duration);
            }

            public override bool Equals(object obj)
            {
                AgentRealtimeStats other = obj as AgentRealtimeStats;
                if (other != null)
                {
                    return Equals(other);
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Closed set of three commands: StopScenario with a scenario name and reason (tag 0),
        /// StopTest with a reason (tag 1), and the field-less GetClusterInfo (tag 2). Each case is
        /// a nested subclass. The abstract base computes the tag by type tests and implements
        /// ordering, hashing and equality by dispatching on those types.
        /// </summary>
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [CompilationMapping(SourceConstructFlags.SumType | SourceConstructFlags.NonPublicRepresentation)]
        internal abstract class ClusterCommand : IEquatable<ClusterCommand>, IStructuralEquatable, IComparable, IComparable<ClusterCommand>, IStructuralComparable
        {
            /// <summary>
            /// Single shared instance returned by GetClusterInfo. Equality does not depend on it,
            /// since any two _GetClusterInfo values compare equal.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal static readonly ClusterCommand _unique_GetClusterInfo = new _GetClusterInfo();

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicNestedTypes | DynamicallyAccessedMemberTypes.NonPublicNestedTypes | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties,typeof(Cluster.ClusterCommand))]
            [DebuggerNonUserCode]
            internal ClusterCommand() { }

            /// <summary>
            /// Factory for case 0. Both strings are stored as given, null included. Null strings
            /// hash to 0 and sort before non-null ones under ordinal comparison.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
            internal static ClusterCommand NewStopScenario(string _scenarioName, string _reason)
            {
                return new StopScenario(_scenarioName,_reason);
            } 
            /// <summary>
            /// Type test rather than a tag lookup; true only for StopScenario instances.
            /// </summary>
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal bool IsStopScenario
            {
                [DebuggerNonUserCode]
                get
                {
                    return this is StopScenario;
                }
            }

            [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
            internal static ClusterCommand NewStopTest(string _reason)
            {
                return new StopTest(_reason);
            } 
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal bool IsStopTest
            {
                [DebuggerNonUserCode]
                get
                {
                    return this is StopTest;
                }
            }
            /// <summary>
            /// Returns the shared instance rather than allocating a new object on each call.
            /// </summary>
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal static ClusterCommand GetClusterInfo
            {
                [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
                get
                {
                    return _unique_GetClusterInfo;
                }
            }
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal bool IsGetClusterInfo
            {
                [DebuggerNonUserCode]
                get
                {
                    return this is _GetClusterInfo;
                }
            }
            /// <summary>
            /// Derived from the runtime type rather than stored. _GetClusterInfo gives 2, StopTest
            /// gives 1, and everything else, StopScenario among it, falls through to 0. Each call
            /// performs up to two type tests.
            /// </summary>
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal int Tag
            {
                [DebuggerNonUserCode]
                get
                {
                    int tag;
                    if (this is _GetClusterInfo)
                    {
                        tag = 2;
                    }
                    else if (this is StopTest)
                    {
                        tag = 1;
                    }
                    else
                    {
                        tag = 0;
                    }

                    return tag;
                }
            }

            /// <summary>
            /// Text for the DebuggerDisplay attribute on this type and its cases, produced by F#
            /// structured formatting.
            /// </summary>
            [SpecialName,DebuggerNonUserCode]
            internal object __DebugDisplay()
            {
                return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<ClusterCommand, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
            }

            public override string ToString()
            {
                return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<ClusterCommand, string>, Unit, string, string, ClusterCommand>("%+A")).Invoke(this);
            }

            /// <summary>
            /// Delegates to the comparer overload with the F# generic comparer, so both paths share
            /// one ordering.
            /// </summary>
            public int CompareTo(ClusterCommand obj)
            {
                return CompareTo(obj, LanguagePrimitives.GenericComparer);
            }

            public int CompareTo(object obj)
            {
                return CompareTo((ClusterCommand)obj);
            }

            /// <summary>
            /// Orders first by tag difference, so every StopScenario sorts before every StopTest,
            /// which sorts before GetClusterInfo. Example: StopScenario against GetClusterInfo
            /// returns 0 - 2 = -2. The comparer argument is unused because all case fields are
            /// strings.
            /// </summary>
            public int CompareTo(object obj, IComparer comp)
            {
                ClusterCommand other = (ClusterCommand)obj;
                if (other == null)
                {
                    return 1;
                }
                int thisTag = Tag;
                int otherTag = other.Tag;
                if (thisTag != otherTag)
                {
                    return thisTag - otherTag;
                }
                // With equal tags, both sides are the same case, so at most one of these pattern
                // branches matches. It compares the scenario name and then the reason ordinally.
                if (this is StopScenario stopScenario && other is StopScenario otherScenario)
                {
                    int result = string.CompareOrdinal(stopScenario._scenarioName, otherScenario._scenarioName);
                    if (result != 0)
                    {
                        return result;
                    }
                    return string.CompareOrdinal(stopScenario._reason, otherScenario._reason);
                }
                if (this is StopTest stopTest && other is StopTest otherTest)
                {
                    return string.CompareOrdinal(stopTest._reason, otherTest._reason);
                }
                // Only pairs of field-less cases, such as two GetClusterInfo values, reach here,
                // and they have nothing left to compare.
                return 0;
            }

            /// <summary>
            /// Seeds the hash with the case tag, 0 for StopScenario and 1 for StopTest, then folds
            /// reason before scenarioName. Example: a StopTest with a null reason gives -1640531527
            /// + (0 + (1 &lt;&lt; 6) + (1 &gt;&gt; 2)) = -1640531527 + 64 = -1640531463.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                if (this is StopScenario stopScenario)
                {
                    int hash = 0;
                    hash = -1640531527 + ((stopScenario._reason == null ? 0 : stopScenario._reason.GetHashCode()) + ((hash << 6) + (hash >> 2)));
                    hash = -1640531527 + ((stopScenario._scenarioName == null ? 0 : stopScenario._scenarioName.GetHashCode()) + ((hash << 6) + (hash >> 2)));
                    return hash;
                }
                if (this is StopTest stopTest)
                {
                    int hash = 1;
                    hash = -1640531527 + ((stopTest._reason == null ? 0 : stopTest._reason.GetHashCode()) + ((hash << 6) + (hash >> 2)));
                    return hash;
                }
                // Instances of neither field case fall through here and hash to their tag, so
                // GetClusterInfo hashes to 2.
                return Tag;
            }

            /// <summary>
            /// Sealed, so no case subclass can replace this hash; all cases share the type switch
            /// above.
            /// </summary>
            public sealed override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// Ignores the comparer and uses default equality, since every case field is a string.
            /// </summary>
            internal bool Equals(ClusterCommand obj, IEqualityComparer comp)
            {
                return Equals(obj);
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                ClusterCommand other = obj as ClusterCommand;
                if (other != null)
                {
                    return Equals(other, comp);
                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// Rejects null and differing tags first, then compares the matching case's fields with
            /// ordinal string equality. Two GetClusterInfo values are always equal, whether or not
            /// they are the shared instance.
            /// </summary>
            public bool Equals(ClusterCommand obj)
            {
                if (obj == null)
                {
                    return false;
                }
                if (Tag != obj.Tag)
                {
                    return false;
                }
                if (this is StopScenario stopScenario && obj is StopScenario otherScenario)
                {
                    return string.Equals(stopScenario._scenarioName, otherScenario._scenarioName)
                        && string.Equals(stopScenario._reason, otherScenario._reason);
                }
                if (this is StopTest stopTest && obj is StopTest otherTest)
                {
                    return string.Equals(stopTest._reason, otherTest._reason);
                }
                return true;
            }

            public sealed override bool Equals(object obj)
            {
                ClusterCommand other = obj as ClusterCommand;
                if (other != null)
                {
                    return Equals(other);
                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// Case 0. Its fields are readonly, so the command cannot change after construction and
            /// its hash stays stable while it sits in a set or dictionary.
            /// </summary>
            [SpecialName]
            [DebuggerDisplay("{__DebugDisplay(),nq}")]
            [DebuggerTypeProxy(typeof(ClusterCommand.StopScenarioDebugTypeProxy))]
            [Serializable]
            internal class StopScenario : ClusterCommand
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly string _scenarioName;

                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly string _reason;

                [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties,typeof(Cluster.ClusterCommand))]
                [DebuggerNonUserCode]
                internal StopScenario(string _scenarioName, string _reason)
                {
                    this._scenarioName = _scenarioName;
                    this._reason = _reason;
                } 
                [DebuggerNonUserCode]
                [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
                internal string scenarioName
                {
                    [DebuggerNonUserCode]
                    get
                    {
                        return _scenarioName;
                    }
                } 
                [DebuggerNonUserCode]
                [CompilationMapping(SourceConstructFlags.Field, 0, 1)]
                internal string reason
                {
                    [DebuggerNonUserCode]
                    get
                    {
                        return _reason;
                    }
                }
            }
            /// <summary>
            /// Case 1, carrying only the reason. Its hash is seeded with 1 instead of 0, and it
            /// folds only one field.
            /// </summary>
            [SpecialName]
            [DebuggerDisplay("{__DebugDisplay(),nq}")]
            [DebuggerTypeProxy(typeof(ClusterCommand.StopTestDebugTypeProxy))]
            [Serializable]
            internal class StopTest : ClusterCommand
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly string _reason;

                [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Cluster.ClusterCommand))]
                [DebuggerNonUserCode]
                internal StopTest(string _reason)
                {
                    this._reason = _reason;
                } 
                [DebuggerNonUserCode]
                [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
                internal string reason
                {
                    [DebuggerNonUserCode]
                    get
                    {
                        return _reason;
                    }
                }
            }
            /// <summary>
            /// Case 2 with no fields, normally reached through the shared GetClusterInfo instance.
            /// </summary>
            [SpecialName]
            [DebuggerDisplay("{__DebugDisplay(),nq}")]
            [DebuggerTypeProxy(typeof(ClusterCommand.GetClusterInfoDebugTypeProxy))]
            [Serializable]
            internal class _GetClusterInfo : ClusterCommand
            {
                [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Cluster.ClusterCommand))]
                [DebuggerNonUserCode]
                internal _GetClusterInfo() { }
            }

            /// <summary>
            /// Debugger view of StopScenario. The case fields are hidden from the debugger, so this
            /// proxy shows them as scenarioName and reason instead.
            /// </summary>
            [SpecialName]
            internal class StopScenarioDebugTypeProxy
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal ClusterCommand.StopScenario _obj;

                [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Cluster.ClusterCommand))]
                [DebuggerNonUserCode]
                public StopScenarioDebugTypeProxy(ClusterCommand.StopScenario obj)
                {
                    _obj = obj;
                } 
                [DebuggerNonUserCode]
                [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
                public string scenarioName
                {
                    [DebuggerNonUserCode]
                    get
                    {
                        return _obj._scenarioName;
                    }
                } 
                [DebuggerNonUserCode]
                [CompilationMapping(SourceConstructFlags.Field, 0, 1)]
                public string reason
                {
                    [DebuggerNonUserCode]
                    get
                    {
                        return _obj._reason;
                    }
                }
            }
            /// <summary>
            /// Debugger view of StopTest, exposing the hidden reason field.
            /// </summary>
            [SpecialName]
            internal class StopTestDebugTypeProxy
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal ClusterCommand.StopTest _obj;

                [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Cluster.ClusterCommand))]
                [DebuggerNonUserCode]
                public StopTestDebugTypeProxy(ClusterCommand.StopTest obj)
                {
                    _obj = obj;
                } 
                [DebuggerNonUserCode]
                [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
                public string reason
                {
                    [DebuggerNonUserCode]
                    get
                    {
                        return _obj._reason;
                    }
                }
            }
            /// <summary>
            /// Debugger view of GetClusterInfo. It holds the instance but shows no properties, as
            /// the case has no fields.
            /// </summary>
            [SpecialName]
            internal class GetClusterInfoDebugTypeProxy
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal ClusterCommand._GetClusterInfo _obj;

                [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Cluster.ClusterCommand))]
                [DebuggerNonUserCode]
                public GetClusterInfoDebugTypeProxy(ClusterCommand._GetClusterInfo obj)
                {
                    _obj = obj;
                }
            }
        }

        /// <summary>
        /// Nine-case command type. The field-less cases GetNodeInfo (0), StartWarmUp (3),
        /// StartBombing (4), StopBombing (5), GetFinalStats (7) and StopSession (8) are shared
        /// instances of this base class itself. StartNewSession (1), StartInit (2) and
        /// GetRealtimeStats (6) are subclasses that add one field. Unlike ClusterCommand, the tag
        /// is stored in _tag, and ordering, hashing and equality switch on it and cast for cases 1,
        /// 2 and 6.
        /// </summary>
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [CompilationMapping(SourceConstructFlags.SumType | SourceConstructFlags.NonPublicRepresentation)]
        internal class AgentCommand :
          IEquatable<AgentCommand>, IStructuralEquatable,
          IComparable, IComparable<AgentCommand>,
          IStructuralComparable
        {
            /// <summary>
            /// Case number fixed at construction and read by every Is* property and every switch
            /// below. For tags 1, 2 and 6, it must match the runtime subclass, or the casts in
            /// those switches throw InvalidCastException.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly int _tag;

            /// <summary>
            /// Each field-less case has one shared instance built with its tag. All six are created
            /// together when the type's static fields are initialized.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal static readonly AgentCommand _unique_GetNodeInfo = new AgentCommand(0);

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal static readonly AgentCommand _unique_StartWarmUp = new AgentCommand(3);

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal static readonly AgentCommand _unique_StartBombing = new AgentCommand(4);

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal static readonly AgentCommand _unique_StopBombing = new AgentCommand(5);

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal static readonly AgentCommand _unique_GetFinalStats = new AgentCommand(7);

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal static readonly AgentCommand _unique_StopSession = new AgentCommand(8);

            /// <summary>
            /// Accepts any tag. The subclass constructors pass 1, 2 and 6, and the static fields
            /// pass the field-less tags.
            /// </summary>
            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicNestedTypes | DynamicallyAccessedMemberTypes.NonPublicNestedTypes | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties,typeof(Cluster.AgentCommand))]
            [DebuggerNonUserCode]
            internal AgentCommand(int _tag)
            {
                this._tag = _tag;
            }

            /// <summary>
            /// Returns the shared tag-0 instance on every call.
            /// </summary>
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal static AgentCommand GetNodeInfo
            {
                [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
                get
                {
                    return _unique_GetNodeInfo;
                }
            }
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal bool IsGetNodeInfo
            {
                [DebuggerNonUserCode]
                get { return Tag == 0; }
            }
            /// <summary>
            /// Builds case 1 with the given session id, stored as is; null is allowed and hashes as
            /// 0.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
            internal static AgentCommand NewStartNewSession(string _sessionId) => new StartNewSession(_sessionId);

            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal bool IsStartNewSession
            {
                [DebuggerNonUserCode]
                get { return Tag == 1; }
            }
            /// <summary>
            /// Builds case 2. The argument's own ordering, hashing and equality become those of the
            /// command.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
            internal static AgentCommand NewStartInit(AgentsSessionArgs _agentsArgs) => new StartInit(_agentsArgs);

            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal bool IsStartInit
            {
                [DebuggerNonUserCode]
                get { return Tag == 2; }
            }
            /// <summary>
            /// Shared tag-3 instance. The next three properties follow the same pattern for tags 4,
            /// 5 and later 7 and 8.
            /// </summary>
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal static AgentCommand StartWarmUp
            {
                [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
                get
                {
                    return _unique_StartWarmUp;
                }
            }
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal bool IsStartWarmUp
            {
                [DebuggerNonUserCode]
                get { return Tag == 3; }
            }
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal static AgentCommand StartBombing
            {
                [CompilationMapping(SourceConstructFlags.UnionCase, 4)]
                get
                {
                    return _unique_StartBombing;
                }
            }
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal bool IsStartBombing
            {
                [DebuggerNonUserCode]
                get { return Tag == 4; }
            }
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal static AgentCommand StopBombing
            {
                [CompilationMapping(SourceConstructFlags.UnionCase, 5)]
                get
                {
                    return _unique_StopBombing;
                }
            }
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal bool IsStopBombing
            {
                [DebuggerNonUserCode]
                get { return Tag == 5; }
            }

            /// <summary>
            /// Builds case 6 around a TimeSpan. Two of these are equal only when their durations
            /// match; for example, 1 second and 1000 milliseconds are equal, since TimeSpan
            /// compares ticks.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.UnionCase, 6)]
            internal static AgentCommand NewGetRealtimeStats(TimeSpan _duration) => new GetRealtimeStats(_duration);

            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal bool IsGetRealtimeStats
            {
                [DebuggerNonUserCode]
                get { return Tag == 6; }
            }
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal static AgentCommand GetFinalStats
            {
                [CompilationMapping(SourceConstructFlags.UnionCase, 7)]
                get
                {
                    return _unique_GetFinalStats;
                }
            }
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal bool IsGetFinalStats
            {
                [DebuggerNonUserCode]
                get { return Tag == 7; }
            }
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal static AgentCommand StopSession
            {
                [CompilationMapping(SourceConstructFlags.UnionCase, 8)]
                get
                {
                    return _unique_StopSession;
                }
            }
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal bool IsStopSession
            {
                [DebuggerNonUserCode]
                get { return Tag == 8; }
            }
            /// <summary>
            /// Reads the stored tag, so each Is* check is a single integer comparison.
            /// </summary>
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal int Tag
            {
                [DebuggerNonUserCode]
                get
                {
                    return _tag;
                }
            }

            [DebuggerNonUserCode,SpecialName]
            internal object __DebugDisplay()
            {
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<AgentCommand, string>>(new PrintfFormat<FSharpFunc<AgentCommand, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
            }

            public override string ToString()
            {
                return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<AgentCommand, string>, Unit, string, string, AgentCommand>("%+A")).Invoke(this);
            }

            public int CompareTo(AgentCommand obj)
            {
                return CompareTo(obj, LanguagePrimitives.GenericComparer);
            }

            public int CompareTo(object obj)
            {
                return CompareTo((AgentCommand)obj);
            }

            /// <summary>
            /// Orders first by tag difference; for example, StartWarmUp (3) against GetFinalStats
            /// (7) gives 3 - 7 = -4. Equal tags then compare the case field: session ids ordinally,
            /// session arguments through AgentsSessionArgs with the caller's comparer, and
            /// durations by generic comparison. Field-less cases return 0.
            /// </summary>
            public int CompareTo(object obj, IComparer comp)
            {
                AgentCommand other = (AgentCommand)obj;
                if (other == null)
                {
                    return 1;
                }
                if (_tag != other._tag)
                {
                    return _tag - other._tag;
                }
                // Only tags 1, 2 and 6 carry fields. The casts below rely on the rule that those
                // tags belong to the matching subclasses.
                switch (Tag)
                {
                    case 1:
                    {
                        StartNewSession startNewSession = (StartNewSession)this;
                        StartNewSession otherSession = (StartNewSession)other;
                        return string.CompareOrdinal(startNewSession._sessionId, otherSession._sessionId);
                    }
                    case 2:
                    {
                        StartInit startInit = (StartInit)this;
                        StartInit otherInit = (StartInit)other;
                        return startInit._agentsArgs.CompareTo(otherInit._agentsArgs, comp);
                    }
                    case 6:
                    {
                        GetRealtimeStats getStats = (GetRealtimeStats)this;
                        GetRealtimeStats otherStats = (GetRealtimeStats)other;
                        return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, getStats._duration, otherStats._duration);
                    }
                    default:
                        return 0;
                }
            }

            /// <summary>
            /// Field cases seed the hash with their tag and fold in one field; field-less cases
            /// return the tag itself, so StopSession hashes to 8 and GetNodeInfo to 0.
            /// StartNewSession with a null id gives -1640531527 + 64 = -1640531463, the same as a
            /// null-reason ClusterCommand.StopTest. That does not matter, because Equals never
            /// matches values of different types.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                switch (Tag)
                {
                    case 1:
                    {
                        string sessionId = ((StartNewSession)this)._sessionId;
                        int hash = 1;
                        hash = -1640531527 + ((sessionId == null ? 0 : sessionId.GetHashCode()) + ((hash << 6) + (hash >> 2)));
                        return hash;
                    }
                    case 2:
                    {
                        int hash = 2;
                        hash = -1640531527 + (((StartInit)this)._agentsArgs.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
                        return hash;
                    }
                    case 6:
                    {
                        int hash = 6;
                        hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, ((GetRealtimeStats)this)._duration) + ((hash << 6) + (hash >> 2)));
                        return hash;
                    }
                    default:
                        return _tag;
                }
            }

            /// <summary>
            /// Sealed, so the subclasses share this hash and cannot diverge from the equality
            /// switch.
            /// </summary>
            public sealed override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// Comparer-aware equality. Tags must match, then the case field is compared, with the
            /// comparer passed to StartInit's arguments and to the duration. Field-less cases with
            /// equal tags are equal.
            /// </summary>
            internal bool Equals(AgentCommand obj, IEqualityComparer comp)
            {
                if (obj == null)
                {
                    return false;
                }
                if (_tag != obj._tag)
                {
                    return false;
                }
                switch (Tag)
                {
                    case 1:
                        return string.Equals(((StartNewSession)this)._sessionId, ((StartNewSession)obj)._sessionId);
                    case 2:
                        return ((StartInit)this)._agentsArgs.Equals(((StartInit)obj)._agentsArgs, comp);
                    case 6:
                        return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, ((GetRealtimeStats)this)._duration, ((GetRealtimeStats)obj)._duration);
                    default:
                        return true;
                }
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                AgentCommand other = obj as AgentCommand;
                if (other != null)
                {
                    return Equals(other, comp);
                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// Default equality with the same shape, using each field's own equality and no
            /// comparer.
            /// </summary>
            public bool Equals(AgentCommand obj)
            {
                if (obj == null)
                {
                    return false;
                }
                if (_tag != obj._tag)
                {
                    return false;
                }
                switch (Tag)
                {
                    case 1:
                        return string.Equals(((StartNewSession)this)._sessionId, ((StartNewSession)obj)._sessionId);
                    case 2:
                        return ((StartInit)this)._agentsArgs.Equals(((StartInit)obj)._agentsArgs);
                    case 6:
                        return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(((GetRealtimeStats)this)._duration, ((GetRealtimeStats)obj)._duration);
                    default:
                        return true;
                }
            }

            public sealed override bool Equals(object obj)
            {
                AgentCommand other = obj as AgentCommand;
                if (other != null)
                {
                    return Equals(other);
                }
                else
                {
                    return false;
                }
            }
            /// <summary>
            /// Case 1 subclass. Its constructor pins the base tag to 1 so that the casts in the
            /// switches hold.
            /// </summary>
            [SpecialName]
            [DebuggerDisplay("{__DebugDisplay(),nq}")]
            [DebuggerTypeProxy(typeof(AgentCommand.StartNewSessionDebugTypeProxy))]
            [Serializable]
            internal class StartNewSession :
              AgentCommand
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly string _sessionId;
                [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties,typeof(Cluster.AgentCommand))]
                [DebuggerNonUserCode]
                internal StartNewSession(string _sessionId)
                    : base(1)
                {
                    this._sessionId = _sessionId;
                } 
                [DebuggerNonUserCode]
                [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
                internal string sessionId
                {
                    [DebuggerNonUserCode]
                    get
                    {
                        return _sessionId;
                    }
                }
            }
            /// <summary>
            /// Case 2 subclass. Its constructor passes tag 2 and keeps the session arguments in a
            /// readonly field.
            /// </summary>
            [SpecialName]
            [DebuggerDisplay("{__DebugDisplay(),nq}")]
            [DebuggerTypeProxy(typeof(AgentCommand.StartInitDebugTypeProxy))]
            [Serializable]
            internal class StartInit :
              AgentCommand
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly AgentsSessionArgs _agentsArgs;
                [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties,typeof(Cluster.AgentCommand))]
                [DebuggerNonUserCode]
                internal StartInit(AgentsSessionArgs _agentsArgs)
                    : base(2)
                {
                    this._agentsArgs = _agentsArgs;
                } 
                [DebuggerNonUserCode]
                [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
                internal AgentsSessionArgs agentsArgs
                {
                    [DebuggerNonUserCode]
                    get
                    {
                        return _agentsArgs;
                    }
                }
            }
            /// <summary>
            /// Case 6 subclass. Its constructor passes tag 6 and keeps the duration in a readonly
            /// field.
            /// </summary>
            [SpecialName]
            [DebuggerDisplay("{__DebugDisplay(),nq}")]
            [DebuggerTypeProxy(typeof(AgentCommand.GetRealtimeStatsDebugTypeProxy))]
            [Serializable]
            internal class GetRealtimeStats :
              AgentCommand
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly TimeSpan _duration;
                [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties,typeof(Cluster.AgentCommand))]
                [DebuggerNonUserCode]
                internal GetRealtimeStats(TimeSpan _duration)
                    : base(6)
                {
                    this._duration = _duration;
                } 
                [DebuggerNonUserCode]
                [CompilationMapping(SourceConstructFlags.Field, 6, 0)]
                internal TimeSpan duration
                {
                    [DebuggerNonUserCode]
                    get
                    {
                        return _duration;
                    }
                }
            }
            /// <summary>
            /// Debugger proxies for the three field cases. Each exposes the hidden readonly field
            /// under its lower-case name.
            /// </summary>
            [SpecialName]
            internal class StartNewSessionDebugTypeProxy
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal AgentCommand.StartNewSession _obj;

                [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Cluster.AgentCommand))]
                [DebuggerNonUserCode]
                public StartNewSessionDebugTypeProxy(AgentCommand.StartNewSession obj)
                {
                    _obj = obj;
                } 
                [DebuggerNonUserCode]
                [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
                public string sessionId
                {
                    [DebuggerNonUserCode]
                    get
                    {
                        return _obj._sessionId;
                    }
                }
            }
            [SpecialName]
            internal class StartInitDebugTypeProxy
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal AgentCommand.StartInit _obj;

                [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Cluster.AgentCommand))]
                [DebuggerNonUserCode]
                public StartInitDebugTypeProxy(AgentCommand.StartInit obj)
                {
                    _obj = obj;
                } 
                [DebuggerNonUserCode]
                [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
                public AgentsSessionArgs agentsArgs
                {
                    [DebuggerNonUserCode]
                    get
                    {
                        return _obj._agentsArgs;
                    }
                }
            }
            [SpecialName]
            internal class GetRealtimeStatsDebugTypeProxy
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal AgentCommand.GetRealtimeStats _obj;

                [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Cluster.AgentCommand))]
                [DebuggerNonUserCode]
                public GetRealtimeStatsDebugTypeProxy(AgentCommand.GetRealtimeStats obj)
                {
                    _obj = obj;
                } 
                [DebuggerNonUserCode]
                [CompilationMapping(SourceConstructFlags.Field, 6, 0)]
                public TimeSpan duration
                {
                    [DebuggerNonUserCode]
                    get
                    {
                        return _obj._duration;
                    }
                }
            }
        }

        /// <summary>
        /// Single-case command, Ping, carrying a client id. There are no subclasses, so the class
        /// itself is the case and Tag is always 0.
        /// </summary>
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        [Serializable]
        [CompilationMapping(SourceConstructFlags.SumType | SourceConstructFlags.NonPublicRepresentation)]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        internal sealed class CoordinatorCommand :
          IEquatable<CoordinatorCommand>, IStructuralEquatable,
          IComparable, IComparable<CoordinatorCommand>,
          IStructuralComparable
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly string _clientId;

            /// <summary>
            /// The only factory. Each call allocates a new instance, and instances with the same
            /// client id are equal.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
            internal static CoordinatorCommand NewPing(string _clientId) => new CoordinatorCommand(_clientId);
            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties,typeof(Cluster.CoordinatorCommand))]
            [DebuggerNonUserCode]
            internal CoordinatorCommand(string _clientId)
            {
                this._clientId = _clientId;
            } 
            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
            internal string clientId
            {
                [DebuggerNonUserCode]
                get
                {
                    return _clientId;
                }
            }
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal int Tag
            {
                [DebuggerNonUserCode]
                get
                {
                    return 0;
                }
            }

            [DebuggerNonUserCode,SpecialName]
            internal object __DebugDisplay()
            {
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<CoordinatorCommand, string>>(new PrintfFormat<FSharpFunc<CoordinatorCommand, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
            }

            public override string ToString()
            {
                return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<CoordinatorCommand, string>, Unit, string, string, CoordinatorCommand>("%+A")).Invoke(this);
            }

            /// <summary>
            /// Orders by client id alone with ordinal comparison. A null argument sorts first, so
            /// the result is 1.
            /// </summary>
            public int CompareTo(CoordinatorCommand obj)
            {
                if (obj == null)
                {
                    return 1;
                }
                return string.CompareOrdinal(_clientId, obj._clientId);
            }
            public int CompareTo(object obj)
            {
                return CompareTo((CoordinatorCommand)obj);
            }
            /// <summary>
            /// The comparer argument is unused, because the single field is a string.
            /// </summary>
            public int CompareTo(object obj, IComparer comp)
            {
                return CompareTo((CoordinatorCommand)obj);
            }

            /// <summary>
            /// One fold step over the only field. A null client id gives -1640531527 + 0 =
            /// -1640531527.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                int hash = 0;
                hash = -1640531527 + ((_clientId == null ? 0 : _clientId.GetHashCode()) + ((hash << 6) + (hash >> 2)));
                return hash;
            }

            public override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// Ignores the comparer and delegates to default equality on the client id.
            /// </summary>
            internal bool Equals(CoordinatorCommand obj, IEqualityComparer comp)
            {
                return Equals(obj);
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                CoordinatorCommand other = obj as CoordinatorCommand;
                if (other != null)
                {
                    return Equals(other, comp);
                }
                else
                {
                    return false;
                }
            }

            public bool Equals(CoordinatorCommand obj)
            {
                if (obj == null)
                {
                    return false;
                }
                return string.Equals(_clientId, obj._clientId);
            }

            public override bool Equals(object obj)
            {
                CoordinatorCommand other = obj as CoordinatorCommand;
                if (other != null)
                {
                    return Equals(other);
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Single field-less case, Pong, exposed as one shared instance. All non-null instances are
        /// interchangeable for comparison, hashing and equality.
        /// </summary>
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        [Serializable]
        [CompilationMapping(SourceConstructFlags.SumType | SourceConstructFlags.NonPublicRepresentation)]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        internal sealed class CoordinatorCommandResult :
          IEquatable<CoordinatorCommandResult>, IStructuralEquatable,
          IComparable, IComparable<CoordinatorCommandResult>,
          IStructuralComparable
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal static readonly CoordinatorCommandResult _unique_Pong = new CoordinatorCommandResult();
            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicNestedTypes | DynamicallyAccessedMemberTypes.NonPublicNestedTypes | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties,typeof(Cluster.CoordinatorCommandResult))]
            [DebuggerNonUserCode]
            internal CoordinatorCommandResult() { }
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal static CoordinatorCommandResult Pong
            {
                [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
                get
                {
                    return _unique_Pong;
                }
            }
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal int Tag
            {
                [DebuggerNonUserCode]
                get
                {
                    return 0;
                }
            }

            [DebuggerNonUserCode,SpecialName]
            internal object __DebugDisplay()
            {
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<CoordinatorCommandResult, string>>(new PrintfFormat<FSharpFunc<CoordinatorCommandResult, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
            }

            public override string ToString()
            {
                return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<CoordinatorCommandResult, string>, Unit, string, string, CoordinatorCommandResult>("%+A")).Invoke(this);
            }

            /// <summary>
            /// Any non-null instance compares as 0; only null sorts lower, giving 1.
            /// </summary>
            public int CompareTo(CoordinatorCommandResult obj)
            {
                if (obj != null)
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            }
            public int CompareTo(object obj)
            {
                return CompareTo((CoordinatorCommandResult)obj);
            }
            public int CompareTo(object obj, IComparer comp)
            {
                return CompareTo((CoordinatorCommandResult)obj);
            }

            /// <summary>
            /// Constant 0, since the type has no fields; this agrees with Equals treating every
            /// non-null instance as equal.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                return 0;
            }

            public override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// Any non-null instance is equal, because there is no field to differ.
            /// </summary>
            internal bool Equals(CoordinatorCommandResult obj, IEqualityComparer comp)
            {
                return obj != null;
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                CoordinatorCommandResult other = obj as CoordinatorCommandResult;
                if (other != null)
                {
                    return Equals(other, comp);
                }
                else
                {
                    return false;
                }
            }

            public bool Equals(CoordinatorCommandResult obj)
            {
                return obj != null;
            }

            public override bool Equals(object obj)
            {
                CoordinatorCommandResult other = obj as CoordinatorCommandResult;
                if (other != null)
                {
                    return Equals(other);
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Routing data attached to each Message&lt;T&gt;: correlation id, client id, session id
        /// and an optional response topic, at MessagePack keys 0 to 3. MessageHeadersModule fills
        /// correlationId with a new GUID string.
        /// </summary>
        [Serializable]
        [CLIMutable]
        [MessagePackObject(false)]
        [CompilationMapping(SourceConstructFlags.RecordType | SourceConstructFlags.NonPublicRepresentation)]
        internal sealed class MessageHeaders : IEquatable<MessageHeaders>, IStructuralEquatable, IComparable, IComparable<MessageHeaders>, IStructuralComparable
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal string correlationId;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal string clientId;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal string sessionId;

            /// <summary>
            /// None, stored as null, when no response topic is set. genWithRespTopic sets it to
            /// Some of the correlation id.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal FSharpOption<string> responseTopic;

            [Key(0)]
            [CompilationMapping(SourceConstructFlags.Field, 0)]
            internal string CorrelationId
            {
                [DebuggerNonUserCode]
                get { return correlationId; }
                [DebuggerNonUserCode]
                set { correlationId = value; }
            }

            [Key(1)]
            [CompilationMapping(SourceConstructFlags.Field, 1)]
            internal string ClientId
            {
                [DebuggerNonUserCode]
                get { return clientId; }
                [DebuggerNonUserCode]
                set { clientId = value; }
            }

            [Key(2)]
            [CompilationMapping(SourceConstructFlags.Field, 2)]
            internal string SessionId
            {
                [DebuggerNonUserCode]
                get { return sessionId; }
                [DebuggerNonUserCode]
                set { sessionId = value; }
            }

            [Key(3)]
            [CompilationMapping(SourceConstructFlags.Field, 3)]
            internal FSharpOption<string> ResponseTopic
            {
                [DebuggerNonUserCode]
                get { return responseTopic; }
                [DebuggerNonUserCode]
                set { responseTopic = value; }
            }

            /// <summary>
            /// Argument order follows the key order, correlation id first. The module builders take
            /// their own parameters in a different order and rearrange them here.
            /// </summary>
            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Cluster.MessageHeaders))]
            internal MessageHeaders(string correlationId, string clientId, string sessionId, FSharpOption<string> responseTopic)
            {
                this.correlationId = correlationId;
                this.clientId = clientId;
                this.sessionId = sessionId;
                this.responseTopic = responseTopic;
            }

            /// <summary>
            /// Parameterless constructor for MessagePack. All four fields start null, and null
            /// responseTopic reads as None.
            /// </summary>
            internal MessageHeaders() { }

            public override string ToString()
            {
                return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<MessageHeaders, string>, Unit, string, string, MessageHeaders>("%+A")).Invoke(this);
            }

            /// <summary>
            /// Delegates to the comparer overload with the generic comparer.
            /// </summary>
            public int CompareTo(MessageHeaders obj)
            {
                return CompareTo(obj, LanguagePrimitives.GenericComparer);
            }

            public int CompareTo(object obj)
            {
                return CompareTo((MessageHeaders)obj);
            }

            /// <summary>
            /// Orders ordinally by correlationId, then clientId, then sessionId, and last by the
            /// response topic, where None sorts before Some. gen and genWithRespTopic draw a new
            /// GUID each time, so headers they build in practice differ at the first step.
            /// </summary>
            public int CompareTo(object obj, IComparer comp)
            {
                MessageHeaders other = (MessageHeaders)obj;
                if (other == null)
                {
                    return 1;
                }
                int result = string.CompareOrdinal(correlationId, other.correlationId);
                if (result != 0)
                {
                    return result;
                }
                result = string.CompareOrdinal(clientId, other.clientId);
                if (result != 0)
                {
                    return result;
                }
                result = string.CompareOrdinal(sessionId, other.sessionId);
                if (result != 0)
                {
                    return result;
                }
                return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, responseTopic, other.responseTopic);
            }

            /// <summary>
            /// Folds responseTopic, sessionId, clientId and correlationId in that order. A None
            /// topic contributes 0 through the generic hash.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                int hash = 0;
                hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, responseTopic) + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + ((sessionId == null ? 0 : sessionId.GetHashCode()) + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + ((clientId == null ? 0 : clientId.GetHashCode()) + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + ((correlationId == null ? 0 : correlationId.GetHashCode()) + ((hash << 6) + (hash >> 2)));
                return hash;
            }

            public override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// The three strings use ordinal equality; only the option goes through the comparer.
            /// </summary>
            internal bool Equals(MessageHeaders obj, IEqualityComparer comp)
            {
                if (obj == null)
                {
                    return false;
                }
                return string.Equals(correlationId, obj.correlationId)
                    && string.Equals(clientId, obj.clientId)
                    && string.Equals(sessionId, obj.sessionId)
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, responseTopic, obj.responseTopic);
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                MessageHeaders other = obj as MessageHeaders;
                if (other != null)
                {
                    return Equals(other, comp);
                }
                else
                {
                    return false;
                }
            }

            public bool Equals(MessageHeaders obj)
            {
                if (obj == null)
                {
                    return false;
                }
                // Default equality with the same field order, using F# generic equality for the
                // option.
                return string.Equals(correlationId, obj.correlationId)
                    && string.Equals(clientId, obj.clientId)
                    && string.Equals(sessionId, obj.sessionId)
                    && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(responseTopic, obj.responseTopic);
            }

            public override bool Equals(object obj)
            {
                MessageHeaders other = obj as MessageHeaders;
                if (other != null)
                {
                    return Equals(other);
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Envelope pairing MessageHeaders with a payload of any type. MessagePack stores the
        /// headers at key 0 and the payload at key 1, so T must itself be serializable by
        /// MessagePack for a round trip.
        /// </summary>
        [Serializable]
        [CLIMutable]
        [MessagePackObject(false)]
        [CompilationMapping(SourceConstructFlags.RecordType | SourceConstructFlags.NonPublicRepresentation)]
        internal sealed class Message<T> : IEquatable<Message<T>>, IStructuralEquatable, IComparable, IComparable<Message<T>>, IStructuralComparable
        {
            /// <summary>
            /// CompareTo, GetHashCode and Equals dereference this without a null check. A message
            /// built with the parameterless constructor needs Headers set before it is compared or
            /// hashed.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal MessageHeaders headers;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal T payload;

            [Key(0)]
            [CompilationMapping(SourceConstructFlags.Field, 0)]
            internal MessageHeaders Headers
            {
                [DebuggerNonUserCode]
                get { return headers; }
                [DebuggerNonUserCode]
                set { headers = value; }
            }

            [Key(1)]
            [CompilationMapping(SourceConstructFlags.Field, 1)]
            internal T Payload
            {
                [DebuggerNonUserCode]
                get { return payload; }
                [DebuggerNonUserCode]
                set { payload = value; }
            }

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Cluster.Message<>))]
            internal Message(MessageHeaders headers, T payload)
            {
                this.headers = headers;
                this.payload = payload;
            }

            /// <summary>
            /// Parameterless constructor for MessagePack, leaving headers null and the payload at
            /// its default value.
            /// </summary>
            internal Message() { }

            public override string ToString()
            {
                return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<Message<T>, string>, Unit, string, string, Message<T>>("%+A")).Invoke(this);
            }

            public int CompareTo(Message<T> obj)
            {
                return CompareTo(obj, LanguagePrimitives.GenericComparer);
            }

            public int CompareTo(object obj)
            {
                return CompareTo((Message<T>)obj);
            }

            /// <summary>
            /// Headers decide the order first. The payload is compared only when the headers are
            /// equal, through F# generic comparison, which throws if the payload values cannot be
            /// compared.
            /// </summary>
            public int CompareTo(object obj, IComparer comp)
            {
                Message<T> other = (Message<T>)obj;
                if (other == null)
                {
                    return 1;
                }
                int result = headers.CompareTo(other.headers, comp);
                if (result != 0)
                {
                    return result;
                }
                return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, payload, other.payload);
            }

            /// <summary>
            /// Payload is hashed first and headers last, using the same shift-and-add fold as the
            /// other records.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                int hash = 0;
                hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, payload) + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + (headers.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
                return hash;
            }

            public override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// Headers first, then the payload by F# generic equality, which compares arrays and
            /// lists by content.
            /// </summary>
            internal bool Equals(Message<T> obj, IEqualityComparer comp)
            {
                if (obj == null)
                {
                    return false;
                }
                return headers.Equals(obj.headers, comp)
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, payload, obj.payload);
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                Message<T> other = obj as Message<T>;
                if (other != null)
                {
                    return Equals(other, comp);
                }
                else
                {
                    return false;
                }
            }

            public bool Equals(Message<T> obj)
            {
                if (obj == null)
                {
                    return false;
                }
                return headers.Equals(obj.headers)
                    && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(payload, obj.payload);
            }

            public override bool Equals(object obj)
            {
                Message<T> other = obj as Message<T>;
                if (other != null)
                {
                    return Equals(other);
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Builders for MessageHeaders. They take the session id first and the client id second,
        /// unlike the constructor, which puts clientId before sessionId after the correlation id.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Module)]
        internal static class MessageHeadersModule
        {
            [CompilationArgumentCounts(new int[] { 1, 1 })]
            internal static MessageHeaders gen(string sessionId, string clientId)
            {
                // Guid format "N" gives 32 hex digits with no hyphens. A new one is drawn per
                // call, so two headers do not share a correlation id in practice.
                string correlationId = Guid.NewGuid().ToString("N");
                // Positional arguments are correlation id, clientId, then sessionId. The null last
                // argument is None, meaning no response topic.
                return new MessageHeaders(correlationId, clientId, sessionId, null);
            }
            [CompilationArgumentCounts(new int[] { 1, 1 })]
            internal static MessageHeaders genWithRespTopic(string sessionId, string clientId)
            {
                string correlationId = Guid.NewGuid().ToString("N");
                // Reuses the correlation id as the response topic, so the topic is unique to this
                // header. The same 32-character string becomes both CorrelationId and the value
                // inside Some.
                return new MessageHeaders(correlationId, clientId, sessionId, FSharpOption<string>.Some(correlationId));
            }
        }

        /// <summary>
        /// Helpers over batches of messages.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Module)]
        internal static class Message
        {
            /// <summary>
            /// Projects each message to its AgentNodeInfo payload, keeps only the first entry for
            /// each agent id in input order, and materializes the result as an F# list. Example:
            /// messages from agents A, B and A again give the first A entry followed by B. An empty
            /// input gives an empty list. The sequence is walked once, when ToList runs.
            /// </summary>
            internal static FSharpList<AgentNodeInfo> filterAllAgentsInfo(IEnumerable<Message<AgentNodeInfo>> messages)
            {
                return SeqModule.ToList(SeqModule.DistinctBy(AgentIdSelector.Instance, SeqModule.Map(PayloadSelector.Instance, messages)));
            }
            /// <summary>
            /// Key selector for DistinctBy; it reads the agent id field directly. It has no state,
            /// so one shared instance serves every call.
            /// </summary>
            [Serializable]
            internal sealed class AgentIdSelector : FSharpFunc<AgentNodeInfo, string>
            {
                [DebuggerNonUserCode]
                internal AgentIdSelector() { }

                public override string Invoke(AgentNodeInfo agentInfo)
                {
                    return agentInfo.agentId;
                }
                /// <summary>
                /// Shared instance used by filterAllAgentsInfo, so no function object is allocated
                /// per call.
                /// </summary>
                internal static readonly AgentIdSelector Instance = new AgentIdSelector();
            }
            /// <summary>
            /// Mapping function from a message to its payload, also shared through a static
            /// Instance.
            /// </summary>
            [Serializable]
            internal sealed class PayloadSelector : FSharpFunc<Message<AgentNodeInfo>, AgentNodeInfo>
            {
                [DebuggerNonUserCode]
                internal PayloadSelector() { }

                /// <summary>
                /// Returns the payload field as stored. A message whose payload is null yields null
                /// here, and the key selector then dereferences it.
                /// </summary>
                public override AgentNodeInfo Invoke(Message<AgentNodeInfo> message)
                {
                    return message.payload;
                }
                internal static readonly PayloadSelector Instance = new PayloadSelector();
            }
        }
    }
}
