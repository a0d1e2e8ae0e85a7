/*
 * Runs one node's session through the test host as a single node would, and provides the shared
 * context and dependency that agents and coordinators in other tests use. run registers the
 * scenarios, inits the host, warms up only the scenarios that have a warm-up, bombs with new
 * schedulers under a reporting manager, and returns the built stats. It also records every cluster
 * command the host emits during that time.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using NBomber.Configuration;
using NBomber.Contracts;
using NBomber.Contracts.Stats;
using NBomber.Domain;
using NBomber.DomainServices.TestHost;
using NBomber.Infra;
using static LoadCluster.Tests.Cluster;

namespace LoadCluster.Tests
{
    /// <summary>A single node's session through the test host, as a node runs it.</summary>
    internal static class Engine
    {
        /// <summary>
        /// The context has no scenarios of its own, suite and test names, cluster id c1, the
        /// default report formats and no sinks.
        /// </summary>
        internal static readonly NBomberContext context = new(FSharpList<ScenarioProps>.Empty, "suite", "test", "c1", null,
            NBomber.Constants.DefaultReportFormats, FSharpList<IReportingSink>.Empty, null, null, null);

        /// <summary>
        /// Dependencies are created as a test application with a logger that discards everything.
        /// </summary>
        internal static IGlobalDependency dep() => Dependency.create(ApplicationType.Test, Serilog.Core.Logger.None, context);

        /// <summary>
        /// The args use session id "session", cluster settings with no groups or coordinator
        /// targets, and partition 1 of 1 for every scenario, so the node runs their whole load.
        /// </summary>
        internal static SessionArgs args(FSharpList<DomainTypes.Scenario> scenarios, string reportFolder) =>
            new(new TestInfo("session", "suite", "test", "c1", DateTime.UtcNow), clusterSettings(FSharpList<AgentGroupSettings>.Empty, FSharpList<string>.Empty),
                new RunSettings(null), ScenarioModule.getScnNames(scenarios),
                MapModule.OfSeq(scenarios.Select(x => Tuple.Create(x.scenarioName, new ScenarioPartition(1, 1)))),
                TimeSpan.FromSeconds(1), reportFolder, NBomber.Constants.DefaultReportFormats, MapModule.Empty<string, FSharpList<ThresholdSetting>>());

        internal sealed class Run(TestHost host, NodeStatsData data, SessionArgs args, System.Collections.Generic.List<NBomber.Contracts.Cluster.ClusterCommand> clusterCommands)
        {
            internal TestHost Host { get; } = host;
            internal NodeStatsData Data { get; } = data;
            internal SessionArgs Args { get; } = args;
            internal System.Collections.Generic.List<NBomber.Contracts.Cluster.ClusterCommand> ClusterCommands { get; } = clusterCommands;
            /// <summary>
            /// Single throws if the stats hold no scenario of that name, or more than one.
            /// </summary>
            internal ScenarioStats Scenario(string name) => Data.aga.ScenarioStats.Single(x => x.ScenarioName == name);
        }

        /// <summary>Init, warm-up (for the scenarios that have one), bombing and the final stats.</summary>
        internal static async Task<Run> run(FSharpMap<string, DomainTypes.Threshold[]> thresholds, params ScenarioProps[] scenarios)
        {
            var d = dep();
            var registered = ScenarioModule.createScenarios(ListModule.OfArray(scenarios)).ResultValue;
            var host = new TestHost(d, registered, NodeInfoModule.init(NodeType.SingleNode, null));
            var commands = new System.Collections.Generic.List<NBomber.Contracts.Cluster.ClusterCommand>();
            // The subscription is made before init so no command is missed. The list is locked
            // because the stream may push from other threads, and readers of ClusterCommands
            // should take the same lock.
            host.ClusterCommandStream.Subscribe(x => { lock (commands) commands.Add(x); });
            // Each run gets its own temp report folder, so parallel runs do not share files.
            var sessionArgs = args(registered, Path.Combine(Path.GetTempPath(), "loadcluster-tests", Guid.NewGuid().ToString("N")));

            var init = await host.StartInit(sessionArgs);
            if (init.IsError) throw new Exception(init.ErrorValue.Message);
            var warmUp = ScenarioModule.getScenariosForWarmUp(host.TargetScenarios);
            if (!warmUp.IsEmpty)
                await host.StartWarmUp(warmUp, host.CreateScenarioSchedulers(warmUp, ScenarioOperation.WarmUpScenario, null, null));
            // The bombing schedulers are shared by the reporting manager and StartBombing, so the
            // reports describe the same run.
            var schedulers = host.CreateScenarioSchedulers(host.TargetScenarios, ScenarioOperation.NormalScenario, null, null);
            using var reporting = ReportingManager.create(d, schedulers, sessionArgs, NodeType.SingleNode, host.MetricsActor);
            // Null thresholds become an empty map.
            await host.StartBombing(schedulers, reporting, thresholds ?? MapModule.Empty<string, DomainTypes.Threshold[]>());
            // The stats are built before the reporting manager is disposed at the end of the
            // method, and no threshold results are passed in.
            var data = await reporting.BuildStatsData(host.CurrentNodeInfo, Array.Empty<ThresholdResult>());
            return new Run(host, data, sessionArgs, commands);
        }
    }
}
