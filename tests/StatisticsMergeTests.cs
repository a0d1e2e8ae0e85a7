/*
 * Merges two nodes' stats for scenario s1 and checks that counts add up and that per-step
 * percentages, RPS, latency, byte and status-code figures are worked out again over both nodes,
 * weighted by request count.
 */
using System;
using NBomber.Contracts.Stats;
using Xunit;
using static LoadCluster.Tests.Stats;
using ClusterStatistics = NBomber.Domain.Cluster.Stats.Statistics;

namespace LoadCluster.Tests
{
    public class StatisticsMergeTests
    {
        [Fact]
        public void two_nodes_scenario_stats_merge_into_summed_counts_and_weighted_latencies()
        {
            // node 1: 30 ok at 10 ms; node 2: 10 ok at 50 ms and 10 failed with "500"
            var node1 = scenario("s1", measurement(30, 3, 10, 100), measurement(0, 0, 0, 0),
                step("login", measurement(30, 3, 10, 100), measurement(0, 0, 0, 0)));
            var node2 = scenario("s1", measurement(10, 1, 50, 300), measurement(10, 1, 0, 0, new StatusCodeStats("500", true, "", 10, 50)),
                step("login", measurement(10, 1, 50, 300), measurement(10, 1, 0, 0, new StatusCodeStats("500", true, "", 10, 50))));

            // The load simulation stats are passed in, and the merged result carries them
            // unchanged.
            var merged = ClusterStatistics.ScenarioStats.merge(new LoadSimulationStats("keep_constant", 8), new[] { node1, node2 });

            // 30 + 10 ok plus 10 failed gives 50 requests.
            Assert.Equal((50, 40, 10), (merged.RequestCount, merged.OkCount, merged.FailCount));
            Assert.Equal(new LoadSimulationStats("keep_constant", 8), merged.LoadSimulationStats);
            var login = Assert.Single(merged.StepStats);
            Assert.Equal("login", login.StepName);
            // 40 ok of 50 is 80 percent; RPS adds up as 3 + 1 = 4.
            Assert.Equal((40, 80, 4.0), (login.Ok.Request.Count, login.Ok.Request.Percent, login.Ok.Request.RPS));
            // 10 failed of 50 is 20 percent.
            Assert.Equal((10, 20), (login.Fail.Request.Count, login.Fail.Request.Percent));
            Assert.Equal((10.0, 50.0), (login.Ok.Latency.MinMs, login.Ok.Latency.MaxMs));
            Assert.Equal(20.0, login.Ok.Latency.MeanMs, 6);                  // (30 * 10 + 10 * 50) / 40
            // The merged p95 is 20 ms, the weighted figure, not either node's 10 or 50.
            Assert.Equal(20.0, login.Ok.Latency.Percent95, 6);
            Assert.Equal(Math.Sqrt(300), login.Ok.Latency.StdDev, 6);         // pooled: 30 at 10, 10 at 50
            // Both nodes put every request in the lowest bucket, so it sums to 30 + 10 = 40.
            Assert.Equal(40, login.Ok.Latency.LatencyCount.LessOrEq800);
            // Min and max span the two nodes; the total is 30 × 100 + 10 × 300 = 6000.
            Assert.Equal((100L, 300L, 6000L), (login.Ok.DataTransfer.MinBytes, login.Ok.DataTransfer.MaxBytes, login.Ok.DataTransfer.AllBytes));
            // 6000 bytes over 40 requests gives 150.
            Assert.Equal(150.0, login.Ok.DataTransfer.MeanBytes, 6);
            var code = Assert.Single(login.Fail.StatusCodes);
            // The percent is taken over all 50 requests: 10 of 50 is 20, not the 50 percent node 2
            // reported.
            Assert.Equal((10, 20), (code.Count, code.Percent));
        }
    }
}
