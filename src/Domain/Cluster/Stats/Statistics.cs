/*
 * Turns the contract stats records into plain function-style accessors and merges several records
 * into one, for the cluster side of the statistics code. Scenario helpers reach a scenario's steps
 * and its ok and fail measurements. MeasurementStats.merge combines a set of measurements by
 * merging each part separately, and uses the StatusCodeStats.merge of the namespace aliased NS for
 * status codes. mergeSteps hands one group of step stats to StepStats.merge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NBomber.Contracts;
using NBomber.Contracts.Stats;
using NS = NBomber.Domain.Stats.Statistics;

namespace NBomber.Domain.Cluster.Stats
{
    internal static partial class Statistics
    {
        internal static partial class ScenarioStats
        {
            /// <summary>
            /// These one-argument projections fit where a selector delegate is expected, so callers
            /// can pick the ok or the failed side of a scenario without writing a lambda.
            /// </summary>
            internal static Contracts.Stats.MeasurementStats ok(Contracts.Stats.ScenarioStats x) =>
                x.Ok;

            internal static Contracts.Stats.MeasurementStats fail(Contracts.Stats.ScenarioStats x) =>
                x.Fail;

            /// <summary>
            /// Only Item2 is read; the group key in Item1 plays no part in the result.
            /// </summary>
            internal static Contracts.Stats.StepStats mergeSteps(Tuple<string, IEnumerable<Contracts.Stats.StepStats>> stepGroup)
            {
                // The merged result takes its name from whatever StepStats.merge does with the
                // items.
                // The group is materialized once so the merge walks a fixed array rather than
                // re-running a lazy query.
                var stepsStats = stepGroup.Item2.ToArray();

                return StepStats.merge(stepsStats);
            }

            internal static string getStepName(Contracts.Stats.StepStats x) =>
                x.StepName;

            /// <summary>
            /// The record's array is returned as is, so changes made through it are seen by every
            /// holder of the same record.
            /// </summary>
            internal static Contracts.Stats.StepStats[] steps(Contracts.Stats.ScenarioStats x) =>
                x.StepStats;
        }

        internal static partial class StepStats
        {
            internal static Contracts.Stats.MeasurementStats ok(Contracts.Stats.StepStats x) =>
                x.Ok;

            internal static Contracts.Stats.MeasurementStats fail(Contracts.Stats.StepStats x) =>
                x.Fail;
        }

        internal static class MeasurementStats
        {
            /// <summary>
            /// The input is enumerated once for each of the four parts, so a lazy query runs four
            /// times. Request, latency and data transfer are each merged as one sequence per
            /// measurement. Status codes are first flattened with SelectMany, so two measurements
            /// with two and three entries give the status-code merge a single sequence of five.
            /// </summary>
            internal static Contracts.Stats.MeasurementStats merge(IEnumerable<Contracts.Stats.MeasurementStats> items) =>
                new Contracts.Stats.MeasurementStats(
                    RequestStats.merge(items.Select(x => x.Request)),
                    LatencyStats.merge(items.Select(x => x.Latency)),
                    DataTransferStats.merge(items.Select(x => x.DataTransfer)),
                    NS.StatusCodeStats.merge(items.SelectMany(x => x.StatusCodes)));

            internal static Contracts.Stats.RequestStats request(Contracts.Stats.MeasurementStats x) =>
                x.Request;

            internal static Contracts.Stats.LatencyStats latency(Contracts.Stats.MeasurementStats x) =>
                x.Latency;

            internal static Contracts.Stats.DataTransferStats dataTransfer(Contracts.Stats.MeasurementStats x) =>
                x.DataTransfer;

            internal static Contracts.Stats.StatusCodeStats[] statusCodes(Contracts.Stats.MeasurementStats x) =>
                x.StatusCodes;
        }

        internal static partial class DataTransferStats
        {
            /// <summary>
            /// Min and max are whole byte counts (long), while the mean and the percentiles are
            /// doubles.
            /// </summary>
            internal static long min(Contracts.Stats.DataTransferStats x) =>
                x.MinBytes;

            internal static double avg(Contracts.Stats.DataTransferStats x) =>
                x.MeanBytes;

            internal static long max(Contracts.Stats.DataTransferStats x) =>
                x.MaxBytes;

            internal static double p50(Contracts.Stats.DataTransferStats x) =>
                x.Percent50;

            internal static double p75(Contracts.Stats.DataTransferStats x) =>
                x.Percent75;

            internal static double p95(Contracts.Stats.DataTransferStats x) =>
                x.Percent95;

            internal static double p99(Contracts.Stats.DataTransferStats x) =>
                x.Percent99;

            internal static double stdDev(Contracts.Stats.DataTransferStats x) =>
                x.StdDev;
        }

        internal static partial class LatencyStats
        {
            /// <summary>
            /// Every latency figure here, min and max included, is a double in milliseconds, unlike
            /// the byte counts above.
            /// </summary>
            internal static double min(Contracts.Stats.LatencyStats x) =>
                x.MinMs;

            internal static double avg(Contracts.Stats.LatencyStats x) =>
                x.MeanMs;

            internal static double max(Contracts.Stats.LatencyStats x) =>
                x.MaxMs;

            internal static double p50(Contracts.Stats.LatencyStats x) =>
                x.Percent50;

            internal static double p75(Contracts.Stats.LatencyStats x) =>
                x.Percent75;

            internal static double p95(Contracts.Stats.LatencyStats x) =>
                x.Percent95;

            internal static double p99(Contracts.Stats.LatencyStats x) =>
                x.Percent99;

            internal static double stdDev(Contracts.Stats.LatencyStats x) =>
                x.StdDev;

            /// <summary>
            /// Unlike the other latency accessors, this one returns the record's LatencyCount value
            /// rather than a number.
            /// </summary>
            internal static LatencyCount latencyCount(Contracts.Stats.LatencyStats x) =>
                x.LatencyCount;
        }
    }
}
