using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Ics
{
    /// <summary>
    /// Capital resources by tier and capital composition limits (ICS Module 2: Capital Resources chapter
    /// and the Valuation Result chapter of the 2024 Level 1 Guide).
    /// </summary>
    public static class IcsCapitalResourcesCalculator
    {
        public const string LimitReference = "ICS 2024 Level 1, capital resources — capital composition limits";

        public static bool IsValid(IcsCapitalResourceInput input)
        {
            // A negative amount is rejected; a deduction is marked by its flag, not by its sign.
            return !string.IsNullOrWhiteSpace(input.Name)
                && IcsCapitalTiers.Normalize(input.Tier).Length > 0
                && !string.IsNullOrWhiteSpace(input.Source)       // the source must be recorded
                && double.IsFinite(input.EligibleAmount) && input.EligibleAmount >= 0;
        }

        /// <summary>A deduction (e.g. in-force acquisition expenses) reduces its tier.</summary>
        public static double SignedAmount(IcsCapitalResourceInput input) =>
            input.IsDeduction ? -Math.Abs(input.EligibleAmount) : input.EligibleAmount;

        /// <summary>
        /// Whether a resource is a part of the MAV net assets (reconciliation) — explicit flag overrides
        /// the per-tier default.
        /// </summary>
        public static bool InMavNetAssets(IcsCapitalResourceInput input) =>
            input.InMavNetAssets ?? IcsCapitalTiers.DefaultInMavNetAssets(IcsCapitalTiers.Normalize(input.Tier));

        /// <summary>
        /// Apply the MAV-net-assets <em>residual</em> rule (ICS Eligibility chapter, section 3.9.1): one
        /// Tier 1 Unlimited instrument may make up the remainder of the MAV net assets after the other
        /// capital resources; its amount is re-derived as <c>MAV net assets − Σ over the other
        /// MAV-net-assets members</c>. Other rows' amounts are unchanged. Its <c>EligibleAmount</c> is
        /// ignored and shown in the output as the derived residual.
        ///
        /// Validation: at most one <c>MavNetAssetsResidual</c> row; it must be Tier 1 Unlimited and not a
        /// deduction (recorded error → the offending residual rows are left out). A MAV net assets below
        /// the rest is a recorded warning and the residual is zero.
        /// </summary>
        public static List<IcsCapitalResourceInput> ResolveResidual(
            IReadOnlyList<IcsCapitalResourceInput> rows, double mavNetAssets, ICollection<IcsCoverageIssue> issues)
        {
            ArgumentNullException.ThrowIfNull(rows);

            var residuals = rows.Where(x => x.MavNetAssetsResidual).ToList();
            if (residuals.Count == 0)
                return rows.ToList();

            if (residuals.Count > 1)
            {
                Add($"{residuals.Count} capital resource rows are marked MavNetAssetsResidual; only one row can take the residual of the MAV net assets. They are left out.");
                // When there are several residual rows, every one of them is dropped rather than
                // picking one, and no amount is derived.
                return rows.Where(x => !x.MavNetAssetsResidual).ToList();
            }

            var row = residuals[0];
            // The tier is checked after normalising, the same form the tiering uses, so spelling
            // variants of Tier 1 Unlimited pass.
            if (row.IsDeduction || IcsCapitalTiers.Normalize(row.Tier) != "Tier 1 Unlimited")
            {
                Add($"{row.Name.Trim()}: the MAV-net-assets residual must be a Tier 1 Unlimited resource, not a deduction; the row is left out.");
                return rows.Where(x => x != row).ToList();
            }

            // The residual row itself and deductions are left out of the sum, so deductions never
            // raise the residual; e.g. MAV net assets 500 with other members 380 gives a residual
            // of 120.
            double others = rows.Where(x => x != row && !x.IsDeduction && InMavNetAssets(x)).Sum(x => x.EligibleAmount);
            // A non-finite MAV net assets would make the amount NaN; the check below turns that
            // into the same warning and a zero residual.
            double amount = double.IsFinite(mavNetAssets) ? mavNetAssets - others : double.NaN;
            if (!double.IsFinite(amount) || amount < 0d)
            {
                issues.Add(new IcsCoverageIssue
                {
                    Severity = "Warning",
                    Area = "Capital resources",
                    Code = "CAPITAL_RESOURCE_RESIDUAL",
                    ShortMessage = "The MAV net assets are below the other capital resources counted in them.",
                    RecordId = row.Name,
                    Message = $"{row.Name.Trim()}: the MAV net assets ({mavNetAssets:N0}) are below the other capital resources counted in them ({others:N0}), so the residual is zero.",
                });
                // A shortfall is clamped to zero rather than carried as a negative Tier 1
                // Unlimited amount.
                amount = 0d;
            }

            // The input row is never changed: a new row replaces it, forced into the MAV net
            // assets and not a deduction, so the reconciliation always counts the residual.
            return rows
                .Select(x => x != row ? x : new IcsCapitalResourceInput
                {
                    Name = x.Name,
                    Tier = x.Tier,
                    EligibleAmount = amount,
                    IsDeduction = false,
                    InMavNetAssets = true,
                    MavNetAssetsResidual = true,
                    Source = x.Source,
                    Note = string.IsNullOrWhiteSpace(x.Note)
                        ? "MAV net assets less the other capital resources counted in them."
                        : x.Note,
                })
                .ToList();

            void Add(string message) => issues.Add(new IcsCoverageIssue
            {
                Severity = "Error",
                Area = "Capital resources",
                Code = "CAPITAL_RESOURCE_RESIDUAL",
                ShortMessage = "A MAV-net-assets residual row must be the only one, Tier 1 Unlimited and not a deduction.",
                Message = message,
            });
        }

        /// <summary>
        /// Classify the capital resources by tier — gross amounts per tier (the requirement multiplier
        /// scales each) — then apply the capital composition limits (Module 2: Eligibility).
        ///
        /// * Tier 1 Unlimited: no statutory limit. * Tier 1 Limited: at most
        /// <see cref="IcsCapitalLimits.Tier1Limited"/> of the requirement. * Tier 1 Limited with principal
        /// loss absorbency: at most <see cref="IcsCapitalLimits.Tier1LimitedLossAbsorbing"/> of the
        /// requirement, less whatever the Tier 1 Limited cap consumes. * Tier 2 Paid-Up: no limit of its own.
        /// * Tier 1 Limited above its limit counts as Tier 2 when the limits say so, otherwise it is
        /// excluded. * Tier 2 Non-Paid-Up: at most <see cref="IcsCapitalLimits.Tier2NonPaidUp"/> of the
        /// requirement. * Tier 2 (incl. the counted-as-Tier-2 Tier 1 Limited): at most
        /// <see cref="IcsCapitalLimits.Tier2"/> of the requirement, less an optional combined
        /// <see cref="IcsCapitalLimits.Tier1LimitedAndTier2"/> ceiling on all the eligible Tier 1 Limited
        /// capital (when published).
        /// </summary>
        public static IcsCapitalTieringResult Tiering(
            IReadOnlyList<IcsCapitalResourceInput> rows, double requirement, double multiplier, IcsCapitalLimits limits)
        {
            ArgumentNullException.ThrowIfNull(rows);
            ArgumentNullException.ThrowIfNull(limits);

            var result = new IcsCapitalTieringResult
            {
                Applied = rows.Count > 0,
                Mutual = limits.Mutual,
                LimitsOverridden = limits.Overridden,
                CapitalResourceMultiplier = multiplier,
                RequirementBase = double.IsFinite(requirement) ? Math.Max(0, requirement) : 0,
                Tier1LimitedLimit = limits.Tier1Limited,
                Tier1LimitedLossAbsorbingLimit = limits.Tier1LimitedLossAbsorbing,
                Tier2Limit = limits.Tier2,
                Tier2NonPaidUpLimit = limits.Tier2NonPaidUp,
                Tier1LimitedAndTier2Limit = limits.Tier1LimitedAndTier2,
                ExcessTier1LimitedCountsAsTier2 = limits.ExcessTier1LimitedCountsAsTier2,
            };

            result.Tier1Unlimited = Tier("Tier 1 Unlimited");
            result.Tier1Limited = Tier("Tier 1 Limited");
            result.Tier1LimitedLossAbsorbing = Tier("Tier 1 Limited with principal loss absorbency");
            result.Tier2PaidUp = Tier("Tier 2 Paid-Up");
            result.Tier2NonPaidUp = Tier("Tier 2 Non-Paid-Up");
            result.BeforeLimits = result.Tier1Unlimited + result.Tier1Limited + result.Tier1LimitedLossAbsorbing
                                  + result.Tier2PaidUp + result.Tier2NonPaidUp;

            double req = result.RequirementBase;
            // * Tier 1 Limited cap; * principal-loss-absorbing Tier 1 Limited, whatever the cap leaves.
            result.EligibleTier1Limited = Math.Min(result.Tier1Limited, limits.Tier1Limited * req);
            // The loss-absorbing cap shares its headroom with Tier 1 Limited: e.g. requirement
            // 100, limits 0.10 and 0.15, Tier 1 Limited 12 gives eligible 10, so at most 15 − 10 =
            // 5 of the loss-absorbing tier counts. A negative Tier 1 Limited (net of deductions)
            // does not widen that headroom.
            result.EligibleTier1LimitedLossAbsorbing = Math.Min(result.Tier1LimitedLossAbsorbing,
                Math.Max(0d, limits.Tier1LimitedLossAbsorbing * req - Math.Max(0d, result.EligibleTier1Limited)));
            // Excess is taken over both Tier 1 Limited kinds together, so anything either cap cuts
            // off is either moved to Tier 2 or lost, never both.
            result.ExcessTier1Limited = result.Tier1Limited + result.Tier1LimitedLossAbsorbing
                                        - result.EligibleTier1Limited - result.EligibleTier1LimitedLossAbsorbing;
            result.ExcessTier1LimitedAsTier2 = limits.ExcessTier1LimitedCountsAsTier2 ? result.ExcessTier1Limited : 0d;

            // * Tier 2 Non-Paid-Up cap.
            result.EligibleTier2NonPaidUp = Math.Min(result.Tier2NonPaidUp, limits.Tier2NonPaidUp * req);

            // * Tier 2 cap, less an optional combined Tier 1 Limited ceiling.
            result.Tier2BeforeLimit = result.Tier2PaidUp + result.ExcessTier1LimitedAsTier2 + result.EligibleTier2NonPaidUp;
            // The Tier 2 cap applies to the sum of Paid-Up, moved-over Tier 1 Limited and the
            // already capped Non-Paid-Up, so Non-Paid-Up is limited twice.
            double eligibleTier2 = Math.Min(result.Tier2BeforeLimit, limits.Tier2 * req);
            if (limits.Tier1LimitedAndTier2 is { } combined)
                eligibleTier2 = Math.Min(eligibleTier2, Math.Max(0d, combined * req - (result.EligibleTier1Limited + result.EligibleTier1LimitedLossAbsorbing)));
            result.EligibleTier2 = eligibleTier2;

            result.Eligible = result.Tier1Unlimited + result.EligibleTier1Limited + result.EligibleTier1LimitedLossAbsorbing + result.EligibleTier2;
            // ExcludedByLimits is the total cut by every cap, counting excess Tier 1 Limited that
            // was not moved to Tier 2.
            result.ExcludedByLimits = result.BeforeLimits - result.Eligible;

            // Totals are still filled in when there are no rows (all zero), so callers always get
            // a complete result; only the status text differs.
            if (!result.Applied)
            {
                result.Status = "No capital resources are supplied.";
                return result;
            }

            var excluded = new List<string>();
            // A tolerance of half a cent keeps rounding noise out of the status text.
            if (result.ExcessTier1Limited > 0.005)
                excluded.Add(limits.ExcessTier1LimitedCountsAsTier2
                    ? $"Tier 1 Limited above its limit ({result.ExcessTier1Limited:N0}) is counted as Tier 2"
                    : $"Tier 1 Limited above its limit ({result.ExcessTier1Limited:N0}) is excluded");
            if (result.Tier2NonPaidUp - result.EligibleTier2NonPaidUp > 0.005)
                excluded.Add($"Tier 2 Non-Paid-Up above its limit ({result.Tier2NonPaidUp - result.EligibleTier2NonPaidUp:N0}) is excluded");
            if (result.Tier2BeforeLimit - result.EligibleTier2 > 0.005)
                excluded.Add($"Tier 2 above its limit ({result.Tier2BeforeLimit - result.EligibleTier2:N0}) is excluded");

            result.Status = (limits.Mutual ? "Mutual IAIG tier limits" : "Tier limits")
                            + (limits.Overridden ? " (supplied values)" : " (default values)")
                            + " applied" + (excluded.Count == 0 ? "; no amount is excluded." : ": " + string.Join("; ", excluded) + ".");
            return result;

            // Deductions enter their tier as negatives and each tier total is scaled by the
            // multiplier before any cap, so caps compare scaled amounts with the unscaled
            // requirement.
            double Tier(string tier) => rows.Where(x => IcsCapitalTiers.Normalize(x.Tier) == tier).Sum(x => SignedAmount(x)) * multiplier;
        }

        /// <summary>
        /// Reconcile the MAV net assets with the applicable capital resources (Module 2: Capital Resources
        /// — "For Application Business, the MAV net assets will constitute T1 unlimited, among other
        /// items"). Equity shown here is eligible — the tier-allocated amount.
        /// </summary>
        public static IcsCapitalReconciliationResult Reconcile(
            IReadOnlyList<IcsCapitalResourceInput> rows, double mavNetAssets, string mavBasis,
            double multiplier, IcsCapitalTieringResult tiering)
        {
            ArgumentNullException.ThrowIfNull(rows);
            ArgumentNullException.ThrowIfNull(tiering);

            var result = new IcsCapitalReconciliationResult
            {
                Available = rows.Count > 0,
                MavBasis = mavBasis,
                MavNetAssets = mavNetAssets,
                // The rows that are deductions.
                Deductions = rows.Where(x => x.IsDeduction).Sum(x => SignedAmount(x)),
                // The rows that are part of the MAV net assets.
                ResourcesInMavNetAssets = rows.Where(x => !x.IsDeduction && InMavNetAssets(x)).Sum(x => x.EligibleAmount),
                // The rows that are not part of the MAV net assets.
                InstrumentsOutsideMavNetAssets = rows.Where(x => !x.IsDeduction && !InMavNetAssets(x)).Sum(x => x.EligibleAmount),
                SuppliedCapitalResources = rows.Sum(x => SignedAmount(x)),
                CapitalResourcesBeforeTierLimits = tiering.BeforeLimits,
                ExcludedByTierLimits = tiering.ExcludedByLimits,
                EligibleCapitalResources = tiering.Eligible,
            };
            // With no rows the difference is reported as zero instead of minus the MAV net assets.
            result.ReconcilingDifference = result.Available ? result.ResourcesInMavNetAssets - mavNetAssets : 0d;
            // This is what the multiplier adds to (or takes from) the supplied total; e.g. a
            // multiplier of 1.1 on 200 gives an adjustment of 20.
            result.MultiplierAdjustment = (multiplier - 1d) * result.SuppliedCapitalResources;
            return result;
        }

        /// <summary>
        /// The assets / current estimate / other liabilities / MAV balance sheet, calculated by the
        /// application and replaceable by supplied equivalents (Module 2: Valuation Results). Net assets
        /// and liabilities are recomputed from the lines.
        /// </summary>
        public static List<IcsMavBalanceSheetLine> BalanceSheet(
            double calculatedAssets, double calculatedCurrentEstimate, double moce, double calculatedOtherLiabilities,
            bool supplied, double suppliedAssets, double suppliedCurrentEstimate, double suppliedOtherLiabilities)
        {
            var basis = supplied ? "Approved ICS balance sheet" : "App valuation (indicative)";
            var calculatedLiabilities = calculatedCurrentEstimate + moce + calculatedOtherLiabilities;
            // The MOCE is always the calculated one, also in the supplied liabilities and net
            // assets, since no supplied MOCE exists.
            var suppliedLiabilities = suppliedCurrentEstimate + moce + suppliedOtherLiabilities;
            return
            [
                Line("MAV assets", calculatedAssets, suppliedAssets, basis),
                Line("Current estimate", calculatedCurrentEstimate, suppliedCurrentEstimate, basis),
                new() { Line = "Margin over current estimate (MOCE)", Calculated = moce, Supplied = null, Used = moce, Basis = "Calculated from life and non-life risk" },
                Line("Other liabilities", calculatedOtherLiabilities, suppliedOtherLiabilities, basis),
                Line("MAV liabilities", calculatedLiabilities, suppliedLiabilities, basis),
                Line("MAV net assets", calculatedAssets - calculatedLiabilities, suppliedAssets - suppliedLiabilities, basis),
            ];

            // With supplied off, the supplied figures are ignored and shown as null, and the used
            // figure is the calculated one.
            IcsMavBalanceSheetLine Line(string name, double calculated, double supplyValue, string basis) => new()
            {
                Line = name,
                Calculated = calculated,
                Supplied = supplied ? supplyValue : null,
                Used = supplied ? supplyValue : calculated,
                Basis = basis,
            };
        }
    }
}
