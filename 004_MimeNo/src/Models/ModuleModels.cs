namespace MimeNo.Models;

/// <summary>
/// One manually or automatically calculated module/sub-module charge. The model reconciles
/// these rows to the configured aggregation rather than asking the user for redundant totals.
/// </summary>
public sealed class IcsRiskChargeInput
{
    public string Module { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "Total", so a row with no sub-module names the module total.
    /// </summary>
    public string SubModule { get; set; } = "Total";
    public string Portfolio { get; set; } = string.Empty;
    /// <summary>
    /// Amount is a plain double, so a missing charge cannot be told apart from zero. Use IsComplete
    /// to flag a row whose amount is not final.
    /// </summary>
    public double Amount { get; set; }
    /// <summary>
    /// Defaults to true, so a row counts as complete unless the input marks it otherwise.
    /// </summary>
    public bool IsComplete { get; set; } = true;
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// Prescribed operational-risk charge inputs.
/// </summary>
public sealed class IcsOperationalRiskInput
{
    public double NonLifeGrossWrittenPremiumCurrent { get; set; }
    public double NonLifeGrossWrittenPremiumPrior { get; set; }
    public double NonLifeGrossCurrentEstimate { get; set; }
    public double LifeRiskGrossWrittenPremiumCurrent { get; set; }
    public double LifeRiskGrossWrittenPremiumPrior { get; set; }
    public double LifeRiskGrossCurrentEstimate { get; set; }
    public double LifeNonRiskGrossCurrentEstimate { get; set; }
    /// <summary>
    /// Defaults to "Total" when no region breakdown is supplied.
    /// </summary>
    public string Region { get; set; } = "Total";
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

/// <summary>Gross or mitigated capital resource before SCR-only deductions are separated.</summary>
public sealed class IcsCapitalResourceInput
{
    public string Name { get; set; } = string.Empty;
    public double EligibleAmount { get; set; }
    /// <summary>
    /// Marks the row as a deduction. EligibleAmount carries no sign convention of its own here.
    /// </summary>
    public bool IsDeduction { get; set; }
    public string Tier { get; set; } = string.Empty;
    /// <summary>Explicit §4 valuation-of-assets basis for asset resources; liabilities remain unit-based.</summary>
    public bool? InMavNetAssets { get; set; }
    /// <summary>Liability-offset capital whose amount is already the residual net-asset match.</summary>
    public bool MavNetAssetsResidual { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// Consolidated Annex balance antecedent. MAV assets feed the §4 valuation of assets; the current estimate
/// feeds BEL (including "other benefits and expenses") and Opening BSCR. Neither branch is netted.
/// </summary>
public sealed class IcsBalanceSheetInput
{
    public string Scope { get; set; } = "Consolidated IAIG";
    public double MavAssets { get; set; }
    public double CurrentEstimate { get; set; }
    public double OtherLiabilities { get; set; }
    /// <summary>Use the app's UPR / best-estimate-claims calculations as operational BSCR antecedents.</summary>
    public bool UseCalculatedValues { get; set; }
    /// <summary>
    /// Defaults to true, unlike the insurance inputs, which default to incomplete.
    /// </summary>
    public bool IsComplete { get; set; } = true;
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

public sealed class IcsCurrencyStressInput
{
    public string ReportingCurrency { get; set; } = string.Empty;
    public string ForeignCurrency { get; set; } = string.Empty;
    public double Stress { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}
