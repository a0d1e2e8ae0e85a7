/*
 * Runs a whole coordinator session in process, with two agents from Agents.cs or none, all on the
 * same NATS fixture and cluster c1. The three scenarios write to shared dictionaries, which every
 * node in the process fills, recording ok iterations per scenario in warm-up and in bombing and
 * the time of each operation's first iteration. The tests compare these counts with the
 * coordinator's merged final stats. runCoordinator also listens on the agents' topic and queues
 * every command published to the agents, so the tests can check what was or was not asked of them.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NBomber.Configuration;
using NBomber.Contracts;
using NBomber.Contracts.Stats;
using NBomber.Domain;
using NBomber.DomainServices.Cluster.Coordinator;
using NBomber.Infra;
using Xunit;
using static LoadCluster.Tests.Cluster;
using static NBomber.Contracts.Cluster;
using Step = NBomber.FSharp.Step;
using Response = NBomber.FSharp.Response;
using Scn = NBomber.FSharp.Scenario;

namespace LoadCluster.Tests
{
    public class CoordinatorTests : IClassFixture<Nats>
    {
        private readonly Nats nats;
        public CoordinatorTests(Nats nats) => this.nats = nats;

        /// <summary>The ok iterations of each scenario on every node of the test, in bombing and in
        /// warm-up, and when each operation's first iteration came.</summary>
        private readonly ConcurrentDictionary<string, int> done = new(), warmed = new();
        /// <summary>
        /// xUnit makes a new instance for each test, so these counts and times start empty in every
        /// test.
        /// </summary>
        private readonly ConcurrentDictionary<OperationType, DateTime> first = new();

        private ScenarioProps scenario(string name, Func<ScenarioProps, ScenarioProps> warmUp) =>
            Scn.withLoadSimulations(warmUp(Scn.create(name, async ctx =>
            {
                var res = await Step.run("step", ctx, async () => { await Task.Delay(50); return Response.ok("200", 10); });
                // The step takes at least 50 ms. The current operation read from the context
                // decides whether the iteration counts as bombing or warm-up, and TryAdd keeps
                // only the earliest time of each operation.
                var operation = ((ScenarioContext.uv)ctx)._scnActor._currentOperation;
                (operation == OperationType.Bombing ? done : warmed).AddOrUpdate(name, 1, (_, n) => n + 1);
                first.TryAdd(operation, DateTime.UtcNow);
                return res;
            })), LoadSimulation.NewKeepConstant(2, TimeSpan.FromSeconds(6)));

        /// <summary>
        /// Every node registers the same three scenarios; s1 and s2 warm up for 300 ms and s3 has
        /// no warm-up.
        /// </summary>
        private ScenarioProps[] all() => new[]
        {
            scenario("s1", x => Scn.withWarmUpDuration(TimeSpan.FromMilliseconds(300), x)),
            scenario("s2", x => Scn.withWarmUpDuration(TimeSpan.FromMilliseconds(300), x)),
            scenario("s3", Scn.withoutWarmUp)
        };

        private static readonly FSharpList<AgentGroupSettings> groups =
            list(new AgentGroupSettings("A", list("s1")), new AgentGroupSettings("B", list("s1", "s2")));

        /// <summary>
        /// Only the given expressions are set, as the ok request and ok latency checks, and every
        /// other field is null.
        /// </summary>
        private static ThresholdSetting threshold(string okRequest = null, string okLatency = null) =>
            new(okRequest == null ? null : FSharpOption<string>.Some(okRequest), null, okLatency == null ? null : FSharpOption<string>.Some(okLatency),
                null, null, null, null, null, null);

        /// <summary>A coordinator as the runner joins it, with its NATS listener on the agents' topic.</summary>
        private Task<FSharpResult<CordSessionResult<FSharpList<DomainTypes.Scenario>, NBomber.Contracts.Internal.NodeSessionResult>, NBomber.Errors.IFault>>
            runCoordinator(int agentsCount, FSharpList<string> cordTargets, string reportFolder, ConcurrentQueue<AgentCommand> toAgents)
        {
            var listener = nats.Connect();
            // The flush completes the subscription before the session starts publishing, so no
            // command to the agents is missed.
            listener.SubscribeAsync(CordClient.createSettings("c1", "").AgentsTopic, (_, e) => toAgents.Enqueue(MsgPack.deserialize<Message<AgentCommand>>(e.Message.Data).Payload));
            listener.Flush();
            var settings = clusterSettings(groups, cordTargets);
            // Both thresholds are on s1: the p95 latency check is loose enough to pass, and the
            // RPS check is far beyond what 50 ms steps can reach, so it fails.
            var thresholds = MapModule.OfArray(new[] { Tuple.Create("s1", list(threshold(okLatency: "p95 < 10000"), threshold(okRequest: "RPS > 100000"))) });
            // The coordinator's log file goes in the report folder, and all three scenarios are
            // listed with a 1 s interval and the default report formats.
            var cordArgs = new SessionArgs(new TestInfo("cord-session", "suite", "test", "c1", DateTime.UtcNow), settings, new RunSettings(FSharpOption<LoadTimeLoggerOptions>.Some(new LoadTimeLoggerOptions(FSharpOption<string>.Some(Path.Combine(reportFolder, "log.txt"))))),
                list("s1", "s2", "s3"), MapModule.Empty<string, ScenarioPartition>(), TimeSpan.FromSeconds(1), reportFolder,
                NBomber.Constants.DefaultReportFormats, thresholds);
            var dep = Engine.dep();
            var client = new CordClient.NatsCordClient(CordClient.createSettings("c1", "cord-session"), nats.Connect());
            client.Init();
            var nodeInfo = Cluster.nodeInfo(NodeType.Coordinator);
            var cord = new CordHost.CordHostData(CordHost.validateLocalDevCluster(nodeInfo.MachineName), nodeInfo, dep);
            var registered = ScenarioModule.createScenarios(ListModule.OfArray(all())).ResultValue;
            // agentsCount is the count given by the test, and the partitions passed in are empty.
            // The tests check the session that results.
            return cord.RunSession(new CordHost.CordHostSettings(cordArgs, client, registered, false, agentsCount),
                new AgentsSessionArgs(cordArgs, groups, MapModule.Empty<string, FSharpMap<string, ScenarioPartition>>()));
        }

        [Fact]
        public async Task a_coordinator_runs_a_session_with_two_agent_groups_and_merges_their_stats()
        {
            using var agentA = new Agent(nats, "A", all());
            using var agentB = new Agent(nats, "B", all());
            var folder = Path.Combine(Path.GetTempPath(), "loadcluster-tests", Guid.NewGuid().ToString("N"));

            // Two agents take part, and the coordinator's own targets are s1 and s3.
            var result = await runCoordinator(2, list("s1", "s3"), folder, new ConcurrentQueue<AgentCommand>());

            Assert.True(result.IsOk, result.IsError ? result.ErrorValue.Message : "");
            var session = result.ResultValue.SessionResult;
            var stats = session.FinalStats;
            // s1 runs on both agents and the coordinator, s2 on agent B, s3 on the coordinator
            Assert.Equal(new[] { "s1", "s2", "s3" }, stats.ScenarioStats.Select(x => x.ScenarioName).OrderBy(x => x));
            foreach (var scn in stats.ScenarioStats)
                Assert.Equal(done[scn.ScenarioName], scn.OkCount);
            // s1 runs on three nodes and s3 only on the coordinator, for the same 6 s, so s1 has
            // more ok iterations.
            Assert.True(done["s1"] > done["s3"]);
            Assert.Equal(stats.ScenarioStats.Sum(x => x.OkCount), stats.AllOkCount);
            // only the scenarios with a warm-up are warmed up, and the coordinator waits on s2 (agent B's) for its 300 ms alone
            Assert.Equal(new[] { "s1", "s2" }, warmed.Keys.OrderBy(x => x));
            // The first bombing iteration has to come no later than 4.5 s after the first warm-up
            // one.
            Assert.InRange(first[OperationType.Bombing] - first[OperationType.WarmUp], TimeSpan.Zero, TimeSpan.FromSeconds(4.5));
            // the merged load simulation is the cluster's: s1's 2 copies on 3 nodes, s2's on agent B alone
            Assert.Equal(new LoadSimulationStats("keep_constant", 6), stats.ScenarioStats.Single(x => x.ScenarioName == "s1").LoadSimulationStats);
            Assert.Equal(new LoadSimulationStats("keep_constant", 2), stats.ScenarioStats.Single(x => x.ScenarioName == "s2").LoadSimulationStats);

            // realtime stats of s2, which only agent B runs, came through the coordinator's stream
            Assert.Contains(session.TimeLineHistory, x => x.ScenarioStats.Any(s => s.ScenarioName == "s2" && s.OkCount > 0
                && s.LoadSimulationStats.Equals(new LoadSimulationStats("keep_constant", 2))));

            Assert.Equal(2, stats.Thresholds.Length);
            Assert.False(stats.Thresholds.Single(x => x.CheckExpression.Contains("p95")).IsFailed);
            Assert.True(stats.Thresholds.Single(x => x.CheckExpression.Contains("RPS")).IsFailed);

            // There are four report files, and each names s2, so agent B's stats reached every
            // report.
            Assert.Equal(4, stats.ReportFiles.Length);
            Assert.All(stats.ReportFiles, x => Assert.Contains("s2", File.ReadAllText(x.FilePath)));
            // Both agents' sessions must also end within 10 s once the coordinator is done.
            await agentA.Host.SessionTask.WaitAsync(TimeSpan.FromSeconds(10));
            await agentB.Host.SessionTask.WaitAsync(TimeSpan.FromSeconds(10));
        }

        [Fact]
        public async Task with_no_agents_the_coordinator_runs_alone_and_never_asks_them()
        {
            var toAgents = new ConcurrentQueue<AgentCommand>();
            // With no agents and only s3 as a target, the coordinator runs s3 by itself.
            var result = await runCoordinator(0, list("s3"), Path.Combine(Path.GetTempPath(), "loadcluster-tests", Guid.NewGuid().ToString("N")), toAgents);

            Assert.True(result.IsOk, result.IsError ? result.ErrorValue.Message : "");
            Assert.Equal(done["s3"], result.ResultValue.SessionResult.FinalStats.ScenarioStats.Single(x => x.ScenarioName == "s3").OkCount);
            // Other commands may still go out on the agents' topic; the check is only that no node
            // info or stats were requested.
            Assert.DoesNotContain(toAgents, x => x.IsGetNodeInfo || x.IsGetRealtimeStats || x.IsGetFinalStats);
        }

        [Fact]
        public async Task a_target_scenario_that_no_node_has_gives_the_scenario_error_and_no_session()
        {
            var toAgents = new ConcurrentQueue<AgentCommand>();
            // The report folder is never used, because the run fails on its targets before a
            // session starts.
            var result = await runCoordinator(0, list("missing"), "unused", toAgents);

            Assert.True(result.IsError);
            Assert.IsAssignableFrom<NBomber.Errors.ScenarioError>(result.ErrorValue);
            Assert.Contains("missing", result.ErrorValue.Message);
            // This gives any late publish time to arrive before the empty check.
            await Task.Delay(300);
            Assert.Empty(toAgents);
        }
    }
}
