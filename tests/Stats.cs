/*
 * Builds NBomber stats records from a few numbers: a measurement sets every latency and size
 * figure to one value, a step pairs ok and fail measurements, and a scenario derives its totals
 * from the two.
 */
using System;
using NBomber.Contracts.Metrics;
using NBomber.Contracts.Stats;

namespace LoadCluster.Tests
{
    /// <summary>Stats built for the tests: every request of a measurement has the same latency
    /// and size, so the expected figures are plain to read.</summary>
    internal static class Stats
    {
        /// <summary>
        /// All seven latency slots get latencyMs with a standard deviation of 0, every request
        /// lands in the first latency bucket, the percent is 0, and total bytes is bytes times
        /// count, e.g. 10 requests of 100 bytes give 1000.
        /// </summary>
        internal static MeasurementStats measurement(int count, double rps, double latencyMs, long bytes, params StatusCodeStats[] codes) =>
            new(new RequestStats(count, 0, rps),
                new LatencyStats(latencyMs, latencyMs, latencyMs, latencyMs, latencyMs, latencyMs, latencyMs, 0, new LatencyCount(count, 0, 0)),
                new DataTransferStats(bytes, bytes, bytes, bytes, bytes, bytes, bytes, 0, bytes * count),
                codes);

        internal static StepStats step(string name, MeasurementStats ok, MeasurementStats fail) => new(name, ok, fail);

        /// <summary>
        /// Request counts and bytes are summed from ok and fail; the load simulation
        /// (keep_constant, 1), Complete and the 10 s duration are fixed.
        /// </summary>
        internal static ScenarioStats scenario(string name, MeasurementStats ok, MeasurementStats fail, params StepStats[] steps) =>
            new(name, ok.Request.Count + fail.Request.Count, ok.Request.Count, fail.Request.Count,
                ok.DataTransfer.AllBytes + fail.DataTransfer.AllBytes, ok, fail, steps,
                new LoadSimulationStats("keep_constant", 1), OperationType.Complete, TimeSpan.FromSeconds(10));

        /// <summary>
        /// Gauges only, no counters, over 10 s.
        /// </summary>
        internal static MetricStats metrics(params GaugeStats[] gauges) => new(Array.Empty<CounterStats>(), gauges, TimeSpan.FromSeconds(10));
    }
}
