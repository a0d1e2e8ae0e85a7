/*
 * An exception with no fields, declared with the shape of an F# exception, whose equality treats
 * any two instances as equal and whose hash code is a constant. Its Message is produced by
 * formatting the instance itself, and the object-typed Equals overloads cast to Exception and
 * forward to the Exception-typed ones.
 */
using System;
using Microsoft.FSharp.Core;
namespace NBomber.Contracts {
  [Serializable]
  [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Exception)]
  public class IgnoreMeasurementException : global::System.Exception, global::System.Collections.IStructuralEquatable {
    public IgnoreMeasurementException() { }
    protected IgnoreMeasurementException(global::System.Runtime.Serialization.SerializationInfo info, global::System.Runtime.Serialization.StreamingContext context): base(info, context){
    }
    public override string Message {
      get {
        // Builds the text on each access by applying F# structured formatting ("%+A") to this
        // instance, not from a stored string.
        return global::Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<global::Microsoft.FSharp.Core.FSharpFunc<IgnoreMeasurementException, string>>(new global::Microsoft.FSharp.Core.PrintfFormat<global::Microsoft.FSharp.Core.FSharpFunc<IgnoreMeasurementException, string>,global::Microsoft.FSharp.Core.Unit,string,string,IgnoreMeasurementException>("%+A")).Invoke(this);
      }
    }
    /// <summary>
    /// Both branches return 0, so every instance shares one hash code, matching Equals treating all
    /// instances as equal.
    /// </summary>
    public int GetHashCode(global::System.Collections.IEqualityComparer comp) {
      if ((object)this == null) {
        return 0;}
      else {
        return 0;
        }
    }
    public override int GetHashCode() {
      return GetHashCode(global::Microsoft.FSharp.Core.LanguagePrimitives.GenericEqualityComparer);
    }
    public bool Equals(global::System.Exception obj, global::System.Collections.IEqualityComparer comp) {
      if ((object)this != null) {
      if ((object)obj != null) {
        // Only the runtime type is checked: any IgnoreMeasurementException, including a subclass,
        // is equal, and any other exception is not.
        if (obj is IgnoreMeasurementException) {
        return true;
        }
        else {
        return false;
        }}
      else {
        return false;
        }}
      else {
        return !((object)obj != null);
        }
    }
    public bool Equals(object obj, global::System.Collections.IEqualityComparer comp) {
      IgnoreMeasurementException _ = this;
      // An argument that is not an Exception, including null, gives false without calling the
      // Exception overload.
      global::System.Exception ex = obj as global::System.Exception;
      if (!(ex is null)) {
      return _.Equals(ex, comp);}
      else {
        return false;
        }
    }
    public bool Equals(global::System.Exception obj) {
      if ((object)this != null) {
      if ((object)obj != null) {
        if (obj is IgnoreMeasurementException) {
        return true;
        }
        else {
        return false;
        }}
      else {
        return false;
        }}
      else {
        return !((object)obj != null);
        }
    }
    public override bool Equals(object obj) {
      IgnoreMeasurementException _ = this;
      global::System.Exception ex = obj as global::System.Exception;
      if (!(ex is null)) {
      return _.Equals(ex);}
      else {
        return false;
        }
    }
  }
}
