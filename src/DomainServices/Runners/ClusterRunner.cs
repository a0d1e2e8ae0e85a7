/*
 * Turns a config file path and the user's scenarios into one running cluster node. run reads the
 * JSON config and checks its licence key. startNode then builds the test context, checks an
 * agent's group, sets up the environment and opens the NATS connection. It hands over to runAgent
 * or runCoordinator, and both use that one connection. Failures these steps detect come back as an
 * Error result carrying an IFault. The environment and connection stay open until the chosen node
 * returns.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FSharp.Json;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NATS.Client;
using NBomber.Configuration;
using NBomber.Contracts;
using NBomber.Contracts.Internal;
using NBomber.Contracts.Stats;
using NBomber.DomainServices.Cluster.Agent;
using NBomber.DomainServices.Cluster.Coordinator;
using NBomber.Extensions.Internal;
using static NBomber.Contracts.Cluster;

namespace NBomber.DomainServices.Runners;

/// <summary>
/// The start: user code hands its scenarios and a config file; the licence is validated first, and
/// only behind it does a node start, an agent or a coordinator as the config says.
/// </summary>
internal static class ClusterRunner
{
    /// <summary>
    /// Reads the whole file and deserializes it with the shared parse settings; a missing file
    /// throws from File.ReadAllText instead of giving an Error result.
    /// </summary>
    internal static NBomberConfig loadConfig(string configPath) =>
        Json.deserializeEx<NBomberConfig>(JsonExt.parseSettings, File.ReadAllText(configPath));

    /// <summary>Validates the config's licence key; on an error prints it and starts nothing.
    /// Otherwise runs the node until its session ends (coordinator) or until stopped (agent).</summary>
    internal static async Task<FSharpResult<FSharpList<NodeSessionResult>, Errors.IFault>> run(
        FSharpList<ScenarioProps> scenarios, string configPath, CancellationToken stop)
    {
        var config = loadConfig(configPath);
        var license = await Domain.License.Validation.validate(DateTime.UtcNow, config.LicenseKey);
        if (license.IsError)
        {
            // Printed to the console because at this point no environment, and so no logger, has
            // been created yet.
            Console.WriteLine($"Licence check failed: {license.ErrorValue.Message}");
            return FSharpResult<FSharpList<NodeSessionResult>, Errors.IFault>.NewError(license.ErrorValue);
        }
        return await startNode(scenarios, config, stop);
    }

    private static FSharpResult<FSharpList<NodeSessionResult>, Errors.IFault> error(Errors.IFault fault) =>
        FSharpResult<FSharpList<NodeSessionResult>, Errors.IFault>.NewError(fault);

    /// <summary>Starts the node the config names, behind the licence check.</summary>
    internal static async Task<FSharpResult<FSharpList<NodeSessionResult>, Errors.IFault>> startNode(
        FSharpList<ScenarioProps> scenarios, NBomberConfig config, CancellationToken stop)
    {
        var cs = config.ClusterSettings;
        // TestSuite and TestName fall back to "cluster_test" when the config leaves them out; no
        // reporting sinks are added, and the config itself is kept in the context.
        var context = new Contracts.NBomberContext(scenarios, OptionModule.DefaultValue("cluster_test", config.TestSuite),
            OptionModule.DefaultValue("cluster_test", config.TestName), cs.ClusterId, null, Constants.DefaultReportFormats,
            FSharpList<IReportingSink>.Empty, FSharpOption<NBomberConfig>.Some(config), null, null);
        // A config without AgentGroups gives an empty list, which both the agent check and the
        // coordinator's session args then use.
        var groups = OptionModule.DefaultValue(FSharpList<AgentGroupSettings>.Empty, cs.AgentGroups);

        if (cs.NodeType == NodeType.Agent)
        {
            // Only an agent checks its own group against the configured groups; a failure returns
            // before any environment or connection exists.
            var group = Domain.Cluster.Agent.Validation.validate(new ManualAgentSettings(groups), cs.AgentGroup);
            if (group.IsError) return error(group.ErrorValue);
        }

        var envResult = Env.init(Env.EnvArgs.Default, context);
        if (envResult.IsError) return error(envResult.ErrorValue);
        // Disposed when startNode returns, which is after the agent loop or the coordinator's
        // session has finished, since both are awaited inside this scope.
        using var env = envResult.ResultValue;
        Env.updateFor(cs.NodeType, Infra.Dependency.createSessionId(), env);
        // One connection for the whole node: every agent client and the coordinator client created
        // below share it, and a failed connect throws instead of returning an Error.
        using var connection = new ConnectionFactory().CreateConnection(cs.NATSServerURL);

        // Any node type other than Agent runs as a coordinator.
        return cs.NodeType == NodeType.Agent
            ? await runAgent(env, cs, connection, stop)
            : await runCoordinator(env, cs, groups, connection);
    }

    /// <summary>Serves one session after another, each with a host of its own, until stopped.</summary>
    private static async Task<FSharpResult<FSharpList<NodeSessionResult>, Errors.IFault>> runAgent(
        Env.EnvState env, ClusterSettings cs, IConnection connection, CancellationToken stop)
    {
        // Generated once, so every session this process serves uses the same agent id.
        var agentId = AgentClient.genAgentId();
        var settings = new AgentHost.AgentHostSettings(agentId, cs.ClusterId, cs.NATSServerURL, cs.AgentGroup.Value);
        var createLogger = FuncConvert.FromFunc((Infra.Logger.LoggerInitSettings s) => Infra.Logger.create(s, env.NBomberContext.LoggerConfig));
        var results = new System.Collections.Generic.List<NodeSessionResult>();
        Infra.LogExt.LogInfo(env.Dep, "Agent {0} of group {1} is waiting for sessions", agentId, settings.AgentGroup);
        // Cancellation is checked only between sessions; a session in progress is cut off by
        // WaitAsync below.
        while (!stop.IsCancellationRequested)
        {
            using AgentClient.IAgentClient client = new AgentClient.NatsAgentClient(AgentClient.createSettings(agentId, cs.ClusterId), connection);
            // Each session gets a new client, which has its session reset to an empty id and is
            // initialised before the host subscribes to commands on it.
            client.ResetSession(env.Dep, "");
            client.Init();
            // Client and host are disposed at the end of each pass, so no subscription carries
            // over into the next session.
            using var host = new AgentHost.AgentHostService(env.Dep, env.RegisterScenarios, settings, env.NodeInfo, createLogger, client);
            host.subscribeOnCommands();
            try
            {
                // When stop is cancelled, WaitAsync throws OperationCanceledException and no
                // result is added for that session.
                results.Add(await host.SessionTask.WaitAsync(stop));
            }
            catch (OperationCanceledException)
            {
                // stopped, or a session ended without final stats
            }
        }
        // Ok even when no session finished, in which case the list is empty.
        return FSharpResult<FSharpList<NodeSessionResult>, Errors.IFault>.NewOk(ListModule.OfSeq(results));
    }

    /// <summary>Runs one session over the agents the config asks for, then ends.</summary>
    private static async Task<FSharpResult<FSharpList<NodeSessionResult>, Errors.IFault>> runCoordinator(
        Env.EnvState env, ClusterSettings cs, FSharpList<AgentGroupSettings> groups, IConnection connection)
    {
        // The client is keyed by the cluster id and the session id in the environment's session
        // args.
        using var client = new CordClient.NatsCordClient(CordClient.createSettings(cs.ClusterId, env.SessionArgs.TestInfo.SessionId), connection);
        client.Init();
        using var cord = new CordHost.CordHostData(CordHost.validateLocalDevCluster(env.NodeInfo.MachineName), env.NodeInfo, env.Dep);
        // AgentsCount defaults to 0 when unset, and the agents' session args start with no
        // scenario partitions.
        var result = await cord.RunSession(
            new CordHost.CordHostSettings(env.SessionArgs, client, env.RegisterScenarios, false, OptionModule.DefaultValue(0, cs.AgentsCount)),
            new AgentsSessionArgs(env.SessionArgs, groups, MapModule.Empty<string, FSharpMap<string, ScenarioPartition>>()));
        // A successful run yields a one-element list holding that session's result.
        return result.IsError
            ? error(result.ErrorValue)
            : FSharpResult<FSharpList<NodeSessionResult>, Errors.IFault>.NewOk(ListModule.OfArray(new[] { result.ResultValue.SessionResult }));
    }
}
