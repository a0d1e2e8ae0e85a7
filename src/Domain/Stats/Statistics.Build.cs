using System;
using System.Collections.Generic;
using System.Linq;
using NBomber.Contracts.Internal;
using CS = NBomber.Contracts.Stats;

namespace NBomber.Domain.Stats
{
    /// <summary>Stats of one node built from its measurements: counts, RPS over the given span,
    /// percents of all the step's (or scenario's) requests, latency and data-transfer figures from
    /// the sorted values, and status codes.</summary>
    internal static partial class Statistics
    {
        /// <summary>count as a whole percent of all; 0 when there is nothing.</summary>
        internal static int percent(int count, int all) => all > 0 ? (int)Math.Round(count * 100.0 / all) : 0;

        /// <summary>Nearest-rank percentile of sorted values.</summary>
        private static double percentile(double[] sorted, double p) =>
            sorted.Length == 0 ? 0 : sorted[Math.Clamp((int)Math.Ceiling(p / 100 * sorted.Length) - 1, 0, sorted.Length - 1)];

        private static double stdDev(double[] values, double mean) =>
            values.Length == 0 ? 0 : Math.Sqrt(values.Sum(x => (x - mean) * (x - mean)) / values.Length);

        internal static CS.MeasurementStats createMeasurementStats(IReadOnlyCollection<Measurement> items, int allCount, TimeSpan rpsSpan)
        {
            var lat = items.Select(x => x.latency.TotalMilliseconds).OrderBy(x => x).ToArray();
            var bytes = items.Select(x => (double)x.response.SizeBytes).OrderBy(x => x).ToArray();
            var latMean = lat.Length > 0 ? lat.Average() : 0;
            var bytesMean = bytes.Length > 0 ? bytes.Average() : 0;

            var latency = new CS.LatencyStats(lat.FirstOrDefault(), latMean, lat.LastOrDefault(),
                percentile(lat, 50), percentile(lat, 75), percentile(lat, 95), percentile(lat, 99), stdDev(lat, latMean),
                new CS.LatencyCount(lat.Count(x => x <= 800), lat.Count(x => x > 800 && x < 1200), lat.Count(x => x >= 1200)));

            var dataTransfer = new CS.DataTransferStats((long)bytes.FirstOrDefault(), bytesMean, (long)bytes.LastOrDefault(),
                percentile(bytes, 50), percentile(bytes, 75), percentile(bytes, 95), percentile(bytes, 99), stdDev(bytes, bytesMean),
                items.Sum(x => x.response.SizeBytes));

            // Responses without a status code are counted but not listed.
            var codes = items.Where(x => !string.IsNullOrEmpty(x.response.StatusCode))
                .GroupBy(x => x.response.StatusCode)
                .Select(g => new CS.StatusCodeStats(g.Key, g.First().response.IsError, g.First().response.Message, g.Count(), percent(g.Count(), allCount)))
                .ToArray();

            var rps = rpsSpan.TotalSeconds > 0 ? items.Count / rpsSpan.TotalSeconds : 0;
            return new CS.MeasurementStats(new CS.RequestStats(items.Count, percent(items.Count, allCount), rps), latency, dataTransfer, codes);
        }

        internal static CS.StepStats createStepStats(string stepName, IReadOnlyCollection<Measurement> items, TimeSpan rpsSpan)
        {
            var ok = items.Where(x => !x.response.IsError).ToArray();
            var fail = items.Where(x => x.response.IsError).ToArray();
            return new CS.StepStats(stepName, createMeasurementStats(ok, items.Count, rpsSpan), createMeasurementStats(fail, items.Count, rpsSpan));
        }

        /// <summary>The scenario's figures come from its iterations (isScenario measurements), its
        /// steps' from the step measurements, grouped by name in first-seen order.</summary>
        internal static CS.ScenarioStats createScenarioStats(string scenarioName, IReadOnlyCollection<Measurement> items,
            CS.LoadSimulationStats simulationStats, CS.OperationType operation, TimeSpan duration, TimeSpan rpsSpan)
        {
            var iterations = items.Where(x => x.isScenario).ToArray();
            var steps = items.Where(x => !x.isScenario).GroupBy(x => x.name)
                .Select(g => createStepStats(g.Key, g.ToArray(), rpsSpan)).ToArray();
            var scn = createStepStats(scenarioName, iterations, rpsSpan);
            return new CS.ScenarioStats(scenarioName, iterations.Length, scn.Ok.Request.Count, scn.Fail.Request.Count,
                iterations.Sum(x => x.response.SizeBytes), scn.Ok, scn.Fail, steps, simulationStats, operation, duration);
        }
    }
}
