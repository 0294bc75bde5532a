/*
 * Builds the audit explanations for the ICS calculation, one section per audit row, using a shared
 * `ExplanationBuilder`. The row types are the property-group concentration charge, non-default
 * spread repricing, external rating mapping and insurance calculation rows. Each section-building
 * method first works out a cache key from the row's position in the results package, so a repeated
 * request for the same row reuses the built section. Non-default spread rows are handed to the
 * owning line item's explanation when one can be found. Insurance rows pass through several
 * lookups keyed on the row's area text: area wording, regulation reference, per-property labels
 * and per-property sources.
 */
using MimeNo.Models;
using MimeNo.Engine;
using MimeNo.Engine.Ics;

namespace MimeNo.Engine.Explanations;

public sealed partial class IcsExplainer : IItemExplainer, ICellExplainer
{
    // ------------------------------------------------------------ concentration

    private static void AddPropertyGroupCharge(ExplanationBuilder b, IcsConcentrationPropertyResult? group)
    {
        // With no concentration result there is nothing to derive, so a single blank charge item
        // is emitted and the threshold and excess items are left out entirely.
        if (group == null)
        {
            Blank(b, "ics.conc.groupcharge", "Property group concentration charge",
                "The property group has no concentration result.", null, ExplanationFormat.Amount,
                Regulation.Ics.ConcentrationRealEstate);
            return;
        }
        // Korea K-ICS results are recognised only by their note text starting with that basis name
        // (ordinal, case-sensitive), so the note wording decides which branch explains the result.
        if (group.Note.StartsWith(IcsBasis.KoreaKics.Name, StringComparison.Ordinal))
        {
            // The K-ICS threshold is 6% of investment assets, against 3% on the default path
            // below.
            b.Input("ics.conc.threshold", "Threshold: 6% of the investment assets", group.ThresholdAmount,
                ExplanationFormat.Amount,
                "Korea K-ICS: 6% × TotalNetInvestmentAssets",
                Regulation.Ics.ConcentrationRealEstate);
            // Formula placeholders line up with the key array by position: {0} is the group
            // exposure item and {1} the threshold, so reordering the array changes the shown
            // formula.
            Derive(b, "ics.conc.excess", "Group exposure above the threshold", group.ExcessExposure,
                "MAX(0,{0}-{1})", new[] { "ics.conc.group", "ics.conc.threshold" }, ExplanationFormat.Amount,
                "Group exposure − threshold, not below zero",
                "Excess exposure from the concentration calculation", Regulation.Ics.ConcentrationRealEstate);
            // Under the all-property test the charge is allocated from a whole-portfolio figure
            // rather than computed from this group's excess, so it is shown as an input with the
            // note instead of a derivation.
            if (group.Note.Contains("all-property test applies", StringComparison.Ordinal))
            {
                b.Input("ics.conc.groupcharge", "Property group concentration charge", group.Charge,
                    ExplanationFormat.Amount,
                    "Korea K-ICS all-property test (20% of all property above 25% of the investment assets), allocated by exposure",
                    Regulation.Ics.ConcentrationRealEstate, note: Plain(group.Note));
            }
            else
            {
                // K-ICS charge at 20% of the excess, for example exposure 100 and threshold 60
                // give excess 40 and charge 8.
                Derive(b, "ics.conc.groupcharge", "Property group concentration charge", group.Charge,
                    "0.2*{0}", new[] { "ics.conc.excess" }, ExplanationFormat.Amount,
                    "20% × excess", "Group charge from the concentration calculation",
                    Regulation.Ics.ConcentrationRealEstate);
            }
            // Stops here so the default ICS threshold and 25% charge below are not added on top of
            // the K-ICS items.
            return;
        }
        // Default ICS path: threshold is 3% of total net investment assets.
        b.Input("ics.conc.threshold", "Threshold: 3% of total net investment assets", group.ThresholdAmount,
            ExplanationFormat.Amount,
            "ICS concentration settings: 3% × TotalNetInvestmentAssets",
            Regulation.Ics.ConcentrationRealEstate);
        // Same excess derivation as the K-ICS branch, MAX(0, exposure − threshold), so a group
        // under its threshold shows zero excess and zero charge.
        Derive(b, "ics.conc.excess", "Group exposure above the threshold", group.ExcessExposure,
            "MAX(0,{0}-{1})", new[] { "ics.conc.group", "ics.conc.threshold" }, ExplanationFormat.Amount,
            "Group exposure − threshold, not below zero",
            "Excess exposure from the concentration calculation", Regulation.Ics.ConcentrationRealEstate);
        // Default charge is 25% of the excess, for example exposure 100 and threshold 60 give
        // excess 40 and charge 10.
        Derive(b, "ics.conc.groupcharge", "Property group concentration charge", group.Charge,
            "0.25*{0}", new[] { "ics.conc.excess" }, ExplanationFormat.Amount,
            "25% × excess", "Group charge from the concentration calculation",
            Regulation.Ics.ConcentrationRealEstate);
    }

    // ------------------------------------------------------------ simplified look-through

    private static ExplanationTable LookThroughTable(IcsAssetChargeResult row) => new()
    {
        Title = "Owned underlying holdings",
        Columns = new[]
        {
            new ExplanationTableColumn("Holding", ExplanationFormat.Text),
            new ExplanationTableColumn("Currency", ExplanationFormat.Text),
            new ExplanationTableColumn("Weight", ExplanationFormat.Percent),
            new ExplanationTableColumn("Owned exposure", ExplanationFormat.Amount),
            new ExplanationTableColumn("Signed level-up loss", ExplanationFormat.Amount),
            new ExplanationTableColumn("Signed level-down loss", ExplanationFormat.Amount),
            new ExplanationTableColumn("Equity level loss", ExplanationFormat.Amount),
            new ExplanationTableColumn("Real estate loss", ExplanationFormat.Amount),
            new ExplanationTableColumn("Credit exposure", ExplanationFormat.Amount),
            new ExplanationTableColumn("Credit factor", ExplanationFormat.Percent),
            new ExplanationTableColumn("Credit charge", ExplanationFormat.Amount),
            new ExplanationTableColumn("Concentration allocation", ExplanationFormat.Amount)
        },
        Rows = row.LookThroughCharges.Take(200).Select(x => (IReadOnlyList<object?>)new object?[]
        {
            string.IsNullOrWhiteSpace(x.UnderlyingName) ? x.UnderlyingAssetId : x.UnderlyingName,
            x.Currency, x.Weight, x.Exposure,
            x.InterestAvailable ? x.InterestUpSignedLoss : null,
            x.InterestAvailable ? x.InterestDownSignedLoss : null,
            x.EquityLevelCharge, x.RealEstateCharge, x.CreditExposure, x.CreditFactor,
            x.CreditCharge, x.ConcentrationAllocation
        }).ToList(),
        Note = "Owned exposure = fund base value × holding weight; each underlying risk is scaled "
               + "by owned exposure ÷ the underlying's base value."
    };

    /// <summary>
    /// Finds the asset, liability or derivative that owns this audit row, matching both the item id
    /// and the very same row object. When a match exists and the registry can explain that item,
    /// its full item section is returned instead. Otherwise a standalone section is built and
    /// cached under the row's position in the package's NDSR audit list, and marked partial when
    /// the display mask reports the row incomplete.
    /// </summary>
    private static MimeNo.Models.ExplanationSection NdsrAuditSection(MimeNo.Models.IcsNdsrAuditRow row, ExplanationContext context)
    {
        MimeNo.Models.IcsCalculationPackage p = context.Results.InsuranceCapitalStandard;
        MimeNo.Models.LineItemKind kind;
        object? parent;
        switch (row.ItemType)
        {
            // The reference check guards against another item that shares the same id but carries
            // a different audit row.
            case "Asset":
                (kind, parent) = (MimeNo.Models.LineItemKind.Asset,
                    p.Assets.FirstOrDefault(x => Same(x.AssetId, row.ItemId) && ReferenceEquals(x.NdsrAudit, row)));
                break;
            case "Liability":
                (kind, parent) = (MimeNo.Models.LineItemKind.Liability,
                    p.Liabilities.FirstOrDefault(x => Same(x.LiabilityId, row.ItemId) && ReferenceEquals(x.NdsrAudit, row)));
                break;
            case "Derivative":
                (kind, parent) = (MimeNo.Models.LineItemKind.Derivative,
                    p.Derivatives.FirstOrDefault(x => Same(x.DerivativeId, row.ItemId) && ReferenceEquals(x.NdsrAudit, row)));
                break;
            // An unrecognised item type gets no parent, so the registry lookup is skipped and the
            // standalone section is built.
            default:
                (kind, parent) = (MimeNo.Models.LineItemKind.Asset, null);
                break;
        }
        if (parent != null)
        {
            // The registry may return null for the parent item; the code then falls through to the
            // standalone section rather than failing.
            MimeNo.Models.ExplanationSection? section = ExplanationRegistry.ExplainItemSection(Regime, kind, row.ItemId, context);
            if (section != null) return section;
        }
        // A row not found in the package list gives index −1, which becomes a null cache key
        // instead of a made-up one.
        int index = IndexOf(p.NdsrAudit, row);
        return Cached(context, index < 0 ? null : "ndsr|" + index.ToString(Invariant), () =>
        {
            ExplanationBuilder b = NewBuilder(context);
            // Any item type other than Liability or Derivative is explained as an asset, which
            // matches the kind chosen in the default case above.
            NdsrItem item = row.ItemType == "Liability"
                ? NdsrItem.Liability
                : row.ItemType == "Derivative" ? NdsrItem.Derivative : NdsrItem.Asset;
            AddNdsrGroup(b, row, item, row, context);
            b.Headline("ics.ndsr.charge");
            b.Summary("Non-default spread repricing of " + (string.IsNullOrWhiteSpace(row.Name) ? row.ItemId : row.Name) + ".");
            return b.Build(IcsDisplayMask.NdsrComplete(row) ? null : MimeNo.Models.ExplanationStatus.Partial);
        });
    }

    /// <summary>
    /// Locates the assessment by scanning every asset's rating assessments in order and stops at
    /// the first asset that holds this exact row object. The key is "rating|asset index|assessment
    /// index", or null when no asset holds it. The cached builder then lays out agency, route,
    /// default-rate statistics, band and the mapped category.
    /// </summary>
    private static ExplanationSection RatingAuditSection(IcsRatingAuditRow row, ExplanationContext context)
    {
        IcsCalculationPackage p = context.Results.InsuranceCapitalStandard;
        string? section = null;
        // The section == null test ends the scan after the first match, so a row shared by two
        // assets is keyed under the earlier one.
        for (int a = 0; a < p.Assets.Count && section == null; a++)
        {
            int i = IndexOf(p.Assets[a].RatingResolution.Assessments, row);
            if (i >= 0) section = "rating|" + a.ToString(Invariant) + "|" + i.ToString(Invariant);
        }
        return Cached(context, section, () =>
        {
            ExplanationBuilder b = NewBuilder(context);
            b.Group("Rating mapping", "How one external assessment maps to an ICS rating category.");
            // Each part is trimmed and the joined text trimmed again, so an empty agency and
            // rating "A" shows as "A" with no leading space.
            b.Text("ics.rating.agency", "Agency and rating",
                (row.Agency.Trim() + " " + row.Rating.Trim()).Trim(),
                string.IsNullOrWhiteSpace(row.EvidenceSource) ? "Assets tab: external ratings"
                    : "Assets tab: external ratings; " + row.EvidenceSource.Trim(),
                Regulation.Ics.Rating);
            b.Text("ics.rating.route", "Mapping route", Plain(row.MappingMethod), reference: Regulation.Ics.Rating);
            // A default rate is present only for assessments mapped through default statistics;
            // its absence means the symbol-based Table 1 route was used, so the item is left blank
            // with that reason.
            if (row.AverageThreeYearCdr.HasValue)
            {
                b.Input("ics.rating.cdr", "Average three-year cumulative default rate", row.AverageThreeYearCdr,
                    ExplanationFormat.Percent,
                    "Supplied agency statistic (Assets tab: ICS rating / CDR inputs); an average of published rates, not calculated here",
                    Regulation.Ics.Rating, cells: new[] { "AverageThreeYearCdr" });
            }
            else
            {
                Blank(b, "ics.rating.cdr", "Average three-year cumulative default rate",
                    "Not used: this assessment is mapped from the agency's rating symbol (Table 1).",
                    new[] { "AverageThreeYearCdr" }, ExplanationFormat.Percent, Regulation.Ics.Rating);
            }
            // History years follow the same rule as the default rate: supplied values are shown as
            // inputs, and a missing value marks the symbol-based route.
            if (row.PublishedHistoryYears.HasValue)
            {
                b.Input("ics.rating.years", "Years of published default history", row.PublishedHistoryYears,
                    ExplanationFormat.Years,
                    "Supplied agency statistic; at least seven years are required for the Table 32 mapping",
                    Regulation.Ics.Rating, cells: new[] { "PublishedHistoryYears" });
            }
            else
            {
                Blank(b, "ics.rating.years", "Years of published default history",
                    "Not used: this assessment is mapped from the agency's rating symbol (Table 1).",
                    new[] { "PublishedHistoryYears" }, ExplanationFormat.Years, Regulation.Ics.Rating);
            }
            // The band shows an em dash when no band was recorded, and the Table 32 column is
            // added to the source only when a history band exists.
            b.Text("ics.rating.band", "Default-rate band",
                string.IsNullOrWhiteSpace(row.CdrBand) ? "—" : Plain(row.CdrBand),
                string.IsNullOrWhiteSpace(row.HistoryBand) ? string.Empty : "Table 32 column: " + Plain(row.HistoryBand),
                Regulation.Ics.Rating);
            // The source text records whether this assessment entered the candidate set and, when
            // present, its selection role, so a reader can see why it did or did not decide the
            // final rating.
            b.Text("ics.rating.rc", "Mapped ICS rating category",
                row.MappedCategoryDisplay,
                (row.IncludedInSelection ? "Included in the candidate set" : "Not included in the candidate set")
                    + (string.IsNullOrWhiteSpace(row.SelectionRole) ? string.Empty : "; " + Plain(row.SelectionRole)),
                Regulation.Ics.Rating, note: Brief(row.Note));
            b.Headline("ics.rating.rc");
            // Falls back to "an agency" so the summary still reads as a sentence when the agency
            // is blank.
            b.Summary($"External assessment by {(string.IsNullOrWhiteSpace(row.Agency) ? "an agency" : row.Agency.Trim())} mapped to {row.MappedCategoryDisplay}.");
            return b.Build();
        });
    }

    /// <summary>
    /// Caches the insurance audit section under the row's position in the package's insurance audit
    /// list. A row not in the list gets a null key.
    /// </summary>
    private static MimeNo.Models.ExplanationSection InsuranceAuditSection(MimeNo.Models.IcsInsuranceAuditRow row, ExplanationContext context)
    {
        int index = IndexOf(context.Results.InsuranceCapitalStandard.InsuranceAudit, row);
        return Cached(context, index < 0 ? null : "insurance|" + index.ToString(Invariant), () =>
        {
            return BuildInsuranceAudit(row, context);
        });
    }

    /// <summary>
    /// Picks the regulation reference by case-insensitive prefix of the untrimmed area text, for
    /// example "Life scenarios" gives Life, "Contingent Credit" gives insurance recoveries and
    /// "Market bases" gives Market. Null or unmatched areas fall back to the PCR reference.
    /// </summary>
    private static RegulationReference InsuranceReference(string? area)
    {
        string key = area ?? string.Empty;
        if (key.StartsWith("Life", StringComparison.OrdinalIgnoreCase)) return Regulation.Ics.Life;
        if (key.StartsWith("NonLife", StringComparison.OrdinalIgnoreCase)) return Regulation.Ics.NonLife;
        if (key.StartsWith("Catastrophe", StringComparison.OrdinalIgnoreCase) || key.StartsWith("Surety", StringComparison.OrdinalIgnoreCase)) return Regulation.Ics.Catastrophe;
        if (key.StartsWith("Market", StringComparison.OrdinalIgnoreCase)) return Regulation.Ics.Market;
        if (key.StartsWith("Management", StringComparison.OrdinalIgnoreCase)) return Regulation.Ics.ManagementActions;
        if (key.StartsWith("Contingent", StringComparison.OrdinalIgnoreCase) || key.StartsWith("Recoverable", StringComparison.OrdinalIgnoreCase)) return Regulation.Ics.InsuranceRecoveries;
        if (key.StartsWith("Insurance transfers", StringComparison.OrdinalIgnoreCase)) return Regulation.Ics.InsuranceTransfers;
        return Regulation.Ics.Pcr;
    }

    /// <summary>
    /// Turns the internal NonLife area names into readable wording. Every other area is trimmed and
    /// passed through Plain.
    /// </summary>
    private static string AreaWords(string? area)
    {
        string key = (area ?? string.Empty).Trim();
        return key switch
        {
            "NonLife" => "Non-life",
            "NonLife inputs" => "Non-life inputs",
            "NonLife segments" => "Non-life segments",
            "NonLife categories" => "Non-life categories",
            "NonLife regions" => "Non-life regions",
            _ => Plain(key)
        };
    }

    /// <summary>
    /// Builds one insurance audit row. The method and source line comes first. A row that is not
    /// complete gets every input and result blanked with the status reason and is returned as
    /// partial. A complete row shows each input, then each result, with three area-specific result
    /// derivations; all other results are plain inputs.
    /// </summary>
    private static MimeNo.Models.ExplanationSection BuildInsuranceAudit(MimeNo.Models.IcsInsuranceAuditRow row, ExplanationContext context)
    {
        ExplanationBuilder b = NewBuilder(context);
        string area = AreaWords(row.Area);
        MimeNo.Models.RegulationReference reference = InsuranceReference(row.Area);
        // With no component the group title is just the area wording, and otherwise "Area:
        // Component".
        string group = string.IsNullOrWhiteSpace(row.Component) ? area : area + ": " + Plain(row.Component);
        b.Group(group, "One row of the ICS insurance calculation audit (amounts in the reporting currency).");
        // Empty source parts are filtered out before joining, so a missing scenario or record id
        // leaves no stray "; " separator.
        b.Text("ics.insaudit.method", "Method", MethodWords(row.Method),
            string.Join("; ", new[] { Plain(row.Source),
                string.IsNullOrWhiteSpace(row.Scenario) ? string.Empty : "scenario " + Plain(row.Scenario),
                string.IsNullOrWhiteSpace(row.RecordId) ? string.Empty : "record " + row.RecordId.Trim() }
                .Where(x => x.Length > 0)),
            reference);
        // Any status other than Complete stops here, after blanking every input and result key, so
        // no partially calculated amount is shown.
        if (row.Status != MimeNo.Models.IcsCalculationStatus.Complete)
        {
            string reason = Reason("Not shown: this audit row is " + StatusWords(row.Status) + ".", row.Note);
            // Keys containing "Factor" use percent format, and all other keys use amount format,
            // mirroring the complete path below.
            foreach ((string key, string title) in InsuranceInputs.Concat(InsuranceResults))
            {
                string tag = key;
                string label = title;
                Blank(b, "ics.insaudit." + tag.ToLowerInvariant(), label, reason, new[] { tag },
                    tag.Contains("Factor", StringComparison.Ordinal) ? ExplanationFormat.Percent : ExplanationFormat.Amount,
                    reference);
            }
            // The headline still points at the with-all-actions key, which is blank on this path.
            b.Headline("ics.insaudit.withallactions");
            b.Summary(group + ": not shown (" + StatusWords(row.Status) + ").");
            return b.Build(MimeNo.Models.ExplanationStatus.Partial);
        }
        // Inputs (blank when the row reports "Not used for this row").
        foreach ((string property, string label) in InsuranceInputs)
        {
            // A null value from the display mask means the row does not use this property, and the
            // key is then blanked rather than shown as zero.
            double? value = IcsDisplayMask.Value(row, property);
            string key = "ics.insaudit." + property.ToLowerInvariant();
            ExplanationFormat format = property.Contains("Factor", StringComparison.Ordinal)
                ? ExplanationFormat.Percent : ExplanationFormat.Amount;
            if (value == null)
            {
                Blank(b, key, InsuranceLabel(row, property, label), "Not used for this row.",
                    new[] { property }, format, reference);
            }
            else
            {
                b.Input(key, InsuranceLabel(row, property, label), value, format,
                    InsuranceSource(row, property), reference, cells: new[] { property });
            }
        }
        // Results. Premium + reserve rows combine the two charge lines;
        // no-action life rows show base - stressed; recovery rows show
        // exposure x factor.
        string area2 = (row.Area ?? string.Empty).Trim();
        // Results always use amount format, unlike inputs, where factor properties are
        // percentages.
        foreach ((string property, string label) in InsuranceResults)
        {
            double? value = IcsDisplayMask.Value(row, property);
            string key = "ics.insaudit." + property.ToLowerInvariant();
            // The area-specific title is worked out before the null check, so blank and filled
            // items carry the same label.
            string title = InsuranceLabel(row, property, label);
            if (value == null)
            {
                Blank(b, key, title, "Not used for this row.", new[] { property },
                    ExplanationFormat.Amount, reference);
                continue;
            }
            string source = InsuranceSource(row, property);
            // Only the two action results of non-life segment rows are derived from premium and
            // reserve charges; the other result properties on those rows fall through to plain
            // inputs.
            bool segment = area2 == "NonLife segments" && property is "WithoutActions" or "WithAllActions";
            if (segment)
            {
                // Rows whose method starts with "L2-174/175" (ordinal match) add the two charges.
                // The others combine them at 25% correlation, where 0.5 is 2 × 25%. For example,
                // premium 100 × 10% = 10 and reserve 200 × 5% = 10 give √(100 + 100 + 50) ≈ 15.81
                // combined, or 20 added.
                bool mortgageCredit = (row.Method ?? string.Empty).StartsWith("L2-174/175", StringComparison.Ordinal);
                Derive(b, key, title, value,
                    mortgageCredit ? "{1}*{0}+{3}*{2}" : "SQRT(({1}*{0})^2+({3}*{2})^2+0.5*({1}*{0})*({3}*{2}))",
                    new[] { "ics.insaudit.exposure", "ics.insaudit.factor",
                        "ics.insaudit.reserveexposure", "ics.insaudit.reservefactor" },
                    ExplanationFormat.Amount,
                    mortgageCredit
                        ? "Premium exposure × premium factor + reserve × reserve factor (no diversification for mortgage and credit insurance)"
                        : "Premium and reserve charges combined at 25% correlation: √(P² + R² + 2 × 25% × P × R)",
                    source, reference, cells: new[] { property });
            }
            else if (area2 == "Life scenarios" && property == "WithoutActions")
            {
                // Life scenario loss is base minus stressed net asset value, for example 500 − 470
                // = 30; a stressed value above the base gives a negative amount, a gain.
                Derive(b, key, title, value, "{0}-{1}",
                    new[] { "ics.insaudit.basevalue", "ics.insaudit.stressedvalue" },
                    ExplanationFormat.Amount, "Base net asset value − stressed net asset value (a negative amount is a gain)",
                    source, reference, cells: new[] { property });
            }
            else if (area2 == "Contingent Credit" && property == "WithAllActions")
            {
                // Contingent credit charge is the allocated recoverable times its factor, for
                // example 1,000 × 2% = 20.
                Derive(b, key, title, value, "{0}*{1}",
                    new[] { "ics.insaudit.exposure", "ics.insaudit.factor" },
                    ExplanationFormat.Amount, "Allocated recoverable × Table 23 factor",
                    source, reference, cells: new[] { property });
            }
            else
            {
                // Any other result is shown as supplied, with no derivation.
                b.Input(key, title, value, ExplanationFormat.Amount, source, reference,
                    cells: new[] { property });
            }
        }
        if (!string.IsNullOrWhiteSpace(row.Note)) b.Issue("Note: " + Brief(row.Note));
        b.Headline("ics.insaudit.withallactions");
        // When the method wording is empty, the replace turns a trailing ": ." into ".", so the
        // summary ends cleanly.
        b.Summary((group + ": " + MethodWords(row.Method) + ".").Replace(": .", ".", StringComparison.Ordinal));
        return b.Build();
    }

    /// <summary>
    /// Maps the two internal method names to wording and passes any other method through Plain
    /// after trimming.
    /// </summary>
    private static string MethodWords(string? method) => (method ?? string.Empty).Trim() switch
    {
        "NativeNoActions" => "the app's own results, without management actions",
        "ScenarioValues" => "supplied scenario values",
        var m => Plain(m)
    };

    /// <summary>
    /// Overrides the generic label for specific (trimmed area, property) pairs. Any pair not listed
    /// keeps the label supplied by the caller.
    /// </summary>
    private static string InsuranceLabel(MimeNo.Models.IcsInsuranceAuditRow row, string property, string label)
    {
        string area = (row.Area ?? string.Empty).Trim();
        return (area, property) switch
        {
            ("Management actions", "Exposure") => "Initial FDB liabilities (cap)",
            ("Management actions", "WithoutActions") => "Diversified risk before management actions",
            ("Management actions", "AfterNonFdbActions") => "Diversified risk after actions other than FDB",
            ("Management actions", "WithAllActions") => "Diversified risk after all actions, with cap add-back",
            ("Market bases", "BaseValue") => "Calculated sub-risk amount",
            ("Market bases", "WithoutActions") => "Sub-risk result without management actions",
            ("Market bases", "AfterNonFdbActions") => "Sub-risk result after actions other than FDB",
            ("Market bases", "WithAllActions") => "Sub-risk result after all management actions",
            ("NonLife segments", "Exposure") => "Premium exposure (larger of earned and to-be-earned)",
            ("NonLife segments", "Factor") => "Premium risk factor",
            ("NonLife segments", "ReserveExposure") => "Reserve exposure (net current estimate)",
            ("NonLife segments", "ReserveFactor") => "Reserve risk factor",
            ("Life scenarios", "Factor") => "Scenario stress",
            ("Life scenarios", "BaseValue") => "Base net asset value",
            ("Life scenarios", "StressedValue") => "Stressed net asset value",
            ("Contingent Credit", "Exposure") => "Allocated reinsurance recoverable",
            ("Contingent Credit", "Factor") => "Credit factor",
            _ => label
        };
    }

    /// <summary>
    /// Returns the source text for one property. The checks run from most to least specific, so
    /// within an area a property-specific text must be tested before the area's general text;
    /// moving a general check up would hide the specific one.
    /// </summary>
    private static string InsuranceSource(MimeNo.Models.IcsInsuranceAuditRow row, string property)
    {
        string area = (row.Area ?? string.Empty).Trim();
        if (area == "Management actions" && property == "Exposure")
            return "ICS insurance settings: InitialFdbLiabilities on the management actions row";
        if (area == "Management actions")
            return "Insurance, market and credit risk combined with the Table 34 correlations on this action basis";
        if (area == "Market bases" && property == "BaseValue")
            return "Market sub-risk calculated from the holdings";
        if (area == "Market bases")
            return "ICS market bases input: supplied full sub-risk result on this action basis";
        if (area == "NonLife segments" && property == "Exposure")
            return "ICS non-life exposures: larger of net earned and net to-be-earned premium, pooled by segment";
        if (area == "NonLife segments" && property == "ReserveExposure")
            return "ICS non-life exposures: net current estimate, pooled by segment";
        if (area == "NonLife segments")
            return "Table 14 factor for the segment";
        if (area == "Life scenarios" && property == "Factor")
            return "Tables 7 to 12 stress for the scenario";
        if (area == "Life scenarios")
            return "Life risk group revalued under the scenario (ICS life inputs)";
        if (area == "Contingent Credit" && property == "Exposure")
            return "Diversified recoverable allocated by the recovery profile";
        if (area == "Contingent Credit" && property == "Factor")
            return "Table 23 factor for the reinsurer's rating category and maturity";
        // The fallback names the row's own source when one is given.
        return string.IsNullOrWhiteSpace(row.Source) ? "ICS insurance calculation" : "ICS insurance calculation: " + Plain(row.Source);
    }
}
