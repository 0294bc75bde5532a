/*
 * Stores curve input as rows that map string keys to loosely typed values, with checking readers
 * that throw ModelException carrying a rule code and the offending key. JSON comes in two ways:
 * the row converter reads flat objects, and IcsCurveData.FromJson flattens nested objects and
 * arrays into dotted keys such as "shift.0". Copy methods build new row dictionaries, so editing a
 * copy leaves the source rows unchanged. Fingerprint serializes any value, sorts object properties
 * ordinally and hashes the compact bytes with SHA-256, so the same content gives the same digest
 * whatever the property order.
 */
namespace MimeNo.Engine.CurveBuilding.Ics;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Code names the broken rule, such as "DUPLICATE", and Location usually holds the row key or label
/// that failed.
/// </summary>
public sealed class ModelException(string code, string message, string location = "") : Exception(message) { public string Code { get; } = code; public string Location { get; } = location; }
public static class Guard {
  public static void Require(bool condition, string code, string message, string location = "") { if (!condition) throw new ModelException(code, message, location); }
  /// <summary>
  /// NaN and both infinities fail the IsFinite check. The bounds are inclusive, and the value is
  /// returned so a call can sit inside an expression.
  /// </summary>
  public static double Number(double value, string label, double min = double.NegativeInfinity, double max = double.PositiveInfinity) { Require(double.IsFinite(value) && value >= min && value <= max, "INVALID_NUMBER", $"{label}: expected a finite number in [{min}, {max}].", label); return value; }
  /// <summary>
  /// Equality comes from T's default comparer. The first repeated value throws, and the message
  /// names that value.
  /// </summary>
  public static void Unique<T>(IEnumerable<T> values,string label){HashSet<T> seen = []; foreach(T value in values) Require(seen.Add(value), "DUPLICATE", $"{label}: duplicate {value}.", label);} }
[JsonConverter(typeof(ModelRowJsonConverter))]
public sealed class ModelRow : Dictionary<string, object?>
{
  /// <summary>
  /// Keys are case-sensitive, so "Rate" and "rate" are different fields.
  /// </summary>
  public ModelRow():base(StringComparer.Ordinal){}
  public ModelRow(IEnumerable<KeyValuePair<string,object?>> values):base(values,StringComparer.Ordinal){}
  public static ModelRow Of(params (string Key,object? Value)[] fields){ ModelRow row=new(); foreach((string key,object? value) in fields)row.Add(key,value); return row; }
  /// <summary>
  /// Copies the key/value pairs into a new dictionary; the value objects themselves are not cloned.
  /// </summary>
  public ModelRow Copy()=>new(this);
  /// <summary>
  /// &amp;&amp; binds tighter than ||, so any non-null non-string value counts as present, and a
  /// string counts only if it is non-empty. " " is present, while a missing key, null and "" are
  /// not.
  /// </summary>
  public bool Has(string key)=>TryGetValue(key,out object? value)&&value is not null&&value is not string text||value is string s&&s.Length>0;
  /// <summary>
  /// Formats with the invariant culture, so the double 1.5 becomes "1.5". A missing key or null
  /// gives the fallback.
  /// </summary>
  public string S(string key,string fallback="")=>TryGetValue(key,out object? value)&&value is not null?Convert.ToString(value,CultureInfo.InvariantCulture)??fallback:fallback;
  /// <summary>
  /// The value is trimmed before the check, so a whitespace-only string fails as missing.
  /// </summary>
  public string Text(string key){string value=S(key).Trim();Guard.Require(value.Length>0,"MISSING_FIELD",key+" is required.",key);return value;}
  public double N(string key,double min=double.NegativeInfinity,double max=double.PositiveInfinity)
  {
    TryGetValue(key,out object? value);
    // Strings never count, even "1.5", and neither does null. Rows read from JSON hold every
    // number as a double.
    bool isNumeric=value is double or float or decimal or int or long or uint;
    Guard.Require(isNumeric,"MISSING_NUMBER",key+": a numeric value is required; blanks are not zero.",key);
    return Guard.Number(Convert.ToDouble(value,CultureInfo.InvariantCulture),key,min,max);
  }
  /// <summary>
  /// A present non-empty string passes Has, so N then throws instead of the method returning null.
  /// </summary>
  public double? OptionalNumber(string key)=>Has(key)?N(key):null;
  public double NumberOr(string key,double fallback)=>Has(key)?N(key):fallback;
  public int I(string key,int min=int.MinValue,int max=int.MaxValue)
  {
    // The range check runs first and the integer check second. 3.0 returns 3, while 3.5 fails with
    // "INTEGER".
    double value=N(key,min,max);
    Guard.Require(value==Math.Truncate(value),"INTEGER",key+" must be an integer.",key);
    return checked((int)value);
  }
  /// <summary>
  /// Lenient: a missing, null or non-bool value reads as false. Boolean below throws for those
  /// instead.
  /// </summary>
  public bool B(string key)=>TryGetValue(key,out object? value)&&value is bool boolean&&boolean;
  public bool Boolean(string key){Guard.Require(TryGetValue(key,out object? value)&&value is bool,"BOOLEAN",key+" must explicitly be TRUE or FALSE.",key);return (bool)value!;}
  /// <summary>
  /// Reads "key.0" through "key.{count-1}", the keys ReadRow produces when it flattens a JSON
  /// array.
  /// </summary>
  public double[] Vector(string key,int count=3)=>[.. Enumerable.Range(0,count).Select(i=>N($"{key}.{i}"))];
  /// <summary>
  /// The match is exact and case-sensitive. A missing key reads as "", which passes only if "" is
  /// allowed.
  /// </summary>
  public void Choice(string key,params string[] allowed)=>Guard.Require(allowed.Contains(S(key)),"CHOICE",$"{key}: choose {string.Join(", ",allowed)}; received '{S(key)}'.",key);
}
public sealed class ModelRowJsonConverter : JsonConverter<ModelRow>
{
  public override ModelRow Read(ref Utf8JsonReader reader,Type typeToConvert,JsonSerializerOptions options)
  {
    // Every number is stored as a double, and a nested object or array in a row is rejected.
    if(reader.TokenType!=JsonTokenType.StartObject)throw new JsonException("A curve data row must be a JSON object.");
    ModelRow row=new();
    while(reader.Read())
    {
      if(reader.TokenType==JsonTokenType.EndObject)return row;
      if(reader.TokenType!=JsonTokenType.PropertyName)throw new JsonException("Expected a property name in a curve data row.");
      string key=reader.GetString()??string.Empty;
      // Moves from the property name to its value token.
      reader.Read();
      row[key]=reader.TokenType switch
      {
        JsonTokenType.Number=>reader.GetDouble(),
        JsonTokenType.True=>true,
        JsonTokenType.False=>false,
        JsonTokenType.String=>reader.GetString(),
        JsonTokenType.Null=>null,
        _=>throw new JsonException("Unexpected value for '"+key+"' in a curve data row.")
      };
    }
    // The reader ran out of tokens before the closing brace.
    throw new JsonException("Unterminated curve data row.");
  }
  public override void Write(Utf8JsonWriter writer,ModelRow value,JsonSerializerOptions options)
  {
    writer.WriteStartObject();
    foreach((string key,object? field) in value)
    {
      writer.WritePropertyName(key);
      switch(field)
      {
        case null: writer.WriteNullValue(); break;
        case bool boolean: writer.WriteBooleanValue(boolean); break;
        case double number: writer.WriteNumberValue(number); break;
        case float number: writer.WriteNumberValue(number); break;
        case int number: writer.WriteNumberValue(number); break;
        case long number: writer.WriteNumberValue(number); break;
        case decimal number: writer.WriteNumberValue(number); break;
        // Types not listed here are written as strings, so they read back as strings and N rejects
        // them.
        default: writer.WriteStringValue(Convert.ToString(field,CultureInfo.InvariantCulture)); break;
      }
    }
    writer.WriteEndObject();
  }
}
public sealed class IcsCurveData
{
  public const string Schema = "ICS-APP-1.0";
  public string SchemaVersion {get;set;} = Schema;
  public string SourcePath {get;set;} = string.Empty;
  public string SourceSha256 {get;set;} = string.Empty;
  public ModelRow Run {get;set;} = new();
  public ModelRow Policies {get;set;} = new();
  public Dictionary<string,List<ModelRow>> Tables {get;set;}=new(StringComparer.Ordinal);
  /// <summary>
  /// A missing table returns a new empty list each time. Adding to that list does not create the
  /// table.
  /// </summary>
  public List<ModelRow> Rows(string table)=>Tables.TryGetValue(table,out List<ModelRow>? rows)?rows:[];
  [JsonIgnore]
  public bool IsEmpty=>Run.Count==0&&Tables.Count==0;
  /// <summary>
  /// The source path and hash are left out, so a fingerprint of this snapshot depends only on the
  /// curve content.
  /// </summary>
  public object Snapshot()=>new SortedDictionary<string,object>(StringComparer.Ordinal){["schemaVersion"]=SchemaVersion,["run"]=Run,["policies"]=Policies,["tables"]=Tables};
  public IcsCurveData Copy()
  {
    IcsCurveData copy=new(){SchemaVersion=SchemaVersion,SourcePath=SourcePath,SourceSha256=SourceSha256,Run=Run.Copy(),Policies=Policies.Copy()};
    foreach((string name,List<ModelRow> rows) in Tables)copy.Tables[name]=[.. rows.Select(r=>r.Copy())];
    return copy;
  }
  /// <summary>
  /// GetProperty throws when "schemaVersion", "run" or "policies" is absent. SourcePath and
  /// SourceSha256 stay empty.
  /// </summary>
  public static IcsCurveData FromJson(string json)
  {
    using JsonDocument document=JsonDocument.Parse(json);
    JsonElement root=document.RootElement;
    IcsCurveData curve=new()
    {
      SchemaVersion=root.GetProperty("schemaVersion").GetString()??string.Empty,
      Run=ReadRow(root.GetProperty("run")),
      Policies=ReadRow(root.GetProperty("policies"))
    };
    // Without a "tables" wrapper, every array property on the root becomes a table, and object
    // properties such as "run" are skipped.
    JsonElement tables=root.TryGetProperty("tables",out JsonElement wrapped)?wrapped:root;
    foreach(JsonProperty table in tables.EnumerateObject())
      if(table.Value.ValueKind==JsonValueKind.Array)
        curve.Tables[table.Name]=[.. table.Value.EnumerateArray().Select(ReadRow)];

    return curve;
  }
  public static ModelRow ReadRow(JsonElement element)
  {
    ModelRow row=new();
    void Flatten(JsonElement e,string key)
    {
      switch(e.ValueKind)
      {
        // Nested names are joined with dots, so {"a":{"b":1}} gives the key "a.b" with the value
        // 1.0.
        case JsonValueKind.Object:foreach(JsonProperty property in e.EnumerateObject())Flatten(property.Value,key.Length==0?property.Name:key+"."+property.Name);break;
        // Each element adds its index, so {"t":[4,5]} gives "t.0" = 4.0 and "t.1" = 5.0. An empty
        // array adds no keys.
        case JsonValueKind.Array:int i=0;foreach(JsonElement item in e.EnumerateArray())Flatten(item,key+"."+i++);break;
        case JsonValueKind.Number:row[key]=e.GetDouble();break;case JsonValueKind.True:row[key]=true;break;case JsonValueKind.False:row[key]=false;break;case JsonValueKind.String:row[key]=e.GetString();break;case JsonValueKind.Null:row[key]=null;break;
      }
    }
    Flatten(element,"");
    return row;
  }
}
public static class Fingerprint
{
  public static readonly JsonSerializerOptions JsonOptions=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,WriteIndented=true};
  public static string Bytes(ReadOnlySpan<byte> bytes)=>Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
  /// <summary>
  /// The inner using disposes the writer, which flushes its output before ToArray reads the stream.
  /// </summary>
  public static string Of(object value){JsonElement node=JsonSerializer.SerializeToElement(value,JsonOptions);using MemoryStream stream=new();using(Utf8JsonWriter writer=new(stream))Canonical(writer,node);return Bytes(stream.ToArray());}
  /// <summary>
  /// The canonical writer is not indented, so WriteIndented in JsonOptions does not change the
  /// hash. Arrays keep their element order, and only object properties are sorted.
  /// </summary>
  private static void Canonical(Utf8JsonWriter writer,JsonElement e){if(e.ValueKind==JsonValueKind.Object){writer.WriteStartObject();foreach(JsonProperty property in e.EnumerateObject().OrderBy(p=>p.Name,StringComparer.Ordinal)){writer.WritePropertyName(property.Name);Canonical(writer,property.Value);}writer.WriteEndObject();return;}if(e.ValueKind==JsonValueKind.Array){writer.WriteStartArray();foreach(JsonElement item in e.EnumerateArray())Canonical(writer,item);writer.WriteEndArray();return;}e.WriteTo(writer);}
}
public sealed record CalculationProgress(double Fraction,string Stage,string Message="");
public sealed record CashFlow(double Time,double Amount);
