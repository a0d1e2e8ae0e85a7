/*
 * Holds the F# lists, options, maps and records the cluster tests need. Each one is built from
 * fixed values, so a test states only what it varies: groups, coordinator targets, scenario names
 * or node type.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NBomber.Configuration;
using NBomber.Contracts;
using NBomber.Contracts.Stats;
using NBomber.Domain;
using static NBomber.Contracts.Cluster;

namespace LoadCluster.Tests
{
    /// <summary>Cluster values built for the tests.</summary>
    internal static class Cluster
    {
        internal static FSharpList<T> list<T>(params T[] items) => ListModule.OfArray(items);

        /// <summary>
        /// The machine values are fixed, so nodes differ only in type and current operation.
        /// </summary>
        internal static NodeInfo nodeInfo(NodeType type, OperationType operation = OperationType.None) =>
            new("host", type, operation, "linux", "10.0", "cpu", 2, "1.0");

        internal static AgentNodeInfo agent(string id, string group) => new(id, group, nodeInfo(NodeType.Agent));

        /// <summary>
        /// Each name gets a scenario whose run returns an empty ok response, loaded by one
        /// KeepConstant copy for 1 s.
        /// </summary>
        internal static FSharpList<DomainTypes.Scenario> scenarios(params string[] names) =>
            ScenarioModule.createScenarios(list(names.Select(name => new ScenarioProps(name,
                _ => Task.FromResult<IResponse>(NBomber.Contracts.Internal.ResponseInternal.okEmpty), null, null,
                list(LoadSimulation.NewKeepConstant(1, TimeSpan.FromSeconds(1))), null)).ToArray())).ResultValue;

        /// <summary>
        /// The settings are those of a coordinator of cluster c1, with the given agent groups and
        /// coordinator target scenarios wrapped as options, and defaults holding an empty list.
        /// </summary>
        internal static ClusterSettings clusterSettings(FSharpList<AgentGroupSettings> groups, FSharpList<string> cordTargets) =>
            new(NodeType.Coordinator, "c1", "nats://127.0.0.1:4222", null, FSharpOption<int>.Some(2), FSharpOption<FSharpList<AgentGroupSettings>>.Some(groups),
                FSharpOption<FSharpList<string>>.Some(cordTargets), FSharpOption<DefaultSettings>.Some(new DefaultSettings(FSharpOption<FSharpList<string>>.Some(FSharpList<string>.Empty))));

        /// <summary>
        /// The values are placeholders: session s1, scenarios a and b, no partitions, a 5 s
        /// interval, a reports folder, the txt format and no thresholds. Callers that need other
        /// values, such as AgentTests, rebuild the record.
        /// </summary>
        internal static SessionArgs sessionArgs(ClusterSettings settings) =>
            new(new TestInfo("s1", "suite", "test", "c1", DateTime.UtcNow), settings,
                new RunSettings(FSharpOption<LoadTimeLoggerOptions>.Some(new LoadTimeLoggerOptions(FSharpOption<string>.Some("log.txt")))),
                list("a", "b"), MapModule.Empty<string, ScenarioPartition>(), TimeSpan.FromSeconds(5), "reports", list(ReportFormat.Txt),
                MapModule.Empty<string, FSharpList<ThresholdSetting>>());
    }
}
