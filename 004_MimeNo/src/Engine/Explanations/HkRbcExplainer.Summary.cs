/*
 * Builds the summary explanation section of a Hong Kong RBC run. It walks from the rules basis
 * through the market, life, general and counterparty modules, their aggregation, operational risk,
 * loss absorbing capacity, tax, PCA, MCA, capital base, coverage tests and reconciliation to the
 * filed return. Each builder call returns a key string, and later Derive calls list those keys as
 * terms so that their placeholders ({0}, {1}, …) point at earlier steps; a step must therefore be
 * written before any step that uses its key. The displayed figures come from the package's
 * summary, part rows, capital lines and input items, while each formula records how a figure
 * relates to the steps it names. The rules basis flag and the number of parts choose between
 * alternative step layouts for equity, other risk, operational risk and the loss absorbing
 * capacity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Engine.HongKong;
using MimeNo.Models;
using status = MimeNo.Models.ExplanationStatus;
using static MimeNo.Engine.Explanations.CanadaExplainerSupport;
namespace MimeNo.Engine.Explanations
{
    /// <summary>
    /// Explains a Hong Kong RBC (Cap. 41R Sch. 7) run: the parts and the risk
    /// modules, the loss absorbing capacity, the replaceable factors, the
    /// capital base, and the reconciliation.
    /// </summary>
    public sealed partial class HkRbcExplainer : IItemExplainer, ICellExplainer
    {
        /// <summary>
        /// Reads the package, factor book, input items and rules basis once, then writes the groups
        /// in the order the later formulas need their keys. The section is still built and returned
        /// when the run was not calculated; it is then only marked unavailable.
        /// </summary>
        static ExplanationSection BuildSummary(ExplanationContext ctx)
        {
            // The package supplies everything below: the summary, the part rows, the market, life,
            // line and catastrophe rows, the factors used, the capital lines and the coverage
            // issues.
            var package = Package(ctx);
            var s = package.Summary;
            // The factor book is what the HkRbcFactors lookups receive; the figures quoted in
            // source texts go through FactorValue(package, ...) instead.
            var factors = Book(ctx);
            var inputs = Inputs(ctx);
            var basis = Basis(ctx);
            // True only for the exact basis string "2026". Any other basis, including an empty
            // one, takes the older-rules wording and the single-equity and no-other-risk layouts.
            var modern = basis == "2026";
            var b = NewBuilder(ctx);
            // Without a calculation the headline is only the status text. Otherwise it names the
            // entity, or "the insurer" when the name is blank or whitespace, together with the
            // company kind, the basis year and the ratio display, and ends with the compliance
            // assessment.
            b.Summary(!s.Calculated ? s.StatusText
                : $"Hong Kong RBC for {(string.IsNullOrWhiteSpace(s.EntityName) ? "the insurer" : s.EntityName)} ({Kind(s.CompanyType)}, {(modern ? "2026" : "2024")} rules): solvency ratio {s.SolvencyRatioDisplay}. {s.ComplianceAssessment}.");
            // The group note takes the basis label from HkRbcItemCatalog, so the heading and the
            // rules step below describe the same basis.
            b.Group("Company and rules basis", HkRbcItemCatalog.RulesBasisLabel(basis) + ". The business of each liability (long-term or general) decides the modules it enters; each restricted capital component is a part of its own.");
            b.Text("hk.type", "Company type", s.CompanyType, s.CompanyTypeSource, Regulation.HkRbc.Pca, "", ["CompanyType"]);
            // An empty RulesBasis is shown as a dash rather than passed to the label lookup. The
            // citation switches to the amendments only when the basis is the newer one.
            b.Text("hk.rules", "Rules basis", s.RulesBasis.Length == 0 ? "—" : HkRbcItemCatalog.RulesBasisLabel(s.RulesBasis), s.RulesBasisSource, modern ? Regulation.HkRbc.Amendments2026 : Regulation.HkRbc.Pca, "", ["RulesBasis"]);
            b.Text("hk.home", "Home currency", s.HomeCurrency, "HKRBC tab, Settings, HomeCurrency: positions in other currencies carry the currency risk", Regulation.HkRbc.Currency, "", ["HomeCurrency"]);
            b.Text("hk.basis", "Current estimate basis", s.CurrentEstimateBasis, "HKRBC tab, Settings, CurrentEstimateBasis (blank = Shared valuation)", Regulation.HkRbc.CurrentEstimate, "", ["CurrentEstimateBasis"]);
            // The part count is always shown as an input, but the part table after it is added
            // only when at least one part row exists.
            b.Input("hk.parts", "Parts", s.PartCount, ExplanationFormat.Count, "Restricted capital components (HKRBC_Fund on the item rows) and the rest of the business", Regulation.HkRbc.Parts, null, "", null, ["PartCount"]);
            if (package.Parts.Count > 0)
            {
                // One row per part. Its columns follow the module order used further down, so each
                // row's market, life, general, counterparty, diversified, operational and other
                // figures can be read against the module steps.
                b.Table(new ExplanationTable
                {
                    Title = "Parts",
                    Columns = new[]
                    {
                        new ExplanationTableColumn("Part", ExplanationFormat.Text), new ExplanationTableColumn("Market", ExplanationFormat.Amount, b.Currency),
                        new ExplanationTableColumn("Life", ExplanationFormat.Amount, b.Currency), new ExplanationTableColumn("General", ExplanationFormat.Amount, b.Currency),
                        new ExplanationTableColumn("Counterparty", ExplanationFormat.Amount, b.Currency), new ExplanationTableColumn("Diversified", ExplanationFormat.Amount, b.Currency),
                        new ExplanationTableColumn("Operational", ExplanationFormat.Amount, b.Currency), new ExplanationTableColumn("Other risk", ExplanationFormat.Amount, b.Currency),
                        new ExplanationTableColumn("PCA", ExplanationFormat.Amount, b.Currency), new ExplanationTableColumn("PCA without LAC", ExplanationFormat.Amount, b.Currency),
                    },
                    Rows = CanadaExplainerSupport.Rows(package.Parts, x => new object[] { x.Part, x.MarketRisk, x.LifeRisk, x.GeneralInsuranceRisk, x.CounterpartyDefaultRisk, x.Diversified, x.OperationalRisk, x.OtherRisk, x.Pca, x.PcaWithoutLac }),
                    Note = "Each part is aggregated on its own and the parts are added up: no diversification between them (GL36 10.3).",
                });
            }

            // Market risk, the five scenarios (r.45-51)
            b.Group("Market risk (r.45–51)", "Each part: the fall in net assets under each scenario (asset changes after the policy holder share and the FDB absorption), the five risks combined with Table 3A or 3B; summed over the parts, less any transitional reduction.");
            // The curve description is a text step only; no later formula refers to it.
            b.Text("hk.mkt.curves", "Interest rate curves", s.InterestRateCurves, "HKRBC RiskFree curve of each currency (with any supplied AdverseUp and AdverseDown curves), else the run's risk-free curve", Regulation.HkRbc.InterestRate, "", ["InterestRateCurves"]);
            // Only rows whose Risk is exactly "Interest rate" feed the two insurer-wide net losses
            // below. The comparison is case-sensitive, so differently written rows would be left
            // out.
            var ir = package.MarketRisks.Where(x => x.Risk == "Interest rate").ToList();
            // The keys of the up and down steps are kept so that the interest rate risk step can
            // point at whichever direction was used.
            var up = b.Input("hk.mkt.ir.up", "Interest rate risk — rates up", s.InterestRateUp, ExplanationFormat.Amount, "Σ over the parts of max(0, liability change − asset change) with the rates up; asset changes after the policy holder share and the FDB absorption (Market risk table)", Regulation.HkRbc.InterestRate, null, "", null, ["InterestRateUp"]);
            var down = b.Input("hk.mkt.ir.down", "Interest rate risk — rates down", s.InterestRateDown, ExplanationFormat.Amount, "Σ over the parts of max(0, liability change − asset change) with the rates down (Market risk table)", Regulation.HkRbc.InterestRate, null, "", null, ["InterestRateDown"]);
            // Unlike the floored inputs above, this adds liability change − asset change across
            // the parts with no floor, so a gain in one part offsets a loss in another. Example:
            // parts with 10 and −4 give a net loss of 6 here, while the floored rates-up risk is
            // 10 + 0 = 10.
            b.Input("hk.mkt.ir.net.up", "Net loss with the rates up, the insurer as a whole", ir.Where(x => x.Direction == "Up").Sum(x => x.LiabilityChange - x.AssetChange), ExplanationFormat.Amount, "Σ over the parts of liability change − asset change, not floored at zero", Regulation.HkRbc.Parts);
            b.Input("hk.mkt.ir.net.down", "Net loss with the rates down, the insurer as a whole", ir.Where(x => x.Direction == "Down").Sum(x => x.LiabilityChange - x.AssetChange), ExplanationFormat.Amount, "Σ over the parts of liability change − asset change, not floored at zero", Regulation.HkRbc.Parts);
            // Any direction other than the exact string "Down", including an empty one, counts as
            // up. The same flag picks the interest rate term and the Up or Down correlation key
            // prefix further down.
            var upDirection = s.InterestRateDirection != "Down";
            b.Text("hk.mkt.ir.dir", "Interest rate direction used", s.InterestRateDirection, "The direction with the larger net loss for the insurer as a whole, applied to every part; it also picks Table 3A (up) or 3B (down)", Regulation.HkRbc.Parts, "", ["InterestRateDirection"]);
            // The formula "{0}" repeats the chosen direction's step, so the interest rate risk is
            // traced to the up or down input rather than to a fresh calculation.
            var ird = Derive(b, "hk.mkt.ir", "Interest rate risk", s.InterestRateRisk, "{0}", new[] { upDirection ? up : down }, upDirection ? "The rates-up loss (the direction used)" : "The rates-down loss (the direction used)", "Interest rate risk in the direction used", ExplanationFormat.Amount, Regulation.HkRbc.InterestRate, ["InterestRateRisk", "Component:InterestRate"], FactorsNote(package, new[] { "Market.InterestRate." }, "the relative interest rate shocks"));
            // The figure comes straight from the summary. As its source text says, each part is
            // floored at zero on its own, so a negative result in one part does not reduce another
            // part's charge.
            var csd = b.Input("hk.mkt.cs", "Credit spread risk", s.CreditSpreadRisk, ExplanationFormat.Amount, "Σ over the parts of max(0, Σ holdings' credit spread loss × (1 − policy holder share) × (1 − FDB absorption) + the liabilities' change when the matching adjustment is recalculated) (Market risk table)", Regulation.HkRbc.CreditSpread, null, FactorsNote(package, new[] { "Market.CreditSpread." }, "the Table 4 spread shocks"), null, ["CreditSpreadRisk", "Component:CreditSpread"]);
            // The method is shown as text only; the credit spread figure above does not depend on
            // this step's key.
            b.Text("hk.mkt.cs.method", "Credit spread method", s.CreditSpreadMethod, "HKRBC tab, Settings, CreditSpreadMethod (blank = Revaluation)", Regulation.HkRbc.CreditSpread, "", ["CreditSpreadMethod"]);
            // The equity module: eligible infrastructure (2026) and the rest.
            string equity;
            // Under the newer basis, equity is split into eligible infrastructure and other and
            // recombined with a correlation. Under the older basis there is one equity input,
            // infrastructure is marked not applicable and all of it is copied into "other". In
            // both branches the "EquityOtherRisk" and "EquityInfrastructureRisk" cells are
            // written, and equity holds the key that the market sum uses.
            if (modern)
            {
                var eqi = b.Input("hk.mkt.eq.infra", "Equity risk — eligible infrastructure", s.EquityInfrastructureRisk, ExplanationFormat.Amount, "Σ over the parts of max(0, infrastructure equity loss × kept share + its share of the liabilities' matching adjustment change); stresses × the Table 5A reduction factors (Market risk table)", Regulation.HkRbc.EquityInfrastructure, null, "", null, ["EquityInfrastructureRisk", "Component:EquityInfrastructure"]);
                var eqo = b.Input("hk.mkt.eq.other", "Equity risk — other", s.EquityOtherRisk, ExplanationFormat.Amount, "Σ over the parts of max(0, other equity loss × kept share + the equity derivatives' delta loss + their share of the matching adjustment change)", Regulation.HkRbc.Equity, null, FactorsNote(package, new[] { "Market.Equity." }, "the Table 5 equity stresses"), null, ["EquityOtherRisk", "Component:EquityOther"]);
                // The correlation step's key becomes the third term ({2}) of the equity formula,
                // so it must be written before the equity Derive.
                var rho = Factor(b, "hk.mkt.eq.rho", "Correlation eligible infrastructure – other equity", package, HkRbcFactors.InfrastructureEquityCorrelation(factors), Regulation.HkRbc.EquityInfrastructure);
                // Example: I = 30, O = 40 and ρ = 0.5 give √(900 + 1600 + 1200) = √3700 ≈ 60.8,
                // below the plain sum of 70. The value shown is s.EquityRisk, which the step's own
                // wording describes as a sum over the parts; with several parts it can therefore
                // differ from this expression applied to the insurer totals.
                equity = Derive(b, "hk.mkt.eq", "Equity risk", s.EquityRisk, "SQRT({0}^2+{1}^2+2*{2}*{0}*{1})", new[] { eqi, eqo, rho }, "√(I² + O² + 2ρ·I·O) (Table 3C)", "Σ over the parts of √(I² + O² + 2ρ·I·O) (Market risk table)", ExplanationFormat.Amount, Regulation.HkRbc.EquityInfrastructure, ["EquityRisk", "Component:Equity"]);
            }
            else
            {
                // The older-basis equity input carries the derivatives' delta loss inside the
                // single figure instead of splitting it between infrastructure and other.
                equity = b.Input("hk.mkt.eq", "Equity risk", s.EquityRisk, ExplanationFormat.Amount, "Σ over the parts of max(0, Σ holdings' equity loss × kept share + the equity derivatives' delta × the listed stress + the liabilities' change when the matching adjustment is recalculated) (Market risk table)", Regulation.HkRbc.Equity, null, FactorsNote(package, new[] { "Market.Equity." }, "the Table 5 equity stresses"), null, ["EquityRisk", "Component:Equity"]);
                b.NotApplicable("hk.mkt.eq.infra", "Equity risk — eligible infrastructure", "Rules basis 2024: the eligible infrastructure reduction applies from 31 December 2026 (rules basis 2026).", ExplanationFormat.Amount, Regulation.HkRbc.EquityInfrastructure, ["EquityInfrastructureRisk", "Component:EquityInfrastructure"]);
                // The formula "{0}" ties the other-equity figure to the single equity step, so
                // under the older basis other equity and equity are the same amount.
                Derive(b, "hk.mkt.eq.other", "Equity risk — other", s.EquityOtherRisk, "{0}", new[] { equity }, "Rules basis 2024: all of the equity risk", "Equity risk", ExplanationFormat.Amount, Regulation.HkRbc.Equity, ["EquityOtherRisk", "Component:EquityOther"]);
            }

            // Property and currency, then the matrix.
            var property = HkRbcFactors.PropertyFactor(factors);
            // The property factor is looked up once and written as a percentage into the source
            // text; the figure itself is the summary's property risk.
            var pr = b.Input("hk.mkt.pr", "Property risk", s.PropertyRisk, ExplanationFormat.Amount, "Σ over the parts of the property holdings' exposure × " + Pc(FactorValue(package, property)) + " × kept share (Market risk table)", Regulation.HkRbc.Property, null, FactorsNote(package, new[] { "Market.Property" }, "the property stress"), null, ["PropertyRisk", "Component:Property"]);
            // The home currency is embedded in the source text, and the text states that positions
            // in different currencies are not netted, so a long position in one currency does not
            // offset a short one in another.
            var cu = b.Input("hk.mkt.cu", "Currency risk", s.CurrencyRisk, ExplanationFormat.Amount, "Σ over the parts and currencies of factor × max(0, the part's net position in the direction of the insurer's stress) against " + s.HomeCurrency + "; no offset between currencies (Currency table)", Regulation.HkRbc.Currency, null, FactorsNote(package, new[] { "Market.Currency." }, "the currency factors"), null, ["CurrencyRisk", "Component:Currency"]);
            // The scenario table appears only when market rows exist. Its Used column turns
            // UsedInAggregation into a yes or no, which marks the rows of the direction that was
            // kept.
            if (package.MarketRisks.Count > 0)
            {
                b.Table(new ExplanationTable
                {
                    Title = "Market risk scenarios",
                    Columns = new[]
                    {
                        new ExplanationTableColumn("Part", ExplanationFormat.Text), new ExplanationTableColumn("Risk", ExplanationFormat.Text), new ExplanationTableColumn("Direction", ExplanationFormat.Text),
                        new ExplanationTableColumn("Asset change", ExplanationFormat.Amount, b.Currency), new ExplanationTableColumn("Liability change", ExplanationFormat.Amount, b.Currency),
                        new ExplanationTableColumn("Loss", ExplanationFormat.Amount, b.Currency), new ExplanationTableColumn("Loss without LAC", ExplanationFormat.Amount, b.Currency), new ExplanationTableColumn("Used", ExplanationFormat.Text),
                    },
                    Rows = CanadaExplainerSupport.Rows(package.MarketRisks, x => new object[] { x.Part, x.Risk, x.Direction, x.AssetChange, x.LiabilityChange, x.Loss, x.LossWithoutLac, YesNo(x.UsedInAggregation) }),
                    Note = "Loss = liability change − asset change, not below zero; the interest rate risk uses the direction that bites for the insurer as a whole.",
                });
            }
            // The five keys are listed in the same order as the label "interest rate + credit
            // spread + equity + property + currency", so that {0}–{4} match it.
            var undiv = Derive(b, "hk.mkt.undiv", "Market risks undiversified", s.MarketRiskUndiversified, "{0}+{1}+{2}+{3}+{4}", new[] { ird, csd, equity, pr, cu }, "Interest rate + credit spread + equity + property + currency", "Sum of the five market risks", ExplanationFormat.Amount, Regulation.HkRbc.MarketRisk, ["MarketRiskUndiversified"]);
            // Only the matrix name is shown as text here; the correlation values come from the
            // steps that follow.
            b.Text("hk.mkt.matrix", "Market correlation matrix", s.MarketMatrix, "Table 3A when the rate rise bites, Table 3B when the fall bites", Regulation.HkRbc.MarketRisk, "", ["MarketMatrix"]);
            HkRbcFactors.MarketCorrelation(factors, upDirection);
            // The correlation key prefix ends in "Up" or "Down" according to the same direction
            // flag, so the correlations shown always belong to the table that matches the interest
            // rate direction used.
            var rhoM = CorrelationSteps(b, "hk.mkt.rho.", package, factors, HkRbcFactors.MarketRisks, MarketNames, "Market.Correlation." + (upDirection ? "Up" : "Down"), Regulation.HkRbc.MarketRisk);
            // The five risk keys go first and the correlation keys are appended after them. The
            // formula from QuadraticExpression(5) is paired with this exact list, so the order of
            // the list must not change.
            var terms = new List<string> { ird, csd, equity, pr, cu };
            terms.AddRange(rhoM);
            var withDiv = Derive(b, "hk.mkt.before", "Market risk before the transitional reduction", s.MarketRiskBeforeTransitional, QuadraticExpression(5), terms, "√(Σ ρ × R × R) over the five market risks", "Σ over the parts of √(Σ ρ × R × R) (Parts table)", ExplanationFormat.Amount, Regulation.HkRbc.MarketRisk, ["MarketRiskBeforeTransitional", "Component:MarketBeforeTransitional"], FactorsNote(package, new[] { "Market.Correlation." }, "the Table 3A and 3B correlations"));
            // Diversification is the diversified figure minus the plain sum, so it is negative
            // whenever the correlations bring the total down. Example: 80 before the reduction
            // against 100 undiversified gives −20.
            Derive(b, "hk.mkt.div", "Diversification within market risk", s.MarketRiskBeforeTransitional - s.MarketRiskUndiversified, "{0}-{1}", new[] { withDiv, undiv }, "Market risk before the transitional reduction − the five risks undiversified", "Diversification within market risk", ExplanationFormat.Amount, Regulation.HkRbc.MarketRisk, ["Component:MarketDiversification"]);

            // The transitional reduction
            string reduction;
            // The reduction is derived from a Table 21 percentage only when a percentage exists,
            // the reduction is positive and no positive TransitionalMarketRiskReduction item was
            // given. A positive item takes precedence, and the reduction is then shown as a plain
            // input whose source names that item.
            if (s.TransitionalPercentage is not null && s.TransitionalReduction > 0 && !(inputs.Item("TransitionalMarketRiskReduction") is { } t && t > 0))
            {
                // Takes the first transitional percentage key found among the factors used. When
                // none is used, it falls back to the Year1 key so that the step still has a key to
                // show.
                var percentageKey = TransitionalPercentageKeys.FirstOrDefault(IsUsedFactorKey) ?? "Transitional.Percentage.Year1";
                var pctDerivation = UsedFactor(b, "hk.mkt.trans.pct", "Table 21 percentage of the market risk", package, percentageKey, Regulation.HkRbc.Transitional, ExplanationFormat.Percent, ["TransitionalPercentage"]);
                // Example: a market risk of 100 and a Table 21 percentage of 60% give a reduction
                // of 100 × (1 − 0.6) = 40, which leaves 60 as the market risk capital amount.
                reduction = Derive(b, "hk.mkt.trans", "Transitional reduction", s.TransitionalReduction, "{0}*(1-{1})", new[] { withDiv, pctDerivation }, "Market risk × (1 − the Table 21 percentage of the valuation date) (r.88(2))", "Transitional reduction", ExplanationFormat.Amount, Regulation.HkRbc.Transitional, ["TransitionalReduction"]);
            }
            else
            {
                // A percentage can still exist in this branch, for example when the amount item
                // was given. It is then shown as the share kept; with no percentage, the step is
                // marked not applicable, with a default wording when the source text is empty.
                if (s.TransitionalPercentage is { } kept)
                    b.Input("hk.mkt.trans.pct", "Share of the market risk kept", kept, ExplanationFormat.Percent, s.TransitionalSource, Regulation.HkRbc.Transitional, null, "", null, ["TransitionalPercentage"]);
                else
                    b.NotApplicable("hk.mkt.trans.pct", "Table 21 percentage of the market risk", s.TransitionalSource.Length == 0 ? "No transitional arrangement." : s.TransitionalSource, ExplanationFormat.Percent, Regulation.HkRbc.Transitional, ["TransitionalPercentage"]);
                // The source text is chosen in this order: the positive item with its amount, then
                // "no reduction" when there is no transitional source, otherwise the source text
                // itself.
                reduction = b.Input("hk.mkt.trans", "Transitional reduction", s.TransitionalReduction, ExplanationFormat.Amount, inputs.Item("TransitionalMarketRiskReduction") is { } tc && tc > 0 ? "HKRBC tab, Items, TransitionalMarketRiskReduction (" + Amount(tc) + "), at most the market risk capital amount; spread over the parts pro rata to their market risk" : s.TransitionalSource.Length == 0 ? "No transitional arrangement: no reduction" : s.TransitionalSource, Regulation.HkRbc.Transitional, null, "", null, ["TransitionalReduction"]);
            }
            // An empty transitional source is shown as a dash rather than as blank text.
            b.Text("hk.mkt.trans.source", "Transitional arrangement", s.TransitionalSource.Length == 0 ? "—" : s.TransitionalSource, "TransitionalArrangement (1 = approved by the IA) or TransitionalMarketRiskReduction", Regulation.HkRbc.Transitional, "", ["TransitionalSource"]);
            // Writes the reduction with a minus sign for the "Component:Transitional" cell, so
            // that component cells can be added together to reach the market risk.
            Derive(b, "hk.mkt.trans.less", "Less: transitional reduction", -s.TransitionalReduction, "-{0}", new[] { reduction }, "The transitional reduction as a deduction", "Transitional reduction", ExplanationFormat.Amount, Regulation.HkRbc.Transitional, ["Component:Transitional"]);
            // The market key is reused as the first module term in the aggregation group, so this
            // step must come before it.
            var market = Derive(b, "hk.mkt", "Market risk capital amount", s.MarketRisk, "{0}-{1}", new[] { withDiv, reduction }, "Market risk before the transitional reduction − the reduction", "Σ over the parts of the market risk after the reduction (Parts table)", ExplanationFormat.Amount, Regulation.HkRbc.MarketRisk, ["MarketRisk", "Component:Market", "Component:PcaMarket"]);
            b.GroupResult(market);

            // Market parameters
            b.Group("Market risk parameters (r.47–51)", "The factors the market scenarios used; each can be replaced on the HKRBC tab (Factor Overrides).");
            // Collects one row per term on the fixed grid. A term is kept when at least one of its
            // up or down factors was used, and a side that was not used stays null in its column.
            var shocks = new List<IReadOnlyList<object?>>();
            foreach (var years in new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 15, 20, 30, 50 })
            {
                var upF = Used(package, $"Market.InterestRate.Up.{years}Y");
                var downF = Used(package, $"Market.InterestRate.Down.{years}Y");
                if (upF is null && downF is null) continue;
                // The term is cast to double so that it fits the Number column of the table.
                shocks.Add(new object?[] { (double)years, upF?.Applied, downF?.Applied });
            }
            if (shocks.Count > 0)
            {
                b.Table(new ExplanationTable
                {
                    Title = "Relative interest rate shocks (r.47)",
                    Columns = new[]
                    {
                        new ExplanationTableColumn("Term (years)", ExplanationFormat.Number),
                        new ExplanationTableColumn("Up shock", ExplanationFormat.Factor),
                        new ExplanationTableColumn("Down shock", ExplanationFormat.Factor),
                    },
                    Rows = shocks,
                    Note = ("r.47(2)–(4): each observable rate to the last liquid point × (1 + the Table 2 factor; the down factors are entered as positive falls), none on a negative rate, linear between the terms (model assumption); beyond the last liquid point of a specified currency the curve goes to the UFR × 1.1 or × 0.9; every point within 200 bp of the base curve; unless AdverseUp / AdverseDown curves are supplied. " + FactorsNote(package, new[] { "Market.InterestRate." }, "the relative interest rate shocks")).Trim(),
                });
            }
            // Each OptionalFactor call pairs a step id with one factor key. Their returned keys
            // are dropped, so none of these parameter steps feeds a later formula.
            OptionalFactor(b, "hk.par.ir.cap", "Interest rate: largest change", package, "Market.InterestRate.MaximumShift", Regulation.HkRbc.InterestRate, ExplanationFormat.Percent);
            OptionalFactor(b, "hk.par.cs.green", "Credit spread: green bond factor", package, "Market.CreditSpread.GreenBondFactor", Regulation.HkRbc.CreditSpread, ExplanationFormat.Factor);
            OptionalFactor(b, "hk.par.eq.dm", "Equity: listed developed market", package, "Market.Equity.DevelopedListed", Regulation.HkRbc.Equity, ExplanationFormat.Percent);
            OptionalFactor(b, "hk.par.eq.em", "Equity: listed emerging market", package, "Market.Equity.EmergingListed", Regulation.HkRbc.Equity, ExplanationFormat.Percent);
            OptionalFactor(b, "hk.par.eq.other", "Equity: other equity", package, "Market.Equity.Other", Regulation.HkRbc.Equity, ExplanationFormat.Percent);
            OptionalFactor(b, "hk.par.eq.strategic", "Equity: strategic investments", package, "Market.Equity.Strategic", Regulation.HkRbc.Equity, ExplanationFormat.Percent);
            OptionalFactor(b, "hk.par.eq.affiliate", "Equity: non-regulated affiliates", package, "Market.Equity.NonRegulatedAffiliate", Regulation.HkRbc.Equity, ExplanationFormat.Percent);
            OptionalFactor(b, "hk.par.eq.fund", "Equity: funds without look-through", package, "Market.Equity.FundWithoutLookThrough", Regulation.HkRbc.Equity, ExplanationFormat.Percent);
            OptionalFactor(b, "hk.par.eq.ccacap", "Equity: countercyclical adjustment cap", package, "Market.Equity.CountercyclicalCap", Regulation.HkRbc.Equity, ExplanationFormat.Percent);
            // This step appears only when the CountercyclicalAdjustment item is present. It shows
            // the value returned by HkRbcFactors.CountercyclicalAdjustment, and the source
            // mentions the cap only when that value differs from the filed one by more than 1e-12.
            // Example: a filed 40% that comes back as 35% is reported as kept within the cap.
            if (inputs.Item("CountercyclicalAdjustment") is { } cca2)
            {
                var adj = HkRbcFactors.CountercyclicalAdjustment(factors, cca2, basis);
                b.Input("hk.par.eq.cca", "Equity: countercyclical adjustment (r.49(2)(a))", adj, ExplanationFormat.Percent, Math.Abs(adj - cca2) > 1e-12 ? "HKRBC tab, Items, CountercyclicalAdjustment (" + Pc(cca2) + "), kept within the cap" : "HKRBC tab, Items, CountercyclicalAdjustment", Regulation.HkRbc.Equity);
            }
            OptionalFactor(b, "hk.par.pr", "Property: fall in value", package, "Market.Property", Regulation.HkRbc.Property, ExplanationFormat.Percent);

            // Life insurance risk (r.52-59)
            var anyLife = package.LifeRisks.Count > 0 || s.LifeRisk > 0;
            b.Group("Life insurance risk (r.52–59)", anyLife ? "Each long-term block's insurance component projection is stressed; a part's six risks are summed over its blocks after the FDB absorption (life catastrophe and expense netted over the blocks, then floored) and combined with Sch. 7 Table 4." : "No long-term business modelled: no life insurance risk.");
            // Each LifeRiskStep builds its shock description from the factor values and returns a
            // key. The six keys are summed for the undiversified total and, in the modelled path,
            // aggregated with the life correlations.
            var mtl = LifeRiskStep("m", "Mortality risk", s.Mortality, "mortality +" + Pc(FactorValue(package, HkRbcFactors.Mortality(factors))), new[] { "Life.Mortality" }, Regulation.HkRbc.Mortality, "Mortality");
            var ltl = LifeRiskStep("l", "Longevity risk", s.Longevity, "mortality −" + Pc(FactorValue(package, HkRbcFactors.Longevity(factors))), new[] { "Life.Longevity" }, Regulation.HkRbc.Longevity, "Longevity");
            // The catastrophe factor is multiplied by 1000 and printed with up to three decimals
            // in the invariant culture. Example: 0.0015 becomes "+1.5 per thousand".
            var cat = LifeRiskStep("c", "Life catastrophe risk", s.LifeCatastrophe, "+" + (FactorValue(package, HkRbcFactors.Catastrophe(factors)) * 1000).ToString("0.###", Inv) + " per thousand for 12 months", new[] { "Life.Catastrophe" }, Regulation.HkRbc.LifeCatastrophe, "LifeCatastrophe");
            // The text quotes the category 1 and category 4 incidence factors for both flag values
            // of MorbidityIncidence and elides categories 2 and 3 with "…".
            var morb = LifeRiskStep("mb", "Morbidity risk", s.Morbidity, $"inception rates up by the r.57 Table 7 factor of the block's benefit category and original term (category 1 {Pc(FactorValue(package, HkRbcFactors.MorbidityIncidence(factors, "1 — Medical expenses", true)))} / {Pc(FactorValue(package, HkRbcFactors.MorbidityIncidence(factors, "1 — Medical expenses", false)))} … category 4 {Pc(FactorValue(package, HkRbcFactors.MorbidityIncidence(factors, "4 — Long-term recurring payments", true)))} / {Pc(FactorValue(package, HkRbcFactors.MorbidityIncidence(factors, "4 — Long-term recurring payments", false)))}); category 4: the inception stress or recovery −{Pc(FactorValue(package, HkRbcFactors.MorbidityRecovery(factors)))}, the one with the larger sum over the insurer's category 4 blocks (r.57(4)(e))", new[] { "Life.Morbidity." }, Regulation.HkRbc.Morbidity, "Morbidity");
            // The category 4 inception and recovery figures are insurer-wide sums, floored per
            // block. Only the larger of the two, named by the stress text below, is used in every
            // part.
            b.Input("hk.life.mb4.inc", "Morbidity, category 4: inception stress of the insurer", s.MorbidityCategory4Inception, ExplanationFormat.Amount, "Σ over the category 4 blocks of the inception stress (Table 7), not below zero for each block, after the FDB absorption (r.57(4)(a)–(b))", Regulation.HkRbc.Morbidity, null, "", null, ["MorbidityCategory4Inception"]);
            b.Input("hk.life.mb4.rec", "Morbidity, category 4: recovery stress of the insurer", s.MorbidityCategory4Recovery, ExplanationFormat.Amount, "Σ over the category 4 blocks of the fall of " + Pc(FactorValue(package, HkRbcFactors.MorbidityRecovery(factors))) + " in the recovery rates, not below zero for each block, after the FDB absorption (r.57(4)(c)–(d))", Regulation.HkRbc.Morbidity, null, "", null, ["MorbidityCategory4Recovery"]);
            // An empty stress name is shown as a dash.
            b.Text("hk.life.mb4.stress", "Morbidity, category 4: stress used", s.MorbidityCategory4Stress.Length == 0 ? "—" : s.MorbidityCategory4Stress, "The greater of the two sums for the insurer as a whole (r.57(4)(e)), used in every part (GL36 10.3)", Regulation.HkRbc.Morbidity, "", ["MorbidityCategory4Stress"]);
            // The same lapse factor appears with a plus and a minus sign, because both the rise
            // and the fall are tested and the larger result, not below zero, is taken per block.
            b.Input("hk.life.la.level", "Lapse: level and trend component of the insurer", s.LapseLevelTrend, ExplanationFormat.Amount, $"Σ over the blocks of max(lapse rates +{Pc(FactorValue(package, HkRbcFactors.Lapse(factors)))}, −{Pc(FactorValue(package, HkRbcFactors.Lapse(factors)))}, 0) after the FDB absorption (r.59(2))", Regulation.HkRbc.Lapse, null, "", null, ["LapseLevelTrend"]);
            b.Input("hk.life.la.mass", "Lapse: mass lapse component of the insurer", s.LapseMass, ExplanationFormat.Amount, $"Σ over the blocks of max(mass lapse, 0) after the FDB absorption: {Pc(FactorValue(package, HkRbcFactors.MassLapse(factors, false)))} of individual and {Pc(FactorValue(package, HkRbcFactors.MassLapse(factors, true)))} of group policies (r.59(4))", Regulation.HkRbc.Lapse, null, "", null, ["LapseMass"]);
            // As with morbidity, the component chosen for the insurer as a whole is applied in
            // every part; an empty name is shown as a dash.
            b.Text("hk.life.la.component", "Lapse component used", s.LapseComponent.Length == 0 ? "—" : s.LapseComponent, "The larger component for the insurer as a whole (r.59(1)), used in every part (GL36 10.3)", Regulation.HkRbc.Lapse, "", ["LapseComponent"]);
            // Only the exact string "Mass lapse" selects the mass lapse wording. Any other value,
            // including an empty one, gets the level and trend wording.
            var las = LifeRiskStep("la", "Lapse risk", s.Lapse, s.LapseComponent == "Mass lapse" ? "the mass lapse component, which bites for the insurer as a whole" : "the level and trend component, which bites for the insurer as a whole", new[] { "Life.Lapse", "Life.MassLapse." }, Regulation.HkRbc.Lapse, "Lapse");
            // The expense text quotes two of the regional rise factors. The text says the result
            // is netted over the blocks before the floor, so a block with a gain reduces the
            // others.
            var exp = LifeRiskStep("e", "Expense risk", s.Expense, $"r.58 Table 8 by the block's expense region: expenses +{Pc(FactorValue(package, HkRbcFactors.Expense(factors, "Canada, Japan, Switzerland, United Kingdom, United States")))} (Canada, Japan, Switzerland, UK, US; the EEA) or +{Pc(FactorValue(package, HkRbcFactors.Expense(factors, "Hong Kong and other developed markets")))} (Hong Kong and other developed markets; other markets) and the expense inflation addition; net over the blocks, then floored", new[] { "Life.Expense" }, Regulation.HkRbc.Expense, "Expense");
            // The life table is added only when life rows exist; the Blocks column is cast to
            // double so that it fits the Count format.
            if (package.LifeRisks.Count > 0)
                b.Table(new ExplanationTable
                {
                    Title = "Life risks",
                    Columns = new[]
                    {
                        new ExplanationTableColumn("Part", ExplanationFormat.Text), new ExplanationTableColumn("Risk", ExplanationFormat.Text),
                        new ExplanationTableColumn("Without LAC", ExplanationFormat.Amount, b.Currency), new ExplanationTableColumn("Amount", ExplanationFormat.Amount, b.Currency), new ExplanationTableColumn("Blocks", ExplanationFormat.Count),
                    },
                    Rows = CanadaExplainerSupport.Rows(package.LifeRisks, x => new object[] { x.Part, x.Risk, x.AmountWithoutLac, x.Amount, (double)x.Blocks }),
                    Note = "Amount = the stress summed over the part's blocks after each block's FDB absorption (HKRBC_FdbAbsorption).",
                });
            // Sum of the six life risk keys in the same order as the terms used for the
            // correlation aggregation.
            var lundiv = Derive(b, "hk.life.undiv", "Life risks undiversified", s.LifeRiskUndiversified, "{0}+{1}+{2}+{3}+{4}+{5}", new[] { mtl, ltl, cat, morb, las, exp }, "Sum of the six life risks", "Sum of the six life risks", ExplanationFormat.Amount, Regulation.HkRbc.LifeRisk, ["LifeRiskUndiversified"]);
            string lifePart;
            // There are three paths. A LifeInsuranceRiskCapital item wins whenever it is present,
            // whatever its sign. Otherwise no life business gives zero. Otherwise the six risks
            // are aggregated with the life correlations. The remark about spreading the item over
            // the parts is added only when there is more than one part.
            if (inputs.Item("LifeInsuranceRiskCapital") is { } given)
                lifePart = b.Input("hk.life", "Life insurance risk capital amount", s.LifeRisk, ExplanationFormat.Amount, "HKRBC tab, Items, LifeInsuranceRiskCapital (" + Amount(given) + ", not below zero)" + (package.Parts.Count > 1 ? ", spread over the parts by the modelled amounts" : string.Empty), Regulation.HkRbc.LifeRisk, null, "", null, ["LifeRisk", "Component:Life", "Component:PcaLife"]);
            else if (!anyLife)
                lifePart = b.Input("hk.life", "Life insurance risk capital amount", s.LifeRisk, ExplanationFormat.Amount, "No long-term business modelled: 0", Regulation.HkRbc.LifeRisk, null, "", null, ["LifeRisk", "Component:Life", "Component:PcaLife"]);
            else
            {
                HkRbcFactors.LifeCorrelation(factors);
                // As in the market module, the six risk keys come first and the correlation keys
                // are appended after them, to match the formula from QuadraticExpression(6).
                var lifeTerms = new List<string> { mtl, ltl, cat, morb, las, exp };
                lifeTerms.AddRange(CorrelationSteps(b, "hk.life.rho.", package, factors, LifeFactorKeys, LifeNames, "Life.Correlation", Regulation.HkRbc.LifeRisk));
                lifePart = Derive(b, "hk.life", "Life insurance risk capital amount", s.LifeRisk, QuadraticExpression(6), lifeTerms, "√(Σ ρ × L × L) over the six life risks", "Σ over the parts of √(Σ ρ × L × L) (Parts table)", ExplanationFormat.Amount, Regulation.HkRbc.LifeRisk, ["LifeRisk", "Component:Life", "Component:PcaLife"], FactorsNote(package, new[] { "Life.Correlation." }, "the life correlations"));
            }
            // Uses lifePart from whichever path produced it. With a given item the figure is the
            // item less the modelled sum, so it can be positive when the item exceeds the six
            // risks added up.
            Derive(b, "hk.life.div", "Diversification within life risk", s.LifeRisk - s.LifeRiskUndiversified, "{0}-{1}", new[] { lifePart, lundiv }, "Life insurance risk − the six risks undiversified", "Diversification within life risk", ExplanationFormat.Amount, Regulation.HkRbc.LifeRisk, ["Component:LifeDiversification"]);
            // Shows whether the life figure came from modelled blocks or from the item.
            b.Text("hk.life.source", "Life insurance risk basis", s.LifeRiskSource, "Modelled blocks, or the LifeInsuranceRiskCapital item", Regulation.HkRbc.LifeRisk, "", ["LifeRiskSource"]);
            b.GroupResult(lifePart);
            // The life parameter group is written only when some used factor starts with "Life."
            // (ignoring case) and is not a life correlation. A run whose only life factors are
            // correlations gets no parameter group.
            if (package.Factors.Any(x => x.FactorKey.StartsWith("Life.", StringComparison.OrdinalIgnoreCase) && !x.FactorKey.StartsWith("Life.Correlation.", StringComparison.OrdinalIgnoreCase)))
            {
                b.Group("Life stress parameters (r.54–59)", "The stresses the blocks were projected with; each can be replaced on the HKRBC tab (Factor Overrides).");
                OptionalFactor(b, "hk.life.f.m", "Mortality: rise in the mortality rates", package, "Life.Mortality", Regulation.HkRbc.Mortality, ExplanationFormat.Percent);
                OptionalFactor(b, "hk.life.f.l", "Longevity: fall in the mortality rates", package, "Life.Longevity", Regulation.HkRbc.Longevity, ExplanationFormat.Percent);
                OptionalFactor(b, "hk.life.f.c", "Life catastrophe: addition to the mortality rate", package, "Life.Catastrophe", Regulation.HkRbc.LifeCatastrophe, ExplanationFormat.Factor);
                // Four categories with two term bands each give the eight step ids from mb1s to
                // mb4l.
                for (var category = 1; category <= 4; category++)
                {
                    OptionalFactor(b, $"hk.life.f.mb{category}s", $"Morbidity: category {category}, original term 5 years or less", package, $"Life.Morbidity.Category{category}.UpTo5Y", Regulation.HkRbc.Morbidity, ExplanationFormat.Percent);
                    OptionalFactor(b, $"hk.life.f.mb{category}l", $"Morbidity: category {category}, original term over 5 years", package, $"Life.Morbidity.Category{category}.Over5Y", Regulation.HkRbc.Morbidity, ExplanationFormat.Percent);
                }
                OptionalFactor(b, "hk.life.f.mbr", "Morbidity: fall in recovery rates (category 4)", package, "Life.Morbidity.Recovery", Regulation.HkRbc.Morbidity, ExplanationFormat.Percent);
                OptionalFactor(b, "hk.life.f.la", "Lapse: rise and fall in lapse rates", package, "Life.Lapse", Regulation.HkRbc.Lapse, ExplanationFormat.Percent);
                OptionalFactor(b, "hk.life.f.mli", "Mass lapse: individual business", package, "Life.MassLapse.Individual", Regulation.HkRbc.Lapse, ExplanationFormat.Percent);
                OptionalFactor(b, "hk.life.f.mlg", "Mass lapse: group business", package, "Life.MassLapse.Group", Regulation.HkRbc.Lapse, ExplanationFormat.Percent);
                // Four regions with six keys each: the rise in expenses, the flat inflation
                // addition and four banded inflation additions. The region's invariant name is
                // used in both the step id and the factor key, which keeps the ids unique per
                // region.
                foreach (var (invariant, label) in new[] { ("Major", "Canada, Japan, Switzerland, UK, US"), ("Eea", "the EEA"), ("HongKong", "Hong Kong and other developed markets"), ("Other", "other markets") })
                {
                    OptionalFactor(b, "hk.life.f.e." + invariant, "Expense: rise in expenses — " + label, package, "Life.Expense." + invariant, Regulation.HkRbc.Expense, ExplanationFormat.Percent);
                    OptionalFactor(b, "hk.life.f.ei." + invariant, "Expense: inflation addition — " + label, package, "Life.ExpenseInflation." + invariant, Regulation.HkRbc.Expense, ExplanationFormat.Percent);
                    OptionalFactor(b, "hk.life.f.ei." + invariant + ".1", "Expense: inflation addition, years 1–10 — " + label, package, "Life.ExpenseInflation." + invariant + ".Years1To10", Regulation.HkRbc.Expense, ExplanationFormat.Percent);
                    OptionalFactor(b, "hk.life.f.ei." + invariant + ".2", "Expense: inflation addition, years 11–20 — " + label, package, "Life.ExpenseInflation." + invariant + ".Years11To20", Regulation.HkRbc.Expense, ExplanationFormat.Percent);
                    OptionalFactor(b, "hk.life.f.ei." + invariant + ".3", "Expense: inflation addition, after year 10 — " + label, package, "Life.ExpenseInflation." + invariant + ".Year11On", Regulation.HkRbc.Expense, ExplanationFormat.Percent);
                    OptionalFactor(b, "hk.life.f.ei." + invariant + ".4", "Expense: inflation addition, after year 20 — " + label, package, "Life.ExpenseInflation." + invariant + ".Year21On", Regulation.HkRbc.Expense, ExplanationFormat.Percent);
                }
            }

            // General insurance risk (r.60-80)
            var anyGeneral = package.Lines.Count > 0 || s.GeneralInsuranceRisk > 0 || s.CatastropheRisk > 0 || package.Catastrophes.Count > 0;
            b.Group("General insurance risk (r.60–80)", anyGeneral ? "Reserve and premium risk by line (Sch. 7 Table 7 within a line, Table 8 between lines), with the catastrophe risk (Table 6); mortgage insurance on its own (r.71–80) and combined at 25% (Table 5)." : "No general business: no general insurance risk.");
            // Lines are split by HkRbcItemCatalog.IsMortgageLine. Only the non-mortgage lines go
            // to LinesAggregate; the mortgage rows stay in the table but feed the separate
            // mortgage insurance input.
            var nonMortgageLines = package.Lines.Where(x => !HkRbcItemCatalog.IsMortgageLine(x.Line)).ToList();
            // Premium and reserve risk are shown as inputs; their source text switches to "0"
            // wording when there is no general business.
            b.Input("hk.gen.prem", "Premium risk", s.PremiumRisk, ExplanationFormat.Amount, anyGeneral ? "Σ over the Table 8 lines of the r.65 Table 10 factor × the premium exposure base (Lines table)" : "No general business: 0", Regulation.HkRbc.PremiumReserve, null, FactorsNote(package, new[] { "General.Premium." }, "the premium factors"), null, ["PremiumRisk", "Component:PremiumRisk"]);
            b.Input("hk.gen.res", "Reserve risk", s.ReserveRisk, ExplanationFormat.Amount, anyGeneral ? "Σ over the Table 8 lines of the r.64 Table 9 factor × the net outstanding claims (Lines table)" : "No general business: 0", Regulation.HkRbc.PremiumReserve, null, FactorsNote(package, new[] { "General.Reserve." }, "the reserve factors"), null, ["ReserveRisk", "Component:ReserveRisk"]);
            // Example of the Combined column: R = 60, P = 80 and ρ = 0.25 give √(3600 + 6400 +
            // 2400) = √12400 ≈ 111.4 for the line.
            if (package.Lines.Count > 0)
                b.Table(new ExplanationTable
                {
                    Title = "Lines of business",
                    Columns = new[]
                    {
                        new ExplanationTableColumn("Part", ExplanationFormat.Text), new ExplanationTableColumn("Line", ExplanationFormat.Text),
                        new ExplanationTableColumn("Premium volume", ExplanationFormat.Amount, b.Currency), new ExplanationTableColumn("Reserve volume", ExplanationFormat.Amount, b.Currency),
                        new ExplanationTableColumn("Premium factor", ExplanationFormat.Percent), new ExplanationTableColumn("Reserve factor", ExplanationFormat.Percent),
                        new ExplanationTableColumn("Combined", ExplanationFormat.Amount, b.Currency), new ExplanationTableColumn("Note", ExplanationFormat.Text),
                    },
                    Rows = CanadaExplainerSupport.Rows(package.Lines, x => new object[] { x.Part, x.Line, x.PremiumVolume, x.ReserveVolume, x.PremiumFactor, x.ReserveFactor, x.Combined, x.Note }),
                    Note = "Combined = √(R² + P² + 2ρ·R·P) with R = reserve factor × volume and P = premium factor × volume (Table 7); the mortgage insurance rows follow r.72–80.",
                });
            string premiumReserve;
            // Without a non-mortgage line, the reserve and premium step is a zero input under the
            // id "hk.gen.pr"; otherwise LinesAggregate writes its steps under the "hk.gen." prefix
            // and returns the key.
            if (nonMortgageLines.Count > 0)
            {
                // The returned key is dropped: the within-line correlation is shown for reference,
                // and LinesAggregate receives the factors and the basis on its own.
                Factor(b, "hk.gen.rho.pr", "Correlation reserve – premium risk (within a line, Table 7)", package, HkRbcFactors.PremiumReserveCorrelation(factors, basis), Regulation.HkRbc.PremiumReserve);
                premiumReserve = LinesAggregate(b, "hk.gen.", nonMortgageLines, s.PremiumReserveRisk, "Reserve and premium risk", package, factors, "Σ over the parts of √(Σ ρ × C × C) over the lines with the Sch. 7 Table 8 correlations, each line C = √(R² + P² + 2ρ·R·P) (Lines table)", ["PremiumReserveRisk", "Component:PremiumReserve"]);
            }
            else premiumReserve = b.Input("hk.gen.pr", "Reserve and premium risk", s.PremiumReserveRisk, ExplanationFormat.Amount, "No general business lines: 0", Regulation.HkRbc.PremiumReserve, null, "", null, ["PremiumReserveRisk", "Component:PremiumReserve"]);
            // Precedence for the natural catastrophe figure: an explicit NaturalCatastropheNetLoss
            // item (any double) comes first, then the steps built from the catastrophe exposure
            // rows, then a plain input from the summary.
            var nat = inputs.Item("NaturalCatastropheNetLoss") is double
                ? b.Input("hk.gen.nat", "Natural catastrophe net loss", s.NaturalCatastrophe, ExplanationFormat.Amount, s.NaturalCatastropheSource + " (not below zero)", Regulation.HkRbc.NaturalCatastrophe, null, "", null, ["NaturalCatastrophe", "Component:NaturalCatastrophe"])
                : package.Catastrophes.Count > 0
                    ? NaturalCatastropheSteps(b, package, factors, inputs, basis)
                    : b.Input("hk.gen.nat", "Natural catastrophe net loss", s.NaturalCatastrophe, ExplanationFormat.Amount, s.NaturalCatastropheSource, Regulation.HkRbc.NaturalCatastrophe, null, "", null, ["NaturalCatastrophe", "Component:NaturalCatastrophe"]);
            // The recoveries default step is written here only when there are no exposure rows or
            // when the net loss item replaces them; its source says which of the two applies.
            if (package.Catastrophes.Count == 0 || inputs.Item("NaturalCatastropheNetLoss") is double)
                b.Input("hk.gen.nat.recdef", "Counterparty default on the catastrophe recoveries", s.CatastropheRecoveriesDefault, ExplanationFormat.Amount, inputs.Item("NaturalCatastropheNetLoss") is double ? "NaturalCatastropheNetLoss replaces the Catastrophe Exposures: include the charge in it" : "No Catastrophe Exposures recoveries: 0", Regulation.HkRbc.NaturalCatastrophe, null, "", null, ["CatastropheRecoveriesDefault"]);
            b.Text("hk.gen.nat.source", "Natural catastrophe basis", s.NaturalCatastropheSource, "Catastrophe Exposures section, or the NaturalCatastropheNetLoss item", Regulation.HkRbc.NaturalCatastrophe, "", ["NaturalCatastropheSource"]);
            // The man-made figures are the summary's values. The source text depends only on
            // whether the item is present, not on its value.
            var mmns = b.Input("hk.gen.mmns", "Man-made non-systemic catastrophe net loss", s.ManMadeNonSystemic, ExplanationFormat.Amount, inputs.Item("ManMadeNonSystemicNetLoss") is not null ? "HKRBC tab, Items, ManMadeNonSystemicNetLoss (not below zero)" : "No ManMadeNonSystemicNetLoss on the HKRBC tab: 0", Regulation.HkRbc.ManMade, null, "", null, ["ManMadeNonSystemic", "Component:ManMadeNonSystemic"]);
            var mms = b.Input("hk.gen.mms", "Man-made systemic catastrophe net loss", s.ManMadeSystemic, ExplanationFormat.Amount, inputs.Item("ManMadeSystemicNetLoss") is not null ? "HKRBC tab, Items, ManMadeSystemicNetLoss (not below zero)" : "No ManMadeSystemicNetLoss on the HKRBC tab: 0", Regulation.HkRbc.ManMade, null, "", null, ["ManMadeSystemic", "Component:ManMadeSystemic"]);
            // The three catastrophe losses are combined as uncorrelated. Example: 30, 40 and 0
            // give √(900 + 1600) = 50.
            var generalCat = Derive(b, "hk.gen.cat", "Catastrophe risk", s.CatastropheRisk, "SQRT({0}^2+{1}^2+{2}^2)", new[] { nat, mmns, mms }, "√(natural² + man-made non-systemic² + man-made systemic²): uncorrelated (Sch. 7 Table 9)", "Catastrophe risk", ExplanationFormat.Amount, Regulation.HkRbc.Catastrophe, ["CatastropheRisk", "Component:Catastrophe"]);
            string nonMortgage;
            // The reserve-and-premium versus catastrophe correlation is shown and used only when
            // the catastrophe risk is positive. Otherwise the non-mortgage figure is the reserve
            // and premium risk alone, and no correlation step is written.
            if (s.CatastropheRisk > 0)
            {
                var key = Factor(b, "hk.gen.rho.cat", "Correlation reserve and premium – catastrophe risk (Table 6)", package, HkRbcFactors.CatastropheCorrelation(factors, basis), Regulation.HkRbc.GeneralRisk);
                // Example: RP = 100, CAT = 50 and ρ = 0.25 give √(10000 + 2500 + 2500) = √15000 ≈
                // 122.5.
                nonMortgage = Derive(b, "hk.gen.other", "General insurance risk other than mortgage insurance", s.GeneralOtherThanMortgage, "SQRT({0}^2+{1}^2+2*{2}*{0}*{1})", new[] { premiumReserve, generalCat, key }, "√(RP² + CAT² + 2ρ·RP·CAT) (r.62); the catastrophe risk sits with the rest of the business", "Σ over the parts of the reserve and premium risk; the rest of the business combined with the catastrophe risk at ρ (Parts table)", ExplanationFormat.Amount, Regulation.HkRbc.GeneralRisk, ["GeneralOtherThanMortgage", "Component:GeneralOtherThanMortgage"]);
            }
            else
                nonMortgage = Derive(b, "hk.gen.other", "General insurance risk other than mortgage insurance", s.GeneralOtherThanMortgage, "{0}", new[] { premiumReserve }, "Reserve and premium risk (no catastrophe risk)", "Σ over the parts (Parts table)", ExplanationFormat.Amount, Regulation.HkRbc.GeneralRisk, ["GeneralOtherThanMortgage", "Component:GeneralOtherThanMortgage"]);
            // An empty mortgage source is reported as no mortgage business; otherwise the source
            // points at the mortgage rows of the Lines table.
            var mortgageRisk = b.Input("hk.gen.mortgage", "Mortgage insurance risk", s.MortgageInsuranceRisk, ExplanationFormat.Amount, s.MortgageInsuranceSource.Length == 0 ? "No mortgage insurance business" : s.MortgageInsuranceSource + " (the mortgage rows of the Lines table)", Regulation.HkRbc.Mortgage, null, FactorsNote(package, new[] { "General.Mortgage." }, "the mortgage insurance factors"), null, ["MortgageInsuranceRisk", "Component:Mortgage"]);
            b.Text("hk.gen.mortgage.source", "Mortgage insurance basis", s.MortgageInsuranceSource.Length == 0 ? "—" : s.MortgageInsuranceSource, "The mortgage lines (onshore standard, onshore reverse, offshore), MortgageCatastrophePremiumRisk, MortgageReverseUnsettledRecoveries, MortgageOffshoreNextYearPremium and MortgageInsuranceRiskCapital", Regulation.HkRbc.Mortgage, "", ["MortgageInsuranceSource"]);
            string general;
            // As with catastrophe, the mortgage correlation appears only when the mortgage risk is
            // positive. Otherwise the general figure simply repeats the non-mortgage step.
            if (s.MortgageInsuranceRisk > 0)
            {
                var lac = Factor(b, "hk.gen.rho.mortgage", "Correlation general (other than mortgage) – mortgage insurance (Table 5)", package, HkRbcFactors.MortgageCorrelation(factors), Regulation.HkRbc.GeneralRisk);
                general = Derive(b, "hk.gen", "General insurance risk capital amount", s.GeneralInsuranceRisk, "SQRT({0}^2+{1}^2+2*{2}*{0}*{1})", new[] { nonMortgage, mortgageRisk, lac }, "√(G² + M² + 2ρ·G·M) (r.61)", "Σ over the parts of √(G² + M² + 2ρ·G·M) (Parts table)", ExplanationFormat.Amount, Regulation.HkRbc.GeneralRisk, ["GeneralInsuranceRisk", "Component:General", "Component:PcaGeneral"]);
            }
            else general = Derive(b, "hk.gen", "General insurance risk capital amount", s.GeneralInsuranceRisk, "{0}", new[] { nonMortgage }, "General insurance risk other than mortgage insurance (no mortgage insurance)", "Σ over the parts (Parts table)", ExplanationFormat.Amount, Regulation.HkRbc.GeneralRisk, ["GeneralInsuranceRisk", "Component:General", "Component:PcaGeneral"]);
            b.GroupResult(general);

            // Counterparty default and other risk (r.81-85A)
            b.Group("Counterparty default and other risk (r.81–85A)", "Exposures after eligible collateral × the Table 19 factor of the counterparty's rating band, summed with no diversification; from 31 December 2026 the other risk of crypto assets (r.85A) in the same module.");
            // CounterpartySteps writes the counterparty default steps under the "hk.cp." prefix
            // and returns the key used in the module sum.
            var cpParts = CounterpartySteps(b, "hk.cp.", null, s.CounterpartyDefaultRisk, package, factors, inputs, ["CounterpartyDefaultRisk", "Component:Counterparty"]);
            string otherRisk;
            // Under the newer basis the crypto assets carry an other-risk charge inside this
            // module. Under the older basis other risk is an input whose text sends the crypto
            // assets to the Unlimited Tier 1 deductions instead.
            if (modern)
                otherRisk = b.Input("hk.other", "Other risk (crypto assets)", s.OtherRisk, ExplanationFormat.Amount, "Σ of the crypto assets' exposure × " + Pc(FactorValue(package, HkRbcFactors.CryptoStress(factors))) + " × (1 − policy holder share); in the counterparty default and other risk module (model assumption: the text of r.85A was not available)", Regulation.HkRbc.OtherRisk, null, FactorsNote(package, new[] { "Other." }, "the crypto asset stress"), null, ["OtherRisk", "Component:OtherRisk"]);
            else otherRisk = b.Input("hk.other", "Other risk", s.OtherRisk, ExplanationFormat.Amount, "Rules basis 2024: no other risk; crypto assets are deducted from Unlimited Tier 1 (r.8(3)(o))", Regulation.HkRbc.CryptoDeduction, null, "", null, ["OtherRisk", "Component:OtherRisk"]);
            // The module value is the counterparty default risk plus the other risk from the
            // summary. It fills only the "Component:PcaCounterparty" cell, while the two parts
            // keep their own cells.
            var cpModule = Derive(b, "hk.cp.module", "Counterparty default and other risk capital amount", s.CounterpartyDefaultRisk + s.OtherRisk, "{0}+{1}", new[] { cpParts, otherRisk }, "Counterparty default risk + other risk", "Counterparty default and other risk", ExplanationFormat.Amount, Regulation.HkRbc.Counterparty, ["Component:PcaCounterparty"]);
            b.GroupResult(cpModule);

            // Aggregation
            b.Group("Aggregation of the risk modules (r.37, Sch. 7 Table 2)", modern ? "√(Σ ρ × RCA × RCA) over market, life insurance, general insurance and counterparty default and other risk, part by part; market–general 12.5% from 31 December 2026." : "√(Σ ρ × RCA × RCA) over market, life insurance, general insurance and counterparty default and other risk, part by part.");
            // The four module keys are added in the same order they are later passed to the
            // aggregation formula.
            var modulesUndiv = Derive(b, "hk.agg.undiv", "Risk modules undiversified", s.ModulesUndiversified, "{0}+{1}+{2}+{3}", new[] { market, lifePart, general, cpModule }, "Market + life insurance + general insurance + counterparty default and other risk", "Sum of the parts' module amounts (Parts table)", ExplanationFormat.Amount, Regulation.HkRbc.Aggregation, ["ModulesUndiversified"]);
            HkRbcFactors.TopCorrelation(factors, basis);
            var rhoP = CorrelationSteps(b, "hk.agg.rho.", package, factors, HkRbcFactors.Modules, ModuleNames, "Pca.Correlation", Regulation.HkRbc.Aggregation);
            // The four module keys come first and the correlation keys are appended after them,
            // matching the formula from QuadraticExpression(4).
            var modTerms = new List<string> { market, lifePart, general, cpModule };
            modTerms.AddRange(rhoP);
            var divRisk = Derive(b, "hk.agg", "Diversified risk capital", s.DiversifiedRiskCapital, QuadraticExpression(4), modTerms, "√(Σ ρ × RCA × RCA) over the four modules", "Σ over the parts of √(Σ ρ × RCA × RCA): no diversification between the parts (Parts table)", ExplanationFormat.Amount, Regulation.HkRbc.Aggregation, ["DiversifiedRiskCapital"], FactorsNote(package, new[] { "Pca.Correlation." }, "the Table 2 correlations"));
            // Diversification among modules is diversified minus undiversified. Example: 170
            // diversified against 200 undiversified gives −30.
            Derive(b, "hk.agg.div", "Diversification among risk modules", s.Diversification, "{0}-{1}", new[] { divRisk, modulesUndiv }, "Diversified risk capital − the modules undiversified", "Diversification among risk modules", ExplanationFormat.Amount, Regulation.HkRbc.Aggregation, ["Diversification", "Component:PcaDiversification"]);
            b.GroupResult(divRisk);

            // Operational risk
            b.Group("Operational risk (r.86)", "Premium or liability based amounts by business type (the basis chosen for the insurer as a whole) plus the premium growth components, at most 30% of the part's PCA before operational risk; added to the aggregate.");
            string operational;
            // With one part or none, the operational risk is rebuilt here: the amount from the
            // liabilities, a cap derived from the diversified risk capital, and the smaller of the
            // two. With several parts, each part's capped figure is an input and the total is
            // their sum, because each part is capped against its own figures.
            if (package.Parts.Count <= 1)
            {
                // Item1 of the returned tuple is the key of the operational amount before the cap.
                var leg = OperationalAmount(b, "hk.op.", package.Liabilities, package, factors, inputs).Item1;
                var cap = HkRbcFactors.OperationalCap(factors);
                var capF = Factor(b, "hk.op.cap", "Cap (share of the PCA before operational risk)", package, cap, Regulation.HkRbc.Operational, ExplanationFormat.Percent);
                // The cap amount is the cap share times the summary's diversified risk capital.
                // Example: 30% × 1,000 = 300; an operational amount of 350 then gives MIN(350,
                // 300) = 300.
                var lib = Derive(b, "hk.op.capamount", "Cap", FactorValue(package, cap) * s.DiversifiedRiskCapital, "{0}*{1}", new[] { capF, divRisk }, "Cap share × diversified risk capital", "Cap of the operational risk", ExplanationFormat.Amount, Regulation.HkRbc.Operational);
                operational = Derive(b, "hk.op", "Operational risk", s.OperationalRisk, "MIN({0},{1})", new[] { leg, lib }, "The smaller of the operational risk amount and the cap", "Operational risk", ExplanationFormat.Amount, Regulation.HkRbc.Operational, ["OperationalRisk", "Component:PcaOperational"]);
            }
            else
            {
                var parts = new List<string>();
                for (var i = 0; i < package.Parts.Count; i++)
                {
                    var part = package.Parts[i];
                    // Part names are clipped to 50 characters in the labels; a part with no note
                    // points at the Parts table.
                    parts.Add(b.Input($"hk.op.part{i}", "Operational risk — " + CanadaExplainerSupport.Clip(part.Part, 50), part.OperationalRisk, ExplanationFormat.Amount, string.IsNullOrWhiteSpace(part.Note) ? "Parts table" : part.Note, Regulation.HkRbc.Operational));
                }
                // CanadaExplainerSupport.Plus builds the sum formula over as many terms as there
                // are part steps.
                operational = Derive(b, "hk.op", "Operational risk", s.OperationalRisk, CanadaExplainerSupport.Plus(parts.Count), parts, "Σ over the parts of min(operational risk amount, cap × the part's diversified risk capital)", "Σ over the parts (Parts table)", ExplanationFormat.Amount, Regulation.HkRbc.Operational, ["OperationalRisk", "Component:PcaOperational"]);
            }
            // The capped flag is shown with wording that covers both the single-part and the
            // several-part cases.
            b.Text("hk.op.capped", "Operational risk capped", YesNo(s.OperationalRiskCapped), s.OperationalRiskCapped ? "The cap applies in at least one part" : "The operational risk amount is below the cap in every part", Regulation.HkRbc.Operational, FactorsNote(package, new[] { "Operational." }, "the operational risk factors"), ["OperationalRiskCapped"]);
            b.GroupResult(operational);

            // Loss absorbing capacity
            b.Group("Loss absorbing capacity of future discretionary benefits (r.43)", "The parts' PCA with the absorption by future discretionary benefits (HKRBC_FdbAbsorption) and without it; the capacity above its cap is added back.");
            // The PCA with the loss absorbing capacity is the diversified risk capital plus the
            // operational risk; its key is the base of the capacity and of the PCA before tax.
            var withLac = Derive(b, "hk.lac.with", "PCA of the parts with the loss absorbing capacity", s.PcaWithLac, "{0}+{1}", new[] { divRisk, operational }, "Diversified risk capital + operational risk (r.37(1)(c))", "Σ over the parts (Parts table)", ExplanationFormat.Amount, Regulation.HkRbc.Pca, ["PcaWithLac"]);
            // The figure without the capacity is an input from the summary; it is not rebuilt from
            // steps.
            var withoutLac = b.Input("hk.lac.without", "PCA of the parts without the loss absorbing capacity", s.PcaWithoutLac, ExplanationFormat.Amount, "The same with no FDB absorption on the assets and the life blocks (the contractual policy holder share still applies) (Parts table)", Regulation.HkRbc.LossAbsorbingCapacity, null, "", null, ["PcaWithoutLac"]);
            string lacAdjustment;
            // With several parts, the capacity, the cap and the cap adjustment are handled part by
            // part and then summed, so each part is floored on its own. Example: a part with 20
            // and a part with −5 give 20 + 0 = 20, not 15.
            if (package.Parts.Count > 1)
            {
                var lacParts = new List<string>();
                for (var i = 0; i < package.Parts.Count; i++)
                    lacParts.Add(b.Input($"hk.lac.part{i}", "Loss absorbing capacity — " + CanadaExplainerSupport.Clip(package.Parts[i].Part, 50), package.Parts[i].LossAbsorbingCapacity, ExplanationFormat.Amount, "max(0, the part's PCA without − with the loss absorbing capacity) (Parts table)", Regulation.HkRbc.LossAbsorbingCapacity));
                Derive(b, "hk.lac", "Loss absorbing capacity", s.LossAbsorbingCapacity, CanadaExplainerSupport.Plus(lacParts.Count), lacParts, "Σ over the parts of max(0, PCA without − PCA with the loss absorbing capacity)", "Loss absorbing capacity", ExplanationFormat.Amount, Regulation.HkRbc.LossAbsorbingCapacity, ["LossAbsorbingCapacity"]);
                // The insurer-level cap is shown as an input when it exists, otherwise as not
                // applicable with its source or "No cap.".
                if (s.LacCap is { } cap)
                    b.Input("hk.lac.cap", "Cap: Σ over the parts of PV FDB base − PV FDB min", cap, ExplanationFormat.Amount, s.LacCapSource, Regulation.HkRbc.LossAbsorbingCapacity, null, "", null, ["LacCap"]);
                else b.NotApplicable("hk.lac.cap", "Cap: PV FDB base − PV FDB min", string.IsNullOrWhiteSpace(s.LacCapSource) ? "No cap." : s.LacCapSource, ExplanationFormat.Amount, Regulation.HkRbc.LossAbsorbingCapacity, ["LacCap"]);
                var max = new List<string>();
                for (var i = 0; i < package.Parts.Count; i++)
                {
                    var part = package.Parts[i];
                    // Each part's adjustment shows its own capacity and cap. Example: LAC 50
                    // against a cap of 30 gives max(0, 50 − 30) = 20; a part with no cap gets no
                    // adjustment.
                    max.Add(b.Input($"hk.lac.adj.part{i}", "Cap adjustment — " + CanadaExplainerSupport.Clip(part.Part, 50), part.LacCapAdjustment, ExplanationFormat.Amount, part.LacCap is { } pc ? $"max(0, LAC {Amount(part.LossAbsorbingCapacity)} − cap {Amount(pc)}) (r.43(6) for the part)" : "No cap for the part: no adjustment", Regulation.HkRbc.LossAbsorbingCapacity));
                }
                lacAdjustment = Derive(b, "hk.lac.adj", "Adjustment for the loss absorbing capacity cap", s.LacCapAdjustment, CanadaExplainerSupport.Plus(max.Count), max, "Σ over the parts of the loss absorbing capacity above the part's cap", "Adjustment for the loss absorbing capacity cap", ExplanationFormat.Amount, Regulation.HkRbc.LossAbsorbingCapacity, ["LacCapAdjustment", "Component:PcaLacCap"]);
            }
            else
            {
                // With a single part, the capacity is derived as MAX(0, without − with), and the
                // adjustment as capacity above a cap that is itself floored at zero. Example: LAC
                // 50 and cap 30 give 20; a cap of −10 counts as 0 and gives 50.
                if (s.LacCap is { } cap)
                {
                    var lac = Derive(b, "hk.lac", "Loss absorbing capacity", s.LossAbsorbingCapacity, "MAX(0,{0}-{1})", new[] { withoutLac, withLac }, "PCA without − PCA with the loss absorbing capacity, not below zero", "Loss absorbing capacity", ExplanationFormat.Amount, Regulation.HkRbc.LossAbsorbingCapacity, ["LossAbsorbingCapacity"]);
                    var capDerivation = b.Input("hk.lac.cap", "Cap: PV FDB base − PV FDB min", cap, ExplanationFormat.Amount, s.LacCapSource, Regulation.HkRbc.LossAbsorbingCapacity, null, "", null, ["LacCap"]);
                    lacAdjustment = Derive(b, "hk.lac.adj", "Adjustment for the loss absorbing capacity cap", s.LacCapAdjustment, "MAX(0,{0}-MAX(0,{1}))", new[] { lac, capDerivation }, "Loss absorbing capacity above the cap", "Adjustment for the loss absorbing capacity cap", ExplanationFormat.Amount, Regulation.HkRbc.LossAbsorbingCapacity, ["LacCapAdjustment", "Component:PcaLacCap"]);
                }
                else
                {
                    // Without a cap, the capacity is still derived for display, but the adjustment
                    // is a plain input described as no adjustment.
                    Derive(b, "hk.lac", "Loss absorbing capacity", s.LossAbsorbingCapacity, "MAX(0,{0}-{1})", new[] { withoutLac, withLac }, "PCA without − PCA with the loss absorbing capacity, not below zero", "Loss absorbing capacity", ExplanationFormat.Amount, Regulation.HkRbc.LossAbsorbingCapacity, ["LossAbsorbingCapacity"]);
                    b.NotApplicable("hk.lac.cap", "Cap: PV FDB base − PV FDB min", string.IsNullOrWhiteSpace(s.LacCapSource) ? "No cap." : s.LacCapSource, ExplanationFormat.Amount, Regulation.HkRbc.LossAbsorbingCapacity, ["LacCap"]);
                    lacAdjustment = b.Input("hk.lac.adj", "Adjustment for the loss absorbing capacity cap", s.LacCapAdjustment, ExplanationFormat.Amount, "No cap: no adjustment", Regulation.HkRbc.LossAbsorbingCapacity, null, "", null, ["LacCapAdjustment", "Component:PcaLacCap"]);
                }
            }
            // The cap basis text is written in every branch, including the cases where there is no
            // cap.
            b.Text("hk.lac.source", "Cap basis", s.LacCapSource, "r.43(5): FutureDiscretionaryBenefits (else the modelled participating dividends) less MinimumFutureDiscretionaryBenefits", Regulation.HkRbc.LossAbsorbingCapacity, "", ["LacCapSource"]);

            // Adjustment for tax effect and the PCA
            var beforeTax = Derive(b, "hk.pca.beforetax", "PCA before the adjustment for tax effect", s.PcaBeforeTax, "{0}+{1}", new[] { withLac, lacAdjustment }, "PCA with the loss absorbing capacity + the cap adjustment", "PCA before the adjustment for tax effect", ExplanationFormat.Amount, Regulation.HkRbc.Pca, ["PcaBeforeTax", "Component:PcaBeforeTax"]);
            b.GroupResult(beforeTax);
            b.Group("Adjustment for tax effect (r.44) and the prescribed capital amount (r.37)", "Effective tax rate (at most 16.5%) × the PCA before tax, at most the supportable amount; then the other items the IA specifies.");
            // The tax cap factor is shown for reference; its key is dropped, and the capped rate
            // itself comes from the summary.
            Factor(b, "hk.tax.cap", "Largest effective tax rate", package, HkRbcFactors.TaxRateCap(factors), Regulation.HkRbc.Tax, ExplanationFormat.Percent);
            string tax;
            // The tax adjustment exists only when the summary has an effective tax rate; otherwise
            // both the rate and the adjustment are shown as having no adjustment.
            if (s.EffectiveTaxRate is { } rate)
            {
                var filed = inputs.Item("EffectiveTaxRate");
                // The source mentions the cap only when the filed rate differs from the rate used
                // by more than 1e-12, meaning the filed rate was cut down.
                var rateKey = b.Input("hk.tax.rate", "Effective tax rate", rate, ExplanationFormat.Percent, filed is double u && Math.Abs(u - rate) > 1e-12 ? "HKRBC tab, Items, EffectiveTaxRate (" + Pc(u) + "), limited to the cap" : "HKRBC tab, Items, EffectiveTaxRate", Regulation.HkRbc.Tax, null, "", null, ["EffectiveTaxRate"]);
                // With a TaxAdjustmentLimit item, the adjustment is the smaller of the rate times
                // the PCA before tax and the limit, each floored at zero. Example: 16.5% × 200 =
                // 33 against a limit of 25 gives 25; a negative PCA before tax gives 0.
                if (inputs.Item("TaxAdjustmentLimit") is { } limit)
                {
                    var limitKey = b.Input("hk.tax.limit", "Largest supportable adjustment", limit, ExplanationFormat.Amount, "HKRBC tab, Items, TaxAdjustmentLimit", Regulation.HkRbc.Tax);
                    tax = Derive(b, "hk.tax", "Adjustment for tax effect", s.TaxAdjustment, "MIN({0}*MAX(0,{1}),MAX(0,{2}))", new[] { rateKey, beforeTax, limitKey }, "min(effective tax rate × PCA before tax, the supportable amount)", "Adjustment for tax effect", ExplanationFormat.Amount, Regulation.HkRbc.Tax, ["TaxAdjustment"]);
                }
                else tax = Derive(b, "hk.tax", "Adjustment for tax effect", s.TaxAdjustment, "{0}*MAX(0,{1})", new[] { rateKey, beforeTax }, "Effective tax rate × PCA before tax (no TaxAdjustmentLimit)", "Adjustment for tax effect", ExplanationFormat.Amount, Regulation.HkRbc.Tax, ["TaxAdjustment"]);
            }
            else
            {
                b.NotApplicable("hk.tax.rate", "Effective tax rate", "No EffectiveTaxRate on the HKRBC tab: no adjustment for tax effect.", ExplanationFormat.Percent, Regulation.HkRbc.Tax, ["EffectiveTaxRate"]);
                tax = b.Input("hk.tax", "Adjustment for tax effect", s.TaxAdjustment, ExplanationFormat.Amount, "No EffectiveTaxRate on the HKRBC tab: no adjustment for tax effect", Regulation.HkRbc.Tax, null, "", null, ["TaxAdjustment"]);
            }
            // Writes the tax adjustment with a minus sign for the component cell, in the same way
            // as the transitional reduction.
            Derive(b, "hk.tax.less", "Less: adjustment for tax effect", -s.TaxAdjustment, "-{0}", new[] { tax }, "The adjustment as a deduction", "Adjustment for tax effect", ExplanationFormat.Amount, Regulation.HkRbc.Tax, ["Component:PcaTax"]);
            // The other items are whatever the summary holds; the source text depends only on
            // whether the OtherPcaAdjustment item is present.
            var other = b.Input("hk.pca.other", "Other items specified by the IA", s.OtherPcaAdjustment, ExplanationFormat.Amount, inputs.Item("OtherPcaAdjustment") is not null ? "HKRBC tab, Items, OtherPcaAdjustment" : "None on the HKRBC tab: 0", Regulation.HkRbc.Pca, null, "", null, ["OtherPcaAdjustment", "Component:PcaOther"]);
            // Example: 200 before tax, a tax adjustment of 25 and other items of 5 give MAX(0, 200
            // − 25 + 5) = 180; a negative result is shown as 0.
            var pca = Derive(b, "hk.pca", "Prescribed capital amount (PCA)", s.PrescribedCapitalAmount, "MAX(0,{0}-{1}+{2})", new[] { beforeTax, tax, other }, "PCA before tax − adjustment for tax effect + other items, not below zero", "Prescribed capital amount", ExplanationFormat.Amount, Regulation.HkRbc.Pca, ["PrescribedCapitalAmount", "DisplayPca", "Component:Pca"]);
            b.GroupResult(pca);

            // MCA
            b.Group("Minimum capital amount and the HK$20 million minimum (r.5, r.88)", "The MCA is 50% of the PCA before any transitional reduction; the capital base must also be at least HK$20 million.");
            string pcaBefore;
            // With a positive transitional reduction, the PCA before the reduction is a separately
            // calculated input. Otherwise it simply repeats the PCA. Either way its key is the
            // base of the MCA and of the Limited Tier 1 and Tier 2 limits.
            if (s.TransitionalReduction > 0)
                pcaBefore = b.Input("hk.mca.pre", "PCA before the transitional reduction", s.PcaBeforeTransitional, ExplanationFormat.Amount, "The PCA recalculated with the market risk before the transitional reduction (r.88(3)): the base of the MCA and of the Limited Tier 1 and Tier 2 limits", Regulation.HkRbc.Transitional, null, "", null, ["PcaBeforeTransitional"]);
            else pcaBefore = Derive(b, "hk.mca.pre", "PCA before the transitional reduction", s.PcaBeforeTransitional, "{0}", new[] { pca }, "No transitional reduction: the PCA", "PCA before the transitional reduction", ExplanationFormat.Amount, Regulation.HkRbc.Transitional, ["PcaBeforeTransitional"]);
            var mcaShare = Factor(b, "hk.mca.share", "MCA share of the PCA", package, HkRbcFactors.MinimumCapitalShare(factors), Regulation.HkRbc.Mca, ExplanationFormat.Percent);
            // Example: with a share of 50% and a PCA before the reduction of 200, the MCA is 100.
            var mca = Derive(b, "hk.mca", "Minimum capital amount (MCA)", s.MinimumCapitalAmount, "{0}*{1}", new[] { mcaShare, pcaBefore }, "MCA share × PCA before the transitional reduction", "Minimum capital amount", ExplanationFormat.Amount, Regulation.HkRbc.Mca, ["MinimumCapitalAmount", "Component:Mca"]);
            var minKey = Factor(b, "hk.min.hkd", "Minimum capital base (HK$)", package, HkRbcFactors.MinimumCapitalHkd(factors), Regulation.HkRbc.MinimumCapital, ExplanationFormat.Number);
            // The floor's value is the summary's converted amount, while its formula only points
            // at the factor step; the conversion to the reporting currency is described in text
            // only.
            Derive(b, "hk.min", "Minimum capital base", s.MinimumCapitalFloor, "{0}", new[] { minKey }, "HK$20 million", "HK$20 million converted at the run's HKD rate to " + ctx.ReportingCurrency, ExplanationFormat.Amount, Regulation.HkRbc.MinimumCapital, ["MinimumCapitalFloor", "Component:MinimumCapital"]);
            b.GroupResult(mca);

            // Capital base
            b.Group("Capital base (r.7–10)", "From the net assets of the shared valuation, less the MOCE, the valuation adjustment and the r.8(3) deductions, to Unlimited Tier 1, Limited Tier 1 and Tier 2.");
            // SourceStep reads a capital line by its id. A missing line shows 0 together with the
            // given source text, and each step fills the "Capital:" cell of its id.
            var net = SourceStep("NetAssets", "Net assets of the shared valuation", "Assets with the reinsurers' share of the best estimates, less the risk-free best estimate (gross), other, derivative and financing liabilities", ["NetAssets"], null);
            // The two MOCE inputs come from the summary; their total is derived for display only.
            var moceLt = b.Input("hk.cap.moce.lt", "MOCE of the long-term business", s.MoceLongTerm, ExplanationFormat.Amount, "Σ of the long-term blocks: HKRBC_Moce, else the 75th percentile stresses diversified over the long-term business and allocated pro rata, else MoceRate × net current estimate", Regulation.HkRbc.Moce, null, FactorsNote(package, new[] { "Moce." }, "the 75th percentile stresses"), null, ["MoceLongTerm"]);
            var moceGen = b.Input("hk.cap.moce.gen", "MOCE of the general business", s.MoceGeneral, ExplanationFormat.Amount, "Σ of the general blocks: HKRBC_Moce, else MoceRate × net current estimate (75% probability of adequacy, net of reinsurance)", Regulation.HkRbc.Moce, null, "", null, ["MoceGeneral"]);
            Derive(b, "hk.cap.moce", "Margin over current estimate (MOCE)", s.Moce, "{0}+{1}", new[] { moceLt, moceGen }, "Long-term + general MOCE", "Margin over current estimate", ExplanationFormat.Amount, Regulation.HkRbc.Moce, ["Moce"]);
            // Unlimited Tier 1 uses the capital line "Moce", not the derived MOCE total, so the
            // two can be compared but only the capital line enters the sum.
            var less1 = SourceStep("Moce", "Less: margin over current estimate", "Long-term and general MOCE", null, Regulation.HkRbc.Moce);
            // In the same way, this summary input is shown for reference, while the capital line
            // step that follows is the one that enters Unlimited Tier 1.
            b.Input("hk.cap.val", "Valuation adjustment", s.ValuationAdjustment, ExplanationFormat.Amount, "Current estimates on the specified curve less the shared best estimates, net of the reinsurers' share (CurrentEstimateBasis Specified curve) + HKRBC tab ValuationAdjustment", Regulation.HkRbc.CurrentEstimate, null, "", null, ["ValuationAdjustment"]);
            var less2 = SourceStep("ValuationAdjustment", "Less: valuation adjustment", "HKRBC tab, Items, ValuationAdjustment", null, Regulation.HkRbc.CurrentEstimate);
            var less3 = SourceStep("DeferredTaxAssets", "Less: net deferred tax assets", "HKRBC tab, Items, DeferredTaxAssets", null, null);
            var less4 = SourceStep("EncumberedAssetsExcess", "Less: encumbered assets in excess", "HKRBC tab, Items, EncumberedAssetsExcess", null, null);
            var less5 = SourceStep("NegativeReservesExcess", "Less: negative reserves above the PCA", "HKRBC tab, Items, NegativeReservesExcess", null, null);
            var less6 = SourceStep("RestrictedCapitalExcess", "Less: restricted capital in excess", "HKRBC tab, Items, RestrictedCapitalExcess", null, null);
            // The deduction list reuses the keys of the deferred tax, encumbered assets, negative
            // reserves and restricted capital steps, because the same keys feed the Tier 2 steps
            // further down.
            var others = new List<string> { SourceStep("GoodwillIntangibles", "Less: goodwill and other intangible assets", "HKRBC tab, Items, GoodwillIntangibles", null, null), less3, SourceStep("DefinedBenefitSurplus", "Less: defined benefit pension surplus", "HKRBC tab, Items, DefinedBenefitSurplus", null, null), SourceStep("OwnCreditGains", "Less: gains from own credit standing", "HKRBC tab, Items, OwnCreditGains", null, null), SourceStep("SubsidiaryHoldings", "Less: holdings in non-consolidated subsidiaries", "HKRBC tab, Items, SubsidiaryHoldings", null, null), SourceStep("AffiliateHoldings", "Less: holdings in regulated financial affiliates", "HKRBC tab, Items, AffiliateHoldings", null, null), SourceStep("OwnTier1Holdings", "Less: own and reciprocal Tier 1 holdings", "HKRBC tab, Items, OwnTier1Holdings", null, null), less4, less5, less6, SourceStep("NonQualifyingReinsurance", "Less: non-qualifying reinsurance assets", "HKRBC tab, Items, NonQualifyingReinsurance", null, null) };
            // The crypto deduction is added only when a capital line with the id "CryptoAssets"
            // exists.
            if (package.CapitalLines.Any(x => x.LineId == "CryptoAssets"))
                others.Add(SourceStep("CryptoAssets", "Less: crypto assets", "HKRBC tab, Items, CryptoAssets, else the Assets rows of category Crypto asset", null, Regulation.HkRbc.CryptoDeduction));
            // The formula negates the sum of the deduction lines. Since Unlimited Tier 1 adds
            // every term, the deduction lines carry their own sign in the capital lines.
            Derive(b, "hk.cap.deductions", "Regulatory deductions", s.Deductions, "-(" + CanadaExplainerSupport.Plus(others.Count) + ")", others, "Sum of the deductions above", "Sum of the regulatory deductions", ExplanationFormat.Amount, Regulation.HkRbc.UnlimitedTier1, ["Deductions"]);
            var other0 = SourceStep("OtherUt1Adjustments", "Other Unlimited Tier 1 adjustments", "HKRBC tab, Items, OtherUt1Adjustments", null, null);
            // Net assets, the MOCE and valuation lines, every deduction and the other adjustments
            // are simply added together, which relies on each capital line already having its
            // sign.
            var utTerms = new List<string> { net, less1, less2 };
            utTerms.AddRange(others);
            utTerms.Add(other0);
            var ut1 = Derive(b, "hk.cap.ut1", "Unlimited Tier 1", s.UnlimitedTier1, CanadaExplainerSupport.Plus(utTerms.Count), utTerms, "Net assets − MOCE − valuation adjustment − regulatory deductions ± other adjustments", "Unlimited Tier 1", ExplanationFormat.Amount, Regulation.HkRbc.UnlimitedTier1, ["UnlimitedTier1", "Capital:UnlimitedTier1"]);
            var lt1i = b.Input("hk.cap.lt1.instr", "Limited Tier 1 instruments", s.LimitedTier1Instruments, ExplanationFormat.Amount, inputs.Item("LimitedTier1") is not null ? "HKRBC tab, Items, LimitedTier1 (Sch. 2 instruments)" : "None on the HKRBC tab: 0", Regulation.HkRbc.LimitedTier1, null, "", null, ["LimitedTier1Instruments"]);
            var lt1s = HkRbcFactors.LimitedTier1Limit(factors);
            var lt1Share = Factor(b, "hk.cap.lt1.share", "Limited Tier 1 limit (share of the PCA)", package, lt1s, Regulation.HkRbc.LimitedTier1, ExplanationFormat.Percent);
            // Example: a limit share of 10% and a PCA before the reduction of 200 give a limit of
            // 20; instruments of 30 then give 20 eligible and 10 passed to Tier 2.
            var lt1Limit = Derive(b, "hk.cap.lt1.limit", "Limited Tier 1 limit", FactorValue(package, lt1s) * s.PcaBeforeTransitional, "{0}*{1}", new[] { lt1Share, pcaBefore }, "Limit share × PCA before the transitional reduction (r.88(3)(b))", "Limited Tier 1 limit", ExplanationFormat.Amount, Regulation.HkRbc.LimitedTier1);
            var lt1 = Derive(b, "hk.cap.lt1", "Limited Tier 1 (eligible)", s.LimitedTier1, "MIN({0},{1})", new[] { lt1i, lt1Limit }, "Instruments, at most the limit", "Limited Tier 1 (eligible)", ExplanationFormat.Amount, Regulation.HkRbc.LimitedTier1, ["LimitedTier1", "Capital:LimitedTier1"]);
            var lt1Excess = Derive(b, "hk.cap.lt1.excess", "Limited Tier 1 above the limit (to Tier 2)", s.LimitedTier1Excess, "{0}-{1}", new[] { lt1i, lt1 }, "Instruments − eligible Limited Tier 1", "Limited Tier 1 excess", ExplanationFormat.Amount, Regulation.HkRbc.LimitedTier1, ["LimitedTier1Excess"]);
            // A missing or negative Tier2Instruments item counts as 0.
            var t2i = b.Input("hk.cap.t2.instr", "Tier 2 instruments", Math.Max(0, inputs.Item("Tier2Instruments") ?? 0), ExplanationFormat.Amount, inputs.Item("Tier2Instruments") is null ? "None on the HKRBC tab: 0" : "HKRBC tab, Items, Tier2Instruments (Sch. 3 instruments)", Regulation.HkRbc.Tier2);
            // These four Tier 2 steps negate the amounts of the capital lines, which are read
            // again by id, and point at the same deduction keys with "-{0}". What was deducted
            // from Unlimited Tier 1 therefore reappears as a positive Tier 2 amount; a missing
            // line gives 0.
            var dta0 = Derive(b, "hk.cap.t2.dta", "Deferred tax assets (r.10(1)(c))", -(package.CapitalLines.FirstOrDefault(x => x.LineId == "DeferredTaxAssets")?.Amount ?? 0), "-{0}", new[] { less3 }, "The deferred tax assets deducted from Unlimited Tier 1", "Deferred tax assets counted in Tier 2", ExplanationFormat.Amount, Regulation.HkRbc.Tier2);
            var enc0 = Derive(b, "hk.cap.t2.enc", "Encumbered assets in excess (r.10(1)(d))", -(package.CapitalLines.FirstOrDefault(x => x.LineId == "EncumberedAssetsExcess")?.Amount ?? 0), "-{0}", new[] { less4 }, "The encumbered assets deducted from Unlimited Tier 1", "Encumbered assets counted in Tier 2", ExplanationFormat.Amount, Regulation.HkRbc.Tier2);
            var neg0 = Derive(b, "hk.cap.t2.neg", "Negative reserves above the PCA (r.10(1)(e))", -(package.CapitalLines.FirstOrDefault(x => x.LineId == "NegativeReservesExcess")?.Amount ?? 0), "-{0}", new[] { less5 }, "The negative reserves deducted from Unlimited Tier 1", "Negative reserves counted in Tier 2", ExplanationFormat.Amount, Regulation.HkRbc.Tier2);
            var res0 = Derive(b, "hk.cap.t2.restricted", "Restricted capital in excess (r.10(1)(f))", -(package.CapitalLines.FirstOrDefault(x => x.LineId == "RestrictedCapitalExcess")?.Amount ?? 0), "-{0}", new[] { less6 }, "The restricted capital in excess deducted from Unlimited Tier 1", "Restricted capital counted in Tier 2", ExplanationFormat.Amount, Regulation.HkRbc.Tier2);
            // Tier 2 before the limit adds the instruments, the four amounts moved from Unlimited
            // Tier 1 and the Limited Tier 1 excess, in the order given in its label.
            var t2Before = Derive(b, "hk.cap.t2.before", "Tier 2 before the limit", s.Tier2BeforeLimit, "{0}+{1}+{2}+{3}+{4}+{5}", new[] { t2i, dta0, enc0, neg0, res0, lt1Excess }, "Instruments + deferred tax assets + encumbered assets + negative reserves + restricted capital in excess + LT1 excess", "Tier 2 before the limit", ExplanationFormat.Amount, Regulation.HkRbc.Tier2, ["Tier2BeforeLimit"]);
            var t2s = HkRbcFactors.Tier2Limit(factors);
            var t2Share = Factor(b, "hk.cap.t2.share", "Tier 2 limit (share of the PCA)", package, t2s, Regulation.HkRbc.Tier2, ExplanationFormat.Percent);
            var t2Limit = Derive(b, "hk.cap.t2.limit", "Tier 2 limit", s.Tier2Limit, "{0}*{1}", new[] { t2Share, pcaBefore }, "Limit share × PCA before the transitional reduction", "Tier 2 limit", ExplanationFormat.Amount, Regulation.HkRbc.Tier2, ["Tier2Limit"]);
            // Eligible Tier 2 is capped by the limit share times the PCA before the transitional
            // reduction, just as Limited Tier 1 is.
            var tier2 = Derive(b, "hk.cap.t2", "Tier 2 (eligible)", s.Tier2, "MIN({0},{1})", new[] { t2Before, t2Limit }, "Tier 2 before the limit, at most the limit", "Tier 2 (eligible)", ExplanationFormat.Amount, Regulation.HkRbc.Tier2, ["Tier2", "Capital:Tier2"]);
            // The capital base key is the numerator of both ratios and of the surplus.
            var capitalBase = Derive(b, "hk.cap.base", "Capital base", s.CapitalBase, "{0}+{1}+{2}", new[] { ut1, lt1, tier2 }, "Unlimited Tier 1 + Limited Tier 1 + Tier 2", "Capital base", ExplanationFormat.Amount, Regulation.HkRbc.CapitalBase, ["CapitalBase", "DisplayCapitalBase", "Capital:CapitalBase"]);
            b.GroupResult(capitalBase);

            // Coverage
            b.Group("Capital adequacy and the ladder of intervention (r.5; Insurance Ordinance s.35AA)", "The capital base must be at least the PCA, the MCA and HK$20 million. The headline ratio is the capital base ÷ the PCA.");
            // A missing ratio is shown as not applicable with the wording that the PCA is zero.
            // The headline further down then falls back to the PCA step.
            var ratio = s.SolvencyRatio is { } ratioValue
                ? Derive(b, "hk.ratio", "Solvency ratio", ratioValue, "{0}/{1}", new[] { capitalBase, pca }, "Capital base ÷ PCA", "Capital base ÷ PCA", ExplanationFormat.Ratio, Regulation.HkRbc.Ratio, ["SolvencyRatio", "SolvencyRatioDisplay"])
                : b.NotApplicable("hk.ratio", "Solvency ratio", "The PCA is zero.", ExplanationFormat.Ratio, Regulation.HkRbc.Ratio, ["SolvencyRatio", "SolvencyRatioDisplay"]);
            // The MCA ratio follows the same pattern, reported as not applicable when the summary
            // has no MCA ratio.
            if (s.MinimumCapitalRatio is { } mcaRatio)
                Derive(b, "hk.ratio.mca", "Capital base ÷ MCA", mcaRatio, "{0}/{1}", new[] { capitalBase, mca }, "Capital base ÷ MCA", "Capital base ÷ MCA", ExplanationFormat.Ratio, Regulation.HkRbc.Mca, ["MinimumCapitalRatio", "MinimumCapitalRatioDisplay"]);
            else b.NotApplicable("hk.ratio.mca", "Capital base ÷ MCA", "The MCA is zero.", ExplanationFormat.Ratio, Regulation.HkRbc.Mca, ["MinimumCapitalRatio", "MinimumCapitalRatioDisplay"]);
            // The surplus is the capital base minus the PCA and can be negative when the PCA is
            // not met.
            Derive(b, "hk.surplus", "Surplus over the PCA", s.Surplus, "{0}-{1}", new[] { capitalBase, pca }, "Capital base − PCA", "Surplus over the PCA", ExplanationFormat.Amount, Regulation.HkRbc.Ratio, ["Surplus"]);
            // The three coverage tests quote the amounts they compare, so a reader can check each
            // met or not met result directly.
            b.Text("hk.test.pca", "Capital base at least the PCA", MetText(s.MeetsPca), "Capital base " + Amount(s.CapitalBase) + " against the PCA " + Amount(s.PrescribedCapitalAmount), Regulation.HkRbc.Ratio, "", ["MeetsPca"]);
            b.Text("hk.test.mca", "Capital base at least the MCA", MetText(s.MeetsMca), "Capital base " + Amount(s.CapitalBase) + " against the MCA " + Amount(s.MinimumCapitalAmount), Regulation.HkRbc.Mca, "", ["MeetsMca"]);
            b.Text("hk.test.min", "Capital base at least HK$20 million", MetText(s.MeetsMinimumCapital), $"Capital base {Amount(s.CapitalBase)} against {Amount(s.MinimumCapitalFloor)} (HK$20 million)", Regulation.HkRbc.MinimumCapital, "", ["MeetsMinimumCapital"]);
            // The intervention level is the summary's text; the source lists the possible levels.
            b.Text("hk.ladder", "Ladder of intervention", s.InterventionLevel, "Below the MCA, below the PCA, below HK$20 million, or at or above the PCA", Regulation.HkRbc.Intervention, "", ["InterventionLevel"]);
            b.Text("hk.assessment", "Assessment", s.ComplianceAssessment, "The tests above", Regulation.HkRbc.Ratio, "", ["ComplianceAssessment"]);
            b.GroupResult(ratio);

            // Reconciliation to the filed return
            b.Group("Reconciliation to the filed return", s.ReconciliationStatus);
            b.Text("hk.rec.status", "Reconciliation", s.ReconciliationStatus, "The filed figures on the HKRBC tab against the calculation", null, "", ["ReconciliationStatus"]);
            // Each filed figure is shown when present, otherwise marked as not applicable; none of
            // them feeds a formula.
            if (s.ExpectedPca is { } expectedPca) b.Input("hk.rec.pca", "Filed PCA", expectedPca, ExplanationFormat.Amount, "HKRBC tab, Items, ExpectedPca", null, null, "", null, ["ExpectedPca"]);
            else b.NotApplicable("hk.rec.pca", "Filed PCA", "No ExpectedPca on the HKRBC tab.", ExplanationFormat.Amount, null, ["ExpectedPca"]);
            if (s.ExpectedCapitalBase is { } expectedCb) b.Input("hk.rec.cb", "Filed capital base", expectedCb, ExplanationFormat.Amount, "HKRBC tab, Items, ExpectedCapitalBase", null, null, "", null, ["ExpectedCapitalBase"]);
            else b.NotApplicable("hk.rec.cb", "Filed capital base", "No ExpectedCapitalBase on the HKRBC tab.", ExplanationFormat.Amount, null, ["ExpectedCapitalBase"]);
            if (s.ExpectedSolvencyRatio is { } expectedRatio) b.Input("hk.rec.ratio", "Filed solvency ratio", expectedRatio, ExplanationFormat.Ratio, "HKRBC tab, Items, ExpectedSolvencyRatio", null, null, "", null, ["ExpectedSolvencyRatio"]);
            else b.NotApplicable("hk.rec.ratio", "Filed solvency ratio", "No ExpectedSolvencyRatio on the HKRBC tab.", ExplanationFormat.Ratio, null, ["ExpectedSolvencyRatio"]);

            // Flagged factors are the used factors that were not overridden and whose citation
            // yields a non-empty FlagKind.
            var flagged = package.Factors.Where(x => !x.Overridden && FlagKind(x.Citation).Length > 0).ToList();
            if (flagged.Count > 0)
            {
                b.Group("Built-in values that rest on a reading of Cap. 41R", "These built-in values follow a reading of the rules where the text leaves a choice or does not settle the point (model assumptions, see docs/HONG_KONG_RBC.md); replace them on the HKRBC tab (Factor Overrides) where the insurer reads the rule otherwise.");
                b.Input("hk.flagged", "Flagged factors used", flagged.Count, ExplanationFormat.Count, "Factors used page: built-in factors whose citation flags them", Regulation.HkRbc.Pca);
                // The table lists at most 60 flagged factors, and its note says how many were left
                // out when there are more.
                b.Table(new ExplanationTable
                {
                    Title = "Flagged factors",
                    Columns = new[] { new ExplanationTableColumn("Factor", ExplanationFormat.Text), new ExplanationTableColumn("Value", ExplanationFormat.Number), new ExplanationTableColumn("Flag", ExplanationFormat.Text) },
                    Rows = CanadaExplainerSupport.Rows(flagged.Take(60), x => new object[] { x.FactorKey, x.Applied, FlagKind(x.Citation) }),
                    Note = flagged.Count > 60 ? $"The first 60 of {flagged.Count}; the Factors used page lists them all." : "The Factors used page gives each factor's citation.",
                });
                // One issue summarises all flagged factors rather than one issue per factor.
                b.Issue($"{flagged.Count} built-in value(s) rest on a reading of Cap. 41R (model assumptions, flagged): replace them on the HKRBC tab (Factor Overrides) where the insurer reads the rule otherwise.");
            }
            // Coverage issues whose severity is anything other than exactly "Information" are
            // added, at most 20 of them, with the item id appended after the area when present.
            foreach (var issue in package.CoverageIssues.Where(x => x.Severity != "Information").Take(20)) b.Issue(issue.Area + (string.IsNullOrWhiteSpace(issue.ItemId) ? string.Empty : " " + issue.ItemId) + ": " + issue.Message);
            Cover(b, typeof(HkRbcSummary));
            // The headline is the ratio step, or the PCA step when there is no ratio.
            b.Headline(s.SolvencyRatio is null ? pca : ratio);
            // Passes Unavailable when the run was not calculated, otherwise null.
            return b.Build(!s.Calculated ? status.Unavailable : null);

            // Used as the predicate when picking the transitional percentage key: a key counts
            // only when the package records it as used.
            bool IsUsedFactorKey(string key) => Used(package, key) is not null;
            // One life risk of the insurer: the parts' stresses summed after the FDB absorption.
            string LifeRiskStep(string part, string label, double value, string shock, IReadOnlyList<string> factorPrefixes, RegulationReference reference, string cell)
                => b.Input("hk.life." + part, label, value, ExplanationFormat.Amount,
                    $"Σ over the parts and their blocks of the stress ({shock}) after the FDB absorption (Life risks table)", reference, null,
                    FactorsNote(package, factorPrefixes, "the shocks"), null, [cell]);
            // A line of the capital base as the calculation wrote it, with its sign; each step gets
            // the cell "Capital:" plus its id, plus any extra cells.
            string SourceStep(string id, string label, string source, IReadOnlyList<string>? cells, RegulationReference? reference)
            {
                // Takes the first capital line with the given id. Its amount and source are used
                // when it exists; otherwise 0 and the caller's source text. The citation defaults
                // to Unlimited Tier 1, and any extra cells are appended after the "Capital:" cell.
                var line = package.CapitalLines.FirstOrDefault(x => x.LineId == id);
                return b.Input("hk.cap." + id, label, line?.Amount ?? 0D, ExplanationFormat.Amount, line?.Source ?? source,
                    reference ?? Regulation.HkRbc.UnlimitedTier1, cells: ["Capital:" + id, .. cells ?? []]);
            }
        }
    }
}
