/*
 * Handles periodic and final reporting for one node. Once Start has created the timer in
 * NodeReportingManager, it ticks every reporting interval. Each tick gathers every scheduler's
 * realtime stats plus the metrics, appends them to the history lists, passes them to the reporting
 * sinks through ReportingSinks, and publishes them on StatsStream. BuildStatsData later combines
 * the schedulers' final stats, the current metrics, the histories and the threshold results into
 * NodeStatsData. Thresholds must be set before that call for the node's own checks to run.
 */
using System;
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
using NBomber.Infra;

namespace NBomber.DomainServices
{
    internal static class ReportingSinks
    {
        /// <summary>Hands one tick's stats to every reporting sink; a failing sink is logged and
        /// the others still get them.</summary>
        internal static async Task saveRealtimeStats(IGlobalDependency dep, NodeType nodeType, ScenarioStats[] stats, MetricStats metrics)
        {
            // Sinks run one after another, each awaited before the next starts.
            foreach (var sink in dep.ReportingSinks)
            {
                // The exception is caught per sink, so one failing sink does not skip the rest.
                try { await sink.SaveRealtimeStats(stats, metrics); }
                catch (Exception ex) { dep.Logger.Warning(ex, "Reporting sink {0} failed on {1}", sink.GetType().Name, nodeType); }
            }
        }
    }
}

namespace NBomber.DomainServices.TestHost
{
    internal static class ReportingManager
    {
        internal interface IReportingManager : IDisposable
        {
            Task<Unit> Start();
            Task<Unit> Stop();
            MetricStats GetCurrentMetrics();
            /// <summary>The node's final stats, with the given threshold results and those of its
            /// own thresholds checked on them.</summary>
            Task<NodeStatsData> BuildStatsData(NodeInfo nodeInfo, ThresholdResult[] thresholds);
            IObservable<Tuple<ScenarioStats[], MetricStats>> StatsStream { get; }
            /// <summary>The thresholds per scenario name that BuildStatsData checks.</summary>
            FSharpMap<string, DomainTypes.Threshold[]> Thresholds { get; set; }
        }

        /// <summary>Each threshold checked on the stats of its scenario (and step) or on the
        /// metrics; a scenario or step with no stats fails its thresholds.</summary>
        internal static ThresholdResult[] checkThresholds(FSharpMap<string, DomainTypes.Threshold[]> thresholds, ScenarioStats[] stats, MetricStats metrics) =>
            (thresholds ?? MapModule.Empty<string, DomainTypes.Threshold[]>()).SelectMany(pair => pair.Value.Select(threshold =>
            {
                // Thresholds are keyed by scenario name; the first stats entry with that name is
                // used, or null if there is none.
                var scn = stats.FirstOrDefault(x => x.ScenarioName == pair.Key);
                // Null when the scenario has no stats or has no step with the threshold's step
                // name.
                var step = scn?.StepStats.FirstOrDefault(x => x.StepName == threshold.stepName);
                // Any check case not listed here counts as failed.
                var passed = threshold.check switch
                {
                    DomainTypes.ThresholdCheck.CheckScenario c => scn != null && c.check.Invoke(scn),
                    DomainTypes.ThresholdCheck.CheckStep c => step != null && c.check.Invoke(step),
                    DomainTypes.ThresholdCheck.CheckMetric c => c.check.Invoke(metrics),
                    _ => false
                };
                // A pass gives count 0 and failed false; a failure gives count 1 and failed true.
                // For example, a step check for scenario "s" when the stats hold no "s" yields
                // count 1, failed.
                return new ThresholdResult(pair.Key, threshold.stepName, threshold.checkExpression, passed ? 0 : 1, !passed, null);
            })).ToArray();

        /// <summary>The final NodeStats of a node from its scenarios' stats.</summary>
        internal static NodeStats createNodeStats(ScenarioStats[] stats, MetricStats metrics, ThresholdResult[] thresholds, NodeInfo nodeInfo, TestInfo testInfo) =>
            new(stats, metrics, thresholds, nodeInfo, testInfo, stats.Sum(x => x.RequestCount), stats.Sum(x => x.OkCount),
                stats.Sum(x => x.FailCount), stats.Sum(x => x.AllBytes), stats.Length == 0 ? TimeSpan.Zero : stats.Max(x => x.Duration),
                Array.Empty<PluginData>(), Array.Empty<ReportFile>());

        /// <summary>A node's reporting: every reporting interval the schedulers' realtime stats
        /// and the metrics go to the reporting sinks and out on StatsStream.</summary>
        private sealed class NodeReportingManager(IGlobalDependency dep, FSharpList<ScenarioScheduler.Scheduler> schedulers, SessionArgs sessionArgs,
            NodeType nodeType, MetricsActor.Actor metricsActor) : IReportingManager
        {
            private readonly Subject<Tuple<ScenarioStats[], MetricStats>> _statsStream = new();
            /// <summary>
            /// One record per tick; this list also serves as the lock for both histories.
            /// </summary>
            private readonly List<TimeLineHistoryRecord> _history = new();
            private readonly List<MetricStats> _metricsHistory = new();
            private Timer _timer;
            /// <summary>
            /// Reporting time so far, in ticks, raised by one interval on every timer tick.
            /// </summary>
            private long _ticks;

            public FSharpMap<string, DomainTypes.Threshold[]> Thresholds { get; set; }
            public IObservable<Tuple<ScenarioStats[], MetricStats>> StatsStream => _statsStream;
            public MetricStats GetCurrentMetrics() => metricsActor._currentMetrics;

            private async Task tick()
            {
                // Interlocked because Timer callbacks can overlap when a tick runs longer than the
                // interval. With a 5 s interval, the third tick reports a duration of 15 s.
                var duration = TimeSpan.FromTicks(Interlocked.Add(ref _ticks, sessionArgs.ReportingInterval.Ticks));
                // Stats are built for all schedulers at once, and the resulting array keeps the
                // schedulers' order.
                var stats = await Task.WhenAll(schedulers.Select(x => x._statsActor.BuildReportingStats(x.getSimulationStats(), duration)));
                var metrics = await metricsActor.BuildReportingStats(duration);
                // Locked because ticks and BuildStatsData can run on different threads; both lists
                // are appended together, so their entries stay aligned.
                lock (_history) { _history.Add(new TimeLineHistoryRecord(stats, duration)); _metricsHistory.Add(metrics); }
                await ReportingSinks.saveRealtimeStats(dep, nodeType, stats, metrics);
                _statsStream.OnNext(Tuple.Create(stats, metrics));
            }

            public Task<Unit> Start()
            {
                // The first tick comes after one interval, then one per interval; the callback
                // starts tick without awaiting it.
                _timer = new Timer(_ => _ = tick(), null, sessionArgs.ReportingInterval, sessionArgs.ReportingInterval);
                return Task.FromResult<Unit>(null);
            }

            public Task<Unit> Stop()
            {
                // Disposing the timer does not wait for a tick that is already running.
                _timer?.Dispose();
                return Task.FromResult<Unit>(null);
            }

            public async Task<NodeStatsData> BuildStatsData(NodeInfo nodeInfo, ThresholdResult[] thresholds)
            {
                // Final stats come from the schedulers themselves, not from the last reporting
                // tick.
                var stats = await Task.WhenAll(schedulers.Select(x => x.BuildFinalStats()));
                var metrics = metricsActor._currentMetrics;
                // The thresholds passed in come first, followed by the results of this manager's
                // own Thresholds checked on the final stats.
                var nodeStats = createNodeStats(stats, metrics, thresholds.Concat(checkThresholds(Thresholds, stats, metrics)).ToArray(), nodeInfo, sessionArgs.TestInfo);
                // Copies of the histories are taken under the lock, so later ticks do not change
                // the returned data.
                lock (_history) return new NodeStatsData(nodeStats, _history.ToArray(), _metricsHistory.ToArray(), Array.Empty<HintResult>());
            }

            public void Dispose()
            {
                // The timer may already be disposed by Stop; disposing it again is harmless.
                _timer?.Dispose();
                _statsStream.Dispose();
            }
        }

        internal static IReportingManager create(IGlobalDependency dep, FSharpList<ScenarioScheduler.Scheduler> schedulers, SessionArgs sessionArgs,
            NodeType nodeType, MetricsActor.Actor metricsActor) =>
            new NodeReportingManager(dep, schedulers, sessionArgs, nodeType, metricsActor);
    }
}

namespace NBomber.DomainServices.TestHost
{
    /// <summary>How far a run is: the time reported so far and the planned maximum.</summary>
    internal sealed class DurationInfo<TCurrent, TMax>(TCurrent current, TMax max)
    {
        internal TCurrent Current { get; } = current;
        internal TMax Max { get; } = max;
    }
}
