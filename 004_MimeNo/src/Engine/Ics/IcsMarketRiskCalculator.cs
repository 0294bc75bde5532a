/*
 * Computes the market-risk capital module for a run by pricing every valued asset, liability,
 * derivative and securities-financing transaction under interest, non-default spread (NDSR),
 * equity, real-estate and currency stresses, then combining the sub-risks through the run's basis
 * (ICS or K-ICS). Calculate walks the four item kinds in a fixed order, writing one charge row per
 * item into the shared output. Along the way it fills portfolio accumulators (signed interest
 * losses per currency, signed NDSR sums, equity level charges per segment) and per-component
 * completion flags that only drop to Partial when an input is missing or inconsistent.
 * Concentration starts at zero and Not calculated; ApplyConcentration must run afterwards on the
 * same output to add it and re-aggregate the module total.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Ics;

/// <summary>
/// Stateless: all working data lives in locals of Calculate and in the returned
/// IcsMarketRiskCalculation, which ApplyConcentration later completes in place.
/// </summary>
public static class IcsMarketRiskCalculator
{
    /// <summary>
    /// Builds the result in passes: assets, then liabilities, derivatives and SFTs, then portfolio
    /// aggregation and status. Each component flag starts true and is lowered to false by any item
    /// or input problem; it is set back to true in only two places, when the basis excludes NDSR
    /// and when a governed Market/Equity total replaces the equity result. Throws
    /// ArgumentNullException for null arguments and InvalidOperationException when the NDSR sums
    /// are non-finite.
    /// </summary>
    public static IcsMarketRiskCalculation Calculate(RunModel run, CalculationPackage valuation)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(valuation);

        var output = new IcsMarketRiskCalculation();
        // One curve set serves the liability valuations, derivative interest and option-volatility
        // pricing and the SFT rate deltas, so these items read the same curves.
        var curves = IcsCurveSet.ForRun(run, true);
        // Built once; its Issues are reported before any item is processed, and Resolve is called
        // for each liability in the liability pass.
        var assignments = new IcsLiabilityAssignmentResolver(run);
        var ndsr = new IcsNdsrRevaluation(run, valuation);
        var assetRevaluer = new IcsAssetInterestRevaluation(run);
        var fundRisk = new IcsFundRiskEvaluator(run, valuation);
        // Computed once over all assets and passed to every hybrid-debt rating mapping, so a
        // conflict between two assets is visible while either one is mapped.
        var ratingConflicts = IcsCdrRatingMapper.ConflictingMappingKeys(run.Assets);
        // ToDictionary throws ArgumentException when two assets, or two liabilities on the next
        // line, share an Id ignoring case, so such input stops the calculation here. Valued items
        // without a matching input are skipped in the loops below.
        var assetById = run.Assets.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        var liabilityById = run.Liabilities.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        // Rows with a blank AssetId are dropped before grouping; grouping ignores case, so "A1"
        // and "a1" form one group.
        var classifications = run.IcsAssetClassifications.Where(x => !string.IsNullOrWhiteSpace(x.AssetId)).GroupBy(x => x.AssetId, StringComparer.OrdinalIgnoreCase).ToList();
        // The last row of each group wins. With two rows for "A1" the second row is used, and the
        // next line puts "A1" into the duplicate set so the asset is marked Partial below.
        var classificationByAsset = classifications.ToDictionary(x => x.Key, x => x.Last(), StringComparer.OrdinalIgnoreCase);
        var duplicateAssetIds = classifications.Where(x => x.Count() > 1).Select(x => x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Keys are normalised to trimmed upper case by AddInterestLoss, so assets, liabilities,
        // derivatives and SFTs in one currency net against each other before aggregation.
        var interestLossByCurrency = new Dictionary<string, InterestScenarioLosses>(StringComparer.OrdinalIgnoreCase);
        // Without IcsParameters, infrastructure equity is treated as not eligible for the neutral
        // adjusted dampener.
        var nadIncludesInfrastructure = run.IcsParameters?.NadAppliesToInfrastructureEquity ?? false;
        var basis = IcsBasis.Of(run);
        var applyNadDampener = basis.ApplyNeutralAdjustedDampener;
        // Signed NDSR losses are summed across assets, liabilities and derivatives and floored
        // only at portfolio level, so a gain on one item offsets a loss on another in the same
        // direction.
        var ndsrUp = 0d;
        var ndsrDown = 0d;
        var interestComplete = true;
        var ndsrComplete = true;
        // An unresolved liability assignment affects the curves of every liability valuation, so
        // each issue lowers both interest and NDSR before the items are looked at.
        foreach (var issue in assignments.Issues)
        {
            interestComplete = ndsrComplete = false;
            AddIssue(output, "ICS liability assignment", string.Empty, issue, purpose: IcsIssuePurpose.ActionRequired);
        }
        var equityComplete = true;
        var realEstateComplete = true;
        var currencyComplete = true;
        // Despite the names, these six accumulators receive level charges (exposure times stress),
        // not raw exposures; the aggregation below treats them as stressed amounts.
        var developedEquityExposure = 0d;
        var infrastructureEquityExposure = 0d;
        var emergingListedExposure = 0d;
        var emergingInfrastructureExposure = 0d;
        var hybridDebtExposure = 0d;
        var otherEquityExposure = 0d;
        // Records the first NAD seen per equity scenario key ("Developed", "Emerging", "Other
        // equity") so later holdings in the same scenario can be checked against it.
        var equityScenario = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var structuredBackingEquityCharge = 0d;
        var realEstateStressExposure = 0d;
        // Classification rows with a blank AssetId, or one that matches no asset, produce a single
        // issue however many there are, and mark interest, NDSR, equity and real estate
        // incomplete.
        if (run.IcsAssetClassifications.Where(x => string.IsNullOrWhiteSpace(x.AssetId) || !assetById.ContainsKey(x.AssetId)).ToList() is { Count: > 0 } unusedClassifications)
        {
            interestComplete = ndsrComplete = equityComplete = realEstateComplete = false;
            AddIssue(output, "Market risk", string.Empty, "Every ICS asset-classification row must reference exactly one existing AssetId.", purpose: IcsIssuePurpose.ActionRequired);
        }
        // The liability-side property scope is judged once for the portfolio; its coverage row is
        // added first, ahead of the component rows appended at the end of Calculate.
        var realEstateScopeAssessment = IcsRealEstateScopeAssessment.Assess(run, valuation);
        output.MarketCoverage.Add(realEstateScopeAssessment);
        // An unconfirmed liability property scope leaves real estate Partial even when every
        // asset's property charge is complete.
        if (realEstateScopeAssessment.NativeStatus != IcsCalculationStatus.Complete)
        {
            realEstateComplete = false;
            output.CoverageIssues.Add(new IcsCoverageIssue
            {
                Area = "Real estate liability scope",
                Code = "PROPERTY_LIABILITY_SCOPE",
                ShortMessage = "Liability property sensitivity is unconfirmed; the combined property result remains unavailable.",
                Message = realEstateScopeAssessment.Note,
                Purpose = IcsIssuePurpose.CoverageDetail,
                NativeScopes = IcsBusinessDiagnostics.Scopes("Real estate liability scope")
            });
        }
        // Asset pass. Each valued asset with a matching input gets one charge row. The row starts
        // Complete and is downgraded by MarkPartial and by the per-component statuses as checks
        // fail.
        foreach (var valuedAsset in valuation.Assets)
        {
            if (!assetById.TryGetValue(valuedAsset.Id, out var input))
                continue;
            // icsClassification stays null when the asset has no classification row; most checks
            // below test for that.
            classificationByAsset.TryGetValue(input.Id, out var icsClassification);
            var charge = new IcsAssetChargeResult
            {
                AssetId = input.Id,
                AssetName = input.Name,
                BaseValue = valuedAsset.BaseValue,
                CoverageStatus = IcsCalculationStatus.Complete
            };
            output.Assets.Add(charge);
            // A blank treatment means "Auto"; a supplied one is trimmed before the known-treatment
            // check below.
            charge.EconomicTreatment = string.IsNullOrWhiteSpace(icsClassification?.EconomicTreatment) ? "Auto" : icsClassification.EconomicTreatment.Trim();
            // When the no-look-through treatment is accepted, its message is only a note. When it
            // is refused with a message, interest, equity and real estate for this asset and the
            // portfolio become Partial.
            var noLookThrough = IcsAssetTreatment.TryNoLookThrough(run, input, icsClassification, out var noLookThroughIssue);
            charge.NoLookThroughEquityApplied = noLookThrough;
            if (!string.IsNullOrWhiteSpace(noLookThroughIssue))
            {
                charge.CoverageNote = Append(charge.CoverageNote, noLookThroughIssue);
                if (!noLookThrough)
                {
                    realEstateComplete = interestComplete = equityComplete = false;
                    charge.RealEstateCalculationStatus = charge.InterestCalculationStatus = charge.EquityCalculationStatus = IcsCalculationStatus.Partial;
                    MarkPartial(charge, "The requested L2-3 treatment has not been accepted.");
                }
            }
            // The comparison ignores case, so "full holdings" passes; an unknown value marks three
            // components Partial but the calculation continues with the value as given.
            if (!IcsEconomicTreatments.All.Contains(charge.EconomicTreatment, StringComparer.OrdinalIgnoreCase))
            {
                realEstateComplete = interestComplete = equityComplete = false;
                charge.RealEstateCalculationStatus = charge.InterestCalculationStatus = charge.EquityCalculationStatus = IcsCalculationStatus.Partial;
                MarkPartial(charge, "Unknown EconomicTreatment. Select Auto, Direct holding, Full holdings or No look-through (L2-3).");
            }
            // Fires only for hybrid debt with an explicit equity category other than "None" or the
            // hybrid segment; a blank or missing category does not trigger it.
            if (IcsAssetTreatment.IsHybridDebt(input) && icsClassification is not null && !string.IsNullOrWhiteSpace(icsClassification.EquityCategory) && !icsClassification.EquityCategory.Equals("None", StringComparison.OrdinalIgnoreCase) && !icsClassification.EquityCategory.Equals("Hybrid debt / preference shares", StringComparison.OrdinalIgnoreCase))
            {
                equityComplete = false;
                charge.EquityCalculationStatus = IcsCalculationStatus.Partial;
                MarkPartial(charge, "Debt seniority requires the hybrid equity segment; the conflicting explicit equity category must be corrected.");
            }
            // The full-holdings election is checked against input.IsFund, not against any
            // look-through result.
            if (charge.EconomicTreatment.Equals("Full holdings", StringComparison.OrdinalIgnoreCase) && !input.IsFund)
            {
                equityComplete = false;
                charge.EquityCalculationStatus = IcsCalculationStatus.Partial;
                MarkPartial(charge, "Full holdings election requires a Fund / CIU holding; direct instruments must use their own economic subtype.");
            }
            // From here on, icsClassification is the result of EquityClassification, so the
            // Source, duplicate, equity and real-estate checks below all read the adjusted
            // classification.
            icsClassification = IcsAssetTreatment.EquityClassification(input, icsClassification, noLookThrough);
            // Chosen before any fund look-through is tried; it is cleared again if look-through
            // rows are produced, so a fund is never priced both ways.
            var usesAssetInterestRevaluation = !noLookThrough && (input.InterestRateSensitive || SolvencyCalculationEngine.IsFixedIncomeModelAsset(input));
            // Default audit with every scenario value equal to the base value, meaning zero
            // interest loss. It stays in place only when neither the asset revaluation nor
            // look-through replaces it.
            charge.InterestAudit = new IcsAssetInterestAuditRow
            {
                AssetId = input.Id,
                AssetName = input.Name,
                Currency = input.Currency,
                BaseValue = valuedAsset.BaseValue,
                ModelBaseValue = valuedAsset.BaseValue,
                MeanReversionValue = valuedAsset.BaseValue,
                UpValue = valuedAsset.BaseValue,
                DownValue = valuedAsset.BaseValue,
                Status = IcsCalculationStatus.Complete,
                PricingMethod = noLookThrough ? "L2-3 equity fallback / no separate asset interest" : "Not interest-sensitive"
            };
            // A classification without Source makes real estate, equity and NDSR incomplete;
            // interest is left as it is.
            if (icsClassification is not null && string.IsNullOrWhiteSpace(icsClassification.Source))
            {
                realEstateComplete = equityComplete = ndsrComplete = false;
                charge.RealEstateCalculationStatus = charge.EquityCalculationStatus = IcsCalculationStatus.Partial;
                MarkPartial(charge, "ICS asset-classification overrides lack source provenance.");
                AddIssue(output, "Market risk", input.Id, $"{input.Name}: enter the Source of its ICS asset-classification row for a complete result.", purpose: IcsIssuePurpose.ActionRequired);
            }
            // Ambiguous duplicates lower all four component flags, even though the last row is
            // still used for the indicative figures.
            if (duplicateAssetIds.Contains(input.Id))
            {
                interestComplete = ndsrComplete = equityComplete = realEstateComplete = false;
                charge.RealEstateCalculationStatus = charge.EquityCalculationStatus = charge.InterestCalculationStatus = IcsCalculationStatus.Partial;
                MarkPartial(charge, "Multiple ICS asset-classification rows are ambiguous; the last row is shown indicatively.");
                AddIssue(output, "Market risk", input.Id, $"{input.Name}: supply exactly one ICS asset-classification row per AssetId.", purpose: IcsIssuePurpose.ActionRequired);
            }
            // Only InvalidOperationException, ArgumentException and ArithmeticException are
            // caught; any other exception from fundRisk.Evaluate ends Calculate. A caught failure
            // changes only this row's note and status here, and the RequiresLookThrough check
            // below decides whether components are lowered.
            if (input.IsFund && !noLookThrough)
            {
                try { charge.LookThroughCharges = fundRisk.Evaluate(input, valuedAsset.BaseValue, icsClassification); }
                catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or ArithmeticException)
                { MarkPartial(charge, $"Full holdings unavailable: {exception.Message}"); }
            }
            // Look-through is in effect only when the fund evaluation returned at least one row,
            // whatever treatment was requested.
            var useLookThrough = charge.LookThroughCharges.Count > 0;
            if (useLookThrough)
            {
                usesAssetInterestRevaluation = false;
                if (IcsFundLookThrough.IsAllocationFund(run, input.FundId))
                {
                    charge.EconomicTreatment = "Partial look-through / fund allocation";
                    charge.CoverageNote = Append(charge.CoverageNote,
                        "Partial look-through on the fund's allocation: each allocation row is charged as one holding of its class, currency, credit quality and duration. See ICS Asset Look-through audit.");
                }
                else
                {
                    charge.EconomicTreatment = "Full holdings / owned underlying exposures";
                    charge.CoverageNote = Append(charge.CoverageNote,
                        "Underlying exposures are NAV-scaled once; reference-only rows are not additional balance-sheet holdings. See ICS Asset Look-through audit.");
                }
                // Each underlying row adds its signed interest losses under its own currency, so a
                // multi-currency fund spreads across several currency buckets rather than using
                // the fund's currency.
                foreach (var row in charge.LookThroughCharges)
                {
                    AddInterestLoss(interestLossByCurrency, row.Currency, row.InterestMeanReversionSignedLoss, row.InterestUpSignedLoss, row.InterestDownSignedLoss);
                    charge.InterestMeanReversionSignedLoss += row.InterestMeanReversionSignedLoss;
                    charge.InterestUpSignedLoss += row.InterestUpSignedLoss;
                    charge.InterestDownSignedLoss += row.InterestDownSignedLoss;
                    charge.EquityLevelCharge += row.EquityLevelCharge;
                    charge.EquityVolatilityCharge += row.EquityVolatilityCharge;
                    charge.RealEstateCharge += row.RealEstateCharge;
                    realEstateStressExposure += row.RealEstateCharge;
                    // Segment names are compared ignoring case. A row whose segment matches none
                    // of these six names adds to the asset's own level charge but to no portfolio
                    // segment total.
                    developedEquityExposure += row.EquitySegment.Equals("Developed listed", StringComparison.OrdinalIgnoreCase) ? row.EquityLevelCharge : 0;
                    infrastructureEquityExposure += row.EquitySegment.Equals("Developed infrastructure", StringComparison.OrdinalIgnoreCase) ? row.EquityLevelCharge : 0;
                    emergingListedExposure += row.EquitySegment.Equals("Emerging listed", StringComparison.OrdinalIgnoreCase) ? row.EquityLevelCharge : 0;
                    emergingInfrastructureExposure += row.EquitySegment.Equals("Emerging infrastructure", StringComparison.OrdinalIgnoreCase) ? row.EquityLevelCharge : 0;
                    hybridDebtExposure += row.EquitySegment.Equals("Hybrid debt / preference shares", StringComparison.OrdinalIgnoreCase) ? row.EquityLevelCharge : 0;
                    otherEquityExposure += row.EquitySegment.Equals("Other", StringComparison.OrdinalIgnoreCase) ? row.EquityLevelCharge : 0;
                    // Look-through volatility charges are summed directly into the portfolio
                    // volatility total, which is added to equity risk without diversification.
                    structuredBackingEquityCharge += row.EquityVolatilityCharge;
                    // Only rows with a positive level charge in an NAD-eligible segment take part.
                    // The first NAD for a scenario key is stored, and a later row differing by
                    // more than 1e-10 marks the asset Partial without overwriting it. For example,
                    // 0.05 then 0.03 under "Developed" leaves 0.05 stored and flags the second
                    // row.
                    if (row.EquityLevelCharge > 0 && IsEquityNadEligible(row.EquitySegment, nadIncludesInfrastructure))
                    {
                        var key = EquityScenarioKey(row.EquitySegment);
                        if (equityScenario.TryGetValue(key, out var previousNad) && Math.Abs(previousNad - row.EquityNad) > 1e-10)
                        {
                            equityComplete = false;
                            charge.EquityCalculationStatus = IcsCalculationStatus.Partial;
                            MarkPartial(charge, "Look-through equity NAD conflicts with another holding in the same scenario.");
                        }
                        else equityScenario[key] = row.EquityNad;
                    }
                    // Each incomplete underlying row lowers only the matching component and
                    // appends the underlying id and note to the fund's coverage note.
                    if (row.InterestStatus != IcsCalculationStatus.Complete)
                    {
                        interestComplete = false;
                        charge.InterestCalculationStatus = IcsCalculationStatus.Partial;
                        MarkPartial(charge, $"Underlying interest coverage: {row.UnderlyingAssetId}. {row.Note}");
                    }
                    if (row.EquityStatus != IcsCalculationStatus.Complete)
                    {
                        equityComplete = false;
                        charge.EquityCalculationStatus = IcsCalculationStatus.Partial;
                        MarkPartial(charge, $"Underlying equity coverage: {row.UnderlyingAssetId}. {row.Note}");
                    }
                    if (row.RealEstateStatus != IcsCalculationStatus.Complete)
                    {
                        realEstateComplete = false;
                        charge.RealEstateCalculationStatus = IcsCalculationStatus.Partial;
                        MarkPartial(charge, $"Underlying real-estate coverage: {row.UnderlyingAssetId}. {row.Note}");
                    }
                }
                // The signed sums keep offsets between underlying holdings; only the fund totals
                // are floored. The charge is the worst of the three scenarios, e.g. signed losses
                // of -5, 12 and 8 give a charge of 12.
                charge.InterestMeanReversionLoss = Math.Max(0, charge.InterestMeanReversionSignedLoss);
                charge.InterestUpLoss = Math.Max(0, charge.InterestUpSignedLoss);
                charge.InterestDownLoss = Math.Max(0, charge.InterestDownSignedLoss);
                charge.InterestRateCharge = Math.Max(charge.InterestMeanReversionLoss, Math.Max(charge.InterestUpLoss, charge.InterestDownLoss));
                charge.EquityCharge = charge.EquityLevelCharge + charge.EquityVolatilityCharge;
                charge.EquitySegment = "Underlying segments";
                charge.EquityCategory = "Full holdings";
            }
            // A fund or similar asset that needs underlying data but produced no look-through
            // rows, and is not on the no-look-through fallback, leaves all three asset market
            // components Partial.
            if (!useLookThrough && !noLookThrough && IcsAssetTreatment.RequiresLookThrough(input, icsClassification))
            {
                realEstateComplete = equityComplete = interestComplete = false;
                charge.RealEstateCalculationStatus = charge.InterestCalculationStatus = charge.EquityCalculationStatus = IcsCalculationStatus.Partial;
                MarkPartial(charge, IcsAssetTreatment.UnresolvedMarketNote(input));
                AddIssue(output, "Market risk", input.Id, $"{input.Name}: complete underlying market exposures are not established.", "FUND_MARKET_COVERAGE",
                    "Underlying market risks cannot be calculated from the supplied fund data.", IcsIssuePurpose.CoverageDetail);
            }
            // Runs only for interest-sensitive or fixed-income model assets that are neither on
            // the no-look-through fallback nor looked through.
            if (usesAssetInterestRevaluation)
            {
                var audit = assetRevaluer.Asset(input, valuedAsset);
                charge.InterestAudit = audit;
                charge.CoverageNote = Append(charge.CoverageNote, audit.Note);
                if (audit.Available)
                {
                    // Available is taken to mean the three signed losses are present; the values
                    // are read without a null check.
                    var loss = audit.SignedMeanReversionLoss!.Value;
                    var up = audit.SignedUpLoss!.Value;
                    var down = audit.SignedDownLoss!.Value;
                    AddInterestLoss(interestLossByCurrency, input.Currency, loss, up, down);
                    charge.InterestMeanReversionSignedLoss = loss;
                    charge.InterestUpSignedLoss = up;
                    charge.InterestDownSignedLoss = down;
                    charge.InterestMeanReversionLoss = Math.Max(0, loss);
                    charge.InterestUpLoss = Math.Max(0, up);
                    charge.InterestDownLoss = Math.Max(0, down);
                    charge.InterestRateCharge = Math.Max(charge.InterestMeanReversionLoss, Math.Max(charge.InterestUpLoss, charge.InterestDownLoss));
                }
                // The audit's own business issues are forwarded when present; otherwise one
                // generic issue is built from the audit note, so each incomplete revaluation
                // reports at least one issue.
                if (audit.Status != IcsCalculationStatus.Complete)
                {
                    interestComplete = false;
                    charge.InterestCalculationStatus = IcsCalculationStatus.Partial;
                    MarkPartial(charge, "Asset interest revaluation is Partial; see interest audit.");
                    if (audit.BusinessIssues.Count > 0) output.CoverageIssues.AddRange(audit.BusinessIssues);
                    else AddIssue(output, "Interest rate risk", input.Id, $"{input.Name}: {audit.Note}", purpose: IcsIssuePurpose.ActionRequired);
                }
            }
            // Scenario values are rebuilt as base minus the fund's signed loss and are left null
            // when any underlying row lacks interest, so a partly priced fund shows no scenario
            // values.
            if (useLookThrough)
            {
                var available = charge.LookThroughCharges.All(x => x.InterestAvailable);
                charge.InterestAudit = new IcsAssetInterestAuditRow
                {
                    AssetId = input.Id, AssetName = input.Name, Currency = "Underlying currencies",
                    BaseValue = valuedAsset.BaseValue, ModelBaseValue = valuedAsset.BaseValue,
                    MeanReversionValue = available ? valuedAsset.BaseValue - charge.InterestMeanReversionSignedLoss : null,
                    UpValue = available ? valuedAsset.BaseValue - charge.InterestUpSignedLoss : null,
                    DownValue = available ? valuedAsset.BaseValue - charge.InterestDownSignedLoss : null,
                    PricingMethod = "Full holdings / NAV-scaled underlying revaluation",
                    CurveFamily = "Each underlying currency's ICS family",
                    UsesApproximation = charge.LookThroughCharges.Any(x => x.InterestUsesApproximation),
                    Status = charge.InterestCalculationStatus,
                    Source = icsClassification?.Source ?? string.Empty,
                    Note = "Underlying signed scenarios scaled once by owned exposure / reference Base PV. No wrapper duration. See ICS Asset Look-through for reference prices and coverage."
                };
            }
            // Keeps the audit status in line with the charge's interest status after every branch
            // above has had its chance to lower it.
            if (charge.InterestCalculationStatus != IcsCalculationStatus.Complete)
                charge.InterestAudit.Status = IcsCalculationStatus.Partial;
            // Assets on the no-look-through fallback get a Complete audit with zero NDSR loss in
            // both directions instead of an instrument revaluation; every other asset is priced by
            // ndsr.Asset.
            var ndsrAudit = noLookThrough
                ? new IcsNdsrAuditRow
                {
                    ItemType = "Asset",
                    ItemId = input.Id,
                    Name = input.Name,
                    Currency = input.Currency,
                    BaseValue = valuedAsset.BaseValue,
                    ModelBaseValue = valuedAsset.BaseValue,
                    UpValue = valuedAsset.BaseValue,
                    DownValue = valuedAsset.BaseValue,
                    SignedUpLoss = 0,
                    SignedDownLoss = 0,
                    RecognisedUpLoss = 0,
                    RecognisedDownLoss = 0,
                    Scope = "L2-3 full unlisted-equity fallback",
                    PricingMethod = "L2-3 / no separate NDSR factor",
                    Status = IcsCalculationStatus.Complete,
                    Source = icsClassification?.Source ?? "",
                    Note = noLookThroughIssue
                }
                : ndsr.Asset(input, null);
            charge.NdsrAudit = ndsrAudit;
            output.NdsrAudit.Add(ndsrAudit);
            // Recognised losses enter the portfolio sums signed; only the item's displayed up and
            // down losses are floored at zero.
            if (ndsrAudit.Available)
            {
                ndsrUp += ndsrAudit.RecognisedUpLoss ?? 0;
                ndsrDown += ndsrAudit.RecognisedDownLoss ?? 0;
                charge.NdsrUpLoss = Math.Max(0, ndsrAudit.RecognisedUpLoss ?? 0);
                charge.NdsrDownLoss = Math.Max(0, ndsrAudit.RecognisedDownLoss ?? 0);
                charge.NdsrCharge = ndsrAudit.DiagnosticCharge;
            }
            if (ndsrAudit.Status != IcsCalculationStatus.Complete)
            {
                ndsrComplete = false;
                MarkPartial(charge, ndsrAudit.Note);
                AddNdsrIssues(output, input.Id, input.Name, ndsrAudit);
            }
            // Equity applies without look-through when any of these holds: an explicit equity
            // exposure, a segment or category other than blank or "None", or an asset class
            // containing "equity" (ignoring case).
            if (!useLookThrough && (
                    (icsClassification?.EquityExposure is not null) ||
                    !(string.IsNullOrWhiteSpace(icsClassification?.EquitySegment) ||
                      string.Equals(icsClassification.EquitySegment, "None", StringComparison.OrdinalIgnoreCase)) ||
                    !(string.IsNullOrWhiteSpace(icsClassification?.EquityCategory) ||
                      string.Equals(icsClassification.EquityCategory, "None", StringComparison.OrdinalIgnoreCase)) ||
                    input.AssetClass.Contains("equity", StringComparison.OrdinalIgnoreCase)))
            {
                // Exposure defaults to the base value. A NaN, infinite or negative exposure is
                // replaced by zero, so it adds no charge, and the asset is marked Partial.
                var equityExposure = icsClassification?.EquityExposure ?? valuedAsset.BaseValue;
                var exposure = double.IsFinite(equityExposure) && equityExposure >= 0 ? equityExposure : 0;
                if (!double.IsFinite(equityExposure) || equityExposure < 0)
                {
                    equityComplete = false;
                    charge.EquityCalculationStatus = IcsCalculationStatus.Partial;
                    MarkPartial(charge, "ICS equity exposure must be finite and non-negative; the invalid amount is excluded.");
                }
                // Without a classification the resolver sees "Other equity"; the block below then
                // forces the "Other" segment and an incomplete resolution, so the issue is raised
                // by the !IsComplete branch that follows.
                var classification = icsClassification ?? new IcsAssetClassificationInput { AssetId = input.Id, EquityCategory = "Other equity" };
                var resolution = IcsEquityClassifier.Resolve(classification);
                var segment = resolution.Segment;
                if (icsClassification is null)
                {
                    equityComplete = false;
                    charge.EquityCalculationStatus = IcsCalculationStatus.Partial;
                    segment = "Other";
                    resolution = resolution with
                    {
                        Segment = segment,
                        Category = "Other equity",
                        IsComplete = false,
                        Note = "No ICS equity classification was supplied; Other equity is used indicatively."
                    };
                }
                if (!resolution.IsComplete)
                {
                    equityComplete = false;
                    charge.EquityCalculationStatus = IcsCalculationStatus.Partial;
                    MarkPartial(charge, resolution.Note);
                    AddIssue(output, "Equity risk", input.Id, $"{input.Name}: {resolution.Note}", purpose: IcsIssuePurpose.ActionRequired);
                }
                else if (!string.IsNullOrWhiteSpace(resolution.Note))
                {
                    charge.CoverageNote = Append(charge.CoverageNote, resolution.Note);
                }
                // Handles a resolver result of "None" when there is exposure to charge; the
                // segment is switched to "Other" so the amount still enters a portfolio segment.
                if (segment.Equals("None", StringComparison.OrdinalIgnoreCase) && exposure > 0)
                {
                    equityComplete = false;
                    charge.EquityCalculationStatus = IcsCalculationStatus.Partial;
                    segment = "Other";
                    MarkPartial(charge, "A positive equity exposure cannot use segment None; Other is used indicatively.");
                }
                if (resolution.Category.Equals("Infrastructure equity", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(classification.InfrastructureEquityEvidence))
                {
                    equityComplete = false;
                    charge.EquityCalculationStatus = IcsCalculationStatus.Partial;
                    MarkPartial(charge, "Infrastructure-equity classification requires evidence that the Annex 3 criteria are met.");
                    AddIssue(output, "Equity risk", input.Id, $"{input.Name}: provide InfrastructureEquityEvidence before applying the infrastructure stress factor as a complete result.", purpose: IcsIssuePurpose.ActionRequired);
                }
                // The basis may remap the segment by listing market. This runs after the "None" to
                // "Other" switch and before NAD eligibility, so the NAD and scenario key use the
                // remapped segment.
                segment = basis.EquitySegment(segment, classification.EquityListingMarket);
                var nadDampenerApplies = applyNadDampener && IsEquityNadEligible(segment, nadIncludesInfrastructure);
                var nad = 0d;
                // NAD priority: a stated value within -0.1 to 0.1 inclusive; otherwise one derived
                // from the current and three-year average index when both are finite and the
                // average is positive; otherwise zero with the asset marked Partial. A stated 0.12
                // is rejected and zero used, not the index route.
                if (nadDampenerApplies)
                {
                    if (icsClassification?.NeutralAdjustedDampener is { } stated)
                    {
                        if (!double.IsFinite(stated) || stated < -0.1 || stated > 0.1)
                        {
                            equityComplete = false;
                            charge.EquityCalculationStatus = IcsCalculationStatus.Partial;
                            MarkPartial(charge, "Neutral Adjusted Dampener must be finite and within -10% to +10%; zero is used indicatively.");
                        }
                        else nad = stated;
                    }
                    else if (icsClassification?.EquityCurrentIndex is { } currentIndex &&
                             icsClassification.EquityThreeYearAverageIndex is { } averageIndex &&
                             double.IsFinite(currentIndex) && double.IsFinite(averageIndex) && averageIndex > 0)
                    {
                        nad = IcsCalibration2024.NeutralAdjustedDampener(currentIndex, averageIndex);
                    }
                    else
                    {
                        equityComplete = false;
                        charge.EquityCalculationStatus = IcsCalculationStatus.Partial;
                        MarkPartial(charge, "NAD inputs are missing: provide either NeutralAdjustedDampener or CurrentIndex plus 3-year AverageIndex; zero is used indicatively.");
                    }
                    // Segments without a scenario key, such as the hybrid segment, skip the
                    // consistency check. The first NAD stored for a key, from a look-through row
                    // or a direct holding, is the reference for all later holdings.
                    var scenario = EquityScenarioKey(segment);
                    if (!string.IsNullOrWhiteSpace(scenario))
                    {
                        if (equityScenario.TryGetValue(scenario, out var previousNad) && Math.Abs(previousNad - nad) > 1e-10)
                        {
                            equityComplete = false;
                            charge.EquityCalculationStatus = IcsCalculationStatus.Partial;
                            MarkPartial(charge, $"The {scenario} equity scenario has inconsistent NAD values across holdings.");
                            AddIssue(output, "Equity risk", input.Id, $"{input.Name}: all holdings in the {scenario} level scenario should use the same category NAD.", purpose: IcsIssuePurpose.ActionRequired);
                        }
                        else equityScenario[scenario] = nad;
                    }
                }
                // An explicit rating outside 1 to 7 becomes null here and the asset is marked
                // Partial just below; the hybrid branch may then replace it with a mapped rating.
                int? rating = icsClassification?.RatingCategory is { } explicitRating && (explicitRating < 1 || explicitRating > 7)
                    ? null
                    : icsClassification?.RatingCategory;
                if (icsClassification?.RatingCategory is not null && rating is null)
                {
                    equityComplete = false;
                    charge.EquityCalculationStatus = IcsCalculationStatus.Partial;
                    MarkPartial(charge, "Explicit ICS RatingCategory must be RC1 through RC7.");
                }
                // Only the hybrid segment needs a rating for its stress; the range test repeats
                // the filter above, so in practice this runs when no valid explicit rating exists.
                if (segment.Equals("Hybrid debt / preference shares", StringComparison.OrdinalIgnoreCase) &&
                    (rating is null || rating is < 1 or > 7))
                {
                    // A NaN, infinite or negative remaining maturity is reported and replaced by
                    // zero before mapping, so the mapper always receives a finite non-negative
                    // maturity.
                    var hybridMaturity = IcsCdrRatingMapper.RemainingMaturity(run, input);
                    if (!double.IsFinite(hybridMaturity) || hybridMaturity < 0)
                    {
                        equityComplete = false;
                        charge.EquityCalculationStatus = IcsCalculationStatus.Partial;
                        MarkPartial(charge, "Hybrid debt/preference rating maturity must be finite and non-negative.");
                        hybridMaturity = 0;
                    }
                    var mappedRating = IcsCdrRatingMapper.Resolve(input, hybridMaturity, false, ratingConflicts);
                    rating = mappedRating.Category;
                    if (mappedRating.HasIssues)
                    {
                        equityComplete = false;
                        charge.EquityCalculationStatus = IcsCalculationStatus.Partial;
                        MarkPartial(charge, mappedRating.Note);
                        AddIssue(output, "Equity rating", input.Id, mappedRating.Note, purpose: IcsIssuePurpose.ActionRequired);
                    }
                    // A rating still null after mapping is passed to EquityLevelStress as null;
                    // the asset and equity component stay Partial.
                    if (rating is null)
                    {
                        equityComplete = false;
                        charge.EquityCalculationStatus = IcsCalculationStatus.Partial;
                        MarkPartial(charge, "Hybrid debt/preference equity stress requires an explicit or mapped ICS RC; RC6-7 is used indicatively.");
                        AddIssue(output, "Equity risk", input.Id, $"{input.Name}: supply an ICS RatingCategory, with its source, when an eligible issue/issuer rating cannot be mapped.", purpose: IcsIssuePurpose.ActionRequired);
                    }
                }
                // The level charge is exposure times stress, floored at zero: exposure 1,000,000
                // with stress 0.4 gives 400,000, and a negative stress gives 0.
                var stress = basis.EquityLevelStress(segment, rating, nad, nadIncludesInfrastructure, classification.EquityListingMarket);
                var charge_amount = Math.Max(0d, exposure * stress);
                var volatilityLoss = 0d;
                var volatilityStress = 0d;
                // A supplied volatility charge is used directly as the monetary loss; the
                // volatility stress is computed only for display from the maturity, floored at
                // zero years.
                var reportedVolatilityCharge = icsClassification?.EquityVolatilityCharge;
                if (reportedVolatilityCharge is not null)
                {
                    var stated = reportedVolatilityCharge.Value;
                    if (!double.IsFinite(stated) || stated < 0)
                    {
                        equityComplete = false;
                        charge.EquityCalculationStatus = IcsCalculationStatus.Partial;
                        MarkPartial(charge, "Equity-volatility scenario charge must be a finite non-negative monetary NAV loss; the invalid amount is excluded.");
                    }
                    else
                    {
                        volatilityLoss = stated;
                        volatilityStress = IcsCalibration2024.EquityVolatilityAbsoluteStress(Math.Max(0, input.MaturityYears));
                    }
                }
                else if (input.IsStructuredOptionalFixedIncome && input.StructuredUnderlyingRiskType.Equals("Equity", StringComparison.OrdinalIgnoreCase))
                {
                    volatilityStress = IcsCalibration2024.EquityVolatilityAbsoluteStress(Math.Max(0, input.MaturityYears));
                    equityComplete = false;
                    charge.EquityCalculationStatus = IcsCalculationStatus.Partial;
                    MarkPartial(charge, "Equity-linked structured asset needs a sourced EquityVolatilityCharge; zero is used indicatively.");
                }
                charge.EquityCategory = resolution.Category;
                charge.EquityListingMarket = classification.EquityListingMarket;
                charge.EquityMarketClass = resolution.MarketClass;
                charge.EquitySegment = segment;
                charge.EquityExposure = exposure;
                charge.EquityNeutralAdjustedDampener = nad;
                charge.EquityLevelStress = stress;
                charge.EquityLevelCharge = charge_amount;
                charge.EquityVolatilityStress = volatilityStress;
                charge.EquityVolatilityCharge = volatilityLoss;
                charge.EquityCharge = charge_amount + volatilityLoss;
                // Direct holdings add their level charge to the same segment totals as
                // look-through rows; a segment outside these six names adds to no total.
                developedEquityExposure += segment.Equals("Developed listed", StringComparison.OrdinalIgnoreCase) ? charge_amount : 0;
                infrastructureEquityExposure += segment.Equals("Developed infrastructure", StringComparison.OrdinalIgnoreCase) ? charge_amount : 0;
                emergingListedExposure += segment.Equals("Emerging listed", StringComparison.OrdinalIgnoreCase) ? charge_amount : 0;
                emergingInfrastructureExposure += segment.Equals("Emerging infrastructure", StringComparison.OrdinalIgnoreCase) ? charge_amount : 0;
                hybridDebtExposure += segment.Equals("Hybrid debt / preference shares", StringComparison.OrdinalIgnoreCase) ? charge_amount : 0;
                otherEquityExposure += segment.Equals("Other", StringComparison.OrdinalIgnoreCase) ? charge_amount : 0;
                structuredBackingEquityCharge += volatilityLoss;
            }
            // The property stress applies to an explicit real-estate exposure or an asset class
            // containing "property", but never to look-through or no-look-through assets, whose
            // property risk comes from the rows or the fallback.
            var realEstateExposure = icsClassification?.RealEstateExposure;
            if ((realEstateExposure is not null || input.AssetClass.Contains("property", StringComparison.OrdinalIgnoreCase)) && !useLookThrough && !noLookThrough)
            {
                var property = realEstateExposure ?? valuedAsset.BaseValue;
                var exposureRe = double.IsFinite(property) && property >= 0 ? property : 0;
                if (!double.IsFinite(property) || property < 0)
                {
                    realEstateComplete = false;
                    charge.RealEstateCalculationStatus = IcsCalculationStatus.Partial;
                    MarkPartial(charge, "ICS real-estate exposure must be finite and non-negative; the invalid amount is excluded.");
                }
                // Charge equals exposure times the basis stress: 2,000,000 at 0.25 gives 500,000.
                // Invalid exposures were already set to zero and add nothing.
                charge.RealEstateCharge = exposureRe * basis.RealEstateStress;
                realEstateStressExposure += charge.RealEstateCharge;
                charge.CoverageNote = Append(charge.CoverageNote, $"Asset real-estate price stress applied ({basis.RealEstateStress:0.##%}); portfolio liability scope is assessed separately.");
            }
            else if (!useLookThrough && !noLookThrough && EquityReleaseMortgageEngine.IsEquityRelease(input) && valuedAsset.BaseValue > 0)
            {
                // The property shock is valued in local currency and converted with the asset's
                // own base-to-local ratio: base 120 and local 100 give 1.2. A zero local value
                // keeps the factor at 1.
                var amountScale = valuedAsset.LocalBaseValue != 0 ? valuedAsset.BaseValue / valuedAsset.LocalBaseValue : 1;
                // Uses a CurveSet built from run.Curves rather than the ICS curve set, together
                // with the asset's solved valuation spread, and floors the loss at zero.
                var shockLoss = EquityReleaseMortgageEngine.PropertyShockLoss(
                    run, input, new CurveSet(run.Curves, false), valuedAsset.SolvedValuationSpread, valuedAsset.LocalBaseValue,
                    basis.RealEstateStress) * amountScale;
                charge.RealEstateCharge = Math.Max(0, shockLoss);
                realEstateStressExposure += charge.RealEstateCharge;
                charge.CoverageNote = Append(
                    charge.CoverageNote,
                    $"Equity release mortgage: revalued with homes {basis.RealEstateStress:0.##%} lower (no-negative-equity guarantee).");
            }
            // Copies the overall status at the end of the asset pass; CalculateCurrency may later
            // lower it for an ungoverned currency stress.
            charge.MarketCalculationStatus = charge.CoverageStatus;
        }
        // Liability pass. Each valued liability with a matching input is revalued on its assigned
        // ICS curves; its signed losses feed the same currency interest buckets and NDSR sums as
        // the assets.
        foreach (var valued in valuation.Liabilities)
        {
            if (!liabilityById.TryGetValue(valued.Id, out var input))
                continue;
            var assignment = assignments.Resolve(input);
            var charge = new IcsLiabilityChargeResult
            {
                LiabilityId = input.Id,
                LiabilityName = input.Name,
                Currency = input.Currency,
                Bucket = assignment.Bucket,
                CurveSetId = assignment.CurveSetId,
                AssignmentKey = assignment.AssignmentKey,
                AssignmentEvidence = assignment.EvidenceReference,
                AssignmentSource = assignment.Source,
                AssignmentNote = assignment.Note,
                AssignmentStatus = assignment.Status,
                AssignmentConfirmed = assignment.IsConfirmed,
                CoverageStatus = IcsCalculationStatus.Complete
            };
            output.Liabilities.Add(charge);
            // LiabilityDuration supplies a PV-weighted duration, or half the projection term when
            // that duration is zero.
            var liabilityValuation = IcsLiabilityValuation.Calculate(
                run, input, curves, assignment, LiabilityDuration(input, valued));
            charge.CurrentEstimate = liabilityValuation.BaseValue;
            charge.CurrentEstimateAvailable = liabilityValuation.BaseAvailable;
            // The reinsurers' share scales every liability loss and NDSR value to the net amount:
            // share 0.3 on a 1,000 current estimate gives a recoverable of 300 and a net factor of
            // 0.7.
            var reinsuranceShare = valued.ReinsuranceShare;
            var netToHolder = 1d - reinsuranceShare;
            charge.ReinsuranceShare = reinsuranceShare;
            charge.ReinsuranceRecoverable = reinsuranceShare * liabilityValuation.BaseValue;
            charge.InputBaseBel = liabilityValuation.InputBaseBel;
            charge.UsesBelCalibration = liabilityValuation.UsesBelCalibration;
            charge.CashflowScale = liabilityValuation.CashflowScale;
            charge.UnscaledCurrentEstimate = liabilityValuation.UnscaledCurrentEstimate;
            charge.ValuationMethod = liabilityValuation.Method;
            charge.ProjectionAssumptions = liabilityValuation.Assumptions;
            charge.ClosingPolicies = liabilityValuation.ClosingPolicies;
            charge.ProjectionAudit = liabilityValuation.ProjectionAudit;
            // Each status needs the base model, a Complete assignment, available values and
            // governed curves. Interest and NDSR also need the stress model, so a liability can
            // have a Complete current estimate with Partial interest.
            charge.CurrentEstimateStatus = liabilityValuation.BaseModelComplete && assignment.Status == IcsCalculationStatus.Complete && liabilityValuation.BaseAvailable && liabilityValuation.BaseCurveGoverned
                ? IcsCalculationStatus.Complete : IcsCalculationStatus.Partial;
            charge.InterestCalculationStatus = liabilityValuation.BaseModelComplete && liabilityValuation.StressModelComplete && assignment.Status == IcsCalculationStatus.Complete && liabilityValuation.InterestAvailable && liabilityValuation.InterestCurvesGoverned
                ? IcsCalculationStatus.Complete : IcsCalculationStatus.Partial;
            charge.NdsrCalculationStatus = liabilityValuation.BaseModelComplete && liabilityValuation.StressModelComplete && assignment.Status == IcsCalculationStatus.Complete && liabilityValuation.NdsrAvailable && liabilityValuation.NdsrCurvesGoverned
                ? IcsCalculationStatus.Complete : IcsCalculationStatus.Partial;
            if (assignment.Status != IcsCalculationStatus.Complete)
            {
                MarkPartial(charge, assignment.Note);
                AddIssue(output, "ICS liability assignment", input.Id, assignment.Note, purpose: IcsIssuePurpose.ActionRequired);
            }
            if (!liabilityValuation.BaseModelComplete || !liabilityValuation.StressModelComplete || !liabilityValuation.BaseAvailable)
            {
                MarkPartial(charge, liabilityValuation.Note);
                AddIssue(output, "ICS liability valuation basis", input.Id, liabilityValuation.Note, "LIABILITY_MODEL_COVERAGE",
                    "The supplied liability model does not give a complete ICS valuation.", IcsIssuePurpose.CoverageDetail);
            }
            else charge.CoverageNote = Append(charge.CoverageNote,
                "Gross expected cashflow projection is calculated for the stated assumptions.");
            // With a positive share the losses are already net. Without one, a projected liability
            // whose terms show a ceded share or a treaty other than "None" leaves currency, NDSR
            // and interest Partial, because the recoverables are not revalued.
            if (reinsuranceShare > 0)
                charge.CoverageNote = Append(charge.CoverageNote,
                    $"Reinsurers' share {reinsuranceShare:P0} of the current estimate: a reinsurance asset revalued with it, so the interest, spread and currency exposures are net of it.");
            else if (liabilityValuation.ProjectionAudit.Count > 0 && (input.InsuranceTerms.CededShare != 0 ||
                     !string.IsNullOrWhiteSpace(input.InsuranceTerms.ReinsuranceTreatyType) && !input.InsuranceTerms.ReinsuranceTreatyType.Equals("None", StringComparison.OrdinalIgnoreCase)))
            {
                currencyComplete = ndsrComplete = interestComplete = false;
                var recoverableMessage = "Common CE/Interest/NDSR values are gross. Ceded recoverables are separate assets; their linked scenario valuation is not supplied by this component projection.";
                MarkPartial(charge, recoverableMessage);
                AddIssue(output, "ICS reinsurance valuation", input.Id, recoverableMessage, "REINSURANCE_MODEL_COVERAGE",
                    "Linked reinsurance recoverables are not projected by this liability model.", IcsIssuePurpose.CoverageDetail);
            }
            // A Partial current estimate lowers currency because the currency pass uses this
            // estimate as the liability position.
            if (charge.CurrentEstimateStatus != IcsCalculationStatus.Complete)
                currencyComplete = false;
            if (charge.InterestCalculationStatus != IcsCalculationStatus.Complete)
                interestComplete = false;
            if (charge.NdsrCalculationStatus != IcsCalculationStatus.Complete)
                ndsrComplete = false;
            if (!liabilityValuation.BaseAvailable)
            {
                interestComplete = ndsrComplete = false;
                MarkPartial(charge, assignment.CanValue
                    ? $"ICS current estimate is unavailable: {liabilityValuation.Note} The input BEL is shown for reference only."
                    : "Unresolved assignment: no ICS current estimate is available; the input BEL is shown for reference only.");
                AddIssue(output, "ICS current estimate", input.Id, $"{input.Name}: an ICS Valuation curve and cash-flow schedule are required for the ICS revaluation.", purpose: IcsIssuePurpose.ActionRequired);
            }
            // For a liability a rise in value is a loss, so the loss is stressed minus base, times
            // the net factor. Base 1,000, up value 1,050 and net 0.7 give a signed up loss of 35.
            if (liabilityValuation.InterestAvailable)
            {
                var loss = (liabilityValuation.MeanReversionValue - liabilityValuation.BaseValue) * netToHolder;
                var up = (liabilityValuation.InterestUpValue - liabilityValuation.BaseValue) * netToHolder;
                var down = (liabilityValuation.InterestDownValue - liabilityValuation.BaseValue) * netToHolder;
                charge.MeanReversionValue = liabilityValuation.MeanReversionValue;
                charge.InterestUpValue = liabilityValuation.InterestUpValue;
                charge.InterestDownValue = liabilityValuation.InterestDownValue;
                charge.SignedInterestMeanReversionLoss = loss;
                charge.SignedInterestUpLoss = up;
                charge.SignedInterestDownLoss = down;
                AddInterestLoss(interestLossByCurrency, input.Currency, loss, up, down);
                charge.InterestMeanReversionLoss = Math.Max(0d, loss);
                charge.InterestUpLoss = Math.Max(0d, up);
                charge.InterestDownLoss = Math.Max(0d, down);
                charge.InterestRateCharge = Math.Max(charge.InterestMeanReversionLoss, Math.Max(charge.InterestUpLoss, charge.InterestDownLoss));
            }
            else
            {
                interestComplete = false;
                MarkPartial(charge, liabilityValuation.BaseAvailable
                    ? "Missing/invalid ICS Valuation or interest mean-reversion/up/down curve for " + assignment.CurveKey + "."
                    : "Interest values are unavailable because the Base projection could not be valued.");
                AddIssue(output, "Interest rate risk", input.Id, $"{input.Name}: complete ICS interest curves are required for cash-flow revaluation.", purpose: IcsIssuePurpose.ActionRequired);
            }
            // NDSR losses are signed and added unfloored to the portfolio sums; the item charge is
            // the larger of the floored up and down losses.
            if (liabilityValuation.NdsrAvailable)
            {
                var signedUp = (liabilityValuation.NdsrUpValue - liabilityValuation.BaseValue) * netToHolder;
                var signedDown = (liabilityValuation.NdsrDownValue - liabilityValuation.BaseValue) * netToHolder;
                charge.NdsrUpValue = liabilityValuation.NdsrUpValue;
                charge.NdsrDownValue = liabilityValuation.NdsrDownValue;
                ndsrUp += signedUp;
                ndsrDown += signedDown;
                charge.NdsrUpLoss = Math.Max(0, signedUp);
                charge.NdsrDownLoss = Math.Max(0, signedDown);
                charge.NdsrCharge = Math.Max(charge.NdsrUpLoss, charge.NdsrDownLoss);
            }
            else
            {
                ndsrComplete = false;
                MarkPartial(charge, liabilityValuation.BaseAvailable
                    ? "NDSR up/down liability curves are unavailable for " + assignment.CurveKey + "."
                    : "NDSR values are unavailable because the Base projection could not be valued.");
                AddIssue(output, "NDSR", input.Id, $"{input.Name}: NDSR liability revaluation requires bucket-qualified curves.", purpose: IcsIssuePurpose.ActionRequired);
            }
            // Ungoverned curves only add a note here; their effect on status comes from the
            // governed flags used in the three statuses above.
            if (liabilityValuation.BaseAvailable || liabilityValuation.InterestAvailable || liabilityValuation.NdsrAvailable)
            {
                if (!liabilityValuation.CurvesGoverned)
                    MarkPartial(charge, $"One or more used curves for {assignment.CurveKey} lacks valid source/reporting-date provenance or runoff coverage; no portfolio-set substitution was made.");
            }
            // Audit values are net of reinsurance, and the recognised losses equal the signed
            // ones, the same values added to the portfolio NDSR sums.
            charge.NdsrAudit = new IcsNdsrAuditRow
            {
                ItemType = "Liability",
                ItemId = input.Id,
                Name = input.Name,
                Currency = input.Currency,
                Scope = assignment.CurveKey + (assignment.IsLegacy ? " (unconfirmed)" : ""),
                PricingMethod = $"{liabilityValuation.Method}; supplied L2-219 bucket curves",
                BaseValue = liabilityValuation.BaseValue * netToHolder,
                ModelBaseValue = liabilityValuation.BaseValue * netToHolder,
                UpValue = liabilityValuation.NdsrAvailable ? liabilityValuation.NdsrUpValue * netToHolder : null,
                DownValue = liabilityValuation.NdsrAvailable ? liabilityValuation.NdsrDownValue * netToHolder : null,
                SignedUpLoss = liabilityValuation.NdsrAvailable ? (liabilityValuation.NdsrUpValue - liabilityValuation.BaseValue) * netToHolder : null,
                SignedDownLoss = liabilityValuation.NdsrAvailable ? (liabilityValuation.NdsrDownValue - liabilityValuation.BaseValue) * netToHolder : null,
                RecognisedUpLoss = liabilityValuation.NdsrAvailable ? (liabilityValuation.NdsrUpValue - liabilityValuation.BaseValue) * netToHolder : null,
                RecognisedDownLoss = liabilityValuation.NdsrAvailable ? (liabilityValuation.NdsrDownValue - liabilityValuation.BaseValue) * netToHolder : null,
                Status = charge.NdsrCalculationStatus,
                Source = $"{assignment.Source}; {assignment.CurveKey}; ICS Valuation / NdsrUp / NdsrDown curves" + (reinsuranceShare > 0 ? $"; net of the reinsurers' share ({reinsuranceShare:P0})" : string.Empty),
                Note = "Liability loss = stressed PV - Base PV; MOCE is held constant. Supplied curves must be constructed by stressing the spread-adjustment inputs and rerunning L2-219 bucket methodology, not by multiplying the final adjustment. " + $"Assignment: {assignment.AssignmentKey}; evidence: {assignment.EvidenceReference}. " + charge.CoverageNote
            };
            output.NdsrAudit.Add(charge.NdsrAudit);
        }
        // ToDictionary throws ArgumentException on two derivatives with the same Id ignoring case.
        // A valued derivative without a matching input still gets a charge row, but takes the
        // unavailable-interest branch and gets no NDSR audit.
        var derivativeById = run.Derivatives.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var valued in valuation.Derivatives)
        {
            var charge = new IcsDerivativeChargeResult
            {
                DerivativeId = valued.Id,
                DerivativeName = valued.Name,
                BaseValue = valued.BaseValue,
                CoverageStatus = IcsCalculationStatus.Complete
            };
            output.Derivatives.Add(charge);
            // An equity-sensitive derivative always lowers the equity component, even when an
            // option volatility loss can be priced; that loss goes to the volatility total only.
            if (derivativeById.TryGetValue(valued.Id, out var input) && input.BroaderTerms.UnderlyingRiskType.Equals("Equity / equity index", StringComparison.OrdinalIgnoreCase))
            {
                equityComplete = false;
                MarkPartial(charge, "Equity-sensitive derivative requires a supplied ICS Market/Equity total; its equity risk is not set to zero.");
                AddIssue(output, "Equity risk", valued.Id, $"{valued.Name}: the app does not revalue equity-sensitive derivatives item by item for equity risk.", "DERIVATIVE_EQUITY_COVERAGE",
                    "Equity revaluation is not supported for these derivative contracts.", IcsIssuePurpose.CoverageDetail);
                if (IcsEquityVolatility.TryOptionLoss(run, input!, curves, out var optionVolatility))
                {
                    charge.EquityVolatilityCharge = optionVolatility.Loss;
                    charge.EquityCharge = charge.EquityLevelCharge + optionVolatility.Loss;
                    structuredBackingEquityCharge += optionVolatility.Loss;
                    charge.CoverageNote = Append(charge.CoverageNote, optionVolatility.Note);
                }
            }
            // For a derivative held as an asset, the loss is base minus stressed value, the
            // opposite sign to liabilities. The portfolio receives the per-currency scenario
            // losses, not the single-currency totals computed here.
            if (derivativeById.TryGetValue(valued.Id, out var derivativeForInterest) && IcsDerivativeInterestValuation.IsSupported(derivativeForInterest))
            {
                var result = IcsDerivativeInterestValuation.Calculate(run, derivativeForInterest, curves, valued.BaseValue, valuation);
                charge.InterestAudit = result;
                if (result.Available)
                {
                    var mean = result.BaseValue - result.MeanReversionValue;
                    var up = result.BaseValue - result.InterestUpValue;
                    var down = result.BaseValue - result.InterestDownValue;
                    foreach (var scenario in result.CurrencyScenarios)
                        AddInterestLoss(interestLossByCurrency, scenario.Currency, scenario.SignedMeanLoss, scenario.SignedUpLoss, scenario.SignedDownLoss);
                    charge.InterestMeanReversionLoss = Math.Max(0d, mean);
                    charge.InterestUpLoss = Math.Max(0d, up);
                    charge.InterestDownLoss = Math.Max(0d, down);
                    charge.InterestRateCharge = Math.Max(charge.InterestMeanReversionLoss, Math.Max(charge.InterestUpLoss, charge.InterestDownLoss));
                    charge.CoverageNote = Append(charge.CoverageNote, result.Note);
                    // An available but incomplete result sets the status directly; its note was
                    // already appended just above.
                    if (result.Status != IcsCalculationStatus.Complete)
                    {
                        interestComplete = false;
                        charge.CoverageStatus = IcsCalculationStatus.Partial;
                        if (result.BusinessIssues.Count > 0) output.CoverageIssues.AddRange(result.BusinessIssues);
                        else AddIssue(output, "Interest rate risk", valued.Id, $"{valued.Name}: {result.Note}", purpose: IcsIssuePurpose.ActionRequired);
                    }
                }
                else
                {
                    interestComplete = false;
                    MarkPartial(charge, result.Note);
                    if (result.BusinessIssues.Count > 0) output.CoverageIssues.AddRange(result.BusinessIssues);
                    else AddIssue(output, "Interest rate risk", valued.Id, $"{valued.Name}: {result.Note}", purpose: IcsIssuePurpose.ActionRequired);
                }
            }
            else
            {
                interestComplete = false;
                MarkPartial(charge, "Interest calculation unavailable for this contract; Currency and NDSR assessments are separate. Unavailable is not zero risk.");
                AddIssue(output, "Interest rate risk", valued.Id, $"{valued.Name}: ICS interest revaluation is not available for {valued.DerivativeType} derivatives.", purpose: IcsIssuePurpose.ActionRequired);
            }
            // Derivative NDSR follows the asset rule: signed recognised losses go into the
            // portfolio sums and floored ones onto the row.
            if (derivativeById.TryGetValue(valued.Id, out var derivativeForNdsr))
            {
                var audit = ndsr.Derivative(derivativeForNdsr, valued);
                charge.NdsrAudit = audit;
                output.NdsrAudit.Add(audit);
                if (audit.Available)
                {
                    ndsrUp += audit.RecognisedUpLoss ?? 0;
                    ndsrDown += audit.RecognisedDownLoss ?? 0;
                    charge.NdsrUpLoss = Math.Max(0, audit.RecognisedUpLoss ?? 0);
                    charge.NdsrDownLoss = Math.Max(0, audit.RecognisedDownLoss ?? 0);
                    charge.NdsrCharge = audit.DiagnosticCharge;
                }
                if (audit.Status != IcsCalculationStatus.Complete)
                {
                    ndsrComplete = false;
                    MarkPartial(charge, audit.Note);
                    AddNdsrIssues(output, valued.Id, valued.Name, audit);
                }
            }
        }
        // ToDictionary throws ArgumentException on duplicate SFT Ids ignoring case.
        var sftById = run.SecuritiesFinancingTransactions.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var valued in valuation.SecuritiesFinancingTransactions)
        {
            // Every SFT starts Partial because collateral, credit and concentration are not
            // calculated here; the interest step below can add figures but never makes the row
            // Complete.
            var charge = new IcsSftChargeResult
            {
                TransactionId = valued.Id,
                TransactionName = valued.Name,
                BaseValue = valued.BaseValue,
                CoverageStatus = IcsCalculationStatus.Partial,
                CoverageNote = "ICS interest is approximated from the remaining term; credit, collateral and concentration need a separately supplied calculation."
            };
            output.SecuritiesFinancingTransactions.Add(charge);
            if (sftById.TryGetValue(valued.Id, out var input))
            {
                // Term in years to expected maturity, floored at one day: 730.5 days gives 2.0
                // years, and a past maturity gives 1/365.25.
                var duration = Math.Max(1d / 365.25d, (valued.ExpectedMaturityDate.Date - run.ValuationDate.Date).TotalDays / 365.25d);
                if (TryRiskFreeInterestDeltas(curves, input.Currency, duration, IcsLiabilityBucket.General, out var mean, out var up, out var down, out var compatibilityFallback))
                {
                    // Duration approximation: signed loss equals base value times duration times
                    // rate change. 1,000,000 over 2 years with an up delta of 0.01 gives a signed
                    // up loss of 20,000.
                    var signedMean = valued.BaseValue * duration * mean;
                    var signedUp = valued.BaseValue * duration * up;
                    var signedDown = valued.BaseValue * duration * down;
                    charge.InterestAvailable = true;
                    charge.InterestDurationYears = duration;
                    charge.MeanRateDelta = mean;
                    charge.UpRateDelta = up;
                    charge.DownRateDelta = down;
                    charge.SignedMeanLoss = signedMean;
                    charge.SignedUpLoss = signedUp;
                    charge.SignedDownLoss = signedDown;
                    AddInterestLoss(interestLossByCurrency, input.Currency, signedMean, signedUp, signedDown);
                    charge.InterestMeanReversionLoss = Math.Max(0d, signedMean);
                    charge.InterestUpLoss = Math.Max(0d, signedUp);
                    charge.InterestDownLoss = Math.Max(0d, signedDown);
                    charge.InterestRateCharge = Math.Max(charge.InterestMeanReversionLoss, Math.Max(charge.InterestUpLoss, charge.InterestDownLoss));
                    if (compatibilityFallback)
                        MarkPartial(charge, "The pure risk-free stress curves are missing, so the adjusted Interest* curves are used (an approximation). Re-export pure-RFR MR/LU/LD curves from ICS Curve Tool 2.2+ for SFT interest capital.");
                    if (!RiskFreeInterestCurvesGoverned(curves, input.Currency, IcsLiabilityBucket.General, compatibilityFallback))
                        MarkPartial(charge, "One or more ICS interest curves lacks source/as-of-date provenance.");
                }
            }
            // Runs for every SFT, with or without interest figures, so any SFT in the run keeps
            // the interest component Partial and adds one coverage issue.
            interestComplete = false;
            AddIssue(output, "Market risk", valued.Id, $"{valued.Name}: the ICS collateral and concentration treatment of the SFT needs separately supplied inputs.", "SFT_MARKET_COVERAGE",
                "Securities-financing market risk requires a separate calculation.", IcsIssuePurpose.CoverageDetail);
        }
        // Each currency contributes one signed loss per scenario. The K-ICS route also takes the
        // basis twist risk; the ICS route aggregates the three scenario lists alone.
        var interestScenarioLosses = interestLossByCurrency.Values.ToList();
        output.InterestRateRisk = basis.Structure == IcsBasisStructure.Kics
            ? IcsBasis.KicsInterestRate(
                interestScenarioLosses.Select(x => x.MeanReversion).ToList(),
                interestScenarioLosses.Select(x => x.LevelUp).ToList(),
                interestScenarioLosses.Select(x => x.LevelDown).ToList(),
                basis.InterestTwistRisk)
            : IcsAggregationCalculator.InterestRate(
                interestScenarioLosses.Select(x => x.MeanReversion).ToList(),
                interestScenarioLosses.Select(x => x.LevelUp).ToList(),
                interestScenarioLosses.Select(x => x.LevelDown).ToList());
        // Both transitional shares multiply: 0.8 and 0.9 leave 72% of the aggregated interest
        // risk.
        output.InterestRateRisk *= basis.EquityInterestShare * basis.InterestRateShare;
        if (!double.IsFinite(ndsrUp) || !double.IsFinite(ndsrDown))
            throw new InvalidOperationException("NDSR portfolio NAV loss aggregation is non-finite; review exposure sizes and pricing inputs.");
        output.NdsrSignedUpLoss = ndsrUp;
        output.NdsrSignedDownLoss = ndsrDown;
        // Not calculated when no audit rows were produced at all; otherwise it follows the NDSR
        // flag built up in the item passes.
        output.NdsrCalculationStatus = output.NdsrAudit.Count == 0 ? IcsCalculationStatus.NotCalculated : ndsrComplete ? IcsCalculationStatus.Complete : IcsCalculationStatus.Partial;
        // Floors apply to the portfolio sums, so a net gain in a direction gives zero risk; the
        // transitional share is applied after the floor.
        output.NdsrUpRisk = Math.Max(0, ndsrUp);
        output.NdsrDownRisk = Math.Max(0, ndsrDown);
        output.NdsrUpRisk *= basis.NdsrShare;
        output.NdsrDownRisk *= basis.NdsrShare;
        // The audit rows and the portfolio signed losses stay on the output; only the charged
        // amounts and the per-item charges are cleared, and NDSR issues are reworded as reference
        // notes.
        if (!basis.IncludeNdsr)
        {
            // The basis has no non-default spread risk; the audit stays on
            // record for reference and says it did not count.
            output.NdsrUpRisk = 0;
            output.NdsrDownRisk = 0;
            ndsrComplete = true;
            foreach (var charge in output.Assets) charge.NdsrCharge = 0;
            foreach (var charge in output.Liabilities) charge.NdsrCharge = 0;
            foreach (var charge in output.Derivatives) charge.NdsrCharge = 0;
            foreach (var issue in output.CoverageIssues.Where(i => i.Area == "NDSR"))
            {
                issue.Purpose = IcsIssuePurpose.ModelNote;
                issue.Severity = "Info";
                issue.Message = $"Not part of {basis.Name} (no non-default spread risk); for reference only: " + issue.Message;
            }
        }
        var developedLevel = developedEquityExposure;
        var emergingLevel = emergingListedExposure;
        // With a coefficient of 2 this is the square root of (a + b) squared, i.e. a + b for
        // non-negative inputs: 30 and 40 give 70.
        var developedWithInfrastructure = Math.Sqrt(Math.Max(0, developedLevel * developedLevel + infrastructureEquityExposure * infrastructureEquityExposure + 2 * developedLevel * infrastructureEquityExposure));
        // The emerging cross term uses 1.5 instead of 2: 30 and 40 give √(900 + 1600 + 1800) ≈
        // 65.6.
        var emergingWithInfrastructure = Math.Sqrt(Math.Max(0, emergingLevel * emergingLevel + emergingInfrastructureExposure * emergingInfrastructureExposure + 1.5 * emergingLevel * emergingInfrastructureExposure));
        var hybrid = hybridDebtExposure;
        var other = otherEquityExposure;
        var equitySegments = new[] { Math.Max(0, developedWithInfrastructure), Math.Max(0, emergingWithInfrastructure), Math.Max(0, hybrid), Math.Max(0, other) };
        // K-ICS aggregates five raw buckets, with the two infrastructure amounts pooled; the ICS
        // route uses the four combined segments with the calibration correlation matrix.
        var aggregatedLevel = basis.Structure == IcsBasisStructure.Kics
            ? KicsEquityLevel(developedLevel, emergingLevel, infrastructureEquityExposure + emergingInfrastructureExposure, hybrid, other)
            : IcsCalculationMath.Aggregate(equitySegments, IcsCalibration2024.EquityCorrelation);
        // The reported segment amounts are the ICS combinations on either basis, even when the
        // K-ICS route produced aggregatedLevel.
        output.EquityDevelopedLevelRisk = equitySegments[0];
        output.EquityEmergingLevelRisk = equitySegments[1];
        output.EquityHybridLevelRisk = equitySegments[2];
        output.EquityOtherLevelRisk = equitySegments[3];
        // Volatility is added to the diversified level figure without correlation, and the
        // transitional equity-and-interest share then scales both.
        output.EquityVolatilityRisk = Math.Max(0, structuredBackingEquityCharge);
        output.EquityRisk = Math.Max(0, aggregatedLevel) + output.EquityVolatilityRisk;
        output.EquityRisk *= basis.EquityInterestShare;
        // A governed Market/Equity total replaces the equity result after scaling and sets the
        // equity component Complete regardless of earlier item issues. An ungoverned total is
        // ignored apart from an issue, and the calculated figure stays.
        var equityOverride = IcsGovernedInputs.SubModule(run, "Market", "Equity");
        var hasGovernedMarketOverride = false;
        if (equityOverride is not null)
        {
            if (IcsGovernedInputs.IsGoverned(equityOverride))
            {
                output.EquityRisk = IcsGovernedInputs.SafeAmount(equityOverride.Amount);
                equityComplete = hasGovernedMarketOverride = true;
            }
            else
            {
                equityComplete = false;
                AddIssue(output, "Equity risk", string.Empty, string.IsNullOrWhiteSpace(equityOverride.Note) ? "Market/Equity override must be complete, sourced, finite and non-negative." : equityOverride.Note, purpose: IcsIssuePurpose.ActionRequired);
            }
        }
        // Real-estate risk is the plain sum of asset property charges, with no diversification,
        // floored at zero.
        output.RealEstateRisk = Math.Max(0, realEstateStressExposure);
        // The currency pass reads the finished asset and liability rows, so it must run after the
        // item passes; it can only lower currencyComplete.
        output.CurrencyRisk = CalculateCurrency(run, valuation, output, ref currencyComplete);
        // Concentration is zero here and marked Not calculated; ApplyConcentration fills it in and
        // re-aggregates, while the module status below does not wait for it.
        var concentrationExpectedBeforeIntegration = true;
        output.ConcentrationRisk = 0;
        output.ComponentStatuses = new Dictionary<string, IcsCalculationStatus>(StringComparer.OrdinalIgnoreCase)
        {
            ["InterestRate"] = interestComplete ? IcsCalculationStatus.Complete : IcsCalculationStatus.Partial,
            ["NdsrUp"] = ndsrComplete ? IcsCalculationStatus.Complete : IcsCalculationStatus.Partial,
            ["NdsrDown"] = ndsrComplete ? IcsCalculationStatus.Complete : IcsCalculationStatus.Partial,
            ["Equity"] = equityComplete ? IcsCalculationStatus.Complete : IcsCalculationStatus.Partial,
            ["RealEstate"] = realEstateComplete ? IcsCalculationStatus.Complete : IcsCalculationStatus.Partial,
            ["Currency"] = currencyComplete ? IcsCalculationStatus.Complete : IcsCalculationStatus.Partial,
            ["Concentration"] = IcsCalculationStatus.NotCalculated
        };
        // The two vectors share a fixed seven-slot order, with NDSR up in one and NDSR down in the
        // other and a zero in the unused slot. ApplyConcentration builds the same arrays, so both
        // must change together with MarketAggregate.
        var upStress = new[] { output.InterestRateRisk, output.NdsrUpRisk, 0d, output.EquityRisk, output.RealEstateRisk, output.CurrencyRisk, output.ConcentrationRisk };
        var downStress = new[] { output.InterestRateRisk, 0d, output.NdsrDownRisk, output.EquityRisk, output.RealEstateRisk, output.CurrencyRisk, output.ConcentrationRisk };
        var upTotal = basis.MarketAggregate(upStress);
        var downTotal = basis.MarketAggregate(downStress);
        output.Module.Amount = Math.Max(upTotal, downTotal);
        // Complete needs every native flag, with NDSR ignored when the basis excludes it.
        // Otherwise the module is Partial when any item was valued, and Not calculated for an
        // empty package.
        output.Module.Status = interestComplete && (ndsrComplete || !basis.IncludeNdsr) && equityComplete && realEstateComplete && currencyComplete && concentrationExpectedBeforeIntegration
            ? IcsCalculationStatus.Complete
            : (valuation.Assets.Count + valuation.Liabilities.Count + valuation.Derivatives.Count + valuation.SecuritiesFinancingTransactions.Count) > 0 ? IcsCalculationStatus.Partial : IcsCalculationStatus.NotCalculated;
        output.Module.Method = basis.Structure == IcsBasisStructure.Kics
            ? "Korea K-ICS: interest rate mean reversion + √(level² + twist²) on the K-ICS curves; equity at the K-ICS stresses (infrastructure 20%, no dampener) with 0.75 between types; no non-default spread risk; the K-ICS market correlation; asset concentration attached after credit"
            : "Adopted ICS stresses and Table 16 covariance; exact L2-206–L2-208 interest tail with L2-209 asset repricing; L2-218 full NDSR instrument repricing; L2-221–L2-228 equity module; concentration is attached after credit via L2-237–L2-244";
        output.Module.Source = "IAIS Insurance Capital Standard — Level 1 and Level 2 texts (December 2024)";
        // The binding-direction wording compares the totals before any concentration is added;
        // ApplyConcentration appends to this note rather than rewriting it.
        output.Module.Note = (basis.IncludeNdsr ? upTotal >= downTotal ? "NDSR up is the binding market aggregation. " : "NDSR down is the binding market aggregation. " : "No non-default spread risk on this basis (one market aggregation). ")
            + (basis.EquityInterestShare < 1 ? $"Transitional measures TER/TIRR: {basis.EquityInterestShare:P0} of the equity and interest rate risk is recognised. " : string.Empty)
            + (basis.InterestRateShare < 1 ? $"Interest rate transitional measure: {basis.InterestRateShare:P1} of the interest rate risk is recognised. " : string.Empty)
            + (basis.NdsrShare < 1 ? $"Emerging-risk transitional measure: {basis.NdsrShare:P1} of the non-default spread risk is recognised. " : string.Empty)
            + (basis.TaiwanEquity ? $"Taiwan listed equity is developed (35%{(basis.EquityRealEstatePhaseIn < 1 ? $", phased in at {basis.EquityRealEstatePhaseIn:P1}" : string.Empty)}); real estate {basis.RealEstateStress:0.##%}. " : string.Empty)
            + (basis.InterestTwistRisk > 0 ? $"Interest rate risk includes the supplied twist risk {basis.InterestTwistRisk:N2}. " : string.Empty)
            + $"Equity level scenarios: developed {output.EquityDevelopedLevelRisk:N2}, emerging {output.EquityEmergingLevelRisk:N2}, hybrid/preference {output.EquityHybridLevelRisk:N2}, other {output.EquityOtherLevelRisk:N2}; volatility {output.EquityVolatilityRisk:N2}."
            + (hasGovernedMarketOverride ? " A supplied Market/Equity total replaced the item-level equity aggregation." : string.Empty);
        output.Module.Components.AddRange(
        [
            Component("Interest", "Interest rate", output.InterestRateRisk),
            Component("NdsrUp", "NDSR up", output.NdsrUpRisk),
            Component("NdsrDown", "NDSR down", output.NdsrDownRisk),
            Component("Equity", "Equity", output.EquityRisk),
            Component("RealEstate", "Real estate", output.RealEstateRisk),
            Component("Currency", "Currency", output.CurrencyRisk),
            Component("Concentration", "Asset concentration", output.ConcentrationRisk)
        ]);
        // The NDSR components carry their amounts whatever the basis; only the note says whether
        // they count.
        foreach (var component in output.Module.Components.Where(x => x.Key is "NdsrUp" or "NdsrDown"))
            component.Note = basis.IncludeNdsr
                ? $"NDSR calculation {StatusText(output.NdsrCalculationStatus)}. Common-direction signed asset/derivative and liability NAV losses are summed before flooring; no item-level sum of maxima. See ICS NDSR Audit. Management actions are not inferred."
                : $"Not part of {basis.Name}: non-default spread risk is not charged; the NDSR revaluation in the audit is for reference only.";
        // The "Interest" component key is stored as "InterestRate" in the status map, so it is
        // translated before the lookup.
        foreach (var component in output.Module.Components)
            component.Status = output.ComponentStatus(component.Key == "Interest" ? "InterestRate" : component.Key);
        // Coverage rows record the natively calculated component statuses;
        // ApplyConcentration later updates the Concentration row.
        foreach (var pair in output.ComponentStatuses)
            output.MarketCoverage.Add(new IcsMarketCoverageRow
            {
                Component = pair.Key,
                NativeStatus = pair.Value,
                Scope = "Calculated portfolio component (before any supplied module total)",
                Note = "An unrelated component's Partial status is not propagated here. Asset calculation and portfolio liability/action scope are separate; use the component audit."
            });
        return output;
    }

    /// <summary>
    /// Adds the separately computed concentration charge and recomputes the module amount with the
    /// same vectors as Calculate. When basis is omitted, IcsBasis.Ics is used, so a K-ICS run must
    /// pass its basis for the aggregation to match.
    /// </summary>
    public static void ApplyConcentration(IcsMarketRiskCalculation output, IcsConcentrationRiskCalculation concentration, IcsBasis? basis = null)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(concentration);
        basis ??= IcsBasis.Ics;
        output.ConcentrationRisk = concentration.Amount;
        output.ComponentStatuses["Concentration"] = concentration.Status;
        // Updates the coverage row Calculate created for Concentration rather than adding a second
        // one.
        var concentrationCoverage = output.MarketCoverage.FirstOrDefault(x => x.Component == "Concentration");
        if (concentrationCoverage is not null) concentrationCoverage.NativeStatus = concentration.Status;
        output.ConcentrationCounterparties = concentration.Counterparties;
        output.ConcentrationProperties = concentration.Properties;
        output.CoverageIssues.AddRange(concentration.CoverageIssues);
        var upStress = new[] { output.InterestRateRisk, output.NdsrUpRisk, 0d, output.EquityRisk, output.RealEstateRisk, output.CurrencyRisk, output.ConcentrationRisk };
        var downStress = new[] { output.InterestRateRisk, 0d, output.NdsrDownRisk, output.EquityRisk, output.RealEstateRisk, output.CurrencyRisk, output.ConcentrationRisk };
        var marketUp = basis.MarketAggregate(upStress);
        var marketDown = basis.MarketAggregate(downStress);
        output.Module.Amount = Math.Max(marketUp, marketDown);
        // An incomplete concentration can only lower the module status, and a Not calculated
        // module stays Not calculated; a Complete concentration never raises it.
        if (concentration.Status != IcsCalculationStatus.Complete)
            output.Module.Status = output.Module.Status == IcsCalculationStatus.NotCalculated ? IcsCalculationStatus.NotCalculated : IcsCalculationStatus.Partial;
        var component = output.Module.Components.FirstOrDefault(x => x.Key.Equals("Concentration", StringComparison.OrdinalIgnoreCase));
        if (component is not null)
        {
            component.Status = concentration.Status;
            // The exposure shown is the sum of net counterparty and property exposures, before any
            // threshold.
            component.Exposure = concentration.Counterparties.Sum(x => x.NetExposure) + concentration.Properties.Sum(x => x.NetExposure);
            component.Amount = concentration.Amount;
            component.Source = "IAIS Insurance Capital Standard — Level 1 and Level 2 texts (December 2024)";
            component.Note =
                (basis.Structure == IcsBasisStructure.Kics
                    ? $"K-ICS: counterparty concentration {concentration.NonRealEstateAmount:N2} (as the ICS — check against the FSS rules); real estate {concentration.RealEstateAmount:N2} (the larger of 20% of the excess of a single property over 6% and of all property over 25% of the investment assets). "
                    : string.Empty) +
                $"L2-238 other assets {concentration.NonRealEstateAmount:N2}; L2-244 real estate {concentration.RealEstateAmount:N2}; T={concentration.ExposureThreshold:N2}; groups above T={concentration.GroupsAboveThreshold}; K^eq(before div/MA)={concentration.TotalEquityChargeBeforeDiversification:N2}; K^cr(before div/MA)={concentration.TotalCreditChargeBeforeDiversification:N2}.";
        }
        // Each call appends another concentration sentence to the module note.
        output.Module.Note += $" Asset concentration: other assets {concentration.NonRealEstateAmount:N2}, real estate {concentration.RealEstateAmount:N2}; calculation {StatusText(concentration.Status)}.";
    }

    /// <summary>
    /// Floors the five buckets at zero and gives every distinct pair the single K-ICS equity
    /// correlation, with 1 on the diagonal, before the shared Aggregate routine combines them.
    /// </summary>
    internal static double KicsEquityLevel(double developedListed, double emergingListed, double infrastructure, double hybrid, double other)
    {
        var stresses = new[] { Math.Max(0, developedListed), Math.Max(0, emergingListed), Math.Max(0, infrastructure), Math.Max(0, hybrid), Math.Max(0, other) };
        var correlation = new double[stresses.Length, stresses.Length];
        for (var i = 0; i < stresses.Length; i++)
            for (var j = 0; j < stresses.Length; j++)
                correlation[i, j] = i == j ? 1 : IcsBasis.KicsEquityCorrelation;
        return IcsCalculationMath.Aggregate(stresses, correlation);
    }

    /// <summary>
    /// Nets positions per foreign currency across assets, liabilities, other liabilities,
    /// derivatives and SFTs, and sets each item's own gross currency charge on the way. Long and
    /// short positions are stressed and aggregated separately, and the larger result is the
    /// currency risk.
    /// </summary>
    private static double CalculateCurrency(RunModel run, CalculationPackage valuation, IcsMarketRiskCalculation output, ref bool complete)
    {
        var positions = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var localComplete = true;
        var ungovernedCurrencies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var blankCurrencyAmount = 0d;
        // Every lookup of an ungoverned stress clears the local flag and records the currency
        // once, for the issues raised after all positions are built.
        double CurrencyStressFor(string currency)
        {
            var stress = CurrencyStress(run, currency);
            if (!stress.Governed) { localComplete = false; ungovernedCurrencies.Add(currency); }
            return stress.Stress;
        }
        // Reporting-currency amounts are dropped because they carry no currency risk;
        // blank-currency amounts are summed as absolute values only to size the issue below.
        void AddPosition(string currency, double amount)
        {
            // A blank currency is surfaced rather than dropped silently: the
            // amount is counted nowhere and the calculation is incomplete
            // until the currency is entered.
            if (string.IsNullOrWhiteSpace(currency))
            {
                if (double.IsFinite(amount))
                    blankCurrencyAmount += Math.Abs(amount);
                return;
            }
            if (currency.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase)) return;
            positions[currency] = positions.GetValueOrDefault(currency) + amount;
        }
        // An asset with look-through exposures contributes one position per
        // underlying currency.
        var assetCharges = output.Assets.ToDictionary(x => x.AssetId, StringComparer.OrdinalIgnoreCase);
        foreach (var valuedAsset in valuation.Assets)
        {
            // For look-through assets the fund's own currency is ignored; each underlying exposure
            // becomes a position in its currency, and the item charge accumulates gross over the
            // rows.
            if (assetCharges.TryGetValue(valuedAsset.Id, out var assetCharge) && assetCharge.LookThroughCharges.Count > 0)
            {
                foreach (var row in assetCharge.LookThroughCharges)
                {
                    AddPosition(row.Currency, row.Exposure);
                    if (!row.Currency.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase))
                        assetCharge.CurrencyCharge += Math.Abs(row.Exposure) * CurrencyStressFor(row.Currency);
                    // The set also holds currencies flagged by earlier items, so a fund is marked
                    // Partial whenever any of its currencies lacks a governed stress.
                    if (ungovernedCurrencies.Contains(row.Currency))
                    {
                        assetCharge.CurrencyCalculationStatus = IcsCalculationStatus.Partial;
                        assetCharge.MarketCalculationStatus = IcsCalculationStatus.Partial;
                        MarkPartial(assetCharge, "Explicit ICS currency stress lacks source or a finite factor: " + row.Currency);
                    }
                }
                continue;
            }
            AddPosition(valuedAsset.Currency, valuedAsset.BaseValue);
            if (assetCharges.TryGetValue(valuedAsset.Id, out var charge) && !valuedAsset.Currency.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase))
            {
                charge.CurrencyCharge = Math.Abs(valuedAsset.BaseValue) * CurrencyStressFor(valuedAsset.Currency);
                if (ungovernedCurrencies.Contains(valuedAsset.Currency))
                {
                    charge.CurrencyCalculationStatus = charge.MarketCalculationStatus = IcsCalculationStatus.Partial;
                    MarkPartial(charge, "Explicit ICS currency stress lacks source or a finite factor.");
                }
            }
        }
        var liabilityCharges = output.Liabilities.ToDictionary(x => x.LiabilityId, StringComparer.OrdinalIgnoreCase);
        foreach (var valued in valuation.Liabilities)
        {
            // Uses the ICS current estimate when the liability has a charge row, otherwise the
            // input BEL, net of the reinsurers' share, and enters it as a negative position. 1,000
            // with share 0.3 gives -700.
            var estimate = (liabilityCharges.TryGetValue(valued.Id, out var liabilityCharge)
                               ? liabilityCharge.CurrentEstimate
                               : valued.BaseBel) * (1d - valued.ReinsuranceShare);
            AddPosition(valued.Currency, -estimate);
            if (liabilityCharge is not null && !valued.Currency.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase))
            {
                liabilityCharge.CurrencyCharge = Math.Abs(estimate) * CurrencyStressFor(valued.Currency);
                if (ungovernedCurrencies.Contains(valued.Currency))
                    MarkPartial(liabilityCharge, "Explicit ICS currency stress lacks source or a finite factor.");
            }
        }
        // Other liabilities are converted into the reporting currency by rate and then booked
        // under their own currency as negative positions; they get no item charge.
        foreach (var other in run.OtherLiabilities)
            AddPosition(other.Currency, -other.Amount * FxConverter.Rate(run, other.Currency, run.ReportingCurrency));
        var derivativeCharges = output.Derivatives.ToDictionary(x => x.DerivativeId, StringComparer.OrdinalIgnoreCase);
        // Derivatives contribute only through their listed currency exposures, so one contract can
        // add positions in several currencies.
        foreach (var valued in valuation.Derivatives)
        {
            var derivativeStress = 0d;
            foreach (var exposure in valued.CurrencyExposures)
            {
                AddPosition(exposure.Currency, exposure.BaseCurrencyExposure);
                if (!exposure.Currency.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase))
                    derivativeStress += Math.Abs(exposure.BaseCurrencyExposure) * CurrencyStressFor(exposure.Currency);
            }
            if (derivativeCharges.TryGetValue(valued.Id, out var derivativeCharge)) derivativeCharge.CurrencyCharge = derivativeStress;
        }
        var sftCharges = output.SecuritiesFinancingTransactions.ToDictionary(x => x.TransactionId, StringComparer.OrdinalIgnoreCase);
        foreach (var valued in valuation.SecuritiesFinancingTransactions)
        {
            AddPosition(valued.Currency, valued.BaseValue);
            if (sftCharges.TryGetValue(valued.Id, out var sftCharge) && !valued.Currency.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase))
                sftCharge.CurrencyCharge = Math.Abs(valued.BaseValue) * CurrencyStressFor(valued.Currency);
        }
        // Each net long or short position is converted to a loss with its currency stress: USD
        // +100 at 0.25 gives 25 in the up list, EUR -40 at 0.25 gives 10 in the down list.
        var up = positions.Where(x => x.Value > 0).Select(x => x.Value * CurrencyStressFor(x.Key)).ToList();
        var down = positions.Where(x => x.Value < 0).Select(x => -x.Value * CurrencyStressFor(x.Key)).ToList();
        foreach (var currency in ungovernedCurrencies)
            AddIssue(output, "Currency risk", currency, currency + ": explicit ICS currency stress lacks source provenance or a finite factor.", purpose: IcsIssuePurpose.ActionRequired);
        if (blankCurrencyAmount > 1e-9)
        {
            localComplete = false;
            AddIssue(output, "Currency risk", "Currency", $"Positions worth {blankCurrencyAmount:N0} have no currency and are excluded from the currency stress; enter their Currency.", purpose: IcsIssuePurpose.ActionRequired);
        }
        // The caller's flag is combined with the local result of the currency pass.
        complete = complete && localComplete;
        // The up and down lists are aggregated separately and the larger one is the charge.
        return Math.Max(AggregateCurrency(up), AggregateCurrency(down));
    }

    /// <summary>
    /// Squares plus every pairwise product once, which equals a correlation of 0.5 between
    /// currencies: 30 and 40 give √(900 + 1600 + 1200) ≈ 60.8. An empty list gives 0.
    /// </summary>
    private static double AggregateCurrency(List<double> losses)
    {
        var sum = losses.Sum(x => x * x);
        for (var i = 0; i < losses.Count; i++)
            for (var j = i + 1; j < losses.Count; j++)
                sum += losses[i] * losses[j];
        return Math.Sqrt(Math.Max(0, sum));
    }

    /// <summary>
    /// Matches rows whose reporting currency is blank or equal to the run's and whose foreign
    /// currency matches, ignoring case. Exactly one match with a finite non-negative stress is
    /// needed; otherwise 0.6 is returned as ungoverned. A blank-reporting row alongside an explicit
    /// one counts as two matches and also falls back.
    /// </summary>
    private static (double Stress, bool Governed) CurrencyStress(RunModel run, string foreignCurrency)
    {
        var matches = run.IcsCurrencyStresses.Where(x => (string.IsNullOrWhiteSpace(x.ReportingCurrency) || x.ReportingCurrency.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase))
            && x.ForeignCurrency.Equals(foreignCurrency, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count != 1) return (0.6, false);
        var row = matches[0];
        if (!double.IsFinite(row.Stress) || row.Stress < 0) return (0.6, false);
        // A valid factor is used even without Source, but it is then reported as ungoverned.
        return (row.Stress, !string.IsNullOrWhiteSpace(row.Source));
    }

    /// <summary>
    /// Prefers the pure risk-free family: each delta is its stressed rate minus the RFR rate, e.g.
    /// RFR 0.03 and up 0.04 give 0.01. Otherwise it uses the adjusted Interest curves against the
    /// Valuation curve, or RFR when Valuation is absent.
    /// </summary>
    private static bool TryRiskFreeInterestDeltas(IcsCurveSet curves, string currency, double tenor, IcsLiabilityBucket bucket, out double mean, out double up, out double down, out bool compatibilityFallback)
    {
        compatibilityFallback = false;
        if (curves.TryRate(currency, IcsCurveType.RFR, tenor, out var risk, bucket: bucket)
            && curves.TryRate(currency, IcsCurveType.RfrInterestMeanReversion, tenor, out var reversion, bucket: bucket)
            && curves.TryRate(currency, IcsCurveType.RfrInterestUp, tenor, out var levelUp, bucket: bucket)
            && curves.TryRate(currency, IcsCurveType.RfrInterestDown, tenor, out var levelDown, bucket: bucket))
        { mean = reversion - risk; up = levelUp - risk; down = levelDown - risk; return true; }
        // The fallback flag is set before the second attempt, so it is true even when that attempt
        // fails and false is returned with zero deltas.
        compatibilityFallback = true;
        if ((curves.TryRate(currency, IcsCurveType.Valuation, tenor, out var baseRate, bucket: bucket)
                || curves.TryRate(currency, IcsCurveType.RFR, tenor, out baseRate, bucket: bucket))
            && curves.TryRate(currency, IcsCurveType.InterestMeanReversion, tenor, out reversion, bucket: bucket)
            && curves.TryRate(currency, IcsCurveType.InterestUp, tenor, out levelUp, bucket: bucket)
            && curves.TryRate(currency, IcsCurveType.InterestDown, tenor, out levelDown, bucket: bucket))
        { mean = reversion - baseRate; up = levelUp - baseRate; down = levelDown - baseRate; return true; }
        mean = up = down = 0d; return false;
    }

    /// <summary>
    /// Checks governance on the same curve family that TryRiskFreeInterestDeltas used, as chosen by
    /// the fallback flag, so a priced SFT is not judged against curves it never read.
    /// </summary>
    private static bool RiskFreeInterestCurvesGoverned(IcsCurveSet curves, string currency, IcsLiabilityBucket bucket, bool compatibilityFallback)
        => compatibilityFallback
            ? (curves.HasGovernedCurve(currency, IcsCurveType.RFR, bucket)
                || curves.HasGovernedCurve(currency, IcsCurveType.Valuation, bucket))
              && curves.HasGovernedCurve(currency, IcsCurveType.InterestMeanReversion, bucket)
              && curves.HasGovernedCurve(currency, IcsCurveType.InterestUp, bucket)
              && curves.HasGovernedCurve(currency, IcsCurveType.InterestDown, bucket)
            : curves.HasGovernedCurve(currency, IcsCurveType.RFR, bucket)
              && curves.HasGovernedCurve(currency, IcsCurveType.RfrInterestMeanReversion, bucket)
              && curves.HasGovernedCurve(currency, IcsCurveType.RfrInterestUp, bucket)
              && curves.HasGovernedCurve(currency, IcsCurveType.RfrInterestDown, bucket);

    /// <summary>
    /// Uses the PV-weighted duration when it exceeds 1e-12; otherwise half the projection term, so
    /// a 20-year term gives 10 years. The result is never negative.
    /// </summary>
    private static double LiabilityDuration(LiabilityInput input, LiabilityResult result)
        => Math.Max(0d, result.PvWeightedDuration > 1e-12
            ? result.PvWeightedDuration
            : input.ProjectionTermYears * 0.5);

    /// <summary>
    /// Holds the signed mean-reversion, up and down losses for one currency; values can be negative
    /// when items gain.
    /// </summary>
    private sealed class InterestScenarioLosses
    {
        public double MeanReversion { get; set; }
        public double LevelUp { get; set; }
        public double LevelDown { get; set; }
    }

    /// <summary>
    /// Blank currencies go under "Unspecified" and others are trimmed and upper-cased, so " usd "
    /// and "USD" share a bucket. A NaN or infinite contribution adds zero, while the finite
    /// scenarios of the same item are still added.
    /// </summary>
    private static void AddInterestLoss(IDictionary<string, InterestScenarioLosses> byCurrency, string currency, double meanReversion, double levelUp, double levelDown)
    {
        var key = string.IsNullOrWhiteSpace(currency) ? "Unspecified" : currency.Trim().ToUpperInvariant();
        if (!byCurrency.TryGetValue(key, out var row))
        {
            row = new InterestScenarioLosses();
            byCurrency[key] = row;
        }
        row.MeanReversion += double.IsFinite(meanReversion) ? meanReversion : 0;
        row.LevelUp += double.IsFinite(levelUp) ? levelUp : 0;
        row.LevelDown += double.IsFinite(levelDown) ? levelDown : 0;
    }

    private static bool IsEquityNadEligible(string segment, bool includeInfrastructure) => IcsCalibration2024.IsNadEligible(segment, includeInfrastructure);

    /// <summary>
    /// Groups listed and infrastructure segments of one market into one scenario key so they share
    /// an NAD; any other segment returns an empty key and is not checked.
    /// </summary>
    private static string EquityScenarioKey(string segment)
    {
        if (segment.Equals("Developed listed", StringComparison.OrdinalIgnoreCase) || segment.Equals("Developed infrastructure", StringComparison.OrdinalIgnoreCase)) return "Developed";
        if (segment.Equals("Emerging listed", StringComparison.OrdinalIgnoreCase) || segment.Equals("Emerging infrastructure", StringComparison.OrdinalIgnoreCase)) return "Emerging";
        if (segment.Equals("Other", StringComparison.OrdinalIgnoreCase)) return "Other equity";
        return string.Empty;
    }

    private static IcsChargeComponentResult Component(string key, string label, double amount) => new()
    { Key = key, Label = label, Amount = amount, Source = "IAIS Insurance Capital Standard — Level 1 and Level 2 texts (December 2024)" };
    /// <summary>
    /// Without business issues a single NDSR issue is built from the audit note. Otherwise one
    /// issue is added per business issue, prefixed with the underlying record when it differs from
    /// the item id, and each message ends with the item's note.
    /// </summary>
    private static void AddNdsrIssues(IcsMarketRiskCalculation output, string id, string name, IcsNdsrAuditRow audit)
    {
        if (audit.BusinessIssues.Count == 0)
        {
            AddIssue(output, "NDSR", id, $"{name}: {audit.Note}", purpose: IcsIssuePurpose.ActionRequired);
            return;
        }
        foreach (var issue in audit.BusinessIssues)
            output.CoverageIssues.Add(new IcsCoverageIssue
            {
                Area = "NDSR",
                RecordId = id,
                Code = issue.Code,
                Purpose = issue.Purpose,
                Severity = issue.Severity,
                ShortMessage = issue.ShortMessage,
                Message = (issue.RecordId != id ? $"Underlying {issue.RecordId}: {issue.Message} " : "") + $"{name}: {audit.Note}",
                NativeScopes = IcsBusinessDiagnostics.Scopes("NDSR")
            });
    }
    /// <summary>
    /// Each issue takes its diagnostic scopes from its area name, so the area strings passed in
    /// decide where an issue is grouped.
    /// </summary>
    private static void AddIssue(IcsMarketRiskCalculation output, string area, string recordId, string message, string code = "", string shortMessage = "", IcsIssuePurpose purpose = IcsIssuePurpose.ActionRequired)
        => output.CoverageIssues.Add(new IcsCoverageIssue
        {
            Area = area,
            RecordId = recordId,
            Message = message,
            Code = code,
            ShortMessage = shortMessage,
            Purpose = purpose,
            NativeScopes = IcsBusinessDiagnostics.Scopes(area)
        });
    /// <summary>
    /// Joins notes with a single space; a blank current note is replaced rather than prefixed.
    /// </summary>
    private static string Append(string current, string note) => string.IsNullOrWhiteSpace(current) ? note : current + " " + note;
    /// <summary>
    /// Any status other than Complete or Partial reads as "not calculated".
    /// </summary>
    private static string StatusText(IcsCalculationStatus status) => status == IcsCalculationStatus.Complete ? "complete" : status == IcsCalculationStatus.Partial ? "incomplete" : "not calculated";
    /// <summary>
    /// The four overloads lower only the row's overall coverage status and append the note;
    /// per-component statuses and portfolio flags are set separately by the callers.
    /// </summary>
    private static void MarkPartial(IcsAssetChargeResult row, string note)
    {
        row.CoverageStatus = IcsCalculationStatus.Partial;
        row.CoverageNote = Append(row.CoverageNote, note);
    }

    private static void MarkPartial(IcsLiabilityChargeResult row, string note)
    {
        row.CoverageStatus = IcsCalculationStatus.Partial;
        row.CoverageNote = Append(row.CoverageNote, note);
    }

    private static void MarkPartial(IcsDerivativeChargeResult row, string note)
    {
        row.CoverageStatus = IcsCalculationStatus.Partial;
        row.CoverageNote = Append(row.CoverageNote, note);
    }

    private static void MarkPartial(IcsSftChargeResult row, string note)
    {
        row.CoverageStatus = IcsCalculationStatus.Partial;
        row.CoverageNote = Append(row.CoverageNote, note);
    }
}
