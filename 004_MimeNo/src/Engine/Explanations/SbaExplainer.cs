/*
 * Builds step-by-step explanations of Bermuda SBA results, both for register line items and for
 * single cells of the stored result objects. Item requests arrive through Explain(kind, id,
 * context) and read the BermudaSbaResultPackage held on the context; cell requests arrive through
 * Explain(row, key, context), which first checks the key against the Cells and OutputCells tables,
 * then gets a section for the row's runtime type through context.GetOrAdd and returns the step
 * tagged with that cell. Each section is assembled on an ExplanationBuilder whose Input, Calc,
 * Sum, Text and NotApplicable calls return step keys; later Calc, Sum and Headline calls take
 * those keys as operands, so each step's key exists only after its own call. Rows that merely wrap
 * or copy SBA results are matched back to package objects by reflection and object identity, then
 * explained as those objects. While Bermuda is switched off in the context, both entry points
 * return null.
 */
using MimeNo.Engine.Bermuda.SbaV1;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Explanations for the SBA perspective: required assets per pool scenario, the projection's
/// funding ledger, asset sales and derivative events.
/// </summary>
public sealed class SbaExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Regime key shared by the item and cell explainers; every builder in this class is created
    /// under it, and RegimeKey exposes it.
    /// </summary>
    private const string Regime = "SBA";
    /// <summary>
    /// Prefix of the cell names a display row uses when it wraps a scenario result in a property
    /// named Result; DisplayRow only unwraps keys that start with it.
    /// </summary>
    private const string ResultPrefix = "Result.";
    /// <summary>
    /// Scenario name matched ordinally in PoolSection to find the base scenario's step among the
    /// pool's scenario steps.
    /// </summary>
    private const string BaseScenario = "SBA_Base";

    /// <summary>
    /// Both explainer interfaces read this key; it equals the Regime constant, so item and cell
    /// explanations report under the same regime.
    /// </summary>
    public string RegimeKey => Regime;

    /// <summary>
    /// Item explanations cover the assets, liabilities and derivatives the SBA projects; other
    /// items are reported as not projected.
    /// </summary>
    public ExplanationSection? Explain(LineItemKind kind, string id, ExplanationContext context)
    {
        // A null context throws here, before the Bermuda switch is read, whereas the cell overload
        // returns null for a null context.
        ArgumentNullException.ThrowIfNull(context);
        // No section at all is given while Bermuda is off.
        if (!context.BermudaOn)
        {
            return null;
        }

        // A null id becomes an empty string and surrounding blanks are dropped, so the asset
        // lookups below compare trimmed ids.
        id = (id ?? string.Empty).Trim();
        var sba = context.Sba;
        // The builder's currency is the SBA package's reporting currency when it is set and not
        // blank, otherwise the context's reporting currency; with no package it always falls back
        // to the context.
        var b = new ExplanationBuilder(Regime, ExplanationRegistry.RegimeTitle(Regime),
            sba != null && !string.IsNullOrWhiteSpace(sba.ReportingCurrency) ? sba.ReportingCurrency : context.ReportingCurrency);
        // With Bermuda on but no SBA package on the context, the item gets a section marked
        // Unavailable instead of null, so the caller can show why there is no SBA figure.
        if (sba == null)
        {
            b.Summary("The SBA calculation has not been run on the Bermuda SBA tab, so no SBA result is available for this item.");
            return b.Build(ExplanationStatus.Unavailable);
        }

        // Only assets get a per-item projection; liabilities get the pool-level view, and
        // derivatives and every other kind get a NotApplicable section with a fixed reason.
        return kind switch
        {
            LineItemKind.Asset => AssetSection(b, id, sba),
            LineItemKind.Liability => LiabilitySection(b, sba),
            LineItemKind.Derivative => NotProjected(b,
                "The SBA projection uses the derivative settlement, fee and collateral events entered in the SBA workbook; derivatives in the main register are not projected individually."),
            _ => NotProjected(b,
                "Not part of the SBA projection: SBA projects the assets, liabilities and derivative events selected in the SBA workbook."),
        };
    }

    /// <summary>
    /// Shared exit for items the SBA does not project individually: one summary line and a section
    /// marked NotApplicable.
    /// </summary>
    private static ExplanationSection NotProjected(ExplanationBuilder b, string text)
    {
        b.Summary(text);
        return b.Build(ExplanationStatus.NotApplicable);
    }

    /// <summary>
    /// An asset: its calibration always; the SBA projection (sales, receipts and contribution to
    /// the pool's worst scenario) when the asset is selected for SBA.
    /// </summary>
    private static ExplanationSection AssetSection(ExplanationBuilder b, string id, BermudaSbaResultPackage sba)
    {
        // The calibration is matched with BermudaExplanationSupport.Same, the same comparison used
        // for trajectory rows, so one asset id finds both its calibration and its projection rows.
        var calibration = sba.AssetCalibration.FirstOrDefault(x => BermudaExplanationSupport.Same(x.AssetId, id));
        // One entry per pool and scenario pair in which the asset has trajectory rows, in pool
        // order and then scenario order; the first entry decides the pool shown in the summary and
        // the binding-scenario group.
        var pools = new List<(SbaPoolResult Pool, SbaScenarioResult Sc, List<SbaAssetProjectionRow> Rows)>();
        // Every scenario of every pool is scanned, so an asset that appears in two pools or five
        // scenarios yields two or five entries.
        foreach (var pool in sba.Pools)
        {
            foreach (var sc in pool.Scenarios)
            {
                // A scenario without a Trial gives null here and is skipped; rows come from the
                // projection at the feasible upper bound, one per asset and ledger date.
                var rows = sc.Trial?.AssetTrajectory.Where(x => BermudaExplanationSupport.Same(x.AssetId, id)).ToList();
                // The property pattern rejects both null and an empty list, so only scenarios with
                // at least one row are kept.
                if (rows is { Count: > 0 })
                {
                    pools.Add((pool, sc, rows));
                }
            }
        }

        // Neither a calibration nor a projection row means the asset is not in the SBA at all, and
        // the section is NotApplicable rather than AggregatedOnly.
        if (calibration == null && pools.Count == 0)
        {
            b.Summary("No SBA projection for this asset: it is not selected for SBA in the SBA workbook, or it is cash (cash is projected as the pool's cash balance).");
            return b.Build(ExplanationStatus.NotApplicable);
        }

        // pool0 and row0 stay null when the asset only has a calibration; later blocks test them
        // before adding pool, classification and binding-scenario steps.
        var pool0 = pools.Count > 0 ? pools[0].Pool : null;
        // The first row of the first entry supplies the classification (bucket, kind, currency,
        // rating, cost table); it is the earliest row stored for that scenario.
        var row0 = pools.Count > 0 ? pools[0].Rows[0] : null;
        // Amounts in the projection table are labelled with the pool's currency, or the package
        // currency when the asset has no rows; the asset's own currency is kept apart for the
        // calibration residual.
        var unit = BermudaExplanationSupport.Code(pool0?.Currency ?? sba.Currency);
        // When there is no projection row the asset currency is built from null, so the residual's
        // unit depends on how Code treats a missing value.
        var assetCurrency = BermudaExplanationSupport.Code(row0?.Currency);
        // The summary names only the first pool found, even if other entries in the table below
        // belong to other pools.
        b.Summary(pool0 == null
            ? "SBA sets required assets for each restricted pool, not for each asset. This asset's price calibration is shown; it has no projection rows at the upper bound of any scenario."
            : $"SBA sets required assets for each restricted pool, not for each asset. This asset is projected in pool {pool0.Pool}; the steps show its calibration, its projected cashflows and sales by scenario, and the pool requirement it contributes to.");

        b.Group("Pool and classification", "How the SBA workbook maps the asset.");
        b.Text("sba.asset.pool", "Pool", pool0?.Pool ?? "—", "SBA workbook: asset selection and pool");
        // Classification rows are only added when a projection row exists, since the calibration
        // record carries none of these fields.
        if (row0 != null)
        {
            b.Text("sba.asset.bucket", "BRATEDOR bucket", row0.Bucket, "SBA workbook: asset allocation bucket");
            b.Text("sba.asset.kind", "Kind", row0.Kind, "SBA workbook: asset kind");
            b.Text("sba.asset.currency", "Currency", assetCurrency, "SBA workbook: asset currency");
            // The rating is an integer written with the invariant culture, so the text does not
            // change with the user's locale.
            b.Text("sba.asset.rating", "Default and downgrade rating", row0.CreditRating.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "SBA workbook: asset credit rating (1–8) for the default and downgrade table");
            b.Text("sba.asset.table", "Default and downgrade table", string.IsNullOrWhiteSpace(row0.CreditCostTable) ? "—" : row0.CreditCostTable,
                "SBA workbook: default and downgrade table mapping");
        }

        // The group text describes how the spread was solved; only the solved spread and its
        // residual are shown, not the discounting itself.
        b.Group("Price calibration", "The asset's SBA_Base cashflows are discounted on the base curve plus a constant spread, solved so the value equals the market value.");
        if (calibration != null)
        {
            // The spread is shown as a continuously compounded rate, which is the form stored in
            // the calibration record.
            b.Input("sba.asset.spread", "Calibrated spread (continuously compounded)", calibration.ContinuousSpread, ExplanationFormat.Rate,
                "Solved so the discounted SBA_Base cashflows equal the asset's market value", Regulation.Sba.RequiredAssets);
            // The residual is in the asset's own currency, not the pool's, because it compares the
            // asset's discounted value with its market value.
            b.Input("sba.asset.residual", "Price residual", calibration.PriceResidual, ExplanationFormat.Amount,
                "Discounted value at the solved spread − market value (accepted within 0.001 or 1e-10 of the value)",
                unit: assetCurrency);
        }
        else
        {
            // Without a calibration record the spread step still exists as NotApplicable, so a
            // request for this step finds a reason instead of nothing.
            b.NotApplicable("sba.asset.spread", "Calibrated spread", "No calibration recorded for this asset.", ExplanationFormat.Rate);
        }

        // The table has one row per pool and scenario entry; the amount columns are sums over
        // every date of the asset's rows in that scenario, while the credit cost, opening units
        // and value after the first date come from the first row only.
        if (pools.Count > 0)
        {
            b.Group("Projection by scenario", $"Totals of this asset's projected rows at each scenario's feasible upper bound. Amounts are in {unit} at the scenario FX rate.");
            // Each row shows the pool's required assets for that scenario (null is left blank),
            // the receipts and the three haircut sums, units sold as funding plus rebalance sales,
            // and units bought. The stored annual credit cost is divided by 100 for the Percent
            // column, so a stored 1.5 is shown as 0.015, that is 1.5%. The row count passed is the
            // number of entries.
            b.Table(BermudaExplanationSupport.Table("Asset trajectory by scenario",
                        [
                            new ExplanationTableColumn("Pool", ExplanationFormat.Text),
                            new ExplanationTableColumn("Scenario", ExplanationFormat.Text),
                            new ExplanationTableColumn("Pool required assets", ExplanationFormat.Amount, unit),
                            new ExplanationTableColumn("Receipts before default and downgrade", ExplanationFormat.Amount, unit),
                            new ExplanationTableColumn("Default haircut", ExplanationFormat.Amount, unit),
                            new ExplanationTableColumn("Downgrade haircut", ExplanationFormat.Amount, unit),
                            new ExplanationTableColumn("Additional haircut", ExplanationFormat.Amount, unit),
                            new ExplanationTableColumn("Annual credit cost (first date)", ExplanationFormat.Percent),
                            new ExplanationTableColumn("Units sold", ExplanationFormat.Number),
                            new ExplanationTableColumn("Units bought", ExplanationFormat.Number),
                            new ExplanationTableColumn("Opening units", ExplanationFormat.Number),
                            new ExplanationTableColumn("Value after first date", ExplanationFormat.Amount, unit),
                        ],
                        pools.Select(p => (object[])
                        [
                            p.Pool.Pool, p.Sc.Scenario, (object?)p.Sc.RequiredAssets,
                            (object)p.Rows.Sum(r => r.ContractualReceiptBeforeCreditCost),
                            (object)p.Rows.Sum(r => r.DefaultCostCashflowHaircut),
                            (object)p.Rows.Sum(r => r.DowngradeCostCashflowHaircut),
                            (object)p.Rows.Sum(r => r.AdditionalCreditCostCashflowHaircut),
                            (object)(p.Rows[0].EffectiveAnnualCreditCostPct / 100.0),
                            (object)p.Rows.Sum(r => r.FundingUnitsSold + r.RebalanceUnitsSold),
                            (object)p.Rows.Sum(r => r.UnitsPurchased),
                            (object)p.Rows[0].OpeningUnits,
                            (object)p.Rows[0].ClosingMarketValue,
                        ]),
                        pools.Count, "Default and downgrade haircuts apply the cumulative cost 1 − (1 − annual cost)^years to each cashflow. Blank required assets mean the solver did not converge."));
        }

        // totalStep holds the key of the pool's worst-requirement step; it stays null when no pool
        // was found or PoolWorst reports the worst figure as NotApplicable.
        string? totalStep = null;
        if (pool0 != null)
        {
            // The binding scenario is the pool's stored name; it may be null, in which case only
            // the scenario requirements are shown and no per-scenario receipts or sales follow.
            var binding = pool0.BindingScenario;
            b.Group(binding == null
                    ? $"Pool {pool0.Pool} requirement"
                    : $"Pool {pool0.Pool}: binding scenario {binding}",
                    "The pool's required assets are the largest over its scenarios; this asset's receipts and sales in that scenario.");
            // The scenario steps are keyed sba.pool.sc1, sba.pool.sc2 and so on, in the unit of
            // the pool's currency; no cells are attached because this is an item section, not a
            // cell lookup.
            totalStep = PoolWorst(b, pool0, "sba.pool", BermudaExplanationSupport.Code(pool0.Currency));
            // The binding-scenario detail is given only for pool0, even when the asset also sits
            // in other pools.
            if (binding != null)
            {
                // The binding scenario is found by exact, case-sensitive name; if no scenario
                // carries that name the detail steps are skipped silently.
                var sc = pool0.Scenarios.FirstOrDefault(x => string.Equals(x.Scenario, binding, StringComparison.Ordinal));
                if (sc != null)
                {
                    // A missing Trial gives an empty list, so the receipts and unit sums below
                    // become zero rather than failing.
                    var rows = sc.Trial?.AssetTrajectory.Where(x => BermudaExplanationSupport.Same(x.AssetId, id)).ToList() ?? [];
                    // Every sale of this asset on every ledger date of the binding scenario is
                    // flattened into (date, sale) pairs, keeping ledger order, so the table below
                    // lists them in date order as stored.
                    var sales = (sc.Trial?.Ledger ?? []).SelectMany(r => r.Sales
                        .Where(s => BermudaExplanationSupport.Same(s.AssetId, id)).Select(s => (r.Date, Sale: s))).ToList();
                    // Receipts here are after default and downgrade costs, unlike the table's
                    // pre-cost column; for example 120 before costs with haircuts of 3, 1 and 0.5
                    // shows 115.5 if the stored rows hold those figures.
                    b.Input("sba.bind.receipts", "Receipts after default and downgrade costs", rows.Sum(r => r.ContractualReceipt),
                        source: $"Sum of this asset's projected receipts in {binding} (funding ledger)", reference: Regulation.Sba.CreditCosts, unit: BermudaExplanationSupport.Code(pool0.Currency));
                    // Units sold counts both funding and rebalance sales, because the ledger's
                    // sales list holds both purposes.
                    b.Input("sba.bind.units", "Units sold", sales.Sum(x => x.Sale.Units), ExplanationFormat.Number,
                        source: $"Sum of this asset's sales in {binding} (asset sales tab of the funding ledger)", reference: Regulation.Sba.AssetSales);
                    b.Input("sba.bind.proceeds", "Gross sale proceeds", sales.Sum(x => x.Sale.GrossProceeds),
                        source: $"Sum of this asset's sales in {binding}, before sale costs", reference: Regulation.Sba.AssetSales,
                        unit: BermudaExplanationSupport.Code(pool0.Currency));
                    // The per-sale table is added only when the asset was actually sold in the
                    // binding scenario; the three summary inputs above are added either way.
                    if (sales.Count > 0)
                    {
                        b.Table(BermudaExplanationSupport.Table($"Sales of this asset in {binding}",
                            [
                                new ExplanationTableColumn("Date", ExplanationFormat.Text), new ExplanationTableColumn("Purpose", ExplanationFormat.Text),
                                new ExplanationTableColumn("Units sold", ExplanationFormat.Number), new ExplanationTableColumn("Gross proceeds", ExplanationFormat.Amount, BermudaExplanationSupport.Code(pool0.Currency)),
                            ], sales.Select(x => (object[])[x.Date, x.Sale.Purpose, x.Sale.Units, x.Sale.GrossProceeds]), sales.Count));
                    }
                }
            }
        }

        // The headline is set only when the pool's worst requirement could be computed; otherwise
        // the section has no headline step.
        if (totalStep != null)
        {
            b.Headline(totalStep);
        }
        // AggregatedOnly signals that the requirement shown belongs to the pool, not to this one
        // asset.
        return b.Build(ExplanationStatus.AggregatedOnly);
    }

    /// <summary>A liability: the workbook's cashflows are in the funding ledger; sets are per pool, not per liability.</summary>
    private static ExplanationSection LiabilitySection(ExplanationBuilder b, BermudaSbaResultPackage sba)
    {
        // A package with exactly one pool is unambiguous, so the liability is shown against that
        // pool's scenario requirements; with none or several the pool cannot be told from the
        // result and a table of all pools is shown.
        if (sba.Pools.Count == 1)
        {
            var pool = sba.Pools[0];
            b.Summary($"Liability cashflows are projected in their pool's funding ledger; SBA sets required assets per pool, not per liability. The SBA result has one pool, {pool.Pool}, shown below.");
            b.Group($"Pool {pool.Pool} requirement", "The pool's required assets are the largest over its scenarios.");
            // The same PoolWorst steps as in the asset section, keyed under sba.pool, with the
            // pool's currency as unit.
            var total = PoolWorst(b, pool, "sba.pool", unit: BermudaExplanationSupport.Code(pool.Currency));
            // A null key means at least one scenario has no requirement, so no headline is set.
            if (total != null)
            {
                b.Headline(total);
            }
            return b.Build(ExplanationStatus.AggregatedOnly);
        }

        // This branch is also taken when the package has no pools; the table below then has no
        // rows.
        b.Summary("Liability cashflows are projected in their pool's funding ledger; SBA sets required assets per pool, not per liability, and the result does not keep a row per liability. The liability's pool is set in the SBA workbook (liability cashflows).");
        b.Group("Pools", "Required assets by pool.");
        // Amounts stay in each pool's own currency, so the base and worst columns use the plain
        // Number format without a unit; null requirements are passed through and a missing binding
        // scenario shows a dash.
        b.Table(BermudaExplanationSupport.Table("Pool results",
                    [
                        new ExplanationTableColumn("Pool", ExplanationFormat.Text), new ExplanationTableColumn("Currency", ExplanationFormat.Text),
                        new ExplanationTableColumn("Base required assets", ExplanationFormat.Number), new ExplanationTableColumn("Worst required assets", ExplanationFormat.Number),
                        new ExplanationTableColumn("Binding scenario", ExplanationFormat.Text),
                    ],
                    sba.Pools.Select(p => (object[])[p.Pool, BermudaExplanationSupport.Code(p.Currency), (object?)p.BaseRequiredAssets, (object?)p.WorstRequiredAssets, p.BindingScenario ?? "—"]),
                    sba.Pools.Count, "Amounts are in each pool's currency."));
        // Like the single-pool branch, the section is AggregatedOnly because the figures are per
        // pool.
        return b.Build(ExplanationStatus.AggregatedOnly);
    }

    // ── Pool ──────────────────────────────────────────────────────────────

    /// <summary>The pool's scenario requirements and its binding (worst) scenario; not headlined.</summary>
    private static string? PoolWorst(ExplanationBuilder b, SbaPoolResult pool, string prefix, string unit,
        IReadOnlyList<string>? cells = null)
    {
        // Keys of the per-scenario steps, in scenario order; they become the operands of the max
        // calculation below.
        var requirementKeys = new List<string>();
        // Steps are numbered from 1 by position, so the first scenario is prefix.sc1 whatever its
        // name; a reordered scenario list changes which key names which scenario.
        for (var i = 0; i < pool.Scenarios.Count; i++)
        {
            var sc = pool.Scenarios[i];
            // The index is formatted with the invariant culture so a key such as sba.pool.sc3 is
            // the same in every locale; PoolSection rebuilds the same key to find the base
            // scenario's step.
            var cell = $"{prefix}.sc{(i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            // A scenario with no requirement still gets a step, marked NotApplicable with its
            // solver status in lower case, so its key is always added to the list.
            requirementKeys.Add(sc.RequiredAssets.HasValue
                ? b.Input(cell, $"{sc.Scenario} required assets", sc.RequiredAssets, ExplanationFormat.Amount,
                    "Scenario results: required assets", Regulation.Sba.RequiredAssets, unit: unit)
                : b.NotApplicable(cell, $"{sc.Scenario} required assets", $"Not available: solver status {ScenarioStatus(sc.Status).ToLowerInvariant()}. A missing requirement is not zero.",
                    ExplanationFormat.Amount));
        }

        // The worst figure is given only when the pool reports one, there is at least one
        // scenario, and every scenario has a requirement; a single missing scenario makes the
        // whole pool NotApplicable because the maximum of the rest would understate it.
        if (pool.WorstRequiredAssets == null || requirementKeys.Count == 0 ||
            pool.Scenarios.Any(x => x.RequiredAssets == null))
        {
            // The cells passed by the caller are attached to this NotApplicable step too, so a
            // cell lookup for the worst requirement finds the reason.
            b.NotApplicable(prefix + ".worst", "Worst required assets",
                "Not available: at least one scenario did not converge, so no pool requirement is reported.",
                ExplanationFormat.Amount, Regulation.Sba.BindingScenario, cells);
            // Returning null tells callers to skip the headline.
            return null;
        }

        // The stored WorstRequiredAssets is recorded with a max formula over all scenario keys;
        // with three scenarios at 80, 95 and 90 the step shows 95 and lists sba.pool.sc1 to sc3 as
        // its operands.
        return b.Calc(prefix + ".worst", "Worst required assets", pool.WorstRequiredAssets,
            BermudaExplanationSupport.MaxOf(requirementKeys.Count), requirementKeys, ExplanationFormat.Amount,
            "Largest required assets over the scenarios", Regulation.Sba.BindingScenario, unit: unit, cells: cells);
    }

    /// <summary>
    /// Cell entry point: answers for one cell of a stored SBA result object, or of a display row
    /// that wraps or copies one.
    /// </summary>
    public CellExplanation? Explain(object? row, string key, ExplanationContext context)
    {
        // Any missing input, a missing SBA package or Bermuda being off returns null rather than
        // throwing, unlike the item overload.
        if (row is null || string.IsNullOrWhiteSpace(key) || context?.Sba == null || !context.BermudaOn)
        {
            return null;
        }

        var sba = context.Sba;
        // Dispatch is by runtime type; each case first checks that the key is listed for that
        // type, then asks the context for the section under a key made of a tag and the object's
        // identity, and finally picks the step tagged with the requested cell.
        switch (row)
        {
            // Known is tested before GetOrAdd so that an unlisted key never causes a section to be
            // built.
            case BermudaSbaResultPackage package:
                // The package's own identity forms the context key, so two different package
                // objects never share a section.
                return !Known(row, key) ? null : Find(context.GetOrAdd($"SBA|package|{BermudaExplanationSupport.Identity(package)}", () => PackageSection(package, context)), key);
            case SbaPoolResult pool:
                // The pool key carries both the pool name and the object's identity.
                return !Known(row, key) ? null : Find(context.GetOrAdd($"SBA|pool|{pool.Pool}|{BermudaExplanationSupport.Identity(pool)}", () => PoolSection(pool, context)), key);
            case SbaScenarioResult result:
                // Scenario, ledger and sale sections receive the whole package because they locate
                // their object inside it to find the pool and scenario they belong to.
                return !Known(row, key) ? null : Find(context.GetOrAdd($"SBA|scenario|{BermudaExplanationSupport.Identity(result)}", () => ScenarioSection(result, sba, context)), key);
            case SbaLedgerRow ledger:
                return !Known(row, key) ? null : Find(context.GetOrAdd($"SBA|ledger|{BermudaExplanationSupport.Identity(ledger)}", () => LedgerSection(ledger, sba, context)), key);
            case SbaSale sale:
                return !Known(row, key) ? null : Find(context.GetOrAdd($"SBA|sale|{BermudaExplanationSupport.Identity(sale)}", () => SaleSection(sale, sba, context)), key);
            case SbaHedgeEvent hedge:
                return !Known(row, key) ? null : Find(context.GetOrAdd($"SBA|hedge|{BermudaExplanationSupport.Identity(hedge)}", () => HedgeSection(hedge, context)), key);
            // Liquidity lines of the same pool, projection set and horizon in the same package
            // share one context key, because a single section covers all of them; the row-aware
            // Find below then picks this line's step.
            case SbaLiquidityProjectionResult liquidity:
                return !Known(row, key) ? null : Find(context.GetOrAdd($"SBA|liquidity|{liquidity.Pool}|{liquidity.ProjectionSet}|{liquidity.Horizon}|{BermudaExplanationSupport.Identity(sba)}",
                    () => LiquiditySection(liquidity, sba, context)), key, liquidity);
            // Source and sensitivity rows are listed in OutputCells rather than Cells; Known
            // checks both tables.
            case SbaLiquiditySourceResult source:
                return !Known(row, key) ? null : Find(context.GetOrAdd($"SBA|source|{BermudaExplanationSupport.Identity(source)}", () => LiquiditySourceSection(source, context)), key);
            case SbaShockSensitivityResult sensitivity:
                return !Known(row, key) ? null : Find(context.GetOrAdd($"SBA|sensitivity|{BermudaExplanationSupport.Identity(sensitivity)}", () => SensitivitySection(sensitivity, sba, context)), key);
        }

        // Display rows that wrap or copy SBA results: match them back to the package.
        return DisplayRow(row, key, context, sba);
    }

    /// <summary>
    /// Fallback for rows of other types: it recognises a wrapper of a scenario result and a copy of
    /// an asset sale by their property names and re-enters Explain with the underlying SBA object.
    /// </summary>
    private CellExplanation? DisplayRow(object row, string key, ExplanationContext context,
        BermudaSbaResultPackage sba)
    {
        // Only public properties found by name are read, so any row type with matching property
        // names and types is accepted.
        var type = row.GetType();
        // Keys such as Result.RequiredAssets are passed on unchanged; the scenario entry in Cells
        // lists these prefixed names, so the re-entered call accepts them.
        if (key.StartsWith(ResultPrefix, StringComparison.Ordinal) &&
            type.GetProperty("Result")?.GetValue(row) is SbaScenarioResult scenario)
        {
            // Re-entering Explain reruns the null and Bermuda checks and reaches the scenario case
            // through the type switch.
            return Explain(scenario, key, context);
        }

        // A sale copy needs the exact keys Units or GrossProceeds, a string AssetId, a string Date
        // and a double Units; if any property is missing or of another type the row is not treated
        // as a sale.
        if (key is "Units" or "GrossProceeds" &&
            type.GetProperty("AssetId")?.GetValue(row) is string assetId &&
            type.GetProperty("Date")?.GetValue(row) is string date &&
            type.GetProperty("Units")?.GetValue(row) is double units)
        {
            // Purpose is optional: a row without a string Purpose matches a sale of any purpose.
            var purpose = type.GetProperty("Purpose")?.GetValue(row) as string;
            foreach (var pool in sba.Pools)
            {
                foreach (var sc in pool.Scenarios)
                {
                    // Every ledger row of every scenario of every pool is searched, and the first
                    // match in pool, scenario, date order wins, so identical sales in two
                    // scenarios resolve to the earlier one.
                    foreach (var r in sc.Trial?.Ledger ?? [])
                    {
                        // Dates are compared as exact strings, so the copy's date must be
                        // formatted the same way as the ledger's.
                        if (!string.Equals(r.Date, date, StringComparison.Ordinal))
                        {
                            continue;
                        }

                        // The units must equal the stored sale's units exactly, and the asset ids
                        // are compared with the same helper used elsewhere for asset ids.
                        var sale = r.Sales.FirstOrDefault(s => BermudaExplanationSupport.Same(s.AssetId, assetId)
                            && s.Units == units && (purpose == null || string.Equals(s.Purpose, purpose, StringComparison.Ordinal)));
                        if (sale != null)
                        {
                            // The matched SbaSale object is passed back through Explain, so its
                            // section is looked up under the sale's identity like a direct sale
                            // request.
                            return Explain(sale, key, context);
                        }
                    }
                }
            }
        }

        // Rows that match neither shape get no explanation.
        return null;
    }

    /// <summary>
    /// Whether <paramref name="key"/> is known for the row's type. A row covers every cell of its
    /// type, so asking for one the SBA result does not hold must not return the section's steps.
    /// </summary>
    private static bool Known(object row, string key) =>
        (Cells.TryGetValue(row.GetType(), out var cells) || OutputCells.TryGetValue(row.GetType(), out cells)) &&
        cells.Any(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Shared last step of every cell case: a null section or a key with no tagged step gives null.
    /// </summary>
    private static CellExplanation? Find(ExplanationSection? section, string key)
    {
        // FindByCell searches the steps' cell tags, not their step keys, so cells such as
        // OpeningCash map to steps like sba.l.opening.
        var step = section?.FindByCell(key);
        // The result pairs the step with its whole section so the caller can show the step in
        // context.
        return step == null ? null : new CellExplanation(step, section!);
    }

    /// <summary>
    /// Reporting unit for package-wide sections: the package's reporting currency when set, else
    /// the context's.
    /// </summary>
    private static string Unit(BermudaSbaResultPackage sba, ExplanationContext ctx) =>
        BermudaExplanationSupport.Code(string.IsNullOrWhiteSpace(sba.ReportingCurrency) ? ctx.ReportingCurrency : sba.ReportingCurrency);

    /// <summary>The pool and scenario of a scenario result, located in the package.</summary>
    private static (SbaPoolResult Pool, SbaScenarioResult Result)? Locate(BermudaSbaResultPackage sba, SbaScenarioResult result)
    {
        // Scenarios are matched by reference, so only the very object stored in the package is
        // found; an equal copy returns null and the caller falls back to package-level labels.
        foreach (var pool in sba.Pools)
        {
            foreach (var sc in pool.Scenarios)
            {
                // The first pool holding this exact object is returned.
                if (ReferenceEquals(sc, result))
                {
                    return (pool, sc);
                }
            }
        }

        // Null leads ScenarioSection to label the pool with a dash and use the package currency.
        return null;
    }

    /// <summary>
    /// Also returns the row's position in its scenario's ledger; LedgerSection uses position 0 to
    /// describe opening cash as derived from required assets rather than carried forward.
    /// </summary>
    private static (SbaPoolResult Pool, SbaScenarioResult Result, int Index)? Locate(BermudaSbaResultPackage sba, SbaLedgerRow row)
    {
        foreach (var pool in sba.Pools)
        {
            foreach (var sc in pool.Scenarios)
            {
                // A scenario with no trial projection has no ledger and is skipped.
                var ledger = sc.Trial?.Ledger;
                if (ledger == null)
                {
                    continue;
                }

                for (var i = 0; i < ledger.Count; i++)
                {
                    // Reference equality again: a ledger row copied out of the package is not
                    // found.
                    if (ReferenceEquals(ledger[i], row))
                    {
                        return (pool, sc, i);
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Finds the ledger row, scenario and pool that hold this exact sale object, so the sale
    /// section can show its date and look up the asset's price on that date.
    /// </summary>
    private static (SbaPoolResult Pool, SbaScenarioResult Result, SbaLedgerRow Row)? Locate(BermudaSbaResultPackage sba, SbaSale sale)
    {
        foreach (var pool in sba.Pools)
        {
            foreach (var sc in pool.Scenarios)
            {
                foreach (var row in sc.Trial?.Ledger ?? [])
                {
                    // Each ledger row's sales list is searched by reference; the first holding row
                    // wins.
                    if (row.Sales.Any(s => ReferenceEquals(s, sale)))
                    {
                        return (pool, sc, row);
                    }
                }
            }
        }

        return null;
    }

    // ── Scenario ──────────────────────────────────────────────────────────

    /// <summary>A stored scenario status, in words; an unknown value falls back to spaced words.</summary>
    private static string ScenarioStatus(string? status) => (status ?? string.Empty) switch
    {
        "Converged" => "Converged",
        "Unbracketed" => "No feasible amount found within the solver cap",
        "NonMonotone" => "Rejected: feasibility was not monotone in the opening assets",
        "NonConverged" => "Not converged within the iteration limit",
        "Failed" => "Failed",
        "" => "Not run",
        _ => BermudaExplanationSupport.Words(status),
    };

    // ── Package ───────────────────────────────────────────────────────────

    private static ExplanationSection PackageSection(BermudaSbaResultPackage sba, ExplanationContext ctx)
    {
        // The package section is in the reporting unit, while the pool table below keeps each
        // pool's own currency.
        var unit = Unit(sba, ctx);
        var b = new ExplanationBuilder(Regime, "Bermuda SBA — required assets", unit);
        // The package's overall solver status is given in lower case within the sentence.
        b.Summary($"SBA required assets: for each restricted pool, the largest requirement over the base and prescribed scenarios, converted to {unit} and summed. Solver status: {ScenarioStatus(sba.Status).ToLowerInvariant()}.");

        b.Group("Base scenario", "Each pool's required assets in the SBA_Base scenario.");
        // The base total draws on each pool's base requirement and is tagged with the
        // BaseRequiredAssets cell.
        Total(b, "sba.base", "Base required assets", sba.BaseRequiredAssets, sba.Pools, p => p.BaseRequiredAssets,
            "BaseRequiredAssets", "base-scenario required assets", Regulation.Sba.RequiredAssets);

        b.Group("Worst scenario", "Each pool's largest required assets over its scenarios (its binding scenario).");
        // The worst total's key is kept as the headline; it is tagged with the SbaRequiredAssets
        // cell.
        var total = Total(b, "sba.worst", "Worst-scenario required assets", sba.SbaRequiredAssets, sba.Pools,
            p => p.WorstRequiredAssets, "SbaRequiredAssets", "worst-scenario required assets", Regulation.Sba.BindingScenario);
        // Status words come from ScenarioStatus, so an unknown stored status is shown in spaced
        // words rather than as raw text.
        b.Table(BermudaExplanationSupport.Table("Pool results",
            [
                new ExplanationTableColumn("Pool", ExplanationFormat.Text), new ExplanationTableColumn("Currency", ExplanationFormat.Text),
                new ExplanationTableColumn("Status", ExplanationFormat.Text),
                new ExplanationTableColumn("Base required assets", ExplanationFormat.Number), new ExplanationTableColumn("Worst required assets", ExplanationFormat.Number),
                new ExplanationTableColumn("Binding scenario", ExplanationFormat.Text),
            ],
            sba.Pools.Select(p => (object[])[p.Pool, BermudaExplanationSupport.Code(p.Currency), ScenarioStatus(p.Status), (object?)p.BaseRequiredAssets, (object?)p.WorstRequiredAssets, p.BindingScenario ?? "—"]),
            sba.Pools.Count, "Amounts are in each pool's currency."));
        // The headline is the worst-scenario total, whichever of its two forms Total produced.
        b.Headline(total);
        // Build is called without a status here, unlike the item sections.
        return b.Build();
    }

    /// <summary>
    /// The reported total over the restricted pools; a missing pool requirement propagates as NA.
    /// Per-pool inputs are summed only while every pool shares the report's currency and has a
    /// requirement; otherwise the total is a single input.
    /// </summary>
    private static string Total(ExplanationBuilder b, string key, string label, double? total,
        List<SbaPoolResult> pools, Func<SbaPoolResult, double?> pick, string cell, string what,
        RegulationReference reference)
    {
        // A missing package total gives a NotApplicable step tagged with the cell, so a cell
        // lookup explains why it is blank.
        if (total == null)
        {
            return b.NotApplicable(key, label,
                "Not available: at least one pool's solver did not converge, so no total is reported (a missing requirement is not zero).",
                ExplanationFormat.Amount, reference, new[] { cell });
        }

        // Per-pool steps are only shown when there are between 1 and 40 pools, every pool's
        // currency is the same as the builder's (via Same) and every pool has a value; otherwise
        // one input carries the total with a description of the conversion.
        if (pools.Count == 0 || pools.Count > 40 || pools.Any(p => !BermudaExplanationSupport.Same(p.Currency, b.Currency) || pick(p) == null))
        {
            // In this fallback the total is a single input with no operands, and it still carries
            // the caller's cell.
            return b.Input(key, label, total, ExplanationFormat.Amount,
                $"Each pool's {what} converted to {b.Currency} at the SBA base FX rate at the valuation date, then summed (pool table)",
                reference, cells: new[] { cell });
        }

        // Keys of the per-pool inputs, in pool order, used as the sum's operands.
        var keys = new List<string>();
        for (var i = 0; i < pools.Count; i++)
        {
            // Pool inputs are keyed key.1, key.2 and so on and carry no cell tags, so only the
            // total answers a cell lookup.
            keys.Add(b.Input($"{key}.{(i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)}", $"Pool {pools[i].Pool}",
                pick(pools[i]), ExplanationFormat.Amount, $"Pool summary: {what}", reference));
        }
        // With two pools at 100 and 250 this records sba.worst.1 and sba.worst.2 as operands of a
        // sum step showing the stored total, 350 if the stored figures agree.
        return b.Sum(key, label, total, keys, ExplanationFormat.Amount, "Sum over the restricted pools (no diversification between pools)",
            reference, cells: new[] { cell });
    }

    // ── Pool ──────────────────────────────────────────────────────────────

    private static ExplanationSection PoolSection(SbaPoolResult pool, ExplanationContext ctx)
    {
        // A pool section is in the pool's own currency; a blank currency code falls back to the
        // context's reporting currency.
        var unit = BermudaExplanationSupport.Code(pool.Currency);
        var b = new ExplanationBuilder(Regime, $"Bermuda SBA — pool {pool.Pool}",
            string.IsNullOrWhiteSpace(unit) ? ctx.ReportingCurrency : unit);
        // unitCode reads back the builder's chosen currency, so the summary and steps use the same
        // fallback.
        var unitCode = b.Currency;
        b.Summary($"Pool {pool.Pool}: required assets in each scenario, the base-scenario requirement and the largest (binding) requirement. Amounts are in {unitCode}.");

        b.Group("Scenario requirements", "Required assets found by the solver for each scenario.");
        // Passing WorstRequiredAssets as the cell ties the worst step, or its NotApplicable
        // reason, to that cell of the pool row.
        var total = PoolWorst(b, pool, "sba.pool", unitCode, new[] { "WorstRequiredAssets" });

        // The base scenario is found by its exact name; -1 means the pool has no SBA_Base
        // scenario.
        var baseIndex = pool.Scenarios.FindIndex(x => string.Equals(x.Scenario, BaseScenario, StringComparison.Ordinal));
        // The key is rebuilt the way PoolWorst numbers its steps, so a base scenario in third
        // place maps to sba.pool.sc3.
        var baseCell = baseIndex >= 0 ? $"sba.pool.sc{(baseIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)}" : null;
        // The base step is a calculation only when the pool has a base value, the scenario exists
        // and its step holds a value; a NotApplicable scenario step has none.
        if (pool.BaseRequiredAssets is double baseRequired && baseCell != null && b.Get(baseCell)?.Value != null)
        {
            // The "{0}" formula records the base requirement as taken straight from the base
            // scenario step.
            b.Calc("sba.pool.base", "Base required assets", baseRequired, "{0}", new[] { baseCell }, ExplanationFormat.Amount,
                "Required assets in the SBA_Base scenario", Regulation.Sba.RequiredAssets, cells: new[] { "BaseRequiredAssets" });
        }
        else
        {
            // Every failure of the three conditions above gives this NotApplicable step under the
            // same cell, so a request for BaseRequiredAssets always finds a step.
            b.NotApplicable("sba.pool.base", "Base required assets", "Not available: the SBA_Base scenario did not converge.",
                ExplanationFormat.Amount, Regulation.Sba.RequiredAssets, new[] { "BaseRequiredAssets" });
        }

        // A missing binding scenario is shown as a dash, still tagged with the BindingScenario
        // cell.
        b.Text("sba.pool.binding", "Binding scenario", pool.BindingScenario ?? "—", "Scenario with the largest required assets", cells: new[] { "BindingScenario" });
        // The worst figure is the headline when available, otherwise the base step, which may
        // itself be NotApplicable.
        b.Headline(total ?? "sba.pool.base");
        return b.Build();
    }

    // ── Scenario ──────────────────────────────────────────────────────────

    private static ExplanationSection ScenarioSection(SbaScenarioResult sc, BermudaSbaResultPackage sba, ExplanationContext ctx)
    {
        // Locate returns null for a scenario object not held in the package; labels and currency
        // then fall back.
        var located = Locate(sba, sc);
        // The pool label becomes a dash when the scenario cannot be located.
        var pool = located?.Pool.Pool ?? "—";
        // Unit order: the located pool's currency, then the package currency, then the context's
        // reporting currency if that code is blank.
        var unit = BermudaExplanationSupport.Code(located?.Pool.Currency ?? sba.Currency);
        var b = new ExplanationBuilder(Regime, $"Bermuda SBA — {pool} / {sc.Scenario}",
            string.IsNullOrWhiteSpace(unit) ? ctx.ReportingCurrency : unit);
        var unitCode = b.Currency;
        var reference = Regulation.Sba.RequiredAssets;
        b.Summary($"Required assets for pool {pool} in scenario {sc.Scenario}: the smallest opening assets for which the projected cash never goes negative, found by doubling and then halving the interval between an amount that fails and one that works.");

        b.Group("Solver", "Bisection between the largest failing and the smallest working opening amount.");
        b.Text("sba.sc.status", "Solver status", ScenarioStatus(sc.Status));

        // Each bound is tagged with both its plain name and its Result. form, so a wrapper row's
        // cell finds the same step.
        var upperFields = new[] { "FeasibleUpperBound", "Result.FeasibleUpperBound" };
        // With no feasible upper bound the solver found no workable amount within its cap, and the
        // upper step is NotApplicable; its key is still returned for the headline fallback.
        var upper = sc.FeasibleUpperBound == null
            ? b.NotApplicable("sba.sc.upper", "Feasible upper bound", "Not available: no opening amount within the solver cap met every cashflow.",
                ExplanationFormat.Amount, reference, upperFields)
            : b.Input("sba.sc.upper", "Feasible upper bound", sc.FeasibleUpperBound, ExplanationFormat.Amount,
                "Smallest opening assets tried that meet every cashflow in the scenario", reference,
                cells: upperFields);
        // The lower bound is always an input, since it is stored as a plain value even when
        // nothing failed.
        var lower = b.Input("sba.sc.lower", "Infeasible lower bound", sc.InfeasibleLowerBound, ExplanationFormat.Amount,
            "Largest opening assets tried that run out of cash (0 when no amount failed)", reference,
            cells: new[] { "InfeasibleLowerBound", "Result.InfeasibleLowerBound" });
        // The gap needs both bounds, so it is skipped when the upper bound is missing; with
        // 1,000,050 and 1,000,000 it shows 50.
        if (sc.FeasibleUpperBound is double feasibleUpper)
        {
            // The gap has no cell tag; it is only reachable as part of the section.
            b.Calc("sba.sc.gap", "Gap between the bounds", feasibleUpper - sc.InfeasibleLowerBound, "{0}-{1}",
                [upper, lower], ExplanationFormat.Amount, "Upper bound − lower bound; the solver stops when this is within its tolerance");
        }

        // The required step is a calculation only when both the requirement and the upper bound
        // exist; the formula names the upper bound as its source.
        if (sc.RequiredAssets != null && sc.FeasibleUpperBound != null)
        {
            // The "{0}" formula over the upper key records the stored requirement as equal to the
            // converged upper bound.
            b.Calc("sba.sc.required", "Required assets", sc.RequiredAssets, "{0}", [upper], ExplanationFormat.Amount,
                "Feasible upper bound once the bounds have converged", reference, cells: new[] { "RequiredAssets", "Result.RequiredAssets" });
        }
        else
        {
            b.NotApplicable("sba.sc.required", "Required assets", $"Not available: the solver status is {ScenarioStatus(sc.Status).ToLowerInvariant()}. A missing requirement is not zero.",
                ExplanationFormat.Amount, reference, new[] { "RequiredAssets", "Result.RequiredAssets" });
        }

        // Iterations and evaluations are counts and carry both cell name forms.
        b.Input("sba.sc.iterations", "Bisection iterations", sc.Iterations, ExplanationFormat.Count, "Solver",
            cells: new[] { "Iterations", "Result.Iterations" });
        b.Input("sba.sc.evaluations", "Projections run", sc.Evaluations, ExplanationFormat.Count,
            "Number of full cashflow projections tried by the solver", cells: new[] { "Evaluations", "Result.Evaluations" });

        // The projection group appears only when the trial at the upper bound is stored.
        if (sc.Trial is { } trial)
        {
            b.Group("Projection at the upper bound", "The funding ledger of the projection at the feasible upper bound (Funding ledger tab).");
            b.Input("sba.sc.terminal", "Cash left at the end", trial.TerminalCash, ExplanationFormat.Amount,
                "Ending cash of the last ledger date");
            b.Input("sba.sc.minimum", "Lowest cash balance", trial.MinimumCash, ExplanationFormat.Amount,
                "Lowest ending cash over the ledger dates");
            b.Input("sba.sc.collateral", "Collateral still posted at the end", trial.TerminalCollateral, ExplanationFormat.Amount,
                "Restricted collateral on the last ledger date");
            // A missing failure date is shown as None, meaning no date stayed negative.
            b.Text("sba.sc.failure", "First funding failure", trial.FirstFailureDate ?? "None", "First date on which cash stays negative after selling every available asset");
        }

        // The headline is the required assets when that step has a value, otherwise the upper
        // bound step, which may be NotApplicable.
        b.Headline(b.Get("sba.sc.required")?.Value != null ? "sba.sc.required" : upper);
        return b.Build();
    }

    // ── Funding ledger ────────────────────────────────────────────────────

    private static ExplanationSection LedgerSection(SbaLedgerRow row, BermudaSbaResultPackage sba, ExplanationContext ctx)
    {
        // A ledger row not held in the package leaves located null, so the title shows only the
        // regime and the opening-cash description uses the carried-forward text.
        var located = Locate(sba, row);
        // This variable holds a currency code, not a pool name: the located pool's currency, else
        // the package currency, else the context's reporting currency.
        var pool = BermudaExplanationSupport.Code(located?.Pool.Currency ?? sba.Currency);
        // The title names the pool and scenario when the row was located, otherwise just the
        // regime.
        var what = located is { } loc ? $"{loc.Pool.Pool} / {loc.Result.Scenario}" : Regime;
        var b = new ExplanationBuilder(Regime, $"Bermuda SBA — funding ledger {what}, {row.Date}",
            string.IsNullOrWhiteSpace(pool) ? ctx.ReportingCurrency : pool);
        var creditReference = Regulation.Sba.CreditCosts;
        var salesReference = Regulation.Sba.AssetSales;
        b.Summary($"Cash movements of the pool on {row.Date} at the feasible upper bound. Amounts are in {b.Currency}, converted at the scenario FX rate on the date.");

        b.Group("Opening cash and interest", "Cash brought forward and the interest earned since the previous date.");
        // Only the first ledger date describes opening cash as required assets times the opening
        // cash weight; every later date carries the previous ending cash.
        var opening = b.Input("sba.l.opening", "Opening cash", row.OpeningCash, ExplanationFormat.Amount,
            located != null && located.Value.Index == 0
                ? "Required assets × the opening cash weight"
                : "Ending cash of the previous date (a tiny negative balance within the solver tolerance is reset to zero)", cells: new[] { "OpeningCash" });
        // Interest is stored; the text describes its derivation from the scenario short rate over
        // the time since the previous date.
        var interest = b.Input("sba.l.interest", "Cash interest", row.CashInterest, ExplanationFormat.Amount,
            "Opening cash × ((1 + scenario short rate)^(years since the previous date) − 1)", cells: new[] { "CashInterest" });

        b.Group("Asset receipts", "Contractual receipts of the pool's assets, reduced by the default and downgrade costs.");
        // The pre-cost receipts and the three haircuts below are the operands of the receipts
        // step.
        var before = b.Input("sba.l.receipts.before", "Asset receipts before default and downgrade costs", row.AssetReceiptsBeforeCreditCost, ExplanationFormat.Amount,
            "Contractual cashflows due on this date × units held", cells: new[] { "AssetReceiptsBeforeCreditCost" });
        var defaultCost = b.Input("sba.l.default", "Default cost haircut", row.DefaultCostCashflowHaircut, ExplanationFormat.Amount,
            "Receipts × cumulative default cost for each asset's rating and tenor (asset trajectories)", creditReference, cells: new[] { "DefaultCostCashflowHaircut" });
        var downgradeCost = b.Input("sba.l.downgrade", "Downgrade cost haircut", row.DowngradeCostCashflowHaircut, ExplanationFormat.Amount,
            "Receipts × cumulative downgrade cost (after phase-in)", creditReference, cells: new[] { "DowngradeCostCashflowHaircut" });
        var additionalCost = b.Input("sba.l.additional", "Additional default and downgrade haircut", row.AdditionalCreditCostCashflowHaircut, ExplanationFormat.Amount,
            "Receipts × asset-specific additional default and downgrade costs", creditReference, cells: new[] { "AdditionalCreditCostCashflowHaircut" });
        // Receipts are given with the formula before − default − downgrade − additional; with 50,
        // 2, 1 and 0.5 the stored receipts would be 46.5.
        var receipts = BermudaExplanationSupport.CalcOrInput(b, "sba.l.receipts", "Asset receipts", row.AssetReceipts,
            "{0}-{1}-{2}-{3}", [before, defaultCost, downgradeCost, additionalCost], ExplanationFormat.Amount,
            "Receipts before costs − default − downgrade − additional haircuts",
            "Funding ledger", reference: creditReference, cells: new[] { "AssetReceipts" });

        b.Group("Liability and derivative cashflows", "Liability outgo and the entered derivative settlement, fee, counterparty loss and collateral events.");
        var benefits = b.Input("sba.l.benefits", "Benefits", row.LiabilityBenefits, ExplanationFormat.Amount, "Liability cashflows on this date (SBA workbook)");
        var premiums = b.Input("sba.l.premiums", "Premiums", row.LiabilityPremiums, ExplanationFormat.Amount, "Liability cashflows on this date (SBA workbook)");
        var expenses = b.Input("sba.l.expenses", "Expenses", row.LiabilityExpenses, ExplanationFormat.Amount, "Liability cashflows on this date (SBA workbook)");
        var reinsuranceIn = b.Input("sba.l.reinsurance.in", "Reinsurance received", row.LiabilityReinsuranceIn, ExplanationFormat.Amount, "Liability cashflows on this date (SBA workbook)");
        var reinsuranceOut = b.Input("sba.l.reinsurance.out", "Reinsurance paid", row.LiabilityReinsuranceOut, ExplanationFormat.Amount, "Liability cashflows on this date (SBA workbook)");
        // Net outgo uses the five liability inputs in order: with benefits 100, premiums 30,
        // expenses 10, reinsurance received 20 and paid 5 it is 100 − 30 + 10 − 20 + 5 = 65.
        var outgo = BermudaExplanationSupport.CalcOrInput(b, "sba.l.outgo", "Liability net outgo", row.LiabilityNetOutgo,
            "{0}-{1}+{2}-{3}+{4}", [benefits, premiums, expenses, reinsuranceIn, reinsuranceOut], ExplanationFormat.Amount,
            "Benefits − premiums + expenses − reinsurance received + reinsurance paid",
            "Funding ledger", cells: new[] { "LiabilityNetOutgo" });
        // Settlement is signed: positive when received, negative when paid, so it is added in the
        // ending cash formula.
        var settlement = b.Input("sba.l.hedge.settlement", "Hedge settlement received", row.HedgeSettlement, ExplanationFormat.Amount,
            "Derivative projections on this date (SBA workbook); negative when paid", cells: new[] { "HedgeSettlement" });
        var fee = b.Input("sba.l.hedge.fee", "Hedge fee paid", row.HedgeFee, ExplanationFormat.Amount,
            "Derivative projections on this date (SBA workbook)", cells: new[] { "HedgeFee" });
        var loss = b.Input("sba.l.counterparty", "Counterparty default loss", row.CounterpartyDefaultLoss, ExplanationFormat.Amount,
            "Derivative projections on this date (SBA workbook)", cells: new[] { "CounterpartyDefaultLoss" });
        // A positive collateral change is cash posted, which is why it is subtracted in the ending
        // cash formula.
        var collateral = b.Input("sba.l.collateral", "Collateral change", row.CollateralChange, ExplanationFormat.Amount,
            "Change in collateral and initial margin targets on this date (positive = more cash posted)", cells: new[] { "CollateralChange" });
        // Restricted collateral is shown for reference but is not an operand of ending cash; it is
        // a running balance, not a movement on this date.
        b.Input("sba.l.restricted", "Restricted collateral", row.RestrictedCollateral, ExplanationFormat.Amount,
            "Cumulative collateral and initial margin posted, not available to pay cashflows", cells: new[] { "RestrictedCollateral" });

        b.Group("Asset sales and purchases", "Sales, shortest maturity first, when cash would be negative; rebalancing to the BRATEDOR targets on rebalance dates.");
        // Funding and rebalance sales are the two operands of gross sales.
        var fundingSales = b.Input("sba.l.sales.funding", "Funding sales (gross)", row.FundingGrossAssetSales, ExplanationFormat.Amount,
            "Assets sold at scenario prices to restore a non-negative cash balance", salesReference, cells: new[] { "FundingGrossAssetSales" });
        var rebalanceSales = b.Input("sba.l.sales.rebalance", "Rebalance sales (gross)", row.RebalanceGrossAssetSales, ExplanationFormat.Amount,
            "Sales that bring over-weight buckets back to the BRATEDOR targets", salesReference, cells: new[] { "RebalanceGrossAssetSales" });
        // Gross sales = funding sales + rebalance sales.
        var sales = BermudaExplanationSupport.CalcOrInput(b, "sba.l.sales", "Gross sales", row.GrossAssetSales,
            "{0}+{1}", [fundingSales, rebalanceSales], ExplanationFormat.Amount, "Funding sales + rebalance sales",
            "Funding ledger", salesReference, cells: new[] { "GrossAssetSales" });
        // Sale costs are a separate deduction, so sale proceeds enter ending cash gross.
        var saleCosts = b.Input("sba.l.salecosts", "Sale costs", row.SaleCosts, ExplanationFormat.Amount,
            "Gross sales × the sale cost in basis points (SBA settings)", salesReference, cells: new[] { "SaleCosts" });
        var purchases = b.Input("sba.l.purchases", "Rebalance purchases", row.RebalancePurchases, ExplanationFormat.Amount,
            "Purchases that bring under-weight buckets up to the BRATEDOR targets", salesReference, cells: new[] { "RebalancePurchases" });

        b.Group("Ending cash", "Cash carried to the next date.");
        // Operands are numbered 0 to 10 in the array order. With opening 100, interest 2, receipts
        // 50, settlement 5, fee 1, loss 0, collateral 10, outgo 80, sales 20, sale costs 0.2 and
        // purchases 0, ending cash is 85.8; a funding failure adds the note to this step.
        var ending = BermudaExplanationSupport.CalcOrInput(b, "sba.l.ending", "Ending cash", row.EndingCash,
            "{0}+{1}+{2}+{3}-{4}-{5}-{6}-{7}+{8}-{9}-{10}",
            [opening, interest, receipts, settlement, fee, loss, collateral, outgo, sales, saleCosts, purchases], ExplanationFormat.Amount,
            "Opening + interest + receipts + hedge settlement − fee − counterparty loss − collateral change − liability outgo + gross sales − sale costs − purchases",
            "Funding ledger", cells: new[] { "EndingCash" },
            note: row.FundingFailure ? "Funding failed: cash is negative after selling every available asset." : string.Empty);
        // Shown as Yes or No beside the ending cash, so a negative balance can be read against the
        // failure flag.
        b.Text("sba.l.failure", "Funding failed", row.FundingFailure ? "Yes" : "No");

        // The sales table is added only when the date has sales; it lists every sale of the row
        // regardless of purpose.
        if (row.Sales.Count > 0)
        {
            b.Table(BermudaExplanationSupport.Table("Asset sales on this date",
                    [
                        new ExplanationTableColumn("Asset", ExplanationFormat.Text), new ExplanationTableColumn("Purpose", ExplanationFormat.Text),
                        new ExplanationTableColumn("Units sold", ExplanationFormat.Number), new ExplanationTableColumn("Gross proceeds", ExplanationFormat.Amount, b.Currency),
                    ],
                    row.Sales.Select(s => (object[])[s.AssetId, s.Purpose, s.Units, s.GrossProceeds]), row.Sales.Count));
        }
        // The headline is the ending cash step.
        b.Headline(ending);
        return b.Build();
    }

    // ── Sale ──────────────────────────────────────────────────────────────

    private static ExplanationSection SaleSection(SbaSale sale, BermudaSbaResultPackage sba, ExplanationContext ctx)
    {
        // Locate gives the ledger row, scenario and pool that hold this sale; when it is null the
        // currency falls back to the package and then the context.
        var located = Locate(sba, sale);
        var pool = located?.Pool.Currency ?? sba.Currency;
        var unit = BermudaExplanationSupport.Code(pool);
        var b = new ExplanationBuilder(Regime, $"Bermuda SBA — sale of {sale.AssetId}",
            string.IsNullOrWhiteSpace(unit) ? ctx.ReportingCurrency : unit);
        var reference = Regulation.Sba.AssetSales;
        // Only the exact purpose Rebalance counts as rebalancing; any other or missing purpose is
        // described as a funding sale.
        var isRebalance = string.Equals(sale.Purpose, "Rebalance", StringComparison.Ordinal);
        // The located form adds the sale's date, pool and scenario to the summary.
        b.Summary(located == null
            ? $"Sale of {sale.AssetId}: {(isRebalance ? "rebalancing to the BRATEDOR targets" : "funding a cash shortfall")}."
            : $"Sale of {sale.AssetId} on {located.Value.Row.Date} in {located.Value.Pool.Pool} / {located.Value.Result.Scenario}: {(isRebalance ? "rebalancing to the BRATEDOR targets" : "funding a cash shortfall")}.");

        b.Group("Sale", "Units sold × the asset's scenario price; sale costs are deducted in the funding ledger.");
        b.Text("sba.sale.purpose", "Purpose", isRebalance ? "Rebalance" : "Funding");
        // Units is the step a Units cell lookup finds.
        var units = b.Input("sba.sale.units", "Units sold", sale.Units, ExplanationFormat.Number,
            isRebalance ? "Units sold to bring the bucket back to its BRATEDOR target" : "Units sold, shortest maturity first, until cash is no longer negative", reference,
            cells: new[] { "Units" });

        // The price comes from the asset's trajectory row on the sale's ledger date in the same
        // scenario; it is null when the sale was not located or no row matches the date.
        var row = located?.Result.Trial?.AssetTrajectory.FirstOrDefault(x => BermudaExplanationSupport.Same(x.AssetId, sale.AssetId) && string.Equals(x.Date, located.Value.Row.Date, StringComparison.Ordinal));
        if (row != null)
        {
            // The price input has no cell tag and exists only as an operand of the proceeds.
            var price = b.Input("sba.sale.price", "Scenario price per unit", row.ModelPrice, ExplanationFormat.Amount,
                "Remaining cashflows discounted on the scenario curve plus the asset's calibrated spread, at the scenario FX rate", reference);
            // With a price, proceeds are shown as units × price: 10 units at 98.5 gives 985.
            BermudaExplanationSupport.CalcOrInput(b, "sba.sale.proceeds", "Gross proceeds", sale.GrossProceeds,
                "{0}*{1}", [units, price], ExplanationFormat.Amount, "Units × price",
                "Funding ledger", reference, cells: new[] { "GrossProceeds" });
        }
        else
        {
            // Without a price the proceeds are a plain input under the same key, so the headline
            // key below works in both branches.
            b.Input("sba.sale.proceeds", "Gross proceeds", sale.GrossProceeds, ExplanationFormat.Amount,
                "Funding ledger: units × the asset's scenario price", reference, cells: new[] { "GrossProceeds" });
        }
        // Both branches use the key sba.sale.proceeds, so the headline always points at the
        // proceeds.
        b.Headline("sba.sale.proceeds");
        return b.Build();
    }

    // ── Derivative event ──────────────────────────────────────────────────

    private static ExplanationSection HedgeSection(SbaHedgeEvent hedge, ExplanationContext ctx)
    {
        // The event section is in the event's own currency; the ledger converts these amounts
        // later.
        var unit = BermudaExplanationSupport.Code(hedge.Currency);
        var b = new ExplanationBuilder(Regime, $"Bermuda SBA — derivative event {hedge.Id}",
            string.IsNullOrWhiteSpace(unit) ? ctx.ReportingCurrency : unit);
        // A scenario of * marks an event entered for all scenarios.
        b.Summary($"Entered derivative projection for {hedge.Id} in pool {hedge.Pool} on {hedge.Date} ({(hedge.Scenario == "*" ? "all scenarios" : hedge.Scenario)}). These are inputs from the SBA workbook; the SBA does not revalue the derivative itself.");

        b.Group("Derivative projection inputs", "Amounts in the event currency; the funding ledger converts them at the scenario FX rate.");
        b.Text("sba.h.method", "Projection method", hedge.ValuationMethod, "SBA workbook: derivative projections");
        // The settlement's key is kept as the headline.
        var settlement = b.Input("sba.h.settlement", "Settlement received", hedge.Settlement, ExplanationFormat.Amount,
            "SBA workbook: derivative projections (negative when paid)", cells: new[] { "Settlement" });
        b.Input("sba.h.fee", "Fee paid", hedge.Fee, ExplanationFormat.Amount, "SBA workbook: derivative projections", cells: new[] { "Fee" });
        b.Input("sba.h.loss", "Counterparty default loss", hedge.CounterpartyDefaultLoss, ExplanationFormat.Amount,
            "SBA workbook: derivative projections", cells: new[] { "CounterpartyDefaultLoss" });
        // A null collateral balance means the target is left at its previous level, shown as
        // NotApplicable with no regulation reference.
        if (hedge.CollateralBalance is { } collateralBalance)
        {
            b.Input("sba.h.collateral", "Collateral target", collateralBalance, ExplanationFormat.Amount,
                "SBA workbook: derivative projections (balance after this date)", cells: new[] { "CollateralBalance" });
        }
        else
        {
            // The NotApplicable step still carries the CollateralBalance cell, so a lookup for a
            // blank target finds this reason.
            b.NotApplicable("sba.h.collateral", "Collateral target", "Unchanged: the collateral balance keeps its previous level.", ExplanationFormat.Amount, null, new[] { "CollateralBalance" });
        }
        if (hedge.InitialMarginBalance is { } margin)
        {
            b.Input("sba.h.margin", "Initial margin target", margin, ExplanationFormat.Amount,
                "SBA workbook: derivative projections (balance after this date)", cells: new[] { "InitialMarginBalance" });
        }
        else
        {
            // Initial margin follows the same rule as collateral: null keeps the previous level.
            b.NotApplicable("sba.h.margin", "Initial margin target", "Unchanged: the initial margin keeps its previous level.", ExplanationFormat.Amount, null, new[] { "InitialMarginBalance" });
        }

        // The headline is the settlement, which is always an input.
        b.Headline(settlement);
        return b.Build();
    }

    /// <summary>
    /// Where each projected quantity lands in the result: the required assets per pool and
    /// scenario, the funding ledger per date, and the derivative projection's inputs. Cell names
    /// are the result's property names.
    /// </summary>
    public static IReadOnlyDictionary<Type, IReadOnlyList<string>> Cells { get; } = new Dictionary<Type, IReadOnlyList<string>>
    {
        [typeof(BermudaSbaResultPackage)] = [nameof(BermudaSbaResultPackage.BaseRequiredAssets), nameof(BermudaSbaResultPackage.SbaRequiredAssets)],
        [typeof(SbaPoolResult)] = [nameof(SbaPoolResult.BaseRequiredAssets), nameof(SbaPoolResult.WorstRequiredAssets), nameof(SbaPoolResult.BindingScenario)],
        [typeof(SbaScenarioResult)] =
        [
            nameof(SbaScenarioResult.RequiredAssets), nameof(SbaScenarioResult.FeasibleUpperBound), nameof(SbaScenarioResult.InfeasibleLowerBound),
            nameof(SbaScenarioResult.Iterations), nameof(SbaScenarioResult.Evaluations),
            "Result." + nameof(SbaScenarioResult.RequiredAssets), "Result." + nameof(SbaScenarioResult.FeasibleUpperBound), "Result." + nameof(SbaScenarioResult.InfeasibleLowerBound),
            "Result." + nameof(SbaScenarioResult.Iterations), "Result." + nameof(SbaScenarioResult.Evaluations),
        ],
        [typeof(SbaLedgerRow)] =
        [
            nameof(SbaLedgerRow.OpeningCash), nameof(SbaLedgerRow.CashInterest), nameof(SbaLedgerRow.AssetReceiptsBeforeCreditCost),
            nameof(SbaLedgerRow.AssetReceipts), nameof(SbaLedgerRow.DefaultCostCashflowHaircut), nameof(SbaLedgerRow.DowngradeCostCashflowHaircut), nameof(SbaLedgerRow.AdditionalCreditCostCashflowHaircut),
            nameof(SbaLedgerRow.LiabilityNetOutgo), nameof(SbaLedgerRow.HedgeSettlement), nameof(SbaLedgerRow.HedgeFee),
            nameof(SbaLedgerRow.CounterpartyDefaultLoss), nameof(SbaLedgerRow.CollateralChange), nameof(SbaLedgerRow.RestrictedCollateral),
            nameof(SbaLedgerRow.GrossAssetSales), nameof(SbaLedgerRow.FundingGrossAssetSales), nameof(SbaLedgerRow.RebalanceGrossAssetSales),
            nameof(SbaLedgerRow.RebalancePurchases), nameof(SbaLedgerRow.SaleCosts), nameof(SbaLedgerRow.EndingCash),
        ],
        [typeof(SbaSale)] = [nameof(SbaSale.Units), nameof(SbaSale.GrossProceeds)],
        [typeof(SbaHedgeEvent)] = [nameof(SbaHedgeEvent.Settlement), nameof(SbaHedgeEvent.Fee), nameof(SbaHedgeEvent.CollateralBalance), nameof(SbaHedgeEvent.InitialMarginBalance), nameof(SbaHedgeEvent.CounterpartyDefaultLoss)],
    };

    /// <summary>
    /// Where each section of the source overview's result lands: the source to one cell, the
    /// projection line to its amount. Keyed by result type.
    /// </summary>
    public static IReadOnlyDictionary<Type, IReadOnlyList<string>> OutputCells { get; } = new Dictionary<Type, IReadOnlyList<string>>
    {
        [typeof(SbaLiquidityProjectionResult)] = [nameof(SbaLiquidityProjectionResult.Amount)],
        [typeof(SbaLiquiditySourceResult)] = [nameof(SbaLiquiditySourceResult.GrossValue), nameof(SbaLiquiditySourceResult.HaircutPct), nameof(SbaLiquiditySourceResult.AvailableValue)],
        [typeof(SbaShockSensitivityResult)] =
        [
            nameof(SbaShockSensitivityResult.OpeningAssetValue), nameof(SbaShockSensitivityResult.OpeningAssetValueChange),
            nameof(SbaShockSensitivityResult.BaseRequiredAssets), nameof(SbaShockSensitivityResult.SbaRequiredAssets), nameof(SbaShockSensitivityResult.SbaRequiredAssetsChange),
        ],
    };

    /// <summary>The stored result's cell that owns the value in <paramref name="row"/>'s section and line.</summary>
    private static string LiquidityCell(SbaLiquidityProjectionResult row) => $"{nameof(SbaLiquidityProjectionResult.Amount)}|{row.Section}|{row.LineItem}";

    /// <summary>
    /// Liquidity lines share one section, so the plain Amount key is not enough: only an Amount
    /// request, matched case-insensitively, is mapped to this line's composite cell built from its
    /// section and line item.
    /// </summary>
    private static CellExplanation? Find(ExplanationSection? section, string key, SbaLiquidityProjectionResult row)
    {
        // Any key other than Amount gives null without searching.
        var amount = string.Equals(key, nameof(SbaLiquidityProjectionResult.Amount), StringComparison.OrdinalIgnoreCase)
            ? section?.FindByCell(LiquidityCell(row)) : null;
        // A null section or no step under the composite cell gives null.
        return amount == null ? null : new CellExplanation(amount, section!);
    }

    // ── Liquidity projection ──────────────────────────────────────────

    /// <summary>
    /// A projection line: the pool, the horizon and its funding ledger; a total adds its
    /// components. Rows of the same pool and horizon give every ratio behind the report.
    /// </summary>
    private static ExplanationSection LiquiditySection(SbaLiquidityProjectionResult row, BermudaSbaResultPackage sba, ExplanationContext ctx)
    {
        // The unit is the line's own currency, falling back to the context's reporting currency
        // when blank, before Code is applied.
        var unit = BermudaExplanationSupport.Code(string.IsNullOrWhiteSpace(row.Currency) ? ctx.ReportingCurrency : row.Currency);
        var b = new ExplanationBuilder(Regime, $"Bermuda SBA — liquidity, pool {row.Pool}", unit);
        // The horizon's name is lower-cased and its day count written with the invariant culture.
        b.Summary($"{row.ProjectionSet} ({row.Scenario}), cashflows up to {row.Horizon.ToLowerInvariant()} ({row.HorizonDays.ToString(System.Globalization.CultureInfo.InvariantCulture)} days) of the funding ledger at the scenario's feasible upper bound. Inflows are the sources of liquidity and outflows the uses. Amounts are in {unit}.");

        // Lines are selected by exact string equality on pool, projection set and horizon, so this
        // section covers every line of one report block.
        var rows = sba.LiquidityProjection.Where(x => x.Pool == row.Pool && x.ProjectionSet == row.ProjectionSet && x.Horizon == row.Horizon).ToList();
        // Keys of the two totals; they stay null when the block has no matching total line, which
        // turns the ratios into plain inputs.
        string? inflows = null, outflows = null;
        (string Title, string[] Sections, string Total)[] layout =
        [
            ("Sources of liquidity", ["Operating Inflows (sources of liquidity)", "Investing Inflows (sources of liquidity)"], "Total Sources of Liquidity"),
            ("Uses of liquidity", ["Operating Outflows (uses of liquidity)", "Investing Outflows (uses of liquidity)"], "Total Uses of Liquidity"),
        ];
        // Two passes: the first covers sources and the second uses; the layout lists which section
        // names feed each and which section holds its total.
        for (var set = 0; set < layout.Length; set++)
        {
            var (title, sections, total) = layout[set];
            b.Group(title, "Sums of the funding-ledger amounts of the dates up to the horizon.");
            var components = new List<string>();
            var index = 0;
            // Component lines are added in stored order and numbered from 1 within each pass.
            foreach (var line in rows.Where(x => sections.Contains(x.Section)))
            {
                index++;
                // Keys are sba.liq.in1, sba.liq.in2 for sources and sba.liq.out1 onward for uses;
                // each input is tagged with its line's composite cell.
                components.Add(b.Input($"sba.liq.{(total == layout[0].Total ? "in" : "out")}{index.ToString(System.Globalization.CultureInfo.InvariantCulture)}", Short(line.LineItem),
                    line.Amount, ExplanationFormat.Amount, $"{line.Section}: funding ledger up to {line.HorizonDays.ToString(System.Globalization.CultureInfo.InvariantCulture)} days",
                    cells: new[] { LiquidityCell(line) }));
            }

            // The total is the first line whose section name equals the total's section; if none
            // exists the components are shown without a total.
            if (rows.FirstOrDefault(x => x.Section == total) is { } totalRow)
            {
                // The total is a sum over this pass's component keys; it is tagged with its own
                // composite cell and its key is kept for the ratios.
                var totalKey = b.Sum(total == layout[0].Total ? "sba.liq.inflows" : "sba.liq.outflows", Short(total + ": " + totalRow.LineItem),
                    totalRow.Amount, components, ExplanationFormat.Amount, "Sum of the lines above", cells: new[] { LiquidityCell(totalRow) });
                if (total == layout[0].Total)
                {
                    inflows = totalKey;
                }
                else
                {
                    outflows = totalKey;
                }
            }
        }

        // The ratio lines (cashflow ratio and liquidity coverage), with their explanations.
        b.Group("Liquidity Ratios", "Cashflow ratio = gross outflows ÷ gross inflows; liquidity coverage = gross inflows ÷ gross outflows.");
        // Only lines in the Liquidity Ratios section are explained here, in stored order.
        foreach (var line in rows.Where(x => x.Section == "Liquidity Ratios"))
        {
            // Coverage is recognised by its exact line item text; every other ratio line is
            // treated as the cashflow ratio.
            var coverage = line.LineItem == "Liquidity Coverage (Gross Inflows ÷ Gross Outflows)";
            var cells = new[] { LiquidityCell(line) };
            var label = coverage ? "Liquidity coverage" : "Cashflow ratio";
            // Without both totals there is nothing to divide, so the stored ratio is shown as an
            // input.
            if (inflows == null || outflows == null)
            {
                b.Input(coverage ? "sba.liq.coverage" : "sba.liq.ratio", label, line.Amount, ExplanationFormat.Rate,
                    "Liquidity Projection ratio line", cells: cells);
                continue;
            }

            // For the cashflow ratio, zero inflows, or an inflow step without a value, leave the
            // stored ratio as an input, since the division would have no meaningful result.
            if (!coverage && (b.Get(inflows)?.Value ?? 0d) == 0d)
            {
                b.Input("sba.liq.ratio", label, line.Amount, ExplanationFormat.Rate,
                    "No inflows in this horizon, so the ratio is shown as zero", cells: cells);
                continue;
            }

            // Operand order sets the division: coverage is inflows ÷ outflows and the cashflow
            // ratio is outflows ÷ inflows; with inflows 200 and outflows 150, coverage is about
            // 1.333 and the cashflow ratio 0.75.
            var operands = coverage ? new[] { inflows, outflows } : new[] { outflows, inflows };
            // The stored ratio is recorded with the "{0}/{1}" formula over the two total keys and
            // tagged with its line's composite cell.
            b.Calc(coverage ? "sba.liq.coverage" : "sba.liq.ratio", label, line.Amount, "{0}/{1}", operands,
                ExplanationFormat.Rate, coverage ? "Gross inflows ÷ gross outflows" : "Gross outflows ÷ gross inflows", cells: cells);
        }

        // The headline is the step of the line this section was built for; when that line has no
        // step here, the sources total is used, and when that is also missing there is no
        // headline.
        var focus = b.Section.FindByCell(LiquidityCell(row))?.Key ?? inflows;
        if (focus != null)
        {
            b.Headline(focus);
        }
        return b.Build();
    }

    /// <summary>
    /// Labels longer than 60 characters keep their first 57 and gain an ellipsis, so a 75-character
    /// label becomes exactly 60.
    /// </summary>
    private static string Short(string text) => text.Length <= 60 ? text : text[..57] + "...";

    /// <summary>One source of liquidity: its market value and the haircut applied to it.</summary>
    private static ExplanationSection LiquiditySourceSection(SbaLiquiditySourceResult row, ExplanationContext ctx)
    {
        // The unit is the source's currency, or the context's reporting currency when blank.
        var unit = BermudaExplanationSupport.Code(string.IsNullOrWhiteSpace(row.Currency) ? ctx.ReportingCurrency : row.Currency);
        var b = new ExplanationBuilder(Regime, $"Bermuda SBA — liquidity source, pool {row.Pool}", unit);
        b.Summary($"Liquidity bucket {row.Bucket}, horizon {row.Horizon.ToLowerInvariant()}: the selected assets' market value and the liquidity source after the insurer's haircut. Amounts are in {unit}.");
        b.Group("Liquidity source", "Market value × (1 − haircut).");
        // Gross value is the sum of the pool's selected assets in this bucket, before any haircut.
        var gross = b.Input("sba.src.gross", "Market value before haircut", row.GrossValue, ExplanationFormat.Amount,
            "Sum of the opening market values of the pool's selected assets in this liquidity bucket, converted to the pool currency",
            cells: new[] { nameof(SbaLiquiditySourceResult.GrossValue) });
        // The haircut is in percentage points, so 15 means 15%.
        var haircut = b.Input("sba.src.haircut", "Haircut (percentage points)", row.HaircutPct, ExplanationFormat.Number,
            "SBA liquidity haircuts section of the SBA sheet (insurer input)", cells: new[] { nameof(SbaLiquiditySourceResult.HaircutPct) });
        // Available value is gross × (1 − haircut ÷ 100): 1,000 with a 15 haircut gives 850.
        var available = b.Calc("sba.src.available", "Liquidity source after haircut", row.AvailableValue,
            "{0}*(1-{1}/100)", [gross, haircut], ExplanationFormat.Amount, "Market value × (1 − haircut ÷ 100)",
            cells: new[] { nameof(SbaLiquiditySourceResult.AvailableValue) });
        b.Headline(available);
        return b.Build();
    }

    // ── Sensitivity ──────────────────────────────────────────────────

    /// <summary>
    /// Sensitivity to the BMA interest-rate shocks: required assets at unshocked asset values,
    /// and required assets with the base curve and asset prices shocked and everything re-run.
    /// </summary>
    private static ExplanationSection SensitivitySection(SbaShockSensitivityResult row, BermudaSbaResultPackage sba, ExplanationContext ctx)
    {
        // Sensitivity amounts use the package's reporting unit.
        var unit = Unit(sba, ctx);
        // Only the shock named InterestDown is called downward; any other value is described as
        // upward.
        var down = row.Shock == "InterestDown" ? "downward" : "upward";
        var b = new ExplanationBuilder(Regime, $"Bermuda SBA — BSCR {down} interest shock", unit);
        b.Summary($"Sensitivity: the SBA re-run with the BMA {down} interest curve as the base curve and the asset values repriced at their calibrated spreads. The SBA result without the shock is the one reported and linked to the BSCR. Amounts are in {unit}.");

        b.Group("Opening assets", "Selected assets repriced on the shocked curve at their calibrated spreads.");
        var openShocked = b.Input("sba.sens.assets", "Opening asset value under the shock", row.OpeningAssetValue, ExplanationFormat.Amount,
            "Selected assets repriced on the shocked curve", cells: new[] { nameof(SbaShockSensitivityResult.OpeningAssetValue) });
        var openBase = b.Input("sba.sens.assets.base", "Opening asset value without the shock", row.UnshockedOpeningAssetValue, ExplanationFormat.Amount,
            "Selected assets at their market values");
        // The change is a calculation only when a change is stored; otherwise the row's message is
        // given as the reason, under the same cell.
        var openChange = row.OpeningAssetValueChange != null
            ? b.Calc("sba.sens.assets.change", "Change in opening asset value", row.OpeningAssetValueChange, "{0}-{1}", [openShocked, openBase],
                ExplanationFormat.Amount, "Under the shock − without the shock", cells: new[] { nameof(SbaShockSensitivityResult.OpeningAssetValueChange) })
            : b.NotApplicable("sba.sens.assets.change", "Change in opening asset value", $"Not available: {row.Message}", ExplanationFormat.Amount, cells: new[] { nameof(SbaShockSensitivityResult.OpeningAssetValueChange) });

        b.Group("Required assets", "Largest required assets over the SBA scenarios, re-solved on the shocked curve.");
        b.Input("sba.sens.base", "Base-scenario required assets under the shock", row.BaseRequiredAssets, ExplanationFormat.Amount,
            "SBA_Base scenario of the re-run", Regulation.Sba.RequiredAssets, cells: new[] { nameof(SbaShockSensitivityResult.BaseRequiredAssets) });
        // Binding scenarios of the re-run are listed in the source text, or a dash when blank.
        var sbaShocked = b.Input("sba.sens.worst", "Worst-scenario required assets under the shock", row.SbaRequiredAssets, ExplanationFormat.Amount,
            "Re-run pools; binding scenarios " + (string.IsNullOrWhiteSpace(row.BindingScenarios) ? "—" : row.BindingScenarios),
            Regulation.Sba.BindingScenario, cells: new[] { nameof(SbaShockSensitivityResult.SbaRequiredAssets) });
        // The unshocked figures carry no cells and are only operands of the change steps.
        var sbaBase = b.Input("sba.sens.worst.base", "Worst-scenario required assets without the shock", row.UnshockedSbaRequiredAssets, ExplanationFormat.Amount,
            "SBA result reported on the Bermuda SBA tab", Regulation.Sba.BindingScenario);
        // The change is shocked minus unshocked: 1,050 against 1,000 gives 50; a missing change
        // reuses the row's message.
        var sbaChange = row.SbaRequiredAssetsChange != null
            ? b.Calc("sba.sens.change", "Change in worst-scenario required assets", row.SbaRequiredAssetsChange, "{0}-{1}", [sbaShocked, sbaBase], ExplanationFormat.Amount,
                "Under the shock − without the shock", Regulation.Sba.BindingScenario, cells: new[] { nameof(SbaShockSensitivityResult.SbaRequiredAssetsChange) })
            : b.NotApplicable("sba.sens.change", "Change in worst-scenario required assets", $"Not available: {row.Message}", ExplanationFormat.Amount, Regulation.Sba.BindingScenario, new[] { nameof(SbaShockSensitivityResult.SbaRequiredAssetsChange) });

        // The headline is the change in worst-scenario required assets, or its NotApplicable step.
        b.Headline(sbaChange);
        return b.Build();
    }
}
