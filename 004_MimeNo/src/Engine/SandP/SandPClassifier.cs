/*
 * Turns a run's asset and liability tapes and country data into the classified inputs a rating
 * agency's insurance capital criteria need: run-level context, one profile per asset, liability
 * and trade, and merged non-life volumes. Context must be built first, because Step4, both
 * Classify overloads and NonLifeVolumes read its domicile, insurer type, economic risk overrides
 * and step-4 adjustments. Each resolver climbs the same ladder: a value entered on the line wins,
 * then data on the tapes, then a stated default, and it returns a source text beside the value so
 * the report can show where the value came from. Ratings run through the criteria's steps: an
 * entered rating (step 0), the agency's own rating, the lowest other rating, a credit quality
 * step, the sector and economic risk group table, and finally a fixed fallback category.
 * NonLifeVolumes picks one of three sources, classifying each liability through Classify when it
 * falls to the last, and merges volumes on the same line.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.SandP;

/// <summary>
/// Reads the inputs of the S&amp;P capital criteria from the run: the asset and liability tapes
/// and the country files. Where a value rests on a model assumption the tapes do not contain, its
/// source text says so, and it can be overridden on the S&amp;P tab.
/// </summary>
public static class SandPClassifier
{
    /// <summary>
    /// Appended to source texts wherever a value rests on an inference the tapes cannot confirm, so
    /// the reader can spot it and enter the value on the line instead.
    /// </summary>
    public const string Assumption = "model assumption";

    /// <summary>
    /// The input is trimmed and upper-cased first, so " gbp " gives "GB" and null gives the empty
    /// string. Any code not listed, the euro among them, also returns the empty string, which every
    /// caller here treats as no country and passes over to its next fallback. CNY and CNH both give
    /// CN.
    /// </summary>
    public static string CountryOfCurrency(string currency) => (currency ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "GBP" => "GB",
        "USD" => "US",
        "JPY" => "JP",
        "CHF" => "CH",
        "CAD" => "CA",
        "AUD" => "AU",
        "NZD" => "NZ",
        "HKD" => "HK",
        "SGD" => "SG",
        "ZAR" => "ZA",
        "CNY" or "CNH" => "CN",
        "KRW" => "KR",
        "TWD" => "TW",
        "SEK" => "SE",
        "NOK" => "NO",
        "DKK" => "DK",
        "ISK" => "IS",
        "PLN" => "PL",
        "CZK" => "CZ",
        "HUF" => "HU",
        "RON" => "RO",
        "ILS" => "IL",
        "INR" => "IN",
        "MYR" => "MY",
        "THB" => "TH",
        "IDR" => "ID",
        "PHP" => "PH",
        "VND" => "VN",
        "MXN" => "MX",
        "BRL" => "BR",
        "CLP" => "CL",
        "COP" => "CO",
        "PEN" => "PE",
        "ARS" => "AR",
        "BMD" => "BM",
        "AED" => "AE",
        "SAR" => "SA",
        "QAR" => "QA",
        "KWD" => "KW",
        "BHD" => "BH",
        "OMR" => "OM",
        "TRY" => "TR",
        "KZT" => "KZ",
        "MOP" => "MO",
        "EGP" => "EG",
        "NGN" => "NG",
        "KES" => "KE",
        "MAD" => "MA",
        "RUB" => "RU",
        "UAH" => "UA",
        "RSD" => "RS",
        "BGN" => "BG",
        _ => string.Empty,
    };

    /// <summary>The run-level inputs. The domicile falls back to the reporting currency's country
    /// (a model assumption) and the insurer's type to the liabilities book.</summary>
    public static SandPContext Context(RunModel run)
    {
        // Missing inputs or settings are replaced with empty objects, so the reads below need no
        // null checks and behave as if nothing had been entered.
        var inputs = run.SandP ?? new SandPInputs();
        var settings = inputs.Settings ?? new SandPSettingsInput();
        var country = SandPCountries.Code(settings.Domicile);
        // Domicile ladder: the tab's Domicile when it normalises to a country code, else the
        // reporting currency's country flagged as a model assumption, else empty. An empty
        // domicile is carried into the context, and the later country ladders treat it as absent.
        var (domicile, domicileSource) = country.Length > 0
            ? (country, "S&P tab, Domicile")
            : CountryOfCurrency(run.ReportingCurrency) is { Length: > 0 } byCurrency
                ? (byCurrency, $"The country of the reporting currency {run.ReportingCurrency} ({Assumption}; set Domicile)")
                : (string.Empty, "No domicile: set Domicile on the S&P tab");

        // Economic risk group overrides keyed by the normalised two-letter code; the map is handed
        // to the context as EconomicRiskOverrides.
        var overrides = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var group in inputs.EconomicRiskGroups ?? new List<SandPEconomicRiskGroupInput>())
        {
            var code = SandPCountries.Code(group.Country);
            // Rows with an unrecognised country or a group outside 1 to 10 are dropped without a
            // message, and a later row for the same country replaces an earlier one: rows (GB, 3)
            // then (GB, 5) leave 5.
            if (code.Length > 0 && group.Group >= 1 && group.Group <= 10)
                overrides[code] = group.Group;
        }

        // One adjustment per step-4 item, in catalogue order; Step4 indexes this list by the
        // sector's enum value, so position i serves sector i. Each value is clamped to −1..1 and
        // rounded half to even, so a missing value or 0.5 gives 0, 0.7 gives 1 and 3 gives 1.
        var adjustments = SandPItemCatalog.Step4Items
            .Select(key => (int)Math.Round(Math.Clamp(inputs.Item(key) ?? 0, -1d, 1d)))
            .ToList();

        // The entered insurer type after normalisation; an empty result means nothing usable was
        // entered and the type is inferred below.
        var entered = SandPItemCatalog.NormalizeInsurerType(settings.InsurerType);
        var (insurerType, insurerTypeSource) = (entered, "S&P tab, InsurerType");
        if (insurerType.Length == 0)
        {
            // Life and non-life liabilities together give Composite, non-life alone gives
            // Non-life, and anything else gives Life, including a run with no liabilities, where
            // both flags are false.
            var anyLife = run.Liabilities.Any(l => !IsNonLifeArchetype(l));
            var anyNonLife = run.Liabilities.Any(IsNonLifeArchetype);
            insurerType = anyLife && anyNonLife ? "Composite" : anyNonLife ? "Non-life" : "Life";
            insurerTypeSource = "Inferred from the liabilities";
        }

        return new SandPContext
        {
            Domicile = domicile,
            DomicileSource = domicileSource,
            InsurerType = insurerType,
            InsurerTypeSource = insurerTypeSource,
            EconomicRiskOverrides = overrides,
            Step4Adjustments = adjustments,
            ReportingCurrency = run.ReportingCurrency,
        };
    }

    /// <summary>
    /// A liability is non-life when its archetype is one of the two non-life provision archetypes,
    /// or when its class, with hyphens removed, contains "nonlife" in any case. So "Non-Life motor"
    /// qualifies while "Non life motor", with a space, does not. Context and the liability Classify
    /// both rely on this test.
    /// </summary>
    private static bool IsNonLifeArchetype(LiabilityInput l)
    {
        var archetype = (l.InsuranceTerms?.ProductArchetype ?? string.Empty).Trim();
        return archetype is "Non-life premium provision" or "Non-life claims provision"
            || (l.LiabilityClass ?? string.Empty).Replace("-", string.Empty, StringComparison.Ordinal)
                .Contains("nonlife", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The rating a credit quality step stands for: 0 = AAA … 6 = CCC.</summary>
    public static SandPRating FromCqs(int cqs) => cqs switch
    {
        <= 0 => SandPRating.AAA,
        1 => SandPRating.AA,
        2 => SandPRating.A,
        3 => SandPRating.BBB,
        4 => SandPRating.BB,
        5 => SandPRating.B,
        _ => SandPRating.CCC,
    };

    /// <summary>The NAIC designation 1 … 6 read as the lowest category of its step — A, BBB, BB,
    /// B, CCC, CCC.</summary>
    public static SandPRating FromNaic(int designation) => designation switch
    {
        <= 1 => SandPRating.A,
        2 => SandPRating.BBB,
        3 => SandPRating.BB,
        4 => SandPRating.B,
        _ => SandPRating.CCC,
    };

    /// <summary>
    /// Keeps only the letters of the source, upper-cased, and compares them with the agency's
    /// spellings, so spaces, punctuation, ampersands and case do not matter; any source whose
    /// letters start with the global-ratings prefix also counts. A null source becomes empty and
    /// matches nothing.
    /// </summary>
    private static bool IsSandPSource(string source)
    {
        var letters = new string((source ?? string.Empty).Where(char.IsLetter).ToArray()).ToUpperInvariant();
        return letters is "SP" or "SANDP" or "STANDARDPOORS" or "STANDARDANDPOORS" or "SPGLOBAL"
            or "SPGLOBALRATINGS" or "STANDARDPOOR" || letters.StartsWith("SPGLOBAL", StringComparison.Ordinal);
    }

    /// <summary>Steps 1 to 3 · the rating of the instrument: an S&amp;P rating first (step 1),
    /// otherwise the lowest of the ratings the asset carries on other scales (step 2). An explicit
    /// credit quality step is step 3's rating.</summary>
    public static SandPRatingInput? RatedInput(AssetInput asset)
    {
        // Blank ratings and those whose canonical notch is NR are removed before any step, so they
        // can neither win step 1 nor be compared in step 2.
        var ratings = (asset.Ratings ?? new ObservableCollection<AssetRatingInput>())
            .Where(r => !string.IsNullOrWhiteSpace(r.Rating) && RatingScale.CanonicalNotch(r.Rating) != "NR")
            .ToList();

        // Step 1 takes the first own-agency entry, in list order, whose text parses; an unparsable
        // one is skipped for the next. Own-agency entries that all fail to parse are still left
        // out of step 2.
        foreach (var entry in from r in ratings where IsSandPSource(r.Source) select r)
            if (SandPFactors.TryParseRating(entry.Rating, out var rating))
                return new SandPRatingInput(rating, 1, $"S&P rating {entry.Rating} (step 1)");

        // Step 2 considers every other-source rating that parses; the tuple keeps the source and
        // raw text for the message.
        var other = ratings.Where(r => !IsSandPSource(r.Source))
            .Select(r => (r.Source, r.Rating, Parsed: SandPFactors.TryParseRating(r.Rating, out var rating), rating))
            .Where(x => x.Parsed).ToList();
        if (other.Count > 0)
        {
            // The largest enum value is taken as the lowest rating, which depends on SandPRating
            // values rising as credit quality falls. On a tie First returns the earliest listed
            // entry, because OrderByDescending is a stable sort.
            var lowest = other.OrderByDescending(x => (int)x.rating).First();
            // One rating adds nothing to the text; three parsed ratings add ", the lowest of 3
            // ratings".
            var extra = other.Count > 1 ? $", the lowest of {other.Count} ratings" : string.Empty;
            return new SandPRatingInput(lowest.rating, 2,
                $"{lowest.Source} rating {lowest.Rating} read as {SandPFactors.RatingLabel(lowest.rating)} (step 2{extra}; {Assumption})");
        }

        // Step 3 is reached only when no rating parsed; a credit quality step outside 0 to 6 is
        // ignored and the method returns null.
        if (asset.AlvirioCqsOverride is { } cqs && cqs is >= 0 and <= 6)
        {
            // FromCqs reads the step as one category per step, e.g. step 3 gives BBB and step 6
            // gives CCC.
            var rating = FromCqs(cqs);
            return new SandPRatingInput(rating, 3, $"Entered credit quality step {cqs} read as {SandPFactors.RatingLabel(rating)} (step 3; the lowest category of the step)");
        }

        // Null tells the caller that steps 1 to 3 gave nothing: ResolveRating then goes to Step4,
        // while the recoverable classes in Classify fall to 'B'.
        return null;
    }

    /// <summary>Step 4 · the rating of an unrated counterparty or issuer: its sector and the
    /// economic risk group of its country (Table 38), adjustable one category either way on the
    /// S&amp;P tab; 'CCC' (step 5) where the group is not known.</summary>
    public static SandPRatingInput Step4(
        SandPContext context, string sector, string countryCode, string countrySource)
    {
        // The context supplies the group and the text naming where it came from. A null group ends
        // at step 5 with CCC, and the message names the country when one was given.
        var (group, groupSource) = context.EconomicRiskGroup(countryCode);
        if (group is not { } g)
            return new SandPRatingInput(
                SandPRating.CCC, 5,
                countryCode.Length == 0
                    ? "Not rated and no country (step 5: 'CCC')"
                    : $"Not rated and {groupSource.ToLowerInvariant()} for {countryCode} (step 5: 'CCC'; give the country a group on the S&P tab)");

        // An unknown sector text counts as nonfinancial corporates, so it also takes that sector's
        // step-4 adjustment.
        var sectorValue = SectorOf(sector);
        var adjustment = context.Step4Adjustments[(int)sectorValue];
        // Step4RatingInput combines the sector, the group and the adjustment; the message then
        // says up for +1, down for −1 and nothing for 0.
        var rating = SandPFactors.Step4RatingInput(sectorValue, g, adjustment);
        var moved = adjustment == 0 ? string.Empty : ", moved " + (adjustment > 0 ? "up" : "down") + " one category on the S&P tab";
        return new SandPRatingInput(
            rating, 4,
            $"Not rated: {sector}, economic risk group {g} of {countryCode} ({groupSource}; {countrySource}), Table 38{moved} (step 4)");
    }

    /// <summary>The S&amp;P sector a sector name stands for; nonfinancial corporates where none
    /// matches.</summary>
    public static SandPSector SectorOf(string sector) => sector switch
    {
        "Sovereign and public finance" => SandPSector.SovereignPublicFinance,
        "Financials" => SandPSector.Financials,
        "Structured finance — senior" => SandPSector.StructuredFinanceSenior,
        "Structured finance — mezzanine" => SandPSector.StructuredFinanceMezzanine,
        "Structured finance — junior" => SandPSector.StructuredFinanceJunior,
        _ => SandPSector.NonfinancialCorporates,
    };

    // ---- The asset classes (S&P tab) ------------------------------------------------------

    /// <summary>
    /// The S&amp;P asset class of one asset: an explicit SP_Class, or the class, CIC, subtype and
    /// securitisation the tapes carry, read into the SP_Class words the S&amp;P tab's dropdown uses.
    /// </summary>
    public static SandPAssetProfile Classify(
        RunModel run,
        SandPContext context,
        AssetInput asset,
        AssetResult result,
        SandPAssetLineInput? line)
    {
        // One lower-cased text holds the name, issuer, issuer group and both subtype displays,
        // padded with a space on each side so keywords written with a leading or trailing space,
        // like " bank" or " re ", can match at either end. Null parts interpolate as empty.
        var text = $" {asset.Name} {asset.Issuer} {asset.IssuerGroup} {asset.LoanSubtypeDisplay} {asset.AlternativeSubtypeDisplay} ".ToLowerInvariant();
        // Has is an ordinal substring test on that text, effectively case-insensitive because
        // every keyword here is lower case; it also matches inside longer words, so "private"
        // matches "privately". DefaultClass, ResolveSector and ResolveRecovery all receive it.
        bool Has(params string[] words) => words.Any(w => text.Contains(w, StringComparison.Ordinal));

        // A non-null securitisation profile outranks the asset class in DefaultClass, gives a
        // structured finance sector and recovery category 4, and makes the exposure amortising for
        // the tenor.
        var securitisation = SecuritisationProfiles.Of(run, asset);

        // An SP_Class the catalogue recognises is used as is; an empty normalised value sends the
        // asset to DefaultClass.
        var entered = SandPItemCatalog.NormalizeAssetClass(line?.Class);
        var (assetClass, classSource) = entered.Length > 0
            ? (entered, "Assets tab, SP_Class")
            : DefaultClass(run, asset, result, securitisation, Has);

        var countryCode = SandPCountries.Code(line?.Country);
        // Country ladder: SP_Country, then the issuer's country, then the currency's country, then
        // the domicile, which may itself be empty; the source text records the rung used and is
        // reused in the rating messages.
        var (country, countrySource) =
            countryCode.Length > 0 ? (countryCode, "Assets tab, SP_Country")
            : SandPCountries.Code(asset.IssuerCountry) is { Length: > 0 } byIssuer ? (byIssuer, "issuer country")
            : CountryOfCurrency(asset.Currency) is { Length: > 0 } byCcy
                ? (byCcy, "no issuer country: the country of the currency " + asset.Currency)
            : (context.Domicile, context.Domicile.Length > 0 ? "no issuer country: the domicile" : "no issuer country or domicile");

        // The sector is resolved for every class, since the rating ladder for bonds and loans
        // needs it for step 4.
        var (sector, sectorSource) = ResolveSector(asset, line, securitisation, Has);

        // TenorBand turns the years into the band the factor tables use; 0 years is what
        // ResolveTenor gives when it finds no maturity.
        var (tenor, tenorSource) = ResolveTenor(run, asset, result, line, securitisation);
        var tenorBand = SandPFactors.TenorBand(tenor);

        // Defaults for the class-specific fields: only the branches below set them, so an equity
        // or real estate asset keeps a null rating, recovery category 0 and the CCC+ or lower bank
        // band.
        var recovery = 0;
        var recoverySource = string.Empty;
        SandPRatingInput? rating = null;
        var bankBand = SandPBankDepositBand.CCCPlusOrLower;
        // A bond or loan gets a recovery category and a rating through the full hierarchy of
        // ResolveRating.
        if (assetClass == "Bond or loan")
        {
            (recovery, recoverySource) = ResolveRecovery(asset, line, securitisation, sector, Has);
            rating = ResolveRating(context, asset, line, sector, country, countrySource);
        }
        else if (assetClass == "Bank deposit")
        {
            // A bank deposit's rating is the entered one or, failing that, the step-4 rating of
            // the sovereign sector in the bank's country; the deposit band is read from whichever
            // rating results.
            rating = TryEntered(line?.RatingInput, "Assets tab, SP_RatingInput (the local currency sovereign rating)")
                     ?? Step4(context, "Sovereign and public finance", country, countrySource + ", the bank's domicile");
            bankBand = SandPFactors.BankDepositBand(rating.Rating);
        }
        else if (assetClass is "Reinsurance recoverable" or "Corporate-owned life insurance")
            rating = TryEntered(line?.RatingInput, "Assets tab, SP_RatingInput")
                     ?? RatedInput(asset) ?? new SandPRatingInput(
                         SandPRating.B, 5,
                         "Counterparty not rated by steps 1-3: 'B' (the text after Tables 10 and 12)");
        else if (assetClass is "Commercial mortgage" or "Residential mortgage")
            recovery = 0;

        // Equity market group: an entered group 1 to 4, else 1 for a hedge fund, else the
        // country's group from Table 39; the source text follows the same order.
        var equityGroup = line?.EquityGroup is >= 1 and <= 4 ? line.EquityGroup.Value
                          : assetClass == "Hedge fund" ? 1
                          : SandPCountries.EquityMarketGroup(country);
        var groupSource = line?.EquityGroup is not null ? "Assets tab, SP_EquityGroup"
                          : assetClass == "Hedge fund" ? "Hedge fund: equity market group 1 (the text after Table 14)"
                          : "Table 39 for " + (country.Length > 0 ? country : "an unknown country");

        // Real estate group: an entered group 1 to 4, else the country's group from Table 40. Both
        // groups are computed for every asset, but GroupSource describes the real estate group
        // only for classes the catalogue marks as real estate, and the equity group otherwise.
        var realEstateGroup = line?.RealEstateGroup is >= 1 and <= 4 ? line.RealEstateGroup.Value
                              : SandPCountries.RealEstateGroup(country);
        if (SandPItemCatalog.IsRealEstate(assetClass))
            groupSource = line?.RealEstateGroup is not null ? "Assets tab, SP_RealEstateGroup"
                          : "Table 40 for " + (country.Length > 0 ? country : "an unknown country");

        // Classes other than the two mortgage classes get band 0, the top DSCR status, performing
        // and an empty source.
        var (ltvBand, mortgage, performing, mortgageSource) = ResolveMortgage(asset, line, assetClass);

        // DeductedFromTac marks an exempt asset whose name or issuer text mentions goodwill,
        // intangibles or software, the same words DefaultClass uses to call it an intangible.
        return new SandPAssetProfile
        {
            AssetId = asset.Id,
            Class = assetClass,
            ClassSource = classSource,
            RecoveryCategory = recovery,
            RecoverySource = recoverySource,
            Rating = rating,
            Sector = sector,
            SectorSource = sectorSource,
            Tenor = tenor,
            TenorBand = tenorBand,
            TenorSource = tenorSource,
            Country = country,
            CountrySource = countrySource,
            EquityGroup = equityGroup,
            InfrastructureCategory = SandPCountries.InfrastructureCategory(country),
            RealEstateGroup = realEstateGroup,
            GroupSource = groupSource,
            LtvBand = ltvBand,
            CommercialStatus = mortgage,
            Performing = performing,
            MortgageSource = mortgageSource,
            BankBand = bankBand,
            DeductedFromTac = assetClass == "Exempt asset"
                              && Has("goodwill", "intangible", "software"),
        };
    }

    /// <summary>An explicit step's rating, or null where the entered text is not one.</summary>
    private static SandPRatingInput? TryEntered(string? text, string where)
    {
        // Step 0 marks a value entered on the line. Blank text, or text that does not parse, gives
        // null so the caller's ?? chain moves on; the source text shows the trimmed entry.
        return string.IsNullOrWhiteSpace(text) || !SandPFactors.TryParseRating(text, out var rating)
            ? null
            : new SandPRatingInput(rating, 0, where + " (" + text.Trim() + ")");
    }

    /// <summary>An explicit rating, or the criteria's hierarchy: steps 1 to 3 the rating of the
    /// instrument, step 4 the economic risk group over Table 38.</summary>
    public static SandPRatingInput ResolveRating(
        SandPContext context, AssetInput asset, SandPAssetLineInput? line, string sector, string country, string countrySource)
        => TryEntered(line?.RatingInput, "Assets tab, SP_RatingInput")
           ?? RatedInput(asset) ?? Step4(context, sector, country, countrySource);

    /// <summary>The class an unannotated line is treated as, from the asset class, the name and
    /// the CIC. A derivative or a repurchase agreement is exempt here: its counterparty risk is
    /// charged on the trade.</summary>
    private static (string Class, string Source) DefaultClass(
        RunModel run, AssetInput asset, AssetResult result, SecuritisationProfile? securitisation, Func<string[], bool> has)
    {
        // Wraps the passed delegate so the calls below can list keywords as plain arguments.
        bool Has(params string[] words) => has(words);

        // The tape class is trimmed and lower-cased for the switch, while the source text quotes
        // it as entered.
        var assetClass = (asset.AssetClass ?? string.Empty).Trim().ToLowerInvariant();
        var source = "Inferred from the asset class '" + asset.AssetClass + "'";

        var cic = (asset.EffectiveCicCode ?? string.Empty).Trim().ToUpperInvariant();
        // The last two characters of the CIC are its type digits, e.g. "GB31" gives "31"; a code
        // shorter than two characters is kept whole and then skipped by the CIC switch, which
        // needs exactly two.
        var digits = cic.Length >= 2 ? cic[^2..] : cic;
        // A four-character CIC beginning XL or XT sends an equity to unlisted equity, both in the
        // equity case and in the CIC fallback.
        var equityFamily = cic.Length == 4 && (cic.StartsWith("XL", StringComparison.Ordinal)
            || cic.StartsWith("XT", StringComparison.Ordinal));

        // A securitisation profile decides before the asset class does, so any tranche with a
        // profile is a bond or loan here.
        if (securitisation is not null)
            return ("Bond or loan", $"Securitisation exposure: {securitisation.Describe()}");

        switch (assetClass)
        {
            // The debt classes of the tape, all charged as bonds or loans.
            case "sovereign bond" or "corporate bond" or "nominal gilt" or "covered bond"
                or "inflation-linked gilt" or "us treasury" or "us tips"
                or "infrastructure debt" or "structured / optional fixed income" or "securitisation tranche":
                return ("Bond or loan", source + ": a bond (Tables 3-6)");
            case "direct loan / mortgage":
                var subtype = (asset.LoanSubtype ?? string.Empty).Trim();
                // Subtype tests run in order: a policy loan by subtype or name is exempt, an
                // equity release mortgage is a high-risk commercial mortgage, then residential,
                // then any subtype beginning "Commercial" or a development loan as commercial; any
                // other subtype, or none, is a plain loan.
                if (subtype.Equals("Policy loan", StringComparison.OrdinalIgnoreCase)
                    || Has("policy loan", "premium loan"))
                    return ("Exempt asset", source + ": a policy loan (exempt, the criteria's other asset risks)");
                if (subtype.Equals("Equity release mortgage", StringComparison.OrdinalIgnoreCase))
                    return ("Commercial mortgage",
                        source + ": an equity release mortgage, charged as a high-risk commercial mortgage (DSCR below 1.1x, LTV above 80%; the text after Table 8)");
                if (subtype.Equals("Residential mortgage", StringComparison.OrdinalIgnoreCase))
                    return ("Residential mortgage", source + ": a residential mortgage (Table 8)");
                if (subtype.StartsWith("Commercial", StringComparison.OrdinalIgnoreCase)
                    || subtype.Equals("Development / construction loan", StringComparison.OrdinalIgnoreCase))
                    return ("Commercial mortgage", source + ": a commercial mortgage (Table 7)");
                return ("Bond or loan", source + ": a loan (Tables 3-6)");
            case "equity":
                // Order matters: preferred stock first, then infrastructure, then unlisted, so an
                // unlisted infrastructure holding stays infrastructure equity. "private" already
                // covers "private equity"; whatever matches none is listed equity.
                if (Has("preferred", "preference share", "pref share"))
                    return ("Bond or loan", source + " and the name: preferred stock, a category 3 bond (Table 37)");
                if (InvestmentKinds.IsInfrastructureEquity(asset) || Has("infrastructure"))
                    return ("Infrastructure equity", source + ": infrastructure equity (Table 14; model assumption: it is eligible — set SP_Class otherwise)");
                if (equityFamily || Has("unlisted", "private equity", "private"))
                    return ("Unlisted equity", source + ": unlisted equity (Table 14)");
                return ("Listed equity", source + ": listed equity (Table 14)");
            // Investment property unless the property use is "Own use" or the name mentions own
            // use, owner occupation or a head office.
            case "property":
                return !string.Equals(asset.PropertyUse, "Own use", StringComparison.OrdinalIgnoreCase)
                       && !Has("own use", "owner occupied", "owner-occupied", "head office")
                    ? ("Investment real estate", source + ": investment property (Table 15)")
                    : ("Owner-occupied real estate", source + ": property occupied by the company (Table 15)");
            case "cash / deposit":
                return ("Bank deposit", source + ": cash and bank deposits (Table 11)");
            case "derivative":
                return ("Exempt asset",
                    source + ": a derivative, whose counterparty risk is charged on its trade (the criteria's OTC derivatives)");
            case "securities financing":
                return ("Exempt asset",
                    source + ": a repurchase or lending agreement, exempt where the collateral margin is sufficient (the criteria's exempt assets)");
            // Funds are tested in order real estate, hedge, private equity and commodity; a fund
            // matching none is charged as a fund.
            case "fund / ciu":
                // a real estate fund first, however declared (the investment kind or the name)
                if (FundLookThroughValuation.IsDeclaredPropertyFund(run, asset) || Has("reit", "real estate", "property fund"))
                    return ("Investment real estate", source + ": a real estate fund (Table 15)");
                if (Has("hedge fund", "hedge", "macro"))
                    return ("Hedge fund", source + " and the name: a hedge fund (equity market group 1)");
                if (Has("private equity", "private-equity", "venture"))
                    return ("Unlisted equity", source + " and the name: a private equity fund (unlisted equity)");
                if (Has("commodit", "gold"))
                    return ("Unlisted equity", source + " and the name: a commodity fund — the criteria have no commodity charge; the unlisted equity charge stands in (model assumption; set SP_Class)");
                return ("Fund", source + ": a fund, looked through where the valuation has the holdings, else at the equity charge of its main market (the text after Table 14)");
            // Alternatives are tested by investment kind and name in order: insurance-linked notes
            // outside a partnership or opaque vehicle, hedge funds, commodities, private credit,
            // infrastructure equity; anything else is unlisted equity. The word "loan" in the name
            // is enough for private credit.
            case "alternative / ils":
                // an insurance-linked note is a bond at its rating; one held through a
                // partnership or an opaque vehicle goes by its kind
                var kind = InvestmentKinds.Of(asset);
                if (InvestmentKinds.IsInsuranceLinked(kind) && asset.AlternativeWrapperType is not "Partnership / LP" and not "Opaque vehicle")
                    return ("Bond or loan", source + ": an insurance-linked note, a bond at its rating");
                if (kind == "Hedge fund" || Has("hedge", "macro", "managed account"))
                    return ("Hedge fund", source + ": a hedge fund (equity market group 1)");
                if (kind == "Commodity" || Has("commodit", "gold", "bullion"))
                    return ("Unlisted equity", source + ": a commodity — the criteria have no commodity charge; the unlisted equity charge stands in (model assumption; set SP_Class)");
                if (kind == "Private credit" || Has("private debt", "private credit", "direct lending", "loan"))
                    return ("Bond or loan", source + ": private credit, a loan at its rating");
                if (kind == "Infrastructure equity")
                    return ("Infrastructure equity", source + ": infrastructure equity (model assumption: eligible)");
                return ("Unlisted equity", source + ": an alternative investment at the unlisted equity charge");
        }

        // names (an "Other asset" line, or a class the catalogue does not list)
        if (Has("reinsurers' share", "reinsurers share", "reinsurance asset", "reinsurance recover",
                "recoverable from reinsurer", "ceded reserve"))
            return ("Reinsurance recoverable", source + " and the name: reinsurers' share (Table 9)");
        // Name tests run in order: reinsurance recoverables, deposits with cedents, exempt items,
        // intangibles, receivables, fixed assets. The order settles overlaps: "accrued income
        // receivable" hits the exempt list before the receivable list.
        if (Has("deposit with cedent", "deposits with cedent", "funds withheld", "deposits retained"))
            return ("Deposit with cedent", source + " and the name: deposit with a cedent (Table 12)");
        if (Has("deferred acquisition", "deferred tax asset",
                "accrued interest", "accrued investment income", "accrued income", "investment income due",
                "policy loan"))
            return ("Exempt asset", source + " and the name: an exempt asset (the criteria's other asset risks)");
        // Classify later sets DeductedFromTac for these assets from the same three keywords.
        if (Has("goodwill", "intangible", "software"))
            return ("Exempt asset", source + " and the name: an intangible asset, deducted from TAC (Table 1)");
        if (Has("receivable", "debtor", "premium due", "outstanding premium", "lease", "prepaid", "prepayment"))
            return ("Other chargeable asset", source + " and the name: a receivable (Table 13)");
        // Fixed assets take the other-asset class, charged at 100% per the source text.
        if (Has("fixed asset", "equipment", "furniture", "vehicle"))
            return ("Other asset", source + " and the name: a fixed asset (100%)");

        // the 2-digit CIC: the type of the investment
        if (digits.Length == 2)
            switch (digits[0])
            {
                // First type digit: 1, 2, 5, 6 and 8 are debt, 3 equity (unlisted within the XL/XT
                // family), 4 funds, 7 cash or deposits and 9 property; "99", 0 and any other
                // character fall through to Other asset. E.g. "XT32" gives unlisted equity.
                case '1' or '2' or '5' or '6' or '8':
                    return ("Bond or loan", source + " and CIC " + digits + ": a bond or loan");
                case '3':
                    return !equityFamily
                        ? ("Listed equity", source + " and CIC " + digits + ": listed equity")
                        : ("Unlisted equity", source + " and CIC " + digits + ": unlisted equity");
                case '4':
                    return ("Fund", source + " and CIC " + digits + ": a fund");
                case '7':
                    return ("Bank deposit", source + " and CIC " + digits + ": cash or deposit");
                case '9' when digits != "99":
                    return ("Investment real estate", source + " and CIC " + digits + ": property");
            }

        // The catch-all for anything no rule above recognised.
        return ("Other asset", source + ": not captured by a credit or market charge (100%, the criteria's other assets; set SP_Class)");
    }

    /// <summary>The S&amp;P sector (Table 38), the structured finance sectors by tranche: an
    /// explicit SP_Sector, else the securitisation's own data or the name, else the issuer type,
    /// else the issuer's name.</summary>
    private static (string Sector, string Source) ResolveSector(
        AssetInput asset, SandPAssetLineInput? line, SecuritisationProfile? securitisation, Func<string[], bool> has)
    {
        bool Has(params string[] words) => has(words);

        // An SP_Sector the catalogue recognises wins over every inference.
        var entered = SandPItemCatalog.NormalizeSector(line?.Sector);
        if (entered.Length > 0) return (entered, "Assets tab, SP_Sector");

        if (securitisation is not null)
        {
            // Resecuritisations and residual tranches are junior whether or not the structure is
            // modelled.
            if (securitisation.IsResecuritisation || securitisation.IsResidual)
                return ("Structured finance — junior", securitisation.Describe() + ": junior (resecuritisations and residual tranches, Table 38 notes)");
            // Without a modelled structure the tranche is read from the spread treatment and the
            // name; "class a " keeps its trailing space so "class ab" is not taken as senior.
            // Senior tests come before mezzanine ones, and a name matching neither is junior.
            if (!securitisation.Modelled)
            {
                if ((asset.SpreadTreatment ?? string.Empty).TrimStart().StartsWith("Senior", StringComparison.OrdinalIgnoreCase)
                    || Has("senior", "class a ", "class a1", "class a-1"))
                    return ("Structured finance — senior", "The spread treatment or the name: the senior tranche");
                if (Has("class b", "class c", "class d", "class e", "mezz"))
                    return ("Structured finance — mezzanine", "The name: a tranche between the senior and junior");
                return ("Structured finance — junior", "Securitisation without tranche details: junior (the text before Table 38)");
            }
            // A modelled tranche is senior or mezzanine by IsSenior; it is junior only through the
            // resecuritisation or residual test above.
            return securitisation.IsSenior
                ? ("Structured finance — senior", securitisation.Describe() + ": the senior tranche")
                : ("Structured finance — mezzanine", securitisation.Describe() + ": a tranche between the senior and junior");
        }

        // An asset class naming securitisation without a profile is junior too.
        if ((asset.AssetClass ?? string.Empty).Contains("securitisation", StringComparison.OrdinalIgnoreCase))
            return ("Structured finance — junior", "Securitisation without tranche details: junior (the text before Table 38)");

        // the issuer type, then a covered bond, then the issuer's name
        var (issuerType, typeSource) = IssuerTypes.Resolve(asset);
        // Issuer type order: public, then financial, then non-financial corporate; then a covered
        // bond counts as financials; then financial words in the space-padded name, where " re "
        // matches only as a separate word; otherwise nonfinancial corporates.
        if (IssuerTypes.IsPublic(issuerType))
            return ("Sovereign and public finance", typeSource + ": sovereign and public finance");
        if (IssuerTypes.IsFinancial(issuerType))
            return ("Financials", typeSource + ": financials");
        if (issuerType == "Non-financial corporate")
            return ("Nonfinancial corporates", typeSource + ": nonfinancial corporates");
        if ((asset.AssetClass ?? string.Empty).Equals("Covered bond", StringComparison.OrdinalIgnoreCase))
            return ("Financials", "Covered bond: financials (Table 38's sector definitions)");
        if (Has(" bank", "banco", "banque", "bancorp", "insurance", "assurance", "reinsurance", " re ", "building society"))
            return ("Financials", "The issuer's name: financials (model assumption)");
        return ("Nonfinancial corporates",
            "No issuer type: nonfinancial corporates (the text before Table 38)");
    }

    /// <summary>The recovery category (Table 37): an explicit SP_RecoveryCategory, structured
    /// finance, the seniority fields, else the name and the sector; senior secured bonds and loans
    /// are category 1.</summary>
    private static (int Category, string Source) ResolveRecovery(
        AssetInput asset, SandPAssetLineInput? line, SecuritisationProfile? securitisation, string sector, Func<string[], bool> has)
    {
        bool Has(params string[] words) => has(words);

        // An entered category outside 1 to 4 is ignored.
        if (line?.RecoveryCategory is int entered and >= 1 and <= 4)
            return (entered, "Assets tab, SP_RecoveryCategory");

        // Any securitisation or structured finance sector is category 4, ahead of every seniority
        // field.
        if (securitisation is not null
            || sector is "Structured finance — senior" or "Structured finance — mezzanine" or "Structured finance — junior")
            return (4, "Structured finance (Table 37, category 4)");

        var assetClass = (asset.AssetClass ?? string.Empty).Trim();
        // An Equity tape class reaching here is being charged as a bond or loan, as DefaultClass
        // does for preferred stock, so it takes category 3 whatever its name says.
        if (assetClass.Equals("Equity", StringComparison.OrdinalIgnoreCase))
            return (3, "Preferred stock (Table 37, category 3)");

        // The subordination keywords are evaluated now but applied only after the structured and
        // loan seniority fields, so those fields outrank the name.
        var subordinated = Has("subordinated", "tier 2", "tier 1", " at1", "hybrid", "perpetual",
            "preferred", "junior", "mezzanine", "second lien", "lt2", "rt1");
        var seniority = (asset.StructuredSeniority ?? string.Empty).Trim();
        // For structured optional fixed income only a subordinated, hybrid or senior secured
        // seniority decides; any other value falls through to the name and class tests.
        if (asset.IsStructuredOptionalFixedIncome)
        {
            if (seniority.StartsWith("Subordinated", StringComparison.OrdinalIgnoreCase)
                || seniority.StartsWith("Hybrid", StringComparison.OrdinalIgnoreCase))
                return (3, "StructuredSeniority " + seniority + ": subordinated (Table 37, category 3)");
            if (seniority.Equals("Senior secured", StringComparison.OrdinalIgnoreCase))
                return (1, "StructuredSeniority Senior secured (Table 37, category 1)");
        }

        // Loan seniority: mezzanine or second lien gives 3, senior secured or unitranche 1, senior
        // unsecured 2; any other value falls through.
        if (asset.IsDirectLoanMortgage)
        {
            var loanSeniority = asset.LoanSeniorityResolved;
            if (loanSeniority is "Mezzanine / subordinated" or "Second lien")
                return (3, $"LoanSeniority {loanSeniority}: subordinated (Table 37, category 3; {Assumption} for a second lien)");
            if (loanSeniority is "Senior secured" or "Unitranche")
                return (1, "LoanSeniority " + loanSeniority + ": senior secured (Table 37, category 1)");
            if (loanSeniority == "Senior unsecured") return (2, "LoanSeniority Senior unsecured (Table 37, category 2)");
        }

        // Remaining order: a subordination keyword gives 3, then sovereign and public finance,
        // covered bonds and infrastructure debt give 1, then a secured keyword gives 1, else 2.
        // E.g. a "Tier 2" note gives 3 and a plain bank bond 2.
        if (subordinated) return (3, "The name: subordinated or hybrid (Table 37, category 3)");
        if (sector == "Sovereign and public finance") return (1, "Sovereign and public finance (Table 37, category 1)");
        if (assetClass.Equals("Covered bond", StringComparison.OrdinalIgnoreCase)) return (1, "Covered bond (Table 37, category 1)");
        if (assetClass.Equals("Infrastructure debt", StringComparison.OrdinalIgnoreCase))
            return (1, "Infrastructure debt other than subordinated (Table 37, category 1)");
        if (Has("senior secured", "first lien", "secured"))
            return (1, "The name: senior secured (Table 37, category 1)");
        return (2, "Senior unsecured (Table 37, category 2)");
    }

    /// <summary>The tenor in years: an explicit SP_Tenor, else for an amortising exposure the
    /// cash-flow weighted term of the projected flows (a model assumption for the weighted
    /// average life), else the final maturity, else 1 year or less.</summary>
    private static (double Tenor, string Source) ResolveTenor(
        RunModel run, AssetInput asset, AssetResult result, SandPAssetLineInput? line, SecuritisationProfile? securitisation)
    {
        // An entered tenor must be finite and non-negative; 0 is accepted.
        if (line?.Tenor is { } entered && double.IsFinite(entered) && entered >= 0)
            return (entered, "Assets tab, SP_Tenor");

        // Amortising covers securitisations, assets with positive annual amortisation, and direct
        // loans whose repayment type is anything but Bullet, an empty one included.
        var amortising = securitisation is not null || asset.AnnualAmortisation > 0
                         || (asset.IsDirectLoanMortgage && !string.Equals(
                             asset.LoanRepaymentType, "Bullet", StringComparison.OrdinalIgnoreCase));
        // For those, a positive finite effective maturity from the asset result stands in for the
        // weighted average life; otherwise they fall to the final maturity like a bullet.
        if (amortising && result is not null && double.IsFinite(result.EffectiveMaturity) && result.EffectiveMaturity > 0)
            return (result.EffectiveMaturity,
                "Amortising: the cash-flow weighted term of the projected flows, for the weighted average life (model assumption)");

        // The final maturity comes from the Canada classifier's resolver, labelled with SP_Tenor;
        // no maturity gives 0 years.
        var (maturity, source) = CanadaAssetClassifier.ResolveMaturity(run, asset, null, "SP_Tenor");
        return maturity is { } years
            ? (years, source + " (final maturity)")
            : (0d, "No maturity: 1 year or less");
    }

    /// <summary>The LTV band (from SP_Ltv, else from the collateral) and the mortgage
    /// status.</summary>
    private static (int LtvBand, SandPCommercialMortgageStatus Mortgage, bool Performing, string Source) ResolveMortgage(
        AssetInput asset, SandPAssetLineInput? line, string assetClass)
    {
        if (assetClass is not ("Commercial mortgage" or "Residential mortgage"))
            return (0, SandPCommercialMortgageStatus.DscrAbove140, true, string.Empty);

        var notes = new List<string>();
        var equityRelease = string.Equals(asset.LoanSubtype, "Equity release mortgage", StringComparison.OrdinalIgnoreCase);

        // LTV: the entered value when finite and non-negative, else the loan's LTV when a positive
        // collateral value exists, else unknown, which takes band 2 and the above-80% note.
        var ltv = line?.Ltv is { } entered && double.IsFinite(entered) && entered >= 0
            ? entered
            : asset.LoanCollateralValue > 0 ? asset.LoanLtv : (double?)null;
        var ltvBand = ltv is { } l ? SandPFactors.LtvBand(l) : 2;
        notes.Add(line?.Ltv is not null ? "LTV from SP_Ltv"
                  : ltv is not null ? "LTV " + SandPFactors.Percent(ltv.Value) + " from the collateral"
                  : "No LTV: above 80% (the text after Table 8)");

        // Status: entered, else Construction for a development loan, else Performing.
        var status = SandPItemCatalog.NormalizeMortgageStatus(line?.MortgageStatus);
        if (status.Length == 0 && string.Equals(asset.LoanSubtype, "Development / construction loan", StringComparison.OrdinalIgnoreCase))
            status = "Construction";
        if (status.Length == 0) status = "Performing";

        // An equity release mortgage returns here with band 2, DSCR below 1.1x and performing,
        // whatever LTV or status was found above; only the LTV note stays in the source.
        if (equityRelease)
        {
            notes.Add("equity release: DSCR below 1.1x and LTV above 80%");
            return (2, SandPCommercialMortgageStatus.DscrBelow110, true, string.Join("; ", notes));
        }

        // DSCR: the entered value when finite and non-negative, else the loan's own figure, which
        // may be missing.
        var dscr = line?.Dscr is { } d && double.IsFinite(d) && d >= 0 ? d : asset.LoanDebtServiceCoverage;
        // Construction, delinquent and foreclosure statuses decide directly; a performing loan is
        // placed by its DSCR, and a missing DSCR counts as below 1.1x. Residential mortgages get
        // the same status value, and only their notes differ.
        var mortgage = status switch
        {
            "Construction" => SandPCommercialMortgageStatus.Construction,
            "Delinquent" => SandPCommercialMortgageStatus.Delinquent,
            "In foreclosure" => SandPCommercialMortgageStatus.Foreclosure,
            _ => dscr is { } v ? SandPFactors.GoodStandingStatus(v)
                 : SandPCommercialMortgageStatus.DscrBelow110,
        };
        // With nothing known the source reads, e.g., "No LTV: above 80% (the text after Table 8);
        // No DSCR: below 1.1x (the text after Table 7)".
        if (assetClass == "Commercial mortgage")
            notes.Add(status != "Performing" ? status.ToLowerInvariant()
                      : dscr is not null ? $"DSCR {dscr:0.00}x{(line?.Dscr is not null ? " from SP_Dscr" : string.Empty)}"
                      : "No DSCR: below 1.1x (the text after Table 7)");
        else
            notes.Add(status == "Performing" ? "performing" : "non-performing");

        // Performing is true only for the Performing status.
        return (ltvBand, mortgage, status == "Performing", string.Join("; ", notes));
    }

    /// <summary>
    /// Codes RegionOf reads as Asia-Pacific; its US and Canada arms are tested before this set.
    /// </summary>
    private static readonly HashSet<string> Apac = new(StringComparer.Ordinal)
    {
        "AU","NZ","JP","CN","HK","MO","TW","KR","SG","MY","TH","ID","PH","VN","IN","PK","BD","LK","KH","MM","LA","MN","BN","FJ","PG","NP","MV","BT","TL","WS","TO","VU","SB","KI","NR","TV","PW","FM","MH","NC","PF",
    };

    /// <summary>
    /// Codes RegionOf reads as Latin America; a code in neither set nor in the US or Canada arms,
    /// the empty string included, falls to EMEA.
    /// </summary>
    private static readonly HashSet<string> LatinAmerica = new(StringComparer.Ordinal)
    {
        "MX","BR","AR","CL","CO","PE","VE","EC","BO","PY","UY","CR","PA","GT","HN","SV","NI","BZ","DO","CU","JM","TT","BS","BB","HT","GY","SR","AG","DM","GD","KN","LC","VC","AW","CW","KY","TC","VG","AI","MS",
    };

    /// <summary>The business region of a country: the US and its territories (with Bermuda),
    /// Canada, the Asia-Pacific, Latin America, else EMEA.</summary>
    public static string RegionOf(string countryCode) => countryCode switch
    {
        "US" or "PR" or "GU" or "VI" or "AS" or "MP" or "BM" => "US",
        "CA" => "Canada",
        _ when Apac.Contains(countryCode) => "Asia-Pacific",
        _ when LatinAmerica.Contains(countryCode) => "Latin America",
        _ => "EMEA",
    };

    /// <summary>The run's Solvency II lines of business read as EMEA lines (used in EMEA
    /// only).</summary>
    private static readonly Dictionary<string, (string Line, bool NonProportional)> SolvencyIiLines
        = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Fire and other property damage"] = ("Fire and other damage to property", false),
            ["General liability"] = ("General liability", false),
            ["Motor vehicle liability"] = ("Motor vehicle liability", false),
            ["Other motor"] = ("Other motor", false),
            ["Credit and suretyship"] = ("Credit and suretyship", false),
            ["Legal expenses"] = ("Legal expense", false),
            ["Assistance"] = ("Assistance", false),
            ["Marine, aviation and transport"] = ("Marine, aviation, and transport", false),
            ["Miscellaneous financial loss"] = ("Miscellaneous financial loss", false),
            ["Medical expense"] = ("Health and medical expense insurance", false),
            ["Income protection"] = ("Income protection", false),
            ["Workers' compensation"] = ("Workers' compensation", false),
            ["Non-proportional MAT reinsurance"] = ("Marine, aviation, and transport", true),
            ["Non-proportional casualty reinsurance"] = ("General liability", true),
            ["Non-proportional property reinsurance"] = ("Fire and other damage to property", true),
            ["Non-proportional health reinsurance"] = ("Health and medical expense insurance", true),
        };

    /// <summary>The line a business class names, by keyword within its region's own table,
    /// first match wins; any inference here is a model assumption.</summary>
    private static readonly Dictionary<string, (string[] Keywords, string Line)[]> LineRules
        = new(StringComparer.Ordinal)
        {
            ["EMEA"] = new (string[] Keywords, string Line)[]
            {
                (new[] { "workers", "employers" }, "Workers' compensation"),
                (new[] { "own damage", "motor damage", "physical damage" }, "Other motor"),
                (new[] { "motor", "auto", "car " }, "Motor vehicle liability"),
                (new[] { "marine", "aviation", "transport", "cargo" }, "Marine, aviation, and transport"),
                (new[] { "credit", "surety", "bond insurance" }, "Credit and suretyship"),
                (new[] { "financial loss" }, "Miscellaneous financial loss"),
                (new[] { "legal" }, "Legal expense"),
                (new[] { "assistance", "travel" }, "Assistance"),
                (new[] { "income protection" }, "Income protection"),
                (new[] { "medical", "health" }, "Health and medical expense insurance"),
                (new[] { "property", "household", "home", "fire", "buildings", "contents" }, "Fire and other damage to property"),
                (new[] { "liability", "casualty" }, "General liability"),
            },
            ["US"] = new (string[] Keywords, string Line)[]
            {
                (new[] { "excess workers" }, "Excess workers' compensation"),
                (new[] { "workers" }, "Workers' compensation"),
                (new[] { "medical malpractice", "med mal" }, "Medical malpractice - occurrence"),
                (new[] { "product liability", "products liability" }, "Product liability - occurrence"),
                (new[] { "physical damage" }, "Auto physical damage"),
                (new[] { "commercial auto", "commercial motor" }, "Commercial auto liability"),
                (new[] { "auto", "motor", "car " }, "Private passenger auto liability"),
                (new[] { "homeowner", "household", "home", "farmowner" }, "Homeowner/farmowner multiperil"),
                (new[] { "commercial multi", "commercial property" }, "Commercial multiperil"),
                (new[] { "boiler", "machinery" }, "Boiler and machinery"),
                (new[] { "property", "fire", "allied", "inland marine", "earthquake" }, "Special property (fire, allied lines, inland marine, earthquake, burglary and theft)"),
                (new[] { "financial guarant" }, "Financial guaranty"),
                (new[] { "fidelity", "surety" }, "Fidelity/surety"),
                (new[] { "credit" }, "Credit"),
                (new[] { "aircraft", "aviation" }, "Aircraft"),
                (new[] { "marine" }, "Ocean marine"),
                (new[] { "title" }, "Title"),
                (new[] { "warranty" }, "Warranty"),
                (new[] { "accident" }, "Accident and health"),
                (new[] { "health", "medical" }, "Other health"),
                (new[] { "liability", "casualty" }, "Other liability - occurrence"),
            },
            ["Canada"] = new (string[] Keywords, string Line)[]
            {
                (new[] { "personal accident" }, "Auto - personal accident"),
                (new[] { "auto", "motor" }, "Auto - liability"),
                (new[] { "hail" }, "Hail"),
                (new[] { "boiler", "machinery" }, "Boiler and machinery"),
                (new[] { "commercial property" }, "Commercial property"),
                (new[] { "property", "home", "household", "fire" }, "Personal property"),
                (new[] { "credit protection" }, "Credit protection"),
                (new[] { "credit" }, "Credit"),
                (new[] { "fidelity" }, "Fidelity"),
                (new[] { "surety" }, "Surety"),
                (new[] { "supplementary health" }, "Supplementary health"),
                (new[] { "accident", "sickness", "health" }, "Accident and sickness (excluding supplementary health, disability income)"),
                (new[] { "aircraft", "aviation" }, "Aircraft"),
                (new[] { "marine" }, "Marine"),
                (new[] { "legal" }, "Legal expense"),
                (new[] { "title" }, "Title"),
                (new[] { "warranty" }, "Warranty"),
                (new[] { "liability", "casualty" }, "Liability"),
            },
            ["Asia-Pacific"] = new (string[] Keywords, string Line)[]
            {
                (new[] { "employers", "workers" }, "Employers' liability"),
                (new[] { "professional" }, "Professional indemnity"),
                (new[] { "public", "product" }, "Public and product liability"),
                (new[] { "engineering", "construction" }, "Engineering"),
                (new[] { "commercial property" }, "Commercial property"),
                (new[] { "property", "home", "household", "domestic", "fire" }, "Domestic property"),
                (new[] { "third party", "third-party", "ctp" }, "Third-party liability motor"),
                (new[] { "motor", "auto", "car " }, "Motor - all inclusive"),
                (new[] { "consumer credit" }, "Consumer credit"),
                (new[] { "credit" }, "Credit"),
                (new[] { "hull" }, "Marine, aviation - hull"),
                (new[] { "marine", "aviation", "cargo" }, "Marine, aviation - cargo"),
                (new[] { "travel" }, "Travel"),
                (new[] { "accident" }, "Accident and health"),
                (new[] { "health", "medical" }, "Health"),
                (new[] { "liability", "casualty" }, "General liability"),
            },
            ["Latin America"] = new (string[] Keywords, string Line)[]
            {
                (new[] { "employers", "workers" }, "Employers' liability"),
                (new[] { "professional" }, "Professional indemnity"),
                (new[] { "farm", "ranch" }, "Mexico farm and ranch"),
                (new[] { "commercial property" }, "Commercial property"),
                (new[] { "property", "home", "household", "domestic", "fire" }, "Domestic property"),
                (new[] { "motor", "auto", "car " }, "Motor all inclusive"),
                (new[] { "fidelity" }, "Fidelity"),
                (new[] { "surety" }, "Surety"),
                (new[] { "credit" }, "Credit"),
                (new[] { "cargo" }, "Marine, aviation - cargo"),
                (new[] { "marine", "aviation" }, "Marine, aviation - all inclusive"),
                (new[] { "travel" }, "Travel"),
                (new[] { "warranty" }, "Warranty"),
                (new[] { "accident" }, "Accident and health"),
                (new[] { "health", "medical" }, "Health and medical exp"),
                (new[] { "liability", "casualty" }, "General liability"),
            },
        };

    /// <summary>The line a business class names, by keyword within its region's own table (first
    /// match wins), else the region's 'Other' line (a model assumption).</summary>
    public static (SandPNonLifeLine Line, string Source) InferLine(string region, string text)
    {
        // The text is padded and lower-cased, so keywords with a trailing space, like "car ", also
        // match at its end.
        var match = $" {text} ".ToLowerInvariant();
        // A region with no table goes straight to its Other line.
        if (LineRules.TryGetValue(region, out var keywords))
            foreach (var rule in keywords)
            {
                // Rules are tried in table order and the first with any matching keyword wins, so
                // narrow rules sit above broad ones: in EMEA "motor own damage" hits Other motor
                // before Motor vehicle liability. Substrings count, so "home" matches inside
                // longer words as well.
                var keyword = rule.Keywords.FirstOrDefault(k => match.Contains(k, StringComparison.Ordinal));
                if (keyword is null) continue;
                // A rule whose line the factor tables lack is skipped and the next rule is tried.
                var line = SandPFactors.FindLine(region, rule.Line, false);
                if (line is not null)
                    return (line, $"'{keyword.Trim()}' in the class or name: {region}, {rule.Line} ({Assumption}; set SP_Line)");
            }

        // With no match the region's Other line is used, which the text describes as the highest
        // charge.
        return (SandPFactors.FindLine(region, "Other", false), "No line recognised: " + region + ", Other (the highest charge; set SP_Line)");
    }

    /// <summary>
    /// The S&amp;P profile of one liability: for non-life business the net premium and net
    /// reserves by region and line of business, for life business the life risk, the amounts and
    /// the categories; and the reinsurance recoverable. The premium is the entered amount or an
    /// estimate from the liability's own terms; the reserves are the entered amount, the run's
    /// best estimate net of reinsurance, or the terms' claims provision.
    /// </summary>
    public static SandPLiabilityProfile Classify(
        RunModel run, SandPContext context, LiabilityInput l, SandPLiabilityLineInput? line,
        double? bestEstimate = null, double? ceded = null)
    {
        // The terms may be null; every read below guards it.
        InsuranceLiabilityTermsInput? terms = l.InsuranceTerms;

        // the reinsurer's rating: entered, else its credit quality step, else 'B'
        SandPRatingInput ReinsurerOf()
        {
            // Reinsurer's rating: entered, else a credit quality step 0 to 6 at step 3, else 'B'
            // at step 5. It is called only when a recoverable, an entered rating or a longevity
            // swap share needs it.
            var entered = TryEntered(line?.ReinsurerRating, "Liabilities tab, SP_ReinsurerRating");
            return entered ?? (terms?.ReinsuranceCounterpartyCqs is { } cqs && cqs is >= 0 and <= 6
                ? new SandPRatingInput(FromCqs(cqs), 3,
                    $"Reinsurer's credit quality step {cqs} read as {SandPFactors.RatingLabel(FromCqs(cqs))} (step 3)")
                : new SandPRatingInput(SandPRating.B, 5,
                    "Reinsurer not rated: 'B' (the text after Table 10)"));
        }

        var archetype = (terms?.ProductArchetype ?? string.Empty).Trim();
        var nameText = l.LiabilityClass + " " + l.Name;

        var countryCode = SandPCountries.Code(line?.Country);
        // Country ladder: SP_Country, the domicile, then the currency's country, which may be
        // empty.
        var (country, countrySource) = countryCode.Length > 0
            ? (countryCode, "Liabilities tab, SP_Country")
            : context.Domicile.Length > 0
                ? (context.Domicile, "the domicile")
                : (CountryOfCurrency(l.Currency), "the country of the currency " + l.Currency);

        // the business: an explicit SP_Business, else the archetype, else the insurer type
        var entered = SandPItemCatalog.NormalizeBusiness(line?.Business);
        // Business ladder: entered; else non-life when a line is entered or the archetype or class
        // is non-life; else life for any archetype other than empty or "Other"; else the insurer
        // type, where Composite counts as Life.
        var (business, businessSource) = entered.Length > 0
            ? (entered, "Liabilities tab, SP_Business")
            : !string.IsNullOrWhiteSpace(line?.Line) || IsNonLifeArchetype(l)
                ? ("Non-life", "Non-life archetype or class (" + archetype + ")")
                : archetype.Length > 0 && archetype != "Other"
                    ? ("Life", "Life archetype (" + archetype + ")")
                    : (context.InsurerType == "Non-life" ? "Non-life" : "Life", "The insurer type (" + context.InsurerType + ")");

        // the reinsurance share of the best estimate
        var share = Math.Clamp(terms?.CededShare ?? 0, 0, 1);
        // Treaties read as proportional; for these the ceded share scales premiums, reserves and
        // benefits below.
        var proportional = terms?.ReinsuranceTreatyType is "Quota share" or "Surplus"
                                                            or "Longevity reinsurance / swap" or "Facultative / other";
        // Gross-to-net factor: a 30% quota share gives 0.7; non-proportional treaties keep 1.
        var grossFactor = proportional ? 1 - share : 1d;
        // Recoverable ladder: entered, floored at 0; else the ceded best estimate given; else for
        // proportional treaties other than longevity swaps the net best estimate grossed up as net
        // × share ÷ (1 − share), so net 700 at 30% gives 300. The divisor floor keeps a 100% share
        // from dividing by zero.
        var (recoverable, recoverableSource) = line?.ReinsuranceRecoverable is { } r
            ? (Math.Max(0, r), "Liabilities tab, SP_ReinsuranceRecoverable")
            : ceded is { } shown
                ? (Math.Max(0, shown), "The reinsurers' share of the best estimate")
                : bestEstimate is { } be && proportional && terms!.ReinsuranceTreatyType != "Longevity reinsurance / swap"
                  && share > 0
                    ? (be * share / Math.Max(1e-12, 1 - share),
                        $"Ceded share {SandPFactors.Percent(share)} of the gross best estimate ({terms.ReinsuranceTreatyType})")
                    : (0d, "No proportional reinsurance");
        // The reinsurer's rating is resolved only when there is a recoverable or an entered
        // rating.
        var reinsurerRating = recoverable > 0 || !string.IsNullOrWhiteSpace(line?.ReinsurerRating)
            ? ReinsurerOf() : (SandPRatingInput?)null;

        if (business == "Non-life")
        {
            // the premium line of the region; a reserve line is accepted and matched to the
            // premium line that pays its claims
            var region = SandPFactors.NormalizeRegion(line?.Region);
            var regionSource = "Liabilities tab, SP_Region";
            // A blank or unrecognised region is replaced by the region of the liability's country,
            // or of its currency when the country is empty.
            if (!SandPFactors.Regions.Contains(region))
            {
                region = RegionOf(country.Length > 0 ? country : (CountryOfCurrency(l.Currency)));
                regionSource = $"The region of {country} ({countrySource})";
            }

            SandPNonLifeLine premiumLine;
            string lineSource;
            // Line ladder: an entered premium line of the region; else an entered reserve line,
            // mapped to the first premium line of the region that reserves into it; else one
            // inferred from the class and name.
            if (!string.IsNullOrWhiteSpace(line?.Line)
                && SandPFactors.FindLine(region, line.Line, false) is { } premiumLines)
            {
                premiumLine = premiumLines;
                lineSource = "Liabilities tab, SP_Line";
            }
            else if (!string.IsNullOrWhiteSpace(line?.Line)
                     && SandPFactors.FindLine(region, line.Line, true) is { } reserveOnly)
            {
                // a reserve line: the premium line that pays its claims
                premiumLine = SandPFactors.PremiumLines.First(
                    x => x.Region == region && x.ReserveLine == reserveOnly.Line);
                lineSource = "Liabilities tab, SP_Line (a reserve line)";
            }
            else
                (premiumLine, lineSource) = InferLine(region, nameText);
            // The reserve line follows from the chosen premium line in every case.
            var reserveLine = SandPFactors.FindLine(region, premiumLine.ReserveLine, true)!;

            // net premium: the explicit amount, else the policy population at the per-policy
            // premium net of the ceded share where the treaty is proportional; net reserves: the
            // explicit amount, else none for a premium provision, else the best estimate net of
            // reinsurance, else the terms' claims provision
            bool premiumProvision = archetype == "Non-life premium provision";
            // Premium: entered, else policy count × premium per policy × gross factor, e.g. 1,000
            // policies at 500 under a 30% quota share give 350,000; else 0.
            var (premium, premiumSource) = line?.NetPremium is { } p
                ? (Math.Max(0, p), "Liabilities tab, SP_NetPremium")
                : terms is { PolicyCount: > 0 } t && t.PremiumPerPolicy > 0
                    ? (t.PolicyCount * t.PremiumPerPolicy * grossFactor,
                        $"PolicyCount × PremiumPerPolicy{(grossFactor < 1 ? " net of the ceded share" : string.Empty)} ({Assumption}: a year's net written premium)")
                    : (0d, "No premium");
            // Reserves: entered; else 0 for a premium provision even when a best estimate exists;
            // else the best estimate floored at 0; else the claims provision × gross factor.
            var (reserves, reservesSource) = line?.NetReserves is { } nr
                ? (Math.Max(0, nr), "Liabilities tab, SP_NetReserves")
                : premiumProvision
                    ? (0d, "A premium provision: no loss reserves")
                    : bestEstimate is { } e
                        ? (Math.Max(0, e), "The best estimate net of reinsurance")
                        : terms is { NonLifeClaimsProvision: > 0 } cp
                            ? (cp.NonLifeClaimsProvision * grossFactor,
                                "NonLifeClaimsProvision net of the ceded share")
                            : (0d, "No reserves");

            return new SandPLiabilityProfile
            {
                LiabilityId = l.Id,
                Business = business,
                BusinessSource = businessSource,
                Country = country,
                CountrySource = countrySource,
                Region = region,
                PremiumLine = premiumLine,
                ReserveLine = reserveLine,
                LineSource = lineSource + "; region: " + regionSource,
                NetPremium = premium,
                PremiumSource = premiumSource,
                NetReserves = reserves,
                ReservesSource = reservesSource,
                NonProportional = line?.NonProportional ?? false,
                ReinsuranceRecoverable = recoverable,
                RecoverableSource = recoverableSource,
                ReinsurerRating = reinsurerRating,
            };
        }

        // the life risk: an explicit SP_LifeRisk, else the archetype and the name
        var risk = SandPItemCatalog.NormalizeLifeRisk(line?.LifeRisk);
        // An entered life risk wins; otherwise the archetype and name decide below.
        var (lifeRisk, lifeRiskSource) = risk.Length > 0 ? (risk, "Liabilities tab, SP_LifeRisk") : (string.Empty, string.Empty);
        var nameLower = nameText.ToLowerInvariant();
        // Annuities give Longevity; term or whole-life protection gives Critical illness when the
        // class or name says "critical illness" or "dread", else Mortality; health and disability
        // gives Long-term care on long-term care words, else Disability; any other archetype gives
        // Savings.
        if (lifeRisk.Length == 0)
        {
            (lifeRisk, lifeRiskSource) = archetype switch
            {
                "Immediate annuity" or "Deferred annuity" => ("Longevity", "Archetype " + archetype),
                "Term protection" or "Whole-life / protection" => nameLower.Contains("critical illness", StringComparison.Ordinal)
                    || nameLower.Contains("dread", StringComparison.Ordinal)
                    ? ("Critical illness", "Archetype " + archetype + " and the name")
                    : ("Mortality", "Archetype " + archetype),
                "Health / disability" => nameLower.Contains("long-term care", StringComparison.Ordinal)
                    || nameLower.Contains("long term care", StringComparison.Ordinal)
                    ? ("Long-term care", "Archetype " + archetype + " and the name")
                    : ("Disability", "Archetype " + archetype),
                "Participating savings" or "Unit-linked business" => ("Savings", "Archetype " + archetype),
                _ => ("Savings", "No archetype: savings (other life risks only; model assumption)"),
            };
        }

        // the explicit reserve amount outranks the best estimate net of reinsurance
        var (reserves2, reservesSource2) = line?.NetReserves is { } nr2
            ? (Math.Max(0, nr2), "Liabilities tab, SP_NetReserves")
            : bestEstimate is { } be2
                ? (Math.Max(0, be2), "The best estimate net of reinsurance")
                : (0d, "Not valued");

        // the amount at risk: the guaranteed benefits less the reserve
        var nar = 0d;
        var narSource = string.Empty;
        // Amount at risk: entered, floored at 0; else for mortality and critical illness the
        // guaranteed benefits less the reserve; other risks keep 0.
        if (line?.NetAmountAtRisk is { } na)
        {
            nar = Math.Max(0, na);
            narSource = "Liabilities tab, SP_NetAmountAtRisk";
        }
        else if (lifeRisk is "Mortality" or "Critical illness" && terms is not null)
        {
            // the guaranteed benefit net of the reinsurers' share under a proportional treaty
            var guaranteed = terms.PolicyCount * terms.GuaranteedBenefitPerPolicy * grossFactor;
            // E.g. 200 policies at 100,000 with no reinsurance and a reserve of 3,000,000:
            // 20,000,000 − 3,000,000 = 17,000,000; a reserve above the benefits gives 0.
            nar = Math.Max(0, guaranteed - reserves2);
            narSource = "PolicyCount × GuaranteedBenefitPerPolicy"
                        + (grossFactor < 1 ? " net of the ceded share" : string.Empty) + " less the reserve";
        }

        // Market: an entered market when recognised, else the country's table.
        var highlyDeveloped = SandPItemCatalog.NormalizeMarket(line?.Market) is var mk && mk.Length > 0
            ? mk == "Highly developed"
            : SandPCountries.IsHighlyDevelopedLifeMarket(country);

        // the other life category for other lapse and other expense
        var hasSurrender = (terms?.SurrenderValuePercent ?? 0) > 0;
        // Investment guarantee: a positive option guarantee cost, participating savings, or a
        // deferred annuity with a guaranteed benefit.
        var guarantee = (terms?.OptionGuaranteeCostRate ?? 0) > 0
                        || archetype == "Participating savings"
                        || ((terms?.GuaranteedBenefitPerPolicy ?? 0) > 0 && archetype == "Deferred annuity");
        // Other life category: entered 1 to 3, else by archetype. Deferred annuities and
        // whole-life without a surrender value are 3, because that arm is checked first; with one
        // they are 1 with a guarantee and 2 without.
        var (otherCategory, categorySource) = (line?.OtherLifeCategory is >= 1 and <= 3
            ? ((int)line.OtherLifeCategory, "SP_OtherLifeCategory")
            : archetype switch
            {
                "Immediate annuity" => (3, "no lapse option"),
                "Term protection" or "Health / disability" => (3, "no surrender value"),
                "Unit-linked business" => terms?.OptionGuaranteeCostRate is > 0
                    ? (1, "unit-linked with investment guarantees")
                    : (3, "unit-linked, policyholders bear the investment risk"),
                "Participating savings" => (1, "surrender value with investment guarantees"),
                "Deferred annuity" or "Whole-life / protection" when !hasSurrender => (3, "no surrender value"),
                "Deferred annuity" or "Whole-life / protection" => guarantee
                    ? (1, "surrender value with investment guarantees")
                    : (2, "surrender value (model assumption: no investment guarantee)"),
                _ => (2, "other products (model assumption)"),
            });

        // the longevity category
        var (longevityCategory, longevityCategorySource) = line?.LongevityCategory is >= 1 and <= 3
            ? ((int)line.LongevityCategory, "SP_LongevityCategory")
            : lifeRisk != "Longevity" ? (0, string.Empty)
            : archetype == "Immediate annuity" ? (1, "an annuity in payment")
            : (1, "a deferred annuity without lump-sum option (model assumption; category 2 where policyholders may take cash instead)");

        // the disability product line
        var disabilityProductText = SandPItemCatalog.NormalizeDisabilityProduct(line?.DisabilityProduct);
        // The disability product is the position of the normalised text in the catalogue list; an
        // empty text gives 0, and a text not found (−1) is raised to 0 when the profile is built.
        var disabilityProduct = disabilityProductText.Length > 0
            ? SandPItemCatalog.DisabilityProducts.ToList().IndexOf(disabilityProductText)
            : 0;
        // For disability and long-term care, premium falls back to policies × premium per policy ×
        // gross factor and claim reserves to the reserve; other risks keep 0 unless entered.
        var netPremium = line?.NetPremium is { } np ? Math.Max(0, np)
            : lifeRisk is "Disability" or "Long-term care" && terms is not null
                ? terms.PolicyCount * terms.PremiumPerPolicy * grossFactor : 0d;
        var claimReserves = line?.ClaimReserves is { } cr ? Math.Max(0, cr)
            : lifeRisk is "Disability" or "Long-term care" ? reserves2 : 0d;

        // the longevity exposure: the reserve net of the reinsurers' share under a longevity
        // swap where no reserve amount is entered, else the reserve
        var longevityExposure = lifeRisk == "Longevity"
            ? terms?.ReinsuranceTreatyType == "Longevity reinsurance / swap" && line?.NetReserves is null
                ? reserves2 * (1 - share)
                : reserves2
            : 0d;

        // the reinsurers' share under a longevity swap
        var swapShare = 0d;
        // Swap share: without an entered net reserve, reserve × share; with one, the entered net
        // is grossed up first, so net 600 at 40% gives 600 × 0.4 ÷ 0.6 = 400, and a 100% share
        // gives 0.
        if (terms?.ReinsuranceTreatyType == "Longevity reinsurance / swap" && share > 0)
            swapShare = line?.NetReserves is null ? reserves2 * share
                : share < 1 ? reserves2 * share / (1 - share) : 0d; // gross = net over (1 - share)
        // A swap share needs a reinsurer's rating even when no recoverable asked for one.
        if (swapShare > 0 && reinsurerRating is null)
            reinsurerRating = ReinsurerOf();

        // the duration-mismatch group
        var mismatchGroup = SandPCountries.DurationMismatchGroup(country);
        // Group overrides: long-term health or guaranteed unit-linked business gives A; US
        // long-term care gives F, checked last so it wins.
        if (lifeRisk == "Long-term health" || (archetype == "Unit-linked business" && terms?.OptionGuaranteeCostRate is > 0))
            mismatchGroup = 'A';
        if (lifeRisk == "Long-term care" && country == "US")
            mismatchGroup = 'F';

        // PremiumSource stays empty when the premium is 0.
        return new SandPLiabilityProfile
        {
            LiabilityId = l.Id,
            Business = business,
            BusinessSource = businessSource,
            Country = country,
            CountrySource = countrySource,
            NetReserves = reserves2,
            ReservesSource = reservesSource2,
            NetPremium = netPremium,
            PremiumSource = netPremium > 0 ? (line?.NetPremium is not null ? "Liabilities tab, SP_NetPremium" : "PolicyCount × PremiumPerPolicy") : string.Empty,
            LifeRisk = lifeRisk,
            LifeRiskSource = lifeRiskSource,
            NetAmountAtRisk = nar,
            NarSource = narSource,
            HighlyDeveloped = highlyDeveloped,
            LongevityCategory = longevityCategory,
            OtherLifeCategory = otherCategory,
            CategorySource = $"Other life category {otherCategory}: {categorySource}"
                             + (longevityCategory > 0 ? $"; longevity category {longevityCategory}: {longevityCategorySource}" : string.Empty),
            DisabilityProduct = (SandPDisabilityProduct)Math.Max(0, disabilityProduct),
            Claims = line?.Claims ?? 0,
            ClaimReserves = claimReserves,
            ReserveConfidence = line?.ReserveConfidence,
            LongevityExposure = longevityExposure,
            MismatchGroup = mismatchGroup,
            ReinsuranceRecoverable = recoverable,
            RecoverableSource = recoverableSource,
            LongevitySwapShare = swapShare,
            ReinsurerRating = reinsurerRating,
        };
    }

    /// <summary>The non-life premium and reserve volumes: the Non-life Lines entered on the
    /// S&amp;P tab, else the run's Solvency II premium and reserve volumes, else each non-life
    /// liability's own; volumes on the same line merge.</summary>
    public static IReadOnlyList<SandPNonLifeVolume> NonLifeVolumes(
        RunModel run, SandPContext context,
        Func<LiabilityInput, (double? BestEstimate, double? Ceded)>? valuation = null)
    {
        // Missing inputs are replaced with an empty object, so the Non-life Lines count below
        // reads 0.
        var inputs = run.SandP ?? new SandPInputs();
        // Run region: the domicile's, else the reporting currency's country; an empty code gives
        // EMEA through RegionOf.
        var region = RegionOf(context.Domicile.Length > 0 ? context.Domicile : CountryOfCurrency(run.ReportingCurrency));

        var volumes = new List<SandPNonLifeVolume>();
        // Entered Non-life Lines are the whole source when there are any; the Solvency II volumes
        // and liabilities are then not read.
        if (inputs.NonLifeLines.Count > 0)
        {
            // the table the user enters, in each line's own region or the domicile's
            foreach (var volume in inputs.NonLifeLines)
            {
                var lineRegion = SandPFactors.NormalizeRegion(volume.Region);
                // A line's own region when recognised, else the run's region.
                if (!SandPFactors.Regions.Contains(lineRegion))
                    lineRegion = region;
                // Line ladder: premium line, else a reserve line mapped to its premium line, else
                // one inferred from the entered text.
                var premiumLine = SandPFactors.FindLine(lineRegion, volume.Line, false);
                if (premiumLine is null)
                {
                    var reserveOnly = SandPFactors.FindLine(lineRegion, volume.Line, true);
                    premiumLine = reserveOnly is null ? null : SandPFactors.PremiumLines.First(
                        x => x.Region == lineRegion && x.ReserveLine == reserveOnly.Line);
                    premiumLine ??= InferLine(lineRegion, volume.Line).Line;
                }
                var reserveLine = SandPFactors.FindLine(lineRegion, premiumLine.ReserveLine, true)!;
                // Negative entered amounts are floored at 0.
                volumes.Add(new SandPNonLifeVolume(
                    premiumLine, reserveLine,
                    Math.Max(0, volume.NetPremium), Math.Max(0, volume.NetReserves), volume.NonProportional,
                    $"S&P tab, Non-life Lines ({lineRegion}, {volume.Line})"));
            }
            // Merge groups by region, line and the non-proportional flag, so proportional and
            // non-proportional volumes on one line stay apart; amounts are summed and distinct
            // sources joined. Two proportional EMEA motor liability volumes of 100/50 and 200/0
            // become one of 300 premium and 50 reserves.
            return Merge(volumes);
        }

        // the Solvency II premium and reserve volumes of the run's regime, else of the first
        // regime entered
        var basis = run.OtherScrInputs.Where(x =>
            x.Module.Equals("NonLife", StringComparison.OrdinalIgnoreCase)
            && x.Group.Equals("Premium reserve", StringComparison.OrdinalIgnoreCase)
            && x.Field is "NetPremium" or "NetReserve").ToList();
        // Rows of the run's regime first; if none, the rows of the regime of the first row.
        var entered = basis.Where(x => x.Regime == run.Regime).ToList();
        if (entered.Count == 0 && basis.Count > 0) entered = basis.Where(x => x.Regime == basis[0].Regime).ToList();
        // These volumes are used only when some value is positive; otherwise the liabilities are
        // read instead.
        if (entered.Any(x => x.Value > 0))
        {
            // One volume per item, grouped case-insensitively; negatives are floored, and an item
            // with neither premium nor reserve is skipped.
            foreach (var group in entered.GroupBy(x => x.Item, StringComparer.OrdinalIgnoreCase))
            {
                var premium = group.Where(x => x.Field == "NetPremium").Sum(x => Math.Max(0, x.Value));
                var reserve = group.Where(x => x.Field == "NetReserve").Sum(x => Math.Max(0, x.Value));
                if (premium <= 0 && reserve <= 0) continue;
                SandPNonLifeLine volumeLine;
                bool nonProportional;
                string source;
                // In EMEA a known Solvency II name maps directly, with its own proportional flag;
                // elsewhere, or for an unknown name, the item goes through InferLine and counts as
                // non-proportional when it begins "Non-proportional".
                if (region == "EMEA" && SolvencyIiLines.TryGetValue(group.Key, out var name)
                    && SandPFactors.FindLine("EMEA", name.Line, false) is { } emeaLine)
                {
                    volumeLine = emeaLine;
                    nonProportional = name.NonProportional;
                    source = "EMEA, " + name.Line;
                }
                else
                {
                    (volumeLine, source) = InferLine(region, group.Key);
                    nonProportional = group.Key.StartsWith("Non-proportional", StringComparison.OrdinalIgnoreCase);
                }
                volumes.Add(new SandPNonLifeVolume(
                    volumeLine, SandPFactors.FindLine(volumeLine.Region, volumeLine.ReserveLine, true)!,
                    premium, reserve, nonProportional,
                    $"Solvency II premium and reserve volumes, {group.Key} ({run.Regime}), read as {source} ({Assumption}; enter the Non-life Lines on the S&P tab)"));
            }
            return Merge(volumes);
        }

        // otherwise: each liability's net premium and net reserves, read by its business class
        foreach (var liability in run.Liabilities)
        {
            // The first entered line whose ID matches, case-insensitively.
            var enteredLine = inputs.Liabilities.FirstOrDefault(
                x => x.LiabilityId.Equals(liability.Id, StringComparison.OrdinalIgnoreCase));
            // Without a valuation both values are null, so Classify falls back to the tape terms.
            var (bestEstimate, ceded) = valuation is null ? default : valuation(liability);
            var profile = Classify(run, context, liability, enteredLine, bestEstimate, ceded);
            // Life business, and non-life with no premium and no reserves, add nothing.
            if (profile.Business != "Non-life" || profile.PremiumLine is null)
                continue;
            if (profile.NetPremium <= 0 && profile.NetReserves <= 0)
                continue;
            volumes.Add(new SandPNonLifeVolume(
                profile.PremiumLine, profile.ReserveLine!,
                profile.NetPremium, profile.NetReserves, profile.NonProportional,
                $"Liability {liability.Id}: {profile.LineSource}"));
        }
        return Merge(volumes);
    }

    /// <summary>Volumes on the same region and line, proportional or not, merge into
    /// one.</summary>
    private static List<SandPNonLifeVolume> Merge(List<SandPNonLifeVolume> volumes)
        => volumes.GroupBy(x => (x.PremiumLine.Region, x.PremiumLine.Line, x.NonProportional))
            .Select(g => new SandPNonLifeVolume(
                g.First().PremiumLine, g.First().ReserveLine,
                g.Sum(x => x.NetPremium), g.Sum(x => x.NetReserves), g.Key.NonProportional,
                string.Join("; ", g.Select(x => x.Source).Distinct())))
            .ToList();

    /// <summary>One derivative or securities-financing trade, S&amp;P's way: the counterparty's
    /// rating is an explicit SP_RatingInput, else its credit quality step or NAIC designation
    /// (step 3), else 'CCC' (step 5); an immaterial exposure falls to one charge at 'A' and 5 to
    /// 10 years (the criteria's OTC derivatives).</summary>
    public static SandPTradeProfile ClassifyTrade(string tradeId, SandPTradeLineInput? line, int? cqs, int? naicDesignation)
    {
        // An unmarked trade counts as immaterial.
        var material = line?.Material ?? false;
        var materialSource = line?.Material is not null ? "SP_Material" : "Not marked material: one charge at 'A' and 5 to 10 years (the criteria's OTC derivatives)";
        // Rating ladder: entered; a credit quality step 0 to 6 (step 3), checked before the NAIC
        // designation; a NAIC designation 1 to 6 (step 3, 1 giving A); a material unrated trade at
        // CCC (step 5); an immaterial one at 'A' (step 0).
        var rating = TryEntered(line?.RatingInput, "SP_RatingInput")
                     ?? (cqs is >= 0 and <= 6 && cqs is int c
                         ? new SandPRatingInput(FromCqs(c), 3, $"Counterparty credit quality step {c} read as {SandPFactors.RatingLabel(FromCqs(c))} (step 3)")
                         : naicDesignation is >= 1 and <= 6 && naicDesignation is int n
                             ? new SandPRatingInput(FromNaic(n), 3, $"Counterparty NAIC designation {n} read as {SandPFactors.RatingLabel(FromNaic(n))} (step 3)")
                             : material
                                 ? new SandPRatingInput(SandPRating.CCC, 5, "Counterparty not rated (step 5: 'CCC')")
                                 : new SandPRatingInput(SandPRating.A, 0, "Immaterial exposure: 'A' (the criteria's OTC derivatives)"));
        return new SandPTradeProfile(tradeId, rating, material, materialSource);
    }
}
