using System.Globalization;

namespace MimeNo.Services;

/// <summary>
/// Converts EIOPA TPT SCR workbooks into optimiser asset rows.
/// </summary>
public static partial class TptWorkbookAdapter
{
            /// <summary>
            /// The portfolio report is the top of the holding chain: the one report that
            /// no other selected report holds. The other reports are fund reports, each
            /// of them the look-through source of the CIU line whose instrument_id is its
            /// report's portfolio_id.
            /// </summary>
            private static (TptReport Portfolio, Dictionary<string, TptReport> FundReports) SelectPortfolioReport(
                List<TptReport> reports)
            {
                // When several reports are held by no other selected report, the only one
                // of them that holds funds is taken as the portfolio report.
                static bool HoldsFunds(TptReport r) => r.Lines.Any(l => l.Action == "Asset" && l.Family == '4');
                var byFundId = new Dictionary<string, TptReport>(StringComparer.OrdinalIgnoreCase);
                if (reports.Count == 1)
                    return (reports[0], byFundId);

                // A fund's report is matched to the CIU line whose identification code is
                // the report's portfolio identifying data (field 1 of the report). A report
                // whose id a selected report's CIU line holds is a fund report.
                var held = reports.SelectMany(r => r.Lines)
                                             .Where(l => l.Action == "Asset" && l.Family == '4')
                                             .Select(l => Text(l.Get("instrument_id")).Trim())
                                             .Where(x => x.Length > 0)
                                             .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Only reports that no CIU line of any selected report holds can be the portfolio.
                // Ids are compared trimmed and case-insensitively.
                var candidates = reports.Where(r => !held.Contains(ReportId(r))).ToList();
                // This tie-break applies only when exactly one of several candidates holds funds.
                // Otherwise the count check below throws.
                if (candidates.Count > 1 && candidates.Count(HoldsFunds) == 1)
                    candidates = candidates.Where(HoldsFunds).ToList();
                if (candidates.Count != 1)
                    throw new InvalidDataException(candidates.Count == 0
                        ? "Every selected TPT report is held by another selected report. Select one portfolio report and the reports of the funds it holds."
                        : "Select one portfolio report and the TPT reports of the funds it holds. A fund's report is matched to the CIU line whose identification code (field 14) is the report's portfolio identifying data (field 1). " +
                          "These reports are not held by another selected report: " + string.Join(", ", candidates.Select(r => Path.GetFileName(r.SourcePath))) + ".");
                var portfolio = candidates[0];
                foreach (var fund in reports.Where(r => r != portfolio))
                {
                    var id = ReportId(fund);
                    var name = Path.GetFileName(fund.SourcePath);
                    if (id.Length == 0)
                        portfolio.Warnings.Add("The fund report " + name + " has no portfolio identifying data (field 1), so it matches no CIU line and was not used.");
                    else if (!byFundId.TryAdd(id, fund))
                        portfolio.Warnings.Add($"Two selected reports identify fund '{id}'; {name} was not used.");
                }
                // The count covers every other selected report, including those skipped with a
                // warning.
                portfolio.FundReportCount = reports.Count - 1;
                return (portfolio, byFundId);
            }

            /// <summary>
            /// Plans the portfolio's funds: each CIU line looks through to its fund's own
            /// TPT report when one was selected and can be used, and is otherwise
            /// modelled on its reported allocation (Art 84(3)).
            /// </summary>
            private static void PlanFunds(
                TptReport portfolio, IReadOnlyDictionary<string, TptReport> fundReports)
            {
                var usedReports = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Each chain starts at the portfolio, so a fund that holds the portfolio
                // counts as a look-through cycle.
                foreach (var line in portfolio.Lines.Where(x => x.Action == "Asset" && x.Family == '4').ToList())
                {
                    // Each top-level line starts a fresh branch that already contains the
                    // portfolio's id, so a fund that holds the portfolio is seen as a cycle.
                    var branch = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                        { Text(portfolio.Portfolio.GetValueOrDefault("portfolio_id")).Trim() };
                    line.Fund = PlanFund(portfolio, line, $"TPT-FUND-{line.Row}",
                        PortfolioValue(portfolio, line), line, fundReports, branch, usedReports, 1);
                }
                foreach (var kv in fundReports.Where(x => !usedReports.Contains(x.Key)))
                    portfolio.Warnings.Add($"The fund report {Path.GetFileName(kv.Value.SourcePath)} (fund '{kv.Key}') matches no CIU line of the portfolio report (field 14) and was not used.");

                // Art 84(3): a fund kept on its reported allocation is only checked against
                // the ceiling at undertaking level — say so, with the funds' share of the
                // portfolio's assets, measured at the lines.
                var byAllocation = portfolio.Funds.Where(x => x.Allocation is { Type2Fallback: false }).ToList();
                if (byAllocation.Count > 0)
                {
                    // The allocated value sums the signed line values, while the book sums
                    // absolute values of direct asset lines only. Copied look-through lines are
                    // excluded so they do not inflate the book.
                    var allocated = byAllocation.Sum(x => Number(x.Line.Get("market_value_reporting"), 0));
                    var book = portfolio.Lines
                        .Where(x => !x.IsLookThrough && x.Action == "Asset")
                        .Sum(x => Math.Abs(Number(x.Get("market_value_reporting"), 0)));
                    portfolio.Notes.Add(
                        $"{byAllocation.Count:N0} fund(s) without look-through use their reported allocation ({allocated:N0} {portfolio.ReportingCurrency}" +
                        (book > 1e-9 ? $", {allocated / book:P1} of the portfolio's assets" : string.Empty) +
                        "). Art 84(3) allows this data grouping for at most 20 % of the undertaking's total assets; check the limit at undertaking level.");
                }
            }

            /// <summary>
            /// The value of a holding in its report's reporting currency. When the
            /// reporting amount is empty, the local amount is converted with the report's
            /// median exchange rate for the position's currency (1.0 when none is known).
            /// </summary>
            private static double PortfolioValue(
                TptReport report, TptLine line, Dictionary<string, (double Median, double P10)>? rates = null)
            {
                var reporting = Number(line.Get("market_value_reporting"), 0);
                // A reporting amount of zero counts as missing, and the local amount is used
                // instead.
                if (Math.Abs(reporting) > 1e-12)
                    return reporting;
                var local = Number(line.Get("market_value_local"), 0);
                var currency = Currency(Text(line.Get("position_currency")), report.ReportingCurrency);
                // A local amount in the reporting currency, or a zero one, needs no rate.
                if (currency.Equals(report.ReportingCurrency, StringComparison.OrdinalIgnoreCase) || Math.Abs(local) < 1e-12)
                    return local;
                if (rates == null)
                    rates = FxMedians(report.Lines, report.ReportingCurrency);
                // When the report has no rate for the currency, the local amount is taken
                // unconverted at 1.0.
                return local * (rates.TryGetValue(currency, out var rate) ? rate.Median : 1.0);
            }

            private static FundPlan PlanFund(
                TptReport portfolio, TptLine ciu, string fundId, double value, TptLine owner,
                IReadOnlyDictionary<string, TptReport> fundReports, HashSet<string> stack,
                HashSet<string> usedReports, int depth)
            {
                var reportId = Text(ciu.Get("instrument_id")).Trim();
                if (reportId.Length > 0 && fundReports.TryGetValue(reportId, out var fundReport))
                {
                    // The report is marked used even when it is rejected below. This keeps it out
                    // of the "matches no CIU line" warning in PlanFunds, because the CIU line
                    // already carries the reason.
                    usedReports.Add(reportId);
                    // The reasons are tested in order and only the first is reported. The cycle
                    // and depth tests come before any NAV or holding work, so a cycle never
                    // recurses.
                    var reason = stack.Contains(reportId) ? "the fund holds itself through another fund"
                        : depth > MaxFundDepth ? "it is held more than 3 funds deep"
                        : value <= 0 ? "the CIU line's market value is not positive"
                        : FundNav(fundReport).Nav <= 0 ? "the fund report's net asset value is not positive"
                        : !fundReport.Lines.Any(l => l.Action == "Asset" && !IsLiabilityFlag(l.Get("asset_liability")) && PortfolioValue(fundReport, l) > 0)
                            ? "the fund report has no holding with a positive value" : null;
                    if (reason == null)
                    {
                        // The id stays on the stack only while this branch is walked. The finally
                        // block removes it, so a sibling line that holds the same fund is not
                        // taken for a cycle.
                        stack.Add(reportId);
                        try
                        {
                            return LookThroughPlan(portfolio, ciu, fundId, value, owner, fundReport, fundReports, stack, usedReports, depth);
                        }
                        finally
                        {
                            stack.Remove(reportId);
                        }
                    }
                    ciu.Warnings.Add($"The fund's own TPT report ({Path.GetFileName(fundReport.SourcePath)}) was not used because {reason}.");
                }
                // An unknown or empty id, or a rejected report, both fall back to the reported
                // allocation.
                return AllocationPlan(portfolio, ciu, fundId);
            }

            /// <summary>
            /// Net asset value of a fund report: the sum of its valued lines in its own
            /// currency when positive, else its reported field 5.
            /// </summary>
            private static (double Nav, string? Warning) FundNav(TptReport fund)
            {
                var rates = FxMedians(fund.Lines, fund.ReportingCurrency);
                var fromLines = fund.Lines.Sum(l => IsLiabilityFlag(l.Get("asset_liability"))
                    ? -Math.Abs(PortfolioValue(fund, l, rates))
                    : PortfolioValue(fund, l, rates));
                var reported = Number(fund.Portfolio.GetValueOrDefault("portfolio_nav"), 0);
                // When the lines sum to zero or less, the reported field 5 is used as it stands;
                // it may also be zero or negative, and PlanFund rejects that case.
                if (fromLines <= 0)
                    return (reported, null);
                // The tolerance is 1 % of the sum of the lines. For example, lines of 1,000,000
                // against a reported 1,015,000 raise the warning, while 1,005,000 does not.
                var warning = reported > 0 && Math.Abs(reported - fromLines) > 0.01 * fromLines
                    ? $"Field 5 of the fund report {Path.GetFileName(fund.SourcePath)} ({reported:N0} {fund.ReportingCurrency}) differs from the sum of its market values (field 24, {fromLines:N0}), as a share class's NAV would; the portfolio's share of the fund uses the sum."
                    : null;
                return (fromLines, warning);
            }

            private static FundPlan LookThroughPlan(
                TptReport portfolio, TptLine ciu, string fundId, double value, TptLine owner,
                TptReport fund, IReadOnlyDictionary<string, TptReport> fundReports,
                HashSet<string> stack, HashSet<string> usedReports, int depth)
            {
                var ciuId = Text(ciu.Get("instrument_id")).Trim();
                var fundReportName = Path.GetFileName(fund.SourcePath);
                var rateToPortfolio = FundRateToPortfolio(portfolio, ciu, fund, out var rateSource);
                var (nav, navWarning) = FundNav(fund);
                if (navWarning != null) ciu.Warnings.Add(navWarning);
                // The portfolio's share of the fund is the CIU line's value over the fund's NAV
                // converted to the portfolio's currency. For example, a line of 500,000 EUR in a
                // fund with a NAV of 10,000,000 USD at 0.9 EUR per USD gives 500,000 / 9,000,000 =
                // 5.56 %. The NAV is positive here because PlanFund checked it first. Value is
                // positive as well.
                var share = value / (nav * rateToPortfolio);

                // The plan is listed before the plans of the funds it holds.
                var plan = new FundPlan(fundId, ciu, "Full Holdings")
                {
                    SourceReport = fundReportName,
                    Share = share,
                };
                portfolio.Funds.Add(plan);
                if (ciu.IsLookThrough) SizeNestedPlan(plan, ciu);
                var copies = new Dictionary<TptLine, TptLine>();
                Dictionary<string, (double Median, double P10)>? rates = null;
                var held = new List<(TptLine? Detail, FundPlan? Child, double Weight)>();
                double uncovered = 0, borrowingNav = 0;
                foreach (var original in fund.Lines)
                {
                    var copy = ScaledCopy(original, share, rateToPortfolio, fundId, $"fund {ciuId} row {original.Row}");
                    // Every line is copied and recorded, including excluded and derivative lines.
                    // The derivative groups below look up their lines in this map by the original
                    // line, so a missing entry would throw.
                    copies[original] = copy;
                    portfolio.Lines.Add(copy);
                    // Derivatives are copied into the portfolio but take no look-through weight.
                    // They are carried through the fund's derivative groups instead.
                    if (original.Action is "Excluded" or "Derivative") continue;
                    var copyValue = Number(copy.Get("market_value_reporting"), 0);
                    // A zero reporting amount counts as missing. The copy is valued from the local
                    // amount at the fund's median rate, then scaled by the share and the rate to
                    // the portfolio. The copy is updated so later sums see the value.
                    if (Math.Abs(copyValue) < 1e-12)
                    {
                        // A line without a reporting amount is valued from its local amount.
                        rates ??= FxMedians(fund.Lines, fund.ReportingCurrency);
                        copyValue = PortfolioValue(fund, original, rates) * share * rateToPortfolio;
                        copy.Values["market_value_reporting"] = copyValue;
                    }
                    // A line flagged as a liability counts as negative whatever sign it was
                    // reported with.
                    if (IsLiabilityFlag(original.Get("asset_liability"))) copyValue = -Math.Abs(copyValue);
                    // Only a negative line of family '7' is treated as borrowing. It keeps a
                    // negative weight, or is excluded later. Other negative or zero lines fall
                    // through to the uncovered amount.
                    if (copyValue < 0 && original.Family == '7')
                    {
                        copy.Notes.Add("Borrowing of the fund (repo or cash borrowing): a negative look-through holding, charged for interest rate and currency risk only.");
                        held.Add((copy, null, copyValue)); borrowingNav += copyValue;
                        continue;
                    }
                    if (copyValue <= 0)
                    {
                        copy.Action = "Excluded";
                        copy.Notes.Add("A zero-valued, liability, overdraft or short line of the fund is not a look-through holding; its value is spread over the fund's positive holdings.");
                        uncovered += copyValue;
                        continue;
                    }
                    if (original.Family == '4')
                    {
                        copy.Action = "Fund";
                        var child = PlanFund(
                            portfolio, copy, $"{fundId}-{original.Row}", copyValue, owner,
                            fundReports, stack, usedReports, depth + 1);
                        // The scaled look-through derivatives the child carried into the
                        // portfolio's Derivatives book are left holding the child's own
                        // exposure; the fund's weight is what is left.
                        plan.PulledDerivativeValue += child.PulledDerivativeValue;
                        // The child's weight is its value less the derivatives it pulled into the
                        // portfolio's Derivatives book, so their exposure is not counted twice. A
                        // result of zero or less is dropped from the weights below with a warning.
                        held.Add((null, child, copyValue - child.PulledDerivativeValue));
                    }
                    else held.Add((copy, null, copyValue));
                }

                // Keyed by the fund and the original group, so a nested group stays
                // recognised in a chain.
                var groups = 0;
                foreach (var group in fund.DerivativeGroups)
                {
                    var pulled = group.Lines.Select(l => copies[l]).ToList();
                    // The fund id is put before the group key, so the same group reached through
                    // two chains gives two distinct keys.
                    var copyGroup = new TptDerivativeGroup(fundId + "_" + group.Key, group.Family, pulled) { Owner = owner };
                    copyGroup.Warnings.AddRange(group.Warnings);
                    copyGroup.Notes.AddRange(group.Notes);
                    copyGroup.Notes.Add($"A derivative of fund {ciuId} ({fundReportName}), at the portfolio's share of the fund ({share:P4}).");
                    foreach (var c in pulled) c.GroupKey = copyGroup.Key;
                    portfolio.DerivativeGroups.Add(copyGroup);
                    plan.PulledDerivativeValue += pulled.Sum(l => Number(l.Get("market_value_reporting"), 0));
                    groups++;
                }

                // The fund's borrowing is a negative holding of the fund. When the positive
                // holdings exceed it, the weights are taken over the net value and the
                // borrowing keeps a negative weight; otherwise it is left out and counted
                // with the fund's uncovered amounts.
                var rawSum = held.Where(x => x.Weight > 0).Sum(x => x.Weight);
                // Borrowing is spread only when the net value stays positive. For example,
                // positive weights of 100 and borrowing of -20 give a cover of 80. The holdings
                // then weigh 100/80 = 125 % and the borrowing -25 %, so the weights still sum to
                // 1. With borrowing of -120 the net is not positive, so the borrowing goes to
                // uncovered and the positive weights alone are normalised.
                var spreadBorrowing = borrowingNav < 0 && rawSum + borrowingNav > 1e-9;
                var cover = spreadBorrowing ? rawSum + borrowingNav : rawSum;
                if (borrowingNav < 0 && !spreadBorrowing)
                    uncovered += borrowingNav;
                foreach (var h in held)
                {
                    // A negative weight with a detail line and no child can only be borrowing,
                    // because other non-positive detail lines were excluded earlier.
                    if (h.Weight < 0 && h.Detail != null && h.Child == null)
                    {
                        if (spreadBorrowing) plan.Holdings.Add(new FundHolding(h.Detail, null, h.Weight / cover));
                        else { h.Detail.Action = "Excluded"; h.Detail.Notes.Add("The fund's borrowing exceeds its holdings; it is spread over the fund's positive holdings."); }
                    }
                    else if (h.Weight <= 0)
                        h.Child?.Line.Warnings.Add("The fund's derivatives are worth more than its holdings; it is left out of its parent fund's look-through weights.");
                    else plan.Holdings.Add(new FundHolding(h.Detail, h.Child, h.Weight / cover));
                }

                // When no positive weight survives, the plan keeps its place in Funds but is
                // switched to the reported allocation of the CIU line.
                if (plan.Holdings.Count == 0)
                {
                    plan.LookThroughMode = "Target / last reported allocation";
                    plan.Allocation = AllocationFor(ciu);
                    ciu.Warnings.Add("The fund's report gives no holding with a positive net value; the fund is modelled on its reported allocation.");
                }
                ciu.Notes.Add($"Looked through with the fund's own TPT report {fundReportName}: " +
                    $"{plan.Holdings.Count(h => h.Asset != null):N0} holding(s)" +
                    (plan.Holdings.Any(h => h.Fund != null) ? $" and {plan.Holdings.Count(h => h.Fund != null):N0} fund(s)" : string.Empty) +
                    $" at the portfolio's share of the fund ({share:P4} = line value / fund NAV{rateSource}); " +
                    $"{groups:N0} derivative contract(s) carried in the Derivatives table.");
                if (spreadBorrowing)
                    ciu.Notes.Add($"The fund borrows {-borrowingNav:N0} {portfolio.ReportingCurrency} at the portfolio's share (negative cash, deposit or repo lines): its holdings are {rawSum / cover:P0} of its value, and the borrowing is a negative holding.");
                if (uncovered < 0)
                    ciu.Notes.Add($"The fund's other liabilities, overdrafts and short positions ({uncovered:N0} {portfolio.ReportingCurrency} at the portfolio's share) are spread over its positive holdings.");
                // A gap of more than 31 days between the valuation dates is only warned about; the
                // fund's holdings are still used.
                if (Math.Abs((fund.ValuationDate - portfolio.ValuationDate).TotalDays) > 31)
                    ciu.Warnings.Add($"The fund report {fundReportName} is valued at {fund.ValuationDate:yyyy-MM-dd}, the portfolio at {portfolio.ValuationDate:yyyy-MM-dd}; the look-through uses the fund's holdings at its own date.");

                // The fund report's own warnings and notes are fed to the portfolio's
                // report once per fund, even when the same fund is held directly by the
                // portfolio and through another fund.
                if (!fund.MessagesForwarded)
                {
                    foreach (var w in fund.Warnings) portfolio.Warnings.Add("Fund report " + fundReportName + ": " + w);
                    foreach (var n in fund.Notes) portfolio.Notes.Add("Fund report " + fundReportName + ": " + n);
                    fund.MessagesForwarded = true;
                }
                return plan;
            }

            private static FundPlan AllocationPlan(TptReport portfolio, TptLine ciu, string fundId)
            {
                // Art 84(3): the fund is not looked through and is modelled on its
                // reported allocation.
                var chosen = AllocationFor(ciu);
                var plan = new FundPlan(fundId, ciu, "Target / last reported allocation") { Allocation = chosen };
                portfolio.Funds.Add(plan);
                if (ciu.IsLookThrough) SizeNestedPlan(plan, ciu);
                // A fallback to type 2 equity is worded apart from a plain allocation, because it
                // is not a reported allocation.
                ciu.Warnings.Add(chosen.Type2Fallback
                    ? "No look-through: the fund is type 2 equity. " + chosen.Reason + " Select the fund's own TPT report with the portfolio report to look through it."
                    : $"No look-through: the fund is modelled on its reported allocation, 100 % {chosen.Label} (Art 84(3)). {chosen.Reason} Select the fund's own TPT report with the portfolio report to look through it.");
                if (chosen.DurationProxy)
                    ciu.Warnings.Add($"The fund's modified duration (field 90) is not reported; {chosen.Duration.ToString("0.##", CultureInfo.InvariantCulture)} years was used for its {chosen.Label}.");
                return plan;
            }

            private static CiuAllocation AllocationFor(TptLine ciu)
                => CiuAllocationFor(
                    ciu.Cic,
                    Text(ciu.Get("underlying_asset_category")),
                    FirstNonZero(Number(ciu.Get("expected_duration"), 0), Number(ciu.Get("modified_duration"), 0)),
                    Cqs(ciu.Get("cqs")));

            private static void SizeNestedPlan(FundPlan plan, TptLine ciu)
            {
                // The units and value are stored as absolute amounts, so a short or negative CIU
                // line still gives a positive size.
                plan.Units = Math.Abs(Number(ciu.Get("quantity"), 0));
                plan.LocalMarketValue = Math.Abs(FirstNonZero(
                    Number(ciu.Get("market_value_local"), 0),
                    Number(ciu.Get("market_value_reporting"), 0)));
            }

            /// <summary>
            /// Portfolio-reporting-currency units per fund-reporting-currency unit: the
            /// CIU line's own amounts when the position is in the fund's currency, else
            /// the exchange rates either report implies. 1.0 with a warning when no rate
            /// is available — the look-through weights do not depend on it.
            /// </summary>
            private static double FundRateToPortfolio(TptReport portfolio, TptLine ciu, TptReport fund, out string source)
            {
                var fundCcy = fund.ReportingCurrency;
                var portfolioCcy = portfolio.ReportingCurrency;
                source = string.Empty;
                if (fundCcy.Equals(portfolioCcy, StringComparison.OrdinalIgnoreCase))
                    return 1;
                var positionCcy = Currency(Text(ciu.Get("position_currency")), portfolioCcy);
                var local = Number(ciu.Get("market_value_local"), 0);
                var reporting = Number(ciu.Get("market_value_reporting"), 0);
                // The rate is the CIU line's own reporting over local amount, used only when the
                // position is in the fund's currency and the ratio is positive. For example, 1,000
                // USD reported as 920 EUR gives 0.92.
                if (positionCcy.Equals(fundCcy, StringComparison.OrdinalIgnoreCase)
                    && Math.Abs(local) > 1e-9 && reporting / local > 0)
                {
                    source = $"; {fundCcy}/{portfolioCcy} {reporting / local:N6} from the CIU line";
                    return reporting / local;
                }
                // Only direct lines of the portfolio are used here, so copied fund lines do not
                // feed back into the rate.
                var portfolioRates = FxMedians(portfolio.Lines.Where(l => !l.IsLookThrough), portfolioCcy);
                if (portfolioRates.TryGetValue(fundCcy, out var viaPortfolio))
                {
                    source = $"; {fundCcy}/{portfolioCcy} {viaPortfolio.Rate:N6} from the portfolio report";
                    return viaPortfolio.Rate;
                }
                var fundRates = FxMedians(fund.Lines, fundCcy);
                // The fund report quotes the portfolio currency per fund unit the other way round,
                // so its median is inverted. A zero median is skipped to avoid dividing by zero.
                if (fundRates.TryGetValue(portfolioCcy, out var viaFund) && viaFund.Rate > 0)
                {
                    source = $"; {fundCcy}/{portfolioCcy} {1 / viaFund.Rate:N6} from the fund report";
                    return 1 / viaFund.Rate;
                }
                ciu.Warnings.Add($"No {fundCcy}/{portfolioCcy} rate could be inferred for the fund report {Path.GetFileName(fund.SourcePath)}; 1.0 was used for the holdings' local amounts. The look-through weights do not depend on it.");
                return 1;
            }

            private static TptLine ScaledCopy(TptLine source, double share, double rate, string fundId, string label)
            {
                // The values are copied into a new case-insensitive dictionary, so scaling never
                // changes the fund report's own line.
                var values = new Dictionary<string, object?>(source.Values, StringComparer.OrdinalIgnoreCase);
                // Local amounts stay in their own currency and are scaled by the share only.
                // Reporting amounts are also converted by the rate.
                foreach (var field in LocalAmountFields)
                    if (TryNumber(values.GetValueOrDefault(field), out var v))
                        values[field] = v * share;
                foreach (var field in ReportingAmountFields)
                    if (TryNumber(values.GetValueOrDefault(field), out var v))
                        values[field] = v * share * rate;
                // The sub-module indicators were reported for the fund itself; the copy
                // is recalculated within the portfolio.
                foreach (var (_, variableName, _) in TptScrReconciliation.SubModules)
                    values.Remove(variableName);
                var copy = new TptLine(source.Row, source.Cic, source.Family, source.Category, values)
                {
                    Action = source.Action,
                    IsLookThrough = true,
                    FundId = fundId,
                    Label = label,
                };
                copy.Warnings.AddRange(source.Warnings);
                copy.Notes.AddRange(source.Notes);
                return copy;
            }
}
