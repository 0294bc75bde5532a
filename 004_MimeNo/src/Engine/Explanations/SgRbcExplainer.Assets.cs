/*
 * Builds the explanation section for one asset's SG RBC 2 C2 result by replaying, row by row, the
 * figures the calculation already stored on an SgRbcAssetChargeResult. AssetSection drives one
 * ExplanationBuilder through fixed groups: classification, the inputs and time discount factor,
 * the share counted, then the equity, credit spread, property, counterparty default and
 * miscellaneous charges, the financial resource deduction and the total. Each Input, FactorRow or
 * Derive call returns a reference string that later Derive formulas cite through their {0}, {1}…
 * placeholders, so a row must be recorded before any formula that uses it. Every risk block
 * assigns its loss reference on both its applicable and its not-applicable path, so the total at
 * the end always has all five losses and the share to cite.
 */
using MimeNo.Engine.Canada;
using MimeNo.Engine.Singapore;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class SgRbcExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// One asset's SG RBC 2 requirements: the 4.3.2 equity charge by segment, the 4.3.3.3 credit
    /// spread (by revaluation, else by duration D·s − ½C·s²), the 4.3.4 property charge, the 4.3.6
    /// counterparty charge, the 4.3.7 miscellaneous charge, the exclusions of 4.1.6 and 4.1.8 and
    /// the Appendix 4B look-through for collective investment schemes.
    /// </summary>
    /// <summary>
    /// The charge of one equity segment: exposure × stress in the segment the holding sits in; the
    /// other segments carry none and are shown as the calculation left them.
    /// </summary>
    private static string SectionCharge(ExplanationBuilder b, string key, string segment, double value, string cell, string exposure, string stress)
        => CanadaExplainerSupport.Derive(b, key, "Charge " + segment, value, "{0}*{1}", [exposure, stress], "Exposure × equity stress",
            "Equity charge of segment " + segment + " (Assets results): only the holding's own segment carries it", ExplanationFormat.Amount,
            Regulation.SgRbc.Equity, [cell]);

    /// <summary>
    /// Shows the values stored on row rather than recomputing them. ctx supplies the factor
    /// package, the book that selects factor entries, the shared valuation result and the Assets
    /// tab input. Returns the built section, with the total C2 loss as both its group result and
    /// its headline.
    /// </summary>
    private static ExplanationSection AssetSection(SgRbcAssetChargeResult row, ExplanationContext ctx)
    {
        // package and book go into every Factor, FactorRow and FactorValue lookup below; inputs
        // supplies both the Assets tab rows and the SGRBC tab items read through inputs.Item.
        var package = Package(ctx);
        var book = Book(ctx);
        var inputs = Inputs(ctx);
        // The first valuation result whose Id matches, or null when none does; it is read only for
        // convexity in the duration method, where null gives zero convexity.
        var result = ctx.Results.Assets.FirstOrDefault(asset => asset.Id == row.AssetId);
        // The first Assets tab row with the same AssetId, or null. Only its Fund and
        // UnitReserveShare are read, through null-conditional access, and only to choose source
        // texts, never the values shown.
        var input = inputs.Assets.FirstOrDefault(asset => asset.AssetId == row.AssetId);

        // category selects branches throughout by exact string comparison; a category not named in
        // a comparison takes that block's default or general path.
        var category = row.Category;
        var builder = NewBuilder(ctx);
        // The summary line joins the category, the credit quality class and the fund and
        // portfolio, with the classes written through ClassText.
        builder.Summary(
            $"SG RBC 2 requirements of asset {row.AssetId} ({row.AssetName}): " +
            $"{category}, {ClassText(row.CreditQualityClass)}, {PortfolioText(row.Fund, row.Portfolio)}.");

        builder.Group(
            "Classification (sub-section 4.3; Appendices 4K and 4L)",
            "The category, credit quality class, fund and portfolio decide the C2 requirements; " +
            "the SGRBC_ columns on the Assets tab replace the inferred values.");
        // Each classification row carries the row's own source text, so the reader sees whether
        // the value was entered on the Assets tab or inferred.
        builder.Text("sg.a.category", "SG RBC 2 category", category, row.CategorySource);
        builder.Text("sg.a.class", "Credit quality class", ClassText(row.CreditQualityClass),
            row.ClassSource, Regulation.SgRbc.CreditSpread);
        // For a securitisation the counterparty class belongs to the product offeror; for any
        // other category the text names the credit quality class as the fallback. In both cases
        // the value shown is row.CounterpartyClass.
        builder.Text("sg.a.cpclass", "Counterparty risk class", ClassText(row.CounterpartyClass),
            SgRbcItemCatalog.IsSecuritisation(category)
                ? "SGRBC_CounterpartyClass of the product offeror (unrated when blank, Appendix 4G paragraph 2)"
                : "SGRBC_CounterpartyClass, else the credit quality class (Appendix 4L)",
            Regulation.SgRbc.Counterparty);
        // A non-empty SGRBC_Fund on the Assets tab names the tab as source; a missing input row or
        // a blank fund gives the main-fund text instead.
        builder.Text("sg.a.fund", "Insurance fund", row.InsuranceFund,
            input?.Fund is { Length: > 0 }
                ? "Assets tab, SGRBC_Fund"
                : "No SGRBC_Fund: the main fund of the insurer (model assumption)",
            Regulation.SgRbc.AdjustedFunds);
        builder.Text("sg.a.portfolio", "Adjusted fund and portfolio",
            row.Fund + " — " + row.Portfolio,
            "The adjusted fund of the insurance fund (regulation 4(11)); SGRBC_MaPortfolio names an " +
            "MA portfolio (blank = the rest of the fund)", Regulation.SgRbc.Portfolios);
        // The cells argument ties this row to the InterestRateSensitive field of the result, as
        // the other cells arguments below do for their fields.
        builder.Text("sg.a.irs", "Interest-rate sensitive", YesNo(row.InterestRateSensitive),
            "Assets tab: revalued in the interest rate scenarios when it has contractual cash flows",
            Regulation.SgRbc.InterestRate, cells: [nameof(row.InterestRateSensitive)]);
        // Both branches record the key sg.a.duration, so the row exists whether or not a duration
        // is known; a blank DurationSource falls back to "No duration.".
        if (row.Duration is { } duration)
        {
            builder.Input("sg.a.duration", "Modified duration", duration, ExplanationFormat.Years,
                row.DurationSource, Regulation.SgRbc.CreditSpread, cells: [nameof(row.Duration)]);
        }
        else
        {
            builder.NotApplicable("sg.a.duration", "Modified duration",
                string.IsNullOrWhiteSpace(row.DurationSource) ? "No duration." : row.DurationSource,
                ExplanationFormat.Years, Regulation.SgRbc.CreditSpread, [nameof(row.Duration)]);
        }

        // The term band, when the calculation set one, is added to the source text because the
        // spread tables further down are read by band.
        if (row.RemainingTermYears is { } remainingTerm)
        {
            builder.Input("sg.a.term", "Remaining term", remainingTerm, ExplanationFormat.Years,
                row.TermBucket.Length > 0
                    ? "The maturity on the Assets tab; credit spread term band " + row.TermBucket
                    : "The maturity on the Assets tab",
                Regulation.SgRbc.CreditSpread, cells: [nameof(row.RemainingTermYears)]);
        }
        else
        {
            builder.NotApplicable("sg.a.term", "Remaining term", "No maturity on the Assets tab.",
                ExplanationFormat.Years, Regulation.SgRbc.CreditSpread, [nameof(row.RemainingTermYears)]);
        }

        // value is the reference to the balance sheet value and the only operand of the exposure
        // formula.
        var value = builder.Input("sg.a.value", "Balance sheet value", row.BalanceSheetValue,
            ExplanationFormat.Amount, "Shared valuation of the asset", cells: [nameof(row.BalanceSheetValue)]);
        // Negative balance sheet values are floored: −50 gives an exposure of 0, while 1,000 stays
        // 1,000. The exposure reference feeds the share counted, the equity, property,
        // counterparty and miscellaneous formulas, the credit spread loss and the deduction.
        var exposure = CanadaExplainerSupport.Derive(builder, "sg.a.exposure", "Exposure",
            row.Exposure, "MAX(0,{0})", [value], "Balance sheet value, not below zero", "Exposure", cells:
            [
                nameof(row.Exposure)
            ]);
        // timeDiscount is cited by the credit spread, counterparty and miscellaneous losses, so
        // both branches must assign it.
        string timeDiscount;
        // Only a known term below one year is discounted; a missing maturity, or a term of one
        // year or more, takes the else branch with a factor of 1.
        if (row.RemainingTermYears is { } term && term < 1)
        {
            // A negative term counts as zero weeks. The 1e-9 keeps a product that floating point
            // leaves a hair above a whole number from rounding up a week. A term of 0.5 years
            // gives 26 − 1e-9, rounded up to 26; 0.1 years gives 5.2, rounded up to 6.
            var weeks = Math.Max(0, Math.Ceiling(Math.Max(0, term) * 52 - 1e-9));
            var weekInput = builder.Input("sg.a.tdf.weeks", "Remaining tenor in weeks (rounded up)",
                weeks, ExplanationFormat.Count, "Remaining term × 52, rounded up to the next week",
                Regulation.SgRbc.TimeDiscount);
            // With 26 weeks the formula gives √(26 ÷ 52) ≈ 0.707, and with 6 weeks √(6 ÷ 52) ≈
            // 0.340; the value shown beside it is the row's stored factor.
            timeDiscount = CanadaExplainerSupport.Derive(builder, "sg.a.tdf", "Time discount factor",
                row.TimeDiscountFactor, "MIN(1,SQRT({0}/52))", [weekInput],
                "√(T ÷ 52), at most 100% (4.3.1.3A)", "Time discount factor",
                ExplanationFormat.Factor, Regulation.SgRbc.TimeDiscount, [nameof(row.TimeDiscountFactor)]);
        }
        else
        {
            // Recorded as a plain input under the same key sg.a.tdf, so the later formulas cite it
            // exactly as they would the derived factor.
            timeDiscount = builder.Input("sg.a.tdf", "Time discount factor", row.TimeDiscountFactor,
                ExplanationFormat.Factor,
                "One year or more to run, or no maturity: 1 (4.3.1.3A applies to assets with less than one year to run)",
                Regulation.SgRbc.TimeDiscount, cells: [nameof(row.TimeDiscountFactor)]);
        }

        builder.Group("What counts in C2 (4.1.6, 4.1.8)",
            "The part backing the unit reserves, the part above a concentration limit and the part " +
            "adjusted out of the financial resources carry no C2.");
        // The source text follows a fallback order: a value on the Assets tab, then 100% inside an
        // investment-linked fund, then 0. The value shown is always row.UnitReserveShare.
        var unitShare = builder.Input("sg.a.unit", "Share backing the unit reserves", row.UnitReserveShare,
            ExplanationFormat.Percent,
            input?.UnitReserveShare is not null
                ? "Assets tab, SGRBC_UnitReserveShare"
                : SgRbcItemCatalog.IsInvestmentLinkedFund(row.InsuranceFund)
                    ? "No SGRBC_UnitReserveShare in an investment-linked fund: 100%"
                    : "Not in an investment-linked fund: 0", Regulation.SgRbc.Exclusions,
            cells: [nameof(row.UnitReserveShare)]);
        // The source text depends only on whether the stored excess is positive; the excess is
        // cited in the share formula, where it is divided by the exposure.
        var excess = builder.Input("sg.a.excess", "Amount above a concentration limit",
            row.ConcentrationExcess, ExplanationFormat.Amount,
            row.ConcentrationExcess > 0
                ? "The asset's share of the excess over the largest concentration limit it exceeds (Concentration table)"
                : "No concentration limit exceeded",
            Regulation.SgRbc.AssetConcentration, cells: [nameof(row.ConcentrationExcess)]);
        // As with the excess, the text is chosen by the sign of the stored share; a share of 0
        // reads as no related corporation adjustment.
        var frShare = builder.Input("sg.a.frshare", "Share in the financial resource adjustment",
            row.FinancialResourceShare, ExplanationFormat.Percent,
            row.FinancialResourceShare > 0
                ? "Related corporation exposure: the share deducted from the financial resources " +
                  "(Appendix 5E paragraph 13(a)–(b))"
                : "No related corporation adjustment", Regulation.SgRbc.FinancialResourceAdjustment,
            cells: [nameof(row.FinancialResourceShare)]);
        // Placeholders {0}–{3} are the unit share, the excess, the exposure and the financial
        // resource share. The excess ratio is held between 0 and 1 and dropped when the exposure
        // is zero, and the financial resource share is clamped the same way. Example: unit share
        // 0, excess 20, exposure 100 and a financial resource share of 10% give 1 × (1 − 0.2) ×
        // 0.9 = 0.72.
        var share = CanadaExplainerSupport.Derive(builder, "sg.a.share", "Share of the C2 requirements counted",
            row.C2Share, "(1-{0})*(1-IF({2}>0,MIN(1,MAX(0,{1}/{2})),0))*(1-MIN(1,MAX(0,{3})))",
            [unitShare, excess, exposure, frShare],
            "(1 − unit reserve share) × (1 − excess ÷ exposure) × (1 − financial resource share)",
            "Share of the C2 requirements counted", ExplanationFormat.Percent,
            Regulation.SgRbc.Exclusions, [nameof(row.C2Share)]);

        builder.Group("Equity investment risk (4.3.2, Appendix 4B)",
            "Exposure × the stress of the segment (A 35%, B 50%, A′ 35%, B′ 40%), with the " +
            "counter-cyclical adjustment on segments A and B; a collective investment scheme by its look-through, else 50%.");
        string equityLoss;
        // An empty EquitySegment means the asset is outside equity risk and takes the else branch
        // at the end of this block.
        if (row.EquitySegment.Length > 0)
        {
            // The look-through category, matched here by its exact text, gets the look-through
            // wording for both the segment and the equity share.
            builder.Text("sg.a.eq.segment", "Equity segment", row.EquitySegment,
                category == "Collective investment scheme — look-through"
                    ? "Look-through: type 1 equity in segment A with the MXWO CCA, type 2 in segment B with " +
                      "the MXEF CCA"
                    : "Tables 4D-I and 4D-II by the category", Regulation.SgRbc.Equity);
            builder.Input("sg.a.eq.share", "Equity share", row.EquityShare, ExplanationFormat.Percent,
                category == "Collective investment scheme — look-through"
                    ? "Look-through equity ÷ look-through value"
                    : "Whole holding", Regulation.SgRbc.Equity, cells: [nameof(row.EquityShare)]);
            string chargeA;
            string chargeAPrime;
            string chargeB;
            string chargeBPrime;
            // Three paths follow: direct equity categories, a look-through scheme whose row has no
            // single equity factor, and any other asset with a segment, which is charged as a
            // scheme without look-through.
            if (SgRbcItemCatalog.IsEquity(category))
            {
                // Each direct equity category maps to its segment factor plus the index and SGRBC
                // tab key for its counter-cyclical adjustment. The infrastructure category and the
                // default arm carry empty keys, which later means no adjustment; any equity
                // category not named here falls into the default arm and segment B′.
                var (factor, ccaKey, yoyKey) = category switch
                {
                    "Equity — listed in Singapore" => (SgRbcFactors.EquitySegmentA(book), "STI", "StiYoyReturn"),
                    "Equity — listed in other developed markets" => (SgRbcFactors.EquitySegmentA(book), "MXWO", "MxwoYoyReturn"),
                    "Equity — other (other markets, unlisted, private equity, hedge funds, commodities)" =>
                        (SgRbcFactors.EquitySegmentB(book), "MXEF", "MxefYoyReturn"),
                    "Qualifying infrastructure equity — developed markets" =>
                        (SgRbcFactors.EquitySegmentAPrime(book), string.Empty, string.Empty),
                    _ => (SgRbcFactors.EquitySegmentBPrime(book), string.Empty, string.Empty),
                };
                // Factor records the segment's stress from the package; its reference is the first
                // operand of the stress sum.
                var baseFactor = Factor(builder, "sg.a.eq.base", "Stress of segment " + row.EquitySegment,
                    package, factor, Regulation.SgRbc.Equity);
                // A non-empty index key records the adjustment with its year-on-year return, when
                // the SGRBC tab holds one, and a note on the package's thresholds under the
                // Market.Equity.Cca. prefix for that index. An empty key records the
                // infrastructure text instead.
                var cca = ccaKey.Length > 0
                    ? builder.Input("sg.a.eq.cca", "Counter-cyclical adjustment", row.EquityCca,
                        ExplanationFormat.Percent,
                        inputs.Item(yoyKey) is { } yoyReturn
                            ? $"{ccaKey} rolling average year-on-year return {Pc(yoyReturn)} (SGRBC tab, {yoyKey}) " +
                              "against the Table 4D-IV thresholds"
                            : "No " + yoyKey + " on the SGRBC tab: 0",
                        Regulation.SgRbc.Cca, null,
                        FactorsNote(package, ["Market.Equity.Cca." + ccaKey + "."], "the CCA thresholds"),
                        cells: [nameof(row.EquityCca)])
                    : builder.Input("sg.a.eq.cca", "Counter-cyclical adjustment", row.EquityCca,
                        ExplanationFormat.Percent, "Qualifying infrastructure: no counter-cyclical adjustment",
                        Regulation.SgRbc.Cca, cells: [nameof(row.EquityCca)]);
                // For example, a segment stress of 35% and an adjustment of 5% give 40%; the value
                // shown is the row's EquityFactor.
                var stress = CanadaExplainerSupport.Derive(builder, "sg.a.eq.factor", "Equity stress", row.EquityFactor,
                    "{0}+{1}", [baseFactor, cca],
                    "Segment stress + counter-cyclical adjustment", "Equity stress",
                    ExplanationFormat.Percent, Regulation.SgRbc.Equity, [nameof(row.EquityFactor)]);
                // All four segments are recorded with the same exposure and stress operands, so
                // each key exists for the sum below; the value shown in each is the row's charge
                // for that segment.
                chargeA = SectionCharge(builder, "sg.a.eq.a", "A", row.EquityChargeA, nameof(row.EquityChargeA), exposure, stress);
                chargeAPrime = SectionCharge(builder, "sg.a.eq.ap", "A′", row.EquityChargeAPrime, nameof(row.EquityChargeAPrime), exposure, stress);
                chargeB = SectionCharge(builder, "sg.a.eq.b", "B", row.EquityChargeB, nameof(row.EquityChargeB), exposure, stress);
                chargeBPrime = SectionCharge(builder, "sg.a.eq.bp", "B′", row.EquityChargeBPrime, nameof(row.EquityChargeBPrime), exposure, stress);
            }
            else if (category == "Collective investment scheme — look-through" && row.EquityFactor is null)
            {
                // Without a single factor, the look-through segment charges are recorded as inputs
                // rather than derived, because each comes from the fund's type 1 or type 2 equity
                // and not from this holding's exposure.
                builder.NotApplicable("sg.a.eq.factor", "Equity stress",
                    "Look-through: each part of the fund at the stress of its segment.",
                    ExplanationFormat.Percent, Regulation.SgRbc.Equity, [nameof(row.EquityFactor)]);
                builder.Input("sg.a.eq.cca", "Counter-cyclical adjustment", row.EquityCca,
                    ExplanationFormat.Percent,
                    "Look-through: the MXWO adjustment on type 1 equity and the MXEF adjustment on type 2 " +
                    "equity (in the charges below)", Regulation.SgRbc.Cca, cells: [nameof(row.EquityCca)]);
                // The text quotes segment A's base stress, read from the package through
                // FactorValue and formatted by Pc, with the MXWO adjustment named beside it.
                chargeA = builder.Input("sg.a.eq.a", "Charge in segment A", row.EquityChargeA,
                    ExplanationFormat.Amount,
                    "Type 1 equity of the look-through, scaled to the holding, × (" +
                    Pc(FactorValue(package, SgRbcFactors.EquitySegmentA(book))) + " + the MXWO CCA)",
                    Regulation.SgRbc.Cis, cells: [nameof(row.EquityChargeA)]);
                chargeAPrime = builder.Input("sg.a.eq.ap", "Charge in segment A′",
                    row.EquityChargeAPrime, ExplanationFormat.Amount,
                    "No qualifying infrastructure in a look-through", Regulation.SgRbc.Equity,
                    cells: [nameof(row.EquityChargeAPrime)]);
                chargeB = builder.Input("sg.a.eq.b", "Charge in segment B", row.EquityChargeB,
                    ExplanationFormat.Amount,
                    "Type 2 equity of the look-through, scaled to the holding, × (" +
                    Pc(FactorValue(package, SgRbcFactors.EquitySegmentB(book))) + " + the MXEF CCA)",
                    Regulation.SgRbc.Cis, cells: [nameof(row.EquityChargeB)]);
                chargeBPrime = builder.Input("sg.a.eq.bp", "Charge in segment B′",
                    row.EquityChargeBPrime, ExplanationFormat.Amount,
                    "No qualifying infrastructure in a look-through", Regulation.SgRbc.Equity,
                    cells: [nameof(row.EquityChargeBPrime)]);
            }
            else
            {
                // Reached by a non-equity category that has a segment, or by a look-through scheme
                // whose row carries an equity factor; only the latter gets the "No look-through
                // data: " prefix. The returned reference is the scheme stress, the operand of the
                // segment B charge.
                var lookThroughUsed = FactorRow(builder, "sg.a.eq.factor", "Equity stress", row.EquityFactor,
                    package, SgRbcFactors.CisWithoutLookThrough(book), Regulation.SgRbc.Cis,
                    [nameof(row.EquityFactor)],
                    category == "Collective investment scheme — look-through" ? "No look-through data: " : string.Empty);
                builder.Input("sg.a.eq.cca", "Counter-cyclical adjustment", row.EquityCca,
                    ExplanationFormat.Percent,
                    "Not applied to a scheme without look-through (model assumption)",
                    Regulation.SgRbc.Cca, cells: [nameof(row.EquityCca)]);
                chargeA = builder.Input("sg.a.eq.a", "Charge in segment A", row.EquityChargeA,
                    ExplanationFormat.Amount, "Not in segment A", Regulation.SgRbc.Equity,
                    cells: [nameof(row.EquityChargeA)]);
                chargeAPrime = builder.Input("sg.a.eq.ap", "Charge in segment A′",
                    row.EquityChargeAPrime, ExplanationFormat.Amount, "Not in segment A′", Regulation.SgRbc.Equity,
                    cells: [nameof(row.EquityChargeAPrime)]);
                // Only segment B is derived on this path, as exposure × scheme stress; an exposure
                // of 1,000 at 50% gives 500.
                chargeB = CanadaExplainerSupport.Derive(builder, "sg.a.eq.b", "Charge in segment B",
                    row.EquityChargeB, "{0}*{1}", [exposure, lookThroughUsed],
                    "Exposure × 50% (Appendix 4B paragraph 5)", "Charge in segment B",
                    ExplanationFormat.Amount, Regulation.SgRbc.Cis, [nameof(row.EquityChargeB)]);
                chargeBPrime = builder.Input("sg.a.eq.bp", "Charge in segment B′",
                    row.EquityChargeBPrime, ExplanationFormat.Amount, "Not in segment B′", Regulation.SgRbc.Equity,
                    cells: [nameof(row.EquityChargeBPrime)]);
            }

            // The four segment charges are only added here; the square-root combination with ρ
            // named in the text is applied across the portfolio's holdings, not in this section.
            // With A, A′ and B′ at 0 and B at 500 the equity charge is 500.
            equityLoss = CanadaExplainerSupport.Derive(builder, "sg.a.eq.loss", "Equity charge", row.EquityLoss,
                "{0}+{1}+{2}+{3}", [chargeA, chargeAPrime, chargeB, chargeBPrime],
                "Σ of the segment charges (combined with the other holdings of the portfolio in " +
                "√(A² + A′² + 2ρ·A·A′) + √(B² + B′² + 2ρ·B·B′))",
                "Equity charge", ExplanationFormat.Amount,
                Regulation.SgRbc.Equity, [nameof(row.EquityLoss)]);
        }
        else
        {
            // The outside-equity path still records the share, stress, adjustment, the four
            // segment charges and the equity charge, so equityLoss holds a reference for the
            // total.
            builder.Input("sg.a.eq.share", "Equity share", row.EquityShare, ExplanationFormat.Percent,
                "Not in the equity investment risk.", Regulation.SgRbc.Equity, cells: [nameof(row.EquityShare)]);
            builder.NotApplicable("sg.a.eq.factor", "Equity stress", "Not in the equity investment risk.",
                ExplanationFormat.Percent, Regulation.SgRbc.Equity, [nameof(row.EquityFactor)]);
            builder.Input("sg.a.eq.cca", "Counter-cyclical adjustment", row.EquityCca, ExplanationFormat.Percent,
                "Not in the equity investment risk.", Regulation.SgRbc.Cca, cells: [nameof(row.EquityCca)]);
            // Each tuple gives the key, the segment label, the stored charge and the result field
            // the row is tied to.
            foreach (var (key, segment, charge, field) in new[]
            {
                ("sg.a.eq.a", "A", row.EquityChargeA, nameof(row.EquityChargeA)),
                ("sg.a.eq.ap", "A′", row.EquityChargeAPrime, nameof(row.EquityChargeAPrime)),
                ("sg.a.eq.b", "B", row.EquityChargeB, nameof(row.EquityChargeB)),
                ("sg.a.eq.bp", "B′", row.EquityChargeBPrime, nameof(row.EquityChargeBPrime)),
            })
            {
                builder.Input(key, "Charge in segment " + segment, charge,
                    ExplanationFormat.Amount, "Not in the equity investment risk.", Regulation.SgRbc.Equity,
                    cells: [field]);
            }

            equityLoss = builder.Input("sg.a.eq.loss", "Equity charge", row.EquityLoss, ExplanationFormat.Amount,
                "Not in the equity investment risk.", Regulation.SgRbc.Equity, cells: [nameof(row.EquityLoss)]);
        }

        builder.Group("Credit spread risk (4.3.3.3)",
            "The fall in value when the spread widens by the adjustment of the credit quality class and term " +
            "(Tables 4F-I to 4F-IV); rated securitisations with a loading, at most the market value; × the time discount factor.");
        string creditSpreadLoss;
        // A non-null SpreadShock puts the asset in credit spread risk; a null shock takes the
        // exempt branch at the end of this block.
        if (row.SpreadShock is { } spread)
        {
            // IndexOf returns −1 for a band not in TermBuckets, an empty band included, and
            // Math.Max turns that into 0, the first band.
            var bucket = Math.Max(0, SgRbcFactors.TermBuckets.ToList().IndexOf(row.TermBucket));
            var creditClass = row.CreditQualityClass;
            // The prefix names the band and spread table and is used only by the table lookup in
            // the else branch; an empty SpreadTable reads "Table 4F".
            var tablePrefix = $"Term band {row.TermBucket}; {(row.SpreadTable.Length > 0 ? row.SpreadTable : "Table 4F")}: ";
            string shock;
            // Statutory board and agency debt is derived as a share of the Class A adjustment of
            // the same band, not read from a table entry of its own.
            if (category == "Statutory board or recognised multilateral agency debt")
            {
                var boardShare = Factor(builder, "sg.a.cs.board",
                    "Share of the Class A adjustment (statutory board or recognised multilateral agency)",
                    package, SgRbcFactors.StatutoryBoardShare(book), Regulation.SgRbc.CreditSpread);
                var classA = Factor(builder, "sg.a.cs.classa", "Class A adjustment, " + row.TermBucket, package,
                    SgRbcFactors.LongTermSpread(book, "A", bucket), Regulation.SgRbc.CreditSpread);
                // Placeholders are the board share and the Class A adjustment; the value shown is
                // the row's SpreadShock.
                shock = CanadaExplainerSupport.Derive(builder, "sg.a.cs.shock", "Credit spread adjustment",
                    spread, "{0}*{1}", [boardShare, classA], "50% of the Class A adjustment (4.3.3.3(e))",
                    "Credit spread adjustment", ExplanationFormat.Percent, Regulation.SgRbc.CreditSpread,
                    [nameof(row.SpreadShock)]);
            }
            else
            {
                CanadaFactor spreadFactor;
                if (category == "Government debt (central government or central bank)")
                {
                    // Government debt maps its class to a long-term equivalent first. ClassIndex
                    // values 1 to 6 pick LongTermClasses[index − 1], so 1 picks the first entry;
                    // any other index falls back to the unrated spread of the band.
                    var classIndex = SgRbcItemCatalog.ClassIndex(SgRbcItemCatalog.LongTermEquivalent(creditClass));
                    spreadFactor = classIndex >= 1 && classIndex <= 6
                        ? SgRbcFactors.LongTermSpread(book, SgRbcItemCatalog.LongTermClasses[classIndex - 1], bucket)
                        : SgRbcFactors.UnratedSpread(book, bucket);
                }
                else if (creditClass == "Unrated")
                {
                    // An unrated asset uses the infrastructure table when its category is
                    // qualifying infrastructure debt, and the general unrated table otherwise.
                    spreadFactor = category == "Qualifying infrastructure debt"
                        ? SgRbcFactors.UnratedInfrastructureSpread(book, bucket)
                        : SgRbcFactors.UnratedSpread(book, bucket);
                }
                else if (SgRbcItemCatalog.IsShortTermClass(creditClass))
                {
                    // A short-term class is looked up by class alone; the term band does not
                    // enter.
                    spreadFactor = SgRbcFactors.ShortTermSpread(book, creditClass);
                }
                else
                {
                    // Every remaining class is read from the long-term table by class and band.
                    spreadFactor = SgRbcFactors.LongTermSpread(book, creditClass, bucket);
                }

                // FactorRow records the chosen table factor with the band prefix and shows the
                // row's SpreadShock as the value; the returned reference is the shock cited in the
                // duration formula.
                shock = FactorRow(builder, "sg.a.cs.shock", "Credit spread adjustment", spread, package,
                    spreadFactor, Regulation.SgRbc.CreditSpread, [nameof(row.SpreadShock)], tablePrefix);
            }

            // A securitisation's loading factor depends on two flags, whether the category is the
            // rated debt-based one and whether the credit class is investment grade. Any other
            // asset records its stored loading as an input with the no-loading text. Both paths
            // give the loading reference that the loss formulas cite.
            var loading = SgRbcItemCatalog.IsSecuritisation(category)
                ? FactorRow(builder, "sg.a.cs.loading", "Securitisation loading", row.SecuritisationLoading,
                    package, SgRbcFactors.SecuritisationLoading(book,
                        category == "Securitisation — debt-based, rated",
                        SgRbcItemCatalog.IsInvestmentGrade(creditClass)),
                    Regulation.SgRbc.Securitisation, [nameof(row.SecuritisationLoading)])
                : builder.Input("sg.a.cs.loading", "Securitisation loading", row.SecuritisationLoading,
                    ExplanationFormat.Percent, "Not a securitisation: no loading", Regulation.SgRbc.Securitisation,
                    cells: [nameof(row.SecuritisationLoading)]);
            // For a look-through scheme both model values are not applicable and the loss is
            // recorded as an input from the fund's debt part, so no formula on this path cites the
            // shock or the loading.
            if (category == "Collective investment scheme — look-through")
            {
                builder.NotApplicable("sg.a.cs.base", "Model value at the opening spread",
                    "Look-through: the fund's debt valued as one security of its " +
                        "class and average duration (Appendix 4B paragraph 3).", ExplanationFormat.Amount,
                    Regulation.SgRbc.CreditSpread, [nameof(row.SpreadBaseValue)]);
                builder.NotApplicable("sg.a.cs.stressed", "Model value with the adjustment added",
                    "Look-through: the fund's debt " +
                        "valued as one security of its class and average duration (Appendix 4B paragraph 3).",
                    ExplanationFormat.Amount, Regulation.SgRbc.CreditSpread, [nameof(row.SpreadStressedValue)]);
                creditSpreadLoss = builder.Input("sg.a.cs.loss", "Credit spread loss", row.CreditSpreadLoss,
                    ExplanationFormat.Amount,
                    "The debt part of the look-through, scaled to the holding, × min(1, max(0, its average " +
                    "duration × the adjustment))", Regulation.SgRbc.Cis, cells: [nameof(row.CreditSpreadLoss)]);
            }
            else if (row.CreditSpreadMethod == "Revaluation" &&
                     row.SpreadBaseValue is { } baseValue && row.SpreadStressedValue is { } stressedValue)
            {
                // This path needs the method text to equal "Revaluation" exactly and both model
                // values to be present; when either value is missing, the asset takes the duration
                // path even under revaluation.
                var opening = builder.Input("sg.a.cs.base", "Model value at the opening spread",
                    baseValue, ExplanationFormat.Amount, "The pricer, at the spread the opening valuation " +
                        "solved (CreditSpreadMethod Revaluation)", Regulation.SgRbc.CreditSpread,
                    cells: [nameof(row.SpreadBaseValue)]);
                var repriced = builder.Input("sg.a.cs.stressed", "Model value with the adjustment added",
                    stressedValue, ExplanationFormat.Amount, "The pricer, repriced with the adjustment " +
                        "added to the holding's spread on the same curves and cash flows (4.3.3.3(b)(ii))",
                    Regulation.SgRbc.CreditSpread, cells: [nameof(row.SpreadStressedValue)]);
                // Placeholders are the exposure, opening value, repriced value, loading and time
                // discount. The price ratio is held between 0 and 1, so a repriced value above the
                // opening gives no loss. Example: opening 100, repriced 92, loading 0, exposure
                // 1,000 and factor 1 give 1 − 0.92 = 0.08 and a loss of 80.
                creditSpreadLoss = CanadaExplainerSupport.Derive(builder, "sg.a.cs.loss", "Credit spread loss",
                    row.CreditSpreadLoss,
                    "MIN(1,(1-MIN(1,MAX(0,{2}/{1})))*(1+{3}))*{0}*{4}",
                    [exposure, opening, repriced, loading, timeDiscount],
                    "Exposure × min(1, (1 − repriced ÷ opening value) × (1 + loading)) × time discount factor",
                    "Credit spread loss", ExplanationFormat.Amount, Regulation.SgRbc.CreditSpread,
                    [nameof(row.CreditSpreadLoss)]);
            }
            else
            {
                // The model values are marked not applicable because the loss below is derived
                // from duration and convexity instead.
                builder.NotApplicable("sg.a.cs.base", "Model value at the opening spread",
                    "Valued by duration (CreditSpreadMethod Duration, or a holding the pricer " +
                        "does not reprice; 4.3.3.3(c)).", ExplanationFormat.Amount, Regulation.SgRbc.CreditSpread,
                    [nameof(row.SpreadBaseValue)]);
                builder.NotApplicable("sg.a.cs.stressed", "Model value with the adjustment added",
                    "Valued by duration (CreditSpreadMethod Duration, or a holding the pricer does " +
                        "not reprice; 4.3.3.3(c)).", ExplanationFormat.Amount, Regulation.SgRbc.CreditSpread,
                    [nameof(row.SpreadStressedValue)]);
                // Convexity comes from the shared valuation result; a missing result, a non-finite
                // value, or a value of zero or below all give 0, which leaves only the D·s term.
                var convexity = result is null || !double.IsFinite(result.Convexity) || result.Convexity <= 0
                    ? 0
                    : result.Convexity;
                // A missing duration is recorded as 0, which makes the loss formula give zero.
                var durationUsed = builder.Input("sg.a.cs.d", "Duration D used", row.Duration ?? 0,
                    ExplanationFormat.Number,
                    row.Duration is null ? "No duration: no loss (enter SGRBC_Duration)" : "The modified duration above",
                    Regulation.SgRbc.CreditSpread);
                var convexityInput = builder.Input("sg.a.cs.c", "Convexity C used", convexity,
                    ExplanationFormat.Number,
                    convexity > 0 ? "Convexity of the shared valuation" : "No convexity: 0",
                    Regulation.SgRbc.CreditSpread);
                // Placeholders {0}–{5} are the exposure, D, shock, C, loading and time discount.
                // The fall is held between 0 and 1 both before and after the loading. Example: D
                // 5, s 1% and C 30 give 0.05 − ½ × 30 × 0.0001 = 0.0485; with loading 0, exposure
                // 1,000 and factor 1 the loss is 48.5.
                creditSpreadLoss = CanadaExplainerSupport.Derive(builder, "sg.a.cs.loss", "Credit spread loss",
                    row.CreditSpreadLoss,
                    "MIN(1,MIN(1,MAX(0,{1}*{2}-0.5*{3}*{2}^2))*(1+{4}))*{0}*{5}",
                    [exposure, durationUsed, shock, convexityInput, loading, timeDiscount],
                    "Exposure × min(1, (D·s − ½C·s²) × (1 + loading)) × time discount factor, the fall between 0 and 1",
                    "Credit spread loss", ExplanationFormat.Amount, Regulation.SgRbc.CreditSpread,
                    [nameof(row.CreditSpreadLoss)]);
            }

            // An empty method string shows as a dash.
            builder.Text("sg.a.cs.method", "Credit spread method",
                row.CreditSpreadMethod.Length == 0 ? "—" : row.CreditSpreadMethod,
                "SGRBC tab, Settings, CreditSpreadMethod (blank = Revaluation); holdings the pricer does " +
                    "not model by duration", Regulation.SgRbc.CreditSpread);
        }
        else
        {
            // One reason text is reused for every credit spread row on this path; a named
            // exemption replaces the generic text.
            var reason = row.SpreadExemption.Length > 0
                ? "Exempt from the credit spread risk: " + row.SpreadExemption + "."
                : "Not in the credit spread risk (not a debt security or a fund with debt).";
            builder.NotApplicable("sg.a.cs.shock", "Credit spread adjustment", reason,
                ExplanationFormat.Percent, Regulation.SgRbc.CreditSpread, [nameof(row.SpreadShock)]);
            builder.Input("sg.a.cs.loading", "Securitisation loading", row.SecuritisationLoading,
                ExplanationFormat.Percent, reason, Regulation.SgRbc.Securitisation,
                cells: [nameof(row.SecuritisationLoading)]);
            builder.NotApplicable("sg.a.cs.base", "Model value at the opening spread", reason,
                ExplanationFormat.Amount, Regulation.SgRbc.CreditSpread, [nameof(row.SpreadBaseValue)]);
            builder.NotApplicable("sg.a.cs.stressed", "Model value with the adjustment added", reason,
                ExplanationFormat.Amount, Regulation.SgRbc.CreditSpread, [nameof(row.SpreadStressedValue)]);
            creditSpreadLoss = builder.Input("sg.a.cs.loss", "Credit spread loss", row.CreditSpreadLoss,
                ExplanationFormat.Amount, reason, Regulation.SgRbc.CreditSpread,
                cells: [nameof(row.CreditSpreadLoss)]);
        }

        builder.Group("Property investment risk (4.3.4)",
            "Exposure × 30% for immovable property; 50% for a REIT or property fund without look-through.");
        string propertyLoss;
        if (row.PropertyFactor is { } propertyFactor)
        {
            // A REIT or property fund without look-through takes the fund factor; every other
            // property asset takes the immovable property factor.
            var stress = FactorRow(builder, "sg.a.pr.factor", "Property stress", propertyFactor, package,
                category == "Property — REIT or property fund without look-through"
                    ? SgRbcFactors.PropertyFundFactor(book)
                    : SgRbcFactors.PropertyFactor(book), Regulation.SgRbc.Property, [nameof(row.PropertyFactor)]);
            // No time discount enters the property loss. A look-through scheme records its
            // property loss as an input; any other property asset is exposure × stress, so 1,000
            // at 30% gives 300.
            propertyLoss = category == "Collective investment scheme — look-through"
                ? builder.Input("sg.a.pr.loss", "Property loss", row.PropertyLoss, ExplanationFormat.Amount,
                    "The property part of the look-through, scaled to the holding, × the stress",
                    Regulation.SgRbc.Cis, cells: [nameof(row.PropertyLoss)])
                : CanadaExplainerSupport.Derive(builder, "sg.a.pr.loss", "Property loss", row.PropertyLoss,
                    "{0}*{1}", [exposure, stress], "Exposure × stress", "Property loss",
                    ExplanationFormat.Amount, Regulation.SgRbc.Property, [nameof(row.PropertyLoss)]);
        }
        else
        {
            builder.NotApplicable("sg.a.pr.factor", "Property stress", "Not property.",
                ExplanationFormat.Percent, Regulation.SgRbc.Property, [nameof(row.PropertyFactor)]);
            propertyLoss = builder.Input("sg.a.pr.loss", "Property loss", row.PropertyLoss, ExplanationFormat.Amount,
                "Not property.", Regulation.SgRbc.Property, cells: [nameof(row.PropertyLoss)]);
        }

        builder.Group("Counterparty default risk (4.3.6)",
            "Exposure × the Table 4H charge of the counterparty risk class (unrated 7.75%); deposits " +
            "withdrawable within 6 months at 50%; overdue balances 100%; × the time discount factor.");
        string defaultLoss;
        // A non-null DefaultFactor puts the asset in counterparty default risk; a null factor
        // takes the else branch.
        if (row.DefaultFactor is { } defaultFactor)
        {
            // Overdue balances, policy loans and securitisations each have their own factor and
            // prefix. A bank deposit whose stored factor differs from its class charge by more
            // than 1e-12 is explained as class charge × short deposit share: a stored 1% against a
            // class charge of 2% takes that path, while a stored 2% is shown as the plain class
            // charge.
            var rateUsed = category switch
            {
                "Overdue balance (100% counterparty charge)" => FactorRow(builder, "sg.a.df.factor",
                    "Counterparty default charge", defaultFactor, package, SgRbcFactors.OverdueFactor(book),
                    Regulation.SgRbc.Counterparty, [nameof(row.DefaultFactor)], "Overdue beyond the ageing limit: "),
                "Policy loan" => FactorRow(builder, "sg.a.df.factor", "Counterparty default charge",
                    defaultFactor, package, SgRbcFactors.PolicyLoanFactor(book), Regulation.SgRbc.Counterparty,
                    [nameof(row.DefaultFactor)], "Policy loan, secured by the policy's cash value: "),
                _ when SgRbcItemCatalog.IsSecuritisation(category) => FactorRow(builder, "sg.a.df.factor",
                    "Counterparty default charge", defaultFactor, package,
                    SgRbcFactors.DefaultFactor(book, row.CounterpartyClass), Regulation.SgRbc.Counterparty,
                    [nameof(row.DefaultFactor)], "Product offeror, " + ClassText(row.CounterpartyClass) + ": "),
                _ => category == "Bank deposit" &&
                     Math.Abs(defaultFactor - FactorValue(package, SgRbcFactors.DefaultFactor(book, row.CounterpartyClass))) > 1e-12
                    ? CanadaExplainerSupport.Derive(builder, "sg.a.df.factor", "Counterparty default charge",
                        defaultFactor, "{0}*{1}",
                        [
                            Factor(builder, "sg.a.df.class", "Charge of " + ClassText(row.CounterpartyClass),
                                package, SgRbcFactors.DefaultFactor(book, row.CounterpartyClass), Regulation.SgRbc.Counterparty),
                            Factor(builder, "sg.a.df.deposit", "Share for a deposit withdrawable within 6 months",
                                package, SgRbcFactors.ShortDepositShare(book), Regulation.SgRbc.Counterparty),
                        ], "Class charge × 50%: can be withdrawn unconditionally within 6 months (4.3.6.2(b)(vii))",
                        "Counterparty default charge", ExplanationFormat.Percent,
                        Regulation.SgRbc.Counterparty, [nameof(row.DefaultFactor)])
                    : FactorRow(builder, "sg.a.df.factor", "Counterparty default charge", defaultFactor, package,
                        SgRbcFactors.DefaultFactor(book, row.CounterpartyClass), Regulation.SgRbc.Counterparty,
                        [nameof(row.DefaultFactor)],
                        ClassText(row.CounterpartyClass) + ": "),
            };
            // Overdue balances leave out the time discount factor; every other counterparty charge
            // multiplies by it, so 1,000 × 2% × 0.707 gives about 14.14.
            defaultLoss = category == "Overdue balance (100% counterparty charge)"
                ? CanadaExplainerSupport.Derive(builder, "sg.a.df.loss", "Counterparty default loss",
                    row.DefaultLoss, "{0}*{1}", [exposure, rateUsed],
                    "Exposure × charge (no time discount on an overdue balance)",
                    "Counterparty default loss", ExplanationFormat.Amount, Regulation.SgRbc.Counterparty,
                    [nameof(row.DefaultLoss)])
                : CanadaExplainerSupport.Derive(builder, "sg.a.df.loss", "Counterparty default loss",
                    row.DefaultLoss, "{0}*{1}*{2}", [exposure, rateUsed, timeDiscount],
                    "Exposure × charge × time discount factor",
                    "Counterparty default loss", ExplanationFormat.Amount, Regulation.SgRbc.Counterparty,
                    [nameof(row.DefaultLoss)]);
        }
        else
        {
            // Cash in hand gets its own reason; any other asset without a default factor gets the
            // generic one.
            var reason = category == "Cash in hand"
                ? "Cash in hand: no counterparty default charge."
                : "Not a deposit, loan, recoverable, premium, receivable or securitisation.";
            builder.NotApplicable("sg.a.df.factor", "Counterparty default charge", reason,
                ExplanationFormat.Percent, Regulation.SgRbc.Counterparty, [nameof(row.DefaultFactor)]);
            defaultLoss = builder.Input("sg.a.df.loss", "Counterparty default loss", row.DefaultLoss,
                ExplanationFormat.Amount, reason, Regulation.SgRbc.Counterparty, cells: [nameof(row.DefaultLoss)]);
        }

        builder.Group("Miscellaneous risk (4.3.7, 4.3.1.12)",
            "8% of an asset no other C2 requirement charges (× the time discount factor); 100% of a non-standard instrument.");
        string miscLoss;
        if (row.MiscellaneousFactor is { } miscFactor)
        {
            // A non-standard instrument takes its own factor; every other asset takes the general
            // miscellaneous factor.
            var miscStress = FactorRow(builder, "sg.a.misc.factor", "Miscellaneous charge", miscFactor, package,
                category == "Non-standard instrument or other structured product"
                    ? SgRbcFactors.NonStandardFactor(book) : SgRbcFactors.MiscellaneousFactor(book),
                Regulation.SgRbc.Miscellaneous, [nameof(row.MiscellaneousFactor)]);
            // A non-standard instrument is charged without time discount, and a look-through
            // scheme's miscellaneous part is recorded as an input. Every other asset is exposure ×
            // factor × time discount, so 1,000 × 8% × 1 gives 80.
            miscLoss = category switch
            {
                "Non-standard instrument or other structured product" => CanadaExplainerSupport.Derive(
                    builder, "sg.a.misc.loss", "Miscellaneous loss", row.MiscellaneousLoss, "{0}*{1}",
                    [exposure, miscStress], "Exposure × 100% (a non-standard instrument; no other C2 charge)",
                    "Miscellaneous loss", ExplanationFormat.Amount, Regulation.SgRbc.Miscellaneous,
                    [nameof(row.MiscellaneousLoss)]),
                "Collective investment scheme — look-through" => builder.Input("sg.a.misc.loss",
                    "Miscellaneous loss", row.MiscellaneousLoss, ExplanationFormat.Amount,
                    "The rest of the look-through (not equity, property or debt), scaled to the " +
                    "holding, × 8%", Regulation.SgRbc.Cis, cells: [nameof(row.MiscellaneousLoss)]),
                _ => CanadaExplainerSupport.Derive(builder, "sg.a.misc.loss", "Miscellaneous loss",
                    row.MiscellaneousLoss, "{0}*{1}*{2}", [exposure, miscStress, timeDiscount],
                    "Exposure × 8% × time discount factor", "Miscellaneous loss",
                    ExplanationFormat.Amount, Regulation.SgRbc.Miscellaneous, [nameof(row.MiscellaneousLoss)]),
            };
        }
        else
        {
            builder.NotApplicable("sg.a.misc.factor", "Miscellaneous charge",
                "Charged by another C2 requirement, or deducted from the financial resources.",
                ExplanationFormat.Percent, Regulation.SgRbc.Miscellaneous, [nameof(row.MiscellaneousFactor)]);
            miscLoss = builder.Input("sg.a.misc.loss", "Miscellaneous loss", row.MiscellaneousLoss, ExplanationFormat.Amount,
                "Charged by another C2 requirement, or deducted from the financial resources.",
                Regulation.SgRbc.Miscellaneous, cells: [nameof(row.MiscellaneousLoss)]);
        }

        builder.Group("Financial resource adjustment (Appendix 5E E)",
            "Assets deducted from the financial resources carry no C2 (4.1.8).");
        // Only this category derives the deduction, as the whole exposure. Any other asset shows
        // its stored deduction with a text chosen by its sign. The deduction is not an operand of
        // the total below.
        if (category == "Deducted from financial resources")
        {
            CanadaExplainerSupport.Derive(builder, "sg.a.fr", "Deducted from the financial resources",
                row.FinancialResourceDeduction, "{0}", [exposure],
                "The whole exposure (Appendix 5E paragraph 13)", "Deducted from the financial resources",
                ExplanationFormat.Amount, Regulation.SgRbc.FinancialResourceAdjustment,
                [nameof(row.FinancialResourceDeduction)]);
        }
        else
        {
            builder.Input("sg.a.fr", "Deducted from the financial resources",
                row.FinancialResourceDeduction, ExplanationFormat.Amount,
                row.FinancialResourceDeduction > 0
                    ? "Related corporation exposure × the Appendix 5E Table 1 factor (Classes A–B 20%, " +
                      "C 50%, D and below 100%); deposits with related banks of Class A–C only above " +
                      "5% of the fund's assets"
                    : "No deduction", Regulation.SgRbc.FinancialResourceAdjustment,
                cells: [nameof(row.FinancialResourceDeduction)]);
        }

        builder.Group("C2 losses in total");
        // Placeholders {0}–{4} are the five losses and {5} the share counted. A credit spread loss
        // of 80 with no other loss and a share of 72% gives 57.6.
        var total = CanadaExplainerSupport.Derive(builder, "sg.a.total", "Total C2 loss counted",
            row.TotalStressLoss, "({0}+{1}+{2}+{3}+{4})*{5}",
            [creditSpreadLoss, equityLoss, propertyLoss, defaultLoss, miscLoss, share],
            "(Credit spread + equity + property + counterparty default + miscellaneous) × the share counted; " +
            "the portfolio aggregates them (4.3.1)", "Total C2 loss counted", ExplanationFormat.Amount,
            Regulation.SgRbc.C2, [nameof(row.TotalStressLoss)]);
        // The total reference becomes the group result here and the section headline below.
        builder.GroupResult(total);
        // The interest rate changes are recorded under the sg.a. key prefix and are not part of
        // the C2 total.
        RateChanges(builder, "sg.a.", row.InterestUpChange, row.InterestDownChange,
            "Change in the asset's value (the portfolio's change uses the share counted)");
        // A coverage note, when the row has a non-blank one, is raised as an issue on the section.
        if (!string.IsNullOrWhiteSpace(row.CoverageNote))
        {
            builder.Issue(row.CoverageNote);
        }

        Cover(builder, typeof(SgRbcAssetChargeResult));
        builder.Headline(total);
        // Build produces the section only after the headline has been set.
        return builder.Build();
    }
}
