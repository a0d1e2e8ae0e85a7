/*
 * Defines the nested records a node's results come in. NodeStats totals one node and holds
 * ScenarioStats, and each ScenarioStats has its own ok and fail MeasurementStats plus StepStats
 * that split the same way. Every MeasurementStats groups request counts, latency, data transfer
 * and status codes. NodeStatsData pairs the final NodeStats with the realtime and metric histories
 * and the hints, ReportData carries the scenario stats that reports are built from, and the
 * Metrics namespace holds counters and gauges per metric and scenario. NodeStats.empty and
 * MetricStats.empty give blank starting values.
 */
using System;
using Microsoft.FSharp.Core;
using NBomber.Contracts.Metrics;
using NBomber.Extensions.Internal;

// The statistics records that nodes build, merge, report and send to each other. Each is an
// F#-style record: fields in CompilationMapping order, built through the constructor.
namespace NBomber.Contracts.Stats
{
    /// <summary>
    /// Coordinator and Agent are the roles ClusterSettings.NodeType reads from the config, and
    /// NodeInfo repeats a node's role in its stats.
    /// </summary>
    internal enum NodeType { SingleNode, Coordinator, Agent }

    /// <summary>What a node is doing now; None is idle.</summary>
    internal enum OperationType { None, Init, WarmUp, Bombing, Stop, Complete }

    /// <summary>
    /// Listed in NBomberContext and SessionArgs; ReportFile tags each written path with one of
    /// these values.
    /// </summary>
    internal enum ReportFormat { Txt, Html, Csv, Md }

    /// <summary>
    /// Because the record is immutable, CurrentOperation is the node's operation at the moment the
    /// record was built, and a later stage needs a new NodeInfo.
    /// </summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class NodeInfo(string machineName, NodeType nodeType, OperationType currentOperation, string os,
        string dotNetVersion, string processor, int coresCount, string nBomberVersion) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public string MachineName { get; } = machineName;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public NodeType NodeType { get; } = nodeType;
        [CompilationMapping(SourceConstructFlags.Field, 2)] public OperationType CurrentOperation { get; } = currentOperation;
        [CompilationMapping(SourceConstructFlags.Field, 3)] public string OS { get; } = os;
        [CompilationMapping(SourceConstructFlags.Field, 4)] public string DotNetVersion { get; } = dotNetVersion;
        [CompilationMapping(SourceConstructFlags.Field, 5)] public string Processor { get; } = processor;
        [CompilationMapping(SourceConstructFlags.Field, 6)] public int CoresCount { get; } = coresCount;
        [CompilationMapping(SourceConstructFlags.Field, 7)] public string NBomberVersion { get; } = nBomberVersion;
    }

    /// <summary>
    /// SessionArgs and NodeStats both carry one of these, so a session's settings and its stats can
    /// be tied together by SessionId.
    /// </summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class TestInfo(string sessionId, string testSuite, string testName, string clusterId, DateTime created) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public string SessionId { get; } = sessionId;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public string TestSuite { get; } = testSuite;
        [CompilationMapping(SourceConstructFlags.Field, 2)] public string TestName { get; } = testName;
        [CompilationMapping(SourceConstructFlags.Field, 3)] public string ClusterId { get; } = clusterId;
        [CompilationMapping(SourceConstructFlags.Field, 4)] public DateTime Created { get; } = created;
    }

    /// <summary>
    /// Count and Percent are ints, so a share is kept as a whole percent, while RPS is a double and
    /// can hold a fractional rate such as 2.5.
    /// </summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class RequestStats(int count, int percent, double rps) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public int Count { get; } = count;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public int Percent { get; } = percent;
        [CompilationMapping(SourceConstructFlags.Field, 2)] public double RPS { get; } = rps;
    }

    /// <summary>
    /// By the field names, a latency of exactly 800 counts in LessOrEq800, 900 counts in
    /// More800Less1200, and exactly 1200 counts in MoreOrEq1200.
    /// </summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class LatencyCount(int lessOrEq800, int more800Less1200, int moreOrEq1200) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public int LessOrEq800 { get; } = lessOrEq800;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public int More800Less1200 { get; } = more800Less1200;
        [CompilationMapping(SourceConstructFlags.Field, 2)] public int MoreOrEq1200 { get; } = moreOrEq1200;
    }

    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class LatencyStats(double minMs, double meanMs, double maxMs, double percent50, double percent75,
        double percent95, double percent99, double stdDev, LatencyCount latencyCount) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public double MinMs { get; } = minMs;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public double MeanMs { get; } = meanMs;
        [CompilationMapping(SourceConstructFlags.Field, 2)] public double MaxMs { get; } = maxMs;
        /// <summary>
        /// Percent50 through Percent99 are latency percentile values, unlike the int Percent of
        /// RequestStats, which is a share of requests.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 3)] public double Percent50 { get; } = percent50;
        [CompilationMapping(SourceConstructFlags.Field, 4)] public double Percent75 { get; } = percent75;
        [CompilationMapping(SourceConstructFlags.Field, 5)] public double Percent95 { get; } = percent95;
        [CompilationMapping(SourceConstructFlags.Field, 6)] public double Percent99 { get; } = percent99;
        [CompilationMapping(SourceConstructFlags.Field, 7)] public double StdDev { get; } = stdDev;
        /// <summary>Every measured request falls in one bucket, so the buckets add up to the count.</summary>
        [CompilationMapping(SourceConstructFlags.Field, 8)] public LatencyCount LatencyCount { get; } = latencyCount;
    }

    /// <summary>
    /// Min, max and the total are whole bytes held as longs. The mean, percentiles and spread are
    /// doubles because they can fall between whole values: responses of 7 and 8 bytes give a
    /// MeanBytes of 7.5 and a total of 15.
    /// </summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class DataTransferStats(long minBytes, double meanBytes, long maxBytes, double percent50, double percent75,
        double percent95, double percent99, double stdDev, long allBytes) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public long MinBytes { get; } = minBytes;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public double MeanBytes { get; } = meanBytes;
        [CompilationMapping(SourceConstructFlags.Field, 2)] public long MaxBytes { get; } = maxBytes;
        [CompilationMapping(SourceConstructFlags.Field, 3)] public double Percent50 { get; } = percent50;
        [CompilationMapping(SourceConstructFlags.Field, 4)] public double Percent75 { get; } = percent75;
        [CompilationMapping(SourceConstructFlags.Field, 5)] public double Percent95 { get; } = percent95;
        [CompilationMapping(SourceConstructFlags.Field, 6)] public double Percent99 { get; } = percent99;
        [CompilationMapping(SourceConstructFlags.Field, 7)] public double StdDev { get; } = stdDev;
        [CompilationMapping(SourceConstructFlags.Field, 8)] public long AllBytes { get; } = allBytes;
    }

    /// <summary>
    /// IsError and Message sit beside the code and its count, so one row shows both how often a
    /// code occurred and why.
    /// </summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class StatusCodeStats(string statusCode, bool isError, string message, int count, int percent) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public string StatusCode { get; } = statusCode;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public bool IsError { get; } = isError;
        [CompilationMapping(SourceConstructFlags.Field, 2)] public string Message { get; } = message;
        /// <summary>
        /// With 3 timeouts among 60 requests of a step, Count is 3 and Percent is 5.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 3)] public int Count { get; } = count;
        /// <summary>Share of all the step's (or scenario's) requests, ok and fail together.</summary>
        [CompilationMapping(SourceConstructFlags.Field, 4)] public int Percent { get; } = percent;
    }

    /// <summary>
    /// One outcome group, ok or fail. StepStats and ScenarioStats each hold two of these, so a
    /// step's fails are counted apart from its oks.
    /// </summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class MeasurementStats(RequestStats request, LatencyStats latency, DataTransferStats dataTransfer, StatusCodeStats[] statusCodes) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public RequestStats Request { get; } = request;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public LatencyStats Latency { get; } = latency;
        [CompilationMapping(SourceConstructFlags.Field, 2)] public DataTransferStats DataTransfer { get; } = dataTransfer;
        [CompilationMapping(SourceConstructFlags.Field, 3)] public StatusCodeStats[] StatusCodes { get; } = statusCodes;
    }

    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class StepStats(string stepName, MeasurementStats ok, MeasurementStats fail) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public string StepName { get; } = stepName;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public MeasurementStats Ok { get; } = ok;
        [CompilationMapping(SourceConstructFlags.Field, 2)] public MeasurementStats Fail { get; } = fail;
    }

    /// <summary>
    /// Only a name and one int, so a scenario's current simulation is reported as a single number.
    /// </summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class LoadSimulationStats(string simulationName, int value) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public string SimulationName { get; } = simulationName;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public int Value { get; } = value;
    }

    /// <summary>
    /// Keeps the scenario's own counts and bytes beside its ok and fail groups and its StepStats
    /// array. LoadSimulationStats and CurrentOperation tell where the scenario stands in its run.
    /// </summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class ScenarioStats(string scenarioName, int requestCount, int okCount, int failCount, long allBytes,
        MeasurementStats ok, MeasurementStats fail, StepStats[] stepStats, LoadSimulationStats loadSimulationStats,
        OperationType currentOperation, TimeSpan duration) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public string ScenarioName { get; } = scenarioName;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public int RequestCount { get; } = requestCount;
        [CompilationMapping(SourceConstructFlags.Field, 2)] public int OkCount { get; } = okCount;
        [CompilationMapping(SourceConstructFlags.Field, 3)] public int FailCount { get; } = failCount;
        [CompilationMapping(SourceConstructFlags.Field, 4)] public long AllBytes { get; } = allBytes;
        [CompilationMapping(SourceConstructFlags.Field, 5)] public MeasurementStats Ok { get; } = ok;
        [CompilationMapping(SourceConstructFlags.Field, 6)] public MeasurementStats Fail { get; } = fail;
        [CompilationMapping(SourceConstructFlags.Field, 7)] public StepStats[] StepStats { get; } = stepStats;
        [CompilationMapping(SourceConstructFlags.Field, 8)] public LoadSimulationStats LoadSimulationStats { get; } = loadSimulationStats;
        /// <summary>
        /// Kept per scenario, so the record allows two scenarios on one node to show different
        /// operations, such as WarmUp and Bombing.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 9)] public OperationType CurrentOperation { get; } = currentOperation;
        [CompilationMapping(SourceConstructFlags.Field, 10)] public TimeSpan Duration { get; } = duration;
    }

    /// <summary>
    /// One threshold check's result: a check expression such as "RPS &gt; 10", in the form
    /// ThresholdSetting uses, placed by its scenario and step names.
    /// </summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class ThresholdResult(string scenarioName, string stepName, string checkExpression, int errorCount,
        bool isFailed, FSharpOption<string> exceptionMsg) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public string ScenarioName { get; } = scenarioName;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public string StepName { get; } = stepName;
        [CompilationMapping(SourceConstructFlags.Field, 2)] public string CheckExpression { get; } = checkExpression;
        [CompilationMapping(SourceConstructFlags.Field, 3)] public int ErrorCount { get; } = errorCount;
        [CompilationMapping(SourceConstructFlags.Field, 4)] public bool IsFailed { get; } = isFailed;
        /// <summary>
        /// The message is an option, so a result without one carries None rather than a null
        /// string.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 5)] public FSharpOption<string> ExceptionMsg { get; } = exceptionMsg;
    }

    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class PluginData(string pluginName) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public string PluginName { get; } = pluginName;
    }

    /// <summary>
    /// Pairs a written file's path with its format; NodeStats lists these in ReportFiles.
    /// </summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class ReportFile(string filePath, ReportFormat reportFormat) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public string FilePath { get; } = filePath;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public ReportFormat ReportFormat { get; } = reportFormat;
    }

    /// <summary>
    /// The node-level counterpart of ScenarioStats. Its All… counts are ints and AllBytes is a
    /// long, the same types as the scenario values held in ScenarioStats.
    /// </summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class NodeStats(ScenarioStats[] scenarioStats, MetricStats metrics, ThresholdResult[] thresholds, NodeInfo nodeInfo,
        TestInfo testInfo, int allRequestCount, int allOkCount, int allFailCount, long allBytes, TimeSpan duration,
        PluginData[] pluginStats, ReportFile[] reportFiles) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public ScenarioStats[] ScenarioStats { get; } = scenarioStats;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public MetricStats Metrics { get; } = metrics;
        [CompilationMapping(SourceConstructFlags.Field, 2)] public ThresholdResult[] Thresholds { get; } = thresholds;
        [CompilationMapping(SourceConstructFlags.Field, 3)] public NodeInfo NodeInfo { get; } = nodeInfo;
        [CompilationMapping(SourceConstructFlags.Field, 4)] public TestInfo TestInfo { get; } = testInfo;
        [CompilationMapping(SourceConstructFlags.Field, 5)] public int AllRequestCount { get; } = allRequestCount;
        [CompilationMapping(SourceConstructFlags.Field, 6)] public int AllOkCount { get; } = allOkCount;
        [CompilationMapping(SourceConstructFlags.Field, 7)] public int AllFailCount { get; } = allFailCount;
        [CompilationMapping(SourceConstructFlags.Field, 8)] public long AllBytes { get; } = allBytes;
        [CompilationMapping(SourceConstructFlags.Field, 9)] public TimeSpan Duration { get; } = duration;
        [CompilationMapping(SourceConstructFlags.Field, 10)] public PluginData[] PluginStats { get; } = pluginStats;
        [CompilationMapping(SourceConstructFlags.Field, 11)] public ReportFile[] ReportFiles { get; } = reportFiles;

        /// <summary>
        /// Every array here is empty and every number zero, but NodeInfo and TestInfo are null, so
        /// code starting from empty must set or check those two before reading them.
        /// </summary>
        internal static NodeStats empty { get; } = new NodeStats(Array.Empty<ScenarioStats>(), MetricStats.empty,
            Array.Empty<ThresholdResult>(), null, null, 0, 0, 0, 0, TimeSpan.Zero, Array.Empty<PluginData>(), Array.Empty<ReportFile>());
    }

    /// <summary>A node's final stats data as the reporting manager builds it: the node stats
    /// (aga), the realtime history (agb), the metrics history (agc) and the hints (agd).</summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class NodeStatsData(NodeStats nodeStats, TimeLineHistoryRecord[] timeLineHistory, MetricStats[] metrics, HintResult[] hints) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public NodeStats aga { get; } = nodeStats;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public TimeLineHistoryRecord[] agb { get; } = timeLineHistory;
        [CompilationMapping(SourceConstructFlags.Field, 2)] public MetricStats[] agc { get; } = metrics;
        [CompilationMapping(SourceConstructFlags.Field, 3)] public HintResult[] agd { get; } = hints;
    }

    /// <summary>What the reports are built from; user code's report finalizer may change it.</summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class ReportData(ScenarioStats[] scenarioStats) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public ScenarioStats[] ScenarioStats { get; } = scenarioStats;
    }

    /// <summary>
    /// Pairs one set of scenario stats with a Duration; NodeStatsData keeps an array of these as
    /// its realtime history.
    /// </summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class TimeLineHistoryRecord(ScenarioStats[] scenarioStats, TimeSpan duration) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public ScenarioStats[] ScenarioStats { get; } = scenarioStats;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public TimeSpan Duration { get; } = duration;
    }

    /// <summary>
    /// A source name and the hint text tied to it.
    /// </summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class HintResult(string sourceName, string hint) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public string SourceName { get; } = sourceName;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public string Hint { get; } = hint;
    }
}

namespace NBomber.Contracts.Metrics
{
    /// <summary>
    /// Counter values are whole numbers held as longs, while GaugeStats below holds doubles and can
    /// carry fractional readings such as 0.75.
    /// </summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class CounterStats(string metricName, string scenarioName, long value) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public string MetricName { get; } = metricName;
        /// <summary>Empty for a metric of the whole node.</summary>
        [CompilationMapping(SourceConstructFlags.Field, 1)] public string ScenarioName { get; } = scenarioName;
        [CompilationMapping(SourceConstructFlags.Field, 2)] public long Value { get; } = value;
    }

    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class GaugeStats(string metricName, string scenarioName, double value) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public string MetricName { get; } = metricName;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public string ScenarioName { get; } = scenarioName;
        [CompilationMapping(SourceConstructFlags.Field, 2)] public double Value { get; } = value;
    }

    /// <summary>
    /// NodeStats holds one of these, NodeStatsData an array of them, and IReportingSink receives
    /// one on each tick.
    /// </summary>
    [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
    internal sealed class MetricStats(CounterStats[] counters, GaugeStats[] gauges, TimeSpan duration) : Record
    {
        [CompilationMapping(SourceConstructFlags.Field, 0)] public CounterStats[] Counters { get; } = counters;
        [CompilationMapping(SourceConstructFlags.Field, 1)] public GaugeStats[] Gauges { get; } = gauges;
        [CompilationMapping(SourceConstructFlags.Field, 2)] public TimeSpan Duration { get; } = duration;

        /// <summary>
        /// NodeStats.empty uses this value; unlike NodeStats.empty it has no null fields, only
        /// empty arrays and a zero duration.
        /// </summary>
        internal static MetricStats empty { get; } = new MetricStats(Array.Empty<CounterStats>(), Array.Empty<GaugeStats>(), TimeSpan.Zero);
    }
}
