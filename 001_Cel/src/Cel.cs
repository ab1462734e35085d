/*
 * Defines the value model: CelValue is a tagged struct whose Kind decides which payload is
 * meaningful, and CelList and CelMap are read-only containers of such values. Equality is
 * structural all the way down. CelValue compares kind first and then payload, and lists and maps
 * compare their contents, which recurses into nested values. Hash codes follow the same rules, so
 * equal values hash alike and can serve as dictionary keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Cel;
public sealed class CelList:IReadOnlyList<CelValue>,IEquatable<CelList>{
readonly List<CelValue> _values;
public static CelList Empty{get;}=new(Array.Empty<CelValue>());
/// <summary>
/// The list constructor copies the sequence, so later changes to the source collection do not show
/// through.
/// </summary>
public CelList(IEnumerable<CelValue> values){_values=new(values);}
public CelValue this[int index]=>_values[index];public int Count=>_values.Count;
/// <summary>
/// Comparison is positional, so [1,2] and [2,1] are unequal even though they hold the same
/// elements.
/// </summary>
public bool Equals(CelList? other){if(other is null){return false;}if(ReferenceEquals(this,other)){return true;}if(_values.Count!=other._values.Count){return false;}for(int i=0;i<_values.Count;i++){if(!_values[i].Equals(other._values[i])){return false;}}return true;}
public override bool Equals(object? obj)=>Equals(obj as CelList);
public override int GetHashCode(){var h=new HashCode();foreach(var v in _values){h.Add(v);}return h.ToHashCode();}
public IEnumerator<CelValue> GetEnumerator()=>_values.GetEnumerator();System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()=>GetEnumerator();
}
public sealed class CelMap:IReadOnlyDictionary<string,CelValue>,IEquatable<CelMap>{
readonly Dictionary<string,CelValue> _values;
public static CelMap Empty{get;}=new(Array.Empty<KeyValuePair<string,CelValue>>());
/// <summary>
/// Duplicate keys do not throw; a later pair overwrites an earlier one, so ("a",1),("a",2) yields
/// a→2.
/// </summary>
public CelMap(IEnumerable<KeyValuePair<string,CelValue>> values){_values=new();foreach(var p in values){_values[p.Key]=p.Value;}}
public CelValue this[string key]=>_values[key];public IEnumerable<string> Keys=>_values.Keys;public IEnumerable<CelValue> Values=>_values.Values;public int Count=>_values.Count;public bool ContainsKey(string key)=>_values.ContainsKey(key);public bool TryGetValue(string key,out CelValue value)=>_values.TryGetValue(key,out value);
/// <summary>
/// Order is ignored: each key is looked up in the other map, and equal counts make a one-way check
/// sufficient.
/// </summary>
public bool Equals(CelMap? other){if(other is null){return false;}if(ReferenceEquals(this,other)){return true;}if(_values.Count!=other._values.Count){return false;}foreach(var kv in _values){if(!other._values.TryGetValue(kv.Key,out var o)){return false;}if(!kv.Value.Equals(o)){return false;}}return true;}
public override bool Equals(object? obj)=>Equals(obj as CelMap);
/// <summary>
/// HashCode is order-sensitive and dictionary enumeration order may differ between equal maps, so
/// keys are sorted ordinally first to keep the hash consistent with Equals.
/// </summary>
public override int GetHashCode(){var h=new HashCode();foreach(var kv in _values.OrderBy(p=>p.Key,StringComparer.Ordinal)){h.Add(kv.Key);h.Add(kv.Value);}return h.ToHashCode();}
public IEnumerator<KeyValuePair<string,CelValue>> GetEnumerator()=>_values.GetEnumerator();System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()=>GetEnumerator();
}
public readonly struct CelValue:IEquatable<CelValue>{
readonly string? _string;readonly CelList? _list;readonly CelMap? _map;
/// <summary>
/// Null is the first CelKind member (value 0), so default(CelValue) is Null with empty payloads.
/// </summary>
public static CelValue Null=>default;
private CelValue(CelKind k,double n,bool b,string? s,CelList? l,CelMap? m){Kind=k;Number=n;Bool=b;_string=s;_list=l;_map=m;}
/// <summary>
/// Accessors never return null: a value of another kind yields "", an empty list or an empty map,
/// and Number and Bool read 0 and false.
/// </summary>
public CelKind Kind{get;}public double Number{get;}public bool Bool{get;}public string String=>_string??"";public CelList List=>_list??CelList.Empty;public CelMap Map=>_map??CelMap.Empty;
/// <summary>
/// Only finite numbers are accepted, so FromNumber(1.0/0) throws.
/// </summary>
public static CelValue FromNumber(double value){if(double.IsNaN(value)||double.IsInfinity(value)){throw new ArgumentOutOfRangeException(nameof(value),"Number must be finite.");}return new(CelKind.Number,value,false,null,null,null);}
public static CelValue FromBool(bool value)=>new(CelKind.Bool,0,value,null,null,null);
public static CelValue FromString(string value)=>new(CelKind.String,0,false,value,null,null);
public static CelValue FromList(CelList value)=>new(CelKind.List,0,false,null,value,null);
public static CelValue FromList(IEnumerable<CelValue> value)=>FromList(new CelList(value));
public static CelValue FromMap(CelMap value)=>new(CelKind.Map,0,false,null,null,value);
public static CelValue FromMap(IEnumerable<KeyValuePair<string,CelValue>> value)=>FromMap(new CelMap(value));
/// <summary>
/// Kinds must match before payloads are compared, so number 1 never equals string "1".
/// </summary>
public bool Equals(CelValue other){if(Kind!=other.Kind){return false;}return Kind switch{CelKind.Null=>true,CelKind.Number=>Number.Equals(other.Number),CelKind.Bool=>Bool==other.Bool,CelKind.String=>String==other.String,CelKind.List=>List.Equals(other.List),CelKind.Map=>Map.Equals(other.Map),_=>false};}
public override bool Equals(object? obj)=>obj is CelValue v&&Equals(v);
/// <summary>
/// Null falls to the default arm and hashes by Kind alone, which fits every null comparing equal.
/// </summary>
public override int GetHashCode()=>Kind switch{CelKind.Number=>HashCode.Combine(Kind,Number),CelKind.Bool=>HashCode.Combine(Kind,Bool),CelKind.String=>HashCode.Combine(Kind,String),CelKind.List=>HashCode.Combine(Kind,List),CelKind.Map=>HashCode.Combine(Kind,Map),_=>HashCode.Combine(Kind)};
public static bool operator==(CelValue left,CelValue right)=>left.Equals(right);
public static bool operator!=(CelValue left,CelValue right)=>!left.Equals(right);
}
public enum CelKind{Null,Number,Bool,String,List,Map}
/// <summary>
/// A callable receives its arguments as already-built values and returns one value.
/// </summary>
public delegate CelValue CelFunction(IReadOnlyList<CelValue> args);
public enum TokenType{Quote,Number,Punctuation,Space,Word,Template}
