/*
 * Builds an agent's session service: it stores the settings, registered scenarios, node info,
 * logger factory and agent client, and creates one test host over those scenarios. SessionTask
 * exposes the session result once it is set. getCurrentAgentInfo joins the client's agent id, the
 * configured group and the test host's node info. Dispose releases the reporting manager, if there
 * is one, and then the test host.
 */
using System;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NBomber.Contracts.Internal;
using NBomber.Contracts.Stats;
using static NBomber.Domain.DomainTypes;
using NBomber.Infra;
using Serilog;
using static NBomber.Contracts.Cluster;

namespace NBomber.DomainServices.Cluster.Agent
{
    internal static partial class AgentHost
    {
        internal partial class AgentHostService
        {
            /// <summary>One session's agent: its own test host over the registered scenarios,
            /// answering the commands the agent client brings once subscribeOnCommands runs.</summary>
            internal AgentHostService(IGlobalDependency dep, FSharpList<Scenario> regScenarios, AgentHostSettings settings, NodeInfo nodeInfo,
                FSharpFunc<Logger.LoggerInitSettings, ILogger> createLogger, AgentClient.IAgentClient agentClient)
            {
                // Continuations waiting on SessionTask run asynchronously, not inline on the
                // thread that completes it.
                this.tcs = new TaskCompletionSource<NodeSessionResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                this.settings = settings;
                this.regScenarios = regScenarios;
                this.nodeInfo = nodeInfo;
                this.createLogger = createLogger;
                this.agentClient = agentClient;
                this._dep = dep;
                this._currentSessionId = "";
                this._testHost = new TestHost.TestHost(dep, regScenarios, nodeInfo);
            }

            /// <summary>Completes with the session result when the coordinator ends the session.</summary>
            internal Task<NodeSessionResult> SessionTask => tcs.Task;

            internal AgentNodeInfo getCurrentAgentInfo() => new(agentClient.AgentId, settings.AgentGroup, _testHost.CurrentNodeInfo);

            public void Dispose()
            {
                _reportingManager?.Dispose();
                _testHost.Dispose();
            }
        }
    }
}
