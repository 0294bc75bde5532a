using MimeNo.Models;
using CommonCalc = MimeNo.Engine.Canada.CanadaCommon;

namespace MimeNo.Engine.SouthAfrica;

internal sealed partial class SamCalculation
{
    /// <summary>FSI 4.1 10.8: groups the concentration base by counterparty and
    /// kind, charges each group's share of the asset base above its threshold
    /// (excess × factor × asset base) and takes the square root of the summed
    /// squared requirements.</summary>
    private void CalculateConcentration()
    {
        // The reinsurers' share of the technical provisions is part of the asset
        // base unless reinsurance is entered as asset rows.
        double reinsurers = _reinsuranceRows ? 0
            : _out.Liabilities.Where(x => x.LiabilityKind != "Other liability")
                .Sum(x => Math.Max(0, x.ReinsurersShare));
        double assetBase = _out.Assets.Where(AssetComprising).Sum(x => x.Exposure) + reinsurers;
        // A zero or negative base writes an empty concentration row and stops before the share
        // division.
        if (assetBase <= 0)
        { MarketRow("Concentration", "", "", 0, 0, 0, true, "No assets in the concentration base"); return; }
        var results = CommonCalc.ById(_shared.Assets, x => x.Id);
        var entries = new List<ConcentrationEntry>();
        double government = 0, exempt = 0, unnamed = 0;
        // The LGD factor is read only when an entry actually needs exposure × LGD.
        var lgd = new Lazy<double>(() => SamFactors.ConcentrationLgd(_book).Value);
        // Rand government bonds of South Africa — direct positions and those
        // through funds — carry no concentration exposure.
        foreach (var a in _out.Assets.Where(a => AssetComprising(a) && a.Exposure > 0))
        {
            _assetLines.TryGetValue(a.AssetId, out var line);
            bool named = !string.IsNullOrWhiteSpace(line?.Counterparty);
            // Without a counterparty, the asset id is the key, so such an asset forms a group of
            // its own.
            string key = string.IsNullOrWhiteSpace(a.Counterparty) ? a.AssetId : a.Counterparty.Trim();
            string c = a.Category;
            if (c == "Government bond — South Africa" && IsZar(a.Currency))
            { government += a.Exposure; continue; }
            // Only a named property joins others under the counterparty. An unnamed one stays a
            // single property by itself.
            if (c == "Property") { entries.Add(new(named ? key : a.AssetId, "Single property", 0, a.Exposure, a)); continue; }
            // Interest-bearing items, bank deposits and cash at a bank enter at
            // exposure × LGD.
            bool type2Style = SamItemCatalog.IsInterestBearing(c) || c == "Bank deposit" || c == "Cash at a bank";
            // FSI 10.8: the concentration exposure of an unnamed type 2 asset or a
            // policy loan is excluded from the concentration risk (exposures to
            // many intermediaries and policyholders); a named one is a single name.
            if ((SamItemCatalog.IsType2(c) || c == "Policy loan") && !named) { unnamed += a.Exposure; continue; }
            if (c == "Collective investment scheme") { ConcentrationLookThrough(a, results.GetValueOrDefault(a.AssetId), named, key, entries, ref government, ref exempt, lgd); continue; }
            // Type 1 items enter at their Type 1 LGD in place of exposure. Other items enter at
            // exposure × LGD when interest-bearing or bank cash, and at full exposure otherwise.
            double ead = a.DefaultType == "Type 1" ? a.Type1Lgd
                : type2Style ? a.Exposure * lgd.Value
                : a.Exposure;
            if (ead <= 0) continue;
            var kind = "Single name";
            // Type 3 rand cash and bank deposits form the cash and short-term
            // deposits group of their bank.
            if (a.DefaultType == "Type 3" && (c == "Cash at a bank" || c == "Bank deposit") && IsZar(a.Currency))
            { kind = "Cash and short-term deposits at a South African bank"; key += " — cash and short-term deposits"; }
            // Covered bonds at steps 1 to 3 form their own group with the
            // covered-bond threshold.
            else if (c == "Covered bond")
            { int step = a.Step; if (step is >= 1 and <= 3) { kind = "Covered bonds"; key += " — covered bonds"; } }
            // Assets in the unrated set enter with step -1, whatever their stored step.
            entries.Add(new(key, kind, _unratedForConcentration.Contains(a.AssetId) ? -1 : a.Step, ead, a));
        }
        // The reinsurers' share of each block is a single name of its named
        // reinsurer at the reinsurer's step and Type 1 LGD; blocks without a named,
        // rated reinsurer are left out.
        double reinsurersExcluded = 0;
        if (!_reinsuranceRows)
        {
            // When liability ids repeat, ignoring case, the terms of the first row are used.
            var terms = _run.Liabilities.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().InsuranceTerms, StringComparer.OrdinalIgnoreCase);
            foreach (var row in _out.Liabilities.Where(x => x.LiabilityKind != "Other liability" && x.ReinsurersShare > 0))
            {
                string name = terms.GetValueOrDefault(row.LiabilityId)?.ReinsuranceCounterparty?.Trim() ?? string.Empty;
                // `!(x > 0)` also sends a NaN LGD to the excluded total. A block needs a name, a
                // step of at least 1 and a positive LGD to be assessed.
                if (name.Length == 0 || row.ReinsurerStep < 1 || !(row.Type1Lgd > 0))
                { reinsurersExcluded += row.ReinsurersShare; continue; }
                var a = new SamAssetChargeResult
                {
                    AssetId = row.LiabilityId, AssetName = "Reinsurers' share of " + row.Name,
                    Currency = row.Currency, Category = "Reinsurance asset", Counterparty = name,
                    Step = row.ReinsurerStep, BalanceSheetValue = row.ReinsurersShare,
                    Exposure = row.ReinsurersShare, DefaultType = "Type 1", Type1Lgd = row.Type1Lgd,
                };
                // The EAD here is the block's Type 1 LGD, not the reinsurers' share, which stays
                // in the asset base.
                entries.Add(new(name, "Single name", row.ReinsurerStep, row.Type1Lgd, a));
                Note(row, $"Reinsurers' share in the concentration risk as a single name of {name} (ReinsuranceCounterparty) at {SamItemCatalog.StepDisplay(row.ReinsurerStep)}.");
            }
        }
        var rows = new List<SamConcentrationResult>();
        foreach (var g in entries.GroupBy(x => (x.Key, x.Kind), new KeyKindComparer()))
        {
            double ead = g.Sum(x => x.Ead);
            // Groups with no positive EAD produce no row and no requirement.
            if (ead <= 0) continue;
            string kind = g.Key.Kind;
            int step; double threshold;
            if (kind == "Single property")
            { step = 0; threshold = SamFactors.PropertyThreshold(_book).Value; }
            else
            {
                // One step per group: the exposure-weighted step, unrated entries
                // counting as step 18; a wholly unrated group stays unrated.
                step = g.All(x => x.Step < 1) ? -1
                    : Math.Clamp((int)Math.Round(g.Sum(x => (x.Step >= 1 ? x.Step : 18) * x.Ead) / ead, MidpointRounding.AwayFromZero), 1, 18);
                // The group step is the weighted one, so a covered-bond group whose weighted step
                // rounds above 3 falls back to the ordinary threshold for that step.
                threshold = kind == "Covered bonds" && step <= 3 ? SamFactors.CoveredBondThreshold(_book).Value
                    : SamFactors.ConcentrationThreshold(_book, step, kind == "Cash and short-term deposits at a South African bank").Value;
            }
            double share = ead / assetBase;
            // For example, a share of 0.08 against a threshold of 0.05 leaves an excess of 0.03,
            // which is charged as 0.03 × factor × asset base.
            double excess = Math.Max(0d, share - threshold);
            double factor = 0, requirement = 0;
            if (excess > 0)
            {
                factor = kind == "Single property" ? SamFactors.PropertyConcentrationFactor(_book).Value
                    : SamFactors.ConcentrationFactor(_book, step).Value;
                requirement = excess * factor * assetBase;
            }
            // Each holding carries its part of the group's requirement.
            foreach (var x in g)
            {
                // A holding that ends up in more than one group is labelled "several single
                // names". A repeat of the same key, compared case-insensitively, keeps the key.
                x.Row.ConcentrationCounterparty = x.Row.ConcentrationCounterparty.Length == 0 || string.Equals(x.Row.ConcentrationCounterparty, g.Key.Key, StringComparison.OrdinalIgnoreCase)
                    ? g.Key.Key : "several single names";
                x.Row.ConcentrationExposure += x.Ead;
                // The group requirement is split by each entry's EAD share, so the holdings' parts
                // add back up to the group requirement. One holding may collect parts from several
                // groups.
                x.Row.ConcentrationRequirement += requirement * x.Ead / ead;
            }
            int holdings = g.Select(x => x.Row.AssetId).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            rows.Add(new()
            {
                Counterparty = g.Key.Key, Kind = kind, Step = step, Exposure = ead, AssetBase = assetBase,
                Share = share, Threshold = threshold, ExcessShare = excess, Factor = factor, Requirement = requirement,
                Note = $"{kind}: {holdings} holding(s), {(kind == "Single property" ? "g 0.12 above 5% (FSI 4.1 Attachment 5 Part B)" : step < 1 ? "unrated" : SamItemCatalog.StepDisplay(step))}" + (excess > 0 ? $"; XS {excess:P2} × g {factor:0.00} × assets (FSI 4.1 10.8)" : "; below the threshold"),
            });
        }
        int order = 0;
        // Charged groups come first, largest requirement and then largest share. Only the ten
        // largest-share uncharged groups follow, and Order numbers them 1..n in that sequence.
        foreach (var r in rows.OrderByDescending(x => x.Requirement).ThenByDescending(x => x.Share).Where(x => x.Requirement > 0)
            .Concat(rows.Where(x => x.Requirement <= 0).OrderByDescending(x => x.Share).Take(10)))
        { r.Order = ++order; _out.Concentrations.Add(r); }
        // Groups are taken as independent. For example, requirements 3 and 4 give 5, not 7.
        S.ConcentrationRisk = Math.Sqrt(rows.Sum(x => x.Requirement * x.Requirement));
        if (government > 0) Issue("Information", "Concentration", "", $"Rand bonds of the South African government ({government:N0}, direct and through the funds) are in the asset base but carry no concentration requirement (FSI 4.1 Attachment 5 Part C.1).");
        if (unnamed > 0) Issue("Information", "Concentration", "", $"Receivables and policy loans ({unnamed:N0}) without SAM_Counterparty are in the asset base but not assessed as single names: they are due from many intermediaries and policyholders (model assumption — enter SAM_Counterparty to assess one).");
        if (exempt > 0) Issue("Information", "Concentration", "", $"The look-through of the collective investment schemes names no issuer for {exempt:N0}: those exposures are taken as diversified and not assessed (FSI 4.1 Attachment 5 Part E; model assumption) — enter the issuers in the fund look-through, or SAM_Counterparty to assess the fund as one counterparty.");
        if (reinsurersExcluded > 0) Issue("Information", "Concentration", "", $"The reinsurers' share of the technical provisions ({reinsurersExcluded:N0}) is in the asset base; its blocks name no reinsurer, so it is not assessed as single names (enter ReinsuranceCounterparty on the blocks, or Reinsurance asset rows with SAM_Counterparty).");
        string rowKey = "Concentration", counterparty = "", rowKind = "";
        // Capital is reported as the negative of the plain sum of the requirements, while the √Σ²
        // total is carried separately.
        double capital = -rows.Sum(x => x.Requirement), llp = 0, mcr = S.ConcentrationRisk;
        bool ok = true;
        MarketRow(rowKey, counterparty, rowKind, capital, llp, mcr, ok, $"√Σ Conc² over {rows.Count(x => x.Requirement > 0)} counterparty(ies) above the threshold; asset base {assetBase:N0} (FSI 4.1 10)");
    }

    /// <summary>The single-name split of a collective investment scheme
    /// (FSI 4.1 10.8): a named fund, or one without gross look-through assets,
    /// is one single name. Otherwise each look-through exposure is scaled to the
    /// fund's exposure: South African rand government holdings are exempt,
    /// exposures without an issuer are unnamed, property is a single property,
    /// equity-like exposures enter at their value and the rest at value × LGD,
    /// with rand cash and deposits in the issuer's cash and short-term deposits
    /// group.</summary>
    private static void ConcentrationLookThrough(SamAssetChargeResult x, AssetResult result, bool named, string key, List<ConcentrationEntry> entries, ref double exempt, ref double unnamed, Lazy<double> lgd)
    {
        var exposures = result?.LookThroughExposures ?? [];
        double gross = FundLookThroughValuation.GrossAssets(exposures);
        double denominator = exposures.Sum(e => e.BaseValue);
        if (named || gross <= 0)
        { entries.Add(new(key, "Single name", x.Step, x.Exposure, x)); return; }
        // The fund's exposure is spread over the look-through in proportion to base values,
        // dividing by the base-value sum only when it is positive and below the gross assets, and
        // otherwise by the gross. For example, exposure 100, gross 200 and base sum 150 give a
        // scale of 100/150, so a line with base value 30 enters at 20.
        double scale = x.Exposure / (denominator > 1e-12 && denominator < gross ? denominator : gross);
        foreach (var e in exposures)
        {
            // Zero or negative look-through lines, such as shorts, are skipped, and they add
            // nothing to the exempt or unnamed totals.
            if (e.BaseValue <= 0) continue;
            double part = e.BaseValue * scale;
            if (part <= 0) continue;
            if (IsSaGovernmentRand(e)) { exempt += part; continue; }
            string issuer =
                !string.IsNullOrWhiteSpace(e.IssuerGroup) ? e.IssuerGroup.Trim()
                : (e.Issuer ?? string.Empty).Trim();
            if (issuer.Length == 0) { unnamed += part; continue; }
            string ac = (e.AssetClass ?? string.Empty).ToLowerInvariant();
            var (share, pmEx) = LookThroughEquity(e);
            // Equity-like exposures enter at their full scaled value. Other exposures enter at
            // value × LGD.
            bool pm = share + pmEx > 0;
            if (ac.Contains("property", StringComparison.Ordinal))
            { entries.Add(new(issuer, "Single property", 0, part, x)); continue; }
            bool cash = ac.Contains("cash", StringComparison.Ordinal) || ac.Contains("deposit", StringComparison.Ordinal);
            double ead = pm ? part : part * lgd.Value;
            bool cashRand = cash && string.Equals((e.Currency ?? string.Empty).Trim(), "ZAR", StringComparison.OrdinalIgnoreCase);
            // Only rand cash and deposits join the issuer's cash and short-term deposits group.
            // Other currencies stay in the issuer's single name.
            entries.Add(new(cashRand ? issuer + " — cash and short-term deposits" : issuer, cashRand ? "Cash and short-term deposits at a South African bank" : "Single name", LookThroughStep(e), ead, x));
        }
    }

    /// <summary>FSI 4.1 10: aggregates the market modules with the correlation
    /// matrix for the adverse nominal-rate and currency directions and adds the
    /// adjustment to technical provisions.</summary>
    private void AggregateMarket()
    {
        // A downward nominal direction counts only while the nominal interest charge is positive.
        bool nominalDown = S.NominalDirection == "Down" && S.InterestNominal > 0;
        bool depreciation = S.CurrencyDirection == "Depreciation";
        double[,] correlation = SamFactors.MarketCorrelation(_book, nominalDown, depreciation);
        var parts = new SamMarketParts(S.InterestRisk, S.EquityRisk, S.PropertyRisk, S.SpreadDefaultRisk, S.CurrencyRisk, S.ConcentrationRisk, S.IlliquidityRisk);
        // Negative module values count as zero in the undiversified total.
        S.MarketUndiversified = new[] { parts.Interest, parts.Equity, parts.Property, parts.SpreadDefault, parts.Currency, parts.Concentration, parts.Illiquidity }.Sum(x => Math.Max(0d, x));
        S.MarketDiversified = SamEngine.AggregateMarket(parts, correlation);
        S.AdjustmentTechnicalProvisions = Math.Max(0d, Item("AdjustmentSes"));
        // The market charge is floored at zero after the adjustment is added.
        S.MarketRisk = Math.Max(0d, S.MarketDiversified + S.AdjustmentTechnicalProvisions);
    }
}
