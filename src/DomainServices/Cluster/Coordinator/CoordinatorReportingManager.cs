/*
 * Collects the coordinator's stats history during a cluster session and builds the final node
 * stats from its own schedulers and every agent's. Each tuple of scenario stats and metrics
 * published on the stats stream is appended to two parallel history lists, stamped with the
 * current time at that moment. Both lists are guarded by the lock on _history, because
 * publications can arrive while buildStatsData is reading them. buildStatsData asks every agent
 * job for its final stats at once and merges them per scenario with the coordinator's own. It then
 * checks the thresholds on the merged stats and returns them with a snapshot of the history.
 */
namespace NBomber.DomainServices.Cluster.Coordinator
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reactive.Subjects;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Core;
    using NBomber.Contracts;
    using NBomber.Contracts.Metrics;
    using NBomber.Contracts.Stats;
    using NBomber.Domain;
    using NBomber.Domain.Metrics;
    using NBomber.Domain.Scheduler;
    using NBomber.DomainServices.TestHost;
    using NBomber.Infra;
    using static NBomber.Contracts.Cluster;
    using ClusterStatistics = NBomber.Domain.Cluster.Stats.Statistics;

    internal static partial class CordReportingManager
    {
        internal partial class AgentRawStatsJob
        {
            internal AgentRawStatsJob(CordClient.ICordClient cordClient, AgentNodeInfo agent)
            {
                this.cordClient = cordClient;
                this.agent = agent;
            }
        }

        internal partial class CoordinatorReportingManager
        {
            /// <summary>
            /// Stays unset until the IReportingManager setter assigns it; buildStatsData hands
            /// whatever value it holds to the threshold check.
            /// </summary>
            private FSharpMap<string, DomainTypes.Threshold[]> _thresholds;
            /// <summary>
            /// Grows in step with _metricsHistory, one entry per publication, and both are changed
            /// only under the lock on _history, so a record and its metrics keep the same index.
            /// </summary>
            private readonly List<TimeLineHistoryRecord> _history = new();
            private readonly List<MetricStats> _metricsHistory = new();

            /// <summary>One raw stats job per agent; the timers start idle and run from Start,
            /// up to the longest scenario's planned duration.</summary>
            internal CoordinatorReportingManager(IGlobalDependency dep, SessionArgs sessionArgs, FSharpList<ScenarioScheduler.Scheduler> schedulers,
                MetricsActor.Actor metricsActor, CordClient.ICordClient cordClient, FSharpList<AgentNodeInfo> agents)
            {
                this.dep = dep;
                this.sessionArgs = sessionArgs;
                this.schedulers = schedulers;
                this.metricsActor = metricsActor;
                this._reportingInterval = sessionArgs.ReportingInterval;
                // DefaultIfEmpty makes the result TimeSpan.Zero when there are no schedulers,
                // where Max would throw on an empty sequence; e.g. scenarios planned for 30 s and
                // 2 min give 2 min.
                this._timerMaxDuration = schedulers.Select(x => NBomber.DomainServices.TestHost.TestHost.plannedDuration(x._scenario)).DefaultIfEmpty(TimeSpan.Zero).Max();
                this._statsStream = new Subject<Tuple<ScenarioStats[], MetricStats>>();
                this._simStats = new ConcurrentDictionary<ValueTuple<TimeSpan, string>, LoadSimulationStats>();
                this._timer = new Timer(_ => { }, null, Timeout.Infinite, Timeout.Infinite);
                this._simStatsTimer = new Timer(_ => { }, null, Timeout.Infinite, Timeout.Infinite);
                // Keyed by scenario name; if two schedulers share a name, the F# map keeps the
                // later one.
                this._schedulersMap = MapModule.OfSeq(schedulers.Select(x => Tuple.Create(x._scenario.scenarioName, x)));
                this._agentJobs = ListModule.OfSeq(agents.Select(x => new AgentRawStatsJob(cordClient, x)));
                this._statsStream.Subscribe(x =>
                {
                    // The timestamp is _currentTimeTicks as read when the subscriber runs, not a
                    // time carried by the published stats.
                    lock (_history) { _history.Add(new TimeLineHistoryRecord(x.Item1, TimeSpan.FromTicks(_currentTimeTicks))); _metricsHistory.Add(x.Item2); }
                });
            }

            FSharpMap<string, DomainTypes.Threshold[]> ReportingManager.IReportingManager.Thresholds
            {
                get => _thresholds;
                set => _thresholds = value;
            }

            /// <summary>The coordinator's own final stats of each scenario merged with every agent's,
            /// and the thresholds checked on the merged stats.</summary>
            internal async Task<NodeStatsData> buildStatsData(NodeInfo nodeInfo, ThresholdResult[] thresholds)
            {
                // Every agent is asked concurrently; agents that return no final stats (a null
                // option) are dropped before their scenario stats are flattened into one array.
                var agentStats = (await Task.WhenAll(_agentJobs.Select(x => x.getFinalStats())))
                    .Where(x => x != null).SelectMany(x => x.Value.ScenarioStats).ToArray();
                // Each scheduler merges its own final stats, placed first, with the agents' stats
                // of the same scenario name, using the coordinator's load simulation stats for the
                // merge.
                var merged = await Task.WhenAll(schedulers.Select(async scheduler =>
                {
                    var own = await scheduler.BuildFinalStats();
                    return ClusterStatistics.ScenarioStats.merge(scheduler.getSimulationStats(),
                        agentStats.Where(x => x.ScenarioName == own.ScenarioName).Prepend(own));
                }));
                var metrics = metricsActor._currentMetrics;
                // The caller's threshold results come first, followed by those checked against the
                // merged stats and the current metrics.
                var results = thresholds.Concat(ReportingManager.checkThresholds(_thresholds, merged, metrics)).ToArray();
                var nodeStats = ReportingManager.createNodeStats(merged, metrics, results, nodeInfo, sessionArgs.TestInfo);
                // Copying to arrays under the lock gives a snapshot, so publications that arrive
                // later do not change the returned history.
                lock (_history) return new NodeStatsData(nodeStats, _history.ToArray(), _metricsHistory.ToArray(), Array.Empty<HintResult>());
            }
        }
    }
}
