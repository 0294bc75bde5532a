/*
 * Computes the SAM participation risk, operational risk, technical provisions with their risk
 * margin, the SCR after the deferred-tax adjustment, and the type-1 rows for securities financing
 * transactions, writing the figures and their source texts into S and the output rows. Each
 * calculation lets a matching input override its formula result, floored at zero.
 * CalculateOperational reads S.Bscr and sets _opFormula. CalculateTechnicalProvisions reads
 * _opFormula, S.LifeRisk, S.NonLifeRisk and S.ParticipationRisk, so it needs to run after the
 * operational and participation steps. CalculateScr reads S.OperationalRisk and
 * S.ParticipationRisk, so it also needs to run after both.
 */
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.SouthAfrica;

/// <summary>The South African "SAM" reporting mode: the capital calculation and the technical provisions,
/// computed on the shared pipeline's balance sheet.</summary>
internal sealed partial class SamCalculation
{
    /// <summary>Participation risk: the ParticipationLoss of the asset rows summed, the insurance-related
    /// participations counted; the ParticipationRisk input overrides.</summary>
    private void CalculateParticipations()
    {
        // The loss is summed over every asset row, while the count covers only the "Insurance
        // participation" category, so the two can describe different sets of rows.
        double rows = _out.Assets.Sum(x => x.ParticipationLoss);
        int count = _out.Assets.Count(x => x.Category == "Insurance participation");
        // A negative override becomes zero. The source text still reports the row total so the
        // override can be compared with it.
        if (_inputs.Item("ParticipationRisk") is { } v)
        {
            S.ParticipationRisk = Math.Max(0, v);
            S.ParticipationSource = "SAM tab, ParticipationRisk" + (count > 0 ? $" (the {count} participation row(s) give {rows:N0})" : string.Empty);
        }
        else
        {
            S.ParticipationRisk = rows;
            S.ParticipationSource = count > 0
                ? $"The equity shocks on {count} insurance-related participation(s), summed (FSI 4 Attachment 3)"
                : "No insurance-related participations";
        }
    }

    /// <summary>Operational risk (FSI 4.4): Op_premiums, Op_provisions, the cap on the BSCR, the investment
    /// charge per investment category; the OperationalRisk input overrides.</summary>
    private void CalculateOperational()
    {
        // "Other liability" rows are left out. Rows whose Business is neither "Life" nor
        // "Non-life" stay in all, so they can still count toward the investment charge, but they
        // add no premiums or provisions.
        List<SamLiabilityChargeResult> all = _out.Liabilities.Where(x => x.LiabilityKind != "Other liability").ToList();
        List<SamLiabilityChargeResult> ann = all.Where(x => x.Business == "Life").ToList();
        List<SamLiabilityChargeResult> nonLife = all.Where(x => x.Business == "Non-life").ToList();
        // Any block with assets under management or investment expenses joins the investment
        // charge, whatever its business.
        List<SamLiabilityChargeResult> invested = all.Where(x => x.AssetsUnderManagement > 0 || x.InvestmentExpenses > 0).ToList();

        double annuityEp = ann.Sum(x => x.EarnedPremium12m);
        double otherEp = nonLife.Sum(x => x.EarnedPremium12m);

        // Null means no block in the group has a current or prior premium figure.
        double? unearnedAnnuity = PriorEarnedPremiums(ann);
        double? unearnedOther = PriorEarnedPremiums(nonLife);

        double prAnnuity = SamFactors.OpPremiumLife(_book).Value;
        double prOther = SamFactors.OpPremiumNonLife(_book).Value;
        // When neither group has any premium history, growth is fixed at 1.2 and the book factor
        // is not read.
        double growth = unearnedAnnuity is null && unearnedOther is null ? 1.2 : SamFactors.OpGrowth(_book).Value;
        S.OperationalPremiums = SamEngine.OperationalPremiums(annuityEp, unearnedAnnuity, otherEp, unearnedOther, prAnnuity, prOther, growth);

        // Op_provisions: the life and non-life provisions factors on the positive net best estimates.
        double lifeBel = ann.Sum(x => x.NetBestEstimate);
        double nonLifeBel = nonLife.Sum(x => x.NetBestEstimate);
        S.OperationalProvisions = SamFactors.OpProvisionsLife(_book).Value * Math.Max(0, lifeBel)
            + SamFactors.OpProvisionsNonLife(_book).Value * Math.Max(0, nonLifeBel);

        // The larger of the two measures is kept in _opFormula because the risk margin reuses it
        // without the investment charge or any input override.
        _opFormula = Math.Max(S.OperationalPremiums, S.OperationalProvisions);
        S.OperationalFormula = _opFormula;

        double cap = SamFactors.OpCap(_book).Value;
        // For example, with a cap factor of 0.3 and a BSCR of 1,000, the cap is 300.
        S.OperationalCap = cap * S.Bscr;

        List<string> opInvParts = new();
        double opInv = 0;
        if (invested.Count > 0)
        {
            double factor = SamFactors.OpInvestmentExpense(_book).Value;
            // Categories are handled in key order, so the source text lists them in the same order
            // on every run.
            foreach (var cat in invested.GroupBy(x => x.InvestmentCategory).OrderBy(x => x.Key))
            {
                double expenses = cat.Sum(x => x.InvestmentExpenses);
                double aum = cat.Sum(x => x.AssetsUnderManagement);
                double aumReq = SamFactors.OpAum(_book, cat.Key, aum, _rand);
                // For example, with a factor of 25% and expenses of 400, the expense charge is
                // 100. If the AUM requirement is 80, the category charge is 100.
                double catOp = Math.Max(factor * expenses, aumReq);
                opInv += catOp;
                foreach (var lia in cat)
                {
                    // The category charge is shared out by each block's assets under management:
                    // 100 over AUM of 300 and 700 gives 30 and 70. With no AUM it is split equally
                    // among the category's rows.
                    lia.OperationalInvestment = aum > 1e-9 ? catOp * lia.AssetsUnderManagement / aum : catOp / cat.Count();
                }
                opInvParts.Add($"category {cat.Key}: max({factor:P0} × expenses {expenses:N0}, OpAUM {aumReq:N0} on {aum:N0})");
                // With no expenses, the expense term is zero and the category charge equals the
                // AUM requirement.
                if (expenses <= 0)
                {
                    Issue("Information", "Operational risk", string.Empty,
                        $"Investment category {cat.Key} has no SAM_Expenses12m: OpInvestment uses the AUM bands only (FSI 4.4 6.1).");
                }
            }
        }
        S.OperationalInvestment = opInv;

        (double value, bool capped) op = SamEngine.OperationalRisk(S.OperationalPremiums, S.OperationalProvisions, S.Bscr, cap, opInv);
        double operationalRisk = op.value;
        bool capped = op.capped;
        S.OperationalCapped = capped;
        S.OperationalRisk = operationalRisk;
        S.OperationalSource = $"min({cap:P0} × BSCR {S.Bscr:N0}, max(Op_premiums {S.OperationalPremiums:N0}, Op_provisions {S.OperationalProvisions:N0}))"
            + (opInv > 0 ? $" + OpInvestment {opInv:N0} ({string.Join("; ", opInvParts)})" : string.Empty)
            + (capped ? "; capped" : string.Empty) + " (FSI 4.4)";

        // The override replaces only the final risk. OperationalCapped, OperationalInvestment and
        // the per-row allocations keep their formula values.
        if (_inputs.Item("OperationalRisk") is { } v)
        {
            double formula = S.OperationalRisk;
            S.OperationalRisk = Math.Max(0, v);
            S.OperationalSource = $"SAM tab, OperationalRisk (the formula gives {formula:N0})";
        }
        // The note is raised only when there are liability blocks and none of them has earned
        // premium.
        if (all.Count > 0 && annuityEp + otherEp <= 0)
        {
            Issue("Information", "Operational risk", string.Empty,
                "No earned premiums (SAM_EarnedPremium12m): Op_premiums is zero and the technical provisions decide the operational risk.");
        }
    }

    /// <summary>The earned premiums of the twelve months before (pEarn): SAM_EarnedPremiumPrior12m summed, a
    /// block without it counting its current premium (no growth; model assumption); null when no block has
    /// either figure.</summary>
    private static double? PriorEarnedPremiums(List<SamLiabilityChargeResult> rows) =>
        rows.Any(x => x.EarnedPremium12m != 0 || x.EarnedPremiumPrior12m is not null)
            ? rows.Sum(x => x.EarnedPremiumPrior12m ?? x.EarnedPremium12m)
            : null;

    /// <summary>The technical provisions (FSI 2.2): best estimates summed, the curve adjustment, the risk
    /// margin; the RiskMargin input overrides.</summary>
    private void CalculateTechnicalProvisions()
    {
        // The same filter as the operational risk: every liability except "Other liability".
        List<SamLiabilityChargeResult> devices = _out.Liabilities.Where(x => x.LiabilityKind != "Other liability")
            .ToList();
        S.BestEstimate = devices.Sum(x => x.BestEstimate);
        S.NetBestEstimate = devices.Sum(x => x.NetBestEstimate);
        S.CurveValuationAdjustment = _curveValuationAdjustment;

        double coc = SamFactors.CostOfCapital(_book).Value;
        S.CostOfCapitalRate = coc;
        double t1 = ReinsuranceType1();
        double[,] matrix = SamFactors.BscrCorrelation(_book);
        // The three charges must stay in this order to match the rows of the BSCR correlation
        // matrix.
        double rmScr = SamFactors.Aggregate(new[] { t1, S.LifeRisk, S.NonLifeRisk }, matrix);
        // The reference SCR: the reinsurance type-1 default, life and non-life risks correlated, plus the
        // operational risk (capped on that correlated amount) and the participation risk.
        double opReference = Math.Min(SamFactors.OpCap(_book).Value * rmScr, _opFormula);
        S.RiskMarginReferenceScr = rmScr + opReference + S.ParticipationRisk;
        // Only blocks with a positive net best estimate and a positive duration are used. The
        // duration is weighted by net best estimate: 100 at 5 and 300 at 9 give (500 + 2,700) /
        // 400 = 8.
        List<SamLiabilityChargeResult> withDuration = devices.Where(x => x.NetBestEstimate > 0 && x.Duration is > 0).ToList();
        double wtNet = withDuration.Sum(x => x.NetBestEstimate);
        S.RiskMarginDuration = wtNet > 1e-9 ? withDuration.Sum(x => x.NetBestEstimate * x.Duration!.Value) / wtNet : 0;
        double oneYear = OneYearRate();
        if (_inputs.Item("RiskMargin") is { } v)
        {
            S.RiskMargin = Math.Max(0, v);
            S.RiskMarginSource = "SAM tab, RiskMargin";
        }
        else
        {
            // For example, 6% × 1,000 × 8 / 1.05 gives a risk margin of about 457.14.
            S.RiskMargin = coc * S.RiskMarginReferenceScr * S.RiskMarginDuration / (1 + oneYear);
            S.RiskMarginSource = $"{coc:P0} × reference SCR {S.RiskMarginReferenceScr:N0} × modified duration {S.RiskMarginDuration:0.00} ÷ (1 + {oneYear:P2})" +
                $" (FSI 2.2 14; a duration simplification of the projected SCRs, which 14.18–14.20 allow — model assumption)";
            // The note is raised only when liabilities exist but none of them gave a usable
            // duration.
            if (devices.Count > 0 && S.RiskMarginDuration <= 0)
            {
                Issue("Information", "Risk margin", string.Empty, "No liability duration: the risk margin is zero (enter RiskMargin on the SAM tab).");
            }
        }
        // The provisions start from the net best estimate, not the gross one.
        S.TechnicalProvisions = S.NetBestEstimate + S.IlliquidityAdjustment + S.RiskMargin + Item("ValuationAdjustment");
    }

    /// <summary>The type-1 counterparty default charge on reinsurance: the reinsurance assets and the ceded
    /// reserves that carry a type-1 LGD, merged per counterparty.</summary>
    private double ReinsuranceType1()
    {
        List<(string Name, int Step, double Lgd)> exposures = new();
        // Only reinsurance assets and recoverables with a positive type-1 LGD are counted. Each is
        // keyed by its own counterparty name.
        foreach (SamAssetChargeResult a in _out.Assets.Where(x => x.Category is "Reinsurance asset" or "Reinsurance recoverable" && x.Type1Lgd > 0))
        {
            exposures.Add((a.Counterparty, a.Step, a.Type1Lgd));
        }
        // The reserves ceded to reinsurers, grouped under their credit quality step.
        foreach (SamLiabilityChargeResult l in _out.Liabilities.Where(x => x.Type1Lgd > 0))
        {
            // Ceded reserves take a name built from the reinsurer step, so all reserves at the
            // same step merge into one counterparty.
            exposures.Add(($"Reinsurers at {SamItemCatalog.StepDisplay(l.ReinsurerStep)}", l.ReinsurerStep, l.Type1Lgd));
        }
        // With no exposures the charge is zero, and the variance and multiplier are not computed.
        if (exposures.Count == 0)
        {
            return 0;
        }
        // The exposures on the same counterparty are merged before the charge.
        List<(string Name, double Amount, double Lgd, int Step)> counterparties = Type1Counterparties(exposures);
        double variance = SamFactors.Type1Variance(counterparties.Select(x => (x.Amount, x.Lgd)));
        // The requirement takes the summed LGD over the merged counterparties, their variance, and
        // the book multiplier.
        return SamEngine.Type1Requirement(counterparties.Sum(x => x.Lgd), variance, SamFactors.Type1Multiplier(_book).Value);
    }

    /// <summary>The one-year risk-free rate for the risk margin: the SAM regime curve when loaded, else
    /// the base RFR curve, else zero.</summary>
    private double OneYearRate()
    {
        // A loaded SAM risk-free curve for the home currency takes precedence over the base
        // curves.
        RegimeCurveSet set = new(_run.RegimeCurves);
        Func<double, double>? curve = set.Curve("SAM", _home, "RiskFree");
        if (curve is not null)
        {
            // The curve is read at term 1.
            return curve(1);
        }
        try
        {
            CurveSet cs = new(_run.Curves, false);
            // Only an InvalidOperationException from the base curve lookup is turned into zero.
            // Any other exception propagates.
            return cs.Rate(_run.Regime, _home, CurveType.RFR, CurveScenario.Base, 1);
        }
        catch (InvalidOperationException)
        {
            return 0;
        }
    }

    /// <summary>The SCR: SCR_shock = BSCR + Operational_risk + ParticipationRisk; Adj_DT = −min(TaxRate ×
    /// SCR_shock, net deferred tax liabilities + TaxRate × projected taxable profits); SCR = max(0,
    /// SCR_shock + Adj_DT).</summary>
    private void CalculateScr()
    {
        S.ScrShock = S.Bscr + S.OperationalRisk + S.ParticipationRisk;
        // An input tax rate is clamped to between 0 and 1. The book rate is used only when there
        // is no input.
        S.TaxRate = _inputs.Item("TaxRate") is { } rate ? Math.Clamp(rate, 0, 1) : SamFactors.TaxRate(_book).Value;
        // Negative deferred tax liabilities or projected profits count as zero, so the capacity is
        // never negative.
        S.DeferredTaxCapacity = Math.Max(0, Item("NetDeferredTaxLiabilities")) + S.TaxRate * Math.Max(0, Item("ProjectedTaxableProfits"));
        if (_inputs.Item("AdjustmentDeferredTaxes") is { } v)
        {
            // Only the size of the input is used: both 50 and −50 give an adjustment of −50.
            S.AdjustmentDeferredTaxes = -Math.Abs(v);
            S.DeferredTaxSource = "SAM tab, AdjustmentDeferredTaxes (a reduction; Adj_DT is not positive, FSI 4 Attachment 5)";
        }
        else
        {
            double cap = S.TaxRate * S.ScrShock;
            // For example, with a tax rate of 28% and an SCR_shock of 1,000, the cap is 280. With
            // a capacity of 200, the adjustment is −200 and the SCR is 800.
            S.AdjustmentDeferredTaxes = -Math.Min(cap, S.DeferredTaxCapacity);
            S.DeferredTaxSource = S.DeferredTaxCapacity > 0
                ? $"−min(tax rate {S.TaxRate:P0} × SCR_shock {S.ScrShock:N0} = {cap:N0}, net deferred tax liabilities {Item("NetDeferredTaxLiabilities"):N0} + {S.TaxRate:P0} × projected profits {Item("ProjectedTaxableProfits"):N0}) (FSI 4 Attachment 5)"
                : "No NetDeferredTaxLiabilities or ProjectedTaxableProfits: no loss-absorbing capacity of deferred taxes";
        }
        // The floor keeps the SCR at zero or above whatever the adjustment is.
        S.Scr = Math.Max(0, S.ScrShock + S.AdjustmentDeferredTaxes);
    }

    // ---- securities financing transactions: the type-1 default of each transaction ----------------

    private void CalculateFinancing()
    {
        // Transaction inputs are indexed by Id so that each shared result can be matched to its
        // input.
        Dictionary<string, SecuritiesFinancingTransactionInput> sftAll = CanadaCommon.ById(_run.SecuritiesFinancingTransactions, x => x.Id);
        // The LGD factor is read from the book only when there are transactions.
        double t1Lgd = _shared.SecuritiesFinancingTransactions.Count > 0 ? SamFactors.DerivativeLgd(_book).Value : 0;
        foreach (SecuritiesFinancingTransactionResult sr in _shared.SecuritiesFinancingTransactions)
        {
            if (!sftAll.TryGetValue(sr.Id, out SecuritiesFinancingTransactionInput? s))
            {
                // A result with no matching input gets no output row.
                continue;
            }
            _tradeLines.TryGetValue(s.Id, out SamTradeLineInput? line);
            (int getStep, string stepSource) = SamClassifier.TradeStep(line, s.CounterpartyCqs, s.IcsCredit?.RatingCategory);
            double gross = Math.Max(0, sr.GrossCounterpartyExposure);
            (double collateral, double owed) = SecuritiesFinancingTransactionEngine.RegimeExposure(sr, line?.Collateral);
            // The type-1 LGD is the factor times the amount the engine returns as owed, floored at
            // zero. Gross exposure and collateral are stored for display.
            _out.SecuritiesFinancingTransactions.Add(new SamSftChargeResult
            {
                TransactionId = s.Id,
                Name = s.Name,
                TransactionType = s.TransactionType,
                Counterparty = s.Counterparty,
                Step = getStep < 1 ? 18 : getStep,
                StepSource = getStep < 1 ? stepSource + " (step 18)" : stepSource,
                AssetValue = sr.AssetValue,
                LiabilityValue = sr.LiabilityValue,
                GrossExposure = gross,
                Collateral = collateral,
                Type1Lgd = Math.Max(0, t1Lgd * owed),
                Note = $"Type 1 default: LGD {t1Lgd:P0} × (exposure {gross:N0} − collateral and amounts owed to the counterparty {collateral:N0}). {SecuritiesFinancingTransactionEngine.RegimeExposureNote(sr, line?.Collateral)}",
            });
        }
    }
}
