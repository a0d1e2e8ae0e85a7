/*
 * Drives the coordinator side of a cluster load test. It waits for an exact number of agents,
 * opens a session on them, and splits the scenarios between the agents and the coordinator for
 * initialization. It then runs warm-up locally while the agents run theirs. Each step returns an
 * F# Result, and each checked call returns its Error at once, so later steps in that method are
 * skipped. The cord client, the agent list and the session arguments are passed into every step
 * rather than held as shared state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Serilog;
using NBomber.Contracts;
using NBomber.Contracts.Stats;
using static NBomber.Contracts.Cluster;
using NBomber.Contracts.Internal;
using NBomber.Infra;

namespace NBomber.DomainServices.Cluster.Coordinator
{
    using TestHost = NBomber.DomainServices.TestHost.TestHost;
    using Scenario = NBomber.Domain.DomainTypes.Scenario;
    using ScenarioModule = NBomber.Domain.ScenarioModule;
    using ScenarioCoordinator = NBomber.Domain.Cluster.Scenario.Coordinator;
    using ClusterStatistics = NBomber.Domain.Cluster.Stats.Statistics;
    using StatsActor = NBomber.Domain.Stats.ScenarioStatsActor;
    using IFault = Errors.IFault;
    using ClusterError = Errors.ClusterError;
    using ICordClient = CordClient.ICordClient;

    // CordHost coordinates the distributed load test session:
    //
    // - getAvailableAgents: Waits until the requested number of registered Agents is available
    //
    // - startNewSession: Instructs all Agents to start a new load test session instance
    //
    // - startInit: Splits the target scenarios between the nodes, instructs all Agents
    //              to initialize their part and initializes the Cord part,
    //              after which all scenarios are ready for the WarmUp phase
    //
    // - startWarmUp: Instructs all Agents to start a WarmUp phase for each scenario that requires it
    internal static partial class CordHost
    {
        /// <summary>
        /// The lambda is handed to a retry helper with a one-second interval. Each attempt asks the
        /// cord client for agents and turns any count mismatch into a MinAvailableAgents error, so
        /// how long this waits depends on how that helper treats Error results.
        /// </summary>
        internal static Task<FSharpResult<FSharpList<AgentNodeInfo>, IFault>> getAvailableAgents(IGlobalDependency dep, ICordClient cordClient, int agentsCount)
        {
            LogExt.LogInfo(dep, "Getting available agents...");
            return Operation.Retry.retryForever<FSharpList<AgentNodeInfo>, IFault>(Constants.ONE_SEC, FuncConvert.FromFunc<Unit, Task<FSharpResult<FSharpList<AgentNodeInfo>, IFault>>>(async _ =>
            {
                LogExt.LogInfo(dep, "Waiting for available agents, requested AgentsCount: {AgentsCount}", new object[] { agentsCount });

                // Zero requested agents means the coordinator runs alone: it succeeds with an
                // empty list and never calls the cord client.
                if (agentsCount == 0)
                    return FSharpResult<FSharpList<AgentNodeInfo>, IFault>.NewOk(FSharpList<AgentNodeInfo>.Empty);

                var availableAgentsResult = await cordClient.GetAvailableAgents(Constants.Cluster.RESPONSE_TIMEOUT);
                if (availableAgentsResult.IsError)
                    return FSharpResult<FSharpList<AgentNodeInfo>, IFault>.NewError(availableAgentsResult.ErrorValue);

                var availableAgents = availableAgentsResult.ResultValue;
                LogExt.LogInfo(dep, "Available agents: {AvailableAgentsCount}", new object[] { availableAgents.Length });

                // The count must match exactly, not merely reach the target. With agentsCount 3,
                // two available agents give MinAvailableAgents(3, 2), and four give
                // MinAvailableAgents(3, 4).
                return availableAgents.Length == agentsCount
                    ? FSharpResult<FSharpList<AgentNodeInfo>, IFault>.NewOk(availableAgents)
                    : FSharpResult<FSharpList<AgentNodeInfo>, IFault>.NewError(ClusterError.NewMinAvailableAgents(agentsCount, availableAgents.Length));
            }));
        }

        /// <summary>
        /// Holds the inputs for one coordinator session; every value is set once in the constructor
        /// and exposed read-only.
        /// </summary>
        [Serializable]
        internal sealed class CordHostSettings
        {
            internal CordHostSettings(SessionArgs cordSessionArgs, ICordClient cordClient, FSharpList<Scenario> regScenarios, bool enableLocalDevCluster, int agentsCount)
            {
                CordSessionArgs = cordSessionArgs;
                CordClient = cordClient;
                RegScenarios = regScenarios;
                EnableLocalDevCluster = enableLocalDevCluster;
                AgentsCount = agentsCount;
            }

            internal SessionArgs CordSessionArgs { get; }
            internal ICordClient CordClient { get; }
            internal FSharpList<Scenario> RegScenarios { get; }
            internal bool EnableLocalDevCluster { get; }
            internal int AgentsCount { get; }

            /// <summary>
            /// The %+A format uses F# structural printing, which lists property names and values,
            /// non-public members included.
            /// </summary>
            public override string ToString()
            {
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<CordHostSettings, string>>(
                    new PrintfFormat<FSharpFunc<CordHostSettings, string>, Unit, string, string, CordHostSettings>("%+A")).Invoke(this);
            }
        }

        [Serializable]
        internal partial class CordHostData : IDisposable
        {
            /// <summary>
            /// Curried check that takes the local-dev-cluster flag and then the agent list, giving
            /// Ok or a fault.
            /// </summary>
            internal FSharpFunc<bool, FSharpFunc<FSharpList<AgentNodeInfo>, FSharpResult<Unit, IFault>>> validateLocalDevCluster;
            internal NodeInfo nodeInfo;
            internal IGlobalDependency dep;
            /// <summary>
            /// Held as F# options, so an absent host or reporting manager is an explicit None
            /// rather than null.
            /// </summary>
            internal FSharpOption<TestHost> _testHost;
            internal FSharpOption<CordReportingManager.CoordinatorReportingManager> _cordReportingManager;

            /// <summary>
            /// Forwards the settings and agent arguments unchanged to runSession and returns its
            /// task.
            /// </summary>
            internal Task<FSharpResult<CordSessionResult<FSharpList<Scenario>, NodeSessionResult>, IFault>> RunSession(CordHostSettings cordHostSettings, AgentsSessionArgs agentArgs)
            {
                return runSession(cordHostSettings, agentArgs);
            }

            /// <summary>
            /// With no agents this returns Ok immediately. Otherwise it broadcasts StartNewSession
            /// with the session id, then waits up to the cluster response timeout for every listed
            /// agent to report ready.
            /// </summary>
            internal async Task<FSharpResult<Unit, IFault>> startNewSession(FSharpList<AgentNodeInfo> agents, ICordClient cordClient, SessionArgs cordArgs)
            {
                if (agents.Length > 0)
                {
                    var published = await cordClient.PublishAgentCommand(AgentCommand.NewStartNewSession(cordArgs.TestInfo.SessionId));
                    if (published.IsError)
                        return FSharpResult<Unit, IFault>.NewError(published.ErrorValue);

                    var agentsReady = await cordClient.WaitOnAllAgentsReady(agents, Constants.Cluster.RESPONSE_TIMEOUT);
                    if (agentsReady.IsError)
                        return FSharpResult<Unit, IFault>.NewError(agentsReady.ErrorValue);
                }

                // F# Unit is represented as null in C#, so this is Ok of unit.
                return FSharpResult<Unit, IFault>.NewOk(null);
            }

            internal async Task<FSharpResult<FSharpList<Scenario>, IFault>> startInit(
                TestHost testHost,
                FSharpList<AgentNodeInfo> agents,
                ICordClient cordClient,
                SessionArgs cordArgs,
                AgentsSessionArgs agentArgs,
                FSharpList<Scenario> clusterTargetScenarios)
            {
                // Builds a partition keyed by client id, the coordinator's own id included, that
                // maps each node to the scenarios it must initialize. CoordinatorTargetScenarios
                // must be Some here, because .Value on None throws.
                var initTargetScenarios =
                    ScenarioCoordinator.createScenarioPartitions(
                        agents,
                        agentArgs.AgentsGroupSettings,
                        cordArgs.ClusterSettings.CoordinatorTargetScenarios.Value,
                        cordClient.ClientId,
                        clusterTargetScenarios);

                // The coordinator's own share is looked up by its client id, so the partition must
                // contain that key.
                var cordInitArgs = new SessionArgs(cordArgs, initTargetScenarios[cordClient.ClientId]);

                // Agents receive the whole partition together with the original session and group
                // settings.
                var agentInitArgs = new AgentsSessionArgs(agentArgs.SessionArgs, agentArgs.AgentsGroupSettings, initTargetScenarios);

                // Publishing before the local init lets agents initialize while the coordinator
                // initializes its own share; the agents are awaited only afterwards.
                var published = await cordClient.PublishAgentCommand(AgentCommand.NewStartInit(agentInitArgs));
                if (published.IsError)
                    return FSharpResult<FSharpList<Scenario>, IFault>.NewError(published.ErrorValue);

                var initializedCordScenarios = await testHost.StartInit(cordInitArgs);
                if (initializedCordScenarios.IsError)
                    return FSharpResult<FSharpList<Scenario>, IFault>.NewError(initializedCordScenarios.ErrorValue);

                // Unlike the other waits, this call passes no timeout argument.
                var agentsInit = await cordClient.WaitOnAgentsInit(agents);
                if (agentsInit.IsError)
                    return FSharpResult<FSharpList<Scenario>, IFault>.NewError(agentsInit.ErrorValue);

                // Only the coordinator's initialized scenarios are merged into the full cluster
                // list; agent init is awaited for success but its results are not collected.
                var allInitializedScenarios = ScenarioCoordinator.mergeScenarios(clusterTargetScenarios, initializedCordScenarios.ResultValue);
                return FSharpResult<FSharpList<Scenario>, IFault>.NewOk(allInitializedScenarios);
            }

            internal async Task<FSharpResult<Unit, IFault>> startWarmUp(
                TestHost testHost,
                ICordClient cordClient,
                FSharpList<AgentNodeInfo> allAgents,
                AgentsSessionArgs agentArgs,
                FSharpList<Scenario> clusterTargetScenarios,
                FSharpFunc<string, int> getScenarioClusterCount)
            {
                // Only scenarios that need warm-up are kept; if none remain, no command is
                // published and Ok is returned.
                var clusterWarmupScenarios = ScenarioModule.getScenariosForWarmUp(clusterTargetScenarios);

                if (clusterWarmupScenarios.Length > 0)
                {
                    // Combines the coordinator's load-simulation stats with the agents'
                    // ScenarioStats into a single cluster-wide ScenarioStats.
                    var mergeStats = FuncConvert.FromFunc<LoadSimulationStats, IEnumerable<ScenarioStats>, ScenarioStats>(
                        (cordSimulationStats, items) => ClusterStatistics.ScenarioStats.merge(cordSimulationStats, items));

                    // Factory handed to the schedulers, so every stats actor they create merges
                    // agent stats through mergeStats.
                    var createStatsActor = FuncConvert.FromFunc<ILogger, Scenario, TimeSpan, StatsActor>(
                        (logger, scenario, reportingInterval) => new StatsActor(logger, scenario, reportingInterval, FSharpOption<FSharpFunc<LoadSimulationStats, FSharpFunc<IEnumerable<ScenarioStats>, ScenarioStats>>>.Some(mergeStats)));

                    // Schedulers are built for the cluster's warm-up scenarios.
                    // getScenarioClusterCount lets each scheduler size its load against the
                    // cluster-wide count.
                    var warmupSchedulers =
                        testHost.CreateScenarioSchedulers(clusterWarmupScenarios,
                                                          ScenarioOperation.WarmUpScenario,
                                                          FSharpOption<FSharpFunc<string, int>>.Some(getScenarioClusterCount),
                                                          FSharpOption<FSharpFunc<ILogger, FSharpFunc<Scenario, FSharpFunc<TimeSpan, StatsActor>>>>.Some(createStatsActor));

                    // Only agents that take part in the warm-up scenarios are waited on later, so
                    // agents with nothing to warm up cannot block this step.
                    var agents = ScenarioCoordinator.filterTargetAgents(clusterWarmupScenarios, agentArgs, allAgents);

                    var published = await cordClient.PublishAgentCommand(AgentCommand.StartWarmUp);
                    if (published.IsError)
                        return FSharpResult<Unit, IFault>.NewError(published.ErrorValue);

                    // The coordinator waits one second after the broadcast before starting its own
                    // warm-up, which gives agents that second to pick up the command.
                    await Task.Delay(Constants.ONE_SEC);

                    // This runs to completion before the agents are checked, so the ten-second
                    // wait below starts only after the local warm-up ends.
                    await testHost.StartWarmUp(clusterWarmupScenarios, warmupSchedulers);

                    // Agents get ten seconds here instead of the cluster response timeout, since
                    // they have been warming up alongside the coordinator.
                    var agentsReady = await cordClient.WaitOnAllAgentsReady(agents, Constants.TEN_SEC);
                    if (agentsReady.IsError)
                        return FSharpResult<Unit, IFault>.NewError(agentsReady.ErrorValue);
                }

                return FSharpResult<Unit, IFault>.NewOk(null);
            }
        }
    }
}
