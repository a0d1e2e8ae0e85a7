/*
 * Pulls typed payloads out of agent command result messages: agent info is picked from a message
 * list, deduplicated by AgentId and optionally narrowed to known agents, while the stats getters
 * unwrap one message and throw on any other payload case.
 */
using System;
using System.Linq;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using FSharp.Json;
using MessagePack;
using NBomber.Contracts.Stats;
using NBomber.Contracts;

namespace NBomber.Contracts.Internal.Cluster {
  [CompilationMapping(SourceConstructFlags.Module)]
  internal static class Message {
    internal static FSharpOption<AgentNodeInfo> getAgentInfo(Message<AgentCommandResult> msg) {
      if (msg.Payload is AgentCommandResult.AgentInfo info)
        return FSharpOption<AgentNodeInfo>.Some(info.Item);
      // F# represents None as null, so callers see None for every payload that is not AgentInfo.
      return null;
    }

    internal static FSharpList<AgentNodeInfo> filterAllAgentsInfo(FSharpList<Message<AgentCommandResult>> messages) {
      var agents = ListModule.Choose(
        FSharpFunc<Message<AgentCommandResult>, FSharpOption<AgentNodeInfo>>.FromConverter(msg => getAgentInfo(msg)),
        messages);
      // DistinctBy keeps the first entry per AgentId, so if infos A1, B, A2 arrive in that order,
      // the result is A1, B.
      return ListModule.DistinctBy(
        FSharpFunc<AgentNodeInfo, string>.FromConverter(x => x.AgentId),
        agents);
    }

    [CompilationArgumentCounts(new int[] { 1, 1 })]
    internal static FSharpList<AgentNodeInfo> filterAgentsInfo(FSharpList<AgentNodeInfo> agents, FSharpList<Message<AgentCommandResult>> messages) {
      // The returned items come from the messages, not from the agents argument. That argument
      // only decides which AgentIds pass, so an empty agents list yields an empty result.
      return ListModule.Filter(
        FSharpFunc<AgentNodeInfo, bool>.FromConverter(ag =>
          ListModule.Exists(
            FSharpFunc<AgentNodeInfo, bool>.FromConverter(x => string.Equals(x.AgentId, ag.AgentId)),
            agents)),
        filterAllAgentsInfo(messages));
    }

    internal static AgentRealtimeStats getAgentRealtimeStats(Message<AgentCommandResult> message) {
      if (message.Payload is AgentCommandResult.AgentRealtimeStats stats)
        return stats.Item;
      // Callers must pass only messages known to carry this case.
      throw new Exception("invalid type");
    }

    internal static NodeStats getFinalStats(Message<AgentCommandResult> message) {
      if (message.Payload is AgentCommandResult.AgentFinalStats stats)
        return stats.Item;
      throw new Exception("invalid type");
    }

    [CompilationMapping(SourceConstructFlags.Value)]
    internal static MessagePackSerializerOptions lz4Options => StartupMessage.lz4Options;
  }
}

namespace NBomber.Contracts.Internal {
  [Serializable]
  [JsonField(EnumValue = EnumMode.Value)]
  [CompilationMapping(SourceConstructFlags.ObjectType)]
  public enum HintSourceType {
    Scenario = 0,
    WorkerPlugin = 1,
  }
}
