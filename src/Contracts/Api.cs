/*
 * Defines the types that user code and the runner exchange about scenarios. LoadSimulation is an
 * F#-style union: an abstract base with seven nested case classes, each built through its New…
 * factory and told apart by Tag. ScenarioProps holds a scenario's delegates and simulations, and
 * the two context interfaces hand those delegates the logger and the ScenarioInfo with this node's
 * partition. Responses travel as IResponse, so payloads of any type fit one run signature.
 * SessionArgs and NBomberContext bundle what a node's session and the runner start from.
 */
using System;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NBomber.Configuration;
using NBomber.Contracts.Stats;
using NBomber.Extensions.Internal;

namespace NBomber.Contracts
{
    /// <summary>How a scenario's load is shaped: copies kept running, or a rate of new
    /// iterations per interval, for a span or for a number of iterations per copy.</summary>
    [Serializable, CompilationMapping(SourceConstructFlags.SumType)]
    internal abstract class LoadSimulation
    {
        /// <summary>
        /// Each case class returns a fixed Tag equal to its factory's UnionCase number and to the
        /// first number of its fields' Field mappings; KeepConstant, for example, is 1 in all three
        /// places. A switch on Tag that casts to the nested class needs these to agree, so a new or
        /// reordered case must change all three together.
        /// </summary>
        internal abstract int Tag { get; }

        /// <summary>
        /// Each factory returns the base type, so callers hold a LoadSimulation and reach a case's
        /// fields only by checking Tag or the runtime type.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        internal static LoadSimulation NewRampingConstant(int copies, TimeSpan during) => new RampingConstant(copies, during);
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        internal static LoadSimulation NewKeepConstant(int copies, TimeSpan during) => new KeepConstant(copies, during);
        [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
        internal static LoadSimulation NewRampingInject(int rate, TimeSpan interval, TimeSpan during) => new RampingInject(rate, interval, during);
        [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
        internal static LoadSimulation NewInject(int rate, TimeSpan interval, TimeSpan during) => new Inject(rate, interval, during);
        [CompilationMapping(SourceConstructFlags.UnionCase, 4)]
        internal static LoadSimulation NewInjectRandom(int minRate, int maxRate, TimeSpan interval, TimeSpan during) => new InjectRandom(minRate, maxRate, interval, during);
        [CompilationMapping(SourceConstructFlags.UnionCase, 5)]
        internal static LoadSimulation NewIterationsForConstant(int copies, int iterations) => new IterationsForConstant(copies, iterations);
        [CompilationMapping(SourceConstructFlags.UnionCase, 6)]
        internal static LoadSimulation NewIterationsForInject(int rate, TimeSpan interval, int iterations) => new IterationsForInject(rate, interval, iterations);

        internal sealed class RampingConstant(int copies, TimeSpan during) : LoadSimulation
        {
            /// <summary>
            /// The mapping reads Field(case, position): 0, 0 is RampingConstant's first field, and
            /// the second number orders the fields within the case.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 0, 0)] internal int copies { get; } = copies;
            [CompilationMapping(SourceConstructFlags.Field, 0, 1)] internal TimeSpan during { get; } = during;
            internal override int Tag => 0;
        }

        /// <summary>
        /// The example program builds KeepConstant(2, 5 s), two copies for five seconds, and pairs
        /// it with a one-second warm-up.
        /// </summary>
        internal sealed class KeepConstant(int copies, TimeSpan during) : LoadSimulation
        {
            [CompilationMapping(SourceConstructFlags.Field, 1, 0)] internal int copies { get; } = copies;
            [CompilationMapping(SourceConstructFlags.Field, 1, 1)] internal TimeSpan during { get; } = during;
            internal override int Tag => 1;
        }

        internal sealed class RampingInject(int rate, TimeSpan interval, TimeSpan during) : LoadSimulation
        {
            /// <summary>
            /// Rate and interval are kept apart, so rate 10 over a 1 s interval and rate 10 over a
            /// 500 ms interval are different loads even with the same during.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 2, 0)] internal int rate { get; } = rate;
            [CompilationMapping(SourceConstructFlags.Field, 2, 1)] internal TimeSpan interval { get; } = interval;
            [CompilationMapping(SourceConstructFlags.Field, 2, 2)] internal TimeSpan during { get; } = during;
            internal override int Tag => 2;
        }

        internal sealed class Inject(int rate, TimeSpan interval, TimeSpan during) : LoadSimulation
        {
            [CompilationMapping(SourceConstructFlags.Field, 3, 0)] internal int rate { get; } = rate;
            [CompilationMapping(SourceConstructFlags.Field, 3, 1)] internal TimeSpan interval { get; } = interval;
            [CompilationMapping(SourceConstructFlags.Field, 3, 2)] internal TimeSpan during { get; } = during;
            internal override int Tag => 3;
        }

        /// <summary>
        /// A minRate and a maxRate take the place of Inject's single rate, and interval and during
        /// move one position further along.
        /// </summary>
        internal sealed class InjectRandom(int minRate, int maxRate, TimeSpan interval, TimeSpan during) : LoadSimulation
        {
            [CompilationMapping(SourceConstructFlags.Field, 4, 0)] internal int minRate { get; } = minRate;
            [CompilationMapping(SourceConstructFlags.Field, 4, 1)] internal int maxRate { get; } = maxRate;
            [CompilationMapping(SourceConstructFlags.Field, 4, 2)] internal TimeSpan interval { get; } = interval;
            [CompilationMapping(SourceConstructFlags.Field, 4, 3)] internal TimeSpan during { get; } = during;
            internal override int Tag => 4;
        }

        /// <summary>
        /// The two IterationsFor cases carry an iteration count where the others carry a during
        /// span, so their length is set by iterations rather than by a time span.
        /// </summary>
        internal sealed class IterationsForConstant(int copies, int iterations) : LoadSimulation
        {
            [CompilationMapping(SourceConstructFlags.Field, 5, 0)] internal int copies { get; } = copies;
            [CompilationMapping(SourceConstructFlags.Field, 5, 1)] internal int iterations { get; } = iterations;
            internal override int Tag => 5;
        }

        internal sealed class IterationsForInject(int rate, TimeSpan interval, int iterations) : LoadSimulation
        {
            [CompilationMapping(SourceConstructFlags.Field, 6, 0)] internal int rate { get; } = rate;
            [CompilationMapping(SourceConstructFlags.Field, 6, 1)] internal TimeSpan interval { get; } = interval;
            [CompilationMapping(SourceConstructFlags.Field, 6, 2)] internal int iterations { get; } = iterations;
            internal override int Tag => 6;
        }
    }

    /// <summary>Which scenario a context belongs to and this node's partition of it.</summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class ScenarioInfo(string scenarioName, ScenarioPartition scenarioPartition) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public string ScenarioName { get; } = scenarioName;
        /// <summary>
        /// Two nodes running the same scenario get the same ScenarioName but different partitions,
        /// so run code can split its work by CurrentPartition and AllPartitions.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 1)] public ScenarioPartition ScenarioPartition { get; } = scenarioPartition;
    }

    /// <summary>What a scenario's init and clean functions get.</summary>
    internal interface IScenarioInitContext
    {
        /// <summary>
        /// Init and clean get no StopCurrentTest or RestartIterationOnFail; those two exist only on
        /// the per-iteration IScenarioContext.
        /// </summary>
        Serilog.ILogger Logger { get; }
        ScenarioInfo ScenarioInfo { get; }
    }

    /// <summary>What a scenario's run function gets on each iteration.</summary>
    internal interface IScenarioContext
    {
        Serilog.ILogger Logger { get; }
        ScenarioInfo ScenarioInfo { get; }
        /// <summary>Stops the whole test (on a cluster: every node) with the reason given.</summary>
        void StopCurrentTest(string reason);
        /// <summary>From now on in this iteration, a failed step ends the iteration.</summary>
        void RestartIterationOnFail();
    }

    /// <summary>
    /// This is the non-generic view of Response&lt;T&gt;. ScenarioProps.Run returns
    /// Task&lt;IResponse&gt; and Measurement keeps an IResponse, so responses with any payload type
    /// pass through one signature. The payload itself is not part of this view.
    /// </summary>
    internal interface IResponse
    {
        string StatusCode { get; }
        /// <summary>
        /// True marks a fail: failTimeout and failUnhandled set it, while StartupValues' OkEmpty
        /// leaves it false.
        /// </summary>
        bool IsError { get; }
        /// <summary>
        /// The size is reported by the step itself; in the example the price step reports its
        /// payload string's length, 7.
        /// </summary>
        long SizeBytes { get; }
        string Message { get; }
    }

    /// <summary>A step's or an iteration's outcome: ok or fail, with a status code, the bytes it
    /// moved and a message.</summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class Response<T>(string statusCode, bool isError, long sizeBytes, string message, T payload) : Record, IResponse
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public string StatusCode { get; } = statusCode;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public bool IsError { get; } = isError;
        [CompilationMapping(SourceConstructFlags.Field, 2)] public long SizeBytes { get; } = sizeBytes;
        [CompilationMapping(SourceConstructFlags.Field, 3)] public string Message { get; } = message;
        /// <summary>
        /// Payload is not on IResponse, so code holding the interface cannot read it. failTimeout
        /// and failUnhandled leave it at default, which is null for reference types.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 4)] public T Payload { get; } = payload;
    }

    /// <summary>A scenario as user code registers it: its name, its run function, optional init
    /// and clean, its load simulations and an optional warm-up.</summary>
    internal sealed class ScenarioProps(string scenarioName, Func<IScenarioContext, System.Threading.Tasks.Task<IResponse>> run,
        Func<IScenarioInitContext, System.Threading.Tasks.Task> init, Func<IScenarioInitContext, System.Threading.Tasks.Task> clean,
        FSharpList<LoadSimulation> loadSimulations, FSharpOption<TimeSpan> warmUpDuration)
    {
        internal string ScenarioName { get; } = scenarioName;
        /// <summary>
        /// Run gets an IScenarioContext on each iteration, and its IResponse is that iteration's
        /// outcome. In the example this is the second step's response, because the first step's
        /// result is discarded.
        /// </summary>
        internal Func<IScenarioContext, System.Threading.Tasks.Task<IResponse>> Run { get; } = run;
        /// <summary>
        /// Init and Clean get only the init context and return plain Tasks, so their work yields no
        /// response.
        /// </summary>
        internal Func<IScenarioInitContext, System.Threading.Tasks.Task> Init { get; } = init;
        internal Func<IScenarioInitContext, System.Threading.Tasks.Task> Clean { get; } = clean;
        /// <summary>
        /// Because this is a list, one scenario can chain several simulations; the example passes a
        /// single KeepConstant.
        /// </summary>
        internal FSharpList<LoadSimulation> LoadSimulations { get; } = loadSimulations;
        internal FSharpOption<TimeSpan> WarmUpDuration { get; } = warmUpDuration;
    }

    /// <summary>A node's share of a scenario: its 1-based number among the nodes that run it,
    /// and how many nodes run it.</summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class ScenarioPartition(int currentPartition, int allPartitions) : Record
    {
        /// <summary>
        /// With three nodes running one scenario, they hold 1, 2 and 3, each with AllPartitions set
        /// to 3.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 0)] public int CurrentPartition { get; } = currentPartition;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public int AllPartitions { get; } = allPartitions;
    }

    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class LoadTimeLoggerOptions(FSharpOption<string> logFilePath) : Record
    {
        /// <summary>
        /// The lowercase field and the LogFilePath property expose one value, so code inside the
        /// assembly can read either.
        /// </summary>
        internal readonly FSharpOption<string> logFilePath = logFilePath;
        [CompilationMapping(SourceConstructFlags.Field, 0)] public FSharpOption<string> LogFilePath => logFilePath;
    }

    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class RunSettings(FSharpOption<LoadTimeLoggerOptions> loadTimeLoggerOptions) : Record
    {
        internal readonly FSharpOption<LoadTimeLoggerOptions> loadTimeLoggerOptions = loadTimeLoggerOptions;
        [CompilationMapping(SourceConstructFlags.Field, 0)] public FSharpOption<LoadTimeLoggerOptions> LoadTimeLoggerOptions => loadTimeLoggerOptions;
    }

    /// <summary>What one node's session runs with: the test info, the cluster settings, the
    /// logger options, the names of all the session's target scenarios, this node's partitions of
    /// them, the reporting interval, the report folder and formats, and the config's thresholds per
    /// scenario name.</summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class SessionArgs(TestInfo testInfo, ClusterSettings clusterSettings, RunSettings runSettings,
        FSharpList<string> allScenarios, FSharpMap<string, ScenarioPartition> scenarioPartitions, TimeSpan reportingInterval,
        string reportFolder, FSharpList<ReportFormat> reportFormats, FSharpMap<string, FSharpList<ThresholdSetting>> thresholds) : Record
    {
        /// <summary>
        /// These three are fields so that the second constructor can read them straight off the
        /// other SessionArgs; the properties below return the same values.
        /// </summary>
        internal readonly ClusterSettings clusterSettings = clusterSettings;
        internal readonly RunSettings runSettings = runSettings;
        internal readonly FSharpList<string> allScenarios = allScenarios;
        [CompilationMapping(SourceConstructFlags.Field, 0)] public TestInfo TestInfo { get; } = testInfo;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public ClusterSettings ClusterSettings => clusterSettings;
        [CompilationMapping(SourceConstructFlags.Field, 2)] public RunSettings RunSettings => runSettings;
        /// <summary>
        /// Lists every target scenario in the session, while ScenarioPartitions holds only this
        /// node's share.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 3)] public FSharpList<string> AllScenarios => allScenarios;
        /// <summary>
        /// Keyed by scenario name. The second constructor swaps only this map, so one SessionArgs
        /// can be copied per node, each copy with its own partitions and everything else shared.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 4)] public FSharpMap<string, ScenarioPartition> ScenarioPartitions { get; } = scenarioPartitions;
        [CompilationMapping(SourceConstructFlags.Field, 5)] public TimeSpan ReportingInterval { get; } = reportingInterval;
        [CompilationMapping(SourceConstructFlags.Field, 6)] public string ReportFolder { get; } = reportFolder;
        [CompilationMapping(SourceConstructFlags.Field, 7)] public FSharpList<ReportFormat> ReportFormats { get; } = reportFormats;
        /// <summary>
        /// This has the same shape as NBomberConfig.Thresholds but is not optional, so a config's
        /// None has to become a map, such as an empty one, before SessionArgs is built.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 8)] public FSharpMap<string, FSharpList<ThresholdSetting>> Thresholds { get; } = thresholds;

        /// <summary>The same session args with this node's partitions.</summary>
        internal SessionArgs(SessionArgs args, FSharpMap<string, ScenarioPartition> scenarioPartitions)
            : this(args.TestInfo, args.clusterSettings, args.runSettings, args.allScenarios, scenarioPartitions, args.ReportingInterval,
                args.ReportFolder, args.ReportFormats, args.Thresholds) { }
    }

    /// <summary>Takes the realtime stats of every reporting tick.</summary>
    internal interface IReportingSink
    {
        /// <summary>
        /// Receives each tick's scenario stats as an array along with one MetricStats, and returns
        /// a Task so the write can be asynchronous and awaited by the caller.
        /// </summary>
        Task SaveRealtimeStats(ScenarioStats[] stats, Metrics.MetricStats metrics);
    }

    /// <summary>What user code hands to the runner: the registered scenarios, the test's names,
    /// the report settings and sinks, the config, and the optional logger config and report
    /// finalizer.</summary>
    internal sealed class NBomberContext(FSharpList<ScenarioProps> scenarios, string testSuite, string testName, string clusterId,
        FSharpOption<string> reportFolder, FSharpList<ReportFormat> reportFormats, FSharpList<IReportingSink> reportingSinks,
        FSharpOption<NBomberConfig> config, FSharpOption<FSharpFunc<Unit, Serilog.LoggerConfiguration>> loggerConfig,
        FSharpOption<FSharpFunc<ReportData, ReportData>> reportFinalizer)
    {
        internal FSharpList<ScenarioProps> Scenarios { get; } = scenarios;
        internal string TestSuite { get; } = testSuite;
        internal string TestName { get; } = testName;
        internal string ClusterId { get; } = clusterId;
        internal FSharpOption<string> ReportFolder { get; } = reportFolder;
        internal FSharpList<ReportFormat> ReportFormats { get; } = reportFormats;
        internal FSharpList<IReportingSink> ReportingSinks { get; } = reportingSinks;
        /// <summary>
        /// This is the optional parsed config; its TestSuite, TestName and cluster id sit beside
        /// the plain strings above.
        /// </summary>
        internal FSharpOption<NBomberConfig> Config { get; } = config;
        /// <summary>
        /// A function from unit, so each call builds a fresh LoggerConfiguration rather than
        /// sharing one instance.
        /// </summary>
        internal FSharpOption<FSharpFunc<Unit, Serilog.LoggerConfiguration>> LoggerConfig { get; } = loggerConfig;
        /// <summary>
        /// Maps ReportData to ReportData, so a finalizer can drop or rewrite ScenarioStats before
        /// reports are built from them.
        /// </summary>
        internal FSharpOption<FSharpFunc<ReportData, ReportData>> ReportFinalizer { get; } = reportFinalizer;
    }
}
