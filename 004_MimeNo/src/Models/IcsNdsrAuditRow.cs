/*
 * Records one derivative's NDSR repricing pair for audit: base, up and down values, signed and
 * recognised losses, the reference spread inputs, cashflow counts and business issues. Computed
 * properties turn these into a status label and a single non-negative diagnostic charge.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Models
{
    /// <summary>
    /// Diagnostic for a single derivative's NDSR repricing pair.
    /// </summary>
    public sealed class IcsNdsrAuditRow
    {
        public string ItemType { get; set; } = string.Empty;
        public string ItemId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Currency { get; set; } = string.Empty;
        public string Scope { get; set; } = string.Empty;
        public string ScopeBasis { get; set; } = string.Empty;
        public string PricingMethod { get; set; } = string.Empty;
        public string UnderlyingAssetId { get; set; } = string.Empty;
        public double BaseValue { get; set; }
        public double? ModelBaseValue { get; set; }
        public double? CalibrationResidual { get; set; }
        public double? UpValue { get; set; }
        public double? DownValue { get; set; }
        /// <summary>
        /// Signed losses are kept as computed and can be negative, meaning a gain in that shift;
        /// the recognised losses below are the figures the diagnostic charge reads.
        /// </summary>
        public double? SignedUpLoss { get; set; }
        public double? SignedDownLoss { get; set; }
        /// <summary>
        /// The diagnostic charge treats a missing recognised loss as 0 and floors the larger one at
        /// 0: up -5 and down 3 give 3, both negative give 0.
        /// </summary>
        public double? RecognisedUpLoss { get; set; }
        public double? RecognisedDownLoss { get; set; }
        public double? PricingSpread { get; set; }
        public double? ReferenceTenor { get; set; }
        public double? ReferenceSpread { get; set; }
        public double? ReferenceUpIncrement { get; set; }
        public double? ReferenceDownIncrement { get; set; }
        public int BaseCashflowCount { get; set; }
        public int UpCashflowCount { get; set; }
        public int DownCashflowCount { get; set; }
        public double? AppliedBenefitFactor { get; set; }
        public List<IcsCoverageIssue> BusinessIssues { get; set; } = [];
        public string Source { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;

        /// <summary>
        /// Read by DisplayStatus only after the availability and scope checks, so it shows as text
        /// only when neither of those cases applies.
        /// </summary>
        public IcsCalculationStatus Status { get; set; }

        /// <summary>
        /// Checked in order: a missing up or down value shows "Unavailable" whatever the scope;
        /// then the no-sensitivity scope; then an "Excluded" scope with Complete status, e.g.
        /// ScopeBasis "Evidence supplied" gives "Not applied (supplied scope)". An "Excluded" row
        /// with any other status falls through to the status name.
        /// </summary>
        public string DisplayStatus => !Available ? "Unavailable"
            : Scope == "No modelled spread sensitivity" ? "No modelled sensitivity"
            : Scope == "Excluded" && Status == IcsCalculationStatus.Complete
                ? ScopeBasis == "Evidence supplied"
                    ? "Not applied (supplied scope)"
                    : "Not applied (scope)"
                : !Available ? "Unavailable" : Status.ToString();

        /// <summary>True when both the up and down repriced values are present.</summary>
        public bool Available => UpValue.HasValue && DownValue.HasValue;

        /// <summary>Larger recognised loss of this derivative for diagnostics, floored at zero.</summary>
        public double DiagnosticCharge => Math.Max(
            0d,
            Math.Max(RecognisedUpLoss ?? 0d, RecognisedDownLoss ?? 0d));
    }
}
