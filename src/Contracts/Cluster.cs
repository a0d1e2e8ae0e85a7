/*
 * Declares the records and unions that describe cluster agents and the commands around them. Each
 * type has structural equality, hashing and ordering that walk its fields in a fixed order.
 * AgentNodeInfo and AgentRealtimeStats are mutable records that MessagePack serializes by integer
 * position. AgentsSessionArgs is set only in its constructor and is the payload of the StartInit
 * case of AgentCommand. AgentCommand is a tagged union whose data-free cases are shared singletons
 * and whose data cases are nested subclasses, while CoordinatorCommand and
 * CoordinatorCommandResult are single-case unions. Nested values are handed to FSharp.Core's
 * generic comparers or to their own interface members, so those types must supply matching
 * implementations.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using MessagePack;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NBomber.Configuration;
using NBomber.Contracts.Metrics;
using NBomber.Contracts.Stats;

namespace NBomber.Contracts
{
/// <summary>
/// Static holder that groups the cluster types; the Module flag of CompilationMapping marks it as
/// an F# module for FSharp.Core's reflection helpers.
/// </summary>
[CompilationMapping(SourceConstructFlags.Module)]
internal static class Cluster
{
  /// <summary>
  /// Identity of one agent: its id, its group name and the node description it carries. CLIMutable
  /// supplies the parameterless constructor and the setters. MessagePackObject(false) makes the
  /// serializer use the integer Key attributes below instead of property names, so a value travels
  /// as a positional array.
  /// </summary>
  [Serializable]
  [CLIMutable]
  [MessagePackObject(false)]
  [CompilationMapping(SourceConstructFlags.RecordType | SourceConstructFlags.NonPublicRepresentation)]
  internal sealed class AgentNodeInfo : IEquatable<AgentNodeInfo>, IStructuralEquatable, IComparable<AgentNodeInfo>, IComparable, IStructuralComparable
  {
    /// <summary>
    /// The comparison, equality and hashing members read these backing fields directly, and so does
    /// Message.GetAgentId, without going through the properties. Renaming a field means updating
    /// all of those members.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal string _agentId;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal string _agentGroup;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal global::NBomber.Contracts.Stats.NodeInfo _nodeInfo;
    /// <summary>
    /// Keys 0 to 2 fix each field's slot in the serialized array; renumbering or reusing a key
    /// makes previously serialized payloads land in the wrong field.
    /// </summary>
    [MessagePack.Key(0)]
    [CompilationMapping(SourceConstructFlags.Field, 0)]
    internal string AgentId
    {
      [DebuggerNonUserCode]
      get
      {
        return _agentId;
      }
      [DebuggerNonUserCode]
      set
      {
        _agentId = value;
      }
    }
    [MessagePack.Key(1)]
    [CompilationMapping(SourceConstructFlags.Field, 1)]
    internal string AgentGroup
    {
      [DebuggerNonUserCode]
      get
      {
        return _agentGroup;
      }
      [DebuggerNonUserCode]
      set
      {
        _agentGroup = value;
      }
    }
    /// <summary>
    /// Key 2 holds the nested NodeInfo, which the serializer then has to handle with its own
    /// mapping.
    /// </summary>
    [MessagePack.Key(2)]
    [CompilationMapping(SourceConstructFlags.Field, 2)]
    internal global::NBomber.Contracts.Stats.NodeInfo NodeInfo
    {
      [DebuggerNonUserCode]
      get
      {
        return _nodeInfo;
      }
      [DebuggerNonUserCode]
      set
      {
        _nodeInfo = value;
      }
    }

    /// <summary>
    /// Full constructor; it stores the arguments as given, with no null checks. DynamicDependency
    /// tells the trimmer to keep this type's fields and properties, which reflection-based printing
    /// and serialization reach without static references.
    /// </summary>
    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof (Cluster.AgentNodeInfo))]
    internal AgentNodeInfo(string agentId, string agentGroup, global::NBomber.Contracts.Stats.NodeInfo nodeInfo)
    {
      _agentId = agentId;
      _agentGroup = agentGroup;
      _nodeInfo = nodeInfo;
    }

    /// <summary>
    /// Empty constructor that CLIMutable needs, so a deserializer can create the object first and
    /// fill it through the setters; until then every field is null.
    /// </summary>
    internal AgentNodeInfo()
    {
    }

    /// <summary>
    /// Formats with the F# %+A structured printer, which lists field names and values, so the text
    /// changes whenever a field or a nested type's printout changes.
    /// </summary>
    public override string ToString()
    {
      return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<AgentNodeInfo, string>>(new PrintfFormat<FSharpFunc<AgentNodeInfo, string>, Unit, string, string, AgentNodeInfo>("%+A")).Invoke(this);
    }

    /// <summary>
    /// Orders by AgentId, then AgentGroup, then NodeInfo, and returns at the first field that
    /// differs. A null instance sorts before any non-null one, and two nulls are equal. Example:
    /// ids "a1" and "a2" give a negative result whatever the groups are, while equal ids with
    /// groups "east" and "west" are decided negatively by the group step.
    /// </summary>
    public int CompareTo(AgentNodeInfo obj)
    {
      if (this != null)
      {
        if (obj != null)
        {
          IComparer genericComparer1 = LanguagePrimitives.GenericComparer;
          // string.CompareOrdinal compares UTF-16 code units, so case and culture matter and "B"
          // sorts before "a"; a null string sorts before any non-null one. It can return any
          // negative or positive number, not only -1 or 1, so callers should test only the sign.
          int c = string.CompareOrdinal(_agentId, obj._agentId);
          if (c < 0)
            return c;
          if (c > 0)
            return c;
          IComparer genericComparer2 = LanguagePrimitives.GenericComparer;
          int num1 = string.CompareOrdinal(_agentGroup, obj._agentGroup);
          if (num1 < 0)
            return num1;
          if (num1 > 0)
            return num1;
          IComparer genericComparer3 = LanguagePrimitives.GenericComparer;
          global::NBomber.Contracts.Stats.NodeInfo nodeInfo1 = _nodeInfo;
          global::NBomber.Contracts.Stats.NodeInfo nodeInfo2 = obj._nodeInfo;
          // Once id and group tie, the nested NodeInfo decides through its own
          // IStructuralComparable with F#'s generic comparer; the interface call is made on this
          // side's NodeInfo, so that value must be non-null here.
          return ((IStructuralComparable) nodeInfo1).CompareTo((object) nodeInfo2, genericComparer3);
        }
        // A non-null this against a null argument returns 1, which puts nulls first in ascending
        // sorts.
        return 1;
      }
      if (obj != null)
        return -1;
      return 0;
    }

    /// <summary>
    /// The cast throws InvalidCastException when obj is some other type; a null obj becomes a null
    /// AgentNodeInfo and yields 1.
    /// </summary>
    public int CompareTo(object obj)
    {
      return this.CompareTo((AgentNodeInfo) obj);
    }

    /// <summary>
    /// Uses the same field order as CompareTo(AgentNodeInfo), but the caller's comparer is passed
    /// down to NodeInfo, so a custom comparer affects only the nested value; both strings are
    /// compared ordinally in every case.
    /// </summary>
    public int CompareTo(object obj, IComparer comp)
    {
      AgentNodeInfo agentNodeInfo = (AgentNodeInfo) obj;
      if (this != null)
      {
        if ((AgentNodeInfo) obj != null)
        {
          int num1 = string.CompareOrdinal(_agentId, agentNodeInfo._agentId);
          if (num1 < 0)
            return num1;
          if (num1 > 0)
            return num1;
          int num2 = string.CompareOrdinal(_agentGroup, agentNodeInfo._agentGroup);
          if (num2 < 0)
            return num2;
          // A positive group result is returned as is, and zero falls through to NodeInfo. A
          // negative result was already returned just above, so the num2 <= 0 branch runs only on
          // zero.
          return num2 <= 0 ? ((IStructuralComparable) _nodeInfo).CompareTo((object) agentNodeInfo._nodeInfo, comp) : num2;
        }
        return 1;
      }
      if (agentNodeInfo != null)
        return -1;
      return 0;
    }

    /// <summary>
    /// Combines field hashes in reverse declaration order, NodeInfo first and AgentId last, with
    /// the step x = -1640531527 + (h + (x &lt;&lt; 6) + (x &gt;&gt; 2)) starting from x = 0. A null
    /// string contributes 0. Equal records feed identical field hashes into the same steps, which
    /// keeps the hash consistent with Equals.
    /// </summary>
    public int GetHashCode(IEqualityComparer comp)
    {
      if (this != null)
      {
        int x = 0;
        // First step with x = 0: both shift terms are 0, so x becomes -1640531527 plus the
        // NodeInfo hash. Int arithmetic in the default unchecked context wraps around on overflow
        // instead of throwing.
        x = -1640531527 + (((IStructuralEquatable) _nodeInfo).GetHashCode(comp) + ((x << 6) + (x >> 2)));
        string y1 = _agentGroup;
        int num2 = y1 == null ? 0 : y1.GetHashCode();
        x = -1640531527 + (num2 + ((x << 6) + (x >> 2)));
        string y2 = _agentId;
        int num6 = y2 == null ? 0 : y2.GetHashCode();
        return -1640531527 + (num6 + ((x << 6) + (x >> 2)));
      }
      return 0;
    }

    /// <summary>
    /// Uses FSharp.Core's generic equality comparer, so the plain hash matches what F# structural
    /// equality expects of nested values.
    /// </summary>
    public override int GetHashCode()
    {
      return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
    }

    /// <summary>
    /// Field-by-field equality that passes the caller's comparer only to NodeInfo. Ids and groups
    /// use ordinal string.Equals, so "Agent" and "agent" differ. It stops at the first mismatch.
    /// </summary>
    internal bool Equals(AgentNodeInfo obj, IEqualityComparer comp)
    {
      if (this != null)
      {
        if (obj != null)
        {
          if (string.Equals(_agentId, obj._agentId))
          {
            if (string.Equals(_agentGroup, obj._agentGroup))
            {
              global::NBomber.Contracts.Stats.NodeInfo nodeInfo1 = _nodeInfo;
              global::NBomber.Contracts.Stats.NodeInfo nodeInfo2 = obj._nodeInfo;
              return ((IStructuralEquatable) nodeInfo1).Equals((object) nodeInfo2, comp);
            }
            return false;
          }
          return false;
        }
        return false;
      }
      // Reached only for a null this; two nulls count as equal.
      return obj == null;
    }

    /// <summary>
    /// A null obj, or one of another type, gives false without throwing, unlike CompareTo(object).
    /// </summary>
    public bool Equals(object obj, IEqualityComparer comp)
    {
      AgentNodeInfo agentNodeInfo1 = this;
      return obj is AgentNodeInfo agentNodeInfo2 && agentNodeInfo1.Equals(agentNodeInfo2, comp);
    }

    /// <summary>
    /// IEquatable path with the same field order as the comparer version. NodeInfo is compared
    /// through its own Equals, which needs this side's NodeInfo to be non-null.
    /// </summary>
    public bool Equals(AgentNodeInfo obj)
    {
      if (this != null)
      {
        if (obj != null)
        {
          if (string.Equals(_agentId, obj._agentId))
          {
            if (string.Equals(_agentGroup, obj._agentGroup))
              return _nodeInfo.Equals(obj._nodeInfo);
            return false;
          }
          return false;
        }
        return false;
      }
      return obj == null;
    }

    /// <summary>
    /// Any other type or null returns false; otherwise it defers to Equals(AgentNodeInfo).
    /// </summary>
    public override bool Equals(object obj)
    {
      AgentNodeInfo agentNodeInfo = obj as AgentNodeInfo;
      if (agentNodeInfo != null)
        return this.Equals(agentNodeInfo);
      return false;
    }
  }

  /// <summary>
  /// Bundle of session arguments, agent group settings and a two-level map of scenario partitions.
  /// It has no CLIMutable or MessagePack attributes, only getters and one full constructor, so its
  /// fields are assigned only in that constructor. It is the payload of AgentCommand.StartInit.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.RecordType | SourceConstructFlags.NonPublicRepresentation)]
  internal sealed class AgentsSessionArgs : IEquatable<AgentsSessionArgs>, IStructuralEquatable, IComparable<AgentsSessionArgs>, IComparable, IStructuralComparable
  {
    /// <summary>
    /// SessionArgs is compared, hashed and tested for equality through direct member calls, so it
    /// must be non-null once two instances are compared.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal SessionArgs _sessionArgs;
    /// <summary>
    /// Group settings as an immutable F# list; element order matters for equality and ordering.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal FSharpList<AgentGroupSettings> _agentsGroupSettings;
    /// <summary>
    /// Two-level map keyed by strings at both levels and ending in ScenarioPartition values. F#
    /// maps keep their keys sorted, so comparison, equality and hashing do not depend on insertion
    /// order.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal FSharpMap<string, FSharpMap<string, ScenarioPartition>> _scenarioPartitions;
    [CompilationMapping(SourceConstructFlags.Field, 0)]
    internal SessionArgs SessionArgs
    {
      [DebuggerNonUserCode] get
      {
        return _sessionArgs;
      }
    }

    [CompilationMapping(SourceConstructFlags.Field, 1)]
    internal FSharpList<AgentGroupSettings> AgentsGroupSettings
    {
      [DebuggerNonUserCode] get
      {
        return _agentsGroupSettings;
      }
    }

    [CompilationMapping(SourceConstructFlags.Field, 2)]
    internal FSharpMap<string, FSharpMap<string, ScenarioPartition>> ScenarioPartitions
    {
      [DebuggerNonUserCode] get
      {
        return _scenarioPartitions;
      }
    }

    /// <summary>
    /// Stores the three values as given; none is checked for null.
    /// </summary>
    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof (Cluster.AgentsSessionArgs))]
    internal AgentsSessionArgs(SessionArgs sessionArgs, FSharpList<AgentGroupSettings> agentsGroupSettings,
      FSharpMap<string, FSharpMap<string, ScenarioPartition>> scenarioPartitions)
    {
      _sessionArgs = sessionArgs;
      _agentsGroupSettings = agentsGroupSettings;
      _scenarioPartitions = scenarioPartitions;
    }

    public override string ToString()
    {
      return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<AgentsSessionArgs, string>>(
        new PrintfFormat<FSharpFunc<AgentsSessionArgs, string>, Unit, string, string, AgentsSessionArgs>(
          "%+A")).Invoke(this);
    }

    /// <summary>
    /// Orders by SessionArgs, then the settings list, then the partition map. F# lists compare
    /// element by element, and a list that is a prefix of the other sorts first. Maps compare their
    /// key/value pairs in key order.
    /// </summary>
    public int CompareTo(AgentsSessionArgs obj)
    {
      if (this != null)
      {
        if (obj != null)
        {
          IComparer genericComparer1 = LanguagePrimitives.GenericComparer;
          SessionArgs sessionArgs1 = _sessionArgs;
          SessionArgs sessionArgs2 = obj._sessionArgs;
          int c = ((IStructuralComparable) sessionArgs1).CompareTo((object) sessionArgs2, genericComparer1);
          if (c < 0)
            return c;
          if (c > 0)
            return c;
          IComparer genericComparer2 = LanguagePrimitives.GenericComparer;
          FSharpList<AgentGroupSettings> agentGroupSettingsList1 = _agentsGroupSettings;
          FSharpList<AgentGroupSettings> agentGroupSettingsList2 = obj._agentsGroupSettings;
          int num1 = ((IStructuralComparable) agentGroupSettingsList1).CompareTo((object) agentGroupSettingsList2,
            genericComparer2);
          if (num1 < 0)
            return num1;
          if (num1 > 0)
            return num1;
          // When the first two fields tie, the map comparison decides, using FSharp.Core's generic
          // comparison with its default comparer.
          return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<
            FSharpMap<string, FSharpMap<string, ScenarioPartition>>>(LanguagePrimitives.GenericComparer, _scenarioPartitions, obj._scenarioPartitions);
        }
        return 1;
      }
      if (obj != null)
        return -1;
      return 0;
    }

    public int CompareTo(object obj)
    {
      return this.CompareTo((AgentsSessionArgs) obj);
    }

    public int CompareTo(object obj, IComparer comp)
    {
      AgentsSessionArgs agentsSessionArgs = (AgentsSessionArgs) obj;
      if (this != null)
      {
        if ((AgentsSessionArgs) obj != null)
        {
          // Here SessionArgs is called directly with the caller's comparer, which needs this
          // side's SessionArgs to be non-null.
          int num1 = _sessionArgs.CompareTo((object) agentsSessionArgs._sessionArgs, comp);
          if (num1 < 0)
            return num1;
          if (num1 > 0)
            return num1;
          int num2 = ((IStructuralComparable) _agentsGroupSettings).CompareTo((object) agentsSessionArgs._agentsGroupSettings, comp);
          if (num2 < 0)
            return num2;
          return num2 <= 0
            ? LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<
              FSharpMap<string, FSharpMap<string, ScenarioPartition>>>(comp, _scenarioPartitions, agentsSessionArgs._scenarioPartitions)
            : num2;
        }
        return 1;
      }
      if (agentsSessionArgs != null)
        return -1;
      return 0;
    }

    /// <summary>
    /// Hashes in reverse field order: the partition map, then the settings list, then SessionArgs.
    /// It uses the same shift-and-add step as AgentNodeInfo, and the map and list hashes come from
    /// FSharp.Core's structural hashing of their contents.
    /// </summary>
    public int GetHashCode(IEqualityComparer comp)
    {
      if (this != null)
      {
        int x = 0;
        int hashWithComparerIntrinsic =
          LanguagePrimitives.HashCompare
            .GenericHashWithComparerIntrinsic<FSharpMap<string, FSharpMap<string, ScenarioPartition>>>(comp, _scenarioPartitions);
        x = -1640531527 + (hashWithComparerIntrinsic + ((x << 6) + (x >> 2)));
        int hashCode = ((IStructuralEquatable) _agentsGroupSettings).GetHashCode(comp);
        x = -1640531527 + (hashCode + ((x << 6) + (x >> 2)));
        return -1640531527 + (_sessionArgs.GetHashCode(comp) + ((x << 6) + (x >> 2)));
      }
      return 0;
    }

    public override int GetHashCode()
    {
      return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
    }

    /// <summary>
    /// Comparer-aware equality over the same three fields in the same order, with the comparer
    /// passed to SessionArgs, the list and the map.
    /// </summary>
    internal bool Equals(AgentsSessionArgs obj, IEqualityComparer comp)
    {
      if (this != null)
      {
        if (obj != null)
        {
          if (_sessionArgs.Equals(obj._sessionArgs, comp))
          {
            if (((IStructuralEquatable) _agentsGroupSettings).Equals((object) obj._agentsGroupSettings, comp))
              return LanguagePrimitives.HashCompare
                .GenericEqualityWithComparerIntrinsic<FSharpMap<string, FSharpMap<string, ScenarioPartition>>>(comp, _scenarioPartitions, obj._scenarioPartitions);
            return false;
          }
          return false;
        }
        return false;
      }
      return obj == null;
    }

    /// <summary>
    /// Type-tests first, so a null or foreign obj returns false before any field is touched.
    /// </summary>
    public bool Equals(object obj, IEqualityComparer comp)
    {
      AgentsSessionArgs agentsSessionArgs1 = this;
      return obj is AgentsSessionArgs agentsSessionArgs2 && agentsSessionArgs1.Equals(agentsSessionArgs2, comp);
    }

    /// <summary>
    /// Plain Equals uses FSharp.Core's ER (equivalence relation) equality for the list and the map.
    /// In that variant a value is always equal to itself, even when it holds a floating-point NaN.
    /// </summary>
    public bool Equals(AgentsSessionArgs obj)
    {
      if (this != null)
      {
        if (obj != null)
        {
          if (_sessionArgs.Equals(obj._sessionArgs))
          {
            if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<FSharpList<AgentGroupSettings>>(_agentsGroupSettings,
                obj._agentsGroupSettings))
              return LanguagePrimitives.HashCompare
                .GenericEqualityERIntrinsic<FSharpMap<string, FSharpMap<string, ScenarioPartition>>>(_scenarioPartitions, obj._scenarioPartitions);
            return false;
          }
          return false;
        }
        return false;
      }
      return obj == null;
    }

    public override bool Equals(object obj)
    {
      AgentsSessionArgs agentsSessionArgs = obj as AgentsSessionArgs;
      if (agentsSessionArgs != null)
        return this.Equals(agentsSessionArgs);
      return false;
    }
  }

  /// <summary>
  /// Stats reported for one agent: its id, optional per-scenario stats, metric stats and a
  /// duration. Like AgentNodeInfo it is CLIMutable with positional MessagePack keys, here 0 to 3,
  /// so a deserializer rebuilds it through the parameterless constructor and the setters.
  /// </summary>
  [Serializable]
  [CLIMutable]
  [MessagePackObject(false)]
  [CompilationMapping(SourceConstructFlags.RecordType | SourceConstructFlags.NonPublicRepresentation)]
  internal sealed class AgentRealtimeStats : IEquatable<AgentRealtimeStats>, IStructuralEquatable,
    IComparable<AgentRealtimeStats>, IComparable, IStructuralComparable
  {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal string _agentId;
    /// <summary>
    /// None means no scenario stats are present. FSharpOption represents None as null, and the
    /// generic helpers used on this field below accept null, so None needs no separate check.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal FSharpOption<FSharpList<ScenarioStats>> _realtimeStats;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal MetricStats _metrics;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal TimeSpan _duration;
    /// <summary>
    /// Keys 0 to 3 set the positional slots, with Duration last at key 3.
    /// </summary>
    [MessagePack.Key(0)]
    [CompilationMapping(SourceConstructFlags.Field, 0)]
    internal string AgentId
    {
      [DebuggerNonUserCode]
      get
      {
        return _agentId;
      }
      [DebuggerNonUserCode]
      set
      {
        _agentId = value;
      }
    }

    [MessagePack.Key(1)]
    [CompilationMapping(SourceConstructFlags.Field, 1)]
    internal FSharpOption<FSharpList<ScenarioStats>> RealtimeStats
    {
      [DebuggerNonUserCode]
      get
      {
        return _realtimeStats;
      }
      [DebuggerNonUserCode]
      set
      {
        _realtimeStats = value;
      }
    }

    [MessagePack.Key(2)]
    [CompilationMapping(SourceConstructFlags.Field, 2)]
    internal MetricStats Metrics
    {
      [DebuggerNonUserCode]
      get
      {
        return _metrics;
      }
      [DebuggerNonUserCode]
      set
      {
        _metrics = value;
      }
    }

    [MessagePack.Key(3)]
    [CompilationMapping(SourceConstructFlags.Field, 3)]
    internal TimeSpan Duration
    {
      [DebuggerNonUserCode]
      get
      {
        return _duration;
      }
      [DebuggerNonUserCode]
      set
      {
        _duration = value;
      }
    }

    /// <summary>
    /// Full constructor; values are stored unchecked, including a null metrics object that later
    /// comparisons and hashes would call into.
    /// </summary>
    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof (Cluster.AgentRealtimeStats))]
    internal AgentRealtimeStats(string agentId, FSharpOption<FSharpList<ScenarioStats>> realtimeStats,
      MetricStats metrics, TimeSpan duration)
    {
      _agentId = agentId;
      _realtimeStats = realtimeStats;
      _metrics = metrics;
      _duration = duration;
    }

    /// <summary>
    /// Parameterless constructor for the deserializer: the fields start as null for the id and
    /// metrics, None for the stats and TimeSpan.Zero for the duration.
    /// </summary>
    internal AgentRealtimeStats()
    {
    }

    public override string ToString()
    {
      return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<AgentRealtimeStats, string>>(
        new PrintfFormat<FSharpFunc<AgentRealtimeStats, string>, Unit, string, string, AgentRealtimeStats>("%+A")).Invoke(
        this);
    }

    /// <summary>
    /// Orders by AgentId ordinally, then RealtimeStats, then Metrics, then Duration. For the
    /// option, None sorts before any Some, and two Somes compare their lists element by element.
    /// Example: two snapshots with the same id, stats and metrics but durations of 10 s and 20 s
    /// compare negative, decided only by the last field.
    /// </summary>
    public int CompareTo(AgentRealtimeStats obj)
    {
      if (this != null)
      {
        if (obj != null)
        {
          IComparer genericComparer1 = LanguagePrimitives.GenericComparer;
          int c1 = string.CompareOrdinal(_agentId, obj._agentId);
          if (c1 < 0)
            return c1;
          if (c1 > 0)
            return c1;
          int c2 =
            LanguagePrimitives.HashCompare
              .GenericComparisonWithComparerIntrinsic<FSharpOption<FSharpList<ScenarioStats>>>(
                LanguagePrimitives.GenericComparer, _realtimeStats, obj._realtimeStats);
          if (c2 < 0)
            return c2;
          if (c2 > 0)
            return c2;
          IComparer genericComparer2 = LanguagePrimitives.GenericComparer;
          MetricStats metricStats1 = _metrics;
          MetricStats metricStats2 = obj._metrics;
          // MetricStats goes through its own IStructuralComparable with the generic comparer, so
          // this side's Metrics must be non-null.
          int c3 = ((IStructuralComparable) metricStats1).CompareTo((object) metricStats2, genericComparer2);
          if (c3 < 0)
            return c3;
          if (c3 > 0)
            return c3;
          // TimeSpan values compare by their tick counts.
          return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<TimeSpan>(LanguagePrimitives.GenericComparer, _duration, obj._duration);
        }
        return 1;
      }
      if (obj != null)
        return -1;
      return 0;
    }

    public int CompareTo(object obj)
    {
      return this.CompareTo((AgentRealtimeStats)obj);
    }

    /// <summary>
    /// Same field order as CompareTo(AgentRealtimeStats), with the given comparer passed to the
    /// option, MetricStats and TimeSpan; the id is still compared ordinally.
    /// </summary>
    public int CompareTo(object obj, IComparer comp)
    {
      AgentRealtimeStats agentRealtimeStats = (AgentRealtimeStats) obj;
      if (this != null)
      {
        if ((AgentRealtimeStats) obj != null)
        {
          int num1 = string.CompareOrdinal(_agentId, agentRealtimeStats._agentId);
          if (num1 < 0)
            return num1;
          if (num1 > 0)
            return num1;
          int withComparerIntrinsic1 =
            LanguagePrimitives.HashCompare
              .GenericComparisonWithComparerIntrinsic<FSharpOption<FSharpList<ScenarioStats>>>(comp, _realtimeStats,
                agentRealtimeStats._realtimeStats);
          if (withComparerIntrinsic1 < 0)
            return withComparerIntrinsic1;
          if (withComparerIntrinsic1 > 0)
            return withComparerIntrinsic1;
          int num2 = _metrics.CompareTo((object) agentRealtimeStats._metrics, comp);
          if (num2 < 0)
            return num2;
          return num2 <= 0
            ? LanguagePrimitives.HashCompare
              .GenericComparisonWithComparerIntrinsic<TimeSpan>(comp, _duration, agentRealtimeStats._duration)
            : num2;
        }
        return 1;
      }
      if (agentRealtimeStats != null)
        return -1;
      return 0;
    }

    /// <summary>
    /// Hash steps run Duration, Metrics, RealtimeStats and then AgentId, the reverse of the field
    /// order. Each one is folded in with x = -1640531527 + (h + (x &lt;&lt; 6) + (x &gt;&gt; 2)). A
    /// None option hashes through the generic helper without dereferencing anything.
    /// </summary>
    public int GetHashCode(IEqualityComparer comp)
    {
      if (this != null)
      {
        int x = 0;
        int hashWithComparerIntrinsic1 =
          LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<TimeSpan>(comp, _duration);
        x = -1640531527 + (hashWithComparerIntrinsic1 + ((x << 6) + (x >> 2)));
        // Metrics is hashed through its own GetHashCode(comp), so a null Metrics throws
        // NullReferenceException at this point.
        int hashCode = _metrics.GetHashCode(comp);
        x = -1640531527 + (hashCode + ((x << 6) + (x >> 2)));
        int hashWithComparerIntrinsic2 =
          LanguagePrimitives.HashCompare
            .GenericHashWithComparerIntrinsic<FSharpOption<FSharpList<ScenarioStats>>>(comp, _realtimeStats);
        x = -1640531527 + (hashWithComparerIntrinsic2 + ((x << 6) + (x >> 2)));
        string y = _agentId;
        int num2 = y == null ? 0 : y.GetHashCode();
        return -1640531527 + (num2 + ((x << 6) + (x >> 2)));
      }
      return 0;
    }

    public override int GetHashCode()
    {
      return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
    }

    /// <summary>
    /// Compares AgentId ordinally, then the stats option, Metrics and Duration with the given
    /// comparer, and stops at the first difference.
    /// </summary>
    internal bool Equals(AgentRealtimeStats obj, IEqualityComparer comp)
    {
      if (this != null)
      {
        if (obj != null)
        {
          if (string.Equals(_agentId, obj._agentId))
          {
            if (LanguagePrimitives.HashCompare
                .GenericEqualityWithComparerIntrinsic<FSharpOption<FSharpList<ScenarioStats>>>(comp, _realtimeStats, obj._realtimeStats))
            {
              MetricStats metricStats1 = _metrics;
              MetricStats metricStats2 = obj._metrics;
              if (((IStructuralEquatable) metricStats1).Equals((object) metricStats2, comp))
                return LanguagePrimitives.HashCompare
                  .GenericEqualityWithComparerIntrinsic<TimeSpan>(comp, _duration, obj._duration);
              return false;
            }
            return false;
          }
          return false;
        }
        return false;
      }
      return obj == null;
    }

    /// <summary>
    /// Type-tests first, so null or another type returns false.
    /// </summary>
    public bool Equals(object obj, IEqualityComparer comp)
    {
      AgentRealtimeStats agentRealtimeStats1 = this;
      return obj is AgentRealtimeStats agentRealtimeStats2 && agentRealtimeStats1.Equals(agentRealtimeStats2, comp);
    }

    /// <summary>
    /// Plain equality: ER equality for the option and the TimeSpan, and MetricStats' own Equals for
    /// the metrics.
    /// </summary>
    public bool Equals(AgentRealtimeStats obj)
    {
      if (this != null)
      {
        if (obj != null)
        {
          if (string.Equals(_agentId, obj._agentId))
          {
            if (LanguagePrimitives.HashCompare
                .GenericEqualityERIntrinsic<FSharpOption<FSharpList<ScenarioStats>>>(_realtimeStats, obj._realtimeStats))
            {
              if (_metrics.Equals(obj._metrics))
                return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<TimeSpan>(_duration, obj._duration);
              return false;
            }
            return false;
          }
          return false;
        }
        return false;
      }
      return obj == null;
    }

    public override bool Equals(object obj)
    {
      AgentRealtimeStats agentRealtimeStats = obj as AgentRealtimeStats;
      if (agentRealtimeStats != null)
        return this.Equals(agentRealtimeStats);
      return false;
    }
  }

  /// <summary>
  /// Union of nine command cases, told apart by the integer _tag, numbered 0 to 8 in declaration
  /// order. The data-free cases are shared static instances of this class: GetNodeInfo,
  /// StartWarmUp, StartBombing, StopBombing, GetFinalStats and StopSession. StartNewSession,
  /// StartInit and GetRealtimeStats are nested subclasses that carry one value each. Code branches
  /// on Tag or the Is properties and downcasts to the subclass to read its field.
  /// </summary>
  [Serializable]
  [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
  [DebuggerDisplay("{__DebugDisplay(),nq}")]
  [CompilationMapping(SourceConstructFlags.SumType | SourceConstructFlags.NonPublicRepresentation)]
  internal class AgentCommand : IEquatable<AgentCommand>, IStructuralEquatable, IComparable<AgentCommand>, IComparable,
    IStructuralComparable
  {
    /// <summary>
    /// Case number fixed at construction; every Is property, comparison, equality and hash reads
    /// it.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal readonly int _tag;
    /// <summary>
    /// One instance per data-free case, created once when the type initializes, so these cases
    /// allocate nothing per use. Equality still compares tags, not references.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly AgentCommand _unique_GetNodeInfo = new AgentCommand(0);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly AgentCommand _unique_StartWarmUp = new AgentCommand(3);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly AgentCommand _unique_StartBombing = new AgentCommand(4);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly AgentCommand _unique_StopBombing = new AgentCommand(5);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly AgentCommand _unique_GetFinalStats = new AgentCommand(7);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly AgentCommand _unique_StopSession = new AgentCommand(8);

    /// <summary>
    /// Called with the tag of the case being created: the singletons use tags 0, 3, 4, 5, 7 and 8,
    /// and the subclasses pass 1, 2 and 6. Any other tag would fall into the default branches of
    /// the switches below.
    /// </summary>
    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicNestedTypes | DynamicallyAccessedMemberTypes.NonPublicNestedTypes | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof (Cluster.AgentCommand))]
    [DebuggerNonUserCode]
    internal AgentCommand(int _tag)
    {
      this._tag = _tag;
    }

    /// <summary>
    /// Returns the shared instance with tag 0.
    /// </summary>
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static AgentCommand GetNodeInfo
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      [DebuggerNonUserCode]
      get
      {
        return _unique_GetNodeInfo;
      }
    }

    /// <summary>
    /// Tests the tag rather than the runtime type, so it holds for any instance built with tag 0.
    /// </summary>
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal bool IsGetNodeInfo
    {
      [DebuggerNonUserCode]
      get
      {
        return Tag == 0;
      }
    }

    /// <summary>
    /// Builds case 1 as a StartNewSession subclass; the session id is stored as given, null
    /// included.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
    [DebuggerNonUserCode]
    internal static AgentCommand NewStartNewSession(string _sessionId)
    {
      return (AgentCommand) new StartNewSession(_sessionId);
    }

    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal bool IsStartNewSession
    {
      [DebuggerNonUserCode]
      get
      {
        return Tag == 1;
      }
    }

    /// <summary>
    /// Builds case 2, storing the reference to the given AgentsSessionArgs.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
    [DebuggerNonUserCode]
    internal static AgentCommand NewStartInit(AgentsSessionArgs _agentsArgs)
    {
      return (AgentCommand) new StartInit(_agentsArgs);
    }

    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal bool IsStartInit
    {
      [DebuggerNonUserCode]
      get
      {
        return Tag == 2;
      }
    }

    /// <summary>
    /// Shared instance with tag 3; StartBombing, StopBombing, GetFinalStats and StopSession follow
    /// the same pattern with tags 4, 5, 7 and 8.
    /// </summary>
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static AgentCommand StartWarmUp
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
      [DebuggerNonUserCode]
      get
      {
        return _unique_StartWarmUp;
      }
    }

    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal bool IsStartWarmUp
    {
      [DebuggerNonUserCode]
      get
      {
        return Tag == 3;
      }
    }

    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static AgentCommand StartBombing
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 4)]
      [DebuggerNonUserCode]
      get
      {
        return _unique_StartBombing;
      }
    }

    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal bool IsStartBombing
    {
      [DebuggerNonUserCode]
      get
      {
        return Tag == 4;
      }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DebuggerNonUserCode]
    internal static AgentCommand StopBombing
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 5)]
      [DebuggerNonUserCode]
      get
      {
        return _unique_StopBombing;
      }
    }

    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal bool IsStopBombing
    {
      [DebuggerNonUserCode]
      get
      {
        return Tag == 5;
      }
    }

    /// <summary>
    /// Builds case 6 carrying a TimeSpan; the value is held as given, including zero or negative
    /// spans.
    /// </summary>
    [DebuggerNonUserCode]
    [CompilationMapping(SourceConstructFlags.UnionCase, 6)]
    internal static AgentCommand NewGetRealtimeStats(TimeSpan _duration)
    {
      return (AgentCommand) new GetRealtimeStats(_duration);
    }

    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal bool IsGetRealtimeStats
    {
      [DebuggerNonUserCode]
      get
      {
        return Tag == 6;
      }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DebuggerNonUserCode]
    internal static AgentCommand GetFinalStats
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 7)]
      [DebuggerNonUserCode]
      get
      {
        return _unique_GetFinalStats;
      }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DebuggerNonUserCode]
    internal bool IsGetFinalStats
    {
      [DebuggerNonUserCode]
      get
      {
        return Tag == 7;
      }
    }

    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static AgentCommand StopSession
    {
      [DebuggerNonUserCode]
      [CompilationMapping(SourceConstructFlags.UnionCase, 8)]
      get
      {
        return _unique_StopSession;
      }
    }

    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal bool IsStopSession
    {
      [DebuggerNonUserCode]
      get
      {
        return Tag == 8;
      }
    }

    /// <summary>
    /// Reads _tag; the Is properties and the switches below all go through it.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DebuggerNonUserCode]
    internal int Tag
    {
      [DebuggerNonUserCode]
      get
      {
        return _tag;
      }
    }

    /// <summary>
    /// Called by the DebuggerDisplay attribute, whose nq option shows the text without quotes; it
    /// renders the value with the F# %A printer and a precision setting.
    /// </summary>
    [DebuggerNonUserCode]
    [SpecialName]
    internal object __DebugDisplay()
    {
      return ExtraTopLevelOperators
        .PrintFormatToString<FSharpFunc<AgentCommand, string>>(
          new PrintfFormat<FSharpFunc<AgentCommand, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
    }

    /// <summary>
    /// F# %+A rendering that shows the case name and any field, such as a StartNewSession with its
    /// session id.
    /// </summary>
    public override string ToString()
    {
      return ExtraTopLevelOperators
        .PrintFormatToString<FSharpFunc<AgentCommand, string>>(new PrintfFormat<FSharpFunc<AgentCommand, string>, Unit, string, string, AgentCommand>("%+A")).Invoke(this);
    }

    /// <summary>
    /// Orders first by case and then, for equal cases, by the case's field: ordinal session id,
    /// AgentsSessionArgs ordering, or TimeSpan. Data-free cases with equal tags are equal, and
    /// nulls sort first.
    /// </summary>
    public int CompareTo(AgentCommand obj)
    {
      if (this != null)
      {
        if (obj != null)
        {
          int num1 = _tag;
          int num2 = obj._tag;
          if (num1 == num2)
          {
            switch (Tag)
            {
              // Tag 0 has no data, so equal tags mean equal values.
              case 0:
                return 0;
              case 1:
                StartNewSession startNewSession1 = (StartNewSession) this;
                StartNewSession startNewSession2 = (StartNewSession) obj;
                IComparer genericComparer1 = LanguagePrimitives.GenericComparer;
                return string.CompareOrdinal(startNewSession1._sessionId, startNewSession2._sessionId);
              case 2:
                StartInit startInit1 = (StartInit) this;
                StartInit startInit2 = (StartInit) obj;
                IComparer genericComparer2 = LanguagePrimitives.GenericComparer;
                AgentsSessionArgs agentsArgs1 = startInit1._agentsArgs;
                AgentsSessionArgs agentsArgs2 = startInit2._agentsArgs;
                // The interface call is made on this side's AgentsSessionArgs, so it must be
                // non-null.
                return ((IStructuralComparable) agentsArgs1).CompareTo((object) agentsArgs2, genericComparer2);
              case 6:
                GetRealtimeStats getRealtimeStats1 = (GetRealtimeStats) this;
                GetRealtimeStats getRealtimeStats2 = (GetRealtimeStats) obj;
                return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<TimeSpan>(LanguagePrimitives.GenericComparer, getRealtimeStats1._duration, getRealtimeStats2._duration);
              // Tags 3, 4, 5, 7 and 8 carry no data, so matching tags give 0.
              default:
                return 0;
            }
          }
          // Different cases compare by the difference of their tags, which follows declaration
          // order. Example: StartWarmUp (3) against GetRealtimeStats (6) returns 3 - 6 = -3. The
          // range 0 to 8 keeps the subtraction from overflowing.
          return num1 - num2;
        }
        return 1;
      }
      if (obj != null)
        return -1;
      return 0;
    }

    /// <summary>
    /// The cast throws InvalidCastException for other types; null becomes a null command and
    /// returns 1.
    /// </summary>
    public int CompareTo(object obj)
    {
      return this.CompareTo((AgentCommand) obj);
    }

    /// <summary>
    /// Same as CompareTo(AgentCommand), except that the given comparer reaches AgentsSessionArgs
    /// and the TimeSpan; session ids are still compared ordinally.
    /// </summary>
    public int CompareTo(object obj, IComparer comp)
    {
      AgentCommand agentCommand = (AgentCommand) obj;
      if (this != null)
      {
        if ((AgentCommand) obj != null)
        {
          int num1 = _tag;
          int num2 = agentCommand._tag;
          if (num1 == num2)
          {
            switch (Tag)
            {
              case 0:
                return 0;
              case 1:
                StartNewSession startNewSession1 = (StartNewSession) this;
                StartNewSession startNewSession2 = (StartNewSession) agentCommand;
                return string.CompareOrdinal(startNewSession1._sessionId, startNewSession2._sessionId);
              case 2:
                StartInit startInit1 = (StartInit) this;
                StartInit startInit2 = (StartInit) agentCommand;
                AgentsSessionArgs agentsArgs1 = startInit1._agentsArgs;
                AgentsSessionArgs agentsArgs2 = startInit2._agentsArgs;
                return ((IStructuralComparable) agentsArgs1).CompareTo((object) agentsArgs2, comp);
              case 6:
                GetRealtimeStats getRealtimeStats1 = (GetRealtimeStats) this;
                GetRealtimeStats getRealtimeStats2 = (GetRealtimeStats) agentCommand;
                return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<TimeSpan>(comp, getRealtimeStats1._duration, getRealtimeStats2._duration);
              default:
                return 0;
            }
          }
          return num1 - num2;
        }
        return 1;
      }
      if (agentCommand != null)
        return -1;
      return 0;
    }

    /// <summary>
    /// Data-free cases hash to their tag. Each data case folds its single field into its tag with
    /// -1640531527 + (h + (tag &lt;&lt; 6) + (tag &gt;&gt; 2)).
    /// </summary>
    public int GetHashCode(IEqualityComparer comp)
    {
      if (this != null)
      {
        switch (Tag)
        {
          case 0:
            return 0;
          case 1:
            StartNewSession startNewSession = (StartNewSession) this;
            // Worked value for tag 1: (1 << 6) + (1 >> 2) = 64 + 0, so the hash is -1640531527
            // plus the session id's hash plus 64, and a null id counts as 0.
            int num1 = 1;
            int num2 = -1640531527;
            string y = startNewSession._sessionId;
            int num3 = y == null ? 0 : y.GetHashCode();
            return num2 + (num3 + ((num1 << 6) + (num1 >> 2)));
          case 2:
            StartInit startInit = (StartInit) this;
            // Tag 2 adds (2 << 6) + (2 >> 2) = 128 + 0 = 128 to the args hash; this step needs a
            // non-null args object.
            int num4 = 2;
            return -1640531527 + (startInit._agentsArgs.GetHashCode(comp) + ((num4 << 6) + (num4 >> 2)));
          case 6:
            GetRealtimeStats getRealtimeStats = (GetRealtimeStats) this;
            // Tag 6 adds (6 << 6) + (6 >> 2) = 384 + 1 = 385 to the TimeSpan hash.
            int num5 = 6;
            return -1640531527 + (
                     LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<TimeSpan>(comp,
                       getRealtimeStats._duration) + ((num5 << 6) + (num5 >> 2)));
          // Tags 3, 4, 5, 7 and 8 return the tag itself, so StopSession hashes to 8; tag 0 was
          // already mapped to 0 above.
          default:
            return _tag;
        }
      }
      return 0;
    }

    public override int GetHashCode()
    {
      return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
    }

    /// <summary>
    /// Equal only when the tags match and, for data cases, the fields match: ordinal session ids,
    /// AgentsSessionArgs under the given comparer, or TimeSpan.
    /// </summary>
    internal bool Equals(AgentCommand obj, IEqualityComparer comp)
    {
      if (this != null)
      {
        if (obj != null)
        {
          int num1 = _tag;
          int num2 = obj._tag;
          if (num1 == num2)
          {
            switch (Tag)
            {
              case 0:
                return true;
              case 1:
                StartNewSession startNewSession1 = (StartNewSession) this;
                StartNewSession startNewSession2 = (StartNewSession) obj;
                return string.Equals(startNewSession1._sessionId, startNewSession2._sessionId);
              case 2:
                StartInit startInit1 = (StartInit) this;
                StartInit startInit2 = (StartInit) obj;
                AgentsSessionArgs agentsArgs1 = startInit1._agentsArgs;
                AgentsSessionArgs agentsArgs2 = startInit2._agentsArgs;
                return agentsArgs1.Equals(agentsArgs2, comp);
              case 6:
                GetRealtimeStats getRealtimeStats1 = (GetRealtimeStats) this;
                GetRealtimeStats getRealtimeStats2 = (GetRealtimeStats) obj;
                return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<TimeSpan>(comp,
                  getRealtimeStats1._duration, getRealtimeStats2._duration);
              default:
                // For the remaining data-free tags, the same tag is enough.
                return true;
            }
          }
          return false;
        }
        return false;
      }
      return obj == null;
    }

    /// <summary>
    /// Type-tests first, so a null or foreign obj returns false.
    /// </summary>
    public bool Equals(object obj, IEqualityComparer comp)
    {
      AgentCommand agentCommand1 = this;
      return obj is AgentCommand agentCommand2 && agentCommand1.Equals(agentCommand2, comp);
    }

    /// <summary>
    /// Plain equality with the same case logic, using AgentsSessionArgs' own Equals and ER equality
    /// for the TimeSpan.
    /// </summary>
    public bool Equals(AgentCommand obj)
    {
      if (this != null)
      {
        if (obj != null)
        {
          int num1 = _tag;
          int num2 = obj._tag;
          if (num1 == num2)
          {
            switch (Tag)
            {
              case 0:
                return true;
              case 1:
                StartNewSession startNewSession1 = (StartNewSession) this;
                StartNewSession startNewSession2 = (StartNewSession) obj;
                return string.Equals(startNewSession1._sessionId, startNewSession2._sessionId);
              case 2:
                StartInit startInit1 = (StartInit) this;
                StartInit startInit2 = (StartInit) obj;
                return startInit1._agentsArgs.Equals(startInit2._agentsArgs);
              case 6:
                GetRealtimeStats getRealtimeStats1 = (GetRealtimeStats) this;
                GetRealtimeStats getRealtimeStats2 = (GetRealtimeStats) obj;
                return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<TimeSpan>(getRealtimeStats1._duration, getRealtimeStats2._duration);
              default:
                return true;
            }
          }
          return false;
        }
        return false;
      }
      return obj == null;
    }

    /// <summary>
    /// Null or another type gives false; otherwise it defers to Equals(AgentCommand).
    /// </summary>
    public override bool Equals(object obj)
    {
      AgentCommand agentCommand = obj as AgentCommand;
      if (agentCommand != null)
        return this.Equals(agentCommand);
      return false;
    }

    /// <summary>
    /// Case 1 payload. Its constructor fixes the base tag at 1, which is how IsStartNewSession and
    /// the switches recognize it, and DebuggerTypeProxy shows the session id in the debugger.
    /// </summary>
    [Serializable]
    [SpecialName]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [DebuggerTypeProxy(typeof(StartNewSessionDebugProxy))]
    internal class StartNewSession : AgentCommand
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal readonly string _sessionId;

      [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof (Cluster.AgentCommand))]
      [DebuggerNonUserCode]
      internal StartNewSession(string _sessionId)
        : base(1)
      {
        this._sessionId = _sessionId;
      }

      /// <summary>
      /// Read-only view of the session id; the backing field is readonly and set only in the
      /// constructor.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
      [DebuggerNonUserCode]
      internal string sessionId
      {
        [DebuggerNonUserCode]
        get
        {
          return _sessionId;
        }
      }
    }

    /// <summary>
    /// Case 2 payload holding an AgentsSessionArgs; its constructor fixes the tag at 2.
    /// </summary>
    [Serializable]
    [SpecialName]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [DebuggerTypeProxy(typeof(StartInitDebugProxy))]
    internal class StartInit : AgentCommand
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal readonly AgentsSessionArgs _agentsArgs;

      [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof (Cluster.AgentCommand))]
      [DebuggerNonUserCode]
      internal StartInit(AgentsSessionArgs _agentsArgs)
        : base(2)
      {
        this._agentsArgs = _agentsArgs;
      }

      [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
      [DebuggerNonUserCode]
      internal AgentsSessionArgs agentsArgs
      {
        [DebuggerNonUserCode]
        get
        {
          return _agentsArgs;
        }
      }
    }

    /// <summary>
    /// Case 6 payload holding a TimeSpan; its constructor fixes the tag at 6.
    /// </summary>
    [Serializable]
    [SpecialName]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [DebuggerTypeProxy(typeof(GetRealtimeStatsDebugProxy))]
    internal class GetRealtimeStats : AgentCommand
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal readonly TimeSpan _duration;

      [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof (Cluster.AgentCommand))]
      [DebuggerNonUserCode]
      internal GetRealtimeStats(TimeSpan _duration)
        : base(6)
      {
        this._duration = _duration;
      }

      [DebuggerNonUserCode]
      [CompilationMapping(SourceConstructFlags.Field, 6, 0)]
      internal TimeSpan duration
      {
        [DebuggerNonUserCode]
        get
        {
          return _duration;
        }
      }
    }

    /// <summary>
    /// Debugger-only view that wraps a StartNewSession and exposes its session id as a public
    /// property for the debugger window.
    /// </summary>
    [SpecialName]
    internal class StartNewSessionDebugProxy
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal StartNewSession _obj;

      [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof (Cluster.AgentCommand))]
      [DebuggerNonUserCode]
      public StartNewSessionDebugProxy(StartNewSession obj)
      {
        _obj = obj;
      }

      [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
      [DebuggerNonUserCode]
      public string sessionId
      {
        [DebuggerNonUserCode]
        get
        {
          return _obj._sessionId;
        }
      }
    }

    /// <summary>
    /// Debugger-only view that exposes the AgentsSessionArgs of a StartInit.
    /// </summary>
    [SpecialName]
    internal class StartInitDebugProxy
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal StartInit _obj;

      [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof (Cluster.AgentCommand))]
      [DebuggerNonUserCode]
      public StartInitDebugProxy(StartInit obj)
      {
        _obj = obj;
      }

      [DebuggerNonUserCode]
      [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
      public AgentsSessionArgs agentsArgs
      {
        [DebuggerNonUserCode]
        get
        {
          return _obj._agentsArgs;
        }
      }
    }

    /// <summary>
    /// Debugger-only view that exposes the TimeSpan of a GetRealtimeStats.
    /// </summary>
    [SpecialName]
    internal class GetRealtimeStatsDebugProxy
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal GetRealtimeStats _obj;

      [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof (Cluster.AgentCommand))]
      [DebuggerNonUserCode]
      public GetRealtimeStatsDebugProxy(GetRealtimeStats obj)
      {
        _obj = obj;
      }

      [DebuggerNonUserCode]
      [CompilationMapping(SourceConstructFlags.Field, 6, 0)]
      public TimeSpan duration
      {
        [DebuggerNonUserCode]
        get
        {
          return _obj._duration;
        }
      }
    }
  }

  /// <summary>
  /// Single-case union whose only case, Ping, carries a client id. With one case there are no
  /// subclasses, and instances are built directly from this sealed class.
  /// </summary>
  [Serializable]
  [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
  [DebuggerDisplay("{__DebugDisplay(),nq}")]
  [CompilationMapping(SourceConstructFlags.SumType | SourceConstructFlags.NonPublicRepresentation)]
  internal sealed class CoordinatorCommand : IEquatable<CoordinatorCommand>, IStructuralEquatable,
    IComparable<CoordinatorCommand>, IComparable, IStructuralComparable
  {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal readonly string _clientId;

    /// <summary>
    /// Builds the Ping case, storing the client id as given.
    /// </summary>
    [DebuggerNonUserCode]
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
    internal static CoordinatorCommand NewPing(string _clientId)
    {
      return new CoordinatorCommand(_clientId);
    }

    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof (Cluster.CoordinatorCommand))]
    [DebuggerNonUserCode]
    internal CoordinatorCommand(string _clientId)
    {
      this._clientId = _clientId;
    }

    [DebuggerNonUserCode]
    [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
    internal string clientId
    {
      [DebuggerNonUserCode]
      get
      {
        return _clientId;
      }
    }

    /// <summary>
    /// Fixed at 0 because Ping is the only case.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DebuggerNonUserCode]
    internal int Tag
    {
      [DebuggerNonUserCode]
      get
      {
        return 0;
      }
    }

    [DebuggerNonUserCode]
    [SpecialName]
    internal object __DebugDisplay()
    {
      return ExtraTopLevelOperators
        .PrintFormatToString<FSharpFunc<CoordinatorCommand, string>>(new PrintfFormat<FSharpFunc<CoordinatorCommand, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
    }

    public override string ToString()
    {
      return ExtraTopLevelOperators
        .PrintFormatToString<FSharpFunc<CoordinatorCommand, string>>(
          new PrintfFormat<FSharpFunc<CoordinatorCommand, string>, Unit, string, string, CoordinatorCommand>("%+A")).Invoke(this);
    }

    /// <summary>
    /// Ordering reduces to an ordinal comparison of client ids, with nulls first at both levels: a
    /// null command before a non-null one, and a null id before any non-null id.
    /// </summary>
    public int CompareTo(CoordinatorCommand obj)
    {
      if (this != null)
      {
        if (obj != null)
        {
          CoordinatorCommand coordinatorCommand1 = this;
          CoordinatorCommand coordinatorCommand2 = obj;
          IComparer genericComparer = LanguagePrimitives.GenericComparer;
          return string.CompareOrdinal(coordinatorCommand1._clientId, coordinatorCommand2._clientId);
        }
        return 1;
      }
      if (obj != null)
        return -1;
      return 0;
    }

    /// <summary>
    /// Throws InvalidCastException for other types; null becomes a null command and returns 1.
    /// </summary>
    public int CompareTo(object obj)
    {
      return this.CompareTo((CoordinatorCommand) obj);
    }

    public int CompareTo(object obj, IComparer comp)
    {
      CoordinatorCommand coordinatorCommand = (CoordinatorCommand) obj;
      if (this != null)
      {
        if ((CoordinatorCommand) obj != null)
        {
          CoordinatorCommand coordinatorCommand1 = this;
          CoordinatorCommand coordinatorCommand2 = coordinatorCommand;
          return string.CompareOrdinal(coordinatorCommand1._clientId, coordinatorCommand2._clientId);
        }
        return 1;
      }
      if (coordinatorCommand != null)
        return -1;
      return 0;
    }

    /// <summary>
    /// With one field and x starting at 0, the shift terms vanish. The hash is -1640531527 plus the
    /// client id's hash, or exactly -1640531527 when the id is null.
    /// </summary>
    public int GetHashCode(IEqualityComparer comp)
    {
      if (this != null)
      {
        int x = 0;
        CoordinatorCommand coordinatorCommand = this;
        int num1 = -1640531527;
        string y = coordinatorCommand._clientId;
        int num2 = y == null ? 0 : y.GetHashCode();
        return num1 + (num2 + ((x << 6) + (x >> 2)));
      }
      return 0;
    }

    public override int GetHashCode()
    {
      return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
    }

    /// <summary>
    /// Equal when both client ids match ordinally or both are null; the comparer argument is not
    /// consulted.
    /// </summary>
    internal bool Equals(CoordinatorCommand obj, IEqualityComparer comp)
    {
      if (this != null)
      {
        if (obj != null)
        {
          CoordinatorCommand coordinatorCommand1 = this;
          CoordinatorCommand coordinatorCommand2 = obj;
          return string.Equals(coordinatorCommand1._clientId, coordinatorCommand2._clientId);
        }
        return false;
      }
      return obj == null;
    }

    public bool Equals(object obj, IEqualityComparer comp)
    {
      CoordinatorCommand coordinatorCommand1 = this;
      return obj is CoordinatorCommand coordinatorCommand2 && coordinatorCommand1.Equals(coordinatorCommand2, comp);
    }

    public bool Equals(CoordinatorCommand obj)
    {
      if (this != null)
      {
        if (obj != null)
        {
          CoordinatorCommand coordinatorCommand1 = this;
          CoordinatorCommand coordinatorCommand2 = obj;
          return string.Equals(coordinatorCommand1._clientId, coordinatorCommand2._clientId);
        }
        return false;
      }
      return obj == null;
    }

    public override bool Equals(object obj)
    {
      CoordinatorCommand coordinatorCommand = obj as CoordinatorCommand;
      if (coordinatorCommand != null)
        return this.Equals(coordinatorCommand);
      return false;
    }
  }

  /// <summary>
  /// Single-case union whose data-free case Pong is exposed as one shared instance. With no fields,
  /// any two non-null instances are equal, hash to 0 and compare as 0.
  /// </summary>
  [Serializable]
  [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
  [DebuggerDisplay("{__DebugDisplay(),nq}")]
  [CompilationMapping(SourceConstructFlags.SumType | SourceConstructFlags.NonPublicRepresentation)]
  internal sealed class CoordinatorCommandResult : IEquatable<CoordinatorCommandResult>, IStructuralEquatable,
    IComparable<CoordinatorCommandResult>, IComparable, IStructuralComparable
  {
    /// <summary>
    /// Created once when the type initializes; Pong returns this same object.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly CoordinatorCommandResult _unique_Pong = new CoordinatorCommandResult();

    /// <summary>
    /// Another instance can be constructed, and it still equals Pong because equality ignores
    /// identity.
    /// </summary>
    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicNestedTypes | DynamicallyAccessedMemberTypes.NonPublicNestedTypes | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof (Cluster.CoordinatorCommandResult))]
    [DebuggerNonUserCode]
    internal CoordinatorCommandResult()
    {
    }

    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static CoordinatorCommandResult Pong
    {
      [DebuggerNonUserCode]
      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      get
      {
        return _unique_Pong;
      }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    [DebuggerNonUserCode]
    internal int Tag
    {
      [DebuggerNonUserCode]
      get
      {
        return 0;
      }
    }

    [DebuggerNonUserCode]
    [SpecialName]
    internal object __DebugDisplay()
    {
      return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<CoordinatorCommandResult, string>>(new PrintfFormat<FSharpFunc<CoordinatorCommandResult, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
    }

    public override string ToString()
    {
      return ExtraTopLevelOperators
        .PrintFormatToString<FSharpFunc<CoordinatorCommandResult, string>>(
          new PrintfFormat<FSharpFunc<CoordinatorCommandResult, string>, Unit, string, string,
            CoordinatorCommandResult>("%+A")).Invoke(this);
    }

    /// <summary>
    /// Only null-ness matters: non-null against null gives 1, null against non-null gives -1, and
    /// every other pairing gives 0.
    /// </summary>
    public int CompareTo(CoordinatorCommandResult obj)
    {
      if (this != null)
      {
        if (obj != null)
          return 0;
        return 1;
      }
      if (obj != null)
        return -1;
      return 0;
    }

    public int CompareTo(object obj)
    {
      return this.CompareTo((CoordinatorCommandResult) obj);
    }

    public int CompareTo(object obj, IComparer comp)
    {
      CoordinatorCommandResult coordinatorCommandResult = (CoordinatorCommandResult) obj;
      if (this != null)
      {
        if ((CoordinatorCommandResult) obj != null)
          return 0;
        return 1;
      }
      if (coordinatorCommandResult != null)
        return -1;
      return 0;
    }

    /// <summary>
    /// Both branches return 0, since the case carries no data.
    /// </summary>
    public int GetHashCode(IEqualityComparer comp)
    {
      if (this != null)
        return 0;
      return 0;
    }

    public override int GetHashCode()
    {
      return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
    }

    /// <summary>
    /// True when both sides are non-null or both are null.
    /// </summary>
    internal bool Equals(CoordinatorCommandResult obj, IEqualityComparer comp)
    {
      if (this != null)
        return obj != null;
      return obj == null;
    }

    /// <summary>
    /// Type-tests first, so a null or foreign obj returns false.
    /// </summary>
    public bool Equals(object obj, IEqualityComparer comp)
    {
      CoordinatorCommandResult coordinatorCommandResult1 = this;
      return obj is CoordinatorCommandResult coordinatorCommandResult2 &&
             coordinatorCommandResult1.Equals(coordinatorCommandResult2, comp);
    }

    public bool Equals(CoordinatorCommandResult obj)
    {
      if (this != null)
        return obj != null;
      return obj == null;
    }

    public override bool Equals(object obj)
    {
      CoordinatorCommandResult coordinatorCommandResult =
        obj as CoordinatorCommandResult;
      if (coordinatorCommandResult != null)
        return this.Equals(coordinatorCommandResult);
      return false;
    }
  }

  /// <summary>
  /// Nested F# module holding function values that work on the cluster types.
  /// </summary>
  [CompilationMapping(SourceConstructFlags.Module)]
  internal static class Message
  {
    /// <summary>
    /// Function object equivalent to fun info -&gt; info.AgentId. It derives from FSharpFunc so it
    /// can be passed wherever an F# function from AgentNodeInfo to string is expected.
    /// </summary>
    [Serializable]
    internal sealed class GetAgentId : FSharpFunc<AgentNodeInfo, string>
    {
      [DebuggerNonUserCode]
      internal GetAgentId()
      {
      }

      /// <summary>
      /// Reads the backing field directly; a null agentInfo throws NullReferenceException.
      /// </summary>
      public override string Invoke(AgentNodeInfo agentInfo)
      {
        return agentInfo._agentId;
      }

      /// <summary>
      /// Shared instance; the function holds no state, so one object serves every caller.
      /// </summary>
      internal static readonly Cluster.Message.GetAgentId Instance = new Cluster.Message.GetAgentId();
    }
  }
}
}
