namespace MimeNo.Engine.Canada;

using MimeNo.Models;
using System.Text.RegularExpressions;

/// <summary>
/// Pieces shared by the Canadian LICAT and MCT calculations: net assets, the net insurance best estimate, currency
/// rates, the derivative add-on category and notional, counterparty rating rows and the MCT class and amounts of a block
/// </summary>
public static class CanadaCommon
{
    /// <summary>Upper-cases and trims an identifier, treating null as an empty string.</summary>
    public static string Norm(string value) => (value ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>Indexes rows by an identifier, ignoring rows without one.</summary>
    public static Dictionary<string, T> ById<T>(IEnumerable<T>? rows, Func<T, string> id) =>
        (rows ?? [])
        .Where(x => !string.IsNullOrWhiteSpace(id(x)))
        .GroupBy(x => id(x).Trim(), StringComparer.OrdinalIgnoreCase)
        .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Net equity = total assets less total liabilities
    /// </summary>
    public static double NetAssets(CalculationSummary s) =>
        s.TotalAssets - s.BestEstimateLiabilities - s.OtherLiabilities - s.DerivativeLiabilities - s.FinancingLiabilities;

    /// <summary>
    /// The best estimate of the insurance blocks, floored at zero and net of the share ceded
    /// </summary>
    public static double NetInsuranceBestEstimate(RunModel run, CalculationPackage shared)
    {
        // A duplicate liability id keeps the first row's terms, so later rows with the same id are
        // ignored.
        var terms = run.Liabilities.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().InsuranceTerms, StringComparer.OrdinalIgnoreCase);
        return shared.Liabilities.Sum(x =>
        {
            // A block with no matching id, or with no insurance terms, is treated as fully
            // retained with nothing ceded.
            var ceded = terms.TryGetValue(x.Id, out var t) && t != null ? LicatLiabilityModel.CededShare(t) : 0d;
            return Math.Max(0, x.BaseBel) * (1 - ceded);
        });
    }

    /// <summary>Rate from Canadian dollars to the reporting currency, or null when there is no rate.</summary>
    public static double? CadRate(RunModel run)
    {
        try
        {
            // A rate that is not finite or not positive is reported as no rate, the same as a
            // lookup that throws.
            var r = FxConverter.Rate(run, "CAD", run.ReportingCurrency);
            return double.IsFinite(r) && r > 0 ? r : null;
        }
        catch (Exception e) when (e is InvalidOperationException or KeyNotFoundException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Rate from a foreign currency to the reporting currency, with 1 when there is no rate.</summary>
    public static double Fx(RunModel run, string? currency)
    {
        // The fallback of 1 leaves an amount unconverted when its currency has no rate, rather
        // than dropping it. Only the three listed exception types are caught.
        try { return FxConverter.Rate(run, currency, run.ReportingCurrency); }
        catch (Exception e) when (e is InvalidOperationException or KeyNotFoundException or ArgumentException) { return 1d; }
    }

    /// <summary>Years to maturity, from a maturity date or a number of years, floored at zero and zero when neither is usable.</summary>
    public static double MaturityYears(RunModel run, DateTime? maturityDate, double maturityYears)
    {
        // A maturity date takes precedence over the number of years. The day count divides by
        // 365.25, so 730 days gives about 2.0 years, and a past date gives zero.
        if (maturityDate is { } d)
            return Math.Max(0d, (d.Date - run.ValuationDate.Date).TotalDays / 365.25d);
        return double.IsFinite(maturityYears) ? Math.Max(0d, maturityYears) : 0d;
    }

    /// <summary>
    /// The add-on category of a derivative for the potential future exposure <para/>
    /// A credit derivative is Credit, a broader derivative is placed by its underlying risk type, any other derivative
    /// by its type name and, failing that, by whether its two legs are in different currencies
    /// </summary>
    public static string AddOnCategory(DerivativeInput d)
    {
        if (d.IsCreditDerivative) return "Credit";
        var t = Norm(d.DerivativeType);
        var underlying = Norm(d.BroaderTerms.UnderlyingRiskType);
        if (d.IsBroaderDerivative)
        {
            // An equity or index underlying is tested first, so an underlying naming both equity
            // and FX is Equity. An underlying with no recognised word defaults to InterestRate.
            if (underlying.Contains("EQUITY") || underlying.Contains("INDEX")) return "Equity";
            if (underlying.Contains("FX") || underlying.Contains("CURRENCY")) return "FxGold";
            if (underlying.Contains("GOLD")) return "FxGold";
            if (underlying.Contains("PRECIOUS") || underlying.Contains("SILVER") || underlying.Contains("PLATINUM")) return "PreciousMetals";
            if (underlying.Contains("COMMODIT") || underlying.Contains("ENERGY") || underlying.Contains("OIL")) return "Commodity";
            if (underlying.Contains("PROPERTY") || underlying.Contains("REAL ESTATE")) return "Commodity";
            return "InterestRate";
        }
        if (t.Contains("EQUITY")) return "Equity";
        if (t.Contains("FX") || t.Contains("CURRENCY") || t.Contains("CROSS")) return "FxGold";
        // A plain derivative whose type names no category becomes FxGold when its legs differ in
        // currency, compared ignoring case.
        if (!string.Equals(d.Leg1.Currency, d.Leg2.Currency, StringComparison.OrdinalIgnoreCase)) return "FxGold";
        return "InterestRate";
    }

    /// <summary>The summary notional of a derivative, in the reporting currency</summary>
    public static double Notional(RunModel run, DerivativeInput d)
    {
        if (d.IsCreditDerivative) return Math.Abs(d.CdsNotional) * Fx(run, d.CdsCurrency);
        if (d.IsBroaderDerivative)
        {
            // The settlement currency wins. The underlying currency is used only when no
            // settlement currency is given.
            var cur = string.IsNullOrWhiteSpace(d.BroaderTerms.SettlementCurrency) ? d.BroaderTerms.UnderlyingCurrency : d.BroaderTerms.SettlementCurrency;
            return Math.Abs(d.BroaderTerms.Notional) * Fx(run, cur);
        }
        return DerivativeTerms.TwoLegNotional(d, c => Fx(run, c));
    }

    /// <summary>Whether the derivative's counterparty is a central counterparty</summary>
    public static bool CentrallyCleared(DerivativeInput d) => DerivativeTerms.IsCentrallyCleared(d);

    /// <summary>The remaining life of a derivative used in the potential future exposure</summary>
    public static double ExposureMaturityYears(RunModel run, DerivativeInput d) => DerivativeTerms.ExposureMaturityYears(run, d);

    /// <summary>
    /// The exemption that reduces a derivative's potential future exposure to zero, or null when there is none. A trade on
    /// which the institution has sold an option effectively carries only the premium received as potential future
    /// exposure, so its potential future exposure is taken as zero, only a positive replacement cost is charged. A
    /// single currency floating/floating interest rate swap is likewise exempt from potential future exposure, only its
    /// replacement cost is charged
    /// </summary>
    public static string? AddOnExemption(DerivativeInput d)
    {
        if (DerivativeTerms.IsWrittenOption(d))
            return "Sold option: the premium has been received, so no potential future exposure; only a positive replacement cost would be charged.";
        if (DerivativeTerms.IsSingleCurrencyFloatFloat(d))
            return "Single-currency floating/floating swap: no potential future exposure; the replacement cost is charged.";
        return null;
    }

    /// <summary>True for a derivative whose add-on category is equity</summary>
    public static bool IsEquityDerivative(DerivativeInput d) => AddOnCategory(d) == "Equity";

    /// <summary>
    /// The rating row of a trade's counterparty. The rating the institution gave a derivative or financing line's
    /// counterparty takes precedence; otherwise it is the counterparty's ICS rating category, then its supplied
    /// credit quality step. Unrated when none of them gives a rated row.
    /// </summary>
    public static (string Row, string LinkSource) TradeRating(CanadaTradeLineInput? line, int? icsCategory, int? cqs, string column)
    {
        // The institution's own rating is used even when it maps to Unrated. The ICS category and
        // the credit quality step are consulted only when they give a rated row.
        if (!string.IsNullOrWhiteSpace(line?.CounterpartyRating))
            return (CanadaItemCatalog.RatingRow(line!.CounterpartyRating), $"Derivative / financing details, {column} ({line.CounterpartyRating.Trim()})");
        // The ICS category is looked up twice, once to test it and once to return it, so both
        // lookups must agree.
        if (icsCategory is { } ics && CanadaItemCatalog.RatingRowFromIcsCategory(ics) != "Unrated")
            return (CanadaItemCatalog.RatingRowFromIcsCategory(ics), $"ICS rating category {ics} of the counterparty");
        if (cqs is { } q && CanadaItemCatalog.RatingRowFromCqs(q) != "Unrated")
            return (CanadaItemCatalog.RatingRowFromCqs(q), $"Counterparty credit quality step {q}");
        return ("Unrated", "No counterparty rating supplied");
    }

    /// <summary>
    /// The MCT class of a block read from its product archetype and liability class, a non-life block being placed by its name <para/>
    /// A health block is accident and sickness; any other block is life insurance, outside the classes of the MCT
    /// </summary>
    public static (string MctClass, string Source) DefaultMctClass(LiabilityInput l)
    {
        // Only the product archetype and the liability class decide whether the block is non-life.
        // The name only chooses the class within non-life.
        var product = (l.InsuranceTerms?.ProductArchetype ?? string.Empty).ToLowerInvariant();
        var lineOfBusiness = (l.LiabilityClass ?? string.Empty).ToLowerInvariant();
        var name = (l.Name ?? string.Empty).ToLowerInvariant();
        bool Has(params string[] words) => words.Any(w => name.Contains(w, StringComparison.Ordinal));
        bool HasWord(params string[] words) => words.Any(w => Regex.IsMatch(name, $@"\b{Regex.Escape(w)}\b"));
        // Only a non-life or general block is placed by its name. A block named "motor" but
        // labelled life still falls through to the health or life test below.
        if (product.Contains("non-life") || lineOfBusiness.Contains("non-life") || lineOfBusiness.Contains("nonlife") || lineOfBusiness.Contains("general"))
        {
            // The checks run in order and the first match wins, so a name with both "car" and
            // "cargo" is read as automobile. "car" matches only as a whole word.
            if (Has("motor", "auto") || HasWord("car", "cars"))
                return (Has("personal accident") ? "Automobile — personal accident" : Has("damage", "physical", "other") ? "Automobile — other" : "Automobile — liability", "Inferred from the name (motor / automobile)");
            if (Has("household", "home", "homeowner", "personal property")) return ("Personal property", "Inferred from the name (household / home)");
            if (Has("marine", "cargo", "hull")) return ("Marine", "Inferred from the name (marine)");
            if (Has("aviation", "aircraft")) return ("Aircraft", "Inferred from the name (aircraft)");
            if (Has("surety", "bond")) return ("Surety", "Inferred from the name (surety)");
            if (Has("title")) return ("Title", "Inferred from the name (title)");
            // Credit protection must be tested before plain credit, because every "credit
            // protection" name also contains "credit".
            if (Has("credit protection")) return ("Credit protection", "Inferred from the name (credit protection)");
            if (Has("credit")) return ("Credit", "Inferred from the name (credit)");
            if (Has("liability", "casualty")) return ("Liability", "Inferred from the name (liability / casualty)");
            // This is tested after liability, so a "property liability" name is placed as
            // Liability.
            if (Has("property")) return ("Commercial property", "Inferred from the name (property)");
            return ("Other approved products", "Non-life block without a recognisable line in its name");
        }
        // A block that is not non-life and not health is life insurance, reported as outside the
        // MCT classes rather than rejected.
        if (product.Contains("health") || lineOfBusiness.Contains("health")) return ("Accident and sickness", "Health / disability block (accident and sickness)");
        return ("Out of scope — life insurance", "Life insurance block: outside the classes of the MCT");
    }

    /// <summary>
    /// The amounts of a block within an MCT. Incurred claims and unexpired coverage are taken as given on the
    /// Liabilities tab (IncurredClaims and UnexpiredCoverage), else inferred from the block: a claims provision block,
    /// or an accident and sickness block that is not a premium provision, has its net best estimate as incurred claims,
    /// a premium provision block has it as unexpired coverage; the premium is given there too (PremiumsReceived12m),
    /// else inferred as the policy count times the premium per policy. They are converted to the reporting currency and
    /// inferred amounts are net of the share ceded.
    /// </summary>
    public static MctAmounts MctBlockAmounts(RunModel run, LiabilityInput l, MctLiabilityLineInput? line, double bestEstimate, string mctClass, string columnPrefix)
    {
        // Missing insurance terms are treated as a default terms object, so the ceded share and
        // the premium fields take that object's defaults.
        var terms = l.InsuranceTerms ?? new InsuranceLiabilityTermsInput();
        var fx = Fx(run, l.Currency);
        var ceded = LicatLiabilityModel.CededShare(terms);
        // A negative best estimate is floored before netting, so a block never contributes a
        // negative amount. With a best estimate of 1,000 and 25% ceded, net is 750.
        var net = Math.Max(0d, bestEstimate) * (1d - ceded);
        var product = (terms.ProductArchetype ?? string.Empty).Trim();
        // The archetype is matched on its whole trimmed text, ignoring case. Any other wording
        // makes the block neither a premium nor a claims provision.
        var premiumBlock = product.Equals("Non-life premium provision", StringComparison.OrdinalIgnoreCase);
        var claimsBlock = product.Equals("Non-life claims provision", StringComparison.OrdinalIgnoreCase);
        // The share ceded is netted out of a block's best estimate
        var cededSuffix = ceded > 0 ? $" net of the {ceded:P0} ceded share" : string.Empty;
        double ic; string icSrc;
        if (line?.IncurredClaims is { } givenIc && double.IsFinite(givenIc)) { ic = Math.Max(0d, givenIc) * fx; icSrc = "Liabilities tab, " + columnPrefix + "IncurredClaims"; }
        else if (claimsBlock || (mctClass == "Accident and sickness" && !premiumBlock)) { ic = net; icSrc = "Best estimate of the block" + cededSuffix; }
        else { ic = 0; icSrc = premiumBlock ? "Premium provision block: no incurred claims" : "Not a P&C claims block"; }
        double uec; string uecSrc;
        // A given amount is floored at zero and converted, but it is not reduced by the ceded
        // share. Only the amounts inferred from the block are netted.
        if (line?.UnexpiredCoverage is { } givenUec && double.IsFinite(givenUec)) { uec = Math.Max(0d, givenUec) * fx; uecSrc = "Liabilities tab, " + columnPrefix + "UnexpiredCoverage"; }
        else if (premiumBlock) { uec = net; uecSrc = "Best estimate of the premium provision block" + cededSuffix; }
        else { uec = 0; uecSrc = claimsBlock ? "Claims provision block: no unexpired coverage" : "No unexpired coverage entered"; }
        double prem; string premSrc;
        if (line?.PremiumsReceived12m is { } givenP && double.IsFinite(givenP)) { prem = Math.Max(0d, givenP) * fx; premSrc = "Liabilities tab, " + columnPrefix + "PremiumsReceived12m"; }
        else { prem = Math.Max(0, terms.PolicyCount * terms.PremiumPerPolicy) * fx * (1 - ceded); premSrc = prem > 0 ? "PolicyCount × PremiumPerPolicy" + cededSuffix : "No premiums on the block"; }
        return new MctAmounts(ic, icSrc, uec, uecSrc, prem, premSrc, ceded);
    }

    /// <summary>The amounts of a block within a capital requirement column</summary>
    public sealed record MctAmounts(double IncurredClaims, string IncurredClaimsSource, double UnexpiredCoverage, string UnexpiredCoverageSource, double Premiums, string PremiumsSource, double CededShare);
}
