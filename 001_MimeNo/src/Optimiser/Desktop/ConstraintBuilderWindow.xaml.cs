/*
 * Runs a three-step dialog (measure, scope, bounds) that builds one constraint rule from picker
 * choices and returns it through Constraint when the user adds it. Every picker change passes
 * through handlers that reload dependent pickers while _updating suppresses re-entrant events.
 * Seed turns the current choices into a rule without bounds. PopulateBounds measures the current
 * value of each scope row against the chosen reference portfolio and caches that work under
 * _defaultsKey. BuildRule then adds the bounds and validates the rule, both for the live preview
 * and for the final Add.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace MimeNo.Optimiser.Desktop;

/// <summary>
/// Builds one ordinary user constraint in three steps: measure, scope and
/// bounds.  The bounds start from the current value of the chosen reference
/// portfolio.
/// </summary>
public partial class ConstraintBuilderWindow
{
    /// <summary>
    /// Set only by AddRule after a successful build; stays null if the dialog closes any other way.
    /// </summary>
    public ConstraintRule? Constraint { get; private set; }
    private readonly ConstraintBuilder _builder;
    /// <summary>
    /// Rule IDs the new rule may not reuse: reservedIds when the caller supplies them, otherwise
    /// the IDs already in the input. BuildRule compares them case-insensitively.
    /// </summary>
    private readonly string[] _existingIds;
    private readonly BuilderChoice[] _scenarios = [];
    /// <summary>
    /// Rows shown in the bounds step; BuildRule uses the first row for the rule's own bounds and
    /// every row for group overrides.
    /// </summary>
    private List<ConstraintBoundRow> _bounds = [];
    /// <summary>
    /// Wizard step: 0 measure, 1 scope, 2 bounds. Bounds are only populated and reviewed at step 2.
    /// </summary>
    private int _step;
    /// <summary>
    /// Starts true so that selection events raised by InitializeComponent and the constructor's
    /// picker setup are ignored until every picker has its items.
    /// </summary>
    private bool _updating = true;
    /// <summary>
    /// Fingerprint of the choices behind the current bound rows; clearing it makes the next
    /// PopulateBounds recalculate, while an unchanged key keeps the user's edited bounds.
    /// </summary>
    private string _defaultsKey = "";

    public ConstraintBuilderWindow(
        PortfolioInput input,
        string nextId,
        RunResult? result,
        IEnumerable<string>? reservedIds = null)
    {
        _builder = new ConstraintBuilder(input, result);
        _existingIds = (reservedIds ?? input.Constraints.Select(c => c.Id)).ToArray();
        InitializeComponent();

        TypePicker.ItemsSource = _builder.Types();
        TypePicker.SelectedIndex = 0;
        BasisPicker.ItemsSource = new[]
        {
            new BuilderChoice("MARKET_VALUE", "Market value"),
            new BuilderChoice("BOOK_VALUE", "Book value"),
            new BuilderChoice("PAR", "Par value"),
        };
        BasisPicker.SelectedIndex = 0;
        AttributePicker.ItemsSource = _builder.Attributes();
        AttributePicker.SelectedIndex = 0;
        // Kept separately because ApplyType reuses this list for the stress picker, prepending a
        // no-scenario entry for collateral rules.
        _scenarios = [.. input.Scenarios.Select(s => new BuilderChoice(s.Id, s.Id))];
        StressPicker.ItemsSource = _scenarios;
        StressPicker.SelectedIndex = 0;
        CurrencyPicker.ItemsSource = new[] { new BuilderChoice("", "Use the portfolio currency policy") }
            .Concat(input.Fx.Select(f => new BuilderChoice(f.Currency, f.Currency))).ToArray();
        CurrencyPicker.SelectedIndex = 0;
        FrequencyPicker.ItemsSource = new[] { "CALENDAR", "EVENT", "ANNUAL", "QUARTERLY", "MONTHLY" };
        FrequencyPicker.SelectedIndex = 0;
        StartPicker.DisplayDateStart = input.AsOf;
        StartPicker.DisplayDateEnd = input.Horizon;
        EndPicker.DisplayDateStart = input.AsOf;
        EndPicker.DisplayDateEnd = input.Horizon;
        StartPicker.SelectedDate = input.AsOf.AddDays(1);
        EndPicker.SelectedDate = input.Horizon;
        var references = new List<BuilderChoice>
        {
            new("EXISTING", "Existing portfolio — imported holdings")
        };
        // The optimised result is offered as a reference only when one was passed in, and it
        // becomes the default reference in that case.
        if (result is not null)
            references.Add(new("RESULT", "Latest successful optimised portfolio"));
        ReferencePicker.ItemsSource = references;
        ReferencePicker.SelectedValue = result is null ? "EXISTING" : "RESULT";
        EnforcementPicker.ItemsSource = new[] { new BuilderChoice("HARD", "Hard — must be satisfied"), new BuilderChoice("SOFT", "Soft — penalise violations first") };
        EnforcementPicker.SelectedIndex = 0;
        RuleIdBox.Text = nextId;

        // Handlers are re-enabled before ApplyType so that its own _updating bracket and the scope
        // step can run normally.
        _updating = false;
        ApplyType();
        ShowStep();
    }

    private string TypeCode => TypePicker.SelectedValue?.ToString() ?? "AVERAGE";
    private string BasisCode => BasisPicker.SelectedValue?.ToString() ?? "MARKET_VALUE";
    private string ScopeCode => ScopePicker.SelectedValue?.ToString() ?? "ALL";
    private string LimitCode => LimitPicker.SelectedValue?.ToString() ?? "MAX";

    /// <summary>
    /// Rebuilds every choice that depends on the constraint type; ignored while another step is
    /// already repopulating the pickers.
    /// </summary>
    private void TypeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_updating) ApplyType();
    }

    private void ApplyType()
    {
        // Replacing ItemsSource and SelectedIndex raises selection events; the flag keeps those
        // from running ApplyScope or PopulateBounds halfway through.
        _updating = true;
        MetricPicker.ItemsSource = _builder.Metrics(TypeCode);
        MetricPicker.SelectedIndex = 0;
        BasisPicker.ItemsSource = ConstraintBuilder.Bases(TypeCode);
        BasisPicker.SelectedIndex = 0;
        BasisPanel.Visibility = TypeCode is
            "AVERAGE" or "CONCENTRATION" or "FIELD_SUM" or "FUTURE_NOTIONAL" ?
            Visibility.Visible : Visibility.Collapsed;
        StressPanel.Visibility = TypeCode is "SCENARIO_LOSS" or "COLLATERAL" ? Visibility.Visible : Visibility.Collapsed;
        // For collateral the empty scenario ID means today's values, so it is listed first and
        // becomes the default selection.
        StressPicker.ItemsSource = TypeCode == "COLLATERAL"
            ? new[] { new BuilderChoice("", "Today's values (no scenario)") }.Concat(_scenarios).ToArray()
            : _scenarios;
        StressPicker.SelectedIndex = 0;
        var scopes = new List<BuilderChoice> { new("ALL", "Whole portfolio / all relevant accounts") };
        if (ConstraintBuilder.SupportsFilter(TypeCode)) scopes.Add(new("BUCKET", "One attribute bucket"));
        if (ConstraintBuilder.SupportsGroups(TypeCode)) scopes.Add(new("GROUPS", "Every bucket of an attribute — separate bounds"));
        ScopePicker.ItemsSource = scopes;
        // Concentration rules default to a single bucket, because a concentration is a bucket's
        // share of the whole portfolio.
        ScopePicker.SelectedValue = TypeCode switch { "CONCENTRATION" => "BUCKET", _ => "ALL" };
        LimitPicker.ItemsSource = ConstraintBuilder.UpperOnly(TypeCode)
            ? new[] { new BuilderChoice("MAX", "At most — maximum") }
            : new[]
            {
                new BuilderChoice("MAX", "At most — maximum"),
                new BuilderChoice("MIN", "At least — minimum"),
                new BuilderChoice("RANGE", "Between — minimum and maximum"),
                new BuilderChoice("EXACT", "Exactly — one target"),
            };
        LimitPicker.SelectedIndex = 0;
        // Collateral coverage is a lower bound, so it defaults to a minimum, which is only
        // available because collateral is not upper-only.
        if (TypeCode == "COLLATERAL") LimitPicker.SelectedValue = "MIN"; // adequacy
        ApplyBasis();
        CurrencyPanel.Visibility = ConstraintBuilder.NeedsCurrency(TypeCode)
            ? Visibility.Visible : Visibility.Collapsed;
        TypeNote.Text = TypeCode switch
        {
            "AVERAGE" => "Averages use held bonds in the chosen scope. The suggested value follows your weighting basis.",
            "CONCENTRATION" => "A bucket concentration is its share of the whole bond portfolio. You can set different bounds for every bucket.",
            "FIELD_SUM" => "This controls a weighted amount, rather than an average. Bounds use value multiplied by the selected field.",
            "HOLDINGS_COUNT" or "TRADE_COUNT" => "Counts refer to bond lots. Enabling a count rule adds integer decisions and can increase solve time.",
            "CVAR" => "The confidence level comes from CvarAlpha in Portfolio and solver settings. This is scenario tail loss, separate from Gaussian sector CVaR.",
            "CASH_BALANCE" => "Cash balance is checked at every chosen checkpoint. Currency matching and the existing cash account rules also apply.",
            "CUMULATIVE_NET_CASHFLOW" => "Cumulative bond receipts less liabilities are checked at each checkpoint. This measure excludes cash carry and future trades.",
            "FUTURE_NOTIONAL" => "This limits gross notional of the selected future trade or swap category. The bound is checked across the selected start dates; with the basis Share of each period's liability outgo it is checked at each date and is a fraction of that period's payments.",
            "COLLATERAL" => "Eligible bonds (choose the scope, for example COLLATERAL_ELIGIBLE) after their haircuts — "
                + "and after the scenario's price change, with the swaps' loss in it — must cover the minimum: "
                + "the margin needed outside the optimiser.",
            _ => "The new rule is added to the current scenario. Check settings will check it together with all other rules.",
        };
        _updating = false;
        ApplyScope();
        // Any type change invalidates the cached bound rows.
        _defaultsKey = "";
    }

    private void ApplyBasis()
    {
        DatesPanel.Visibility = ConstraintBuilder.NeedsDates(TypeCode, BasisCode)
            ? Visibility.Visible : Visibility.Collapsed;
        // The cash rules, run-off bases and liability-share bases are checked
        // at the dates of the chosen frequency.
        FrequencyPanel.Visibility = (TypeCode is "CASH_BALANCE" or "CUMULATIVE_NET_CASHFLOW"
            || Schema.IsRunoff(BasisCode) || BasisCode == "LIABILITY_SHARE")
            ? Visibility.Visible : Visibility.Collapsed;
        // Liability-share bounds are fractions of each period's payments, so the check frequency
        // is reset to CALENDAR whenever the date window is shown.
        if (BasisCode == "LIABILITY_SHARE" && DatesPanel.Visibility == Visibility.Visible)
            FrequencyPicker.SelectedItem = "CALENDAR";
    }

    /// <summary>
    /// Switches the weighting basis to match the metric: a BOOK_YIELD metric gets book value
    /// (except for future notionals), every other metric gets market value. Run-off and
    /// liability-share bases are kept because the user chose them deliberately.
    /// </summary>
    private void MetricChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating) return;
        var basis = BasisCode;
        // The basis change is made under _updating so that it does not trigger a second
        // ChoiceChanged; the call below then invalidates the bounds once.
        _updating = true;
        if (!Schema.IsRunoff(basis) && basis != "LIABILITY_SHARE")
            BasisPicker.SelectedValue = (MetricPicker.SelectedValue?.ToString() == "BOOK_YIELD" && TypeCode != "FUTURE_NOTIONAL") ? "BOOK_VALUE" : "MARKET_VALUE";
        _updating = false;
        ChoiceChanged(sender, e);
    }

    private void ScopeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_updating) ApplyScope();
    }

    private void AttributeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_updating) ApplyScope();
    }

    /// <summary>
    /// Shows the attribute and bucket pickers that match the scope and reloads the bucket list for
    /// the selected attribute.
    /// </summary>
    private void ApplyScope()
    {
        _updating = true;
        AttributePanel.Visibility = ScopeCode == "ALL" ? Visibility.Collapsed : Visibility.Visible;
        BucketPanel.Visibility = ScopeCode == "BUCKET" ? Visibility.Visible : Visibility.Collapsed;
        // Keeps the previous bucket when the new list still has it; otherwise the first bucket is
        // selected.
        var previous = BucketPicker.SelectedItem?.ToString();
        BucketPicker.ItemsSource = _builder.Buckets(AttributePicker.SelectedValue?.ToString() ?? "INDUSTRY_SECTOR");
        BucketPicker.SelectedItem = previous;
        if (BucketPicker.SelectedItem is null) BucketPicker.SelectedIndex = 0;
        ScopeNote.Text = ScopeCode switch
        {
            "GROUPS" => "One rule will contain a row for every imported bucket. Each row gets its own current value and bounds; you can toggle the buckets separately after adding it.",
            "BUCKET" => "The dropdown creates the bond filter for you. For a concentration, the denominator remains the complete bond portfolio.",
            _ => "This rule covers the complete scope supported by its measure. Existing bond selection and trading permissions still apply.",
        };
        _updating = false;
        _defaultsKey = "";
    }

    /// <summary>
    /// Common handler for choices that change the measured value. At step 2 it repopulates the rows
    /// immediately; at earlier steps clearing the key is enough, because NextStep populates on
    /// arrival.
    /// </summary>
    private void ChoiceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating) return;
        if (sender == BasisPicker) ApplyBasis();
        _defaultsKey = "";
        if (_step == 2) PopulateBounds();
    }

    private void DateChanged(object sender, SelectionChangedEventArgs e)
    {
        ChoiceChanged(sender, e);
    }

    /// <summary>
    /// Forced repopulation: these choices replace the rows with freshly measured defaults even when
    /// the key has not changed.
    /// </summary>
    private void DefaultsChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_updating && _step == 2) PopulateBounds(true);
    }

    /// <summary>
    /// Copies the current picker state into a rule without bounds. Dates, scenario and currency are
    /// filled only for the types that use them, so values left in hidden pickers do not leak into
    /// the rule.
    /// </summary>
    private ConstraintRule Seed()
    {
        var rule = new ConstraintRule
        {
            Id = RuleIdBox.Text.Trim(),
            Enabled = true,
            Type = TypeCode,
            Metric = MetricPicker.SelectedValue?.ToString() ?? "",
            Basis = BasisPicker.SelectedValue?.ToString() ?? "MARKET_VALUE",
            HardSoft = EnforcementPicker.SelectedValue?.ToString() ?? "HARD",
            Scenario = TypeCode is "SCENARIO_LOSS" or "COLLATERAL" ? StressPicker.SelectedValue?.ToString() ?? "" : "",
            Start = ConstraintBuilder.NeedsDates(TypeCode, BasisCode) ? StartPicker.SelectedDate : null,
            End = ConstraintBuilder.NeedsDates(TypeCode, BasisCode) ? EndPicker.SelectedDate : null,
            CheckFrequency = FrequencyPicker.SelectedItem?.ToString() ?? "CALENDAR",
            Currency = ConstraintBuilder.NeedsCurrency(TypeCode) ? CurrencyPicker.SelectedValue?.ToString() ?? "" : "",
        };
        var attribute = AttributePicker.SelectedValue?.ToString() ?? "";
        if (ScopeCode == "BUCKET")
            rule.Filter = ConstraintBuilder.BucketFilter(_builder.Input, attribute, BucketPicker.SelectedItem?.ToString() ?? "");
        if (ScopeCode == "GROUPS")
            rule.GroupBy = attribute;
        return rule;
    }

    /// <summary>
    /// Builds one bound row per scope group, each pre-filled with the group's current value. With
    /// force false it returns early when nothing relevant has changed, so the user's edits survive
    /// moves between steps.
    /// </summary>
    private void PopulateBounds(bool force = false)
    {
        try
        {
            var seed = Seed();
            var quoted = ReferencePicker.SelectedValue?.ToString() == "RESULT";
            // The key joins every input that changes the measured value or the row layout,
            // including the reference choice and the limit kind.
            var key = string.Join("|", seed.Type, seed.Metric, seed.Basis, seed.Filter, seed.GroupBy,
                seed.Start, seed.End, seed.Scenario, seed.Currency, quoted, LimitCode);
            if (!force && key == _defaultsKey) return;
            // An ungrouped rule has a single row keyed "ALL"; a grouped rule has one row per group
            // that ScenarioInputs finds in the input.
            var keys = seed.GroupBy == "" ? new[] { "ALL" } : ScenarioInputs.Groups(_builder.Input, seed).ToArray();
            if (keys.Length == 0) throw new InvalidDataException("There are no buckets for this attribute.");
            var kind = ConstraintBuilder.IsFraction(seed) ? CellKind.Fraction : CellKind.Number;
            var rows = new List<ConstraintBoundRow>();
            var notes = new HashSet<string>(StringComparer.Ordinal);
            foreach (var group in keys)
            {
                PortfolioMeasure current;
                try
                {
                    // The group is passed only for grouped rules; for the whole portfolio or a
                    // bucket filter the seed's filter already defines the scope.
                    current = _builder.Measure(seed, seed.GroupBy == "" ? null : group, quoted);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // A failed measurement does not abort the other rows: the row gets no current
                    // value and an explanation asking the user to enter the bound.
                    current = new(null, $"The current value could not be calculated: {ex.Message} Enter the required bound.");
                }
                // The set collects each distinct explanation once, so many groups with the same
                // note add only one sentence to CurrentNote.
                notes.Add(current.Explanation);
                var label = seed.GroupBy != ""
                    ? group == "" ? "(blank bucket)" : group
                    : ScopeCode == "BUCKET" ? BucketPicker.SelectedItem?.ToString() ?? "Bucket" : "Whole portfolio";
                // UpdateReview is passed to the row so that editing a bound refreshes the preview
                // and the Add button.
                rows.Add(new(group, label, current.Value, kind, LimitCode, UpdateReview));
            }
            _bounds = rows;
            BoundRows.ItemsSource = _bounds;
            _defaultsKey = key;
            LowerCaption.Text = LimitCode == "EXACT" ? "Target" : "Minimum";
            CurrentNote.Text = $"Units: {ConstraintBuilder.Units(_builder.Input, seed)}. {string.Join(" ", notes)}";
            ErrorText.Text = "";
            UpdateReview();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // On failure the rows are cleared, so BuildRule then refuses to build until a valid
            // scope produces rows again.
            _bounds = [];
            BoundRows.ItemsSource = null;
            ErrorText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Turns the seed and bound rows into a finished rule and throws InvalidDataException, or
    /// whatever ValidateRule throws, for any problem. UpdateReview and AddRule both rely on this
    /// single path.
    /// </summary>
    private ConstraintRule BuildRule()
    {
        // Building the rule also validates it against the portfolio input.
        var rule = Seed();
        if (_bounds.Count == 0) throw new InvalidDataException("Choose a valid scope and enter the bounds.");
        if (_existingIds.Contains(rule.Id, StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException("This rule ID already exists. Choose another ID.");
        foreach (var row in _bounds)
        {
            var lower = row.LowerEnabled ? row.Lower.Number() : null;
            // EXACT uses the target as both bounds: a target of 0.05 gives Lower = Upper = 0.05. A
            // disabled bound stays null, which means no bound on that side.
            var upper = LimitCode == "EXACT" ? lower : row.UpperEnabled ? row.Upper.Number() : null;
            if (LimitCode == "EXACT" && lower is null) throw new InvalidDataException("Enter an exact target.");
            // For a grouped rule, for example groups A and B with minimums 0.1 and 0.2, both rows
            // become enabled overrides and the rule's own bounds take row A's values, 0.1.
            if (rule.GroupBy != "")
                rule.GroupOverrides.Add(new(row.Group, true, lower, upper));
            if (row == _bounds[0])
            {
                rule.Lower = lower;
                rule.Upper = upper;
            }
        }
        // The penalty text is parsed through an EditCell; if it yields no number, .Value throws
        // and the caller shows the error. Hard rules always get a penalty of 1.
        rule.Penalty = rule.HardSoft == "SOFT"
            ? new EditCell(1d, CellKind.Number, () => { }, null) { Text = PenaltyBox.Text }.Number()!.Value
            : 1;
        // Without a typed description, the text of the type label before its dash is joined with
        // the metric's label; if no type item is selected, the type code is used instead.
        rule.Description = string.IsNullOrWhiteSpace(DescriptionBox.Text)
            ? TypePicker.SelectedItem is BuilderChoice type
                ? $"{type.Label.Split('—')[0].Trim()} / {ConstraintBuilder.Label(rule.Metric)}"
                : rule.Type
            : DescriptionBox.Text.Trim();
        ConstraintBuilder.ValidateRule(_builder.Input, rule);
        return rule;
    }

    /// <summary>
    /// Rebuilds the complete rule on every relevant edit at step 2. Add is enabled only when
    /// building and validation succeed, and the reason for any failure is shown.
    /// </summary>
    private void UpdateReview()
    {
        if (_updating || _step != 2) return;
        try
        {
            var rule = BuildRule();
            var scope = rule.GroupBy != ""
                ? $"each {ConstraintBuilder.Label(rule.GroupBy)} bucket"
                : rule.Filter == "" ? "the whole portfolio"
                : $"{BucketPicker.SelectedItem} ({ConstraintBuilder.Label(AttributePicker.SelectedValue?.ToString() ?? "")})";
            RulePreview.Text = $"{rule.Id}: {TypePicker.Text}; {MetricPicker.Text}; scope: {scope}; " +
                $"{LimitPicker.Text}; {EnforcementPicker.Text}. Added enabled. Check settings checks the " +
                "complete scenario before solving.";
            ErrorText.Text = "";
            AddButton.IsEnabled = true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            RulePreview.Text = "Complete the fields above to add the constraint.";
            ErrorText.Text = ex.Message;
            AddButton.IsEnabled = false;
        }
    }

    private void ReviewChanged(object sender, TextChangedEventArgs e)
    {
        UpdateReview();
    }

    /// <summary>
    /// Shows the penalty field only for soft rules, then revalidates, because the penalty is parsed
    /// only when the rule is soft.
    /// </summary>
    private void EnforcementChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating) return;
        PenaltyPanel.Visibility = EnforcementPicker.SelectedValue?.ToString() == "SOFT"
            ? Visibility.Visible : Visibility.Collapsed;
        UpdateReview();
    }

    /// <summary>
    /// Discards the user's bounds and measures fresh defaults.
    /// </summary>
    private void ResetDefaults(object sender, RoutedEventArgs e)
    {
        PopulateBounds(true);
    }

    /// <summary>
    /// Checks the current step before advancing: step 0 needs a stress scenario for scenario-loss
    /// rules, and step 1 needs both dates in order when the rule uses dates.
    /// </summary>
    private void NextStep(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_step == 0 && TypeCode == "SCENARIO_LOSS" && StressPicker.SelectedValue is null)
                throw new InvalidDataException("Select a stress scenario.");
            if (_step == 1)
            {
                var seed = Seed();
                if (ConstraintBuilder.NeedsDates(TypeCode, BasisCode) && (seed.Start is null || seed.End is null || seed.Start > seed.End))
                    throw new InvalidDataException("Choose an ordered date window.");
            }
            _step++;
            ErrorText.Text = "";
            ShowStep();
            // Reaching the bounds step populates the rows; the cached key leaves earlier edits in
            // place when nothing has changed.
            if (_step == 2) PopulateBounds();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ErrorText.Text = ex.Message;
        }
    }

    private void PreviousStep(object sender, RoutedEventArgs e)
    {
        // Going back keeps _step at 0 or above, and it leaves the bound rows and their cache in
        // place.
        _step = Math.Max(0, _step - 1);
        ErrorText.Text = "";
        ShowStep();
    }

    private void ShowStep()
    {
        MeasurePanel.Visibility = _step == 0 ? Visibility.Visible : Visibility.Collapsed;
        ScopePanel.Visibility = _step == 1 ? Visibility.Visible : Visibility.Collapsed;
        BoundsPanel.Visibility = _step == 2 ? Visibility.Visible : Visibility.Collapsed;
        NextButton.Visibility = _step < 2 ? Visibility.Visible : Visibility.Collapsed;
        AddButton.Visibility = _step == 2 ? Visibility.Visible : Visibility.Collapsed;
        BackButton.IsEnabled = _step > 0;
        // Highlights the active step's label and number with theme brushes, leaving the other
        // steps in the secondary colour.
        foreach (var (label, mark, index) in new[]
        {
            (MeasureStep, MeasureStepNumber, 0),
            (ScopeStep, ScopeStepNumber, 1),
            (BoundsStep, BoundsStepNumber, 2),
        })
        {
            var current = _step == index;
            label.FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal;
            label.SetResourceReference(TextBlock.ForegroundProperty,
                current ? "TextFillColorPrimaryBrush" : "TextFillColorSecondaryBrush");
            mark.SetResourceReference(TextBlock.ForegroundProperty,
                current ? "AccentTextFillColorPrimaryBrush" : "TextFillColorSecondaryBrush");
        }
    }

    /// <summary>
    /// DialogResult is set only after a successful build, which closes the dialog with Constraint
    /// filled; any failure leaves the dialog open with the message shown.
    /// </summary>
    private void AddRule(object sender, RoutedEventArgs e)
    {
        try
        {
            Constraint = BuildRule();
            DialogResult = true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ErrorText.Text = ex.Message;
        }
    }
}
