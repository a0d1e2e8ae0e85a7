/*
 * Builds and refreshes the runtime environment for a test session. init makes a temporary session
 * id, node info, a logger and the shared dependency, then builds the scenarios and session
 * arguments. If either of those steps fails, it disposes the logger and returns the fault.
 * EnvState holds the results, with NodeInfo and SessionArgs settable so that updateFor can later
 * swap in a new session id and node type, replace the logger and delete the report folder of the
 * old session.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using NBomber;
using NBomber.Contracts;
using NBomber.Contracts.Internal;
using NBomber.Contracts.Stats;
using Serilog;
using Errors = NBomber.Errors;

namespace NBomber.DomainServices.Runners;

internal static partial class Env
{
    /// <summary>
    /// Options for an environment: whether the logger should be disposed, and a completion source
    /// for the session result.
    /// </summary>
    [Serializable]
    internal sealed class EnvArgs(bool disposeLogger, TaskCompletionSource<NodeSessionResult> agentTask)
    {
        internal bool DisposeLogger { get; } = disposeLogger;
        internal TaskCompletionSource<NodeSessionResult> AgentTask { get; } = agentTask;
        /// <summary>
        /// Each access builds a new instance with its own TaskCompletionSource, so callers never
        /// share one; NotDisposeLogger differs only in the flag.
        /// </summary>
        internal static EnvArgs Default => new(true, new TaskCompletionSource<NodeSessionResult>());
        internal static EnvArgs NotDisposeLogger => new(false, new TaskCompletionSource<NodeSessionResult>());
    }

    [Serializable]
    internal sealed partial class EnvState(Infra.IGlobalDependency dep, FSharpList<Domain.DomainTypes.Scenario> registerScenarios, NBomber.Contracts.NBomberContext nBomberContext, EnvArgs envArgs, NodeInfo nodeInfo, SessionArgs sessionArgs) : IDisposable
    {
        internal Infra.IGlobalDependency Dep { get; } = dep;
        internal FSharpList<Domain.DomainTypes.Scenario> RegisterScenarios { get; } = registerScenarios;
        internal NBomber.Contracts.NBomberContext NBomberContext { get; } = nBomberContext;
        internal EnvArgs EnvArgs { get; } = envArgs;
        internal NodeInfo NodeInfo { get; set; } = nodeInfo;
        internal SessionArgs SessionArgs { get; set; } = sessionArgs;
    }

    internal static void updateFor(NodeType nodeType, string sessionId, EnvState env)
    {
        // Read before SessionArgs is replaced, because the report folder to delete is resolved
        // from the old session id.
        var oldSessionId = env.SessionArgs.TestInfo.SessionId;
        var reportFolder = NBomberContext.getReportFolderOrDefault(oldSessionId, env.NBomberContext);

        var testInfo = new TestInfo(
            sessionId, env.SessionArgs.TestInfo.TestSuite, env.SessionArgs.TestInfo.TestName, env.SessionArgs.TestInfo.ClusterId, env.SessionArgs.TestInfo.Created);

        // The result is unwrapped with getOk rather than checked for an error as init does.
        var sessionArgs = Extensions.Internal.Result.getOk(NBomberContext.createSessionArgs(testInfo, env.NBomberContext));

        // Only the node type changes; every other field is copied from the current node info.
        var nodeInfo = new NodeInfo(
            env.NodeInfo.MachineName, nodeType, env.NodeInfo.CurrentOperation, env.NodeInfo.OS, env.NodeInfo.DotNetVersion,
            env.NodeInfo.Processor, env.NodeInfo.CoresCount, env.NodeInfo.NBomberVersion);

        var logger = createLogger(testInfo, nodeInfo, env.NBomberContext);
        var oldLogger = env.Dep.Logger;

        // The new logger is installed before the old one is disposed, so Dep never holds a
        // disposed logger.
        env.Dep.Logger = logger;
        Infra.Logger.disposeLogger(oldLogger);

        // Any deletion error, such as a missing folder, is swallowed so the update still
        // completes.
        try
        {
            Directory.Delete(reportFolder, recursive: true);
        }
        catch (Exception)
        {
            // ignored
        }

        env.NodeInfo = nodeInfo;
        env.SessionArgs = sessionArgs;
    }

    internal static FSharpResult<EnvState, Errors.IFault> init(EnvArgs envArgs, NBomber.Contracts.NBomberContext context)
    {
        // The temporary- prefix marks a placeholder id, which updateFor can replace later.
        var testInfo = new TestInfo($"temporary-{Infra.Dependency.createSessionId()}", NBomberContext.getTestSuite(context),
            NBomberContext.getTestName(context), NBomberContext.getClusterId(context), DateTime.UtcNow);

        var version = typeof(NBomber.Contracts.NBomberContext).Assembly.GetName().Version;
        var nodeInfo = Infra.NodeInfoModule.init(NodeType.SingleNode, version);
        var appType = Infra.NodeInfoModule.getApplicationType();
        var logger = createLogger(testInfo, nodeInfo, context);
        var dep = Infra.Dependency.create(appType, logger, context);

        var scRes = Domain.ScenarioModule.createScenarios(context.Scenarios);
        if (scRes.IsError)
        {
            // On failure no EnvState is created to own the logger, so it is disposed here.
            Infra.Logger.disposeLogger(logger);
            return FSharpResult<EnvState, Errors.IFault>.NewError(scRes.ErrorValue);
        }

        var scenarios = scRes.ResultValue;

        var saRes = NBomberContext.createSessionArgs(testInfo, context);
        if (saRes.IsError)
        {
            Infra.Logger.disposeLogger(logger);
            return FSharpResult<EnvState, Errors.IFault>.NewError(saRes.ErrorValue);
        }

        var sessionArgs = saRes.ResultValue;
        return FSharpResult<EnvState, Errors.IFault>.NewOk(new EnvState(dep, scenarios, context, envArgs, nodeInfo, sessionArgs));
    }
}
