namespace MimeNo.Models;

/// <summary>
/// One company-entity input: its key, kind, applicable formulas, meaning and the
/// getter/setter of the matching value on <see cref="NaicEntityInput"/>.
/// </summary>
public sealed record NaicEntityItem(
    string Key,
    NaicEntityItemKind Kind,
    string AppliesTo,
    string Meaning,
    Func<NaicEntityInput, double?> Get,
    Action<NaicEntityInput, double?> Set);

/// <summary>
/// The catalogue of company inputs that can be read and written by key on
/// <see cref="NaicEntityInput"/>.
/// </summary>
public static class NaicEntityItems
{
    /// <summary>Formula-set value of the <c>AppliesTo</c> for formulas in every set.</summary>
    public const string AllFormulas = "All";
    /// <summary>Formula-set value of the <c>AppliesTo</c> for Life formulas.</summary>
    public const string Life = "Life";
    /// <summary>Formula-set value of the <c>AppliesTo</c> for P&amp;C formulas.</summary>
    public const string PropertyCasualty = "P&C";
    /// <summary>Formula-set value of the <c>AppliesTo</c> for Health formulas.</summary>
    public const string Health = "Health";
    /// <summary>
    /// The largest sensible value of an assumption that is a rate.
    /// </summary>
    public static double MaximumRate(string key) =>
        string.Equals(key, nameof(NaicEntityInput.HealthLossRatio), StringComparison.Ordinal) ? 3 :
        string.Equals(key, nameof(NaicEntityInput.PcExpenseRatio), StringComparison.Ordinal) ? 4 : 1;

    /// <summary>Single source of truth for item metadata and getter/setter.</summary>
    public static readonly IReadOnlyList<NaicEntityItem> All =
    [
        // ---- Admitted assets and liabilities that aren't asset/liability rows --------
        new(nameof(NaicEntityInput.OtherAdmittedAssets), NaicEntityItemKind.Amount, AllFormulas, "Admitted assets that are not rows on the Assets tab (premiums due, accrued investment income, EDP equipment). No RBC charge.", x => x.OtherAdmittedAssets, (x, v) => x.OtherAdmittedAssets = v ?? 0),
        new(nameof(NaicEntityInput.ReinsuranceRecoverables), NaicEntityItemKind.Amount, AllFormulas, "Amounts recoverable from reinsurers that are not rows on the Assets tab; charged at the reinsurance credit-risk factor.", x => x.ReinsuranceRecoverables, (x, v) => x.ReinsuranceRecoverables = v ?? 0),
        new(nameof(NaicEntityInput.OtherReceivables), NaicEntityItemKind.Amount, AllFormulas, "Other admitted receivables that are not rows on the Assets tab. P&C and Health charge them at the receivables factor; Life has no C-1 charge on them.", x => x.OtherReceivables, (x, v) => x.OtherReceivables = v ?? 0),
        new(nameof(NaicEntityInput.AdmittedDeferredTaxAsset), NaicEntityItemKind.Amount, AllFormulas, "Admitted net deferred tax asset (SSAP No. 101). Deducted in the ex-DTA sensitivity.", x => x.AdmittedDeferredTaxAsset, (x, v) => x.AdmittedDeferredTaxAsset = v ?? 0),
        new(nameof(NaicEntityInput.DeferredTaxLiability), NaicEntityItemKind.Amount, AllFormulas, "Net deferred tax liability carried on the statutory balance sheet.", x => x.DeferredTaxLiability, (x, v) => x.DeferredTaxLiability = v ?? 0),
        new(nameof(NaicEntityInput.OtherStatutoryLiabilities), NaicEntityItemKind.Amount, AllFormulas, "Statutory liabilities that are not rows on the Liabilities tab (accrued expenses, payables, remittances).", x => x.OtherStatutoryLiabilities, (x, v) => x.OtherStatutoryLiabilities = v ?? 0),

        // ---- Life balance-sheet reserves --------------------------------------------
        new(nameof(NaicEntityInput.AssetValuationReserve), NaicEntityItemKind.Amount, "Life", "Asset valuation reserve (AVR). Added back to TAC less the part used in asset adequacy testing.", x => x.AssetValuationReserve, (x, v) => x.AssetValuationReserve = v ?? 0),
        new(nameof(NaicEntityInput.AvrUsedInAssetAdequacy), NaicEntityItemKind.Amount, "Life", "Part of the AVR used in asset adequacy analysis (excluded from TAC).", x => x.AvrUsedInAssetAdequacy, (x, v) => x.AvrUsedInAssetAdequacy = v ?? 0),
        new(nameof(NaicEntityInput.InterestMaintenanceReserve), NaicEntityItemKind.SignedAmount, "Life", "Interest maintenance reserve (IMR) liability. Enter a disallowed negative IMR as a negative amount.", x => x.InterestMaintenanceReserve, (x, v) => x.InterestMaintenanceReserve = v ?? 0),
        new(nameof(NaicEntityInput.PolicyholderDividendLiability), NaicEntityItemKind.Amount, "Life", "Dividends apportioned for payment to policyholders; added back to TAC at the dividend-liability credit.", x => x.PolicyholderDividendLiability, (x, v) => x.PolicyholderDividendLiability = v ?? 0),
        new(nameof(NaicEntityInput.SurplusNotes), NaicEntityItemKind.Amount, AllFormulas, "Surplus notes included in capital and surplus.", x => x.SurplusNotes, (x, v) => x.SurplusNotes = v ?? 0),
        new(nameof(NaicEntityInput.CapitalNotes), NaicEntityItemKind.Amount, AllFormulas, "Qualifying capital notes before the TAC limitation.", x => x.CapitalNotes, (x, v) => x.CapitalNotes = v ?? 0),

        // ---- Reserve, valuation and surplus adjustments -----------------------------
        new(nameof(NaicEntityInput.HedgingFairValueAdjustment), NaicEntityItemKind.Amount, "Life", "Fair-value adjustment for qualifying hedges reported under SSAP No. 108 (deducted from TAC).", x => x.HedgingFairValueAdjustment, (x, v) => x.HedgingFairValueAdjustment = v ?? 0),
        new(nameof(NaicEntityInput.ReinsuranceRbcShortfall), NaicEntityItemKind.Amount, "Life", "RBC shortfall of reinsurance ceded to affiliated captives (deducted from TAC).", x => x.ReinsuranceRbcShortfall, (x, v) => x.ReinsuranceRbcShortfall = v ?? 0),
        new(nameof(NaicEntityInput.NonTabularDiscount), NaicEntityItemKind.Amount, AllFormulas, "Non-tabular discount on loss reserves (deducted from TAC).", x => x.NonTabularDiscount, (x, v) => x.NonTabularDiscount = v ?? 0),
        new(nameof(NaicEntityInput.MedicalTabularDiscount), NaicEntityItemKind.Amount, $"{PropertyCasualty}, {Health}", "Tabular discount on medical loss reserves (deducted from TAC).", x => x.MedicalTabularDiscount, (x, v) => x.MedicalTabularDiscount = v ?? 0),
        new(nameof(NaicEntityInput.SubsidiaryAssetValuationReserve), NaicEntityItemKind.Amount, AllFormulas, "AVR of insurance subsidiaries (added to TAC).", x => x.SubsidiaryAssetValuationReserve, (x, v) => x.SubsidiaryAssetValuationReserve = v ?? 0),
        new(nameof(NaicEntityInput.SubsidiaryDividendLiability), NaicEntityItemKind.Amount, AllFormulas, "Dividend liability of insurance subsidiaries (added to TAC at the dividend credit).", x => x.SubsidiaryDividendLiability, (x, v) => x.SubsidiaryDividendLiability = v ?? 0),
        new(nameof(NaicEntityInput.SubsidiaryDeferredTaxAsset), NaicEntityItemKind.Amount, AllFormulas, "Admitted DTA of insurance subsidiaries (ex-DTA sensitivity).", x => x.SubsidiaryDeferredTaxAsset, (x, v) => x.SubsidiaryDeferredTaxAsset = v ?? 0),
        new(nameof(NaicEntityInput.SubsidiaryDeferredTaxLiability), NaicEntityItemKind.Amount, AllFormulas, "DTL of insurance subsidiaries (ex-DTA sensitivity).", x => x.SubsidiaryDeferredTaxLiability, (x, v) => x.SubsidiaryDeferredTaxLiability = v ?? 0),

        // ---- Component-risk amounts, entered directly rather than derived from lines -
        new(nameof(NaicEntityInput.MarketRiskC3c), NaicEntityItemKind.Amount, "Life", "C-3c market risk from the company's variable-annuity / index-product calculation; 0 when none.", x => x.MarketRiskC3c, (x, v) => x.MarketRiskC3c = v ?? 0),
        new(nameof(NaicEntityInput.CatastropheRisk), NaicEntityItemKind.Amount, PropertyCasualty, "Rcat from PR027 (earthquake, hurricane, wildfire and severe convective storm) from the company's cat model.", x => x.CatastropheRisk, (x, v) => x.CatastropheRisk = v ?? 0),
        new(nameof(NaicEntityInput.PrimarySecurityShortfall), NaicEntityItemKind.Amount, "Life", "Primary-security shortfall for XXX/AXXX captive reinsurance (added to RBC at the LR031 multiplier).", x => x.PrimarySecurityShortfall, (x, v) => x.PrimarySecurityShortfall = v ?? 0),
        new(nameof(NaicEntityInput.SubsidiaryOperationalRiskOffset), NaicEntityItemKind.Amount, AllFormulas, "Operational-risk (C-4a / business risk) already held by insurance subsidiaries; offsets the operational-risk add-on.", x => x.SubsidiaryOperationalRiskOffset, (x, v) => x.SubsidiaryOperationalRiskOffset = v ?? 0),

        // ---- Assumptions with documented defaults -----------------------------------
        new(nameof(NaicEntityInput.FederalTaxRate), NaicEntityItemKind.Rate, Life, "Federal income tax rate for the LR030 tax effect. Blank = 21%.", x => x.FederalTaxRate, (x, v) => x.FederalTaxRate = v ?? 0.21),
        new(nameof(NaicEntityInput.ReserveMarginOverBel), NaicEntityItemKind.Rate, AllFormulas, "Where NAIC_StatutoryReserve is blank, statutory reserve = BEL x (1 + this margin). Blank = 0%.", x => x.ReserveMarginOverBel, (x, v) => x.ReserveMarginOverBel = v ?? 0),
        new(nameof(NaicEntityInput.AssetAdequacyOpinion), NaicEntityItemKind.Boolean, Life, "TRUE when a qualifying asset adequacy opinion supports the C-3a factors. Blank = TRUE.", x => x.AssetAdequacyOpinion ? 1 : 0, (x, v) => x.AssetAdequacyOpinion = !v.HasValue || v.Value != 0),
        new(nameof(NaicEntityInput.PublicCommonStockFactor), NaicEntityItemKind.Rate, Life, "Life public common stock factor (22.5%-45% from the company's beta). Blank = 30%.", x => x.PublicCommonStockFactor, (x, v) => x.PublicCommonStockFactor = v ?? 0.30),
        new(nameof(NaicEntityInput.HealthLossRatio), NaicEntityItemKind.Rate, $"{Life}, {Health}", "Incurred claims / earned premium used to estimate health claims from NAIC_AnnualPremium. Blank = 80%.", x => x.HealthLossRatio, (x, v) => x.HealthLossRatio = v ?? 0.80),
        new(nameof(NaicEntityInput.PcExpenseRatio), NaicEntityItemKind.Rate, PropertyCasualty, "Company underwriting expense ratio where the P&C Line Experience section is blank. Blank = 30%.", x => x.PcExpenseRatio, (x, v) => x.PcExpenseRatio = v ?? 0.30),

        // ---- TAC/ACL trend test and reconciliation ----------------------------------
        new(nameof(NaicEntityInput.FirstPriorYearTotalAdjustedCapital), NaicEntityItemKind.OptionalAmount, Life, "Prior-year TAC for the LR035 trend test. Blank = trend test not applied.", x => x.FirstPriorYearTotalAdjustedCapital, (x, v) => x.FirstPriorYearTotalAdjustedCapital = v),
        new(nameof(NaicEntityInput.FirstPriorYearAuthorizedControlLevelRbc), NaicEntityItemKind.OptionalAmount, Life, "Prior-year ACL RBC for the LR035 trend test.", x => x.FirstPriorYearAuthorizedControlLevelRbc, (x, v) => x.FirstPriorYearAuthorizedControlLevelRbc = v),
        new(nameof(NaicEntityInput.ThirdPriorYearTotalAdjustedCapital), NaicEntityItemKind.OptionalAmount, Life, "TAC three years ago for the LR035 trend test.", x => x.ThirdPriorYearTotalAdjustedCapital, (x, v) => x.ThirdPriorYearTotalAdjustedCapital = v),
        new(nameof(NaicEntityInput.ThirdPriorYearAuthorizedControlLevelRbc), NaicEntityItemKind.OptionalAmount, Life, "ACL RBC three years ago for the LR035 trend test.", x => x.ThirdPriorYearAuthorizedControlLevelRbc, (x, v) => x.ThirdPriorYearAuthorizedControlLevelRbc = v),
        new(nameof(NaicEntityInput.ExpectedAuthorizedControlLevelRbc), NaicEntityItemKind.OptionalAmount, AllFormulas, "Optional: ACL RBC from the filed RBC report, to reconcile the calculated result.", x => x.ExpectedAuthorizedControlLevelRbc, (x, v) => x.ExpectedAuthorizedControlLevelRbc = v),
        new(nameof(NaicEntityInput.ExpectedTotalAdjustedCapital), NaicEntityItemKind.OptionalAmount, AllFormulas, "Optional: TAC from the filed RBC report, to reconcile the calculated result.", x => x.ExpectedTotalAdjustedCapital, (x, v) => x.ExpectedTotalAdjustedCapital = v),
        new(nameof(NaicEntityInput.ReconciliationTolerance), NaicEntityItemKind.Amount, AllFormulas, "Tolerance for the optional reconciliation, in reporting currency. Blank = 1.", x => x.ReconciliationTolerance, (x, v) => x.ReconciliationTolerance = v ?? 1)
    ];

    /// <summary>
    /// Static fields are initialized in the order they are written, so this must stay below All; if
    /// it moved above, All would still be null here and the type initializer would throw.
    /// ToDictionary also throws on a duplicate, so two keys that match once case and punctuation
    /// are ignored, such as "PcExpenseRatio" and "PC_ExpenseRatio", would make every use of
    /// NaicEntityItems fail.
    /// </summary>
    private static readonly Dictionary<string, NaicEntityItem> ByKey = All.ToDictionary(x => Normalize(x.Key), StringComparer.OrdinalIgnoreCase);

    /// <summary>Looks up an item by key, ignoring case and characters that are not letters or digits.</summary>
    public static bool TryFind(string key, out NaicEntityItem item)
        => ByKey.TryGetValue(Normalize(key), out item!);

    /// <summary>
    /// This keeps only letters and digits, so "federal_tax rate" and "Federal-Tax-Rate" both become
    /// a key that matches FederalTaxRate under the dictionary's case-insensitive comparer. A null
    /// key is treated as an empty string, so TryFind does not throw on null. char.IsLetterOrDigit
    /// follows Unicode, so accented letters and non-Latin digits are kept.
    /// </summary>
    private static string Normalize(string key) => new((key ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
}

/// <summary>
/// A Health factor supplied by row.
/// </summary>
public sealed class NaicHealthFactorInput
{
    /// <summary>The factor set identifier.</summary>
    public string FactorPackId { get; set; } = string.Empty;
    /// <summary>The formula the factor belongs to (defaults to <see cref="NaicRbcFormulaType.Health"/>).</summary>
    public NaicRbcFormulaType FormulaType { get; set; } = NaicRbcFormulaType.Health;
    /// <summary>The factor year (defaults to 2025).</summary>
    public int FormulaYear { get; set; } = 2025;
    /// <summary>The stable factor key.</summary>
    public string FactorKey { get; set; } = string.Empty;
    /// <summary>The schedule the factor applies to.</summary>
    public string ScheduleCode { get; set; } = string.Empty;
    /// <summary>The statement line the factor applies to.</summary>
    public string StatementLine { get; set; } = string.Empty;
    /// <summary>The factor value.</summary>
    public double Factor { get; set; }
    /// <summary>Whether the factor is used.</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>The source of the factor.</summary>
    public string Source { get; set; } = string.Empty;
    /// <summary>An optional note.</summary>
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// A Health component line supplied by row.
/// </summary>
public sealed class NaicHealthComponentLineInput
{
    /// <summary>The explicit component line.</summary>
    public NaicHealthComponentLineType LineType { get; set; }
    /// <summary>The amount, or blank when not supplied.</summary>
    public double? Amount { get; set; }
    /// <summary>Stable line identifier.</summary>
    public string LineId { get; set; } = string.Empty;
    /// <summary>The schedule the amount comes from.</summary>
    public string ScheduleCode { get; set; } = string.Empty;
    /// <summary>The statement line the amount comes from.</summary>
    public string StatementLine { get; set; } = string.Empty;
    /// <summary>The source.</summary>
    public string Source { get; set; } = string.Empty;
    /// <summary>An optional note.</summary>
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// A component control total: reconciles a Health component to the company's filed
/// RBC report.
/// </summary>
public sealed class NaicHealthComponentControlInput
{
    /// <summary>Which component the control total is for.</summary>
    public NaicHealthRiskComponent RiskComponent { get; set; }
    /// <summary>The tolerance allowed when reconciling the component.</summary>
    public double Tolerance { get; set; } = 0.01;
    /// <summary>The company's total filed for the component, or blank when unavailable.</summary>
    public double? ExpectedAmount { get; set; }
    /// <summary>The source.</summary>
    public string Source { get; set; } = string.Empty;
    /// <summary>An optional note.</summary>
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// A single Health capital-and-surplus line supplied by row.
/// </summary>
public sealed class NaicHealthCapitalLineInput
{
    /// <summary>The explicit capital line.</summary>
    public NaicHealthCapitalLineType LineType { get; set; }
    /// <summary>The amount, or blank when not supplied.</summary>
    public double? Amount { get; set; }
    /// <summary>Stable line identifier.</summary>
    public string LineId { get; set; } = string.Empty;
    /// <summary>The statement line reference.</summary>
    public string StatementReference { get; set; } = string.Empty;
    /// <summary>The source.</summary>
    public string Source { get; set; } = string.Empty;
    /// <summary>An optional note.</summary>
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// Health-formula control inputs: the subsidiary C4a offset and the revenue and
/// deduction amounts.
/// </summary>
public sealed class NaicHealthFormulaInput
{
    /// <summary>The subsidiary offset to C4a.</summary>
    public double? SubsidiaryC4aOffset { get; set; }
    /// <summary>Total revenue.</summary>
    public double? TotalRevenue { get; set; }
    /// <summary>Underwriting deductions.</summary>
    public double? UnderwritingDeductions { get; set; }
    /// <summary>The source.</summary>
    public string Source { get; set; } = string.Empty;
    /// <summary>An optional note.</summary>
    public string Note { get; set; } = string.Empty;
}
