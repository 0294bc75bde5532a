/*
 * Builds the explanation section for one LAGIC fund result: a single life fund, or the whole
 * company for a general insurer. BuildFund takes the package, factor book and inputs from the
 * context and registers every input, factor and derived value with one ExplanationBuilder. Each
 * call returns a reference string that later Derive formulas cite through {n} placeholders, so a
 * value must be registered before any formula that names it. Insurance risk takes one of three
 * paths (life fund, shareholders' fund, general insurer), then asset, concentration, operational,
 * aggregation and capital-base steps follow in a fixed order. StressSection caches each stress
 * section in the context under a key built from fund, stress and direction.
 */
using MimeNo.Engine.Australia;
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class LagicExplainer : IItemExplainer, ICellExplainer
{
    // ----------------------------------------------------------- fund result

    /// <summary>One LPS 115 stress of a life fund: the sum over the fund's liability blocks.</summary>
    private static string FundLiability(ExplanationBuilder b, string part, string label, List<LagicLiabilityChargeResult> blocks,
        Func<LagicLiabilityChargeResult, double> stress)
        => b.Input("lagic.f." + part, label, blocks.Sum(stress), ExplanationFormat.Amount,
            $"Σ over the fund's {blocks.Count} liability blocks (Liabilities table)", Regulation.Lagic.For(true).InsuranceRisk);

    /// <summary>
    /// Walks from the fund's charges down to its PCA and coverage, citing the row's stored values
    /// as results and showing how each one is formed from earlier entries.
    /// </summary>
    private static ExplanationSection BuildFund(LagicFundResult row, ExplanationContext ctx)
    {
        var package = Package(ctx);
        var s = package.Summary;
        var life = IsLife(ctx);
        var r = Regulation.Lagic.For(life);
        // Prefix used in group titles; it changes with the life flag.
        var standard = Standard(life);
        var factorBook = Book(ctx);
        var inputs = Inputs(ctx);

        var b = NewBuilder(ctx);
        // The coverage clause is added only when the row has a coverage; otherwise the summary
        // ends right after the PCA amount.
        b.Summary(
            $"PCA of {(life ? row.Fund : "the company")}: "
            + $"{CanadaExplainerSupport.Amount(row.PrescribedCapitalAmount)}"
            + (row.Coverage is { } coverage ? $", coverage {RatioText(coverage)}." : "."));

        // ------------------------------------------------ insurance risk

        string irc;
        // Stays null on both life paths; later, a null value makes the aggregation use the
        // insurance risk charge alone instead of IRC + ICRC.
        string? icrc;
        if (life && !row.IsShareholdersFund)
        {
            b.Group("Insurance risk charge (LPS 115)", "The fund's six stresses combined with the LPS 115 correlation matrix, plus lapse and servicing expense.");
            // Liability blocks are matched by fund name; a fund with no blocks gives zero for
            // every stress sum below.
            var blocks = package.Liabilities.Where(x => x.Fund == row.Fund).ToList();
            string mf = FundLiability(b, "mf", "Mortality — future", blocks, x => x.MortalityFuture);
            string mr = FundLiability(b, "mr", "Mortality — random", blocks, x => x.MortalityRandom);
            string nf = FundLiability(b, "nf", "Morbidity — future", blocks, x => x.MorbidityFuture);
            string nr = FundLiability(b, "nr", "Morbidity — random", blocks, x => x.MorbidityRandom);
            string ev = FundLiability(b, "ev", "Event (pandemic)", blocks, x => x.EventRisk);
            string lo = FundLiability(b, "lo", "Longevity", blocks, x => x.LongevityRisk);
            string lapse = FundLiability(b, "lapse", "Lapse", blocks, x => x.LapseRisk);
            string expense = FundLiability(b, "expense", "Servicing expense", blocks, x => x.ExpenseRisk);

            LagicFactors.LifeCorrelation(factorBook);
            // Only these two correlations are registered, because they are the only cross terms
            // that appear in the displayed formula.
            string rhoMortalityMorbidity = FactorByKey(
                b, "lagic.f.rho.mm", "Correlation mortality future – morbidity future", package, factorBook,
                "Insurance.Life.Correlation.MortalityFuture.MorbidityFuture", r.InsuranceRisk);
            string rhoMortalityLongevity = FactorByKey(
                b, "lagic.f.rho.ml", "Correlation mortality future – longevity", package, factorBook,
                "Insurance.Life.Correlation.MortalityFuture.Longevity", r.InsuranceRisk);
            // The six sums are given in the order that the references {0} to {5} take in the
            // displayed formula: mortality future, mortality random, morbidity future, morbidity
            // random, event, longevity.
            double combined = LagicFactors.CombineLife(
                new double[]
                {
                    blocks.Sum(x => x.MortalityFuture), blocks.Sum(x => x.MortalityRandom),
                    blocks.Sum(x => x.MorbidityFuture), blocks.Sum(x => x.MorbidityRandom),
                    blocks.Sum(x => x.EventRisk), blocks.Sum(x => x.LongevityRisk),
                },
                LagicFactors.LifeCorrelation(factorBook));
            // Placeholders index into the reference array, so {6} and {7} are the two
            // correlations. Example: mortality future 3, morbidity future 4, ρ 0.5 and every other
            // stress zero gives √(9 + 16 + 2×0.5×3×4) = √37 ≈ 6.08.
            string insuranceRisk = CanadaExplainerSupport.Derive(
                b, "lagic.f.combined", "Six stresses combined", combined,
                "SQRT({0}^2+{1}^2+{2}^2+{3}^2+{4}^2+{5}^2+2*{6}*{0}*{2}+2*{7}*{0}*{5})",
                new[] { mf, mr, nf, nr, ev, lo, rhoMortalityMorbidity, rhoMortalityLongevity },
                "√(Σ ρ × stress × stress) with the LPS 115 correlation matrix",
                "√(Σ ρ × stress × stress)",
                format: ExplanationFormat.Amount, reference: r.InsuranceRisk);
            // The shown value is the row's stored charge; the formula presents it as the combined
            // stresses plus lapse plus servicing expense, and the cells argument links the entry
            // to the InsuranceRiskCharge column.
            irc = CanadaExplainerSupport.Derive(
                b, "lagic.f.irc", "Insurance risk charge", row.InsuranceRiskCharge,
                "{0}+{1}+{2}", new[] { insuranceRisk, lapse, expense },
                "Six stresses combined + lapse + servicing expense",
                "Insurance risk charge of the fund", ExplanationFormat.Amount, r.InsuranceRisk, ["InsuranceRiskCharge"]);
            icrc = null;
        }
        else if (life)
        {
            // The shareholders' fund takes its stored charge as a plain input, with no breakdown.
            b.Group("Insurance risk charge (LPS 115)", "LPS 115 sets no insurance risk charge for the shareholders' fund.");
            irc = b.Input("lagic.f.irc", "Insurance risk charge", row.InsuranceRiskCharge,
                ExplanationFormat.Amount, "Shareholders' fund: no insurance risk charge (LPS 115)",
                r.InsuranceRisk, cells: ["InsuranceRiskCharge"]);
            icrc = null;
        }
        else
        {
            // For a general insurer the row is the company, so the outstanding claims and premiums
            // liability charges are read from the company summary rather than from the row.
            b.Group("Insurance risk charges (GPS 115 and GPS 116)", "Outstanding claims and premiums liability risk charges, and the insurance concentration risk charge.");
            string ocl = b.Input("lagic.f.ocl", "Outstanding claims risk charge", s.OutstandingClaimsRiskCharge,
                ExplanationFormat.Amount, "Classes table", r.InsuranceRisk);
            string pl = b.Input("lagic.f.pl", "Premiums liability risk charge", s.PremiumsLiabilityRiskCharge,
                ExplanationFormat.Amount, "Classes table", r.InsuranceRisk);
            irc = CanadaExplainerSupport.Derive(b, "lagic.f.irc", "Insurance risk charge", row.InsuranceRiskCharge,
                "{0}+{1}", new[] { ocl, pl },
                "Outstanding claims + premiums liability risk charges",
                "Insurance risk charge", ExplanationFormat.Amount, r.InsuranceRisk,
                ["InsuranceRiskCharge"]);
            // Its source text comes from the summary. This is the only path that sets icrc, which
            // then feeds the IRC + ICRC step of the aggregation.
            icrc = b.Input(
                "lagic.f.icrc", "Insurance concentration risk charge", row.InsuranceConcentrationRiskCharge,
                ExplanationFormat.Amount, s.InsuranceConcentrationSource,
                Regulation.Lagic.InsuranceConcentration, cells: ["InsuranceConcentrationRiskCharge"]);
        }

        // This reuses the key "lagic.f.icrc" from the general-insurer path. The two registrations
        // never happen together, because the general path runs only when life is false.
        if (life)
        {
            b.NotApplicable("lagic.f.icrc", "Insurance concentration risk charge",
                "Life company: no insurance concentration risk charge (LPS 110).",
                ExplanationFormat.Amount, r.Pca, cells: ["InsuranceConcentrationRiskCharge"]);
        }

        // ------------------------------------------------ asset risk

        var stresses = package.Stresses.Where(x => x.Fund == row.Fund).ToList();
        // Indices 0 to 5 pick the first six stress names; the default stress is looked up by the
        // literal "Default" instead.
        var names = LagicFactors.StressNames;

        b.Group($"Asset risk charge ({standard} 114)", "The fund's seven stresses in the direction combination with the largest aggregate, less its share of the tax benefit.");
        // The table is drawn only when the fund has stress rows; the UsedStress calls below run
        // either way.
        if (stresses.Count > 0)
        {
            b.Table(new ExplanationTable
            {
                Title = "Stresses of the fund",
                Columns = new[]
                {
                    new ExplanationTableColumn("Stress", ExplanationFormat.Text),
                    new ExplanationTableColumn("Direction", ExplanationFormat.Text),
                    new ExplanationTableColumn("Asset change", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Liability change", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Charge", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Used", ExplanationFormat.Text),
                },
                Rows = CanadaExplainerSupport.Rows(stresses, x => new object[]
                {
                    x.Stress, x.Direction, x.AssetChange, x.LiabilityChange, x.Charge,
                    x.UsedInAggregation ? "Yes" : "No",
                }),
                Note = "Charge = liability change − asset change, not below zero; the currency charge sums the losses currency by currency.",
            });
        }

        // Each call registers the stress that matches the given name and returns its reference, in
        // the order real interest, inflation, currency, equity, property, credit spread, default.
        string ri = UsedStress(b, "lagic.f.used.ri", "Real interest rate stress", stresses, names[0], r.RealInterest);
        string inf = UsedStress(b, "lagic.f.used.in", "Expected inflation stress", stresses, names[1], r.Inflation);
        string cur = UsedStress(b, "lagic.f.used.cu", "Currency stress", stresses, names[2], r.Currency);
        string eq = UsedStress(b, "lagic.f.used.eq", "Equity stress", stresses, names[3], r.Equity);
        string pr = UsedStress(b, "lagic.f.used.pr", "Property stress", stresses, names[4], r.Property);
        string cs = UsedStress(b, "lagic.f.used.cs", "Credit spread stress", stresses, names[5], r.CreditSpread);
        string df = UsedStress(b, "lagic.f.used.df", "Default stress", stresses, "Default", r.Default);

        // This order is also the order the references are passed to Aggregate, together with the
        // signs and correlations.
        var stressRefs = new List<string> { ri, inf, cur, eq, pr, cs, df };
        // Plus builds a formula that adds all seven references.
        CanadaExplainerSupport.Derive(
            b, "lagic.f.sum", "Sum of the stresses used", row.AssetStressesSum,
            CanadaExplainerSupport.Plus(stressRefs.Count), stressRefs,
            "Sum of the seven stresses in the directions used", "Sum of the stresses used",
            ExplanationFormat.Amount, r.AssetRisk, ["AssetStressesSum"]);

        // The prefix ends with a dot, which keeps these keys apart from the single aggregation
        // correlation "lagic.f.rho" registered later.
        var rho = CorrelationSteps(b, "lagic.f.rho.", package, factorBook, life, r.AssetRisk);
        // Gives the fund's asset risk before tax, passing the chosen direction combination so the
        // shown value matches that combination.
        string before = Aggregate(b, "lagic.f.before", "Aggregated risk charge component", row.AssetRiskBeforeTax,
            stressRefs, Signs(stresses), rho, "Default + √(ΣΣ max(0, ρ·A·A·s·s))",
            r.AssetRisk, ["AssetRiskBeforeTax"], row.AssetRiskDirections);
        b.Text("lagic.f.dirs", "Direction combination used", row.AssetRiskDirections,
            "The real interest rate, inflation and currency directions with the largest aggregate", r.AssetRisk, cells: ["AssetRiskDirections"]);

        // Company-level totals are needed only to allocate the tax benefit to this fund.
        string companyBefore = b.Input("lagic.f.before.company", "Aggregated risk charge component of the company",
            s.AssetRiskBeforeTax, ExplanationFormat.Amount, "Sum over the funds", r.TaxBenefit);
        // The source text depends on whether the LAGIC inputs contain a DeferredTaxLiabilities
        // item.
        string companyTax = b.Input("lagic.f.tax.company", "Tax benefit of the company", s.AssetRiskTaxBenefit,
            ExplanationFormat.Amount,
            inputs.Item("DeferredTaxLiabilities") is null
                ? "No DeferredTaxLiabilities on the LAGIC tab: no tax benefit"
                : "min(tax rate × aggregated risk charge component, deferred tax liabilities)",
            r.TaxBenefit);
        // The company benefit is shared in proportion to the fund's aggregated component. Example:
        // company benefit 30, fund component 60 and company component 200 give 30 × 60 / 200 = 9.
        string tax = CanadaExplainerSupport.Derive(
            b, "lagic.f.tax", "Tax benefit of the fund", row.AssetRiskTaxBenefit,
            "{0}*{1}/{2}", new[] { companyTax, before, companyBefore },
            "Company tax benefit × the fund's share of the aggregated component",
            "Tax benefit allocated to the fund", ExplanationFormat.Amount, r.TaxBenefit,
            ["AssetRiskTaxBenefit"]);
        // Continuing the example, 60 − 9 = 51 is the fund's asset risk charge.
        string arc = CanadaExplainerSupport.Derive(
            b, "lagic.f.arc", "Asset risk charge", row.AssetRiskCharge,
            "{0}-{1}", new[] { before, tax },
            "Aggregated risk charge component − tax benefit",
            "Asset risk charge of the fund", ExplanationFormat.Amount, r.AssetRisk, ["AssetRiskCharge"]);
        // Marks the asset risk charge as the outcome of the asset risk group.
        b.GroupResult(arc);

        // ------------------------------------------------ concentration and operational

        b.Group($"Asset concentration and operational risk charges ({standard} 117, {standard} 118)", "");
        // Concentration exposures are matched by fund name; the count decides the wording of the
        // source text.
        var concentrations = package.Concentrations.Where(x => x.Fund == row.Fund).ToList();
        string acrc = b.Input(
            "lagic.f.acrc", "Asset concentration risk charge", row.AssetConcentrationRiskCharge,
            ExplanationFormat.Amount,
            concentrations.Count == 0
                ? "No exposure of the fund above its limit"
                : $"Sum of the excess of {concentrations.Count} exposure(s) above their limit (Concentrations table)",
            r.AssetConcentration, cells: ["AssetConcentrationRiskCharge"]);
        // The source text picks one of three cases: a life shareholders' fund, other life funds,
        // or a general insurer. The row's note is attached to this entry.
        string or = b.Input(
            "lagic.f.orc", "Operational risk charge", row.OperationalRiskCharge, ExplanationFormat.Amount,
            life && row.IsShareholdersFund
                ? "Shareholders' fund: no operational risk charge (LPS 118)"
                : life
                    ? "α × (max(GP1, NL) + growth) for risk business; β × (NL + max(0, GP1 − 20% GL0) + max(0, C1 − 20% GL0)) for the other business"
                    : "Rate × (max(GP1, NL) + max(0, |GP1 − GP0| − 20% × GP0)), direct and inwards reinsurance separately",
            r.Operational, note: row.Note, cells: ["OperationalRiskCharge"]);

        // ------------------------------------------------ aggregation

        b.Group($"PCA of the {(life ? "fund" : "company")} ({standard} 110)",
            life
                ? "IRC + ARC + ACRC + ORC − aggregation benefit + combined stress scenario adjustment."
                : "IRC + ICRC + ARC + ACRC + ORC − aggregation benefit.");
        // The correlation depends on life versus general business and on the company's lenders
        // mortgage insurer flag from the summary.
        string rho2 = Factor(b, "lagic.f.rho", "Aggregation correlation ρ",
            package, LagicFactors.AggregationCorrelation(factorBook, life, s.LendersMortgageInsurer),
            r.Aggregation, ExplanationFormat.Percent);
        // A general insurer floors each charge at zero before adding them; for example IRC −5 and
        // ICRC 8 give 0 + 8 = 8. Life funds use the IRC reference directly.
        string aggregationInsurance = icrc is null ? irc : CanadaExplainerSupport.Derive(
            b, "lagic.f.i", "Insurance risk for the aggregation",
            Math.Max(0, row.InsuranceRiskCharge) + Math.Max(0, row.InsuranceConcentrationRiskCharge),
            "MAX(0,{0})+MAX(0,{1})", new[] { irc, icrc },
            "IRC + ICRC", "IRC + ICRC", ExplanationFormat.Amount, r.Aggregation);
        // Example: A = 51, I = 40 and ρ = 0.25 give √(2601 + 1600 + 1020) = √5221 ≈ 72.26, so the
        // benefit is 91 − 72.26 ≈ 18.74.
        string ab = CanadaExplainerSupport.Derive(
            b, "lagic.f.ab", "Aggregation benefit", row.AggregationBenefit,
            "{0}+{1}-SQRT({0}^2+{1}^2+2*{2}*{0}*{1})",
            new[] { arc, aggregationInsurance, rho2 },
            "A + I − √(A² + I² + 2ρAI)",
            "Aggregation benefit of the fund", ExplanationFormat.Amount, r.Aggregation,
            ["AggregationBenefit"]);

        // Set only for life funds; whether it is null decides if the PCA formula gets a {5} term.
        string? adjustment = null;
        if (life)
        {
            // With the numbers above, (40 + 51 − 18.74) / 91 ≈ 0.794. The row holds null when IRC
            // + ARC is zero, and then the note says so.
            CanadaExplainerSupport.Derive(
                b, "lagic.f.adf", "Aggregation diversification factor (ADF)", row.AggregationDiversificationFactor,
                "({0}+{1}-{2})/({0}+{1})", new[] { irc, arc, ab },
                "(IRC + ARC − aggregation benefit) ÷ (IRC + ARC)",
                "Aggregation diversification factor", format: ExplanationFormat.Factor,
                reference: Regulation.Lagic.CombinedStress, cells: ["AggregationDiversificationFactor"],
                note: row.AggregationDiversificationFactor is null ? "IRC + ARC is zero." : "");
            // A blank source on the row is shown as "None".
            adjustment = b.Input("lagic.f.cssa", "Combined stress scenario adjustment", row.CombinedStressAdjustment,
                ExplanationFormat.Amount,
                string.IsNullOrWhiteSpace(row.CombinedStressSource) ? "None" : row.CombinedStressSource,
                Regulation.Lagic.CombinedStress, cells: ["CombinedStressAdjustment"]);
        }
        else
        {
            // A general insurer registers both combined-stress keys as not applicable, so the
            // section carries the same keys whichever path runs.
            b.NotApplicable("lagic.f.adf", "Aggregation diversification factor (ADF)",
                "General insurer: no combined stress scenario (LPS 110 only).",
                ExplanationFormat.Factor, r.Pca, cells: ["AggregationDiversificationFactor"]);
            b.NotApplicable("lagic.f.cssa", "Combined stress scenario adjustment",
                "General insurer: no combined stress scenario (LPS 110 only).",
                ExplanationFormat.Amount, r.Pca, cells: ["CombinedStressAdjustment"]);
        }

        // The list order must match the placeholders: {4} is the aggregation benefit, which is
        // subtracted, and {5} is the optional adjustment added at the end.
        var pcaRefs = new List<string> { aggregationInsurance, arc, acrc, or, ab };
        if (adjustment is not null)
        {
            pcaRefs.Add(adjustment);
        }
        // The label differs by business type, and the formula gains a "+{5}" term only when an
        // adjustment was registered.
        string pca = CanadaExplainerSupport.Derive(
            b, "lagic.f.pca", life ? "PCA of the fund" : "PCA before the minimum",
            row.PrescribedCapitalAmount,
            adjustment is null ? "{0}+{1}+{2}+{3}-{4}" : "{0}+{1}+{2}+{3}-{4}+{5}",
            pcaRefs,
            life
                ? "IRC + ARC + ACRC + ORC − aggregation benefit + CSSA"
                : "IRC + ICRC + ARC + ACRC + ORC − aggregation benefit",
            "PCA of the fund", ExplanationFormat.Amount, r.Pca, ["PrescribedCapitalAmount"]);
        b.GroupResult(pca);

        // ------------------------------------------------ capital base and tests

        b.Group(life ? "Assets, liabilities and capital of the fund" : "Assets, liabilities and capital of the company",
            life ? "The fund's own rows; the fund that holds the company's capital adjustments and instruments adds them to its capital base." : "The company as a whole.");
        // Assets and liabilities are shown as inputs only; no formula in this section cites their
        // references.
        b.Input("lagic.f.assets", "Value of the assets", row.Assets, ExplanationFormat.Amount,
            "Assets (not deducted), positive derivative values and financing assets",
            r.AssetConcentration, cells: ["Assets"]);
        b.Input("lagic.f.liabilities", "Liabilities", row.Liabilities, ExplanationFormat.Amount,
            "Best estimates of the liabilities, negative derivative values and financing liabilities",
            cells: ["Liabilities"]);
        // The capital base reference is the numerator of the coverage ratio below.
        string capital = b.Input(
            "lagic.f.cb", "Capital base", row.CapitalBase, ExplanationFormat.Amount,
            life
                ? "Net assets of the fund's rows (with the company's capital adjustments and instruments in the fund that holds them)"
                : "The company's capital base", r.CapitalBase, cells: ["CapitalBase"]);
        // The row holds no coverage when the PCA is zero, and the not-applicable entry then gives
        // that reason.
        if (row.Coverage is { } value)
        {
            b.Calc("lagic.f.coverage", "Coverage", value, "{0}/{1}", new[] { capital, pca },
                ExplanationFormat.Ratio, "Capital base ÷ PCA", r.CapitalTests, cells: ["Coverage"]);
        }
        else
        {
            b.NotApplicable("lagic.f.coverage", "Coverage", "The PCA is zero.",
                ExplanationFormat.Ratio, r.CapitalTests, ["Coverage"]);
        }

        // The same note already appears on the operational risk entry; here it is also raised as
        // an issue of the section.
        if (!string.IsNullOrWhiteSpace(row.Note))
        {
            b.Issue(row.Note);
        }

        // Runs after every entry of the section is registered, and is passed the result row's
        // type.
        Cover(b, typeof(LagicFundResult));
        // The PCA reference is the headline of the finished section.
        b.Headline(pca);
        return b.Build();
    }

    // ------------------------------------------------ stress

    private static ExplanationSection StressSection(LagicStressResult row, ExplanationContext ctx)
        => ctx.GetOrAdd($"LAGIC|stress|{row.Fund}|{row.Stress}|{row.Direction}", () => BuildStress(row, ctx));
}
