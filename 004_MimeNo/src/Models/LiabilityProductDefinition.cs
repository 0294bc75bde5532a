using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using MimeNo.Engine;
using MimeNo.Engine.Ics;
using MimeNo.Infrastructure;

namespace MimeNo.Models;

/// <summary>
/// A liability, said as a person would say it: what kind of business it is, how many policies there
/// are, how they behave and what they are worth — with the inputs the model needs, and the best estimate
/// shown back.
///
/// A liability built before insurance components existed keeps a run-off pattern / explicit cashflow
/// specification; everything this page sets builds on, or becomes, an insurance-component specification.
/// </summary>
public sealed class LiabilityProductDefinition : ObservableObject
{
    /// <summary>Key of the pre-existing cashflow-specification product choice.</summary>
    public const string CashFlowsKey = "CashFlows";

    /// <summary>A fixed rate each year.</summary>
    public const string FixedIncreases = "A fixed rate each year";

    /// <summary>An inflation index, between a floor and a cap (LPI(0,5) and its relatives).</summary>
    public const string IndexedIncreases = "An inflation index, between a floor and a cap";

    private readonly LiabilityInput _liability;
    private bool _indexedMode;

    public LiabilityProductDefinition(LiabilityInput liability)
    {
        _liability = liability ?? throw new ArgumentNullException(nameof(liability));
        // Terms are created here once, which is why Terms can dereference InsuranceTerms without a
        // null check anywhere below.
        _liability.InsuranceTerms ??= new InsuranceLiabilityTermsInput();
        // The increase mode is taken from whether an index is already stored, so a liability saved
        // with an index opens in indexed mode.
        _indexedMode = !string.IsNullOrWhiteSpace(Terms.IndexationIndex);
    }

    private InsuranceLiabilityTermsInput Terms => _liability.InsuranceTerms!;

    public LiabilityProductChoice Product
    {
        // The pre-existing choice is the absence of an insurance-component projection; anything not
        // recognised falls back to it.
        get => string.Equals(Terms.ProjectionMode?.Trim(), "Insurance component projection", StringComparison.OrdinalIgnoreCase)
               && Choices.FirstOrDefault(c => c.Archetype.Length > 0
                                           && c.Archetype.Equals(Terms.ProductArchetype?.Trim(), StringComparison.OrdinalIgnoreCase)) is { } component
                ? component
                : Choices[0];
        set
        {
            // Choosing the product already in place does nothing, so RaiseAll is not called and
            // the valuation source is not touched.
            if (value is null || value.Key == Product.Key)
                return;

            if (value.Key == CashFlowsKey)
            {
                // Turning components off leaves the product archetype as it was, so switching back
                // later restores the earlier component choice through the getter.
                Terms.ProjectionMode = "Legacy runoff / explicit cashflows";
                Terms.Enabled = false;
            }
            else
            {
                Terms.ProjectionMode = "Insurance component projection";
                Terms.Enabled = true;
                Terms.ProductArchetype = value.Archetype;
                // Components project off the product rules, so the valuation source follows; an explicit
                // cashflow schedule the caller chose is left alone.
                if (!CashflowSpecificationTypes.IsExplicit(_liability.ValuationCashflowSource))
                    _liability.ValuationCashflowSource = "Generated";
            }

            // A product change alters nearly every derived flag (IsAnnuity, IsLife, Provision and
            // more), so every property is raised, not just this one.
            RaiseAll();
        }
    }

    public string ProductDescription => Product.Description;

    /// <summary>True for the pre-existing cash-flows choice (no insurance-component projection).</summary>
    public bool IsCashFlows => Product.Key == CashFlowsKey;

    /// <summary>True for a projected insurance component.</summary>
    public bool IsComponent => !IsCashFlows;

    public bool IsAnnuity => Product.Key is "Annuity" or "DeferredAnnuity";
    public bool IsDeferredAnnuity => Product.Key == "DeferredAnnuity";
    public bool IsParticipating => Product.Key == "Participating";
    public bool IsUnitLinked => Product.Key == "UnitLinked";

    /// <summary>A savings contract — the account is the liability.</summary>
    public bool IsSavings => IsParticipating || IsUnitLinked;

    public bool IsProtection => Product.Key is "TermProtection" or "WholeLife";
    public bool IsHealth => Product.Key == "Health";
    public bool IsNonLife => Product.Key is "NonLifePremium" or "NonLifeClaims";

    /// <summary>A life product: a person policy, with a policy count, average age, decrements and premium amounts.</summary>
    public bool IsLife => IsComponent && !IsNonLife;

    /// <summary>True for a benefit that shows as a sum assured, not an annual amount.</summary>
    public bool HasSumAssured => IsProtection;

    public double PolicyCount
    {
        get => Terms.PolicyCount;
        set { Terms.PolicyCount = value; Changed(); }
    }

    public double AverageAge
    {
        get => Terms.InitialAverageAge;
        set { Terms.InitialAverageAge = value; Changed(); }
    }

    public int TermYears
    {
        get => Terms.ProjectionYears;
        set { Terms.ProjectionYears = value; Changed(); }
    }

    /// <summary>Deferral period of a deferred annuity, in years.</summary>
    public int DeferralYears
    {
        get => Terms.DeferralYears;
        set { Terms.DeferralYears = value; Changed(); }
    }

    public double MortalityPercent
    {
        get => Terms.MortalityRate * 100;
        set { Terms.MortalityRate = value / 100; Changed(); }
    }

    public double MortalityImprovementPercent
    {
        get => Terms.AnnualMortalityImprovement * 100;
        set { Terms.AnnualMortalityImprovement = value / 100; Changed(); }
    }

    public double LapsePercent
    {
        get => Terms.LapseRate * 100;
        set { Terms.LapseRate = value / 100; Changed(); }
    }

    /// <summary>Surrender value per policy, as a share of its account — the value paid on a surrender before
    /// the end of the term. 100% means the account itself.</summary>
    public double SurrenderValuePercent
    {
        get => Terms.SurrenderValuePercent * 100;
        set { Terms.SurrenderValuePercent = value / 100; Changed(); }
    }

    public double ExpensePerPolicy
    {
        get => Terms.ExpensePerPolicy;
        set { Terms.ExpensePerPolicy = value; Changed(); }
    }

    public double ExpenseInflationPercent
    {
        get => Terms.ExpenseInflationRate * 100;
        set { Terms.ExpenseInflationRate = value / 100; Changed(); }
    }

    public double PremiumPerPolicy
    {
        get => Terms.PremiumPerPolicy;
        set { Terms.PremiumPerPolicy = value; Changed(); }
    }

    /// <summary>The date beyond which no premium is expected, yyyy-mm-dd — blank for "the whole term".</summary>
    public string PremiumsUntil
    {
        get => Terms.ContractBoundaryDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;
        set
        {
            // A blank entry means no contract boundary, so premiums run for the whole term; text
            // that parses under neither culture throws and the stored date is left unchanged.
            Terms.ContractBoundaryDate = string.IsNullOrWhiteSpace(value)
                ? null
                // The ISO form first — InvariantCulture parsing of yyyy-mm-dd is unambiguous — then the
                // current culture's, so a date the user types the local way works too.
                : DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed) ||
                  DateTime.TryParse(value, out parsed)
                    ? parsed.Date
                    : throw new FormatException("Enter a date (yyyy-mm-dd), or leave it blank.");
            Changed();
        }
    }

    public string ModellingNotes
    {
        get => Terms.ModellingNotes;
        set { Terms.ModellingNotes = value ?? string.Empty; Changed(); }
    }

    // --- Benefits ---

    /// <summary>The guaranteed benefit per policy — the annual pension (annuity), or the sum assured for a
    /// protection. Optional for a participating contract, whose benefits are its account.</summary>
    public double BenefitPerPolicy
    {
        get => Terms.GuaranteedBenefitPerPolicy;
        set { Terms.GuaranteedBenefitPerPolicy = value; Changed(); }
    }

    public string IncreaseMode
    {
        get => _indexedMode ? IndexedIncreases : FixedIncreases;
        set
        {
            // Any text other than the indexed wording counts as fixed.
            bool indexed = value == IndexedIncreases;
            if (indexed == _indexedMode)
                return;
            _indexedMode = indexed;
            // An index already chosen is kept when switching back to indexed; RPI is filled in
            // only when none is set.
            if (indexed && string.IsNullOrWhiteSpace(Terms.IndexationIndex))
                Terms.IndexationIndex = "RPI";
            if (!indexed)
            {
                // Leaving indexed mode clears the index, floor, cap and volatility, so a later
                // return to indexed starts from RPI with no floor or cap.
                Terms.IndexationIndex = string.Empty;
                Terms.IndexationFloor = Terms.IndexationCap = Terms.InflationVolatility = null;
            }

            RaiseAll();
        }
    }

    public bool IsIndexed => IsAnnuity && _indexedMode;
    public bool IsFixedIncrease => IsAnnuity && !_indexedMode;

    public double FixedIncreasePercent
    {
        get => _liability.AnnualEscalation * 100;
        set { _liability.AnnualEscalation = value / 100; Changed(); }
    }

    public string InflationIndex
    {
        get => Terms.IndexationIndex;
        set { Terms.IndexationIndex = (value ?? string.Empty).Trim(); Changed(); }
    }

    public string IncreaseFloorPercent
    {
        get => PercentText(Terms.IndexationFloor);
        set { Terms.IndexationFloor = ParsePercent(value); Changed(); }
    }

    public string IncreaseCapPercent
    {
        get => PercentText(Terms.IndexationCap);
        set { Terms.IndexationCap = ParsePercent(value); Changed(); }
    }

    public string InflationVolatilityPercent
    {
        get => PercentText(Terms.InflationVolatility);
        set { Terms.InflationVolatility = ParsePercent(value); Changed(); }
    }

    /// <summary>Sets limited price indexation: increases follow the index, floored at 0% and capped at the
    /// given rate — LPI(0, c) in the UK. An index already chosen is kept.</summary>
    public void ApplyLpi(double capPercent)
    {
        // Unlike IncreaseMode, this always sets the floor to 0 and the cap, even when indexed mode
        // was already on; 5 gives a cap of 0.05.
        _indexedMode = true;
        Terms.IndexationIndex = string.IsNullOrWhiteSpace(Terms.IndexationIndex) ? "RPI" : Terms.IndexationIndex;
        Terms.IndexationFloor = 0;
        Terms.IndexationCap = capPercent / 100;
        RaiseAll();
    }

    // --- Savings contracts: participating and unit-linked ---

    /// <summary>The account value per policy at the valuation date.</summary>
    public double AccountValuePerPolicy
    {
        get => Terms.AccountValuePerPolicy;
        set { Terms.AccountValuePerPolicy = value; Changed(); }
    }

    /// <summary>The guaranteed annual interest, as a rate per year (e.g. 3.00 = 3%).
    /// The credited amount is the higher of this and the participating share of the fund's return.</summary>
    public double GuaranteedRatePercent
    {
        get => Terms.GuaranteedRate * 100;
        set { Terms.GuaranteedRate = value / 100; Changed(); }
    }

    /// <summary>The policyholders' share of the fund's investment return, as a percent; blank leaves it unset.</summary>
    public string ParticipationPercent
    {
        get => PercentText(Terms.ParticipationRate);
        set { Terms.ParticipationRate = ParsePercent(value); Changed(); }
    }

    /// <summary>The volatility of the fund's return, per year (e.g. 10.00 = 10%); blank leaves it unset.</summary>
    public string FundVolatilityPercent
    {
        get => PercentText(Terms.FundVolatility);
        set { Terms.FundVolatility = ParsePercent(value); Changed(); }
    }

    /// <summary>The fund's value per policy at the valuation date; blank leaves it unset.</summary>
    public string AssetSharePerPolicy
    {
        get => Terms.AssetSharePerPolicy?.ToString("0.##", CultureInfo.CurrentCulture) ?? string.Empty;
        set
        {
            // Blank clears the amount; a non-finite or unreadable entry throws before anything is
            // stored, so the last good value stays.
            if (string.IsNullOrWhiteSpace(value))
                Terms.AssetSharePerPolicy = null;
            else if (double.TryParse(value.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var parsed) && double.IsFinite(parsed))
                Terms.AssetSharePerPolicy = parsed;
            else
                throw new FormatException("Enter an amount, or leave it blank.");
            Changed();
        }
    }

    /// <summary>True to take the fund from the holdings; false to enter it by hand.</summary>
    public bool FundFromHoldings
    {
        get => Terms.FundFromHoldings;
        // Both this flag and FundEnteredByHand depend on it, and Problems reads it for savings
        // checks, so every property is raised.
        set { Terms.FundFromHoldings = value; RaiseAll(); }
    }

    /// <summary>The complement of <see cref="FundFromHoldings"/>.</summary>
    public bool FundEnteredByHand => !Terms.FundFromHoldings;

    /// <summary>The value of a policy's units at the valuation date — the account a unit-linked liability
    /// carries forward at each year's fund return net of the charge.</summary>
    public double UnitsPerPolicy
    {
        get => Terms.UnitLinkedFundValuePerPolicy;
        set { Terms.UnitLinkedFundValuePerPolicy = value; Changed(); }
    }

    /// <summary>The annual management charge, as a percent per year of the carried amount (e.g. 1.50 = 1.5% a
    /// year).</summary>
    public double ManagementChargePercent
    {
        get => Terms.UnitLinkedAnnualChargeRate * 100;
        set { Terms.UnitLinkedAnnualChargeRate = value / 100; Changed(); }
    }

    /// <summary>The share of the funds held in equities, as a percent — the rest is held in bonds.</summary>
    public double EquitySharePercent
    {
        get => Terms.FundEquityShare * 100;
        set { Terms.FundEquityShare = value / 100; Changed(); }
    }

    public double DisabilityBenefitPerPolicy
    {
        get => Terms.DisabilityBenefitPerPolicy;
        set { Terms.DisabilityBenefitPerPolicy = value; Changed(); }
    }

    public double IncidencePercent
    {
        get => Terms.MorbidityIncidenceRate * 100;
        set { Terms.MorbidityIncidenceRate = value / 100; Changed(); }
    }

    public double RecoveryPercent
    {
        get => Terms.MorbidityRecoveryRate * 100;
        set { Terms.MorbidityRecoveryRate = value / 100; Changed(); }
    }

    /// <summary>
    /// One property serves both non-life products: the premium provision for NonLifePremium, and
    /// the claims provision for every other product, including life ones.
    /// </summary>
    public double Provision
    {
        get => Product.Key == "NonLifePremium" ? Terms.NonLifePremiumProvision : Terms.NonLifeClaimsProvision;
        set
        {
            if (Product.Key == "NonLifePremium")
                Terms.NonLifePremiumProvision = value;
            else
                Terms.NonLifeClaimsProvision = value;
            Changed();
        }
    }

    public double ClaimsRunoffPercent
    {
        get => Terms.ClaimsRunoffRate * 100;
        set { Terms.ClaimsRunoffRate = value / 100; Changed(); }
    }

    /// <summary>Every missing or inconsistent input, plainly said — shown under the Best estimate as a
    /// "to do" list rather than left for the calculation to fail on.</summary>
    public IReadOnlyList<string> Problems()
    {
        List<string> problems = [];
        if (IsCashFlows)
            return problems;

        if (TermYears is < 1 or > 200)
            problems.Add("Term (years) must be from 1 to 200.");
        // Written as a negated comparison so NaN is reported too, as with the other "> 0" checks
        // below.
        if (!(PolicyCount > 0))
            problems.Add("Number of policies must be positive.");
        if (IsLife && (AverageAge is < 0 or > 130))
            problems.Add("Average age must be from 0 to 130.");
        foreach ((string label, double value) in new[]
        {
            ("Mortality", Terms.MortalityRate),
            ("Lapse", Terms.LapseRate),
            ("Surrender value", Terms.SurrenderValuePercent),
        })
        {
            // Mortality, lapse and surrender value are all checked for every component product,
            // whether or not that product uses them.
            if (!double.IsFinite(value) || value is < 0 or > 1)
                problems.Add(label + " must be from 0% to 100%.");
        }

        if (ExpensePerPolicy < 0 || PremiumPerPolicy < 0)
            problems.Add("Expenses and premiums cannot be negative.");
        if (IsAnnuity && !(BenefitPerPolicy > 0))
            problems.Add("Enter the annual pension per policy.");
        if (IsProtection && !(BenefitPerPolicy > 0))
            problems.Add("Enter the sum assured per policy.");
        if (IsIndexed)
        {
            if (string.IsNullOrWhiteSpace(Terms.IndexationIndex))
                problems.Add("Choose the inflation index the pension follows.");
            if (Terms.IndexationFloor is { } floor && Terms.IndexationCap is { } cap && floor > cap)
                problems.Add("The floor of the increases must not be above the cap.");
            if (Terms.InflationVolatility is { } volatility && volatility < 0)
                problems.Add("Inflation volatility cannot be negative.");
        }
        if (IsParticipating)
        {
            if (!(AccountValuePerPolicy > 0))
                problems.Add("Enter the account value per policy at the valuation date.");
            if (!FundFromHoldings && Terms.AssetSharePerPolicy is { } share && share < 0)
                problems.Add("The asset share cannot be negative.");
            // A guaranteed rate at or below −100% would leave nothing to credit.
            if (Terms.GuaranteedRate <= -1)
                problems.Add("The guaranteed rate must be above −100%.");
            if (Terms.ParticipationRate is { } share2 && share2 < 0)
                problems.Add("The participation rate cannot be negative.");
            if (Terms.FundVolatility is { } volatility && volatility < 0)
                problems.Add("The fund volatility cannot be negative.");
        }
        if (IsUnitLinked)
        {
            if (!FundFromHoldings && !(UnitsPerPolicy > 0))
                problems.Add("Enter the value of the units per policy at the valuation date, or take the fund from the holdings.");
            // A charge of 100% or more would wipe out the units each year, so it is refused.
            if (Terms.UnitLinkedAnnualChargeRate is var charge && (charge < 0 || charge >= 1))
                problems.Add("The management charge must be from 0% to below 100%.");
        }
        // Only savings products check the equity share, since only they hold a fund.
        if (IsSavings && Terms.FundEquityShare is < 0 or > 1)
            problems.Add("The equity share of the fund must be from 0% to 100%.");
        if (IsNonLife && !(Provision > 0))
            problems.Add("Enter the provision.");

        return problems;
    }

    /// <summary>
    /// The product as it stands, put through the model: the discounted best estimate and, year by year, the
    /// policies still in force, the benefit per policy and what is paid. <paramref name="years"/> caps the
    /// preview table.
    /// </summary>
    public (double? BestEstimate, string Note, IReadOnlyList<LiabilityProductPreviewRow> Rows) Preview(RunModel? run, int years = 6)
    {
        if (IsCashFlows)
            return (null, "Use Cashflows… to see the cash flows of a run-off pattern or a supplied schedule.", []);
        // Problems are checked before any projection, so the model never runs on an input the list
        // already reports.
        if (Problems().Count > 0)
            return (null, "Complete the inputs above to see the best estimate.", []);
        // Without a run or its curves nothing can be discounted.
        if (run is null || run.Curves.Count == 0)
            return (null, "Open a workbook with risk-free curves to see the best estimate.", []);

        try
        {
            // A copy carrying the entered product terms — what is on this page always shows, without the
            // liability having to be added to the run first.
            LiabilityInput preview = new()
            {
                Id = string.IsNullOrWhiteSpace(_liability.Id) ? "PREVIEW" : _liability.Id,
                Name = _liability.Name,
                Currency = _liability.Currency,
                AnnualEscalation = _liability.AnnualEscalation,
                PaymentFrequency = _liability.PaymentFrequency,
                ValuationCashflowSource = "Generated",
                InsuranceTerms = Terms,
            };
            // Only the base curve scenario is previewed, so no shocked or stressed values appear
            // here; a failure in the projection or the present value falls to the catch below and
            // becomes the note.
            IcsLiabilityCashflowProjection.Result projection = IcsLiabilityCashflowProjection.Prepare(run, preview, CurveScenario.Base);
            CurveSet curves = new(run.Curves, false);
            double bel = PresentValue.LiabilityPv(
                projection.Cashflows,
                curves,
                run.Regime,
                preview.Currency,
                useVa: false,
                CurveScenario.Base);

            LiabilityProductModel.Kind kind = LiabilityProductModel.KindOf(Terms);
            // Points at time zero are dropped, and the small tolerance keeps a point at exactly
            // the last preview year that floating-point drift has left a hair above it; with years
            // = 6 that keeps times from just above 0 up to 6.
            List<LiabilityProductPreviewRow> rows = projection.Points
                .Where(p => p.TimeYears > 0 && p.TimeYears <= years + 1e-9)
                .Select(p =>
                {
                    // Times are rounded to whole years for the table; a point at 2.9999999 shows
                    // as year 3.
                    int year = (int)Math.Round(p.TimeYears);
                    double persisting = p.ClosingPolicies;
                    // The benefit per policy the engine worked with this year (the projection prints the
                    // row's total), rather than re-deriving the lifted rate or the projected index path here.
                    string benefit = kind switch
                    {
                        LiabilityProductModel.Kind.Participating =>
                            $"Account {p.AccountValuePerPolicy:N0} (credited {p.CreditedRate:P2})",
                        LiabilityProductModel.Kind.UnitLinked =>
                            $"Units {p.AccountValuePerPolicy:N0}",
                        LiabilityProductModel.Kind.IndexedAnnuity =>
                            persisting > 0
                                ? $"Pension {p.SurvivalBenefits / persisting:N0}" +
                                  (p.IndexationRate != 0 ? $" (+{p.IndexationRate:P2})" : string.Empty)
                                : string.Empty,
                        _ => string.Empty,
                    };
                    // For savings products the linked adjustment is taken off the gross outflow,
                    // so the column shows benefits and expenses less premiums, as the note below
                    // says; other products show the gross outflow as it is.
                    double paid = kind is LiabilityProductModel.Kind.Participating or LiabilityProductModel.Kind.UnitLinked
                        ? p.GrossOutflow - p.LinkedAdjustment
                        : p.GrossOutflow;
                    return new LiabilityProductPreviewRow(year, persisting, benefit, paid);
                })
                .ToList();
            string note = kind is LiabilityProductModel.Kind.Participating or LiabilityProductModel.Kind.UnitLinked
                ? "Best estimate on the risk-free curve without the volatility adjustment. The cash flows below are the expected payments (benefits and expenses, less premiums)."
                : "Best estimate on the risk-free curve without the volatility adjustment.";
            // The engine's own note is added only when its base model is incomplete, so a full
            // projection shows only the standard sentence.
            if (!projection.BaseModelComplete && projection.Note.Length > 0)
                note += " " + projection.Note.Trim();
            return (bel, note, rows);
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException or OverflowException)
        {
            return (null, error.Message, []);
        }
    }

    /// <summary>
    /// Up to four decimals of a percent are shown, so 0.012345 displays as 1.2345 and null as
    /// blank.
    /// </summary>
    private static string PercentText(double? value) =>
        value is { } fraction ? (fraction * 100).ToString("0.####", CultureInfo.CurrentCulture) : string.Empty;

    /// <summary>Reads a percent — as typed ("37", "37.5", "37%") — into a fraction, or null for blank. The
    /// current culture is tried first, then the invariant one.</summary>
    private static double? ParsePercent(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // A trailing percent sign is optional: "37%", "37 %" and "37" all give 0.37.
        string trimmed = text.Trim().TrimEnd('%').Trim();
        if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out double value) ||
            double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            // Text such as "Infinity" or "NaN" parses but is refused, so no non-finite fraction
            // reaches the terms.
            if (!double.IsFinite(value))
                throw new FormatException("Enter a number of percent, or leave it blank.");
            return value / 100;
        }

        throw new FormatException("Enter a number of percent, or leave it blank.");
    }

    /// <summary>
    /// Definition is raised with every property so a binding to the whole object sees each single
    /// change.
    /// </summary>
    private void Changed([CallerMemberName] string? name = null)
    {
        RaisePropertyChanged(name);
        RaisePropertyChanged(nameof(Definition));
    }

    /// <summary>The definition itself, raised on every change so that a binding to it re-reads the whole.</summary>
    public object Definition => this;

    /// <summary>Raises a change for every property.</summary>
    private void RaiseAll() => RaisePropertyChanged(string.Empty);

    /// <summary>
    /// The first entry must stay the cash-flows choice: the Product getter falls back to
    /// Choices[0], and its empty archetype is never matched because only non-empty archetypes are
    /// compared.
    /// </summary>
    public static IReadOnlyList<LiabilityProductChoice> Choices { get; } =
    [
        new(CashFlowsKey, "Cash flows (run-off pattern or supplied schedule)", string.Empty,
            "The best estimate is the present value of cash flows: a run-off pattern (initial amount, escalation, run-off) or a schedule you supply with Cashflows…."),
        new("Annuity", "Annuity in payment", "Immediate annuity",
            "Pensions paid to the survivors each year. They rise at a fixed rate, or with an inflation index between a floor and a cap — LPI(0,5) in the UK."),
        new("DeferredAnnuity", "Deferred annuity", "Deferred annuity",
            "Pensions that start after a deferral period; premiums may be paid until then. Increases as for an annuity in payment."),
        new("Participating", "Participating savings (with-profits)", "Participating savings",
            "Each policy has an account. Every year it is credited with the guaranteed rate, or with a share of the fund's return when that is higher; what has been credited is kept. The account is paid on death, on surrender and at the end of the term."),
        new("UnitLinked", "Unit-linked savings", "Unit-linked business",
            "Each policy holds units of a fund of equities, bonds or both. They grow or fall with the fund, less an annual management charge, and are paid on death (at least a guaranteed amount, if any), on surrender and at the end of the term."),
        new("TermProtection", "Term assurance", "Term protection",
            "A sum assured paid on death within the term; premiums until the end of cover."),
        new("WholeLife", "Whole-life assurance", "Whole-life / protection",
            "A sum assured paid on death, whenever it happens."),
        new("Health", "Income protection / disability", "Health / disability",
            "Benefits paid while a policyholder is disabled."),
        new("NonLifePremium", "Non-life premium provision", "Non-life premium provision",
            "Claims and expenses of the unexpired cover, less the premiums still to come."),
        new("NonLifeClaims", "Non-life claims provision", "Non-life claims provision",
            "Claims already incurred, paid out over their run-off."),
    ];

    public static IReadOnlyList<string> IncreaseModes { get; } =
    [
        FixedIncreases,
        IndexedIncreases,
    ];

    public static IReadOnlyList<string> InflationIndices { get; } =
    [
        "RPI",
        "CPI",
        "CPIH",
        "CPI-U",
    ];
}
