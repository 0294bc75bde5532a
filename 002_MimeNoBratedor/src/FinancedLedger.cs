/*
 * Tracks one simulated portfolio month by month: currency holdings per asset, net Assets, unpaid
 * scheduled payments (Arrears) and a separate financing liability (FinancingArrears). Rebalance
 * moves holdings to target weights and charges a proportional transaction cost on turnover.
 * Advance applies the monthly fee, interest on negative positions and on FinancingArrears, and
 * scenario growth, then uses the total plus the contribution to pay financing first and the due
 * payment second. Holdings are then rescaled to the remaining Assets, and when leverage is enabled
 * a funded-leverage breach calls Deleverage. Costs, BorrowingCosts, Turnover and payment totals
 * accumulate across calls.
 */
namespace MimeNo.Bratedor;

public sealed class FinancedLedger(StudyInput input,double assets,double[] weights,double arrears=0,double financingArrears=0)
{
    private readonly StudyInput input=input;
    /// <summary>
    /// Index of the first cash-kind asset, or -1; with -1 borrowed balances do not compound and
    /// Deleverage returns at once.
    /// </summary>
    private readonly int cashIndex=Array.FindIndex(input.Assets,a=>a.Kind=="cash");
    /// <summary>
    /// A negative weight yields a negative, borrowed position.
    /// </summary>
    public double[] Holdings{get;}=[..weights.Select(w=>w*assets)];
    public double Assets{get;private set;}=assets;
    public double Arrears{get;private set;}=arrears;
    public double FinancingArrears{get;private set;}=financingArrears;
    public double NetAssets=>Assets-FinancingArrears;
    public double Costs{get;private set;}
    public double BorrowingCosts{get;private set;}
    public double Turnover{get;private set;}
    public double MissedPayments{get;private set;}
    public double PaidPayments{get;private set;}
    public bool MarginCalled{get;private set;}
    public bool FinancingDefaulted{get;private set;}
    public int MarginCalls{get;private set;}
    /// <summary>
    /// Floored at zero, so a borrowed cash balance reads as no cash.
    /// </summary>
    public double Cash=>Math.Max(0,Holdings.Where((_,a)=>input.Assets[a].Kind=="cash").Sum());
    /// <summary>
    /// Positive gross exposure over net assets: holdings 150 and -50 with Assets 100 give 1.5;
    /// essentially zero Assets give 0.
    /// </summary>
    public double FundedLeverage=>Assets<=1e-12?0:Holdings.Sum(v=>Math.Max(v,0))/Assets;
    public double PeakLeverage{get;private set;}=Math.Max(1,assets<=1e-12?0:weights.Sum(w=>Math.Max(w*assets,0))/assets);

    /// <summary>
    /// With essentially zero Assets the weights are undefined, so a copy of the fallback is
    /// returned.
    /// </summary>
    public double[] CurrentWeights(double[] fallback)=>Assets<=1e-12?(double[])fallback.Clone():[..Holdings.Select(v=>v/Assets)];
    public void Rebalance(double[] weights)
    {
        if(Assets<=1e-12)return;
        // Sum of absolute weight changes: moving from 60/40 to 50/50 gives 0.2.
        var turnover=Holdings.Select((v,a)=>Math.Abs(weights[a]-(v/Assets))).Sum();
        // With transaction_cost 0.001 and turnover 0.2 the cost rate is 0.0002 of Assets; a rate
        // of 1 or more would leave nothing, so it throws.
        var cost=input.Settings.Number("transaction_cost",0)*turnover;
        if(cost>=1)throw new InputException("Transaction costs exhaust the portfolio at rebalance.");
        Turnover+=turnover;
        Costs+=Assets*cost;
        Assets*=1-cost;
        for(var a=0;a<Holdings.Length;a++)Holdings[a]=weights[a]*Assets;
        PeakLeverage=Math.Max(PeakLeverage,FundedLeverage);
    }

    public void Advance(double[] logReturns,double due,double contribution,double[] fallbackWeights)
    {
        // annual_fee is applied as a continuous monthly decay, exp(-fee/12).
        var feeFactor=Math.Exp(-input.Settings.Number("annual_fee",0)/12);
        var borrowingRate=InstitutionalOptions.Leverage(input.Settings)?input.Settings.Number("borrowing_spread_annual",0.015)/12:0;
        Costs+=Assets*(1-feeFactor);
        // Borrowed amounts grow at exp(cash log return plus spread); the spread is zero unless
        // leverage is enabled.
        var financingFactor=cashIndex>=0?Math.Exp(logReturns[cashIndex]+borrowingRate):1;
        var financingInterest=FinancingArrears*(financingFactor-1);
        FinancingArrears*=financingFactor;
        BorrowingCosts+=financingInterest;
        Costs+=financingInterest;
        for(var a=0;a<Holdings.Length;a++)
        {
            Holdings[a]*=feeFactor;
            var growth=Math.Exp(logReturns[a]);
            // Growth is exp of the log return, so overflow to infinity or a non-positive value is
            // rejected.
            if(!double.IsFinite(growth)||growth<=0)throw new InputException("Invalid scenario growth.");
            if(Holdings[a]<0)
            {
                // A financing balance compounds inside cash. The ledger stores
                // only funded assets; unpaid financing remains a strict liability.
                var shortInterest=-Holdings[a]*(financingFactor-1);
                BorrowingCosts+=shortInterest;
                Costs+=shortInterest;
                Holdings[a]*=financingFactor;
            }
            else Holdings[a]*=growth;
        }
        var adverseGrossAssets=Holdings.Sum();
        var beforeDue=adverseGrossAssets+contribution;
        // If the contribution cannot cover a net negative portfolio, the shortfall joins financing
        // arrears and the default flag is set.
        if(beforeDue<0)
        {
            FinancingArrears+=-beforeDue;
            FinancingDefaulted=true;
            beforeDue=0;
        }
        var financingPayment=Math.Min(beforeDue,FinancingArrears);
        beforeDue-=financingPayment;
        FinancingArrears-=financingPayment;
        var arrearsBefore=Arrears;
        // Older arrears are settled before this month's due: 100 available, 30 arrears and 80 due
        // leave 70 for the due, so 10 is missed, Arrears becomes 10 and Assets 0.
        MissedPayments+=Math.Max(due-Math.Max(beforeDue-arrearsBefore,0),0);
        var paid=Math.Min(beforeDue,arrearsBefore+due);
        PaidPayments+=paid;
        Arrears=Math.Max(arrearsBefore+due-beforeDue,0);
        Assets=Math.Max(beforeDue-arrearsBefore-due,0);
        if(!double.IsFinite(Assets)||!double.IsFinite(Arrears)||!double.IsFinite(FinancingArrears))throw new InputException("Portfolio ledger overflow.");
        // Holdings keep their mix, scaled to the new Assets; if the gross sum is essentially zero,
        // fallback weights are used.
        for(var a=0;a<Holdings.Length;a++)Holdings[a]=adverseGrossAssets>1e-12?Holdings[a]*Assets/adverseGrossAssets:fallbackWeights[a]*Assets;
        if(Assets>1e-12)
        {
            var measuredFundedLeverage=FundedLeverage;
            PeakLeverage=Math.Max(PeakLeverage,measuredFundedLeverage);
            // maintenance_funded_leverage defaults to 2; the small tolerance keeps leverage
            // exactly at the limit from triggering.
            if(InstitutionalOptions.Leverage(input.Settings)&&measuredFundedLeverage>input.Settings.Number("maintenance_funded_leverage",2)+1e-10)Deleverage();
        }
    }

    private void Deleverage()
    {
        // A maintenance breach is a margin event: the broker eliminates the
        // funded liability if possible. If that would fully finance the asset,
        // the economically meaningful answer is to liquidate all holdings.
        if(cashIndex<0||Holdings[cashIndex]>=0)return;
        MarginCalled=true;MarginCalls++;
        var liability=-Holdings[cashIndex];
        var gross=Holdings.Sum(v=>Math.Max(v,0));
        var netBefore=Assets;
        var commissionRate=input.Settings.Number("transaction_cost",0);
        // Cost of clearing liability L at commission c is 2cL/(1-c): c 0.01 and L 50 give about
        // 1.0101.
        var liquidationNumerator=2*commissionRate*liability/(1-commissionRate);
        // If that cost reaches net assets, every holding is sold at commission, any cost beyond
        // net assets becomes financing arrears, and holdings and Assets are zeroed.
        if(liquidationNumerator>=netBefore)
        {
            var fullCost=commissionRate*Holdings.Sum(Math.Abs);
            Costs+=fullCost;
            Turnover+=Holdings.Sum(Math.Abs)/netBefore;
            FinancingArrears+=Math.Max(0,fullCost-netBefore);
            FinancingDefaulted=true;
            Array.Clear(Holdings);
            Assets=0;
            return;
        }
        Assets=netBefore-liquidationNumerator;
        Costs+=liquidationNumerator;
        Turnover+=(2*liability+liquidationNumerator)/netBefore;
        // Cash goes to zero and each non-cash holding is scaled by the reduced Assets over
        // positive gross exposure.
        for(var a=0;a<Holdings.Length;a++)Holdings[a]=a==cashIndex?0:Holdings[a]*Assets/gross;
    }
}
