/*
 * Holds one look-through holding row that links a fund to either an asset or another fund, with
 * each setter trimming or defaulting its value before SetProperty stores it.
 */
using System.Text.Json.Serialization;
using MimeNo.Infrastructure;

namespace MimeNo.Models;

/// <summary>
/// Holding database row for "Nested asset look-through", referencing an asset or another fund.
/// </summary>
public sealed class FundHoldingInput : ObservableObject
{
    private string _fundId = string.Empty;
    public string FundId { get => _fundId; set => SetProperty(ref _fundId, (value ?? string.Empty).Trim()); }

    private string _holdingId = Guid.NewGuid().ToString("N")[..8];
    public string HoldingId { get => _holdingId; set => SetProperty(ref _holdingId, string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N")[..8] : value.Trim()); }

    private string _referenceType = "Asset";
    /// <summary>
    /// Comparison ignores case, so "fund" or "FUND" store "Fund"; every other value, including
    /// null, a typo or "Asset", stores "Asset".
    /// </summary>
    public string ReferenceType { get => _referenceType; set => SetProperty(ref _referenceType, string.Equals(value, "Fund", StringComparison.OrdinalIgnoreCase) ? "Fund" : "Asset"); }

    private string _referenceId = string.Empty;
    public string ReferenceId { get => _referenceId; set => SetProperty(ref _referenceId, (value ?? string.Empty).Trim()); }

    private double _weight = 1;
    /// <summary>
    /// NaN and infinities are stored as 0, while negative and zero weights are kept.
    /// </summary>
    public double Weight { get => _weight; set => SetProperty(ref _weight, double.IsFinite(value) ? value : 0); }

    private string _notes = string.Empty;
    public string Notes { get => _notes; set => SetProperty(ref _notes, value ?? string.Empty); }
}
