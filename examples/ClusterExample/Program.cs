/*
 * Builds one scenario whose iteration awaits a 20 ms delay step and then a CPU-bound step, gives
 * it a one-second warm-up and two copies kept for five seconds, and runs it through the cluster
 * runner with the config path from args[0]. Ctrl+C cancels the token passed to the runner instead
 * of ending the process. The exit code is 1 on an error result, or 0 after printing each session's
 * counts.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using NBomber.Contracts;
using NBomber.DomainServices.Runners;
using NBomber.FSharp;

namespace ClusterExample;

/// <summary>Registers one scenario with two in-process steps and hands the config file given as the
/// first argument (agent.json or coordinator.json) to the runner.</summary>
internal static class Program
{
    internal static ScenarioProps orders() =>
        Scenario.withLoadSimulations(
            Scenario.withWarmUpDuration(TimeSpan.FromSeconds(1), Scenario.create("orders", async ctx =>
            {
                await Step.run("open", ctx, async () =>
                {
                    await Task.Delay(20);
                    return Response.ok("200", 0);
                });
                return await Step.run("price", ctx, () =>
                {
                    var total = 0L;
                    // The sum is 3 × (1 + … + 1000) = 3 × 500500 = 1501500, so the payload is
                    // "1501500" and the response reports 7 bytes.
                    for (var i = 1; i <= 1000; i++) total += i * 3;
                    var payload = total.ToString();
                    return Task.FromResult(Response.ok(payload, "200", payload.Length));
                });
            })),
            LoadSimulation.NewKeepConstant(2, TimeSpan.FromSeconds(5)));

    private static async Task<int> Main(string[] args)
    {
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        var result = await ClusterRunner.run(ListModule.OfArray(new[] { orders() }), args[0], stop.Token);
        if (result.IsError) return 1;
        foreach (var session in result.ResultValue)
            Console.WriteLine($"Session done: {session.FinalStats.AllOkCount} ok, {session.FinalStats.AllFailCount} failed requests");
        return 0;
    }
}
