using System.Collections.Generic;
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.Switzerland;

/// <summary>
/// Classification of the run's portfolio for the SST standard model (AVO Appendix 1): which asset
/// line each asset feeds, and with which keys.
///
/// The defaults come from <see cref="Classify"/> (and <see cref="Business"/> for liabilities); a
/// value the analyst supplied on the SST tab wins. Every heuristic default is disclosed — a source
/// plus, where a choice is involved, the model-assumptions caveat text.
/// </summary>
public static class SstClassifier
{
    private const string Caveat =
        "Model assumption — a reading of the standard model or a choice it leaves to the insurer; override on the SST tab";

    private static readonly System.Collections.Generic.HashSet<string> EuroArea =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            "AT", "BE", "CY", "DE", "EE", "ES", "FI", "FR", "GR", "HR", "IE", "IT", "LT", "LU",
            "LV", "MT", "NL", "PT", "SI", "SK", "EU",
        };

    private static readonly System.Collections.Generic.HashSet<string> AmericasCountries =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            "US", "CA", "MX", "BR", "AR", "CL", "CO", "PE", "UY", "PA", "BM", "KY", "BS", "BB",
            "PR", "VG",
        };

    private static readonly System.Collections.Generic.HashSet<string> AsiaPacificCountries =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            "JP", "CN", "HK", "SG", "AU", "NZ", "KR", "TW", "IN", "ID", "MY", "TH", "PH", "VN",
            "MO",
        };

    /// <summary>
    /// The issuer country of a CIC code (its first two letters), or empty when the code names no
    /// country (too short, not letters, or the XL, XT and XV prefixes).
    /// </summary>
    public static string CountryOf(string cic)
    {
        var code = (cic ?? string.Empty).Trim().ToUpperInvariant();
        // Fewer than four characters is no CIC code, so no country is read; both of the first two
        // characters must be letters before they count as a country.
        if (code.Length < 4 || !char.IsLetter(code[0]) || !char.IsLetter(code[1])) return string.Empty;
        var prefix = code.Substring(0, 2);
        // These prefixes are not issuer countries, so they give no country, and an equity row then
        // falls back to the currency row.
        return prefix is "XL" or "XT" or "XV" ? string.Empty : prefix;
    }

    /// <summary>
    /// The equity row of an issuer country (Marktrisiko Table 3: the row for the issuer's economic
    /// area, stated as the row's currency).
    /// </summary>
    public static string EquityRowOfCountry(string country)
    {
        if (country is "CH" or "LI") return "CHF";
        if (country == "GB") return "GBP";
        if (AmericasCountries.Contains(country)) return "USD";
        if (AsiaPacificCountries.Contains(country)) return "JPY";
        // Any country not listed, and an empty country, lands in the EUR row; the callers only
        // come here with a non-empty country.
        return "EUR";
    }

    /// <summary>
    /// The SST rating class of an asset and where it came from: the Assets tab's SST_RatingClass
    /// first, then the rating columns (<see cref="AssetInput.Ratings"/>), then the credit quality
    /// step (<see cref="AssetInput.AlvirioCqsOverride"/>, the result's step, or
    /// <see cref="AssetInput.EffectiveCqs"/>) mapped per <see cref="SstItemCatalog.RatingClassOfCqs"/>,
    /// then class 4 (BBB). The bool flags whether the rating was <em>given</em> rather than assumed
    /// BBB — the disclosure, and the report's rating cells, need the distinction.
    /// </summary>
    /// <returns>The SST rating class, its source, and whether it was given rather than assumed.</returns>
    public static (int RatingClass, string Source, bool Given) RatingClass(
        AssetInput asset, string? supplied, int? resultCqs)
    {
        // A tab value the catalogue does not normalise to a positive class falls through to the
        // ratings, and is not an error.
        var fromTab = SstItemCatalog.NormalizeRatingClass(supplied);
        if (fromTab > 0)
        {
            return (fromTab, $"Assets tab, SST_RatingClass ({supplied!.Trim()})", true);
        }

        // With a single rating that rating counts; with more than one, the second best.
        var ratings = (asset.Ratings ?? new System.Collections.ObjectModel.ObservableCollection<AssetRatingInput>())
            .Where(x => !string.IsNullOrWhiteSpace(x.Rating) && SstItemCatalog.RatingClassOf(x.Rating) > 0)
            .Select(x => (x.Source, x.Rating, RatingClass: SstItemCatalog.RatingClassOf(x.Rating)))
            .OrderBy(x => x.RatingClass)
            .ToList();
        if (ratings.Count > 0)
        {
            // The list is sorted best class first (lowest number), so index 1 is the second best;
            // with two equal best ratings the second best is that same class.
            var taken = ratings.Count == 1 ? ratings[0] : ratings[1];
            var source = ratings.Count == 1
                ? $"{taken.Source} rating {taken.Rating}"
                : $"{taken.Source} rating {taken.Rating} (the second best of {ratings.Count} ratings — "
                  + $"{Caveat})";
            // A rating from the rating columns counts as given even when two or more are present
            // and the second best is taken.
            return (taken.RatingClass, source, true);
        }

        // Order of trust: the analyst's step override, then the model result's step, then the
        // asset's own effective step.
        var cqs = asset.AlvirioCqsOverride ?? resultCqs ?? asset.EffectiveCqs;
        if (cqs is { } q)
        {
            var cls = SstItemCatalog.RatingClassOfCqs(q);
            // A step the catalogue cannot map (class 0 or below) falls through to the assumed BBB
            // rather than being used.
            if (cls > 0) return (cls, $"Credit quality step {q} (no rating on the Assets tab)", true);
        }

        // Given is false only here; the report tells an assumed BBB apart from a stated one by
        // this flag.
        return (4, "No rating: class 4 (BBB, Kreditrisiko §3.1)", false);
    }

    /// <summary>
    /// The classification of one asset on the standard-model input. Takes the model result for the
    /// look-through switch, the credit quality step and the loan-to-value — pass null where none is
    /// at hand.
    /// </summary>
    public static SstAssetProfile Classify(RunModel run, AssetInput asset, AssetResult? result,
        SstAssetLineInput? line, string sstCurrency)
    {
        var warns = new List<string>();
        var assetClass = (asset.AssetClass ?? string.Empty).Trim().ToLowerInvariant();
        // The text is padded with spaces so that Has can match a word at either end, and
        // lower-cased once so that all matches are ordinal.
        var text = $" {asset.Name} {asset.Issuer} {asset.IssuerGroup} {asset.LoanSubtypeDisplay} {asset.AlternativeSubtypeDisplay} ".ToLowerInvariant();
        bool Has(params string[] words) => words.Any(x => text.Contains(x, System.StringComparison.Ordinal));
        // Word matches only whole tokens; short keys like "pe" or "ils" would otherwise hit inside
        // longer words such as "pension" or "bills".
        bool Word(params string[] words) => words.Any(x =>
            System.Text.RegularExpressions.Regex.IsMatch(
                text,
                @"(?<![a-z0-9])" + System.Text.RegularExpressions.Regex.Escape(x) + @"(?![a-z0-9])",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant));

        var currency = (asset.Currency ?? string.Empty).Trim().ToUpperInvariant();
        var country = CountryOf(asset.EffectiveCicCode);

        var (ratingClass, ratingClassSourceBase, ratingClassGiven) =
            RatingClass(asset, line?.RatingClass, result?.Cqs);
        var ratingSource = ratingClassSourceBase;
        var basis = $"Inferred from the asset class '{asset.AssetClass}'";

        // The term is worked out before any branch, because the position class and the migration
        // both read it.
        var term = MaturityOf(run, asset);
        // A reinsurance asset: the reinsurers' share booked as an asset — its credit risk is the
        // reinsurance recoverable of the liabilities.
        var reinsurersShare = Has("reinsurers' share", "reinsurers share", "reinsurance asset",
            "ceded reserve", "reinsurance recoverable", "recoverable from reinsurer");

        string treatment;
        string treatmentSource;
        var declaredTreatment = SstItemCatalog.NormalizeAssetTreatment(line?.Treatment);
        if (declaredTreatment.Length > 0)
        {
            treatment = declaredTreatment;
            treatmentSource = "Assets tab, SST_Treatment";
        }
        else
        {
            (treatment, treatmentSource) = DefaultTreatment(
                asset, result, assetClass, currency, sstCurrency, Has, Word, basis, reinsurersShare,
                FixedIncomeDurations.PaysFloatingCoupons(run, asset));
        }

        // A declared class is used as typed; the inferences of Marktrisiko Table 3 apply otherwise.
        var label = SstItemCatalog.NormalizeAssetLabel(line?.Label);
        var labelDeclared = label.Length > 0;
        // Only an asset-price treatment gets a label; other treatments keep an empty label unless
        // one was declared.
        if (treatment == "Asset price" && label.Length == 0)
            label = PropertyLabel(run, asset, assetClass) ?? DefaultLabel(assetClass, Has, Word);

        string rowCurrency;
        string rowCurrencySource;
        var declaredRow = (line?.RowCurrency ?? string.Empty).Trim().ToUpperInvariant();
        // A declared row is used only when it is one of the catalogue's currencies; anything else
        // is ignored and the default applies.
        if (SstItemCatalog.Currencies.Contains(declaredRow))
        {
            rowCurrency = declaredRow;
            rowCurrencySource = "Assets tab, SST_RowCurrency";
        }
        else if (treatment == "Asset price" && label == "equity" && country.Length > 0)
        {
            rowCurrency = EquityRowOfCountry(country);
            rowCurrencySource =
                $"Issuer country {country} of the CIC code (Marktrisiko Table 3: the economic area of the issuer)";
        }
        else
        {
            rowCurrency = SstFactors.RowCurrency(currency);
            // The source names the region only when the row differs from the booking currency.
            rowCurrencySource = rowCurrency == currency
                ? $"Currency {currency}"
                : $"Currency {currency}: the {rowCurrency} row of the {SstFactors.RegionOf(currency)} region (Marktrisiko Table 3, Table 5)";
        }

        // Real estate factors exist only in CHF: an inferred foreign property becomes an equity
        // exposure of its currency; a declared real estate label keeps the CHF row with a note.
        if (treatment == "Asset price" && SstItemCatalog.IsRealEstateLabel(label)
            && rowCurrency != "CHF")
        {
            // A declared label is never rewritten; only a warning records that the exchange rate
            // risk is not modelled.
            if (labelDeclared)
            {
                warns.Add("Real estate has only CHF factors (Rued Blass): the CHF row is used with the currency's "
                          + "exchange rate risk not modelled for the label.");
            }
            else
            {
                // The foreign row chosen above is kept, so the proxy runs on that currency's
                // equity index.
                label = "equity";
                warns.Add($"Foreign property: the SST has only Swiss real estate factors; the {rowCurrency} equity index is used as a proxy — {Caveat}.");
            }
        }

        // Real estate runs in the CHF row whatever currency the property is booked in.
        if (treatment == "Asset price" && SstItemCatalog.IsRealEstateLabel(label))
            rowCurrency = "CHF";

        var spreadClass = SstItemCatalog.NormalizeSpreadClass(line?.SpreadClass);
        var classSource = spreadClass.Length > 0 ? "Assets tab, SST_SpreadClass" : string.Empty;

        // The spread class matters only for the two treatments that use rows; asset prices and
        // exclusions keep an empty class.
        if ((treatment == "Fixed income" || treatment == "Delta") && spreadClass.Length == 0)
            (spreadClass, classSource) = DefaultSpreadClass(asset, assetClass, rowCurrency,
                currency, country, ratingClass, ratingClassGiven, Has, Word);

        if (treatment == "Fixed income" && !SstItemCatalog.IsTemplateRow(rowCurrency, spreadClass))
        {
            // Government-like classes fall to the risk-free row; JPY is mapped to AAA instead of
            // GOVI, as elsewhere in this file.
            var shift = spreadClass is "GOVI" or "EUGO" or "CANT" or "CORP"
                ? (rowCurrency == "JPY" ? "AAA" : "GOVI")
                : SstItemCatalog.SpreadClassOfRating(ratingClass);
            if (!SstItemCatalog.IsTemplateRow(rowCurrency, shift))
                shift = SstItemCatalog.SpreadClassOfRating(ratingClass);
            warns.Add($"No {rowCurrency} {spreadClass} row in the template: the {rowCurrency} {shift} row is used.");
            spreadClass = shift;
        }

        var efrClass = SstItemCatalog.NormalizeEfrClass(line?.EfrClass);
        if (efrClass.Length == 0) efrClass = DefaultEfr(treatment, label, spreadClass, assetClass, asset);

        var mortgage = IsMortgage(asset, assetClass, Has);

        // An agency securitisation is a claim on its guarantor (Kreditrisiko §2.7.1; §2.2 for a
        // government guarantee).
        string creditModel;
        string creditSource;
        var declaredModel = SstItemCatalog.NormalizeCreditModel(line?.CreditModel);
        if (declaredModel.Length > 0)
        {
            creditModel = declaredModel;
            creditSource = "Assets tab, SST_CreditModel";
        }
        else
        {
            // Agency status is checked before the defaults, so an agency tranche never reaches the
            // Basel securitisation branch.
            var agency = SecuritisationProfiles.Of(run, asset);
            if (agency is { IsAgency: true })
            {
                (creditModel, creditSource) = AgencyCreditModel(agency);
            }
            else
            {
                (creditModel, creditSource) = DefaultCreditModel(asset, result, assetClass, treatment, spreadClass,
                    rowCurrency, currency, country, mortgage, reinsurersShare, Has);
            }
        }

        var positionClass = (line?.PositionClass ?? string.Empty).Trim();
        if (positionClass.Length == 0)
            positionClass = DefaultPositionClass(assetClass, spreadClass, currency, country, term, Has,
                IssuerTypes.DeclaredPublicDebtType(asset));

        // A declared Migration is kept even when false; only a missing value takes the default.
        var migration = line?.Migration is { } m ? m
            : DefaultMigration(assetClass, spreadClass, term, positionClass);

        var counterpartyId = (line?.CounterpartyId ?? string.Empty).Trim();
        if (counterpartyId.Length == 0)
            counterpartyId = !string.IsNullOrWhiteSpace(asset.IssuerGroup) ? asset.IssuerGroup.Trim()
                : (!string.IsNullOrWhiteSpace(asset.Issuer) ? asset.Issuer.Trim() : asset.Id);

        var mortgageClass = SstItemCatalog.NormalizeMortgageClass(line?.MortgageClass);
        if (mortgage && mortgageClass.Length == 0)
            // Commercial collateral B.3.4, buy-to-let B.3.2, otherwise B.3.1.
            mortgageClass = (asset.LoanCollateralType ?? string.Empty).Contains("Commercial", System.StringComparison.OrdinalIgnoreCase) ? "B.3.4"
                : (asset.MortgageOccupancy == "Buy-to-let" ? "B.3.2" : "B.3.1");

        // The loan-to-value of the mortgage: the declared value, or else the outstanding base value
        // plus the prior-ranking debt over the collateral value.
        var loanToValue = line?.LoanToValue is { } ltv && double.IsFinite(ltv) && ltv >= 0d
            ? ltv : (double?)null;
        // Without collateral value the ratio would divide by zero, so no LTV is derived; nor is it
        // without a model result.
        if (loanToValue is null && mortgage && asset.LoanCollateralValue > 0d && result is not null)
        {
            // BaseValue is divided by the currency's FX factor to bring it into the collateral's
            // currency, e.g. 800,000 / 1.0 + 200,000 prior debt over 1,250,000 collateral gives
            // 0.8.
            var outstanding = System.Math.Max(0d, result.BaseValue / CanadaCommon.Fx(run, asset.Currency ?? string.Empty));
            var prior = System.Math.Max(0d, asset.LoanPriorRankingDebt ?? 0d);
            loanToValue = (outstanding + prior) / asset.LoanCollateralValue;
        }

        return new SstAssetProfile
        {
            Treatment = treatment, TreatmentSource = treatmentSource,
            Label = label, SpreadClass = spreadClass, ClassSource = classSource,
            RowCurrency = rowCurrency, RowCurrencySource = rowCurrencySource,
            EfrClass = efrClass, CreditModel = creditModel, CreditSource = creditSource,
            CounterpartyId = counterpartyId, RatingClass = ratingClass, RatingSource = ratingSource,
            PositionClass = positionClass, Migration = migration,
            MortgageClass = mortgage || mortgageClass.Length > 0 ? mortgageClass : string.Empty,
            LoanToValue = loanToValue,
            RiskWeight = line?.RiskWeight is { } rw && double.IsFinite(rw) && rw >= 0d ? rw : (double?)null,
            ReinsurersShare = reinsurersShare,
            Term = term,
            Notes = warns,
        };
    }

    /// <summary>
    /// The maturity (years from the valuation date), preferring the maturity date of the asset over
    /// the duration figure.
    /// </summary>
    public static double? MaturityOf(RunModel run, AssetInput asset)
    {
        // A maturity date in the past gives 0, not a negative term; days over 365.25 counts leap
        // years, e.g. 730.5 days gives 2.0.
        if (asset.MaturityDate is { } m) return System.Math.Max(0d, (m.Date - run.ValuationDate.Date).TotalDays / 365.25);
        // A zero, negative or non-finite duration figure gives null, so "no term" differs from a
        // term of 0.
        return double.IsFinite(asset.MaturityYears) && asset.MaturityYears > 0d ? asset.MaturityYears : null;
    }

    private static bool IsMortgage(AssetInput asset, string assetClass, System.Func<string[], bool> has) =>
        assetClass == "direct loan / mortgage"
        && ((asset.LoanCollateralType ?? string.Empty).Contains("real estate", System.StringComparison.OrdinalIgnoreCase)
            || (asset.LoanSubtype ?? string.Empty).Contains("mortgage", System.StringComparison.OrdinalIgnoreCase)
            || (asset.EffectiveCicCode ?? string.Empty).EndsWith("84", System.StringComparison.Ordinal)
            || has(new[] { "mortgage", "hypothek" }));

    private static (string Treatment, string Source) DefaultTreatment(AssetInput asset, AssetResult? result,
        string assetClass, string currency, string sstCurrency, System.Func<string[], bool> has,
        System.Func<string[], bool> word, string basis, bool reinsurersShare,
        bool floating)
    {
        switch (assetClass)
        {
            case "sovereign bond":
            case "corporate bond":
            case "nominal gilt":
            case "covered bond":
            case "us treasury":
            case "infrastructure debt":
                // Marktrisiko §3.2.2: nominal cash flows in the Fixed Income rows; a floating-rate
                // note stays in the delta terms (Table 1, Table 5).
                return floating
                    ? ("Delta", $"{basis}: a floating-rate note in the delta terms (Marktrisiko Table 1, Table 5)")
                    : ("Fixed income", $"{basis}: nominal cash flows in the Fixed Income rows (Marktrisiko §3.2.2)");
            case "inflation-linked gilt":
            case "us tips":
                return ("Delta", $"{basis}: cash flows not of a purely nominal nature in the delta terms (Marktrisiko Table 3)");
            case "structured / optional fixed income":
                var option = (asset.StructuredOptionType ?? string.Empty).ToLowerInvariant();
                // A missing option type, or one that says "none", counts as plain.
                var plain = option.Length == 0 || option.Contains("none", System.StringComparison.Ordinal);
                var equityLinked = (asset.StructuredUnderlyingRiskType ?? string.Empty)
                    .Contains("Equity", System.StringComparison.OrdinalIgnoreCase)
                    || has(new[] { "convertible", "exchangeable", "equity-linked" });
                // Any embedded option, equity link or floating coupon sends the note to the delta
                // terms; only a plain fixed note gets Fixed income.
                return !plain || equityLinked || floating
                    ? ("Delta", $"{basis}: an embedded option or equity-linked payoff in the delta terms (Marktrisiko Table 1)")
                    : ("Fixed income", $"{basis}: without an embedded option, the projected cash flows in the Fixed Income rows");
            case "securitisation tranche":
                return floating
                    ? ("Delta", $"{basis}: a floating-rate tranche in the delta terms")
                    : ("Fixed income", $"{basis}: expected tranche cash flows in the Fixed Income rows (Marktrisiko p.25)");
            case "direct loan / mortgage":
                return floating
                    ? ("Delta", $"{basis}: a variable-rate loan in the delta terms")
                    : ("Fixed income", $"{basis}: contractual cash flows in the Fixed Income rows (mortgages in the GOVI row, Marktrisiko p.27)");
            case "cash / deposit":
                if (has(new[] { "notes and coins", "cash in hand", "petty cash", "cash on hand" }))
                {
                    // Physical cash has market risk only through exchange rates, so only foreign
                    // cash stays in the model.
                    return currency == sstCurrency
                        ? ("Exclude", $"{basis}: cash in the SST currency (no market risk)")
                        : ("Delta", $"{basis}: foreign cash (exchange rate risk in the delta terms)");
                }
                return ("Fixed income",
                    $"{basis}: a deposit in the Fixed Income rows at one year — {Caveat}");
            case "equity":
                return has(new[] { "participation", "subsidiary", "beteiligung", "affiliate", "associate" })
                    ? ("Participation", $"{basis} and the name: an immaterial participation (Marktrisiko Table 3; material SST-subject participations need the participation model)")
                    : ("Asset price", $"{basis}: an asset price (Marktrisiko §3.2.1)");
            case "property":
                return ("Asset price", $"{basis}: real estate in the Asset Prices rows");
            case "fund / ciu":
                // LookThroughExposures.Count > 0 is false when result is null (null compared with
                // 0), so a fund with no result takes the no-look-through text.
                return ("Asset price", $"{basis}" + (result?.LookThroughExposures.Count > 0
                    ? ": looked through to its constituents (Marktrisiko Table 3)"
                    : $": no look-through, valued as an asset price by its kind — {Caveat}"));
            case "alternative / ils":
                // An insurance-linked note (by its investment kind or its name) runs at the spread
                // of its rating, a floating-rate one in the delta terms; a commodity is an asset
                // price on the hedge fund driver; the other alternatives are asset prices.
                if (InvestmentKinds.IsInsuranceLinked(InvestmentKinds.Of(asset))
                    || has(new[] { "insurance-linked", "cat bond", "catastrophe bond" }) || word(new[] { "ils" }))
                    return floating
                        ? ("Delta", $"{basis}: a floating-rate insurance-linked note in the delta terms, with the credit risk of its rating (the insurance risk is outside the market model)")
                        : ("Fixed income", $"{basis}: an insurance-linked note: its expected cash flows in the Fixed Income rows at the spread of its rating (the insurance risk is outside the market model)");
                if (InvestmentKinds.Of(asset) == "Commodity" || has(new[] { "gold", "commodit", "precious metal" }))
                    return ("Asset price", $"{basis}: a commodity, an asset price on the hedge fund driver (the standard model has no commodity driver; an approved company-specific factor can replace it, Marktrisiko §6.2)");
                return ("Asset price", $"{basis}: a hedge fund or private equity asset price");
            default:
                // Reinsurance assets are excluded before the foreign-currency rule, so a
                // foreign-currency share does not pick up FX risk here.
                if (reinsurersShare)
                    return ("Exclude", $"{basis} and the name: the reinsurers' share of the provisions (its credit risk is the reinsurance recoverable of the liabilities)");
                if (has(new[] { "goodwill", "intangible", "deferred acquisition" }))
                    return ("Exclude", $"{basis} and the name: an intangible asset (deduct it with the IntangibleAssets item)");
                return currency == sstCurrency
                    ? ("Exclude", $"{basis}: another asset in the SST currency (no market risk factor)")
                    : ("Delta", $"{basis}: another asset in a foreign currency (exchange rate risk in the delta terms)");
        }
    }

    /// <summary>
    /// The explicit real estate label for a property position or a declared property fund
    /// (Marktrisiko Table 3): residential property 'real estate private', otherwise 'real estate
    /// commercial'; null for a direct property of unknown type, which keeps the name inference.
    /// </summary>
    private static string? PropertyLabel(RunModel run, AssetInput asset, string assetClass)
    {
        if (assetClass != "property" && !FundLookThroughValuation.IsDeclaredPropertyFund(run, asset))
            return null;
        // IsResidential returns a nullable bool; unknown type on a declared property fund defaults
        // to commercial, but on a direct property returns null so that DefaultLabel reads the
        // name.
        return MimeNo.Models.RealEstateCatalog.IsResidential(asset) switch
        {
            true => "real estate private",
            false => "real estate commercial",
            null => assetClass != "property" ? "real estate commercial" : null,
        };
    }

    /// <summary>
    /// An agency securitisation's claim on its guarantor: none for a government agency of the
    /// United States, the United Kingdom or Switzerland (Kreditrisiko §2.2), otherwise the
    /// one-factor model (Kreditrisiko §2.7.1).
    /// </summary>
    private static (string Model, string Source) AgencyCreditModel(SecuritisationProfile agency)
    {
        // Both tests must hold; a government guarantee from any other country goes to the
        // one-factor model.
        if (agency.Guarantee == "Government agency"
            && agency.GuarantorCountry is "United States of America" or "United Kingdom of Great Britain and Northern Ireland" or "Switzerland")
        {
            return ("None", $"Agency securitisation guaranteed by the government of {agency.GuarantorCountry}: no migration or default risk (Kreditrisiko §2.2)");
        }

        return ("One-factor", $"Agency securitisation ({agency.GuaranteeSource}): a claim on its guarantor, in the one-factor model (Kreditrisiko §2.7.1)");
    }

    /// <summary>
    /// The asset-price label inferred from the asset class and the name (Marktrisiko Table 3,
    /// Table 5).
    /// </summary>
    private static string DefaultLabel(string assetClass, System.Func<string[], bool> has, System.Func<string[], bool> word)
    {
        if (assetClass == "property")
            return has(new[] { "residential", "apartment", "wohn", "housing", "flat", "multi-family", "multifamily", "single-family" })
                ? "real estate private" : "real estate commercial";

        // A hedge fund and a private-market vehicle are distinct asset prices in the standard model
        // (Marktrisiko Table 5) — a private-market name must not fall through to 'hedge fund'.
        if (has(new[] { "hedge fund", "hedge-fund", "fund of hedge", "hedgefonds" }))
            return "hedge fund";
        if (has(new[] { "private equity", "private-equity", "venture capital", "buyout" })
            || word(new[] { "pe" }) || (has(new[] { "infrastructure" }) && (assetClass == "alternative / ils" || has(new[] { "private", "unlisted" }))))
            return "private equity";
        if (assetClass == "fund / ciu" && has(new[] { "real estate", "property", "immobilien", "reit" }))
            return "real estate commercial";

        // An alternative that matches no keyword falls back to hedge fund, any other class to
        // equity.
        return assetClass == "alternative / ils"
            ? (has(new[] { "private", "infrastructure" }) ? "private equity" : "hedge fund") : "equity";
    }

    private static (string Class, string Source) DefaultSpreadClass(AssetInput asset, string assetClass,
        string row, string currency, string country, int ratingClass, bool rated, System.Func<string[], bool> has,
        System.Func<string[], bool> word)
    {
        if (IsMortgage(asset, assetClass, has))
            return (row == "JPY" ? "AAA" : "GOVI", "Mortgage: the GOVI row (no spread risk while the credit standard model is used, Marktrisiko p.27)");

        var sovereign = assetClass is "sovereign bond" or "nominal gilt" or "us treasury"
            or "inflation-linked gilt" or "us tips";

        var declaredIssuerType = IssuerTypes.DeclaredPublicDebtType(asset);
        // A declared issuer type overrides the asset class both ways, so a corporate-class bond
        // declared central-government becomes sovereign, and the reverse.
        if (declaredIssuerType.Length > 0)
            sovereign = IssuerTypes.IsClaimOnCentralGovernment(declaredIssuerType);

        // A Swiss canton or municipality, in CHF, is the CANT spread curve (Marktrisiko p.25 (2)).
        if (IssuerTypes.IsSubSovereign(declaredIssuerType)
            && currency == "CHF" && (country == "CH" || country.Length == 0))
            return ("CANT", $"Swiss canton or municipality in CHF ({IssuerTypes.DeclaredWithSource(asset).Item2}): the CANT row (Marktrisiko p.25 (2))");

        if (assetClass == "cash / deposit" && has(new[] { "snb", "swiss national bank", "central bank", "sight deposit" }))
            return (row == "JPY" ? "AAA" : "GOVI", "Central bank deposit: the GOVI row");

        if (sovereign)
        {
            // With no CIC country the issuer is taken from the currency for CHF, GBP and USD only;
            // EUR stays empty and is handled as euro-area below.
            var issuer = country.Length > 0 ? country : currency switch { "CHF" => "CH", "GBP" => "GB", "USD" => "US", _ => string.Empty };
            if ((issuer == "CH" && currency == "CHF") || (issuer == "GB" && currency == "GBP") || (issuer == "US" && currency == "USD"))
                return ("GOVI", $"Government bond of {issuer} in its own currency: the GOVI row (Marktrisiko p.11, Table 3)");
            // An empty issuer in EUR is treated as euro-area, so an unknown EUR sovereign gets
            // GOVI or EUGO depending on the rating.
            if (currency == "EUR" && (EuroArea.Contains(issuer) || issuer.Length == 0))
                return ratingClass == 1
                    ? ("GOVI", "AAA euro-area government bond in EUR: the GOVI row (Marktrisiko Table 3)")
                    : ("EUGO", "Euro-area government bond below AAA in EUR: the EUGO row (Marktrisiko Table 3)");
            var rating = SstItemCatalog.SpreadClassOfRating(ratingClass);
            return (rating, $"Other government bond: the rating row {rating} of the {row} row (Marktrisiko Table 3 (1))");
        }

        // Swiss issuers and Swiss-franc issuers of unknown country in CHF are the CORP row; a Swiss
        // public body, cantonal bank, Pfandbrief or covered bond is CANT.
        var swiss = country == "CH" || (country.Length == 0 && currency == "CHF");
        if (currency == "CHF" && swiss)
        {
            // "stadt " has a trailing space to keep whole-word forms; the padded text makes a
            // final "stadt" match too.
            if (has(new[] { "kanton", "canton", "pfandbrief", "municipal", "gemeinde", "stadt ", "city of", "kantonalbank" }) ||
                assetClass == "covered bond")
                return ("CANT", "Swiss public body, cantonal bank or Pfandbrief in CHF: the CANT row (Marktrisiko p.25 (2))");
            return ("CORP", "Swiss issuer in CHF: the CORP row whatever the rating (Marktrisiko p.26)");
        }

        // Unrated debt uses BBB even if a rating class was derived, because only a given rating
        // sets the row.
        var corporate = rated ? SstItemCatalog.SpreadClassOfRating(ratingClass) : "BBB";
        return (corporate, rated
            ? $"Rating row {corporate} (Marktrisiko p.26 (3)–(5): sub-investment grade in BB)"
            : "Unrated: the BBB row (Marktrisiko p.26)");
    }

    /// <summary>
    /// The default EFR bucket (AVO Appendix 1 EFR codes): the driver bucket of an asset price, the
    /// mortgage, government or corporate bucket of a fixed-income position, otherwise none.
    /// </summary>
    private static string DefaultEfr(string treatment, string label, string spread, string assetClass,
        AssetInput asset)
    {
        if (treatment == "Asset price")
        {
            return label switch
            {
                "hedge fund" => "Hedge fund",
                "private equity" => "Private equity",
                "real estate commercial" or "real estate private" => "Real estate",
                _ => "Equity",
            };
        }

        if (treatment == "Fixed income")
        {
            // This is a narrower test than IsMortgage: the CIC and name hints are not used, so
            // such loans end in Government or Corporate.
            if (assetClass == "direct loan / mortgage"
                && ((asset.LoanCollateralType ?? string.Empty).Contains("real estate", System.StringComparison.OrdinalIgnoreCase)
                    || (asset.LoanSubtype ?? string.Empty).Contains("mortgage", System.StringComparison.OrdinalIgnoreCase)))
                return "Mortgage";
            // EUGO, CANT and CORP rows all count as Corporate here.
            return spread == "GOVI" ? "Government" : "Corporate";
        }

        return "None";
    }

    private static (string Model, string Source) DefaultCreditModel(AssetInput asset, AssetResult? result,
        string assetClass, string treatment, string spread, string row, string currency, string country,
        bool mortgage, bool reinsurersShare, System.Func<string[], bool> has)
    {
        // Mortgages are checked first so that any asset class flagged as a mortgage gets Basel.
        if (mortgage)
            return ("Basel", "Mortgage: Basel III standard approach (Kreditrisiko §2.4, AVO Art. 45(4))");

        switch (assetClass)
        {
            case "equity":
            case "property":
                return ("None", "No credit risk for equities, participations and real estate (Kreditrisiko §2.1.1, §4.3)");
            case "fund / ciu":
                // As in the treatment, a null result reads as no look-through.
                if (result?.LookThroughExposures.Count > 0)
                    return ("One-factor", "Look-through constituents (Kreditrisiko §2.1.2)");
                return has(new[] { "bond", "money market", "fixed income", "credit", "loan" })
                    ? ("Basel", $"Fund without look-through holding debt: Basel B.6.6 at 100% — {Caveat}")
                    : ("None", "Fund without look-through of equities, real estate or alternatives: no credit risk (Kreditrisiko §2.1.2)");
            case "alternative / ils":
                // An insurance-linked instrument carries credit risk at its rating (Kreditrisiko
                // §2.7.1: the one-factor model); plain alternatives carry none.
                return InvestmentKinds.IsInsuranceLinked(InvestmentKinds.Of(asset))
                    ? ("One-factor", "Insurance-linked note: the one-factor model at its rating (Kreditrisiko §2.7.1)")
                    : ("None", "Hedge funds and alternatives: no credit risk (Kreditrisiko §2.1.2)");
            case "securitisation tranche":
                return ("Basel", "Non-agency securitisation: Basel A.9.1 (Kreditrisiko §1.6; a material position needs an approved model adjustment)");
        }

        // Sovereign carve-outs (Kreditrisiko §2.2): none for a government bond in the GOVI row and
        // for a central bank deposit.
        var sovereign = assetClass is "sovereign bond" or "nominal gilt" or "us treasury"
            or "inflation-linked gilt" or "us tips";
        var carryIssuerType = IssuerTypes.DeclaredPublicDebtType(asset);
        if (carryIssuerType.Length > 0)
            sovereign = IssuerTypes.IsClaimOnCentralGovernment(carryIssuerType);
        // A sovereign outside the GOVI row (EUGO or a rating row) keeps credit risk and drops to
        // the one-factor default.
        if (sovereign && spread == "GOVI")
            return ("None", "The Confederation, the UK, the US, AAA euro-area sovereigns and the SNB carry no migration or default risk (Kreditrisiko §2.2)");
        if (spread == "GOVI" && assetClass == "cash / deposit")
            return ("None", "Central bank deposit: no credit risk (Kreditrisiko §2.2)");
        if (reinsurersShare)
            return ("None", "The reinsurers' share: its credit risk is the reinsurance recoverable of the liabilities");

        // Other positions carrying no credit risk in the standard model.
        if (treatment == "Exclude" && assetClass != "other asset")
            return ("None", "Not a credit exposure");

        if (assetClass == "other asset")
            return has(new[] { "goodwill", "intangible", "deferred acquisition" })
                ? ("None", "Intangible: no credit risk")
                : ("Basel", "Receivable without a schedule: Basel B.6.6 at 100% (Kreditrisiko §1.6)");

        // Fixed cash flows and anything else credit-exposed: one-factor — bonds in the one-factor
        // model wherever possible (Kreditrisiko §2.7.1).
        return ("One-factor", "Fixed cash flows: the one-factor model (Kreditrisiko §2.7.1: bonds in the one-factor model wherever possible)");
    }

    /// <summary>
    /// The default know-your-risk position class (AVO Art. 45(2)) from the issuer treatment the
    /// rows already express.
    /// </summary>
    private static string DefaultPositionClass(string assetClass, string spread, string currency,
        string country, double? term, System.Func<string[], bool> has, string issuerType = "")
    {
        // A declared issuer type decides first; the asset class and the name otherwise.
        if (IssuerTypes.IsClaimOnCentralGovernment(issuerType))
        {
            var confederation = country == "CH" && currency == "CHF";
            return confederation ? "A.1.2" : "A.1.1";
        }

        if (IssuerTypes.IsSubSovereign(issuerType) || IssuerTypes.IsAgency(issuerType))
            return "A.2.1";
        if (IssuerTypes.IsSupranational(issuerType))
            return "A.3.1";

        var sovereign = assetClass is "sovereign bond" or "nominal gilt" or "us treasury"
            or "inflation-linked gilt" or "us tips";
        if (sovereign)
        {
            var confederation = country == "CH" && currency == "CHF";
            return confederation ? "A.1.2" : "A.1.1";
        }

        // CANT splits Pfandbriefe (B.2.1) from public bodies and cantonal banks (A.2.1); a covered
        // bond that reached CANT is decided here, before the covered-bond rule.
        if (spread == "CANT") return has(new[] { "pfandbrief" }) ? "B.2.1" : "A.2.1";
        if (assetClass == "covered bond") return "A.8.1";
        // Deposits and bank bonds split at a quarter-year term; a null term means short for
        // deposits but long for bank bonds.
        if (assetClass == "cash / deposit") return term is > 0.25 ? "A.4.2" : "A.4.1";
        if (has(new[] { "bank", "banque", "kantonalbank" }) && assetClass == "corporate bond")
            return term is <= 0.25 ? "A.4.1" : "A.4.2";
        if (assetClass == "infrastructure debt") return "A.7.1";
        if (has(new[] { "supranational", "development bank", "world bank", "european investment bank" })) return "A.3.1";

        return "A.6.1";
    }

    /// <summary>
    /// Whether a debt position migrates: passing maturities and positions without annual migration
    /// (KRE §2.3).
    /// </summary>
    private static bool DefaultMigration(string assetClass, string spread, double? term, string positionClass)
    {
        // A null term does not stop migration; only a known term under one year does.
        if (term is < 1d) return false;
        if (assetClass == "cash / deposit") return false;
        if (spread is "EUGO" or "CANT" or "CORP") return false;
        // Pfandbriefe do not migrate, matching the B.2.1 class set above.
        if (positionClass == "B.2.1") return false;
        return true;
    }

    /// <summary>
    /// The classification of one look-through constituent (Marktrisiko Table 3 and Table 5,
    /// AVO Appendix 1): rating class from its rating band or credit quality step, row currency by
    /// its own currency and issuer country, and the mapping by its investment kind and asset class.
    /// Debt runs as one cash flow at its duration (one year when none is known).
    /// </summary>
    public static SstAssetProfile ClassifyConstituent(FundLookThroughExposure x, string sstCurrency)
    {
        var assetClass = (x.AssetClass ?? string.Empty).Trim().ToLowerInvariant();
        var currency = (x.Currency ?? string.Empty).Trim().ToUpperInvariant();
        var row = SstFactors.RowCurrency(currency);
        var country = CountryOf(x.CicCode);

        var fromBand = SstItemCatalog.RatingClassOf(x.RatingBand);
        // A constituent's rating band comes first, then its step, then class 4; unlike the asset
        // path there is no given flag.
        var ratingClass = fromBand > 0
            ? fromBand
            : (x.Cqs is { } cqs && SstItemCatalog.RatingClassOfCqs(cqs) > 0
                ? SstItemCatalog.RatingClassOfCqs(cqs) : 4);

        // Modified duration first, then effective, then one year, so every constituent gets a
        // finite term.
        var duration = double.IsFinite(x.ModifiedDuration) && x.ModifiedDuration > 0d
            ? x.ModifiedDuration : (double.IsFinite(x.EffectiveDuration) && x.EffectiveDuration > 0d ? x.EffectiveDuration : 1d);
        var basis = $"Look-through constituent '{x.ReferenceName}' ({x.AssetClass})";

        // Mortgage constituent: one cash flow at the duration in the GOVI row with the mortgage
        // EFR bucket and the Basel credit model.
        if (InvestmentKinds.IsMortgage(x.InvestmentKind))
        {
            // The duration rounds to whole years within 1 to 50, e.g. 0.4 gives 1 and 7.6 gives 8.
            var term = System.Math.Clamp(System.Math.Round(duration), 1d, 50d);
            return new SstAssetProfile
            {
                Treatment = "Fixed income",
                TreatmentSource = $"{basis}: a mortgage, one cash flow at the {term:0}-year duration in the GOVI row — {Caveat}",
                SpreadClass = row == "JPY" ? "AAA" : "GOVI", ClassSource = "Mortgage: the GOVI row",
                RowCurrency = row, RatingClass = ratingClass, EfrClass = "Mortgage", CreditModel = "Basel",
                PositionClass = "A.6.1", MortgageClass = x.InvestmentKind == "Commercial mortgage" ? "B.3.4" : "B.3.1",
                LoanToValue = x.LoanToValue,
                CounterpartyId = string.IsNullOrWhiteSpace(x.IssuerGroup) ? (string.IsNullOrWhiteSpace(x.Issuer) ? x.ReferenceId : x.Issuer) : x.IssuerGroup,
                Migration = false, Term = term,
            };
        }

        // Loans, insurance-linked notes and infrastructure debt map as corporate bonds at their
        // rating (the insurance risk is outside the market model); hedge funds, commodities and
        // the other alternatives are hedge fund exposures, private-market vehicles private equity
        // (Marktrisiko Table 5).
        if (InvestmentKinds.IsLoan(x.InvestmentKind) || InvestmentKinds.IsInsuranceLinked(x.InvestmentKind)
            || x.InvestmentKind == "Infrastructure debt")
            assetClass = "corporate bond";
        else if (x.InvestmentKind is "Hedge fund" or "Commodity" or "Other alternative" or "Private equity" or "Infrastructure equity")
            return new SstAssetProfile
            {
                Treatment = "Asset price", TreatmentSource = $"{basis}: {x.InvestmentKind.ToLowerInvariant()}",
                Label = x.InvestmentKind is "Private equity" or "Infrastructure equity" ? "private equity" : "hedge fund",
                RowCurrency = row, EfrClass = x.InvestmentKind is "Private equity" or "Infrastructure equity" ? "Private equity" : "Hedge fund",
            };

        switch (assetClass)
        {
            case "equity":
                return new SstAssetProfile
                {
                    Treatment = "Asset price", TreatmentSource = basis, Label = "equity",
                    RowCurrency = country.Length > 0 ? EquityRowOfCountry(country) : row, EfrClass = "Equity",
                };
            case "property":
                // Swiss real estate keeps its factors; a foreign property is an equity exposure
                // of its region (the SST's only property factors are Swiss).
                return currency == "CHF"
                    ? new SstAssetProfile { Treatment = "Asset price", TreatmentSource = basis, RowCurrency = "CHF", EfrClass = "Real estate",
                        Label = x.PropertyType == "Residential" ? "real estate private" : "real estate commercial" }
                    : new SstAssetProfile
                    {
                        Treatment = "Asset price", TreatmentSource = $"{basis}; foreign property as equity of its region", Label = "equity",
                        RowCurrency = row, EfrClass = "Real estate",
                    };
            case "sovereign bond":
            case "corporate bond":
            case "cash / deposit":
            case "nominal gilt":
            case "covered bond":
            case "us treasury":
            case "inflation-linked gilt":
            case "us tips":
            case "infrastructure debt":
            case "securitisation tranche":
            case "direct loan / mortgage":
            case "structured / optional fixed income":
                // The debt classes fall through to the shared fixed-income build below.
                break;
            default:
                return new SstAssetProfile
                {
                    Treatment = "Asset price", TreatmentSource = $"{basis}: as equity of its region — {Caveat}",
                    Label = assetClass.Contains("alternative", System.StringComparison.Ordinal) ? "hedge fund" : "equity",
                    RowCurrency = row, EfrClass = "Equity",
                };
        }

        var sovereign = assetClass == "sovereign bond" || assetClass == "nominal gilt" || assetClass == "us treasury"
                        || assetClass == "inflation-linked gilt" || assetClass == "us tips";
        // EUR counts as government only at rating class 1; below that it is EUGO, in line with the
        // asset path.
        var issuer = country.Length > 0 ? country : currency switch { "CHF" => "CH", "GBP" => "GB", "USD" => "US", _ => string.Empty };
        var euroIssuer = EuroArea.Contains(issuer) || issuer.Length == 0;
        var government = sovereign
                         && ((currency == "CHF" && issuer == "CH") || (currency == "GBP" && issuer == "GB") || (currency == "USD" && issuer == "US")
                             || (currency == "EUR" && euroIssuer && ratingClass == 1));
        var euGovernment = sovereign && currency == "EUR" && euroIssuer && ratingClass > 1;
        var spread = government ? "GOVI" : (euGovernment ? "EUGO" : SstItemCatalog.SpreadClassOfRating(ratingClass));
        // No retry with the risk-free row here: a missing template row drops straight to the
        // rating row.
        if (!SstItemCatalog.IsTemplateRow(row, spread)) spread = SstItemCatalog.SpreadClassOfRating(ratingClass);
        // Cash always uses one year whatever its duration.
        var maturity = assetClass == "cash / deposit" ? 1d : System.Math.Clamp(System.Math.Round(duration), 1d, 50d);
        return new SstAssetProfile
        {
            Treatment = "Fixed income",
            TreatmentSource = $"{basis}: one cash flow at the {maturity:0}-year duration — {Caveat}",
            SpreadClass = spread, ClassSource = $"Rating class {ratingClass}",
            RowCurrency = row, RatingClass = ratingClass,
            EfrClass = spread == "GOVI" ? "Government" : "Corporate",
            CreditModel = spread == "GOVI" ? "None" : "One-factor",
            PositionClass = sovereign ? "A.1.1" : "A.6.1",
            CounterpartyId = string.IsNullOrWhiteSpace(x.IssuerGroup) ? (string.IsNullOrWhiteSpace(x.Issuer) ? x.ReferenceId : x.Issuer) : x.IssuerGroup,
            Migration = maturity >= 1d && spread is not ("EUGO" or "CANT" or "CORP") && assetClass != "cash / deposit",
            Term = maturity,
        };
    }

    /// <summary>
    /// The SST business segment of a declared liability (AVO Appendix 2 (1)): the declared
    /// product archetype wins, then the liability class and the name; SST_Business overrides.
    /// </summary>
    public static (string Business, string Source) Business(LiabilityInput l, SstLiabilityLineInput? line)
    {
        var declared = SstItemCatalog.NormalizeBusiness(line?.Business);
        if (declared.Length > 0) return (declared, "Liabilities tab, SST_Business");

        var archetype = (l.InsuranceTerms?.ProductArchetype ?? string.Empty).Trim();
        // The product archetype wins over the class and name.
        if (archetype == "Unit-linked business")
            return ("Life — unit-linked", "Product archetype Unit-linked business");
        if (archetype is "Non-life claims provision" or "Non-life premium provision")
            return ("Non-life", $"Product archetype {archetype}");

        var liabilityClass = (l.LiabilityClass ?? string.Empty).ToLowerInvariant();
        var name = (l.Name ?? string.Empty).ToLowerInvariant();
        // Matching is by substring, so any class containing "property" or "general" counts as
        // non-life even before the name is read.
        if (liabilityClass.Contains("non-life", System.StringComparison.Ordinal)
            || liabilityClass.Contains("nonlife", System.StringComparison.Ordinal)
            || liabilityClass.Contains("general", System.StringComparison.Ordinal)
            || liabilityClass.Contains("property", System.StringComparison.Ordinal)
            || liabilityClass.Contains("casualty", System.StringComparison.Ordinal))
            return ("Non-life", $"Liability class '{l.LiabilityClass}'");
        if (name.Contains("bvg", System.StringComparison.Ordinal) || name.Contains("occupational pension", System.StringComparison.Ordinal) || name.Contains("group pension", System.StringComparison.Ordinal))
            return ("Life — occupational pension (BVG)", "The name: occupational pension (BVG) business");
        if (name.Contains("unit-linked", System.StringComparison.Ordinal) || name.Contains("unit linked", System.StringComparison.Ordinal) || name.Contains("fondsgebunden", System.StringComparison.Ordinal))
            return ("Life — unit-linked", "The name: unit-linked business");
        // A health class that also contains "life" (including "non-life", already caught above) is
        // not health.
        if (liabilityClass.Contains("health", System.StringComparison.Ordinal) && !liabilityClass.Contains("life", System.StringComparison.Ordinal))
        {
            // Health needs a VVG-type name; other health classes fall through to Life.
            if (name.Contains("vvg", System.StringComparison.Ordinal) || name.Contains("ktg", System.StringComparison.Ordinal) || name.Contains("kranken", System.StringComparison.Ordinal))
                return ("Health", $"Liability class '{l.LiabilityClass}' and the name (VVG health)");
        }

        return ("Life", archetype.Length > 0 && archetype != "Other"
            ? $"Product archetype {archetype} (disability business in the life model, Leben §4)"
            : $"Liability class '{l.LiabilityClass}'");
    }

    /// <summary>
    /// The SST non-life line of a liability and where it came from (AVO Appendix 2 (2)): SST_Line
    /// when supplied, otherwise picked from the name and the class.
    /// </summary>
    public static (string Line, string Source) NonLifeLine(LiabilityInput l, SstLiabilityLineInput? line)
    {
        var declared = SstItemCatalog.NormalizeNonLifeLine(line?.Line);
        if (declared.Length > 0) return (declared, "Liabilities tab, SST_Line");

        var text = $" {l.Name} {l.LiabilityClass} ".ToLowerInvariant();
        bool Has(params string[] words) => words.Any(x => text.Contains(x, System.StringComparison.Ordinal));

        // The order decides ties: "motor liability" is read before plain "motor", and every motor
        // key before "liability"; a "motor" name never becomes Haftpflicht.
        var byWords = Has("motor liability", "motor tpl", "motor third", "mfh") ? "Motor liability (MFH)"
            : Has("motor hull", "motor own damage", "mfk", "motor") ? "Motor hull (MFK)"
            : Has("elementarschaden", "natural hazard", "es-pool", "es pool") ? "Natural hazard pool (ES-Pool)"
            : Has("property", "fire", "household", "sach", "building") ? "Property (Sach)"
            : Has("uvg annuit", "uvg-renten", "uvg renten") ? "UVG annuities"
            : Has("uvg", "workers comp", "employers liability") ? "Accident UVG (non-annuity)"
            : Has("liability", "haftpflicht") ? "General liability (Haftpflicht)"
            : Has("accident", "unfall") ? "Accident other (Unfall ohne UVG)"
            : Has("daily allowance", "taggeld", "ktg") ? "Collective daily allowance (KTG)"
            : Has("health", "kranken", "medical") ? "Individual health (Einzelkranken)"
            : Has("marine", "cargo", "transport", "hull") ? "Marine (Transport)"
            : Has("aviation", "aircraft", "luftfahrt") ? "Aviation (Luftfahrt)"
            : Has("credit", "surety", "bond insurance", "kaution", "financial loss") ? "Credit and surety (Finanz und Kaution)"
            : Has("legal", "rechtsschutz") ? "Legal expenses (Rechtsschutz)"
            : null;

        return byWords is null
            ? ("Other (Andere)", $"No line identified: Other (Andere) — {Caveat}; set SST_Line")
            : (byWords, "Inferred from the name and class");
    }

    /// <summary>
    /// Whether a non-life provision is the premium provision, from the declared product archetype,
    /// then the name; defaults to the claims provision.
    /// </summary>
    public static bool IsPremiumProvision(LiabilityInput l)
    {
        var declared = (l.InsuranceTerms?.ProductArchetype ?? string.Empty).Trim();
        // A declared archetype decides both ways; the name is read only without one.
        if (declared == "Non-life premium provision") return true;
        if (declared == "Non-life claims provision") return false;
        var name = (l.Name ?? string.Empty).ToLowerInvariant();
        return name.Contains("premium", System.StringComparison.Ordinal)
            || name.Contains("unearned", System.StringComparison.Ordinal)
            || name.Contains("unexpired", System.StringComparison.Ordinal);
    }
}
