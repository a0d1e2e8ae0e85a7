/*
 * Runs ClusterRunner with the example agent and coordinator configs. One test shows that a bad
 * licence key stops the run. The other starts an agent and a coordinator against the fixture's
 * nats-server and checks the session the coordinator finishes. example() writes the fixture's
 * server URL into each loaded config.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using NBomber.Configuration;
using NBomber.Contracts;
using NBomber.DomainServices.Runners;
using Xunit;

namespace LoadCluster.Tests
{
    public class RunnerTests : IClassFixture<Nats>
    {
        private readonly Nats nats;
        public RunnerTests(Nats nats) => this.nats = nats;

        /// <summary>
        /// Example configs four directories up from the test binary's folder.
        /// </summary>
        private static readonly string examples = Path.Combine(AppContext.BaseDirectory, "../../../../examples/ClusterExample");
        /// <summary>
        /// The example program's orders scenario, shared by every run here.
        /// </summary>
        private static readonly FSharpList<ScenarioProps> scenarios = ListModule.OfArray(new[] { ClusterExample.Program.orders() });

        private static NBomber.Errors.LicenseError refused(string licenseKey)
        {
            // the config's NATS URL points where no server is: a start would fail there, not at the licence
            var config = File.ReadAllText(Path.Combine(examples, "agent.json"))
                .Replace("\"LicenseKey\": \"\"", $"\"LicenseKey\": \"{licenseKey}\"").Replace("4222", "1");
            // The edited config goes to a temp file because ClusterRunner.run takes a path.
            var path = Path.GetTempFileName();
            File.WriteAllText(path, config);
            // Blocks on the result; the asserts expect a licence error, unwrapped as in
            // LicenseTests.
            var result = ClusterRunner.run(scenarios, path, CancellationToken.None).Result;
            Assert.True(result.IsError);
            return (NBomber.Errors.LicenseError)((NBomber.Errors.AppError.License)result.ErrorValue).error;
        }

        [Fact]
        public void the_runner_stops_at_the_licence_check()
        {
            Assert.True(refused("").IsLicenseEmpty);
            Assert.True(refused("not-a-licence-key").IsInvalidFormat);
        }

        private NBomberConfig example(string file)
        {
            // Loads the example config and rebuilds it with the URL swapped for the fixture's
            // nats-server, keeping every other setting.
            var c = ClusterRunner.loadConfig(Path.Combine(examples, file));
            var cs = c.ClusterSettings;
            return new NBomberConfig(c.TestSuite, c.TestName, new ClusterSettings(cs.NodeType, cs.ClusterId, nats.Url, cs.AgentGroup, cs.AgentsCount,
                cs.AgentGroups, cs.CoordinatorTargetScenarios, cs.DefaultSettings), c.Thresholds, c.LicenseKey);
        }

        [Fact]
        public async Task behind_the_check_the_example_configs_run_an_agent_and_a_coordinator_to_a_complete_session()
        {
            using var stopAgent = new CancellationTokenSource();
            // The agent runs on a pool thread until stopAgent is cancelled, while the coordinator
            // runs one session to the end.
            var agent = Task.Run(() => ClusterRunner.startNode(scenarios, example("agent.json"), stopAgent.Token));

            var coordinator = await ClusterRunner.startNode(scenarios, example("coordinator.json"), CancellationToken.None);

            Assert.True(coordinator.IsOk, coordinator.IsError ? coordinator.ErrorValue.Message : "");
            // One session, with one scenario whose steps are open then price.
            var stats = coordinator.ResultValue.Single().FinalStats;
            var orders = stats.ScenarioStats.Single();
            Assert.Equal(new[] { "open", "price" }, orders.StepStats.Select(x => x.StepName));
            Assert.True(orders.OkCount > 0 && orders.FailCount == 0);
            // Two thresholds come back, and none has failed.
            Assert.Equal(2, stats.Thresholds.Length);
            Assert.All(stats.Thresholds, x => Assert.False(x.IsFailed));

            // Waits a second before cancelling the agent, then awaits it.
            await Task.Delay(1000);
            stopAgent.Cancel();
            var served = await agent;
            var session = Assert.Single(served.ResultValue);
            // The agent's own ok count is positive and strictly below the coordinator's.
            Assert.True(session.FinalStats.AllOkCount > 0 && session.FinalStats.AllOkCount < orders.OkCount);
        }
    }
}
