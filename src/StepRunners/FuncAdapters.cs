/*
 * Wraps C# delegates as F# function values so they can be passed where NBomber's F# API expects an
 * FSharpFunc. Each nested class keeps its delegate in a public field set by its constructor, and
 * its Invoke override forwards to that delegate and returns the result unchanged. The adapters
 * over Unit ignore their argument and call a parameterless delegate. The adapters hold no shared
 * state, so each instance depends only on the delegate it was built with.
 */
using System;
using System.Threading.Tasks;

using Microsoft.FSharp.Core;

using NBomber.Contracts;
using NBomber.Contracts.Stats;

using Serilog;

namespace StepRunners
{
    /// <summary>
    /// Every adapter here follows the same pattern: a constructor stores one delegate, and Invoke
    /// forwards straight to it without catching or altering anything.
    /// </summary>
    internal static class FuncAdapters
    {
        [Serializable]
        internal sealed class ResponseRunAdapter<T> : FSharpFunc<Unit, Task<Response<T>>>
        {
            /// <summary>
            /// The field is public and not readonly, so reassigning it changes what later Invoke
            /// calls run.
            /// </summary>
            public Func<Task<Response<T>>> run;

            internal ResponseRunAdapter(Func<Task<Response<T>>> run)
            {
                this.run = run;
            }

            /// <summary>
            /// F# represents unit as null, so the argument carries no data and is not used.
            /// </summary>
            public override Task<Response<T>> Invoke(Unit unitVar)
            {
                // Whatever the delegate's task produces, including a faulted or cancelled task,
                // goes back to the caller as is.
                return run.Invoke();
            }
        }

        [Serializable]
        internal sealed class ScenarioRunAdapter : FSharpFunc<IScenarioContext, Task<IResponse>>
        {
            public Func<IScenarioContext, Task<IResponse>> run;

            internal ScenarioRunAdapter(Func<IScenarioContext, Task<IResponse>> run)
            {
                this.run = run;
            }

            /// <summary>
            /// The context passed in by the F# side goes unchanged to the delegate.
            /// </summary>
            public override Task<IResponse> Invoke(IScenarioContext arg)
            {
                return run.Invoke(arg);
            }
        }

        [Serializable]
        internal sealed class ScenarioInitAdapter : FSharpFunc<IScenarioInitContext, Task>
        {
            public Func<IScenarioInitContext, Task> initFunc;

            internal ScenarioInitAdapter(Func<IScenarioInitContext, Task> initFunc)
            {
                this.initFunc = initFunc;
            }

            public override Task Invoke(IScenarioInitContext arg)
            {
                return initFunc.Invoke(arg);
            }
        }

        /// <summary>
        /// Cleanup uses the same IScenarioInitContext type as initialization, so the two adapters
        /// differ only in which delegate they hold.
        /// </summary>
        [Serializable]
        internal sealed class ScenarioCleanAdapter : FSharpFunc<IScenarioInitContext, Task>
        {
            public Func<IScenarioInitContext, Task> cleanFunc;

            internal ScenarioCleanAdapter(Func<IScenarioInitContext, Task> cleanFunc)
            {
                this.cleanFunc = cleanFunc;
            }

            public override Task Invoke(IScenarioInitContext arg)
            {
                return cleanFunc.Invoke(arg);
            }
        }

        [Serializable]
        internal sealed class ReportDataAdapter : FSharpFunc<ReportData, ReportData>
        {
            public Func<ReportData, ReportData> handler;

            internal ReportDataAdapter(Func<ReportData, ReportData> handler)
            {
                this.handler = handler;
            }

            /// <summary>
            /// The handler's return value replaces the report data, whether it is the same instance
            /// or a new one.
            /// </summary>
            public override ReportData Invoke(ReportData arg)
            {
                return handler.Invoke(arg);
            }
        }

        [Serializable]
        internal sealed class LoggerConfigAdapter : FSharpFunc<Unit, LoggerConfiguration>
        {
            public Func<LoggerConfiguration> createLoggerConfig;

            internal LoggerConfigAdapter(Func<LoggerConfiguration> createLoggerConfig)
            {
                this.createLoggerConfig = createLoggerConfig;
            }

            /// <summary>
            /// The factory runs on every Invoke, so repeated calls get whatever it builds each
            /// time.
            /// </summary>
            public override LoggerConfiguration Invoke(Unit unitVar)
            {
                return createLoggerConfig.Invoke();
            }
        }
    }
}
