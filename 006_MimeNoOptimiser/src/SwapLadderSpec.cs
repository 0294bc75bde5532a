namespace MimeNo.Optimiser;

/// <summary>One row of the SWAPS sheet: an interest-rate swap the optimiser is permitted to put on.</summary>
public sealed record SwapLadderSpec(string Id, bool Enabled, string Type, int FirstPeriod, int LastPeriod,
    bool IncludeReverse, string AnchorCurrency, string OtherCurrency, string AnchorCurveId, string OtherCurveId,
    string InflationCurveId, int IndexLagMonths, double? FixedRate, double AnchorSpreadBp, double OtherSpreadBp,
    double MaximumNotional, double FeeBp, string UpfrontMode, string Description, int ExcelRow = 0);
