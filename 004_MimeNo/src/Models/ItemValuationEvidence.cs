/*
 * Mutable holder for one item's valuation evidence: a note, a model, a reconciliation flag, two
 * scalar settings, a liability curve type, and lists of curves, payments, scenarios and
 * construction rows. The lists are get-only and start empty, so callers fill them in place.
 */
using System.Collections.Generic;

namespace MimeNo.Models;

public sealed class ItemValuationEvidence
{
    public string Note { get; set; } = string.Empty;

    public string Model { get; set; } = string.Empty;

    public bool Reconciled { get; set; }

    public List<CurvePoint> PricingCurves { get; } = [];

    public List<ItemValuationPayment> Payments { get; } = [];

    public List<ItemValuationScenario> Scenarios { get; } = [];

    public double DiscountBaseFloor { get; set; }

    public List<AssetValuationRow> AssetConstruction { get; } = [];

    public List<LiabilityValuationRow> LiabilityConstruction { get; } = [];

    public List<DerivativeValuationRow> DerivativeConstruction { get; } = [];

    public double FixedPricingSpread { get; set; }

    public CurveType LiabilityCurveType { get; set; }

    public List<SecuritiesFinancingCashflowRow> FinancingConstruction { get; } = [];
}
