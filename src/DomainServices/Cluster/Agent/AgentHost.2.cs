/*
 * Runs one load-test agent in a cluster. It takes agent commands from a message client and drives
 * a local test host through a session: it adopts a session id, initializes with that session's
 * arguments, warms up, runs the load, builds final statistics and hands the session result back.
 * Commands are validated first. Only node-info, new-session, final-stats and realtime-stats
 * requests skip the session-id check. Stop commands from the wider cluster are routed to the same
 * test host. State such as the session id, reporting manager and session result is kept in mutable
 * fields, so later commands depend on earlier ones having arrived.
 */
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using NBomber.Contracts;
using static NBomber.Contracts.Cluster;
using NBomber.Contracts.Internal;
using NBomber.Contracts.Metrics;
using NBomber.Contracts.Stats;
using NBomber.Domain;
using static NBomber.Domain.DomainTypes;
using NBomber.DomainServices.Reports;
using NBomber.Infra;
using Serilog;
using Spectre.Console;
using Spectre.Console.Rendering;
using System;
using System.Collections;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace NBomber.DomainServices.Cluster.Agent
{
    [CompilationMapping(SourceConstructFlags.Module)]
    internal static partial class AgentHost
    {
        /// <summary>
        /// Passes the command through only when the message header's session id equals the agent's
        /// current one, compared by ordinal string equality, where two nulls are equal. For
        /// example, header "s2" against current "s1" yields an error that names "s1".
        /// </summary>
        internal static FSharpResult<AgentCommand, string> validateCurrentSession(AgentHost.AgentHostService @this, Message<AgentCommand> msg)
        {
            if (string.Equals(msg.Headers.SessionId, @this._currentSessionId))
            {
                return FSharpResult<AgentCommand, string>.NewOk(msg.Payload);
            }
            return FSharpResult<AgentCommand, string>.NewError($"The current agent has a different session id: {@this._currentSessionId}");
        }

        [Serializable]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        internal partial class AgentHostService : IDisposable
        {
            /// <summary>
            /// Completed by handleCommand with the built session result, or cancelled when none
            /// exists yet; because TrySet calls are used, only the first completion takes effect.
            /// </summary>
            internal TaskCompletionSource<NodeSessionResult> tcs;

            /// <summary>
            /// Supplies the agent group, which selects this agent's share of the cluster session
            /// arguments and tags the session log.
            /// </summary>
            internal AgentHost.AgentHostSettings settings;

            /// <summary>
            /// Registered scenarios from which toSessionArgs picks the ones this agent runs.
            /// </summary>
            internal FSharpList<Scenario> regScenarios;

            /// <summary>
            /// Only its NodeType is read here, for logger settings and for creating the reporting
            /// manager.
            /// </summary>
            internal NodeInfo nodeInfo;

            /// <summary>
            /// Logger factory called once per init, so each session writes to the log file named in
            /// its own run settings.
            /// </summary>
            internal FSharpFunc<NBomber.Infra.Logger.LoggerInitSettings, ILogger> createLogger;

            internal AgentClient.IAgentClient agentClient;

            /// <summary>
            /// Shared dependency whose Logger is replaced on every init; code logging through it
            /// after the swap uses the new session's logger.
            /// </summary>
            internal IGlobalDependency _dep;

            /// <summary>
            /// Set by the new-session command and compared by validateCurrentSession; commands tied
            /// to a session are rejected until it matches their header.
            /// </summary>
            internal string _currentSessionId;

            internal NBomber.DomainServices.TestHost.TestHost _testHost;

            /// <summary>
            /// Created only when load starts; buildFinalStats reads it, so final statistics must
            /// not be requested before the load command has run.
            /// </summary>
            internal NBomber.DomainServices.TestHost.ReportingManager.IReportingManager _reportingManager;

            /// <summary>
            /// None until buildFinalStats finishes; the final-stats and completion branches of
            /// handleCommand check it before use.
            /// </summary>
            internal FSharpOption<NodeSessionResult> _sessionResult;

            /// <summary>
            /// Expects the run settings to carry load-time logger options with a log file path,
            /// since both option values are read directly.
            /// </summary>
            internal void startInitSession(SessionArgs sessionArgs)
            {
                NBomber.Infra.Logger.LoggerInitSettings loggerSettings = new NBomber.Infra.Logger.LoggerInitSettings(sessionArgs.runSettings.loadTimeLoggerOptions.Value.logFilePath.Value, sessionArgs.allScenarios, this.nodeInfo.NodeType, this.settings.AgentGroup);
                ILogger newLogger = this.createLogger.Invoke(loggerSettings);
                IGlobalDependency dep = this._dep;
                // The old logger is captured before the swap so it can be disposed only after the
                // new one is already in place.
                ILogger oldLogger = dep.Logger;
                dep.Logger = newLogger;
                NBomber.Infra.Logger.disposeLogger(oldLogger);
                // Rebinds the messaging client to the current session id and the new dependency
                // before any init traffic is sent.
                this.agentClient.ResetSession(this._dep, this._currentSessionId);
                // Every cluster command the test host raises is forwarded to the rest of the
                // cluster through the agent client; the subscription handle is discarded, so it
                // stays active.
                _ = CommonExtensions.SubscribeToObservable<ClusterCommand>(this._testHost.ClusterCommandStream, FSharpFunc<ClusterCommand, Unit>.FromConverter(command =>
                {
                    _ = this.agentClient.PublishClusterCommand(command);
                    return null;
                }));
                Task<FSharpResult<FSharpList<Scenario>, Errors.IFault>> initTask = this._testHost.StartInit(sessionArgs);
                // Not awaited: the command handler returns at once, and init failures surface only
                // as log entries from handleInitResult.
                _ = this.handleInitResult(initTask);
            }

            /// <summary>
            /// Converts the init outcome so that a fault is logged by message and reduced to an
            /// error with no payload, while success keeps the scenario list.
            /// </summary>
            private async Task<FSharpResult<FSharpList<Scenario>, Unit>> handleInitResult(Task<FSharpResult<FSharpList<Scenario>, Errors.IFault>> initTask)
            {
                FSharpResult<FSharpList<Scenario>, Errors.IFault> result = await initTask;
                if (result.IsError)
                {
                    NBomber.Infra.LogExt.LogError(this._dep, result.ErrorValue.Message);
                    return FSharpResult<FSharpList<Scenario>, Unit>.NewError(null);
                }
                return FSharpResult<FSharpList<Scenario>, Unit>.NewOk(result.ResultValue);
            }

            /// <summary>
            /// Request-style commands are accepted whatever the session; StartInit gets extra
            /// checks; every other command needs a matching session id.
            /// </summary>
            internal FSharpResult<AgentCommand, string> validateCommand(Message<AgentCommand> msg)
            {
                AgentCommand command = msg.Payload;
                if (command.IsGetNodeInfo)
                {
                    return FSharpResult<AgentCommand, string>.NewOk(msg.Payload);
                }
                if (command.IsStartNewSession)
                {
                    return FSharpResult<AgentCommand, string>.NewOk(msg.Payload);
                }
                if (command.IsGetFinalStats)
                {
                    return FSharpResult<AgentCommand, string>.NewOk(msg.Payload);
                }
                if (command.IsGetRealtimeStats)
                {
                    return FSharpResult<AgentCommand, string>.NewOk(msg.Payload);
                }
                if (command.IsStartInit)
                {
                    AgentsSessionArgs agentsArgs = ((AgentCommand.StartInit)command)._agentsArgs;
                    FSharpResult<AgentCommand, string> sessionCheck = AgentHost.validateCurrentSession(this, msg);
                    if (sessionCheck.IsError)
                    {
                        return FSharpResult<AgentCommand, string>.NewError(sessionCheck.ErrorValue);
                    }
                    // toSessionArgs returning None, seen here as null, means the agent's group has
                    // no place in the cluster arguments; rejecting that case here lets
                    // handleCommand read the option value without checking.
                    if (NBomberContext.AgentSessionArgs.toSessionArgs(this.settings.AgentGroup, this.agentClient.AgentId, this.regScenarios, agentsArgs) == null)
                    {
                        return FSharpResult<AgentCommand, string>.NewError($"AgentGroup doesn't match: {this.settings.AgentGroup}");
                    }
                    return FSharpResult<AgentCommand, string>.NewOk(msg.Payload);
                }
                return AgentHost.validateCurrentSession(this, msg);
            }

            /// <summary>
            /// Runs on the agent command stream. Validation errors are logged and the command is
            /// dropped, with no reply published to the sender.
            /// </summary>
            internal void handleCommand(Message<AgentCommand> msg)
            {
                FSharpResult<Unit, string> result;
                FSharpResult<AgentCommand, string> validation = this.validateCommand(msg);
                if (validation.IsError)
                {
                    result = FSharpResult<Unit, string>.NewError(validation.ErrorValue);
                }
                else
                {
                    AgentCommand command = validation.ResultValue;
                    // Tags are matched by number; only tags 1, 2 and 6 are cast to a named case
                    // here, and tag 0 along with any unlisted tag falls to the default, which
                    // replies with node info.
                    switch (command.Tag)
                    {
                        case 1:
                        {
                            string sessionId = ((AgentCommand.StartNewSession)command)._sessionId;
                            NBomber.Infra.LogExt.LogInfo(this._dep, "Received a new session: {0}", new object[]
                            {
                                sessionId
                            });
                            // From here on, session-bound commands must carry this id in their
                            // headers.
                            this._currentSessionId = sessionId;
                            break;
                        }
                        case 2:
                        {
                            AgentsSessionArgs agentsArgs = ((AgentCommand.StartInit)command)._agentsArgs;
                            // Recomputes the session arguments that validateCommand already proved
                            // present, so GetValue cannot meet None here.
                            this.startInitSession(OptionModule.GetValue<SessionArgs>(NBomberContext.AgentSessionArgs.toSessionArgs(this.settings.AgentGroup, this.agentClient.AgentId, this.regScenarios, agentsArgs)));
                            break;
                        }
                        case 3:
                        {
                            // Warm-up runs only for target scenarios that qualify; with none, this
                            // command does nothing.
                            FSharpList<Scenario> warmUpScenarios = ScenarioModule.getScenariosForWarmUp(this._testHost.TargetScenarios);
                            if (warmUpScenarios.Length > 0)
                            {
                                // Warm-up schedulers are built for the warm-up operation; the two
                                // null arguments are passed unchanged to the scheduler factory.
                                var schedulers = this._testHost.CreateScenarioSchedulers(warmUpScenarios, ScenarioOperation.WarmUpScenario, null, null);
                                _ = this._testHost.StartWarmUp(warmUpScenarios, schedulers);
                            }
                            break;
                        }
                        case 4:
                        {
                            // Schedulers for the real run are created here, and the same set is
                            // given to both the reporting manager and StartBombing so that reports
                            // follow the running schedulers.
                            var schedulers = this._testHost.CreateScenarioSchedulers(this._testHost.TargetScenarios, ScenarioOperation.NormalScenario, null, null);
                            this._reportingManager = NBomber.DomainServices.TestHost.ReportingManager.create(this._dep, schedulers, this._testHost.SessionArgs, this.nodeInfo.NodeType, this._testHost.MetricsActor);
                            // Starts the load with an empty threshold map, so the bombing itself
                            // evaluates no thresholds on this agent.
                            _ = this._testHost.StartBombing(schedulers, this._reportingManager, MapModule.Empty<string, NBomber.Domain.DomainTypes.Threshold[]>());
                            break;
                        }
                        case 5:
                        {
                            NBomber.Infra.LogExt.LogInfo(this._dep, "Calculating final statistics...");
                            Task<Unit> finalStatsTask;
                            // With no synchronization context and the default scheduler, the stats
                            // task starts directly on this thread until its first await; otherwise
                            // Task.Run moves it to the thread pool so it does not run under the
                            // caller's context.
                            if (SynchronizationContext.Current == null && TaskScheduler.Current == TaskScheduler.Default)
                            {
                                finalStatsTask = this.buildFinalStats();
                            }
                            else
                            {
                                finalStatsTask = Task.Run<Unit>(() => this.buildFinalStats());
                            }
                            // The task is not awaited; the result appears later in _sessionResult,
                            // and the final-stats and completion branches see it only after the
                            // task finishes.
                            break;
                        }
                        case 6:
                        {
                            TimeSpan duration = ((AgentCommand.GetRealtimeStats)command)._duration;
                            // Realtime stats cover the requested duration; Item1 holds optional
                            // scenario stats and Item2 holds the metric stats.
                            ValueTuple<FSharpOption<FSharpList<ScenarioStats>>, MetricStats> realtimeStats = this._testHost.GetRealtimeStats(duration);
                            AgentRealtimeStats agentStats = new AgentRealtimeStats(this.agentClient.AgentId, realtimeStats.Item1, realtimeStats.Item2, duration);
                            // Replies to the same message headers so the requester can match the
                            // result to its request.
                            _ = this.agentClient.PublishCommandResult<AgentRealtimeStats>(msg.Headers, agentStats);
                            break;
                        }
                        case 7:
                        {
                            FSharpOption<NodeSessionResult> sessionResult = this._sessionResult;
                            if (sessionResult != null)
                            {
                                NodeStats finalStats = sessionResult.Value.FinalStats;
                                // The published copy keeps every statistic but replaces plugin
                                // data and report files with empty arrays. When no session result
                                // exists yet, nothing is published and the requester receives no
                                // reply.
                                NodeStats stats = new NodeStats(finalStats.ScenarioStats, finalStats.Metrics, finalStats.Thresholds, finalStats.NodeInfo, finalStats.TestInfo, finalStats.AllRequestCount, finalStats.AllOkCount, finalStats.AllFailCount, finalStats.AllBytes, finalStats.Duration, Array.Empty<PluginData>(), Array.Empty<ReportFile>());
                                _ = this.agentClient.PublishCommandResult<NodeStats>(msg.Headers, stats);
                            }
                            break;
                        }
                        case 8:
                        {
                            FSharpOption<NodeSessionResult> sessionResult = this._sessionResult;
                            if (sessionResult != null)
                            {
                                // Finishing the session hands the stored result to whoever awaits
                                // tcs; without a result the task is cancelled instead.
                                _ = this.tcs.TrySetResult(sessionResult.Value);
                            }
                            else
                            {
                                _ = this.tcs.TrySetCanceled();
                            }
                            break;
                        }
                        default:
                        {
                            _ = this.agentClient.PublishCommandResult<AgentNodeInfo>(msg.Headers, this.getCurrentAgentInfo());
                            break;
                        }
                    }
                    // Ok is returned after any branch, including ones that only started background
                    // work that may still fail.
                    result = FSharpResult<Unit, string>.NewOk(null);
                }
                if (result.IsError)
                {
                    NBomber.Infra.LogExt.LogError(this._dep, result.ErrorValue);
                }
            }

            /// <summary>
            /// Builds statistics with no threshold results, turns them into a session result with
            /// an empty string and no agent list, and stores it before rendering, so later requests
            /// can read it even if rendering fails. It ends by disposing the test host, so no
            /// further test-host command can follow in this session.
            /// </summary>
            private async Task<Unit> buildFinalStats()
            {
                NodeStatsData statsData = await this._reportingManager.BuildStatsData(this._testHost.CurrentNodeInfo, Array.Empty<ThresholdResult>());
                NodeSessionResult sessionResult = this._testHost.BuildSessionResult(statsData, "", FSharpList<AgentNodeInfo>.Empty);
                this._sessionResult = FSharpOption<NodeSessionResult>.Some(sessionResult);
                Report.ReportsContent reports = Report.build(this._dep.Logger, sessionResult, this._testHost.TargetScenarios);
                // Only the console part of the built reports is written, one renderable at a time,
                // to the local console.
                foreach (IRenderable renderable in reports.ConsoleReport.Value)
                {
                    AnsiConsole.Write(renderable);
                }
                this._testHost.Dispose();
                return null;
            }

            /// <summary>
            /// Both subscriptions stay for the life of the service, since their handles are
            /// discarded; commands are handled on whatever thread the streams deliver them on.
            /// </summary>
            internal void subscribeOnCommands()
            {
                _ = CommonExtensions.SubscribeToObservable<Message<AgentCommand>>(this.agentClient.AgentCommandStream, FSharpFunc<Message<AgentCommand>, Unit>.FromConverter(msg =>
                {
                    this.handleCommand(msg);
                    return null;
                }));
                // Cluster messages are reduced to their payload first, so handleClusterCommand
                // does not see their headers.
                _ = CommonExtensions.SubscribeToObservable<ClusterCommand>(ObservableModule.Map<Message<ClusterCommand>, ClusterCommand>(FSharpFunc<Message<ClusterCommand>, ClusterCommand>.FromConverter(msg => msg.Payload), this.agentClient.ClusterCommandStream), FSharpFunc<ClusterCommand, Unit>.FromConverter(this.handleClusterCommand));
            }

            /// <summary>
            /// StopTest stops the whole test with its reason, a cluster-info request is ignored,
            /// and any other command is treated as StopScenario for the named scenario.
            /// </summary>
            private Unit handleClusterCommand(ClusterCommand command)
            {
                if (command is ClusterCommand.StopTest stopTest)
                {
                    _ = this._testHost.StopTest(stopTest._reason);
                    return null;
                }
                if (command is ClusterCommand._GetClusterInfo)
                {
                    return null;
                }
                ClusterCommand.StopScenario stopScenario = (ClusterCommand.StopScenario)command;
                this._testHost.StopScenario(stopScenario._scenarioName, stopScenario._reason);
                return null;
            }
        }

        /// <summary>
        /// Immutable settings record of four strings, with structural equality, hashing and
        /// ordering that compare agent id, cluster id, server URL and agent group in that order.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.RecordType | SourceConstructFlags.NonPublicRepresentation)]
        internal sealed class AgentHostSettings : IEquatable<AgentHostSettings>, IStructuralEquatable, IComparable<AgentHostSettings>, IComparable, IStructuralComparable
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly string _agentId;


            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly string _clusterId;


            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly string _natsServerUrl;


            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly string _agentGroup;


            [CompilationMapping(SourceConstructFlags.Field, 0)]
            internal string AgentId
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._agentId;
                }
            }


            [CompilationMapping(SourceConstructFlags.Field, 1)]
            internal string ClusterId
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._clusterId;
                }
            }


            [CompilationMapping(SourceConstructFlags.Field, 2)]
            internal string NATSServerURL
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._natsServerUrl;
                }
            }


            [CompilationMapping(SourceConstructFlags.Field, 3)]
            internal string AgentGroup
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._agentGroup;
                }
            }

            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(AgentHost.AgentHostSettings))]
            internal AgentHostSettings(string agentId, string clusterId, string natsServerUrl, string agentGroup)
            {
                this._agentId = agentId;
                this._clusterId = clusterId;
                this._natsServerUrl = natsServerUrl;
                this._agentGroup = agentGroup;
            }

            public override string ToString()
            {
                // Formats with F#'s %+A printer, which shows the record with each field name and
                // its value.
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<AgentHost.AgentHostSettings, string>>(new PrintfFormat<FSharpFunc<AgentHost.AgentHostSettings, string>, Unit, string, string, AgentHost.AgentHostSettings>("%+A")).Invoke(this);
            }

            /// <summary>
            /// Ordinal comparison field by field, stopping at the first difference; for example,
            /// equal agent ids and cluster ids "a" against "b" give a negative result without
            /// looking at the last two fields. A non-null instance ranks above null.
            /// </summary>
            public int CompareTo(AgentHost.AgentHostSettings obj)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        int num = string.CompareOrdinal(this._agentId, obj._agentId);
                        if (num < 0)
                        {
                            return num;
                        }
                        if (num > 0)
                        {
                            return num;
                        }
                        int num2 = string.CompareOrdinal(this._clusterId, obj._clusterId);
                        if (num2 < 0)
                        {
                            return num2;
                        }
                        if (num2 > 0)
                        {
                            return num2;
                        }
                        int num3 = string.CompareOrdinal(this._natsServerUrl, obj._natsServerUrl);
                        if (num3 < 0)
                        {
                            return num3;
                        }
                        if (num3 > 0)
                        {
                            return num3;
                        }
                        return string.CompareOrdinal(this._agentGroup, obj._agentGroup);
                    }
                    return 1;
                }
                if (obj != null)
                {
                    return -1;
                }
                return 0;
            }

            public int CompareTo(object obj)
            {
                // Casts and defers to the typed comparison, so ordering rules are the same for
                // both overloads.
                return this.CompareTo((AgentHost.AgentHostSettings)obj);
            }

            /// <summary>
            /// Same ordering as the typed CompareTo; the comparer argument is not consulted,
            /// because strings are always compared ordinally.
            /// </summary>
            public int CompareTo(object obj, IComparer comp)
            {
                AgentHost.AgentHostSettings agentHostSettings = (AgentHost.AgentHostSettings)obj;
                if (this != null)
                {
                    if ((AgentHost.AgentHostSettings)obj != null)
                    {
                        int num = string.CompareOrdinal(this._agentId, agentHostSettings._agentId);
                        if (num < 0)
                        {
                            return num;
                        }
                        if (num > 0)
                        {
                            return num;
                        }
                        int num2 = string.CompareOrdinal(this._clusterId, agentHostSettings._clusterId);
                        if (num2 < 0)
                        {
                            return num2;
                        }
                        if (num2 > 0)
                        {
                            return num2;
                        }
                        int num3 = string.CompareOrdinal(this._natsServerUrl, agentHostSettings._natsServerUrl);
                        if (num3 < 0)
                        {
                            return num3;
                        }
                        if (num3 > 0)
                        {
                            return num3;
                        }
                        return string.CompareOrdinal(this._agentGroup, agentHostSettings._agentGroup);
                    }
                    return 1;
                }
                if ((AgentHost.AgentHostSettings)obj != null)
                {
                    return -1;
                }
                return 0;
            }

            /// <summary>
            /// Folds field hashes in reverse order, agent group first and agent id last, each step
            /// adding a fixed constant and the shifted previous value; a null field contributes 0.
            /// For example, after the first step num equals the constant plus the agent group's
            /// hash.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                if (this != null)
                {
                    int num = 0;
                    num = -1640531527 + ((this._agentGroup?.GetHashCode() ?? 0) + ((num << 6) + (num >> 2)));
                    num = -1640531527 + ((this._natsServerUrl?.GetHashCode() ?? 0) + ((num << 6) + (num >> 2)));
                    num = -1640531527 + ((this._clusterId?.GetHashCode() ?? 0) + ((num << 6) + (num >> 2)));
                    num = -1640531527 + ((this._agentId?.GetHashCode() ?? 0) + ((num << 6) + (num >> 2)));
                    return num;
                }
                return 0;
            }

            public sealed override int GetHashCode()
            {
                // Delegates to the structural version with F#'s generic equality comparer; the
                // result depends only on the four string hashes.
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// Equal only when all four strings match by ordinal equality, checked in declaration
            /// order; two null fields count as equal.
            /// </summary>
            internal bool Equals(AgentHost.AgentHostSettings obj, IEqualityComparer comp)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        if (string.Equals(this._agentId, obj._agentId))
                        {
                            if (string.Equals(this._clusterId, obj._clusterId))
                            {
                                if (string.Equals(this._natsServerUrl, obj._natsServerUrl))
                                {
                                    return string.Equals(this._agentGroup, obj._agentGroup);
                                }
                                return false;
                            }
                            return false;
                        }
                        return false;
                    }
                    return false;
                }
                return obj == null;
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                AgentHost.AgentHostSettings agentHostSettings = obj as AgentHost.AgentHostSettings;
                // Any object that is not an AgentHostSettings, null included, compares unequal
                // without reaching the field checks.
                return agentHostSettings != null && this.Equals(agentHostSettings, comp);
            }

            /// <summary>
            /// Same field-by-field equality as the comparer overload, so both equality paths agree
            /// with GetHashCode.
            /// </summary>
            public bool Equals(AgentHost.AgentHostSettings obj)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        if (string.Equals(this._agentId, obj._agentId))
                        {
                            if (string.Equals(this._clusterId, obj._clusterId))
                            {
                                if (string.Equals(this._natsServerUrl, obj._natsServerUrl))
                                {
                                    return string.Equals(this._agentGroup, obj._agentGroup);
                                }
                                return false;
                            }
                            return false;
                        }
                        return false;
                    }
                    return false;
                }
                return obj == null;
            }

            /// <summary>
            /// Routes untyped equality to the typed check, so settings records equal by field count
            /// as equal keys in hashed collections.
            /// </summary>
            public sealed override bool Equals(object obj)
            {
                AgentHost.AgentHostSettings agentHostSettings = obj as AgentHost.AgentHostSettings;
                return agentHostSettings != null && this.Equals(agentHostSettings);
            }
        }
    }
}
