using MimeNo.Models;

namespace MimeNo.Engine.MatchingAdjustment;

/// <summary>
/// The matching adjustment (Solvency II, Art 77b–77c), bond by bond and by portfolio, on the UK
/// and the EU basis.
///
/// A bond counts when it is a directly held fixed-income asset with fixed, non-negative projected
/// cash flows, a positive market value, a rating that maps to a CQS and a risk-free curve in its
/// currency. Its spread is the constant spread over that curve at which its cash flows discount to
/// its market value. Its MA is that spread less the fundamental spread from the table. On the EU
/// basis the MA of a CQS 4–6 bond is capped at the CQS 3 figure, and highly predictable cash flows
/// count on the UK basis only.
///
/// A portfolio's MA is the bonds' MA weighted by market value times spread duration. On the UK
/// basis the highly predictable part is capped. The assigned liabilities are valued at the
/// risk-free curve and with the MA, and they are compared with the assets by a single-rate check.
/// </summary>
public static class MatchingAdjustmentAnalysis
{
    /// <summary>
    /// The name of the illustration portfolio over all the bonds. It is used when no asset or
    /// liability is assigned to an MA portfolio, and it has no liabilities.
    /// </summary>
    private const string AllBondsPortfolio = "All bonds (illustration — not an MA portfolio)";

    private static readonly HashSet<string> GovernmentClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Sovereign bond", "Nominal gilt", "Inflation-linked gilt", "US Treasury", "US TIPS"
    };

    public static MatchingAdjustmentReport Build(RunModel run, CalculationPackage package,
        AssetCashflowProjectionPackage projection,
        Func<LiabilityInput, IReadOnlyList<Cashflow>>? liabilityCashflows = null)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(projection);
        // By default, the liabilities' base valuation cash flows.
        liabilityCashflows ??= l => SolvencyCalculationEngine.BaseLiabilityValuationCashflows(run, l);
        MatchingAdjustmentSettings settings = run.MatchingAdjustment ?? new MatchingAdjustmentSettings();
        FundamentalSpreadTable table = IllustrativeFundamentalSpreads.TableFor(settings);
        // A non-finite cap falls back to 10%. Any other value is clamped to 0–1.
        double cap = double.IsFinite(settings.HighlyPredictableBenefitCap)
            ? Math.Clamp(settings.HighlyPredictableBenefitCap, 0, 1) : 0.1;
        CurveSet curves = new(run.Curves);
        DateTime asOf = run.ValuationDate.Date;

        List<string> notes = [];
        if (table.IsIllustrative)
        {
            notes.Add("The fundamental spreads are the built-in table, not the PRA's or EIOPA's published figures. "
                + "The published tables can be loaded on the MA Fundamental Spreads sheet.");
        }

        // The valued assets and their projected cash flows.
        Dictionary<string, AssetResult> results = package.Assets
            .GroupBy(a => a.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        Dictionary<string, AssetCashflowSeries> cashflows = projection.Assets
            .GroupBy(s => s.Asset.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        List<BondData> bonds = [];
        foreach (AssetInput asset in run.Assets)
        {
            // An asset assigned to an MA portfolio is kept even when it is not fixed income, so
            // that its row shows why it does not count.
            bool assigned = !string.IsNullOrWhiteSpace(asset.MaPortfolio);
            bool fixedIncome = InputCatalog.IsFixedIncomeAsset(asset.AssetClass) && !asset.IsFund && !asset.LookThroughOnly;
            if (!fixedIncome && !assigned)
            {
                continue;
            }

            // An asset with no valuation result in the package is dropped entirely and gets no
            // row.
            if (!results.TryGetValue(asset.Id, out AssetResult? result))
            {
                continue;   // not valued in this run
            }

            // Cash flows on or before the valuation date, or with a zero or non-finite amount, are
            // dropped. Time is in years of 365.25 days, so 730.5 days gives 2.0.
            List<(double T, double Amount)> flows = cashflows.TryGetValue(asset.Id, out AssetCashflowSeries? series)
                ? series.Cashflows
                    .Where(f => f.PaymentDate.Date > asOf && double.IsFinite(f.Amount) && Math.Abs(f.Amount) > 0)
                    .Select(f => ((f.PaymentDate.Date - asOf).TotalDays / 365.25, f.Amount))
                    .OrderBy(f => f.Item1)
                    .ToList()
                : [];

            List<string> assetNotes = [];
            string? notEligible = null;
            if (!fixedIncome)
            {
                notEligible = asset.IsFund || asset.LookThroughOnly
                    ? "Held through a fund." : "Not a fixed-income asset.";
            }
            else if (FixedIncomeDurations.PaysFloatingCoupons(run, asset))
            {
                notEligible = "Floating-rate: an MA portfolio needs fixed cash flows (swap them to fixed and assign the swap).";
            }
            else if (flows.Count == 0 || result.LocalBaseValue <= 0)
            {
                notEligible = "No projected cash flows or no positive market value.";
            }
            else if (flows.Any(f => f.Amount < 0))
            {
                notEligible = "A projected cash flow is negative.";
            }

            (string sector, string sectorSource) = SectorOf(asset, assetNotes);
            (string rating, string ratingSource, double? notch, int? cqs) = RatingOf(asset, result, assetNotes);
            // The missing-rating reason is used only when no earlier reason already applies.
            if (notEligible is null && cqs is null)
            {
                notEligible = "No rating: enter a rating or an internal credit assessment in MA_Rating.";
            }
            if (!string.IsNullOrWhiteSpace(asset.StructuredOptionType)
                && !asset.StructuredOptionType.Equals("None", StringComparison.OrdinalIgnoreCase)
                && asset.AssetClass.Equals("Structured / optional fixed income", StringComparison.OrdinalIgnoreCase))
            {
                assetNotes.Add("Has an option: check that the issuer cannot change the cash flows (a make-whole call is allowed).");
            }
            if (asset.AssetClass.Equals("Securitisation tranche", StringComparison.OrdinalIgnoreCase)
                || asset.AssetClass.Equals("Direct loan / mortgage", StringComparison.OrdinalIgnoreCase))
            {
                assetNotes.Add("Check eligibility: securitised, restructured and loan assets qualify only with fixed "
                    + "(UK: or highly predictable) cash flows.");
            }
            if (asset.AssetClass.Contains("Inflation", StringComparison.OrdinalIgnoreCase)
                || asset.AssetClass.Equals("US TIPS", StringComparison.OrdinalIgnoreCase))
            {
                assetNotes.Add("Inflation-linked: the spread uses the projected (inflated) cash flows.");
            }

            bonds.Add(new BondData(asset, result, flows, sector, sectorSource, rating, ratingSource, notch, cqs, notEligible, assetNotes));
        }

        // The per-bond results, for both bases.
        List<MatchingAdjustmentBondRow> bondRows = [];
        foreach (BondData bond in bonds)
        {
            // Each bond is evaluated on both bases from the same BondData. Only the basis-specific
            // rules differ between the two rows.
            MatchingAdjustmentBondResult uk = BondResult("UK", bond, table, curves, run, notes);
            MatchingAdjustmentBondResult eu = BondResult("EU", bond, table, curves, run, notes);
            bondRows.Add(new MatchingAdjustmentBondRow { Uk = uk, Eu = eu });
        }

        // The portfolios: each MA portfolio named by the assets and liabilities, or – with no
        // assignments at all – one illustration over all the bonds.
        List<MatchingAdjustmentPortfolioResult> portfolios = [];
        List<string> portfolioNames = run.Assets
            .Select(a => a.MaPortfolio)
            .Concat(run.Liabilities.Select(l => l.MaPortfolio))
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();

        Dictionary<string, LiabilityResult> liabilityResults = package.Liabilities
            .GroupBy(l => l.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach (string basis in MatchingAdjustmentBases.All)
        {
            if (portfolioNames.Count == 0)
            {
                // With no assignments the illustration takes every bond row. Its portfolio filter
                // then counts only rows that pass every check.
                List<MatchingAdjustmentBondResult> held = bondRows
                    .Select(r => basis == "UK" ? r.Uk : r.Eu).ToList();
                if (held.Count > 0)
                {
                    portfolios.Add(Portfolio(basis, AllBondsPortfolio, illustration: true, assets: held,
                        liabilities: [], run, curves, cap, liabilityCashflows, liabilityResults));
                }
            }
            else
            {
                foreach (string name in portfolioNames)
                {
                    List<MatchingAdjustmentBondResult> assets = bondRows
                        .Select(r => basis == "UK" ? r.Uk : r.Eu)
                        .Where(b => b.Portfolio.Equals(name, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    List<LiabilityInput> liabilities = run.Liabilities
                        .Where(l => l.MaPortfolio.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
                    (List<MatchingAdjustmentStressAssetRow> _, int shifted, double stressedMa, bool unavailable) stress =
                        MatchingAdjustmentStress.SpreadStressChange(
                            run.Assets
                                .Where(a => a.MaPortfolio.Equals(name, StringComparison.OrdinalIgnoreCase)
                                    && results.ContainsKey(a.Id))
                                .Select(a => (a, results[a.Id]))
                                .ToList(),
                            basis, cap);
                    portfolios.Add(Portfolio(basis, name, illustration: false, assets, liabilities, run, curves, cap,
                        liabilityCashflows, liabilityResults,
                        spreadStressChangeBp: stress.shifted > 0 ? stress.stressedMa : 0.0));
                }
            }
        }

        if (portfolioNames.Count == 0)
        {
            notes.Add("No asset or liability has an MA_Portfolio, so the portfolio figures are an illustration over all the bonds, without liabilities. "
                + "Assign the bonds and liabilities to MA portfolios (MA_Portfolio on the Assets and Liabilities tabs) for the portfolios' matching adjustment.");
        }

        // Only the first 20 table issues are added to the notes. The full list stays in
        // TableIssues.
        notes.AddRange(table.Issues.Take(20));

        return new MatchingAdjustmentReport
        {
            RunName = run.RunName,
            ValuationDate = asOf,
            ReportingCurrency = run.ReportingCurrency,
            IllustrativeTable = table.IsIllustrative,
            TableSource = table.Source,
            TableIssues = table.Issues,
            HighlyPredictableBenefitCap = cap,
            Bonds = bondRows,
            Portfolios = portfolios,
            Notes = notes.Distinct().ToList()
        };
    }

    // ------------------------------------------------------- eligible bonds

    private sealed record BondData(
        AssetInput Asset,
        AssetResult Result,
        List<(double T, double Amount)> Flows,
        string Sector,
        string SectorSource,
        string Rating,
        string RatingSource,
        double? NotchScore,
        int? Cqs,
        string? NotEligible,
        List<string> Notes);

    // The sector, in order:
    // 1. MA_Sector on the asset, when it is recognised;
    // 2. the asset class (a sovereign or gilt is government, a covered bond is a financial
    //    company's debt); otherwise
    // 3. NonFinancial – a bank or an insurer wanting the financial fundamental spread sets
    //    MA_Sector on the asset.
    private static (string Sector, string Source) SectorOf(AssetInput asset, List<string> notes)
    {
        if (!string.IsNullOrWhiteSpace(asset.MaSector))
        {
            string? explicitSector = MatchingAdjustmentSectors.Normalize(asset.MaSector);
            if (explicitSector is not null)
            {
                return (explicitSector, "MA_Sector");
            }

            notes.Add($"MA_Sector '{asset.MaSector}' is not recognised (Government, Financial or NonFinancial); "
                + "the asset class decides.");
        }

        if (GovernmentClasses.Contains(asset.AssetClass))
        {
            return ("Government", "asset class");
        }

        if (asset.AssetClass.Equals("Covered bond", StringComparison.OrdinalIgnoreCase))
        {
            return ("Financial", "asset class");
        }

        return ("NonFinancial", "asset class (set MA_Sector to Financial for banks and insurers)");
    }

    private static (string Rating, string Source, double? Notch, int? Cqs) RatingOf(
        AssetInput asset, AssetResult result, List<string> notes)
    {
        if (!string.IsNullOrWhiteSpace(asset.MaRating))
        {
            string notch = RatingScale.CanonicalNotch(asset.MaRating);
            int? cqs = RatingCreditQualityEngine.GenericMap(notch);
            if (cqs is int mapped)
            {
                return (notch, "MA_Rating", RatingScale.Score(notch), mapped);
            }

            // An NR rating falls back to the Solvency II rating without a note. Any other unmapped
            // text adds one.
            if (notch != "NR")
            {
                notes.Add($"MA_Rating '{asset.MaRating}' is not a recognised rating; the Solvency II rating is used.");
            }
        }

        // The Solvency II rating: a CQS outside 0–6 counts as none, and the notch score is kept
        // only where the rating maps to that same CQS.
        string alvirioNotch = RatingScale.CanonicalNotch(result.AlvirioRating);
        // A CQS outside 0–6 counts as no CQS, so the bond will be not eligible for having no
        // rating.
        int? alvirioCqs = result.Cqs is >= 0 and <= 6 ? result.Cqs : null;
        // The notch score is kept only when the rating maps to the same CQS the valuation
        // assigned. A mismatch leaves the UK lookup at the CQS with no notch.
        double? alvirioNotchScore = RatingCreditQualityEngine.GenericMap(alvirioNotch) == alvirioCqs && alvirioCqs is not null
            ? RatingScale.Score(alvirioNotch) : null;
        return (alvirioNotch, "Solvency II rating", alvirioNotchScore, alvirioCqs);
    }

    // ------------------------------------------------------ the bond result

    /// <summary>
    /// The preferred regime, else the fallback, whose risk-free curve the run has in that currency;
    /// else null.
    /// </summary>
    private static Regime? CurveRegime(CurveSet curves, Regime preferred, Regime fallback, string currency)
    {
        // Distinct stops the same regime being tried twice when the run's regime is also the basis
        // regime.
        foreach (Regime regime in new[] { preferred, fallback }.Distinct())
        {
            try
            {
                // The probe reads a one-year rate only to test that the curve exists. The curve
                // set signals a missing regime or currency with InvalidOperationException.
                curves.Rate(regime, currency, CurveType.RFR, CurveScenario.Base, 1);
                return regime;
            }
            catch (InvalidOperationException)
            {
                // The curve set has no rate for this regime and currency.
            }
        }

        return null;
    }

    private static MatchingAdjustmentBondResult BondResult(
        string basis, BondData bond, FundamentalSpreadTable table, CurveSet curves, RunModel run, List<string> reportNotes)
    {
        AssetInput asset = bond.Asset;
        AssetResult result = bond.Result;
        List<string> notes = [.. bond.Notes];
        string? portfolio = asset.MaPortfolio;

        // The risk-free curve in the bond's currency: the basis's own, else the run's regime's. A
        // bond in a currency with neither earns no spread.
        Regime regime = basis == "UK" ? Regime.UK : Regime.EUPostReform;
        Regime? curveRegime = CurveRegime(curves, regime, run.Regime, asset.Currency);
        string curveName = curveRegime is Regime used
            ? used != regime
                ? $"the run's {used} basic risk-free curve ({asset.Currency}; no {(basis == "UK" ? "UK" : "EU")} curve in the run)"
                : (basis == "UK" ? "UK" : "EU") + " basic risk-free (" + asset.Currency + ")"
            : string.Empty;

        // The spread over the risk-free rate: the constant spread over the risk-free spot curve
        // at which the bond's cash flows discount to its market value.
        double? spreadBp = null;
        double spreadDuration = 0;
        double term = 0;
        // The spread is solved before the eligibility checks so that the duration and term are
        // filled in even for rows that are then excluded, for example on the EU highly predictable
        // rule or for a missing fundamental spread.
        if (bond.NotEligible is null && curveRegime is Regime r)
        {
            // Terms are floored at 1e-4 years so the curve is never read at zero or at a negative
            // time.
            double Rate(double t) => curves.Rate(r, asset.Currency, CurveType.RFR, CurveScenario.Base, Math.Max(1e-4, t));
            (double spread, double duration, double weighted)? solved = SolveSpread(bond.Flows, Rate, result.LocalBaseValue);
            if (solved is not null)
            {
                (double spread, double duration, double weighted) = solved.Value;
                spreadBp = spread * 10000;
                spreadDuration = duration;
                term = weighted;
            }
        }

        // Why the bond does not count.
        if (bond.NotEligible is not null)
        {
            return Result(status: "Not eligible", included: false, note: bond.NotEligible);
        }

        if (curveRegime is null)
        {
            // This note goes into the report's shared notes once per bond and basis. The final
            // Distinct leaves one copy.
            reportNotes.Add($"The run has no {asset.Currency} basic risk-free curve, so {asset.Currency} bonds have no spread.");
            return Result(status: "No spread", included: false, note: $"No {asset.Currency} basic risk-free curve in the run.");
        }

        if (spreadBp is null)
        {
            return Result(status: "No spread", included: false,
                note: "The spread over the risk-free curve could not be found from the cash flows and the market value.");
        }

        // Highly predictable cash flows count only on the UK basis; the EU rules need fixed cash flows.
        if (basis == "EU" && asset.MaHighlyPredictable)
        {
            return Result(status: "Not eligible", included: false,
                note: "Highly predictable cash flows: not eligible under the EU rules, which need fixed cash flows.");
        }

        // The fundamental spread by sector, CQS and term: the UK table at the notch, the EU table
        // by CQS.
        int cqs = bond.Cqs!.Value;
        (FundamentalSpreadPoint? point, string notch) = basis == "UK"
            ? table.NotchedLookup(basis, asset.Currency, bond.Sector, cqs, bond.NotchScore, term)
            : (table.Lookup(basis, asset.Currency, bond.Sector, cqs, term), string.Empty);
        if (point is null)
        {
            return Result(status: "No fundamental spread", included: false,
                note: $"The {basis} table has no fundamental spread for {asset.Currency} {bond.Sector} CQS {cqs}.");
        }

        double fundamental = point.FundamentalSpreadBp;

        // On the UK basis, a highly predictable asset's fundamental spread gets the asset's
        // addition for the cash-flow uncertainty.
        double addition = 0;
        if (basis == "UK" && asset.MaHighlyPredictable)
        {
            if (asset.MaHpcfAdditionBp is double assetted)
            {
                addition = assetted;
            }
            else
            {
                notes.Add("Highly predictable, but no MA_HpcfAdditionBp: no addition to the fundamental spread for the cash-flow uncertainty.");
            }
        }

        double tableFundamental = fundamental + addition;
        double ma = spreadBp.Value - tableFundamental;

        // On the EU basis, the CQS 4–6 cap: the MA may not exceed that of a CQS 3 bond of the same
        // term and sector, its long-term average spread less its fundamental spread – applied as
        // a cap, not reflected as a lower CQS.
        double? capBp = null;
        bool capApplied = false;
        // The cap is looked up at CQS 3 for the same basis, currency, sector and term as the bond.
        // If no CQS 3 long-term average spread exists, a note is added and the MA is left
        // uncapped.
        if (basis == "EU" && cqs >= 4
            && table.Lookup(basis, asset.Currency, bond.Sector, 3, term) is FundamentalSpreadPoint cqs3
            && cqs3.LongTermAverageSpreadBp is double ltas3)
        {
            // A CQS 3 long-term average spread below its fundamental spread would give a negative
            // cap. It is floored at zero, so the cap never makes the MA negative by itself.
            capBp = Math.Max(0, ltas3 - cqs3.FundamentalSpreadBp);
            if (ma > capBp.Value)
            {
                ma = capBp.Value;
                // The fundamental spread is restated so that spread less fundamental spread still
                // equals the capped MA. For example, a spread of 300 bp with a cap of 120 bp
                // reports a fundamental spread of 180 bp.
                tableFundamental = spreadBp.Value - ma;
                capApplied = true;
                notes.Add("Sub-investment grade: the MA spread is limited to that of a CQS 3 bond of the same term "
                    + "and sector (Art 77c(1)(c)).");
            }
        }
        else if (basis == "EU" && cqs >= 4)
        {
            notes.Add("No CQS 3 long-term average spread for the sub-investment-grade cap; the cap is not applied.");
        }

        // A bond that passes every check still counts towards a portfolio only when it is assigned
        // to one.
        string status = string.IsNullOrWhiteSpace(portfolio) ? "Not in an MA portfolio" : "Included";

        return Result(status: status, included: !string.IsNullOrWhiteSpace(portfolio),
            point: point, notch: notch,
            tableFs: fundamental, addition: addition, fs: tableFundamental, capBp: capBp, capApplied: capApplied, ma: ma);

        MatchingAdjustmentBondResult Result(string status, bool included, string? note = null,
            FundamentalSpreadPoint? point = null, string notch = "",
            double? tableFs = null, double addition = 0, double? fs = null,
            double? capBp = null, bool capApplied = false, double? ma = null)
        {
            if (!string.IsNullOrWhiteSpace(note))
            {
                // The reason the bond does not count is put first, ahead of the notes the bond
                // carries.
                notes.Insert(0, note);
            }

            return new MatchingAdjustmentBondResult
            {
                Basis = basis,
                AssetId = asset.Id,
                Name = string.IsNullOrWhiteSpace(asset.Name) ? asset.Id : asset.Name,
                AssetClass = asset.AssetClass,
                Portfolio = portfolio,
                Currency = asset.Currency,
                Sector = bond.Sector,
                SectorSource = bond.SectorSource,
                Rating = bond.Rating,
                RatingSource = bond.RatingSource,
                Cqs = bond.Cqs,
                HighlyPredictable = asset.MaHighlyPredictable,
                MarketValue = result.BaseValue,
                LocalMarketValue = result.LocalBaseValue,
                SpreadDuration = spreadDuration,
                TermYears = term,
                SpreadBp = spreadBp,
                RiskFreeCurve = curveName,
                ProbabilityOfDefaultBp = point?.ProbabilityOfDefaultBp,
                CostOfDowngradeBp = point?.CostOfDowngradeBp,
                LongTermAverageSpreadBp = point?.LongTermAverageSpreadBp,
                FloorBp = point?.FloorBp,
                FloorBinds = point?.FloorBinds ?? false,
                NotchAdjustment = notch,
                TableFundamentalSpreadBp = tableFs,
                HpcfAdditionBp = addition,
                FundamentalSpreadBp = fs,
                CapBp = capBp,
                CapApplied = capApplied,
                MaSpreadBp = ma,
                Included = included,
                Status = status,
                Note = string.Join(" ", notes.Distinct())
            };
        }
    }

    /// <summary>
    /// The constant spread (annually compounded) over the given risk-free rates at which the
    /// cash flows discount to <paramref name="value"/>, found by bisection, with the spread
    /// duration and the value-weighted term at that spread; null when there is none.
    /// </summary>
    public static (double Spread, double Duration, double WeightedTerm)? SolveSpread(
        IReadOnlyList<(double T, double Amount)> flows, Func<double, double> rate, double value)
    {
        if (flows.Count == 0 || !(value > 0))
        {
            return null;
        }

        // Each term's risk-free rate is read once here. Otherwise every bisection step would read
        // the curve again.
        double[] rates = flows.Select(f => rate(f.T)).ToArray();
        double PresentValueAt(double s)
        {
            double pv = 0;
            for (int i = 0; i < flows.Count; i++)
            {
                pv += flows[i].Amount / Math.Pow(1 + rates[i] + s, flows[i].T);
            }

            return pv;
        }

        // The spread is searched between -50% and 100%; a value outside what that range spans
        // has no spread.
        double low = -0.5, high = 1.0;
        // The present value is highest at the low end and lowest at the high end of the range. The
        // target has to lie between them for bisection to converge. Callers only pass flows with
        // no negative amount, which keeps the present value monotonic in the spread.
        if (PresentValueAt(low) < value || PresentValueAt(high) > value)
        {
            return null;
        }

        // The loop stops at 200 halvings or at a 1e-12 bracket, whichever comes first. A bracket
        // of width 1.5 reaches 1e-12 after about 41 halvings.
        for (int i = 0; i < 200 && high - low > 1e-12; i++)
        {
            double mid = (low + high) / 2;
            // The present value falls as the spread rises. So a value still above the target means
            // the spread is too low, and the lower bound moves up.
            if (PresentValueAt(mid) > value)
            {
                low = mid;
            }
            else
            {
                high = mid;
            }
        }

        double spread = (low + high) / 2;
        // The spread duration and the value-weighted term at the solved spread.
        double pv = 0, durationNumerator = 0, weightedNumerator = 0;
        for (int i = 0; i < flows.Count; i++)
        {
            double factor = Math.Pow(1 + rates[i] + spread, -flows[i].T);
            double contribution = flows[i].Amount * factor;
            pv += contribution;
            weightedNumerator += flows[i].T * contribution;
            // Dividing by (1 + r + s) makes this the derivative-based (modified) duration with
            // respect to the spread, not the Macaulay term. For example, at t = 10 with r + s =
            // 5%, the flow is weighted 10 / 1.05 ≈ 9.52.
            durationNumerator += flows[i].T * contribution / (1 + rates[i] + spread);
        }

        // A non-positive present value at the solved spread gives no result, so the duration and
        // term never divide by zero.
        return !(pv <= 0) ? (spread, durationNumerator / pv, weightedNumerator / pv) : null;
    }

    /// <summary>The single rate at which the flows' present value is <paramref name="value"/>.</summary>
    public static double? SingleRate(IReadOnlyList<(double T, double Amount)> flows, double value) =>
        SolveSpread(flows, _ => 0, value) is var solved && solved is not null ? solved.Value.Spread : null;

    // ---------------------------------------------------------- the portfolio

    private static MatchingAdjustmentPortfolioResult Portfolio(
        string basis, string name, bool illustration,
        List<MatchingAdjustmentBondResult> assets,
        List<LiabilityInput> liabilities,
        RunModel run, CurveSet curves, double cap,
        Func<LiabilityInput, IReadOnlyList<Cashflow>> liabilityCashflows,
        Dictionary<string, LiabilityResult> liabilityResults,
        double? spreadStressChangeBp = null)
    {
        List<string> notes = [];
        List<MatchingAdjustmentBondResult> inPortfolio = illustration
            ? assets.Where(a => a.Included || a.Status == "Not in an MA portfolio").ToList()
            : assets.Where(a => a.Portfolio.Equals(name, StringComparison.OrdinalIgnoreCase) && a.Included).ToList();

        // Each bond's MA weighted by its market value times its spread duration.
        List<double> weights = inPortfolio
            .Select(a => Math.Max(0, a.MarketValue) * Math.Max(0, a.SpreadDuration))
            .ToList();
        double weightSum = weights.Sum();
        double? spread = null, fs = null, ma = null, maBeforeCap = null, highlyShare = null;
        bool highlyCapApplied = false;

        if (weightSum > 0)
        {
            // Only rows that pass every check reach here. Such a row always has a spread, a
            // fundamental spread and an MA, so the null-forgiving reads hold.
            spread = inPortfolio.Select((a, i) => weights[i] * a.SpreadBp!.Value).Sum() / weightSum;
            fs = inPortfolio.Select((a, i) => weights[i] * a.FundamentalSpreadBp!.Value).Sum() / weightSum;
            double[] contributions = inPortfolio.Select((a, i) => weights[i] * a.MaSpreadBp!.Value).ToArray();
            double maPlain = contributions.Sum();
            maBeforeCap = maPlain / weightSum;

            // On the UK basis, the benefit from highly predictable assets may be no more than the
            // cap fraction of the whole benefit: when it exceeds that, only the ceiling counts.
            double highlyContribution = inPortfolio.Select((a, i) => a.HighlyPredictable ? contributions[i] : 0).Sum();
            double otherContribution = maPlain - highlyContribution;
            double highlyCapped = highlyContribution;
            if (basis == "UK" && inPortfolio.Any(a => a.HighlyPredictable))
            {
                // When the total benefit is near zero the share is left null instead of dividing
                // by a near-zero total.
                highlyShare = Math.Abs(maPlain) > 1e-12 ? highlyContribution / maPlain : null;   // share of the benefit
                if (highlyContribution > 0)
                {
                    // The ceiling keeps the highly predictable benefit at no more than the cap
                    // fraction of the capped total. If h is that benefit and o the rest, h ≤
                    // cap/(1−cap)·o gives h/(h+o) ≤ cap. For example, with cap 0.1 and o = 900,
                    // the ceiling is 100, and 100 is 10% of 1000. When cap is 1 the ceiling is the
                    // whole benefit, which also keeps the formula from dividing by zero.
                    double ceiling = cap >= 1 ? highlyContribution : Math.Max(0, cap / (1 - cap) * otherContribution);
                    if (highlyContribution > ceiling + 1e-9)
                    {
                        highlyCapped = ceiling;
                        highlyCapApplied = true;
                        notes.Add($"The benefit from highly predictable assets ({highlyShare:P1} of the total) is capped at {cap:P0} of the total.");
                    }
                }
            }

            ma = (otherContribution + highlyCapped) / weightSum;

            if (ma < 0)
            {
                notes.Add("The matching adjustment is negative: the fundamental spreads exceed the spreads.");
            }
        }
        else if (assets.Count > 0)
        {
            notes.Add("No asset counts towards the matching adjustment (see the bonds' status).");
        }
        else if (!illustration)
        {
            notes.Add("No assets are assigned to this portfolio (MA_Portfolio on the Assets tab).");
        }

        // This counts the assigned assets that do not count towards the MA, for whatever reason.
        int unassignedIneligible = assets.Count - inPortfolio.Count;
        if (unassignedIneligible > 0 && !illustration)
        {
            notes.Add($"{unassignedIneligible} assigned asset(s) do not count (not eligible, no spread or no fundamental spread).");
        }

        // The assets' duration: their spread durations weighted by market value.
        double valueSum = inPortfolio.Sum(a => a.MarketValue);
        // With no included value the assets' duration is 0, not a division by zero.
        double duration = valueSum > 0 ? inPortfolio.Sum(a => a.MarketValue * a.SpreadDuration) / valueSum : 0;

        // The liabilities, each on the basis's risk-free curve in its own currency (else the
        // run's), at the risk-free rates and with the portfolio's MA added, converted to the
        // reporting currency. The with-MA values are complete only when there is an MA and every
        // liability could be valued.
        double liabilityValue = 0, withMa = 0, stressedWithMa = 0, weightedTermNum = 0;
        // The with-MA values are complete only when there is an MA. Any liability left out below
        // clears this flag.
        bool completeLiabilityCover = ma.HasValue;
        List<(double PresentValue, double MaBp)> maChargeParts = [];
        Dictionary<double, double> liabilityProfile = [];
        HashSet<string> liabilityCurrencies = liabilities.Select(l => l.Currency).Distinct(StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // This path is taken only when all liabilities share one currency, so the first
        // liability's currency stands for all of them.
        string? singleCurrency = liabilityCurrencies.Count == 1 ? liabilities[0].Currency : null;
        double report = 1;   // the liabilities' exchange rate to the reporting currency when they share one currency
        Regime regime = basis == "UK" ? Regime.UK : Regime.EUPostReform;

        foreach (LiabilityInput liability in liabilities)
        {
            Regime? curveRegime = CurveRegime(curves, regime, run.Regime, liability.Currency);
            if (curveRegime is not Regime r)
            {
                notes.Add($"Liability {liability.Id}: no {liability.Currency} basic risk-free curve; left out.");
                completeLiabilityCover = false;
                continue;
            }

            IReadOnlyList<Cashflow> flows;
            double fxRate;
            try
            {
                flows = liabilityCashflows(liability);
                // A valued liability's positive exchange rate is preferred. Otherwise the rate
                // comes from the run's currency converter.
                fxRate = liabilityResults.TryGetValue(liability.Id, out LiabilityResult? liabilityResult)
                    && liabilityResult.FxRateToBase > 0
                    ? liabilityResult.FxRateToBase
                    : FxConverter.Rate(run, liability.Currency, run.ReportingCurrency);
            }
            catch (Exception exception)
                when (exception is InvalidOperationException or ArgumentException or InvalidDataException
                    or KeyNotFoundException)
            {
                notes.Add($"Liability {liability.Id}: no valuation cash flows or exchange rate "
                    + $"({exception.Message.TrimEnd('.')}); left out.");
                completeLiabilityCover = false;
                continue;
            }

            if (singleCurrency is not null)
            {
                // With one currency every liability has the same exchange rate, so the last one
                // read serves as the rate for the whole profile.
                report = fxRate;
            }

            double pv = 0, pvWithMa = 0, stressedPvWithMa = 0, weightedNum = 0;
            foreach (Cashflow f in flows.Where(f => f.TimeYears > 0 && double.IsFinite(f.Amount)))
            {
                double base0 = curves.Rate(r, liability.Currency, CurveType.RFR, CurveScenario.Base, Math.Max(1e-4, f.TimeYears));
                double contribution = f.Amount / Math.Pow(1 + base0, f.TimeYears);
                pv += contribution;
                weightedNum += f.TimeYears * contribution / (1 + base0);
                if (ma is double m)
                {
                    pvWithMa += f.Amount / Math.Pow(1 + base0 + m / 10000.0, f.TimeYears);
                    stressedPvWithMa += f.Amount
                        / Math.Pow(1 + base0 + (m + (spreadStressChangeBp ?? 0)) / 10000.0, f.TimeYears);
                }

                // Cash flows at exactly the same time are summed across liabilities. Times that
                // differ even slightly stay as separate points.
                liabilityProfile[f.TimeYears] = liabilityProfile.GetValueOrDefault(f.TimeYears) + f.Amount;
            }

            // Each liability's values are converted by its own exchange rate before the totals are
            // summed across currencies.
            liabilityValue += pv * fxRate;
            withMa += pvWithMa * fxRate;
            stressedWithMa += stressedPvWithMa * fxRate;
            weightedTermNum += weightedNum * fxRate;
            if (liability.MatchingAdjustmentBp is double supplied)
            {
                maChargeParts.Add((pv * fxRate, supplied));
            }
        }

        // The liabilities' own MA, weighted by the size of their values.
        double? suppliedMaBp = maChargeParts.Count > 0 && maChargeParts.Sum(part => Math.Abs(part.PresentValue)) > 0
            ? maChargeParts.Sum(part => Math.Abs(part.PresentValue) * part.MaBp)
                / maChargeParts.Sum(part => Math.Abs(part.PresentValue))
            : null;

        // The illustration portfolio has no liabilities: the MA needs cash flows it does not have.
        bool hasLiabilities = liabilities.Count > 0 && Math.Abs(liabilityValue) > 1e-9;
        if (!illustration && liabilities.Count == 0)
        {
            notes.Add("No liabilities are assigned to this portfolio (MA_Portfolio on the Liabilities tab).");
        }

        // The single-rate check: the rate at which the liabilities' cash flows give the assets'
        // value less the rate at which they give the liabilities' value, less the fundamental
        // spread. The bond-level MA and the single-rate check are the same up to the effect of not
        // exactly matching the cash flows, so a large divergence is flagged for attention.
        double? singleRateCheck = null;
        if (hasLiabilities && singleCurrency is not null && valueSum > 0 && fs is double fundamental && report > 0)
        {
            List<(double T, double Amount)> profile = liabilityProfile
                .OrderBy(kv => kv.Key)
                .Select(kv => (T: kv.Key, Amount: kv.Value))
                .ToList();
            if (profile.All(f => f.Amount >= 0)
                && SingleRate(profile, liabilityValue / report) is double liabilityRate
                && SingleRate(profile, valueSum / report) is double assetRate)
            {
                // The asset rate is the rate at which the liability cash flows are worth the
                // assets' whole value. A larger asset value gives a lower rate, so surplus assets
                // pull this check down.
                singleRateCheck = (assetRate - liabilityRate) * 10000 - fundamental;
            }
        }
        else if (hasLiabilities && singleCurrency is null)
        {
            notes.Add("The liabilities are in more than one currency, so there is no single-rate check.");
        }

        if (singleRateCheck is double check && ma is double portfolioMa && Math.Abs(check - portfolioMa) > 25)
        {
            notes.Add($"The single-rate check ({check:0} bp) differs from the MA ({portfolioMa:0} bp) by more than 25 bp: "
                + "the assigned assets' cash flows do not match the liabilities' (the rules' formula uses the assets' whole value, "
                + "so assets beyond what the liabilities need lower it, and too few raise it).");
        }

        // The asset cover is given only when every liability was valued with the MA and that value
        // is positive. Otherwise the ratio would compare the assets with only part of the
        // liabilities.
        double? assetCover = hasLiabilities && completeLiabilityCover && withMa > 0 ? valueSum / withMa : null;

        // The liability duration is in the same modified form as the assets' spread durations, so
        // the two can be compared directly in years.
        if (hasLiabilities && Math.Abs(duration - weightedTermNum / liabilityValue) > 3)
        {
            notes.Add("The assets' and liabilities' durations differ by more than 3 years: check the cash-flow matching.");
        }

        bool withMaAvailable = hasLiabilities && completeLiabilityCover;

        return new MatchingAdjustmentPortfolioResult
        {
            Basis = basis,
            Portfolio = name,
            IsIllustration = illustration,
            LiabilityCount = liabilities.Count,
            AssetCount = assets.Count,
            IncludedAssetCount = inPortfolio.Count,
            IncludedAssetValue = valueSum,
            BestEstimateAtRiskFree = liabilityValue,
            BestEstimateWithMa = withMaAvailable ? withMa : null,
            MaBenefit = withMaAvailable ? liabilityValue - withMa : null,
            AssetCover = assetCover,
            LiabilityDuration = hasLiabilities ? weightedTermNum / liabilityValue : 0,
            AssetDuration = duration,
            WeightedSpreadBp = spread,
            WeightedFundamentalSpreadBp = fs,
            MaBeforeCapBp = maBeforeCap,
            HighlyPredictableShare = highlyShare,
            HighlyPredictableCapApplied = highlyCapApplied,
            MaBp = ma,
            SuppliedMaBp = suppliedMaBp,
            SingleRateCheckBp = singleRateCheck,
            Notes = notes,
            SpreadStressMaChangeBp = spreadStressChangeBp,
            BestEstimateWithMaInSpreadStress = spreadStressChangeBp is not null && withMaAvailable ? stressedWithMa : null,
            SpreadStressOffset = spreadStressChangeBp is not null && withMaAvailable ? withMa - stressedWithMa : null
        };
    }
}
