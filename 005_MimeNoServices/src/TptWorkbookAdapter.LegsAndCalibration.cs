using ClosedXML.Excel;
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Services
{
    public static partial class TptWorkbookAdapter
    {
        /// <summary>
        /// Merges duplicate legs and pairs the remaining legs into swap rows. Where <paramref name="sameCurrencyFirst"/> is
        /// set, a leg is first paired with a partner of its own currency; the rest pair largest with largest by
        /// magnitude, and any leg left over is paired with an absent partner.
        /// </summary>
        /// <param name="size">the measure by which legs are ranked for pairing</param>
        internal static List<(LegPlan First, LegPlan Second)> MergeAndPairLegs(
            IEnumerable<LegPlan> legs, bool sameCurrencyFirst, Func<DerivativeLeg, double>? size = null)
        {
            var measure = size ?? (g => Math.Abs(g.Notional));
            // Legs that agree on direction, currency, rate type, frequency, index and rate are one
            // exposure. They are merged before pairing so a duplicate is not paired as a separate
            // swap.
            var merged = legs.GroupBy(g => (g.Leg.Direction, g.Leg.Currency, g.Leg.RateType, g.Leg.PaymentFrequency, g.Leg.IndexName, g.Leg.InflationIndexType, g.Leg.FixedRate, g.Leg.FloatingMargin)).Select(g => g.MergeDuplicates()).ToList();
            // The direction separates the two pairing sides, receive legs first. Each side is
            // sorted largest first by the measure, so the loop below pairs the largest remaining
            // on each side.
            var financings = merged.Where(g => g.Leg.Direction != "Pay").OrderByDescending(g => measure(g.Leg)).ToList();
            var unpaired = merged.Where(g => g.Leg.Direction == "Pay").OrderByDescending(g => measure(g.Leg)).ToList();
            var pairs = new List<(LegPlan First, LegPlan Second)>();

            // Same-currency partners pair first when asked; the remaining legs pair by magnitude.
            if (sameCurrencyFirst)
            {
                // Iteration runs over a copy because matched legs are removed from the list inside
                // the loop.
                foreach (var financing in financings.ToList())
                {
                    // The first match is the largest eligible partner, because the unpaired list
                    // is already sorted descending.
                    var partner = unpaired.FirstOrDefault(r => r.Leg.Currency.Equals(financing.Leg.Currency, StringComparison.OrdinalIgnoreCase));
                    if (partner == null)
                    {
                        continue;
                    }

                    pairs.Add((financing, partner));
                    financings.Remove(financing);
                    unpaired.Remove(partner);
                }
            }

            while (financings.Count > 0 && unpaired.Count > 0)
            {
                pairs.Add((financings[0], unpaired[0]));
                financings.RemoveAt(0);
                unpaired.RemoveAt(0);
            }

            // A residual leg is paired with a zero-notional counter leg, which adds no cash flow of its own.
            foreach (var leg in financings)
            {
                // Residual legs go first or second according to their side, so every pair keeps
                // the financing leg first.
                pairs.Add((leg, CurveShiftLeg(leg)));
            }

            foreach (var leg in unpaired)
            {
                pairs.Add((CurveShiftLeg(leg), leg));
            }

            return pairs;
        }

        /// <summary>
        /// One leg for legs that repeat each other: their disclosed notionals summed (a leg with no
        /// notional of its own carries the contract's, so those are not added up) over all their rows.
        /// </summary>
        internal static LegPlan MergeDuplicates(this IEnumerable<LegPlan> legs)
        {
            var list = legs.ToList();
            if (list.Count == 1)
            {
                return list[0];
            }

            var disclosed = list.Where(x => x.NotionalDisclosed).ToList();
            var notional = disclosed.Count > 0 ? disclosed.Sum(x => x.Leg.Notional) : list.Max(x => x.Leg.Notional);
            return new LegPlan(list[0].Leg with { Notional = notional },
                list.SelectMany(x => x.SourceRows).Distinct().ToList(), disclosed.Count > 0);
        }

        internal static string PairType(string groupType, DerivativeLeg first, DerivativeLeg second)
        {
            // FX forwards and cross-currency swaps keep their group type whatever their legs say.
            if (groupType == "FX Forward" || groupType == "Cross-Currency Swap")
            {
                return groupType;
            }

            // A currency mismatch is a cross-currency swap even when the group type is something
            // else.
            if (!first.Currency.Equals(second.Currency, StringComparison.OrdinalIgnoreCase))
            {
                return "Cross-Currency Swap";
            }

            if (first.RateType == "Inflation" || second.RateType == "Inflation")
            {
                return "Breakeven Inflation Swap";
            }

            // Only two floating legs make a basis swap. Any fixed, inflation-handled or other mix
            // falls to an interest rate swap.
            return first.RateType == "Floating" && second.RateType == "Floating"
                ? "Interest Rate Basis Swap"
                : "Interest Rate Swap";
        }

        /// <summary>
        /// Calibrates the converted workbook's options to their reported market values, writes the implied volatility
        /// and, where the strike is undisclosed, the implied strike back onto the Derivatives rows, records the rate of
        /// an undisclosed FRA from its reported value, and reports each result on a "TPT Market Calibration" sheet and as
        /// warnings. An instrument the reported value cannot reach keeps the 20 % proxy, stated as such.
        /// </summary>
        internal static List<CalibrationOutcome> CalibrateToMarketValues(
            string outputPath,
            IReadOnlyList<CalibrationTarget> targets,
            List<string> warnings)
        {
            var outcomes = new List<CalibrationOutcome>();
            if (targets.Count == 0)
            {
                return outcomes;
            }

            var calibrationWarnings = new List<string>();
            // A malformed converted workbook must not abort the calibration: the caller already holds the converted model,
            // so the instruments keep their proxy volatilities and the warning says why they were not calibrated.
            RunModel run;
            try
            {
                // Calibration prices the workbook as read back. Terms written during conversion
                // are therefore what gets calibrated.
                run = new ExcelWorkbookService().Import(outputPath);
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or IOException or ArgumentException)
            {
                calibrationWarnings.Add("Option volatilities, undisclosed swaption strikes and FRA rates could not be calibrated to the market values, because the converted workbook could not be read back (" + ex.Message + "); the 20 % volatility proxy and the disclosed rates are kept.");
                try
                {
                    // The read failure is still written to the check detail sheet where the
                    // workbook can be opened.
                    WriteCalibration(outputPath, outcomes, calibrationWarnings);
                }
                catch (Exception ex2) when (ex2 is IOException or InvalidDataException or InvalidOperationException or ArgumentException)
                {
                    // The warning still reaches the caller when the workbook cannot be written.
                }

                warnings.AddRange(calibrationWarnings);
                return outcomes;
            }

            var baseCurves = new CurveSet(run.Curves, false);

            foreach (var target in targets)
            {
                // A target whose derivative is missing from the read-back run gets no outcome and
                // no warning.
                var derivative = run.Derivatives.FirstOrDefault(x => x.Id.Equals(target.DerivativeId, StringComparison.OrdinalIgnoreCase));
                if (derivative == null)
                {
                    continue;
                }

                // The null-forgiving operator assumes every calibration target has broader terms.
                // A null here throws NullReferenceException, which the catch below does not
                // handle.
                var terms = derivative.BroaderTerms!;
                var marketValue = derivative.CurrentMtmBase;
                try
                {
                    double? rate;
                    if (target.Kind == CalibrationKind.FraRate)
                    {
                        // The FRA value is linear in its forward rate, so the undisclosed rate is the one that
                        // reproduces the reported market value: price at the base, then at 1 %, and solve the slope.
                        terms.ContractRate = 0;
                        // The FRA branch leaves ContractRate at 1 % on the in-memory run. The
                        // implied rate reaches the workbook only through the outcome that
                        // WriteCalibration writes.
                        var valueAtBase = Price();
                        terms.ContractRate = 0.01;
                        var slope = (Price() - valueAtBase) / 0.01;
                        // A flat or non-finite slope cannot be divided into. Throwing here sends
                        // the instrument to the "Not calibrated" outcome below.
                        if (Math.Abs(slope) < 1e-12 || !double.IsFinite(slope))
                        {
                            throw new InvalidOperationException("the FRA value does not depend on its rate");
                        }

                        // Because the value is linear in the rate, the rate that hits the market
                        // value is base rate plus (market value − value at 0) / slope. Example:
                        // 1,000 at 0 %, 6,000 at 1 % gives a slope of 500,000 per unit, so a
                        // market value of 3,500 implies 0.5 %.
                        rate = (marketValue - valueAtBase) / slope;
                        outcomes.Add(new CalibrationOutcome(derivative.Id, derivative.DerivativeType, marketValue,
                            null, rate, "Contract rate implied from the market value"));
                        continue;
                    }

                    if (target.Kind == CalibrationKind.AtmStrikeAndVolatility)
                    {
                        // An undisclosed strike is calibrated along with the volatility: the forward swap rate is taken as
                        // the at-the-money strike. A non-positive forward is calibrated with the normal volatility.
                        var forward = BroaderDerivativeValuation.ForwardSwapRate(run, derivative, baseCurves, CurveScenario.Base);
                        // A forward at or below 1e-6 forces the normal volatility. A lognormal
                        // price needs a positive strike and forward, and for a lognormal
                        // volatility type the strike is floored at 1e-6 below.
                        if (forward <= 1e-6)
                        {
                            terms.VolatilityType = "Normal";
                        }

                        // The rate is recorded before the volatility solve. The outcome therefore
                        // carries the at-the-money strike even when no volatility reproduces the
                        // value.
                        terms.ContractRate = terms.VolatilityType == "Normal" ? forward : Math.Max(1e-6, forward);
                        rate = terms.ContractRate;
                    }
                    else
                    {
                        rate = null;
                    }

                    var volatility = SolveVolatility(PriceWithVolatility, marketValue);
                    if (volatility == null)
                    {
                        // The instrument keeps the 20 % proxy: its converted volatility reads back as 20 %, and the
                        // calibration sheet and the conversion Check are the disclosure.
                        terms.Volatility = 0.20;
                        outcomes.Add(new CalibrationOutcome(
                            derivative.Id, derivative.DerivativeType, marketValue, 0.20, rate,
                            "Market value outside the option's range (below intrinsic value or above the underlying): 20 % volatility kept",
                            terms.VolatilityType == "Normal" ? "Normal" : null));
                        calibrationWarnings.Add($"Derivative {derivative.Id}: the reported market value {marketValue:N2} cannot be reproduced by any volatility; the 20 % proxy was kept. Review the option terms.");
                    }
                    else
                    {
                        outcomes.Add(new CalibrationOutcome(
                            derivative.Id, derivative.DerivativeType, marketValue, volatility, rate,
                            terms.VolatilityType == "Normal"
                                ? "Normal volatility implied from the market value (forward swap rate not positive)"
                                : "Volatility implied from the market value",
                            terms.VolatilityType == "Normal" ? "Normal" : null));
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or ArithmeticException)
                {
                    outcomes.Add(new CalibrationOutcome(derivative.Id, derivative.DerivativeType, marketValue, null, null,
                        "Not calibrated: " + ex.Message));
                    calibrationWarnings.Add($"Derivative {derivative.Id} could not be calibrated to its market value ({ex.Message}); the proxy terms are kept.");
                }

                double Price()
                {
                    // The model value on the base curves; this price includes the FRA.
                    return BroaderDerivativeValuation.RevalueBase(run, derivative, baseCurves);
                }

                // Each candidate volatility is written onto the shared terms before pricing. After
                // the solve, the terms hold whichever candidate was tried last, and the proxy
                // branch resets them to 20 %.
                double PriceWithVolatility(double candidate)
                {
                    terms.Volatility = candidate;
                    return Price();
                }
            }

            // Every outcome and warning reaches both the workbook and the caller. WriteCalibration
            // returns early only when both are empty.
            WriteCalibration(outputPath, outcomes, calibrationWarnings);
            warnings.AddRange(calibrationWarnings);
            return outcomes;
        }

        /// <summary>
        /// Solves by bisection between 0.01 % and 500 % the volatility at which <paramref name="value"/> reproduces
        /// <paramref name="target"/>; null when the bracket holds no solution or the value is not finite.
        /// </summary>
        internal static double? SolveVolatility(Func<double, double> value, double target)
        {
            const double Low = 0.0001;
            const double High = 5.0;
            double PriceAt(double volatility) => value(volatility) - target;

            var lowDiff = PriceAt(Low);
            var highDiff = PriceAt(High);
            if (!double.IsFinite(lowDiff) || !double.IsFinite(highDiff))
            {
                return null;
            }

            // The tolerance is relative for large values and absolute below 1. A target of
            // 2,000,000 gives 0.002, and a target of 0.5 gives 1e-9.
            var tolerance = 1e-9 * Math.Max(1.0, Math.Abs(target));
            if (Math.Abs(lowDiff) <= tolerance)
            {
                return Low;
            }

            if (Math.Abs(highDiff) <= tolerance)
            {
                return High;
            }

            // Bisection needs a sign change across 0.01 %–500 %. A value below intrinsic or above
            // the underlying leaves both ends on one side, so null is returned.
            if (Math.Sign(lowDiff) == Math.Sign(highDiff))
            {
                return null;
            }

            var low = Low;
            var lowValue = lowDiff;
            var high = High;
            for (var step = 0; step < 100; step++)
            {
                var middle = 0.5 * (low + high);
                var middleDiff = PriceAt(middle);
                // Iteration stops on a close-enough price or on a bracket narrower than 1e-8. From
                // a width of about 5, that takes roughly 29 halvings, well inside the 100-step
                // limit.
                if (Math.Abs(middleDiff) <= tolerance || high - low < 1e-8)
                {
                    return middle;
                }

                // The endpoint whose difference has the same sign as the midpoint is replaced,
                // which keeps the root bracketed. Only the low value is tracked, because the high
                // side is implied by the opposite sign.
                if (Math.Sign(middleDiff) == Math.Sign(lowValue))
                {
                    low = middle;
                    lowValue = middleDiff;
                }
                else
                {
                    high = middle;
                }
            }

            // The step limit is not reached in practice given the width test. The midpoint is
            // returned as a fallback.
            return 0.5 * (low + high);
        }

        /// <summary>
        /// Records the calibration against its instrument and on its own sheet. Every outcome's status and implied rate go
        /// onto its Derivatives row (the Volatility column too, where one is implied), the warnings go onto the check
        /// detail sheet, and each outcome is listed on the "TPT Market Calibration" sheet.
        /// </summary>
        private static void WriteCalibration(string outputPath, List<CalibrationOutcome> outcomes, List<string> warnings)
        {
            // Nothing is written when there is no outcome and no warning, so the workbook is left
            // unsaved and unstamped.
            if (outcomes.Count == 0 && warnings.Count == 0)
            {
                return;
            }

            using var workbook = new XLWorkbook(outputPath);
            // The calibration warnings are appended to the check detail sheet.
            if (warnings.Count > 0 && workbook.TryGetWorksheet("TPT Check Detail", out var signals))
            {
                // A sheet without used rows starts at row 2, leaving row 1 for a header.
                var row = (signals.LastRowUsed()?.RowNumber() ?? 1) + 1;
                foreach (var warning in warnings)
                {
                    signals.Cell(row, 1).Value = "Warning";
                    signals.Cell(row, 2).Value = "Market calibration";
                    signals.Cell(row, 3).Value = warning;
                    row++;
                }
            }

            if (outcomes.Count == 0)
            {
                // Warning-only run: the workbook is stamped and saved without a calibration sheet.
                Licensing.LicenceStamp.Apply(workbook);
                workbook.Save();
                return;
            }

            var derivatives = FindSheet(workbook, "Derivatives");
            if (derivatives != null)
            {
                var header = NativeHeader.Detect(derivatives, new[] { "DerivativeId", "Type", "Leg" });
                var idColumn = header.Find("DerivativeId").Value;
                var last = derivatives.LastRowUsed()?.RowNumber() ?? header.Row;
                // Identifiers match regardless of case.
                var byInstrument = outcomes.ToDictionary(x => x.DerivativeId, StringComparer.OrdinalIgnoreCase);
                for (var row = header.Row + 1; row <= last; row++)
                {
                    // Rows whose id has no outcome are left untouched, and so are the leg rows of
                    // other instruments.
                    if (!byInstrument.TryGetValue(Text(derivatives.Cell(row, idColumn).Value), out var outcome))
                    {
                        continue;
                    }

                    if (outcome.Volatility is { } volatility)
                    {
                        header.Set(row, volatility, "Volatility");
                    }

                    if (outcome.Rate is { } rate)
                    {
                        header.Set(row, rate, "ContractRate");
                    }

                    // The column is added where the workbook lacks it, so the Normal flag reads back.
                    if (outcome.VolatilityType is { } distribution)
                    {
                        header.Ensure("VolatilityType");
                        header.Set(row, distribution, "VolatilityType");
                    }

                    if (header.Find("Notes") is { } notes)
                    {
                        var existing = Text(derivatives.Cell(row, notes).Value);
                        var statement = outcome.Status + (outcome.Volatility is { } calibrated ? $" ({calibrated:P2})" : string.Empty) +
                                        (outcome.Rate is { } calibratedRate ? $"; rate {calibratedRate:P4}" : string.Empty) + ".";
                        // The note is appended only when the status is not already in it.
                        // Rerunning the calibration then does not repeat the statement.
                        if (!existing.Contains(outcome.Status, StringComparison.Ordinal))
                        {
                            derivatives.Cell(row, notes).Value = string.IsNullOrWhiteSpace(existing) ? statement : existing + " " + statement;
                        }
                    }
                }
            }

            // The calibration sheet is rebuilt from scratch on each run, so stale rows do not
            // survive.
            if (workbook.TryGetWorksheet("TPT Market Calibration", out var old))
            {
                old.Delete();
            }

            var sheet = workbook.AddWorksheet("TPT Market Calibration");
            var headers = new[] { "Derivative", "Type", "Reported market value", "Volatility", "Strike / contract rate", "Result" };
            for (var column = 0; column < headers.Length; column++)
            {
                sheet.Cell(1, column + 1).Value = headers[column];
            }

            var outRow = 2;
            foreach (var outcome in outcomes)
            {
                sheet.Cell(outRow, 1).Value = outcome.DerivativeId;
                sheet.Cell(outRow, 2).Value = outcome.Type;
                sheet.Cell(outRow, 3).Value = outcome.MarketValue;
                if (outcome.Volatility is { } volatility)
                {
                    sheet.Cell(outRow, 4).Value = volatility;
                }

                if (outcome.Rate is { } rate)
                {
                    sheet.Cell(outRow, 5).Value = rate;
                }

                sheet.Cell(outRow, 6).Value = outcome.Status;
                outRow++;
            }

            // Math.Max keeps the range valid, though outcomes always holds at least one row here.
            sheet.Range(2, 3, Math.Max(2, outRow - 1), 3).Style.NumberFormat.Format = "#,##0.00;[Red](#,##0.00);-";
            sheet.Range(2, 4, Math.Max(2, outRow - 1), 5).Style.NumberFormat.Format = "0.00%";
            sheet.Range(1, 1, 1, headers.Length).Style.Font.Bold = true;
            sheet.Range(1, 1, 1, headers.Length).Style.Fill.BackgroundColor = XLColor.FromHtml("D9EAF7");
            sheet.SheetView.FreezeRows(1);
            // The width is read from up to 200 rows and capped at 60.
            sheet.Columns(1, headers.Length).AdjustToContents(1, Math.Min(outRow, 200), 8, 60);
            Licensing.LicenceStamp.Apply(workbook);
            workbook.Save();
        }

        /// <summary>
        /// The allocation of a fund reported without its holdings: by its underlying asset category (field 131) where
        /// one is reported, otherwise by the fund's CIC, with the fund's duration and credit quality step where a bond
        /// treatment applies. Anything without an allocation bucket falls to type 2 equity.
        /// </summary>
        internal static CiuAllocation CiuAllocationFor(string cic, string underlyingCategory, double duration, int cqs)
        {
            // A bond treatment without a positive duration takes the fallback and flags it as
            // such. A credit quality step outside 0–6 is recorded as 9, which is treated as
            // unrated.
            CiuAllocation Bond(string assetClass, string label, string treatment, double fallback, string reason) =>
                new(assetClass, label, duration > 0 ? duration : fallback, duration <= 0, cqs is >= 0 and <= 6 ? cqs : 9, treatment, false, reason);

            CiuAllocation Plain(string assetClass, string label, string reason) =>
                new(assetClass, label, 0, false, 9, "No spread treatment", false, reason);

            CiuAllocation Type2(string reason) =>
                new("Alternative / ILS", "type 2 equity", 0, false, 9, "No spread treatment", true, reason);

            var cicCategory = CicCategory(cic);
            var code = UnderlyingCategoryCode(underlyingCategory);
            // Without a 0–6 credit quality step, bond buckets use the unrated uncollateralised
            // treatment.
            var credit = cqs is >= 0 and <= 6 ? "Regular rated bond/loan" : "Unrated uncollateralised";
            var creditReason = cqs is >= 0 and <= 6
                ? $"credit quality step {cqs} (field 59)"
                : "no credit quality step reported (field 59), so unrated";

            switch (code)
            {
                case "1":
                    return Bond("Sovereign bond", "government bonds", DomesticSovereignTreatment, 5,
                        $"Field 131 = 1 (government bonds): the Art 180(3) table by the fund's {creditReason}; the issuers are not reported, so none is zero-rated.");
                case "2":
                    return Bond("Corporate bond", "corporate bonds", credit, 5,
                        $"Field 131 = 2 (corporate bonds): spread risk by the fund's {creditReason} and duration.");
                case "3L":
                    return Plain("Equity", "listed equity", "Field 131 = 3L (listed equity): type 1 equity (Art 168(2)); confirm the listings are in EEA or OECD regulated markets.");
                case "3X":
                    return Type2("Field 131 = 3X (unlisted equity): type 2 equity (Art 168(3)).");
                case "3":
                    return Type2("Field 131 = 3 (equity, listing not stated): type 2 equity (Art 168(3)).");
                case "4":
                    return Type2("Field 131 = 4 (collective investment undertakings): a fund of funds without look-through is type 2 equity (Art 168(3)).");
                case "5":
                    return Bond("Corporate bond", "structured notes", credit, 5,
                        $"Field 131 = 5 (structured notes): corporate-bond spread risk by the fund's {creditReason}; the embedded risks are not modelled.");
                case "6":
                    return Type2("Field 131 = 6 (collateralised securities): the tranches are not reported, so the prudent type 2 equity treatment applies (Art 168(3)).");
                case "7":
                    return Plain("Cash / deposit", "cash and deposits", "Field 131 = 7 (cash and deposits): currency risk only; the bank exposures are not in the counterparty default module.");
                case "8":
                    return Bond("Direct loan / mortgage", "loans and mortgages", credit, 5,
                        $"Field 131 = 8 (loans and mortgages): loans, in the spread risk by the fund's {creditReason}.");
                case "9":
                    return Plain("Property", "property", "Field 131 = 9 (property): property risk (Art 174); a leveraged property vehicle may need the equity treatment.");
                // Only an empty code falls back to the CIC. Any unrecognised but parsed code, such
                // as A–F or L, goes to the default type 2 branch.
                case "": // no field 131: the allocation by the fund's CIC
                    return cicCategory switch
                    {
                        "42" => Bond("Corporate bond", "debt", credit, 5,
                            $"CIC 42 debt fund (field 131 not reported): spread risk by the fund's {creditReason} and duration."),
                        "43" => Bond("Corporate bond", "money market instruments", credit, 0.25,
                            $"CIC 43 money market fund (field 131 not reported): short-term debt by the fund's {creditReason}."),
                        "45" => Plain("Property", "property",
                            "CIC 45 real estate fund (field 131 not reported): property risk (Art 174); a leveraged property vehicle may need the equity treatment."),
                        "41" => Type2("CIC 41 equity fund: the listing of its holdings is not reported (field 131), so type 2 equity (Art 168(3)); field 131 = 3L or the fund's TPT report gives type 1."),
                        "44" => Type2("CIC 44 asset allocation fund: the allocation is not reported (field 131), so type 2 equity (Art 168(3))."),
                        "46" => Type2("CIC 46 alternative fund: type 2 equity (Art 168(3))."),
                        "47" => Type2("CIC 47 private equity fund: type 2 equity (Art 168(3)); a qualifying European venture capital or social entrepreneurship fund can be type 1 (Art 168(6)) with the evidence."),
                        "48" => Type2("CIC 48 infrastructure fund: type 2 equity (Art 168(3)); qualifying infrastructure (Art 164a) needs the fund's holdings."),
                        _ => Type2("CIC " + (cicCategory.Length == 0 ? "4?" : cicCategory) + " fund without an underlying asset category (field 131): type 2 equity (Art 168(3))."),
                    };
                default:
                    return Type2("Field 131 = " + code + ": no allocation bucket for this category, so type 2 equity (Art 168(3)).");
            }
        }

        /// <summary>
        /// The leading code of a field 131 value: listed or unlisted equity (3L, 3X), a single digit, a letter A to F, or
        /// L, not followed by another letter or digit. Anything else gives an empty code.
        /// </summary>
        internal static string UnderlyingCategoryCode(string value)
        {
            // The negative lookahead rejects "3LX" or "12" as codes rather than reading a prefix
            // from them. Leading whitespace and lower case are accepted.
            var match = System.Text.RegularExpressions.Regex.Match((value ?? string.Empty).ToUpperInvariant(),
                @"^\s*(3[LX]|[0-9]|[A-F]|L)(?![A-Z0-9])");
            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        /// <summary>
        /// The fund type by the fund's category code (CIC); an unknown category reads as a mixed fund.
        /// </summary>
        internal static string FundTypeFor(string cic) => CicCategory(cic) switch
        {
            "41" => "Equity Fund",
            "42" => "Bond Fund",
            "43" => "Money Market Fund",
            "44" => "Mixed Fund",
            "45" => "Property Fund",
            "46" => "Hedge / Alternative Fund",
            "47" => "Private Equity Fund",
            "48" => "Infrastructure Fund",
            "49" => "Other Fund",
            _ => "Mixed Fund",
        };

    }
}
