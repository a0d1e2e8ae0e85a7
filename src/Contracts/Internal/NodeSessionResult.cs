/*
 * Holds what one node reports at the end of a test session: its final stats, timeline history,
 * metric stats, hints, the configuration it ran with and the list of cluster nodes. Values come
 * from create, which takes the first four parts from a stats data value, or from empty, which
 * yields a placeholder carrying only test and node info plus the config. Equality and hashing are
 * structural over all six fields and visit the same fields, so equal values hash alike. The
 * comparer overloads serve F# structural comparison, and the parameterless ones serve .NET
 * collections.
 */
using System;
using System.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

using NBomber.Contracts.Stats;
using NBomber.Configuration;

namespace NBomber.Contracts.Internal
{
    /// <summary>
    /// The record mapping lets F# reflection and %A printing treat the six fields below as record
    /// fields.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class NodeSessionResult: IEquatable<NodeSessionResult>, IStructuralEquatable
    {
        /// <summary>
        /// Backing fields are hidden from the debugger; the matching read-only properties show the
        /// same values.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal NBomber.Contracts.Stats.NodeStats finalStats;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal TimeLineHistoryRecord[] timeLineHistory;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal NBomber.Contracts.Metrics.MetricStats[] metrics;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal HintResult[] hints;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal NBomber.Configuration.NBomberConfig nBomberConfig;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpList<ClusterNode> clusterNodes;

        /// <summary>
        /// Keeps every field and property of this type from being trimmed, so reflection-driven
        /// printing and serialization still find them.
        /// </summary>
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(NodeSessionResult))]
        public NodeSessionResult(NBomber.Contracts.Stats.NodeStats finalStats, TimeLineHistoryRecord[] timeLineHistory, NBomber.Contracts.Metrics.MetricStats[] metrics, HintResult[] hints, NBomber.Configuration.NBomberConfig nBomberConfig, FSharpList<ClusterNode> clusterNodes)
        {
            // Arguments are stored as given, with no null checks or copies, so the arrays and list
            // stay shared with whoever passed them in.
            this.finalStats = finalStats;
            this.timeLineHistory = timeLineHistory;
            this.metrics = metrics;
            this.hints = hints;
            this.nBomberConfig = nBomberConfig;
            this.clusterNodes = clusterNodes;
        }

        /// <summary>
        /// The index numbers 0 to 5 fix the record field order, matching the constructor parameter
        /// order.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 0)]
        public NBomber.Contracts.Stats.NodeStats FinalStats
        {
            [DebuggerNonUserCode]
            get => this.finalStats;
        }

        [CompilationMapping(SourceConstructFlags.Field, 1)]
        public TimeLineHistoryRecord[] TimeLineHistory
        {
            [DebuggerNonUserCode]
            get => this.timeLineHistory;
        }

        [CompilationMapping(SourceConstructFlags.Field, 2)]
        public NBomber.Contracts.Metrics.MetricStats[] Metrics
        {
            [DebuggerNonUserCode]
            get => this.metrics;
        }

        [CompilationMapping(SourceConstructFlags.Field, 3)]
        public HintResult[] Hints
        {
            [DebuggerNonUserCode]
            get => this.hints;
        }

        [CompilationMapping(SourceConstructFlags.Field, 4)]
        public NBomber.Configuration.NBomberConfig NBomberConfig
        {
            [DebuggerNonUserCode]
            get => this.nBomberConfig;
        }

        [CompilationMapping(SourceConstructFlags.Field, 5)]
        public FSharpList<ClusterNode> ClusterNodes
        {
            [DebuggerNonUserCode]
            get => this.clusterNodes;
        }

        /// <summary>
        /// Formats with F# "%+A", which lays out the record and its nested values structurally, so
        /// large timelines make long strings.
        /// </summary>
        public override string ToString() => ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<NodeSessionResult, string>>(new PrintfFormat<FSharpFunc<NodeSessionResult, string>, Unit, string, string, NodeSessionResult>("%+A")).Invoke(this);

        /// <summary>
        /// Folds the six field hashes into one value, passing comp down so nested arrays and
        /// records hash by content rather than by reference.
        /// </summary>
        public int GetHashCode(IEqualityComparer comp)
        {
            if (this == null)
            {
                return 0;
            }
            int tmpHash = 0;
            // Fields are folded in reverse declaration order, clusterNodes first and finalStats
            // last. On this first step tmpHash is 0, so both shifts add 0 and the result is just
            // the constant plus the list's hash.
            tmpHash = (-1640531527 + (this.clusterNodes.GetHashCode(comp) + ((tmpHash << 6) + (tmpHash >> 2))));
            tmpHash = (-1640531527 + (this.nBomberConfig.GetHashCode(comp) + ((tmpHash << 6) + (tmpHash >> 2))));
            // Array fields go through F# generic hashing, which hashes elements with comp instead
            // of using the array's reference hash.
            tmpHash = (-1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<HintResult[]>(comp, this.hints) + ((tmpHash << 6) + (tmpHash >> 2))));
            tmpHash = (-1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<NBomber.Contracts.Metrics.MetricStats[]>(comp, this.metrics) + ((tmpHash << 6) + (tmpHash >> 2))));
            tmpHash = (-1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<TimeLineHistoryRecord[]>(comp, this.timeLineHistory) + ((tmpHash << 6) + (tmpHash >> 2))));
            // The last step folds in finalStats and returns the result directly without storing
            // it.
            return (-1640531527 + (this.finalStats.GetHashCode(comp) + ((tmpHash << 6) + (tmpHash >> 2))));
        }

        /// <summary>
        /// Uses F#'s generic equality comparer so the hash agrees with the structural Equals
        /// overloads.
        /// </summary>
        public sealed override int GetHashCode()
        => this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);

        /// <summary>
        /// Any object that is not a NodeSessionResult, including null, compares unequal.
        /// </summary>
        public bool Equals(object obj, IEqualityComparer comp)
        => obj is NodeSessionResult other && this.Equals(other, comp);

        /// <summary>
        /// Compares field by field with comp, in declaration order, and stops at the first
        /// mismatch.
        /// </summary>
        public bool Equals(NodeSessionResult obj, IEqualityComparer comp)
        {
            if (this == null)
            {
                return obj == null;
            }
            // A null argument against a non-null instance falls through to false at the end.
            if (obj != null)
            {
                NodeSessionResult nodeSessionResult = this;
                NodeSessionResult nodeSessionResult2 = obj;
                NBomber.Contracts.Stats.NodeStats nodeStats = nodeSessionResult.finalStats;
                NBomber.Contracts.Stats.NodeStats nodeStats2 = nodeSessionResult2.finalStats;
                bool flag;
                if (nodeStats.Equals((object)nodeStats2, comp))
                {
                    bool flag2;
                    // Arrays are compared element by element through F# generic equality with
                    // comp, so two distinct arrays with equal contents match.
                    if (LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<TimeLineHistoryRecord[]>(comp, nodeSessionResult.timeLineHistory, nodeSessionResult2.timeLineHistory))
                    {
                        bool flag3;
                        if (LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<NBomber.Contracts.Metrics.MetricStats[]>(comp, nodeSessionResult.metrics, nodeSessionResult2.metrics))
                        {
                            bool flag4;
                            if (LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<HintResult[]>(comp, nodeSessionResult.hints, nodeSessionResult2.hints))
                            {
                                NBomber.Configuration.NBomberConfig nBomberConfig = nodeSessionResult.nBomberConfig;
                                NBomber.Configuration.NBomberConfig nBomberConfig2 = nodeSessionResult2.nBomberConfig;
                                bool flag5;
                                // The config is compared only after the four stats fields match,
                                // and the cluster list only after the config matches.
                                if (nBomberConfig.Equals(nBomberConfig2, comp))
                                {
                                    FSharpList<ClusterNode> fSharpList = nodeSessionResult.clusterNodes;
                                    FSharpList<ClusterNode> fSharpList2 = nodeSessionResult2.clusterNodes;
                                    flag5 = fSharpList.Equals((object)fSharpList2, comp);
                                }
                                else
                                {
                                    flag5 = false;
                                }
                                flag4 = flag5;
                            }
                            else
                            {
                                flag4 = false;
                            }
                            flag3 = flag4;
                        }
                        else
                        {
                            flag3 = false;
                        }
                        flag2 = flag3;
                    }
                    else
                    {
                        flag2 = false;
                    }
                    flag = flag2;
                }
                else
                {
                    flag = false;
                }
                return flag;
            }
            return false;
        }

        /// <summary>
        /// Builds a result from NodeStats.empty, replacing only its node info and test info with
        /// the arguments. Timeline, metrics and hints become empty arrays and the cluster list
        /// becomes empty, while nbConfig is kept.
        /// </summary>
        public static NodeSessionResult empty(NBomber.Contracts.Stats.TestInfo testInfo, NBomber.Contracts.Stats.NodeInfo nodeInfo, NBomber.Configuration.NBomberConfig nbConfig)
        => new NodeSessionResult(new NBomber.Contracts.Stats.NodeStats(NBomber.Contracts.Stats.NodeStats.empty.ScenarioStats, NBomber.Contracts.Stats.NodeStats.empty.Metrics, NBomber.Contracts.Stats.NodeStats.empty.Thresholds, nodeInfo, testInfo, NBomber.Contracts.Stats.NodeStats.empty.AllRequestCount, NBomber.Contracts.Stats.NodeStats.empty.AllOkCount, NBomber.Contracts.Stats.NodeStats.empty.AllFailCount, NBomber.Contracts.Stats.NodeStats.empty.AllBytes, NBomber.Contracts.Stats.NodeStats.empty.Duration, NBomber.Contracts.Stats.NodeStats.empty.PluginStats, NBomber.Contracts.Stats.NodeStats.empty.ReportFiles), Array.Empty<TimeLineHistoryRecord>(), Array.Empty<NBomber.Contracts.Metrics.MetricStats>(), Array.Empty<HintResult>(), nbConfig, FSharpList<ClusterNode>.Empty);

        /// <summary>
        /// The argument counts mark this as a curried F# function taking three separate arguments.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
        public static NodeSessionResult create(NodeStatsData statsResult, FSharpList<ClusterNode> nodes, NBomber.Configuration.NBomberConfig nbConfig)
        => new NodeSessionResult(statsResult.aga, statsResult.agb, statsResult.agc, statsResult.agd, nbConfig, nodes);

        /// <summary>
        /// The parameterless equality used by IEquatable and .NET collections follows the same
        /// field order and short-circuiting as the comparer version.
        /// </summary>
        public bool Equals(NodeSessionResult obj)
        {
            if (this == null)
            {
                return obj == null;
            }
            if (obj != null)
            {
                if (this.finalStats.Equals(obj.finalStats))
                {
                    // The ER variant of F# generic equality treats NaN as equal to itself, so this
                    // overload acts as a proper equivalence for dictionary and set keys.
                    if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<TimeLineHistoryRecord[]>(this.timeLineHistory, obj.timeLineHistory))
                    {
                        if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<NBomber.Contracts.Metrics.MetricStats[]>(this.metrics, obj.metrics))
                        {
                            if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<HintResult[]>(this.hints, obj.hints))
                            {
                                if (this.nBomberConfig.Equals(obj.nBomberConfig))
                                {
                                    return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<FSharpList<ClusterNode>>(this.clusterNodes, obj.clusterNodes);
                                }
                                return false;
                            }
                            return false;
                        }
                        return false;
                    }
                    return false;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// The as-cast turns any non-NodeSessionResult argument into null, which the typed overload
        /// then reports as unequal.
        /// </summary>
        public sealed override bool Equals(object obj)
        => Equals(obj as NodeSessionResult);
    }
}
