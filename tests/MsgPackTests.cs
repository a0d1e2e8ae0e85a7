/*
 * Serializes each agent command, cluster command, agent info and stats message built here with
 * MsgPack, deserializes it again and asserts the value comes back equal. The helpers list,
 * sessionArgs, clusterSettings, agent and nodeInfo come from the static Cluster class, and
 * scenario, step and measurement from Stats.
 */
using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NBomber.Contracts;
using NBomber.Contracts.Metrics;
using NBomber.Contracts.Stats;
using NBomber.Infra;
using Xunit;
using static LoadCluster.Tests.Cluster;
using static LoadCluster.Tests.Stats;
using static NBomber.Contracts.Cluster;

namespace LoadCluster.Tests
{
    public class MsgPackTests
    {
        /// <summary>
        /// Assert.Equal compares with the type's Equals, so a field lost or changed on the way
        /// fails the test.
        /// </summary>
        private static void roundTrips<T>(T value) => Assert.Equal(value, MsgPack.deserialize<T>(MsgPack.serialize(value)));

        [Fact]
        public void every_message_that_crosses_nats_round_trips_equal()
        {
            // One agent group A targeting scenario s1, reused for the session args and the
            // partitions.
            var groups = list(new NBomber.Configuration.AgentGroupSettings("A", list("s1")));
            // Partitions are keyed by agent a1 and then by scenario s1.
            var partitions = MapModule.OfArray(new[] { Tuple.Create("a1", MapModule.OfArray(new[] { Tuple.Create("s1", new ScenarioPartition(1, 2)) })) });
            var agentsArgs = new AgentsSessionArgs(sessionArgs(clusterSettings(groups, list("s1"))), groups, partitions);

            // Commands with and without a payload, each sent with a header that names a reply
            // topic.
            foreach (var command in new[] { AgentCommand.GetNodeInfo, AgentCommand.NewStartNewSession("s1"), AgentCommand.NewStartInit(agentsArgs),
                         AgentCommand.StartWarmUp, AgentCommand.StartBombing, AgentCommand.StopBombing,
                         AgentCommand.NewGetRealtimeStats(TimeSpan.FromSeconds(5)), AgentCommand.GetFinalStats, AgentCommand.StopSession })
                roundTrips(new Message<AgentCommand>(MessageHeadersModule.genWithRespTopic("s1", "cord"), command));

            foreach (var command in new[] { ClusterCommand.NewStopScenario("s1", "why"), ClusterCommand.NewStopTest("why"), ClusterCommand.GetClusterInfo })
                roundTrips(new Message<ClusterCommand>(MessageHeadersModule.gen("s1", "a1"), command));

            roundTrips(new Message<AgentNodeInfo>(MessageHeadersModule.gen("s1", "a1"), agent("a1", "A")));

            // The status-code entry sits on the ok measurement and the step repeats the counts, so
            // nested arrays are serialized too.
            var scn = scenario("s1", measurement(3, 1, 5, 10, new StatusCodeStats("200", false, "ok", 3, 100)), measurement(0, 0, 0, 0),
                step("login", measurement(3, 1, 5, 10), measurement(0, 0, 0, 0)));
            var metricStats = new MetricStats(new[] { new CounterStats("c", "s1", 3) }, new[] { new GaugeStats("g", "", 1.5) }, TimeSpan.FromSeconds(5));
            roundTrips(new AgentRealtimeStats("a1", FSharpOption<FSharpList<ScenarioStats>>.Some(list(scn)), metricStats, TimeSpan.FromSeconds(5)));
            // A full node result with stats, a threshold result, node info and test info, and
            // empty plugin and report arrays.
            roundTrips(new NodeStats(new[] { scn }, metricStats,
                new[] { new ThresholdResult("s1", "", "OkRequest RPS > 1", 0, false, null) }, nodeInfo(NodeType.Agent),
                new TestInfo("s1", "suite", "test", "c1", new DateTime(2026, 12, 13, 0, 0, 0, DateTimeKind.Utc)),
                3, 3, 0, 30, TimeSpan.FromSeconds(10), Array.Empty<PluginData>(), Array.Empty<ReportFile>()));
        }
    }
}
