/*
 * Builds the summary section that explains a Singapore RBC 2 result. It walks from the company and
 * its funds through C1 life and general risk, the C2 market, counterparty and miscellaneous
 * requirements, the TRR aggregation, the financial resources, the ratios and tests, the
 * filed-return reconciliation, and the flagged factors and coverage issues. Most figures are
 * restated from package.Summary along with their sources. Each Input or Derive call returns a
 * reference string that later Derive formulas cite through {n} placeholders, so a step must be
 * built before any step that uses it. When there is a single portfolio or fund, the formula-level
 * working is shown; otherwise ByPortfolio or ByFund lists the amounts that add up to the total.
 */
using MimeNo.Engine.Canada;
using MimeNo.Engine.Singapore;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Explains a Singapore RBC 2 (MAS Notice 133) result, section by section.
/// </summary>
public sealed partial class SgRbcExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Produces the whole summary section in one pass over a single builder. The order of the calls
    /// is the order in which the steps and groups appear. Every reference captured in a local
    /// variable stays valid for later formulas, including those in the Line helper at the end.
    /// </summary>
    private static ExplanationSection BuildSummary(ExplanationContext ctx)
    {
        // The calculation package supplies the per-fund, per-portfolio and per-risk rows. Its
        // Summary holds the insurer-level totals that most steps report.
        var package = Package(ctx);
        var b = package.Summary;
        // The factor book is used only through SgRbcFactors lookups, which FactorValue resolves
        // against the factors the package actually applied.
        var factors = Book(ctx);
        var inputs = Inputs(ctx);

        // The builder collects groups, steps, tables and issues. Its Currency is reused for every
        // amount column in the tables below.
        var how = NewBuilder(ctx);
        // These are the funds counted in the company TRR. The operational risk, TRR and
        // diversified C1/C2 steps sum over this subset rather than over every fund.
        var included = package.Funds.Where(f => f.InCompanyTrr).ToList();
        // The headline sentence appears only when the calculation ran; otherwise StatusText stands
        // in. A blank or whitespace entity name falls back to "the insurer".
        how.Summary(b.Calculated
            ? $"Singapore RBC 2 for {(string.IsNullOrWhiteSpace(b.EntityName) ? "the insurer" : b.EntityName)} " +
              $"({Kind(b.CompanyType)}{(b.IncorporatedInSingapore ? ", incorporated in Singapore" : ", incorporated outside Singapore")}): " +
              $"capital adequacy ratio {b.CapitalAdequacyRatioDisplay}. {b.ComplianceAssessment}."
            : b.StatusText);

        // ---------------------------------------------------------- company, funds and portfolios
        how.Group("Company, adjusted funds and portfolios (regulation 4(11); 4.1)",
            "Each insurance fund belongs to an adjusted fund (SIF-Par, OIF-Par, SIF-Others, OIF-Others); within an " +
            "adjusted fund each MA portfolio is a non-diversifiable portfolio of its own. The TRR adds up the " +
            "portfolios and the funds.");
        // The company type and its source come straight from the summary. The cell list ties the
        // step to the CompanyType output cell.
        how.Text("sg.type", "Company type", b.CompanyType, b.CompanyTypeSource, Regulation.SgRbc.Trr, "",
            ["CompanyType"]);
        // YesNo turns the boolean into display text. The source wording records three effects of
        // this setting that show up later: the rows outside the funds, Tier 2, and the CET1 ratio.
        how.Text("sg.incorporated", "Incorporated in Singapore", YesNo(b.IncorporatedInSingapore),
            "SGRBC tab, Settings, IncorporatedInSingapore: the rows outside the insurance funds are in the TRR, Tier 2 " +
            "counts and the CET1 ratio applies only for an insurer incorporated in Singapore",
            Regulation.SgRbc.Trr, "", ["IncorporatedInSingapore"]);
        // Currency mismatch is measured against this currency. The same value is interpolated into
        // the currency risk source text and the net open position note below.
        how.Text("sg.home", "Home currency", b.HomeCurrency,
            "SGRBC tab, Settings, HomeCurrency: positions in other currencies carry the foreign currency mismatch risk",
            Regulation.SgRbc.Currency, "", ["HomeCurrency"]);
        // The valuation basis also becomes the description of the later "Valuation of the policy
        // liabilities" group.
        how.Text("sg.basis", "Valuation basis of the policy liabilities", b.ValuationBasis,
            "SGRBC tab, Settings, ValuationBasis (blank = Shared valuation)", Regulation.SgRbc.PolicyLiabilities, "",
            ["ValuationBasis"]);
        // Formatted as a count rather than an amount. The source text states that rows outside the
        // insurance funds are excluded from this figure.
        how.Input("sg.funds", "Adjusted funds", b.FundCount, ExplanationFormat.Count,
            source: "Adjusted funds with assets or liabilities (SGRBC_Fund on the item rows; the rows outside the insurance funds not counted)",
            reference: Regulation.SgRbc.AdjustedFunds, cells: ["FundCount"]);
        // The portfolio count includes the rows outside the insurance funds, unlike the fund count
        // above.
        how.Input("sg.portfolios", "Non-diversifiable portfolios", b.PortfolioCount, ExplanationFormat.Count,
            source: "The rest of each adjusted fund and each MA portfolio (SGRBC_MaPortfolio), and the rows outside the insurance funds",
            reference: Regulation.SgRbc.Portfolios, cells: ["PortfolioCount"]);
        // The funds table is added only when there is at least one fund. Each row array must list
        // its nine values in the same order as the nine columns.
        if (package.Funds.Count > 0)
        {
            // The "In the TRR" column shows whether a fund is one of the included funds used for
            // the operational risk, the diversified C1/C2 and the TRR steps.
            how.Table(new ExplanationTable
            {
                Title = "Adjusted funds",
                Columns =
                [
                    new ExplanationTableColumn("Fund", ExplanationFormat.Text),
                    new ExplanationTableColumn("C1", ExplanationFormat.Amount, how.Currency),
                    new ExplanationTableColumn("C2", ExplanationFormat.Amount, how.Currency),
                    new ExplanationTableColumn("√(C1² + C2²)", ExplanationFormat.Amount, how.Currency),
                    new ExplanationTableColumn("Operational", ExplanationFormat.Amount, how.Currency),
                    new ExplanationTableColumn("TRR", ExplanationFormat.Amount, how.Currency),
                    new ExplanationTableColumn("Financial resources", ExplanationFormat.Amount, how.Currency),
                    new ExplanationTableColumn("Fund solvency ratio", ExplanationFormat.Ratio),
                    new ExplanationTableColumn("In the TRR", ExplanationFormat.Text)
                ],
                Rows = CanadaExplainerSupport.Rows(package.Funds, f => new object?[]
                {
                    f.Fund, f.C1, f.C2, f.DiversifiedC1C2, f.OperationalRisk, f.Trr, f.FinancialResources,
                    f.FundSolvencyRatio, f.InCompanyTrr ? "Yes" : "No"
                }),
                Note = "TRR of a fund = Σ over its portfolios of √(C1² + C2²) + its operational risk; the insurer's TRR adds up the funds (4.1.4–4.1.5)."
            });
        }

        // The portfolio table is likewise skipped when empty. In the row array, Counterparty feeds
        // the "Default" column and Miscellaneous feeds the "Misc" column, so both lists must keep
        // their positions in step.
        if (package.Portfolios.Count > 0)
        {
            how.Table(new ExplanationTable
            {
                Title = "Non-diversifiable portfolios",
                Columns =
                [
                    new ExplanationTableColumn("Fund", ExplanationFormat.Text),
                    new ExplanationTableColumn("Portfolio", ExplanationFormat.Text),
                    new ExplanationTableColumn("Scenario", ExplanationFormat.Text),
                    new ExplanationTableColumn("C1", ExplanationFormat.Amount, how.Currency),
                    new ExplanationTableColumn("Market", ExplanationFormat.Amount, how.Currency),
                    new ExplanationTableColumn("Default", ExplanationFormat.Amount, how.Currency),
                    new ExplanationTableColumn("Misc", ExplanationFormat.Amount, how.Currency),
                    new ExplanationTableColumn("C2", ExplanationFormat.Amount, how.Currency),
                    new ExplanationTableColumn("√(C1² + C2²)", ExplanationFormat.Amount, how.Currency)
                ],
                Rows = CanadaExplainerSupport.Rows(package.Portfolios, p => new object?[]
                {
                    p.Fund, p.Portfolio, p.ScenarioGroup, p.C1, p.Market, p.Counterparty, p.Miscellaneous,
                    p.C2, p.Diversified
                }),
                Note = "No diversification between the portfolios: each MA portfolio and the rest of each fund are aggregated on their own (4.1.2–4.1.3)."
            });
        }

        // Set only when there is exactly one portfolio; otherwise null. Every later "onlyPortfolio
        // is not null" branch shows the formula itself, while the other branch lists the portfolio
        // amounts through ByPortfolio.
        var onlyPortfolio = package.Portfolios.Count == 1 ? package.Portfolios[0] : null;

        // ----------------------------------------------------------------------- C1: life insurance risk
        var lifeModelled = package.Portfolios.Where(p => package.LifeRisks.Any(r => r.Fund == p.Fund && r.Portfolio == p.Portfolio)).ToList();
        // lifeModelled holds the portfolios that have at least one life risk row with a matching
        // Fund and Portfolio. It is empty when no life business was modelled, which also switches
        // the group text and the source of each life step to the zero wording.
        var hasLife = lifeModelled.Count > 0;
        how.Group("C1 — life insurance risk (4.2.5–4.2.28)",
            hasLife
                ? "Each HRG's liability is shocked with Table 4A (and the lapse and catastrophe shocks); the nine risks are summed over the HRGs of each fund and " +
                  "MA portfolio, combined with Table 4B and reduced by the PAD."
                : "No life business modelled: no C1 life requirement.");
        // This collects the references of the nine life risk steps in loop order. They feed the
        // undiversified sum and, in the single-portfolio case, the correlation formula.
        var lifeApplied = new List<string>();
        // These are the output cell names of the nine life risks. Index k here must match
        // lifeDriverNames, lifeShockNotes, LifeFactorKeys, LifeNames, LifeAmount and LifeReference
        // at the same k.
        var lifeDriverKeys = new[] { "Mortality", "Longevity", "Disability", "DreadDisease", "OtherInsuredEvents", "LifeCatastrophe", "Expense", "Lapse", "ConversionOfOptions" };
        // These are the "Component:" cell suffixes. They equal the keys except at index 8, where
        // "Conversion" replaces "ConversionOfOptions".
        var lifeDriverNames = new[] { "Mortality", "Longevity", "Disability", "DreadDisease", "OtherInsuredEvents", "LifeCatastrophe", "Expense", "Lapse", "Conversion" };
        // Each note describes the shock behind one life risk at the same index, using the factor
        // values actually applied. Dread disease and other insured events show both the guaranteed
        // and the non-guaranteed rate. Lapse shows both the level shock and the individual and
        // group mass lapse.
        var lifeShockNotes = new[]
        {
            $"mortality rates +{Pc(FactorValue(package, SgRbcFactors.Mortality(factors)))}",
            $"mortality rates −{Pc(FactorValue(package, SgRbcFactors.Longevity(factors)))}",
            $"disability rates +{Pc(FactorValue(package, SgRbcFactors.Disability(factors)))}",
            $"dread disease rates +{Pc(FactorValue(package, SgRbcFactors.DreadDisease(factors, true)))} (premium rates guaranteed) or " +
                $"+{Pc(FactorValue(package, SgRbcFactors.DreadDisease(factors, false)))}",
            $"other insured events (A&H) +{Pc(FactorValue(package, SgRbcFactors.OtherInsuredEvents(factors, true)))} (premium rates guaranteed) or " +
                $"+{Pc(FactorValue(package, SgRbcFactors.OtherInsuredEvents(factors, false)))}",
            "+" + (FactorValue(package, SgRbcFactors.Catastrophe(factors)) * 1000).ToString("0.###", CanadaExplainerSupport.Inv) + " per 1,000 in the rate of dying over the next year",
            $"expenses +{Pc(FactorValue(package, SgRbcFactors.ExpenseFirstYear(factors)))} in the first year and " +
                $"+{Pc(FactorValue(package, SgRbcFactors.ExpenseLater(factors)))} thereafter",
            $"the highest of lapse rates ±{Pc(FactorValue(package, SgRbcFactors.Lapse(factors)))} and the mass lapse of " +
                $"{Pc(FactorValue(package, SgRbcFactors.MassLapse(factors, false)))} ({Pc(FactorValue(package, SgRbcFactors.MassLapse(factors, true)))} group)",
            "SGRBC_ConversionOptionRisk of the blocks (±50% on the conversion rates, calculated outside the tool)"
        };
        // Adds one step per life risk. The label upper-cases only the first character of
        // LifeNames[k], so "mortality" becomes "Mortality risk".
        for (var k = 0; k < 9; k++)
        {
            // The step id lower-cases the factor key. For k = 7, FactorsNote also receives the
            // "Life.MassLapse." prefix, so overrides of either lapse shock are noted. Conversion
            // (k = 8) has no factor, so it gets an empty note. Every other k passes its own prefix
            // twice.
            lifeApplied.Add(how.Input($"sg.life.{LifeFactorKeys[k].ToLowerInvariant()}", $"{char.ToUpperInvariant(LifeNames[k][0])}{LifeNames[k][1..]} risk",
                LifeAmount(b, k), ExplanationFormat.Amount,
                hasLife ? $"Σ over the HRGs of every fund and MA portfolio of max(the rise in the liability, 0) (Life risks table); {lifeShockNotes[k]}"
                        : "No life business: 0",
                LifeReference(k),
                note: k >= 8 ? string.Empty : FactorsNote(package, [$"Life.{LifeFactorKeys[k]}", k == 7 ? "Life.MassLapse." : $"Life.{LifeFactorKeys[k]}"], "the shocks"),
                cells: [lifeDriverKeys[k], "Component:" + lifeDriverNames[k]]));
        }
        // The table lists only risk rows with at least one block. A portfolio whose rows all have
        // zero blocks therefore does not appear here, although it can still be counted in
        // lifeModelled.
        if (package.LifeRisks.Count > 0)
        {
            how.Table(new ExplanationTable
            {
                Title = "Life risks",
                Columns =
                [
                    new ExplanationTableColumn("Fund", ExplanationFormat.Text),
                    new ExplanationTableColumn("Portfolio", ExplanationFormat.Text),
                    new ExplanationTableColumn("Risk", ExplanationFormat.Text),
                    new ExplanationTableColumn("Amount", ExplanationFormat.Amount, how.Currency),
                    new ExplanationTableColumn("Blocks", ExplanationFormat.Count)
                ],
                Rows = CanadaExplainerSupport.Rows(package.LifeRisks.Where(r => r.Blocks > 0),
                    r => new object?[] { r.Fund, r.Portfolio, r.Risk, r.Amount, r.Blocks }),
                Note = "Amount = Σ over the portfolio's HRGs of the rise in the liability under the shock, not below zero for each HRG (4.2.19, 4.2.26)."
            });
        }

        // This is a plain nine-term sum over lifeApplied in loop order. It is the undiversified
        // figure that the diversification step compares against.
        var lifeUndiv = how.Derive("sg.life.undiv", "Life risks undiversified", b.LifeRiskUndiversified,
            CanadaExplainerSupport.Plus(9), lifeApplied, "Sum of the nine life risks",
            "Sum of the nine life risks", ExplanationFormat.Amount, Regulation.SgRbc.LifeRisk,
            ["LifeRiskUndiversified"]);

        string lifeDiv;
        // The correlation working is shown only when one portfolio carries life risk and some risk
        // row has blocks. pairTerms holds the nine risk references followed by the correlation
        // references from CorrelationSteps, and QuadraticExpression(9) indexes into that combined
        // list.
        if (lifeModelled.Count == 1 && package.LifeRisks.Any(r => r.Blocks > 0))
        {
            var rho = SgRbcFactors.LifeCorrelation(factors);
            var pairTerms = new List<string>(lifeApplied);
            pairTerms.AddRange(CorrelationSteps(how, "sg.life.rho.", package, factors, LifeFactorKeys, LifeNames,
                "Life.Correlation", Regulation.SgRbc.LifeRisk));
            lifeDiv = how.Derive("sg.life.div", "Diversified C1 for life business", b.LifeRiskDiversified,
                QuadraticExpression(9), pairTerms, "√(Σ ρ × Life × Life) over the nine life risks (Table 4B)",
                "Σ over the portfolios of √(Σ ρ × Life × Life) (Portfolios table)", ExplanationFormat.Amount, Regulation.SgRbc.LifeRisk,
                ["LifeRiskDiversified"], FactorsNote(package, ["Life.Correlation."], "the Table 4B correlations"));
        }
        else
        {
            // With several life portfolios, or none with blocks, the diversified figure is listed
            // portfolio by portfolio from p.LifeDiversified.
            lifeDiv = ByPortfolio(how, "sg.life.div", "Diversified C1 for life business", b.LifeRiskDiversified,
                package.Portfolios, p => p.LifeDiversified, "Diversified C1 for life business (Table 4B)", Regulation.SgRbc.LifeRisk,
                ["LifeRiskDiversified"]);
        }
        // Diversified minus undiversified, so the result is normally zero or negative. For
        // example, nine risks summing to 120 that diversify to 90 give −30.
        how.Derive("sg.life.diversification", "Diversification within life risk",
            b.LifeRiskDiversified - b.LifeRiskUndiversified, "{0}-{1}", [lifeDiv, lifeUndiv],
            "Diversified C1 for life business − the nine risks undiversified", "Diversification within life risk", ExplanationFormat.Amount, Regulation.SgRbc.LifeRisk,
            ["Component:LifeDiversification"]);

        string lifePadRef;
        string lifePadOffsetRef;
        // With one life portfolio the PAD offset is worked out as MIN(PAD, MAX(0, diversified
        // C1)). For example, a PAD of 40 against a diversified C1 of 100 gives 40; against 25 it
        // gives 25; against −5 it gives 0.
        if (lifeModelled.Count == 1)
        {
            lifePadRef = how.Input("sg.life.pad", "PAD of the modelled life policies", lifeModelled[0].Pad,
                source: "Σ of the modelled blocks' SGRBC_Pad (else PadRate × the net best estimate) (Portfolios table)",
                reference: Regulation.SgRbc.Pad);
            lifePadOffsetRef = how.Derive("sg.life.padoffset", "PAD set against the diversified C1", b.LifePadOffset,
                "MIN({0},MAX(0,{1}))", [lifePadRef, lifeDiv], "The lower of the PAD and the diversified C1 for life business",
                "PAD set against the diversified C1", ExplanationFormat.Amount, Regulation.SgRbc.PolicyLiabilityRisk,
                ["LifePadOffset"]);
        }
        else
        {
            // With several or no life portfolios, the offset is reported as the insurer total of
            // the per-portfolio minimums, with no formula. The per-portfolio cap means this total
            // need not equal MIN of the two totals.
            lifePadOffsetRef = how.Input("sg.life.padoffset", "PAD set against the diversified C1", b.LifePadOffset,
                source: "Σ over the portfolios of min(the PAD of the modelled blocks, the diversified C1 for life business) (Portfolios table)",
                reference: Regulation.SgRbc.PolicyLiabilityRisk, cells: ["LifePadOffset"]);
        }
        // The same offset is shown again as a negative deduction line so that the component cell
        // carries the sign used in the breakdown.
        how.Derive("sg.life.padless", "Less: provision for adverse deviation", -b.LifePadOffset, "-{0}", [lifePadOffsetRef],
            "The PAD set against the C1 as a deduction", "PAD set against the diversified C1", ExplanationFormat.Amount, Regulation.SgRbc.PolicyLiabilityRisk,
            ["Component:LifePad"]);
        var lirr = inputs.Item("LifeInsuranceRiskRequirement");
        string lifeRef;
        // A LifeInsuranceRiskRequirement item on the SGRBC tab takes the place of the modelled
        // derivation. The source text shows the item value, and adds the spreading wording only
        // when more than one portfolio has life risk.
        if (lirr.HasValue)
        {
            lifeRef = how.Input("sg.life", "Policy liability risk requirement", b.PolicyLiabilityRisk,
                source: $"SGRBC tab, Items, LifeInsuranceRiskRequirement ({CanadaExplainerSupport.Amount(lirr.Value)}, not below zero)" +
                             (lifeModelled.Count > 1 ? ", spread over the portfolios by the modelled amounts" : string.Empty),
                reference: Regulation.SgRbc.PolicyLiabilityRisk, cells: ["PolicyLiabilityRisk", "Component:PolicyLiability"]);
        }
        else
        {
            // Without the item, the requirement is shown as diversified C1 minus the PAD offset.
            // The description notes that the floor at zero is applied per portfolio.
            lifeRef = how.Derive("sg.life", "Policy liability risk requirement", b.PolicyLiabilityRisk, "{0}-{1}", [lifeDiv, lifePadOffsetRef],
                "Diversified C1 for life business − the PAD set against it: max(diversified C1 − PAD, 0) for each portfolio",
                "Σ over the portfolios of max(diversified C1 − PAD, 0) (Portfolios table)",
                ExplanationFormat.Amount, Regulation.SgRbc.PolicyLiabilityRisk, ["PolicyLiabilityRisk", "Component:PolicyLiability"]);
        }
        // Records whether the life figure came from modelled blocks or from the item.
        how.Text("sg.life.source", "C1 life basis", b.LifeRiskSource,
            "Modelled blocks, or the LifeInsuranceRiskRequirement item", Regulation.SgRbc.LifeRisk, "", ["LifeRiskSource"]);
        // The group's result is the policy liability risk requirement, whichever branch produced
        // lifeRef.
        how.GroupResult(lifeRef);
        // The life shock parameter group appears only if some applied factor key starts with
        // "Life.", using an ordinal comparison.
        if (package.Factors.Any(f => f.FactorKey.StartsWith("Life.", StringComparison.Ordinal)))
        {
            // Each OptionalFactor call below names one Life.* factor key with its label,
            // regulation reference and display format. The catastrophe shock is shown as a plain
            // factor rather than a percent.
            how.Group("Life shocks (Table 4A, 4.2.21, 4.2.24)",
                "The shocks the HRGs were projected with; each can be replaced on the SGRBC tab (Factor Overrides).");
            OptionalFactor(how, "sg.life.f.m", "Mortality: rise in the mortality rates", package, "Life.Mortality", Regulation.SgRbc.Mortality, ExplanationFormat.Percent);
            OptionalFactor(how, "sg.life.f.l", "Longevity: fall in the mortality rates", package, "Life.Longevity", Regulation.SgRbc.Longevity, ExplanationFormat.Percent);
            OptionalFactor(how, "sg.life.f.d", "Disability: rise in the disability rates", package, "Life.Disability", Regulation.SgRbc.Morbidity, ExplanationFormat.Percent);
            OptionalFactor(how, "sg.life.f.dd.g", "Dread disease: premium rates guaranteed", package, "Life.DreadDisease.Guaranteed", Regulation.SgRbc.Morbidity, ExplanationFormat.Percent);
            OptionalFactor(how, "sg.life.f.dd.n", "Dread disease: premium rates not guaranteed", package, "Life.DreadDisease.NotGuaranteed", Regulation.SgRbc.Morbidity, ExplanationFormat.Percent);
            OptionalFactor(how, "sg.life.f.oie.g", "Other insured events: premium rates guaranteed", package, "Life.OtherInsuredEvents.Guaranteed", Regulation.SgRbc.Morbidity, ExplanationFormat.Percent);
            OptionalFactor(how, "sg.life.f.oie.n", "Other insured events: premium rates not guaranteed", package, "Life.OtherInsuredEvents.NotGuaranteed", Regulation.SgRbc.Morbidity, ExplanationFormat.Percent);
            OptionalFactor(how, "sg.life.f.c", "Catastrophe: addition to the rate of dying over the next year", package, "Life.Catastrophe", Regulation.SgRbc.LifeCatastrophe, ExplanationFormat.Factor);
            OptionalFactor(how, "sg.life.f.e1", "Expense: rise in the first year", package, "Life.Expense.FirstYear", Regulation.SgRbc.Expense, ExplanationFormat.Percent);
            OptionalFactor(how, "sg.life.f.e2", "Expense: rise thereafter", package, "Life.Expense.Thereafter", Regulation.SgRbc.Expense, ExplanationFormat.Percent);
            OptionalFactor(how, "sg.life.f.la", "Lapse: rise and fall in the lapse rates", package, "Life.Lapse", Regulation.SgRbc.Lapse, ExplanationFormat.Percent);
            OptionalFactor(how, "sg.life.f.mli", "Mass lapse: individual business", package, "Life.MassLapse.Individual", Regulation.SgRbc.Lapse, ExplanationFormat.Percent);
            OptionalFactor(how, "sg.life.f.mlg", "Mass lapse: group business", package, "Life.MassLapse.Group", Regulation.SgRbc.Lapse, ExplanationFormat.Percent);
        }

        // ------------------------------------------------------------------- C1: general insurance risk
        var hasGeneral = package.GeneralRisks.Count > 0 || b.GeneralInsuranceRisk > 0;
        // General business counts as present if there are general risk rows or the insurer total
        // is positive. A positive total can come from the GeneralInsuranceRiskRequirement item
        // with no rows.
        how.Group("C1 — general insurance risk (4.2.29–4.2.35)",
            hasGeneral
                ? "Premium and claim liability risk requirements by volatility category (Appendix 4A) for each insurance fund; the accident and health part is kept " +
                  "apart for the diversification with life business."
                : "No general business: no C1 general requirement.");
        // Premium liability risk is reported as a total with its source formula. Per volatility
        // category, a factor of 1.1 on a URR of 100 against premium liabilities of 105 gives
        // max(110 − 105, 0) = 5.
        var premLia = how.Input("sg.gen.prem", "Premium liability risk requirement", b.PremiumLiabilityRisk,
            source: hasGeneral
                ? "Σ over the funds and volatility categories of max(premium liability risk factor × unexpired risk reserves − premium liabilities, 0) (General business table)"
                : "No general business: 0",
            reference: Regulation.SgRbc.PremiumLiabilityRisk,
            cells: ["PremiumLiabilityRisk", "Component:PremiumLiability"],
            note: FactorsNote(package, ["General.Premium."], "the premium liability risk factors"));
        // Claim liability risk is the excess of the factored claim liabilities over the claim
        // liabilities themselves. For example, a factor of 1.2 on 100 gives 20; any factor at or
        // below 1 gives 0.
        var claimLia = how.Input("sg.gen.claim", "Claim liability risk requirement", b.ClaimLiabilityRisk,
            source: hasGeneral
                ? "Σ over the funds and volatility categories of max(claim liability risk factor × claim liabilities − claim liabilities, 0) (General business table)"
                : "No general business: 0",
            reference: Regulation.SgRbc.ClaimLiabilityRisk,
            cells: ["ClaimLiabilityRisk", "Component:ClaimLiability"],
            note: FactorsNote(package, ["General.Claim."], "the claim liability risk factors"));
        // One row per fund and volatility category. The row array must stay in the nine-column
        // order.
        if (package.GeneralRisks.Count > 0)
        {
            how.Table(new ExplanationTable
            {
                Title = "General business by volatility category",
                Columns =
                [
                    new ExplanationTableColumn("Fund", ExplanationFormat.Text),
                    new ExplanationTableColumn("Category", ExplanationFormat.Text),
                    new ExplanationTableColumn("URR", ExplanationFormat.Amount, how.Currency),
                    new ExplanationTableColumn("Premium liabilities", ExplanationFormat.Amount, how.Currency),
                    new ExplanationTableColumn("Claim liabilities", ExplanationFormat.Amount, how.Currency),
                    new ExplanationTableColumn("Premium factor", ExplanationFormat.Percent),
                    new ExplanationTableColumn("Claim factor", ExplanationFormat.Percent),
                    new ExplanationTableColumn("Premium risk", ExplanationFormat.Amount, how.Currency),
                    new ExplanationTableColumn("Claim risk", ExplanationFormat.Amount, how.Currency)
                ],
                Rows = CanadaExplainerSupport.Rows(package.GeneralRisks,
                    g => new object?[] { g.Fund, g.VolatilityCategory, g.UnexpiredRiskReserve, g.PremiumLiability, g.ClaimLiabilities,
                        g.PremiumFactor, g.ClaimFactor, g.PremiumRisk, g.ClaimRisk }),
                Note = "Premium risk = max(factor × URR − premium liabilities, 0); claim risk = max(factor × CL − CL, 0); by the insurance fund's volatility " +
                       "categories (4.2.31–4.2.35)."
            });
        }

        // A GeneralInsuranceRiskRequirement item on the SGRBC tab replaces the premium-plus-claim
        // derivation, in the same way as the life item above.
        var gir = inputs.Item("GeneralInsuranceRiskRequirement");
        string genRef;
        if (gir.HasValue)
        {
            genRef = how.Input("sg.gen", "C1 requirement for general business", b.GeneralInsuranceRisk,
                source: $"SGRBC tab, Items, GeneralInsuranceRiskRequirement ({CanadaExplainerSupport.Amount(gir.Value)}, not below zero), " +
                             "spread over the funds by the modelled amounts",
                reference: Regulation.SgRbc.GeneralRisk,
                cells: ["GeneralInsuranceRisk", "Component:General"]);
        }
        else
        {
            // Without the item, C1 general is the sum of the premium and claim liability risk
            // steps.
            genRef = how.Derive("sg.gen", "C1 requirement for general business", b.GeneralInsuranceRisk, "{0}+{1}",
                [premLia, claimLia], "Premium liability risk + claim liability risk", "Σ over the portfolios of the general business C1 (Portfolios table)",
                ExplanationFormat.Amount, Regulation.SgRbc.GeneralRisk, ["GeneralInsuranceRisk", "Component:General"]);
        }
        // Records which basis the general figure used.
        how.Text("sg.gen.source", "C1 general basis", b.GeneralRiskSource,
            "General business rows, or the GeneralInsuranceRiskRequirement item", Regulation.SgRbc.GeneralRisk, "", ["GeneralRiskSource"]);
        // These six OptionalFactor calls cover the premium and claim factors for the low, medium
        // and high volatility categories, under the key pattern
        // General.{Premium|Claim}.{Low|Medium|High}.
        OptionalFactor(how, "sg.gen.f.pl", "Premium liability risk factor: low volatility", package, "General.Premium.Low", Regulation.SgRbc.PremiumLiabilityRisk, ExplanationFormat.Percent);
        OptionalFactor(how, "sg.gen.f.pm", "Premium liability risk factor: medium volatility", package, "General.Premium.Medium", Regulation.SgRbc.PremiumLiabilityRisk, ExplanationFormat.Percent);
        OptionalFactor(how, "sg.gen.f.ph", "Premium liability risk factor: high volatility", package, "General.Premium.High", Regulation.SgRbc.PremiumLiabilityRisk, ExplanationFormat.Percent);
        OptionalFactor(how, "sg.gen.f.cl", "Claim liability risk factor: low volatility", package, "General.Claim.Low", Regulation.SgRbc.ClaimLiabilityRisk, ExplanationFormat.Percent);
        OptionalFactor(how, "sg.gen.f.cm", "Claim liability risk factor: medium volatility", package, "General.Claim.Medium", Regulation.SgRbc.ClaimLiabilityRisk, ExplanationFormat.Percent);
        OptionalFactor(how, "sg.gen.f.ch", "Claim liability risk factor: high volatility", package, "General.Claim.High", Regulation.SgRbc.ClaimLiabilityRisk, ExplanationFormat.Percent);
        // The group result is C1 general, whether it came from the item or from the sum.
        how.GroupResult(genRef);

        // --------------------------------------------------------------------- C1 requirement per portfolio
        how.Group("C1 requirement (4.2.36–4.2.38)",
            inputs.Settings.LifeGeneralDiversification
                ? "Life and general business (excluding accident and health) diversify within a portfolio: " +
                  "√(C1 life² + C1 general excluding A&H²) + C1 A&H; not in a participating fund or an MA portfolio."
                : "LifeGeneralDiversification is FALSE on the SGRBC tab: the C1 of life and general business are added.");
        // These are the cells the C1 step fills: the plain C1 cell and both component cells.
        var lineApplied = new[] { "C1", "Component:C1", "Component:TrrC1" };
        string c1Ref;
        // With a single portfolio, the two general parts are shown as inputs and the C1 formula is
        // chosen by that portfolio's LifeGeneralDiversified flag.
        if (onlyPortfolio is not null)
        {
            var genEx = how.Input("sg.c1.genex", "C1 general excluding accident and health", onlyPortfolio.GeneralExcludingAh,
                source: "Portfolios table", reference: Regulation.SgRbc.LifeGeneral);
            var genAh = how.Input("sg.c1.genah", "C1 general accident and health", onlyPortfolio.GeneralAh,
                source: "Personal accident and health lines (Portfolios table)", reference: Regulation.SgRbc.LifeGeneral);
            // MAX(0, …) floors each part before combining. For example, life 30, general excluding
            // A&H 40 and A&H 10 give √(900 + 1600) + 10 = 60 with diversification, or 30 + 40 + 10
            // = 80 without it.
            c1Ref = onlyPortfolio.LifeGeneralDiversified
                ? how.Derive("sg.c1", "C1 requirement", b.C1, "SQRT(MAX(0,{0})^2+MAX(0,{1})^2)+MAX(0,{2})",
                    [lifeRef, genEx, genAh], "√(C1 life² + C1 general excluding A&H²) + C1 A&H (4.2.36)",
                    "C1 requirement (Portfolios table)", ExplanationFormat.Amount, Regulation.SgRbc.LifeGeneral, lineApplied)
                : how.Derive("sg.c1", "C1 requirement", b.C1, "MAX(0,{0})+MAX(0,{1})+MAX(0,{2})",
                    [lifeRef, genEx, genAh], "C1 life + C1 general (no life–general diversification)",
                    "C1 requirement (Portfolios table)", ExplanationFormat.Amount, Regulation.SgRbc.LifeGeneral, lineApplied);
        }
        else
        {
            // With several portfolios, each portfolio's C1 already reflects its own
            // diversification choice. The step just lists them.
            c1Ref = ByPortfolio(how, "sg.c1", "C1 requirement", b.C1, package.Portfolios, p => p.C1,
                "C1 requirement (with the life–general diversification where allowed)", Regulation.SgRbc.LifeGeneral, lineApplied);
        }
        // Closes the C1 group on the C1 requirement.
        how.GroupResult(c1Ref);

        // ------------------------------------------------------------------------------------ C2 (4.3.1.2)
        how.Group("C2 — market-related requirements (4.3.1.2–4.3.5)",
            "Each portfolio: equity, interest rate mismatch, credit spread, property and foreign currency mismatch, aggregated with Table 4C-I or 4C-II by " +
            "the dominant interest rate scenario of its group; summed over the portfolios.");
        // States which interest rate curves fed the rate scenarios.
        how.Text("sg.mkt.curves", "Interest rate curves", b.InterestRateCurves,
            "SGRBC RiskFree curve of each currency (with any supplied AdverseUp and AdverseDown curves), else the run's risk-free curve",
            Regulation.SgRbc.InterestRate, "", ["InterestRateCurves"]);
        // These are the insurer-level rate-up and rate-down losses. They serve as the operands
        // when no portfolio has a scenario group.
        var irUpRef = how.Input("sg.mkt.ir.up", "Interest rate mismatch — rates up", b.InterestRateUp,
            source: "Σ over the portfolios other than the participating funds and MA portfolios of max(0, liability change − asset change) with the Table 4E upward adjustments (Market risk table)",
            reference: Regulation.SgRbc.InterestRate, cells: ["InterestRateUp"]);
        var irDownRef = how.Input("sg.mkt.ir.down", "Interest rate mismatch — rates down", b.InterestRateDown,
            source: "The same with the Table 4E downward adjustments (Market risk table)",
            reference: Regulation.SgRbc.InterestRate, cells: ["InterestRateDown"]);
        // Any DominantScenario other than exactly "Down", including a blank value, is treated as
        // the rates-up case.
        var upDominant = b.DominantScenario != "Down";
        how.Text("sg.mkt.ir.dominant", "Dominant scenario of the insurer", b.DominantScenario,
            "The direction with the higher aggregated loss across the funds other than the participating funds and MA portfolios; each participating fund " +
            "and MA portfolio has its own (4.3.1.5)", Regulation.SgRbc.DominantScenario, "", ["DominantScenario"]);
        var irApplied = new[] { "InterestRateRisk", "Component:InterestRate" };
        string irRef;
        // When every portfolio's ScenarioGroup is blank, one insurer-wide dominant scenario
        // applies, and the requirement simply repeats the rate-up or rate-down loss. Otherwise
        // each portfolio's group sets its own direction, so the amounts are listed per portfolio.
        if (package.Portfolios.All(p => string.IsNullOrWhiteSpace(p.ScenarioGroup)))
        {
            irRef = how.Derive("sg.mkt.ir", "Interest rate mismatch risk requirement", b.InterestRateRisk, "{0}",
                [upDominant ? irUpRef : irDownRef],
                upDominant ? "The rates-up loss (the dominant scenario)" : "The rates-down loss (the dominant scenario)",
                "Σ over the portfolios of the loss in their dominant scenario",
                ExplanationFormat.Amount, Regulation.SgRbc.InterestRate, irApplied, FactorsNote(package, ["Market.InterestRate."], "the Table 4E adjustments"));
        }
        else
        {
            irRef = ByPortfolio(how, "sg.mkt.ir", "Interest rate mismatch risk requirement", b.InterestRateRisk, package.Portfolios,
                p => p.InterestRate, "Interest rate mismatch loss in the dominant scenario of the portfolio's group", Regulation.SgRbc.InterestRate,
                irApplied, FactorsNote(package, ["Market.InterestRate."], "the Table 4E adjustments"));
        }

        // These are the cells the equity step fills in either branch.
        var eqApplied = new[] { "EquityRisk", "Component:Equity" };
        var onlyEquity = package.Portfolios.Where(p => p.InterestRate > 0 || true).ToList();
        // EquitySteps, which shows the working for one fund and portfolio, is used when the list
        // holds exactly one portfolio. Otherwise the per-portfolio amounts are listed, with the
        // equity aggregation formula as their description.
        string eqRef = onlyEquity.Count() == 1
            ? EquitySteps(how, "sg.mkt.eq.", onlyEquity[0].Fund, onlyEquity[0].Portfolio, b.EquityRisk, package, factors,
                "Equity investment risk requirement", "Σ over the portfolios of the equity investment risk requirement (Portfolios table)", eqApplied)
            : ByPortfolio(how, "sg.mkt.eq", "Equity investment risk requirement", b.EquityRisk, package.Portfolios, p => p.Equity,
                "Equity investment risk requirement, √(A² + A′² + 2 × 0.9 × A × A′) + √(B² + B′² + 2 × 0.75 × B × B′)",
                Regulation.SgRbc.Equity, eqApplied,
                FactorsNote(package, ["Market.Equity.", "Market.Cis."], "the equity stresses"));
        // Shows where the counter-cyclical adjustment inputs came from.
        how.Text("sg.mkt.eq.cca", "Counter-cyclical adjustment", b.CcaSource,
            "SGRBC tab, Items, StiYoyReturn, MxwoYoyReturn and MxefYoyReturn (Table 4D-IV)", Regulation.SgRbc.Cca, "", ["CcaSource"]);

        // This is computed here from the asset rows rather than read from the summary. For
        // example, a holding with a credit spread loss of 200 and a counted share of 0.5
        // contributes 100.
        var csAssets = how.Input("sg.mkt.cs.assets", "Credit spread losses of the debt securities", package.Assets.Sum(a => a.CreditSpreadLoss * a.C2Share),
            source: "Σ of the holdings' credit spread loss × the share counted (Assets results)", reference: Regulation.SgRbc.CreditSpread);
        // The modified matching adjustment reduction comes from the summary and is subtracted from
        // the asset losses below.
        var maReduction = how.Input("sg.mkt.cs.ma", "Reduction for the modified matching adjustment", b.MatchingAdjustmentReduction,
            source: "Σ over the MA portfolios of the fall in the liabilities when MA′ is added to their discount rate (4.3.3.4)",
            reference: Regulation.SgRbc.MaPrime, note: FactorsNote(package, ["MaPrime."], "the Table 4G parameters"),
            cells: ["MatchingAdjustmentReduction"]);
        var csApplied = new[] { "CreditSpreadRisk", "Component:CreditSpread" };
        // The same note is passed to both branches of the credit spread step.
        var csFormula = FactorsNote(package, ["Market.CreditSpread."], "the credit spread adjustments");
        // When Reproduces accepts MAX(0, losses − reduction) over the two inputs against the
        // reported total, the insurer-level formula is shown. Otherwise the total is listed per
        // portfolio, as happens when portfolios are floored separately. For example, losses of 120
        // and a reduction of 30 give 90 at insurer level.
        string csRef = CanadaExplainerSupport.Reproduces(how, "MAX(0,{0}-{1})", [csAssets, maReduction], b.CreditSpreadRisk)
            ? how.Derive("sg.mkt.cs", "Credit spread risk requirement", b.CreditSpreadRisk, "MAX(0,{0}-{1})", [csAssets, maReduction],
                "Credit spread losses − the reduction for the modified MA, not below zero",
                "Σ over the portfolios of max(0, credit spread losses − the reduction for the modified MA) (Portfolios table)",
                ExplanationFormat.Amount, Regulation.SgRbc.CreditSpread, csApplied, csFormula)
            : ByPortfolio(how, "sg.mkt.cs", "Credit spread risk requirement", b.CreditSpreadRisk, package.Portfolios, p => p.CreditSpread,
                "Credit spread risk requirement, max(0, credit spread losses − the reduction for the modified MA)", Regulation.SgRbc.CreditSpread,
                csApplied, csFormula);
        // A blank CreditSpreadMethod setting means Revaluation, as the source text states.
        how.Text("sg.mkt.cs.method", "Credit spread method", b.CreditSpreadMethod,
            "SGRBC tab, Settings, CreditSpreadMethod (blank = Revaluation)", Regulation.SgRbc.CreditSpread, "", ["CreditSpreadMethod"]);

        // The source text interpolates the applied property factor and the factor for REITs and
        // property funds without look-through.
        var prRef = how.Input("sg.mkt.pr", "Property investment risk requirement", b.PropertyRisk,
            source: $"Σ of the property holdings × {Pc(FactorValue(package, SgRbcFactors.PropertyFactor(factors)))} " +
                         $"(REITs and property funds without look-through × {Pc(FactorValue(package, SgRbcFactors.PropertyFundFactor(factors)))}) × the share counted",
            reference: Regulation.SgRbc.Property, cells: ["PropertyRisk", "Component:Property"]);
        // The currency factor is shown in the source text. The threshold wording gives 10% of the
        // assets for Singapore and 20% for offshore, measured against the home currency.
        var fxRef = how.Input("sg.mkt.fx", "Foreign currency mismatch risk requirement", b.CurrencyRisk,
            source: $"Σ over the insurance fund portfolios of {Pc(FactorValue(package, SgRbcFactors.CurrencyFactor(factors)))} × " +
                         $"max(0, max(Σ net long, Σ net short) − 10% (Singapore) or 20% (offshore) of the assets) against {b.HomeCurrency} (Currency table)",
            reference: Regulation.SgRbc.Currency, note: FactorsNote(package, ["Market.Currency"], "the currency factors"),
            cells: ["CurrencyRisk", "Component:Currency"]);
        // Lists every market scenario row, with "Used" marking the rows that entered the
        // aggregation, such as the dominant interest rate direction.
        if (package.MarketRisks.Count > 0)
        {
            how.Table(new ExplanationTable
            {
                Title = "Market-related scenarios",
                Columns =
                [
                    new ExplanationTableColumn("Fund", ExplanationFormat.Text),
                    new ExplanationTableColumn("Portfolio", ExplanationFormat.Text),
                    new ExplanationTableColumn("Risk", ExplanationFormat.Text),
                    new ExplanationTableColumn("Direction", ExplanationFormat.Text),
                    new ExplanationTableColumn("Asset change", ExplanationFormat.Amount, how.Currency),
                    new ExplanationTableColumn("Liability change", ExplanationFormat.Amount, how.Currency),
                    new ExplanationTableColumn("Loss", ExplanationFormat.Amount, how.Currency),
                    new ExplanationTableColumn("Used", ExplanationFormat.Text)
                ],
                Rows = CanadaExplainerSupport.Rows(package.MarketRisks, r => new object?[]
                {
                    r.Fund, r.Portfolio, r.Risk, r.Direction, r.AssetChange, r.LiabilityChange, r.Loss, r.UsedInAggregation ? "Yes" : "No"
                }),
                Note = "Loss = liability change − asset change, not below zero; the equity row combines the segments (4.3.2.1); the interest rate row used is the " +
                       "dominant scenario of the portfolio's group (4.3.1.5)."
            });
        }

        // Net open positions appear only when some currency position rows exist.
        if (package.CurrencyPositions.Count > 0)
        {
            how.Table(new ExplanationTable
            {
                Title = "Net open currency positions",
                Columns =
                [
                    new ExplanationTableColumn("Fund", ExplanationFormat.Text),
                    new ExplanationTableColumn("Portfolio", ExplanationFormat.Text),
                    new ExplanationTableColumn("Currency", ExplanationFormat.Text),
                    new ExplanationTableColumn("Assets", ExplanationFormat.Amount, how.Currency),
                    new ExplanationTableColumn("Liabilities", ExplanationFormat.Amount, how.Currency),
                    new ExplanationTableColumn("Derivatives", ExplanationFormat.Amount, how.Currency),
                    new ExplanationTableColumn("Net open position", ExplanationFormat.Amount, how.Currency)
                ],
                Rows = CanadaExplainerSupport.Rows(package.CurrencyPositions,
                    c => new object?[] { c.Fund, c.Portfolio, c.Currency, c.Assets, c.Liabilities, c.Derivatives, c.NetOpenPosition }),
                Note = $"Net open position = assets − liabilities + derivative positions in each currency other than {b.HomeCurrency} (4.3.5.4–4.3.5.5)."
            });
        }

        // The five market requirements are added undiversified. The same five references, in the
        // same order, feed MarketAggregate below.
        var mktUndiv = how.Derive("sg.mkt.undiv", "Market-related requirements undiversified", b.MarketRiskUndiversified,
            "{0}+{1}+{2}+{3}+{4}", [eqRef, irRef, csRef, prRef, fxRef],
            "Equity + interest rate mismatch + credit spread + property + foreign currency mismatch",
            "Σ over the portfolios of the five market-related requirements (Portfolios table)", ExplanationFormat.Amount, Regulation.SgRbc.MarketRisk,
            ["MarketRiskUndiversified"]);
        var mktApplied = new[] { "MarketRisk", "Component:Market" };
        // With one portfolio, MarketAggregate shows the correlated combination. It is passed true
        // for any Direction other than "Down", which selects the rates-up correlation case.
        var mktRef = onlyPortfolio is not null
            ? MarketAggregate(how, "sg.mkt.", [eqRef, irRef, csRef, prRef, fxRef], onlyPortfolio.Direction != "Down",
                b.MarketRisk, package, factors, "Σ over the portfolios of √(Σ ρ × M × M) (Portfolios table)", mktApplied)
            : ByPortfolio(how, "sg.mkt.market", "Market-related C2 requirement", b.MarketRisk, package.Portfolios, p => p.Market,
                "Market-related C2 requirement (Table 4C-I or 4C-II by the portfolio's dominant scenario)", Regulation.SgRbc.MarketRisk,
                mktApplied, FactorsNote(package, ["Market.Correlation."], "the Table 4C correlations"));
        // Diversified minus undiversified market requirements, normally zero or negative.
        how.Derive("sg.mkt.diversification", "Diversification within the market-related requirements", b.MarketRisk - b.MarketRiskUndiversified,
            "{0}-{1}", [mktRef, mktUndiv], "Market-related C2 − the five requirements undiversified", "Diversification within the market-related requirements",
            ExplanationFormat.Amount, Regulation.SgRbc.MarketRisk, ["Component:MarketDiversification"]);
        // Closes the market group on the diversified market requirement. The parameter group that
        // follows lists the factors behind it.
        how.GroupResult(mktRef);
        how.Group("Market-related parameters (Tables 4D, 4E, 4F, 4G; 4.3.4, 4.3.5)",
            "The factors the market-related requirements used; each can be replaced on the SGRBC tab (Factor Overrides).");
        // Each row holds a term in years and the applied up and down adjustments. The tuple array
        // is typed as (double, string), so integer terms such as 2 become 2.0.
        var irRows = new List<IReadOnlyList<object?>>();
        foreach (var (term, label) in new[]
                 {
                     (0.25d, "3M"), (0.5, "6M"), (1.0, "1Y"), (2, "2Y"), (3, "3Y"), (4, "4Y"), (5, "5Y"), (6, "6Y"),
                     (7, "7Y"), (8, "8Y"), (9, "9Y"), (10, "10Y"), (11, "11Y"), (12, "12Y"), (13, "13Y"), (14, "14Y"),
                     (15, "15Y"), (16, "16Y"), (17, "17Y"), (18, "18Y"), (19, "19Y"), (20, "20Y")
                 })
        {
            // Used looks up an applied factor by key, for example "Market.InterestRate.Up.5Y". A
            // term is kept when either direction was used; the missing side stays null in its
            // cell.
            var up = Used(package, $"Market.InterestRate.Up.{label}");
            var down = Used(package, $"Market.InterestRate.Down.{label}");
            if (up is not null || down is not null)
                irRows.Add([term, up?.Applied, down?.Applied]);
        }
        // The Table 4E table appears only when at least one term was used. Trim removes the
        // trailing space left when FactorsNote returns empty text.
        if (irRows.Count > 0)
            how.Table(new ExplanationTable
            {
                Title = "Interest rate adjustments (Table 4E)",
                Columns =
                [
                    new ExplanationTableColumn("Term (years)", ExplanationFormat.Number),
                    new ExplanationTableColumn("Upward adjustment", ExplanationFormat.Percent),
                    new ExplanationTableColumn("Downward adjustment", ExplanationFormat.Percent)
                ],
                Rows = irRows,
                Note = "4.3.3.2: the spot risk-free rate at each term moves up or down by the adjustment × the rate (the closest term of the table, 20 years and " +
                       $"above at the 20-year value), each move at most 200 bp; a rate at or below zero is not moved (model assumption); supplied AdverseUp / " +
                       $"AdverseDown curves replace the adjustments. {FactorsNote(package, ["Market.InterestRate."], "the Table 4E adjustments")}".Trim()
            });
        // The cap on each rate move is a separate factor key.
        OptionalFactor(how, "sg.par.ir.cap", "Interest rate: largest move", package, "Market.InterestRate.MaximumShift", Regulation.SgRbc.InterestRate, ExplanationFormat.Percent);
        // Collects the remaining market-related factors by key prefix, using ordinal matching, for
        // one combined table.
        var marketUsed = package.Factors.Where(f => f.FactorKey.StartsWith("Market.Equity", StringComparison.Ordinal) ||
                                                     f.FactorKey.StartsWith("Market.CreditSpread.", StringComparison.Ordinal) ||
                                                     f.FactorKey.StartsWith("Market.Property", StringComparison.Ordinal) ||
                                                     f.FactorKey.StartsWith("Market.Cis.", StringComparison.Ordinal) ||
                                                     f.FactorKey.StartsWith("Market.Currency", StringComparison.Ordinal) ||
                                                     f.FactorKey.StartsWith("Cca.", StringComparison.Ordinal) ||
                                                     f.FactorKey.StartsWith("MaPrime.", StringComparison.Ordinal)).ToList();
        // The table is skipped when none of these factors were applied.
        if (marketUsed.Count > 0)
        {
            how.Table(new ExplanationTable
            {
                Title = "Equity, credit spread, property and currency factors used",
                Columns =
                [
                    new ExplanationTableColumn("Factor", ExplanationFormat.Text),
                    new ExplanationTableColumn("Value", ExplanationFormat.Number),
                    new ExplanationTableColumn("Citation", ExplanationFormat.Text)
                ],
                Rows = CanadaExplainerSupport.Rows(marketUsed, f => new object?[] { f.FactorKey, f.Applied, f.Citation }),
                Note = "Credit spread adjustments and CCA thresholds are decimals (0.0105 = 105 bp); the Factors used page lists every factor with its source."
            });
        }

        // ------------------------------------------------------------------------------ C2 (4.3.6, 4.3.7)
        how.Group("C2 — counterparty default and miscellaneous (4.3.6–4.3.7)",
            "Exposures × the Table 4H charge of the counterparty risk class, summed with no diversification; 8% of the assets no other requirement charges " +
            "and 100% of non-standard instruments.");
        // Computed here from the asset rows: default loss times the counted share, summed over all
        // assets.
        var assetsCharge = how.Input("sg.cp.assets", "Deposits, loans, recoverables, premiums, receivables and securitisations",
            package.Assets.Sum(a => a.DefaultLoss * a.C2Share), source: "Σ of the Assets rows' exposure × the class charge (× the time discount factor) × the share counted",
            reference: Regulation.SgRbc.Counterparty);
        // The derivatives charge is summed over the derivative rows' DefaultCharge.
        var derivativesCharge = how.Input("sg.cp.derivatives", "Derivatives",
            package.Derivatives.Sum(d => d.DefaultCharge),
            source: "Σ of the credit equivalent amounts after collateral × the class charge; none for exchange-traded and centrally cleared contracts",
            reference: Regulation.SgRbc.DerivativeCounterparty);
        // The securities financing charge is summed in the same way over the transaction rows.
        var sftCharge = how.Input("sg.cp.sfts", "Securities financing trades", package.SecuritiesFinancingTransactions.Sum(t => t.DefaultCharge),
            source: "Σ of (gross exposure − acceptable collateral) × the class charge", reference: Regulation.SgRbc.Counterparty);
        // These operands go into the counterparty sum in order. A fourth is appended only for a
        // positive OtherCounterpartyExposure item.
        var cpCharges = new List<string> { assetsCharge, derivativesCharge, sftCharge };
        // A missing, zero or negative OtherCounterpartyExposure adds no step.
        var other = inputs.Item("OtherCounterpartyExposure");
        if (other.HasValue && other.Value > 0)
        {
            var cls = inputs.Item("OtherCounterpartyClass");
            // A class from 1 to 7 is rounded and mapped to LongTermClasses[class − 1]; anything
            // else, including blank, is treated as "Unrated". Math.Round rounds half to even, so
            // 2.5 selects index 1 and 3.4 selects index 2.
            var qs = cls is >= 1 and <= 7 ? SgRbcItemCatalog.LongTermClasses[(int)Math.Round(cls.Value) - 1] : "Unrated";
            // The exposure amount, as entered on the SGRBC tab.
            var exp = how.Input("sg.cp.other.exposure", "Other counterparty exposures", other.Value, source: "SGRBC tab, Items, OtherCounterpartyExposure",
                reference: Regulation.SgRbc.Counterparty);
            // The label adds "unrated when blank" only when the class item is missing.
            var day = Factor(how, "sg.cp.other.factor", $"Charge of {ClassText(qs)} (OtherCounterpartyClass{(cls.HasValue ? string.Empty : ", unrated when blank")})",
                package, SgRbcFactors.DefaultFactor(factors, qs), Regulation.SgRbc.Counterparty);
            // The charge is exposure × class factor. For example, 1,000 × 0.02 gives 20.
            cpCharges.Add(how.Derive("sg.cp.other", "Other counterparty exposures charge", other.Value * FactorValue(package, SgRbcFactors.DefaultFactor(factors, qs)),
                "{0}*{1}", [exp, day], "Exposure × class charge", "Other counterparty exposures charge", ExplanationFormat.Amount,
                Regulation.SgRbc.Counterparty));
        }

        // Plus builds a sum over however many charges were collected, three or four. There is no
        // diversification between the charges.
        var cpRef = how.Derive("sg.cp", "Counterparty default risk requirement", b.CounterpartyRisk,
            CanadaExplainerSupport.Plus(cpCharges.Count), cpCharges, "Sum of the exposures' charges (no diversification)",
            "Σ over the portfolios of the counterparty default charges (Portfolios table)", ExplanationFormat.Amount, Regulation.SgRbc.Counterparty,
            ["CounterpartyRisk", "Component:Counterparty"],
            FactorsNote(package, ["Counterparty."], "the class charges and the credit exposure factors"));

        // -------------------------------------------------------------------------------- C2 miscellaneous
        var miscRef = how.Input("sg.misc", "Miscellaneous risk requirement", b.MiscellaneousRisk,
            source: $"Σ of the assets' miscellaneous losses × the share counted: {Pc(FactorValue(package, SgRbcFactors.MiscellaneousFactor(factors)))} of " +
                         $"the other assets (× the time discount factor), {Pc(FactorValue(package, SgRbcFactors.NonStandardFactor(factors)))} of non-standard " +
                         "instruments, the rest of a fund's look-through",
            reference: Regulation.SgRbc.Miscellaneous, cells: ["MiscellaneousRisk", "Component:Miscellaneous"]);
        // Introduces the per-portfolio C2 combination described in the group text.
        how.Group("C2 requirement (4.3.1.1)", "Each portfolio: C2 misc + √(C2 market² + C2 default² + 2 × 0.5 × C2 market × C2 default); summed over the portfolios.");
        // These are the cells the C2 step fills in either branch.
        var c2Applied = new[] { "C2", "Component:C2", "Component:TrrC2" };
        // With one portfolio, C2Aggregate shows the working from the miscellaneous, market and
        // counterparty references; otherwise the per-portfolio C2 figures are listed.
        var c2Ref = onlyPortfolio is not null
            ? C2Aggregate(how, "sg.c2.", miscRef, mktRef, cpRef, b.C2, package, factors, "Σ over the portfolios of the C2 requirement (Portfolios table)", c2Applied)
            : ByPortfolio(how, "sg.c2", "C2 requirement", b.C2, package.Portfolios, p => p.C2,
                "C2 requirement, C2 misc + √(C2 market² + C2 default² + 2 × 0.5 × C2 market × C2 default)", Regulation.SgRbc.C2, c2Applied);
        // Closes the C2 group on the C2 requirement.
        how.GroupResult(c2Ref);

        // --------------------------------------------------------------------------------- 4.1 aggregation
        how.Group("Total risk requirement (4.1.2–4.1.5, 4.4)",
            $"Each portfolio √(C1² + C2²); each adjusted fund the sum over its portfolios plus its operational risk requirement (at most 10% of that sum); the insurer " +
            $"the sum over the funds{(b.IncorporatedInSingapore ? " and the rows outside the insurance funds." : " (the rows outside the insurance funds are not counted for an insurer incorporated outside Singapore).")}");
        // True when every fund counts in the company TRR. Only then does the insurer C1 + C2 equal
        // the sum of the C1 and C2 steps above, which cover all portfolios.
        var allFundsIncluded = package.Funds.Count == included.Count;
        // If some fund is excluded, the undiversified figure is listed only over portfolios whose
        // fund is included. For example, with three funds of which two are included, the third
        // fund's portfolios drop out.
        var undivC12 = allFundsIncluded
            ? how.Derive("sg.trr.undiv", "C1 + C2 undiversified", b.C1C2Undiversified, "{0}+{1}", [c1Ref, c2Ref],
                "C1 + C2", "Σ over the portfolios in the TRR of C1 + C2", ExplanationFormat.Amount, Regulation.SgRbc.Portfolios,
                ["C1C2Undiversified"])
            : ByPortfolio(how, "sg.trr.undiv", "C1 + C2 undiversified", b.C1C2Undiversified,
                package.Portfolios.Where(p => included.Any(f => f.Fund == p.Fund)), p => p.C1 + p.C2, "C1 + C2", Regulation.SgRbc.Portfolios,
                ["C1C2Undiversified"]);
        // The √(C1² + C2²) formula is shown only for one portfolio with all funds included.
        // Otherwise each included fund's diversified figure is listed.
        var divC12 = onlyPortfolio is not null && allFundsIncluded
            ? how.Derive("sg.trr.div", "Diversified C1 and C2", b.C1C2Diversified,
                "SQRT(MAX(0,{0})^2+MAX(0,{1})^2)", [c1Ref, c2Ref],
                "√(C1² + C2²) (4.1.2)", "Σ over the portfolios of √(C1² + C2²) (Portfolios table)", ExplanationFormat.Amount, Regulation.SgRbc.Portfolios,
                ["C1C2Diversified"])
            : ByFund(how, "sg.trr.div", "Diversified C1 and C2", b.C1C2Diversified, included, f => f.DiversifiedC1C2,
                "Σ over the fund's portfolios of √(C1² + C2²)", Regulation.SgRbc.Portfolios, ["C1C2Diversified"]);
        // Diversified minus undiversified C1 and C2, normally zero or negative.
        how.Derive("sg.trr.diversification", "Diversification between C1 and C2", b.C1C2Diversified - b.C1C2Undiversified,
            "{0}-{1}", [divC12, undivC12], "Diversified C1 and C2 − C1 + C2", "Diversification between C1 and C2", ExplanationFormat.Amount,
            Regulation.SgRbc.Portfolios, ["Component:TrrDiversification"]);
        // These are the cells the operational risk step fills in either branch.
        var oprApplied = new[] { "OperationalRisk", "Component:TrrOperational" };
        string oprRef;
        // With one included fund, OperationalSteps shows the working, using divC12 as the base of
        // the 10% cap. Several included funds are listed one by one.
        if (included.Count == 1)
        {
            oprRef = OperationalSteps(how, "sg.op.", included[0], divC12, package, factors, inputs, null, null, oprApplied);
        }
        else
        {
            oprRef = ByFund(how, "sg.op", "Operational risk requirement", b.OperationalRisk, included, f => f.OperationalRisk,
                "min(the 4.4.3 formula, 10% of the diversified C1 and C2), not below zero", Regulation.SgRbc.Operational, oprApplied,
                FactorsNote(package, ["Operational."], "the operational risk factors"));
        }
        // Reports whether the cap bit in at least one fund, as the summary flag states.
        how.Text("sg.op.capped", "Operational risk capped", YesNo(b.OperationalRiskCapped),
            b.OperationalRiskCapped ? "The cap of 10% of the diversified C1 and C2 applies in at least one fund"
                : "The 4.4.3 formula is below the cap in every fund", Regulation.SgRbc.Operational, "", ["OperationalRiskCapped"]);
        // The TRR step fills these cells, including the display cell.
        var trrApplied = new[] { "TotalRiskRequirement", "DisplayTrr", "Component:Trr" };
        // With one included fund, the TRR is the diversified C1 and C2 plus operational risk.
        // Otherwise the included funds' TRRs are listed.
        var trrRef = included.Count == 1
            ? how.Derive("sg.trr", "Total risk requirement (PCR)", b.TotalRiskRequirement, "{0}+{1}", [divC12, oprRef],
                "Diversified C1 and C2 + operational risk (4.1.4)", "Σ over the funds of the TRR (Funds table)", ExplanationFormat.Amount, Regulation.SgRbc.Trr,
                trrApplied)
            : ByFund(how, "sg.trr", "Total risk requirement (PCR)", b.TotalRiskRequirement, included, f => f.Trr,
                "TRR (Σ over the portfolios of √(C1² + C2²) + operational risk)", Regulation.SgRbc.Trr, trrApplied);
        // Lists only the included participating funds. Its reference is subtracted just below to
        // give the base of the CET1 and Tier 1 ratios.
        var parFundTrr = ByFund(how, "sg.trr.par", "TRR of the participating funds", b.ParticipatingFundTrr,
            included.Where(f => f.IsParticipating), f => f.Trr, "TRR", Regulation.SgRbc.CapitalRatios, ["ParticipatingFundTrr"]);
        // TRR excluding participating funds. It is the denominator of both capital ratios further
        // down.
        var trrExcParticipating = how.Derive("sg.trr.expar", "TRR excluding the participating funds", b.TrrExcludingParticipating,
            "{0}-{1}", [trrRef, parFundTrr], "TRR − the TRR of the participating funds (the base of the CET1 and Tier 1 ratios, 5.7)",
            "TRR excluding the participating funds", ExplanationFormat.Amount, Regulation.SgRbc.CapitalRatios, ["TrrExcludingParticipating"]);
        // MCR = the applied share factor × TRR. For example, 0.5 × 200 gives 100.
        how.Derive("sg.mcr", "Minimum capital requirement (MCR)", b.MinimumCapitalRequirement, "{0}*{1}",
            [Factor(how, "sg.mcr.share", "MCR share of the PCR", package, SgRbcFactors.MinimumCapitalShare(factors), Regulation.SgRbc.Mcr), trrRef],
            "50% of the PCR (2.2.1(b))", "Minimum capital requirement", ExplanationFormat.Amount, Regulation.SgRbc.Mcr, ["MinimumCapitalRequirement", "Component:Mcr"]);
        // The minimum in Singapore dollars is shown as a plain number. The next step reports the
        // summary's reporting-currency amount against it.
        var minSgdRef = Factor(how, "sg.min.sgd", "Minimum financial resources (S$)", package, SgRbcFactors.MinimumFinancialResourcesSgd(factors), Regulation.SgRbc.MinimumFinancialResources, ExplanationFormat.Number);
        how.Derive("sg.min", "Minimum financial resources", b.MinimumFinancialResources, "{0}", [minSgdRef],
            "$5 million", $"$5 million converted at the run's SGD rate to {ctx.ReportingCurrency}", ExplanationFormat.Amount,
            Regulation.SgRbc.MinimumFinancialResources, ["MinimumFinancialResources", "Component:MinimumFr"]);
        // Closes the TRR group on the TRR.
        how.GroupResult(trrRef);

        // ------------------------------------------------------------------------- illiquidity premium
        how.Group("Valuation of the policy liabilities (Section 3, regulations 19–20)", b.ValuationBasis);
        // States where the illiquidity premium came from.
        how.Text("sg.val.ip.source", "Illiquidity premium", b.IlliquidityPremiumSource,
            "SGRBC tab, IlliquidityPremium and IpCorporateDebtWeight, else Appendix 3G", Regulation.SgRbc.IlliquidityPremium, "", ["IlliquidityPremiumSource"]);
        // The source text depends on whether the IlliquidityPremium item is present.
        how.Input("sg.val.ip", "Illiquidity premium for corporate debt", b.IlliquidityPremium, ExplanationFormat.Percent,
            source: inputs.Item("IlliquidityPremium") is null ? "Appendix 3G paragraph 3, by the valuation date" : "SGRBC tab, Items, IlliquidityPremium",
            reference: Regulation.SgRbc.IlliquidityPremium, note: FactorsNote(package, ["Ip."], "the IP parameters"),
            cells: ["IlliquidityPremium"]);

        // ------------------------------------------------------------------- financial resources (Appendix 5E)
        how.Group("Financial resources (Section 5, Appendix 5E)",
            "From the net assets of the shared valuation to the surpluses of the insurance funds (policy liabilities net of reinsurance with the PAD), then " +
            "Tier 1, CET1, Tier 2 and the regulatory adjustment.");
        // The surplus lines are gathered in display order. Line reads each one as the calculation
        // signed it, so the surplus below is a plain sum of them.
        var capLines = new List<string>
        {
            Line("NetAssets", "Net assets of the shared valuation", "Assets with the reinsurers' share of the best estimates, less the risk-free best estimate (gross), other, derivative and financing liabilities", ["NetAssets"]),
            Line("ReinsurersShare", "Add: reinsurers' share less the shared one", "Best estimate × ceded share less the shared one",
                ["ReinsurersShareAdded"], Regulation.SgRbc.PolicyLiabilities)
        };
        // Stays null unless the calculation wrote a PrescribedCurve line. It also selects the
        // valuation adjustment formula later.
        string? curveRef = null;
        if (package.CapitalLines.Any(l => l.LineId == "PrescribedCurve"))
        {
            // The reference is both added to the list and kept, because the valuation adjustment
            // step needs it.
            capLines.Add(curveRef = Line("PrescribedCurve", "Less: policy liabilities on the prescribed curve", "Net best estimates on the SGRBC curve less the shared values", null, Regulation.SgRbc.RiskFreeCurve));
        }

        // The PAD, premium and adjustment references are kept separately because the derivations
        // below negate them.
        var padRef = Line("Pad", "Less: provision for adverse deviation", "Regulation 20(1); general business at 75% sufficiency", null, Regulation.SgRbc.Pad);
        capLines.Add(padRef);
        var premLiaRef = Line("PremiumLiability", "Less: premium liabilities above the URR", "Unearned premium reserve above the unexpired risk reserve", null, Regulation.SgRbc.PremiumLiability);
        capLines.Add(premLiaRef);
        var adjRef = Line("ValuationAdjustment", "Less: valuation adjustment", "SGRBC tab, Items, ValuationAdjustment", null, Regulation.SgRbc.PolicyLiabilities);
        capLines.Add(adjRef);
        // The OutsideFunds line exists only when the calculation wrote it. Its label ties it to an
        // insurer incorporated outside Singapore.
        if (package.CapitalLines.Any(l => l.LineId == "OutsideFunds"))
        {
            capLines.Add(Line("OutsideFunds", "Less: outside the insurance funds (not counted)", "An insurer incorporated outside Singapore (5.2(c))", null, Regulation.SgRbc.Tier1));
        }

        // The formula negates the line, so a PAD line of −40 shows as a PAD of 40.
        how.Derive("sg.fr.pad", "Provision for adverse deviation", b.Pad, "-{0}", [padRef],
            "The PAD of the policy liabilities (net of reinsurance)", "Σ of the blocks' PAD", ExplanationFormat.Amount, Regulation.SgRbc.Pad, ["Pad"]);
        // Likewise shows the premium liability excess as a positive amount from its negative line.
        how.Derive("sg.fr.premium", "Premium liabilities above the URR", b.PremiumLiabilityExcess, "-{0}", [premLiaRef],
            "Σ over the premium liability rows of the unearned premium reserve above the unexpired risk reserve", "Premium liabilities above the URR",
            ExplanationFormat.Amount, Regulation.SgRbc.PremiumLiability, ["PremiumLiabilityExcess"]);
        // When a prescribed-curve line exists, the valuation adjustment includes both it and the
        // item line, negated together.
        if (curveRef is not null)
        {
            how.Derive("sg.fr.valuation", "Valuation adjustment", b.ValuationAdjustment, "-({0}+{1})", [adjRef, curveRef],
                "ValuationAdjustment item + the change from the prescribed curve", "Valuation adjustment", ExplanationFormat.Amount,
                Regulation.SgRbc.PolicyLiabilities, ["ValuationAdjustment"]);
        }
        else
        {
            // Without a prescribed-curve line, only the item line is negated.
            how.Derive("sg.fr.valuation", "Valuation adjustment", b.ValuationAdjustment, "-{0}", [adjRef],
                "The ValuationAdjustment item (shared valuation basis)", "Valuation adjustment", ExplanationFormat.Amount, Regulation.SgRbc.PolicyLiabilities,
                ["ValuationAdjustment"]);
        }

        var surplusLine = package.CapitalLines.FirstOrDefault(l => l.LineId == "Surplus");
        // The surplus is the sum of five, six or seven capital lines, depending on whether the
        // prescribed-curve and outside-funds lines exist.
        var surplusRef = how.Derive("sg.fr.surplus", "Surplus of the insurance funds and capital outside them", b.SurplusBeforeAdjustments,
            CanadaExplainerSupport.Plus(capLines.Count), capLines, "Net assets + reinsurers' share − prescribed curve change − PAD − premium liabilities above the URR − valuation adjustment",
            "Σ of the surpluses of the funds in the TRR (Funds table)", ExplanationFormat.Amount, Regulation.SgRbc.Tier1,
            ["SurplusBeforeAdjustments", "Capital:Surplus"]);
        // The AT1 reference is used twice: added into Tier 1 and subtracted again for CET1.
        var at1Ref = Line("AdditionalTier1", "Add: Additional Tier 1 instruments", "SGRBC tab, AdditionalTier1Instruments", ["AdditionalTier1"], Regulation.SgRbc.Cet1);
        // The source text changes depending on whether any asset row has the reinsurers' share
        // category.
        var reinsAdjRef = how.Input("sg.fr.ra", "Reinsurance adjustment", b.ReinsuranceAdjustment,
            source: package.Assets.Any(a => a.Category == "Reinsurers' share of policy liabilities")
                ? "Σ of the reinsurers' share Assets rows × the Table 4H charge of their class, at most the share, less any ReinsuranceCollateral"
                : "Σ of the blocks' reinsurers' share × the Table 4H charge of SGRBC_ReinsurerClass (else the ReinsurerClass item, else unrated), at most the share, less any ReinsuranceCollateral",
            reference: Regulation.SgRbc.ReinsuranceAdjustment, cells: ["ReinsuranceAdjustment"]);
        // These three derivations turn the positive adjustments into negative deductions, so Tier
        // 1 can add them.
        var reinsAdj = how.Derive("sg.cap.ReinsuranceAdjustment", "Less: reinsurance adjustment", -b.ReinsuranceAdjustment, "-{0}", [reinsAdjRef],
            "The adjustment as a deduction", "Reinsurance adjustment", ExplanationFormat.Amount, Regulation.SgRbc.ReinsuranceAdjustment,
            ["Capital:ReinsuranceAdjustment"]);
        // The source text lists the items that make up the financial resource adjustment, less the
        // contingency reserve relief.
        var finResRef = how.Input("sg.fr.fra", "Financial resource adjustment", b.FinancialResourceAdjustment,
            source: "Deducted assets and related corporation exposures of each fund (Assets rows) + the SGRBC tab items DeferredTaxAssets, IntangibleAssets, " +
                         "ChargedAssets, CreditEnhancementSecurities, RelatedCorporationEquity and OtherFinancialResourceAdjustments − min(50% of " +
                         "ContingencyReserves, 50% of the fund's C1)",
            reference: Regulation.SgRbc.FinancialResourceAdjustment, cells: ["FinancialResourceAdjustment"]);
        var finRes = how.Derive("sg.cap.FinancialResourceAdjustment", "Less: financial resource adjustment", -b.FinancialResourceAdjustment, "-{0}", [finResRef],
            "The adjustment as a deduction", "Financial resource adjustment", ExplanationFormat.Amount, Regulation.SgRbc.FinancialResourceAdjustment,
            ["Capital:FinancialResourceAdjustment"]);
        // The concentration source text starts with the summary's basis and points to the
        // concentration table.
        var concRef = how.Input("sg.fr.aca", "Adjustment for asset concentration", b.AssetConcentrationAdjustment,
            source: $"{b.AssetConcentrationSource} (Concentration table)", reference: Regulation.SgRbc.AssetConcentration,
            note: FactorsNote(package, ["Concentration."], "the concentration limits"), cells: ["AssetConcentrationAdjustment"]);
        var conc = how.Derive("sg.cap.AssetConcentration", "Less: adjustment for asset concentration", -b.AssetConcentrationAdjustment, "-{0}", [concRef],
            "The adjustment as a deduction", "Adjustment for asset concentration", ExplanationFormat.Amount, Regulation.SgRbc.AssetConcentration,
            ["Capital:AssetConcentration"]);
        how.Text("sg.fr.aca.source", "Asset concentration basis", b.AssetConcentrationSource,
            "Tables 2-I and 2-II, or the AssetConcentrationAdjustment item", Regulation.SgRbc.AssetConcentration, "", ["AssetConcentrationSource"]);
        // Lists each exceeded concentration limit by fund, only when at least one exists.
        if (package.Concentrations.Count > 0)
        {
            how.Table(new ExplanationTable
            {
                Title = "Concentration limits exceeded",
                Columns =
                [
                    new ExplanationTableColumn("Fund", ExplanationFormat.Text),
                    new ExplanationTableColumn("Limit", ExplanationFormat.Text),
                    new ExplanationTableColumn("Subject", ExplanationFormat.Text),
                    new ExplanationTableColumn("Limit amount", ExplanationFormat.Amount, how.Currency),
                    new ExplanationTableColumn("Exposure", ExplanationFormat.Amount, how.Currency),
                    new ExplanationTableColumn("Excess", ExplanationFormat.Amount, how.Currency)
                ],
                Rows = CanadaExplainerSupport.Rows(package.Concentrations, c => new object?[] { c.Fund, c.Limit, c.Subject, c.LimitAmount, c.Exposure, c.Excess }),
                Note = "Each limit is a share of the fund's assets less the reinsurers' share, at least $5 million (paragraph 17B); an asset over several " +
                       "limits counts once, at its largest excess."
            });
        }

        // Tier 1 adds the surplus, AT1 and three negative deductions. For example, 500 + 50 − 20 −
        // 30 − 10 gives 490.
        var tier1Ref = how.Derive("sg.fr.tier1", "Tier 1 capital", b.Tier1, "{0}+{1}+{2}+{3}+{4}", [surplusRef, at1Ref, reinsAdj, finRes, conc],
            "Surplus + AT1 − reinsurance adjustment − financial resource adjustment − adjustment for asset concentration (5.2)",
            "Tier 1 capital", ExplanationFormat.Amount, Regulation.SgRbc.Tier1, ["Tier1", "Capital:Tier1"]);
        // CET1 removes AT1 again. In the example above, 490 − 50 gives 440.
        var cet1Ref = how.Derive("sg.fr.cet1", "CET1 capital", b.Cet1, "{0}-{1}", [tier1Ref, at1Ref],
            "Tier 1 − Additional Tier 1 (5.6)", "CET1 capital", ExplanationFormat.Amount, Regulation.SgRbc.Cet1, ["Cet1", "Capital:Cet1"]);
        // Tier 2 is read as the calculation wrote it. The source wording changes for an insurer
        // incorporated outside Singapore.
        var tier2Ref = Line("Tier2", "Tier 2 capital", b.IncorporatedInSingapore ? "SGRBC tab, Tier2Instruments" : "Not for an insurer incorporated outside Singapore", ["Tier2"], Regulation.SgRbc.Tier2);
        var ngbRef = Line("NgbAllowance", "Allowance for provision for non-guaranteed benefits", "Appendix 5E B", ["NonGuaranteedBenefitsAllowance"], Regulation.SgRbc.NgbAllowance);
        var negRef = Line("NegativeReserves", "Allowance for negative reserves", "Appendix 5E C", ["NegativeReserveAllowance"], Regulation.SgRbc.NegativeReserves);
        // The regulatory adjustment is the sum of the two allowance lines.
        var raRef = how.Derive("sg.fr.regulatory", "Regulatory adjustment", b.RegulatoryAdjustment, "{0}+{1}", [ngbRef, negRef],
            "Allowance for non-guaranteed benefits + allowance for negative reserves (Appendix 5E A)", "Regulatory adjustment", ExplanationFormat.Amount,
            Regulation.SgRbc.RegulatoryAdjustment, ["RegulatoryAdjustment"]);
        // Financial resources = Tier 1 + Tier 2 + regulatory adjustment. It is the numerator of
        // the CAR and the figure the tests compare.
        var frRef = how.Derive("sg.fr", "Financial resources", b.FinancialResources, "{0}+{1}+{2}", [tier1Ref, tier2Ref, raRef],
            "Tier 1 + Tier 2 + regulatory adjustment (5.1(b))", "Financial resources", ExplanationFormat.Amount, Regulation.SgRbc.FinancialResources,
            ["FinancialResources", "DisplayFinancialResources", "Capital:FinancialResources"]);
        // Closes the financial resources group on the total.
        how.GroupResult(frRef);

        // ------------------------------------------------------------ capital adequacy, solvency and intervention
        how.Group("Capital adequacy, fund solvency and the supervisory intervention levels (Section 2; regulation 4)",
            "The financial resources must be at least the TRR (CAR ≥ 100%, the PCR) and $5 million, each fund solvency ratio at least 100%, and the CET1 " +
            "and Tier 1 ratios at least 60% and 80%; the MCR is 50% of the PCR.");
        // A null CAR, which happens when the TRR is zero, gives a not-applicable step. carRef is
        // still a valid reference for the group result.
        var carRef = b.CapitalAdequacyRatio is not null
            ? how.Derive("sg.car", "Capital adequacy ratio (CAR)", b.CapitalAdequacyRatio.Value, "{0}/{1}", [frRef, trrRef],
                "Financial resources ÷ TRR (2.1.2)", "Financial resources ÷ TRR", ExplanationFormat.Ratio, Regulation.SgRbc.Car,
                ["CapitalAdequacyRatio", "CapitalAdequacyRatioDisplay"])
            : how.NotApplicable("sg.car", "Capital adequacy ratio (CAR)", "The TRR is zero.", ExplanationFormat.Ratio, Regulation.SgRbc.Car,
                ["CapitalAdequacyRatio", "CapitalAdequacyRatioDisplay"]);
        // A null CET1 ratio is explained by incorporation when the insurer is outside Singapore,
        // and by a zero TRR excluding participating funds otherwise.
        if (b.Cet1Ratio is not null)
        {
            how.Derive("sg.cet1ratio", "CET1 capital ratio", b.Cet1Ratio.Value, "{0}/{1}", [cet1Ref, trrExcParticipating],
                "CET1 ÷ TRR excluding the participating funds (5.7(a))", "CET1 ÷ TRR excluding the participating funds", ExplanationFormat.Ratio,
                Regulation.SgRbc.CapitalRatios, ["Cet1Ratio", "Cet1RatioDisplay"]);
        }
        else
        {
            how.NotApplicable("sg.cet1ratio", "CET1 capital ratio", b.IncorporatedInSingapore
                    ? "The TRR excluding the participating funds is zero."
                    : "The CET1 ratio applies to an insurer incorporated in Singapore only (5.7(a)).",
                ExplanationFormat.Ratio, Regulation.SgRbc.CapitalRatios, ["Cet1Ratio", "Cet1RatioDisplay"]);
        }
        // The Tier 1 ratio has only the zero-denominator explanation.
        if (b.Tier1Ratio is not null)
        {
            how.Derive("sg.tier1ratio", "Tier 1 capital ratio", b.Tier1Ratio.Value, "{0}/{1}", [tier1Ref, trrExcParticipating],
                "Tier 1 ÷ TRR excluding the participating funds (5.7(b))", "Tier 1 ÷ TRR excluding the participating funds", ExplanationFormat.Ratio,
                Regulation.SgRbc.CapitalRatios, ["Tier1Ratio", "Tier1RatioDisplay"]);
        }
        else
        {
            how.NotApplicable("sg.tier1ratio", "Tier 1 capital ratio", "The TRR excluding the participating funds is zero.",
                ExplanationFormat.Ratio, Regulation.SgRbc.CapitalRatios, ["Tier1Ratio", "Tier1RatioDisplay"]);
        }
        // The two minimum ratios are shown as applied factors. Their references are not used in
        // any formula.
        Factor(how, "sg.cet1ratio.min", "Minimum CET1 capital ratio", package, SgRbcFactors.Cet1RatioMinimum(factors), Regulation.SgRbc.CapitalRatios);
        Factor(how, "sg.tier1ratio.min", "Minimum Tier 1 capital ratio", package, SgRbcFactors.Tier1RatioMinimum(factors), Regulation.SgRbc.CapitalRatios);
        // Financial resources − TRR, which is negative when the CAR is below 100%.
        how.Derive("sg.surplus", "Surplus over the TRR", b.Surplus, "{0}-{1}", [frRef, trrRef], "Financial resources − TRR",
            "Surplus over the TRR", ExplanationFormat.Amount, Regulation.SgRbc.Car, ["Surplus"]);
        // Each test shows MetText of the summary flag. Its source text shows the figures compared,
        // formatted by CanadaExplainerSupport.Amount.
        how.Text("sg.test.pcr", "Capital adequacy requirement at the PCR", MetText(b.MeetsPcr),
            $"Financial resources {CanadaExplainerSupport.Amount(b.FinancialResources)} against the TRR {CanadaExplainerSupport.Amount(b.TotalRiskRequirement)} " +
            "and $5 million, the CET1 and Tier 1 ratios and every fund solvency ratio (2.2.2)", Regulation.SgRbc.Car, "", ["MeetsPcr"]);
        // The covering capital named in the text depends on whether the insurer is incorporated in
        // Singapore.
        how.Text("sg.test.mcr", "Capital adequacy requirement at the MCR", MetText(b.MeetsMcr),
            $"Financial resources {CanadaExplainerSupport.Amount(b.FinancialResources)} against the MCR {CanadaExplainerSupport.Amount(b.MinimumCapitalRequirement)}, " +
            $"each fund solvency ratio at least 50% and the MCR excluding the participating funds covered by {(b.IncorporatedInSingapore ? "CET1" : "the fund surpluses less the adjustments")} (2.2.3)", Regulation.SgRbc.Mcr, "", ["MeetsMcr"]);
        how.Text("sg.test.min", "Financial resources at least $5 million", MetText(b.MeetsMinimumFinancialResources),
            $"Financial resources {CanadaExplainerSupport.Amount(b.FinancialResources)} against {CanadaExplainerSupport.Amount(b.MinimumFinancialResources)}",
            Regulation.SgRbc.MinimumFinancialResources, "", ["MeetsMinimumFinancialResources"]);
        // The CET1 test text shows the ratio only for an insurer incorporated in Singapore.
        how.Text("sg.test.cet1", "CET1 ratio at least 60%", MetText(b.MeetsCet1Ratio),
            b.IncorporatedInSingapore ? $"CET1 ratio {b.Cet1RatioDisplay}" : "Not required for an insurer incorporated outside Singapore",
            Regulation.SgRbc.CapitalRatios, "", ["MeetsCet1Ratio"]);
        how.Text("sg.test.tier1", "Tier 1 ratio at least 80%", MetText(b.MeetsTier1Ratio), $"Tier 1 ratio {b.Tier1RatioDisplay}",
            Regulation.SgRbc.CapitalRatios, "", ["MeetsTier1Ratio"]);
        // Joins each included fund's name and solvency ratio with "; ". When no fund is included
        // the join is empty, and the text becomes "No fund with a TRR".
        how.Text("sg.test.funds", "Every fund solvency ratio at least 100%", MetText(b.FundsMeetPcr),
            string.Join("; ", package.Funds.Where(f => f.InCompanyTrr).Select(f => $"{f.Fund} {f.FundSolvencyRatioDisplay}")) is { Length: > 0 } funds ? funds : "No fund with a TRR",
            Regulation.SgRbc.FundSolvency, "", ["FundsMeetPcr"]);
        // The intervention level text comes straight from the summary.
        how.Text("sg.ladder", "Supervisory intervention level", b.InterventionLevel, "Below the MCR, below the PCR, or at or above the PCR",
            Regulation.SgRbc.Intervention, "", ["InterventionLevel"]);
        how.Text("sg.assessment", "Assessment", b.ComplianceAssessment, "The tests above (Section 2)", Regulation.SgRbc.Car, "", ["ComplianceAssessment"]);
        // Closes the group on the CAR, or on its not-applicable step.
        how.GroupResult(carRef);

        // The reconciliation status is both the group description and a text step.
        how.Group("Reconciliation to the filed return", b.ReconciliationStatus);
        how.Text("sg.rec.status", "Reconciliation", b.ReconciliationStatus, "The filed figures on the SGRBC tab against the calculation", null, "", ["ReconciliationStatus"]);
        // Each filed figure becomes an input when present and a not-applicable step when absent.
        if (b.ExpectedTrr is not null)
            how.Input("sg.rec.trr", "Filed TRR", b.ExpectedTrr.Value, source: "SGRBC tab, Items, ExpectedTrr", cells: ["ExpectedTrr"]);
        else how.NotApplicable("sg.rec.trr", "Filed TRR", "No ExpectedTrr on the SGRBC tab.", ExplanationFormat.Amount, cells: ["ExpectedTrr"]);
        if (b.ExpectedFinancialResources is not null)
            how.Input("sg.rec.fr", "Filed financial resources", b.ExpectedFinancialResources.Value, source: "SGRBC tab, Items, ExpectedFinancialResources", cells: ["ExpectedFinancialResources"]);
        else how.NotApplicable("sg.rec.fr", "Filed financial resources", "No ExpectedFinancialResources on the SGRBC tab.", ExplanationFormat.Amount, cells: ["ExpectedFinancialResources"]);
        if (b.ExpectedCar is not null)
            how.Input("sg.rec.car", "Filed CAR", b.ExpectedCar.Value, ExplanationFormat.Ratio, source: "SGRBC tab, Items, ExpectedCar", cells: ["ExpectedCar"]);
        else how.NotApplicable("sg.rec.car", "Filed CAR", "No ExpectedCar on the SGRBC tab.", ExplanationFormat.Ratio, cells: ["ExpectedCar"]);

        // ---------------------------------------------------- which built-in values reflect an interpretation
        var guided = package.Factors.Where(f => f.Citation.StartsWith("Notice 133 ", StringComparison.Ordinal)).ToList();
        // Flagged factors are those whose citation starts with "Notice 133 ", using an ordinal
        // comparison that includes the trailing space. The group is added only when at least one
        // is flagged.
        if (guided.Count > 0)
        {
            how.Group("Built-in values that rest on a reading of Notice 133",
                "These built-in values follow a reading of the Notice where it leaves a choice to the insurer or does not settle the point (model assumptions, listed " +
                "in the Singapore RBC 2 documentation); replace them on the SGRBC tab (Factor Overrides) where the insurer reads the Notice otherwise.");
            how.Input("sg.flagged", "Flagged factors used", guided.Count, ExplanationFormat.Count,
                source: "Factors used page: built-in factors whose citation flags them", reference: Regulation.SgRbc.Trr);
            // At most 60 rows are listed. The note switches to "The first 60 of …" once the count
            // exceeds 60.
            how.Table(new ExplanationTable
            {
                Title = "Flagged factors",
                Columns =
                [
                    new ExplanationTableColumn("Factor", ExplanationFormat.Text),
                    new ExplanationTableColumn("Value", ExplanationFormat.Number),
                    new ExplanationTableColumn("Flag", ExplanationFormat.Text)
                ],
                Rows = CanadaExplainerSupport.Rows(guided.Take(60), f => new object?[] { f.FactorKey, f.Applied, FlagKind(f.Citation) }),
                Note = guided.Count <= 60 ? "The Factors used page gives each factor's citation." : $"The first 60 of {guided.Count}; the Factors used page lists them all."
            });
            // A single issue reports the count of flagged factors.
            how.Issue($"{guided.Count} built-in value(s) rest on a reading of Notice 133 (model assumptions, flagged): replace them on the SGRBC tab (Factor Overrides) where the insurer reads the Notice otherwise.");
        }

        // Reports up to 20 coverage issues whose severity is not exactly "Information".
        foreach (var issue in package.CoverageIssues.Where(IsFlaggable).Take(20))
        {
            // The item id is inserted only when present. For example, Area "Assets" and ItemId
            // "A12" give "Assets A12: " followed by the message.
            how.Issue($"{issue.Area}{(string.IsNullOrWhiteSpace(issue.ItemId) ? string.Empty : " " + issue.ItemId)}: {issue.Message}");
        }
        Cover(how, typeof(SgRbcSummary));
        // The headline falls back to the TRR when there is no CAR.
        how.Headline(b.CapitalAdequacyRatio is null ? trrRef : carRef);
        // A calculated result builds with no explicit status; otherwise the section is marked
        // Unavailable.
        return how.Build(b.Calculated ? null : ExplanationStatus.Unavailable);

        // A line of the financial resources as the calculation wrote it, with its sign; each step
        // gets the cell "Capital:" plus its id, plus any extra cells.
        string Line(string id, string label, string source, IReadOnlyList<string>? cells = null, RegulationReference? reference = null)
        {
            // A missing line reports 0 and uses the given source text; a present line uses its own
            // Source when set. The reference defaults to the financial resources regulation.
            var line = package.CapitalLines.FirstOrDefault(x => x.LineId == id);
            return how.Input("sg.cap." + id, label, line?.Amount ?? 0D, ExplanationFormat.Amount, line?.Source ?? source,
                reference ?? Regulation.SgRbc.FinancialResources, cells: ["Capital:" + id, .. cells ?? []]);
        }
        // Any severity other than the exact string "Information" is reported.
        static bool IsFlaggable(CanadaCoverageIssue issue) => issue.Severity != "Information";
    }
}
