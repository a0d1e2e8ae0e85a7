/*
 * Builds message headers for a session and client, each stamped with a fresh message id.
 */
using System;
using Microsoft.FSharp.Core;
using FSharp.Json;

namespace NBomber.Contracts.Internal.Cluster {
  [CompilationMapping(SourceConstructFlags.Module)]
  internal static class MessageHeadersModule {
    [CompilationArgumentCounts(new int[] { 1, 1 })]
    internal static MessageHeaders gen(string sessionId, string clientId) {
      // The "N" format gives 32 hex digits without hyphens.
      var id = Guid.NewGuid().ToString("N");
      // No response topic is set here; the F# option None is passed as null.
      return new MessageHeaders(id, clientId, sessionId, null);
    }

    [CompilationArgumentCounts(new int[] { 1, 1 })]
    internal static MessageHeaders genWithRespTopic(string sessionId, string clientId) {
      var id = Guid.NewGuid().ToString("N");
      // The new message id doubles as the response topic value.
      return new MessageHeaders(id, clientId, sessionId, FSharpOption<string>.Some(id));
    }
  }
}
