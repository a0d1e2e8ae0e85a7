using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NBomber.Contracts;
using NBomber.Contracts.Stats;
using Serilog;

namespace NBomber.Infra
{
    internal enum ApplicationType { Console, Process, Test }

    /// <summary>What every part of a node shares: the logger (swapped per session), how the
    /// program runs, the node type and the reporting sinks.</summary>
    internal interface IGlobalDependency
    {
        ILogger Logger { get; set; }
        ApplicationType ApplicationType { get; }
        NodeType NodeType { get; }
        FSharpList<IReportingSink> ReportingSinks { get; }
        /// <summary>User code's finalizer of the report data, if any.</summary>
        FSharpOption<FSharpFunc<ReportData, ReportData>> ReportFinalizer { get; }
    }

    internal static class Dependency
    {
        private sealed class GlobalDependency(ILogger logger, ApplicationType applicationType, NodeType nodeType,
            FSharpList<IReportingSink> reportingSinks, FSharpOption<FSharpFunc<ReportData, ReportData>> reportFinalizer) : IGlobalDependency
        {
            public ILogger Logger { get; set; } = logger;
            public ApplicationType ApplicationType { get; } = applicationType;
            public NodeType NodeType { get; } = nodeType;
            public FSharpList<IReportingSink> ReportingSinks { get; } = reportingSinks;
            public FSharpOption<FSharpFunc<ReportData, ReportData>> ReportFinalizer { get; } = reportFinalizer;
        }

        /// <summary>The node type is the config's (a single node without one).</summary>
        internal static IGlobalDependency create(ApplicationType appType, ILogger logger, NBomberContext context) =>
            new GlobalDependency(logger, appType,
                context.Config == null || context.Config.Value.ClusterSettings == null ? NodeType.SingleNode : context.Config.Value.ClusterSettings.NodeType,
                context.ReportingSinks ?? FSharpList<IReportingSink>.Empty, context.ReportFinalizer);

        internal static string createSessionId() => $"{DateTime.UtcNow:yyyy-MM-dd_HH.mm.ss}_session_{Guid.NewGuid().ToString("N")[..8]}";
    }

    internal static class NodeInfoModule
    {
        internal static Contracts.Stats.NodeInfo init(NodeType nodeType, Version version) =>
            new(Environment.MachineName, nodeType, OperationType.None, RuntimeInformation.OSDescription,
                RuntimeInformation.FrameworkDescription, RuntimeInformation.ProcessArchitecture.ToString(),
                Environment.ProcessorCount, version?.ToString() ?? "");

        /// <summary>Test when a test framework is loaded, Process when the output is redirected,
        /// Console otherwise.</summary>
        internal static ApplicationType getApplicationType()
        {
            var testHosts = new[] { "xunit", "nunit", "testhost", "Microsoft.VisualStudio.TestPlatform" };
            if (AppDomain.CurrentDomain.GetAssemblies().Any(a => testHosts.Any(t => a.FullName?.StartsWith(t, StringComparison.OrdinalIgnoreCase) == true)))
                return ApplicationType.Test;
            return Console.IsOutputRedirected ? ApplicationType.Process : ApplicationType.Console;
        }
    }

    internal static class Logger
    {
        /// <summary>Where a session's log goes and what it is tagged with.</summary>
        internal sealed class LoggerInitSettings(string logFilePath, FSharpList<string> allScenarios, NodeType nodeType, string agentGroup)
        {
            internal string LogFilePath { get; } = logFilePath;
            internal FSharpList<string> AllScenarios { get; } = allScenarios;
            internal NodeType NodeType { get; } = nodeType;
            internal string AgentGroup { get; } = agentGroup;
        }

        /// <summary>The user's logger config (or a Debug-level one) writing to the console
        /// (Information and up) and to the log file.</summary>
        internal static ILogger create(LoggerInitSettings settings, FSharpOption<FSharpFunc<Unit, LoggerConfiguration>> loggerConfig)
        {
            var config = loggerConfig == null ? new LoggerConfiguration().MinimumLevel.Debug() : loggerConfig.Value.Invoke(null);
            return config
                .Enrich.WithProperty("NodeType", settings.NodeType.ToString())
                .Enrich.WithProperty("AgentGroup", settings.AgentGroup ?? "")
                .Enrich.WithProperty("Scenarios", string.Join(", ", settings.AllScenarios ?? FSharpList<string>.Empty))
                .WriteTo.Console(restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Information)
                .WriteTo.File(settings.LogFilePath,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] [{NodeType} {AgentGroup}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();
        }

        internal static void disposeLogger(ILogger logger) => (logger as IDisposable)?.Dispose();
    }

    /// <summary>Logging through the shared dependency; a missing dependency or logger logs nothing.</summary>
    internal static class LogExt
    {
        internal static void LogInfo(this IGlobalDependency dep, string msg, params object[] args) => dep?.Logger?.Information(msg, args);
        internal static void LogInfoMsg(this IGlobalDependency dep, string msg) => dep?.Logger?.Information(msg);
        internal static void LogError(this IGlobalDependency dep, string msg) => dep?.Logger?.Error(msg);
        internal static void LogFatal(this IGlobalDependency dep, Exception ex, string msg) => dep?.Logger?.Fatal(ex, msg);
    }

    internal static class Operation
    {
        internal static class Retry
        {
            /// <summary>Calls f until it returns Ok, waiting delay after each Error.</summary>
            internal static async Task<FSharpResult<T, E>> retryForever<T, E>(TimeSpan delay, FSharpFunc<Unit, Task<FSharpResult<T, E>>> f)
            {
                while (true)
                {
                    var result = await f.Invoke(null);
                    if (result.IsOk) return result;
                    await Task.Delay(delay);
                }
            }

            /// <summary>Calls f until it returns Ok or the timeout passes (then the last Error),
            /// waiting delay after each Error; onError (may be null) sees each Error.</summary>
            internal static async Task<FSharpResult<T, E>> retryDuring<T, E>(TimeSpan timeout, TimeSpan delay,
                FSharpFunc<Unit, Task<FSharpResult<T, E>>> f, FSharpFunc<E, Unit> onError)
            {
                var deadline = DateTime.UtcNow + timeout;
                while (true)
                {
                    var result = await f.Invoke(null);
                    if (result.IsOk) return result;
                    onError?.Invoke(result.ErrorValue);
                    if (DateTime.UtcNow + delay >= deadline) return result;
                    await Task.Delay(delay);
                }
            }
        }
    }
}
