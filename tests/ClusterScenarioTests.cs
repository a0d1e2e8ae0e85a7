/*
 * Checks the coordinator's pure cluster-scenario functions, without NATS. These are how target
 * scenarios are chosen and split into partitions, that a target naming no registered scenario is
 * an error, how load simulations scale by node count, and how an agent group is validated. Group A
 * runs s1 and group B runs s1 and s2.
 */
using System;
using System.Linq;
using NBomber.Configuration;
using NBomber.Contracts;
using NBomber.Domain;
using Xunit;
using static LoadCluster.Tests.Cluster;
using ClusterScenario = NBomber.Domain.Cluster.Scenario;
using Contracts = NBomber.Contracts.Cluster;

namespace LoadCluster.Tests
{
    public class ClusterScenarioTests
    {
        private static readonly Microsoft.FSharp.Collections.FSharpList<AgentGroupSettings> groups =
            list(new AgentGroupSettings("A", list("s1")), new AgentGroupSettings("B", list("s1", "s2")));

        [Fact]
        public void target_scenarios_and_partitions_number_the_agents_first_and_the_coordinator_last()
        {
            // Agent a1 is in group A and a2 is in group B; the list order decides the partition
            // numbers.
            var agents = list(agent("a1", "A"), agent("a2", "B"));
            var settings = clusterSettings(groups, list("s1", "s3"));
            var args = new Contracts.AgentsSessionArgs(sessionArgs(settings), groups, null);

            // s1 and s2 come from the groups and s1 and s3 from the coordinator targets, so the
            // targets are s1, s2 and s3; s4 is in no list and is dropped.
            var targets = ClusterScenario.Coordinator.getClusterTargetScenarios(sessionArgs(settings), args, agents, scenarios("s1", "s2", "s3", "s4"));
            Assert.True(targets.IsOk);
            Assert.Equal(new[] { "s1", "s2", "s3" }, targets.ResultValue.Select(x => x.scenarioName));
            // only the coordinator's own targets stay enabled on the coordinator
            Assert.Equal(new[] { true, false, true }, targets.ResultValue.Select(x => x.enabled));

            // s1 runs on a1, a2 and the coordinator, so it has 3 partitions, numbered 1 and 2 for
            // the agents in list order and 3 for the coordinator. s2 runs only on a2, and s3 only
            // on the coordinator, so each of those has 1 partition.
            var partitions = ClusterScenario.Coordinator.createScenarioPartitions(agents, groups, list("s1", "s3"), "cord", targets.ResultValue);
            Assert.Equal((1, 3), (partitions["a1"]["s1"].CurrentPartition, partitions["a1"]["s1"].AllPartitions));
            Assert.Equal((2, 3), (partitions["a2"]["s1"].CurrentPartition, partitions["a2"]["s1"].AllPartitions));
            Assert.Equal((3, 3), (partitions["cord"]["s1"].CurrentPartition, partitions["cord"]["s1"].AllPartitions));
            Assert.Equal((1, 1), (partitions["a2"]["s2"].CurrentPartition, partitions["a2"]["s2"].AllPartitions));
            Assert.Equal((1, 1), (partitions["cord"]["s3"].CurrentPartition, partitions["cord"]["s3"].AllPartitions));
            // Group A does not list s2, so a1 gets no partition of it.
            Assert.False(partitions["a1"].ContainsKey("s2"));
        }

        [Fact]
        public void a_target_that_no_scenario_has_is_a_scenario_error()
        {
            var settings = clusterSettings(groups, list("missing"));
            var args = new Contracts.AgentsSessionArgs(sessionArgs(settings), groups, null);
            // The coordinator's only target, missing, matches none of the registered scenarios, so
            // the result is an error that names it.
            var result = ClusterScenario.Coordinator.getClusterTargetScenarios(sessionArgs(settings), args, list(agent("a1", "A")), scenarios("s1"));
            Assert.True(result.IsError);
            Assert.Contains("missing", result.ErrorValue.Message);
        }

        [Fact]
        public void cluster_scaling_multiplies_every_count_and_rate_by_the_nodes()
        {
            var sec = TimeSpan.FromSeconds(1);
            var sims = new[]
            {
                LoadSimulation.NewRampingConstant(2, sec), LoadSimulation.NewKeepConstant(2, sec), LoadSimulation.NewRampingInject(2, sec, sec),
                LoadSimulation.NewInject(2, sec, sec), LoadSimulation.NewInjectRandom(2, 3, sec, sec), LoadSimulation.NewIterationsForConstant(2, 7),
                LoadSimulation.NewIterationsForInject(2, sec, 7)
            };
            var scn = scenarios("s1").Head;
            // Every field of the scenario record is copied except its load simulations, which
            // become the seven above with the other props fields left null or zero.
            var withSims = new DomainTypes.Scenario(scn.scenarioName, scn.scenarioInit, scn.targetScenarios, scn.warmUpDuration,
                list(sims.Select(x => new DomainTypes.LoadSimulationProps(x, null, null, 0, 0, null)).ToArray()), scn.timeout, scn.minWaitTime,
                scn.maxWaitTime, scn.enabledTrace, scn.verboseLogging, scn.enabled, scn.isAddOnlyScenario, scn.sendStatsInterval,
                scn.customSettings, scn.sinks, scn.scenarioClean, scn.run);

            // The node count function gives 3 for every scenario name.
            var scaled = ClusterScenario.Coordinator.updateLoadSimulationsForCluster(
                Microsoft.FSharp.Core.FuncConvert.FromFunc((string name) => 3), list(withSims)).Head.loadSimulations.Select(x => x.simulation).ToArray();

            // Each copy count and rate is multiplied by 3, so 2 becomes 6 and InjectRandom's 2 to
            // 3 becomes 6 to 9. The iteration counts stay at 7.
            Assert.Equal(6, ((LoadSimulation.RampingConstant)scaled[0]).copies);
            Assert.Equal(6, ((LoadSimulation.KeepConstant)scaled[1]).copies);
            Assert.Equal(6, ((LoadSimulation.RampingInject)scaled[2]).rate);
            Assert.Equal(6, ((LoadSimulation.Inject)scaled[3]).rate);
            Assert.Equal((6, 9), (((LoadSimulation.InjectRandom)scaled[4]).minRate, ((LoadSimulation.InjectRandom)scaled[4]).maxRate));
            Assert.Equal((6, 7), (((LoadSimulation.IterationsForConstant)scaled[5]).copies, ((LoadSimulation.IterationsForConstant)scaled[5]).iterations));
            Assert.Equal((6, 7), (((LoadSimulation.IterationsForInject)scaled[6]).rate, ((LoadSimulation.IterationsForInject)scaled[6]).iterations));
        }

        [Fact]
        public void an_agent_group_is_checked_against_the_configured_groups()
        {
            var agents = new ManualAgentSettings(groups);
            // A configured group comes back as the result.
            Assert.Equal("A", NBomber.Domain.Cluster.Agent.Validation.validate(agents, Microsoft.FSharp.Core.FSharpOption<string>.Some("A")).ResultValue);

            // A group of only whitespace counts as empty.
            var empty = NBomber.Domain.Cluster.Agent.Validation.validate(agents, Microsoft.FSharp.Core.FSharpOption<string>.Some(" "));
            Assert.True(((NBomber.Errors.AppError.Cluster)empty.ErrorValue).error.IsAgentGroupEmpty);

            // C is not among the configured groups A and B.
            var unknown = NBomber.Domain.Cluster.Agent.Validation.validate(agents, Microsoft.FSharp.Core.FSharpOption<string>.Some("C"));
            Assert.True(((NBomber.Errors.AppError.Cluster)unknown.ErrorValue).error.IsAgentGroupNotFound);
        }
    }
}
