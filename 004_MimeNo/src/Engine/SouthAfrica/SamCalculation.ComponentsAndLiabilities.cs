/*
 * Closes a SAM run and prepares its liability inputs, all through the shared summary S and output
 * _out. Finish reads the already computed SCR, MCR and own funds. From them it derives the cover
 * ratios, surplus, intervention level and compliance text, and compares the results with any filed
 * figures. It then reports factor overrides, builds the component breakdown and sets the final
 * status and status text. PrepareLiabilities turns each run liability into a
 * SamLiabilityChargeResult in the reporting currency, filling premium, volume and reinsurer fields
 * with fallbacks. Other liabilities are appended as rows that carry no insurance charge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.SouthAfrica;

internal sealed partial class SamCalculation
{
    /// <summary>
    /// Must run after the SCR, MCR and eligible own funds are set on S, because every ratio, flag
    /// and text here is derived from them.
    /// </summary>
    private void Finish()
    {
        var scr = S.Scr;
        // An SCR at or below 1e-9, including a negative one, leaves ScrCoverRatio unset and raises
        // a warning instead of dividing. The compliance text below then reads "Not available".
        if (scr > 1e-9)
            S.ScrCoverRatio = S.EligibleOwnFundsScr / scr;
        else Issue("Warning", "Ratio", string.Empty,
            "The SCR is zero: the SCR cover ratio is not calculated.");
        // The MCR ratio is guarded the same way but raises no warning when it is skipped.
        if (S.MinimumCapitalRequirement > 1e-9)
            S.McrCoverRatio = S.EligibleOwnFundsMcr / S.MinimumCapitalRequirement;

        // Surplus is negative when own funds fall short of the SCR.
        S.Surplus = S.EligibleOwnFundsScr - scr;
        // The 1e-9 tolerance keeps rounding noise from failing an exact match. For example, own
        // funds of 100 against an SCR of 100.0000000005 still meet the SCR.
        S.MeetsScr = S.EligibleOwnFundsScr >= scr - 1e-9;
        S.MeetsMcr = S.EligibleOwnFundsMcr >= S.MinimumCapitalRequirement - 1e-9;
        // The MCR test comes first, so an insurer below both levels gets the stronger below-MCR
        // wording.
        S.InterventionLevel = !S.MeetsMcr
            ? "Below the MCR: the minimum level of capital below which the Prudential Authority's strongest measures apply, up to "
              + "the withdrawal of the licence (Insurance Act 2017; FSI 3)"
            : !S.MeetsScr
                ? "Below the SCR: the insurer must notify the Prudential Authority and restore the SCR cover under a recovery plan "
                  + "(Insurance Act 2017; FSI 4)"
                : "At or above the SCR";

        var issues = new List<string>();
        if (!S.MeetsScr)
            issues.Add($"eligible own funds {S.EligibleOwnFundsScr:N0} below the SCR {scr:N0} "
                       + $"(cover {S.ScrCoverRatioDisplay})");
        if (!S.MeetsMcr)
            issues.Add($"eligible own funds for the MCR {S.EligibleOwnFundsMcr:N0} below the MCR "
                       + $"{S.MinimumCapitalRequirement:N0} (cover {S.McrCoverRatioDisplay})");
        // The Tier 1 minimum is a fraction of the SCR taken from the factor book. For example,
        // with a fraction of 0.5 and an SCR of 1,000, Tier 1 of 480 adds an issue. The test is
        // skipped when the SCR is zero.
        var tier1Minimum = SamFactors.Tier1MinimumScr(_book).Value;
        // Only unrestricted Tier 1 and the eligible part of restricted Tier 1 count towards the
        // minimum.
        var tier1 = S.Tier1Unrestricted + S.EligibleTier1Restricted;
        if (scr > 1e-9 && tier1 < tier1Minimum * scr - 1e-9)
            issues.Add($"Tier 1 {tier1:N0} below {tier1Minimum:P0} of the SCR");
        // With no SCR cover ratio, the text is "Not available" even when MCR or Tier 1 issues were
        // found.
        S.ComplianceAssessment = S.ScrCoverRatio is { } tcr
            ? issues.Count > 0
                ? "Does not meet the capital requirements: " + string.Join("; ", issues)
                : $"Meets the SCR (cover {tcr:P1}) and the MCR (cover {S.McrCoverRatioDisplay}), with Tier 1 at least {tier1Minimum:P0} of the SCR"
            : "Not available";
        // Raised only when the SCR is missed, and it carries whichever intervention text applies.
        if (!S.MeetsScr)
            Issue("Information", "Capital adequacy", string.Empty, S.InterventionLevel + ".");

        // These filed figures are optional inputs; a missing one is left out of the
        // reconciliation.
        S.ExpectedScr = _inputs.Item("ExpectedScr");
        S.ExpectedEligibleOwnFunds = _inputs.Item("ExpectedEligibleOwnFunds");
        S.ExpectedScrCover = _inputs.Item("ExpectedScrCover");
        var diffs = new List<string>();
        // The tolerance is the larger of 1 and one millionth of the filed value. For example, a
        // filed SCR of 50,000,000 allows a difference of 50, so a computed 50,000,040 agrees.
        if (S.ExpectedScr is { } es)
            diffs.Add(Math.Abs(scr - es) <= Math.Max(1.0, 1e-6 * Math.Abs(es))
                ? "SCR agrees"
                : $"SCR differs by {scr - es:N0}");
        if (S.ExpectedEligibleOwnFunds is { } eo)
            diffs.Add(Math.Abs(S.EligibleOwnFundsScr - eo) <= Math.Max(1.0, 1e-6 * Math.Abs(eo))
                ? "Eligible own funds agree"
                : $"Eligible own funds differ by {S.EligibleOwnFundsScr - eo:N0}");
        // Cover is compared on an absolute 0.001, that is 0.1 percentage point, and only when both
        // ratios exist.
        if (S.ExpectedScrCover is { } ec && S.ScrCoverRatio is { } c)
            diffs.Add(Math.Abs(c - ec) <= 0.001
                ? "SCR cover agrees"
                : $"SCR cover differs by {c - ec:P2}");
        S.ReconciliationStatus = diffs.Count == 0 ? "No filed figures supplied" : string.Join("; ", diffs);

        // This comes after the factor lookups above, including Tier1MinimumScr, so overrides read
        // in this method are not reported as unused.
        foreach (var key in _book.UnusedOverrides)
            Issue("Information", "Factor overrides", key,
                "Factor override '" + key + "' is not used by this run (check the key).");
        foreach (var key in _book.UsedWithoutReason)
            Issue("Information", "Factor overrides", key, CanadaFactorBook.NoReasonMessage(key));

        // The component rows are built here so they show the final SCR and MCR figures.
        BuildComponents();

        // A complete run becomes partial when any coverage issue has Warning severity. Statuses
        // other than Complete are left as they are.
        if (S.Status == CanadaCalculationStatus.Complete
            && _out.CoverageIssues.Any(x => x.Severity == "Warning"))
            S.Status = CanadaCalculationStatus.Partial;
        // Any type not listed, including an empty one, is described as a life insurer.
        var kind = _type switch
        {
            "Non-life" => "non-life insurer",
            "Life reinsurer" => "life reinsurer",
            "Non-life reinsurer" => "non-life reinsurer",
            "Composite reinsurer" => "composite reinsurer",
            _ => "life insurer"
        };
        // Only complete and partial runs get new text; other statuses keep the text already set.
        S.StatusText = S.Status switch
        {
            CanadaCalculationStatus.Complete => $"SAM calculated ({kind}): SCR {scr:N0}, SCR cover {S.ScrCoverRatioDisplay}.",
            CanadaCalculationStatus.Partial => $"SAM calculated ({kind}) with coverage notes (see Checks): SCR {scr:N0}, SCR cover {S.ScrCoverRatioDisplay}.",
            _ => S.StatusText
        };
    }

    /// <summary>
    /// Adds one breakdown row per risk item with an id, section, label, amount and basis text.
    /// Diversification rows are the negative of undiversified minus diversified, so a section's
    /// rows add up to its total. For example, an undiversified market sum of 300 and a diversified
    /// market risk of 250 give a row of −50.
    /// </summary>
    private void BuildComponents()
    {
        Add("InterestRate", "Market risk (FSI 4.1)", "Interest rate", S.InterestRisk,
            $"Nominal {S.NominalDirection.ToLowerInvariant()} {S.InterestNominal:N0}, " +
            $"real {S.RealDirection.ToLowerInvariant()} {S.InterestReal:N0}, curve {S.InterestCurve:N0}, " +
            $"volatility {S.InterestVolatility:N0}");
        Add("Equity", "Market risk (FSI 4.1)", "Equity", S.EquityRisk,
            $"Price {S.EquityPrice:N0} (Global {S.EquityGlobal:N0}, SA {S.EquitySa:N0}, " +
            $"infrastructure {S.EquityInfrastructure:N0}, other {S.EquityOther:N0}), " +
            $"volatility {S.EquityVolatility:N0}; {S.SymmetricAdjustmentSource}");
        Add("Property", "Market risk (FSI 4.1)", "Property", S.PropertyRisk,
            "25% fall in property values (FSI 4.1 7.5)");
        Add("SpreadDefault", "Market risk (FSI 4.1)", "Spread and default", S.SpreadDefaultRisk,
            $"Spread {S.SpreadRisk:N0} + default {S.DefaultRisk:N0} (type 1 {S.DefaultType1:N0}, " +
            $"type 2 {S.DefaultType2:N0}, type 3 {S.DefaultType3:N0})");
        // The shock shown follows the chosen direction: +50% for depreciation, −30% otherwise.
        Add("Currency", "Market risk (FSI 4.1)", "Currency", S.CurrencyRisk,
            $"{S.CurrencyDirection}: foreign currencies {(S.CurrencyDirection == "Depreciation" ? "+50%" : "−30%")} against the rand " +
            $"({_out.CurrencyPositions.Count} currencies)");
        // Only counterparties with a positive requirement are counted as above the threshold.
        Add("Concentration", "Market risk (FSI 4.1)", "Concentration", S.ConcentrationRisk,
            $"{_out.Concentrations.Count(x => x.Requirement > 0)} counterparty(ies) above the threshold (FSI 4.1 10)");
        // The premium is held as a decimal fraction and shown in basis points. For example, 0.0045
        // is shown as 45 bp.
        Add("Illiquidity", "Market risk (FSI 4.1)", "Illiquidity premium", S.IlliquidityRisk,
            S.IlliquidityPremium > 0
                ? $"65% fall in the illiquidity premium of {(S.IlliquidityPremium * 10_000):0.#} bp (FSI 4.1 11)"
                : "No illiquidity premium");
        // The text reports which correlation parameters were switched on by the nominal interest
        // direction and the currency direction.
        Add("MarketDiversification", "Market risk (FSI 4.1)", "Diversification",
            -(S.MarketUndiversified - S.MarketDiversified),
            $"CorrMkt with A = {(S.NominalDirection == "Down" ? "0.5" : "0")} and " +
            $"B = {(S.CurrencyDirection == "Depreciation" ? "0.5" : "0")} (FSI 4.1 4.8)");
        // Added with its own sign, so the sign of AdjustmentTechnicalProvisions decides its effect
        // on the market total.
        Add("AdjustmentSes", "Market risk (FSI 4.1)", "Double-counting of the loss-absorbing capacity of technical provisions",
            S.AdjustmentTechnicalProvisions, "Adj_SES, added (FSI 4.1 4.7 and Attachment 2), SAM tab AdjustmentSes");
        Add("Market", "Market risk (FSI 4.1)", "Market risk", S.MarketRisk, S.InterestRateCurves);

        Add("Mortality", "Life underwriting risk (FSI 4.2)", "Mortality", S.Mortality,
            "+15% to the mortality rates (FSI 4.2 5.3)");
        Add("Longevity", "Life underwriting risk (FSI 4.2)", "Longevity", S.Longevity,
            "−10% to the mortality rates and +1 point of improvement (FSI 4.2 6.3)");
        Add("Disability", "Life underwriting risk (FSI 4.2)", "Disability-morbidity", S.Disability,
            $"Medical expense {S.DisabilityMedical:N0} + income protection and lump sum {S.DisabilityIncome:N0} (FSI 4.2 7.6)");
        Add("Lapse", "Life underwriting risk (FSI 4.2)", "Lapse", S.Lapse,
            $"max(mass {S.LapseMass:N0}, level {S.LapseLevel:N0}, combined {S.LapseCombined:N0}) (FSI 4.2 8.4)");
        Add("Expense", "Life underwriting risk (FSI 4.2)", "Expense", S.Expense,
            "+10% expenses and +max(2 points, 20%) expense inflation (FSI 4.2 9.4)");
        Add("LifeCatastrophe", "Life underwriting risk (FSI 4.2)", "Catastrophe", S.LifeCatastrophe,
            $"Mortality {S.CatastropheMortality:N0}, morbidity {S.CatastropheMorbidity:N0} at 0.25 (FSI 4.2 10)");
        Add("Retrenchment", "Life underwriting risk (FSI 4.2)", "Retrenchment", S.Retrenchment,
            "+50% to the retrenchment inception rates (FSI 4.2 11.3)");
        // Unlike market and non-life, life diversification is taken against LifeRisk itself.
        Add("LifeDiversification", "Life underwriting risk (FSI 4.2)", "Diversification",
            -(S.LifeUndiversified - S.LifeRisk), "CorrLife (FSI 4.2 4.9)");
        Add("Life", "Life underwriting risk (FSI 4.2)", "Life underwriting risk", S.LifeRisk, S.LifeRiskSource);

        Add("PremiumReserve", "Non-life underwriting risk (FSI 4.3)", "Premium and reserve", S.PremiumReserveRisk,
            $"3 × σ {S.NonLifeSigma:P2} × V {S.NonLifeVolume:N0} (FSI 4.3 5.3)");
        Add("NonLifeLapse", "Non-life underwriting risk (FSI 4.3)", "Lapse", S.NonLifeLapse,
            "SAM tab, NonLifeLapseRisk (FSI 4.3 6.3)");
        Add("NonLifeCatastrophe", "Non-life underwriting risk (FSI 4.3)", "Catastrophe", S.CatastropheRisk,
            $"Method 1 {S.CatastropheMethod1:N0}, Method 2 {S.CatastropheMethod2:N0} (FSI 4.3 7.6)");
        Add("NonLifeDiversification", "Non-life underwriting risk (FSI 4.3)", "Diversification",
            -(S.NonLifeUndiversified - S.NonLifeDiversified), "CorrNL (FSI 4.3 4.8)");
        // Mitigation reduces the requirement, while impairment and the first-party requirement add
        // to it, so the row can have either sign.
        Add("NonLifeMitigation", "Non-life underwriting risk (FSI 4.3)", "Risk mitigation and risk sharing",
            -S.NonLifeMitigation + S.RiskMitigationImpairment + S.FirstPartyRequirement,
            "− RM_SL − RM_other − ADJ_Lossabs + IMP_SL_Other + SCR_nl_fp (FSI 4.3 4.8)");
        Add("NonLife", "Non-life underwriting risk (FSI 4.3)", "Non-life underwriting risk", S.NonLifeRisk, S.NonLifeRiskSource);

        // The module totals are repeated under SCR ids so that the SCR section has its own rows
        // apart from the module sections.
        Add("ScrMarket", "Solvency capital requirement (FSI 4)", "Market risk", S.MarketRisk, "");
        Add("ScrLife", "Solvency capital requirement (FSI 4)", "Life underwriting risk", S.LifeRisk, "");
        Add("ScrNonLife", "Solvency capital requirement (FSI 4)", "Non-life underwriting risk", S.NonLifeRisk, "");
        Add("BscrDiversification", "Solvency capital requirement (FSI 4)", "Diversification",
            -(S.BscrUndiversified - S.Bscr), "CorrBSCR (FSI 4 6)");
        Add("Bscr", "Solvency capital requirement (FSI 4)", "Basic SCR", S.Bscr, "");

        Add("Operational", "Solvency capital requirement (FSI 4)", "Operational risk", S.OperationalRisk, S.OperationalSource);
        Add("Participations", "Solvency capital requirement (FSI 4)", "Insurance-related participations",
            S.ParticipationRisk, S.ParticipationSource);
        Add("AdjustmentDeferredTaxes", "Solvency capital requirement (FSI 4)", "Loss-absorbing capacity of deferred taxes",
            S.AdjustmentDeferredTaxes, S.DeferredTaxSource);
        // The basis text sets out how the SCR is composed; the amount is S.Scr as already
        // calculated.
        Add("Scr", "Solvency capital requirement (FSI 4)", "SCR" , S.Scr, "BSCR + SCR_Op + SCR_Part + Adj_DT (FSI 4 5)");
        Add("Mcr", "Solvency capital requirement (FSI 4)", "MCR", S.MinimumCapitalRequirement,
            $"Linear {S.McrLinear:N0} within {S.McrFloor:N0}–{S.McrCap:N0}, at least {S.AbsoluteMinimum:N0} (FSI 3)");
    }

    /// <summary>
    /// Must run before any charge that reads _out.Liabilities or _liabilityInputs, because it fills
    /// both. It also sets the reinsurance flags used elsewhere.
    /// </summary>
    private void PrepareLiabilities()
    {
        // Best estimates from the shared projection are looked up by liability id. A liability
        // with no entry gets a best estimate of 0.
        var bes = CanadaCommon.ById(_shared.Liabilities, x => x.Id);
        _reinsuranceRows = _out.Assets.Any(x => x.Category == "Reinsurance asset");
        _reinsuranceShare = ReinsuranceAsset.Shares(_run);
        var reinsurance = _inputs.Item("ReinsurerCqs");
        // The run-wide default step rounds ReinsurerCqs and caps it at 18. For example, 3.6
        // becomes 4 and 25 becomes 18, while a missing value or one below 1 gives 0.
        var defaultStep = reinsurance is >= 1 ? (int)Math.Min(18, Math.Round(reinsurance.Value)) : 0;

        foreach (var liability in _run.Liabilities)
        {
            // The line is null when the liability has no SAM row, so every read from it uses ?.
            // and a fallback.
            _liabilityLines.TryGetValue(liability.Id, out var line);
            var profile = _profiles[liability.Id];
            var fx = CanadaCommon.Fx(_run, liability.Currency);
            var gross = bes.TryGetValue(liability.Id, out var be) ? be.BaseBel : 0.0;
            // Duration stays null unless the projected duration is finite and positive.
            double? duration = be is not null && double.IsFinite(be.PvWeightedDuration) &&
                            be.PvWeightedDuration > 0
                ? be.PvWeightedDuration
                : null;
            // Liabilities without insurance terms are treated as wholly retained.
            var ceded = liability.InsuranceTerms is { } ceding
                ? LicatLiabilityModel.CededShare(ceding)
                : 0.0;

            // Converts an input to the reporting currency. A missing or non-finite input becomes
            // null, so the ?? fallbacks below apply. Gross divides by the retained share: net 800
            // with 20% ceded gives 1,000, and a fully ceded line returns the net to avoid dividing
            // by zero.
            double? Amount(double? v) => v is { } x && double.IsFinite(x) ? x * fx : null;
            // The input is the net premium; the gross refers to the same business, grossed up by the ceded share.
            double Gross(double net) => ceded < 1 - 1e-9 ? net / (1 - ceded) : net;

            var eligibility = SamClassifier.IpEligibility(liability, line, profile.Business, profile.Product);
            var result = new SamLiabilityChargeResult
            {
                LiabilityId = liability.Id,
                Name = liability.Name,
                LiabilityClass = liability.LiabilityClass,
                Currency = liability.Currency,
                Business = profile.Business,
                Product = profile.Product,
                Line = profile.Line,
                Component = profile.Component,
                ClassSource = profile.Source + "; illiquidity premium: " + eligibility.Note,
                BestEstimate = gross,
                CededShare = ceded,
                NetBestEstimate = gross * (1.0 - ceded),
                Duration = duration,
                InflationLinked = line?.InflationLinked
                                  ?? LiabilityProductModel.KindOf(liability.InsuranceTerms) ==
                                     LiabilityProductModel.Kind.IndexedAnnuity,
                IpEligible = eligibility.Eligible
            };
            // Only life business gets an investment category; other business keeps the default.
            result.InvestmentCategory = profile.Business == "Life"
                ? SamItemCatalog.InvestmentCategory(profile.Product)
                : default;
            result.InvestmentExpenses = Math.Max(0, Amount(line?.Expenses12m) ?? 0.0);
            // Without an input, assets under management default to the net best estimate, floored
            // at zero.
            result.AssetsUnderManagement = Math.Max(0,
                Amount(line?.AssetsUnderManagement) ?? result.NetBestEstimate);
            result.CapitalAtRisk = Math.Max(0, Amount(line?.CapitalAtRisk) ?? 0.0);
            if (profile.Business == "Non-life")
            {
                result.PremiumNext12m = Math.Max(0, Amount(line?.NetPremiumNext12m) ?? 0.0);
                result.PremiumLast12m = Math.Max(0, Amount(line?.NetPremiumLast12m) ?? 0.0);
                result.FuturePremiumExisting = Math.Max(0, Amount(line?.FuturePremiumExisting) ?? 0.0);
                result.FuturePremiumFuture = Math.Max(0, Amount(line?.FuturePremiumFuture) ?? 0.0);
                // When method 2 applies by default and no cat premium is given, the grossed-up
                // next-12-month premium is used; otherwise it is 0.
                var method2 = Method2ByDefault(profile.Line, line?.Line);
                result.CatMethod2Premium = Math.Max(0,
                    Amount(line?.CatMethod2Premium) ?? (method2 ? Gross(result.PremiumNext12m) : 0.0));
                // A claims provision feeds the reserve volume only; the premium fallback below
                // applies only to other components.
                if (result.Component == "Claims provision")
                {
                    result.ReserveVolume = Math.Max(0, result.NetBestEstimate);
                }
                else if (result.PremiumNext12m <= 0 && result.PremiumLast12m <= 0
                                                    && result.NetBestEstimate > 0)
                {
                    // Without a premium input, the best estimate stands in for the premium volume (model assumption).
                    result.PremiumNext12m = result.NetBestEstimate;
                    // An explicit CatMethod2Premium input is kept, otherwise the gross best
                    // estimate replaces the earlier premium-based fallback.
                    if (line?.CatMethod2Premium is null && method2)
                        result.CatMethod2Premium = result.BestEstimate;
                    Note(result,
                        "No SAM_NetPremiumNext12m or SAM_NetPremiumLast12m: the premium provision "
                        + "stands in for the premium volume (model assumption).");
                    Issue("Warning", "Non-life", liability.Id,
                        $"{liability.Id}: a premium provision without SAM_NetPremiumNext12m or "
                        + $"SAM_NetPremiumLast12m — its best estimate stands in for the premium "
                        + $"volume P.");
                }
            }
            // Earned premium is taken from the first source available: the explicit input, then
            // the non-life last-12-month premium grossed up, then policy count × premium per
            // policy for life, and otherwise none.
            if (Amount(line?.EarnedPremium12m) is { } earned)
            {
                result.EarnedPremium12m = Math.Max(0, earned);
                result.PremiumSource = "Liabilities tab, SAM_EarnedPremium12m";
            }
            else if (profile.Business == "Non-life" && result.PremiumLast12m > 0)
            {
                result.EarnedPremium12m = Gross(result.PremiumLast12m);
                result.PremiumSource = "SAM_NetPremiumLast12m grossed up by the ceded share "
                                       + "(enter SAM_EarnedPremium12m)";
            }
            else if (liability.InsuranceTerms is { } terms && profile.Business == "Life"
                                                           && terms.PolicyCount > 0d)
            {
                // The product is floored at zero before conversion, so a negative premium per
                // policy yields zero earned premium.
                result.EarnedPremium12m =
                    Math.Max(0.0, terms.PolicyCount * terms.PremiumPerPolicy) * fx;
                result.PremiumSource = result.EarnedPremium12m > 0.0
                    ? "PolicyCount × PremiumPerPolicy (enter SAM_EarnedPremium12m)"
                    : "No premium (enter SAM_EarnedPremium12m)";
            }
            else
            {
                result.PremiumSource = "No premium (enter SAM_EarnedPremium12m)";
            }
            if (Amount(line?.EarnedPremiumPrior12m) is { } priorEarned)
                result.EarnedPremiumPrior12m = Math.Max(0, priorEarned);
            var step = SamItemCatalog.NormalizeStep(line?.ReinsurerCqs, null);
            // A normalized step of 0 falls back to the run default, and a negative step is treated
            // as 18.
            result.ReinsurerStep = step != 0 ? (step < 0 ? 18 : step) : defaultStep;
            // Runs only when no step was found at all and part of the business is ceded.
            if (result.ReinsurerStep == 0 && ceded > 0)
                // The Solvency II credit quality step (0-6) of the reinsurance counterparty maps onto the 18-step scale.
                if (liability.InsuranceTerms is { ReinsuranceCounterpartyCqs: >= 0 and <= 6 } cp)
                {
                    // Maps credit quality steps 0–6 by index. For example, step 3 becomes
                    // reinsurer step 7.
                    int[] capitalMap = [1, 2, 4, 7, 9, 14, 18];
                    result.ReinsurerStep = capitalMap[cp.ReinsuranceCounterpartyCqs];
                    Note(result,
                        $"Reinsurer step {result.ReinsurerStep} from the Solvency II credit "
                        + $"quality step {cp.ReinsuranceCounterpartyCqs} of the reinsurance "
                        + $"counterparty (model assumption; set SAM_ReinsurerCqs).");
                }
            // A negative gross best estimate is floored at zero before the reinsurance asset share
            // is applied.
            result.ReinsurersShare = Math.Max(0.0, gross) * ReinsuranceAsset.ShareOf(_reinsuranceShare, liability.Id);
            // Keeps the input liability by id for later lookups alongside the result row.
            _liabilityInputs[liability.Id] = liability;
            _out.Liabilities.Add(result);
        }

        // Other liabilities carry no insurance charge: their best estimate and net best estimate
        // are both the converted amount, and they are marked "Not applicable".
        foreach (var other in _run.OtherLiabilities)
        {
            _otherLines.TryGetValue(other.Id, out var line);
            var amount = other.Amount * CanadaCommon.Fx(_run, other.Currency);
            // A non-empty tier marks the liability as subordinated own funds, which changes both
            // its source text and its coverage note.
            var tier = SamItemCatalog.NormalizeTier(line?.OwnFundsTier);
            _out.Liabilities.Add(new SamLiabilityChargeResult
            {
                LiabilityId = other.Id,
                Name = other.Name,
                LiabilityKind = "Other liability",
                LiabilityClass = other.Category,
                Currency = other.Currency,
                BestEstimate = amount,
                NetBestEstimate = amount,
                OwnFundsTier = tier,
                Status = "Not applicable",
                ClassSource = tier.Length > 0
                    ? "Other Liabilities tab, SAM_OwnFundsTier (" + tier + ")"
                    : "Other liability",
                CoverageNote = (tier.Length > 0
                                   ? "Subordinated liability counted as " + tier +
                                     " own funds (FSI 2.3): a change in its value is a change " +
                                     "in the own funds it counts as, so it is left out of the interest rate and " +
                                     "currency risks (model assumption)."
                                   : "Other liability: no insurance risk; in the interest rate " +
                                     "and currency risks.")
            });
        }
    }
}
