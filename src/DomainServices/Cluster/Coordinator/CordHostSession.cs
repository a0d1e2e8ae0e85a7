/*
 * Runs one coordinator session of a cluster load test. runSession goes through a fixed order of
 * steps: reset the client and parse the thresholds, find and validate the agents, then start the
 * session, init, warm-up, bombing, final stats, reports and session end. Each step that yields a
 * Result stops the session at its first error and returns that fault. The test host and reporting
 * manager are kept in fields as soon as they exist, so Dispose can release whatever the session
 * created even when it stopped early. validateLocalDevCluster is curried so that it can be passed
 * into CordHostData as an F# function.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NBomber.Contracts;
using NBomber.Contracts.Internal;
using NBomber.Contracts.Stats;
using NBomber.Domain;
using NBomber.Domain.Scheduler;
using NBomber.DomainServices.Reports;
using NBomber.Infra;
using Serilog;
using Spectre.Console;
using static NBomber.Contracts.Cluster;

namespace NBomber.DomainServices.Cluster.Coordinator
{
    using TestHost = NBomber.DomainServices.TestHost.TestHost;
    using Scenario = NBomber.Domain.DomainTypes.Scenario;
    using ScenarioCoordinator = NBomber.Domain.Cluster.Scenario.Coordinator;
    using ClusterStatistics = NBomber.Domain.Cluster.Stats.Statistics;
    using StatsActor = NBomber.Domain.Stats.ScenarioStatsActor;
    using IFault = Errors.IFault;
    using ICordClient = CordClient.ICordClient;

    /// <summary>A coordinator session's outcome: the cluster's target scenarios and the session
    /// result with the merged stats.</summary>
    internal sealed class CordSessionResult<TScenarios, TSessionResult>(TScenarios targetScenarios, TSessionResult sessionResult)
    {
        /// <summary>
        /// The cluster's target scenarios as returned by the init step, used later to pick which
        /// scenarios the reports show.
        /// </summary>
        internal TScenarios TargetScenarios { get; } = targetScenarios;
        internal TSessionResult SessionResult { get; } = sessionResult;
    }

    internal static partial class CordHost
    {
        /// <summary>With a local dev cluster every agent must run on this machine.</summary>
        internal static FSharpFunc<bool, FSharpFunc<FSharpList<AgentNodeInfo>, FSharpResult<Unit, IFault>>> validateLocalDevCluster(string machineName) =>
            FuncConvert.FromFunc((bool enabled, FSharpList<AgentNodeInfo> agents) =>
            {
                // Ids of agents whose machine name differs from the given one; e.g. agents on
                // hosts A and B, checked against A, give the id of the B agent.
                var remote = agents.Where(x => x.NodeInfo.MachineName != machineName).Select(x => x.AgentId).ToArray();
                // With the check disabled, or with no remote agents, the result is Ok whatever the
                // list holds.
                return enabled && remote.Length > 0
                    ? FSharpResult<Unit, IFault>.NewError(Errors.ClusterError.NewNotLocalAgents(remote))
                    : FSharpResult<Unit, IFault>.NewOk(null);
            });

        internal partial class CordHostData
        {
            internal CordHostData(FSharpFunc<bool, FSharpFunc<FSharpList<AgentNodeInfo>, FSharpResult<Unit, IFault>>> validateLocalDevCluster,
                NodeInfo nodeInfo, IGlobalDependency dep)
            {
                this.validateLocalDevCluster = validateLocalDevCluster;
                this.nodeInfo = nodeInfo;
                this.dep = dep;
            }

            /// <summary>
            /// Wraps a fault in the session's result type so each failing step can return in one
            /// line.
            /// </summary>
            private static FSharpResult<CordSessionResult<FSharpList<Scenario>, NodeSessionResult>, IFault> error(IFault fault) =>
                FSharpResult<CordSessionResult<FSharpList<Scenario>, NodeSessionResult>, IFault>.NewError(fault);

            /// <summary>The config's thresholds of each scenario, parsed; the first bad one is the error.</summary>
            private static FSharpResult<FSharpMap<string, DomainTypes.Threshold[]>, IFault> parseThresholds(SessionArgs args)
            {
                var parsed = new List<Tuple<string, DomainTypes.Threshold[]>>();
                foreach (var pair in args.Thresholds)
                {
                    var results = pair.Value.Select(x => ThresholdParser.parseSetting(pair.Key, x)).ToArray();
                    // Parsing stops at the first scenario with any bad setting, and the error is
                    // that scenario's first failing setting; scenarios after it are not parsed.
                    if (results.Any(x => x.IsError))
                        return FSharpResult<FSharpMap<string, DomainTypes.Threshold[]>, IFault>.NewError(results.First(x => x.IsError).ErrorValue);
                    parsed.Add(Tuple.Create(pair.Key, results.Select(x => x.ResultValue).ToArray()));
                }
                // Only reached when every setting of every scenario parsed.
                return FSharpResult<FSharpMap<string, DomainTypes.Threshold[]>, IFault>.NewOk(MapModule.OfSeq(parsed));
            }

            /// <summary>
            /// The session, after the steps CordHost.cs's header names: warm-up, then bombing on every
            /// node for the planned duration with realtime stats merged from all nodes, then the
            /// agents' final stats merged with the coordinator's own, thresholds, the console report
            /// and report files, and the end of the session on the agents.
            /// </summary>
            private async Task<FSharpResult<CordSessionResult<FSharpList<Scenario>, NodeSessionResult>, IFault>> runSession(
                CordHostSettings cordHostSettings, AgentsSessionArgs agentArgs)
            {
                var cordClient = cordHostSettings.CordClient;
                var cordArgs = cordHostSettings.CordSessionArgs;
                // Reset comes first so the client's state belongs to this session id before any
                // agent is contacted.
                cordClient.ResetSession(dep, cordArgs.TestInfo.SessionId);

                // Thresholds are parsed before any agent is contacted, so a bad threshold setting
                // ends the session before anything starts.
                var thresholds = parseThresholds(cordArgs);
                if (thresholds.IsError) return error(thresholds.ErrorValue);

                var agentsResult = await getAvailableAgents(dep, cordClient, cordHostSettings.AgentsCount);
                if (agentsResult.IsError) return error(agentsResult.ErrorValue);
                var agents = agentsResult.ResultValue;

                // The curried check is applied to the local dev cluster flag first, then to the
                // agent list.
                var localDev = validateLocalDevCluster.Invoke(cordHostSettings.EnableLocalDevCluster).Invoke(agents);
                if (localDev.IsError) return error(localDev.ErrorValue);

                var targets = ScenarioCoordinator.getClusterTargetScenarios(cordArgs, agentArgs, agents, cordHostSettings.RegScenarios);
                if (targets.IsError) return error(targets.ErrorValue);

                var newSession = await startNewSession(agents, cordClient, cordArgs);
                if (newSession.IsError) return error(newSession.ErrorValue);

                var testHost = new TestHost(dep, cordHostSettings.RegScenarios, nodeInfo);
                // Kept in the field at once so Dispose can release it if a later step returns an
                // error.
                _testHost = FSharpOption<TestHost>.Some(testHost);

                var init = await startInit(testHost, agents, cordClient, cordArgs, agentArgs, targets.ResultValue);
                if (init.IsError) return error(init.ErrorValue);
                var clusterTargets = init.ResultValue;

                // Every agent of a group that runs the scenario, and the coordinator when it is one
                // of its own targets.
                var cordTargets = cordArgs.ClusterSettings.CoordinatorTargetScenarios.Value;
                // E.g. with two of three agents in the scenario's groups, and the coordinator
                // listing the scenario among its own targets, the count is 3.
                var getScenarioClusterCount = FuncConvert.FromFunc((string scnName) =>
                {
                    var groups = ScenarioCoordinator.getScenarioAgentGroups(agentArgs, scnName);
                    return agents.Count(x => groups.Contains(x.AgentGroup)) + (cordTargets.Contains(scnName) ? 1 : 0);
                });

                var warmUp = await startWarmUp(testHost, cordClient, agents, agentArgs, clusterTargets, getScenarioClusterCount);
                if (warmUp.IsError) return error(warmUp.ErrorValue);

                // Wrapped as an F# function so each StatsActor gets it as its optional merge step;
                // it merges the coordinator's simulation stats with the given stats items.
                var mergeStats = FuncConvert.FromFunc<LoadSimulationStats, IEnumerable<ScenarioStats>, ScenarioStats>(
                    (cordSimulationStats, items) => ClusterStatistics.ScenarioStats.merge(cordSimulationStats, items));
                var createStatsActor = FuncConvert.FromFunc<ILogger, Scenario, TimeSpan, StatsActor>(
                    (logger, scenario, reportingInterval) => new StatsActor(logger, scenario, reportingInterval,
                        FSharpOption<FSharpFunc<LoadSimulationStats, FSharpFunc<IEnumerable<ScenarioStats>, ScenarioStats>>>.Some(mergeStats)));
                // The schedulers get the cluster count and the actor factory above, so each
                // scenario's stats actor merges stats instead of using the default.
                var schedulers = testHost.CreateScenarioSchedulers(clusterTargets, ScenarioOperation.NormalScenario,
                    FSharpOption<FSharpFunc<string, int>>.Some(getScenarioClusterCount),
                    FSharpOption<FSharpFunc<ILogger, FSharpFunc<Scenario, FSharpFunc<TimeSpan, StatsActor>>>>.Some(createStatsActor));
                var reportingManager = new CordReportingManager.CoordinatorReportingManager(dep, testHost.SessionArgs, schedulers, testHost.MetricsActor, cordClient, agents);
                // Kept in the field for Dispose, like the test host.
                _cordReportingManager = FSharpOption<CordReportingManager.CoordinatorReportingManager>.Some(reportingManager);

                // Agents are told to start before the coordinator's own bombing is awaited; if
                // publishing fails, the coordinator does not bomb at all.
                var started = await cordClient.PublishAgentCommand(AgentCommand.StartBombing);
                if (started.IsError) return error(started.ErrorValue);
                await testHost.StartBombing(schedulers, reportingManager, thresholds.ResultValue);

                // The agents end their own bombing at the same planned time; their final stats are
                // asked for once they are idle again.
                var agentsDone = await cordClient.WaitOnAllAgentsReady(agents, Constants.TEN_SEC);
                if (agentsDone.IsError) return error(agentsDone.ErrorValue);
                var stopped = await cordClient.PublishAgentCommand(AgentCommand.StopBombing);
                if (stopped.IsError) return error(stopped.ErrorValue);

                LogExt.LogInfo(dep, "Calculating final statistics...");
                // The cast is needed because BuildStatsData is reached through the interface; the
                // empty array adds no extra threshold results, so the results come only from the
                // manager's own check.
                var statsData = await ((NBomber.DomainServices.TestHost.ReportingManager.IReportingManager)reportingManager).BuildStatsData(testHost.CurrentNodeInfo, Array.Empty<ThresholdResult>());
                var sessionResult = testHost.BuildSessionResult(statsData, "", agents);

                // The reports and the result carry the scenario stats as user code's report
                // finalizer leaves them, and the report files.
                var s = sessionResult.FinalStats;
                // A null option means no finalizer is set; only the scenario stats are replaced,
                // and every other field of the final stats is kept.
                var reportStats = dep.ReportFinalizer == null ? s.ScenarioStats : dep.ReportFinalizer.Value.Invoke(new ReportData(s.ScenarioStats)).ScenarioStats;
                // Rebuilds the final stats with the finalized scenario stats and the given report
                // files, and copies the rest of the session result unchanged.
                NodeSessionResult withReport(ReportFile[] files) => new(
                    new NodeStats(reportStats, s.Metrics, s.Thresholds, s.NodeInfo, s.TestInfo, s.AllRequestCount, s.AllOkCount,
                        s.AllFailCount, s.AllBytes, s.Duration, s.PluginStats, files),
                    sessionResult.TimeLineHistory, sessionResult.Metrics, sessionResult.Hints, sessionResult.NBomberConfig, sessionResult.ClusterNodes);

                // The reports are built from a result that still carries the report files it had
                // before saving; the console report is written right away.
                var reports = Report.build(dep.Logger, withReport(s.ReportFiles), clusterTargets);
                foreach (var renderable in reports.ConsoleReport.Value) AnsiConsole.Write(renderable);
                // The file name joins test suite and test name with an underscore, e.g. suite
                // "api" and test "login" give api_login.html; the returned result carries the
                // files just written.
                var result = withReport(Report.save(cordArgs.ReportFolder, $"{cordArgs.TestInfo.TestSuite}_{cordArgs.TestInfo.TestName}", cordArgs.ReportFormats, reports));

                // StopSession is sent only after the reports are saved, so a failure here returns
                // an error although the report files already exist.
                var ended = await cordClient.PublishAgentCommand(AgentCommand.StopSession);
                if (ended.IsError) return error(ended.ErrorValue);

                return FSharpResult<CordSessionResult<FSharpList<Scenario>, NodeSessionResult>, IFault>.NewOk(
                    new CordSessionResult<FSharpList<Scenario>, NodeSessionResult>(clusterTargets, result));
            }

            public void Dispose()
            {
                // A null option field means runSession never got that far; each object is disposed
                // only if it was created.
                if (_cordReportingManager != null) ((IDisposable)_cordReportingManager.Value).Dispose();
                if (_testHost != null) _testHost.Value.Dispose();
            }
        }
    }
}
