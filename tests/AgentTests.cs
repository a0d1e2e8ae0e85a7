/*
 * Drives one in-process agent node over NATS with a coordinator client, so each test plays the
 * coordinator's side of a session by hand. The usual order is StartNewSession, StartInit,
 * WaitOnAgentsInit, then optionally StartWarmUp and WaitOnAllAgentsReady, then StartBombing,
 * StopBombing, GetFinalStats and StopSession. The checks cover the stats the agent reports, the
 * commands it refuses, and the errors it logs. coordinator builds the client and the StartInit
 * arguments. bombing and finalStats cover the first and last halves of a session for the stop
 * tests. sendCluster publishes cluster commands as if a node had sent them.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NBomber;
using NBomber.Configuration;
using NBomber.Contracts;
using NBomber.Contracts.Stats;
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
    public class AgentTests : IClassFixture<Nats>
    {
        private readonly Nats nats;
        public AgentTests(Nats nats) => this.nats = nats;

        /// <summary>
        /// The optional before hook runs at the start of every iteration, before the step. The step
        /// waits 20 ms, and there are 2 KeepConstant copies for the given time after a 300 ms
        /// warm-up. So each copy does at most about 50 iterations a second.
        /// </summary>
        private static ScenarioProps scenario(string name, TimeSpan during, Func<IScenarioContext, Task> before = null) =>
            Scn.withLoadSimulations(Scn.withWarmUpDuration(TimeSpan.FromMilliseconds(300), Scn.create(name, async ctx =>
            {
                if (before != null) await before(ctx);
                return await Step.run("step", ctx, async () => { await Task.Delay(20); return Response.ok("200", 10); });
            })), LoadSimulation.NewKeepConstant(2, during));

        /// <summary>
        /// Only group A is configured, with s1 and s2, so an agent of any other group fails the
        /// StartInit group check.
        /// </summary>
        private static readonly FSharpList<AgentGroupSettings> groups = list(new AgentGroupSettings("A", list("s1", "s2")));

        /// <summary>The coordinator's client, and the StartInit args for the given agents' partitions.</summary>
        private (CordClient.ICordClient client, AgentsSessionArgs args) coordinator(string sessionId, params Agent[] agents)
        {
            // The session id goes into the client settings and the reset, so the commands this
            // client publishes carry it.
            var client = new CordClient.NatsCordClient(CordClient.createSettings("c1", sessionId), nats.Connect());
            client.Init();
            client.ResetSession(Engine.dep(), sessionId);
            // Every given agent gets s1 and s2 as partition 1 of 1, so each agent runs the full
            // load of both scenarios.
            var partitions = MapModule.OfSeq(agents.Select(a => Tuple.Create(a.Id,
                MapModule.OfArray(new[] { Tuple.Create("s1", new ScenarioPartition(1, 1)), Tuple.Create("s2", new ScenarioPartition(1, 1)) }))));
            var sa = sessionArgs(clusterSettings(groups, FSharpList<string>.Empty));
            // This rebuilds the shared helper's arguments with this test's session id in the test
            // info and 1 s in place of the helper's 5 s interval.
            var args = new SessionArgs(new TestInfo(sessionId, "suite", "test", "c1", DateTime.UtcNow), sa.ClusterSettings, sa.RunSettings, sa.AllScenarios,
                sa.ScenarioPartitions, TimeSpan.FromSeconds(1), sa.ReportFolder, sa.ReportFormats, sa.Thresholds);
            return (client, new AgentsSessionArgs(args, groups, partitions));
        }

        /// <summary>
        /// Awaits an F# result and fails the test when it is an error, using the fault's message as
        /// the assertion text.
        /// </summary>
        private static async Task ok<T>(Task<FSharpResult<T, Errors.IFault>> call)
        {
            var result = await call;
            Assert.True(result.IsOk, result.IsError ? result.ErrorValue.Message : "");
        }

        [Fact]
        public async Task an_agent_runs_a_whole_session_driven_by_the_coordinator_client()
        {
            using var agent = new Agent(nats, "A", scenario("s1", TimeSpan.FromSeconds(3)), scenario("s2", TimeSpan.FromSeconds(3)));
            var (cord, args) = coordinator("session-1", agent);
            using var _ = cord;

            // Assert.Single holds only if no other agent answers on cluster c1 while this test
            // runs.
            var found = await cord.GetAvailableAgents(Constants.Cluster.RESPONSE_TIMEOUT);
            var info = Assert.Single(found.ResultValue);
            Assert.Equal((agent.Id, "A"), (info.AgentId, info.AgentGroup));

            // StartNewSession has to come before StartInit; the next test shows commands for a
            // session the agent has not started being refused.
            await ok(cord.PublishAgentCommand(AgentCommand.NewStartNewSession("session-1")));
            await ok(cord.PublishAgentCommand(AgentCommand.NewStartInit(args)));
            await ok(cord.WaitOnAgentsInit(found.ResultValue));
            await ok(cord.PublishAgentCommand(AgentCommand.StartWarmUp));
            // The warm-up lasts 300 ms, and the wait that follows blocks until the agent reports
            // it ready again.
            await Task.Delay(200);
            await ok(cord.WaitOnAllAgentsReady(found.ResultValue, Constants.TEN_SEC));
            await ok(cord.PublishAgentCommand(AgentCommand.StartBombing));
            // Bombing runs for 1.5 s before the realtime query, so both scenarios have ok
            // iterations to report.
            await Task.Delay(1500);

            var realtime = await cord.GetRealtimeStats(info, TimeSpan.FromSeconds(1), Constants.Cluster.RESPONSE_TIMEOUT);
            Assert.Equal(new[] { "s1", "s2" }, realtime.ResultValue.RealtimeStats.Value.Select(x => x.ScenarioName));
            Assert.True(realtime.ResultValue.RealtimeStats.Value.All(x => x.OkCount > 0));

            // The scenarios last 3 s, so this wait returns once bombing ends by itself, within the
            // 10 s limit.
            await ok(cord.WaitOnAllAgentsReady(found.ResultValue, Constants.TEN_SEC));
            await ok(cord.PublishAgentCommand(AgentCommand.StopBombing));
            var final = await cord.GetFinalStats(info, Constants.Cluster.RESPONSE_TIMEOUT);
            Assert.True(final.IsOk);
            var s1 = final.ResultValue.ScenarioStats.Single(x => x.ScenarioName == "s1");
            // Two copies over 3 s, with each iteration taking at least 20 ms, give at most about
            // 300 ok iterations; the range from 20 to 400 leaves room for timer slack.
            Assert.InRange(s1.OkCount, 20, 400);
            // A scenario with a single step has the same ok count as that step's requests.
            Assert.Equal(s1.OkCount, s1.StepStats.Single().Ok.Request.Count);
            Assert.Equal(final.ResultValue.ScenarioStats.Sum(x => x.OkCount), final.ResultValue.AllOkCount);

            await ok(cord.PublishAgentCommand(AgentCommand.StopSession));
            // StopSession lets the host's session task end; the result the host holds has to match
            // what the coordinator was sent.
            var result = await agent.Host.SessionTask.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(final.ResultValue.AllOkCount, result.FinalStats.AllOkCount);
            Assert.Empty(agent.Log.Errors);
        }

        [Fact]
        public async Task commands_of_another_session_or_for_another_group_are_refused()
        {
            // The agent is in group B, which the StartInit arguments (group A only) do not list.
            using var agent = new Agent(nats, "B", scenario("s1", TimeSpan.FromSeconds(1)));
            var (cord, args) = coordinator("session-2", agent);
            using var _ = cord;
            var found = await cord.GetAvailableAgents(Constants.Cluster.RESPONSE_TIMEOUT);
            Assert.Single(found.ResultValue);

            // no StartNewSession yet: the agent's session id is another one
            await ok(cord.PublishAgentCommand(AgentCommand.StartBombing));
            await ok(cord.PublishAgentCommand(AgentCommand.NewStartNewSession("session-2")));
            // group B is not in the request's agent groups
            await ok(cord.PublishAgentCommand(AgentCommand.NewStartInit(args)));
            // This gives the agent time to handle and log both refusals before the log is read.
            await Task.Delay(500);

            Assert.True(agent.Log.Has("different session id"));
            Assert.True(agent.Log.Has("AgentGroup doesn't match: B"));
            // Since both commands were refused, the agent never started an operation and still
            // reports None.
            Assert.Equal(OperationType.None, (await cord.GetAvailableAgents(Constants.Cluster.RESPONSE_TIMEOUT)).ResultValue.Single().NodeInfo.CurrentOperation);
        }

        /// <summary>A session that bombs for 20 s on the agent, after init.</summary>
        private async Task<(CordClient.ICordClient cord, FSharpList<AgentNodeInfo> agents)> bombing(string sessionId, Agent agent)
        {
            // Unlike the first test, this skips warm-up and goes from init straight to bombing;
            // the 500 ms delay lets bombing get under way.
            var (cord, args) = coordinator(sessionId, agent);
            var found = (await cord.GetAvailableAgents(Constants.Cluster.RESPONSE_TIMEOUT)).ResultValue;
            await ok(cord.PublishAgentCommand(AgentCommand.NewStartNewSession(sessionId)));
            await ok(cord.PublishAgentCommand(AgentCommand.NewStartInit(args)));
            await ok(cord.WaitOnAgentsInit(found));
            await ok(cord.PublishAgentCommand(AgentCommand.StartBombing));
            await Task.Delay(500);
            return (cord, found);
        }

        /// <summary>
        /// The 10 s ready-wait succeeds only if bombing has ended, by a stop or by the scenarios'
        /// own duration, before StopBombing. Final stats are read from the first agent, so the list
        /// must not be empty.
        /// </summary>
        private static async Task<ScenarioStats[]> finalStats(CordClient.ICordClient cord, FSharpList<AgentNodeInfo> agents)
        {
            await ok(cord.WaitOnAllAgentsReady(agents, Constants.TEN_SEC));
            await ok(cord.PublishAgentCommand(AgentCommand.StopBombing));
            return (await cord.GetFinalStats(agents.Head, Constants.Cluster.RESPONSE_TIMEOUT)).ResultValue.ScenarioStats;
        }

        /// <summary>
        /// The settings here, with a blank session id, only supply cluster c1's topic. The headers
        /// carry the given session id and this client's id, so the agent takes the command as one
        /// for its session.
        /// </summary>
        private async Task sendCluster(CordClient.ICordClient cord, string sessionId, ClusterCommand command) =>
            await ok(cord.Reply(CordClient.createSettings("c1", "").ClusterTopic, new Message<ClusterCommand>(MessageHeadersModule.gen(sessionId, cord.ClientId), command)));

        [Fact]
        public async Task stop_scenario_and_stop_test_from_the_cluster_reach_the_agents_test_host()
        {
            // At 20 s, the scenarios outlast every wait in the test, so only the stop commands can
            // end them early.
            var twenty = TimeSpan.FromSeconds(20);
            using var agent = new Agent(nats, "A", scenario("s1", twenty), scenario("s2", twenty));
            var (cord, agents) = await bombing("session-3", agent);
            using var _ = cord;

            // the agent is busy bombing: each wait for it to be ready ends after its response wait
            var second = TimeSpan.FromSeconds(1);
            var busy = await cord.WaitOnAllAgentsReady(agents, second, second, second).WaitAsync(TimeSpan.FromSeconds(8));
            Assert.True(busy.IsError);
            // s1 stops about 1 s before StopTest stops s2. So s1's duration comes out shorter, and
            // s2 stays well under its 20 s.
            await sendCluster(cord, "session-3", ClusterCommand.NewStopScenario("s1", "why"));
            await Task.Delay(1000);
            await sendCluster(cord, "session-3", ClusterCommand.NewStopTest("done"));
            var stats = await finalStats(cord, agents);

            var (s1, s2) = (stats.Single(x => x.ScenarioName == "s1").Duration, stats.Single(x => x.ScenarioName == "s2").Duration);
            Assert.True(s1 < s2, $"{s1} {s2}");
            Assert.True(s2 < TimeSpan.FromSeconds(10), $"{s2}");
        }

        [Fact]
        public async Task a_scenarios_stop_current_test_on_the_agent_goes_out_as_a_cluster_command()
        {
            var iterations = 0;
            // Both copies run the hook at once, so the counter is incremented atomically, and the
            // equality check fires StopCurrentTest exactly once, on the 20th iteration.
            using var agent = new Agent(nats, "A", scenario("s1", TimeSpan.FromSeconds(20), ctx =>
            {
                if (Interlocked.Increment(ref iterations) == 20) ctx.StopCurrentTest("enough");
                return Task.CompletedTask;
            }));
            // A separate connection listens on the cluster topic and decodes each MessagePack
            // message's payload, recording what the agent sends out.
            var sent = new System.Collections.Concurrent.ConcurrentQueue<ClusterCommand>();
            using var listener = nats.Connect();
            using var sub = listener.SubscribeAsync(CordClient.createSettings("c1", "").ClusterTopic,
                (_, e) => sent.Enqueue(MsgPack.deserialize<Message<ClusterCommand>>(e.Message.Data).Payload));
            var (cord, agents) = await bombing("session-4", agent);
            using var _ = cord;

            var stats = await finalStats(cord, agents);
            // A duration under 10 s shows the 20 s scenario was cut short by its own stop.
            Assert.True(stats.Single().Duration < TimeSpan.FromSeconds(10));
            Assert.Contains(sent, x => x is ClusterCommand.StopTest stop && stop.reason == "enough");
        }
    }
}
