/*
 * Explains one Singapore RBC 2 liability row by rebuilding, cell by cell, how its amounts were
 * reached. LiabilitySection finds the matching input liability and then adds cells to a builder in
 * groups: classification, policy liability, the life or general insurance risk, interest-rate and
 * modified-MA changes, operational volumes and the reinsurance adjustment. Derived cells name
 * earlier cells as formula operands, so each operand cell has to be added before the formula that
 * uses it. The cell name held in result becomes the headline: the policy liability unless a risk
 * cell replaces it.
 */
using MimeNo.Engine.Canada;
using MimeNo.Engine.Singapore;
using MimeNo.Models;
using static MimeNo.Engine.Explanations.CanadaExplainerSupport;

namespace MimeNo.Engine.Explanations;

public sealed partial class SgRbcExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Builds the explanation for a single liability charge row. The figures come from the row
    /// itself; the input liability supplies only the source text and the choice between entered and
    /// derived cells. Input, Derive and FactorRow return a cell name, and later Derive formulas
    /// refer to those names through {0}, {1}.
    /// </summary>
    private static ExplanationSection LiabilitySection(SgRbcLiabilityChargeResult row, ExplanationContext ctx)
    {
        var package = Package(ctx);
        var book = Book(ctx);
        var inputs = Inputs(ctx);
        // Finds the input liability with the same id through Same. It is null when none matches,
        // so every later use goes through ?. and falls back to the derived or "no SGRBC_" wording.
        var liability = inputs.Liabilities.FirstOrDefault(x => Same(x.LiabilityId, row.LiabilityId));
        // The business and component tests are exact, case-sensitive string matches. A row that is
        // neither "Life" nor "General" follows the life-style policy liability branch but the
        // general C1 branch further down.
        var life = row.Business == "Life";
        var general = row.Business == "General";
        // The premium liability component is the only general case that gets URR, UPR and a
        // premium liability risk contribution. Every other general row is treated as a claim
        // liability row.
        var premiumLiabilityComponent = general && row.Component == "Premium liability";
        var builder = NewBuilder(ctx);
        builder.Summary(
            $"SG RBC 2 requirements of {row.LiabilityId} ({row.Name}): {(general ? $"general business, {row.Line}, {row.Component.ToLowerInvariant()}" : "life business")}, {row.InsuranceFund}, {PortfolioText(row.Fund, row.Portfolio)}.");

        builder.Group("Classification and policy liability (regulations 19–20; Section 3)",
            life
                ? "Business, insurance fund and portfolio; the policy liability net of reinsurance is the best estimate plus the PAD. The SGRBC_ columns on the Liabilities tab replace the inferred values."
                : "Line, component, volatility category, insurance fund and portfolio; the policy liability net of reinsurance at 75% sufficiency. The SGRBC_ columns on the Liabilities tab replace the inferred values.");
        // The text cells in this part only show classification values and where they came from;
        // nothing later reads them back from the builder.
        builder.Text("sg.l.business", "Business", row.Business, row.ClassSource);
        builder.Text("sg.l.fund", "Insurance fund", row.InsuranceFund,
            !string.IsNullOrEmpty(liability?.Fund) ? "Liabilities tab, SGRBC_Fund" : "From the product and name (set SGRBC_Fund)",
            reference: Regulation.SgRbc.AdjustedFunds);
        builder.Text("sg.l.portfolio", "Adjusted fund and portfolio", $"{row.Fund} — {row.Portfolio}",
            "The adjusted fund of the insurance fund; SGRBC_MaPortfolio names an MA portfolio",
            Regulation.SgRbc.Portfolios);
        // The morbidity line is shown only for life rows that have a morbidity risk. An empty
        // string means no morbidity shock applies to the block.
        if (life && row.MorbidityRisk.Length > 0)
        {
            builder.Text("sg.l.morbidity", "Morbidity risk", row.MorbidityRisk, "SGRBC_MorbidityRisk, else from the product and name", Regulation.SgRbc.Morbidity);
        }

        if (general)
        {
            builder.Text("sg.l.line", "Business line", row.Line, "SGRBC_Line, else from the liability class and the name", Regulation.SgRbc.VolatilityCategory);
            builder.Text("sg.l.component", "Component", row.Component, "SGRBC_Component, else from the product and the name", Regulation.SgRbc.GeneralRisk);
            // The volatility source names Table 3 for political risk and Table 2 otherwise, and
            // picks the Table 2 column with IsOffshoreFund. Mortgage rows also get the note that
            // the high category is a model assumption.
            builder.Text("sg.l.volatility", "Volatility category", row.VolatilityCategory,
                $"Appendix 4A Table {(row.Line == "Political risk" ? "3 by the domicile of the risk" : "2, the " + (SgRbcItemCatalog.IsOffshoreFund(row.InsuranceFund) ? "offshore" : "Singapore") + " insurance fund column")}"
                + (row.Line == "Mortgage" ? "; mortgage insurance has no category: high (model assumption)" : string.Empty),
                Regulation.SgRbc.VolatilityCategory);
        }

        var belName = builder.Input("sg.l.bel", "Best estimate", row.BestEstimate, ExplanationFormat.Amount,
            "Shared valuation of the liability (gross of the ceded share)", null, null, "", null, ["BestEstimate"]);
        // A null ceded share is shown as 0%. The net and share formulas below then give the full
        // best estimate as net and nothing ceded.
        var ceded = builder.Input("sg.l.ceded", "Ceded share", row.CededShare ?? 0d, ExplanationFormat.Percent,
            "Quota share, surplus or facultative share on the Liabilities tab (a longevity swap has no reinsurance asset; its share reduces the C1 stresses)",
            null, null, "", null, ["CededShare"]);
        // ValuationBasis = "Prescribed curve": the policy liability best estimate is revalued on the SGRBC curve;
        // the shared best estimate it carries when the block could not be revalued.
        var pbe = !package.Summary.ValuationBasis.StartsWith("Prescribed curve", StringComparison.Ordinal)
            ? Derive(builder, "sg.l.pbe", "Best estimate for the policy liability",
                row.PolicyBestEstimate, "{0}", [belName], "The shared best estimate (ValuationBasis Shared valuation)",
                "Best estimate for the policy liability", ExplanationFormat.Amount, Regulation.SgRbc.PolicyLiabilities, ["PolicyBestEstimate"])
            : builder.Input("sg.l.pbe", "Best estimate for the policy liability", row.PolicyBestEstimate, ExplanationFormat.Amount,
                "Revalued on the SGRBC risk-free curve plus the block's IP or MA (ValuationBasis Prescribed curve); the shared best estimate when it could not be revalued",
                Regulation.SgRbc.RiskFreeCurve, null, "", null, ["PolicyBestEstimate"]);
        // Example: a policy best estimate of 1,000 with a ceded share of 0.2 gives 1,000 × (1 −
        // 0.2) = 800.
        var net = Derive(builder, "sg.l.net", "Net best estimate", row.NetBestEstimate, "{0}*(1-{1})", [pbe, ceded], "Best estimate × (1 − ceded share)",
            "Net best estimate", ExplanationFormat.Amount, Regulation.SgRbc.PolicyLiabilities, ["NetBestEstimate"]);
        // A blank PadSource is shown as "None", but the PAD amount is still shown and used in the
        // formulas below.
        var pad = builder.Input("sg.l.pad", "Provision for adverse deviation (PAD)", row.Pad, ExplanationFormat.Amount,
            string.IsNullOrWhiteSpace(row.PadSource) ? "None" : row.PadSource,
            Regulation.SgRbc.Pad, null, "", null, ["Pad"]);
        // pl holds the cell name of the policy or premium liability. Each of the three branches
        // below assigns it, and it is the default headline.
        string pl;
        if (premiumLiabilityComponent)
        {
            // Regulation 19(1)(a): the HRG's premium liability is the higher of its unexpired risk reserve
            // and its unearned premium reserve (both net of reinsurance). The SGRBC_ reserves carry the
            // reserves with the PAD; with none, the reserve is the net best estimate plus PAD, not below
            // zero (regulation 19(1)(c)).
            var urr = liability?.UnexpiredRiskReserve is { } urrIn
                ? builder.Input("sg.l.urr", "Unexpired risk reserve", row.UnexpiredRiskReserve, ExplanationFormat.Amount,
                    "Liabilities tab, SGRBC_UnexpiredRiskReserve × FX (net of reinsurance, with its PAD)",
                    Regulation.SgRbc.PremiumLiability, null, "", null, ["UnexpiredRiskReserve"])
                : Derive(builder, "sg.l.urr", "Unexpired risk reserve", row.UnexpiredRiskReserve, "MAX(0,{0}+{1})", [net, pad],
                    "Net best estimate + PAD, not below zero (no SGRBC_UnexpiredRiskReserve)",
                    "Unexpired risk reserve", ExplanationFormat.Amount, Regulation.SgRbc.PremiumLiability, ["UnexpiredRiskReserve"]);
            // The UPR is always an input cell. Only its source text changes, and a missing reserve
            // is described as 0.
            var upr = builder.Input("sg.l.upr", "Unearned premium reserve", row.UnearnedPremiumReserve, ExplanationFormat.Amount,
                liability?.UnearnedPremiumReserve is { } upr0
                    ? "Liabilities tab, SGRBC_UnearnedPremiumReserve × FX (net of reinsurance)"
                    : "No SGRBC_UnearnedPremiumReserve: 0",
                Regulation.SgRbc.PremiumLiability, null, "", null, ["UnearnedPremiumReserve"]);
            // Example: UPR 900 and URR 850 give a premium liability of 900. This cell fills both
            // the PremiumLiability and PolicyLiability fields.
            pl = Derive(builder, "sg.l.pl", "Premium liability", row.PremiumLiability, "MAX({0},{1})", [upr, urr],
                "The higher of the UPR and the URR (regulation 19(1)(a))",
                "Premium liability", ExplanationFormat.Amount, Regulation.SgRbc.PremiumLiability, ["PremiumLiability", "PolicyLiability"]);
            // The claim liabilities cell is still added for premium liability rows, so the row's
            // field always appears under "sg.l.cl".
            builder.Input("sg.l.cl", "Claim liabilities", row.ClaimLiabilities, ExplanationFormat.Amount,
                "Premium liability row: no claim liabilities", Regulation.SgRbc.ClaimLiabilities, null, "", null, ["ClaimLiabilities"]);
        }
        else if (general)
        {
            pl = Derive(builder, "sg.l.pl", "Policy liability", row.PolicyLiability, "{0}+{1}", [net, pad],
                "Net best estimate + PAD (regulation 19(1)(b))",
                "Policy liability", ExplanationFormat.Amount, Regulation.SgRbc.ClaimLiabilities, ["PolicyLiability"]);
            // Claim liabilities floor the policy liability at zero: a policy liability of −20
            // shows claim liabilities of 0. The general claim risk below uses this cell.
            Derive(builder, "sg.l.cl", "Claim liabilities", row.ClaimLiabilities, "MAX(0,{0})", [pl], "The policy liability, not below zero",
                "Claim liabilities", ExplanationFormat.Amount, Regulation.SgRbc.ClaimLiabilities, ["ClaimLiabilities"]);
            // The "sg.l.gna." prefix marks the premium-side cells that do not apply to a claim
            // liability row. Life rows reuse the same prefix for the whole GeneralLiabilityCells
            // set.
            NotApplicable(builder, "sg.l.gna.", "Claim liability row: no premium liability.", new (string, string, ExplanationFormat)[]
            {
                ("UnexpiredRiskReserve", "Unexpired risk reserve", ExplanationFormat.Amount),
                ("UnearnedPremiumReserve", "Unearned premium reserve", ExplanationFormat.Amount),
                ("PremiumLiability", "Premium liability", ExplanationFormat.Amount),
            });
        }
        else
        {
            // Life business uses the same net best estimate + PAD formula as general claim rows,
            // but cites regulation 20.
            pl = Derive(builder, "sg.l.pl", "Policy liability", row.PolicyLiability, "{0}+{1}", [net, pad],
                "Net best estimate + PAD (regulation 20)",
                "Policy liability", ExplanationFormat.Amount, Regulation.SgRbc.PolicyLiabilities, ["PolicyLiability"]);
            NotApplicable(builder, "sg.l.gna.", "Life business: no premium or claim liabilities.", GeneralLiabilityCells);
        }
        // The share uses the policy best estimate floored at zero. With 1,000 and a ceded share of
        // 0.2 it is 200; a negative best estimate gives 0 whatever the ceded share.
        var share = Derive(builder, "sg.l.rs", "Reinsurers' share of the policy liability", row.ReinsurersShare, "MAX(0,{0})*{1}", [pbe, ceded], "Best estimate × ceded share",
            "Reinsurers' share", ExplanationFormat.Amount, Regulation.SgRbc.ReinsuranceAdjustment, ["ReinsurersShare"]);
        // A matching adjustment on the row is shown as an input. Without one, the note tells apart
        // an MA portfolio that falls back to the risk-free rate from a block outside any MA
        // portfolio.
        if (row.MatchingAdjustment is { } ma)
        {
            builder.Input("sg.l.ma", "Matching adjustment", ma, ExplanationFormat.Rate,
                "Liabilities tab, SGRBC_MatchingAdjustment (the block is in an MA portfolio)", Regulation.SgRbc.MatchingAdjustment,
                null, "", null, ["MatchingAdjustment"]);
        }
        else
        {
            builder.NotApplicable("sg.l.ma", "Matching adjustment",
                SgRbcItemCatalog.IsMaPortfolio(row.Portfolio) ? "In an MA portfolio without SGRBC_MatchingAdjustment: the risk-free rate." : "Not in an MA portfolio.",
                ExplanationFormat.Rate, Regulation.SgRbc.MatchingAdjustment, ["MatchingAdjustment"]);
        }
        builder.Text("sg.l.ip", "Illiquidity premium applies", YesNo(row.IpEligible), row.IpSource, Regulation.SgRbc.IlliquidityPremium, "", ["IpEligible"]);
        // The duration cell is added in both cases under "sg.l.duration". The modified MA step
        // further down still checks for it with builder.Get as well as the row's
        // LiabilityDuration.
        if (row.LiabilityDuration is { } durationYears)
        {
            builder.Input("sg.l.duration", "Liability duration", durationYears, ExplanationFormat.Years,
                "PV-weighted duration of the shared valuation", Regulation.SgRbc.MaPrime, null, "", null, ["LiabilityDuration"]);
        }
        else
        {
            builder.NotApplicable("sg.l.duration", "Liability duration", "No duration in the shared valuation.",
                ExplanationFormat.Years, Regulation.SgRbc.MaPrime, ["LiabilityDuration"]);
        }
        // result starts as the policy liability. Only the life branches and the general risk
        // contributions below replace it with their own headline cell.
        string result = pl;
        // Only life rows with a flat discount rate get the full projection and the nine shocks.
        // Other life rows go to the "not modelled" branch.
        if (life && row.DiscountRate is { } flatRate)
        {
            // 4.2.20: HRG shocks on the best estimate net of reinsurance, a participating fund on its minimum
            // condition liability.
            builder.Group("Projection of the HRG (4.2.20; 3.4.18)",
                "The block's insurance component projection, valued at a flat rate (the risk-free rate with its IP or MA) and scaled to the balance sheet.");
            builder.Input("sg.l.rate", "Discount rate", flatRate, ExplanationFormat.Rate, row.DiscountRateSource, Regulation.SgRbc.LifeShocks,
                null, "", null, ["DiscountRate"]);
            // Model scale and modelled PV are optional. When missing they get not-applicable
            // cells, so the same cell names exist either way.
            if (row.ModelScale is { } scale)
            {
                builder.Input("sg.l.scale", "Model scale", scale, ExplanationFormat.Factor, row.ModelScaleNote, Regulation.SgRbc.LifeShocks,
                    null, "", null, ["ModelScale"]);
            }
            else
            {
                builder.NotApplicable("sg.l.scale", "Model scale", "Not scaled.", ExplanationFormat.Factor, Regulation.SgRbc.LifeShocks, ["ModelScale"]);
            }
            if (row.ModelPresentValue is { } modelledPv)
            {
                builder.Input("sg.l.pv", "Modelled present value", modelledPv, ExplanationFormat.Amount,
                    "PV of the net cash flows on the base assumptions (a participating block: its guaranteed benefits) × scale × FX",
                    Regulation.SgRbc.LifeShocks, null, "", null, ["ModelPresentValue"]);
            }
            else
            {
                builder.NotApplicable("sg.l.pv", "Modelled present value", "Not modelled.", ExplanationFormat.Amount, Regulation.SgRbc.LifeShocks, ["ModelPresentValue"]);
            }

            builder.Text("sg.l.basis", "Liability basis of the shocks", row.LiabilityBasis, "4.2.20(a): a participating fund on its minimum condition liability", Regulation.SgRbc.LifeShocks);
            // The minimum condition liability exists only for participating blocks. Its source
            // text depends on whether the input liability gave it directly or it was built from
            // the guaranteed share.
            if (row.MinimumConditionLiability is { } mcl)
            {
                builder.Input("sg.l.mcl", "Minimum condition liability", mcl, ExplanationFormat.Amount,
                    liability?.MinimumConditionLiability is { } mcl0
                        ? "Liabilities tab, SGRBC_MinimumConditionLiability × FX"
                        : "Net best estimate × the guaranteed share of the modelled liability + PAD (model assumption)",
                    Regulation.SgRbc.NgbAllowance, null, "", null, ["MinimumConditionLiability"]);
            }
            else
            {
                builder.NotApplicable("sg.l.mcl", "Minimum condition liability", "Not a participating block.",
                    ExplanationFormat.Amount, Regulation.SgRbc.NgbAllowance, ["MinimumConditionLiability"]);
            }

            // The source text is chosen by the sign of NonGuaranteedBenefits: a positive value is
            // read as a participating block and zero or less as 0.
            builder.Input("sg.l.ngb", "Non-guaranteed benefits", row.NonGuaranteedBenefits, ExplanationFormat.Amount,
                row.NonGuaranteedBenefits > 0
                    ? "Net best estimate × (1 − the guaranteed share of the modelled liability)"
                    : "Not a participating block: 0",
                Regulation.SgRbc.NgbAllowance, null, "", null, ["NonGuaranteedBenefits"]);
            // The group flag changes the mass lapse factor that is looked up below through
            // MassLapse(book, row.GroupBusiness).
            builder.Text("sg.l.group", "Group business", YesNo(row.GroupBusiness), "SGRBC_GroupBusiness: a mass lapse of 50% instead of 30%", Regulation.SgRbc.Lapse, "", ["GroupBusiness"]);

            builder.Group("Life insurance risks of the HRG (4.2.18–4.2.25, Table 4A)",
                "Each risk: the liability after the shock − the liability before it, × scale × FX, not below zero (4.2.19); lapse the highest of the three lapse shocks; summed over the HRGs and combined with Table 4B in the portfolio.");
            var morbidity = row.MorbidityRisk;
            // A missing input liability, or a null PremiumRatesGuaranteed, counts as guaranteed.
            // That choice picks both the dread disease and other insured event factors and the
            // wording of their sources.
            var morbidityGuaranteed = liability?.PremiumRatesGuaranteed ?? true;
            // The shock size in each label is read from the package's factor for this book through
            // FactorValue and formatted with Pc. The amount shown is the row's own result.
            // Mortality and lapse up also carry FlagNote for their factors.
            var m = builder.Input("sg.l.m", $"Mortality (+{Pc(FactorValue(package, SgRbcFactors.Mortality(book)))})", row.Mortality, ExplanationFormat.Amount,
                "Liability after the shock − before it, × scale × FX, not below zero", Regulation.SgRbc.Mortality, null,
                FlagNote(package, SgRbcFactors.Mortality(book)), null, ["Mortality"]);
            var l = builder.Input("sg.l.lo", $"Longevity (−{Pc(FactorValue(package, SgRbcFactors.Longevity(book)))})", row.Longevity, ExplanationFormat.Amount,
                "Liability after the shock − before it, × scale × FX, not below zero", Regulation.SgRbc.Longevity, null, "", null, ["Longevity"]);
            // Disability, dread disease and other insured events are all shown, but only the one
            // matching row.MorbidityRisk by exact string is described as a shock; the others are
            // described as 0.
            var d = builder.Input("sg.l.dis", $"Disability (+{Pc(FactorValue(package, SgRbcFactors.Disability(book)))})", row.Disability, ExplanationFormat.Amount,
                morbidity == "Disability"
                    ? "Liability after the shock − before it, × scale × FX, not below zero"
                    : "Not a disability block: 0", Regulation.SgRbc.Morbidity, null, "", null, ["Disability"]);
            var e = builder.Input("sg.l.dd", $"Dread disease (+{Pc(FactorValue(package, SgRbcFactors.DreadDisease(book, morbidityGuaranteed)))})", row.DreadDisease, ExplanationFormat.Amount,
                morbidity != "Dread disease"
                    ? "Not a dread disease block: 0"
                    : $"Liability after the shock − before it, × scale × FX, not below zero; premium rates {(morbidityGuaranteed ? "guaranteed" : "not guaranteed")} (SGRBC_PremiumRatesGuaranteed)",
                Regulation.SgRbc.Morbidity, null, "", null, ["DreadDisease"]);
            var f = builder.Input("sg.l.oie", $"Other insured events (+{Pc(FactorValue(package, SgRbcFactors.OtherInsuredEvents(book, morbidityGuaranteed)))})", row.OtherInsuredEvents, ExplanationFormat.Amount,
                morbidity != "Other insured events (A&H)"
                    ? "Not an accident and health block: 0"
                    : $"Liability after the shock − before it, × scale × FX, not below zero; premium rates {(morbidityGuaranteed ? "guaranteed" : "not guaranteed")} (SGRBC_PremiumRatesGuaranteed)",
                Regulation.SgRbc.Morbidity, null, "", null, ["OtherInsuredEvents"]);
            // The catastrophe factor is multiplied by 1,000 to state it per 1,000 in the one-year
            // rate of dying, formatted with up to three decimals in the invariant culture.
            var g = builder.Input("sg.l.cat", "Catastrophe", row.Catastrophe, ExplanationFormat.Amount,
                "Liability after the shock − before it, × scale × FX, not below zero; +" + (FactorValue(package, SgRbcFactors.Catastrophe(book)) * 1000).ToString("0.###", Inv) + " per 1,000 in the rate of dying over the next year",
                Regulation.SgRbc.LifeCatastrophe, null, "", null, ["Catastrophe"]);
            var h = builder.Input("sg.l.ex", "Expense", row.Expense, ExplanationFormat.Amount,
                $"Liability after the shock − before it, × scale × FX, not below zero; expenses +{Pc(FactorValue(package, SgRbcFactors.ExpenseFirstYear(book)))} in the first year and +{Pc(FactorValue(package, SgRbcFactors.ExpenseLater(book)))} thereafter",
                Regulation.SgRbc.Expense, null, "", null, ["Expense"]);
            // Lapse up and lapse down share one factor: up adds it and down subtracts it. Only
            // lapse up carries the factor's flag note.
            var lapseUpFactor = SgRbcFactors.Lapse(book);
            var up = builder.Input("sg.l.lapseup", $"Lapse up (+{Pc(FactorValue(package, lapseUpFactor))})", row.LapseUp, ExplanationFormat.Amount,
                "Liability after the shock − before it, × scale × FX, not below zero", Regulation.SgRbc.Lapse, null,
                FlagNote(package, lapseUpFactor), null, ["LapseUp"]);
            var down = builder.Input("sg.l.lapsedown", $"Lapse down (−{Pc(FactorValue(package, lapseUpFactor))})", row.LapseDown, ExplanationFormat.Amount,
                "Liability after the shock − before it, × scale × FX, not below zero", Regulation.SgRbc.Lapse, null, "", null, ["LapseDown"]);
            var mass = builder.Input("sg.l.mass", $"Mass lapse ({Pc(FactorValue(package, SgRbcFactors.MassLapse(book, row.GroupBusiness)))})", row.MassLapse, ExplanationFormat.Amount,
                string.IsNullOrWhiteSpace(row.MassLapseSource) ? "Liability after the shock − before it, × scale × FX, not below zero" : row.MassLapseSource,
                Regulation.SgRbc.Lapse, null, "", null, ["MassLapse"]);
            // The lapse risk is the largest of the three lapse shocks and never below zero. For
            // example up 40, down 55 and mass 30 give 55. The note names the scenario from
            // LapseDirection when one is set.
            var lapse = Derive(builder, "sg.l.lapse", "Lapse", row.Lapse, "MAX({0},{1},{2},0)", [up, down, mass],
                "The highest of lapse up, lapse down and the mass lapse (4.2.21)",
                "Lapse", ExplanationFormat.Amount, Regulation.SgRbc.Lapse, ["Lapse"],
                note: row.LapseDirection.Length > 0 ? $"Scenario: {row.LapseDirection.ToLowerInvariant()}" : string.Empty);
            // Conversion of options is an entered amount, not a shocked projection. Without
            // SGRBC_ConversionOptionRisk it is described as 0.
            var c = builder.Input("sg.l.conv", "Conversion of options", row.ConversionOfOptions, ExplanationFormat.Amount,
                liability?.ConversionOptionRisk is { } conv
                    ? "Liabilities tab, SGRBC_ConversionOptionRisk × FX (±50% on the conversion rates, calculated outside the tool)"
                    : "No SGRBC_ConversionOptionRisk: 0", Regulation.SgRbc.Conversion, null, "", null, ["ConversionOfOptions"]);
            // The nine operands are added in the order m, l, d, e, f, g, h, lapse, c, matching {0}
            // to {8}. Only the combined lapse enters the sum, not its three parts. The sum is
            // undiversified; Table 4B is applied across the portfolio.
            result = Derive(builder, "sg.l.life", "Life risks of the HRG", row.LifeRiskUndiversified, "{0}+{1}+{2}+{3}+{4}+{5}+{6}+{7}+{8}",
                [m, l, d, e, f, g, h, lapse, c],
                "Sum of the nine risks of the HRG (undiversified; Table 4B applies in the portfolio)",
                "Life risks of the HRG", ExplanationFormat.Amount, Regulation.SgRbc.LifeRisk, ["LifeRiskUndiversified"]);
            // This marks the life risk total as the result of the group. The negative reserve
            // allowance that follows is shown outside that sum.
            builder.GroupResult(result);
            builder.Input("sg.l.negative", "Allowance for negative reserves", row.NegativeReserveAllowance, ExplanationFormat.Amount,
                row.NegativeReserveAllowance > 0
                    ? "The negative reserve of the HRG remaining after the C1 shocks (the shocks added together — model assumption)"
                    : "No negative reserve after the shocks", Regulation.SgRbc.NegativeReserves, null, "", null, ["NegativeReserveAllowance"]);
        }
        else if (life)
        {
            // The not-modelled text is chosen by an ordinal prefix match on CoverageNote. The same
            // text becomes the group description and the reason on every life cell marked not
            // applicable below.
            var notModelled = !string.IsNullOrWhiteSpace(row.CoverageNote) && row.CoverageNote.StartsWith("No insurance component terms", StringComparison.Ordinal)
                ? "No insurance component terms (ProjectionMode 'Insurance component projection' with a policy count): the life risks are not measured for this block."
                : "Not modelled: no life insurance risk measured for this block.";
            builder.Group("Life insurance risks (4.2.18–4.2.28)", notModelled);
            builder.Input("sg.l.conv", "Conversion of options", row.ConversionOfOptions, ExplanationFormat.Amount,
                liability?.ConversionOptionRisk is not null
                    ? "Liabilities tab, SGRBC_ConversionOptionRisk × FX"
                    : "No SGRBC_ConversionOptionRisk: 0", Regulation.SgRbc.Conversion, null, "", null, ["ConversionOfOptions"]);
            // When a LifeInsuranceRiskRequirement item exists, the source says that item supplies
            // the C1 life requirement. Otherwise only an entered conversion of options counts.
            result = builder.Input("sg.l.life", "Life risks of the HRG", row.LifeRiskUndiversified, ExplanationFormat.Amount,
                inputs.Item("LifeInsuranceRiskRequirement").HasValue
                    ? "Not modelled; the LifeInsuranceRiskRequirement item gives the C1 life requirement"
                    : notModelled + " Only an entered conversion of options risk counts.",
                Regulation.SgRbc.LifeRisk, null, "", null, ["LifeRiskUndiversified"]);
            builder.Text("sg.l.group", "Group business", YesNo(row.GroupBusiness), "SGRBC_GroupBusiness", Regulation.SgRbc.Lapse, "", ["GroupBusiness"]);
            // The three cells already added in this branch are filtered out, so they are not added
            // a second time as not applicable.
            NotApplicable(builder, "sg.l.lna.", notModelled,
                LifeLiabilityCells.Where(x => x.Item1 is not ("LifeRiskUndiversified" or "ConversionOfOptions" or "GroupBusiness")).ToArray());
        }
        else
        {
            NotApplicable(builder, "sg.l.lna.", "General business: no life insurance risk.", LifeLiabilityCells);
            var volatility = row.VolatilityCategory;
            // The general C1 branch runs for every row that is not life. The factor cell is added
            // in both sub-branches, while the contribution may be left out.
            if (premiumLiabilityComponent)
            {
                builder.Group("C1 general: premium liability risk (4.2.31)",
                    $"The block's unexpired risk reserve and premium liability enter its fund's {volatility.ToLowerInvariant()} volatility category: max(factor × Σ URR − Σ premium liabilities, 0) (General business table).");
                var factor = Factor(builder, "sg.l.gen.factor", $"Premium liability risk factor ({volatility})", package, SgRbcFactors.PremiumLiabilityFactor(book, volatility),
                    Regulation.SgRbc.PremiumLiabilityRisk, ExplanationFormat.Percent);
                // The contribution is derived only when the URR cell exists. Otherwise result
                // keeps pointing at the premium liability.
                if (builder.Get("sg.l.urr") is not null)
                {
                    // The value is computed from the package factor and row fields, not read from
                    // the row. Example: factor 1.5, URR 850 and premium liability 900 give 1,275 −
                    // 900 = 375. A negative value is kept here; the floor at zero applies to the
                    // whole category.
                    result = Derive(builder, "sg.l.gen", "Contribution to the category's premium liability risk",
                        FactorValue(package, SgRbcFactors.PremiumLiabilityFactor(book, volatility)) * row.UnexpiredRiskReserve - row.PremiumLiability,
                        "{0}*{1}-{2}", [factor, "sg.l.urr", pl],
                        "Factor × URR − premium liability (before the floor at zero for the category)",
                        "Contribution to the category's premium liability risk", ExplanationFormat.Amount, Regulation.SgRbc.PremiumLiabilityRisk, null);
                }
            }
            else
            {
                // Only an explicit true counts as maximum loss provided. For such a block the
                // factor is still shown, but no contribution is derived and result stays the
                // policy liability.
                var maximumLossProvided = liability?.MaximumLossProvided == true;
                builder.Group("C1 general: claim liability risk (4.2.33)",
                    maximumLossProvided
                        ? "SGRBC_MaximumLossProvided: the maximum loss is already provided for, so the block is left out of the claim liability risk."
                        : $"The block's claim liabilities enter its fund's {volatility.ToLowerInvariant()} volatility category: max(factor × Σ CL − Σ CL, 0) (General business table).");
                var factor = Factor(builder, "sg.l.gen.factor", $"Claim liability risk factor ({volatility})", package, SgRbcFactors.ClaimLiabilityFactor(book, volatility),
                    Regulation.SgRbc.ClaimLiabilityRisk, ExplanationFormat.Percent);
                if (!maximumLossProvided)
                {
                    // The formula (factor − 1) × CL is the block's share of factor × ΣCL − ΣCL.
                    // For example a factor of 1.2 on claim liabilities of 1,000 gives 200. The
                    // operand falls back to the policy liability cell if "sg.l.cl" was never
                    // added.
                    result = Derive(builder, "sg.l.gen", "Contribution to the category's claim liability risk",
                        (FactorValue(package, SgRbcFactors.ClaimLiabilityFactor(book, volatility)) - 1) * row.ClaimLiabilities, "({0}-1)*{1}",
                        [factor, builder.Get("sg.l.cl") is not null ? "sg.l.cl" : pl],
                        "(Factor − 1) × claim liabilities (before the floor at zero for the category)",
                        "Contribution to the category's claim liability risk", ExplanationFormat.Amount, Regulation.SgRbc.ClaimLiabilityRisk, null);
                }
            }
        }

        // The "sg.l." prefix puts the interest-up and interest-down change cells in this section.
        RateChanges(builder, "sg.l.", row.InterestUpChange, row.InterestDownChange,
            "Change in the liability net of the ceded share (the IP or MA kept; a participating block on its guaranteed share; an investment-linked fund's non-unit part)");
        // The modified MA is derived only when the row has MA′, the duration cell exists and the
        // row has a duration. Otherwise both cells below are still added, with a reason depending
        // on IsMaPortfolio.
        if (row.MaPrime is { } maFactor && builder.Get("sg.l.duration") is not null && row.LiabilityDuration is not null)
        {
            var mp = builder.Input("sg.l.maprimerate", "Modified MA (MA′)", maFactor, ExplanationFormat.Rate,
                "MA′ of the MA portfolio: Σ weight × F × credit spread adjustment of its debt securities (Table 4G), less any shortfall of the MA below its IP floor (3.4.15); see the note",
                Regulation.SgRbc.MaPrime, null, FactorsNote(package, new[] { "MaPrime." }, "the Table 4G parameters"), null, ["MaPrime"]);
            // Example: a net best estimate of 800, a duration of 10 and an MA′ of 0.002 give −16.
            // A negative net best estimate gives 0, so the liability never rises here.
            Derive(builder, "sg.l.maprime", "Fall in the liability with the modified MA", row.MaPrimeChange, "-MAX(0,{0})*{1}*{2}",
                [net, "sg.l.duration", mp], "−max(0, net best estimate) × duration × MA′ (4.3.3.4)",
                "Fall in the liability with the modified MA", ExplanationFormat.Amount, Regulation.SgRbc.MaPrime, ["MaPrimeChange"]);
        }
        else
        {
            builder.NotApplicable("sg.l.maprimerate", "Modified MA (MA′)",
                SgRbcItemCatalog.IsMaPortfolio(row.Portfolio) ? "No duration: the modified MA is not reflected." : "Not in an MA portfolio.",
                ExplanationFormat.Rate, Regulation.SgRbc.MaPrime, ["MaPrime"]);
            builder.Input("sg.l.maprime", "Fall in the liability with the modified MA", row.MaPrimeChange, ExplanationFormat.Amount,
                SgRbcItemCatalog.IsMaPortfolio(row.Portfolio) ? "In an MA portfolio without a duration: none" : "Not in an MA portfolio: none",
                Regulation.SgRbc.MaPrime, null, "", null, ["MaPrimeChange"]);
        }

        builder.Group("Operational risk volumes (4.4.3)", "The block's premiums and gross policy liability enter its insurance fund's operational risk formula.");
        builder.Input("sg.l.gp", "GP1, gross premium of the last 12 months", row.GrossPremium12m, ExplanationFormat.Amount, row.PremiumSource,
            Regulation.SgRbc.Operational, null, "", null, ["GrossPremium12m"]);
        // GP0 is shown only when the input liability gives the prior-year premium. Without it the
        // premium growth part does not apply.
        if (liability?.GrossPremiumPrior12m is { } prior)
        {
            builder.Input("sg.l.gp0", "GP0, gross premium of the 12 months before", row.GrossPremiumPrior12m, ExplanationFormat.Amount,
                "Liabilities tab, SGRBC_GrossPremiumPrior12m × FX", Regulation.SgRbc.Operational, null, "", null, ["GrossPremiumPrior12m"]);
        }
        else
        {
            builder.NotApplicable("sg.l.gp0", "GP0, gross premium of the 12 months before",
                "No SGRBC_GrossPremiumPrior12m: no premium growth part.",
                ExplanationFormat.Amount, Regulation.SgRbc.Operational, ["GrossPremiumPrior12m"]);
        }

        // The gross policy liability is chosen in order: the entered SGRBC_GrossPolicyLiability,
        // then a participating block's minimum condition liability, and otherwise net policy
        // liability plus the reinsurers' share.
        if (liability?.GrossPolicyLiability is { } gross)
        {
            builder.Input("sg.l.gpl", "Policy liability gross of reinsurance", row.GrossPolicyLiability, ExplanationFormat.Amount,
                "Liabilities tab, SGRBC_GrossPolicyLiability × FX", Regulation.SgRbc.Operational, null, "", null, ["GrossPolicyLiability"]);
        }
        else if (row.MinimumConditionLiability is not null && builder.Get("sg.l.mcl") is not null)
        {
            Derive(builder, "sg.l.gpl", "Policy liability gross of reinsurance", row.GrossPolicyLiability, "MAX(0,{0})",
                ["sg.l.mcl"], "A participating block: its minimum condition liability",
                "Policy liability gross of reinsurance", ExplanationFormat.Amount, Regulation.SgRbc.Operational, ["GrossPolicyLiability"]);
        }
        else
        {
            // Example: a policy liability of 850 plus a share of 200 gives 1,050. A sum of −10
            // gives 0.
            Derive(builder, "sg.l.gpl", "Policy liability gross of reinsurance", row.GrossPolicyLiability, "MAX(0,{0}+{1})",
                [pl, share], "Policy liability (net) + the reinsurers' share",
                "Policy liability gross of reinsurance", ExplanationFormat.Amount, Regulation.SgRbc.Operational, ["GrossPolicyLiability"]);
        }

        builder.Group("Reinsurance adjustment (Appendix 5E D)", "The reinsurers' share × the Table 4H charge of the reinsurer's counterparty risk class, at most the share; deducted from the financial resources.");
        // The class source is the Liabilities tab when SGRBC_ReinsurerClass is non-empty, then the
        // ReinsurerClass item, and otherwise unrated.
        builder.Text("sg.l.reclass", "Reinsurer's counterparty risk class", ClassText(row.ReinsurerClass),
            liability?.ReinsurerClass is { Length: > 0 }
                ? "Liabilities tab, SGRBC_ReinsurerClass"
                : !inputs.Item("ReinsurerClass").HasValue
                    ? "No SGRBC_ReinsurerClass or ReinsurerClass item: unrated"
                    : "SGRBC tab, Items, ReinsurerClass",
            reference: Regulation.SgRbc.ReinsuranceAdjustment);
        // A reinsurance factor on the row means a ceded share on this liability. The charge is
        // shown against the default factor for the reinsurer's class.
        if (row.ReinsuranceFactor is { } reFactor)
        {
            var factorName = FactorRow(builder, "sg.l.re.factor", "Reinsurer's charge", reFactor, package, SgRbcFactors.DefaultFactor(book, row.ReinsurerClass),
                Regulation.SgRbc.ReinsuranceAdjustment, ["ReinsuranceFactor"], ClassText(row.ReinsurerClass) + ": ", ExplanationFormat.Percent);
            // The adjustment is capped at the share. Example: a share of 200 at a charge of 0.05
            // gives 10, and a charge of 1.5 gives 300, capped to 200. The display label notes the
            // deduction for ReinsuranceCollateral.
            Derive(builder, "sg.l.re.adj", "Reinsurance adjustment", row.ReinsuranceAdjustment, "MIN({0}*{1},{0})",
                [share, factorName], "min(reinsurers' share × charge, the share) (paragraph 8)",
                "Reinsurance adjustment, less its share of any ReinsuranceCollateral (paragraph 9(a))",
                ExplanationFormat.Amount, Regulation.SgRbc.ReinsuranceAdjustment, ["ReinsuranceAdjustment"]);
        }
        else
        {
            // Without a factor, the reason depends on whether any Assets row is in the reinsurers'
            // share category. The same note is used for the charge cell and the adjustment cell.
            var note = package.Assets.Any(x => x.Category == "Reinsurers' share of policy liabilities")
                ? "The reinsurers' share is entered as Assets rows: the adjustment is set on them."
                : "No ceded share.";
            builder.NotApplicable("sg.l.re.factor", "Reinsurer's charge", note, ExplanationFormat.Percent, Regulation.SgRbc.ReinsuranceAdjustment, ["ReinsuranceFactor"]);
            builder.Input("sg.l.re.adj", "Reinsurance adjustment", row.ReinsuranceAdjustment, ExplanationFormat.Amount, note,
                Regulation.SgRbc.ReinsuranceAdjustment, null, "", null, ["ReinsuranceAdjustment"]);
        }

        // A coverage note is also raised as an issue, in addition to any use in the life wording
        // above.
        if (!string.IsNullOrWhiteSpace(row.CoverageNote))
        {
            builder.Issue(row.CoverageNote);
        }

        // Cover runs after every cell of the section has been added.
        Cover(builder, typeof(SgRbcLiabilityChargeResult));
        // The headline is whichever cell name result ended on: the policy or premium liability,
        // the life risk total, or the general risk contribution.
        builder.Headline(result);
        // Only a row status of exactly "Not applicable" marks the section not applicable. Any
        // other status passes null to Build.
        return builder.Build(row.Status == "Not applicable" ? ExplanationStatus.NotApplicable : null);
    }
}
