using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>
/// Equity release mortgages and roll-up loans. Interest compounds on the growing balance
/// and is repaid when the loan exits, less the no-negative-equity guarantee (NNEG). Exits follow
/// a Gompertz mortality with a care loading plus voluntary prepayment; the guarantee is valued as
/// a European put on the property, with the forward grown at the risk-free rate less the deferment rate.
/// </summary>
public static class EquityReleaseMortgageEngine
{
    public const double DefaultDefermentRate = 0.045;
    public const double DefaultVolatility = 0.130;
    public const double DefaultBorrowerAge = 75.0;
    public const double MaximumAge = 110.0;
    public const int PeriodsPerYear = 4;
    /// <summary>
    /// Gompertz parameters give a force of mortality exp(-11 + 0.1 × age), about 0.0302 at 75
    /// before the care loading.
    /// </summary>
    private const double GompertzA = -11.0;
    private const double GompertzB = 0.1;
    private const double CareLoading = 0.30;

    public static bool IsEquityRelease(AssetInput asset)
        => asset.IsDirectLoanMortgage
           && InvestmentKinds.OfLoanSubtype(asset.LoanSubtype) == "Equity release mortgage";

    public static double DefermentRate(AssetInput asset)
        => asset.EquityReleaseDefermentRate ?? DefaultDefermentRate;

    public static double Volatility(AssetInput asset)
        => asset.EquityReleasePropertyVolatility ?? DefaultVolatility;

    public static double BorrowerAge(AssetInput asset)
        => asset.EquityReleaseBorrowerAge ?? DefaultBorrowerAge;

    /// <summary>Survival probability of a single life of a given age (Gompertz law with a care loading).</summary>
    public static double LifeSurvival(double age, double years)
    {
        if (years <= 0.0)
        {
            return 1.0;
        }

        // Everyone has left by the maximum age, which also fixes the projection horizon.
        if (age + years >= MaximumAge)
        {
            return 0.0;
        }

        // Integrated Gompertz hazard from age to age + years, scaled by 1 + care loading so that
        // moves into care add to deaths.
        var cumulativeHazard = Math.Exp(GompertzA) / GompertzB
                               * (Math.Exp(GompertzB * (age + years)) - Math.Exp(GompertzB * age));
        return Math.Exp(-(1.0 + CareLoading) * cumulativeHazard);
    }

    /// <summary>
    /// Share of the initial cases still in force: the borrower (under joint life, either borrower)
    /// still in the home, and the loan not prepaid.
    /// </summary>
    public static double InForce(AssetInput asset, double years)
    {
        var survival = LifeSurvival(BorrowerAge(asset), years);
        if (asset.EquityReleaseJointLife)
        {
            // Joint life ends only when both have left; the two lives are taken as the same age
            // and independent.
            survival = 1.0 - (1.0 - survival) * (1.0 - survival);
        }

        var prepaid = Math.Clamp(asset.AnnualPrepayment, 0.0, 0.99);
        // Voluntary prepayment acts independently of mortality, at a constant annual rate held to
        // 0..99%.
        return survival * Math.Pow(1.0 - prepaid, Math.Max(0.0, years));
    }

    /// <summary>
    /// Black European put on the property at maturity: the loss taken by the principal when the
    /// property is worth less than what is owed, given a lognormal (risk-neutral) price path.
    /// </summary>
    public static double ForwardPut(double forward, double strike, double volatility, double years)
    {
        if (strike <= 0.0)
        {
            return 0.0;
        }

        // With no property value the whole amount owed is lost.
        if (forward <= 0.0)
        {
            return strike;
        }

        if (years <= 1e-9 || volatility <= 1e-9)
        {
            return Math.Max(0.0, strike - forward);
        }

        var totalVol = volatility * Math.Sqrt(years);
        var d1 = (Math.Log(forward / strike) + 0.5 * totalVol * totalVol) / totalVol;
        var d2 = d1 - totalVol;
        return strike * ValuationOptionFormulas.NormalCdf(-d2) - forward * ValuationOptionFormulas.NormalCdf(-d1);
    }

    public static List<AssetCashflowDetail> CashflowDetails(
        RunModel run,
        AssetInput asset,
        CurveSet curves,
        CurveScenario scenario = CurveScenario.Base,
        Func<double, double>? rateAdjustment = null,
        double propertyFactor = 1.0)
    {
        var notional = Math.Max(0.0, asset.Notional);
        if (notional <= 0.0)
        {
            return new List<AssetCashflowDetail>();
        }

        var valuationDate = run.ValuationDate.Date;
        var rolledUpRate = asset.CouponRate;
        // Security is the collateral net of prior-ranking debt, scaled by the property factor used
        // for shocks.
        var security = Math.Max(0.0, asset.LoanCollateralValue - Math.Max(0.0, asset.LoanPriorRankingDebt ?? 0.0))
                       * Math.Max(0.0, propertyFactor);
        var deferment = DefermentRate(asset);
        var volatility = Volatility(asset);
        // At least one quarter is projected even for a borrower at or past the maximum age.
        var horizon = Math.Max(0.25, MaximumAge - BorrowerAge(asset));
        var totalPeriods = (int)Math.Ceiling(horizon * PeriodsPerYear);
        var details = new List<AssetCashflowDetail>(totalPeriods);

        // Share of the initial cases still in force at the start of the quarter.
        var survivalWeighted = 1.0;
        for (var period = 1; period <= totalPeriods; period++)
        {
            var startYears = (period - 1) / (double)PeriodsPerYear;
            var endYears = period / (double)PeriodsPerYear;
            var final = period == totalPeriods;
            // All cases still in force are forced out in the last quarter, so exits add up to the
            // initial share.
            var survivalAfter = final ? 0.0 : InForce(asset, endYears);
            var terminating = Math.Max(0.0, survivalWeighted - survivalAfter);
            var grossAtStart = notional * Math.Pow(1.0 + rolledUpRate, startYears);
            var grossAtEnd = notional * Math.Pow(1.0 + rolledUpRate, endYears);

            // Forward property price at the end of the quarter: grown at the risk-free rate less
            // the deferment rate.
            var propertyPrice = security * Math.Exp((Math.Log(Math.Max(1e-6, 1.0 + (curves.Rate(
                    run.Regime, asset.Currency, CurveType.RFR, scenario, Math.Max(0.25, endYears))
                    + (rateAdjustment?.Invoke(endYears) ?? 0.0)))) - deferment) * endYears);
            // With no security the put is worth the whole amount owed, and every exit is a full
            // loss.
            var propertyValue = security > 0.0 ? ForwardPut(propertyPrice, grossAtEnd, volatility, endYears) : grossAtEnd;

            // Exits in the quarter repay what is then owed, less the cost of the guarantee.
            var guaranteeCost = terminating * propertyValue;
            var scheduledSale = terminating * grossAtEnd;
            // The voluntary share only splits the exit between prepayment and scheduled repayment;
            // the total repaid is unchanged.
            var voluntaryShare = terminating <= 0.0 ? 0.0 : scheduledSale * VoluntaryShare(asset, startYears, endYears);
            var cashPayment = scheduledSale - voluntaryShare;
            var unrecovered = guaranteeCost;

            details.Add(new AssetCashflowDetail
            {
                Period = period,
                PaymentDate = valuationDate.AddMonths(period * 12 / PeriodsPerYear),
                TimeYears = endYears,
                OpeningPrincipal = survivalWeighted * grossAtStart,
                PikAccrual = survivalWeighted * (grossAtEnd - grossAtStart),
                Prepayment = voluntaryShare,
                ScheduledAmortisation = cashPayment,
                UnrecoveredLoss = unrecovered,
                ClosingPrincipal = survivalAfter * grossAtEnd,
                MarketSwapRate = curves.MarketSwapRate(run.Regime, asset.Currency, scenario, endYears),
                CouponRate = rolledUpRate,
                CouponCashflow = 0.0,
                PrincipalCashflow = scheduledSale - unrecovered,
                TotalCashflow = scheduledSale - unrecovered,
                CouponNote = period == 1
                    ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"Equity release: roll-up {rolledUpRate:0.00%}; exits for a borrower aged "
                        + $"{BorrowerAge(asset):0}{(asset.EquityReleaseJointLife ? " (joint life)" : string.Empty)}; "
                        + $"no-negative-equity guarantee at a deferment rate of {deferment:0.0%} and a "
                        + $"volatility of {volatility:0.0%}")
                    : string.Empty
            });

            survivalWeighted = survivalAfter;
            // The loop stops once practically no cases remain, so the rows may be fewer than the
            // horizon.
            if (survivalAfter <= 1e-9)
            {
                break;
            }
        }

        return details;
    }

    /// <summary>
    /// Share of exits in the quarter that are voluntary prepayments rather than deaths or moves
    /// into care: the force of repayment relative to the force of mortality at mid-quarter.
    /// </summary>
    private static double VoluntaryShare(AssetInput asset, double start, double end)
    {
        var prepaid = Math.Clamp(asset.AnnualPrepayment, 0.0, 0.99);
        if (prepaid <= 0.0)
        {
            return 0.0;
        }

        // Annual prepayment probability converted to a constant force: 5% gives -ln(0.95) ≈
        // 0.0513.
        var repaymentForce = -Math.Log(1.0 - prepaid);
        var firstAge = BorrowerAge(asset);
        var mid = (start + end) / 2.0;
        var firstMortality = (1.0 + CareLoading) * Math.Exp(GompertzA + GompertzB * (firstAge + mid));
        var mortalityForce = firstMortality;
        if (asset.EquityReleaseJointLife)
        {
            // Under joint life the loan ends only on the second exit: last-survivor force of mortality.
            var together = LifeSurvival(firstAge, mid);
            // Last-survivor force is μ × 2S(1 − S) / (1 − (1 − S)²), with S the single-life
            // survival; while S is 1 this is zero.
            mortalityForce = together >= 1.0
                ? 0.0
                : mortalityForce * 2.0 * together * (1.0 - together)
                  / Math.Max(1e-12, 1.0 - (1.0 - together) * (1.0 - together));
        }

        // Share is the repayment force over the total exit force, taken at mid-quarter for the
        // whole quarter.
        return repaymentForce / Math.Max(1e-12, repaymentForce + mortalityForce);
    }

    /// <summary>Present value of the no-negative-equity guarantee, discounted on the risk-free curve.</summary>
    public static double NnegValue(
        RunModel run,
        AssetInput asset,
        CurveSet curves,
        CurveScenario scenario = CurveScenario.Base,
        double propertyFactor = 1.0)
        => CashflowDetails(run, asset, curves, scenario, propertyFactor: propertyFactor).Sum(row
            =>
        {
            // Discounts with annual compounding at the risk-free rate, at a tenor of at least a
            // quarter.
            var df = Math.Max(1e-6, 1.0 + curves.Rate(run.Regime, asset.Currency, CurveType.RFR, scenario,
                Math.Max(0.25, row.TimeYears)));
            return row.UnrecoveredLoss / Math.Pow(df, row.TimeYears);
        });

    /// <summary>
    /// Loss in value of the asset when the property falls by the shock: the cash flows are rebuilt
    /// with the shocked property, so the guarantee is revalued, and discounted at the asset's spread.
    /// </summary>
    public static double PropertyShockLoss(
        RunModel run,
        AssetInput asset,
        CurveSet curves,
        double spread,
        double baseValueLocal,
        double shock)
    {
        var shocked = PresentValue.AssetPv(
            CashflowDetails(run, asset, curves, CurveScenario.Base,
                    propertyFactor: 1.0 - Math.Clamp(shock, 0.0, 1.0))
                .Where(row => Math.Abs(row.TotalCashflow) > 1e-12)
                .Select(row => new Cashflow(row.TimeYears, row.TotalCashflow)).ToList(),
            curves, run.Regime, asset.Currency, spread, CurveScenario.Base);
        // Gains under the shock are not counted: the loss is never below zero.
        return Math.Max(0.0, baseValueLocal - shocked);
    }
}
