/*
 * Turns a threshold setting into a ThresholdType by collecting one candidate per set property and
 * accepting the result only when exactly one remains.
 */
using System.Linq;
using Microsoft.FSharp.Core;
using NBomber.Configuration;
using NBomber.Extensions.Internal;

namespace NBomber.Domain;

internal static partial class ThresholdParser
{
    /// <summary>The threshold type of a setting: the one check kind it sets. None set, or more
    /// than one, is a ThresholdTypeError.</summary>
    internal static FSharpResult<ThresholdType, Errors.IFault> parseThresholdType(ThresholdSetting setting)
    {
        // The status code and metric types carry the first item of their value, and each unset
        // property's null is filtered out.
        var types = new[]
        {
            setting.OkRequest != null ? ThresholdType.OkRequest : null,
            setting.FailRequest != null ? ThresholdType.FailRequest : null,
            setting.OkLatency != null ? ThresholdType.OkLatency : null,
            setting.OkDataTransfer != null ? ThresholdType.OkDataTransfer : null,
            setting.StatusCode != null ? ThresholdType.NewStatusCode(setting.StatusCode.Value.Item1) : null,
            setting.Metric != null ? ThresholdType.NewMetric(setting.Metric.Value.Item1) : null
        }.Where(x => x != null).ToArray();

        // The error carries the setting as JSON, with its None fields left out.
        return types.Length == 1
            ? FSharpResult<ThresholdType, Errors.IFault>.NewOk(types[0])
            : FSharpResult<ThresholdType, Errors.IFault>.NewError(Errors.ThresholdError.NewThresholdTypeError(JsonFSharp.serializeOmitNone(setting)));
    }
}
