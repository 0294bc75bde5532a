/*
 * Holds the editable inputs and derived sign conventions for one repo-style trade or securities
 * loan, plus a catalog of allowed option strings. Each string option setter passes its value
 * through the catalog's Normalize helper, so the stored value is always one of the catalog
 * spellings or that option's fallback. Setters store values through the inherited SetProperty.
 * Setters whose fields feed computed properties also raise change notices for those properties, so
 * bound views refresh. Properties marked JsonIgnore are left out of System.Text.Json output and
 * are not stored with the inputs; these include the derived signs and the base-currency, SCR and
 * counterparty results region.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using MimeNo.Infrastructure;

namespace MimeNo.Models
{
    /// <summary>
    /// Forward-looking repo/SFT inputs. Stocklending is treated as a separate
    /// security-lending placement with either fee income or cash-collateral
    /// rebate costs.
    /// </summary>
    public sealed class SecuritiesFinancingTransactionInput : ObservableObject
    {
        /// <summary>
        /// The default id is the first 8 hex characters of a new GUID in "N" format, which has 32
        /// hex digits and no hyphens.
        /// </summary>
        private string _id = Guid.NewGuid().ToString("N")[..8];
        private string _name = "New securities-financing transaction";
        private string _transactionType = "Repo";
        private string _counterparty = string.Empty;
        private int _counterpartyCqs = 2;
        private string _currency = "GBP";
        private DateTime? _startDate;
        private DateTime? _maturityDate;
        private bool _openTerm;
        private int _noticePeriodDays = 30;
        private double _principal = 100;
        private bool _useCurrentCarryingValue;
        private double _currentCarryingValueLocal;
        private string _rateType = "Fixed";
        private double _fixedRate = 0.04;
        private double _floatingMargin = 0.005;
        private double _rateFloor;
        private double _rateCap = 1.00;
        private int _paymentFrequency = 4;
        private string _dayCountConvention = "ACT/365";
        private double _annualLendingFeeRate = 0.0025;
        private double _cashCollateralAmount;
        private double _cashCollateralRebateRate = 0.03;
        private string _underlyingAssetId = string.Empty;
        private string _collateralAssetId = string.Empty;
        private string _cashCollateralReinvestmentAssetId = string.Empty;
        private bool _underlyingRemainsRecognised = true;
        private bool _receivedCollateralRecognised;
        private double _underlyingSecurityMarketValue;
        private string _collateralType = "Government bond";
        private bool _collateralHeldByInsurer;
        private double _collateralMarketValue;
        private double _haircut = 0.02;
        private double _collateralVolatilityAdjustment;
        private bool _eligibleCollateralForAlvirio = true;
        private bool _generateMarginCashflows = true;
        private int _marginFrequencyDays = 7;
        private double _marginThreshold;
        private double _minimumTransferAmount;
        private double _targetCollateralisationRatio = 1.02;
        private double _collateralAnnualGrowthRate;
        private string _legalAgreement = "GMRA";
        private string _nettingSetId = string.Empty;
        private bool _eligibleNetting;
        private double _nettableLiabilityValue;
        private string _counterpartyTreatment = "Auto by regime/date";
        private bool _pastDueOver3Months;
        private double _grossCounterpartyExposureOverride;
        private string _notes = string.Empty;
        private IcsSftCreditSettings _icsCredit = new IcsSftCreditSettings();

        /// <summary>
        /// A null, empty or whitespace value is replaced by a fresh 8-character id made the same
        /// way as the default, so Id is never blank. Any other value is trimmed.
        /// </summary>
        public string Id { get => _id; set => SetProperty(ref _id, string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N")[..8] : value.Trim()); }
        public string Name { get => _name; set => SetProperty(ref _name, value ?? string.Empty); }
        /// <summary>
        /// The value is mapped to its catalog spelling before it is stored. RaiseDerived runs only
        /// when SetProperty returns true, because every computed type flag, sign and EconomicSide
        /// reads TransactionType.
        /// </summary>
        public string TransactionType { get => _transactionType; set { if (SetProperty(ref _transactionType, SecuritiesFinancingTransactionCatalog.NormalizeType(value))) { RaiseDerived(); } } }
        public string Counterparty { get => _counterparty; set => SetProperty(ref _counterparty, value ?? string.Empty); }
        /// <summary>
        /// Values outside 0..9 are clamped, so 12 becomes 9 and -1 becomes 0.
        /// </summary>
        public int CounterpartyCqs { get => _counterpartyCqs; set => SetProperty(ref _counterpartyCqs, Math.Clamp(value, 0, 9)); }
        /// <summary>
        /// Blank input falls back to "GBP". Other input is trimmed and upper-cased invariantly, so
        /// " eur " is stored as "EUR".
        /// </summary>
        public string Currency { get => _currency; set => SetProperty(ref _currency, string.IsNullOrWhiteSpace(value) ? "GBP" : value.Trim().ToUpperInvariant()); }
        /// <summary>
        /// Only the calendar date is kept and any time of day is dropped; null stays null.
        /// MaturityDate follows the same rule.
        /// </summary>
        public DateTime? StartDate { get => _startDate; set => SetProperty(ref _startDate, value?.Date); }
        public DateTime? MaturityDate { get => _maturityDate; set => SetProperty(ref _maturityDate, value?.Date); }
        public bool OpenTerm { get => _openTerm; set => SetProperty(ref _openTerm, value); }
        /// <summary>
        /// Floored at 1 day, so zero or negative input is stored as 1.
        /// </summary>
        public int NoticePeriodDays { get => _noticePeriodDays; set => SetProperty(ref _noticePeriodDays, Math.Max(1, value)); }
        public double Principal { get => _principal; set => SetProperty(ref _principal, value); }
        /// <summary>
        /// Turning this flag on or off can switch EconomicSide between the carrying-value rule and
        /// the type-based rule, so that notice is raised too.
        /// </summary>
        public bool UseCurrentCarryingValue { get => _useCurrentCarryingValue; set { if (SetProperty(ref _useCurrentCarryingValue, value)) { RaisePropertyChanged(nameof(EconomicSide)); } } }
        /// <summary>
        /// EconomicSide reads the sign of this value while UseCurrentCarryingValue is on, hence the
        /// extra notice.
        /// </summary>
        public double CurrentCarryingValueLocal { get => _currentCarryingValueLocal; set { if (SetProperty(ref _currentCarryingValueLocal, value)) { RaisePropertyChanged(nameof(EconomicSide)); } } }
        /// <summary>
        /// Unknown text is replaced by the catalog fallback rather than rejected, so "Floting" is
        /// stored as "Fixed" and "actual/365" as "ACT/365".
        /// </summary>
        public string RateType { get => _rateType; set => SetProperty(ref _rateType, SecuritiesFinancingTransactionCatalog.NormalizeRateType(value)); }
        public double FixedRate { get => _fixedRate; set => SetProperty(ref _fixedRate, value); }
        public double FloatingMargin { get => _floatingMargin; set => SetProperty(ref _floatingMargin, value); }
        public double RateFloor { get => _rateFloor; set => SetProperty(ref _rateFloor, value); }
        public double RateCap { get => _rateCap; set => SetProperty(ref _rateCap, value); }
        /// <summary>
        /// Floored at 1, so zero or negative input becomes 1.
        /// </summary>
        public int PaymentFrequency { get => _paymentFrequency; set => SetProperty(ref _paymentFrequency, Math.Max(1, value)); }
        public string DayCountConvention { get => _dayCountConvention; set => SetProperty(ref _dayCountConvention, SecuritiesFinancingTransactionCatalog.NormalizeDayCount(value)); }
        public double AnnualLendingFeeRate { get => _annualLendingFeeRate; set => SetProperty(ref _annualLendingFeeRate, value); }
        /// <summary>
        /// For securities lending and borrowing, EconomicSide depends on whether this amount is
        /// positive, which is why its notice is raised here.
        /// </summary>
        public double CashCollateralAmount { get => _cashCollateralAmount; set { if (SetProperty(ref _cashCollateralAmount, value)) { RaisePropertyChanged(nameof(EconomicSide)); } } }
        public double CashCollateralRebateRate { get => _cashCollateralRebateRate; set => SetProperty(ref _cashCollateralRebateRate, value); }
        /// <summary>
        /// The asset-id setters trim their input and turn null into an empty string, so these ids
        /// are never null.
        /// </summary>
        public string UnderlyingAssetId { get => _underlyingAssetId; set => SetProperty(ref _underlyingAssetId, value?.Trim() ?? string.Empty); }
        public string CollateralAssetId { get => _collateralAssetId; set => SetProperty(ref _collateralAssetId, value?.Trim() ?? string.Empty); }
        public string CashCollateralReinvestmentAssetId { get => _cashCollateralReinvestmentAssetId; set => SetProperty(ref _cashCollateralReinvestmentAssetId, value?.Trim() ?? string.Empty); }
        public bool UnderlyingRemainsRecognised { get => _underlyingRemainsRecognised; set => SetProperty(ref _underlyingRemainsRecognised, value); }
        public bool ReceivedCollateralRecognised { get => _receivedCollateralRecognised; set => SetProperty(ref _receivedCollateralRecognised, value); }
        public double UnderlyingSecurityMarketValue { get => _underlyingSecurityMarketValue; set => SetProperty(ref _underlyingSecurityMarketValue, value); }
        /// <summary>
        /// Unrecognised input is stored as the catalog fallback "None", not as the field's initial
        /// "Government bond".
        /// </summary>
        public string CollateralType { get => _collateralType; set => SetProperty(ref _collateralType, SecuritiesFinancingTransactionCatalog.NormalizeCollateralType(value)); }
        /// <summary>
        /// CollateralTransferSign is computed from this flag, so its notice is raised when the flag
        /// changes.
        /// </summary>
        public bool CollateralHeldByInsurer { get => _collateralHeldByInsurer; set { if (SetProperty(ref _collateralHeldByInsurer, value)) { RaisePropertyChanged(nameof(CollateralTransferSign)); } } }
        public double CollateralMarketValue { get => _collateralMarketValue; set => SetProperty(ref _collateralMarketValue, value); }
        public double Haircut { get => _haircut; set => SetProperty(ref _haircut, value); }
        public double CollateralVolatilityAdjustment { get => _collateralVolatilityAdjustment; set => SetProperty(ref _collateralVolatilityAdjustment, value); }
        public bool EligibleCollateralForAlvirio { get => _eligibleCollateralForAlvirio; set => SetProperty(ref _eligibleCollateralForAlvirio, value); }
        public bool GenerateMarginCashflows { get => _generateMarginCashflows; set => SetProperty(ref _generateMarginCashflows, value); }
        /// <summary>
        /// Floored at 1 day, so zero or negative input is stored as 1.
        /// </summary>
        public int MarginFrequencyDays { get => _marginFrequencyDays; set => SetProperty(ref _marginFrequencyDays, Math.Max(1, value)); }
        public double MarginThreshold { get => _marginThreshold; set => SetProperty(ref _marginThreshold, value); }
        public double MinimumTransferAmount { get => _minimumTransferAmount; set => SetProperty(ref _minimumTransferAmount, value); }
        public double TargetCollateralisationRatio { get => _targetCollateralisationRatio; set => SetProperty(ref _targetCollateralisationRatio, value); }
        public double CollateralAnnualGrowthRate { get => _collateralAnnualGrowthRate; set => SetProperty(ref _collateralAnnualGrowthRate, value); }
        /// <summary>
        /// Unrecognised input becomes "Other", while the field starts as "GMRA".
        /// </summary>
        public string LegalAgreement { get => _legalAgreement; set => SetProperty(ref _legalAgreement, SecuritiesFinancingTransactionCatalog.NormalizeLegalAgreement(value)); }
        public string NettingSetId { get => _nettingSetId; set => SetProperty(ref _nettingSetId, value?.Trim() ?? string.Empty); }
        public bool EligibleNetting { get => _eligibleNetting; set => SetProperty(ref _eligibleNetting, value); }
        public double NettableLiabilityValue { get => _nettableLiabilityValue; set => SetProperty(ref _nettableLiabilityValue, value); }
        /// <summary>
        /// Unrecognised input becomes "Auto by regime/date", which is also the initial value.
        /// </summary>
        public string CounterpartyTreatment { get => _counterpartyTreatment; set => SetProperty(ref _counterpartyTreatment, SecuritiesFinancingTransactionCatalog.NormalizeCounterpartyTreatment(value)); }
        public bool PastDueOver3Months { get => _pastDueOver3Months; set => SetProperty(ref _pastDueOver3Months, value); }
        public double GrossCounterpartyExposureOverride { get => _grossCounterpartyExposureOverride; set => SetProperty(ref _grossCounterpartyExposureOverride, value); }
        public string Notes { get => _notes; set => SetProperty(ref _notes, value ?? string.Empty); }
        /// <summary>
        /// A null assignment is replaced by a new default instance, so IcsCredit can be read
        /// without a null check.
        /// </summary>
        public IcsSftCreditSettings IcsCredit { get => _icsCredit; set => SetProperty(ref _icsCredit, value ?? new IcsSftCreditSettings()); }
        /// <summary>
        /// Both calibration members are plain auto-properties. They raise no change notices and are
        /// excluded from JSON.
        /// </summary>
        [JsonIgnore] public bool HasCalibrationAdjustment { get; set; }
        [JsonIgnore] public double CalibrationAdjustmentBase { get; set; }

        [JsonIgnore] public string AssetClass => "Securities financing transaction";
        /// <summary>
        /// These patterns compare exact, case-sensitive strings. They still match because the
        /// TransactionType setter always stores the catalog spelling.
        /// </summary>
        [JsonIgnore] public bool IsRepoStyle => TransactionType is "Repo" or "Reverse repo" or "Buy-sell back" or "Sell-buy back";
        [JsonIgnore] public bool IsSecuritiesLoan => TransactionType is "Securities lending" or "Securities borrowing";
        /// <summary>
        /// Reverse repo, buy-sell back and securities borrowing are treated as asset-side. For
        /// example, Reverse repo gives PrincipalSign +1, FinancingRateSign +1, LendingFeeSign 0 and
        /// CashCollateralReturnSign 0. Securities lending gives PrincipalSign -1, FinancingRateSign
        /// -1, LendingFeeSign +1 and CashCollateralReturnSign -1.
        /// </summary>
        [JsonIgnore] public bool IsPrincipalAsset => TransactionType is "Reverse repo" or "Buy-sell back" or "Securities borrowing";

        /// <summary>
        /// Positive for asset-side SFTs, negative for financing liabilities.
        /// </summary>
        [JsonIgnore] public double PrincipalSign => IsPrincipalAsset ? 1.0 : -1.0;

        /// <summary>
        /// Financing interest is income on asset-side SFTs and a cost on
        /// financing liabilities.
        /// </summary>
        [JsonIgnore] public double FinancingRateSign => IsPrincipalAsset ? 1.0 : -1.0;

        /// <summary>
        /// Security lending receives a fee; security borrowing pays a fee.
        /// </summary>
        [JsonIgnore] public double LendingFeeSign => TransactionType.Equals("Securities lending", StringComparison.OrdinalIgnoreCase)
            ? 1.0
            : TransactionType.Equals("Securities borrowing", StringComparison.OrdinalIgnoreCase)
                ? -1.0
                : 0.0;

        /// <summary>
        /// For securities lending, receiving cash collateral creates a rebate
        /// cost. For securities borrowing, posting cash collateral creates a
        /// cash receivable and therefore a positive funding return.
        /// </summary>
        [JsonIgnore] public double CashCollateralReturnSign => TransactionType.Equals("Securities borrowing", StringComparison.OrdinalIgnoreCase)
            ? 1.0
            : TransactionType.Equals("Securities lending", StringComparison.OrdinalIgnoreCase)
                ? -1.0
                : 0.0;

        /// <summary>
        /// This is +1 when the insurer holds the collateral and -1 otherwise. It is notified only
        /// from the CollateralHeldByInsurer setter, because it does not depend on TransactionType.
        /// </summary>
        [JsonIgnore] public double CollateralTransferSign => CollateralHeldByInsurer ? 1.0 : -1.0;

        /// <summary>
        /// Returns a label for the position. An explicit non-zero carrying value wins first;
        /// otherwise the transaction type decides, with cash collateral deciding between the two
        /// securities-loan labels.
        /// </summary>
        [JsonIgnore]
        public string EconomicSide
        {
            get
            {
                // The 1e-12 tolerance treats a near-zero carrying value as unset. For example, a
                // Repo with the flag on and a carrying value of 50 reads "Financing asset". A
                // value of -50 gives "Financing liability" from the sign test, and 0 falls through
                // to the type rule, which also gives "Financing liability".
                if (UseCurrentCarryingValue && Math.Abs(CurrentCarryingValueLocal) > 1e-12)
                {
                    return CurrentCarryingValueLocal > 0.0
                        ? "Financing asset"
                        : "Financing liability";
                }

                // Repo-style types use exact matches, as IsRepoStyle does, while the two loan
                // types below compare ignoring case.
                if (TransactionType is "Reverse repo" or "Buy-sell back") return "Financing asset";
                if (TransactionType is "Repo" or "Sell-buy back") return "Financing liability";
                // Securities lending with cash collateral of 0 or less is labelled "Fee
                // receivable". Any positive amount makes it a "Cash-collateral obligation";
                // borrowing mirrors this with receivable and payable.
                if (TransactionType.Equals("Securities lending", StringComparison.OrdinalIgnoreCase)) return CashCollateralAmount > 0.0 ? "Cash-collateral obligation" : "Fee receivable";
                if (TransactionType.Equals("Securities borrowing", StringComparison.OrdinalIgnoreCase)) return CashCollateralAmount > 0.0 ? "Cash-collateral receivable" : "Fee payable";
                return "Financing balance";
            }
        }

        #region Required financial-market engine extension
        /// <summary>
        /// These fields and the results below are JsonIgnore. They are not read back from JSON and
        /// keep their defaults (GBP, rate 1.00, zeros and empty strings) until set.
        /// </summary>
        private string _baseCurrency = "GBP";
        private double _fxRateToBase = 1.00;
        /// <summary>
        /// Null becomes "GBP", but unlike Currency the value is neither trimmed nor upper-cased.
        /// </summary>
        [JsonIgnore]
        public string BaseCurrency { get => _baseCurrency; set => SetProperty(ref _baseCurrency, value ?? "GBP"); }

        [JsonIgnore]
        public double FxRateToBase { get => _fxRateToBase; set => SetProperty(ref _fxRateToBase, value); }

        private double _baseCurrencyValue;
        [JsonIgnore]
        public double BaseCurrencyValue { get => _baseCurrencyValue; set => SetProperty(ref _baseCurrencyValue, value); }

        /// <summary>
        /// The SCR and counterparty values in this region are stored results with change notices;
        /// nothing in this class computes them.
        /// </summary>
        private double _scrInterestUpLoss;
        [JsonIgnore]
        public double ScrInterestUpLoss { get => _scrInterestUpLoss; set => SetProperty(ref _scrInterestUpLoss, value); }

        private double _scrInterestDownLoss;
        [JsonIgnore]
        public double ScrInterestDownLoss { get => _scrInterestDownLoss; set => SetProperty(ref _scrInterestDownLoss, value); }

        private double _scrInterest;
        [JsonIgnore]
        public double ScrInterest { get => _scrInterest; set => SetProperty(ref _scrInterest, value); }

        private double _scrFx;
        [JsonIgnore]
        public double ScrFx { get => _scrFx; set => SetProperty(ref _scrFx, value); }

        /// <summary>
        /// Null is turned into an empty string, but unlike CounterpartyTreatment the value is not
        /// normalised through the catalog.
        /// </summary>
        private string _resolvedCounterpartyTreatment = string.Empty;
        [JsonIgnore]
        public string ResolvedCounterpartyTreatment { get => _resolvedCounterpartyTreatment; set => SetProperty(ref _resolvedCounterpartyTreatment, value ?? string.Empty); }

        private double _counterpartyLgd;
        [JsonIgnore]
        public double CounterpartyLgd { get => _counterpartyLgd; set => SetProperty(ref _counterpartyLgd, value); }

        private double _counterpartyIndicativeCharge;
        [JsonIgnore]
        public double CounterpartyIndicativeCharge { get => _counterpartyIndicativeCharge; set => SetProperty(ref _counterpartyIndicativeCharge, value); }

        private double _collateralisationRatio;
        [JsonIgnore]
        public double CollateralisationRatio { get => _collateralisationRatio; set => SetProperty(ref _collateralisationRatio, value); }
        #endregion

        /// <summary>
        /// Notifies every computed property that depends on TransactionType. A new type-based
        /// property must be added here, or bound views will keep showing its old value after a type
        /// change.
        /// </summary>
        private void RaiseDerived()
        {
            RaisePropertyChanged(nameof(IsRepoStyle));
            RaisePropertyChanged(nameof(IsSecuritiesLoan));
            RaisePropertyChanged(nameof(IsPrincipalAsset));
            RaisePropertyChanged(nameof(PrincipalSign));
            RaisePropertyChanged(nameof(FinancingRateSign));
            RaisePropertyChanged(nameof(LendingFeeSign));
            RaisePropertyChanged(nameof(CashCollateralReturnSign));
            RaisePropertyChanged(nameof(EconomicSide));
        }
    }

    /// <summary>
    /// Each array lists the canonical spellings that Normalize matches against, in display order.
    /// </summary>
    public static class SecuritiesFinancingTransactionCatalog
    {
        public static readonly string[] TransactionTypes =
        [
            "Repo",
            "Reverse repo",
            "Securities lending",
            "Securities borrowing",
            "Buy-sell back",
            "Sell-buy back"
        ];

        public static readonly string[] RateTypes = ["Fixed", "Floating"];
        public static readonly string[] DayCountConventions = ["ACT/365", "ACT/360", "30/360"];
        public static readonly string[] CollateralTypes = ["None", "Cash", "Government bond", "Corporate bond", "Covered bond", "Equity", "Fund / CIU", "Other security"];
        public static readonly string[] LegalAgreements = ["GMRA", "GMSLA", "Other", "None"];
        public static readonly string[] CounterpartyTreatments = ["Auto by regime/date", "Type 1", "Type 2", "Excluded / manual"];

        /// <summary>
        /// Each wrapper pairs one list with its fallback; every fallback is itself an entry of that
        /// list.
        /// </summary>
        public static string NormalizeType(string value) => Normalize(value, TransactionTypes, "Repo");
        public static string NormalizeRateType(string value) => Normalize(value, RateTypes, "Fixed");
        public static string NormalizeDayCount(string value) => Normalize(value, DayCountConventions, "ACT/365");
        public static string NormalizeCollateralType(string value) => Normalize(value, CollateralTypes, "None");
        public static string NormalizeLegalAgreement(string value) => Normalize(value, LegalAgreements, "Other");
        public static string NormalizeCounterpartyTreatment(string value) => Normalize(value, CounterpartyTreatments, "Auto by regime/date");

        /// <summary>
        /// Trims the input and matches it against the list with an ordinal case-insensitive
        /// comparison, then returns the catalog's own spelling. For example, " reverse REPO "
        /// becomes "Reverse repo", while null, empty or unknown text returns the fallback.
        /// </summary>
        private static string Normalize(string? value, IReadOnlyList<string> allowed, string fallback)
        {
            // Null is treated as empty so Trim cannot throw. An empty candidate matches no entry,
            // since no list contains an empty string.
            var candidate = (value ?? string.Empty).Trim();
            // FirstOrDefault yields null when nothing matches, and ?? then substitutes the
            // fallback.
            return allowed.FirstOrDefault(v => v.Equals(candidate, StringComparison.OrdinalIgnoreCase)) ?? fallback;
        }
    }
}
