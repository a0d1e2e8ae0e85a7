using System;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NBomber.Contracts;
using NBomber.Contracts.Internal;
using NBomber.Contracts.Metrics;
using NBomber.Contracts.Stats;
using NBomber.Domain;
using NBomber.Domain.Metrics;
using NBomber.Domain.Scheduler;
using NBomber.Domain.Stats;
using NBomber.Infra;
using Serilog;
using static NBomber.Contracts.Cluster;
using Scenario = NBomber.Domain.DomainTypes.Scenario;

namespace NBomber.DomainServices.TestHost
{
    /// <summary>
    /// Runs one node's part of a session: init of its target scenarios, warm-up, bombing under the
    /// reporting manager, realtime stats on request, stop, and the session result. CurrentNodeInfo
    /// moves through Init, WarmUp and Bombing and back to None (idle) after each.
    /// </summary>
    internal sealed class TestHost(IGlobalDependency dep, FSharpList<Scenario> regScenarios, NodeInfo nodeInfo) : IDisposable
    {
        private readonly Subject<ClusterCommand> _clusterCommands = new();
        private FSharpList<ScenarioScheduler.Scheduler> _schedulers = FSharpList<ScenarioScheduler.Scheduler>.Empty;
        private NodeInfo _nodeInfo = nodeInfo;

        internal SessionArgs SessionArgs { get; private set; }
        internal FSharpList<Scenario> TargetScenarios { get; private set; } = FSharpList<Scenario>.Empty;
        internal MetricsActor.Actor MetricsActor { get; } = new();
        /// <summary>The StopTest a scenario's StopCurrentTest causes, for the other nodes.</summary>
        internal IObservable<ClusterCommand> ClusterCommandStream => _clusterCommands;
        internal NodeInfo CurrentNodeInfo => _nodeInfo;

        private void setOperation(OperationType operation) =>
            _nodeInfo = new NodeInfo(_nodeInfo.MachineName, _nodeInfo.NodeType, operation, _nodeInfo.OS, _nodeInfo.DotNetVersion,
                _nodeInfo.Processor, _nodeInfo.CoresCount, _nodeInfo.NBomberVersion);

        private sealed class InitContext(ILogger logger, ScenarioInfo scenarioInfo) : IScenarioInitContext
        {
            public ILogger Logger => logger;
            public ScenarioInfo ScenarioInfo => scenarioInfo;
        }

        private ScenarioInfo scenarioInfo(Scenario scn) =>
            new(scn.scenarioName, MapModule.TryFind(scn.scenarioName, SessionArgs.ScenarioPartitions)?.Value ?? new ScenarioPartition(1, 1));

        /// <summary>Takes the session's args and runs the init of this node's target scenarios (the
        /// ones it has a partition of); returns them, or the first init's failure.</summary>
        internal async Task<FSharpResult<FSharpList<Scenario>, Errors.IFault>> StartInit(SessionArgs sessionArgs)
        {
            SessionArgs = sessionArgs;
            setOperation(OperationType.Init);
            TargetScenarios = ListModule.OfSeq(regScenarios.Where(x => sessionArgs.ScenarioPartitions.ContainsKey(x.scenarioName)));
            try
            {
                foreach (var scn in TargetScenarios.Where(x => x.scenarioInit != null))
                {
                    dep.LogInfo("Start init for scenario: {0}", scn.scenarioName);
                    await scn.scenarioInit.Value.Invoke(new InitContext(dep.Logger, scenarioInfo(scn)));
                }
                return FSharpResult<FSharpList<Scenario>, Errors.IFault>.NewOk(TargetScenarios);
            }
            catch (Exception ex)
            {
                return FSharpResult<FSharpList<Scenario>, Errors.IFault>.NewError(Errors.ScenarioError.NewInitScenarioError(ex));
            }
            finally
            {
                setOperation(OperationType.None);
            }
        }

        /// <summary>A scheduler per scenario, with the given stats actor (or a plain one) and, on a
        /// cluster, the scenario's node count; a scenario's StopCurrentTest stops the test.</summary>
        internal FSharpList<ScenarioScheduler.Scheduler> CreateScenarioSchedulers(FSharpList<Scenario> scenarios, ScenarioOperation operation,
            FSharpOption<FSharpFunc<string, int>> getScenarioClusterCount,
            FSharpOption<FSharpFunc<ILogger, FSharpFunc<Scenario, FSharpFunc<TimeSpan, ScenarioStatsActor>>>> createStatsActor) =>
            ListModule.OfSeq(scenarios.Select(scn =>
            {
                var actor = createStatsActor == null
                    ? new ScenarioStatsActor(dep.Logger, scn, SessionArgs.ReportingInterval, null)
                    : FSharpFunc<ILogger, Scenario>.InvokeFast(createStatsActor.Value, dep.Logger, scn, SessionArgs.ReportingInterval);
                var scheduler = new ScenarioScheduler.Scheduler(dep.Logger, scn, scenarioInfo(scn).ScenarioPartition, operation, actor, getScenarioClusterCount);
                scheduler.StopTestRequests.Subscribe(reason =>
                {
                    _ = StopTest(reason);
                    _clusterCommands.OnNext(ClusterCommand.NewStopTest(reason));
                });
                return scheduler;
            }).ToArray());

        /// <summary>How long a scenario is planned to run: the sum of its simulations' spans.</summary>
        internal static TimeSpan plannedDuration(Scenario scn) =>
            scn.loadSimulations.Aggregate(TimeSpan.Zero, (sum, x) => sum + x.simulation switch
            {
                LoadSimulation.RampingConstant s => s.during,
                LoadSimulation.KeepConstant s => s.during,
                LoadSimulation.RampingInject s => s.during,
                LoadSimulation.Inject s => s.during,
                LoadSimulation.InjectRandom s => s.during,
                _ => TimeSpan.Zero
            });

        /// <summary>Runs the enabled schedulers to their end; a disabled one (a scenario the
        /// coordinator only gathers stats of) just lasts its given span, or until stopped.</summary>
        private async Task run(FSharpList<ScenarioScheduler.Scheduler> schedulers, Func<Scenario, TimeSpan> span)
        {
            _schedulers = schedulers;
            await Task.WhenAll(schedulers.Select(async x =>
            {
                if (x._scenario.enabled) { await x.Start(); return; }
                var end = DateTime.UtcNow + span(x._scenario);
                while (!x.IsStopped && DateTime.UtcNow < end) await Task.Delay(100);
            }));
        }

        internal async Task<Unit> StartWarmUp(FSharpList<Scenario> scenarios, FSharpList<ScenarioScheduler.Scheduler> schedulers)
        {
            dep.LogInfo("Starting warm up: {0}", string.Join(", ", scenarios.Select(x => x.scenarioName)));
            setOperation(OperationType.WarmUp);
            try { await run(schedulers, x => x.warmUpDuration.Value); }
            finally { setOperation(OperationType.None); }
            return null;
        }

        /// <summary>Runs the load for its planned duration (or until a stop) while the reporting
        /// manager reports, then the target scenarios' clean; the thresholds are checked when the
        /// stats data is built.</summary>
        internal async Task<Unit> StartBombing(FSharpList<ScenarioScheduler.Scheduler> schedulers,
            ReportingManager.IReportingManager reportingManager, FSharpMap<string, DomainTypes.Threshold[]> thresholds)
        {
            dep.LogInfo("Starting bombing...");
            reportingManager.Thresholds = thresholds;
            setOperation(OperationType.Bombing);
            try
            {
                await reportingManager.Start();
                await run(schedulers, plannedDuration);
                await reportingManager.Stop();
                foreach (var scn in TargetScenarios.Where(x => x.scenarioClean != null))
                {
                    try { await scn.scenarioClean.Value.Invoke(new InitContext(dep.Logger, scenarioInfo(scn))); }
                    catch (Exception ex) { dep.Logger.Warning(ex, "The clean of scenario {0} failed", scn.scenarioName); }
                }
            }
            finally
            {
                // a failed run leaves the node idle too, so the coordinator does not wait on it
                setOperation(OperationType.None);
            }
            dep.LogInfo("Bombing is finished.");
            return null;
        }

        /// <summary>The stats of the given reporting tick, or None before bombing.</summary>
        internal ValueTuple<FSharpOption<FSharpList<ScenarioStats>>, MetricStats> GetRealtimeStats(TimeSpan duration)
        {
            if (_schedulers.IsEmpty) return (null, MetricsActor._currentMetrics);
            var stats = _schedulers.Select(x => x._statsActor.BuildReportingStats(x.getSimulationStats(), duration).Result);
            return (FSharpOption<FSharpList<ScenarioStats>>.Some(ListModule.OfSeq(stats)), MetricsActor.BuildReportingStats(duration).Result);
        }

        internal Task<Unit> StopTest(string reason)
        {
            dep.LogInfo("Stopping test: {0}", reason);
            foreach (var scheduler in _schedulers) scheduler.Stop();
            return Task.FromResult<Unit>(null);
        }

        internal void StopScenario(string scenarioName, string reason)
        {
            dep.LogInfo("Stopping scenario {0}: {1}", scenarioName, reason);
            foreach (var scheduler in _schedulers.Where(x => x._scenario.scenarioName == scenarioName)) scheduler.Stop();
        }

        /// <summary>The session's result: the stats data, and the agents as cluster nodes.</summary>
        internal NodeSessionResult BuildSessionResult(NodeStatsData statsData, string agentGroup, FSharpList<AgentNodeInfo> agents) =>
            NodeSessionResult.create(statsData,
                ListModule.OfSeq(agents.Select(x => new ClusterNode(x.AgentId, x.AgentGroup, x.NodeInfo))), null);

        public void Dispose()
        {
            foreach (var scheduler in _schedulers) scheduler.Dispose();
            _clusterCommands.Dispose();
        }
    }
}
