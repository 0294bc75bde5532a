/*
 * Checks a portfolio input for settings the optimiser cannot use and returns them as issues. It
 * flags a bad currency mode, misplaced opening cash or reserves, foreign-currency cash limits
 * under pooled cash, and bad or duplicated curve interpolation choices. When planning is enabled,
 * an INFO entry explains the chosen currency mode. The sector risk and swap ladder checks append
 * their own issues last.
 */
namespace MimeNo.Optimiser;
public static class ModelInputsValidator {
    public static List<Issue> Validate(PortfolioInput p) {
        var issues = new List<Issue>();
        // Local helper so each check below records an ERROR; the INFO note further down is added
        // directly instead.
        void add(string sheet, int row, string field, string message) =>
            issues.Add(new Issue("ERROR", sheet, row, field, message));
        if (p.LiabilityCurrencyMode is not ("LEGACY" or "POOLED_BASE" or "MATCH_CURRENCY"))
            add("Settings", 0, "LiabilityCurrencyMode",
                "Choose POOLED_BASE or MATCH_CURRENCY. LEGACY preserves older workbooks.");
        // Schema 2.2 workbooks must name the mode in Settings; this test looks at whether the key
        // is present, not at its value.
        if (p.S("SchemaVersion") == "2.2" && !p.Settings.ContainsKey("LiabilityCurrencyMode"))
            add("Settings", 0, "LiabilityCurrencyMode", "Schema 2.2 requires an explicit currency mode.");
        foreach (var account in p.CashAccounts) {
            // Opening cash must be finite and at least zero, and a base-currency account must hold
            // exactly zero because base funding comes from Settings FundingCash; a base account
            // with 100 is rejected while a foreign one with 100 passes.
            if (!double.IsFinite(account.OpeningCash) || account.OpeningCash < 0 ||
                (account.Currency == p.BaseCurrency && account.OpeningCash != 0d))
                add("CashAccounts", 0, "OPENING_CASH",
                    "Use nonnegative local opening cash for foreign currencies. Base-currency opening funding is entered once in Settings FundingCash.");
            // Under pooled cash only the base account exists, so a positive reserve on a foreign
            // account cannot be honoured.
            if (p.PooledCash && account.Currency != p.BaseCurrency && account.MinimumCash > 0)
                add("CashAccounts", 0, "MINIMUM_CASH",
                    "A local-currency reserve requires MATCH_CURRENCY. POOLED_BASE has only the base cash account.");
        }
        foreach (var limit in p.Constraints.Where(c => c.Enabled && c.Type == "CASH_BALANCE"))
            // After FX translation, a base-currency running limit governs the pooled account.
            if (p.PooledCash && limit.Currency != "" && limit.Currency != p.BaseCurrency)
                add("Constraints", limit.ExcelRow, "CRNCY", "POOLED_BASE cash balance limits use blank or base currency. Choose MATCH_CURRENCY for local cash account limits.");
        // Curve ids are grouped case-insensitively, so FX_EUR and fx_eur count as duplicates; one
        // issue is added per duplicated id, and the message does not name it.
        foreach (var group in p.CurveOptions.GroupBy(o => o.CurveId, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            add("Curves", 0, "CURVE_ID", "Interpolation options must be unique per curve.");
        foreach (var o in p.CurveOptions) {
            // A curve counts as FX or inflation when its id starts with FX_ in any case or matches
            // an inflation curve id.
            bool fxOrInflation = o.CurveId.StartsWith("FX_", StringComparison.OrdinalIgnoreCase) ||
                p.InflationCurves.Any(c => c.CurveId.Equals(o.CurveId, StringComparison.OrdinalIgnoreCase));
            var methods = fxOrInflation ? CurveInterpolation.PositiveMethods : CurveInterpolation.RateMethods;
            // Rejects a method outside the allowed set, any extrapolation other than ERROR or
            // FLAT, and FLAT on FX or inflation curves.
            if (!methods.Contains(o.Method) || o.Extrapolation is not ("ERROR" or "FLAT") ||
                fxOrInflation && o.Extrapolation != "ERROR")
                add("Curves", 0, "INTERPOLATION/EXTRAPOLATION",
                    "Invalid interpolation choice. FX and inflation paths require ERROR extrapolation.");
        }
        if (p.PlanningEnabled)
            issues.Add(new("INFO", "Settings", 0, "Currency mode",
                p.PooledCash
                    ? "POOLED_BASE converts every bond, swap, future trade and liability cashflow to base currency using FX on its settlement date, then carries one base cash account. Translation assumes frictionless conversion."
                    : p.LiabilityCurrencyMode == "MATCH_CURRENCY"
                        ? "MATCH_CURRENCY keeps each local cash account nonnegative. Automatic FX conversions are disabled. Contracted cross-currency swaps and FX hedges may supply local cash. Blank-CRNCY running limits expand once per currency, with bounds in that local currency."
                        : "LEGACY keeps separate currency accounts and follows AllowFxConversion. Select an explicit liability currency mode for new planning work."));
        issues.AddRange(SectorRisk.Validate(p));
        issues.AddRange(SwapLadders.Validate(p));
        return issues;
    }
}
