/*
 * Reports input combinations in a loaded run that the valuation would otherwise accept silently,
 * adding a Warning or Information entry to the shared diagnostics collector. Each entry carries a
 * sheet name, a row id, a message and a suggested action. Check is the entry point: it runs the
 * asset, derivative, liability, linked-holding, index-history and seasonality checks in turn, and
 * the derivative checks run per trade through a chain of helpers. Many checks call the same engine
 * helpers the valuation uses (normalisers, schedule builders, curve and FX lookups), so each
 * message states what that code will do with the entry. Failures from the FX and forward-rate
 * lookups skip the check. A missing inflation curve is reported instead.
 */
using System.Globalization;
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// Workbook import checks applied where derivatives, inflation-linked gilts and unit-linked
/// liabilities are read. Each explains a combination a blank-tolerant reader would otherwise
/// accept silently.
/// </summary>
internal static partial class ProductValuationImportChecks
{
    /// <summary>
    /// Every date, N0 amount and percentage in the messages is formatted with this culture, so the
    /// text reads the same on any machine; for example, 1234567 with N0 always gives "1,234,567".
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Shared action text for the two currency-code checks, on the index history and on the
    /// seasonal factors, so both sheets give the same advice for a bad code.
    /// </summary>
    private const string CurrencyAction = "Enter a three-letter currency code, or leave the cell blank for the index's home currency (GBP for RPI, CPI and CPIH; USD for CPI-U).";

    /// <summary>
    /// Each check reads the run independently of the others, so the order of these calls only sets
    /// the order in which entries appear in the diagnostics.
    /// </summary>
    internal static void Check(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // Asset-level entries come first, before the derivatives, liabilities and the inflation
        // tables are checked.
        CheckAssets(diagnostics, run);
        CheckDerivatives(diagnostics, run);
        CheckLiabilities(diagnostics, run);
        CheckLinkedHoldings(diagnostics, run);
        CheckInflationIndexData(diagnostics, run);
        CheckInflationSeasonality(diagnostics, run);
    }

    /// <summary>
    /// Applies independent tests to each asset in turn. One asset can collect several entries,
    /// since no test stops the later ones.
    /// </summary>
    private static void CheckAssets(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // Every test in this loop reads only the asset and the run, so skipping an asset never
        // affects another asset's messages.
        foreach (var asset in run.Assets)
        {
            // With no first issue date, the engine decides whether it will assume one. If it does,
            // the warning shows the assumed date, computed from the valuation date. An
            // inflation-linked gilt that carries its own base index gets only an information note.
            // Any other inflation-linked government bond in that position gets nothing.
            if (InflationLinkedGiltEngine.IsInflationLinkedGovernmentBond(asset) && asset.FirstIssueDate is null)
            {
                if (InflationLinkedGiltEngine.UsesAssumedFirstIssueDate(asset))
                    diagnostics.Add(WorkbookIssueSeverity.Warning, "Assets", asset.Id,
                        $"Inflation-linked bond without a first issue date or a base reference index: the base reference index is taken at {InflationLinkedGiltEngine.AssumedFirstIssueDate(run.ValuationDate).ToString("yyyy-MM-dd", Inv)}, 12 months before the valuation date, which misstates the indexed cashflows.",
                        "Enter the first issue (dated) date in FirstIssueDate, or the base reference index in BaseReferenceIndex.");
                else if (InflationLinkedGiltEngine.IsInflationLinkedGilt(asset))
                    diagnostics.Add(WorkbookIssueSeverity.Information, "Assets", asset.Id,
                        "Inflation-linked gilt without a first issue date: the supplied base reference index is used, but the indexation lag cannot be checked against the issue vintage (8 months before 2005, 3 months after).",
                        "Enter the first issue date in FirstIssueDate.");
            }

            // The reference index of an inflation-linked government bond follows the bond's
            // currency: a foreign one is owned by another curve currency, and is missing when
            // neither the history nor the base reference index covers the issue month.
            if (InflationLinkedGiltEngine.IsInflationLinkedGovernmentBond(asset))
            {
                // Resolves where the bond's index history and curve come from, given its currency
                // and index type. The two flags tested below are checked separately, so one bond
                // can get both warnings.
                var sources = InflationIndexSources.For(run, asset.Currency, asset.InflationIndexType);
                // Raised when the bond's index belongs to another curve currency. The note and
                // action text come from the sources object so bonds and swap legs word it alike.
                if (sources.UsesOtherCurrency)
                    diagnostics.Add(WorkbookIssueSeverity.Warning, "Assets", asset.Id,
                        sources.BondNote(), sources.BondAction());
                // Raised when no history, and no base reference index, covers what the bond needs.
                if (!sources.HasHistory)
                    diagnostics.Add(WorkbookIssueSeverity.Warning, "Assets", asset.Id,
                        sources.BondNoHistoryNote(), sources.BondNoHistoryAction());
            }

            // A floating-rate asset values its next coupon on the index rate already fixed for
            // the coupon period in progress, projected afterwards. Without CurrentIndexFixing
            // a CouponRate entered is read as that fixing.
            if (asset.IsFloating && asset.CurrentIndexFixing is null && Math.Abs(asset.CouponRate) > 1e-12)
                diagnostics.Add(WorkbookIssueSeverity.Information, "Assets", asset.Id,
                    $"Floating-rate asset: CouponRate {Percent(asset.CouponRate)} is read as the index rate already fixed for the coupon period in progress; later coupons use forward rates plus the margin.",
                    "Enter the last reset in CurrentIndexFixing, or clear CouponRate if the current fixing is not known (the forward rate is then used).");
            // Called for every asset, not only those flagged IsFloating. The helper decides
            // floating-rate treatment from the run, and also checks securitisation tranches, which
            // can make a fixed-flagged asset floating.
            CheckFloatingRate(diagnostics, run, asset);

            // A quote basis that cannot match the instrument is not used: the price is read as
            // a nominal clean price.
            if (string.Equals((asset.PriceQuoteBasis ?? string.Empty).Trim(), "Real clean price", StringComparison.OrdinalIgnoreCase))
            {
                // The quote basis is compared trimmed and case-insensitively, with a null treated
                // as blank. A non-inflation-linked asset gets a warning. An inflation-linked bond
                // gets a note only when its lag is 8 months, and other lags pass silently.
                if (!InflationLinkedGiltEngine.IsInflationLinkedGovernmentBond(asset))
                    diagnostics.Add(WorkbookIssueSeverity.Warning, "Assets", asset.Id,
                        "PriceQuoteBasis Real clean price applies to inflation-linked government bonds: the price of this asset is read as a nominal clean price.",
                        "Choose Clean price or Dirty price.");
                else if (asset.IndexationLagMonths == 8)
                    diagnostics.Add(WorkbookIssueSeverity.Information, "Assets", asset.Id,
                        "Index-linked gilts of the 8-month lag are quoted in nominal terms; the price is still multiplied by the index ratio at settlement.",
                        "Choose Clean price or Dirty price if the price entered is nominal.");
            }

            // The normaliser sets projectionCurve even when it returns false, to the curve that
            // will be used instead. The warning prints that fallback in lower case next to the
            // unrecognised text.
            if (!FloatingRateProjection.TryNormalizeProjectionCurve(asset.FloatingProjectionCurve, out var projectionCurve))
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Assets", asset.Id,
                    $"FloatingProjectionCurve '{asset.FloatingProjectionCurve}' is not recognised; the {projectionCurve.ToLowerInvariant()} curve is used.",
                    $"Choose {string.Join(" or ", FloatingRateProjection.ProjectionCurves)}.");
            }
            else if (projectionCurve == "Risk-free"
                     && !asset.IsFloating)
            {
                // Only the normalised value "Risk-free" on a non-floating asset triggers this
                // note. Other recognised curve names on a fixed-rate asset add nothing here.
                diagnostics.Add(WorkbookIssueSeverity.Information, "Assets", asset.Id,
                    "FloatingProjectionCurve is set on a fixed-rate asset; it has no effect.",
                    "Clear the cell, or set IsFloating.");
            }

            // Only recognition matters here. The normalised ramp is discarded, and the list of
            // accepted ramps is quoted in the action.
            if (!PrepaymentModel.TryNormalizeRamp(asset.PrepaymentRamp, out _))
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Assets", asset.Id,
                    $"PrepaymentRamp '{asset.PrepaymentRamp}' is not recognised; a constant prepayment rate is used.",
                    $"Choose {string.Join(" or ", PrepaymentModel.Ramps)}.");
            }

            // Each call passes whether the column can matter for this asset. The rate option
            // volatility matters only for a floating direct-loan mortgage that has a floor or a
            // cap.
            CheckVolatility(diagnostics, asset, "RateOptionVolatility", asset.RateOptionVolatility,
                asset.IsDirectLoanMortgage && asset.IsFloating
                && (asset.LoanRateFloor is not null || asset.LoanRateCap is not null),
                "a floating-rate direct loan with LoanRateFloor or LoanRateCap");
            // The inflation option volatility matters only for a US TIPS, whose principal floor is
            // the option being valued.
            CheckVolatility(diagnostics, asset, "InflationOptionVolatility", asset.InflationOptionVolatility,
                InflationLinkedGiltEngine.IsUsTips(asset),
                "a US TIPS (principal floor)");
            // The structured option volatility matters only for a structured note whose option
            // type is an issuer call or an investor put, matched case-insensitively.
            CheckVolatility(diagnostics, asset, "StructuredOptionVolatility", asset.StructuredOptionVolatility,
                asset.IsStructuredOptionalFixedIncome
                && (asset.StructuredOptionType.Equals("Issuer call", StringComparison.OrdinalIgnoreCase)
                    || asset.StructuredOptionType.Equals("Investor put", StringComparison.OrdinalIgnoreCase)),
                "a structured note with an issuer call or investor put");
        }
    }

    /// <summary>
    /// Groups the floating-rate checks that depend on how the run treats the asset rather than on
    /// its IsFloating cell alone.
    /// </summary>
    private static void CheckFloatingRate(WorkbookImportDiagnostics diagnostics, RunModel run, AssetInput asset)
    {
        // Taken from the run-level helper that the durations use, so the shock check below agrees
        // with how the asset's interest rate risk is measured.
        var floating = FixedIncomeDurations.PaysFloatingCoupons(run, asset);

        // A floating-rate asset on an explicit schedule without interest rate shock rows
        // keeps every coupon fixed under an interest rate shock, regardless of IsFloating.
        if (floating
            && CashflowSpecificationTypes.IsExplicit(asset.ValuationCashflowSource)
            && !run.Cashflows.Any(x => x.OwnerType.Equals("Asset", StringComparison.OrdinalIgnoreCase)
                                       && x.OwnerId.Equals(asset.Id, StringComparison.OrdinalIgnoreCase)
                                       && (x.Scenario.Equals("InterestUp", StringComparison.OrdinalIgnoreCase)
                                           || x.Scenario.Equals("InterestDown", StringComparison.OrdinalIgnoreCase))))
        {
            // One Asset row for this id with either shock scenario is enough to silence the
            // warning. Owner type, id and scenario are all matched ignoring case.
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Assets", asset.Id,
                "Floating-rate asset valued on an explicit schedule with no InterestUp or InterestDown rows: the interest rate shocks discount its Base coupons as if they were fixed, which overstates its interest rate risk.",
                "Value it on the generated schedule (ValuationCashflowSource Generated), or add InterestUp and InterestDown rows with the coupons re-fixed under each shock.");
        }

        // An invested asset pays the coupon type of its tranche: the tranche decides, and the
        // asset is treated as floating or fixed-rate from it.
        if (asset.IsSecuritisation)
        {
            // Looks up the invested tranche by structure id and tranche id, ignoring case. The
            // first match wins if the table repeats a pair.
            var tranche = run.SecuritisationTranches.FirstOrDefault(x =>
                x.StructureId.Equals(asset.SecuritisationStructureId, StringComparison.OrdinalIgnoreCase)
                && x.TrancheId.Equals(asset.InvestedTrancheId, StringComparison.OrdinalIgnoreCase));
            // Null when no tranche matches, so an unmatched tranche id raises nothing here.
            var trancheFloating = tranche?.RateType.Equals("Floating", StringComparison.OrdinalIgnoreCase);
            // The pattern unwraps the nullable result, so the warning needs a found tranche whose
            // rate type disagrees with IsFloating. That also means tranche is non-null inside the
            // message.
            if (trancheFloating is bool f && f != asset.IsFloating)
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Assets", asset.Id,
                    f
                        ? $"IsFloating is FALSE but the invested tranche {tranche!.TrancheId} pays a floating coupon: the tranche decides the coupons, and the asset is treated as floating-rate (projection, spread duration, matching adjustment, SST)."
                        : $"IsFloating is TRUE but the invested tranche {tranche!.TrancheId} pays a fixed coupon: the tranche decides the coupons.",
                    $"Set IsFloating to match the RateType of the invested tranche.");
        }

        // A floating-rate override is read as the duration to the next reset (the interest
        // rate sensitivity), with the spread charges taking the duration of its cash flows
        // to maturity. Say so where the override is set.
        if (floating && asset.ModifiedDurationOverride is not null && asset.SpreadDurationOverride is null)
            diagnostics.Add(WorkbookIssueSeverity.Information, "Assets", asset.Id,
                "Floating-rate asset with ModifiedDuration_Override: it is read as the duration to the next reset (the interest rate sensitivity); the spread charges use the duration of its cash flows to maturity.",
                "Enter the spread duration (TPT credit sensitivity) in SpreadDuration_Override to use it instead.");
    }

    /// <summary>
    /// Reports an option volatility cell in three steps. A blank cell is ignored. Unreadable text
    /// gets a warning and stops there. Readable text on an asset the column does not apply to gets
    /// a note.
    /// </summary>
    private static void CheckVolatility(
        WorkbookImportDiagnostics diagnostics,
        AssetInput asset,
        string column,
        string text,
        bool applies,
        string appliesTo)
    {
        // A blank cell is the normal state for assets without the option, so nothing is reported.
        if (string.IsNullOrWhiteSpace(text))
            return;
        // The parsed structure is discarded: this check only needs to know the text can be read.
        if (!VolatilityTermStructure.TryParse(text, out _))
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Assets", asset.Id,
                $"{column} '{text}' cannot be read; the option is valued at intrinsic value.",
                "Enter one decimal (0.01 = 1%) or tenor:volatility pairs separated by semicolons, for example 1:0.008; 5:0.01.");
            // Returning here keeps an unreadable cell on a non-applicable asset to the single
            // warning, rather than adding the note as well.
            return;
        }
        // The applies flag and the description are supplied by the caller, so the message names
        // the one asset type the column serves.
        if (!applies)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, "Assets", asset.Id,
                $"{column} is used only for {appliesTo}; it has no effect on this asset.",
                "Clear the cell if it was entered by mistake.");
        }
    }

    /// <summary>Relative gap between two figures, ignoring where a side is missing or zero.</summary>
    internal static bool Differ(double a, double b, double tolerance)
        => Math.Max(a, b) > 0 && Math.Abs(a - b) > tolerance * Math.Max(a, b);

    /// <summary>
    /// A broader derivative's traded contract size belongs in BroaderNotional and a contract-form
    /// trade's in Quantity × ContractMultiplier × underlying price — but a trade can also enter
    /// it as leg rows, which a contract-form derivative does not use.
    /// </summary>
    private static void CheckBroaderNotional(WorkbookImportDiagnostics diagnostics, DerivativeInput derivative)
    {
        // Only broader derivatives carry BroaderTerms worth comparing, so every other trade
        // returns here.
        if (!derivative.IsBroaderDerivative)
            return;
        var b = derivative.BroaderTerms;
        // Both sides are compared as absolute sizes, so a negative sign entered for a short
        // position does not by itself raise a warning.
        var notional = Math.Abs(b.Notional);
        // Zero legs are dropped and equal legs merged. For example, legs of 1,000,000 and 0 become
        // the single value 1,000,000, and legs of 5,000,000 and 5,000,000 are listed once.
        var legs = new[] { Math.Abs(derivative.Leg1.Notional), Math.Abs(derivative.Leg2.Notional) }
            .Where(x => x > 0).Distinct().ToList();
        // Differ measures the gap against the larger figure. A leg of 1,000,000 against a
        // BroaderNotional of 1,100,000 gives a gap of 100,000 against a limit of 55,000, so it
        // warns. A zero BroaderNotional beside a positive leg always warns.
        if (legs.Count > 0 && legs.Any(leg => Differ(leg, notional, 0.05)))
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                string.Create(Inv, $"{derivative.DerivativeType} {derivative.Id} is {(DerivativeCatalog.IsFuture(derivative.DerivativeType) || DerivativeCatalog.IsOption(derivative.DerivativeType) ? "valued on Quantity × ContractMultiplier; BroaderNotional is its exposure for counterparty and ICS credit" : "valued on BroaderNotional")} ({notional:N0}); its leg rows give Notional {string.Join(" / ", legs.Select(x => x.ToString("N0", Inv)))}, which a contract-form derivative does not use."),
                "Check the contract size and enter it in BroaderNotional; give the leg rows the same Notional so the table does not show two sizes.");

        // Options and futures are valued on quantity times multiplier, so their notional is
        // checked against that product. Interest rate futures are left out of this comparison.
        if ((DerivativeCatalog.IsOption(derivative.DerivativeType) || DerivativeCatalog.IsFuture(derivative.DerivativeType))
            && !derivative.DerivativeType.Equals("Interest Rate Future", StringComparison.OrdinalIgnoreCase))
        {
            // Quantity × multiplier × underlying spot, taken in absolute terms because the sign
            // only shows the direction of the trade.
            var contractSize = Math.Abs(b.Quantity * b.ContractMultiplier * b.UnderlyingSpot);
            // A factor-of-two band on either side. With quantity 10, multiplier 100 and spot 50
            // the size is 50,000: a notional of 120,000 warns, while 30,000 passes because it is
            // not below 25,000. A zero on either side skips the check.
            if (contractSize > 0 && notional > 0 && (notional > 2 * contractSize || notional < 0.5 * contractSize))
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                    string.Create(Inv, $"{derivative.DerivativeType} {derivative.Id}: Quantity × ContractMultiplier × UnderlyingSpot = {contractSize:N0} ({b.SettlementCurrency}), which its value and stresses follow, but BroaderNotional is {notional:N0}, which its counterparty and ICS credit exposures use."),
                    "Make BroaderNotional the contract's notional amount (Quantity × ContractMultiplier × underlying price), or correct the quantity or multiplier.");
        }
    }

    /// <summary>Values the Solvency II counterparty default cells read: unknown treatments and quality steps fall back silently.</summary>
    private static void CheckRegimeCounterparty(WorkbookImportDiagnostics diagnostics, DerivativeInput derivative)
    {
        // Only a non-empty step that the normaliser rejects is reported. Both normalised outputs
        // are discarded, since the message shows the fallback instead.
        if (derivative.SolvencyIiCounterpartyCqs.Length > 0
            && !AlvirioDerivativeCounterpartyRisk.TryNormalizeCreditQuality(derivative.SolvencyIiCounterpartyCqs, out _, out _))
        {
            // Builds a throwaway input carrying only the ICS credit data. The step reported
            // therefore comes from that data alone, never from the rejected text, and the message
            // shows its source too.
            var cqs = AlvirioDerivativeCounterpartyRisk.CreditQuality(
                new DerivativeInput { IcsCredit = derivative.IcsCredit });
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                $"ALVIRIO_CounterpartyCqs '{derivative.SolvencyIiCounterpartyCqs}' is not a credit quality step: {cqs.Cqs} is used ({cqs.Source}).",
                "Enter a credit quality step 0 to 6, Unrated institution or Unrated.");
        }
        // The fallback treatment quoted in the message comes from the derivative itself, so it
        // shows what this trade will actually use.
        if (derivative.SolvencyIiLgdTreatment.Length > 0
            && !AlvirioDerivativeCounterpartyRisk.TryNormalizeTreatment(derivative.SolvencyIiLgdTreatment, out _))
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                $"ALVIRIO_LgdTreatment '{derivative.SolvencyIiLgdTreatment}' is not recognised: {AlvirioDerivativeCounterpartyRisk.Treatment(derivative)} is used.",
                $"Choose {string.Join(", ", AlvirioDerivativeCounterpartyRisk.Treatments)}.");
        }
        // The reader keeps a rejected negative collateral value here. Its presence alone means no
        // collateral is recognised, so the amount is only echoed back.
        if (derivative.RejectedSolvencyIiCollateralValue is { } collateral)
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                $"ALVIRIO_CollateralValue {collateral.ToString("N0", Inv)} is negative: no collateral is recognised for the counterparty default risk.",
                "Enter the value of the collateral held, 0 or more; collateral the company has posted is not entered here.");
        // A non-empty rejected designation means the cell held something outside 1 to 6. The
        // message spells out the fallback from the ICS rating category, and NAIC 1 failing that.
        if (derivative.RejectedNaicCounterpartyDesignation.Length > 0)
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                $"NAIC_CounterpartyDesignation '{derivative.RejectedNaicCounterpartyDesignation}' is not a designation 1 to 6: the designation follows the ICS rating category of the counterparty, else NAIC 1.",
                "Enter 1 to 6.");
    }

    /// <summary>
    /// Reports a manual derivative counterparty exposure that the trade-based calculation
    /// overrides. It only applies when Solvency II is on and that calculation applies to the run.
    /// </summary>
    private static void CheckDerivativeCounterpartyRow(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        if (!SolvencyCalculationEngine.IsSolvencyIiEnabled(run) || !AlvirioDerivativeCounterpartyRisk.Applies(run))
            return;
        // Matches the row on regime, module, group, item and field, ignoring case except for the
        // regime. The last matching row is taken, so with duplicates the later entry is the one
        // reported.
        var row = run.OtherScrInputs.LastOrDefault(x => x.Regime == run.Regime
            && x.Module.Equals("Counterparty", StringComparison.OrdinalIgnoreCase)
            && x.Group.Equals("Type 1", StringComparison.OrdinalIgnoreCase)
            && x.Item.Equals("Derivative counterparty", StringComparison.OrdinalIgnoreCase)
            && x.Field.Equals("ExposureAtDefault", StringComparison.OrdinalIgnoreCase));
        // A missing or effectively zero row overrides nothing worth mentioning, so no note is
        // added.
        if (row is null || Math.Abs(row.Value) < 1e-9)
            return;
        // The entered amount is echoed with N0, so a maintainer can match the note against the
        // exact row it concerns.
        diagnostics.Add(WorkbookIssueSeverity.Information, "OtherScrInputs", "Derivative counterparty",
            $"The counterparty default risk of the derivatives is calculated from the trades (their values, risk-mitigating effects and collateral, Art 192 and 196): the entered Derivative counterparty exposure of {row.Value.ToString("N0", Inv)} is not used.",
            "Set the scalar parameter DerivativeCounterpartyFromTrades to 0 to use the entered row instead.");
    }

    /// <summary>
    /// Runs the run-level counterparty row check once, then every per-trade helper on each
    /// derivative in turn.
    /// </summary>
    private static void CheckDerivatives(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // This check reads the run, not a trade, so it sits outside the loop and reports at most
        // once.
        CheckDerivativeCounterpartyRow(diagnostics, run);
        // The curve set, built once when a swaption needs it.
        CurveSet? curves = null;
        // The local function builds the curve set on first call and returns the same instance
        // afterwards. Passing it as a delegate means the curves are built only when a swaption
        // needs a forward rate, and then once per run.
        CurveSet CurvesFor() => curves ??= new CurveSet(run.Curves);

        // Each helper below returns early for contract types it does not cover, so every helper
        // can be called on every derivative.
        foreach (var derivative in run.Derivatives)
        {
            // The notional checks come first, before the swap, cross-currency, inflation, swaption
            // and counterparty helpers.
            CheckBroaderNotional(diagnostics, derivative);
            CheckSwap(diagnostics, run, derivative);
            CheckCrossCurrency(diagnostics, run, derivative);
            CheckInflationLegs(diagnostics, run, derivative);
            CheckSwaption(diagnostics, run, derivative, CurvesFor);
            CheckRegimeCounterparty(diagnostics, derivative);
            // An unrecognised structure is reported first. The zero-coupon note is skipped for
            // that trade, since the recognised structure it would test is not the one entered.
            if (!string.IsNullOrWhiteSpace(derivative.UnrecognisedInflationSwapStructure))
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                    "InflationSwapStructure '" + derivative.UnrecognisedInflationSwapStructure
                        + "' is not recognised; the year-on-year structure is used.",
                    "Choose " + string.Join(" or ", InflationSwapStructures.All) + ".");
            else if (InflationSwapStructures.IsZeroCoupon(derivative.InflationSwapStructure)
                     && !DerivativeValuation.IsZeroCouponInflationSwap(derivative))
                diagnostics.Add(WorkbookIssueSeverity.Information, "Derivatives", derivative.Id,
                    "InflationSwapStructure Zero coupon applies only to a swap with an inflation leg; it has no effect on this contract.",
                    "Clear the cell, or set one leg's RateType to Inflation.");

            // The CSA spread is reported only when it is set on a credit or broader derivative,
            // where the message says it has no effect.
            if (derivative.CsaDiscountSpreadBp is { } csa && (derivative.IsCreditDerivative || derivative.IsBroaderDerivative))
                diagnostics.Add(WorkbookIssueSeverity.Information, "Derivatives", derivative.Id,
                    $"CsaDiscountSpreadBp {csa.ToString("0.##", Inv)} is used only for two-leg swaps and forwards; it has no effect on this contract.",
                    "Clear the cell if it was entered by mistake.");

            // The note appears only for a positive default probability. A missing loss given
            // default is shown as 60% and the extra sentence flags it as an assumption. For
            // example, pd 0.02 with no LGD reads "2% a year, loss given default 60%".
            if (derivative.CvaCounterpartyAnnualPd is { } pd && pd > 0)
                diagnostics.Add(WorkbookIssueSeverity.Information, "Derivatives", derivative.Id,
                    $"A credit valuation adjustment is calculated for information (default probability {Percent(pd)} a year, loss given default {Percent(derivative.CvaLossGivenDefault ?? 0.6)}); it is not deducted from the value."
                    + (derivative.CvaLossGivenDefault is null ? " The 60% loss given default is a model assumption." : string.Empty),
                    "Enter CvaLossGivenDefault to replace the 60% assumption.");
        }
    }

    /// <summary>
    /// Checks StartDate and CurrentFixing against the contract type and the leg schedule. Only
    /// two-leg swaps use either field.
    /// </summary>
    private static void CheckSwap(WorkbookImportDiagnostics diagnostics, RunModel run, DerivativeInput derivative)
    {
        // For contracts off the two-leg model, only the two informational notes below apply,
        // followed by an early return. The maturity and fixing checks further down therefore cover
        // two-leg swaps only.
        if (!DerivativeCatalog.UsesLegacyTwoLegModel(derivative.DerivativeType))
        {
            if (derivative.StartDate is not null)
                diagnostics.Add(WorkbookIssueSeverity.Information, "Derivatives", derivative.Id,
                    DerivativeCatalog.IsSwaption(derivative.DerivativeType)
                        ? "StartDate is used only for two-leg swaps: a swaption's expiry is ForwardStartYears; it has no effect on this contract."
                        : "StartDate is used only for two-leg swaps; it has no effect on this contract.",
                    "Clear the cell if it was entered by mistake.");

            // Current fixings mean nothing off the two-leg model.
            foreach (var (leg, number) in new[] { (derivative.Leg1, 1), (derivative.Leg2, 2) })
            {
                // Each leg is reported separately, so a contract with both fixings set gets two
                // notes naming leg 1 and leg 2.
                if (leg.CurrentFixing is not null)
                    diagnostics.Add(WorkbookIssueSeverity.Information, "Derivatives", derivative.Id,
                        $"CurrentFixing of leg {number} is used only for the floating leg of a two-leg swap; it has no effect on this contract.",
                        "Clear the cell if it was entered by mistake.");
            }
            // Everything after this point assumes the two-leg model.
            return;
        }

        // MaturityDate wins when it is given. Otherwise MaturityYears is counted from the
        // valuation date, with a negative figure treated as 0, so the maturity falls on the
        // valuation date and any StartDate warns.
        var maturity = derivative.MaturityDate ?? DerivativeTerms.DateAfter(run.ValuationDate, Math.Max(0, derivative.MaturityYears));
        // Only the date parts are compared, so a start on the maturity day itself also warns.
        if (derivative.StartDate is { } start && start.Date >= maturity.Date)
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                $"StartDate {start.ToString("yyyy-MM-dd", Inv)} is not before the maturity {maturity.ToString("yyyy-MM-dd", Inv)}: the swap has no coupon to pay.",
                "Check the effective date in StartDate and the maturity in MaturityDate or MaturityYears.");

        // A fixed rate has no fixing at all, and a zero-coupon inflation leg compounds the
        // forward rate to maturity: neither uses CurrentFixing.
        var zeroCoupon = DerivativeValuation.IsZeroCouponInflationSwap(derivative);
        // Each leg is checked on its own, and both legs share the zero-coupon flag computed above.
        foreach (var (leg, number) in new[] { (derivative.Leg1, 1), (derivative.Leg2, 2) })
        {
            // The rate type is compared ignoring case. Any other type, such as Fixed or Inflation,
            // counts as not floating.
            var floating = leg.RateType.Equals("Floating", StringComparison.OrdinalIgnoreCase);
            // The branches run in order: a fixing on a leg that never reads it, then a fixing that
            // looks like a percentage, then a swap that starts later. For example, 4.25 is above
            // 0.25, so it warns as "425%" and suggests 0.0425.
            if (leg.CurrentFixing is { } fixing)
            {
                // A zero-coupon swap gets its own wording even on a floating leg, because it
                // compounds forward rates and never reads the current fixing.
                if (!floating || zeroCoupon)
                    diagnostics.Add(WorkbookIssueSeverity.Information, "Derivatives", derivative.Id,
                        zeroCoupon
                            ? $"CurrentFixing of leg {number} has no effect on a zero-coupon swap, whose floating leg compounds the forward rates to maturity."
                            : $"CurrentFixing is read only for a floating leg; it has no effect on leg {number} ({leg.RateType}).",
                        "Clear the cell if it was entered by mistake.");
                else if (Math.Abs(fixing) > 0.25)
                    diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                        $"CurrentFixing {fixing.ToString("0.####", Inv)} of leg {number} reads as {Percent(fixing)}: rates are entered as decimals.",
                        $"Enter {(fixing / 100).ToString("0.######", Inv)} for {fixing.ToString("0.####", Inv)}%.");
                else if (DerivativeValuation.ForwardStartYears(run, derivative) is not null)
                    diagnostics.Add(WorkbookIssueSeverity.Information, "Derivatives", derivative.Id,
                        $"CurrentFixing of leg {number} has no effect: the swap starts after the valuation date, so no period has fixed yet.",
                        "Clear the cell if it was entered by mistake.");
            }
            else if (floating && !zeroCoupon && leg.Notional != 0)
            {
                // The schedule's first period is in progress but no reset is on record: the
                // forward rate stands in for it.
                IReadOnlyList<CouponPeriod>? schedule = DerivativeValuation.LegSchedule(run, derivative, leg);
                // Only a first period that began before the valuation date, beyond a small
                // tolerance, is reported. The start is shown as a date when the schedule has one,
                // otherwise as years back: StartYears −0.25 reads "0.25 years before the valuation
                // date".
                if (schedule is { Count: >= 1 } && schedule[0] is { StartYears: < -1e-9 })
                    diagnostics.Add(WorkbookIssueSeverity.Information, "Derivatives", derivative.Id,
                        $"Leg {number} is in a floating coupon period that started "
                        + (schedule[0].StartDate is { } started ? "on " + started.ToString("yyyy-MM-dd", Inv) : (-schedule[0].StartYears).ToString("0.##", Inv) + " years before the valuation date")
                        + ": its rate is estimated by the forward rate to the payment date and its full coupon is paid then.",
                        "Enter the rate already fixed for the period in CurrentFixing (0.0425 for 4.25%).");
            }
        }
    }

    /// <summary>
    /// Checks the basis, resets and principal exchange on two-leg contracts whose legs may be in
    /// two currencies.
    /// </summary>
    private static void CheckCrossCurrency(WorkbookImportDiagnostics diagnostics, RunModel run, DerivativeInput derivative)
    {
        // Contracts off the two-leg model have no per-leg currencies to compare.
        if (!DerivativeCatalog.UsesLegacyTwoLegModel(derivative.DerivativeType))
            return;
        // Short names for the legs, since the ratio and reset checks below refer to both many
        // times.
        var a = derivative.Leg1;
        var b = derivative.Leg2;

        // A contract whose legs share a currency has no currency basis and no notional to reset.
        if (a.Currency.Equals(b.Currency, StringComparison.OrdinalIgnoreCase))
        {
            // Any basis or reset input on a single-currency contract is gathered into one note,
            // rather than one per field.
            if (a.CrossCurrencyBasisBps is not null || b.CrossCurrencyBasisBps is not null
                || a.NotionalResets || b.NotionalResets)
            {
                // The action points to CsaDiscountSpreadBp for a collateral discount spread, the
                // field that does apply to such a contract.
                diagnostics.Add(WorkbookIssueSeverity.Information, "Derivatives", derivative.Id,
                    "CrossCurrencyBasisBps and NotionalResets are read only for a contract whose legs are in two currencies; they have no effect on this one.",
                    "Clear the cells if they were entered by mistake (a collateral discount spread is CsaDiscountSpreadBp).");
            }
            // The notional ratio, basis and reset checks below need two currencies.
            return;
        }

        // A cross-currency notional must be entered in each leg's own currency: the two amounts
        // are the contract's legs, not a currency conversion. A ratio of the notionals far from
        // the spot rate is the tell of one leg entered in the other's currency.
        if (a.Notional == 0 || b.Notional == 0)
            return;
        // The spot rate gives units of leg 1's currency per unit of leg 2's, matching the ratio
        // computed below.
        double spot;
        // A missing or unusable FX quote, thrown as one of these three exception types, skips the
        // rest of the checks rather than reporting a mismatch.
        try { spot = FxConverter.Rate(run, b.Currency, a.Currency); }
        catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or ArgumentException) { return; }
        // A NaN, infinite or non-positive rate cannot serve as a yardstick, so the check stops.
        if (!double.IsFinite(spot) || spot <= 0)
            return;
        // The notionals are compared as absolute values, so the sign convention of each leg does
        // not matter.
        var ratio = Math.Abs(a.Notional) / Math.Abs(b.Notional);
        // The && binds first, so the test is: equal notionals while spot is more than 10% from 1,
        // or a ratio outside 1.25 times spot either way. Leg 1 GBP 10,000,000 against leg 2 USD
        // 10,000,000 at spot 0.8 warns through the first clause, while USD 12,500,000 gives a
        // ratio of 0.8 and passes.
        if (Math.Abs(ratio - 1) < 1e-9 && (spot > 1.1 || spot < 1 / 1.1) || ratio > 1.25 * spot || ratio < spot / 1.25)
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                string.Create(Inv, $"{derivative.DerivativeType} {derivative.Id}: its notionals ({a.Notional:N0} {a.Currency} against {b.Notional:N0} {b.Currency}) exchange {ratio:0.####} {a.Currency} per {b.Currency}, against a spot rate of {spot:0.####}: one leg's notional looks entered in the other's currency. The difference is carried as a calibration residual, which no currency or rate stress moves."),
                string.Create(Inv, $"Enter each leg's notional in its own currency: the amounts the contract exchanges ({b.Notional:N0} {b.Currency} is about {Math.Abs(b.Notional) * spot:N0} {a.Currency} at spot)."));

        // Basis checks run per leg. A value between −1 and 1 but not 0 reads as a percentage typed
        // into a basis-point field, and anything beyond ±300 is taken as out of range. For
        // example, −0.25 warns under the first test and 350 reads as 3.5%.
        foreach (var (leg, number) in new[] { (a, 1), (b, 2) })
        {
            // The first test wins over the second for the same leg, so at most one basis warning
            // is added per leg.
            if (leg.CrossCurrencyBasisBps is { } basisBp && basisBp != 0 && Math.Abs(basisBp) < 1)
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                    $"CrossCurrencyBasisBps {basisBp.ToString("0.####", Inv)} of leg {number} reads as {basisBp.ToString("0.####", Inv)} basis points: the basis is entered in basis points.",
                    "Enter the basis in basis points (−25 for −0.25%).");
            else if (leg.CrossCurrencyBasisBps is { } basis && Math.Abs(basis) > 300)
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                    $"CrossCurrencyBasisBps {basis.ToString("0.##", Inv)} of leg {number} is a basis of {Percent(basis / 10000)}, far beyond the market's.",
                    "Enter the basis in basis points (−25 for −0.25%).");
        }

        // Both legs flagged is reported as a warning. The remaining reset checks only run when at
        // most one leg is flagged.
        if (a.NotionalResets && b.NotionalResets)
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                "NotionalResets is TRUE on both legs; only one leg of a mark-to-market cross-currency swap resets, so neither is reset.",
                "Set NotionalResets TRUE on the leg whose notional follows the exchange rate (usually the USD leg) only.");
        else
        {
            // The valuation helper returns 0 when no leg resets, or else the number of the leg
            // that does. A flag that the helper ignores gets a note. A resetting leg without a
            // principal exchange at maturity gets a different note.
            if ((a.NotionalResets || b.NotionalResets) && DerivativeValuation.ResettingLeg(derivative) == 0)
                diagnostics.Add(WorkbookIssueSeverity.Information, "Derivatives", derivative.Id,
                    "NotionalResets is read only for a fixed or floating leg of a cross-currency swap with coupon periods; it has no effect on this contract.",
                    "Clear the cell if it was entered by mistake.");
            else if (DerivativeValuation.ResettingLeg(derivative) is var resetting && resetting > 0
                     && !(resetting == 1 ? a : b).ExchangeNotionalAtMaturity)
                diagnostics.Add(WorkbookIssueSeverity.Information, "Derivatives", derivative.Id,
                    $"Leg {resetting} resets its notional but does not exchange it (ExchangeNotionalAtMaturity FALSE): only its coupons follow the exchange rate.",
                    "Set ExchangeNotionalAtMaturity TRUE on both legs of a mark-to-market cross-currency swap.");
        }

        // Exchanging one leg's principal without the other's means paying one notional and
        // receiving none at maturity.
        if (a.ExchangeNotionalAtMaturity != b.ExchangeNotionalAtMaturity)
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                "Only one leg exchanges its notional at maturity: the contract is valued as paying one notional without receiving the other.",
                "Set ExchangeNotionalAtMaturity alike on both legs (TRUE for a cross-currency swap that exchanges principal).");
    }

    /// <summary>
    /// Checks the inflation inputs of two-leg contracts: inputs on the wrong leg type, the option
    /// inputs, the curve, and the history behind a leg that is already running.
    /// </summary>
    private static void CheckInflationLegs(WorkbookImportDiagnostics diagnostics, RunModel run, DerivativeInput derivative)
    {
        // Only the two-leg model has per-leg inflation terms.
        if (!DerivativeCatalog.UsesLegacyTwoLegModel(derivative.DerivativeType))
            return;

        // Computed once per contract. It decides both which convexity note applies and how the
        // inflation start date is found.
        var zeroCoupon = DerivativeValuation.IsZeroCouponInflationSwap(derivative);
        // Each leg is checked on its own, so a contract can report both legs.
        foreach (var (leg, number) in new[] { (derivative.Leg1, 1), (derivative.Leg2, 2) })
        {
            // A leg is an inflation leg only when its rate type reads Inflation, ignoring case.
            // Every other leg goes through the branch below.
            var inflation = leg.RateType.Equals("Inflation", StringComparison.OrdinalIgnoreCase);

            // A wrong lag silently shifts every indexation date, so an out-of-range value is
            // flagged at the leg even though the leg is still valued, on the index's lag.
            if (leg.RejectedIndexationLagMonths is { } lag)
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                    $"IndexationLagMonths {lag} of leg {number} is outside 0 to 24 months; the index's convention ({InflationIndexReference.DefaultLagMonths(leg.InflationIndexType, InflationIndexSources.CurveCurrencyOf(run, leg.Currency, leg.InflationIndexType))} months) is used.",
                    "Enter the lag in months (2 for UK RPI and CPI swaps, 3 for US CPI-U and euro HICP).");

            // Non-inflation legs only get the notes about inflation inputs they cannot use, then
            // move to the next leg.
            if (!inflation)
            {
                // The base index and the lag are reported together, since both only shape
                // indexation.
                if (leg.InflationBaseIndex is not null || leg.IndexationLagMonths is not null)
                    diagnostics.Add(WorkbookIssueSeverity.Information, "Derivatives", derivative.Id,
                        $"InflationBaseIndex and IndexationLagMonths are read only for an inflation leg; they have no effect on leg {number} ({leg.RateType}).",
                        "Clear the cells if they were entered by mistake.");
                // Collects every inflation option field set on the leg, so one note lists them
                // all.
                var orphaned = new List<string>();
                // Numeric fields count as set when they are not null, text fields when they hold
                // non-blank text.
                if (leg.InflationCap is not null) orphaned.Add("InflationCap");
                if (leg.InflationFloor is not null) orphaned.Add("InflationFloor");
                if (!string.IsNullOrWhiteSpace(leg.InflationVolatility)) orphaned.Add("InflationVolatility");
                if (!string.IsNullOrWhiteSpace(leg.NominalRateVolatility)) orphaned.Add("NominalRateVolatility");
                if (leg.InflationRateCorrelation is not null) orphaned.Add("InflationRateCorrelation");
                // The verb follows the count: one field gives "is", several give "are".
                if (orphaned.Count > 0)
                    diagnostics.Add(WorkbookIssueSeverity.Information, "Derivatives", derivative.Id,
                        $"{string.Join(", ", orphaned)} {(orphaned.Count == 1 ? "is" : "are")} read only for an inflation leg; no effect on leg {number} ({leg.RateType}).",
                        "Clear the cells if they were entered by mistake.");
                // The remaining checks need an inflation leg.
                continue;
            }

            // The option inputs are checked before the curve lookup, so they are still reported
            // when the curve is missing and the leg stops below.
            CheckInflationOptions(diagnostics, derivative, leg, number, zeroCoupon);

            // Without an inflation curve of the leg's own index the leg cannot be priced.
            try { InflationCurveResolver.Resolve(run, leg.Currency, leg.InflationIndexType, "Base"); }
            catch (InvalidOperationException)
            {
                // The warning names the index and currency the leg asked for. The action offers
                // both ways out: adding the curve or correcting the index type.
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                    $"Leg {number} pays {leg.InflationIndexType} inflation in {leg.Currency}, but the workbook has no {leg.InflationIndexType} inflation curve: the contract cannot be valued.",
                    $"Add the breakeven inflation curve of the index (InflationCurves), or correct InflationIndexType.");
                // Without a curve the leg cannot be priced, so the history checks are skipped for
                // it.
                continue;
            }

            // A leg already running measures inflation from its start: a started zero-coupon
            // swap from its StartDate, a year-on-year leg from the start of the period in
            // progress. Without an entered base index the history has to reach that month.
            var sources = InflationIndexSources.For(run, leg.Currency, leg.InflationIndexType);
            // Same cross-currency warning as for bonds, worded for a swap leg by number.
            if (sources.UsesOtherCurrency)
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                    sources.LegNote(number), sources.LegAction());
            // Null when the workbook has no history for this index in the resolved curve currency.
            // The check below uses that to pick between the note and the warning.
            var reference = InflationIndexReference.For(run, leg.Currency, leg.InflationIndexType);
            // The leg's lag shifts the reference month, so coverage is tested with it.
            var lagMonths = InflationIndexReference.LagMonths(run, leg);
            // The date from which the leg measures inflation, or null when the leg has not
            // started.
            DateTime? basedOn;
            // A zero-coupon swap counts as running only if its StartDate is strictly before the
            // valuation date.
            if (zeroCoupon)
                basedOn = derivative.StartDate is { } s && s.Date < run.ValuationDate.Date ? s.Date : null;
            else
            {
                // A year-on-year leg measures inflation from the start of its current period, so
                // its schedule is built.
                var schedule = DerivativeValuation.LegSchedule(run, derivative, leg);
                // When the first period started in the past, its StartDate is used, or else a date
                // derived from the years: StartYears −0.5 gives −182.625 days, rounded to 183 days
                // before the valuation date.
                basedOn = schedule is { Count: >= 1 } && schedule[0] is { StartYears: < -1e-9 } first
                    ? first.StartDate ?? run.ValuationDate.Date.AddDays(Math.Round(first.StartYears * 365.25))
                    : null;
            }

            // An entered base index makes the history unnecessary, so only a running leg without
            // one is checked.
            if (basedOn is { } based
                && leg.InflationBaseIndex is null)
            {
                // No history at all gets a note, and the action asks for currency rows when the
                // sources need them. History that starts too late gets a warning that names its
                // first month.
                if (reference is null)
                    diagnostics.Add(WorkbookIssueSeverity.Information, "Derivatives", derivative.Id,
                        $"Leg {number} measures {leg.InflationIndexType} inflation from {based.ToString("yyyy-MM-dd", Inv)}, but the workbook has no {sources.IndexType} index history in {sources.CurveCurrency}: the inflation since then is not counted and the leg is projected from the valuation date.",
                        sources.NeedsCurrencyRows
                            ? "Add the monthly index to InflationIndexData with Currency " + sources.CurveCurrency + ", or enter the base index in InflationBaseIndex."
                            : "Add the monthly index to InflationIndexData, or enter the base index in InflationBaseIndex.");
                else if (!reference.Covers(based, lagMonths))
                    diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                        $"Leg {number} measures {leg.InflationIndexType} inflation from {based.ToString("yyyy-MM-dd", Inv)}, whose reference month is before the index history (from {reference.FirstMonth.ToString("yyyy-MM", Inv)}): the inflation since then is not counted.",
                        "Enter the base index in InflationBaseIndex, or extend InflationIndexData back to that month.");
            }
        }
    }

    /// <summary>
    /// Checks cap and floor scale and order, the volatility scale, the correlation, and whether the
    /// convexity inputs are complete.
    /// </summary>
    private static void CheckInflationOptions(WorkbookImportDiagnostics diagnostics, DerivativeInput derivative, DerivativeLegInput leg, int number, bool zeroCoupon)
    {
        // Limits are decimals like everything else on a leg: "5" is a cap of 500%, and a floor
        // above the cap pins every indexation year at the floor.
        foreach (var (name, limit) in new[] { ("InflationCap", leg.InflationCap), ("InflationFloor", leg.InflationFloor) })
        {
            // Limits are decimals, so 0.5 or more in absolute value reads as a typed percentage: 5
            // shows as "500% a year".
            if (limit is { } l && Math.Abs(l) >= 0.5)
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                    $"{name} {l.ToString("0.####", Inv)} of leg {number} reads as {Percent(l)} a year: rates are entered as decimals.",
                    $"Enter {name} as a decimal (0.05 for 5%).");
        }

        // Only checked when both limits are set. A floor of 0.05 above a cap of 0.03 warns.
        if (leg.InflationCap is { } cap && leg.InflationFloor is { } floor && floor > cap)
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                $"InflationFloor {Percent(floor)} of leg {number} is above its InflationCap {Percent(cap)}: each year's inflation is fixed at the floor.",
                "Check the limits of the indexation (for example a floor of 0 and a cap of 0.05).");

        // Both volatility columns go through the same checks; blank text is skipped.
        foreach (var (name, text) in new[] { ("InflationVolatility", leg.InflationVolatility), ("NominalRateVolatility", leg.NominalRateVolatility) })
        {
            if (string.IsNullOrWhiteSpace(text))
                continue;
            // Unreadable text warns and is not used. Readable text is sampled at 1 and 30 years,
            // and 0.1 or more at either tenor warns: "0.5" reads as 50% a year.
            if (!VolatilityTermStructure.TryParse(text, out var structure))
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                    $"{name} '{text}' of leg {number} cannot be read; it is not used.",
                    "Enter one decimal (0.01 = 100 basis points a year) or tenor:volatility pairs, for example 1:0.008; 10:0.012.");
            else if (structure.At(1) >= 0.1 || structure.At(30) >= 0.1)
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                    $"{name} '{text}' of leg {number} reads as a normal volatility of {Percent(Math.Max(structure.At(1), structure.At(30)))} a year (1,000 basis points or more): a normal volatility is entered in rate units.",
                    "Enter the volatility as a decimal rate (0.01 for 100 basis points).");
        }
        // Holds a correlation the reader refused for lying outside −1 to 1. It is echoed with
        // three decimals.
        if (leg.RejectedInflationRateCorrelation is { } correlation)
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                $"InflationRateCorrelation {correlation.ToString("0.###", Inv)} of leg {number} is outside −1 to 1; no convexity adjustment is made.",
                "Enter the correlation between inflation and the nominal rates as a number from −1 to 1.");

        // The year-on-year convexity adjustment needs both volatilities and the correlation;
        // part of them makes no adjustment at all.
        var hasConvexityInputs = new[]
        {
            !string.IsNullOrWhiteSpace(leg.NominalRateVolatility),
            leg.InflationRateCorrelation is not null || leg.RejectedInflationRateCorrelation is not null,
        };
        // On a zero-coupon swap, any convexity input gets the one note below. InflationVolatility
        // is not in the list of convexity inputs, so it alone raises no note here.
        if (zeroCoupon)
        {
            // A rejected correlation also counts as entered, since the user did fill the cell.
            if (hasConvexityInputs.Any(x => x))
                diagnostics.Add(WorkbookIssueSeverity.Information, "Derivatives", derivative.Id,
                    $"NominalRateVolatility and InflationRateCorrelation of leg {number} have no effect: a zero-coupon swap has no year-on-year convexity adjustment.",
                    "Clear the cells if they were entered by mistake.");
        }
        else if (hasConvexityInputs.Any(x => x)
                 && (!hasConvexityInputs.All(x => x) || string.IsNullOrWhiteSpace(leg.InflationVolatility)))
            diagnostics.Add(WorkbookIssueSeverity.Information, "Derivatives", derivative.Id,
                $"Leg {number} has part of the year-on-year convexity inputs: the adjustment needs InflationVolatility, NominalRateVolatility and InflationRateCorrelation, so none is made.",
                "Enter all three, or clear them.");
    }

    /// <summary>
    /// Currency codes of the monthly index history, and months with more than one index value.
    /// </summary>
    internal static void CheckInflationIndexData(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // The first pass groups by normalised index and the currency as typed, so each bad code is
        // reported once per index, not once per row.
        foreach (var group in run.InflationIndexData.GroupBy(
            x => (Index: InflationCurveResolver.NormalizeIndex(x.IndexType), x.Currency)))
        {
            // Blank and three-letter codes pass. Any other code warns, since its rows match no
            // item.
            if (!IsCurrencyCode(group.Key.Currency))
                diagnostics.Add(WorkbookIssueSeverity.Warning, "InflationIndexData", group.Key.Index,
                    $"Currency '{group.Key.Currency}' of the {group.Key.Index} index history is not a three-letter currency code, so no item uses those rows.",
                    CurrencyAction);
        }

        // The second pass groups by effective currency, so rows whose currencies resolve to the
        // same curve currency are counted together when duplicates are found.
        foreach (var group in run.InflationIndexData.GroupBy(
            x => (Index: InflationCurveResolver.NormalizeIndex(x.IndexType),
                Currency: InflationIndexSources.EffectiveCurrency(x.Currency, x.IndexType))))
        {
            // Dates are truncated to the first of their month, so two dates in the same month
            // count as a duplicate. Only months with more than one row are kept, in date order.
            var months = group
                .GroupBy(x => new DateTime(x.Month.Year, x.Month.Month, 1))
                .Where(x => x.Count() > 1)
                .Select(x => x.Key)
                .OrderBy(x => x)
                .ToList();
            // A group with no duplicated month adds nothing.
            if (months.Count == 0)
                continue;
            // The same label names the group in the sheet id and in the message.
            var label = InflationIndexSources.LabelOf(group.Key.Index, group.Key.Currency);
            // At most six months are listed, and more are marked with an ellipsis. Eight
            // duplicated months show the first six, then ", …".
            var shown = string.Join(", ", months.Take(6).Select(x => x.ToString("yyyy-MM", Inv)))
                + (months.Count > 6 ? ", …" : string.Empty);
            diagnostics.Add(WorkbookIssueSeverity.Warning, "InflationIndexData", label,
                $"{label} has more than one index value for {shown}; the last row of each month is used.",
                "Keep one row per index, currency and month.");
        }
    }

    /// <summary>
    /// A blank code passes. Otherwise the code must be exactly three ASCII letters in either case:
    /// "gbp" passes, while "GB" or "GB1" fail.
    /// </summary>
    private static bool IsCurrencyCode(string currency)
        => currency.Length == 0 || (currency.Length == 3 && currency.All(char.IsAsciiLetter));

    /// <summary>
    /// Currency codes of the seasonal factors, months with more than one factor, factors that
    /// read as percentages, and factors without an index history to apply to.
    /// </summary>
    internal static void CheckInflationSeasonality(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // Same currency-code test as for the index history, grouped by index and the currency as
        // typed.
        foreach (var group in run.InflationSeasonality.GroupBy(
            x => (Index: InflationCurveResolver.NormalizeIndex(x.IndexType), x.Currency)))
        {
            // Each bad code is reported once for its index, with the shared currency action.
            if (!IsCurrencyCode(group.Key.Currency))
                diagnostics.Add(WorkbookIssueSeverity.Warning, "InflationSeasonality", group.Key.Index,
                    $"Currency '{group.Key.Currency}' of the {group.Key.Index} seasonal factors is not a three-letter currency code, so no item uses those rows.",
                    CurrencyAction);
        }

        // Groups by effective currency, so the duplicate, scale and history checks see all rows
        // that apply to the same index and curve currency.
        foreach (var group in run.InflationSeasonality.GroupBy(
            x => (Index: InflationCurveResolver.NormalizeIndex(x.IndexType),
                Currency: InflationIndexSources.EffectiveCurrency(x.Currency, x.IndexType))))
        {
            // The label built here names the group in every entry below.
            var label = InflationIndexSources.LabelOf(group.Key.Index, group.Key.Currency);
            // The month is grouped as stored. Each duplicated month gets its own entry showing the
            // number of rows, so three rows for month 4 read "3 seasonal factors".
            foreach (var byMonth in group.GroupBy(x => x.Month).Where(x => x.Count() > 1))
                diagnostics.Add(WorkbookIssueSeverity.Warning, "InflationSeasonality", label,
                    $"{label} has {byMonth.Count()} seasonal factors for month {byMonth.Key}; the last is used.",
                    "Keep one row per index and calendar month.");

            // Every row at 0.05 or more in absolute value warns by itself: a factor of 0.2 reads
            // as 20% above the trend.
            foreach (var row in group.Where(x => Math.Abs(x.Factor) >= 0.05))
                diagnostics.Add(WorkbookIssueSeverity.Warning, "InflationSeasonality", label,
                    $"The {label} seasonal factor {row.Factor.ToString("0.####", Inv)} for month {row.Month} reads as {Percent(row.Factor)} above the trend: factors are fractions.",
                    "Enter the factor as a fraction (0.002 for 0.2%).");

            // History counts when a row has the same normalised index and either the group has a
            // blank effective currency or the row's currency applies to it. A blank group
            // therefore matches history in any currency.
            var hasHistory = run.InflationIndexData.Any(x =>
                InflationCurveResolver.NormalizeIndex(x.IndexType).Equals(group.Key.Index, StringComparison.OrdinalIgnoreCase)
                && (group.Key.Currency.Length == 0 || InflationIndexSources.Applies(x.Currency, x.IndexType, group.Key.Currency)));
            // Without history, the factors have no projected months to apply to, hence information
            // only.
            if (!hasHistory)
                diagnostics.Add(WorkbookIssueSeverity.Information, "InflationSeasonality", label,
                    $"{label} has seasonal factors but no index history: they apply to the months projected after the latest published index, so they have no effect.",
                    "Add the monthly index to InflationIndexData.");
        }
    }

    /// <summary>
    /// Checks the volatility type, shift, scale and strike of swaptions. The curves are taken as a
    /// delegate so they are only built if the forward rate is needed.
    /// </summary>
    private static void CheckSwaption(WorkbookImportDiagnostics diagnostics, RunModel run, DerivativeInput derivative, Func<CurveSet> curves)
    {
        // The swaption's terms all sit in BroaderTerms.
        var b = derivative.BroaderTerms;
        // Decides whether the swaption checks run or only the vanilla-option note.
        var swaption = DerivativeCatalog.IsSwaption(derivative.DerivativeType);
        // Reported for every derivative, before the swaption test, so an unrecognised type is
        // flagged even on a non-swaption.
        if (!string.IsNullOrWhiteSpace(b.UnrecognisedVolatilityType))
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                "VolatilityType '" + b.UnrecognisedVolatilityType + "' is not recognised; the lognormal model is used.",
                "Choose " + string.Join(", ", Models.BroaderDerivativeCatalog.VolatilityTypes) + ".");
        // Non-swaptions only get the note on volatility inputs they ignore, then return.
        if (!swaption)
        {
            // Lognormal with a zero shift is the setting a vanilla option uses, so any other type
            // or a non-zero shift gets the note.
            if (derivative.IsBroaderDerivative && (b.VolatilityType != "Lognormal" || b.VolatilityShift != 0))
                diagnostics.Add(WorkbookIssueSeverity.Information, "Derivatives", derivative.Id,
                    "VolatilityType and VolatilityShift apply to swaptions; a vanilla option is valued with a lognormal (Black-Scholes) volatility.",
                    "Clear the cells if they were entered by mistake.");
            // The scale and forward checks below apply to swaptions only.
            return;
        }

        // The scale tests below read this one number differently depending on the volatility type.
        var volatility = b.Volatility;
        // A normal volatility above 0.05, such as 0.2, reads as 2,000 bp a year. A lognormal or
        // shifted one between 0 and 0.02, such as 0.0075, reads as 0.75%. Each looks like the
        // other kind of quote.
        if (b.VolatilityType == "Normal" && volatility > 0.05)
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                $"Volatility {volatility.ToString("0.####", Inv)} reads as a normal volatility of {(volatility * 10_000).ToString("N0", Inv)} basis points a year, which looks like a lognormal volatility.",
                "Set VolatilityType to Lognormal, or enter the normal volatility in rate units (0.0075 for 75 basis points a year).");
        else if (b.VolatilityType != "Normal" && volatility > 0 && volatility < 0.02)
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                $"Volatility {volatility.ToString("0.####", Inv)} reads as a {b.VolatilityType.ToLowerInvariant()} volatility of {Percent(volatility)}, which looks like a normal (basis point) volatility.",
                "Set VolatilityType to Normal if the volatility is quoted in rate units, or enter the lognormal volatility (0.25 for 25%).");

        // A shifted type with no positive shift warns. A shift set on any other type is reported
        // by the second branch instead.
        if (b.VolatilityType == "Shifted lognormal" && b.VolatilityShift <= 0)
            diagnostics.Add(WorkbookIssueSeverity.Information, "Derivatives", derivative.Id,
                "VolatilityType is Shifted lognormal with no positive VolatilityShift: the model is the lognormal model.",
                "Enter the shift of the volatility quotes in VolatilityShift (0.01 for 1%).");
        else if (b.VolatilityType != "Shifted lognormal" && b.VolatilityShift != 0)
            diagnostics.Add(WorkbookIssueSeverity.Information, "Derivatives", derivative.Id,
                "VolatilityShift is used only with VolatilityType Shifted lognormal; it has no effect.",
                "Set VolatilityType to Shifted lognormal, or clear the cell.");

        // A lognormal model needs the forward swap rate and the strike above minus the shift;
        // otherwise the swaption is valued at its intrinsic value.
        if (b.VolatilityType != "Normal")
        {
            // The forward rate uses the base curves, built here on first use. Lookup failures of
            // the three caught types leave this check silent instead of failing the import.
            try
            {
                // The Base scenario is the one whose forward rate decides whether the lognormal
                // model can price the swaption.
                var forward = BroaderDerivativeValuation.ForwardSwapRate(run, derivative, curves(), CurveScenario.Base);
                // Only the shifted model moves the threshold; plain lognormal uses 0.
                var shift = b.VolatilityType == "Shifted lognormal" ? b.VolatilityShift : 0;
                // Either the forward or the strike must be above minus the shift. A forward of
                // −0.5% passes with a 1% shift but warns with no shift.
                if (forward + shift <= 0 || b.ContractRate + shift <= 0)
                    diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                        $"The forward swap rate ({Percent(forward)}) or the strike ContractRate ({Percent(b.ContractRate)}) is not above {Percent(-shift)}: the {b.VolatilityType.ToLowerInvariant()} model cannot price the swaption, which is valued at its intrinsic value.",
                        "Give the volatility as a normal volatility (VolatilityType Normal) or a shifted lognormal one with its shift.");
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or KeyNotFoundException) { }
        }

        // A swaption's value is the forward swap rate against its strike, so the strike
        // belongs in ContractRate: StrikePrice is not read at all.
        if (Math.Abs(b.StrikePrice - 100) > 1e-9 && Math.Abs(b.StrikePrice - b.ContractRate) > 1e-12)
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Derivatives", derivative.Id,
                $"StrikePrice {b.StrikePrice.ToString("0.######", Inv)} is not read for a swaption: its strike is ContractRate ({Percent(b.ContractRate)}).",
                "Enter the strike rate in ContractRate.");

        // The counterparty and ICS credit exposures run from the swaption to its expiry on a
        // cash-settled contract and to the end of the underlying swap on a physical one:
        // MaturityYears outside that pair is a mistake.
        var maturityYears = derivative.MaturityDate is { } m
            ? CouponSchedule.YearsBetween(run.ValuationDate, m)
            : derivative.MaturityYears;
        // MaturityYears passes within a month of either the expiry or the end of the underlying
        // swap. With a 1-year expiry on a 5-year swap, 1 or 6 pass and 3 gets the note.
        if (Math.Abs(maturityYears - b.ForwardStartYears) > 1.0 / 12
            && Math.Abs(maturityYears - b.ForwardStartYears - b.UnderlyingTenorYears) > 1.0 / 12)
            diagnostics.Add(WorkbookIssueSeverity.Information, "Derivatives", derivative.Id,
                $"MaturityYears {maturityYears.ToString("0.##", Inv)} is neither the expiry (ForwardStartYears {b.ForwardStartYears.ToString("0.##", Inv)}) nor the end of the underlying swap: a swaption is valued to its expiry, and its counterparty charges run to the expiry (cash settled) or the end of the swap (physical).",
                "Enter the expiry in MaturityYears.");
    }

    /// <summary>
    /// Reports, for each liability, the cashflow basis used, the product-term checks, and the
    /// active lapse and option add-ons.
    /// </summary>
    private static void CheckLiabilities(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // One liability can collect several entries, since none of the tests below returns early.
        foreach (var liability in run.Liabilities)
        {
            // Where the liability is projected from its insurance component terms, say which
            // cashflows the best estimate uses.
            if (LiabilityCashflowBasis.UsesComponentTerms(liability))
            {
                // The basis is resolved for the Base scenario, the one the best estimate uses.
                var basis = LiabilityCashflowBasis.Resolve(run, liability, CurveScenario.Base);
                // The component projection is expected and only noted. Any other basis warns and
                // passes on the resolver's own note.
                diagnostics.Add(basis.Basis == "Insurance component projection"
                    ? WorkbookIssueSeverity.Information
                    : WorkbookIssueSeverity.Warning,
                    "Liabilities", liability.Id,
                    basis.Basis == "Insurance component projection"
                        ? "The Solvency II best estimate uses the expected cashflows of the insurance component terms (the same projection as the ICS), not the run-off inputs."
                        : basis.Note,
                    basis.Basis == "Insurance component projection"
                        ? "No action needed; set ProjectionMode to the run-off option to value the run-off inputs instead."
                        : "Complete the insurance component terms, or use the run-off inputs.");
            }

            // Participating and unit-linked terms are checked whether or not the basis note above
            // was raised.
            CheckProductTerms(diagnostics, run, liability);

            // Only a non-zero sensitivity is shown, formatted inside the formula it feeds. With 2,
            // a +1% rate shift gives max(0, 1 + 2 × 0.01) = 1.02.
            if (Math.Abs(liability.DynamicLapseSensitivity) > 1e-12)
                diagnostics.Add(WorkbookIssueSeverity.Information, "Liabilities", liability.Id,
                    "Dynamic lapse: under the Solvency II interest-rate shocks the lapse rate is multiplied by max(0, 1 + "
                        + liability.DynamicLapseSensitivity.ToString("0.###", Inv)
                        + " × change in the 10-year risk-free rate).",
                    "Validate the sensitivity against the lapse experience; 0 switches the dynamic lapse off.");

            // The add-on is shown with two decimals in the liability's currency.
            if (Math.Abs(liability.TvogAddOn) > 1e-12)
                diagnostics.Add(WorkbookIssueSeverity.Information, "Liabilities", liability.Id,
                    $"A time value of options and guarantees of {liability.TvogAddOn.ToString("N2", Inv)} {liability.Currency} is added to the best estimate in the base and shocked valuations.",
                    "Supply the amount from a stochastic valuation; it does not change with the Solvency II shocks.");
        }
    }

    /// <summary>
    /// A participating or unit-linked block on its component terms is valued as such only with an
    /// account or a fund, and is projected only when its terms are in the ranges the projection
    /// accepts; outside them the projection refuses the block. Both are reported where the row can
    /// still be corrected.
    /// </summary>
    private static void CheckProductTerms(WorkbookImportDiagnostics diagnostics, RunModel run, LiabilityInput liability)
    {
        // Only liabilities on component terms with terms present are checked.
        if (!LiabilityCashflowBasis.UsesComponentTerms(liability) || liability.InsuranceTerms is not { } t) return;
        // A null archetype counts as blank, and stray spaces are trimmed before the two
        // case-insensitive matches.
        var archetype = (t.ProductArchetype ?? string.Empty).Trim();
        var participating = archetype.Equals("Participating savings", StringComparison.OrdinalIgnoreCase);
        var unitLinked = archetype.Equals("Unit-linked business", StringComparison.OrdinalIgnoreCase);
        // Other archetypes have no account or fund to check.
        if (!participating && !unitLinked) return;
        // The negated test also catches NaN, which fails every comparison, not only zero or
        // negative values.
        if (participating && !(t.AccountValuePerPolicy > 0))
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Liabilities", liability.Id,
                "A participating block without AccountValuePerPolicy has no account, so it is not valued as participating business.",
                "Enter the account value per policy.");
            // A block without an account cannot be valued as participating, so its range checks
            // would not apply and are skipped.
            return;
        }
        // A unit-linked block needs either a positive fund value or the flag that takes the fund
        // from the linked holdings.
        if (unitLinked && !(t.UnitLinkedFundValuePerPolicy > 0) && !t.FundFromHoldings)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Liabilities", liability.Id,
                "A unit-linked block without UnitLinkedFundValuePerPolicy or FundFromHoldings has no fund, so it is not valued on its units.",
                "Enter the fund value per policy, or set FundFromHoldings to TRUE to take the fund from the holdings linked to the block.");
            // Same reason as above: the block is not valued on units, so its ranges are not
            // checked.
            return;
        }

        // Every failed range is collected, so one warning lists them all, joined by semicolons.
        var problems = new List<string>();
        // The term must be from 1 to 200 years.
        if (t.ProjectionYears is < 1 or > 200) problems.Add("ProjectionYears (the term to maturity) must be 1 to 200");
        // A non-finite or non-positive count fails.
        if (!double.IsFinite(t.PolicyCount) || t.PolicyCount <= 0) problems.Add("PolicyCount must be positive");
        // Each rate and share must be finite and within 0 to 1, and the two improvements must add
        // to less than 1. Improvements of 0.6 and 0.5 each pass alone but fail together.
        if (new[] { t.MortalityRate, t.LapseRate, t.SurrenderValuePercent, t.AnnualMortalityImprovement, t.LongevityImprovement, t.FundEquityShare }
                .Any(x => !double.IsFinite(x) || x < 0 || x > 1)
            || t.AnnualMortalityImprovement + t.LongevityImprovement >= 1)
            problems.Add("rates and shares must be between 0 and 1");
        // Ages from 0 to 130 inclusive pass.
        if (!double.IsFinite(t.InitialAverageAge) || t.InitialAverageAge < 0 || t.InitialAverageAge > 130)
            problems.Add("InitialAverageAge must be an age from 0 to 130");
        // Zero passes for expenses, premiums and benefits. Negative or non-finite values fail.
        if (new[] { t.ExpensePerPolicy, t.PremiumPerPolicy, t.GuaranteedBenefitPerPolicy }.Any(x => !double.IsFinite(x) || x < 0))
            problems.Add("expenses, premiums and benefits must not be negative");
        // The asset share is optional and only checked when entered.
        if (t.AssetSharePerPolicy is { } share && (!double.IsFinite(share) || share < 0))
            problems.Add("AssetSharePerPolicy must not be negative");
        // The guarantee and participation inputs only matter for a participating block. Only
        // unit-linked blocks reach the else branch.
        if (participating)
        {
            // −100% or below would wipe out the account, so the rate must stay above −1.
            if (!double.IsFinite(t.GuaranteedRate) || t.GuaranteedRate <= -1) problems.Add("GuaranteedRate must be above −100%");
            // Optional, checked only when entered.
            if (t.ParticipationRate is { } p && (!double.IsFinite(p) || p < 0)) problems.Add("ParticipationRate must not be negative");
            // Optional, checked only when entered; zero passes.
            if (t.FundVolatility is { } v && (!double.IsFinite(v) || v < 0)) problems.Add("FundVolatility must not be negative");
        }
        else if (!double.IsFinite(t.UnitLinkedAnnualChargeRate) || t.UnitLinkedAnnualChargeRate is < 0 or >= 1)
        {
            // A charge of 100% or more would take the whole fund each year, so the rate must be at
            // least 0 and below 1.
            problems.Add("UnitLinkedAnnualChargeRate must be from 0 to below 100%");
        }

        // The message names the block type, so the single warning lists every failed range for
        // that block.
        if (problems.Count > 0)
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Liabilities", liability.Id,
                $"The {(participating ? "participating" : "unit-linked")} block's terms cannot be projected: {string.Join("; ", problems)}.",
                "Correct the insurance component terms of the block.");
    }

    /// <summary>
    /// Linked asset holdings name the liability whose unit fund or participation account they
    /// back. An id that matches none of the workbook's liabilities backs nothing.
    /// </summary>
    internal static void CheckLinkedHoldings(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // Liability ids are matched ignoring case, the same way the ids are compared elsewhere in
        // these checks.
        var liabilityIds = run.Liabilities.Select(l => l.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Blank ids are unlinked holdings and pass. Each asset naming an unknown liability gets
        // its own warning.
        foreach (var asset in run.Assets.Where(a => a.LinkedLiabilityId.Length > 0 && !liabilityIds.Contains(a.LinkedLiabilityId)))
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Assets", asset.Id,
                "LinkedLiabilityId '" + asset.LinkedLiabilityId + "' is not a liability of the workbook: the holding backs nothing.",
                "Enter the Id of the unit-linked or participating liability whose fund the holding backs, or clear it.");
    }

    /// <summary>
    /// Turns a decimal into a percentage with at most three decimals: 0.0425 gives "4.25%" and
    /// 0.123456 gives "12.346%".
    /// </summary>
    private static string Percent(double value) => (value * 100).ToString("0.###", Inv) + "%";
}
