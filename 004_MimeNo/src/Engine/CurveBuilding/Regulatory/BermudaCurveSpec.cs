namespace MimeNo.Engine.CurveBuilding.Regulatory;

using MimeNo.Engine.CurveBuilding.Ics;

/// <summary>The extrapolation methods a Bermuda curve may ask for.</summary>
public static class BermudaExtrapolation
{
    public const string Bma = "BMA";
    public const string SmithWilson = "SmithWilson";
    public const string LinearForward = "LinearForward";

    public static IReadOnlyList<string> All { get; } = [Bma, SmithWilson, LinearForward];

    /// <summary>The canonical method name; an unknown one is an error.</summary>
    public static string Normalize(string text)
    {
        // "NSS" and an empty text are read as the BMA method.
        string key = new(string.IsNullOrWhiteSpace(text) ? string.Empty : text.Where(char.IsLetterOrDigit).ToArray());
        return key.ToUpperInvariant() switch
        {
            "BMA" or "NSS" or "NELSONSIEGELSVENSSON" or "BMANSS" or "" => Bma,
            "SMITHWILSON" or "SW" => SmithWilson,
            "LINEAR" or "LINEARFORWARD" => LinearForward,
            _ => throw new ModelException("EXTRAPOLATION", $"Extrapolation '{text}' is not {string.Join(", ", All)}.", "Bermuda"),
        };
    }
}

/// <summary>
/// One row of the Bermuda sheet: the currency, which curves and tables, and the declared parameters.
/// </summary>
public sealed class BermudaCurveSpec
{
    public string Currency { get; set; } = string.Empty;
    public string MarketCurveId { get; set; } = string.Empty;
    public string GovernmentCurveId { get; set; } = string.Empty;
    /// <summary>
    /// The default of 0.35 is a share, not basis points.
    /// </summary>
    public double UncertaintyMargin { get; set; } = 0.35;
    public double LaMaxYears { get; set; } = 15.0;

    /// <summary>The credit risk adjustment in basis points.</summary>
    public double CraBps { get; set; }
    public double? Ufr { get; set; }
    public double? Alpha { get; set; }

    /// <summary>
    /// The shock fields below are in basis points; ShockTableId names a table of rows by maturity.
    /// </summary>
    public string ShockMethod { get; set; } = "Parallel";
    /// <summary>The upward shock in basis points.</summary>
    public double UpBps { get; set; } = 100;
    /// <summary>The downward shock in basis points.</summary>
    public double DownBps { get; set; } = 100;
    public string ShockTableId { get; set; } = string.Empty;

    public string SpreadTableId { get; set; } = string.Empty;
    public string DefaultCostTableId { get; set; } = string.Empty;
    public string WeightSetId { get; set; } = string.Empty;
    public string Extrapolation { get; set; } = BermudaExtrapolation.Bma;
    public double LlpYears { get; set; } = 30.0;
    public double ConvergenceYears { get; set; } = 60.0;
    /// <summary>
    /// The tolerance is in basis points, so 1.0 means 0.01%.
    /// </summary>
    public double ConvergenceToleranceBps { get; set; } = 1.0;
    public double MaxMaturityYears { get; set; } = 100.0;
    public string Source { get; set; } = string.Empty;
}
