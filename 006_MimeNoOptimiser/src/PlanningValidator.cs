/*
 * Checks a portfolio input before optimisation and returns a list of issues rather than stopping
 * at the first problem. Validate builds every issue through three local helpers that tag each one
 * as ERROR, WARNING or INFO with a sheet, row and field. Coefficient definitions, coefficients and
 * COEFFICIENT_SUM constraints are always checked. When planning is off, it only flags planning
 * features that are in use and returns early. Otherwise it goes on to settings, calendar, bond
 * cashflow sources, cash accounts, curves, future rules, FX hedges, bound schedules and planning
 * constraints. Several checks call PlanningMath and PlanningLedger and turn any exception they
 * throw into an ERROR issue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MimeNo.Optimiser;

public static class PlanningValidator
{
    /// <summary>
    /// Errors are collected, not thrown, so a caller sees every problem found in one pass; a try
    /// block only covers the checks it wraps.
    /// </summary>
    public static List<Issue> Validate(PortfolioInput p)
    {
        var issues = new List<Issue>();
        // ERROR carries a row, while INFO and WARNING always use row 0.
        void E(string sheet, int row, string field, string message) => issues.Add(new Issue("ERROR", sheet, row, field, message));
        void I(string sheet, string field, string message) => issues.Add(new Issue("INFO", sheet, 0, field, message));
        void W(string sheet, string field, string message) => issues.Add(new Issue("WARNING", sheet, 0, field, message));
        // Currencies are known only if they appear in the Fx rows, compared case-insensitively;
        // later currency checks use this set.
        var currencies = p.Fx.Select(f=>f.Currency).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Emits one error per duplicated key, not per extra row. For example, "A", "a" and "A"
        // yield a single "Duplicate identifier A." error.
        void Ids(IEnumerable<string> ids, string sheet)
        { foreach (var g in ids.GroupBy(x=>x,StringComparer.OrdinalIgnoreCase).Where(g=>g.Count()>1)) E(sheet,0,"ID","Duplicate identifier "+g.Key+"."); }
        Ids(p.CoefficientDefinitions.Select(d=>d.Measure),"CoefficientDefinitions");
        // The key joins measure and lot, so one measure may repeat across lots but not twice for
        // the same lot.
        Ids(p.Coefficients.Select(d=>d.Measure+"::"+d.LotId),"Coefficients");
        foreach (var d in p.CoefficientDefinitions) if (d.Units is not ("PER_NOMINAL" or "PER_100_NOMINAL" or "MV_RATE" or "BV_RATE" or "PAR_RATE")) E("CoefficientDefinitions",0,"UNITS","Use PER_NOMINAL, PER_100_NOMINAL, MV_RATE, BV_RATE or PAR_RATE.");
        // Each coefficient needs a bond with its lot ID, a definition with the same measure, and a
        // finite value. Failing any one of these gives the same combined error.
        foreach (var c in p.Coefficients)
            if (!p.Bonds.Any(b=>b.Id.Equals(c.LotId,StringComparison.OrdinalIgnoreCase)) || !p.CoefficientDefinitions.Any(d=>d.Measure==c.Measure) || !double.IsFinite(c.Value))
                E("Coefficients",0,"LOT_ID/MEASURE","Coefficient must reference a known lot and a defined measure, and be finite.");
        // For enabled COEFFICIENT_SUM rules, every included bond that passes the rule's filter
        // needs its own coefficient row. A missing row is an error, so a zero has to be entered
        // explicitly.
        foreach (var rule in p.Constraints.Where(c=>c.Enabled && c.Type=="COEFFICIENT_SUM"))
            if(!p.CoefficientDefinitions.Any(d=>d.Measure==rule.Metric)||!p.Coefficients.Any(c=>c.Measure==rule.Metric)) E("Constraints",rule.ExcelRow,"METRIC","COEFFICIENT_SUM requires a defined, populated Coefficients measure.");
            else { try { var filter=BondFilter.Parse(rule.Filter,p);
                var populated=p.Coefficients.Where(c=>c.Measure==rule.Metric).Select(c=>c.LotId).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // This loop runs inside the try, so an exception raised by the filter while
                // testing a bond is also reported under FILTER.
                foreach(var b in p.Bonds.Where(b=>b.B("INCLUDE")&&filter(b)&&!populated.Contains(b.Id))) E("Coefficients",0,rule.Metric,"Lot "+b.Id+": an enabled measure requires a coefficient; enter zero explicitly when appropriate.");
            } catch(Exception ex){E("Constraints",rule.ExcelRow,"FILTER",ex.Message);} }
        // With planning off, the method reports one error if any future rule, hedge, planning
        // constraint or planning objective is in use, then returns without the checks below.
        if (!p.PlanningEnabled)
        {
            if(p.FutureRules.Any(r=>r.Enabled)||p.FxHedges.Any(h=>h.Enabled)||p.Constraints.Any(c=>c.Enabled && c.Type is "FUTURE_NOTIONAL" or "CUMULATIVE_NET_CASHFLOW")
                || p.S("Objective") is "MIN_INITIAL_FUNDING" or "MAX_TERMINAL_WEALTH")
                E("Settings",0,"SchemaVersion","Future cash planning and its objectives require SchemaVersion 2.0.");
            return issues;
        }
        // An exception from any settings read stops the remaining settings checks and becomes a
        // single "Planning settings" error.
        try { var fxMode=p.OptionalS("FxProjectionMode","STATIC"); if(fxMode is not ("STATIC" or "FORECAST" or "FORWARD_CIP")) E("Settings",0,"FxProjectionMode","Use STATIC, FORECAST or FORWARD_CIP.");
            var carryMode=p.OptionalS("CashCarryMode","CURVE"); if(carryMode is not ("CURVE" or "ZERO")) E("Settings",0,"CashCarryMode","Use CURVE or ZERO.");
            var fxFlag=p.OptionalS("AllowFxConversion","TRUE"); if(fxFlag is not ("TRUE" or "FALSE")) E("Settings",0,"AllowFxConversion","Use TRUE/FALSE.");
            // An absent spread defaults to 1, and an absent cap defaults to FundingCash plus five
            // times Scale. Each value must be finite and nonnegative. The spread must also stay
            // below 10,000, so 9,999 passes and 10,000 fails.
            foreach(var key in new[]{"MaximumInitialFunding","MaximumFxConversionBase","FxConversionSpreadBp"})
            { var v=p.OptionalN(key,key=="FxConversionSpreadBp"?1:p.N("FundingCash")+p.Scale*5); if(!double.IsFinite(v)||v<0||(key=="FxConversionSpreadBp"&&v>=10000)) E("Settings",0,key,"Use a finite nonnegative bound/spread; spread is below 10,000 bp."); }
            // The cap's default of 1 here means an absent cap never triggers this warning; only an
            // explicit zero does.
            if(p.OptionalN("MaximumFxConversionBase",1)==0&&p.OptionalS("AllowFxConversion","TRUE")=="TRUE") W("Settings","MaximumFxConversionBase","FX conversion is enabled with a zero cap.");
        } catch(Exception ex){E("Settings",0,"Planning settings",ex.Message);}
        if(p.Calendar.Count==0) E("Calendar",0,"END_DATE","Supply a calendar or generate one.");
        // Each period must carry the next ID and start the day after the previous end, with the
        // first starting the day after AsOf. Expected is updated from each row even after an
        // error. A single gap therefore reports once instead of failing every later period.
        var expected=p.AsOf; int id=1; foreach(var c in p.Calendar)
        { if(c.PeriodId!=id || c.StartDate!=expected.AddDays(1) || c.EndDate<c.StartDate || c.EndDate>p.Horizon) E("Calendar",c.PeriodId+6,"START_DATE/END_DATE","Calendar IDs start at 1; periods are consecutive, non-overlapping, inside the horizon."); expected=c.EndDate; id++; }
        // After the loop, expected holds the last period's end date.
        if(p.Calendar.Count>0 && expected!=p.Horizon) E("Calendar",0,"END_DATE","The last period must end at the cashflow horizon.");
        foreach(var b in p.Bonds)
        {
            // The source is resolved per bond. An unknown value skips all the source-specific
            // checks below.
            var source=PlanningMath.Source(p,b);
            if(source is not("AUTO" or "DATED_OVERRIDE" or "MATRIX" or "TOTAL_MATRIX")) E("Bonds",b.ExcelRow,"CASHFLOW_SOURCE","Use AUTO, DATED_OVERRIDE, MATRIX or TOTAL_MATRIX.");
            else
            { if(source=="DATED_OVERRIDE"&&!p.CashflowOverrides.Any(f=>f.LotId==b.Id)) E("Bonds",b.ExcelRow,"CASHFLOW_SOURCE","DATED_OVERRIDE has no supplied path.");
              // An override that exists but is not selected counts as an error, so supplied paths
              // cannot be silently ignored.
              if(source=="AUTO"&&p.CashflowOverrides.Any(f=>f.LotId==b.Id)) E("Bonds",b.ExcelRow,"CASHFLOW_SOURCE","An override path exists; select DATED_OVERRIDE to use it or remove it.");
              if(source=="MATRIX"&&(!p.CouponMatrixLots.Contains(b.Id)||!p.PrincipalMatrixLots.Contains(b.Id))) E("Bonds",b.ExcelRow,"CASHFLOW_SOURCE","MATRIX requires a row in both CouponMatrix and PrincipalMatrix, including explicitly zero coupon rows.");
              if(source=="TOTAL_MATRIX"&&!p.TotalMatrixLots.Contains(b.Id)) E("Bonds",b.ExcelRow,"CASHFLOW_SOURCE","TOTAL_MATRIX requires a TotalCashflowMatrix row.");
              if(source is "MATRIX" or "TOTAL_MATRIX")
              { var path=p.MatrixFlows.Where(f=>f.LotId==b.Id&&(source=="TOTAL_MATRIX"?f.Series=="TOTAL":f.Series!="TOTAL")).ToList();
                // Only COUPON entries may be negative; principal and total entries may not.
                if(path.Any(f=>f.Series!="COUPON"&&f.Per100<0)) E("Bonds",b.ExcelRow,"CASHFLOW_SOURCE","Bond matrix principal and unsplit totals are nonnegative local amounts per 100 nominal; coupon entries may reflect negative rates.");
                // Principal must sum to 100 within 0.001. A sum of 99.9995 passes and 99.99 fails.
                // Perpetual and inflation-linked lots skip this check.
                if(source=="MATRIX"&&!b.B("PERPETUAL")&&!b.B("INFLATION_LINKED")&&Math.Abs(path.Where(f=>f.Series=="PRINCIPAL").Sum(f=>f.Per100)-100)>0.001) E("PrincipalMatrix",path.FirstOrDefault()?.ExcelRow??0,"Principal total","Lot "+b.Id+": non-perpetual matrix principal must total 100. Extend the calendar to include maturity.");
                // Inflation-linked matrix lots instead need a strictly positive principal sum.
                if(source=="MATRIX"&&b.B("INFLATION_LINKED")&&path.Where(f=>f.Series=="PRINCIPAL").Sum(f=>f.Per100)<=0) E("PrincipalMatrix",path.FirstOrDefault()?.ExcelRow??0,"Principal total","Lot "+b.Id+": enter the positive inflation-adjusted redemption explicitly; the matrix is not indexed again.");
                // This is the first calendar period whose start and end dates enclose the maturity
                // date.
                var maturityBucket=p.Calendar.FirstOrDefault(c=>c.StartDate<=b.D("MATURITY")&&c.EndDate>=b.D("MATURITY"));
                // A non-perpetual lot fails if maturity lies outside the calendar, or if any
                // nonzero flow is dated after the end of the maturity bucket.
                if(!b.B("PERPETUAL")&&(maturityBucket==null||path.Any(f=>f.Per100!=0&&f.Date>maturityBucket.EndDate))) E("Bonds",b.ExcelRow,"MATURITY","Lot "+b.Id+": complete matrix path must end by the bucket containing maturity.");
                if(!path.Any(f=>f.Per100>0)) E("Bonds",b.ExcelRow,"CASHFLOW_SOURCE","The selected matrix path has no positive receipts.");
            }}
        }
        // Matrix amounts settle at the bucket end.
        if(p.Bonds.Any(b=>PlanningMath.Source(p,b) is "MATRIX" or "TOTAL_MATRIX")) I("Workbook","Matrix timing","Matrix amounts settle at Calendar bucket end. Intra-bucket liquidity is approximated; use AUTO or DATED_OVERRIDE for exact payment dates.");
        if(p.Bonds.Any(b=>PlanningMath.Source(p,b)=="TOTAL_MATRIX")) W("Workbook","TotalCashflowMatrix","Unsplit receipts are reported separately; COUPON and PRINCIPAL constraints exclude them. Principal-redemption totals cannot be verified without a split.");
        Ids(p.CashAccounts.Select(a=>a.Currency),"CashAccounts");
        // The carry curve is resolved here only to catch its exception; the result is discarded.
        foreach(var a in p.CashAccounts) { if(!currencies.Contains(a.Currency)||a.MinimumCash<0||!double.IsFinite(a.MarginBp)||Math.Abs(a.MarginBp)>10000) E("CashAccounts",0,"CRNCY/MARGIN/FLOOR","Use a known currency, a nonnegative floor and a finite margin within +/-10,000 bp."); try{_=PlanningMath.Curve(p,a.Currency,a.CurveId);}catch(Exception ex){E("CashAccounts",0,"CARRY_CURVE_ID",ex.Message);} }
        // Curves are grouped by ID, ignoring case. A group needs at least two rows, distinct
        // tenors and one currency, and its ID must not also appear in Curves. For example, two
        // rows at tenor 1 fail.
        foreach(var group in p.FinanceCurves.GroupBy(c=>c.CurveId,StringComparer.OrdinalIgnoreCase))
        { if(group.Count()<2||group.Select(c=>c.TenorYears).Distinct().Count()!=group.Count()||group.Select(c=>c.Currency).Distinct().Count()!=1||p.Curves.Any(c=>c.CurveId.Equals(group.Key,StringComparison.OrdinalIgnoreCase))) E("FinanceCurves",0,"CURVE_ID","Curve IDs are unique across sheets, with one currency and at least two different dates per curve.");
          if(group.Any(c=>c.TenorYears<0||!double.IsFinite(c.ZeroRate)||Math.Abs(c.ZeroRate)>1)) E("FinanceCurves",0,"VALUE","Curve zero-equivalent rates must be finite decimal rates within +/-100%."); }
        // FX forecast points are keyed by currency and date, so each currency can have at most one
        // point per day.
        Ids(p.FxCurves.Select(f=>f.Currency+"::"+f.Date.ToString("yyyyMMdd",System.Globalization.CultureInfo.InvariantCulture)),"FXCurves");
        foreach(var f in p.FxCurves) if(!currencies.Contains(f.Currency)||f.Date<=p.AsOf||f.BasePerUnit<=0||!double.IsFinite(f.BasePerUnit)) E("FXCurves",0,"FORECAST","Use a known currency, future date and positive finite base-per-unit rate.");
        // In FORECAST mode, each non-base known currency needs at least one point dated at or
        // after the horizon.
        if(p.OptionalS("FxProjectionMode","STATIC")=="FORECAST") foreach(var currency in currencies.Where(c=>c!=p.BaseCurrency)) if(!p.FxCurves.Any(f=>f.Currency==currency&&f.Date>=p.Horizon)) E("FXCurves",0,"CRNCY","FORECAST path for "+currency+" must cover the horizon.");
        Ids(p.FutureRules.Select(r=>r.Id),"Future rules");
        foreach(var rule in p.FutureRules.Where(r=>r.Enabled))
        {
            // Rules of kind TRANSFER report to SwapRules, and all other kinds report to
            // ReinvestmentRules.
            var sheet=rule.Kind=="TRANSFER"?"SwapRules":"ReinvestmentRules";
            // Every check throws, so only the first failure per rule is reported, prefixed with
            // the rule ID.
            try { if(rule.Id==""||!currencies.Contains(rule.Currency)) throw new InvalidDataException("Supply an ID and known currency.");
                // Periods range from 0 to the calendar count, and order is only compared when
                // LastPeriod is nonzero. With 12 periods, first 3 and last 0 passes, first 5 and
                // last 4 fails, and last 13 fails.
                if(rule.FirstPeriod<0||rule.LastPeriod<0||rule.FirstPeriod>p.Calendar.Count||rule.LastPeriod>p.Calendar.Count||(rule.LastPeriod!=0&&rule.FirstPeriod>rule.LastPeriod)) throw new InvalidDataException("FIRST_PERIOD and LAST_PERIOD are valid calendar indices; 0 for LAST_PERIOD uses the calendar end.");
                if(rule.PairMode is not("ADJACENT" or "ALL" or "TENORS")) throw new InvalidDataException("PAIR_MODE is ADJACENT, ALL or TENORS.");
                if(rule.Direction is not("BOTH" or "BORROW" or "LEND")) throw new InvalidDataException("DIRECTION is BOTH, BORROW or LEND.");
                // Each piece split on | must parse to an integer of at least 1. "3|6|12" passes,
                // while "3||6" fails on its empty piece.
                if(rule.PairMode=="TENORS"&&rule.TenorPeriods.Split('|').Any(t=>!int.TryParse(t.Trim(),out int n)||n<1)) throw new InvalidDataException("TENOR_PERIODS contains positive integers separated by |.");
                if(new[]{rule.MarginBp,rule.SpreadBp,rule.MaxNotional,rule.MaxTotalNotional,rule.FeeBp}.Any(v=>!double.IsFinite(v))||rule.MaxNotional<=0||rule.MaxTotalNotional<=0||rule.SpreadBp<0||rule.SpreadBp>10000||rule.FeeBp<0||rule.FeeBp>=10000||Math.Abs(rule.MarginBp)>10000) throw new InvalidDataException("Provide finite positive per-pair and total notional caps, nonnegative spreads/fees, and a decimal-rate margin expressed in bp.");
                _=PlanningMath.Curve(p,rule.Currency,rule.CurveId);
                if(!PlanningLedger.Pairs(p,rule).Any()) throw new InvalidDataException("Rule generates no candidate pairs.");
                // The growth factor for every candidate pair is computed using the margin and
                // spread added together, and any nonfinite result rejects the rule.
                foreach(var pair in PlanningLedger.Pairs(p,rule)) if(!double.IsFinite(PlanningMath.Growth(p,rule.Currency,pair.Item1,pair.Item2,rule.CurveId,rule.MarginBp+rule.SpreadBp))) throw new InvalidDataException("Nonfinite forward factor.");
            } catch(Exception ex){E(sheet,rule.ExcelRow,"Rule",rule.Id+": "+ex.Message);}
        }
        Ids(p.FxHedges.Select(h=>h.Id),"FXHedges");
        // An enabled hedge must settle after AsOf and no later than the horizon. It needs two
        // distinct known currencies, a positive finite rate, finite notional bounds with a
        // positive maximum of at least the minimum, and a fee in the range 0 to below 10,000.
        foreach(var h in p.FxHedges.Where(h=>h.Enabled)) if(h.Id==""||h.Date<=p.AsOf||h.Date>p.Horizon||h.FromCurrency==h.ToCurrency||!currencies.Contains(h.FromCurrency)||!currencies.Contains(h.ToCurrency)||new[]{h.ToPerFrom,h.MinimumNotional,h.MaximumNotional,h.FeeBp}.Any(v=>!double.IsFinite(v))||h.ToPerFrom<=0||h.MinimumNotional<0||h.MaximumNotional<=0||h.MinimumNotional>h.MaximumNotional||h.FeeBp<0||h.FeeBp>=10000) E("FXHedges",h.ExcelRow,"Contract","Check settlement inside horizon, distinct known currencies, contractual TO_PER_FROM, finite notional bounds and fee.");
        Ids(p.BoundSchedules.Select(s=>s.ScheduleId+"::"+s.Date.ToString("yyyyMMdd",System.Globalization.CultureInfo.InvariantCulture)),"DeficitFloors");
        // A row needs at least one bound. Because the comparison with a null bound is false,
        // one-sided rows pass the ordering check.
        foreach(var s in p.BoundSchedules) if(s.ScheduleId==""||(s.Lower==null&&s.Upper==null)||(s.Lower>s.Upper)||new double?[]{s.Lower,s.Upper}.Any(v=>v.HasValue&&!double.IsFinite(v.Value))) E("DeficitFloors",0,"LOWER/UPPER","Specify finite bounds with LOWER <= UPPER and a schedule ID.");
        foreach(var rule in p.Constraints.Where(c=>c.Enabled && c.Type is "CASH_BALANCE" or "CUMULATIVE_NET_CASHFLOW" or "FUTURE_NOTIONAL"))
        { if(rule.Currency!=""&&!currencies.Contains(rule.Currency)) E("Constraints",rule.ExcelRow,"CRNCY","Unknown currency.");
          if(rule.CheckFrequency is not("" or "CALENDAR" or "MONTHLY" or "QUARTERLY" or "ANNUAL" or "EVENT")) E("Constraints",rule.ExcelRow,"CHECK_FREQUENCY","Use CALENDAR, MONTHLY, QUARTERLY, ANNUAL or EVENT.");
          // A missing start or end defaults to AsOf or the horizon, so open-ended checks always
          // pass this test.
          if((rule.End??p.Horizon)>p.Horizon||(rule.Start??p.AsOf)<p.AsOf) E("Constraints",rule.ExcelRow,"PERIOD_START/END","Planning checks must lie inside the horizon.");
          // The named schedule must have a row dated on or before the constraint's start, so a
          // value applies from the first checked date.
          if(rule.BoundSchedule!=""&&!p.BoundSchedules.Any(s=>s.ScheduleId.Equals(rule.BoundSchedule,StringComparison.OrdinalIgnoreCase)&&s.Date<=(rule.Start??p.AsOf))) E("Constraints",rule.ExcelRow,"BOUND_SCHEDULE","Schedule must exist with a value at or before PERIOD_START.");
          // FUTURE_NOTIONAL fails on any bond filter, on a bound schedule without LIABILITY_SHARE
          // basis, or on a metric outside the listed trade kinds and swap categories.
          if(rule.Type=="FUTURE_NOTIONAL" && (rule.Filter!=""||(rule.BoundSchedule!=""&&rule.Basis!="LIABILITY_SHARE")||rule.Metric is not("ALL" or "REINVESTMENT" or "TRANSFER" or "FX_HEDGE" or "TRANSFER_BORROW" or "TRANSFER_LEND" or "FX_EXCHANGE" or "SWAP" or "SWAP_FIXED_FLOAT" or "SWAP_INFLATION" or "SWAP_CROSS_CURRENCY")))
              E("Constraints",rule.ExcelRow,"METRIC","FUTURE_NOTIONAL uses a future trade kind or SWAP category and no bond FILTER, and a bound schedule only with BASIS LIABILITY_SHARE.");
          if(rule.Type=="CUMULATIVE_NET_CASHFLOW"&&rule.Metric is not("TOTAL" or "RAW")) E("Constraints",rule.ExcelRow,"METRIC","Use TOTAL or RAW: bond receipts less liability outgo, excluding opening cash, interest and future trades.");
        }
        if(p.FutureRules.Any(r=>r.Enabled)||p.FxHedges.Any(h=>h.Enabled)) I("Workbook","Future risk","Price stress, CVaR and covariance metrics cover the bond holdings. Future financing and FX trades are included in the cash ledger and caps, but those risk metrics do not value their market risk.");
        if(p.FutureRules.Any(r=>r.Enabled && r.Kind=="TRANSFER")) I("SwapRules","Instrument definition","Dated transfers have two fixed cash legs. They are not conventional fixed-floating interest-rate swaps. Bounds and spreads limit deterministic curve arbitrage.");
        // Issues are returned in the order the checks ran.
        return issues;
    }
}
