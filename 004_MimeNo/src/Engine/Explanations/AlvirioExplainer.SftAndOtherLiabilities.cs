/*
 * Builds step-by-step explanation entries for three parts of the Alvirio (Solvency II)
 * calculation: the counterparty default charge of a securities financing transaction, how an other
 * liability enters the result, and where the shocked risk-free curves came from. Each method
 * writes labelled inputs, derived steps, text and tables into an ExplanationBuilder under fixed
 * string keys. Derived steps refer to earlier steps through the handles that Input and Derive
 * return, filled into {0}, {1}, {2} placeholders in order, so operands must be added before the
 * step that uses them. Most displayed figures are read from already computed result objects, and
 * the formula strings describe how those figures arise.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class AlvirioExplainer : IItemExplainer, ICellExplainer
{
    // ------------------------------------------------------------------------------------
    // Securities financing (repo / securities lending) counterparty default risk
    // ------------------------------------------------------------------------------------

    private static void AddSftCounterparty(
        ExplanationBuilder b,
        SecuritiesFinancingTransactionInput input,
        SecuritiesFinancingTransactionResult result,
        ExplanationContext context,
        string valueKey)
    {
        // Opens the counterparty group; the later steps belong to it until GroupResult closes it
        // with the charge.
        b.Group("Counterparty default risk",
            "Loss given default after collateral and netting; type 1 variance formula or type 2 15% / 90% (Art 189–202).");

        // A blank treatment is shown as "Not charged". The trimmed text also picks the branch
        // below: only "Type 1" or "Type 2", in any case, get a formula, and everything else falls
        // through to the no-charge branch.
        var treatment = string.IsNullOrWhiteSpace(result.ResolvedCounterpartyTreatment)
            ? "Not charged" : result.ResolvedCounterpartyTreatment.Trim();
        b.Text("alvirio.s.cp.treatment", "Counterparty treatment", treatment,
            "Securities financing tab: counterparty treatment (automatic by regime and date)",
            Regulation.Alvirio.Counterparty);
        // The gross, collateral and netting handles become {0}, {1} and {2} of the
        // loss-given-default formula, in that order.
        var gross = b.Input("alvirio.s.cp.gross", "Gross exposure to the counterparty", result.GrossCounterpartyExposure,
            ExplanationFormat.Amount,
            "Amount the counterparty owes the insurer (cash or securities to be returned)",
            Regulation.Alvirio.CounterpartyLgd);
        var collateralRisk = b.Input("alvirio.s.cp.collateral", "Risk-adjusted collateral received", result.RiskAdjustedCollateral,
            ExplanationFormat.Amount, "Collateral held by the insurer after haircuts", Regulation.Alvirio.CounterpartyLgd);
        var netting = b.Input("alvirio.s.cp.netting", "Eligible netting", result.EligibleNettingLiability,
            ExplanationFormat.Amount,
            "What the insurer owes the counterparty: the liabilities entered under an eligible netting agreement, " +
            "else the transaction's own return leg (the cash to repay under a repo or sell-buy back, the securities to return under a borrowing), " +
            "up to the exposure after collateral",
            Regulation.Alvirio.CounterpartyLgd);
        // The result is clamped at zero: gross 100, collateral 70 and netting 40 give MAX(0, −10)
        // = 0, not −10.
        var lgd = Derive(b, "alvirio.s.cp.lgd", "Loss given default", result.CounterpartyLgd, "MAX(0,{0}-{1}-{2})",
            new[] { gross, collateralRisk, netting }, ExplanationFormat.Amount,
            "Exposure − collateral − netting, not below zero", "Loss given default of this transaction",
            Regulation.Alvirio.CounterpartyLgd, cells: new[] { "CounterpartyLgd" });

        // The rate is only an operand of the collateral ratio, but it is added in both branches.
        var fx = b.Input("alvirio.s.cp.fx", "Exchange rate to reporting currency", result.FxRateToBase,
            ExplanationFormat.Factor, FxSource(Code(input.Currency), b.Currency));
        // Both branches write the key "alvirio.s.cp.ratio", so exactly one collateral-ratio step
        // exists whichever way the flag is set.
        if (input.CollateralHeldByInsurer)
        {
            var collateralMv = b.Input("alvirio.s.cp.mv", "Collateral market value (local)", input.CollateralMarketValue,
                ExplanationFormat.Amount, "Securities financing tab: collateral market value (held by the insurer)",
                unit: Code(input.Currency));
            // A gross exposure at or below 1e-12 yields 0 instead of dividing by it, and negative
            // collateral counts as zero. For example, collateral of 80 local at rate 1.1 against
            // gross 100 gives 88 / 100 = 88%.
            Derive(b, "alvirio.s.cp.ratio", "Collateral ratio", result.CollateralisationRatio,
                "IF({2}<=0.000000000001,0,MAX(0,{0})*{1}/{2})", new[] { collateralMv, fx, gross },
                ExplanationFormat.Percent, "Collateral value in reporting currency ÷ gross exposure",
                "Collateral ratio of this transaction", Regulation.Alvirio.CounterpartyLgd, cells: new[] { "CollateralisationRatio" });
        }
        else
        {
            b.Input("alvirio.s.cp.ratio", "Collateral ratio", result.CollateralisationRatio, ExplanationFormat.Percent,
                "No collateral held by the insurer", Regulation.Alvirio.CounterpartyLgd, cells: new[] { "CollateralisationRatio" });
        }

        // Holds the handle of the charge step, whichever branch creates it; the percentage step
        // and GroupResult both need it.
        string? value;
        if (treatment.Equals("Type 1", StringComparison.OrdinalIgnoreCase))
        {
            var cqs = input.CounterpartyCqs.ToString(Inv);
            // The credit quality step appears only in the source text, formatted with the
            // invariant culture.
            var pd = b.Input("alvirio.s.cp.pd", "Probability of default", result.CounterpartyPd, ExplanationFormat.Percent,
                "Default probability for counterparty CQS " + cqs, Regulation.Alvirio.CounterpartyPd);
            // With LGD 1,000 and PD 5%, √(0.05 × 0.95) ≈ 0.2179, times 3 ≈ 0.654, giving about
            // 654. At PD 50% the multiplier is 1.5, so the MIN caps the charge at the LGD of
            // 1,000.
            value = Derive(b, "alvirio.s.cp", "Indicative counterparty charge", result.IndicativeCounterpartyCapital,
                "MIN({0},3*SQRT({1}*(1-{1}))*{0})", new[] { lgd, pd }, ExplanationFormat.Amount,
                "min(LGD, 3 × √(PD × (1 − PD)) × LGD)", "Indicative counterparty charge",
                Regulation.Alvirio.CounterpartyType1, new[] { "CounterpartyIndicativeCharge", "Counterparty" },
                note: "Stand-alone indication: the module combines all type 1 exposures through the variance formula.");
        }
        else if (treatment.Equals("Type 2", StringComparison.OrdinalIgnoreCase))
        {
            // The factor is worked out here from the past-due flag, not read from the result. With
            // LGD 200 the charge is 30 at 15%, or 180 at 90%.
            var factor = b.Input("alvirio.s.cp.factor", "Type 2 factor",
                input.PastDueOver3Months ? 0.9 : 0.15, ExplanationFormat.Percent,
                input.PastDueOver3Months
                    ? "Receivable past due more than three months: 90%" : "Type 2 exposure: 15%",
                Regulation.Alvirio.CounterpartyType2);
            value = Derive(b, "alvirio.s.cp", "Indicative counterparty charge", result.IndicativeCounterpartyCapital,
                "{0}*{1}", new[] { lgd, factor }, ExplanationFormat.Amount, "LGD × type 2 factor",
                "Indicative counterparty charge", Regulation.Alvirio.CounterpartyType2,
                new[] { "CounterpartyIndicativeCharge", "Counterparty" },
                note: "Before aggregation with the portfolio's type 1 charge.");
        }
        else
        {
            // Excluded, manual or uncharged treatments show the result value as a plain input with
            // no derivation.
            value = b.Input("alvirio.s.cp", "Indicative counterparty charge", result.IndicativeCounterpartyCapital,
                ExplanationFormat.Amount, "Excluded or manual treatment: no indicative charge", Regulation.Alvirio.Counterparty,
                cells: new[] { "CounterpartyIndicativeCharge", "Counterparty" });
        }

        // Relates the charge to the step found under valueKey, as a percentage of its absolute
        // value according to the label.
        PercentStep(b, "alvirio.s.cp.pct", "Indicative counterparty charge as % of |value|", value, valueKey, "value",
            new[] { "CounterpartyIndicativeChargePercent", "CounterpartyPercent" });
        b.GroupResult(value);
    }

    // ------------------------------------------------------------------------------------
    // Other liabilities (Solvency II has no dedicated module for them)
    // ------------------------------------------------------------------------------------

    private static ExplanationSection OtherLiabilitySection(string id, ExplanationContext context)
    {
        var b = NewBuilder(context);
        // Looks up the liability through Same; if several entries share the ID, only the first is
        // explained.
        var item = context.Run.OtherLiabilities.FirstOrDefault(x => Same(x.Id, id));
        b.Group("How the item enters Solvency II",
            "Other liabilities have no charge of their own in the Solvency II market risk modules.");
        // A missing item still gets a step under "alvirio.o.amount", so the headline has something
        // to point at and the section comes back marked Unavailable.
        if (item is null)
        {
            b.Add(new ExplanationStep { Key = "alvirio.o.amount", Label = "Other liability in reporting currency",
                Value = null, Status = ExplanationStatus.Unavailable,
                Note = $"No other liability with ID {id} is in the current inputs.", Source = "Other liabilities tab" });
            b.Headline("alvirio.o.amount");
            b.Summary("No other liability with this ID is in the current inputs.");
            return b.Build(ExplanationStatus.Unavailable);
        }

        // The local amount is added before the rate lookup, so it appears even when conversion
        // fails.
        var local = b.Input("alvirio.o.local", "Amount (local)", item.Amount, ExplanationFormat.Amount,
            "Other liabilities tab: amount", unit: Code(item.Currency), status: ExplanationStatus.AggregatedOnly);
        // Both branches write "alvirio.o.amount", so the headline below always resolves.
        if (FxConverter.TryRate(context.Run, item.Currency, context.Run.ReportingCurrency, out var rate))
        {
            var fx = b.Input("alvirio.o.fx", "Exchange rate to reporting currency", rate, ExplanationFormat.Factor,
                FxSource(Code(item.Currency), b.Currency), status: ExplanationStatus.AggregatedOnly);
            // This value is computed here, not read from a result: 1,000 local at rate 0.9 shows
            // 900.
            b.Calc("alvirio.o.amount", "Other liability in reporting currency", item.Amount * rate, "{0}*{1}",
                new[] { local, fx }, ExplanationFormat.Amount, "Amount × exchange rate",
                Regulation.Alvirio.OwnFunds, status: ExplanationStatus.AggregatedOnly,
                note: "Counted in total liabilities (reducing own funds) and in the currency-risk net position of its currency (Art 188).");
        }
        else
        {
            b.NotApplicable("alvirio.o.amount", "Other liability in reporting currency",
                $"No exchange rate from {Code(item.Currency)} to {b.Currency}.", ExplanationFormat.Amount);
        }

        b.Headline("alvirio.o.amount");
        b.Summary("Other liabilities enter Solvency II only at portfolio level: in total liabilities (and so own funds) and " +
                  "in the net currency position used by the currency risk charge. They carry no interest, spread or underwriting charge of their own.");
        // Returns AggregatedOnly even when no rate was found, because the item counts only at
        // portfolio level.
        return b.Build(ExplanationStatus.AggregatedOnly);
    }

    // ------------------------------------------------------------------------------------
    // Generated interest-rate shocks
    // ------------------------------------------------------------------------------------

    private static void AddGeneratedInterestShocks(ExplanationBuilder b, ExplanationContext context)
    {
        var run = context.Run;
        // A missing shock set counts as no generated series, and only series for the run's current
        // regime are kept.
        var generated = (run.AlvirioInterestShocks?.GeneratedSeries ?? new List<AlvirioGeneratedShockSeries>())
                            .Where(x => x.Regime == run.Regime).ToList();
        // Collects the currencies whose upward risk-free curve came from the curve builder. The
        // codes are sorted ordinally so the text lists them in a stable order.
        var built = MimeNo.Engine.CurveBuilding.CurveBuildSelection.BuiltSolvencyIiCurrencies(run)
            .Where(c => MimeNo.Engine.CurveBuilding.CurveBuildSelection.IsBuiltSeries(run, run.Regime, c,
                CurveType.RFR, CurveScenario.Up))
            .Select(Code).OrderBy(x => x, StringComparer.Ordinal).ToList();
        var builtText = built.Count == 0 ? string.Empty : BuiltShockText(run, built);
        // With nothing generated, the section only says whether the curves were built or supplied,
        // and adds no worked example or table.
        if (generated.Count == 0)
        {
            if (built.Count > 0)
            {
                b.Text("alvirio.p.ir.curves", "Shocked risk-free curves", "Built by the Curve builder", builtText +
                       "; the Up and Down curves of any other currency are those entered on the Curves tab",
                       Regulation.Alvirio.InterestShockReform);
            }
            else
            {
                b.Text("alvirio.p.ir.curves", "Shocked risk-free curves", "Supplied",
                       "Curves tab: the Up and Down curves entered for each currency",
                       Regulation.Alvirio.Interest);
            }
            return;
        }

        // Risk-free series are preferred for the worked example; other curve types are used only
        // when no risk-free series was generated.
        var riskFreeGenerated = generated.Where(x => x.CurveType == CurveType.RFR).ToList();
        var summarySeries = riskFreeGenerated.Count > 0 ? riskFreeGenerated : generated;
        // The example uses the reporting currency if a summary series has it, otherwise the first
        // series' currency.
        var currency = summarySeries.Any(x => Same(x.Currency, run.ReportingCurrency))
            ? Code(run.ReportingCurrency) : Code(summarySeries[0].Currency);
        var methods = string.Join(" / ", generated.Select(x => x.Method).Distinct());
        // The scope lists at most 12 distinct currency codes, compared without regard to case.
        var scope = string.Join(", ", generated.Select(x => Code(x.Currency)).Distinct(StringComparer.OrdinalIgnoreCase).Take(12));
        var notes = generated.Select(x => x.Note).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
        b.Text("alvirio.p.ir.curves", "Shocked risk-free curves",
               generated.Any(x => x.ReplacedSupplied) ? "Generated (supplied curves replaced)" : "Generated where not supplied",
               $"Generated from the Base curves with the {methods} method " +
               $"({string.Join(" / ", generated.Select(x => x.TableSource).Distinct()).ToLowerInvariant()}) for {scope}" +
               (built.Count == 0 ? string.Empty : "; " + builtText),
               Regulation.Alvirio.InterestShockTables,
               "A curve with volatility adjustment is shocked on its basic risk-free curve and the adjustment is added unchanged." +
               (notes.Count == 0 ? string.Empty : " " + string.Join(" ", notes)));
        // Either scenario can be null when only one direction was generated for that currency.
        var up = summarySeries.FirstOrDefault(x => Same(x.Currency, currency) && x.Scenario == CurveScenario.Up);
        var down = summarySeries.FirstOrDefault(x => Same(x.Currency, currency) && x.Scenario == CurveScenario.Down);
        // An exact method-name match on either scenario hands over to the post-reform explanation.
        // The worked example and factor table below are then skipped.
        if (up?.Method == "Delegated Regulation 2026/269 (EU post-reform)"
            || down?.Method == "Delegated Regulation 2026/269 (EU post-reform)")
        {
            AddPostReformInterestShocks(b, run, currency, up, down);
            return;
        }

        // The labels use the returned point's own tenor, so they stay correct even if that tenor
        // is not exactly 10 years.
        var upAt10 = Nearest(up, 10);
        var downAt10 = Nearest(down, 10);
        // The upward example needs the point and its series; the downward part further needs a
        // downward point and series.
        if (upAt10 is not null && up is not null)
        {
            var tenor = upAt10.TenorYears.ToString("0.##", Inv);
            var basic = b.Input("alvirio.p.ir.gen.base", Clip(currency + " " + tenor + "-year basic risk-free rate", MaxSumItems),
                upAt10.BaseRate, ExplanationFormat.Rate, BaseCurveSource(run, currency), Regulation.Valuation.RiskFreeRates);
            var factorUp = b.Input("alvirio.p.ir.gen.upfactor", Clip("Upward shock factor at " + tenor + " years", MaxSumItems), upAt10.Factor,
                ExplanationFormat.Percent, ShockTableSource(up.TableSource, "Up"), Regulation.Alvirio.InterestShockTables);
            var minimum = b.Input("alvirio.p.ir.gen.min", "Minimum upward increase", up.MinimumUpIncrease,
                ExplanationFormat.Rate, "Art 166: at least one percentage point (scalar \"AlvirioInterestShockUpMinimum\")",
                Regulation.Alvirio.InterestShockTables);
            // The minimum is a floor on the increase. At 2% with factor 20%, the increase would be
            // 0.4%, so the 1-point minimum gives 3%. At 6%, 1.2% exceeds the minimum and the
            // result is 7.2%.
            Derive(b, "alvirio.p.ir.gen.up", Clip(currency + " " + tenor + "-year rate after the upward shock", MaxSumItems), upAt10.ShockedBasicRate,
                "{0}+MAX({0}*{1},{2})", new[] { basic, factorUp, minimum }, ExplanationFormat.Rate,
                "Rate + max(rate × factor, minimum increase)", "Generated upward shocked rate", Regulation.Alvirio.InterestUp);
            if (downAt10 is not null && down is not null)
            {
                var factorDown = b.Input("alvirio.p.ir.gen.downfactor", Clip("Downward shock factor at " + tenor + " years", MaxSumItems), downAt10.Factor,
                    ExplanationFormat.Percent, ShockTableSource(down.TableSource, "Down"), Regulation.Alvirio.InterestShockTables);
                // At 2% with factor 30% the shocked rate is 1.4%. A rate of −0.5% is left at
                // −0.5%.
                Derive(b, "alvirio.p.ir.gen.down", Clip(currency + " " + tenor + "-year rate after the downward shock", MaxSumItems), downAt10.ShockedBasicRate,
                    "IF({0}>0,{0}*(1-{1}),{0})", new[] { basic, factorDown }, ExplanationFormat.Rate,
                    "Rate × (1 − factor) for a positive rate; zero or negative rates are not shocked",
                    "Generated downward shocked rate", Regulation.Alvirio.InterestDown);
            }
        }

        var rows = new List<IReadOnlyList<object?>>();
        // Points are matched to each table tenor within 1e-9. Tenors with neither an up nor a down
        // point are skipped, and the base rate comes from the up point, or else from the down
        // point.
        foreach (var tenor in ShockTableTenors)
        {
            var u = up?.Points.FirstOrDefault(x => Math.Abs(x.TenorYears - tenor) < 1e-9);
            var d = down?.Points.FirstOrDefault(x => Math.Abs(x.TenorYears - tenor) < 1e-9);
            if (u is null && d is null) continue;
            rows.Add(TableRow(tenor, u?.BaseRate ?? d?.BaseRate, u?.Factor, u?.ShockedBasicRate, d?.Factor, d?.ShockedBasicRate));
        }
        // The table is added only when at least one tenor has a point.
        if (rows.Count > 0)
        {
            b.Table(new ExplanationTable
            {
                Title = "Generated interest-rate shocks — " + currency + " basic risk-free curve",
                Columns = new[]
                {
                    new ExplanationTableColumn("Maturity", ExplanationFormat.Years),
                    new ExplanationTableColumn("Base rate", ExplanationFormat.Rate),
                    new ExplanationTableColumn("Upward factor", ExplanationFormat.Percent),
                    new ExplanationTableColumn("Rate after upward shock", ExplanationFormat.Rate),
                    new ExplanationTableColumn("Downward factor", ExplanationFormat.Percent),
                    new ExplanationTableColumn("Rate after downward shock", ExplanationFormat.Rate),
                },
                Rows = rows,
                Note = "Factors of Art 166(1) and 167(1): the 1-year value below one year, 20% beyond 90 years, linear in between. " +
                       "The upward shock is at least one percentage point; zero or negative rates are not shocked downwards.",
            });
        }
    }
}
