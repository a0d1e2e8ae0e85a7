/*
 * Turns one threshold setting from configuration into a threshold check that can be run, and holds
 * the small tagged types and predicate objects that check is built from. parseSetting drives the
 * flow. The threshold kind picks which expression string of the setting to read.
 * parseCheckExpression splits that string into a metric word, an operator and a number, and
 * parseMetric and parseOperator turn those into a MetricType and a curried comparison.
 * createThreshold then binds them into a scenario, step or metric predicate. Each stage returns an
 * FSharpResult, the first error stops the chain, and mapParseError rewraps parse errors with the
 * serialized setting.
 */
namespace NBomber.Domain;

using System;
using System.Globalization;
using System.Text.RegularExpressions;
using NBomber.Configuration;
using NBomber.Contracts.Metrics;
using NBomber.Contracts.Stats;
using NBomber.Extensions.Internal;
using Microsoft.FSharp.Core;
using String = System.String;

internal static partial class ThresholdParser
{
    /// <summary>
    /// Picks the expression string that belongs to the threshold kind. OkRequest, FailRequest,
    /// OkLatency and OkDataTransfer read their own option, while StatusCode and Metric read the
    /// second item of their tuple. Each branch reads .Value without checking, so the kind must have
    /// been derived from this same setting or the option access throws. A kind that passes none of
    /// the six tests falls through to the OkRequest string.
    /// </summary>
    internal static string getCheckExpression(ThresholdParser.ThresholdType thrType, NBomber.Configuration.ThresholdSetting setting)
    {
        if (!thrType.IsOkRequest)
        {
            if (!thrType.IsFailRequest)
            {
                if (!thrType.IsOkLatency)
                {
                    if (!thrType.IsOkDataTransfer)
                    {
                        if (!thrType.IsStatusCode)
                        {
                            if (!thrType.IsMetric)
                            {
                                return setting.OkRequest.Value;
                            }
                            else
                            {
                                // Only Item2, the check expression, is read here; the metric or
                                // code name reaches the checks through the ThresholdType payload
                                // instead.
                                return setting.Metric.Value.Item2;
                            }
                        }
                        else
                        {
                            return setting.StatusCode.Value.Item2;
                        }
                    }
                    else
                    {
                        return setting.OkDataTransfer.Value;
                    }
                }
                else
                {
                    return setting.OkLatency.Value;
                }
            }
            else
            {
                return setting.FailRequest.Value;
            }
        }
        else
        {
            return setting.OkRequest.Value;
        }
    }

    /// <summary>
    /// Matches the metric word after trimming and lowercasing, so " P95 " and "p95" both map to
    /// P95. Exactly ten words are accepted: rps, percent, min, mean, max, p50, p75, p95, p99 and
    /// value. This method does not decide which word suits which threshold kind; that pairing is
    /// checked later in the create...CheckFunc methods, which can still reject a word accepted
    /// here.
    /// </summary>
    internal static FSharpResult<ThresholdParser.MetricType, Errors.IFault> parseMetric(string metric)
    {
        string word = metric.Trim().ToLower();
        if (string.Equals(word, "rps"))
        {
            return FSharpResult<ThresholdParser.MetricType, Errors.IFault>.NewOk(ThresholdParser.MetricType.RPS);
        }
        else if (string.Equals(word, "percent"))
        {
            return FSharpResult<ThresholdParser.MetricType, Errors.IFault>.NewOk(ThresholdParser.MetricType.Percent);
        }
        else if (string.Equals(word, "min"))
        {
            return FSharpResult<ThresholdParser.MetricType, Errors.IFault>.NewOk(ThresholdParser.MetricType.Min);
        }
        else if (string.Equals(word, "mean"))
        {
            return FSharpResult<ThresholdParser.MetricType, Errors.IFault>.NewOk(ThresholdParser.MetricType.Mean);
        }
        else if (string.Equals(word, "max"))
        {
            return FSharpResult<ThresholdParser.MetricType, Errors.IFault>.NewOk(ThresholdParser.MetricType.Max);
        }
        else if (string.Equals(word, "p50"))
        {
            return FSharpResult<ThresholdParser.MetricType, Errors.IFault>.NewOk(ThresholdParser.MetricType.P50);
        }
        else if (string.Equals(word, "p75"))
        {
            return FSharpResult<ThresholdParser.MetricType, Errors.IFault>.NewOk(ThresholdParser.MetricType.P75);
        }
        else if (string.Equals(word, "p95"))
        {
            return FSharpResult<ThresholdParser.MetricType, Errors.IFault>.NewOk(ThresholdParser.MetricType.P95);
        }
        else if (string.Equals(word, "p99"))
        {
            return FSharpResult<ThresholdParser.MetricType, Errors.IFault>.NewOk(ThresholdParser.MetricType.P99);
        }
        else if (string.Equals(word, "value"))
        {
            return FSharpResult<ThresholdParser.MetricType, Errors.IFault>.NewOk(ThresholdParser.MetricType.Value);
        }
        else
        {
            // The error carries the untrimmed input as written. mapParseError later replaces this
            // kind of error with a ParseSettingError that includes the whole setting.
            Errors.ThresholdError error = Errors.ThresholdError.NewParseMetricError(metric);
            return FSharpResult<ThresholdParser.MetricType, Errors.IFault>.NewError(error);
        }
    }

    /// <summary>
    /// Maps an operator token to one shared curried comparison. Its first argument is always the
    /// observed statistic and its second the configured limit, so "&lt;" with limit 200 passes when
    /// the statistic is below 200. Matching is exact and case-sensitive with no trimming. The regex
    /// in parseCheckExpression has already removed the surrounding whitespace, so tokens from that
    /// path never carry spaces.
    /// </summary>
    internal static FSharpResult<FSharpFunc<T, FSharpFunc<T, bool>>, Errors.IFault> parseOperator<T>(string @operator)
    {
        if (string.Equals(@operator, "<"))
        {
            return FSharpResult<FSharpFunc<T, FSharpFunc<T, bool>>, Errors.IFault>.NewOk(ThresholdParser.LessThanFunc<T>.Instance);
        }
        else if (string.Equals(@operator, "<="))
        {
            return FSharpResult<FSharpFunc<T, FSharpFunc<T, bool>>, Errors.IFault>.NewOk(ThresholdParser.LessOrEqualFunc<T>.Instance);
        }
        else if (string.Equals(@operator, ">"))
        {
            return FSharpResult<FSharpFunc<T, FSharpFunc<T, bool>>, Errors.IFault>.NewOk(ThresholdParser.GreaterThanFunc<T>.Instance);
        }
        else if (string.Equals(@operator, ">="))
        {
            return FSharpResult<FSharpFunc<T, FSharpFunc<T, bool>>, Errors.IFault>.NewOk(ThresholdParser.GreaterOrEqualFunc<T>.Instance);
        }
        else if (string.Equals(@operator, "=") || string.Equals(@operator, "=="))
        {
            // "=" and "==" are synonyms and return the same EqualFunc instance.
            return FSharpResult<FSharpFunc<T, FSharpFunc<T, bool>>, Errors.IFault>.NewOk(ThresholdParser.EqualFunc<T>.Instance);
        }
        else if (string.Equals(@operator, "!="))
        {
            // "!=" returns the negation of the equality test, so for the same pair it is true
            // exactly when "=" is false.
            return FSharpResult<FSharpFunc<T, FSharpFunc<T, bool>>, Errors.IFault>.NewOk(ThresholdParser.NotEqualFunc<T>.Instance);
        }
        else
        {
            // Any other token, such as "=>" or "<>", becomes a ParseOperatorError.
            Errors.ThresholdError error = Errors.ThresholdError.NewParseOperatorError(@operator);
            return FSharpResult<FSharpFunc<T, FSharpFunc<T, bool>>, Errors.IFault>.NewError(error);
        }
    }

    /// <summary>
    /// Splits a check expression into metric word, operator and number with one anchored regular
    /// expression. It then parses the number with the invariant culture, so a dot is the only
    /// decimal separator. Trace: "p95 &lt; 200.5" gives metric "p95", operator "&lt;" and 200.5,
    /// and "p95&lt;200" matches as well because the whitespace is optional. The number must be
    /// unsigned digits with an optional fraction, so "-5", "1e3" and ",5" fail the match and return
    /// ParseCheckExpressionError.
    /// </summary>
    internal static FSharpResult<ParsedExpression<string, string, double>, Errors.IFault> parseCheckExpression(string expression)
    {
        // Group 1 is one or more word characters, group 2 the operator, group 3 the whole number
        // and group 4 only its fractional tail, which is not read. "=" is listed before "==", but
        // the regex backtracks. For "x == 5" the single "=" leaves another "=" where a digit must
        // follow, so the "==" alternative is tried next. Spaces before the metric word or after
        // the number make the match fail.
        Match match = Regex.Match(expression, "^(\\w+)\\s*(>=|<=|=|==|!=|>|<)\\s*([\\d]+(\\.\\d+)?)$");
        if (match.Success)
        {
            string metric = match.Groups[1].Value;
            string @operator = match.Groups[2].Value;
            string value = match.Groups[3].Value;
            double outValue = 0;
            // This parse is the only place a ParseValueError is produced. By this point the regex
            // has already limited the text to digits and an optional fraction.
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out outValue))
            {
                return FSharpResult<ParsedExpression<string, string, double>, Errors.IFault>.NewOk(new ParsedExpression<string, string, double>(metric, @operator, outValue));
            }
            else
            {
                Errors.ThresholdError error = Errors.ThresholdError.NewParseValueError(value); return FSharpResult<ParsedExpression<string, string, double>, Errors.IFault>.NewError(error);
            }
        }
        else
        {
            Errors.ThresholdError error = Errors.ThresholdError.NewParseCheckExpressionError(expression);
            return FSharpResult<ParsedExpression<string, string, double>, Errors.IFault>.NewError(error);
        }
    }

    /// <summary>
    /// Linear search from index for the first entry whose StatusCode equals the given code,
    /// compared as ordinal strings. It returns ValueNone once index reaches the array length, which
    /// happens at once for an empty array. Callers start at 0. When a code appears twice, only the
    /// earliest entry is returned. Codes are compared as text, so "200" and " 200" do not match.
    /// </summary>
    internal static FSharpValueOption<NBomber.Contracts.Stats.StatusCodeStats> findStatusCode(NBomber.Contracts.Stats.StatusCodeStats[] stats, string statusCode, int index)
    {
        while (true)
        {
            if (index >= stats.Length)
            {
                return FSharpValueOption<NBomber.Contracts.Stats.StatusCodeStats>.ValueNone;
            }

            if (string.Equals(stats[index].StatusCode, statusCode))
            {
                return FSharpValueOption<NBomber.Contracts.Stats.StatusCodeStats>.NewValueSome(stats[index]);
            }

            index = index + 1;
        }
    }

    /// <summary>
    /// Searches the successful responses first and falls back to the failed ones. A code present in
    /// both arrays therefore yields the Ok entry and its Percent; the Fail entry is never seen.
    /// </summary>
    internal static FSharpValueOption<NBomber.Contracts.Stats.StatusCodeStats> findStatus(NBomber.Contracts.Stats.MeasurementStats okStats, NBomber.Contracts.Stats.MeasurementStats failStats, string statusCode)
    {
        FSharpValueOption<NBomber.Contracts.Stats.StatusCodeStats> okStatus = ThresholdParser.findStatusCode(okStats.StatusCodes, statusCode, 0);
        if (okStatus.IsSome)
        {
            return okStatus;
        }

        return ThresholdParser.findStatusCode(failStats.StatusCodes, statusCode, 0);
    }

    /// <summary>
    /// Returns the first gauge whose metric name and scenario name both equal the given ones
    /// ordinally, scanning from index, or ValueNone when none does. findMetric calls it twice: once
    /// with the scenario's name and once with an empty scenario name.
    /// </summary>
    internal static FSharpValueOption<NBomber.Contracts.Metrics.GaugeStats> findGauge(NBomber.Contracts.Metrics.GaugeStats[] gauges, string scnName, string metricName, int index)
    {
        while (true)
        {
            if (index >= gauges.Length)
            {
                return FSharpValueOption<NBomber.Contracts.Metrics.GaugeStats>.ValueNone;
            }

            if (string.Equals(gauges[index].MetricName, metricName) && string.Equals(gauges[index].ScenarioName, scnName))
            {
                return FSharpValueOption<NBomber.Contracts.Metrics.GaugeStats>.NewValueSome(gauges[index]);
            }

            index = index + 1;
        }
    }

    /// <summary>
    /// Same scan as findGauge but over counters. findMetric converts the found counter's Value to
    /// double.
    /// </summary>
    internal static FSharpValueOption<NBomber.Contracts.Metrics.CounterStats> findCounter(NBomber.Contracts.Metrics.CounterStats[] counters, string scnName, string metricName, int index)
    {
        while (true)
        {
            if (index >= counters.Length)
            {
                return FSharpValueOption<NBomber.Contracts.Metrics.CounterStats>.ValueNone;
            }

            if (string.Equals(counters[index].MetricName, metricName) && string.Equals(counters[index].ScenarioName, scnName))
            {
                return FSharpValueOption<NBomber.Contracts.Metrics.CounterStats>.NewValueSome(counters[index]);
            }

            index = index + 1;
        }
    }

    /// <summary>
    /// Resolves a custom metric value with a fixed precedence: scenario counter, then scenario
    /// gauge, then a counter with an empty scenario name, then a gauge with an empty scenario name.
    /// The first one found wins, and ValueNone comes back only when all four lookups miss. Example:
    /// if the scenario has a counter named x and an empty-scenario gauge named x also exists, the
    /// scenario counter's value is returned. All four lookups run on every call, even after an
    /// earlier one has found a value.
    /// </summary>
    internal static FSharpValueOption<double> findMetric(NBomber.Contracts.Metrics.MetricStats metrics, string scnName, string metricName)
    {
        FSharpValueOption<NBomber.Contracts.Metrics.CounterStats> scenarioCounter = ThresholdParser.findCounter(metrics.Counters, scnName, metricName, 0);
        // The counter value is converted to double so that counters and gauges are compared with
        // the limit in the same type.
        FSharpValueOption<double> scenarioCounterValue = scenarioCounter.IsSome
            ? FSharpValueOption<double>.NewValueSome((double)scenarioCounter.Item.Value)
            : FSharpValueOption<double>.ValueNone;

        FSharpValueOption<NBomber.Contracts.Metrics.GaugeStats> scenarioGauge = ThresholdParser.findGauge(metrics.Gauges, scnName, metricName, 0);
        FSharpValueOption<double> scenarioGaugeValue = scenarioGauge.IsSome
            ? FSharpValueOption<double>.NewValueSome(scenarioGauge.Item.Value)
            : FSharpValueOption<double>.ValueNone;

        // Within the scenario, a counter takes priority over a gauge with the same name.
        FSharpValueOption<double> scenarioValue = scenarioCounterValue.IsSome ? scenarioCounterValue : scenarioGaugeValue;

        FSharpValueOption<NBomber.Contracts.Metrics.CounterStats> globalCounter = ThresholdParser.findCounter(metrics.Counters, "", metricName, 0);
        FSharpValueOption<double> globalCounterValue = globalCounter.IsSome
            ? FSharpValueOption<double>.NewValueSome((double)globalCounter.Item.Value)
            : FSharpValueOption<double>.ValueNone;

        // A scenario-specific value of either kind beats any entry with an empty scenario name.
        FSharpValueOption<double> valueWithCounter = scenarioValue.IsSome ? scenarioValue : globalCounterValue;

        FSharpValueOption<NBomber.Contracts.Metrics.GaugeStats> globalGauge = ThresholdParser.findGauge(metrics.Gauges, "", metricName, 0);
        FSharpValueOption<double> globalGaugeValue = globalGauge.IsSome
            ? FSharpValueOption<double>.NewValueSome(globalGauge.Item.Value)
            : FSharpValueOption<double>.ValueNone;

        // The empty-scenario gauge is the last fallback.
        return valueWithCounter.IsSome ? valueWithCounter : globalGaugeValue;
    }

    /// <summary>
    /// Chooses the predicate class for a threshold kind and metric word, and stores the operator
    /// and limit in it. Allowed pairs: OkRequest and FailRequest with rps or percent; OkLatency and
    /// OkDataTransfer with min, mean, max, p50, p75, p95 or p99; StatusCode with percent only.
    /// Every other pair drops out of the branches to NotCompatibleThresholdError. That covers any
    /// Metric kind, the value word, and pairs such as OkLatency with rps.
    /// </summary>
    internal static FSharpResult<FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>, Errors.IFault> createScenarioCheckFunc(ThresholdParser.ThresholdType thrType, ThresholdParser.MetricType metric, FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
    {
        if (thrType.IsOkRequest)
        {
            if (metric.IsRPS)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>, Errors.IFault>.NewOk(new ScenarioOkRpsCheck(operatorFn, value));
            }
            else if (metric.IsPercent)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>, Errors.IFault>.NewOk(new ScenarioOkPercentCheck(operatorFn, value));
            }
        }
        else if (thrType.IsFailRequest)
        {
            if (metric.IsRPS)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>, Errors.IFault>.NewOk(new ScenarioFailRpsCheck(operatorFn, value));
            }
            else if (metric.IsPercent)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>, Errors.IFault>.NewOk(new ScenarioFailPercentCheck(operatorFn, value));
            }
        }
        else if (thrType.IsOkLatency)
        {
            if (metric.IsMin)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>, Errors.IFault>.NewOk(new ScenarioLatencyMinCheck(operatorFn, value));
            }
            else if (metric.IsMean)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>, Errors.IFault>.NewOk(new ScenarioLatencyMeanCheck(operatorFn, value));
            }
            else if (metric.IsMax)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>, Errors.IFault>.NewOk(new ScenarioLatencyMaxCheck(operatorFn, value));
            }
            else if (metric.IsP50)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>, Errors.IFault>.NewOk(new ScenarioLatencyP50Check(operatorFn, value));
            }
            else if (metric.IsP75)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>, Errors.IFault>.NewOk(new ScenarioLatencyP75Check(operatorFn, value));
            }
            else if (metric.IsP95)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>, Errors.IFault>.NewOk(new ScenarioLatencyP95Check(operatorFn, value));
            }
            else if (metric.IsP99)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>, Errors.IFault>.NewOk(new ScenarioLatencyP99Check(operatorFn, value));
            }
        }
        else if (thrType.IsOkDataTransfer)
        {
            if (metric.IsMin)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>, Errors.IFault>.NewOk(new ScenarioDataTransferMinCheck(operatorFn, value));
            }
            else if (metric.IsMean)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>, Errors.IFault>.NewOk(new ScenarioDataTransferMeanCheck(operatorFn, value));
            }
            else if (metric.IsMax)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>, Errors.IFault>.NewOk(new ScenarioDataTransferMaxCheck(operatorFn, value));
            }
            else if (metric.IsP50)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>, Errors.IFault>.NewOk(new ScenarioDataTransferP50Check(operatorFn, value));
            }
            else if (metric.IsP75)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>, Errors.IFault>.NewOk(new ScenarioDataTransferP75Check(operatorFn, value));
            }
            else if (metric.IsP95)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>, Errors.IFault>.NewOk(new ScenarioDataTransferP95Check(operatorFn, value));
            }
            else if (metric.IsP99)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>, Errors.IFault>.NewOk(new ScenarioDataTransferP99Check(operatorFn, value));
            }
        }
        else if (thrType.IsStatusCode)
        {
            // The downcast relies on tag 4 being set only by the StatusCode subclass constructor.
            // The code string it carries is stored in the check.
            ThresholdParser.ThresholdType.StatusCode statusCodeType = (ThresholdParser.ThresholdType.StatusCode)thrType;
            if (metric.IsPercent)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>, Errors.IFault>.NewOk(new ScenarioStatusCodeCheck(operatorFn, value, statusCodeType.statusCode));
            }
        }

        // Both sides are rendered through ToString, which prints the union case, so the error
        // names the kind and the metric word that could not be combined.
        Errors.ThresholdError error = Errors.ThresholdError.NewNotCompatibleThresholdError(thrType.ToString(), metric.ToString());
        return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>, Errors.IFault>.NewError(error);
    }

    /// <summary>
    /// Follows the same pairing rules as createScenarioCheckFunc, but builds predicates over
    /// StepStats. The check therefore reads one step's figures instead of the scenario totals. Any
    /// pair added to one builder has to be added to the other, or the same setting would parse for
    /// scenarios and fail for steps.
    /// </summary>
    internal static FSharpResult<FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>, Errors.IFault> createStepCheckFunc(ThresholdParser.ThresholdType thrType, ThresholdParser.MetricType metric, FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
    {
        if (thrType.IsOkRequest)
        {
            if (metric.IsRPS)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>, Errors.IFault>.NewOk(new StepOkRpsCheck(operatorFn, value));
            }
            else if (metric.IsPercent)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>, Errors.IFault>.NewOk(new StepOkPercentCheck(operatorFn, value));
            }
        }
        else if (thrType.IsFailRequest)
        {
            if (metric.IsRPS)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>, Errors.IFault>.NewOk(new StepFailRpsCheck(operatorFn, value));
            }
            else if (metric.IsPercent)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>, Errors.IFault>.NewOk(new StepFailPercentCheck(operatorFn, value));
            }
        }
        else if (thrType.IsOkLatency)
        {
            if (metric.IsMin)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>, Errors.IFault>.NewOk(new StepLatencyMinCheck(operatorFn, value));
            }
            else if (metric.IsMean)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>, Errors.IFault>.NewOk(new StepLatencyMeanCheck(operatorFn, value));
            }
            else if (metric.IsMax)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>, Errors.IFault>.NewOk(new StepLatencyMaxCheck(operatorFn, value));
            }
            else if (metric.IsP50)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>, Errors.IFault>.NewOk(new StepLatencyP50Check(operatorFn, value));
            }
            else if (metric.IsP75)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>, Errors.IFault>.NewOk(new StepLatencyP75Check(operatorFn, value));
            }
            else if (metric.IsP95)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>, Errors.IFault>.NewOk(new StepLatencyP95Check(operatorFn, value));
            }
            else if (metric.IsP99)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>, Errors.IFault>.NewOk(new StepLatencyP99Check(operatorFn, value));
            }
        }
        else if (thrType.IsOkDataTransfer)
        {
            if (metric.IsMin)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>, Errors.IFault>.NewOk(new StepDataTransferMinCheck(operatorFn, value));
            }
            else if (metric.IsMean)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>, Errors.IFault>.NewOk(new StepDataTransferMeanCheck(operatorFn, value));
            }
            else if (metric.IsMax)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>, Errors.IFault>.NewOk(new StepDataTransferMaxCheck(operatorFn, value));
            }
            else if (metric.IsP50)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>, Errors.IFault>.NewOk(new StepDataTransferP50Check(operatorFn, value));
            }
            else if (metric.IsP75)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>, Errors.IFault>.NewOk(new StepDataTransferP75Check(operatorFn, value));
            }
            else if (metric.IsP95)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>, Errors.IFault>.NewOk(new StepDataTransferP95Check(operatorFn, value));
            }
            else if (metric.IsP99)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>, Errors.IFault>.NewOk(new StepDataTransferP99Check(operatorFn, value));
            }
        }
        else if (thrType.IsStatusCode)
        {
            // Same downcast as on the scenario path; the code string ends up in
            // StepStatusCodeCheck.
            ThresholdParser.ThresholdType.StatusCode statusCodeType = (ThresholdParser.ThresholdType.StatusCode)thrType;
            if (metric.IsPercent)
            {
                return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>, Errors.IFault>.NewOk(new StepStatusCodeCheck(operatorFn, value, statusCodeType.statusCode));
            }
        }

        // Reached for the same rejected pairs as the scenario path, for example FailRequest with
        // p99 or StatusCode with mean.
        Errors.ThresholdError error = Errors.ThresholdError.NewNotCompatibleThresholdError(thrType.ToString(), metric.ToString());
        return FSharpResult<FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>, Errors.IFault>.NewError(error);
    }

    /// <summary>
    /// Builds a predicate over MetricStats for a Metric kind. It stores the scenario name, the
    /// metric name from the kind's payload, the operator and the limit. It takes no MetricType, so
    /// the metric word of the expression has no effect on what is compared. Any other kind yields
    /// NotCompatibleThresholdError with an empty metric text.
    /// </summary>
    internal static FSharpResult<FSharpFunc<NBomber.Contracts.Metrics.MetricStats, bool>, Errors.IFault> createMetricCheckFunc(ThresholdParser.ThresholdType thrType, string scnName, FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
    {
        if (thrType.IsMetric)
        {
            ThresholdParser.ThresholdType.Metric metricType = (ThresholdParser.ThresholdType.Metric)thrType;
            return FSharpResult<FSharpFunc<NBomber.Contracts.Metrics.MetricStats, bool>, Errors.IFault>.NewOk(new MetricCheck(scnName, operatorFn, value, metricType.metric));
        }

        Errors.ThresholdError error = Errors.ThresholdError.NewNotCompatibleThresholdError(thrType.ToString(), "");
        return FSharpResult<FSharpFunc<NBomber.Contracts.Metrics.MetricStats, bool>, Errors.IFault>.NewError(error);
    }

    /// <summary>
    /// Combines the parsed pieces into a DomainTypes.Threshold. The operator result must already be
    /// Ok, because ResultValue is read without a check; parseSetting calls this only after testing
    /// it. The setting, not the kind, decides which predicate is built: a Metric option wins, then
    /// a Step option, otherwise the scenario predicate. unitVar is not read.
    /// </summary>
    internal static FSharpResult<DomainTypes.Threshold, Errors.IFault> createThreshold(string scnName, NBomber.Configuration.ThresholdSetting setting, ThresholdParser.ThresholdType thresholdType, string checkExpr, ParsedExpression<string, string, double> resultExpr, ThresholdParser.MetricType metric, FSharpResult<FSharpFunc<double, FSharpFunc<double, bool>>, Errors.IFault> input, Microsoft.FSharp.Core.Unit unitVar)
    {
        FSharpFunc<double, FSharpFunc<double, bool>> operatorFn = input.ResultValue;
        FSharpResult<DomainTypes.ThresholdCheck, Errors.IFault> checkResult;
        // Metric takes precedence over Step. If a setting had both, the step name below would
        // still be recorded, but the check would be a metric check.
        if (setting.Metric != null)
        {
            FSharpResult<FSharpFunc<NBomber.Contracts.Metrics.MetricStats, bool>, Errors.IFault> metricCheck = ThresholdParser.createMetricCheckFunc(thresholdType, scnName, operatorFn, resultExpr.Value);
            if (metricCheck.IsOk)
            {
                FSharpFunc<NBomber.Contracts.Metrics.MetricStats, bool> checkFunc = metricCheck.ResultValue;
                checkResult = FSharpResult<DomainTypes.ThresholdCheck, Errors.IFault>.NewOk(DomainTypes.ThresholdCheck.NewCheckMetric(checkFunc));
            }
            else
            {
                checkResult = FSharpResult<DomainTypes.ThresholdCheck, Errors.IFault>.NewError(metricCheck.ErrorValue);
            }
        }
        else if (setting.Step != null)
        {
            // A step threshold goes through the step builder, which applies the same pairing rules
            // as the scenario builder.
            FSharpResult<FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>, Errors.IFault> stepCheck = ThresholdParser.createStepCheckFunc(thresholdType, metric, operatorFn, resultExpr.Value);
            if (stepCheck.IsOk)
            {
                FSharpFunc<NBomber.Contracts.Stats.StepStats, bool> checkFunc = stepCheck.ResultValue;
                checkResult = FSharpResult<DomainTypes.ThresholdCheck, Errors.IFault>.NewOk(DomainTypes.ThresholdCheck.NewCheckStep(checkFunc));
            }
            else
            {
                checkResult = FSharpResult<DomainTypes.ThresholdCheck, Errors.IFault>.NewError(stepCheck.ErrorValue);
            }
        }
        else
        {
            FSharpResult<FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>, Errors.IFault> scenarioCheck = ThresholdParser.createScenarioCheckFunc(thresholdType, metric, operatorFn, resultExpr.Value);
            if (scenarioCheck.IsOk)
            {
                FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool> checkFunc = scenarioCheck.ResultValue;
                checkResult = FSharpResult<DomainTypes.ThresholdCheck, Errors.IFault>.NewOk(DomainTypes.ThresholdCheck.NewCheckScenario(checkFunc));
            }
            else
            {
                checkResult = FSharpResult<DomainTypes.ThresholdCheck, Errors.IFault>.NewError(scenarioCheck.ErrorValue);
            }
        }

        // An incompatible pair stops here, before the step name, expression text or window are
        // read.
        if (!checkResult.IsOk)
        {
            return FSharpResult<DomainTypes.Threshold, Errors.IFault>.NewError(checkResult.ErrorValue);
        }

        DomainTypes.ThresholdCheck check = checkResult.ResultValue;
        // Scenario and metric thresholds get an empty step name.
        FSharpOption<string> stepSetting = setting.Step;
        string step;
        if (stepSetting != null)
        {
            step = stepSetting.Value;
        }
        else
        {
            step = "";
        }

        // Joins the printed threshold kind and the check expression exactly as written in the
        // setting, separated by one space. The result is the readable expression kept on the
        // Threshold.
        string expression = Microsoft.FSharp.Core.PrintfModule.PrintFormatToStringThen<string>(new PrintfFormat<string, Unit, string, string, Tuple<ThresholdParser.ThresholdType, string>>("%P() %P()", new object[] { thresholdType, checkExpr }, null));
        // FailureThreshold stays an option and is passed through unchanged, None included.
        FSharpOption<int> failureThreshold = setting.FailureThreshold;
        FSharpOption<TimeSpan> checkWindow = setting.CheckWindow;
        TimeSpan checkWindowValue;
        // A missing check window becomes TimeSpan.Zero instead of staying an option.
        if (checkWindow != null)
        {
            checkWindowValue = checkWindow.Value;
        }
        else
        {
            checkWindowValue = TimeSpan.Zero;
        }

        // The original setting is stored wrapped in Some, together with scenario name, step,
        // check, expression text, failure threshold and window.
        return FSharpResult<DomainTypes.Threshold, Errors.IFault>.NewOk(new DomainTypes.Threshold(FSharpOption<NBomber.Configuration.ThresholdSetting>.Some(setting), scnName, step, check, expression, failureThreshold, checkWindowValue, "", 0));
    }

    /// <summary>
    /// Must be called with an Error result, since ErrorValue is read directly. Only the four parse
    /// errors (check expression, value, operator, metric) are replaced. The replacement is a
    /// ParseSettingError carrying the setting serialized as JSON with None fields omitted, plus the
    /// original message. Compatibility errors and other faults pass through unchanged. Example:
    /// OkLatency "p95 ~ 10" fails the regex and surfaces as a ParseSettingError showing the whole
    /// setting.
    /// </summary>
    internal static FSharpResult<DomainTypes.Threshold, Errors.IFault> mapParseError(NBomber.Configuration.ThresholdSetting setting, FSharpResult<DomainTypes.Threshold, Errors.IFault> input, Microsoft.FSharp.Core.Unit unitVar)
    {
        Errors.IFault err = input.ErrorValue;
        // tryCastFault returns ValueNone for faults that are not ThresholdError, and those also
        // pass through untouched.
        FSharpValueOption<Errors.ThresholdError> thresholdError = Errors.tryCastFault<Errors.ThresholdError>(err);
        Errors.IFault error;
        if (thresholdError.IsSome
            && (thresholdError.Item.IsParseCheckExpressionError
                || thresholdError.Item.IsParseValueError
                || thresholdError.Item.IsParseOperatorError
                || thresholdError.Item.IsParseMetricError))
        {
            error = Errors.ThresholdError.NewParseSettingError(JsonFSharp.serializeOmitNone<NBomber.Configuration.ThresholdSetting>(setting), err.Message);
        }
        else
        {
            error = err;
        }

        return FSharpResult<DomainTypes.Threshold, Errors.IFault>.NewError(error);
    }

    /// <summary>
    /// Entry point for one setting of one scenario. The steps run in a fixed order and stop at the
    /// first failure: decide the kind, pick its expression string, split it, map the metric word,
    /// map the operator, build the threshold. The order matters because getCheckExpression needs
    /// the kind and createThreshold needs every parsed part. Example: OkLatency "p99 &lt;= 500"
    /// gives kind OkLatency, metric P99, LessOrEqual and 500, so the scenario check passes while
    /// p99 latency is at most 500.
    /// </summary>
    internal static FSharpResult<DomainTypes.Threshold, Errors.IFault> parseSetting(string scnName, NBomber.Configuration.ThresholdSetting setting)
    {
        FSharpResult<ThresholdParser.ThresholdType, Errors.IFault> thresholdTypeResult = ThresholdParser.parseThresholdType(setting);
        FSharpResult<DomainTypes.Threshold, Errors.IFault> thresholdResult;
        if (!thresholdTypeResult.IsOk)
        {
            thresholdResult = FSharpResult<DomainTypes.Threshold, Errors.IFault>.NewError(thresholdTypeResult.ErrorValue);
        }
        else
        {
            ThresholdParser.ThresholdType thresholdType = thresholdTypeResult.ResultValue;
            string checkExpr = ThresholdParser.getCheckExpression(thresholdType, setting);
            FSharpResult<ParsedExpression<string, string, double>, Errors.IFault> expressionResult = ThresholdParser.parseCheckExpression(checkExpr);
            if (!expressionResult.IsOk)
            {
                thresholdResult = FSharpResult<DomainTypes.Threshold, Errors.IFault>.NewError(expressionResult.ErrorValue);
            }
            else
            {
                ParsedExpression<string, string, double> parsedExpr = expressionResult.ResultValue;
                FSharpResult<ThresholdParser.MetricType, Errors.IFault> metricResult = ThresholdParser.parseMetric(parsedExpr.Metric);
                if (!metricResult.IsOk)
                {
                    thresholdResult = FSharpResult<DomainTypes.Threshold, Errors.IFault>.NewError(metricResult.ErrorValue);
                }
                else
                {
                    ThresholdParser.MetricType metric = metricResult.ResultValue;
                    // The operator is specialised to double because every check compares double
                    // values.
                    FSharpResult<FSharpFunc<double, FSharpFunc<double, bool>>, Errors.IFault> operatorResult = ThresholdParser.parseOperator<double>(parsedExpr.Operator);
                    if (!operatorResult.IsOk)
                    {
                        thresholdResult = FSharpResult<DomainTypes.Threshold, Errors.IFault>.NewError(operatorResult.ErrorValue);
                    }
                    else
                    {
                        thresholdResult = ThresholdParser.createThreshold(scnName, setting, thresholdType, checkExpr, parsedExpr, metric, operatorResult, null);
                    }
                }
            }
        }

        // Every failure goes through mapParseError, whichever stage produced it, including a
        // failed kind lookup.
        if (!thresholdResult.IsOk)
        {
            return ThresholdParser.mapParseError(setting, thresholdResult, null);
        }
        else
        {
            // On success the same Threshold is returned in a new Ok result.
            return FSharpResult<DomainTypes.Threshold, Errors.IFault>.NewOk(thresholdResult.ResultValue);
        }
    }

    /// <summary>
    /// Threshold kind as a tagged union. Tags 0 to 3 are the payload-free kinds OkRequest,
    /// FailRequest, OkLatency and OkDataTransfer. Tag 4 is StatusCode, carrying a code string, and
    /// tag 5 is Metric, carrying a metric name. The Is... properties compare only the tag.
    /// Equality, ordering and hashing go by tag first and then by the string payload.
    /// </summary>
    [System.Serializable]
    [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    internal class ThresholdType : IEquatable<ThresholdParser.ThresholdType>, System.Collections.IStructuralEquatable, System.IComparable<ThresholdParser.ThresholdType>, IComparable, System.Collections.IStructuralComparable
    {
        /// <summary>
        /// Set once at construction; it is the only field the Is... properties read.
        /// </summary>
        internal readonly int _tag;
        /// <summary>
        /// Each payload-free kind is one shared instance, so every read of the static properties
        /// returns the same object.
        /// </summary>
        internal readonly static ThresholdParser.ThresholdType _unique_OkRequest = new ThresholdParser.ThresholdType(0);
        internal readonly static ThresholdParser.ThresholdType _unique_FailRequest = new ThresholdParser.ThresholdType(1);
        internal readonly static ThresholdParser.ThresholdType _unique_OkLatency = new ThresholdParser.ThresholdType(2);
        internal readonly static ThresholdParser.ThresholdType _unique_OkDataTransfer = new ThresholdParser.ThresholdType(3);

        /// <summary>
        /// The constructor accepts any tag. The shared instances pass 0 to 3, and the StatusCode
        /// and Metric subclasses pass 4 and 5.
        /// </summary>
        internal ThresholdType(int _tag)
        {
            this._tag = _tag;
        }

        internal static ThresholdParser.ThresholdType OkRequest
        {
            [CompilationMapping(SourceConstructFlags.UnionCase, 0)] get
            {
                return ThresholdParser.ThresholdType._unique_OkRequest;
            }
        }

        internal bool IsOkRequest
        {
            get
            {
                return this.Tag == 0;
            }
        }

        internal static ThresholdParser.ThresholdType FailRequest
        {
            [CompilationMapping(SourceConstructFlags.UnionCase, 1)] get
            {
                return ThresholdParser.ThresholdType._unique_FailRequest;
            }
        }

        internal bool IsFailRequest
        {
            get
            {
                return this.Tag == 1;
            }
        }

        internal static ThresholdParser.ThresholdType OkLatency
        {
            [CompilationMapping(SourceConstructFlags.UnionCase, 2)] get
            {
                return ThresholdParser.ThresholdType._unique_OkLatency;
            }
        }

        internal bool IsOkLatency
        {
            get
            {
                return this.Tag == 2;
            }
        }

        internal static ThresholdParser.ThresholdType OkDataTransfer
        {
            [CompilationMapping(SourceConstructFlags.UnionCase, 3)] get
            {
                return ThresholdParser.ThresholdType._unique_OkDataTransfer;
            }
        }

        internal bool IsOkDataTransfer
        {
            get
            {
                return this.Tag == 3;
            }
        }

        /// <summary>
        /// Returns a new StatusCode instance on every call. Two instances with the same code still
        /// compare Equal through the string comparison.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 4)]
        internal static ThresholdParser.ThresholdType NewStatusCode(string _statusCode)
        {
            return new ThresholdParser.ThresholdType.StatusCode(_statusCode);
        }

        internal bool IsStatusCode
        {
            get
            {
                return this.Tag == 4;
            }
        }

        /// <summary>
        /// Returns a new Metric instance on every call; equality between two of them depends only
        /// on the metric string.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 5)]
        internal static ThresholdParser.ThresholdType NewMetric(string _metric)
        {
            return new ThresholdParser.ThresholdType.Metric(_metric);
        }

        internal bool IsMetric
        {
            get
            {
                return this.Tag == 5;
            }
        }

        internal int Tag
        {
            get
            {
                return this._tag;
            }
        }

        /// <summary>
        /// Debugger text uses the structured %+0.8A format.
        /// </summary>
        internal object __DebugDisplay()
        {
            return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ThresholdParser.ThresholdType, string>>(new PrintfFormat<FSharpFunc<ThresholdParser.ThresholdType, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
        }

        /// <summary>
        /// Prints the union case with %+A. This is also the text NotCompatibleThresholdError
        /// receives for the kind.
        /// </summary>
        public override string ToString()
        {
            return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ThresholdParser.ThresholdType, string>>(new PrintfFormat<FSharpFunc<ThresholdParser.ThresholdType, string>, Unit, string, string, ThresholdParser.ThresholdType>("%+A")).Invoke(this);
        }

        /// <summary>
        /// Orders by tag, then by ordinal comparison of the payload for StatusCode and Metric.
        /// Payload-free kinds with equal tags compare as 0. The tag difference is returned
        /// directly: OkLatency (2) against Metric (5) gives -3. A null argument sorts before any
        /// instance.
        /// </summary>
        public int CompareTo(ThresholdParser.ThresholdType obj)
        {
            if (this == null)
            {
                if (obj != null)
                {
                    return -1;
                }

                return 0;
            }
            else
            {
                if (obj == null)
                {
                    return 1;
                }
                else
                {
                    int tag1 = this._tag;
                    int tag2 = obj._tag;
                    if (tag1 == tag2)
                    {
                        if (this.IsStatusCode)
                        {
                            ThresholdParser.ThresholdType.StatusCode x = (ThresholdParser.ThresholdType.StatusCode)this;
                            ThresholdParser.ThresholdType.StatusCode y = (ThresholdParser.ThresholdType.StatusCode)obj;
                            return String.CompareOrdinal(x.statusCode, y.statusCode);
                        }
                        else if (this.IsMetric)
                        {
                            ThresholdParser.ThresholdType.Metric x0 = (ThresholdParser.ThresholdType.Metric)this;
                            ThresholdParser.ThresholdType.Metric y0 = (ThresholdParser.ThresholdType.Metric)obj;
                            return String.CompareOrdinal(x0.metric, y0.metric);
                        }
                        else
                        {
                            return 0;
                        }
                    }
                    else
                    {
                        return tag1 - tag2;
                    }
                }
            }
        }

        /// <summary>
        /// Casts the argument, so an object of any other type throws InvalidCastException; null is
        /// passed on and sorts first.
        /// </summary>
        public int CompareTo(object obj)
        {
            return this.CompareTo((ThresholdParser.ThresholdType)obj);
        }

        /// <summary>
        /// Same ordering as the typed CompareTo; the comparer argument is never consulted.
        /// </summary>
        public int CompareTo(object obj, System.Collections.IComparer comp)
        {
            ThresholdParser.ThresholdType y = (ThresholdParser.ThresholdType)obj;
            if (this == null)
            {
                if (y != null)
                {
                    return -1;
                }

                return 0;
            }
            else
            {
                if (y == null)
                {
                    return 1;
                }
                else
                {
                    int tag1 = this._tag;
                    int tag2 = y._tag;
                    if (tag1 == tag2)
                    {
                        if (this.IsStatusCode)
                        {
                            ThresholdParser.ThresholdType.StatusCode x = (ThresholdParser.ThresholdType.StatusCode)this;
                            ThresholdParser.ThresholdType.StatusCode y0 = (ThresholdParser.ThresholdType.StatusCode)y;
                            return String.CompareOrdinal(x.statusCode, y0.statusCode);
                        }
                        else if (this.IsMetric)
                        {
                            ThresholdParser.ThresholdType.Metric x0 = (ThresholdParser.ThresholdType.Metric)this;
                            ThresholdParser.ThresholdType.Metric y1 = (ThresholdParser.ThresholdType.Metric)y;
                            return String.CompareOrdinal(x0.metric, y1.metric);
                        }
                        else
                        {
                            return 0;
                        }
                    }
                    else
                    {
                        return tag1 - tag2;
                    }
                }
            }
        }

        /// <summary>
        /// Payload-free kinds hash to their tag. For StatusCode and Metric, the string's hash is
        /// mixed with the tag, and a null payload contributes 0. The comparer argument is not used.
        /// </summary>
        public int GetHashCode(System.Collections.IEqualityComparer comp)
        {
            if (this != null)
            {
                int tag = 0;
                if (this.IsStatusCode)
                {
                    ThresholdParser.ThresholdType.StatusCode x = (ThresholdParser.ThresholdType.StatusCode)this;
                    tag = 4;
                    string code = x.statusCode;
                    int hashArg = code == null ? 0 : code.GetHashCode();
                    // Worked for tag 4: (4 << 6) + (4 >> 2) = 256 + 1 = 257, so the result is
                    // -1640531527 + hash + 257. For Metric below, tag 5 gives 320 + 1 = 321.
                    tag = -1640531527 + (hashArg + ((tag << 6) + (tag >> 2)));
                    return tag;
                }
                else if (this.IsMetric)
                {
                    ThresholdParser.ThresholdType.Metric x0 = (ThresholdParser.ThresholdType.Metric)this;
                    tag = 5;
                    string metric = x0.metric;
                    int hashArg0 = metric == null ? 0 : metric.GetHashCode();
                    tag = -1640531527 + (hashArg0 + ((tag << 6) + (tag >> 2)));
                    return tag;
                }
                else
                {
                    return this._tag;
                }
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Passes F#'s generic equality comparer, which the overload above ignores, so the result
        /// is the same whichever comparer is supplied.
        /// </summary>
        public sealed override int GetHashCode()
        {
            return this.GetHashCode(Microsoft.FSharp.Core.LanguagePrimitives.GenericEqualityComparer);
        }

        /// <summary>
        /// Delegates to the typed Equals and ignores comp.
        /// </summary>
        internal bool Equals(ThresholdParser.ThresholdType obj, System.Collections.IEqualityComparer comp)
        {
            return this.Equals(obj);
        }

        /// <summary>
        /// Returns false for null and for any object that is not a ThresholdType.
        /// </summary>
        public bool Equals(object obj, System.Collections.IEqualityComparer comp)
        {
            ThresholdParser.ThresholdType yy = obj as ThresholdParser.ThresholdType;
            if (yy != null)
            {
                ThresholdParser.ThresholdType x = this;
                return x.Equals(yy, comp);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Equal when the tags match and, for StatusCode and Metric, the payload strings are
        /// ordinally equal; two null payloads count as equal. This agrees with GetHashCode, because
        /// equal values share both tag and payload.
        /// </summary>
        public bool Equals(ThresholdParser.ThresholdType obj)
        {
            if (this == null)
            {
                return obj == null;
            }
            else
            {
                if (obj == null)
                {
                    return false;
                }
                else
                {
                    int tag1 = this._tag;
                    int tag2 = obj._tag;
                    if (tag1 == tag2)
                    {
                        if (this.IsStatusCode)
                        {
                            ThresholdParser.ThresholdType.StatusCode x = (ThresholdParser.ThresholdType.StatusCode)this;
                            ThresholdParser.ThresholdType.StatusCode y = (ThresholdParser.ThresholdType.StatusCode)obj;
                            return string.Equals(x.statusCode, y.statusCode);
                        }
                        else if (this.IsMetric)
                        {
                            ThresholdParser.ThresholdType.Metric x0 = (ThresholdParser.ThresholdType.Metric)this;
                            ThresholdParser.ThresholdType.Metric y0 = (ThresholdParser.ThresholdType.Metric)obj;
                            return string.Equals(x0.metric, y0.metric);
                        }
                        else
                        {
                            return true;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Same as the typed Equals once the type test passes; other types and null give false.
        /// </summary>
        public sealed override bool Equals(object obj)
        {
            ThresholdParser.ThresholdType yy = obj as ThresholdParser.ThresholdType;
            if (yy != null)
            {
                ThresholdParser.ThresholdType x = yy;
                return this.Equals(x);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Case with tag 4. Its code text is what ScenarioStatusCodeCheck and StepStatusCodeCheck
        /// later search for among the recorded codes.
        /// </summary>
        [System.Serializable]
        [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
        [System.Diagnostics.DebuggerTypeProxy(typeof(ThresholdParser.ThresholdType.StatusCodeDebugView))]
        internal class StatusCode : ThresholdParser.ThresholdType
        {
            internal readonly string _statusCode;

            internal StatusCode(string _statusCode) : base(4)
            {
                this._statusCode = _statusCode;
            }

            [CompilationMapping(SourceConstructFlags.Field, 4, 0)]
            internal string statusCode
            {
                get
                {
                    return this._statusCode;
                }
            }
        }

        /// <summary>
        /// Case with tag 5. Its name is what MetricCheck resolves through findMetric.
        /// </summary>
        [System.Serializable]
        [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
        [System.Diagnostics.DebuggerTypeProxy(typeof(ThresholdParser.ThresholdType.MetricDebugView))]
        internal class Metric : ThresholdParser.ThresholdType
        {
            internal readonly string _metric;

            internal Metric(string _metric) : base(5)
            {
                this._metric = _metric;
            }

            [CompilationMapping(SourceConstructFlags.Field, 5, 0)]
            internal string metric
            {
                get
                {
                    return this._metric;
                }
            }
        }

        /// <summary>
        /// Debugger proxy that shows the code as a plain statusCode property.
        /// </summary>
        internal class StatusCodeDebugView
        {
            internal ThresholdParser.ThresholdType.StatusCode _obj;

            public StatusCodeDebugView(ThresholdParser.ThresholdType.StatusCode obj)
            {
                this._obj = obj;
            }

            public string statusCode
            {
                get
                {
                    return this._obj._statusCode;
                }
            }
        }

        /// <summary>
        /// Debugger proxy that shows the metric name as a plain metric property.
        /// </summary>
        internal class MetricDebugView
        {
            internal ThresholdParser.ThresholdType.Metric _obj;

            public MetricDebugView(ThresholdParser.ThresholdType.Metric obj)
            {
                this._obj = obj;
            }

            public string metric
            {
                get
                {
                    return this._obj._metric;
                }
            }
        }
    }

    /// <summary>
    /// The ten metric words as a payload-free tagged union, with tags 0 (RPS) to 9 (Value). Every
    /// case is a shared singleton, so equality, ordering and hashing reduce to comparing tags. For
    /// example, P95 (7) compared with Min (2) gives 5.
    /// </summary>
    [System.Serializable]
    [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    internal sealed class MetricType : IEquatable<ThresholdParser.MetricType>, System.Collections.IStructuralEquatable, System.IComparable<ThresholdParser.MetricType>, IComparable, System.Collections.IStructuralComparable
    {
        internal readonly int _tag;
        internal readonly static ThresholdParser.MetricType _unique_RPS = new ThresholdParser.MetricType(0);
        internal readonly static ThresholdParser.MetricType _unique_Percent = new ThresholdParser.MetricType(1);
        internal readonly static ThresholdParser.MetricType _unique_Min = new ThresholdParser.MetricType(2);
        internal readonly static ThresholdParser.MetricType _unique_Mean = new ThresholdParser.MetricType(3);
        internal readonly static ThresholdParser.MetricType _unique_Max = new ThresholdParser.MetricType(4);
        internal readonly static ThresholdParser.MetricType _unique_P50 = new ThresholdParser.MetricType(5);
        internal readonly static ThresholdParser.MetricType _unique_P75 = new ThresholdParser.MetricType(6);
        internal readonly static ThresholdParser.MetricType _unique_P95 = new ThresholdParser.MetricType(7);
        internal readonly static ThresholdParser.MetricType _unique_P99 = new ThresholdParser.MetricType(8);
        internal readonly static ThresholdParser.MetricType _unique_Value = new ThresholdParser.MetricType(9);

        /// <summary>
        /// Only the ten static fields above call this constructor, each with its own tag.
        /// </summary>
        internal MetricType(int _tag)
        {
            this._tag = _tag;
        }

        internal static ThresholdParser.MetricType RPS
        {
            [CompilationMapping(SourceConstructFlags.UnionCase, 0)] get
            {
                return ThresholdParser.MetricType._unique_RPS;
            }
        }

        internal bool IsRPS
        {
            get
            {
                return this.Tag == 0;
            }
        }

        internal static ThresholdParser.MetricType Percent
        {
            [CompilationMapping(SourceConstructFlags.UnionCase, 1)] get
            {
                return ThresholdParser.MetricType._unique_Percent;
            }
        }

        internal bool IsPercent
        {
            get
            {
                return this.Tag == 1;
            }
        }

        internal static ThresholdParser.MetricType Min
        {
            [CompilationMapping(SourceConstructFlags.UnionCase, 2)] get
            {
                return ThresholdParser.MetricType._unique_Min;
            }
        }

        internal bool IsMin
        {
            get
            {
                return this.Tag == 2;
            }
        }

        internal static ThresholdParser.MetricType Mean
        {
            [CompilationMapping(SourceConstructFlags.UnionCase, 3)] get
            {
                return ThresholdParser.MetricType._unique_Mean;
            }
        }

        internal bool IsMean
        {
            get
            {
                return this.Tag == 3;
            }
        }

        internal static ThresholdParser.MetricType Max
        {
            [CompilationMapping(SourceConstructFlags.UnionCase, 4)] get
            {
                return ThresholdParser.MetricType._unique_Max;
            }
        }

        internal bool IsMax
        {
            get
            {
                return this.Tag == 4;
            }
        }

        internal static ThresholdParser.MetricType P50
        {
            [CompilationMapping(SourceConstructFlags.UnionCase, 5)] get
            {
                return ThresholdParser.MetricType._unique_P50;
            }
        }

        internal bool IsP50
        {
            get
            {
                return this.Tag == 5;
            }
        }

        internal static ThresholdParser.MetricType P75
        {
            [CompilationMapping(SourceConstructFlags.UnionCase, 6)] get
            {
                return ThresholdParser.MetricType._unique_P75;
            }
        }

        internal bool IsP75
        {
            get
            {
                return this.Tag == 6;
            }
        }

        internal static ThresholdParser.MetricType P95
        {
            [CompilationMapping(SourceConstructFlags.UnionCase, 7)] get
            {
                return ThresholdParser.MetricType._unique_P95;
            }
        }

        internal bool IsP95
        {
            get
            {
                return this.Tag == 7;
            }
        }

        internal static ThresholdParser.MetricType P99
        {
            [CompilationMapping(SourceConstructFlags.UnionCase, 8)] get
            {
                return ThresholdParser.MetricType._unique_P99;
            }
        }

        internal bool IsP99
        {
            get
            {
                return this.Tag == 8;
            }
        }

        /// <summary>
        /// Value matches no branch in createScenarioCheckFunc or createStepCheckFunc. A threshold
        /// using it is therefore only built on the metric path, where the metric word is not
        /// consulted.
        /// </summary>
        internal static ThresholdParser.MetricType Value
        {
            [CompilationMapping(SourceConstructFlags.UnionCase, 9)] get
            {
                return ThresholdParser.MetricType._unique_Value;
            }
        }

        internal bool IsValue
        {
            get
            {
                return this.Tag == 9;
            }
        }

        internal int Tag
        {
            get
            {
                return this._tag;
            }
        }

        internal object __DebugDisplay()
        {
            return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ThresholdParser.MetricType, string>>(new PrintfFormat<FSharpFunc<ThresholdParser.MetricType, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
        }

        /// <summary>
        /// The case name printed with %+A. This is the metric text that appears in
        /// NotCompatibleThresholdError.
        /// </summary>
        public override string ToString()
        {
            return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ThresholdParser.MetricType, string>>(new PrintfFormat<FSharpFunc<ThresholdParser.MetricType, string>, Unit, string, string, ThresholdParser.MetricType>("%+A")).Invoke(this);
        }

        /// <summary>
        /// Pure tag order; null sorts before any instance.
        /// </summary>
        public int CompareTo(ThresholdParser.MetricType obj)
        {
            if (this == null)
            {
                if (obj != null)
                {
                    return -1;
                }

                return 0;
            }
            else
            {
                if (obj == null)
                {
                    return 1;
                }
                else
                {
                    int tag1 = this._tag;
                    int tag2 = obj._tag;
                    if (tag1 == tag2)
                    {
                        return 0;
                    }
                    else
                    {
                        return tag1 - tag2;
                    }
                }
            }
        }

        public int CompareTo(object obj)
        {
            return this.CompareTo((ThresholdParser.MetricType)obj);
        }

        public int CompareTo(object obj, System.Collections.IComparer comp)
        {
            ThresholdParser.MetricType y = (ThresholdParser.MetricType)obj;
            if (this == null)
            {
                if (y != null)
                {
                    return -1;
                }

                return 0;
            }
            else
            {
                if (y == null)
                {
                    return 1;
                }
                else
                {
                    int tag1 = this._tag;
                    int tag2 = y._tag;
                    if (tag1 == tag2)
                    {
                        return 0;
                    }
                    else
                    {
                        return tag1 - tag2;
                    }
                }
            }
        }

        /// <summary>
        /// The hash is the tag itself, 0 to 9, so distinct cases never collide.
        /// </summary>
        public int GetHashCode(System.Collections.IEqualityComparer comp)
        {
            if (this != null)
            {
                return this._tag;
            }
            else
            {
                return 0;
            }
        }

        public sealed override int GetHashCode()
        {
            return this.GetHashCode(Microsoft.FSharp.Core.LanguagePrimitives.GenericEqualityComparer);
        }

        /// <summary>
        /// Compares tags only; comp is not used.
        /// </summary>
        internal bool Equals(ThresholdParser.MetricType obj, System.Collections.IEqualityComparer comp)
        {
            if (this == null)
            {
                return obj == null;
            }
            else
            {
                if (obj == null)
                {
                    return false;
                }
                else
                {
                    int tag1 = this._tag;
                    int tag2 = obj._tag;
                    return tag1 == tag2;
                }
            }
        }

        public bool Equals(object obj, System.Collections.IEqualityComparer comp)
        {
            ThresholdParser.MetricType yy = obj as ThresholdParser.MetricType;
            if (yy != null)
            {
                ThresholdParser.MetricType x = this;
                return x.Equals(yy, comp);
            }
            else
            {
                return false;
            }
        }

        public bool Equals(ThresholdParser.MetricType obj)
        {
            if (this == null)
            {
                return obj == null;
            }
            else
            {
                if (obj == null)
                {
                    return false;
                }
                else
                {
                    int tag1 = this._tag;
                    int tag2 = obj._tag;
                    return tag1 == tag2;
                }
            }
        }

        public sealed override bool Equals(object obj)
        {
            ThresholdParser.MetricType yy = obj as ThresholdParser.MetricType;
            if (yy != null)
            {
                ThresholdParser.MetricType x = yy;
                return this.Equals(x);
            }
            else
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Boolean function that returns its argument unchanged, exposed as one shared Instance.
    /// </summary>
    [System.Serializable]
    internal sealed class IdentityFunc : FSharpFunc<bool, bool>
    {
        internal IdentityFunc()
        {
        }

        public override bool Invoke(bool x)
        {
            return x;
        }

        internal readonly static ThresholdParser.IdentityFunc Instance = new ThresholdParser.IdentityFunc();
    }

    /// <summary>
    /// Two-argument comparison shaped as a curried FSharpFunc&lt;T, FSharpFunc&lt;T, bool&gt;&gt;.
    /// Deriving from OptimizedClosures lets InvokeFast call Invoke(x, y) with both arguments at
    /// once. x is the observed statistic and y the configured limit, so a check passes when
    /// statistic &lt; limit. One Instance per T is shared by every threshold.
    /// </summary>
    [System.Serializable]
    internal sealed class LessThanFunc<T> : OptimizedClosures.FSharpFunc<T, T, bool>
    {
        internal LessThanFunc()
        {
        }

        public override bool Invoke(T x, T y)
        {
            return Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericLessThanIntrinsic<T>(x, y);
        }

        internal readonly static ThresholdParser.LessThanFunc<T> Instance = new ThresholdParser.LessThanFunc<T>();
    }

    /// <summary>
    /// Passes when statistic &lt;= limit, so a p99 of exactly 500 against "&lt;= 500" passes.
    /// </summary>
    [System.Serializable]
    internal sealed class LessOrEqualFunc<T> : OptimizedClosures.FSharpFunc<T, T, bool>
    {
        internal LessOrEqualFunc()
        {
        }

        public override bool Invoke(T x, T y)
        {
            return Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericLessOrEqualIntrinsic<T>(x, y);
        }

        internal readonly static ThresholdParser.LessOrEqualFunc<T> Instance = new ThresholdParser.LessOrEqualFunc<T>();
    }

    /// <summary>
    /// Passes when statistic &gt; limit. Argument order matters, because every check passes the
    /// statistic first.
    /// </summary>
    [System.Serializable]
    internal sealed class GreaterThanFunc<T> : OptimizedClosures.FSharpFunc<T, T, bool>
    {
        internal GreaterThanFunc()
        {
        }

        public override bool Invoke(T x, T y)
        {
            return Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericGreaterThanIntrinsic<T>(x, y);
        }

        internal readonly static ThresholdParser.GreaterThanFunc<T> Instance = new ThresholdParser.GreaterThanFunc<T>();
    }

    /// <summary>
    /// Passes when statistic &gt;= limit; for example rps &gt;= 100 with 100 measured passes.
    /// </summary>
    [System.Serializable]
    internal sealed class GreaterOrEqualFunc<T> : OptimizedClosures.FSharpFunc<T, T, bool>
    {
        internal GreaterOrEqualFunc()
        {
        }

        public override bool Invoke(T x, T y)
        {
            return Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericGreaterOrEqualIntrinsic<T>(x, y);
        }

        internal readonly static ThresholdParser.GreaterOrEqualFunc<T> Instance = new ThresholdParser.GreaterOrEqualFunc<T>();
    }

    /// <summary>
    /// Exact equality through F#'s generic equality. For double statistics this needs an exact
    /// match, so 199.9999 does not equal 200.
    /// </summary>
    [System.Serializable]
    internal sealed class EqualFunc<T> : OptimizedClosures.FSharpFunc<T, T, bool>
    {
        internal EqualFunc()
        {
        }

        public override bool Invoke(T x, T y)
        {
            return Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityIntrinsic<T>(x, y);
        }

        internal readonly static ThresholdParser.EqualFunc<T> Instance = new ThresholdParser.EqualFunc<T>();
    }

    /// <summary>
    /// Negation of the generic equality for the same pair, so 5 != 5 is false and 4 != 5 is true.
    /// </summary>
    [System.Serializable]
    internal sealed class NotEqualFunc<T> : OptimizedClosures.FSharpFunc<T, T, bool>
    {
        internal NotEqualFunc()
        {
        }

        public override bool Invoke(T x, T y)
        {
            return !Microsoft.FSharp.Core.LanguagePrimitives.HashCompare.GenericEqualityIntrinsic<T>(x, y);
        }

        internal readonly static ThresholdParser.NotEqualFunc<T> Instance = new ThresholdParser.NotEqualFunc<T>();
    }

    /// <summary>
    /// Scenario predicate on the requests per second of successful requests. The operator and limit
    /// are fixed at build time, and each evaluation reads only stats.Ok.Request.RPS.
    /// </summary>
    [System.Serializable]
    internal sealed class ScenarioOkRpsCheck : FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>
    {
        /// <summary>
        /// operatorFn is curried; InvokeFast applies it to the statistic and then to value in one
        /// call.
        /// </summary>
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal ScenarioOkRpsCheck(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.ScenarioStats stats)
        {
            // Example: "rps >= 100" with RPS 120 evaluates GreaterOrEqual(120, 100) and returns
            // true.
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.Request.RPS, this.value);
        }
    }

    /// <summary>
    /// Compares stats.Ok.Request.Percent, converted to double, with the limit.
    /// </summary>
    [System.Serializable]
    internal sealed class ScenarioOkPercentCheck : FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal ScenarioOkPercentCheck(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.ScenarioStats stats)
        {
            // Example: "percent > 95" with Percent 98 is 98 > 95, which is true.
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, (double)stats.Ok.Request.Percent, this.value);
        }
    }

    /// <summary>
    /// Same as the Ok RPS check but reads the RPS of failed requests.
    /// </summary>
    [System.Serializable]
    internal sealed class ScenarioFailRpsCheck : FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal ScenarioFailRpsCheck(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.ScenarioStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Fail.Request.RPS, this.value);
        }
    }

    /// <summary>
    /// Compares the Percent of failed requests, converted to double, with the limit.
    /// </summary>
    [System.Serializable]
    internal sealed class ScenarioFailPercentCheck : FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal ScenarioFailPercentCheck(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.ScenarioStats stats)
        {
            // Example: "percent < 5" with a failed Percent of 7 gives 7 < 5, false, so the
            // threshold is not met.
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, (double)stats.Fail.Request.Percent, this.value);
        }
    }

    /// <summary>
    /// Compares the minimum latency of successful requests, MinMs, with the limit in milliseconds.
    /// </summary>
    [System.Serializable]
    internal sealed class ScenarioLatencyMinCheck : FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal ScenarioLatencyMinCheck(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.ScenarioStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.Latency.MinMs, this.value);
        }
    }

    /// <summary>
    /// Compares MeanMs of successful requests; the limit is read in milliseconds.
    /// </summary>
    [System.Serializable]
    internal sealed class ScenarioLatencyMeanCheck : FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal ScenarioLatencyMeanCheck(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.ScenarioStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.Latency.MeanMs, this.value);
        }
    }

    /// <summary>
    /// Compares MaxMs of successful requests, so a single slow request can fail a "max &lt; N"
    /// threshold.
    /// </summary>
    [System.Serializable]
    internal sealed class ScenarioLatencyMaxCheck : FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal ScenarioLatencyMaxCheck(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.ScenarioStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.Latency.MaxMs, this.value);
        }
    }

    /// <summary>
    /// Compares the 50th percentile latency of successful requests, Percent50.
    /// </summary>
    [System.Serializable]
    internal sealed class ScenarioLatencyP50Check : FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal ScenarioLatencyP50Check(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.ScenarioStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.Latency.Percent50, this.value);
        }
    }

    /// <summary>
    /// Compares Percent75 latency of successful requests.
    /// </summary>
    [System.Serializable]
    internal sealed class ScenarioLatencyP75Check : FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal ScenarioLatencyP75Check(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.ScenarioStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.Latency.Percent75, this.value);
        }
    }

    /// <summary>
    /// Compares Percent95 latency of successful requests.
    /// </summary>
    [System.Serializable]
    internal sealed class ScenarioLatencyP95Check : FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal ScenarioLatencyP95Check(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.ScenarioStats stats)
        {
            // Example: "p95 < 200" with Percent95 180 gives 180 < 200, true.
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.Latency.Percent95, this.value);
        }
    }

    /// <summary>
    /// Compares Percent99 latency of successful requests.
    /// </summary>
    [System.Serializable]
    internal sealed class ScenarioLatencyP99Check : FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal ScenarioLatencyP99Check(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.ScenarioStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.Latency.Percent99, this.value);
        }
    }

    /// <summary>
    /// Compares MinBytes of successful requests, converted to double; the limit uses the same byte
    /// unit.
    /// </summary>
    [System.Serializable]
    internal sealed class ScenarioDataTransferMinCheck : FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal ScenarioDataTransferMinCheck(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.ScenarioStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, (double)stats.Ok.DataTransfer.MinBytes, this.value);
        }
    }

    /// <summary>
    /// Compares MeanBytes of successful requests, which is passed without conversion.
    /// </summary>
    [System.Serializable]
    internal sealed class ScenarioDataTransferMeanCheck : FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal ScenarioDataTransferMeanCheck(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.ScenarioStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.DataTransfer.MeanBytes, this.value);
        }
    }

    /// <summary>
    /// Compares MaxBytes of successful requests, converted to double before the comparison.
    /// </summary>
    [System.Serializable]
    internal sealed class ScenarioDataTransferMaxCheck : FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal ScenarioDataTransferMaxCheck(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.ScenarioStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, (double)stats.Ok.DataTransfer.MaxBytes, this.value);
        }
    }

    /// <summary>
    /// Compares the 50th percentile of transferred bytes for successful requests.
    /// </summary>
    [System.Serializable]
    internal sealed class ScenarioDataTransferP50Check : FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal ScenarioDataTransferP50Check(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.ScenarioStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.DataTransfer.Percent50, this.value);
        }
    }

    /// <summary>
    /// Compares Percent75 of transferred bytes for successful requests.
    /// </summary>
    [System.Serializable]
    internal sealed class ScenarioDataTransferP75Check : FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal ScenarioDataTransferP75Check(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.ScenarioStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.DataTransfer.Percent75, this.value);
        }
    }

    /// <summary>
    /// Compares Percent95 of transferred bytes for successful requests.
    /// </summary>
    [System.Serializable]
    internal sealed class ScenarioDataTransferP95Check : FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal ScenarioDataTransferP95Check(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.ScenarioStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.DataTransfer.Percent95, this.value);
        }
    }

    /// <summary>
    /// Compares Percent99 of transferred bytes for successful requests.
    /// </summary>
    [System.Serializable]
    internal sealed class ScenarioDataTransferP99Check : FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal ScenarioDataTransferP99Check(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.ScenarioStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.DataTransfer.Percent99, this.value);
        }
    }

    /// <summary>
    /// Compares the Percent of one status code with the limit. The code is searched in Ok stats
    /// first and Fail stats second. If it appears in neither, the check returns true, so "percent
    /// &lt; 1" on a code that never occurred passes.
    /// </summary>
    [System.Serializable]
    internal sealed class ScenarioStatusCodeCheck : FSharpFunc<NBomber.Contracts.Stats.ScenarioStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;
        /// <summary>
        /// The code text taken from the StatusCode kind at build time.
        /// </summary>
        public string code;

        internal ScenarioStatusCodeCheck(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value, string code)
        {
            this.operatorFn = operatorFn;
            this.value = value;
            this.code = code;
        }

        public override bool Invoke(NBomber.Contracts.Stats.ScenarioStats stats)
        {
            FSharpValueOption<StatusCodeStats> status = ThresholdParser.findStatus(stats.Ok, stats.Fail, this.code);
            if (status.IsNone)
            {
                // Absence counts as passing for every operator, including > and =.
                return true;
            }
            else
            {
                StatusCodeStats codeStats = status.Item;
                // Example: the code is found with Percent 3 and the check is "percent <= 5", which
                // gives 3 <= 5, true.
                return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, (double)codeStats.Percent, this.value);
            }
        }
    }

    /// <summary>
    /// Like the scenario RPS check, but reads this step's own Ok.Request.RPS.
    /// </summary>
    [System.Serializable]
    internal sealed class StepOkRpsCheck : FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal StepOkRpsCheck(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.StepStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.Request.RPS, this.value);
        }
    }

    /// <summary>
    /// Reads the step's Ok.Request.Percent, converted to double.
    /// </summary>
    [System.Serializable]
    internal sealed class StepOkPercentCheck : FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal StepOkPercentCheck(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.StepStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, (double)stats.Ok.Request.Percent, this.value);
        }
    }

    /// <summary>
    /// Reads the step's Fail.Request.RPS.
    /// </summary>
    [System.Serializable]
    internal sealed class StepFailRpsCheck : FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal StepFailRpsCheck(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.StepStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Fail.Request.RPS, this.value);
        }
    }

    /// <summary>
    /// Reads the step's Fail.Request.Percent, converted to double.
    /// </summary>
    [System.Serializable]
    internal sealed class StepFailPercentCheck : FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal StepFailPercentCheck(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.StepStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, (double)stats.Fail.Request.Percent, this.value);
        }
    }

    /// <summary>
    /// Reads the step's minimum latency of successful requests, MinMs.
    /// </summary>
    [System.Serializable]
    internal sealed class StepLatencyMinCheck : FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal StepLatencyMinCheck(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.StepStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.Latency.MinMs, this.value);
        }
    }

    /// <summary>
    /// Reads the step's MeanMs for successful requests.
    /// </summary>
    [System.Serializable]
    internal sealed class StepLatencyMeanCheck : FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal StepLatencyMeanCheck(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.StepStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.Latency.MeanMs, this.value);
        }
    }

    /// <summary>
    /// Reads the step's MaxMs for successful requests.
    /// </summary>
    [System.Serializable]
    internal sealed class StepLatencyMaxCheck : FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal StepLatencyMaxCheck(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.StepStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.Latency.MaxMs, this.value);
        }
    }

    /// <summary>
    /// Reads the step's Percent50 latency.
    /// </summary>
    [System.Serializable]
    internal sealed class StepLatencyP50Check : FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal StepLatencyP50Check(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.StepStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.Latency.Percent50, this.value);
        }
    }

    /// <summary>
    /// Reads the step's Percent75 latency.
    /// </summary>
    [System.Serializable]
    internal sealed class StepLatencyP75Check : FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal StepLatencyP75Check(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.StepStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.Latency.Percent75, this.value);
        }
    }

    /// <summary>
    /// Reads the step's Percent95 latency.
    /// </summary>
    [System.Serializable]
    internal sealed class StepLatencyP95Check : FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal StepLatencyP95Check(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.StepStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.Latency.Percent95, this.value);
        }
    }

    /// <summary>
    /// Reads the step's Percent99 latency.
    /// </summary>
    [System.Serializable]
    internal sealed class StepLatencyP99Check : FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal StepLatencyP99Check(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.StepStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.Latency.Percent99, this.value);
        }
    }

    /// <summary>
    /// Reads the step's MinBytes, converted to double.
    /// </summary>
    [System.Serializable]
    internal sealed class StepDataTransferMinCheck : FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal StepDataTransferMinCheck(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.StepStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, (double)stats.Ok.DataTransfer.MinBytes, this.value);
        }
    }

    /// <summary>
    /// Reads the step's MeanBytes.
    /// </summary>
    [System.Serializable]
    internal sealed class StepDataTransferMeanCheck : FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal StepDataTransferMeanCheck(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.StepStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.DataTransfer.MeanBytes, this.value);
        }
    }

    /// <summary>
    /// Reads the step's MaxBytes, converted to double.
    /// </summary>
    [System.Serializable]
    internal sealed class StepDataTransferMaxCheck : FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal StepDataTransferMaxCheck(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.StepStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, (double)stats.Ok.DataTransfer.MaxBytes, this.value);
        }
    }

    /// <summary>
    /// Reads the step's Percent50 of transferred bytes.
    /// </summary>
    [System.Serializable]
    internal sealed class StepDataTransferP50Check : FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal StepDataTransferP50Check(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.StepStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.DataTransfer.Percent50, this.value);
        }
    }

    /// <summary>
    /// Reads the step's Percent75 of transferred bytes.
    /// </summary>
    [System.Serializable]
    internal sealed class StepDataTransferP75Check : FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal StepDataTransferP75Check(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.StepStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.DataTransfer.Percent75, this.value);
        }
    }

    /// <summary>
    /// Reads the step's Percent95 of transferred bytes.
    /// </summary>
    [System.Serializable]
    internal sealed class StepDataTransferP95Check : FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal StepDataTransferP95Check(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.StepStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.DataTransfer.Percent95, this.value);
        }
    }

    /// <summary>
    /// Reads the step's Percent99 of transferred bytes.
    /// </summary>
    [System.Serializable]
    internal sealed class StepDataTransferP99Check : FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;

        internal StepDataTransferP99Check(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value)
        {
            this.operatorFn = operatorFn;
            this.value = value;
        }

        public override bool Invoke(NBomber.Contracts.Stats.StepStats stats)
        {
            return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, stats.Ok.DataTransfer.Percent99, this.value);
        }
    }

    /// <summary>
    /// Status code check scoped to one step. It uses the same Ok-then-Fail search as the scenario
    /// version, over the step's own code lists.
    /// </summary>
    [System.Serializable]
    internal sealed class StepStatusCodeCheck : FSharpFunc<NBomber.Contracts.Stats.StepStats, bool>
    {
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;
        public string code;

        internal StepStatusCodeCheck(FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value, string code)
        {
            this.operatorFn = operatorFn;
            this.value = value;
            this.code = code;
        }

        public override bool Invoke(NBomber.Contracts.Stats.StepStats stats)
        {
            FSharpValueOption<StatusCodeStats> status = ThresholdParser.findStatus(stats.Ok, stats.Fail, this.code);
            if (status.IsNone)
            {
                // A code missing from the step passes, as it does on the scenario path.
                return true;
            }
            else
            {
                StatusCodeStats codeStats = status.Item;
                // The found Percent is converted to double and compared with the limit, statistic
                // first.
                return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, (double)codeStats.Percent, this.value);
            }
        }
    }

    /// <summary>
    /// Predicate over custom metrics. It resolves the value through findMetric with the stored
    /// scenario name and metric name, then compares that value with the limit.
    /// </summary>
    [System.Serializable]
    internal sealed class MetricCheck : FSharpFunc<NBomber.Contracts.Metrics.MetricStats, bool>
    {
        /// <summary>
        /// scnName makes findMetric try scenario-specific counters and gauges before entries with
        /// an empty scenario name.
        /// </summary>
        public string scnName;
        public FSharpFunc<double, FSharpFunc<double, bool>> operatorFn;
        public double value;
        /// <summary>
        /// The metric name taken from the Metric kind's payload; the metric word of the expression
        /// is not stored.
        /// </summary>
        public string metric;

        internal MetricCheck(string scnName, FSharpFunc<double, FSharpFunc<double, bool>> operatorFn, double value, string metric)
        {
            this.scnName = scnName;
            this.operatorFn = operatorFn;
            this.value = value;
            this.metric = metric;
        }

        public override bool Invoke(NBomber.Contracts.Metrics.MetricStats metrics)
        {
            FSharpValueOption<double> found = ThresholdParser.findMetric(metrics, this.scnName, this.metric);
            if (found.IsNone)
            {
                // A metric that resolves nowhere counts as passing for every operator.
                return true;
            }
            else
            {
                double metricValue = found.Item;
                // Example: the value resolves to 0.8 and the check is "value < 0.9", which gives
                // 0.8 < 0.9, true.
                return Microsoft.FSharp.Core.FSharpFunc<double, double>.InvokeFast<bool>(this.operatorFn, metricValue, this.value);
            }
        }
    }
}
