/*
 * Clamps each risk input at zero and aggregates the inputs in stages with CanadaMath.Quadratic and
 * SandPFactors correlations: market, each premium/reserve pair, non-life, life with and without
 * pandemic, then six top-level components. Two give-backs re-aggregate after one piece is taken
 * out and added back undiversified. The result holds every stage and its credit, the undiversified
 * sum minus the aggregate.
 */
using MimeNo.Engine.Canada;

namespace MimeNo.Engine.SandP;

public static class SandPDiversification
{
    /// <summary>
    /// Index of the non-life category whose aggregate the first give-back removes and adds back in
    /// full.
    /// </summary>
    public const int Financial = 3;

    public static SandPLevelDiversification Calculate(CanadaFactorBook b, SandPDiversificationInput x)
    {
        ArgumentNullException.ThrowIfNull(b); ArgumentNullException.ThrowIfNull(x);
        // Negative inputs count as zero, so they cannot lower any aggregate.
        double P(double v) => Math.Max(0, v);
        double[] marketRisks = [P(x.Equity), P(x.RealEstate), P(x.InterestRate)];
        double market = CanadaMath.Quadratic(marketRisks, SandPFactors.MarketCorrelation(b));
        double corr = SandPFactors.PremiumReserveCorrelation(b);
        var premiumReserve = new[,] { { 1d, corr }, { corr, 1d } };
        var nonLifeCategories = new double[7]; double exposure = 0;
        // Reads seven Premium and Reserve entries, so shorter lists throw; exposure keeps the
        // undiversified total.
        for (int i = 0; i < 7; i++) { double p = P(x.Premium[i]), r = P(x.Reserve[i]); exposure += p + r; nonLifeCategories[i] = CanadaMath.Quadratic(new[] { p, r }, premiumReserve); }
        var t36 = SandPFactors.NonLifeCorrelation(b); double nonLife = CanadaMath.Quadratic(nonLifeCategories, t36);
        var l38 = SandPFactors.LifeCorrelation(b);
        // Pandemic mortality enters the life total as an incremental component while it
        // retains its own market-side 33-by-34 contribution below.
        double[] life = [P(x.Mortality), P(x.Morbidity), P(x.Longevity), P(x.OtherLife)];
        // Taking rows and columns 0 to 3 drops pandemic, the fifth entry.
        double lifeOnly = CanadaMath.Quadratic(life, Sub(l38, 0, 1, 2, 3));
        double lifeTotal = CanadaMath.Quadratic([.. life, P(x.Pandemic)], l38);
        double hva = P(x.LongTermHealth) + P(x.VariableAnnuities);
        double market34 = lifeOnly + hva; double corr33x34 = SandPFactors.ImpliedCorrelation(market34, P(x.Pandemic), lifeTotal + hva);
        var m34 = SandPFactors.CategoryCorrelation(b, corr33x34);
        // GiveBack groups refer to this order: 0 market, 1 credit, 2 catastrophe, 3 non-life, 4
        // market34, 5 pandemic.
        var six = new[] { market, P(x.Credit), P(x.NaturalCatastrophe), nonLife, market34, P(x.Pandemic) };
        double combined = CanadaMath.Quadratic(six, m34);
        double business = nonLifeCategories[Financial]; double give34 = 0;
        if (business > 0)
        {
            var adjusted = (double[])nonLifeCategories.Clone(); adjusted[Financial] = 0; double without = CanadaMath.Quadratic(adjusted, t36);
            // Non-life is replaced by its total without Financial, and business is added back
            // linearly.
            give34 = GiveBack(m34, six, combined, [0, 1, 3], [2, 4, 5], [six[0], six[1], without], business);
        }
        double va = P(x.VariableAnnuities); double give36 = 0;
        // market34 is replaced by lifeOnly plus long-term health, and va is added back linearly.
        if (va > 0) give36 = GiveBack(m34, six, combined, [0, 1, 4], [2, 3, 5], [six[0], six[1], lifeOnly + P(x.LongTermHealth)], va);
        // The last five values are credits: the sum minus the aggregate at each stage, with the
        // final one also net of both give-backs.
        return new SandPLevelDiversification(market, nonLifeCategories.Sum(), nonLife, market34, corr33x34, combined, give34, give36,
            marketRisks.Sum() - market, exposure - nonLifeCategories.Sum(), nonLifeCategories.Sum() - nonLife, life.Sum() - lifeOnly, six.Sum() - combined - give34 - give36);
    }

    /// <summary>
    /// Combines groups A and B with the correlation implied by combined, rebuilds A from adjustedA
    /// plus business, and returns any rise over combined.
    /// </summary>
    private static double GiveBack(double[,] t36, double[] six, double combined, int[] groupA, int[] groupB, double[] adjustedA, double business)
    {
        double units = CanadaMath.Quadratic(groupA.Select(i => six[i]).ToArray(), Sub(t36, groupA));
        double otherUnits = CanadaMath.Quadratic(groupB.Select(i => six[i]).ToArray(), Sub(t36, groupB));
        double corr = SandPFactors.ImpliedCorrelation(units, otherUnits, combined);
        double miscUnits = CanadaMath.Quadratic(adjustedA, Sub(t36, groupA)) + business;
        // The clamp keeps the square root defined when corr is negative.
        double withBusiness = Math.Sqrt(Math.Max(0, miscUnits * miscUnits + otherUnits * otherUnits + 2 * corr * miscUnits * otherUnits));
        return Math.Max(0, withBusiness - combined);
    }
    /// <summary>
    /// With index [0, 1, 3], this copies rows and columns 0, 1 and 3 in that order.
    /// </summary>
    private static double[,] Sub(double[,] m, params int[] index)
    {
        int n = index.Length; var res = new double[n, n];
        for (int i = 0; i < n; i++) for (int j = 0; j < n; j++) res[i, j] = m[index[i], index[j]];
        return res;
    }
}
