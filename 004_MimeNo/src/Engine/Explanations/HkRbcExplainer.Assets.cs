/*
 * Builds the explanation section for one HK RBC asset charge row, laying the asset's one-way
 * stresses out as a chain of labelled rows. It records the classification, the optional duration
 * and term, the balance sheet value and exposure, and the share the insurer keeps. It then walks
 * credit spread, equity, property, counterparty default and other risk or deduction, sums them,
 * and shows what the part keeps and the rate scenario changes. Every row goes into one builder,
 * and each key that Input, Derive or FactorRow returns feeds later formula templates, where {n}
 * points to the n-th key in the list passed. Whether the basis is "2026" switches the
 * infrastructure and crypto treatment throughout.
 */
using MimeNo.Engine.Canada;
using MimeNo.Engine.HongKong;
using MimeNo.Models;

using RuleReg = MimeNo.Engine.Explanations.Regulation;

namespace MimeNo.Engine.Explanations;

public sealed partial class HkRbcExplainer
{
    #region Module 2 assets (market, credit spread, equity, property)

    /// <summary>
    /// Each loss mostly shows the figure already on the row; the formula strings and key lists
    /// document how that figure is built, and the method does not recompute it.
    /// </summary>
    private static ExplanationSection AssetSection(HkRbcAssetChargeResult row, ExplanationContext ctx)
    {
        // The package, book, input items and basis are read from the context once and reused by
        // every factor lookup and text choice below.
        var package = Package(ctx);
        var book = Book(ctx);
        var inputs = Inputs(ctx);
        var basis = Basis(ctx);
        // Only the exact basis string "2026" counts as current; any other basis takes the older
        // branches for infrastructure, equity reduction and crypto assets.
        var current = basis == "2026";
        // The matching asset may be missing, so it can be null; it is used only for the convexity
        // in the duration path.
        var asset = ctx.Results.Assets.FirstOrDefault(x => Same(x.Id, row.AssetId));
        // All rows go into this single builder in order, and the finished section comes from Build
        // at the end.
        var b = NewBuilder(ctx);

        b.Summary($"HK RBC risks of asset {row.AssetId} ({row.AssetName}): {row.Category}, {BandText(row.RatingBand)}, {PartText(row.Part)}.");

        b.Group("Classification", "Category, rating band and term decide the stresses; the HKRBC_ columns on the Assets tab replace the inferred values.");
        b.Text("hk.a.category", "HK RBC category", row.Category, row.CategorySource);
        b.Text("hk.a.band", "Credit rating band", BandText(row.RatingBand), row.RatingSource, RuleReg.HkRbc.CreditSpread);
        b.Text("hk.a.part", "Part", row.Part, "HKRBC_Fund (blank = the rest of the business)", RuleReg.HkRbc.Parts);
        b.Text("hk.a.irs", "Interest-rate sensitive", YesNo(row.InterestRateSensitive), "Assets tab: revalued in the interest rate scenarios when it has contractual cash flows", RuleReg.HkRbc.InterestRate, cells: [nameof(HkRbcAssetChargeResult.InterestRateSensitive)]);
        b.Text("hk.a.green", "Green bond", YesNo(row.GreenBond), "HKRBC_GreenBond: a green bond meeting r.48(3)(c) takes 90% of the spread shock", RuleReg.HkRbc.CreditSpread, cells: [nameof(HkRbcAssetChargeResult.GreenBond)]);
        // An empty Infrastructure string is shown as "No"; the source text differs by basis
        // because the reduction factors only take effect on the current basis.
        b.Text("hk.a.infra", "Eligible infrastructure", row.Infrastructure.Length == 0 ? "No" : row.Infrastructure, current ? "HKRBC_Infrastructure (Category A or B; r.44A)" : "HKRBC_Infrastructure: the reduction factors apply from 31 December 2026 (rules basis 2026)", RuleReg.HkRbc.EquityInfrastructure);

        // Present or absent, the duration keeps the same key "hk.a.duration", so the row always
        // exists and only its kind changes.
        if (row.Duration is { } duration)
        {
            b.Input("hk.a.duration", "Spread duration", duration, ExplanationFormat.Years,
                row.DurationSource, RuleReg.HkRbc.CreditSpread, cells: [nameof(HkRbcAssetChargeResult.Duration)]);
        }
        else
        {
            // A blank DurationSource falls back to a fixed "No duration." note instead of an empty
            // explanation.
            b.NotApplicable("hk.a.duration", "Spread duration",
                string.IsNullOrWhiteSpace(row.DurationSource) ? "No duration." : row.DurationSource, ExplanationFormat.Years,
                RuleReg.HkRbc.CreditSpread, [nameof(HkRbcAssetChargeResult.Duration)]);
        }

        if (row.RemainingTermYears is { } term)
        {
            // The Table 4 bucket is added to the source text only when TermBucket is non-empty.
            b.Input("hk.a.term", "Term to maturity", term, ExplanationFormat.Years,
                row.TermBucket.Length > 0
                    ? "Remaining term (the maturity on the Assets tab, else the spread duration); Table 4 bucket " + row.TermBucket
                    : "Remaining term (the maturity on the Assets tab, else the spread duration)",
                RuleReg.HkRbc.CreditSpread, cells: [nameof(HkRbcAssetChargeResult.RemainingTermYears)]);
        }
        else
        {
            // The term falls back to the duration, so with neither of them there is no term to
            // show.
            b.NotApplicable("hk.a.term", "Term to maturity", "No maturity and no duration.", ExplanationFormat.Years,
                RuleReg.HkRbc.CreditSpread, [nameof(HkRbcAssetChargeResult.RemainingTermYears)]);
        }

        // The key returned here is the only input of the exposure derivation below.
        var value = b.Input("hk.a.value", "Balance sheet value", row.BalanceSheetValue, ExplanationFormat.Amount,
            "Shared valuation of the asset", cells: [nameof(HkRbcAssetChargeResult.BalanceSheetValue)]);
        // Exposure floors the value at zero: a balance sheet value of −50 gives exposure 0, and
        // 1,000 stays 1,000.
        var exposure = CanadaExplainerSupport.Derive(b, "hk.a.exposure", "Exposure", row.Exposure,
            "MAX(0,{0})", [value], "Balance sheet value, not below zero", "Exposure", ExplanationFormat.Amount, null, [nameof(HkRbcAssetChargeResult.Exposure)]);

        // The key is reused by the share kept and by the counterparty, other risk and crypto
        // deduction formulas.
        var policyholder = b.Input("hk.a.ps", "Policy holder share", row.PolicyholderShare, ExplanationFormat.Percent,
            "HKRBC_PolicyholderShare (0 when blank): the part of the gains and losses passed to policy holders by contract",
            RuleReg.HkRbc.MarketRisk, cells: [nameof(HkRbcAssetChargeResult.PolicyholderShare)]);
        var loss = b.Input("hk.a.fdb", "FDB absorption", row.FdbAbsorption, ExplanationFormat.Percent,
            "HKRBC_FdbAbsorption (0 when blank): the share of the rest absorbed by future discretionary benefits (the loss absorbing capacity)",
            RuleReg.HkRbc.LossAbsorbingCapacity, cells: [nameof(HkRbcAssetChargeResult.FdbAbsorption)]);
        // Computed here rather than read from the row, because it also drives the test before the
        // kept-loss group; with a policy holder share of 0.3 and FDB absorption of 0.2 it is 0.7 ×
        // 0.8 = 0.56.
        var kept = (1 - row.PolicyholderShare) * (1 - row.FdbAbsorption);
        var keep = CanadaExplainerSupport.Derive(b, "hk.a.keep", "Share kept by the insurer", kept,
            "(1-{0})*(1-{1})", [policyholder, loss], "(1 − policy holder share) × (1 − FDB absorption)", "Share kept by the insurer",
            ExplanationFormat.Percent, RuleReg.HkRbc.LossAbsorbingCapacity);

        // Credit spread risk.
        b.Group("Credit spread risk (r.48)", "The Table 4 shock of the band and term, × the green bond and infrastructure factors, added to the holding's spread.");
        // Every path below adds exactly one key to this list, which the total reads as element 0.
        var spreadInputs = new List<string>();
        if (row.SpreadShock is { } shock)
        {
            // IndexOf returns −1 when TermBucket is not one of the known buckets (for example
            // empty), and the Max turns that into bucket 0 for the factor lookup.
            var bucket = System.Math.Max(0, HkRbcFactors.TermBuckets.ToList().IndexOf(row.TermBucket));
            // FactorRow shows the row's shock next to the package factor for this band and bucket,
            // with the band and term text as a prefix.
            var shockKey = FactorRow(b, "hk.a.cs.shock", "Spread shock (Table 4)", shock, package, HkRbcFactors.CreditSpreadShock(book, row.RatingBand, bucket),
                RuleReg.HkRbc.CreditSpread, [nameof(HkRbcAssetChargeResult.SpreadShock)], BandText(row.RatingBand) + ", term " + row.TermBucket + ": ");

            // Collects one key for each reduction that applies, so the reduction formula can be
            // built from however many there are.
            var reduction = new List<string>();
            if (row.GreenBond)
            {
                reduction.Add(Factor(b, "hk.a.cs.green", "Green bond factor", package, HkRbcFactors.GreenBondFactor(book), RuleReg.HkRbc.CreditSpread, ExplanationFormat.Factor));
            }

            // The infrastructure spread factor is used only on the current basis, even when the
            // Infrastructure column is filled.
            if (row.Infrastructure.Length > 0 && current)
            {
                // A missing InfrastructureParameterCreditSpread item becomes 0, which by the
                // Category A text gives 0.7 − 0.1 × 0 = 0.7; a parameter of 1 would give 0.6.
                var parameter = inputs.Item("InfrastructureParameterCreditSpread").GetValueOrDefault();
                var infrastructureFactor = HkRbcFactors.InfrastructureSpreadFactor(book, row.Infrastructure, parameter);
                reduction.Add(b.Input("hk.a.cs.infra", "Eligible infrastructure factor (" + row.Infrastructure + ")", infrastructureFactor, ExplanationFormat.Factor,
                    row.Infrastructure == "Category B" ? "Table 4A, Category B" : $"Table 4A, Category A: 0.7 − 0.1 × Parameter ({parameter.ToString("0.###", CanadaExplainerSupport.Inv)}, InfrastructureParameterCreditSpread)",
                    RuleReg.HkRbc.CreditSpread));
            }

            // The template gets one placeholder per collected key: green bond alone gives "{0}",
            // green bond plus infrastructure gives "{0}*{1}"; with neither, the factor is shown as
            // a plain input described as 1.
            var reductionKey = reduction.Count > 0
                ? CanadaExplainerSupport.Derive(b, "hk.a.cs.reduction", "Reduction factor", row.SpreadReductionFactor,
                    string.Join("*", reduction.Select((_, i) => $"{{{i}}}")), reduction,
                    "Green bond factor × infrastructure factor", "Reduction factor", ExplanationFormat.Factor, RuleReg.HkRbc.CreditSpread,
                    [nameof(HkRbcAssetChargeResult.SpreadReductionFactor)])
                : b.Input("hk.a.cs.reduction", "Reduction factor", row.SpreadReductionFactor, ExplanationFormat.Factor,
                    "Neither a green bond nor an eligible infrastructure investment (rules basis 2026): 1",
                    RuleReg.HkRbc.CreditSpread, cells: [nameof(HkRbcAssetChargeResult.SpreadReductionFactor)]);

            // The applied shock is worked out from the row's shock and reduction factor: a 2%
            // shock with a 0.9 green bond factor gives 1.8%.
            var applied = CanadaExplainerSupport.Derive(b, "hk.a.cs.applied", "Spread shock applied", shock * row.SpreadReductionFactor,
                "{0}*{1}", [shockKey, reductionKey], "Spread shock × reduction factor", "Spread shock applied", ExplanationFormat.Percent, RuleReg.HkRbc.CreditSpread);

            // Revaluation is used only when the method string is "Revaluation" and both model
            // values are present; otherwise the duration path runs, even for a holding flagged
            // Revaluation.
            if (row.CreditSpreadMethod == "Revaluation" && row.SpreadBaseValue is { } baseValue && row.SpreadStressedValue is { } stressedValue)
            {
                var baseKey = b.Input("hk.a.cs.base", "Model value at the opening spread", baseValue, ExplanationFormat.Amount,
                    "The pricer, at the spread the opening valuation solved (CreditSpreadMethod Revaluation)",
                    RuleReg.HkRbc.CreditSpread, cells: [nameof(HkRbcAssetChargeResult.SpreadBaseValue)]);
                var stressedKey = b.Input("hk.a.cs.stressed", "Model value with the shock added", stressedValue, ExplanationFormat.Amount,
                    "The pricer, repriced with the shock applied added to the holding's spread on the same curves and cash flows",
                    RuleReg.HkRbc.CreditSpread, cells: [nameof(HkRbcAssetChargeResult.SpreadStressedValue)]);
                // In the template {1} is the opening value and {2} the repriced one, and the ratio
                // is clamped to [0,1]: exposure 1,000, opening 100 and repriced 95 give 1,000 × (1
                // − 0.95) = 50, while a repriced value above the opening value gives 0.
                spreadInputs.Add(CanadaExplainerSupport.Derive(b, "hk.a.cs.loss", "Credit spread loss", row.CreditSpreadLoss,
                    "{0}*(1-MIN(1,MAX(0,{2}/{1})))", [exposure, baseKey, stressedKey],
                    "Exposure × (1 − repriced value ÷ opening model value), the ratio between 0 and 1", "Credit spread loss",
                    ExplanationFormat.Amount, RuleReg.HkRbc.CreditSpread, [nameof(HkRbcAssetChargeResult.CreditSpreadLoss)]));
            }
            else
            {
                // Both model value rows are still emitted as not applicable, so the section keeps
                // the same keys whichever valuation path is taken.
                b.NotApplicable("hk.a.cs.base", "Model value at the opening spread", "Valued by duration (CreditSpreadMethod Duration, a fund, or a holding the pricer does not reprice).",
                    ExplanationFormat.Amount, RuleReg.HkRbc.CreditSpread, [nameof(HkRbcAssetChargeResult.SpreadBaseValue)]);
                b.NotApplicable("hk.a.cs.stressed", "Model value with the shock added", "Valued by duration (CreditSpreadMethod Duration, a fund, or a holding the pricer does not reprice).",
                    ExplanationFormat.Amount, RuleReg.HkRbc.CreditSpread, [nameof(HkRbcAssetChargeResult.SpreadStressedValue)]);
                // A missing duration becomes 0, so D·s is 0 and the clamped factor, and therefore
                // the loss, is 0.
                var usedDuration = row.Duration ?? 0d;
                // Convexity is used only when the asset was found and its convexity is finite and
                // positive; NaN, infinite, zero or negative values and a missing asset all give 0.
                var convexity = asset is not null && double.IsFinite(asset.Convexity) && asset.Convexity > 0 ? asset.Convexity : 0d;
                var durationKey = b.Input("hk.a.cs.d", "Duration D used", usedDuration, ExplanationFormat.Years,
                    row.Duration is not null ? "The spread duration above" : "No duration: no loss (enter HKRBC_Duration)", RuleReg.HkRbc.CreditSpread);
                var convexityKey = b.Input("hk.a.cs.c", "Convexity C used", convexity, ExplanationFormat.Number,
                    convexity > 0 ? "Convexity of the shared valuation" : "No convexity: 0", RuleReg.HkRbc.CreditSpread);

                // A positive equity share here means part of the holding is equity, so only the
                // remaining (1 − share) is charged for spread risk.
                if (row.EquityShare > 0)
                {
                    var equityShare = b.Input("hk.a.cs.eqshare", "Equity share of the fund", row.EquityShare, ExplanationFormat.Percent,
                        "Look-through equity exposure ÷ look-through value: the rest is in the credit spread risk", RuleReg.HkRbc.CreditSpread);
                    // With exposure 1,000, equity share 0.4, D 5, s 0.018 and C 30: D·s = 0.09,
                    // ½C·s² = 0.00486, factor 0.08514, loss 1,000 × 0.6 × 0.08514 = 51.084; {3} is
                    // the applied shock and is squared in the convexity term.
                    spreadInputs.Add(CanadaExplainerSupport.Derive(b, "hk.a.cs.loss", "Credit spread loss", row.CreditSpreadLoss,
                        "{0}*(1-{1})*MIN(1,MAX(0,{2}*{3}-0.5*{4}*{3}^2))", [exposure, equityShare, durationKey, applied, convexityKey],
                        "Exposure × (1 − equity share) × (D·s − ½C·s²), the factor between 0 and 1", "Credit spread loss",
                        ExplanationFormat.Amount, RuleReg.HkRbc.CreditSpread, [nameof(HkRbcAssetChargeResult.CreditSpreadLoss)]));
                }
                else
                {
                    // The same duration and convexity factor without the equity split, so the
                    // indices shift: {2} is the applied shock here.
                    spreadInputs.Add(CanadaExplainerSupport.Derive(b, "hk.a.cs.loss", "Credit spread loss", row.CreditSpreadLoss,
                        "{0}*MIN(1,MAX(0,{1}*{2}-0.5*{3}*{2}^2))", [exposure, durationKey, applied, convexityKey],
                        "Exposure × (D·s − ½C·s²), the factor between 0 and 1", "Credit spread loss",
                        ExplanationFormat.Amount, RuleReg.HkRbc.CreditSpread, [nameof(HkRbcAssetChargeResult.CreditSpreadLoss)]));
                }
            }
        }
        else
        {
            // One note serves every not-applicable row and the loss row, naming the exemption when
            // SpreadExemption is non-empty.
            var note = row.SpreadExemption.Length > 0 ? "Exempt from the credit spread risk: " + row.SpreadExemption + "." : "Not in the credit spread risk (not a bond, loan, securitisation or fixed income fund, or wholly equity).";
            b.NotApplicable("hk.a.cs.shock", "Spread shock (Table 4)", note, ExplanationFormat.Percent, RuleReg.HkRbc.CreditSpread, [nameof(HkRbcAssetChargeResult.SpreadShock)]);
            b.NotApplicable("hk.a.cs.reduction", "Reduction factor", note, ExplanationFormat.Factor, RuleReg.HkRbc.CreditSpread, [nameof(HkRbcAssetChargeResult.SpreadReductionFactor)]);
            b.NotApplicable("hk.a.cs.base", "Model value at the opening spread", note, ExplanationFormat.Amount, RuleReg.HkRbc.CreditSpread, [nameof(HkRbcAssetChargeResult.SpreadBaseValue)]);
            b.NotApplicable("hk.a.cs.stressed", "Model value with the shock added", note, ExplanationFormat.Amount, RuleReg.HkRbc.CreditSpread, [nameof(HkRbcAssetChargeResult.SpreadStressedValue)]);
            // The loss is still added as a plain input so the total always has a credit spread key
            // to add.
            spreadInputs.Add(b.Input("hk.a.cs.loss", "Credit spread loss", row.CreditSpreadLoss, ExplanationFormat.Amount, note,
                RuleReg.HkRbc.CreditSpread, cells: [nameof(HkRbcAssetChargeResult.CreditSpreadLoss)]));
        }

        // Equity risk.
        b.Group("Equity risk (r.49)", current ? "Exposure × equity share × the Table 5 stress (with the countercyclical adjustment on listed, no look-through and other equity, r.49(2)(a)), × the Table 5A factor for eligible infrastructure." : "Exposure × equity share × the Table 5 stress, with the countercyclical adjustment on listed, no look-through and other equity (r.49(2)(a)).");

        // Like the spread list, each equity branch adds exactly one key, which the total and the
        // kept equity loss read as element 0.
        var equityKeys = new List<string>();
        if (row.EquityFactor is { } equityStress)
        {
            b.Text("hk.a.eq.type", "Equity type", row.EquityType, "The category (listed infrastructure as developed listed equity, unlisted infrastructure as other equity), or the fund's look-through", RuleReg.HkRbc.Equity);
            var shareKey = b.Input("hk.a.eq.share", "Equity share", row.EquityShare, ExplanationFormat.Percent,
                HkRbcItemCatalog.IsFund(row.Category) ? "Look-through equity exposure ÷ look-through value (without look-through data: 100% equity fund, 50% mixed fund; a fund without look-through wholly)" : "Direct holding: 100%",
                RuleReg.HkRbc.Equity, cells: [nameof(HkRbcAssetChargeResult.EquityShare)]);

            string stressKey;
            // Three cases: an equity type that is itself an asset category gets its Table 5 stress
            // built up here; a fund without look-through gets its base stress plus the
            // countercyclical adjustment; any other type is a look-through fund whose weighted
            // stress is shown as one input.
            if (HkRbcItemCatalog.AssetCategories.Contains(row.EquityType))
            {
                // The listed flag only changes the Category A text between 0.8 and 0.7 for the
                // infrastructure factor.
                var listed = row.Category is "Listed equity — developed market" or "Listed equity — emerging market" or "Infrastructure equity — listed";
                var parts = new List<string>
                {
                    Factor(b, "hk.a.eq.base", "Stress of " + row.EquityType.ToLowerInvariant(), package, HkRbcFactors.EquityFactor(book, row.EquityType), RuleReg.HkRbc.Equity, ExplanationFormat.Percent),
                };
                // The template grows with the parts: "{0}" alone, "({0}+{1})" with the adjustment,
                // and the infrastructure factor is appended with its own index.
                var formula = "{0}";
                var countercyclical = HkRbcFactors.CountercyclicalApplies(row.EquityType);
                if (countercyclical)
                {
                    // A missing CountercyclicalAdjustment item is passed as 0, and the note says
                    // so.
                    var adjustment = inputs.Item("CountercyclicalAdjustment");
                    parts.Add(b.Input("hk.a.eq.cca", "Countercyclical adjustment", HkRbcFactors.CountercyclicalAdjustment(book, adjustment.GetValueOrDefault(), basis), ExplanationFormat.Percent,
                        adjustment is null ? "No CountercyclicalAdjustment on the HKRBC tab: 0" : "HKRBC tab, Items, CountercyclicalAdjustment (kept within the cap)",
                        RuleReg.HkRbc.Equity));
                    // The brackets make the adjustment add to the Table 5 stress before any
                    // infrastructure factor multiplies the sum.
                    formula = "({0}+{1})";
                }

                if (row.EquityReductionFactor is { } reductionFactor)
                {
                    var parameter = inputs.Item("InfrastructureParameterEquity").GetValueOrDefault();
                    parts.Add(b.Input("hk.a.eq.reduction", "Eligible infrastructure factor (" + row.Infrastructure + ")", reductionFactor, ExplanationFormat.Factor,
                        row.Infrastructure == "Category B" ? "Table 5A, Category B" : $"Table 5A, Category A: {(listed ? "0.8" : "0.7")} − 0.1 × Parameter ({parameter.ToString("0.###", CanadaExplainerSupport.Inv)}, InfrastructureParameterEquity)",
                        RuleReg.HkRbc.EquityInfrastructure, cells: [nameof(HkRbcAssetChargeResult.EquityReductionFactor)]));
                    // The index is taken after the factor is added, so it points at the factor
                    // either way: "{0}*{1}" without the adjustment, "({0}+{1})*{2}" with it.
                    formula += $"*{{{parts.Count - 1}}}";
                }

                stressKey = CanadaExplainerSupport.Derive(b, "hk.a.eq.factor", "Equity stress", equityStress, formula, parts,
                    countercyclical ? "(Table 5 stress + countercyclical adjustment) × infrastructure factor" : "Table 5 stress × infrastructure factor", "Equity stress",
                    ExplanationFormat.Percent, RuleReg.HkRbc.Equity, [nameof(HkRbcAssetChargeResult.EquityFactor)]);
            }
            else if (row.Category == "Fund — without look-through")
            {
                // This branch always adds the countercyclical adjustment, without the
                // CountercyclicalApplies check used for the categories above.
                var adjustment = inputs.Item("CountercyclicalAdjustment");
                var baseKey = Factor(b, "hk.a.eq.base", "Stress of a portfolio investment of no look-through", package, HkRbcFactors.EquityFactor(book, "Fund — without look-through"), RuleReg.HkRbc.Equity, ExplanationFormat.Percent);
                var adjustmentKey = b.Input("hk.a.eq.cca", "Countercyclical adjustment", HkRbcFactors.CountercyclicalAdjustment(book, adjustment.GetValueOrDefault(), basis), ExplanationFormat.Percent,
                    adjustment is null ? "No CountercyclicalAdjustment on the HKRBC tab: 0" : "HKRBC tab, Items, CountercyclicalAdjustment (kept within the cap)",
                    RuleReg.HkRbc.Equity);
                stressKey = CanadaExplainerSupport.Derive(b, "hk.a.eq.factor", "Equity stress", equityStress, "{0}+{1}", [baseKey, adjustmentKey],
                    "Table 5 stress + countercyclical adjustment (r.39, r.49(2)(a))", "Equity stress",
                    ExplanationFormat.Percent, RuleReg.HkRbc.Equity, [nameof(HkRbcAssetChargeResult.EquityFactor)]);
            }
            else
            {
                // The weighted stress is not broken into rows; the note points at the package's
                // Market.Equity. factors behind it.
                stressKey = b.Input("hk.a.eq.factor", "Equity stress", equityStress, ExplanationFormat.Percent,
                    "Look-through: type 1 equity at the developed and type 2 at the emerging market listed stress (with the countercyclical adjustment), weighted; without look-through data, the other equity stress with the countercyclical adjustment",
                    RuleReg.HkRbc.Equity, cells: [nameof(HkRbcAssetChargeResult.EquityFactor)], note: FactorsNote(package, ["Market.Equity."], "the equity stresses"));
            }

            // For example exposure 1,000, equity share 50% and stress 45% give an equity loss of
            // 225.
            equityKeys.Add(CanadaExplainerSupport.Derive(b, "hk.a.eq.loss", "Equity loss", row.EquityLoss,
                "{0}*{1}*{2}", [exposure, shareKey, stressKey], "Exposure × equity share × stress", "Equity loss",
                ExplanationFormat.Amount, RuleReg.HkRbc.Equity, [nameof(HkRbcAssetChargeResult.EquityLoss)]));
        }
        else
        {
            // The equity share row is emitted even out of the equity risk, so that key is present
            // on every path.
            b.Input("hk.a.eq.share", "Equity share", row.EquityShare, ExplanationFormat.Percent, "Not in the equity risk.", RuleReg.HkRbc.Equity, cells: [nameof(HkRbcAssetChargeResult.EquityShare)]);
            b.NotApplicable("hk.a.eq.factor", "Equity stress", "Not in the equity risk.", ExplanationFormat.Percent, RuleReg.HkRbc.Equity, [nameof(HkRbcAssetChargeResult.EquityFactor)]);
            equityKeys.Add(b.Input("hk.a.eq.loss", "Equity loss", row.EquityLoss, ExplanationFormat.Amount, "Not in the equity risk.", RuleReg.HkRbc.Equity, cells: [nameof(HkRbcAssetChargeResult.EquityLoss)]));
        }

        // Placed after both equity branches, so a missing reduction factor shows as not applicable
        // whether or not the equity branch ran; the reason text depends on the basis.
        if (row.EquityReductionFactor is null)
        {
            b.NotApplicable("hk.a.eq.reduction", "Eligible infrastructure factor",
                current ? "Not an eligible infrastructure equity investment." : "Rules basis 2024: the Table 5A reduction applies from 31 December 2026.",
                ExplanationFormat.Factor, RuleReg.HkRbc.EquityInfrastructure, [nameof(HkRbcAssetChargeResult.EquityReductionFactor)]);
        }

        // Whether the holding counts as eligible infrastructure equity is read from the row; the
        // text depends on the basis.
        b.Text("hk.a.eq.infra", "In the eligible infrastructure equity risk", YesNo(row.EligibleInfrastructureEquity),
            current ? "HKRBC_Infrastructure on an infrastructure equity holding: combined with the other equity at 75% (Table 3C)" : "Rules basis 2024: no separate infrastructure equity risk",
            RuleReg.HkRbc.EquityInfrastructure, cells: [nameof(HkRbcAssetChargeResult.EligibleInfrastructureEquity)]);

        // Property risk.
        b.Group("Property risk (r.50)", "Exposure × the property stress.");
        string propertyKey;
        // A missing property factor marks the holding as not property, and the loss is then shown
        // as a plain input.
        if (row.PropertyFactor is { } propertyStress)
        {
            var stressKey = FactorRow(b, "hk.a.pr.factor", "Property stress", propertyStress, package,
                HkRbcFactors.PropertyFactor(book), RuleReg.HkRbc.Property, [nameof(HkRbcAssetChargeResult.PropertyFactor)]);
            // Exposure × stress: exposure 1,000 at a 25% stress gives 250.
            propertyKey = CanadaExplainerSupport.Derive(b, "hk.a.pr.loss", "Property loss", row.PropertyLoss,
                "{0}*{1}", [exposure, stressKey], "Exposure × stress", "Property loss", ExplanationFormat.Amount, RuleReg.HkRbc.Property, [nameof(HkRbcAssetChargeResult.PropertyLoss)]);
        }
        else
        {
            b.NotApplicable("hk.a.pr.factor", "Property stress", "Not property.", ExplanationFormat.Percent, RuleReg.HkRbc.Property, [nameof(HkRbcAssetChargeResult.PropertyFactor)]);
            propertyKey = b.Input("hk.a.pr.loss", "Property loss", row.PropertyLoss, ExplanationFormat.Amount, "Not property.", RuleReg.HkRbc.Property, cells: [nameof(HkRbcAssetChargeResult.PropertyLoss)]);
        }

        // Counterparty default risk.
        b.Group("Counterparty default risk (r.81)", "Deposits, reinsurance recoverables, receivables and other assets: exposure × the Table 19 factor of the rating band (100% past due over one year, r.81(7)).");
        // Holds the counterparty key for the total, set on both branches.
        string defaultKey;
        if (row.DefaultFactor is { } defaultStress)
        {
            // Past due items use the single past due factor; every other item uses the band's
            // Table 19 factor.
            var stressKey = row.Category == "Loan, receivable or premium past due over one year"
                ? FactorRow(b, "hk.a.df.factor", "Counterparty default factor", defaultStress, package, HkRbcFactors.PastDueFactor(book),
                    RuleReg.HkRbc.Counterparty, [nameof(HkRbcAssetChargeResult.DefaultFactor)], "Past due for more than one year (r.81(7)): ")
                : FactorRow(b, "hk.a.df.factor", "Counterparty default factor", defaultStress, package, HkRbcFactors.DefaultFactor(book, row.RatingBand),
                    RuleReg.HkRbc.Counterparty, [nameof(HkRbcAssetChargeResult.DefaultFactor)],
                    row.Category == "Bank deposit or cash at bank" && System.Math.Abs(defaultStress - FactorValue(package, HkRbcFactors.DefaultFactor(book, row.RatingBand))) > 1e-12
                        ? BandText(row.RatingBand) + ", × " + Pc(FactorValue(package, HkRbcFactors.ShortDepositShare(book))) + " for a deposit withdrawable within 3 months (r.81(6)): "
                        : BandText(row.RatingBand) + ": ");
            defaultKey = CanadaExplainerSupport.Derive(b, "hk.a.df.loss", "Counterparty default charge", row.DefaultLoss,
                "{0}*{1}", [exposure, stressKey], "Exposure × factor", "Counterparty default charge", ExplanationFormat.Amount, RuleReg.HkRbc.Counterparty, [nameof(HkRbcAssetChargeResult.DefaultLoss)]);
            // Only the policy holder share is taken off here, not the FDB absorption: a charge of
            // 200 with a 25% share leaves 150.
            CanadaExplainerSupport.Derive(b, "hk.a.df.kept", "In the part's counterparty default risk", row.DefaultLoss * (1 - row.PolicyholderShare),
                "{0}*(1-{1})", [defaultKey, policyholder], "Charge × (1 − policy holder share)", "In the part's counterparty default risk", ExplanationFormat.Amount, RuleReg.HkRbc.Counterparty);
        }
        else
        {
            // Cash in notes and coins gets its own reason; every other item without a factor is
            // described as outside the counterparty types.
            var note = row.Category == "Cash in hand (notes and coins)" ? "Cash in notes and coins: no counterparty default charge." : "Not a deposit, reinsurance recoverable or receivable.";
            b.NotApplicable("hk.a.df.factor", "Counterparty default factor", note, ExplanationFormat.Percent, RuleReg.HkRbc.Counterparty, [nameof(HkRbcAssetChargeResult.DefaultFactor)]);
            defaultKey = b.Input("hk.a.df.loss", "Counterparty default charge", row.DefaultLoss, ExplanationFormat.Amount, note, RuleReg.HkRbc.Counterparty, cells: [nameof(HkRbcAssetChargeResult.DefaultLoss)]);
        }

        // Other risk / deduction.
        b.Group(current ? "Other risk (r.85A)" : "Capital deduction (r.8(3)(o))",
            "Crypto assets: a 100% stress in other risk from 31 December 2026; before that, deducted from Unlimited Tier 1.");
        string otherRiskKey;
        // On the current basis a crypto asset takes the stress in other risk, and the capital
        // deduction row is shown only as an input.
        if (row.Category == "Crypto asset" && current)
        {
            var stressKey = Factor(b, "hk.a.or.factor", "Crypto asset stress", package, HkRbcFactors.CryptoStress(book), RuleReg.HkRbc.OtherRisk);
            otherRiskKey = CanadaExplainerSupport.Derive(b, "hk.a.or.loss", "Other risk loss", row.OtherRiskLoss,
                "{0}*{1}", [exposure, stressKey], "Exposure × stress", "Other risk loss", ExplanationFormat.Amount, RuleReg.HkRbc.OtherRisk, [nameof(HkRbcAssetChargeResult.OtherRiskLoss)]);
            // As with counterparty default, only the policy holder share is removed: a loss of 80
            // with a 25% share leaves 60.
            CanadaExplainerSupport.Derive(b, "hk.a.or.kept", "In the part's other risk", row.OtherRiskLoss * (1 - row.PolicyholderShare),
                "{0}*(1-{1})", [otherRiskKey, policyholder], "Loss × (1 − policy holder share)", "In the part's other risk", ExplanationFormat.Amount, RuleReg.HkRbc.OtherRisk);
            b.Input("hk.a.deduction", "Capital deduction", row.CapitalDeduction, ExplanationFormat.Amount, "Rules basis 2026: crypto assets are in other risk, not deducted",
                RuleReg.HkRbc.OtherRisk, cells: [nameof(HkRbcAssetChargeResult.CapitalDeduction)]);
        }
        else if (row.Category == "Crypto asset")
        {
            otherRiskKey = b.Input("hk.a.or.loss", "Other risk loss", row.OtherRiskLoss, ExplanationFormat.Amount, "Rules basis 2024: no other risk",
                RuleReg.HkRbc.CryptoDeduction, cells: [nameof(HkRbcAssetChargeResult.OtherRiskLoss)]);
            // On the older basis the crypto asset is deducted unstressed, at exposure × (1 −
            // policy holder share); the label notes when a CryptoAssets item is present.
            CanadaExplainerSupport.Derive(b, "hk.a.deduction", "Capital deduction", row.CapitalDeduction,
                "{0}*(1-{1})", [exposure, policyholder], "Exposure × (1 − policy holder share), deducted from Unlimited Tier 1 (no stress)",
                "Deducted from Unlimited Tier 1" + (inputs.Item("CryptoAssets") is not null ? " (the CryptoAssets item replaces the rows in the capital base)" : ""),
                ExplanationFormat.Amount, RuleReg.HkRbc.CryptoDeduction, [nameof(HkRbcAssetChargeResult.CapitalDeduction)]);
        }
        else
        {
            // The regulation reference follows the basis even for assets that are not crypto.
            otherRiskKey = b.Input("hk.a.or.loss", "Other risk loss", row.OtherRiskLoss, ExplanationFormat.Amount, "Not a crypto asset.",
                current ? RuleReg.HkRbc.OtherRisk : RuleReg.HkRbc.CryptoDeduction, cells: [nameof(HkRbcAssetChargeResult.OtherRiskLoss)]);
            b.Input("hk.a.deduction", "Capital deduction", row.CapitalDeduction, ExplanationFormat.Amount, "Not a crypto asset.",
                RuleReg.HkRbc.CryptoDeduction, cells: [nameof(HkRbcAssetChargeResult.CapitalDeduction)]);
        }

        // Totals.
        b.Group("One-way stresses in total", "");
        // Adds the one key from each risk, before any policy holder share or FDB absorption; each
        // of the five keys is set on every path above.
        var total = CanadaExplainerSupport.Derive(b, "hk.a.total", "Total stress loss", row.TotalStressLoss,
            "{0}+{1}+{2}+{3}+{4}", [spreadInputs[0], equityKeys[0], propertyKey, defaultKey, otherRiskKey],
            "Credit spread + equity + property + counterparty default + other risk losses, before the policy holder share", "Total stress loss",
            ExplanationFormat.Amount, RuleReg.HkRbc.MarketRisk, [nameof(HkRbcAssetChargeResult.TotalStressLoss)]);
        // The total becomes the result of the totals group and, below, the section headline.
        b.GroupResult(total);

        // Shown only when the insurer keeps less than all (the tolerance keeps a kept share of
        // exactly 1 out despite rounding) and the market losses add up to more than zero;
        // counterparty and other risk are left out because their kept amounts appear above.
        if (kept < 0.999999999999 && row.CreditSpreadLoss + row.EquityLoss + row.PropertyLoss > 0)
        {
            b.Group("What enters the part's market risk", "The losses after the policy holder share and the FDB absorption; the FDB absorption is the loss absorbing capacity (r.43).");
            // Each market loss is scaled by the full share kept: a 50 spread loss with 0.56 kept
            // leaves 28.
            CanadaExplainerSupport.Derive(b, "hk.a.kept.cs", "Credit spread loss kept", row.CreditSpreadLoss * kept,
                "{0}*{1}", [spreadInputs[0], keep], "Loss × share kept", "Credit spread loss kept", ExplanationFormat.Amount, RuleReg.HkRbc.CreditSpread);
            CanadaExplainerSupport.Derive(b, "hk.a.kept.eq", "Equity loss kept", row.EquityLoss * kept,
                "{0}*{1}", [equityKeys[0], keep], "Loss × share kept", "Equity loss kept", ExplanationFormat.Amount, RuleReg.HkRbc.Equity);
            CanadaExplainerSupport.Derive(b, "hk.a.kept.pr", "Property loss kept", row.PropertyLoss * kept,
                "{0}*{1}", [propertyKey, keep], "Loss × share kept", "Property loss kept", ExplanationFormat.Amount, RuleReg.HkRbc.Property);
        }

        // The interest rate changes are shown under the "hk.a." key prefix, as the asset's own
        // change before any share is taken off.
        RateChanges(b, "hk.a.", row.InterestUpChange, row.InterestDownChange, "Change in the asset's value (before the policy holder share and the FDB absorption; the part's change uses the share kept)");

        // A coverage note, when present, is raised as an issue on the section and not as a row.
        if (!string.IsNullOrWhiteSpace(row.CoverageNote))
        {
            b.Issue(row.CoverageNote);
        }

        // Cover is passed the result type of this row.
        Cover(b, typeof(HkRbcAssetChargeResult));
        // The total stress loss is set as the section headline before the section is built.
        b.Headline(total);
        return b.Build();
    }
    #endregion
}
