/*
 * Builds the multi-period cash ledger of the linear model. Build first turns future rules, FX
 * hedges and optional FX conversions into dated cash legs. It then gathers every date on which a
 * flow, liability, calendar end or constraint boundary falls, and links one cash variable per
 * currency through a CASH_ROLL row per date. Each row carries the previous balance forward by a
 * growth factor and adds asset flows, fees, instrument legs and liabilities. CashExpression and
 * TerminalExpression read the FutureLegs, CurrencyCashNodes and OpeningCurrencyCash collections
 * that Build fills, so Build must run before them.
 */
using System.Globalization;
namespace MimeNo.Optimiser;

public static class PlanningLedger
{
    public static void Build(BuiltModel b)
    {
        var p=b.Input;var model=b.Model;
        // The calendar must exist before BuildInstruments, because Pairs takes its instrument
        // dates from the calendar ends.
        if(p.Calendar.Count==0)p.Calendar=PlanningMath.GenerateCalendar(p.AsOf,p.Months,p.OptionalS("CalendarFrequency","ANNUAL"));
        // Instruments are built before the critical dates are collected, so the dates of their
        // legs get their own cash nodes.
        BuildInstruments(b);
        DerivativeAnalytics.Build(b);
        // Critical dates are the union of all event dates, kept only in (AsOf, Horizon],
        // deduplicated and sorted. The sort order lets CashExpression take the last node on or
        // before a date.
        var critical=b.Assets.SelectMany(a=>a.LedgerFlows.Select(f=>f.Date))
            .Concat(p.Liabilities.Select(l=>l.Date)).Concat(p.Calendar.Select(c=>c.EndDate))
            .Concat(PlanningMath.GenerateCalendar(p.AsOf,p.Months,"MONTHLY").Select(c=>c.EndDate))
            .Concat(b.FutureLegs.Select(l=>l.Date))
            .Concat(p.Constraints.Where(c=>c.Enabled).SelectMany(c=>new DateTime?[]{c.Start,c.End}.Where(d=>d.HasValue).Select(d=>d.Value)))
            .Where(d=>d>p.AsOf&&d<=p.Horizon).Distinct().Order().ToArray();
        // With pooled cash, only the base currency gets a ledger. Otherwise the base currency
        // comes first and the rest follow alphabetically.
        var currencies=p.PooledCash?[p.BaseCurrency]:p.Fx.Select(f=>f.Currency).OrderBy(c=>c==p.BaseCurrency?0:1).ThenBy(c=>c).ToArray();
        // Conversions in both directions are added at AsOf and at each critical date. They must
        // exist before the currency loop below, which collects their legs.
        if(p.LiabilityCurrencyMode=="LEGACY"&&p.OptionalS("AllowFxConversion","TRUE")=="TRUE"){foreach(var date in critical.Prepend(p.AsOf))foreach(var currency in currencies.Where(c=>c!=p.BaseCurrency)){AddExchange(b,date,currency,p.BaseCurrency);AddExchange(b,date,p.BaseCurrency,currency);}}
        var start=model.Rows.Single(r=>r.Name=="SELF_FINANCING");
        // Pooled mode folds the opening cash of non-base accounts, converted at the static rate,
        // into both bounds of the SELF_FINANCING row.
        if(p.PooledCash){double opening=p.CashAccounts.Where(a=>a.Currency!=p.BaseCurrency).Sum(a=>a.OpeningCash*p.FxFor(a.Currency))/p.Scale;start.Lower+=opening;start.Upper+=opening;}
        foreach(var currency in currencies){
            // A non-base currency gets its own opening variable, which the OPENING_ACCOUNT row
            // fixes to the account's opening cash in scaled base units.
            int opening=currency==p.BaseCurrency?b.Cash0:model.AddVariable("OPENING_CASH_"+currency,0,LinearModel.Infinity);b.OpeningCurrencyCash[currency]=opening;double openingValue=(p.CashAccounts.FirstOrDefault(a=>a.Currency==currency)?.OpeningCash??0)*p.FxFor(currency)/p.Scale;
            var baseRow=currency==p.BaseCurrency?start:model.AddRow("OPENING_ACCOUNT_"+currency,new(){[opening]=1},openingValue,openingValue);
            // Legs dated exactly at AsOf enter the opening row with a negated coefficient, so the
            // opening balance equals the account value plus those legs.
            foreach(var initial in b.FutureLegs.Where(l=>l.Date==p.AsOf&&(p.PooledCash||l.Currency==currency)))
                Increment(baseRow.Coefficients,initial.Variable,-initial.Coefficient);
            int prev=opening;DateTime prevDate=p.AsOf;
            // A currency with no configured account falls back to a placeholder account with empty
            // and zero fields, so its minimum cash is zero.
            var credit=p.CashAccounts.FirstOrDefault(a=>a.Currency==currency)?? new(currency,"",0,0,0);
            model.Variables[opening].Lower=credit.MinimumCash*p.FxFor(currency)/p.Scale;
            foreach(var date in critical){
                double multiplier=p.FxFor(currency)/p.Scale;
                double[] coupon=Series("COUPON"),principal=Series("PRINCIPAL"),unsplit=Series("UNSPLIT"),all=Series("ALL",contractual:true);
                double[] fees=Fees(b,date,currency,multiplier);
                double liabilities=p.Liabilities.Where(l=>(p.PooledCash||l.Currency==currency)&&l.Date==date).Sum(l=>l.Amount*(p.PooledCash?PlanningMath.Fx(p,l.Currency,date):1))*multiplier;
                // ZERO carry mode keeps cash flat between nodes. Otherwise cash grows along the
                // account's curve plus its margin.
                double factor=p.OptionalS("CashCarryMode","CURVE")=="ZERO"?1:PlanningMath.Growth(p,currency,prevDate,date,credit.CurveId,credit.MarginBp);
                int next=model.AddVariable("CASH_"+currency+"_"+date.ToString("yyyyMMdd",System.Globalization.CultureInfo.InvariantCulture),credit.MinimumCash*multiplier,LinearModel.Infinity);
                // The per-asset vector is -(coupon+principal+unsplit)+fee. Solving the row for the
                // new balance gives next = factor·prev + inflows − fees + legs − liabilities.
                var c=ModelBuilder.HoldingsCoefficients(b,coupon.Zip(principal,(x,y)=>-x-y).Zip(unsplit,(x,y)=>x-y).Zip(fees,(x,f)=>x+f).ToArray());
                c[next]=1;c[prev]=-factor;
                var buys=new Dictionary<int,double>();
                // In pooled mode, leg coefficients are rescaled from the static rate to the rate
                // on the node date.
                foreach(var l in b.FutureLegs.Where(l=>(p.PooledCash||l.Currency==currency)&&l.Date==date))Increment(buys,l.Variable,l.Coefficient*(p.PooledCash?PlanningMath.Fx(p,l.Currency,date)/p.FxFor(l.Currency):1));
                foreach(var item in buys)Increment(c,item.Key,-item.Value);
                var roll=model.AddRow("CASH_ROLL_"+currency+"_"+date.ToString("yyyyMMdd",System.Globalization.CultureInfo.InvariantCulture),c,-liabilities,-liabilities);
                // The node keeps the contractual ALL series next to the ledger series and records
                // prev and prevDate, so each roll can be traced back.
                b.CurrencyCashNodes.Add(new(date,currency,next,prev,prevDate,factor,liabilities,coupon,principal,unsplit,buys,roll,fees,all));prev=next;prevDate=date;
                double[] Series(string series,bool contractual=false)=>b.Assets.Select(a=>{
                    // Unless cash is pooled, an asset contributes only in its own currency.
                    if(!p.PooledCash&&a.Bond.T("CRNCY")!=currency)return 0.0;
                    var flows=contractual?a.Flows:a.LedgerFlows;
                    // Per-100 amounts become scaled cash: ×UnitNominal/100×multiplier, then
                    // converted at the date's rate when pooled.
                    return flows.Where(f=>f.Date==date).Sum(f=>series=="COUPON"?f.CouponPer100:series=="PRINCIPAL"?f.PrincipalPer100:series=="UNSPLIT"?f.UnsplitPer100:f.CouponPer100+f.PrincipalPer100+f.UnsplitPer100)*a.UnitNominal/100*multiplier*(p.PooledCash?PlanningMath.Fx(p,a.Bond.T("CRNCY"),date):1);
                }).ToArray();
            }
        }
    }
    public static void Increment(Dictionary<int,double> c,int variable,double value){c[variable]=c.GetValueOrDefault(variable)+value;}

    public static double[] Fees(BuiltModel b,DateTime date,string currency,double multiplier)
    {
        var p=b.Input;
        // Fees are charged only on calendar end dates. Every other date returns zeros.
        int n=b.Assets.Count;if(!b.Assets.Any(a=>a.Bond.N("MGMT_FEE_BP")>0))return new double[n];
        var dates=p.Calendar.Select(c=>c.EndDate).Where(d=>d>p.AsOf).Order().ToList();
        int i=dates.IndexOf(date);if(i<0)return new double[n];
        // The fee period runs from the previous calendar end, or from AsOf for the first one, with
        // years = days/365.
        var start=i==0?p.AsOf:dates[i-1];
        double years=(date-start).TotalDays/365;
        return b.Assets.Select(a=>{
            string ccy=a.Bond.T("CRNCY");double rate=a.Bond.N("MGMT_FEE_BP")/10000;
            if(rate<=0||(!p.PooledCash&&ccy!=currency))return 0.0;
            // The runoff value at the start of the period is divided by the start-date rate before
            // the rate, period and multiplier are applied. For example, a 50bp fee over 365 days
            // on a balance of 1,000,000 gives 5,000 before scaling.
            double balance=a.Runoff(start,"RUNOFF_VALUE")/PlanningMath.Fx(p,ccy,start);
            return rate*years*balance*multiplier*(p.PooledCash?PlanningMath.Fx(p,ccy,date):1);
        }).ToArray();
    }

    public static IEnumerable<(DateTime from,DateTime to)> Pairs(PortfolioInput p,FutureRule rule)
    {
        // Index 0 is AsOf and index k is the k-th calendar end, so the period numbers in the rule
        // point straight into this array.
        var dates=new[]{p.AsOf}.Concat(p.Calendar.Select(c=>c.EndDate)).ToArray();
        // When LastPeriod is 0, the range runs to the final calendar end. Without IncludeAsOf, the
        // first index is at least 1.
        int first=rule.IncludeAsOf?0:Math.Max(1,rule.FirstPeriod),last=rule.LastPeriod==0?p.Calendar.Count:rule.LastPeriod;
        // Tenors are a '|'-separated list of period gaps. int.Parse throws on any entry that is
        // not an integer.
        var tenors=rule.PairMode=="TENORS"?rule.TenorPeriods.Split('|',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).Select(int.Parse).ToHashSet():new HashSet<int>();
        for(int i=first;i<last;i++)
            for(int j=i+1;j<=last;j++)
                if((i==0&&rule.IncludeAsOf)||i>=Math.Max(1,rule.FirstPeriod))
                    if(rule.PairMode=="ALL"||(rule.PairMode=="ADJACENT"&&j==i+1)||(rule.PairMode=="TENORS"&&tenors.Contains(j-i)))yield return (dates[i],dates[j]);
    }

    static void BuildInstruments(BuiltModel b)
    {
        var p=b.Input;var m=b.Model;
        foreach(var rule in p.FutureRules.Where(r=>r.Enabled)){
            var total=new Dictionary<int,double>();
            foreach(var (from,to) in Pairs(p,rule))
            {
                // Reinvestment is modelled as lending. Transfers add a borrow leg, a lend leg, or
                // both.
                if(rule.Kind=="REINVESTMENT")AddFuture("REINVESTMENT",false);
                else{if(rule.Direction=="BOTH"||rule.Direction=="BORROW")AddFuture("TRANSFER_BORROW",true);
                     if(rule.Direction=="BOTH"||rule.Direction=="LEND")AddFuture("TRANSFER_LEND",false);}
                void AddFuture(string kind,bool borrowing)
                {
                    string key=rule.Id+"_"+kind+"_"+from.ToString("yyyyMMdd",System.Globalization.CultureInfo.InvariantCulture)+"_"+to.ToString("yyyyMMdd",System.Globalization.CultureInfo.InvariantCulture);
                    // Notionals are divided by Scale/FxFor, which turns currency amounts into
                    // model units.
                    double scale=p.Scale/p.FxFor(rule.Currency);
                    int v=m.AddVariable(key,0,rule.MaxNotional/scale);
                    total[v]=1;
                    // Borrowing pays margin plus spread, and lending earns margin minus spread.
                    double rateSpread=rule.MarginBp+(borrowing?rule.SpreadBp:-rule.SpreadBp);
                    double ratio=PlanningMath.Growth(p,rule.Currency,from,to,rule.CurveId,rateSpread);
                    int sign=borrowing?1:-1;
                    double fee=rule.FeeBp/10000;
                    // Borrowing receives 1−fee at the start and repays ratio at the end. Lending
                    // pays 1+fee and receives ratio.
                    b.FutureLegs.Add(new(from,rule.Currency,v,sign-fee,kind));
                    b.FutureLegs.Add(new(to,rule.Currency,v,-sign*ratio,kind));
                    b.FutureInstruments.Add(new(key,rule.Id,kind,rule.Currency,rule.Currency,from,to,v,ratio,rule.FeeBp,scale));
                }
            }
            // A rule whose pairs are all filtered out stops the build, since its cap row would
            // have no variables.
            if(total.Count==0)throw new InvalidDataException(rule.Id+": rule generates no candidate pairs.");
            // The cap bounds the sum of all of the rule's variables by MaxTotalNotional in model
            // units.
            m.AddRow("FUTURE_RULE_CAP_"+rule.Id,total,0,rule.MaxTotalNotional*p.FxFor(rule.Currency)/p.Scale);
        }
        foreach(var h in p.FxHedges.Where(h=>h.Enabled))
        {
            double scale=p.Scale/p.FxFor(h.FromCurrency);
            int v=m.AddVariable("FX_HEDGE_"+h.Id,h.MinimumNotional/scale,h.MaximumNotional/scale);
            // A hedge pays 1+fee in the source currency and receives ToPerFrom, rescaled by the
            // static rates of the two currencies, on the same date.
            double received=h.ToPerFrom*p.FxFor(h.ToCurrency)/p.FxFor(h.FromCurrency);
            b.FutureLegs.Add(new(h.Date,h.FromCurrency,v,-1-h.FeeBp/10000,"FX_HEDGE"));
            b.FutureLegs.Add(new(h.Date,h.ToCurrency,v,received,"FX_HEDGE"));
            b.FutureInstruments.Add(new(h.Id,h.Id,"FX_HEDGE",h.FromCurrency,h.ToCurrency,h.Date,h.Date,v,h.ToPerFrom,h.FeeBp,scale));
        }
    }

    static void AddExchange(BuiltModel b,DateTime date,string from,string to)
    {
        var p=b.Input;
        double scale=p.Scale/p.FxFor(from);
        // The upper bound defaults to the larger of FundingCash+5·Scale and Scale, divided by
        // Scale.
        int v=b.Model.AddVariable("FX_"+from+"_"+to+"_"+date.ToString("yyyyMMdd",System.Globalization.CultureInfo.InvariantCulture),0,p.OptionalN("MaximumFxConversionBase",Math.Max(p.N("FundingCash")+p.Scale*5,p.Scale))/p.Scale);
        // The rate ratio on the date is converted back to static-rate units, and the spread
        // (default 1bp) is taken off the received side.
        double ratio=PlanningMath.Fx(p,from,date)/PlanningMath.Fx(p,to,date);
        double spread=p.OptionalN("FxConversionSpreadBp",1);
        b.FutureLegs.Add(new(date,from,v,-1,"FX_EXCHANGE"));
        b.FutureLegs.Add(new(date,to,v,ratio*p.FxFor(to)/p.FxFor(from)*(1-spread/10000),"FX_EXCHANGE"));
        b.FutureInstruments.Add(new("FX_"+from+"_"+to+"_"+date.ToString("yyyyMMdd",System.Globalization.CultureInfo.InvariantCulture),"FX_CONVERSION","FX_EXCHANGE",from,to,date,date,v,ratio,spread,scale));
    }

    public static Dictionary<int,double> CashExpression(BuiltModel b,DateTime date,string currency="")
    {
        var p=b.Input;
        var t=new Dictionary<int,double>();
        foreach(var ccy in b.OpeningCurrencyCash.Keys.Where(c=>currency==""||c==currency)){
            // The balance is the last cash node on or before the date, or the opening variable if
            // there is none.
            int var=b.CurrencyCashNodes.LastOrDefault(c=>c.Currency==ccy&&c.Date<=date)?.Variable??b.OpeningCurrencyCash[ccy];
            // With no currency given, balances are summed in base units at the date's rate. For a
            // single currency, the coefficient only undoes the static conversion.
            double coefficient=currency==""?PlanningMath.Fx(p,ccy,date)/p.FxFor(ccy):1/p.FxFor(ccy);
            t[var]=coefficient;
        }
        return t;
    }

    public static Dictionary<int,double> TerminalExpression(BuiltModel b)
    {
        // Terminal wealth is defined only when planning is enabled.
        if(!b.Input.PlanningEnabled)throw new InvalidDataException("Terminal wealth requires schema 2.0.");
        var p=b.Input;
        Dictionary<int,double> t=CashExpression(b,p.Horizon);
        for(int i=0;i<b.Assets.Count;i++){
            var a=b.Assets[i];string ccy=a.Bond.T("CRNCY");
            // Flows after the horizon are discounted back to the horizon along the curve, then
            // further by exp(−OAS·years).
            double value=a.LedgerFlows.Where(f=>f.Date>p.Horizon).Sum(f=>(f.CouponPer100+f.PrincipalPer100+f.UnsplitPer100)*PlanningMath.Discount(p,ccy,f.Date)/PlanningMath.Discount(p,ccy,p.Horizon)*Math.Exp(-a.Bond.N("OAS_SPREAD_BP")/10000*(f.Date-p.Horizon).TotalDays/365));
            // The value is scaled by nominal, by the ratio of dirty price to curve price, and by
            // the horizon rate. Holdings whose coefficient is zero are left out.
            double coef=a.UnitNominal/100*value*a.Bond.N("PX_DIRTY")/a.CurvePrice*PlanningMath.Fx(p,ccy,p.Horizon)/p.Scale;
            if(coef!=0)t[b.Holdings[i]]=coef;
        }
        return t;
    }
}
