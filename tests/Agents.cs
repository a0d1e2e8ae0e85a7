/*
 * Builds an agent node in process the way the runner joins one, with its own NATS connection, an
 * agent client with a generated id for cluster c1, and an agent host subscribed to commands.
 * ErrorLog is a Serilog sink that records the rendered messages of Error-level and higher events.
 * Both the agent's dependency and the host's logger factory write to it, so tests can see what the
 * node refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NATS.Client;
using NBomber.Contracts;
using NBomber.Contracts.Stats;
using NBomber.Domain;
using NBomber.DomainServices.Cluster.Agent;
using NBomber.Infra;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace LoadCluster.Tests
{
    /// <summary>Keeps the messages of the errors logged, to see what a node refused.</summary>
    internal sealed class ErrorLog : ILogEventSink
    {
        internal readonly List<string> Errors = new();
        /// <summary>
        /// Emit can run on logging threads while a test reads, so every access to the list happens
        /// under its lock.
        /// </summary>
        public void Emit(LogEvent e) { if (e.Level >= LogEventLevel.Error) lock (Errors) Errors.Add(e.RenderMessage()); }
        /// <summary>
        /// Each call makes a new logger, but all of them write to this one sink.
        /// </summary>
        internal ILogger Logger() => new LoggerConfiguration().WriteTo.Sink(this).CreateLogger();
        internal bool Has(string text) { lock (Errors) return Errors.Any(x => x.Contains(text)); }
    }

    /// <summary>An agent node in process, joined as the runner joins it: its NATS client and host.</summary>
    internal sealed class Agent : IDisposable
    {
        internal readonly IConnection Connection;
        internal readonly AgentClient.IAgentClient Client;
        internal readonly AgentHost.AgentHostService Host;
        internal readonly ErrorLog Log = new();

        internal Agent(Nats nats, string group, params ScenarioProps[] scenarios)
        {
            Connection = nats.Connect();
            var agentId = AgentClient.genAgentId();
            Client = new AgentClient.NatsAgentClient(AgentClient.createSettings(agentId, "c1"), Connection);
            var dep = Dependency.create(ApplicationType.Test, Log.Logger(), Engine.context);
            Client.ResetSession(dep, "");
            Client.Init();
            // The logger factory ignores its init settings and returns a logger on the same
            // ErrorLog. The host is bound to the agent id, cluster c1, the fixture's NATS URL and
            // the group.
            Host = new AgentHost.AgentHostService(dep, ScenarioModule.createScenarios(ListModule.OfArray(scenarios)).ResultValue,
                new AgentHost.AgentHostSettings(agentId, "c1", nats.Url, group), Cluster.nodeInfo(NodeType.Agent),
                FuncConvert.FromFunc((NBomber.Infra.Logger.LoggerInitSettings _) => Log.Logger()), Client);
            Host.subscribeOnCommands();
            // The flush makes a round trip to the server, so the host's subscription is in place
            // before a test publishes commands.
            Connection.Flush();
        }

        internal string Id => Client.AgentId;

        /// <summary>
        /// The host is disposed first, then the client, then the connection they both use.
        /// </summary>
        public void Dispose()
        {
            Host.Dispose();
            Client.Dispose();
            Connection.Dispose();
        }
    }
}
