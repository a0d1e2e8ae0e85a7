/*
 * Runs the coordinator's side of a cluster over a NATS connection: it sends commands to the
 * agents, finds idle agents, waits until given agents report idle, and asks single agents for
 * realtime or final stats. createSettings derives the topic names from a cluster id and a fresh
 * client id, and NatsCordClient uses them together with the connection it is given. ResetSession
 * must come before the other calls, since the session id it stores goes into every message header
 * and the dependency it stores is used for logging. Replies arrive on a response topic named in
 * the headers of each request. Most operations run their attempts through Retry.retryDuring and
 * turn any exception into a CommunicationError result rather than throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NATS.Client;
using static NBomber.Contracts.Cluster;
using NBomber.Contracts.Stats;
using NBomber.Extensions.Internal;
using NBomber.Infra;
using static NBomber.Infra.Operation;

namespace NBomber.DomainServices.Cluster.Coordinator
{
    internal static partial class CordClient
    {
        /// <summary>
        /// Operations the coordinator needs from its messaging client; Init and ResetSession set up
        /// the subscriptions and session state that the other members rely on.
        /// </summary>
        internal interface ICordClient : IDisposable
        {
            IConnection Connection { get; }
            string ClientId { get; }

            void Init();
            void ResetSession(IGlobalDependency dep, string sessionId);

            Task<FSharpResult<Unit, Errors.IFault>> Reply<T>(string topic, T payload);
            Task<FSharpResult<Unit, Errors.IFault>> PublishAgentCommand(AgentCommand command);
            Task<FSharpResult<FSharpList<AgentNodeInfo>, Errors.IFault>> GetAvailableAgents(TimeSpan timeout);
            /// <summary>
            /// When responseWait is null there is no overall deadline, and only an agent falling
            /// silent can end the wait early.
            /// </summary>
            Task<FSharpResult<Unit, Errors.IFault>> WaitOnAgentsInit(FSharpList<AgentNodeInfo> agents, TimeSpan? responseWait = null);
            Task<FSharpResult<Unit, Errors.IFault>> WaitOnAllAgentsReady(FSharpList<AgentNodeInfo> agents, TimeSpan timeout, TimeSpan retryDelay, TimeSpan responseWait);
            Task<FSharpResult<Unit, Errors.IFault>> WaitOnAllAgentsReady(FSharpList<AgentNodeInfo> agents, TimeSpan timeout);
            Task<FSharpResult<AgentRealtimeStats, Errors.IFault>> GetRealtimeStats(AgentNodeInfo agent, TimeSpan duration, TimeSpan timeout);
            Task<FSharpResult<NodeStats, Errors.IFault>> GetFinalStats(AgentNodeInfo agent, TimeSpan timeout);
        }

        /// <summary>
        /// Immutable set of names for one coordinator: its client id, the session id and the topics
        /// it talks on.
        /// </summary>
        internal sealed class NatsCordSettings
        {
            internal NatsCordSettings(string clientId, string sessionId, string agentsTopic, string statsTopic, string clusterTopic)
            {
                ClientId = clientId;
                SessionId = sessionId;
                AgentsTopic = agentsTopic;
                StatsTopic = statsTopic;
                ClusterTopic = clusterTopic;
            }

            internal string ClientId { get; }
            internal string SessionId { get; }
            internal string AgentsTopic { get; }
            internal string StatsTopic { get; }
            internal string ClusterTopic { get; }
        }

        [Serializable]
        internal partial class NatsCordClient : ICordClient
        {
            private readonly NatsCordSettings settings;
            private readonly IConnection natsClient;

            /// <summary>
            /// Both stay null until ResetSession is called; message headers read _sessionId and
            /// every log call reads _dep.
            /// </summary>
            private string _sessionId;
            private IGlobalDependency _dep;

            public NatsCordClient(NatsCordSettings settings, IConnection natsClient)
            {
                this.settings = settings;
                this.natsClient = natsClient;
            }

            /// <summary>
            /// Subscribes to the cluster topic and to a subject equal to this client's id, and only
            /// logs what arrives on them. Each call adds two more subscriptions, so calling Init
            /// twice makes every message be logged twice.
            /// </summary>
            internal void subscribeOnTopics()
            {
                var sub = natsClient.SubscribeAsync(settings.ClusterTopic, (sender, args) =>
                {
                    LogExt.LogInfoMsg(_dep, $"client <{settings.ClientId}> received command from Agent");
                    LogExt.LogInfoMsg(_dep, $"topic: {args.Message.Subject}");
                    LogExt.LogInfoMsg(_dep, $"payload: {MsgPack.deserializeToJson(args.Message.Data)}");
                });

                var sub2 = natsClient.SubscribeAsync(settings.ClientId, (_, args) =>
                {
                    LogExt.LogInfoMsg(_dep, $"client <{settings.ClientId}> received command from Agent");
                    LogExt.LogInfoMsg(_dep, $"topic: {args.Message.Subject}");
                    LogExt.LogInfoMsg(_dep, $"payload: {MsgPack.deserializeToJson(args.Message.Data)}");
                });
                _subscriptions.AddRange(new[] { sub, sub2 });
            }

            /// <summary>
            /// Every subscription made by subscribeOnTopics; Dispose unsubscribes them and leaves
            /// the connection itself open.
            /// </summary>
            private readonly List<IAsyncSubscription> _subscriptions = new();

            public void Dispose()
            {
                foreach (var subscription in _subscriptions) subscription.Unsubscribe();
            }

            public IConnection Connection => natsClient;
            public string ClientId => settings.ClientId;

            public void Init()
            {
                subscribeOnTopics();
            }

            /// <summary>
            /// Replaces the dependency and session id used from now on. A session id is read when
            /// headers are built, so requests already running keep the id they started with.
            /// </summary>
            public void ResetSession(IGlobalDependency dep, string sessionId)
            {
                _dep = dep;
                _sessionId = sessionId;
            }

            /// <summary>
            /// Publishes without waiting for any answer and returns a task that has already
            /// completed. A failure to publish is logged and returned as a CommunicationError
            /// instead of being thrown.
            /// </summary>
            public Task<FSharpResult<Unit, Errors.IFault>> Reply<T>(string topic, T payload)
            {
                try
                {
                    natsClient.Publish(new Msg(topic, MsgPack.serialize(payload)));
                    return Task.FromResult(FSharpResult<Unit, Errors.IFault>.NewOk(null));
                }
                catch (Exception ex)
                {
                    LogExt.LogFatal(_dep, ex, "CommunicationError: " + nameof(NatsCordClient) + "." + nameof(Reply));
                    return Task.FromResult(FSharpResult<Unit, Errors.IFault>.NewError(Errors.ClusterError.NewCommunicationError(ex)));
                }
            }

            /// <summary>
            /// Sends the command to all agents on the shared agents topic, handing the attempt to
            /// Retry.retryDuring with RESPONSE_TIMEOUT as the window and a one second delay.
            /// </summary>
            public Task<FSharpResult<Unit, Errors.IFault>> PublishAgentCommand(AgentCommand command)
            {
                return Retry.retryDuring(
                    Constants.Cluster.RESPONSE_TIMEOUT,
                    Constants.ONE_SEC,
                    FSharpFunc<Unit, Task<FSharpResult<Unit, Errors.IFault>>>.FromConverter(_ =>
                    {
                        try
                        {
                            // Every command goes to all agents, under this session's headers. Reply
                            // returns an already completed task, so .Result does not block here.
                            return Task.FromResult(Reply(settings.AgentsTopic, new Message<AgentCommand>(MessageHeadersModule.gen(_sessionId, settings.ClientId), command)).Result);
                        }
                        catch (Exception ex)
                        {
                            LogExt.LogFatal(_dep, ex, $"{nameof(NatsCordClient)}.{nameof(PublishAgentCommand)}");
                            return Task.FromResult(FSharpResult<Unit, Errors.IFault>.NewError(Errors.ClusterError.NewCommunicationError(ex)));
                        }
                    }),
                    null);
            }

            /// <summary>
            /// Within one attempt, the loop below listens for the full timeout, so a single attempt
            /// takes up the whole window that is also given to the retry. For example, with a 5 s
            /// timeout the request goes out once and replies are collected for 5 s before the list
            /// is built.
            /// </summary>
            public Task<FSharpResult<FSharpList<AgentNodeInfo>, Errors.IFault>> GetAvailableAgents(TimeSpan timeout)
            {
                return Retry.retryDuring(
                    timeout,
                    Constants.ONE_SEC,
                    FSharpFunc<Unit, Task<FSharpResult<FSharpList<AgentNodeInfo>, Errors.IFault>>>.FromConverter(async _ =>
                    {
                        try
                        {
                            // The subscription handler runs on a NATS thread, so it only enqueues
                            // messages, and the loop below drains them on this task.
                            var resQueue = new ConcurrentQueue<Msg>();
                            var headers = MessageHeadersModule.genWithRespTopic(_sessionId, settings.ClientId);

                            // The subscription is opened before the request is published, so
                            // replies that come back at once are not lost.
                            using (var sub = natsClient.SubscribeAsync(headers.ResponseTopic.Value, (sender, args) =>
                                resQueue.Enqueue(args.Message)))
                            {
                                natsClient.Publish(settings.AgentsTopic, MsgPack.serialize(new Message<AgentCommand>(headers, AgentCommand.GetNodeInfo)));
                                var agents = new List<Message<AgentNodeInfo>>();
                                var stopwatch = Stopwatch.StartNew();

                                // Keeps listening for the whole timeout instead of stopping at the
                                // first reply, because the number of agents is not known in
                                // advance. Every reply to this request in that window is
                                // collected.
                                while (stopwatch.Elapsed < timeout)
                                {
                                    if (resQueue.TryDequeue(out var queueItem))
                                    {
                                        var response = MsgPack.deserialize<Message<AgentNodeInfo>>(queueItem.Data);
                                        agents.Add(response);
                                    }
                                    else
                                    {
                                        // Backs off for 10 ms while the queue is empty, so the
                                        // loop does not spin for the whole timeout.
                                        await Task.Delay(TimeSpan.FromMilliseconds(10.0));
                                    }
                                }

                                // Only agents whose current operation is None are kept. When every
                                // agent is busy, or none answered, the result is Ok with an empty
                                // list.
                                var available = Message.filterAllAgentsInfo(agents)
                                    .Where(x => x.NodeInfo.CurrentOperation == OperationType.None);

                                return FSharpResult<FSharpList<AgentNodeInfo>, Errors.IFault>.NewOk(ListModule.OfSeq(available));
                            }
                        }
                        catch (Exception ex)
                        {
                            LogExt.LogFatal(_dep, ex, $"{nameof(NatsCordClient)}.{nameof(GetAvailableAgents)}");
                            return FSharpResult<FSharpList<AgentNodeInfo>, Errors.IFault>.NewError(Errors.ClusterError.NewCommunicationError(ex));
                        }
                    }),
                    null);
            }

            /// <summary>
            /// Counts distinct agents from the given list that report OperationType.None, and
            /// returns Ok once every one of them has done so.
            /// </summary>
            public async Task<FSharpResult<Unit, Errors.IFault>> WaitOnAgentsInit(FSharpList<AgentNodeInfo> agents, TimeSpan? responseWait = null)
            {
                var earlyStop = false;
                var result = FSharpResult<Unit, Errors.IFault>.NewOk(null);
                var counter = 0;

                var headers = MessageHeadersModule.genWithRespTopic(_sessionId, settings.ClientId);
                // Each agent id can be added only once, so repeated idle replies from the same
                // agent raise the counter only once.
                var ready = new ConcurrentDictionary<string, bool>();
                var started = DateTime.UtcNow;
                // Every given agent starts as last seen at the start time, so an agent that never
                // answers counts as silent once RESPONSE_TIMEOUT has passed. The same agent id
                // appearing twice in the list makes this constructor throw.
                var lastSeen = new ConcurrentDictionary<string, DateTime>(agents.Select(x => KeyValuePair.Create(x.AgentId, started)));

                using (var sub = natsClient.SubscribeAsync(headers.ResponseTopic.Value, (_, args) =>
                {
                    var res = MsgPack.deserialize<Message<AgentNodeInfo>>(args.Message.Data).Payload;
                    // Replies from agents outside the list do not add keys, so they can never trip
                    // the silence check.
                    if (lastSeen.ContainsKey(res.AgentId)) lastSeen[res.AgentId] = DateTime.UtcNow;

                    // An agent counts once it reports it is idle again.
                    if (agents.Any(x => x.AgentId == res.AgentId) && res.NodeInfo.CurrentOperation == OperationType.None
                        && ready.TryAdd(res.AgentId, true))
                    {
                        Interlocked.Increment(ref counter);
                    }
                }))
                {
                    // Ends when every given agent has reported idle, polling every 20 ms, or as
                    // soon as an agent has not answered for RESPONSE_TIMEOUT, or once a given
                    // responseWait has passed without all of them idle. The counter is read
                    // with Volatile because the subscription handler increments it on another
                    // thread.
                    var nextAsk = DateTime.MinValue;
                    // An empty agent list makes Length 0, equal to the counter, so the loop never
                    // runs and Ok is returned without publishing anything.
                    while (!earlyStop && Volatile.Read(ref counter) != agents.Length)
                    {
                        // The agents are asked again every second until all of them are idle.
                        if (DateTime.UtcNow >= nextAsk)
                        {
                            natsClient.Publish(settings.AgentsTopic, MsgPack.serialize(new Message<AgentCommand>(headers, AgentCommand.GetNodeInfo)));
                            nextAsk = DateTime.UtcNow + Constants.ONE_SEC;
                        }
                        // FirstOrDefault on an empty match gives a default pair whose Key is null,
                        // which is what the next check relies on.
                        var silent = lastSeen.FirstOrDefault(x => DateTime.UtcNow - x.Value > Constants.Cluster.RESPONSE_TIMEOUT);
                        if (silent.Key != null)
                        {
                            result = FSharpResult<Unit, Errors.IFault>.NewError(Errors.ClusterError.NewCommunicationError(
                                new TimeoutException($"Agent {silent.Key} does not answer")));
                            earlyStop = true;
                        }
                        // With a null responseWait the lifted comparison is false, so this check
                        // never fires.
                        if (DateTime.UtcNow - started > responseWait)
                        {
                            result = FSharpResult<Unit, Errors.IFault>.NewError(Errors.ClusterError.NewCommunicationError(
                                new TimeoutException($"Agents are not ready within {responseWait.Value}")));
                            earlyStop = true;
                        }
                        // Both early-stop checks can set result in the same pass; the responseWait
                        // error is set last and is the one returned.
                        await Task.Delay(20);
                    }
                }

                return result;
            }

            /// AWAIT UNTIL ALL AGENTS ARE READY TO START TEST
            public Task<FSharpResult<Unit, Errors.IFault>> WaitOnAllAgentsReady(FSharpList<AgentNodeInfo> agents, TimeSpan timeout, TimeSpan retryDelay, TimeSpan responseWait)
            {
                // Each attempt calls WaitOnAgentsInit afresh, which subscribes again and counts
                // idle agents from zero, and ends after responseWait at the latest.
                return Retry.retryDuring(
                    timeout,
                    retryDelay,
                    FSharpFunc<Unit, Task<FSharpResult<Unit, Errors.IFault>>>.FromConverter(_ => WaitOnAgentsInit(agents, responseWait)),
                    null);
            }

            /// <summary>
            /// Uses a one second delay between attempts and RESPONSE_TIMEOUT as the wait of each
            /// attempt.
            /// </summary>
            public Task<FSharpResult<Unit, Errors.IFault>> WaitOnAllAgentsReady(FSharpList<AgentNodeInfo> agents, TimeSpan timeout)
            {
                return WaitOnAllAgentsReady(agents, timeout, Constants.ONE_SEC, Constants.Cluster.RESPONSE_TIMEOUT);
            }

            /// <summary>Sends a command to one agent's own topic, again every half second (an agent
            /// answers final stats only once it has them), and waits for its reply on the response
            /// topic the headers name; no reply in time throws.</summary>
            private Task<Msg> request(AgentNodeInfo agent, AgentCommand command, TimeSpan timeout) => Task.Run(() =>
            {
                // A synchronous subscription is opened on the response topic before anything is
                // published, so the reply queues there until NextMessage reads it.
                var headers = MessageHeadersModule.genWithRespTopic(_sessionId, settings.ClientId);
                using var sub = natsClient.SubscribeSync(headers.ResponseTopic.Value);
                var deadline = DateTime.UtcNow + timeout;
                while (true)
                {
                    // Goes to a stats subject built from the agent's own id, so only that agent
                    // receives the command.
                    natsClient.Publish($"clusters/{agent.AgentId}/stats", MsgPack.serialize(new Message<AgentCommand>(headers, command)));
                    // Each wait lasts at most 500 ms or whatever is left before the deadline. For
                    // example, a 1200 ms timeout gives waits of about 500, 500 and 200 ms, with
                    // the command published again before each of them.
                    var wait = Math.Min(500, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
                    // Math.Max keeps the wait at 1 ms or more once the remaining time is zero or
                    // negative. A timeout before the deadline is swallowed and the loop publishes
                    // again, while one after the deadline escapes the filter and faults the task.
                    try { return sub.NextMessage(Math.Max(1, wait)); }
                    catch (NATSTimeoutException) when (DateTime.UtcNow < deadline) { }
                }
            });

            /// <summary>
            /// Asks one agent for stats covering the given duration, with three seconds between
            /// attempts. The reply payload is deserialized as AgentRealtimeStats.
            /// </summary>
            public Task<FSharpResult<AgentRealtimeStats, Errors.IFault>> GetRealtimeStats(AgentNodeInfo agent, TimeSpan duration, TimeSpan timeout)
            {
                return Retry.retryDuring(
                    timeout,
                    Constants.THREE_SEC,
                    FSharpFunc<Unit, Task<FSharpResult<AgentRealtimeStats, Errors.IFault>>>.FromConverter(async _ =>
                    {
                        try
                        {
                            // The same timeout bounds each request's wait for a reply and the
                            // retry window. A request with no reply throws and ends up as
                            // CommunicationError.
                            var msg = await request(agent, AgentCommand.NewGetRealtimeStats(duration), timeout);
                            var res = MsgPack.deserialize<Message<AgentRealtimeStats>>(msg.Data).Payload;

                            return FSharpResult<AgentRealtimeStats, Errors.IFault>.NewOk(res);
                        }
                        catch (Exception ex)
                        {
                            LogExt.LogFatal(_dep, ex, nameof(NatsCordClient) + "." + nameof(GetRealtimeStats));
                            return FSharpResult<AgentRealtimeStats, Errors.IFault>.NewError(Errors.ClusterError.NewCommunicationError(ex));
                        }
                    }),
                    null);
            }

            /// <summary>
            /// Works the same way as GetRealtimeStats but sends GetFinalStats, and the reply
            /// payload is read as NodeStats.
            /// </summary>
            public Task<FSharpResult<NodeStats, Errors.IFault>> GetFinalStats(AgentNodeInfo agent, TimeSpan timeout)
            {
                return Retry.retryDuring(
                    timeout,
                    Constants.THREE_SEC,
                    FSharpFunc<Unit, Task<FSharpResult<NodeStats, Errors.IFault>>>.FromConverter(async _ =>
                    {
                        try
                        {
                            var msg = await request(agent, AgentCommand.GetFinalStats, timeout);
                            var res = MsgPack.deserialize<Message<NodeStats>>(msg.Data).Payload;

                            return FSharpResult<NodeStats, Errors.IFault>.NewOk(res);
                        }
                        catch (Exception ex)
                        {
                            LogExt.LogFatal(_dep, ex, nameof(NatsCordClient) + "." + nameof(GetFinalStats));
                            return FSharpResult<NodeStats, Errors.IFault>.NewError(Errors.ClusterError.NewCommunicationError(ex));
                        }
                    }),
                    null);
            }
        }

        /// <summary>
        /// Every call makes a new client id from a GUID in "N" form (32 hex digits with no
        /// hyphens), so two coordinators on the same cluster get different ids while sharing the
        /// cluster topics.
        /// </summary>
        internal static NatsCordSettings createSettings(string clusterId, string sessionId)
        {
            var guid = Guid.NewGuid().ToString("N");

            return new NatsCordSettings(
                clientId: $"coordinator_{guid}",
                sessionId: sessionId,
                agentsTopic: $"clusters/{clusterId}/agents/commands",
                statsTopic: $"clusters/{clusterId}/stats",
                clusterTopic: $"clusters/{clusterId}/commands");
        }
    }
}
