/*
 * Models the commands sent to a cluster agent as a tagged union: an integer tag picks the case,
 * and three nested subclasses carry a payload (a session id, session args, or a stats duration).
 * The six cases without a payload are shared static instances. Comparison, equality and hashing
 * all check the tag first and look at the payload only when both sides carry the same one.
 * Ordering therefore follows tag order, from GetNodeInfo to StopSession.
 */
using System;
using System.Collections;
using Microsoft.FSharp.Core;

namespace NBomber.Contracts.Internal.Cluster
{
    public class AgentCommand : IEquatable<AgentCommand>, IStructuralEquatable, IComparable<AgentCommand>, IComparable, IStructuralComparable
    {
        /// <summary>
        /// Tag values fix the ordering used by CompareTo and the result of the Is* properties, so
        /// renumbering them changes how commands sort.
        /// </summary>
        private const int TagGetNodeInfo = 0;
        private const int TagStartNewSession = 1;
        private const int TagStartInit = 2;
        private const int TagStartWarmUp = 3;
        private const int TagStartBombing = 4;
        private const int TagStopBombing = 5;
        private const int TagGetRealtimeStats = 6;
        private const int TagGetFinalStats = 7;
        private const int TagStopSession = 8;

        /// <summary>
        /// A fixed constant added in every payload hash; it is used only in
        /// GetHashCode(IEqualityComparer).
        /// </summary>
        private const int HashSeed = -1640531527;

        /// <summary>
        /// Set once in the constructor; a nested subclass always passes its own tag, so the tag and
        /// the runtime type agree for those cases.
        /// </summary>
        internal readonly int _tag;

        /// <summary>
        /// Payload-free cases are shared instances, so every use of, for example, StartWarmUp
        /// returns the same object.
        /// </summary>
        internal static readonly AgentCommand _unique_GetNodeInfo = new AgentCommand(TagGetNodeInfo);
        internal static readonly AgentCommand _unique_StartWarmUp = new AgentCommand(TagStartWarmUp);
        internal static readonly AgentCommand _unique_StartBombing = new AgentCommand(TagStartBombing);
        internal static readonly AgentCommand _unique_StopBombing = new AgentCommand(TagStopBombing);
        internal static readonly AgentCommand _unique_GetFinalStats = new AgentCommand(TagGetFinalStats);
        internal static readonly AgentCommand _unique_StopSession = new AgentCommand(TagStopSession);

        /// <summary>
        /// Internal, so the public API can only obtain commands through the static properties and
        /// New* factories.
        /// </summary>
        internal AgentCommand(int tag)
        {
            _tag = tag;
        }

        public int Tag => _tag;

        public static AgentCommand GetNodeInfo => _unique_GetNodeInfo;
        public bool IsGetNodeInfo => Tag == TagGetNodeInfo;

        /// <summary>
        /// Each call allocates a new instance, so two commands with the same session id are equal
        /// by Equals but are not the same reference.
        /// </summary>
        public static AgentCommand NewStartNewSession(string sessionId) => new StartNewSession(sessionId);
        public bool IsStartNewSession => Tag == TagStartNewSession;

        public static AgentCommand NewStartInit(AgentsSessionArgs agentsArgs) => new StartInit(agentsArgs);
        public bool IsStartInit => Tag == TagStartInit;

        public static AgentCommand StartWarmUp => _unique_StartWarmUp;
        public bool IsStartWarmUp => Tag == TagStartWarmUp;

        public static AgentCommand StartBombing => _unique_StartBombing;
        public bool IsStartBombing => Tag == TagStartBombing;

        public static AgentCommand StopBombing => _unique_StopBombing;
        public bool IsStopBombing => Tag == TagStopBombing;

        public static AgentCommand NewGetRealtimeStats(TimeSpan duration) => new GetRealtimeStats(duration);
        public bool IsGetRealtimeStats => Tag == TagGetRealtimeStats;

        public static AgentCommand GetFinalStats => _unique_GetFinalStats;
        public bool IsGetFinalStats => Tag == TagGetFinalStats;

        public static AgentCommand StopSession => _unique_StopSession;
        public bool IsStopSession => Tag == TagStopSession;

        /// <summary>
        /// Payload cases are matched by runtime type first, so their text includes the payload, as
        /// in StartNewSession "abc". The tag switch below then handles the shared instances.
        /// </summary>
        public override string ToString()
        {
            switch (this)
            {
                case StartNewSession command:
                    return $"StartNewSession \"{command.sessionId}\"";
                case StartInit command:
                    return $"StartInit {command.agentsArgs}";
                case GetRealtimeStats command:
                    return $"GetRealtimeStats {command.duration}";
            }

            // Reaches the default branch only for a tag that has no name listed here.
            switch (Tag)
            {
                case TagGetNodeInfo: return "GetNodeInfo";
                case TagStartWarmUp: return "StartWarmUp";
                case TagStartBombing: return "StartBombing";
                case TagStopBombing: return "StopBombing";
                case TagGetFinalStats: return "GetFinalStats";
                case TagStopSession: return "StopSession";
                default: return base.ToString();
            }
        }

        /// <summary>
        /// A null argument sorts before any command.
        /// </summary>
        public int CompareTo(AgentCommand obj)
        {
            if (obj == null)
                return 1;

            // Tags lie in 0..8, so the subtraction cannot overflow; for StopBombing vs StartWarmUp
            // it gives 5 - 3 = 2.
            if (_tag != obj._tag)
                return _tag - obj._tag;

            // Tags are equal at this point, so both sides are the same case. Payload-free cases
            // fall to default and compare as 0.
            switch ((this, obj))
            {
                case (StartNewSession self, StartNewSession other):
                    return string.CompareOrdinal(self._sessionId, other._sessionId);
                case (StartInit self, StartInit other):
                    return self._agentsArgs.CompareTo(other._agentsArgs, LanguagePrimitives.GenericComparer);
                case (GetRealtimeStats self, GetRealtimeStats other):
                    return LanguagePrimitives.GenericComparer.Compare(self._duration, other._duration);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Casts directly, so passing a non-AgentCommand throws InvalidCastException rather than
        /// returning a value.
        /// </summary>
        public int CompareTo(object obj)
        {
            return CompareTo((AgentCommand)obj);
        }

        /// <summary>
        /// Same order as CompareTo(AgentCommand), but the args and duration payloads use the
        /// supplied comparer; session ids stay ordinal regardless of comp.
        /// </summary>
        public int CompareTo(object obj, IComparer comp)
        {
            var command = (AgentCommand)obj;
            if (command == null)
                return 1;

            if (_tag != command._tag)
                return _tag - command._tag;

            switch ((this, command))
            {
                case (StartNewSession self, StartNewSession other):
                    return string.CompareOrdinal(self._sessionId, other._sessionId);
                case (StartInit self, StartInit other):
                    return self._agentsArgs.CompareTo(other._agentsArgs, comp);
                case (GetRealtimeStats self, GetRealtimeStats other):
                    return comp.Compare(self._duration, other._duration);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// The comparer reaches only the StartInit payload; session id and duration use their own
        /// GetHashCode.
        /// </summary>
        public int GetHashCode(IEqualityComparer comp)
        {
            switch (this)
            {
                case StartNewSession command:
                {
                    var hash = TagStartNewSession;
                    var sessionIdHash = command._sessionId == null ? 0 : command._sessionId.GetHashCode();
                    // For tag 1, (1 << 6) + (1 >> 2) = 64, so the result is HashSeed +
                    // sessionIdHash + 64. A null id contributes 0.
                    hash = HashSeed + (sessionIdHash + ((hash << 6) + (hash >> 2)));
                    return hash;
                }
                case StartInit command:
                {
                    var hash = TagStartInit;
                    hash = HashSeed + (command._agentsArgs.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
                    return hash;
                }
                case GetRealtimeStats command:
                {
                    var hash = TagGetRealtimeStats;
                    hash = HashSeed + (command._duration.GetHashCode() + ((hash << 6) + (hash >> 2)));
                    return hash;
                }
                // Payload-free cases hash to their tag, so StopSession hashes to 8.
                default:
                    return _tag;
            }
        }

        /// <summary>
        /// Sealed and routed through the generic equality comparer, so hashing stays consistent
        /// with the overloads above.
        /// </summary>
        public sealed override int GetHashCode()
        {
            return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }

        /// <summary>
        /// A null or a different tag is unequal before any payload is examined.
        /// </summary>
        public bool Equals(AgentCommand obj, IEqualityComparer comp)
        {
            if (obj == null)
                return false;

            if (_tag != obj._tag)
                return false;

            // Session ids compare by string.Equals, which is ordinal and treats two nulls as
            // equal. The other payloads use comp.
            switch ((this, obj))
            {
                case (StartNewSession self, StartNewSession other):
                    return string.Equals(self._sessionId, other._sessionId);
                case (StartInit self, StartInit other):
                    return self._agentsArgs.Equals(other._agentsArgs, comp);
                case (GetRealtimeStats self, GetRealtimeStats other):
                    return comp.Equals(self._duration, other._duration);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Returns false for null or any non-AgentCommand instead of throwing, unlike
        /// CompareTo(object).
        /// </summary>
        public bool Equals(object obj, IEqualityComparer comp)
        {
            var command = obj as AgentCommand;
            if (command != null)
                return Equals(command, comp);

            return false;
        }

        /// <summary>
        /// Mirrors Equals(AgentCommand, IEqualityComparer) but uses each payload's own Equals, so
        /// results may differ from the comparer version only in how args and durations are
        /// compared.
        /// </summary>
        public bool Equals(AgentCommand obj)
        {
            if (obj == null)
                return false;

            if (_tag != obj._tag)
                return false;

            switch ((this, obj))
            {
                case (StartNewSession self, StartNewSession other):
                    return string.Equals(self._sessionId, other._sessionId);
                case (StartInit self, StartInit other):
                    return self._agentsArgs.Equals(other._agentsArgs);
                case (GetRealtimeStats self, GetRealtimeStats other):
                    return self._duration.Equals(other._duration);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Sealed so subclasses cannot redefine equality apart from GetHashCode.
        /// </summary>
        public sealed override bool Equals(object obj)
        {
            var command = obj as AgentCommand;
            if (command != null)
                return Equals(command);

            return false;
        }

        /// <summary>
        /// Carries the session id used by the StartNewSession case; it is compared ordinally and
        /// may be null.
        /// </summary>
        public class StartNewSession : AgentCommand
        {
            internal readonly string _sessionId;

            internal StartNewSession(string sessionId) : base(TagStartNewSession)
            {
                _sessionId = sessionId;
            }

            public string sessionId => _sessionId;
        }

        public class StartInit : AgentCommand
        {
            internal readonly AgentsSessionArgs _agentsArgs;

            internal StartInit(AgentsSessionArgs agentsArgs) : base(TagStartInit)
            {
                _agentsArgs = agentsArgs;
            }

            public AgentsSessionArgs agentsArgs => _agentsArgs;
        }

        /// <summary>
        /// Carries the TimeSpan for a realtime stats request. Equal durations make two such
        /// commands equal and give them the same hash.
        /// </summary>
        public class GetRealtimeStats : AgentCommand
        {
            internal readonly TimeSpan _duration;

            internal GetRealtimeStats(TimeSpan duration) : base(TagGetRealtimeStats)
            {
                _duration = duration;
            }

            public TimeSpan duration => _duration;
        }
    }
}
