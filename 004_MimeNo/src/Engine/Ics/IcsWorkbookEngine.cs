/*
 * Provides the building blocks of an ICS capital calculation: correlation aggregation, selection
 * of supplied module charges, calibration stresses and factor tables, and conversion of failures
 * into coverage issues. IcsGovernedInputs picks the one global supplied row for a module, and
 * ApplyTotalOverride puts that row in place of a calculated module result. IcsCalibration2024
 * supplies the factors and correlation matrices that IcsAggregationCalculator and
 * IcsCalculationMath combine. Exceptions built by CoverageGap or InputGap carry an issue in
 * Exception.Data, and Failure reads it back later. Static fields initialise in textual order, so
 * the Securitisation table, which reuses rows of Corporate, must stay declared after Corporate.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Ics;

/// <summary>
/// Turns calculation failures into coverage issues and maps business area labels to the scope paths
/// they affect.
/// </summary>
internal static class IcsBusinessDiagnostics
{
    /// <summary>
    /// Both gap factories write the issue under this key and Failure reads it back, so the key must
    /// stay the same for all three.
    /// </summary>
    private const string ExceptionKey = "SCRCalculator.IcsCoverageDetail";

    /// <summary>
    /// Matching is exact and case-sensitive, so a label with different casing or spacing falls to
    /// the empty array.
    /// </summary>
    internal static string[] Scopes(string area)
    {
        return area switch
        {
            "Interest rate risk" => ["Market/InterestRate"],
            "NDSR" => ["Market/NdsrUp", "Market/NdsrDown"],
            "Equity risk" or "Equity rating" => ["Market/Equity", "Market/Concentration"],
            "Concentration risk" => ["Market/Concentration"],
            "Currency risk" => ["Market/Currency"],
            "Real estate liability scope" => ["Market/RealEstate"],
            "Market price scope" or "Market risk" => ["Market"],
            "Credit risk" or "Credit rating" => ["Credit", "Market/Concentration"],
            _ => []
        };
    }

    /// <summary>
    /// The advisory flag takes precedence over the code, and only the six listed codes count as
    /// coverage detail; any other code with advisory false needs action.
    /// </summary>
    internal static IcsIssuePurpose InterestPurpose(string code, bool advisory)
    {
        if (advisory) return IcsIssuePurpose.ModelNote;
        return code is "IR_FIXED_CASHFLOWS" or "IR_FLOATING_MODEL" or "IR_LEGACY_CURVES" or "IR_UNDERLYING_DELIVERY" or "IR_UNDERLYING_PROXY" or "IR_UNDERLYING_MODEL"
            ? IcsIssuePurpose.CoverageDetail
            : IcsIssuePurpose.ActionRequired;
    }

    /// <summary>
    /// Attaches a coverage-detail issue, so Failure keeps its code and short message instead of
    /// deriving them from the exception message.
    /// </summary>
    internal static InvalidOperationException CoverageGap(string message, string code, string shortMessage)
        => new(message) { Data = { [ExceptionKey] = new IcsCoverageIssue { Code = code, ShortMessage = shortMessage, Purpose = IcsIssuePurpose.CoverageDetail } } };

    /// <summary>
    /// Same as CoverageGap, but leaves Purpose at the model's default value rather than marking it
    /// as coverage detail.
    /// </summary>
    internal static InvalidOperationException InputGap(string message, string code, string shortMessage)
        => new(message) { Data = { [ExceptionKey] = new IcsCoverageIssue { Code = code, ShortMessage = shortMessage } } };

    /// <summary>
    /// When the exception carries no tagged issue, or something other than an issue under the key,
    /// the code becomes prefix plus message, the short message is compacted from the message, and
    /// the purpose is ActionRequired.
    /// </summary>
    internal static IcsCoverageIssue Failure(Exception error, string area, string id, string prefix)
    {
        var tagged = error.Data[ExceptionKey] as IcsCoverageIssue;
        return new IcsCoverageIssue
        {
            Area = area,
            RecordId = id,
            NativeScopes = Scopes(area),
            Message = error.Message,
            Code = tagged?.Code ?? prefix + error.Message,
            ShortMessage = tagged?.ShortMessage ?? BusinessNoticePresentation.Compact(error.Message),
            Purpose = tagged?.Purpose ?? IcsIssuePurpose.ActionRequired
        };
    }
}

/// <summary>
/// Shared maths for square-root correlation aggregation and for combining calculation statuses.
/// </summary>
public static class IcsCalculationMath
{
    /// <summary>correlation is C in sqrt(V' C V); negative entries of V count as zero.</summary>
    public static double Aggregate(IReadOnlyList<double> vector, double[,] correlation)
    {
        // The matrix must be square with one row and column per risk, otherwise the indexing below
        // would go out of range.
        if (correlation.GetLength(0) != vector.Count || correlation.GetLength(1) != vector.Count)
            throw new ArgumentException("The ICS correlation matrix dimensions must match the risk vector.", nameof(correlation));
        // For example, V = [3, 4] with the identity matrix gives √(9 + 16) = 5, and V = [-2, 4] is
        // treated as [0, 4] and gives 4.
        double sum = 0;
        for (int i = 0; i < vector.Count; i++)
            for (int j = 0; j < vector.Count; j++)
                sum += Math.Max(0, vector[i]) * Math.Max(0, vector[j]) * correlation[i, j];
        // The floor keeps Sqrt from returning NaN when negative correlations push the sum below
        // zero.
        return Math.Sqrt(Math.Max(0, sum));
    }

    /// <summary>
    /// Empty input or all NotCalculated gives NotCalculated, all Complete gives Complete, and any
    /// mix, such as Complete with NotCalculated, gives Partial.
    /// </summary>
    public static IcsCalculationStatus Combine(params IcsCalculationStatus[] statuses)
    {
        if (statuses.Length == 0 || statuses.All(x => x == IcsCalculationStatus.NotCalculated))
            return IcsCalculationStatus.NotCalculated;
        if (!statuses.All(x => x == IcsCalculationStatus.Complete))
            return IcsCalculationStatus.Partial;
        return IcsCalculationStatus.Complete;
    }
}

/// <summary>The ICS aggregations of the adopted 2024 standard: the interest rate risk across currencies
/// and the top level (Table 34) across life, non-life, catastrophe, market and credit.</summary>
public static class IcsAggregationCalculator
{
    /// <summary>Interest rate risk: the sum of the mean-reversion losses plus the level losses (the worse of
    /// up and down in each currency, floored at 0) with the currencies correlated at 75%, not below 0.</summary>
    public static double InterestRate(IReadOnlyList<double> meanReversion, IReadOnlyList<double> levelUp, IReadOnlyList<double> levelDown)
    {
        // This exception is not tagged, so Failure reports it as requiring action, with a code
        // built from the message.
        if (meanReversion.Concat(levelUp).Concat(levelDown).Any(x => !double.IsFinite(x)))
            throw new InvalidOperationException("ICS interest rate risk: a currency loss is non-finite; review the exposure sizes and pricing inputs.");
        // For example, level losses of 30 and 40 in two currencies give √(30² + 40² + 2 × 0.75 × 30 × 40) ≈ 63.7.
        var level = levelUp.Zip(levelDown, (up, down) => Math.Max(0, Math.Max(up, down))).ToArray();
        // Zip stops at the shorter list, so the currency count is that of the shorter of levelUp
        // and levelDown; up 30 and down -5 give 30, while up -3 and down -1 give 0.
        double sum = 0;
        for (int i = 0; i < level.Length; i++)
            for (int j = 0; j < level.Length; j++)
                sum += level[i] * level[j] * (i == j ? 1 : IcsCalibration2024.InterestCurrencyCorrelation);
        // Mean-reversion losses are added outside the square root without a per-currency floor;
        // only the total is floored, so a mean-reversion sum of -80 with a level part of 63.7
        // gives 0.
        return Math.Max(0, meanReversion.Sum() + Math.Sqrt(sum));
    }

    /// <summary>The Table 34 aggregation of life, non-life, catastrophe, market and credit risk.</summary>
    public static double TopLevel(double life, double nonLife, double catastrophe, double market, double credit)
        => IcsCalculationMath.Aggregate(new[] { life, nonLife, catastrophe, market, credit }, IcsCalibration2024.TopLevelCorrelation);
}

/// <summary>
/// Module names and a loose comparison that ignores case, spaces and punctuation.
/// </summary>
public static class IcsModuleKeys
{
    public const string Life = "Life", NonLife = "NonLife", Catastrophe = "Catastrophe";
    public const string Market = "Market", Credit = "Credit", Operational = "Operational";
    public const string NonInsurance = "NonInsurance", TaxEffect = "TaxEffect", Concentration = "Concentration", Equity = "Equity";

    /// <summary>
    /// For example, "non-life" and "NonLife" both normalise to "NONLIFE" and match; null normalises
    /// to the empty string.
    /// </summary>
    public static bool Is(string? value, string key) => Normalize(value).Equals(Normalize(key), StringComparison.Ordinal);
    /// <summary>
    /// Keeps only letters and digits, upper-cased with invariant culture rules.
    /// </summary>
    public static string Normalize(string? value) => new((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}

/// <summary>
/// Reads supplied ICS risk charge rows from the run, checks them, and lets a supplied total replace
/// a calculated module result.
/// </summary>
internal static class IcsGovernedInputs
{
    /// <summary>
    /// For totals, a row whose sub-module is blank counts as well as one named "Total".
    /// </summary>
    internal static IcsRiskChargeInput? Total(RunModel run, string module) => SelectGlobal(run, module, "Total", true);
    /// <summary>
    /// Requires the sub-module name to match after normalisation; a blank sub-module never matches
    /// here.
    /// </summary>
    internal static IcsRiskChargeInput? SubModule(RunModel run, string module, string subModule)
        => SelectGlobal(run, module, subModule, false);

    private static IcsRiskChargeInput? SelectGlobal(RunModel run, string module, string subModule, bool allowBlankSubModule)
    {
        // Both module and sub-module are compared through IcsModuleKeys.Is, so spelling variants
        // of a key select the same rows.
        var matches = run.IcsRiskChargeInputs.Where(x => IcsModuleKeys.Is(x.Module, module)
            && (IcsModuleKeys.Is(x.SubModule, subModule) || allowBlankSubModule && string.IsNullOrWhiteSpace(x.SubModule))).ToList();
        // Null means nothing was supplied, and ApplyTotalOverride then keeps the calculated result
        // unchanged.
        if (matches.Count == 0) return null;
        // A row is global when its portfolio is blank or named "Total"; portfolio rows alone
        // cannot be summed into a module charge here.
        var global = matches.Where(IsGlobal).ToList();
        // With no global row or several, a placeholder with amount 0 and IsComplete false is
        // returned, so ApplyTotalOverride yields amount 0 with Partial status rather than picking
        // one row.
        if (global.Count != 1)
            return InvalidAggregate(module, subModule, matches,
                global.Count == 0
                    ? "Portfolio-level charges require the module's prescribed aggregation; supply one complete, sourced global row."
                    : "Multiple global rows are ambiguous; supply exactly one complete, sourced global row.");
        return global[0];
    }

    /// <summary>
    /// Returns readable problem lines: one for each row that fails IsGoverned, then one for each
    /// module and sub-module group without exactly one global row.
    /// </summary>
    internal static List<string> SuppliedChargeProblems(RunModel run)
    {
        var problems = new List<string>();
        // The Trim removes leading and trailing slashes left by blank parts, so "Market" with
        // blank sub-module and portfolio is shown as "Market".
        foreach (var row in run.IcsRiskChargeInputs.Where(x => !IsGoverned(x)))
            problems.Add($"{row.Module}/{row.SubModule}/{row.Portfolio}".Trim('/') + " (incomplete, unsourced, negative or not a number)");
        // A blank sub-module is grouped as "Total", the same way Total selects rows, so a blank
        // row and a "Total" row fall into one group.
        foreach (var group in run.IcsRiskChargeInputs.GroupBy(x => (IcsModuleKeys.Normalize(x.Module), IcsModuleKeys.Normalize(string.IsNullOrWhiteSpace(x.SubModule) ? "Total" : x.SubModule))))
        {
            int globalCount = group.Count(IsGlobal);
            // This flags any group whose global row count is not exactly one, and the text names
            // which of the two cases applies.
            if (globalCount > 1 || globalCount == 0 && group.Any())
                problems.Add($"{group.First().Module}/{(string.IsNullOrWhiteSpace(group.First().SubModule) ? "Total" : group.First().SubModule)}" + (globalCount > 1 ? " (several global rows)" : " (portfolio rows without the global row)"));
        }
        return problems;
    }

    /// <summary>
    /// A row is usable only if it is complete, has a non-blank source, and has a finite,
    /// non-negative amount.
    /// </summary>
    internal static bool IsGoverned(IcsRiskChargeInput input) => input.IsComplete && !string.IsNullOrWhiteSpace(input.Source) && double.IsFinite(input.Amount) && input.Amount >= 0;
    /// <summary>
    /// NaN, infinities and negative amounts become 0; for example, -5 gives 0 and 12.5 stays 12.5.
    /// </summary>
    internal static double SafeAmount(double amount) => double.IsFinite(amount) && amount >= 0 ? amount : 0;

    /// <summary>
    /// Compared through IcsModuleKeys, so a portfolio written "total" or "TOTAL" also counts as
    /// global.
    /// </summary>
    private static bool IsGlobal(IcsRiskChargeInput input) => string.IsNullOrWhiteSpace(input.Portfolio) || IcsModuleKeys.Is(input.Portfolio, "Total");
    /// <summary>
    /// The placeholder keeps every distinct non-blank source of the conflicting rows, so the
    /// problem can be traced back to its inputs.
    /// </summary>
    private static IcsRiskChargeInput InvalidAggregate(string module, string subModule, IReadOnlyList<IcsRiskChargeInput> matches, string note) => new()
    {
        Module = module, SubModule = subModule, Portfolio = "Ambiguous", Amount = 0, IsComplete = false,
        Source = string.Join("; ", matches.Select(x => x.Source).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct()), Note = note
    };

    /// <summary>
    /// A supplied row replaces the amount, status, method and source but keeps the calculated Key,
    /// Label and Components; a NaN amount, for example, becomes 0 with Partial status and the
    /// default incomplete note.
    /// </summary>
    internal static IcsModuleResult ApplyTotalOverride(IcsModuleResult calculated, IcsRiskChargeInput? input)
    {
        if (input is null) return calculated;
        return new() { Key = calculated.Key, Label = calculated.Label, Amount = SafeAmount(input.Amount),
            Status = IsGoverned(input) ? IcsCalculationStatus.Complete : IcsCalculationStatus.Partial,
            Method = "Supplied module total", UsesSuppliedTotal = true, Source = input.Source,
            Note = string.IsNullOrWhiteSpace(input.Note) ? (IsGoverned(input) ? "The supplied, sourced ICS module total replaces the calculated amount." : "The supplied total is incomplete, negative, not a finite number, or has no source.") : input.Note,
            Components = calculated.Components };
    }
}

/// <summary>
/// Calibration of the adopted ICS standard: stresses, credit factor tables and correlation matrices
/// used across the engine.
/// </summary>
public static class IcsCalibration2024
{
    public const string StandardVersion = "ICS 2024 (adopted)";
    public const string AdoptedTextSource = "IAIS Insurance Capital Standard — Level 1 and Level 2 texts (December 2024)";

    public const double RealEstateStress = 0.25;
    /// <summary>
    /// The off-diagonal correlation between currencies in InterestRate; the diagonal is 1.
    /// </summary>
    public const double InterestCurrencyCorrelation = 0.75;
    public const double UnknownCurrencyStress = 0.60;
    public const double CurrencyPairCorrelation = 0.50;
    public const double LifeMoceFactor = 0.4023688169343453;
    public const double NonLifeMoceFactor = 0.1495908389102821;

    /// <summary>Public-sector instruments.</summary>
    public static double PublicSectorCreditFactor(int? ratingCategory, double effectiveMaturityYears, bool inDefault = false)
        => CreditFactor(PublicSector, PublicSectorUnrated, ratingCategory, effectiveMaturityYears, inDefault, 0.35);

    /// <summary>Corporate fixed income instruments.</summary>
    public static double CorporateCreditFactor(int? ratingCategory, double remainingMaturityYears, bool inDefault = false)
        => CreditFactor(Corporate, CorporateUnrated, ratingCategory, remainingMaturityYears, inDefault, 0.35);

    /// <summary>
    /// Rated infrastructure shares the corporate table; only the unrated row differs.
    /// </summary>
    public static double InfrastructureCreditFactor(int? ratingCategory, double remainingMaturityYears, bool inDefault = false)
        => CreditFactor(Corporate, InfrastructureUnrated, ratingCategory, remainingMaturityYears, inDefault, 0.35);

    /// <summary>
    /// Unrated securitisations and defaulted ones both get 1.0 at every maturity band.
    /// </summary>
    public static double SecuritisationCreditFactor(int? ratingCategory, double remainingMaturityYears, bool inDefault = false)
        => CreditFactor(Securitisation, Repeat(1.0), ratingCategory, remainingMaturityYears, inDefault, 1.0);

    /// <summary>
    /// Resecuritisations are the matching corporate factor scaled up and capped at 1.0.
    /// </summary>
    public static double ResecuritisationCreditFactor(int? ratingCategory, double remainingMaturityYears, bool inDefault = false)
    {
        // The pattern is true for null and for anything outside 1 to 7, so those cases, defaulted
        // exposures and categories 6 and 7 all return 1.0.
        if (inDefault || ratingCategory is not >= 1 or not <= 7 || ratingCategory >= 6) return 1.0;
        // For example, category 3 at 5 years uses band 4, where the corporate factor 0.021 doubles
        // to 0.042; category 5 at 10 years uses band 9, where 0.098 times 6 gives 0.588.
        double corporateEquivalent = CorporateCreditFactor(ratingCategory, remainingMaturityYears);
        return Math.Min(1.0, corporateEquivalent * (ratingCategory <= 4 ? 2.0 : 6.0));
    }

    /// <summary>
    /// Three quarters of the spread, held between 0.0040 and 0.0150: 0.01 gives 0.0075, 0.001 gives
    /// 0.004, and 0.03 gives 0.015.
    /// </summary>
    public static double NdsrUpIncrement(double currentNonDefaultSpread)
        => Math.Max(0.0040, Math.Min(0.0150, 0.75 * Math.Abs(currentNonDefaultSpread)));

    /// <summary>
    /// Unbounded and never positive; a spread of 0.01 in either sign gives -0.0075.
    /// </summary>
    public static double NdsrDownIncrement(double currentNonDefaultSpread)
        => -0.75 * Math.Abs(currentNonDefaultSpread);

    /// <summary>
    /// The name is trimmed and compared ignoring case; infrastructure segments qualify only when
    /// includeInfrastructure is set, and null never qualifies.
    /// </summary>
    public static bool IsNadEligible(string? segment, bool includeInfrastructure = false)
    {
        string name = segment?.Trim() ?? string.Empty;
        return name.Equals("Developed listed", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Emerging listed", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Other", StringComparison.OrdinalIgnoreCase)
            || includeInfrastructure && (name.Equals("Developed infrastructure", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Emerging infrastructure", StringComparison.OrdinalIgnoreCase));
    }

    public static double EquityLevelStress(string? segment, int? ratingCategory = null,
        double neutralAdjustedDampener = 0, bool nadOnInfrastructure = false)
    {
        string name = segment?.Trim() ?? string.Empty;
        if (name.Equals("Hybrid debt / preference shares", StringComparison.OrdinalIgnoreCase))
        {
            // Hybrid debt is stressed by rating alone and ignores the dampener; a missing or
            // unknown category gets 0.35.
            return ratingCategory switch { 1 or 2 => 0.04, 3 => 0.06, 4 => 0.11, 5 => 0.21, 6 or 7 => 0.35, _ => 0.35 };
        }
        // Any segment not named here, including "Other" and null, gets the 0.49 baseline.
        double baseline = name.Equals("Developed listed", StringComparison.OrdinalIgnoreCase) ? 0.35
            : name.Equals("Developed infrastructure", StringComparison.OrdinalIgnoreCase) ? 0.27
            : name.Equals("Emerging listed", StringComparison.OrdinalIgnoreCase) ? 0.48
            : name.Equals("Emerging infrastructure", StringComparison.OrdinalIgnoreCase) ? 0.37
            : 0.49;
        // For example, Developed listed with a dampener of 0.15 gives 0.35 + 0.10 = 0.45, while
        // Developed infrastructure without the flag stays at 0.27 whatever the dampener.
        double dampener = IsNadEligible(name, nadOnInfrastructure) ? Math.Clamp(neutralAdjustedDampener, -0.10, 0.10) : 0;
        return Math.Max(0, baseline + dampener);
    }

    /// <summary>
    /// For example, current 110 against an average of 100 gives 0.5 × (0.10 - 0.07) = 0.015, while
    /// current 60 gives -0.235, clamped to -0.10; a non-positive average or non-finite input gives
    /// 0.
    /// </summary>
    public static double NeutralAdjustedDampener(double currentIndex, double threeYearAverageIndex)
        => threeYearAverageIndex <= 0 || !double.IsFinite(currentIndex) || !double.IsFinite(threeYearAverageIndex)
            ? 0
            : Math.Clamp(0.5 * (((currentIndex - threeYearAverageIndex) / threeYearAverageIndex) - 0.07), -0.10, 0.10);

    /// <summary>
    /// Linear interpolation, by months, on a term curve of absolute stresses.
    /// </summary>
    public static double EquityVolatilityAbsoluteStress(double maturityYears)
    {
        // Negative and non-finite maturities are given no stress.
        if (!double.IsFinite(maturityYears) || maturityYears < 0) return 0;
        double months = maturityYears * 12;
        (double Month, double Stress)[] curve =
        [
            (0, 0.42), (1, 0.42), (3, 0.28), (6, 0.23), (12, 0.20), (24, 0.17), (36, 0.16), (48, 0.15),
            (60, 0.14), (84, 0.14), (120, 0.12), (144, 0.11), (180, 0.10), (240, 0.07), (300, 0.04), (360, 0)
        ];
        // The two checks hold the result flat before the first point and after the last, so 40
        // years gives 0.
        if (months <= curve[0].Month) return curve[0].Stress;
        if (months >= curve[^1].Month) return curve[^1].Stress;
        for (int i = 1; i < curve.Length; i++)
        {
            if (months <= curve[i].Month)
            {
                var a = curve[i - 1]; var b = curve[i];
                // For example, 1.5 years is 18 months, halfway between 12 and 24, giving 0.20 +
                // 0.5 × (0.17 - 0.20) = 0.185; the 1e-12 floor keeps the division defined if two
                // points share a month.
                double fraction = (months - a.Month) / Math.Max(1e-12, b.Month - a.Month);
                return a.Stress + fraction * (b.Stress - a.Stress);
            }
        }
        return 0;
    }

    /// <summary>
    /// Sums a non-life part, a life risk part and a life non-risk part, each based on premiums or
    /// current estimates.
    /// </summary>
    public static double OperationalRisk(IcsOperationalRiskInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Only premium growth beyond 20% over the prior year is charged; current 120 and prior 90
        // give 120 - 108 = 12, while current 100 gives 0.
        double growth1 = Math.Max(0, input.NonLifeGrossWrittenPremiumCurrent - 1.20 * input.NonLifeGrossWrittenPremiumPrior);
        double growth2 = Math.Max(0, input.LifeRiskGrossWrittenPremiumCurrent - 1.20 * input.LifeRiskGrossWrittenPremiumPrior);
        return Math.Max(0.0275 * input.NonLifeGrossWrittenPremiumCurrent, 0.0275 * input.NonLifeGrossCurrentEstimate)
            + 0.0275 * growth1
            + Math.Max(0.04 * input.LifeRiskGrossWrittenPremiumCurrent, 0.0045 * input.LifeRiskGrossCurrentEstimate)
            + 0.04 * growth2
            + 0.004 * input.LifeNonRiskGrossCurrentEstimate;
    }

    /// <summary>
    /// Default is checked before rating; a null rating or one outside 1 to 7 falls to the unrated
    /// row, and category n reads table row n - 1.
    /// </summary>
    private static double CreditFactor(double[][] rated, double[] unrated, int? rating, double remainingMaturityYears, bool inDefault, double defaultFactor)
    {
        if (inDefault) return defaultFactor;
        int band = MaturityBand(remainingMaturityYears);
        return rating is >= 1 and <= 7 ? rated[rating.Value - 1][band] : unrated[band];
    }

    /// <summary>
    /// Bands run from 0 to 14; 1.5 and 2.0 years both give band 1, 13.2 gives band 13, and anything
    /// from 14 upward gives band 14.
    /// </summary>
    public static int MaturityBand(double remainingMaturityYears)
    {
        // This check comes first, so positive infinity lands in the last band while NaN and
        // negative infinity fall to band 0 below.
        if (remainingMaturityYears >= 14) return 14;
        if (!double.IsFinite(remainingMaturityYears) || remainingMaturityYears <= 1) return 0;
        return Math.Clamp((int)Math.Ceiling(remainingMaturityYears) - 1, 0, 14);
    }

    /// <summary>
    /// Fifteen entries, one for each maturity band from MaturityBand.
    /// </summary>
    private static double[] Repeat(double value) => Enumerable.Repeat(value, 15).ToArray();

    /// <summary>
    /// One row for each rating category 1 to 7, each with fifteen maturity bands.
    /// </summary>
    private static readonly double[][] PublicSector =
    [
        [0.001,0.004,0.005,0.006,0.007,0.008,0.009,0.010,0.010,0.011,0.011,0.012,0.012,0.012,0.013],
        [0.001,0.004,0.005,0.006,0.007,0.008,0.009,0.010,0.010,0.011,0.011,0.012,0.012,0.012,0.013],
        [0.004,0.010,0.013,0.015,0.018,0.020,0.022,0.024,0.025,0.027,0.028,0.029,0.030,0.030,0.031],
        [0.010,0.022,0.026,0.030,0.033,0.036,0.039,0.041,0.042,0.044,0.045,0.046,0.047,0.048,0.049],
        [0.025,0.051,0.060,0.066,0.070,0.073,0.075,0.076,0.076,0.077,0.078,0.078,0.079,0.079,0.079],
        [0.063,0.108,0.118,0.123,0.125,0.127,0.127,0.127,0.127,0.127,0.127,0.127,0.127,0.127,0.127],
        [0.220,0.247,0.252,0.253,0.253,0.253,0.253,0.253,0.253,0.253,0.253,0.253,0.253,0.253,0.253]
    ];
    /// <summary>
    /// Used for public-sector exposures with a missing or out-of-range rating.
    /// </summary>
    private static readonly double[] PublicSectorUnrated = [0.025,0.051,0.060,0.066,0.070,0.073,0.075,0.076,0.076,0.077,0.078,0.078,0.079,0.079,0.079];

    // Corporate fixed income, also used for rated infrastructure fixed income.
    // Band order is <=1y, then 1–2, 2–3, ... 13–14, >=14y.
    private static readonly double[][] Corporate =
    [
        [0.002,0.007,0.009,0.012,0.014,0.016,0.017,0.019,0.020,0.021,0.022,0.023,0.024,0.024,0.025],
        [0.002,0.007,0.009,0.012,0.014,0.016,0.017,0.019,0.020,0.021,0.022,0.023,0.024,0.024,0.025],
        [0.006,0.013,0.016,0.018,0.021,0.023,0.026,0.028,0.030,0.032,0.033,0.034,0.035,0.036,0.037],
        [0.014,0.030,0.036,0.041,0.045,0.049,0.051,0.053,0.054,0.056,0.057,0.058,0.059,0.060,0.060],
        [0.036,0.071,0.083,0.090,0.094,0.097,0.098,0.098,0.098,0.098,0.098,0.098,0.098,0.098,0.098],
        [0.089,0.144,0.153,0.156,0.156,0.156,0.156,0.156,0.156,0.156,0.156,0.156,0.156,0.156,0.156],
        Repeat(0.35)
    ];
    /// <summary>
    /// Used for corporate exposures with a missing or out-of-range rating.
    /// </summary>
    private static readonly double[] CorporateUnrated = [0.063,0.107,0.118,0.123,0.125,0.126,0.127,0.127,0.127,0.127,0.127,0.127,0.127,0.127,0.127];

    // Securitisations use one common table; categories 6 and 7 are 100% at every band.
    private static readonly double[][] Securitisation =
    [
        Corporate[0], Corporate[1], Corporate[2], Corporate[3],
        [0.108,0.213,0.249,0.270,0.282,0.291,0.294,0.294,0.294,0.294,0.294,0.294,0.294,0.294,0.294],
        Repeat(1.0), Repeat(1.0)
    ];

    /// <summary>
    /// Used for infrastructure exposures with a missing or out-of-range rating.
    /// </summary>
    private static readonly double[] InfrastructureUnrated = [0.047,0.080,0.089,0.092,0.094,0.095,0.095,0.095,0.095,0.095,0.095,0.095,0.095,0.095,0.095];

    /// <summary>
    /// Aggregate throws unless the risk vector passed with this matrix has exactly five entries.
    /// </summary>
    public static readonly double[,] LifeCorrelation =
    {
        {1.00,-0.25,0.25,0.00,0.25}, {-0.25,1.00,0.00,0.25,0.25},
        {0.25,0.00,1.00,0.00,0.50}, {0.00,0.25,0.00,1.00,0.50},
        {0.25,0.25,0.50,0.50,1.00}
    };

    /// <summary>
    /// A four-risk matrix, and Aggregate requires a vector of four entries to go with it.
    /// </summary>
    public static readonly double[,] EquityCorrelation =
    {
        {1.00,0.75,1.00,0.75}, {0.75,1.00,0.75,0.75}, {1.00,0.75,1.00,0.75}, {0.75,0.75,0.75,1.00}
    };

    /// <summary>
    /// The seventh risk has zero correlation with the other six, so it adds in quadrature: 30 and
    /// 40 alone give 50.
    /// </summary>
    public static readonly double[,] MarketCorrelation =
    {
        {1.00,0.25,0.25,0.25,0.25,0.25,0.0},
        {0.25,1.00,1.00,0.75,0.50,0.25,0.0},
        {0.25,1.00,1.00,0.00,0.00,0.25,0.0},
        {0.25,0.75,0.00,1.00,0.50,0.25,0.0},
        {0.25,0.50,0.00,0.50,1.00,0.25,0.0},
        {0.25,0.25,0.25,0.25,0.25,1.00,0.0},
        {0.00,0.00,0.00,0.00,0.00,0.00,1.00}
    };

    /// <summary>
    /// Ordered as TopLevel passes the risks: life, non-life, catastrophe, market, credit; for
    /// example, life 100 and non-life 100 alone give √20000 ≈ 141.4.
    /// </summary>
    public static readonly double[,] TopLevelCorrelation =
    {
        {1.00,0.00,0.25,0.25,0.25}, {0.00,1.00,0.25,0.25,0.25},
        {0.25,0.25,1.00,0.25,0.25}, {0.25,0.25,0.25,1.00,0.25},
        {0.25,0.25,0.25,0.25,1.00}
    };
}
