/*
 * Defines input shapes for asset cashflows and for interest-rate key-rate buckets. The projection
 * package, the per-asset series and the dated cashflow use init-only properties and are fixed once
 * built. ExplicitCashflowInput and KeyRateBucketInput derive from ObservableObject and route every
 * setter through its SetProperty helper with their own backing field, so they can be edited after
 * creation.
 */
using System;
using System.Collections.Generic;
using MimeNo.Infrastructure;

namespace MimeNo.Models
{
    /// <summary>
    /// A single dated cashflow of an asset.
    /// </summary>
    public sealed class DatedAssetCashflow
    {
        /// <summary>
        /// Init-only, so a cashflow's date and amount cannot change after the object initializer
        /// runs.
        /// </summary>
        public DateTime PaymentDate { get; init; }
        public double Amount { get; init; }
    }

    public sealed class AssetCashflowSeries
    {
        public AssetInput Asset { get; init; } = new();
        /// <summary>
        /// Defaults to 1, so a series already in the reporting currency needs no rate set.
        /// </summary>
        public double FxRateToReportingCurrency { get; init; } = 1;
        public string CashflowSource { get; init; } = string.Empty;
        public List<DatedAssetCashflow> Cashflows { get; init; } = new();
    }

    public sealed class AssetCashflowProjectionPackage
    {
        public DateTime ValuationDate { get; init; }
        public string ReportingCurrency { get; init; } = string.Empty;
        public string Scenario { get; init; } = "Base";
        public string KeyRateBucket { get; init; } = string.Empty;
        public List<AssetCashflowSeries> Assets { get; init; } = new();
    }

    public sealed class ExplicitCashflowInput : ObservableObject
    {
        /// <summary>
        /// Defaults tie a new row to OwnerType "Asset" and Scenario "Base". OwnerId and
        /// KeyRateBucket start empty.
        /// </summary>
        private string _ownerType = "Asset";
        private string _ownerId = string.Empty;
        private string _scenario = "Base";
        private string _keyRateBucket = string.Empty;
        /// <summary>
        /// PaymentDate is nullable and sits beside TimeYears. Both can be set independently, and
        /// nothing in this class keeps them consistent.
        /// </summary>
        private DateTime? _paymentDate;
        private double _timeYears;
        private double _amount;
        private string _note = string.Empty;
        public string OwnerType { get => _ownerType; set => SetProperty(ref _ownerType, value); }
        public string OwnerId { get => _ownerId; set => SetProperty(ref _ownerId, value); }
        public string Scenario { get => _scenario; set => SetProperty(ref _scenario, value); }
        public string KeyRateBucket { get => _keyRateBucket; set => SetProperty(ref _keyRateBucket, value); }
        public DateTime? PaymentDate { get => _paymentDate; set => SetProperty(ref _paymentDate, value); }
        public double TimeYears { get => _timeYears; set => SetProperty(ref _timeYears, value); }
        public double Amount { get => _amount; set => SetProperty(ref _amount, value); }
        public string Note { get => _note; set => SetProperty(ref _note, value); }
    }

    public sealed class KeyRateBucketInput : ObservableObject
    {
        /// <summary>
        /// A new bucket starts as "1-3y", from 1 to 3 years, with a ShockBp of 1.
        /// </summary>
        private string _name = "1-3y";
        private double _fromYears = 1;
        private double _toYears = 3;
        private double _shockBp = 1;
        public string Name { get => _name; set => SetProperty(ref _name, value); }
        public double FromYears { get => _fromYears; set => SetProperty(ref _fromYears, value); }
        public double ToYears { get => _toYears; set => SetProperty(ref _toYears, value); }
        public double ShockBp { get => _shockBp; set => SetProperty(ref _shockBp, value); }
    }
}
