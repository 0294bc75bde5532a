using MimeNo.Models;

namespace MimeNo.Engine.Singapore;

internal sealed partial class SgRbcCalculation
{
    // 4.3.3.4: the modified MA of a MA portfolio is the exposure-weighted average of factor × adjustment over its debt securities (government
    // debt left out; statutory board debt at the A factors scaled by the statutory board share; other debt at the long-term equivalent of its
    // credit quality class), less the amount by which the MA falls below the IP floor implied by the portfolio's corporate and qualifying
    // infrastructure debt.

    private void CalculateMaPrime()
    {
        var liabilities = _out.Liabilities.Where(x => x.LiabilityKind != "Other liability" && SgRbcItemCatalog.IsMaPortfolio(x.Portfolio));
        // The modified MA is worked out once per fund and MA portfolio and shared by all its
        // policy liabilities.
        foreach (var group in liabilities.GroupBy(x => (x.Fund, x.Portfolio)))
        {
            var assets = _out.Assets.Where(x => x.Fund == group.Key.Fund && x.Portfolio == group.Key.Portfolio).ToList();
            // Only positive exposures are kept, so the total is positive whenever debt is not
            // empty. Government debt is kept here, so it still counts in the weight denominator.
            var debt = assets.Where(x => SgRbcItemCatalog.IsDebtSecurity(x.Category) && x.Exposure > 0).ToList();
            double total = debt.Sum(x => x.Exposure);
            double weighted = 0d;
            foreach (var asset in debt)
            {
                // Remaining term is used first, then duration, then 0.
                double maturity = asset.RemainingTermYears ?? asset.Duration ?? 0d;
                double factor, adjustment;
                if (asset.Category == "Statutory board or recognised multilateral agency debt")
                {
                    // This requires the A factors and the statutory board share to exist for the
                    // book. Otherwise .Value throws.
                    var r = SgRbcFactors.MaPrime(_book, "A", maturity)!.Value;
                    factor = SgRbcFactors.StatutoryBoardShare(_book)!.Value * r.Item1;
                    adjustment = r.Item2;
                }
                else if (asset.Category == "Government debt (central government or central bank)")
                    continue;
                else
                {
                    var factors = SgRbcFactors.MaPrime(_book,
                        SgRbcItemCatalog.LongTermEquivalent(asset.CreditQualityClass), maturity);
                    // A class with no factors adds nothing but still counts in the total, which
                    // dilutes the average.
                    if (factors is null) continue;
                    factor = factors.Value.Item1;
                    adjustment = factors.Value.Item2;
                }
                // Worked example: 60 of corporate debt with F = 0.5 and CSadj = 1% plus 40 of
                // government debt gives 0.6 × 0.5 × 1% = 30 bp.
                weighted += asset.Exposure / total * adjustment * factor;
            }
            double portfolioTotal =
                assets.Where(x => x.Category != "Reinsurers' share of policy liabilities").Sum(x => x.Exposure);
            double portfolioLong =
                assets.Where(x => x.Category is "Corporate debt" or "Qualifying infrastructure debt")
                    .Sum(x => x.Exposure);
            // Worked example: 70 of corporate or infrastructure debt out of 100 of assets gives an
            // IP floor of 0.7 × IP. An empty portfolio gives 0.
            double instrumentIp = portfolioTotal > 1e-9 ? portfolioLong / portfolioTotal * _ip : 0d;
            var rows = group.ToList();
            // This is the plain average of the liabilities' committed MAs. It is 0 when none is
            // set.
            double committedMa = rows.Where(x => x.MatchingAdjustment is double)
                .Select(x => x.MatchingAdjustment!.Value).DefaultIfEmpty(0d).Average();
            // The shortfall of the MA below the floor reduces the modified MA, which never goes
            // below zero.
            double given = Math.Max(0d, instrumentIp - committedMa);
            double modified = Math.Max(0d, weighted - given);
            foreach (var row in rows)
            {
                // A duration that is missing, zero or negative leaves MaPrime and MaPrimeChange
                // untouched.
                if (row.LiabilityDuration is not > 0)
                {
                    row.CoverageNote = (row.CoverageNote + " No duration: the modified MA is not reflected.").Trim();
                    continue;
                }
                row.MaPrime = modified;
                // Only a positive net value moves: by net value × duration × the modified MA (4.3.3.4).
                row.MaPrimeChange = -Math.Max(0d, row.NetBestEstimate) * row.LiabilityDuration.Value * modified;
                row.CoverageNote = (row.CoverageNote + " Modified MA " + (modified * 1e4).ToString("0.0") +
                    " bp (Σ w × F × CSadj " + (weighted * 1e4).ToString("0.0") + " bp" +
                    (given > 0 ? ", less " + (given * 1e4).ToString("0.0") + " bp as the MA is below its IP floor " +
                        (instrumentIp * 1e4).ToString("0.0") + " bp" : string.Empty) +
                    "): the liability falls by " + (-row.MaPrimeChange).ToString("N0") + " in the credit spread scenario (4.3.3.4).").Trim();
            }
            if (debt.Count == 0)
                Issue("Information", "Credit spread", group.Key.Portfolio, "MA portfolio " + group.Key.Portfolio +
                    ": no debt securities with SGRBC_MaPortfolio, so the modified MA is zero.");
        }
    }
}
