/*
 * Holds a named client factory together with its client count as a value that is compared, ordered
 * and hashed by its contents rather than by reference. Two settings are equal when both the name
 * and the count match. Ordering sorts by name first and then by count. Hash codes mix the same two
 * fields, so equal settings hash alike.
 */
using System;
using System.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;

namespace NBomber.Configuration
{
  [Serializable]
  public sealed class ClientFactorySetting : IEquatable<ClientFactorySetting>, IStructuralEquatable, IComparable<ClientFactorySetting>, IComparable, IStructuralComparable
  {
    public string FactoryName => _factoryName;
    
    internal string _factoryName;

    public int ClientCount => _clientCount;
    
    internal int _clientCount;

    public ClientFactorySetting(string factoryName, int clientCount)
    {
      _factoryName = factoryName;
      _clientCount = clientCount;
    }
    
    public override string ToString()
    {
      // Uses F# structured "%+A" formatting, which prints the record with its field names and
      // values.
      return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ClientFactorySetting, string>>(new PrintfFormat<FSharpFunc<ClientFactorySetting, string>, Unit, string, string, ClientFactorySetting>("%+A")).Invoke(this);
    }

    public int CompareTo(ClientFactorySetting obj)
    {
      if (this != null)
      {
        // A null argument sorts before any instance.
        if (obj == null)
          return 1;
        // Ordinal comparison goes by character codes, so "Zeta" sorts before "alpha"; the count
        // decides only on a name tie, e.g. ("a",5) against ("a",3) gives 1.
        int num = string.CompareOrdinal(_factoryName, obj._factoryName);
        
        if (num < 0)
          return num;
        if (num > 0)
          return num;
        int x = _clientCount;
        int y = obj._clientCount;
        if (x < y)
          return -1;
        return x > y ? 1 : 0;
      }
      if (obj == null)
        return 0;
      return -1;
    }

    public int CompareTo(object obj)
    {
      // Casting an object of another type throws InvalidCastException; a null casts and yields 1.
      return CompareTo((ClientFactorySetting) obj);
    }

    public int CompareTo(object obj, IComparer comp)
    {
      // Ordering follows the same rules as the typed CompareTo.
      ClientFactorySetting clientFactorySetting = (ClientFactorySetting) obj;
      if (this != null)
      {
        if (clientFactorySetting == null)
          return 1;
        int num = string.CompareOrdinal(_factoryName, clientFactorySetting._factoryName);
        if (num < 0)
          return num;
        if (num > 0)
          return num;
        int x = _clientCount;
        int y = clientFactorySetting._clientCount;
        if (x < y)
          return -1;
        return x > y ? 1 : 0;
      }
      if (clientFactorySetting == null)
        return 0;
      return -1;
    }

    public int GetHashCode(IEqualityComparer comp)
    {
      if (this != null)
      {
        int hash = 0;
        // Each step adds a field to a shifted mix of the running hash; arithmetic wraps on
        // overflow.
        hash = -1640531527 + (_clientCount + ((hash << 6) + (hash >> 2)));
        // A null name contributes 0 to the hash.
        int nameHash = _factoryName != null ? _factoryName.GetHashCode() : 0;
        hash = -1640531527 + (nameHash + ((hash << 6) + (hash >> 2)));
        return hash;
      }
      return 0;
    }

    public sealed override int GetHashCode()
    {
      return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
    }

    public bool Equals(object obj, IEqualityComparer comp)
    {
      if (this == null)
        return obj == null;
      ClientFactorySetting other = obj as ClientFactorySetting;
      // Static string.Equals is ordinal and treats two null names as equal.
      if (other == null || !string.Equals(_factoryName, other._factoryName) || _clientCount != other._clientCount)
        return false;
      return true;
    }

    public bool Equals(ClientFactorySetting obj)
    {
      if (this != null)
        return obj != null && string.Equals(_factoryName, obj._factoryName) && _clientCount == obj._clientCount;
      return obj == null;
    }

    public sealed override bool Equals(object obj)
    {
      // An object of another type casts to null here, so the result is false.
      return Equals(obj as ClientFactorySetting);
    }
  }
}
