/*
 * Drives one scenario's load on this node. Start turns the warm-up, or the configured load
 * simulations in order, into running copies or injected iterations. Each simulation hands the
 * copies or rate it ended with to the next, so a ramp continues from it. Each iteration runs the
 * scenario with a fresh context and queues one measurement on the stats actor. Stop, or a user's
 * stop request, cancels the shared token that the run loops and delays check. After the last
 * simulation, Start cancels the copies and waits up to the scenario timeout for iterations still
 * in flight.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NBomber.Contracts;
using NBomber.Contracts.Internal;
using NBomber.Contracts.Stats;
using NBomber.Domain.Stats;
using Serilog;

namespace NBomber.Contracts
{
    /// <summary>What a scheduler runs: the warm-up or the measured run.</summary>
    internal enum ScenarioOperation { WarmUpScenario, NormalScenario }
}

namespace NBomber.Domain.Scheduler
{
    internal static class ScenarioScheduler
    {
        /// <summary>
        /// Runs one scenario's copies under its load simulations, one after another: constant
        /// copies (RampingConstant, KeepConstant, IterationsForConstant) or a rate of new
        /// iterations per interval (RampingInject, Inject, InjectRandom, IterationsForInject). A
        /// warm-up runs KeepConstant with the first simulation's copies/rate for the warm-up
        /// duration. This node runs the scenario's own numbers; with getScenarioClusterCount,
        /// _scenario and the simulation stats show the cluster's (scaled by the node count).
        /// </summary>
        internal sealed class Scheduler : IDisposable
        {
            internal readonly DomainTypes.Scenario _scenario;
            internal readonly ScenarioStatsActor _statsActor;

            private readonly ILogger _logger;
            /// <summary>
            /// The unscaled scenario: its run function, simulations, warm-up duration and timeout
            /// drive what this node actually does.
            /// </summary>
            private readonly DomainTypes.Scenario _runScenario;
            private readonly ScenarioOperation _operation;
            private readonly int _clusterCount;
            private readonly ScenarioContext.Args _ctxArgs;
            private readonly Stopwatch _sw = new();
            /// <summary>
            /// Cancelled by Stop; its token cuts pending delays short, and IsStopped reads it.
            /// </summary>
            private readonly CancellationTokenSource _stop = new();
            private readonly Subject<string> _stopTest = new();
            /// <summary>
            /// Cancellation sources of the open-ended copies that setCopies keeps, newest last;
            /// locking this list also guards _copyTasks.
            /// </summary>
            private readonly List<CancellationTokenSource> _copies = new();
            /// <summary>
            /// Tasks of each copy started by startCopy; injected iterations are not here, and only
            /// _inFlight tracks them.
            /// </summary>
            private readonly List<Task> _copyTasks = new();
            private readonly Random _random = new();
            /// <summary>
            /// _inFlight counts iterations started but not finished, _copyNumber gives each copy or
            /// injected iteration its own number, and _stopTestRequested is a 0/1 flag.
            /// </summary>
            private int _inFlight, _copyNumber, _stopTestRequested;
            private string _simName = "";
            /// <summary>
            /// Written by the run loop and read from other threads by getSimulationStats, hence the
            /// Volatile access.
            /// </summary>
            private int _simValue;

            internal Scheduler(ILogger logger, DomainTypes.Scenario scenario, ScenarioPartition partition, ScenarioOperation operation,
                ScenarioStatsActor statsActor, FSharpOption<FSharpFunc<string, int>> getScenarioClusterCount)
            {
                _logger = logger;
                _runScenario = scenario;
                _operation = operation;
                _statsActor = statsActor;
                // A null option is F#'s None, so without a cluster function the count is 1 and the
                // reported value is this node's own.
                _clusterCount = getScenarioClusterCount == null ? 1 : getScenarioClusterCount.Value.Invoke(scenario.scenarioName);
                // The coordinator scales a list, so the scenario is wrapped in a one-item list and
                // the head is taken back.
                _scenario = getScenarioClusterCount == null ? scenario
                    : Cluster.Scenario.Coordinator.updateLoadSimulationsForCluster(getScenarioClusterCount.Value, FSharpList<DomainTypes.Scenario>.Cons(scenario, FSharpList<DomainTypes.Scenario>.Empty)).Head;
                var info = new ScenarioInfo(scenario.scenarioName, partition ?? new ScenarioPartition(1, 1));
                // Passing the actor's reporting interval makes the iterations' time buckets line
                // up with its reporting ticks.
                _ctxArgs = new ScenarioContext.Args(logger, info, statsActor, _sw, statsActor._reportingInterval, requestStopTest);
            }

            /// <summary>The reasons user code gave to StopCurrentTest (the first only); the test host
            /// stops the test on it.</summary>
            internal IObservable<string> StopTestRequests => _stopTest;
            internal TimeSpan Elapsed => _sw.Elapsed;
            internal bool IsStopped => _stop.IsCancellationRequested;

            /// <summary>The current simulation's name and copies (or rate), for the cluster when scaled.</summary>
            internal LoadSimulationStats getSimulationStats() => new(Volatile.Read(ref _simName), Volatile.Read(ref _simValue) * _clusterCount);

            /// <summary>
            /// Agent stats wait in the queue until the next reporting build merges them.
            /// </summary>
            internal void AddStatsFromAgent(ScenarioStats stats) =>
                _statsActor._queue.Enqueue(ScenarioStatsActor.ActorMessage.NewAddStatsFromAgent(stats));

            /// <summary>This node's stats of the whole run.</summary>
            internal Task<ScenarioStats> BuildFinalStats() => _statsActor.BuildFinalStats(getSimulationStats(), _sw.Elapsed);

            /// <summary>
            /// Copies see this only between iterations; an iteration already running is not
            /// cancelled.
            /// </summary>
            internal void Stop() => _stop.Cancel();

            private void requestStopTest(string reason)
            {
                // Exchange returns the old flag, so a repeated or concurrent request returns here
                // without logging or signalling.
                if (Interlocked.Exchange(ref _stopTestRequested, 1) == 1) return;
                _logger.Warning("Stopping test early: {Reason}", reason);
                // Stop runs before OnNext, so subscribers already see IsStopped as true.
                Stop();
                _stopTest.OnNext(reason);
            }

            /// <summary>Runs the operation to its end (or Stop) and waits for the iterations in flight.</summary>
            internal async Task<Unit> Start()
            {
                _sw.Start();
                _statsActor._currentOperation = _operation == ScenarioOperation.WarmUpScenario ? OperationType.WarmUp : OperationType.Bombing;
                // A first Inject with a rate of 20 warms up with 20 constant copies.
                var simulations = _operation == ScenarioOperation.WarmUpScenario
                    ? new[] { LoadSimulation.NewKeepConstant(Math.Max(1, firstValue()), _runScenario.warmUpDuration?.Value ?? Constants.DefaultWarmUpDuration) }
                    : _runScenario.loadSimulations.Select(x => x.simulation).ToArray();
                try
                {
                    // The first simulation starts from 0; a RampingConstant to 50 after a
                    // KeepConstant of 10 ramps from 10 to 50.
                    var copies = 0;
                    foreach (var sim in simulations)
                    {
                        if (IsStopped) break;
                        copies = await run(sim, copies);
                    }
                }
                finally
                {
                    // Runs on stop or exception as well; it cancels each open-ended copy, which
                    // then ends after its current iteration.
                    setCopies(0);
                    // In-flight iterations may finish (and be counted) within the scenario's timeout.
                    var deadline = _sw.Elapsed + _runScenario.timeout;
                    Task[] copyTasks;
                    // Snapshot taken under the lock, because startCopy adds tasks under it.
                    lock (_copies) copyTasks = _copyTasks.ToArray();
                    // Waits for the copies or for the timeout, whichever comes first, then polls
                    // _inFlight to catch injected iterations until the same deadline.
                    await Task.WhenAny(Task.WhenAll(copyTasks), Task.Delay(_runScenario.timeout));
                    while (Volatile.Read(ref _inFlight) > 0 && _sw.Elapsed < deadline) await Task.Delay(10);
                    // The clock stops after the drain, so Elapsed and the final duration include
                    // it.
                    _sw.Stop();
                    if (_operation == ScenarioOperation.NormalScenario) _statsActor._currentOperation = OperationType.Complete;
                }
                return null;
            }

            /// <summary>
            /// InjectRandom contributes its maxRate; an empty list or an unmatched kind gives 1.
            /// </summary>
            private int firstValue() => _runScenario.loadSimulations.IsEmpty ? 1 : _runScenario.loadSimulations.Head.simulation switch
            {
                LoadSimulation.RampingConstant s => s.copies, LoadSimulation.KeepConstant s => s.copies,
                LoadSimulation.RampingInject s => s.rate, LoadSimulation.Inject s => s.rate,
                LoadSimulation.InjectRandom s => s.maxRate, LoadSimulation.IterationsForConstant s => s.copies,
                LoadSimulation.IterationsForInject s => s.rate, _ => 1
            };

            /// <summary>
            /// Linear interpolation, with fraction capped at 1 and midpoints rounded to even: from
            /// 10 to 50 at 0.25 gives 20, and at 1.5 it gives 50.
            /// </summary>
            private static int ramp(int from, int to, double fraction) => (int)Math.Round(from + (to - from) * Math.Min(1, fraction));

            /// <summary>Runs one simulation; takes and returns the copies (or rate) it starts and ends with.</summary>
            private async Task<int> run(LoadSimulation sim, int previous)
            {
                // Each case returns the value a following ramp starts from.
                switch (sim)
                {
                    case LoadSimulation.RampingConstant s:
                        await runConstant("ramping_constant", f => ramp(previous, s.copies, f), s.during);
                        return s.copies;
                    case LoadSimulation.KeepConstant s:
                        await runConstant("keep_constant", _ => s.copies, s.during);
                        return s.copies;
                    case LoadSimulation.RampingInject s:
                        await runInject("ramping_inject", f => ramp(previous, s.rate, f), s.interval, s.during, -1);
                        return s.rate;
                    case LoadSimulation.Inject s:
                        await runInject("inject", _ => s.rate, s.interval, s.during, -1);
                        return s.rate;
                    case LoadSimulation.InjectRandom s:
                        // Next excludes its upper bound, hence the +1 that lets maxRate itself be
                        // drawn.
                        await runInject("inject_random", _ => _random.Next(s.minRate, s.maxRate + 1), s.interval, s.during, -1);
                        return s.maxRate;
                    case LoadSimulation.IterationsForConstant s:
                        setSimulation("iterations_for_constant", s.copies);
                        // This ends a previous simulation's open-ended copies. The fixed copies
                        // below are not in _copies, so only Stop or their iteration count ends
                        // them.
                        setCopies(0);
                        await Task.WhenAll(Enumerable.Range(0, s.copies).Select(_ => startCopy(s.iterations).task));
                        return s.copies;
                    case LoadSimulation.IterationsForInject s:
                        // TimeSpan.MaxValue leaves the iteration count as the only end.
                        await runInject("iterations_for_inject", _ => s.rate, s.interval, TimeSpan.MaxValue, s.iterations);
                        return s.rate;
                    default:
                        throw new ArgumentException($"Unknown load simulation: {sim}");
                }
            }

            private void setSimulation(string name, int value)
            {
                Volatile.Write(ref _simName, name);
                Volatile.Write(ref _simValue, value);
            }

            /// <summary>Every 100 ms sets the copies to target(fraction of the span gone by the end
            /// of those 100 ms), so a ramp reaches its target within the span.</summary>
            private async Task runConstant(string name, Func<double, int> target, TimeSpan during)
            {
                // For a 1 s ramp from 0 to 10, the first pass has t = 0 and step = 100 ms, so a
                // fraction of 0.1 sets 1 copy. A zero span skips the loop.
                var start = _sw.Elapsed;
                for (var t = TimeSpan.Zero; !IsStopped && t < during; t = _sw.Elapsed - start)
                {
                    // The last step is cut to what remains, so the ramp does not run past the
                    // span.
                    var step = TimeSpan.FromTicks(Math.Min(TimeSpan.FromMilliseconds(100).Ticks, (during - t).Ticks));
                    var copies = target((t + step) / during);
                    setSimulation(name, copies);
                    setCopies(copies);
                    await delay(step);
                }
                // A late delay can end the loop before a pass with fraction 1, so the end value is
                // set exactly here. On stop this is skipped, so no copies start.
                if (!IsStopped)
                {
                    setSimulation(name, target(1));
                    setCopies(target(1));
                }
            }

            /// <summary>At the start of each interval starts rate(fraction of the span gone by the
            /// interval's end) new iterations, until the span ends or (iterations >= 0) that many have
            /// started; a timed span lasts its whole duration.</summary>
            private async Task runInject(string name, Func<double, int> rate, TimeSpan interval, TimeSpan during, int iterations)
            {
                // This ends a previous constant simulation's copies, since injected iterations are
                // not copies.
                setCopies(0);
                var start = _sw.Elapsed;
                var started = 0;
                for (var tick = 0; !IsStopped && interval * tick < during && (iterations < 0 || started < iterations); tick++)
                {
                    // Ticks are timed from the span's start, so a late tick does not push back the
                    // later ones.
                    var scheduled = start + interval * tick;
                    if (scheduled > _sw.Elapsed) await delay(scheduled - _sw.Elapsed);
                    if (IsStopped) break;
                    // With a 1 s interval and a 5 s span ramping from 0 to 10, tick 0 gives 2 and
                    // tick 4 gives 10. The cap covers a last, partial interval.
                    var n = rate(Math.Min(1, interval * (tick + 1) / during));
                    // A rate of 10 for 25 iterations starts 10, then 10, then 5.
                    if (iterations >= 0) n = Math.Min(n, iterations - started);
                    setSimulation(name, n);
                    for (var i = 0; i < n; i++)
                    {
                        var copy = Interlocked.Increment(ref _copyNumber);
                        // It is counted before the task starts, so Start's final wait cannot miss
                        // it; runIteration's finally decrements it.
                        Interlocked.Increment(ref _inFlight);
                        _ = Task.Run(() => runIteration(copy));
                    }
                    started += n;
                }
                // A timed span waits out its remaining time; an iteration-counted span returns
                // right after its last tick.
                if (iterations < 0 && start + during > _sw.Elapsed) await delay(start + during - _sw.Elapsed);
            }

            /// <summary>
            /// Grows by starting open-ended copies and shrinks by cancelling the newest first.
            /// Cancelled copies finish their current iteration and are not awaited here.
            /// </summary>
            private void setCopies(int count)
            {
                // startCopy takes this same lock inside it, which works because Monitor locks are
                // reentrant.
                lock (_copies)
                {
                    while (_copies.Count < count) _copies.Add(startCopy(-1).cts);
                    while (_copies.Count > count)
                    {
                        _copies[^1].Cancel();
                        _copies.RemoveAt(_copies.Count - 1);
                    }
                }
            }

            /// <summary>A copy loops over iterations until cancelled, stopped or (iterations >= 0) done.</summary>
            private (CancellationTokenSource cts, Task task) startCopy(int iterations)
            {
                var cts = new CancellationTokenSource();
                // One number per copy, shared by the measurements of all its iterations.
                var copy = Interlocked.Increment(ref _copyNumber);
                var task = Task.Run(async () =>
                {
                    // An iterations value of -1 means no limit.
                    for (var i = 0; !cts.IsCancellationRequested && !IsStopped && (iterations < 0 || i < iterations); i++)
                    {
                        Interlocked.Increment(ref _inFlight);
                        await runIteration(copy);
                    }
                });
                lock (_copies) _copyTasks.Add(task);
                return (cts, task);
            }

            private async Task delay(TimeSpan span)
            {
                // The exception is swallowed, so callers just recheck IsStopped.
                try { await Task.Delay(span, _stop.Token); }
                catch (OperationCanceledException) { }
            }

            /// <summary>One iteration (the caller counted it in flight): a fresh context, the scenario's run, and its measurement; the
            /// iteration's bytes are its steps' (or, without steps, its response's).</summary>
            private async Task runIteration(int copyNumber)
            {
                try
                {
                    // A fresh context per iteration keeps the byte counter and the restart flag
                    // from carrying over.
                    var ctx = new ScenarioContext.uv(_ctxArgs);
                    // With a 5 s interval and 7.3 s elapsed, the tick division gives 1, +1 gives
                    // 2, so the bucket ends at 10 s even if the iteration finishes later.
                    var timeBucket = _ctxArgs.aov;
                    var startTime = _sw.Elapsed;
                    IResponse res;
                    // A null result counts as an empty OK response. A restart is a failure with an
                    // empty status code, counted but not listed; a cancellation is a timeout.
                    try { res = await _runScenario.run.Invoke(ctx) ?? ResponseInternal.okEmpty; }
                    catch (RestartScenarioIteration ex) { res = new Response<object>("", true, 0, ex.Message, null); }
                    catch (OperationCanceledException) { res = ResponseInternal.failTimeout<object>(); }
                    catch (Exception ex)
                    {
                        // Other exceptions are logged and recorded, so the copy goes on with its
                        // next iteration.
                        _logger.Error(ex, "Unhandled exception for Scenario: {0}", _runScenario.scenarioName);
                        res = ResponseInternal.failUnhandled<object>(ex);
                    }
                    var latency = _sw.Elapsed - startTime;
                    var size = Interlocked.Read(ref ctx._scenarioDataSize);
                    // The steps' total wins when positive, so steps worth 300 bytes give 300
                    // whatever the response reports. The payload is dropped.
                    var iteration = new Response<object>(res.StatusCode, res.IsError, size > 0 ? size : res.SizeBytes, res.Message, null);
                    // Only enqueued; the true flag marks it as the iteration's own measurement
                    // rather than a step's.
                    _statsActor._queue.Enqueue(ScenarioStatsActor.ActorMessage.NewAddMeasurement(
                        new Measurement(_runScenario.scenarioName, true, copyNumber, iteration, timeBucket, latency)));
                }
                finally
                {
                    // Keeps _inFlight balanced with the caller's increment even when something
                    // above throws.
                    Interlocked.Decrement(ref _inFlight);
                }
            }

            /// <summary>
            /// Returns without waiting for copies or in-flight iterations.
            /// </summary>
            public void Dispose()
            {
                Stop();
                _stopTest.Dispose();
            }
        }
    }
}
