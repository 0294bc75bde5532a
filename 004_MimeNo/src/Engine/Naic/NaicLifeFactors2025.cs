/*
 * Builds the built-in 2025 Life and Fraternal risk-based capital factor tables as in-memory rows.
 * CreateAssetFactors returns asset factor rows and CreateFormulaFactors returns formula factor
 * rows. Each method uses a small local helper that closes over a fresh list and stamps the
 * caller's pack id, the LifeFraternal formula type, year 2025 and SourceTitle on every row.
 * Neither method reads or writes shared state, and each call returns a new list, so the two can be
 * called in any order and any number of times. Each method ends by comparing its row count with a
 * fixed number and throws InvalidOperationException when they differ.
 */
using System;
using System.Collections.Generic;
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

/// <summary>
/// The class is static and holds no mutable fields, only constants and the two factory methods, so
/// it needs no setup before use and calls from different threads share nothing.
/// </summary>
public static class NaicLifeFactors2025
{
    /// <summary>
    /// Both helpers copy this string into the Source field of each row they add. Changing it
    /// therefore relabels all 224 rows at once: 170 asset rows and 54 formula rows.
    /// </summary>
    public const string SourceTitle = "NAIC 2025 Life Risk-Based Capital Forecasting & Instructions (RBCL-2025)";
    public const string SourceUrl = "https://content.naic.org/publications";

    /// <summary>
    /// Each call starts from an empty list and appends rows in the order written, so the returned
    /// list runs from the bond rows down to the affiliate rows. The list is new on every call, so a
    /// caller can change it without affecting later calls. factorPackId is not checked: a null or
    /// empty value is copied unchanged onto all 170 rows.
    /// </summary>
    public static List<NaicAssetFactorInput> CreateAssetFactors(string factorPackId)
    {
        // The local function A is the only code that adds to this list, and the count check at the
        // end reads it. No entry is ever removed or reordered.
        var rows = new List<NaicAssetFactorInput>();
        // Each call appends exactly one row. The helper fills the fields shared by the whole table
        // from the enclosing method, so each entry supplies only what varies: key, schedule code,
        // statement line, category, designation, factor, enabled flag and note. A has no bound
        // parameters, so limits such as the LR007 minimum and maximum become ordinary Factor
        // values. Only their key and designation set them apart from the other rows.
        void A(string key, string schedule, string line, string category,
            string designation, double factor, bool enabled, string note)
        {
            // A new object is built per call, so no two rows share an instance. FormulaYear is
            // fixed at 2025 here, which means every row in this table carries the same year.
            rows.Add(new NaicAssetFactorInput
            {
                FactorPackId = factorPackId,
                FormulaType = NaicRbcFormulaType.LifeFraternal,
                FormulaYear = 2025,
                FactorKey = key,
                ScheduleCode = schedule,
                StatementLine = line,
                AssetCategory = category,
                Designation = designation,
                Factor = factor,
                Enabled = enabled,
                Source = SourceTitle,
                Note = note
            });
        }

        A("L-LR002-EXEMPT", "LR002", "1", "Bond", "EXEMPT", 0, true, "2025 bond factor before the LR002 issuer-count adjustment, LR010 concentration and LR014 hedge credits.");
        A("L-LR002-1.A", "LR002", "2.1", "Bond", "1.A", .00158, true, "2025 bond factor before the LR002 issuer-count adjustment, LR010 concentration and LR014 hedge credits.");
        A("L-LR002-1.B", "LR002", "2.2", "Bond", "1.B", .00271, true, "2025 bond factor before the LR002 issuer-count adjustment, LR010 concentration and LR014 hedge credits.");
        A("L-LR002-1.C", "LR002", "2.3", "Bond", "1.C", .00419, true, "2025 bond factor before the LR002 issuer-count adjustment, LR010 concentration and LR014 hedge credits.");
        A("L-LR002-1.D", "LR002", "2.4", "Bond", "1.D", .00523, true, "2025 bond factor before the LR002 issuer-count adjustment, LR010 concentration and LR014 hedge credits.");
        A("L-LR002-1.E", "LR002", "2.5", "Bond", "1.E", .00657, true, "2025 bond factor before the LR002 issuer-count adjustment, LR010 concentration and LR014 hedge credits.");
        A("L-LR002-1.F", "LR002", "2.6", "Bond", "1.F", .00816, true, "2025 bond factor before the LR002 issuer-count adjustment, LR010 concentration and LR014 hedge credits.");
        A("L-LR002-1.G", "LR002", "2.7", "Bond", "1.G", .01016, true, "2025 bond factor before the LR002 issuer-count adjustment, LR010 concentration and LR014 hedge credits.");
        A("L-LR002-2.A", "LR002", "3.1", "Bond", "2.A", .01261, true, "2025 bond factor before the LR002 issuer-count adjustment, LR010 concentration and LR014 hedge credits.");
        A("L-LR002-2.B", "LR002", "3.2", "Bond", "2.B", .01523, true, "2025 bond factor before the LR002 issuer-count adjustment, LR010 concentration and LR014 hedge credits.");
        A("L-LR002-2.C", "LR002", "3.3", "Bond", "2.C", .02168, true, "2025 bond factor before the LR002 issuer-count adjustment, LR010 concentration and LR014 hedge credits.");
        A("L-LR002-3.A", "LR002", "4.1", "Bond", "3.A", .03151, true, "2025 bond factor before the LR002 issuer-count adjustment, LR010 concentration and LR014 hedge credits.");
        A("L-LR002-3.B", "LR002", "4.2", "Bond", "3.B", .04537, true, "2025 bond factor before the LR002 issuer-count adjustment, LR010 concentration and LR014 hedge credits.");
        A("L-LR002-3.C", "LR002", "4.3", "Bond", "3.C", .06017, true, "2025 bond factor before the LR002 issuer-count adjustment, LR010 concentration and LR014 hedge credits.");
        A("L-LR002-4.A", "LR002", "5.1", "Bond", "4.A", .07386, true, "2025 bond factor before the LR002 issuer-count adjustment, LR010 concentration and LR014 hedge credits.");
        A("L-LR002-4.B", "LR002", "5.2", "Bond", "4.B", .09535, true, "2025 bond factor before the LR002 issuer-count adjustment, LR010 concentration and LR014 hedge credits.");
        A("L-LR002-4.C", "LR002", "5.3", "Bond", "4.C", .12428, true, "2025 bond factor before the LR002 issuer-count adjustment, LR010 concentration and LR014 hedge credits.");
        A("L-LR002-5.A", "LR002", "6.1", "Bond", "5.A", .16942, true, "2025 bond factor before the LR002 issuer-count adjustment, LR010 concentration and LR014 hedge credits.");
        A("L-LR002-5.B", "LR002", "6.2", "Bond", "5.B", .23798, true, "2025 bond factor before the LR002 issuer-count adjustment, LR010 concentration and LR014 hedge credits.");
        A("L-LR002-5.C", "LR002", "6.3", "Bond", "5.C", .30000, true, "2025 bond factor before the LR002 issuer-count adjustment, LR010 concentration and LR014 hedge credits.");
        A("L-LR002-6", "LR002", "7.1", "Bond", "6", .30000, true, "2025 bond factor before the LR002 issuer-count adjustment, LR010 concentration and LR014 hedge credits.");

        // The CLO, CBO and CDO tranche rows reuse the bond designations, but all of them share the
        // single StatementLine value "CLO", so designation and key are the only fields that
        // separate them. Factors run from .00036 at 1.A to .92560 at 6. Some neighbours share a
        // value: 1.B, 1.C and 1.D are all .00048, and 1.E and 1.F are both .00168.
        A("L-LR002-CLO-1.A", "LR002", "CLO", "CLO, CBO or CDO tranche", "1.A", .00036, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-1.B", "LR002", "CLO", "CLO, CBO or CDO tranche", "1.B", .00048, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-1.C", "LR002", "CLO", "CLO, CBO or CDO tranche", "1.C", .00048, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-1.D", "LR002", "CLO", "CLO, CBO or CDO tranche", "1.D", .00048, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-1.E", "LR002", "CLO", "CLO, CBO or CDO tranche", "1.E", .00168, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-1.F", "LR002", "CLO", "CLO, CBO or CDO tranche", "1.F", .00168, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-1.G", "LR002", "CLO", "CLO, CBO or CDO tranche", "1.G", .00966, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-2.A", "LR002", "CLO", "CLO, CBO or CDO tranche", "2.A", .02175, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-2.B", "LR002", "CLO", "CLO, CBO or CDO tranche", "2.B", .03245, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-2.C", "LR002", "CLO", "CLO, CBO or CDO tranche", "2.C", .03281, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-3.A", "LR002", "CLO", "CLO, CBO or CDO tranche", "3.A", .15132, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-3.B", "LR002", "CLO", "CLO, CBO or CDO tranche", "3.B", .25156, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-3.C", "LR002", "CLO", "CLO, CBO or CDO tranche", "3.C", .27981, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-4.A", "LR002", "CLO", "CLO, CBO or CDO tranche", "4.A", .31298, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-4.B", "LR002", "CLO", "CLO, CBO or CDO tranche", "4.B", .42308, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-4.C", "LR002", "CLO", "CLO, CBO or CDO tranche", "4.C", .56875, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-5.A", "LR002", "CLO", "CLO, CBO or CDO tranche", "5.A", .57837, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-5.B", "LR002", "CLO", "CLO, CBO or CDO tranche", "5.B", .66346, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-5.C", "LR002", "CLO", "CLO, CBO or CDO tranche", "5.C", .85120, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-6", "LR002", "CLO", "CLO, CBO or CDO tranche", "6", .92560, true, "From year-end 2026 (2.0.0-beta.47).");

        // The thin-tranche rows cover only the eleven designations from 2.C through 6; there are
        // no rows for 1.A through 2.B. Each key includes THIN, so it differs from the plain CLO
        // key for the same designation. From 2.C to 5.C these factors are higher than the plain
        // CLO ones, for example 3.A is .26899 here against .15132 above. At designation 6 both
        // sets hold .92560.
        A("L-LR002-CLO-THIN-2.C", "LR002", "CLO thin tranche", "Broadly syndicated CLO tranche of 4% or less of the capital structure", "2.C", .15048, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-THIN-3.A", "LR002", "CLO thin tranche", "Broadly syndicated CLO tranche of 4% or less of the capital structure", "3.A", .26899, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-THIN-3.B", "LR002", "CLO thin tranche", "Broadly syndicated CLO tranche of 4% or less of the capital structure", "3.B", .36923, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-THIN-3.C", "LR002", "CLO thin tranche", "Broadly syndicated CLO tranche of 4% or less of the capital structure", "3.C", .39748, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-THIN-4.A", "LR002", "CLO thin tranche", "Broadly syndicated CLO tranche of 4% or less of the capital structure", "4.A", .43065, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-THIN-4.B", "LR002", "CLO thin tranche", "Broadly syndicated CLO tranche of 4% or less of the capital structure", "4.B", .54075, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-THIN-4.C", "LR002", "CLO thin tranche", "Broadly syndicated CLO tranche of 4% or less of the capital structure", "4.C", .68642, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-THIN-5.A", "LR002", "CLO thin tranche", "Broadly syndicated CLO tranche of 4% or less of the capital structure", "5.A", .69604, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-THIN-5.B", "LR002", "CLO thin tranche", "Broadly syndicated CLO tranche of 4% or less of the capital structure", "5.B", .78113, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-THIN-5.C", "LR002", "CLO thin tranche", "Broadly syndicated CLO tranche of 4% or less of the capital structure", "5.C", .96887, true, "From year-end 2026 (2.0.0-beta.47).");
        A("L-LR002-CLO-THIN-6", "LR002", "CLO thin tranche", "Broadly syndicated CLO tranche of 4% or less of the capital structure", "6", .92560, true, "From year-end 2026 (2.0.0-beta.47).");

        // Preferred stock uses whole-number designations 1 to 6 rather than lettered subgroups,
        // with factors from .0039 to .3000. The same six values reappear in the LR008 fixed-income
        // rows, the LR012 and LR017 OTC derivative counterparty rows and the LR018 collateral
        // rows.
        A("L-LR005-PREFERRED-1", "LR005", "1", "Unaffiliated preferred stock", "1", .0039, true, "");
        A("L-LR005-PREFERRED-2", "LR005", "2", "Unaffiliated preferred stock", "2", .0126, true, "");
        A("L-LR005-PREFERRED-3", "LR005", "3", "Unaffiliated preferred stock", "3", .0446, true, "");
        A("L-LR005-PREFERRED-4", "LR005", "4", "Unaffiliated preferred stock", "4", .097, true, "");
        A("L-LR005-PREFERRED-5", "LR005", "5", "Unaffiliated preferred stock", "5", .2231, true, "");
        A("L-LR005-PREFERRED-6", "LR005", "6", "Unaffiliated preferred stock", "6", .3000, true, "");
        // This row is added with Enabled false. It is one of exactly three such rows in the asset
        // table; the other two are the LR008 and LR018 public-common maximums, which also carry
        // .45.
        A("L-LR005-COMMON-PUBLIC-MAX", "LR005", "Public", "Other unaffiliated public common stock", "Beta-adjusted maximum", .45, false, "INFORMATIONAL maximum; public common stock requires the published beta-adjusted factor and a sourced override.");
        // The remaining common-stock and fund rows use Designation "Fixed", which gives each
        // category a single factor instead of a designation scale. These values are .004, .011 and
        // .3.
        A("L-LR005-COMMON-MMF", "LR005", "MMF", "Money market mutual fund", "Fixed", .004, true, "");
        A("L-LR005-COMMON-FHLB", "LR005", "FHLB", "Federal Home Loan Bank common stock", "Fixed", .011, true, "");
        A("L-LR005-COMMON-PRIVATE", "LR005", "Private", "Unaffiliated private common stock", "Fixed", .3, true, "");

        // Mortgage rows are grouped by the status held in StatementLine: in good standing, 90 days
        // overdue, in foreclosure and taxes due. Within each status the insured row has the lowest
        // factor. In good standing, for example, insured is .0014, other residential is .0068 and
        // commercial or farm CM1 to CM5 runs from .009 to .075.
        A("L-LR004-INSURED-GOOD", "LR004", "In good standing", "Insured residential/commercial", "INSURED-GOOD", .0014, true, "Distressed mortgages also require an in-good-standing floor key and cumulative writedowns.");
        A("L-LR004-RES-GOOD", "LR004", "In good standing", "Residential — all other", "RES-GOOD", .0068, true, "Distressed mortgages also require an in-good-standing floor key and cumulative writedowns.");
        A("L-LR004-CM1", "LR004", "In good standing", "Commercial/farm CM1", "CM1", .009, true, "Distressed mortgages also require an in-good-standing floor key and cumulative writedowns.");
        A("L-LR004-CM2", "LR004", "In good standing", "Commercial/farm CM2", "CM2", .0175, true, "Distressed mortgages also require an in-good-standing floor key and cumulative writedowns.");
        A("L-LR004-CM3", "LR004", "In good standing", "Commercial/farm CM3", "CM3", .03, true, "Distressed mortgages also require an in-good-standing floor key and cumulative writedowns.");
        A("L-LR004-CM4", "LR004", "In good standing", "Commercial/farm CM4", "CM4", .05, true, "Distressed mortgages also require an in-good-standing floor key and cumulative writedowns.");
        A("L-LR004-CM5", "LR004", "In good standing", "Commercial/farm CM5", "CM5", .075, true, "Distressed mortgages also require an in-good-standing floor key and cumulative writedowns.");
        // Once a loan is 90 days overdue, the commercial and farm loans collapse into the single
        // CM6 designation at .11, and in foreclosure into CM7 at .130. No CM1 to CM5 row exists
        // outside good standing. The insured foreclosure factor .0054 is exactly twice the insured
        // overdue factor .0027.
        A("L-LR004-INSURED-OVERDUE", "LR004", "90 days overdue", "Insured", "INSURED-OVERDUE", .0027, true, "Distressed mortgages also require an in-good-standing floor key and cumulative writedowns.");
        A("L-LR004-RES-OVERDUE", "LR004", "90 days overdue", "Residential — all other", "RES-OVERDUE", .014, true, "Distressed mortgages also require an in-good-standing floor key and cumulative writedowns.");
        A("L-LR004-CM6", "LR004", "90 days overdue", "Commercial/farm CM6", "CM6", .11, true, "Distressed mortgages also require an in-good-standing floor key and cumulative writedowns.");
        A("L-LR004-INSURED-FORECLOSURE", "LR004", "In foreclosure", "Insured", "INSURED-FORECLOSURE", .0054, true, "Distressed mortgages also require an in-good-standing floor key and cumulative writedowns.");
        A("L-LR004-RES-FORECLOSURE", "LR004", "In foreclosure", "Residential — all other", "RES-FORECLOSURE", .027, true, "Distressed mortgages also require an in-good-standing floor key and cumulative writedowns.");
        A("L-LR004-CM7", "LR004", "In foreclosure", "Commercial/farm CM7", "CM7", .130, true, "Distressed mortgages also require an in-good-standing floor key and cumulative writedowns.");
        // Factor 1.000 is the largest value this method uses, and only this row, its LR009 twin
        // and the alien insurance affiliate row have it. The TAXES-DUE designation recurs under
        // LR009 with the same factor but a different key.
        A("L-LR004-TAXES-DUE", "LR004", "Taxes due", "Due and unpaid taxes", "TAXES-DUE", 1.000, true, "Distressed mortgages also require an in-good-standing floor key and cumulative writedowns.");

        // The Schedule BA mortgage rows repeat several LR004 designations and values, such as
        // INSURED-GOOD at .0014 and CM1 to CM5 at .009 to .075. Their keys use the LR009 prefix,
        // so no key collides with an LR004 key. This schedule adds DEFEASED, PRIMARILY-SENIOR and
        // OTHER, whose factors .009, .0175 and .03 equal those of CM1, CM2 and CM3.
        A("L-LR009-INSURED-GOOD", "LR009", "In good standing", "Insured residential", "INSURED-GOOD", .0014, true, "2025 Schedule BA mortgage factor and classification.");
        A("L-LR009-RES-GOOD", "LR009", "In good standing", "Affiliated/unaffiliated residential — all other", "RES-GOOD", .0068, true, "2025 Schedule BA mortgage factor and classification.");
        A("L-LR009-DEFEASED", "LR009", "In good standing", "Defeased mortgage", "DEFEASED", .009, true, "2025 Schedule BA mortgage factor and classification.");
        A("L-LR009-PRIMARILY-SENIOR", "LR009", "In good standing", "Primarily senior mortgage exposure", "PRIMARILY-SENIOR", .0175, true, "2025 Schedule BA mortgage factor and classification.");
        A("L-LR009-OTHER", "LR009", "In good standing", "Other mortgage exposure", "OTHER", .03, true, "2025 Schedule BA mortgage factor and classification.");
        A("L-LR009-CM1", "LR009", "In good standing", "Commercial/farm CM1", "CM1", .009, true, "2025 Schedule BA mortgage factor and classification.");
        A("L-LR009-CM2", "LR009", "In good standing", "Commercial/farm CM2", "CM2", .0175, true, "2025 Schedule BA mortgage factor and classification.");
        A("L-LR009-CM3", "LR009", "In good standing", "Commercial/farm CM3", "CM3", .03, true, "2025 Schedule BA mortgage factor and classification.");
        A("L-LR009-CM4", "LR009", "In good standing", "Commercial/farm CM4", "CM4", .05, true, "2025 Schedule BA mortgage factor and classification.");
        A("L-LR009-CM5", "LR009", "In good standing", "Commercial/farm CM5", "CM5", .075, true, "2025 Schedule BA mortgage factor and classification.");
        // Unlike LR004, this schedule has no separate residential and CM rows once a loan is
        // overdue. Non-insured distressed loans fall into one OTHER-OVERDUE row at .11 and one
        // OTHER-FORECLOSURE row at .130, the same values LR004 gives CM6 and CM7.
        A("L-LR009-INSURED-OVERDUE", "LR009", "90 days overdue", "Insured", "INSURED-OVERDUE", .0027, true, "2025 Schedule BA mortgage factor and classification.");
        A("L-LR009-OTHER-OVERDUE", "LR009", "90 days overdue", "All other", "OTHER-OVERDUE", .11, true, "2025 Schedule BA mortgage factor and classification.");
        A("L-LR009-INSURED-FORECLOSURE", "LR009", "In foreclosure", "Insured", "INSURED-FORECLOSURE", .0054, true, "2025 Schedule BA mortgage factor and classification.");
        A("L-LR009-OTHER-FORECLOSURE", "LR009", "In foreclosure", "All other", "OTHER-FORECLOSURE", .130, true, "2025 Schedule BA mortgage factor and classification.");
        A("L-LR009-TAXES-DUE", "LR009", "Taxes due", "Due and unpaid taxes", "TAXES-DUE", 1.000, true, "2025 Schedule BA mortgage factor and classification.");

        // The real estate rows repeat the same text in StatementLine and AssetCategory.
        // DIRECT-BASE at .11 and BA-BASE at .13 are the two base factors, and the three rows after
        // them hold a credit and two limits rather than charges on an asset class.
        A("L-LR007-DIRECT-BASE", "LR007", "Direct/company occupied/foreclosed/investment",
            "Direct/company occupied/foreclosed/investment", "DIRECT-BASE", .11, true, "");
        A("L-LR007-BA-BASE", "LR007", "Schedule BA real estate", "Schedule BA real estate", "BA-BASE",
            .13, true, "");
        // The encumbrance credit is stored as a positive .0175. Nothing in this method makes it
        // negative, so only its key and designation mark it as a credit.
        A("L-LR007-ENCUMBRANCE-CREDIT", "LR007", "Encumbrance credit", "Encumbrance credit",
            "ENCUMBRANCE-CREDIT", .0175, true, "");
        // The minimum and maximum rows keep their limits as plain factors, .013 and .45, in
        // ascending order. No field links them as a pair apart from the shared schedule code and
        // their naming.
        A("L-LR007-MINIMUM", "LR007", "Minimum net BACV charge", "Minimum net BACV charge",
            "MINIMUM", .013, true, "");
        A("L-LR007-MAXIMUM", "LR007", "Maximum net BACV charge", "Maximum net BACV charge",
            "MAXIMUM", .45, true, "");

        // The Schedule BA fixed-income rows mirror the preferred-stock scale from .0039 to .30.
        // They add an EXEMPT row at 0 ahead of designations 1 to 6, as the bond table does.
        A("L-LR008-FIXED-EXEMPT", "LR008", "Fixed income", "Fixed income/preferred/surplus note",
            "EXEMPT", 0, true, "");
        A("L-LR008-FIXED-1", "LR008", "Fixed income", "Fixed income/preferred/surplus note", "1", .0039, true, "");
        A("L-LR008-FIXED-2", "LR008", "Fixed income", "Fixed income/preferred/surplus note", "2", .0126, true, "");
        A("L-LR008-FIXED-3", "LR008", "Fixed income", "Fixed income/preferred/surplus note", "3", .0446, true, "");
        A("L-LR008-FIXED-4", "LR008", "Fixed income", "Fixed income/preferred/surplus note", "4", .097, true, "");
        A("L-LR008-FIXED-5", "LR008", "Fixed income", "Fixed income/preferred/surplus note", "5", .2231, true, "");
        A("L-LR008-FIXED-6", "LR008", "Fixed income", "Fixed income/preferred/surplus note", "6", .30, true, "");
        // This row is added with Enabled false, making it the second of the three disabled asset
        // rows. Its .45 matches the LR005 and LR018 public-common maximums.
        A("L-LR008-COMMON-PUBLIC-MAX", "LR008", "Public common", "Schedule BA public common stock",
            "Beta-adjusted maximum", .45, false, "INFORMATIONAL maximum; use a sourced beta-adjusted factor override on a shared classification when applicable.");
        // Private common, affiliated common and residual tranche rows each take a single Fixed
        // factor: .30, .30 and .45.
        A("L-LR008-COMMON-PRIVATE", "LR008", "Private common", "Schedule BA private common stock", "Fixed", .30, true, "");
        A("L-LR008-COMMON-AFFILIATE", "LR008", "Affiliate common", "Affiliated non-insurance common stock", "Fixed", .30, true, "");
        A("L-LR008-RESIDUAL", "LR008", "Residual tranche", "Residual tranche", "Fixed", .45, true, "");
        // The plain collateral-loan row at .068 comes before two four-row sets: loans backed by
        // fund interests and loans backed by residual tranches. Each set steps down as the
        // overcollateralization range in Designation rises.
        A("L-LR008-COLLATERAL-LOAN", "LR008", "Collateral loan", "Collateral loan", "Fixed", .068, true, "2025 published collateral-loan treatment.");
        // The overcollateralization ranges exist only as Designation text, so these rows carry no
        // numeric bounds that could be compared. Fund-backed loans step from .30 below 111% to .15
        // at 200% or more. The residual-backed rows use the same four ranges at one and a half
        // times these values, for example .30 × 1.5 = .45, .24 × 1.5 = .36 and .15 × 1.5 = .225.
        A("L-LR008-COLLATERAL-LP-1", "LR008", "Collateral loan", "Collateral loan backed by interests in funds", "OC below 111%", .30, true, "From year-end 2027 (2.0.0-beta.47).");
        A("L-LR008-COLLATERAL-LP-2", "LR008", "Collateral loan", "Collateral loan backed by interests in funds", "OC 111% to 143%", .24, true, "From year-end 2027 (2.0.0-beta.47).");
        A("L-LR008-COLLATERAL-LP-3", "LR008", "Collateral loan", "Collateral loan backed by interests in funds", "OC 143% to 200%", .18, true, "From year-end 2027 (2.0.0-beta.47).");
        A("L-LR008-COLLATERAL-LP-4", "LR008", "Collateral loan", "Collateral loan backed by interests in funds", "OC 200% or more", .15, true, "From year-end 2027 (2.0.0-beta.47).");
        A("L-LR008-COLLATERAL-RESIDUAL-1", "LR008", "Collateral loan", "Collateral loan backed by residual tranches", "OC below 111%", .45, true, "From year-end 2027 (2.0.0-beta.47).");
        A("L-LR008-COLLATERAL-RESIDUAL-2", "LR008", "Collateral loan", "Collateral loan backed by residual tranches", "OC 111% to 143%", .36, true, "From year-end 2027 (2.0.0-beta.47).");
        A("L-LR008-COLLATERAL-RESIDUAL-3", "LR008", "Collateral loan", "Collateral loan backed by residual tranches", "OC 143% to 200%", .27, true, "From year-end 2027 (2.0.0-beta.47).");
        A("L-LR008-COLLATERAL-RESIDUAL-4", "LR008", "Collateral loan", "Collateral loan backed by residual tranches", "OC 200% or more", .225, true, "From year-end 2027 (2.0.0-beta.47).");
        // Working capital finance notes use their own two designations, "NAIC 01" at .005 and
        // "NAIC 02" at .0163, instead of the 1 to 6 scale.
        A("L-LR008-WCFN-01", "LR008", "Working capital finance note", "Working capital finance note", "NAIC 01", .005, true, "");
        A("L-LR008-WCFN-02", "LR008", "Working capital finance note", "Working capital finance note", "NAIC 02", .0163, true, "");
        // Other Schedule BA assets take a single .3 factor, the same value as private common stock
        // in this schedule.
        A("L-LR008-OTHER", "LR008", "Other", "Other Schedule BA asset", "Fixed", .3, true, "");

        // Tax credit investments are split by type. The yield-guaranteed state credit uses .0014,
        // the qualifying federal and qualifying state credits share .026, and other tax credit
        // investments take .15.
        A("L-LR010-TAXCREDIT-YIELD-GUARANTEED-STATE", "LR010", "Tax credit investment",
            "Yield-guaranteed state tax credit", "YIELD-GUARANTEED-STATE", .0014, true, "");
        A("L-LR010-TAXCREDIT-QUALIFYING-FEDERAL", "LR010", "Tax credit investment",
            "Qualifying federal tax credit", "QUALIFYING-FEDERAL", .026, true, "");
        A("L-LR010-TAXCREDIT-QUALIFYING-STATE", "LR010", "Tax credit investment",
            "Qualifying state tax credit", "QUALIFYING-STATE", .026, true, "");
        A("L-LR010-TAXCREDIT-OTHER", "LR010", "Tax credit investment", "Other tax credit investment",
            "OTHER", .15, true, "");

        // Cash, cash equivalents and short-term investments start at .0039, the same value as
        // designation 1 on the preferred and OTC scales.
        A("L-LR012-CASH", "LR012", "Cash/cash equivalents/short-term investments",
            "Cash/cash equivalents/short-term investments", "CASH", .0039, true, "");
        // This row has factor 0, as do the bond and LR008 EXEMPT rows, the on-balance derivative
        // collateral row and the LR017 long-term lease row.
        A("L-LR012-MMF-EXEMPT", "LR012", "Exempt money market mutual funds", "US government money market fund (SVO exempt list)", "EXEMPT", 0, true, "Deducted from the cash equivalents (2.0.0-beta.47).");
        A("L-LR012-PREMIUM-NOTES", "LR012", "Premium notes", "Premium notes", "PREMIUM-NOTES", .068, true, "");
        A("L-LR012-SECURITIES-RECEIVABLE", "LR012", "Receivable for securities", "Receivable for securities",
            "SECURITIES-RECEIVABLE", .016, true, "");
        A("L-LR012-WRITE-INS", "LR012", "Net write-ins invested assets", "Net write-ins invested assets",
            "WRITE-INS", .068, true, "");
        // Off-balance derivative collateral uses .0039, while on-balance derivative collateral
        // uses 0. The two are separate keys even though their category text starts the same way.
        A("L-LR012-DERIV-COLLATERAL-OFF", "LR012", "Derivative collateral — off balance sheet",
            "Derivative collateral — off balance sheet", "DERIV-COLLATERAL-OFF", .0039, true, "");
        A("L-LR012-DERIV-COLLATERAL-ON", "LR012", "Derivative collateral — on balance sheet",
            "Derivative collateral — on balance sheet", "DERIV-COLLATERAL-ON", 0, true, "");
        A("L-LR012-DERIV-EXCHANGE", "LR012", "Exchange traded/cleared derivative", "Exchange traded/cleared derivative",
            "DERIV-EXCHANGE", .0039, true, "");
        // The OTC derivative counterparty rows repeat the 1 to 6 scale from .0039 to .3.
        // Exchange-traded or cleared derivatives take the lowest value on that scale, .0039, with
        // no designation scale of their own.
        A("L-LR012-DERIV-1", "LR012", "OTC derivative", "OTC derivative counterparty designation", "1", .0039, true, "");
        A("L-LR012-DERIV-2", "LR012", "OTC derivative", "OTC derivative counterparty designation", "2", .0126, true, "");
        A("L-LR012-DERIV-3", "LR012", "OTC derivative", "OTC derivative counterparty designation", "3", .0446, true, "");
        A("L-LR012-DERIV-4", "LR012", "OTC derivative", "OTC derivative counterparty designation", "4", .097, true, "");
        A("L-LR012-DERIV-5", "LR012", "OTC derivative", "OTC derivative counterparty designation", "5", .2231, true, "");
        A("L-LR012-DERIV-6", "LR012", "OTC derivative", "OTC derivative counterparty designation", "6", .3, true, "");

        // Off-balance items use one factor per category. Conforming securities lending at .002 is
        // the lowest nonzero value in this schedule. Other securities lending, repo and similar
        // items, affiliate guarantees and contingent liabilities all share .0126.
        A("L-LR017-SEC-LENDING-CONFORMING", "LR017", "Conforming securities lending",
            "Conforming securities lending", "SEC-LENDING-CONFORMING", .002, true, "");
        A("L-LR017-SEC-LENDING-OTHER", "LR017", "Other securities lending",
            "Other securities lending", "SEC-LENDING-OTHER", .0126, true, "");
        A("L-LR017-REPO-OTHER", "LR017", "Repo/reverse repo/dollar repo/options/restricted assets/other",
            "Repo/reverse repo/dollar repo/options/restricted assets/other", "REPO-OTHER", .0126, true, "");
        A("L-LR017-DERIVATIVE-COLLATERAL", "LR017", "Derivative collateral pledged",
            "Derivative collateral pledged", "DERIVATIVE-COLLATERAL", .0039, true, "");
        A("L-LR017-DERIV-EXCHANGE", "LR017", "Exchange traded/cleared off-balance derivative",
            "Exchange traded/cleared off-balance derivative", "DERIV-EXCHANGE", .0039, true, "");
        A("L-LR017-GUARANTEE-AFFILIATE", "LR017", "Guarantees for affiliates", "Guarantees for affiliates",
            "GUARANTEE-AFFILIATE", .0126, true, "");
        A("L-LR017-CONTINGENT-LIABILITY", "LR017", "Contingent liabilities", "Contingent liabilities",
            "CONTINGENT-LIABILITY", .0126, true, "");
        // Long-term leases take factor 0, so this row is present with a zero value rather than
        // left out.
        A("L-LR017-LONG-TERM-LEASE", "LR017", "Long-term leases", "Long-term leases",
            "LONG-TERM-LEASE", 0, true, "");
        // Of the three DTA rows, the parent-filer case uses .005, and both the not-parent line and
        // the other DTA line use .01.
        A("L-LR017-DTA-PARENT-FILER", "LR017", "DTA — insurance parent tax filer",
            "DTA — insurance parent tax filer", "DTA-PARENT-FILER", .005, true, "");
        A("L-LR017-DTA-NOT-PARENT", "LR017", "DTA — not insurance parent tax filer",
            "DTA — not insurance parent tax filer", "DTA-NOT-PARENT", .01, true, "");
        A("L-LR017-DTA-OTHER", "LR017", "Other DTA line", "Other DTA line", "DTA-OTHER", .01, true, "");
        // These OTC rows reuse designations 1 to 6 and the values of the LR012 block. Their keys
        // use the LR017 prefix and their StatementLine reads off-balance, so the two sets never
        // share a key.
        A("L-LR017-DERIV-1", "LR017", "OTC off-balance derivative", "OTC derivative counterparty designation", "1", .0039, true, "");
        A("L-LR017-DERIV-2", "LR017", "OTC off-balance derivative", "OTC derivative counterparty designation", "2", .0126, true, "");
        A("L-LR017-DERIV-3", "LR017", "OTC off-balance derivative", "OTC derivative counterparty designation", "3", .0446, true, "");
        A("L-LR017-DERIV-4", "LR017", "OTC off-balance derivative", "OTC derivative counterparty designation", "4", .097, true, "");
        A("L-LR017-DERIV-5", "LR017", "OTC off-balance derivative", "OTC derivative counterparty designation", "5", .2231, true, "");
        A("L-LR017-DERIV-6", "LR017", "OTC off-balance derivative", "OTC derivative counterparty designation", "6", .3, true, "");

        // Off-balance collateral follows the LR008 pattern. It has EXEMPT at 0, designations 1 to
        // 6 from .0039 to .3, and a disabled public-common maximum at .45. Private common,
        // Schedule BA and other collateral each take .3.
        A("L-LR018-FIXED-EXEMPT", "LR018", "Collateral fixed income",
            "Off-balance collateral fixed income/preferred", "EXEMPT", 0, true, "");
        A("L-LR018-FIXED-1", "LR018", "Collateral fixed income",
            "Off-balance collateral fixed income/preferred", "1", .0039, true, "");
        A("L-LR018-FIXED-2", "LR018", "Collateral fixed income",
            "Off-balance collateral fixed income/preferred", "2", .0126, true, "");
        A("L-LR018-FIXED-3", "LR018", "Collateral fixed income",
            "Off-balance collateral fixed income/preferred", "3", .0446, true, "");
        A("L-LR018-FIXED-4", "LR018", "Collateral fixed income",
            "Off-balance collateral fixed income/preferred", "4", .097, true, "");
        A("L-LR018-FIXED-5", "LR018", "Collateral fixed income",
            "Off-balance collateral fixed income/preferred", "5", .2231, true, "");
        A("L-LR018-FIXED-6", "LR018", "Collateral fixed income",
            "Off-balance collateral fixed income/preferred", "6", .3, true, "");
        // This is the third and last disabled asset row. Unlike the other two, it passes an empty
        // note.
        A("L-LR018-COMMON-PUBLIC-MAX", "LR018", "Public common", "Off-balance collateral public common stock",
            "Beta-adjusted maximum", .45, false, "");
        A("L-LR018-COMMON-PRIVATE", "LR018", "Private common", "Off-balance collateral private common stock",
            "Fixed", .3, true, "");
        A("L-LR018-SCHEDULE-BA", "LR018", "Schedule BA", "Off-balance collateral Schedule BA",
            "Fixed", .3, true, "");
        A("L-LR018-OTHER", "LR018", "Other", "Other off-balance collateral", "Fixed", .3, true, "");

        // Among the affiliate rows, alien insurance affiliates take 1.0, which ties with the
        // taxes-due rows as the largest asset factor. Other regulated affiliates, upstream parents
        // and holding-company excess take .3. Public insurance affiliate excess market over book
        // takes .346.
        A("L-LR043-AFFILIATE-OTHER-REGULATED", "LR043", "Affiliate", "Other regulated/noninsurance/financial/nonfinancial affiliate", "OTHER-REGULATED", .3, true, "");
        A("L-LR043-AFFILIATE-ALIEN-INSURER", "LR043", "Affiliate", "Alien insurance affiliate", "ALIEN-INSURER", 1.0, true, "");
        A("L-LR043-AFFILIATE-UPSTREAM-PARENT", "LR043", "Affiliate", "Upstream parent", "UPSTREAM-PARENT", .3, true, "");
        A("L-LR043-AFFILIATE-HOLDING-EXCESS", "LR043", "Affiliate", "Holding-company excess", "HOLDING-EXCESS", .3, true, "");
        A("L-LR043-AFFILIATE-PUBLIC-EXCESS-MARKET", "LR043", "Affiliate", "Public insurance affiliate excess market over book", "PUBLIC-EXCESS-MARKET", .346, true, "");

        // The rows above add up to 170: 21 bond, 20 CLO, 11 thin-tranche, 10 LR005, 14 LR004, 15
        // LR009, 5 LR007, 23 LR008, 4 LR010, 14 LR012, 17 LR017, 11 LR018 and 5 LR043. Adding or
        // removing a row without changing this number makes every call throw. The check counts
        // rows only, so duplicate keys or mistyped factors still pass.
        if (rows.Count != 170)
        {
            // The message reports the actual count, which shows how far the table is from 170. No
            // partial list is returned when this throws.
            throw new InvalidOperationException(
                $"The built-in 2025 Life asset factor table must contain 170 rows, not {rows.Count}.");
        }

        // This is the same list A filled, returned in insertion order with no sorting or
        // deduplication.
        return rows;
    }

    /// <summary>
    /// Builds the formula-level factors for the same year. These are standalone multipliers with
    /// null bounds, plus banded sets whose rows share a FactorGroup and carry lower and upper
    /// bounds. Like CreateAssetFactors, it copies factorPackId unchecked onto every row and returns
    /// a new list on each call.
    /// </summary>
    public static List<NaicFormulaFactorInput> CreateFormulaFactors(string factorPackId)
    {
        var rows = new List<NaicFormulaFactorInput>();
        // Unlike A, this helper takes a risk component and two nullable bounds, and it hard-codes
        // Enabled to true, so no formula row can be created disabled. Standalone factors pass null
        // for both bounds. The lowest band of each set passes 0 as its lower bound, and the
        // highest band passes null as its upper bound.
        void F(string key, string group, NaicRiskComponent component, string schedule, string line,
            double factor, double? lowerBound, double? upperBound, string note)
        {
            // Every call below passes an empty StatementLine. Formula rows are therefore told
            // apart by key, schedule code, group and risk component rather than by line.
            rows.Add(new NaicFormulaFactorInput
            {
                FactorPackId = factorPackId,
                FormulaType = NaicRbcFormulaType.LifeFraternal,
                FormulaYear = 2025,
                FactorKey = key,
                FactorGroup = group,
                RiskComponent = component,
                ScheduleCode = schedule,
                StatementLine = line,
                Factor = factor,
                LowerBound = lowerBound,
                UpperBound = upperBound,
                Enabled = true,
                Source = SourceTitle,
                Note = note
            });
        }

        // The C2 guardrail factor is 0, and the mortality/longevity correlation is -.25. That is
        // the only negative factor in either table, so code that assumes factors are non-negative
        // does not hold for this row.
        F("L-LR031-C2-GUARDRAIL", "", NaicRiskComponent.C2, "LR031", "", 0, null, null,
            "2025 guardrail factor");
        F("L-LR031-C2-CORRELATION", "", NaicRiskComponent.C2, "LR031", "", -.25, null, null,
            "2025 mortality/longevity correlation");
        // The operational-risk multiplier .03 is filed under C4a, while the primary-security and
        // control-level multipliers that follow are under C0.
        F("L-LR031-OPERATIONAL-RISK", "", NaicRiskComponent.C4a, "LR031", "", .03, null, null,
            "Gross basic operational-risk multiplier");
        F("L-LR031-PRIMARY-SECURITY-MULTIPLIER", "", NaicRiskComponent.C0, "LR031", "", 2, null, null,
            "Primary-security shortfall multiplier");
        // The four control-level multipliers rise from .5 for Authorized Control Level through .7
        // and 1.5 to 2 for Company Action Level. The Company Action Level multiplier is therefore
        // four times the Authorized Control Level one. The primary-security shortfall multiplier
        // above also uses 2.
        F("L-LR031-ACL-MULTIPLIER", "", NaicRiskComponent.C0, "LR031", "", .5, null, null,
            "Authorized Control Level multiplier");
        F("L-LR035-MCL-MULTIPLIER", "", NaicRiskComponent.C0, "LR034", "", .7, null, null,
            "Mandatory Control Level multiplier");
        F("L-LR035-RAL-MULTIPLIER", "", NaicRiskComponent.C0, "LR034", "", 1.5, null, null,
            "Regulatory Action Level multiplier");
        F("L-LR035-CAL-MULTIPLIER", "", NaicRiskComponent.C0, "LR034", "", 2, null, null,
            "Company Action Level multiplier");
        // The trend-test pair uses 3 as the safe-harbor multiplier and 1.9 as the trigger.
        F("L-LR035-TREND-APPLICABILITY", "", NaicRiskComponent.C0, "LR035", "", 3, null, null,
            "Trend-test safe-harbor multiplier");
        F("L-LR035-TREND-TRIGGER", "", NaicRiskComponent.C0, "LR035", "", 1.9, null, null,
            "Trend-test trigger multiplier");
        // Both LR033 rows use .5 but have separate keys, so one value can change without touching
        // the other.
        F("L-LR033-DIVIDEND-CREDIT", "", NaicRiskComponent.C0, "LR033", "", .5, null, null,
            "Dividend-liability credit");
        F("L-LR033-CAPITAL-NOTE-LIMIT", "", NaicRiskComponent.C0, "LR033", "", .5, null, null,
            "Capital-note limitation multiplier");

        // There are seven mortality groups of three bands each, 21 rows in total. In every group
        // each band's upper bound equals the next band's lower bound: 0 to 500,000,000, then
        // 500,000,000 to 25,000,000,000, then 25,000,000,000 upward with a null upper bound. The
        // bands therefore leave no gap, but an amount of exactly 500,000,000 equals both the first
        // band's upper and the second band's lower value.
        F("L-LR025-MORT-IND-FLEX-B1", "MORT-IND-FLEX", NaicRiskComponent.C2, "LR025", "", .0022, 0, 500_000_000, "Pro-rata mortality size band.");
        F("L-LR025-MORT-IND-FLEX-B2", "MORT-IND-FLEX", NaicRiskComponent.C2, "LR025", "", .00105, 500_000_000, 25_000_000_000, "Pro-rata mortality size band.");
        F("L-LR025-MORT-IND-FLEX-B3", "MORT-IND-FLEX", NaicRiskComponent.C2, "LR025", "", .0008, 25_000_000_000, null, "Pro-rata mortality size band.");
        // In every mortality group the factor falls from band to band, for example .0028, .0012
        // and .00085 for individual term without flexibility.
        F("L-LR025-MORT-IND-TERM-NOFLEX-B1", "MORT-IND-TERM-NOFLEX", NaicRiskComponent.C2, "LR025", "", .0028, 0, 500_000_000, "Pro-rata mortality size band.");
        F("L-LR025-MORT-IND-TERM-NOFLEX-B2", "MORT-IND-TERM-NOFLEX", NaicRiskComponent.C2, "LR025", "", .0012, 500_000_000, 25_000_000_000, "Pro-rata mortality size band.");
        F("L-LR025-MORT-IND-TERM-NOFLEX-B3", "MORT-IND-TERM-NOFLEX", NaicRiskComponent.C2, "LR025", "", .00085, 25_000_000_000, null, "Pro-rata mortality size band.");
        F("L-LR025-MORT-IND-PERM-NOFLEX-B1", "MORT-IND-PERM-NOFLEX", NaicRiskComponent.C2, "LR025", "", .004, 0, 500_000_000, "Pro-rata mortality size band.");
        F("L-LR025-MORT-IND-PERM-NOFLEX-B2", "MORT-IND-PERM-NOFLEX", NaicRiskComponent.C2, "LR025", "", .00175, 500_000_000, 25_000_000_000, "Pro-rata mortality size band.");
        F("L-LR025-MORT-IND-PERM-NOFLEX-B3", "MORT-IND-PERM-NOFLEX", NaicRiskComponent.C2, "LR025", "", .0012, 25_000_000_000, null, "Pro-rata mortality size band.");
        F("L-LR025-MORT-GROUP-TERM-LE36-B1", "MORT-GROUP-TERM-LE36", NaicRiskComponent.C2, "LR025", "", .0014, 0, 500_000_000, "Pro-rata mortality size band.");
        F("L-LR025-MORT-GROUP-TERM-LE36-B2", "MORT-GROUP-TERM-LE36", NaicRiskComponent.C2, "LR025", "", .00055, 500_000_000, 25_000_000_000, "Pro-rata mortality size band.");
        F("L-LR025-MORT-GROUP-TERM-LE36-B3", "MORT-GROUP-TERM-LE36", NaicRiskComponent.C2, "LR025", "", .0004, 25_000_000_000, null, "Pro-rata mortality size band.");
        F("L-LR025-MORT-GROUP-TERM-GT36-B1", "MORT-GROUP-TERM-GT36", NaicRiskComponent.C2, "LR025", "", .0019, 0, 500_000_000, "Pro-rata mortality size band.");
        F("L-LR025-MORT-GROUP-TERM-GT36-B2", "MORT-GROUP-TERM-GT36", NaicRiskComponent.C2, "LR025", "", .0008, 500_000_000, 25_000_000_000, "Pro-rata mortality size band.");
        F("L-LR025-MORT-GROUP-TERM-GT36-B3", "MORT-GROUP-TERM-GT36", NaicRiskComponent.C2, "LR025", "", .00055, 25_000_000_000, null, "Pro-rata mortality size band.");
        // The group permanent flex set repeats the individual flex factors .0022, .00105 and
        // .0008. The group permanent no-flex set repeats the individual permanent no-flex factors
        // .004, .00175 and .0012. Each set keeps its own group name, so changing one does not
        // change the other.
        F("L-LR025-MORT-GROUP-PERM-FLEX-B1", "MORT-GROUP-PERM-FLEX", NaicRiskComponent.C2, "LR025", "", .0022, 0, 500_000_000, "Pro-rata mortality size band.");
        F("L-LR025-MORT-GROUP-PERM-FLEX-B2", "MORT-GROUP-PERM-FLEX", NaicRiskComponent.C2, "LR025", "", .00105, 500_000_000, 25_000_000_000, "Pro-rata mortality size band.");
        F("L-LR025-MORT-GROUP-PERM-FLEX-B3", "MORT-GROUP-PERM-FLEX", NaicRiskComponent.C2, "LR025", "", .0008, 25_000_000_000, null, "Pro-rata mortality size band.");
        F("L-LR025-MORT-GROUP-PERM-NOFLEX-B1", "MORT-GROUP-PERM-NOFLEX", NaicRiskComponent.C2, "LR025", "", .004, 0, 500_000_000, "Pro-rata mortality size band.");
        F("L-LR025-MORT-GROUP-PERM-NOFLEX-B2", "MORT-GROUP-PERM-NOFLEX", NaicRiskComponent.C2, "LR025", "", .00175, 500_000_000, 25_000_000_000, "Pro-rata mortality size band.");
        F("L-LR025-MORT-GROUP-PERM-NOFLEX-B3", "MORT-GROUP-PERM-NOFLEX", NaicRiskComponent.C2, "LR025", "", .0012, 25_000_000_000, null, "Pro-rata mortality size band.");
        // FEGLI/SGLI is a single factor, .0004, with an empty group and null bounds, so it stands
        // outside the banded sets.
        F("L-LR025-FEGLI-SGLI", "", NaicRiskComponent.C2, "LR025", "", .0004, null, null, "FEGLI/SGLI simple mortality factor.");
        // Longevity uses four bands at breakpoints different from the mortality bands: 0 to
        // 250,000,000, 250,000,000 to 500,000,000, 500,000,000 to 1,000,000,000, and above
        // 1,000,000,000 with a null upper bound. Its factors fall from .0171 to .0089.
        // ScheduleCode here is LR025-A with a hyphen, while the keys use LR025A.
        F("L-LR025A-LONGEVITY-B1", "LONGEVITY", NaicRiskComponent.C2, "LR025-A", "", .0171, 0, 250_000_000, "Progressive longevity size band.");
        F("L-LR025A-LONGEVITY-B2", "LONGEVITY", NaicRiskComponent.C2, "LR025-A", "", .0108, 250_000_000, 500_000_000, "Progressive longevity size band.");
        F("L-LR025A-LONGEVITY-B3", "LONGEVITY", NaicRiskComponent.C2, "LR025-A", "", .0095, 500_000_000, 1_000_000_000, "Progressive longevity size band.");
        F("L-LR025A-LONGEVITY-B4", "LONGEVITY", NaicRiskComponent.C2, "LR025-A", "", .0089, 1_000_000_000, null, "Progressive longevity size band.");

        // The LR027 factors come in pairs with and without a qualifying opinion. Each no-opinion
        // factor is about one and a half times its counterpart, for example .0253 × 1.5 = .03795,
        // stored as .038. Within each set the medium factor is about twice the low one and the
        // high factor about twice the medium one.
        F("L-LR027-LOW-AAO", "", NaicRiskComponent.C3a, "LR027", "", .0063, null, null,
            "Low-risk factor with qualifying asset-adequacy opinion");
        F("L-LR027-MEDIUM-AAO", "", NaicRiskComponent.C3a, "LR027", "", .0127, null, null,
            "Medium-risk factor with qualifying asset-adequacy opinion");
        F("L-LR027-HIGH-AAO", "", NaicRiskComponent.C3a, "LR027", "", .0253, null, null,
            "High-risk factor with qualifying asset-adequacy opinion");
        F("L-LR027-LOW-NO-AAO", "", NaicRiskComponent.C3a, "LR027", "", .0095, null, null,
            "Low-risk factor without qualifying asset-adequacy opinion");
        F("L-LR027-MEDIUM-NO-AAO", "", NaicRiskComponent.C3a, "LR027", "", .019, null, null,
            "Medium-risk factor without qualifying asset-adequacy opinion");
        F("L-LR027-HIGH-NO-AAO", "", NaicRiskComponent.C3a, "LR027", "", .038, null, null,
            "High-risk factor without qualifying asset-adequacy opinion");
        // The intermediary receivable factor .04 is twice the provider factor .02. Both are
        // standalone C3b rows.
        F("L-LR028-PROVIDER", "", NaicRiskComponent.C3b, "LR028", "", .02, null, null,
            "Health provider receivable factor");
        F("L-LR028-INTERMEDIARY", "", NaicRiskComponent.C3b, "LR028", "", .04, null, null,
            "Health intermediary receivable factor");
        // Life and annuity premium factors are equal at .0253 but keep separate keys. Accident and
        // health uses .0063, and the separate-account factor is .0006.
        F("L-LR029-C4A-LIFE-PREMIUM", "", NaicRiskComponent.C4a, "LR029", "", .0253, null, null,
            "Life premium business-risk factor");
        F("L-LR029-C4A-ANNUITY-PREMIUM", "", NaicRiskComponent.C4a, "LR029", "", .0253, null, null,
            "Annuity premium business-risk factor");
        F("L-LR029-C4A-AH-PREMIUM", "", NaicRiskComponent.C4a, "LR029", "", .0063, null, null,
            "Accident and health premium business-risk factor");
        F("L-LR029-C4A-SEPARATE-ACCOUNT", "", NaicRiskComponent.C4a, "LR029", "", .0006, null, null,
            "Separate-account liability factor");
        // The two standalone C4b lines hold .02 and .01 with no group or bounds, so they stay
        // separate from the banded C4B-HEALTH-ADMIN set below.
        F("L-LR029-C4B-OTHER-2PCT", "", NaicRiskComponent.C4b, "LR029", "", .02, null, null,
            "Published two-percent health administrative line");
        F("L-LR029-C4B-OTHER-1PCT", "", NaicRiskComponent.C4b, "LR029", "", .01, null, null,
            "Published one-percent health administrative line");

        // The health administrative set has two bands split at 25,000,000: .07 from 0 to
        // 25,000,000 and .04 above it, with a null upper bound. As elsewhere, the shared
        // 25,000,000 endpoint appears in both bands.
        F("L-LR029-C4B-ADMIN-B1", "C4B-HEALTH-ADMIN", NaicRiskComponent.C4b, "LR029", "", .07, 0, 25_000_000,
            "Published composite-factor numerator band on LR029 line 42, kept for reference. Line 51 is a sourced direct result because it also depends on premium and net-expense ratios.");
        F("L-LR029-C4B-ADMIN-B2", "C4B-HEALTH-ADMIN", NaicRiskComponent.C4b, "LR029", "", .04, 25_000_000, null,
            "Published composite-factor numerator band above $25 million of LR029 line 42, kept for reference. Line 51 is a sourced direct result.");

        // The rows above add up to 54: 12 standalone LR031, LR034, LR035 and LR033 factors, 21
        // mortality bands, one FEGLI/SGLI row, 4 longevity bands, 14 standalone LR027 to LR029
        // factors and 2 administrative bands. Adding or removing a row without changing this
        // number makes every call throw.
        if (rows.Count != 54)
        {
            throw new InvalidOperationException(
                $"The built-in 2025 Life formula factor table must contain 54 rows, not {rows.Count}.");
        }

        // This is the list F filled, in insertion order, with every row enabled.
        return rows;
    }
}
