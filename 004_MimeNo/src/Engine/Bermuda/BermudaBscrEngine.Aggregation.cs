/*
 * Rolls row-level charges from assets, liabilities, derivatives and securities financing
 * transactions into the summary's market risk components, then combines those components into a
 * market risk total. Aggregate writes the fixed income, equity, interest rate and concentration
 * figures, along with their availability and calculated-row flags, onto the shared summary. It
 * calls ApplyCurrencySummary between the interest and concentration steps. It ends by calling
 * AggregateMarketSummary, which reads every component, flag and the interest binding direction, so
 * it must run last. TryPortfolioCurrencyRisk wraps the currency calculator and stores its detailed
 * result on the summary.
 */
using MimeNo.Models;
namespace MimeNo.Engine.Bermuda;
public sealed partial class BermudaBscrEngine
{
    static void Aggregate(RunModel run, BermudaBscrCalculationPackage output, string interestError)
    {
        var s = output.Summary;
        var assetFixed      = output.Assets.Sum(x=>x.FixedIncomeCharge??0);
        var derivativeSpreadUp = output.Derivatives.Sum(x => x.CreditSpreadUpContribution ?? 0);
        var derivativeSpreadDown = output.Derivatives.Sum(x => x.CreditSpreadDownContribution ?? 0);
        // Only the worse of the two spread scenarios counts, floored at zero. For example, up 30
        // and down -10 give 30, bound by "Spread up".
        s.CreditDerivativeSpreadRisk = Math.Max(0, Math.Max(derivativeSpreadUp, derivativeSpreadDown));
        // Totals within 1e-12 of zero get no binding direction, and ties go to the up scenario.
        s.CreditDerivativeBindingDirection = s.CreditDerivativeSpreadRisk <= 1e-12 ? string.Empty : derivativeSpreadUp >= derivativeSpreadDown ? "Spread up" : "Spread down";
        s.FixedIncomeRisk=assetFixed+s.CreditDerivativeSpreadRisk;
        var fixedAssets = output.Assets.Where(x => x.FixedIncomeApplicable).ToList();
        var fixedDerivatives = output.Derivatives.Where(x => x.FixedIncomeApplicable).ToList();
        // Rows with a null charge were summed as zero above, so this flag marks whether that total
        // is complete. With no applicable rows, All returns true.
        s.FixedIncomeRiskAvailable = fixedAssets.All(x => x.ClassificationResolved && x.FixedIncomeCharge.HasValue)
            && fixedDerivatives.All(x => x.FixedIncomeCharge.HasValue);
        // True when at least one applicable row produced a charge, so a partial figure can still
        // enter the market risk subtotal.
        s.FixedIncomeRiskHasCalculatedRows = (s.FixedIncomeRiskAvailable)
            || fixedAssets.Any(x => x.FixedIncomeCharge.HasValue)
            || fixedDerivatives.Any(x => x.FixedIncomeCharge.HasValue);
        // Four per-type totals in a fixed order, indexed 0 to 3. The pass-through array and
        // EquityCorrelation are read with the same indices.
        var equityType=new[] { output.Assets.Sum(x=>x.EquityType1Charge)+output.Derivatives.Sum(x=>x.EquityType1Charge),output.Assets.Sum(x=>x.EquityType2Charge)+output.Derivatives.Sum(x=>x.EquityType2Charge),output.Assets.Sum(x=>x.EquityType3Charge)+output.Derivatives.Sum(x=>x.EquityType3Charge),output.Assets.Sum(x=>x.EquityType4Charge)+output.Derivatives.Sum(x=>x.EquityType4Charge) };
        // The loop below reads four entries from this result, so it must return at least four.
        var equityPassThroughByType = ApplyLiabilityEquityPassThrough(run, output);
        for (var i = 0; i < equityType.Length; i++)
        {
            equityType[i] += equityPassThroughByType[i];
        }
        // Each type is floored after the pass-through is added, so a net negative type cannot
        // lower the others through the correlation. For example, 5 plus -8 gives -3, which becomes
        // 0.
        var equityTypes = equityType.Select(x => Math.Max(0, x)).ToArray();
        s.EquityRisk=Quadratic(equityTypes,EquityCorrelation);
        var applicableAssets = output.Assets.Where(x => x.EquityApplicable).ToList();
        var applicableLiabilities = output.Liabilities.Where(x => x.EquityApplicable).ToList();
        var applicableDerivatives = output.Derivatives.Where(x => x.EquityApplicable).ToList();
        s.EquityRiskAvailable = applicableAssets.All(x => x.ClassificationResolved && x.EquityCharge.HasValue)
            && applicableLiabilities.All(x => x.EquityCharge.HasValue)
            && applicableDerivatives.All(x => x.EquityCharge.HasValue);
        s.EquityRiskHasCalculatedRows = (s.EquityRiskAvailable)
            || applicableAssets.Any(x => x.EquityCharge.HasValue)
            || applicableLiabilities.Any(x => x.EquityCharge.HasValue)
            || applicableDerivatives.Any(x => x.EquityCharge.HasValue);
        // Risk-mitigating derivatives keep their signed loss and can offset other rows. Other
        // derivatives are floored at zero, so a non-mitigating gain of -20 adds nothing.
        var up        = output.Assets.Sum(x=>x.InterestUpLoss??0)+output.Liabilities.Sum(x=>x.InterestUpLoss??0)+output.SecuritiesFinancingTransactions.Sum(x=>x.InterestUpLoss??0)+output.Derivatives.Sum(x=>x.RiskMitigating?(x.InterestUpLoss??0):Math.Max(0,x.InterestUpLoss??0));
        var down      = output.Assets.Sum(x=>x.InterestDownLoss??0)+output.Liabilities.Sum(x=>x.InterestDownLoss??0)+output.SecuritiesFinancingTransactions.Sum(x=>x.InterestDownLoss??0)+output.Derivatives.Sum(x=>x.RiskMitigating?(x.InterestDownLoss??0):Math.Max(0,x.InterestDownLoss??0));
        s.InterestRateLiquidityRisk=Math.Max(0,Math.Max(up,down));
        s.InterestBindingDirection=s.InterestRateLiquidityRisk<=1e-12?string.Empty:up>=down?"Up":"Down";
        var applicableInterestAssets      = output.Assets.Where(x => x.InterestApplicable).ToList();
        var applicableInterestLiabilities = output.Liabilities.Where(x => x.InterestApplicable).ToList();
        var applicableInterestDerivs      = output.Derivatives.Where(x => x.InterestApplicable).ToList();
        var applicableInterestSft         = output.SecuritiesFinancingTransactions.Where(x => x.InterestApplicable).ToList();
        // A non-blank interest error makes the component unavailable however complete the rows
        // are.
        s.InterestRateLiquidityRiskAvailable =
            string.IsNullOrWhiteSpace(interestError) &&
            applicableInterestAssets.All(x => x.InterestRateCharge.HasValue) &&
            applicableInterestLiabilities.All(x => x.InterestRateCharge.HasValue) &&
            applicableInterestDerivs.All(x => x.InterestRateCharge.HasValue) &&
            applicableInterestSft.All(x => x.InterestRateCharge.HasValue);
        s.InterestRateLiquidityRiskHasCalculatedRows =
            s.InterestRateLiquidityRiskAvailable
            || applicableInterestAssets.Any(x => x.InterestRateCharge.HasValue)
            || applicableInterestLiabilities.Any(x => x.InterestRateCharge.HasValue)
            || applicableInterestDerivs.Any(x => x.InterestRateCharge.HasValue)
            || applicableInterestSft.Any(x => x.InterestRateCharge.HasValue);
        // With nothing calculated, the direction is cleared. AggregateMarketSummary then falls
        // back to the 0.25 interest correlation rather than keying off a direction from uncomputed
        // data.
        if (!s.InterestRateLiquidityRiskAvailable && !s.InterestRateLiquidityRiskHasCalculatedRows)
        {
            s.InterestBindingDirection = string.Empty;
        }
        ApplyCurrencySummary(run, output);
        // Unlike the spread and equity figures, concentration charges are summed without a zero
        // floor.
        s.ConcentrationRisk   = output.Assets.Sum(x=>x.ConcentrationCharge??0)+output.Derivatives.Sum(x=>x.ConcentrationCharge??0);
        var applicableConcentrationAssets = output.Assets.Where(x => x.ConcentrationApplicable).ToList();
        var applicableConcentrationDerivs = output.Derivatives.Where(x => x.ConcentrationApplicable).ToList();
        s.ConcentrationRiskAvailable = applicableConcentrationAssets.All(x => x.ClassificationResolved && x.ConcentrationCharge.HasValue)
            && applicableConcentrationDerivs.All(x => x.ConcentrationCharge.HasValue);
        s.ConcentrationRiskHasCalculatedRows = s.ConcentrationRiskAvailable
            || applicableConcentrationAssets.Any(x => x.ConcentrationCharge.HasValue)
            || applicableConcentrationDerivs.Any(x => x.ConcentrationCharge.HasValue);
        AggregateMarketSummary(s);
    }
    static void AggregateMarketSummary(BermudaCalculationSummary s)
    {
        var components = new[] { s.FixedIncomeRisk, s.EquityRisk, s.InterestRateLiquidityRisk, s.CurrencyRisk, s.ConcentrationRisk };
        // Indices follow the components array: fixed income, equity, interest, currency,
        // concentration. Concentration is left uncorrelated with all others.
        var correlation = new double[5,5]; for(var i=0;i<5;i++)correlation[i,i]=1;
        correlation[1,0]=correlation[0,1]=.5;
        // The interest correlation is 0 only when the up scenario binds. Down, or an empty
        // direction, gives 0.25.
        var interestCorrelation=s.InterestBindingDirection.Equals("Up",StringComparison.OrdinalIgnoreCase)?0:.25;
        correlation[2,0]=correlation[0,2]=interestCorrelation;
        correlation[2,1]=correlation[1,2]=interestCorrelation;
        correlation[3,0]=correlation[0,3]=.25;correlation[3,1]=correlation[1,3]=.25;correlation[3,2]=correlation[2,3]=.25;
        s.MarketRisk=Quadratic(components,correlation);
        var availability = new[] { s.FixedIncomeRiskAvailable, s.EquityRiskAvailable, s.InterestRateLiquidityRiskAvailable, s.CurrencyRiskAvailable, s.ConcentrationRiskAvailable };
        var calculated = new[] { s.FixedIncomeRiskHasCalculatedRows, s.EquityRiskHasCalculatedRows, s.InterestRateLiquidityRiskHasCalculatedRows, s.CurrencyRiskHasCalculatedRows, s.ConcentrationRiskHasCalculatedRows };
        // Components with no calculated rows are zeroed, while partial ones are kept. For example,
        // if only equity has rows, the subtotal equals the equity figure.
        var subtotalComponents = components.Select((value, i) => calculated[i] ? value : 0).ToArray();
        s.MarketRiskSubtotal = Quadratic(subtotalComponents, correlation);
        // The subtotal counts as available once any component has calculated rows, even if
        // MarketRiskAvailable is false.
        s.MarketRiskSubtotalAvailable = calculated.Any(x => x);
        var mktOk = availability.All(x => x);
        s.MarketRiskAvailable = mktOk;
        // Partial means at least one component lacks full availability, even though MarketRisk
        // still holds a number.
        s.Status = mktOk ? BermudaCalculationStatus.Complete : BermudaCalculationStatus.Partial;
        s.CoverageNote = string.Empty;
    }

    /// <summary>
    /// Rejects null, NaN and both infinities.
    /// </summary>
    static bool FiniteCharge(double? value) => value.HasValue && double.IsFinite(value.Value);

    static bool TryPortfolioCurrencyRisk(RunModel run, BermudaBscrCalculationPackage output, out double charge, out string? unavailableReason)
    {
        var result = BermudaCurrencyRiskCalculator.Calculate(run, output);
        output.Summary.CurrencyRiskDetails = result;
        // A missing FinalCapital is reported as zero charge. Callers must use the return value to
        // tell this apart from a real zero.
        charge = result.FinalCapital ?? 0d;
        unavailableReason = result.UnavailableReason;
        return result.FinalCapital.HasValue;
    }
}
