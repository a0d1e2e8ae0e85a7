/*
 * Combines realtime statistics from remote agent nodes and local scenario schedulers into periodic
 * reports for the reporting sinks and an observable stream. `start` creates the runtime metrics
 * grabber and arms two timers. The simulation-stats timer stores each scheduler's simulation
 * snapshot in `_simStats`, keyed by the time of the report tick that will use it. Each main-timer
 * tick advances `_currentTimeTicks`, asks every agent for its stats, and feeds them to the
 * schedulers and the metrics actor. It then takes each scenario's stored snapshot, builds the
 * reports and publishes them.
 */
namespace NBomber.DomainServices.Cluster.Coordinator
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Reactive.Subjects;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.FSharp.Core;
    using Microsoft.FSharp.Collections;
    using NBomber.DomainServices.TestHost;
    using NBomber.Infra;
    using NBomber.Contracts;
    using NBomber.Contracts.Metrics;
    using NBomber.Contracts.Stats;
    using static NBomber.Contracts.Cluster;
    using NBomber.Domain.Metrics;
    using NBomber.Domain.Scheduler;

    // used to aggregate different nodes statistics and send to reporting sinks
    internal static partial class CordReportingManager
    {
        /// <summary>
        /// Routes each agent scenario report to the scheduler for the same scenario name and skips
        /// names that have no scheduler. Agent metrics are queued to the metrics actor in every
        /// case, even when the agent sent no scenario stats.
        /// </summary>
        internal static void addMetricsFromAgent(
            FSharpMap<string, ScenarioScheduler.Scheduler> schedulersMap,
            MetricsActor.Actor metricsActor,
            AgentRealtimeStats stats)
        {
            if (stats.realtimeStats != null)
            {
                foreach (ScenarioStats scnStats in stats.realtimeStats.Value)
                {
                    FSharpOption<ScenarioScheduler.Scheduler> scheduler =
                        MapModule.TryFind(scnStats.ScenarioName, schedulersMap);
                    if (scheduler != null)
                    {
                        scheduler.Value.AddStatsFromAgent(scnStats);
                    }
                }
            }

            metricsActor._queue.Enqueue(MetricsActor.ActorMessage.NewAddMetricsFromAgent(stats.metrics));
        }

        [Serializable]
        internal partial class AgentRawStatsJob
        {
            internal CordClient.ICordClient cordClient;

            internal AgentNodeInfo agent;

            /// <summary>
            /// Returns None when the call fails or when the agent's reply has no scenario stats, so
            /// such replies add nothing to the report.
            /// </summary>
            internal async Task<FSharpOption<AgentRealtimeStats>> getRealtimeStats(
                TimeSpan duration)
            {
                var response = await this.cordClient.GetRealtimeStats(this.agent, duration, Constants.Cluster.RESPONSE_TIMEOUT);
                if (response.IsOk && (response.ResultValue.realtimeStats != null))
                {
                    return FSharpOption<AgentRealtimeStats>.Some(response.ResultValue);
                }

                return null;
            }

            /// <summary>
            /// Returns None on error, so callers cannot tell a failed agent from other missing
            /// data.
            /// </summary>
            internal async Task<FSharpOption<NodeStats>> getFinalStats()
            {
                var response = await this.cordClient.GetFinalStats(this.agent, Constants.Cluster.RESPONSE_TIMEOUT);
                return response.IsError ? null : FSharpOption<NodeStats>.Some(response.ResultValue);
            }
        }

        [Serializable]
        internal partial class CoordinatorReportingManager : ReportingManager.IReportingManager
        {
            internal SessionArgs sessionArgs;

            internal FSharpList<ScenarioScheduler.Scheduler> schedulers;

            internal MetricsActor.Actor metricsActor;

            internal IGlobalDependency dep;

            internal TimeSpan _reportingInterval;

            internal TimeSpan _timerMaxDuration;

            internal Subject<Tuple<ScenarioStats[], MetricStats>> _statsStream;

            internal ConcurrentDictionary<ValueTuple<TimeSpan, string>, LoadSimulationStats> _simStats;

            internal Timer _timer;

            internal Timer _simStatsTimer;

            internal FSharpOption<MetricsGrabber.RuntimeMetricsGrabber> _metricsGrabber;

            /// <summary>
            /// Elapsed reporting time in ticks. Only the main timer advances it, by one
            /// `_reportingInterval` per tick.
            /// </summary>
            internal long _currentTimeTicks;

            internal FSharpMap<string, ScenarioScheduler.Scheduler> _schedulersMap;

            internal FSharpList<AgentRawStatsJob> _agentJobs;

            /// <summary>
            /// Pairs the elapsed time from the tick counter with the configured maximum. The
            /// maximum is zero when duration is unlimited.
            /// </summary>
            internal DurationInfo<TimeSpan, TimeSpan> GetDurationInfo()
            {
                return new DurationInfo<TimeSpan, TimeSpan>(TimeSpan.FromTicks(this._currentTimeTicks), this._timerMaxDuration);
            }

            Task<Unit> ReportingManager.IReportingManager.Start()
            {
                return this.start();
            }

            Task<Unit> ReportingManager.IReportingManager.Stop()
            {
                return this.stop();
            }

            MetricStats ReportingManager.IReportingManager.GetCurrentMetrics()
            {
                return this.metricsActor._currentMetrics;
            }

            Task<NodeStatsData> ReportingManager.IReportingManager.BuildStatsData(NodeInfo nodeInfo, ThresholdResult[] thresholds)
            {
                return this.buildStatsData(nodeInfo, thresholds);
            }

            IObservable<Tuple<ScenarioStats[], MetricStats>> ReportingManager.IReportingManager.StatsStream
            {
                get
                {
                    return this._statsStream;
                }
            }

            /// <summary>
            /// Disposes the timers and the grabber before completing the stream, so no further tick
            /// can publish to it.
            /// </summary>
            void IDisposable.Dispose()
            {
                this.stopTimer();
                this._statsStream.Dispose();
            }

            internal async Task<Unit> buildAndSaveRealtimeStats(TimeSpan currentTime)
            {
                // All agents are queried at once. A failed agent gives None and is filtered out
                // below.
                FSharpOption<AgentRealtimeStats>[] agentStats =
                    await Task.WhenAll(this._agentJobs.Select(job => job.getRealtimeStats(currentTime)));

                foreach (AgentRealtimeStats stats in agentStats.Where(x => x != null).Select(x => x.Value))
                {
                    addMetricsFromAgent(this._schedulersMap, this.metricsActor, stats);
                }

                // Each report tick reads the simulation snapshot stored under its own time and
                // scenario name. The indexer needs that entry to exist already.
                Task<ScenarioStats>[] statsTasks = this.schedulers
                    .Select(scheduler =>
                    {
                        var key = new ValueTuple<TimeSpan, string>(currentTime, scheduler._scenario.ScenarioName);
                        LoadSimulationStats simStats = this._simStats[key];
                        // Removing the consumed entry stops `_simStats` from growing with every
                        // tick.
                        this._simStats.TryRemove(key, out _);
                        return scheduler._statsActor.BuildReportingStats(simStats, currentTime);
                    })
                    .ToArray();

                ScenarioStats[] allRealtimeStats = await Task.WhenAll(statsTasks);
                MetricStats metricStats = await this.metricsActor.BuildReportingStats(currentTime);

                // The sink save is not awaited, so stream subscribers are notified without waiting
                // for the sinks.
                _ = ReportingSinks.saveRealtimeStats(this.dep, NodeType.Coordinator, allRealtimeStats, metricStats);
                this._statsStream.OnNext(new Tuple<ScenarioStats[], MetricStats>(allRealtimeStats, metricStats));
                // Unit is represented as null, the usual F# convention.
                return null;
            }

            internal void stopTimer()
            {
                this._timer.Dispose();
                this._simStatsTimer.Dispose();
                if (this._metricsGrabber != null)
                {
                    this._metricsGrabber.Value.Dispose();
                }
            }

            internal void startSimulationStatsTimer()
            {
                // The existing timer is disposed before it is replaced, so calling this again
                // leaves only one timer running. The field must not be null on entry.
                this._simStatsTimer.Dispose();
                this._simStatsTimer = new Timer(
                    _ =>
                    {
                        // The key is one interval ahead of the current tick count, which is the
                        // time the next main-timer tick will look up. Example: with a 5 s
                        // interval, this fires first at 5.5 s while the count is still 0, so it
                        // stores key 5 s. The main timer, started 4 s later, first fires at 9 s
                        // and raises the count to 5 s.
                        TimeSpan time = TimeSpan.FromTicks(this._currentTimeTicks + this._reportingInterval.Ticks);
                        foreach (ScenarioScheduler.Scheduler scheduler in this.schedulers)
                        {
                            this._simStats[new ValueTuple<TimeSpan, string>(time, scheduler._scenario.ScenarioName)] =
                                scheduler.getSimulationStats();
                        }
                    },
                    null,
                    this._reportingInterval.Add(TimeSpan.FromMilliseconds(500)),
                    this._reportingInterval);
            }

            internal async Task<Unit> startTimer()
            {
                // As above, this disposes the previous timer so repeated starts do not leave two
                // running.
                this._timer.Dispose();
                this._timer = new Timer(
                    _ =>
                    {
                        Interlocked.Add(ref this._currentTimeTicks, this._reportingInterval.Ticks);
                        TimeSpan currentTime = TimeSpan.FromTicks(this._currentTimeTicks);

                        // A zero maximum means reporting never ends. Example: with a 30 s maximum
                        // and a 5 s interval, ticks at 5 to 30 s build reports, and the 35 s tick
                        // stops everything instead.
                        if (currentTime <= this._timerMaxDuration || this._timerMaxDuration == TimeSpan.Zero)
                        {
                            // The report build is started and not awaited, so a slow agent call
                            // does not hold up the timer callback.
                            _ = this.buildAndSaveRealtimeStats(currentTime);
                            return;
                        }

                        this.stopTimer();
                    },
                    null,
                    this._reportingInterval,
                    this._reportingInterval);
                return null;
            }

            internal async Task<Unit> start()
            {
                // This is a static setting shared by every grabber. It is assigned before this one
                // is created.
                MetricsGrabber.RuntimeMetricsGrabber.ReportingInterval = this._reportingInterval;
                this._metricsGrabber = FSharpOption<MetricsGrabber.RuntimeMetricsGrabber>.Some(
                    new MetricsGrabber.RuntimeMetricsGrabber(this.dep.Logger, this.metricsActor));
                this.startSimulationStatsTimer();
                // The main timer starts 4 s after the simulation timer, so each snapshot is stored
                // about 3.5 s ahead of the tick that reads it.
                await Task.Delay(4000);
                _ = this.startTimer();
                return null;
            }

            internal async Task<Unit> stop()
            {
                // The timers keep running for 6 s after a stop request, so ticks that fall in that
                // window are still built and published.
                await Task.Delay(6000);
                this.stopTimer();
                return null;
            }
        }
    }
}
