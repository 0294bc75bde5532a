/*
 * Wraps flat curve, cashflow, other-SCR and inflation input lists as editable grid rows whose
 * cells are reached by string column keys. Each row builds a key-to-object dictionary over shared
 * input objects, and its indexer reads or writes those objects in place. Every accepted write
 * raises PropertyChanged with "Item[]", the name bindings use for indexer changes. The cashflow
 * and other-SCR rows also add or remove entries in the source collection they were given, so that
 * collection and the row's dictionary must change together.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace MimeNo.Models;

public sealed class CurveSeriesMatrixRow : INotifyPropertyChanged
{
    private readonly Dictionary<string, CurvePoint> _points;
    public CurveSeriesMatrixRow(
        Regime regime,
        string currency,
        CurveType curveType,
        CurveScenario scenario,
        IEnumerable<CurvePoint> points)
    {
        Regime = regime;
        Currency = currency;
        CurveType = curveType;
        Scenario = scenario;
        // ToDictionary throws if two points produce the same tenor key, so the input must hold
        // each tenor at most once.
        _points = points.ToDictionary(p => TenorKey(p.TenorYears), p => p, StringComparer.OrdinalIgnoreCase);
    }
    public Regime Regime { get; }
    public string Currency { get; }
    public CurveType CurveType { get; }
    public CurveScenario Scenario { get; }
    public double? this[string tenorKey]
    {
        // Rates are stored as fractions and shown as percentages: a stored 0.0325 reads as 3.25.
        get => _points.TryGetValue(tenorKey, out var p) ? p.Rate * 100d : null;
        set
        {
            // Clearing a cell or writing an unknown tenor does nothing, so this row only edits
            // points that already exist and never creates or removes one.
            if (value.HasValue && _points.TryGetValue(tenorKey, out var p))
            {
                p.Rate = value.Value / 100d;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            }
        }
    }
    /// <summary>
    /// Up to eight decimals are kept, the minus sign becomes "m" and the point becomes "p": 0.5
    /// gives "Y_0p5", 10 gives "Y_10" and -1 gives "Y_m1".
    /// </summary>
    public static string TenorKey(double tenor) =>
        "Y_" + tenor.ToString("0.########", CultureInfo.InvariantCulture).Replace("-", "m").Replace(".", "p");

    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed class CashflowSeriesMatrixRow : INotifyPropertyChanged
{
    private readonly ObservableCollection<ExplicitCashflowInput> _source;
    private readonly Dictionary<string, ExplicitCashflowInput> _points;

    public CashflowSeriesMatrixRow(
        ObservableCollection<ExplicitCashflowInput> source,
        string ownerType,
        string ownerId,
        string scenario,
        string keyRateBucket,
        IEnumerable<ExplicitCashflowInput> points)
    {
        _source = source;
        OwnerType = ownerType;
        OwnerId = ownerId;
        Scenario = scenario;
        KeyRateBucket = keyRateBucket;
        // The input must not hold two cashflows with the same time key, or ToDictionary throws.
        _points = points.ToDictionary(TimeKey, x => x, StringComparer.OrdinalIgnoreCase);
    }

    public string OwnerType { get; }
    public string OwnerId { get; }
    public string Scenario { get; }
    public string KeyRateBucket { get; }

    public double? this[string key]
    {
        get => _points.TryGetValue(key, out var p) ? p.Amount : null;
        set
        {
            // An existing cell is deleted from both the source collection and the dictionary when
            // cleared, and is otherwise updated in place.
            if (_points.TryGetValue(key, out var p))
            {
                if (!value.HasValue)
                {
                    _source.Remove(p);
                    _points.Remove(key);
                }
                else
                {
                    p.Amount = value.Value;
                }
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
                return;
            }

            // Clearing a cell that has no cashflow is a no-op.
            if (!value.HasValue)
            {
                return;
            }

            var c = new ExplicitCashflowInput
            {
                OwnerType = OwnerType,
                OwnerId = OwnerId,
                Scenario = Scenario,
                KeyRateBucket = KeyRateBucket,
                Amount = value.Value
            };
            // A key that parses as neither a date nor a time leaves the new cashflow's PaymentDate
            // and TimeYears at their defaults.
            ApplyTimeKey(c, key);
            _source.Add(c);
            _points[key] = c;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }

    /// <summary>
    /// A payment date takes precedence over TimeYears and is written as yyyyMMdd after "D_".
    /// Otherwise the key is the time in years, so 1.5 gives "T_1.5".
    /// </summary>
    public static string TimeKey(ExplicitCashflowInput x) =>
        x.PaymentDate.HasValue
        ? $"D_{x.PaymentDate.Value:yyyyMMdd}"
        : "T_" + x.TimeYears.ToString("0.########", CultureInfo.InvariantCulture);
    /// <summary>
    /// "T_2.5" sorts at 2.5. Date keys convert to years using 365.25-day years, and dates before
    /// the valuation date clamp to 0. Keys that parse as neither sort last.
    /// </summary>
    public static double SortTimeKey(string key, DateTime valuationDate)
    {
        if (key.StartsWith("T_", StringComparison.OrdinalIgnoreCase)
            && double.TryParse(key[2..], NumberStyles.Any, CultureInfo.InvariantCulture, out var years)) return years;
        if (key.StartsWith("D_", StringComparison.OrdinalIgnoreCase)
            && DateTime.TryParseExact(key[2..], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return Math.Max(0d, (date.Date - valuationDate.Date).TotalDays / 365.25);
        return double.MaxValue;
    }
    public static string DisplayTimeKey(string key)
    {
        if (key.StartsWith("D_", StringComparison.OrdinalIgnoreCase) && DateTime.TryParseExact(key[2..], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (key.StartsWith("T_", StringComparison.OrdinalIgnoreCase)
            && double.TryParse(key[2..], NumberStyles.Any, CultureInfo.InvariantCulture, out var years)) return FormatTimeYears(years);
        return key;
    }
    /// <summary>
    /// Whole months print as months and years: 0.25 gives 3 months, "3M", and 1.5 gives 18 months,
    /// "1Y6M". A value of 0.3 is 3.6 months, which fails the 0.00001-month tolerance and falls back
    /// to "0.3Y".
    /// </summary>
    public static string FormatTimeYears(double timeYears)
    {
        var months = timeYears * 12d;
        var rounded = (int)Math.Round(months);
        if (Math.Abs(months - rounded) < 0.00001d)
        {
            if (rounded == 0) return "0M";
            if (rounded < 12) return $"{rounded}M";
            var years = rounded / 12;
            var remainder = rounded % 12;
            return remainder == 0 ? $"{years}Y" : $"{years}Y{remainder}M";
        }
        return $"{timeYears:0.###}Y";
    }

    private static void ApplyTimeKey(ExplicitCashflowInput x, string key)
    {
        if (key.StartsWith("D_", StringComparison.OrdinalIgnoreCase)
            && DateTime.TryParseExact(key[2..], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            x.PaymentDate = date;
            // TimeYears is reset because TimeKey ignores it whenever a date is present.
            x.TimeYears = 0d;
        }
        else if (key.StartsWith("T_", StringComparison.OrdinalIgnoreCase)
                 && double.TryParse(key[2..], NumberStyles.Any, CultureInfo.InvariantCulture, out var years))
        {
            x.TimeYears = years;
            x.PaymentDate = null;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed class OtherScrSeriesMatrixRow : INotifyPropertyChanged
{
    private readonly ObservableCollection<OtherScrInput> _source;
    private readonly Dictionary<string, OtherScrInput> _fields;

    public OtherScrSeriesMatrixRow(
        ObservableCollection<OtherScrInput> source,
        Regime regime,
        string module,
        string group,
        string item,
        IEnumerable<OtherScrInput> fields)
    {
        _source = source;
        Regime = regime;
        Module = module;
        Group = group;
        ItemName = item;
        // Field names must be unique within the input, ignoring case, or ToDictionary throws.
        _fields = fields.ToDictionary(x => x.Field, x => x, StringComparer.OrdinalIgnoreCase);
    }

    public Regime Regime { get; }
    public string Module { get; }
    public string Group { get; }
    public string ItemName { get; }

    public string this[string field]
    {
        // Text takes priority. The number is shown only when TextValue is blank.
        get => _fields.TryGetValue(field, out var x)
               ? (string.IsNullOrWhiteSpace(x.TextValue) ? x.Value.ToString("0.########", CultureInfo.InvariantCulture) : x.TextValue)
               : string.Empty;
        set
        {
            // Writing to an unknown field always appends a new input to the source collection,
            // even when the value written is empty or null.
            if (!_fields.TryGetValue(field, out var x))
            {
                x = new OtherScrInput
                {
                    Regime = Regime,
                    Module = Module,
                    Group = Group,
                    Item = ItemName,
                    Field = field
                };
                _source.Add(x);
                _fields[field] = x;
            }
            // The invariant culture is tried first without thousands separators, so "1.5" parses
            // as 1.5. If that fails, the current culture is tried, which accepts input such as a
            // comma decimal.
            if (double.TryParse(value, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var n) || double.TryParse(value, out n))
            {
                x.Value = n;
                // A successful number clears any earlier text so that the getter shows the number.
                x.TextValue = string.Empty;
            }
            else
            {
                // Non-numeric input keeps the previous Value and stores the text, with null
                // becoming empty.
                x.TextValue = value ?? string.Empty;
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed class InflationCurveSeriesMatrixRow : INotifyPropertyChanged
{
    private readonly Dictionary<string, InflationCurvePoint> _points;

    public InflationCurveSeriesMatrixRow(
        Regime regime,
        string currency,
        string indexType,
        string scenario,
        IEnumerable<InflationCurvePoint> points)
    {
        Regime = regime;
        Currency = currency;
        IndexType = indexType;
        Scenario = scenario;
        // The curve row's TenorKey is reused so that inflation columns use the same keys as
        // interest-rate curve columns.
        _points = points.ToDictionary(p => CurveSeriesMatrixRow.TenorKey(p.TenorYears), p => p,
            StringComparer.OrdinalIgnoreCase);
    }

    public Regime Regime { get; }
    public string Currency { get; }
    public string IndexType { get; }
    public string Scenario { get; }

    public double? this[string tenorKey]
    {
        get => _points.TryGetValue(tenorKey, out var p) ? p.Rate * 100d : null;
        set
        {
            // As with interest-rate curves, only existing tenors can be edited, and clearing a
            // cell is ignored.
            if (value.HasValue && _points.TryGetValue(tenorKey, out var p))
            {
                p.Rate = value.Value / 100d;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
