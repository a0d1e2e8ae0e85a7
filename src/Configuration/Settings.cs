using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NBomber.Contracts.Stats;
using NBomber.Extensions.Internal;

// The config file's records, read with FSharp.Json (JsonExt.parseSettings): a missing option
// field reads as None. Records whose lowercase names the code reads keep them as fields beside
// the properties that name the JSON fields.
namespace NBomber.Configuration
{
    /// <summary>One threshold: exactly one of the check kinds is set, with its check expression
    /// such as "RPS > 10"; StatusCode and Metric carry (code or metric name, expression).</summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class ThresholdSetting(FSharpOption<string> okRequest, FSharpOption<string> failRequest,
        FSharpOption<string> okLatency, FSharpOption<string> okDataTransfer, FSharpOption<Tuple<string, string>> statusCode,
        FSharpOption<Tuple<string, string>> metric, FSharpOption<string> step, FSharpOption<int> failureThreshold,
        FSharpOption<TimeSpan> checkWindow) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public FSharpOption<string> OkRequest { get; } = okRequest;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public FSharpOption<string> FailRequest { get; } = failRequest;
        [CompilationMapping(SourceConstructFlags.Field, 2)] public FSharpOption<string> OkLatency { get; } = okLatency;
        [CompilationMapping(SourceConstructFlags.Field, 3)] public FSharpOption<string> OkDataTransfer { get; } = okDataTransfer;
        [CompilationMapping(SourceConstructFlags.Field, 4)] public FSharpOption<Tuple<string, string>> StatusCode { get; } = statusCode;
        [CompilationMapping(SourceConstructFlags.Field, 5)] public FSharpOption<Tuple<string, string>> Metric { get; } = metric;
        [CompilationMapping(SourceConstructFlags.Field, 6)] public FSharpOption<string> Step { get; } = step;
        [CompilationMapping(SourceConstructFlags.Field, 7)] public FSharpOption<int> FailureThreshold { get; } = failureThreshold;
        [CompilationMapping(SourceConstructFlags.Field, 8)] public FSharpOption<TimeSpan> CheckWindow { get; } = checkWindow;
    }

    /// <summary>An agent group and the scenarios its agents run.</summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class AgentGroupSettings(string agentGroup, FSharpList<string> targetScenarios) : Record
    {
        internal readonly string agentGroup = agentGroup;
        internal readonly FSharpList<string> scenarios = targetScenarios;
        [CompilationMapping(SourceConstructFlags.Field, 0)] public string AgentGroup => agentGroup;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public FSharpList<string> TargetScenarios => scenarios;
        internal string aec => agentGroup;
    }

    /// <summary>The agent groups an agent's own group is checked against.</summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class ManualAgentSettings(FSharpList<AgentGroupSettings> agentGroups) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public FSharpList<AgentGroupSettings> aee { get; } = agentGroups;
    }

    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class DefaultSettings(FSharpOption<FSharpList<string>> disabledSinks) : Record
    {
        internal readonly FSharpOption<FSharpList<string>> disabledSinks = disabledSinks;
        [CompilationMapping(SourceConstructFlags.Field, 0)] public FSharpOption<FSharpList<string>> DisabledSinks => disabledSinks;
    }

    /// <summary>The cluster part of the config: the node's role (Coordinator or Agent), the cluster
    /// and NATS server it joins, its agent group (agent), the agents it waits for and the groups
    /// with their scenarios, the coordinator's own target scenarios (coordinator).</summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class ClusterSettings(NodeType nodeType, string clusterId, string natsServerUrl, FSharpOption<string> agentGroup,
        FSharpOption<int> agentsCount, FSharpOption<FSharpList<AgentGroupSettings>> agentGroups,
        FSharpOption<FSharpList<string>> coordinatorTargetScenarios, FSharpOption<DefaultSettings> defaultSettings) : Record
    {
        internal readonly FSharpOption<FSharpList<string>> coordinatorTargetScenarios = coordinatorTargetScenarios;
        internal readonly FSharpOption<DefaultSettings> defaultSettings = defaultSettings;
        [CompilationMapping(SourceConstructFlags.Field, 0)] public NodeType NodeType { get; } = nodeType;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public string ClusterId { get; } = clusterId;
        [CompilationMapping(SourceConstructFlags.Field, 2)] public string NATSServerURL { get; } = natsServerUrl;
        [CompilationMapping(SourceConstructFlags.Field, 3)] public FSharpOption<string> AgentGroup { get; } = agentGroup;
        [CompilationMapping(SourceConstructFlags.Field, 4)] public FSharpOption<int> AgentsCount { get; } = agentsCount;
        [CompilationMapping(SourceConstructFlags.Field, 5)] public FSharpOption<FSharpList<AgentGroupSettings>> AgentGroups { get; } = agentGroups;
        [CompilationMapping(SourceConstructFlags.Field, 6)] public FSharpOption<FSharpList<string>> CoordinatorTargetScenarios => coordinatorTargetScenarios;
        [CompilationMapping(SourceConstructFlags.Field, 7)] public FSharpOption<DefaultSettings> DefaultSettings => defaultSettings;
    }

    /// <summary>The config file's root: the test's names, the cluster settings, the thresholds per
    /// scenario name and the licence key.</summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class NBomberConfig(FSharpOption<string> testSuite, FSharpOption<string> testName, ClusterSettings clusterSettings,
        FSharpOption<FSharpMap<string, FSharpList<ThresholdSetting>>> thresholds, string licenseKey) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public FSharpOption<string> TestSuite { get; } = testSuite;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public FSharpOption<string> TestName { get; } = testName;
        [CompilationMapping(SourceConstructFlags.Field, 2)] public ClusterSettings ClusterSettings { get; } = clusterSettings;
        [CompilationMapping(SourceConstructFlags.Field, 3)] public FSharpOption<FSharpMap<string, FSharpList<ThresholdSetting>>> Thresholds { get; } = thresholds;
        [CompilationMapping(SourceConstructFlags.Field, 4)] public string LicenseKey { get; } = licenseKey;
    }
}
