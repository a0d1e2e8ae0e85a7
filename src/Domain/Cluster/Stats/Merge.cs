using System;
using System.Collections.Generic;
using System.Linq;
using NBomber.Contracts.Stats;
using NS = NBomber.Domain.Stats.Statistics;

namespace NBomber.Domain.Cluster.Stats
{
    /// <summary>
    /// Merges of several nodes' stats: counts, rates and bytes add; min and max are the min and
    /// max; means, percentiles and deviations are weighted by each node's count, which latency
    /// stats carry in their LatencyCount and data-transfer stats as AllBytes / MeanBytes.
    /// </summary>
    internal static partial class Statistics
    {
        private static double weighted(IEnumerable<(double value, double weight)> items)
        {
            var all = items.ToArray();
            var sum = all.Sum(x => x.weight);
            return sum > 0 ? all.Sum(x => x.value * x.weight) / sum : 0;
        }

        /// <summary>Pooled deviation: the weighted mean of each node's second moment, less the
        /// square of the merged mean.</summary>
        private static double pooledStdDev(IEnumerable<(double mean, double stdDev, double weight)> items, double mean)
        {
            var moment = weighted(items.Select(x => (x.stdDev * x.stdDev + x.mean * x.mean, x.weight)));
            return Math.Sqrt(Math.Max(0, moment - mean * mean));
        }

        /// <summary>Request and status-code percents of a merged step or scenario, out of all its
        /// requests, ok and fail together.</summary>
        private static Contracts.Stats.MeasurementStats withPercents(Contracts.Stats.MeasurementStats stats, int all) =>
            new(new Contracts.Stats.RequestStats(stats.Request.Count, NS.percent(stats.Request.Count, all), stats.Request.RPS),
                stats.Latency, stats.DataTransfer,
                stats.StatusCodes.Select(x => new Contracts.Stats.StatusCodeStats(x.StatusCode, x.IsError, x.Message, x.Count, NS.percent(x.Count, all))).ToArray());

        internal static class RequestStats
        {
            internal static Contracts.Stats.RequestStats merge(IEnumerable<Contracts.Stats.RequestStats> items)
            {
                var all = items.ToArray();
                return new Contracts.Stats.RequestStats(all.Sum(x => x.Count), (int)Math.Round(all.Average(x => x.Percent)), all.Sum(x => x.RPS));
            }
        }

        internal static partial class LatencyStats
        {
            internal static Contracts.Stats.LatencyStats merge(IEnumerable<Contracts.Stats.LatencyStats> items)
            {
                var all = items.Select(x => (stats: x, weight: (double)(x.LatencyCount.LessOrEq800 + x.LatencyCount.More800Less1200 + x.LatencyCount.MoreOrEq1200))).ToArray();
                var measured = all.Where(x => x.weight > 0).ToArray();
                double avg(Func<Contracts.Stats.LatencyStats, double> get) => weighted(all.Select(x => (get(x.stats), x.weight)));
                var mean = avg(x => x.MeanMs);
                return new Contracts.Stats.LatencyStats(
                    measured.Length > 0 ? measured.Min(x => x.stats.MinMs) : 0, mean, all.Max(x => x.stats.MaxMs),
                    avg(x => x.Percent50), avg(x => x.Percent75), avg(x => x.Percent95), avg(x => x.Percent99),
                    pooledStdDev(all.Select(x => (x.stats.MeanMs, x.stats.StdDev, x.weight)), mean),
                    new LatencyCount(all.Sum(x => x.stats.LatencyCount.LessOrEq800), all.Sum(x => x.stats.LatencyCount.More800Less1200),
                        all.Sum(x => x.stats.LatencyCount.MoreOrEq1200)));
            }
        }

        internal static partial class DataTransferStats
        {
            internal static Contracts.Stats.DataTransferStats merge(IEnumerable<Contracts.Stats.DataTransferStats> items)
            {
                var all = items.Select(x => (stats: x, weight: x.MeanBytes > 0 ? x.AllBytes / x.MeanBytes : 0)).ToArray();
                var measured = all.Where(x => x.weight > 0).ToArray();
                double avg(Func<Contracts.Stats.DataTransferStats, double> get) => weighted(all.Select(x => (get(x.stats), x.weight)));
                var mean = avg(x => x.MeanBytes);
                return new Contracts.Stats.DataTransferStats(
                    measured.Length > 0 ? measured.Min(x => x.stats.MinBytes) : 0, mean, all.Max(x => x.stats.MaxBytes),
                    avg(x => x.Percent50), avg(x => x.Percent75), avg(x => x.Percent95), avg(x => x.Percent99),
                    pooledStdDev(all.Select(x => (x.stats.MeanBytes, x.stats.StdDev, x.weight)), mean),
                    all.Sum(x => x.stats.AllBytes));
            }
        }

        internal static partial class StepStats
        {
            /// <summary>One step's stats from every node, under the first item's name.</summary>
            internal static Contracts.Stats.StepStats merge(Contracts.Stats.StepStats[] items)
            {
                var ok = MeasurementStats.merge(items.Select(x => x.Ok));
                var fail = MeasurementStats.merge(items.Select(x => x.Fail));
                var all = ok.Request.Count + fail.Request.Count;
                return new Contracts.Stats.StepStats(items[0].StepName, withPercents(ok, all), withPercents(fail, all));
            }
        }

        internal static partial class ScenarioStats
        {
            /// <summary>One scenario's stats from every node as the coordinator sees it: under the
            /// coordinator's load simulation stats, or the nodes' summed when the coordinator runs
            /// none of it; steps merged by name in first-seen order.</summary>
            internal static Contracts.Stats.ScenarioStats merge(LoadSimulationStats simulationStats, IEnumerable<Contracts.Stats.ScenarioStats> items)
            {
                var all = items.ToArray();
                var running = all.Select(x => x.LoadSimulationStats).Where(x => x.SimulationName != "").ToArray();
                if (simulationStats.SimulationName == "" && running.Length > 0)
                    simulationStats = new LoadSimulationStats(running[0].SimulationName, running.Sum(x => x.Value));
                var stepStats = all.SelectMany(steps)
                    .GroupBy(getStepName)
                    .Select(g => mergeSteps(Tuple.Create(g.Key, (IEnumerable<Contracts.Stats.StepStats>)g)))
                    .ToArray();
                var ok = MeasurementStats.merge(all.Select(x => x.Ok));
                var fail = MeasurementStats.merge(all.Select(x => x.Fail));
                var count = all.Sum(x => x.RequestCount);
                return new Contracts.Stats.ScenarioStats(
                    all[0].ScenarioName, count, all.Sum(x => x.OkCount), all.Sum(x => x.FailCount), all.Sum(x => x.AllBytes),
                    withPercents(ok, count), withPercents(fail, count), stepStats, simulationStats,
                    all.Max(x => x.CurrentOperation), all.Max(x => x.Duration));
            }
        }
    }
}
