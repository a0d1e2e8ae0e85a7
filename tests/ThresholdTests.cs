/*
 * Parses threshold settings for scenario scn and runs the resulting checks against fixed good and
 * bad scenario stats, step stats or metric stats. A second test checks the errors for malformed,
 * unknown or ill-paired expressions and for settings with no threshold type or with more than one.
 */
using System;
using Microsoft.FSharp.Core;
using NBomber;
using NBomber.Configuration;
using NBomber.Contracts.Metrics;
using NBomber.Contracts.Stats;
using NBomber.Domain;
using Xunit;
using static LoadCluster.Tests.Stats;

namespace LoadCluster.Tests
{
    public class ThresholdTests
    {
        /// <summary>
        /// Each named argument fills one slot of ThresholdSetting, a null slot becomes None through
        /// opt, and the last two slots are always None.
        /// </summary>
        private static ThresholdSetting setting(string okRequest = null, string failRequest = null, string okLatency = null,
            string okDataTransfer = null, Tuple<string, string> statusCode = null, Tuple<string, string> metric = null, string step = null) =>
            new(opt(okRequest), opt(failRequest), opt(okLatency), opt(okDataTransfer), opt(statusCode), opt(metric), opt(step), null, null);

        private static FSharpOption<T> opt<T>(T value) where T : class => value == null ? null : FSharpOption<T>.Some(value);

        private static DomainTypes.Threshold parse(ThresholdSetting s)
        {
            var result = ThresholdParser.parseSetting("scn", s);
            Assert.True(result.IsOk, result.IsError ? result.ErrorValue.Message : "");
            return result.ResultValue;
        }

        /// <summary>
        /// Casts the parsed check to CheckScenario; a setting that parses to another kind of check
        /// throws InvalidCastException.
        /// </summary>
        private static bool checkScenario(ThresholdSetting s, ScenarioStats stats) =>
            ((DomainTypes.ThresholdCheck.CheckScenario)parse(s).check).check.Invoke(stats);

        // 10 ok requests at 20 RPS, 50 ms, 100 bytes each, "200" on 80%; 2 failed requests with "500" on 20%.
        private static readonly ScenarioStats good = scenario("scn",
            measurement(10, 20, 50, 100, new StatusCodeStats("200", false, "", 10, 80)),
            measurement(2, 1, 0, 0, new StatusCodeStats("500", true, "", 2, 20)));

        /// <summary>
        /// 10 ok at 2 RPS, 900 ms and 5000 bytes; 10 failed with "500" on 50 percent.
        /// </summary>
        private static readonly ScenarioStats bad = scenario("scn",
            measurement(10, 2, 900, 5000), measurement(10, 2, 0, 0, new StatusCodeStats("500", true, "", 10, 50)));

        [Fact]
        public void each_threshold_type_parses_and_its_check_holds_or_fails_on_the_stats()
        {
            // Each setting holds on good and fails on bad: RPS 20 vs 2 against > 10, fail rps 1 vs
            // 2 against < 2, p95 50 vs 900 against < 100, max 100 vs 5000 against <= 1000, and
            // "500" at 20 vs 50 percent against < 30.
            var settings = new[]
            {
                setting(okRequest: "RPS > 10"),
                setting(failRequest: "rps < 2"),
                setting(okLatency: "p95 < 100"),
                setting(okDataTransfer: "max <= 1000"),
                setting(statusCode: Tuple.Create("500", "Percent < 30"))
            };
            foreach (var s in settings)
            {
                // The serialized setting is the assert message, so a failure names the setting.
                Assert.True(checkScenario(s, good), settingJson(s));
                Assert.False(checkScenario(s, bad), settingJson(s));
            }

            // A step threshold parses to CheckStep: a 60 ms mean passes < 100 and 160 ms fails it.
            var stepCheck = (DomainTypes.ThresholdCheck.CheckStep)parse(setting(okLatency: "mean < 100", step: "login")).check;
            Assert.True(stepCheck.check.Invoke(step("login", measurement(5, 1, 60, 10), measurement(0, 0, 0, 0))));
            Assert.False(stepCheck.check.Invoke(step("login", measurement(5, 1, 160, 10), measurement(0, 0, 0, 0))));

            // A metric threshold on gauge cpu: a value of 50 passes < 80 and 95 fails it.
            var metric = parse(setting(metric: Tuple.Create("cpu", "value < 80")));
            var metricCheck = ((DomainTypes.ThresholdCheck.CheckMetric)metric.check).check;
            Assert.True(metricCheck.Invoke(metrics(new GaugeStats("cpu", "scn", 50))));
            Assert.False(metricCheck.Invoke(metrics(new GaugeStats("cpu", "", 95))));
            // The parsed threshold keeps the scenario name given to parseSetting.
            Assert.Equal("scn", metric.scenarioName);
        }

        private static string settingJson(ThresholdSetting s) => NBomber.Extensions.Internal.JsonFSharp.serializeOmitNone(s);

        [Fact]
        public void malformed_expression_unknown_metric_and_incompatible_pairing_give_their_errors()
        {
            // Parses, asserts an error and casts it to ThresholdError.
            Errors.ThresholdError error(ThresholdSetting s)
            {
                var result = ThresholdParser.parseSetting("scn", s);
                Assert.True(result.IsError);
                return (Errors.ThresholdError)result.ErrorValue;
            }

            var malformed = error(setting(okRequest: "RPS >> 5"));
            Assert.True(malformed.IsParseSettingError);
            Assert.Contains("RPS >> 5", malformed.Message);

            var unknownMetric = error(setting(okRequest: "speed > 5"));
            Assert.True(unknownMetric.IsParseSettingError);
            Assert.Contains("speed", unknownMetric.Message);

            // A latency threshold written with rps is reported as incompatible.
            Assert.True(error(setting(okLatency: "rps < 5")).IsNotCompatibleThresholdError);
            // Setting no threshold type is a type error, and so is setting two at once.
            Assert.True(error(setting()).IsThresholdTypeError);
            Assert.True(error(setting(okRequest: "RPS > 1", okLatency: "p95 < 5")).IsThresholdTypeError);
        }
    }
}
