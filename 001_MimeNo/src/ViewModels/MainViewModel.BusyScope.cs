/*
 * Moves the SST parameter lists between the run model and editable observable collections, tracks
 * busy operations through a disposable scope, and provides fingerprint and formatting helpers.
 * LoadSstParameterLists copies the run's lists into new collections. RefreshSstParameters rebuilds
 * the parameter sections over those same collection instances. WriteSstParameterLists copies them
 * back into the run and drops rows whose key text is blank. Each BusyScope reports text changes to
 * its owner and hands itself back through EndBusy when disposed.
 */
using MimeNo.Services;
using System.Collections.ObjectModel;

using MimeNo.Infrastructure;
using MimeNo.Models;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DataValidation = System.Windows.Controls.Validation;
using System.Windows.Media.Effects;

namespace MimeNo.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IExplanationContextSource
{
    private void LoadSstParameterLists()
    {
        // Creates SstInputs when missing, and any null list becomes an empty collection, so the
        // fields are never null after loading.
        var sst = _run.Sst ?? (_run.Sst = new SstInputs());
        _sstFactorOverrides = new ObservableCollection<CanadaFactorOverrideInput>(sst.FactorOverrides ?? []);
        _sstAssetLines = new ObservableCollection<SstAssetLineInput>(sst.Assets ?? []);
        _sstLiabilityLines = new ObservableCollection<SstLiabilityLineInput>(sst.Liabilities ?? []);
        _sstOtherLiabilityLines = new ObservableCollection<SstOtherLiabilityLineInput>(sst.OtherLiabilities ?? []);
        _sstTradeLines = new ObservableCollection<SstTradeLineInput>(sst.Trades ?? []);
        _sstNonLifeLines = new ObservableCollection<SstNonLifeLineInput>(sst.NonLifeLines ?? []);
        _sstScenarioLines = new ObservableCollection<SstScenarioInput>(sst.Scenarios ?? []);
        _sstBaselExposures = new ObservableCollection<SstBaselExposureInput>(sst.BaselExposures ?? []);
        _sstDistributionPoints = new ObservableCollection<SstDistributionPointInput>(sst.NonLifeDistribution ?? []);
        // Computed factors are cleared because they describe the previously loaded lists.
        SstFactors.Clear();
        RaisePropertyChanged(nameof(SstFactorFlagSummary));
    }
    private void WriteSstParameterLists()
    {
        var sst = _run.Sst ?? (_run.Sst = new SstInputs());
        sst.FactorOverrides = _sstFactorOverrides.ToList();
        sst.Assets = _sstAssetLines.ToList();
        sst.Liabilities = _sstLiabilityLines.ToList();
        sst.Trades = _sstTradeLines.ToList();
        // Other-liability rows survive if any of three text fields is filled. The next three lists
        // are filtered on one key field each. Assets, liabilities, trades and distribution points
        // are copied unfiltered.
        sst.OtherLiabilities = _sstOtherLiabilityLines.Where(x =>
            !string.IsNullOrWhiteSpace(x.LiabilityId)
            || !string.IsNullOrWhiteSpace(x.BalanceSheetLine)
            || !string.IsNullOrWhiteSpace(x.Treatment)).ToList();
        sst.NonLifeLines = _sstNonLifeLines.Where(x => !string.IsNullOrWhiteSpace(x.Line)).ToList();
        sst.Scenarios = _sstScenarioLines.Where(x => !string.IsNullOrWhiteSpace(x.Label)).ToList();
        sst.BaselExposures = _sstBaselExposures.Where(x => !string.IsNullOrWhiteSpace(x.PositionClass)).ToList();
        sst.NonLifeDistribution = _sstDistributionPoints.ToList();
    }
    private void RefreshSstParameters(RunModel run)
    {
        foreach (var section in _sstParameterSections)
        {
            // Old sections are detached before the catalog builds replacements over the current
            // collection instances.
            section.Detach();
        }

        // The sections receive the collection fields themselves, so run this after
        // LoadSstParameterLists or they will wrap the previous run's collections.
        SstParameterSections = RegimeParameterCatalog.Sst(run,
            new SstParameterLists(_sstFactorOverrides, _sstAssetLines, _sstLiabilityLines,
                _sstOtherLiabilityLines, _sstTradeLines, _sstNonLifeLines, _sstScenarioLines,
                _sstBaselExposures, _sstDistributionPoints), SstFactors);
    }


    public sealed class BusyScope : IDisposable
    {
        private readonly MainViewModel _owner;
        /// <summary>
        /// Timing starts at construction and stops at disposal, so Elapsed freezes once the scope
        /// ends.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private bool _disposed;

        internal BusyScope(MainViewModel owner, string key, string title, string detail, int size)
        {
            _owner = owner;
            Key = key;
            Title = title;
            Detail = detail;
            Size = size;
        }

        public string Key { get; }

        public string Title { get; private set; }

        public string Detail { get; private set; }

        public int Size { get; }

        internal double? Estimate { get; set; }

        public TimeSpan Elapsed => _clock.Elapsed;

        public bool Completed { get; private set; }

        /// <summary>
        /// Only sets a flag, ignored after disposal; it does not end the busy state, which happens
        /// only in Dispose.
        /// </summary>
        public void Complete()
        {
            if (!_disposed)
            {
                Completed = true;
            }
        }

        public void Update(string title, string? detail = null)
        {
            if (_disposed)
            {
                return;
            }

            Title = title;
            // A null detail keeps the previous text, while an empty string replaces it.
            if (detail is not null)
            {
                Detail = detail;
            }

            _owner.RaiseBusyTextChanged();
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // The flag is set before EndBusy, so a second Dispose, even one made from inside
            // EndBusy, returns early and the owner is notified once.
            _disposed = true;
            _clock.Stop();
            _owner.EndBusy(this);
        }
    }

    public static readonly TimeSpan BusyOverlayDelay = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Serializes RunModel without the properties named ActiveScenario and ActiveKeyRateBucket, so
    /// changing only those selections leaves the serialized fingerprint input unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions InputFingerprintOptions = new()
    {
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                static typeInfo =>
                {
                    if (typeInfo.Type != typeof(RunModel))
                    {
                        return;
                    }

                    // Walking backwards keeps RemoveAt from shifting entries that have not yet
                    // been checked.
                    for (var i = typeInfo.Properties.Count - 1; i >= 0; i--)
                    {
                        var name = typeInfo.Properties[i].Name;
                        if (name is nameof(ActiveScenario) or nameof(ActiveKeyRateBucket))
                        {
                            typeInfo.Properties.RemoveAt(i);
                        }
                    }
                }
            }
        }
    };

    /// <summary>
    /// Adds the Capital of the first case-insensitive key match in each list, and a list with no
    /// match adds 0; for key "A", lists [A:5], [a:3, A:9] and [] give 5 + 3 + 0 = 8.
    /// </summary>
    private static double Component(string key, IEnumerable<List<ItemScrComponentRow>> rows) => rows.Sum(r => r.FirstOrDefault(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase))?.Capital ?? 0);
    internal static string FormatAmount(double value) => value.ToString("N0", CultureInfo.CurrentCulture);
    internal static string FormatShare(double value) => value.ToString("P0", CultureInfo.CurrentCulture);

    /// <summary>
    /// The difference column is other minus ics; ics 100 and other 120 give "20".
    /// </summary>
    private static IcsFamilyComparisonRow AmountComparisonRow(string item, double ics, double other, string family) => new(family, item, FormatAmount(ics), FormatAmount(other), FormatAmount(other - ics));

    private static IcsFamilyComparisonRow TextComparisonRow(string item, string ics, string other, string note, string family) => new(family, item, ics, other, note);

    internal static string FormatRatio(double? value) => value?.ToString("P1", CultureInfo.CurrentCulture) ?? "N/A";

    /// <summary>
    /// A null ratio shows N/A. Otherwise an effective ratio gets no suffix, and an ineffective one
    /// is marked indicative or not effective; 0.125 shows as 12.5% in en-US.
    /// </summary>
    internal static string FormatCapitalRatio(IcsCalculationSummary s) => s.DashboardCapitalRatio is not { } value
        ? "N/A"
        : value.ToString("P1", CultureInfo.CurrentCulture) + (s.HasEffectiveCapitalRatio ? string.Empty : s.HasIndicativeCapitalRatio ? " (indicative)" : " (not effective)");
}
