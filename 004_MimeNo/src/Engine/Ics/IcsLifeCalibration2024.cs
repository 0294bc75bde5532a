/*
 * Supplies stress-scenario shock factors by region for life insurance, both as lookup functions
 * and as a precomputed table of rows. Build loops over IcsGeography2024.Regions and calls the same
 * lookups, so the table agrees with the functions. The MassLapse rows repeat the function's two
 * values as literals. ReferenceRows is built once, when the type is initialized.
 */
using System;
using System.Collections.Generic;

namespace MimeNo.Engine.Ics;

public static class IcsLifeCalibration2024
{
    public static readonly string[] Scenarios =
        ["Base", "Mortality", "Longevity", "MorbidityInception", "MorbidityRecovery",
        "LapseUp", "LapseDown", "MassLapse", "Expense"];

    public static readonly string[] Risks =
        ["Mortality", "Longevity", "MorbidityDisability", "Lapse", "Expense"];

    public const double Longevity = 0.175;

    public static double Mortality(string region) => region switch
    {
        "Japan" => .1,
        "China" => .15,
        _ => .125
    };

    public static double Lapse(string region) => region == "Japan" ? .2 : .4;
    public static double MassLapse(bool retail) => retail ? .3 : .5;

    public static double Morbidity(string region, int category, double originalTermYears)
    {
        // Requires the original contract term, which must be finite and positive, and a category
        // from 1 to 4; any other input throws.
        if (!double.IsFinite(originalTermYears) || originalTermYears <= 0 ||
            category < 1 || category > 4)
            throw new ArgumentException(
                "Morbidity requires category 1–4 and a positive original contract term, not remaining term.");

        // Terms up to 5 years ignore region: category 3 at term 5 gives 0.2, and category 2 gives
        // 0.25.
        if (originalTermYears <= 5) return category is 1 or 3 ? .2 : .25;
        // For longer terms only categories 2 and 3 vary with Japan, and category 4 falls through
        // to 0.2.
        return category switch
        {
            1 => .08,
            2 => region == "Japan" ? .15 : .2,
            3 => region == "Japan" ? .1 : .12,
            _ => .2
        };
    }

    public static double ExpenseLevel(string region) =>
        region is "China" or "Other developed markets" or "Other emerging markets" ? .08 : .06;

    public static double ExpenseInflation(string region, int year)
    {
        // Years count from 1, so zero or a negative year throws.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(year);
        // The bands are years 1–10, 11–20 and 21 onward, so China at year 15 gives 0.02.
        if (region is "China" or "Other emerging markets")
            return year <= 10 ? .03 : year <= 20 ? .02 : .01;
        if (region == "Other developed markets") return year <= 10 ? .02 : .01;
        return .01;
    }

    static List<IcsLifeFactorRow> Build()
    {
        var r = new List<IcsLifeFactorRow>();
        foreach (var g in IcsGeography2024.Regions)
        {
            r.Add(new(g, "Mortality", "Increase all ages, adverse policies only", Mortality(g), "Table 7"));
            r.Add(new(g, "Longevity", "Decrease all ages, adverse policies only", Longevity, "Table 8"));
            r.Add(new(g, "Lapse", "Relative up/down base take-up rate; upper cap 100%", Lapse(g), "Table 11 / L2-162"));
            r.Add(new(g, "MassLapse", "Retail immediate surrender", .3, "L2-163"));
            r.Add(new(g, "MassLapse", "Non-retail immediate surrender", .5, "L2-163"));
            r.Add(new(g, "Expense", "Unit-expense increase", ExpenseLevel(g), "Table 12"));
            // Years 1, 11 and 21 each open one band of ExpenseInflation.
            foreach (var y in new[] { 1, 11, 21 })
                r.Add(new(g, "ExpenseInflation", $"Annual absolute increase, from year {y}",
                    ExpenseInflation(g, y), "Table 12"));
            for (int cat = 1; cat <= 4; cat++)
                foreach (var term in new[] { 5, 6 })
                    r.Add(new(g, "MorbidityInception",
                        $"Category {cat}; original term {(term == 5 ? "<= 5 years" : "> 5 years")}",
                        Morbidity(g, cat, term), g == "Japan" ? "Table 9" : "Table 10"));
            r.Add(new(g, "MorbidityRecovery", "Category 4 recovery-rate decrease, both terms", .2, "L2-153"));
        }
        return r;
    }

    public static IReadOnlyList<IcsLifeFactorRow> ReferenceRows { get; } = Build();
}
