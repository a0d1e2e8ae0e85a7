/*
 * Resolves a test's settings from the context and builds the session args the coordinator and the
 * agents run with. The getters prefer the config's value when one is set and fall back to the
 * value given in code. createSessionArgs fills unset cluster options with empty defaults, so
 * cluster code can read their values directly. AgentSessionArgs narrows the coordinator's args to
 * one agent's group and partitions.
 */
using System.IO;
using System.Linq;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NBomber.Configuration;
using NBomber.Contracts;
using NBomber.Contracts.Stats;
using NBomber.Domain;
using static NBomber.Contracts.Cluster;

namespace NBomber.DomainServices
{
    /// <summary>
    /// Reads a test's context: the config file's values win over the ones set in code.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    internal static class NBomberContext
    {
        /// <summary>
        /// The config wins only when a config exists and its TestSuite option is set; getTestName
        /// follows the same rule.
        /// </summary>
        internal static string getTestSuite(Contracts.NBomberContext ctx) =>
            ctx.Config != null && ctx.Config.Value.TestSuite != null ? ctx.Config.Value.TestSuite.Value : ctx.TestSuite;

        internal static string getTestName(Contracts.NBomberContext ctx) =>
            ctx.Config != null && ctx.Config.Value.TestName != null ? ctx.Config.Value.TestName.Value : ctx.TestName;

        /// <summary>
        /// Unlike the other getters, an empty ClusterId in the config also falls back to the code's
        /// value, and ?. covers config without cluster settings.
        /// </summary>
        internal static string getClusterId(Contracts.NBomberContext ctx) =>
            ctx.Config != null && !string.IsNullOrEmpty(ctx.Config.Value.ClusterSettings?.ClusterId) ? ctx.Config.Value.ClusterSettings.ClusterId : ctx.ClusterId;

        /// <summary>
        /// Without a folder set in code, the default is the session id under ./reports, e.g.
        /// session "abc" gives ./reports/abc with the platform's path separator.
        /// </summary>
        internal static string getReportFolderOrDefault(string sessionId, Contracts.NBomberContext ctx) =>
            ctx.ReportFolder != null ? ctx.ReportFolder.Value : Path.Combine("./reports", sessionId);

        /// <summary>
        /// The config's cluster settings (a single node's when there is no config) with the
        /// coordinator's target scenarios and the default settings filled in, since the cluster
        /// code reads their values.
        /// </summary>
        internal static FSharpResult<SessionArgs, Errors.IFault> createSessionArgs(TestInfo testInfo, Contracts.NBomberContext ctx)
        {
            // Without config cluster settings, a single node's settings are used, with the
            // resolved cluster id, an empty NATS server URL and every other option unset.
            var cs = ctx.Config != null && ctx.Config.Value.ClusterSettings != null
                ? ctx.Config.Value.ClusterSettings
                : new ClusterSettings(NodeType.SingleNode, getClusterId(ctx), "", null, null, null, null, null);
            // Unset coordinator targets become an empty list, which is why runSession can read
            // .Value without checking it.
            var cordTargets = cs.CoordinatorTargetScenarios ?? FSharpOption<FSharpList<string>>.Some(FSharpList<string>.Empty);
            // The config's defaults are kept only when both DefaultSettings and its DisabledSinks
            // are set; otherwise they become defaults with an empty list of disabled sinks.
            var defaults = cs.DefaultSettings?.Value.DisabledSinks != null ? cs.DefaultSettings
                : FSharpOption<DefaultSettings>.Some(new DefaultSettings(FSharpOption<FSharpList<string>>.Some(FSharpList<string>.Empty)));
            var clusterSettings = new ClusterSettings(cs.NodeType, cs.ClusterId, cs.NATSServerURL, cs.AgentGroup, cs.AgentsCount, cs.AgentGroups,
                cordTargets, defaults);

            // Scenario names in the order the scenarios were registered in code.
            var scnNames = ListModule.OfSeq(ctx.Scenarios.Select(x => x.ScenarioName));

            var reportFolder = getReportFolderOrDefault(testInfo.SessionId, ctx);
            // The load-time log file is written into the same report folder as the reports.
            var runSettings = new RunSettings(FSharpOption<LoadTimeLoggerOptions>.Some(
                new LoadTimeLoggerOptions(FSharpOption<string>.Some(Path.Combine(reportFolder, "log.txt")))));
            // No partitions are set at this point, the reporting interval is the library default,
            // and thresholds come from the config or are empty.
            return FSharpResult<SessionArgs, Errors.IFault>.NewOk(new SessionArgs(testInfo, clusterSettings, runSettings, scnNames,
                MapModule.Empty<string, ScenarioPartition>(), Constants.DefaultReportingInterval, reportFolder, ctx.ReportFormats,
                ctx.Config?.Value.Thresholds?.Value ?? MapModule.Empty<string, FSharpList<ThresholdSetting>>()));
        }

        internal static class AgentSessionArgs
        {
            /// <summary>
            /// The coordinator's session args as this agent runs them: its own partitions and its
            /// group's target scenarios; None when the agent's group is not in the session.
            /// </summary>
            internal static FSharpOption<SessionArgs> toSessionArgs(string agentGroup, string agentId, FSharpList<DomainTypes.Scenario> regScenarios,
                AgentsSessionArgs agentsArgs)
            {
                // The first settings entry of this agent's group decides; with no match, the agent
                // takes no part in the session.
                var group = agentsArgs.AgentsGroupSettings.FirstOrDefault(x => x.AgentGroup == agentGroup);
                if (group == null)
                    return FSharpOption<SessionArgs>.None;

                var sa = agentsArgs.SessionArgs;
                // An agent with no entry in the partitions map gets an empty map rather than
                // failing.
                var partitions = MapModule.TryFind(agentId, agentsArgs.ScenarioPartitions);
                return FSharpOption<SessionArgs>.Some(new SessionArgs(sa.TestInfo, sa.ClusterSettings, sa.RunSettings, group.TargetScenarios,
                    partitions != null ? partitions.Value : MapModule.Empty<string, ScenarioPartition>(), sa.ReportingInterval, sa.ReportFolder,
                    sa.ReportFormats, sa.Thresholds));
            }
        }
    }
}
