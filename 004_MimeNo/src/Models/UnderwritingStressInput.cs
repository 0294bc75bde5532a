/*
 * Holds one underwriting stress-test entry for a module and portfolio. It carries exposure figures
 * such as gross and net BEL, premiums and reserves, their sigmas, a loss amount per stress, a
 * catastrophe scenario label, reinsurance recoverables, and a source and note. Each numeric setter
 * clamps its value with Math.Max, so a negative entry is stored as 0 rather than rejected. Text
 * setters turn null into an empty string. No property here is computed from another, so nothing in
 * this class combines the figures.
 */
using System;
using System.Text.Json.Serialization;

using MimeNo.Infrastructure;

namespace MimeNo.Models;

public sealed class UnderwritingStressInput : ObservableObject
{
    private string _module = "Life";
    private string _portfolio = "Portfolio";
    private double _grossBel;
    private double _netBel;
    private double _premiums;
    private double _reserves;
    private double _premiumSigma;
    private double _reserveSigma;
    private double _premiumReserveLoss;
    private double _mortalityLoss;
    private double _longevityLoss;
    private double _disabilityLoss;
    private double _expenseLoss;
    private double _revisionLoss;
    private double _lapseUpLoss;
    private double _lapseDownLoss;
    private double _massLapseLoss;
    private double _lapseLoss;
    private double _catastropheLoss;
    private string _catastropheScenario = string.Empty;
    private double _reinsuranceRecoverables;
    private string _source = string.Empty;
    private string _note = string.Empty;

    public string Module
    {
        get => _module;
        set
        {
            var normalized = UnderwritingStressModules.Normalize(value);
            // Empty or whitespace normalization results fall back to "Life", and the display name
            // is re-notified only when the stored module changed.
            if (!SetProperty(ref _module, string.IsNullOrWhiteSpace(normalized) ? "Life" : normalized)) return;
            RaisePropertyChanged(nameof(ModuleDisplayName));
        }
    }

    /// <summary>
    /// Excluded from JSON because it is recomputed from Module on every read.
    /// </summary>
    [JsonIgnore]
    public string ModuleDisplayName => UnderwritingStressModules.DisplayName(Module);

    public string Portfolio
    {
        get => _portfolio;
        // Null becomes an empty string, not the initial "Portfolio" default.
        set => SetProperty(ref _portfolio, value is null ? string.Empty : value);
    }

    /// <summary>
    /// For example, setting -250 stores 0; the same floor applies to every numeric property below.
    /// </summary>
    public double GrossBel
    {
        get => _grossBel;
        set => SetProperty(ref _grossBel, Math.Max(0d, value));
    }

    public double NetBel
    {
        get => _netBel;
        set => SetProperty(ref _netBel, Math.Max(0d, value));
    }

    public double Premiums
    {
        get => _premiums;
        set => SetProperty(ref _premiums, Math.Max(0d, value));
    }

    public double Reserves
    {
        get => _reserves;
        set => SetProperty(ref _reserves, Math.Max(0d, value));
    }

    /// <summary>
    /// Sigmas share the zero floor, so a sigma of 0 is accepted.
    /// </summary>
    public double PremiumSigma
    {
        get => _premiumSigma;
        set => SetProperty(ref _premiumSigma, Math.Max(0d, value));
    }

    public double ReserveSigma
    {
        get => _reserveSigma;
        set => SetProperty(ref _reserveSigma, Math.Max(0d, value));
    }

    public double PremiumReserveLoss
    {
        get => _premiumReserveLoss;
        set => SetProperty(ref _premiumReserveLoss, Math.Max(0d, value));
    }

    public double MortalityLoss
    {
        get => _mortalityLoss;
        set => SetProperty(ref _mortalityLoss, Math.Max(0d, value));
    }

    public double LongevityLoss
    {
        get => _longevityLoss;
        set => SetProperty(ref _longevityLoss, Math.Max(0d, value));
    }

    public double DisabilityLoss
    {
        get => _disabilityLoss;
        set => SetProperty(ref _disabilityLoss, Math.Max(0d, value));
    }

    public double ExpenseLoss
    {
        get => _expenseLoss;
        set => SetProperty(ref _expenseLoss, Math.Max(0d, value));
    }

    public double RevisionLoss
    {
        get => _revisionLoss;
        set => SetProperty(ref _revisionLoss, Math.Max(0d, value));
    }

    public double LapseUpLoss
    {
        get => _lapseUpLoss;
        set => SetProperty(ref _lapseUpLoss, Math.Max(0d, value));
    }

    public double LapseDownLoss
    {
        get => _lapseDownLoss;
        set => SetProperty(ref _lapseDownLoss, Math.Max(0d, value));
    }

    public double MassLapseLoss
    {
        get => _massLapseLoss;
        set => SetProperty(ref _massLapseLoss, Math.Max(0d, value));
    }

    /// <summary>
    /// LapseLoss is stored on its own; nothing here derives it from the up, down or mass lapse
    /// losses.
    /// </summary>
    public double LapseLoss
    {
        get => _lapseLoss;
        set => SetProperty(ref _lapseLoss, Math.Max(0d, value));
    }

    public double CatastropheLoss
    {
        get => _catastropheLoss;
        set => SetProperty(ref _catastropheLoss, Math.Max(0d, value));
    }

    public string CatastropheScenario
    {
        get => _catastropheScenario;
        // Unlike the other text fields, the scenario label is also trimmed, so "  Flood " is
        // stored as "Flood".
        set => SetProperty(ref _catastropheScenario, (value ?? string.Empty).Trim());
    }

    /// <summary>
    /// Recoverables are floored at zero as well, and nothing here subtracts them from any loss.
    /// </summary>
    public double ReinsuranceRecoverables
    {
        get => _reinsuranceRecoverables;
        set => SetProperty(ref _reinsuranceRecoverables, Math.Max(0d, value));
    }

    public string Source
    {
        get => _source;
        set => SetProperty(ref _source, value is null ? string.Empty : value);
    }

    public string Note
    {
        get => _note;
        set => SetProperty(ref _note, value is null ? string.Empty : value);
    }
}
