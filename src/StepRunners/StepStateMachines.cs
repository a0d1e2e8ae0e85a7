/*
 * Runs one named load-test step, times it with the context's stopwatch and sends a measurement to
 * the scenario stats actor's queue. The handle method checks the step name, casts the context to
 * ScenarioContext.uv, and picks whether to start measure on the current thread or through
 * Task.Run. The measure method turns cancellation into a timeout response and any other exception
 * into a logged unhandled failure, and it enqueues a measurement for each outcome. Back in handle,
 * an error result becomes a RestartScenarioIteration exception when the context's restart flag is
 * set.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.FSharp.Core;

using NBomber.Contracts;
using NBomber.Domain;
using NBomber.Domain.Stats;
using static NBomber.Errors;
using NBomber.Contracts.Internal;
using NBomber.FSharp;

namespace StepRunners
{
    internal static class StepStateMachines
    {
        public static async Task<Response<T>> measure<T>(
            string name,
            FSharpFunc<Unit, Task<Response<T>>> run,
            ScenarioContext.uv ctx)
        {
            // Read once before the step runs, so every measurement from this call uses the same
            // value.
            var timeBucket = ctx.args.aov;

            var startTime = ctx.sw.Elapsed;

            try
            {
                // Passing null supplies F# unit.
                var res = await run.Invoke(null);

                // For example, a start of 1.200 s and an elapsed time of 1.450 s give 250 ms.
                var latency = ctx.sw.Elapsed - startTime;

                // An atomic add keeps concurrent updates to the shared size counter from being
                // lost.
                Interlocked.Add(ref ctx._scenarioDataSize, res.SizeBytes);

                var measurement = new Measurement(name, false, 0, res, timeBucket, latency);
                ctx._scnActor._queue.Enqueue(ScenarioStatsActor.ActorMessage.NewAddMeasurement(measurement));

                return res;
            }
            catch (OperationCanceledException)
            {
                var latency = ctx.sw.Elapsed - startTime;

                var timeout = ResponseInternal.failTimeout<T>();
                var measurement = new Measurement(name, false, 0, timeout, timeBucket, latency);
                ctx._scnActor._queue.Enqueue(ScenarioStatsActor.ActorMessage.NewAddMeasurement(measurement));

                return timeout;
            }
            catch (Exception ex)
            {
                var latency = ctx.sw.Elapsed - startTime;

                ctx.Logger.Error(ex, "Unhandled exception for Scenario: {0}, Step: {1}", ctx.ScenarioInfo.ScenarioName, name);
                var failure = ResponseInternal.failUnhandled<T>(ex);
                var measurement = new Measurement(name, false, 0, failure, timeBucket, latency);
                ctx._scnActor._queue.Enqueue(ScenarioStatsActor.ActorMessage.NewAddMeasurement(measurement));

                return failure;
            }
        }

        public static async Task<Response<T>> handle<T>(
            string name,
            IScenarioContext context,
            FSharpFunc<Unit, Task<Response<T>>> run)
        {
            // This name is reserved, so using it asks the context to stop the current test.
            if (name == "global information")
            {
                context.StopCurrentTest("The 'global information' is a reserved name that can't be used for the step name. Please use any different name.");
            }

            // The cast throws InvalidCastException if the context is a different implementation.
            var ctx = (ScenarioContext.uv)context;

            Task<Response<T>> step;
            // With no synchronization context and the default scheduler, measure starts inline.
            // Otherwise Task.Run moves it to the thread pool, so its awaits do not resume on the
            // caller's context or custom scheduler.
            if (SynchronizationContext.Current == null && TaskScheduler.Current == TaskScheduler.Default)
            {
                step = measure(name, run, ctx);
            }
            else
            {
                step = Task.Run(() => measure(name, run, ctx));
            }

            var result = await step;
            // The measurement has already been queued by this point, so a restart still counts the
            // failed step.
            if (result.IsError && ctx._restartIteration)
            {
                throw new RestartScenarioIteration();
            }
            return result;
        }
    }
}
