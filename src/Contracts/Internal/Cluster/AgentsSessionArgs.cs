/*
 * Bundles session arguments, a list of agent group settings and a two-level string-keyed map of
 * scenario partitions into an immutable value with structural equality, ordering and hashing.
 * Ordering checks SessionArgs, then the group settings list, then the partition map, and the first
 * difference decides. Hashing mixes the same fields in reverse order. ToString renders the whole
 * value with F# "%+A" formatting.
 */
using System;
using System.Collections;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NBomber.Configuration;

namespace NBomber.Contracts.Internal.Cluster;

[Serializable]
public sealed class AgentsSessionArgs : IEquatable<AgentsSessionArgs>, IStructuralEquatable, IComparable<AgentsSessionArgs>, IComparable, IStructuralComparable
{
    public SessionArgs SessionArgs { get; }
    
    public FSharpList<AgentGroupSettings> AgentsGroupSettings { get; }
    
    /// <summary>
    /// Both map levels use string keys, so structural comparison walks the entries in sorted key
    /// order.
    /// </summary>
    public FSharpMap<string, FSharpMap<string, ScenarioPartition>> ScenarioPartitions { get; }
    
    public AgentsSessionArgs(SessionArgs sessionArgs,
                             FSharpList<AgentGroupSettings> agentsGroupSettings,
                             FSharpMap<string, FSharpMap<string, ScenarioPartition>> scenarioPartitions)
    {
        // The arguments are stored without null checks. SessionArgs and AgentsGroupSettings must
        // be non-null, because comparison, hashing and equality call methods on them directly.
        SessionArgs = sessionArgs;
        AgentsGroupSettings = agentsGroupSettings;
        ScenarioPartitions = scenarioPartitions;
    }

    public override string ToString()
    {
        var format = new PrintfFormat<FSharpFunc<AgentsSessionArgs, string>, Unit, string, string, AgentsSessionArgs>("%+A");
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<AgentsSessionArgs, string>>(format).Invoke(this);
    }

    public int CompareTo(AgentsSessionArgs obj)
    {
        return CompareWith(obj, LanguagePrimitives.GenericComparer);
    }

    public int CompareTo(object obj)
    {
        return CompareTo((AgentsSessionArgs)obj);
    }

    public int CompareTo(object obj, IComparer comp)
    {
        // A non-null argument that is not AgentsSessionArgs throws InvalidCastException.
        return CompareWith((AgentsSessionArgs)obj, comp);
    }

    private int CompareWith(AgentsSessionArgs other, IComparer comp)
    {
        if (other == null)
            return 1;

        // Passes comp to SessionArgs's own structural comparison, so a custom comparer reaches the
        // nested fields.
        int result = SessionArgs.CompareTo((object)other.SessionArgs, comp);
        if (result != 0)
            return result;

        result = AgentsGroupSettings.CompareTo((object)other.AgentsGroupSettings, comp);
        if (result != 0)
            return result;

        // The maps are compared last and only when the first two fields are equal.
        return LanguagePrimitives.GenericComparisonWithComparer(comp, ScenarioPartitions, other.ScenarioPartitions);
    }

    public int GetHashCode(IEqualityComparer comp)
    {
        int hash = 0;
        // The partition map is mixed first and SessionArgs last, which is the reverse of
        // declaration order.
        hash = -1640531527 + (LanguagePrimitives.GenericHashWithComparer(comp, ScenarioPartitions) + ((hash << 6) + (hash >> 2)));
        hash = -1640531527 + (AgentsGroupSettings.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
        hash = -1640531527 + (SessionArgs.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
        return hash;
    }

    public override int GetHashCode()
    {
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
    }

    public bool Equals(AgentsSessionArgs obj, IEqualityComparer comp)
    {
        if (obj == null)
            return false;

        // && stops at the first unequal field, so the cheaper checks on later fields are skipped
        // when SessionArgs differs.
        return SessionArgs.Equals(obj.SessionArgs, comp)
               && AgentsGroupSettings.Equals((object)obj.AgentsGroupSettings, comp)
               && LanguagePrimitives.GenericEqualityWithComparer(comp, ScenarioPartitions, obj.ScenarioPartitions);
    }

    public bool Equals(object obj, IEqualityComparer comp)
    {
        return obj is AgentsSessionArgs other && Equals(other, comp);
    }

    public bool Equals(AgentsSessionArgs obj)
    {
        if (obj == null)
            return false;

        // SessionArgs uses its own default equality, while the list and the map use ER semantics,
        // under which NaN equals NaN.
        return SessionArgs.Equals(obj.SessionArgs)
               && LanguagePrimitives.GenericEqualityER(AgentsGroupSettings, obj.AgentsGroupSettings)
               && LanguagePrimitives.GenericEqualityER(ScenarioPartitions, obj.ScenarioPartitions);
    }

    public override bool Equals(object obj)
    {
        return obj is AgentsSessionArgs other && Equals(other);
    }
}
