/*
 * Gives a cluster agent its identity, its NATS subject names and a client that listens on those
 * subjects. genAgentId and createSettings produce the agent id and a NatsAgentSettings holding
 * that id plus three topics. NatsAgentClient reads those topics when Init subscribes its NATS
 * connection. ResetSession only replaces the stored dependency and session id, leaving
 * subscriptions untouched. NatsAgentSettings is an immutable value with structural equality,
 * hashing and ordinal ordering over its four strings.
 */
using System;
using Microsoft.FSharp.Core;
using NATS.Client;
using NBomber.Infra;
using System.Threading.Tasks;
using static NBomber.Contracts.Cluster;

namespace NBomber.DomainServices.Cluster.Agent
{
    static partial class AgentClient
    {
        /// <summary>
        /// Guid format "N" yields 32 hex digits without hyphens, so every id is agent_ followed by
        /// 32 hex characters, with no dot or slash that could split a subject.
        /// </summary>
        internal static string genAgentId() {
            return "agent_" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Argument order must match the constructor: id, agents topic, stats topic, cluster topic.
        /// The stats topic is built from the agent id, while the agents and cluster topics use the
        /// cluster id; for agentId "agent_x" and clusterId "c1" this gives
        /// clusters/c1/agents/commands, clusters/agent_x/stats and clusters/c1/commands.
        /// </summary>
        internal static AgentClient.NatsAgentSettings createSettings(string agentId, string clusterId) {
            return new AgentClient.NatsAgentSettings(agentId, $"clusters/{clusterId}/agents/commands", $"clusters/{agentId}/stats", $"clusters/{clusterId}/commands");
        }

        /// <summary>
        /// Contract an agent uses to talk to the cluster: command streams coming in, command and
        /// result publishing going out, each publish completing with an F# Result whose error case
        /// is an Errors.IFault.
        /// </summary>
        internal interface IAgentClient : IDisposable
        {
            string AgentId { get; }
            void Init();
            void ResetSession(IGlobalDependency dep, string sessionId);
            IObservable<Message<AgentCommand>> AgentCommandStream { get; }
            IObservable<Message<ClusterCommand>> ClusterCommandStream { get; }
            Task<FSharpResult<Unit, Errors.IFault>> PublishClusterCommand(ClusterCommand command);
            Task<FSharpResult<Unit, Errors.IFault>> PublishCommandResult<T>(MessageHeaders headers, T payload);
        }

        [Serializable]
        internal partial class NatsAgentClient : AgentClient.IAgentClient
        {
            /// <summary>
            /// Supplies the topic names read by subscribeOnTopics and the id exposed through
            /// AgentId.
            /// </summary>
            internal AgentClient.NatsAgentSettings settings;
            internal IConnection natsClient;
            /// <summary>
            /// Replaced together by ResetSession.
            /// </summary>
            internal string _sessionId;
            internal IGlobalDependency _dep;

            string NBomber.DomainServices.Cluster.Agent.AgentClient.IAgentClient.AgentId => settings.ClientId;

            /// <summary>
            /// Init only subscribes, so each call adds three more subscriptions to _subscriptions.
            /// </summary>
            void NBomber.DomainServices.Cluster.Agent.AgentClient.IAgentClient.Init() => this.subscribeOnTopics();

            /// <summary>
            /// Swaps the dependency and session id in place without unsubscribing or resubscribing.
            /// </summary>
            void NBomber.DomainServices.Cluster.Agent.AgentClient.IAgentClient.ResetSession(IGlobalDependency dep, string sessionId)
            {
                _dep = dep;
                _sessionId = sessionId;
            }

            internal void subscribeOnTopics() {
                // SubscribeAsync hands each incoming message to the given handler as it arrives,
                // so this method returns without waiting for any traffic.
                IAsyncSubscription clusterSubscription = natsClient.SubscribeAsync(this.settings.ClusterTopic, new EventHandler<MsgHandlerEventArgs>(this.onClusterTopicHandler));
                IAsyncSubscription agentCommandsSubscription = this.natsClient.SubscribeAsync(this.settings.AgentsTopic, new EventHandler<MsgHandlerEventArgs>(this.onAgentCommandsTopicHandler));
                IAsyncSubscription statsSubscription = this.natsClient.SubscribeAsync(this.settings.StatsTopic, new EventHandler<MsgHandlerEventArgs>(this.onAgentStatsTopicHandler));
                // Keeps the three subscription handles in _subscriptions so they stay reachable
                // after this method returns.
                _subscriptions.AddRange(new[] { clusterSubscription, agentCommandsSubscription, statsSubscription });
            }
        }

        /// <summary>
        /// Immutable after construction: every property is get-only and set once in the
        /// constructor.
        /// </summary>
        [Serializable]
        internal sealed class NatsAgentSettings : IEquatable<NatsAgentSettings>, IComparable<NatsAgentSettings>, System.Collections.IStructuralEquatable, System.IComparable, System.Collections.IStructuralComparable        {
            internal string ClientId { get; }
            internal string AgentsTopic { get; }
            internal string StatsTopic { get; }
            internal string ClusterTopic { get; }

            /// <summary>
            /// Keeps this type's fields and properties from being trimmed away, since the %+A
            /// printing in ToString reaches them through reflection.
            /// </summary>
            [System.Diagnostics.CodeAnalysis.DynamicDependency(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(AgentClient.NatsAgentSettings))]internal NatsAgentSettings(string clientId, string agentsTopic, string statsTopic, string clusterTopic)
            {
                ClientId = clientId;
                AgentsTopic = agentsTopic;
                StatsTopic = statsTopic;
                ClusterTopic = clusterTopic;
            }

            public override string ToString()
            {
                // %+A is the F# structured printer; the + flag includes non-public members, so the
                // internal properties appear in the text.
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<NatsAgentSettings, string>>(new PrintfFormat<FSharpFunc<NatsAgentSettings, string>, Unit, string, string, NatsAgentSettings>("%+A")).Invoke(this);
            }

            /// <summary>
            /// Orders by ClientId, then AgentsTopic, then StatsTopic, then ClusterTopic, each
            /// compared ordinally by character code. The first nonzero difference is returned as
            /// is, so callers should test only its sign. Example: with equal ClientIds and
            /// AgentsTopics ending in "a" and "b", the AgentsTopic step returns a negative number
            /// and the later fields are never read.
            /// </summary>
            public int CompareTo(NatsAgentSettings obj) {
                if (this != null)
                {
                    if (obj != null)
                    {
                        int num;
                        num = string.CompareOrdinal(ClientId, obj.ClientId);
                        if (num < 0)
                        {
                            return num;
                        }
                        else if (num > 0)
                        {
                            return num;
                        }
                        int num_1 = string.CompareOrdinal(AgentsTopic, obj.AgentsTopic);
                        if (num_1 < 0)
                        {
                            return num_1;
                        }
                        else if (num_1 > 0)
                        {
                            return num_1;
                        }
                        int num_2 = string.CompareOrdinal(StatsTopic, obj.StatsTopic);
                        if (num_2 < 0)
                        {
                            return num_2;
                        }
                        else if (num_2 > 0)
                        {
                            return num_2;
                        }
                        return string.CompareOrdinal(ClusterTopic, obj.ClusterTopic);
                    }
                    // A non-null instance sorts after null.
                    return 1;
                }
                else
                {
                    // Null sorts before any instance and compares equal to another null.
                    if (obj != null)
                    {
                        return -1;
                    }
                    return 0;
                }
            }

            /// <summary>
            /// A null argument casts to null and yields 1; an object of another type makes the cast
            /// throw InvalidCastException.
            /// </summary>
            public int CompareTo(object obj) {
                return CompareTo((NatsAgentSettings) obj);
            }

            /// <summary>
            /// Same ordering as the typed CompareTo; comp is never consulted, so fields are
            /// compared ordinally whatever comparer is passed.
            /// </summary>
            public int CompareTo(object obj, System.Collections.IComparer comp) {
                NatsAgentSettings natsAgentSettings = (NatsAgentSettings) obj;
                if (this != null)
                {
                    if (natsAgentSettings != null)
                    {
                        int num = string.CompareOrdinal(ClientId, natsAgentSettings.ClientId);
                        if (num < 0)
                        {
                            return num;
                        }
                        else if (num > 0)
                        {
                            return num;
                        }
                        int num_1 = string.CompareOrdinal(AgentsTopic, natsAgentSettings.AgentsTopic);
                        if (num_1 < 0)
                        {
                            return num_1;
                        }
                        else if (num_1 > 0)
                        {
                            return num_1;
                        }
                        int num_2 = string.CompareOrdinal(StatsTopic, natsAgentSettings.StatsTopic);
                        if (num_2 < 0)
                        {
                            return num_2;
                        }
                        else if (num_2 > 0)
                        {
                            return num_2;
                        }
                        return string.CompareOrdinal(ClusterTopic, natsAgentSettings.ClusterTopic);
                    }
                    return 1;
                }
                else
                {
                    if (natsAgentSettings != null)
                    {
                        return -1;
                    }
                    return 0;
                }
            }

            /// <summary>
            /// Folds the fields in reverse order, ClusterTopic first and ClientId last. Each step
            /// adds the constant, the field's hash and the accumulator shifted left 6 and right 2.
            /// A null field contributes 0. The comp argument is not used; hashes come straight from
            /// string.GetHashCode.
            /// </summary>
            public int GetHashCode(System.Collections.IEqualityComparer comp)
            {
                if (this != null)
                {
                    int num = 0;
                    int num_1 = -1640531527;
                    string text = ClusterTopic;
                    int num_2;
                    if (text == null)
                    {
                        num_2 = 0;
                    }
                    else
                    {
                        num_2 = text.GetHashCode();
                    }
                    // Since num starts at 0, the shift term is 0 here; with a null ClusterTopic
                    // this step leaves num equal to the constant itself.
                    num = num_1 + (num_2 + ((num << 6) + (num >> 2)));
                    int num_3 = -1640531527;
                    text = StatsTopic;
                    int num_4;
                    if (text == null)
                    {
                        num_4 = 0;
                    }
                    else
                    {
                        num_4 = text.GetHashCode();
                    }
                    num = num_3 + (num_4 + ((num << 6) + (num >> 2)));
                    int num_5 = -1640531527;
                    text = AgentsTopic;
                    int num_6;
                    if (text == null)
                    {
                        num_6 = 0;
                    }
                    else
                    {
                        num_6 = text.GetHashCode();
                    }
                    num = num_5 + (num_6 + ((num << 6) + (num >> 2)));
                    int num_7 = -1640531527;
                    text = ClientId;
                    int num_8;
                    if (text == null)
                    {
                        num_8 = 0;
                    }
                    else
                    {
                        num_8 = text.GetHashCode();
                    }
                    num = num_7 + (num_8 + ((num << 6) + (num >> 2)));
                    return num;
                }
                // Reached only for a null instance.
                return 0;
            }

            /// <summary>
            /// Delegates to the comparer overload, which ignores the comparer, so both overloads
            /// give the same hash for the same four strings.
            /// </summary>
            public override sealed int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// Ordinal, case-sensitive equality of all four fields, stopping at the first mismatch;
            /// comp is unused.
            /// </summary>
            internal bool Equals(NatsAgentSettings obj, System.Collections.IEqualityComparer comp) {
                if (this != null)
                {
                    if (obj != null)
                    {
                        if (string.Equals(ClientId, obj.ClientId))
                        {
                            if (string.Equals(AgentsTopic, obj.AgentsTopic))
                            {
                                if (string.Equals(StatsTopic, obj.StatsTopic))
                                {
                                    return string.Equals(ClusterTopic, obj.ClusterTopic);
                                }
                                return false;
                            }
                            return false;
                        }
                        return false;
                    }
                    return false;
                }
                // For a null instance, equal only to a null argument.
                return !(obj != null);
            }

            /// <summary>
            /// A null obj or one that is not a NatsAgentSettings is unequal; otherwise the
            /// field-by-field check decides.
            /// </summary>
            public bool Equals(object obj, System.Collections.IEqualityComparer comp) {
                NatsAgentSettings natsAgentSettings = this;
                NatsAgentSettings natsAgentSettings2 = obj as NatsAgentSettings;
                if (natsAgentSettings2 != null)
                {
                    return natsAgentSettings.Equals(natsAgentSettings2, comp);
                }
                return false;
            }

            /// <summary>
            /// Same field checks as the comparer overload, so both agree on every pair.
            /// </summary>
            public bool Equals(NatsAgentSettings obj) {
                if (this != null)
                {
                    if (obj != null)
                    {
                        if (string.Equals(ClientId, obj.ClientId))
                        {
                            if (string.Equals(AgentsTopic, obj.AgentsTopic))
                            {
                                if (string.Equals(StatsTopic, obj.StatsTopic))
                                {
                                    return string.Equals(ClusterTopic, obj.ClusterTopic);
                                }
                                return false;
                            }
                            return false;
                        }
                        return false;
                    }
                    return false;
                }
                return !(obj != null);
            }

            /// <summary>
            /// Routes through the typed Equals, so equal settings share all four strings and
            /// therefore the same hash from GetHashCode.
            /// </summary>
            public override sealed bool Equals(object obj)
            {
                NatsAgentSettings natsAgentSettings = obj as NatsAgentSettings;
                if (natsAgentSettings != null)
                {
                    return Equals(natsAgentSettings);
                }
                return false;
            }
        }
    }
}
