/*
 * Builds the explanation steps for one projected scenario-year row: the ICS chain first, then
 * separate groups for Bermuda BSCR, Canada LICAT, Canada MCT and China C-ROSS. Every figure goes
 * onto the shared ExplanationBuilder in one of three ways. It is an input with a method
 * description, a Derive step whose template slots are filled by strings returned from earlier
 * builder calls, or a not-applicable entry with a reason. The year-0 row supplies opening values
 * for the ICS bridges, so steps must be recorded before any later step that uses their returned
 * reference.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class ProjectionExplainer : ICellExplainer
{
    /// <summary>
    /// Records the ICS chain in a fixed order: MAV assets, current estimate, MOCE, MAV liabilities,
    /// eligible capital, prescribed capital requirement, then the ratio. This order matters because
    /// later Derive calls take the strings returned by earlier calls. totalAssets is a step
    /// reference supplied by the caller. year0 may be null, and each use of it is guarded.
    /// </summary>
    private static void ProjectedIcsSteps(
        ExplanationBuilder b,
        ProjectionScenarioYearResult row,
        ProjectionScenarioYearResult year0,
        string totalAssets)
    {
        // Stays null unless the year-0 row has an ICS MAV assets figure. The capital bridge
        // further down tests it so that it only uses an opening MAV assets step that was actually
        // recorded.
        string opening = null;
        string mavAssets, ce, moce, mavLiabilities, capital, requirement;
        double mavAssetsValue;

        // Without a current MAV assets figure, no opening or total-assets steps are recorded, so
        // opening stays null and capital cannot take the bridge branch.
        if (!row.IcsMavAssets.HasValue)
        {
            mavAssets = b.NotApplicable(
                "proj.ics.mavassets", "ICS MAV assets",
                "Not available in the ICS recalculation at this date.", ExplanationFormat.Amount,
                Regulation.Ics.Mav, ["IcsMavAssets"]);
        }
        else
        {
            mavAssetsValue = row.IcsMavAssets.Value;
            // The pattern fails both when year0 is null and when its MAV assets are missing. In
            // either case the flat input in the else branch is used instead.
            if (year0?.IcsMavAssets is { } openingMavValue)
            {
                opening = b.Input("proj.ics.mavassets.opening", "Opening ICS MAV assets",
                    openingMavValue, ExplanationFormat.Amount,
                    "'ICS MAV assets' of the year-0 row", Regulation.Ics.Mav);
                // The valuation-date total assets are recorded only here, so this step exists only
                // when an opening MAV figure does.
                var openingTotalAssets = b.Input("proj.ics.assets.opening", "Total assets at the valuation date",
                    year0.TotalAssets, ExplanationFormat.Amount, "'Total assets' of the year-0 row");
                // Template {0}+{1}-{2} reads opening + total now − total at valuation. For
                // example, 1,000 + 1,200 − 1,100 shows 1,100, while the value recorded is the
                // row's own IcsMavAssets.
                mavAssets = Derive(b, "proj.ics.mavassets", "ICS MAV assets", mavAssetsValue,
                    "{0}+{1}-{2}", [opening, totalAssets, openingTotalAssets],
                    "Opening MAV assets + total assets at this date − total assets at the valuation date",
                    "Opening MAV assets moved with the change in projected total assets", ExplanationFormat.Amount, Regulation.Ics.Mav, ["IcsMavAssets"]);
            }
            else
            {
                // Fallback with no year-0 figure: the row value is shown as a plain input carrying
                // only the method text, with no formula linking it to other steps.
                mavAssets = b.Input("proj.ics.mavassets", "ICS MAV assets", mavAssetsValue,
                    ExplanationFormat.Amount, "Opening MAV assets moved with the change in projected total assets",
                    Regulation.Ics.Mav, null, "", null, ["IcsMavAssets"]);
            }
        }

        // The current estimate is always an input when present. Its text describes a scaling, but
        // no formula is built from steps here.
        ce = row.IcsCurrentEstimate.HasValue
            ? b.Input("proj.ics.ce", "ICS current estimate", row.IcsCurrentEstimate,
                ExplanationFormat.Amount, "Opening ICS current estimate × current estimate recalculated at this date ÷ current estimate recalculated at the valuation date",
                Regulation.Ics.Mav, null, "", null, ["IcsCurrentEstimate"])
            : b.NotApplicable("proj.ics.ce", "ICS current estimate",
                "Not available in the ICS recalculation at this date.", ExplanationFormat.Amount,
                Regulation.Ics.Mav, ["IcsCurrentEstimate"]);

        moce = row.IcsMoce.HasValue
            ? b.Input("proj.ics.moce", "ICS MOCE", row.IcsMoce,
                ExplanationFormat.Amount, "ICS calculation at this date on the projected positions, liabilities and curves",
                Regulation.Ics.Moce, null, "", null, ["IcsMoce"])
            : b.NotApplicable("proj.ics.moce", "ICS MOCE",
                "Not available in the ICS recalculation at this date.", ExplanationFormat.Amount,
                Regulation.Ics.Moce, ["IcsMoce"]);

        // All three values are required because "other" is computed as the remainder. With
        // liabilities of 900, CE of 700 and MOCE of 50, other is 150, so the derivation below adds
        // back to the row value exactly.
        if (row.IcsMavLiabilities.HasValue && row.IcsCurrentEstimate.HasValue && row.IcsMoce.HasValue)
        {
            // The remainder is recorded as an input, not a Derive step, so it has no operand
            // references of its own.
            var other = b.Input("proj.ics.other", "Other ICS liabilities",
                row.IcsMavLiabilities.Value - row.IcsCurrentEstimate.Value - row.IcsMoce.Value, ExplanationFormat.Amount,
                "Opening other ICS liabilities + change in the other, derivative and financing liabilities of the projected balance sheet",
                Regulation.Ics.Mav);
            mavLiabilities = Derive(b, "proj.ics.mavliabilities", "ICS MAV liabilities",
                row.IcsMavLiabilities.Value, "{0}+{1}+{2}", [ce, moce, other],
                "Current estimate + MOCE + other liabilities",
                "Projected ICS MAV liabilities", ExplanationFormat.Amount, Regulation.Ics.Mav,
                ["IcsMavLiabilities"]);
        }
        else
        {
            // The liabilities are marked not applicable if any one of the three figures is
            // missing, even when IcsMavLiabilities itself has a value.
            mavLiabilities = b.NotApplicable("proj.ics.mavliabilities", "ICS MAV liabilities",
                "Not available in the ICS recalculation at this date.", ExplanationFormat.Amount,
                Regulation.Ics.Mav, ["IcsMavLiabilities"]);
        }

        // Capital has three outcomes: not applicable when the row has no figure, the bridge when
        // all opening pieces exist, and otherwise a plain input.
        if (!row.IcsEligibleCapitalResources.HasValue)
        {
            capital = b.NotApplicable("proj.ics.capital", "ICS eligible capital resources",
                "No complete eligible capital resources are entered on the ICS capital resources input.",
                ExplanationFormat.Amount, Regulation.Ics.CapitalResources, ["IcsEligibleCapitalResources"]);
        }
        else if (year0?.IcsEligibleCapitalResources is { } openingCapital
                 && opening is not null
                 && year0.IcsMavLiabilities is { } openingMav
                 && row.IcsMavLiabilities.HasValue)
        {
            // Reached only when year0 has capital and MAV liabilities, the opening MAV assets step
            // was recorded, and current MAV liabilities exist.
            var openingCap = b.Input("proj.ics.capital.opening", "Opening eligible capital resources",
                openingCapital, ExplanationFormat.Amount, "'ICS capital resources' of the year-0 row", Regulation.Ics.CapitalResources);
            var openingMavRef = b.Input("proj.ics.mavliabilities.opening", "Opening ICS MAV liabilities",
                openingMav, ExplanationFormat.Amount, "'ICS MAV liabilities' of the year-0 row", Regulation.Ics.Mav);
            // The template expands to opening capital + (MAV assets − MAV liabilities) − (opening
            // MAV assets − opening MAV liabilities). For example, 300 + (1,100 − 900) − (1,000 −
            // 850) gives 350.
            capital = Derive(b, "proj.ics.capital", "ICS eligible capital resources",
                row.IcsEligibleCapitalResources.Value, "{0}+({1}-{2})-({3}-{4})", [openingCap, mavAssets, mavLiabilities, opening, openingMavRef],
                "Opening capital resources + MAV net assets at this date − opening MAV net assets",
                "Opening eligible capital resources plus the change in MAV net assets (the opening bridge between them is held)",
                ExplanationFormat.Amount, Regulation.Ics.CapitalResources, ["IcsEligibleCapitalResources"]);
        }
        else
        {
            // Used when any bridge condition fails, for example on a row whose year0 is null. The
            // method text is kept but no operands are linked.
            capital = b.Input("proj.ics.capital", "ICS eligible capital resources",
                row.IcsEligibleCapitalResources.Value, ExplanationFormat.Amount,
                "Opening eligible capital resources plus the change in MAV net assets since the valuation date",
                Regulation.Ics.CapitalResources, null, "", null, ["IcsEligibleCapitalResources"]);
        }

        // Besides the method text, the requirement carries a second, longer text in the argument
        // slot that is empty elsewhere. It states which supplied totals are held at their opening
        // value.
        requirement = row.IcsPrescribedCapitalRequirement.HasValue
            ? b.Input("proj.ics.pcr", "ICS prescribed capital requirement",
                row.IcsPrescribedCapitalRequirement, ExplanationFormat.Amount,
                "ICS calculation at this date on the projected positions, liabilities and curves",
                Regulation.Ics.Pcr, null,
                "Supplied module totals other than insurance, the tax effect and the capital-resource bridge are held at the opening value.",
                null, ["IcsPrescribedCapitalRequirement"])
            : b.NotApplicable("proj.ics.pcr", "ICS prescribed capital requirement",
                "Not available in the ICS recalculation at this date.", ExplanationFormat.Amount,
                Regulation.Ics.Pcr, ["IcsPrescribedCapitalRequirement"]);

        // A missing ratio ends the method early, so no ratio Derive is attempted. The message
        // separates missing capital from every other cause, which the row's ICS coverage note
        // identifies.
        if (row.IcsCapitalRatio is null)
        {
            b.NotApplicable("proj.ics.ratio", "ICS capital ratio",
                row.IcsEligibleCapitalResources is null
                    ? "No ICS ratio: no complete eligible capital resources are entered."
                    : "No ICS ratio at this date: the opening has no ratio, a module other than market or credit risk is partial at this date, or the requirement is not positive (the ICS coverage note of the row says which).",
                ExplanationFormat.Ratio, Regulation.Ics.Ratio,
                ["IcsCapitalRatioDisplay", "IcsCapitalRatio"]);
            return;
        }

        // The label and note both follow IcsCapitalRatioBasis. The value the call returns is not
        // used, because nothing later in the chain refers to the ratio.
        Derive(b, "proj.ics.ratio", IcsRatioLabel(row), row.IcsCapitalRatio, "{0}/{1}",
            [capital, requirement], "Eligible capital resources ÷ prescribed capital requirement",
            "Projected ICS capital ratio", ExplanationFormat.Ratio,
            Regulation.Ics.Ratio, ["IcsCapitalRatioDisplay", "IcsCapitalRatio"],
            IcsRatioNote(row));
    }

    /// <summary>
    /// Compares the exact string "Indicative" (case-sensitive, untrimmed). A null or any other
    /// basis gets the plain label.
    /// </summary>
    private static string IcsRatioLabel(ProjectionScenarioYearResult row) =>
        row.IcsCapitalRatioBasis == "Indicative" ? "ICS capital ratio (indicative)" : "ICS capital ratio";

    /// <summary>
    /// Returns an empty note for every basis except "Indicative".
    /// </summary>
    private static string IcsRatioNote(ProjectionScenarioYearResult row) =>
        row.IcsCapitalRatioBasis == "Indicative"
            ? "Indicative: every module is calculated, but market or credit risk includes positions the application does not cover under the ICS standard method (or the balance sheet uses partial current estimates), so this is not the effective ICS ratio."
            : string.Empty;

    /// <summary>
    /// Opens the Bermuda group, then records market risk, requirement, capital and ratio. The group
    /// text depends on whether any result exists and whether this is the opening step (Step 0).
    /// </summary>
    private static void BermudaGroup(ExplanationBuilder b, ProjectionScenarioYearResult row)
    {
        // A null status becomes empty, and the switch below then falls to its default message.
        var status = (row.BermudaProjectionStatus ?? string.Empty).Trim();
        // A result counts as present if either market risk or the requirement has a value. When it
        // does, missing requirement, capital or ratio get specific messages instead of the status
        // reason.
        var hasResult = row.BermudaProjectedMarketRisk.HasValue || row.BermudaProjectedCapitalRequirement.HasValue;
        b.Group("Bermuda BSCR at this date", hasResult
            ? row.Step == 0
                ? "The opening Bermuda result on the opening balance sheet."
                : "Recalculated on the projected positions; insurance risk inputs are held at their opening values and the scenario-based approach is not re-run."
            : "The Bermuda result is not shown at this date.");
        // Matches the trimmed status exactly. "Disabled" and "Not projected" get their own
        // explanations, and anything else, including empty, points to the row's Bermuda note.
        var reason = status switch
        {
            "Disabled" => "Not projected: Bermuda BSCR was switched off when the projection ran.",
            "Not projected" => "Bermuda is not recalculated at later dates; the scenario setting 'Project BSCR' is off. The opening result is on the year-0 row.",
            _ => "The Bermuda calculation did not give a result at this date; see the Bermuda note of this row.",
        };
        // Both are assigned on every path below, because the ratio step needs them as operands.
        string requirement, capital;
        // The market charge is an input only. Unlike the items after it, its not-applicable text
        // is always the status reason, even when hasResult is true.
        if (row.BermudaProjectedMarketRisk.HasValue)
        {
            var marketValue = row.BermudaProjectedMarketRisk.Value;
            // The method text differs between the opening step and later steps; no regulation
            // reference is passed for Bermuda items.
            b.Input("proj.bscr.market", "Bermuda market-risk charge", marketValue,
                ExplanationFormat.Amount,
                row.Step == 0
                    ? "Opening Bermuda market-risk charge on the opening balance sheet"
                    : "Market-risk charge recalculated on the projected positions with the Bermuda curves moved by the projected change in the risk-free curve",
                null, null, "", null, ["BermudaProjectedMarketRisk"]);
        }
        else
            b.NotApplicable("proj.bscr.market", "Bermuda market-risk charge", reason, ExplanationFormat.Amount, null, ["BermudaProjectedMarketRisk"]);
        // The requirement may be a supplied ECR held at opening or a recalculated amount. The text
        // points to the row note rather than choosing one.
        requirement = row.BermudaProjectedCapitalRequirement.HasValue
            ? b.Input("proj.bscr.requirement", "Bermuda requirement (ECR)", row.BermudaProjectedCapitalRequirement.Value, ExplanationFormat.Amount,
                "Supplied ECR (held at its opening amount) or the requirement calculated at this date; see the Bermuda note of this row",
                null, null, "", null, ["BermudaProjectedCapitalRequirement"])
            : b.NotApplicable("proj.bscr.requirement", "Bermuda requirement (ECR)",
                hasResult ? "No positive requirement at this date." : reason, ExplanationFormat.Amount, null, ["BermudaProjectedCapitalRequirement"]);
        // At later steps the text covers both the supplied-plus-net-assets-change route and a
        // recalculated capital, plus any unhedged FX translation.
        capital = row.BermudaProjectedEligibleCapital.HasValue
            ? b.Input("proj.bscr.capital", "Bermuda eligible capital", row.BermudaProjectedEligibleCapital.Value, ExplanationFormat.Amount,
                row.Step == 0
                    ? "Opening eligible capital (supplied, economic balance sheet or the net-assets proxy)"
                    : "Supplied eligible capital + change in net assets since year 0, or the capital calculated at this date; plus any unhedged FX translation",
                null, null, "", null, ["BermudaProjectedEligibleCapital"])
            : b.NotApplicable("proj.bscr.capital", "Bermuda eligible capital",
                hasResult ? "No eligible capital at this date." : reason, ExplanationFormat.Amount, null, ["BermudaProjectedEligibleCapital"]);
        // The ratio is derived from the capital and requirement references; its absence with a
        // result present is put down to missing capital or a non-positive requirement.
        if (row.BermudaProjectedSolvencyRatio is { } ratio)
            Derive(b, "proj.bscr.ratio", "Bermuda ratio", ratio, "{0}/{1}", [capital, requirement],
                "Eligible capital ÷ requirement", "Bermuda ratio at this date", ExplanationFormat.Ratio,
                null, ["BermudaProjectedSolvencyRatio"]);
        else
            b.NotApplicable("proj.bscr.ratio", "Bermuda ratio",
                hasResult ? "No ratio: no eligible capital or no positive requirement." : reason,
                ExplanationFormat.Ratio, null, ["BermudaProjectedSolvencyRatio"]);
    }

    /// <summary>
    /// Opens the LICAT group and records the Base Solvency Buffer, capital resources, Total Ratio
    /// and Core Ratio, using the same status-reason pattern as Bermuda.
    /// </summary>
    private static void LicatGroup(ExplanationBuilder b, ProjectionScenarioYearResult row)
    {
        // A null status is treated as empty, which selects the default reason.
        var status = (row.LicatProjectionStatus ?? string.Empty).Trim();
        // Only the Base Solvency Buffer decides whether a LICAT result exists, because both ratios
        // divide by it.
        var hasResult = row.LicatProjectedBaseSolvencyBuffer.HasValue;
        b.Group("Canada LICAT at this date", hasResult
            ? row.Step == 0
                ? "The opening LICAT result on the opening balance sheet."
                : "Recalculated on the projected positions and liabilities; LICAT tab capital items are held at their opening value and liability-related amounts follow the projected best estimate."
            : "The LICAT result is not shown at this date.");
        // The "Not projected" text names the ProjectLICAT setting on the LICAT tab. Any
        // unrecognised status gets the generic message.
        var reason = status switch
        {
            "Disabled" => "Not projected: LICAT was switched off when the projection ran.",
            "Not projected" => "LICAT is not recalculated at later dates: ProjectLICAT is FALSE on the LICAT tab. The opening result is on the year-0 row.",
            _ => "The LICAT calculation did not give a result at this date; see the LICAT note of this row.",
        };
        // The buffer is kept as a reference because it is the denominator operand of the Total
        // Ratio below.
        var bsb = row.LicatProjectedBaseSolvencyBuffer.HasValue
            ? b.Input("proj.licat.bsb", "LICAT Base Solvency Buffer", row.LicatProjectedBaseSolvencyBuffer.Value, ExplanationFormat.Amount,
                row.Step == 0 ? "Opening Base Solvency Buffer" : "Base Solvency Buffer recalculated at this date",
                Regulation.Licat.BaseSolvencyBuffer, null, "", null, ["LicatProjectedBaseSolvencyBuffer"])
            : b.NotApplicable("proj.licat.bsb", "LICAT Base Solvency Buffer", reason, ExplanationFormat.Amount, null, ["LicatProjectedBaseSolvencyBuffer"]);
        // The capital label combines three items into one amount. Later steps add any unhedged FX
        // translation to the projected-net-assets figure.
        var capital = row.LicatProjectedCapitalResources.HasValue
            ? b.Input("proj.licat.capital", "Available Capital + Surplus Allowance + Eligible Deposits", row.LicatProjectedCapitalResources.Value,
                ExplanationFormat.Amount,
                row.Step == 0 ? "Opening LICAT capital resources" : "LICAT capital resources at this date from the projected net assets, plus any unhedged FX translation",
                Regulation.Licat.TotalRatio, null, "", null, ["LicatProjectedCapitalResources"])
            : b.NotApplicable("proj.licat.capital", "Available Capital + Surplus Allowance + Eligible Deposits", reason, ExplanationFormat.Amount, null, ["LicatProjectedCapitalResources"]);
        // With a result present, a missing Total Ratio is put down to a non-positive buffer.
        if (row.LicatProjectedTotalRatio is { } total)
            Derive(b, "proj.licat.total", "LICAT Total Ratio", total, "{0}/{1}", [capital, bsb],
                "(Available Capital + Surplus Allowance + Eligible Deposits) ÷ Base Solvency Buffer",
                "Total Ratio at this date", ExplanationFormat.Ratio, Regulation.Licat.TotalRatio,
                ["LicatProjectedTotalRatio"]);
        else
            b.NotApplicable("proj.licat.total", "LICAT Total Ratio",
                hasResult ? "No ratio: the Base Solvency Buffer is not positive." : reason,
                ExplanationFormat.Ratio, null, ["LicatProjectedTotalRatio"]);
        // The Core Ratio is an input, not a Derive step, because Tier 1 and the 70% share are not
        // recorded as steps here. Its formula appears only as text.
        if (row.LicatProjectedCoreRatio is { } core)
            b.Input("proj.licat.core", "LICAT Core Ratio", core, ExplanationFormat.Ratio,
                "(Tier 1 + 70% of the Surplus Allowance and Eligible Deposits) ÷ Base Solvency Buffer at this date",
                Regulation.Licat.CoreRatio, null, "", null, ["LicatProjectedCoreRatio"]);
        else
            b.NotApplicable("proj.licat.core", "LICAT Core Ratio",
                hasResult ? "No ratio: the Base Solvency Buffer is not positive." : reason,
                ExplanationFormat.Ratio, null, ["LicatProjectedCoreRatio"]);
    }

    /// <summary>
    /// Opens the MCT group and records minimum capital required, capital available and the ratio,
    /// following the same status and hasResult pattern.
    /// </summary>
    private static void MctGroup(ExplanationBuilder b, ProjectionScenarioYearResult row)
    {
        // A null status becomes empty and so takes the default reason.
        var status = (row.MctProjectionStatus ?? string.Empty).Trim();
        // Only the minimum capital required decides whether a result exists, since the ratio
        // divides by it.
        var hasResult = row.MctProjectedMinimumCapitalRequired.HasValue;
        b.Group("Canada MCT at this date", hasResult
            ? row.Step == 0
                ? "The opening MCT result on the opening balance sheet."
                : "Recalculated on the projected positions and liabilities; the MCT_ amounts run off with each liability's cash flows and capital items are held at their opening value."
            : "The MCT result is not shown at this date.");
        // Exact trimmed matches only. The "Not projected" text names the ProjectMCT setting on the
        // MCT tab.
        var reason = status switch
        {
            "Disabled" => "Not projected: the MCT was switched off when the projection ran.",
            "Not projected" => "The MCT is not recalculated at later dates: ProjectMCT is FALSE on the MCT tab. The opening result is on the year-0 row.",
            _ => "The MCT calculation did not give a result at this date; see the MCT note of this row.",
        };
        // Kept as the denominator reference for the ratio derivation.
        var mcr = row.MctProjectedMinimumCapitalRequired.HasValue
            ? b.Input("proj.mct.mcr", "MCT minimum capital required", row.MctProjectedMinimumCapitalRequired.Value, ExplanationFormat.Amount,
                row.Step == 0 ? "Opening minimum capital required" : "Minimum capital required recalculated at this date",
                Regulation.Mct.MinimumCapitalRequired, null, "", null, ["MctProjectedMinimumCapitalRequired"])
            : b.NotApplicable("proj.mct.mcr", "MCT minimum capital required", reason, ExplanationFormat.Amount, null, ["MctProjectedMinimumCapitalRequired"]);
        // Later steps take capital available from projected net assets plus any unhedged FX
        // translation, and the step-0 text says opening.
        var capital = row.MctProjectedCapitalAvailable.HasValue
            ? b.Input("proj.mct.capital", "MCT capital available", row.MctProjectedCapitalAvailable.Value, ExplanationFormat.Amount,
                row.Step == 0 ? "Opening capital available" : "Capital available at this date from the projected net assets, plus any unhedged FX translation",
                Regulation.Mct.CapitalAvailable, null, "", null, ["MctProjectedCapitalAvailable"])
            : b.NotApplicable("proj.mct.capital", "MCT capital available", reason, ExplanationFormat.Amount, null, ["MctProjectedCapitalAvailable"]);
        // The ratio is capital over minimum capital required. Without it, and with a result
        // present, a non-positive requirement is given as the cause.
        if (row.MctProjectedRatio is { } ratio)
            Derive(b, "proj.mct.ratio", "MCT ratio", ratio, "{0}/{1}", [capital, mcr],
                "Capital available ÷ minimum capital required", "MCT ratio at this date",
                ExplanationFormat.Ratio, Regulation.Mct.Ratio, ["MctProjectedRatio"]);
        else
            b.NotApplicable("proj.mct.ratio", "MCT ratio",
                hasResult ? "No ratio: the minimum capital required is not positive." : reason,
                ExplanationFormat.Ratio, null, ["MctProjectedRatio"]);
    }

    /// <summary>
    /// Opens the C-ROSS group and records minimum capital, actual capital, the comprehensive ratio
    /// and the core ratio, using the same pattern as the other groups.
    /// </summary>
    private static void CrossGroup(ExplanationBuilder b, ProjectionScenarioYearResult row)
    {
        // A null status becomes empty and falls to the default reason in the switch.
        var status = (row.CrossProjectionStatus ?? string.Empty).Trim();
        // Only minimum capital decides whether a result exists, because both ratios divide by it.
        var hasResult = row.CrossProjectedMinimumCapital.HasValue;
        b.Group("China C-ROSS at this date", hasResult
            ? row.Step == 0
                ? "The opening C-ROSS result on the opening balance sheet."
                : "Recalculated on the projected positions and liabilities; the CROSS_ premiums and reserves run off with each liability's cash flows and the SARMRA score and capital instruments are held at their opening value."
            : "The C-ROSS result is not shown at this date.");
        // The "Not projected" text names ProjectCROSS on the CROSS tab. Other statuses point to
        // the row's C-ROSS note.
        var reason = status switch
        {
            "Disabled" => "Not projected: C-ROSS was switched off when the projection ran.",
            "Not projected" => "C-ROSS is not recalculated at later dates: ProjectCROSS is FALSE on the CROSS tab. The opening result is on the year-0 row.",
            _ => "The C-ROSS calculation did not give a result at this date; see the C-ROSS note of this row.",
        };
        // Kept as the shared denominator reference for the comprehensive ratio.
        var mc = row.CrossProjectedMinimumCapital.HasValue
            ? b.Input("proj.cross.mc", "C-ROSS minimum capital", row.CrossProjectedMinimumCapital.Value, ExplanationFormat.Amount,
                row.Step == 0 ? "Opening minimum capital" : "Minimum capital recalculated at this date",
                Regulation.Cross.MinimumCapital, null, "", null, ["CrossProjectedMinimumCapital"])
            : b.NotApplicable("proj.cross.mc", "C-ROSS minimum capital", reason, ExplanationFormat.Amount, null, ["CrossProjectedMinimumCapital"]);
        // At later steps actual capital comes from projected net assets plus any unhedged FX
        // translation.
        var capital = row.CrossProjectedActualCapital.HasValue
            ? b.Input("proj.cross.capital", "C-ROSS actual capital", row.CrossProjectedActualCapital.Value, ExplanationFormat.Amount,
                row.Step == 0 ? "Opening actual capital" : "Actual capital at this date from the projected net assets, plus any unhedged FX translation",
                Regulation.Cross.ActualCapital, null, "", null, ["CrossProjectedActualCapital"])
            : b.NotApplicable("proj.cross.capital", "C-ROSS actual capital", reason, ExplanationFormat.Amount, null, ["CrossProjectedActualCapital"]);
        // Derived as actual capital over minimum capital, with both operands taken from the steps
        // above.
        if (row.CrossProjectedComprehensiveRatio is { } comp)
            Derive(b, "proj.cross.comp", "Comprehensive solvency ratio", comp, "{0}/{1}", [capital, mc],
                "Actual capital ÷ minimum capital", "Comprehensive solvency ratio at this date",
                ExplanationFormat.Ratio, Regulation.Cross.Ratios, ["CrossProjectedComprehensiveRatio"]);
        else
            b.NotApplicable("proj.cross.comp", "Comprehensive solvency ratio",
                hasResult ? "No ratio: the minimum capital is not positive." : reason,
                ExplanationFormat.Ratio, null, ["CrossProjectedComprehensiveRatio"]);
        // The core ratio is an input because core capital is not a recorded step. At later steps
        // its text adds the FX translation divided by minimum capital.
        if (row.CrossProjectedCoreRatio is { } core)
            b.Input("proj.cross.core", "Core solvency ratio", core, ExplanationFormat.Ratio,
                row.Step == 0 ? "Core capital ÷ minimum capital (opening)" : "Core capital ÷ minimum capital at this date, plus any unhedged FX translation ÷ minimum capital",
                Regulation.Cross.Ratios, null, "", null, ["CrossProjectedCoreRatio"]);
        else
            b.NotApplicable("proj.cross.core", "Core solvency ratio",
                hasResult ? "No ratio: the minimum capital is not positive." : reason,
                ExplanationFormat.Ratio, null, ["CrossProjectedCoreRatio"]);
    }
}
