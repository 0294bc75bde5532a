/*
 * Builds the SST model's input objects and runs the standard model for one entity, then turns its
 * results into reconciliation text, status text and component rows. PrepareLiabilities values each
 * liability on the per-currency continuous curves, discounting bucketed yearly cash flows in
 * arrays indexed 1–50 with slot 0 unused. It pools those cash flows by cash-flow type and row
 * currency, and hands ceded parts to the one-factor credit model as reinsurance positions.
 * ResolveBranch reads the profiles that PrepareLiabilities collects, so its inferred branch
 * depends on liabilities having been prepared first. RunStandardModel fills the result that V
 * reads, and Finish turns the summary figures into reconciliation notes, status and components.
 */
using System.Diagnostics;
using System.Globalization;

using MimeNo.Engine.Canada;
using MimeNo.Engine.Switzerland.Toolkit;
using MimeNo.Models;

namespace MimeNo.Engine.Switzerland;

internal sealed partial class SstCalculation
{
    /// <summary>
    /// Discount factor e^(−τ·r), with the rate looked up at τ clamped to 1–50, so horizons past 50
    /// reuse the year-50 rate. Example: τ = 3 with r = 0.01 gives e^(−0.03) ≈ 0.9704; τ = 0 gives 1
    /// whatever the rate.
    /// </summary>
    private double ModelDf(string rowCurrency, int tau) =>
        Math.Exp(-tau * this._continuous[rowCurrency][Math.Clamp(tau, 1, 50)]);

    /// <summary>
    /// Publishes the same curves in two layouts: one row per currency and year
    /// ("initialInterestRate"), and one row per currency with columns Y1…Y50
    /// ("initialInterestRate1").
    /// </summary>
    private void WriteCurvesAndFx()
    {
        List<SstRow> cellRows = [];
        List<SstRow> bucketRows = [];
        // Row numbers start at 7 for every table written here. Bucket rows count currencies, while
        // cell rows count every year of every currency.
        int rn = 7;
        foreach (string ccy in SstItemCatalog.Currencies)
        {
            SstRow bucket = new() { RowNumber = rn++ };
            bucket["currency"] = ccy;
            for (int t = 1; t <= 50; t++)
            {
                // Numbered from the running list size, so the second currency's year 1 cell gets
                // row 7 + 50 = 57.
                SstRow cell = new() { RowNumber = 7 + cellRows.Count };
                cell["currency"] = ccy;
                cell["time"] = (double)t;
                cell["value"] = this._continuous[ccy][t];
                cellRows.Add(cell);
                bucket["Y" + t.ToString(CultureInfo.InvariantCulture)] = this._continuous[ccy][t];
            }
            bucketRows.Add(bucket);
        }
        this._model.Objects["initialInterestRate"] = cellRows;
        this._model.Objects["initialInterestRate1"] = bucketRows;
        List<SstRow> fx = [];
        int fn = 7;
        // Only non-CHF currencies get a row, each quoted into CHF; CHF itself needs no pair.
        foreach (string ccy in SstItemCatalog.Currencies.Where(c => c != "CHF"))
        {
            SstRow r = new() { RowNumber = fn++ };
            r["from"] = ccy;
            r["to"] = "CHF";
            r["fx"] = this._fxToChf[ccy];
            fx.Add(r);
        }
        this._model.Objects["initialFX"] = fx;
        this._model.Objects["referenceCurrency"] = this._sst;
        this._model.Objects["companyName"] = this.S.EntityName;
        this._model.Objects["configurationVersionId"] = this._model.Num("configurationVersionId");
    }

    /// <summary>
    /// Cross rate built through CHF as the ratio of the two CHF rates. Example: 0.95 for the
    /// from-currency and 0.88 for the to-currency give about 1.0795; identical currencies give
    /// exactly 1.
    /// </summary>
    private double ModelFx(string from, string to) => this._fxToChf[from] / this._fxToChf[to];

    /// <summary>
    /// JPY rows take their rate currency from USD; every other row currency maps to itself.
    /// </summary>
    private static string RateCurrency(string rowCurrency) => rowCurrency == "JPY" ? "USD" : rowCurrency;

    /// <summary>
    /// An explicit Branch setting wins. Otherwise the branch is inferred from the liability
    /// profiles collected so far, and the source text tells the user how it was chosen.
    /// </summary>
    private void ResolveBranch()
    {
        string inferred = SstItemCatalog.NormalizeBranch(this._inputs.Settings.Branch);
        if (inferred.Length > 0)
        {
            this._branch = inferred;
            this.S.BranchSource = "SST tab, Settings, Branch";
        }
        else
        {
            // Groups liabilities into Life, Health or Non-life and ranks them by summed absolute
            // shared best estimate. Absolute values stop a negative block from offsetting a
            // positive one. OrderByDescending is stable, so on a tie the group met first in
            // _liabilities wins.
            List<(string Branch, double BestEstimate)> ranked = this._liabilities
                .GroupBy(x =>
                    SstItemCatalog.IsLifeBusiness(x.Business) ? "Life" :
                        x.Business == "Health" ? "Health" : "Non-life")
                .Select(g => (g.Key, g.Sum(x => double.Abs(x.SharedBel))))
                .OrderByDescending(x => x.Item2)
                .ToList();
            // With no liabilities at all, the branch falls back to Non-life.
            this._branch = ranked.Count > 0 ? ranked[0].Branch : "Non-life";
            this.S.BranchSource = ranked.Count > 0
                ? "Inferred: the business with the largest best estimate (" + this._branch + ") — set Branch on the SST tab"
                : "No insurance liabilities: Non-life — set Branch on the SST tab";
        }
        this.S.Branch = this._branch;
        // The model receives the branch in the toolkit's own naming, while the summary keeps the
        // normalized name.
        this._model.Objects["selectedBranch"] = SstItemCatalog.ToolBranch(this._branch);
    }

    /// <summary>
    /// Runs the toolkit engine with the configured simulation count, seed and cancellation token,
    /// and records the wall-clock time.
    /// </summary>
    private void RunStandardModel()
    {
        Stopwatch timer = Stopwatch.StartNew();
        SstToolkitEngine engine = new();
        this._result = engine.Calculate(this._model, new SstRunOptions(this._simulations, this._seed), this._ct);
        timer.Stop();
        this.S.RunSeconds = timer.Elapsed.TotalSeconds;
        // Warnings are deduplicated by message text, keeping the first of each, and capped at 25.
        // Repeated per-simulation warnings therefore appear once and cannot flood the checks list;
        // they are reported at Information level.
        foreach (SstDiagnostic diagnostic in this._result.Diagnostics
                     .Where(d => d.Severity == SstSeverity.Warning)
                     .GroupBy(d => d.Message)
                     .Select(g => g.First())
                     .Take(25))
        {
            this.Issue("Information", "Standard model", diagnostic.Keyword, diagnostic.Message);
        }
    }

    /// <summary>
    /// Reads a model output, returning 0 when no run has produced a result, when the key is absent,
    /// or when the value is NaN or infinite. A missing figure therefore looks the same as a true
    /// zero to callers.
    /// </summary>
    private double V(string key) =>
        this._result is not null &&
            this._result.Values.TryGetValue(key, out double value) &&
            double.IsFinite(value)
                ? value
                : 0.0;

    private void Finish()
    {
        this.S.ExpectedTargetCapital = this._inputs.Item("ExpectedTargetCapital");
        this.S.ExpectedRtk = this._inputs.Item("ExpectedRtk");
        this.S.ExpectedSstRatio = this._inputs.Item("ExpectedSstRatio");
        List<string> reconciliation = [];
        const double tol = 0.02;
        // Target capital passes if the gap is at most max(1, 2% of |expected|). Example: expected
        // 100,000 allows a gap of 2,000; expected 30 allows 1.
        if (this.S.ExpectedTargetCapital is double expectedTargetCapital)
        {
            reconciliation.Add(
                double.Abs(this.S.TargetCapital - expectedTargetCapital) <= double.Max(1.0, tol * double.Abs(expectedTargetCapital))
                    ? "Target capital within 2%"
                    : $"Target capital differs by {this.S.TargetCapital - expectedTargetCapital:N0}");
        }
        // RTK is held to a much tighter relative tolerance of 1e-6, with the same floor of 1.
        // Example: expected 5,000,000 allows a gap of 5.
        if (this.S.ExpectedRtk is double expectedRtk)
        {
            reconciliation.Add(
                double.Abs(this.S.Rtk - expectedRtk) <= double.Max(1.0, 1E-06 * double.Abs(expectedRtk))
                    ? "RTK agrees"
                    : $"RTK differs by {this.S.Rtk - expectedRtk:N0}");
        }
        // Checked only when both ratios exist. The 0.02 is an absolute gap between two ratios,
        // which reads as 2 percentage points when ratios are fractions.
        if (this.S.ExpectedSstRatio is double expectedRatio && this.S.SstRatio is double sstRatio)
        {
            reconciliation.Add(
                double.Abs(sstRatio - expectedRatio) <= 0.02
                    ? "SST ratio within 2 points"
                    : $"SST ratio differs by {sstRatio - expectedRatio:P1}");
        }
        // The simulation caveat is appended whenever any comparison was made, since target capital
        // comes from a sampled expected shortfall.
        this.S.ReconciliationStatus = reconciliation.Count == 0
            ? "No reported figures supplied"
            : string.Join("; ", reconciliation) +
                " (simulation results: the expected shortfall varies with the simulation count and the random numbers).";
        // Overrides in the factor book that no factor lookup consumed are reported, because a
        // mistyped key silently falls back to the default.
        foreach (string key in this._book.UnusedOverrides)
        {
            this.Issue("Information", "Factor overrides", key, "Factor override '" + key + "' is not used by this run (check the key).");
        }
        foreach (string key in this._book.UsedWithoutReason)
        {
            this.Issue("Information", "Factor overrides", key, CanadaFactorBook.NoReasonMessage(key));
        }
        // Components are built before the status check below, so the component rows exist even
        // when the status is downgraded.
        this.BuildComponents();
        // Any coverage warning downgrades a Complete run to Partial. Other statuses, such as a
        // failure, are left untouched, and for them the status text keeps whatever was set
        // earlier.
        if (this.S.Status == CanadaCalculationStatus.Complete && this._out.CoverageIssues.Any(x => x.Severity == "Warning"))
        {
            this.S.Status = CanadaCalculationStatus.Partial;
        }
        this.S.StatusText = this.S.Status switch
        {
            CanadaCalculationStatus.Complete =>
                $"Swiss SST calculated ({this._branch.ToLowerInvariant()}, {this._simulations:N0} simulations): target capital {this.S.TargetCapital:N0}, RTK {this.S.Rtk:N0}, SST ratio {this.S.SstRatioDisplay}.",
            CanadaCalculationStatus.Partial =>
                $"Swiss SST calculated with coverage notes (see Checks): target capital {this.S.TargetCapital:N0}, RTK {this.S.Rtk:N0}, SST ratio {this.S.SstRatioDisplay}.",
            _ => this.S.StatusText,
        };
    }

    /// <summary>
    /// Writes the breakdown rows: one per market module except the aggregate "market.all", then
    /// fixed rows for credit, insurance, aggregation, target capital and RTK.
    /// </summary>
    private void BuildComponents()
    {
        foreach (SstModuleResult module in this._out.Modules.Where(x => x.Module == "Market" && x.Key != "market.all"))
        {
            // The component key is the component name with spaces removed, so "Interest rate"
            // becomes "Market.Interestrate".
            this.AddComponent("Market." + module.Component.Replace(" ", string.Empty, StringComparison.Ordinal), "Market risk (expected shortfall 1%)", module.Component, module.ExpectedShortfall, module.Note);
        }
        this.AddComponent("MarketRisk", "Market risk (expected shortfall 1%)", "Market risk", this.S.MarketRisk, "Instruments and immaterial participations, comonotone (Marktrisiko §3)");
        this.AddComponent("CreditDefault", "Credit risk", "One-factor model — default", this.S.CreditDefault, "Centred default losses (Kreditrisiko §2.2)");
        this.AddComponent("CreditMigration", "Credit risk", "One-factor model — migration", this.S.CreditMigration, "Centred migration losses");
        this.AddComponent("CreditOneFactor", "Credit risk", "One-factor model", this.S.CreditOneFactor, "");
        this.AddComponent("CreditBaselRest", "Credit risk", "Basel III — other positions", this.S.CreditBaselRest, "8% of the risk-weighted exposure as a centred normal");
        this.AddComponent("MortgageCapital", "Credit risk", "Basel III — mortgages", this.S.MortgageCapital, "8% of the risk-weighted mortgages (deterministic)");
        this.AddComponent("CreditRisk", "Credit risk", "Credit risk", this.S.CreditRisk, "One-factor and Basel parts at 95% (Kreditrisiko §2.9)");
        this.AddComponent("LifeRisk", "Insurance risk", "Life", this.S.LifeRisk, "Nine factors, Leben Table 1 correlation");
        this.AddComponent("NonLifeRisk", "Insurance risk", "Non-life", this.S.NonLifeRisk, this.S.NonLifeMode);
        this.AddComponent("HealthRisk", "Insurance risk", "Health", this.S.HealthRisk, "EK and KTG with their scenarios");
        this.AddComponent("InsuranceRisk", "Insurance risk", "Insurance risk", this.S.InsuranceRisk, "Life + non-life + health, after the rank reordering");
        this.AddComponent("MarketInsuranceCredit", "Target capital", "Market, insurance and credit risk", this.S.MarketInsuranceCredit, "Rank reordering with the aggregation matrix (Aggregation §4.1)");
        this.AddComponent("Diversification", "Target capital", "Diversification", this.S.Diversification, "ES(all) − ES(market) − ES(insurance) − ES(credit)");
        this.AddComponent("ScenarioImpact", "Target capital", "Scenario impact", this.S.ScenarioImpact, "Scenarios aggregated with their probabilities (Aggregation §5)");
        // Deductions are negated here so that each row reads as a signed contribution to its
        // section total. The same applies to the expected results, the cost of capital,
        // liabilities and the MVM.
        this.AddComponent("ExpectedFinancialResult", "Target capital", "Less: expected financial result", -this.S.ExpectedFinancialResult, "γ × Σ excess return × exposure (Marktrisiko §4.2)");
        this.AddComponent("ExpectedInsuranceResult", "Target capital", "Less: expected insurance result", -this.S.ExpectedInsuranceResult, "");
        this.AddComponent("AdditionalEffects", "Target capital", "Additional effects", this.S.AdditionalEffects, "RTK going concern − run-off + other effects");
        this.AddComponent("CostOfCapital", "Target capital", "Less: cost of capital of the current year (in the MVM)", -this.S.CostOfCapitalCurrentYear, this.S.CostOfCapitalSource);
        this.AddComponent("ValueRak", "Target capital", "Risk-absorbing capital maturing within 12 months", this.S.ValueRak, "ValueRak on the SST tab");
        this.AddComponent("TargetCapital", "Target capital", "Target capital", this.S.TargetCapital, $"ES at 1% of ΔRTK, {this._simulations:N0} simulations, seed {this._seed}");
        this.AddComponent("AssetsTotal", "Risk-bearing capital", "Assets (market-consistent)", this.S.AssetsTotal, "");
        this.AddComponent("LiabilitiesBeforeMvm", "Risk-bearing capital", "Liabilities before the MVM", -this.S.LiabilitiesBeforeMvm, "");
        this.AddComponent("Mvm", "Risk-bearing capital", "Market value margin", -this.S.Mvm, $"Life {this.S.MvmLife:N0}, non-life {this.S.MvmNonLife:N0}, health {this.S.MvmHealth:N0}, non-hedgeable market {this.S.MvmNonHedgeableMarket:N0} and the current-year cost of capital {this.S.CostOfCapitalCurrentYear:N0}");
        this.AddComponent("RtkMarketConsistent", "Risk-bearing capital", "Market-consistent net assets", this.S.RtkMarketConsistent, "");
        this.AddComponent("Deductions", "Risk-bearing capital", "Deductions", this.S.Deductions, "");
        this.AddComponent("Tier1RacCore", "Risk-bearing capital", "Risk-absorbing capital in the core capital", this.S.Tier1RacCore, "");
        this.AddComponent("SupplementaryCapital", "Risk-bearing capital", "Supplementary capital", this.S.SupplementaryCapital, "");
        this.AddComponent("Rtk", "Risk-bearing capital", "Risk-bearing capital (RTK)", this.S.Rtk, "");
    }

    /// <summary>
    /// Pools a position's yearly cash flows into the (type, row currency) total, creating a zeroed
    /// 51-slot array on first use. The array must have at least 51 entries, since years 1–50 are
    /// read.
    /// </summary>
    private void AddLiabilityCashflows(Position p, string type, string rowCurrency, double[] cf)
    {
        if (!this._liabilityCf.TryGetValue((type, rowCurrency), out double[]? total))
        {
            total = new double[51];
            this._liabilityCf[(type, rowCurrency)] = total;
        }
        for (int t = 1; t <= 50; t++)
        {
            // Only non-zero years are added, so each (currency, year) member list records just the
            // positions that actually pay in that year, together with their amounts.
            if (cf[t] != 0.0)
            {
                total[t] += cf[t];
                if (!this._liabilityMembers.TryGetValue((rowCurrency, t), out List<(Position, double)>? members))
                {
                    members = [];
                    this._liabilityMembers[(rowCurrency, t)] = members;
                }
                members.Add((p, cf[t]));
            }
        }
    }

    /// <summary>
    /// Values every liability in the run, fills _liabilities and the output rows, and adds the
    /// optional health cash-flow profile from the SST tab.
    /// </summary>
    private void PrepareLiabilities()
    {
        // Shared results are indexed by id. A liability with no shared row gets a shared best
        // estimate of 0, which still counts towards _sharedProvisions.
        Dictionary<string, LiabilityResult> byId = MimeNo.Engine.Canada.CanadaCommon.ById(this._shared.Liabilities, x => x.Id);
        foreach (LiabilityInput item in this._run.Liabilities)
        {
            this._ct.ThrowIfCancellationRequested();
            this._liabilityLines.TryGetValue(item.Id, out SstLiabilityLineInput? userLine);
            (string business, string source) = SstClassifier.Business(item, userLine);
            double shared = byId.TryGetValue(item.Id, out LiabilityResult? row) ? row.BaseBel : 0.0;
            this._sharedProvisions += shared;
            string rowCurrency = SstFactors.RowCurrency(item.Currency);
            // Proportional ceded share, applied uniformly to every year's cash flow below.
            double ceded = ReinsuranceAsset.Share(item.InsuranceTerms);
            SstLiabilityResult lr = new()
            {
                LiabilityId = item.Id,
                Name = item.Name,
                LiabilityClass = item.LiabilityClass,
                Business = business,
                BusinessSource = source,
                Currency = item.Currency,
                RowCurrency = rowCurrency,
                SharedBestEstimate = shared,
                CededShare = ceded,
            };
            if (business == "Non-life")
            {
                lr.Line = SstClassifier.NonLifeLine(item, userLine).Line;
            }
            Position position = this.NewPosition("Liability", item.Id);
            double[] netCf = new double[51];
            double[] cededCf = new double[51];
            double[] netNominal = new double[51];
            double[] grossNominal = new double[51];
            double netPv;
            double cededPv;
            // Unit-linked blocks skip cash-flow valuation entirely: no cash flows are pooled and
            // no reinsurance position is created, whatever the ceded share.
            if (business == "Life — unit-linked")
            {
                // A unit-linked SST model does not value reserves by discounting: the technical provisions equal the
                // market value of the units and are matched by the backing assets, so the liability is taken at its
                // shared value and all of the market risk sits on the asset side (Leben §6.2.2).
                this._unitLinked += Mio(shared);
                lr.SstBestEstimate = shared;
                lr.CoverageNote = "Unit-linked: the provisions are matched by the backing assets (outside the market model, Leben §6.2.2); the insurance component is shocked in the life model.";
                this._liabilities.Add(new LiabilityProfile
                {
                    Input = item,
                    Row = lr,
                    Position = position,
                    Business = business,
                    RowCurrency = rowCurrency,
                    SharedBel = shared,
                });
            }
            else
            {
                List<Cashflow> cashflows;
                try
                {
                    // If the cash flows cannot be read, the liability keeps an empty schedule. Its
                    // present values are then 0 and its row is marked Partial, and the run
                    // continues rather than stopping.
                    cashflows = SolvencyCalculationEngine.BaseLiabilityCashflows(this._run, item);
                }
                catch (Exception ex) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(ex))
                {
                    cashflows = [];
                    this.Issue(
                        "Warning",
                        "Liabilities",
                        item.Id,
                        item.Id + ": the valuation cash flows could not be read (" + ex.Message +
                            "); the block is not in the insurance cash flows.");
                    lr.Status = "Partial";
                }
                // fxRow turns an amount in the input currency into the row currency and scales it
                // to millions, while fxSst does the same into the SST currency. For an item
                // already in its row currency, fxRow is just 1/1,000,000.
                double fxRow = this.RepPer(item.Currency) / this.RepPer(rowCurrency) / 1_000_000.0;
                double fxSst = this.RepPer(item.Currency) / this._repPerSst / 1_000_000.0;
                double[] netBy = Bucket(rowCurrency, cashflows.Select(x => (x.TimeYears, x.Amount * fxRow)));
                for (int t = 1; t <= 50; t++)
                {
                    // Net and ceded parts always add back to the bucketed gross amount. Example:
                    // with 30% ceded, a year's 10 splits into 7 net and 3 ceded.
                    netCf[t] = netBy[t] * (1.0 - ceded);
                    cededCf[t] = netBy[t] * ceded;
                }
                // Ungrouped nominal profile: it follows the input currency rather than the grouped CCY_Row.
                foreach (Cashflow cf in cashflows)
                {
                    // A time is mapped to the year that ends at or after it: 2.3 goes to year 3, 0
                    // or a negative time goes to year 1, and 73 goes to year 50. The 1e-09 floor
                    // keeps the ceiling of a non-positive time from giving year 0.
                    int year = Math.Clamp((int)Math.Ceiling(Math.Max(cf.TimeYears, 1E-09)), 1, 50);
                    grossNominal[year] += cf.Amount * fxSst;
                    netNominal[year] += cf.Amount * fxSst * (1.0 - ceded);
                }
                // Only the net flows enter the pooled insurance cash flows; the ceded part is
                // modelled separately as a reinsurance credit exposure.
                this.AddLiabilityCashflows(position, SstItemCatalog.CashflowType(business), rowCurrency, netCf);
                // Both present values are taken on the row-currency curve and then converted into
                // the SST currency, so they can be summed across liabilities.
                netPv = this.PresentValue(rowCurrency, netCf) * this.ModelFx(rowCurrency, this._sst);
                cededPv = this.PresentValue(rowCurrency, cededCf) * this.ModelFx(rowCurrency, this._sst);
                this._provisionsNet += netPv;
                this._provisionsCeded += cededPv;
                // The reported SST best estimate is gross of reinsurance, being net plus ceded.
                lr.SstBestEstimate = this.Rep(netPv + cededPv);
                lr.CoverageNote = $"Insurance cash flows ({SstItemCatalog.CashflowType(business)}, {rowCurrency}{(rowCurrency != item.Currency ? " row for " + item.Currency : string.Empty)}), net of the proportional reinsurance" + (ceded > 0.0 ? $" ({ceded:P0} ceded)" : string.Empty) + ", bucketed to years 1–50 and valued on the FINMA curve.";
                LiabilityProfile profile = new()
                {
                    Input = item,
                    Row = lr,
                    Position = position,
                    Business = business,
                    RowCurrency = rowCurrency,
                    SharedBel = shared,
                    Ceded = ceded,
                    NetCf = netCf,
                    CededCf = cededCf,
                    NominalNet = netNominal,
                    NominalGross = grossNominal,
                    NetPv = netPv,
                    CededPv = cededPv,
                };
                this._liabilities.Add(profile);
                // A credit exposure is created only when something is ceded and the ceded value is
                // positive.
                if (ceded > 0.0 && cededPv > 0.0)
                {
                    this.ReinsuranceRecoverable(profile, userLine);
                }
            }
            this._out.Liabilities.Add(lr);
        }
        SstProfileInput? healthProfile = this._inputs.Profiles.FirstOrDefault(x =>
            SstItemCatalog.NormalizeProfileName(x.Name) == "HealthCashflows");
        // The health profile is used only when at least one value is non-zero. Its values are in
        // the SST currency and start at year 1, so Values[0] becomes year 1; a profile shorter
        // than 50 leaves the later years at 0.
        if (healthProfile is not null && healthProfile.Values.Any(v => v != 0))
        {
            Position health = this.NewPosition("Health cash flows", "SST tab");
            double[] cf = new double[51];
            for (int t = 1; t <= 50 && t - 1 < healthProfile.Values.Length; t++)
            {
                cf[t] = Mio(healthProfile.Values[t - 1]);
            }
            this.AddLiabilityCashflows(health, "Kranken", this._sst, cf);
            double pv = this.PresentValue(this._sst, cf);
            this._provisionsNet += pv;
            // Its present value is added both to the net provisions and to the Health entry of
            // _beTilde.
            this._beTilde["Health"] = this._beTilde.GetValueOrDefault("Health") + pv;
        }
    }

    /// <summary>
    /// Registers the ceded cash flows of one liability as a reinsurance position in the one-factor
    /// credit model and appends a note on it to the liability row.
    /// </summary>
    private void ReinsuranceRecoverable(LiabilityProfile profile, SstLiabilityLineInput? line)
    {
        InsuranceLiabilityTermsInput terms = profile.Input.InsuranceTerms ?? new InsuranceLiabilityTermsInput();
        // The counterparty comes from the SST line's reinsurer id, then the liability's
        // reinsurance counterparty, then a name built from the liability id. Liabilities without
        // either input get a separate counterparty each, so their defaults are not pooled.
        string counterparty = !string.IsNullOrWhiteSpace(line?.ReinsurerId)
            ? line.ReinsurerId.Trim()
            : !string.IsNullOrWhiteSpace(terms.ReinsuranceCounterparty)
                ? terms.ReinsuranceCounterparty.Trim()
                : "Reinsurer of " + profile.Input.Id;
        // The rating class comes from the SST line if one is given, otherwise from the
        // counterparty's CQS; if neither yields a class above 0, class 4 is used.
        int ratingClass = SstItemCatalog.NormalizeRatingClass(line?.ReinsurerRatingClass);
        if (ratingClass <= 0)
        {
            int fromCqs = SstItemCatalog.RatingClassOfCqs(terms.ReinsuranceCounterpartyCqs);
            ratingClass = fromCqs > 0 ? fromCqs : 4;
        }
        double mv = this.PresentValue(profile.RowCurrency, profile.CededCf);
        double weighted = 0.0;
        double pvSum = 0.0;
        // Discount-weighted mean time of the ceded flows. Example: 10 at year 1 and 10 at year 3,
        // with factors near 1, give 40/20 = 2 years.
        for (int t = 1; t <= 50; t++)
        {
            double pv = profile.CededCf[t] * this.ModelDf(profile.RowCurrency, t);
            pvSum += pv;
            weighted += t * pv;
        }
        Position p = this.NewPosition("Reinsurance", profile.Input.Id);
        this._merton.Add(new MertonPosition
        {
            Position = p,
            Counterparty = counterparty,
            ExposureClass = ratingClass,
            PositionClass = "A.6.1a.best",
            Migration = pvSum > 0.0 && weighted / pvSum > 1.0,
            Currency = profile.RowCurrency,
            MarketValue = mv,
            Cf = profile.CededCf,
        });
        profile.Row.CoverageNote +=
            $" Reinsurance recoverable {this.Rep(mv * this.ModelFx(profile.RowCurrency, this._sst)):N0} in the one-factor model (counterparty {counterparty}, class {ratingClass}, A.6.1a.best, Kreditrisiko §5).";
    }
}
