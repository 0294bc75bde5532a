using MimeNo.Models;

namespace MimeNo.Engine.Ics;

/// <summary>Look-through of funds to the assets they hold. A <b>Full Holdings</b> fund is
/// walked instrument by instrument: each leaf is an actual asset (or borrowing) row, and
/// nested funds are walked with multiplicative weights (a Full Holdings parent's weights sum
/// to 100%). An allocation-only fund is modelled by one proxy holding per allocation row.</summary>
public static class IcsFundLookThrough
{
    /// <summary>The leaves (descendant assets/borrowings with aggregated fund weights) under
    /// <paramref name="fundId"/>. Throws unless the fund is a well-formed Full Holdings
    /// definition whose holdings resolve to unique assets — the practitioner's
    /// "no holdings, no full model" gate (aggregated/target-only funds are rejected here).</summary>
    public static IReadOnlyList<IcsFundLeaf> Resolve(RunModel run, string fundId)
    {
        ArgumentNullException.ThrowIfNull(run);
        var leaves = new Dictionary<string, IcsFundLeaf>(StringComparer.OrdinalIgnoreCase);
        var stack = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var assets = run.Assets.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.ToArray(), StringComparer.OrdinalIgnoreCase);
        void Walk(string id, double parentWeight, int depth)
        {
            // The stack holds only the funds on the current path, so a fund reached twice through
            // separate branches is allowed, while one that reappears beneath itself throws. The
            // depth cap stops very deep nesting even without a cycle.
            if (depth > 32 || !stack.Add(id)) throw new InvalidOperationException("Full-holdings cycle or depth limit (32) at " + id + ".");
            try
            {
                var fs = run.Funds.Where(x => x.FundId.Equals(id, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (fs.Length != 1 || !fs[0].LookThroughMode.Equals("Full Holdings", StringComparison.OrdinalIgnoreCase))
                    throw fs.Length == 1
                        ? IcsBusinessDiagnostics.CoverageGap("A unique Full Holdings fund definition is required: " + id + ". Aggregated/target allocations are not full instrument models.",
                            "FUND_HOLDINGS_COVERAGE", "Aggregated or target fund allocations do not support instrument-level revaluation.")
                        : IcsBusinessDiagnostics.InputGap("A unique Full Holdings fund definition is required: " + id + ". Aggregated/target allocations are not full instrument models.",
                            "FUND_DEFINITION_REQUIRED", "Supply one definition for each missing or duplicated fund.");
                var rows = run.FundHoldings.Where(x => x.FundId.Equals(id, StringComparison.OrdinalIgnoreCase)).ToArray();
                // Negative rows are allowed only for assets, as borrowings. A negative fund row
                // would flip the sign of every weight beneath it. At least one positive row is
                // required so that a fund made only of borrowings is rejected.
                if (rows.Length == 0 || rows.Any(x => !double.IsFinite(x.Weight)) || !rows.Any(x => x.Weight > 0) || rows.Any(x => x.Weight < 0 && x.ReferenceType.Equals("Fund", StringComparison.OrdinalIgnoreCase))
                    || Math.Abs(rows.Sum(x => x.Weight) - 1d) > 1e-8)
                    throw new InvalidOperationException("Full-holdings weights must be finite and sum to 100%, net of any negative (borrowing) rows of assets: " + id + ".");
                if (rows.Any(x => string.IsNullOrWhiteSpace(x.HoldingId)) || rows.Select(x => x.HoldingId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != rows.Length)
                    throw new InvalidOperationException("HoldingIds must be non-blank and unique within fund " + id + ".");
                // Zero-weight rows are checked above for ids and finiteness but add no leaf, so an
                // unresolvable zero row does not throw.
                foreach (var h in rows.Where(x => x.Weight != 0))
                {
                    // Weights multiply down the tree. A 40% sub-fund holding a 25% asset gives
                    // that asset 10% of the top fund.
                    double w = parentWeight * h.Weight;
                    if (h.ReferenceType.Equals("Fund", StringComparison.OrdinalIgnoreCase)) Walk(h.ReferenceId, w, depth + 1);
                    else if (h.ReferenceType.Equals("Asset", StringComparison.OrdinalIgnoreCase) && assets.TryGetValue(h.ReferenceId, out var a) && a.Length == 1 && !a[0].IsFund)
                    {
                        var asset = a[0];
                        // An asset reached through several routes, directly or through nested
                        // funds, is merged into one leaf whose weight is the sum of the route
                        // weights. With 30% directly and 50% × 40% through a sub-fund, the leaf
                        // weight is 0.3 + 0.2 = 0.5.
                        leaves[asset.Id] = new IcsFundLeaf(asset,
                            w + (leaves.TryGetValue(asset.Id, out var previous) ? previous.Weight : 0d));
                    }
                    else throw new InvalidOperationException("Unresolved/non-unique holding " + h.HoldingId + ". Use ReferenceType=Fund for a nested fund.");
                }
            }
            finally { stack.Remove(id); }
        }
        Walk(fundId, 1d, 0);
        return leaves.Values.OrderBy(x => x.Asset.Id, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    // Allocation classes modelled as sovereign bonds.
    private static readonly string[] SovereignClasses = { "Sovereign bond", "Nominal gilt", "Inflation-linked gilt", "US Treasury", "US TIPS" };

    private static readonly string[] OtherEquityWords = { "private", "hedge", "alternative", "commodit", "unlisted", "infrastructure equity" };

    /// <summary>True when <paramref name="fundId"/> is a unique 'Aggregated Look-through' or
    /// 'Target / last reported allocation' definition that also has allocation rows of
    /// positive weight.</summary>
    public static bool IsAllocationFund(RunModel run, string fundId)
    {
        if (string.IsNullOrWhiteSpace(fundId)) return false;
        var fs = run.Funds.Where(x => x.FundId.Equals(fundId, StringComparison.OrdinalIgnoreCase)).ToArray();
        return fs.Length == 1
            && (fs[0].LookThroughMode.Equals("Aggregated Look-through", StringComparison.OrdinalIgnoreCase)
                || fs[0].LookThroughMode.Equals("Target / last reported allocation", StringComparison.OrdinalIgnoreCase))
            && run.FundAllocations.Any(x => x.FundId.Equals(fundId, StringComparison.OrdinalIgnoreCase) && x.Weight > 0);
    }

    /// <summary>The proxy leaf for each allocation row of an 'Aggregated Look-through' /
    /// 'Target / last reported allocation' fund:
    /// <list type="bullet">
    /// <item>fixed-income and debt classes → a generated annual-coupon instrument whose
    /// maturity reflects the stated duration (loans as bullet direct loans / mortgages,
    /// securitisations with CIC 64);</item>
    /// <item>property / real estate → a property leaf;</item>
    /// <item>cash / deposits → a cash leaf;</item>
    /// <item>anything else → an equity leaf, classified as listed equity (with the
    /// allocation's country as listing market) or other equity.</item>
    /// </list>
    /// Allocation weights (fraction of the parent fund MV) are normalised to sum to one.
    /// <paramref name="classifications"/> receives the equity classifications of the
    /// equity leaves.</summary>
    public static IReadOnlyList<IcsFundLeaf> AllocationLeaves(RunModel run, string fundId,
        out IReadOnlyList<IcsAssetClassificationInput> classifications)
    {
        ArgumentNullException.ThrowIfNull(run);
        // This throws unless exactly one definition exists. Callers are expected to check
        // IsAllocationFund first.
        var fund = run.Funds.Single(x => x.FundId.Equals(fundId, StringComparison.OrdinalIgnoreCase));
        // Zero rows are dropped before the uniqueness check, so a duplicated AllocationId on a
        // zero-weight row is accepted.
        var rows = run.FundAllocations.Where(x => x.FundId.Equals(fundId, StringComparison.OrdinalIgnoreCase) && x.Weight != 0).ToArray();
        var total = rows.Sum(x => x.Weight);
        // The 0.5% tolerance is far looser than the 1e-8 for full holdings, because reported
        // allocations are often rounded. The division by the total below rescales the weights so
        // they sum to exactly one.
        if (rows.Length == 0 || !rows.Any(x => x.Weight > 0) || !double.IsFinite(total) || Math.Abs(total - 1d) > 0.005)
            throw new InvalidOperationException("The allocation weights of fund " + fundId + " must be finite and sum to 100%, net of any negative (borrowing) rows (tolerance 0.5%).");
        if (rows.Select(x => x.AllocationId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != rows.Length)
            throw new InvalidOperationException("The AllocationIds of fund " + fundId + " must be unique.");
        var curves = new CurveSet(run.Curves, false);
        var result = new List<IcsFundLeaf>();
        var cls = new List<IcsAssetClassificationInput>();
        foreach (var a in rows)
        {
            var (asset, assetClassification) = AllocationHolding(run, fund, a, curves);
            // Each proxy is valued at 100, so the leaf weight alone carries its share of the fund.
            result.Add(new IcsFundLeaf(asset, a.Weight / total));
            if (assetClassification is not null) cls.Add(assetClassification);
        }
        classifications = cls;
        return result;
    }

    /// <summary>The model holding for one allocation row, at a market value of 100,
    /// classified by <see cref="InvestmentKinds"/>; equity-like shapes additionally carry
    /// their equity classification.</summary>
    private static (AssetInput Asset, IcsAssetClassificationInput? Classification) AllocationHolding(RunModel run, FundInput fund, FundAllocationInput a, CurveSet curves)
    {
        // The id is fund/allocation. It becomes the leaf's asset id and its issuer group, keeping
        // proxies from different funds apart.
        string id = fund.FundId + "/" + a.AllocationId;
        string reason = $"Allocation {a.AllocationId} of fund {fund.FundId} ({fund.LookThroughMode}): partial look-through";
        string name = $"{(string.IsNullOrWhiteSpace(fund.Name) ? fund.FundId : fund.Name)} — {a.AssetClass} ({a.AllocationId})";
        string assetClass = a.AssetClass ?? string.Empty;
        var kind = InvestmentKinds.OfAllocation(assetClass, fund.FundType);
        // Fixed income and debt: a generated annual-coupon instrument at the risk-free
        // rate plus the stated spread, with the spread calibrated to the value.
        if (InputCatalog.IsFixedIncomeAsset(assetClass) || InvestmentKinds.IsDebt(kind))
        {
            // Effective duration is preferred, then modified duration. One year is used when
            // neither is positive.
            double dur = a.EffectiveDuration > 0 ? a.EffectiveDuration : (a.ModifiedDuration > 0 ? a.ModifiedDuration : 1.0);
            double baseRate;
            // The curve is read at no less than 0.25 years. A missing curve or currency falls back
            // to a 3% base rate rather than failing the fund.
            try { baseRate = curves.Rate(run.Regime, a.Currency, CurveType.RFR, CurveScenario.Base, Math.Max(0.25, dur)); }
            catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or ArgumentException) { baseRate = 0.03; }
            // Negative spreads are ignored and the rate floors at 5 bp. This keeps r·dur positive,
            // so the logarithm below is defined.
            double rate = Math.Max(0.0005, (double.IsFinite(baseRate) ? baseRate : 0.03) + Math.Max(0.0, a.ValuationSpread));
            // Maturity: the term of a level annuity at the rate whose value factor equals the
            // duration; 1.5 × duration where no such term exists.
            double t = rate * dur < 0.95 ? -Math.Log(1.0 - rate * dur) / Math.Log(1.0 + rate) : dur * 1.5;
            var asset = Clone(SovereignClasses.Contains(assetClass, StringComparer.OrdinalIgnoreCase) ? "Sovereign bond"
                : InvestmentKinds.IsLoan(kind) ? "Direct loan / mortgage"
                : kind == "Infrastructure debt" ? "Infrastructure debt" : "Corporate bond", true);
            if (InvestmentKinds.IsLoan(kind))
            {
                asset.LoanSubtype = kind switch
                {
                    "Residential mortgage" => "Residential mortgage",
                    "Commercial mortgage" => "Commercial mortgage / CRE loan",
                    "Equity release mortgage" => "Residential mortgage",
                    "Policy loan" => "Policy loan",
                    _ => "Direct lending"
                };
                asset.LoanRepaymentType = "Bullet";
                // Collateral is set so that the loan of 100 has the stated LTV. An LTV of 0.8
                // gives a collateral value of 125.
                if (a.LoanToValue is double ltv && ltv > 0) asset.LoanCollateralValue = 100d / ltv;
            }
            // The clamp keeps generated terms within 3 months and 60 years, overriding the default
            // 1-year maturity from Clone.
            asset.MaturityYears = Math.Clamp(t, 0.25, 60);
            asset.CouponRate = rate;
            asset.CouponFrequency = 1;
            if (kind == "Securitisation") asset.CicCode = "64";
            asset.ValuationSpread = Math.Max(0.0, a.ValuationSpread);
            // The spread is recalibrated so that the generated cash flows price to the market
            // value of 100.
            asset.AutoCalibrateSpread = true;
            // Standard spread treatment unless stated, and the stated rating where given.
            asset.SpreadTreatment = string.IsNullOrWhiteSpace(a.SpreadTreatment) ? "Regular rated bond/loan" : a.SpreadTreatment;
            asset.AlvirioRatingOverride = a.AlvirioRating;
            // The CQS is applied only within the 0 to 6 range. Out-of-range values leave the
            // override unset.
            if (a.Cqs >= 0 && a.Cqs <= 6) asset.AlvirioCqsOverride = a.Cqs;
            // An unrated 'NR' is not added as an agency rating.
            if (!string.IsNullOrWhiteSpace(a.AlvirioRating) && !a.AlvirioRating.Equals("NR", StringComparison.OrdinalIgnoreCase))
                asset.Ratings.Add(new AssetRatingInput { Source = "S&P", Rating = a.AlvirioRating });
            asset.ValuationCashflowSource = "Generated";
            return (asset, null);
        }
        // Property and real estate take the property tier.
        if (assetClass.Contains("property", StringComparison.OrdinalIgnoreCase) || assetClass.Contains("real estate", StringComparison.OrdinalIgnoreCase))
            return (Clone("Property", false), null);
        // Cash and deposits.
        if (assetClass.Contains("cash", StringComparison.OrdinalIgnoreCase) || assetClass.Contains("deposit", StringComparison.OrdinalIgnoreCase))
            return (Clone("Cash / deposit", false), null);
        // Equity: listed equity with the country as listing market where the class names
        // equity and none of the other-equity words, 'Other equity' otherwise.
        bool listed = assetClass.Contains("equity", StringComparison.OrdinalIgnoreCase) && !OtherEquityWords.Any(w => assetClass.Contains(w, StringComparison.OrdinalIgnoreCase));
        // Only the equity fallthrough yields a classification. Bond, property and cash proxies
        // return null for it.
        var cls = new IcsAssetClassificationInput
        {
            AssetId = id,
            EquityCategory = listed ? "Listed equity" : "Other equity",
            EquityListingMarket = listed ? (string.IsNullOrWhiteSpace(a.Country) ? "Unknown" : a.Country) : string.Empty,
            Source = reason + (listed ? "; the market of the country taken as the listing market" : "; Other equity")
        };
        return (Clone("Equity", false), cls);

        AssetInput Clone(string assetClassName, bool interestRateSensitive)
        {
            return new AssetInput
            {
                Id = id,
                Name = name,
                AssetClass = assetClassName,
                Currency = a.Currency,
                Issuer = name,
                IssuerGroup = id,
                MarketValue = 100, Notional = 100, DirtyPricePer100 = 100,
                MaturityYears = 1.0,
                InterestRateSensitive = interestRateSensitive,
                LookThroughOnly = true
            };
        }
    }
}
