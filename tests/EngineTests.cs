/*
 * Runs load scenarios through Engine.run, which takes an optional threshold map plus scenario
 * props and returns a run from which each test reads per-scenario stats, the host, session data,
 * arguments and cluster commands. Each test builds its scenarios with the local scenario helper,
 * which drops warm-up and attaches load simulations. The tests then assert on step counts,
 * latencies, bytes, status codes, saved reports, load shapes, failure handling, the reserved step
 * name and threshold results. Test parallelization is off for the whole assembly, so these timed
 * runs do not share the machine with other tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NBomber.Configuration;
using NBomber.Contracts;
using NBomber.Contracts.Stats;
using NBomber.Domain;
using NBomber.DomainServices.Reports;
using Xunit;
using static LoadCluster.Tests.Engine;
using Step = NBomber.FSharp.Step;
using Response = NBomber.FSharp.Response;
using Scn = NBomber.FSharp.Scenario;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LoadCluster.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// Wraps Scn.create in withoutWarmUp and then withLoadSimulations, so a test scenario skips
        /// warm-up unless a caller wraps the result again, as the first test does with
        /// withWarmUpDuration.
        /// </summary>
        private static ScenarioProps scenario(string name, Func<IScenarioContext, Task<IResponse>> run, params LoadSimulation[] sims) =>
            Scn.withLoadSimulations(Scn.withoutWarmUp(Scn.create(name, run)), sims);

        /// <summary>
        /// One second, the duration of most simulations in the load-shape test.
        /// </summary>
        private static readonly TimeSpan second = TimeSpan.FromSeconds(1);

        [Fact]
        public async Task a_session_measures_both_steps_and_reports_them_in_every_format()
        {
            // Counts init calls across threads; the test expects exactly one for the scenario,
            // even with two copies and a warm-up.
            var initialized = 0;
            // withWarmUpDuration turns a 300 ms warm-up back on over the helper's withoutWarmUp;
            // the count range below is sized from the 2 s of KeepConstant alone.
            var scn = Scn.withInit(_ => { Interlocked.Increment(ref initialized); return Task.CompletedTask; },
                Scn.withWarmUpDuration(TimeSpan.FromMilliseconds(300), scenario("shop", async ctx =>
                {
                    // Each iteration runs login (20 ms delay, 100 bytes) and then buy (40 ms
                    // delay, 300 bytes) on the same context, so an iteration takes at least 60 ms
                    // and both steps run once per full iteration.
                    await Step.run("login", ctx, async () => { await Task.Delay(20); return Response.ok("200", 100); });
                    return await Step.run("buy", ctx, async () => { await Task.Delay(40); return Response.ok("200", 300); });
                }, LoadSimulation.NewKeepConstant(2, TimeSpan.FromSeconds(2)))));

            // A null threshold map: no thresholds take part in this run.
            var run = await Engine.run(null, scn);

            Assert.Equal(1, initialized);
            // Once the run returns, the host reports no current operation, so the session is not
            // left mid-bombing.
            Assert.Equal(OperationType.None, run.Host.CurrentNodeInfo.CurrentOperation);
            var stats = run.Scenario("shop");
            var login = stats.StepStats.Single(x => x.StepName == "login");
            var buy = stats.StepStats.Single(x => x.StepName == "buy");
            // 2 copies for 2 s at 60 ms or more an iteration
            Assert.InRange(login.Ok.Request.Count, 10, 70);
            // This xUnit overload compares the counts as doubles with a tolerance of 1, so an
            // iteration stopped between login and buy still passes.
            Assert.Equal(login.Ok.Request.Count, buy.Ok.Request.Count, 1.0);
            Assert.Equal(0, login.Fail.Request.Count);
            // medians: a loaded machine stretches a few iterations, and a timer may fire a few ms early
            Assert.True(login.Ok.Latency.Percent50 >= 15 && buy.Ok.Latency.Percent50 >= 35 && buy.Ok.Latency.Percent50 > login.Ok.Latency.Percent50,
                $"login {login.Ok.Latency.Percent50} ms, buy {buy.Ok.Latency.Percent50} ms");
            Assert.True(buy.Ok.Latency.MinMs <= buy.Ok.Latency.Percent50 && buy.Ok.Latency.Percent50 <= buy.Ok.Latency.MaxMs);
            // Every ok buy reports 300 bytes, so the total is exactly 300 times the ok count, e.g.
            // 20 requests give 6000.
            Assert.Equal(300L * buy.Ok.Request.Count, buy.Ok.DataTransfer.AllBytes);
            // login only ever returns "200", so exactly one status-code entry is expected.
            Assert.Equal("200", Assert.Single(login.Ok.StatusCodes).StatusCode);

            // Builds the session result from the run's data, with an empty string argument and an
            // empty agent list.
            var result = run.Host.BuildSessionResult(run.Data, "", FSharpList<NBomber.Contracts.Cluster.AgentNodeInfo>.Empty);
            // The silent Serilog logger None keeps report building from writing log output.
            var reports = Report.build(Serilog.Core.Logger.None, result, run.Host.TargetScenarios);
            Assert.NotEmpty(reports.ConsoleReport.Value);
            // Saves under the run's report folder with base name report in the run's formats; the
            // next line expects four files in the order txt, html, csv, md.
            var files = Report.save(run.Args.ReportFolder, "report", run.Args.ReportFormats, reports);
            Assert.Equal(new[] { ".txt", ".html", ".csv", ".md" }, files.Select(x => Path.GetExtension(x.FilePath)));
            // Every saved file has to mention the login step, so each format carries the step
            // stats.
            Assert.All(files, x => Assert.Contains("login", File.ReadAllText(x.FilePath)));
        }

        [Fact]
        public async Task each_load_simulation_runs_the_copies_or_rate_it_names()
        {
            // each scenario records how many of its iterations ran at once at most
            var active = new System.Collections.Concurrent.ConcurrentDictionary<string, int[]>();
            // Wraps each iteration in a counter pair: c[0] is the number of iterations running now
            // and c[1] the highest value c[0] reached, which most() reads as peak concurrency.
            ScenarioProps counted(string name, LoadSimulation sim) => scenario(name, async ctx =>
            {
                // GetOrAdd may run the factory twice under a race, but only one array is stored
                // and handed to every caller.
                var c = active.GetOrAdd(name, _ => new int[2]);
                // Increment returns the new value atomically; the max update below takes a lock
                // because its read, compare and write on c[1] are not atomic together.
                var now = Interlocked.Increment(ref c[0]);
                lock (c) c[1] = Math.Max(c[1], now);
                // Each iteration holds its slot for about 100 ms, so overlapping iterations show
                // up in the peak; the finally frees the slot even if the step throws.
                try { return await Step.run("s", ctx, async () => { await Task.Delay(100); return Response.ok(); }); }
                finally { Interlocked.Decrement(ref c[0]); }
            }, sim);

            // Injection interval for the inject simulations: over one second it gives four rounds.
            var quarter = TimeSpan.FromMilliseconds(250);
            // All seven scenarios run in one session, each with its own counters keyed by name.
            var run = await Engine.run(null,
                counted("keep", LoadSimulation.NewKeepConstant(3, second)),
                counted("ramp", LoadSimulation.NewRampingConstant(4, second)),
                counted("inject", LoadSimulation.NewInject(5, quarter, second)),
                counted("ramp_inject", LoadSimulation.NewRampingInject(8, quarter, second)),
                counted("random", LoadSimulation.NewInjectRandom(2, 4, quarter, second)),
                counted("iter_constant", LoadSimulation.NewIterationsForConstant(2, 3)),
                counted("iter_inject", LoadSimulation.NewIterationsForInject(4, TimeSpan.FromMilliseconds(100), 10)));

            int count(string name) => run.Scenario(name).OkCount;
            int most(string name) => active[name][1];
            // KeepConstant(3) must reach a peak of exactly three running iterations and report 3
            // as its simulation value.
            Assert.Equal((3, 3), (most("keep"), run.Scenario("keep").LoadSimulationStats.Value));
            Assert.Equal(4, run.Scenario("ramp").LoadSimulationStats.Value);   // 0 -> 4 copies over the second
            Assert.Equal(20, count("inject"));                 // 5 every 250 ms for 1 s
            Assert.Equal(20, count("ramp_inject"));            // 2, 4, 6, 8
            Assert.InRange(count("random"), 8, 16);            // 2..4, 4 times
            Assert.Equal((6, 2), (count("iter_constant"), most("iter_constant")));  // 2 copies x 3
            // The expected count equals the simulation's last argument, 10.
            Assert.Equal(10, count("iter_inject"));
        }

        [Fact]
        public async Task failing_cancelled_and_restarted_steps_are_counted_and_the_run_goes_on()
        {
            // Counts iterations that get past the failing step; restart on fail should keep it at
            // zero.
            var afterRestart = 0;
            var run = await Engine.run(null,
                scenario("throws", async ctx =>
                {
                    // boom throws inside the step; the engine records a failed request and the
                    // iteration goes on, as the five ok requests of after show.
                    await Step.run<object>("boom", ctx, () => throw new InvalidOperationException("boom"));
                    return await Step.run("after", ctx, () => Task.FromResult(Response.ok()));
                }, LoadSimulation.NewIterationsForConstant(1, 5)),
                scenario("cancelled", async ctx =>
                    await Step.run<object>("slow", ctx, () => Task.FromCanceled<Response<object>>(new CancellationToken(true))),
                    LoadSimulation.NewIterationsForConstant(1, 3)),
                scenario("restart", async ctx =>
                {
                    // Asks the engine to end the iteration at the first failed step, so the code
                    // after fails never runs.
                    ctx.RestartIterationOnFail();
                    // Response.fail with "503" makes the step fail, which triggers the restart.
                    await Step.run("fails", ctx, () => Task.FromResult(Response.fail("503")));
                    Interlocked.Increment(ref afterRestart);
                    return Response.ok();
                }, LoadSimulation.NewIterationsForConstant(1, 4)));

            var throws = run.Scenario("throws");
            Assert.Equal(5, throws.StepStats.Single(x => x.StepName == "boom").Fail.Request.Count);
            Assert.Equal(5, throws.StepStats.Single(x => x.StepName == "after").Ok.Request.Count);
            var slow = run.Scenario("cancelled").StepStats.Single().Fail;
            Assert.Equal(3, slow.Request.Count);
            // A cancelled step task is counted as a failure carrying the engine's timeout status
            // code.
            Assert.Contains(slow.StatusCodes, x => x.StatusCode == timeoutCode);
            Assert.Equal(4, run.Scenario("restart").StepStats.Single(x => x.StepName == "fails").Fail.Request.Count);
            Assert.Equal(0, afterRestart);
        }

        /// <summary>
        /// The status code of the engine's timeout response, read from the engine so the assert
        /// follows its value.
        /// </summary>
        private static readonly string timeoutCode = NBomber.Contracts.Internal.ResponseInternal.failTimeout<object>().StatusCode;

        [Fact]
        public async Task the_reserved_step_name_stops_the_test_and_goes_out_as_a_cluster_command()
        {
            // Uses the reserved step name under a 10 s KeepConstant; the test expects the scenario
            // to end in under 5 s.
            var run = await Engine.run(null, scenario("reserved", async ctx =>
                await Step.run("global information", ctx, async () => { await Task.Delay(10); return Response.ok(); }),
                LoadSimulation.NewKeepConstant(1, TimeSpan.FromSeconds(10))));

            Assert.True(run.Scenario("reserved").Duration < TimeSpan.FromSeconds(5));
            // Exactly one cluster command goes out: a StopTest whose reason mentions the reserved
            // name.
            var command = Assert.IsType<NBomber.Contracts.Cluster.ClusterCommand.StopTest>(Assert.Single(run.ClusterCommands));
            Assert.Contains("reserved name", command.reason);
        }

        [Fact]
        public async Task thresholds_handed_to_bombing_come_back_as_results()
        {
            var setting = new ThresholdSetting(FSharpOption<string>.Some("RPS > 1000"), null, FSharpOption<string>.Some("p95 < 1000"), null, null, null, null, null, null);
            // Each threshold is parsed on its own for scenario t: p95 under 1000 ms should hold
            // for 10 ms steps, while RPS above 1000 cannot be met by three iterations.
            var held = ThresholdParser.parseSetting("t", new ThresholdSetting(null, null, FSharpOption<string>.Some("p95 < 1000"), null, null, null, null, null, null)).ResultValue;
            var failed = ThresholdParser.parseSetting("t", new ThresholdSetting(FSharpOption<string>.Some("RPS > 1000"), null, null, null, null, null, null, null, null)).ResultValue;
            // The map keys the threshold array by scenario name t, matching the scenario below.
            var run = await Engine.run(MapModule.OfArray(new[] { Tuple.Create("t", new[] { held, failed }) }),
                scenario("t", async ctx => await Step.run("s", ctx, async () => { await Task.Delay(10); return Response.ok(); }),
                    LoadSimulation.NewIterationsForConstant(1, 3)));

            // Results come back on the run data, one for each threshold handed in.
            var results = run.Data.aga.Thresholds;
            Assert.Equal(2, results.Length);
            Assert.False(results.Single(x => x.CheckExpression.Contains("p95")).IsFailed);
            Assert.True(results.Single(x => x.CheckExpression.Contains("RPS")).IsFailed);
        }
    }
}
