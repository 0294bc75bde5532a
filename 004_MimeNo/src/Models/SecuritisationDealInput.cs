/*
 * Stores deal-level securitisation settings entered by the user, and each setter cleans its input
 * before SetProperty stores it. Strings are trimmed or given defaults, and counts and balances are
 * floored at zero. Ratio fields are clamped to 0..1 after any non-finite number is turned into 0.
 */
using System;
using System.Linq;
using MimeNo.Infrastructure;

namespace MimeNo.Models
{
    /// <summary>
    /// User-entered securitisation fields that cannot be inferred from loan-level
    /// cashflows alone.
    /// </summary>
    public sealed class SecuritisationDealInput : ObservableObject
    {
        private string _structureId = "SEC001";
        private string _principalAllocation = "Sequential";
        private int _monthsSinceClosing;
        private string _shiftingInterestSchedule = string.Empty;
        private double _sequentialTriggerLoss;
        private double _sequentialTriggerPoolFactor;
        private double _originalPoolBalance;
        private double _cumulativeLossToDate;
        private string _capitalCallFunding = "Collections";
        private bool _alvirioSecuritisationPosition = true;
        private int _revolvingPeriodMonths;
        private string _notes = string.Empty;

        /// <summary>
        /// Unlike PrincipalAllocation and CapitalCallFunding, a blank StructureId is stored as an
        /// empty string rather than reset to a default.
        /// </summary>
        public string StructureId { get => _structureId; set => SetProperty(ref _structureId, (value ?? string.Empty).Trim()); }
        public string PrincipalAllocation { get => _principalAllocation; set => SetProperty(ref _principalAllocation, string.IsNullOrWhiteSpace(value) ? "Sequential" : value.Trim()); }
        /// <summary>
        /// Negative month counts are stored as 0; RevolvingPeriodMonths follows the same rule.
        /// </summary>
        public int MonthsSinceClosing { get => _monthsSinceClosing; set => SetProperty(ref _monthsSinceClosing, Math.Max(0, value)); }
        public string ShiftingInterestSchedule { get => _shiftingInterestSchedule; set => SetProperty(ref _shiftingInterestSchedule, (value ?? string.Empty).Trim()); }
        /// <summary>
        /// NaN or infinite input becomes 0 before clamping, so 1.5 is stored as 1.0, -0.2 as 0.0
        /// and NaN as 0.0. SequentialTriggerPoolFactor behaves the same way.
        /// </summary>
        public double SequentialTriggerLoss { get => _sequentialTriggerLoss; set => SetProperty(ref _sequentialTriggerLoss, Math.Clamp(double.IsFinite(value) ? value : 0.0, 0.0, 1.0)); }
        public double SequentialTriggerPoolFactor { get => _sequentialTriggerPoolFactor; set => SetProperty(ref _sequentialTriggerPoolFactor, Math.Clamp(double.IsFinite(value) ? value : 0.0, 0.0, 1.0)); }
        /// <summary>
        /// Non-finite or negative balances are stored as 0, so both -100 and positive infinity
        /// become 0. CumulativeLossToDate behaves the same way.
        /// </summary>
        public double OriginalPoolBalance { get => _originalPoolBalance; set => SetProperty(ref _originalPoolBalance, Math.Max(0.0, double.IsFinite(value) ? value : 0.0)); }
        public double CumulativeLossToDate { get => _cumulativeLossToDate; set => SetProperty(ref _cumulativeLossToDate, Math.Max(0.0, double.IsFinite(value) ? value : 0.0)); }
        public string CapitalCallFunding { get => _capitalCallFunding; set => SetProperty(ref _capitalCallFunding, string.IsNullOrWhiteSpace(value) ? "Collections" : value.Trim()); }
        public bool AlvirioSecuritisationPosition { get => _alvirioSecuritisationPosition; set => SetProperty(ref _alvirioSecuritisationPosition, value); }
        public int RevolvingPeriodMonths { get => _revolvingPeriodMonths; set => SetProperty(ref _revolvingPeriodMonths, Math.Max(0, value)); }
        public string Notes { get => _notes; set => SetProperty(ref _notes, value ?? string.Empty); }
    }
}
