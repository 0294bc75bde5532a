/*
 * Builds the explanation section for one LAGIC liability row from a result the engine has already
 * computed, so no figure is recalculated here; values are only laid out with labels, sources and
 * citations. A classification group comes first. Then exactly one of three insurance-risk branches
 * runs: the general insurance capital factor, the life projection stresses, or a coverage-note
 * fallback. After that come the operational risk premium volumes, the ceded reinsurance asset and
 * its default charge, the rate-change cells and the illiquidity premium offset. Keys returned by
 * earlier Input and Derive calls are passed into later formulas, so the order of those calls
 * matters.
 */
using MimeNo.Engine.Australia;
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class LagicExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// The branch that runs depends on the context (life or not) together with the row's class and
    /// whether it carries a capital factor or discount rate. The cells of the branch not taken are
    /// still added, marked not applicable. The key in charge becomes the headline, and the row's
    /// Status decides the section status.
    /// </summary>
    private static ExplanationSection LiabilitySection(LagicLiabilityChargeResult row, ExplanationContext ctx)
    {
        var package = Package(ctx);
        bool life = IsLife(ctx);
        // The citation set follows the context's life flag, not the row class. A life-class row in
        // a non-life context therefore still cites the general standard, and it cannot enter the
        // life branch because that branch also needs life.
        var cite = Regulation.Lagic.For(life);
        string standard = Standard(life);
        var book = Book(ctx);
        var inputs = Inputs(ctx);
        bool general = LagicItemCatalog.IsGeneralClass(row.Class);
        bool lifeClass = LagicItemCatalog.IsLifeClass(row.Class);
        var b = NewBuilder(ctx);

        // For a general row with component "Premiums liability" in a non-life context the summary
        // ends "…: <class>, premiums liability." A life context appends the fund instead. An empty
        // component adds nothing.
        b.Summary($"LAGIC insurance risk of {row.LiabilityId} ({row.Name}): {row.Class}"
                  + (general && row.Component.Length > 0 ? ", " + row.Component.ToLowerInvariant() : string.Empty)
                  + (life ? ", " + row.Fund : string.Empty) + ".");

        // 1. Classification
        b.Group("Classification", life
            ? "Life product group and fund; the LAGIC_ columns on the Liabilities tab replace the inferred values."
            : "Class of business, risk category, business type and component; the LAGIC_ columns on the Liabilities tab replace the inferred values.");
        b.Text("lagic.l.class", "LAGIC class", row.Class, row.ClassSource);
        if (life)
        {
            b.Text("lagic.l.fund", "Fund", row.Fund, "LAGIC_Fund (blank = Statutory fund 1)");
        }

        if (general)
        {
            // When the row's category equals the class's own category, the source text names the
            // attachment. Any difference means LAGIC_Category overrode it.
            b.Text("lagic.l.category", "Risk category", row.Category, LagicItemCatalog.ClassCategory(row.Class) == row.Category
                ? "The category of the class (GPS 115 Attachment A)"
                : "LAGIC_Category", cite.InsuranceRisk);
            b.Text("lagic.l.business", "Business", row.Business,
                "LAGIC_Business (direct unless the insurer is a reinsurer)", cite.InsuranceRisk);
            b.Text("lagic.l.component", "Component", row.Component,
                "LAGIC_Component, else from the product archetype and the name", cite.InsuranceRisk);
        }

        // The operational risk business line appears only for life rows that carry a value;
        // otherwise no cell is added at all.
        if (life && row.OrcBusiness.Length > 0)
        {
            b.Text("lagic.l.orcbusiness", "Operational risk business", row.OrcBusiness,
                "LAGIC_OrcBusiness, else from the class", cite.Operational);
        }

        // Input returns a key, and later formulas refer to that key. Both bel and ceded are reused
        // by the reinsurance asset derivation in section 5.
        string bel = b.Input("lagic.l.bel", "Best estimate", row.BestEstimate, ExplanationFormat.Amount,
            "Shared valuation of the liability (gross of the ceded share)", null, null, "", null,
            [nameof(LagicLiabilityChargeResult.BestEstimate)]);
        // A missing ceded share is shown as 0, which matches a net value equal to the best
        // estimate.
        string ceded = b.Input("lagic.l.ceded", "Ceded share", row.CededShare ?? 0, ExplanationFormat.Percent,
            "Proportional treaty share on the Liabilities tab", null, null, "", null,
            [nameof(LagicLiabilityChargeResult.CededShare)]);
        // The placeholders {0} and {1} stand for the bel and ceded keys in that order. Example:
        // best estimate 1,000 and ceded share 30% give 1,000 × (1 − 0.3) = 700. The row's
        // NetCentralEstimate is the value shown.
        string net = CanadaExplainerSupport.Derive(b, "lagic.l.net",
            general ? "Net central estimate" : "Best estimate net of the ceded share",
            row.NetCentralEstimate, "{0}*(1-{1})", [bel, ceded],
            "Best estimate × (1 − ceded share)", "Net of the ceded share",
            ExplanationFormat.Amount, null, [nameof(LagicLiabilityChargeResult.NetCentralEstimate)]);

        // Every branch below assigns charge, because Headline needs it after the branches.
        string charge;

        // 2. General insurance: risk margin, MNWP, combined factor
        if (!life && general && row.CapitalFactor is { } factor)
        {
            // This branch needs all three conditions: a non-life context, a general class and a
            // non-null CapitalFactor. A general row without a factor falls through to the fallback
            // branch.
            b.Group("Insurance risk charge (GPS 115 Attachment A)",
                "(Net central estimate + risk margin, + MNWP for the premiums liability) × the capital factor.");
            string rm = b.Input("lagic.l.rm", "Risk margin", row.RiskMargin, ExplanationFormat.Amount, row.RiskMarginSource,
                Regulation.Lagic.RiskMargin, null, "", null, [nameof(LagicLiabilityChargeResult.RiskMargin)]);
            string mnwp = b.Input("lagic.l.mnwp", "Material net written premium (MNWP)", row.Mnwp, ExplanationFormat.Amount,
                row.Component == "Premiums liability" ? "LAGIC_Mnwp (premiums liability rows)" : "Outstanding claims: no MNWP",
                cite.InsuranceRisk, null, "", null, [nameof(LagicLiabilityChargeResult.Mnwp)]);
            // The net central estimate is floored at zero before the margins are added. Example:
            // net −50, risk margin 20 and MNWP 10 give MAX(0, −50) + 20 + 10 = 30.
            string nl = CanadaExplainerSupport.Derive(b, "lagic.l.nl", "Net liability", row.NetLiability,
                "MAX(0,{0})+{1}+{2}", [net, rm, mnwp],
                "Net central estimate (not below zero) + risk margin + MNWP", "Net liability",
                ExplanationFormat.Amount, cite.InsuranceRisk, [nameof(LagicLiabilityChargeResult.NetLiability)]);
            // The label text shows the factor looked up in the package's book for this category,
            // business and component. The cell value is the row's own CapitalFactor, so the two
            // can differ if the factor was set elsewhere.
            string cf = b.Input("lagic.l.factor", "Capital factor", factor, ExplanationFormat.Percent,
                $"Category {row.Category}, {row.Business.ToLowerInvariant()}, {row.Component.ToLowerInvariant()}: "
                + FactorText(package, LagicFactors.GeneralCapitalFactor(book, row.Category, row.Business, row.Component), ExplanationFormat.Percent),
                cite.InsuranceRisk, null, "", null, [nameof(LagicLiabilityChargeResult.CapitalFactor)]);
            // Continuing the example, a net liability of 30 and a factor of 10% give an insurance
            // risk charge of 3.
            charge = CanadaExplainerSupport.Derive(b, "lagic.l.irc", "Insurance risk charge", row.InsuranceRiskCharge,
                "{0}*{1}", [nl, cf], "Net liability × capital factor", "Insurance risk charge",
                ExplanationFormat.Amount, cite.InsuranceRisk, [nameof(LagicLiabilityChargeResult.InsuranceRiskCharge)]);
            b.GroupResult(charge);
            // The life stress cells are still listed, marked not applicable, so general sections
            // carry the same cell set as life ones.
            NotApplicable(b, "lagic.l.na.", "General insurance: the LPS 115 stresses do not apply.", LifeLiabilityCells);
        }
        // 3. Life annuities and whole-of-life (the LPS 115 Table 1 stresses)
        else if (life && lifeClass && row.DiscountRate is { } rate)
        {
            // This branch needs a life context, a life class and a non-null DiscountRate. A life
            // annuity without a rate goes to the fallback branch.
            b.Group("Projection (LPS 115)", "The block's insurance component projection, valued at a flat rate and scaled to the balance sheet.");
            b.Input("lagic.l.rate", "Discount rate", rate, ExplanationFormat.Rate, row.DiscountRateSource,
                cite.InsuranceRisk, null, "", null, [nameof(LagicLiabilityChargeResult.DiscountRate)]);
            // Without a model scale, the scale cell is marked not applicable rather than shown as
            // a factor.
            if (row.ModelScale is not null)
            {
                b.Input("lagic.l.scale", "Model scale", row.ModelScale, ExplanationFormat.Factor, row.ModelScaleNote,
                    cite.InsuranceRisk, null, "", null, [nameof(LagicLiabilityChargeResult.ModelScale)]);
            }
            else
            {
                b.NotApplicable("lagic.l.scale", "Model scale", "Not scaled.", ExplanationFormat.Factor,
                    cite.InsuranceRisk, [nameof(LagicLiabilityChargeResult.ModelScale)]);
            }

            b.Input("lagic.l.pv", "Modelled present value", row.ModelPresentValue, ExplanationFormat.Amount,
                "PV of the net cash flows on the base assumptions × scale × FX", cite.InsuranceRisk, null, "", null,
                [nameof(LagicLiabilityChargeResult.ModelPresentValue)]);

            b.Group("Insurance stresses (LPS 115)",
                "Each stress: PV of the net cash flows on the stressed assumptions − PV on the base assumptions, × scale × FX, not below zero.");
            // The stress sizes in these labels are read from the package's factor book through
            // FactorValue and formatted with Pc. The labels therefore follow the loaded factors
            // rather than fixed text.
            string mf = b.Input("lagic.l.mf", $"Mortality — future (+{Pc(FactorValue(package, LagicFactors.MortalityFuture(book)))})",
                row.MortalityFuture, ExplanationFormat.Amount, "PV stressed − PV base, × scale × FX, not below zero", cite.InsuranceRisk,
                null, "", null, [nameof(LagicLiabilityChargeResult.MortalityFuture)]);
            string mr = b.Input("lagic.l.mr", $"Mortality — random (+{Pc(FactorValue(package, LagicFactors.MortalityRandom(book)))} in the first year)",
                row.MortalityRandom, ExplanationFormat.Amount, "PV stressed − PV base, × scale × FX, not below zero", cite.InsuranceRisk,
                null, "", null, [nameof(LagicLiabilityChargeResult.MortalityRandom)]);
            string nf = b.Input("lagic.l.nf", $"Morbidity — future (incidence +{Pc(FactorValue(package, LagicFactors.MorbidityFuture(book)))}, terminations −{Pc(FactorValue(package, LagicFactors.MorbidityTermination(book)))})",
                row.MorbidityFuture, ExplanationFormat.Amount, "PV stressed − PV base, × scale × FX, not below zero; disability income blocks only",
                cite.InsuranceRisk, null, "", null, [nameof(LagicLiabilityChargeResult.MorbidityFuture)]);
            string nr = b.Input("lagic.l.nr", $"Morbidity — random (incidence +{Pc(FactorValue(package, LagicFactors.MorbidityRandom(book)))} in the first year)",
                row.MorbidityRandom, ExplanationFormat.Amount, "PV stressed − PV base, × scale × FX, not below zero; disability income blocks only",
                cite.InsuranceRisk, null, "", null, [nameof(LagicLiabilityChargeResult.MorbidityRandom)]);
            // The pandemic factor is multiplied by 1000 to state it per thousand; for example
            // 0.0015 shows as "1.5". The year count is formatted with no decimals.
            string ev = b.Input("lagic.l.ev", "Event (pandemic)", row.EventRisk, ExplanationFormat.Amount,
                $"PV stressed − PV base, × scale × FX, not below zero; +{(FactorValue(package, LagicFactors.PandemicMortality(book)) * 1000).ToString("0.###", CanadaExplainerSupport.Inv)} per thousand at each age for {FactorValue(package, LagicFactors.PandemicYears(book)).ToString("0", CanadaExplainerSupport.Inv)} years (the second year at the discounted first-year addition)",
                cite.InsuranceRisk, null, "", null, [nameof(LagicLiabilityChargeResult.EventRisk)]);
            string lo = b.Input("lagic.l.lo", $"Longevity (mortality −{Pc(FactorValue(package, LagicFactors.Longevity(book)))})", row.LongevityRisk,
                ExplanationFormat.Amount, "PV stressed − PV base, × scale × FX, not below zero", cite.InsuranceRisk, null, "", null,
                [nameof(LagicLiabilityChargeResult.LongevityRisk)]);
            // One lapse factor labels both directions, up as + and down as −.
            string lapse = Pc(FactorValue(package, LagicFactors.Lapse(book)));
            string lu = b.Input("lagic.l.lapseup", $"Lapse up (+{lapse})", row.LapseUpRisk, ExplanationFormat.Amount,
                "PV stressed − PV base, × scale × FX, not below zero", cite.InsuranceRisk, null, "", null,
                [nameof(LagicLiabilityChargeResult.LapseUpRisk)]);
            string ld = b.Input("lagic.l.lapsedown", $"Lapse down (−{lapse})", row.LapseDownRisk, ExplanationFormat.Amount,
                "PV stressed − PV base, × scale × FX, not below zero", cite.InsuranceRisk, null, "", null,
                [nameof(LagicLiabilityChargeResult.LapseDownRisk)]);
            // Lapse takes the larger of the up and down results. Example: up 40 and down 65 give
            // 65. The direction note is added only when the row names a direction.
            string lapseDerived = CanadaExplainerSupport.Derive(b, "lagic.l.lapse", "Lapse", row.LapseRisk,
                "MAX({0},{1})", [lu, ld], "The worse of the two directions", "Lapse", ExplanationFormat.Amount, cite.InsuranceRisk,
                [nameof(LagicLiabilityChargeResult.LapseRisk)],
                row.LapseDirection.Length > 0 ? "Direction used: " + row.LapseDirection.ToLowerInvariant() : string.Empty);
            string ex = b.Input("lagic.l.expense", $"Servicing expense (+{Pc(FactorValue(package, LagicFactors.Expense(book)))})", row.ExpenseRisk,
                ExplanationFormat.Amount, "PV stressed − PV base, × scale × FX, not below zero", cite.InsuranceRisk, null, "", null,
                [nameof(LagicLiabilityChargeResult.ExpenseRisk)]);

            // Plus is given 8, matching the eight keys passed. The combined lapse key is used here
            // rather than lu and ld, so lapse enters the sum once.
            charge = CanadaExplainerSupport.Derive(b, "lagic.l.irc", "Insurance risk of the block (before the correlation)", row.InsuranceRiskCharge,
                CanadaExplainerSupport.Plus(8), [mf, mr, nf, nr, ev, lo, lapseDerived, ex],
                "Sum of the stresses; the six combined stresses are correlated at fund level (Funds table)",
                "Insurance risk of the block", ExplanationFormat.Amount, cite.InsuranceRisk,
                [nameof(LagicLiabilityChargeResult.InsuranceRiskCharge)]);
            b.GroupResult(charge);

            // The stressed-rate figure is shown only when the row has one. Otherwise the note
            // separates a combined stress adjustment entered on the LAGIC tab from the other
            // reasons it was not measured.
            if (row.StressedRateInsuranceRisk is { } combined)
            {
                b.Input("lagic.l.stressed", "Insurance stresses at the combined scenario's rates", combined, ExplanationFormat.Amount,
                    "The block's stresses revalued at its rate moved by the scaled real interest and inflation stresses of the fund's combination",
                    Regulation.Lagic.CombinedStress, null, "", null, [nameof(LagicLiabilityChargeResult.StressedRateInsuranceRisk)]);
            }
            else
            {
                b.NotApplicable("lagic.l.stressed", "Insurance stresses at the combined scenario's rates",
                    inputs.Item("CombinedStressAdjustment") is not null
                        ? "The combined stress scenario adjustment is entered on the LAGIC tab."
                        : "Not measured for this block (shareholders' fund, or no aggregation diversification factor).",
                    ExplanationFormat.Amount, Regulation.Lagic.CombinedStress,
                    [nameof(LagicLiabilityChargeResult.StressedRateInsuranceRisk)]);
            }

            // The general-insurance cells are listed as not applicable so that life sections also
            // carry them.
            NotApplicable(b, "lagic.l.na.", "Life business: no GPS 115 charge.", GeneralLiabilityCells);
        }
        else
        {
            // A blank or whitespace coverage note is replaced by the default sentence, and that
            // text is then used for the group, the charge and every not-applicable cell below.
            string coverage = !string.IsNullOrWhiteSpace(row.CoverageNote) ? row.CoverageNote : "No LAGIC insurance risk for this block.";
            b.Group("Insurance risk charge", coverage);
            // Only a Status of exactly "Not applicable" blanks the charge. Any other status shows
            // the row's charge as a plain input with no derivation.
            charge = row.Status == "Not applicable"
                ? b.NotApplicable("lagic.l.irc", "Insurance risk charge", coverage, ExplanationFormat.Amount, cite.InsuranceRisk,
                    [nameof(LagicLiabilityChargeResult.InsuranceRiskCharge)])
                : b.Input("lagic.l.irc", "Insurance risk charge", row.InsuranceRiskCharge, ExplanationFormat.Amount,
                    coverage, cite.InsuranceRisk, null, "", null, [nameof(LagicLiabilityChargeResult.InsuranceRiskCharge)]);
            // Both the general and the life cell sets are marked not applicable, each under its
            // own key prefix.
            NotApplicable(b, "lagic.l.na.", coverage, GeneralLiabilityCells);
            NotApplicable(b, "lagic.l.nb.", coverage, LifeLiabilityCells);
        }

        // 4. Operational risk premium volumes (the fund's charge is on the totals)
        b.Group($"Operational risk volumes ({standard} 118)", "The block's premiums enter its fund's operational risk charge, which is set on the totals.");
        // The exact class text "Excluded — no insurance risk" decides whether premiums are shown.
        // Other uncovered rows still report their premiums.
        if (row.Class != "Excluded — no insurance risk")
        {
            b.Input("lagic.l.gp1", "Gross premium, last 12 months", row.GrossPremium12m, ExplanationFormat.Amount,
                row.PremiumSource, cite.Operational, null, "", null, [nameof(LagicLiabilityChargeResult.GrossPremium12m)]);
            b.Input("lagic.l.gp0", "Gross premium, the 12 months before", row.GrossPremiumPrior12m, ExplanationFormat.Amount,
                "LAGIC_GrossPremiumPrior12m, else equal to the last 12 months (no growth term)",
                cite.Operational, null, "", null, [nameof(LagicLiabilityChargeResult.GrossPremiumPrior12m)]);
        }
        else
        {
            b.NotApplicable("lagic.l.gp1", "Gross premium, last 12 months", "Excluded from LAGIC insurance risk: not in the operational risk charge.",
                ExplanationFormat.Amount, cite.Operational, [nameof(LagicLiabilityChargeResult.GrossPremium12m)]);
            b.NotApplicable("lagic.l.gp0", "Gross premium, the 12 months before", "Excluded from LAGIC insurance risk: not in the operational risk charge.",
                ExplanationFormat.Amount, cite.Operational, [nameof(LagicLiabilityChargeResult.GrossPremiumPrior12m)]);
        }

        // 5. Ceded reinsurance asset and its default factor
        b.Group($"Reinsurance asset of the ceded share ({cite.Default.Citation})",
            "Default stress on the ceded share of the best estimate, unless reinsurance assets are entered as Assets rows.");
        // This reuses the bel and ceded keys from the classification group. Example: 1,000 × 30% =
        // 300. The row's value is shown even when Assets rows replaced it.
        string re = CanadaExplainerSupport.Derive(b, "lagic.l.re.asset", "Reinsurance asset", row.ReinsuranceAsset,
            "{0}*{1}", [bel, ceded], "Best estimate × ceded share",
            "Reinsurance assets entered as Assets rows replace this (or the best estimate is not positive)",
            ExplanationFormat.Amount, cite.Default, [nameof(LagicLiabilityChargeResult.ReinsuranceAsset)]);
        if (row.ReinsuranceDefaultFactor is { } defaultFactor)
        {
            // The non-APRA reinsurer share applies only outside life business and is clamped to
            // 0–1. For example, 1.4 becomes 1 and −0.2 becomes 0.
            double nonApra = life
                ? 0d
                : Math.Clamp(inputs.Item("NonApraReinsurerShare") ?? 0, 0, 1);
            // A grade in 1–7 is rounded to a whole number, so 4.6 becomes "5". Math.Round's
            // default to-even rule turns 2.5 into "2". A missing or out-of-range grade shows "3".
            string grade = inputs.Item("ReinsurerGrade") is { } g && g >= 1 && g <= 7
                ? ((int)Math.Round(g)).ToString(CanadaExplainerSupport.Inv)
                : "3";
            // The basis quotes the APRA-authorised factor for the grade. The non-authorised factor
            // is added only when a non-APRA share is above zero. The cell value remains the row's
            // ReinsuranceDefaultFactor.
            string basis = $"Reinsurers of grade {grade} (ReinsurerGrade; 3 when blank): "
                           + FactorText(package, LagicFactors.Default(book, life, grade, false), ExplanationFormat.Percent)
                           + (nonApra > 0
                               ? $"; {Pc(nonApra)} not authorised by APRA (NonApraReinsurerShare): "
                                 + FactorText(package, LagicFactors.Default(book, life, grade, true), ExplanationFormat.Percent)
                               : string.Empty);
            string reFactor = b.Input("lagic.l.re.factor", "Reinsurance default factor", defaultFactor, ExplanationFormat.Percent, basis,
                cite.Default, null, "", null, [nameof(LagicLiabilityChargeResult.ReinsuranceDefaultFactor)]);
            // Example: an asset of 300 and a factor of 4% give a charge of 12. The returned key is
            // not needed further.
            CanadaExplainerSupport.Derive(b, "lagic.l.re.charge", "Reinsurance default charge", row.ReinsuranceDefaultCharge,
                "{0}*{1}", [re, reFactor], "Reinsurance asset × factor", "Reinsurance default charge",
                ExplanationFormat.Amount, cite.Default, [nameof(LagicLiabilityChargeResult.ReinsuranceDefaultCharge)]);
        }
        else
        {
            // With no factor the factor cell is not applicable, but the charge cell still shows
            // the row's value as an input.
            b.NotApplicable("lagic.l.re.factor", "Reinsurance default factor", "No ceded share, or the reinsurance assets are entered as Assets rows.",
                ExplanationFormat.Percent, cite.Default, [nameof(LagicLiabilityChargeResult.ReinsuranceDefaultFactor)]);
            b.Input("lagic.l.re.charge", "Reinsurance default charge", row.ReinsuranceDefaultCharge, ExplanationFormat.Amount,
                "No ceded share, or the reinsurance assets are entered as Assets rows.", cite.Default, null, "", null,
                [nameof(LagicLiabilityChargeResult.ReinsuranceDefaultCharge)]);
        }

        // The four real-interest and inflation changes share the "lagic.l." prefix.
        // Inflation-linked rows add a note that no expected inflation stress applies.
        RateChanges(b, "lagic.l.", row.RealInterestUpChange, row.RealInterestDownChange, row.InflationUpChange, row.InflationDownChange,
            "Change in the liability's value net of the ceded share", cite,
            row.InflationLinked ? " Inflation-indexed: no expected inflation stress." : string.Empty);

        // 6. Credit spread stress offset (LPS 114)
        b.Group("Credit spread stress offset (LPS 114)",
            "Annuities valued with the illiquidity premium: the value falls when the premium rises.");
        // Only the exact class "Life — annuity" in a life context gets the offset cell. Its source
        // text switches on whether the gain is above zero, so a zero gain explains where the
        // premium would come from.
        if (life && row.Class == "Life — annuity")
        {
            b.Input("lagic.l.ip", "Illiquidity premium offset", row.IlliquidityPremiumGain, ExplanationFormat.Amount,
                row.IlliquidityPremiumGain > 0
                    ? "Net central estimate × the premium rise (30 bp, the stressed premium at most 150 bp) × min(duration, 10 years); offsets the fund's credit spread stress"
                    : "No illiquidity premium on this annuity block (IlliquidityPremium item, or the LAGIC Discount curve less the RiskFree curve)",
                Regulation.Lagic.IlliquidityPremium, null, "", null, [nameof(LagicLiabilityChargeResult.IlliquidityPremiumGain)]);
        }
        else
        {
            b.NotApplicable("lagic.l.ip", "Illiquidity premium offset", "Only life annuity blocks valued with an illiquidity premium.",
                ExplanationFormat.Amount, Regulation.Lagic.IlliquidityPremium, [nameof(LagicLiabilityChargeResult.IlliquidityPremiumGain)]);
        }

        // A non-blank coverage note is also raised as an issue, in addition to appearing in the
        // fallback group text.
        if (!string.IsNullOrWhiteSpace(row.CoverageNote))
        {
            b.Issue(row.CoverageNote);
        }

        // Cover runs after every cell has been added and before the headline and build.
        Cover(b, typeof(LagicLiabilityChargeResult));
        b.Headline(charge);
        // A Status of exactly "Not applicable" builds the section as NotApplicable. Any other
        // status passes null.
        return b.Build(row.Status == "Not applicable" ? ExplanationStatus.NotApplicable : null);
    }
}
