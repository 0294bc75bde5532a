using System.Globalization;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>What the workbook's regime switches amount to while large-book mode is waiting:
/// which regimes end up calculated, which would have been but are waiting for a click, and which
/// the workbook switches off.</summary>
public sealed record RegimeDefaultOutcome(
    IReadOnlyList<RegimeOverlay> FromWorkbook,
    IReadOnlyList<RegimeOverlay> FromDefaults,
    IReadOnlyList<RegimeOverlay> Waiting,
    int Positions,
    int LargeBookPositions)
{
    /// <summary>True when the workbook is too big to calculate straight away.</summary>
    public bool IsLargeBook => LargeBookPositions > 0 && Positions > LargeBookPositions;

    /// <summary>Regimes named by the default regimes that this workbook cannot support at all — other
    /// than the workbook switching one off, which is a choice rather than a limitation. Switching
    /// one of these on through the picker fails no matter what the workbook asks for first, so it
    /// belongs in the plain-language summary instead of in an error message two clicks later.</summary>
    public IReadOnlyList<RegimeOverlay> NotCalculated { get; init; } = [];

    /// <summary>Why <see cref="NotCalculated"/> cannot be calculated, in the words the UI shows.</summary>
    public string NotCalculatedReason { get; init; } = string.Empty;

    /// <summary>The outcome as one readable line, for the page and for the picker to explain what it was given.</summary>
    public string Describe(RegulatoryCalculationSettings calculated)
    {
        // Order follows the policy's switch list, not the order of FromWorkbook or FromDefaults,
        // so the calculated list reads the same for every workbook.
        var ran = RegimeDefaultPolicy.Switches
            .Where(x => RegimeDefaultPolicy.Get(calculated, x.Overlay))
            .Select(x => x.Overlay)
            .ToList();

        // An empty list gives a fixed sentence instead of an empty label list.
        var text = ran.Count == 0
            ? "No regime is calculated."
            : $"Regimes calculated: {RegimeDefaultPolicy.Labels(ran)}.";

        // Only regimes that actually ran are credited to a source; a regime named by the workbook
        // but not calculated is left out of both lists.
        var fromWorkbook = FromWorkbook.Where(ran.Contains).ToList();
        var fromDefaults = FromDefaults.Where(ran.Contains).ToList();
        // When only the workbook turned regimes on, nothing is added, because the first sentence
        // already lists them.
        if (fromWorkbook.Count > 0 && fromDefaults.Count > 0)
            text += $" {RegimeDefaultPolicy.Labels(fromWorkbook)} switched on by the workbook, {RegimeDefaultPolicy.Labels(fromDefaults)} by the default regimes.";
        else if (fromDefaults.Count > 0)
            text += " The workbook does not switch these regimes on or off, so the default regimes apply.";

        // Positions is formatted with the invariant culture so the figure reads the same on every
        // machine, e.g. 12345 becomes "12,345".
        if (Waiting.Count > 0)
            text += $" Waiting because the workbook is large ({Positions.ToString("N0", CultureInfo.InvariantCulture)} positions): {RegimeDefaultPolicy.Labels(Waiting)} — choose Calculate now on the Overview page, or tick them one by one.";

        // The reason is trimmed and stripped of trailing full stops before one is added, so "Too
        // few positions." does not end in two dots.
        if (NotCalculated.Count > 0)
            text += $" {RegimeDefaultPolicy.Labels(NotCalculated)} (from the default regimes) could not be calculated for this workbook and {(NotCalculated.Count == 1 ? "is" : "are")} off: {NotCalculatedReason.Trim().TrimEnd('.')}.";

        return text;
    }
}

/// <summary>Which regimes calculate by default.</summary>
/// <remarks>
/// When a workbook's regime switches cannot be read, nothing is decided until here: from the app's
/// regime defaults, or — for a large book — from the defaults but left waiting for everything to
/// load. When the switches were read, they always answer.
/// </remarks>
public sealed class RegimeDefaults
{
    /// <summary>Positions count above which a book is "large" and regimes wait for everything.</summary>
    public const int DefaultLargeBookPositions = 2000;

    /// <summary>The built-in defaults.</summary>
    public static RegimeDefaults BuiltIn() => new();

    /// <summary>The defaults, as the same regime switches a workbook uses.</summary>
    public RegulatoryCalculationSettings Regimes { get; set; } = new();

    /// <summary>Above this, a book is large: automatic calculation is skipped and regimes wait.</summary>
    public int LargeBookPositions { get; set; } = DefaultLargeBookPositions;
}
