/*
 * Turns the run and its shared calculation into a statutory balance-sheet snapshot of asset,
 * liability, derivative and restricted-asset rows, entity items and informational notes.
 * BuildOpening fills the entity copy and the USD rate, then calls BuildAssets, then
 * BuildLiabilities, then adds derivative, financing and restricted-asset rows. Both builders add
 * negative balances to the shared OtherLiabilities total, and BuildLiabilities reads the finished
 * asset rows. Project then derives a later-date snapshot from the opening one and a projected
 * state alone, without the run. Each value not supplied as a NAIC_ input is defaulted, labelled on
 * its row, counted in DefaultedValueCount and explained in Notes.
 */
using MimeNo.Models;
using System.Globalization;

namespace MimeNo.Engine.Naic;

/// <summary>
/// Builds the statutory-annual-statement snapshot (<see cref="NaicLineItemSnapshot"/>) from the shared
/// calculation, completing every schedule column the shared model does not carry — from an
/// <c>NAIC_</c> worksheet where the analyst has one, and from a documented default where not.
/// </summary>
/// <remarks>
/// A number that is not supplied is defaulted from the shared columns, and the default is recorded
/// on the row and on the notes, so an analyst can see exactly which cells are model output and
/// which were analyst input.
/// </remarks>
internal static class NaicLineItemSnapshots
{
    /// <summary>
    /// Basis label for NAR or premium worked out from the liability's own policy count and
    /// per-policy amounts; Ratios accepts only rows with this label or Explicit as sources for
    /// product averages.
    /// </summary>
    private const string PolicyData = "policy data";

    /// <summary>
    /// Basis label for a value filled in by the second liability pass from the product's average
    /// ratio; such rows never feed Ratios, so an average is never built from other averages.
    /// </summary>
    private const string ProductRatio = "product average";

    /// <summary>
    /// Basis label for a value the analyst supplied in a NAIC_ column, after conversion with the
    /// row's FX rate.
    /// </summary>
    private const string Explicit = "NAIC_ input";

    /// <summary>
    /// Basis label for a life row that needed NAR or a premium but had no input, no policy data and
    /// no comparable row of the same product.
    /// </summary>
    private const string NotAvailable = "not available";

    /// <summary>
    /// Basis label for a product where NarApplies is false, so its NAR stays at its default and no
    /// average is attempted.
    /// </summary>
    private const string NotApplicable = "not applicable";

    // ---------------------------------------------------------------------
    // Opening, at the valuation date.
    // ---------------------------------------------------------------------

    /// <summary>
    /// The filer's counterparty key for a derivative: the explicit <c>Counterparty</c>, else the
    /// derivative's id.
    /// </summary>
    internal static string DerivativeCounterparty(DerivativeInput d)
    {
        // A whitespace-only counterparty falls back to the id; a real one is trimmed, so " CP1 "
        // and "CP1" give the same key.
        return !string.IsNullOrWhiteSpace(d.Counterparty) ? d.Counterparty.Trim() : d.Id;
    }

    /// <summary>
    /// The statutory exposure id of a derivative counterparty, suffixed for exchange-traded or
    /// cleared exposures.
    /// </summary>
    internal static string DerivativeExposureId(string counterparty, bool exchangeTradedOrCleared)
    {
        // Example: counterparty "CP1", cleared, gives "NAIC-DERIV-CP1-CLEARED"; uncleared gives
        // "NAIC-DERIV-CP1". The counterparty is used as passed, with no trimming or case change.
        return "NAIC-DERIV-" + counterparty + (exchangeTradedOrCleared ? "-CLEARED" : string.Empty);
    }

    /// <summary>
    /// The statutory derivatives, one per derivative of the run with its potential-exposure add-on
    /// (SSAP 86) and counterparty designation (supplied, else from the ICS rating category, else 1).
    /// Synthetic FX-overlay rows are skipped.
    /// </summary>
    private static List<NaicSnapshotDerivative> BuildDerivatives(RunModel run, CalculationPackage shared)
    {
        // Joins shared results back to their inputs by id, ignoring case; when the run repeats an
        // id, the first input wins.
        Dictionary<string, DerivativeInput> inputs = run.Derivatives
            .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // One factor book with the "NAIC" label and no overrides serves every add-on lookup in
        // this call.
        var factors = new MimeNo.Engine.Canada.CanadaFactorBook("NAIC", Array.Empty<CanadaFactorOverrideInput>());
        var result = new List<NaicSnapshotDerivative>();
        // The loop walks the shared results, so row order follows the shared package, and a run
        // derivative with no shared result gets no statutory row.
        foreach (DerivativeResult derivative in shared.Derivatives)
        {
            // Skips a result with no matching input and every synthetic FX-overlay row, recognised
            // only by its id prefix.
            if (!inputs.TryGetValue(derivative.Id, out DerivativeInput? input)
                || derivative.Id.StartsWith("FXOVL_SYNTH_", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            (int designation, string source) = input.NaicCounterpartyDesignation is int s
                ? (s, "NAIC_CounterpartyDesignation")
                : input.IcsCredit?.RatingCategory is int cat && cat >= 1 && cat <= 7
                ? (cat <= 3 ? 1 : cat - 2, $"ICS rating category {cat}")
                : (1, "No counterparty designation: NAIC 1 assumed");
            // The maturity in years drives both the add-on lookup and the maturity date stored
            // below.
            double years = MimeNo.Engine.Canada.CanadaCommon.ExposureMaturityYears(run, input);
            string category = MimeNo.Engine.Canada.CanadaCommon.AddOnCategory(input);
            // The add-on factor is zero for an exempt derivative or the "Credit" category.
            // Otherwise the factor book gives it, and potential exposure is notional times that
            // factor.
            double add = MimeNo.Engine.Canada.CanadaCommon.AddOnExemption(input) is null && category != "Credit"
                ? MimeNo.Engine.Canada.LicatFactors2025.DerivativeAddOn(factors, category, years).Value
                : 0d;
            // Collateral takes the Solvency II value, then the ICS collateral, then zero. The
            // maturity date is the valuation date plus years × 365.25 days, rounded, with negative
            // years clamped to zero: 2 years gives 730.5, which Math.Round takes to 730 days.
            result.Add(new NaicSnapshotDerivative
            {
                Id = input.Id,
                Name = input.Name,
                Counterparty = DerivativeCounterparty(input),
                FairValue = derivative.BaseValue,
                Collateral = input.SolvencyIiCollateralValue ?? input.IcsCredit?.CollateralValueBase ?? 0d,
                PotentialExposure = MimeNo.Engine.Canada.CanadaCommon.Notional(run, input) * add,
                Designation = designation,
                DesignationSource = source,
                ExchangeTradedOrCleared = MimeNo.Engine.Canada.CanadaCommon.CentrallyCleared(input),
                MaturityDate = run.ValuationDate.Date.AddDays(Math.Round(Math.Max(0d, years) * 365.25))
            });
        }
        // Project later drops a row once its MaturityDate is on or before the projection date.
        return result;
    }

    /// <summary>
    /// The opening snapshot, defaulting every cell an analyst has not supplied from the shared
    /// columns. Each default is named on the row and on the notes, so the report can say exactly
    /// which numbers are inputs and which are calculation.
    /// </summary>
    public static NaicLineItemSnapshot BuildOpening(RunModel run, CalculationPackage shared)
    {
        // Both arguments are required; everything below reads from them.
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(shared);

        // With no NAIC_ inputs at all, an empty input set is used, so every column falls to its
        // default and is counted as such.
        NaicLineItemInputs inputs = run.NaicLineItems ?? new NaicLineItemInputs();
        // A missing reporting currency means USD; the code is trimmed and upper-cased because FX
        // lookups and notes use it as written here.
        string currency = (run.ReportingCurrency ?? "USD").Trim().ToUpperInvariant();

        // The statutory date is the override from the RBC settings when present, else the
        // valuation date, with the time dropped. The entity is copied so that later writes, such
        // as the default reinsurance recoverable, never reach the run's inputs.
        var snapshot = new NaicLineItemSnapshot
        {
            StatutoryDate = (run.NaicRbcSettings?.StatutoryValuationDate ?? run.ValuationDate).Date,
            ReportingCurrency = currency,
            Entity = CloneEntity(inputs.Entity ?? new NaicEntityInput())
        };

        // Only a finite, positive rate is kept. Otherwise UsdToReporting keeps its initial value
        // and the note records that dollar thresholds are used one-for-one in the reporting
        // currency.
        if (FxConverter.TryRate(run, "USD", currency, out double usdToReporting)
            && double.IsFinite(usdToReporting) && usdToReporting > 0d)
        {
            snapshot.UsdToReporting = usdToReporting;
        }
        else
        {
            // An empty id marks a note about the whole snapshot rather than one row.
            Note(snapshot, string.Empty, "Currency",
                $"No USD to {currency} rate is available; NAIC dollar tier thresholds are applied 1:1 in {currency}.");
        }

        // Assets must be built before liabilities: BuildLiabilities looks for a
        // reinsurance-recoverable asset row before it sets a default recoverable. Both steps add
        // negative balances to OtherLiabilities.
        BuildAssets(run, shared, inputs, snapshot);
        BuildLiabilities(run, shared, inputs, snapshot);

        // Derivatives (SSAP No. 86): the net fair values split into assets and liabilities, and one
        // statutory row per derivative with its potential exposure and the collateral received.
        snapshot.DerivativeAssets = Positive(shared.Summary.DerivativeAssets);
        // Positive turns a non-finite or negative shared balance into zero, so these totals are
        // never negative.
        snapshot.DerivativeLiabilities = Positive(shared.Summary.DerivativeLiabilities);
        snapshot.Derivatives = BuildDerivatives(run, shared);
        // Financing balances come straight from the shared summary, split the same way as
        // derivatives.
        snapshot.FinancingAssets = Positive(shared.Summary.FinancingAssets);
        snapshot.FinancingLiabilities = Positive(shared.Summary.FinancingLiabilities);
        // The other liabilities of the shared run are statutory liabilities too.
        snapshot.OtherLiabilities += Positive(shared.Summary.OtherLiabilities);

        // Securities transferred under repurchase and securities-lending agreements are restricted
        // assets (LR017), at their transferred value and up to the agreement's effective maturity.
        foreach (SecuritiesFinancingTransactionInput transaction in run.SecuritiesFinancingTransactions)
        {
            // Only these three transaction types, matched exactly and case-sensitively, transfer
            // securities here; any other type is skipped.
            if (transaction.TransactionType is not ("Repo" or "Sell-buy back" or "Securities lending"))
            {
                continue;
            }
            // The transferred value comes from the financing engine at base value.
            double value = SecuritiesFinancingTransactionEngine.TransferredSecuritiesBase(run, transaction);
            // A transferred value that is not finite or not positive adds no restricted asset.
            if (!double.IsFinite(value) || value <= 0d)
            {
                continue;
            }
            // The third argument is true only for securities lending, so repo and sell-buy-back
            // rows are told apart from loans. The end date is the agreement's effective maturity,
            // which Project uses to drop the row later.
            snapshot.RestrictedAssets.Add(new NaicSnapshotRestrictedAsset(
                transaction.Id,
                transaction.Name,
                transaction.TransactionType == "Securities lending",
                value,
                SecuritiesFinancingTransactionEngine.EffectiveMaturityDate(run, transaction)));
        }

        // Both totals are floored at zero, so a positive sum means at least one side holds a
        // balance.
        if (snapshot.DerivativeAssets + snapshot.DerivativeLiabilities > 0d)
        {
            Note(snapshot, string.Empty, "Derivatives",
                $"Derivatives are carried at fair value on the statutory balance sheet (assets {Fmt(snapshot.DerivativeAssets)}, liabilities {Fmt(snapshot.DerivativeLiabilities)}).");
        }
        // The sentence on restricted assets is added only when at least one transaction produced a
        // restricted row.
        if (snapshot.FinancingAssets + snapshot.FinancingLiabilities > 0d)
        {
            Note(snapshot, string.Empty, "Securities financing",
                "Securities-financing balances are carried at their shared valuation."
                + (snapshot.RestrictedAssets.Count > 0
                    ? " The securities transferred under repurchase agreements and securities loans are restricted assets, charged on LR017."
                    : string.Empty));
        }

        // The returned snapshot is the opening that Project takes as its starting point for every
        // projection date.
        return snapshot;
    }

    /// <summary>
    /// The statutory picture at one projection date: positions follow their opening
    /// statutory-to-market ratio (or amortised cost), liabilities scale with their projected BEL,
    /// and entity items scale with admitted assets unless they are held at their opening amounts.
    /// </summary>
    public static NaicLineItemSnapshot Project(NaicLineItemSnapshot opening, NaicProjectedState state)
    {
        // Currency, USD rate and the defaulted-value count come from the opening as they are; the
        // count is not recomputed for the projection. The entity is copied again so ScaleEntity
        // cannot change the opening.
        var snapshot = new NaicLineItemSnapshot
        {
            StatutoryDate = state.Date.Date,
            ReportingCurrency = opening.ReportingCurrency,
            UsdToReporting = opening.UsdToReporting,
            IsProjection = true,
            ProjectionYear = state.ProjectionYear,
            Entity = CloneEntity(opening.Entity),
            DefaultedValueCount = opening.DefaultedValueCount
        };

        // Needs unique asset ids, ignoring case, which BuildAssets keeps by skipping repeated ids;
        // a repeated id would make ToDictionary throw.
        Dictionary<string, NaicSnapshotAsset> openingAssets = opening.Assets.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        // Each projected position becomes one asset row; the opening rows themselves are not
        // carried over.
        foreach (NaicProjectedPosition position in state.Positions)
        {
            // Positions that are non-finite or within 1e-9 of zero get no row.
            if (!double.IsFinite(position.Value) || Math.Abs(position.Value) < 1e-9)
            {
                continue;
            }
            // A null source id looks up the empty string, which no opening asset has, so such a
            // position has no source.
            openingAssets.TryGetValue(position.SourceAssetId ?? string.Empty, out NaicSnapshotAsset? source);
            // A survivor is the opening asset itself. A position with a source but a different id
            // is a new purchase that borrows the source's classification.
            bool survivor = source is not null && source.Id.Equals(position.Id, StringComparison.OrdinalIgnoreCase);
            // Repricing needs an opening market value above 1e-9 to divide by; a survivor without
            // one keeps its opening statutory value.
            bool repriced = survivor && source!.MarketValue > 1e-9;

            // This classification is used only when no source row exists. Empty currency, issuer
            // and loan subtype are passed, so only the asset class and name decide among the text
            // rules.
            NaicAssetType type = position.PolicyholderLinked
                ? NaicAssetType.SeparateAccount
                : position.IsFixedIncome
                    ? NaicAssetType.Bond
                    : DefaultAssetType(position.AssetClass, position.Name, string.Empty, string.Empty, string.Empty);
            // Only a bond gets a designation here, from its CQS; a missing CQS yields 5.B.
            string designation = type == NaicAssetType.Bond
                ? DesignationFromCqs(position.Cqs, out _)
                : string.Empty;

            // A bond with known cash flows is held at amortised cost at its book yield (SSAP 26);
            // any other position scales its opening statutory value with its market value.
            double? book = position.BookValue is { } b && double.IsFinite(b) && b >= 0d ? b : null;
            // Example: opening statutory 90 and market 100, projected value 110, gives 90 × 110 /
            // 100 = 99. A survivor with no market value keeps 90, a new purchase enters at its
            // projected value, and a valid book value overrides all of these.
            double value = book
                ?? (repriced ? source!.StatutoryValue * position.Value / source.MarketValue
                    : survivor ? source!.StatutoryValue
                    : position.Value);

            // A repriced row keeps its opening non-admitted share: 9 of 90 is 10%, so a new value
            // of 99 carries 9.9 non-admitted. A row that is not repriced, including a book-value
            // row with no repricing source, carries none.
            snapshot.Assets.Add(new NaicSnapshotAsset
            {
                Id = position.Id,
                Name = string.IsNullOrWhiteSpace(position.Name) ? position.Id : position.Name,
                SharedAssetClass = source?.SharedAssetClass ?? string.Empty,
                IssuerId = source?.IssuerId ?? position.Id,
                Type = source?.Type ?? type,
                Designation = source?.Designation ?? designation,
                MarketValue = position.Value,
                StatutoryValue = Math.Max(0d, value),
                // A repriced position keeps its opening non-admitted share.
                NonAdmittedValue = Math.Max(0d, value) * (repriced && source!.StatutoryValue > 1e-9
                    ? source.NonAdmittedValue / source.StatutoryValue : 0d),
                StatutoryDefaulted = survivor && source!.StatutoryDefaulted,
                Basis = book is { }
                    ? "Amortised cost: remaining contractual cash flows discounted at the statutory book yield."
                    : repriced
                    ? "Opening statutory value scaled with the projected position value."
                    : survivor
                    ? "Opening statutory value held (no opening market value to scale by)."
                    : source is { }
                        ? "Projected purchase at its projected value; classification of its BRATEDOR template asset."
                        : type == NaicAssetType.Bond
                            ? $"Projected fixed-income purchase at its projected value; designation {designation} from its CQS."
                            : $"Projected purchase at its projected value; classified as {NaicLineItemCatalog.Display(type)}."
            });
            // A negative value is floored to zero on the row, and its size moves to other
            // liabilities, matching the opening treatment of negative assets.
            if (value < 0d)
            {
                snapshot.OtherLiabilities += -value;
            }
        }

        // A positive cash balance becomes one fixed-id cash row at face value; a negative one
        // becomes an other liability instead.
        if (state.CashBalance > 0d)
        {
            snapshot.Assets.Add(new NaicSnapshotAsset
            {
                Id = "PROJECTED-CASH",
                Name = "Projected cash balance",
                SharedAssetClass = "Cash / deposit",
                IssuerId = "PROJECTED-CASH",
                Type = NaicAssetType.CashAndShortTerm,
                MarketValue = state.CashBalance,
                StatutoryValue = state.CashBalance,
                Basis = "Accumulated projected cash surplus."
            });
        }
        else if (state.CashBalance < 0d)
        {
            snapshot.OtherLiabilities += -state.CashBalance;
        }

        // Liabilities keep their opening rows and ids; only amounts scale, while basis labels,
        // defaulted flags and the interest-rate category are copied unchanged.
        foreach (NaicSnapshotLiability source in opening.Liabilities)
        {
            // The row's own scale is used when the state has one for its id, else the state's
            // default scale.
            double scale = state.LiabilityScale.TryGetValue(source.Id, out double s)
                ? s
                : state.DefaultLiabilityScale;
            // A non-finite or negative scale is taken as zero, which keeps the row but zeroes all
            // its amounts.
            if (!double.IsFinite(scale) || scale < 0d)
            {
                scale = 0d;
            }
            // Example: scale 0.9 turns BEL 1,000 and reserve 1,050 into 900 and 945; NAR, premium,
            // expense and the curve value scale by the same factor.
            snapshot.Liabilities.Add(new NaicSnapshotLiability
            {
                Id = source.Id,
                Name = source.Name,
                Product = source.Product,
                ProductDefaulted = source.ProductDefaulted,
                Bel = source.Bel * scale,
                StatutoryReserve = source.StatutoryReserve * scale,
                // The statutory curve valuation of the same rows, scaled alongside.
                StatutoryCurveValue = source.StatutoryCurveValue.HasValue
                    ? source.StatutoryCurveValue.Value * scale : null,
                ReserveDefaulted = source.ReserveDefaulted,
                NetAmountAtRisk = source.NetAmountAtRisk * scale,
                NarBasis = source.NarBasis,
                AnnualPremium = source.AnnualPremium * scale,
                PremiumBasis = source.PremiumBasis,
                AnnualExpense = source.AnnualExpense * scale,
                InterestRateRisk = source.InterestRateRisk,
                InterestRateRiskDefaulted = source.InterestRateRiskDefaulted,
                ClaimsReserveShare = source.ClaimsReserveShare
            });
        }

        // New business takes the product of the largest liability outside the separate account and
        // enters at its projected BEL, reserved with the entity's margin over BEL.
        if (double.IsFinite(state.NewBusinessBel) && state.NewBusinessBel > 1e-9)
        {
            // Picks the non-separate-account liability with the largest opening BEL; on a tie the
            // first in list order wins, because OrderByDescending is stable.
            NaicSnapshotLiability? template = opening.Liabilities
                .Where(x => x.Product != NaicProduct.SeparateAccount)
                .OrderByDescending(x => x.Bel)
                .FirstOrDefault();
            // With no usable template, new business is taken as a payout annuity, and its claims
            // share below defaults to 1.
            NaicProduct product = template?.Product ?? NaicProduct.AnnuityPayout;
            // A non-finite margin counts as zero. Example: new-business BEL 1,000 and margin 0.05
            // give a reserve of 1,050, floored at zero.
            double margin = double.IsFinite(opening.Entity.ReserveMarginOverBel) ? opening.Entity.ReserveMarginOverBel : 0d;
            snapshot.Liabilities.Add(new NaicSnapshotLiability
            {
                Id = "PROJECTED-NB",
                Name = "Projected new business",
                Product = product,
                ProductDefaulted = true,
                Bel = state.NewBusinessBel,
                StatutoryReserve = Math.Max(0d, state.NewBusinessBel * (1d + margin)),
                ReserveDefaulted = true,
                InterestRateRisk = DefaultInterestRateRisk(product),
                InterestRateRiskDefaulted = true,
                ClaimsReserveShare = template?.ClaimsReserveShare ?? 1d
            });
        }

        // The projected net derivative value is split so that at most one of the two totals is
        // non-zero.
        snapshot.DerivativeAssets = Math.Max(0d, state.DerivativeNetValue);
        snapshot.DerivativeLiabilities = Math.Max(0d, -state.DerivativeNetValue);
        // The derivative rows still in force scale their fair values together to the projected net
        // derivative value; collateral and potential exposure are held. A row whose maturity has
        // passed is dropped.
        List<NaicSnapshotDerivative> openingDerivatives = opening.Derivatives
            .Where(x => x.MaturityDate.Date > state.Date.Date).ToList();
        // Sums only the rows still in force at the projection date.
        double openingFairValue = openingDerivatives.Sum(x => x.FairValue);
        // Example: surviving fair values 40 and -10 sum to 30; a projected net of 60 gives scale
        // 2, so the rows become 80 and -20. A sum within 1e-9 of zero gives scale 0, and every
        // row's fair value becomes zero.
        double valueScale = Math.Abs(openingFairValue) > 1e-9 ? state.DerivativeNetValue / openingFairValue : 0d;
        // Guards against an overflowing division result.
        if (!double.IsFinite(valueScale))
        {
            valueScale = 0d;
        }
        // Each surviving row is copied with only its fair value scaled; collateral, exposure,
        // designation and maturity stay as at opening.
        snapshot.Derivatives = openingDerivatives.Select(x => new NaicSnapshotDerivative
        {
            Id = x.Id,
            Name = x.Name,
            Counterparty = x.Counterparty,
            FairValue = x.FairValue * valueScale,
            Collateral = x.Collateral,
            PotentialExposure = x.PotentialExposure,
            Designation = x.Designation,
            DesignationSource = x.DesignationSource,
            ExchangeTradedOrCleared = x.ExchangeTradedOrCleared,
            MaturityDate = x.MaturityDate
        }).ToList();
        // Financing is split from its projected net value the same way as derivatives.
        snapshot.FinancingAssets = Math.Max(0d, state.FinancingNetValue);
        snapshot.FinancingLiabilities = Math.Max(0d, -state.FinancingNetValue);
        // A restricted asset holds through its own end date and no later.
        snapshot.RestrictedAssets = opening.RestrictedAssets
            .Where(x => x.EndDate.Date > state.Date.Date).ToList();
        // A negative projected other-liability amount is ignored rather than lowering the total
        // built up above.
        snapshot.OtherLiabilities += Math.Max(0d, state.OtherLiabilities);

        // The entity scale compares total admitted value of the projected rows with the opening
        // rows.
        double openingAdmitted = opening.Assets.Sum(x => x.AdmittedValue);
        double admitted = snapshot.Assets.Sum(x => x.AdmittedValue);
        // Example: opening admitted 1,000 and projected 1,100 give 1.1. The hold-opening option,
        // or an opening total within 1e-9 of zero, gives 1.
        double entityScale = opening.Entity.EntityItemProjection == NaicEntityItemProjection.HoldOpeningAmount
                       || openingAdmitted <= 1e-9
            ? 1d
            : admitted / openingAdmitted;
        // A non-finite or negative ratio falls back to 1, so entity items are held rather than
        // zeroed.
        if (!double.IsFinite(entityScale) || entityScale < 0d)
        {
            entityScale = 1d;
        }
        // Scales the projected entity copy only; prior-year and expected values are cleared there
        // as well.
        ScaleEntity(snapshot.Entity, entityScale);

        // The note says "held" only under the hold option. Under scaling, a ratio of exactly 1
        // still reads "scaled by 1". The book-value wording appears when any position carries a
        // book value.
        snapshot.Notes.Add(new NaicCoverageIssue
        {
            Area = "Projection basis",
            IsInformational = true,
            Message = string.Create(CultureInfo.InvariantCulture,
                $"Year {state.ProjectionYear:0.##}: {(state.Positions.Any(x => x.BookValue.HasValue) ? "bonds with known cash flows are carried at amortised cost at their book yield, other holdings follow their opening statutory-to-market ratios" : "statutory values follow projected positions at their opening statutory-to-market ratios")}, reserves, NAR and premiums follow each liability's projected BEL, and entity items are {(entityScale == 1d && opening.Entity.EntityItemProjection == NaicEntityItemProjection.HoldOpeningAmount ? "held at their opening amounts" : "scaled by " + entityScale.ToString("0.####", CultureInfo.InvariantCulture) + " with admitted assets")}{(state.RollStatutoryReserves ? " (the AVR and IMR are rolled forward from the previous date instead)" : string.Empty)}. Prior-year trend-test history is not projected.")
        });
        // Each projection date needs its own call with the same opening.
        return snapshot;
    }

    // ---------------------------------------------------------------------
    // Assets — one row per asset of the run.
    // ---------------------------------------------------------------------

    private static void BuildAssets(RunModel run, CalculationPackage shared, NaicLineItemInputs inputs, NaicLineItemSnapshot snapshot)
    {
        // Shared results are keyed by trimmed id, ignoring case; for a repeated id the first
        // result wins.
        Dictionary<string, AssetResult> results = shared.Assets
            .Where(x => !string.IsNullOrWhiteSpace(x.Id))
            .GroupBy(x => x.Id.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
        // NAIC_ asset inputs keyed by asset id; a repeated id is noted and its first set used.
        Dictionary<string, NaicAssetLineInput> lineInputs = Keyed(inputs.Assets, x => x.AssetId, snapshot, "NAIC_ asset columns");
        // Holds every id already taken, including look-through-only ones. This stops a later row
        // with the same id from getting a row, and stops NAIC_ inputs for a look-through id from
        // being reported as stray.
        var assetIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Only the statutory, type and designation counters add to DefaultedValueCount; the others
        // drive notes only.
        int defaultedStatutory = 0;
        int defaultedType = 0;
        int defaultedDesignation = 0;
        int unratedBonds = 0;
        int negatives = 0;
        double defaultedMarket = 0d;
        int lookThroughOnly = 0;

        // The run's own rows, in order. A look-through-only constituent gets no row of its own: the
        // fund holding carries its value.
        foreach (AssetInput asset in run.Assets ?? new List<AssetInput>())
        {
            // Ids are trimmed so that they match the trimmed keys of the shared results and the
            // NAIC_ inputs.
            string id = (asset.Id ?? string.Empty).Trim();
            // A look-through-only constituent still claims its id but adds nothing to the balance
            // sheet.
            if (asset.LookThroughOnly)
            {
                if (id.Length > 0)
                {
                    assetIds.Add(id);
                }
                lookThroughOnly++;
                continue;
            }
            // Blank ids and repeats, ignoring case, are skipped, so the first row with an id wins.
            if (id.Length == 0 || !assetIds.Add(id))
            {
                continue;
            }

            results.TryGetValue(id, out AssetResult? result);
            lineInputs.TryGetValue(id, out NaicAssetLineInput? input);

            // The rate is the shared result's positive finite FX rate, else the converter's rate
            // to the reporting currency, else 1. Supplied NAIC_ amounts are multiplied by this
            // rate too, so they are read as being in the asset's own currency.
            double fx = result is { FxRateToBase: > 0d and var r } && double.IsFinite(r)
                ? r
                : FxConverter.TryRate(run, asset.Currency, snapshot.ReportingCurrency, out double converter) ? converter : 1d;
            // The shared base value wins when finite; otherwise the input market value is
            // converted with the rate above.
            double marketValue = result is { BaseValue: var b } && double.IsFinite(b) ? b : asset.MarketValue * fx;

            // The issuer key is the first non-blank of issuer group, issuer and id, trimmed, so
            // any row has one.
            var row = new NaicSnapshotAsset
            {
                Id = id,
                Name = asset.Name ?? id,
                SharedAssetClass = asset.AssetClass ?? string.Empty,
                IssuerId = FirstNonBlank(asset.IssuerGroup, asset.Issuer, id),
                MarketValue = marketValue
            };
            // Collects one reason per defaulted column; an empty list yields the "all supplied"
            // basis below.
            var basis = new List<string>();

            // A supplied type is taken as is, without checking it against the asset's class.
            if (input?.AssetType is { } supplied)
            {
                row.Type = supplied;
            }
            else
            {
                (NaicAssetType defaulted, string reason) = DefaultAssetTypeWithReason(run, asset);
                row.Type = defaulted;
                row.TypeDefaulted = true;
                defaultedType++;
                basis.Add($"type '{NaicLineItemCatalog.Display(row.Type)}' {reason}");
            }

            // Bonds, other invested fixed income and preferred stock take a 1-6 designation. A
            // supplied one must normalise and have a class above zero, or it is replaced by a
            // default.
            if (NeedsBondDesignation(row.Type) || row.Type == NaicAssetType.PreferredStock)
            {
                if (input is not null
                    && NaicLineItemCatalog.TryNormalizeDesignation(input.Designation, out string normalised)
                    && NaicLineItemCatalog.DesignationClass(normalised) > 0)
                {
                    row.Designation = normalised;
                }
                else
                {
                    // Taken from the ratings, else from CQS, else 5.B with rated false.
                    row.Designation = DefaultDesignation(asset, out bool rated);
                    row.DesignationDefaulted = true;
                    defaultedDesignation++;
                    // An unrated agency securitisation of a government-sponsored enterprise is
                    // filing exempt at 1.A rather than falling back to 5.B.
                    if (!rated && row.Type == NaicAssetType.Bond
                        && SecuritisationProfiles.Of(run, asset) is { Guarantee: "Government-sponsored enterprise" } profile)
                    {
                        // Replaces the 5.B fallback for a GSE securitisation. It stays flagged and
                        // counted as defaulted but is not counted as unrated.
                        row.Designation = "1.A";
                        basis.Add($"designation 1.A: agency securitisation of a government-sponsored enterprise ({profile.GuaranteeSource}), filing exempt");
                    }
                    else
                    {
                        // Only a designation with no rating and no CQS counts as unrated for the
                        // 5.B note.
                        if (!rated)
                        {
                            unratedBonds++;
                        }
                        basis.Add(rated ? $"designation {row.Designation} from ratings/CQS" : $"designation {row.Designation} (no rating)");
                    }
                }
            }
            else if (IsMortgage(row.Type))
            {
                // Mortgages carry a CM category rather than a 1-6 designation. A supplied CM category
                // is taken as-is; a commercial mortgage's category is derived from its data where
                // possible, else CM2 by default; any other mortgage is CM1.
                if (input is not null
                    && NaicLineItemCatalog.TryNormalizeDesignation(input.Designation, out string normalised)
                    && normalised.StartsWith("CM", StringComparison.OrdinalIgnoreCase))
                {
                    // Only a supplied value that normalises to a CM category is taken; a 1-6
                    // designation supplied for a mortgage is ignored.
                    row.Designation = normalised;
                }
                else
                {
                    // A category derived from the loan's data is neither flagged nor counted as
                    // defaulted; its source text goes into the basis.
                    if (row.Type == NaicAssetType.MortgageCommercial
                        && NaicMortgageCategories.Derive(asset, out string categorySource) is { } derived)
                    {
                        row.Designation = derived;
                        basis.Add(categorySource);
                    }
                    else
                    {
                        // Residential and insured mortgages get CM1 without a defaulted flag; a
                        // commercial mortgage without derivable data gets CM2, flagged and
                        // counted.
                        row.Designation = row.Type == NaicAssetType.MortgageCommercial ? "CM2" : "CM1";
                        row.DesignationDefaulted = row.Type == NaicAssetType.MortgageCommercial;
                        if (row.DesignationDefaulted)
                        {
                            defaultedDesignation++;
                            basis.Add("mortgage category CM2 (default)");
                        }
                    }
                }
            }

            // A life-specific investment factor, where one applies, is recorded on the row.
            if (NaicInvestmentFactors.LifeFactor(run, asset, row) is { } lifeFactor)
            {
                // Item1 is the factor key stored on the row; Item2 is the reason text for the
                // basis.
                row.FactorKey = lifeFactor.Item1;
                basis.Add(lifeFactor.Item2);
            }

            // A supplied statutory value is converted with the row's rate, and negatives are
            // allowed here because the step below handles them.
            if (input?.StatutoryValue is { } suppliedStatutory && double.IsFinite(suppliedStatutory))
            {
                row.StatutoryValue = suppliedStatutory * fx;
            }
            else
            {
                // Falls back to market value; the total of these market values is reported in the
                // statutory-value note.
                row.StatutoryValue = row.MarketValue;
                row.StatutoryDefaulted = true;
                defaultedStatutory++;
                defaultedMarket += marketValue;
                basis.Add("statutory value = market value");
            }

            // A supplied non-admitted amount is converted and floored at zero; with none, the row
            // is fully admitted.
            row.NonAdmittedValue = input?.NonAdmittedValue is { } suppliedNonAdmitted && double.IsFinite(suppliedNonAdmitted)
                ? Math.Max(0d, suppliedNonAdmitted * fx)
                : 0d;
            // An asset typed as non-admitted is non-admitted in full, whatever was supplied.
            if (row.Type == NaicAssetType.NonAdmittedAsset)
            {
                row.NonAdmittedValue = Math.Max(0d, row.StatutoryValue);
            }

            // A negative statutory balance leaves the asset side: the row is zeroed and its size
            // is added to other liabilities.
            if (row.StatutoryValue < 0d)
            {
                negatives++;
                snapshot.OtherLiabilities += -row.StatutoryValue;
                basis.Add("negative balance carried as a liability");
                row.StatutoryValue = 0d;
                row.NonAdmittedValue = 0d;
            }
            // Non-admitted never exceeds statutory value: 70 non-admitted on a 50 statutory row
            // becomes 50.
            row.NonAdmittedValue = Math.Min(row.NonAdmittedValue, row.StatutoryValue);
            // Example basis: "Defaults: statutory value = market value." for a row with only that
            // column missing.
            row.Basis = basis.Count == 0 ? "All NAIC_ values supplied." : "Defaults: " + string.Join("; ", basis) + ".";

            snapshot.Assets.Add(row);
        }

        // Inputs whose id matched no asset, and no look-through constituent, are reported and
        // otherwise unused.
        foreach (string stray in lineInputs.Keys.Where(x => !assetIds.Contains(x)))
        {
            Note(snapshot, stray, "NAIC_ asset columns", $"NAIC_ values were supplied for '{stray}', which is not an asset Id; they were ignored.");
        }

        // Unrated bonds, negative rows and look-through exclusions are noted but not counted as
        // defaulted values.
        snapshot.DefaultedValueCount += defaultedStatutory + defaultedType + defaultedDesignation;
        if (defaultedStatutory > 0)
        {
            Note(snapshot, string.Empty, "Default — statutory value",
                $"{defaultedStatutory:N0} asset(s) have no NAIC_StatutoryValue; their market value ({Fmt(defaultedMarket)}) is used as the statutory carrying value.");
        }
        if (defaultedType > 0)
        {
            Note(snapshot, string.Empty, "Default — asset type", $"{defaultedType:N0} asset(s) have no NAIC_AssetType; the type was inferred from AssetClass and Name (see each asset's note).");
        }
        if (defaultedDesignation > 0)
        {
            Note(snapshot, string.Empty, "Default — designation", $"{defaultedDesignation:N0} asset(s) have no valid NAIC_Designation; designations were derived from ratings/CQS (bonds) or set to CM2 (commercial mortgages).");
        }
        if (unratedBonds > 0)
        {
            Note(snapshot, string.Empty, "Default — designation", $"{unratedBonds:N0} fixed-income asset(s) have no rating or CQS and were given designation 5.B; supply NAIC_Designation to refine.");
        }
        if (negatives > 0)
        {
            Note(snapshot, string.Empty, "Negative asset balances", $"{negatives:N0} asset row(s) have a negative value; the balance is carried as an other statutory liability.");
        }
        if (lookThroughOnly > 0)
        {
            Note(snapshot, string.Empty, "Fund look-through", $"{lookThroughOnly:N0} look-through-only fund constituent row(s) are excluded; the fund holdings carry their value on the statutory balance sheet.");
        }
    }

    // ---------------------------------------------------------------------
    // Liabilities — one row per liability of the run.
    // ---------------------------------------------------------------------

    private static void BuildLiabilities(RunModel run, CalculationPackage shared, NaicLineItemInputs inputs, NaicLineItemSnapshot snapshot)
    {
        // Shared liability results keyed by trimmed id, ignoring case; for a repeated id the first
        // wins.
        Dictionary<string, LiabilityResult> results = shared.Liabilities
            .Where(x => !string.IsNullOrWhiteSpace(x.Id))
            .GroupBy(x => x.Id.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
        // NAIC_ liability inputs keyed by liability id; repeats are noted and the first set kept.
        Dictionary<string, NaicLiabilityLineInput> lineInputs = Keyed(inputs.Liabilities, x => x.LiabilityId, snapshot, "NAIC_ liability columns");
        // Liability ids already used, for skipping repeats and reporting stray inputs.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Reads the margin from the snapshot's entity copy; a non-finite margin counts as zero.
        double margin = double.IsFinite(snapshot.Entity.ReserveMarginOverBel) ? snapshot.Entity.ReserveMarginOverBel : 0d;

        // Each counter feeds one note below, and all of them add to DefaultedValueCount.
        int defaultedProduct = 0;
        int defaultedReserve = 0;
        int defaultedRateRisk = 0;
        int curveReserves = 0;
        double recoverableFromBel = 0d;

        // A reserve not supplied is the liability's value on the NAIC statutory valuation curve of
        // its currency, or failing that its BEL, times (1 + margin). The curve values are computed
        // once, for the first row that needs them.
        Dictionary<string, double>? curveByLiability = null;

        // Rows are remembered with their input and rate because NAR and premium need every reserve
        // settled first, and product averages need every row.
        List<(NaicSnapshotLiability Row, LiabilityInput Input, NaicLiabilityLineInput? Line, double Fx)> rows = [];
        // First pass: BEL, product, reserve, interest-rate category, claims share and the
        // reinsurance total.
        foreach (LiabilityInput liability in run.Liabilities ?? new List<LiabilityInput>())
        {
            string id = (liability.Id ?? string.Empty).Trim();
            // Blank and repeated ids are skipped; the first row with an id wins.
            if (id.Length == 0 || !ids.Add(id))
            {
                continue;
            }

            results.TryGetValue(id, out LiabilityResult? result);
            lineInputs.TryGetValue(id, out NaicLiabilityLineInput? input);

            // Same rate rule as assets: shared rate, else converter, else 1. Supplied NAIC_
            // amounts are scaled by it.
            double fx = result is { FxRateToBase: > 0d and var r } && double.IsFinite(r)
                ? r
                : FxConverter.TryRate(run, liability.Currency, snapshot.ReportingCurrency, out double converter) ? converter : 1d;
            // The shared base BEL wins when finite; otherwise the input BEL is converted.
            double bel = result is { BaseBel: var b } && double.IsFinite(b) ? b : liability.BaseBel * fx;

            var row = new NaicSnapshotLiability { Id = id, Name = liability.Name ?? id, Bel = bel };

            // A supplied product is taken as is; otherwise DefaultProduct infers it from class,
            // archetype and name.
            if (input?.Product is { } supplied)
            {
                row.Product = supplied;
            }
            else
            {
                row.Product = DefaultProduct(liability);
                row.ProductDefaulted = true;
                defaultedProduct++;
            }

            // A supplied reserve is converted and floored at zero; it bypasses both curve
            // valuation and the margin.
            if (input?.StatutoryReserve is { } suppliedReserve && double.IsFinite(suppliedReserve))
            {
                row.StatutoryReserve = Math.Max(0d, suppliedReserve * fx);
            }
            else
            {
                // The curve values are computed on first need only, so a run where every reserve
                // is supplied never values curves.
                curveByLiability ??= CurveValues(run, snapshot, lineInputs);
                if (curveByLiability.TryGetValue(id, out double curveReserve))
                {
                    row.StatutoryCurveValue = curveReserve;
                    // Example: curve value 1,000 with a 2% margin gives a reserve of 1,020, while
                    // 1,000 is kept as the row's curve value.
                    row.StatutoryReserve = Math.Max(0d, curveReserve * (1d + margin));
                    row.ReserveDefaulted = true;
                    curveReserves++;
                }
                else
                {
                    // Without a curve value the reserve is BEL × (1 + margin), floored at zero:
                    // BEL 1,000 at 2% gives 1,020.
                    row.StatutoryReserve = Math.Max(0d, bel * (1d + margin));
                    row.ReserveDefaulted = true;
                    defaultedReserve++;
                }
            }

            // Accumulates, over every row, the reinsured share of its reserve as returned by
            // ReinsuranceAsset.Share for its terms.
            recoverableFromBel += ReinsuranceAsset.Share(liability.InsuranceTerms) * row.StatutoryReserve;

            // A supplied C-3a category wins as is.
            if (input?.InterestRateRisk is { } supplied2)
            {
                row.InterestRateRisk = supplied2;
            }
            else
            {
                row.InterestRateRisk = DefaultInterestRateRisk(row.Product);
                row.InterestRateRiskDefaulted = true;
                // A NotApplicable default is flagged on the row but not counted, so the note
                // counts only rows that received a real category.
                if (row.InterestRateRisk != NaicInterestRateRisk.NotApplicable)
                {
                    defaultedRateRisk++;
                }
            }

            // Missing terms act as an empty set, which leaves every policy-data and provision test
            // below false.
            InsuranceLiabilityTermsInput terms = liability.InsuranceTerms ?? new InsuranceLiabilityTermsInput();
            double claims = Math.Max(0d, terms.NonLifeClaimsProvision);
            double premiums = Math.Max(0d, terms.NonLifePremiumProvision);
            // Example: claims provision 300 and premium provision 100 give 0.75. With neither, the
            // share is 0 when the archetype mentions a premium provision, else 1.
            row.ClaimsReserveShare = claims + premiums > 0d
                ? claims / (claims + premiums)
                : (terms.ProductArchetype ?? string.Empty).Contains("premium provision", StringComparison.OrdinalIgnoreCase) ? 0d : 1d;

            // The same row object goes into both the snapshot and the list, so the second pass
            // updates the snapshot directly.
            snapshot.Liabilities.Add(row);
            rows.Add((row, liability, input, fx));
        }

        // Net amount at risk and premiums. Policy data is exact; otherwise the ratio of rows with
        // the same product is applied (the methodology's kind-average fallback).
        foreach ((NaicSnapshotLiability row, LiabilityInput liability, NaicLiabilityLineInput? input, double fx) in rows)
        {
            // Second pass: NAR, premium and expense from inputs or policy data.
            InsuranceLiabilityTermsInput terms = liability.InsuranceTerms ?? new InsuranceLiabilityTermsInput();
            // Products where NarApplies is false are labelled not applicable and keep no NAR.
            if (!NarApplies(row.Product))
            {
                row.NarBasis = NotApplicable;
            }
            else if (input?.NetAmountAtRisk is { } suppliedNar && double.IsFinite(suppliedNar))
            {
                // A supplied NAR is converted and floored at zero.
                row.NetAmountAtRisk = Math.Max(0d, suppliedNar * fx);
                row.NarBasis = Explicit;
            }
            else if (terms.PolicyCount > 0d && terms.GuaranteedBenefitPerPolicy > 0d)
            {
                // Example: 100 policies × 50,000 benefit at rate 1 is 5,000,000; minus a reserve
                // of 1,200,000 gives a NAR of 3,800,000, floored at zero.
                row.NetAmountAtRisk = Math.Max(0d, terms.PolicyCount * terms.GuaranteedBenefitPerPolicy * fx - row.StatutoryReserve);
                row.NarBasis = PolicyData;
            }

            // A supplied premium is converted and floored at zero.
            if (input?.AnnualPremium is { } suppliedPremium && double.IsFinite(suppliedPremium))
            {
                row.AnnualPremium = Math.Max(0d, suppliedPremium * fx);
                row.PremiumBasis = Explicit;
            }
            else if (terms.PolicyCount > 0d && terms.PremiumPerPolicy > 0d)
            {
                // Premium from policy data is count × premium per policy × rate.
                row.AnnualPremium = terms.PolicyCount * terms.PremiumPerPolicy * fx;
                row.PremiumBasis = PolicyData;
            }

            // Expense has no basis label: it comes from policy data here or from the product ratio
            // below, and is never counted as defaulted.
            if (terms.PolicyCount > 0d && terms.ExpensePerPolicy > 0d)
            {
                row.AnnualExpense = terms.PolicyCount * terms.ExpensePerPolicy * fx;
            }
        }

        // Only rows with supplied or policy-data values feed the NAR and premium averages, so
        // averaged rows never feed back into them.
        Dictionary<NaicProduct, double> narRatio = Ratios(snapshot.Liabilities, x => x.NarBasis is PolicyData or Explicit, x => x.NetAmountAtRisk);
        Dictionary<NaicProduct, double> premiumRatio = Ratios(snapshot.Liabilities, x => x.PremiumBasis is PolicyData or Explicit, x => x.AnnualPremium);
        // Any row with a positive expense feeds the expense average.
        Dictionary<NaicProduct, double> expenseRatio = Ratios(snapshot.Liabilities, x => x.AnnualExpense > 0d, x => x.AnnualExpense);

        int defaultedNarRatio = 0;
        int missingNar = 0;
        int defaultedPremiumRatio = 0;
        int missingPremium = 0;
        // Third pass over every liability row, filling values still without a basis from the
        // product averages.
        foreach (NaicSnapshotLiability row in snapshot.Liabilities)
        {
            // An empty basis means neither the supplied value nor policy data set it and NAR
            // applies.
            if (row.NarBasis.Length == 0)
            {
                if (narRatio.TryGetValue(row.Product, out double ratio))
                {
                    // Example: term rows with NAR 3,000 and 1,000 on reserves of 1,000 each give a
                    // ratio of 2; a term row without data and with reserve 500 gets a NAR of
                    // 1,000.
                    row.NetAmountAtRisk = ratio * row.StatutoryReserve;
                    row.NarBasis = ProductRatio;
                    defaultedNarRatio++;
                }
                else
                {
                    row.NarBasis = NotAvailable;
                    // A row with no reserve has nothing to charge, so it is not counted as
                    // missing.
                    if (row.StatutoryReserve > 0d)
                    {
                        missingNar++;
                    }
                }
            }
            if (row.PremiumBasis.Length == 0)
            {
                if (premiumRatio.TryGetValue(row.Product, out double ratio))
                {
                    // Premium follows the same rule, reserve times the product's
                    // premium-to-reserve ratio.
                    row.AnnualPremium = ratio * row.StatutoryReserve;
                    row.PremiumBasis = ProductRatio;
                    defaultedPremiumRatio++;
                }
                else
                {
                    row.PremiumBasis = NotAvailable;
                    // Missing premiums are counted only for reserved rows whose product takes
                    // premium, so payout annuities are left out.
                    if (row.StatutoryReserve > 0d && PremiumMatters(row.Product))
                    {
                        missingPremium++;
                    }
                }
            }
            // An expense is filled only when none is set yet, and without any flag or count.
            if (row.AnnualExpense <= 0d && expenseRatio.TryGetValue(row.Product, out double expenseRatioValue))
            {
                row.AnnualExpense = expenseRatioValue * row.StatutoryReserve;
            }
        }

        // Unless the analyst entered reinsurance recoverables or an asset row already is one, the
        // reinsurers' share of the gross statutory reserves stands in as the recoverable.
        if (recoverableFromBel > 0d && !(snapshot.Entity.ReinsuranceRecoverables > 0d)
            && snapshot.Assets.All(x => x.Type != NaicAssetType.ReinsuranceRecoverable))
        {
            // Writes the default recoverable onto the entity copy only. The test above also treats
            // a NaN entry as not entered.
            snapshot.Entity.ReinsuranceRecoverables = recoverableFromBel;
            Note(snapshot, string.Empty, "Reinsurance recoverables",
                string.Create(CultureInfo.InvariantCulture,
                    $"The statutory reserves are gross; the reinsurers' share of them ({recoverableFromBel:N0}, the reserve × the ceded share of each quota share, surplus or facultative treaty) is the reinsurance recoverable admitted asset, charged at the reinsurance factor. Enter ReinsuranceRecoverables on the NAIC tab to replace it."));
        }

        // Liability inputs that matched no liability id are noted and otherwise unused.
        foreach (string stray in lineInputs.Keys.Where(x => !ids.Contains(x)))
        {
            Note(snapshot, stray, "NAIC_ liability columns", $"NAIC_ values were supplied for '{stray}', which is not a liability Id; they were ignored.");
        }

        // Curve-valued reserves count as defaulted too, since the analyst did not supply them.
        snapshot.DefaultedValueCount += defaultedProduct + defaultedReserve + curveReserves + defaultedRateRisk
            + defaultedNarRatio + defaultedPremiumRatio;
        // The margin shows as a percentage with one decimal, in the invariant culture.
        if (curveReserves > 0)
        {
            Note(snapshot, string.Empty, "Default — statutory reserve",
                string.Create(CultureInfo.InvariantCulture,
                    $"{curveReserves:N0} liability row(s) have no NAIC_StatutoryReserve; their cash flows are valued on the NAIC statutory valuation curve of their currency (RegimeCurves), × (1 + {margin:P1}) (ReserveMarginOverBel)."));
        }
        // One note per default kind, each shown only when its counter is above zero.
        if (defaultedProduct > 0)
        {
            Note(snapshot, string.Empty, "Default — product", $"{defaultedProduct:N0} liability row(s) have no NAIC_Product; the product was inferred from LiabilityClass, ProductArchetype and Name.");
        }
        if (defaultedReserve > 0)
        {
            Note(snapshot, string.Empty, "Default — statutory reserve",
                string.Create(CultureInfo.InvariantCulture,
                    $"{defaultedReserve:N0} liability row(s) have no NAIC_StatutoryReserve; BEL x (1 + {margin:P1}) is used (ReserveMarginOverBel)."));
        }
        if (defaultedRateRisk > 0)
        {
            Note(snapshot, string.Empty, "Default — C-3a category", $"{defaultedRateRisk:N0} liability row(s) have no NAIC_InterestRateRisk; the product default (life and payout annuities Low, deferred annuities Medium) is used.");
        }
        if (defaultedNarRatio > 0)
        {
            Note(snapshot, string.Empty, "Default — net amount at risk", $"{defaultedNarRatio:N0} life row(s) without policy data use the NAR-to-reserve ratio of rows with the same NAIC_Product.");
        }
        if (missingNar > 0)
        {
            Note(snapshot, string.Empty, "Default — net amount at risk", $"{missingNar:N0} life row(s) have no NAR and no comparable rows; their mortality risk is not charged. Supply NAIC_NetAmountAtRisk.");
        }
        if (defaultedPremiumRatio > 0)
        {
            Note(snapshot, string.Empty, "Default — annual premium", $"{defaultedPremiumRatio:N0} row(s) without policy data use the premium-to-reserve ratio of rows with the same NAIC_Product.");
        }
        if (missingPremium > 0)
        {
            Note(snapshot, string.Empty, "Default — annual premium", $"{missingPremium:N0} row(s) have no premium and no comparable rows; premium-based charges exclude them. Supply NAIC_AnnualPremium.");
        }
    }

    /// <summary>
    /// Each liability's cash flows valued on the statutory valuation curve of its own currency
    /// (<see cref="NaicStatutoryCurveValuation"/>). Only rows without a finite
    /// <c>NAIC_StatutoryReserve</c> are valued; the rest keep their supplied amount.
    /// </summary>
    private static Dictionary<string, double> CurveValues(
        RunModel run,
        NaicLineItemSnapshot snapshot,
        Dictionary<string, NaicLiabilityLineInput> lineInputs)
    {
        // CurveValues fills this list with one reason per liability it could not value; each
        // becomes a note.
        List<string> notes = [];
        // A liability is eligible when it has no NAIC_ line, or its line has a null or non-finite
        // reserve, so supplied reserves are never revalued.
        IEnumerable<LiabilityInput> eligible = (run.Liabilities ?? new List<LiabilityInput>())
            .Where(l => !lineInputs.TryGetValue((l.Id ?? string.Empty).Trim(), out NaicLiabilityLineInput? line)
                        || line.StatutoryReserve is not { } pinned
                        || !double.IsFinite(pinned));
        // The returned values are keyed by liability id; a row missing from them falls back to BEL
        // × (1 + margin).
        Dictionary<string, double> values = NaicStatutoryCurveValuation.Values(run, eligible, notes);
        foreach (string note in notes)
        {
            // Each reason is noted once for the whole snapshot.
            Note(snapshot, string.Empty, "Statutory valuation curve", "Not valued on the NAIC valuation curve (BEL × (1 + margin) is used): " + note);
        }
        return values;
    }

    /// <summary>Exposure per unit of reserve by product, from the rows that carry both.</summary>
    private static Dictionary<NaicProduct, double> Ratios(
        IEnumerable<NaicSnapshotLiability> rows,
        Func<NaicSnapshotLiability, bool> eligible,
        Func<NaicSnapshotLiability, double> amount)
    {
        // Groups eligible rows with a positive reserve by product and divides summed amount by
        // summed reserve. Example: NAR 3,000 and 1,000 on reserves 1,000 and 1,000 give 2.0.
        // Non-finite ratios are dropped, so such a product has no average.
        return rows.Where(x => eligible(x) && x.StatutoryReserve > 0d)
            .GroupBy(x => x.Product)
            .Select(x => (x.Key, Numerator: x.Sum(amount), Reserve: x.Sum(y => y.StatutoryReserve)))
            .Where(x => x.Reserve > 0d && double.IsFinite(x.Numerator / x.Reserve))
            .ToDictionary(x => x.Key, x => x.Numerator / x.Reserve);
    }

    /// <summary>
    /// Keys are trimmed and case-insensitive; rows with a blank key are skipped without a note, and
    /// a repeated key keeps its first row and adds a note.
    /// </summary>
    private static Dictionary<string, T> Keyed<T>(IEnumerable<T>? rows, Func<T, string?> key, NaicLineItemSnapshot snapshot, string area)
    {
        var result = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        foreach (T row in rows ?? Enumerable.Empty<T>())
        {
            string id = (key(row) ?? string.Empty).Trim();
            if (id.Length != 0 && !result.TryAdd(id, row))
            {
                Note(snapshot, id, area, $"'{id}' has more than one set of NAIC_ values; the first is used.");
            }
        }
        return result;
    }

    // ---------------------------------------------------------------------
    // Defaults. Every one of these is a fallback for a missing analyst value,
    // recorded on the row and on the validation report.
    // ---------------------------------------------------------------------

    internal static NaicAssetType DefaultAssetType(AssetInput asset)
    {
        // The text-only classification from this asset's own class, name, currency, issuer and
        // loan subtype, without the run-level rules.
        return DefaultAssetType(asset.AssetClass, asset.Name, asset.Currency, asset.Issuer, asset.LoanSubtype);
    }

    /// <summary>The default type of an asset of the run.</summary>
    internal static NaicAssetType DefaultAssetType(RunModel run, AssetInput asset)
    {
        // Drops the reason, so callers get the same type that BuildAssets would set.
        return DefaultAssetTypeWithReason(run, asset).Type;
    }

    /// <summary>The default type, with the rule that decided it (for the row's note).</summary>
    internal static (NaicAssetType Type, string Reason) DefaultAssetTypeWithReason(RunModel run, AssetInput asset)
    {
        // The residual tranche of a securitisation is an other invested asset on Schedule BA,
        // never a bond.
        SecuritisationProfile? profile = SecuritisationProfiles.Of(run, asset);
        // The rules run in a fixed order and the first match wins, so a residual tranche is never
        // reclassified by any later rule.
        if (profile is { IsResidual: true })
        {
            return (NaicAssetType.ResidualTranche, $"from the securitisation (the residual tranche of {profile.Source})");
        }
        // Notes backed by fund interests are Schedule BA non-bond debt under the principles-based
        // bond definition.
        if (profile is { IsCfo: true })
        {
            return (NaicAssetType.OtherInvestedFixedIncome,
                $"from the securitisation: notes backed by fund interests ({profile.PoolType}, {profile.Source}) are Schedule BA non-bond debt under the principles-based bond definition");
        }
        // An agency securitisation guaranteed by the US government is the exempt US Government
        // category, whatever its asset class.
        if (profile is { Guarantee: "Government agency", GuarantorCountry: "United States of America" })
        {
            return (NaicAssetType.BondUsGovernmentExempt,
                $"from the securitisation: guaranteed by the US government ({profile.GuaranteeSource})");
        }
        // A direct loan secured by real estate and covered by government insurance or guaranty is an
        // insured mortgage.
        if (asset.IsDirectLoanMortgage
            && RealEstateCatalog.IsGovernmentInsured(asset)
            && DirectLoanMortgageCatalog.IsRealEstateSecured(asset.LoanSubtype, asset.LoanCollateralType))
        {
            return (NaicAssetType.MortgageInsured, "from MortgageInsurance Government (insured or guaranteed)");
        }
        // A declared real-estate fund is Schedule BA real estate, ahead of the asset-class lookup
        // below.
        if (FundLookThroughValuation.IsDeclaredPropertyFund(run, asset))
        {
            return (NaicAssetType.RealEstateScheduleBa, "from the fund: a real estate fund (PropertyType, fund type Property Fund or CIC 45)");
        }
        if (CashAndDeposits.IsMoneyMarketFund(run, asset))
        {
            return (NaicAssetType.MoneyMarketFund, "from the fund: a money market fund (CIC 43, fund type Money Market Fund or the name), a cash equivalent");
        }
        // A loan secured by pledged investments is an admitted collateral loan (SSAP No. 21R),
        // ahead of the issuer rule below.
        if (NaicInvestmentFactors.IsCollateralLoan(asset))
        {
            return (NaicAssetType.CollateralLoan, "from the loan: secured by the pledge of investments (a collateral loan, SSAP No. 21R)");
        }
        // Equity release (reverse) mortgages are an other invested asset on Schedule BA
        // (SSAP No. 39), ahead of the class rule below.
        if (EquityReleaseMortgageEngine.IsEquityRelease(asset))
        {
            return (NaicAssetType.OtherInvestedEquity, "from the loan: a reverse mortgage is an other invested asset on Schedule BA (SSAP No. 39)");
        }
        // Insurance-linked notes put the principal at risk from an insured event, so they are
        // non-bond debt securities on Schedule BA, filed at their designation.
        if (AlternativeInvestmentEngine.IsCatastropheLinkedFixedIncome(asset))
        {
            return (NaicAssetType.OtherInvestedFixedIncome,
                "from the note: an insurance-linked note (principal at risk from an insured event) is a non-bond debt security on Schedule BA, at its designation");
        }
        // A fund is classified by its fund kind and type where those decide it.
        if (asset.IsFund)
        {
            (NaicAssetType Type, string Reason)? byKind = FundType(run, asset);
            // A fund whose kind or type decides nothing falls through to the issuer and text
            // rules.
            if (byKind is { } fromKind)
            {
                return fromKind;
            }
        }
        (string issuerCategory, string issuerReason) = IssuerTypes.Resolve(asset);
        // An entered or CIC-derived issuer type with a public-debt category makes a bond; it is the
        // exempt US Government category only for a claim on the US central government in US dollars.
        if (IssuerTypes.PublicDebtType(asset).Length > 0
            && (IssuerTypes.IsEntered(asset) || issuerReason.StartsWith("CIC", StringComparison.Ordinal)))
        {
            // A US government claim is recognised by its asset class, by the issuer country, or,
            // with no country, by "United States" in the issuer name.
            string classText = (asset.AssetClass ?? string.Empty).Trim().ToLowerInvariant();
            bool usGovernment = classText is "us treasury" or "us tips"
                || (asset.IssuerCountry == "United States of America"
                    || (asset.IssuerCountry.Length == 0
                        && (asset.Issuer ?? string.Empty).Contains("United States", StringComparison.OrdinalIgnoreCase)));
            // Example: a USD issue with US issuer country and a central-government issuer category
            // is exempt; the same issue in EUR, or a non-central-government issuer, is a plain
            // bond.
            return IssuerTypes.IsClaimOnCentralGovernment(issuerCategory) && usGovernment
                   && string.Equals(asset.Currency, "USD", StringComparison.OrdinalIgnoreCase)
                ? (NaicAssetType.BondUsGovernmentExempt, $"from {issuerReason}: an obligation of or guaranteed by the US government (exempt)")
                : (NaicAssetType.Bond, $"from {issuerReason}: not an exempt US government obligation");
        }
        // The final fallback: class and name text, with the reason recorded as coming from them.
        return (DefaultAssetType(asset), "from " + "AssetClass/Name");
    }

    /// <summary>Schedule BA / common stock from the fund kind and type, where they decide it.</summary>
    private static (NaicAssetType Type, string Reason)? FundType(RunModel run, AssetInput asset)
    {
        // Kind and fund type come from the run's investment-kind lookups.
        string kind = InvestmentKinds.FundKind(run, asset);
        string fundType = InvestmentKinds.FundTypeOf(run, asset);
        if (InvestmentKinds.IsMortgage(kind))
        {
            return (NaicAssetType.MortgageScheduleBa,
                $"from the fund: a fund of {kind.ToLowerInvariant()} loans on Schedule BA (LR009)");
        }
        // These three kinds are matched exactly and case-sensitively.
        if (kind is "Private credit" or "Infrastructure debt" or "Policy loan")
        {
            return (NaicAssetType.OtherInvestedFixedIncome,
                $"from the fund: a fund of {kind.ToLowerInvariant()} on Schedule BA with the characteristics of fixed income");
        }
        // && binds tighter than ||, so this matches any commodity fund, or an ETF whose kind is
        // equity (or commodity).
        if (kind == "Commodity" || fundType == "ETF" && kind is "Equity" or "Commodity")
        {
            return (NaicAssetType.CommonStockPublic,
                kind == "Commodity"
                    ? "from the fund: a registered or exchange-traded commodity fund is common stock (SSAP No. 30R)"
                    : "from the fund: an exchange-traded fund is common stock (SSAP No. 30R)");
        }
        // No decision here; the caller goes on to the issuer rules.
        return null;
    }

    /// <summary>
    /// Class is matched exactly after trim and lower-casing; name keywords are searched only in the
    /// name, and the arms apply in order.
    /// </summary>
    internal static NaicAssetType DefaultAssetType(string assetClassText, string nameText, string currency, string issuer, string loanSubtype)
    {
        string overallClass = (assetClassText ?? string.Empty).Trim();
        string text = (nameText ?? string.Empty).ToLowerInvariant();

        // Example: class "Direct loan / mortgage" with subtype "construction" gives a commercial
        // mortgage. An empty class named "unit-linked fund" is a separate account, because that
        // arm comes before the "fund" arm.
        return overallClass.ToLowerInvariant() switch
        {
            // A US-government obligation is exempt; every other sovereign bond is a regular bond.
            "us treasury" or "us tips" => NaicAssetType.BondUsGovernmentExempt,
            "sovereign bond" when string.Equals(currency, "USD", StringComparison.OrdinalIgnoreCase)
                                  && (issuer ?? string.Empty).Contains("United States", StringComparison.OrdinalIgnoreCase)
                => NaicAssetType.BondUsGovernmentExempt,
            "sovereign bond"
            or "corporate bond"
            or "covered bond"
            or "nominal gilt"
            or "infrastructure debt"
            or "inflation-linked gilt"
            // A securitisation tranche is a bond of the issuing structure (designation from its
            // rating); the residual tranche is decided before this.
            or "securitisation tranche"
            or "structured / optional fixed income" => NaicAssetType.Bond,
            "direct loan / mortgage" => (loanSubtype ?? string.Empty).ToLowerInvariant() switch
            {
                // A loan on an insurance policy is a contract loan.
                var s when s.Contains("policy", StringComparison.Ordinal) || Has("policy loan", "loans on policies", "policies") => NaicAssetType.ContractLoan,
                // A development or construction loan is a commercial mortgage.
                var s when s.Contains("development", StringComparison.Ordinal) || s.Contains("construction", StringComparison.Ordinal) => NaicAssetType.MortgageCommercial,
                var s when s.Contains("residential", StringComparison.Ordinal) || Has("residential") => NaicAssetType.MortgageResidential,
                var s when s.Contains("mortgage", StringComparison.Ordinal) || s.Contains("real estate", StringComparison.Ordinal) || Has("mortgage", "commercial real estate") => NaicAssetType.MortgageCommercial,
                // Any other direct loan is an other invested asset on Schedule BA.
                _ => NaicAssetType.OtherInvestedFixedIncome,
            },
            "equity" when Has("unlisted", "private") => NaicAssetType.CommonStockPrivate,
            "equity" => NaicAssetType.CommonStockPublic,
            "property" => NaicAssetType.RealEstate,
            "cash / deposit" => NaicAssetType.CashAndShortTerm,
            "fund / ciu" when Has("bond", "fixed income", "fixed-income", "debt", "credit", "money market") => NaicAssetType.OtherInvestedFixedIncome,
            "fund / ciu" => NaicAssetType.OtherInvestedEquity,
            "alternative / ils" => NaicAssetType.OtherInvestedEquity,
            _ when Has("unit-linked", "index-linked", "separate account") => NaicAssetType.SeparateAccount,
            _ when Has("deferred tax") => NaicAssetType.DeferredTaxAsset,
            _ when Has("reinsurance") => NaicAssetType.ReinsuranceRecoverable,
            _ when Has("receivable", "cedant", "debtor") => NaicAssetType.OtherReceivable,
            _ when Has("related undertaking", "participation", "subsidiar", "affiliate") => NaicAssetType.AffiliateNonInsurance,
            _ when Has("goodwill", "intangible") => NaicAssetType.NonAdmittedAsset,
            _ when Has("accrued", "prepaid", "income due", "premiums due") => NaicAssetType.OtherAdmittedAsset,
            // Own-use property is a real estate holding.
            _ when Has("property, plant", "own use") => NaicAssetType.RealEstate,
            _ when Has("ciu", "fund") => Has("fixed-income", "fixed income", "debt", "bond", "credit") ? NaicAssetType.OtherInvestedFixedIncome : NaicAssetType.OtherInvestedEquity,
            _ when Has("investment") => NaicAssetType.OtherInvestedEquity,
            _ => NaicAssetType.OtherAdmittedAsset
        };

        // Ordinal search on the lower-cased name, so every keyword must be written in lower case.
        bool Has(params string[] words) => words.Any(x => text.Contains(x, StringComparison.Ordinal));
    }

    /// <summary>
    /// Ratings with no mapped notch are ignored. Indexes are sorted worst first, so one or two
    /// ratings give the worst and three or more give the second worst. Example: AA (2), A- (6), BBB
    /// (8) sort to 8, 6, 2, so index 6 is used.
    /// </summary>
    internal static string DefaultDesignation(AssetInput asset, out bool fromRating)
    {
        List<int> indexes = (asset.Ratings ?? new System.Collections.ObjectModel.ObservableCollection<AssetRatingInput>())
            .Select(x => DesignationIndex(x.Rating))
            .Where(x => x >= 0)
            .OrderByDescending(x => x)
            .ToList();
        // Stays true on the rating paths; only the CQS path can set it false.
        fromRating = true;
        return indexes.Count switch
        {
            1 => NaicLineItemCatalog.Designations[indexes[0]],
            2 => NaicLineItemCatalog.Designations[indexes[0]],
            >= 3 => NaicLineItemCatalog.Designations[indexes[1]],
            _ => DesignationFromCqs(asset.Cqs, out fromRating)
        };
    }

    /// <summary>Whether any of the asset's ratings maps to a designation.</summary>
    internal static bool HasRatingDesignation(AssetInput asset)
    {
        // True when at least one rating maps to a notch, the same test DefaultDesignation applies.
        return (asset.Ratings ?? new System.Collections.ObjectModel.ObservableCollection<AssetRatingInput>())
            .Any(x => DesignationIndex(x.Rating) >= 0);
    }

    /// <summary>
    /// The designation of a credit quality step (0-6); without one, 5.B with <paramref name="rated"/> false.
    /// </summary>
    internal static string DesignationFromCqs(int? cqs, out bool rated)
    {
        // Steps 0 to 6 map to the designations listed; a null step or any other value yields 5.B
        // with rated false.
        string designation = cqs switch
        {
            0 => "1.A",
            1 => "1.C",
            2 => "1.F",
            3 => "2.B",
            4 => "3.B",
            5 => "4.B",
            6 => "5.B",
            _ => string.Empty
        };
        rated = designation.Length > 0;
        return rated ? designation : "5.B";
    }

    private static int DesignationIndex(string? rating)
    {
        // Twenty notch positions, with CC, C and D sharing the last; DefaultDesignation indexes
        // the designation table with them, so that table needs at least 20 entries. An unknown
        // rating gives -1.
        return RatingScale.CanonicalNotch(rating) switch
        {
            "AAA" => 0,
            "AA+" => 1,
            "AA" => 2,
            "AA-" => 3,
            "A+" => 4,
            "A" => 5,
            "A-" => 6,
            "BBB+" => 7,
            "BBB" => 8,
            "BBB-" => 9,
            "BB+" => 10,
            "BB" => 11,
            "BB-" => 12,
            "B+" => 13,
            "B" => 14,
            "B-" => 15,
            "CCC+" => 16,
            "CCC" => 17,
            "CCC-" => 18,
            "CC" or "C" or "D" => 19,
            _ => -1
        };
    }

    internal static NaicProduct DefaultProduct(LiabilityInput liability)
    {
        // Archetype and name are lower-cased so that the ordinal keyword tests match.
        string archetype = (liability.InsuranceTerms?.ProductArchetype ?? string.Empty).ToLowerInvariant();
        string liabilityClass = (liability.LiabilityClass ?? string.Empty).ToLowerInvariant();
        // Exclusion phrases are cut from the name only, so "term assurance, excluding ci" is
        // tested as "term assurance,".
        string name = WithoutExclusions((liability.Name ?? string.Empty).ToLowerInvariant());
        // Keyword tests search archetype and name together; the liability class is tested apart by
        // InClass.
        string text = archetype + " | " + name;

        // The liability class decides the segment first; the archetype and name then decide the line.
        if (InClass("unit")) return NaicProduct.SeparateAccount;
        // The class is tested first, so a "Health" class wins over any life keyword in the name.
        if (InClass("health")) return HealthProduct();
        if (InClass("non-life", "nonlife", "general")) return PropertyCasualtyProduct();
        if (Has("unit-linked", "variable annuit", "separate account")) return NaicProduct.SeparateAccount;
        if (Has("non-life", "casualty")) return PropertyCasualtyProduct();
        if (Has("health", "disability", "income protection", "long-term care", "medical", "dental")) return HealthProduct();
        // Payout and annuity keywords come before "term", so an annuity name containing "term" is
        // not read as term life.
        if (Has("immediate annuit", "payout", "in payment", "pension in payment")) return NaicProduct.AnnuityPayout;
        if (Has("deferred annuit")) return NaicProduct.AnnuityDeferred;
        if (Has("universal", "flexible premium")) return NaicProduct.LifeIndividualUniversal;
        // A name with both "group" and "term" is group term, before the plain term rule below.
        if (Has("group") && Has("term")) return NaicProduct.LifeGroupTerm;
        if (Has("term")) return NaicProduct.LifeIndividualTerm;
        if (Has("whole-life", "whole life", "permanent", "endowment", "participating", "with-profit")) return NaicProduct.LifeIndividualPermanent;
        // Where archetype and name say nothing, a generic liability class still says whether the
        // block is annuity or life.
        if (InClass("annuit")) return NaicProduct.AnnuityPayout;
        // These class fallbacks apply only when no keyword above matched.
        if (InClass("protection")) return NaicProduct.LifeIndividualTerm;
        if (InClass("participating")) return NaicProduct.LifeIndividualPermanent;
        if (InClass("life")) return NaicProduct.LifeIndividualPermanent;

        // Nothing recognisable.
        return NaicProduct.PcOther;

        // Searches the combined archetype-and-name text.
        bool Has(params string[] words) => words.Any(x => text.Contains(x, StringComparison.Ordinal));

        // Searches only the lower-cased liability class.
        bool InClass(params string[] words) => words.Any(x => liabilityClass.Contains(x, StringComparison.Ordinal));

        // The first health keyword in this order decides: long-term care, dental or vision,
        // Medicare, disability, then medical.
        NaicProduct HealthProduct()
        {
            if (Has("long-term care", "ltc")) return NaicProduct.HealthLongTermCare;
            if (Has("dental", "vision")) return NaicProduct.HealthDentalVision;
            if (Has("medicare")) return NaicProduct.HealthMedicareSupplement;
            if (Has("disability", "income protection", "similar to life")) return NaicProduct.HealthDisabilityIncome;
            if (Has("medical", "hospital")) return NaicProduct.HealthComprehensiveMedical;
            return NaicProduct.HealthOther;
        }

        // Health or accident text inside a non-life block stays PcOther, ahead of the liability
        // and property tests.
        NaicProduct PropertyCasualtyProduct()
        {
            if (Has("motor", "auto")) return NaicProduct.PcPrivatePassengerAuto;
            if (Has("household", "home")) return NaicProduct.PcHomeowners;
            if (Has("workers")) return NaicProduct.PcWorkersCompensation;
            if (Has("health", "accident")) return NaicProduct.PcOther;
            if (Has("liability", "casualty")) return NaicProduct.PcOtherLiability;
            if (Has("property")) return NaicProduct.PcSpecialProperty;
            return NaicProduct.PcOther;
        }
    }

    /// <summary>
    /// The leading text before an exclusion ("Term Assurance, excluding CI, DI and PHI" is a term
    /// block): the product is named by what the block is, not by what it excludes.
    /// </summary>
    private static string WithoutExclusions(string text)
    {
        // Each marker includes its spaces, so it matches only as a separate word; the text is cut
        // at every marker found, leaving the part before the earliest one.
        foreach (string marker in new[] { " excluding ", " excl. ", " excl ", " other than ", " except " })
        {
            int cut = text.IndexOf(marker, StringComparison.Ordinal);
            if (cut >= 0)
            {
                text = text[..cut];
            }
        }
        return text;
    }

    internal static NaicInterestRateRisk DefaultInterestRateRisk(NaicProduct product)
    {
        // Deferred annuities are Medium, other life products are Low, and separate accounts and
        // non-life products are NotApplicable.
        return product switch
        {
            NaicProduct.AnnuityDeferred => NaicInterestRateRisk.Medium,
            NaicProduct.SeparateAccount => NaicInterestRateRisk.NotApplicable,
            not NaicProduct.SeparateAccount when NaicLineItemCatalog.IsLife(product) => NaicInterestRateRisk.Low,
            _ => NaicInterestRateRisk.NotApplicable
        };
    }

    internal static bool NeedsBondDesignation(NaicAssetType type)
    {
        // Preferred stock is not listed here, though BuildAssets gives it a designation by a
        // separate test.
        return type is NaicAssetType.Bond or NaicAssetType.OtherInvestedFixedIncome;
    }

    internal static bool IsMortgage(NaicAssetType type)
    {
        // Schedule BA mortgage funds are not included, so they get neither a CM category nor a 1-6
        // designation.
        return type is NaicAssetType.MortgageInsured or NaicAssetType.MortgageCommercial or NaicAssetType.MortgageResidential;
    }

    private static bool NarApplies(NaicProduct product)
    {
        // Long-term care is the only health product that carries a net amount at risk.
        return product is NaicProduct.LifeIndividualPermanent
            or NaicProduct.LifeIndividualTerm
            or NaicProduct.LifeIndividualUniversal
            or NaicProduct.LifeGroupTerm
            or NaicProduct.HealthLongTermCare;
    }

    /// <summary>
    /// Decides only whether a missing premium is reported; premium averages are still applied to
    /// every product.
    /// </summary>
    private static bool PremiumMatters(NaicProduct product)
    {
        // Payout annuities take no new premium.
        return product != NaicProduct.AnnuityPayout;
    }

    // ---------------------------------------------------------------------
    // Small helpers.
    // ---------------------------------------------------------------------

    private static NaicEntityInput CloneEntity(NaicEntityInput source)
    {
        // A working copy, so scaling a projection never changes the analyst's inputs.
        return new NaicEntityInput
        {
            FederalTaxRate = source.FederalTaxRate,
            ReserveMarginOverBel = source.ReserveMarginOverBel,
            AssetAdequacyOpinion = source.AssetAdequacyOpinion,
            PublicCommonStockFactor = source.PublicCommonStockFactor,
            HealthLossRatio = source.HealthLossRatio,
            PcExpenseRatio = source.PcExpenseRatio,
            AssetValuationReserve = source.AssetValuationReserve,
            AvrUsedInAssetAdequacy = source.AvrUsedInAssetAdequacy,
            InterestMaintenanceReserve = source.InterestMaintenanceReserve,
            AdmittedDeferredTaxAsset = source.AdmittedDeferredTaxAsset,
            DeferredTaxLiability = source.DeferredTaxLiability,
            OtherAdmittedAssets = source.OtherAdmittedAssets,
            OtherStatutoryLiabilities = source.OtherStatutoryLiabilities,
            PolicyholderDividendLiability = source.PolicyholderDividendLiability,
            SurplusNotes = source.SurplusNotes,
            CapitalNotes = source.CapitalNotes,
            HedgingFairValueAdjustment = source.HedgingFairValueAdjustment,
            ReinsuranceRbcShortfall = source.ReinsuranceRbcShortfall,
            NonTabularDiscount = source.NonTabularDiscount,
            MedicalTabularDiscount = source.MedicalTabularDiscount,
            SubsidiaryAssetValuationReserve = source.SubsidiaryAssetValuationReserve,
            SubsidiaryDividendLiability = source.SubsidiaryDividendLiability,
            SubsidiaryDeferredTaxAsset = source.SubsidiaryDeferredTaxAsset,
            SubsidiaryDeferredTaxLiability = source.SubsidiaryDeferredTaxLiability,
            MarketRiskC3c = source.MarketRiskC3c,
            CatastropheRisk = source.CatastropheRisk,
            ReinsuranceRecoverables = source.ReinsuranceRecoverables,
            OtherReceivables = source.OtherReceivables,
            PrimarySecurityShortfall = source.PrimarySecurityShortfall,
            SubsidiaryOperationalRiskOffset = source.SubsidiaryOperationalRiskOffset,
            FirstPriorYearTotalAdjustedCapital = source.FirstPriorYearTotalAdjustedCapital,
            FirstPriorYearAuthorizedControlLevelRbc = source.FirstPriorYearAuthorizedControlLevelRbc,
            ThirdPriorYearTotalAdjustedCapital = source.ThirdPriorYearTotalAdjustedCapital,
            ThirdPriorYearAuthorizedControlLevelRbc = source.ThirdPriorYearAuthorizedControlLevelRbc,
            ProjectNaic = source.ProjectNaic,
            EntityItemProjection = source.EntityItemProjection,
            ExpectedAuthorizedControlLevelRbc = source.ExpectedAuthorizedControlLevelRbc,
            ExpectedTotalAdjustedCapital = source.ExpectedTotalAdjustedCapital,
            ReconciliationTolerance = source.ReconciliationTolerance
        };
    }

    /// <summary>
    /// Scales only these monetary items, in place on the projected copy; every other entity field
    /// keeps its opening value. Example: scale 1.1 takes an AVR of 200 to 220.
    /// </summary>
    private static void ScaleEntity(NaicEntityInput entity, double scale)
    {
        entity.AssetValuationReserve *= scale;
        entity.AvrUsedInAssetAdequacy *= scale;
        entity.InterestMaintenanceReserve *= scale;
        entity.AdmittedDeferredTaxAsset *= scale;
        entity.DeferredTaxLiability *= scale;
        entity.OtherAdmittedAssets *= scale;
        entity.OtherStatutoryLiabilities *= scale;
        entity.PolicyholderDividendLiability *= scale;
        entity.MarketRiskC3c *= scale;
        entity.CatastropheRisk *= scale;
        entity.ReinsuranceRecoverables *= scale;
        entity.OtherReceivables *= scale;
        entity.PrimarySecurityShortfall *= scale;
        entity.SubsidiaryOperationalRiskOffset *= scale;

        // Prior-year trend-test values belong to the opening date only.
        entity.FirstPriorYearTotalAdjustedCapital = null;
        // Cleared so that projected dates run without prior-year trend-test inputs.
        entity.FirstPriorYearAuthorizedControlLevelRbc = null;
        entity.ThirdPriorYearTotalAdjustedCapital = null;
        entity.ThirdPriorYearAuthorizedControlLevelRbc = null;

        // Expected values belong to the opening date only.
        entity.ExpectedAuthorizedControlLevelRbc = null;
        // Cleared so that checks against expected values apply only at the opening date.
        entity.ExpectedTotalAdjustedCapital = null;
    }

    private static string FirstNonBlank(params string[] values)
    {
        // Blank and whitespace values are skipped and the chosen one is trimmed; when all are
        // blank the result is empty.
        return values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim() ?? string.Empty;
    }

    private static double Positive(double value)
    {
        // Non-finite values become zero, so NaN or infinity never reaches a balance total.
        return double.IsFinite(value) ? Math.Max(0d, value) : 0d;
    }

    internal static string Fmt(double value)
    {
        // Whole units with invariant grouping: 1234567.8 prints as "1,234,568".
        return value.ToString("N0", CultureInfo.InvariantCulture);
    }

    private static void Note(NaicLineItemSnapshot snapshot, string id, string area, string message)
    {
        // Every note from this class is informational and carries the row id, or an empty id for
        // the whole snapshot.
        snapshot.Notes.Add(new NaicCoverageIssue { AssetId = id, Area = area, Message = message, IsInformational = true });
    }
}
