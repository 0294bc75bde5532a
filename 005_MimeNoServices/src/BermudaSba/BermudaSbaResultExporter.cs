/*
 * Packages a finished Bermuda SBA run and the workbook snapshot it came from into one zip archive
 * of JSON, CSV and README entries. Export checks its arguments and builds every CSV table in
 * memory with StringBuilders through the Csv and Cell helpers. It then streams each table into its
 * own archive entry through the local Write function. The archive is written to a randomly named
 * temporary file beside the target and moved onto the requested path only after it has been
 * closed, so a failure or cancellation leaves any existing file at that path as it was. The
 * cancellation token is rechecked per scenario, per ledger row, per entry and once more before the
 * move.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using MimeNo.Engine.Bermuda.SbaV1;

namespace MimeNo.Services.BermudaSba;

/// <summary>
/// Holds no state besides the read-only invariant culture field.
/// </summary>
public static class BermudaSbaResultExporter
{
    /// <summary>
    /// The reconciliation and derivative trajectory tables join result pools and scenarios against
    /// snapshot.Input by pool name, scenario name and exact date, so result and snapshot are
    /// expected to describe the same run.
    /// </summary>
    public static void Export(
        string path,
        SbaWorkbookSnapshot snapshot,
        BermudaSbaResultPackage result,
        CancellationToken token = default)
    {
        // Null, empty or whitespace paths fail with ArgumentException before anything touches the
        // file system.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(result);
        // Checking cancellation up front means a cancelled token never creates the target
        // directory.
        token.ThrowIfCancellationRequested();
        // Resolving to a full path first means the extension and overwrite checks look at the same
        // absolute form that the final move writes to; relative paths resolve against the current
        // directory.
        var fullPath = Path.GetFullPath(path);
        if (!Path.GetExtension(fullPath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("SBA exports must use a .zip filename.");
        // The comparison ignores case and uses WorkbookPath exactly as stored, so it catches the
        // input workbook only when that stored path is in the same absolute form.
        if (fullPath.Equals(snapshot.WorkbookPath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("An export cannot overwrite the input workbook.");
        var directory = Path.GetDirectoryName(fullPath)!;
        Directory.CreateDirectory(directory);
        // The name joins a leading dot, a 32-digit GUID and a .tmp suffix, so parallel exports
        // into one folder do not collide. Because it sits in the target folder, the final move
        // stays within that folder.
        var temp = Path.Combine(directory, ".sba-export-" + Guid.NewGuid().ToString("N") + ".tmp");
        // The finally block deletes the temporary file after any exception; after a successful
        // move the temp path no longer exists, so the delete is skipped.
        try
        {
            // The zip is complete only once the archive is disposed, because Create mode writes
            // the central directory on disposal; that is why the move waits until this using block
            // has closed.
            using (var archive = ZipFile.Open(temp, ZipArchiveMode.Create))
            {
                // JSON entries use the SbaInput.Json serializer options and are written without a
                // byte-order mark, since csv defaults to false.
                Write("input.normalized.json", JsonSerializer.Serialize(snapshot.Input, SbaInput.Json));
                Write("sba.results.json", JsonSerializer.Serialize(result, SbaInput.Json));
                // Pairs the raw row counts from loading with the asset and liability counts after
                // generation, so the two can be compared. Only the workbook file name is stored,
                // not its folder. ExportedUtc is the time of writing, not of the calculation.
                Write("snapshot.json", JsonSerializer.Serialize(new
                {
                    workbook = Path.GetFileName(snapshot.WorkbookPath),
                    snapshot.Sha256,
                    snapshot.LoadedUtc,
                    ExportedUtc = DateTime.UtcNow,
                    snapshot.AssetRows,
                    snapshot.LiabilityRows,
                    snapshot.DatedLiabilityEvents,
                    AssetsAfterGeneration = snapshot.Input.Assets.Count,
                    LiabilitiesAfterGeneration = snapshot.Input.Liabilities.Count,
                    source = "Saved workbook; the app's SBA calculation; independent of the BSCR and of edits in the main run"
                }, SbaInput.Json));

                // Each table starts with a quoted header row. Every later Csv call must pass its
                // cells in the same order as that header, because columns are matched by position
                // only.
                var scenarios = new StringBuilder();
                Csv(scenarios, "Pool","Currency","Scenario","Status","RequiredAssets","FeasibleUpperBound","InfeasibleLowerBound","Iterations","Evaluations","BoundaryBelowFeasible","TrialFeasible","MinimumCash","FirstFailureDate","Message");
                var pools = new StringBuilder();
                Csv(pools, "Pool","Currency","Status","BaseRequiredAssets","WorstRequiredAssets","BindingScenario");
                var ledger = new StringBuilder();
                // These column names are the export's own: DerivativeSettlement and DerivativeFee
                // are filled from the ledger row's HedgeSettlement and HedgeFee.
                Csv(ledger, "Pool","Currency","Scenario","SolverStatus","Date","OpeningCash","CashInterest","AssetReceiptsBeforeCreditCost","AssetReceipts","DefaultCostCashflowHaircut","DowngradeCostCashflowHaircut","AdditionalCreditCostCashflowHaircut","LiabilityBenefits","LiabilityPremiums","LiabilityExpenses","LiabilityReinsuranceIn","LiabilityReinsuranceOut","LiabilityNetOutgo","DerivativeSettlement","DerivativeFee","CounterpartyDefaultLoss","CollateralChange","RestrictedCollateral","GrossAssetSales","FundingGrossAssetSales","RebalanceGrossAssetSales","RebalancePurchases","SaleCosts","EndingCash","CreditUnitsLost","FundingFailure");
                var sales = new StringBuilder();
                Csv(sales, "Pool","Currency","Scenario","Date","AssetId","Purpose","Units","GrossProceeds");
                var assets = new StringBuilder();
                Csv(assets, "Pool","PoolCurrency","Scenario","Date","AssetId","AssetCurrency","FXRate","Bucket","Kind","CreditCostTable","CreditRating","OpeningUnits","CreditUnitsLost","BaseDefaultCostPct","BaseDowngradeCostPct","AdditionalDefaultCostPct","AdditionalDowngradeCostPct","EffectiveAnnualCreditCostPct","CumulativeCreditHaircutPct","ContractualReceiptBeforeCreditCost","ContractualReceipt","DefaultCostCashflowHaircut","DowngradeCostCashflowHaircut","AdditionalCreditCostCashflowHaircut","FundingUnitsSold","RebalanceUnitsSold","UnitsPurchased","ClosingUnits","ModelPrice","ClosingMarketValue");
                var traj = new StringBuilder();
                Csv(traj,"Pool","Currency","Scenario","Date","Bucket","TargetWeight","PreTradeValue","PreTradeWeight","GrossSales","Purchases","PostTradeValue","PostTradeWeight","UnavailableTargetValue");
                var reconciliation = new StringBuilder();
                // Each comparison group is the ledger amount, then the line-item total, then the
                // ledger minus the line-item total.
                Csv(reconciliation,"Pool","Currency","Scenario","Date",
                    "LedgerAssetReceipts","LineItemAssetReceipts","AssetReceiptDifference",
                    "LedgerLiabilityNetOutgo","LineItemLiabilityNetOutgo","LiabilityDifference",
                    "LedgerGrossAssetSales","LineItemGrossAssetSales","AssetSaleDifference",
                    "LedgerRebalancePurchases","LineItemRebalancePurchases","PurchaseDifference");
                // The coverage table is fixed descriptive text, except for the coverage cell of
                // the BSCR sensitivity row.
                var coverage = new StringBuilder();
                Csv(coverage,"Requirement area","Coverage","Evidence or limitation");
                Csv(coverage,"Nine prescribed interest-rate scenarios","Implemented","Base plus eight workbook shock paths; paths are exported in shock_paths.csv.");
                Csv(coverage,"Forward-rolled curves and scenario asset prices","Implemented","Forward rates are derived from the opening zero curve; remaining cashflows are repriced under each path.");
                Csv(coverage,"Asset and liability cashflows at annual or finer intervals","Implemented with controlled inputs","Every entered event date is projected. Plain/loan cashflows may be generated from visible terms; structured assets use explicit scenario schedules.");
                Csv(coverage,"BRATEDOR/reinvestment by asset class, rating and tenor","Implemented with user inputs","Workbook buckets encode class/CQS/tenor and are rebalanced to an interpolated glidepath. Eligibility and acquisition approval are user inputs.");
                Csv(coverage,"Default and downgrade costs","Implemented","The February 2026 BMA tables, user tables, senior-unsecured floors, additions, phase-in and cumulative cashflow haircuts are explicit and exported.");
                Csv(coverage,"Transaction costs, asset sales and liquidity","Implemented with insurer assumptions","Scenario prices, sale costs, sellability and user liquidity haircuts are applied; market-depth assumptions remain insurer inputs.");
                Csv(coverage,"Structured assets, mortgages, derivatives and optionality","Input-driven","Generated amortisation/prepayment/call/PIK terms and explicit scenario asset/derivative schedules are supported. Proprietary waterfall and valuation models are not built in: enter their scenario schedules.");
                Csv(coverage,"Multi-currency treatment","Implemented","All foreign cashflows and prices use explicit scenario FX paths; missing currency pairs fail validation.");
                Csv(coverage,"Lapse Profile schedule","Implemented with user evidence","lapse_profile.csv allocates calculated current SBA BEL across enabled official categories and preserves all entered fields.");
                Csv(coverage,"Liquidity Projection schedules","Implemented","liquidity_projection.csv holds the baseline, stressed fast-moving and stressed slow-moving sets by horizon: operating and investing inflows (sources of liquidity) and outflows (uses of liquidity), their totals, the cashflow ratio (outflows ÷ inflows) and the liquidity coverage (inflows ÷ outflows); liquidity_sources.csv holds each liquidity bucket's market value before and after the insurer's haircut.");
                // This cell follows whether the result carries any BSCR shock sensitivities; the
                // same count decides further down whether bscr_shock_sensitivity.csv is written at
                // all.
                Csv(coverage,"SBA under the BSCR interest shocks",result.BscrShockSensitivities.Count>0?"Sensitivity run":"Not requested","bscr_shock_sensitivity.csv re-runs the SBA with the BMA downward and upward interest curves as the base curve (optional; BscrShockSensitivity setting).");
                Csv(coverage,"SBA Analysis of Change","Implemented as controlled bridge","sba_analysis_of_change.csv preserves model-run/estimate methods and tests closing BEL reconciliation.");
                Csv(coverage,"Regulatory approvals, governance and attestation","Evidence register implemented","governance_evidence.csv and compliance_checks.csv record which evidence is complete.");
                // One FX provider, built from the snapshot input, serves every reconciliation row
                // and converts liability cashflows into pool currency per scenario and projection
                // year.
                var fxProvider = new BermudaSbaFxProvider(snapshot.Input);
                foreach (var pool in result.Pools)
                {
                    // Written once per pool, before its scenarios, so pool_summary.csv has one
                    // line per result pool.
                    Csv(pools,pool.Pool,pool.Currency,pool.Status,pool.BaseRequiredAssets,pool.WorstRequiredAssets,pool.BindingScenario);
                    foreach(var scenario in pool.Scenarios)
                    {
                        // Rechecked per scenario and per ledger row because the nested loops below
                        // can run long.
                        token.ThrowIfCancellationRequested();
                        // When a scenario has no trial, the trial-derived cells (feasibility,
                        // minimum cash, first failure date) are null and become empty cells rather
                        // than FALSE or zero.
                        Csv(scenarios,pool.Pool,pool.Currency,scenario.Scenario,scenario.Status,scenario.RequiredAssets,scenario.FeasibleUpperBound,scenario.InfeasibleLowerBound,scenario.Iterations,scenario.Evaluations,scenario.BoundaryBelowFeasible,scenario.Trial?.Feasible,scenario.Trial?.MinimumCash,scenario.Trial?.FirstFailureDate,scenario.Message);
                        // A missing trial yields an empty list, so that scenario adds no ledger,
                        // sale or reconciliation rows.
                        foreach(var row in scenario.Trial?.Ledger ?? new List<SbaLedgerRow>())
                        {
                            token.ThrowIfCancellationRequested();
                            Csv(ledger,pool.Pool,pool.Currency,scenario.Scenario,scenario.Status,row.Date,row.OpeningCash,row.CashInterest,row.AssetReceiptsBeforeCreditCost,row.AssetReceipts,row.DefaultCostCashflowHaircut,row.DowngradeCostCashflowHaircut,row.AdditionalCreditCostCashflowHaircut,row.LiabilityBenefits,row.LiabilityPremiums,row.LiabilityExpenses,row.LiabilityReinsuranceIn,row.LiabilityReinsuranceOut,row.LiabilityNetOutgo,row.HedgeSettlement,row.HedgeFee,row.CounterpartyDefaultLoss,row.CollateralChange,row.RestrictedCollateral,row.GrossAssetSales,row.FundingGrossAssetSales,row.RebalanceGrossAssetSales,row.RebalancePurchases,row.SaleCosts,row.EndingCash,row.CreditUnitsLost,row.FundingFailure);
                            foreach(var sale in row.Sales)
                                Csv(sales,pool.Pool,pool.Currency,scenario.Scenario,row.Date,sale.AssetId,sale.Purpose,sale.Units,sale.GrossProceeds);
                            // Trial is non-null inside this loop, since the ledger being iterated
                            // came from it. Matching is by exact Date equality, and the whole
                            // trajectory is rescanned for each ledger row, so the work grows with
                            // ledger rows times trajectory rows.
                            var aggregateRows=scenario.Trial!.AssetTrajectory.Where(x=>x.Date==row.Date).ToArray();
                            // Any negative year count from Years is clamped to 0, so dates before
                            // the valuation date look up FX at the opening year.
                            var projectionYear=Math.Max(0d,SharedProjectionKernel.Years(snapshot.Input.ValuationDate,row.Date));
                            // Recomputes net outgo for this date apart from the ledger: every
                            // cashflow dated exactly on row.Date, from every liability in the
                            // pool, converted into pool currency. For example, a net outgo of 100
                            // at a rate of 1.25 to the pool currency contributes 125.
                            var liabilityFx=snapshot.Input.Liabilities.Where(x=>x.Pool==pool.Pool)
                                .SelectMany(x=>x.Cashflows.Where(cf=>cf.Date==row.Date)
                                    .Select(cf=>(Liability:x,Cashflow:cf)))
                                .Sum(x=>x.Cashflow.NetOutgo*fxProvider.Rate(x.Liability.Currency,pool.Currency,scenario.Scenario,projectionYear));
                            // Receipts are totalled from ContractualReceipt, the after-credit-cost
                            // amount, to match the ledger's AssetReceipts rather than
                            // AssetReceiptsBeforeCreditCost.
                            var receiptLineItemTotal=aggregateRows.Sum(x=>x.ContractualReceipt);
                            // Sales count both funding and rebalance units at ModelPrice; e.g. 10
                            // funding units plus 5 rebalance units at price 98 give 15 × 98 =
                            // 1470, which is set against GrossAssetSales.
                            var saleLineItemTotal=aggregateRows.Sum(x=>(x.FundingUnitsSold+x.RebalanceUnitsSold)*x.ModelPrice);
                            var purchaseLineItemTotal=aggregateRows.Sum(x=>x.UnitsPurchased*x.ModelPrice);
                            // Differences are ledger minus line-item, so a positive value means
                            // the ledger holds more than the per-asset or per-liability detail
                            // accounts for. For example, ledger receipts of 1000 against line
                            // items of 999.5 give 0.5.
                            Csv(reconciliation,pool.Pool,pool.Currency,scenario.Scenario,row.Date,
                                row.AssetReceipts,receiptLineItemTotal,row.AssetReceipts-receiptLineItemTotal,
                                row.LiabilityNetOutgo,liabilityFx,row.LiabilityNetOutgo-liabilityFx,
                                row.GrossAssetSales,saleLineItemTotal,row.GrossAssetSales-saleLineItemTotal,
                                row.RebalancePurchases,purchaseLineItemTotal,row.RebalancePurchases-purchaseLineItemTotal);
                        }
                        // Asset and allocation trajectories are written per scenario after its
                        // ledger, in the trial's own row order. OfficialDefaultCostPct and
                        // OfficialDowngradeCostPct fill the BaseDefaultCostPct and
                        // BaseDowngradeCostPct columns.
                        foreach (var a in scenario.Trial?.AssetTrajectory ?? new List<SbaAssetProjectionRow>())
                            Csv(assets,pool.Pool,pool.Currency,scenario.Scenario,a.Date,a.AssetId,a.Currency,a.FxRate,a.Bucket,a.Kind,a.CreditCostTable,a.CreditRating,a.OpeningUnits,a.CreditUnitsLost,a.OfficialDefaultCostPct,a.OfficialDowngradeCostPct,a.AdditionalDefaultCostPct,a.AdditionalDowngradeCostPct,a.EffectiveAnnualCreditCostPct,a.CumulativeCreditHaircutPct,a.ContractualReceiptBeforeCreditCost,a.ContractualReceipt,a.DefaultCostCashflowHaircut,a.DowngradeCostCashflowHaircut,a.AdditionalCreditCostCashflowHaircut,a.FundingUnitsSold,a.RebalanceUnitsSold,a.UnitsPurchased,a.ClosingUnits,a.ModelPrice,a.ClosingMarketValue);
                        foreach (var r in scenario.Trial?.AllocationTrajectory ?? new List<SbaAllocationProjectionRow>())
                            Csv(traj,pool.Pool,pool.Currency,scenario.Scenario,r.Date,r.Bucket,r.TargetWeight,r.PreTradeValue,r.PreTradeWeight,r.GrossSales,r.Purchases,r.PostTradeValue,r.PostTradeWeight,r.UnavailableTargetValue);
                    }
                }
                // The remaining tables copy snapshot inputs and result sections one row per item,
                // outside the pool and scenario loop.
                var liabilities = new StringBuilder();
                Csv(liabilities,"LiabilityId","Pool","Currency","Date","Benefits","Premiums","Expenses","ReinsuranceIn","ReinsuranceOut","NetOutgo");
                // A liability with no cashflows writes no row here, unlike the assets below.
                foreach (var l in snapshot.Input.Liabilities)
                    foreach (var cf in l.Cashflows)
                        Csv(liabilities,l.Id,l.Pool,l.Currency,cf.Date,cf.Benefits,cf.Premiums,cf.Expenses,cf.ReinsuranceIn,cf.ReinsuranceOut,cf.NetOutgo);
                var workbookAssets = new StringBuilder();
                Csv(workbookAssets,"AssetId","Pool","Currency","Kind","AssetClass","Bucket","CashflowMethod","OptionAssumption","OpeningMarketValue","CreditCostTable","CreditCostFloorTable","CreditRating","AdditionalDefaultCostPct","AdditionalDowngradeCostPct","DowngradePhaseInPct","CreditCostExempt","Scenario","Date","Interest","Principal","Prepayment","CallRedemption","Recovery","Fees","ContractualAmount","FloatingNotional","AccrualYears","Sellable");
                foreach (var a in snapshot.Input.Assets)
                {
                    // An asset without cashflows still gets one row carrying its static terms,
                    // with blank scenario, date and amount columns, so every input asset appears
                    // in asset_cashflows.csv.
                    if (a.Cashflows.Count == 0)
                    {
                        // The typed nulls keep one argument per header column; each boxes to null
                        // and so writes an empty cell.
                        Csv(workbookAssets,a.Id,a.Pool,a.Currency,a.Kind,a.AssetClass,a.AllocationBucket,a.CashflowMethod,a.OptionAssumption,a.MarketValue,a.CreditCostTable,a.CreditCostFloorTable,a.CreditRating,a.AdditionalDefaultCostPct,a.AdditionalDowngradeCostPct,a.DowngradePhaseInPct,SbaCreditCostExemption.Applies(a),(string?)null,(DateTime?)null,(double?)null,(double?)null,(double?)null,(double?)null,(double?)null,(double?)null,(double?)null,(double?)null,(double?)null,a.Sellable);
                        continue;
                    }
                    // Otherwise the static asset terms are repeated on each cashflow row.
                    foreach (var cf in a.Cashflows)
                        Csv(workbookAssets,a.Id,a.Pool,a.Currency,a.Kind,a.AssetClass,a.AllocationBucket,a.CashflowMethod,a.OptionAssumption,a.MarketValue,a.CreditCostTable,a.CreditCostFloorTable,a.CreditRating,a.AdditionalDefaultCostPct,a.AdditionalDowngradeCostPct,a.DowngradePhaseInPct,SbaCreditCostExemption.Applies(a),cf.Scenario,cf.Date,cf.Interest,cf.Principal,cf.Prepayment,cf.CallRedemption,cf.Recovery,cf.Fees,cf.Amount,cf.FloatingNotional,cf.AccrualYears,a.Sellable);
                }
                var hedges = new StringBuilder();
                Csv(hedges,"DerivativeId","Pool","SettlementCurrency","Scenario","Date","Settlement","Fee","CollateralBalance","InitialMarginBalance","CounterpartyDefaultLoss","ValuationMethod","ApprovalReference");
                foreach (var h in snapshot.Input.Hedges)
                    Csv(hedges,h.Id,h.Pool,h.Currency,h.Scenario,h.Date,h.Settlement,h.Fee,h.CollateralBalance,h.InitialMarginBalance,h.CounterpartyDefaultLoss,h.ValuationMethod,h.ApprovalReference);
                var hedgeTrajectory = new StringBuilder();
                Csv(hedgeTrajectory,"Pool","PoolCurrency","Scenario","DerivativeId","SettlementCurrency","Date","Settlement","Fee","CollateralBalance","InitialMarginBalance","CounterpartyDefaultLoss","ValuationMethod","ApprovalReference");
                // Expands derivative events per result pool and scenario. An event whose Scenario
                // is "*" is repeated under every scenario of its pool, so one wildcard event in a
                // pool with nine scenarios yields nine rows. Events for pools absent from
                // result.Pools produce no rows.
                foreach (var p in result.Pools)
                foreach (var scenario in p.Scenarios)
                    foreach (var h in snapshot.Input.Hedges.Where(x=>x.Pool==p.Pool&&(x.Scenario=="*"||x.Scenario==scenario.Scenario)))
                        Csv(hedgeTrajectory,p.Pool,p.Currency,scenario.Scenario,h.Id,h.Currency,h.Date,h.Settlement,h.Fee,h.CollateralBalance,h.InitialMarginBalance,h.CounterpartyDefaultLoss,h.ValuationMethod,h.ApprovalReference);
                var curves = new StringBuilder();
                Csv(curves,"Currency","TenorYears","BaseZeroRate");
                // Nodes are positional pairs: element 0 is the tenor in years and element 1 the
                // base zero rate here, or the shock in basis points in the shock table.
                foreach (var c in snapshot.Input.Curves)
                    foreach (var n in c.Nodes)
                        Csv(curves,c.Currency,n[0],n[1]);
                var shocks = new StringBuilder();
                Csv(shocks,"Scenario","ProjectionYear","TenorYears","ShockBp");
                foreach (var s in snapshot.Input.Shocks)
                    foreach (var n in s.Nodes)
                        Csv(shocks,s.Scenario,s.Year,n[0],n[1]);
                var fx = new StringBuilder();
                Csv(fx,"Scenario","Currency","ReportingCurrency","ProjectionYear","Rate","Source");
                foreach (var r in snapshot.Input.FxRates)
                    Csv(fx,r.Scenario,r.Currency,r.ReportingCurrency,r.Year,r.Rate,r.Source);
                var defaultDowngradeTables = new StringBuilder();
                Csv(defaultDowngradeTables,"TableId","AssetType","Source","Component","Rating","TenorYear","AnnualCostPct","ApprovalReference","Rationale");
                foreach (var r in snapshot.Input.CreditCostRates)
                    Csv(defaultDowngradeTables,r.TableId,r.AssetType,r.Source,r.Component,r.Rating,r.TenorYear,r.AnnualCostPct,r.ApprovalReference,r.Rationale);
                var defaultDowngradeMapping = new StringBuilder();
                Csv(defaultDowngradeMapping,"AssetId","AssetClass","CreditCostTable","FloorTable","Rating","AdditionalDefaultCostPct","AdditionalDowngradeCostPct","DowngradePhaseInPct","ExemptFlag","ExemptReason","ExemptionApplied","ExemptionCheck","ApprovalReference");
                // ExemptionApplied, from SbaCreditCostExemption.Applies, sits beside the raw
                // ExemptFlag so the two can be compared. The check detail is computed only for
                // assets that set CreditCostExempt and is blank otherwise.
                foreach (var a in snapshot.Input.Assets)
                    Csv(defaultDowngradeMapping,a.Id,a.AssetClass,a.CreditCostTable,a.CreditCostFloorTable,a.CreditRating,a.AdditionalDefaultCostPct,a.AdditionalDowngradeCostPct,a.DowngradePhaseInPct,a.CreditCostExempt,a.CreditCostExemptReason,SbaCreditCostExemption.Applies(a),a.CreditCostExempt?SbaCreditCostExemption.Check(a).Detail:"",a.CreditApprovalReference);

                var calibration = new StringBuilder();
                Csv(calibration,"AssetId","ContinuousSpread","PriceResidual");
                foreach (var c in result.AssetCalibration)
                    Csv(calibration,c.AssetId,c.ContinuousSpread,c.PriceResidual);
                // Liquidity rows arrive already shaped in the result; this loop only flattens them
                // in header order.
                var liquidityProjection = new StringBuilder();
                Csv(liquidityProjection,"Pool","Currency","ProjectionSet","Scenario","Horizon","HorizonDays","Section","LineItem","Amount");
                foreach (var row in result.LiquidityProjection)
                    Csv(liquidityProjection,row.Pool,row.Currency,row.ProjectionSet,row.Scenario,row.Horizon,row.HorizonDays,row.Section,row.LineItem,row.Amount);
                var liquiditySources = new StringBuilder();
                Csv(liquiditySources,"Pool","Currency","LiquidityBucket","Horizon","MarketValueBeforeHaircut","HaircutPct","LiquiditySourceAfterHaircut","AffiliateRelated");
                // GrossValue fills MarketValueBeforeHaircut and AvailableValue fills
                // LiquiditySourceAfterHaircut.
                foreach (var row in result.LiquiditySources)
                    Csv(liquiditySources,row.Pool,row.Currency,row.Bucket,row.Horizon,row.GrossValue,row.HaircutPct,row.AvailableValue,row.AffiliateRelated);
                var lapse = new StringBuilder();
                Csv(lapse,"Region","BSCRLapseCategory","Product","ThreeTimesBaseLapsePct","BMAFloor","CurrentSBABEL","CurrentStandardApproachBEL","PriorSBABEL","PriorStandardApproachBEL","AccountValue","CashSurrenderValue","RequiredCapitalWithoutManagementActions","RequiredCapitalWithManagementActions","PriorYearLapsePayments","CurrentYearLapsePayments","TimeRestraintNormalDays","TimeRestraintStressedDays","EvidenceReference");
                // Lapse, analysis-of-change and compliance rows are copied field by field from the
                // result with no derivation.
                foreach (var row in result.LapseProfile)
                    Csv(lapse,row.Region,row.BscrCategory,row.Product,row.ThreeTimesBaseLapsePct,row.BmaFloor,row.CurrentSbaBel,row.CurrentStandardApproachBel,row.PriorSbaBel,row.PriorStandardApproachBel,row.AccountValue,row.CashSurrenderValue,row.RequiredCapitalWithoutManagementActions,row.RequiredCapitalWithManagementActions,row.PriorYearLapsePayments,row.CurrentYearLapsePayments,row.TimeRestraintNormalDays,row.TimeRestraintStressedDays,row.EvidenceReference);
                var aoc = new StringBuilder();
                Csv(aoc,"Pool","Step","Description","BELAfterStep","Change","Percentage","ImpliedSBASpread","Method","Comment","ReconcilesToCalculatedClosingBEL");
                foreach (var row in result.AnalysisOfChange)
                    Csv(aoc,row.Pool,row.Step,row.Description,row.BelAfterStep,row.Change,row.Percentage,row.ImpliedSbaSpread,row.Method,row.Comment,row.ReconcilesToCalculatedClosingBel);
                var governance = new StringBuilder();
                Csv(governance,"EvidenceId","Area","Owner","ControlFunctionReviewer","ApprovalStatus","ApprovalDate","BoardOrCommittee","BMAApprovalRequired","BMAApprovalReference","AttestationStatus","EvidenceReference","NextReviewDate","Notes");
                // Governance evidence comes from the workbook input, not from the calculated
                // result.
                foreach (var row in snapshot.Input.GovernanceEvidence)
                    Csv(governance,row.EvidenceId,row.Area,row.Owner,row.ControlFunctionReviewer,row.ApprovalStatus,row.ApprovalDate,row.BoardOrCommittee,row.BmaApprovalRequired,row.BmaApprovalReference,row.AttestationStatus,row.EvidenceReference,row.NextReviewDate,row.Notes);
                var bscrShocks = new StringBuilder();
                Csv(bscrShocks,"Shock","Status","OpeningAssetValue","OpeningAssetValueChange","BaseRequiredAssets","SbaRequiredAssets","SbaRequiredAssetsWithoutShock","SbaRequiredAssetsChange","BindingScenarios","Message");
                // UnshockedSbaRequiredAssets fills the SbaRequiredAssetsWithoutShock column.
                foreach (var row in result.BscrShockSensitivities)
                    Csv(bscrShocks,row.Shock,row.Status,row.OpeningAssetValue,row.OpeningAssetValueChange,row.BaseRequiredAssets,row.SbaRequiredAssets,row.UnshockedSbaRequiredAssets,row.SbaRequiredAssetsChange,row.BindingScenarios,row.Message);
                var compliance = new StringBuilder();
                Csv(compliance,"Area","Status","Evidence");
                foreach (var row in result.ComplianceChecks)
                    Csv(compliance,row.Area,row.Status,row.Evidence);

                // Entries are written in this fixed order only after every table is complete, so a
                // cancellation while the tables are built leaves only the three JSON entries in
                // the temporary file before it is deleted. Passing true gives each CSV entry a
                // UTF-8 byte-order mark.
                Write("scenario_summary.csv", scenarios.ToString(),true);
                Write("pool_summary.csv", pools.ToString(),true);
                Write("funding_ledger.csv", ledger.ToString(),true);
                Write("asset_sales.csv", sales.ToString(),true);
                Write("asset_trajectory.csv", assets.ToString(),true);
                Write("bratedor_trajectory.csv", traj.ToString(),true);
                Write("liability_cashflows.csv", liabilities.ToString(),true);
                Write("asset_cashflows.csv", workbookAssets.ToString(),true);
                Write("derivative_events.csv", hedges.ToString(),true);
                Write("derivative_trajectory.csv", hedgeTrajectory.ToString(),true);
                Write("curve_nodes.csv", curves.ToString(),true);
                Write("shock_paths.csv", shocks.ToString(),true);
                Write("fx_paths.csv", fx.ToString(),true);
                Write("default_downgrade_tables.csv", defaultDowngradeTables.ToString(),true);
                Write("default_downgrade_mapping.csv", defaultDowngradeMapping.ToString(),true);
                Write("asset_calibration.csv", calibration.ToString(),true);
                Write("reconciliation.csv", reconciliation.ToString(),true);
                Write("lapse_profile.csv", lapse.ToString(),true);
                Write("liquidity_projection.csv", liquidityProjection.ToString(),true);
                Write("liquidity_sources.csv", liquiditySources.ToString(),true);
                Write("sba_analysis_of_change.csv", aoc.ToString(),true);
                Write("governance_evidence.csv", governance.ToString(),true);
                Write("compliance_checks.csv", compliance.ToString(),true);
                Write("regulatory_coverage.csv", coverage.ToString(),true);
                // Skipped when there are no sensitivities, matching the Not requested coverage
                // row.
                if (result.BscrShockSensitivities.Count>0)
                    Write("bscr_shock_sensitivity.csv", bscrShocks.ToString(),true);
                // README values are interpolated with the current culture, unlike the invariant
                // CSV cells; LoadedUtc alone uses the round-trip O format. The trailing lines join
                // snapshot notes, limitations and curve warnings, with exact duplicate strings
                // dropped.
                Write("README.txt",
                    "Bermuda SBA — SCR Calculator module\n" +
                    $"Status: {result.Status}\nFiling readiness: {result.FilingReadiness}\nValuation date: {result.ValuationDate}\nReporting currency: {result.ReportingCurrency}\n" +
                    $"Source workbook: {Path.GetFileName(snapshot.WorkbookPath)}\nSHA-256: {snapshot.Sha256}\nLoaded UTC: {snapshot.LoadedUtc:O}\n\n" +
                    "These results are separate from the main run and BSCR. No offset is applied. Missing/nonconverged requirements are unavailable, not zero. A failed scenario may carry a feasible-bound trial ledger for investigation; this is not a converged reserve.\n"+
                    "Validation detail: asset_trajectory.csv contains every selected asset/date/scenario state, explicit D&D rates and cashflow haircuts; liability_cashflows.csv preserves each selected liability line and component; bratedor_trajectory.csv shows targets and trades; reconciliation.csv ties line-item totals to the funding ledger. FX, derivative, curve, shock, calibration, liquidity, lapse, AoC, governance and compliance evidence are included.\n"+
                    "Regulatory scope: regulatory_coverage.csv describes the implemented calculation/evidence framework. A status of Ready means the configured evidence checks passed.\n"+
                    "Amounts are full currency units; rates and units are identified in the JSON input. CSV text is protected against spreadsheet formula injection; JSON retains original IDs.\n\n" + string.Join("\n",snapshot.Notes.Concat(result.Limitations).Concat(result.CurveWarnings).Distinct()));

                // A local function, so every entry shares the open archive and the token; it can
                // be called above its declaration, as the JSON entries are. A csv value of true
                // makes the encoder emit a byte-order mark.
                void Write(string name,string text,bool csv=false)
                {
                    token.ThrowIfCancellationRequested();
                    // The using declaration disposes the entry stream when Write returns. Create
                    // mode allows only one open entry stream at a time, so each must be closed
                    // before the next CreateEntry.
                    using var writer=new StreamWriter(archive.CreateEntry(name,CompressionLevel.Optimal).Open(),new UTF8Encoding(csv));
                    writer.Write(text);
                }
            }
            // Checked again after the archive is closed, so a cancellation that arrives during the
            // final entries still stops the target from being replaced.
            token.ThrowIfCancellationRequested();
            // overwrite: true replaces an earlier export at the same path; the input workbook was
            // already excluded above.
            File.Move(temp,fullPath,overwrite:true);
        }
        finally { if(File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// A shared invariant culture keeps numbers and dates independent of the machine's regional
    /// settings.
    /// </summary>
    static readonly CultureInfo Inv=CultureInfo.InvariantCulture;
    /// <summary>
    /// Appends one comma-separated line. AppendLine uses Environment.NewLine, so line endings
    /// follow the platform the export runs on.
    /// </summary>
    static void Csv(StringBuilder output,params object?[] cells)
        => output.AppendLine(string.Join(",",cells.Select(Cell)));
    /// <summary>
    /// Formats one cell. Null, double, int and bool are written bare; everything else is converted
    /// with the invariant culture, guarded and quoted.
    /// </summary>
    static string Cell(object? value)
    {
        // Null, including a boxed empty nullable, becomes an empty unquoted cell.
        if(value==null) return "";
        // G17 keeps enough digits to round-trip any double exactly; e.g. 0.1 is written as
        // 0.10000000000000001.
        if(value is double d) return d.ToString("G17",Inv);
        if(value is int i) return i.ToString(Inv);
        // Booleans are written as unquoted TRUE and FALSE.
        if(value is bool b) return b ? "TRUE" : "FALSE";
        // Strings, enums, DateTime, decimal and the other types go through Convert.ToString with
        // the invariant culture, so a DateTime appears as MM/dd/yyyy HH:mm:ss.
        var text=Convert.ToString(value,Inv) ?? "";
        var t=text.TrimStart();
        // A value whose first non-blank character is =, +, - or @ gets a leading apostrophe, so
        // spreadsheets show it as text. The test skips leading spaces, but the apostrophe goes
        // before them. Doubles and ints return earlier, so their negative values are unaffected,
        // while the string -5 becomes '-5.
        if(t.Length>0&&"=+-@".Contains(t[0])) text="'"+text;
        // Every remaining cell is quoted with embedded quotes doubled, so commas and line breaks
        // stay inside one field; e.g. a"b becomes "a""b".
        return "\"" + text.Replace("\"","\"\"") + "\"";
    }
}
