/*
 * Holds one agent's realtime scenario stats and an elapsed duration, and gives the type structural
 * equality, ordering and hashing over those three fields. Ordering goes by AgentId, then the
 * optional stats list, then Duration. Equality checks the same fields, and hashing mixes them in
 * reverse order. The parameterless constructor and settable properties let a deserializer create
 * an empty instance and then fill it in.
 */
using System;
using System.Collections;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using MessagePack;
using NBomber.Contracts.Stats;

namespace NBomber.Contracts.Internal.Cluster;

[Serializable]
[CLIMutable]
[MessagePackObject(false)]
public sealed class AgentRealtimeStats : IEquatable<AgentRealtimeStats>, IStructuralEquatable, IComparable<AgentRealtimeStats>, IComparable, IStructuralComparable
{
    /// <summary>
    /// The integer keys fix each property's position in the MessagePack array, so renumbering a key
    /// changes the serialized layout.
    /// </summary>
    [Key(0)]
    public string AgentId { get; set; }
    
    [Key(1)]
    public FSharpOption<FSharpList<ScenarioStats>> RealtimeStats { get; set; }

    [Key(2)]
    public TimeSpan Duration { get; set; }

    public AgentRealtimeStats(string agentId, FSharpOption<FSharpList<ScenarioStats>> realtimeStats, TimeSpan duration)
    {
        AgentId = agentId;
        RealtimeStats = realtimeStats;
        Duration = duration;
    }

    public AgentRealtimeStats()
    {
    }

    public override string ToString()
    {
        var format = new PrintfFormat<FSharpFunc<AgentRealtimeStats, string>, Unit, string, string, AgentRealtimeStats>("%+A");
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<AgentRealtimeStats, string>>(format).Invoke(this);
    }

    public int CompareTo(AgentRealtimeStats obj)
    {
        return CompareWith(obj, LanguagePrimitives.GenericComparer);
    }

    public int CompareTo(object obj)
    {
        // A non-null argument of another type throws InvalidCastException; null passes the cast
        // and yields 1.
        return CompareTo((AgentRealtimeStats)obj);
    }

    public int CompareTo(object obj, IComparer comp)
    {
        return CompareWith((AgentRealtimeStats)obj, comp);
    }

    private int CompareWith(AgentRealtimeStats other, IComparer comp)
    {
        // Any instance sorts after null.
        if (other == null)
            return 1;

        // The comparison is ordinal, so "B" sorts before "a" because uppercase letters have lower
        // code points.
        int result = string.CompareOrdinal(AgentId, other.AgentId);
        if (result != 0)
            return result;

        result = LanguagePrimitives.GenericComparisonWithComparer(comp, RealtimeStats, other.RealtimeStats);
        if (result != 0)
            return result;

        return LanguagePrimitives.GenericComparisonWithComparer(comp, Duration, other.Duration);
    }

    public int GetHashCode(IEqualityComparer comp)
    {
        int hash = 0;
        // Each step adds a fixed constant, the field's hash and two shifted copies of the running
        // hash, so the result depends on field order as well as on the values.
        hash = -1640531527 + (LanguagePrimitives.GenericHashWithComparer(comp, Duration) + ((hash << 6) + (hash >> 2)));
        hash = -1640531527 + (LanguagePrimitives.GenericHashWithComparer(comp, RealtimeStats) + ((hash << 6) + (hash >> 2)));
        // AgentId is hashed with string.GetHashCode rather than comp, so a custom comparer does
        // not affect this part; a null AgentId contributes 0.
        int agentIdHash = AgentId == null ? 0 : AgentId.GetHashCode();
        hash = -1640531527 + (agentIdHash + ((hash << 6) + (hash >> 2)));
        return hash;
    }

    public override int GetHashCode()
    {
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
    }

    public bool Equals(AgentRealtimeStats obj, IEqualityComparer comp)
    {
        if (obj == null)
            return false;

        return string.Equals(AgentId, obj.AgentId)
               && LanguagePrimitives.GenericEqualityWithComparer(comp, RealtimeStats, obj.RealtimeStats)
               && LanguagePrimitives.GenericEqualityWithComparer(comp, Duration, obj.Duration);
    }

    public bool Equals(object obj, IEqualityComparer comp)
    {
        // The pattern match returns false for null or a foreign type instead of throwing as
        // CompareTo does.
        return obj is AgentRealtimeStats other && Equals(other, comp);
    }

    public bool Equals(AgentRealtimeStats obj)
    {
        if (obj == null)
            return false;

        // ER equality treats NaN as equal to NaN inside the stats, which keeps Equals consistent
        // with hashing.
        return string.Equals(AgentId, obj.AgentId)
               && LanguagePrimitives.GenericEqualityER(RealtimeStats, obj.RealtimeStats)
               && LanguagePrimitives.GenericEqualityER(Duration, obj.Duration);
    }

    public override bool Equals(object obj)
    {
        return obj is AgentRealtimeStats other && Equals(other);
    }
}
