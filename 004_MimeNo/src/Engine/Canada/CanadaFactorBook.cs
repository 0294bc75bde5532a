using MimeNo.Models;

// The Canada factor book: one record per regulatory parameter a calculator uses, carrying the value the engine applied, the built-in
// value, whether the user overrode it, and where it came from, so every note the engine writes can cite it.
// A factor with no override takes the built-in value the calculator passes in.
namespace MimeNo.Engine.Canada;

/// <summary>One value a calculator applied, with whether the user overrode it and the reference that a note can cite.</summary>
public sealed record CanadaFactor(string Key, double Value, double BuiltIn, bool Overridden, string Source, string Citation);

/// <summary>
/// The factors one run uses, resolving each key through the user's factor overrides and recording which values were overridden.
/// A key with no override falls back to the built-in factor the calculator supplies.
/// </summary>
/// <remarks>
/// Constructed with the guideline name and the factor overrides.  <see cref="UnusedOverrides"/> lists the overrides no engine read,
/// so a key that does not exist is reported rather than silently ignored.
/// </remarks>
public sealed class CanadaFactorBook
{
    /// <summary>
    /// Keys compare ignoring case and trimmed, so " ABC" and "abc" are one override; a later
    /// duplicate replaces an earlier one.
    /// </summary>
    private readonly Dictionary<string, CanadaFactorOverrideInput> _overrides;
    private readonly string _guideline;
    /// <summary>
    /// The register of factors read; its first entry for a key is returned on every later request.
    /// </summary>
    private readonly Dictionary<string, CanadaFactor> _used = new(StringComparer.OrdinalIgnoreCase);

    public CanadaFactorBook(string guideline, IEnumerable<CanadaFactorOverrideInput> overrides)
    {
        _guideline = guideline;

        _overrides = new(StringComparer.OrdinalIgnoreCase);
        // An override with a blank key or a non-finite factor is dropped and never appears among
        // the unused overrides.
        foreach (var o in overrides ?? [])
            if (!string.IsNullOrWhiteSpace(o.FactorKey) && double.IsFinite(o.Factor))
                _overrides[o.FactorKey.Trim()] = o;
    }

    /// <summary>Override keys that matched no factor a calculator requested.</summary>
    public IEnumerable<string> UnusedOverrides
        => _overrides.Keys.Where(k => !_used.ContainsKey(k));

    /// <summary>Override keys that were applied but left without a reason.</summary>
    public IEnumerable<string> UsedWithoutReason
        => _overrides.Where(x => _used.ContainsKey(x.Key) && string.IsNullOrWhiteSpace(x.Value.Reason)).Select(x => x.Key);

    /// <summary>The message a user sees for an override that was applied without a reason.</summary>
    public static string NoReasonMessage(string key)
        => $"Factor override '{key}' is applied without a reason. Give one on the Regulatory parameters page or in the Reason column of the Factor Overrides section: it is reported with the results.";

    /// <summary>
    /// Unordered; UsedFactors gives the stable order by key.
    /// </summary>
    public IReadOnlyCollection<CanadaFactor> Used => _used.Values;

    /// <summary>Whether an override exists for this factor key.</summary>
    public bool HasOverride(string key) => _overrides.ContainsKey(key);

    /// <summary>The factors this run applied, ordered by key, recorded on the response so the engine's own note citations can be checked.</summary>
    public List<CanadaFactorUsed> UsedFactors()
        => _used.Values
            .OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .Select(x => new CanadaFactorUsed
            {
                FactorKey = x.Key,
                Applied   = x.Value,
                BuiltIn   = x.BuiltIn,
                Overridden = x.Overridden,
                Citation  = x.Citation,
                Source    = x.Source
            })
            .ToList();

    /// <summary>Returns one factor, applying and recording its override, so the engine's citations and the list of
    /// factors used read off one register.</summary>
    public CanadaFactor Get(string key, double builtIn, string citation)
    {
        // A repeat request returns the first recorded factor, so a different built-in or citation
        // passed later is ignored and every note of the run cites one value.
        if (_used.TryGetValue(key, out var already))
            return already;

        CanadaFactor factor;

        // An override replaces the value but keeps the built-in, so the response shows both.
        if (_overrides.TryGetValue(key, out var over))
            factor = new(key, over.Factor, builtIn, true,
                string.IsNullOrWhiteSpace(over.Reason)
                    ? $"{_guideline} tab, Factor Overrides, {key}"
                    : $"{_guideline} tab, Factor Overrides, {key} ({over.Reason.Trim()})", citation);
        else
            factor = new(key, builtIn, builtIn, false, $"Built-in {_guideline} factor {key}", citation);

        // Recording the key here is what marks its override as used.
        _used[key] = factor;
        return factor;
    }

    public double Value(string key, double builtIn, string citation) => Get(key, builtIn, citation).Value;
}
