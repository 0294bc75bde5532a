/*
 * Turns spreadsheet rows into validated allocation rules, compiles them into linear limits over
 * per-asset weights, measures a weight vector against a rule, and writes rules back to a sheet.
 * Read parses the AdvancedConstraints sheet and Legacy the older Constraints sheet, and both send
 * every row through Validate. Compile validates again before emitting one or more limits per
 * enabled rule.
 */
using System.Globalization;
using System.Text.Json;
namespace MimeNo.Bratedor;

public static class AllocationRules
{
  /// <summary>
  /// Read finds these columns by name in any order, and Sheet writes them in this order.
  /// </summary>
  public static readonly string[] Headers = ["name","enabled","type","lhs_selector","metric","aggregation","min_value","max_value","relation","multiplier","rhs_selector","offset","min_selected_weight"];
  public static AllocationRule[] Read(Dictionary<string,SheetData> sheets, AssetCatalog catalog)
  {
    // A missing sheet means no rules, but a sheet that exists must at least have its header row.
    if (!sheets.TryGetValue("AdvancedConstraints", out var table)) return [];
    if (table.Rows.Count==0) throw new InputException("AdvancedConstraints needs its header row.");
    var header=table.Rows[0].Select(v=>v?.ToString()?.Trim()??"").ToArray();
    // Extra columns are allowed, but every required name must appear and no header may repeat, so
    // two blank header cells also fail.
    if (header.Distinct().Count()!=header.Length || Headers.Any(h=>!header.Contains(h))) throw new InputException("AdvancedConstraints: missing or duplicate headers.");
    int I(string key)=>Array.IndexOf(header,key);
    string S(object?[] r,string key)=>I(key)<r.Length?Convert.ToString(r[I(key)],CultureInfo.InvariantCulture)?.Trim()??"":"";
    // Blank cells take the fallback; text that does not parse, or parses to NaN or an infinity,
    // throws.
    double N(object?[] r,string key,double fallback){var s=S(r,key);if(s=="") return fallback;if(!double.TryParse(s,NumberStyles.Float,CultureInfo.InvariantCulture,out var x)||!double.IsFinite(x))throw new InputException($"AdvancedConstraints: {key} must be finite.");return x;}
    double? OptN(object?[] r,string key)=>S(r,key)=="" ? null : N(r,key,0);
    // The JSON literal null gives the empty-selector error, while blank or malformed text raises
    // JsonException and is reported as invalid JSON.
    AssetSelection Sel(object?[] r,string key){try{return JsonSerializer.Deserialize<AssetSelection>(S(r,key))??throw new InputException("Empty selector.");}catch(JsonException){throw new InputException($"AdvancedConstraints: invalid {key} JSON; use the constraint editor.");}}
    var rules=new List<AllocationRule>();
    foreach(var raw in table.Rows.Skip(1).Where(r=>r.Any(v=>v!=null && v.ToString()!="")))
    {
      // Cells past the header width must be null; even empty text there is rejected.
      var row=raw; if(row.Length>header.Length && row.Skip(header.Length).Any(v=>v!=null)) throw new InputException("AdvancedConstraints: values beyond the headers.");
      var enabled=N(row,"enabled",1);
      if(enabled is not 0 and not 1)throw new InputException("AdvancedConstraints: enabled must be 0 or 1.");
      // Blank cells default to aggregation nav, relation >=, multiplier 1, offset 0 and minimum
      // selected weight 0.01, and a blank rhs_selector leaves the right side null.
      var rule=new AllocationRule(S(row,"name"),enabled==1,S(row,"type"),Sel(row,"lhs_selector"),
        S(row,"metric"),S(row,"aggregation")==""?"nav":S(row,"aggregation"),OptN(row,"min_value"),OptN(row,"max_value"),
        S(row,"relation")==""?">=":S(row,"relation"),N(row,"multiplier",1),S(row,"rhs_selector")==""?null:Sel(row,"rhs_selector"),N(row,"offset",0),N(row,"min_selected_weight",.01));
      Validate(rule,catalog);rules.Add(rule);
    }
    // Names are compared case-sensitively, and this check runs only after every row has been
    // validated.
    if(rules.Count>100||rules.Select(r=>r.Name).Distinct(StringComparer.Ordinal).Count()!=rules.Count)throw new InputException("AdvancedConstraints: use at most 100 uniquely named rules.");
    return [.. rules];
  }
  /// <summary>
  /// Each non-blank row becomes an enabled weight rule over the comma-separated asset_ids, so "A,
  /// B" selects A and B.
  /// </summary>
  public static AllocationRule[] Legacy(Dictionary<string,SheetData> sheets, AssetCatalog catalog)
  {
    if(!sheets.TryGetValue("Constraints",out var t)||t.Rows.Count==0)throw new InputException("Missing Constraints header.");
    var header=t.Rows[0].Select(v=>v?.ToString()??"").ToArray();
    foreach(var h in new[]{"name","asset_ids","min_weight","max_weight"}) if(!header.Contains(h))throw new InputException($"Constraints: missing {h}.");
    AllocationRule One(object?[] row){
      int I(string key)=>Array.IndexOf(header,key);string S(string key)=>I(key)<row.Length?Convert.ToString(row[I(key)],CultureInfo.InvariantCulture)?.Trim()??"":"";
      // There is no fallback here, so a blank min_weight or max_weight throws.
      double N(string key)=>double.TryParse(S(key),NumberStyles.Float,CultureInfo.InvariantCulture,out var x)&&double.IsFinite(x)?x:throw new InputException($"Constraints: invalid {key}.");
      var rule=new AllocationRule(S("name"),true,"weight",AssetSelection.In("asset_id",S("asset_ids").Split(',').Select(v=>v.Trim()).ToArray()),"","nav",N("min_weight"),N("max_weight"),">=",1,null,0,.01);
      Validate(rule,catalog);return rule;
    }
    return t.Rows.Skip(1).Where(r=>r.Any(v=>v!=null && v.ToString()!="")).Select(One).ToArray();
  }
  /// <summary>
  /// Throws on the first problem found; relationship rules return before the bound checks.
  /// </summary>
  public static void Validate(AllocationRule rule,AssetCatalog catalog)
  {
    if(string.IsNullOrWhiteSpace(rule.Name)||rule.Name.Length>120)throw new InputException("Give each rule a name of 1.."+120+" characters.");
    if(rule.Type is not ("weight" or "metric" or "relationship"))throw new InputException($"{rule.Name}: unknown rule type.");
    var left=catalog.Select(rule.Left);
    if(rule.Type=="relationship"){
      if(rule.Right==null)throw new InputException($"{rule.Name}: choose a right-hand asset selection.");
      catalog.Select(rule.Right);
      if(rule.Relation is not (">=" or "<=" or "=") || !double.IsFinite(rule.Multiplier)||rule.Multiplier<0||rule.Multiplier>1000||!double.IsFinite(rule.Offset))throw new InputException($"{rule.Name}: invalid relationship, multiplier or offset.");
      return;
    }
    // Since && binds tighter than ||, this fails when both bounds are null, when either bound is
    // non-finite, or when minimum exceeds maximum, such as 0.3 and 0.2.
    if(rule.Minimum==null&&rule.Maximum==null||rule.Minimum is {} minimum&&!double.IsFinite(minimum)||rule.Maximum is {} maximum&&!double.IsFinite(maximum)||rule.Minimum>rule.Maximum)throw new InputException($"{rule.Name}: specify at least one finite bound, with minimum <= maximum.");
    if(rule.Type=="metric"){
      if(!catalog.NumericColumns.Contains(rule.Metric))throw new InputException($"{rule.Name}: choose a numeric asset metric.");
      if(left.Any(i=>!catalog.Assets[i].Metrics.ContainsKey(rule.Metric)))throw new InputException($"{rule.Name}: {rule.Metric} is missing for a selected asset; blank values are not treated as zero.");
      if(rule.Aggregation is not ("nav" or "selected_average"))throw new InputException($"{rule.Name}: choose nav or selected_average.");
      // Average limits divide by the sleeve floor, so the floor must lie in (0, 5] and no selected
      // asset may have kind cash.
      if(rule.Aggregation=="selected_average" && (!double.IsFinite(rule.MinimumSelectedWeight) || rule.MinimumSelectedWeight<=0 || rule.MinimumSelectedWeight>5 || left.Any(i=>catalog.Assets[i].Attributes["kind"]=="cash")))throw new InputException($"{rule.Name}: a sleeve average requires positive minimum NAV sleeve weight (<=500%, subject to mandate leverage) and excludes cash/borrowing.");
    }
  }
  public static LinearLimit[] Compile(AllocationRule[] rules,AssetCatalog catalog)
  {
    var output=new List<LinearLimit>();
    double[] Vector(Func<int,double> value)=>Enumerable.Range(0,catalog.Assets.Length).Select(value).ToArray();
    foreach(var rule in rules){
      // Disabled rules are still validated, so an invalid disabled rule stops compilation.
      Validate(rule,catalog);
      if(!rule.Enabled)continue;
      var left=catalog.Select(rule.Left).ToHashSet();
      if(rule.Type=="relationship"){
        var right=catalog.Select(rule.Right!).ToHashSet();
        // Left assets get 1 and right assets get minus the multiplier: left {0}, right {1,2} and
        // multiplier 0.5 give [1, -0.5, -0.5], and an asset in both gets 1 - multiplier.
        var coefficients=Enumerable.Range(0,catalog.Assets.Length).Select(i=>(left.Contains(i)?1.0:0)-rule.Multiplier*(right.Contains(i)?1:0)).ToArray();
        // >= leaves the upper bound open, <= leaves the lower bound open, and = pins both bounds
        // to the offset.
        output.Add(new LinearLimit(rule.Name,coefficients,rule.Relation=="<="?double.NegativeInfinity:rule.Offset,rule.Relation==">="?double.PositiveInfinity:rule.Offset));
        continue;
      }
      if(rule.Type=="weight") output.Add(new LinearLimit(rule.Name,Enumerable.Range(0,catalog.Assets.Length).Select(i=>left.Contains(i)?1.0:0).ToArray(),rule.Minimum??double.NegativeInfinity,rule.Maximum??double.PositiveInfinity));
      else if(rule.Aggregation=="nav") output.Add(new LinearLimit(rule.Name,Enumerable.Range(0,catalog.Assets.Length).Select(i=>left.Contains(i)?catalog.Assets[i].Metrics[rule.Metric]:0).ToArray(),rule.Minimum??double.NegativeInfinity,rule.Maximum??double.PositiveInfinity));
      else {
        output.Add(new LinearLimit(rule.Name+" / sleeve weight floor",Vector(i=>left.Contains(i)?1:0),rule.MinimumSelectedWeight,double.PositiveInfinity));
        // With positive sleeve weight, sum(w*m)/sum(w) >= L equals sum(w*(m-L)) >= 0, and dividing
        // by the positive floor keeps the sign: metrics 3 and 5, L 4 and floor 0.1 give
        // coefficients -10 and 10.
        if(rule.Minimum is {} lowerAverage)output.Add(new LinearLimit(rule.Name+" / average minimum",Vector(i=>left.Contains(i)?(catalog.Assets[i].Metrics[rule.Metric]-lowerAverage)/rule.MinimumSelectedWeight:0),0,double.PositiveInfinity));
        if(rule.Maximum is {} upperAverage)output.Add(new LinearLimit(rule.Name+" / average maximum",Vector(i=>left.Contains(i)?(catalog.Assets[i].Metrics[rule.Metric]-upperAverage)/rule.MinimumSelectedWeight:0),double.NegativeInfinity,0));
      }
    }
    return output.ToArray();
  }
  public static RuleObservation Observe(AllocationRule rule,AssetCatalog catalog,double[] weights){
    var left=catalog.Select(rule.Left);var leftWeight=left.Sum(i=>weights[i]);
    // The value is left minus multiplier times right, compared with the offset; Enabled is not
    // checked.
    if(rule.Type=="relationship"){var right=catalog.Select(rule.Right!).Sum(i=>weights[i]);return new(leftWeight-rule.Multiplier*right,leftWeight,right,null);}
    if(rule.Type=="weight")return new(leftWeight,leftWeight,null,null);
    var value=left.Sum(i=>weights[i]*catalog.Assets[i].Metrics[rule.Metric]);
    // For selected_average, a sleeve weight of zero or less gives NaN; weights 0.2 and 0.3 with
    // metrics 4 and 6 give 2.6 / 0.5 = 5.2.
    return new(rule.Aggregation=="selected_average"?leftWeight>0?value/leftWeight:double.NaN:value,null,null,leftWeight);
  }
  /// <summary>
  /// Selectors are written as JSON, enabled as 1 or 0, and absent bounds or right sides as null
  /// cells, which Read turns back into null.
  /// </summary>
  public static SheetData Sheet(IEnumerable<AllocationRule> rules)=> new("AdvancedConstraints",[Headers.Cast<object?>().ToArray(),.. rules.Select(r=>new object?[]{r.Name,r.Enabled?1:0,r.Type,JsonSerializer.Serialize(r.Left),r.Metric,r.Aggregation,r.Minimum,r.Maximum,r.Relation,r.Multiplier,r.Right==null?null:JsonSerializer.Serialize(r.Right),r.Offset,r.MinimumSelectedWeight})]);
}
