/*
 * Supplies the lookup tables and text helpers for the ICS explainer: which cell keys each result
 * type exposes, labels for insurance, tier, NDSR audit and market parts, and rules for rewording
 * text. Cells lists the keys per result type, and CellLookup turns those lists into
 * case-insensitive sets. Derive prints a value as a calculation only when Reproduces can
 * re-evaluate its expression from steps already added to the builder. Otherwise it records the
 * value as an input, or hands a missing value to Blank. QuadraticForm and ExtraTerms write
 * correlation sums as text with brace-numbered operands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class IcsExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Each array holds alternative cell keys for one quantity, for example a display key and a raw
    /// key, so a step can be tied to whichever spelling a result row uses.
    /// </summary>
    private static readonly string[] EquityChargeCells = ["EquityCharge", "Equity"];
    private static readonly string[] EquityLevelCells = ["EquityLevelCharge", "EquityLevel"];
    private static readonly string[] EquityVolatilityCells = ["EquityVolatilityCharge", "EquityVolatility"];
    private static readonly string[] RealEstateCells = ["RealEstateCharge", "RealEstate"];
    private static readonly string[] CurrencyCells = ["CurrencyCharge", "Currency", "DisplayCurrencyCharge"];
    private static readonly string[] CreditChargeCells = ["DisplayCreditCharge", "Credit", "CreditCharge"];
    private static readonly string[] ConcentrationCells = ["ConcentrationCharge", "Concentration"];
    private static readonly string[] TotalCells = ["DisplayTotal", "UndiversifiedTotal", "TotalUndiversifiedCharge"];
    private static readonly string[] CurrentEstimateCells = ["DisplayCurrentEstimate", "CurrentEstimate"];
    private static readonly string[] InsuranceRiskCells = ["DisplayInsuranceRiskCharge", "InsuranceRisk", "InsuranceRiskCharge"];

    /// <summary>
    /// Pairs each insurance audit field key with its wording; the six keys are the first six
    /// entries of InsuranceAuditKeys.
    /// </summary>
    private static readonly (string Key, string Kind)[] InsuranceInputs =
    {
        ("Exposure", "Exposure"),
        ("ReserveExposure", "Reserve exposure"),
        ("Factor", "Factor"),
        ("ReserveFactor", "Reserve factor"),
        ("BaseValue", "Base value"),
        ("StressedValue", "Stressed value")
    };

    /// <summary>
    /// Maps each insurance charge stage to its label; the four kinds are the last four entries of
    /// InsuranceAuditKeys, running from gross charge to the charge after all management actions.
    /// </summary>
    private static readonly (string Kind, string Label)[] InsuranceResults =
    {
        ("GrossCharge", "Gross charge (before reinsurance and management actions)"),
        ("WithoutActions", "Charge without management actions"),
        ("AfterNonFdbActions", "Charge after management actions other than FDB"),
        ("WithAllActions", "Charge after all management actions")
    };

    /// <summary>
    /// Maps each capital family name to a short tier code, ordered from Tier 1 Unlimited down to
    /// Tier 2 Non-Paid-Up.
    /// </summary>
    private static readonly (string Family, string Tier)[] TierOrder =
    {
        ("Tier 1 Unlimited", "t1u"),
        ("Tier 1 Limited", "t1l"),
        ("Tier 1 Limited with principal loss absorbency", "t1lp"),
        ("Tier 2 Paid-Up", "t2pu"),
        ("Tier 2 Non-Paid-Up", "t2npu")
    };

    /// <summary>
    /// Gives each NDSR audit field a label and a display format; the keys match NdsrAuditKeys one
    /// for one, in the same order.
    /// </summary>
    private static readonly (string Key, string Label, ExplanationFormat Format)[] NdsrAuditFields =
    {
        ("BaseValue", "Base value", ExplanationFormat.Amount),
        ("UpValue", "Value after the spread increase", ExplanationFormat.Amount),
        ("DownValue", "Value after the spread decrease", ExplanationFormat.Amount),
        ("SignedUpLoss", "Signed loss after the spread increase", ExplanationFormat.Amount),
        ("SignedDownLoss", "Signed loss after the spread decrease", ExplanationFormat.Amount),
        ("RecognisedUpLoss", "Recognised loss after the spread increase", ExplanationFormat.Amount),
        ("RecognisedDownLoss", "Recognised loss after the spread decrease", ExplanationFormat.Amount),
        ("ModelBaseValue", "Base value from the pricing model", ExplanationFormat.Amount),
        ("CalibrationResidual", "Fixed base adjustment", ExplanationFormat.Amount),
        ("PricingSpread", "Pricing spread held fixed", ExplanationFormat.Rate),
        ("ReferenceTenor", "Reference tenor", ExplanationFormat.Years),
        ("ReferenceSpread", "Current spread at the reference tenor", ExplanationFormat.Rate),
        ("ReferenceUpIncrement", "Spread increase at the reference tenor", ExplanationFormat.Rate),
        ("ReferenceDownIncrement", "Spread decrease at the reference tenor", ExplanationFormat.Rate),
        ("BaseCashflowCount", "Payments priced at base", ExplanationFormat.Count),
        ("UpCashflowCount", "Payments priced after the spread increase", ExplanationFormat.Count),
        ("DownCashflowCount", "Payments priced after the spread decrease", ExplanationFormat.Count),
        ("AppliedBenefitFactor", "Share of gains recognised", ExplanationFormat.Percent)
    };

    /// <summary>
    /// Key is the part's own name and CellKey the cell it is tied to; only the interest part
    /// differs, mapping Interest to the InterestRate cell.
    /// </summary>
    private static readonly (string Key, string CellKey, string Label)[] MarketParts =
    {
        ("Interest", "InterestRate", "Interest rate risk"),
        ("NdsrUp", "NdsrUp", "NDSR up"),
        ("NdsrDown", "NdsrDown", "NDSR down"),
        ("Equity", "Equity", "Equity risk"),
        ("RealEstate", "RealEstate", "Real estate risk"),
        ("Currency", "Currency", "Currency risk"),
        ("Concentration", "Concentration", "Asset concentration risk")
    };

    private static readonly string[] LifeParts =
    {
        "Mortality", "Longevity", "MorbidityDisability", "Lapse", "Expense"
    };

    /// <summary>
    /// Interest and NDSR loss keys, each list starting with its Display form and followed by the
    /// raw spellings.
    /// </summary>
    private static readonly string[] MeanCells = ["DisplayInterestMeanLoss", "InterestMeanReversion", "InterestMeanReversionLoss"];
    private static readonly string[] UpCells = ["DisplayInterestUpLoss", "InterestUp", "InterestUpLoss"];
    private static readonly string[] DownCells = ["DisplayInterestDownLoss", "InterestDown", "InterestDownLoss"];
    private static readonly string[] InterestChargeCells = ["DisplayInterestCharge", "InterestCharge", "InterestRateCharge"];
    private static readonly string[] NdsrUpCells = ["DisplayNdsrUpLoss", "NdsrUp", "NdsrUpLoss"];
    private static readonly string[] NdsrDownCells = ["DisplayNdsrDownLoss", "NdsrDown", "NdsrDownLoss"];
    private static readonly string[] NdsrChargeCells = ["DisplayNdsrCharge", "NdsrCharge"];

    /// <summary>
    /// Cell keys an asset charge row can be explained for; dotted keys such as
    /// MortgageAudit.LoanToValue are listed as whole strings.
    /// </summary>
    private static readonly string[] AssetKeys =
    [
        "BaseValue", "DisplayInterestMeanLoss", "DisplayInterestUpLoss", "DisplayInterestDownLoss",
        "DisplayInterestCharge", "DisplayNdsrUpLoss", "DisplayNdsrDownLoss", "DisplayNdsrCharge",
        "EquityNeutralAdjustedDampener", "EquityLevelStress", "EquityLevelCharge", "EquityVolatilityCharge",
        "EquityCharge", "RealEstateCharge", "CurrencyCharge", "DisplayCreditCharge", "CreditFactor",
        "CreditExposure", "CreditEffectiveMaturityYears", "MortgageAudit.LoanToValue",
        "MortgageAudit.DebtServiceCoverageRatio", "MortgageAudit.RegularBorrowerFactor",
        "ConcentrationNetExposure", "ConcentrationGroupExposure", "ConcentrationCharge", "DisplayTotal",
        "InterestMeanReversion", "InterestUp", "InterestDown", "InterestCharge", "NdsrUp", "NdsrDown",
        "NdsrCharge", "EquityLevel", "EquityVolatility", "Equity", "RealEstate", "Currency", "Credit",
        "Concentration", "UndiversifiedTotal"
    ];

    private static readonly string[] LiabilityKeys =
    [
        "DisplayCurrentEstimate", "InputBaseBel", "CurrentEstimateDifference", "DisplayInterestMeanLoss",
        "DisplayInterestUpLoss", "DisplayInterestDownLoss", "DisplayInterestCharge", "DisplayNdsrUpLoss",
        "DisplayNdsrDownLoss", "DisplayNdsrCharge", "DisplayCurrencyCharge", "DisplayInsuranceRiskCharge",
        "CurrentEstimate", "InterestMeanReversion", "InterestUp", "InterestDown", "InterestCharge", "NdsrUp",
        "NdsrDown", "NdsrCharge", "Currency", "InsuranceRisk"
    ];

    private static readonly string[] DerivativeKeys =
    [
        "BaseValue", "DisplayInterestMeanLoss", "DisplayInterestUpLoss", "DisplayInterestDownLoss",
        "DisplayInterestCharge", "DisplayNdsrUpLoss", "DisplayNdsrDownLoss", "DisplayNdsrCharge",
        "CurrencyCharge", "DisplayCreditCharge", "CreditAudit.CreditEquivalentAmount", "ConcentrationCharge",
        "DisplayTotal", "EquityLevelCharge", "EquityVolatilityCharge",
        "EquityCharge", "InterestMeanReversion", "InterestUp", "InterestDown", "InterestCharge", "NdsrUp", "NdsrDown", "NdsrCharge",
        "Currency", "Credit", "Concentration", "UndiversifiedTotal", "EquityLevel", "EquityVolatility", "Equity"
    ];

    /// <summary>
    /// SFT rows use Loss- and Charge-suffixed raw names, such as InterestUpLoss and
    /// TotalUndiversifiedCharge, instead of the shorter names used by the asset and derivative
    /// lists.
    /// </summary>
    private static readonly string[] SftKeys =
    [
        "BaseValue", "InterestMeanReversionLoss", "InterestUpLoss", "InterestDownLoss",
        "InterestRateCharge", "CurrencyCharge", "CreditCharge", "DisplayCreditCharge", "ConcentrationCharge",
        "TotalUndiversifiedCharge", "DisplayTotal"
    ];

    private static readonly string[] NdsrAuditKeys =
    [
        "BaseValue", "UpValue", "DownValue", "SignedUpLoss", "SignedDownLoss", "RecognisedUpLoss",
        "RecognisedDownLoss", "ModelBaseValue", "CalibrationResidual", "PricingSpread", "ReferenceTenor",
        "ReferenceSpread", "ReferenceUpIncrement", "ReferenceDownIncrement", "BaseCashflowCount",
        "UpCashflowCount", "DownCashflowCount", "AppliedBenefitFactor"
    ];

    private static readonly string[] RatingAuditKeys = ["AverageThreeYearCdr", "PublishedHistoryYears"];
    private static readonly string[] ModuleKeys = ["Amount"];
    private static readonly string[] ComponentKeys = ["Exposure", "Stress", "Amount"];
    private static readonly string[] InsuranceAuditKeys =
    [
        "Exposure", "ReserveExposure", "Factor", "ReserveFactor", "BaseValue", "StressedValue",
        "GrossCharge", "WithoutActions", "AfterNonFdbActions", "WithAllActions"
    ];

    private static readonly string[] LookThroughKeys =
    [
        "Weight", "ReferenceBaseValue", "Exposure", "Scale", "ReferenceInterestModelBaseValue",
        "ReferenceInterestMeanReversionValue", "ReferenceInterestUpValue", "ReferenceInterestDownValue",
        "ReferenceInterestPricingSpread", "InterestMeanReversionSignedLoss", "InterestUpSignedLoss",
        "InterestDownSignedLoss", "NdsrUpSignedLoss", "NdsrDownSignedLoss", "EquityNad",
        "EquityLevelCharge", "EquityVolatilityCharge", "EquityCharge", "RealEstateCharge",
        "CreditExposure", "CreditFactor", "CreditCharge", "ConcentrationAllocation"
    ];

    /// <summary>
    /// Summary property names; DashboardKeys and the IcsCalculationSummary entry of Cells are both
    /// built from this list.
    /// </summary>
    private static readonly string[] SummaryProperties =
    [
        "MavAssets", "CurrentEstimate", "Moce", "OtherLiabilities", "MavLiabilities", "MavNetAssets", "EligibleCapitalResources", "PrescribedCapitalRequirement", "PreTaxPrescribedCapitalRequirement", "EffectiveCapitalRatio", "DisplayCapitalRatio", "CapitalResourcesBeforeTierLimits", "CapitalResourcesExcludedByTierLimits", "CapitalReconcilingDifference", "DiversifiedRiskCharge", "ManagementActionFdbCapAddBack", "LifeRisk", "NonLifeRisk", "CatastropheRisk", "MarketRisk", "CreditRisk", "OperationalRisk", "NonInsuranceRisk", "TaxEffect",
        "InterestRateRisk", "NdsrUpRisk", "NdsrDownRisk", "NdsrRisk", "EquityRisk", "RealEstateRisk", "CurrencyRisk", "AssetConcentrationRisk"
    ];

    /// <summary>
    /// Prefixes each summary property, so MavAssets becomes IcsSummary.MavAssets.
    /// </summary>
    public static IReadOnlyList<string> DashboardKeys { get; } =
        SummaryProperties.Select(property => "IcsSummary." + property).ToArray();

    /// <summary>
    /// Maps each result type to the cell keys it can explain. The summary type gets both the
    /// prefixed and the bare form of every property, so IcsSummary.MavAssets and MavAssets are both
    /// recognised.
    /// </summary>
    public static IReadOnlyDictionary<System.Type, IReadOnlyList<string>> Cells { get; } = new Dictionary<System.Type, IReadOnlyList<string>>
    {
        [typeof(IcsAssetChargeResult)] = AssetKeys,
        [typeof(IcsLiabilityChargeResult)] = LiabilityKeys,
        [typeof(IcsDerivativeChargeResult)] = DerivativeKeys,
        [typeof(IcsSftChargeResult)] = SftKeys,
        [typeof(IcsNdsrAuditRow)] = NdsrAuditKeys,
        [typeof(IcsRatingAuditRow)] = RatingAuditKeys,
        [typeof(IcsModuleResult)] = ModuleKeys,
        [typeof(IcsChargeComponentResult)] = ComponentKeys,
        [typeof(IcsInsuranceAuditRow)] = InsuranceAuditKeys,
        [typeof(IcsLookThroughChargeRow)] = LookThroughKeys,
        [typeof(IcsCalculationSummary)] = SummaryProperties.Select(property => "IcsSummary." + property).Concat(SummaryProperties).ToArray()
    };

    /// <summary>
    /// Builds a case-insensitive set per type, so "displaytotal" matches DisplayTotal. It must stay
    /// below Cells, because static initializers in this file run in textual order and Cells would
    /// otherwise still be null here.
    /// </summary>
    private static readonly Dictionary<System.Type, HashSet<string>> CellLookup = Cells.ToDictionary(x => x.Key, x => new HashSet<string>(x.Value, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Turns a curve family name into wording by case-insensitive prefix match. For example, " pure
    /// rfr EUR " trims to a Pure RFR match, while null or blank input gives the generic currency
    /// wording. A name matching no prefix is passed to Plain.
    /// </summary>
    private static string CurveFamilyWords(string family)
    {
        var f = (family ?? string.Empty).Trim();
        if (f.Length == 0) return "ICS interest rate curves for the item's currency";
        if (f.StartsWith("Pure RFR", StringComparison.OrdinalIgnoreCase))
            return "ICS risk-free curves: base, mean reversion, level up and level down";
        if (f.StartsWith("Adjusted", StringComparison.OrdinalIgnoreCase) || f.StartsWith("Legacy", StringComparison.OrdinalIgnoreCase))
            return "Older adjusted ICS interest curves (an approximation; re-export the risk-free curve family)";
        if (f.StartsWith("Each underlying", StringComparison.OrdinalIgnoreCase))
            return "ICS risk-free curves of each underlying holding's currency";
        return Plain(f);
    }

    // ------------------------------------------------------------------
    // Formatting
    // ------------------------------------------------------------------

    private static string Money(double value) => value.ToString("#,##0.00", Invariant);

    /// <summary>
    /// The "R" format writes the shortest text that parses back to the same double, so 0.1 prints
    /// as "0.1". The invariant culture keeps "." as the decimal mark.
    /// </summary>
    private static string Num(double value) => value.ToString("R", Invariant);

    /// <summary>
    /// Compares after trimming and ignoring case, so " Tier 1 " equals "tier 1". Two nulls compare
    /// equal, but null never equals an empty or blank string.
    /// </summary>
    private static bool Same(string a, string b)
    {
        return string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null, whitespace, or "none" in any case with surrounding spaces all count as none.
    /// </summary>
    private static bool IsNone(string value)
    {
        return string.IsNullOrWhiteSpace(value) || value.Trim().Equals("None", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Display rows already compute every value the engine prints. The
    /// explanation re-derives each one through exactly the expression
    /// this class records; when the re-derivation does not reproduce the
    /// printed value, the explanation falls back to an input and says
    /// so, rather than asserting a calculation it cannot show.
    /// </summary>
    private static string Derive(ExplanationBuilder builder, string key, string label, double? value, string expression, IReadOnlyList<string> operands, ExplanationFormat format, string formula, string fallbackSource, RegulationReference reference = null, IReadOnlyList<string> cells = null, string note = "", string unit = null)
    {
        // NaN and infinities are treated like a missing value. With no note, the default reason
        // starts with "Not calculated", so Blank records an unavailable step rather than a
        // not-applicable one.
        if (value is null || !double.IsFinite(value.Value))
            return Blank(builder, key, label, string.IsNullOrWhiteSpace(note) ? "Not calculated for this item." : note, cells, format, reference);

        // On a mismatch the value is still shown, but as an input attributed to fallbackSource,
        // with no formula.
        return Reproduces(builder, expression, operands, value.Value)
            ? builder.Calc(key, label, value.Value, expression, operands, format, formula, reference, unit, note, cells: cells)
            : builder.Input(key, label, value.Value, format, fallbackSource, reference, unit, note, cells: cells);
    }

    /// <summary>
    /// Fetches each operand's step by key, in operand order, and evaluates the expression over
    /// those values. Any missing, valueless or non-finite operand makes the check fail rather than
    /// throw.
    /// </summary>
    private static bool Reproduces(ExplanationBuilder builder, string expression, IReadOnlyList<string> operands, double value)
    {
        var values = new double?[operands.Count];
        for (var index = 0; index < operands.Count; index++)
        {
            var step = builder.Get(operands[index]);
            if (step?.Value is not { } input || !double.IsFinite(input))
                return false;

            values[index] = input;
        }

        if (!ExplanationExpression.TryEvaluate(expression, values, out var evaluated, out _) || !double.IsFinite(evaluated))
            return false;

        // The tolerance is relative with an absolute floor. For a printed value of 1,000,000 it is
        // 1, so an evaluation of 1,000,000.8 passes. For a value of 0.5 the floor of 1e-6 applies.
        var tolerance = Math.Max(1e-6, 1e-6 * Math.Max(Math.Abs(value), Math.Abs(evaluated)));
        return Math.Abs(value - evaluated) <= tolerance;
    }

    /// <summary>
    /// Chooses between two outcomes by the reason's wording.
    /// </summary>
    private static string Blank(ExplanationBuilder builder, string key, string label, string reason, IReadOnlyList<string> cells = null, ExplanationFormat format = ExplanationFormat.Amount, RegulationReference reference = null)
    {
        // The prefix check is ordinal and case-sensitive, so "not shown" in lower case produces a
        // not-applicable step rather than an unavailable one.
        if (!(reason.StartsWith("Not shown", StringComparison.Ordinal) || reason.StartsWith("Not available", StringComparison.Ordinal) || reason.StartsWith("Not calculated", StringComparison.Ordinal)))
            return builder.NotApplicable(key, label, reason, format, reference, cells);

        // Records a step with no value, using the reason as both note and source. A currency unit
        // is attached only for the Amount format.
        return builder.Add(new ExplanationStep
        {
            Key = key,
            Label = label,
            Value = null,
            Format = format,
            Unit = format == ExplanationFormat.Amount ? builder.Currency : string.Empty,
            Note = reason,
            Source = reason,
            Reference = reference,
            Status = ExplanationStatus.Unavailable,
            CellKeys = cells ?? Array.Empty<string>()
        });
    }

    /// <summary>
    /// Expands the stress quadratic form into one readable sum of
    /// products. Diagonal terms go first; cross terms sharing the same
    /// correlation are grouped into one bracket.
    /// </summary>
    private static string QuadraticForm(double[,] correlation, IReadOnlyList<int> matrixIndex, IReadOnlyList<int> operand)
    {
        // Builds the text of a sum of squares and correlated cross terms. matrixIndex gives each
        // position's row and column in the correlation matrix, and operand gives the number
        // written in braces.
        var text = new System.Text.StringBuilder();
        void Term(double coefficient, string monomial)
        {
            // Zero coefficients are dropped, so uncorrelated pairs and zero diagonal entries leave
            // no term.
            if (coefficient == 0d)
                return;

            // A negative coefficient always writes " - ". A positive one writes " + ", except as
            // the very first term, which gets no sign.
            var sign = coefficient < 0 ? " - " : text.Length == 0 ? "" : " + ";
            // Rounding to 15 decimals absorbs floating-point noise, so a coefficient of
            // 0.9999999999999999 rounds to 1 and prints with no "1*" prefix.
            var magnitude = Math.Round(Math.Abs(coefficient), 15);
            var prefix = magnitude == 1d ? "" : Num(magnitude) + "*";
            text.Append(sign).Append(prefix).Append(monomial);
        }

        for (var index = 0; index < matrixIndex.Count; index++)
            Term(correlation[matrixIndex[index], matrixIndex[index]], "{" + operand[index].ToString(Invariant) + "}^2");

        // Only the upper triangle is read, and each cross term is doubled to stand for its
        // mirrored entry. Keys are raw doubles, so only identical correlations share a bracket.
        var cross = new SortedDictionary<double, List<string>>();
        for (var left = 0; left < matrixIndex.Count; left++)
            for (var right = left + 1; right < matrixIndex.Count; right++)
            {
                var value = correlation[matrixIndex[left], matrixIndex[right]];
                if (value == 0d)
                    continue;

                if (!cross.TryGetValue(value, out var pairs))
                    cross[value] = pairs = new List<string>();

                pairs.Add("{" + operand[left].ToString(Invariant) + "}*{" + operand[right].ToString(Invariant) + "}");
            }

        // Reverse walks the sorted keys from largest to smallest correlation. For example, with
        // operands 3, 4 and 5, a unit diagonal, 0.25 between the first two and the first and
        // third, and 0 between the last two, the output is "{3}^2 + {4}^2 + {5}^2 +
        // 0.5*({3}*{4}+{3}*{5})".
        foreach (var (value, pairs) in cross.Reverse())
            Term(2d * value, pairs.Count == 1 ? pairs[0] : "(" + string.Join("+", pairs) + ")");

        // With every coefficient zero the text is "0" rather than empty.
        return text.Length == 0 ? "0" : text.ToString();
    }

    /// <summary>
    /// Writes the terms one extra charge adds to the quadratic form: its
    /// own square and its cross terms with the listed charges.
    /// </summary>
    private static string ExtraTerms(double[,] correlation, int extra, int extraOperand, int[] matrixIndex, int[] operand)
    {
        // Writes the square of one extra charge and its cross terms against the listed charges.
        // Here extra is a correlation index used directly, and extraOperand is its brace number.
        var terms = new System.Text.StringBuilder();
        var diagonal = correlation[extra, extra];
        // The square is always written first and carries no leading sign. Unlike QuadraticForm,
        // there is no rounding and no zero check on the diagonal.
        terms.Append(diagonal == 1d ? "" : Num(diagonal) + "*")
             .Append('{').Append(extraOperand.ToString(Invariant)).Append("}^2");

        var cross = new SortedDictionary<double, List<string>>();
        for (var index = 0; index < matrixIndex.Length; index++)
        {
            // Reads only the extra charge's row against each listed index, grouping operands that
            // share a correlation value.
            var value = correlation[extra, matrixIndex[index]];
            if (value == 0d)
                continue;

            if (!cross.TryGetValue(value, out var operands))
                cross[value] = operands = new List<string>();

            operands.Add("{" + operand[index].ToString(Invariant) + "}");
        }

        // Groups are written from largest to smallest correlation, with no spaces. For example,
        // extra operand 6 with correlation 0.25 to operands 3 and 4 and a unit diagonal gives
        // "{6}^2+0.5*{6}*({3}+{4})".
        foreach (var (value, operands) in cross.Reverse())
        {
            terms.Append(value < 0d ? "-" : "+")
                 .Append(Num(Math.Abs(2d * value))).Append("*{").Append(extraOperand.ToString(Invariant)).Append("}*");
            terms.Append(operands.Count == 1 ? operands[0] : "(" + string.Join("+", operands) + ")");
        }

        return terms.ToString();
    }

    /// <summary>
    /// Used by Money, Num and the operand numbers, so output uses "." and "," regardless of the
    /// machine's locale.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Matches whole words that contain a lowercase letter followed by an uppercase one, such as
    /// DisplayTotal or equityCharge, but not ICS or Total.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex CamelCaseToken = new(
        @"\b[A-Za-z]*[a-z][A-Z][A-Za-z]*\b",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Zero-width split points: between a lowercase and an uppercase letter, and before the last
    /// capital of an uppercase run that starts a word. NdsrUpLoss splits into Ndsr, Up and Loss,
    /// and MAVAssets into MAV and Assets.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex CamelCaseSplit = new(
        @"(?<=[a-z])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Matches runs of two or more whitespace characters.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Spaces = new(
        @"\s{2,}",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    private static readonly (System.Text.RegularExpressions.Regex Pattern, string Replacement)[] Wording =
    {
        (new(@"\bnon-governed\b|\bungoverned\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled), "unsourced"),
        (new(@"\bgoverned\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled), "sourced"),
        (new(@"\bnative(?:\s+|/|-)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled), ""),
        (new(@"\bnative\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled), "calculated"),
        (new(@"\bdiagnostics\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled), "checks"),
        (new(@"\bdiagnostic\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled), "check"),
        (new(@"\bexploratory\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled), "indicative"),
        (new(@"\bworkpapers?\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled), "calculation record"),
        (new(@"\bsnapshots?\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled), "record"),
        (new(@"\bengines?\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled), "calculation"),
        (new(@"\bhash(?:-reconciled)?\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled), "checked"),
        (new(@"\bdeveloper\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled), "technical"),
        (new(@"\bTODO\b", System.Text.RegularExpressions.RegexOptions.Compiled), ""),
        (new(@"\bMtM\b", System.Text.RegularExpressions.RegexOptions.Compiled), "market value")
    };
}
