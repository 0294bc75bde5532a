/*
 * Builds the summary explanation of a LAGIC capital calculation as a tree of named steps. It reads
 * the package's summary, fund, class, stress, concentration and capital-line results, the factor
 * book and the LAGIC tab inputs. A single life-or-general flag steers every section: life
 * companies get the LPS 115 stresses and the combined stress scenario adjustment, while general
 * insurers get the claims and premiums charges and the concentration requirements. Each builder
 * call returns a string key, and later formulas name earlier keys as their {0}, {1}… operands, so
 * a step must be recorded before any step that refers to it. The section ends by choosing the
 * headline node and by marking the result unavailable when the summary was not calculated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Engine.Australia;
using MimeNo.Models;
using C = MimeNo.Engine.Explanations.CanadaExplainerSupport;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Explains the LAGIC PCA as an assessment tree: the insurance, insurance
/// concentration, asset, asset concentration and operational risk charges, the
/// aggregation benefit, the combined stress scenario adjustment, the minimum and
/// the supervisory adjustment, the capital base under <c>LPS 112</c>/<c>GPS 112</c>
/// and the capital tests. The funds appear as a table; the life company's PCA is
/// the sum over the funds.
/// </summary>
public sealed partial class LagicExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Walks the sections in a fixed order: settings, funds, insurance risk, insurance
    /// concentration, asset risk and its parameters, asset concentration, operational risk, PCA and
    /// PCR, capital base, tests and reconciliation. The order matters because the PCA, PCR and
    /// coverage steps take the keys of the charge and capital steps as operands. Most values shown
    /// are the summary's figures. A few intermediate amounts are worked out here from the inputs
    /// and factors: the six-stress sum, the horizontal event requirements, the LMI allowable
    /// reinsurance, the sum of the asset stresses used and the general insurer's insurance amount
    /// for the aggregation.
    /// </summary>
    private static ExplanationSection BuildSummary(ExplanationContext ctx)
    {
        var package = Package(ctx);
        // Nearly every amount, ratio and flag in the tree is read from this summary object rather
        // than recomputed, so the tree explains the calculation's own results.
        var s = package.Summary;
        var book = Book(ctx);
        // LAGIC tab inputs; Item returns null for an absent item, and several branches below use
        // exactly that null test to choose between a computed step and a "not on the LAGIC tab"
        // step.
        var inputs = Inputs(ctx);
        // Only the exact, case-sensitive string "Life" selects the life path; any other company
        // type, including an empty one or a differently cased "life", is explained as a general
        // insurer.
        var life = s.CompanyType == "Life";
        // Regulation references for this company type, attached to most steps. The concentration
        // requirements and the combined stress adjustment use Regulation.Lagic members directly
        // instead, and those do not depend on the life flag.
        var r = Regulation.Lagic.For(life);
        // Standard prefix inserted into group titles such as "… 114", "… 112" and "… 117"; it
        // follows the same life flag as the references.
        var standard = Standard(life);
        var builder = NewBuilder(ctx);
        // The life flag is tested first, so the lenders mortgage insurer flag only matters for a
        // general insurer; a life company flagged as LMI still reads "life company".
        var level = life ? "life company" : s.LendersMortgageInsurer ? "lenders mortgage insurer" : "general insurer";
        // The headline sentence is only composed when the summary was calculated; otherwise the
        // status text stands alone. A blank or whitespace entity name is shown as "the entity".
        builder.Summary(s.Calculated
            ? $"LAGIC for {(string.IsNullOrWhiteSpace(s.EntityName) ? "the entity" : s.EntityName)} " +
              $"({level}): PCA coverage {s.PcaCoverageDisplay}, CET1 coverage {s.Cet1CoverageDisplay}. {s.ComplianceAssessment}."
            : s.StatusText);
        builder.Group("Company", life
            ? "A life company: the PCA is built up for each statutory fund and the shareholders' fund (LPS 110) and added up."
            : "A general insurer at Level 1: one PCA for the company (GPS 110).");
        // The company type is recorded with the summary's own source text and the "CompanyType"
        // cell so that cell can be explained directly.
        builder.Text("lagic.type", "Company type", s.CompanyType, s.CompanyTypeSource, r.Pca,
            "", ["CompanyType"]);
        // The LMI flag is only shown for general insurers; a life company gets neither the step
        // nor a not-applicable entry for it.
        if (!life)
        {
            // The flag is referenced to the aggregation standard because, further down, it also
            // selects the aggregation correlation factor.
            builder.Text("lagic.lmi", "Lenders mortgage insurer",
                s.LendersMortgageInsurer ? "Yes" : "No",
                "LAGIC tab, Settings, LendersMortgageInsurer (aggregation correlation 50% and the LMI concentration risk charge)",
                r.Aggregation, "", null);
        }

        // The same Reinsurer flag is explained differently per company type: for a life company it
        // is referenced to operational risk and later picks the α and β factors, for a general
        // insurer to insurance risk.
        builder.Text("lagic.reinsurer", life ? "Specialist reinsurer" : "Reinsurer",
            s.Reinsurer ? "Yes" : "No",
            life ? "LAGIC tab, Settings, Reinsurer (operational risk α 2% and β 0.15%)"
                : "LAGIC tab, Settings, Reinsurer (blank LAGIC_Business = proportional inwards reinsurance)",
            life ? r.Operational : r.InsuranceRisk, "", null);
        // Home currency text, referenced to the currency stress; positions in any other currency
        // are the ones the currency charges below sum over.
        builder.Text("lagic.home", "Home currency", s.HomeCurrency, "LAGIC tab, Settings, HomeCurrency: positions in other currencies carry the currency stress",
            r.Currency, "", ["HomeCurrency"]);

        // Funds.
        builder.Input("lagic.funds", "Funds", s.FundCount, ExplanationFormat.Number,
            life ? "Statutory funds and the shareholders' fund with LAGIC rows (LAGIC_Fund; blank = Statutory fund 1)"
                : "One fund, Company (Level 1)", r.Pca, null, "", cells: ["FundCount"]);
        // The fund count step is recorded even when there are no fund rows; only the table is
        // skipped for an empty list, so a zero count still has an explanation.
        if (package.Funds.Count > 0)
        {
            // Column order and the row array order must match one for one (eleven of each);
            // inserting a column without the matching value would shift every later value under
            // the wrong heading.
            builder.Table(new ExplanationTable
            {
                Title = "Funds",
                Columns =
                [
                    new ExplanationTableColumn("Fund", ExplanationFormat.Text),
                    new ExplanationTableColumn("IRC", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("ICRC", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("ARC", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("ACRC", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("ORC", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("Aggregation benefit", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("CSSA", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("PCA", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("Capital base", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("Coverage", ExplanationFormat.Ratio)
                ],
                Rows = C.Rows(package.Funds, x => (object[])
                [
                    x.Fund, x.InsuranceRiskCharge, x.InsuranceConcentrationRiskCharge, x.AssetRiskCharge,
                    x.AssetConcentrationRiskCharge, x.OperationalRiskCharge, x.AggregationBenefit,
                    x.CombinedStressAdjustment, x.PrescribedCapitalAmount, x.CapitalBase, x.Coverage
                ]),
                Note = life ? "The company PCA is the sum of the funds' PCAs, not below the minimum." : "A general insurer has one fund, Company."
            });
        }

        // Insurance risk charge.
        string irc;
        // General insurer: the insurance risk charge is the outstanding claims charge plus the
        // premiums liability charge, each summed over the class rows.
        if (!life)
        {
            builder.Group("Insurance risk charge (GPS 115)", "Net outstanding claims and premiums liabilities with their risk margins (and the MNWP), times the capital factor of the risk category and business.");
            // Class rows are split by an exact match on "Outstanding claims"; every other row is
            // counted as premiums liability. For example, 7 rows of which 3 are claims give "3
            // class row(s)" and "4 class row(s)".
            var claims = package.Classes.Count(x => x.Component == "Outstanding claims");
            // The returned key becomes operand {0} of the insurance risk charge below; the
            // premiums liability key becomes operand {1}.
            var ocl = builder.Input("lagic.irc.ocl", "Outstanding claims risk charge", s.OutstandingClaimsRiskCharge,
                ExplanationFormat.Amount, $"{claims} class row(s): (net central estimate + risk margin) × the capital factor (Classes table)",
                r.InsuranceRisk, null, "", cells: ["OutstandingClaimsRiskCharge", "Component:OutstandingClaims"]);
            var pl = builder.Input("lagic.irc.pl", "Premiums liability risk charge", s.PremiumsLiabilityRiskCharge,
                ExplanationFormat.Amount, $"{package.Classes.Count - claims} class row(s): (net central estimate + risk margin + MNWP) × the capital factor (1.5 × the outstanding claims factor)",
                r.InsuranceRisk, null, "", cells: ["PremiumsLiabilityRiskCharge", "Component:PremiumsLiability"]);
            // The class table is only added when rows exist; its eight columns and eight row
            // values must stay in the same order.
            if (package.Classes.Count > 0)
            {
                builder.Table(new ExplanationTable
                {
                    Title = "Classes of business",
                    Columns =
                    [
                        new ExplanationTableColumn("Class", ExplanationFormat.Text),
                        new ExplanationTableColumn("Category", ExplanationFormat.Text),
                        new ExplanationTableColumn("Business", ExplanationFormat.Text),
                        new ExplanationTableColumn("Component", ExplanationFormat.Text),
                        new ExplanationTableColumn("Net liability", ExplanationFormat.Amount, builder.Currency),
                        new ExplanationTableColumn("MNWP", ExplanationFormat.Amount, builder.Currency),
                        new ExplanationTableColumn("Factor", ExplanationFormat.Percent),
                        new ExplanationTableColumn("Charge", ExplanationFormat.Amount, builder.Currency)
                    ],
                    Rows = C.Rows(package.Classes, x => (object[])
                    [
                        x.Class, x.Category, x.Business, x.Component, x.NetLiability, x.Mnwp, x.Factor, x.Charge
                    ]),
                    Note = "Net liability = net central estimate + risk margin; the charge = (net liability + MNWP) × factor."
                });
            }

            // General IRC = outstanding claims charge + premiums liability charge. The value
            // attached is the summary's InsuranceRiskCharge, and three cells map to it, including
            // the PCA component cell.
            irc = C.Derive(builder, "lagic.irc", "Insurance risk charge", s.InsuranceRiskCharge,
                "{0}+{1}", [ocl, pl], "Outstanding claims + premiums liability risk charges", "Insurance risk charge",
                ExplanationFormat.Amount, r.InsuranceRisk,
                ["InsuranceRiskCharge", "Component:InsuranceRisk", "Component:PcaInsurance"]);
            builder.GroupResult(irc);
            // Records a not-applicable step under the "lagic.irc.na." prefix for each of the nine
            // LPS 115 cells. A general insurer's sheet therefore still answers those cells with a
            // reason.
            NotApplicable(builder, "lagic.irc.na.", "General insurer: the LPS 115 stresses do not apply.",
                ("LifeMortalityFuture", "Mortality — future", ExplanationFormat.Amount),
                ("LifeMortalityRandom", "Mortality — random", ExplanationFormat.Amount),
                ("LifeMorbidityFuture", "Morbidity — future", ExplanationFormat.Amount),
                ("LifeMorbidityRandom", "Morbidity — random", ExplanationFormat.Amount),
                ("LifeEvent", "Event (pandemic)", ExplanationFormat.Amount),
                ("LifeLongevity", "Longevity", ExplanationFormat.Amount),
                ("LifeCombinedStresses", "Six stresses combined", ExplanationFormat.Amount),
                ("LifeLapse", "Lapse", ExplanationFormat.Amount),
                ("LifeExpense", "Servicing expense", ExplanationFormat.Amount));
        }
        else
        {
            // Life company: six stresses are combined with correlations, and lapse and servicing
            // expense are then added outside the combination.
            builder.Group("Insurance risk charge (LPS 115)", "Each block's projection is stressed; the six stresses are combined with the LPS 115 correlation matrix fund by fund, then lapse and servicing expense are added.");
            // These factor values are only quoted in the source texts of the stress steps; the
            // stress amounts themselves come from the summary.
            var mf = FactorValue(package, LagicFactors.MortalityFuture(book));
            var mr = FactorValue(package, LagicFactors.MortalityRandom(book));
            var nf = FactorValue(package, LagicFactors.MorbidityFuture(book));
            var nt = FactorValue(package, LagicFactors.MorbidityTermination(book));
            var nr = FactorValue(package, LagicFactors.MorbidityRandom(book));
            var ev = FactorValue(package, LagicFactors.PandemicMortality(book));
            var evy = FactorValue(package, LagicFactors.PandemicYears(book));
            var lo = FactorValue(package, LagicFactors.Longevity(book));
            var la = FactorValue(package, LagicFactors.Lapse(book));
            var ex = FactorValue(package, LagicFactors.Expense(book));
            // The six stress keys are listed in one fixed order (mortality future, mortality
            // random, morbidity future, morbidity random, event, longevity) in both the sum and
            // the combination. That order defines placeholders {0} to {5} in the combination
            // formula.
            var mfNode = builder.Input("lagic.irc.mf", "Mortality — future", s.LifeMortalityFuture, ExplanationFormat.Amount,
                $"Sum of the blocks: PV of the net cash flows stressed − PV base, × scale × FX, not below zero; mortality +{Pc(mf)} for the remaining term",
                r.InsuranceRisk, null, "", cells: ["LifeMortalityFuture", "Component:MortalityFuture"]);
            var mrNode = builder.Input("lagic.irc.mr", "Mortality — random", s.LifeMortalityRandom, ExplanationFormat.Amount,
                $"Sum of the blocks: PV of the net cash flows stressed − PV base, × scale × FX, not below zero; mortality +{Pc(mr)} in the first year",
                r.InsuranceRisk, null, "", cells: ["LifeMortalityRandom", "Component:MortalityRandom"]);
            // Morbidity future quotes two factors: the incidence increase and the fall in
            // disability terminations.
            var nfNode = builder.Input("lagic.irc.nf", "Morbidity — future", s.LifeMorbidityFuture, ExplanationFormat.Amount,
                $"{"Sum of the blocks: PV of the net cash flows stressed − PV base, × scale × FX, not below zero"}; claim incidence +{Pc(nf)} and disability terminations −{Pc(nt)} for the remaining term",
                r.InsuranceRisk, null, "", cells: ["LifeMorbidityFuture", "Component:MorbidityFuture"]);
            var nrNode = builder.Input("lagic.irc.nr", "Morbidity — random", s.LifeMorbidityRandom, ExplanationFormat.Amount,
                $"Sum of the blocks: PV of the net cash flows stressed − PV base, × scale × FX, not below zero; claim incidence +{Pc(nr)} in the first year",
                r.InsuranceRisk, null, "", cells: ["LifeMorbidityRandom", "Component:MorbidityRandom"]);
            // The pandemic addition is shown per thousand with up to three decimals, and the years
            // as a whole number, both in invariant culture. For example, 0.0015 and 1.0 read "+1.5
            // per thousand at each age for 1 years".
            var evNode = builder.Input("lagic.irc.ev", "Event (pandemic)", s.LifeEvent, ExplanationFormat.Amount,
                $"{"Sum of the blocks: PV of the net cash flows stressed − PV base, × scale × FX, not below zero"}; +" +
                $"{(ev * 1000.0).ToString("0.###", C.Inv)} per thousand at each age for {evy.ToString("0", C.Inv)} years",
                r.InsuranceRisk, null, "", cells: ["LifeEvent", "Component:Event"]);
            var loNode = builder.Input("lagic.irc.lo", "Longevity", s.LifeLongevity, ExplanationFormat.Amount,
                $"{"Sum of the blocks: PV of the net cash flows stressed − PV base, × scale × FX, not below zero"}; mortality −{Pc(lo)} at each age",
                r.InsuranceRisk, null, "", cells: ["LifeLongevity", "Component:Longevity"]);
            _ = LagicFactors.LifeCorrelation(book);
            // Only two correlation pairs are shown as steps, because only these two enter the
            // combination formula as operands {6} and {7}.
            var mmCorr = FactorByKey(builder, "lagic.irc.rho.mm", "Correlation mortality future – morbidity future", package, book, "Insurance.Life.Correlation.MortalityFuture.MorbidityFuture", r.InsuranceRisk, ExplanationFormat.Factor);
            var mlCorr = FactorByKey(builder, "lagic.irc.rho.ml", "Correlation mortality future – longevity", package, book, "Insurance.Life.Correlation.MortalityFuture.Longevity", r.InsuranceRisk, ExplanationFormat.Factor);
            // Plain sum of the six summary stresses, computed here. It is the value of the sum
            // step and the base that the diversification subtracts.
            var undiv = s.LifeMortalityFuture + s.LifeMortalityRandom + s.LifeMorbidityFuture + s.LifeMorbidityRandom + s.LifeEvent + s.LifeLongevity;
            var sum = builder.Sum("lagic.irc.undiv", "Sum of the six stresses", undiv,
                [mfNode, mrNode, nfNode, nrNode, evNode, loNode],
                ExplanationFormat.Amount, "Sum of the six stresses", r.InsuranceRisk);
            // The formula squares each of the six stresses and adds cross terms only for mortality
            // future with morbidity future ({6}) and mortality future with longevity ({7}). For
            // example, stresses of 100 for mortality future and 100 for longevity, all others 0
            // and a longevity correlation of −0.5, give √(10000 + 10000 − 10000) = 100. The value
            // attached is the summary's combined figure, which the second text describes as built
            // fund by fund.
            var combined = C.Derive(builder, "lagic.irc.combined", "Six stresses combined", s.LifeCombinedStresses,
                "SQRT({0}^2+{1}^2+{2}^2+{3}^2+{4}^2+{5}^2+2*{6}*{0}*{2}+2*{7}*{0}*{5})",
                [mfNode, mrNode, nfNode, nrNode, evNode, loNode, mmCorr, mlCorr],
                "√(Σ ρ × stress × stress) with the LPS 115 correlation matrix",
                "Sum over the funds of √(Σ ρ × stress × stress) of each fund's own stresses (Funds table)",
                ExplanationFormat.Amount, r.InsuranceRisk, cells: ["LifeCombinedStresses"]);
            // Diversification = combined − sum. In the example above 100 − 200 = −100; a negative
            // figure is the reduction the correlations give.
            builder.Calc("lagic.irc.div", "Diversification of the six stresses", s.LifeCombinedStresses - undiv,
                "{0}-{1}", [combined, sum], ExplanationFormat.Amount,
                "Six stresses combined − their sum", r.InsuranceRisk,
                cells: ["Component:LifeDiversification"]);
            // Lapse and servicing expense are separate operands of the life IRC; they are not part
            // of the correlated combination.
            var lapse = builder.Input("lagic.irc.lapse", "Lapse", s.LifeLapse, ExplanationFormat.Amount,
                "Sum of the blocks: lapse rates ±" + Pc(la) + ", the direction that raises the liability",
                r.InsuranceRisk, null, "", cells: ["LifeLapse", "Component:Lapse"]);
            var expense = builder.Input("lagic.irc.expense", "Servicing expense", s.LifeExpense, ExplanationFormat.Amount,
                "Sum of the blocks: servicing unit costs +" + Pc(ex),
                r.InsuranceRisk, null, "", cells: ["LifeExpense", "Component:Expense"]);
            // Life IRC = six stresses combined + lapse + expense; operands {0}, {1} and {2} follow
            // the list order.
            irc = C.Derive(builder, "lagic.irc", "Insurance risk charge", s.InsuranceRiskCharge,
                "{0}+{1}+{2}", [combined, lapse, expense], "Six stresses combined + lapse + servicing expense",
                "Insurance risk charge", ExplanationFormat.Amount, r.InsuranceRisk,
                ["InsuranceRiskCharge", "Component:InsuranceRisk", "Component:PcaInsurance"]);
            builder.GroupResult(irc);
            // The two general insurance charge cells get not-applicable steps on the life path,
            // mirroring the nine life cells on the general path.
            NotApplicable(builder, "lagic.irc.na.", "Life company: no GPS 115 charge.",
                ("OutstandingClaimsRiskCharge", "Outstanding claims risk charge", ExplanationFormat.Amount),
                ("PremiumsLiabilityRiskCharge", "Premiums liability risk charge", ExplanationFormat.Amount));

            // The LPS 115 stress parameters.
            builder.Group("LPS 115 stress parameters", "The stresses the Appointed Actuary sets are model assumptions here unless replaced on the LAGIC tab (Factor Overrides).");
            // Ten stress factors are listed, the same factor objects whose values were quoted in
            // the stress texts above. The pandemic years are formatted as a plain number and the
            // rest as percentages.
            Factor(builder, "lagic.irc.f.mf", "Mortality future stress", package, LagicFactors.MortalityFuture(book), r.InsuranceRisk, ExplanationFormat.Percent);
            Factor(builder, "lagic.irc.f.mr", "Mortality random stress (first year)", package, LagicFactors.MortalityRandom(book), r.InsuranceRisk, ExplanationFormat.Percent);
            Factor(builder, "lagic.irc.f.nf", "Morbidity future stress (incidence)", package, LagicFactors.MorbidityFuture(book), r.InsuranceRisk, ExplanationFormat.Percent);
            Factor(builder, "lagic.irc.f.nt", "Morbidity future stress (terminations)", package, LagicFactors.MorbidityTermination(book), r.InsuranceRisk, ExplanationFormat.Percent);
            Factor(builder, "lagic.irc.f.nr", "Morbidity random stress (first year)", package, LagicFactors.MorbidityRandom(book), r.InsuranceRisk, ExplanationFormat.Percent);
            Factor(builder, "lagic.irc.f.ev", "Pandemic: addition to the mortality rate", package, LagicFactors.PandemicMortality(book), r.InsuranceRisk, ExplanationFormat.Percent);
            Factor(builder, "lagic.irc.f.evy", "Pandemic: years", package, LagicFactors.PandemicYears(book), r.InsuranceRisk, ExplanationFormat.Number);
            Factor(builder, "lagic.irc.f.lo", "Longevity stress", package, LagicFactors.Longevity(book), r.InsuranceRisk, ExplanationFormat.Percent);
            Factor(builder, "lagic.irc.f.la", "Lapse stress", package, LagicFactors.Lapse(book), r.InsuranceRisk, ExplanationFormat.Percent);
            Factor(builder, "lagic.irc.f.ex", "Servicing expense stress", package, LagicFactors.Expense(book), r.InsuranceRisk, ExplanationFormat.Percent);
        }

        // Insurance concentration risk charge (GPS 116; life: not applicable).
        string icrc;
        // General insurer: the concentration charge is either entered directly on the LAGIC tab or
        // built as the largest of four requirements.
        if (!life)
        {
            builder.Group("Insurance concentration risk charge (GPS 116)",
                "The largest of the natural perils vertical and horizontal requirements, the other accumulations vertical requirement and the LMI concentration risk charge.");
            // Any entered value, including zero, takes the entered path, because only the null
            // test is checked.
            var entered = inputs.Item("InsuranceConcentrationRiskCharge");
            if (entered is not null)
            {
                // With an entered charge, each of the four requirements still gets a step, marked
                // not calculated, so its cells stay explained.
                builder.NotApplicable("lagic.icrc.npv", "Natural perils vertical requirement", "Not calculated: the insurance concentration risk charge is entered on the LAGIC tab.",
                    ExplanationFormat.Amount, Regulation.Lagic.NaturalPerilVertical, ["NaturalPerilVertical", "Component:NaturalPerilVertical"]);
                builder.NotApplicable("lagic.icrc.nph", "Natural perils horizontal requirement", "Not calculated: the insurance concentration risk charge is entered on the LAGIC tab.",
                    ExplanationFormat.Amount, Regulation.Lagic.NaturalPerilHorizontal, ["NaturalPerilHorizontal", "Component:NaturalPerilHorizontal"]);
                builder.NotApplicable("lagic.icrc.oa", "Other accumulations vertical requirement", "Not calculated: the insurance concentration risk charge is entered on the LAGIC tab.",
                    ExplanationFormat.Amount, Regulation.Lagic.OtherAccumulations, ["OtherAccumulationsVertical", "Component:OtherAccumulations"]);
                builder.NotApplicable("lagic.icrc.lmi", "LMI concentration risk charge", "Not calculated: the insurance concentration risk charge is entered on the LAGIC tab.",
                    ExplanationFormat.Amount, Regulation.Lagic.LmiConcentration, ["LmiConcentrationRiskCharge", "Component:LmiConcentration"]);
                // The entered charge is shown with the summary's source text and the note that it
                // is floored at zero.
                icrc = builder.Input("lagic.icrc", "Insurance concentration risk charge", s.InsuranceConcentrationRiskCharge,
                    ExplanationFormat.Amount, s.InsuranceConcentrationSource + " (not below zero)", Regulation.Lagic.InsuranceConcentration, null, "",
                    cells: ["InsuranceConcentrationRiskCharge", "Component:InsuranceConcentration", "Component:PcaConcentration"]);
            }
            else
            {
                // Either item on its own is enough to compute the vertical requirement; the other
                // items of the formula then count as zero through the helper.
                var hasPml = inputs.Item("NaturalPerilPml") is not null || inputs.Item("NetWholeOfPortfolioLoss") is not null;
                string npv;
                if (hasPml)
                {
                    // Each Tc call records the tab item as its own input step keyed "lagic.item."
                    // plus the item name, and returns that key as an operand.
                    var tref = Regulation.Lagic.NaturalPerilVertical;
                    var pml = Tc("NaturalPerilPml", "Natural perils PML (single 1-in-200-year event, gross)", tref);
                    var rec = Tc("NaturalPerilRecoveries", "Reinsurance recoveries on the PML", tref);
                    var nwpl = Tc("NetWholeOfPortfolioLoss", "Net whole-of-portfolio loss", tref);
                    var rp = Tc("NaturalPerilReinstatementPremiums", "Inwards reinstatement premiums", tref);
                    var rc = Tc("NaturalPerilReinstatementCost", "Cost of reinstating the cover", tref);
                    // Vertical = max(0, max(PML − recoveries, net whole-of-portfolio loss) −
                    // reinstatement premiums + reinstatement cost). For example, PML 500,
                    // recoveries 300, whole-of-portfolio loss 250, premiums 10 and cost 20 give
                    // max(200, 250) − 10 + 20 = 260.
                    npv = C.Derive(builder, "lagic.icrc.npv", "Natural perils vertical requirement", s.NaturalPerilVertical,
                        "MAX(0,MAX({0}-{1},{2})-{3}+{4})", [pml, rec, nwpl, rp, rc],
                        "max(PML − recoveries, net whole-of-portfolio loss) − reinstatement premiums + reinstatement cost, not below zero",
                        "Natural perils vertical requirement", ExplanationFormat.Amount, tref,
                        ["NaturalPerilVertical", "Component:NaturalPerilVertical"]);
                }
                else
                {
                    // Without either item, the requirement is shown as an input carrying the
                    // summary's figure, and the text states that it is 0.
                    npv = builder.Input("lagic.icrc.npv", "Natural perils vertical requirement", s.NaturalPerilVertical, ExplanationFormat.Amount,
                        "No NaturalPerilPml or NetWholeOfPortfolioLoss on the LAGIC tab: 0", Regulation.Lagic.NaturalPerilVertical, null, "",
                        cells: ["NaturalPerilVertical", "Component:NaturalPerilVertical"]);
                }

                string nph;
                // The horizontal requirement is computed if either the three-event or the
                // four-event loss is entered; the missing side's items count as zero.
                if (inputs.Item("H3EventLoss") is not null || inputs.Item("H4EventLoss") is not null)
                {
                    var tref = Regulation.Lagic.NaturalPerilHorizontal;
                    var h3n = LagicFactors.HorizontalH3Events(book);
                    var h4n = LagicFactors.HorizontalH4Events(book);
                    // The number of events comes from the factor book and enters the product as
                    // operand {0}.
                    var h3 = Factor(builder, "lagic.icrc.h3.n", "Number of 1-in-10-year events", package, h3n, tref, ExplanationFormat.Number);
                    var h3g = Tc("H3EventLoss", "Gross loss of one 1-in-10-year event", tref);
                    var h3r = Tc("H3Recoveries", "Recoveries on the three events", tref);
                    var h3rc = Tc("H3ReinstatementCost", "Reinstatement cost to the third event", tref);
                    // This value is computed here from the factor and the tab items, not read from
                    // the summary. For example, 3 events × 100 − recoveries 150 + reinstatement 20
                    // = 170.
                    var h3c = builder.Calc("lagic.icrc.h3", "Three-event requirement",
                        FactorValue(package, h3n) * Tcf("H3EventLoss") - Tcf("H3Recoveries") + Tcf("H3ReinstatementCost"),
                        "{0}*{1}-{2}+{3}", [h3, h3g, h3r, h3rc], ExplanationFormat.Amount,
                        "3 × event loss − recoveries + reinstatement cost", tref);
                    var h4 = Factor(builder, "lagic.icrc.h4.n", "Number of 1-in-6-year events", package, h4n, tref, ExplanationFormat.Number);
                    var h4g = Tc("H4EventLoss", "Gross loss of one 1-in-6-year event", tref);
                    var h4r = Tc("H4Recoveries", "Recoveries on the four events", tref);
                    var h4rc = Tc("H4ReinstatementCost", "Reinstatement cost to the fourth event", tref);
                    // Same shape as the three-event requirement. For example, 4 × 60 − 100 + 20 =
                    // 160.
                    var h4c = builder.Calc("lagic.icrc.h4", "Four-event requirement",
                        FactorValue(package, h4n) * Tcf("H4EventLoss") - Tcf("H4Recoveries") + Tcf("H4ReinstatementCost"),
                        "{0}*{1}-{2}+{3}", [h4, h4g, h4r, h4rc], ExplanationFormat.Amount,
                        "4 × event loss − recoveries + reinstatement cost", tref);
                    var cov = Tc("PremiumsLiabilityOffset", "Premiums liability allowance for catastrophe losses", tref);
                    // Horizontal = max(0, max(three-event, four-event) − premiums liability
                    // allowance). With 170 and 160 above and an allowance of 50, the result is
                    // 120.
                    nph = C.Derive(builder, "lagic.icrc.nph", "Natural perils horizontal requirement", s.NaturalPerilHorizontal,
                        "MAX(0,MAX({0},{1})-{2})", [h3c, h4c, cov],
                        "max(three-event, four-event requirement) − premiums liability allowance, not below zero",
                        "Natural perils horizontal requirement", ExplanationFormat.Amount, tref,
                        ["NaturalPerilHorizontal", "Component:NaturalPerilHorizontal"]);
                }
                else
                {
                    nph = builder.Input("lagic.icrc.nph", "Natural perils horizontal requirement", s.NaturalPerilHorizontal, ExplanationFormat.Amount,
                        "No H3EventLoss or H4EventLoss on the LAGIC tab: 0", Regulation.Lagic.NaturalPerilHorizontal, null, "",
                        cells: ["NaturalPerilHorizontal", "Component:NaturalPerilHorizontal"]);
                }

                string oa;
                // Any one of the other accumulation items being present triggers the calculation;
                // the others count as zero.
                if (OtherAccumulationKeys.Any(x => inputs.Item(x) is not null))
                {
                    var tref = Regulation.Lagic.OtherAccumulations;
                    var pml = Tc("OtherAccumulationPml", "Other accumulations PML (gross)", tref);
                    var rec = Tc("OtherAccumulationRecoveries", "Reinsurance recoveries", tref);
                    var rc = Tc("OtherAccumulationReinstatementCost", "Reinstatement cost", tref);
                    // Other accumulations = max(0, PML − recoveries + reinstatement cost). For
                    // example, 400 − 250 + 10 = 160.
                    oa = C.Derive(builder, "lagic.icrc.oa", "Other accumulations vertical requirement", s.OtherAccumulationsVertical,
                        "MAX(0,{0}-{1}+{2})", [pml, rec, rc], "PML − recoveries + reinstatement cost, not below zero",
                        "Other accumulations vertical requirement", ExplanationFormat.Amount, tref,
                        ["OtherAccumulationsVertical", "Component:OtherAccumulations"]);
                }
                else
                {
                    oa = builder.Input("lagic.icrc.oa", "Other accumulations vertical requirement", s.OtherAccumulationsVertical, ExplanationFormat.Amount,
                        "No other accumulations items on the LAGIC tab: 0", Regulation.Lagic.OtherAccumulations, null, "",
                        cells: ["OtherAccumulationsVertical", "Component:OtherAccumulations"]);
                }

                string lmi;
                // Unlike the other requirements, this test is on the value: an absent, zero or
                // negative LmiPml all take the zero path.
                if (Tcf("LmiPml") > 0)
                {
                    var tref = Regulation.Lagic.LmiConcentration;
                    var pml = Tc("LmiPml", "LMI PML of the three-year downturn", tref);
                    var rec = Tc("LmiReinsurance", "Reinsurance of the downturn", tref);
                    var cap = LagicFactors.LmiReinsuranceCap(book);
                    var capNode = Factor(builder, "lagic.icrc.lmi.cap", "Allowable reinsurance cap (share of the PML)", package, cap, tref, ExplanationFormat.Percent);
                    // Allowable reinsurance is computed here as min(max(0, reinsurance), cap ×
                    // PML). For example, a PML of 1000, reinsurance of 700 and a cap share of 60%
                    // allow min(700, 600) = 600.
                    var allowable = builder.Calc("lagic.icrc.lmi.allowable", "Allowable reinsurance",
                        Math.Min(Math.Max(0, Tcf("LmiReinsurance")), FactorValue(package, cap) * Tcf("LmiPml")),
                        "MIN(MAX(0,{0}),{1}*{2})", [rec, capNode, pml], ExplanationFormat.Amount,
                        "Reinsurance, at most the cap × PML", tref);
                    // The premiums liability deduction is floored at zero inside the charge
                    // formula, so a negative entry does not raise the charge.
                    var plDeduction = Tc("LmiPremiumsLiabilityDeduction", "Net premiums liability for the downturn", tref);
                    var floor = LagicFactors.LmiFloor(book);
                    var floorNode = Factor(builder, "lagic.icrc.lmi.floor", "Minimum (share of the PML)", package, floor, tref, ExplanationFormat.Percent);
                    // LMI charge = max(PML − allowable − max(0, premiums liability), floor share ×
                    // PML). Continuing the example with a deduction of 50 and a floor share of
                    // 10%: max(1000 − 600 − 50, 100) = 350.
                    lmi = C.Derive(builder, "lagic.icrc.lmi", "LMI concentration risk charge", s.LmiConcentrationRiskCharge,
                        "MAX({0}-{1}-MAX(0,{2}),{3}*{0})", [pml, allowable, plDeduction, floorNode],
                        "PML − allowable reinsurance − premiums liability, at least the minimum share of the PML",
                        "LMI concentration risk charge", ExplanationFormat.Amount, tref,
                        ["LmiConcentrationRiskCharge", "Component:LmiConcentration"]);
                }
                else
                {
                    lmi = builder.Input("lagic.icrc.lmi", "LMI concentration risk charge", s.LmiConcentrationRiskCharge, ExplanationFormat.Amount,
                        "No LmiPml on the LAGIC tab: 0", Regulation.Lagic.LmiConcentration, null, "",
                        cells: ["LmiConcentrationRiskCharge", "Component:LmiConcentration"]);
                }

                // The charge is the largest of the four requirements and zero; the summary's
                // source text is passed twice, as the explanation text and as the trailing
                // argument.
                icrc = C.Derive(builder, "lagic.icrc", "Insurance concentration risk charge", s.InsuranceConcentrationRiskCharge,
                    "MAX(0,{0},{1},{2},{3})", [npv, nph, oa, lmi], "The largest requirement, not below zero",
                    s.InsuranceConcentrationSource, ExplanationFormat.Amount, Regulation.Lagic.InsuranceConcentration,
                    ["InsuranceConcentrationRiskCharge", "Component:InsuranceConcentration", "Component:PcaConcentration"],
                    s.InsuranceConcentrationSource);
            }

            builder.GroupResult(icrc);
        }
        else
        {
            // Life companies show the group only to state that the charge does not apply.
            builder.Group("Insurance concentration risk charge", "Life companies have no insurance concentration risk charge (LPS 110).");
            NotApplicable(builder, "lagic.icrc.na.", "Life company: no insurance concentration risk charge (LPS 110).",
                ("NaturalPerilVertical", "Natural perils vertical requirement", ExplanationFormat.Amount),
                ("NaturalPerilHorizontal", "Natural perils horizontal requirement", ExplanationFormat.Amount),
                ("OtherAccumulationsVertical", "Other accumulations vertical requirement", ExplanationFormat.Amount),
                ("LmiConcentrationRiskCharge", "LMI concentration risk charge", ExplanationFormat.Amount));
            // Assigning the not-applicable key keeps icrc definitely assigned on both paths; the
            // life PCA terms and the life aggregation input do not use it.
            icrc = builder.NotApplicable("lagic.icrc", "Insurance concentration risk charge", "Life company: no insurance concentration risk charge (LPS 110).",
                ExplanationFormat.Amount, r.Pca, ["InsuranceConcentrationRiskCharge"]);
        }

        // Asset risk charge.
        var stressNames = LagicFactors.StressNames;
        // Seven stresses make up the asset risk charge; the first three have an up and a down
        // direction, and the direction used comes from the stress rows.
        builder.Group($"Asset risk charge: the stresses ({standard} 114)",
            "Seven instantaneous stresses on each fund's capital base (the fall in assets less the fall in liabilities, not below zero), summed over the funds.");
        // Reports which rate curves the stresses used, as the summary's text.
        builder.Text("lagic.arc.curves", "Interest rate curves", s.InterestRateCurves,
            "LAGIC RiskFree curve of each currency, else the run's risk-free curve", r.RealInterest, "", ["InterestRateCurves"]);
        // These direction amounts are informational steps for their cells; the operands of the
        // aggregation are the "used" steps further down, not these.
        builder.Input("lagic.arc.ru", "Real interest rates up", s.RealInterestUp, ExplanationFormat.Amount,
            "Fall in the capital base when the nominal and real risk-free rates rise by max(3%, r) × 25%, at most 200 bp (Stresses table)",
            r.RealInterest, null, "", cells: ["RealInterestUp"]);
        builder.Input("lagic.arc.rd", "Real interest rates down", s.RealInterestDown, ExplanationFormat.Amount,
            "Fall in the capital base when they fall by max(3%, r) × 20%, at most 200 bp (Stresses table)",
            r.RealInterest, null, "", cells: ["RealInterestDown"]);
        builder.Input("lagic.arc.iu", "Expected inflation up", s.InflationUp, ExplanationFormat.Amount,
            "Fall in the capital base when expected inflation and the nominal rates rise by 125 bp; inflation-indexed items unchanged (Stresses table)",
            r.Inflation, null, "", cells: ["InflationUp"]);
        builder.Input("lagic.arc.id", "Expected inflation down", s.InflationDown, ExplanationFormat.Amount,
            "Fall in the capital base when they fall by 50 to 100 bp with the nominal rate (Stresses table)",
            r.Inflation, null, "", cells: ["InflationDown"]);
        // Currency losses are summed currency by currency, with no offset between currencies.
        builder.Input("lagic.arc.ca", "Currency — AUD appreciation", s.CurrencyAppreciation, ExplanationFormat.Amount,
            "Σ over the currencies of max(0, net position) × 20% (AUD +25%); no offset between currencies (Currency positions table)",
            r.Currency, null, "", cells: ["CurrencyAppreciation"]);
        builder.Input("lagic.arc.cd", "Currency — AUD depreciation", s.CurrencyDepreciation, ExplanationFormat.Amount,
            "Σ over the currencies of max(0, −net position) × 33.3% (AUD −25%) (Currency positions table)",
            r.Currency, null, "", cells: ["CurrencyDepreciation"]);

        // The stress rows feed the three "used" steps, the direction signs of the aggregation and
        // the table below.
        var stresses = package.Stresses;
        // The first three stress names are, in index order, real interest, inflation and currency;
        // each used step also carries the stress component cell of its name.
        var ri = UsedStress(builder, "lagic.arc.ri.used", "Real interest rate stress used", stresses, stressNames[0], r.RealInterest, new[] { StressComponent(stressNames[0]) });
        var inf = UsedStress(builder, "lagic.arc.in.used", "Expected inflation stress used", stresses, stressNames[1], r.Inflation, new[] { StressComponent(stressNames[1]) });
        var cu = UsedStress(builder, "lagic.arc.cu.used", "Currency stress used", stresses, stressNames[2], r.Currency, new[] { StressComponent(stressNames[2]) });
        // Equity, property and credit spread take their cell names from stress names 3 to 5; the
        // default step below uses the literal component "Default".
        var eq = builder.Input("lagic.arc.eq", "Equity stress", s.EquityStress, ExplanationFormat.Amount,
            "Σ of the holdings' equity losses (exposure × equity share × fall × (1 − policyholder share)) and the equity derivatives' delta × the listed fall",
            r.Equity, null, "", cells: ["EquityStress", StressComponent(stressNames[3])]);
        var pr = builder.Input("lagic.arc.pr", "Property stress", s.PropertyStress, ExplanationFormat.Amount,
            "Σ of the property and infrastructure holdings' exposure × fall × (1 − policyholder share)",
            r.Property, null, "", cells: ["PropertyStress", StressComponent(stressNames[4])]);
        // The credit spread text differs by company type: a life company nets the annuity
        // illiquidity premium offset, fund by fund, with the default factors as a floor.
        var cs = builder.Input("lagic.arc.cs", "Credit spread stress", s.CreditSpreadStress, ExplanationFormat.Amount,
            life
                ? "Σ of the holdings' credit spread losses less the illiquidity premium offset of the annuities, at least the default factors, fund by fund"
                : "Σ of the holdings' credit spread losses: value × (1 − (1 − D·s + ½C·s²) × (1 − df))",
            r.CreditSpread, null, "", cells: ["CreditSpreadStress", StressComponent(stressNames[5])]);
        var df = builder.Input("lagic.arc.df", "Default stress", s.DefaultStress, ExplanationFormat.Amount,
            "Holdings, OTC derivatives, financing trades, reinsurance assets of the ceded share and the LAGIC tab items (unpaid premiums, unclosed business, related-party loans, overdue recoverables)",
            r.Default, null, "", cells: ["DefaultStress", StressComponent("Default")]);
        // The stress table appears only when the calculation wrote stress rows; the last column
        // shows whether a row entered the aggregation.
        if (stresses.Count > 0)
        {
            builder.Table(new ExplanationTable
            {
                Title = "Stresses",
                Columns =
                [
                    new ExplanationTableColumn("Fund", ExplanationFormat.Text),
                    new ExplanationTableColumn("Stress", ExplanationFormat.Text),
                    new ExplanationTableColumn("Direction", ExplanationFormat.Text),
                    new ExplanationTableColumn("Asset change", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("Liability change", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("Charge", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("Used", ExplanationFormat.Text)
                ],
                Rows = C.Rows(stresses, x => (object[])
                [
                    x.Fund, x.Stress, x.Direction, x.AssetChange, x.LiabilityChange, x.Charge, x.UsedInAggregation ? "Yes" : "No"
                ]),
                Note = "Charge = liability change − asset change, not below zero; the currency charge sums the losses currency by currency."
            });
        }

        // Aggregation of the components.
        builder.Group($"Asset risk charge: aggregation and tax benefit ({standard} 114)",
            "Default + √(ΣΣ max(0, ρ·A·A·s·s)) in the direction combination that gives the largest aggregate, less the tax benefit.");
        // Correlation steps for the asset aggregation; their keys are handed to the aggregate step
        // together with the stress keys.
        var corr = CorrelationSteps(builder, "lagic.arc.rho.", package, book, life, r.AssetRisk);
        // Fixed order of the seven operands: real interest, inflation, currency, equity, property,
        // credit spread, default. The same list feeds the aggregate step and the sum of stresses
        // used.
        var assetNodes = new List<string> { ri, inf, cu, eq, pr, cs, df };
        // The aggregate step carries the summary's before-tax figure and the direction combination
        // text, together with signs taken from the stress rows.
        var aggregated = Aggregate(builder, "lagic.arc.before", "Aggregated risk charge component", s.AssetRiskBeforeTax,
            assetNodes, Signs(stresses), corr, "Sum over the funds of each fund's default + √(ΣΣ max(0, ρ·A·A·s·s)) (Funds table)",
            r.AssetRisk, ["AssetRiskBeforeTax", "Component:AssetRiskBeforeTax"], s.AssetRiskDirections);
        builder.Text("lagic.arc.dirs", "Direction combination used", s.AssetRiskDirections,
            "The real interest rate, inflation and currency directions with the largest aggregate, fund by fund", r.AssetRisk, "", ["AssetRiskDirections"]);
        // Sum of the values already recorded under the seven keys; a key with no recorded step
        // counts as zero. The order of the list does not change this sum.
        var state = assetNodes.Sum(Tci);
        var used = builder.Sum("lagic.arc.used", "Sum of the stresses used", state, assetNodes,
            ExplanationFormat.Amount, "Sum of the seven stresses in the directions used", r.AssetRisk);
        // Diversification = aggregated − sum of stresses used. For example, stresses summing to
        // 500 with an aggregate of 380 give −120.
        builder.Calc("lagic.arc.div", "Diversification", s.AssetRiskBeforeTax - state,
            "{0}-{1}", [aggregated, used], ExplanationFormat.Amount,
            "Aggregated component − sum of the stresses used", r.AssetRisk,
            cells: ["Component:AssetDiversification"]);
        string taxRef;
        // Any non-null DeferredTaxLiabilities item, including zero, builds the tax benefit from
        // its parts.
        if (inputs.Item("DeferredTaxLiabilities") is { } dtl)
        {
            var dtlNode = builder.Input("lagic.arc.dtl", "Deferred tax liabilities", dtl, ExplanationFormat.Amount,
                $"LAGIC tab, Items, DeferredTaxLiabilities (left after the {standard} 112 netting)", r.TaxBenefit);
            // The tab's TaxRate is shown only when the factor "Asset.TaxBenefit.Rate" was not used
            // and a TaxRate item exists; otherwise the factor from the book is shown. Both routes
            // record under the same key.
            var rateNode = Used(package, "Asset.TaxBenefit.Rate") is null && inputs.Item("TaxRate") is { } rate
                ? builder.Input("lagic.arc.taxrate", "Tax rate", rate, ExplanationFormat.Percent, "LAGIC tab, Items, TaxRate", r.TaxBenefit)
                : Factor(builder, "lagic.arc.taxrate", "Tax rate", package, LagicFactors.TaxRate(book, life), r.TaxBenefit, ExplanationFormat.Percent);
            // Benefit = min(max(0, rate) × aggregated, max(0, deferred tax liabilities)). For
            // example, a rate of 30%, an aggregate of 1000 and deferred tax of 200 give min(300,
            // 200) = 200.
            taxRef = C.Derive(builder, "lagic.arc.tax", "Tax benefit", s.AssetRiskTaxBenefit,
                "MIN(MAX(0,{0})*{1},MAX(0,{2}))", [rateNode, aggregated, dtlNode],
                "min(tax rate × aggregated risk charge component, deferred tax liabilities)", "Sum of the funds' tax benefits",
                ExplanationFormat.Amount, r.TaxBenefit, cells: ["AssetRiskTaxBenefit"]);
        }
        else
        {
            // Without deferred tax liabilities the benefit is an input carrying the summary's
            // figure, described as no benefit.
            builder.NotApplicable("lagic.arc.dtl", "Deferred tax liabilities", "No DeferredTaxLiabilities on the LAGIC tab: no tax benefit.",
                ExplanationFormat.Amount, r.TaxBenefit);
            taxRef = builder.Input("lagic.arc.tax", "Tax benefit", s.AssetRiskTaxBenefit, ExplanationFormat.Amount,
                "No DeferredTaxLiabilities on the LAGIC tab: no tax benefit", r.TaxBenefit, null, "", cells: ["AssetRiskTaxBenefit"]);
        }

        // A display step only: the negated benefit, mapped to the component cell, so the component
        // breakdown reads as a deduction.
        builder.Calc("lagic.arc.tax.less", "Less: tax benefit", -s.AssetRiskTaxBenefit,
            "-{0}", [taxRef], ExplanationFormat.Amount,
            "The tax benefit as a deduction", r.TaxBenefit,
            cells: ["Component:AssetTaxBenefit"]);
        // ARC = aggregated − tax benefit; the benefit enters through its own key, not through the
        // negated display step.
        var arc = C.Derive(builder, "lagic.arc", "Asset risk charge", s.AssetRiskCharge,
            "{0}-{1}", [aggregated, taxRef], "Aggregated risk charge component − tax benefit", "Sum of the funds' asset risk charges",
            ExplanationFormat.Amount, r.AssetRisk,
            ["AssetRiskCharge", "Component:AssetRisk", "Component:PcaAsset"]);
        builder.GroupResult(arc);

        // The stress parameters.
        builder.Group($"Asset stress parameters ({standard} 114)",
            "The factors of the stresses as the calculation used them; each can be replaced on the LAGIC tab (Factor Overrides).");
        _ = LagicFactors.RealInterestShift(book, life, 0.03, true);
        _ = LagicFactors.RealInterestShift(book, life, 0.03, false);
        // The real interest and inflation parameters are shown by factor key, with the same
        // percentage format.
        FactorByKey(builder, "lagic.par.ri.floor", "Real interest: rate floor", package, book, "Asset.RealInterest.RateFloor", r.RealInterest, ExplanationFormat.Percent);
        FactorByKey(builder, "lagic.par.ri.up", "Real interest: up multiplier", package, book, "Asset.RealInterest.UpMultiplier", r.RealInterest, ExplanationFormat.Percent);
        FactorByKey(builder, "lagic.par.ri.down", "Real interest: down multiplier", package, book, "Asset.RealInterest.DownMultiplier", r.RealInterest, ExplanationFormat.Percent);
        FactorByKey(builder, "lagic.par.ri.cap", "Real interest: largest shift", package, book, "Asset.RealInterest.MaximumShift", r.RealInterest, ExplanationFormat.Percent);
        _ = LagicFactors.InflationShift(book, life, 0.01, true);
        _ = LagicFactors.InflationShift(book, life, 0.01, false);
        FactorByKey(builder, "lagic.par.in.up", "Expected inflation: rise", package, book, "Asset.Inflation.Up", r.Inflation, ExplanationFormat.Percent);
        FactorByKey(builder, "lagic.par.in.min", "Expected inflation: smallest fall", package, book, "Asset.Inflation.Down.Minimum", r.Inflation, ExplanationFormat.Percent);
        FactorByKey(builder, "lagic.par.in.max", "Expected inflation: largest fall", package, book, "Asset.Inflation.Down.Maximum", r.Inflation, ExplanationFormat.Percent);
        // The two currency factors depend on the life flag, so the two company types can show
        // different values.
        Factor(builder, "lagic.par.cu.app", "Currency: fall of foreign values (AUD +25%)", package, LagicFactors.CurrencyAppreciation(book, life), r.Currency, ExplanationFormat.Percent);
        Factor(builder, "lagic.par.cu.dep", "Currency: rise of foreign values (AUD −25%)", package, LagicFactors.CurrencyDepreciation(book, life), r.Currency, ExplanationFormat.Percent);
        // The dividend yield step becomes operand {0} of both equity fall formulas in the loop.
        var dividend = DividendYield(builder, "lagic.par.eq.d", package, book, inputs, life, r.Equity);
        // Two passes, listed first and then unlisted and other, each recording a yield increase
        // and a fall under its own key prefix, so the four keys do not collide.
        foreach (var listed in new[] { true, false })
        {
            _ = LagicFactors.EquityFall(book, life, 0.035, listed, out _);
            var key = listed ? "lagic.par.eq.l." : "lagic.par.eq.o.";
            var delta = FactorByKey(builder, key + "delta", listed ? "Dividend yield increase (listed)" : "Dividend yield increase (unlisted and other)",
                package, book, listed ? "Asset.Equity.ListedYieldIncrease" : "Asset.Equity.OtherYieldIncrease", r.Equity, ExplanationFormat.Percent);
            // Fall = Δ ÷ (max(0, d) + Δ). For example, a dividend yield of 4% and an increase of
            // 1% give 1 ÷ 5 = 20%. The value attached is computed by EquityFallValue with the same
            // inputs.
            C.Derive(builder, key + "fall", listed ? "Listed equity fall" : "Equity fall (unlisted and other)",
                EquityFallValue(package, book, inputs, life, listed), "{1}/(MAX(0,{0})+{1})", [dividend, delta],
                "Δ ÷ (d + Δ) = 1 − d ÷ (d + Δ)", "Fall in the equity value", ExplanationFormat.Percent, r.Equity);
        }

        _ = LagicFactors.PropertyFall(book, life, 0.05, out _);
        // Only the property yield increase is shown; no property fall step is recorded here.
        FactorByKey(builder, "lagic.par.pr.delta", "Property and infrastructure yield increase", package, book, "Asset.Property.YieldIncrease", r.Property, ExplanationFormat.Percent);

        // Asset concentration risk charge (GPS 117/LPS 117).
        builder.Group($"Asset concentration risk charge ({standard} 117)",
            "Exposures to one counterparty above the Attachment A limit of its class; the excess is the charge.");
        // Only exposures with a positive excess are kept; an exposure exactly at its limit does
        // not appear.
        var conc = package.Concentrations.Where(x => x.Excess > 0).ToList();
        // The text counts every exposure above its limit, while the table below lists at most the
        // first 25, so the count can exceed the visible rows.
        var acrc = builder.Input("lagic.acrc", "Asset concentration risk charge", s.AssetConcentrationRiskCharge,
            ExplanationFormat.Amount,
            conc.Count == 0 ? "No exposure above its limit (Concentrations table)" : $"Sum of the excess of {conc.Count} exposure(s) above their limit (Concentrations table)",
            r.AssetConcentration, null, "", cells: ["AssetConcentrationRiskCharge", "Component:PcaAssetConcentration"]);
        if (conc.Count > 0)
        {
            // The grade is formatted through GradeText; the columns and the row values are in
            // matching order.
            builder.Table(new ExplanationTable
            {
                Title = "Exposures above their limit",
                Columns =
                [
                    new ExplanationTableColumn("Fund", ExplanationFormat.Text),
                    new ExplanationTableColumn("Counterparty", ExplanationFormat.Text),
                    new ExplanationTableColumn("Limit class", ExplanationFormat.Text),
                    new ExplanationTableColumn("Grade", ExplanationFormat.Text),
                    new ExplanationTableColumn("Exposure", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("Limit", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("Excess", ExplanationFormat.Amount, builder.Currency)
                ],
                Rows = C.Rows(conc.Take(25), x => (object[])
                [
                    x.Fund, x.Counterparty, x.ConcentrationClass, GradeText(x.Grade), x.Exposure, x.Limit, x.Excess
                ]),
                Note = "The excess is not removed from the asset stresses (conservative)."
            });
        }

        builder.GroupResult(acrc);

        // Operational risk charge.
        builder.Group($"Operational risk charge ({standard} 118)",
            life ? "Statutory funds: α on risk business, β on investment-linked and other business; none for the shareholders' fund."
                 : "3% of direct and 2% of inwards reinsurance business on max(gross premiums, net liabilities) plus the growth above 20%.");
        // The growth threshold is shown for both company types; the life flag selects its value.
        Factor(builder, "lagic.orc.growth", "Growth threshold", package, LagicFactors.GrowthThreshold(book, life), r.Operational, ExplanationFormat.Percent);
        // Life companies show α and β, which also depend on the Reinsurer flag; general insurers
        // show the direct and inwards reinsurance rates.
        if (life)
        {
            Factor(builder, "lagic.orc.alpha", "α (risk business)", package, LagicFactors.LifeRiskAlpha(book, s.Reinsurer), r.Operational, ExplanationFormat.Percent);
            Factor(builder, "lagic.orc.beta", "β (investment-linked and other business)", package, LagicFactors.LifeOtherBeta(book, s.Reinsurer), r.Operational, ExplanationFormat.Percent);
        }
        else
        {
            Factor(builder, "lagic.orc.direct", "Rate (direct business)", package, LagicFactors.GeneralOperational(book, false), r.Operational, ExplanationFormat.Percent);
            Factor(builder, "lagic.orc.inwards", "Rate (inwards reinsurance)", package, LagicFactors.GeneralOperational(book, true), r.Operational, ExplanationFormat.Percent);
        }

        // Collects the notes of funds that mention operational risk, as "fund: note", joined with
        // spaces. The match is ordinal and case-sensitive, but omitting the first letter catches
        // both "Operational" and "operational".
        var funds = string.Join(" ", package.Funds.Where(x => x.Note.Contains("perational risk", StringComparison.Ordinal)).Select(Orc));
        // The charge is the summary's figure; the collected fund notes go in as the extra detail
        // argument.
        var orc = builder.Input("lagic.orc", "Operational risk charge", s.OperationalRiskCharge,
            ExplanationFormat.Amount,
            life
                ? "Σ over the statutory funds: α × (max(GP1, NL) + max(0, |GP1 − GP0| − 20% × GP0)) for risk business; β × (NL + max(0, GP1 − 20% GL0) + max(0, C1 − 20% GL0)) for the other business"
                : "Rate × (max(GP1, NL) + max(0, |GP1 − GP0| − 20% × GP0)), direct and inwards reinsurance separately",
            r.Operational, null, funds, cells: ["OperationalRiskCharge", "Component:PcaOperational"]);
        builder.GroupResult(orc);

        // The prescribed capital amount.
        builder.Group($"Prescribed capital amount ({standard} 110)",
            life
                ? "Each fund: IRC + ARC + ACRC + ORC − aggregation benefit + CSSA; the company PCA is the sum over the funds, not below the minimum."
                : "IRC + ICRC + ARC + ACRC + ORC − aggregation benefit, not below the minimum.");
        // The aggregation correlation depends on the life flag and the LMI flag; the step also
        // carries the "AggregationCorrelation" cell.
        var rho = Factor(builder, "lagic.pca.rho", "Aggregation correlation ρ", package, LagicFactors.AggregationCorrelation(book, life, s.LendersMortgageInsurer),
            r.Aggregation, ExplanationFormat.Percent, ["AggregationCorrelation"]);
        // A life company aggregates the IRC alone. A general insurer aggregates max(0, IRC) +
        // max(0, ICRC), computed here; for example, IRC 300 and ICRC −10 give 300.
        var irAgg = life
            ? irc
            : C.Derive(builder, "lagic.pca.i", "Insurance risk for the aggregation", Math.Max(0, s.InsuranceRiskCharge) + Math.Max(0, s.InsuranceConcentrationRiskCharge),
                "MAX(0,{0})+MAX(0,{1})", [irc, icrc], "IRC + ICRC", "IRC + ICRC", ExplanationFormat.Amount, r.Aggregation);
        // Benefit = A + I − √(A² + I² + 2ρAI). For example, A = I = 100 and ρ = 0.5 give 200 −
        // √30000 ≈ 26.8; with ρ = 1 the benefit is 0.
        var ab = C.Derive(builder, "lagic.pca.ab", "Aggregation benefit", s.AggregationBenefit,
            "{0}+{1}-SQRT({0}^2+{1}^2+2*{2}*{0}*{1})", [arc, irAgg, rho],
            "A + I − √(A² + I² + 2ρAI)", "Sum over the funds of A + I − √(A² + I² + 2ρAI) (Funds table)",
            ExplanationFormat.Amount, r.Aggregation, ["AggregationBenefit"]);
        // Display step only: the negated benefit under the PCA aggregation component cell.
        builder.Calc("lagic.pca.ab.less", "Less: aggregation benefit", -s.AggregationBenefit, "-{0}", [ab],
            ExplanationFormat.Amount, "The aggregation benefit as a deduction", r.Aggregation,
            cells: ["Component:PcaAggregation"]);
        // Stays null for a general insurer, so that path keeps six PCA terms without a stress
        // adjustment.
        string? stressAdjustment = null;
        if (life)
        {
            // Both choices record the same key and value; only the source text differs, depending
            // on whether the adjustment was entered on the tab.
            var cssa = inputs.Item("CombinedStressAdjustment") is not null
                ? builder.Input("lagic.pca.cssa", "Combined stress scenario adjustment", s.CombinedStressAdjustment,
                    ExplanationFormat.Amount, "LAGIC tab, Items, CombinedStressAdjustment, spread over the funds by IRC + ARC − aggregation benefit",
                    Regulation.Lagic.CombinedStress, null, "", cells: ["CombinedStressAdjustment", "Component:PcaCombinedStress"])
                : builder.Input("lagic.pca.cssa", "Combined stress scenario adjustment", s.CombinedStressAdjustment,
                    ExplanationFormat.Amount, "Sum over the statutory funds of ADF × max(0, IRC at the interest rates of the combined scenario − IRC) (Funds table)",
                    Regulation.Lagic.CombinedStress, null, "", cells: ["CombinedStressAdjustment", "Component:PcaCombinedStress"]);
            stressAdjustment = cssa;
        }
        else
        {
            // General insurers get a not-applicable step so the adjustment cell is still
            // explained.
            builder.NotApplicable("lagic.pca.cssa", "Combined stress scenario adjustment", "General insurer: no combined stress scenario adjustment (LPS 110 only).",
                ExplanationFormat.Amount, r.Pca, ["CombinedStressAdjustment"]);
        }

        // The order of the terms must match the placeholders of the formula below. Life is IRC,
        // ARC, ACRC, ORC, benefit and then CSSA as {5}; general is IRC, ICRC, ARC, ACRC, ORC and
        // benefit, with {5} subtracted.
        var terms = life
            ? new List<string> { irc, arc, acrc, orc, ab }
            : new List<string> { irc, icrc, arc, acrc, orc, ab };
        // Only the life path sets the stress adjustment, which is why the life formula has a
        // "+{5}" term.
        if (stressAdjustment is not null)
        {
            terms.Add(stressAdjustment);
        }

        // PCA before the minimum; its value is the summary's, described fund by fund.
        var before = C.Derive(builder, "lagic.pca.before", "PCA before the minimum", s.PcaBeforeFloor,
            life ? "{0}+{1}+{2}+{3}-{4}+{5}" : "{0}+{1}+{2}+{3}+{4}-{5}", terms,
            life ? "IRC + ARC + ACRC + ORC − aggregation benefit + CSSA" : "IRC + ICRC + ARC + ACRC + ORC − aggregation benefit",
            "Sum of the funds' PCAs (Funds table)", ExplanationFormat.Amount, r.Pca, ["PcaBeforeFloor", "Component:PcaBeforeFloor"]);
        // Settings may be null; the null-conditional passes a null category to the normaliser
        // instead of throwing.
        var category = LagicItemCatalog.NormalizeInsurerCategory(inputs.Settings?.InsurerCategory);
        // The A$ minimum depends on the life flag and the normalised insurer category.
        var floorA = Factor(builder, "lagic.pca.min.aud", "Minimum PCA (A$)", package, LagicFactors.MinimumPcaAud(book, life, category), r.Pca, ExplanationFormat.Number);
        // The step shows the summary's minimum with the A$ floor as its only operand; its text
        // records the conversion to the reporting currency.
        var minimumNode = C.Derive(builder, "lagic.pca.min", "Minimum PCA", s.MinimumPca, "{0}", [floorA],
            "The A$ minimum", "The A$ minimum converted at the run's AUD rate to " + ctx.ReportingCurrency,
            ExplanationFormat.Amount, r.Pca, ["MinimumPca"]);
        // PCA = max(PCA before the minimum, minimum). For example, 8 million before the minimum
        // against a minimum of 10 million gives 10 million.
        var model = C.Derive(builder, "lagic.pca", "Prescribed capital amount (PCA)", s.PrescribedCapitalAmount,
            "MAX({0},{1})", [before, minimumNode], "The larger of the PCA before the minimum and the minimum", "Prescribed capital amount",
            ExplanationFormat.Amount, r.Pca, ["PrescribedCapitalAmount", "DisplayPca", "Component:Pca"]);
        // Minimum adjustment = PCA − PCA before the minimum: 2 million in the example above, and
        // zero whenever the minimum does not bite.
        builder.Calc("lagic.pca.floor", "Minimum adjustment", s.PrescribedCapitalAmount - s.PcaBeforeFloor,
            "{0}-{1}", [model, before], ExplanationFormat.Amount, "PCA − PCA before the minimum", r.Pca,
            cells: ["Component:PcaFloor"]);
        // The adjustment is the summary's figure; the text only says whether the tab had an item
        // for it.
        var sup = builder.Input("lagic.pcr.sup", "Supervisory adjustment", s.SupervisoryAdjustment, ExplanationFormat.Amount,
            inputs.Item("SupervisoryAdjustment") is null ? "None on the LAGIC tab: 0" : "LAGIC tab, Items, SupervisoryAdjustment (determined by APRA)",
            r.Pcr, null, "", cells: ["SupervisoryAdjustment", "Component:SupervisoryAdjustment"]);
        // PCR = PCA + supervisory adjustment; it is the denominator of the PCR coverage and the
        // base of the surplus below.
        var pcr = C.Derive(builder, "lagic.pcr", "Prescribed capital requirement (PCR)", s.PrescribedCapitalRequirement,
            "{0}+{1}", [model, sup], "PCA + supervisory adjustment", "Prescribed capital requirement", ExplanationFormat.Amount, r.Pcr,
            ["PrescribedCapitalRequirement", "Component:Pcr"]);
        builder.GroupResult(model);

        // The capital base: from net assets to CET1/AT1/T2 and the capital base.
        builder.Group($"Capital base ({standard} 112)",
            "From the net assets of the shared valuation to Common Equity Tier 1, Additional Tier 1 and Tier 2.");
        // Every entry is a capital line key, added in order as operands of CET1; net assets come
        // first.
        var cet1Terms = new List<string>
        {
            CapitalLine("NetAssets", "Net assets of the shared valuation",
                "Assets with the reinsurers' share of the best estimates, less the risk-free best estimate (gross), other, derivative and financing liabilities", ["NetAssets"])
        };
        if (!life)
        {
            // The risk margins line is added to the CET1 operands only for general insurers.
            cet1Terms.Add(CapitalLine("RiskMargins", "Less: GPS 340 risk margins of the insurance liabilities",
                "Sum of LAGIC_RiskMargin (or RiskMarginRate × central estimate)"));
            // A separate display input for the summary's risk margins; it is not an operand of
            // CET1, which uses the capital line above.
            builder.Input("lagic.cap.rm", "Risk margins of the insurance liabilities", s.RiskMargins, ExplanationFormat.Amount,
                "Sum of the blocks' risk margins (LAGIC_RiskMargin, else RiskMarginRate × net central estimate)", Regulation.Lagic.RiskMargin, null, "", cells: ["RiskMargins"]);
        }
        else
        {
            // For a life company the risk margin cell is answered as not applicable and no risk
            // margin line joins the CET1 terms.
            builder.NotApplicable("lagic.cap.rm", "Risk margins of the insurance liabilities", "Life company: the adjusted policy liabilities enter through the liability adjustment.",
                ExplanationFormat.Amount, r.CapitalBase, ["RiskMargins"]);
        }

        // The liability adjustment line joins CET1 for both company types; only its label differs.
        cet1Terms.Add(CapitalLine("LiabilityAdjustment", life ? "Less: adjusted policy liabilities above the shared best estimate" : "Less: GPS 340 central estimate above the shared best estimate",
            "LAGIC tab, Items, LiabilityAdjustment (net of tax)"));
        // A display step under its own key, separate from the capital line key
        // "lagic.cap.LiabilityAdjustment", so the two do not collide.
        builder.Input("lagic.cap.la", "Liability adjustment", s.LiabilityAdjustment, ExplanationFormat.Amount,
            inputs.Item("LiabilityAdjustment") is null ? "None on the LAGIC tab: the shared best estimate is the prudential central estimate" : "LAGIC tab, Items, LiabilityAdjustment (net of tax)",
            r.CapitalBase, null, "", cells: ["LiabilityAdjustment"]);
        var deductions = new List<string>
        {
            CapitalLine("GoodwillIntangibles", "Less: goodwill and intangibles", "LAGIC tab, Items, GoodwillIntangibles"),
            CapitalLine("DeferredTaxAssets", "Less: net deferred tax assets", "LAGIC tab, Items, DeferredTaxAssets"),
            CapitalLine("DefinedBenefitSurplus", "Less: defined benefit superannuation surplus", "LAGIC tab, Items, DefinedBenefitSurplus")
        };
        // The failed reinsurance deduction is included only when the calculation wrote such a
        // line; the other deductions are always listed, at zero when absent.
        if (package.CapitalLines.Any(x => x.LineId == "FailedReinsurance"))
        {
            deductions.Add(CapitalLine("FailedReinsurance", "Less: reinsurance assets failing GPS 230", "LAGIC tab, Items, FailedReinsurance"));
        }

        deductions.Add(CapitalLine("SubsidiaryInvestments", "Less: investments in regulated subsidiaries", "LAGIC tab, Items, SubsidiaryInvestments"));
        deductions.Add(CapitalLine("EncumberedAssets", "Less: encumbered assets", "LAGIC tab, Items, EncumberedAssets"));
        deductions.Add(CapitalLine("ExpectedDividends", "Less: dividends determined or expected", "LAGIC tab, Items, ExpectedDividends"));
        // The deductions total is shown as the negation of the sum of its lines; its key is not
        // used further, because CET1 takes each deduction line directly.
        C.Derive(builder, "lagic.cap.deductions", "Regulatory deductions", s.Deductions,
            "-(" + C.Plus(deductions.Count) + ")", deductions, "Sum of the deductions above", "Sum of the regulatory deductions",
            ExplanationFormat.Amount, r.CapitalBase, ["Deductions"]);
        // The deduction lines are added individually, so CET1 does not count them twice through
        // the total.
        cet1Terms.AddRange(deductions);
        cet1Terms.Add(CapitalLine("FairValueAdjustment", "Fair value adjustments", "LAGIC tab, Items, FairValueAdjustment"));
        cet1Terms.Add(CapitalLine("OtherCet1Adjustments", "Other CET1 adjustments", "LAGIC tab, Items, OtherCet1Adjustments"));
        // CET1 sums all its terms as written. The count is 11 for a general insurer without failed
        // reinsurance (net assets, risk margins, liability adjustment, six deductions and two
        // adjustments) and 10 for a life company.
        var cet1 = C.Derive(builder, "lagic.cap.cet1", "Common Equity Tier 1", s.CommonEquityTier1, C.Plus(cet1Terms.Count), cet1Terms,
            life ? "Net assets − liability adjustment − deductions ± adjustments" : "Net assets − risk margins − liability adjustment − deductions ± adjustments",
            "Common Equity Tier 1", ExplanationFormat.Amount, r.CapitalBase, ["CommonEquityTier1", "Capital:Cet1"]);
        // AT1 and Tier 2 carry an extra cell named after the line, in addition to the "Capital:"
        // cell that every capital line gets.
        var at1 = CapitalLine("AdditionalTier1", "Additional Tier 1", "LAGIC tab, Items, AdditionalTier1", ["AdditionalTier1"]);
        var tier1 = C.Derive(builder, "lagic.cap.t1", "Tier 1 capital", s.Tier1, "{0}+{1}", [cet1, at1],
            "CET1 + AT1", "Tier 1 capital", ExplanationFormat.Amount, r.CapitalBase, ["Tier1", "Capital:Tier1"]);
        var t2 = CapitalLine("Tier2", "Tier 2 capital", "LAGIC tab, Items, Tier2", ["Tier2"]);
        // Capital base = Tier 1 + Tier 2, with three cells including the display cell.
        var capitalBase = C.Derive(builder, "lagic.cap.base", "Capital base", s.CapitalBase, "{0}+{1}", [tier1, t2],
            "Tier 1 + Tier 2", "Capital base", ExplanationFormat.Amount, r.CapitalBase, ["CapitalBase", "DisplayCapitalBase", "Capital:CapitalBase"]);
        // Net assets under the accounting standard are optional; their presence also decides
        // whether the net assets multiple factor is shown in the tests.
        if (s.AccountingNetAssets is { } ana)
        {
            builder.Input("lagic.cap.ana", "Net assets under AASB 17", ana, ExplanationFormat.Amount, "LAGIC tab, Items, AccountingNetAssets",
                r.CapitalTests, null, "", cells: ["AccountingNetAssets"]);
        }
        else
        {
            builder.NotApplicable("lagic.cap.ana", "Net assets under AASB 17", "No AccountingNetAssets on the LAGIC tab: the 120% of net assets tests are not assessed.",
                ExplanationFormat.Amount, r.CapitalTests, ["AccountingNetAssets"]);
        }
        builder.GroupResult(capitalBase);

        // The capital tests and the headline ratio.
        builder.Group($"PCA coverage and the capital tests ({standard} 112 para 12)",
            "CET1 above 60% and Tier 1 above 80% of the PCA; the capital base above the PCR. The headline ratio is the PCA coverage.");
        string pcaCoverageNode;
        // The coverage is shown as a calculation only when the summary has a value; a null
        // coverage becomes a not-applicable step explained as a zero PCA.
        if (s.PcaCoverage is { } pcaCoverage)
        {
            // The key of the coverage step is kept because it is both this group's result and the
            // headline candidate.
            pcaCoverageNode = builder.Calc("lagic.ratio.pca", "PCA coverage", pcaCoverage, "{0}/{1}", [capitalBase, model],
                ExplanationFormat.Ratio, "Capital base ÷ PCA", r.CapitalTests, cells: ["PcaCoverage", "PcaCoverageDisplay"]);
        }
        else
        {
            pcaCoverageNode = builder.NotApplicable("lagic.ratio.pca", "PCA coverage", "The PCA is zero.", ExplanationFormat.Ratio, r.CapitalTests,
                ["PcaCoverage", "PcaCoverageDisplay"]);
        }

        // PCR coverage = capital base ÷ PCR, with the same null handling.
        if (s.PcrCoverage is { } pcrCoverage)
        {
            builder.Calc("lagic.ratio.pcr", "PCR coverage", pcrCoverage, "{0}/{1}", [capitalBase, pcr],
                ExplanationFormat.Ratio, "Capital base ÷ PCR", r.CapitalTests, cells: ["PcrCoverage"]);
        }
        else
        {
            builder.NotApplicable("lagic.ratio.pcr", "PCR coverage", "The PCR is zero.", ExplanationFormat.Ratio, r.CapitalTests, ["PcrCoverage"]);
        }

        // CET1 and Tier 1 coverage divide by the PCA, not by the PCR.
        if (s.Cet1Coverage is { } cet1Coverage)
        {
            builder.Calc("lagic.ratio.cet1", "CET1 coverage", cet1Coverage, "{0}/{1}", [cet1, model],
                ExplanationFormat.Ratio, "Common Equity Tier 1 ÷ PCA", r.CapitalTests, cells: ["Cet1Coverage", "Cet1CoverageDisplay"]);
        }
        else
        {
            builder.NotApplicable("lagic.ratio.cet1", "CET1 coverage", "The PCA is zero.", ExplanationFormat.Ratio, r.CapitalTests,
                ["Cet1Coverage", "Cet1CoverageDisplay"]);
        }

        if (s.Tier1Coverage is { } tier1Coverage)
        {
            builder.Calc("lagic.ratio.t1", "Tier 1 coverage", tier1Coverage, "{0}/{1}", [tier1, model],
                ExplanationFormat.Ratio, "Tier 1 ÷ PCA", r.CapitalTests, cells: ["Tier1Coverage"]);
        }
        else
        {
            builder.NotApplicable("lagic.ratio.t1", "Tier 1 coverage", "The PCA is zero.", ExplanationFormat.Ratio, r.CapitalTests, ["Tier1Coverage"]);
        }

        // Surplus = capital base − PCR; it is recorded without any null check.
        builder.Calc("lagic.surplus", "Surplus over the PCR", s.Surplus, "{0}-{1}", [capitalBase, pcr],
            ExplanationFormat.Amount, "Capital base − PCR", r.CapitalTests, cells: ["Surplus"]);
        // The CET1 and Tier 1 minimum shares depend on the life flag and are mapped to their own
        // cells.
        Factor(builder, "lagic.test.cet1.min", "CET1 minimum (share of the PCA)", package, LagicFactors.Cet1Minimum(book, life), r.CapitalTests, ExplanationFormat.Percent, ["Cet1Minimum"]);
        Factor(builder, "lagic.test.t1.min", "Tier 1 minimum (share of the PCA)", package, LagicFactors.Tier1Minimum(book, life), r.CapitalTests, ExplanationFormat.Percent, ["Tier1Minimum"]);
        // The test text multiplies the minimum share by the PCA. For example, 60% of a 10 million
        // PCA reads 6 million against the CET1 amount.
        builder.Text("lagic.test.cet1", "CET1 test", MetText(s.Cet1TestMet, "Not assessed"),
            $"CET1 {C.Amount(s.CommonEquityTier1)} against {Pc(s.Cet1Minimum)} of the PCA ({C.Amount(s.Cet1Minimum * s.PrescribedCapitalAmount)})", r.CapitalTests, "", ["Cet1TestMet"]);
        builder.Text("lagic.test.t1", "Tier 1 test", MetText(s.Tier1TestMet, "Not assessed"),
            $"Tier 1 {C.Amount(s.Tier1)} against {Pc(s.Tier1Minimum)} of the PCA ({C.Amount(s.Tier1Minimum * s.PrescribedCapitalAmount)})", r.CapitalTests, "", ["Tier1TestMet"]);
        // The capital base test compares against the PCR, not the PCA.
        builder.Text("lagic.test.cb", "Capital base test", MetText(s.CapitalBaseTestMet, "Not assessed"),
            "Capital base " + C.Amount(s.CapitalBase) + " against the PCR " + C.Amount(s.PrescribedCapitalRequirement), r.CapitalTests, "", ["CapitalBaseTestMet"]);
        // The net assets multiple is shown only when accounting net assets exist.
        if (s.AccountingNetAssets is not null)
        {
            Factor(builder, "lagic.test.na.multiple", "Net assets multiple", package, LagicFactors.NetAssetsMultiple(book, life), r.CapitalTests, ExplanationFormat.Factor);
        }

        // The explanation text depends on whether the accounting tests were assessed (a null
        // result means not assessed), not on whether they passed.
        builder.Text("lagic.test.na", "120% of net assets tests (d)–(f)", MetText(s.AccountingEquityTestsMet, "Not assessed"),
            s.AccountingEquityTestsMet is null
                ? "No AccountingNetAssets on the LAGIC tab"
                : "120% of the net assets above 60% of the PCA; with AT1 above 80% of the PCA; with AT1 and Tier 2 above the PCR", r.CapitalTests, "", ["AccountingEquityTestsMet"]);
        // Only life companies get a fund test result; general insurers read a fixed "Not
        // applicable".
        if (life)
        {
            builder.Text("lagic.test.funds", "Fund tests", MetText(s.FundTestsMet, "Not assessed"),
                "Funds table: each fund's capital base against its PCA", Regulation.Lagic.FundTests, "", ["FundTestsMet"]);
        }
        else
        {
            builder.Text("lagic.test.funds", "Fund tests", "Not applicable", "General insurer: no statutory funds", r.CapitalTests, "", ["FundTestsMet"]);
        }

        // The assessment text is the summary's; it is the same text that closes the headline
        // sentence.
        builder.Text("lagic.assessment", "Assessment", s.ComplianceAssessment, "The coverage and the tests above", r.CapitalTests, "", ["ComplianceAssessment"]);
        // The coverage step, or its not-applicable step, closes the capital tests group.
        builder.GroupResult(pcaCoverageNode);

        // Reconciliation: the calculation against the filed return.
        builder.Group("Reconciliation to the filed return", s.ReconciliationStatus);
        // The reconciliation has no regulation reference; the group note and this step both show
        // the summary's status.
        builder.Text("lagic.rec.status", "Reconciliation", s.ReconciliationStatus, "The filed figures on the LAGIC tab against the calculation", null, "", ["ReconciliationStatus"]);
        // Each filed figure is shown when present and otherwise marked not applicable under the
        // same key.
        if (s.ExpectedPca is { } expectedPca)
        {
            builder.Input("lagic.rec.pca", "Filed PCA", expectedPca, ExplanationFormat.Amount, "LAGIC tab, Items, ExpectedPca", null, null, "", cells: ["ExpectedPca"]);
        }
        else
        {
            builder.NotApplicable("lagic.rec.pca", "Filed PCA", "No ExpectedPca on the LAGIC tab.", ExplanationFormat.Amount, null, ["ExpectedPca"]);
        }

        if (s.ExpectedCapitalBase is { } expectedBase)
        {
            builder.Input("lagic.rec.cb", "Filed capital base", expectedBase, ExplanationFormat.Amount, "LAGIC tab, Items, ExpectedCapitalBase", null, null, "", cells: ["ExpectedCapitalBase"]);
        }
        else
        {
            builder.NotApplicable("lagic.rec.cb", "Filed capital base", "No ExpectedCapitalBase on the LAGIC tab.", ExplanationFormat.Amount, null, ["ExpectedCapitalBase"]);
        }

        if (s.ExpectedCoverage is { } expectedCoverage)
        {
            builder.Input("lagic.rec.coverage", "Filed PCA coverage", expectedCoverage, ExplanationFormat.Ratio, "LAGIC tab, Items, ExpectedCoverage", null, null, "", cells: ["ExpectedCoverage"]);
        }
        else
        {
            builder.NotApplicable("lagic.rec.coverage", "Filed PCA coverage", "No ExpectedCoverage on the LAGIC tab.", ExplanationFormat.Ratio, null, ["ExpectedCoverage"]);
        }

        // At most 20 issues are shown; issues with severity "Information" are left out, and each
        // other issue becomes "area [item]: message".
        foreach (var issue in package.CoverageIssues.Where(x => x.Severity != "Information").Take(20))
        {
            // The item id is added only when it is not blank, so the text never shows a doubled
            // space before the colon.
            builder.Issue(issue.Area + (string.IsNullOrWhiteSpace(issue.ItemId) ? string.Empty : " " + issue.ItemId) + ": " + issue.Message);
        }

        Cover(builder, typeof(LagicSummary));
        // The headline is the PCA coverage when it exists, otherwise the PCA itself.
        builder.Headline(s.PcaCoverage is null ? model : pcaCoverageNode);
        // A null status is passed for a calculated summary; otherwise the section is built as
        // unavailable.
        return builder.Build(s.Calculated ? null : ExplanationStatus.Unavailable);

        // An item of the LAGIC tab; an absent item counts as zero.
        double Tcf(string item) => inputs.Item(item) ?? 0;
        // Records a tab item as an input step keyed "lagic.item." plus the item name, valued zero
        // when absent and with a source text saying so. The returned key is used as a formula
        // operand.
        string Tc(string item, string label, RegulationReference reference)
            => builder.Input("lagic.item." + item, label, Tcf(item), ExplanationFormat.Amount,
                inputs.Item(item) is null ? $"No {item} on the LAGIC tab: 0" : "LAGIC tab, Items, " + item, reference);
        // The value of a step already recorded.
        double Tci(string key) => builder.Get(key)?.Value ?? 0;
        // Formats one fund's note as "fund: note" for the operational risk detail.
        string Orc(LagicFundResult fund) => fund.Fund + ": " + fund.Note;
        // A line of the capital base as the calculation wrote it, with its sign; each step gets the
        // cell "Capital:" plus its id, plus any extra cells.
        string CapitalLine(string id, string label, string source, IReadOnlyList<string>? cells = null)
        {
            // Takes the first capital line with this id. When there is none, the amount is zero
            // and the caller's source text is used instead of the line's own.
            var line = package.CapitalLines.FirstOrDefault(x => x.LineId == id);
            // The step key is "lagic.cap." plus the id, so each id can be recorded only once per
            // section, and the extra cells follow the "Capital:" cell.
            return builder.Input("lagic.cap." + id, label, line?.Amount ?? 0D, ExplanationFormat.Amount, line?.Source ?? source,
                r.CapitalBase, cells: ["Capital:" + id, .. cells ?? []]);
        }
    }
}
