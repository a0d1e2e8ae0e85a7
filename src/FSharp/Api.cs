/*
 * Turns user delegates and values into the contract types. Step.run wraps the step delegate in an
 * adapter for StepStateMachines.handle, and Response builds Response values. Scenario builds a
 * ScenarioProps, and each with function builds a new ScenarioProps with one field replaced instead
 * of changing its argument. Every with function takes the props last except withLoadSimulations,
 * whose params array has to come last.
 */
using System;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NBomber.Contracts;
using StepRunners;

// The user-facing API: steps, responses and scenarios, taking .NET delegates.
namespace NBomber.FSharp
{
    internal static class Step
    {
        /// <summary>Runs and measures a step of the current iteration (see StepStateMachines.handle).</summary>
        internal static Task<Response<T>> run<T>(string name, IScenarioContext context, Func<Task<Response<T>>> run) =>
            StepStateMachines.handle(name, context, new FuncAdapters.ResponseRunAdapter<T>(run));
    }

    internal static class Response
    {
        /// <summary>
        /// The payload is null and typed as object; the false second argument is the only value
        /// fail changes, to true.
        /// </summary>
        internal static Response<object> ok(string statusCode = "", long sizeBytes = 0, string message = "") =>
            new(statusCode, false, sizeBytes, message, null);

        /// <summary>
        /// Same as ok, but carries a typed payload, so the result is a Response&lt;T&gt;.
        /// </summary>
        internal static Response<T> ok<T>(T payload, string statusCode = "", long sizeBytes = 0, string message = "") =>
            new(statusCode, false, sizeBytes, message, payload);

        /// <summary>
        /// Takes message before sizeBytes, unlike ok, so callers that pass these by position must
        /// keep this order.
        /// </summary>
        internal static Response<object> fail(string statusCode = "", string message = "", long sizeBytes = 0) =>
            new(statusCode, true, sizeBytes, message, null);
    }

    internal static class Scenario
    {
        /// <summary>A scenario with one copy kept for the default duration and the default warm-up.</summary>
        internal static ScenarioProps create(string name, Func<IScenarioContext, Task<IResponse>> run) =>
            new(name, run, null, null,
                FSharpList<LoadSimulation>.Cons(LoadSimulation.NewKeepConstant(1, Constants.DefaultDuration), FSharpList<LoadSimulation>.Empty),
                FSharpOption<TimeSpan>.Some(Constants.DefaultWarmUpDuration));

        internal static ScenarioProps withInit(Func<IScenarioInitContext, Task> init, ScenarioProps s) =>
            new(s.ScenarioName, s.Run, init, s.Clean, s.LoadSimulations, s.WarmUpDuration);

        internal static ScenarioProps withClean(Func<IScenarioInitContext, Task> clean, ScenarioProps s) =>
            new(s.ScenarioName, s.Run, s.Init, clean, s.LoadSimulations, s.WarmUpDuration);

        /// <summary>
        /// A call with no simulations gives an empty list, which replaces the single KeepConstant
        /// that create sets.
        /// </summary>
        internal static ScenarioProps withLoadSimulations(ScenarioProps s, params LoadSimulation[] simulations) =>
            new(s.ScenarioName, s.Run, s.Init, s.Clean, ListModule.OfArray(simulations), s.WarmUpDuration);

        internal static ScenarioProps withWarmUpDuration(TimeSpan duration, ScenarioProps s) =>
            new(s.ScenarioName, s.Run, s.Init, s.Clean, s.LoadSimulations, FSharpOption<TimeSpan>.Some(duration));

        /// <summary>
        /// A null FSharpOption is None, so no warm-up duration is set.
        /// </summary>
        internal static ScenarioProps withoutWarmUp(ScenarioProps s) =>
            new(s.ScenarioName, s.Run, s.Init, s.Clean, s.LoadSimulations, null);
    }
}
