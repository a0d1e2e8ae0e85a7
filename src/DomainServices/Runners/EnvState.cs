/*
 * Builds a session's Serilog logger from the test context and releases it when the environment
 * state is disposed.
 */
using System;
using System.IO;
using System.Linq;
using NBomber.Contracts.Stats;
using Serilog;

namespace NBomber.DomainServices.Runners;

internal static partial class Env
{
    /// <summary>The session's logger: the user's logger config, tagged with the node, writing to
    /// log.txt in the session's report folder.</summary>
    internal static ILogger createLogger(TestInfo testInfo, NodeInfo nodeInfo, NBomber.Contracts.NBomberContext context)
    {
        // Config is an F# option, so the null-conditional covers a context without a config; that
        // case, or a missing agent group, gives an empty group name.
        var clusterSettings = context.Config?.Value.ClusterSettings;
        var settings = new Infra.Logger.LoggerInitSettings(
            Path.Combine(NBomberContext.getReportFolderOrDefault(testInfo.SessionId, context), "log.txt"),
            Microsoft.FSharp.Collections.ListModule.OfSeq(context.Scenarios.Select(x => x.ScenarioName)),
            nodeInfo.NodeType, clusterSettings?.AgentGroup?.Value ?? "");
        return Infra.Logger.create(settings, context.LoggerConfig);
    }

    internal sealed partial class EnvState
    {
        public void Dispose()
        {
            // The logger is disposed only when the environment's args ask for it.
            if (EnvArgs.DisposeLogger) Infra.Logger.disposeLogger(Dep.Logger);
        }
    }
}
