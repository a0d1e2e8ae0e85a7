using System;
using System.Diagnostics;
using NBomber.Contracts;
using NBomber.Domain.Stats;
using Serilog;

namespace NBomber.Domain
{
    /// <summary>Thrown by a failed step when the iteration is set to restart: it ends just that
    /// iteration.</summary>
    internal sealed class RestartScenarioIteration() : Exception("The scenario iteration is restarted after a failed step.");

    internal static class ScenarioContext
    {
        /// <summary>What every iteration of one scheduler shares: the logger, the scenario info,
        /// the stats actor, the run's stopwatch and reporting interval, and the stop-test callback.</summary>
        internal sealed class Args(ILogger logger, ScenarioInfo scenarioInfo, ScenarioStatsActor statsActor, Stopwatch sw,
            TimeSpan reportingInterval, Action<string> stopTest)
        {
            internal readonly ILogger logger = logger;
            internal readonly ScenarioInfo scenarioInfo = scenarioInfo;
            internal readonly ScenarioStatsActor statsActor = statsActor;
            internal readonly Stopwatch sw = sw;
            internal readonly Action<string> stopTest = stopTest;

            /// <summary>The current time bucket: the end of the reporting interval the run is in.</summary>
            internal TimeSpan aov => TimeSpan.FromTicks((sw.Elapsed.Ticks / reportingInterval.Ticks + 1) * reportingInterval.Ticks);
        }

        /// <summary>One iteration's context.</summary>
        internal sealed class uv(Args args) : IScenarioContext
        {
            internal readonly Args args = args;
            internal readonly Stopwatch sw = args.sw;
            internal readonly ScenarioStatsActor _scnActor = args.statsActor;
            /// <summary>Bytes of this iteration's steps (added with Interlocked).</summary>
            internal long _scenarioDataSize;
            internal bool _restartIteration;

            public ILogger Logger => args.logger;
            public ScenarioInfo ScenarioInfo => args.scenarioInfo;
            public void StopCurrentTest(string reason) => args.stopTest(reason);
            public void RestartIterationOnFail() => _restartIteration = true;
        }
    }
}
