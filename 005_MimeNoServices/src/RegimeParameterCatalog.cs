/*
 * Builds, by reflection over the run model and its input objects, the lists of parameter sections
 * that each capital regime offers for editing, and converts cell text to and from typed values.
 * ForPrefix and FromObject walk public properties: simple values become rows of a Settings
 * section, lists of complex rows become tables, and nested objects recurse up to a fixed depth.
 * The per-regime builders first create any missing input objects on the run. They then stack a
 * Settings block, an items table, a factor overrides table, read-only factor tables and column
 * tables, each with the choice lists its cells offer. For several regimes the factor tables are
 * filtered views that follow later changes to the source list. Humanize, TypeLabel, Format,
 * TryParseNumber and Parse supply titles, column labels and the text of cells.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// The editable parameter sections of a regime: a Settings section over an object's simple
/// writable properties and a table per list property. Everything is read by reflection, so a
/// property added to the model appears without anything changing here; known properties get a
/// plain English title, and the columns get the value lists they need.
/// </summary>
public static class RegimeParameterCatalog
{
    /// <summary>
    /// Deepest level FromObject still expands. The root is level 0, and a nested object is followed
    /// only while the current level is below this value, so objects at levels 0 through 3 can get
    /// sections. A chain of objects that refer back to one another therefore stops after four
    /// levels instead of recursing without end. ForPrefix starts FromObject at level 0 for each
    /// nested run property.
    /// </summary>
    private const int MaxDepth = 3;

    /// <summary>The Bermuda inputs of the run.</summary>
    public static IReadOnlyList<RegimeParameterSection> Bermuda(RunModel run)
    {
        // Selects every run property whose name begins with Bermuda, compared case-sensitively, so
        // a new property named that way is picked up with no change here. The one description
        // string is shared by all the sections this call returns.
        return ForPrefix(run, "Bermuda", "Bermuda inputs from the BMA tab of the workbook.");
    }

    /// <summary>The NAIC inputs of the run.</summary>
    public static IReadOnlyList<RegimeParameterSection> Naic(RunModel run)
    {
        // Same walk as Bermuda with the Naic prefix. A property such as NaicLineItems takes its
        // title from Titles, whatever its shape, instead of a humanized one.
        return ForPrefix(run, "Naic", "US NAIC inputs from the NAIC tab and the NAIC_ columns of the workbook.");
    }

    /// <summary>
    /// Sections for every property of <paramref name="run"/> whose name starts with
    /// <paramref name="prefix"/>: simple ones in one Settings table, the lists as tables.
    /// </summary>
    public static IReadOnlyList<RegimeParameterSection> ForPrefix(
        RunModel run, string prefix, string description)
    {
        // Only run is checked here. The prefix is used in an ordinal StartsWith and the
        // description is passed into every section as given.
        ArgumentNullException.ThrowIfNull(run);
        // Table and nested-object sections collect here in property order; the Settings section is
        // put in front of them once the loop is done.
        var sections = new List<RegimeParameterSection>();
        // Simple writable values of the run with this prefix, gathered into a single Settings
        // section instead of one section each.
        var settings = new List<RegimeSettingRow>();
        // Properties yields public, readable, non-indexed members in declaration order, so
        // sections follow the order of the model. The prefix test is ordinal, so a property
        // starting with bermuda in lower case would not match Bermuda.
        foreach (var property in Properties(typeof(RunModel))
            .Where(p => p.Name.StartsWith(prefix, StringComparison.Ordinal)))
        {
            // The value is read for every matching property, simple or not, because the list and
            // nested-object branches test the runtime value and not only the declared type. A null
            // value falls through every branch below and gives no section at all.
            var value = property.GetValue(run);
            // Titles wins when it holds the full property name; otherwise the prefix is cut off
            // and the rest humanized, so a property named BermudaNonLifeLines would be titled
            // Non-life lines.
            var title = TitleOf(property.Name, prefix);
            // Three-way choice. A simple type becomes a Settings row; a list whose element type is
            // complex becomes a table; any other non-null object that is neither a dictionary nor
            // a non-string sequence becomes its own block through FromObject. Dictionaries, lists
            // of simple values and non-generic lists match no branch and are left out.
            if (IsSimple(property.PropertyType))
            {
                // A simple property without a public setter gets no row and, since this branch
                // ends the else-if chain for simple types, no section either; a getter alone is
                // not enough to make a cell editable.
                if (property.SetMethod?.IsPublic == true)
                {
                    // The row is given the run itself and the PropertyInfo rather than the value.
                    // The empty string stands where FromObject passes the section title, and no
                    // choice list is passed, so these Settings rows carry no value lists.
                    settings.Add(new RegimeSettingRow(run, property, "", null, ""));
                }
            }
            else if (value is IList list
                && ElementType(property.PropertyType) is { } rowType && !IsSimple(rowType))
            {
                // The table is editable but, with canAddRows false, of fixed length, unlike the
                // regime column tables further down, which pass true. The list object from the run
                // is handed over, no copy is made here, and the element type supplies the columns.
                sections.Add(Table(title, description, list, rowType,
                    editable: true, canAddRows: false));
            }
            else if (value is not null and not IDictionary
                && value is not (IEnumerable and not string))
            {
                // A single nested object is a block of its own.
                sections.AddRange(FromObject(title, description, value));
            }
        }

        // When no prefixed property is simple and writable, no empty Settings section is created.
        if (settings.Count > 0)
        {
            // Inserted at index 0 so Settings leads even though the table and block sections were
            // collected first. Its row type is RegimeSettingRow, so its columns come from the row
            // class rather than from the run; it is editable and takes no added rows.
            sections.Insert(0, new RegimeParameterSection(
                "Settings", description, settings, typeof(RegimeSettingRow),
                RegimeParameterSectionKind.Settings, true, false));
        }

        // An empty list comes back when the prefix matches nothing, or only null, dictionary or
        // simple-list values.
        return sections;
    }

    /// <summary>
    /// Sections for any object—public writable properties at scalar, list and nested levels.
    /// Add a property and a column appears.
    /// </summary>
    public static IReadOnlyList<RegimeParameterSection> FromObject(
        string title, string description, object root, int depth = 0,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? settingChoices = null)
    {
        // A null root throws at once. The recursive call below only passes non-null values, so
        // this fires only for a null handed in from outside.
        ArgumentNullException.ThrowIfNull(root);
        var sections = new List<RegimeParameterSection>();
        // Listed once and reused by both passes below, so Settings rows and sub-sections see the
        // same property order.
        var properties = Properties(root.GetType()).ToList();

        var settings = new List<RegimeSettingRow>();
        // First pass: simple properties with a public setter become rows; read-only simple
        // properties are dropped. An object's own Settings section, when it has rows, comes before
        // its sub-sections.
        foreach (var p in properties.Where(p =>
            IsSimple(p.PropertyType) && p.SetMethod?.IsPublic == true))
        {
            // choices stays null when no map is given or the map has no entry for this property
            // name. The lookup uses the map's own comparer, so the key must be spelled as the map
            // was built, e.g. MainRegion in Licat.
            IReadOnlyList<string>? choices = null;
            settingChoices?.TryGetValue(p.Name, out choices);
            // Unlike ForPrefix, the section title is passed to each row, so rows of a nested block
            // receive titles such as Settings — x.
            settings.Add(new RegimeSettingRow(root, p, title, choices, ""));
        }
        if (settings.Count > 0)
        {
            // The first section of an object uses the caller's title as it stands; nested blocks
            // below get the longer title — property form.
            sections.Add(new RegimeParameterSection(title, description, settings,
                typeof(RegimeSettingRow), RegimeParameterSectionKind.Settings, true, false));
        }

        // Second pass over the complex properties, whatever their setter, so a read-only list
        // still gets an editable table of its rows.
        foreach (var property in properties.Where(p => !IsSimple(p.PropertyType)))
        {
            var value = property.GetValue(root);
            // Example: title Settings and property NonLifeLines split into Non, Life and Lines,
            // all lowered because lowerFirst is true, then non life becomes non-life, giving
            // Settings — non-life lines.
            var sub = title + " — " + Humanize(property.Name, lowerFirst: true);
            // Same list rule as ForPrefix: only lists whose element type is complex become tables.
            // Lists are tabled at every level, the deepest included, because this branch does not
            // look at MaxDepth.
            if (value is IList list && ElementType(property.PropertyType) is { } rowType
                && !IsSimple(rowType))
            {
                // Nested tables are also editable and of fixed length, and share the root's
                // description.
                sections.Add(Table(sub, description, list, rowType,
                    editable: true, canAddRows: false));
            }
            else if (depth < MaxDepth && value is not null and not IDictionary
                && value is not IEnumerable)
            {
                // Recurses one level deeper without the setting choice map, so choices apply only
                // to the root object's Settings rows. Strings cannot reach this branch since they
                // count as simple; dictionaries and every other sequence are skipped, as are null
                // values and any object once the level reaches MaxDepth.
                sections.AddRange(FromObject(sub, description, value, depth + 1));
            }
        }

        // Sections come out depth first: an object's Settings, then each complex property in turn,
        // each nested block complete before the next property starts.
        return sections;
    }

    /// <summary>A table of an arbitrary list, with its columns reflected from the row type.</summary>
    public static RegimeParameterSection Table(
        string title, string description, IList rows, Type rowType,
        bool editable = true, bool canAddRows = false,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? choices = null)
    {
        // Choices defaults to an empty map, so readers of a section never meet null. Editable and
        // canAddRows pass straight through, and the kind is always Table, unlike the Settings
        // sections built in ForPrefix and FromObject.
        return new RegimeParameterSection(title, description, rows, rowType,
            RegimeParameterSectionKind.Table, editable, canAddRows)
        {
            Choices = choices ?? new Dictionary<string, IReadOnlyList<string>>(),
        };
    }

    /// <summary>
    /// Sections of the LICAT tab: its settings, capital items, regions, factor overrides,
    /// the factors used and the LICAT_ columns of the assets, liabilities and trades.
    /// </summary>
    public static IReadOnlyList<RegimeParameterSection> Licat(
        RunModel run, CanadaParameterLists lists, IList factorsUsed)
    {
        // run must not be null; the run's LICAT inputs are read and, if missing, created below.
        ArgumentNullException.ThrowIfNull(run);
        // Missing LICAT inputs are created on the run itself, so building the sections changes a
        // run that had none. FromObject would throw on a null Settings object, which the next line
        // rules out.
        run.Licat ??= new LicatInputs();
        run.Licat.Settings ??= new LicatSettingsInput();
        // Built once and shared by the Assets Rating and Trades CounterpartyRating columns: the
        // rating rows followed by Unrated, with no blank entry first.
        var ratings = RatingChoices();
        // The same region list serves the Regions table and the Assets and Liabilities Region
        // columns as it is; only MainRegion gets a copy with a blank in front.
        IReadOnlyList<string> regions = CanadaItemCatalog.Regions;
        // Settings sections come first; the collection initializer then appends the remaining
        // tables in the order written. MainRegion's list is the blank plus every region, so with
        // three regions it offers four choices and the setting can be left empty.
        return new List<RegimeParameterSection>(FromObject(
            "Settings",
            "Settings of the LICAT tab of the workbook. The switch is on the Overview.",
            run.Licat.Settings,
            settingChoices: new Dictionary<string, IReadOnlyList<string>>
            {
                ["MainRegion"] = new[] { string.Empty }.Concat(regions).ToArray(),
            }))
        {
            // One row per definition in the LICAT catalog, each built from its definition and the
            // run's Items dictionary. This table keeps the default title Capital items, while the
            // later regimes pass Items.
            CapitalItems(CanadaItemCatalog.Licat, run.Licat.Items,
                "Capital Items section of the LICAT tab of the workbook: capital, deductions, "
                + "credits and operational-risk volumes. A blank value takes the default in "
                + "Blank means."),
            Table("Regions",
                "Regions section of the LICAT tab of the workbook: a row replaces the "
                + "built-in parameters of that region; blank cells keep them.",
                lists.Regions, typeof(LicatRegionInput),
                true, true, new Dictionary<string, IReadOnlyList<string>>
                {
                    ["Region"] = regions,
                }),
            Table("Factor overrides",
                "Factor Overrides section of the LICAT tab of the workbook: a row replaces "
                + "one built-in LICAT factor. The keys are listed under Factors used.",
                lists.FactorOverrides, typeof(CanadaFactorOverrideInput),
                true, true, new Dictionary<string, IReadOnlyList<string>>
                {
                    ["FactorKey"] = FactorKeys(factorsUsed),
                }),
            Table("Factors used",
                "Every factor the last LICAT calculation used: the value applied, the built-in "
                + "value and the LICAT paragraph. Change one with a factor override.",
                factorsUsed, typeof(CanadaFactorUsed), editable: false),
            Table("LICAT_ columns — Assets",
                "The LICAT_ columns of the Assets tab. A blank cell takes the default of the "
                + "column guide.",
                lists.Assets, typeof(CanadaAssetLineInput),
                true, true, new Dictionary<string, IReadOnlyList<string>>
                {
                    ["Category"] = CanadaItemCatalog.LicatAssetCategories,
                    ["Rating"] = ratings,
                    ["Region"] = regions,
                }),
            Table("LICAT_ columns — Liabilities",
                "The LICAT_ columns of the Liabilities tab.",
                lists.Liabilities, typeof(LicatLiabilityLineInput),
                true, true, new Dictionary<string, IReadOnlyList<string>>
                {
                    ["Product"] = CanadaItemCatalog.LicatProducts,
                    ["Region"] = regions,
                }),
            Table("LICAT_ columns — Trades",
                "The LICAT_ columns of the derivatives and financing trades (the Derivative "
                + "details and Securities financing details tables on Assets).",
                lists.Trades, typeof(CanadaTradeLineInput),
                true, true, new Dictionary<string, IReadOnlyList<string>>
                {
                    ["CounterpartyRating"] = ratings,
                }),
        };
    }

    /// <summary>Sections of the MCT tab.</summary>
    public static IReadOnlyList<RegimeParameterSection> Mct(
        RunModel run, CanadaParameterLists lists, IList factorsUsed)
    {
        // run must not be null. The MCT sections have the same shape as LICAT without a Regions
        // table, and without a choice map for Settings, so its Settings rows get no value lists.
        ArgumentNullException.ThrowIfNull(run);
        // Created on demand on the run, as for LICAT, so FromObject receives a non-null Settings
        // object.
        run.Mct ??= new MctInputs();
        run.Mct.Settings ??= new MctSettingsInput();
        // A fresh rating list, used for the Assets Rating column and the Trades CounterpartyRating
        // column.
        var ratings = RatingChoices();
        // Settings, then Capital items, Factor overrides, Factors used and the three MCT_ column
        // tables in that order. The Liabilities Class column gets the class list without a blank,
        // as it is passed on unchanged.
        return new List<RegimeParameterSection>(FromObject(
            "Settings",
            "Settings of the MCT tab of the workbook. The switch is on the Overview.",
            run.Mct.Settings))
        {
            CapitalItems(CanadaItemCatalog.Mct, run.Mct.Items,
                "Capital Items section of the MCT tab of the workbook: capital, deductions, "
                + "earthquake and nuclear inputs, unregistered reinsurance and premium volumes. "
                + "A blank value takes the default in Blank means."),
            Table("Factor overrides",
                "Factor Overrides section of the MCT tab of the workbook: a row replaces "
                + "one built-in MCT factor. The keys are listed under Factors used.",
                lists.FactorOverrides, typeof(CanadaFactorOverrideInput),
                true, true, new Dictionary<string, IReadOnlyList<string>>
                {
                    ["FactorKey"] = FactorKeys(factorsUsed),
                }),
            Table("Factors used",
                "Every factor the last MCT calculation used: the value applied, the built-in "
                + "value and the MCT paragraph. Change one with a factor override.",
                factorsUsed, typeof(CanadaFactorUsed), editable: false),
            Table("MCT_ columns — Assets",
                "The MCT_ columns of the Assets tab. A blank cell takes the default of the "
                + "column guide.",
                lists.Assets, typeof(CanadaAssetLineInput),
                true, true, new Dictionary<string, IReadOnlyList<string>>
                {
                    ["Category"] = CanadaItemCatalog.MctAssetCategories,
                    ["Rating"] = ratings,
                }),
            Table("MCT_ columns — Liabilities",
                "The MCT_ columns of the Liabilities tab: class of insurance, net incurred "
                + "claims, net unexpired coverage and premiums of the last 12 months.",
                lists.Liabilities, typeof(MctLiabilityLineInput),
                true, true, new Dictionary<string, IReadOnlyList<string>>
                {
                    ["Class"] = CanadaItemCatalog.MctClasses,
                }),
            Table("MCT_ columns — Trades",
                "The MCT_ columns of the derivatives and financing trades (the Derivative "
                + "details and Securities financing details tables on Assets).",
                lists.Trades, typeof(CanadaTradeLineInput),
                true, true, new Dictionary<string, IReadOnlyList<string>>
                {
                    ["CounterpartyRating"] = ratings,
                }),
        };
    }

    /// <summary>Sections of the C-ROSS tab.</summary>
    public static IReadOnlyList<RegimeParameterSection> Cross(
        RunModel run, CanadaParameterLists lists, IList factorsUsed)
    {
        // run must not be null; the C-ROSS inputs are then created on demand.
        ArgumentNullException.ThrowIfNull(run);
        // Missing C-ROSS inputs and settings are added to the run before FromObject reads them.
        run.Cross ??= new CrossInputs();
        run.Cross.Settings ??= new CrossSettingsInput();
        // The C-ROSS ratings are the catalog rows alone, copied into a new list by the spread,
        // with neither a blank nor Unrated added, unlike RatingChoices.
        IReadOnlyList<string> ratings = [.. CrossItemCatalog.RatingRows];
        // Blank comes first in CompanyType so the setting can stay empty; IntegratedRiskRating
        // offers a fixed list of five entries, a blank then A to D.
        var settingChoices = new Dictionary<string, IReadOnlyList<string>>
        {
            ["CompanyType"] = new[] { string.Empty }.Concat(CrossItemCatalog.CompanyTypes).ToArray(),
            ["IntegratedRiskRating"] = ["", "A", "B", "C", "D"],
        };
        // Settings sections start the list; the other sections are appended with Add in the order
        // shown below.
        var sections = new List<RegimeParameterSection>(FromObject(
            "Settings",
            "Settings of the CROSS tab of the workbook. The switch is on the Overview.",
            run.Cross.Settings, settingChoices: settingChoices));
        // This call keeps the default title Capital items.
        sections.Add(CapitalItems(CrossItemCatalog.Items, run.Cross.Items,
            "Capital Items section of the CROSS tab of the workbook: size, SARMRA score, "
            + "catastrophe risk, characteristic factors, risk margin, capital tiers and filed "
            + "figures. A blank value takes the default in Blank means."));
        // FactorKey choices are the distinct keys of factorsUsed at this moment. A key that first
        // appears after a later calculation is offered only once the sections are built again.
        sections.Add(Table("Factor overrides",
            "Factor Overrides section of the CROSS tab of the workbook: a row replaces one "
            + "built-in C-ROSS factor or correlation. The keys are listed under Factors used.",
            lists.FactorOverrides, typeof(CanadaFactorOverrideInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["FactorKey"] = FactorKeys(factorsUsed),
            }));
        // Unlike the LAGIC and later builders, C-ROSS shows every factor in one read-only table
        // bound to factorsUsed itself, with no filtered views.
        sections.Add(Table("Factors used",
            "Every factor the last C-ROSS calculation used: the value applied, the built-in value and the rule. "
            + "Change one with a factor override.",
            factorsUsed, typeof(CanadaFactorUsed), editable: false));
        // Category and Rating lists go in unchanged; Market and Account get a blank first so the
        // cell can be left empty.
        sections.Add(Table("CROSS_ columns — Assets",
            "The CROSS_ columns of the Assets tab. A blank cell takes the default of the column guide.",
            lists.Assets, typeof(CrossAssetLineInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["Category"] = CrossItemCatalog.AssetCategories,
                ["Rating"] = ratings,
                ["Market"] = new[] { string.Empty }.Concat(CrossItemCatalog.Markets).ToArray(),
                ["Account"] = new[] { string.Empty }.Concat(CrossItemCatalog.Accounts).ToArray(),
            }));
        sections.Add(Table("CROSS_ columns — Liabilities",
            "The CROSS_ columns of the Liabilities tab: line of business, business type, net "
            + "premiums and claims reserves, lapse type and account.",
            lists.Liabilities, typeof(CrossLiabilityLineInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["Line"] = CrossItemCatalog.Lines,
                ["Business"] = new[] { string.Empty }.Concat(CrossItemCatalog.Businesses).ToArray(),
                ["LapseType"] = ["", "I", "II"],
                ["Account"] = new[] { string.Empty }.Concat(CrossItemCatalog.Accounts).ToArray(),
            }));
        // Trade counterparties use the same catalog rating rows as the Assets Rating column.
        sections.Add(Table("CROSS_ columns — Trades",
            "The CROSS_ columns of the derivatives and financing trades (the Derivative "
            + "details and Securities financing details tables on Assets).",
            lists.Trades, typeof(CrossTradeLineInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["CounterpartyRating"] = ratings,
            }));
        // The result holds the Settings sections, then the six tables added above.
        return sections;
    }

    /// <summary>Sections of the LAGIC tab.</summary>
    public static IReadOnlyList<RegimeParameterSection> Lagic(
        RunModel run, CanadaParameterLists lists, IList factorsUsed)
    {
        // Unlike the LICAT, MCT and C-ROSS builders, all three inputs are checked here.
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(lists);
        ArgumentNullException.ThrowIfNull(factorsUsed);
        // Missing LAGIC inputs and settings are created on the run before FromObject reads them.
        run.Lagic ??= new LagicInputs();
        run.Lagic.Settings ??= new LagicSettingsInput();
        // Grades lead with a blank and are shared by the asset Grade column and the trade
        // CounterpartyGrade column.
        IReadOnlyList<string> grades = [string.Empty, .. LagicItemCatalog.Grades];
        // A fixed list of three fund entries, a blank then two names, shared by the asset,
        // liability and trade Fund columns.
        IReadOnlyList<string> funds = [string.Empty, "Statutory fund 1", "Shareholders' fund"];
        // Each of the three setting lists gets a blank in front so these settings can be left
        // empty.
        var settingChoices = new Dictionary<string, IReadOnlyList<string>>
        {
            ["CompanyType"] = new[] { string.Empty }.Concat(LagicItemCatalog.CompanyTypes).ToArray(),
            ["InsurerCategory"] = new[] { string.Empty }.Concat(LagicItemCatalog.InsurerCategories).ToArray(),
            ["CreditSpreadMethod"] = new[] { string.Empty }.Concat(LagicItemCatalog.CreditSpreadMethods).ToArray(),
        };
        // Settings, then Items (the title passed here replaces Capital items), then Factor
        // overrides; the factor groups and the column tables are added after this initializer.
        var sections = new List<RegimeParameterSection>(FromObject(
            "Settings",
            "Settings of the LAGIC tab of the workbook. The switch is on the Overview.",
            run.Lagic.Settings, settingChoices: settingChoices))
        {
            CapitalItems(LagicItemCatalog.Items, run.Lagic.Items,
                "Items section of the LAGIC tab of the workbook: market yields and asset risk "
                + "amounts, the GPS 116 catastrophe and LMI items, the combined stress and "
                + "supervisory adjustments, the capital base adjustments and instruments, and "
                + "filed figures. A blank value takes the default in Blank means.",
                "Items"),
            Table("Factor overrides",
                "Factor Overrides section of the LAGIC tab of the workbook: a row replaces one "
                + "built-in LAGIC factor or correlation. The keys are listed under the Factors "
                + "used sections.",
                lists.FactorOverrides, typeof(CanadaFactorOverrideInput),
                true, true, new Dictionary<string, IReadOnlyList<string>>
                {
                    ["FactorKey"] = FactorKeys(factorsUsed),
                }),
        };
        // One section per factor group, then one for the factors no group claims.
        var grouped = new List<Func<string, bool>>();
        // Walks LagicFactorGroups in its declared order, so the factor sections appear in that
        // order.
        foreach (var (title, description, match) in LagicFactorGroups)
        {
            // grouped ends up holding every group's predicate; it feeds the filter of the
            // catch-all section after the loop.
            grouped.Add(match);
            // Each view filters factorsUsed by key prefix, ignoring case. A key that meets two
            // predicates appears in both groups; Concentration.Asset.X, for instance, fails the
            // insurance concentration test, which excludes that prefix, and passes the asset
            // concentration one.
            sections.Add(Table(title,
                description + " Every factor of the group the last LAGIC calculation used: the value applied, "
                + "the built-in value and the standard. Change one with a factor override.",
                new FilteredFactors(factorsUsed, match), typeof(CanadaFactorUsed), editable: false));
        }
        // Catch-all for keys that no group claims. The lambda reads grouped each time it runs, and
        // the loop has filled it before this view's first Fill. A factor with a null key is
        // matched as empty, meets no prefix, and so appears here.
        sections.Add(Table("Factors used — other",
            "Factors of the last LAGIC calculation outside the groups above.",
            new FilteredFactors(factorsUsed,
                key => !grouped.Any(g => g(key))), typeof(CanadaFactorUsed), editable: false));
        // Every choice list here gets a blank first except Grade and Fund, which already start
        // with one.
        sections.Add(Table("LAGIC_ columns — Assets",
            "The LAGIC_ columns of the Assets tab. A blank cell takes the default of the column guide.",
            lists.Assets, typeof(LagicAssetLineInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["Category"] = new[] { string.Empty }.Concat(LagicItemCatalog.AssetCategories).ToArray(),
                ["Grade"] = grades,
                ["SpreadType"] = new[] { string.Empty }.Concat(LagicItemCatalog.SpreadTypes).ToArray(),
                ["Fund"] = funds,
                ["ConcentrationClass"] = new[] { string.Empty }.Concat(LagicItemCatalog.ConcentrationClasses).ToArray(),
            }));
        // Liability columns: six value lists, each with a blank first, Fund sharing the list of
        // the asset table.
        sections.Add(Table("LAGIC_ columns — Liabilities",
            "The LAGIC_ columns of the Liabilities tab: class of business or life product group, "
            + "risk category, business type, component, risk margin, MNWP, premiums, fund and the "
            + "operational risk inputs.",
            lists.Liabilities, typeof(LagicLiabilityLineInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["Class"] = new[] { string.Empty }.Concat(LagicItemCatalog.Classes).ToArray(),
                ["Category"] = new[] { string.Empty }.Concat(LagicItemCatalog.RiskCategories).ToArray(),
                ["Business"] = new[] { string.Empty }.Concat(LagicItemCatalog.Businesses).ToArray(),
                ["Component"] = new[] { string.Empty }.Concat(LagicItemCatalog.Components).ToArray(),
                ["Fund"] = funds,
                ["OrcBusiness"] = new[] { string.Empty }.Concat(LagicItemCatalog.OrcBusinesses).ToArray(),
            }));
        // Trades reuse the grade and fund lists built at the start of the method.
        sections.Add(Table("LAGIC_ columns — Trades",
            "The LAGIC_ columns of the derivatives and financing trades (the Derivative "
            + "details and Securities financing details tables on Assets).",
            lists.Trades, typeof(LagicTradeLineInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["CounterpartyGrade"] = grades,
                ["Fund"] = funds,
            }));
        // Settings, Items, Factor overrides, one section per group, the catch-all, then the three
        // column tables.
        return sections;
    }

    /// <summary>The patterns, titles and descriptions of the grouped LAGIC factor sections.</summary>
    private static readonly (string Title, string Description, Func<string, bool> Match)[] LagicFactorGroups =
    [
        ("Factors used — PCA", "The aggregation benefit correlation and the minimum PCA (GPS 110 / LPS 110).", key => key.StartsWith("Pca.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — capital tests", "The CET1 and Tier 1 minimums, the 120% of net assets tests and the statutory fund test (GPS 112 / LPS 112).", key => key.StartsWith("Capital.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — asset risk", "The asset stresses, their correlations, the credit spread and default tables and the tax benefit (GPS 114 / LPS 114).", key => key.StartsWith("Asset.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — general insurance risk", "The outstanding claims and premiums liability risk capital factors by category and business (GPS 115 Attachment A).", key => key.StartsWith("Insurance.General.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — insurance concentration", "The horizontal event counts and the lenders mortgage insurance parameters (GPS 116).", key => key.StartsWith("Concentration.", StringComparison.OrdinalIgnoreCase) && !key.StartsWith("Concentration.Asset.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — life insurance stresses", "The mortality, morbidity, event, longevity, lapse and expense stresses and their correlations (LPS 115).", key => key.StartsWith("Insurance.Life.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — asset concentration", "The counterparty limits of the asset concentration risk charge (GPS 117 / LPS 117 Attachment A).", key => key.StartsWith("Concentration.Asset.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — operational risk", "The operational risk charge rates and the growth threshold (GPS 118 / LPS 118).", key => key.StartsWith("Operational.", StringComparison.OrdinalIgnoreCase)),
    ];

    /// <summary>Sections of the HKRBC tab (Cap. 41R).</summary>
    public static IReadOnlyList<RegimeParameterSection> HkRbc(
        RunModel run, CanadaParameterLists lists, IList factorsUsed)
    {
        // As in LAGIC, run, lists and factorsUsed are all checked before anything is read.
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(lists);
        ArgumentNullException.ThrowIfNull(factorsUsed);
        // Missing HK RBC inputs and settings are created on the run itself.
        run.HkRbc ??= new HkRbcInputs();
        run.HkRbc.Settings ??= new HkRbcSettingsInput();
        // Rating bands with a blank first, shared by the asset RatingBand column and the trade
        // CounterpartyBand column.
        IReadOnlyList<string> bands = [string.Empty, .. HkRbcItemCatalog.RatingBands];
        // Two fund entries, a blank and Rest of business, used by the asset, liability and trade
        // Fund columns.
        IReadOnlyList<string> funds = [string.Empty, "Rest of business"];
        // Four setting lists, each with a blank in front so the setting can stay empty.
        var settingChoices = new Dictionary<string, IReadOnlyList<string>>
        {
            ["CompanyType"] = new[] { string.Empty }.Concat(HkRbcItemCatalog.CompanyTypes).ToArray(),
            ["RulesBasis"] = new[] { string.Empty }.Concat(HkRbcItemCatalog.RulesBases).ToArray(),
            ["CreditSpreadMethod"] = new[] { string.Empty }.Concat(HkRbcItemCatalog.CreditSpreadMethods).ToArray(),
            ["CurrentEstimateBasis"] = new[] { string.Empty }.Concat(HkRbcItemCatalog.CurrentEstimateBases).ToArray(),
        };
        // Settings, Items, the catastrophe exposure table and Factor overrides come first. The
        // catastrophe table takes its rows from lists.Regions with HkRbcCatastropheExposureInput
        // as row type, and its Region, Peril and Basis lists have no blank added.
        var sections = new List<RegimeParameterSection>(FromObject(
            "Settings",
            "Settings of the HKRBC tab of the workbook. The switch is on the Overview.",
            run.HkRbc.Settings, settingChoices: settingChoices))
        {
            CapitalItems(HkRbcItemCatalog.Items, run.HkRbc.Items,
                "Items section of the HKRBC tab of the workbook: the market risk parameters, the "
                + "life and catastrophe amounts assessed outside the tool, the reinsurer band, the "
                + "loss absorbing capacity and tax items, the capital base adjustments and "
                + "instruments, and filed figures. A blank value takes the default in Blank means.",
                "Items"),
            Table("Catastrophe exposures",
                "Catastrophe Exposures section of the HKRBC tab of the workbook: one natural "
                + "catastrophe exposure per row (r.68, Table 11) — region, peril (windstorm or "
                + "earthquake), basis (direct and facultative sum insured, proportional event "
                + "limit, own estimate or non-proportional treaty limit), the exposure and the "
                + "reinsurance recoveries.",
                lists.Regions, typeof(HkRbcCatastropheExposureInput),
                true, true, new Dictionary<string, IReadOnlyList<string>>
                {
                    ["Region"] = HkRbcItemCatalog.CatastropheRegions,
                    ["Peril"] = HkRbcItemCatalog.Perils,
                    ["Basis"] = HkRbcItemCatalog.CatastropheBases,
                }),
            Table("Factor overrides",
                "Factor Overrides section of the HKRBC tab of the workbook: a row replaces one built-in "
                + "HK RBC factor or correlation (Cap. 41R and GL36). Factors whose citation reads Model "
                + "assumption rest on a reading of the rules; replace them here where the insurer reads the "
                + "rule otherwise. The keys are listed under the Factors used sections.",
                lists.FactorOverrides, typeof(CanadaFactorOverrideInput),
                true, true, new Dictionary<string, IReadOnlyList<string>>
                {
                    ["FactorKey"] = FactorKeys(factorsUsed),
                }),
        };
        // Collects each group predicate so the catch-all below can exclude every key some group
        // claims.
        var grouped = new List<Func<string, bool>>();
        // Several HK RBC groups join two or three prefixes with or, e.g. Pca., Capital. and
        // Transitional. in the first. Market.Property has no trailing dot, so the bare key
        // Market.Property matches as well as longer keys.
        foreach (var (title, description, match) in HkRbcFactorGroups)
        {
            grouped.Add(match);
            // One read-only live view per group over factorsUsed, in the order of
            // HkRbcFactorGroups.
            sections.Add(Table(title,
                description + " Every factor of the group the last HK RBC calculation used: the value applied, "
                + "the built-in value and its citation. Change one with a factor override.",
                new FilteredFactors(factorsUsed, match), typeof(CanadaFactorUsed), editable: false));
        }
        // Keys outside every group, including empty ones, land in this last factor section.
        sections.Add(Table("Factors used — other",
            "Factors of the last HK RBC calculation outside the groups above.",
            new FilteredFactors(factorsUsed, key => !grouped.Any(g => g(key))),
            typeof(CanadaFactorUsed), editable: false));
        // Category and Infrastructure get a blank first; RatingBand and Fund reuse the lists built
        // above.
        sections.Add(Table("HKRBC_ columns — Assets",
            "The HKRBC_ columns of the Assets tab. A blank cell takes the default of the column guide.",
            lists.Assets, typeof(HkRbcAssetLineInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["Category"] = new[] { string.Empty }.Concat(HkRbcItemCatalog.AssetCategories).ToArray(),
                ["RatingBand"] = bands,
                ["Fund"] = funds,
                ["Infrastructure"] = new[] { string.Empty }.Concat(HkRbcItemCatalog.InfrastructureCategories).ToArray(),
            }));
        // Seven liability lists; Fund is the shared list, the others get a blank in front.
        sections.Add(Table("HKRBC_ columns — Liabilities",
            "The HKRBC_ columns of the Liabilities tab: business, long-term class or general line "
            + "(Sch. 7 Table 8, or a mortgage insurance kind) and component, the part, group business, the MOCE, the matching "
            + "adjustment and its recalculation under the market scenarios, premiums, the average "
            + "liability, the FDB absorption, the morbidity benefit category and term (r.57) and the "
            + "expense region (r.58).",
            lists.Liabilities, typeof(HkRbcLiabilityLineInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["Business"] = new[] { string.Empty }.Concat(HkRbcItemCatalog.Businesses).ToArray(),
                ["Class"] = new[] { string.Empty }.Concat(HkRbcItemCatalog.LongTermClasses).ToArray(),
                ["Line"] = new[] { string.Empty }.Concat(HkRbcItemCatalog.GeneralLines).ToArray(),
                ["Component"] = new[] { string.Empty }.Concat(HkRbcItemCatalog.Components).ToArray(),
                ["Fund"] = funds,
                ["MorbidityCategory"] = new[] { string.Empty }.Concat(HkRbcItemCatalog.MorbidityCategories).ToArray(),
                ["ExpenseRegion"] = new[] { string.Empty }.Concat(HkRbcItemCatalog.ExpenseRegions).ToArray(),
            }));
        // Trades reuse the band and fund lists.
        sections.Add(Table("HKRBC_ columns — Trades",
            "The HKRBC_ columns of the derivatives and financing trades (the Derivative details and "
            + "Securities financing details tables on Assets).",
            lists.Trades, typeof(HkRbcTradeLineInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["CounterpartyBand"] = bands,
                ["Fund"] = funds,
            }));
        // Settings, Items, catastrophe exposures, Factor overrides, the factor groups, the
        // catch-all and three column tables.
        return sections;
    }

    /// <summary>The patterns, titles and descriptions of the grouped HK RBC factor sections.</summary>
    private static readonly (string Title, string Description, Func<string, bool> Match)[] HkRbcFactorGroups =
    [
        ("Factors used — aggregation and capital", "The correlations of the market, life, general insurance and counterparty default and other risk modules "
            + "(Sch. 7 Table 2), the effective tax rate cap (r.44), the MCA share and the HK$20 million minimum (r.5), the tier limits (r.7) and the Table 21 "
            + "percentages of the transitional arrangement (r.88). Keys: Pca.Correlation.{Market|Life|General|Counterparty}.{…}, Pca.Tax.MaximumRate, "
            + "Capital.Mca.ShareOfPca, Capital.Minimum.Hkd, Capital.LimitedTier1.MaximumOfPca, Capital.Tier2.MaximumOfPca, Transitional.Percentage.{Year1|Year2|Year3|Year4On}.",
            key => key.StartsWith("Pca.", StringComparison.OrdinalIgnoreCase) || key.StartsWith("Capital.", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("Transitional.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — interest rate risk", "The relative upward and downward stress factors of the observable rates by term (Table 2), the 200 bp limit and the UFR stress (r.47). Keys: "
            + "Market.InterestRate.{Up|Down}.{1Y … 10Y, 15Y, 20Y, 30Y, 50Y}, Market.InterestRate.MaximumShift, Market.InterestRate.UfrStress.",
            key => key.StartsWith("Market.InterestRate.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — credit spread risk", "The spread shocks by rating band and term to maturity (Table 4), the green bond factor and, on rules basis 2026, the infrastructure "
            + "reduction factors (Table 4A) (r.48). Keys: Market.CreditSpread.{Band1 … Band7|Unrated}.{0To5Y|5To10Y|10To15Y|15To20Y|20To25Y|25To30Y|Over30Y}, Market.CreditSpread.GreenBondFactor, "
            + "Market.CreditSpread.Infrastructure.{CategoryA|CategoryB|ParameterWeight}.",
            key => key.StartsWith("Market.CreditSpread.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — equity and property risk", "The equity stresses by type (Table 5), the cap of the countercyclical adjustment, on rules basis 2026 the infrastructure equity factors "
            + "(Table 5A) and the correlation of Table 3C, and the property stress (r.49–50). Keys: Market.Equity.{DevelopedListed|EmergingListed|Strategic|NonRegulatedAffiliate|"
            + "FundWithoutLookThrough|Other|CountercyclicalCap}, Market.Equity.Infrastructure.{CategoryA.Listed|CategoryA.Unlisted|CategoryB|ParameterWeight}, "
            + "Market.Equity.Correlation.Infrastructure.Other, Market.Property.",
            key => key.StartsWith("Market.Equity.", StringComparison.OrdinalIgnoreCase) || key.StartsWith("Market.Property", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — currency risk", "The currency risk factors against the Hong Kong dollar (r.51). Keys: Market.Currency.{ISO code} (USD, CNY, EUR, GBP, JPY …), "
            + "Market.Currency.Others for the currencies not in the table.",
            key => key.StartsWith("Market.Currency.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — market risk correlation", "The market risk correlation matrices of the interest rate up and down scenarios (Sch. 7 Tables 3A and 3B). Keys: "
            + "Market.Correlation.{Up|Down}.{InterestRate|CreditSpread|Equity|Property|Currency}.{…}.",
            key => key.StartsWith("Market.Correlation.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — life insurance risk", "The mortality, longevity, catastrophe, morbidity (Table 7), lapse, mass lapse and expense (Table 8) stresses and their correlations (r.54–59, Sch. 7 Table 4). "
            + "Keys: Life.Mortality, Life.Longevity, Life.Catastrophe, Life.Morbidity.Category{1…4}.{UpTo5Y|Over5Y}, Life.Morbidity.Recovery, Life.Lapse, Life.MassLapse.{Individual|Group}, "
            + "Life.Expense.{Major|Eea|HongKong|Other}, Life.ExpenseInflation.{…}, Life.Correlation.{…}.{…}.",
            key => key.StartsWith("Life.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — margin over current estimate", "The long-term MOCE (r.25): the 75th percentile as a share of the capital requirement and the correlations of Sch. 7 Table 1. Keys: "
            + "Moce.ShareOfCapitalRequirement, Moce.Correlation.{Mortality|Longevity|Morbidity|Expense|Lapse}.{…}.",
            key => key.StartsWith("Moce.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — general insurance risk", "The reserve (Table 9) and premium (Table 10) risk factors of the 22 lines, the correlations within a line (Sch. 7 Table 7), between the lines (Table 8) "
            + "and with catastrophe risk (Table 6), the natural catastrophe factors, region correlations and aggregate share (r.63–68, Table 11), and the mortgage insurance factors and correlations "
            + "(r.71–80, Tables 5 and 12–18). Keys: General.Premium.{line}, General.Reserve.{line}, General.Correlation.PremiumReserve, General.Correlation.Lines.{n}.{m}, "
            + "General.Correlation.PremiumReserve.Catastrophe, General.Correlation.Mortgage, General.Mortgage.{…}, General.NatCat.{2024|2026}.{region}.{peril}.{Direct|Proportional|OwnEstimate|NonProportional}, "
            + "General.NatCat.{2024|2026}.Correlation.{…}, General.NatCat.AggregateShare.",
            key => key.StartsWith("General.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — counterparty default and other risk", "The default factors by rating band (Table 19), the 50% share for deposits withdrawable within 3 months, the 100% factor "
            + "of exposures past due over one year, the derivative credit exposure factors (Table 20) (r.81) and, on rules basis 2026, the crypto asset stress (r.85A). Keys: "
            + "Counterparty.{Band1 … Band7|Unrated}, Counterparty.Deposit.CallableWithin3Months, Counterparty.PastDueOverOneYear, Counterparty.Derivative.AddOn.{InterestRate|ExchangeRate|Equity|"
            + "Commodity|Credit}.{1Y|5Y|Over5Y}, Other.CryptoAsset.",
            key => key.StartsWith("Counterparty.", StringComparison.OrdinalIgnoreCase) || key.StartsWith("Other.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — operational risk", "The premium, liability and premium growth factors of long-term and general business, the growth threshold and the cap (r.86). Keys: "
            + "Operational.LongTerm.{Premium|Liability|PremiumGrowth}, Operational.LongTerm.ClassCH.Liability, Operational.General.{Premium|Liability|PremiumGrowth}, "
            + "Operational.PremiumGrowth.Threshold, Operational.Cap.ShareOfDiversified.",
            key => key.StartsWith("Operational.", StringComparison.OrdinalIgnoreCase)),
    ];

    /// <summary>Sections of the SGRBC tab (MAS Notice 133).</summary>
    public static IReadOnlyList<RegimeParameterSection> SgRbc(
        RunModel run, CanadaParameterLists lists, IList factorsUsed)
    {
        // run, lists and factorsUsed are all checked before use.
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(lists);
        ArgumentNullException.ThrowIfNull(factorsUsed);
        // Missing SG RBC inputs and settings are created on the run itself.
        run.SgRbc ??= new SgRbcInputs();
        run.SgRbc.Settings ??= new SgRbcSettingsInput();
        // Each of these three lists starts with a blank, followed by the catalog entries.
        IReadOnlyList<string> creditClasses = [string.Empty, .. SgRbcItemCatalog.CreditQualityClasses];
        // Counterparty classes are shared by the asset, liability reinsurer and trade columns.
        IReadOnlyList<string> counterpartyClasses = [string.Empty, .. SgRbcItemCatalog.CounterpartyClasses];
        // Funds are shared by the asset, liability, other liability and trade Fund columns.
        IReadOnlyList<string> funds = [string.Empty, .. SgRbcItemCatalog.Funds];
        // Three setting lists, each with a blank so the setting can be left empty.
        var settingChoices = new Dictionary<string, IReadOnlyList<string>>
        {
            ["CompanyType"] = new[] { string.Empty }.Concat(SgRbcItemCatalog.CompanyTypes).ToArray(),
            ["CreditSpreadMethod"] = new[] { string.Empty }.Concat(SgRbcItemCatalog.CreditSpreadMethods).ToArray(),
            ["ValuationBasis"] = new[] { string.Empty }.Concat(SgRbcItemCatalog.ValuationBases).ToArray(),
        };
        // Settings, Items and Factor overrides come first; the factor groups and column tables are
        // appended below.
        var sections = new List<RegimeParameterSection>(FromObject(
            "Settings",
            "Settings of the SGRBC tab of the workbook. The switch is on the Overview.",
            run.SgRbc.Settings, settingChoices: settingChoices))
        {
            CapitalItems(SgRbcItemCatalog.Items, run.SgRbc.Items,
                "Items section of the SGRBC tab of the workbook: the index returns of the "
                + "counter-cyclical adjustment, the illiquidity premium, the C1 requirements "
                + "assessed outside the tool, the PAD rate, the reinsurer and other counterparty "
                + "classes, the financial resource adjustments and capital instruments, and filed "
                + "figures. A blank value takes the default in Blank means.",
                "Items"),
            Table("Factor overrides",
                "Factor Overrides section of the SGRBC tab of the workbook: a row replaces one "
                + "built-in SG RBC 2 factor or correlation (MAS Notice 133). Factors whose "
                + "citation reads Model assumption rest on a reading of the Notice; replace them "
                + "here where the insurer reads it otherwise. The keys are listed under the Factors "
                + "used sections.",
                lists.FactorOverrides, typeof(CanadaFactorOverrideInput),
                true, true, new Dictionary<string, IReadOnlyList<string>>
                {
                    ["FactorKey"] = FactorKeys(factorsUsed),
                }),
        };
        // Collects each group predicate for the catch-all filter.
        var grouped = new List<Func<string, bool>>();
        // The Market.Property, Market.Currency and Miscellaneous prefixes have no trailing dot, so
        // the bare keys Market.Property, Market.Currency and Miscellaneous listed in the
        // descriptions match as well as their dotted children.
        foreach (var (title, description, match) in SgRbcFactorGroups)
        {
            grouped.Add(match);
            // A read-only view per group; a key matched by two groups appears in both.
            sections.Add(Table(title,
                description + " Every factor of the group the last SG RBC 2 calculation used: the value applied, "
                + "the built-in value and its citation. Change one with a factor override.",
                new FilteredFactors(factorsUsed, match), typeof(CanadaFactorUsed), editable: false));
        }
        // Keys that no SG RBC group claims, null keys among them, fall here.
        sections.Add(Table("Factors used — other",
            "Factors of the last SG RBC 2 calculation outside the groups above.",
            new FilteredFactors(factorsUsed, key => !grouped.Any(g => g(key))),
            typeof(CanadaFactorUsed), editable: false));
        // Category and CounterpartyType get a blank first; the class and fund columns reuse the
        // shared lists.
        sections.Add(Table("SGRBC_ columns — Assets",
            "The SGRBC_ columns of the Assets tab: category, credit quality and counterparty risk classes, duration, insurance fund, MA portfolio, "
            + "concentration counterparty type, related corporation, deposits withdrawable within 6 months and the unit reserve share. "
            + "A blank cell takes the default of the column guide.",
            lists.Assets, typeof(SgRbcAssetLineInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["Category"] = new[] { string.Empty }.Concat(SgRbcItemCatalog.AssetCategories).ToArray(),
                ["CreditQualityClass"] = creditClasses,
                ["CounterpartyClass"] = counterpartyClasses,
                ["Fund"] = funds,
                ["CounterpartyType"] = new[] { string.Empty }.Concat(SgRbcItemCatalog.CounterpartyTypes).ToArray(),
            }));
        // ReinsurerClass reuses the counterparty class list, so reinsurers and counterparties are
        // chosen from the same entries.
        sections.Add(Table("SGRBC_ columns — Liabilities",
            "The SGRBC_ columns of the Liabilities tab: business, insurance fund and MA portfolio, the PAD, the matching adjustment and the illiquidity "
            + "premium, the life inputs (group business, surrender value, morbidity risk, guaranteed premium rates, conversion of options, minimum condition liability), the general business line, "
            + "component, reserves and risk domicile, the operational risk premiums and gross policy liability, and the reinsurer class.",
            lists.Liabilities, typeof(SgRbcLiabilityLineInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["Business"] = new[] { string.Empty }.Concat(SgRbcItemCatalog.Businesses).ToArray(),
                ["Fund"] = funds,
                ["MorbidityRisk"] = new[] { string.Empty }.Concat(SgRbcItemCatalog.MorbidityRisks).ToArray(),
                ["Line"] = new[] { string.Empty }.Concat(SgRbcItemCatalog.GeneralLines).ToArray(),
                ["Component"] = new[] { string.Empty }.Concat(SgRbcItemCatalog.Components).ToArray(),
                ["RiskDomicile"] = new[] { string.Empty }.Concat(SgRbcItemCatalog.RiskDomiciles).ToArray(),
                ["ReinsurerClass"] = counterpartyClasses,
            }));
        // The other liability table takes its rows from lists.Regions with
        // SgRbcOtherLiabilityLineInput as row type and offers only the Fund list.
        sections.Add(Table("SGRBC_ columns — Other liabilities",
            "The SGRBC_Fund column of the Other Liabilities tab: the insurance fund each other liability belongs to. A blank cell takes the main fund.",
            lists.Regions, typeof(SgRbcOtherLiabilityLineInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["Fund"] = funds,
            }));
        // Trades reuse the counterparty class and fund lists.
        sections.Add(Table("SGRBC_ columns — Trades",
            "The SGRBC_ columns of the derivatives and financing trades (the Derivative details and Securities financing details tables on Assets).",
            lists.Trades, typeof(SgRbcTradeLineInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["CounterpartyClass"] = counterpartyClasses,
                ["Fund"] = funds,
            }));
        // Settings, Items, Factor overrides, the factor groups, the catch-all and four column
        // tables.
        return sections;
    }

    /// <summary>The patterns, titles and descriptions of the grouped SG RBC 2 factor sections.</summary>
    private static readonly (string Title, string Description, Func<string, bool> Match)[] SgRbcFactorGroups =
    [
        ("Factors used — capital requirements and aggregation", "The MCR share of the PCR (2.2.1(b)), the S$5 million minimum (2.1.2), the CET1 and "
            + "Tier 1 ratio minimums (5.7) and the correlation of the market-related and counterparty default requirements in C2 (4.3.1.1). "
            + "Keys: Capital.Mcr.ShareOfPcr, Capital.Minimum.Sgd, Capital.Cet1Ratio.Minimum, Capital.Tier1Ratio.Minimum, C2.Correlation.Market.Default.",
            key => key.StartsWith("Capital.", StringComparison.OrdinalIgnoreCase) || key.StartsWith("C2.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — interest rate mismatch risk", "The Table 4E upward and downward adjustments as a share of the base rate by term and the 200 bp "
            + "limit (4.3.3.2). Keys: Market.InterestRate.{Up|Down}.{3M|6M|1Y … 20Y}, Market.InterestRate.MaximumShift.",
            key => key.StartsWith("Market.InterestRate.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — credit spread risk", "The credit spread adjustments by class and term (Tables 4F-I to 4F-IV), the statutory board share of Class A "
            + "(4.3.3.3(e)), the securitisation loadings (Appendix 4G paragraph 3A) and the modified matching adjustment table (4.3.3.5, Table 4G). "
            + "Keys: Market.CreditSpread.{ClassA … ClassE|FAndBelow|Unrated|InfrastructureUnrated}.{0To5Y|5To10Y|Over10Y}, "
            + "Market.CreditSpread.ShortTerm.Class{A1 … E1}, Market.CreditSpread.StatutoryBoardShareOfClassA, "
            + "Market.CreditSpread.Securitisation.{DebtBasedLoading|NonDebtBasedLoading|NonDebtBasedLoadingBelowD}, "
            + "MaPrime.Adjustment.Class{A … D}.{0To5Y|5To10Y|10To15Y|Over15Y}, MaPrime.Factor.Class{A … D}.",
            key => key.StartsWith("Market.CreditSpread.", StringComparison.OrdinalIgnoreCase) || key.StartsWith("MaPrime.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — equity investment risk", "The equity factors of segments A, B, A′ and B′ (Tables 4D-I and 4D-II), their correlations (4.3.2.1(a)(iii)), "
            + "the counter-cyclical adjustment thresholds and steps of the STI, MXWO and MXEF (Table 4D-IV) and collective investment schemes without "
            + "look-through (Appendix 4B). Keys: Market.Equity.{SegmentA|SegmentB|InfrastructureDeveloped|InfrastructureOther}, "
            + "Market.Equity.Correlation.{A.APrime|B.BPrime}, Market.Equity.Cca.{STI|MXWO|MXEF}.{UpperThreshold|LowerThreshold|LowestThreshold}, "
            + "Market.Equity.Cca.{Increase|Decrease|LargeDecrease}, Market.Cis.WithoutLookThrough.",
            key => key.StartsWith("Market.Equity.", StringComparison.OrdinalIgnoreCase) || key.StartsWith("Market.Cis.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — property and foreign currency mismatch risk", "The property factors (4.3.4), the foreign currency mismatch factor and the thresholds of the "
            + "Singapore and offshore insurance funds (4.3.5). Keys: Market.Property, Market.Property.FundWithoutLookThrough, Market.Currency, "
            + "Market.Currency.Threshold.{Singapore|Offshore}.",
            key => key.StartsWith("Market.Property", StringComparison.OrdinalIgnoreCase) || key.StartsWith("Market.Currency", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — market correlation", "The correlations of the market-related requirements by the dominant interest rate scenario "
            + "(4.3.1.4, Tables 4C-I and 4C-II). Keys: Market.Correlation.{Up|Down}.{Equity|InterestRate|CreditSpread|Property|Currency}.{…}.",
            key => key.StartsWith("Market.Correlation.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — counterparty default and miscellaneous risk", "The Table 4H charges by counterparty risk class and for unrated counterparties "
            + "(4.3.6.2), overdue balances, deposits withdrawable within 6 months, policy loans, the credit exposure factors of derivatives (Appendix 4H), "
            + "the miscellaneous factor (4.3.7) and non-standard instruments (4.3.1.12). Keys: Counterparty.Class{A … G}, Counterparty.Unrated, "
            + "Counterparty.Overdue, Counterparty.Deposit.WithdrawableWithin6Months, Counterparty.PolicyLoan, "
            + "Counterparty.CreditExposure.{InterestRate|ForeignExchange|Equity|Credit|Commodity}.{1Y|5Y|Over5Y}, Miscellaneous, Miscellaneous.NonStandardInstrument.",
            key => key.StartsWith("Counterparty.", StringComparison.OrdinalIgnoreCase) || key.StartsWith("Miscellaneous", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — life insurance risk", "The stresses of Table 4A and the correlations of Table 4B (4.2.18–4.2.28). Keys: Life.Mortality, Life.Longevity, "
            + "Life.Disability, Life.DreadDisease.{Guaranteed|NotGuaranteed}, Life.OtherInsuredEvents.{Guaranteed|NotGuaranteed}, Life.Catastrophe, "
            + "Life.Expense.{FirstYear|Thereafter}, Life.Lapse, Life.MassLapse.{Individual|Group}, Life.Correlation.{…}.{…}.",
            key => key.StartsWith("Life.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — general insurance risk", "The premium and claim liability risk factors by volatility category (4.2.31, 4.2.33, Appendix 4A Table 1). Keys: "
            + "General.Premium.{Low|Medium|High}, General.Claim.{Low|Medium|High}.",
            key => key.StartsWith("General.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — operational risk", "The premium, premium growth and policy liability factors, the growth threshold and the cap of 10% of the diversified "
            + "C1 and C2 (4.4). Keys: Operational.Premium, Operational.PremiumGrowth, Operational.PremiumGrowth.Threshold, Operational.Liability, "
            + "Operational.Cap.ShareOfTrr.",
            key => key.StartsWith("Operational.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — illiquidity premium", "The illiquidity premium for corporate debt by valuation date and its amortisation after the last liquid point "
            + "(Appendix 3G). Keys: Ip.CorporateDebt, Ip.CorporateDebt.{2023Dec|2022Dec|2022Mar|Before2022Mar}, Ip.AfterAmortisation, "
            + "Ip.Amortisation.Year{1 … 9}.",
            key => key.StartsWith("Ip.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — financial resources and asset concentration", "The related corporation factors, the related deposit threshold and the contingency reserve share "
            + "(Appendix 5E E), and the concentration limits of Tables 2-I and 2-II with the S$5 million floor (Appendix 5E F). Keys: "
            + "FinancialResources.RelatedCorporation.{ClassAToB|ClassC|ClassDAndBelow}, FinancialResources.RelatedDeposits.ShareOfFundAssets, "
            + "FinancialResources.ContingencyReserves.Share, Concentration.Counterparty.{Government|ApprovedFinancialInstitution|Listed|Unlisted}, "
            + "Concentration.Equity.{ListedSingle|UnlistedSingle|UnlistedAggregate|CisSingle}, Concentration.UnsecuredLoans.{Single|Aggregate}, "
            + "Concentration.{Property|ForeignCurrency|Miscellaneous}, Concentration.GeneralFund.ClaimLiabilityShare, Concentration.MinimumLimit.Sgd.",
            key => key.StartsWith("FinancialResources.", StringComparison.OrdinalIgnoreCase) || key.StartsWith("Concentration.", StringComparison.OrdinalIgnoreCase)),
    ];

    /// <summary>Sections of the SST tab (FINMA standard models).</summary>
    public static IReadOnlyList<RegimeParameterSection> Sst(
        RunModel run, SstParameterLists lists, IList factorsUsed)
    {
        // All three inputs are checked; lists is an SstParameterLists here, with lists that the
        // Canada-shaped builders do not have.
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(lists);
        ArgumentNullException.ThrowIfNull(factorsUsed);
        // Missing SST inputs and settings are created on the run itself.
        run.Sst ??= new SstInputs();
        run.Sst.Settings ??= new SstSettingsInput();
        // Nine entries, a blank then 1 to 8, shared by the asset RatingClass, liability
        // ReinsurerRatingClass and trade CounterpartyRatingClass columns.
        IReadOnlyList<string> ratings = [string.Empty, "1", "2", "3", "4", "5", "6", "7", "8"];
        // Four setting lists, each with a blank first.
        var settingChoices = new Dictionary<string, IReadOnlyList<string>>
        {
            ["Branch"] = new[] { string.Empty }.Concat(SstItemCatalog.Branches).ToArray(),
            ["SstCurrency"] = new[] { string.Empty }.Concat(SstItemCatalog.SstCurrencies).ToArray(),
            ["NonLifeMode"] = new[] { string.Empty }.Concat(SstItemCatalog.NonLifeModes).ToArray(),
            ["NonLifeBasis"] = new[] { string.Empty }.Concat(SstItemCatalog.NonLifeBases).ToArray(),
        };
        // Settings sections lead; Items and the remaining tables are appended with Add.
        var sections = new List<RegimeParameterSection>(FromObject(
            "Settings",
            "Settings of the SST tab of the workbook. The switch is on the Overview. "
            + "Simulations is the count of the opening result (FINMA recommends 1,000,000); "
            + "ScenarioSimulations the count of each sensitivity scenario and projected date.",
            run.Sst.Settings, settingChoices: settingChoices));
        // Items title replaces the default Capital items.
        sections.Add(CapitalItems(SstItemCatalog.Items, run.Sst.Items,
            "Items section of the SST tab of the workbook: the deductions and capital "
            + "instruments of the RTK, the run-off adjustment, the manual cost of capital and "
            + "MVM parts, the market additions, the life additions (signed changes in RTK), "
            + "the health inputs, the lognormal non-life parameters and figures to reconcile. "
            + "A blank value takes the default in Blank means.",
            "Items"));
        // FactorKey choices are a snapshot of the distinct keys in factorsUsed when the sections
        // are built.
        sections.Add(Table("Factor overrides",
            "Factor Overrides section of the SST tab of the workbook: a row replaces one "
            + "built-in SST 2026 parameter (FINMA standard models). Values whose citation "
            + "reads Model assumption rest on a reading of the standard model; replace them "
            + "here where the insurer reads it otherwise. The keys are listed under the "
            + "Factors used sections.",
            lists.FactorOverrides, typeof(CanadaFactorOverrideInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["FactorKey"] = FactorKeys(factorsUsed),
            }));
        // One section per parameter group, then one for the parameters no group claims.
        var grouped = new List<Func<string, bool>>();
        // One live view per SstFactorGroups entry, in its order, each predicate also stored in
        // grouped.
        foreach (var (title, description, match) in SstFactorGroups)
        {
            grouped.Add(match);
            // Parameter groups here are single prefixes except the last, which joins four.
            sections.Add(Table(title,
                description + " Every parameter of the group the last SST calculation used: the value applied, "
                + "the built-in value and its citation. Change one with a factor override.",
                new FilteredFactors(factorsUsed, match), typeof(CanadaFactorUsed), editable: false));
        }
        // Parameters that no group claims, null keys among them, fall here.
        sections.Add(Table("Factors used — other",
            "Parameters of the last SST calculation outside the groups above.",
            new FilteredFactors(factorsUsed,
                key => !grouped.Any(g => g(key))), typeof(CanadaFactorUsed), editable: false));
        // Line offers a blank then the non-life line list; the other columns are typed freely.
        sections.Add(Table("Non-life lines",
            "Non-life lines section of the SST tab of the workbook: one row per SST line with the current-year volumes, the URR, the PY reserves, own CoVs and the large-loss parameters. "
            + "A blank cell takes FINMA's default for the line and threshold.",
            lists.NonLifeLines, typeof(SstNonLifeLineInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["Line"] = new[] { string.Empty }.Concat(SstItemCatalog.NonLifeLines).ToArray(),
            }));
        // Scenarios, Basel exposures and Non-life distribution pass no choice map, so Table gives
        // each an empty one.
        sections.Add(Table("Scenarios",
            "Scenarios section of the SST tab of the workbook: the FINMA and own scenarios with "
            + "their effect on the RTK (negative = loss) and probability. A FINMA scenario without a probability "
            + "takes FINMA's standard probability; an own scenario needs one.",
            lists.Scenarios, typeof(SstScenarioInput), true, true));
        sections.Add(Table("Basel exposures",
            "Basel exposures section of the SST tab of the workbook: credit exposures that are not Assets rows, charged in the Basel III standard approach (B.3.x mortgages deterministically).",
            lists.BaselExposures, typeof(SstBaselExposureInput), true, true));
        sections.Add(Table("Non-life distribution",
            "Non-life distribution section of the SST tab of the workbook: the points X (change in RTK) and F(X) of the non-life outcome, used when NonLifeMode is Distribution. "
            + "The yearly Profiles section is edited on the SST tab of the workbook.",
            lists.NonLifeDistribution, typeof(SstDistributionPointInput), true, true));
        // Eight asset columns with value lists; seven get a blank in front and RatingClass reuses
        // the shared ratings.
        sections.Add(Table("SST_ columns — Assets",
            "The SST_ columns of the Assets tab: the treatment (asset price, fixed income, delta, participation, unit-linked backing), the asset-price label, the fixed-income row and currency, the expected "
            + "financial result class, the credit model, counterparty and rating class, the LGD position class, migration and the Basel mortgage inputs. "
            + "A blank cell takes the default of the column guide.",
            lists.Assets, typeof(SstAssetLineInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["Treatment"] = new[] { string.Empty }.Concat(SstItemCatalog.AssetTreatments).ToArray(),
                ["Label"] = new[] { string.Empty }.Concat(SstItemCatalog.AssetLabels).ToArray(),
                ["SpreadClass"] = new[] { string.Empty }.Concat(SstItemCatalog.SpreadClasses).ToArray(),
                ["RowCurrency"] = new[] { string.Empty }.Concat(SstItemCatalog.Currencies).ToArray(),
                ["EfrClass"] = new[] { string.Empty }.Concat(SstItemCatalog.EfrClasses).ToArray(),
                ["CreditModel"] = new[] { string.Empty }.Concat(SstItemCatalog.CreditModels).ToArray(),
                ["RatingClass"] = ratings,
                ["MortgageClass"] = new[] { string.Empty }.Concat(SstItemCatalog.MortgageClasses).ToArray(),
            }));
        // Line uses the same non-life line list as the Non-life lines table, with a blank first.
        sections.Add(Table("SST_ columns — Liabilities",
            "The SST_ columns of the Liabilities tab: the business (life, unit-linked, BVG, health, non-life), the non-life line, the country of the lapse shock, guaranteed bonuses "
            + "and the reinsurer of the ceded share.",
            lists.Liabilities, typeof(SstLiabilityLineInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["Business"] = new[] { string.Empty }.Concat(SstItemCatalog.Businesses).ToArray(),
                ["Line"] = new[] { string.Empty }.Concat(SstItemCatalog.NonLifeLines).ToArray(),
                ["Country"] = new[] { string.Empty }.Concat(SstItemCatalog.Countries).ToArray(),
                ["ReinsurerRatingClass"] = ratings,
            }));
        // Two value lists, each with a blank first.
        sections.Add(Table("SST_ columns — Other liabilities",
            "The SST_ columns of the Other Liabilities tab: the balance sheet line and the treatment (delta terms, or excluded).",
            lists.OtherLiabilities, typeof(SstOtherLiabilityLineInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["BalanceSheetLine"] = new[] { string.Empty }.Concat(SstItemCatalog.BalanceSheetLines).ToArray(),
                ["Treatment"] = new[] { string.Empty }.Concat(SstItemCatalog.OtherLiabilityTreatments).ToArray(),
            }));
        // Trade treatment gets a blank first; the rating column reuses the shared ratings.
        sections.Add(Table("SST_ columns — Trades",
            "The SST_ columns of the derivatives and financing trades (the Derivative details and Securities financing details tables on Assets): the treatment (FX forward, delta "
            + "terms, excluded), the counterparty rating class, collateral and the Basel risk weight.",
            lists.Trades, typeof(SstTradeLineInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["Treatment"] = new[] { string.Empty }.Concat(SstItemCatalog.TradeTreatments).ToArray(),
                ["CounterpartyRatingClass"] = ratings,
            }));
        // Settings, Items, Factor overrides, the factor groups, the catch-all and nine tables.
        return sections;
    }

    /// <summary>The patterns, titles and descriptions of the grouped SST factor sections, in a
    /// fixed order (see <see cref="Sst"/>); parameters that no group claims fall into the
    /// section after these.</summary>
    private static readonly (string Title, string Description, Func<string, bool> Match)[] SstFactorGroups =
    [
        ("Factors used — market risk", "The volatilities of the 39 risk factors and their "
            + "correlations (Marktrisiko §5.2; template Market (Dynamic)), the FX rates to CHF at the "
            + "calibration date, the delta-term rate shifts (Table 4), the participation volatility "
            + "and the macroeconomic scenarios. Keys: Market.Volatility.{factor}, "
            + "Market.Correlation.{factor}|{factor}, Market.Fx.{EUR|USD|GBP|JPY}CHF, "
            + "Market.DeltaShift.{currency}Rates, Market.ParticipationVolatility, "
            + "Market.Macro.{scenario}.{factor}.",
            key => key.StartsWith("Market.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — credit risk", "The one-factor model: the asset correlation ρ, the "
            + "correlation with the Basel remainder, the migration matrix, the LGD by position class "
            + "and the spread curve by rating class; the Basel III standard approach: the factor (8%), the risk weights and the "
            + "derivative add-ons (Kreditrisiko). Keys: Credit.Rho, Credit.Corr, "
            + "Credit.Migration.{from}.{to}, Credit.Lgd.{position class}, Credit.SpreadCurve.{class}, "
            + "Credit.BaselFactor, Credit.RiskWeight.{…}, Credit.AddOn.{risk}.{term}.",
            key => key.StartsWith("Credit.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — life risk", "The shocks of the nine life risk factors (mortality × 1.15, "
            + "longevity × 0.85, disability × 1.25, reactivation × 0.60, costs × 1.25, lapses up and "
            + "down by country, BVG costs and lapses) and their correlations (Leben §4, Table 1). "
            + "Keys: Life.Shock.{Mortality|Longevity|Disability|Reactivation|Costs|CostBvg|"
            + "LapsesSwitzerland|LapsesForeign|LapsesBvg}[Down], Life.Correlation.{factor}|{factor}.",
            key => key.StartsWith("Life.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — non-life risk", "The parameters of the standard "
            + "non-life model by line (Schaden Tab. 6-1 ff.): the PY model and parameter CoVs, the "
            + "CY parameter and single-claim CoVs and the Pareto α of the large losses by "
            + "threshold, the large-loss share, the inflation and the correlations of the lines. "
            + "Keys: NonLife.PyModelCov.{line}, NonLife.PyParameterCov.{line}, "
            + "NonLife.CyParameterCov.{line}.{threshold}, NonLife.SingleClaimCov.{line}.{threshold}, "
            + "NonLife.LargeAlpha.{line}.{threshold}, NonLife.LargeShare.{line}, "
            + "NonLife.Inflation.Year{1|2}, NonLife.InflationG.{line}, NonLife.Correlation.{line}|{line}.",
            key => key.StartsWith("NonLife.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — health risk", "The KTG single-claim "
            + "and parameter CoVs (Kranken §6.2), the correlation of the EK and KTG risks (§7.1) and "
            + "the probabilities of the health scenarios (§5.3). Keys: Health.Ktg.SingleClaimCv, "
            + "Health.Ktg.ParameterCv, Health.Correlation, Health.Scenario.{AS|KTG}.Probability.",
            key => key.StartsWith("Health.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — MVM, expected financial result, run-off and aggregation", "The cost of "
            + "capital rate (6%) and the non-hedgeable market risk factor and threshold of the MVM "
            + "(AVO Art. 30), the expected excess returns and the γ factors of the expected financial result "
            + "(Marktrisiko §4.2), the run-off provision (CHF 15 Mio. + 0.075% of the assets, at most "
            + "CHF 50 Mio.; Leben §3.3.2) and the correlations of the market, credit, life, non-life and "
            + "health results (Aggregation §4.1.1). Keys: Mvm.CostOfCapital, Mvm.NhmrFactor, "
            + "Mvm.NhmrChiThreshold, Efr.Return.{class}, Efr.Gamma.{Life|Other}, RunOff.FixedCost, "
            + "RunOff.AssetShare, RunOff.Cap, Aggregation.Correlation.{module}|{module}.",
            key => key.StartsWith("Mvm.", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("Efr.", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("RunOff.", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("Aggregation.", StringComparison.OrdinalIgnoreCase)),
    ];

    /// <summary>Sections of the SAM tab.</summary>
    public static IReadOnlyList<RegimeParameterSection> Sam(
        RunModel run, CanadaParameterLists lists, IList factorsUsed)
    {
        // All three inputs are checked before use.
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(lists);
        ArgumentNullException.ThrowIfNull(factorsUsed);
        // Missing SAM inputs and settings are created on the run itself.
        run.Sam ??= new SamInputs();
        run.Sam.Settings ??= new SamSettingsInput();
        // Twenty entries: a blank, 1 to 18 written with the invariant culture, then Unrated.
        // Shared by the asset CreditQualityStep, liability ReinsurerCqs and trade
        // CreditQualityStep columns.
        IReadOnlyList<string> grades = [string.Empty, .. Enumerable.Range(1, 18)
            .Select(i => i.ToString(CultureInfo.InvariantCulture)), "Unrated"];
        // Two setting lists, each with a blank first.
        var settingChoices = new Dictionary<string, IReadOnlyList<string>>
        {
            ["InsurerType"] = new[] { string.Empty }.Concat(SamItemCatalog.InsurerTypes).ToArray(),
            ["ValuationBasis"] = new[] { string.Empty }.Concat(SamItemCatalog.ValuationBases).ToArray(),
        };
        // Settings sections lead; the rest are appended with Add in the order written.
        var sections = new List<RegimeParameterSection>(FromObject(
            "Settings",
            "Settings of the SAM tab of the workbook. The switch is on the Overview.",
            run.Sam.Settings, settingChoices: settingChoices));
        // Items title replaces the default Capital items.
        sections.Add(CapitalItems(SamItemCatalog.Items, run.Sam.Items,
            "Items section of the SAM tab of the workbook: the symmetric adjustments and index "
            + "values, the illiquidity premium, expected inflation, the requirements calculated "
            + "outside the tool (interest and equity volatility, credit derivatives, life and "
            + "non-life underwriting, catastrophe Method 1, operational risk, participations), the "
            + "risk mitigation allowances, the deferred tax items, the risk margin, the own funds "
            + "items and deductions, the MCR inputs and filed figures. A blank value takes the "
            + "default in Blank means.",
            "Items"));
        // FactorKey choices are the distinct keys factorsUsed holds now.
        sections.Add(Table("Factor overrides",
            "Factor Overrides section of the SAM tab of the workbook: a row replaces one "
            + "built-in SAM factor or correlation (Prudential Standards FSI 2.2–4.4 and the "
            + "attachments of FSI 4.1 and FSI 4.3). Factors whose citation reads Model "
            + "assumption rest on a reading of the standard; replace them where the insurer reads it otherwise. "
            + "The keys are listed under the Factors used sections.",
            lists.FactorOverrides, typeof(CanadaFactorOverrideInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["FactorKey"] = FactorKeys(factorsUsed),
            }));
        // One section per factor group, then one for the factors no group claims.
        var grouped = new List<Func<string, bool>>();
        // One live view per SamFactorGroups entry, each predicate added to grouped.
        foreach (var (title, description, match) in SamFactorGroups)
        {
            grouped.Add(match);
            // Several SAM groups join prefixes; Market.Property has no trailing dot, so the bare
            // key matches as well.
            sections.Add(Table(title,
                description + " Every factor of the group the last SAM calculation used: the value applied, "
                + "the built-in value and its citation (Model assumption where it says so). Change one with a factor override.",
                new FilteredFactors(factorsUsed, match), typeof(CanadaFactorUsed), editable: false));
        }
        // Keys that no SAM group claims, null keys among them, fall here.
        sections.Add(Table("Factors used — other",
            "Factors of the last SAM calculation outside the groups above.",
            new FilteredFactors(factorsUsed,
                key => !grouped.Any(g => g(key))), typeof(CanadaFactorUsed), editable: false));
        // Only Category and CreditQualityStep offer lists; the other asset columns are typed
        // freely.
        sections.Add(Table("SAM_ columns — Assets",
            "The SAM_ columns of the Assets tab: category, credit quality step, duration, spread shock, "
            + "counterparty, past due, collateral, the policyholders' share and inflation linkage. "
            + "A blank cell takes the default of the column guide.",
            lists.Assets, typeof(SamAssetLineInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["Category"] = new[] { string.Empty }.Concat(SamItemCatalog.AssetCategories).ToArray(),
                ["CreditQualityStep"] = grades,
            }));
        // Five liability lists, ReinsurerCqs reusing the shared grade list.
        sections.Add(Table("SAM_ columns — Liabilities",
            "The SAM_ columns of the Liabilities tab: business and life product, group business, surrender value, illiquidity premium and inflation linkage, "
            + "the simplified life inputs (capital at risk, decrement rate), expenses, assets under management and earned premiums, the non-life line, component, premiums and "
            + "catastrophe Method 2 premium, and the reinsurers' credit quality step.",
            lists.Liabilities, typeof(SamLiabilityLineInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["Business"] = new[] { string.Empty }.Concat(SamItemCatalog.Businesses).ToArray(),
                ["Product"] = new[] { string.Empty }.Concat(SamItemCatalog.LifeProducts).ToArray(),
                ["Line"] = new[] { string.Empty }.Concat(SamItemCatalog.NonLifeLines).ToArray(),
                ["Component"] = new[] { string.Empty }.Concat(SamItemCatalog.Components).ToArray(),
                ["ReinsurerCqs"] = grades,
            }));
        // The other liability table takes its rows from lists.Regions with
        // SamOtherLiabilityLineInput as row type, offering only the tier list with a blank first.
        sections.Add(Table("SAM_ columns — Other liabilities",
            "The SAM_OwnFundsTier column of the Other Liabilities tab: the tier of a subordinated liability counted as own funds (FSI 2.3). A blank cell is a liability.",
            lists.Regions, typeof(SamOtherLiabilityLineInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["OwnFundsTier"] = new[] { string.Empty }.Concat(SamItemCatalog.OwnFundsTiers).ToArray(),
            }));
        // Trades reuse the grade list for their credit quality step.
        sections.Add(Table("SAM_ columns — Trades",
            "The SAM_ columns of the derivatives and financing trades (the Derivative details and Securities financing details tables on Assets): the counterparty's credit quality step and the collateral.",
            lists.Trades, typeof(SamTradeLineInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["CreditQualityStep"] = grades,
            }));
        // Settings, Items, Factor overrides, the factor groups, the catch-all and four column
        // tables.
        return sections;
    }

    /// <summary>The patterns, titles and descriptions of the grouped SAM factor sections, in a
    /// fixed order (parameters that no group claims fall into the section after these).</summary>
    private static readonly (string Title, string Description, Func<string, bool> Match)[] SamFactorGroups =
    [
        ("Factors used — BSCR aggregation and deferred taxes",
            "The correlations of the market, life and non-life underwriting risks in the BSCR (FSI 4 section 6) "
            + "and the tax rate of the loss-absorbing capacity of deferred taxes (FSI 4 Attachment 5). "
            + "Keys: Bscr.Correlation.{Market.Life|Market.NonLife|Life.NonLife}, DeferredTax.Rate.",
            key => key.StartsWith("Bscr.", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("DeferredTax.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — interest rate risk",
            "The relative upward and downward shocks of the nominal and real spot curves by term (FSI 4.1 Attachment 3 Parts A and B, "
            + "0.25 to 30 years), the minimum change of one point (5.11), the correlation of the nominal and real curves and "
            + "of the curves and volatility, and the expected inflation of a derived real curve (FSI 4.1 section 5). "
            + "Keys: Market.Interest.{Nominal|Real}.{Up|Down}.{0.25|0.5|1 … 30}, Market.Interest.MinimumChange, "
            + "Market.Interest.Correlation.{Nominal.Real|Curve.Volatility}, Market.Interest.ExpectedInflation.",
            key => key.StartsWith("Market.Interest.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — equity, property and currency risk",
            "The equity shocks of the Global, SA, Infrastructure and Other categories, the symmetric adjustment's cap, weight and b, "
            + "the infrastructure share, the correlations of the categories and of price and volatility (FSI 4.1 section 6), the property shock "
            + "(section 7) and the currency shocks (section 8). "
            + "Keys: Market.Equity.{Global|Sa|Infrastructure|Other}, Market.Equity.SymmetricAdjustment.{Cap|Weight|B.Global|B.Sa|Infrastructure}, "
            + "Market.Equity.Correlation.{Categories|Price.Volatility}, Market.Property, Market.Currency.{Depreciation|Appreciation}.",
            key => key.StartsWith("Market.Equity.", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("Market.Property", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("Market.Currency.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — spread and default risk",
            "The spread factors by credit quality step and modified duration (FSI 4.1 Attachment 4 Part A), the step an unrated issuer is read at (model assumption), LGD_adj (Part D), "
            + "the infrastructure share (A.6) and the rand government bonds (Part B.1); the probabilities of default of the 18 steps, the type 1 multiplier, the LGD ratios of "
            + "reinsurance, derivatives and other assets (model assumptions: 9.22 by the nature of the exposure), the type 2 factors, the type 3 factors of cash at banks and the "
            + "correlation of types 1 and 2 (FSI 4.1 section 9). "
            + "Keys: Market.Spread.Step{1 … 18}.{1|2|3|5|10|15|20}, Market.Spread.{UnratedStep|LgdAdjustment|InfrastructureShare|SaGovernmentRand}, "
            + "Market.Default.Pd.Step{1 … 18}, Market.Default.Type1.Multiplier, Market.Default.Lgd.{Reinsurance|Derivative|Other}, Market.Default.Type2, "
            + "Market.Default.Type2.PastDue, Market.Default.Type3.Step{1 … 18}, Market.Default.Correlation.Type1.Type2.",
            key => key.StartsWith("Market.Spread.", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("Market.Default.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — concentration and illiquidity premium risk",
            "The concentration thresholds (3% and 1.5%; 10% and 5% for cash and short-term deposits at South African banks) and the factors g by step (FSI 4.1 10.5–10.8), the LGD ratio "
            + "of the exposure-at-default of debt, cash and deposits (10.6, a model assumption), the covered bond and single property thresholds and the property g (Attachment 5), and the "
            + "fall of the illiquidity premium (section 11). "
            + "Keys: Market.Concentration.Threshold.{Steps1To9|Steps10To18}[.SaBank], Market.Concentration.Threshold.{CoveredBond|Property}, "
            + "Market.Concentration.Factor.{Step1 … Step18|Unrated|Property}, Market.Concentration.Lgd, Market.Illiquidity.Fall.",
            key => key.StartsWith("Market.Concentration.", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("Market.Illiquidity.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — market correlation",
            "The correlations of the seven market risk sub-modules and the switches A (interest rate) and B (currency) of FSI 4.1 4.8. "
            + "Keys: Market.Correlation.A.{Up|Down}, Market.Correlation.B.{Depreciation|Appreciation}, "
            + "Market.Correlation.{Interest.Currency|Equity.Property|Equity.SpreadDefault|Property.SpreadDefault|Property.Currency|SpreadDefault.Currency|SpreadDefault.Illiquidity}.",
            key => key.StartsWith("Market.Correlation.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — life underwriting risk",
            "The stresses of FSI 4.2 (mortality, longevity, disability-morbidity, lapse, expense, "
            + "catastrophe and retrenchment), the simplified calculations of Attachments 1–7 and CorrLife (4.9). "
            + "Keys: Life.{Mortality|Longevity|Retrenchment|Expense}, Life.Longevity.Improvement, "
            + "Life.Disability.{Incidence|Recovery}, Life.Medical.{Claims|Inflation}, "
            + "Life.Lapse.{Level|Mass|Mass.Group|Combined.Dampening}, "
            + "Life.ExpenseInflation.{Absolute|Relative}, Life.Catastrophe.{…}, "
            + "Life.Simplified.{Mortality|Longevity|Disability|Retrenchment|Growth}, "
            + "Life.Correlation.{risk}.{risk}.",
            key => key.StartsWith("Life.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — non-life underwriting risk",
            "The premium and reserve risk multiplier, α and the diversification base, the standard deviations by (sub-)line (FSI 4.3 Attachment 4) and the correlations CorrSlb of the "
            + "(sub-)lines (Attachment 6), the correlations of the sub-modules (4.8) and the Method 2 catastrophe factors of the 18 events (7.30). "
            + "Keys: NonLife.PremiumReserve.{Multiplier|Alpha}, NonLife.Diversification.Base, NonLife.Sigma.{Premium|Reserve}.{1a … 17iv|18a|18b|18c}, "
            + "NonLife.Correlation.{sub-line}.{sub-line} (e.g. NonLife.Correlation.1a.1b), "
            + "NonLife.Correlation.{PremiumReserve.Catastrophe|PremiumReserve.Lapse|Lapse.Catastrophe}, "
            + "NonLife.Catastrophe.Event{1 … 18}.",
            key => key.StartsWith("NonLife.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — operational risk",
            "The premium, growth and technical provision factors, the cap of 30% of the BSCR and the investment business requirement (expenses and the AUM bands by category) of FSI 4.4. "
            + "Keys: Operational.Premium.{Life|NonLife|Growth}, Operational.Provisions.{Life|NonLife}, Operational.Cap, Operational.Investment.Expense, "
            + "Operational.Aum.Category{1|2|3}.Band{n}.",
            key => key.StartsWith("Operational.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — minimum capital requirement",
            "The floor and cap of 25% and 45% of the SCR, the absolute minimum (R15 million, R30 million for a composite reinsurer, or 25% of the operating expenses), "
            + "the life factors C.1.1 to C.4 and the non-life α and β by class (FSI 3). "
            + "Keys: Mcr.{Floor|Cap}, Mcr.Absolute, Mcr.Absolute.CompositeReinsurer, Mcr.Absolute.ExpenseShare, Mcr.Life.{C11|C12|C21|C22|C3|C4}, Mcr.NonLife.{class}.{TechnicalProvisions|Premiums}.",
            key => key.StartsWith("Mcr.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — technical provisions and own funds",
            "The cost of capital rate of the risk margin (6%, FSI 2.2 14.14), the illiquidity premium cap (50 bp, 13.8), the tier limits for "
            + "the SCR and the MCR and the share of intangible assets deducted (FSI 2.3). "
            + "Keys: TechnicalProvisions.CostOfCapital, TechnicalProvisions.IlliquidityPremium.Cap, OwnFunds.Scr.{Tier1Minimum|Tier3Maximum|Tier2Tier3Maximum}, "
            + "OwnFunds.Tier1RestrictedMaximum, OwnFunds.Mcr.Tier1Minimum, OwnFunds.IntangibleDeduction.",
            key => key.StartsWith("TechnicalProvisions.", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("OwnFunds.", StringComparison.OrdinalIgnoreCase)),
    ];

    /// <summary>Sections of the S&amp;P tab.</summary>
    public static IReadOnlyList<RegimeParameterSection> SandP(
        RunModel run, SandPParameterLists lists, IList factorsUsed)
    {
        // All three inputs are checked; lists is a SandPParameterLists here.
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(lists);
        ArgumentNullException.ThrowIfNull(factorsUsed);
        // Missing SandP inputs and settings are created on the run itself.
        run.SandP ??= new SandPInputs();
        run.SandP.Settings ??= new SandPSettingsInput();
        // Rating keys come from the engine's factor class, with a blank first; used for
        // ReinsurerRating and the trade RatingInput column.
        IReadOnlyList<string> ratings = [string.Empty, .. MimeNo.Engine.SandP.SandPFactors.RatingKeys];
        // Regions from the same engine class, with a blank first; shared by the Non-life lines
        // table and the liability Region column.
        IReadOnlyList<string> regions = [string.Empty, .. MimeNo.Engine.SandP.SandPFactors.Regions];
        // Only InsurerType offers a list among the settings.
        var settingChoices = new Dictionary<string, IReadOnlyList<string>>
        {
            ["InsurerType"] = new[] { string.Empty }.Concat(SandPItemCatalog.InsurerTypes).ToArray(),
        };
        // Settings sections lead; the rest are appended with Add.
        var sections = new List<RegimeParameterSection>(FromObject(
            "Settings",
            "Settings of the S&P tab of the workbook. The switch is on the Overview.",
            run.SandP.Settings, settingChoices: settingChoices));
        // Items title replaces the default Capital items.
        sections.Add(CapitalItems(SandPItemCatalog.Items, run.SandP.Items,
            "Items section of the S&P tab of the workbook: total adjusted capital (common equity "
            + "and the adjustments of Table 1, hybrids and debt-funded capital), the interest rate "
            + "inputs of chart 5, the catastrophe losses of chart 6, the life and product-specific "
            + "inputs (variable annuities, ring-fenced funds, long-term health, the value in "
            + "force), the US dollar rate and the regulatory breach flag. "
            + "A blank value takes the default in Blank means.",
            "Items"));
        // FactorKey choices are a snapshot of the distinct keys in factorsUsed.
        sections.Add(Table("Factor overrides",
            "Factor Overrides section of the S&P tab of the workbook: a row replaces one "
            + "built-in S&P charge, correlation or parameter (criteria of 15 November 2023, Tables "
            + "1-42). A charge's key ends in its level (99.99, 99.95, 99.8 or 99.5). The keys are "
            + "listed under the Factors used sections.",
            lists.FactorOverrides, typeof(CanadaFactorOverrideInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["FactorKey"] = FactorKeys(factorsUsed),
            }));
        // One section per factor group, then one for the factors no group claims.
        var grouped = new List<Func<string, bool>>();
        // One live view per SandPFactorGroups entry, in its order.
        foreach (var (title, description, match) in SandPFactorGroups)
        {
            grouped.Add(match);
            // Most SandP groups join two prefixes; a key matched by two groups appears in both.
            sections.Add(Table(title,
                description + " Every factor of the group the last S&P calculation used: the value applied, "
                + "the built-in value and its citation. Change one with a factor override.",
                new FilteredFactors(factorsUsed, match), typeof(CanadaFactorUsed), editable: false));
        }
        // Keys that no group claims, null keys among them, fall here.
        sections.Add(Table("Factors used — other",
            "Factors of the last S&P calculation outside the groups above.",
            new FilteredFactors(factorsUsed, key => !grouped.Any(g => g(key))),
            typeof(CanadaFactorUsed), editable: false));
        // Region reuses the shared region list.
        sections.Add(Table("Non-life lines",
            "Non-life Lines section of the S&P tab of the workbook: net premiums and net loss reserves "
            + "by region and line of Tables 18-19. When given, they replace the volumes the "
            + "liability blocks give.",
            lists.NonLifeLines, typeof(SandPNonLifeVolumeInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["Region"] = regions,
            }));
        // No choice map, so every column of this table is typed freely.
        sections.Add(Table("Economic risk groups",
            "Economic Risk Groups section of the S&P tab of the workbook: a country and its group 1-10, replacing or adding to the built-in groups (step 4 of the rating inputs of unrated holdings).",
            lists.EconomicRiskGroups, typeof(SandPEconomicRiskGroupInput), true, true));
        // Class, Sector and MortgageStatus get a blank first; the other asset columns are typed
        // freely.
        sections.Add(Table("SP_ columns — Assets",
            "The SP_ columns of the Assets tab: the S&P asset class, recovery category, rating input, sector, tenor, country, equity and real estate groups, "
            + "and the loan-to-value, debt service coverage and status of a mortgage. A blank cell takes the default of the column guide.",
            lists.Assets, typeof(SandPAssetLineInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["Class"] = new[] { string.Empty }.Concat(SandPItemCatalog.AssetClasses).ToArray(),
                ["Sector"] = new[] { string.Empty }.Concat(SandPItemCatalog.Sectors).ToArray(),
                ["MortgageStatus"] = new[] { string.Empty }.Concat(SandPItemCatalog.MortgageStatuses).ToArray(),
            }));
        // Six liability lists; Region and ReinsurerRating reuse the shared lists.
        sections.Add(Table("SP_ columns — Liabilities",
            "The SP_ columns of the Liabilities tab: life or non-life, the region and line of Tables 18-19, the premiums and reserves, the life risk and "
            + "market, the net amount at risk, the longevity and other life categories, the disability product, the claims and claim reserves, the reserve confidence and "
            + "the reinsurers' rating and share.",
            lists.Liabilities, typeof(SandPLiabilityLineInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["Business"] = new[] { string.Empty }.Concat(SandPItemCatalog.Businesses).ToArray(),
                ["Region"] = regions,
                ["LifeRisk"] = new[] { string.Empty }.Concat(SandPItemCatalog.LifeRisks).ToArray(),
                ["Market"] = new[] { string.Empty }.Concat(SandPItemCatalog.Markets).ToArray(),
                ["DisabilityProduct"] = new[] { string.Empty }.Concat(SandPItemCatalog.DisabilityProducts).ToArray(),
                ["ReinsurerRating"] = ratings,
            }));
        // The trade RatingInput column reuses the shared rating keys.
        sections.Add(Table("SP_ columns — Trades",
            "The SP_ columns of the derivatives and financing trades (the Derivative details "
            + "and Securities financing details tables on Assets): the counterparty's "
            + "rating input and whether the exposure is material.",
            lists.Trades, typeof(SandPTradeLineInput),
            true, true, new Dictionary<string, IReadOnlyList<string>>
            {
                ["RatingInput"] = ratings,
            }));
        // Settings, Items, Factor overrides, the factor groups, the catch-all and five tables.
        return sections;
    }

    /// <summary>The patterns, titles and descriptions of the grouped S&amp;P factor sections, in a
    /// fixed order (see <see cref="SandP"/>); parameters that no group claims fall into the
    /// section after these.</summary>
    private static readonly (string Title, string Description, Func<string, bool> Match)[] SandPFactorGroups =
    [
        ("Factors used — credit risk", "The charges of bonds and loans by recovery category, tenor and rating (Tables 3-6), of mortgages (Tables 7-8), reinsurance and the contingent reinsurance on catastrophe and pandemic recoveries (Tables 9-10), bank deposits, deposits with cedents and other chargeable assets (Tables 11-13), and 100% for the other assets. "
            + "Keys: Credit.Bond.{1-4}.{0-1y|1-5y|5-10y|10-20y|20y+}.{AAA … D}.{level}, Credit.CommercialMortgage.{Ltv60|Ltv60To80|Ltv80}.{status}.{level}, "
            + "Credit.ResidentialMortgage.{…}.{level}, Credit.Reinsurance.{rating}.{level}, Credit.ContingentReinsurance.{level}, Credit.BankDeposit.{band}.{level}, "
            + "Credit.DepositsWithCedents.{level}, Credit.OtherChargeable.{level}, Other.Assets.{level}.",
            key => key.StartsWith("Credit.", StringComparison.OrdinalIgnoreCase) || key.StartsWith("Other.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — market risk", "The equity charges by market group, listed or not, and of infrastructure (Table 14), the real estate charges (Table 15), the yield stresses by category (Table 16) and the duration mismatch by group (Table 17) with the floors of chart 5. "
            + "Keys: Market.Equity.{Listed|Unlisted}.{1-4}.{level}, Market.Equity.Infrastructure.{1-2}.{level}, Market.RealEstate.{Investment|OwnerOccupied}.{1-4}.{level}, "
            + "Market.Interest.YieldStress.{1-5}.{Up|Down}.{level}, Market.Interest.Mismatch.{A-F}, Market.Interest.{MinimumMismatch|CompanySpecificFloor|Step2Floor|CapitalDurationFloor|NonLifeMismatchShare}.",
            key => key.StartsWith("Market.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — non-life and natural catastrophe risk", "The premium and reserve charges of each line of each region (Tables 18-19), mortgage insurance (Table 20), the multiplier of nonproportional reinsurance, and the catastrophe scaling, OEP uplift, industry ratios and step 3 shares of chart 6. "
            + "Keys: NonLife.{Premium|Reserve}.{region}.{line code}.{level}, NonLife.MortgageInsurance.{Premium|Reserve}.{level}, NonLife.NonProportionalMultiplier, NatCat.Scaling.{level}, NatCat.{OepUplift|IndustryLossRatio|IndustryExpenseRatio|Step3PropertyShare|Step3TotalShare}.",
            key => key.StartsWith("NonLife.", StringComparison.OrdinalIgnoreCase) || key.StartsWith("NatCat.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — life and product-specific risks", "The mortality and critical illness charges by market and tier of the net amount at risk (Tables 21-24), disability and long-term care (Tables 25-26), longevity with the reductions for prudent reserves (Table 27), other life (Table 28), pandemic (Table 29), long-term health (Table 30), the value in force (Table 31), and the variable annuity and ring-fenced fund parameters. "
            + "Keys: Life.{Mortality|CriticalIllness}.{HighlyDeveloped|LessDeveloped}.{First50bn|Next200bn|Over250bn}.{level}, Life.Disability.{product}.{First50m|Over50m}.{level}, "
            + "Life.Longevity.{1-3}.{level}, Life.OtherLife.{1-3}.{level}, Life.{Pandemic|LongTermHealth|ValueInForce}.{level}, Product.VariableAnnuity.{Cte|MaxHedgeCredit}, Product.RingFenced.Scaling.{level}.",
            key => key.StartsWith("Life.", StringComparison.OrdinalIgnoreCase) || key.StartsWith("Product.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — diversification", "The correlations of premium and reserve risk (Table 32), of the non-life categories (Table 33), the life risks (Table 34), the market risks (Table 35) and the risk categories (Table 36; life technical and pandemic risk at the implied correlation), and the haircuts on the diversification credit (30%, 20%, 10%, none at 99.5%). "
            + "Keys: Diversification.NonLife.Premium.Reserve, Diversification.NonLife.{category}.{category}, Diversification.Life.{risk}.{risk}, Diversification.Market.{risk}.{risk}, Diversification.Categories.{category}.{category}, Diversification.Haircut.{level}.",
            key => key.StartsWith("Diversification.", StringComparison.OrdinalIgnoreCase)),
        ("Factors used — total adjusted capital and the capital and earnings category", "The limits of hybrids and debt-funded capital in TAC (Table 2), the haircut on the assets of a non-operating holding company, and the shortfalls below the 99.5% requirement that separate Fair, Marginal and Weak (Insurers Rating Methodology, Table 8). "
            + "Keys: Tac.Hybrid.{HighEquityLimit|IntermediateEquityLimit|ExcessThreshold|AllHybridThreshold}, Tac.DebtFundedLimit, Tac.NohcHaircut[.Weak], CapitalEarnings.{FairShortfall|MarginalShortfall}.",
            key => key.StartsWith("Tac.", StringComparison.OrdinalIgnoreCase) || key.StartsWith("CapitalEarnings.", StringComparison.OrdinalIgnoreCase)),
    ];

    /// <summary>A table of item definitions with their values in <paramref name="items"/>.</summary>
    private static RegimeParameterSection CapitalItems(
        IEnumerable<CanadaItemDefinition> definitions, Dictionary<string, double?> items,
        string description, string title = "Capital items")
    {
        // One row per definition in the catalog's order, each built with the same items
        // dictionary. The rows are materialised into a list here, so a definition added to the
        // catalog later shows only when the sections are built again. The table is editable and of
        // fixed length.
        return Table(title, description,
            definitions.Select(d => new CanadaCapitalItemRow(d, items)).ToList(),
            typeof(CanadaCapitalItemRow));
    }

    /// <summary>The rating rows followed by Unrated.</summary>
    private static IReadOnlyList<string> RatingChoices()
    {
        // A new list on each call: the catalog's rating rows in their order followed by Unrated,
        // so with rows r1 and r2 it holds r1, r2 and Unrated, with no blank entry.
        return [.. CanadaItemCatalog.RatingRows, "Unrated"];
    }

    /// <summary>The distinct keys of the factors used, sorted without regard to case.</summary>
    public static IReadOnlyList<string> FactorKeys(IList factorsUsed)
    {
        // Only CanadaFactorUsed items are read; other objects in the list are ignored, and null or
        // empty keys are dropped. Distinct keeps the first spelling met, so Pca.X and pca.x give
        // one entry, and the result is sorted ignoring case. An empty factorsUsed gives an empty
        // choice list.
        return factorsUsed.OfType<CanadaFactorUsed>()
            .Select(x => x.FactorKey ?? string.Empty)
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>The public readable, non-indexed properties not marked JsonIgnore, in declaration order.</summary>
    public static IEnumerable<PropertyInfo> Properties(Type type)
    {
        // Inherited public properties are included. JsonIgnore also counts when it sits on an
        // overridden base member, because inherit is true. Ordering by MetadataToken is what gives
        // the declaration order within a class.
        return type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p.GetIndexParameters().Length == 0
                && p.GetMethod?.IsPublic == true
                && !p.IsDefined(typeof(JsonIgnoreAttribute), true))
            .OrderBy(p => p.MetadataToken);
    }

    /// <summary>Whether a type is edited as one cell.</summary>
    public static bool IsSimple(Type type)
    {
        // Nullable wrappers are looked through, so int? counts as simple like int.
        var underlying = Nullable.GetUnderlyingType(type) ?? type;
        // Primitive covers bool, char and the built-in numeric types. Enums, string, decimal and
        // the date, time-span and Guid structs are added one by one because they are not
        // primitive. Anything else, arrays and classes included, is handled as a table or a nested
        // block.
        return underlying.IsPrimitive || underlying.IsEnum || underlying == typeof(string)
            || underlying == typeof(decimal) || underlying == typeof(DateTime)
            || underlying == typeof(DateTimeOffset) || underlying == typeof(TimeSpan)
            || underlying == typeof(Guid);
    }

    /// <summary>The element type of an array or sequence type, or null.</summary>
    public static Type? ElementType(Type type)
    {
        // Arrays are handled first, since their element type comes straight from the type.
        if (type.IsArray)
        {
            return type.GetElementType();
        }

        // A type that is itself IEnumerable<T> is taken as is, since GetInterfaces does not list
        // the type itself; otherwise the first IEnumerable<> interface found is used. String
        // yields char, which IsSimple accepts, so strings never become tables.
        var enumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
            ? type
            : type.GetInterfaces().FirstOrDefault(i =>
                i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
        // Null when no generic sequence interface exists, e.g. for ArrayList or a plain object,
        // which makes the callers skip the table branch.
        return enumerable?.GetGenericArguments()[0];
    }

    /// <summary>
    /// Titles is looked up by the full name first, else the part after the prefix is humanized.
    /// ForPrefix only calls this for names that start with the prefix, so Substring stays in range.
    /// </summary>
    private static string TitleOf(string propertyName, string prefix)
    {
        return Titles.TryGetValue(propertyName, out var title)
            ? title
            : Humanize(propertyName.Substring(prefix.Length));
    }

    /// <summary>A property name as words, with the known abbreviations spelled properly.</summary>
    public static string Humanize(string name, bool lowerFirst = false)
    {
        // Null, empty or whitespace gives an empty title instead of throwing.
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        // SandP is rewritten to S&P before splitting so it stays one word. The pattern breaks
        // between a lower-case letter or digit and a capital, before the last capital of a run
        // that is followed by a lower-case letter, and at underscores: BSCRSettings_Curve gives
        // BSCR, Settings and Curve. Empty pieces, e.g. from a doubled underscore, are dropped.
        var words = Regex.Split(
                name.Trim().Replace("SandP", "S&P", StringComparison.Ordinal),
                "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])|_")
            .Where(w => w.Length > 0)
            .ToList();
        for (var i = 0; i < words.Count; i++)
        {
            var word = words[i];
            // Acronyms are matched ignoring case, so Bscr, BSCR and bscr all print BSCR. Entries
            // that map to themselves, such as Id and S&P, exist only to stop the lower-casing
            // below; S&P would not pass the all-capitals test because of the ampersand.
            if (Acronyms.TryGetValue(word, out var acronym))
            {
                words[i] = acronym;
            }
            else if (word.All(char.IsUpper) && word.Length > 1)
            {
                // A run of two or more capitals that Acronyms does not know is kept as typed, e.g.
                // XYZ. A single capital is not such a run, so the A of ClassA is lowered, giving
                // Class a.
                continue;
            }
            else
            {
                // The first word is capitalised unless lowerFirst asks otherwise, and every later
                // word is lowered: NonLifeLines gives Non life lines, and with lowerFirst non life
                // lines.
                words[i] = i != 0 || lowerFirst
                    ? word.ToLowerInvariant()
                    : char.ToUpperInvariant(word[0]) + word.Substring(1).ToLowerInvariant();
            }
        }

        // The two replacements join the split of NonLife back with a hyphen; both casings are
        // needed because the first word may be capitalised or lowered, giving Non-life lines or
        // non-life lines.
        return string.Join(" ", words)
            .Replace("Non life", "Non-life", StringComparison.Ordinal)
            .Replace("non life", "non-life", StringComparison.Ordinal);
    }

    /// <summary>The kind of value a column takes, as shown to the user.</summary>
    public static string TypeLabel(Type type)
    {
        // Only Nullable<T> gets the blank suffix; reference types such as string are not
        // Nullable<T>, so Text never carries it.
        var nullable = Nullable.GetUnderlyingType(type) is not null;
        var underlying = Nullable.GetUnderlyingType(type) ?? type;
        // int and long read Whole number; every type not named here, short, byte and decimal among
        // them, falls to Number.
        var label = underlying == typeof(string) ? "Text"
            : underlying == typeof(bool) ? "TRUE / FALSE"
            : underlying.IsEnum ? "Choice"
            : underlying == typeof(DateTime) ? "Date"
            : underlying == typeof(int) || underlying == typeof(long) ? "Whole number"
            : "Number";
        // For example int? gives Whole number (blank allowed) and bool gives TRUE / FALSE.
        return nullable ? label + " (blank allowed)" : label;
    }

    /// <summary>A value as invariant text.</summary>
    public static string Format(object? value)
    {
        // Cases are tried in order, so DateTime is caught before the IFormattable case, which
        // would print it in its default general form. G15 drops binary noise: 0.1 + 0.2 prints
        // 0.3. Dates at midnight print as yyyy-MM-dd, others add HH:mm, and bool prints True or
        // False, which bool.TryParse in Parse reads back. Integers and enums go through
        // IFormattable with the invariant culture, giving plain digits and member names.
        return value switch
        {
            null => string.Empty,
            double d => d.ToString("G15", CultureInfo.InvariantCulture),
            float f => f.ToString("G7", CultureInfo.InvariantCulture),
            decimal m => m.ToString(CultureInfo.InvariantCulture),
            DateTime date => date.TimeOfDay == TimeSpan.Zero
                ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            bool b => b ? "True" : "False",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty,
        };
    }

    /// <summary>
    /// Reads a number in invariant form, else in the current culture, else with comma groups
    /// and a point; thousands separators must sit in groups of three.
    /// </summary>
    public static bool TryParseNumber(string? text, out double value)
    {
        // value is set first so every false return leaves it at 0.
        value = 0d;
        var trimmed = (text ?? string.Empty).Trim();
        // Blank or whitespace text is not a number here; Parse handles blank text before it calls
        // this method.
        if (trimmed.Length == 0)
        {
            return false;
        }

        // The invariant parse comes first and takes no group separator, so 1.5 is always one and a
        // half, and 1.234 reads as 1.234 even where the current culture groups with points.
        if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            return true;
        }

        // Second try: the current culture with group separators allowed, but only after
        // ValidGroups has accepted the grouping. In a culture with point groups and a comma
        // decimal, 1.234,5 passes the check and reads as 1234.5, while 1.2,5 fails it.
        var format = CultureInfo.CurrentCulture.NumberFormat;
        if (ValidGroups(trimmed, format.NumberGroupSeparator, format.NumberDecimalSeparator)
            && double.TryParse(trimmed, NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.CurrentCulture, out value))
        {
            return true;
        }

        // Last try: comma groups with a point decimal under the invariant culture, so 1,234,567.8
        // is read as 1234567.8 whatever the current culture; 12,34 still fails because its
        // grouping is wrong.
        return ValidGroups(trimmed, ",", ".")
            && double.TryParse(trimmed, NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Reads typed text as a value of <paramref name="type"/>: numbers as <see cref="TryParseNumber"/>
    /// reads them, TRUE / FALSE, an enum member's name, a date. Blank text is null where the type
    /// allows it.
    /// </summary>
    /// <exception cref="FormatException">The text is not a value of the type; the message names the input.</exception>
    public static object? Parse(string? text, Type type, string name)
    {
        // underlying is non-null only for Nullable<T>; it decides below whether blank text may
        // become null.
        var underlying = Nullable.GetUnderlyingType(type);
        var target = underlying ?? type;
        // Strings take the text untouched, spaces included, and null becomes empty, so a text cell
        // is never null and never rejected.
        if (target == typeof(string))
        {
            return text ?? string.Empty;
        }

        var trimmed = (text ?? string.Empty).Trim();
        // Blank text becomes null for a Nullable<T> or any reference type; a plain value type such
        // as double throws with the input's name and the expected kind, e.g. Rate: enter a value
        // (Number).
        if (trimmed.Length == 0)
        {
            return underlying is not null || !type.IsValueType
                ? null
                : throw new FormatException($"{name}: enter a value ({TypeLabel(type)}).");
        }

        // bool.TryParse accepts True or False in any case; a word such as yes falls to the final
        // error, because the number branch excludes bool.
        if (target == typeof(bool) && bool.TryParse(trimmed, out var flag))
        {
            return flag;
        }

        // Enum.TryParse also accepts digits and comma-joined names; IsDefined then rejects any
        // number or combination that is not a single declared member, so 42 is refused for an enum
        // with no member of that value.
        if (target.IsEnum && Enum.TryParse(target, trimmed, ignoreCase: true, out var member)
            && Enum.IsDefined(target, member!))
        {
            return member;
        }

        // The invariant culture is tried before the current one, so yyyy-MM-dd text written by
        // Format reads back the same on any machine.
        if (target == typeof(DateTime)
            && (DateTime.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                || DateTime.TryParse(trimmed, CultureInfo.CurrentCulture, DateTimeStyles.None, out date)))
        {
            return date;
        }

        // Numbers are tried only for types not handled above, so bad text for a bool, enum or date
        // goes straight to the final error instead of being read as a number.
        if (target != typeof(bool) && !target.IsEnum && target != typeof(DateTime)
            && TryParseNumber(trimmed, out var number))
        {
            try
            {
                // A whole-number type takes only whole numbers in its range; ChangeType would round.
                if (target == typeof(int) || target == typeof(long) || target == typeof(short) || target == typeof(byte))
                {
                    // 3.0 passes and converts to 3; 3.5 is refused with the whole-number message,
                    // which is not an OverflowException and so leaves the try as it is. A whole
                    // value beyond the type's range, such as 1e10 for int, makes ChangeType throw
                    // OverflowException.
                    return number == Math.Floor(number)
                        ? Convert.ChangeType(number, target, CultureInfo.InvariantCulture)
                        : throw new FormatException($"{name}: '{trimmed}' is not a whole number.");
                }

                // Other targets, double, float or decimal among them, take the parsed double
                // through ChangeType; a double too large for decimal overflows here as well.
                return Convert.ChangeType(number, target, CultureInfo.InvariantCulture);
            }
            catch (OverflowException)
            {
                // Overflow is turned into a FormatException naming the input, so callers catch one
                // exception type for every bad entry.
                throw new FormatException($"{name}: '{trimmed}' is out of range.");
            }
        }

        // Reached for any text no branch accepted; the label is lowered into the sentence, so for
        // int? the message reads Count: 'abc' is not a whole number (blank allowed).
        throw new FormatException($"{name}: '{trimmed}' is not a {TypeLabel(type).ToLowerInvariant()}.");
    }

    private static bool ValidGroups(string number, string groupSeparator, string decimalSeparator)
    {
        // A culture with no group separator has no grouping to check.
        if (string.IsNullOrEmpty(groupSeparator))
        {
            return true;
        }

        // The decimal separator marks off the fraction, which is not checked; with no decimal
        // separator in the text, the whole text is the whole part.
        var point = string.IsNullOrEmpty(decimalSeparator)
            ? -1
            : number.IndexOf(decimalSeparator, StringComparison.Ordinal);
        var whole = point >= 0 ? number.Substring(0, point) : number;
        // A whole part with no group separator passes, so plain 1234 is never rejected here.
        if (!whole.Contains(groupSeparator, StringComparison.Ordinal))
        {
            return true;
        }

        // The first group holds one to three digits, not starting with 0, and every later group
        // exactly three, with an optional sign. "1,234,567" passes; "12,34", "1,2345" and "0,045" fail.
        return Regex.IsMatch(whole, @"^[+-]?[1-9]\d{0,2}(" + Regex.Escape(groupSeparator) + @"\d{3})+$");
    }

    /// <summary>The titles the Settings labels are already proper names for.</summary>
    private static readonly Dictionary<string, string> Titles = new(StringComparer.Ordinal)
    {
        ["BermudaBscrSettings"] = "BSCR settings",
        ["BermudaCurves"] = "Bermuda curves",
        ["BermudaItemOverrides"] = "Item overrides",
        ["NaicRbcSettings"] = "RBC settings",
        ["NaicLineItems"] = "NAIC_ columns and entity items",
    };

    /// <summary>The well-known abbreviations and their proper spelling.</summary>
    private static readonly Dictionary<string, string> Acronyms =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Bscr"] = "BSCR",
            ["Rbc"] = "RBC",
            ["Va"] = "VA",
            ["Pc"] = "P&C",
            ["Ecr"] = "ECR",
            ["Ebs"] = "EBS",
            ["Sba"] = "SBA",
            ["Tac"] = "TAC",
            ["Acl"] = "ACL",
            ["Avr"] = "AVR",
            ["Imr"] = "IMR",
            ["Dta"] = "DTA",
            ["Csm"] = "CSM",
            ["Lic"] = "LIC",
            ["Pml"] = "PML",
            ["Fx"] = "FX",
            ["Naic"] = "NAIC",
            ["Bma"] = "BMA",
            ["Ics"] = "ICS",
            ["Cqs"] = "CQS",
            ["Lt"] = "LT",
            ["Bel"] = "BEL",
            ["Tvog"] = "TVOG",
            ["Cic"] = "CIC",
            ["Isin"] = "ISIN",
            ["Lob"] = "LoB",
            ["Rbc0"] = "RBC0",
            ["Id"] = "Id",
            ["Ids"] = "Ids",
            ["Gmwb"] = "GMWB",
            ["Gmmb"] = "GMMB",
            ["Gmdb"] = "GMDB",
            ["Ytm"] = "YTM",
            ["Oci"] = "OCI",
            ["Hk"] = "HK",
            ["Fdb"] = "FDB",
            ["Moce"] = "MOCE",
            ["Ma"] = "MA",
            ["Sg"] = "SG",
            ["Pad"] = "PAD",
            ["Ip"] = "IP",
            ["Sst"] = "SST",
            ["Mvm"] = "MVM",
            ["Efr"] = "EFR",
            ["Urr"] = "URR",
            ["Cov"] = "CoV",
            ["Py"] = "PY",
            ["Cy"] = "CY",
            ["Cdf"] = "CDF",
            ["Sam"] = "SAM",
            ["S&P"] = "S&P",
            ["Ltv"] = "LTV",
            ["Dscr"] = "DSCR",
            ["Usd"] = "USD",
        };

    /// <summary>
    /// A live view of the <see cref="CanadaFactorUsed"/> rows of a source list whose keys match
    /// a filter, in the source's order. It follows the source's changes while it is alive and
    /// unhooks itself from the source once it has been collected.
    /// </summary>
    private sealed class FilteredFactors :
        System.Collections.ObjectModel.ObservableCollection<CanadaFactorUsed>
    {
        /// <summary>
        /// The list this view mirrors, held strongly by the view, while the source's event reaches
        /// the view only through a weak reference.
        /// </summary>
        private readonly IList _source;
        /// <summary>
        /// Key predicate from a group table or the catch-all; factors with a null key are tested as
        /// empty.
        /// </summary>
        private readonly Func<string, bool> _match;

        public FilteredFactors(IList source, Func<string, bool> match)
        {
            _source = source;
            _match = match;
            // Filled before subscribing, so the view starts with the current matches even if the
            // source never raises an event.
            Fill();
            // A source without change notification, such as a plain List or array, leaves the view
            // as the snapshot taken at construction.
            if (source is not System.Collections.Specialized.INotifyCollectionChanged changed)
            {
                return;
            }

            // The handler captures a weak reference instead of this, so the source's event list
            // does not keep the view alive once no section uses it.
            var weak = new WeakReference<FilteredFactors>(this);
            // Declared null first so the lambda can refer to itself when it unsubscribes.
            System.Collections.Specialized.NotifyCollectionChangedEventHandler? handler = null;
            handler = (_, e) =>
            {
                if (weak.TryGetTarget(out var view))
                {
                    // While the view lives, each source change is mirrored through Sync.
                    view.Sync(e);
                }
                else
                {
                    // Once the view has been collected the handler removes itself, but only when
                    // the source next raises an event; until then the handler stays attached.
                    changed.CollectionChanged -= handler;
                }
            };
            changed.CollectionChanged += handler;
        }

        /// <summary>
        /// A null key is tested as empty, which no group prefix matches, so such factors appear
        /// only in a catch-all view.
        /// </summary>
        private bool Matches(CanadaFactorUsed factor) => _match(factor.FactorKey ?? string.Empty);

        private void Sync(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // A Reset with an empty source is a clear; Clear runs only when something is shown, so
            // an already empty view raises no event.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset
                && _source.Count == 0)
            {
                if (Count > 0)
                {
                    Clear();
                }

                return;
            }

            // Fast path for items appended at the end: with 10 rows and 2 added the source now has
            // 12, the start index is 12 - 2 = 10, and only the matching new items are appended in
            // order. An insert anywhere else fails the index test, since appending it would break
            // source order.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add
                && e.NewItems is { } added
                && e.NewStartingIndex == _source.Count - added.Count)
            {
                foreach (var factor in added.OfType<CanadaFactorUsed>().Where(Matches))
                {
                    Add(factor);
                }

                return;
            }

            // Removes, replaces, moves, resets of a non-empty source and inserts in the middle all
            // rebuild the view from the source.
            Fill();
        }

        private void Fill()
        {
            // Matches are recomputed over the whole source in its order, skipping items that are
            // not CanadaFactorUsed.
            var matched = _source.OfType<CanadaFactorUsed>().Where(Matches).ToList();
            // When the result equals what is shown, item by item under the default equality,
            // nothing changes and no Reset is raised.
            if (matched.SequenceEqual(this))
            {
                return;
            }

            // Otherwise the view is cleared and refilled, which raises one Reset followed by one
            // Add per match.
            Clear();
            foreach (var factor in matched)
            {
                Add(factor);
            }
        }
    }
}
