/*
 * Computes an S&P-style risk-based capital assessment for a single run. It classifies each
 * liability block and prices each holding, reinsurance recoverable, OTC derivative and financing
 * trade as a charge row. It then adds interest rate, non-life, catastrophe and life insurance
 * rows, totals them by risk, diversifies them at four confidence levels and sets the result
 * against total adjusted capital. Run fixes the order of these steps because each one reads what
 * the earlier ones wrote: _blocks, the charge rows, the interest rate requirement and the summary
 * totals. Every step writes into one output package, whose rows are numbered by running counters.
 */
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.SandP;

/// <summary>
/// Run appends to the lists of a single output package and never clears them, so a second Run on
/// the same instance would add every row again on top of the first set.
/// </summary>
internal sealed class SandPCalculation
{
    /// <summary>
    /// Labels written to each charge row's Kind. They tell a directly held asset apart from a line
    /// found inside a fund, a reinsurance share and a netted derivative counterparty.
    /// </summary>
    private const string Holding = "Holding";
    private const string LookThroughLine = "Look-through line";
    private const string ReinsurersShare = "Reinsurers' share";
    private const string Counterparty = "Derivative counterparty";
    /// <summary>
    /// Threshold on a fund's look-through, measured as equity plus property over gross assets. At
    /// or above it the whole fund takes the listed equity charge, and below it the fund is charged
    /// line by line. For example, 0.55 passes and 0.30 does not.
    /// </summary>
    private const double PrimarilyEquityShare = 0.5;

    /// <summary>
    /// The package that every step writes into and that Run returns. S is a shorthand for its
    /// summary.
    /// </summary>
    private readonly SandPCalculationPackage _out = new();
    private readonly RunModel _run;
    private readonly CalculationPackage _shared;
    private readonly SandPInputs _inputs;
    private readonly CanadaFactorBook _book;
    /// <summary>
    /// One entry per liability id, compared without regard to case. Each entry holds the input, its
    /// shared valuation result and its S&amp;P profile. A later input with the same id replaces the
    /// earlier entry. The result may be null where the shared valuation has no row for the id, so
    /// readers use `?.` on it.
    /// </summary>
    private readonly Dictionary<string, (LiabilityInput Input, LiabilityResult Result, SandPLiabilityProfile Profile)> _blocks =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-id lookups built once in the constructor. They let the holdings, look-through, liability
    /// and derivative steps find the S&amp;P tab line or run input for an id without scanning the
    /// lists.
    /// </summary>
    private readonly Dictionary<string, SandPAssetLineInput> _assetLines;
    private readonly Dictionary<string, SandPLiabilityLineInput> _liabilityLines;
    private readonly Dictionary<string, SandPTradeLineInput> _tradeLines;
    private readonly Dictionary<string, AssetInput> _assetInputs;
    /// <summary>
    /// Optional callback that returns the regulatory ratio of a domicile. AssessCapital alone reads
    /// it, and only when neither RegulatoryBreachRisk is entered nor the domicile is empty.
    /// </summary>
    private readonly Func<string, SandPRegulatoryRatio?>? _regulatoryRatio;
    /// <summary>
    /// Replaced by the classifier's context at the start of Run. The classifier calls in every
    /// later step read this context.
    /// </summary>
    private SandPContext _context = new();
    private int _order;
    private int _insuranceOrder;
    /// <summary>
    /// Reporting-currency units per US dollar, used to turn the criteria's dollar tiers into
    /// reporting amounts. It stays 1 until ResolveUsdRate runs at the start of CalculateLife, so
    /// only the life steps see the resolved rate.
    /// </summary>
    private double _usd = 1;

    public SandPCalculation(RunModel run, CalculationPackage shared, Func<string, SandPRegulatoryRatio?>? regulatoryRatio = null)
    {
        _run = run;
        _shared = shared;
        _regulatoryRatio = regulatoryRatio;
        // An empty SandPInputs stands in when the run has no S&P inputs. Item, Settings and the
        // line lists can then be read without null checks.
        _inputs = run.SandP ?? new SandPInputs();
        // The factor book serves every table factor. It applies the tab's overrides and records
        // which factors and overrides were read, and Run and Finish report from that record.
        _book = new CanadaFactorBook("S&P", _inputs.FactorOverrides);
        _assetLines = CanadaCommon.ById(_inputs.Assets, x => x.AssetId);
        _liabilityLines = CanadaCommon.ById(_inputs.Liabilities, x => x.LiabilityId);
        _tradeLines = CanadaCommon.ById(_inputs.Trades, x => x.TradeId);
        _assetInputs = CanadaCommon.ById(run.Assets, x => x.Id);
    }

    private SandPSummary S => _out.Summary;

    /// <summary>
    /// Returns null when the item is not entered on the S&amp;P tab. Many steps use that null to
    /// pick a derived fallback and record which source they used.
    /// </summary>
    private double? Item(string key) => _inputs.Item(key);

    /// <summary>
    /// Coverage issues are the run's checks. Any issue of severity "Warning" turns a complete
    /// status into Partial in Finish.
    /// </summary>
    private void Issue(string severity, string area, string itemId, string message) =>
        _out.CoverageIssues.Add(new CanadaCoverageIssue { Severity = severity, Area = area, ItemId = itemId, Message = message });

    public SandPCalculationPackage Run()
    {
        // The status starts as Complete. Finish lowers it to Partial only if some step has raised
        // a warning by then.
        S.Calculated = true;
        S.Status = CanadaCalculationStatus.Complete;
        S.EntityName = _inputs.Settings.EntityName ?? string.Empty;
        S.ReportingCurrency = _run.ReportingCurrency;
        // The context (domicile and insurer type) must be in place before any classification,
        // because PrepareLiabilities and CalculateHoldings pass it to the classifier.
        _context = SandPClassifier.Context(_run);
        S.Domicile = _context.Domicile;
        S.DomicileSource = _context.DomicileSource;
        S.InsurerType = _context.InsurerType;
        S.InsurerTypeSource = _context.InsurerTypeSource;
        if (_context.Domicile.Length == 0)
        {
            Issue("Warning", "Settings", "Domicile", "No domicile: set Domicile on the S&P tab. Unrated holdings without a country are rated 'CCC' (step 5) and the capital segment takes the highest yield stress." );
        }

        // The order is required. The reinsurance, interest rate and life steps read _blocks.
        // Interest rate reads the asset charges' exposures and durations. TAC reads the holdings
        // deducted from TAC. Totals needs the interest rate and insurance rows. Diversify needs
        // the totals and TAC. Finish counts the warnings raised by all of them.
        PrepareLiabilities();
        CalculateHoldings();
        CalculateReinsurance();
        CalculateDerivatives();
        CalculateFinancing();
        CalculateInterestRate();
        CalculateNonLife();
        CalculateLife();
        CalculateTac();
        Totals();
        Diversify();
        // Read after Diversify so the list includes the diversification and capital category
        // factors. Finish counts model assumptions from this list, so this line must come before
        // Finish.
        _out.Factors = _book.UsedFactors();
        Finish();
        return _out;
    }

    private void PrepareLiabilities()
    {
        // The shared results are indexed by id. A liability with no shared result goes to the
        // classifier with a null net best estimate and a null recoverable. Otherwise it is
        // classified on BaseBel less the recoverable: for example 1,000 of best estimate and 200
        // recoverable give 800 net and 200 recoverable.
        var results = CanadaCommon.ById(_shared.Liabilities, x => x.Id);
        foreach (var input in _run.Liabilities)
        {
            results.TryGetValue(input.Id, out var result);
            _liabilityLines.TryGetValue(input.Id, out var line);
            var profile = SandPClassifier.Classify(_run, _context, input, line, result == null ? null : result.BaseBel - result.ReinsuranceRecoverable,
                result?.ReinsuranceRecoverable);
            // The `!` only quiets the compiler. The stored result can still be null, and later
            // readers test for that.
            _blocks[input.Id] = (input, result!, profile);
        }
    }

    // Holdings: each asset is classified and priced
    // ----------------------------------------------------------------

    private void CalculateHoldings()
    {
        // Walks the shared valuation's assets. An asset without a matching run input is skipped
        // and takes no charge.
        foreach (var asset in _shared.Assets)
        {
            if (!_assetInputs.TryGetValue(asset.Id, out var input))
            {
                continue;
            }

            _assetLines.TryGetValue(input.Id, out var line);
            var profile = SandPClassifier.Classify(_run, _context, input, asset, line);
            // Funds do not go through Charge directly. CalculateFund decides between one
            // whole-fund charge and line-by-line charges.
            if (profile.Class == "Fund")
            {
                CalculateFund(input, asset, profile);
                continue;
            }

            // A directly held asset is charged on its base value. Negative values are kept as the
            // row's Value but give zero exposure inside Charge.
            var charge = Charge(profile, asset.BaseValue, input.Id, input.Name, string.Empty, input.AssetClass, input.Currency, Holding, Listed(input));
            // Set after AddCharge has stored the row. CalculateInterestRate later reads Duration
            // from the stored rows to weight the capital segment's duration.
            charge.Duration = Duration(asset);
        }

        // A bond or loan standing at 'CCC' because it has no rating and no economic risk group: `SP_RatingInput` is how an
        // analyst sharpens it.
        var sharpened = _out.Charges.Where(x => x.RatingStep == 5 && x.Risk == "Bonds").ToList();
        // The message lists at most ten distinct ids, while the count and the exposure total cover
        // every such row.
        if (sharpened.Count > 0)
        {
            Issue("Information", "Rating inputs", string.Empty, $"{sharpened.Count} bond or loan exposure(s) of {sharpened.Sum(x => x.Exposure):N0} take the 'CCC' rating input of step 5 (no rating and no economic risk group): {string.Join(", ", sharpened.Select(x => x.Id).Distinct().Take(10))}. Give them a rating, a country with an economic risk group, or SP_RatingInput.");
        }
    }

    private static bool Listed(AssetInput asset)
    {
        // Trimmed and upper-cased first, so " de21 " is read as "DE21" and counts as listed.
        // "XL31" is unlisted, and so is a null or three-character code.
        var code = (asset.EffectiveCicCode ?? string.Empty).Trim().ToUpperInvariant();
        // Table 14's listed test follows the CIC market code: a four-character code whose market is not XL or XT is listed,
        // and any other code is treated as unlisted.
        return code.Length == 4 && !code.StartsWith("XL", StringComparison.Ordinal) && !code.StartsWith("XT", StringComparison.Ordinal);
    }

    /// <summary>
    /// Prefers the modified duration, then the effective duration. NaN, infinite, zero or negative
    /// values count as no duration and give 0. A row with 0 is left out of the capital segment's
    /// duration-weighted average.
    /// </summary>
    private static double Duration(AssetResult? r)
    {
        if (r is null)
        {
            return 0;
        }

        if (double.IsFinite(r.ModifiedDuration) && r.ModifiedDuration > 0)
        {
            return r.ModifiedDuration;
        }

        return double.IsFinite(r.EffectiveDuration) && r.EffectiveDuration > 0 ? r.EffectiveDuration : 0;
    }

    /// <summary>
    /// Builds one charge row, picks the risk, the factors and the basis text by the profile's
    /// class, then stores the row through AddCharge, which multiplies the factors by the exposure.
    /// Exposure is the value floored at zero: a value of −500 keeps Value −500 but charges nothing.
    /// Sector is kept only for bonds and loans, and hedge funds alone read the listed flag.
    /// </summary>
    private SandPChargeResult Charge(SandPAssetProfile p, double value, string id, string name, string component, string sharedClass,
        string currency, string kind, bool listed)
    {
        var row = new SandPChargeResult
        {
            Kind = kind,
            Id = id,
            Name = name,
            Component = component,
            SharedClass = sharedClass,
            Currency = currency,
            Value = value,
            Exposure = Math.Max(0, value),
            ExposureSource = "Market value",
            Class = p.Class,
            ClassSource = p.ClassSource,
            Country = p.Country,
            Sector = p.Class == "Bond or loan" ? p.Sector : string.Empty,
        };

        // Exposures are never below zero, so a negative value takes no charge.
        if (value < 0)
        {
            row.Note = Join(row.Note, "Negative value: no charge (the criteria's exposures are never below zero).");
        }

        // Any profile that carries a rating copies it onto the row, whatever the class. The
        // classes below choose their own default when the profile has no rating.
        if (p.Rating is { } assigned)
        {
            row.Rating = SandPFactors.RatingLabel(assigned.Rating);
            row.RatingStep = assigned.Step;
            row.RatingSource = assigned.Source;
        }

        switch (p.Class)
        {
            case "Bond or loan":
            {
                // An unrated bond or loan is charged at 'CCC'. These are the rows that
                // CalculateHoldings counts afterwards under step 5.
                var rating = p.Rating?.Rating ?? SandPRating.CCC;
                row.Risk = "Bonds";
                row.RecoveryCategory = p.RecoveryCategory;
                row.Tenor = p.Tenor;
                row.TenorBand = SandPFactors.TenorLabels[p.TenorBand];
                row.Factors = SandPAmounts.From(SandPFactors.BondCharges(_book, p.RecoveryCategory, p.TenorBand, rating));
                // The table number is 2 plus the recovery category clamped to 1–4, so category 1
                // cites Table 3 and category 4 cites Table 6. The clamp affects only this label,
                // because BondCharges receives the category as it stands.
                row.Basis = $"{SandPFactors.Table(2 + Math.Clamp(p.RecoveryCategory, 1, 4))}, {SandPFactors.TenorLabels[p.TenorBand]}, {SandPFactors.RatingLabel(rating)}";
                // Rows flagged interest sensitive (bonds, loans and mortgages) make up the asset
                // exposure of the capital segment in CalculateInterestRate.
                row.InterestSensitive = true;
                row.Note = Join(row.Note, $"Recovery category {p.RecoveryCategory}: {p.RecoverySource}. Tenor: {p.TenorSource}.");
                break;
            }

            case "Commercial mortgage":
                row.Risk = "Mortgages";
                row.Factors = SandPAmounts.From(SandPFactors.CommercialMortgageCharges(_book, p.LtvBand, p.CommercialStatus));
                row.Basis = $"{SandPFactors.Table(7)}, {SandPFactors.LtvLabels[p.LtvBand]}, {StatusLabel(p.CommercialStatus)}";
                row.InterestSensitive = true;
                row.Tenor = p.Tenor;
                row.Note = Join(row.Note, p.MortgageSource);
                break;

            case "Residential mortgage":
                row.Risk = "Mortgages";
                row.Factors = SandPAmounts.From(SandPFactors.ResidentialMortgageCharges(_book, p.LtvBand, p.Performing));
                row.Basis = p.Performing ? $"{SandPFactors.Table(8)}, performing, {SandPFactors.LtvLabels[p.LtvBand]}" : $"{SandPFactors.Table(8)}, non-performing";
                row.InterestSensitive = true;
                row.Tenor = p.Tenor;
                row.Note = Join(row.Note, p.MortgageSource);
                break;

            case "Bank deposit":
                row.Risk = "Bank deposits";
                row.Factors = SandPAmounts.From(SandPFactors.BankDepositCharges(_book, p.BankBand));
                row.Basis = $"{SandPFactors.Table(11)}, sovereign local currency rating {SandPFactors.BankDepositLabels[(int)p.BankBand]}";
                break;

            case "Deposit with cedent":
                row.Risk = "Deposits with cedents";
                row.Factors = SandPAmounts.From(SandPFactors.DepositsWithCedentsCharges(_book));
                row.Basis = SandPFactors.Table(12);
                break;

            case "Reinsurance recoverable":
            {
                // An unrated reinsurance recoverable held as an asset defaults to 'B', as an
                // unrated reinsurer does in CalculateReinsurance.
                var rating = p.Rating?.Rating ?? SandPRating.B;
                row.Risk = "Reinsurance recoverables";
                row.Factors = SandPAmounts.From(SandPFactors.ReinsuranceCharges(_book, rating));
                row.Basis = $"{SandPFactors.Table(9)}, {SandPFactors.RatingLabel(rating)}";
                break;
            }

            case "Corporate-owned life insurance":
            {
                // Corporate-owned life insurance is put under "Bonds" in the totals at recovery
                // category 2 and the tenor label of band 4, with a default rating of 'B'. Unlike a
                // bond it is not flagged interest sensitive, so it stays out of the capital
                // segment.
                var rating = p.Rating?.Rating ?? SandPRating.B;
                row.Risk = "Bonds";
                row.RecoveryCategory = 2;
                row.TenorBand = SandPFactors.TenorLabels[4];
                row.Factors = SandPAmounts.From(SandPFactors.ColiCharges(_book, rating));
                row.Basis = $"{SandPFactors.Table(4)}, {SandPFactors.TenorLabels[4]}, {SandPFactors.RatingLabel(rating)} (corporate-owned life insurance)";
                break;
            }

            case "Other chargeable asset":
                row.Risk = "Other chargeable assets";
                row.Factors = SandPAmounts.From(SandPFactors.OtherChargeableCharges(_book));
                row.Basis = SandPFactors.Table(13);
                break;

            case "Listed equity":
            case "Unlisted equity":
            {
                var isListed = p.Class == "Listed equity";
                row.Risk = "Equity";
                row.Factors = SandPAmounts.From(SandPFactors.EquityCharges(_book, p.EquityGroup, isListed));
                row.Basis = $"{SandPFactors.Table(14)}, {(isListed ? "listed" : "unlisted")}, equity market group {p.EquityGroup}";
                row.Note = Join(row.Note, "Group: " + p.GroupSource + ".");
                break;
            }

            case "Hedge fund":
                // Hedge funds take the equity charge of group 1, listed or unlisted by their CIC code. A hedge fund with no
                // CIC code naming a market is unlisted; the model assumes that reading and notes it.
                row.Risk = "Equity";
                // Uses the listed flag passed in, which CalculateHoldings derives from the CIC
                // code. The profile's equity group is not used, because group 1 is fixed here.
                row.Factors = SandPAmounts.From(SandPFactors.EquityCharges(_book, 1, listed));
                row.Basis = SandPFactors.Table(14) + ", " + (listed ? "listed" : "unlisted") + ", equity market group 1 (hedge fund)";
                row.Note = Join(row.Note, listed ? "Listed: its CIC code names a market." : "Unlisted: no CIC code naming a market (model assumption; set SP_Class to Listed equity with SP_EquityGroup 1 for a listed fund).");
                break;

            case "Infrastructure equity":
                row.Risk = "Equity";
                row.Factors = SandPAmounts.From(SandPFactors.InfrastructureEquityCharges(_book, p.InfrastructureCategory));
                row.Basis = $"{SandPFactors.Table(14)}, eligible infrastructure, category {p.InfrastructureCategory}";
                break;

            case "Fund":
            {
                // A fund met as a line of another fund's look-through is charged as a listed equity of its market group.
                row.Risk = "Equity";
                // Reached when a look-through line refers to a real asset of the run that the
                // classifier itself calls a Fund. Such a fund is not looked through again.
                row.Factors = SandPAmounts.From(SandPFactors.EquityCharges(_book, p.EquityGroup, true));
                row.Basis = $"{SandPFactors.Table(14)}, listed, equity market group {p.EquityGroup} (a fund held by the fund)";
                break;
            }

            case "Investment real estate":
            case "Owner-occupied real estate":
            {
                // Real estate is charged by its country's real estate group.
                var owner = p.Class == "Owner-occupied real estate";
                row.Risk = "Real estate";
                row.Factors = SandPAmounts.From(SandPFactors.RealEstateCharges(_book, p.RealEstateGroup, owner));
                row.Basis = $"{SandPFactors.Table(15)}, {(owner ? "owner occupied" : "investment")}, real estate group {p.RealEstateGroup}";
                row.Note = Join(row.Note, "Group: " + p.GroupSource + ".");
                break;
            }

            case "Other asset":
                row.Risk = "Other assets";
                row.Factors = SandPAmounts.From(SandPFactors.OtherAssetCharges(_book));
                row.Basis = "S&P RBC criteria, other assets (100%)";
                break;

            // The classes with no table charge. Rows marked "Deducted from TAC" are what
            // CalculateTac sums as intangible assets when IntangibleAssets is not entered.
            default: // Deducted from TAC, or exempt.
                row.Risk = p.DeductedFromTac ? "Deducted from TAC" : "Exempt";
                row.Basis = p.DeductedFromTac ? SandPFactors.Table(1) + ": deducted from TAC" : "S&P RBC criteria, exempt assets";
                break;
        }

        return AddCharge(row);
    }

    /// <summary>
    /// Any status not named above, including one added to the enum later, gets the foreclosure
    /// label.
    /// </summary>
    private static string StatusLabel(SandPCommercialMortgageStatus s) => s switch
    {
        SandPCommercialMortgageStatus.DscrAbove140 => "in good standing, DSCR above 1.4x",
        SandPCommercialMortgageStatus.Dscr110To140 => "in good standing, DSCR 1.1x-1.4x",
        SandPCommercialMortgageStatus.DscrBelow110 => "in good standing, DSCR below 1.1x",
        SandPCommercialMortgageStatus.Construction => "construction loan",
        SandPCommercialMortgageStatus.Delinquent => "delinquent",
        _ => "in foreclosure",
    };

    // Funds are looked through. A fund whose look-through is at least 80% property takes the real estate charge on its whole
    // value, a fund at least half equity and property takes the listed equity charge, and any other fund is charged line by line.
    // ----------------------------------------------------------------

    private void CalculateFund(AssetInput asset, AssetResult result, SandPAssetProfile profile)
    {
        // Only lines with a finite base value are used, and a null list counts as empty. With no
        // usable lines, or gross assets of zero or less, the whole fund is charged as listed
        // equity at the end of this method.
        var lines = (result.LookThroughExposures ?? []).Where(x => double.IsFinite(x.BaseValue)).ToList();
        var gross = FundLookThroughValuation.GrossAssets(lines);
        if (lines.Count > 0 && gross > 0)
        {
            // Equity counts both equity exposure types at their absolute values. A short equity
            // line therefore adds to the share instead of reducing it.
            var equity = lines.Sum(e => Math.Abs(e.EquityType1Exposure) + Math.Abs(e.EquityType2Exposure));
            var property = FundLookThroughValuation.PropertyAssets(lines);
            // Example: gross 100, equity 30 and property 25 give a property share of 0.25, below
            // 0.80, and a combined share of 0.55, at least 0.5. The whole fund then takes the
            // listed equity charge. With equity 10 and property 20 the combined share of 0.30
            // leads to line-by-line charging.
            var shares = (equity + property) / gross;
            // The property test comes first, so a fund that is 90% property takes the real estate
            // charge even though it also passes the equity test.
            if (property / gross >= 0.80)
            {
                WholeFund(asset, result, profile, realEstate: true, "A property fund: " + SandPFactors.Percent(property / gross) + " of its look-through is property, so the whole value takes the real estate charge.");
                return;
            }

            if (shares >= PrimarilyEquityShare)
            {
                // Primarily equities (50% or more of the look-through): charge the whole value at the listed equity charge of
                // the fund's own market group.
                WholeFund(asset, result, profile, realEstate: false, "Primarily equities (" + SandPFactors.Percent(shares) + " equity and property in its look-through): the whole value at the listed equity charge of its market (the text after Table 14).");
                return;
            }

            // Each line with a positive value is charged as the asset it is; negative lines are the fund's borrowing and
            // take no charge.
            foreach (var line in lines.Where(x => x.BaseValue > 0))
            {
                var lineProfile = PlaceLookThroughLine(line, profile);
                // Each line row carries the fund's id and name, with the line's reference name (or
                // its id when the name is blank) as the component. A fund therefore shows as
                // several rows under one id.
                var charge = Charge(lineProfile, line.BaseValue, asset.Id, asset.Name, string.IsNullOrWhiteSpace(line.ReferenceName) ? line.ReferenceId : line.ReferenceName, line.AssetClass, line.Currency, LookThroughLine, true);
                // Unlike a direct holding, a line uses only its modified duration. The effective
                // duration is not consulted.
                charge.Duration = double.IsFinite(line.ModifiedDuration) && line.ModifiedDuration > 0 ? line.ModifiedDuration : 0;
                charge.Note = Join(charge.Note, "Looked through: the fund holds primarily bonds (" + SandPFactors.Percent(shares) + " equity and property), so each line is charged as the asset it is (the text after Table 14).");
            }

            // Negative lines are summed only for the note. They are neither charged nor netted
            // against the positive lines.
            var borrowed = lines.Where(x => x.BaseValue < 0).Sum(x => x.BaseValue);
            if (borrowed < 0)
            {
                Issue("Information", "Funds", asset.Id, $"Fund {asset.Id} borrows {-borrowed:N0} within its look-through: its lines are charged on its gross assets." );
            }

            return;
        }

        WholeFund(asset, result, profile, realEstate: false, "No look-through: the whole value at the listed equity charge of the fund's market (the text after Table 14).");
    }

    /// <summary>
    /// Charges the fund's full base value as a single row, using a profile reclassified as
    /// investment real estate or listed equity. The fund's country, groups and infrastructure
    /// category are carried over. The factors come from the substituted class, and the row's Class
    /// is set back to "Fund" after AddCharge so the report shows the holding as a fund. The
    /// caller's note is placed before any note Charge wrote.
    /// </summary>
    private void WholeFund(AssetInput asset, AssetResult result, SandPAssetProfile profile, bool realEstate, string note)
    {
        var chargedProfile = new SandPAssetProfile
        {
            AssetId = profile.AssetId,
            Class = realEstate ? "Investment real estate" : "Listed equity",
            ClassSource = profile.ClassSource,
            Country = profile.Country,
            CountrySource = profile.CountrySource,
            EquityGroup = profile.EquityGroup,
            RealEstateGroup = profile.RealEstateGroup,
            GroupSource = realEstate ? "Table 40 for " + (profile.Country.Length > 0 ? profile.Country : "an unknown country") : profile.GroupSource,
            InfrastructureCategory = profile.InfrastructureCategory,
        };
        var charge = Charge(chargedProfile, result.BaseValue, asset.Id, asset.Name, string.Empty, asset.AssetClass, asset.Currency, Holding, listed: true);
        charge.Class = "Fund";
        charge.Note = Join(note, charge.Note);
    }

    /// <summary>
    /// Tests a look-through line in a fixed order: a real asset of the run, then property wording,
    /// then equity, then cash or deposit, and anything left is fixed income. The wording tests are
    /// lower-case substring matches, so a class such as "equity and property" is placed as property
    /// by the first match.
    /// </summary>
    private SandPAssetProfile PlaceLookThroughLine(FundLookThroughExposure line, SandPAssetProfile fund)
    {
        // A line whose reference is a real asset of the run is charged by that asset's own record, which carries its own
        // country and classification.
        if (line.IsActualAsset && _assetInputs.TryGetValue(line.ReferenceId, out var actual))
        {
            _assetLines.TryGetValue(actual.Id, out var line2);
            // The classifier gets no asset result here. The profile comes from the referenced
            // asset's input and S&P tab line only, not from the fund line's own values.
            return SandPClassifier.Classify(_run, _context, actual, null, line2);
        }

        // A synthetic line takes its country from its currency, or the fund's country where the currency names none, and its
        // class from the wording of its asset class.
        var wording = (line.AssetClass ?? string.Empty).ToLowerInvariant();
        // A currency that maps to a country decides the line's country. Otherwise the line takes
        // the fund's country, and the source text records which of the two was used.
        var currencyCountry = SandPClassifier.CountryOfCurrency(line.Currency);
        var countrySource = currencyCountry.Length > 0 ? $"the country of the line's currency {line.Currency}" : "the fund's country";
        var country = currencyCountry.Length > 0 ? currencyCountry : fund.Country;
        if (wording.Contains("property", StringComparison.Ordinal) || wording.Contains("real estate", StringComparison.Ordinal))
        {
            return new SandPAssetProfile
            {
                Class = "Investment real estate",
                ClassSource = $"Look-through line of class '{line.AssetClass}': property",
                Country = country,
                RealEstateGroup = SandPCountries.RealEstateGroup(country),
                GroupSource = $"Table 40 for {country} ({countrySource})",
            };
        }

        // The larger of the two equity exposures decides listed or unlisted, and a tie counts as
        // listed. For example, 40 of type 1 and 60 of type 2 make an unlisted equity line. A line
        // with zero exposures reaches here only when its wording contains "equity".
        var equity = Math.Abs(line.EquityType1Exposure);
        var unlisted = Math.Abs(line.EquityType2Exposure);
        if (equity + unlisted > 0 || wording.Contains("equity", StringComparison.Ordinal))
        {
            return new SandPAssetProfile
            {
                Class = unlisted > equity ? "Unlisted equity" : "Listed equity",
                ClassSource = $"Look-through line of class '{line.AssetClass}': {(unlisted > equity ? "unlisted (Solvency II type 2)" : "listed (Solvency II type 1)")} equity",
                Country = country,
                EquityGroup = SandPCountries.EquityMarketGroup(country),
                GroupSource = $"Table 39 for {country} ({countrySource})",
            };
        }

        if (wording.Contains("cash", StringComparison.Ordinal) || wording.Contains("deposit", StringComparison.Ordinal))
        {
            // Cash takes the step-4 sovereign rating of its country, and that rating sets the bank
            // deposit band.
            var rating = SandPClassifier.Step4(_context, "Sovereign and public finance", country, countrySource);
            return new SandPAssetProfile
            {
                Class = "Bank deposit",
                ClassSource = $"Look-through line of class '{line.AssetClass}': cash",
                Country = country,
                Rating = rating,
                BankBand = SandPFactors.BankDepositBand(rating.Rating),
            };
        }

        // The rest of the look-through is fixed income. Its rating is the line's own rating, then its credit quality step,
        // then step 4 for its sector and country.
        var structured = wording.Contains("securitis", StringComparison.Ordinal) || wording.Contains("abs", StringComparison.Ordinal) || wording.Contains("mbs", StringComparison.Ordinal);
        SandPRatingInput lineRating;
        // The rating chain: a parseable rating other than "NR" (step 2), then a credit quality
        // step of 0 to 6 (step 3), then step 4 from the sector and country. A CQS outside 0–6
        // falls through to step 4.
        if (SandPFactors.TryParseRating(line.AlvirioRating, out var entityRating) && !string.Equals(line.AlvirioRating, "NR", StringComparison.OrdinalIgnoreCase))
        {
            lineRating = new SandPRatingInput(entityRating, 2, $"The line's rating {line.AlvirioRating} read as {SandPFactors.RatingLabel(entityRating)} (step 2; model assumption)");
        }
        else if (line.Cqs is >= 0 and <= 6)
        {
            lineRating = new SandPRatingInput(SandPClassifier.FromCqs(line.Cqs), 3, $"The line's credit quality step {line.Cqs} read as {SandPFactors.RatingLabel(SandPClassifier.FromCqs(line.Cqs))} (step 3)");
        }
        else
        {
            lineRating = SandPClassifier.Step4(_context, structured ? "Structured finance — junior" : "Nonfinancial corporates", country, countrySource);
        }

        // A look-through line with no duration is taken at 7.5 years.
        var duration = double.IsFinite(line.ModifiedDuration) && line.ModifiedDuration > 0 ? line.ModifiedDuration : 7.5;
        return new SandPAssetProfile
        {
            Class = "Bond or loan",
            ClassSource = $"Look-through line of class '{line.AssetClass}': fixed income",
            Country = country,
            RecoveryCategory = structured ? 4 : 2,
            RecoverySource = structured ? $"Structured finance (Table 37, category 4)" : $"Senior unsecured (Table 37, category 2)",
            Rating = lineRating,
            Sector = structured ? "Structured finance — junior" : "Nonfinancial corporates",
            Tenor = duration,
            TenorBand = SandPFactors.TenorBand(duration),
            TenorSource = line.ModifiedDuration > 0 ? "the line's modified duration, for its maturity (model assumption)" : "no duration: 5 to 10 years (model assumption)",
        };
    }

    // Reinsurance recoverable: the reinsurers' share of the best estimate, and the longevity swap's ceded share
    // ----------------------------------------------------------------

    private void CalculateReinsurance()
    {
        // Each liability block can add up to two reinsurer rows: its share of the best estimate
        // and its longevity swap's ceded share. An amount of zero or less adds no row.
        foreach (var (input, result, profile) in _blocks.Values)
        {
            // The reinsurers' share of the best estimate and the longevity swap's ceded share, each charged at the
            // reinsurer's rating.
            foreach (var (exposure, basis, source) in new[]
            {
                (profile.ReinsuranceRecoverable, "Reinsurers' share of the best estimate", profile.RecoverableSource),
                (profile.LongevitySwapShare, "Longevity swap: reinsurers' share of the future claims", "The swap's ceded share of the best estimate"),
            })
            {
                if (exposure <= 0)
                {
                    continue;
                }
                // An unrated reinsurer is charged as one rated 'B'.
                var rating = profile.ReinsurerRating ?? new SandPRatingInput(SandPRating.B, 5, "Reinsurer not rated: 'B' (the text after Table 10)");
                // These rows are not flagged interest sensitive, so reinsurance recoverables stay
                // out of the capital segment's asset exposure.
                AddCharge(new SandPChargeResult
                {
                    Kind = ReinsurersShare,
                    Id = input.Id,
                    Name = input.Name,
                    Component = basis,
                    SharedClass = input.LiabilityClass,
                    Currency = input.Currency,
                    Value = exposure,
                    Exposure = exposure,
                    ExposureSource = source,
                    Class = "Reinsurance recoverable",
                    ClassSource = "Liability block",
                    Risk = "Reinsurance recoverables",
                    Rating = SandPFactors.RatingLabel(rating.Rating),
                    RatingStep = rating.Step,
                    RatingSource = rating.Source,
                    Factors = SandPAmounts.From(SandPFactors.ReinsuranceCharges(_book, rating.Rating)),
                    Basis = $"{SandPFactors.Table(9)}, {SandPFactors.RatingLabel(rating.Rating)}",
                    Note = "No collateral is recognised (letters of credit, deposits or trust assets would offset the charge).",
                });
            }
        }
    }

    // Derivatives: exchange-traded and centrally cleared derivatives take no counterparty charge; OTC derivatives take the
    // counterparty charges on their net unrealised gains, netted by counterparty
    // ----------------------------------------------------------------

    private void CalculateDerivatives()
    {
        // Derivatives are matched from the shared results to the run inputs by id, and results
        // without an input are skipped. Centrally cleared trades are only counted, for one
        // information issue.
        var run = CanadaCommon.ById(_run.Derivatives, d => d.Id);
        var cleared = 0;
        var groups = new List<(DerivativeInput Input, DerivativeResult Result, SandPTradeProfile Profile)>();
        foreach (var result in _shared.Derivatives)
        {
            if (!run.TryGetValue(result.Id, out var input))
            {
                continue;
            }

            if (CanadaCommon.CentrallyCleared(input))
            {
                cleared++;
                continue;
            }

            _tradeLines.TryGetValue(input.Id, out var line);
            // The counterparty CQS is stored as text. Anything that does not parse as an integer
            // goes to the classifier as null.
            groups.Add((input, result, SandPClassifier.ClassifyTrade(input.Id, line,
                int.TryParse(input.SolvencyIiCounterpartyCqs, out var cqs) ? cqs : null, input.NaicCounterpartyDesignation)));
        }

        if (cleared > 0)
        {
            Issue("Information", "Derivatives", string.Empty, $"{cleared} exchange-traded or centrally cleared derivative(s): no counterparty charge (the criteria's OTC derivatives)." );
        }

        // Trades are grouped by counterparty name, trimmed and compared without regard to case. A
        // trade with a blank counterparty forms its own group keyed "(id)", so unnamed trades are
        // never netted with each other.
        foreach (var party in groups.GroupBy(g => string.IsNullOrWhiteSpace(g.Input.Counterparty) ? "(" + g.Input.Id + ")" : g.Input.Counterparty.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            var trades = party.ToList();
            // The counterparty's trades share one charge on their net unrealised gain less the eligible collateral.
            var material = trades.Any(x => x.Profile.Material);
            // Gains and losses net within the counterparty. Example: trades valued +300 and −100
            // give 200. Eligible collateral with a finite value of 150 and a haircut of 0.2 counts
            // as 120, so the exposure is 80. A haircut outside 0–1 is clamped, and a negative
            // exposure is floored at 0.
            var netGain = trades.Sum(x => x.Result.BaseValue);
            var collateral = trades.Sum(x => x.Input.IcsCredit is { CollateralEligible: true, CollateralValueBase: { } v } && double.IsFinite(v)
                ? Math.Max(0, v * (1 - Math.Clamp(x.Input.IcsCredit.CollateralHaircut ?? 0, 0, 1)))
                : 0);
            var exposure = Math.Max(0, netGain - collateral);
            var row = new SandPChargeResult
            {
                Kind = Counterparty,
                Id = party.Key,
                Name = string.Join(", ", trades.Select(x => x.Input.Id)),
                Component = $"{trades.Count} trade(s)",
                SharedClass = "Derivative",
                TradeIds = trades.Select(x => x.Input.Id).ToList(),
                Currency = string.Join("/", trades.Select(x => x.Input.Leg1.Currency).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct()),
                Value = netGain,
                Exposure = exposure,
                ExposureSource = collateral > 0 ? $"Net unrealised gain {netGain:N0} less collateral {collateral:N0} (after its haircut)" : "Net unrealised gain (gains and losses with the counterparty netted)",
                Class = "OTC derivative",
                ClassSource = material ? "SP_Material" : "Not marked material",
                Risk = "OTC derivatives",
            };

            if (material)
            {
                // Takes the rating with the largest enum value among the counterparty's trades,
                // together with that trade's step and source.
                var rating = trades.Select(x => x.Profile.Rating).OrderByDescending(x => (int)x.Rating).First();
                // The tenor is the remaining life of the trades, weighted by their absolute values.
                var weights = trades.Select(x => Math.Abs(x.Result.BaseValue)).ToList();
                // Example: trades valued 300 and −100 with 2 and 6 years left weigh (300×2 +
                // 100×6) / 400 = 3 years. When every trade's value is zero, the plain average of
                // the maturities is used instead.
                var years = weights.Sum() > 0
                    ? trades.Select((x, i) => weights[i] * CanadaCommon.ExposureMaturityYears(_run, x.Input)).Sum() / weights.Sum()
                    : trades.Average(x => CanadaCommon.ExposureMaturityYears(_run, x.Input));
                var band = SandPFactors.TenorBand(years);
                row.Rating = SandPFactors.RatingLabel(rating.Rating);
                row.RatingStep = rating.Step;
                row.RatingSource = rating.Source;
                row.RecoveryCategory = 2;
                row.Tenor = years;
                row.TenorBand = SandPFactors.TenorLabels[band];
                row.Factors = SandPAmounts.From(SandPFactors.BondCharges(_book, 2, band, rating.Rating));
                row.Basis = $"{SandPFactors.Table(4)}, {SandPFactors.TenorLabels[band]}, {SandPFactors.RatingLabel(rating.Rating)} (the average tenor of the exposure)";
            }
            else
            {
                // Immaterial counterparties get a fixed 'A' label and the band-2 tenor label. The
                // factors come from the book's immaterial OTC charge, and no rating step is set.
                row.Rating = "A";
                row.RecoveryCategory = 2;
                row.TenorBand = SandPFactors.TenorLabels[2];
                row.Factors = SandPAmounts.From(SandPFactors.OtcDerivativeImmaterialCharges(_book));
                row.Basis = $"{SandPFactors.Table(4)}, {SandPFactors.TenorLabels[2]}, A (not material: one charge on the aggregate net unrealised gain)";
            }

            AddCharge(row);

            // Credit default swaps sold as protection: charge the notional on the referenced party's credit quality, when
            // the record is material.
            foreach (var s in trades.Where(x => x.Input.IsCreditDerivative && x.Input.ProtectionDirection.StartsWith("Sell", StringComparison.OrdinalIgnoreCase)))
            {
                if (!s.Profile.Material)
                {
                    Issue("Information", "Derivatives", s.Input.Id, "Credit default swap " + s.Input.Id + " sells protection but is not marked material: no charge on its notional (set SP_Material to charge Table 4 on the notional at the referenced party's rating in SP_RatingInput)." );
                    continue;
                }

                // The notional is taken as an absolute amount and converted from the CDS currency
                // with the run's exchange rate. It is charged in full as a long credit exposure.
                var notional = Math.Abs(s.Input.CdsNotional) * CanadaCommon.Fx(_run, s.Input.CdsCurrency);
                var years = CanadaCommon.ExposureMaturityYears(_run, s.Input);
                var band = SandPFactors.TenorBand(years);
                // The row's Risk is "Bonds", so Totals counts sold protection in bond risk, not in
                // OTC derivative risk. It is not flagged interest sensitive.
                var csw = new SandPChargeResult
                {
                    Kind = Counterparty,
                    Id = s.Input.Id,
                    Name = s.Input.Name,
                    Component = "Protection sold on " + s.Input.ReferenceEntity,
                    SharedClass = s.Input.DerivativeType,
                    Currency = s.Input.CdsCurrency,
                    TradeIds = [s.Input.Id],
                    Value = notional,
                    Exposure = notional,
                    ExposureSource = "Notional (long credit exposure)",
                    Class = "Credit default swap",
                    ClassSource = "Sell protection, SP_Material",
                    Risk = "Bonds",
                    Rating = SandPFactors.RatingLabel(s.Profile.Rating.Rating),
                    RatingStep = s.Profile.Rating.Step,
                    RatingSource = s.Profile.Rating.Source + " (read as the referenced party's rating)",
                    RecoveryCategory = 2,
                    Tenor = years,
                    TenorBand = SandPFactors.TenorLabels[band],
                    Factors = SandPAmounts.From(SandPFactors.BondCharges(_book, 2, band, s.Profile.Rating.Rating)),
                    Basis = $"{SandPFactors.Table(4)}, {SandPFactors.TenorLabels[band]}, {SandPFactors.RatingLabel(s.Profile.Rating.Rating)} (credit default swap, protection sold)",
                };
                AddCharge(csw);
            }
        }
    }

    // Securities financing: repurchase and securities lending agreements where the collateral margin is sufficient are exempt.
    private void CalculateFinancing()
    {
        // A single information issue covers all financing trades. Every trade then gets its own
        // row with exposure 0, so it appears in the charge list but adds nothing to any risk
        // total.
        var count = _shared.SecuritiesFinancingTransactions.Count;
        if (count > 0)
        {
            Issue("Information", "Securities financing", string.Empty, $"{count} repurchase or securities lending agreement(s) are exempt, as the criteria treat them where the collateral margin is sufficient. Where it is not, charge the shortfall with an asset row.");
        }

        foreach (var f in _shared.SecuritiesFinancingTransactions)
        {
            AddCharge(new SandPChargeResult
            {
                Kind = "Financing trade",
                Id = f.Id,
                Name = f.Name,
                Component = f.TransactionType,
                SharedClass = "Securities financing",
                Currency = f.Currency,
                Value = f.BaseValue,
                Exposure = 0,
                ExposureSource = "Exempt: no exposure is charged",
                Class = "Repurchase or lending agreement",
                ClassSource = "Securities financing transaction",
                Risk = "Exempt",
                Basis = "S&P RBC criteria, exempt assets (repurchase and securities lending agreements where the collateral margin is sufficient)",
                Note = "Charge the shortfall with an asset row where the collateral margin is not sufficient.",
            });
        }
    }

    // Total adjusted capital: common equity, adjusted reserves, the hybrid and debt-funded capital, and the deductions
    // ----------------------------------------------------------------

    private void CalculateTac()
    {
        // Common equity is the entered CommonEquity when present, otherwise the shared valuation's
        // net assets. The source text records which one was used.
        var netAssets = CanadaCommon.NetAssets(_shared.Summary);
        var (commonEquity, commonEquitySource) = Item("CommonEquity") is { } e
            ? (e, "S&P tab, CommonEquity")
            : (netAssets, "The shared valuation's net assets: assets with the reinsurers' share, less the best estimate on the risk-free curve and the other, derivative and financing liabilities (enter CommonEquity for the reported equity)");
        if (Item("CommonEquity") is null)
        {
            Issue("Information", "TAC", "CommonEquity", "Common equity is the shared valuation's net assets, an economic measure that already holds the value of the in-force business. Enter CommonEquity (the reported equity) and the adjustments of Table 1 for the figure S&P starts from." );
        }

        // Intangible assets are deducted from ACE: the amount entered, or the holdings deducted from TAC.
        var goodwill = _out.Charges.Where(x => x.Risk == "Deducted from TAC").Sum(x => Math.Max(0, x.Value));
        var (intangibles, intangiblesSource) = Item("IntangibleAssets") is { } gw ? (Math.Max(0, gw), "S&P tab, IntangibleAssets")
            : (goodwill, goodwill > 0 ? "The goodwill and intangible assets among the holdings" : "None among the holdings");

        int order;
        // D floors an entered item at zero, for items that are always added or always subtracted.
        // Signed keeps the sign, for the adjustments that can go either way. Both read a missing
        // item as 0.
        double D(string key) => Math.Max(0, Item(key) ?? 0);
        double Signed(string key) => Item(key) ?? 0;
        // Numbers the capital lines through the captured order variable. C# requires that variable
        // to be assigned before the first call, which happens when it is set to 0 just before the
        // Line calls.
        void Line(string id, string text, string tier, double amount, string source)
        {
            _out.CapitalLines.Add(new CanadaCapitalLineResult { Order = ++order, LineId = id, Line = text, Tier = tier, Amount = amount, Source = source });
        }

        var noncontrolling = Signed("NoncontrollingInterests");
        var ownShares = D("OwnShares");
        var distributions = D("ShareholderDistributions");
        var pension = Signed("PostretirementAdjustment");
        var gains = Signed("UnrealisedGainsAdjustment");
        var nonLife = Signed("NonLifeReserveAdjustment");
        var life = Signed("LifeReserveAdjustment");
        var otherAce = Signed("OtherAceAdjustments");

        // Example: common equity 1,000, noncontrolling interests 50, own shares 20, distributions
        // 30, intangibles 100 and no other adjustments give ACE 1,000 + 50 − 20 − 30 − 100 = 900.
        var ace = commonEquity + noncontrolling - ownShares - distributions - intangibles + pension + gains + nonLife + life + otherAce;

        // The tolerance limits of Table 2 on the hybrids and the debt-funded capital, measured on ACE.
        var high = D("HighEquityHybrids");
        var intermediate = D("IntermediateEquityHybrids");
        var debt = D("DebtFundedCapital");
        (var eligibleHigh, var eligibleIntermediate, var eligibleDebt) = SandPFactors.EligibleHybrids(_book, ace, high, intermediate, debt);
        // The capital left out above the limits. The 1e-6 tolerance keeps rounding noise from
        // raising the issue.
        var aboveLimits = high + intermediate + debt - eligibleHigh - eligibleIntermediate - eligibleDebt;
        if (aboveLimits > 1e-6)
        {
            Issue("Information", "TAC", "HybridCapital", $"Hybrid and debt-funded capital of {aboveLimits:N0} is above the tolerance limits of Table 2 and is not in TAC (high {high - eligibleHigh:N0}, intermediate {intermediate - eligibleIntermediate:N0}, debt-funded {debt - eligibleDebt:N0}).");
        }

        // A holding company's assets are haircut, and the haircut is limited to the eligible debt-funded capital (the text
        // after Table 2).
        var holdco = D("NohcAssets");
        // weakGroup is always false here, so the haircut rate is always the book's rate for a
        // group that is not weak.
        var holdcoHaircut = SandPFactors.NohcAssetHaircut(_book, weakGroup: false);
        // The holding company haircut is capped at the eligible debt-funded capital. Example: a
        // haircut of 300 against 200 of eligible debt deducts 200 and raises the information issue
        // below.
        var haircut = Math.Min(holdco * holdcoHaircut, eligibleDebt);
        if (holdco > 0 && holdco * holdcoHaircut > eligibleDebt + 1e-9)
        {
            Issue("Information", "TAC", "NohcAssets", $"The haircut on the holding company's assets is limited to the eligible debt-funded capital of {eligibleDebt:N0} (the text after Table 2)." );
        }

        var noninsurance = D("NonInsuranceInvestments");
        var policyholder = D("PolicyholderCapital");
        var participatingUg = D("ParticipatingUnrealisedGains");
        var other = Signed("OtherTacAdjustments");
        // TAC is ACE plus the eligible hybrids and debt, less the haircut and the noninsurance
        // investments, plus policyholder capital, participating gains and the signed other
        // adjustments.
        var tac = ace + eligibleHigh + eligibleIntermediate + eligibleDebt - haircut - noninsurance + policyholder + participatingUg + other;

        S.CommonEquity = commonEquity;
        S.CommonEquitySource = commonEquitySource;
        S.AdjustedCommonEquity = ace;
        // The summary keeps the high and intermediate hybrids together as one figure and reports
        // debt-funded capital separately.
        S.EligibleHybrids = eligibleHigh + eligibleIntermediate;
        S.EligibleDebtFundedCapital = eligibleDebt;
        S.HybridsAboveLimits = aboveLimits;
        S.NohcHaircut = haircut;
        S.TotalAdjustedCapital = tac;

        // Set here, before the first Line call. The capital lines are numbered from 1 in the order
        // listed below.
        order = 0;
        Line("CommonEquity", "Common shareholders' equity", "ACE", commonEquity, commonEquitySource);
        Line("NoncontrollingInterests", "Plus: equity noncontrolling interests", "ACE", noncontrolling, Tab("NoncontrollingInterests"));
        Line("OwnShares", "Less: investments in own shares", "ACE", -ownShares, Tab("OwnShares"));
        Line("ShareholderDistributions", "Less: shareholder distributions not accrued", "ACE", -distributions, Tab("ShareholderDistributions"));
        Line("IntangibleAssets", "Less: intangible assets", "ACE", -intangibles, intangiblesSource);
        Line("PostretirementAdjustment", "Postretirement employee benefits", "ACE", pension, Tab("PostretirementAdjustment"));
        Line("UnrealisedGainsAdjustment", "Unrealised gains and losses on investments", "ACE", gains, Tab("UnrealisedGainsAdjustment"));
        Line("NonLifeReserveAdjustment", "Non-life reserve adjustments", "ACE", nonLife, Tab("NonLifeReserveAdjustment"));
        Line("LifeReserveAdjustment", "Life reserve adjustments", "ACE", life, Tab("LifeReserveAdjustment"));
        Line("OtherAceAdjustments", "Company-specific adjustments to ACE", "ACE", otherAce, Tab("OtherAceAdjustments"));
        Line("AdjustedCommonEquity", "Adjusted common equity (ACE)", "ACE", ace, "Table 1");
        Line("HybridCapital", "Plus: hybrid capital within the limits", "TAC", eligibleHigh + eligibleIntermediate, $"High equity content {eligibleHigh:N0} of {high:N0}, intermediate {eligibleIntermediate:N0} of {intermediate:N0} (Table 2)");
        Line("DebtFundedCapital", "Plus: debt-funded capital within the limits", "TAC", eligibleDebt, $"{eligibleDebt:N0} of {debt:N0} (Table 2)");
        Line("NohcHaircut", "Less: haircut on the holding company's assets", "TAC", -haircut, holdco > 0 ? $"{SandPFactors.Percent(holdcoHaircut)} of {holdco:N0} (NohcAssets), at most the eligible debt-funded capital" : "No holding company assets entered");
        Line("NonInsuranceInvestments", "Less: investments in noninsurance subsidiaries", "TAC", -noninsurance, Tab("NonInsuranceInvestments"));
        Line("PolicyholderCapital", "Plus: policyholder capital available to absorb losses", "TAC", policyholder, Tab("PolicyholderCapital"));
        Line("ParticipatingUnrealisedGains", "Plus: unrealised gains backing participating life business", "TAC", participatingUg, Tab("ParticipatingUnrealisedGains"));
        Line("OtherTacAdjustments", "Company-specific adjustments to TAC", "TAC", other, Tab("OtherTacAdjustments"));
        Line("TotalAdjustedCapital", "Total adjusted capital (TAC)", "TAC", tac, "Table 1");

        // A TAC of zero or less raises a warning, which leaves the run Partial in Finish.
        if (tac <= 0)
        {
            Issue("Warning", "TAC", string.Empty, "Total adjusted capital is zero or negative.");
        }

        // Declared after its first use, which a local function allows. It only tells whether the
        // item was entered.
        string Tab(string key) => Item(key) is null ? "Not entered" : "S&P tab, " + key;
    }

    // Risk categories: the charges added up by risk, and the rows of the risk summary
    // ----------------------------------------------------------------

    private void Totals()
    {
        S.BondRisk = Div("Bonds");
        S.ReinsuranceRisk = Div("Reinsurance recoverables");
        S.MortgageRisk = Div("Mortgages");
        S.BankDepositRisk = Div("Bank deposits");
        S.DerivativeRisk = Div("OTC derivatives");
        S.OtherChargeableRisk = Div("Other chargeable assets");
        S.DepositsWithCedentsRisk = Div("Deposits with cedents");
        S.CreditRisk = SandPAmounts.Sum([S.BondRisk, S.ReinsuranceRisk, S.MortgageRisk, S.BankDepositRisk, S.DerivativeRisk, S.OtherChargeableRisk, S.DepositsWithCedentsRisk]);
        S.EquityRisk = Div("Equity");
        S.RealEstateRisk = Div("Real estate");
        S.MarketRiskUndiversified = SandPAmounts.Sum([S.EquityRisk, S.RealEstateRisk, S.InterestRateRisk]);
        S.OtherAssetRisk = Div("Other assets");
        S.AssetRisk = SandPAmounts.Sum([S.CreditRisk, S.MarketRiskUndiversified, S.OtherAssetRisk]);

        // Asset side rows.
        var order = 0;
        Add("Credit risk", "Credit risk", true, S.CreditRisk);
        Add("Credit risk", "Bonds", false, S.BondRisk, "Tables 3-6; corporate-owned life insurance and credit default swaps selling protection");
        Add("Credit risk", "Reinsurance recoverables", false, S.ReinsuranceRisk, "Table 9");
        Add("Credit risk", "Mortgages", false, S.MortgageRisk, "Tables 7-8");
        Add("Credit risk", "Bank deposits", false, S.BankDepositRisk, "Table 11");
        Add("Credit risk", "OTC derivatives", false, S.DerivativeRisk, "Table 4");
        Add("Credit risk", "Other chargeable assets", false, S.OtherChargeableRisk, "Table 13");
        Add("Credit risk", "Deposits with cedents", false, S.DepositsWithCedentsRisk, "Table 12");
        Add("Market risk", "Market risk", true, S.MarketRiskUndiversified, "Before the diversification of Table 35");
        Add("Market risk", "Equity", false, S.EquityRisk, "Table 14");
        Add("Market risk", "Real estate", false, S.RealEstateRisk, "Table 15");
        Add("Market risk", "Interest rate", false, S.InterestRateRisk, "Chart 5, step " + S.InterestRateStep);
        Add("Other asset risks", "Other asset risks", true, S.OtherAssetRisk, "100% of the other assets");

        // Liability side rows, which need the segmentation of the insurance risks as well as their charges.
        S.NonLifePremiumRisk = Ins("Non-life premium risk");
        S.NonLifeReserveRisk = Ins("Non-life reserve risk");
        // Mortgage insurance is already included in the premium and reserve risk totals above.
        // This figure is a separate view of the same rows, not an extra charge.
        S.MortgageInsuranceRisk = SandPAmounts.Sum([Ins("Non-life premium risk", "Mortgage insurance"), Ins("Non-life reserve risk", "Mortgage insurance")]);
        S.NaturalCatastropheRisk = Ins("Natural catastrophe risk");
        S.CatastropheReinsuranceRisk = Ins("Natural catastrophe risk", "Reinsurance recoveries (contingent credit risk)");
        S.MortalityRisk = Ins("Life technical risk", "Mortality");
        S.CriticalIllnessRisk = Ins("Life technical risk", "Critical illness");
        S.DisabilityRisk = Ins("Life technical risk", "Disability");
        S.LongTermCareRisk = Ins("Life technical risk", "Long-term care");
        S.MorbidityRisk = SandPAmounts.Sum([S.CriticalIllnessRisk, S.DisabilityRisk, S.LongTermCareRisk]);
        S.LongevityRisk = Ins("Life technical risk", "Longevity");
        S.OtherLifeRisk = Ins("Life technical risk", "Other life");
        // Sums every row of the category, including disability and long-term care, so it matches
        // the sum of the morbidity, mortality, longevity and other life parts.
        S.LifeTechnicalRiskUndiversified = Ins("Life technical risk");
        S.PandemicRisk = Ins("Pandemic risk");
        S.PandemicReinsuranceRisk = Ins("Pandemic risk", "Pandemic reinsurance recoveries (contingent credit risk)");
        S.LongTermHealthRisk = Ins("Product-specific risks", "Long-term health with aging reserves");
        S.VariableAnnuityRisk = Ins("Product-specific risks", "Variable annuities");
        S.RingFencedFundRisk = Ins("Product-specific risks", "Ring-fenced participating funds");
        S.ValueInForceRisk = Ins("Life value in force");
        // The undiversified liability total leaves out ring-fenced funds and value in force.
        // Diversify adds those two after the diversification credit.
        S.LiabilityRisk = SandPAmounts.Sum([S.NonLifePremiumRisk, S.NonLifeReserveRisk, S.NaturalCatastropheRisk, S.LifeTechnicalRiskUndiversified, S.PandemicRisk, S.LongTermHealthRisk, S.VariableAnnuityRisk]);

        // Each premium and reserve category gets a total row, then one row per non-life category
        // or mortgage insurance that has at least one insurance row, so empty categories are not
        // listed.
        foreach (var (category, tables) in new[] { ("Non-life premium risk", "Tables 18 and 20, by the categories of Table 33"), ("Non-life reserve risk", "Tables 19 and 20") })
        {
            Add(category, category, true, Ins(category), tables + "; before the diversification of Tables 32-33");
            foreach (var risk in SandPFactors.NonLifeCategories.Append("Mortgage insurance"))
            {
                if (_out.InsuranceRisks.Any(x => x.Category == category && x.Risk == risk))
                {
                    Add(category, risk, false, Ins(category, risk));
                }
            }
        }

        Add("Natural catastrophe risk", "Natural catastrophe risk", true, S.NaturalCatastropheRisk, S.CatastropheStep.Length > 0 ? "Chart 6, step " + S.CatastropheStep : "No catastrophe risk");
        Add("Natural catastrophe risk", "Natural catastrophe losses", false, Ins("Natural catastrophe risk", "Natural catastrophe losses"));
        Add("Natural catastrophe risk", "Reinsurance recoveries (contingent credit risk)", false, S.CatastropheReinsuranceRisk, "Table 10");
        Add("Life technical risk", "Life technical risk", true, S.LifeTechnicalRiskUndiversified, "Before the diversification of Table 34");
        Add("Life technical risk", "Mortality", false, S.MortalityRisk, "Tables 21-22");
        Add("Life technical risk", "Morbidity", false, S.MorbidityRisk, "Tables 23-26");
        Add("Life technical risk", "Critical illness", false, S.CriticalIllnessRisk, "Tables 23-24");
        Add("Life technical risk", "Disability", false, S.DisabilityRisk, "Table 25");
        Add("Life technical risk", "Long-term care", false, S.LongTermCareRisk, "Table 26");
        Add("Life technical risk", "Longevity", false, S.LongevityRisk, "Table 27");
        Add("Life technical risk", "Other life", false, S.OtherLifeRisk, "Table 28");
        Add("Pandemic risk", "Pandemic risk", true, S.PandemicRisk, "Table 29, with Table 10 on the reinsurers' share");
        Add("Pandemic risk", "Pandemic losses", false, Ins("Pandemic risk", "Pandemic losses"), "Table 29");
        Add("Pandemic risk", "Pandemic reinsurance recoveries (contingent credit risk)", false, S.PandemicReinsuranceRisk, "Table 10");
        Add("Product-specific risks", "Product-specific risks", true, Ins("Product-specific risks"));
        Add("Product-specific risks", "Long-term health with aging reserves", false, S.LongTermHealthRisk, "Table 30");
        Add("Product-specific risks", "Variable annuities", false, S.VariableAnnuityRisk, "The insurer's stochastic results");
        Add("Product-specific risks", "Ring-fenced participating funds", false, S.RingFencedFundRisk, "Added after diversification");
        Add("Life value in force", "Life value in force", true, S.ValueInForceRisk, "Table 31; added after diversification");
        // Ends the method explicitly so that the local functions declared below are not mistaken
        // for code that runs.
        return;

        SandPAmounts Div(string risk) => SandPAmounts.Sum(_out.Charges.Where(x => x.Risk == risk).Select(x => x.Requirement));

        void Add(string category, string risk, bool total, SandPAmounts amounts, string note = "") =>
            _out.Risks.Add(new SandPRiskResult { Order = ++order, Category = category, Risk = risk, IsTotal = total, Amounts = amounts.Copy(), Note = note });

        // With no risk given, sums the whole category, for example every "Life technical risk"
        // row.
        SandPAmounts Ins(string category, string? risk = null) =>
            SandPAmounts.Sum(_out.InsuranceRisks.Where(x => x.Category == category && (risk == null || x.Risk == risk)).Select(x => x.Requirement));
    }

    /// <summary>
    /// Numbers the row and sets its requirement to the factors multiplied by the exposure, level by
    /// level, then appends it. Every charge row passes through here.
    /// </summary>
    private SandPChargeResult AddCharge(SandPChargeResult row)
    {
        row.Order = ++_order;
        row.Requirement = row.Factors.Times(row.Exposure);
        _out.Charges.Add(row);
        return row;
    }

    /// <summary>
    /// Drops blank parts and trims the others. For example, Join("", " a ", "b") gives "a b".
    /// </summary>
    private static string Join(params string[] parts) => string.Join(" ", parts.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));

    private void Finish()
    {
        // Override keys on this workbook that this run did not read, and overrides documented without a reason.
        foreach (var key in _book.UnusedOverrides)
        {
            Issue("Information", "Factor overrides", key, "Factor override '" + key + "' is not used by this run (check the key).");
        }

        foreach (var key in _book.UsedWithoutReason)
        {
            Issue("Information", "Factor overrides", key, CanadaFactorBook.NoReasonMessage(key));
        }

        // Built-in factors the run read that rest on a reading of the criteria rather than on a fixed schedule.
        S.ModelAssumptionsUsed = _out.Factors.Count(x => !x.Overridden && SandPFactors.FlagKind(x.Citation) == "model assumption");
        if (S.ModelAssumptionsUsed > 0)
        {
            Issue("Information", "Factors", "Model assumption", $"{S.ModelAssumptionsUsed} built-in factor(s) of this run rest on a reading of the criteria (flagged Model assumption on the Factors used table): replace them on the S&P tab (Factor Overrides) where S&P's analysts would read them otherwise.");
        }

        // Only a Complete status is lowered. Any warning raised by an earlier step turns it into
        // Partial.
        if (S.Status == CanadaCalculationStatus.Complete && _out.CoverageIssues.Any(x => x.Severity == "Warning"))
        {
            S.Status = CanadaCalculationStatus.Partial;
        }

        // The status text reports the ratios at all four levels, and the requirement at the 99.5%
        // level from the Moderate amount.
        var ratios = string.Join(", ", Enumerable.Range(0, 4).Select(l => SandPFactors.LevelLabels[l] + " " + S.RatioDisplay(l)));
        var text = $"S&P capital: total adjusted capital {S.TotalAdjustedCapital:N0}; requirement at 99.5% {S.TotalRequirement.Moderate:N0}; ratios {ratios}; capital and earnings {S.CapitalCategoryName} (indicative)";
        S.StatusText = S.Status == CanadaCalculationStatus.Partial ? text + ". Calculated with coverage notes (see Checks)." : text + ".";
    }

    // Diversification: the risk categories combined with Tables 32, 34, 35 and 36, at every return period
    // ----------------------------------------------------------------

    private void Diversify()
    {
        var categories = SandPFactors.NonLifeCategories;
        // Builds the seven-slot array of one non-life category's requirements at one level, placed
        // by each row's position in NonLifeCategories. Mortgage insurance always goes into slot 3.
        // A row whose risk matches no category name gets index −1 and is left out.
        double[] nonLife(string category, int level)
        {
            var totals = new double[7];
            foreach (var r in _out.InsuranceRisks.Where(x => x.Category == category))
            {
                var index = r.Risk == "Mortgage insurance" ? 3 : IndexOf(categories, r.Risk);
                if (index >= 0)
                {
                    totals[index] += r.Requirement[level];
                }
            }

            return totals;
        }

        // Every figure below is computed level by level, from index 0 to 3, using that level's
        // amounts and haircut.
        var haircuts = SandPFactors.DiversificationHaircuts(_book);
        for (var level = 0; level < 4; level++)
        {
            var step = SandPDiversification.Calculate(_book, new SandPDiversificationInput
            {
                Equity = S.EquityRisk[level], RealEstate = S.RealEstateRisk[level], InterestRate = S.InterestRateRisk[level], Credit = S.CreditRisk[level],
                NaturalCatastrophe = S.NaturalCatastropheRisk[level],
                Premium = nonLife("Non-life premium risk", level), Reserve = nonLife("Non-life reserve risk", level),
                Mortality = S.MortalityRisk[level], Morbidity = S.MorbidityRisk[level], Longevity = S.LongevityRisk[level], OtherLife = S.OtherLifeRisk[level],
                Pandemic = S.PandemicRisk[level], LongTermHealth = S.LongTermHealthRisk[level], VariableAnnuities = S.VariableAnnuityRisk[level],
            });
            S.MarketRisk[level] = step.Market;
            S.NonLifeLevel1Risk[level] = step.NonLifeLevel1;
            S.NonLifeTechnicalRisk[level] = step.NonLife;
            S.LifeTechnicalRisk[level] = step.LifeTechnical;
            S.LifePandemicCorrelation[level] = step.LifePandemicCorrelation;
            S.CategoriesDiversified[level] = step.Categories;
            S.FinancialLinesAdjustment[level] = step.FinancialLinesAdjustment;
            S.VariableAnnuityAdjustment[level] = step.VariableAnnuityAdjustment;
            S.MarketDiversification[level] = step.MarketCredit;
            S.NonLifeLevel1Diversification[level] = step.NonLifeLevel1Credit;
            S.NonLifeLevel2Diversification[level] = step.NonLifeLevel2Credit;
            S.LifeDiversification[level] = step.LifeCredit;
            S.Level3Diversification[level] = step.Level3Credit;
            S.DiversificationBeforeHaircut[level] = step.Total;
            // Example: a diversification credit of 100 with a haircut of 0.3 gives a haircut of 30
            // and a net credit of 70.
            S.DiversificationHaircut[level] = haircuts[level] * step.Total;
            S.Diversification[level] = step.Total - S.DiversificationHaircut[level];
            S.UndiversifiedRequirement[level] = S.AssetRisk[level] + S.LiabilityRisk[level];
            // Example: asset risk 500 plus liability risk 400 gives 900 undiversified. Less a
            // credit of 150, plus ring-fenced funds 20 and value in force 30, the total
            // requirement is 800.
            S.TotalRequirement[level] = S.UndiversifiedRequirement[level] - S.Diversification[level] + S.RingFencedFundRisk[level] + S.ValueInForceRisk[level];
            S.Surplus[level] = S.TotalAdjustedCapital - S.TotalRequirement[level];
        }

        // A ratio is null at any level whose requirement is not above 1e-9, so zero or negative
        // requirements never produce a division.
        S.Ratio = Enumerable.Range(0, 4)
            .Select(l => S.TotalRequirement[l] > 1e-9 ? S.TotalAdjustedCapital / S.TotalRequirement[l] : (double?)null)
            .ToList();
        // The capital category reads the total requirements and TAC set above, so it must run
        // after the loop.
        AssessCapital();
        DiversificationRows();
    }

    /// <summary>
    /// An exact, case-sensitive comparison. −1 means the name is not in the list.
    /// </summary>
    private static int IndexOf(IReadOnlyList<string> names, string name)
    {
        for (var i = 0; i < names.Count; i++)
        {
            if (names[i] == name)
            {
                return i;
            }
        }

        return -1;
    }

    private void AssessCapital()
    {
        // The shortfall below the 99.5% requirement, as a percentage. Example: TAC 80 against a
        // requirement of 100 gives "20.0%". A requirement of zero or less gives "100.0%".
        string Shortfall()
        {
            var moderate = S.TotalRequirement.Moderate;
            return ((moderate > 0 ? (moderate - S.TotalAdjustedCapital) / moderate : 1) * 100).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%";
        }

        // A significant risk of breaching the regulatory minimum: RegulatoryBreachRisk where entered, otherwise the
        // regulatory ratio of the domicile under 1.0, where the run itself prices the domicile's regime.
        if (Item("RegulatoryBreachRisk") is { } entered)
        {
            S.RegulatoryBreachRisk = entered >= 0.5;
            S.RegulatoryBreachRiskSource = "S&P tab, RegulatoryBreachRisk";
        }
        else if (S.Domicile.Length > 0 && _regulatoryRatio?.Invoke(S.Domicile) is { } regime)
        {
            S.RegulatoryBreachRisk = regime.Ratio < 1;
            S.RegulatoryBreachRiskSource = $"The run's {regime.Regime} ratio of {(regime.Ratio * 100).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}% is {(S.RegulatoryBreachRisk ? "below" : "at least")} 100% (the regime of the domicile {S.Domicile}; RegulatoryBreachRisk on the S&P tab replaces this)";
        }
        else
        {
            S.RegulatoryBreachRisk = false;
            S.RegulatoryBreachRiskSource = "Not flagged: the run does not calculate the regulatory ratio of the domicile (set RegulatoryBreachRisk on the S&P tab where there is a significant risk of breaching the regulatory minimum)";
        }

        // The category is computed from TAC, the four requirements and the breach flag. Values 1
        // to 4 mean TAC covers the requirement at a level, Vulnerable comes from the breach flag,
        // and any other value is a shortfall at 99.5%.
        var category = SandPFactors.CapitalAndEarnings(_book, S.TotalAdjustedCapital, S.TotalRequirement.ToArray(), S.RegulatoryBreachRisk);
        S.CapitalCategory = category;
        S.CapitalCategoryName = SandPFactors.CapitalCategoryName(category);
        // Example: category 3 reads "covers the requirement at" LevelLabels[2] "but not at"
        // LevelLabels[1]. Category 1 has no "but not" clause.
        S.CapitalCategorySource = ((int)category <= 4
            ? "Total adjusted capital covers the requirement at " + SandPFactors.LevelLabels[(int)category - 1] + ((int)category > 1 ? " but not at " + SandPFactors.LevelLabels[(int)category - 2] : string.Empty)
            : category == SandPCapitalCategory.Vulnerable
                ? "Significant risk of breaching the regulatory minimum: " + S.RegulatoryBreachRiskSource
                : "Total adjusted capital is " + Shortfall() + " below the requirement at 99.5%")
            + ". An indication on current figures: S&P assesses prospective capital and earnings and may adjust the result.";
    }

    // The diversification waterfall on the risk summary tab, one column per return period
    // ----------------------------------------------------------------

    private void DiversificationRows()
    {
        // The numbering continues from the rows Totals wrote. Negative flips the sign at every
        // level so that deductions show as negative amounts.
        var order = _out.Risks.Count;
        void Add(string category, string risk, bool total, SandPAmounts amounts, string note = "") =>
            _out.Risks.Add(new SandPRiskResult { Order = ++order, Category = category, Risk = risk, IsTotal = total, Amounts = amounts.Copy(), Note = note });
        SandPAmounts Negative(SandPAmounts d) => d.Times(-1);

        Add("Risk categories after diversification", "Combined (Table 36)", true, S.CategoriesDiversified,
            "The six risk categories with Table 36; life technical and pandemic at the implied correlation (" + string.Join(", ", Enumerable.Range(0, 4).Select(l => SandPFactors.LevelLabels[l] + " " + S.LifePandemicCorrelation[l].ToString("0.000", System.Globalization.CultureInfo.InvariantCulture))) + ")");
        Add("Risk categories after diversification", "Market risk", false, S.MarketRisk, "Equity, real estate and interest rate risk with Table 35");
        Add("Risk categories after diversification", "Credit risk", false, S.CreditRisk, "Added up (no correlation within credit risk)");
        Add("Risk categories after diversification", "Natural catastrophe risk", false, S.NaturalCatastropheRisk, "With the contingent reinsurance credit risk");
        Add("Risk categories after diversification", "Non-life technical risk", false, S.NonLifeTechnicalRisk, "Premium and reserve risk with Table 32 by category, then Table 33; mortgage insurance in Financial");
        Add("Risk categories after diversification", "Life technical risk", false, S.LifeTechnicalRisk, "Mortality, morbidity, longevity and other life with Table 34, plus long-term health and variable annuities");
        Add("Risk categories after diversification", "Pandemic risk", false, S.PandemicRisk, "With the contingent reinsurance credit risk");

        Add("Diversification", "Diversification after the haircut", true, S.Diversification, "Taken off the undiversified requirement");
        Add("Diversification", "Market risk (Table 35)", false, S.MarketDiversification);
        Add("Diversification", "Non-life level 1: premium and reserve (Table 32)", false, S.NonLifeLevel1Diversification);
        Add("Diversification", "Non-life level 2: categories (Table 33)", false, S.NonLifeLevel2Diversification);
        Add("Diversification", "Life technical risk (Table 34)", false, S.LifeDiversification);
        // The "between categories" row includes the two adjustments, and the two rows after it
        // subtract them again. Together the three rows add up to the level-3 credit alone.
        var betweenCategories = SandPAmounts.Sum([S.Level3Diversification, S.FinancialLinesAdjustment, S.VariableAnnuityAdjustment]);
        Add("Diversification", "Between risk categories (Table 36)", false, betweenCategories, "The six categories added up less their combination with Table 36");
        Add("Diversification", "No credit for financial lines against credit and market risk", false, Negative(S.FinancialLinesAdjustment));
        Add("Diversification", "No credit for variable annuities against credit and market risk", false, Negative(S.VariableAnnuityAdjustment));
        Add("Diversification", "Diversification before the haircut", false, S.DiversificationBeforeHaircut);
        Add("Diversification", "Haircut", false, Negative(S.DiversificationHaircut), "30%, 20% and 10% of the credit at 99.99%, 99.95% and 99.8%; none at 99.5%");

        Add("Total requirement", "Diversified total requirement", true, S.TotalRequirement);
        Add("Total requirement", "Asset risks", false, S.AssetRisk);
        Add("Total requirement", "Liability risks", false, S.LiabilityRisk);
        Add("Total requirement", "Undiversified requirement", false, S.UndiversifiedRequirement);
        Add("Total requirement", "Less diversification", false, Negative(S.Diversification));
        Add("Total requirement", "Ring-fenced participating funds", false, S.RingFencedFundRisk, "Added after diversification");
        Add("Total requirement", "Life value in force", false, S.ValueInForceRisk, "Added after diversification");
        // TAC is one figure, so it is repeated at every level to line up with the four requirement
        // columns.
        var capital = SandPAmounts.From([S.TotalAdjustedCapital, S.TotalAdjustedCapital, S.TotalAdjustedCapital, S.TotalAdjustedCapital]);
        Add("Total requirement", "Total adjusted capital", false, capital);
        Add("Total requirement", "Redundancy (deficiency)", false, S.Surplus, "Ratios: " + string.Join(", ", Enumerable.Range(0, 4).Select(l => SandPFactors.LevelLabels[l] + " " + S.RatioDisplay(l))));
    }

    // Interest rate risk (chart 5), by segment: life, non-life and the capital in excess of the insurance liabilities.
    private void CalculateInterestRate()
    {
        var mismatchItems = SandPItemCatalog.NcmvItems.Select(Item).ToList();
        var companyMismatch = Item("DurationMismatch");
        // An entered value is read as a direction, and null or zero means "Not known". See
        // Direction.
        var lifeOnerous = Direction(Item("LifeOnerousStress"));
        var nonLifeOnerous = Direction(Item("NonLifeOnerousStress"));
        var floorHalf = SandPFactors.CompanySpecificMismatchFloor(_book);

        // The calculation used, and the reason given for it.
        string step;
        string stepSource;
        if (mismatchItems.All(x => x.HasValue))
        {
            step = "1a";
            stepSource = "Step 1a: the company-specific net change in market value of the S&P tab (InterestRateNcmv), at least the result of a 0.5-year mismatch (chart 5)";
        }
        else
        {
            // A partial set of NCMV entries is ignored with a warning. The step is then chosen as
            // if none were entered.
            if (mismatchItems.Any(x => x.HasValue))
            {
                Issue("Warning", "Interest rate", "InterestRateNcmv", "Step 1a needs the net change in market value at all four levels: the entered values are not used.");
            }

            if (companyMismatch is { } mismatch)
            {
                step = "1b";
                // Example: with a floor of 0.5 and a DurationMismatch of 0.3, 0.5 years is used
                // and the source names the floor.
                stepSource = $"Step 1b: the company-specific duration mismatch of {Math.Max(floorHalf, mismatch):0.##} years (DurationMismatch{(mismatch < floorHalf ? $", raised to the floor of {floorHalf:0.#}" : string.Empty)}) on the life, non-life and capital segments, in the most onerous scenario";
            }
            else
            {
                step = "3";
                stepSource = "Step 3: the standard assumptions in the up scenario for every segment (the most onerous scenario of the life and non-life segments is not given)";
            }
        }

        // In step 1a every segment uses the floor, and in 1b the larger of the floor and the
        // entered mismatch. Otherwise each segment uses its own standard mismatch. The rows are
        // built before the step can turn into 2, so step 2 rows keep their step-3 values.
        double Standard(double standard) => step switch
        {
            "1a" => floorHalf,
            "1b" => Math.Max(floorHalf, companyMismatch ?? floorHalf),
            _ => standard,
        };
        string MismatchSource(string standard) => step switch
        {
            "1a" => "The floor of step 1a: 0.5 year of mismatch",
            "1b" => "Company-specific duration mismatch (DurationMismatch, step 1b)",
            _ => standard,
        };

        // The life and non-life segments, one row per block.
        var rows = new List<SandPInterestRateResult>();
        // Passes the segment's standard mismatch through the step's rule above.
        double Impact(double mismatch) => Standard(mismatch);
        var nonLife = _blocks.Values.Where(x => x.Profile.Business == "Non-life").ToList();
        var meanTerm = Item("NonLifeMeanTerm");
        double durationUsed;
        string durationSource;
        // An entered NonLifeMeanTerm replaces the weighted duration for every non-life block.
        if (meanTerm is { } meanHalf)
        {
            durationUsed = meanHalf;
            durationSource = "S&P tab, NonLifeMeanTerm";
        }
        else
        {
            // Blocks are weighted by net best estimate floored at zero, and blocks with no weight
            // or a non-finite duration are left out. Example: weights 100 and 300 with durations 2
            // and 4 give (200 + 1,200) / 400 = 3.5. With no usable block the duration is 0.
            var weighted = nonLife.Select(x => (Weight: Math.Max(0, NetBestEstimate(x.Result)), Duration: x.Result?.PvWeightedDuration ?? 0)).Where(x => x.Weight > 0 && double.IsFinite(x.Duration)).ToList();
            durationUsed = weighted.Sum(x => x.Weight) > 0 ? weighted.Sum(x => x.Weight * x.Duration) / weighted.Sum(x => x.Weight) : 0;
            durationSource = weighted.Count > 0 ? "The best-estimate-weighted duration of the non-life liabilities" : "No non-life duration: the floor of one year";
        }

        var nonLifeMismatch = SandPFactors.NonLifeDurationMismatch(_book, durationUsed);
        // Every block gets one row. A block whose business is not "Life" takes the non-life
        // branch, including any block not marked "Non-life".
        foreach (var block in _blocks.Values)
        {
            var i = block.Input;
            var r = block.Result;
            var p = block.Profile;
            var term = i.InsuranceTerms;
            if (p.Business == "Life")
            {
                // Unit-linked business with no indexed investment guarantees is outside interest rate risk.
                var linked = string.Equals(term?.ProductArchetype, "Unit-linked business", StringComparison.OrdinalIgnoreCase) && (term?.OptionGuaranteeCostRate ?? 0) <= 0;
                var reserves = linked ? 0 : Math.Max(0, p.NetReserves);
                var sourceOfMismatch = SandPFactors.LifeDurationMismatch(_book, p.MismatchGroup);
                var (category, categorySource) = YieldCategory(i.Currency, p.Country, $"the country of the business {p.Country}");
                rows.Add(Row("Life", i.Id, i.Name, p.Country, i.Currency, category, categorySource, reserves,
                    linked ? "Unit-linked without investment guarantees: outside interest rate risk" : "Life reserves net of reinsurance (" + p.ReservesSource + ")",
                    Impact(sourceOfMismatch), MismatchSource($"{SandPFactors.Table(17)}, group {p.MismatchGroup} ({p.Country})"), lifeOnerous, true));
            }
            else
            {
                // The SP_NetReserves entry, floored at zero, takes precedence. Otherwise the net
                // best estimate is used, floored at zero.
                var exposure = _liabilityLines.TryGetValue(i.Id, out var line) && line.NetReserves is { } net ? Math.Max(0, net)
                    : Math.Max(0, NetBestEstimate(r));
                var exposureSource = (line?.NetReserves) is not null ? "Liabilities tab, SP_NetReserves" : "Non-life technical reserves (claims and premium provisions) net of reinsurance";
                var (category, categorySource) = YieldCategory(i.Currency, p.Country, $"the country of the business {p.Country}");
                rows.Add(Row("Non-life", i.Id, i.Name, p.Country, i.Currency, category, categorySource, exposure,
                    exposureSource, Impact(nonLifeMismatch), MismatchSource($"A third of the mean term of {durationUsed:0.00} years, at least one year ({durationSource})"), nonLifeOnerous, true));
            }
        }

        // Capital: assets in excess of the insurance liabilities. The liabilities are the reserves, because the sensitivity of
        // the capital is the gains or losses of the assets supporting those reserves (the text after Table 17).
        var charges = _out.Charges.Where(x => x.InterestSensitive && x.Exposure > 0).ToList();
        var assetExposure = charges.Sum(x => x.Exposure);
        var liabilityExposure = rows.Sum(x => x.Exposure);
        var excess = Math.Max(0, assetExposure - liabilityExposure);
        // An entered CapitalDuration takes precedence. Otherwise the capital duration is derived
        // from the same interest-sensitive charge rows.
        var (capitalDuration, durationBasis) = Item("CapitalDuration") is { } cap ? (cap, "S&P tab, CapitalDuration")
            : BondDuration(charges);
        (double, string) BondDuration(List<SandPChargeResult> bonds)
        {
            var dated = bonds.Where(x => x.Duration > 0).ToList();
            if (dated.Count > 0)
            {
                return (dated.Sum(x => x.Exposure * x.Duration) / dated.Sum(x => x.Exposure), "The value-weighted modified duration of the bonds, loans and mortgages");
            }
            if (assetExposure > 0)
            {
                return (bonds.Sum(x => x.Exposure * x.Tenor) / assetExposure, "The value-weighted maturity of the bonds and loans (no durations)");
            }

            return (0d, "No bonds or loans");
        }

        var floor = SandPFactors.CapitalDurationFloor(_book);
        // Steps 1a and 1b take the company-specific mismatch for the capital segment too, in both directions; otherwise the
        // capital takes its duration, at least the floor of one year, in the up scenario.
        var capitalErreichtert = step is "1a" or "1b";
        var capital = capitalErreichtert ? Standard(0) : Math.Max(floor, capitalDuration);
        var capitalSource = capitalErreichtert ? MismatchSource(string.Empty) : capitalDuration < floor ? $"{durationBasis}: {capitalDuration:0.00} years, raised to the floor of one year" : $"{durationBasis}: {capitalDuration:0.00} years";
        // The YieldStressCurrency setting chooses the yield category through its currency. When it
        // is blank, the category comes from the domicile directly.
        var currency = (_inputs.Settings.YieldStressCurrency ?? string.Empty).Trim().ToUpperInvariant();
        var (capitalCategory, capitalCategorySource) = currency.Length > 0 ? YieldCategory(currency, _context.Domicile, "the domicile") : CategoryOfCountry(_context.Domicile, "the domicile " + _context.Domicile);
        // The capital row is always marked "Up", and it has a down loss only in steps 1a and 1b.
        // With an excess of 0 its losses are zero.
        rows.Add(Row("Capital", "Capital", "Assets in excess of the insurance liabilities", _context.Domicile, currency.Length > 0 ? currency : _run.ReportingCurrency, capitalCategory, capitalCategorySource, excess, $"Bonds, loans and mortgages of {assetExposure:N0} less the life and non-life exposures of {liabilityExposure:N0}" + (assetExposure <= liabilityExposure ? ": no excess" : string.Empty), capital, capitalSource, "Up", bothWays: step is "1a" or "1b"));

        // Step 2 where the most onerous scenario is given for each segment with exposures; otherwise step 3 applies.
        if (step == "3" && (lifeOnerous != "Not known" || nonLifeOnerous != "Not known"))
        {
            var lifeNeeded = rows.Any(x => x.Segment == "Life" && x.Exposure > 0);
            var nonLifeNeeded = rows.Any(x => x.Segment == "Non-life" && x.Exposure > 0);
            if ((!lifeNeeded || lifeOnerous != "Not known") && (!nonLifeNeeded || nonLifeOnerous != "Not known"))
            {
                step = "2";
                stepSource = $"Step 2: the most onerous scenario is {(lifeNeeded ? lifeOnerous.ToLowerInvariant() + " for the life segment" : "not needed for life")} and {(nonLifeNeeded ? nonLifeOnerous.ToLowerInvariant() + " for the non-life segment" : "not needed for non-life")} (LifeOnerousStress, NonLifeOnerousStress); no gains offset, at least one year of mismatch on all the exposures";
            }
            else
            {
                Issue("Information", "Interest rate", "LifeOnerousStress", "Step 2 needs the most onerous scenario of each segment with exposures (LifeOnerousStress and NonLifeOnerousStress): step 3 applies.");
            }
        }

        var order = 0;
        // Rows are numbered in their build order: the life and non-life blocks first, then the
        // capital row.
        foreach (var r in rows)
        {
            r.Order = ++order;
        }

        _out.InterestRate.AddRange(rows);
        // The NCMV amounts are passed only for step 1a, where every item is known to have a value.
        // The step-2 floor is always passed, and the engine returns the requirement, scenario and
        // floor flag.
        var result = SandPEngine.CombineInterestRate(rows, step, step == "1a" ? mismatchItems.Select(x => x.GetValueOrDefault()).ToList() : null, SandPFactors.Step2MismatchFloor(_book));
        S.InterestRateStep = step;
        S.InterestRateStepSource = stepSource;
        S.InterestRateRisk = result.Requirement;
        S.InterestRateScenario = [.. result.Scenario];
        S.InterestRateFloorApplied = result.FloorApplied;
    }

    /// <summary>
    /// Only the sign counts: 0.4 and 12 both mean "Up".
    /// </summary>
    private static string Direction(double? item) => item switch
    {
        > 0 => "Up",
        < 0 => "Down",
        _ => "Not known",
    };

    /// <summary>
    /// A null result gives 0, so blocks without a shared valuation add no exposure.
    /// </summary>
    private static double NetBestEstimate(LiabilityResult? r) => r is null ? 0 : r.BaseBel - r.ReinsuranceRecoverable;

    /// <summary>
    /// The loss at each level is the stress multiplied by exposure times mismatch. Example:
    /// exposure 1,000, mismatch 2 and a stress of 0.01 give 20. The down loss stays empty unless
    /// bothWays is set, which the life and non-life rows always pass and the capital row passes
    /// only in steps 1a and 1b.
    /// </summary>
    private SandPInterestRateResult Row(string segment, string id, string name, string country, string currency, int category, string categorySource, double exposure, string exposureSource, double mismatch, string mismatchSource, string onerous, bool bothWays)
    {
        var stressUp = SandPAmounts.From(SandPFactors.YieldStress(_book, category, true));
        var stressDown = SandPAmounts.From(SandPFactors.YieldStress(_book, category, false));
        return new SandPInterestRateResult
        {
            Segment = segment,
            Id = id,
            Name = name,
            Country = country,
            Currency = currency,
            YieldCategory = category,
            YieldCategorySource = categorySource,
            Exposure = exposure,
            ExposureSource = exposureSource,
            Mismatch = mismatch,
            MismatchSource = mismatchSource,
            StressUp = stressUp,
            StressDown = stressDown,
            LossUp = stressUp.Times(exposure * mismatch),
            LossDown = bothWays ? stressDown.Times(exposure * mismatch) : new SandPAmounts(),
            Onerous = onerous,
            Note = bothWays ? string.Empty : "The capital segment takes the up stress only (standard assumptions).",
        };
    }

    /// <summary>
    /// The yield stress category of a row: the country of the risk's currency, or otherwise the fallback country, by Table 41.
    /// The euro takes the category of the business's euro area country, or Germany's.
    /// </summary>
    private static (int Category, string Source) YieldCategory(string? currency, string fallbackCountry, string fallbackSource)
    {
        var c = (currency ?? string.Empty).Trim().ToUpperInvariant();
        // The euro has no single country. A euro-area fallback country keeps its own category, and
        // any other fallback takes "DE".
        if (c == "EUR")
        {
            return CategoryOfCountry(SandPCountries.Eurozone.Contains(fallbackCountry) ? fallbackCountry : "DE",
                SandPCountries.Eurozone.Contains(fallbackCountry) ? "the euro, business in " + fallbackCountry : "the euro (the euro area countries share one category)");
        }

        var byCurrency = SandPClassifier.CountryOfCurrency(c);
        // A currency that maps to a country decides the category. Otherwise the fallback country
        // and its source text are used.
        return byCurrency.Length > 0 ? CategoryOfCountry(byCurrency, "the currency " + c) : CategoryOfCountry(fallbackCountry, fallbackSource);
    }

    /// <summary>
    /// A country missing from Table 41, or empty, takes the category the book gives for an unknown
    /// sovereign rating. The source text says so.
    /// </summary>
    private static (int Category, string Source) CategoryOfCountry(string country, string how) =>
        SandPCountries.YieldStressCategory(country) is int category
            ? (category, $"{SandPFactors.Table(41)}: {country} ({how})")
            : (SandPCountries.YieldStressCategoryFromRating(null), $"{(country.Length > 0 ? country : "No country")} is not in Table 41 and its sovereign rating is not known: category {SandPCountries.YieldStressCategoryFromRating(null)} (the notes to Table 41; {how})");

    // The US dollar rate turns the criteria's dollar tiers into the reporting currency.
    private void ResolveUsdRate()
    {
        if (Item("UsdRate") is { } entered && entered > 0)
        {
            (_usd, S.UsdRateSource) = (entered, "S&P tab, UsdRate");
            S.UsdRate = _usd;
            return;
        }

        if (string.Equals(_run.ReportingCurrency, "USD", StringComparison.OrdinalIgnoreCase))
        {
            (_usd, S.UsdRateSource) = (1, "The reporting currency is the US dollar");
            S.UsdRate = _usd;
            return;
        }

        // Otherwise the run's own exchange rate of US dollars to the reporting currency.
        double? rate = null;
        try
        {
            var inverse = FxConverter.Rate(_run, "USD", _run.ReportingCurrency);
            if (double.IsFinite(inverse) && inverse > 0)
            {
                rate = inverse;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or ArgumentException)
        {
        }

        if (rate is double r)
        {
            (_usd, S.UsdRateSource) = (r, $"The shared exchange rate of USD to {_run.ReportingCurrency}");
        }
        else
        {
            (_usd, S.UsdRateSource) = (1, $"No USD rate to {_run.ReportingCurrency}: the tiers are applied to the {_run.ReportingCurrency} amounts");
            Issue("Warning", "Currency", "UsdRate", $"No USD rate to {_run.ReportingCurrency}: the dollar tiers of Tables 21-25 are applied to the {_run.ReportingCurrency} amounts. Enter UsdRate on the S&P tab.");
        }

        S.UsdRate = _usd;
    }

    /// <summary>
    /// Quota share, surplus and facultative treaties count as proportional. Only these gross up the
    /// ceded pandemic amount.
    /// </summary>
    private static bool Proportional(LiabilityInput l) => l.InsuranceTerms?.ReinsuranceTreatyType is "Quota share" or "Surplus" or "Facultative / other";

    // Life market: mortality, critical illness, disability, long-term care and longevity, by the developed market tiers
    // ----------------------------------------------------------------

    private void CalculateLife()
    {
        // Must run first, because the dollar tiers in Tiered and the disability bound both use
        // _usd.
        ResolveUsdRate();
        var life = _blocks.Values.Where(x => x.Profile.Business == "Life").ToList();

        // Mortality covers every life block with a positive net amount at risk except critical
        // illness, including disability or long-term care blocks that carry one.
        var mortality = life.Where(x => x.Profile.NetAmountAtRisk > 0 && x.Profile.LifeRisk != "Critical illness").ToList();
        var critical = life.Where(x => x.Profile.NetAmountAtRisk > 0 && x.Profile.LifeRisk == "Critical illness").ToList();
        // Each call supplies the three tiers' factors for one market type, plus the table number
        // cited for it: 21 or 22 for mortality, 23 or 24 for critical illness.
        Tiered(mortality, "Mortality", highly => Enumerable.Range(0, 3).Select(t => SandPFactors.MortalityCharges(_book, highly, t)).ToArray(), highly => highly ? 21 : 22);
        Tiered(critical, "Critical illness", highly => Enumerable.Range(0, 3).Select(t => SandPFactors.CriticalIllnessCharges(_book, highly, t)).ToArray(), highly => highly ? 23 : 24);

        // Disability premiums: one charge per product on the premiums of the whole product, the first US$50 million at the
        // higher rate, shared among the product's blocks by premium.
        foreach (var product in life.Where(x => x.Profile.LifeRisk == "Disability").GroupBy(x => x.Profile.DisabilityProduct))
        {
            var group = product.ToList();
            var premium = group.Sum(x => Math.Max(0, x.Profile.NetPremium));
            const double UsBound = 50_000_000;
            var bound = UsBound * _usd;
            var first = SandPFactors.DisabilityPremiumCharges(_book, product.Key, false);
            var excess = SandPFactors.DisabilityPremiumCharges(_book, product.Key, true);
            // Example with _usd at 1: 80 million of premium takes 50 million at the first rate and
            // 30 million at the excess rate, and 30 million takes the first rate only. Negative
            // block premiums count as zero.
            var charges = Enumerable.Range(0, 4).Select(l => Math.Min(premium, bound) * first[l] + Math.Max(0, premium - bound) * excess[l]).ToArray();
            foreach (var (i, result, profile) in group)
            {
                if (profile.NetPremium <= 0)
                {
                    continue;
                }

                // Each block with a positive premium takes its share of the product's charge.
                // Blocks with zero or negative premium get no row.
                var share = premium > 0 ? profile.NetPremium / premium : 0.0;
                AddInsurance(new SandPInsuranceResult
                {
                    Category = "Life technical risk",
                    Risk = "Disability",
                    Id = i.Id,
                    Name = i.Name + ": premiums",
                    Exposure = profile.NetPremium,
                    ExposureSource = "Net premiums (" + profile.PremiumSource + ")",
                    Requirement = SandPAmounts.From(charges.Select(x => x * share).ToArray()),
                    Basis = SandPFactors.Table(25) + ", " + SandPFactors.DisabilityLabels[(int)product.Key] + ", premium risk (the first $50 million at the higher rate)",
                    Note = group.Count > 1 ? $"The product's charge on {premium:N0} of premiums, shared by premium." : string.Empty,
                });
            }
        }

        // Disability claim reserves, block by block.
        foreach (var (i, result, profile) in life.Where(x => x.Profile.LifeRisk == "Disability" && x.Profile.ClaimReserves > 0))
        {
            AddInsurance(new SandPInsuranceResult
            {
                Category = "Life technical risk",
                Risk = "Disability",
                Id = i.Id,
                Name = i.Name + ": claim reserves",
                Exposure = profile.ClaimReserves,
                ExposureSource = _liabilityLines.TryGetValue(i.Id, out var line) && line.ClaimReserves is not null ? "Liabilities tab, SP_ClaimReserves" : "The reserves of the block",
                Factors = SandPAmounts.From(SandPFactors.DisabilityClaimReserveCharges(_book)),
                Basis = SandPFactors.Table(25) + ", total disability claims reserves",
            });
        }

        // Long-term care: charged by net premium, claims and claim reserves in the US; net reserves elsewhere.
        foreach (var (i, result, profile) in life.Where(x => x.Profile.LifeRisk == "Long-term care"))
        {
            // US business is charged on three measures and business elsewhere on its net reserves.
            // Each measure with an amount of zero or less is skipped.
            foreach (var (measure, amount, name) in profile.Country == "US"
                ? new[] { (SandPLongTermCareMeasure.UsPremiums, profile.NetPremium, "earned premiums"), (SandPLongTermCareMeasure.UsClaims, profile.Claims, "claims"), (SandPLongTermCareMeasure.UsClaimReserves, profile.ClaimReserves, "claims reserves") }
                : new[] { (SandPLongTermCareMeasure.NonUsLiabilities, profile.NetReserves, "liabilities") })
            {
                if (amount <= 0)
                {
                    continue;
                }

                AddInsurance(new SandPInsuranceResult
                {
                    Category = "Life technical risk",
                    Risk = "Long-term care",
                    Id = i.Id,
                    Name = i.Name + ": " + name,
                    Exposure = amount,
                    ExposureSource = name,
                    Factors = SandPAmounts.From(SandPFactors.LongTermCareCharges(_book, measure)),
                    Basis = $"{SandPFactors.Table(26)}, {(profile.Country == "US" ? "U.S." : "outside the U.S.")}, {name}",
                });
            }
        }

        // Longevity: the longevity exposure by category, less the reduction for the reserves' confidence level.
        foreach (var (i, result, profile) in life.Where(x => x.Profile.LongevityCategory > 0 && x.Profile.LongevityExposure > 0))
        {
            // The reduction is read only for the basis text. The factors come from
            // LongevityCharges with the same reserve confidence.
            var reduction = SandPFactors.LongevityReduction(_book, profile.ReserveConfidence);
            AddInsurance(new SandPInsuranceResult
            {
                Category = "Life technical risk",
                Risk = "Longevity",
                Id = i.Id,
                Name = i.Name,
                Exposure = profile.LongevityExposure,
                ExposureSource = profile.LongevitySwapShare > 0 ? "The reserves net of the longevity swap's share" : "Reserves net of reinsurance (" + profile.ReservesSource + ")",
                Factors = SandPAmounts.From(SandPFactors.LongevityCharges(_book, profile.LongevityCategory, profile.ReserveConfidence)),
                Basis = $"{SandPFactors.Table(27)}, category {profile.LongevityCategory}" + (reduction > 0 ? $", less {SandPFactors.Percent(reduction)} (reserves at a {SandPFactors.Percent(profile.ReserveConfidence ?? 0)} confidence level)" : string.Empty),
                Note = profile.CategorySource,
            });
        }

        // Other life insurance: reserves, by the insurer's category.
        foreach (var (i, result, profile) in life.Where(x => x.Profile.LifeRisk != "Long-term care" && x.Profile.LifeRisk != "Long-term health" && x.Profile.NetReserves > 0))
        {
            AddInsurance(new SandPInsuranceResult
            {
                Category = "Life technical risk",
                Risk = "Other life",
                Id = i.Id,
                Name = i.Name,
                Exposure = profile.NetReserves,
                ExposureSource = "Life reserves net of reinsurance (" + profile.ReservesSource + ")",
                Factors = SandPAmounts.From(SandPFactors.OtherLifeCharges(_book, profile.OtherLifeCategory)),
                Basis = $"{SandPFactors.Table(28)}, category {profile.OtherLifeCategory}",
                Note = profile.CategorySource,
            });
        }

        // Pandemic: the net amount at risk of the mortality blocks, with the reinsurers' share at Table 10 as contingent
        // credit risk.
        var pandemic = SandPFactors.PandemicCharges(_book);
        var contingent = SandPFactors.ContingentReinsuranceCharges(_book);
        // Each mortality block is charged for pandemic on its net amount at risk. A proportional
        // treaty adds a second row for the reinsurers' share.
        foreach (var (i, result, profile) in mortality)
        {
            AddInsurance(new SandPInsuranceResult
            {
                Category = "Pandemic risk",
                Risk = "Pandemic losses",
                Id = i.Id,
                Name = i.Name,
                Exposure = profile.NetAmountAtRisk,
                ExposureSource = "Net amount at risk (" + profile.NarSource + ")",
                Factors = SandPAmounts.From(pandemic),
                Basis = SandPFactors.Table(29) + ", net amount at risk",
            });
            var share = Math.Clamp(i.InsuranceTerms?.CededShare ?? 0, 0, 1);
            // Under a proportional treaty, the ceded amount at risk is the net amount grossed up by the ceded share.
            if (Proportional(i) && share > 0 && share < 1)
            {
                // Example: a net amount at risk of 700 with 30% ceded gives 700 × 0.3 / 0.7 = 300,
                // the ceded part of a gross 1,000. A share below 1 keeps the division defined.
                var ceded = profile.NetAmountAtRisk * share / (1 - share);
                AddInsurance(new SandPInsuranceResult
                {
                    Category = "Pandemic risk",
                    Risk = "Pandemic reinsurance recoveries (contingent credit risk)",
                    Id = i.Id,
                    Name = i.Name + ": reinsurers' share",
                    Exposure = ceded,
                    ExposureSource = "The ceded " + SandPFactors.Percent(share) + " of the gross amount at risk",
                    Factors = SandPAmounts.From(pandemic.Select((x, i) => x * contingent[i]).ToArray()),
                    Basis = SandPFactors.Table(29) + " × " + SandPFactors.Table(10) + ": the pandemic recoveries charged for contingent credit risk",
                });
            }
        }

        // Long-term health with aging reserves: one charge on the net aging reserves, before the diversification.
        var longTermHealth = life.Where(x => x.Profile.LifeRisk == "Long-term health").ToList();
        // An entered LongTermHealthAgingReserves, floored at zero, replaces the blocks' summed
        // reserves. One row is added only when the result is positive.
        var (agingReserves, agingReservesSource) = Item("LongTermHealthAgingReserves") is { } aging
            ? (Math.Max(0, aging), "S&P tab, LongTermHealthAgingReserves")
            : (longTermHealth.Sum(x => Math.Max(0, x.Profile.NetReserves)), "The reserves of the blocks with SP_LifeRisk Long-term health");
        if (agingReserves > 0)
        {
            AddInsurance(new SandPInsuranceResult
            {
                Category = "Product-specific risks",
                Risk = "Long-term health with aging reserves",
                Id = "LongTermHealth",
                Name = "Net aging reserves",
                Exposure = agingReserves,
                ExposureSource = agingReservesSource,
                Factors = SandPAmounts.From(SandPFactors.LongTermHealthCharges(_book)),
                Basis = SandPFactors.Table(30) + ", net aging reserves",
            });
        }

        // Variable annuities: the stochastic result reported by the insurer.
        var annuityItems = SandPItemCatalog.VariableAnnuityItems.Select(Item).ToList();
        // The requirement is taken as entered, with missing levels as 0 and negatives floored. The
        // row has no exposure, so AddInsurance neither recomputes the requirement nor derives
        // factors.
        if (annuityItems.Any(x => x.HasValue))
        {
            if (annuityItems.Any(x => !x.HasValue))
            {
                Issue("Warning", "Variable annuities", "VariableAnnuity995", "The variable annuity requirement is entered at some levels only: the others are zero.");
            }

            AddInsurance(new SandPInsuranceResult
            {
                Category = "Product-specific risks",
                Risk = "Variable annuities",
                Id = "VariableAnnuities",
                Name = "Variable annuity requirement",
                Requirement = SandPAmounts.From(annuityItems.Select(x => Math.Max(0, x ?? 0)).ToArray()),
                ExposureSource = "S&P tab, VariableAnnuity9999 to VariableAnnuity995",
                Basis = "S&P RBC criteria, variable annuities (CTE 99.75%, 98.75%, 96.5% and 92%, up to 80% credit for hedging)",
            });
        }

        // Ring-fenced participating funds: the insurer's deficiency, the levels not entered scaled from 99.5%, added after
        // diversification.
        var ringFencedItems = SandPItemCatalog.RingFencedItems.Select(Item).ToList();
        if (ringFencedItems.Any(x => x.HasValue))
        {
            // Index 3 is the 99.5% entry, the base for scaling. A level left blank becomes the
            // 99.5% amount multiplied by that level's scaling factor: if the factor were 2.2, 100
            // would become 220. Without a 99.5% entry, blank levels are 0.
            var scaling = SandPFactors.RingFencedScaling(_book);
            var deficiency995 = ringFencedItems[3];
            var scaled = ringFencedItems.Select((x, i) => x is { } v ? Math.Max(0, v)
                : deficiency995 is { } base9995 ? Math.Max(0, base9995) * scaling[i] : 0).ToArray();
            if (ringFencedItems.Any(x => x is null) && deficiency995 is null)
            {
                Issue("Warning", "Ring-fenced funds", "RingFencedFunds995", "The ring-fenced fund requirement is entered at some levels but not at 99.5%: the others are zero.");
            }

            AddInsurance(new SandPInsuranceResult
            {
                Category = "Product-specific risks",
                Risk = "Ring-fenced participating funds",
                Id = "RingFencedFunds",
                Name = "Deficiency of the ring-fenced funds",
                Requirement = SandPAmounts.From(scaled),
                ExposureSource = "S&P tab, RingFencedFunds9999 to RingFencedFunds995",
                Basis = "S&P RBC criteria, ring-fenced funds" + (ringFencedItems.Any(x => x is null) && deficiency995 is not null ? " (the levels not entered: the 99.5% requirement × 2.2, 1.7 and 1.3)" : string.Empty),
            });
        }

        // Value of the in-force books, from the insurer, a charge added after diversification; common equity holds it otherwise.
        if (Item("ValueInForce") is { } viif && viif > 0)
        {
            AddInsurance(new SandPInsuranceResult
            {
                Category = "Life value in force",
                Risk = "Life value in force",
                Id = "ValueInForce",
                Name = "Value of in-force life business in TAC",
                Exposure = viif,
                ExposureSource = "S&P tab, ValueInForce",
                Factors = SandPAmounts.From(SandPFactors.ValueInForceCharges(_book)),
                Basis = SandPFactors.Table(31) ?? string.Empty,
            });
        }
        else if (life.Count > 0 && Item("CommonEquity") is null)
        {
            Issue("Information", "Value in force", "ValueInForce", "Common equity is the shared valuation's net assets, which hold the value of the in-force life business: enter that value as ValueInForce for the charge of Table 31." );
        }
    }

    // The life market charges: highly and less developed markets by the net amount at risk in each
    private void Tiered(List<(LiabilityInput Input, LiabilityResult Result, SandPLiabilityProfile Profile)> blocks, string risk,
        Func<bool, double[][]> tiers, Func<bool, int> table)
    {
        if (blocks.Count == 0)
        {
            return;
        }

        var highly = blocks.Where(x => x.Profile.HighlyDeveloped).Sum(x => x.Profile.NetAmountAtRisk);
        var less = blocks.Where(x => !x.Profile.HighlyDeveloped).Sum(x => x.Profile.NetAmountAtRisk);
        var total = highly + less;
        var developed = tiers(true);
        var emerging = tiers(false);
        var charges = Enumerable.Range(0, 3)
            .Select(t => Enumerable.Range(0, 4).Select(l => (highly * developed[t][l] + less * emerging[t][l]) / total).ToArray()).ToArray();
        var charge = SandPFactors.TieredNarCharge(total / _usd, charges);
        var factors = charge.Select(x => x * _usd).ToArray();
        var developedSource = highly > 0 && less > 0 ? "highly and less developed markets" : highly > 0 ? "highly developed markets" : "less developed markets";
        var table2 = highly > 0 && less > 0 ? $"Tables {table(true)}-{table(false)}" : $"Table {table(highly > 0)}";
        foreach (var (i, result, profile) in blocks)
        {
            var share = profile.NetAmountAtRisk / total;
            AddInsurance(new SandPInsuranceResult
            {
                Category = "Life technical risk",
                Risk = risk,
                Id = i.Id,
                Name = i.Name,
                Exposure = profile.NetAmountAtRisk,
                ExposureSource = "Net amount at risk (" + profile.NarSource + ")",
                Requirement = SandPAmounts.From(factors.Select(x => x * share).ToArray()),
                Basis = $"S&P RBC criteria, {table2}, {developedSource} (the tiers on the insurer's net amount at risk of {total:N0}, ${total / _usd / 1_000_000_000:0.###} billion)",
                Note = profile.HighlyDeveloped ? "Highly developed life market." : "Less developed life market.",
            });
        }
    }

    private SandPInsuranceResult AddInsurance(SandPInsuranceResult row)
    {
        row.Order = ++_insuranceOrder;

        // A row with factors takes its requirement from its exposure; a row with a requirement and no factors shows the
        // factors its requirement implies.
        if (row.Requirement.ToArray().All(x => x == 0) && row.Exposure != 0)
        {
            row.Requirement = row.Factors.Times(row.Exposure);
        }
        else if (row.Exposure > 0 && row.Factors.ToArray().All(x => x == 0))
        {
            row.Factors = SandPAmounts.From(row.Requirement.ToArray().Select(x => x / row.Exposure).ToArray());
        }

        _out.InsuranceRisks.Add(row);
        return row;
    }

    // Non-life premium and reserve risk: Tables 32 and 33 diversify the categories, with mortgage insurance in Financial
    // ----------------------------------------------------------------

    private void CalculateNonLife()
    {
        // The classifier builds premium and reserve volumes from the run. The callback gives it
        // each block's net best estimate and recoverable, or nulls when the block has no result.
        var volumes = SandPClassifier.NonLifeVolumes(_run, _context, line =>
            _blocks.TryGetValue(line.Id, out var block) && block.Result is { } result
                ? ((double?)(result.BaseBel - result.ReinsuranceRecoverable), (double?)result.ReinsuranceRecoverable)
                : (null, null));

        // The catastrophe premium of chart 6 comes out of the non-life premium exposure.
        var catastrophe = CalculateCatastrophe(volumes);

        // The catastrophe premium comes out of the property premiums where present, otherwise out of all premiums, in
        // proportion to each one's share, so the remaining premium never goes negative.
        var homes = volumes.Where(v => v.PremiumLine.Category == "Property" && v.NetPremium > 0).ToList();
        var loadBases = homes.Count > 0 ? homes : volumes.Where(v => v.NetPremium > 0).ToList();
        var loadBase = loadBases.Sum(v => v.NetPremium);
        if (catastrophe > loadBase && catastrophe > 0)
        {
            Issue("Warning", "Non-life", "CatPremium", $"The catastrophe premium of {catastrophe:N0} exceeds the net written premiums it is taken from ({loadBase:N0}): those premiums are taken as zero.");
        }

        foreach (var volume in volumes)
        {
            var region = volume.PremiumLine.Region;
            var label = volume.PremiumLine.Line + (volume.NonProportional ? " (nonproportional reinsurance)" : string.Empty);
            var uplift = volume.NonProportional ? " × 1.25 for nonproportional reinsurance, rounded" : string.Empty;
            if (volume.NetPremium > 0)
            {
                // Example: a catastrophe premium of 60 spread over property premiums of 100 and
                // 200 takes 20 and 40. Each amount taken out is capped at the line's premium, so
                // when the premium exceeds the base the lines fall to zero and no further.
                var share = loadBase > 0 && loadBases.Contains(volume) ? volume.NetPremium / loadBase : 0.0;
                var takenOut = Math.Min(volume.NetPremium, catastrophe * share);
                AddInsurance(new SandPInsuranceResult
                {
                    Category = "Non-life premium risk",
                    Risk = volume.PremiumLine.Category,
                    Id = region + ": " + volume.PremiumLine.Line,
                    Name = label,
                    Exposure = volume.NetPremium - takenOut,
                    ExposureSource = takenOut > 0 ? $"Net written premiums {volume.NetPremium:N0} less the catastrophe premium {takenOut:N0} (chart 6, steps 1 and 2)" : "Net written premiums",
                    Factors = SandPAmounts.From(SandPFactors.NonLifeCharges(_book, volume.PremiumLine, reserve: false, nonProportional: volume.NonProportional)),
                    Basis = $"{SandPFactors.Table(18)}, {region}, {volume.PremiumLine.Line}{uplift}",
                    Note = volume.Source,
                });
            }

            if (volume.NetReserves > 0)
            {
                // A volume without its own reserve line is charged on the region's "Other" reserve
                // line, and the note says so.
                var line = volume.ReserveLine ?? SandPFactors.FindLine(region, "Other", reserve: true);
                AddInsurance(new SandPInsuranceResult
                {
                    Category = "Non-life reserve risk",
                    Risk = line.Category,
                    Id = region + ": " + line.Line,
                    Name = label,
                    Exposure = volume.NetReserves,
                    ExposureSource = "Net loss reserves",
                    Factors = SandPAmounts.From(SandPFactors.NonLifeCharges(_book, line, reserve: true, nonProportional: volume.NonProportional)),
                    Basis = $"{SandPFactors.Table(19)}, {region}, {line.Line}{uplift}",
                    Note = volume.ReserveLine is null ? volume.Source + ". No reserve line for " + volume.PremiumLine.Line + ": Other." : volume.Source,
                });
            }
        }

        // Mortgage insurance from the S&P tab, in the premium and reserve risk categories.
        foreach (var (item, reserve) in new[] { ("MortgageInsurancePremium", false), ("MortgageInsuranceReserves", true) })
        {
            // Each item is charged only when entered and positive. The premium and reserve entries
            // are independent of each other.
            if (Item(item) is not { } exposure || exposure <= 0)
            {
                continue;
            }

            AddInsurance(new SandPInsuranceResult
            {
                Category = reserve ? "Non-life reserve risk" : "Non-life premium risk",
                Risk = "Mortgage insurance",
                Id = item,
                Name = reserve ? "Mortgage insurance: net loss reserves" : "Mortgage insurance: premium exposure",
                Exposure = exposure,
                ExposureSource = "S&P tab, " + item,
                Factors = SandPAmounts.From(SandPFactors.MortgageInsuranceCharges(_book, reserve, nonProportional: false)),
                Basis = SandPFactors.Table(20) + ", " + (reserve ? "reserve risk" : "premium risk factor"),
            });
        }
    }

    /// <summary>
    /// Natural catastrophe risk (chart 6): the entered losses (aggregate losses at step 1, occurrence losses increased at
    /// step 2) less the catastrophe premium, or, where no losses are entered, the step 3 estimate from the net written
    /// premiums. Returns the premium to take out of the non-life premium exposure.
    /// </summary>
    private double CalculateCatastrophe(IReadOnlyList<SandPNonLifeVolume> volumes)
    {
        var scaling = SandPFactors.CatastropheScaling(_book);

        // Steps 1 and 2 from the entered losses; the return periods not entered are completed with the scaling factors.
        var entered = SandPItemCatalog.CatastropheLossItems.Select(Item).ToList();
        var average = Item("CatAnnualAverageLoss");
        var premiumItem = Item("CatPremium");
        double catPremium = 0, premium = 0;
        string step, stepSource, exposureSource;
        double[] losses;
        if (entered.Any(x => x.HasValue))
        {
            losses = SandPFactors.CompleteCatastropheLosses(entered, scaling);
            // An entered CatOepLosses of at least 0.5 marks the losses as occurrence losses. They
            // are then raised by the book's uplift.
            var occurrence = Item("CatOepLosses") is { } oep && oep >= 0.5;
            if (occurrence)
            {
                var uplift = SandPFactors.CatastropheOepUplift(_book);
                losses = [.. losses.Select(x => x * uplift)];
            }

            step = occurrence ? "2" : "1";
            var scaled = string.Join(", ", SandPItemCatalog.CatastropheLossItems.Where((_, i) => entered[i] is not null));
            stepSource = "Step " + step + " of chart 6: the " + (occurrence ? "occurrence (OEP) losses increased by 30%" : "aggregate (AEP) losses") + " of " + scaled + (entered.Count(x => x is null) > 0 ? "; the other return periods " + (entered.Count(x => x is not null) > 1 ? "interpolated between" : "scaled from") + " them with the factors 1.0, 1.2, 1.4 and 1.65" : string.Empty);

            // The catastrophe premium: CatPremium as entered, or the annual average loss net of the industry expense ratio,
            // over the industry loss ratio.
            var industryLossRatio = SandPFactors.CatastropheIndustryLossRatio(_book);
            var industryExpense = SandPFactors.CatastropheIndustryExpenseRatio(_book);
            // The value deducted from the losses is catPremium, while the value returned and taken
            // out of the premium exposure is premium, grossed up for expenses. Example: with an
            // expense ratio of 0.25, a CatPremium of 75 gives a premium of 100. With an annual
            // average loss of 60 and a loss ratio of 0.6, the premium is 100 and catPremium 75.
            if (premiumItem is { } entryPremium)
            {
                catPremium = Math.Max(0, entryPremium);
                premium = industryExpense < 1 ? catPremium / (1 - industryExpense) : catPremium;
                stepSource += $", less the catastrophe premium of {catPremium:N0} (CatPremium)";
            }
            else if (average is { } entered200)
            {
                catPremium = (1 - industryExpense) * Math.Max(0, entered200) / industryLossRatio;
                premium = Math.Max(0, entered200) / industryLossRatio;
                stepSource += $", less the catastrophe premium of {catPremium:N0}: (1 − {SandPFactors.Percent(industryExpense)}) × the annual average loss {entered200:N0} / {SandPFactors.Percent(industryLossRatio)}";
            }
            else
            {
                stepSource += "; no catastrophe premium is deducted (enter CatAnnualAverageLoss or CatPremium)";
            }

            exposureSource = "S&P tab, " + scaled;
        }
        else
        {
            // Step 3: the 1-in-200 loss estimated from the net written premiums.
            var totalPremium = volumes.Sum(x => Math.Max(0, x.NetPremium));
            // With no positive premium, step 3 returns 0 without adding a catastrophe row or
            // setting the step fields.
            if (totalPremium <= 0)
            {
                return 0;
            }

            var propertyPremium = volumes.Where(x => x.PremiumLine.Category == "Property").Sum(x => Math.Max(0, x.NetPremium));
            var (shareProperty, shareTotal) = SandPFactors.CatastropheStep3Shares(_book);
            // The 1-in-200 loss is the larger of the two premium-based estimates. It is then
            // spread over the four levels by the scaling factors, and catPremium stays 0 in step
            // 3.
            var l200 = Math.Max(shareProperty * propertyPremium, shareTotal * totalPremium);
            losses = [.. scaling.Select(f => f * l200)];
            step = "3";
            stepSource = $"Step 3 of chart 6: the 1-in-200 loss is the higher of {SandPFactors.Percent(shareProperty)} of the property net written premiums ({propertyPremium:N0}) and {SandPFactors.Percent(shareTotal)} of all of them ({totalPremium:N0}), scaled by 1.0, 1.2, 1.4 and 1.65; the catastrophe premium is implicit";
            exposureSource = "Non-life net written premiums";
            Issue("Information", "Natural catastrophe", "CatLoss200", "No catastrophe loss is entered: step 3 of chart 6 estimates the 1-in-200 loss at " + l200.ToString("N0") + " from the premiums. Enter the net aggregate losses of the catastrophe models (CatLoss200 to CatLoss500), or 0 where the risk is immaterial.");
        }

        S.CatastropheStep = step;
        S.CatastropheStepSource = stepSource;
        // Each level's loss less the catastrophe premium, floored at zero.
        var netLosses = losses.Select(x => Math.Max(0, x - catPremium)).ToArray();
        AddInsurance(new SandPInsuranceResult
        {
            Category = "Natural catastrophe risk",
            Risk = "Natural catastrophe losses",
            Id = "NaturalCatastrophe",
            Name = "Net aggregate natural catastrophe losses",
            Exposure = losses[3],
            ExposureSource = exposureSource,
            Requirement = SandPAmounts.From(netLosses),
            Basis = "Chart 6, step " + step + ": 1 in 500, 333, 250 and 200 years",
            Note = stepSource,
        });

        // The reinsurers' share of the stressed catastrophe losses, entered at 99.5% and taken at the other levels in
        // proportion to the losses, charged at Table 10's factors.
        if (Item("CatReinsurersShare") is { } share && share > 0)
        {
            // Example: an entered share of 50 with losses of 200 at 99.5% and 330 at 99.99% gives
            // recoveries of 50 and 82.5. When the 99.5% loss is zero, the entered share is used at
            // every level.
            var recovered = losses.Select(x => losses[3] > 0 ? share * x / losses[3] : share).ToArray();
            var factors = SandPFactors.ContingentReinsuranceCharges(_book);
            AddInsurance(new SandPInsuranceResult
            {
                Category = "Natural catastrophe risk",
                Risk = "Reinsurance recoveries (contingent credit risk)",
                Id = "CatReinsurersShare",
                Name = "Reinsurers' share of the stressed catastrophe losses",
                Exposure = share,
                ExposureSource = "S&P tab, CatReinsurersShare (at 99.5%)",
                Requirement = SandPAmounts.From(recovered.Select((x, l) => x * factors[l]).ToArray()),
                Basis = SandPFactors.Table(10),
                Note = "The recoveries at the other levels in proportion to the losses (model assumption).",
            });
        }

        // Returns 0 when neither CatPremium nor CatAnnualAverageLoss was entered, so no premium is
        // taken out of the exposures.
        return premium;
    }
}
