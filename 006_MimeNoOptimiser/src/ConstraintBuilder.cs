/*
 * Describes which constraint measures the optimiser supports, offers the valid choices for each,
 * computes a measure's current value, and checks a rule before export. Static helpers decide per
 * measure type whether groups, scope filters, dates, currency and a lower bound apply, and which
 * bases, units and labels to show. Instance methods read the portfolio input given at
 * construction, including its custom fields, coefficient definitions and planning flag, and can
 * also read an optional run result. Measure values a rule on held lots, using existing nominals or
 * the result's final nominals, restricted by the rule's filter and optional group. ValidateRule
 * runs its checks in order and throws InvalidDataException with a user-facing message at the first
 * one that fails.
 */
namespace MimeNo.Optimiser;

/// <summary>Creates workbook-compatible constraints for simple inputs.</summary>
public sealed class ConstraintBuilder
{
    /// <summary>Base portfolio input.</summary>
    public PortfolioInput Input { get; }
    /// <summary>Optional result used by trading measures.</summary>
    public RunResult? Result { get; }

    /// <summary>Creates a builder.</summary>
    public ConstraintBuilder(PortfolioInput input,RunResult? result=null)
    {
        // Both values stay fixed after construction; Measure with useResult set needs a non-null
        // Result and throws otherwise.
        Input=input;
        Result=result;
    }

    /// <summary>
    /// AVERAGE rules on these metrics are treated by IsFraction as 0 to 100% controls, so their
    /// bounds are entered as fractions like concentrations.
    /// </summary>
    private static readonly string[] PercentageFields =
    [
        "BOOK_YIELD","YLD_YTW","YLD_YTM_MID","CPN","PD_1Y","LGD",
        "CAPITAL_FACTOR","EXPECTED_RETURN_1Y","IDIO_VOL_1Y","COLLATERAL_HAIRCUT"
    ];

    /// <summary>
    /// Lookups use the default case-sensitive comparer; a code not listed falls back in Label to
    /// its underscores replaced by spaces, so "MIN_PIECE" is shown as "MIN PIECE".
    /// </summary>
    private static readonly Dictionary<string,string> Labels=new()
    {
        ["DUR_ADJ_MID"]="Average duration (years)",
        ["SPREAD_DUR"]="Spread duration (years)",
        ["BOOK_YIELD"]="Book yield (%)",
        ["YLD_YTW"]="Market yield to worst (%)",
        ["YLD_YTM_MID"]="Yield to maturity (%)",
        ["OAS_SPREAD_BP"]="OAS spread (bp)",
        ["CPN"]="Coupon rate (%)",
        ["CONVEXITY"]="Convexity",
        ["PD_1Y"]="One-year default probability (%)",
        ["LGD"]="Loss given default (%)",
        ["CAPITAL_FACTOR"]="Capital factor (%)",
        ["EXPECTED_RETURN_1Y"]="One-year expected return (%)",
        ["IDIO_VOL_1Y"]="Idiosyncratic volatility (%)",
        ["RATING_SCORE"]="Rating score",
        ["ESG_SCORE"]="ESG score",
        ["MARKET_VALUE"]="Market value",
        ["BOOK_VALUE"]="Book value",
        ["PAR"]="Par value",
        ["ANNUAL_BOOK_INCOME"]="Annual book income",
        ["COUPON_RUN_RATE"]="Coupon income run rate",
        ["EXPECTED_RETURN"]="Expected return amount",
        ["EXPECTED_LOSS"]="Expected loss amount",
        ["CAPITAL"]="Capital charge",
        ["DV01"]="DV01 (base currency per bp)",
        ["CS01"]="CS01 (base currency per bp)",
        ["DTS"]="Dollar duration times spread",
        ["CONVEXITY_DOLLAR"]="Dollar convexity",
        ["IE01"]="IE01 (base currency per bp of inflation)",
        ["MANAGEMENT_FEE"]="Annual management fee",
        ["COLLATERAL_HAIRCUT"]="Collateral haircut (%)",
        ["MGMT_FEE_BP"]="Management fee (bp)",
        ["INFLATION_DUR"]="Inflation duration (years)",
        ["COLLATERAL_ELIGIBLE"]="Eligible as collateral",
        ["CREDIT_COST_TABLE"]="Default and downgrade cost table",
        ["ASSET_MANAGER"]="Asset manager",
        ["RUNOFF_VALUE"]="Run-off value",
        ["RUNOFF_PAR"]="Run-off par",
        ["LIABILITY_SHARE"]="Share of the period's liability outgo",
        ["INDUSTRY_SECTOR"]="Industry sector",
        ["CRNCY"]="Currency",
        ["CNTRY_OF_RISK"]="Country of risk",
        ["RTG_SP"]="Credit rating",
        ["ISSUER_ID"]="Issuer",
        ["PARENT_ID"]="Parent issuer",
        ["LIQUIDITY_BUCKET"]="Liquidity bucket",
        ["SECURITY_TYP"]="Security type",
        ["COUPON_TYPE"]="Coupon type"
    };

    /// <summary>Returns a label for a workbook field.</summary>
    public static string Label(string code)=>Labels.GetValueOrDefault(code,code.Replace('_',' '));
    /// <summary>Whether numeric bounds use a 0 to 100% control.</summary>
    public static bool IsFraction(ConstraintRule rule)=>
        rule.Type=="CONCENTRATION" || (rule.Type=="AVERAGE" && PercentageFields.Contains(rule.Metric)) || (rule.Type=="FUTURE_NOTIONAL" && rule.Basis=="LIABILITY_SHARE");

    /// <summary>Returns whether a measure may be split by card.</summary>
    public static bool SupportsGroups(string type)=>type is "CONCENTRATION" or "AVERAGE" or "TOTAL" or "FIELD_SUM" or "HOLDINGS_COUNT" or "TRADE_COUNT";
    /// <summary>Returns whether a scope filter can change a measure.</summary>
    public static bool SupportsFilter(string type)=>type is not("CASH_BALANCE" or "CVAR" or "FUTURE_NOTIONAL");
    /// <summary>Returns whether dates are used.</summary>
    public static bool NeedsDates(string type)=>type is "CASHFLOW" or "CASH_BALANCE" or "CUMULATIVE_NET_CASHFLOW" or "FUTURE_NOTIONAL";
    /// <summary>Returns whether a rule has dates or run-off lots.</summary>
    public static bool NeedsDates(string type,string basis)=>NeedsDates(type) || Schema.IsRunoff(basis);
    /// <summary>Returns valid value bases.</summary>
    public static BuilderChoice[] Bases(string type)=>type switch
    {
        "AVERAGE" or "CONCENTRATION" => [new("MARKET_VALUE","Market value"),new("BOOK_VALUE","Book value"),new("PAR","Par value"),new("RUNOFF_VALUE","Run-off value at each check date"),new("RUNOFF_PAR","Run-off par at each check date")],
        "FUTURE_NOTIONAL" => [new("MARKET_VALUE","Amount (base currency)"),new("LIABILITY_SHARE","Share of each period's liability outgo")],
        _ => [new("MARKET_VALUE","Market value"),new("BOOK_VALUE","Book value"),new("PAR","Par value")]
    };
    /// <summary>Returns whether currency is needed.</summary>
    public static bool NeedsCurrency(string type)=>type is "CASH_BALANCE" or "CUMULATIVE_NET_CASHFLOW" or "FUTURE_NOTIONAL";
    /// <summary>Returns whether only a maximum is meaningful.</summary>
    public static bool UpperOnly(string type)=>type is "TURNOVER" or "CVAR";
    /// <summary>Returns a readable unit label for bounds.</summary>
    public static string Units(PortfolioInput p,ConstraintRule r)=>
        IsFraction(r) ? "% (or decimal fraction)" :
        r.Type=="AVERAGE" && r.Metric is "DUR_ADJ_MID" or "SPREAD_DUR" ? "years" :
        r.Type=="AVERAGE" && r.Metric=="OAS_SPREAD_BP" ? "basis points" :
        r.Type=="AVERAGE" ? Label(r.Metric) :
        r.Type is "HOLDINGS_COUNT" or "TRADE_COUNT" ? "lot count" :
        r.Type=="FIELD_SUM" ? r.Basis+" × "+r.Metric :
        r.Type=="COEFFICIENT_SUM" ? p.CoefficientDefinitions.Single(d=>d.Measure==r.Metric).Units :
        r.Type is "TOTAL" && r.Metric=="IE01" ? p.BaseCurrency+" per bp of inflation" :
        (r.Currency==""?p.BaseCurrency:r.Currency)+((r.Type=="KEY_RATE_DV01" || r.Metric is "DV01" or "CS01") ? " per bp" : "");

    /// <summary>Returns plain measure choices.</summary>
    public BuilderChoice[] Types()
    {
        // These thirteen measures are offered for every input; the planning and coefficient
        // measures below are appended only when the input supports them.
        var types=new List<BuilderChoice>
        {
            new("AVERAGE","Weighted average — duration, yield, spread or another field"),
            new("CONCENTRATION","Concentration — percentage in a sector, currency or other bucket"),
            new("TOTAL","Portfolio total — value, income or risk amount"),
            new("FIELD_SUM","Weighted field sum — a numeric bond field multiplied by value"),
            new("HOLDINGS_COUNT","Holdings count — number of held bond lots"),
            new("TRADE_COUNT","Trade count — number of bond lots bought or sold"),
            new("TURNOVER","Turnover — total bond buy and sell market value"),
            new("CASHFLOW","Bond cashflows — payments in a date window"),
            new("KEY_RATE_DV01","Key rate DV01 — sensitivity at a curve tenor"),
            new("SCENARIO_LOSS","Stress loss — loss in a supplied scenario"),
            new("CVAR","Scenario CVaR — expected loss in the worst tail"),
            new("CASH_BALANCE","Cash balance — minimum or maximum at each checkpoint"),
            new("COLLATERAL","Collateral — eligible bonds after haircuts cover the margin needed")
        };
        // Offered only when definitions exist, because Metrics, Units and Measure all look up the
        // rule's metric among the coefficient definitions.
        if(Input.CoefficientDefinitions.Count>0) types.Add(new("COEFFICIENT_SUM","Coefficient sum — a supplied named measure"));
        // The two planning measures rely on dated liabilities and future instruments, so they are
        // hidden unless planning is enabled.
        if(Input.PlanningEnabled)
        {
            types.Add(new("CUMULATIVE_NET_CASHFLOW","Cumulative net cashflow — bond receipts less liabilities"));
            types.Add(new("FUTURE_NOTIONAL","Future gross notional — reinvestment, transfers or swaps"));
        }
        return [.. types];
    }

    /// <summary>
    /// These lead the AVERAGE and FIELD_SUM metric list; the case-insensitive Distinct in Metrics
    /// keeps the first occurrence, so a later duplicate from the schema or custom fields is
    /// dropped.
    /// </summary>
    private static readonly string[] AverageFields=
    [
        "DUR_ADJ_MID","BOOK_YIELD","YLD_YTW","OAS_SPREAD_BP","SPREAD_DUR","RATING_SCORE","ESG_SCORE"
    ];
    /// <summary>
    /// The same tenors are offered in Metrics, enforced in ValidateRule and used as keys into
    /// KeyRateDv01PerUnit in Measure.
    /// </summary>
    private static readonly string[] KeyRateTenors=["2","5","10","20"];
    /// <summary>
    /// Shared by Metrics and ValidateRule, so any category offered is also one that validation
    /// accepts.
    /// </summary>
    private static readonly string[] FutureNotionalCategories=
    [
        "ALL","REINVESTMENT","TRANSFER","TRANSFER_BORROW","TRANSFER_LEND","FX_HEDGE","FX_EXCHANGE","SWAP",
        "SWAP_FIXED_FLOAT","SWAP_INFLATION","SWAP_CROSS_CURRENCY"
    ];

    /// <summary>Returns metric choices for a measure.</summary>
    public BuilderChoice[] Metrics(string type)=>type switch
    {
        "AVERAGE" or "FIELD_SUM" => [.. AverageFields.Concat(Schema.NumericFields).Concat(Schema.BoolFields)
            .Concat(Input.CustomFields.Where(f=>f.DataType is "NUMBER" or "BOOLEAN").Select(f=>f.Name)).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(f=>new BuilderChoice(f,Label(f)))],
        "TOTAL" => [.. Schema.TotalMetrics.Select(f=>new BuilderChoice(f,Label(f)))],
        "CASHFLOW" => [new("TOTAL","All bond payments"),new("COUPON","Coupons only"),new("PRINCIPAL","Principal only")],
        "CUMULATIVE_NET_CASHFLOW" => [new("TOTAL","Bond receipts less liabilities")],
        "KEY_RATE_DV01" => [.. KeyRateTenors.Select(f=>new BuilderChoice(f,f+" year tenor"))],
        "COEFFICIENT_SUM" => [.. Input.CoefficientDefinitions.Select(d=>new BuilderChoice(d.Measure,d.Measure+" ("+d.Units+")"))],
        "COLLATERAL" => [.. new[]{new BuilderChoice("COLLATERAL_HAIRCUT","Haircut: COLLATERAL_HAIRCUT")}
            .Concat(Input.CustomFields.Where(f=>f.DataType=="NUMBER").Select(f=>new BuilderChoice(f.Name,"Haircut: "+f.Name)))],
        "FUTURE_NOTIONAL" => [.. FutureNotionalCategories.Select(f=>new BuilderChoice(f,Label(f)))],
        _ => [new("","Not required for this measure")]
    };
    /// <summary>Returns grouping fields.</summary>
    public BuilderChoice[] Attributes()=>[.. AttributeFields.Concat(Schema.TextFields.Except(["NOTES"]))
        .Append("CASHFLOW_SOURCE")
        .Concat(Input.CustomFields.Where(f=>f.DataType=="TEXT").Select(f=>f.Name)).Distinct(StringComparer.OrdinalIgnoreCase).Select(f=>new BuilderChoice(f,Label(f)))];

    /// <summary>
    /// These lead the grouping list, followed by schema text fields other than NOTES,
    /// CASHFLOW_SOURCE and TEXT custom fields, with case-insensitive duplicates removed.
    /// </summary>
    private static readonly string[] AttributeFields=
    [
        "INDUSTRY_SECTOR","CRNCY","CNTRY_OF_RISK","RTG_SP","ISSUER_ID","PARENT_ID","LIQUIDITY_BUCKET"
    ];

    /// <summary>Returns values seen for a text field.</summary>
    public string[] Buckets(string field)=>[..Input.Bonds.Select(b=>b.T(field)).Where(v=>!string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)];

    /// <summary>Creates a filter for one bucket.</summary>
    public static string BucketFilter(PortfolioInput input,string field,string bucket)
    {
        // Only a text classification can be matched by an equality filter on a bucket value.
        if(input.FieldType(field)!="TEXT") throw new InvalidDataException("Choose a text classification for the bucket.");
        // Blank or padded values and values containing ';' or '|' are refused before the filter
        // string is built by concatenation.
        if(string.IsNullOrWhiteSpace(bucket) || bucket!=bucket.Trim() || bucket.IndexOfAny([';','|'])>=0)
            throw new InvalidDataException("This bucket cannot be represented by the workbook filter syntax. Choose another bucket or use a grouped rule.");
        // With field INDUSTRY_SECTOR and bucket Financials this gives
        // "[INDUSTRY_SECTOR]=Financials".
        string filter="["+field+"]="+bucket;
        // The parsed filter is discarded; the call only checks that the built string can be read
        // for this input, letting any parse exception propagate.
        BondFilter.Parse(filter,input);
        return filter;
    }

    /// <summary>Returns the current value of a measure after an optional trading result.</summary>
    public PortfolioMeasure Measure(ConstraintRule rule,string? group,bool useResult)
    {
        // Checked first so a request for post-trade values never falls back quietly to existing
        // nominals.
        if(useResult && Result is null) throw new InvalidDataException("No successful optimisation is available yet.");
        // Multi-date and run-off rules return a null value with guidance text instead of a number.
        if(rule.Type is "CASH_BALANCE" or "CUMULATIVE_NET_CASHFLOW" or "FUTURE_NOTIONAL" || Schema.IsRunoff(rule.Basis))
            return new(null,"This rule checks multiple dates or future instruments. Enter the required bound; there is no single current portfolio value.");
        // Final nominals are keyed by lot ID ignoring case; a lot missing from the result reads as
        // 0 through GetValueOrDefault in nominal.
        Dictionary<string,double>? final=useResult?Result!.Holdings.ToDictionary(h=>h.LotId,h=>h.FinalNominal,StringComparer.OrdinalIgnoreCase):null;
        double nominal(Bond b)=>final is null?b.N("EXISTING_NOMINAL"):final.GetValueOrDefault(b.Id);
        // A lot counts as held only with strictly positive nominal, so zero or negative nominals
        // drop out of every held measure.
        bool held(Bond b)=>nominal(b)>0;
        // This set ignores the rule's filter and group; CONCENTRATION uses it as the
        // whole-portfolio denominator.
        Bond[] scopedHeld=[.. Input.Bonds.Where(held)];
        Func<Bond,bool> filter=BondFilter.Parse(rule.Filter,Input);
        // A group value restricts lots to those whose GroupBy text equals it ignoring case; a null
        // group means the whole scope.
        bool matches(Bond b)=>filter(b) && (group is null || b.T(rule.GroupBy).Equals(group,StringComparison.OrdinalIgnoreCase));
        Bond[] scoped=[.. scopedHeld.Where(matches)];
        double bv(Bond b,string basis)
        {
            // Nominal is converted to base currency before pricing; for example 1,000,000 at FX
            // 1.2 and PX_DIRTY 98.5 gives a market value of 1,182,000.
            double baseNominal=nominal(b)*Input.FxFor(b.T("CRNCY"));
            return basis switch
            {
                "MARKET_VALUE"=>baseNominal*b.N("PX_DIRTY")/100d,
                "BOOK_VALUE"=>baseNominal*b.N("BOOK_PX")/100d,
                "PAR"=>baseNominal,
                _=>throw new InvalidDataException("Unknown weighting basis.")
            };
        }
        // AVERAGE divides the weighted metric sum by total weight and gives null when that total
        // is zero or negative; a NaN total passes the test and is then rejected by the finiteness
        // check. CONCENTRATION divides scoped weight by all held weight, so 30 out of 120 gives
        // 0.25. HOLDINGS_COUNT counts lots whose base par reaches MinimumHoldingBasePar and, with
        // RoundLots, whose nominal reaches MIN_PIECE. Trade measures are 0 without a result.
        double? value=rule.Type switch
        {
            "AVERAGE"=>scoped.Sum(b=>bv(b,rule.Basis))is var d && !(d<=0)?scoped.Sum(b=>bv(b,rule.Basis)*b.N(rule.Metric))/d:null,
            "CONCENTRATION"=>scopedHeld.Sum(b=>bv(b,rule.Basis))is var d && !(d<=0)?scoped.Sum(b=>bv(b,rule.Basis))/d:null,
            "FIELD_SUM"=>scoped.Sum(b=>bv(b,rule.Basis)*b.N(rule.Metric)),
            "HOLDINGS_COUNT"=>scoped.Count(b=>bv(b,"PAR")>=Input.N("MinimumHoldingBasePar") && (!Input.B("RoundLots") || nominal(b)>=b.N("MIN_PIECE"))),
            "TRADE_COUNT" or "TURNOVER"=>
                !useResult?(double?)0:
                Trades(BondFilter.Parse(rule.Filter,Input)),
            "COEFFICIENT_SUM"=>
                Input.CoefficientDefinitions.Single(d=>d.Measure==rule.Metric) is var definition &&
                Input.Coefficients.Where(c=>c.Measure==rule.Metric).ToDictionary(c=>c.LotId,c=>c.Value,StringComparer.OrdinalIgnoreCase) is var coefficients ?
                (double?)scoped.Sum(b=>
                {
                    // A lot with no supplied coefficient contributes 0.
                    double v=coefficients.GetValueOrDefault(b.Id);
                    // The units choose the multiplier; with PER_100_NOMINAL, a coefficient of 0.5
                    // on 2,000,000 nominal contributes 0.5 × 20,000 = 10,000.
                    double d=definition.Units switch
                    {
                        "PER_NOMINAL"=>nominal(b),
                        "PER_100_NOMINAL"=>nominal(b)/100d,
                        "MV_RATE"=>bv(b,"MARKET_VALUE"),
                        "BV_RATE"=>bv(b,"BOOK_VALUE"),
                        "PAR_RATE"=>bv(b,"PAR"),
                        _=>throw new InvalidDataException("Unknown coefficient units.")
                    };
                    return v*d;
                }) : null,
            "TOTAL" when rule.Metric!="IE01"=>scoped.Sum(b=>Analytics.TotalCoefficient(A(b),rule.Metric)*nominal(b)),
            "CASHFLOW"=>scoped.Sum(b=>A(b).Flow(rule.Start!.Value,rule.End!.Value,rule.Metric)*nominal(b)),
            _=>Prepared()
        };
        // Null values pass, but any infinite or NaN result stops here rather than being offered as
        // a default bound.
        if(value is not null && !double.IsFinite(value.Value)) throw new InvalidDataException("The current portfolio measure is not finite. Check the input values.");
        // The message tells the user whether the default came from holdings or whether they must
        // enter the bound themselves.
        return new(value,value is not null?"Defaults use held bond lots and the same units and weighting basis as the solver. You can change each bound.":"No held bonds provide this measure in the chosen scope. Enter a bound; selected purchase candidates are not current holdings.");

        // Unlike the other measures, this walks every bond in the input, not only held lots, so
        // lots sold down to zero and new purchases both count. The trade size is the absolute
        // change between nominal and EXISTING_NOMINAL.
        double Trades(Func<Bond,bool> tradeFilter)
        {
            var selected=Input.Bonds.Where(b=>tradeFilter(b) && (group is null || b.T(rule.GroupBy).Equals(group,StringComparison.OrdinalIgnoreCase)));
            // TRADE_COUNT needs a change above 1e-9 whose base-currency size reaches
            // MinimumTradeBasePar. TURNOVER sums base size times PX_DIRTY/100, so selling 500,000
            // at FX 1 and price 102 adds 510,000.
            return rule.Type=="TRADE_COUNT"?
                selected.Count(b=>Math.Abs(nominal(b)-b.N("EXISTING_NOMINAL"))>1e-9 && Math.Abs(nominal(b)-b.N("EXISTING_NOMINAL"))*Input.FxFor(b.T("CRNCY"))>=Input.N("MinimumTradeBasePar")):
                selected.Sum(b=>Math.Abs(nominal(b)-b.N("EXISTING_NOMINAL"))*Input.FxFor(b.T("CRNCY"))*b.N("PX_DIRTY")/100d);
        }

        // Handles IE01 totals, COLLATERAL, KEY_RATE_DV01, SCENARIO_LOSS and CVAR through the full
        // analytics; any other type gives null.
        double? Prepared()
        {
            // The INCLUDE flags below are written to the bonds of the object returned by
            // ScenarioInputs.Clone, and Analytics.Prepare reads that object.
            PortfolioInput includeOnly=ScenarioInputs.Clone(Input);
            // Held lots are flagged 1 and all others 0 before preparation.
            foreach(Bond b in includeOnly.Bonds) b.Numbers["INCLUDE"]=nominal(b)>0?1:0;
            var prepared=Analytics.Prepare(includeOnly);
            // The scope filter and any group value are both applied here, so a grouped rule sees
            // only its group.
            BondAnalytics[] included=[.. prepared.Where(a=>matches(a.Bond))];
            // Per-unit analytics are scaled by nominal divided by UnitNominal. For COLLATERAL,
            // each unit's market value, less its loss in the named scenario, is multiplied by one
            // minus the haircut clamped to 0..1; market 100, loss 10 and haircut 0.2 give 72.
            return rule.Type switch
            {
                "TOTAL"=>included.Sum(a=>a.Ie01PerUnit*nominal(a.Bond)/a.UnitNominal),
                "COLLATERAL"=>
                    included.Sum(a=>(a.MarketPerUnit-(rule.Scenario==""?0:a.ScenarioLossPerUnit[rule.Scenario]))
                        *(1-Math.Clamp(a.Bond.N(rule.Metric==""?"COLLATERAL_HAIRCUT":rule.Metric),0,1))*nominal(a.Bond)/a.UnitNominal),
                "KEY_RATE_DV01"=>included.Sum(a=>a.KeyRateDv01PerUnit[rule.Metric]*nominal(a.Bond)/a.UnitNominal),
                "SCENARIO_LOSS"=>Scenario(rule.Scenario),
                "CVAR"=>TailMean(Input.Scenarios.Select(s=>(Scenario(s.Id),s.Probability)),Input.N("CvarAlpha")),
                _=>null
            };

            // Sums scenario losses over the included lots; CVAR calls it once for each input
            // scenario and pairs the loss with that scenario's probability.
            double Scenario(string scenario)=>included.Sum(a=>a.ScenarioLossPerUnit[scenario]*nominal(a.Bond)/a.UnitNominal);
        }

        // Builds a light analytics record with UnitNominal 1, so per-unit values are per unit of
        // nominal in base currency; TOTAL metrics other than IE01 and CASHFLOW use it.
        BondAnalytics A(Bond b)
        {
            double fx=Input.FxFor(b.T("CRNCY"));
            // Cashflow schedules are built only when the measure reads them, meaning payment
            // windows or COUPON_RUN_RATE.
            List<BondFlow> flows=(rule.Type=="CASHFLOW" || rule.Metric=="COUPON_RUN_RATE")?Analytics.Schedule(Input,b):[];
            return new(){Bond=b,Input=Input,Fx=fx,UnitNominal=1,ParPerUnit=fx,MarketPerUnit=fx*b.N("PX_DIRTY")/100,BookPerUnit=fx*b.N("BOOK_PX")/100,Flows=flows,
                HaircutFlows=rule.Type=="CASHFLOW"?Analytics.Haircut(Input,b,flows):null};
        }
    }

    /// <summary>
    /// Walks losses from largest to smallest, taking probability until the tail mass 1 − alpha is
    /// used up, then divides by that mass. With alpha 0.95 and losses 100 (p 0.02) and 60 (p 0.04),
    /// the result is (2 + 0.03 × 60) / 0.05 = 76; any unfilled tail mass adds zero loss.
    /// </summary>
    private static double TailMean(IEnumerable<(double Loss,double Probability)> scenarios,double alpha)
    {
        double email=1-alpha,total=email,loss=0;
        foreach(var s in scenarios.OrderByDescending(s=>s.Loss))
        {
            double weight=Math.Min(email,s.Probability);
            loss+=weight*s.Loss;email-=weight;
            // The small tolerance ends the loop once floating-point subtraction leaves the tail
            // mass effectively empty.
            if(email<=1e-12) break;
        }
        return loss/total;
    }

    /// <summary>Checks a builder rule before it is exported.</summary>
    public static void ValidateRule(PortfolioInput input,ConstraintRule r)
    {
        if(string.IsNullOrWhiteSpace(r.Id)) throw new InvalidDataException("Enter a rule ID.");
        // CUSTOM is a schema type but is rejected here because its terms are defined only in the
        // workbook.
        if(!Schema.Types.Contains(r.Type) || r.Type=="CUSTOM") throw new InvalidDataException("Choose a supported builder measure. CUSTOM terms are defined in the workbook.");
        // Because the basis must come from Bases for the type, run-off bases are accepted only for
        // AVERAGE and CONCENTRATION and LIABILITY_SHARE only for FUTURE_NOTIONAL.
        if(!Bases(r.Type).Any(c=>c.Code==r.Basis)) throw new InvalidDataException("Choose a weighting basis.");
        // A missing Start passes, because lifted comparisons with null are false; End is required
        // and must not pass the horizon.
        if(Schema.IsRunoff(r.Basis) && (r.End is null || r.Start is not null && r.Start>r.End || r.Start<input.AsOf || r.End>input.Horizon))
            throw new InvalidDataException("A run-off rule needs an end date (and optionally a start date) within the imported horizon.");
        if(r.Basis=="LIABILITY_SHARE" && input.Liabilities.Count==0) throw new InvalidDataException("The workbook has no liability payments to take a share of.");
        // An empty scenario means today's values, so only a named scenario must exist.
        if(r.Type=="COLLATERAL" && r.Scenario!="" && !input.Scenarios.Any(s=>s.Id==r.Scenario)) throw new InvalidDataException("Choose a stress scenario, or today's values.");
        // Parsing runs before the type checks, so an unreadable filter throws even for measures
        // that do not accept a filter.
        var filter=BondFilter.Parse(r.Filter,input);
        if(!SupportsFilter(r.Type) && r.Filter!="") throw new InvalidDataException("This measure applies to the complete portfolio or currency accounts.");
        // The scope is tested against all input bonds, held or not, so it may match only purchase
        // candidates.
        if(r.Filter!="" && !input.Bonds.Any(filter)) throw new InvalidDataException("The chosen scope matches no bonds.");
        if(r.GroupBy!="")
        {
            // Grouping needs both a groupable measure and a TEXT field, because groups are matched
            // by text equality.
            if(!SupportsGroups(r.Type) || input.FieldType(r.GroupBy)!="TEXT") throw new InvalidDataException("This measure cannot be grouped by the chosen field.");
        }
        if(r.Type=="TOTAL" && !Schema.TotalMetrics.Contains(r.Metric)) throw new InvalidDataException("Choose a portfolio total measure.");
        // Boolean fields are allowed as metrics here as they are in Metrics.
        if((r.Type is "AVERAGE" or "FIELD_SUM") && input.FieldType(r.Metric) is not ("NUMBER" or "BOOLEAN")) throw new InvalidDataException("Choose a numeric bond field.");
        if(r.Type=="COEFFICIENT_SUM" && !input.CoefficientDefinitions.Any(d=>d.Measure==r.Metric)) throw new InvalidDataException("Choose a supplied coefficient measure.");
        // RAW is accepted here even though Metrics offers only TOTAL.
        if(r.Type=="CUMULATIVE_NET_CASHFLOW" && r.Metric is not("TOTAL" or "RAW")) throw new InvalidDataException("Choose bond receipts less liabilities.");
        if(r.Type=="FUTURE_NOTIONAL" && !FutureNotionalCategories.Contains(r.Metric)) throw new InvalidDataException("Choose a future trade or swap category.");
        if(r.Type=="KEY_RATE_DV01" && !KeyRateTenors.Contains(r.Metric)) throw new InvalidDataException("Choose a supported key rate tenor.");
        if(r.Type=="SCENARIO_LOSS" && !input.Scenarios.Any(s=>s.Id==r.Scenario)) throw new InvalidDataException("Choose a stress scenario.");
        // Dated measures need both ends of the window, unlike run-off rules, and the window must
        // lie between AsOf and Horizon.
        if(NeedsDates(r.Type) && (r.Start is null || r.End is null || r.Start>r.End || r.Start<input.AsOf || r.End>input.Horizon)) throw new InvalidDataException("Choose an ordered date window within the imported horizon.");
        // A null bound passes because null < 0 is false; only an entered negative share is
        // refused.
        if(r.Type=="FUTURE_NOTIONAL" && r.Basis=="LIABILITY_SHARE" && new double?[]{r.Lower,r.Upper}.Any(v=>v<0)) throw new InvalidDataException("A share of the liability outgo cannot be negative.");
        // An empty currency is allowed; Units then shows the base currency.
        if(NeedsCurrency(r.Type) && r.Currency!="" && !input.Fx.Any(f=>f.Currency.Equals(r.Currency,StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Choose an imported cash currency.");
        if(r.CheckFrequency is not("CALENDAR" or "EVENT" or "ANNUAL" or "QUARTERLY" or "MONTHLY")) throw new InvalidDataException("Choose a supported checking frequency.");
        if(r.Type=="CASHFLOW" && r.Metric is not("TOTAL" or "COUPON" or "PRINCIPAL")) throw new InvalidDataException("Choose the payment type.");
        // The penalty must be positive and finite for HARD rules as well as SOFT ones.
        if(r.HardSoft is not("HARD" or "SOFT") || !double.IsFinite(r.Penalty) || r.Penalty<=0) throw new InvalidDataException("A soft penalty must be a positive finite number.");
        // Checks one pair of bounds; the message is prefixed with the rule ID or the group name so
        // the user can find the entry.
        void bounds(double? lower,double? upper,string bucket)
        {
            if(lower is null && upper is null) throw new InvalidDataException(bucket+": enter at least one bound.");
            if(new double?[]{lower,upper}.Any(v=>v.HasValue && !double.IsFinite(v.Value))) throw new InvalidDataException(bucket+": bounds must be finite.");
            if(lower is not null && upper is not null && lower>upper) throw new InvalidDataException(bucket+": minimum exceeds maximum.");
            if(UpperOnly(r.Type) && lower is not null) throw new InvalidDataException("This measure supports a maximum only.");
            // Concentration bounds are decimal fractions, so 25% must be entered as 0.25.
            if(r.Type=="CONCENTRATION" && new double?[]{lower,upper}.Any(v=>v is<0 or>1)) throw new InvalidDataException("Concentration must be between 0% and 100%.");
            // Counts must be whole nonnegative numbers, so 3 is accepted and 2.5 or −1 is
            // rejected.
            if((r.Type is "HOLDINGS_COUNT" or "TRADE_COUNT") && new double?[]{lower,upper}.Any(v=>v is not null && (v<0 || v!=Math.Floor(v.Value)))) throw new InvalidDataException("Counts must be nonnegative whole numbers.");
        }
        bounds(r.Lower,r.Upper,r.Id);
        // Disabled group overrides are skipped, so their bounds are never checked.
        foreach(var g in r.GroupOverrides.Where(g=>g.Enabled)) bounds(g.Lower,g.Upper,g.Group);
    }
}
