/*
 * Gathers gauge and metric values through a concurrent queue that producers fill without locking
 * and that BuildReportingStats empties under a lock. RuntimeMetricsGrabber is one such producer:
 * on each timer tick it enqueues three runtime gauges with an empty scenario name. Each build sums
 * values by metric name and scenario and stores the result as the current metrics.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NBomber.Contracts.Metrics;
using Serilog;

namespace NBomber.Domain.Metrics
{
    internal static class MetricsActor
    {
        internal abstract class ActorMessage
        {
            /// <summary>
            /// AddGauge returns 0 and AddMetricsFromAgent returns 1. BuildReportingStats does not
            /// read Tag; it checks the message type instead.
            /// </summary>
            internal abstract int Tag { get; }
            internal static ActorMessage NewAddGauge(GaugeStats gauge) => new AddGauge(gauge);
            internal static ActorMessage NewAddMetricsFromAgent(MetricStats metrics) => new AddMetricsFromAgent(metrics);

            /// <summary>This node's latest value of a gauge.</summary>
            internal sealed class AddGauge(GaugeStats gauge) : ActorMessage
            {
                internal GaugeStats gauge { get; } = gauge;
                internal override int Tag => 0;
            }

            internal sealed class AddMetricsFromAgent(MetricStats metrics) : ActorMessage
            {
                internal MetricStats metrics { get; } = metrics;
                internal override int Tag => 1;
            }
        }

        /// <summary>
        /// Keeps this node's latest gauges and the agents' metrics added since the last tick; each
        /// tick's metrics are this node's plus the agents', summed per metric and scenario. The
        /// queue is drained when the metrics are built.
        /// </summary>
        internal sealed class Actor
        {
            /// <summary>
            /// It is internal so producers can enqueue directly. ConcurrentQueue lets a timer
            /// thread enqueue while a build is dequeuing.
            /// </summary>
            internal readonly ConcurrentQueue<ActorMessage> _queue = new();
            /// <summary>
            /// Holds MetricStats.empty until the first build, then the result of the latest build.
            /// </summary>
            internal MetricStats _currentMetrics = MetricStats.empty;

            /// <summary>
            /// Stops two builds from running at once, so the dictionary and the agent list are
            /// never changed by both together.
            /// </summary>
            private readonly object _lock = new();
            /// <summary>
            /// A later gauge with the same (metric, scenario) key overwrites the earlier one.
            /// Entries are never removed, so the node's last value is counted again in every build
            /// until a new value replaces it.
            /// </summary>
            private readonly Dictionary<(string, string), GaugeStats> _gauges = new();
            private readonly List<MetricStats> _agentMetrics = new();

            internal Task<MetricStats> BuildReportingStats(TimeSpan duration)
            {
                lock (_lock)
                {
                    // The queue is first in, first out, so when one build drains several gauges
                    // with the same key, the last one enqueued is kept.
                    while (_queue.TryDequeue(out var msg))
                    {
                        if (msg is ActorMessage.AddGauge g) _gauges[(g.gauge.MetricName, g.gauge.ScenarioName)] = g.gauge;
                        else _agentMetrics.Add(((ActorMessage.AddMetricsFromAgent)msg).metrics);
                    }
                    // Counters come only from agent reports. For example, two reports with counter
                    // x for scenario s of 3 and 4 give a single CounterStats x/s with value 7.
                    var counters = _agentMetrics.SelectMany(x => x.Counters)
                        .GroupBy(x => (x.MetricName, x.ScenarioName))
                        .Select(g => new CounterStats(g.Key.MetricName, g.Key.ScenarioName, g.Sum(x => x.Value))).ToArray();
                    // The node's latest gauges and every agent gauge with the same key are summed.
                    // For example, a node working-set of 100 plus an agent's 50 for the same key
                    // gives 150.
                    var gauges = _gauges.Values.Concat(_agentMetrics.SelectMany(x => x.Gauges))
                        .GroupBy(x => (x.MetricName, x.ScenarioName))
                        .Select(g => new GaugeStats(g.Key.MetricName, g.Key.ScenarioName, g.Sum(x => x.Value))).ToArray();
                    // Clearing the list means each agent report counts in exactly one build, while
                    // this node's own gauges carry over to later builds.
                    _agentMetrics.Clear();
                    _currentMetrics = new MetricStats(counters, gauges, duration);
                    // The task is already complete, because all the work runs synchronously inside
                    // the lock.
                    return Task.FromResult(_currentMetrics);
                }
            }
        }
    }

    internal static class MetricsGrabber
    {
        /// <summary>Records this process's working set (MB), managed heap (MB) and thread count into
        /// the actor, at once and then every ReportingInterval, until disposed.</summary>
        internal sealed class RuntimeMetricsGrabber : IDisposable
        {
            /// <summary>
            /// This static value is read only when a grabber is constructed, so changing it later
            /// does not affect timers that already exist.
            /// </summary>
            internal static TimeSpan ReportingInterval { get; set; } = Constants.DefaultReportingInterval;

            private readonly Timer _timer;

            internal RuntimeMetricsGrabber(ILogger logger, MetricsActor.Actor actor)
            {
                // A due time of zero makes the first reading happen at once; after that a reading
                // is taken every ReportingInterval.
                _timer = new Timer(_ =>
                {
                    try
                    {
                        // The Process object is disposed at the end of each tick.
                        using var process = Process.GetCurrentProcess();
                        void add(string name, double value) =>
                            actor._queue.Enqueue(MetricsActor.ActorMessage.NewAddGauge(new GaugeStats(name, "", value)));
                        // Dividing by 1048576 (1024 × 1024) converts bytes to MB, rounded to one
                        // decimal; for example, 157286400 bytes becomes 150.0.
                        add("working-set-mb", Math.Round(process.WorkingSet64 / 1048576.0, 1));
                        // Passing false reads the heap size without forcing a garbage collection
                        // first.
                        add("gc-heap-mb", Math.Round(GC.GetTotalMemory(false) / 1048576.0, 1));
                        add("thread-count", process.Threads.Count);
                    }
                    catch (Exception ex)
                    {
                        // A failure skips the rest of this tick, but the timer keeps running. Any
                        // gauges enqueued before the failure stay in the queue.
                        logger.Warning(ex, "Runtime metrics could not be read");
                    }
                }, null, TimeSpan.Zero, ReportingInterval);
            }

            /// <summary>
            /// Disposing the timer stops any further ticks.
            /// </summary>
            public void Dispose() => _timer.Dispose();
        }
    }
}
