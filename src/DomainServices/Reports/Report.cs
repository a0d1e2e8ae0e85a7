/*
 * Turns a session's final stats into console, text, HTML, CSV and Markdown reports and writes the
 * requested formats to files. build selects the stats of the target scenarios and turns them into
 * a list of sections. Each renderer except CSV formats that same list in its own syntax. CSV is
 * built directly from the scenarios' rows, which use the same row builder as the scenario
 * sections. save is called with the built content and writes one file per requested format.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NBomber.Contracts.Internal;
using NBomber.Contracts.Stats;
using NBomber.Domain;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace NBomber.DomainServices.Reports
{
    /// <summary>
    /// The session's reports: every format is built from the same sections (test info, one table
    /// per target scenario, status codes, thresholds), so all of them show the same numbers.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    internal static class Report
    {
        /// <summary>
        /// F# record shape: the Field indexes give the order of the constructor arguments.
        /// </summary>
        [Serializable, CompilationMapping(SourceConstructFlags.RecordType)]
        internal sealed class ReportsContent(FSharpOption<FSharpList<IRenderable>> consoleReport, string txtReport, string htmlReport,
            string csvReport, string mdReport)
        {
            [CompilationMapping(SourceConstructFlags.Field, 0)] public FSharpOption<FSharpList<IRenderable>> ConsoleReport { get; } = consoleReport;
            [CompilationMapping(SourceConstructFlags.Field, 1)] public string TxtReport { get; } = txtReport;
            [CompilationMapping(SourceConstructFlags.Field, 2)] public string HtmlReport { get; } = htmlReport;
            [CompilationMapping(SourceConstructFlags.Field, 3)] public string CsvReport { get; } = csvReport;
            [CompilationMapping(SourceConstructFlags.Field, 4)] public string MdReport { get; } = mdReport;
        }

        /// <summary>One table of the report: a title, a note under it (may be empty), the column
        /// names and the rows as text.</summary>
        private sealed class Section(string title, string note, string[] headers, string[][] rows)
        {
            internal string Title { get; } = title;
            internal string Note { get; } = note;
            internal string[] Headers { get; } = headers;
            internal string[][] Rows { get; } = rows;
        }

        private const string ReportTitle = "Load test report";
        private const string ScenarioRowName = "(scenario)";

        /// <summary>
        /// The column order must match the order of cells that stepRow produces; the CSV header
        /// also uses this array.
        /// </summary>
        private static readonly string[] StepHeaders = { "step", "ok", "fail", "RPS", "min", "mean", "max", "p50", "p75", "p95", "p99", "bytes" };

        /// <summary>
        /// Up to two decimals with invariant culture, e.g. 12.345 gives "12.35" and 3.0 gives "3".
        /// </summary>
        private static string num(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
        private static string str(long value) => value.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Hours are not wrapped at 24 and the cast truncates, e.g. 25 h 3 min 7 s gives
        /// "25:03:07".
        /// </summary>
        private static string time(TimeSpan value) => $"{(int)value.TotalHours:00}:{value.ToString(@"mm\:ss", CultureInfo.InvariantCulture)}";

        /// <summary>
        /// RPS and latency come from the ok requests only, while bytes add ok and fail, e.g. 1000
        /// ok bytes and 200 fail bytes give "1200".
        /// </summary>
        private static string[] stepRow(string name, MeasurementStats ok, MeasurementStats fail) =>
            new[]
            {
                name, str(ok.Request.Count), str(fail.Request.Count), num(ok.Request.RPS),
                num(ok.Latency.MinMs), num(ok.Latency.MeanMs), num(ok.Latency.MaxMs), num(ok.Latency.Percent50),
                num(ok.Latency.Percent75), num(ok.Latency.Percent95), num(ok.Latency.Percent99),
                str(ok.DataTransfer.AllBytes + fail.DataTransfer.AllBytes)
            };

        /// <summary>The scenario's own row first, then one row per step.</summary>
        private static string[][] scenarioRows(ScenarioStats scn) =>
            new[] { stepRow(ScenarioRowName, scn.Ok, scn.Fail) }
                .Concat(scn.StepStats.Select(x => stepRow(x.StepName, x.Ok, x.Fail))).ToArray();

        private static string scenarioNote(ScenarioStats scn) =>
            $"duration {time(scn.Duration)}, requests {scn.RequestCount} (ok {scn.OkCount}, fail {scn.FailCount}), bytes {scn.AllBytes}, " +
            $"load simulation {scn.LoadSimulationStats.SimulationName} {scn.LoadSimulationStats.Value}; " +
            "RPS and latency (ms) of the ok requests, bytes of all";

        /// <summary>The final stats of the target scenarios, in the order of the targets.</summary>
        private static ScenarioStats[] targetStats(NodeStats stats, FSharpList<DomainTypes.Scenario> targetScenarios) =>
            targetScenarios.SelectMany(t => stats.ScenarioStats.Where(s => s.ScenarioName == t.scenarioName)).ToArray();

        private static Section[] sections(NodeStats stats, ScenarioStats[] scenarios)
        {
            var testInfo = new Section("test info", "", new[] { "property", "value" }, new[]
            {
                new[] { "test suite", stats.TestInfo.TestSuite },
                new[] { "test name", stats.TestInfo.TestName },
                new[] { "session id", stats.TestInfo.SessionId },
                new[] { "cluster id", stats.TestInfo.ClusterId },
                new[] { "created", stats.TestInfo.Created.ToString("u", CultureInfo.InvariantCulture) },
                new[] { "node", $"{stats.NodeInfo.NodeType} {stats.NodeInfo.MachineName}" },
                new[] { "duration", time(stats.Duration) },
                new[] { "requests", $"{stats.AllRequestCount} (ok: {stats.AllOkCount}, fail: {stats.AllFailCount})" },
                new[] { "all bytes", str(stats.AllBytes) }
            });

            var scnSections = scenarios.Select(x => new Section($"scenario {x.ScenarioName}", scenarioNote(x), StepHeaders, scenarioRows(x)));

            // For each scenario, the ok status codes come before the fail codes; the section is
            // left out when no scenario has any codes.
            var codes = scenarios.SelectMany(s => s.Ok.StatusCodes.Concat(s.Fail.StatusCodes).Select(c => new[]
                { s.ScenarioName, c.StatusCode, c.IsError ? "yes" : "no", str(c.Count), $"{c.Percent}%", c.Message })).ToArray();
            var statusCodes = codes.Length > 0
                ? new[] { new Section("status codes", "", new[] { "scenario", "status code", "is error", "count", "percent", "message" }, codes) }
                : Array.Empty<Section>();

            // A threshold without an exception message shows an empty cell.
            var results = stats.Thresholds.Select(x => new[]
            {
                x.ScenarioName, x.StepName, x.CheckExpression, str(x.ErrorCount), x.IsFailed ? "failed" : "passed",
                x.ExceptionMsg != null ? x.ExceptionMsg.Value : ""
            }).ToArray();
            var thresholds = results.Length > 0
                ? new[] { new Section("thresholds", "", new[] { "scenario", "step", "check", "errors", "status", "exception" }, results) }
                : Array.Empty<Section>();

            // Sections are always in this order: test info, then scenarios, status codes and
            // thresholds.
            return new[] { testInfo }.Concat(scnSections).Concat(statusCodes).Concat(thresholds).ToArray();
        }

        private static IRenderable consoleTable(Section section)
        {
            // Spectre reads square brackets in a title as markup, so escaping keeps scenario names
            // with brackets intact.
            var table = new Table { Title = new TableTitle(Markup.Escape(section.Title)) };
            if (section.Note != "")
                table.Caption = new TableTitle(Markup.Escape(section.Note));
            foreach (var header in section.Headers)
                table.AddColumn(new TableColumn(new Text(header)));
            foreach (var row in section.Rows)
                table.AddRow(row.Select(IRenderable (x) => new Text(x ?? "")).ToArray());
            return table;
        }

        private static FSharpList<IRenderable> consoleReport(Section[] sections) =>
            ListModule.OfSeq(sections.SelectMany(x => new[] { consoleTable(x), Text.NewLine }));

        private static string txtReport(Section[] sections)
        {
            var sb = new StringBuilder().AppendLine(ReportTitle).AppendLine();
            foreach (var section in sections)
            {
                var all = new[] { section.Headers }.Concat(section.Rows).ToArray();
                // Each column is as wide as its longest cell among the header and the rows, e.g.
                // header "ok" with cells "5" and "1200" gives 4; every row is expected to have as
                // many cells as there are headers.
                var widths = section.Headers.Select((_, i) => all.Max(r => (r[i] ?? "").Length)).ToArray();
                // Cells are separated by two spaces, and TrimEnd drops the padding after the last
                // column.
                string line(string[] cells) => string.Join("  ", cells.Select((c, i) => (c ?? "").PadRight(widths[i]))).TrimEnd();
                sb.AppendLine(section.Title);
                if (section.Note != "")
                    sb.AppendLine(section.Note);
                // A line of dashes as wide as each column separates the header from the rows.
                sb.AppendLine(line(section.Headers)).AppendLine(line(widths.Select(w => new string('-', w)).ToArray()));
                foreach (var row in section.Rows)
                    sb.AppendLine(line(row));
                sb.AppendLine();
            }
            return sb.ToString();
        }

        private static string mdReport(Section[] sections)
        {
            // A pipe is escaped so it does not split a cell, and "<" is encoded so a cell is not
            // read as HTML.
            static string line(string[] cells) => "| " + string.Join(" | ", cells.Select(c => (c ?? "").Replace("|", "\\|").Replace("<", "&lt;"))) + " |";
            var sb = new StringBuilder().AppendLine($"# {ReportTitle}").AppendLine();
            foreach (var section in sections)
            {
                sb.AppendLine($"## {section.Title}").AppendLine();
                if (section.Note != "")
                    sb.AppendLine(section.Note).AppendLine();
                sb.AppendLine(line(section.Headers)).AppendLine(line(section.Headers.Select(_ => "---").ToArray()));
                foreach (var row in section.Rows)
                    sb.AppendLine(line(row));
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>One header row, then one row per scenario step (the scenario's own row first).</summary>
        private static string csvReport(ScenarioStats[] scenarios)
        {
            // Cells with a comma, quote or line break are quoted with inner quotes doubled, e.g.
            // a"b gives "a""b"; string.Join writes a null cell as empty.
            static string cell(string c) => c != null && c.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? $"\"{c.Replace("\"", "\"\"")}\"" : c;
            // Each row is prefixed with its scenario name, so rows from different scenarios stay
            // apart in one table.
            var rows = scenarios.SelectMany(s => scenarioRows(s).Select(r => new[] { s.ScenarioName }.Concat(r)));
            // Lines end with "\n" on every platform.
            return string.Concat(new[] { new[] { "scenario" }.Concat(StepHeaders) }.Concat(rows)
                .Select(r => string.Join(",", r.Select(cell)) + "\n"));
        }

        private static string htmlReport(Section[] sections)
        {
            // Every title, note and cell is HTML-encoded, and null becomes an empty string.
            static string enc(string s) => WebUtility.HtmlEncode(s ?? "");
            var sb = new StringBuilder()
                .Append($"<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n<title>{ReportTitle}</title>\n")
                .Append("<style>body{font-family:sans-serif}table{border-collapse:collapse;margin-bottom:1em}th,td{border:1px solid #999;padding:2px 6px}</style>\n")
                .Append($"</head>\n<body>\n<h1>{ReportTitle}</h1>\n");
            foreach (var section in sections)
            {
                sb.Append($"<h2>{enc(section.Title)}</h2>\n");
                if (section.Note != "")
                    sb.Append($"<p>{enc(section.Note)}</p>\n");
                sb.Append("<table>\n<tr>")
                  .Append(string.Concat(section.Headers.Select(h => $"<th>{enc(h)}</th>"))).Append("</tr>\n");
                foreach (var row in section.Rows)
                    sb.Append("<tr>").Append(string.Concat(row.Select(c => $"<td>{enc(c)}</td>"))).Append("</tr>\n");
                sb.Append("</table>\n");
            }
            return sb.Append("</body>\n</html>\n").ToString();
        }

        internal static ReportsContent build(Serilog.ILogger logger, NodeSessionResult sessionResult, FSharpList<DomainTypes.Scenario> targetScenarios)
        {
            var stats = sessionResult.FinalStats;
            var scenarios = targetStats(stats, targetScenarios);
            // With no target stats, only a warning is logged; the reports are still built and
            // contain just the test info and thresholds.
            if (scenarios.Length == 0)
                logger.Warning("No statistics of the target scenarios to report for the session {SessionId}", stats.TestInfo.SessionId);
            else
                logger.Information("Building the reports of {Count} scenarios", scenarios.Length);

            var all = sections(stats, scenarios);
            return new ReportsContent(FSharpOption<FSharpList<IRenderable>>.Some(consoleReport(all)), txtReport(all), htmlReport(all),
                csvReport(scenarios), mdReport(all));
        }

        /// <summary>Writes <c>fileName</c> with each requested format's extension into the folder,
        /// creating it when missing, and returns the written files.</summary>
        internal static ReportFile[] save(string folder, string fileName, FSharpList<ReportFormat> formats, ReportsContent report)
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(folder);
            return formats.Select(format =>
            {
                // Any format other than Txt, Html or Csv gets the Markdown content and the .md
                // extension.
                var (ext, content) = format switch
                {
                    ReportFormat.Txt => (".txt", report.TxtReport),
                    ReportFormat.Html => (".html", report.HtmlReport),
                    ReportFormat.Csv => (".csv", report.CsvReport),
                    _ => (".md", report.MdReport)
                };
                var path = Path.Combine(folder, fileName + ext);
                // WriteAllText replaces a file of the same name, so a rerun into the same folder
                // overwrites the earlier reports.
                File.WriteAllText(path, content);
                return new ReportFile(path, format);
            }).ToArray();
        }
    }
}
