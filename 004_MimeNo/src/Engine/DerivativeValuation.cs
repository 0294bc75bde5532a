using MimeNo.Models;

namespace MimeNo.Engine;

public static class DerivativeValuation
{
    private const double MinimumYears = 1.0 / 365.0;

    public static DerivativeResult Calculate(
        RunModel run,
        DerivativeInput derivative,
        CurveSet curves)
    {
        if (DerivativeCatalog.IsCreditDerivative(derivative.DerivativeType))
            return CdsValuation.Calculate(run, derivative, curves);

        if (DerivativeCatalog.IsBroaderDerivative(derivative.DerivativeType))
            return BroaderDerivativeValuation.Calculate(run, derivative, curves);

        bool stressed = SolvencyCalculationEngine.IsSolvencyIiEnabled(run);
        var rows = GenerateCashflows(run, derivative, curves);
        // BaseValue is the sum of every row's base PV, coupons and principal exchanges alike.
        double baseRaw = rows.Sum(x => x.BasePv);
        // Without the Solvency II stresses both stressed values equal the base one, so the
        // interest SCR below is zero.
        double upOriginal = stressed ? rows.Sum(x => x.UpPv) : baseRaw;
        double downOriginal = stressed ? rows.Sum(x => x.DownPv) : baseRaw;

        // The anchor-and-shift makes the original (unstressed) PV equal the model
        // price recorded on import, and ALVIRIO curve stresses then apply on top.
        double calibration = derivative.HasCalibrationAdjustment
            ? derivative.CalibrationAdjustmentBase
            : derivative.CurrentMtmBase - baseRaw;
        double baseProtected = baseRaw + calibration;
        double upProtected = upOriginal + calibration;
        double downProtected = downOriginal + calibration;

        // A loss is a fall in value; a scenario that raises the value contributes zero, never a
        // negative charge.
        double upLoss = Math.Max(0, baseProtected - upProtected);
        double downLoss = Math.Max(0, baseProtected - downProtected);
        double credit = CreditValuationAdjustment(derivative, rows);

        // Rows tagged with an exposure currency are grouped under it, so a resetting leg's later
        // periods count as exposure to the other leg's currency; currency codes group
        // case-insensitively.
        List<DerivativeCurrencyExposure> currencyExposures = rows
            .GroupBy(x => x.ExposureCurrency ?? x.Currency, StringComparer.OrdinalIgnoreCase)
            .Select(g => new DerivativeCurrencyExposure
            {
                Currency = g.Key,
                BaseCurrencyExposure = g.Sum(x => x.BasePv),
            })
            .ToList();

        return new DerivativeResult
        {
            Id = derivative.Id,
            Name = derivative.Name,
            DerivativeType = derivative.DerivativeType,
            BaseValue = baseProtected,
            InterestUpValue = upProtected,
            InterestDownValue = downProtected,
            InterestScr = stressed ? Math.Max(upLoss, downLoss) : 0.0,
            BindingDirection = stressed
                ? (upLoss >= downLoss ? "Up" : "Down")
                : "N/A",
            ModelBaseValueBeforeCalibration = baseRaw,
            CalibrationAdjustmentBase = calibration,
            CreditValuationAdjustment = credit,
            ValuationNote = DescribeValuationTerms(run, derivative, credit),
            RegulatoryCicCategory = derivative.RegulatoryCicCategory,
            RegulatoryCicLabel = derivative.RegulatoryCicLabel,
            ValuationMethod = IsZeroCouponInflationSwap(derivative)
                ? "Zero-coupon inflation swap: one exchange at maturity, discounted"
                : "Explicit two-leg discounted cashflows",
            EquityStressValue = baseProtected,
            PropertyStressValue = baseProtected,
            UnderlyingSpreadWideningValue = baseProtected,
            CurrencyExposures = currencyExposures,
        };
    }

    public static List<DerivativeValuationRow> GenerateCashflows(
        RunModel run,
        DerivativeInput derivative,
        CurveSet curves)
        => GenerateCashflows(run, derivative, curves, false);

    internal static List<DerivativeValuationRow> GenerateCashflows(
        RunModel run,
        DerivativeInput derivative,
        CurveSet curves,
        bool baseOnly)
    {
        if (DerivativeCatalog.IsCreditDerivative(derivative.DerivativeType))
            return CdsValuation.GenerateCashflows(run, derivative, curves);

        if (DerivativeCatalog.IsBroaderDerivative(derivative.DerivativeType))
            return BroaderDerivativeValuation.GenerateCashflows(run, derivative, curves);

        var rows = new List<DerivativeValuationRow>();
        bool zeroCoupon = IsZeroCouponInflationSwap(derivative);
        double csaDiscountSpread = CsaDiscountSpread(derivative);
        bool stressed = !baseOnly && SolvencyCalculationEngine.IsSolvencyIiEnabled(run);
        rows.AddRange(GenerateLegCashflows(run, derivative, derivative.Leg1, 1, curves,
            zeroCoupon, csaDiscountSpread, stressed));
        rows.AddRange(GenerateLegCashflows(run, derivative, derivative.Leg2, 2, curves,
            zeroCoupon, csaDiscountSpread, stressed));
        // Sorted by time, then leg and period, so rows at the same date keep a stable order for
        // reports and the CVA exposure sums.
        return rows.OrderBy(x => x.TimeYears).ThenBy(x => x.LegNumber).ThenBy(x => x.Period).ToList();
    }

    public static double MaturityYears(RunModel run, DerivativeInput derivative)
    {
        if (derivative.MaturityDate is DateTime maturity)
        {
            // Day count here is calendar days over 365.25, floored at one day so a matured or
            // same-day swap still has a positive time.
            return Math.Max(
                1.0 / 365.0,
                (maturity.Date - run.ValuationDate.Date).TotalDays / 365.25);
        }

        // Without a maturity date the entered year count is used, with the same one-day floor.
        return Math.Max(1.0 / 365.0, derivative.MaturityYears);
    }

    public static double? ForwardStartYears(
        RunModel run,
        DerivativeInput derivative)
    {
        // Effective dates belong to the two-leg swap module only: FX and inflation
        // swaps always start at the valuation date.
        if (derivative.StartDate is not DateTime start ||
            start.Date <= run.ValuationDate.Date ||
            !DerivativeCatalog.UsesLegacyTwoLegModel(derivative.DerivativeType))
        {
            return null;
        }

        return CouponSchedule.YearsBetween(run.ValuationDate, start);
    }

    public static IReadOnlyList<CouponPeriod> LegSchedule(
        RunModel run,
        DerivativeInput derivative,
        DerivativeLegInput leg)
    {
        int frequency = Math.Max(1, leg.PaymentFrequency);
        // A forward-starting swap grows from its effective date: coupon periods step
        // back from maturity by the leg's own interval and the schedule is clipped
        // at the start (a period straddling it accrues only from then).
        var valuationDate = run.ValuationDate.Date;
        IReadOnlyList<CouponPeriod> full;
        if (derivative.MaturityDate is DateTime maturity &&
            maturity.Date > valuationDate)
        {
            // Calendar dates are used only when the frequency divides twelve months evenly; other
            // frequencies fall back to year-fraction periods.
            full = 12 % frequency == 0
                ? CouponSchedule.FromDates(valuationDate, maturity, frequency,
                    CouponSchedule.IsMonthEnd(maturity))
                : CouponSchedule.FromYears(
                    CouponSchedule.YearsBetween(valuationDate, maturity), frequency);
        }
        else
        {
            full = CouponSchedule.FromYears(MaturityYears(run, derivative), frequency);
        }
        if (ForwardStartYears(run, derivative) is not double startYears) return full;

        var volatilityPeriods = new List<CouponPeriod>();
        // Periods ending at or before the start are dropped; the 1e-9 tolerance keeps a period
        // ending exactly on the start out.
        foreach (CouponPeriod period in full.Where(x => x.EndYears > startYears + 1e-9))
        {
            // Surviving periods are renumbered from 1; the period straddling the start accrues
            // only from the start date.
            volatilityPeriods.Add(period.StartYears >= startYears
                ? period with { Number = volatilityPeriods.Count + 1 }
                : period with
                {
                    Number = volatilityPeriods.Count + 1,
                    StartYears = startYears,
                    StartDate = derivative.StartDate,
                });
        }
        return volatilityPeriods;
    }

    /// <summary>
    /// Cashflows of one leg of a derivative. The leg's curve resolves from its
    /// currency, so swaps in other currencies value their legs against their own
    /// yield curves. Inflation-indexed legs use the coupon's own accrual period
    /// rather than the full swap tenor.
    /// </summary>
    private static IEnumerable<DerivativeValuationRow> GenerateLegCashflows(
        RunModel run,
        DerivativeInput derivative,
        DerivativeLegInput leg,
        int legNumber,
        CurveSet curves,
        bool zeroCoupon,
        double csaDiscountSpread,
        bool stressed)
    {
        // A zero notional leg produces no rows at all, not even principal exchanges.
        if (leg.Notional == 0.0) yield break;

        // Each leg's cashflows convert to the reporting currency at the run's spot rate.
        double fx = FxConverter.Rate(run, leg.Currency, run.ReportingCurrency);
        // The basis is added once per leg here, so every row of the leg and the resetting leg's
        // discounting see the same spread.
        csaDiscountSpread = csaDiscountSpread + LegBasis(derivative, leg);
        double maturity = MaturityYears(run, derivative);
        double? forwardStart = ForwardStartYears(run, derivative);
        DateTime? paymentDate = derivative.MaturityDate is DateTime m && m.Date > run.ValuationDate.Date
            ? m.Date : null;
        InflationIndexReference? inflation = leg.RateType.Equals("Inflation", StringComparison.OrdinalIgnoreCase)
            ? InflationIndexReference.For(run, leg.Currency, leg.InflationIndexType)
            : null;

        // A principal-only leg is a bare principal exchange at maturity.
        if (leg.RateType.Equals("Principal", StringComparison.OrdinalIgnoreCase))
        {
            DerivativeValuationRow row = BuildRow(run, leg, legNumber, 1, 0, maturity, maturity,
                curves, fx, 1, stressed: stressed, csaDiscountSpread: csaDiscountSpread,
                endDate: paymentDate, coupon: false);
            yield return row;
            yield break;
        }

        // With a forward start and notional exchange, the notional is paid out (principal −1) at
        // the effective date, mirroring its return at maturity.
        if (forwardStart is double start && leg.ExchangeNotionalAtMaturity)
        {
            yield return BuildRow(run, leg, legNumber, 0,
                start, start, 0, curves, fx, -1, stressed: stressed,
                csaDiscountSpread: csaDiscountSpread, endDate: derivative.StartDate,
                coupon: false);
        }

        if (zeroCoupon)
        {
            // An inflation swap exchanges once: the inflation leg pays N×(I(T)/I(start) − 1)
            // where I is the annualised index ratio, the fixed leg N×((1+k)^(T−start) − 1);
            // with a start date the index ratio spans that window, without one it runs from I₀.
            double zeroStart = ZeroCouponStartYears(run, derivative);
            yield return BuildRow(run, leg, legNumber, 1, zeroStart, maturity,
                maturity - zeroStart, curves, fx,
                leg.ExchangeNotionalAtMaturity ? 1 : 0, zeroCoupon: true,
                csaDiscountSpread: csaDiscountSpread, stressed: stressed,
                startDate: derivative.StartDate, endDate: paymentDate,
                inflation: inflation);
            yield break;
        }

        IReadOnlyList<CouponPeriod> periods = LegSchedule(run, derivative, leg);
        int resetting = ResettingLeg(derivative);
        // Only the resetting leg takes the reset path; the other leg keeps its fixed notional and
        // the ordinary schedule.
        if (resetting == legNumber)
        {
            foreach (DerivativeValuationRow row in ResettingLegCashflows(run, derivative,
                         leg, legNumber, periods, curves, fx, csaDiscountSpread, stressed))
            {
                yield return row;
            }
            yield break;
        }

        foreach (CouponPeriod period in periods)
        {
            yield return BuildRow(
                run,
                leg,
                legNumber,
                period.Number,
                period.StartYears,
                period.EndYears,
                Math.Max(MinimumYears, period.AccrualYears),
                curves,
                fx,
                period.IsFinal && leg.ExchangeNotionalAtMaturity ? 1 : 0,
                csaDiscountSpread: csaDiscountSpread,
                stressed: stressed,
                startDate: period.StartDate,
                endDate: period.EndDate,
                inflation: inflation);
        }
    }

    /// <summary>
    /// The leg's cross-currency basis spread, in decimal. The basis already agreed
    /// with the counterparty widens the discount rate of the leg it falls on, so it
    /// enters the curve-stressed run and the spread sensitivity. Other swaps carry no
    /// basis; cross-currency swaps without the override run at zero.
    /// </summary>
    internal static double CrossCurrencyBasis(DerivativeLegInput leg)
        => leg.CrossCurrencyBasisBps is double bps && double.IsFinite(bps)
            ? bps / 10000.0
            : 0.0;

    /// <summary>
    /// The leg's discount spread: its cross-currency basis in a two-legged swap,
    /// nothing in any other derivative. Another derivative is a single-currency
    /// product, so a basis entered on its leg is a data slip, not an instruction to
    /// discount it at a different rate — its PV would then not be invariant to the
    /// order its legs are entered in.
    /// </summary>
    internal static double LegBasis(DerivativeInput derivative, DerivativeLegInput leg)
        => DerivativeCatalog.UsesLegacyTwoLegModel(derivative.DerivativeType)
           && !derivative.Leg1.Currency.Equals(derivative.Leg2.Currency,
               StringComparison.OrdinalIgnoreCase)
            ? CrossCurrencyBasis(leg)
            : 0.0;

    /// <summary>
    /// The leg of a mark-to-market cross-currency swap that resets its notional at the
    /// start of each period — 1 or 2 — or 0 when the swap does not. Only a swap
    /// exchanging two coupons in different currencies really resets: resetting either
    /// single-currency leg would change the PV nothing else has to explain.
    /// </summary>
    public static int ResettingLeg(DerivativeInput derivative)
    {
        // Resetting requires a two-legged swap in two currencies with both notionals nonzero; a
        // zero-coupon inflation swap exchanges once and has nothing to reset.
        if (!DerivativeCatalog.UsesLegacyTwoLegModel(derivative.DerivativeType)
            || IsZeroCouponInflationSwap(derivative)
            || derivative.Leg1.Currency.Equals(derivative.Leg2.Currency, StringComparison.OrdinalIgnoreCase)
            || derivative.Leg1.Notional == 0.0
            || derivative.Leg2.Notional == 0.0)
        {
            return 0;
        }

        // Only fixed and floating legs reset: a resetting flag on any other leg does
        // nothing, and counting it would make such a swap appear to reset.
        static bool Resets(DerivativeLegInput leg)
            => leg.NotionalResets
               && (leg.RateType.Equals("Fixed", StringComparison.OrdinalIgnoreCase)
                   || leg.RateType.Equals("Floating", StringComparison.OrdinalIgnoreCase));

        bool first = Resets(derivative.Leg1);
        bool second = Resets(derivative.Leg2);
        // When both legs or neither claim to reset, the swap is treated as non-resetting.
        return first && !second ? 1
            : second && !first ? 2
            : 0;
    }

    /// <summary>
    /// Cashflows of a mark-to-market cross-currency swap's resetting leg: each period's
    /// notional is fixed at the start of the period — the other leg's notional converted
    /// at the forward exchange rate of that date. When the notional is exchanged, the
    /// previous notional returns and the reset notional leaves on each reset date.
    /// </summary>
    private static IEnumerable<DerivativeValuationRow> ResettingLegCashflows(
        RunModel run,
        DerivativeInput derivative,
        DerivativeLegInput leg,
        int legNumber,
        IReadOnlyList<CouponPeriod> periods,
        CurveSet curves,
        double fx,
        double discountSpread,
        bool stressed)
    {
        // The other leg fixes the forward exchange rate at each reset date; the
        // currency rule rejects both legs resetting at once, so the other leg is fixed.
        var other = legNumber == 1 ? derivative.Leg2 : derivative.Leg1;
        // Spot is quoted as leg currency per other-leg currency, so other notional × spot is a
        // notional in the leg's currency.
        double spot = FxConverter.Rate(run, other.Currency, leg.Currency);
        double otherSpread = CsaDiscountSpread(derivative) + LegBasis(derivative, other);
        // Forward exchange rate at t: the spot, carried at the differential of the two
        // legs' own discount factors to t; at t = 0 it is the spot itself.
        double ForwardRate(CurveScenario scenario, double t)
        {
            // At t = 0 the forward is exactly spot, avoiding a 0^0 discount factor.
            if (t <= 1e-9) return spot;
            double otherDf = DiscountFactor(curves.Rate(run.Regime, other.Currency,
                CurveType.RFR, scenario, t) + otherSpread, t);
            double legDf = DiscountFactor(curves.Rate(run.Regime, leg.Currency,
                CurveType.RFR, scenario, t) + discountSpread, t);
            // Covered interest parity with both legs' own spreads: spot 1.10, other-leg DF 0.97
            // and leg DF 0.95 give 1.10 × 0.97 / 0.95 ≈ 1.1232.
            return spot * otherDf / legDf;
        }

        // (Base, Up, Down) notionals of period i: the opening period keeps the leg's own
        // notional; every later period takes the other leg's notional at the forward
        // rate of its start, read off the Up and Down curves in those scenarios.
        (double baseNotional, double upNotional, double downNotional) Notionals(int i, CouponPeriod period)
        {
            // The opening period keeps the leg's entered notional; only later periods are fixed
            // off the other leg.
            if (i == 0)
            {
                double opening = Math.Abs(leg.Notional);
                return (opening, opening, opening);
            }

            double otherNotional = Math.Abs(other.Notional);
            double baseNotional = otherNotional * ForwardRate(CurveScenario.Base, period.StartYears);
            // Without stresses the Up and Down notionals equal the base one, matching the
            // unstressed rates in BuildRow.
            if (!stressed) return (baseNotional, baseNotional, baseNotional);
            return (
                baseNotional,
                otherNotional * ForwardRate(CurveScenario.Up, period.StartYears),
                otherNotional * ForwardRate(CurveScenario.Down, period.StartYears));
        }

        for (int i = 0; i < periods.Count; i++)
        {
            CouponPeriod period = periods[i];
            // Periods after the first are sized from the other leg's notional, so their exposure
            // is tagged with that currency.
            string? tag = i == 0 ? null : other.Currency;
            // On each reset date the previous period's notional returns and this
            // period's reset notional leaves.
            if (i > 0 && leg.ExchangeNotionalAtMaturity)
            {
                CouponPeriod previous = periods[i - 1];
                // The returning notional is sized at the previous period's value and tagged the
                // same way that period was.
                yield return BuildRow(run, leg, legNumber, previous.Number,
                    period.StartYears, period.StartYears, 0.0, curves, fx, 1,
                    stressed: stressed, csaDiscountSpread: discountSpread,
                    endDate: previous.EndDate, coupon: false,
                    notionals: Notionals(i - 1, previous),
                    exposureCurrency: i - 1 == 0 ? null : other.Currency);
                // The new notional leaves (principal −1) at the reset date, sized by this period's
                // forward rate.
                yield return BuildRow(run, leg, legNumber, period.Number,
                    period.StartYears, period.StartYears, 0.0, curves, fx, -1,
                    stressed: stressed, csaDiscountSpread: discountSpread,
                    endDate: previous.EndDate, coupon: false,
                    notionals: Notionals(i, period),
                    exposureCurrency: other.Currency);
            }

            yield return BuildRow(run, leg, legNumber, period.Number,
                period.StartYears, period.EndYears,
                Math.Max(MinimumYears, period.AccrualYears),
                curves, fx,
                period.IsFinal && leg.ExchangeNotionalAtMaturity ? 1 : 0,
                stressed: stressed, csaDiscountSpread: discountSpread,
                startDate: period.StartDate, endDate: period.EndDate,
                notionals: Notionals(i, period),
                exposureCurrency: tag);
        }
    }

    /// <summary>
    /// Year-fraction of the single exchange of a zero-coupon inflation swap:
    /// its effective date when it has one, else the valuation date.
    /// </summary>
    internal static double ZeroCouponStartYears(
        RunModel run,
        DerivativeInput derivative)
        => derivative.StartDate is DateTime start &&
            DerivativeCatalog.UsesLegacyTwoLegModel(derivative.DerivativeType)
            ? CouponSchedule.YearsBetween(run.ValuationDate, start)
            : 0.0;

    /// <summary>
    /// The calendar date at the given year-fraction from the valuation date.
    /// </summary>
    private static DateTime DateOf(RunModel run, double years)
    {
        // The valuation date plus the year-fraction, rounded to the nearest day.
        return run.ValuationDate.Date.AddDays(Math.Round(years * 365.25));
    }

    private static DerivativeValuationRow BuildRow(
        RunModel run,
        DerivativeLegInput leg,
        int legNumber,
        int period,
        double start,
        double end,
        double accrual,
        CurveSet curves,
        double fx,
        int principal,
        bool zeroCoupon = false,
        double csaDiscountSpread = 0.0,
        bool stressed = true,
        DateTime? startDate = null,
        DateTime? endDate = null,
        bool coupon = true,
        InflationIndexReference? inflation = null,
        (double Base, double Up, double Down)? notionals = null,
        string? exposureCurrency = null)
    {
        // The reported notional is the base-scenario one; the Up and Down notionals
        // feed their own scenario cashflows.
        (double baseNotional, double upNotional, double downNotional)
            = notionals ?? (leg.Notional, leg.Notional, leg.Notional);
        // A floating leg whose current fixing is known uses it for the period in
        // progress instead of projecting it (period 1 of a running swap).
        bool fixed_ = coupon && !zeroCoupon && start <= 1e-9
            && leg.CurrentFixing is double
            && leg.RateType.Equals("Floating", StringComparison.OrdinalIgnoreCase);

        double baseRate = Cve(CurveScenario.Base, "Base");
        double upRate = stressed ? Cve(CurveScenario.Up, "InterestUp") : baseRate;
        double downRate = stressed ? Cve(CurveScenario.Down, "InterestDown") : baseRate;

        // Principal legs and principal-only rows carry no coupon; their amount comes only through
        // the principal multiplier.
        double baseCoupon = leg.RateType.Equals("Principal", StringComparison.OrdinalIgnoreCase) || !coupon
            ? 0.0 : baseNotional * baseRate * accrual;
        double upCoupon = leg.RateType.Equals("Principal", StringComparison.OrdinalIgnoreCase) || !coupon
            ? 0.0 : upNotional * upRate * accrual;
        double downCoupon = leg.RateType.Equals("Principal", StringComparison.OrdinalIgnoreCase) || !coupon
            ? 0.0 : downNotional * downRate * accrual;
        // principal is +1 for a notional received at the row's date, −1 for one paid out, 0 for a
        // coupon-only row, and scales the scenario notionals alike.
        double principalAmount = principal * baseNotional;

        double sign = leg.Sign;
        double baseLocal = sign * (baseCoupon + principalAmount);
        double upLocal = sign * (upCoupon + principal * upNotional);
        double downLocal = sign * (downCoupon + principal * downNotional);

        // A row dated in the past is discounted at time zero, where the discount factor is one.
        double time = Math.Max(0.0, end);
        // The discount curve is the leg's own currency risk-free curve plus the collateral spread
        // and any cross-currency basis the caller has already added.
        double discountRate = curves.Rate(run.Regime, leg.Currency, CurveType.RFR, CurveScenario.Base, time)
            + csaDiscountSpread;
        double upDiscountRate = stressed
            ? curves.Rate(run.Regime, leg.Currency, CurveType.RFR, CurveScenario.Up, time)
                + csaDiscountSpread
            : discountRate;
        double downDiscountRate = stressed
            ? curves.Rate(run.Regime, leg.Currency, CurveType.RFR, CurveScenario.Down, time)
                + csaDiscountSpread
            : discountRate;
        double baseDf = DiscountFactor(discountRate, time);
        double upDf = DiscountFactor(upDiscountRate, time);
        double downDf = DiscountFactor(downDiscountRate, time);

        return new DerivativeValuationRow
        {
            LegNumber = legNumber,
            LegLabel = $"Leg {legNumber} — {leg.Direction} {leg.Currency}",
            Period = period,
            PaymentDate = endDate ?? run.ValuationDate.Date.AddDays(Math.Round(time * 365.25)),
            TimeYears = end,
            Direction = leg.Direction,
            Currency = leg.Currency,
            RateType = coupon ? leg.RateType : "Principal",
            Notional = baseNotional,
            ExposureCurrency = exposureCurrency,
            AccrualYears = coupon ? accrual : 0.0,
            AccrualStartYears = start,
            AccrualStartDate = startDate,
            IndexFixed = fixed_,
            StartInflationIndex = coupon && inflation is not null
                && (((zeroCoupon || start <= 1e-9) && leg.InflationBaseIndex.HasValue)
                    || inflation.Covers(startDate ?? DateOf(run, start),
                        InflationIndexReference.LagMonths(run, leg)))
                ? InflationIndexAtStart(run, leg, inflation, start, startDate, zeroCoupon, "Base")
                : null,
            EndInflationIndex = coupon && inflation is not null
                ? inflation.At(endDate ?? DateOf(run, end), InflationIndexReference.LagMonths(run, leg), "Base")
                : null,
            BaseProjectedRate = baseRate,
            UpProjectedRate = upRate,
            DownProjectedRate = downRate,
            BaseCouponCashflow = sign * baseCoupon,
            UpCouponCashflow = sign * upCoupon,
            DownCouponCashflow = sign * downCoupon,
            PrincipalCashflow = sign * principalAmount,
            BaseLocalCashflow = baseLocal,
            UpLocalCashflow = upLocal,
            DownLocalCashflow = downLocal,
            FxRateToBase = fx,
            BaseCashflow = baseLocal * fx,
            UpCashflow = upLocal * fx,
            DownCashflow = downLocal * fx,
            BaseDiscountRate = discountRate,
            UpDiscountRate = upDiscountRate,
            DownDiscountRate = downDiscountRate,
            BaseDiscountFactor = baseDf,
            UpDiscountFactor = upDf,
            DownDiscountFactor = downDf,
            BasePv = baseLocal * baseDf * fx,
            UpPv = upLocal * upDf * fx,
            DownPv = downLocal * downDf * fx,
        };

        double Cve(CurveScenario scenario, string inflationScenario) => coupon
            ? CouponRate(run, leg, start, end, curves, scenario, inflationScenario,
                zeroCoupon, startDate, endDate, inflation)
            : 0.0;
    }

    private static double CouponRate(
        RunModel run,
        DerivativeLegInput leg,
        double start,
        double end,
        CurveSet curves,
        CurveScenario curveScenario,
        string inflationScenario,
        bool zeroCoupon = false,
        DateTime? startDate = null,
        DateTime? endDate = null,
        InflationIndexReference? inflation = null)
    {
        // A zero-coupon instrument has no periodic coupon: its single cashflow is the
        // whole compounded payoff, expressed as the equivalent coupon per year so that
        // Coupon x Notional x Year (CVE) reproduces it exactly. The projected inflation
        // is measured over the whole span to the cashflow date rather than over one
        // coupon period.
        if (zeroCoupon)
        {
            // The term is floored at MinimumYears so a same-day exchange does not divide by zero.
            double termYears = Math.Max(MinimumYears, end - start);
            if (leg.RateType.Equals("Fixed", StringComparison.OrdinalIgnoreCase))
                return (Math.Pow(Math.Max(1e-8, 1.0 + leg.FixedRate), termYears) - 1.0) / termYears;
            if (leg.RateType.Equals("Inflation", StringComparison.OrdinalIgnoreCase))
                return InflationRatio(run, leg, start, end, startDate, endDate,
                    inflationScenario, inflation, zeroCoupon: true,
                    curves, curveScenario) / termYears;
            if (leg.RateType.Equals("Floating", StringComparison.OrdinalIgnoreCase))
                return ForwardRate(run, leg.Currency, Math.Max(0.0, start), end, curves, curveScenario)
                    + leg.FloatingMargin;
            return 0.0;
        }

        // Period annual rates are annual means over the period, so CVE = rate x notional x years.
        if (leg.RateType.Equals("Fixed", StringComparison.OrdinalIgnoreCase))
            return leg.FixedRate;
        if (leg.RateType.Equals("Floating", StringComparison.OrdinalIgnoreCase))
        {
            // Only the period in progress at the valuation date uses the known fixing; later
            // periods project from the curve.
            if (start <= 1e-9 && leg.CurrentFixing is double fixing)
                return fixing + leg.FloatingMargin;
            return ForwardRate(run, leg.Currency, start, end, curves, curveScenario)
                + leg.FloatingMargin;
        }
        if (leg.RateType.Equals("Inflation", StringComparison.OrdinalIgnoreCase))
        {
            double years = Math.Max(MinimumYears, end - start);
            // The period's inflation is divided by its length so rate × notional × accrual in
            // BuildRow gives back the period's inflation amount.
            return InflationRatio(run, leg, start, end, startDate, endDate,
                inflationScenario, inflation, zeroCoupon: false,
                curves, curveScenario)
                / years;
        }
        return 0.0;
    }

    private static double InflationRatio(
        RunModel run,
        DerivativeLegInput leg,
        double start,
        double end,
        DateTime? startDate,
        DateTime? endDate,
        string scenario,
        InflationIndexReference? inflation,
        bool zeroCoupon,
        CurveSet curves,
        CurveScenario curveScenario)
    {
        bool limited = leg.InflationCap.HasValue || leg.InflationFloor.HasValue;
        // Index ratios read the inflation index's history at each date; when that
        // history does not reach the start, they fall back to the currency's own
        // inflation curve.
        InflationIndexReference? reference = HistoryReaches(run, leg, inflation, start, startDate, zeroCoupon)
            ? inflation
            : null;

        // A year-on-year basis over a compounded result would mix growth rates with
        // total accumulations, so it goes only to the year-by-year limited path.
        if (zeroCoupon && limited)
            return LimitedZeroCouponRatio(run, leg, start, end, startDate, endDate,
                scenario, reference);

        // The entered base index may stand for the start only on a single exchange or a period
        // starting at the valuation date.
        double ratio = ForwardIndexRatio(run, leg, start, end, startDate, endDate,
            scenario, reference, zeroCoupon || start <= 1e-9);

        if (!zeroCoupon)
        {
            // The year-on-year convexity correction multiplies the ratio as exp(adjustment);
            // zero-coupon spans take none because they settle on a single index ratio.
            ratio *= Math.Exp(YearOnYearConvexity(run, leg, start, end, startDate,
                curves, curveScenario, inflation));
        }

        // Without a cap or floor the span's inflation is the ratio less one, e.g. 1.025 becomes
        // 2.5% over the period.
        if (!limited) return ratio - 1.0;

        double period = Math.Max(MinimumYears, end - start);
        // The span's ratio is turned into an annual forward rate before limiting, then compounded
        // back: a 2-year ratio of 1.0404 gives a 2% forward, and a 1.5% cap returns 1.015^2 − 1 ≈
        // 3.02%.
        double forward = Math.Pow(Math.Max(1e-12, ratio), 1.0 / period) - 1.0;
        double expiry = OptionExpiry(run, leg, end, endDate, inflation);
        return Math.Pow(Math.Max(1e-12, 1.0 + ExpectedLimitedRate(leg, forward, expiry)),
            period) - 1.0;
    }

    /// <summary>
    /// Whether an inflation leg's history reaches back to its start date, or to the
    /// valuation date when it has none, or whether an entered base index stands in for
    /// it on a span starting at the valuation date or on a single exchange.
    /// </summary>
    private static bool HistoryReaches(
        RunModel run,
        DerivativeLegInput leg,
        InflationIndexReference? inflation,
        double start,
        DateTime? startDate,
        bool zeroCoupon)
        => inflation is not null
           && (inflation.Covers(startDate ?? DateOf(run, start),
                   InflationIndexReference.LagMonths(run, leg))
               || ((zeroCoupon || start <= 1e-9) && leg.InflationBaseIndex.HasValue));

    /// <summary>
    /// The index at a leg's start, reported onto the cashflow row they share with the
    /// end index: an inflation swap's single exchange or a period at the valuation date
    /// takes the entered base index when there is one, anything else the history value.
    /// </summary>
    private static double InflationIndexAtStart(
        RunModel run,
        DerivativeLegInput leg,
        InflationIndexReference inflation,
        double start,
        DateTime? startDate,
        bool zeroCoupon,
        string scenario)
        => (zeroCoupon || start <= 1e-9) && leg.InflationBaseIndex is double entered
            ? entered
            : inflation.At(startDate ?? DateOf(run, start),
                InflationIndexReference.LagMonths(run, leg), scenario);

    /// <summary>
    /// The (1 + inflation) ratio of a span: read off the index history when there is
    /// one, else accumulated on the currency's inflation curve, where a span starting
    /// before the valuation date scales the accumulation to its end over its whole
    /// length. With useBaseIndex an entered base index stands for the start.
    /// </summary>
    private static double ForwardIndexRatio(
        RunModel run,
        DerivativeLegInput leg,
        double start,
        double end,
        DateTime? startDate,
        DateTime? endDate,
        string scenario,
        InflationIndexReference? reference,
        bool useBaseIndex)
    {
        if (reference is null)
        {
            // Without index history, a span that began before the valuation date stretches today's
            // accumulation to the whole span length: a span from -0.5 to 1.0 whose accumulation to
            // 1.0 is 1.02 gives 1.02^(1.5/1.0) ≈ 1.0301. With a base index entered, the span is
            // accumulated from its own start instead.
            return start < -1e-9 && !useBaseIndex
                ? Math.Pow(InflationAccumulation(run, leg, scenario, 0.0, end),
                    (end - start) / Math.Max(MinimumYears, end))
                : InflationAccumulation(run, leg, scenario, start, end);
        }

        int lag = InflationIndexReference.LagMonths(run, leg);
        // An entered base index takes precedence over the history only where the caller allows it;
        // otherwise the start index is read at the lag like the end index.
        double baseIndex = useBaseIndex && leg.InflationBaseIndex is double entered
            ? entered
            : reference.At(startDate ?? DateOf(run, start), lag, scenario);
        return reference.At(endDate ?? DateOf(run, end), lag, scenario) / baseIndex;
    }

    /// <summary>
    /// The accumulation of a limited-indexation zero-coupon leg, share by share: each
    /// year's inflation is floored and capped before the shares compound, which is
    /// how the underlying contracts price the floor on inflation's negative tail.
    /// </summary>
    private static double LimitedZeroCouponRatio(
        RunModel run,
        DerivativeLegInput leg,
        double start,
        double end,
        DateTime? startDate,
        DateTime? endDate,
        string scenario,
        InflationIndexReference? reference)
    {
        // The boundaries of the one-year shares stepped back from end to start; the
        // first share takes whatever remains.
        var knots = new List<(double Time, DateTime? Date)> { (end, endDate) };
        // Shares step back one year at a time from the end; a gap shorter than MinimumYears is
        // merged into the first share rather than kept as its own sliver. A span from 0.3 to 3.0
        // gives knots 0.3, 1.0, 2.0, 3.0.
        for (int k = 1; end - k > start + MinimumYears; k++)
            knots.Add((end - k, endDate?.AddYears(-k)));
        knots.Add((start, startDate));
        // Reversed so the shares run forward in time, which is the order they compound in.
        knots.Reverse();

        double accumulation = 1.0;
        for (int i = 1; i < knots.Count; i++)
        {
            (double from, DateTime? fromDate) = knots[i - 1];
            (double to, DateTime? toDate) = knots[i];
            double step = Math.Max(MinimumYears, to - from);
            // Only the first share may take the entered base index; later ones read
            // the index at their own start.
            double ratio = ForwardIndexRatio(run, leg, from, to, fromDate, toDate,
                scenario, reference, i == 1 || reference is null);
            // Each share's ratio becomes an annual rate so the floor and cap apply per year; the
            // 1e-12 floor keeps the root of a non-positive ratio defined.
            double annual = Math.Pow(Math.Max(1e-12, ratio), 1.0 / step) - 1.0;
            // The limited rate is compounded back over the share's own length, so a 0.7-year first
            // share contributes (1 + r)^0.7.
            accumulation *= Math.Pow(Math.Max(1e-12, 1.0 + ExpectedLimitedRate(leg, annual,
                OptionExpiry(run, leg, to, toDate, reference))), step);
        }
        return accumulation - 1.0;
    }

    internal static double ExpectedLimitedRate(
        DerivativeLegInput leg,
        double forward,
        double expiry)
    {
        double volatility = VolatilityTermStructure.Parse(leg.InflationVolatility).At(Math.Max(0.0, expiry));
        double? floor = leg.InflationFloor;
        // A cap below the floor is raised to the floor, so the collar never inverts and the
        // limited rate stays within [floor, cap] at intrinsic value.
        double? cap = leg.InflationCap is not null && floor is not null && leg.InflationCap.Value < floor.Value
            ? floor
            : leg.InflationCap;

        double value = forward;
        // Expected limited rate = forward + floor put − cap call under the normal (Bachelier)
        // model; at zero expiry or volatility this reduces to clamping the forward into the band.
        if (floor.HasValue) value += ValuationOptionFormulas.BachelierPut(forward, floor.Value, volatility, expiry);
        if (cap.HasValue) value -= ValuationOptionFormulas.BachelierCall(forward, cap.Value, volatility, expiry);
        return value;
    }

    /// <summary>
    /// Time to the option that determines the inflation settlement of a capped or
    /// floored span: its end less the leg's lag, or none when the index for that
    /// settlement is already published.
    /// </summary>
    private static double OptionExpiry(
        RunModel run,
        DerivativeLegInput leg,
        double end,
        DateTime? endDate,
        InflationIndexReference? inflation)
    {
        int lag = InflationIndexReference.LagMonths(run, leg);
        // An index already published for the settlement has no volatility left, so the
        // leg prices at its intrinsic value rather than with a phantom day of time value.
        if (inflation is not null
            && inflation.IsPublished(endDate ?? DateOf(run, end), lag))
            return 0.0;
        // Expiry is the span end less the publication lag in years: with a 3-month lag, an end at
        // 2.0 expires at 1.75.
        return Math.Max(0.0, end - lag / 12.0);
    }

    /// <summary>
    /// The year-on-year convexity correction applied to an inflation coupon's projected
    /// return: rho sigma_I sigma_N tau Ts / (1 + tau Fn).
    /// Zero unless a correlation, both volatilities and a period starting after the
    /// valuation date are present.
    /// </summary>
    internal static double YearOnYearConvexity(
        RunModel run,
        DerivativeLegInput leg,
        double start,
        double end,
        DateTime? startDate,
        CurveSet curves,
        CurveScenario curveScenario,
        InflationIndexReference? inflation)
    {
        // A period starting at or before the valuation date has no convexity to correct; neither
        // has a leg without a correlation.
        if (leg.InflationRateCorrelation is not double rho || start <= 1e-9) return 0.0;

        var inflationVol = VolatilityTermStructure.Parse(leg.InflationVolatility);
        var nominalVol = VolatilityTermStructure.Parse(leg.NominalRateVolatility);
        if (inflationVol.IsEmpty || nominalVol.IsEmpty) return 0.0;

        int lag = InflationIndexReference.LagMonths(run, leg);
        // An index already published for the period has no uncertainty left before
        // settlement, so it carries no convexity adjustment.
        if (inflation is not null
            && inflation.IsPublished(startDate ?? DateOf(run, start), lag))
            return 0.0;

        // The inflation fixing becomes known a lag before the period start; when that point is
        // already past, nothing is left uncertain.
        double inflationExpiry = Math.Max(0.0, start - lag / 12.0);
        if (inflationExpiry <= 0.0) return 0.0;

        double period = Math.Max(MinimumYears, end - start);
        double nominal = ForwardRate(run, leg.Currency, start, end, curves, curveScenario);
        // For example, ρ 0.5, σI 1%, σN 1%, τ 1, Ts 2 and Fn 3% give 0.5 × 0.01 × 0.01 × 1 × 2 /
        // 1.03 ≈ 0.0000971.
        return rho * inflationVol.At(inflationExpiry) * nominalVol.At(inflationExpiry)
            * period * inflationExpiry / (1.0 + period * nominal);
    }

    public static bool IsZeroCouponInflationSwap(DerivativeInput derivative)
        => InflationSwapStructures.IsZeroCoupon(derivative.InflationSwapStructure)
            && (derivative.Leg1.RateType.Equals("Inflation", StringComparison.OrdinalIgnoreCase) ||
                derivative.Leg2.RateType.Equals("Inflation", StringComparison.OrdinalIgnoreCase));

    internal static double CsaDiscountSpread(DerivativeInput derivative)
        => derivative.CsaDiscountSpreadBp is double bps && double.IsFinite(bps)
            ? bps / 10000.0
            : 0.0;

    /// <summary>
    /// CVA as an information item. It is never deducted from the main valuation or
    /// SCR because it is carried separately and its value is exposure-profile
    /// dependent.
    /// </summary>
    public static double CreditValuationAdjustment(
        DerivativeInput derivative,
        IReadOnlyList<DerivativeValuationRow> rows)
    {
        // With no default probability or no rows there is no adjustment; the loss given default
        // defaults to 60%.
        if (derivative.CvaCounterpartyAnnualPd is null or <= 0.0 || rows.Count == 0)
            return 0.0;

        double lossGivenDefault = derivative.CvaLossGivenDefault ?? 0.6;
        var times = rows.Select(x => x.TimeYears).Where(t => t > 0.0)
            .Distinct().OrderBy(t => t).ToList();
        double adjustment = 0.0;
        double previous = 0.0;
        foreach (double time in times)
        {
            // The exposure at each date is the PV of all rows paid on or after it; only positive
            // exposure counts.
            double exposure = rows
                .Where(x => x.TimeYears >= time - 1e-12)
                .Sum(x => x.BasePv);

            // beta converts the annual default probability to the probability over
            // [t_i-1, t_i) and is multiplied by the clamped period exposure.
            double weight = Math.Pow(1.0 - derivative.CvaCounterpartyAnnualPd.Value, previous)
                - Math.Pow(1.0 - derivative.CvaCounterpartyAnnualPd.Value, time);
            adjustment += Math.Max(0.0, exposure) * weight;
            previous = time;
        }

        return lossGivenDefault * adjustment;
    }

    /// <summary>
    /// Note describing which valuation terms were applied, so the audit trail shows
    /// the derivative's own rules rather than just their results.
    /// </summary>
    private static string DescribeValuationTerms(
        RunModel run,
        DerivativeInput derivative,
        double creditValuationAdjustment)
    {
        var terms = new List<string>();
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        string Number(double v) => v.ToString("0.##", culture);

        if (IsZeroCouponInflationSwap(derivative))
        {
            terms.Add("Zero-coupon inflation swap: each leg pays once at maturity, the inflation leg N × (I(T)/I(start) − 1) and the fixed leg N × ((1 + k)^(T − start) − 1), from " +
                (derivative.StartDate?.ToString("yyyy-MM-dd", culture) ?? "the valuation date") + ".");
        }

        foreach ((DerivativeLegInput leg, int number) in new[] { (derivative.Leg1, 1), (derivative.Leg2, 2) })
        {
            if (!leg.RateType.Equals("Inflation", StringComparison.OrdinalIgnoreCase)) continue;

            string index = InflationCurveResolver.NormalizeIndex(leg.InflationIndexType);
            var source = InflationIndexSources.For(run, leg.Currency, index);
            if (source.UsesOtherCurrency)
                terms.Add(source.LegNote(number));

            InflationIndexReference? reference = InflationIndexReference.For(run, leg.Currency, index);
            if (reference is not null)
            {
                int lag = InflationIndexReference.LagMonths(run, leg);
                string note = $"Leg {number}: {index} referenced {lag} month{(lag == 1 ? string.Empty : "s")} back" +
                    $"{(InflationIndexReference.Interpolated(index) ? ", interpolated daily" : string.Empty)}, " +
                    $"from the {source.CurveCurrency} index history to {reference.LatestMonth:yyyy-MM} and the " +
                    $"{source.CurveCurrency} inflation curve after it" +
                    $"{(InflationSeasonality.From(source.Seasonality) is not null ? " with the index's seasonal factors" : string.Empty)}";
                if (leg.InflationBaseIndex is double @base)
                    note += $"; base index {@base.ToString("0.###", culture)} (InflationBaseIndex)";
                else if (IsZeroCouponInflationSwap(derivative)
                    && !reference.Covers(
                        derivative.StartDate ?? run.ValuationDate,
                        lag))
                {
                    note += $"; the history does not reach back to its start, so its inflation is projected from the valuation date (enter InflationBaseIndex)";
                }
                else if (IsZeroCouponInflationSwap(derivative))
                {
                    note += $"; base index {reference.At(derivative.StartDate ?? run.ValuationDate, lag, "Base").ToString("0.###", culture)}";
                }
                terms.Add(note + ".");
            }
            else
            {
                terms.Add($"Leg {number}: no {source.IndexType} index history in " +
                    $"{source.CurveCurrency}, so its inflation is projected from the valuation date and the " +
                    $"inflation since the start of its period is not counted (add the index to " +
                    $"InflationIndexData).");
            }

            if (leg.InflationCap is not null || leg.InflationFloor is not null)
            {
                string limit = string.Join(" and ", new[]
                {
                    leg.InflationFloor is double floor ? "floored at " + CouponSchedule.Percent(floor) : null,
                    leg.InflationCap is double cap ? "capped at " + CouponSchedule.Percent(cap) : null,
                }.Where(x => x is not null));

                var volatility = VolatilityTermStructure.Parse(leg.InflationVolatility);
                terms.Add($"Leg {number}: each year's inflation {limit} (limited price indexation)" +
                    $"{(IsZeroCouponInflationSwap(derivative) ? ", compounded year by year to maturity" : string.Empty)}" +
                    $"{(volatility.IsEmpty ? ", at its intrinsic value (no InflationVolatility)." : ", valued with the normal volatility " + leg.InflationVolatility + " (Bachelier).")}");
            }

            if (!IsZeroCouponInflationSwap(derivative) && leg.InflationRateCorrelation is double rho
                && !VolatilityTermStructure.Parse(leg.InflationVolatility).IsEmpty
                && !VolatilityTermStructure.Parse(leg.NominalRateVolatility).IsEmpty)
            {
                terms.Add($"Leg {number}: year-on-year convexity adjustment ρ σI σN τ Ts / (1 + τ Fn) on each period's index ratio, ρ {Number(rho)}, σI {leg.InflationVolatility}, σN {leg.NominalRateVolatility}.");
            }
        }

        foreach ((DerivativeLegInput leg, int number) in new[] { (derivative.Leg1, 1), (derivative.Leg2, 2) })
        {
            if (LegBasis(derivative, leg) != 0.0)
            {
                terms.Add($"Leg {number}: discounted on the {leg.Currency} risk-free curve " +
                    $"plus a cross-currency basis of {Number(leg.CrossCurrencyBasisBps!.Value)} bp.");
            }
        }

        int resetting = ResettingLeg(derivative);
        if (resetting > 0)
        {
            // The leg whose notional resets takes the other leg's notional at the
            // forward exchange rate; its later periods are an exposure to that currency.
            (DerivativeLegInput resetLeg, DerivativeLegInput other) = resetting == 1
                ? (derivative.Leg1, derivative.Leg2)
                : (derivative.Leg2, derivative.Leg1);
            terms.Add($"Mark-to-market cross-currency swap: leg {resetting} resets its notional " +
                $"at the start of each period to {Math.Abs(other.Notional).ToString("N0", culture)} {other.Currency} " +
                $"at the forward exchange rate" +
                $"{(resetLeg.ExchangeNotionalAtMaturity ? ", exchanging the change on each reset date" : string.Empty)}" +
                $"; its later periods are an exposure to {other.Currency}.");
        }

        // A two-legged swap between currencies reports the ratio its notionals exchange
        // at, against the run's spot rate where one is available.
        if (DerivativeCatalog.UsesLegacyTwoLegModel(derivative.DerivativeType)
            && !derivative.Leg1.Currency.Equals(derivative.Leg2.Currency, StringComparison.OrdinalIgnoreCase)
            && derivative.Leg1.Notional != 0.0 && derivative.Leg2.Notional != 0.0)
        {
            string currency1 = derivative.Leg1.Currency;
            var currency2 = derivative.Leg2.Currency;
            // A missing or unsupported spot rate only drops the spot comparison from the note
            // rather than failing the valuation.
            double? rate; try { rate = FxConverter.Rate(run, currency2, currency1); }
            catch (Exception e) when (e is InvalidOperationException
                or System.Collections.Generic.KeyNotFoundException or ArgumentException) { rate = null; }
            terms.Add($"Cross-currency: each leg is discounted on the risk-free curve of its " +
                $"currency and converted at the spot rate; the notionals exchange " +
                $"{(Math.Abs(derivative.Leg1.Notional) / Math.Abs(derivative.Leg2.Notional)).ToString("0.####", culture)} {currency1} per {currency2}" +
                $"{(rate is double r && double.IsFinite(r) ? ", against a spot rate of " + r.ToString("0.####", culture) : string.Empty)}.");
        }

        // A forward-starting two-leg swap steps its coupon dates back from maturity
        // (LegSchedule); a running one pays its full coupon for the period in progress.
        if (derivative.StartDate is DateTime start
            && DerivativeCatalog.UsesLegacyTwoLegModel(derivative.DerivativeType))
        {
            terms.Add(start.Date > run.ValuationDate.Date
                ? $"Forward-starting swap: the first coupon period accrues from {start:yyyy-MM-dd}" +
                    $"{(derivative.Leg1.ExchangeNotionalAtMaturity || derivative.Leg2.ExchangeNotionalAtMaturity ? ", when the notionals are first exchanged." : ".")}"
                : $"Running swap (effective {start:yyyy-MM-dd}): coupon periods stepped back from maturity; the period in progress pays its full coupon.");
        }

        foreach ((DerivativeLegInput leg, int number) in new[] { (derivative.Leg1, 1), (derivative.Leg2, 2) })
        {
            if (leg.RateType.Equals("Floating", StringComparison.OrdinalIgnoreCase) &&
                leg.CurrentFixing is double fixing && !IsZeroCouponInflationSwap(derivative))
            {
                terms.Add($"Leg {number}: the floating rate of the period in progress is " +
                    $"fixed at {CouponSchedule.Percent(fixing)} plus the margin (CurrentFixing).");
            }
        }

        if (CsaDiscountSpread(derivative) != 0.0)
            terms.Add($"Collateralised: discounted on the risk-free curve plus " +
                $"{derivative.CsaDiscountSpreadBp!.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} bp (collateral discount curve).");

        if (derivative.CvaCounterpartyAnnualPd is double pd && pd > 0.0)
        {
            terms.Add($"Credit valuation adjustment " +
                $"{creditValuationAdjustment.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)} " +
                $"for information (counterparty default probability " +
                $"{(pd * 100.0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}% a year); not deducted from the value.");
        }

        return string.Join(" ", terms);
    }

    private static double ForwardRate(
        RunModel run,
        string currency,
        double start,
        double end,
        CurveSet curves,
        CurveScenario scenario)
    {
        // Only the one scenario curve this forward rate needs is read — reading all
        // three would run the extrapolation pipeline thrice for no effect.
        double ProjectedZero(double t) => curves.MarketSwapRate(run.Regime, currency, scenario, t);

        // A forward extending into the past starts at the valuation date itself,
        // where the discount factor is one.
        start = Math.Max(0.0, start);
        double accrual = Math.Max(MinimumYears, end - start);
        double startDf = start <= 1e-10
            ? 1.0
            : DiscountFactor(ProjectedZero(start), start);
        double endDf = DiscountFactor(ProjectedZero(end), end);
        // The quotient is floored at -99% so a distorted curve point cannot drive the projected
        // coupon below minus one.
        return Math.Max(-0.99, (startDf / Math.Max(1e-12, endDf) - 1.0) / accrual);
    }

    private static double InflationRate(
        RunModel run,
        string currency,
        string indexType,
        string scenario,
        double tenor)
        => InflationCurveResolver.Rate(run, currency, indexType, scenario, tenor);

    /// <summary>
    /// Accumulation factor between two times: (1 + i(end T))^end / (1 + i(start T))^start,
    /// where i(T) is the per-curve inflation zero rate and 1 + i(0T) = 1.
    /// </summary>
    private static double InflationAccumulation(RunModel run, DerivativeLegInput leg, string scenario, double start, double end)
    {
        // At t = 0 the accumulation is one by definition, which also avoids reading the inflation
        // curve at a zero tenor.
        double Accumulated(double t) => t <= 1e-10
            ? 1.0
            : Math.Pow(Math.Max(1e-8, 1.0 + InflationRate(run, leg.Currency, leg.InflationIndexType, scenario, t)), t);

        // The start is clamped to zero so a span reaching back before the valuation date only
        // accumulates from today; the floor on the divisor keeps the ratio finite.
        return Accumulated(end) / Math.Max(1e-12, Accumulated(Math.Max(0.0, start)));
    }

    /// <summary>
    /// Annually compounded: a rate of 3% at t = 2 gives 1.03^-2 ≈ 0.9426. The base is floored at
    /// 1e-8 so a rate at or below -100% still yields a finite positive factor.
    /// </summary>
    private static double DiscountFactor(double rate, double t)
        => Math.Pow(Math.Max(1e-8, 1.0 + rate), -t);

}
