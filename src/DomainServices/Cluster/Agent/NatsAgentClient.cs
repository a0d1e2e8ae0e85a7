using System;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Microsoft.FSharp.Core;
using NATS.Client;
using NBomber.Infra;
using static NBomber.Contracts.Cluster;

namespace NBomber.DomainServices.Cluster.Agent
{
    static partial class AgentClient
    {
        /// <summary>
        /// The agent's side of the NATS protocol: commands broadcast to all agents and requests to
        /// this agent's own stats topic come out on AgentCommandStream, cluster commands on
        /// ClusterCommandStream; replies go to the response topic the request's headers name.
        /// </summary>
        internal partial class NatsAgentClient
        {
            private readonly Subject<Message<AgentCommand>> _agentCommands = new();
            private readonly Subject<Message<ClusterCommand>> _clusterCommands = new();
            internal readonly System.Collections.Generic.List<IAsyncSubscription> _subscriptions = new();

            internal NatsAgentClient(NatsAgentSettings settings, IConnection natsClient)
            {
                this.settings = settings;
                this.natsClient = natsClient;
            }

            private void onClusterTopicHandler(object sender, MsgHandlerEventArgs args)
            {
                _clusterCommands.OnNext(MsgPack.deserialize<Message<ClusterCommand>>(args.Message.Data));
            }

            private void onAgentCommandsTopicHandler(object sender, MsgHandlerEventArgs args)
            {
                _agentCommands.OnNext(MsgPack.deserialize<Message<AgentCommand>>(args.Message.Data));
            }

            /// <summary>Requests addressed to this agent alone (realtime and final stats).</summary>
            private void onAgentStatsTopicHandler(object sender, MsgHandlerEventArgs args) => onAgentCommandsTopicHandler(sender, args);

            IObservable<Message<AgentCommand>> IAgentClient.AgentCommandStream => _agentCommands;

            IObservable<Message<ClusterCommand>> IAgentClient.ClusterCommandStream => _clusterCommands;

            private FSharpResult<Unit, Errors.IFault> publish<T>(string topic, Message<T> message)
            {
                try
                {
                    natsClient.Publish(topic, MsgPack.serialize(message));
                    return FSharpResult<Unit, Errors.IFault>.NewOk(null);
                }
                catch (Exception ex)
                {
                    LogExt.LogFatal(_dep, ex, $"CommunicationError: {nameof(NatsAgentClient)}.{nameof(publish)}");
                    return FSharpResult<Unit, Errors.IFault>.NewError(Errors.ClusterError.NewCommunicationError(ex));
                }
            }

            /// <summary>Sends a cluster command (such as a scenario's StopTest) to every node under
            /// the current session id.</summary>
            Task<FSharpResult<Unit, Errors.IFault>> IAgentClient.PublishClusterCommand(ClusterCommand command) =>
                Task.FromResult(publish(settings.ClusterTopic, new Message<ClusterCommand>(MessageHeadersModule.gen(_sessionId, settings.ClientId), command)));

            /// <summary>Answers a request: the payload, under the request's correlation id, to the
            /// response topic it names.</summary>
            Task<FSharpResult<Unit, Errors.IFault>> IAgentClient.PublishCommandResult<T>(MessageHeaders headers, T payload) =>
                Task.FromResult(publish(headers.ResponseTopic.Value,
                    new Message<T>(new MessageHeaders(headers.CorrelationId, settings.ClientId, headers.SessionId, null), payload)));

            void IDisposable.Dispose()
            {
                foreach (var subscription in _subscriptions) subscription.Unsubscribe();
                _agentCommands.OnCompleted();
                _clusterCommands.OnCompleted();
            }
        }
    }
}
