/*
 * Edits a loaded model's FX overlay setup through reflection rather than typed access. When the
 * window loads, it asks FxOverlayRuntimeBridge for a model root. It copies that root's policy,
 * allocation and FX path lists into observable collections as shallow copies, and builds asset
 * choices and derivative link rows from its Assets and Derivatives properties, found by
 * case-insensitive name. Preview, Export and Apply each first write the derivative links back onto
 * the derivatives and pass the three edited collections to ReplaceConfiguration before asking the
 * bridge for results. Import changes the root from a workbook and then reloads every collection
 * from it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using MimeNo.Models;
using Microsoft.Win32;

namespace MimeNo;

public partial class FxOverlayWindow : System.Windows.Window
{
    /// <summary>
    /// Passed to FindModelRoot on every load; it is null when the parameterless constructor is
    /// used.
    /// </summary>
    private readonly object? _host;
    /// <summary>
    /// Null means no model was found; every handler that touches the model checks this first and
    /// does nothing when it is null.
    /// </summary>
    private object? _root;
    /// <summary>
    /// Recomputed on each read: blank ids are dropped and ids differing only in case collapse to
    /// the first one seen.
    /// </summary>
    public System.Collections.Generic.IEnumerable<string> OverlayIds => Policies.Select(x=>x.OverlayId).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase);
    public System.Collections.Generic.IReadOnlyList<string> ModellingModes => FxOverlayVocabulary.ModellingModes;
    public System.Collections.Generic.IReadOnlyList<string> ExposureBases => FxOverlayVocabulary.ExposureBases;
    public System.Collections.Generic.IReadOnlyList<string> InstrumentTypes => FxOverlayVocabulary.InstrumentTypes;
    public System.Collections.Generic.IReadOnlyList<string> ShockModes => FxOverlayVocabulary.ShockModes;
    public ObservableCollection<FxOverlayPolicyInput> Policies {get;} = new();
    public ObservableCollection<FxOverlayAllocationInput> Allocations {get;} = new();
    public ObservableCollection<ProjectionFxPathInput> FxPaths {get;} = new();
    public ObservableCollection<DerivativeLinkRow> DerivativeLinks {get;} = new();
    public ObservableCollection<AssetOption> AssetOptions {get;} = new();

    /// <summary>
    /// One grid row per FX-type derivative. Only FxOverlayId and AllocationWeight are written back
    /// by ApplyDerivativeLinks; the other fields are for display. Its plain auto-properties raise
    /// no change notifications.
    /// </summary>
    public sealed class DerivativeLinkRow
    {
        public string DerivativeId { get; set; } = string.Empty; public string Type { get; set; } = string.Empty; public string Currencies { get; set; } = string.Empty; public string? FxOverlayId { get; set; } public double AllocationWeight { get; set; } = 1.0; public string Notes { get; set; } = string.Empty; }
    public sealed class AssetOption { public string Id { get; set; } = string.Empty; public string Display { get; set; } = string.Empty; }

    public FxOverlayWindow() : this(null) { }
    /// <summary>
    /// Loading is deferred to the Loaded event so that PreviewText and the grids exist. Setting
    /// DataContext to this lets the XAML bind to the public collections.
    /// </summary>
    public FxOverlayWindow(object? host) { InitializeComponent(); _host=host; DataContext=this; Loaded += (_,_) => LoadFromHost(); }

    private void LoadFromHost()
    {
        _root=Core.Engine.FxOverlayRuntimeBridge.FindModelRoot(_host);
        // Clearing first keeps a reload after Import from appending duplicates; it happens even
        // when no root is found, leaving the grids empty.
        Policies.Clear(); Allocations.Clear(); FxPaths.Clear(); DerivativeLinks.Clear(); AssetOptions.Clear();
        if(_root==null){ PreviewText.Text="No loaded model was found. Open/import a workbook first, then reopen this editor."; return; }
        // Each item is cloned so grid edits do not touch the model's objects until
        // ReplaceConfiguration is called.
        foreach(var p in Read<FxOverlayPolicyInput>(_root,"FxOverlayPolicies")) Policies.Add(Clone(p));
        foreach(var a in Read<FxOverlayAllocationInput>(_root,"FxOverlayAllocations")) Allocations.Add(Clone(a));
        foreach(var p in Read<ProjectionFxPathInput>(_root,"ProjectionFxPaths")) FxPaths.Add(Clone(p));
        LoadAssetOptions();
        LoadDerivativeLinks();
        // Running the preview here means opening the window already writes the derivative links
        // and the cloned configuration back into the model.
        Preview_Click(this,new RoutedEventArgs());
    }
    /// <summary>
    /// Looks up a public instance property by case-insensitive name. A missing or non-enumerable
    /// property yields nothing, and items of other types are skipped silently by OfType.
    /// </summary>
    private static IEnumerable<T> Read<T>(object root,string name) { var p=root.GetType().GetProperty(name,BindingFlags.Instance|BindingFlags.Public|BindingFlags.IgnoreCase); return p?.GetValue(root) is IEnumerable e ? e.Cast<object>().OfType<T>() : Enumerable.Empty<T>(); }
    /// <summary>
    /// Copies only properties with both a getter and a setter. Reference-typed values are assigned
    /// as they are, so nested objects are shared with the source.
    /// </summary>
    private static T Clone<T>(T value) where T:new() { var n=new T(); foreach(var p in typeof(T).GetProperties().Where(p=>p.CanRead&&p.CanWrite)) p.SetValue(n,p.GetValue(value)); return n; }

    private void LoadAssetOptions()
    {
        if(_root==null) return;
        var p=_root.GetType().GetProperty("Assets",BindingFlags.Instance|BindingFlags.Public|BindingFlags.IgnoreCase);
        if(p?.GetValue(_root) is not IEnumerable assets) return;
        foreach(var a in assets.Cast<object>())
        {
            // Text returns the first non-blank value among the names in order, so Id wins over
            // AssetId. Assets with no id at all are left out of the choices.
            var id=Text(a,"Id","AssetId","Identifier"); if(string.IsNullOrWhiteSpace(id)) continue;
            var name=Text(a,"Name"); var ccy=Text(a,"Currency","AssetCurrency");
            // For example, id A1, name Gilt and currency GBP display as "A1 — Gilt (GBP)". Without
            // a name the same asset displays as "A1 (GBP)".
            AssetOptions.Add(new(){Id=id,Display=string.IsNullOrWhiteSpace(name)?$"{id} ({ccy})":$"{id} — {name} ({ccy})"});
        }
    }
    private void LoadDerivativeLinks()
    {
        if(_root==null) return;
        var dp=_root.GetType().GetProperty("Derivatives",BindingFlags.Instance|BindingFlags.Public|BindingFlags.IgnoreCase);
        if(dp?.GetValue(_root) is not IEnumerable derivatives) return;
        // Null entries are skipped before any reflection is attempted on them.
        foreach(var d in derivatives.Cast<object>().Where(x=>x!=null))
        {
            var id=Text(d,"DerivativeId","Id");
            if(string.IsNullOrWhiteSpace(id)) continue;
            var type=Text(d,"DerivativeType","Type");
            // Case-insensitive substring test on the type text: "Cross-Currency Swap" and "fx
            // forward" are kept, while "Interest Rate Swap" is skipped.
            if(!(type.Contains("FX Forward",StringComparison.OrdinalIgnoreCase)||type.Contains("Cross-Currency",StringComparison.OrdinalIgnoreCase)||type.Contains("Cross Currency",StringComparison.OrdinalIgnoreCase)||type.Contains("XCCY",StringComparison.OrdinalIgnoreCase))) continue;
            var currencies=new List<string>();
            // Collects leg currencies without case-insensitive repeats: Leg1 USD and Leg2 usd give
            // just "USD", while USD and EUR give "USD / EUR".
            foreach(var legName in new[]{"Leg1","Leg2"})
            {
                var leg=d.GetType().GetProperty(legName,BindingFlags.Instance|BindingFlags.Public|BindingFlags.IgnoreCase)?.GetValue(d);
                if(leg is null) continue;
                var ccy=Text(leg,"Currency");
                if(!string.IsNullOrWhiteSpace(ccy) && !currencies.Contains(ccy,StringComparer.OrdinalIgnoreCase)) currencies.Add(ccy);
            }
            // The derivative's own Currency is used only when neither leg supplied one.
            if(currencies.Count==0){var ccy=Text(d,"Currency");if(!string.IsNullOrWhiteSpace(ccy))currencies.Add(ccy);}
            // FxOverlayId falls back to HedgeBookId when it is blank, so a later
            // ApplyDerivativeLinks writes that value into FxOverlayId. The weight defaults to 1.0
            // when the property is missing or unparseable.
            DerivativeLinks.Add(new()
            {
                DerivativeId=id,Type=type,Currencies=string.Join(" / ",currencies),
                FxOverlayId=Null(Text(d,"FxOverlayId","HedgeBookId")),
                AllocationWeight=Number(d,1.0,"FxOverlayAllocationWeight"),
                Notes="The link applies to the whole derivative; Leg1/Leg2 remain the contractual source of currency exposure."
            });
        }
    }

    private void ApplyDerivativeLinks()
    {
        if(_root==null) return;
        var dp=_root.GetType().GetProperty("Derivatives",BindingFlags.Instance|BindingFlags.Public|BindingFlags.IgnoreCase);
        if(dp?.GetValue(_root) is not IEnumerable derivatives) return;
        // Rows come from LoadDerivativeLinks, which does not deduplicate ids; when two rows share a
        // DerivativeId ignoring case, the first row is used.
        var map=DerivativeLinks.GroupBy(x=>x.DerivativeId,StringComparer.OrdinalIgnoreCase).ToDictionary(g=>g.Key,g=>g.First(),StringComparer.OrdinalIgnoreCase);
        // Walks every derivative, not just the FX ones, but only those whose id matches a row are
        // changed.
        foreach(var d in derivatives.Cast<object>())
        {
            var id=Text(d,"DerivativeId","Id");
            if(!map.TryGetValue(id,out var row)) continue;
            // Set ignores a missing or read-only property, so a model without these properties is
            // left as it is.
            Set(d,"FxOverlayId",row.FxOverlayId); Set(d,"FxOverlayAllocationWeight",row.AllocationWeight);
        }
    }
    /// <summary>
    /// Values are formatted with the invariant culture and trimmed. Returns an empty string when no
    /// name exists or every match is blank.
    /// </summary>
    private static string Text(object o,params string[] names){foreach(var n in names){var p=o.GetType().GetProperty(n,BindingFlags.Instance|BindingFlags.Public|BindingFlags.IgnoreCase);if(p!=null){var v=Convert.ToString(p.GetValue(o),System.Globalization.CultureInfo.InvariantCulture);if(!string.IsNullOrWhiteSpace(v))return v.Trim();}}return string.Empty;}
    /// <summary>
    /// Parses with NumberStyles.Any under the invariant culture. A value that fails to parse moves
    /// on to the next name, and then to the fallback.
    /// </summary>
    private static double Number(object o,double fallback,params string[] names){foreach(var n in names){var p=o.GetType().GetProperty(n,BindingFlags.Instance|BindingFlags.Public|BindingFlags.IgnoreCase);if(p?.GetValue(o) is {} v&&double.TryParse(Convert.ToString(v,System.Globalization.CultureInfo.InvariantCulture),System.Globalization.NumberStyles.Any,System.Globalization.CultureInfo.InvariantCulture,out var d))return d;}return fallback;}
    private static string? Null(string x)=>string.IsNullOrWhiteSpace(x)?null:x;
    /// <summary>
    /// Converts to the underlying type of a nullable property; for example, a double 0.5 written to
    /// a decimal? property becomes 0.5m. Conversion or assignment errors are swallowed, leaving the
    /// property unchanged.
    /// </summary>
    private static void Set(object o,string name,object? value){var p=o.GetType().GetProperty(name,BindingFlags.Instance|BindingFlags.Public|BindingFlags.IgnoreCase);if(p==null||!p.CanWrite)return;try{if(value==null){p.SetValue(o,null);return;}var t=Nullable.GetUnderlyingType(p.PropertyType)??p.PropertyType;p.SetValue(o,Convert.ChangeType(value,t,System.Globalization.CultureInfo.InvariantCulture));}catch{}}

    /// <summary>
    /// The id comes from the current count: with two policies the new one is FXOVL_3.
    /// </summary>
    private void AddPolicy_Click(object s, RoutedEventArgs e) => Policies.Add(new(){OverlayId=$"FXOVL_{Policies.Count+1}",Name="New FX overlay",SourceCurrency="USD",HedgeCurrency="GBP"});
    private void DeletePolicy_Click(object s, RoutedEventArgs e) { if(PoliciesGrid.SelectedItem is FxOverlayPolicyInput p)Policies.Remove(p); }
    /// <summary>
    /// Points the new allocation at the first policy and the first asset. When there are none, it
    /// gets an empty overlay id and a null asset id.
    /// </summary>
    private void AddAllocation_Click(object s, RoutedEventArgs e) => Allocations.Add(new(){OverlayId=Policies.FirstOrDefault()?.OverlayId??string.Empty,AssetId=AssetOptions.FirstOrDefault()?.Id,AllocationWeight=1.0,Notes="Select the exact Asset ID to make the overlay-to-asset link explicit."});
    private void DeleteAllocation_Click(object s, RoutedEventArgs e) { if(AllocationsGrid.SelectedItem is FxOverlayAllocationInput a)Allocations.Remove(a); }
    /// <summary>
    /// Takes its currency pair from the first policy, or USD/GBP when there are no policies.
    /// </summary>
    private void AddPath_Click(object s, RoutedEventArgs e) => FxPaths.Add(new(){ScenarioId="Base",ComponentId="FX_NODE_"+(FxPaths.Count+1),Currency=Policies.FirstOrDefault()?.SourceCurrency??"USD",QuoteCurrency=Policies.FirstOrDefault()?.HedgeCurrency??"GBP"});
    private void DeletePath_Click(object s, RoutedEventArgs e) { if(PathsGrid.SelectedItem is ProjectionFxPathInput p)FxPaths.Remove(p); }
    /// <summary>
    /// An explicit Refresh is needed because DerivativeLinkRow raises no change notifications, so
    /// the grid would otherwise keep showing the old values.
    /// </summary>
    private void ClearDerivativeLink_Click(object s, RoutedEventArgs e) { if(DerivativeLinksGrid.SelectedItem is DerivativeLinkRow r){r.FxOverlayId=null;r.AllocationWeight=1.0;DerivativeLinksGrid.Items.Refresh();} }

    private void Preview_Click(object s, RoutedEventArgs e)
    {
        if(_root==null){PreviewText.Text="No loaded model.";return;}
        // Links and configuration are written before Preview so the figures reflect the current
        // edits; previewing therefore changes the model too.
        ApplyDerivativeLinks();
        Core.Engine.FxOverlayRuntimeBridge.ReplaceConfiguration(_root,Policies,Allocations,FxPaths);
        var r=Core.Engine.FxOverlayRuntimeBridge.Preview(_root);
        var sb=new StringBuilder();
        sb.AppendLine($"Reporting currency: {r.ReportingCurrency}");
        sb.AppendLine($"Physical exposure: {r.TotalPhysicalExposureBase:N2}");
        sb.AppendLine($"Target hedge: {r.TotalTargetHedgeBase:N2}");
        sb.AppendLine($"Allocated actual hedge: {r.TotalAllocatedActualHedgeBase:N2}");
        sb.AppendLine($"Synthetic residual top-up: {r.TotalSyntheticTopUpBase:N2}");
        sb.AppendLine($"Residual exposure: {r.TotalResidualExposureBase:N2}");
        sb.AppendLine($"Initial transaction cost: {r.InitialTransactionCostBase:N2}");
        sb.AppendLine();
        // One block per policy, followed by its diagnostics as REVIEW lines; root-level
        // diagnostics follow as INFO lines.
        foreach(var p in r.Policies)
        {
            sb.AppendLine($"[{p.OverlayId}] {p.SourceCurrency}/{p.HedgeCurrency} — {p.ModellingMode}");
            sb.AppendLine($"  physical {p.PhysicalExposureBase:N2}; target {p.TargetHedgeBase:N2}; actual {p.AllocatedActualHedgeBase:N2}; synthetic {p.SyntheticTopUpBase:N2}; residual {p.ResidualExposureBase:N2}; achieved {p.AchievedHedgeRatio:P1}");
            sb.AppendLine($"  annual basis cost {p.EstimatedAnnualBasisCostBase:N2}; annual collateral funding {p.EstimatedAnnualCollateralFundingCostBase:N2}");
            foreach(var d in p.Diagnostics) sb.AppendLine("  REVIEW: "+d);
        }
        foreach(var d in r.Diagnostics) sb.AppendLine("INFO: "+d);
        // This reads stored results from the last projection run and runs nothing here; the ledger
        // section appears only when there are results.
        var projection=Core.Engine.FxOverlayRuntimeBridge.GetLastProjectionResults(_root);
        if(projection.Count>0)
        {
            sb.AppendLine(); sb.AppendLine("LAST PROJECTION OVERLAY LEDGER");
            // Sorted by year and then overlay id; the costs figure is the sum of transaction and
            // roll, basis carry and collateral funding costs.
            foreach(var p in projection.OrderBy(x=>x.ProjectionYear).ThenBy(x=>x.OverlayId))
                sb.AppendLine($"{p.ScenarioId} Y{p.ProjectionYear:0.##} {p.OverlayId}: FX x{p.FxMultiplier:0.####}; physical translation {p.PhysicalFxTranslationBase:N2}; hedge P&L {p.HedgePnlBase:N2}; costs {p.TransactionAndRollCostBase+p.BasisCarryCostBase+p.CollateralFundingCostBase:N2}; cumulative overlay {p.CumulativeOverlayResultBase:N2}; total adjustment {p.TotalProjectionAdjustmentBase:N2}; residual {p.ResidualExposureBase:N2}");
        }
        PreviewText.Text=sb.ToString();
    }
    private void Export_Click(object s, RoutedEventArgs e)
    {
        // The write-back happens before the save dialog, so cancelling the dialog still leaves the
        // model updated.
        if(_root==null)return; ApplyDerivativeLinks(); Core.Engine.FxOverlayRuntimeBridge.ReplaceConfiguration(_root,Policies,Allocations,FxPaths);
        var r=Core.Engine.FxOverlayRuntimeBridge.Preview(_root); var projection=Core.Engine.FxOverlayRuntimeBridge.GetLastProjectionResults(_root);
        var d=new SaveFileDialog{Filter="CSV report (*.csv)|*.csv",FileName="FX_Overlay_Report.csv",Title="Export FX overlay report"};
        if(Services.DialogText.Localized(d).ShowDialog(this)!=true)return;
        // Every field is quoted and inner quotes are doubled: He said "x" becomes "He said ""x""".
        // A null value gives an empty quoted field.
        static string f(object? x)=>"\""+(Convert.ToString(x,System.Globalization.CultureInfo.InvariantCulture)??string.Empty).Replace("\"","\"\"")+"\"";
        // 21 columns; both row builders below must keep exactly this order and count.
        var rows=new List<string>{"Section,OverlayId,ScenarioId,ProjectionYear,SourceCurrency,HedgeCurrency,PhysicalExposure,TargetHedge,ActualHedge,SyntheticHedge,ResidualExposure,AchievedRatio,FxMultiplier,PhysicalFxTranslation,HedgePnl,TransactionAndRollCost,BasisCost,CollateralFundingCost,CumulativeOverlay,TotalProjectionAdjustment,Notes"};
        // Current rows put the initial transaction cost in the TransactionAndRollCost column and
        // the annual estimates in the basis and collateral columns.
        foreach(var p in r.Policies)
            rows.Add(string.Join(",",new[]{f("Current"),f(p.OverlayId),f(""),f(""),f(p.SourceCurrency),f(p.HedgeCurrency),f(p.PhysicalExposureBase),f(p.TargetHedgeBase),f(p.AllocatedActualHedgeBase),f(p.SyntheticTopUpBase),f(p.ResidualExposureBase),f(p.AchievedHedgeRatio),f(""),f(""),f(""),f(p.InitialTransactionCostBase),f(p.EstimatedAnnualBasisCostBase),f(p.EstimatedAnnualCollateralFundingCostBase),f(""),f(""),f(string.Join("; ",p.Diagnostics))}));
        // Projection rows are written in bridge order, unlike the sorted preview, and leave
        // physical exposure and achieved ratio blank.
        foreach(var p in projection)
            rows.Add(string.Join(",",new[]{f("Projection"),f(p.OverlayId),f(p.ScenarioId),f(p.ProjectionYear),f(""),f(""),f(""),f(p.TargetHedgeBase),f(p.AllocatedActualHedgeBase),f(p.SyntheticHedgeBase),f(p.ResidualExposureBase),f(""),f(p.FxMultiplier),f(p.PhysicalFxTranslationBase),f(p.HedgePnlBase),f(p.TransactionAndRollCostBase),f(p.BasisCarryCostBase),f(p.CollateralFundingCostBase),f(p.CumulativeOverlayResultBase),f(p.TotalProjectionAdjustmentBase),f(p.Notes)}));
        // UTF8Encoding(true) writes a byte order mark. Only I/O and permission errors are caught
        // and shown; any other exception propagates.
        try { File.WriteAllLines(d.FileName,rows,new UTF8Encoding(true)); }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException) { System.Windows.MessageBox.Show(this,"The report could not be written: "+ex.Message,"Export FX overlay report",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Warning); }
    }
    /// <summary>
    /// Writes back, then Preview_Click writes the same data again and refreshes the text before
    /// DialogResult closes the window. With no model, nothing happens and the window stays open.
    /// </summary>
    private void Apply_Click(object s, RoutedEventArgs e) { if(_root!=null) { ApplyDerivativeLinks(); Core.Engine.FxOverlayRuntimeBridge.ReplaceConfiguration(_root,Policies,Allocations,FxPaths); Preview_Click(s,e); DialogResult=true; } }
    /// <summary>
    /// Closes without setting DialogResult; anything already pushed by loading, Preview or Export
    /// stays in the model.
    /// </summary>
    private void Close_Click(object s, RoutedEventArgs e) => Close();

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        if(_root==null) return;
        var d=new Microsoft.Win32.OpenFileDialog{Filter="Excel workbook (*.xlsx;*.xlsm)|*.xlsx;*.xlsm",Title="Import FX overlay sheets"};
        if(Services.DialogText.Localized(d).ShowDialog(this)!=true) return;
        // The codec writes straight into the root; the reload that follows rebuilds every grid
        // from it, dropping grid edits not yet written back. An empty diagnostics list is reported
        // as no sheets found.
        var diagnostics=Infrastructure.Services.FxOverlayWorkbookCodec.ApplyFromWorkbook(d.FileName,_root);
        LoadFromHost();
        System.Windows.MessageBox.Show(this,diagnostics.Count==0?"No FX overlay sheets were found.":string.Join(Environment.NewLine,diagnostics),"FX overlay import",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Information);
    }
}
