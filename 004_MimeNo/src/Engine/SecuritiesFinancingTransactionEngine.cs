/*
 * Values a securities financing transaction by projecting its dated financing, fee, principal and
 * margin cashflows, discounting each on base, up and down risk-free curves, and deriving
 * interest-rate losses and counterparty exposure figures. Calculate is the main entry: it
 * validates, takes rows from GenerateCashflows, sums their present values, applies a calibration
 * shift, and then chains the counterparty helpers (treatment, gross exposure, haircut collateral,
 * eligible netting) into an LGD and indicative capital. GenerateCashflows merges payment dates,
 * margin dates and maturity into one ordered schedule. It walks that schedule carrying the accrual
 * start, margin start, collateral balance and accumulated cash margin from event to event. When
 * the run has Solvency II disabled, the up and down legs reuse base figures and capital is zero.
 */
using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>
/// Transaction-level SFT engine. The SFT itself prices only its incremental
/// financing/fee/counterparty effect; underlying loaned or transferred securities
/// and collateral are realised through ordinary linked asset rows.
/// </summary>
public static class SecuritiesFinancingTransactionEngine
{
    /// <summary>
    /// Cap on projected dates, checked while margin dates are built and again after all events are
    /// merged, so a small MarginFrequencyDays over a long term throws instead of producing a huge
    /// row list.
    /// </summary>
    private const int MaximumProjectedEvents = 5000;

    /// <summary>EU valuations on or after this date default to Type 1 counterparty treatment.</summary>
    public static readonly DateTime EuType1EffectiveDate = new(2027, 1, 30);

    /// <summary>
    /// The result reports two exposure views: LGD uses collateral haircut only under the resolved
    /// Type 1 treatment, while NetCounterpartyExposure uses RecognisedCollateral, which always
    /// applies the Type 1 test regardless of the resolved treatment.
    /// </summary>
    public static SecuritiesFinancingTransactionResult Calculate(RunModel run, SecuritiesFinancingTransactionInput input, CurveSet curves)
    {
        Validate(run, input);
        var solvencyEnabled = SolvencyCalculationEngine.IsSolvencyIiEnabled(run);
        var rows = GenerateCashflows(run, input, curves);
        var baseValue = rows.Sum(x => x.BasePv);
        // With Solvency II off, up and down equal base, so both losses below come out zero.
        var upValue = solvencyEnabled ? rows.Sum(x => x.UpPv) : baseValue;
        var downValue = solvencyEnabled ? rows.Sum(x => x.DownPv) : baseValue;
        var fx = FxConverter.Rate(run, input.Currency, run.ReportingCurrency);
        // An explicit calibration adjustment wins; otherwise, with UseCurrentCarryingValue, the
        // shift makes the adjusted base equal the converted carrying value. Example: carrying
        // value 1,000 local, fx 1.2, model PV 1,150 gives a shift of 50 and an adjusted base of
        // 1,200.
        var calibrationAdjustmentBase = input.HasCalibrationAdjustment
            ? input.CalibrationAdjustmentBase
            : input.UseCurrentCarryingValue ? input.CurrentCarryingValueLocal * fx - baseValue : 0;
        var adjustedBaseValue = baseValue + calibrationAdjustmentBase;
        // The same shift is added to every scenario, so it moves values but leaves the up and down
        // losses unchanged.
        var adjustedUpValue = upValue + calibrationAdjustmentBase;
        var adjustedDownValue = downValue + calibrationAdjustmentBase;
        // A loss is only the drop from base; a scenario that raises value scores zero. Example:
        // base 100, up 97, down 102 gives upLoss 3 and downLoss 0.
        var upLoss = Math.Max(0, adjustedBaseValue - adjustedUpValue);
        var downLoss = Math.Max(0, adjustedBaseValue - adjustedDownValue);
        var treatment = ResolveCounterpartyTreatment(run, input);
        var gross = GrossCounterpartyExposureBase(run, input, adjustedBaseValue);
        var collateralAfterHaircut = RiskAdjustedCollateralBase(run, input, treatment);
        // Netting is capped at the exposure left after collateral. Example: gross 100, collateral
        // 30, nettable 90 gives netting 70 and LGD 0; with nettable 20, netting is 20 and LGD is
        // 50.
        var nettingLiability = EligibleNettingLiabilityBase(run, input, gross, collateralAfterHaircut);
        var lgd = Math.Max(0, gross - collateralAfterHaircut - nettingLiability);
        var collateral = RecognisedCollateralBase(run, input);
        var nettingLiabilityValue = NettableLiabilityBase(run, input);
        var pd = solvencyEnabled ? CounterpartyPd(run, input.CounterpartyCqs) : 0;
        // Type 1 capital is 3·sqrt(pd(1−pd)) times LGD, capped at LGD; for pd 0.01 that factor is
        // about 0.30. Type 2 takes 90% of LGD when past due over three months, else 15%. Any other
        // treatment, such as "Excluded / manual", gets zero.
        var indicativeCapital = !solvencyEnabled ? 0
            : treatment.Equals("Type 1", StringComparison.OrdinalIgnoreCase) ? Math.Min(lgd, 3.0 * Math.Sqrt(Math.Max(0, pd * (1 - pd))) * lgd)
            : treatment.Equals("Type 2", StringComparison.OrdinalIgnoreCase) ? lgd * (input.PastDueOver3Months ? 0.9 : 0.15) : 0;
        // AssetValue and LiabilityValue split the signed adjusted base by sign. A tie in losses
        // binds "Up". The collateralisation ratio counts only unhaircut collateral held by the
        // insurer and is zero when gross exposure is effectively nil. Peak posted and received
        // come from the sign of each row's collateral transfer.
        return new SecuritiesFinancingTransactionResult
        {
            Id = input.Id,
            Name = input.Name,
            TransactionType = input.TransactionType,
            Currency = input.Currency,
            BaseCurrency = run.ReportingCurrency,
            FxRateToBase = fx,
            BaseValue = adjustedBaseValue,
            AssetValue = Math.Max(0, adjustedBaseValue),
            LiabilityValue = Math.Max(0, -adjustedBaseValue),
            InterestUpValue = adjustedUpValue,
            InterestDownValue = adjustedDownValue,
            InterestUpLoss = upLoss,
            InterestDownLoss = downLoss,
            InterestScr = solvencyEnabled ? Math.Max(upLoss, downLoss) : 0,
            BindingDirection = solvencyEnabled ? (upLoss >= downLoss ? "Up" : "Down") : "N/A",
            ModelBaseValueBeforeCalibration = baseValue,
            CalibrationAdjustmentBase = calibrationAdjustmentBase,
            GrossCounterpartyExposure = gross,
            RiskAdjustedCollateral = collateralAfterHaircut,
            EligibleNettingLiability = nettingLiability,
            RecognisedCollateral = collateral,
            NettableLiability = nettingLiabilityValue,
            NetCounterpartyExposure = Math.Max(0, gross - collateral - nettingLiabilityValue),
            CounterpartyLgd = lgd,
            CounterpartyPd = pd,
            ResolvedCounterpartyTreatment = treatment,
            IndicativeCounterpartyCapital = indicativeCapital,
            CollateralisationRatio = gross <= 1e-12 ? 0 : (input.CollateralHeldByInsurer ? Math.Max(0, input.CollateralMarketValue) * fx : 0) / gross,
            ExpectedMaturityDate = EffectiveMaturityDate(run, input),
            TotalFinancingInterest = rows.Sum(x => x.BaseFinancingInterest),
            TotalLendingFee = rows.Sum(x => x.BaseLendingFee),
            TotalCashCollateralRebate = rows.Sum(x => x.BaseCashCollateralRebate),
            TotalCashMarginMovement = rows.Sum(x => x.BaseCashMarginCashflow),
            PeakCollateralPosted = rows.Where(x => x.CollateralTransfer < 0).Select(x => -x.CollateralTransfer).DefaultIfEmpty(0).Max(),
            PeakCollateralReceived = rows.Where(x => x.CollateralTransfer > 0).Select(x => x.CollateralTransfer).DefaultIfEmpty(0).Max(),
            Rows = rows
        };
    }

    /// <summary>
    /// Runs Calculate and packages the result with scenario context and text explanations;
    /// regulatory text is built only when Solvency II is enabled for the run.
    /// </summary>
    public static SecuritiesFinancingTransactionInvestigation Investigate(RunModel run, SecuritiesFinancingTransactionInput input, CurveSet curves)
    {
        var result = Calculate(run, input, curves);
        return new SecuritiesFinancingTransactionInvestigation
        {
            ActiveScenario = run.ActiveScenario,
            ActiveKeyRateBucket = run.ActiveKeyRateBucket,
            Input = input,
            Result = result,
            Rows = result.Rows,
            RegulatoryExplanation = SolvencyCalculationEngine.IsSolvencyIiEnabled(run)
                ? RegulatoryExplanation(run, input, result.ResolvedCounterpartyTreatment)
                : "Solvency II overlay disabled; regulatory counterparty classification and capital are not calculated.",
            AccountingExplanation = AccountingExplanation(input)
        };
    }

    public static List<SecuritiesFinancingCashflowRow> GenerateCashflows(RunModel run, SecuritiesFinancingTransactionInput input, CurveSet curves)
    {
        Validate(run, input);
        var solvencyEnabled = SolvencyCalculationEngine.IsSolvencyIiEnabled(run);
        var start = run.ValuationDate.Date;
        // A missing StartDate means the trade starts at the valuation date; a later start date
        // makes it forward-starting.
        var first = (input.StartDate ?? start).Date;
        var maturity = EffectiveMaturityDate(run, input);
        // Returns no rows when maturity is not after the valuation date.
        if (maturity <= start) return new();
        var fx = FxConverter.Rate(run, input.Currency, run.ReportingCurrency);
        // Financing runs from the later of the start and valuation dates, so a start in the past
        // is truncated to the valuation date.
        var firstFinancing = first > start ? first : start;
        var paymentDates = BuildPaymentDates(firstFinancing, maturity, input.PaymentFrequency);
        var marginDates = BuildMarginDates(firstFinancing, maturity, input);
        // Maturity is appended, and Distinct collapses dates present in both schedules, so each
        // date yields one row.
        var events = paymentDates.Concat(marginDates).Append(maturity).Distinct().OrderBy(x => x).ToList();
        if (events.Count > MaximumProjectedEvents) throw new InvalidOperationException($"SFT {input.Id} generates {events.Count:N0} events. Increase MarginFrequencyDays or shorten the projection so it remains below {MaximumProjectedEvents:N0} events.");
        var rows = new List<SecuritiesFinancingCashflowRow>();
        var period = 0;
        // With no market value given, the security value falls back to the principal and is held
        // constant for the whole projection.
        var securityValue = Math.Max(0, input.UnderlyingSecurityMarketValue > 0 ? input.UnderlyingSecurityMarketValue : input.Principal);
        var collateralRequirement = Math.Max(0, input.CollateralMarketValue);
        // The collateral balance starts at the input market value and is mutated by each margin
        // event below.
        var collateralBalance = collateralRequirement;
        var accrualStart = firstFinancing;
        var marginStart = firstFinancing;
        // Running total of cash margin, so that a securities loan can hand back exactly that
        // accumulated margin at termination.
        var closingCash = 0.0;
        // A forward start adds a row on the start date for the initial principal or
        // cash-collateral exchange and the opening collateral transfer. A cash change is booked
        // only for cash collateral on a transaction that is not a securities loan.
        if (first > start)
        {
            var t = YearFraction(start, first, input.DayCountConvention);
            var exchange = InitialCashExchange(input);
            var transfer = input.CollateralType.Equals("None", StringComparison.OrdinalIgnoreCase) ? 0 : input.CollateralTransferSign * collateralRequirement;
            var cashChange = input.CollateralType.Equals("Cash", StringComparison.OrdinalIgnoreCase) && !input.IsSecuritiesLoan ? transfer : 0;
            rows.Add(BuildRow(run, input, curves, period++, "Initial exchange", first, t, 0, exchange, 0, 0, 0, 0, 0, collateralRequirement, collateralRequirement, transfer, cashChange, "Forward-start initial financing and collateral transfer", fx));
        }
        foreach (var date in events)
        {
            // Maturity counts as both a payment and a margin event, even when it appears in
            // neither generated schedule.
            var isPayment = paymentDates.Contains(date) || date == maturity;
            var isMargin = marginDates.Contains(date) || date == maturity;
            var finalEvent = date == maturity;
            // Discounting time is floored at one day so a zero year fraction still yields a
            // positive horizon.
            var t = Math.Max(1.0 / 365.0, YearFraction(start, date, input.DayCountConvention));
            double accrual = 0, baseInterest = 0, upInterest = 0, downInterest = 0, lendingFee = 0, rebate = 0, principalCashflow = 0, baseRate = 0, upRate = 0, downRate = 0;
            if (isPayment)
            {
                // Accrual runs from the previous payment (or the financing start), floored at one
                // day.
                accrual = Math.Max(1.0 / 365.0, YearFraction(accrualStart, date, input.DayCountConvention));
                baseRate = FinancingRate(run, input, curves, CurveScenario.Base, accrualStart, date);
                upRate = solvencyEnabled ? FinancingRate(run, input, curves, CurveScenario.Up, accrualStart, date) : baseRate;
                downRate = solvencyEnabled ? FinancingRate(run, input, curves, CurveScenario.Down, accrualStart, date) : baseRate;
                var principal = Math.Max(0, input.Principal);
                // Only repo-style trades accrue interest. Example: principal 1,000,000, rate 4%,
                // accrual 0.25, sign +1 gives 10,000. Securities loans instead earn a fee on the
                // security value, less a rebate on cash collateral with the opposite sign.
                baseInterest = input.IsRepoStyle ? input.FinancingRateSign * principal * baseRate * accrual : 0;
                upInterest = input.IsRepoStyle ? input.FinancingRateSign * principal * upRate * accrual : 0;
                downInterest = input.IsRepoStyle ? input.FinancingRateSign * principal * downRate * accrual : 0;
                lendingFee = input.IsSecuritiesLoan ? input.LendingFeeSign * securityValue * input.AnnualLendingFeeRate * accrual : 0;
                rebate = input.IsSecuritiesLoan ? -input.LendingFeeSign * Math.Max(0, input.CashCollateralAmount) * input.CashCollateralRebateRate * accrual : 0;
                // At maturity a repo-style trade returns its principal. Any other trade returns
                // its cash collateral, which is zero when none is held.
                if (finalEvent) principalCashflow = input.IsRepoStyle ? input.PrincipalSign * Math.Max(0, input.Principal) : input.CashCollateralReturnSign * Math.Max(0, input.CashCollateralAmount);
                accrualStart = date;
            }
            // Defaults to the carried balance, so rows without margin processing report an
            // unchanged requirement.
            var requirement = collateralBalance;
            double collateralTransfer = 0, cashMargin = 0;
            if (isMargin && input.GenerateMarginCashflows && !input.CollateralType.Equals("None", StringComparison.OrdinalIgnoreCase))
            {
                var marginAccrual = Math.Max(0, YearFraction(marginStart, date, input.DayCountConvention));
                // The balance compounds at the annual growth rate over the margin interval, and
                // the base is floored so a rate at or below −100% cannot produce a negative power.
                // Example: 100 at 5% over 0.5 years gives about 102.47.
                collateralBalance *= Math.Pow(Math.Max(1e-8, 1 + input.CollateralAnnualGrowthRate), marginAccrual);
                var transactionValue = input.IsRepoStyle ? Math.Max(0, input.Principal) : securityValue;
                // The requirement is recomputed as transaction value times target ratio, ignoring
                // the carried balance.
                requirement = transactionValue * Math.Max(0, input.TargetCollateralisationRatio);
                if (!finalEvent)
                {
                    var difference = requirement - collateralBalance;
                    var threshold = Math.Max(0, input.MarginThreshold);
                    var minimum = Math.Max(0, input.MinimumTransferAmount);
                    // Margin moves only when the gap strictly exceeds the threshold and also
                    // reaches the minimum transfer. Example: requirement 105, balance 100,
                    // threshold 2, minimum 3 gives a transfer of 5. A gap of 2.5 clears the
                    // threshold but not the minimum, so nothing moves.
                    if (Math.Abs(difference) > threshold && Math.Abs(difference) >= minimum)
                    {
                        collateralTransfer = input.CollateralTransferSign * difference;
                        collateralBalance += difference;
                        // Only cash collateral turns a transfer into a cash flow that enters PV
                        // and the running cash total.
                        if (input.CollateralType.Equals("Cash", StringComparison.OrdinalIgnoreCase))
                        {
                            cashMargin = collateralTransfer;
                            closingCash += cashMargin;
                        }
                    }
                }
                else
                {
                    // At termination the whole balance is released with the opposite sign. The
                    // recomputed requirement is reported but not called.
                    collateralTransfer = -input.CollateralTransferSign * collateralBalance;
                    if (input.CollateralType.Equals("Cash", StringComparison.OrdinalIgnoreCase))
                    {
                        // For a securities loan the original cash collateral already returns
                        // through principalCashflow, so only the accumulated margin cash is
                        // reversed here. Other trades pay back the full released balance.
                        cashMargin = input.IsSecuritiesLoan ? -closingCash : collateralTransfer;
                    }
                    collateralBalance = 0;
                    closingCash = 0;
                }
                marginStart = date;
            }
            var type = finalEvent ? "Termination" : isPayment && isMargin ? "Payment + margin" : isPayment ? "Financing payment" : "Margin";
            var note = finalEvent ? "Final financing payment, principal/cash-collateral return and collateral release" : isPayment && isMargin ? "Periodic interest/fee and margin event" : isPayment ? "Periodic financing interest / lending fee" : "Variation-margin transfer";
            rows.Add(BuildRow(run, input, curves, period++, type, date, t, accrual, principalCashflow, baseInterest, upInterest, downInterest, lendingFee, rebate, requirement, collateralBalance, collateralTransfer, cashMargin, note, fx, baseRate, upRate, downRate));
        }
        // Rows are ordered by date, with ties kept in creation order through Period.
        return rows.OrderBy(x => x.PaymentDate).ThenBy(x => x.Period).ToList();
    }

    /// <summary>
    /// Converts payments per year into a whole-month step: 4 gives 3 months, 5 rounds 2.4 down to
    /// 2, and frequencies so high that the step rounds to 0 are lifted to 1 month.
    /// </summary>
    private static List<DateTime> BuildPaymentDates(DateTime start, DateTime maturity, int frequency)
    {
        var result = new List<DateTime>();
        var months = Math.Max(1, (int)Math.Round(12.0 / Math.Max(1, frequency)));
        var date = start.AddMonths(months).Date;
        // Each date is derived from the previous one, so a month-end shortening carries forward
        // (Jan 31, Feb 28, Mar 28), and maturity is always the last entry.
        while (date < maturity) { result.Add(date); date = date.AddMonths(months).Date; }
        result.Add(maturity);
        return result;
    }

    /// <summary>
    /// Returns no margin dates when margining is off, collateral type is "None" or collateral value
    /// is not positive. Otherwise it steps by at least one day and ends with maturity.
    /// </summary>
    private static List<DateTime> BuildMarginDates(DateTime start, DateTime maturity, SecuritiesFinancingTransactionInput input)
    {
        if (!input.GenerateMarginCashflows || input.CollateralType.Equals("None", StringComparison.OrdinalIgnoreCase) || input.CollateralMarketValue <= 0) return new();
        var result = new List<DateTime>();
        var days = Math.Max(1, input.MarginFrequencyDays);
        var date = start.AddDays(days).Date;
        while (date < maturity)
        {
            result.Add(date);
            if (result.Count > MaximumProjectedEvents) throw new InvalidOperationException($"SFT {input.Id} margin schedule exceeds {MaximumProjectedEvents:N0} events. Increase MarginFrequencyDays.");
            date = date.AddDays(days).Date;
        }
        result.Add(maturity);
        return result;
    }

    /// <summary>
    /// The opening exchange carries the opposite sign of the terminal return, so the two legs
    /// offset. Example: PrincipalSign +1 and principal 500 give −500 at the start and +500 at
    /// maturity.
    /// </summary>
    private static double InitialCashExchange(SecuritiesFinancingTransactionInput input)
    {
        if (input.IsRepoStyle) return -input.PrincipalSign * Math.Max(0, input.Principal);
        if (input.IsSecuritiesLoan && input.CashCollateralAmount > 0) return -input.CashCollateralReturnSign * Math.Max(0, input.CashCollateralAmount);
        return 0;
    }

    /// <summary>
    /// Looks up the risk-free rate at time t for each scenario, discounts annually compounded, and
    /// converts at the fixed fx rate: PV = local × fx × factor. Only the interest term differs
    /// between scenarios; fees, principal and cash margin are shared by all three.
    /// </summary>
    private static SecuritiesFinancingCashflowRow BuildRow(RunModel run, SecuritiesFinancingTransactionInput input, CurveSet curves, int period, string eventType, DateTime date, double t,
        double accrual, double principalCashflow, double baseInterest, double upInterest, double downInterest, double lendingFee, double rebate, double collateralRequirement,
        double collateralBalance, double collateralTransfer, double cashMargin, string note, double fx, double baseRate = 0, double upRate = 0, double downRate = 0)
    {
        var baseRfr = curves.Rate(run.Regime, input.Currency, CurveType.RFR, CurveScenario.Base, t);
        var solvencyEnabled = SolvencyCalculationEngine.IsSolvencyIiEnabled(run);
        var upRfr = solvencyEnabled ? curves.Rate(run.Regime, input.Currency, CurveType.RFR, CurveScenario.Up, t) : baseRfr;
        var downRfr = solvencyEnabled ? curves.Rate(run.Regime, input.Currency, CurveType.RFR, CurveScenario.Down, t) : baseRfr;
        var baseDf = DiscountFactor(baseRfr, t);
        var upDf = DiscountFactor(upRfr, t);
        var downDf = DiscountFactor(downRfr, t);
        var fees = lendingFee + rebate;
        var baseLocal = principalCashflow + baseInterest + fees + cashMargin;
        var upLocal = principalCashflow + upInterest + fees + cashMargin;
        var downLocal = principalCashflow + downInterest + fees + cashMargin;
        return new SecuritiesFinancingCashflowRow
        {
            Period = period,
            EventType = eventType,
            PaymentDate = date,
            TimeYears = t,
            AccrualYears = accrual,
            OpeningPrincipal = input.IsRepoStyle ? Math.Max(0, input.Principal) : Math.Max(0, input.CashCollateralAmount),
            BaseProjectedRate = baseRate,
            UpProjectedRate = upRate,
            DownProjectedRate = downRate,
            BaseFinancingInterest = baseInterest,
            UpFinancingInterest = upInterest,
            DownFinancingInterest = downInterest,
            BaseLendingFee = lendingFee,
            BaseCashCollateralRebate = rebate,
            CollateralRequirement = collateralRequirement,
            ClosingCollateralBalance = collateralBalance,
            CollateralTransfer = collateralTransfer,
            BaseCashMarginCashflow = cashMargin,
            PrincipalOrCollateralReturn = principalCashflow,
            BaseLocalCashflow = baseLocal,
            UpLocalCashflow = upLocal,
            DownLocalCashflow = downLocal,
            FxRateToBase = fx,
            BaseDiscountRate = baseRfr,
            UpDiscountRate = upRfr,
            DownDiscountRate = downRfr,
            BaseDiscountFactor = baseDf,
            UpDiscountFactor = upDf,
            DownDiscountFactor = downDf,
            BasePv = baseLocal * fx * baseDf,
            UpPv = upLocal * fx * upDf,
            DownPv = downLocal * fx * downDf,
            Note = note
        };
    }

    /// <summary>
    /// Explicit Type 1, Type 2 or "Excluded…" inputs win. Any other text falls to the regime rule:
    /// UK gives Type 1, and every other regime uses the date test.
    /// </summary>
    public static string ResolveCounterpartyTreatment(RunModel run, SecuritiesFinancingTransactionInput input)
    {
        if (input.CounterpartyTreatment.Equals("Type 1", StringComparison.OrdinalIgnoreCase)) return "Type 1";
        if (input.CounterpartyTreatment.Equals("Type 2", StringComparison.OrdinalIgnoreCase)) return "Type 2";
        if (input.CounterpartyTreatment.StartsWith("Excluded", StringComparison.OrdinalIgnoreCase)) return "Excluded / manual";
        if (run.Regime == Regime.UK) return "Type 1";
        return run.ValuationDate.Date >= EuType1EffectiveDate ? "Type 1" : "Type 2";
    }

    /// <summary>
    /// Any input other than exactly "Auto by regime/date" (case-insensitive) is described as an
    /// explicit override.
    /// </summary>
    public static string RegulatoryExplanation(RunModel run, SecuritiesFinancingTransactionInput input, string treatment)
    {
        if (!input.CounterpartyTreatment.Equals("Auto by regime/date", StringComparison.OrdinalIgnoreCase))
            return $"Explicit counterparty override: {treatment}. Market risk remains on each recognised linked asset and is not moved into the derivative module.";
        if (run.Regime == Regime.UK)
            return "Solvency UK auto treatment: Type 1 counterparty exposure. Eligible received collateral and enforceable netting can reduce LGD; market risk remains on recognised underlying/reinvestment assets.";
        return run.ValuationDate.Date >= EuType1EffectiveDate
            ? $"EU auto treatment from {EuType1EffectiveDate:dd MMM yyyy}: Type 1 counterparty exposure, with eligible received collateral and enforceable netting recognised in the LGD proxy."
            : $"EU auto treatment before {EuType1EffectiveDate:dd MMM yyyy}: Type 2 counterparty exposure in this model. Received collateral is not deducted from the Type 2 stress; eligible close-out liabilities may still be entered explicitly.";
    }

    /// <summary>
    /// Picks the first collateral sentence that applies: cash collateral with a reinvestment asset,
    /// then recognised received collateral, then collateral held by the insurer, then posted
    /// collateral.
    /// </summary>
    public static string AccountingExplanation(SecuritiesFinancingTransactionInput input)
    {
        var underlying = input.UnderlyingRemainsRecognised ? "The linked transferred/lent security remains in Assets and continues to carry its own market and spread risk."
            : "The underlying is marked not recognised; ensure any derecognition is reflected in the Assets input to avoid double counting.";
        var collateral = input.CashCollateralAmount > 0 && !string.IsNullOrWhiteSpace(input.CashCollateralReinvestmentAssetId)
            ? $"Received/posted cash collateral is represented by the linked reinvestment/funding asset '{input.CashCollateralReinvestmentAssetId}'; the SFT carries the corresponding return receivable or obligation without duplicating that asset."
            : input.ReceivedCollateralRecognised ? "Received collateral is represented by the linked CollateralAssetId; the SFT link itself adds no second copy of that asset."
            : input.CollateralHeldByInsurer ? "Received non-cash collateral is memorandum collateral only and is not added to total assets by this transaction."
            : "Posted collateral remains in the ordinary asset collection when recognised; this SFT link does not remove or duplicate it.";
        return $"{underlying} {collateral} The SFT contributes only its signed financing/fee value plus its own counterparty, interest and FX effects.";
    }

    /// <summary>
    /// A positive override is converted and returned. Otherwise exposure is derived by transaction
    /// type; the first group is matched by exact, case-sensitive names.
    /// </summary>
    public static double GrossCounterpartyExposureBase(RunModel run, SecuritiesFinancingTransactionInput input, double signedBaseValue = 0)
    {
        var fx = FxConverter.Rate(run, input.Currency, run.ReportingCurrency);
        if (input.GrossCounterpartyExposureOverride > 0) return input.GrossCounterpartyExposureOverride * fx;
        double local = input.TransactionType is "Repo" or "Sell-buy back" or "Securities lending" ? TransferredSecuritiesLocal(input)
            : input.TransactionType.Equals("Securities borrowing", StringComparison.OrdinalIgnoreCase) ? (input.CollateralMarketValue > 0 ? input.CollateralMarketValue : input.CashCollateralAmount)
            : input.Principal;
        // When no positive local amount exists, the absolute signed base value is used; it is
        // already in reporting currency, so no fx is applied.
        if (local <= 0 && signedBaseValue != 0) return Math.Abs(signedBaseValue);
        return Math.Max(0, local) * fx;
    }

    /// <summary>
    /// Returns zero unless the treatment is Type 1 and the collateral is both eligible and held by
    /// the insurer. Example: 1,000 × (1−0.10) × (1−0.05) × fx 1 = 855.
    /// </summary>
    public static double RiskAdjustedCollateralBase(RunModel run, SecuritiesFinancingTransactionInput input, string treatment)
    {
        if (!treatment.Equals("Type 1", StringComparison.OrdinalIgnoreCase) || !input.EligibleCollateralForAlvirio || !input.CollateralHeldByInsurer) return 0;
        return Math.Max(0, input.CollateralMarketValue)
            * Math.Max(0, 1 - Math.Clamp(input.Haircut, 0, 1))
            * Math.Max(0, 1 - Math.Clamp(input.CollateralVolatilityAdjustment, 0, 1))
            * FxConverter.Rate(run, input.Currency, run.ReportingCurrency);
    }

    /// <summary>
    /// Tries, in order: the security market value, cash collateral for loans, then collateral not
    /// held by the insurer, and finally the principal grossed up by the haircut. Example: 950 with
    /// a 5% haircut gives 1,000; the haircut is clamped at 99% to keep the divisor positive.
    /// </summary>
    private static double TransferredSecuritiesLocal(SecuritiesFinancingTransactionInput input)
    {
        if (input.TransactionType is not ("Repo" or "Sell-buy back" or "Securities lending")) return 0;
        if (input.UnderlyingSecurityMarketValue > 0) return input.UnderlyingSecurityMarketValue;
        if (input.IsSecuritiesLoan) return Math.Max(0, input.CashCollateralAmount);
        if (!input.CollateralHeldByInsurer && input.CollateralMarketValue > 0) return input.CollateralMarketValue;
        return Math.Max(0, input.Principal) / Math.Max(1e-6, 1 - Math.Clamp(input.Haircut, 0, 0.99));
    }

    public static double TransferredSecuritiesBase(RunModel run, SecuritiesFinancingTransactionInput input) => TransferredSecuritiesLocal(input) * FxConverter.Rate(run, input.Currency, run.ReportingCurrency);
    /// <summary>
    /// Forces "Type 1", so recognised collateral ignores the transaction's resolved treatment.
    /// </summary>
    public static double RecognisedCollateralBase(RunModel run, SecuritiesFinancingTransactionInput input) => RiskAdjustedCollateralBase(run, input, "Type 1");
    public static double ReturnLegBase(RunModel run, SecuritiesFinancingTransactionInput input)
    {
        // The amount owed back: principal for repo and sell-buy back, the security value for
        // borrowing, and zero for other types.
        double local = input.TransactionType switch { "Repo" or "Sell-buy back" => input.Principal, "Securities borrowing" => input.UnderlyingSecurityMarketValue, _ => 0 };
        return Math.Max(0, local) * FxConverter.Rate(run, input.Currency, run.ReportingCurrency);
    }

    public static double NettableLiabilityBase(RunModel run, SecuritiesFinancingTransactionInput input)
    {
        // An entered nettable value is used only with eligible netting, a legal agreement other
        // than "None" and a positive amount; otherwise it falls back to the return leg.
        if (input.EligibleNetting && !input.LegalAgreement.Equals("None", StringComparison.OrdinalIgnoreCase) && input.NettableLiabilityValue > 0)
            return input.NettableLiabilityValue * FxConverter.Rate(run, input.Currency, run.ReportingCurrency);
        return ReturnLegBase(run, input);
    }

    public static double EligibleNettingLiabilityBase(RunModel run, SecuritiesFinancingTransactionInput input, double gross, double riskAdjustedCollateral)
    {
        return Math.Min(Math.Max(0, gross - riskAdjustedCollateral), NettableLiabilityBase(run, input));
    }

    public static (double Collateral, double Unfunded) RegimeExposure(SecuritiesFinancingTransactionResult result, double? collateralColumn)
    {
        var gross = Math.Max(0, result.GrossCounterpartyExposure);
        // A finite collateral column for the regime replaces recognised collateral plus nettable
        // liability; null, NaN or infinity falls back to that sum.
        var collateral = collateralColumn is { } c && double.IsFinite(c) ? Math.Max(0, c)
            : Math.Max(0, result.RecognisedCollateral) + Math.Max(0, result.NettableLiability);
        return (collateral, Math.Max(0, gross - collateral));
    }

    /// <summary>
    /// Picks the note through the same branches as RegimeExposure, so the text matches the figure
    /// it explains.
    /// </summary>
    public static string RegimeExposureNote(SecuritiesFinancingTransactionResult result, double? collateralColumn)
        => collateralColumn is { } c && double.IsFinite(c)
            ? "Exposure less the collateral entered for this regime."
            : result.NettableLiability > 1e-9
                ? "Exposure less the collateral held and what the insurer owes the counterparty under the transaction (the cash to repay under a repo, the securities to return under a borrowing)."
                : "Exposure less the collateral held, after its haircut.";

    /// <summary>PD looked up from the counterparty CQS mapping inputs, falling back to the default table.</summary>
    public static double CounterpartyPd(RunModel run, int cqs)
    {
        // CQS 0–6 map to their own key and every other value maps to "CQS 9"; the last matching
        // input row wins.
        var key = cqs is >= 0 and <= 6 ? $"CQS {cqs}" : "CQS 9";
        var row = run.OtherScrInputs.LastOrDefault(x => x.Regime == run.Regime
            && string.Equals(x.Module, "Counterparty", StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.Group, "PD Mapping", StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.Item, key, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.Field, "PD", StringComparison.OrdinalIgnoreCase));
        // An input PD is used only if it is finite and within [0, 1]; otherwise the built-in table
        // applies.
        return row is not null && double.IsFinite(row.Value) && row.Value is >= 0 and <= 1 ? row.Value : CounterpartyPd(cqs);
    }

    /// <summary>
    /// Steps 0–4 have their own entries; every other value, including 5, 6, 9 and negatives, takes
    /// the final entry.
    /// </summary>
    public static double CounterpartyPd(int cqs) => cqs switch
    {
        0 => 0.00002, 1 => 0.00010, 2 => 0.00050, 3 => 0.00240, 4 => 0.01200, _ => 0.04200
    };

    /// <summary>
    /// Open-term trades mature after the notice period, at least one day out, and ignore
    /// MaturityDate. Other trades without a maturity default to one year after valuation.
    /// </summary>
    public static DateTime EffectiveMaturityDate(RunModel run, SecuritiesFinancingTransactionInput input)
        => input.OpenTerm ? run.ValuationDate.Date.AddDays(Math.Max(1, input.NoticePeriodDays))
            : (input.MaturityDate?.Date ?? run.ValuationDate.Date.AddYears(1));

    /// <summary>
    /// Throws on the first failed check, so only one message is reported. Asset ID lookups ignore
    /// case, and a conversion path from the trade currency to the reporting currency is required.
    /// </summary>
    public static void Validate(RunModel run, SecuritiesFinancingTransactionInput input)
    {
        if (string.IsNullOrWhiteSpace(input.Id)) throw new InvalidOperationException("SFT ID is required.");
        if (string.IsNullOrWhiteSpace(input.Name)) throw new InvalidOperationException("SFT name is required.");
        if (!SecuritiesFinancingTransactionCatalog.TransactionTypes.Contains(input.TransactionType)) throw new InvalidOperationException("Select a supported SFT transaction type.");
        if (input.Principal < 0 || input.CashCollateralAmount < 0 || input.CollateralMarketValue < 0 || input.UnderlyingSecurityMarketValue < 0) throw new InvalidOperationException("Principal, cash collateral and market values cannot be negative.");
        if (input.IsRepoStyle && input.Principal <= 0) throw new InvalidOperationException("Repo/reverse-repo and buy-/sell-back transactions require a positive cash principal.");
        if (input.IsSecuritiesLoan && input.UnderlyingSecurityMarketValue <= 0) throw new InvalidOperationException("Securities lending/borrowing requires a positive transferred-security market value." + (input.Id.StartsWith("CSFT", StringComparison.OrdinalIgnoreCase) ? " CSFT identifiers come from an obsolete generated workbook; enter the market value of the securities lent or borrowed." : string.Empty));
        if (input.RateCap < input.RateFloor) throw new InvalidOperationException("Rate cap must be greater than or equal to the rate floor.");
        if (input.PaymentFrequency <= 0) throw new InvalidOperationException("Payment frequency must be positive.");
        if (input.Haircut is < 0 or > 1 || input.CollateralVolatilityAdjustment is < 0 or > 1) throw new InvalidOperationException("Haircut and collateral volatility adjustment must be between 0% and 100%.");
        if (input.TargetCollateralisationRatio < 0) throw new InvalidOperationException("Target collateralisation ratio cannot be negative.");
        // Start and maturity order is checked only when both dates are given and the trade is not
        // open-term.
        if (input.StartDate.HasValue && !input.OpenTerm && input.MaturityDate.HasValue && input.StartDate.Value.Date >= input.MaturityDate.Value.Date) throw new InvalidOperationException("Start date must be before maturity date.");
        if (!input.OpenTerm && input.MaturityDate.HasValue && input.MaturityDate.Value.Date <= run.ValuationDate.Date) throw new InvalidOperationException("Maturity date must be after the valuation date, unless the transaction is open-term.");
        if (input.ReceivedCollateralRecognised && !input.CollateralHeldByInsurer) throw new InvalidOperationException("Received collateral can be recognised only when CollateralHeldByInsurer is selected.");
        if (input.UnderlyingRemainsRecognised && !string.IsNullOrWhiteSpace(input.UnderlyingAssetId)
            && !run.Assets.Any(x => x.Id.Equals(input.UnderlyingAssetId, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"Underlying asset ID '{input.UnderlyingAssetId}' does not exist in Assets.");
        if (input.ReceivedCollateralRecognised && (string.IsNullOrWhiteSpace(input.CollateralAssetId)
            || !run.Assets.Any(x => x.Id.Equals(input.CollateralAssetId, StringComparison.OrdinalIgnoreCase))))
            throw new InvalidOperationException("Recognised received collateral must reference an existing CollateralAssetId.");
        if (!string.IsNullOrWhiteSpace(input.CashCollateralReinvestmentAssetId)
            && !run.Assets.Any(x => x.Id.Equals(input.CashCollateralReinvestmentAssetId, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"Cash-collateral reinvestment asset ID '{input.CashCollateralReinvestmentAssetId}' does not exist in Assets.");
        if (!FxConverter.TryRate(run, input.Currency, run.ReportingCurrency, out _)) throw new InvalidOperationException($"No FX conversion path is available from {input.Currency} to {run.ReportingCurrency}.");
    }

    /// <summary>
    /// A fixed rate is returned as entered, outside the floor and cap. A floating rate is the
    /// simple forward implied by swap-rate discount factors between start and end, plus the margin,
    /// then clamped. Example: start 0, end 0.5 years, swap rate 4% gives (1.04^0.5 − 1)/0.5 ≈
    /// 3.96%, and a 0.5% margin makes 4.46%.
    /// </summary>
    private static double FinancingRate(RunModel run, SecuritiesFinancingTransactionInput input, CurveSet curves, CurveScenario scenario, DateTime startDate, DateTime endDate)
    {
        if (input.RateType.Equals("Fixed", StringComparison.OrdinalIgnoreCase)) return input.FixedRate;
        // Times here use ACT/365.25 from valuation regardless of the trade's day count, and start
        // at zero discounts by exactly 1.
        var start = Math.Max(0, (startDate.Date - run.ValuationDate.Date).TotalDays / 365.25);
        var end = Math.Max(start + 1.0 / 365.0, (endDate.Date - run.ValuationDate.Date).TotalDays / 365.25);
        var spanYears = Math.Max(1.0 / 365.0, end - start);
        var startRate = start <= 1e-10 ? 0 : curves.MarketSwapRate(run.Regime, input.Currency, scenario, start);
        var endRate = curves.MarketSwapRate(run.Regime, input.Currency, scenario, end);
        var startDiscount = start <= 1e-10 ? 1 : DiscountFactor(startRate, start);
        var endDiscount = DiscountFactor(endRate, end);
        return Math.Clamp((startDiscount / Math.Max(1e-12, endDiscount) - 1.0) / spanYears + input.FloatingMargin, input.RateFloor, input.RateCap);
    }

    /// <summary>
    /// Non-positive spans give zero. ACT/360 and 30/360 are recognised; 30/360 caps both days at
    /// 30, so Jan 31 to Mar 31 gives 60/360. Any other convention uses ACT/365.
    /// </summary>
    private static double YearFraction(DateTime start, DateTime end, string convention)
    {
        if (end <= start) return 0;
        if (convention.Equals("ACT/360", StringComparison.OrdinalIgnoreCase)) return (end - start).TotalDays / 360.0;
        if (convention.Equals("30/360", StringComparison.OrdinalIgnoreCase))
        {
            var d1 = Math.Min(30, start.Day);
            var d2 = Math.Min(30, end.Day);
            return ((end.Year - start.Year) * 360 + (end.Month - start.Month) * 30 + (d2 - d1)) / 360.0;
        }
        return (end - start).TotalDays / 365.0;
    }

    /// <summary>
    /// Uses annual compounding, with 1 + rate floored just above zero so the power stays defined.
    /// </summary>
    private static double DiscountFactor(double rate, double t) => Math.Pow(Math.Max(1e-8, 1 + rate), -t);
}
